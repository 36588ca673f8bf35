/*
 * Runs a server-side state machine that finds, creates, links and maintains a fixed set of island
 * service records (ZDOs) around the shared trader hub, plus static helpers used by live game
 * objects. Each call to Step does one bounded unit of work. First it runs a nine-zone census, then
 * an optional 121-zone search for a displaced Ragn record. Next it selects, adopts or creates the
 * anchor record, whose per-service ZDOID fields link each service actor. After that it prepares or
 * maintains one service per call in round-robin order. Failures either pause the whole foundation
 * and reset it after five seconds, or set a per-service error with a two-second retry. Services
 * reported by identity binding are quarantined until the next rebind. Purchase-station lookups,
 * Owns, spill and recovery helpers, and the pose synchronizers all read the same anchor, census
 * snapshots and ZDO keys, so they depend on Step having completed the census.
 */
namespace Beyond.Plugin.Integration;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Beyond.Core;
using Beyond.Plugin.World;
using HarmonyLib;
using PassiveTree;
using PassiveTree.Encounters;
using PassiveTree.Encounters.HallMaps;
using PassiveTree.RunicCraft;
using UnityEngine;
using Random = System.Random;
using Store = PassiveTree.RunicCraft.Anvil.Store;

/// <summary>
/// One instance tracks the census, anchor and service progress for a single epoch. The spill flag,
/// the three callbacks and the index-aligned Services and Prefabs tables are static and shared by
/// every instance.
/// </summary>
internal sealed class Pov6IslandServices
{
    /// <summary>
    /// Prefix of every island ZDO key. The anchor stores the ZDOID of each service actor under Key
    /// plus the service name, for example Key + "anvil".
    /// </summary>
    internal const string Key = "mellarel.beyond.pov6.island.";
    /// <summary>
    /// Service tag carried by the anchor record itself. It is not in Services, so the census
    /// accepts it by name and Matches never accepts it.
    /// </summary>
    private const string Anchor = "anchor";
    private readonly int _epoch;
    /// <summary>
    /// Number of census zones scanned so far, from 0 to 9. A value of 9 means the 3x3 block of
    /// zones around the hub center has been read.
    /// </summary>
    private int _sector;
    /// <summary>
    /// Number of zones scanned by the displaced-Ragn search, from 0 to 121, covering an 11x11
    /// block. Binding treats 121 as proof that the search is complete.
    /// </summary>
    private int _ragnSector;
    /// <summary>
    /// Set when any PoV_Ragn prefab is seen without the "ragn" service tag. A finished search then
    /// refuses to create a replacement while such a record exists.
    /// </summary>
    private bool _unboundRagn;
    /// <summary>
    /// World UID captured on the first server Step. Zero means it has not been captured yet.
    /// </summary>
    private long _censusWorld;
    private bool _censusComplete;
    /// <summary>
    /// True only after all nine census zones were read without a rejection. The private
    /// purchase-station lookups refuse to work without it.
    /// </summary>
    private bool _privateCensusValid;
    /// <summary>
    /// Snapshots taken when the census completes. They let the purchase lookups work independently
    /// of _anchor, which is chosen later and cleared on every foundation reset.
    /// </summary>
    private ZDO _privateAnchor;
    private ZDO _privateAnvil;
    private ZDO _privateRuneChest;
    /// <summary>
    /// Both retry times are in Time.unscaledTime seconds: five seconds after a foundation error,
    /// five seconds after a binding result.
    /// </summary>
    private float _nextFoundationRetry;
    private float _nextBindingRetry;
    /// <summary>
    /// When true, the next Step after the Ragn search reruns BindIsland instead of activating a
    /// service.
    /// </summary>
    private bool _bindingRetryActive;
    private bool _ragnSearchComplete;
    /// <summary>
    /// Forces the Ragn search to scan every zone even when the census already found a Ragn inside
    /// the hub.
    /// </summary>
    private bool _forceRagnCensus;
    /// <summary>
    /// Selected anchor record. It stays null until Step picks the census anchor or creates one, and
    /// every service operation requires it.
    /// </summary>
    private ZDO _anchor;
    /// <summary>
    /// Next index into Services for the round-robin. It wraps modulo Services.Length.
    /// </summary>
    private int _activation;
    /// <summary>
    /// Cache for NativeLevelAt, refreshed at most once per second because that call runs the
    /// reflective Validate.
    /// </summary>
    private float _nextStoredLevel;
    private int _storedLevel;
    /// <summary>
    /// Static flag set by AllowSpill and cleared by FinishSpill or EndSpill. While it is set,
    /// relocation, refinement, Ragn recovery and ResetIdle all wait.
    /// </summary>
    private static bool _spilling;
    /// <summary>
    /// Hooks assigned from outside this class. A null OpenService makes a ready service show as
    /// unavailable, and a null PersonalPurchaseFloor yields -1, which denies the purchase.
    /// </summary>
    internal static Func<string, ZDO, bool> OpenService;
    internal static Func<long, ZDO, bool> AuthorizePeer;
    internal static Func<long, int> PersonalPurchaseFloor;
    internal ZDO CurrentAnvilPurchaseStation() =>
        CurrentAnvilPurchaseStation(out _);

    /// <summary>
    /// Tries the station recorded by the census first. It falls back to the selected anchor's anvil
    /// link only when the census has no usable anchor and anvil pair. Any exception from the
    /// identity checks returns null, leaving reason as the earlier steps set it.
    /// </summary>
    internal ZDO CurrentAnvilPurchaseStation(out string reason)
    {
        ZDO privateStation = NativePrivateAnvilPurchaseStation(out reason);
        if (privateStation != null) return privateStation;
        // If the census snapshot holds both records but they failed validation, the fallback is
        // refused so that the private path's reason is reported instead.
        if (_privateCensusValid && _privateAnchor != null && _privateAnvil != null) return null;
        if (_anchor is null) return null;
        // The fallback resolves the anvil through the anchor's stored ZDOID, not through the
        // census map.
        ZDO anvil = ZDOMan.instance.GetZDO(_anchor.GetZDOID(Key + "anvil"));
        // The fallback anvil must be the plain runic anvil prefab, not in cache form, refined to
        // the maximum stage, inside the hub, and accepted by Owns. Owns also requires the ready
        // phase and the anchor link.
        if (anvil is null || !Matches(anvil, "anvil") || !Owns(anvil) ||
            anvil.GetPrefab() != "PT_RunicAnvil".GetStableHashCode() ||
            anvil.GetBool("pt.anvil.cache") || !AnvilRefined(anvil) ||
            !SharedTraderHubSpace.Contains(anvil.GetPosition())) return null;
        try
        {
            // Both the anchor and the anvil must carry a canonical private identity for this world
            // and epoch before the transaction checks run.
            foreach (ZDO actor in new[] { _anchor, anvil })
            {
                if (!Pov6IslandIdentityRules.NativePrivateCanonical(
                    ZNet.instance.GetWorldUID(),
                    _epoch,
                    actor.GetInt("mellarel.beyond.pov6.island.epoch"),
                    actor.GetInt("mellarel.beyond.pov6.island.identity.schema"),
                    actor.GetLong("mellarel.beyond.pov6.island.identity.world"),
                    actor.GetLong("mellarel.beyond.pov6.island.identity.user"),
                    actor.GetLong("mellarel.beyond.pov6.island.identity.id"))) return null;
            }
            // CheckAnchor and CheckActor report failure by throwing; the catch below turns that
            // into a null station.
            Pov6IslandTransactions.CheckAnchor(_anchor);
            Pov6IslandTransactions.CheckActor(anvil);
            if (!Pov6IslandTransactions.PrivateAnvilIdentityEvidenceMatches(
                _anchor, anvil, out reason)) return null;
            // reason is cleared only on the success path, so callers can show it whenever null is
            // returned.
            reason = "";
            return anvil;
        }
        catch (Exception) { return null; }
    }
    /// <summary>
    /// Maps each service tag found by the census (plus the anchor) to its record. Duplicates are
    /// rejected while the census builds it.
    /// </summary>
    private readonly Dictionary<string, ZDO> _found = new(StringComparer.Ordinal);
    /// <summary>
    /// Parallel to Services by index. An entry becomes true only after PrepareService returns
    /// without throwing, and ApplyBindingErrors resets it to false for quarantined services.
    /// </summary>
    private readonly bool[] _prepared = new bool[Services.Length];
    private readonly float[] _retry = new float[Services.Length];
    /// <summary>
    /// Last error message per service. A message is logged only when it differs from the stored
    /// one, so repeated failures do not flood the log.
    /// </summary>
    private readonly Dictionary<string, string> _serviceErrors = new(StringComparer.Ordinal);
    /// <summary>
    /// Services that BindIsland reported. The round-robin skips them and Owns rejects their actors
    /// until a rebind leaves them out of the error set.
    /// </summary>
    private readonly HashSet<string> _bindingQuarantine = new(StringComparer.Ordinal);
    private string _foundationError = "", _lastFoundationWarning = "";
    /// <summary>
    /// Cache for Owns. An entry stays valid only while the same record and anchor objects are still
    /// at the DataRevision values recorded here and the world UID is unchanged; any write to either
    /// record invalidates it.
    /// </summary>
    private readonly Dictionary<ZDOID, (ZDO Record, uint RecordRevision, ZDO Anchor, uint AnchorRevision, long WorldUid)>
        _verified = new();

    /// <summary>
    /// Only epochs accepted by Pov6IslandIdentityRules.KnownEpoch can be tracked; any other value
    /// throws.
    /// </summary>
    internal Pov6IslandServices(int epoch)
    {
        if (!Pov6IslandIdentityRules.KnownEpoch(epoch)) throw new ArgumentOutOfRangeException(nameof(epoch));
        _epoch = epoch;
    }

    /// <summary>
    /// Fully ready means no foundation error, no service error, and every entry of _prepared set.
    /// </summary>
    internal bool Ready => _foundationError.Length == 0 && _serviceErrors.Count == 0 && _prepared.All(static value => value);
    /// <summary>
    /// True as soon as one customer-facing service works. Sigrid, the keeper and the rune chest are
    /// excluded, leaving Ragn, Hallvard and the anvil as candidates.
    /// </summary>
    internal bool AnyReady
    {
        get
        {
            if (_foundationError.Length != 0 || _anchor is null) return false;
            for (int index = 0; index < Services.Length; index++)
            {
                string service = Services[index];
                // A service counts only if it is prepared, error-free, not quarantined, found by
                // the census, matching its prefab, not retired, in the ready phase, and still
                // linked from the anchor.
                if (!_prepared[index] || service is "sigrid" or "keeper" or "runechest" || _serviceErrors.ContainsKey(service) ||
                    _bindingQuarantine.Contains(service) ||
                    !_found.TryGetValue(service, out ZDO actor) || !Matches(actor, service) || Retired(actor) ||
                    actor.GetString("mellarel.beyond.pov6.island.phase") != "ready" ||
                    _anchor.GetZDOID(Key + service) != actor.m_uid) continue;
                return true;
            }
            return false;
        }
    }
    /// <summary>
    /// A foundation error hides the per-service errors, since the services cannot run without a
    /// foundation.
    /// </summary>
    internal string Error => _foundationError.Length > 0
        ? _foundationError
        : string.Join("; ", _serviceErrors.Select(pair => pair.Key + ": " + pair.Value));
    internal string DiagnosticStatus
    {
        get
        {
            bool foundRagn = _found.TryGetValue("ragn", out ZDO ragn);
            string ragnPhase = foundRagn ? ragn.GetString("mellarel.beyond.pov6.island.phase") : "absent";
            // Any phase outside the three known values is shown as "unsupported" rather than
            // echoing stored text.
            if (foundRagn && ragnPhase != "ready" && ragnPhase != "waiting" && ragnPhase != "initializing")
                ragnPhase = "unsupported";
            // "loaded" reports whether a live scene instance exists for the record, which can
            // differ from whether the record is saved.
            bool ragnLoaded = foundRagn && ZNetScene.instance != null &&
                ZNetScene.instance.FindInstance(ragn.m_uid) != null;
            // The census and Ragn counters are shown against their totals of 9 and 121, so a
            // stalled scan shows which zone it reached.
            return "Island records: census=" + _sector + "/9; displaced Ragn census=" +
                _ragnSector + "/121; anchor=" + (_anchor != null ? "selected for validation" :
                _found.ContainsKey(Anchor) ? "found, not selected" : "absent") + "; services=" +
                _prepared.Count(static value => value) + "/" + Services.Length + "; Ragn record=" +
                foundRagn + "; loaded=" + ragnLoaded + "; phase=" + ragnPhase +
                (foundRagn ? "; position=" + ragn.GetPosition().ToString("F1") +
                    "; inside refuge=" + SharedTraderHubSpace.Contains(ragn.GetPosition()) : "") +
                "; unbound native Ragn=" + _unboundRagn +
                (Error.Length == 0 ? "" : "; error=" + Error);
        }
    }
    internal static bool RecoveryBlocksCleanup(out string reason)
    {
        // Cleanup is blocked exactly while a spill started by AllowSpill has not yet been finished
        // or ended.
        reason = _spilling ? "The communal anvil is moving recovered property. Cleanup waits for it to finish." : "";
        return _spilling;
    }

    /// <summary>
    /// Returns true when it took over the interaction for an island anvil that is in cache form,
    /// even when local recovery is not allowed. It returns false for every other container, leaving
    /// it to other handling.
    /// </summary>
    internal static bool RecoverCache(Container container)
    {
        Player player = Player.m_localPlayer;
        ZNetView view = container.GetComponent<ZNetView>();
        if (player == null || view == null || !view.IsValid() || Service(container) != "anvil" ||
            !Anvil.IsCache(container)) return false;
        ZDO anvil = view.GetZDO();
        if (!Pov6IslandTransactions.LocalRecoveryAllowed(anvil)) return true;
        Pov6IslandTransactions.RequestRecovery(anvil);
        return true;
    }

    /// <summary>
    /// Allows a spill only for the player recorded in recoverBy, before the recoverUntil time, with
    /// an undamaged store whose rows can all be turned back into items.
    /// </summary>
    internal static bool AllowSpill(Container container)
    {
        ZNetView view = container.GetComponent<ZNetView>();
        Player player = Player.m_localPlayer;
        if (view == null || !view.IsValid() || player == null) return false;
        ZDO anvil = view.GetZDO();
        // recoverUntil is stored as ZNet time in ticks, so an expired window fails this
        // comparison.
        if (anvil.GetLong("mellarel.beyond.pov6.island.recoverBy") != player.GetPlayerID() ||
            anvil.GetLong("mellarel.beyond.pov6.island.recoverUntil") < ZNet.instance.GetTime().Ticks ||
            !Pov6IslandTransactions.LocalRecoveryAllowed(anvil)) return false;
        Store store = container.GetComponent<Store>();
        if (store == null) return false;
        Dictionary<string, long> read = store.Read();
        // Negative counts, positive counts whose sample has no drop prefab, and inventory items
        // without a prefab or with an empty stack all refuse the spill before any item moves.
        if (store.Damaged || read.Any(row => row.Value < 0 || row.Value > 0 && Anvil.Sample(row.Key)?.m_dropPrefab == null) ||
            container.GetInventory().GetAllItems().Any(
                item => item.m_dropPrefab == null || item.m_stack < 1)) return false;
        // Setting the flag commits the caller to calling FinishSpill or EndSpill, because
        // relocation and rebuilds wait on it.
        _spilling = true;
        return true;
    }

    internal static void FinishSpill(Container container, ref int remaining)
    {
        // The flag is cleared before any check, so every later return still releases the spill
        // lock.
        if (!_spilling) return;
        _spilling = false;
        if (remaining != 0) return;
        Store store = container.GetComponent<Store>();
        Dictionary<string, long> read = store?.Read();
        // A missing or damaged store, any nonzero row or any item left in the inventory means the
        // cache still holds property, so it stays in cache form.
        if (store == null || store.Damaged || read is null || read.Any(row => row.Value != 0) ||
            container.GetInventory().NrOfItems() != 0) remaining = 1;
        else
        {
            // With everything moved out, the record is turned back into the plain runic anvil. The
            // recovery owner and window are cleared, and the live object is renamed to match the
            // prefab.
            ZDO anvil = container.GetComponent<ZNetView>().GetZDO();
            anvil.Set("pt.anvil.cache", false);
            anvil.SetPrefab("PT_RunicAnvil".GetStableHashCode());
            anvil.Set("mellarel.beyond.pov6.island.recoverBy", 0L);
            anvil.Set("mellarel.beyond.pov6.island.recoverUntil", 0L);
            container.gameObject.name = "PT_RunicAnvil";
            remaining = 1;
        }
    }

    /// <summary>
    /// Releases the spill lock without converting the anvil, for paths that abandon a spill.
    /// </summary>
    internal static void EndSpill() => _spilling = false;

    /// <summary>
    /// Returns the higher of the location's level and the world reach level; for example a place
    /// level of 12 with a reach level of 20 gives 20. Contract checks and an invalid origin throw
    /// instead.
    /// </summary>
    internal static int NativeLevelAt(Vector3 outdoorOrigin)
    {
        Validate();
        if (!SharedTraderHubSpace.Outdoor(outdoorOrigin))
            throw new InvalidOperationException("Native island stock needs a valid outdoor origin.");
        return Mathf.Max(EncounterWorld.PlaceLevel(outdoorOrigin), WorldReach.Level);
    }

    /// <summary>
    /// An actor belongs to this island only if its epoch matches, it is not quarantined or retired,
    /// its phase is ready, and the anchor links to exactly this ZDOID. The costly transaction
    /// checks are skipped while the _verified entry is current.
    /// </summary>
    internal bool Owns(ZDO actor)
    {
        if (_foundationError.Length != 0 || _anchor is null || actor is null ||
            actor.GetInt("mellarel.beyond.pov6.island.epoch") != _epoch)
            return false;
        string service = actor.GetString("mellarel.beyond.pov6.island.service");
        if (_bindingQuarantine.Contains(service) || !Matches(actor, service) || Retired(actor) ||
            actor.GetString("mellarel.beyond.pov6.island.phase") != "ready" ||
            _anchor.GetZDOID(Key + service) != actor.m_uid)
            return false;
        long world = ZNet.instance.GetWorldUID();
        // A cache hit needs the same object references and unchanged data revisions for both
        // records. Any write to the actor or the anchor therefore forces a full recheck.
        if (_verified.TryGetValue(actor.m_uid, out var cached) &&
            ReferenceEquals(cached.Record, actor) && ReferenceEquals(cached.Anchor, _anchor) &&
            cached.RecordRevision == actor.DataRevision &&
            cached.AnchorRevision == _anchor.DataRevision && cached.WorldUid == world)
            return true;
        try
        {
            Pov6IslandTransactions.CheckAnchor(_anchor);
            Pov6IslandTransactions.CheckActor(actor);
            // Only a record whose CheckAnchor and CheckActor calls did not throw is cached.
            // Throwing checks return false through the catch.
            _verified[actor.m_uid] = (actor, actor.DataRevision, _anchor, _anchor.DataRevision, world);
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Verifies by reflection that the native members this class calls still have the expected
    /// signatures. A mismatch throws, which Step turns into a paused foundation.
    /// </summary>
    internal static void Validate()
    {
        Pov6Compatibility.Require("Beyond island services");
        Pov6Compatibility.StaticMethod(typeof(Sigrid), "RollStock", typeof(void),
            typeof(ZDO), typeof(Vector3), typeof(int), typeof(string), typeof(Random));
        Pov6Compatibility.StaticMethod(typeof(Wanderer), "Roll", typeof(List<ItemDrop.ItemData>),
            typeof(int), typeof(Vector3), typeof(string), typeof(Random));
        // Sigrid's grounding field may be either bool or int; Ground writes a value of matching
        // type.
        SigridGrounding();
        Field(typeof(Wanderer), "grounded", typeof(float));
        Pov6Compatibility.StaticMethod(typeof(EncounterWorld), nameof(EncounterWorld.PlaceLevel), typeof(int), typeof(Vector3));
        Pov6Compatibility.StaticMethod(typeof(EncounterWorld), nameof(EncounterWorld.BiomeAt), typeof(Heightmap.Biome), typeof(Vector3));
        Pov6Compatibility.StaticMethod(typeof(WorldReach), "get_Level", typeof(int));
        Pov6Compatibility.StaticMethod(typeof(BiomeLevels), nameof(BiomeLevels.BiomeAt), typeof(Heightmap.Biome), typeof(int));
        Pov6Compatibility.StaticMethod(typeof(BiomeLevels), nameof(BiomeLevels.Of), typeof(int), typeof(Heightmap.Biome));
        ValidateRefinements();
    }

    /// <summary>
    /// Purchase authority fails closed: every personal floor is either known exactly
    /// or the offer is withheld.
    /// </summary>
    internal static bool PersonalPurchaseStageAllowed(long peer, int nativeLevel,
        Heightmap.Biome nativeBiome, out string reason)
    {
        // The denial reason is set first and cleared only on the success path.
        reason = L.Wire("This offer exceeds this character's defeated bosses or completed Beyond floors.");
        // A missing callback yields -1, which is denied. Only floors from 0 to 20 are accepted,
        // and the floor's biome name must parse as a Heightmap.Biome.
        int floor = PersonalPurchaseFloor?.Invoke(peer) ?? -1;
        if (floor is < 0 or > 20 || nativeLevel < 1 ||
            !Enum.TryParse(FloorCatalog.Biome(floor), out Heightmap.Biome floorBiome))
            return false;
        // For example, a floor rank of 3 with a level rank of 2 and a biome rank of 3 is allowed,
        // while a biome rank of 4 is denied.
        int floorRank = BiomeLevels.Of(floorBiome);
        int levelRank = BiomeLevels.Of(BiomeLevels.BiomeAt(nativeLevel));
        int actualRank = BiomeLevels.Of(nativeBiome);
        // All three ranks must be known and within the purchaser's personal floor.
        if (floorRank < 1 || actualRank < 1 || levelRank < 1 || actualRank > floorRank || levelRank > floorRank)
            return false;
        reason = "";
        return true;
    }

    /// <summary>
    /// Runs only on the server. Each call performs at most one census zone, one Ragn zone, one
    /// anchor step, one rebind or one service activation, so a full setup needs many calls.
    /// </summary>
    internal void Step(Transform support, Vector3 outdoorOrigin, int level)
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
        long world = ZNet.instance.GetWorldUID();
        if (_censusWorld == 0) _censusWorld = world;
        // While the world UID differs from the captured one, or another epoch is selected, each
        // call re-marks the census as invalid and returns.
        if (_censusWorld != world || Pov6IslandTransactions.SelectedEpoch != _epoch)
        {
            _privateCensusValid = false; _censusComplete = false; Array.Clear(_prepared, 0, _prepared.Length);
            _foundationError = "The island world or epoch changed; a new service census is required."; return;
        }
        if (_foundationError.Length != 0)
        {
            // After a foundation error, nothing runs until the retry time. Then all census,
            // binding and preparation state is wiped and the census restarts from zone 0.
            if (Time.unscaledTime < _nextFoundationRetry) return;
            _foundationError = ""; _anchor = null; _sector = 0; _ragnSector = 0; _unboundRagn = false;
            _censusComplete = false; _found.Clear(); _verified.Clear(); _serviceErrors.Clear();
            _bindingQuarantine.Clear(); _bindingRetryActive = _ragnSearchComplete = _forceRagnCensus = false;
            _nextBindingRetry = 0f;
            Array.Clear(_prepared, 0, _prepared.Length);
            Array.Clear(_retry, 0, _retry.Length);
        }
        try
        {
            Validate();
            // The caller's level must lie in 1..1000 and its origin must be outdoors; otherwise
            // the whole foundation pauses.
            if (level is < 1 or > 1000 || !SharedTraderHubSpace.Outdoor(outdoorOrigin))
                throw new InvalidOperationException("Island stock needs an authenticated outdoor origin and native level.");
            if (_sector < 9)
            {
                Vector2s center = ZoneSystem.GetZone(SharedTraderHubSpace.Center);
                // Maps the census index to a zone around the hub center. For _sector 0 the offset
                // is (-1,-1), for 4 it is the center (0,0), and for 5 it is (+1,0).
                Vector2s sectorZone = new((short)(center.x + _sector % 3 - 1),
                    (short)(center.y + _sector / 3 - 1));
                List<ZDO> sector = new();
                ZDOMan.instance.FindSectorObjects(sectorZone, new SimulationDistance(0, 0, false), sector);
                // The counter advances before candidates are checked. A rejection throws into the
                // foundation reset, which restarts the census at zone 0.
                _sector++;
                foreach (ZDO candidate in sector)
                {
                    string candidateService = candidate.GetString("mellarel.beyond.pov6.island.service");
                    if (candidate.GetPrefab() == "PoV_Ragn".GetStableHashCode() && candidateService != "ragn")
                        _unboundRagn = true;
                    // Records without an island service tag are ignored after the unbound-Ragn
                    // check.
                    if (candidateService.Length == 0) continue;
                    string rejection = null;
                    // The checks run in order: known name, schema 1, current epoch, inside the hub
                    // (Ragn is exempt because it may be displaced), and no duplicate name. The
                    // first failure aborts the whole census without changing any record.
                    if (candidateService != Anchor && Array.IndexOf(Services, candidateService) < 0)
                        rejection = "Island service name is unsupported";
                    else if (candidate.GetInt("mellarel.beyond.pov6.island.schema") != 1)
                        rejection = "Island service schema is unsupported";
                    else if (candidate.GetInt("mellarel.beyond.pov6.island.epoch") != _epoch)
                        rejection = "Island service epoch differs from the current world";
                    else if (!SharedTraderHubSpace.Contains(candidate.GetPosition()) && candidateService != "ragn")
                        rejection = "Island service position is outside the Beyond island";
                    else if (_found.ContainsKey(candidateService))
                        rejection = "Island service identity is duplicated";
                    if (rejection != null)
                    {
                        _privateCensusValid = false;
                        throw new InvalidOperationException(rejection + "; world records retained.");
                    }
                    _found.Add(candidateService, candidate);
                }
                // Once all nine zones are read, the anchor, anvil and rune chest are snapshotted
                // for the private purchase lookups, and the census is marked valid.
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
            // Marks an anchor whose setup has to be resumed or adopted. This applies only with no
            // anchor selected, epoch 67, an anchor found by the census, and either adoption
            // already started or no stored birth record.
            bool restoreIncompleteAnchor = _anchor is null && _epoch == 67 &&
                _found.ContainsKey(Anchor) && (Pov6IslandTransactions.AdoptionStarted ||
                    Pov6IslandTransactions.AnchorBirthStoreAbsent());
            // Five seconds after a binding left services quarantined, the Ragn search is rerun
            // from zone 0 and then BindIsland is called again.
            if (_anchor != null && _bindingQuarantine.Count != 0 && !_bindingRetryActive && Time.unscaledTime >= _nextBindingRetry)
            {
                _bindingRetryActive = true;
                _ragnSearchComplete = _forceRagnCensus = false;
                _ragnSector = 0;
            }
            if (!_ragnSearchComplete)
            {
                // At the start of a search, an earlier-found Ragn may still require a full search,
                // according to the transaction state.
                if (_ragnSector == 0 && _found.TryGetValue("ragn", out ZDO earlierRagn))
                    _forceRagnCensus = Pov6IslandTransactions.RestoredRagnCensusNeeded(earlierRagn);
                // SearchDisplacedRagn returns true after scanning a zone, so this Step ends there
                // and the search resumes on the next call.
                if (SearchDisplacedRagn(restoreIncompleteAnchor || _forceRagnCensus)) return;
                _ragnSearchComplete = true;
            }
            // Self-throttled to once every two seconds; it keeps the census rune chest presented
            // and verified while other work continues.
            RetireLegacyRuneChestPresentation();
            if (_anchor is null)
            {
                if (_found.TryGetValue(Anchor, out ZDO anchor))
                {
                    _anchor = anchor;
                    if (_anchor.GetPrefab() != "PoV_HallMapShop".GetStableHashCode())
                        throw new InvalidOperationException("Island service anchor has an unsupported native identity.");
                    // Adoption runs when it already started or other island records exist. If it
                    // declines, the anchor is dropped so the next Step tries again. Otherwise an
                    // anchor with no other records resumes its birth transaction.
                    if (restoreIncompleteAnchor)
                    {
                        if (Pov6IslandTransactions.AdoptionStarted || _found.Count > 1)
                        {
                            if (!Pov6IslandTransactions.AdoptNativeIsland(
                                _anchor, _found, _censusComplete && _ragnSector >= 121, _unboundRagn))
                            { _anchor = null; return; }
                        }
                        else Pov6IslandTransactions.ResumeAnchorBirth(
                            _anchor, _found.Count, _censusComplete && _ragnSector >= 121, _unboundRagn);
                    }
                    // Binding reports per-service problems as a map that becomes the quarantine.
                    // The callback lets it create a missing Ragn, and the last argument says
                    // whether all 121 zones were searched.
                    ApplyBindingErrors(Pov6IslandTransactions.BindIsland(_anchor, _found,
                        () => RestoreMissingRagn(support), _ragnSector >= 121));
                }
                else
                {
                    // A fresh anchor is created only when the census found no island records at
                    // all; creating one beside existing records would orphan them.
                    if (_found.Count != 0)
                        throw new InvalidOperationException("Island service anchor is missing; original records retained.");
                    Pov6IslandTransactions.RefuseLostAnchor();
                    Pov6IslandTransactions.ValidateAnchorBirthPaths();
                    // The new anchor is placed two units below the hub center and stores the
                    // caller's origin and level, which every service later copies.
                    _anchor = Create("PoV_HallMapShop", SharedTraderHubSpace.Center - Vector3.up * 2f, Quaternion.identity, Anchor);
                    _anchor.Set("mellarel.beyond.pov6.island.origin", outdoorOrigin);
                    _anchor.Set("mellarel.beyond.pov6.island.level", level);
                    Pov6IslandTransactions.RecordAnchor(_anchor);
                }
                if (_anchor.GetPrefab() != "PoV_HallMapShop".GetStableHashCode())
                    throw new InvalidOperationException("Island service anchor has an unsupported native identity.");
                Pov6IslandTransactions.CheckAnchor(_anchor);
                // The selected or created anchor becomes the private snapshot too. The method
                // returns so that services start on the next call.
                _privateAnchor = _anchor;
                return;
            }
            // A rebind takes the whole Step and clears the flag even if services remain
            // quarantined. ApplyBindingErrors schedules the next attempt.
            if (_bindingRetryActive)
            {
                ApplyBindingErrors(Pov6IslandTransactions.BindIsland(
                    _anchor, _found, () => RestoreMissingRagn(support), _ragnSector >= 121));
                _bindingRetryActive = false;
                return;
            }
            int index = _activation;
            // The index advances even when the chosen service is skipped. With six services, index
            // 5 is followed by 0.
            _activation = (_activation + 1) % Services.Length;
            if (_bindingQuarantine.Contains(Services[index]) || Time.unscaledTime < _retry[index]) return;
            try
            {
                // _prepared is set only if PrepareService returns. A throw leaves it false, so the
                // next turn prepares the service again instead of maintaining it.
                if (_prepared[index]) MaintainService(index, support);
                else { PrepareService(index, support); _prepared[index] = true; }
                _serviceErrors.Remove(Services[index]);
            }
            catch (Exception error)
            {
                // A service failure is logged once per distinct message and retried after two
                // seconds, while the other services keep their turns.
                string reason = error.GetBaseException().Message;
                if (!_serviceErrors.TryGetValue(Services[index], out string previous) || previous != reason)
                    Debug.LogWarning("Beyond island " + Services[index] + " preparation waits; other services continue: " + reason);
                _serviceErrors[Services[index]] = reason;
                _retry[index] = Time.unscaledTime + 2f;
            }
        }
        catch (Exception error)
        {
            // A failure after the census completed keeps the census snapshot valid. Only failures
            // during the census invalidate the private purchase lookups.
            if (!_censusComplete) _privateCensusValid = false;
            _foundationError = error.GetBaseException().Message;
            _nextFoundationRetry = Time.unscaledTime + 5f;
            if (_lastFoundationWarning != _foundationError)
            {
                _lastFoundationWarning = _foundationError;
                Debug.LogWarning("Beyond island identity preparation paused; retrying in bounded steps, native records retained: " + _foundationError);
            }
        }
    }
    /// <summary>
    /// Rejects a malformed binding result: null, more entries than services, an unknown service
    /// name or an empty message. The rejection throws into the foundation error.
    /// </summary>
    private void ApplyBindingErrors(IReadOnlyDictionary<string, string> errors)
    {
        if (errors is null || errors.Count > Services.Length ||
            errors.Any(pair => Array.IndexOf(Services, pair.Key) < 0 || string.IsNullOrEmpty(pair.Value)))
            throw new InvalidOperationException("Island binding returned an unsupported service result.");
        // Services that leave quarantine lose their binding error. Services still quarantined keep
        // theirs until the loop below replaces it.
        foreach (string service in _bindingQuarantine)
            if (!errors.ContainsKey(service)) _serviceErrors.Remove(service);
        _bindingQuarantine.Clear();
        foreach (KeyValuePair<string, string> entry in errors)
        {
            int index = Array.IndexOf(Services, entry.Key);
            // Each reported service is unprepared and its Owns cache entry is dropped, so it is
            // prepared and verified again after a successful rebind.
            _bindingQuarantine.Add(entry.Key);
            _prepared[index] = false;
            if (_found.TryGetValue(entry.Key, out ZDO actor)) _verified.Remove(actor.m_uid);
            if (!_serviceErrors.TryGetValue(entry.Key, out string previous) || previous != entry.Value)
                Debug.LogWarning("Beyond island " + entry.Key +
                    " identity binding waits; other services continue: " + entry.Value);
            _serviceErrors[entry.Key] = entry.Value;
        }
        _nextBindingRetry = Time.unscaledTime + 5f;
    }
    private void MaintainService(int index, Transform support)
    {
        // Maintenance resolves the actor through the anchor link; the resulting record may be
        // null, and each branch handles that.
        ZDO anchor = _anchor ?? throw new InvalidOperationException("Island service anchor is not ready.");
        // A retiring service that the census never found has nothing to maintain.
        if (RetiringService(Services[index]) && !_found.ContainsKey(Services[index])) return;
        ZDO waiting = ZDOMan.instance.GetZDO(anchor.GetZDOID(Key + Services[index]));
        if (Services[index] == "sigrid")
        {
            RetireSigrid(waiting);
            return;
        }
        if (Services[index] == "keeper")
        {
            RetireKeeper(waiting);
            return;
        }
        if (Services[index] == "anvil")
        {
            RefineAnvil(support, waiting);
            return;
        }
        if (Services[index] == "runechest")
        {
            RetireLegacyRuneChestPresentation();
            return;
        }
        if (Services[index] == "ragn")
        {
            // RecoverRagnPose returns false only when Ragn is missing or already inside the hub.
            // Only then is the layout relocation attempted, after which control falls through to
            // activation of a waiting record.
            if (RecoverRagnPose(support, waiting)) return;
            RelocateLayoutService(support, waiting, index);
        }
        // When Hallvard was just seated, that is the whole step for this turn.
        if (Services[index] == "hallvard" && SeatHallvard(support, waiting)) return;
        // Only records parked in the waiting phase by PrepareService are activated below.
        if (waiting is null || waiting.GetString("mellarel.beyond.pov6.island.phase") != "waiting") return;
        Vector3 origin = anchor.GetVec3("mellarel.beyond.pov6.island.origin", Vector3.zero);
        if (Time.unscaledTime >= _nextStoredLevel) { _storedLevel = NativeLevelAt(origin); _nextStoredLevel = Time.unscaledTime + 1f; }
        int level = _storedLevel;
        // Activation waits until the service becomes eligible at the current level and the
        // anchor's origin.
        if (!Eligible(Services[index], level, origin)) return;
        // Inside the factory closure the phase becomes initializing before stock is written, and
        // ready only after Initialize returns.
        Pov6IslandTransactions.ActivateFactory(waiting, () =>
        {
            waiting.Set("mellarel.beyond.pov6.island.phase", "initializing");
            waiting.Set("pt.enc.lvl", level);
            Initialize(waiting, Services[index], level, origin, waiting.GetString("pt.enc.id"));
            waiting.Set("mellarel.beyond.pov6.island.phase", "ready");
        });
    }
    /// <summary>
    /// Creates a service record when the anchor has no link for it, and otherwise checks the linked
    /// record. It never replaces a linked record that is missing or unsuitable; it throws instead.
    /// </summary>
    private void PrepareService(int index, Transform support)
    {
        ZDO anchor = _anchor ?? throw new InvalidOperationException("Island service anchor is not ready.");
        string service = Services[index];
        // The rune chest is never created here; it is only presented if the census found one.
        if (service == "runechest")
        {
            RetireLegacyRuneChestPresentation();
            return;
        }
        ZDOID uid = anchor.GetZDOID(Key + service);
        if (uid != ZDOID.None)
        {
            // A retiring service that is linked but missing must be confirmed as missing through
            // the transactions instead of being recreated.
            if (RetiringService(service) && !_found.ContainsKey(service))
            {
                Pov6IslandTransactions.RequireMissingRetiredService(service);
                return;
            }
            ZDO existing = ZDOMan.instance.GetZDO(uid);
            if (existing is null && RetiringService(service))
            {
                Pov6IslandTransactions.RequireMissingRetiredService(service);
                return;
            }
            // A linked record must match its prefab and be ready or waiting; anything else needs
            // recovery and throws.
            if (existing is null || !Matches(existing, service) ||
                existing.GetString("mellarel.beyond.pov6.island.phase") is not ("ready" or "waiting"))
                throw new InvalidOperationException("Island " + service + " property or factory evidence needs recovery; no replacement was made.");
            Pov6IslandTransactions.CheckActor(existing);
            return;
        }
        // A census record without an anchor link throws, so a second record is not created beside
        // it.
        if (_found.ContainsKey(service)) throw new InvalidOperationException("Island " + service + " has no matching anchor reference; original retained.");
        if (RetiringService(service)) return;
        // Ragn gets a wider footprint radius. The anvil skips the standing clearance and sits
        // 0.025 lower, matching the relocation and refinement paths.
        bool standing = service != "anvil";
        Vector3 position = Supported(support, SharedTraderHubSpace.Service(index),
            service == "ragn" ? 1.4f : 0.65f, standing: standing);
        if (service == "anvil") position.y -= 0.025f;
        // Every service faces the hub arrival point horizontally; the y component is zeroed so the
        // actor does not tilt.
        Vector3 front = SharedTraderHubSpace.Arrival - position; front.y = 0;
        ZDO record = Create(Prefabs[index], position, Quaternion.LookRotation(front), service);
        // The anchor link is written before the stock, so a failure later in this method leaves a
        // linked record that the next preparation sees.
        anchor.Set(Key + service, record.m_uid); _found.Add(service, record);
        record.Set("mellarel.beyond.pov6.island.phase", "initializing");
        int level = anchor.GetInt("mellarel.beyond.pov6.island.level");
        Vector3 origin = anchor.GetVec3("mellarel.beyond.pov6.island.origin", Vector3.zero);
        // Deterministic event id. With world UID 123 and epoch 0, the anvil gets
        // "beyond-island:123:anvil"; with any other epoch it gets "beyond-island:123:pov67:anvil".
        string id = "beyond-island:" + ZNet.instance.GetWorldUID().ToString(CultureInfo.InvariantCulture) +
            (_epoch == 0 ? ":" : ":pov67:") + service;
        record.Set("pt.enc.id", id);
        record.Set("pt.enc.lvl", level);
        record.Set("pt.enc.state", 0);
        record.Set("mellarel.beyond.pov6.island.origin", origin);
        record.Set("mellarel.beyond.pov6.island.biome", EncounterWorld.BiomeAt(origin).ToString());
        // A service that is not yet eligible is frozen in the waiting phase, and MaintainService
        // activates it later.
        if (!Eligible(service, level, origin))
        {
            record.Set("mellarel.beyond.pov6.island.phase", "waiting");
            Pov6IslandTransactions.FreezeActor(record);
            return;
        }
        Pov6IslandTransactions.StartFactory(record);
        Initialize(record, service, level, origin, id);
        record.Set("mellarel.beyond.pov6.island.phase", "ready");
        Pov6IslandTransactions.FreezeActor(record);
    }
    /// <summary>
    /// Creates a persistent, non-distant record owned by this session and tagged with schema 1, the
    /// service name and the epoch. It throws if the prefab is not registered.
    /// </summary>
    private ZDO Create(string prefab, Vector3 at, Quaternion rotation, string service)
    {
        if (ZNetScene.instance.GetPrefab(prefab) == null) throw new InvalidOperationException("Native island prefab is unavailable: " + prefab);
        int hash = prefab.GetStableHashCode();
        ZDO record = ZDOMan.instance.CreateNewZDO(at, hash);
        record.Persistent = true;
        record.Type = ZDO.ObjectType.Default;
        record.Distant = false;
        record.SetPrefab(hash);
        record.SetRotation(rotation);
        record.SetOwner(ZDOMan.GetSessionID());
        record.Set("mellarel.beyond.pov6.island.schema", 1);
        record.Set("mellarel.beyond.pov6.island.service", service);
        record.Set("mellarel.beyond.pov6.island.epoch", _epoch);
        return record;
    }
    private static void Initialize(ZDO record, string service, int level, Vector3 origin, string eventId)
    {
        // The generator is seeded from the event id, so the same world, epoch and service
        // reproduce the same rolls.
        Random random = new(eventId.GetStableHashCode());
        if (service == "anvil")
        {
            // Setting the maximum stage and refinement flag 1 is exactly what AnvilRefined checks.
            record.Set("pt.anvil.stage", MaximumAnvilStage);
            record.Set("mellarel.beyond.pov6.island.anvilRefinement", 1);
            return;
        }
        if (service == "keeper")
        {
            List<ItemDrop.ItemData> line = (List<ItemDrop.ItemData>)Pov6Compatibility.StaticMethod(typeof(Wanderer), "Roll",
                    typeof(List<ItemDrop.ItemData>), typeof(int), typeof(Vector3), typeof(string), typeof(Random))
                .Invoke(null, new object[] { level, origin, eventId, random });
            // The keeper needs exactly six non-null gifts. They are saved as a six-by-one
            // inventory, Base64-encoded into the record.
            if (line is null || line.Count != 6 || line.Exists(item => item is null))
                throw new InvalidOperationException("Keeper has fewer than six native eligible gifts; no new encounter was substituted.");
            Inventory inventory = new("beyond-island-keeper", null, 6, 1);
            for (int slot = 0; slot < line.Count; slot++) inventory.AddItem(line[slot], new Vector2i(slot, 0));
            ZPackage package = new();
            inventory.Save(package);
            record.Set("pt.wand.offers", package.GetBase64());
            record.Set("pt.wand.done", false);
            return;
        }
        if (service == "hallvard")
        {
            List<string> offers = new(); List<string> prices = new();
            // Each room map becomes a one-item slip. Offers and prices are kept as parallel
            // comma-joined lists, so entry n of one belongs to entry n of the other.
            foreach (RoomDef room in HallMapShop.Make(eventId, 0, level))
            {
                GameObject item = ObjectDB.instance.GetItemPrefab(room.Id);
                ItemDrop drop = item == null ? null : item.GetComponent<ItemDrop>();
                if (drop == null) throw new InvalidOperationException("Hallvard's native room map is unavailable; stock evidence retained.");
                ItemDrop.ItemData slip = drop.m_itemData.Clone(); slip.m_dropPrefab = item; slip.m_stack = 1;
                offers.Add(Merchants.Pack(slip));
                prices.Add(HallMapShop.Price(room).ToString(CultureInfo.InvariantCulture));
            }
            if (offers.Count == 0) throw new InvalidOperationException("No native Hallvard rooms are currently eligible.");
            record.Set("pt.finds.items", string.Join(",", offers));
            record.Set("pt.finds.sold", "");
            record.Set("pt.finds.lvl", level);
            record.Set("pt.finds.period", 0);
            record.Set("mellarel.beyond.pov6.island.prices", string.Join(",", prices));
        }
    }
    /// <summary>
    /// Only the keeper and Hallvard can be ineligible; every other service is eligible immediately.
    /// </summary>
    private static bool Eligible(string service, int level, Vector3 origin) => service switch
    {
        "keeper" => Wanderer.CanAppear(level, EncounterWorld.BiomeAt(origin)),
        "hallvard" => HallMapShop.Offerable(level).Count > 0,
        _ => true
    };
    /// <summary>
    /// A record matches when its tag names a known service, its schema is 1, and its prefab is the
    /// one at the same index in Prefabs. Reordering one table without the other breaks every
    /// service.
    /// </summary>
    internal static bool Matches(ZDO record, string service)
    {
        int index = Array.IndexOf(Services, service);
        return record is not null && index >= 0 && record.GetInt("mellarel.beyond.pov6.island.schema") == 1 &&
            record.GetString("mellarel.beyond.pov6.island.service") == service &&
            (record.GetPrefab() == Prefabs[index].GetStableHashCode() ||
                // A cached anvil still counts as the island's anvil service.
                service == "anvil" && record.GetPrefab() == "PT_RunicAnvilCache".GetStableHashCode());
    }
    /// <summary>
    /// Returns the component's service tag only when its record fully matches, and an empty string
    /// otherwise.
    /// </summary>
    internal static string Service(Component actor)
    {
        ZNetView view = actor.GetComponent<ZNetView>();
        ZDO record = view != null && view.IsValid()
            ? view.GetZDO()
            : null;
        string service = record?.GetString("mellarel.beyond.pov6.island.service") ?? "";
        return Matches(record, service) ? service : "";
    }
    /// <summary>
    /// Returns false for non-island or retired actors. For any other island actor it returns true,
    /// opening the service when it is ready and the hook accepts, and otherwise showing an
    /// unavailable message.
    /// </summary>
    internal static bool Open(Component actor)
    {
        ZNetView view = actor.GetComponent<ZNetView>();
        if (view == null || !view.IsValid()) return false;
        ZDO record = view.GetZDO();
        string service = Service(actor);
        if (service.Length == 0 || Retired(record)) return false;
        if (record.GetString("mellarel.beyond.pov6.island.phase") == "ready" &&
            (OpenService?.Invoke(service, record) ?? false)) return true;
        // The actor stays an inert placeholder until the service opens; a tap is still
        // consumed so the native interaction never runs.
        Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
            L.Text("This island service is unavailable right now."), 0, null);
        return true;
    }
    /// <summary>
    /// Applies each service's presentation to its live object. Sigrid and the keeper get their
    /// native grounding field written and are hidden if retired; Hallvard gets the marketplace
    /// display name and his seated pose.
    /// </summary>
    internal static void Ground(Component actor)
    {
        string service = Service(actor);
        if (service == "sigrid")
        {
            FieldInfo grounded = SigridGrounding();
            grounded.SetValue(actor, grounded.FieldType == typeof(bool) ? (object)true : 4);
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
    /// <summary>
    /// Accepts only a declared instance field of type bool or int; anything else throws.
    /// </summary>
    private static FieldInfo SigridGrounding()
    {
        FieldInfo grounded = AccessTools.DeclaredField(typeof(Sigrid), "grounded");
        if (grounded is null || grounded.IsStatic || grounded.FieldType != typeof(bool) && grounded.FieldType != typeof(int))
            throw new MissingFieldException("Unsupported native island grounding contract: Sigrid (expected bool or int)");
        return grounded;
    }
    /// <summary>
    /// Requires a declared instance field of exactly the expected type.
    /// </summary>
    private static FieldInfo Field(Type owner, string name, Type expected)
    {
        FieldInfo field = AccessTools.DeclaredField(owner, name);
        if (field is null || field.IsStatic || field.FieldType != expected)
            throw new MissingFieldException("Unsupported native island grounding contract: " + owner.Name);
        return field;
    }
    /// <summary>
    /// Casts down from three units above at the center and four points at the given radius. Each
    /// hit must be on a static collider under root and nearly level (normal y at least 0.9).
    /// Off-center hits must lie within 0.15 of the center height: with the center at 10.00, 10.12
    /// passes and 10.20 throws.
    /// </summary>
    private static Vector3 Supported(Transform root, Vector3 at, float radius, ZDO ignore = null, bool standing = true)
    {
        float reference = 0f;
        Vector3[] samples = { Vector3.zero, Vector3.right * radius, Vector3.left * radius, Vector3.forward * radius, Vector3.back * radius };
        for (int index = 0; index < samples.Length; index++)
        {
            RaycastHit hit = Physics.RaycastAll(at + samples[index] + Vector3.up * 3f, Vector3.down, 6f, LayerMask.GetMask("static_solid"), QueryTriggerInteraction.Ignore)
                .Where(value => ignore is null || value.collider.GetComponentInParent<ZNetView>()?.GetZDO() != ignore)
                .OrderBy(value => value.distance).FirstOrDefault();
            if (hit.collider == null || !hit.collider.transform.IsChildOf(root) || hit.normal.y < .9f ||
                index > 0 && Mathf.Abs(reference - hit.point.y) > .15f)
                throw new InvalidOperationException("Island service footprint at " + at + " sample " + index +
                    " is unsupported/uneven; collider=" + ColliderName(hit.collider));
            if (index == 0) reference = hit.point.y;
        }
        at.y = reference;
        // The standing check is a capsule of radius 0.55 from 0.7 to 1.7 above the surface point.
        Collider blocker = standing
            ? Physics.OverlapCapsule(at + Vector3.up * .7f, at + Vector3.up * 1.7f, .55f, LayerMask.GetMask("static_solid"), QueryTriggerInteraction.Ignore)
                .FirstOrDefault(collider => ignore is null || collider.GetComponentInParent<ZNetView>()?.GetZDO() != ignore)
            : null;
        // The communal anvil skips the standing clearance check.
        if (blocker != null)
            throw new InvalidOperationException("Island service standing clearance at " + at + " is obstructed by " + ColliderName(blocker));
        return at;
    }
    /// <summary>
    /// Builds the collider's name with up to six ancestor names and its bounds center, or "none"
    /// when nothing was hit.
    /// </summary>
    private static string ColliderName(Collider collider)
    {
        if (collider == null) return "none";
        string path = collider.name;
        Transform parent = collider.transform.parent;
        for (int depth = 0; depth < 6 && parent != null; depth++, parent = parent.parent)
            path = parent.name + "/" + path;
        return path + " at " + collider.bounds.center;
    }
    private float _nextHallvardSeat;
    /// <summary>
    /// Seating is recorded as the integer 1 on the record; any other value means not seated.
    /// </summary>
    internal static bool HallvardSeated(ZDO actor) => actor.GetInt("mellarel.beyond.pov6.island.hallvardSeated") == 1;
    /// <summary>
    /// Returns true only when Hallvard was moved during this call, which stops MaintainService for
    /// this turn. It runs at most once per second and throws when the chair marker is missing,
    /// duplicated, inactive or not facing the table.
    /// </summary>
    private bool SeatHallvard(Transform support, ZDO actor)
    {
        if (actor is null || Time.unscaledTime < _nextHallvardSeat) return false;
        _nextHallvardSeat = Time.unscaledTime + 1f;
        HallvardTableSeat[] seats = support.GetComponentsInChildren<HallvardTableSeat>(true);
        if (seats.Length != 1) throw new InvalidOperationException("Hallvard seating needs exactly one prepared compact-chair marker; found " + seats.Length + ". Check refuge chair preparation.");
        HallvardTableSeat marker = seats[0];
        if (marker.Error.Length != 0) throw new InvalidOperationException(marker.Error);
        if (marker.Attach == null || !marker.gameObject.activeInHierarchy || !marker.Attach.gameObject.activeInHierarchy)
            throw new InvalidOperationException("Hallvard compact-chair marker has no active native seat transform.");
        Vector3 towardTable = marker.Table - marker.ActorRoot;
        towardTable.y = 0f;
        // The table must be more than about 0.71 away horizontally (squared distance 0.5). The
        // chair's forward must be within roughly eight degrees of the direction to the table (dot
        // product 0.99).
        if (towardTable.sqrMagnitude < .5f || Vector3.Dot(marker.Attach.forward, towardTable.normalized) < .99f)
            throw new InvalidOperationException("Hallvard's compact chair does not face the table.");
        if (HallvardSeated(actor))
        {
            // A seated Hallvard must already be within 0.08 of the marker and facing the table;
            // otherwise he throws and stays where he is.
            if (Vector3.Distance(actor.GetPosition(), marker.ActorRoot) > .08f ||
                Vector3.Dot(actor.GetRotation() * Vector3.forward, towardTable.normalized) < .99f)
                throw new InvalidOperationException("Hallvard's saved seat needs a layout migration before matching the compact chair; his existing service and property remain available.");
            return false;
        }
        // Seating waits while a transaction is in flight, a reply is pending or the local player's
        // journal is blocked. Each distinct reason is logged once.
        if (Pov6IslandTransactions.InFlight || Pov6IslandTransactions.AwaitingReply ||
            Player.m_localPlayer != null && Pov6IslandTransactions.JournalBlocked(Player.m_localPlayer))
        {
            HallvardSeatWait("a local saved transaction is still active");
            return false;
        }
        if (!Pov6IslandTransactions.SeatHallvard(actor, marker.ActorRoot, Quaternion.LookRotation(towardTable)))
        {
            HallvardSeatWait("Hallvard still has an authorized pending trade");
            return false;
        }
        _hallvardSeatWait = "";
        Debug.Log("Beyond Hallvard moved to the prepared compact black-marble chair; native sitting fit awaits visual acceptance.");
        // The move changed the record, so its Owns cache entry is dropped and any live instance is
        // posed at once.
        _verified.Remove(actor.m_uid);
        GameObject hallvard = ZNetScene.instance.FindInstance(actor.m_uid);
        if (hallvard != null && hallvard.GetComponent<Trader>() is { } localTrader)
            ApplyHallvardPose(localTrader);
        return true;
    }
    /// <summary>
    /// Last logged seating wait reason, so a repeated reason is not logged again.
    /// </summary>
    private string _hallvardSeatWait = "";
    private void HallvardSeatWait(string reason)
    {
        if (_hallvardSeatWait == reason) return;
        _hallvardSeatWait = reason;
        Debug.Log("Beyond Hallvard seating waits: " + reason + ".");
    }
    /// <summary>
    /// Gesture triggers that must exist on the animator and are reset every frame so that none
    /// interrupts the sit.
    /// </summary>
    private static readonly string[] HallvardGestures = { "Talk", "Buy", "Greet", "Sell" };
    /// <summary>
    /// Animator state hash; it is checked with HasState and compared with the current state's
    /// fullPathHash.
    /// </summary>
    private const int HallvardSit = 2053570572;
    private const float HallvardVisualLift = .25f;
    /// <summary>
    /// Applies only to a seated, matching Hallvard. It snaps the transform to the saved pose, then
    /// on clients keeps the animator in the sit state.
    /// </summary>
    internal static void ApplyHallvardPose(Trader trader)
    {
        ZDO service = trader.GetComponent<ZNetView>()?.GetZDO();
        if (service is null || !Matches(service, "hallvard") || !HallvardSeated(service)) return;
        if (trader.transform.position != service.GetPosition() || trader.transform.rotation != service.GetRotation())
            trader.transform.SetPositionAndRotation(service.GetPosition(), service.GetRotation());
        // A headless server owns no Animator state.
        if (ServerPresentation.Headless) return;
        HallvardSeatedPresentation presentation = trader.GetComponent<HallvardSeatedPresentation>()
            ?? trader.gameObject.AddComponent<HallvardSeatedPresentation>();
        // The animator contract is checked at most once per second until it passes, with a single
        // warning if it still fails ten seconds after the first check.
        if (!presentation.Verified)
        {
            if (Time.unscaledTime < presentation.NextCheck) return;
            presentation.NextCheck = Time.unscaledTime + 1f;
            if (presentation.FirstCheck == 0f) presentation.FirstCheck = Time.unscaledTime;
            presentation.Animator = trader.GetComponentInChildren<Animator>();
            presentation.Look = trader.GetComponentInChildren<LookAt>();
            Animator animator = presentation.Animator;
            if (animator == null || !animator.isInitialized || !animator.HasState(0, HallvardSit) ||
                !animator.parameters.Any(p => p.name == "Stand" && p.type == AnimatorControllerParameterType.Bool) ||
                HallvardGestures.Any(name => !animator.parameters.Any(p => p.name == name && p.type == AnimatorControllerParameterType.Trigger)))
            {
                if (!presentation.Warned && Time.unscaledTime - presentation.FirstCheck > 10f)
                {
                    presentation.Warned = true;
                    Debug.LogWarning("Beyond Hallvard has reached his compact chair, but the native Haldor sitting controller is unavailable or changed.");
                }
                return;
            }
            presentation.Verified = true;
        }
        if (presentation.Animator == null) return;
        if (!NativeHaldorSeatedPose.Hold(presentation.Animator, trader.transform, HallvardVisualLift))
        {
            // Never apply a sit control only to part of an unsupported visual rig.
            if (!presentation.PoseWarned)
            {
                presentation.PoseWarned = true;
                Debug.LogWarning("Beyond Hallvard's native seated visual hierarchy changed; the saved actor and stock were retained.");
            }
            return;
        }
        // Stand is held false and the sit state is replayed only when the animator is
        // transitioning or in another state, so a correct sit is not restarted.
        presentation.Animator.SetBool("Stand", false);
        // Clear any pending gesture so he stays seated.
        foreach (string gesture in HallvardGestures)
            presentation.Animator.ResetTrigger(gesture);
        if (presentation.Animator.IsInTransition(0) ||
            presentation.Animator.GetCurrentAnimatorStateInfo(0).fullPathHash != HallvardSit)
            presentation.Animator.Play(HallvardSit, 0, 0f);
        presentation.Look?.ResetTarget();
    }
    /// <summary>
    /// Per-service relocation throttles; _layoutVerified holds actors already moved during this
    /// instance's lifetime, which are never moved again.
    /// </summary>
    private readonly float[] _nextLayout = new float[Services.Length];
    private readonly HashSet<ZDO> _layoutVerified = new();
    /// <summary>
    /// Moves a ready actor to its current layout slot. It waits when anyone is within eight units
    /// of the old or new spot, when a transaction, spill or recovery window is active, or when an
    /// online peer owns the record. Index 0 is Ragn and index 4 is the anvil.
    /// </summary>
    private void RelocateLayoutService(Transform support, ZDO actor, int index)
    {
        if (actor is null || _layoutVerified.Contains(actor) || Time.unscaledTime < _nextLayout[index]) return;
        _nextLayout[index] = Time.unscaledTime + 1f;
        if (actor.GetString("mellarel.beyond.pov6.island.phase") != "ready" ||
            Pov6IslandTransactions.InFlight || Pov6IslandTransactions.AwaitingReply ||
            PrivateBeyondAnvil.Busy || _spilling ||
            actor.GetInt(ZDOVars.s_inUse) != 0 ||
            actor.GetLong("mellarel.beyond.pov6.island.recoverUntil") > ZNet.instance.GetTime().Ticks ||
            !actor.IsOwner() && ZNet.instance.GetPeer(actor.GetOwner()) != null) return;
        // Nobody may stand near either the old or the new position.
        Vector3 target = SharedTraderHubSpace.Service(index);
        bool Near(Vector3 position) => Vector3.Distance(position, actor.GetPosition()) < 8f ||
            Vector3.Distance(position, target) < 8f;
        foreach (Player player in Player.GetAllPlayers())
            if (player != null && Near(player.transform.position)) return;
        foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            if (peer.IsReady() && Near(ZDOMan.instance.GetZDO(peer.m_characterID)?.GetPosition() ?? peer.m_refPos)) return;
        GameObject gameObject = ZNetScene.instance.FindInstance(actor.m_uid);
        Container instantiatedAnvil = gameObject == null ? null : gameObject.GetComponent<Container>();
        // An anvil is moved only when it is not a cache and its live container is idle: not in
        // use, waiting, busy or shown by the private anvil. The anvil's static hold time must also
        // have passed.
        if (index == 4)
        {
            if (actor.GetBool("pt.anvil.cache")) return;
            if (instantiatedAnvil != null)
            {
                Store store = instantiatedAnvil.GetComponent<Store>();
                if (store == null || instantiatedAnvil.IsInUse() || Anvil.Waiting(instantiatedAnvil) ||
                    (bool)NativeField(typeof(Store), "Busy", false, typeof(bool)).GetValue(store) ||
                    PrivateBeyondAnvil.Active == instantiatedAnvil || PrivateBeyondAnvil.Shown == instantiatedAnvil) return;
            }
            if (Time.unscaledTime < (float)NativeField(typeof(Anvil), "holdUntil", true, typeof(float)).GetValue(null)) return;
        }
        // Relocation uses the same footprint rules as creation: radius 1.4 for Ragn, no standing
        // check for the anvil, and the actor's own colliders ignored.
        target = Supported(support, target, index == 0 ? 1.4f : 0.65f, actor, index != 4);
        if (index == 4) target.y -= .025f;
        Vector3 front = SharedTraderHubSpace.Arrival - target; front.y = 0;
        Quaternion rotation = Quaternion.LookRotation(front);
        if (index == 0) RequireRagnCornerSupport(support, target, rotation, actor);
        // Ownership is taken only after the checks, and only from an owner that is no longer an
        // online peer.
        if (!actor.IsOwner()) actor.SetOwner(ZDOMan.GetSessionID());
        if (!Pov6IslandTransactions.RelocateService(actor, target, rotation)) return;
        // A successful move invalidates the Owns cache and syncs any live object, refreshing the
        // anvil's appearance.
        _verified.Remove(actor.m_uid);
        _layoutVerified.Add(actor);
        if (gameObject != null)
        {
            gameObject.transform.SetPositionAndRotation(actor.GetPosition(), actor.GetRotation());
            if (instantiatedAnvil != null)
                AnvilLook.Refresh(instantiatedAnvil);
        }
        Debug.Log("Beyond island " + Services[index] + " uses the revised arcade layout; its native identity and property were retained.");
    }
    /// <summary>
    /// Rotates seven camp foot points into world space. Each must be supported without a standing
    /// check, at a height from 0.05 below to 0.65 above the camp origin.
    /// </summary>
    private static void RequireRagnCornerSupport(Transform support, Vector3 at, Quaternion rotation, ZDO actor)
    {
        // Each camp foot must be supported within a bounded height band around the camp origin.
        (Vector3 Local, float Radius)[] reach =
        {
            (new(-.9f, 0, -5.1f), .2f), (new(1.8f, 0, -1.55f), .2f), (new(.05f, 0, 1.12f), .2f),
            (new(-4.15f, 0, 2.45f), .2f), (new(4.2f, 0, -1.6f), .2f), (new(3.4f, 0, 2.6f), .2f),
            (new(2.9f, 0, -3.3f), .2f)
        };
        foreach (var part in reach)
        {
            Vector3 sample = Supported(support, at + rotation * part.Local, part.Radius, actor, false);
            if (sample.y < at.y - .05f || sample.y > at.y + .65f)
                throw new InvalidOperationException("The gambler camp foot support exceeds its bounded partial burial; its native record was retained.");
        }
        // The customer spot 2.45 ahead must keep a 1.4 margin inside a 17.5 radius around the hub
        // center. At 15 units out (15 + 1.4 = 16.4) it passes; at 16.5 units it throws.
        Vector3 customer = at + rotation * new Vector3(0, 0, 2.45f);
        Vector3 delta = customer - SharedTraderHubSpace.Center;
        if (new Vector2(delta.x, delta.z).magnitude + 1.4f > 17.5f)
            throw new InvalidOperationException("The gambler's customer approach is outside the refuge walking margin.");
        Supported(support, customer, 1.4f, actor);
    }
    /// <summary>Reasserts the saved local seat for a deliberately movable native gambler.</summary>
    internal static void SynchronizeRagn(Component component)
    {
        ZDO ragn = component.GetComponent<ZNetView>()?.GetZDO();
        // Only records carrying one of the three listed layout values are reasserted; any other
        // layout leaves the transform alone.
        if (ragn is null || !Matches(ragn, "ragn") ||
            ragn.GetInt("mellarel.beyond.pov6.island.layout") is not (20 or 69 or 71)) return;
        if (component.transform.position != ragn.GetPosition() || component.transform.rotation != ragn.GetRotation())
            component.transform.SetPositionAndRotation(ragn.GetPosition(), ragn.GetRotation());
    }
    internal ZDO CurrentRunicChestPurchaseStation()
    {
        string reason;
        return CurrentRunicChestPurchaseStation(out reason);
    }
    /// <summary>
    /// Rune purchases currently use the same station as the anvil.
    /// </summary>
    internal ZDO CurrentRunicChestPurchaseStation(out string reason)
    {
        return CurrentAnvilPurchaseStation(out reason);
    }
    /// <summary>
    /// Resolves the station a rune purchase was made at. The current anvil station is accepted if
    /// it is the same user and actor. Otherwise the census rune chest is accepted after identity
    /// checks, and reason is updated at each stage so a null result explains itself.
    /// </summary>
    internal ZDO RetainedRunicChestPurchaseStation(long user, uint actor, int epoch, out string reason)
    {
        reason = "Recovering the rune purchase's original saved access point. Property and authorization are retained.";
        if (epoch != _epoch || !Pov6IslandIdentityRules.KnownEpoch(epoch) || actor == 0)
            return null;
        ZDO station = CurrentAnvilPurchaseStation(out string anvilReason);
        if (station != null && Pov6IslandTransactions.SameActor(station, user, actor))
        {
            reason = "";
            return station;
        }
        // The chest fallback needs a valid, complete census with both anchor and chest
        // snapshotted, on the server.
        if (!_privateCensusValid || !_censusComplete || ZNet.instance?.IsServer() != true ||
            ZDOMan.instance == null || _privateAnchor == null || _privateRuneChest == null)
            return null;
        ZDO anchor = _privateAnchor, chest = _privateRuneChest;
        if (!PrivateChestNativeIdentity(anchor, Anchor, out reason) ||
            !PrivateChestNativeIdentity(chest, "runechest", out reason)) return null;
        reason = "The rune purchase's original actor or anchor identity differs. Authorization is retained.";
        // The chest must be the purchase's actor, a record distinct from the anchor with a
        // distinct identity pair, and in the ready phase.
        if (!Pov6IslandTransactions.SameActor(chest, user, actor) || anchor.m_uid == chest.m_uid ||
            anchor.GetLong("mellarel.beyond.pov6.island.identity.user") == chest.GetLong("mellarel.beyond.pov6.island.identity.user") &&
            anchor.GetLong("mellarel.beyond.pov6.island.identity.id") == chest.GetLong("mellarel.beyond.pov6.island.identity.id") ||
            chest.GetString("mellarel.beyond.pov6.island.phase") != "ready") return null;
        Vector3 anchorOrigin = anchor.GetVec3("mellarel.beyond.pov6.island.origin", Vector3.zero);
        Vector3 origin = chest.GetVec3("mellarel.beyond.pov6.island.origin", Vector3.zero);
        // The anchor origin must be outdoors and the chest's encounter id, levels and origins must
        // satisfy the private encounter rule for this world, epoch and service.
        if (!SharedTraderHubSpace.Outdoor(anchorOrigin) ||
            !Pov6IslandIdentityRules.NativePrivateEncounter(ZNet.instance.GetWorldUID(), _epoch,
                chest.GetString("pt.enc.id"), anchor.GetInt("mellarel.beyond.pov6.island.level"),
                chest.GetInt("pt.enc.lvl"), anchorOrigin.x, anchorOrigin.y, anchorOrigin.z,
                origin.x, origin.y, origin.z, "runechest")) return null;
        if (!Pov6IslandTransactions.PrivateStationIdentityEvidenceMatches(
            anchor, chest, "runechest", out reason)) return null;
        reason = "";
        return chest;
    }
    /// <summary>
    /// Checks that a snapshotted record is still the live registered object under its own id,
    /// persistent, inside the hub, schema 1 and carrying the expected tag and prefab. It then
    /// checks that its saved identity is canonical for this world and epoch.
    /// </summary>
    private bool PrivateChestNativeIdentity(ZDO actor, string service, out string reason)
    {
        reason = "The rune purchase's saved identity conflicts with this world. Property is retained.";
        if (ZNet.instance?.IsServer() != true || ZDOMan.instance == null || !actor.IsValid() ||
            !actor.Persistent || ZDOMan.instance.GetZDO(actor.m_uid) != actor ||
            !SharedTraderHubSpace.Contains(actor.GetPosition()) ||
            actor.GetInt("mellarel.beyond.pov6.island.schema") != 1 ||
            actor.GetString("mellarel.beyond.pov6.island.service") != service ||
            (service == Anchor ? actor.GetPrefab() != "PoV_HallMapShop".GetStableHashCode() :
                !Matches(actor, "runechest"))) return false;
        if (!Pov6IslandIdentityRules.NativePrivateCanonical(ZNet.instance.GetWorldUID(), _epoch,
            actor.GetInt("mellarel.beyond.pov6.island.epoch"),
            actor.GetInt("mellarel.beyond.pov6.island.identity.schema"),
            actor.GetLong("mellarel.beyond.pov6.island.identity.world"),
            actor.GetLong("mellarel.beyond.pov6.island.identity.user"),
            actor.GetLong("mellarel.beyond.pov6.island.identity.id"))) return false;
        reason = "";
        return true;
    }
    private float _nextLegacyRuneChestPresentation;
    private string _legacyRuneChestPresentationWarning = "";
    /// <summary>
    /// Every two seconds, checks that the census rune chest still resolves as its own retained
    /// station and installs the presentation on its live container. A failed check is logged once
    /// per distinct message.
    /// </summary>
    private void RetireLegacyRuneChestPresentation()
    {
        if (Time.unscaledTime < _nextLegacyRuneChestPresentation) return;
        _nextLegacyRuneChestPresentation = Time.unscaledTime + 2f;
        if (!_privateCensusValid || !_censusComplete || _privateAnchor == null || _privateRuneChest == null) return;
        try
        {
            (long User, uint Actor) owner = Pov6IslandTransactions.CanonicalAddress(_privateRuneChest);
            if (RetainedRunicChestPurchaseStation(owner.User, owner.Actor, _epoch, out string reason) != _privateRuneChest)
                throw new InvalidOperationException(reason);
            GameObject instance = ZNetScene.instance.FindInstance(_privateRuneChest.m_uid);
            if (instance != null) InstallLegacyRuneChestPresentation(instance.GetComponent<Container>());
            _legacyRuneChestPresentationWarning = "";
        }
        catch (Exception error)
        {
            string reason = error.GetBaseException().Message;
            if (_legacyRuneChestPresentationWarning != reason)
            {
                _legacyRuneChestPresentationWarning = reason;
                Debug.LogWarning("Beyond legacy chest identity/presentation retained: " + reason);
            }
        }
    }
    /// <summary>
    /// Adds the presentation component once, and only to a matching rune chest.
    /// </summary>
    internal static void InstallLegacyRuneChestPresentation(Container container)
    {
        if (container == null || Service(container) != "runechest" ||
            container.GetComponent<LegacyRuneChestPresentation>() != null) return;
        container.gameObject.AddComponent<LegacyRuneChestPresentation>();
    }
    /// <summary>
    /// Snaps a matching rune chest's live transform to its saved position and rotation.
    /// </summary>
    internal static void SynchronizeRuneChest(Component component)
    {
        ZDO chest = component.GetComponent<ZNetView>()?.GetZDO();
        if (chest is null || !Matches(chest, "runechest")) return;
        if (component.transform.position != chest.GetPosition() || component.transform.rotation != chest.GetRotation())
            component.transform.SetPositionAndRotation(chest.GetPosition(), chest.GetRotation());
    }
    /// <summary>
    /// Validates the census anchor and anvil as a private purchase station. Each failure sets a
    /// specific reason and returns null; reason is cleared only when the anvil is returned.
    /// </summary>
    private ZDO NativePrivateAnvilPurchaseStation(out string reason)
    {
        reason = "Recovering the private anvil's saved station identity. Try again shortly.";
        if (!_privateCensusValid || ZNet.instance?.IsServer() != true || ZDOMan.instance == null ||
            _privateAnchor == null || _privateAnvil == null) return null;
        ZDO anchor = _privateAnchor, anvil = _privateAnvil;
        long world = ZNet.instance.GetWorldUID();
        foreach (ZDO actor in new[] { anchor, anvil })
        {
            string actorService = actor == anchor ? Anchor : "anvil";
            // Each record must still be the live registered object under its own id, persistent,
            // inside the hub, schema 1 and carrying its tag, with the anchor prefab or a matching
            // anvil.
            if (!actor.IsValid() || !actor.Persistent || ZDOMan.instance.GetZDO(actor.m_uid) != actor ||
                !SharedTraderHubSpace.Contains(actor.GetPosition()) ||
                actor.GetInt("mellarel.beyond.pov6.island.schema") != 1 ||
                actor.GetString("mellarel.beyond.pov6.island.service") != actorService ||
                (actorService == Anchor ? actor.GetPrefab() != "PoV_HallMapShop".GetStableHashCode() : !Matches(actor, actorService)))
            {
                reason = "The private anvil's saved station metadata conflicts with this access point. Property is retained.";
                return null;
            }
            long owningUser = actor.GetLong("mellarel.beyond.pov6.island.identity.user");
            long actorId = actor.GetLong("mellarel.beyond.pov6.island.identity.id");
            if (!Pov6IslandIdentityRules.NativePrivateCanonical(world, _epoch,
                actor.GetInt("mellarel.beyond.pov6.island.epoch"),
                actor.GetInt("mellarel.beyond.pov6.island.identity.schema"),
                actor.GetLong("mellarel.beyond.pov6.island.identity.world"), owningUser, actorId))
            {
                reason = "The private anvil's saved logical identity is incomplete or conflicts with this world. Property is retained.";
                return null;
            }
        }
        // The anchor and the anvil must be different records with different identity pairs;
        // sharing either means conflicting identities.
        if (anchor == anvil || anchor.m_uid == anvil.m_uid ||
            anchor.GetLong("mellarel.beyond.pov6.island.identity.user") == anvil.GetLong("mellarel.beyond.pov6.island.identity.user") &&
            anchor.GetLong("mellarel.beyond.pov6.island.identity.id") == anvil.GetLong("mellarel.beyond.pov6.island.identity.id"))
        {
            reason = "The private anvil has conflicting saved station identities. Property is retained.";
            return null;
        }
        // Only a ready, unretired, refined plain anvil serves purchases; cache form and earlier
        // stages wait.
        if (anvil.GetPrefab() != "PT_RunicAnvil".GetStableHashCode() || anvil.GetBool("pt.anvil.cache") ||
            anvil.GetBool("mellarel.beyond.pov6.island.retired") ||
            anvil.GetString("mellarel.beyond.pov6.island.phase") != "ready" || !AnvilRefined(anvil))
        {
            reason = "Recovering the ready private anvil access point. Stored property is retained.";
            return null;
        }
        Vector3 anchorOrigin = anchor.GetVec3("mellarel.beyond.pov6.island.origin", Vector3.zero);
        Vector3 origin = anvil.GetVec3("mellarel.beyond.pov6.island.origin", Vector3.zero);
        if (!SharedTraderHubSpace.Outdoor(anchorOrigin) ||
            !Pov6IslandIdentityRules.NativePrivateEncounter(world, _epoch,
            anvil.GetString("pt.enc.id"), anchor.GetInt("mellarel.beyond.pov6.island.level"),
            anvil.GetInt("pt.enc.lvl"), anchorOrigin.x, anchorOrigin.y, anchorOrigin.z, origin.x, origin.y, origin.z, "anvil"))
        {
            reason = "The private anvil's saved encounter or origin conflicts with its anchor. Property is retained.";
            return null;
        }
        if (!Pov6IslandTransactions.PrivateAnvilIdentityEvidenceMatches(anchor, anvil, out reason)) return null;
        reason = "";
        return anvil;
    }
    /// <summary>
    /// Requires exactly one fire pit part at local (-2.95, 0, 3) with scale 0.85, each within 0.01.
    /// None or two matches throw.
    /// </summary>
    internal static void RequireRagnFireLayout()
    {
        PassiveTree.Encounters.Layout layout = PassiveTree.Encounters.Layout.Get("ragn-stall");
        int verified = 0;
        if (layout != null) foreach (PassiveTree.Encounters.Layout.Part part in layout.Parts)
            if (part.Prefab == "fire_pit_haldor" &&
                Vector3.Distance(part.Pos, new Vector3(-2.95f, 0, 3f)) < .01f &&
                Vector3.Distance(part.Scale, Vector3.one * .85f) < .01f) verified++;
        if (verified != 1) throw new InvalidOperationException("The native gambler fire layout changed; wooden seating was not placed around an assumed fire.");
    }
    /// <summary>
    /// Moves each planned prop whose name and local x/z match within 0.01 to its planned local x/z,
    /// keeping its height. Only direct children of the Ragn object are considered.
    /// </summary>
    internal static void PrepareRagnCamp(Component component)
    {
        if (Service(component) != "ragn") return;
        // Move only the planned props; never one that holds a networked object, container or item.
        foreach ((string name, float x, float z, float localX, float localZ) in Beyond.Core.GamblerCampPlan.Moves)
            foreach (Transform transform in component.transform)
            {
                Vector3 local = transform.localPosition;
                if (transform.name != name || Mathf.Abs(local.x - x) > .01f ||
                    Mathf.Abs(local.z - z) > .01f) continue;
                bool hasSpecialIdentity = false;
                foreach (ZNetView view in transform.GetComponentsInChildren<ZNetView>(true))
                    if (view.GetZDO() != null) hasSpecialIdentity = true;
                if (hasSpecialIdentity || transform.GetComponentsInChildren<Container>(true).Length != 0 ||
                    transform.GetComponentsInChildren<ItemDrop>(true).Length != 0)
                    Debug.LogWarning("Beyond gambler seating retained a camp prop with native property; no relocation was made.");
                else transform.localPosition = new Vector3(localX, local.y, localZ);
            }
    }
    /// <summary>
    /// Returns true after scanning one zone, so Step returns and continues on the next call. It
    /// returns false when the search is skipped or finished. At the start it is skipped when a Ragn
    /// was found inside the hub or there is no Ragn evidence, unless forced.
    /// </summary>
    private bool SearchDisplacedRagn(bool includeUncommittedAnchor = false)
    {
        if (_ragnSector == 0 && !includeUncommittedAnchor &&
            (_found.TryGetValue("ragn", out ZDO centered) && SharedTraderHubSpace.Contains(centered.GetPosition()) ||
                !Pov6IslandTransactions.HasRagnEvidence)) return false;
        if (_ragnSector >= 121)
        {
            // After all 121 zones, an untagged native gambler with no tagged Ragn found throws
            // rather than allowing a replacement.
            if (!_found.ContainsKey("ragn") && _unboundRagn)
                throw new InvalidOperationException("A native gambler without matching island identity is nearby; no replacement was created.");
            return false;
        }
        Vector2s center = ZoneSystem.GetZone(SharedTraderHubSpace.Center);
        // Maps the index onto an 11x11 block around the hub zone: 0 gives offset (-5,-5), 60 the
        // center (0,0), and 120 gives (+5,+5).
        Vector2s sectorZone = new((short)(center.x + _ragnSector % 11 - 5),
            (short)(center.y + _ragnSector / 11 - 5));
        List<ZDO> sector = new();
        ZDOMan.instance.FindSectorObjects(sectorZone, new SimulationDistance(0, 0, false), sector);
        _ragnSector++;
        foreach (ZDO candidate in sector)
        {
            if (candidate.GetPrefab() == "PoV_Ragn".GetStableHashCode() &&
                candidate.GetString("mellarel.beyond.pov6.island.service") != "ragn")
                _unboundRagn = true;
            if (candidate.GetString("mellarel.beyond.pov6.island.service") != "ragn") continue;
            // Every tagged Ragn must match and belong to this epoch. A second one with a different
            // id throws, while finding the same id again is harmless.
            if (!Matches(candidate, "ragn") || candidate.GetInt("mellarel.beyond.pov6.island.epoch") != _epoch)
                throw new InvalidOperationException("A displaced gambler has conflicting identity; all records were retained.");
            if (_found.TryGetValue("ragn", out ZDO existing) && existing.m_uid != candidate.m_uid)
                throw new InvalidOperationException("The gambler identity is duplicated; no restoration was attempted.");
            _found["ragn"] = candidate;
        }
        return true;
    }
    /// <summary>
    /// Called by BindIsland through its callback. It places a new Ragn at the recovery pose with
    /// full footprint and camp checks, creates it and links it to the anchor.
    /// </summary>
    private ZDO RestoreMissingRagn(Transform support)
    {
        Vector3 at = SharedTraderHubSpace.Service(0);
        Vector3 front = SharedTraderHubSpace.Arrival - at; front.y = 0;
        (Vector3 Position, Quaternion Rotation) pose = Pov6IslandTransactions.RagnRecoveryPose(
            at, Quaternion.LookRotation(front));
        at = Supported(support, pose.Position, 1.4f);
        Quaternion rotation = pose.Rotation;
        RequireRagnCornerSupport(support, at, rotation, null);
        ZDO ragn = Create("PoV_Ragn", at, rotation, "ragn");
        Pov6IslandTransactions.InitializeRestoredRagn(ragn, _anchor);
        return ragn;
    }
    /// <summary>
    /// Returns false only when there is no actor or Ragn is already inside the hub. Every other
    /// outcome returns true, including waiting and a refused restore, so MaintainService does not
    /// also run the layout relocation.
    /// </summary>
    private bool RecoverRagnPose(Transform support, ZDO actor)
    {
        if (actor is null || SharedTraderHubSpace.Contains(actor.GetPosition())) return false;
        Vector3 target = SharedTraderHubSpace.Service(0);
        Vector3 front = SharedTraderHubSpace.Arrival - target; front.y = 0;
        (Vector3 Position, Quaternion Rotation) pose = Pov6IslandTransactions.RagnRecoveryPose(
            target, Quaternion.LookRotation(front));
        Vector3 position = pose.Position;
        foreach (Player player in Player.GetAllPlayers())
            if (player != null && (Vector3.Distance(player.transform.position, position) < 8f ||
                Vector3.Distance(player.transform.position, actor.GetPosition()) < 8f)) return true;
        foreach (ZNetPeer peer in ZNet.instance.GetPeers())
        {
            Vector3 peerPosition = ZDOMan.instance.GetZDO(peer.m_characterID)?.GetPosition() ?? peer.m_refPos;
            if (peer.IsReady() && (Vector3.Distance(peerPosition, position) < 8f ||
                Vector3.Distance(peerPosition, actor.GetPosition()) < 8f)) return true;
        }
        // An online peer that owns the record blocks the move; an offline owner's record is taken
        // over below.
        if (!actor.IsOwner() && ZNet.instance.GetPeer(actor.GetOwner()) != null) return true;
        if (Pov6IslandTransactions.InFlight || Pov6IslandTransactions.AwaitingReply ||
            PrivateBeyondAnvil.Busy || _spilling ||
            actor.GetInt(ZDOVars.s_inUse) != 0 ||
            actor.GetLong("mellarel.beyond.pov6.island.recoverUntil") > ZNet.instance.GetTime().Ticks) return true;
        position = Supported(support, position, 1.4f, actor);
        Quaternion rotation = pose.Rotation;
        RequireRagnCornerSupport(support, position, rotation, actor);
        if (!actor.IsOwner()) actor.SetOwner(ZDOMan.GetSessionID());
        if (!Pov6IslandTransactions.RestoreRagnPose(actor, position, rotation)) return true;
        GameObject gameObject = ZNetScene.instance.FindInstance(actor.m_uid);
        if (gameObject != null) gameObject.transform.SetPositionAndRotation(actor.GetPosition(), actor.GetRotation());
        _verified.Remove(actor.m_uid);
        return true;
    }
    private float _nextAnvilRefinement;
    /// <summary>
    /// The last index of the native stage table; with five stages it is 4. An empty table throws.
    /// </summary>
    internal static int MaximumAnvilStage
    {
        get
        {
            return Anvil.Stages.Length == 0
                ? throw new InvalidOperationException("The native anvil has no supported stages.")
                : Anvil.Stages.Length - 1;
        }
    }
    // Sigrid and the keeper are withdrawn services.
    internal static bool RetiringService(string service) => service is "sigrid" or "keeper";
    /// <summary>
    /// Retired requires both a retiring service tag and the retired flag.
    /// </summary>
    internal static bool Retired(ZDO actor) => RetiringService(actor.GetString("mellarel.beyond.pov6.island.service")) &&
        actor.GetBool("mellarel.beyond.pov6.island.retired");
    internal static bool AnvilRefined(ZDO actor) =>
        actor.GetInt("mellarel.beyond.pov6.island.anvilRefinement") == 1 &&
        actor.GetInt("pt.anvil.stage") == MaximumAnvilStage;
    /// <summary>
    /// Like Field, but static-ness must match too, and the error names the member.
    /// </summary>
    private static FieldInfo NativeField(Type owner, string name, bool isStatic, Type expected)
    {
        FieldInfo field = AccessTools.DeclaredField(owner, name);
        if (field is null || field.IsStatic != isStatic || field.FieldType != expected)
            throw new MissingFieldException("Unsupported native anvil refinement contract: " + owner.Name + "." + name);
        return field;
    }
    private static void ValidateRefinements()
    {
        NativeField(typeof(Store), "Busy", false, typeof(bool));
        NativeField(typeof(Anvil), "holdUntil", true, typeof(float));
        NativeField(typeof(InventoryGui), "m_currentContainer", false, typeof(Container));
        Pov6Compatibility.StaticMethod(typeof(Anvil), nameof(Anvil.Waiting), typeof(bool), typeof(Container));
        Pov6Compatibility.StaticMethod(typeof(AnvilLook), nameof(AnvilLook.Refresh), typeof(void), typeof(Container));
        // Reading the property makes an empty stage table fail during Validate instead of later.
        _ = MaximumAnvilStage;
    }
    /// <summary>
    /// Deactivates the live object of a matching retired actor and reports whether it did so.
    /// </summary>
    internal static bool HideRetired(Component actor)
    {
        ZDO service = actor.GetComponent<ZNetView>()?.GetZDO();
        if (service is null || !Matches(service, service.GetString("mellarel.beyond.pov6.island.service")) || !Retired(service))
            return false;
        actor.gameObject.SetActive(false);
        return true;
    }
    private float _nextRetirement;
    /// <summary>
    /// Once a retirement succeeds, its flag stops further attempts for this instance's lifetime;
    /// until then attempts run at most once per second.
    /// </summary>
    private bool _retirementVerified;
    private bool _keeperRetirementVerified;
    private float _nextKeeperRetirement;
    /// <summary>
    /// Retires Sigrid through a transaction, then drops her Owns cache entry and hides any live
    /// instance.
    /// </summary>
    private void RetireSigrid(ZDO actor)
    {
        if (actor is null || _retirementVerified || Time.unscaledTime < _nextRetirement) return;
        _nextRetirement = Time.unscaledTime + 1f;
        if (!Pov6IslandTransactions.RetireSigrid(actor)) return;
        _verified.Remove(actor.m_uid);
        _retirementVerified = true;
        GameObject sigrid = ZNetScene.instance.FindInstance(actor.m_uid);
        if (sigrid != null) HideRetired(sigrid.transform);
    }
    private void RetireKeeper(ZDO actor)
    {
        if (actor is null || _keeperRetirementVerified || Time.unscaledTime < _nextKeeperRetirement) return;
        _nextKeeperRetirement = Time.unscaledTime + 1f;
        if (!Pov6IslandTransactions.RetireKeeper(actor)) return;
        _verified.Remove(actor.m_uid);
        _keeperRetirementVerified = true;
        GameObject wanderer = ZNetScene.instance.FindInstance(actor.m_uid);
        if (wanderer != null) HideRetired(wanderer.transform);
    }
    /// <summary>
    /// Brings an unrefined anvil to the maximum stage at its layout slot, at most once per second.
    /// It waits for transactions, spills, use, recovery windows, online remote owners, a busy or
    /// locally open container, the anvil hold and a blocked local journal.
    /// </summary>
    private void RefineAnvil(Transform support, ZDO actor)
    {
        if (actor is null) return;
        // A refined anvil only follows the layout.
        if (AnvilRefined(actor))
        {
            RelocateLayoutService(support, actor, 4);
            return;
        }
        if (Time.unscaledTime < _nextAnvilRefinement) return;
        _nextAnvilRefinement = Time.unscaledTime + 1f;
        if (Pov6IslandTransactions.InFlight || Pov6IslandTransactions.AwaitingReply || _spilling ||
            actor.GetInt(ZDOVars.s_inUse) != 0 ||
            actor.GetLong("mellarel.beyond.pov6.island.recoverUntil") > ZNet.instance.GetTime().Ticks ||
            !actor.IsOwner() && ZNet.instance.GetPeer(actor.GetOwner()) != null) return;
        GameObject gameObject = ZNetScene.instance.FindInstance(actor.m_uid);
        Container container = gameObject == null ? null : gameObject.GetComponent<Container>();
        if (container != null)
        {
            Store store = container.GetComponent<Store>();
            if (store == null || container.IsInUse() || Anvil.Waiting(container) ||
                (bool)NativeField(typeof(Store), "Busy", false, typeof(bool)).GetValue(store))
                return;
            if (InventoryGui.instance != null &&
                NativeField(typeof(InventoryGui), "m_currentContainer", false, typeof(Container)).GetValue(InventoryGui.instance) == container)
                return;
        }
        if (Time.unscaledTime < (float)NativeField(typeof(Anvil), "holdUntil", true, typeof(float)).GetValue(null)) return;
        if (Player.m_localPlayer != null && Pov6IslandTransactions.JournalBlocked(Player.m_localPlayer)) return;
        Vector3 target = Supported(support, SharedTraderHubSpace.Service(4), 0.65f, actor,
            standing: false);
        target.y -= .025f;
        Vector3 front = SharedTraderHubSpace.Arrival - target; front.y = 0;
        Quaternion rotation = Quaternion.LookRotation(front);
        // CheckActor throws on invalid evidence, and that throw becomes the anvil's service error
        // in Step.
        Pov6IslandTransactions.CheckActor(actor);
        if (!actor.IsOwner()) actor.SetOwner(ZDOMan.GetSessionID());
        Pov6IslandTransactions.RefineAnvil(actor, target, rotation);
        _verified.Remove(actor.m_uid);
        if (gameObject != null) SynchronizeAnvil(gameObject.transform);
        if (container != null) AnvilLook.Refresh(container);
    }
    /// <summary>Reasserts the saved position and rotation of a refined island anvil.</summary>
    internal static void SynchronizeAnvil(Component component)
    {
        ZDO anvil = component.GetComponent<ZNetView>()?.GetZDO();
        // Only refined island anvils are snapped; unrefined ones keep their live transform until
        // refinement.
        if (anvil is null || !Matches(anvil, "anvil") || !AnvilRefined(anvil)) return;
        if (component.transform.position != anvil.GetPosition() || component.transform.rotation != anvil.GetRotation())
            component.transform.SetPositionAndRotation(anvil.GetPosition(), anvil.GetRotation());
    }
    /// <summary>
    /// Returns true only when no transaction, spill or anvil hold is active and every listed record
    /// that still exists is idle. Idle means not in use, outside any recovery window, owned locally
    /// or by an offline owner, and with its container neither in use, waiting, busy nor open
    /// locally.
    /// </summary>
    internal static bool ResetIdle(IEnumerable<ZDOID> records, out string reason)
    {
        reason = "The island rebuild waits for native anvil/trade activity to finish.";
        if (Pov6IslandTransactions.InFlight || Pov6IslandTransactions.AwaitingReply || _spilling) return false;
        if (Time.unscaledTime < (float)NativeField(typeof(Anvil), "holdUntil", true, typeof(float)).GetValue(null))
            return false;
        foreach (ZDOID uid in records)
        {
            ZDO actor = ZDOMan.instance.GetZDO(uid);
            // Records that no longer exist do not block the rebuild.
            if (actor is null) continue;
            if (actor.GetInt(ZDOVars.s_inUse) != 0 ||
                actor.GetLong("mellarel.beyond.pov6.island.recoverUntil") > ZNet.instance.GetTime().Ticks)
                return false;
            if (!actor.IsOwner() && ZNet.instance.GetPeer(actor.GetOwner()) != null)
            {
                reason = "The island rebuild waits for the previous native service owner to disconnect or release ownership.";
                return false;
            }
            GameObject actorObject = ZNetScene.instance.FindInstance(uid);
            Container container = actorObject == null ? null : actorObject.GetComponent<Container>();
            if (container != null)
            {
                Store store = container.GetComponent<Store>();
                if (container.IsInUse() || Anvil.Waiting(container) || store == null ||
                    (bool)NativeField(typeof(Store), "Busy", false, typeof(bool)).GetValue(store))
                    return false;
                if (InventoryGui.instance != null &&
                    NativeField(typeof(InventoryGui), "m_currentContainer", false, typeof(Container)).GetValue(InventoryGui.instance) == container)
                    return false;
            }
        }
        reason = "";
        return true;
    }
    /// <summary>
    /// Index-aligned with Services: index 0 is Ragn and index 4 is the anvil, matching the literal
    /// indices used by relocation and refinement.
    /// </summary>
    private static readonly string[] Prefabs = { "PoV_Ragn", "PoV_Sigrid", "Haldor", "PoV_Wanderer", "PT_RunicAnvil", "PT_RuneVault" };
    internal static readonly string[] Services = { "ragn", "sigrid", "hallvard", "keeper", "anvil", "runechest" };
}
