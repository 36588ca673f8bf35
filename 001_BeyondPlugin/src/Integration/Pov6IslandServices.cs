/*
 * Keeps a server-side census and lifecycle for six island service actors, all linked from one
 * anchor ZDO, plus a separate private anvil access station. Step is called repeatedly and does
 * bounded work on each call. It first scans a 3x3 sector grid one sector per call into _found,
 * then searches an 11x11 grid for displaced services. Next it adopts or creates the anchor and
 * binds services to it, then rotates through the services one per call to prepare or maintain
 * each. Any exception becomes _foundationError, which blocks Ready and Available and triggers a
 * full reset and recount after five seconds. Static members serve loaded instances on any peer:
 * matching records to services, opening UI, posing visuals and completing anvil recovery spills.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using PassiveTree;
using PassiveTree.Encounters;
using PassiveTree.RunicCraft;

namespace Beyond.Plugin.Integration
{
    // Native island stock and property authority. The census collapses legacy anchors and native
    // services by logical identity without treating missing metadata as absence. Concrete sectors,
    // actor identity and authored market arrangement resolve once and remain invariant while transactions
    // are accepted. Continuous native owner/arrangement work is bounded one service per tick.
    internal sealed class Pov6IslandServices
    {
        /// <summary>
        /// Prefix for every ZDO key these services own, joined with names such as "epoch",
        /// "service" and "phase". Several lines below write the expanded prefix as a literal
        /// instead of using Key, so the two must stay identical.
        /// </summary>
        internal const string Key = "mellarel.beyond.pov6.island.";
        /// <summary>
        /// Service tag stored on the anchor record, and the key under which the census files the
        /// anchor in _found.
        /// </summary>
        private const string Anchor = "anchor";
        /// <summary>
        /// Order is positional: index i pairs with Prefabs[i], _prepared[i], _retry[i],
        /// _nextLayout[i] and SharedTraderHubSpace.Service(i). Code elsewhere hard-codes 0 for ragn
        /// and 4 for anvil, so reordering this array moves placements and breaks those branches.
        /// </summary>
        internal static readonly string[] Services = { "ragn", "sigrid", "hallvard", "keeper", "anvil", "runechest" };
        /// <summary>
        /// Parallel to Services; Matches compares a record's prefab hash with the entry at that
        /// service's index.
        /// </summary>
        private static readonly string[] Prefabs = { "PoV_Ragn", "PoV_Sigrid", "Haldor", "PoV_Wanderer", "PT_RunicAnvil", "PT_RuneVault" };
        /// <summary>
        /// Set from outside; when null, Open falls through to the recovery dialog instead of
        /// opening native UI.
        /// </summary>
        internal static Func<string, ZDO, bool> OpenService;
        internal static Func<long, ZDO, bool> AuthorizePeer;
        /// <summary>
        /// Set from outside; when null, the floor is taken as -1 and PersonalPurchaseStageAllowed
        /// refuses every offer.
        /// </summary>
        internal static Func<long, int> PersonalPurchaseFloor;
        /// <summary>
        /// Fixed at construction and compared with each record's epoch key and with
        /// Pov6IslandTransactions.SelectedEpoch on every Step.
        /// </summary>
        private readonly int _epoch;
        /// <summary>
        /// Counts census sectors done, 0 to 9; _ragnSector counts displaced-search sectors, 0 to
        /// 121.
        /// </summary>
        private int _sector;
        private int _ragnSector;
        private bool _unboundRagn;
        /// <summary>
        /// World UID captured on the first server Step; a later mismatch stops the census with a
        /// foundation error.
        /// </summary>
        private long _censusWorld;
        private bool _censusComplete;
        /// <summary>
        /// Snapshot of anchor, anvil and rune chest taken when the 3x3 census completes. Purchase
        /// lookups read it independently of _anchor, and a census failure marks it invalid.
        /// </summary>
        private bool _privateCensusValid;
        private ZDO _privateAnchor, _privateAnvil, _privateRuneChest;
        private float _nextFoundationRetry;
        private float _nextBindingRetry;
        private bool _bindingRetryActive;
        private bool _ragnSearchComplete;
        private bool _forceRagnCensus;
        /// <summary>
        /// Service tag to record. Census uses Add, which throws on a duplicate, but
        /// IslandServiceCensus.Problem receives the duplicate flag first and its refusal is thrown
        /// before Add runs.
        /// </summary>
        private readonly Dictionary<string, ZDO> _found = new Dictionary<string, ZDO>(StringComparer.Ordinal);
        private readonly HashSet<string> _displacedWarnings = new HashSet<string>(StringComparer.Ordinal);
        private string _lastFoundationWarning = "";
        private ZDO _anchor;
        private int _activation;
        /// <summary>
        /// Per-service flags indexed like Services; ApplyBindingErrors clears a slot so a
        /// quarantined service is prepared again from its anchor link.
        /// </summary>
        private readonly bool[] _prepared = new bool[Services.Length];
        /// <summary>
        /// Per-service unscaled time before which the round-robin skips that service; set two
        /// seconds ahead after a failure.
        /// </summary>
        private readonly float[] _retry = new float[Services.Length];
        private readonly Dictionary<string, string> _serviceErrors =
            new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly HashSet<string> _bindingQuarantine
            = new HashSet<string>(StringComparer.Ordinal);
        private readonly Dictionary<string, string> _discoveryErrors =
            new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly HashSet<string> _discoveryServices = new HashSet<string>(StringComparer.Ordinal);
        private readonly HashSet<string> _discoveryRetries = new HashSet<string>(StringComparer.Ordinal);
        private string _foundationError = "";
        /// <summary>
        /// Owns cache keyed by actor id. It stores the actor and anchor DataRevision and the world,
        /// so CheckAnchor and CheckActor rerun only after either record changes. Code that moves or
        /// retires an actor removes its entry.
        /// </summary>
        private readonly Dictionary<ZDOID, (ZDO Actor, uint ActorRevision, ZDO Anchor, uint AnchorRevision, long World)>
            _verified = new Dictionary<ZDOID, (ZDO, uint, ZDO, uint, long)>();
        private float _nextHallvardSeat;
        private string _hallvardSeatWait = "";
        /// <summary>
        /// Static because the spill hooks are static. AllowSpill sets it, FinishSpill or EndSpill
        /// clears it, and layout moves, refinement, reset and cleanup all wait while it is set.
        /// </summary>
        private static bool _spilling;
        /// <summary>
        /// Animator state hash compared with fullPathHash and replayed when Hallvard's animator is
        /// elsewhere.
        /// </summary>
        private const int HallvardSit = 2053570572;
        private const float HallvardVisualLift = 0.25f;
        /// <summary>
        /// Triggers that must exist on the animator before the seated pose is trusted, and that are
        /// reset each time the pose is applied.
        /// </summary>
        private static readonly string[] HallvardGestures = { "Talk", "Buy", "Greet", "Sell" };
        private int _storedLevel;
        private float _nextStoredLevel;
        /// <summary>
        /// Last pose this instance wrote per actor, used to skip relocation while the saved pose is
        /// unchanged; cleared whole once it reaches Services.Length entries.
        /// </summary>
        private readonly Dictionary<ZDO, (Vector3 Position, Quaternion Rotation)>
            _layoutVerified = new Dictionary<ZDO, (Vector3, Quaternion)>();
        private readonly float[] _nextLayout = new float[Services.Length];
        private float _nextLegacyRuneChestPresentation;
        private string _legacyRuneChestPresentationWarning = "";
        /// <summary>
        /// Service tag carried by the private anvil access station; Service() and Matches report
        /// such a record as "anvil".
        /// </summary>
        internal const string PrivateAccessService = "privateanvil";
        /// <summary>
        /// Anchor-side and station-side keys below form the two-way binding that
        /// PrivateAnvilAccessBound checks field by field.
        /// </summary>
        internal const string PrivateAccessAnchorKey = Key + "privateAccessAnchor";
        internal const string PrivateAccessLinkKey = Key + "privateAccessLink";
        private const string AccessNonce = Key + "privateAccessNonce";
        private const string AccessUser = Key + "privateAccessUser";
        private const string AccessId = Key + "privateAccessId";
        private const string AccessPublished = Key + "privateAccessPublished";
        private const string AccessWorld = Key + "privateAccessWorld";
        private const string ParentUser = Key + "privateParentUser";
        private const string ParentId = Key + "privateParentId";
        /// <summary>
        /// Private access records seen in the census; a third distinct one sets
        /// _privateAccessConflict instead of being added.
        /// </summary>
        private readonly List<ZDO> _privateAccessCandidates = new List<ZDO>(2);
        private bool _privateAccessConflict, _privateAccessReady;
        private ZDO _privateAccess;
        private const string PrivateAccessObsoleteEpoch = Key + "privateAccessObsoleteEpoch";
        private float _nextRagnPoseCheck;
        private float _nextRetirement;
        private bool _retirementVerified;
        /// <summary>
        /// Overload for callers that do not need the refusal reason.
        /// </summary>
        internal ZDO CurrentAnvilPurchaseStation() => CurrentAnvilPurchaseStation(out _);
        /// <summary>
        /// Chooses the station that sells anvil purchases. It tries the authenticated private
        /// access point first. It returns null if the anchor carries any private access birth
        /// evidence. Next comes the census-time native anvil proved by
        /// NativePrivateAnvilPurchaseStation, and last the anvil linked from the current anchor.
        /// Every refusal returns null, with reason set where a step supplies one.
        /// </summary>
        internal ZDO CurrentAnvilPurchaseStation(out string reason)
        {
            ZDO current = CurrentPrivateAnvilAccess(out reason);
            if (current != null) return current;
            if (HasPrivateAnvilAccessBirth) return null;
            ZDO native = NativePrivateAnvilPurchaseStation(out reason);
            if (native != null) return native;
            // When the census captured both the anchor and the native anvil, their refusal stands
            // and the anchor-link fallback below is not tried.
            if (_privateCensusValid && _privateAnchor != null && _privateAnvil != null) return null;
            if (_anchor == null) return null;
            ZDOID identity = _anchor.GetZDOID(Key + "anvil");
            ZDO anvil = ZDOMan.instance.GetZDO(identity);
            // The linked anvil must pass Owns, carry the plain anvil prefab rather than the cache
            // form, not be in cache state, be fully refined and lie inside the hub space.
            if (anvil == null || !Matches(anvil, "anvil") || !Owns(anvil)
                || anvil.GetPrefab() != "PT_RunicAnvil".GetStableHashCode()
                || anvil.GetBool("pt.anvil.cache", false)
                || !AnvilRefined(anvil)
                || !Beyond.Plugin.World.SharedTraderHubSpace.Contains(anvil.GetPosition()))
                return null;
            try
            {
                // Both records must still describe the same exact native world/user/id before ownership can sell.
                foreach (ZDO checkedIdentity in new[] { _anchor, anvil })
                {
                    if (!Pov6IslandIdentityRules.NativePrivateCanonical(
                        ZNet.instance.GetWorldUID(), _epoch,
                        checkedIdentity.GetInt(Key + "epoch"),
                        checkedIdentity.GetInt(Key + "identity.schema"),
                        checkedIdentity.GetLong(Key + "identity.world"),
                        checkedIdentity.GetLong(Key + "identity.user"),
                        checkedIdentity.GetLong(Key + "identity.id"))) return null;
                }
                // CheckAnchor and CheckActor report failure by throwing; the catch below turns any
                // throw into a null station.
                Pov6IslandTransactions.CheckAnchor(_anchor);
                Pov6IslandTransactions.CheckActor(anvil);
                if (!Pov6IslandTransactions.PrivateAnvilIdentityEvidenceMatches(_anchor, anvil, out reason))
                    return null;
                reason = "";
                return anvil;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Rejects unknown epochs up front, so every later epoch comparison uses a value
        /// Pov6IslandIdentityRules accepts.
        /// </summary>
        internal Pov6IslandServices(int epoch)
        {
            if (!Pov6IslandIdentityRules.KnownEpoch(epoch)) throw new ArgumentOutOfRangeException(nameof(epoch));
            _epoch = epoch;
        }
        internal bool Ready
        {
            get
            {
                // Ready needs no foundation error, no service errors and every slot prepared. The
                // anvil's error or unprepared slot 4 is excused only while the private access
                // point is ready. For example, errors holding only "anvil" with private access
                // ready still give true, while an error under "privateanvil" gives false.
                if (_foundationError.Length != 0) return false;
                bool privateAnvilReady = PrivateAnvilAccessReady;
                foreach (var pair in _serviceErrors)
                    if (pair.Key != "anvil" || !privateAnvilReady) return false;
                for (int i = 0; i < _prepared.Length; i++)
                    if (!_prepared[i] && (i != 4 || !privateAnvilReady)) return false;
                return true;
            }
        }
        internal bool Available
        {
            get
            {
                // Every service must report Available through Availability; a missing anchor or a
                // foundation error gives false at once.
                if (_foundationError.Length != 0 || _anchor == null) return false;
                for (int i = 0; i < Services.Length; i++)
                {
                    if (!Availability(i).Available) return false;
                }
                return true;
            }
        }
        internal bool Unavailable
        {
            get
            {
                // Not the negation of Available: only a foundation error or a service Evaluate
                // marks Failed makes this true, so services that are still waiting count as
                // neither.
                if (_foundationError.Length != 0) return true;
                for (int i = 0; i < Services.Length; i++)
                {
                    if (Availability(i).Failed) return true;
                }
                return false;
            }
        }
        internal bool AnyReady
        {
            get
            {
                // True as soon as one service reports Ready, provided the foundation has no error
                // and an anchor is selected.
                if (_foundationError.Length != 0 || _anchor == null) return false;
                for (int i = 0; i < Services.Length; i++)
                {
                    if (Availability(i).Ready) return true;
                }
                return false;
            }
        }
        private IslandServiceAvailability Availability(int index)
        {
            // Personal purchase access is deliberately authenticated before `Ready`; its ordinary
            // inventory property is transactionally reset at first birth and must remain world-local.
            if (Services[index] == "anvil" && HasPrivateAnvilAccessBirth)
            {
                // Once the anchor carries private access evidence, the anvil slot reports only the
                // private point: ready when it is bound, otherwise blocked and errored.
                bool ready = PrivateAnvilAccessReady;
                return IslandServiceAvailability.Evaluate(Services[index], true, !ready, ready,
                    ready ? "ready" : "", !ready);
            }
            // Services IslandServiceAvailability treats as inactive are evaluated with every flag
            // false.
            if (!IslandServiceAvailability.Active(Services[index]))
                return IslandServiceAvailability.Evaluate(Services[index], false, false, false, "", false);
            _found.TryGetValue(Services[index], out ZDO ownedActor);
            ZDOMan zdoMan = ZDOMan.instance;
            // Exact ownership needs all of these: the anchor and actor are the live persistent
            // ZDOMan instances; both carry this epoch; the actor matches its service and is not
            // retired; it lies inside the hub; and the anchor's link for the service names this
            // actor's id. Any failing term gives false without throwing.
            bool exactOwnership = zdoMan != null && _anchor != null && _anchor.IsValid()
                && _anchor.Persistent && zdoMan.GetZDO(_anchor.m_uid) == _anchor
                && _anchor.GetInt(Key + "epoch") == _epoch
                && ownedActor != null && ownedActor.IsValid() && ownedActor.Persistent
                && zdoMan.GetZDO(ownedActor.m_uid) == ownedActor
                && ownedActor.GetInt(Key + "epoch") == _epoch
                && Matches(ownedActor, Services[index])
                && !Retired(ownedActor)
                && Beyond.Plugin.World.SharedTraderHubSpace.Contains(ownedActor.GetPosition())
                && _anchor.GetZDOID(Key + Services[index]) == ownedActor.m_uid;
            // A service is blocked while it is quarantined after binding, has a discovery error,
            // or is still being searched for by the displaced search.
            bool blocked = _bindingQuarantine.Contains(Services[index])
                || _discoveryErrors.ContainsKey(Services[index])
                || (!_ragnSearchComplete && _discoveryServices.Contains(Services[index]));
            return IslandServiceAvailability.Evaluate(
                Services[index], _prepared[index], blocked, exactOwnership,
                ownedActor?.GetString(Key + "phase", "") ?? "",
                _serviceErrors.ContainsKey(Services[index]));
        }
        internal string Error
        {
            get
            {
                // A foundation error hides service errors; otherwise each service error is joined
                // as "name: message" separated by "; ".
                return _foundationError.Length > 0 ? _foundationError : string.Join("; ",
                    System.Linq.Enumerable.Select(_serviceErrors, pair => pair.Key + ": " + pair.Value));
            }
        }
        internal string DiagnosticStatus
        {
            get
            {
                bool ragnRecord = _found.TryGetValue("ragn", out ZDO ragn);
                string phase = ragnRecord ? ragn.GetString(Key + "phase", "") : "absent";
                // Phases other than the three lifecycle values are reported as "unsupported"
                // rather than echoed.
                if (ragnRecord && phase != "ready" && phase != "waiting" && phase != "initializing") phase = "unsupported";
                bool loaded = ragnRecord && ZNetScene.instance != null && ZNetScene.instance.FindInstance(ragn.m_uid) != null;
                // Census counters are shown against their totals, 9 for the 3x3 grid and 121 for
                // the 11x11 search.
                return $"Island records: census={_sector}/9; displaced Ragn census={_ragnSector}/121;"
                    + $" anchor={(_anchor != null ? "selected for validation" : _found.ContainsKey(Anchor) ? "found, not selected" : "absent")}"
                    + $"; services={System.Linq.Enumerable.Count(_prepared, value => value)}/{Services.Length}"
                    + $"; Ragn record={ragnRecord}; loaded={loaded}; phase={phase}"
                    + (ragnRecord ? $"; position={ragn.GetPosition().ToString("F1")}; inside refuge={Beyond.Plugin.World.SharedTraderHubSpace.Contains(ragn.GetPosition())}" : "")
                    + $"; unbound native Ragn={_unboundRagn}"
                    + (Error.Length == 0 ? "" : "; error=" + Error);
            }
        }
        internal static bool RecoveryBlocksCleanup(out string reason)
        {
            // Reads the static spill flag, so cleanup waits while any container on this process is
            // mid-spill.
            reason = _spilling ? "The communal anvil is moving recovered property. Cleanup waits for it to finish." : "";
            return _spilling;
        }
        /// <summary>
        /// Returns false only when there is no local player, no valid view, or the container is not
        /// this island's anvil cache. For an island cache it returns true whether or not recovery
        /// is requested, and the request is sent only when LocalRecoveryAllowed agrees.
        /// </summary>
        internal static bool RecoverCache(Container container)
        {
            Player player = Player.m_localPlayer;
            ZNetView view = container.GetComponent<ZNetView>();
            if (player == null || view == null || !view.IsValid()
                || Service(container) != "anvil"
                || !PassiveTree.RunicCraft.Anvil.IsCache(container)) return false;
            ZDO record = view.GetZDO();
            // Native anvil cancel has no recovery override. A live owner, nonzero use count, or valid
            // recovery resubscribes with this temporary property instead of resetting the renewal.
            if (!Pov6IslandTransactions.LocalRecoveryAllowed(record)) return true;
            Pov6IslandTransactions.RequestRecovery(record);
            return true;
        }
        /// <summary>
        /// Allows a local spill only for the player named in recoverBy, while ZNet time in ticks
        /// has not passed recoverUntil, and when LocalRecoveryAllowed agrees. Success sets
        /// _spilling, which FinishSpill or EndSpill must later clear.
        /// </summary>
        internal static bool AllowSpill(Container container)
        {
            var view = container.GetComponent<ZNetView>();
            var player = Player.m_localPlayer;
            if (view == null || !view.IsValid() || player == null) return false;
            var record = view.GetZDO();
            // Both recovery keys are read with a zero default, so a record without a recovery
            // grant never matches a real player id.
            if (record.GetLong("mellarel.beyond.pov6.island.recoverBy", 0L) != player.GetPlayerID()
                || record.GetLong("mellarel.beyond.pov6.island.recoverUntil", 0L) < ZNet.instance.GetTime().Ticks
                || !Pov6IslandTransactions.LocalRecoveryAllowed(record)) return false;
            var store = container.GetComponent<PassiveTree.RunicCraft.Anvil.Store>();
            if (store == null) return false;
            var bank = store.Read();
            // Never certify local reads while the native store is damaged, has a corrupt bank value,
            // or holds an item without a valid native drop/stack. Every case retains server authority.
            if (store.Damaged
                || bank.Any(row => row.Value < 0 || (row.Value > 0
                    && PassiveTree.RunicCraft.Anvil.Sample(row.Key)?.m_dropPrefab == null))
                || container.GetInventory().GetAllItems()
                    .Any(item => item.m_dropPrefab == null || item.m_stack < 1)) return false;
            // Set only after every check passes, so a refused spill leaves layout, refinement and
            // reset gates open.
            _spilling = true;
            return true;
        }
        /// <summary>
        /// Called after native spill code with the number of entries it could not move. A nonzero
        /// remaining only clears the flag and leaves the record in cache form. A zero remaining
        /// still needs an undamaged store, an all-zero bank and an empty inventory before the anvil
        /// identity is restored.
        /// </summary>
        internal static void FinishSpill(Container container, ref int remaining)
        {
            // Without a preceding AllowSpill this does nothing, so FinishSpill alone cannot
            // restore an anvil.
            if (!_spilling) return;
            _spilling = false;
            if (remaining != 0) return;
            var store = container.GetComponent<PassiveTree.RunicCraft.Anvil.Store>();
            var bank = store?.Read();
            if (store == null || store.Damaged
                || bank == null || bank.Any(row => row.Value != 0)
                || container.GetInventory().NrOfItems() != 0) { remaining = 1; return; }
            // Restore the native anvil identity only after native code has cleared recovery.
            var record = container.GetComponent<ZNetView>().GetZDO();
            // Clearing the cache flag and restoring the PT_RunicAnvil prefab and object name lets
            // Matches and AnvilRefined see a plain anvil again.
            record.Set("pt.anvil.cache", false);
            record.SetPrefab("PT_RunicAnvil".GetStableHashCode());
            // Native public recovery uses exactly sentinel zero in both recovery keys.
            record.Set("mellarel.beyond.pov6.island.recoverBy", 0L);
            record.Set("mellarel.beyond.pov6.island.recoverUntil", 0L);
            container.gameObject.name = "PT_RunicAnvil";
            remaining = 1;
        }
        /// <summary>
        /// Clears the flag without restoring the record, leaving the cache form in place.
        /// </summary>
        internal static void EndSpill() { _spilling = false; }
        /// <summary>
        /// Validate runs first so the reflected native calls exist. The level is the larger of the
        /// place level and WorldReach.Level; for example, place level 3 with reach 5 gives 5. A
        /// non-outdoor origin throws instead.
        /// </summary>
        internal static int NativeLevelAt(Vector3 outdoorOrigin)
        {
            Validate();
            if (!Beyond.Plugin.World.SharedTraderHubSpace.Outdoor(outdoorOrigin))
                throw new InvalidOperationException("Native island stock needs a valid outdoor origin.");
            return Mathf.Max(EncounterWorld.PlaceLevel(outdoorOrigin), WorldReach.Level);
        }
        internal bool Owns(ZDO actor)
        {
            // Any foundation error, missing anchor or epoch mismatch refuses ownership before any
            // service-specific test.
            if (_foundationError.Length != 0 || _anchor == null || actor == null
                || actor.GetInt(Key + "epoch") != _epoch) return false;
            // The private access point is owned only when it is exactly the station
            // CurrentPrivateAnvilAccess currently authenticates.
            if (IsPrivateAnvilAccess(actor))
            {
                string ignored;
                return CurrentPrivateAnvilAccess(out ignored) == actor;
            }
            // Requiring a live actor/anchor/sector link blocks native cache interaction during a
            // save or crash gap where a replacement cache has been synthesized but not yet bound.
            string service = actor.GetString(Key + "service", "");
            // Order matters: cheap set lookups and pose checks come before the cached or thrown
            // identity checks. Only ready actors whose anchor link names them pass.
            if (_bindingQuarantine.Contains(service)
                || _discoveryErrors.ContainsKey(service)
                || (!_ragnSearchComplete && _discoveryServices.Contains(service))
                || !Beyond.Plugin.World.SharedTraderHubSpace.Contains(actor.GetPosition())
                || !Matches(actor, service) || Retired(actor)
                || actor.GetString(Key + "phase", "") != "ready"
                || _anchor.GetZDOID(Key + service) != actor.m_uid) return false;
            long world = ZNet.instance.GetWorldUID();
            // Cache hit only when both record instances and their DataRevisions are unchanged and
            // the world is the same; any write to either record forces revalidation.
            if (_verified.TryGetValue(actor.m_uid, out var cached)
                && cached.Actor == actor && cached.ActorRevision == actor.DataRevision
                && cached.Anchor == _anchor && cached.AnchorRevision == _anchor.DataRevision
                && cached.World == world) return true;
            try
            {
                Pov6IslandTransactions.CheckAnchor(_anchor);
                Pov6IslandTransactions.CheckActor(actor);
                // Written only after both checks pass without throwing, so a failed check never
                // creates a cache entry.
                _verified[actor.m_uid]
                    = (actor, actor.DataRevision, _anchor, _anchor.DataRevision, world);
                return true;
            }
            catch { return false; }
        }
        internal static void Validate()
        {
            // Each compatibility and field probe throws when a native signature differs. Step
            // calls this inside its try, so a mismatch becomes a foundation error instead of a
            // later reflection fault.
            Pov6Compatibility.Require("Beyond island services");
            Pov6Compatibility.StaticMethod(typeof(Sigrid), nameof(Sigrid.RollStock), typeof(void),
                typeof(ZDO), typeof(Vector3), typeof(int), typeof(string), typeof(System.Random));
            Pov6Compatibility.StaticMethod(typeof(Wanderer), nameof(Wanderer.Roll),
                typeof(List<ItemDrop.ItemData>), typeof(int), typeof(Vector3), typeof(string), typeof(System.Random));
            SigridGrounding();
            Field(typeof(Wanderer), "grounded", typeof(float));
            Pov6Compatibility.StaticMethod(typeof(EncounterWorld), nameof(EncounterWorld.PlaceLevel), typeof(int), typeof(Vector3));
            Pov6Compatibility.StaticMethod(typeof(EncounterWorld), nameof(EncounterWorld.BiomeAt), typeof(Heightmap.Biome), typeof(Vector3));
            Pov6Compatibility.StaticMethod(typeof(WorldReach), "get_Level", typeof(int));
            Pov6Compatibility.StaticMethod(typeof(BiomeLevels), nameof(BiomeLevels.BiomeAt), typeof(Heightmap.Biome), typeof(int));
            Pov6Compatibility.StaticMethod(typeof(BiomeLevels), nameof(BiomeLevels.Of), typeof(int), typeof(Heightmap.Biome));
            // Also probes the anvil store and inventory fields read through reflection during
            // relocation, refinement and reset.
            ValidateRefinements();
        }
        internal static bool PersonalPurchaseStageAllowed(
            long peer, int nativeLevel, Heightmap.Biome nativeBiome, out string reason)
        {
            // Reason is preset to the refusal text so every false return carries it; only success
            // clears it.
            reason = L.Wire(
                "This offer exceeds this character's defeated bosses or completed Beyond floors.");
            int floor = PersonalPurchaseFloor?.Invoke(peer) ?? -1;
            // The floor must be between 0 and 20, the native level at least 1, and the floor
            // catalog's biome must parse as a native biome name.
            if (floor < 0 || floor > 20 || nativeLevel < 1
                || !Enum.TryParse<Heightmap.Biome>(Beyond.Core.FloorCatalog.Biome(floor), out Heightmap.Biome floorBiome))
                return false;
            int floorRank = BiomeLevels.Of(floorBiome);
            int nativeRank = BiomeLevels.Of(nativeBiome);
            int levelRank = BiomeLevels.Of(BiomeLevels.BiomeAt(nativeLevel));
            // Neither the native biome's rank nor the rank of the biome implied by the level may
            // exceed the floor biome's rank, and a rank below 1 is unsupported. For example, floor
            // rank 3 with native rank 2 and level rank 3 passes, while level rank 4 refuses.
            if (floorRank < 1 || nativeRank < 1 || levelRank < 1
                || nativeRank > floorRank || levelRank > floorRank) return false;
            reason = "";
            return true;
        }
        /// <summary>
        /// Server-only driver called repeatedly with the hub support transform, the outdoor origin
        /// and the level. Each call does one bounded unit of work: one census sector, one
        /// displaced-search sector, anchor adoption or birth, a binding retry, or one service turn.
        /// </summary>
        internal void Step(Transform support, Vector3 outdoorOrigin, int level)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            long world = ZNet.instance.GetWorldUID();
            if (_censusWorld == 0L) _censusWorld = world;
            // Once the world or epoch differs from the census values, this branch clears prepared
            // flags, sets the error and returns. It leaves _censusWorld unchanged and runs before
            // the retry block, so every later Step returns here while the difference lasts.
            if (_censusWorld != world || Pov6IslandTransactions.SelectedEpoch != _epoch)
            {
                _privateCensusValid = false;
                _censusComplete = false;
                Array.Clear(_prepared, 0, _prepared.Length);
                _foundationError = "The island world or epoch changed; a new service census is required.";
                return;
            }
            // After the five-second back-off, all census, binding and service state is cleared, so
            // the next Step restarts from sector 0 with no carried evidence.
            if (_foundationError.Length != 0)
            {
                if (Time.unscaledTime < _nextFoundationRetry) return;
                _foundationError = "";
                _anchor = null;
                _sector = 0;
                _ragnSector = 0;
                _unboundRagn = false;
                _censusComplete = false;
                _found.Clear();
                _verified.Clear();
                _serviceErrors.Clear();
                ResetPrivateAnvilAccessCensus();
                _discoveryErrors.Clear();
                _bindingQuarantine.Clear();
                _bindingRetryActive = false;
                _ragnSearchComplete = false;
                _forceRagnCensus = false;
                _nextBindingRetry = 0f;
                Array.Clear(_prepared, 0, _prepared.Length);
                Array.Clear(_retry, 0, _retry.Length);
            }
            try
            {
                Validate();
                // Accepts levels 1 to 1000 and only an outdoor origin inside the hub's rules;
                // anything else becomes a foundation error.
                if (level < 1 || level > 1000
                    || !Beyond.Plugin.World.SharedTraderHubSpace.Outdoor(outdoorOrigin))
                    throw new InvalidOperationException("Island stock needs an authenticated outdoor origin and native level.");
                // 3x3 census, one sector per Step. Index i maps to zone offset (i % 3 - 1, i / 3 -
                // 1): i = 0 gives (-1,-1), i = 4 the centre zone, i = 8 gives (+1,+1).
                if (_sector < 9)
                {
                    Vector2s center = ZoneSystem.GetZone(Beyond.Plugin.World.SharedTraderHubSpace.Center);
                    Vector2s sector = new Vector2s(
                        (short)(center.x + (_sector % 3) - 1),
                        (short)(center.y + (_sector / 3) - 1));
                    var objects = new List<ZDO>();
                    ZDOMan.instance.FindSectorObjects(sector, new SimulationDistance(0, 0, false), objects, null);
                    // Advanced before the records are examined, so a thrown problem still moves
                    // past this sector; the retry reset sets it back to 0.
                    _sector++;
                    foreach (ZDO record in objects)
                    {
                        string record_service = record.GetString(Key + "service", "");
                        // Private access records bypass the service census and go to the read-only
                        // candidate list.
                        if (record_service == PrivateAccessService)
                        {
                            ObservePrivateAnvilAccess(record);
                            continue;
                        }
                        // A gambler prefab without the ragn tag is remembered, which later forces
                        // the displaced search to look for ragn and can block restoring one.
                        if (record.GetPrefab() == "PoV_Ragn".GetStableHashCode() && record_service != "ragn")
                            _unboundRagn = true;
                        if (record_service.Length == 0) continue;
                        Vector3 displacement = record.GetPosition()
                            - Beyond.Plugin.World.SharedTraderHubSpace.Center;
                        // Problem receives whether the tag is known, whether the prefab matches
                        // (the anchor must be PoV_HallMapShop), schema, epoch, a duplicate flag
                        // and the offset from the hub centre. Any nonempty result aborts this Step
                        // by throwing before _found is changed.
                        string serviceProblem = IslandServiceCensus.Problem(
                            record_service == Anchor || Array.IndexOf(Services, record_service) >= 0,
                            record_service == Anchor
                                ? record.GetPrefab() == "PoV_HallMapShop".GetStableHashCode()
                                : Matches(record, record_service),
                            record.GetInt("mellarel.beyond.pov6.island.schema"),
                            record.GetInt("mellarel.beyond.pov6.island.epoch"), _epoch,
                            _found.ContainsKey(record_service),
                            displacement.x, displacement.y, displacement.z);
                        if (serviceProblem.Length != 0)
                        {
                            _privateCensusValid = false;
                            throw new InvalidOperationException(serviceProblem
                                + "; service=" + record_service
                                + "; prefab=" + record.GetPrefab()
                                + "; relative position=" + displacement.ToString("F1")
                                + "; world records retained.");
                        }
                        // Records outside the hub but within the census are kept; the warning is
                        // logged once per service tag.
                        if (!Beyond.Plugin.World.SharedTraderHubSpace.Contains(record.GetPosition())
                            && _displacedWarnings.Add(record_service))
                            UnityEngine.Debug.LogWarning($"Beyond island census retained displaced {record_service}; prefab={record.GetPrefab()}; relative position={displacement.ToString("F1")}. Exact identity and property validation are still required; other services continue.");
                        _found.Add(record_service, record);
                    }
                    // After the ninth sector the private snapshot is taken from _found and marked
                    // valid for purchase lookups.
                    if (_sector == 9)
                    {
                        _censusComplete = true;
                        _found.TryGetValue(Anchor, out _privateAnchor);
                        _found.TryGetValue("anvil", out _privateAnvil);
                        _found.TryGetValue("runechest", out _privateRuneChest);
                        _privateCensusValid = true;
                    }
                    return;
                }
                // Validate a genuine first-world epoch before any physical anchor is chosen, so a
                // malformed actor cannot be orphaned behind a newly created identity.
                bool anchorGap = _anchor == null && _epoch == 67 && _found.ContainsKey(Anchor)
                    && (Pov6IslandTransactions.AdoptionStarted
                        || Pov6IslandTransactions.AnchorBirthStoreAbsent());
                // Five seconds after a binding error, a retry resets the displaced search so a
                // moved service can be rediscovered before BindIsland runs again.
                if (_anchor != null && _bindingQuarantine.Count > 0 && !_bindingRetryActive
                    && Time.unscaledTime >= _nextBindingRetry)
                {
                    _bindingRetryActive = true;
                    // A changed missing-service placement needs one bounded relocation scan.
                    _ragnSearchComplete = false;
                    _forceRagnCensus = false; _ragnSector = 0; _discoveryErrors.Clear();
                    _unboundRagn = false;
                }
                if (!_ragnSearchComplete)
                {
                    // On the first search step, a restored ragn record may ask
                    // Pov6IslandTransactions to force the gambler into the search.
                    if (_ragnSector == 0 && _found.TryGetValue("ragn", out var restoredRagn))
                        _forceRagnCensus = Pov6IslandTransactions.RestoredRagnCensusNeeded(restoredRagn);
                    // While SearchDisplacedRagn returns true one sector was consumed, so this Step
                    // ends here; at most 121 Steps follow.
                    if (SearchDisplacedRagn(anchorGap || _forceRagnCensus)) return;
                    _ragnSearchComplete = true;
                    // Learn any displaced native anvil once per census.
                    _found.TryGetValue("anvil", out _privateAnvil);
                }
                // Throttled internally to once every two seconds, and it does nothing until the
                // census snapshot holds an anchor and a rune chest.
                RetireLegacyRuneChestPresentation();
                // Anchor selection happens once; after it succeeds, later Steps skip to binding
                // retries and service turns.
                if (_anchor == null)
                {
                    // Recovery adopts the one exact census anchor. A fresh anchor is valid only when the
                    // census is empty; otherwise retain every native record for a proved adoption path.
                    if (_found.TryGetValue(Anchor, out ZDO restoredAnchor))
                    {
                        // An anchor in the census is adopted only if it has the anchor prefab;
                        // otherwise the throw leaves the record untouched.
                        _anchor = restoredAnchor;
                        if (_anchor.GetPrefab() != "PoV_HallMapShop".GetStableHashCode())
                            throw new InvalidOperationException("Island service anchor has an unsupported native identity.");
                        // anchorGap is possible only for epoch 67 with a census anchor and either
                        // a started adoption or an absent birth store. It routes the anchor
                        // through full adoption or resumed birth before binding.
                        if (anchorGap)
                        {
                            if (_discoveryErrors.Count > 0) throw new InvalidOperationException("Island service discovery is ambiguous; no adoption baseline or replacement was created and all records were retained.");
                            // Count above one means services besides the anchor itself were found,
                            // which counts as a native adoption to prove.
                            bool restoredNativeAdoption = Pov6IslandTransactions.AdoptionStarted || _found.Count > 1;
                            // Completion flags passed on mean the 3x3 census finished and the
                            // displaced search ran all 121 sectors.
                            if (restoredNativeAdoption &&
                                !Pov6IslandTransactions.AdoptNativeIsland(_anchor, _found,
                                    _censusComplete && _ragnSector >= 121, _unboundRagn))
                            {
                                // A refused adoption drops the selection, so the next Step tries
                                // adoption again with the same census.
                                _anchor = null;
                                return;
                            }
                            if (!restoredNativeAdoption)
                                Pov6IslandTransactions.ResumeAnchorBirth(
                                    _anchor, _found.Count, _censusComplete && _ragnSector >= 121, _unboundRagn);
                        }
                        // BindIsland returns per-service errors for quarantine. The lambda lets it
                        // create a replacement ragn only when it decides one is needed.
                        ApplyBindingErrors(Pov6IslandTransactions.BindIsland(
                            _anchor, _found,
                            () => RestoreMissingRagn(support), _ragnSector >= 121, _censusComplete, _discoveryErrors));
                    }
                    else
                    {
                        // A fresh anchor is created only when the census found no island records
                        // at all.
                        if (_found.Count != 0) throw new InvalidOperationException("Island service anchor is missing; original records retained.");
                        Pov6IslandTransactions.RefuseLostAnchor();
                        Pov6IslandTransactions.ValidateAnchorBirthPaths();
                        // The anchor is created two units below the hub centre, the same spot
                        // RestoreHiddenAnchorPosition returns it to.
                        _anchor = Create("PoV_HallMapShop", Beyond.Plugin.World.SharedTraderHubSpace.Center - Vector3.up * 2f, Quaternion.identity, Anchor);
                        _anchor.Set(Key + "origin", outdoorOrigin);
                        _anchor.Set(Key + "level", level);
                        Pov6IslandTransactions.RecordAnchor(_anchor);
                    }
                    if (_anchor.GetPrefab() != "PoV_HallMapShop".GetStableHashCode())
                        throw new InvalidOperationException("Island service anchor has an unsupported native identity.");
                    // A newly selected or created anchor is checked by Pov6IslandTransactions,
                    // then becomes the private snapshot anchor.
                    Pov6IslandTransactions.CheckAnchor(_anchor);
                    _privateAnchor = _anchor;
                    RestoreHiddenAnchorPosition();
                    return;
                }
                // A binding retry set up above rebinds with the refreshed census and ends this
                // Step without a service turn.
                if (_bindingRetryActive)
                {
                    ApplyBindingErrors(Pov6IslandTransactions.BindIsland(
                        _anchor, _found,
                        () => RestoreMissingRagn(support), _ragnSector >= 121, _censusComplete, _discoveryErrors));
                    _bindingRetryActive = false;
                    return;
                }
                // A hidden anchor moved within recovery bounds is pulled back first; one moved
                // further throws and pauses the whole foundation.
                RestoreHiddenAnchorPosition();
                try
                {
                    // First migration/recovery substitutes this exact missing personal access point before the
                    // communal replacement loop can create a native anvil.
                    PreparePrivateAnvilAccess(support);
                    // The private access error is kept under its own key, separate from the
                    // round-robin services, so Ready reports it.
                    _serviceErrors.Remove(PrivateAccessService);
                }
                catch (Exception accessFailure)
                {
                    string problem = accessFailure.GetBaseException().Message;
                    if (!_serviceErrors.TryGetValue(PrivateAccessService, out string previousProblem)
                        || previousProblem != problem)
                        UnityEngine.Debug.LogWarning("Beyond private workshop access waits; communal property and evidence retained: " + problem);
                    _serviceErrors[PrivateAccessService] = problem;
                }
                // Round-robin turn: each Step handles one index, so with six services each is
                // visited at most once every six Steps. Quarantined services and services inside
                // their two-second retry window lose their turn.
                int service = _activation;
                _activation = (_activation + 1) % Services.Length;
                if (_bindingQuarantine.Contains(Services[service]) || Time.unscaledTime < _retry[service]) return;
                try
                {
                    // A prepared slot is only maintained; a slot is marked prepared only after
                    // PrepareService returns without throwing.
                    if (_prepared[service]) MaintainService(service, support);
                    else { PrepareService(service, support); _prepared[service] = true; }
                    _serviceErrors.Remove(Services[service]);
                }
                catch (Exception serviceFailure)
                {
                    string problem = serviceFailure.GetBaseException().Message;
                    // Repeated identical failures are logged once; a changed message logs again.
                    if (!_serviceErrors.TryGetValue(Services[service], out string previousProblem)
                        || previousProblem != problem)
                        UnityEngine.Debug.LogWarning($"Beyond island {Services[service]} preparation waits; other services continue: {problem}");
                    _serviceErrors[Services[service]] = problem;
                    _retry[service] = Time.unscaledTime + 2f;
                }
            }
            catch (Exception failure)
            {
                // No inferred replacement or metadata movement has occurred. Retry the identity/census
                // invariants slowly until production corruption is repaired, while preserving all evidence.
                if (!_censusComplete) _privateCensusValid = false;
                // The base exception message becomes the foundation error, and Step waits five
                // seconds before resetting and recounting.
                _foundationError = failure.GetBaseException().Message;
                _nextFoundationRetry = Time.unscaledTime + 5f;
                if (_lastFoundationWarning != _foundationError)
                {
                    _lastFoundationWarning = _foundationError;
                    UnityEngine.Debug.LogWarning("Beyond island identity preparation paused; retrying in bounded steps, native records retained: " + _foundationError);
                }
            }
        }
        private void ApplyBindingErrors(IReadOnlyDictionary<string, string> errors)
        {
            // The result is refused whole when it has more entries than there are services, an
            // unknown service name, or an empty message.
            if (errors == null || errors.Count > Services.Length
                || errors.Any(pair => Array.IndexOf(Services, pair.Key) < 0 || string.IsNullOrEmpty(pair.Value)))
                throw new InvalidOperationException("Island binding returned an unsupported service result.");
            // Remove stale diagnostics only when this transaction supplies no error for that service.
            foreach (string previous in _bindingQuarantine)
                if (!errors.ContainsKey(previous)) _serviceErrors.Remove(previous);
            // The quarantine set is replaced rather than merged, so a service absent from this
            // result is released for its next round-robin turn.
            _bindingQuarantine.Clear();
            foreach (var error in errors)
            {
                int index = Array.IndexOf(Services, error.Key);
                _bindingQuarantine.Add(error.Key);
                _prepared[index] = false; // No actor-specific preparation may run against the stale link.
                // The previous record's cached Owns result is dropped so ownership is proved again
                // after rebinding.
                if (_found.TryGetValue(error.Key, out var stale)) _verified.Remove(stale.m_uid);
                if (!_serviceErrors.TryGetValue(error.Key, out string previousProblem)
                    || previousProblem != error.Value)
                    UnityEngine.Debug.LogWarning($"Beyond island {error.Key} identity binding waits; other services continue: {error.Value}");
                _serviceErrors[error.Key] = error.Value;
            }
            // Schedules the next binding retry five seconds ahead, checked at the start of Step.
            _nextBindingRetry = Time.unscaledTime + 5f;
        }
        /// <summary>
        /// Per-service upkeep for prepared slots. Retiring services are retired, the anvil is
        /// refined or relocated, and ragn's pose is recovered or laid out. Hallvard is seated, and
        /// waiting actors are activated once eligible.
        /// </summary>
        private void MaintainService(int index, Transform support)
        {
            ZDO anchor = _anchor ?? throw new InvalidOperationException("Island service anchor is not ready.");
            if (Services[index] == "anvil" && HasPrivateAnvilAccessBirth) return;
            // A retiring service whose record was never found has nothing to maintain.
            if (RetiringService(Services[index]) && !_found.ContainsKey(Services[index])) return;
            // The actor is looked up through the anchor link each time, so it may be null when the
            // record is not loaded or no longer exists.
            ZDO actor = ZDOMan.instance.GetZDO(anchor.GetZDOID(Key + Services[index]));
            if (Services[index] == "sigrid") { RetireSigrid(actor); return; }
            if (Services[index] == "keeper") { RetireKeeper(actor); return; }
            if (Services[index] == "anvil") { RefineAnvil(support, actor); return; }
            if (Services[index] == "runechest") { RetireLegacyRuneChestPresentation(); return; }
            if (Services[index] == "ragn")
            {
                // A true result means the ragn pose was handled or is waiting this turn, so layout
                // relocation is skipped.
                if (RecoverRagnPose(support, actor)) return;
                RelocateLayoutService(support, actor, index);
            }
            if (Services[index] == "hallvard" && SeatHallvard(support, actor)) return;
            // Only actors left waiting by PrepareService go on to activation.
            if (actor == null || actor.GetString(Key + "phase", "") != "waiting") return;
            Vector3 origin = anchor.GetVec3(Key + "origin", Vector3.zero);
            // The stored level is recomputed from the anchor origin at most once per second and
            // shared by all services.
            if (Time.unscaledTime >= _nextStoredLevel)
            {
                _storedLevel = NativeLevelAt(origin);
                _nextStoredLevel = Time.unscaledTime + 1f;
            }
            int level = _storedLevel;
            if (!Eligible(Services[index], level, origin)) return;
            // Activate the factory with the authority lease held so no request can distribute until complete.
            Pov6IslandTransactions.ActivateFactory(actor, () =>
            {
                // Phase goes initializing, then ready, inside the factory lease; a throw in
                // Initialize leaves the phase at initializing.
                actor.Set(Key + "phase", "initializing");
                actor.Set("pt.enc.lvl", level);
                Initialize(actor, Services[index], level, origin, actor.GetString("pt.enc.id", ""));
                actor.Set(Key + "phase", "ready");
            });
        }
        /// <summary>
        /// With an existing anchor link, the linked record is verified and never replaced. Without
        /// a link, the native actor is created at its supported spot, linked, stamped with
        /// encounter data, and then either initialized or left waiting.
        /// </summary>
        private void PrepareService(int index, Transform support)
        {
            ZDO anchor = _anchor ?? throw new InvalidOperationException("Island service anchor is not ready.");
            string service = Services[index];
            if (service == "anvil" && HasPrivateAnvilAccessBirth) return;
            // The rune chest is never created here; only its legacy presentation is maintained.
            if (service == "runechest")
            {
                RetireLegacyRuneChestPresentation();
                return;
            }
            ZDOID link = anchor.GetZDOID(Key + service);
            if (link != ZDOID.None)
            {
                // A retiring service whose record is gone must be confirmed missing by
                // Pov6IslandTransactions instead of being recreated.
                if (RetiringService(service) && !_found.ContainsKey(service))
                {
                    Pov6IslandTransactions.RequireMissingRetiredService(service);
                    return;
                }
                ZDO retained = ZDOMan.instance.GetZDO(link);
                if (retained == null && RetiringService(service))
                {
                    Pov6IslandTransactions.RequireMissingRetiredService(service);
                    return;
                }
                // A linked record must still match its service and be in the ready or waiting
                // phase; anything else throws without creating a replacement.
                if (retained == null || !Matches(retained, service)
                    || retained.GetString(Key + "phase", "") is not ("ready" or "waiting"))
                    throw new InvalidOperationException($"Island {service} property or factory evidence needs recovery; no replacement was made.");
                Pov6IslandTransactions.CheckActor(retained);
                return;
            }
            // The anchor link is the logical identity. A loaded ZDO with the right heuristic but no match is
            // never adopted, because unrelated or recovered native furniture can look superficially similar.
            if (_found.ContainsKey(service)) throw new InvalidOperationException($"Island {service} has no matching anchor reference; original retained.");
            // Retiring services with no link and no record are simply skipped.
            if (RetiringService(service)) return;
            // Ragn samples a wider footprint (1.4) than the others (0.65). The anvil skips the
            // standing-clearance capsule and is sunk 0.025 below the floor.
            Vector3 target = Supported(support, Beyond.Plugin.World.SharedTraderHubSpace.Service(index), service == "ragn" ? 1.4f : 0.65f, standing: service != "anvil");
            if (service == "anvil") target.y -= 0.025f;
            Vector3 facing = Beyond.Plugin.World.SharedTraderHubSpace.Arrival - target;
            facing.y = 0f;
            ZDO actor = Create(Prefabs[index], target, Quaternion.LookRotation(facing), service);
            // The anchor link and the _found entry are written before any further stamping, so an
            // interrupted birth is found again through the link.
            anchor.Set(Key + service, actor.m_uid);
            _found.Add(service, actor);
            actor.Set(Key + "phase", "initializing");
            int level = anchor.GetInt(Key + "level", 0);
            Vector3 actorOrigin = anchor.GetVec3(Key + "origin", Vector3.zero);
            // The event id is deterministic per world and service, giving Initialize a stable
            // seed. For world 123 at a nonzero epoch, keeper becomes
            // "beyond-island:123:pov67:keeper"; at epoch 0 it is "beyond-island:123:keeper".
            string eventId = "beyond-island:" + ZNet.instance.GetWorldUID().ToString(CultureInfo.InvariantCulture) + (_epoch == 0 ? ":" : ":pov67:") + service;
            actor.Set("pt.enc.id", eventId);
            actor.Set("pt.enc.lvl", level);
            actor.Set("pt.enc.state", 0);
            actor.Set(Key + "origin", actorOrigin);
            actor.Set(Key + "biome", EncounterWorld.BiomeAt(actorOrigin).ToString());
            // Services not yet eligible at this level and origin are frozen in waiting, and
            // MaintainService activates them later.
            if (!Eligible(service, level, actorOrigin))
            {
                actor.Set(Key + "phase", "waiting");
                Pov6IslandTransactions.FreezeActor(actor);
                return;
            }
            Pov6IslandTransactions.StartFactory(actor);
            Initialize(actor, service, level, actorOrigin, eventId);
            actor.Set(Key + "phase", "ready");
            Pov6IslandTransactions.FreezeActor(actor);
        }
        /// <summary>
        /// Refuses a missing prefab before creating anything. Otherwise it makes a persistent,
        /// non-distant ZDO owned by this session and stamped with schema 1, the service tag and
        /// this epoch.
        /// </summary>
        private ZDO Create(string prefab, Vector3 at, Quaternion rotation, string service)
        {
            if (ZNetScene.instance.GetPrefab(prefab) == null)
                throw new InvalidOperationException("Native island prefab is unavailable: " + prefab);
            int stableHash = prefab.GetStableHashCode();
            ZDO actor = ZDOMan.instance.CreateNewZDO(at, stableHash);
            actor.Persistent = true;
            actor.Type = ZDO.ObjectType.Default;
            actor.Distant = false;
            actor.SetPrefab(stableHash);
            actor.SetRotation(rotation);
            actor.SetOwner(ZDOMan.GetSessionID());
            actor.Set(Key + "schema", 1);
            actor.Set(Key + "service", service);
            actor.Set(Key + "epoch", _epoch);
            return actor;
        }
        private static void Initialize(ZDO record, string service, int level, Vector3 origin, string eventId)
        {
            // Seeding from the event id's stable hash makes the same event roll the same stock
            // again.
            var random = new System.Random(eventId.GetStableHashCode());
            if (service == "anvil")
            {
                // Anvils start at the top native stage with refinement 1, the pair AnvilRefined
                // requires.
                record.Set("pt.anvil.stage", MaximumAnvilStage);
                record.Set(Key + "anvilRefinement", 1);
            }
            else if (service == "keeper")
            {
                // Exactly six non-null native gifts are required; fewer throws, so no encounter is
                // rolled again with other random state.
                var items = (List<ItemDrop.ItemData>)Pov6Compatibility.StaticMethod(typeof(Wanderer), nameof(Wanderer.Roll),
                    typeof(List<ItemDrop.ItemData>), typeof(int), typeof(Vector3), typeof(string), typeof(System.Random))
                    .Invoke(null, new object[] { level, origin, eventId, random });
                // Native can intentionally yield fewer gifts at low level. An unmodified encounter must
                // never be converted into a new one by retrying with different random state.
                if (items == null || items.Count != 6 || items.Exists(item => item == null))
                    throw new InvalidOperationException("Keeper has fewer than six native eligible gifts; no new encounter was substituted.");
                // Duplicate the native six-slot order while replacing only its private RNG/event choice.
                var container = new Inventory("beyond-island-keeper", null, 6, 1);
                for (int i = 0; i < items.Count; i++) container.AddItem(items[i], new Vector2i(i, 0));
                // Offers are stored as a base64 ZPackage of a one-row, six-slot inventory, with
                // items placed in slot order 0 to 5.
                var package = new ZPackage(); container.Save(package);
                record.Set("pt.wand.offers", package.GetBase64());
                record.Set("pt.wand.done", false);
            }
            else if (service == "hallvard")
            {
                var items = new List<string>(); var prices = new List<string>();
                // Every offered room must resolve to an item prefab; one missing prefab throws and
                // leaves the record unstocked.
                foreach (var room in PassiveTree.Encounters.HallMaps.HallMapShop.Make(eventId, 0, level))
                {
                    GameObject prefab = ObjectDB.instance.GetItemPrefab(room.Id);
                    ItemDrop source = prefab == null ? null : prefab.GetComponent<ItemDrop>();
                    if (source == null) throw new InvalidOperationException("Hallvard's native room map is unavailable; stock evidence retained.");
                    ItemDrop.ItemData item = source.m_itemData.Clone(); item.m_dropPrefab = prefab; item.m_stack = 1;
                    items.Add(PassiveTree.Encounters.Merchants.Pack(item));
                    // Prices are stored in invariant culture, in the same order as the packed
                    // items.
                    prices.Add(PassiveTree.Encounters.HallMaps.HallMapShop.Price(room).ToString(CultureInfo.InvariantCulture));
                }
                if (items.Count == 0) throw new InvalidOperationException("No native Hallvard rooms are currently eligible.");
                record.Set("pt.finds.items", string.Join(",", items));
                record.Set("pt.finds.sold", "");
                record.Set("pt.finds.lvl", level);
                record.Set("pt.finds.period", 0);
                record.Set(Key + "prices", string.Join(",", prices));
            }
        }
        /// <summary>
        /// Keeper depends on native appearance rules for the level and biome, and Hallvard needs at
        /// least one offerable room; the other services are always eligible.
        /// </summary>
        private static bool Eligible(string service, int level, Vector3 origin)
            => service == "keeper" ? Wanderer.CanAppear(level, EncounterWorld.BiomeAt(origin))
                : service == "hallvard" ? PassiveTree.Encounters.HallMaps.HallMapShop.Offerable(level).Count > 0
                : true;
        internal static bool Matches(ZDO record, string service)
        {
            // A private access record counts as the anvil regardless of the schema and prefab
            // tests below.
            if (service == "anvil" && IsPrivateAnvilAccess(record)) return true;
            int index = Array.IndexOf(Services, service);
            // Requires schema 1 and an equal service tag. The prefab must be the service's own, or
            // for the anvil the recovery cache prefab as well.
            return record != null && index >= 0
                && record.GetInt("mellarel.beyond.pov6.island.schema") == 1
                && record.GetString("mellarel.beyond.pov6.island.service", "") == service
                && (record.GetPrefab() == Prefabs[index].GetStableHashCode()
                    || (service == "anvil" && record.GetPrefab() == "PT_RunicAnvilCache".GetStableHashCode()));
        }
        /// <summary>
        /// Resolves a loaded component to its service tag, or "" when the record is missing or does
        /// not match. A private access station resolves to "anvil".
        /// </summary>
        internal static string Service(Component actor)
        {
            var view = actor.GetComponent<ZNetView>();
            ZDO record = view != null && view.IsValid() ? view.GetZDO() : null;
            string service = record?.GetString("mellarel.beyond.pov6.island.service", "") ?? "";
            if (service == PrivateAccessService && IsPrivateAnvilAccess(record)) return "anvil";
            return Matches(record, service) ? service : "";
        }
        /// <summary>
        /// Returns false only when the component has no valid view, no service or a retired record.
        /// Every other case is handled here: by the open hook when ready, else by the recovery
        /// dialog, else by a centre message.
        /// </summary>
        internal static bool Open(Component actor)
        {
            var view = actor.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return false;
            ZDO record = view.GetZDO();
            string service = Service(actor);
            if (service.Length == 0 || Retired(record)) return false;
            // Ownership or a different sector is not permission to construct native UI. Recover locally.
            if (record.GetString(Key + "phase", "") == "ready"
                && (OpenService?.Invoke(service, record) ?? false)) return true;
            if (Beyond.Plugin.Runtime.TraderRecoveryDialog.TryShow(actor)) return true;
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, L.Text("This island service is unavailable right now."));
            return true;
        }
        internal static void Ground(Component actor)
        {
            // Applies local visual state only: grounding flags for the retiring traders, which are
            // then hidden if retired, and the display name plus seated pose for Hallvard.
            string service = Service(actor);
            if (service == "sigrid")
            {
                // The field may be bool or int, so the int form is given 4.
                FieldInfo grounded = SigridGrounding();
                // Grounded is a local visual gate; no ZDO property is touched.
                grounded.SetValue(actor, grounded.FieldType == typeof(bool) ? true : 4);
                HideRetired(actor);
            }
            else if (service == "keeper")
            {
                Field(typeof(Wanderer), "grounded", typeof(float)).SetValue(actor, 3f);
                HideRetired(actor);
            }
            else if (service == "hallvard" && actor is Trader trader)
            {
                trader.m_name = Pov6MarketplaceHooks.DisplayName;
                ApplyHallvardPose(trader);
            }
        }
        private static FieldInfo SigridGrounding()
        {
            FieldInfo field = AccessTools.DeclaredField(typeof(Sigrid), "grounded");
            // Accepts only an instance field of type bool or int; anything else throws a
            // MissingFieldException that Validate surfaces.
            if (field == null || field.IsStatic || field.FieldType != typeof(bool) && field.FieldType != typeof(int))
                throw new MissingFieldException("Unsupported native island grounding contract: " + nameof(Sigrid) + " (expected bool or int)");
            return field;
        }
        private static FieldInfo Field(Type owner, string name, Type expected)
        {
            // Requires an instance field of exactly the expected type.
            FieldInfo field = AccessTools.DeclaredField(owner, name);
            if (field == null || field.IsStatic || field.FieldType != expected)
                throw new MissingFieldException("Unsupported native island grounding contract: " + owner.Name);
            return field;
        }
        /// <summary>
        /// Finds the floor height under a footprint. Five samples, the centre and four points at
        /// the given radius, are each raycast down six units from three above against static_solid,
        /// ignoring the given record. Each nearest hit must belong to root, be nearly flat and lie
        /// within 0.15 of the centre hit.
        /// </summary>
        private static Vector3 Supported(Transform root, Vector3 at, float radius, ZDO ignore = null, bool standing = true)
        {
            float floor = 0f;
            Vector3[] samples = { Vector3.zero, Vector3.right * radius, Vector3.left * radius, Vector3.forward * radius, Vector3.back * radius };
            for (int i = 0; i < samples.Length; i++)
            {
                var hit = (from value in Physics.RaycastAll(at + samples[i] + Vector3.up * 3f, Vector3.down, 6f, LayerMask.GetMask("static_solid"), QueryTriggerInteraction.Ignore)
                           where ignore == null || value.collider.GetComponentInParent<ZNetView>()?.GetZDO() != ignore
                           orderby value.distance select value).FirstOrDefault();
                // For example, with radius 0.65 a side sample hitting 0.2 above the centre floor
                // exceeds 0.15 and throws, naming the sample index and collider.
                if (hit.collider == null || !hit.collider.transform.IsChildOf(root) || hit.normal.y < .9f || (i > 0 && Mathf.Abs(floor - hit.point.y) > .15f))
                    throw new InvalidOperationException($"Island service footprint at {at} sample {i} is unsupported/uneven; collider={ColliderName(hit.collider)}");
                if (i == 0) floor = hit.point.y;
            }
            // Only the height is snapped; x and z stay at the requested point.
            at.y = floor;
            // Standing actors also need a clear capsule from 0.7 to 1.7 above the floor, radius
            // 0.55; the ignored record's colliders do not count.
            var obstruction = standing ? Physics.OverlapCapsule(at + Vector3.up * .7f, at + Vector3.up * 1.7f, .55f,
                LayerMask.GetMask("static_solid"), QueryTriggerInteraction.Ignore)
                .FirstOrDefault(collider => ignore == null || collider.GetComponentInParent<ZNetView>()?.GetZDO() != ignore) : null;
            if (obstruction != null)
                throw new InvalidOperationException("Island service standing clearance at " + at + " is obstructed by " + ColliderName(obstruction));
            return at;
        }
        private static string ColliderName(Collider collider)
        {
            if (collider == null) return "none";
            string path = collider.name;
            var owner = collider.transform.parent;
            // The path is built from at most six parent levels to keep the message short.
            for (int depth = 0; depth < 6 && owner != null; depth++, owner = owner.parent)
                path = owner.name + "/" + path;
            return path + " at " + collider.bounds.center;
        }
        /// <summary>
        /// Set by Pov6IslandTransactions.SeatHallvard; ApplyHallvardPose acts only when this is 1.
        /// </summary>
        internal static bool HallvardSeated(ZDO actor)
            => actor.GetInt(Key + "hallvardSeated") == 1;
        /// <summary>
        /// Throttled to once per second. It returns true only when Hallvard was just moved, which
        /// ends MaintainService for this turn. It throws when the chair marker is missing,
        /// duplicated, inactive or turned away from the table.
        /// </summary>
        private bool SeatHallvard(Transform support, ZDO actor)
        {
            if (actor == null || Time.unscaledTime < _nextHallvardSeat) return false;
            _nextHallvardSeat = Time.unscaledTime + 1f;
            var markers = support.GetComponentsInChildren<Beyond.Plugin.World.HallvardTableSeat>(true);
            if (markers.Length != 1)
                throw new InvalidOperationException("Hallvard seating needs exactly one prepared compact-chair marker; found " + markers.Length + ". Check refuge chair preparation.");
            Beyond.Plugin.World.HallvardTableSeat marker = markers[0];
            if (marker.Error.Length != 0) throw new InvalidOperationException(marker.Error);
            if (marker.Attach == null || !marker.gameObject.activeInHierarchy
                || !marker.Attach.gameObject.activeInHierarchy)
                throw new InvalidOperationException("Hallvard compact-chair marker has no active native seat transform.");
            Vector3 toTable = marker.Table - marker.ActorRoot;
            toTable.y = 0f;
            // A dot product of 0.99 allows roughly eight degrees between the seat's forward and
            // the direction to the table.
            if (toTable.sqrMagnitude < .5f || Vector3.Dot(marker.Attach.forward, toTable.normalized) < .99f)
                throw new InvalidOperationException("Hallvard's compact chair does not face the table.");
            bool verified = HallvardSeated(actor);
            // Already seated, within 0.08 of the seat root and facing the table, so no write is
            // needed.
            if (verified && Vector3.Distance(actor.GetPosition(), marker.ActorRoot) <= .08f
                && Vector3.Dot(actor.GetRotation() * Vector3.forward, toTable.normalized) >= .99f) return false;
            // Seating waits while any local transaction is active or pending a reply.
            if (Pov6IslandTransactions.InFlight || Pov6IslandTransactions.AwaitingReply
                || (Player.m_localPlayer != null && Pov6IslandTransactions.JournalBlocked(Player.m_localPlayer)))
            {
                HallvardSeatWait("a local saved transaction is still active");
                return false;
            }
            string problem;
            if (!Pov6IslandTransactions.SeatHallvard(actor, marker.ActorRoot,
                Quaternion.LookRotation(toTable), out problem))
            {
                HallvardSeatWait(problem);
                return false;
            }
            _hallvardSeatWait = "";
            UnityEngine.Debug.Log(verified
                ? "Beyond returned the same displaced market trader to his proved supported seat; native stock, property and trade authority were retained."
                : "Beyond Hallvard moved to the prepared compact black-marble chair; native sitting fit awaits visual acceptance.");
            // The seat move changes the record revision, so the cached Owns result is dropped.
            _verified.Remove(actor.m_uid);
            GameObject instance = ZNetScene.instance.FindInstance(actor.m_uid);
            if (instance != null && instance.GetComponent<Trader>() is Trader occupant)
                ApplyHallvardPose(occupant);
            return true;
        }
        private void HallvardSeatWait(string reason)
        {
            if (_hallvardSeatWait == reason) return;
            _hallvardSeatWait = reason;
            UnityEngine.Debug.Log("Beyond Hallvard seating waits: " + reason + ".");
        }
        internal static void ApplyHallvardPose(Trader trader)
        {
            // Works on any peer. The loaded transform is snapped to the saved pose before cosmetic
            // animation is set up.
            var record = trader.GetComponent<ZNetView>()?.GetZDO();
            if (record == null || !Matches(record, "hallvard") || !HallvardSeated(record)) return;
            if (trader.transform.position != record.GetPosition()
                || trader.transform.rotation != record.GetRotation())
                trader.transform.SetPositionAndRotation(record.GetPosition(), record.GetRotation());
            // Headless servers own ZDO truth; only real clients attach cosmetic seat scripts.
            if (Beyond.Plugin.World.ServerPresentation.Headless) return;
            var presentation = trader.GetComponent<HallvardSeatedPresentation>()
                ?? trader.gameObject.AddComponent<HallvardSeatedPresentation>();
            // The animator contract is checked at most once per second until it passes. After ten
            // seconds of failures a single warning is logged.
            if (!presentation.Verified)
            {
                if (Time.unscaledTime < presentation.NextCheck) return;
                presentation.NextCheck = Time.unscaledTime + 1f;
                if (presentation.FirstCheck == 0f) presentation.FirstCheck = Time.unscaledTime;
                presentation.Animator = trader.GetComponentInChildren<Animator>();
                presentation.Look = trader.GetComponentInChildren<LookAt>();
                var animator = presentation.Animator;
                // Needs an initialized animator with the sit state, a bool "Stand" parameter and
                // every gesture trigger.
                if (animator == null || !animator.isInitialized || !animator.HasState(0, HallvardSit)
                    || !animator.parameters.Any(p => p.name == "Stand" && p.type == AnimatorControllerParameterType.Bool)
                    || HallvardGestures.Any(name => !animator.parameters.Any(p => p.name == name && p.type == AnimatorControllerParameterType.Trigger)))
                {
                    if (!presentation.Warned && Time.unscaledTime - presentation.FirstCheck > 10f)
                    {
                        presentation.Warned = true;
                        UnityEngine.Debug.LogWarning("Beyond Hallvard has reached his compact chair, but the native Haldor sitting controller is unavailable or changed.");
                    }
                    return;
                }
                presentation.Verified = true;
            }
            var hallvardAnimator = presentation.Animator;
            if (hallvardAnimator == null) return;
            // Enforce a proved full native sitting transform before enabling the compatible stock script.
            if (!NativeHaldorSeatedPose.Hold(hallvardAnimator, trader.transform, HallvardVisualLift))
            {
                if (!presentation.PoseWarned)
                {
                    presentation.PoseWarned = true;
                    UnityEngine.Debug.LogWarning("Beyond Hallvard's native seated visual hierarchy changed; the saved actor and stock were retained.");
                }
                return;
            }
            // The sit state is forced each call: standing is cleared, pending gestures are reset,
            // and the clip restarts when the animator is elsewhere or mid-transition.
            hallvardAnimator.SetBool("Stand", false);
            foreach (string gesture in HallvardGestures) hallvardAnimator.ResetTrigger(gesture);
            if (hallvardAnimator.IsInTransition(0) || hallvardAnimator.GetCurrentAnimatorStateInfo(0).fullPathHash != HallvardSit)
                hallvardAnimator.Play(HallvardSit, 0, 0f);
            presentation.Look?.ResetTarget();
        }
        /// <summary>
        /// Moves ragn or the anvil to its current layout spot once the saved pose differs from the
        /// last verified one. It waits for idle transactions and no spill. It also needs no use or
        /// recovery, this session's ownership or a departed owner, and no player or peer within
        /// eight units.
        /// </summary>
        private void RelocateLayoutService(Transform support, ZDO actor, int index)
        {
            if (actor == null) return;
            // A cosmetic script/network pose can legitimately change later. Re-evaluate immediately
            // when the saved pose no longer matches the verified one.
            if (_layoutVerified.TryGetValue(actor, out var verified))
            {
                Quaternion rotation = actor.GetRotation();
                // A non-finite or non-unit rotation is never trusted as verified.
                float norm = rotation.x * rotation.x + rotation.y * rotation.y
                    + rotation.z * rotation.z + rotation.w * rotation.w;
                if (float.IsFinite(norm) && Mathf.Abs(norm - 1f) <= .01f
                    && Vector3.Distance(actor.GetPosition(), verified.Position) <= .01f
                    && Quaternion.Angle(rotation, verified.Rotation) <= .1f) return;
                _layoutVerified.Remove(actor);
            }
            // Relocation attempts per service are throttled to once per second.
            if (Time.unscaledTime < _nextLayout[index]) return; _nextLayout[index] = Time.unscaledTime + 1f;
            if (actor.GetString(Key + "phase", "") != "ready" || Pov6IslandTransactions.InFlight
                || Pov6IslandTransactions.AwaitingReply || PrivateBeyondAnvil.Busy || _spilling
                || actor.GetInt(ZDOVars.s_inUse) != 0
                || actor.GetLong("mellarel.beyond.pov6.island.recoverUntil", 0L) > ZNet.instance.GetTime().Ticks) return;
            // A remote owner/session may be running native use/save work to which this control gate has no
            // visibility. Move only after either that peer disconnects or the ZDO has returned to us.
            if (!actor.IsOwner() && ZNet.instance.GetPeer(actor.GetOwner()) != null) return;
            // Never move a loaded actor while any player or remote peer could be using it. End-to-end peer
            // state is deliberately stricter than a local interaction check.
            Vector3 target = Beyond.Plugin.World.SharedTraderHubSpace.Service(index);
            // A player counts as near within eight units of either the actor's current spot or its
            // target.
            bool Near(Vector3 position) => Vector3.Distance(position, actor.GetPosition()) < 8f
                || Vector3.Distance(position, target) < 8f;
            foreach (Player player in Player.GetAllPlayers())
                if (player != null && Near(player.transform.position)) return;
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
                if (peer.IsReady() && Near(ZDOMan.instance.GetZDO(peer.m_characterID)?.GetPosition()
                    ?? peer.m_refPos)) return;
            var instance = ZNetScene.instance.FindInstance(actor.m_uid);
            var container = instance == null ? null : instance.GetComponent<Container>();
            // Index 4 is the anvil, which also waits for its cache state, open store, pending
            // store work and native hold time.
            if (index == 4)
            {
                // During recovery the virtual cache must still be the exact recognized property owner
                // until native restore and bank refund complete.
                if (actor.GetBool("pt.anvil.cache", false)) return;
                if (container != null)
                {
                    // Never evict an active dialog or native store mutation.
                    var store = container.GetComponent<PassiveTree.RunicCraft.Anvil.Store>();
                    if (store == null || container.IsInUse()
                        || PassiveTree.RunicCraft.Anvil.Waiting(container)
                        || (bool)NativeField(typeof(PassiveTree.RunicCraft.Anvil.Store), "Busy", typeof(bool),
                            false).GetValue(store)
                        || PrivateBeyondAnvil.Active == container || PrivateBeyondAnvil.Shown == container)
                        return;
                }
                // Native craft/reroll holds enforce the transaction authority.
                if (Time.unscaledTime < (float)NativeField(typeof(PassiveTree.RunicCraft.Anvil), "holdUntil",
                    typeof(float), true).GetValue(null)) return;
            }
            // The target is re-supported with the actor's own colliders ignored, using the same
            // radius and depth rules as creation.
            target = Supported(support, target, index == 0 ? 1.4f : 0.65f, actor, standing: index != 4);
            if (index == 4) target.y -= 0.025f;
            Vector3 faceTarget = Beyond.Plugin.World.SharedTraderHubSpace.Arrival - target;
            faceTarget.y = 0f;
            Quaternion face = Quaternion.LookRotation(faceTarget);
            // Index 0 is ragn, whose whole camp footprint must be supported before any write.
            if (index == 0) RequireRagnCornerSupport(support, target, face, actor);
            if (!actor.IsOwner()) actor.SetOwner(ZDOMan.GetSessionID());
            // Caches are updated only after the transaction reports the move succeeded.
            if (!Pov6IslandTransactions.RelocateService(actor, target, face)) return;
            _verified.Remove(actor.m_uid);
            // Clearing at Services.Length entries keeps the dictionary bounded.
            if (_layoutVerified.Count >= Services.Length) _layoutVerified.Clear();
            _layoutVerified[actor] = (target, face);
            if (instance != null)
            {
                instance.transform.SetPositionAndRotation(actor.GetPosition(), actor.GetRotation());
                if (container != null) PassiveTree.RunicCraft.AnvilLook.Refresh(container);
            }
            UnityEngine.Debug.Log($"Beyond island {Services[index]} uses the revised arcade layout; its native identity and property were retained.");
        }

        // Scan the gambler camp footprint before mutation, so an unsupported corner refuses every ZDO write.
        private static void RequireRagnCornerSupport(Transform support, Vector3 at,
            Quaternion rotation, ZDO ignore)
        {
            // Seven fixed camp offsets, rotated by the seat rotation, must each be supported
            // within -0.05 to +0.65 of the seat height.
            foreach (Vector3 sample in new[]
            {
                new Vector3(-.9f, 0f, -5.1f), new Vector3(1.8f, 0f, -1.55f),
                new Vector3(.05f, 0f, 1.12f), new Vector3(-4.15f, 0f, 2.45f),
                new Vector3(4.2f, 0f, -1.6f), new Vector3(3.4f, 0f, 2.6f),
                new Vector3(2.9f, 0f, -3.3f)
            })
            {
                Vector3 arrivalSupport = Supported(support, at + rotation * sample, .2f, ignore, false);
                if (arrivalSupport.y < at.y - .05f || arrivalSupport.y > at.y + .65f)
                    throw new InvalidOperationException(
                        "The gambler camp foot support exceeds its bounded partial burial; its native record was retained.");
            }
            // Also prove that the customer's approach has supported footing inside the refuge.
            Vector3 approach = at + rotation * new Vector3(0f, 0f, 2.45f);
            // The horizontal distance plus 1.4 must not exceed 17.5. For example, an approach 16.2
            // from the centre gives 17.6 and throws.
            Vector3 approachVector = approach - Beyond.Plugin.World.SharedTraderHubSpace.Center;
            if (new Vector2(approachVector.x, approachVector.z).magnitude + 1.4f > 17.5f)
                throw new InvalidOperationException("The gambler's customer approach is outside the refuge walking margin.");
            Supported(support, approach, 1.4f, ignore);
        }
        // Enforce the saved gambler pose idempotently on the loaded instance.
        internal static void SynchronizeRagn(Component component)
        {
            var record = component.GetComponent<ZNetView>()?.GetZDO();
            // Only ragn records whose layout key holds one of the three listed values are snapped
            // to their saved pose.
            if (record == null || !Matches(record, "ragn") || record.GetInt("mellarel.beyond.pov6.island.layout") is not (20 or 69 or 71))
                return;
            if (component.transform.position != record.GetPosition()
                || component.transform.rotation != record.GetRotation())
                component.transform.SetPositionAndRotation(record.GetPosition(), record.GetRotation());
        }

        internal ZDO CurrentRunicChestPurchaseStation() => CurrentRunicChestPurchaseStation(out _);
        /// <summary>
        /// Rune chest purchases resolve to the same station as anvil purchases.
        /// </summary>
        internal ZDO CurrentRunicChestPurchaseStation(out string reason) => CurrentAnvilPurchaseStation(out reason);

        /// <summary>
        /// Resolves the station a retained rune purchase was recorded against. The current anvil
        /// station wins when it is the same actor. Otherwise the census rune chest qualifies only
        /// after native identity, distinct addresses, ready phase, encounter and origin, and
        /// evidence checks.
        /// </summary>
        internal ZDO RetainedRunicChestPurchaseStation(long user, uint actor, int epoch, out string reason)
        {
            reason = "Recovering the rune purchase's original saved access point. Property and authorization are retained.";
            // Epoch and actor must be this epoch and nonzero before any lookup.
            if (epoch != _epoch || !Pov6IslandIdentityRules.KnownEpoch(epoch) || actor == 0u) return null;
            ZDO current = CurrentAnvilPurchaseStation(out _);
            if (current != null && Pov6IslandTransactions.SameActor(current, user, actor))
            {
                reason = "";
                return current;
            }
            if (!_privateCensusValid || !_censusComplete || ZNet.instance?.IsServer() != true
                || ZDOMan.instance == null || _privateAnchor == null || _privateRuneChest == null) return null;
            ZDO anchor = _privateAnchor, chest = _privateRuneChest;
            if (!PrivateChestNativeIdentity(anchor, Anchor, out reason)
                || !PrivateChestNativeIdentity(chest, "runechest", out reason)) return null;
            // From here each refusal reports an identity mismatch rather than the recovery-wait
            // reason set above.
            reason = "The rune purchase's original actor or anchor identity differs. Authorization is retained.";
            // The chest must be the recorded actor, distinct from the anchor by id and by logical
            // address, and ready.
            if (!Pov6IslandTransactions.SameActor(chest, user, actor) || anchor.m_uid == chest.m_uid
                || (anchor.GetLong(Key + "identity.user", 0L) == chest.GetLong(Key + "identity.user", 0L)
                    && anchor.GetLong(Key + "identity.id", 0L) == chest.GetLong(Key + "identity.id", 0L))
                || chest.GetString(Key + "phase", "") != "ready") return null;
            Vector3 anchorOrigin = anchor.GetVec3(Key + "origin", Vector3.zero);
            Vector3 chestOrigin = chest.GetVec3(Key + "origin", Vector3.zero);
            if (!Beyond.Plugin.World.SharedTraderHubSpace.Outdoor(anchorOrigin)
                || !Pov6IslandIdentityRules.NativePrivateEncounter(
                    ZNet.instance.GetWorldUID(), _epoch, chest.GetString("pt.enc.id", ""),
                    anchor.GetInt(Key + "level", 0), chest.GetInt("pt.enc.lvl", 0),
                    anchorOrigin.x, anchorOrigin.y, anchorOrigin.z,
                    chestOrigin.x, chestOrigin.y, chestOrigin.z, "runechest")) return null;
            if (!Pov6IslandTransactions.PrivateStationIdentityEvidenceMatches(anchor, chest, "runechest", out reason))
                return null;
            reason = "";
            return chest;
        }

        private bool PrivateChestNativeIdentity(ZDO actor, string service, out string reason)
        {
            // Requires the server, a live persistent record inside the hub, schema 1, the expected
            // tag and prefab, and a canonical logical identity for this world and epoch.
            reason = "The rune purchase's saved identity conflicts with this world. Property is retained.";
            if (ZNet.instance?.IsServer() != true || ZDOMan.instance == null || !actor.IsValid()
                || !actor.Persistent || ZDOMan.instance.GetZDO(actor.m_uid) != actor
                || !Beyond.Plugin.World.SharedTraderHubSpace.Contains(actor.GetPosition())
                || actor.GetInt(Key + "schema") != 1
                || actor.GetString(Key + "service", "") != service
                || (service == Anchor
                    ? actor.GetPrefab() != "PoV_HallMapShop".GetStableHashCode()
                    : !Matches(actor, "runechest")))
                return false;
            if (!Pov6IslandIdentityRules.NativePrivateCanonical(
                ZNet.instance.GetWorldUID(), _epoch, actor.GetInt(Key + "epoch"),
                actor.GetInt(Key + "identity.schema"), actor.GetLong(Key + "identity.world"),
                actor.GetLong(Key + "identity.user"), actor.GetLong(Key + "identity.id")))
                return false;
            reason = "";
            return true;
        }

        /// <summary>
        /// Throttled to every two seconds. It re-proves the census rune chest through its own
        /// canonical address, then adds the legacy presentation to its loaded container. Failures
        /// log once per distinct message.
        /// </summary>
        private void RetireLegacyRuneChestPresentation()
        {
            if (Time.unscaledTime < _nextLegacyRuneChestPresentation) return;
            _nextLegacyRuneChestPresentation = Time.unscaledTime + 2f;
            if (!_privateCensusValid || !_censusComplete || _privateAnchor == null || _privateRuneChest == null) return;
            try
            {
                var address = Pov6IslandTransactions.CanonicalAddress(_privateRuneChest);
                if (RetainedRunicChestPurchaseStation(address.Item1, address.Item2, _epoch, out string problem)
                    != _privateRuneChest)
                    throw new InvalidOperationException(problem);
                GameObject instance = ZNetScene.instance.FindInstance(_privateRuneChest.m_uid);
                if (instance != null) InstallLegacyRuneChestPresentation(instance.GetComponent<Container>());
                _legacyRuneChestPresentationWarning = "";
            }
            catch (Exception failure)
            {
                string problem = failure.GetBaseException().Message;
                if (_legacyRuneChestPresentationWarning != problem)
                {
                    _legacyRuneChestPresentationWarning = problem;
                    UnityEngine.Debug.LogWarning("Beyond legacy chest identity/presentation retained: " + problem);
                }
            }
        }

        /// <summary>
        /// Adds the presentation component at most once per container, and only to rune chest
        /// records.
        /// </summary>
        internal static void InstallLegacyRuneChestPresentation(Container container)
        {
            if (container == null || Service(container) != "runechest"
                || container.GetComponent<LegacyRuneChestPresentation>() != null) return;
            container.gameObject.AddComponent<LegacyRuneChestPresentation>();
        }

        internal static void SynchronizeRuneChest(Component component)
        {
            var record = component.GetComponent<ZNetView>()?.GetZDO();
            if (record == null || !Matches(record, "runechest")) return;
            if (component.transform.position != record.GetPosition()
                || component.transform.rotation != record.GetRotation())
                component.transform.SetPositionAndRotation(record.GetPosition(), record.GetRotation());
        }

        internal static void RequireRagnFireLayout()
        {
            // Exactly one fire pit at the expected offset and scale must exist in the layout, or
            // this throws.
            var layout = Layout.Get("ragn-stall");
            int count = 0;
            if (layout != null) foreach (var part in layout.Parts)
                if (part.Prefab == "fire_pit_haldor" && Vector3.Distance(part.Pos, new Vector3(-2.95f, 0f, 3f)) < .01f
                    && Vector3.Distance(part.Scale, Vector3.one * .85f) < .01f) count++;
            if (count != 1) throw new InvalidOperationException("The native gambler fire layout changed; wooden seating was not placed around an assumed fire.");
        }

        internal static void PrepareRagnCamp(Component component)
        {
            // Camp children are moved from their old offsets to their new ones only when they
            // carry no networked record, container or item drop.
            if (Service(component) != "ragn") return;
            // Move only native-property-free props from their old offset to their revised offset.
            foreach (var (name, oldX, oldZ, newX, newZ) in Beyond.Core.GamblerCampPlan.Moves)
                foreach (Transform child in component.transform)
                {
                    Vector3 p = child.localPosition;
                    // A child is moved only when its name and old x and z match within 0.01, so
                    // children already moved are skipped.
                    if (child.name != name || Mathf.Abs(p.x - oldX) > .01f
                        || Mathf.Abs(p.z - oldZ) > .01f) continue;
                    bool owned = false;
                    foreach (var view in child.GetComponentsInChildren<ZNetView>(true))
                        if (view.GetZDO() != null) owned = true;
                    if (owned || child.GetComponentsInChildren<Container>(true).Length != 0
                        || child.GetComponentsInChildren<ItemDrop>(true).Length != 0)
                    {
                        UnityEngine.Debug.LogWarning("Beyond gambler seating retained a camp prop with native property; no relocation was made.");
                        continue;
                    }
                    child.localPosition = new Vector3(newX, p.y, newZ);
                }
        }

        /// <summary>
        /// A service needs searching when it was not found or was found outside the hub.
        /// </summary>
        private bool NeedsDisplacedServiceSearch(string service)
            => !_found.TryGetValue(service, out ZDO actor)
                || !Beyond.Plugin.World.SharedTraderHubSpace.Contains(actor.GetPosition());
        private void BlockServiceDiscovery(string service, string problem)
        {
            // The first problem per service is kept; the retry mark makes the next search include
            // the service again.
            if (!_discoveryErrors.ContainsKey(service)) _discoveryErrors[service] = problem;
            _discoveryRetries.Add(service);
        }

        // Bounded 11x11 sector search for displaced services; one sector per call.
        private bool SearchDisplacedRagn(bool includeUncommittedAnchor = false)
        {
            // On the first call the search set is chosen from pending retries, a forced or unbound
            // ragn, ragn evidence, and a missing or displaced Hallvard or anvil. Chosen services
            // are removed from _found so only this search can restore them. An empty set ends the
            // search at once.
            if (_ragnSector == 0)
            {
                _discoveryServices.Clear();
                foreach (string retry in _discoveryRetries) _discoveryServices.Add(retry);
                if (includeUncommittedAnchor || _unboundRagn
                    || (NeedsDisplacedServiceSearch("ragn") && Pov6IslandTransactions.HasRagnEvidence))
                    _discoveryServices.Add("ragn");
                foreach (string candidate in new[] { "hallvard", "anvil" })
                    if (NeedsDisplacedServiceSearch(candidate)) _discoveryServices.Add(candidate);
                if (_discoveryServices.Count == 0) return false;
                foreach (string searched in _discoveryServices) _found.Remove(searched);
            }
            // After all 121 sectors, an unbound gambler blocks restoring ragn. Services that ended
            // without errors stop being retried.
            if (_ragnSector >= 121)
            {
                if (_discoveryServices.Contains("ragn") && !_found.ContainsKey("ragn") && _unboundRagn)
                    BlockServiceDiscovery("ragn", "A native gambler without matching island identity is nearby; no replacement was created.");
                foreach (string searched in _discoveryServices)
                    if (!_discoveryErrors.ContainsKey(searched)) _discoveryRetries.Remove(searched);
                return false;
            }
            Vector2s center = ZoneSystem.GetZone(Beyond.Plugin.World.SharedTraderHubSpace.Center);
            // Index i maps to zone offset (i % 11 - 5, i / 11 - 5): i = 0 gives (-5,-5), i = 60
            // the centre zone, i = 120 gives (+5,+5).
            Vector2s sector = new Vector2s(
                (short)(center.x + (_ragnSector % 11) - 5),
                (short)(center.y + (_ragnSector / 11) - 5));
            var objects = new List<ZDO>();
            ZDOMan.instance.FindSectorObjects(sector, new SimulationDistance(0, 0, false), objects, null);
            _ragnSector++;
            foreach (ZDO record in objects)
            {
                string service = record.GetString(Key + "service", "");
                int recordEpoch = record.GetInt(Key + "epoch");
                if (record.GetPrefab() == "PoV_Ragn".GetStableHashCode() && service != "ragn")
                    _unboundRagn = true;
                // A tagged gambler from another epoch blocks ragn discovery instead of being
                // adopted or replaced.
                if (service == "ragn" && recordEpoch != _epoch && _discoveryServices.Contains(service))
                    BlockServiceDiscovery(service, "A nearby tagged gambler has a conflicting epoch; no restoration or rebinding was attempted.");
                else if (_discoveryServices.Contains(service) && recordEpoch == _epoch)
                {
                    Vector3 displacement = record.GetPosition() - Beyond.Plugin.World.SharedTraderHubSpace.Center;
                    // The duplicate flag is set only for a different record already found in this
                    // search, so seeing the same record again is not a conflict.
                    string problem = IslandServiceCensus.Problem(true, Matches(record, service),
                        record.GetInt(Key + "schema"), recordEpoch, _epoch,
                        _found.TryGetValue(service, out ZDO previous) && previous.m_uid != record.m_uid,
                        displacement.x, displacement.y, displacement.z);
                    if (problem.Length != 0)
                        BlockServiceDiscovery(service, problem + "; prefab=" + record.GetPrefab()
                            + "; relative position=" + displacement.ToString("F1")
                            + "; records retained and no replacement was created.");
                    else _found[service] = record;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns a displaced anchor to two units below the hub centre when it is within recovery
        /// bounds and no connected peer owns it. The loaded instance follows.
        /// </summary>
        private void RestoreHiddenAnchorPosition()
        {
            ZDO anchor = _anchor;
            if (anchor == null || Beyond.Plugin.World.SharedTraderHubSpace.Contains(anchor.GetPosition())) return;
            Vector3 displacement = anchor.GetPosition() - Beyond.Plugin.World.SharedTraderHubSpace.Center;
            if (!IslandServiceCensus.WithinRecoveryBounds(displacement.x, displacement.y, displacement.z))
                throw new InvalidOperationException("Island metadata anchor moved beyond bounded recovery; its original record was retained.");
            if (!anchor.IsOwner() && ZNet.instance.GetPeer(anchor.GetOwner()) != null) return;
            Pov6IslandTransactions.CheckAnchor(anchor);
            if (!anchor.IsOwner()) anchor.SetOwner(ZDOMan.GetSessionID());
            anchor.SetPosition(Beyond.Plugin.World.SharedTraderHubSpace.Center - Vector3.up * 2f);
            GameObject instance = ZNetScene.instance.FindInstance(anchor.m_uid);
            if (instance != null) instance.transform.position = anchor.GetPosition();
            UnityEngine.Debug.Log("Beyond returned the same proved island metadata anchor; service links and original evidence were retained.");
        }

        /// <summary>
        /// Places a new ragn at the recovery pose after the seat and full camp footprint are
        /// proved, and lets Pov6IslandTransactions initialize it against the current anchor.
        /// </summary>
        private ZDO RestoreMissingRagn(Transform support)
        {
            Vector3 seat = Beyond.Plugin.World.SharedTraderHubSpace.Service(0);
            Vector3 facing = Beyond.Plugin.World.SharedTraderHubSpace.Arrival - seat;
            facing.y = 0f;
            var pose = Pov6IslandTransactions.RagnRecoveryPose(seat, Quaternion.LookRotation(facing));
            Vector3 target = Supported(support, pose.Item1, 1.4f);
            Quaternion rotation = pose.Item2;
            RequireRagnCornerSupport(support, target, rotation, null);
            ZDO actor = Create("PoV_Ragn", target, rotation, "ragn");
            Pov6IslandTransactions.InitializeRestoredRagn(actor, _anchor);
            return actor;
        }

        /// <summary>
        /// Returns false when the pose is already verified or at its recovery target. It returns
        /// true when it moved ragn or must wait for nearby players, a remote owner, a transaction,
        /// a spill, use or recovery. A true result stops layout relocation this turn.
        /// </summary>
        private bool RecoverRagnPose(Transform support, ZDO actor)
        {
            if (actor == null) return false;
            if (_layoutVerified.TryGetValue(actor, out var verified)
                && Vector3.Distance(actor.GetPosition(), verified.Position) <= .01f
                && Quaternion.Angle(actor.GetRotation(), verified.Rotation) <= .1f) return false;
            // Pose checks that reach the target comparison are throttled to once per second.
            if (Time.unscaledTime < _nextRagnPoseCheck) return false;
            _nextRagnPoseCheck = Time.unscaledTime + 1f;
            Vector3 seat = Beyond.Plugin.World.SharedTraderHubSpace.Service(0);
            Vector3 facing = Beyond.Plugin.World.SharedTraderHubSpace.Arrival - seat;
            facing.y = 0f;
            var pose = Pov6IslandTransactions.RagnRecoveryPose(seat, Quaternion.LookRotation(facing));
            Vector3 target = pose.Item1;
            if (Vector3.Distance(actor.GetPosition(), target) <= .01f
                && Quaternion.Angle(actor.GetRotation(), pose.Item2) <= .1f) return false;
            foreach (Player player in Player.GetAllPlayers())
                if (player != null && (Vector3.Distance(player.transform.position, target) < 8f
                    || Vector3.Distance(player.transform.position, actor.GetPosition()) < 8f)) return true;
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                Vector3 position = ZDOMan.instance.GetZDO(peer.m_characterID)?.GetPosition() ?? peer.m_refPos;
                if (peer.IsReady() && (Vector3.Distance(position, target) < 8f
                    || Vector3.Distance(position, actor.GetPosition()) < 8f)) return true;
            }
            if (!actor.IsOwner() && ZNet.instance.GetPeer(actor.GetOwner()) != null) return true;
            if (Pov6IslandTransactions.InFlight || Pov6IslandTransactions.AwaitingReply || PrivateBeyondAnvil.Busy
                || _spilling || actor.GetInt(ZDOVars.s_inUse) != 0
                || actor.GetLong("mellarel.beyond.pov6.island.recoverUntil", 0L) > ZNet.instance.GetTime().Ticks) return true;
            target = Supported(support, target, 1.4f, actor);
            Quaternion rotation = pose.Item2;
            RequireRagnCornerSupport(support, target, rotation, actor);
            if (!actor.IsOwner()) actor.SetOwner(ZDOMan.GetSessionID());
            // A refused restore still returns true, so no layout relocation competes in the same
            // turn.
            if (!Pov6IslandTransactions.RestoreRagnPose(actor, target, rotation)) return true;
            GameObject instance = ZNetScene.instance.FindInstance(actor.m_uid);
            if (instance != null) instance.transform.SetPositionAndRotation(actor.GetPosition(), actor.GetRotation());
            _verified.Remove(actor.m_uid);
            return true;
        }

        /// <summary>
        /// Sigrid and the keeper are the retiring services; they are never created and are hidden
        /// once retired.
        /// </summary>
        internal static bool RetiringService(string service)
            => service == "sigrid" || service == "keeper";
        internal static bool Retired(ZDO actor)
            => RetiringService(actor.GetString("mellarel.beyond.pov6.island.service", ""))
               && actor.GetBool("mellarel.beyond.pov6.island.retired");

        internal static int MaximumAnvilStage
        {
            get
            {
                // The top stage is the last index of the native stage list; an empty list throws.
                if (PassiveTree.RunicCraft.Anvil.Stages.Length == 0)
                    throw new InvalidOperationException("The native anvil has no supported stages.");
                return PassiveTree.RunicCraft.Anvil.Stages.Length - 1;
            }
        }
        /// <summary>
        /// Refined means refinement flag 1 and the stage equal to the current top stage, so a
        /// change to the native stage list makes existing anvils unrefined.
        /// </summary>
        internal static bool AnvilRefined(ZDO actor)
            => actor.GetInt("mellarel.beyond.pov6.island.anvilRefinement") == 1
               && actor.GetInt("pt.anvil.stage") == MaximumAnvilStage;
        private static FieldInfo NativeField(Type owner, string name, Type expected, bool isStatic)
        {
            FieldInfo field = AccessTools.DeclaredField(owner, name);
            // Requires the expected static or instance kind and exact type, so a changed native
            // field fails in Validate rather than during a move.
            if (field == null || field.IsStatic != isStatic || field.FieldType != expected)
                throw new MissingFieldException("Unsupported native anvil refinement contract: " + owner.Name + "." + name);
            return field;
        }
        private static void ValidateRefinements()
        {
            NativeField(typeof(PassiveTree.RunicCraft.Anvil.Store), "Busy", typeof(bool), false);
            NativeField(typeof(PassiveTree.RunicCraft.Anvil), "holdUntil", typeof(float), true);
            NativeField(typeof(global::InventoryGui), "m_currentContainer", typeof(Container), false);
            Pov6Compatibility.StaticMethod(typeof(PassiveTree.RunicCraft.Anvil), nameof(PassiveTree.RunicCraft.Anvil.Waiting),
                typeof(bool), typeof(Container));
            Pov6Compatibility.StaticMethod(typeof(PassiveTree.RunicCraft.AnvilLook), nameof(PassiveTree.RunicCraft.AnvilLook.Refresh),
                typeof(void), typeof(Container));
            // Touching MaximumAnvilStage makes an empty native stage list fail validation.
            _ = MaximumAnvilStage;
        }
        internal static bool HideRetired(Component actor)
        {
            // Hides only a record that matches its own service tag and is retired.
            ZDO record = actor.GetComponent<ZNetView>()?.GetZDO();
            if (record == null || !Matches(record, record.GetString("mellarel.beyond.pov6.island.service", ""))
                || !Retired(record)) return false;
            // A disabled local visual cannot receive a substitute-scene interaction or recover dialog.
            actor.gameObject.SetActive(false);
            return true;
        }
        private void RetireSigrid(ZDO actor)
        {
            // Once retirement succeeds the latch stops further attempts; the foundation reset in
            // Step does not clear it.
            if (actor == null || _retirementVerified || Time.unscaledTime < _nextRetirement) return;
            _nextRetirement = Time.unscaledTime + 1f;
            if (!Pov6IslandTransactions.RetireSigrid(actor)) return;
            _verified.Remove(actor.m_uid);
            _retirementVerified = true;
            var instance = ZNetScene.instance.FindInstance(actor.m_uid);
            if (instance != null) HideRetired(instance.transform);
        }

        private bool _keeperRetirementVerified;
        private float _nextKeeperRetirement;
        private void RetireKeeper(ZDO actor)
        {
            // Same one-per-second throttle and success latch as Sigrid, with its own fields.
            if (actor == null || _keeperRetirementVerified || Time.unscaledTime < _nextKeeperRetirement) return;
            _nextKeeperRetirement = Time.unscaledTime + 1f;
            if (!Pov6IslandTransactions.RetireKeeper(actor)) return;
            _verified.Remove(actor.m_uid);
            _keeperRetirementVerified = true;
            var instance = ZNetScene.instance.FindInstance(actor.m_uid);
            if (instance != null) HideRetired(instance.transform);
        }

        private float _nextAnvilRefinement;
        /// <summary>
        /// Refines an unrefined anvil in place at the layout spot, once per second, when no
        /// transaction, spill, use, recovery, remote owner, open store, native hold or journal
        /// block is active. An anvil already refined is passed to layout relocation instead.
        /// </summary>
        private void RefineAnvil(Transform support, ZDO actor)
        {
            if (actor == null) return;
            if (AnvilRefined(actor))
            {
                RelocateLayoutService(support, actor, 4);
                return;
            }
            if (Time.unscaledTime < _nextAnvilRefinement) return;
            _nextAnvilRefinement = Time.unscaledTime + 1f;
            if (Pov6IslandTransactions.InFlight || Pov6IslandTransactions.AwaitingReply || _spilling
                || actor.GetInt(ZDOVars.s_inUse) != 0
                || actor.GetLong("mellarel.beyond.pov6.island.recoverUntil", 0L) > ZNet.instance.GetTime().Ticks) return;
            // While owned by another game/server, its native use or save code can write after the grant.
            if (!actor.IsOwner() && ZNet.instance.GetPeer(actor.GetOwner()) != null) return;
            var instance = ZNetScene.instance.FindInstance(actor.m_uid);
            var container = instance == null ? null : instance.GetComponent<Container>();
            if (container != null)
            {
                // Never relocate while a dialog/save/spill is using the prefab's native container or its store entry.
                var store = container.GetComponent<PassiveTree.RunicCraft.Anvil.Store>();
                if (store == null || container.IsInUse() || PassiveTree.RunicCraft.Anvil.Waiting(container)
                    || (bool)NativeField(typeof(PassiveTree.RunicCraft.Anvil.Store), "Busy", typeof(bool), false)
                        .GetValue(store)) return;
                // The open inventory container is read through reflection, so an anvil shown in
                // the local UI is never refined.
                var open = InventoryGui.instance == null ? null
                    : NativeField(typeof(InventoryGui), "m_currentContainer", typeof(Container), false)
                        .GetValue(InventoryGui.instance) as Container;
                if (open == container) return;
            }
            // Respect the native craft/reroll Store hold.
            if (Time.unscaledTime < (float)NativeField(typeof(PassiveTree.RunicCraft.Anvil), "holdUntil",
                typeof(float), true).GetValue(null)) return;
            if (Player.m_localPlayer != null && Pov6IslandTransactions.JournalBlocked(Player.m_localPlayer)) return;
            Vector3 target = Supported(support, Beyond.Plugin.World.SharedTraderHubSpace.Service(4), .65f, actor, standing: false);
            target.y -= .025f;
            Vector3 faceTarget = Beyond.Plugin.World.SharedTraderHubSpace.Arrival - target; faceTarget.y = 0f;
            Quaternion face = Quaternion.LookRotation(faceTarget);
            Pov6IslandTransactions.CheckActor(actor);
            if (!actor.IsOwner()) actor.SetOwner(ZDOMan.GetSessionID());
            // Refining writes the pose along with the stage; the cached Owns result and the loaded
            // transform and look are refreshed afterward.
            Pov6IslandTransactions.RefineAnvil(actor, target, face);
            _verified.Remove(actor.m_uid);
            if (instance != null) SynchronizeAnvil(instance.transform);
            if (container != null) PassiveTree.RunicCraft.AnvilLook.Refresh(container);
        }
        internal static void SynchronizeAnvil(Component component)
        {
            // Private access presentation is refreshed first, before the refined-only pose snap.
            EnsurePrivateAnvilAccessPresentation(component);
            var record = component.GetComponent<ZNetView>()?.GetZDO();
            // A saved pose/stage is the sole permanent truth.
            if (record == null || !Matches(record, "anvil") || !AnvilRefined(record)) return;
            if (component.transform.position != record.GetPosition()
                || component.transform.rotation != record.GetRotation())
                component.transform.SetPositionAndRotation(record.GetPosition(), record.GetRotation());
        }

        /// <summary>
        /// Reports whether every listed record is idle enough for a rebuild. It waits for
        /// transactions, spills, native hold time, use, recovery, a connected remote owner, and
        /// loaded containers in use, pending or open. Missing records are skipped.
        /// </summary>
        internal static bool ResetIdle(IEnumerable<ZDOID> records, out string reason)
        {
            // Information gathering is bounded; the later single epoch marker is the transaction.
            reason = "The island rebuild waits for native anvil/trade activity to finish.";
            if (Pov6IslandTransactions.InFlight || Pov6IslandTransactions.AwaitingReply || _spilling) return false;
            if (Time.unscaledTime < (float)NativeField(typeof(PassiveTree.RunicCraft.Anvil), "holdUntil",
                typeof(float), true).GetValue(null)) return false;
            foreach (ZDOID identity in records)
            {
                ZDO actor = ZDOMan.instance.GetZDO(identity);
                if (actor == null) continue;
                // The later exact transaction revalidates ownership/use before replacing this native record.
                if (actor.GetInt(ZDOVars.s_inUse) != 0
                    || actor.GetLong("mellarel.beyond.pov6.island.recoverUntil", 0L) > ZNet.instance.GetTime().Ticks)
                    return false;
                if (!actor.IsOwner() && ZNet.instance.GetPeer(actor.GetOwner()) != null)
                {
                    reason = "The island rebuild waits for the previous native service owner to disconnect or release ownership.";
                    return false;
                }
                GameObject loaded = ZNetScene.instance.FindInstance(identity);
                var container = loaded == null ? null : loaded.GetComponent<Container>();
                if (container != null)
                {
                    var store = container.GetComponent<PassiveTree.RunicCraft.Anvil.Store>();
                    if (container.IsInUse() || PassiveTree.RunicCraft.Anvil.Waiting(container)
                        || store == null || (bool)NativeField(typeof(PassiveTree.RunicCraft.Anvil.Store), "Busy",
                            typeof(bool), false).GetValue(store)) return false;
                    var open = InventoryGui.instance == null ? null
                        : NativeField(typeof(InventoryGui), "m_currentContainer", typeof(Container), false)
                            .GetValue(InventoryGui.instance) as Container;
                    if (open == container) return false;
                }
            }
            reason = "";
            return true;
        }

        /// <summary>
        /// Ready only after this instance prepared the access point. The census must be valid and
        /// complete with exactly one candidate and no conflict, and the anchor and station must
        /// pass every binding check.
        /// </summary>
        internal bool PrivateAnvilAccessReady
            => _privateAccessReady && _privateCensusValid && _censusComplete && !_privateAccessConflict
                && _privateAccessCandidates.Count == 1 && _anchor != null && _privateAccess != null
                && PrivateAnvilAccessBound(_anchor, _privateAccess, _epoch);

        /// <summary>
        /// Any nonempty nonce, reserved address, publish flag or link on the anchor counts as birth
        /// evidence, and it switches the anvil slot to private access.
        /// </summary>
        internal bool HasPrivateAnvilAccessBirth
            => _anchor != null && (_anchor.GetString(AccessNonce, "").Length != 0
                || _anchor.GetLong(AccessUser, 0L) != 0L || _anchor.GetLong(AccessId, 0L) != 0L
                || _anchor.GetInt(AccessPublished) != 0
                || _anchor.GetZDOID(PrivateAccessLinkKey) != ZDOID.None);

        internal void ResetPrivateAnvilAccessCensus()
        {
            _privateAccessCandidates.Clear();
            // Called from the Step reset so the next census rebuilds candidates from scratch.
            _privateAccessConflict = _privateAccessReady = false;
            _privateAccess = null;
        }

        /// <summary>
        /// Read-only during the census. Epoch-67 records proved obsolete are only marked, and the
        /// same record id is not added twice.
        /// </summary>
        internal void ObservePrivateAnvilAccess(ZDO record)
        {
            if (record.GetString("mellarel.beyond.pov6.island.service", "") != PrivateAccessService) return;
            if (_epoch == 67 && ObsoletePrivateAnvilAccessIdentity(record))
            {
                MarkObsoletePrivateAnvilAccess(record);
                return;
            }
            foreach (ZDO seen in _privateAccessCandidates) if (seen.m_uid == record.m_uid) return;
            // Never clone or repair ownership inside this read-only census. A third exact actor is a conflict.
            if (_privateAccessCandidates.Count == 2) { _privateAccessConflict = true; return; }
            _privateAccessCandidates.Add(record);
        }

        /// <summary>
        /// Identified by the private service tag on either the anvil or the anvil cache prefab.
        /// </summary>
        internal static bool IsPrivateAnvilAccess(ZDO actor)
            => actor != null && actor.GetString("mellarel.beyond.pov6.island.service", "") == PrivateAccessService
               && (actor.GetPrefab() == "PT_RunicAnvil".GetStableHashCode()
                   || actor.GetPrefab() == "PT_RunicAnvilCache".GetStableHashCode());
        /// <summary>
        /// Delegates the property test to PrivateAnvilAccessPolicy, covering items, stock, slots,
        /// cache, use and both recovery keys.
        /// </summary>
        private static bool PropertyFreeAccess(ZDO actor)
            => PrivateAnvilAccessPolicy.PropertyFree(
                actor.GetByteArray(ZDOVars.s_items, null), actor.GetString(ZDOVars.s_items, ""),
                actor.GetString("pt.anvil.stock.v1", ""), actor.GetString("pt.anvil.slots", ""),
                actor.GetBool("pt.anvil.cache", false), actor.GetInt(ZDOVars.s_inUse),
                actor.GetLong("mellarel.beyond.pov6.island.recoverBy", 0L),
                actor.GetLong("mellarel.beyond.pov6.island.recoverUntil", 0L));
        private static bool Canonical(ZDO actor, long world, int epoch, out long user, out uint id)
        {
            user = actor.GetLong(Key + "identity.user");
            long raw = actor.GetLong(Key + "identity.id");
            // An id outside 1 to uint.MaxValue becomes 0 in the out value, while the raw long is
            // what the identity rules check.
            id = raw > 0L && raw <= uint.MaxValue ? (uint)raw : 0u;
            return Pov6IslandIdentityRules.NativePrivateCanonical(
                world, epoch, actor.GetInt(Key + "epoch", int.MinValue),
                actor.GetInt(Key + "identity.schema"), actor.GetLong(Key + "identity.world"),
                user, raw);
        }
        private static bool AccessPose(ZDO actor)
        {
            var anchorPosition = Beyond.Plugin.World.SharedTraderHubSpace.Service(4);
            Vector3 delta = actor.GetPosition() - anchorPosition;
            Quaternion rotation = actor.GetRotation();
            float norm = rotation.x * rotation.x + rotation.y * rotation.y
                + rotation.z * rotation.z + rotation.w * rotation.w;
            // The station must sit within 0.08 horizontally and 0.25 vertically of the anvil
            // layout spot, with a unit rotation facing the arrival point.
            if (!float.IsFinite(delta.x) || !float.IsFinite(delta.y) || !float.IsFinite(delta.z)
                || Mathf.Abs(delta.x) > .08f || Mathf.Abs(delta.z) > .08f || Mathf.Abs(delta.y) > .25f
                || !float.IsFinite(norm) || Mathf.Abs(norm - 1f) > .01f) return false;
            Vector3 face = Beyond.Plugin.World.SharedTraderHubSpace.Arrival - anchorPosition;
            face.y = 0f;
            return SameAccessRotation(rotation, Quaternion.LookRotation(face));
        }
        private static bool SameAccessRotation(Quaternion actual, Quaternion expected)
        {
            // Also accepts the Euler form returned by IslandLayoutRotationRules.DiskEuler, within
            // 0.1 degree.
            if (Quaternion.Angle(actual, expected) <= .1f) return true;
            var euler = expected.eulerAngles;
            var disk = Beyond.Core.IslandLayoutRotationRules.DiskEuler(euler.x, euler.y, euler.z);
            return Quaternion.Angle(actual, Quaternion.Euler(disk.Item1, disk.Item2, disk.Item3)) <= .1f;
        }
        /// <summary>
        /// Proves the two-way binding. Both records must be live, persistent and distinct. The
        /// anchor must be valid and inside the hub. The station must be a refined, ready,
        /// property-free, correctly posed plain anvil not marked obsolete. Then the nonce-derived
        /// address must match the station's identity and the anchor's reserved address, must differ
        /// from the anchor's own address, and every cross-link and parent field must agree.
        /// </summary>
        internal static bool PrivateAnvilAccessBound(ZDO anchor, ZDO station, int epoch)
        {
            var znet = ZNet.instance; var zdos = ZDOMan.instance;
            if (znet == null || zdos == null || !anchor.IsValid() || !station.IsValid()
                || !anchor.Persistent || !station.Persistent || zdos.GetZDO(anchor.m_uid) != anchor
                || zdos.GetZDO(station.m_uid) != station || anchor.m_uid == station.m_uid
                || anchor.GetPrefab() != "PoV_HallMapShop".GetStableHashCode()
                || anchor.GetString(Key + "service", "") != Anchor
                || anchor.GetInt(Key + "schema") != 1
                || !Beyond.Plugin.World.SharedTraderHubSpace.Contains(anchor.GetPosition())
                || !IsPrivateAnvilAccess(station)
                || station.GetPrefab() != "PT_RunicAnvil".GetStableHashCode()
                || station.GetInt(Key + "schema") != 1
                || station.GetString(Key + "phase", "") != "ready"
                || station.GetInt(PrivateAccessObsoleteEpoch) != 0
                || !PropertyFreeAccess(station) || !AnvilRefined(station) || !AccessPose(station))
                return false;
            long world = znet.GetWorldUID(); long parentUser; uint parentId;
            string nonce = anchor.GetString(AccessNonce, "");
            if (!PrivateAnvilAccessPolicy.Identity(nonce, out long user, out uint id)
                || !Canonical(anchor, world, epoch, out parentUser, out parentId)
                || !Canonical(station, world, epoch, out long actorUser, out uint actorId)
                || actorUser != user || actorId != id
                || (actorUser == parentUser && actorId == parentId)
                || anchor.GetLong(AccessUser, 0L) != user || anchor.GetLong(AccessId, 0L) != id
                || anchor.GetInt(AccessPublished) != 1
                || anchor.GetZDOID(PrivateAccessLinkKey) != station.m_uid
                || station.GetZDOID(PrivateAccessAnchorKey) != anchor.m_uid
                || station.GetString(AccessNonce, "") != nonce
                || station.GetLong(AccessWorld, 0L) != world
                || station.GetLong(ParentUser, 0L) != parentUser
                || station.GetLong(ParentId, 0L) != parentId) return false;
            return true;
        }
        internal static bool ClientPrivateAnvilAccessAllowed(ZDO actor)
        {
            // Clients find the anchor through the station's own link and check the binding using
            // the station's stored epoch.
            if (ZDOMan.instance == null || !IsPrivateAnvilAccess(actor)) return false;
            ZDO anchor = ZDOMan.instance.GetZDO(actor.GetZDOID(PrivateAccessAnchorKey));
            return anchor != null
                && PrivateAnvilAccessBound(anchor, actor, actor.GetInt(Key + "epoch", int.MinValue));
        }
        /// <summary>
        /// Server-side lookup returning the bound station only after the anchor's identity evidence
        /// is confirmed. Thrown failures become the reason.
        /// </summary>
        internal ZDO CurrentPrivateAnvilAccess(out string reason)
        {
            reason = "The private anvil access point is preparing; stored property is retained.";
            ZDO anchor = _anchor, station = _privateAccess;
            if (ZNet.instance?.IsServer() != true || !_privateAccessReady || !_censusComplete
                || !_privateCensusValid || _privateAccessConflict || _privateAccessCandidates.Count != 1
                || anchor == null || station == null || !PrivateAnvilAccessBound(anchor, station, _epoch))
                return null;
            try
            {
                Pov6IslandTransactions.CheckAnchor(anchor);
                if (!Pov6IslandTransactions.PrivateAnchorIdentityEvidenceMatches(anchor, out reason)) return null;
                reason = "";
                return station;
            }
            catch (Exception failure) { reason = failure.GetBaseException().Message; return null; }
        }
        /// <summary>
        /// Binds or creates the private access station. It returns early when already ready or not
        /// server-ready, and returns false when no birth is needed. It proves the anchor, reserves
        /// a nonce-derived address distinct from every known actor, then adopts a single candidate
        /// or creates one. Cross-links are published last.
        /// </summary>
        internal bool PreparePrivateAnvilAccess(Transform support)
        {
            if (PrivateAnvilAccessReady) return true;
            _privateAccessReady = false;
            ZDO anchor = _anchor;
            if (ZNet.instance?.IsServer() != true || ZDOMan.instance == null || ZNetScene.instance == null
                || !_censusComplete || !_ragnSearchComplete || !_privateCensusValid || anchor == null)
                return false;
            // A service-quarantine retry must not opt out of repairing this native, coupled access point.
            if (!PrivateAnvilAccessPolicy.MissingLegacyAccessNeeded(HasPrivateAnvilAccessBirth,
                    _bindingQuarantine.Contains("anvil"), _found.ContainsKey("anvil"))) return false;
            // Anchor identity must be proved before any nonce or address is written to it.
            Pov6IslandTransactions.CheckAnchor(anchor);
            if (!Pov6IslandTransactions.PrivateAnchorIdentityEvidenceMatches(anchor, out string evidenceProblem))
                throw new InvalidOperationException(evidenceProblem);
            long world = ZNet.instance.GetWorldUID(); long user; uint id;
            if (!Canonical(anchor, world, _epoch, out user, out id))
                throw new InvalidOperationException("Private anvil access needs the current anchor's exact logical identity.");
            // A conflict is passed to the policy as 3 candidates, which the policy can treat like
            // any count above two.
            int conflict = _privateAccessConflict ? 3 : _privateAccessCandidates.Count;
            string nonce = anchor.GetString(AccessNonce, "");
            PrivateAnvilAccessBirth decision = PrivateAnvilAccessPolicy.Birth(
                true, conflict, nonce, anchor.GetLong(AccessUser, 0L), anchor.GetLong(AccessId, 0L),
                anchor.GetInt(AccessPublished), anchor.GetZDOID(PrivateAccessLinkKey) != ZDOID.None);
            if (decision == PrivateAnvilAccessBirth.Refuse)
                throw new InvalidOperationException("Private anvil access identity is missing, duplicated or conflicting; existing records were retained.");
            if (decision == PrivateAnvilAccessBirth.None) return false;
            // Up to four fresh GUID nonces are tried until one yields an address distinct from the
            // anchor and every known actor; otherwise nothing is written.
            if (nonce.Length == 0)
            {
                bool generated = false;
                for (int retry = 0; retry < 4; retry++)
                {
                    nonce = Guid.NewGuid().ToString("N");
                    if (PrivateAnvilAccessPolicy.Identity(nonce, out long reservedUser, out uint reservedId)
                        && AccessAddressDistinct(reservedUser, reservedId, user, id)) { generated = true; break; }
                }
                if (!generated) throw new InvalidOperationException("A distinct private anvil access identity could not be reserved; no actor was created.");
                anchor.Set(AccessNonce, nonce);
            }
            if (!PrivateAnvilAccessPolicy.Identity(nonce, out long actorUser, out uint actorId)
                || !AccessAddressDistinct(actorUser, actorId, user, id))
                throw new InvalidOperationException("Private anvil access identity conflicts with an existing actor; records were retained.");
            // Record the deterministic address before construction; an existing exact record is adopted instead.
            anchor.Set(AccessUser, actorUser); anchor.Set(AccessId, (long)actorId);
            // A single census candidate is adopted instead of creating another; with none, a new
            // station is created and added as the candidate.
            ZDO existing = conflict == 1 ? _privateAccessCandidates[0] : null;
            Vector3 target = Supported(support, Beyond.Plugin.World.SharedTraderHubSpace.Service(4), 0.65f, existing, standing: false);
            target.y -= 0.025f;
            Vector3 faceTarget = Beyond.Plugin.World.SharedTraderHubSpace.Arrival - target; faceTarget.y = 0f;
            Quaternion face = Quaternion.LookRotation(faceTarget);
            if (existing == null)
            {
                if (ZNetScene.instance.GetPrefab("PT_RunicAnvil") == null)
                    throw new InvalidOperationException("The native private anvil prefab is unavailable.");
                existing = ZDOMan.instance.CreateNewZDO(target, "PT_RunicAnvil".GetStableHashCode());
                existing.Set("mellarel.beyond.pov6.island.service", PrivateAccessService);
                existing.Set("mellarel.beyond.pov6.island.schema", 1);
                existing.Set(AccessNonce, nonce);
                existing.Set("mellarel.beyond.pov6.island.phase", "initializing");
                existing.Type = ZDO.ObjectType.Default;
                // Match native anvil replication across a server and the joined client.
                existing.Distant = false;
                existing.SetPrefab("PT_RunicAnvil".GetStableHashCode());
                existing.SetRotation(face);
                existing.SetOwner(ZDOMan.GetSessionID());
                existing.Persistent = true;
                _privateAccessCandidates.Add(existing);
            }
            // Adopted or new, the station must pass every partial-identity check and sit at the
            // supported target before any final field is written.
            if (!CanFinishAccess(existing, anchor, nonce, world, actorUser, actorId, user, id)
                || !AccessPose(existing)
                || Vector3.Distance(existing.GetPosition(), target) > .08f
                || !SameAccessRotation(existing.GetRotation(), face))
                throw new InvalidOperationException("Private anvil access has unexpected identity, property or pose; no record was replaced.");
            // Identity, parent and stage fields are written before the anchor link and publish
            // flag.
            existing.Set(Key + "epoch", _epoch);
            existing.Set(AccessWorld, world);
            existing.Set(ParentUser, user); existing.Set(ParentId, (long)id);
            existing.Set(PrivateAccessAnchorKey, anchor.m_uid);
            existing.Set(Key + "identity.world", world);
            existing.Set(Key + "identity.user", actorUser);
            existing.Set(Key + "identity.id", (long)actorId);
            existing.Set(Key + "identity.schema", 1);
            existing.Set("pt.anvil.stage", MaximumAnvilStage);
            existing.Set(Key + "anvilRefinement", 1);
            existing.Set(Key + "phase", "ready");
            // Publish link only after property, nonce, pose and lifecycle are canonical.
            anchor.Set(PrivateAccessLinkKey, existing.m_uid);
            // The final binding check decides readiness, so a failing station stays unready even
            // after publishing.
            anchor.Set(AccessPublished, 1);
            _privateAccess = existing;
            _privateAccessReady = PrivateAnvilAccessBound(anchor, existing, _epoch);
            return _privateAccessReady;
        }

        /// <summary>
        /// The address must differ from the parent's and from every found actor's logical identity
        /// or raw ZDO id, including the anchor's native anvil link. The last check is delegated to
        /// Pov6IslandTransactions.
        /// </summary>
        private bool AccessAddressDistinct(long user, uint id, long parentUser, uint parentId)
        {
            if (user == parentUser && id == parentId) return false;
            foreach (var pair in _found)
            {
                if (pair.Key == PrivateAccessService) continue;
                ZDO actor = pair.Value;
                if (actor.GetLong(Key + "identity.user") == user
                    && actor.GetLong(Key + "identity.id") == id) return false;
                // Catch an untagged native prefab occupying the address.
                if (actor.m_uid.UserID == user && actor.m_uid.ID == id) return false;
            }
            ZDOID parent = _anchor.GetZDOID(Key + "anvil");
            if (parent != ZDOID.None && parent.UserID == user && parent.ID == id) return false;
            return Pov6IslandTransactions.PrivateAccessAddressDistinct(user, id);
        }

        /// <summary>
        /// Accepts a live station with the given nonce, no property and no obsolete mark. Its phase
        /// must be empty, initializing or ready, with stage and refinement at start or final
        /// values. Any stored epoch, world, parent and partial address must be absent or agree.
        /// </summary>
        private bool CanFinishAccess(
            ZDO actor, ZDO anchor, string nonce, long world, long user, uint id, long parentUser, uint parentId)
        {
            if (!actor.IsValid() || !actor.Persistent || ZDOMan.instance.GetZDO(actor.m_uid) != actor
                || actor.m_uid == anchor.m_uid || !IsPrivateAnvilAccess(actor)
                || actor.GetPrefab() != "PT_RunicAnvil".GetStableHashCode()
                || actor.GetInt(Key + "schema") != 1
                || actor.GetString(AccessNonce, "") != nonce || !PropertyFreeAccess(actor)
                || actor.GetInt(PrivateAccessObsoleteEpoch) != 0
                || actor.GetString(Key + "phase", "") is not ("" or "initializing" or "ready"))
                return false;
            // Stage may be 0, before refinement, or the top stage; anything between refuses.
            int stage = actor.GetInt("pt.anvil.stage", 0);
            if ((stage != 0 && stage != MaximumAnvilStage)
                || actor.GetInt(Key + "anvilRefinement", 0) is not (0 or 1)) return false;
            int storedEpoch = actor.GetInt(Key + "epoch", int.MinValue);
            long storedWorld = actor.GetLong(AccessWorld, 0L);
            if ((storedEpoch != int.MinValue && storedEpoch != _epoch)
                || (storedWorld != 0L && storedWorld != world)) return false;
            // Missing metadata is legacy/corrupt evidence; only an authenticated DIFFERENT parent may be rebound.
            if (!PrivateAnvilAccessPolicy.PartialParent(
                actor.GetLong(ParentUser), actor.GetLong(ParentId), parentUser, parentId)) return false;
            return PrivateAnvilAccessPolicy.PartialAddress(
                actor.GetInt(Key + "identity.schema"), actor.GetLong(Key + "identity.world"),
                actor.GetLong(Key + "identity.user"), actor.GetLong(Key + "identity.id"), world, user, id);
        }

        /// <summary>
        /// Recognizes an epoch-0 ready station whose canonical identity matches its nonce and
        /// world, and whose recorded parent is nonzero and differs from its own address.
        /// </summary>
        private static bool ObsoletePrivateAnvilAccessIdentity(ZDO actor)
        {
            ZNet znet = ZNet.instance; ZDOMan zdos = ZDOMan.instance;
            if (znet == null || zdos == null || !actor.IsValid() || !actor.Persistent
                || zdos.GetZDO(actor.m_uid) != actor || !IsPrivateAnvilAccess(actor)
                || actor.GetPrefab() != "PT_RunicAnvil".GetStableHashCode()
                || actor.GetInt(Key + "schema") != 1
                || actor.GetInt(Key + "epoch", int.MinValue) != 0
                || actor.GetString(Key + "phase", "") != "ready" || !AnvilRefined(actor)
                || !PropertyFreeAccess(actor)) return false;
            long world = znet.GetWorldUID();
            if (!PrivateAnvilAccessPolicy.Identity(actor.GetString(AccessNonce, ""), out long reservedUser,
                    out uint reservedId) || !Canonical(actor, world, 0, out long encodedUser, out uint encodedId)
                || encodedUser != reservedUser || encodedId != reservedId
                || actor.GetLong(AccessWorld) != world) return false;
            long parentUser = actor.GetLong(ParentUser), rawParentId = actor.GetLong(ParentId);
            return parentUser != 0L && rawParentId > 0L && rawParentId <= uint.MaxValue
                && (parentUser != encodedUser || rawParentId != (long)encodedId);
        }
        internal static void MarkObsoletePrivateAnvilAccess(ZDO actor)
        {
            // Only flush an existing install-binding marker following a completed reset, with server authority.
            if (ZNet.instance?.IsServer() != true || Pov6IslandTransactions.SelectedEpoch != 67 || !ObsoletePrivateAnvilAccessIdentity(actor)) return;
            // The mark is written once, only after a completed reset; any thrown error leaves the
            // record unmarked.
            if (actor.GetInt(PrivateAccessObsoleteEpoch) == 67) return;
            try { if (!Pov6IslandTransactions.ResetWasCompleted()) return; actor.Set(PrivateAccessObsoleteEpoch, 67); }
            catch (Exception) { }
        }
        /// <summary>
        /// Presentation treats a station as obsolete only when it is marked and still passes the
        /// identity test.
        /// </summary>
        internal static bool ObsoletePrivateAnvilAccessPresentation(ZDO actor)
            => actor.GetInt(PrivateAccessObsoleteEpoch) == 67 && ObsoletePrivateAnvilAccessIdentity(actor);

        internal static void EnsurePrivateAnvilAccessPresentation(Component component)
        {
            var view = component.GetComponent<ZNetView>();
            // Adds the presentation component once and refreshes it on every call for private
            // access stations.
            if (!IsPrivateAnvilAccess(view != null && view.IsValid() ? view.GetZDO() : null)) return;
            (component.GetComponent<PrivateAnvilAccessPresentation>()
                ?? component.gameObject.AddComponent<PrivateAnvilAccessPresentation>()).Refresh();
        }

        // A restarted/recovered server can find the original native anvil reference before the replacement
        // access point is complete. Its stable logical identity, metadata, stage, encounter and origin
        // prove it is the same station before its communal purchase store can sell.
        private ZDO NativePrivateAnvilPurchaseStation(out string reason)
        {
            // Uses the census snapshot rather than _anchor, so a restarted server can sell from
            // the proved native anvil before private access is bound. Each refusal sets its own
            // reason.
            reason = "Recovering the private anvil's saved station identity. Try again shortly.";
            if (!_privateCensusValid || _discoveryErrors.ContainsKey("anvil")
                || (!_ragnSearchComplete && _discoveryServices.Contains("anvil"))
                || ZNet.instance?.IsServer() != true || ZDOMan.instance == null
                || _privateAnchor == null || _privateAnvil == null) return null;
            ZDO anchor = _privateAnchor, station = _privateAnvil;
            long world = ZNet.instance.GetWorldUID();
            // Both records must be live, persistent and inside the hub, with schema 1, the
            // expected tag and prefab, and a canonical identity for this world and epoch.
            foreach (var identity in new[] { anchor, station })
            {
                string expected = ReferenceEquals(identity, anchor) ? Anchor : "anvil";
                if (!identity.IsValid() || !identity.Persistent || ZDOMan.instance.GetZDO(identity.m_uid) != identity
                    || !Beyond.Plugin.World.SharedTraderHubSpace.Contains(identity.GetPosition())
                    || identity.GetInt("mellarel.beyond.pov6.island.schema") != 1
                    || identity.GetString("mellarel.beyond.pov6.island.service", "") != expected
                    || (expected == Anchor
                        ? identity.GetPrefab() != "PoV_HallMapShop".GetStableHashCode()
                        : !Matches(identity, expected)))
                {
                    reason = "The private anvil's saved station metadata conflicts with this access point. Property is retained.";
                    return null;
                }
                long user = identity.GetLong("mellarel.beyond.pov6.island.identity.user", 0L);
                long id = identity.GetLong("mellarel.beyond.pov6.island.identity.id", 0L);
                if (!Pov6IslandIdentityRules.NativePrivateCanonical(
                    world, _epoch, identity.GetInt("mellarel.beyond.pov6.island.epoch"),
                    identity.GetInt("mellarel.beyond.pov6.island.identity.schema"),
                    identity.GetLong("mellarel.beyond.pov6.island.identity.world"), user, id))
                {
                    reason = "The private anvil's saved logical identity is incomplete or conflicts with this world. Property is retained.";
                    return null;
                }
            }
            // Anchor and station must differ by object, by ZDO id and by logical address.
            if (ReferenceEquals(anchor, station) || anchor.m_uid == station.m_uid
                || (anchor.GetLong("mellarel.beyond.pov6.island.identity.user", 0L)
                    == station.GetLong("mellarel.beyond.pov6.island.identity.user", 0L)
                    && anchor.GetLong("mellarel.beyond.pov6.island.identity.id", 0L)
                    == station.GetLong("mellarel.beyond.pov6.island.identity.id", 0L)))
            {
                reason = "The private anvil has conflicting saved station identities. Property is retained.";
                return null;
            }
            // The station must be the plain anvil, not a cache, not retired, ready and refined.
            if (station.GetPrefab() != "PT_RunicAnvil".GetStableHashCode()
                || station.GetBool("pt.anvil.cache", false)
                || station.GetBool("mellarel.beyond.pov6.island.retired")
                || station.GetString("mellarel.beyond.pov6.island.phase", "") != "ready"
                || !AnvilRefined(station))
            {
                reason = "Recovering the ready private anvil access point. Stored property is retained.";
                return null;
            }
            // Encounter id, levels and both origins must satisfy the native private encounter rule
            // for the anvil.
            Vector3 anchorOrigin = anchor.GetVec3("mellarel.beyond.pov6.island.origin", Vector3.zero);
            Vector3 stationOrigin = station.GetVec3("mellarel.beyond.pov6.island.origin", Vector3.zero);
            if (!Beyond.Plugin.World.SharedTraderHubSpace.Outdoor(anchorOrigin)
                || !Pov6IslandIdentityRules.NativePrivateEncounter(
                    world, _epoch, station.GetString("pt.enc.id", ""),
                    anchor.GetInt("mellarel.beyond.pov6.island.level", 0),
                    station.GetInt("pt.enc.lvl", 0), anchorOrigin.x, anchorOrigin.y, anchorOrigin.z,
                    stationOrigin.x, stationOrigin.y, stationOrigin.z, "anvil"))
            {
                reason = "The private anvil's saved encounter or origin conflicts with its anchor. Property is retained.";
                return null;
            }
            if (!Pov6IslandTransactions.PrivateAnvilIdentityEvidenceMatches(
                anchor, station, out reason)) return null;
            reason = "";
            return station;
        }
    }
}
