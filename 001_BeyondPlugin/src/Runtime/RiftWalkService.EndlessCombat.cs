/*
 * Runs continuous combat for an endless rift session. Each call advances every room director and
 * lets at most one director start a birth, trying rooms in priority order. It credits bounty,
 * freezes and settles mandatory boss clears, retires distant rooms and, at most once a second,
 * sends members a capped snapshot of actors and players. Peer death reports go through
 * AcceptEndlessActorDeath, which credits bounty and freezes clears the same way. The per-session
 * StreamCombatState carries Pending, CycleBounty, NativeRetirementBudget, RoamingCursor and the
 * timers between calls. Any exception inside a tick starts a session reset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using Beyond.Core;
using UnityEngine;
using Random = System.Random;

namespace Beyond.Plugin.Runtime;

internal sealed partial class RiftWalkService
{
    private void TickEndlessCombat(Session s)
    {
        // Does nothing until the session is paid, entered, not closing or resetting, its host is
        // ready and both a plan and a stream exist.
        if (!s.Paid || !s.EverEntered || s.Closing || s.Resetting || !HostReady(s) || s.Plan is null || s.Endless?.Stream is null) return;
        try
        {
            var state = EnsureEndlessCombat(s);
            StepEndlessCombatPlans(s, state);
            // With no fighters left, the only work is settling an already frozen boss clear.
            // Pending is cleared only when both settlement and completion succeed, so a failure is
            // retried on the next call.
            if (!RevivalService.HasFighters(s.Run))
            {
                if (state.Pending is not null)
                {
                    var pending = state.Pending;
                    if (SettleEndlessBoss(s, pending.Ordinal, pending.Bounty, pending.Survivors,
                            pending.Frozen.Encounters.ContentHash, pending.Frozen.Layout,
                            pending.Frozen.Encounters))
                        if (CompleteEndlessBossChoice(s, state, pending))
                            state.Pending = null;
                }
                return;
            }
            // This retirement budget is refilled each call and shared by reference between wing
            // cleanup, drop-room culling and support detachment, so all of them together retire at
            // most 8 native actors per call.
            state.NativeRetirementBudget = 8;
            var survivors = Survivors(s);
            ElectLeader(s, survivors);
            StepEndlessSelection(s, state, survivors);
            var bossSurvivors = EligibleSurvivors(s);
            var boss = GetEndlessBossChoices(s);
            // When the selection write failed, the stall text comes from the selection stall and
            // choiceReady is forced false. Otherwise EndlessBossChoiceReady supplies the reason
            // through its out parameter.
            var bossStall = state.SelectionWriteFailed ? GetEndlessSelectionStall(s) : "";
            var choiceReady = !state.SelectionWriteFailed && state.BossChoices.Count > 0 &&
                EndlessBossChoiceReady(s, state.SelectionEpoch, out bossStall);
            // Starts as the living total over all rooms and is kept current as each director ticks
            // below, so later rooms see counts that include births made earlier in this call.
            int living = 0;
            foreach (var probe in state.Rooms.Values) living += probe.Director.LivingCount;
            var nearPlayersByRoom = new Dictionary<long, List<(long Character, Vector3 Position)>>();
            // Indexed in parallel with survivors: entry i is the stream room at or nearest to
            // survivor i.
            var occupiedRoomByActor = new List<long>();
            foreach (var occupant in survivors)
                occupiedRoomByActor.Add(s.Endless.Stream.RoomAtOrNearest(occupant.Position));
            foreach (var pair in state.Rooms)
            {
                var near = new List<(long, Vector3)>();
                // Only selected candidate rooms get nearby players, meaning survivors whose room
                // is within graph distance 1. Every other room gets an empty list.
                if (EndlessCandidateSelected(state, pair.Value))
                for (var index = 0; index < survivors.Count; index++)
                    if (EndlessRiftStreamPolicy.GraphDistance(
                            pair.Key, occupiedRoomByActor[index], boss) <= 1L)
                        near.Add(survivors[index]);
                nearPlayersByRoom.Add(pair.Key, near);
            }
            // Reserve sizing assumes two bosses per table when a twin-boss chance exists,
            // otherwise one.
            var tableChance = RiftStreamEncounterSelector.TwinBossChance(s.Plan.Request) > 0 ? 2 : 1;
            var currentBossOrdinal = EndlessCheckpointPolicy.NextBoss(s.Endless.CompletedBoss);
            var currentBossCount = RiftStreamEncounterSelector.BossCount(s.Plan.Request, currentBossOrdinal);
            var currentBossPresent = 0;
            // Once the chosen arena is loaded, its director's actual pending births and living
            // required bosses replace the planned boss count.
            if (state.BossChoices.TryGetValue(currentBossOrdinal, out var currentChoice) &&
                state.Rooms.TryGetValue(currentChoice.RoomId, out var currentBossRoom))
            {
                currentBossCount = currentBossRoom.Director.PendingRequiredBirthCount;
                currentBossPresent = currentBossRoom.Director.LivingRequiredCount;
            }
            var reserveCandidates = RiftBirthPlacement.UpcomingRequiredReserve(
                tableChance, currentBossCount, currentBossPresent);
            // Reserve the largest selected-candidate image payload, not a mixture of unrelated room maxima.
            if (currentBossOrdinal == 9 && EmpoweredUberBossRules.ReplacesCheckpoint(s.Plan.Request.Empowered, 9L))
                reserveCandidates += state.Rooms.Values
                    .Where(room => EndlessCandidateSelected(state, room) && room.Director.UberBalrog is not null)
                    .Select(room => room.Director.ReservedUberImages)
                    .DefaultIfEmpty(16).Max();
            // Set once a director's BirthCount changes. After that, later directors in this pass
            // are denied birth permission, so at most one birth is started per call.
            var startedBirth = false;
            // Give the route's current birthless boss the genuine room that may
            // unlock it first; then spend any remaining enemy capacity on the
            // existing player-closest rooms.
            foreach (var pair in state.Rooms
                         .OrderBy(pair => EndlessCandidateCanBirth(state, pair.Value, choiceReady) &&
                             pair.Value.Director.PendingRequiredBirth && nearPlayersByRoom[pair.Key].Count > 0 ? 0 :
                             occupiedRoomByActor.Contains(pair.Key) ? 1 :
                             nearPlayersByRoom[pair.Key].Count > 0 ? 2 : 3)
                .ThenBy(pair => pair.Key))
            {
                var director = pair.Value.Director;
                var before = director.BirthCount;
                var preTickLiving = director.LivingCount;
                // The second argument is the population outside this room. For example, with 40
                // living in total and 10 here before the tick, it receives 30.
                director.Tick(nearPlayersByRoom[pair.Key],
                    Math.Max(0, living - preTickLiving),
                    !startedBirth && EndlessCandidateCanBirth(state, pair.Value, choiceReady),
                    bossSurvivors, reserveCandidates, true);
                if (director.BirthCount != before) startedBirth = true;
                living += director.LivingCount - preTickLiving;
                // Bounty is credited before the freeze check so that the frozen bounty includes
                // kills credited during this tick.
                AccountEndlessBounty(state, pair.Value);
                if (director.RequiredBossesDefeated) FreezeEndlessBoss(
                    s, state, pair.Value, bossSurvivors);
            }
            // Settlement is retried after the directors tick so that a clear frozen in this pass
            // can settle in the same call.
            if (state.Pending is { } pendingBoss &&
                SettleEndlessBoss(s, pendingBoss.Ordinal, pendingBoss.Bounty,
                    pendingBoss.Survivors, pendingBoss.Frozen.Encounters.ContentHash,
                    pendingBoss.Frozen.Layout, pendingBoss.Frozen.Encounters))
                if (CompleteEndlessBossChoice(s, state, pendingBoss)) state.Pending = null;
            foreach (var pair in state.Rooms) pair.Value.Director.StepWingCleanup(
                ref state.NativeRetirementBudget);
            RetireStaleEndlessCombat(s, state);
            AuditEndlessPopulation(s, state);
            // Publishing is throttled to once per second of Now, while combat stepping runs on
            // every call.
            if (Now < state.NextPlay) return;
            state.NextPlay = Now + 1d;
            // The published actor list is capped at 100 entries.
            var actors = new List<RiftActorState>(100);
            var roomByDescriptor = s.Endless.Stream.Plan.Rooms.ToDictionary(room => room.Id,
                room => room.Layout.Index);
            // Rooms with the most required bosses are listed first, so their actors claim the
            // 100-entry cap before ordinary rooms.
            foreach (var pair in state.Rooms
                         .OrderByDescending(pair => pair.Value.Director.Plan.RequiredCount)
                         .ThenBy(pair => pair.Key))
            {
                var loaded = roomByDescriptor.TryGetValue(pair.Key, out var visitOrdinal);
                // An active room is published only if it is in the stream plan and is a selected
                // candidate. Dormant rooms are always considered, but their actors are filtered
                // one by one.
                if (!pair.Value.Director.Dormant && !(loaded && EndlessCandidateSelected(state, pair.Value))) continue;
                foreach (var actor in pair.Value.Director.Snapshot())
                {
                    if (actors.Count == 100) break;
                    var broadcastOrdinal = visitOrdinal;
                    // A dormant room's actor is published only when it is present and its nearest
                    // room is in the plan. Its room index is then taken from that room's layout
                    // rather than from the director's own room.
                    if (pair.Value.Director.Dormant &&
                        !(actor.present &&
                          roomByDescriptor.TryGetValue(s.Endless.Stream.RoomAtOrNearest(actor.position),
                              out broadcastOrdinal)))
                        continue;
                    // The slot is the actor's index in the published array.
                    actor.slot = actors.Count;
                    actor.room = broadcastOrdinal;
                    actors.Add(actor);
                }
            }
            var checkpointOrdinal = EndlessCheckpointPolicy.NextBoss(s.Endless.CompletedBoss);
            var totalBosses = RiftStreamEncounterSelector.BossCount(
                s.Plan.Request, checkpointOrdinal);
            // With no committed choice, the count to beat is the request's planned boss count for
            // this checkpoint.
            var mustBeat = totalBosses;
            var endlessBossWaiting = false;
            var hasCurrentChoice = state.BossChoices.TryGetValue(checkpointOrdinal,
                out var currentBoss);
            if (hasCurrentChoice && state.Rooms.TryGetValue(currentBoss.RoomId, out var chosenBoss))
            {
                totalBosses = chosenBoss.Director.Plan.RequiredCount;
                mustBeat = Math.Max(0, totalBosses - chosenBoss.Director.BossesDefeated);
                // The boss counts as waiting when its required birth is pending and the living
                // total has reached the director's population limit.
                endlessBossWaiting = chosenBoss.Director.PendingRequiredBirth &&
                    living >= chosenBoss.Director.PopulationLimit;
                // This diagnostic is throttled to one warning per 30 seconds while the chosen boss
                // cannot be born because the choice is not ready.
                if (chosenBoss.Director.PendingRequiredBirth && !choiceReady &&
                    Now >= state.NextBossWaitWarning)
                {
                    state.NextBossWaitWarning = Now + 30d;
                    var window = s.Endless;
                    var members = string.Join(",", s.Members.Values.Select(member =>
                        member.Phase + ":" + member.EndlessGeneration + "/" + member.EndlessBossEpoch));
                    _log.LogWarning("Rift selected boss waiting run=" + s.Run +
                        " room=" + currentBoss.RoomId + " epoch=" + state.SelectionEpoch +
                        " window=" + window.Generation + " members=" + members +
                        " reason=" + bossStall +
                        " budgetMs=" + _preparationBudget.ToString("F3",
                            System.Globalization.CultureInfo.InvariantCulture) +
                        " preparationVisits=" + window.PreparationVisits +
                        " geometrySteps=" + window.GeometrySteps +
                        " propertySteps=" + window.PropertySteps +
                        " births=" + chosenBoss.Director.BirthCount +
                        " living=" + living +
                        " stream=" + window.Stream.ReadinessStatus);
                }
            }
            // For example, a chosen arena with 1 boss left reads "1 boss remaining.". Without a
            // choice, the text names the spine room for this checkpoint and the room whose id is
            // one higher.
            var objective = hasCurrentChoice
                ? "Chosen room " + EndlessRoomLabel(currentBoss.RoomId) + ": " +
                    mustBeat + " boss" + (mustBeat == 1 ? "" : "es") + " remaining."
                : "Boss ahead: " + EndlessRoomLabel(EndlessRiftStreamPlanner.SpineId(checkpointOrdinal)) +
                    " / " + EndlessRoomLabel(EndlessRiftStreamPlanner.SpineId(checkpointOrdinal) + 1L) +
                    " · leader chooses the arena.";
            if (endlessBossWaiting)
                objective += " Boss waiting for enemy capacity; distant-room cleanup is running.";
            if (hasCurrentChoice && !choiceReady && bossStall.Length > 0)
                objective += " " + bossStall;
            var publishedActors = actors.ToArray();
            var publishedPlayers = survivors.Select(p => new RiftPlayerState
            {
                character = p.Character,
                position = p.Position,
                alive = true
            }).ToArray();
            // Only members in the inside or hub phase receive play packets.
            foreach (var member in s.Members.Values)
            {
                if (member.Phase is not ("inside" or "hub")) continue;
                string density = "";
                // The density line is filled only when the member's position resolves to a tracked
                // room whose frozen density is limited.
                if (PlayerFor(member.Peer, out var character, out var position, out var exposed) &&
                    state.Rooms.TryGetValue(s.Endless.Stream.RoomAtOrNearest(position),
                        out var memberRoom) &&
                    memberRoom.Frozen.Density.Limited)
                    density = "Room space: " + memberRoom.Frozen.Density.PlannedOrdinary +
                        " / " + memberRoom.Frozen.Density.RequestedOrdinary +
                        " ordinary enemies; compact groups empowered.";
                var playState = new RiftPlayState
                {
                    paid = true,
                    cleared = s.Cleared,
                    required = totalBosses,
                    remaining = mustBeat,
                    living = Math.Min(s.Plan.Request.Empowered is null ? 200 : 100, living),
                    bounty = state.CycleBounty,
                    leader = s.LeaderCharacter,
                    leaderName = LeaderName(s),
                    objective = objective,
                    density = density,
                    actors = publishedActors,
                    players = publishedPlayers
                };
                var play = Bound(s, member, "play");
                play.riftState = playState;
                Send(member.Peer, play);
            }
        }
        catch (Exception error)
        {
            // Any failure in a tick is logged and turned into a session reset, not retried.
            _log.LogError("Continuous Rift combat retained exact evidence and stopped safely: " + error);
            BeginReset(s, "Continuous Rift combat could not continue safely. Returning players; existing reward evidence is retained.");
        }
    }

    /// <summary>
    /// Credits only the change since the last accounting. For example, a director bounty of 150
    /// with 100 already accounted adds 50 to the cycle, then marks 150 as accounted. A decrease
    /// throws instead of being credited.
    /// </summary>
    private static void AccountEndlessBounty(StreamCombatState state, StreamRoomCombat room)
    {
        var increment = room.Director.Bounty - room.AccountedBounty;
        if (increment < 0) throw new InvalidOperationException("A continuous room's credited bounty decreased.");
        // The cycle accumulator is capped so later additions can never wrap.
        state.CycleBounty = (int)Math.Min(1000000L,
            (long)state.CycleBounty + increment);
        room.AccountedBounty = room.Director.Bounty;
    }

    /// <summary>
    /// Turns a room whose required bosses are all defeated into the single Pending clear. It
    /// rejects rooms that are not the committed arena for their checkpoint and ordinals outside
    /// route order, and ignores ordinals that are already completed or already pending. Journal
    /// failures are logged and the pending clear is kept.
    /// </summary>
    private void FreezeEndlessBoss(Session s, StreamCombatState state,
        StreamRoomCombat room, List<(long Character, Vector3 Position)> survivors)
    {
        var descriptor = room.Descriptor;
        var ordinal = descriptor.CheckpointOrdinal;
        if (!descriptor.IsBossCandidate || !state.BossChoices.TryGetValue(ordinal, out var choice) ||
            choice.RoomId != room.Frozen.RoomId)
            throw new InvalidOperationException("A mandatory boss died outside the expedition's committed arena.");
        // This early return makes repeated calls for the same defeated boss harmless, from both
        // the tick loop and death reports.
        if (ordinal <= s.Endless.CompletedBoss || state.Pending?.Ordinal == ordinal) return;
        // The first boss must be ordinal 9 and each later one completed plus 10; for example,
        // CompletedBoss 19 expects 29. The checked addition throws on overflow.
        var expected = s.Endless.CompletedBoss < 0 ? 9L : checked(s.Endless.CompletedBoss + 10L);
        if (ordinal != expected || state.Pending is not null)
            throw new InvalidOperationException("A mandatory boss completed outside the authorized route order.");
        var bounty = state.CycleBounty;
        var pending = new StreamBossClear
        {
            Ordinal = ordinal,
            Bounty = bounty,
            Frozen = room.Frozen,
            Survivors = new List<(long, Vector3)>(room.Director.RequiredBossSurvivors ?? survivors)
        };
        state.Pending = pending;
        // The pending clear has already captured the bounty, so the balance rule can now reset or
        // reduce the running cycle bounty.
        state.CycleBounty = BalanceEconomyRules.BountyAfterFreeze(s.Plan.Request.BalanceRule, ordinal, state.CycleBounty);
        try
        {
            room.Journal.Append("boss-clear-frozen", new
            {
                run = s.Run,
                room = room.Frozen.RoomId,
                ordinal,
                epoch = choice.Epoch,
                hash = room.Frozen.Encounters.ContentHash,
                bounty = pending.Bounty,
                survivors = pending.Survivors.Select(p => new { character = p.Item1, position = p.Item2 }).ToArray()
            });
        }
        catch (Exception error)
        {
            _log.LogError("Continuous boss kill evidence is already recorded; frozen reward roster is retained for durable settlement retry: " + error.Message);
        }
    }

    /// <summary>
    /// Routes a peer's death report to the first current room whose encounter hash matches the
    /// message, and returns whether that director accepted it. Reports matching no current room are
    /// rejected.
    /// </summary>
    private bool AcceptEndlessActorDeath(Session s, long peer, RiftWalkPacket message)
    {
        if (!_streamCombats.TryGetValue(s.Run, out var state)) return false;
        foreach (var room in state.Rooms.Values)
        {
            // Accept only current rooms. A stale retired actor cannot mutate reward,
            // narrative, reporter, cleanup, or sink evidence after the cycle changed.
            if (room.Frozen.Encounters.ContentHash != message.hash) continue;
            var survivors = EligibleSurvivors(s);
            var uberAccepted = room.Director.ReportUberDeath(peer, message.actor, message.user,
                message.serial, message.questNativeDeath);
            // Actor numbers above 1000 are handled only as uber reports, and the uber result is
            // returned.
            if (message.actor > 1000) return uberAccepted;
            var defeated = room.Frozen.Encounters.Actors.Any(actor =>
                actor.Slot == message.actor && actor.Creature.Id == "uber_balrog");
            // A normal death for the uber_balrog slot is refused until the director marks the uber
            // boss as defeated.
            if (defeated && room.Director.UberBalrog?.Defeated != true) return false;
        // The bloodmist flag is honoured only while bloodmist is active and not closed, and the
        // message's admission and atlas hashes both match the current plan.
        var bloodmistDeath = message.bloodmistDeath && s.Plan is not null
            && s.Bloodmist.Active && !s.Bloodmist.Closed
            && message.bloodmistAdmission == s.Plan.ContentHash
            && message.bloodmistAtlas == s.Plan.Request.Atlas.ContentHash;
            var accepted = room.Director.ReportDeath(peer, message.actor, message.user,
                message.serial, message.credit, survivors, message.lootProof, message.lootCheated,
                message.lootPosition, bloodmistDeath);
            if (accepted)
            {
                AccountEndlessBounty(state, room);
                // A freeze from a death report also requires that fighters remain in the run.
                if (RevivalService.HasFighters(s.Run) && room.Director.RequiredBossesDefeated)
                    FreezeEndlessBoss(s, state, room, survivors);
            }
            return accepted;
        }
        return false;
    }

    /// <summary>
    /// Does nothing while occupancy is incomplete or empty. Otherwise it prunes finished rooms,
    /// culls native actors left in a distant drop room, and detaches support for at most one stale
    /// room behind the window per call.
    /// </summary>
    private void RetireStaleEndlessCombat(Session s, StreamCombatState state)
    {
        var endless = s.Endless!;
        var occupants = EndlessOccupants(s, out var incomplete);
        if (incomplete || occupants.Count == 0) return;
        PruneRoamingEndlessCombat(s, state);

        // The drop room is culled only when it is unoccupied and distant from every occupant. The
        // method returns as soon as the shared budget reaches zero.
        if (endless.DropId >= 0 && !EndlessRoomOccupied(s, endless.DropId) &&
            EndlessOrdinalDistant(s, endless.DropId, occupants))
        {
            var area = EndlessRoomFootprint(s, endless.DropId);
            foreach (var room in state.Rooms.Values)
                if (room.Director.HasNativeActorIn(point => point is {} p &&
                        Beyond.Core.RiftWalkContent.Contains(area, p.x, p.y, p.z)))
                {
                    room.Director.CullActorsIn(point => point is {} p &&
                        Beyond.Core.RiftWalkContent.Contains(area, p.x, p.y, p.z), ref state.NativeRetirementBudget);
                    if (state.NativeRetirementBudget == 0) return;
                }
        }
        KeyValuePair<long, StreamRoomCombat>? fallbackPair = null;
        KeyValuePair<long, StreamRoomCombat>? boundedLeftward = null;
        foreach (var pair in state.Rooms)
        {
            if (!EndlessRiftStreamPolicy.CombatOriginBehindWindow(pair.Key, endless.Window.FirstSpine))
                continue;
            var siblings = new HashSet<long>(EndlessSiblingRooms(pair.Key));
            if (endless.Window.Rooms.Any(desired => siblings.Contains(desired.Id)))
                continue;
            // A never-loaded map cannot keep player-side actors alive; allow it to
            // retire without ever visiting its actual native geography.
            var everLoaded = siblings.Any(endless.Stream.HasRoom);
            if (everLoaded && EndlessRoomOccupied(s, pair.Key)) continue;
            if (!EndlessOrdinalDistant(s, pair.Key, occupants)) continue;
            if (!CanRetireEndlessCombatRoom(s, pair.Key, out _)) continue;
            // The fallback is the lowest eligible id, and the bounded pick is the lowest eligible
            // id above RoamingCursor, so retirement sweeps upward and wraps around. For example,
            // with eligible ids 3, 7 and 12 and the cursor at 7, 12 is chosen; with the cursor at
            // 12, the pick falls back to 3.
            if (!fallbackPair.HasValue || pair.Key < fallbackPair.Value.Key) fallbackPair = pair;
            if (pair.Key <= state.RoamingCursor) continue;
            if (boundedLeftward.HasValue && pair.Key >= boundedLeftward.Value.Key) continue;
            boundedLeftward = pair;
        }
        var choice = boundedLeftward ?? fallbackPair;
        if (!choice.HasValue) return;
        var pairToRetire = choice.Value;
        // The cursor advances even when the detachment below does not fully retire the room.
        state.RoamingCursor = pairToRetire.Key;
        DetachEndlessActorSupport(s, state, pairToRetire.Key, pairToRetire.Value);
    }

    /// <summary>
    /// Gathers local player positions plus each server peer's character position, falling back to
    /// the peer's reference position. The same character can appear twice.
    /// </summary>
    private static List<Vector3> PhysicalEndlessPlayers()
    {
        var positions = new List<Vector3>();
        // Local players and server peers represent the same party. Supplement,
        // rather than assuming the active host always occupies local Player.
        foreach (var player in Player.GetAllPlayers())
            if (player != null) positions.Add(player.transform.position);
        foreach (var peer in ZNet.instance.GetPeers())
        {
            var zdo = ZDOMan.instance.GetZDO(peer.m_characterID);
            positions.Add(zdo?.GetPosition() ?? peer.m_refPos);
        }
        return positions;
    }

    private bool DetachEndlessActorSupport(Session s, StreamCombatState state, long id, StreamRoomCombat room)
    {
        var stream = s.Endless!.Stream!;
        // Support is judged without the room's own siblings or the drop room's siblings, so actors
        // resting only on those rooms count as unsupported.
        var excluded = new HashSet<long>(EndlessSiblingRooms(id));
        // The footprint test applies only if some sibling map is loaded; otherwise no point is
        // treated as inside the room's area.
        bool originPresent = excluded.Any(stream.HasRoom);
        var area = EndlessRoomFootprint(s, id);
        if (s.Endless.DropId >= 0)
            foreach (var sibling in EndlessSiblingRooms(s.Endless.DropId)) excluded.Add(sibling);
        bool retired = room.Director.DetachSupport(
            point => originPresent && Beyond.Core.RiftWalkContent.Contains(
                area, point.x, point.y, point.z),
            point => stream.HasSafeActorSupport(point, excluded),
            PhysicalEndlessPlayers(), ref state.NativeRetirementBudget);
        // The room is marked retired only when the director reports that detachment finished.
        if (retired) room.Retired = true;
        return retired;
    }
    /// <summary>
    /// Removes rooms that are retired, unloaded, settled, not the pending clear, and are either not
    /// boss candidates or are candidates for an already completed checkpoint. Ids are collected
    /// first and removed after the loop because the dictionary is being enumerated.
    /// </summary>
    private static void PruneRoamingEndlessCombat(Session s, StreamCombatState state)
    {
        List<long>? remove = null;
        foreach (var candidate in state.Rooms)
        {
            // Once a room has been evacuated and all authored members have cleaned
            // up, its retained frozen-fragment strings have no further use. Keep
            // count/settlement/reward records but release the cloned strategy text.
            if (candidate.Value.Retired && !s.Endless!.Stream!.HasRoom(candidate.Key) &&
                candidate.Value.Director.ActorStateSettled &&
                state.Pending?.Frozen.RoomId != candidate.Key &&
                (!candidate.Value.Descriptor.IsBossCandidate ||
                 candidate.Value.Descriptor.CheckpointOrdinal <= s.Endless.CompletedBoss))
            {
                candidate.Value.Journal.RetireCompleted();
                candidate.Value.Director.ReleaseMetadata();
                (remove ??= []).Add(candidate.Key);
            }
        }
        if (remove is not null)
            foreach (var id in remove) state.Rooms.Remove(id);
    }

    private void AuditEndlessPopulation(Session s, StreamCombatState state)
    {
        // Logs a population summary at most every 30 seconds.
        if (Now < state.NextPopulationAudit) return;
        state.NextPopulationAudit = Now + 30d;
        var living = new List<Vector3>();
        foreach (var item in s.Members.Values)
        {
            // Only members in the inside, arriving, hubreturn or hubcancel phases whose resolved
            // character matches, is exposed and stands inside the host contribute reference
            // positions.
            if (item.Phase is not "inside" and not "arriving" and not "hubreturn" and not "hubcancel") continue;
            if (!PlayerFor(item.Peer, out var character, out var position, out var exposed) ||
                character != item.Character || !exposed || !HostContains(s, position)) continue;
            living.Add(position);
        }
        var unique = new HashSet<ZDOID>();
        int tracked = 0, loaded = 0, near = 0, far = 0, retiring = 0;
        int active = 0, roaming = 0;
        foreach (var room in state.Rooms.Values)
        {
            if (!room.Director.Stopped && !room.Director.Dormant) active++;
            if (room.Director.Dormant) roaming++;
            foreach (var sample in room.Director.PopulationSamples())
            {
                tracked++;
                // Tracked counts every sample, including duplicates across directors. The
                // remaining counters see each ZDOID only once.
                if (!unique.Add(sample.Item1)) continue;
                if (sample.Item3) loaded++;
                if (sample.Item4) retiring++;
                bool isNear = false;
                foreach (var point in living)
                    if ((sample.Item2 - point).sqrMagnitude <= 12100f)
                    { isNear = true; break; }
                if (isNear) near++; else far++;
            }
        }
        _log.LogInfo("Rift native population run=" + s.Run +
            " trackedNative=" + tracked + " uniqueIDs=" + unique.Count +
            " loaded=" + loaded + " near110=" + near + " far=" + far +
            " retiringNative=" + retiring + " activeDirectors=" + active +
            " roamingDirectors=" + roaming +
            " totalDirectors=" + state.Rooms.Count +
            " loadedRooms=" + s.Endless!.Stream!.LoadedRooms.Count());
        try
        {
            // A failing stream status only produces a warning with the exception type, so the
            // audit never propagates an error.
            _log.LogInfo("Rift stream state " + EndlessDiagnosticStatus(s));
        }
        catch (Exception error)
        {
            _log.LogWarning("Rift stream snapshot unavailable run=" + s.Run + ": " + error.GetType().Name);
        }
    }
}
