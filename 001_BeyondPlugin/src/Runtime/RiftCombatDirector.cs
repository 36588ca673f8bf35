/*
 * Runs one rift encounter. It keeps one Actor record per planned encounter actor, checks each
 * birth point with physics probes and pathfinding, accepts death reports and turns them into
 * bounty, counters and reward publications, and retires or culls native bodies. The _actors array,
 * the journal, the carrier wing and the optional uber balrog director are shared by every query
 * and retirement path. The constructor binds the aquatic run first. PrepareNavigation is then
 * polled until every warm room has been poked. ReportDeath feeds Death, and Retire sets Stopped,
 * after which most queries report nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Beyond.Core;
using Beyond.Plugin.Integration;
using Beyond.Plugin.World;
using HarmonyLib;
using UnityEngine;
using AgentType = Pathfinding.AgentType;

namespace Beyond.Plugin.Runtime
{
    internal sealed partial class RiftCombatDirector
    {
        /// <summary>
        /// Binds the non-public Pathfinding "PokeArea" method once, through Harmony reflection,
        /// into a typed delegate. WarmNavigation calls it with the pathfinder instance, a room
        /// centre and an agent type.
        /// </summary>
        private static readonly PokeAreaCall PokeArea = AccessTools.MethodDelegate<PokeAreaCall>(AccessTools.Method(typeof(Pathfinding), "PokeArea"));
        private readonly string _run; private readonly int _slot; private readonly RiftPlan _layout; private readonly RiftNativeScene _scene;
        /// <summary>
        /// Holds the streamed room digest when a logical room is present, and otherwise the plan
        /// content hash. The constructor passes it to BindAquaticRun.
        /// </summary>
        private readonly string _aquaticRoomIdentity;
        private readonly CreaturePower _baseline; private readonly CreaturePower _xpFloor15; private readonly RiftCombatJournal _journal;
        private readonly PovAdapter _pov = new();
        /// <summary>
        /// Death reports waiting for native proof, keyed by actor index. Only the first report for
        /// an actor is stored, and later reports for that actor combine their bloodmist proof with
        /// the stored one.
        /// </summary>
        private readonly Dictionary<int, PendingDeath> _deathReports = new();
        /// <summary>
        /// Parallel to Plan.Actors, so an index into this array is also an index into the plan.
        /// ReportDeath and CloseClearedInitialEncounter index it directly.
        /// </summary>
        private readonly Actor[] _actors;
        private readonly RiftCarrierWing _wings;
        /// <summary>
        /// Has a value only for continuous streamed combat. With a value, the constructor demands a
        /// 64-digit hex identity, Exact checks the logical-room key, and CombatOrdinal decodes the
        /// chapter from it.
        /// </summary>
        private readonly long? _logicalRoom;
        private readonly bool _sideRoute;
        /// <summary>
        /// Latches once CloseClearedInitialEncounter has retired the unborn actors, so closing
        /// happens at most once.
        /// </summary>
        private bool _initialEncounterClosed;
        /// <summary>
        /// Negative means no checkpoint has been authorized, and Exact then skips the checkpoint
        /// and epoch comparison.
        /// </summary>
        private long _checkpoint = -1;
        private long _selectionEpoch;
        private double _next;
        private int _instanceLiving;
        private double _capacityWarning;
        private bool _bountyFrozen;
        private Func<IReadOnlyList<(long User, Vector3 Position)>> _uberFighters;
        private Action<long, string> _uberWeapon;
        private Func<int> _uberPopulation;
        private QuestBalrogDirector _uberBalrog;
        /// <summary>
        /// Per-reason rejection counts and the time before which the next log line for that reason
        /// is suppressed.
        /// </summary>
        private readonly Dictionary<int, double> _missingUntil = new();
        private readonly Dictionary<int, int> _currentWaves = new();
        private readonly Dictionary<string, (int Count, double Until)> _placementWaits = new(StringComparer.Ordinal);
        /// <summary>
        /// Fixed four-entry hit buffer for non-allocating overlap queries. Only whether the count
        /// is above zero matters, plus the first hit's name for logging.
        /// </summary>
        private readonly Collider[] _placementHits = new Collider[4];
        /// <summary>
        /// Distinct (room, agent type) pairs of wave-0 actors, built lazily by WarmNavigation.
        /// _warmIssued holds the indices into this list that have already been poked.
        /// </summary>
        private readonly List<(int Room, AgentType Agent)> _warmRooms = new();
        private readonly HashSet<int> _warmIssued = new();
        private readonly Dictionary<int, double> _placementRetry = new();
        /// <summary>
        /// Per actor slot, the next alternate-placement candidate, so that successive
        /// TryBirthPosition calls walk through the candidate ring instead of retrying the same two.
        /// </summary>
        private readonly Dictionary<int, int> _alternateCursor = new();
        private readonly Dictionary<int, RiftRoomBlueprint> _placementBlueprints = new();
        private readonly List<(Actor Actor, Vector3 Point, Vector3 Approach, int Priority, float FloorY)> _birthCandidates = new();
        /// <summary>
        /// Rooms being approached. WarmNavigation outside preparation pokes only rooms equal or
        /// adjacent to one of these entries.
        /// </summary>
        private readonly List<(Vector3 Anchor, int Room)> _approaching = new();
        /// <summary>
        /// Reason of the most recent PlacementWaiting call. BirthPosition clears it on entry, and
        /// TryBirthPosition reads it to decide whether alternates are worth trying.
        /// </summary>
        private string _lastPlacementReason = "";
        private IReadOnlyList<RiftBattlePad> _uberPads = Array.Empty<RiftBattlePad>();
        /// <summary>
        /// Data keys stamped on native actor records. Exact compares them to this director's
        /// logical room, checkpoint and selection epoch.
        /// </summary>
        internal const string LogicalRoomKey = "mellarel.beyond.rift.logical-room";
        internal const string CheckpointKey = "mellarel.beyond.rift.checkpoint";
        internal const string SelectionEpochKey = "mellarel.beyond.rift.selection-epoch";
        /// <summary>
        /// Accepts a swimming birth point only after a chain of checks: valid swim depth and water
        /// reserve, authored submerged floor, settled local water, room to float above the floor,
        /// an unobstructed capsule, no living body nearby, and a swim path to a pool route point.
        /// Each failure goes through PlacementWaiting, which returns false. On success, point holds
        /// the depth-adjusted position.
        /// </summary>
        private bool AquaticBirthPosition(RiftEncounterActor actor, GameObject prefab, Vector3 requested, Vector3 approach, float radius, float height, out Vector3 point)
        {
            point = requested;
            RiftAquaticRoom room = _scene.AquaticRoom(actor.RoomIndex);
            Character body = prefab.GetComponent<Character>();
            // NaN marks a missing Character component, and the finiteness test in the next check
            // rejects it.
            float depth = body != null ? body.m_swimDepth : float.NaN;
            // Swim depth must lie in [0, 0.85]. The water check pads the radius and depth by 0.25
            // and outputs the room's liquid surface height in liquid.
            if (room == null || !float.IsFinite(depth) || depth < 0 || depth > .85f || !room.WaterAt(requested, radius + .25f, depth + .25f, out float liquid)) return PlacementWaiting(actor, "aquatic-pad", "no complete native swimming-depth reserve", requested, approach, radius, height);
            int mask = LayerMask.GetMask("static_solid");
            // Casts down 3 m from 1.5 m above the request. The hit must belong to this aquatic
            // room and lie within 0.25 m of the requested height.
            if (!Physics.Raycast(requested + Vector3.up * 1.5f, Vector3.down, out var floor, 3, mask, QueryTriggerInteraction.Ignore) || !floor.transform.IsChildOf(room.transform) || Math.Abs(floor.point.y - requested.y) > .25f) return PlacementWaiting(actor, "aquatic-floor", "authored submerged support is absent", requested, approach, radius, height);
            // The live liquid level sampled 0.15 m above the pad must agree with the room's water
            // within 0.03 m. Otherwise the native water volume is treated as not yet in contact.
            if (Math.Abs(Floating.GetLiquidLevel(requested + Vector3.up * .15f, 1, LiquidType.All) - liquid) > .03f) return PlacementWaiting(actor, "aquatic-water", "native local water contacts are not ready", requested, approach, radius, height);
            // Places the body at the swim depth below the surface, keeping the requested x and z.
            // For example, a surface at 10 with depth 0.5 gives y = 9.5.
            point = new Vector3(requested.x, liquid - depth, requested.z);
            // Needs at least 0.15 m between the body point and the floor. For example, a floor at
            // 9.4 under y 9.5 leaves only 0.1 m, so placement waits.
            if (point.y - floor.point.y < .15f) return PlacementWaiting(actor, "aquatic-depth", "native body cannot float above the submerged bottom", point, approach, radius, height);
            // Reads the prefab capsule and its absolute world scale so that the overlap test below
            // matches the scaled body.
            CapsuleCollider c = prefab.GetComponent<CapsuleCollider>(); Vector3 l = c.transform.lossyScale; float sx = Math.Abs(l.x), sy = Math.Abs(l.y), sz = Math.Abs(l.z);
            // The radius scales by the larger of the two axes perpendicular to the capsule
            // direction. For example, a Y-aligned capsule of radius 0.5 with scale (2,3,1) gets
            // 0.5 × max(2,1) = 1.0.
            float cr = c.radius * (c.direction == 0 ? Math.Max(sy, sz) : c.direction == 1 ? Math.Max(sx, sz) : Math.Max(sx, sy));
            // The height scales by the axis along the capsule direction. In the same example, a
            // height of 2 becomes 2 × 3 = 6.
            float hh = c.height * (c.direction == 0 ? sx : c.direction == 1 ? sy : sz);
            Quaternion rot = _scene.RoomRotation(actor.RoomIndex);
            Vector3 axis = c.direction == 0 ? Vector3.right : c.direction == 2 ? Vector3.forward : Vector3.up;
            // The capsule centre is offset by the scaled local centre and turned by the room
            // rotation. The half segment is half the height minus the radius, clamped at zero, so
            // 6 and 1.0 give 2.0 each way.
            Vector3 center = point + rot * Vector3.Scale(c.center, l), half = rot * axis * Math.Max(0, hh * .5f - cr);
            // Any static_solid hit within the capsule, inflated by 0.025 m, blocks the birth.
            if (Physics.OverlapCapsuleNonAlloc(center - half, center + half, cr + .025f, _placementHits, mask, QueryTriggerInteraction.Ignore) > 0) return PlacementWaiting(actor, "aquatic-clearance", "native aquatic body is obstructed", point, approach, radius, height);
            // Only living characters within one body height vertically are considered. Horizontal
            // clearance must exceed both radii plus 0.5 m.
            foreach (Character character in Character.GetAllCharacters())
                if (character != null && !character.IsDead() && Math.Abs(character.transform.position.y - point.y) < height)
                {
                    Vector2 d = new(character.transform.position.x - point.x, character.transform.position.z - point.z);
                    if (d.sqrMagnitude < Mathf.Pow(radius + character.GetRadius() + .5f, 2)) return PlacementWaiting(actor, "aquatic-occupied", "living body occupies the wet reserve", point, approach, radius, height);
                }
            if (Pathfinding.instance == null) return PlacementWaiting(actor, "aquatic-navigation", "native navigation is unavailable", point, approach, radius, height);
            // tested counts candidate route points across all pools, which caps the path queries
            // made in one call.
            AgentType agent = prefab.GetComponent<MonsterAI>().m_pathAgentType; int tested = 0;
            Vector3 localActor = room.transform.InverseTransformPoint(point);
            foreach (RiftAquaticPool pool in room.Blueprint.Aquatic.Pools)
            {
                // Pool containment is tested in room-local coordinates with a 0.25 m margin, so
                // only the pool holding the actor supplies route targets.
                if (!pool.Contains(localActor.x, localActor.z, radius + .25f)) continue;
                // Tries two route points 2 m on either side of the pool centre along local X, at
                // the pool's swim depth.
                foreach (float off in new[] { -2f, 2f })
                {
                    Vector3 route = room.transform.TransformPoint(new Vector3(pool.X + off, pool.Level - depth, pool.Z));
                    // Skips route points closer than 2 m (a squared distance of 4) and points
                    // outside water. Skipped points are not counted.
                    if ((route - point).sqrMagnitude < 4 || !room.WaterAt(route, radius + .25f, depth + .25f, out _)) continue;
                    // The third usable route point ends the search, so at most two HavePath
                    // queries are made per call.
                    if (tested++ >= 2) return PlacementWaiting(actor, "aquatic-path", "native swimming path is warming or blocked", point, approach, radius, height);
                    if (Pathfinding.instance.HavePath(point, route, agent)) return true;
                }
            }
            // Reached when no pool yielded a usable route with a path.
            return PlacementWaiting(actor, "aquatic-path", "native swimming path is warming or blocked", point, approach, radius, height);
        }

        internal RiftEncounterPlan Plan { get; }
        /// <summary>
        /// An empowered request caps the living limit at 100. For example, a plan limit of 140
        /// becomes 100, and 60 stays 60.
        /// </summary>
        internal int PopulationLimit => _layout.Request.Empowered != null ? Math.Min(100, Plan.LivingLimit) : Plan.LivingLimit;
        internal bool Stopped { get; private set; }
        internal bool Dormant { get; private set; }

        /// <summary>
        /// Non-streamed form: it generates the encounter plan from the layout and passes no logical
        /// room.
        /// </summary>
        internal RiftCombatDirector(string run, int slot, RiftPlan plan, RiftNativeScene scene,
            CreaturePower baseline, CreaturePower xpFloor15, RiftCombatJournal journal) : this(
            run, slot, plan, scene,
            baseline, xpFloor15, journal,
            RiftEncounterSelector.Generate(plan), null)
        {
        }

        internal RiftCombatDirector(string run, int slot, RiftPlan plan, RiftNativeScene scene,
            CreaturePower baseline, CreaturePower xpFloor15, RiftCombatJournal journal,
            RiftEncounterPlan encounters, long? logicalRoom,
            string streamRoomIdentity = null, bool sideRoute = false)
        {
            // Streamed combat must carry a 64-character room identity, because that identity
            // replaces the plan hash for aquatic binding.
            if (logicalRoom.HasValue && (streamRoomIdentity == null || streamRoomIdentity.Length != 64))
                throw new ArgumentException("Continuous combat requires its exact frozen room identity.", nameof(streamRoomIdentity));
            if (logicalRoom.HasValue && streamRoomIdentity.Any(ch => !Uri.IsHexDigit(ch)))
                throw new ArgumentException("Continuous combat room identity must be a 64-character hexadecimal digest.", nameof(streamRoomIdentity));
            // Streamed rooms bind aquatic state to the streamed room digest, and other runs bind
            // it to the plan content hash.
            _aquaticRoomIdentity = logicalRoom.HasValue ? streamRoomIdentity : plan.ContentHash;
            _run = run; _slot = slot; _layout = plan; _scene = scene; _baseline = baseline; _xpFloor15 = xpFloor15; _journal = journal;
            Plan = encounters; _logicalRoom = logicalRoom; _sideRoute = sideRoute;
            // Binds the aquatic run before any placement, because AquaticBirthPosition queries the
            // scene's aquatic rooms.
            _scene.BindAquaticRun(_run, _aquaticRoomIdentity);
            _actors = new Actor[Plan.Actors.Count];
            // Creates one record per planned actor in plan order, all unborn.
            for (int i = 0; i < _actors.Length; ++i) _actors[i] = new Actor { Definition = Plan.Actors[i] };
            // The wing receives the population limit, a journal callback, the child configuration
            // callback and a live adult count. The adult count goes through TryLivingActor, so an
            // identity mismatch can surface from inside the wing.
            _wings = new RiftCarrierWing(_run, _slot, Plan.ContentHash, PopulationLimit, (kind, evidence) => _journal.Append(kind, evidence), ConfigureWingChild, () => AdultLivingCount, _layout.IsEndless);
        }

        /// <summary>
        /// Counts born, not-dead actors whose native record still exists and reports positive
        /// health.
        /// </summary>
        private int AdultLivingCount
        {
            get
            {
                int count = 0;
                foreach (Actor actor in _actors)
                    if (TryLivingActor(actor, out _))
                        count++;
                return count;
            }
        }

        internal int LivingRequiredCount
        {
            get
            {
                int count = 0;
                foreach (Actor actor in _actors)
                    if (actor.Definition.Required && TryLivingActor(actor, out _))
                        count++;
                return count;
            }
        }

        /// <summary>
        /// Returns false for unborn or dead actors and for records missing from ZDOMan. A present
        /// record must still match Exact, or this throws. Missing health data defaults to 1, so the
        /// actor counts as alive.
        /// </summary>
        private bool TryLivingActor(Actor actor, out ZDO native)
        {
            native = actor.Born && !actor.Death ? ZDOMan.instance?.GetZDO(actor.Id) : null;
            if (native == null) return false;
            if (!Exact(actor, native)) throw new InvalidOperationException("A Rift population record changed its exact actor identity.");
            return native.GetFloat(ZDOVars.s_health, 1f) > 0f;
        }

        /// <summary>
        /// Yields adult actors first, then wing children, which are never required, then balrog
        /// samples. Rendered means a scene instance exists. Retiring is set for every adult once
        /// the director is stopped.
        /// </summary>
        internal IEnumerable<(ZDOID Id, Vector3 Position, bool Rendered, bool Retiring, bool Required)> PopulationSamples()
        {
            foreach (Actor actor in _actors)
                if (TryLivingActor(actor, out ZDO native))
                    yield return (actor.Id, native.GetPosition(), ZNetScene.instance?.FindInstance(actor.Id) != null, Stopped || actor.Retired, actor.Definition.Required);
            foreach ((ZDOID id, Vector3 position, bool rendered, bool retiring) in _wings.PopulationSamples())
                yield return (id, position, rendered, retiring, false);
            if (_uberBalrog != null)
                foreach (var sample in _uberBalrog.RiftPopulationSamples())
                    yield return sample;
        }

        /// <summary>
        /// Adds the living adults, the wing children and the balrog's own living count, treating a
        /// missing balrog as zero.
        /// </summary>
        internal int LivingCount => AdultLivingCount + _wings.LivingCount + (_uberBalrog?.RiftLivingCount ?? 0);
        internal int ElitesDefeated { get; private set; }
        internal int BossesDefeated { get; private set; }
        /// <summary>
        /// Three elites are needed, and the count stays at zero or above. For example, one elite
        /// defeated leaves 2, and a completed objective shows 0 whatever the count.
        /// </summary>
        internal int Remaining => Complete ? 0 : Math.Max(0, 3 - ElitesDefeated);
        internal bool Complete => !Stopped && RiftObjectiveRules.Complete(ElitesDefeated, BossesDefeated);
        /// <summary>
        /// True only when the plan has at least one required actor, every required actor is marked
        /// dead, and the director is not stopped. A plan with no required actors always yields
        /// false.
        /// </summary>
        internal bool RequiredBossesDefeated
        {
            get
            {
                bool required = false;
                foreach (Actor actor in _actors)
                    if (actor.Definition.Required)
                    {
                        required = true;
                        if (!actor.Death) return false;
                    }
                return required && !Stopped;
            }
        }
        internal int BirthCount { get; private set; }
        /// <summary>
        /// Checkpoints must be non-negative and end in 9 (for example 19 or 39), with a positive
        /// epoch. Repeating the same pair is a no-op. Any different pair after authorization, after
        /// a birth or after stopping throws.
        /// </summary>
        internal void AuthorizeCheckpoint(long checkpoint, long epoch)
        {
            if (!_logicalRoom.HasValue || checkpoint < 0 || checkpoint % 10 != 9 || epoch <= 0)
                throw new InvalidOperationException("A checkpoint authorization has an invalid continuous identity.");
            if (_checkpoint == checkpoint && _selectionEpoch == epoch) return;
            if (_checkpoint >= 0 || BirthCount != 0 || Stopped) throw new InvalidOperationException("A checkpoint encounter cannot change selection after authorization or birth.");
            _checkpoint = checkpoint;
            _selectionEpoch = epoch;
        }
        internal bool PendingRequiredBirth => PendingRequiredBirthCount > 0;
        /// <summary>
        /// Counts required actors that are not yet born, dead or retired and whose room has no
        /// earlier wave still standing. An earlier actor stands unless it is flagged dead or
        /// retired, or its native record shows health at or below zero or the death flag. An unborn
        /// earlier actor has no record, so it blocks.
        /// </summary>
        internal int PendingRequiredBirthCount
        {
            get
            {
                if (Stopped || Dormant) return 0;
                int pending = 0;
                foreach (var actor in _actors)
                {
                    if (!actor.Definition.Required || actor.Born || actor.Death || actor.Retired) continue;
                    bool ready = true;
                    foreach (var earlier in _actors)
                    {
                        if (earlier.Death || earlier.Retired || earlier.Definition.RoomIndex != actor.Definition.RoomIndex ||
                            earlier.Definition.Wave >= actor.Definition.Wave) continue;
                        ZDO earlierZDO = earlier.Born ? ZDOMan.instance?.GetZDO(earlier.Id) : null;
                        if (earlierZDO == null || (!(earlierZDO.GetFloat(ZDOVars.s_health, 1f) <= 0f) && !earlierZDO.GetBool("mellarel.beyond.rift.death", false)))
                        {
                            ready = false;
                            break;
                        }
                    }
                    if (ready) pending++;
                }
                return pending;
            }
        }
        internal IReadOnlyList<(long User, Vector3 Position)> RequiredBossSurvivors { get; private set; }
        internal int Bounty { get; private set; }
        internal void FreezeBounty() => _bountyFrozen = true;
        /// <summary>
        /// Links are undirected, so either endpoint order matches.
        /// </summary>
        private bool AdjacentRooms(int first, int second)
        {
            foreach (RiftLink link in _layout.Links) if (link.A == first && link.B == second || link.A == second && link.B == first) return true;
            return false;
        }

        /// <summary>
        /// A dormant director reports prepared. Otherwise every wave-0 room/agent pair must have
        /// been poked, and the scene, creatures, balrog support and pathfinder must all be ready.
        /// </summary>
        internal bool NavigationPrepared => Dormant || !Stopped && _scene.Ready && RiftCreatures.Ready && UberReady() &&
            Pathfinding.instance != null && _warmRooms.Count > 0 && _warmIssued.Count == _warmRooms.Count;
        internal string NavigationStatus => $"issued={_warmIssued.Count}/{_warmRooms.Count} stopped={Stopped} dormant={Dormant} sceneReady={_scene.Ready} creaturesReady={RiftCreatures.Ready} pathfinder={Pathfinding.instance != null}";
        /// <summary>
        /// Preparation mode makes every warm room eligible, but WarmNavigation still issues at most
        /// two pokes per 0.1 s. Callers therefore poll this until it returns true.
        /// </summary>
        internal bool PrepareNavigation()
        {
            if (Dormant) return true;
            if (Stopped || !_scene.Ready || !RiftCreatures.Ready || !UberReady() || Pathfinding.instance == null) return false;
            WarmNavigation(true);
            return _warmRooms.Count > 0 && _warmIssued.Count == _warmRooms.Count;
        }
        private double _nextWarm;
        private int _warmCursor;
        /// <summary>
        /// Pokes pathfinding areas round-robin, throttled to one pass per 0.1 s of unscaled time
        /// and at most two pokes per pass. Outside preparation, a room is poked only if it is, or
        /// is linked to, a room in _approaching.
        /// </summary>
        private void WarmNavigation(bool preparation = false)
        {
            if (Pathfinding.instance == null || Time.unscaledTimeAsDouble < _nextWarm) return;
            _nextWarm = Time.unscaledTimeAsDouble + .1;
            // The list is built once, from wave-0 actors only, with duplicate room/agent pairs
            // dropped.
            if (_warmRooms.Count == 0)
            {
                HashSet<(int, AgentType)> seen = new();
                foreach (Actor actor in _actors)
                {
                    RiftEncounterActor d = actor.Definition;
                    if (d.Wave != 0) continue;
                    AgentType agent = EnemyPrefabRegistry.Require(
                        RiftCreatures.PrefabFor(d.Creature)).GetComponent<MonsterAI>().m_pathAgentType;
                    if (seen.Add((d.RoomIndex, agent))) _warmRooms.Add((d.RoomIndex, agent));
                }
                // Sorts rooms linked to room 0 first, because false sorts before true, and then by
                // room index. For example, rooms 4, 1 and 7 with only 7 adjacent become 7, 1, 4.
                _warmRooms.Sort((a, b) => (!AdjacentRooms(0, a.Room)).CompareTo(!AdjacentRooms(0, b.Room)) is var c and not 0 ? c : a.Room.CompareTo(b.Room));
            }
            int issued = 0;
            for (int checkedCount = 0; checkedCount < _warmRooms.Count && issued < 2; ++checkedCount)
            {
                // The cursor keeps growing and is reduced modulo the list size, so scanning
                // resumes where the last pass stopped.
                int cursor = _warmCursor++ % _warmRooms.Count;
                (int room, AgentType agent) = _warmRooms[cursor];
                bool adjacent = preparation;
                foreach ((Vector3 _, int nextRoom) in _approaching)
                    if (room == nextRoom || AdjacentRooms(nextRoom, room)) { adjacent = true; break; }
                if (!adjacent) continue;
                PokeArea(Pathfinding.instance, _scene.RoomCentre(room), agent);
                // Indices are stored in a set, so poking a room again does not raise the issued
                // count past the list size.
                _warmIssued.Add(cursor);
                ++issued;
            }
        }
        /// <summary>
        /// Applies only to streamed rooms with no required actors, and only once. When the closing
        /// rule accepts the dead, living and missing counts, every unborn, unretired actor is
        /// journaled as skipped and marked retired.
        /// </summary>
        private void CloseClearedInitialEncounter(bool missing)
        {
            if (_initialEncounterClosed || _logicalRoom == null || Plan.RequiredCount > 0) return;
            int dead = 0, living = 0;
            foreach (Actor actor in _actors)
            {
                // Born actors count as living only while not retired. Unborn actors count in
                // neither total.
                if (actor.Death) dead++;
                else if (actor.Born && !actor.Retired) living++;
            }
            if (!RiftInitialEncounterRules.ShouldClose(true, Plan.RequiredCount, dead, living, missing)) return;
            List<int> skipped = new();
            foreach (Actor actor in _actors)
                if (!actor.Born && !actor.Retired) skipped.Add(actor.Definition.Slot);
            _journal.Append("initial-encounter-closed", new { room = _logicalRoom, contentHash = Plan.ContentHash, skipped = skipped.ToArray() });
            foreach (int slot in skipped) _actors[slot].Retired = true;
            _initialEncounterClosed = true;
        }
        /// <summary>
        /// Keeps a value within [0.01, 10000]. For example, 0 becomes 0.01 and 20000 becomes 10000.
        /// </summary>
        private static float Clamp(float v) => Mathf.Clamp(v, .01f, 10000f);

        /// <summary>
        /// Streamed rooms return the chapter decoded from the logical room and throw if decoding
        /// fails. Endless layouts return chapter × 10 plus the room index capped at 9 (chapter 3,
        /// room 12 gives 39), with overflow checked. Other layouts return the room index.
        /// </summary>
        private long CombatOrdinal(int roomIndex)
        {
            if (_logicalRoom.HasValue)
            {
                if (!EndlessRiftStreamPlanner.TryDecode(_logicalRoom.Value, out long chapter, out _)) throw new InvalidOperationException("Rift combat has no exact streamed encounter ordinal.");
                return chapter;
            }
            return _layout.IsEndless ? checked(_layout.EndlessChapter * 10L + Math.Min(9, roomIndex)) : roomIndex;
        }

        /// <summary>
        /// Tries the authored point first. Alternates are tried only when the rejection reason was
        /// occupancy, clearance or floor related, because aquatic, path and navigation failures
        /// would not improve by shifting. Each call tests at most two alternates, and the rotating
        /// cursor is saved per slot.
        /// </summary>
        private bool TryBirthPosition(RiftEncounterActor actor, GameObject prefab, Vector3 requested,
            Vector3 approach, out Vector3 point)
        {
            if (BirthPosition(actor, prefab, requested, approach, out point)) return true;
            if (_lastPlacementReason != "occupied" && _lastPlacementReason != "clearance" &&
                _lastPlacementReason != "floor-height" && _lastPlacementReason != "floor") return false;
            // Room blueprints are generated once per room index and cached.
            if (!_placementBlueprints.TryGetValue(actor.RoomIndex, out var room))
                _placementBlueprints.Add(actor.RoomIndex, room = RiftEncounterSelector.Blueprint(_layout,
                    _layout.Rooms[actor.RoomIndex]));
            RiftBodyBounds body = RiftCreatures.MeasureBody(prefab);
            // Uses the larger of the authored and measured radius, matching BirthPosition.
            float radius = Math.Max(actor.BodyRadius, body.Radius);
            bool leader = RiftBirthPlacement.LeaderFirst(actor.Required, actor.Named, radius);
            // Alternates stay within the boss clear radius when the blueprint has one, and
            // otherwise within half the room extent minus 2.
            float pocket = room.BossClearRadius > 0 ? room.BossClearRadius : room.HalfExtent - 2;
            if (!_alternateCursor.TryGetValue(actor.Slot, out int cursor)) cursor = 0;
            for (int attempt = 0; attempt < 2; ++attempt)
            {
                (float ox, float oz) = RiftBirthPlacement.Alternate(leader, cursor, actor.X, actor.Z, radius, pocket);
                cursor = (cursor + 1) % RiftBirthPlacement.CandidateCount(leader);
                // Streamed rooms validate the alternate with the density rules, including body
                // clearance. Other rooms require flat floor tiles around it.
                if (_logicalRoom.HasValue)
                {
                    var pad = new RiftBattlePad(ox, oz, radius, false, actor.Y, radius, actor.Creature.Aquatic);
                    if (!RiftStreamDensityRules.Supported(room, ox, actor.Y, oz, radius, actor.Creature.Aquatic) ||
                        !RiftStreamDensityRules.BodyClear(room, pad, actor.Creature)) continue;
                }
                else if (!SupportsAlternate(room, ox, actor.Y, oz, radius)) continue;
                Vector3 alternate = _scene.ActorPoint(actor.RoomIndex, ox, actor.Y, oz);
                bool clear = true;
                // Rejects an alternate that is too close to another live actor in the same room
                // and wave. Born peers are measured at their native position, skipping those
                // separated vertically by more than the taller body. Unborn peers are measured at
                // their authored position, except when this actor is a leader.
                foreach (Actor other in _actors)
                {
                    RiftEncounterActor o = other.Definition;
                    if (o.Slot == actor.Slot || other.Death || other.Retired || o.RoomIndex != actor.RoomIndex || o.Wave != actor.Wave) continue;
                    float peerX, peerZ;
                    if (other.Born)
                    {
                        ZDO peer = ZDOMan.instance?.GetZDO(other.Id);
                        if (peer == null) continue;
                        if (!Exact(other, peer)) throw new InvalidOperationException("A born Rift actor changed identity during safe placement.");
                        Vector3 position = peer.GetPosition();
                        if (Math.Abs(position.y - alternate.y) > Math.Max(actor.BodyHeight, o.BodyHeight)) continue;
                        peerX = position.x - alternate.x; peerZ = position.z - alternate.z;
                    }
                    else
                    {
                        if (leader) continue;
                        peerX = o.X - ox; peerZ = o.Z - oz;
                    }
                    // Required spacing is both radii plus 0.5 m. For example, radii 1 and 1.5 need
                    // 3 m, compared as squared values against 9.
                    float separation = radius + o.BodyRadius + .5f;
                    if (peerX * peerX + peerZ * peerZ >= separation * separation) continue;
                    clear = false; break;
                }
                // BirthPosition reruns the full check at the alternate, and it overwrites
                // _lastPlacementReason.
                if (clear && BirthPosition(actor, prefab, _scene.ActorPoint(actor.RoomIndex, ox, actor.Y, oz), approach, out point))
                {
                    _alternateCursor[actor.Slot] = cursor;
                    return true;
                }
            }
            // Saves the advanced cursor even on failure, so the next call starts with untried
            // candidates.
            _alternateCursor[actor.Slot] = cursor;
            return false;
        }

        /// <summary>
        /// The centre and 16 points on a ring at radius + 0.5 m (every 22.5°) must each lie within
        /// 1 unit of a flat floor tile at the same height, within 0.01. At height 0, a point within
        /// 1 unit of any timber tile is unsupported.
        /// </summary>
        private static bool SupportsAlternate(RiftRoomBlueprint room, float x, float y, float z, float radius)
        {
            bool Supported(float px, float pz)
            {
                foreach (RiftFloorTile tile in room.Floor)
                    if (Math.Abs(tile.X - px) <= 1 && Math.Abs(tile.Z - pz) <= 1 && Math.Abs(tile.Height - y) < .01f && tile.Slope == 0)
                    {
                        if (y == 0) foreach (RiftFloorTile support in room.Floor) if (support.Timber && Math.Abs(support.X - px) <= 1 && Math.Abs(support.Z - pz) <= 1) return false;
                        return true;
                    }
                return false;
            }
            if (!Supported(x, z)) return false;
            for (int step = 0; step < 16; ++step)
            {
                double radians = step * Math.PI / 8;
                if (!Supported(x + (float)Math.Cos(radians) * (radius + .5f), z + (float)Math.Sin(radians) * (radius + .5f))) return false;
            }
            return true;
        }

        /// <summary>
        /// Non-aquatic placement: a floor probe, a height check, a lift for flying bodies, a static
        /// capsule clearance check, living-character spacing, and for walkers a path to a room
        /// probe point. Every rejection records its reason through PlacementWaiting.
        /// </summary>
        private bool BirthPosition(RiftEncounterActor d, GameObject prefab, Vector3 requested, Vector3 approach, out Vector3 point)
        {
            _lastPlacementReason = "";
            point = requested;
            RiftBodyBounds body = RiftCreatures.MeasureBody(prefab);
            float radius = Math.Max(d.BodyRadius, body.Radius);
            float height = Math.Max(d.BodyHeight, body.Height);
            if (d.Creature.Aquatic) return AquaticBirthPosition(d, prefab, requested, approach, radius, height, out point);
            int mask = LayerMask.GetMask("static_solid");
            // The 3 m downward cast from 1.5 m above accepts floors from 1.5 m above to 1.5 m
            // below the request.
            if (!Physics.Raycast(requested + Vector3.up * 1.5f, Vector3.down, out RaycastHit hit, 3f, mask, QueryTriggerInteraction.Ignore))
                return PlacementWaiting(d, "floor", "no static floor within the authored 3m probe", requested, approach, radius, height);
            if (Math.Abs(hit.point.y - requested.y) > .65f)
                return PlacementWaiting(d, "floor-height", "floor differs from the authored pad by more than 0.65m", hit.point, approach, radius, height);
            // Lifts the body 0.08 m above the hit so the capsule test does not touch the floor it
            // stands on.
            point = hit.point + Vector3.up * .08f;
            // Flying bodies rise by up to 4 m, limited by room height minus body height minus 0.5.
            // For example, room height 8 and body height 2 give min(4, 5.5) = 4.
            if (d.Flying) point += Vector3.up * Math.Min(4f, _scene.RoomHeight(d.RoomIndex) - height - .5f);
            // Caps the capsule radius at 49% of the height, so the two end spheres still fit. For
            // example, radius 1.2 and height 2 give 0.98.
            float bodyRadius = Math.Min(radius, height * .49f);
            // The capsule runs from just above the floor (radius + 0.05) up to height minus
            // radius, so a short body collapses to a sphere.
            if (Physics.OverlapCapsuleNonAlloc(point + (Vector3.up * (bodyRadius + .05f)),
                    point + (Vector3.up * Math.Max(bodyRadius, height - bodyRadius)), bodyRadius, _placementHits,
                    mask, QueryTriggerInteraction.Ignore) > 0)
                return PlacementWaiting(d, "clearance", "static body/headroom obstruction: " + _placementHits[0].name, point, approach, radius, height);
            foreach (Character character in Character.GetAllCharacters())
                if (character != null && !character.IsDead() && Math.Abs(character.transform.position.y - point.y) < height)
                {
                    Vector2 delta = new(character.transform.position.x - point.x, character.transform.position.z - point.z);
                    if (delta.sqrMagnitude < Mathf.Pow(radius + character.GetRadius() + .5f, 2))
                        return PlacementWaiting(d, "occupied", "living character occupies the authored pad", point, approach, radius, height);
                }
            // Flying bodies skip the path check.
            if (d.Flying) return true;
            if (Pathfinding.instance == null) return PlacementWaiting(d, "navigation", "native pathfinding is not available", point, approach, radius, height);
            AgentType agent = prefab.GetComponent<MonsterAI>().m_pathAgentType;
            bool path = false; int probes = 0;
            // Probes the room centre and points 6 m along each room axis. It skips probes within 4
            // m (a squared distance of 16), with no floor, or on slopes steeper than a normal Y of
            // 0.8. The counter stops after two path queries.
            foreach (Vector3 delta in new[] { new Vector3(0, 0, 0), new Vector3(0, 0, 6), new Vector3(0, 0, -6), new Vector3(6, 0, 0), new Vector3(-6, 0, 0) })
            {
                Vector3 probe = _scene.ActorPoint(d.RoomIndex, delta.x, 0f, delta.z);
                if ((probe - point).sqrMagnitude < 16 || !Physics.Raycast(probe + Vector3.up * 1.5f, Vector3.down, out RaycastHit probeHit, 3, mask,
                        QueryTriggerInteraction.Ignore) || probeHit.normal.y < .8f) continue;
                probe = probeHit.point + Vector3.up * .08f;
                if (probes++ == 2) break;
                if (Pathfinding.instance.HavePath(point, probe, agent)) { path = true; break; }
            }
            if (!path) return PlacementWaiting(d, "path", $"native full room approach path warming or blocked; agent={agent}", point, approach, radius, height);
            return true;
        }

        /// <summary>
        /// Always returns false, so callers can return it directly. Rejections are counted per
        /// reason across all actors and never reset here. A reason is logged from its eighth
        /// rejection on, at most once every 30 s.
        /// </summary>
        private bool PlacementWaiting(RiftEncounterActor actor, string reason, string detail, Vector3 point, Vector3 approach, float radius, float height)
        {
            _lastPlacementReason = reason;
            if (!_placementWaits.TryGetValue(reason, out var wait)) wait = (0, 0);
            ++wait.Count;
            double now = Time.unscaledTimeAsDouble;
            if (wait.Count >= 8 && now >= wait.Until)
            {
                wait.Until = now + 30;
                BeyondPlugin.Instance?.LoggerForWorld(FormattableString.Invariant($"Rift encounter placement waiting: run {_run}, logical room {_logicalRoom}, actor {actor.Slot} ({actor.Creature.Id}), room {actor.RoomIndex} ({_layout.Rooms[actor.RoomIndex].Prefab}), wave {actor.Wave}, required {actor.Required}, living {_instanceLiving}/{Plan.LivingLimit}, reason {reason}; {detail}; point ({point.x:0.00},{point.y:0.00},{point.z:0.00}), approach ({approach.x:0.00},{approach.y:0.00},{approach.z:0.00}), body radius {radius:0.00}/height {height:0.00}, rejects {wait.Count}."));
            }
            _placementWaits[reason] = wait;
            return false;
        }

        /// <summary>
        /// Identity match: the record must be creature-owned and carry this run, this actor slot,
        /// the plan hash and the expected prefab hash. The logical room and checkpoint/epoch keys
        /// are compared only when those are set.
        /// </summary>
        private bool Exact(Actor a, ZDO z) =>
            RiftCreatures.Owned(z) &&
            z.GetString("mellarel.beyond.rift.run", "") == _run && z.GetInt("mellarel.beyond.rift.actor", -1) == a.Definition.Slot &&
            z.GetString("mellarel.beyond.rift.hash", "") == Plan.ContentHash &&
            (_logicalRoom == null || z.GetLong(LogicalRoomKey, -1) == _logicalRoom.Value) &&
            (_checkpoint < 0 || z.GetLong(CheckpointKey, -1) == _checkpoint && z.GetLong(SelectionEpochKey, 0) == _selectionEpoch) &&
            z.GetPrefab() == RiftCreatures.PrefabFor(a.Definition.Creature).GetStableHashCode();

        /// <summary>
        /// Validates a death report and returns true only when Death was applied. The report is
        /// ignored for an out-of-range index, a stopped director, an identity mismatch, or an actor
        /// already dead or retired. In streamed rooms, a report with a live native record but no
        /// native proof is parked once, and false is returned.
        /// </summary>
        internal bool ReportDeath(long peer, int actor, long user, uint serial, long credit,
            IReadOnlyList<(long User, Vector3 Position)> players,
            bool lootProof = false, bool lootCheated = false, Vector3 lootPosition = default,
            bool bloodmistDeathProof = false)
        {
            if (Stopped || actor < 0 || actor >= _actors.Length) return false;
            Actor a = _actors[actor];
            if (!a.Born || a.Id != new ZDOID(user, serial) || a.Death || a.Retired) return false;
            // Loot proof also requires the loot position to be valid for this slot.
            lootProof &= RiftBossUniquePolicy.PositionValid(_slot, lootPosition.x, lootPosition.y, lootPosition.z);
            ZDO z = ZDOMan.instance.GetZDO(a.Id);
            bool nativeProof = z != null && RiftDeathEvidenceRules.NativeProof(
                z.GetFloat(ZDOVars.s_health, 1f), z.GetBool("mellarel.beyond.rift.death", false));
            if (!RiftDeathEvidenceRules.AcceptAuthority(
                    z == null || Exact(a, z), z != null, z?.GetOwner() ?? 0,
                    a.Authority, peer, nativeProof, lootProof))
                return false;
            // Remembers the owner seen on the record as the authority for later reports.
            if (z != null)
                a.Authority = RiftDeathEvidenceRules.RememberAuthority(a.Authority, z.GetOwner());
            // A parked earlier report can only withdraw bloodmist proof, never add it.
            if (_deathReports.TryGetValue(actor, out PendingDeath pending))
            {
                bloodmistDeathProof &= pending.BloodmistDeathProof;
            }
            // The first unproven report is journaled and stored with a 5 s Until. Repeated reports
            // leave the stored one unchanged.
            if (_logicalRoom.HasValue && z != null && !nativeProof)
            {
                if (!_deathReports.ContainsKey(actor))
                {
                    _journal.Append("owner-death-await-native-proof", new
                    {
                        actor, room = _logicalRoom, checkpoint = _checkpoint, selectionEpoch = _selectionEpoch,
                        contentHash = Plan.ContentHash, user, serial, peer, credit, players,
                        lootProof, lootCheated, lootPosition, bloodmistDeathProof
                    });
                    _deathReports.Add(actor,
                        new PendingDeath
                        {
                            Peer = peer,
                            Credit = credit,
                            Until = Time.unscaledTimeAsDouble + 5,
                            Players = new(players),
                            LootProof = lootProof,
                            LootCheated = lootCheated,
                            LootPosition = lootPosition,
                            BloodmistDeathProof = bloodmistDeathProof
                        });
                }
                return false;
            }
            // Prefers the credit stamped on the native record, and falls back to the reported
            // credit when the record is gone.
            Death(a, z?.GetLong("mellarel.beyond.rift.credit", credit) ?? credit, players, lootProof, lootCheated,
                lootPosition, bloodmistDeathProof, bloodmistDeathProof);
            return true;
        }

        private sealed class PendingDeath
        {
            internal long Peer, Credit;
            internal double Until;
            internal List<(long User, Vector3 Position)> Players = new();
            internal bool LootProof, LootCheated;
            internal bool BloodmistDeathProof;
            internal Vector3 LootPosition;
        }

        /// <summary>
        /// Marks an actor dead and derives its rewards. When a native record exists, it supplies
        /// the loot proof, cheat flag and position in place of the arguments. Bounty is paid only
        /// if the credited user is among the players and bounty is not frozen. An accepted
        /// bloodmist death multiplies it, capped at 1,000,000. For example, 200 × 1.5 gives 300.
        /// </summary>
        private void Death(Actor a, long credit, IReadOnlyList<(long User, Vector3 Position)> players,
            bool lootProof = false, bool lootCheated = false, Vector3 lootPosition = default,
            bool bloodmistAllowed = true, bool ownerBloodmistProof = false)
        {
            if (a.Death || a.Retired) return;
            ZDO active = ZDOMan.instance?.GetZDO(a.Id);
            if (active != null)
            {
                if (!Exact(a, active)) throw new InvalidOperationException("Boss loot death proof changed exact actor identity.");
                lootProof = RiftDeathEvidenceRules.NativeProof(
                    active.GetFloat(ZDOVars.s_health, 1f), active.GetBool("mellarel.beyond.rift.death", false));
                lootCheated = active.GetInt(ZDOVars.s_cheated, 0) == 2;
                lootPosition = active.GetPosition();
            }
            lootProof &= RiftBossUniquePolicy.PositionValid(_slot, lootPosition.x, lootPosition.y, lootPosition.z);
            bool creditPresent = false;
            // Credit counts only if that user appears in the supplied player list.
            foreach ((long user, _) in players) if (user == credit) { creditPresent = true; break; }
            RiftEncounterActor d = a.Definition;
            int exactBounty = creditPresent && !_bountyFrozen ? RiftBountyRules.Calculate(
                d, _layout.Request.Rank, _layout.Request.Atlas.Effects,
                _sideRoute, Plan.RequiredCount > 0) : 0;
            bool bloodmistActive = bloodmistAllowed && (active != null
                ? RiftBloodmistBridge.TryActiveDeath(active, _layout.Request.Atlas)
                : ownerBloodmistProof);
            double bonus = 1;
            // The multiplier applies only with active bloodmist, a positive bounty, loot proof and
            // no cheating. Otherwise the multiplier stays 1 and the exact bounty is awarded.
            bool accepted = bloodmistActive && exactBounty > 0 && lootProof && !lootCheated;
            if (accepted) bonus = RiftBloodmistRules.BountyMultiplier(_layout.Request.Atlas);
            int awarded = accepted ? (int)Math.Min(
                1000000d,
                Math.Round(exactBounty * bonus)) : exactBounty;
            _journal.Append("death", new
            {
                actor = d.Slot, room = _logicalRoom, checkpoint = _checkpoint, selectionEpoch = _selectionEpoch, contentHash = Plan.ContentHash,
                user = a.Id.UserID, serial = a.Id.ID, credit, bounty = awarded, playerBounty = exactBounty,
                bloodmistBounty = accepted, bloodmistMultiplier = bonus,
                bloodmistNativeProof = bloodmistActive, bloodmistDeathProof = ownerBloodmistProof,
                bloodmistContentHash = _layout.Request.Atlas.ContentHash,
                lootProof, lootCheated, lootPosition
            });
            // Set before any reward publishing, so a repeated call returns at the top instead of
            // paying twice.
            a.Death = true;
            if (lootProof && !lootCheated)
                ProphecyXpBridge.ConfirmRiftDeath(
                    _run, a.Id, RiftTierProfile.NativeRewardTier(_layout.Request),
                    d.Named || d.Elite, d.Named && d.Required, players);
            _wings.RetireParent(d.Slot);
            // A named actor counts as a boss even if it is also elite.
            if (d.Named) BossesDefeated++; else if (d.Elite) ElitesDefeated++;
            Bounty = Math.Min(1000000, Bounty + awarded);
            // Captures the player list once, at the death that completes the required set.
            if (d.Required && RequiredBossesDefeated && RequiredBossSurvivors == null) RequiredBossSurvivors = new List<(long User, Vector3 Position)>(players);
            // Flags the attempt before publishing, so a failed publication is logged and never
            // retried for this actor.
            if (_journal.SupportsRecreationDrops && RecreationDropRules.CanBegin(
                    _layout.Request.Rank, d.Creature.Id, d.Named, creditPresent, lootProof,
                    lootCheated, a.RecreationRewardAttempted))
            {
                a.RecreationRewardAttempted = true;
                try
                {
                    RecreationBossRewards.Publish(_layout, Plan, d, _run, _slot, a.Id.UserID,
                        a.Id.ID, credit, lootCheated, lootPosition, _journal);
                }
                catch (Exception ex)
                {
                    BeyondPlugin.Instance?.LoggerForWorld(
                        "Rune of Recreation reward evidence retained without automatic redrop: " + ex);
                }
            }
            // Passes false for the already-attempted flag and keeps no per-actor flag, so only the
            // drop rule gates this publication.
            if (_journal.SupportsRecreationDrops && MirrorDropRules.CanBegin(
                    _layout.Request.Rank, d.Creature.Id, d.Named, creditPresent, lootProof,
                    lootCheated, false))
            try
            {
                MirrorBossRewards.Publish(_layout, Plan, d, _run, _slot, a.Id.UserID, a.Id.ID,
                    credit, lootCheated, lootPosition, _journal);
            }
            catch (Exception ex)
            {
                BeyondPlugin.Instance?.LoggerForWorld(
                    "Rune of Mirroring evidence retained without automatic redrop: " + ex);
            }
            // Bloodmist rewards need a named or elite actor, credit, loot proof and no cheating,
            // and are tried once per actor.
            if (!a.BloodmistRewardAttempted && bloodmistActive && (d.Named || d.Elite) &&
                creditPresent && lootProof && !lootCheated)
            {
                a.BloodmistRewardAttempted = true;
                try
                {
                    RiftBloodmistRewards.Publish(_layout, Plan, d, _run, _slot, a.Id.UserID, a.Id.ID,
                        credit, lootCheated, lootPosition, _journal, bloodmistActive);
                }
                catch (Exception ex)
                {
                    BeyondPlugin.Instance?.LoggerForWorld(
                        "Bloodmist extra reward evidence retained without automatic reroll/redrop: " + ex);
                }
            }
            // Balrog jewel rewards follow the checkpoint rule and are tried once per actor. A
            // publishing exception is logged rather than thrown.
            if (RiftBalrogLootRules.CanBegin(
                    EmpoweredUberBossRules.IsCheckpointRule(_layout.Request.Empowered),
                    _layout.Request.Rank, d.Creature.Id, d.Named, d.Required, lootProof,
                    creditPresent, lootCheated, a.BalrogRewardAttempted))
            {
                a.BalrogRewardAttempted = true;
                try
                {
                    RiftBalrogRewards.Publish(_layout, Plan, d, _run, _slot, a.Id.UserID,
                        a.Id.ID, credit, lootCheated, lootPosition, _journal, lootProof,
                        bloodmistActive);
                }
                catch (Exception ex)
                {
                    BeyondPlugin.Instance?.LoggerForWorld(
                        "Balrog jewel reward evidence retained without automatic reroll/redrop: " + ex);
                }
            }
        }

        /// <summary>
        /// Returns nothing once stopped. Named and elite actors are reported in three passes
        /// ordered required, named, then elite, capped at 100 entries. An unborn elite-only actor
        /// appears only when its wave is the lowest unfinished wave in its room. A dormant director
        /// lists only born actors with a live record. Positions come from the record, or else from
        /// the authored point.
        /// </summary>
        internal RiftActorState[] Snapshot()
        {
            if (Stopped) return Array.Empty<RiftActorState>();
            Dictionary<int, int> current = new();
            foreach (Actor actor in _actors)
                if (!actor.Death && !actor.Retired && (!current.TryGetValue(actor.Definition.RoomIndex, out int wave) || actor.Definition.Wave < wave))
                    current[actor.Definition.RoomIndex] = actor.Definition.Wave;
            List<RiftActorState> target = new(100);
            for (int priority = 0; priority < 3 && target.Count < 100; ++priority)
                foreach (Actor actor in _actors)
                {
                    RiftEncounterActor d = actor.Definition;
                    if (actor.Death || actor.Retired || (!d.Named && !d.Elite) || (Dormant && !actor.Born)) continue;
                    int actorPriority = d.Required ? 0 : d.Named ? 1 : 2;
                    if (actorPriority != priority ||
                        actorPriority == 2 && !actor.Born &&
                        (!current.TryGetValue(d.RoomIndex, out int activeWave) || d.Wave != activeWave)) continue;
                    ZDO z = actor.Born ? ZDOMan.instance?.GetZDO(actor.Id) : null;
                    if (Dormant && z == null) continue;
                    if (target.Count == 100) break;
                    target.Add(new RiftActorState
                    {
                        slot = d.Slot, room = d.RoomIndex, named = d.Named, elite = d.Elite, alive = true,
                        present = z != null,
                        position = z?.GetPosition() ?? _scene.ActorPoint(d.RoomIndex, d.X, d.Y, d.Z),
                        name = d.DisplayName
                    });
                }
            return target.ToArray();
        }

        /// <summary>True once every actor record born by this run has been destroyed or has no live native ZDO.</summary>
        internal bool ActorStateSettled
        {
            get
            {
                foreach (var actor in _actors)
                {
                    if (!actor.Born || actor.Death) continue;
                    // A retired actor is settled only once its native record is gone. A born,
                    // living, unretired actor keeps the state unsettled.
                    if (actor.Retired && ZDOMan.instance?.GetZDO(actor.Id) == null) continue;
                    return false;
                }
                return _wings.CleanupComplete && (_uberBalrog?.RiftChildrenSettled ?? true);
            }
        }

        /// <summary>
        /// Checks adult actors, then wing children, then balrog population against the footprint
        /// predicate.
        /// </summary>
        internal bool HasNativeActorIn(Func<Vector3, bool> footprint)
        {
            foreach (Actor actor in _actors)
                if (TryLivingActor(actor, out ZDO native) && footprint(native.GetPosition()))
                    return true;
            return _wings.HasNativeActorIn(footprint) || (_uberBalrog?.TryRiftPopulationIn(footprint) ?? false);
        }

        /// <summary>
        /// Retires live non-required adults inside the footprint, spending the shared budget. It
        /// returns true only when nothing matched and wing children are settled.
        /// </summary>
        internal bool CullActorsIn(Func<Vector3, bool> footprint, ref int budget) => RetireMatching(footprint, false, ref budget);

        /// <summary>
        /// Makes the director dormant and stops wing births. An actor is retired when it is inside
        /// the removed footprint or off the retained support. Otherwise it is retired unless some
        /// player is within 220 m. Already retired actors are included so their removal can finish.
        /// </summary>
        internal bool DetachSupport(Func<Vector3, bool> removedFootprint,
            Func<Vector3, bool> retainedSupport, IReadOnlyList<Vector3> players, ref int budget)
        {
            Dormant = true;
            _wings.StopBirths();
            return RetireMatching(position =>
            {
                if (removedFootprint(position) || !retainedSupport(position)) return true;
                foreach (Vector3 player in players)
                    if ((position - player).sqrMagnitude <= 220f * 220f) return false;
                return true;
            }, true, ref budget);
        }

        /// <summary>
        /// Each destroyed record costs one unit of budget. Matched actors left over when the budget
        /// is spent keep the result false, so callers repeat. Required actors count as matched but
        /// are never destroyed here. Dead-by-health actors that are not retired are skipped,
        /// leaving them to death handling.
        /// </summary>
        private bool RetireMatching(Func<Vector3, bool> shouldRetire, bool includePending, ref int budget)
        {
            bool any = false;
            foreach (Actor actor in _actors)
            {
                if (!actor.Born || actor.Death) continue;
                ZDO z = ZDOMan.instance?.GetZDO(actor.Id);
                if (z == null) continue;
                if (!Exact(actor, z)) throw new InvalidOperationException("Cannot detach an actor whose exact Rift identity changed.");
                if (!(shouldRetire(z.GetPosition()) || includePending && actor.Retired)) continue;
                any = true;
                if (actor.Definition.Required) continue;
                if ((actor.Retired || !(z.GetFloat(ZDOVars.s_health, 1f) <= 0f)) && budget > 0)
                {
                    budget--;
                    if (!actor.Retired)
                    {
                        _journal.Append("retired", new { slot = actor.Definition.Slot, user = actor.Id.UserID, serial = actor.Id.ID });
                        actor.Retired = true;
                        ProphecyXpBridge.RetireRiftBirth(_run, actor.Id);
                        _wings.RetireParent(actor.Definition.Slot);
                    }
                    // Takes ownership of the record before destroying it.
                    z.SetOwner(ZDOMan.GetSessionID());
                    GameObject loaded = ZNetScene.instance.FindInstance(actor.Id);
                    if (loaded != null)
                    {
                        // Disables drops so that removing a loaded body does not spill loot.
                        CharacterDrop drop = loaded.GetComponent<CharacterDrop>();
                        if (drop != null) drop.SetDropsEnabled(false);
                        ZNetScene.instance.Destroy(loaded);
                    }
                    else
                        ZDOMan.instance.DestroyZDO(z);
                }
            }
            // Wing children are culled with the same predicate and whatever budget remains.
            bool childrenSettled = _wings.CullMatching(shouldRetire, includePending, ref budget);
            if (_uberBalrog?.TryRiftPopulationIn(shouldRetire) ?? false)
            {
                any = true;
                // Balrog children are retired only after the balrog is defeated, for one unit of
                // budget.
                if (_uberBalrog.Defeated && budget > 0)
                {
                    budget--;
                    _uberBalrog.RetireRiftChildren();
                }
            }
            return !any && childrenSettled;
        }

        /// <summary>
        /// Advances wing cleanup, then spends one more unit on balrog children once the balrog is
        /// defeated.
        /// </summary>
        internal void StepWingCleanup(ref int budget)
        {
            _wings.StepCleanup(ref budget);
            if (budget > 0 && (_uberBalrog?.Defeated ?? false))
            {
                budget--;
                _uberBalrog.RetireRiftChildren();
            }
        }

        internal void ReleaseMetadata()
        {
            _wings.Release();
            _uberBalrog?.Dispose();
        }

        /// <summary>
        /// Stops the director and removes actors under a fixed budget of 8, shared with the wing.
        /// With all false, named adults are kept. An actor whose record is already gone is marked
        /// retired at no cost. It returns true only when nothing remains pending, so callers repeat
        /// it.
        /// </summary>
        internal bool Retire(bool all)
        {
            Stopped = true;
            int budget = 8;
            bool pending = !_wings.Retire(ref budget);
            if (_uberBalrog != null && (all || _uberBalrog.Defeated)) pending |= !_uberBalrog.RetireRiftChildren();
            foreach (Actor actor in _actors)
            {
                if (!actor.Born || actor.Death || !(all || !actor.Definition.Named)) continue;
                ZDO z = ZDOMan.instance?.GetZDO(actor.Id);
                if (z == null) { actor.Retired = true; continue; }
                if (!Exact(actor, z)) throw new InvalidOperationException("Cannot retire an actor whose exact Rift identity changed.");
                pending = true;
                // Once the budget is spent, remaining actors stay pending for a later call.
                if (budget-- <= 0) continue;
                if (!actor.Retired)
                {
                    _journal.Append("retired", new { slot = actor.Definition.Slot, user = actor.Id.UserID, serial = actor.Id.ID });
                    actor.Retired = true;
                }
                // A death report releases a birth's XP tracking, so it is retired here only while
                // the body is still alive.
                if (z.GetFloat(ZDOVars.s_health, 1f) > 0f) ProphecyXpBridge.RetireRiftBirth(_run, actor.Id);
                z.SetOwner(ZDOMan.GetSessionID());
                GameObject loaded = ZNetScene.instance.FindInstance(actor.Id);
                if (loaded != null)
                {
                    CharacterDrop drop = loaded.GetComponent<CharacterDrop>();
                    if (drop != null) drop.SetDropsEnabled(false);
                    ZNetScene.instance.Destroy(loaded);
                }
                else
                    ZDOMan.instance.DestroyZDO(z);
            }
            return !pending;
        }

        /// <summary>
        /// The uber path is active only when a planned actor has the uber_balrog creature id.
        /// </summary>
        private bool HasUberBalrog => Plan.Actors.Any(actor => actor.Creature.Id == "uber_balrog");
        internal QuestBalrogDirector UberBalrog => _uberBalrog;
        /// <summary>
        /// Reserves 16 images until the balrog director exists and reports its own reservation. It
        /// reserves none once stopped or for plans without the balrog.
        /// </summary>
        internal int ReservedUberImages => HasUberBalrog && !Stopped ? _uberBalrog?.RiftReservedImages ?? 16 : 0;

        /// <summary>
        /// May be called once per director. The frozen room must carry the same content hash and
        /// exactly 16 mirror pads, or this throws.
        /// </summary>
        internal void ConfigureUberRoom(RiftStreamEncounter frozen,
            Func<IReadOnlyList<(long User, Vector3 Position)>> fighters,
            Action<long, string> requestWeapon, Func<int> population)
        {
            if (!HasUberBalrog) return;
            if (_uberFighters != null || frozen.Encounters.ContentHash != Plan.ContentHash || frozen.UberMirrorPads.Count != 16)
                throw new InvalidOperationException("Uber boss support does not match its complete frozen room.");
            _uberPads = frozen.UberMirrorPads; _uberFighters = fighters; _uberWeapon = requestWeapon; _uberPopulation = population;
        }

        /// <summary>
        /// True for plans without the balrog. Otherwise it waits for configuration, 16 pads and
        /// balrog readiness, and then runs validations that throw when the prefab lacks any of its
        /// required components.
        /// </summary>
        private bool UberReady()
        {
            if (!HasUberBalrog) return true;
            if (_uberFighters == null || _uberPads.Count != 16 || !RiftCreatures.QuestBalrogReady) return false;
            if (EmpoweredUberBossRules.IsCheckpointRule(_layout.Request.Empowered))
            {
                RiftBalrogNativeHealth.Validate(); RiftBalrogRewards.Validate();
            }
            PovSpawnHealth.ValidateCaveTroll();
            GameObject prefab = EnemyPrefabRegistry.Require("Beyond_Balrog");
            if (prefab.GetComponent<BalrogAgent>() == null || prefab.GetComponent<BalrogEffects>() == null ||
                prefab.GetComponent<QuestBalrogControl>() == null || prefab.GetComponent<QuestBalrogWard>() == null)
                throw new InvalidOperationException("The full native Uber Balrog encounter is unavailable.");
            return true;
        }

        /// <summary>
        /// Birth of balrog images is blocked while dormant. Any change in the image birth total
        /// counts as one adult birth, however many images appeared. A failed encounter throws.
        /// </summary>
        private void TickUberBalrog(bool allowBirth)
        {
            if (_uberBalrog == null) return;
            int before = _uberBalrog.RiftImageBirths;
            _uberBalrog.AllowRiftImageBirth(allowBirth && !Dormant);
            _uberBalrog.Tick(_uberFighters());
            if (_uberBalrog.RiftImageBirths != before) { ++BirthCount; _wings.RecordAdultBirth(); }
            if (_uberBalrog.Failed) throw new InvalidOperationException("The Uber Balrog encounter could not continue; returning through ordinary Rift recovery with its exact evidence retained.");
        }

        internal bool ReportUberDeath(long peer, int actor, long user, uint serial, bool nativeDeath) =>
            _uberBalrog?.ReportDeath(peer, actor, user, serial, nativeDeath) ?? false;

        /// <summary>
        /// Signature matching the reflected PokeArea method bound above.
        /// </summary>
        private delegate void PokeAreaCall(Pathfinding navigation, Vector3 point, AgentType agent);

        /// <summary>
        /// Mutable per-actor state. Born and Id are set at birth. Death and Retired are final, and
        /// the attempt flags limit each reward publication to one try.
        /// </summary>
        internal sealed class Actor
        {
            internal RiftEncounterActor Definition;
            internal ZDOID Id;
            /// <summary>
            /// The remembered owner of the native record, compared against later death reports.
            /// </summary>
            internal long Authority;
            internal bool Born, Death, Retired, BloodmistRewardAttempted, RecreationRewardAttempted, BalrogRewardAttempted;
        }
    }
}
