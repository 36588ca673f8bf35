/*
 * Keeps quest guards that the server has verified and stamped from having their saved maximum
 * health recomputed when they reload, scales and caps the damage a phase-two mirror image deals to
 * players, and places and builds the quest keeper NPC. The server calls StampPublished or
 * StampBrutePublished once a guard's fresh health write is complete. Publish checks that state and
 * then writes the layout, quest, level and revision keys onto the ZDO. On a later Character.Awake,
 * the prefix re-checks those keys through Proven and marks the body in thread-static fields, and
 * the SetupMaxHealth prefix skips the original for that marked body. The Awake finalizer then
 * restores whatever was marked before. Adjust multiplies mirror hits, and Limit trims them through
 * a per-player budget.
 */
using System;
using Beyond.Plugin.Integration;
using Beyond.Plugin.Runtime;
using HarmonyLib;
using UnityEngine;

namespace Beyond.Plugin.World
{
    internal static class QuestGuardLoadedHealth
    {
        /// <summary>
        /// Publish writes these four keys together and writes RevisionKey last, so Proven takes a
        /// nonzero revision as the sign that layout, quest and level are stored.
        /// </summary>
        private const string RevisionKey = "mellarel.beyond.quest.guardHealthPublished";
        private const string LayoutKey = "mellarel.beyond.quest.guardHealthLayout";
        private const string QuestKey = "mellarel.beyond.quest.guardHealthQuest";
        private const string LevelKey = "mellarel.beyond.quest.guardHealthLevel";
        /// <summary>
        /// Revision 1 marks ordinary guards and revision 2 marks brutes; Exact, SavedHealth and
        /// Proven accept only these two values.
        /// </summary>
        private const int Revision = 1;
        private const int BruteRevision = 2;
        /// <summary>
        /// Names the character whose Awake is running on this thread, together with its ZDO, so
        /// PreserveLoadedMaximum can recognise the same instance inside SetupMaxHealth.
        /// </summary>
        [ThreadStatic] private static Character _preserveBody;
        [ThreadStatic] private static ZDO _preserveNative;

        /// <summary>
        /// Holds the pair that was marked before the current Awake, so a nested Awake on the same
        /// thread gives the outer marker back instead of clearing it.
        /// </summary>
        private readonly struct Scope
        {
            internal readonly Character Body;
            internal readonly ZDO Native;
            internal Scope(Character body, ZDO native) { Body = body; Native = native; }
        }

        [HarmonyPatch(typeof(Character), "Awake")]
        private static class LoadedAwake
        {
            private static void Prefix(Character __instance, bool __runOriginal, out Scope __state)
            {
                // The pair is saved and cleared before any check, so a body that fails proof never
                // inherits a stale marker. When another prefix has skipped the original Awake,
                // nothing is marked.
                __state = new Scope(_preserveBody, _preserveNative);
                _preserveBody = null; _preserveNative = null;
                if (!__runOriginal) { return; }
                ZNetView view = __instance.GetComponent<ZNetView>();
                if (view == null || !view.IsValid()) { return; }
                ZDO native = view.GetZDO();
                if (native == null || !Proven(__instance, view, native)) { return; }
                _preserveBody = __instance; _preserveNative = native;
            }

            private static Exception Finalizer(Exception __exception, Scope __state)
            {
                // Finalizers run even when Awake throws, so the outer pair is always restored.
                // Returning __exception passes any error on unchanged.
                _preserveBody = __state.Body; _preserveNative = __state.Native;
                return __exception;
            }
        }

        [HarmonyPatch(typeof(Character), "SetupMaxHealth")]
        private static class PreserveLoadedMaximum
        {
            private static bool Prefix(Character __instance)
            {
                // The original runs unless this is the marked body, it is still proven, and its
                // live level equals the stamped LevelKey. For example, stamped level 2 with
                // GetLevel 3 lets SetupMaxHealth recompute.
                if (!ReferenceEquals(_preserveBody, __instance) || _preserveNative == null) { return true; }
                ZNetView view = __instance.GetComponent<ZNetView>();
                return view == null || !Proven(__instance, view, _preserveNative) ||
                    __instance.GetLevel() != _preserveNative.GetInt(LevelKey, 0);
            }
        }

        internal static void StampPublished(Character body, ZDO native, string run, int slot,
            string layoutHash, int quest)
        {
            // Ordinary guards are stamped with revision 1.
            Publish(body, native, run, slot, layoutHash, quest, Revision);
        }

        internal static void StampBrutePublished(Character body, ZDO native, string run, int slot,
            string layoutHash, int quest)
        {
            // A brute needs its live maximum and current health both exactly equal to the
            // difficulty maximum derived from 1e+06. Its ZDO factor must also match the factor
            // from TryFactor. All of this is checked before the shared publication checks run.
            float maximum = BeyondDifficulty.Maximum(native, 1e+06f);
            if (!QuestCaveTrollHealth.TryFactor(body, native, out float factor) ||
                body.GetMaxHealth() != maximum || body.GetHealth() != maximum ||
                native.GetFloat("PT_EnemyHealthFactor", 0f) != factor)
            {
                throw new InvalidOperationException("Quest brute publication requires its verified final health budget.");
            }
            Publish(body, native, run, slot, layoutHash, quest, BruteRevision);
        }

        private static void Publish(Character body, ZDO native, string run, int slot,
            string layoutHash, int quest, int revision)
        {
            // Only the server, while it owns this exact ZDO, may stamp a living non-player. The
            // birth write must be handled with no fresh write pending, and the ZDO must not be
            // stamped yet. The hash, actor and saved health must also check out, health must be
            // full and the live level must equal s_level. If any check fails, the method throws
            // and writes nothing.
            ZNetView view = body.GetComponent<ZNetView>();
            if (ZNet.instance?.IsServer() != true || view == null || !view.IsValid() || !view.IsOwner() ||
                !ReferenceEquals(view.GetZDO(), native) || body.IsPlayer() || body.IsDead() ||
                !native.GetBool("mellarel.beyond.birthHealthHandled", false) || native.GetBool("mellarel.beyond.freshHealthPending", false) ||
                native.GetInt(RevisionKey) != 0 || !CurrentHash(native, layoutHash, quest) ||
                !Exact(native, run, slot, layoutHash, quest, revision) || !SavedHealth(native, revision) ||
                body.GetHealth() != body.GetMaxHealth() || body.GetLevel() != native.GetInt(ZDOVars.s_level, 1))
            {
                throw new InvalidOperationException("Quest guard publication requires its verified completed fresh health write.");
            }
            // Writes the stamp fields in this order, so the revision marker lands only after the
            // data that Proven compares against.
            native.Set(LayoutKey, layoutHash);
            native.Set(QuestKey, quest);
            native.Set(LevelKey, body.GetLevel());
            native.Set(RevisionKey, revision);
        }

        /// <summary>
        /// Quest 1 is checked against the ambush plan and quest 2 against the rescue plan. Any
        /// other quest gives false. An ArgumentException while building a plan counts as a
        /// mismatch, not a crash.
        /// </summary>
        private static bool CurrentHash(ZDO native, string layout, int quest)
        {
            try
            {
                string hash = native.GetString("mellarel.beyond.rift.hash", "");
                return quest == 1 ? hash == new Core.QuestAmbushPlan(layout).ContentHash :
                    quest == 2 && hash == new Core.QuestRescuePlan(layout).ContentHash;
            }
            catch (ArgumentException) { return false; }
        }

        private static bool Exact(ZDO native, string run, int slot, string layout, int quest, int revision)
        {
            // A missing actor index reads as -1. That value passes neither role rule below.
            int actor = native.GetInt(RuntimeVars.RiftActor, -1);
            string hash = native.GetString(RuntimeVars.RiftHash);
            // An unknown revision is rejected before any plan is built.
            if (revision != Revision && revision != BruteRevision) { return false; }
            if (quest == 1)
            {
                Core.QuestAmbushActor value = default;
                if (!QuestAmbushDirector.IsExactActor(native, run, slot, layout) ||
                    !new Core.QuestAmbushPlan(layout).TryActor(hash, actor, out value) ||
                    native.GetPrefab() != value.Prefab.GetStableHashCode())
                {
                    return false;
                }
                // Revision 2 needs actor index 0 with the Brute role. Revision 1 needs a positive
                // index with any other role. For example, actor 3 with the Brute role fails both
                // rules.
                return revision == BruteRevision
                    ? actor == 0 && value.Role == Core.QuestAmbushRole.Brute
                    : actor > 0 && value.Role != Core.QuestAmbushRole.Brute;
            }
            if (quest == 2)
            {
                Core.QuestAmbushActor value = default;
                if (!QuestRescueDirector.IsExactActor(native, run, slot, layout) ||
                    !new Core.QuestRescuePlan(layout).TryGuard(hash, actor, out value) ||
                    native.GetPrefab() != value.Prefab.GetStableHashCode())
                {
                    return false;
                }
                // In the rescue quest, the brute revision is tied to the jailer actor rather than
                // to index 0.
                return revision == BruteRevision
                    ? Core.QuestRescuePlan.IsJailer(actor) && value.Role == Core.QuestAmbushRole.Brute
                    : !Core.QuestRescuePlan.IsJailer(actor) && value.Role != Core.QuestAmbushRole.Brute;
            }
            return false;
        }

        private static bool SavedHealth(ZDO native, int revision)
        {
            // A missing current health defaults to the saved maximum, so an unset value reads as
            // full health.
            float maximum = native.GetFloat(ZDOVars.s_maxHealth, 0f);
            float current = native.GetFloat(ZDOVars.s_health, maximum);
            float factor = native.GetFloat("PT_EnemyHealthFactor", 0f);
            // The maximum must be finite, positive and no more than the difficulty maximum derived
            // from 1e+08. For brutes it must exactly equal the 1e+06-derived value. Current health
            // must lie in (0, maximum], and the stored factor must be finite and positive.
            return (revision != BruteRevision || maximum == BeyondDifficulty.Maximum(native, 1e+06f)) &&
                float.IsFinite(maximum) && maximum > 0f && maximum <= BeyondDifficulty.Maximum(native, 1e+08f) && float.IsFinite(current) &&
                current > 0f && current <= maximum && float.IsFinite(factor) && factor > 0f;
        }

        private static bool Proven(Character body, ZNetView view, ZDO native)
        {
            // Proof fails if the rift marked the body dead, or if s_level has changed since
            // LevelKey was stamped. Otherwise Exact runs again using the stored run, slot, layout
            // and quest.
            int revision = native.GetInt(RevisionKey);
            if (body.IsPlayer() || !native.IsValid() || !view.IsValid() || !view.IsOwner() ||
                !ReferenceEquals(view.GetZDO(), native) || (revision != Revision && revision != BruteRevision) ||
                !native.GetBool("mellarel.beyond.birthHealthHandled", false) ||
                native.GetBool("mellarel.beyond.freshHealthPending", false) || native.GetBool("mellarel.beyond.rift.death") ||
                native.GetInt(LevelKey) != native.GetInt(ZDOVars.s_level, 1) || !SavedHealth(native, revision)) { return false; }
            return Exact(native, native.GetString("mellarel.beyond.run", ""), native.GetInt("mellarel.beyond.rift.slot", -1),
                native.GetString(LayoutKey), native.GetInt(QuestKey), revision);
        }
    }

    internal static class QuestMirrorDamageSafety
    {
        /// <summary>
        /// Holds one damage budget per player in a weak table, so an entry goes away with its
        /// character.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Character, Core.QuestMirrorDamageBudget> Budgets =
            new System.Runtime.CompilerServices.ConditionalWeakTable<Character, Core.QuestMirrorDamageBudget>();
        /// <summary>
        /// Set after the first refused hit, so the warning is logged once per process.
        /// </summary>
        private static bool _warnedInvalid;

        /// <summary>
        /// Besides NaN and infinity, this also rejects negative values.
        /// </summary>
        private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value) && value >= 0f; }

        private static bool ValidChannels(HitData.DamageTypes d)
        {
            return Finite(d.m_damage) && Finite(d.m_blunt) && Finite(d.m_slash) && Finite(d.m_pierce) &&
                Finite(d.m_fire) && Finite(d.m_frost) && Finite(d.m_lightning) && Finite(d.m_poison) && Finite(d.m_spirit);
        }

        private static void RejectInvalid(HitData hit)
        {
            // Zeroes every damage channel, so a refused hit deals nothing.
            hit.m_damage = default(HitData.DamageTypes);
            if (_warnedInvalid) { return; }
            _warnedInvalid = true;
            Debug.LogWarning("Beyond quest image hit refused: non-finite or negative native damage after scaling.");
        }

        internal static HitData Adjust(Character victim, HitData hit, ZDO actor)
        {
            // Only phase-two mirrors hitting players whose view is owned here are scaled.
            if (!(victim is Player) || !QuestBalrogControl.IsMirror(actor) ||
                actor.GetInt("mellarel.beyond.quest.balrog.phase-count", 1) != 2) { return hit; }
            ZNetView victimView = victim.GetComponent<ZNetView>();
            if (victimView == null || !victimView.IsValid() || !victimView.IsOwner()) { return hit; }
            float total = hit.m_damage.GetTotalDamage();
            if (!float.IsFinite(total) || !ValidChannels(hit.m_damage)) { RejectInvalid(hit); return hit; }
            if (total <= 0f) { return hit; }
            // The base multiplier is 10. When a weapon build is captured, a roll below the stored
            // chance multiplies it by 1 + bonus. For example, bonus 0.5 gives 15.
            double multiplier = 10.0;
            if (actor.GetBool("mellarel.beyond.quest.player-image.weapon.build.captured", false))
            {
                float chance = actor.GetFloat("mellarel.beyond.quest.player-image.weapon.build2", 0f);
                float bonus = actor.GetFloat("mellarel.beyond.quest.player-image.weapon.build3", 0f);
                if (float.IsFinite(chance) && float.IsFinite(bonus) && chance > 0f && chance <= 1f && bonus >= 0f &&
                    UnityEngine.Random.value < chance)
                {
                    multiplier *= 1.0 + bonus;
                }
            }
            // Scales all channels by the ratio of the capped total to the old total. For example,
            // a total of 20 at multiplier 10 becomes 200. The cap of 1.7014117331926443e+38 keeps
            // the scaled total finite.
            hit.m_damage.Modify((float)(Math.Min(1.7014117331926443e+38, total * multiplier) / total));
            return hit;
        }

        internal static void Limit(Character victim, HitData hit)
        {
            // Uses the same mirror, phase and ownership gate as Adjust, but finds the mirror's ZDO
            // through the hit's attacker.
            if (!(victim is Player) || hit == null) { return; }
            ZNetView attackerView = hit.GetAttacker()?.GetComponent<ZNetView>();
            if (attackerView == null || !attackerView.IsValid()) { return; }
            ZDO actor = attackerView.GetZDO();
            if (!QuestBalrogControl.IsMirror(actor) || actor.GetInt("mellarel.beyond.quest.balrog.phase-count", 1) != 2) { return; }
            ZNetView victimView = victim.GetComponent<ZNetView>();
            if (victimView == null || !victimView.IsValid() || !victimView.IsOwner()) { return; }
            float totalHit = hit.m_damage.GetTotalDamage();
            if (!float.IsFinite(totalHit) || !ValidChannels(hit.m_damage)) { RejectInvalid(hit); return; }
            if (totalHit <= 0f) { return; }
            float maximum = victim.GetMaxHealth();
            // Shield counts only for the local player while the Valheiman shield is present and
            // enabled. A non-finite or negative value is treated as zero.
            float shield = victim == Player.m_localPlayer && Valheiman.Api.Pov.Has("shield") && Valheiman.Api.Shield.Enabled
                ? Valheiman.Api.Shield.Current : 0f;
            if (!float.IsFinite(shield) || shield < 0f) { shield = 0f; }
            Core.QuestMirrorDamageBudget budget = Budgets.GetValue(victim, _ => new Core.QuestMirrorDamageBudget());
            double now = Time.unscaledTimeAsDouble;
            float poison = hit.m_damage.m_poison;
            float spirit = hit.m_damage.m_spirit;
            // Poison and spirit are budgeted apart from the rest. For example, a total of 100 with
            // poison 20 and spirit 10 gives 30 non-physical and 70 physical.
            double nonPhysical = (double)poison + spirit;
            (float physical, float nonPhysicalDamage) = budget.Accept(
                (float)Math.Max(0d, totalHit - nonPhysical), (float)nonPhysical, maximum, shield, now);
            float realPhysical = (float)Math.Max(0d, totalHit - nonPhysical);
            // Poison and spirit are zeroed before Modify so they are not scaled twice. If the
            // budget returns (35, 15), the other channels are halved, and poison and spirit are
            // then set to 10 and 5.
            hit.m_damage.m_poison = 0f;
            hit.m_damage.m_spirit = 0f;
            hit.m_damage.Modify(realPhysical > 0f ? physical / realPhysical : 0f);
            double scale = nonPhysical > 0d ? nonPhysicalDamage / nonPhysical : 0d;
            hit.m_damage.m_poison = (float)(poison * scale);
            hit.m_damage.m_spirit = (float)(spirit * scale);
        }
    }

    internal sealed class QuestNpc : MonoBehaviour, Hoverable, Interactable
    {
        public string GetHoverName() { return L.Text("Professor Elian"); }
        public string GetHoverText() { return Localization.instance.Localize(L.Text("Professor Elian\n[<color=yellow><b>$KEY_Use</b></color>] The Last Ember")); }
        public float GetHoverOffset() { return 0f; }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Opens the quest preview only for a tap by the local player. A hold or any other user
            // is refused.
            if (hold || user != Player.m_localPlayer) { return false; }
            QuestPreviewService.Open();
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }

        /// <summary>
        /// Probes the centre and four corners at ±0.42 with 6 m rays cast down from 3 m above,
        /// against static_solid only. Each surface must be nearly flat (normal y ≥ 0.95), lie
        /// within 0.15 of the island height, and lie within 0.08 of the previous probe.
        /// </summary>
        internal static bool TrySupport(Vector3 at, out float height)
        {
            height = 0f;
            System.Collections.Generic.HashSet<Collider> used = new System.Collections.Generic.HashSet<Collider>();
            foreach (Vector3 offset in new[] { Vector3.zero, new Vector3(0.42f, 0f, 0.42f),
                    new Vector3(-0.42f, 0f, 0.42f), new Vector3(0.42f, 0f, -0.42f), new Vector3(-0.42f, 0f, -0.42f) })
            {
                RaycastHit hit;
                if (!Physics.Raycast(at + offset + Vector3.up * 3f, Vector3.down, out hit, 6f,
                        LayerMask.GetMask("static_solid"), QueryTriggerInteraction.Ignore) ||
                    hit.collider == null || hit.normal.y < 0.95f)
                { return false; }
                float islandY = SharedTraderHubSpace.Center.y + Core.RefugeGeometry.IslandHeight(
                    hit.point.x - SharedTraderHubSpace.Center.x, hit.point.z - SharedTraderHubSpace.Center.z);
                if (Mathf.Abs(hit.point.y - islandY) > 0.15f || (used.Count > 0 && Mathf.Abs(hit.point.y - height) > 0.08f)) { return false; }
                height = hit.point.y; used.Add(hit.collider);
            }
            // Checks a 0.45-radius capsule from 0.48 to 2.15 above the floor. Any static or piece
            // collider other than the floors already hit blocks the spot.
            foreach (Collider hit in Physics.OverlapCapsule(new Vector3(at.x, height + 0.48f, at.z),
                new Vector3(at.x, height + 2.15f, at.z), 0.45f, LayerMask.GetMask("static_solid", "piece"),
                QueryTriggerInteraction.Ignore))
            {
                if (hit != null && !used.Contains(hit)) { return false; }
            }
            return true;
        }

        internal static GameObject Build(ElianNpcAssets assets, Vector3 position, Quaternion rotation)
        {
            // The source height must be finite and between 0.5 and 10 m. The model is then scaled
            // to 2.25 m; for example, a 1.5 m source gets scale 1.5.
            assets.RequireReady();
            float height = assets.Height;
            if (!float.IsFinite(height) || height < 0.5f || height > 10f)
            {
                throw new InvalidOperationException("Elian has unsupported source bounds.");
            }
            GameObject host = new GameObject("Beyond quest keeper - Professor Elian");
            // The host stays inactive while it is assembled, so Unity runs no added component's
            // Awake until setup is done.
            host.SetActive(false);
            host.transform.SetPositionAndRotation(position, rotation);
            host.AddComponent<QuestNpc>();
            try
            {
                ElianNpcAnimation animation = assets.Attach(host.transform);
                animation.transform.localScale = Vector3.one * (2.25f / height);
                animation.Play("Idle", true);
                // Every child, including inactive ones, moves to the piece layer. That lets the
                // player interact with the model, and it also means TrySupport's capsule check
                // sees placed keepers.
                int layer = LayerMask.NameToLayer("piece");
                foreach (Transform transform in host.GetComponentsInChildren<Transform>(true))
                {
                    transform.gameObject.layer = layer;
                }
                // The collider matches the fitted 2.25 m height and is centred at half of it, so
                // its base sits at the host's feet.
                CapsuleCollider capsule = host.AddComponent<CapsuleCollider>();
                capsule.radius = 0.45f;
                capsule.height = 2.25f;
                capsule.center = Vector3.up * 1.125f;
                capsule.contactOffset = 0.005f;
                host.SetActive(true);
                Debug.Log("Beyond quest keeper ready: Elian revision007; vertices=8355; triangles=8954; joints=11" +
                    "; source height=" + height.ToString("G5") + "m; fitted height=2.25m; position=" + position + ".");
                return host;
            }
            catch
            {
                // If any setup step throws, the half-built host is destroyed and the error is
                // rethrown.
                UnityEngine.Object.DestroyImmediate(host);
                throw;
            }
        }
    }
}
