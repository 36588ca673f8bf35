/*
 * Runs the combat side of a continuous Rift run. It tears down the local stream state, keeps a
 * small per-run cache of frozen admission plans, and plans each room's encounters on background
 * tasks, one room at a time. TickEndlessCombat is the per-frame driver. It makes sure the run's
 * StreamCombatState exists, turns finished planning tasks into room directors, ticks those
 * directors in priority order and settles defeated bosses. Once per second it also sends a play
 * snapshot to members. PrepareEndlessCombat holds payment back until the first-boss preflight,
 * reward validation and room navigation are ready. The shared dictionaries are keyed by run id.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using BepInEx.Logging;
using Beyond.Core;
using Beyond.Plugin.Configuration;
using Beyond.Plugin.Integration;
using Beyond.Plugin.UI;
using Beyond.Plugin.World;
using Jotunn.Managers;
using Jotunn.Utils;
using Newtonsoft.Json;
using UnityEngine;

namespace Beyond.Plugin.Runtime
{
    internal sealed partial class RiftWalkService
    {
        /// <summary>
        /// Resets every continuous-run field to its empty default. The owned local stream is
        /// disposed when the world is closing or no player stands inside it. Otherwise it is kept
        /// in _retainedStreams, so people still inside are not left without a scene.
        /// </summary>
        private void ReleaseEndlessClient(bool worldClosed)
        {
            _traderPortal?.Dispose();
            _traderPortal = null;
            foreach (RiftWalkPortal portal in _endlessPortals.Values) portal.Dispose();
            _endlessPortals.Clear();
            _endlessTraders = Array.Empty<RiftStreamTraderState>();
            _endlessSelectedTraderBoss = -1;
            _endlessBossEpoch = 0;
            _endlessChoices = Array.Empty<EndlessBossChoice>();
            if (_endlessOwned && _endlessLocal is not null)
            {
                // A closing world forces disposal even if players are still inside the scene.
                if (worldClosed || !StreamOccupied(_endlessLocal))
                {
                    _endlessLocal.Dispose();
                }
                else
                {
                    _endlessLocal.WalkingLights(null);
                    // A retained run keeps its admission plan, because PruneEndlessCombatPlans
                    // skips any run still listed in _retainedStreams.
                    _retainedStreams.Add((_run, _slot, _endlessLocal));
                }
            }
            _endlessLocal = null;
            _endlessWindow = _endlessPendingWindow = null;
            _endlessOwned = _endlessInitialReady = false;
            // _run is not cleared here, so a release without a world close still keeps the current
            // run's admission plan and loot cache entries.
            PruneEndlessCombatPlans(worldClosed);
            _endlessGeneration = _endlessFront = _endlessBack = 0;
            _endlessDrop = _endlessRemovedId = -1;
            _endlessDropGeneration = _endlessRemovedGeneration = _endlessCancelledGeneration = 0;
            _nextEndlessDropAck = 0;
            _endlessDropAuthorized = _endlessTraderReady = _openingEndless = false;
            _endlessStatus = "";
        }

        /// <summary>
        /// Returns true as soon as any local player or any network peer is inside the scene's
        /// bounds.
        /// </summary>
        private static bool StreamOccupied(RiftNativeStreamScene scene)
        {
            foreach (var player in Player.GetAllPlayers())
            {
                if (player != null && scene.ContainsPosition(player.transform.position))
                    return true;
            }
            if (ZNet.instance != null)
            {
                foreach (var peer in ZNet.instance.GetPeers())
                {
                    // Prefers the peer character's ZDO position and falls back to the peer's
                    // reference position when ZDOMan or the ZDO is unavailable.
                    var position = ZDOMan.instance?.GetZDO(peer.m_characterID)?.GetPosition()
                                   ?? peer.m_refPos;
                    if (scene.ContainsPosition(position)) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Records a run's frozen plan once. Non-endless plans are ignored. A second call for the
        /// same run must carry the same ContentHash, or it throws. New runs are admitted only after
        /// pruning and only while fewer than 16 entries remain.
        /// </summary>
        private void RememberEndlessCombatPlan(string run, RiftPlan plan)
        {
            if (!plan.IsEndless) return;
            if (_streamAdmissionPlans.TryGetValue(run, out var existing))
            {
                // A changed hash for a known run means the frozen plan no longer matches what was
                // admitted, so it throws instead of silently replacing it.
                if (existing.ContentHash != plan.ContentHash)
                    throw new InvalidOperationException("A continuous Rift's frozen admission changed identity.");
                return;
            }
            // Pruning first frees the slots of finished runs, so the cap of 16 only counts runs
            // that are still current, in a session or retained.
            PruneEndlessCombatPlans(false);
            if (_streamAdmissionPlans.Count >= 16)
                throw new InvalidOperationException("Continuous Rift recovery support still occupies the bounded admission cache.");
            _streamAdmissionPlans.Add(run, plan);
        }

        /// <summary>
        /// Drops admission plans and their loot cache entries for runs that are no longer live. A
        /// run is live if it is the current run, belongs to any session, or belongs to a retained
        /// stream. When the world is closed, every entry is dropped.
        /// </summary>
        private void PruneEndlessCombatPlans(bool worldClosed)
        {
            // The keys are copied to an array so entries can be removed from the dictionary while
            // looping.
            foreach (var run in _streamAdmissionPlans.Keys.ToArray())
            {
                if (!worldClosed && (run == _run
                                     || _sessions.Values.Any(s => s.Run == run)
                                     || _retainedStreams.Any(s => s.Run == run))) continue;
                _streamAdmissionPlans.Remove(run);
                // Loot entries are matched by run, so every loot key for a pruned run goes with
                // its plan.
                foreach (var key in _streamLootCache.Keys
                             .Where(key => key.Run == run).ToArray())
                {
                    _streamLootCache.Remove(key);
                }
            }
        }

        /// <summary>
        /// Lazily creates the combat state for a run and returns the existing one on later calls.
        /// It needs a paid session with a plan and a continuous stream. Tablet baselines are used
        /// when present; otherwise scaling is snapshotted at the plan's rank, and at rank 1 for
        /// XpFloor15.
        /// </summary>
        private StreamCombatState EnsureEndlessCombat(Session s)
        {
            if (_streamCombats.TryGetValue(s.Run, out var state)) return state;
            if (s.Endless?.Stream is null || s.Plan is null || !s.Paid)
                throw new InvalidOperationException("Paid continuous Rift support is unavailable.");
            // Room 0's encounters only seed the run journal when the session has none yet.
            var first = RiftStreamEncounterSelector.Generate(
                s.Plan.Request, EndlessRiftStreamPlanner.GetRoom(s.Endless.Seed, 0));
            s.Journal ??= new RiftCombatJournal(s.Run, s.Slot, s.Plan, first.Encounters, s.Opener, "", -1);
            state = new StreamCombatState
            {
                Baseline = s.TabletBaseline ?? _settings.SnapshotRiftScaling(
                    s.Plan.Request.Rank, s.Plan.Request.BalanceRule, s.Difficulty),
                XpFloor15 = s.TabletXpBaseline ?? _settings.SnapshotRiftScaling(
                    1, s.Plan.Request.BalanceRule, s.Difficulty)
            };
            // The state is registered before the preflight task starts, so the next call returns
            // this same instance rather than starting a second preflight.
            _streamCombats.Add(s.Run, state);
            var request = s.Plan.Request;
            // The preflight plans the room given by SpineId(9). StepEndlessCombatPlans later
            // stores its result as FirstBoss.
            var descriptor = EndlessRiftStreamPlanner.GetRoom(
                s.Endless.Seed, EndlessRiftStreamPlanner.SpineId(9));
            // Uses the session's cancellation token, so cancelling the session cancels pending
            // planning. A cancelled or faulted task rethrows when its result is read, and
            // TickEndlessCombat's catch then resets the run.
            var token = s.Cancel.Token;
            state.Preflight = Task.Run(() =>
            {
                token.ThrowIfCancellationRequested();
                return RiftStreamEncounterSelector.Generate(request, descriptor);
            }, token);
            return state;
        }

        /// <summary>
        /// Collects finished background work and starts at most one new planning task. A finished
        /// room plan becomes a StreamRoomCombat with its own journal and director. The next room to
        /// plan is the first ready room in plan order that is not room 0 and is not yet in Rooms.
        /// </summary>
        private void StepEndlessCombatPlans(Session s, StreamCombatState state)
        {
            var stream = s.Endless!.Stream!;
            if (state.Preflight?.IsCompleted == true)
            {
                // GetResult rethrows any fault from the preflight task into the caller.
                state.FirstBoss = state.Preflight.GetAwaiter().GetResult();
                state.Preflight = null;
            }
            if (state.Planning?.IsCompleted == true)
            {
                var frozen = state.Planning.GetAwaiter().GetResult();
                state.Planning = null;
                state.PlanningId = -1;
                // A result for a room that is no longer ready, or that already has combat, is
                // dropped. Dropped rooms stay out of Rooms, so the loop below can plan them again
                // later.
                if (stream.RoomReady(frozen.RoomId) && !state.Rooms.ContainsKey(frozen.RoomId))
                {
                    var descriptor = EndlessRiftStreamPlanner.GetRoom(s.Endless.Seed, frozen.RoomId);
                    // The room descriptor is regenerated from the seed and must match the frozen
                    // identity byte for byte, using ordinal comparison.
                    if (!StringComparer.Ordinal.Equals(descriptor.ContentHash, frozen.RoomIdentity))
                        throw new InvalidOperationException(
                            "Continuous combat differs from its exact frozen room support identity.");
                    // Rooms are never removed here, so this cap of 264 bounds how many directors a
                    // run can accumulate.
                    if (state.Rooms.Count >= 264)
                        throw new InvalidOperationException("Continuous actor metadata reached its bounded retained-director limit.");
                    var scene = stream.RoomScene(frozen.RoomId)
                        ?? throw new InvalidOperationException("Continuous combat room lost its native support.");
                    // The journal id is derived from run and room, so replanning the same room
                    // gives the same id.
                    var journal = new RiftCombatJournal(StreamRoomJournalId(s.Run, frozen.RoomId),
                        s.Slot, frozen.Layout, frozen.Encounters, s.Opener, s.Run, frozen.RoomId);
                    journal.Append("continuous-room", new
                    {
                        run = s.Run,
                        room = frozen.RoomId,
                        encounter = frozen.Encounters.ContentHash,
                        layout = frozen.Layout.ContentHash,
                        requestedOrdinary = frozen.Density.RequestedOrdinary,
                        plannedOrdinary = frozen.Density.PlannedOrdinary,
                        healthFactor = frozen.Density.CompactHealthFactor,
                        modifierBonus = frozen.Density.CompactModifierBonus
                    });
                    if (frozen.Density.Limited)
                        _log.LogInfo("Rift initial density uses compact pressure in room "
                                     + frozen.RoomId + ": " + frozen.Density.PlannedOrdinary
                                     + " supported ordinary actors of "
                                     + frozen.Density.RequestedOrdinary
                                     + " requested; health factor "
                                     + frozen.Density.CompactHealthFactor + ", extra modifiers "
                                     + frozen.Density.CompactModifierBonus + ".");
                    // The final argument is true only for rooms whose descriptor has a BranchDepth
                    // above zero.
                    var director = new RiftCombatDirector(s.Run, s.Slot, frozen.Layout, scene,
                        state.Baseline, state.XpFloor15, journal, frozen.Encounters,
                        frozen.RoomId, frozen.RoomIdentity,
                        descriptor.BranchDepth > 0);
                    // The last callback sums LivingCount over all rooms at the moment it is
                    // called, not at configuration time.
                    director.ConfigureUberRoom(frozen,
                        () => UberFighters(s, frozen.RoomId),
                        (character, nonce) =>
                            RequestUberMirrorWeapon(s, frozen.RoomId, character, nonce),
                        () => state.Rooms.Values.Sum(value => value.Director.LivingCount));
                    state.Rooms.Add(frozen.RoomId, new StreamRoomCombat
                    {
                        Frozen = frozen, Descriptor = descriptor,
                        Journal = journal, Director = director
                    });
                }
            }
            // Only one planning task runs at a time. Another starts only after this one has been
            // collected above.
            if (state.Planning is not null) return;
            foreach (var room in stream.Plan.Rooms)
            {
                // Room 0 is skipped here; it is only used for the run journal's initial
                // encounters.
                if (room.Id == 0 || state.Rooms.ContainsKey(room.Id) || !stream.RoomReady(room.Id)) continue;
                var request = s.Plan!.Request;
                var token = s.Cancel.Token;
                state.PlanningId = room.Id;
                state.Planning = Task.Run(() =>
                {
                    token.ThrowIfCancellationRequested();
                    return RiftStreamEncounterSelector.Generate(request, room);
                }, token);
                // Returns after starting one task, which keeps the one-in-flight rule.
                return;
            }
        }

        /// <summary>
        /// Builds a deterministic 32-digit hex id from the first 16 bytes of a SHA-256 over a fixed
        /// prefix, the run and the invariant-formatted room number. The "N" format gives digits
        /// with no hyphens.
        /// </summary>
        private static string StreamRoomJournalId(string run, long room)
        {
            using var hash = SHA256.Create();
            var raw = hash.ComputeHash(Encoding.UTF8.GetBytes("beyond-continuous-room/" + run + "/"
                                                              + room.ToString(CultureInfo.InvariantCulture)));
            var bytes = new byte[16];
            Array.Copy(raw, bytes, 16);
            return new Guid(bytes).ToString("N");
        }

        /// <summary>
        /// Returns true only when the first boss is planned, rewards are validated once, and every
        /// non-zero room in the stream plan is either retired or has navigation prepared. Each
        /// false return sets _status to explain what is still pending.
        /// </summary>
        private bool PrepareEndlessCombat(Session s)
        {
            var state = EnsureEndlessCombat(s);
            StepEndlessCombatPlans(s, state);
            if (state.FirstBoss is null)
            {
                _status = L.Wire("Preparing the first mandatory Rift boss and reward compatibility.");
                return false;
            }
            // Validation runs once per combat state. The flag is only set after every check
            // passes, so a waiting opener causes a retry on a later call.
            if (!state.PreflightValidated)
            {
                RiftLootBridge.Validate();
                if (EmpoweredUberBossRules.IsCheckpointRule(s.Plan?.Request.Empowered))
                {
                    RiftBalrogNativeHealth.Validate();
                    RiftBalrogRewards.Validate();
                }
                // The opener must be a member, resolvable as a player, online, and the same
                // character recorded on its member entry.
                if (!s.Members.TryGetValue(s.Opener, out var openerMember)
                    || !PlayerFor(s.Opener, out var openerCharacter, out _, out var openerOnline)
                    || openerCharacter != openerMember.Character || !openerOnline)
                {
                    _status = L.Wire("Waiting for the Rift payer before validating rewards.");
                    return false;
                }
                RecreationBossRewards.Validate(state.FirstBoss.Layout, state.FirstBoss.Encounters);
                MirrorBossRewards.Validate(state.FirstBoss.Layout, state.FirstBoss.Encounters);
                state.PreflightValidated = true;
            }
            // The loop does not stop early, so PrepareNavigation is called on every unretired room
            // on each call.
            var ready = true;
            foreach (var room in s.Endless!.Stream!.Plan.Rooms)
            {
                // The && binds tighter than ||: a room blocks readiness if it has no combat yet,
                // or if it is not retired and its navigation is not ready.
                if (room.Id != 0 && (!state.Rooms.TryGetValue(room.Id, out var visited)
                                     || !visited.Retired && !visited.Director.PrepareNavigation()))
                    ready = false;
            }
            if (!ready) _status = L.Wire("Preparing continuous Rift room formations and initial native encounter routes before payment.");
            return ready;
        }

        /// <summary>
        /// Unpaid sessions pass trivially. Paid ones need the same room readiness as
        /// PrepareEndlessCombat, but stop at the first room that is not ready.
        /// </summary>
        private bool EndlessCombatWindowReady(Session s)
        {
            if (!s.Paid) return true;
            if (!_streamCombats.TryGetValue(s.Run, out var state) || s.Endless?.Stream is null) return false;
            foreach (var room in s.Endless.Stream.Plan.Rooms)
            {
                if (room.Id != 0 && (!state.Rooms.TryGetValue(room.Id, out var visited)
                                     || !visited.Retired && !visited.Director.PrepareNavigation()))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Runs one combat frame for a paid, entered and stable session. Any exception is logged
        /// and turns into a reset that returns players.
        /// </summary>
        private void TickEndlessCombat(Session s)
        {
            if (!s.Paid || !s.EverEntered || s.Closing || s.Resetting
                || !HostReady(s) || s.Plan is null || s.Endless?.Stream is null) return;
            try
            {
                var state = EnsureEndlessCombat(s);
                StepEndlessCombatPlans(s, state);
                // With no fighters left, the only work is trying to settle a boss that is already
                // pending. Pending is cleared only if both settlement and choice completion
                // succeed.
                if (!RevivalService.HasFighters(s.Run))
                {
                    if (state.Pending is { } terminal
                        && SettleEndlessBoss(s, terminal.Ordinal, terminal.Bounty, terminal.Survivors,
                            terminal.Frozen.Encounters.ContentHash, terminal.Frozen.Layout,
                            terminal.Frozen.Encounters)
                        && CompleteEndlessBossChoice(s, state, terminal))
                        state.Pending = null;
                    return;
                }
                // Eight native retirements are allowed per tick, shared across every room's
                // StepWingCleanup through the ref parameter.
                state.NativeRetirementBudget = 8;
                var survivors = Survivors(s);
                ElectLeader(s, survivors);
                StepEndlessSelection(s, state, survivors);
                var eligible = EligibleSurvivors(s);
                var choices = GetEndlessBossChoices(s);
                // After a failed selection write, the stall text is used and choiceReady is false.
                // Otherwise EndlessBossChoiceReady sets the text through its out parameter, and it
                // stays "" when there are no boss choices.
                var selectionPending = state.SelectionWriteFailed
                    ? GetEndlessSelectionStall(s) : "";
                var choiceReady = !state.SelectionWriteFailed && state.BossChoices.Count > 0
                    && EndlessBossChoiceReady(s, state.SelectionEpoch, out selectionPending);
                var living = 0;
                foreach (var visited in state.Rooms.Values) living += visited.Director.LivingCount;
                var near = new Dictionary<long, List<(long, Vector3)>>();
                var occupied = new List<long>();
                // occupied[i] is the room of survivors[i]; the near-room loop below relies on this
                // matching index.
                foreach (var p in survivors) occupied.Add(s.Endless.Stream!.RoomAtOrNearest(p.position));
                foreach (var pair in state.Rooms)
                {
                    var players = new List<(long, Vector3)>();
                    // Only selected candidate rooms receive nearby players: survivors whose room
                    // is within graph distance 1. Every other room gets an empty list.
                    if (EndlessCandidateSelected(state, pair.Value))
                    {
                        for (var i = 0; i < survivors.Count; i++)
                            if (EndlessRiftStreamPolicy.GraphDistance(pair.Key, occupied[i],
                                    choices) <= 1L)
                                players.Add(survivors[i]);
                    }
                    near.Add(pair.Key, players);
                }
                // Pressure is 2 whenever twin bosses are possible, and 1 otherwise.
                var pressure = RiftStreamEncounterSelector.TwinBossChance(s.Plan.Request) > 0 ? 2 : 1;
                var nextCheckpoint = EndlessCheckpointPolicy.NextBoss(s.Endless.CompletedBoss);
                var nextRequired = RiftStreamEncounterSelector.BossCount(s.Plan.Request, nextCheckpoint);
                var nextLiving = 0;
                // Once a room is chosen for the next checkpoint, its director's pending and living
                // required counts replace the plan-level boss count.
                if (state.BossChoices.TryGetValue(nextCheckpoint, out var nextChoice)
                    && state.Rooms.TryGetValue(nextChoice.RoomId, out var selectedRoom))
                {
                    nextRequired = selectedRoom.Director.PendingRequiredBirthCount;
                    nextLiving = selectedRoom.Director.LivingRequiredCount;
                }
                var reservedRequired = RiftBirthPlacement.UpcomingRequiredReserve(
                    pressure, nextRequired, nextLiving);
                // At checkpoint 9, when the empowered rule replaces it, the reserve grows by the
                // largest ReservedUberImages among selected rooms that have an uber Balrog, or by
                // 16 if there are none.
                if (nextCheckpoint == 9 && EmpoweredUberBossRules
                        .ReplacesCheckpoint(s.Plan.Request.Empowered, 9))
                    reservedRequired += state.Rooms.Values.Where(room =>
                        EndlessCandidateSelected(state, room) && room.Director.UberBalrog is not null)
                        .Select(room => room.Director.ReservedUberImages).DefaultIfEmpty(16).Max();
                var materializedThisTick = false;
                // Rooms are ordered to decide which one may birth this tick. First come
                // birth-capable rooms with a pending required birth and nearby players (0), then
                // occupied rooms (1), then rooms with nearby players (2), then the rest (3). Ties
                // go to the lower room id.
                foreach (var pair in state.Rooms.OrderBy(pair =>
                             EndlessCandidateCanBirth(state, pair.Value, choiceReady)
                             && pair.Value.Director.PendingRequiredBirth
                             && near[pair.Key].Count > 0 ? 0
                             : occupied.Contains(pair.Key) ? 1
                             : near[pair.Key].Count > 0 ? 2 : 3)
                         .ThenBy(pair => pair.Key))
                {
                    var room = pair.Value;
                    var before = room.Director.BirthCount;
                    var beforeLiving = room.Director.LivingCount;
                    // The second argument is the living count in all other rooms: the running
                    // total minus this room's count, clamped at zero. Only the first room whose
                    // BirthCount changes gets to materialize this tick.
                    room.Director.Tick(near[pair.Key], Math.Max(0, living - beforeLiving),
                        !materializedThisTick
                        && EndlessCandidateCanBirth(state, room, choiceReady), eligible,
                        reservedRequired, true);
                    if (room.Director.BirthCount != before) materializedThisTick = true;
                    // The running total is updated so that later rooms in this loop see this
                    // room's births and deaths.
                    living += room.Director.LivingCount - beforeLiving;
                    AccountEndlessBounty(state, room);
                    if (room.Director.RequiredBossesDefeated)
                        FreezeEndlessBoss(s, state, room, eligible);
                }
                // The boss frozen by the loop above is settled in the same tick when possible.
                if (state.Pending is { } pending
                    && SettleEndlessBoss(s, pending.Ordinal, pending.Bounty, pending.Survivors,
                        pending.Frozen.Encounters.ContentHash, pending.Frozen.Layout,
                        pending.Frozen.Encounters)
                    && CompleteEndlessBossChoice(s, state, pending))
                    state.Pending = null;
                foreach (var visited in state.Rooms.Values)
                    visited.Director.StepWingCleanup(ref state.NativeRetirementBudget);
                RetireStaleEndlessCombat(s, state);
                AuditEndlessPopulation(s, state);
                // Everything below runs at most once per second.
                if (Now < state.NextPlay) return;
                state.NextPlay = Now + 1d;
                // A snapshot carries at most 100 actors. Rooms with more required bosses are read
                // first, so their actors fill the slots first.
                var actors = new List<RiftActorState>(100);
                var roomById = s.Endless.Stream.Plan.Rooms.ToDictionary(room => room.Id,
                    room => room.Layout.Index);
                foreach (var pair in state.Rooms.OrderByDescending(pair => pair.Value.Director.Plan.RequiredCount)
                             .ThenBy(pair => pair.Key))
                {
                    var knownRoom = roomById.TryGetValue(pair.Key, out var roomIndex);
                    // Dormant rooms are always read. Other rooms are read only if they are in the
                    // stream plan and are a selected candidate.
                    if (!pair.Value.Director.Dormant
                        && !(knownRoom && EndlessCandidateSelected(state, pair.Value))) continue;
                    foreach (var actor in pair.Value.Director.Snapshot())
                    {
                        if (actors.Count == 100) break;
                        var actorRoom = roomIndex;
                        // Actors from a dormant room are labelled with the room they currently
                        // stand in. Absent actors, or actors whose position maps to no planned
                        // room, are left out.
                        if (pair.Value.Director.Dormant)
                        {
                            if (!actor.present
                                || !roomById.TryGetValue(
                                    s.Endless.Stream.RoomAtOrNearest(actor.position),
                                    out actorRoom))
                                continue;
                        }
                        // slot is the actor's index in the outgoing array.
                        actor.slot = actors.Count;
                        actor.room = actorRoom;
                        actors.Add(actor);
                    }
                }
                // The checkpoint is recomputed from CompletedBoss at this point instead of reusing
                // nextCheckpoint.
                var committedCheckpoint = EndlessCheckpointPolicy.NextBoss(s.Endless.CompletedBoss);
                var nextBossRequired = RiftStreamEncounterSelector.BossCount(s.Plan.Request, committedCheckpoint);
                var nextBossRemaining = nextBossRequired;
                var selectedBoss = state.BossChoices.TryGetValue(committedCheckpoint,
                    out var bossChoice);
                var bossHeldForCapacity = false;
                if (selectedBoss && state.Rooms.TryGetValue(bossChoice.RoomId, out var chosenRoom))
                {
                    nextBossRequired = chosenRoom.Director.Plan.RequiredCount;
                    // Example: a chosen room needing 2 bosses with 1 defeated reports 1 remaining;
                    // the value never goes below zero.
                    nextBossRemaining = Math.Max(0,
                        nextBossRequired - chosenRoom.Director.BossesDefeated);
                    // A boss counts as held when it still needs birthing but the living total has
                    // reached the chosen room's PopulationLimit.
                    bossHeldForCapacity = chosenRoom.Director.PendingRequiredBirth
                                          && living >= chosenRoom.Director.PopulationLimit;
                    // This wait warning is logged at most once every 30 seconds while the
                    // selection is not ready.
                    if (chosenRoom.Director.PendingRequiredBirth && !choiceReady
                        && Now >= state.NextBossWaitWarning)
                    {
                        state.NextBossWaitWarning = Now + 30f;
                        var endless = s.Endless;
                        var members = string.Join(",", s.Members.Values.Select(member =>
                            member.Phase + ":" + member.EndlessGeneration
                            + "/" + member.EndlessBossEpoch));
                        _log.LogWarning("Rift selected boss waiting run=" + s.Run
                                        + " room=" + bossChoice.RoomId + " epoch="
                                        + state.SelectionEpoch + " window=" + endless.Generation
                                        + " members=" + members + " reason=" + selectionPending
                                        + " budgetMs=" + _preparationBudget.ToString(
                                            "F3", CultureInfo.InvariantCulture)
                                        + " preparationVisits=" + endless.PreparationVisits
                                        + " geometrySteps=" + endless.GeometrySteps
                                        + " propertySteps=" + endless.PropertySteps
                                        + " births=" + chosenRoom.Director.BirthCount
                                        + " living=" + living + " stream="
                                        + endless.Stream.ReadinessStatus);
                    }
                }
                // Example texts: "Chosen room X: 1 boss remaining." or "2 bosses remaining."
                // Before a choice, the two spine rooms at and after the checkpoint are named.
                var objective = selectedBoss
                    ? "Chosen room " + EndlessRoomLabel(bossChoice.RoomId) + ": "
                      + nextBossRemaining + " boss" + (nextBossRemaining == 1 ? "" : "es")
                      + " remaining."
                    : "Boss ahead: " + EndlessRoomLabel(EndlessRiftStreamPlanner.SpineId(nextCheckpoint))
                      + " / " + EndlessRoomLabel(EndlessRiftStreamPlanner.SpineId(nextCheckpoint) + 1L)
                      + " · leader chooses the arena.";
                if (bossHeldForCapacity)
                    objective += " Boss waiting for enemy capacity; distant-room cleanup is running.";
                if (selectedBoss && !choiceReady && selectionPending.Length > 0)
                    objective += " " + selectionPending;
                var roomActors = actors.ToArray();
                var players = survivors.Select(p => new RiftPlayerState
                {
                    character = p.Character,
                    position = p.position,
                    alive = true
                }).ToArray();
                foreach (var member in s.Members.Values)
                {
                    // Only members in the inside or hub phase receive play updates.
                    if (member.Phase is not ("inside" or "hub")) continue;
                    var density = "";
                    // The density note is only shown when the player's current room was planned
                    // with limited density.
                    if (PlayerFor(member.Peer, out var character, out var playerPosition, out _)
                        && state.Rooms.TryGetValue(s.Endless.Stream.RoomAtOrNearest(playerPosition),
                            out var visible) && visible.Frozen.Density.Limited)
                        density = "Room space: " + visible.Frozen.Density.PlannedOrdinary
                                  + " / " + visible.Frozen.Density.RequestedOrdinary
                                  + " ordinary enemies; compact groups empowered.";
                    var state2 = new RiftPlayState
                    {
                        paid = true,
                        cleared = s.Cleared,
                        required = nextBossRequired,
                        remaining = nextBossRemaining,
                        living = Math.Min(s.Plan.Request.Empowered is null
                            ? 200 : 100, living),
                        bounty = state.CycleBounty,
                        leader = s.LeaderCharacter,
                        leaderName = LeaderName(s),
                        objective = objective,
                        density = density,
                        actors = roomActors,
                        players = players
                    };
                    // Each member gets its own bound envelope carrying the same shared state.
                    var outbound = Bound(s, member, "play");
                    outbound.riftState = state2;
                    Send(member.Peer, outbound);
                }
            }
            catch (Exception e)
            {
                // The reset keeps existing reward evidence, as the player message states.
                _log.LogError("Continuous Rift combat retained exact evidence and stopped safely: " + e);
                BeginReset(s, "Continuous Rift combat could not continue safely. Returning players; "
                    + "existing reward evidence is retained.");
            }
        }
    }
}
