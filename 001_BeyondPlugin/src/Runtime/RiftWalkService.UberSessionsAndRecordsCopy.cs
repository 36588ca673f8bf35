/*
 * Defines the nested state records that a rift walk keeps per session, member, gate, endless
 * stream, stream combat, shrine, supply room, tablet treasure and tablet hazard, plus a few small
 * helpers: quest-specific actor matching, a locale-independent key for creature power, bounded
 * map-marker insertion, and stream-room readiness and bounds tests. EndlessPropertyProbe is the
 * one type with real behaviour. It is built from a footprint of rectangles and then stepped
 * repeatedly until Finished. Each step does a bounded slice of work over the native objects in the
 * covered zone sectors, and Clear then reports whether nothing inside the footprint blocks
 * recycling.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Beyond.Core;
using Beyond.Plugin.World;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace Beyond.Plugin.Runtime;

internal sealed partial class RiftWalkService : IDisposable
{
    /// <summary>
    /// A single static instance shared by every service; readonly fixes only the reference, so its
    /// contents can still change.
    /// </summary>
    private static readonly HashSet<long> NoShrineExcludedRooms = new();

    /// <summary>
    /// Dispatches on quest number: 1, 2 and 3 go to the ambush, rescue and Balrog directors'
    /// exact-actor tests, and any other number yields false, so the actor is never matched.
    /// </summary>
    private static bool ExactQuestXpActor(
        ZDO actor,
        int quest,
        string run,
        int slot,
        string layoutHash) =>
        quest switch
        {
            1 => QuestAmbushDirector.IsExactActor(actor, run, slot, layoutHash),
            2 => QuestRescueDirector.IsExactActor(actor, run, slot, layoutHash),
            3 => QuestBalrogDirector.IsExactActor(actor, run, slot, layoutHash),
            _ => false
        };

    /// <summary>
    /// Uses the "R" round-trip format with the invariant culture, so the same values give the same
    /// text on every locale and distinct values stay distinct; for example Health 1.5, Damage 2,
    /// NamedHealth 3, rule r and difficulty value 2 give "1.5,2,3,r,2".
    /// </summary>
    internal static string PowerKey(CreaturePower power) =>
        string.Join(",",
            power.Health.ToString("R", CultureInfo.InvariantCulture),
            power.Damage.ToString("R", CultureInfo.InvariantCulture),
            power.NamedHealth.ToString("R", CultureInfo.InvariantCulture),
            power.BalanceRule,
            (int)power.Difficulty);

    /// <summary>
    /// Appends into the fixed-size _mapMarkers array at the caller's count and advances it through
    /// ref. Once the array is full, further markers are dropped silently, so count never passes the
    /// array length.
    /// </summary>
    private void AddMapMarker(
        ref int count,
        Vector3 position,
        RiftMapMark mark,
        string label,
        bool area,
        float heading = 0f,
        RiftShrineKind shrineKind = RiftShrineKind.None)
    {
        if (count >= _mapMarkers.Length) return;
        _mapMarkers[count++] = new RiftMapMarker(
            position,
            mark,
            label,
            area,
            heading,
            shrineKind);
    }

    /// <summary>
    /// A room counts as ready only if it is in the current endless window and the local side
    /// reports it ready and not retiring; an id absent from the window gives false.
    /// </summary>
    private bool StreamRoomReady(long id)
    {
        foreach (var room in _endlessWindow.Rooms)
        {
            if (room.Id != id) continue;
            return _endlessLocal.RoomReady(id) && !_endlessLocal.RoomRetiring(id);
        }

        return false;
    }

    /// <summary>
    /// A square test on x and z only, with half-width 928 around the stream origin; height is
    /// ignored and a null scene is outside. For example, with origin x 0, x 928 is inside and 928.1
    /// is not.
    /// </summary>
    internal static bool InsideStreamBounds(RiftNativeStreamScene scene, Vector3 position) =>
        scene != null &&
        Mathf.Abs(position.x - scene.Origin.x) <= 928f &&
        Mathf.Abs(position.z - scene.Origin.z) <= 928f;

    internal static bool InsideSceneBounds(RiftNativeScene scene, Vector3 position)
    {
        // The null-conditional comparison treats both a null scene and a scene that is not ready
        // as outside.
        if (scene?.Ready != true) return false;
        // Reach is 172 + 32 = 204 for endless plans and 928 + 32 = 960 otherwise, so this test is
        // 32 units looser than InsideStreamBounds for non-endless scenes.
        var reach = (scene.Plan.IsEndless ? 172f : 928f) + 32f;
        return Mathf.Abs(position.x - scene.Origin.x) <= reach &&
               Mathf.Abs(position.z - scene.Origin.z) <= reach;
    }

    /// <summary>
    /// Links a bloodmist placement to its checkpoint, room, epoch and blueprint candidate; Id
    /// starts empty rather than null.
    /// </summary>
    private sealed class BloodmistPlacement
    {
        internal long Checkpoint;
        internal long Room;
        internal long Epoch;
        internal RiftRoomBlueprint Blueprint;
        internal int Candidate;
        internal string Id = "";
    }

    private sealed class Gate
    {
        internal RiftWalkPacket Packet;
        internal double Expires;
        internal RiftWalkPortal Portal;
        internal RiftPortalStyle PortalStyle;
        internal double PortalRetryAt;
        internal string QuestReadyPresentedToken = "";
    }

    /// <summary>
    /// Per-member state within a session. Token is a fresh 32-hex-digit GUID without dashes for
    /// each instance, Phase starts as "support", and Eligible starts true while every other flag
    /// starts false.
    /// </summary>
    private sealed class Member
    {
        internal long Peer;
        internal long Character;
        internal string Token = Guid.NewGuid().ToString("N");
        internal string Phase = "support";
        internal Vector3 Origin;
        internal float Yaw;
        internal int Participant;
        internal bool Requested;
        internal bool Ready;
        internal bool FromHub;
        internal bool Eligible = true;
        internal bool PointGranted;
        internal bool UiBlocked;
        internal bool Arrived;
        internal bool QuestRecovery;
        internal bool QuestAdmitted;
        internal string CharacterEpoch = "";
        internal long EndlessGeneration;
        internal long EndlessDropGeneration;
        internal long EndlessBossEpoch;
        internal double Deadline;
        internal double NextSend;
        internal bool EndlessDropReady;
        internal bool EndlessRemoved;
        internal long DismissedBefore;
    }

    /// <summary>
    /// State for one rift run. Each session creates its own Run GUID and its own
    /// CancellationTokenSource. TraderRoom and QuestPreparationFrame start at -1 rather than 0.
    /// </summary>
    private sealed class Session
    {
        internal int Slot;
        internal int QuestPreview;
        internal string Run = Guid.NewGuid().ToString("N");
        internal CancellationTokenSource Cancel = new();
        internal BeyondDifficultyPreset Difficulty;
        internal CreaturePower? TabletBaseline;
        internal CreaturePower? TabletXpBaseline;
        internal RiftPlan Plan;
        internal RiftWalkPlanData Data;
        internal RiftNativeScene Scene;
        /// <summary>
        /// Background planning that yields a navigation plan together with a failure text.
        /// </summary>
        internal Task<(RiftPlan Navigation, string Failure)> Planning;
        internal long Opener;
        internal long TabletSequence;
        internal long LeaderPeer;
        internal long LeaderCharacter;
        internal long ClearLeaderCharacter;
        internal int TraderRoom = -1;
        internal int TraderProbe;
        internal Vector3 ClearLeaderPosition;
        internal Vector3 TraderPosition;
        internal bool TraderReady;
        internal double NextTraderProbe;
        internal Vector3 Gate;
        internal float GateYaw;
        internal double PreparationDeadline;
        internal double PreparationStarted;
        internal double GateUntil;
        internal double NextGate;
        internal bool Published;
        internal bool EverEntered;
        internal bool Closing;
        internal bool Resetting;
        internal bool Tracked;
        internal bool Paid;
        internal bool PaymentQueued;
        internal bool PaymentComplete;
        internal bool Cleared;
        internal bool NoEntryClosed;
        internal bool OwnerAbandoned;
        internal string Payment = "";
        internal int QuestPreparationFrame = -1;
        internal Vector3 OpeningPosition;
        /// <summary>
        /// Members are keyed by a long id. The dictionary reference is readonly, but members are
        /// added and removed through it.
        /// </summary>
        internal readonly Dictionary<long, Member> Members = new();
        internal RiftCombatJournal Journal;
        internal RiftCombatDirector Combat;
        internal QuestAmbushDirector Ambush;
        internal QuestRescueDirector Rescue;
        internal QuestBalrogDirector Balrog;
        internal readonly RiftBloodmistLedger Bloodmist = new();
        internal readonly Dictionary<long, RiftBloodmistOfferState> BloodmistOffers = new();
        internal long BloodmistRevision;
        internal string ClosingReason = "";
        internal bool QuestBossPublished;
        internal bool QuestRecoveryOnly;
        internal bool QuestInteractionUsed;
        internal Beyond.Core.QuestDiscardConsent QuestDiscardConsent;
        internal double NextQuestScene;
        internal RiftEncounterPlan Encounters;
        internal double NextPlay;
        internal readonly ShrineSession Shrines = new();
        internal EndlessSession Endless;
    }

    private sealed class TabletTreasureOffer
    {
        internal EmpoweredTabletChestPlacement Placement;
        internal EndlessRiftStreamRoom Room;
        internal RiftCombatJournal Journal;
        internal string Identity = "";
        internal int Probe;
        internal bool Offered;
        internal bool Skipped;
        internal bool Attempted;
        internal bool Published;
        internal Vector3 Position;
        internal float Yaw;
        internal double NextSend;
        internal EmpoweredTabletChest Art;
    }

    /// <summary>
    /// Offers are keyed by room and index together, so one room can hold several offers. Count is a
    /// separate field and is not tied to Offers.Count.
    /// </summary>
    private sealed class TabletTreasureState
    {
        internal readonly Dictionary<(long Room, int Index), TabletTreasureOffer> Offers = new();
        internal int Count;
    }

    private sealed class TabletTreasureClientOffer
    {
        internal long Room;
        internal int Index;
        internal Vector3 Position;
        internal float Yaw;
        internal string Identity = "";
        internal bool Claimed;
        internal bool OwnsArt;
        internal EmpoweredTabletChest Art;
    }

    /// <summary>
    /// Streaming state for an endless run. The wanted range starts at 0 through 3 and Generation
    /// starts at 1. CompletedBoss, TraderBoss, DropId and PinProbeId start at -1.
    /// </summary>
    private sealed class EndlessSession
    {
        internal uint Seed;
        internal RiftNativeStreamScene Stream;
        internal EndlessRiftStreamPlan Window;
        internal Task<EndlessRiftStreamPlan> Planning;
        internal long WantedFirst;
        internal long WantedLast = 3;
        internal long WalkGeneration;
        internal long WalkBossEpoch;
        internal long Generation = 1;
        internal long Forward;
        internal long MinimumSpine;
        internal long CompletedBoss = -1;
        internal bool InitialReady;
        internal bool Failed;
        internal bool TraderReady;
        internal bool DropActorsCleared;
        internal long TraderBoss = -1;
        internal Vector3 TraderPoint;
        internal long DropGeneration;
        internal long DropId = -1;
        internal int TraderProbe;
        internal int DropStage;
        internal double NextState;
        internal double NextDropSend;
        internal double NextDropProbe;
        internal double NextRewardRetry;
        internal double NextStallLog;
        internal double DropStarted;
        internal double NextDropWarning;
        internal int PreparationTurn;
        internal long PreparationVisits;
        internal long GeometrySteps;
        internal long PropertySteps;
        internal readonly HashSet<long> Pins = new();
        internal readonly Dictionary<long, string> PinReasons = new();
        internal readonly Dictionary<long, EndlessTraderNode> Traders = new();
        internal EndlessPropertyProbe Probe;
        internal long[] Party = Array.Empty<long>();
        /// <summary>
        /// The initial status line is passed through L.Wire before it is stored.
        /// </summary>
        internal string Status = L.Wire("Preparing connected rooms; walk forward to explore.");
        internal string StallReason = "";
        internal string WindowStall = "";
        internal string DropWait = "";
        internal EndlessLooseItemCleanup DropCleanup;
        internal readonly Dictionary<long, SupplyRoom> Supplies = new();
        internal EndlessPropertyProbe PinProbe;
        internal long PinProbeId = -1;
    }

    private sealed class EndlessTraderNode
    {
        internal long RoomId;
        internal Vector3 Point;
        internal int Probe;
        internal bool Ready;
    }

    private sealed class StreamRoomCombat
    {
        internal RiftStreamEncounter Frozen;
        internal EndlessRiftStreamRoom Descriptor;
        internal RiftCombatDirector Director;
        internal RiftCombatJournal Journal;
        internal int AccountedBounty;
        internal bool Retired;
    }

    private sealed class StreamBossClear
    {
        internal long Ordinal;
        internal int Bounty;
        internal RiftStreamEncounter Frozen;
        /// <summary>
        /// Each survivor pairs a character id with the origin recorded for it.
        /// </summary>
        internal List<(long Character, Vector3 Origin)> Survivors = new();
    }

    /// <summary>
    /// Combat bookkeeping for the endless stream. NativeRetirementBudget starts at 8, and
    /// PlanningId and RoamingCursor start at -1.
    /// </summary>
    private sealed class StreamCombatState
    {
        internal readonly Dictionary<long, StreamRoomCombat> Rooms = new();
        internal readonly Dictionary<long, EndlessBossChoice> BossChoices = new();
        internal StreamBossSelection SelectionIntent;
        internal long SelectionEpoch;
        internal double NextSelectionWrite;
        internal double NextSelectionWarning;
        internal Task<RiftStreamEncounter> Planning;
        internal long PlanningId = -1;
        internal Task<RiftStreamEncounter> Preflight;
        internal bool PreflightValidated;
        internal bool SelectionWriteFailed;
        internal RiftStreamEncounter FirstBoss;
        internal CreaturePower Baseline;
        internal CreaturePower XpFloor15;
        internal StreamBossClear Pending;
        internal double NextPlay;
        internal double NextPopulationAudit;
        internal double NextBossWaitWarning;
        internal int CycleBounty;
        internal int NativeRetirementBudget = 8;
        internal long RoamingCursor = -1;
    }

    /// <summary>
    /// An incremental scan of the native objects inside a footprint. The constructor fixes the list
    /// of sectors, and each Step call advances through it, either loading one sector or examining
    /// up to 32 of its records. The first blocking object ends the scan with Clear false.
    /// </summary>
    private sealed class EndlessPropertyProbe
    {
        private readonly RiftWalkRectangle[] _footprint;
        private readonly bool _allowLooseItems;
        private int _sector;
        private int _record;
        private bool _loaded;
        internal bool Finished { get; private set; }
        internal bool Clear { get; private set; }
        internal string Status { get; private set; } = "Checking section property.";
        internal string Rejection { get; private set; } = "";
        private readonly List<Vector2s> _sectors = new();
        private readonly List<ZDO> _nearby = new();

        internal EndlessPropertyProbe(
            RiftWalkRectangle[] footprint,
            bool allowLooseItems = false)
        {
            _footprint = footprint;
            _allowLooseItems = allowLooseItems;
            // The hash set removes sectors shared by overlapping rectangles, while the list keeps
            // the order in which sectors were first found, so scanning order is deterministic.
            var sectors = new HashSet<Vector2s>();
            foreach (var rectangle in footprint)
            {
                // The low and high corners of each rectangle's x/z bounding box are mapped to
                // zones with y set to 0, and every zone between them is visited.
                var low = ZoneSystem.GetZone(new Vector3(
                    rectangle.x - rectangle.halfX,
                    0f,
                    rectangle.z - rectangle.halfZ));
                var high = ZoneSystem.GetZone(new Vector3(
                    rectangle.x + rectangle.halfX,
                    0f,
                    rectangle.z + rectangle.halfZ));
                for (var y = low.y; y <= high.y; y++)
                {
                    // Inside checked, the casts to short throw OverflowException when a zone
                    // coordinate falls outside the short range, instead of wrapping to a different
                    // sector.
                    checked
                    {
                        for (var x = low.x; x <= high.x; x++)
                        {
                            var sector = new Vector2s((short)x, (short)y);
                            if (!sectors.Add(sector)) continue;
                            _sectors.Add(sector);
                        }
                    }
                }
            }

            // More than 256 distinct sectors throws at construction, so Step never runs on an
            // oversized footprint.
            if (_sectors.Count > 256)
            {
                throw new InvalidOperationException(
                    "Endless property probe exceeds its reserved-sector " +
                    "limit.");
            }
        }

        /// <summary>
        /// Each call does exactly one thing: block when native managers are missing, finish clean
        /// when every sector is done, load the next sector, or examine up to 32 records. For
        /// example, a sector holding 70 records takes one loading call and then calls covering 32,
        /// 32 and 6 records; the last of these also moves on to the next sector.
        /// </summary>
        internal void Step()
        {
            if (Finished) return;
            // This check runs on every call, so managers that disappear partway through the scan
            // still block it.
            if (ZDOMan.instance == null || ZNetScene.instance == null)
            {
                Block("Native property authority is unavailable.");
                return;
            }

            // This is the only place that sets Clear to true. An empty footprint reaches it on the
            // first Step.
            if (_sector >= _sectors.Count)
            {
                Finished = Clear = true;
                Status = "Section property check complete.";
                return;
            }

            if (!_loaded)
            {
                // The list is cleared first so that the search fills it with this sector's objects
                // only.
                _nearby.Clear();
                ZDOMan.instance.FindSectorObjects(
                    _sectors[_sector],
                    new SimulationDistance(0, 0, true),
                    _nearby,
                    null);
                // A sector with more records than MaximumTabletChestItemBytes blocks the probe
                // instead of being scanned. Loading then returns, so loading and examining never
                // happen in the same call.
                if (_nearby.Count > MaximumTabletChestItemBytes)
                {
                    Block("Section property scan exceeds its record bound; " +
                          "evidence retained.");
                    return;
                }

                _record = 0;
                _loaded = true;
                return;
            }

            // The cap of 32 records per call bounds the work done in one step.
            for (var processed = 0; processed < 32 &&
                                    _record < _nearby.Count; processed++)
            {
                var data = _nearby[_record++];
                // Null or invalid records are skipped without blocking.
                if (data == null || !data.IsValid()) continue;
                var position = data.GetPosition();
                // Only objects whose full position lies inside a footprint rectangle can block;
                // everything else in the sector is ignored.
                if (!RiftWalkContent.Contains(
                        _footprint,
                        position.x,
                        position.y,
                        position.z)) continue;
                var prefab = ZNetScene.instance.GetPrefab(data.GetPrefab());
                // A prefab hash that the scene cannot resolve blocks the scan, because such
                // content cannot be classified.
                if (prefab == null)
                {
                    Block("Unknown native content prevents section " +
                          "recycling; evidence retained.",
                        data,
                        "unknown-prefab");
                    return;
                }

                if (prefab.GetComponent<TombStone>() != null)
                {
                    Block("A grave remains in this section.",
                        data,
                        "grave");
                    return;
                }

                // Containers block only when RiftSupplyChest.CanRetire refuses them. Its reason
                // becomes the status, under the classification container-or-supply.
                if (prefab.GetComponent<Container>() != null &&
                    !RiftSupplyChest.CanRetire(
                        data,
                        out var reason))
                {
                    Block(
                        reason,
                        data,
                        "container-or-supply");
                    return;
                }

                // Loose items block unless the probe was built with allowLooseItems. The checks
                // run in order, so the first one that matches decides the classification.
                if (!_allowLooseItems && prefab.GetComponent<ItemDrop>() != null)
                {
                    Block("Loose items remain in this section.",
                        data,
                        "loose-item");
                    return;
                }
            }

            // When records remain, the probe stays on this sector and the next call continues from
            // _record.
            if (_record < _nearby.Count) return;
            _sector++;
            _loaded = false;
            _nearby.Clear();
        }

        /// <summary>
        /// Sets Finished with Clear false, so later Step calls return at once. Rejection holds the
        /// classification and, when an object is given, its uid, prefab hash and position, for
        /// example "classification=grave native=… prefab=… position=…". With no object, only
        /// "classification=property-authority" is stored.
        /// </summary>
        private void Block(
            string status,
            ZDO data = null,
            string kind = "property-authority")
        {
            Finished = true;
            Clear = false;
            Status = status;
            Rejection = "classification=" + kind +
                        (data == null
                            ? ""
                            : " native=" + data.m_uid + " prefab=" +
                              data.GetPrefab() + " position=" +
                              data.GetPosition());
        }
    }

    private sealed class StreamBossSelection
    {
        internal EndlessBossChoice Choice;
        internal RiftStreamEncounter Frozen;
        internal long LeaderPeer;
        internal long LeaderCharacter;
        internal Vector3 Position;
    }

    private sealed class DeveloperQuestEntry
    {
        internal Player Owner;
        internal PlayerProfile Profile;
        internal ZNetScene Scene;
        internal long World;
        internal long Character;
        internal int Quest;
        internal string Run = "";
        internal string Token = "";
        internal double Deadline;
    }

    private sealed class QuestRecoveryEntry
    {
        internal Player Owner;
        internal PlayerProfile Profile;
        internal ZNetScene Scene;
        internal long World;
        internal long Character;
        internal long DismissedBefore;
        internal QuestRetainedState Target;
        internal string Epoch = "";
        internal string HubRun = "";
        internal string HubToken = "";
        internal double Deadline;
    }

    /// <summary>
    /// Each participant owns its own progress instance. Revision and ClaimToken start at 0 and
    /// empty.
    /// </summary>
    private sealed class QuestParticipant
    {
        internal long Character;
        internal readonly QuestExpeditionProgress Progress = new();
        internal long Revision;
        internal RiftWalkPacket BossVictory;
        internal string ClaimToken = "";
    }

    /// <summary>
    /// Consumed is read live from Consumption rather than stored separately.
    /// </summary>
    private sealed class ShrineRoom
    {
        internal EndlessRiftStreamRoom Room;
        internal string Id = "";
        internal RiftShrineKind Kind;
        internal bool Rolled;
        internal bool Skipped;
        internal int Probe;
        internal RiftShrineOfferState Offer;
        internal GameObject HostCollider;
        internal readonly RiftShrineConsumption Consumption = new();
        internal bool Consumed => Consumption.Consumed;
    }

    /// <summary>
    /// Chance is stored in basis points computed from 0.1 by RiftShrineRules. Colliders are keyed
    /// with ordinal comparison, which is case-sensitive and independent of culture.
    /// </summary>
    private sealed class ShrineSession
    {
        internal long Revision;
        internal bool Failed;
        internal bool UnavailableLogged;
        internal int Chance = RiftShrineRules.ChanceBasisPoints(0.1f);
        internal readonly Dictionary<long, ShrineRoom> Rooms = new();
        internal readonly Dictionary<int, RiftShrineBuffState> Buffs = new();
        internal readonly Dictionary<string, GameObject> Colliders = new(StringComparer.Ordinal);
    }

    /// <summary>
    /// Items starts as an empty array rather than null.
    /// </summary>
    private sealed class SupplyRoom
    {
        internal EndlessRiftStreamRoom Room;
        internal uint Seed;
        internal int Players;
        internal int Tier;
        internal int Probe;
        internal bool Attempted;
        internal bool Published;
        internal ZDOID Chest;
        internal string[] Items = Array.Empty<string>();
    }

    private sealed class TabletHazardRoom
    {
        internal int Probe;
        internal int Count;
        internal double Start;
        internal readonly List<EmpoweredTabletHazardState> Offers = new();
    }

    /// <summary>
    /// HitCycle starts at long.MinValue, which is below every other long value.
    /// </summary>
    private sealed class TabletHazardView
    {
        internal EmpoweredTabletHazardState Data;
        internal GameObject Root;
        internal LineRenderer Ring;
        internal Material Material;
        internal double Received;
        internal double WarnUntil;
        internal long HitCycle = long.MinValue;
    }
}
