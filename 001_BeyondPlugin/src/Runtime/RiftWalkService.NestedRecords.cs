/*
 * Holds the private state records that RiftWalkService keeps per stream, room, shrine, supply
 * chest, tablet hazard and quest. Most are plain field bags that the service's other partial files
 * fill in and read. EndlessPropertyProbe is the one with behaviour. Its constructor turns
 * footprint rectangles into a list of world zones. The caller then invokes Step repeatedly until
 * Finished is set, reading Clear, Status and Rejection for the verdict. FriendlyMapPoint sits
 * outside the class as an immutable pairing of a map position and a downed flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Beyond.Core;
using BepInEx.Configuration;
using Beyond.Plugin.Integration;
using HarmonyLib;
using Jotunn.Managers;
using Newtonsoft.Json;
using UnityEngine;
using Beyond.Plugin.World;

namespace Beyond.Plugin.Runtime {
    internal sealed partial class RiftWalkService : IDisposable {
        private sealed class StreamBossClear {
            internal long Ordinal;
            internal int Bounty;
            internal RiftStreamEncounter Frozen;
            /// <summary>
            /// Each survivor pairs a player id with a source position, following the tuple's
            /// element names.
            /// </summary>
            internal List<(long player, Vector3 source)> Survivors = new List<(long, Vector3)>();
        }
        private sealed class StreamCombatState {
            internal StreamBossSelection SelectionIntent;
            internal long PlanningId = -1;
            internal long SelectionEpoch;
            internal double NextSelectionWrite;
            internal double NextSelectionWarning;
            internal Task<RiftStreamEncounter> Planning;
            internal Task<RiftStreamEncounter> Preflight;
            internal RiftStreamEncounter FirstBoss;
            internal StreamBossClear Pending;
            internal int CycleBounty;
            internal bool PreflightValidated;
            internal bool SelectionWriteFailed;
            internal CreaturePower Baseline;
            internal CreaturePower XpFloor15;
            internal double NextPlay;
            internal double NextPopulationAudit;
            internal double NextBossWaitWarning;
            /// <summary>
            /// Starts with a budget of 8. The counter is held here so it carries over between calls
            /// that share this state.
            /// </summary>
            internal int NativeRetirementBudget = 8;
            internal long RoamingCursor = -1;
            /// <summary>
            /// Per-room combat state keyed by a long room id. Readonly so the dictionary instance
            /// itself is never replaced, only its contents.
            /// </summary>
            internal readonly Dictionary<long, StreamRoomCombat> Rooms = new Dictionary<long, StreamRoomCombat>();
            internal readonly Dictionary<long, EndlessBossChoice> BossChoices = new Dictionary<long, EndlessBossChoice>();
        }
        /// <summary>
        /// Checks the world objects inside a footprint incrementally across many Step calls so no
        /// single frame scans everything. It ends either clear or blocked by the first offending
        /// object.
        /// </summary>
        private sealed class EndlessPropertyProbe {
            internal bool Finished { get; private set; }
            internal bool Clear { get; private set; }
            internal string Status { get; private set; } = "Checking section property.";
            internal string Rejection { get; private set; } = "";
            private readonly RiftWalkRectangle[] _footprint;
            private readonly bool _allowLooseItems;
            private readonly List<Vector2s> _sectors = new List<Vector2s>();
            private readonly List<ZDO> _nearby = new List<ZDO>();
            /// <summary>
            /// _sector indexes _sectors and _record indexes _nearby. _loaded says whether _nearby
            /// already holds the current sector's objects.
            /// </summary>
            private int _sector, _record;
            private bool _loaded;

            /// <summary>
            /// Converts the low and high corners of each rectangle to zones and enumerates the
            /// inclusive zone grid between them. For example, corners in zones (0,0) and (1,1)
            /// yield four sectors. The HashSet keeps a zone shared by overlapping rectangles from
            /// being scanned twice.
            /// </summary>
            internal EndlessPropertyProbe(RiftWalkRectangle[] footprint, bool allowLooseItems = false) {
                _footprint = footprint; _allowLooseItems = allowLooseItems;
                HashSet<Vector2s> seen = new HashSet<Vector2s>();
                foreach (RiftWalkRectangle area in footprint) {
                    Vector2s low = ZoneSystem.GetZone(new Vector3(area.x - area.halfX, 0, area.z - area.halfZ));
                    Vector2s high = ZoneSystem.GetZone(new Vector3(area.x + area.halfX, 0, area.z + area.halfZ));
                    for (int y = low.y; y <= high.y; y++) for (int x = low.x; x <= high.x; x++)
                        if (seen.Add(checked(new Vector2s((short)x, (short)y)))) _sectors.Add(new Vector2s((short)x, (short)y));
                }
                // The limit is checked only after every rectangle has been enumerated, so an
                // oversized footprint fails at construction rather than during Step.
                if (_sectors.Count > 256) throw new InvalidOperationException("Endless property probe exceeds its reserved-sector limit.");
            }
            /// <summary>
            /// Does one unit of work per call. With an empty footprint, the first call that passes
            /// the authority check finishes clear.
            /// </summary>
            internal void Step() {
                if (Finished) return;
                // Missing native managers block rather than wait. Once blocked, later Step calls
                // return immediately.
                if (ZDOMan.instance == null || ZNetScene.instance == null) { Block("Native property authority is unavailable."); return; }
                if (_sector >= _sectors.Count) { Finished = Clear = true; Status = "Section property check complete."; return; }
                // Loading a sector consumes a whole call. Records are examined only from the next
                // call onward.
                if (!_loaded) {
                    _nearby.Clear();
                    ZDOMan.instance.FindSectorObjects(_sectors[_sector], new SimulationDistance(0, 0, true), _nearby, null);
                    // A sector holding more records than MaximumTabletChestItemBytes blocks the
                    // probe instead of being scanned.
                    if (_nearby.Count > MaximumTabletChestItemBytes) { Block("Section property scan exceeds its record bound; evidence retained."); return; }
                    _record = 0; _loaded = true; return;
                }
                // At most 32 records are checked per call. A 70-record sector therefore takes one
                // load call plus three scan calls (32, 32, 6), and the last of those advances to
                // the next sector.
                for (int processed = 0; processed < 32 && _record < _nearby.Count; processed++) {
                    ZDO data = _nearby[_record++];
                    if (data == null || !data.IsValid()) continue;
                    Vector3 p = data.GetPosition();
                    // Zones are larger than the rectangles, so objects outside the footprint are
                    // skipped.
                    if (!RiftWalkContent.Contains(_footprint, p.x, p.y, p.z)) continue;
                    // Checks run in this order: unknown prefab, grave, container the supply chest
                    // rules refuse to retire, then loose items unless allowed. The first match
                    // ends the probe.
                    GameObject prefab = ZNetScene.instance.GetPrefab(data.GetPrefab()); if (prefab == null) { Block("Unknown native content prevents section recycling; evidence retained.", data, "unknown-prefab"); return; }
                    if (prefab.GetComponent<TombStone>() != null) { Block("A grave remains in this section.", data, "grave"); return; }
                    if (prefab.GetComponent<Container>() != null && !RiftSupplyChest.CanRetire(data, out string status)) { Block(status, data, "container-or-supply"); return; }
                    if (!_allowLooseItems && prefab.GetComponent<ItemDrop>() != null) { Block("Loose items remain in this section.", data, "loose-item"); return; }
                }
                // Only when the sector's list is exhausted does the probe move on and force a
                // fresh load.
                if (_record >= _nearby.Count) { _sector++; _loaded = false; _nearby.Clear(); }
            }
            /// <summary>
            /// Rejection takes the form "classification=grave native=… prefab=… position=…".
            /// Without an object it is just the classification, defaulting to "property-authority".
            /// </summary>
            private void Block(string status, ZDO data = null, string kind = "property-authority") {
                Finished = true; Clear = false; Status = status;
                Rejection = "classification=" + kind + (data == null ? "" : " native=" + data.m_uid + " prefab=" + data.GetPrefab() + " position=" + data.GetPosition());
            }
        }
        private sealed class StreamBossSelection {
            internal EndlessBossChoice Choice;
            internal RiftStreamEncounter Frozen;
            internal long LeaderPeer;
            internal long LeaderCharacter;
            internal Vector3 Position;
        }
        private sealed class OptionalPeerSupport {
            internal long Character;
            internal ZNetPeer Connection;
            internal double Until;
            internal RiftOptionalRoster Roster;
        }
        private sealed class DeveloperQuestEntry {
            internal Player Owner; internal PlayerProfile Profile; internal ZNetScene Scene;
            internal long World, Character;
            internal string Run = "", Token = "";
            internal int Quest;
            internal double Deadline;
        }
        private sealed class QuestRecoveryEntry {
            internal Player Owner; internal PlayerProfile Profile; internal ZNetScene Scene;
            internal long World, Character, DismissedBefore;
            internal string Epoch = "", HubRun = "", HubToken = "";
            internal QuestRetainedState Target;
            internal double Deadline;
        }
        private sealed class QuestParticipant {
            internal long Character, Revision;
            internal readonly QuestExpeditionProgress Progress = new QuestExpeditionProgress();
            internal RiftWalkPacket BossVictory;
            internal string ClaimToken = "";
        }
        private sealed class ShrineRoom {
            internal readonly RiftShrineConsumption Consumption = new RiftShrineConsumption();
            /// <summary>
            /// Read-only view of Consumption.Consumed, so there is a single source of truth for
            /// consumption.
            /// </summary>
            internal bool Consumed { get => Consumption.Consumed; }
            internal EndlessRiftStreamRoom Room;
            internal string Id = "";
            internal RiftShrineKind Kind;
            internal bool Rolled, Skipped;
            internal int Probe;
            internal RiftShrineOfferState Offer;
            internal GameObject HostCollider;
        }
        private sealed class ShrineSession {
            internal long Revision;
            internal bool Failed, UnavailableLogged;
            /// <summary>
            /// The default chance is computed from 0.10 by RiftShrineRules.ChanceBasisPoints rather
            /// than written as a literal.
            /// </summary>
            internal int Chance = RiftShrineRules.ChanceBasisPoints(0.10f);
            internal readonly Dictionary<long, ShrineRoom> Rooms = new Dictionary<long, ShrineRoom>();
            internal readonly Dictionary<int, RiftShrineBuffState> Buffs = new Dictionary<int, RiftShrineBuffState>();
            /// <summary>
            /// Colliders are keyed by string with ordinal comparison, so keys match exactly and
            /// case-sensitively.
            /// </summary>
            internal readonly Dictionary<string, GameObject> Colliders = new Dictionary<string, GameObject>(StringComparer.Ordinal);
        }
        private sealed class SupplyRoom {
            internal readonly RiftSupplyPlacementProgress Placement = new RiftSupplyPlacementProgress();
            internal EndlessRiftStreamRoom Room;
            internal uint Seed;
            internal int Players, Tier;
            internal ZDOID Chest;
            internal string[] Items = Array.Empty<string>();
            /// <summary>
            /// Counts rejections per string key using ordinal comparison.
            /// </summary>
            internal readonly Dictionary<string, int> Rejections = new Dictionary<string, int>(StringComparer.Ordinal);
        }
        private sealed class TabletHazardRoom {
            internal int Probe, Count;
            internal double Start;
            internal readonly List<EmpoweredTabletHazardState> Offers = new List<EmpoweredTabletHazardState>();
        }
        private sealed class TabletHazardView {
            internal EmpoweredTabletHazardState Data;
            internal GameObject Root;
            internal LineRenderer Ring;
            internal Material Material;
            internal double Received, WarnUntil;
            /// <summary>
            /// Starts at long.MinValue so that any real cycle value compares as different.
            /// </summary>
            internal long HitCycle = long.MinValue;
        }
        /// <summary>
        /// A single mutable counter. Auto layout lets the runtime choose the field arrangement.
        /// </summary>
        [StructLayout(LayoutKind.Auto)] private struct Tally {
            public int count;
        }
    }
    /// <summary>
    /// Immutable snapshot of a friendly player's map position and whether they are downed.
    /// </summary>
    internal readonly struct FriendlyMapPoint {
        internal readonly Vector3 Position;
        internal readonly bool Downed;
        internal FriendlyMapPoint(Vector3 position, bool downed) { Position = position; Downed = downed; }
    }
}
