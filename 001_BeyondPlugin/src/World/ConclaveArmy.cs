using Beyond.Core;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;

namespace Beyond.Plugin.World
{
    internal static class ConclaveArmy
    {
        internal const string Prefab = "Beyond_ConclaveTestGroup";
        internal const string Key = "mellarel.beyond.conclave.group.";
        private static ZNet _world;
        private static readonly List<ConclaveArmyRecord> Live = new List<ConclaveArmyRecord>();
        private static double _next;
        private static readonly Queue<Birth> Queue = new Queue<Birth>();
        private static int _birthFrame = -1;
        internal static void Register()
        {
            // Registration is idempotent, so a second call leaves the existing prefab untouched.
            if (PrefabManager.Instance.GetPrefab(Prefab) != null) return;
            var go = PrefabManager.Instance.CreateEmptyPrefab(Prefab, true)
                ?? throw new InvalidOperationException("Cannot create test controller.");
            // Controllers are authority records and never need a collider or mesh.
            UnityEngine.Object.DestroyImmediate(go.GetComponent<Collider>());
            UnityEngine.Object.DestroyImmediate(go.GetComponent<MeshRenderer>());
            UnityEngine.Object.DestroyImmediate(go.GetComponent<MeshFilter>());
            ZNetView nv = go.GetComponent<ZNetView>();
            nv.m_persistent = true;
            nv.m_type = ZDO.ObjectType.Solid;
            go.AddComponent<ConclaveArmyRecord>();
            PrefabManager.Instance.AddPrefab(new Jotunn.Entities.CustomPrefab(go,false));
            // If the scene already exists, the prefab is pushed into it now, because it was not
            // there when the scene loaded its prefabs.
            if (ZNetScene.instance != null)
                PrefabManager.Instance.RegisterToZNetScene(go);
        }
        internal static ZDOID Create(Player player, ConclaveKind[] adults, int capacity)
        {
            int required = adults.Length;
            foreach (ConclaveKind kind in adults)
                if (kind == ConclaveKind.RiftCarrier) required += 8;
            if (ZNet.instance == null || !ZNet.instance.IsServer() ||
                capacity > 100 || capacity < required)
                throw new InvalidOperationException("Invalid host group budget.");
            // Static queue and clear state belong to one ZNet session, so a new world drops
            // anything left over from the previous one.
            if (_world != ZNet.instance)
            {
                Queue.Clear();
                _clearPending = false;
                _clearGroups.Clear();
                _world = ZNet.instance;
            }
            GameObject prefab = ZNetScene.instance.GetPrefab(Prefab.GetStableHashCode())
                ?? throw new InvalidOperationException("Test group prefab unavailable.");
            var group = UnityEngine.Object.Instantiate(prefab,
                player.transform.position, player.transform.rotation);
            group.SetActive(true);
            var nv = group.GetComponent<ZNetView>();
            ZDO z = nv.GetZDO();
            // The "N" format gives 32 hex characters, and Reconcile only processes groups whose
            // token has exactly that length.
            z.Set(Key + "token", Guid.NewGuid().ToString("N"));
            z.Set(Key + "creator", player.GetPlayerID());
            z.Set(Key + "capacity", capacity);
            z.Set(Key + "adults", adults.Length);
            z.Set(Key + "clear", false);
            z.Set(Key + "direction", player.transform.forward);
            z.Set(Key + "wingLayout", 2);
            for (int slot = 0; slot < adults.Length; slot++)
            {
                if (adults[slot] != ConclaveKind.RiftCarrier) continue;
                // The per-carrier wing base must equal the value WingRange recomputes from the
                // adult kinds, or that carrier never launches.
                z.Set(Key + "wingBase" + slot,
                    ConclaveRoster.WingBase(adults, slot));
            }
            for (int slot = 0; slot < adults.Length; slot++)
            {
                z.Set(Key + "state" + slot, (int)ConclaveSlotState.Requested);
                z.Set(Key + "kind" + slot, (int)adults[slot]);
                // Births are not spawned here. Tick releases them one at a time, and each is
                // dropped if it is still unborn 60 seconds from now.
                Queue.Enqueue(new Birth { Group = z.m_uid, Slot = slot,
                    Kind = adults[slot], Deadline = ConclaveAgent.Now + 60d });
            }
            return z.m_uid;
        }
        /// <summary>
        /// Every spawn path stamps _birthFrame, so at most one member is born per frame across
        /// queued, realm, launch and replacement births.
        /// </summary>
        internal static bool BirthAvailable => _birthFrame != Time.frameCount;
        /// <summary>
        /// Realm members must carry a nonzero realm world, no developer flag, and the "auric1"
        /// catalogue.
        /// </summary>
        internal static bool RealmMember(ZDO z) => ConclavePrefabs.IsPrefab(z.GetPrefab())
            && z.GetLong("mellarel.beyond.conclave.realmWorld", 0L) != 0L
            && !z.GetBool("mellarel.beyond.conclave.developer", false)
            && z.GetString("mellarel.beyond.realmCatalogue", "") == "auric1";
        /// <summary>
        /// A realm record is either a controller with a 32-character run or a realm member, and in
        /// both cases it is tied to this world id.
        /// </summary>
        internal static bool RealmRecord(ZDO z, long world)
            => z.GetLong("mellarel.beyond.conclave.realmWorld", 0L) == world
            && (z.GetPrefab() == Prefab.GetStableHashCode() &&
                z.GetString(Key + "realmRun", "").Length == 32 || RealmMember(z));
        internal static ZDO CreateRealm(AuricResident resident, Vector3 point,
            string run, int generation, string epoch, int bounty)
        {
            // Callers must check BirthAvailable first, because this shares the one-birth-per-frame
            // budget.
            if (!ZNet.instance.IsServer() || !BirthAvailable)
                throw new InvalidOperationException(
                    "Realm birth requires a paced host step.");
            var go = UnityEngine.Object.Instantiate(
                ZNetScene.instance.GetPrefab(Prefab.GetStableHashCode())
                ?? throw new InvalidOperationException("Realm controller is not registered."),
                point, Quaternion.identity);
            ZDO z = go.GetComponent<ZNetView>().GetZDO();
            z.Set(Key + "token", Guid.NewGuid().ToString("N"));
            z.Set(Key + "realmRun", run);
            // One adult, plus eight wing slots if it is a carrier.
            z.Set(Key + "capacity", resident.Kind == ConclaveKind.RiftCarrier ? 9 : 1);
            z.Set(Key + "adults", 1);
            z.Set(Key + "wingLayout", 2);
            // With adults = 1, the single carrier's wing occupies slots 1 to 8, which fits the
            // capacity of 9.
            z.Set(Key + "wingBase0", 1);
            z.Set("mellarel.beyond.conclave.realmWorld", ZNet.instance.GetWorldUID());
            z.Set("mellarel.beyond.conclave.realmEpoch", epoch);
            z.Set("mellarel.beyond.conclave.encounter", resident.Group);
            z.Set(Key + "realmSlot", resident.Slot);
            z.Set(Key + "realmGeneration", generation);
            z.Set(Key + "bounty", bounty);
            z.Set(Key + "kind0", (int)resident.Kind);
            ZDOID id = Spawn(z, 0, ConclaveRoster.For(resident.Kind), point,
                ZDOID.None, 0);
            // The realm adult's ZDO is returned to the caller, not the controller's.
            ZDO child = ZDOMan.instance.GetZDO(id) ?? throw
                new InvalidOperationException("Realm birth attachment missing.");
            if (resident.Name.Length > 0)
                go.name = resident.Name;
            return child;
        }
        internal static void Add(ConclaveArmyRecord group) { if (!Live.Contains(group)) Live.Add(group); }
        internal static void Remove(ConclaveArmyRecord group) => Live.Remove(group);
        internal static void Tick()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) { Queue.Clear(); _clearPending = false; _clearGroups.Clear(); _world = null; return; }
            if (_world != ZNet.instance) { Queue.Clear(); _clearPending = false; _clearGroups.Clear(); _world = ZNet.instance; }
            double now = ConclaveAgent.Now;
            // Queued births are paced to at most one every 0.35 seconds and never share a frame
            // with another birth.
            if (Queue.Count == 0 || now < _next || _birthFrame == Time.frameCount) return;
            _next = now + 0.35;
            Birth birth = Queue.Peek();
            ZDO group = ZDOMan.instance.GetZDO(birth.Group);
            // Stale births are dropped when the group is gone, is not a controller, was cleared,
            // or missed its deadline.
            if (group == null || group.GetPrefab() != Prefab.GetStableHashCode() ||
                group.GetBool(Key + "clear", false) || now > birth.Deadline)
            {
                Queue.Dequeue();
                return;
            }
            // The birth stays at the head of the queue until this host owns the group, so later
            // births wait behind it.
            if (!group.IsOwner()) return;
            ConclaveDefinition def = ConclaveRoster.For(birth.Kind);
            // Attempts is post-incremented, so each retry probes a new angle and distance. After
            // 24 failed probes the birth is abandoned.
            if (!FindGround(group, birth.Slot, birth.Attempts++, def, out Vector3 point))
            {
                if (birth.Attempts >= 24) Queue.Dequeue();
                return;
            }
            Queue.Dequeue();
            Spawn(group, birth.Slot, def, point, ZDOID.None, 0);
        }
        private static bool FindGround(ZDO group, int slot, int attempt,
            ConclaveDefinition d, out Vector3 point)
        {
            Vector3 dir = group.GetVec3(Key + "direction", Vector3.forward);
            // A 137.5 degree step per slot spreads members around the point, and each retry
            // rotates a further 43 degrees. For example, slot 3 on its first attempt sits 10 + 2 *
            // 3 = 16 units out at 412.5 degrees.
            float angle = (slot * 137.5f + attempt * 43f) * Mathf.Deg2Rad;
            float distance = 10f + Mathf.Sqrt(slot + 1f) * 3f + attempt * 0.7f;
            // The ring is centred eight units ahead of the group in the creator's facing at
            // creation.
            Vector3 around = group.GetPosition() + dir * 8f + new Vector3(
                Mathf.Cos(angle) * distance, 0f, Mathf.Sin(angle) * distance);
            if (!ConclaveAgent.Ground(around, d, out point, false)) return false;
            int capacity = group.GetInt(Key + "capacity", 0);
            // A spot is rejected if it lies within both radii plus a 1.2-unit gap of any existing
            // member.
            for (int i = 0; i < capacity; i++)
            {
                ZDO member = ZDOMan.instance.GetZDO(group.GetZDOID(Key + "member" + i));
                if (member == null) continue;
                ConclaveDefinition other = ConclavePrefabs.Definition(member.GetPrefab());
                if (other != null && (member.GetPosition() - point).sqrMagnitude <
                    (d.Radius + other.Radius + 1.2f) * (d.Radius + other.Radius + 1.2f))
                    return false;
            }
            return true;
        }
        private static ZDOID Spawn(ZDO group, int slot, ConclaveDefinition d,
            Vector3 point, ZDOID parent, int launch)
        {
            // The frame is stamped before anything else so that no other birth can run this frame.
            _birthFrame = Time.frameCount;
            // The slot is Materialising while the creature is built, and it only becomes Bonded
            // once the member id is recorded.
            group.Set(Key + "state" + slot, (int)ConclaveSlotState.Materialising);
            group.Set(Key + "kind" + slot, (int)d.Kind);
            ZDO parentZdo = parent == ZDOID.None ? null : ZDOMan.instance.GetZDO(parent);
            GameObject go = UnityEngine.Object.Instantiate(
                EnemyPrefabRegistry.Require(d.Prefab),
                point, parentZdo?.GetRotation() ?? group.GetRotation());
            ZDO z = go.GetComponent<ZNetView>().GetZDO();
            z.Set(ConclaveAgent.Key + "group", group.m_uid);
            z.Set(ConclaveAgent.Key + "groupToken", group.GetString(Key + "token", ""));
            z.Set(ConclaveAgent.Key + "slot", slot);
            // Members start as developer creatures. A realm group overrides this flag below.
            z.Set("mellarel.beyond.conclave.developer", true);
            z.Set("mellarel.beyond.conclave.parent", parent);
            // Even launch indices leave from the left bay (-1) and odd indices from the right bay
            // (+1).
            z.Set("mellarel.beyond.conclave.launchSide", launch % 2 == 0 ? -1 : 1);
            z.Set("pt.loot.event", true);
            long realm = group.GetLong("mellarel.beyond.conclave.realmWorld", 0L);
            if (realm != 0L)
            {
                z.Set("mellarel.beyond.conclave.developer", false);
                z.Set("mellarel.beyond.conclave.realmWorld", realm);
                z.Set("mellarel.beyond.conclave.realmEpoch",
                    group.GetString("mellarel.beyond.conclave.realmEpoch", ""));
                z.Set("mellarel.beyond.conclave.encounter",
                    group.GetInt("mellarel.beyond.conclave.encounter", 0));
                z.Set("mellarel.beyond.run", group.GetString(Key + "realmRun", ""));
                z.Set("mellarel.beyond.realm",
                    realm.ToString(CultureInfo.InvariantCulture));
                z.Set("mellarel.beyond.realmCatalogue", "auric1");
                z.Set("mellarel.beyond.realmSlot", group.GetInt(Key + "realmSlot", 0));
                z.Set("mellarel.beyond.realmGeneration",
                    group.GetInt(Key + "realmGeneration", 0));
                // Only the root adult carries the bounty. Winglings, which have a parent, get 0.
                z.Set(Key + "bounty",
                    parent == ZDOID.None ? group.GetInt(Key + "bounty", 0) : 0);
            }
            group.Set(Key + "member" + slot, z.m_uid);
            group.Set(Key + "state" + slot, (int)ConclaveSlotState.Bonded);
            return z.m_uid;
        }
        /// <summary>
        /// The token ties a member to this exact controller instance, not just to its id. Realm and
        /// developer members cannot satisfy each other's branch.
        /// </summary>
        internal static bool Matches(ZDO group, ZDO member) =>
            group.GetPrefab() == Prefab.GetStableHashCode() &&
            member.GetZDOID("mellarel.beyond.conclave.group") == group.m_uid &&
            member.GetString("mellarel.beyond.conclave.groupToken", "") ==
                group.GetString(Key + "token", "") &&
            ConclavePrefabs.IsPrefab(member.GetPrefab()) &&
            (!RiftCarrierWing.IsGroup(group)
            // Developer groups never carry a realm world; realm members
            // reject any normal creature marker or different run.
            ? RealmMember(member) && RealmRecord(group, member.GetLong(
                "mellarel.beyond.conclave.realmWorld", 0L)) &&
              member.GetString("mellarel.beyond.run", "") ==
                group.GetString(Key + "realmRun", "")
            || member.GetBool("mellarel.beyond.conclave.developer", false)
                && member.GetString("mellarel.beyond.run", "").Length == 0
                && group.GetLong("mellarel.beyond.conclave.realmWorld", 0L) == 0L
            : RiftCarrierWing.Matches(group, member));
        internal static bool CanLaunch(ZDO parent)
        {
            ZDO group = ZDOMan.instance.GetZDO(parent.GetZDOID("mellarel.beyond.conclave.group"));
            // A non-wing group allows launching only while it is not cleared and that carrier's
            // wing has not been deployed.
            return group != null && (RiftCarrierWing.IsGroup(group)
                ? RiftCarrierWing.CanLaunch(group, parent)
                : Matches(group, parent) && !group.GetBool(Key + "clear", false) &&
                  !Deployed(group, parent.GetInt("mellarel.beyond.conclave.slot", 0)));
        }
        /// <summary>
        /// A wing counts as deployed once it is marked ready or eight winglings have ever been
        /// launched for that carrier.
        /// </summary>
        private static bool Deployed(ZDO group, int slot) =>
            group.GetBool(Key + "wingReady" + slot, false) ||
            group.GetInt(Key + "lifetime" + slot, 0) >= 8;

        internal static void Recover(ZDO group)
        {
            if (RiftCarrierWing.IsGroup(group))
            {
                RiftCarrierWing.ReconcileOrphan(group);
                return;
            }
            // The adult count is clamped to 100, the same cap that Create enforces.
            int adults = Mathf.Clamp(group.GetInt(Key + "adults", 0), 0, 100);
            for (int i = 0; i < adults; i++)
                if (group.GetInt(Key + "kind" + i, 0) == (int)ConclaveKind.RiftCarrier)
                    group.Set(Key + "replace" + i + "due", 0L);
        }
        internal static Vector3 Bay(ZDO parent, int side)
        {
            ConclaveArt.Model art = ConclaveArt.For(ConclaveKind.RiftCarrier);
            string raw = ConclaveRoster.Clip((ConclaveAttack)
                parent.GetInt("mellarel.beyond.conclave.attack", 0));
            if (!art.Clips.TryGetValue(raw, out ConclaveArt.Clip clip))
                clip = art.Clips["Hover_Idle"];
            float age = ConclaveAgent.Age(parent, "start", ConclaveAgent.Now);
            // The bay offset is 1.4 units to each side in hull space. It is animated with the
            // current attack clip, which falls back to Hover_Idle, and then lowered by 1.15.
            Vector3 plane = new Vector3(side * 1.4f, 3.04f, 0f);
            return parent.GetPosition() + parent.GetRotation() * (art.Point("hull",
                plane, clip, age) - Vector3.up * 1.15f);
        }

        internal static void Reconcile(ZDO group)
        {
            if (RiftCarrierWing.IsGroup(group))
            {
                RiftCarrierWing.ReconcileOrphan(group);
                return;
            }
            if (!ZNet.instance.IsServer() || !group.IsOwner() ||
                group.GetPrefab() != Prefab.GetStableHashCode() ||
                group.GetString(Key + "token", "").Length != 32) return;
            int capacity = Mathf.Clamp(group.GetInt(Key + "capacity", 0), 0, 100);
            int adults = Mathf.Clamp(group.GetInt(Key + "adults", 0), 0, capacity);
            for (int slot = 0; slot < capacity; slot++)
            {
                ZDOID uid = group.GetZDOID(Key + "member" + slot);
                ZDO member = ZDOMan.instance.GetZDO(uid);
                // An empty wing slot that was Bonded becomes Released so it can be refilled. Adult
                // slots are never released here.
                if (member == null) { if (slot >= adults &&
                        group.GetInt(Key + "state" + slot, 0) ==
                        (int)ConclaveSlotState.Bonded) group.Set(Key +
                        "state" + slot, (int)ConclaveSlotState.Released); continue; }
                if (Matches(group, member))
                {
                    bool clear = group.GetBool(Key + "clear", false);
                    ZDOID parent = member.GetZDOID("mellarel.beyond.conclave.parent");
                    if (parent != ZDOID.None)
                    {
                        ZDO znt = ZDOMan.instance.GetZDO(parent);
                        bool alive = member.GetFloat(ZDOVars.s_health, 1f) > 0f;
                        // A living child is removed when its parent is missing, no longer matches
                        // the group, or is dead.
                        clear |= alive && (znt == null || !Matches(group, znt) ||
                            znt.GetFloat(ZDOVars.s_health, 1f) <= 0f);
                        // A child that stays in return phase 3 for more than 20 seconds is also
                        // removed.
                        if (member.GetFloat(ZDOVars.s_health, 1f) > 0f &&
                            member.GetInt("mellarel.beyond.conclave.childPhase", 0) == 3 &&
                            member.GetLong("mellarel.beyond.conclave.returnStart", 0L) > 0L)
                            clear |= ConclaveAgent.Age(member,
                                "returnStart", ConclaveAgent.Now) > 20f;
                    }
                    // Only surviving carrier adults drive launches or replacements.
                    if (clear) Destroy(member);
                    else if (slot < adults &&
                        member.GetPrefab() == ConclaveRoster.For(ConclaveKind.RiftCarrier).Prefab.GetStableHashCode() &&
                        member.GetFloat(ZDOVars.s_health, 1f) > 0f)
                        Launch(group, member, slot, adults, capacity);
                }
            }
            bool realmGroup = group.GetLong("mellarel.beyond.conclave.realmWorld", 0L) != 0L;
            // A realm group is final once its adult was bonded and that adult's ZDO no longer
            // exists.
            bool realmFinal = realmGroup &&
                group.GetInt(Key + "state0", 0) ==
                (int)ConclaveSlotState.Bonded &&
                ZDOMan.instance.GetZDO(group.GetZDOID(Key + "member0")) == null;
            bool clearRequested = group.GetBool(Key + "clear", false) || realmFinal;
            // A realm group is removed only after every generated child
            // is gone and its single adult's run has finished.
            if (clearRequested) {
                // Any matching member still present keeps the controller alive for a later pass.
                for (int slot = 0; slot < capacity; slot++) {
                    ZDO member = ZDOMan.instance.GetZDO(
                        group.GetZDOID(Key + "member" + slot));
                    if (member != null && Matches(group, member)) return;
                }
                ZNetView view = ZNetScene.instance.FindInstance(group);
                if (view != null) ZNetScene.instance.Destroy(view.gameObject);
                else ZDOMan.instance.DestroyZDO(group);
            }
        }
        private static void Launch(ZDO group, ZDO parent, int parentSlot, int adults, int capacity)
        {
            if (!WingRange(group, parentSlot, adults, capacity, out int first,
                out int end)) return;
            string first0 = Key + "first" + parentSlot;
            bool active = ConclaveAgent.Authority(parent) &&
                parent.GetInt("mellarel.beyond.conclave.attack", 0) ==
                (int)ConclaveAttack.BayLaunch;
            bool launch = group.GetBool(first0 + "started", false) ||
                group.GetInt(Key + "lifetime" + parentSlot, 0) > 0;
            // Once a launch has started, losing the attack or a change of attack sequence closes
            // the wing, and later losses are then handled by Replace.
            if (launch && (!active || group.GetInt(first0 + "seq",
                group.GetInt(Key + "launch" + parentSlot + "seq", 0)) !=
                parent.GetInt("mellarel.beyond.conclave.seq", 0)))
                group.Set(Key + "wingReady" + parentSlot, true);
            if (Deployed(group, parentSlot)) { Replace(group, parent,
                parentSlot, adults, capacity); return; }
            // Launching needs the carrier's BayLaunch attack under authority and a free birth
            // frame this frame.
            if (!active || _birthFrame == Time.frameCount) return;
            int seq = parent.GetInt("mellarel.beyond.conclave.seq", 0);
            string ordered = Key + "launch" + parentSlot;
            if (!launch) { group.Set(first0 + "started", true); group.Set(first0 + "seq", seq); }
            // A new attack sequence resets the release mask, so each sequence releases its eight
            // bays once.
            if (group.GetInt(ordered + "seq", 0) != seq)
            {
                group.Set(ordered + "seq", seq);
                group.Set(ordered + "mask", 0);
            }
            float age = ConclaveAgent.Age(parent, "start", ConclaveAgent.Now);
            // Each of the eight bays fires once per sequence at its own release time. The mask
            // records the bays already spent, and 0xff means all eight are done.
            for (int i = 0; i < 8; i++)
            {
                float release = ConclaveRoster.CarrierRelease(i);
                int mask = group.GetInt(ordered + "mask", 0), bit = 1 << i;
                if ((mask & bit) != 0 || age < release) continue;
                group.Set(ordered + "mask", mask | bit);
                if ((mask | bit) == 0xff) group.Set(Key + "wingReady" + parentSlot, true);
                // A release missed by more than 0.2 seconds is consumed without spawning anything.
                if (age - release > 0.2f) return;
                int lifetime = group.GetInt(Key + "lifetime" + parentSlot, 0);
                if (lifetime >= 8) return;
                int slot = -1;
                for (int candidate = first; candidate < end; candidate++)
                    if ((ConclaveSlotState)group.GetInt(Key + "state" + candidate, 0) ==
                        ConclaveSlotState.Released)
                        { slot = candidate; break; }
                // If there is no Released slot, the bay bit is still consumed and nothing is born.
                if (slot < 0) return;
                Vector3 point = Bay(parent, i % 2 == 0 ? -1 : 1);
                // A blocked bay skips this tick. Because its mask bit is already set, that bay
                // stays spent for this sequence.
                if (Physics.CheckSphere(point, 0.25f, ConclaveFaction.SolidMask,
                        QueryTriggerInteraction.Ignore)) return;
                group.Set(Key + "lifetime" + parentSlot, lifetime + 1);
                Spawn(group, slot, ConclaveRoster.For(ConclaveKind.Wingling), point,
                    parent.m_uid, i);
                return;
            }
        }
        private static void Replace(ZDO group, ZDO parent, int parentSlot, int adults, int capacity)
        {
            if (!WingRange(group, parentSlot, adults, capacity, out int first,
                out int end)) return;
            string replaceKey = Key + "replace" + parentSlot;
            double now = ConclaveAgent.Now;
            // A new owner or ownership revision is reported to the scheduler so it can reschedule
            // the replacement.
            bool changed = group.GetLong(replaceKey + "owner", 0L) != parent.GetOwner() ||
                group.GetInt(replaceKey + "revision", 0) != parent.OwnerRevision;
            if (changed)
            {
                group.Set(replaceKey + "owner", parent.GetOwner());
                group.Set(replaceKey + "revision", (int)parent.OwnerRevision);
            }
            ZNetView view = ZNetScene.instance.FindInstance(parent);
            Character character = view == null ? null : view.GetComponent<Character>();
            bool parentReady = view != null && view.IsValid() && character != null &&
                character.GetHealth() > 0f && !character.IsDead() &&
                ConclaveAgent.Age(parent, "spawn", now) >=
                ConclaveArt.For(ConclaveKind.RiftCarrier).Clips["Warp_In"].Seconds;
            // The pending replacement time is cleared until the carrier is alive, valid and past
            // its Warp_In clip.
            if (!parentReady)
            {
                if (group.GetLong(replaceKey + "due", 0L) != 0L)
                    group.Set(replaceKey + "due", 0L);
                return;
            }
            int slot = -1;
            bool lost = false;
            for (int i = first; i < end; i++)
            {
                ZDO old = ZDOMan.instance.GetZDO(group.GetZDOID(Key + "member" + i));
                // A slot counts as lost if it was emptied and released, or if it holds a dead
                // wingling of this carrier. Only released empty slots can be refilled.
                if (old == null && (ConclaveSlotState)group.GetInt(
                    Key + "state" + i, 0) == ConclaveSlotState.Released)
                { lost = true; if (slot < 0) slot = i; }
                else if (old != null && Matches(group, old) &&
                    old.GetZDOID("mellarel.beyond.conclave.parent") == parent.m_uid &&
                    old.GetFloat(ZDOVars.s_health, 1f) <= 0f) lost = true;
            }
            // The due time is stored as ticks, 1e7 per second.
            double due = group.GetLong(replaceKey + "due", 0L) / 1e7;
            double propose = ConclaveWingRules.Schedule(now, due, lost, changed);
            if (propose != due) group.Set(replaceKey + "due", ConclaveAgent.Ticks(propose));
            if (!ConclaveWingRules.CanReplace(parentReady, slot >= 0, now, propose) ||
                _birthFrame == Time.frameCount) return;
            // Each replacement pushes the next one at least five seconds later, even if the bay
            // then proves blocked.
            group.Set(replaceKey + "due", ConclaveAgent.Ticks(now + 5d));
            // The side alternates by the wingling's index within the wing.
            Vector3 point = Bay(parent, (slot - adults) % 2 == 0 ? -1 : 1);
            if (Physics.CheckSphere(point, 0.25f, ConclaveFaction.SolidMask,
                    QueryTriggerInteraction.Ignore)) return;
            Spawn(group, slot, ConclaveRoster.For(
                ConclaveKind.Wingling), point, parent.m_uid, slot - adults);
        }
        private static bool WingRange(ZDO group, int parent, int adults,
            int capacity, out int first, out int end)
        {
            first = adults; end = capacity;
            // Layout 0 lets the whole range after the adults form the wing. Layout 2 gives each
            // carrier its own block of eight, and any other layout has no wing.
            if (group.GetInt(Key + "wingLayout", 0) == 0) return true;
            if (group.GetInt(Key + "wingLayout", 0) != 2) return false;
            int expected = adults;
            for (int i = 0; i < parent; i++)
                if (group.GetInt(Key + "kind" + i, 0) ==
                    (int)ConclaveKind.RiftCarrier)
                    expected += 8;
            first = group.GetInt(Key + "wingBase" + parent, -1);
            end = first + 8;
            // For adults [RiftCarrier, RiftCarrier], the second carrier expects a base of 2 + 8 =
            // 10 and an end of 18, so capacity must be at least 18.
            return first == expected && first >= adults && end <= capacity;
        }
        internal static void Destroy(ZDO member) {
            ZDO group = ZDOMan.instance.GetZDO(member.GetZDOID("mellarel.beyond.conclave.group"));
            bool realm = RealmMember(member) && group != null &&
                Matches(group, member);
            // Only realm members of their group, or developer creatures with no run, may be
            // removed here.
            if (!ZNet.instance.IsServer() ||
                !ConclavePrefabs.IsPrefab(member.GetPrefab()) ||
                !realm && (!member.GetBool("mellarel.beyond.conclave.developer", false) ||
                    member.GetString("mellarel.beyond.run", "").Length > 0)) return;
            // Ownership is taken first so that this host can destroy the member.
            member.SetOwner(ZDOMan.GetSessionID());
            ZNetView view = ZNetScene.instance.FindInstance(member);
            if (view != null) ZNetScene.instance.Destroy(view.gameObject);
            else ZDOMan.instance.DestroyZDO(member);
        }
        internal static void Clear(Player player)
        {
            // Queued births for other creators are kept, and the queue is rebuilt in their
            // original order.
            Birth[] old = Queue.ToArray(); Queue.Clear();
            foreach (Birth b in old)
            {
                ZDO group = ZDOMan.instance.GetZDO(b.Group);
                if (group != null && group.GetLong(Key + "creator", 0L) != player.GetPlayerID()) Queue.Enqueue(b);
            }
            foreach (ConclaveArmyRecord group in Live.ToArray())
            {
                // Removal may occur on several owner passes after the
                // root component has already been destroyed.
                if (group == null) continue;
                ZNetView view = group.GetComponent<ZNetView>();
                if (!view.IsValid()) continue;
                ZDO z = view.GetZDO();
                if (z.GetLong(Key + "creator", 0L) != player.GetPlayerID()) continue;
                z.SetOwner(ZDOMan.GetSessionID());
                z.Set(Key + "clear", true);
                Reconcile(z);
            }
            // The iterative world scan also reaches this player's controllers that are not loaded
            // as live records.
            _clearCharacter = player.GetPlayerID();
            _clearIndex = 0;
            _clearGroups.Clear();
            _clearPending = true;
        }

        internal static void TickClear()
        {
            if (!_clearPending || ZNet.instance == null ||
                !ZNet.instance.IsServer()) return;
            // The scan resumes from _clearIndex and finishes over several ticks.
            bool complete = ZDOMan.instance.GetAllZDOsWithPrefabIterative(
                Prefab, _clearGroups, ref _clearIndex);
            foreach (ZDO group in _clearGroups)
            {
                if (group.GetLong(Key + "creator", 0L) != _clearCharacter)
                    continue;
                group.SetOwner(ZDOMan.GetSessionID());
                group.Set(Key + "clear", true);
                Reconcile(group);
            }
            _clearGroups.Clear();
            if (complete) _clearPending = false;
        }
        private static long _clearCharacter;
        private static readonly List<ZDO> _clearGroups = new List<ZDO>();
        private static int _clearIndex;
        private static bool _clearPending;
        private sealed class Birth { internal ZDOID Group; internal int Slot, Attempts;
            internal ConclaveKind Kind; internal double Deadline; }
    }
    internal sealed class ConclaveArmyRecord : MonoBehaviour
    {
        private double _next;
        private bool _armed; private ushort _revision;
        private void Start() => ConclaveArmy.Add(this);
        private void Update()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() ||
                ConclaveAgent.Now < _next) return;
            _next = ConclaveAgent.Now + 0.08;
            ZNetView nv = GetComponent<ZNetView>();
            if (!nv.IsValid()) return;
            // The host always takes ownership of the controller before reconciling it.
            if (!nv.IsOwner()) nv.GetZDO().SetOwner(ZDOMan.GetSessionID());
            ZDO z = nv.GetZDO();
            // Recover runs once per ownership revision and resets carrier replacement timers so
            // they are rescheduled under the new owner.
            if (!_armed || _revision != z.OwnerRevision)
            {
                ConclaveArmy.Recover(z);
                _armed = true;
                _revision = z.OwnerRevision;
            }
            ConclaveArmy.Reconcile(z);
        }
        private void OnDestroy() => ConclaveArmy.Remove(this);
    }

    /// <summary>
    /// The stored state of one army slot. Released is 0, the value of a slot never written, so an
    /// unused wing slot can be born into like a released one.
    /// </summary>
    internal enum ConclaveSlotState
    {
        Released = 0,
        Requested = 1,
        Materialising = 2,
        Bonded = 3,
    }
}
