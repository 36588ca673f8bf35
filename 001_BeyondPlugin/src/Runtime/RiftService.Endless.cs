/*
 * Keeps the server-side combat bookkeeping for an endless rift run. A packet reporting an actor
 * death is matched to a stream room by its encounter content hash. The room's director credits the
 * death, the gain is added to the cycle bounty, and a mandatory boss clear can be frozen as the
 * run's single pending settlement. Rooms behind the moving window are retired in small steps that
 * share one native retirement budget: detach actor support, cull actors in the room footprint,
 * then drop settled directors. Loot lookups rebuild frozen encounter plans from live rooms, a
 * per-run cache or regeneration, and the audit and status methods log diagnostics.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Beyond.Core;
using Beyond.Plugin.World;
using UnityEngine;

namespace Beyond.Plugin.Runtime;

/// <summary>
/// A run owns one linear logical rift. The visible cell window moves with
/// the run; rooms are later generated, observed for one safe interval, and
/// then retired deterministically.
/// </summary>
internal sealed partial class RiftWalkService
{
    /// <summary>
    /// Credits only what the director gained since the last call, using AccountedBounty as a
    /// high-water mark, so repeated calls for one room never count the same bounty twice.
    /// </summary>
    private static void AccountEndlessBounty(StreamCombatState state, StreamRoomCombat room)
    {
        int delta = room.Director.Bounty - room.AccountedBounty;
        // A negative delta means the director's total fell below what was already credited, and
        // this is treated as a broken invariant, not a debit.
        if (delta < 0)
            throw new InvalidOperationException("A continuous room's credited bounty decreased.");
        // The sum is widened to long and capped, so CycleBounty 999,990 plus delta 50 stores
        // 1,000,000 instead of overflowing int.
        state.CycleBounty = (int)Math.Min(1_000_000, (long)state.CycleBounty + delta);
        // Moving the mark to the current total makes the next call's delta start from here.
        room.AccountedBounty = room.Director.Bounty;
    }

    /// <summary>
    /// Freezes a mandatory boss clear as the single pending result for the run. The room must be
    /// the arena committed in BossChoices for its checkpoint ordinal. The bounty and survivor
    /// roster are snapshotted, and then the cycle bounty is reduced through the balance rule.
    /// </summary>
    private void FreezeEndlessBoss(
        Session session,
        StreamCombatState state,
        StreamRoomCombat room,
        List<(long Peer, Vector3 Position)> survivors)
    {
        EndlessRiftStreamRoom descriptor = room.Descriptor;
        long ordinal = descriptor.CheckpointOrdinal;
        if (!descriptor.IsBossCandidate
            || !state.BossChoices.TryGetValue(ordinal, out EndlessBossChoice choice)
            || choice.RoomId != room.Frozen.RoomId)
            throw new InvalidOperationException("A mandatory boss died outside the expedition's committed arena.");
        // An ordinal that is already completed or already pending returns quietly, so repeated
        // kill reports for the same checkpoint are idempotent.
        if (ordinal <= session.Endless!.CompletedBoss || state.Pending?.Ordinal == ordinal)
            return;
        // The expected ordinal is 9 while no boss is complete (CompletedBoss below zero), and
        // CompletedBoss plus 10 otherwise, so after 19 the next accepted ordinal is 29. The
        // checked addition throws on overflow instead of wrapping.
        long expected = session.Endless.CompletedBoss < 0 ? 9 : checked(session.Endless.CompletedBoss + 10);
        // A different ordinal, or some other clear still pending, is rejected so that only one
        // boss result waits at a time.
        if (ordinal != expected || state.Pending != null)
            throw new InvalidOperationException("A mandatory boss completed outside the authorized route order.");
        // Bounty is captured before BountyAfterFreeze changes CycleBounty, so the settlement uses
        // the amount from before the freeze.
        var clear = new StreamBossClear
        {
            Ordinal = ordinal,
            Bounty = state.CycleBounty,
            Frozen = room.Frozen,
            Survivors = new List<(long, Vector3)>(room.Director.RequiredBossSurvivors ?? survivors)
        };
        state.Pending = clear;
        state.CycleBounty = BalanceEconomyRules.BountyAfterFreeze(
            session.Plan.Request.BalanceRule, ordinal, state.CycleBounty);
        // A failed journal write is only logged, and state.Pending stays set, so the frozen roster
        // remains available for a later settlement attempt.
        try
        {
            room.Journal.Append("boss-clear-frozen", new
            {
                run = session.Run,
                room = room.Frozen.RoomId,
                checkpoint = ordinal,
                epoch = choice.Epoch,
                hash = room.Frozen.Encounters.ContentHash,
                bounty = clear.Bounty,
                survivors = clear.Survivors.Select(p => new { peer = p.Peer, position = p.Position }).ToArray()
            });
        }
        catch (Exception error)
        {
            _log.LogError(
                "Continuous boss kill evidence is already recorded; frozen reward roster is retained for durable settlement retry: " + error.Message);
        }
    }

    /// <summary>
    /// Handles one death report for an endless run. Only the first room whose frozen encounter hash
    /// matches the packet handles it, and later rooms are not tried even if that room declines.
    /// Returns whether the death was credited, or for actor slots above 1000, whether the uber
    /// report was accepted.
    /// </summary>
    private bool AcceptEndlessActorDeath(
        Session session,
        long peer,
        RiftWalkPacket packet)
    {
        if (!_streamCombats.TryGetValue(session.Run, out StreamCombatState? state))
            return false;
        foreach (StreamRoomCombat room in state.Rooms.Values)
        {
            if (room.Frozen.Encounters.ContentHash != packet.hash)
                continue;
            // Survivors are computed once, so the death report and any boss freeze see the same
            // list.
            List<(long Peer, Vector3 Position)> survivors =
                EligibleSurvivors(session);
            // Every report that matches a room is offered to ReportUberDeath first, whatever its
            // actor slot.
            bool accepted = room.Director.ReportUberDeath(
                peer, packet.actor, packet.user, packet.serial,
                packet.questNativeDeath);
            // Slots above 1000 are decided by the uber report alone and never reach ordinary death
            // crediting.
            if (packet.actor > 1000)
                return accepted;
            // A frozen uber_balrog slot is refused while the director does not show UberBalrog as
            // defeated, which includes UberBalrog being null.
            if (room.Frozen.Encounters.Actors.Any(actor =>
                actor.Slot == packet.actor
                && actor.Creature.Id == "uber_balrog"
                && room.Director.UberBalrog?.Defeated != true))
                return false;
            // The bloodmist flag counts only while the session's bloodmist is active and not
            // closed and both packet hashes equal the current plan's admission and atlas hashes.
            // Otherwise the death is reported as an ordinary one.
            bool bloodmistDeath = packet.bloodmistDeath
                && session.Plan != null
                && session.Bloodmist.Active
                && !session.Bloodmist.Closed
                && packet.bloodmistAdmission
                    == session.Plan.ContentHash
                && packet.bloodmistAtlas
                    == session.Plan.Request.Atlas.ContentHash;
            bool credited = room.Director.ReportDeath(
                peer, packet.actor, packet.user, packet.serial, packet.credit,
                survivors, packet.lootProof, packet.lootCheated,
                packet.lootPosition, bloodmistDeath);
            // A boss freeze is attempted only after a credited death, while the run still has
            // fighters and the director reports every required boss defeated.
            if (credited)
            {
                AccountEndlessBounty(state, room);
                if (RevivalService.HasFighters(session.Run)
                    && room.Director.RequiredBossesDefeated)
                    FreezeEndlessBoss(session, state, room, survivors);
            }
            return credited;
        }
        return false;
    }

    /// <summary>
    /// Performs one bounded retirement pass. It first prunes settled retired directors, then culls
    /// native actors left in a distant, empty drop room, then detaches support from at most one
    /// origin behind the window. NativeRetirementBudget is passed by reference, so every cull and
    /// detach spends from the same allowance.
    /// </summary>
    private void RetireStaleEndlessCombat(Session session, StreamCombatState state)
    {
        EndlessSession endless = session.Endless!;
        bool uncertain;
        List<long> peers = EndlessOccupants(session, out uncertain);
        // Without a definite, non-empty set of occupant peers the distance checks mean nothing, so
        // no retirement happens.
        if (uncertain || peers.Count == 0)
            return;
        PruneRoamingEndlessCombat(session, state);

        // Drop-room actors are culled only when no one occupies the drop room and it is distant
        // from the listed peers.
        if (endless.DropId >= 0L && !EndlessRoomOccupied(session, endless.DropId)
            && EndlessOrdinalDistant(session, endless.DropId, peers))
        {
            Beyond.Core.RiftWalkRectangle[] area = EndlessRoomFootprint(session, endless.DropId);
            foreach (StreamRoomCombat room in state.Rooms.Values)
            {
                if (!room.Director.HasNativeActorIn(p => RiftWalkContent.Contains(area, p.x, p.y, p.z)))
                    continue;
                room.Director.CullActorsIn(
                    p => RiftWalkContent.Contains(area, p.x, p.y, p.z),
                    ref state.NativeRetirementBudget);
                // An exhausted budget ends the whole pass, and the support detach below waits for
                // a later call.
                if (state.NativeRetirementBudget == 0)
                    return;
            }
        }

        // Pick the lowest retirable origin behind the window; the roaming
        // cursor lets successive passes detach different rooms.
        KeyValuePair<long, StreamRoomCombat>? support = null;
        // settled tracks the lowest eligible origin overall and support the lowest one above the
        // cursor. For eligible origins 3, 5 and 8 with cursor 5, support is 8; with cursor 8
        // nothing is above it, so the choice wraps to settled, 3.
        KeyValuePair<long, StreamRoomCombat>? settled = null;
        foreach (KeyValuePair<long, StreamRoomCombat> pair in state.Rooms)
        {
            if (EndlessRiftStreamPolicy.CombatOriginBehindWindow(
                    pair.Key, endless.Window.FirstSpine))
            {
                // An origin is skipped while any of its sibling rooms is still in the desired
                // window.
                var excluded = new HashSet<long>(EndlessSiblingRooms(pair.Key));
                if (endless.Window.Rooms.Any(desired => excluded.Contains(desired.Id)))
                    continue;
                // An occupied origin is skipped while any of its siblings is still loaded in the
                // stream.
                if (excluded.Any(endless.Stream.HasRoom)
                    && EndlessRoomOccupied(session, pair.Key))
                    continue;
                if (!EndlessOrdinalDistant(session, pair.Key, peers)
                    || !CanRetireEndlessCombatRoom(session, pair.Key, out _))
                    continue;
                if (settled == null || pair.Key < settled.Value.Key)
                    settled = pair;
                if (pair.Key <= state.RoamingCursor)
                    continue;
                if (support == null || pair.Key < support.Value.Key)
                    support = pair;
            }
        }
        if (support == null)
            support = settled;
        if (support == null)
            return;
        // The cursor moves whether or not the detach below succeeds, so the next pass moves on to
        // a higher origin.
        state.RoamingCursor = support.Value.Key;
        DetachEndlessActorSupport(session, state, support.Value.Key, support.Value.Value);
    }

    /// <summary>
    /// Collects the position of each non-null local Player and of each connected peer. A peer's
    /// character ZDO position is used when that ZDO is found, and its reference position otherwise.
    /// </summary>
    private static List<Vector3> PhysicalEndlessPlayers()
    {
        var positions = new List<Vector3>();
        foreach (Player player in Player.GetAllPlayers())
            if (player != null)
                positions.Add(player.transform.position);
        foreach (ZNetPeer peer in ZNet.instance.GetPeers())
        {
            ZDO? character = ZDOMan.instance.GetZDO(peer.m_characterID);
            positions.Add(character?.GetPosition() ?? peer.m_refPos);
        }
        return positions;
    }

    /// <summary>
    /// Asks room id's director to detach actor support and marks the room Retired when the director
    /// reports success. Actors count as inside the origin only while one of its siblings is still
    /// loaded. Safe support is judged by the stream with the origin's siblings excluded, and during
    /// a drop the drop room's siblings are excluded as well.
    /// </summary>
    private bool DetachEndlessActorSupport(
        Session session,
        StreamCombatState state,
        long id,
        StreamRoomCombat room)
    {
        Beyond.Plugin.World.RiftNativeStreamScene stream = session.Endless!.Stream;
        var excluded = new HashSet<long>(EndlessSiblingRooms(id));
        // originPresent is taken before the drop rooms are added to excluded, so it reflects only
        // this origin's siblings.
        bool originPresent = excluded.Any(stream.HasRoom);
        Beyond.Core.RiftWalkRectangle[] area = EndlessRoomFootprint(session, id);
        // Rooms of an active aerial arrival never count as safe actor
        // support.
        if (session.Endless.DropId >= 0L)
        {
            foreach (long dropRoom in EndlessSiblingRooms(session.Endless.DropId))
                excluded.Add(dropRoom);
        }
        bool detached = room.Director.DetachSupport(
            p => originPresent && RiftWalkContent.Contains(area, p.x, p.y, p.z),
            p => stream.HasSafeActorSupport(p, excluded),
            PhysicalEndlessPlayers(),
            ref state.NativeRetirementBudget);
        if (detached)
            room.Retired = true;
        return detached;
    }

    /// <summary>
    /// Keys are collected during the loop and removed afterwards, because the dictionary cannot be
    /// modified while it is being enumerated.
    /// </summary>
    private static void PruneRoamingEndlessCombat(Session session, StreamCombatState state)
    {
        List<long>? removable = null;
        foreach (KeyValuePair<long, StreamRoomCombat> pair in state.Rooms)
        {
            // An actor-support-retired director is kept until its native
            // actors are settled, the room is no longer loaded, and it
            // cannot be an unsettled boss frontier.
            if (pair.Value.Retired
                && !session.Endless!.Stream.HasRoom(pair.Key)
                && pair.Value.Director.ActorStateSettled
                && state.Pending?.Frozen.RoomId != pair.Key
                && (!pair.Value.Descriptor.IsBossCandidate
                    || pair.Value.Descriptor.CheckpointOrdinal
                        <= session.Endless!.CompletedBoss))
            {
                // The journal is retired and the director metadata released before the key is
                // dropped, because afterwards the room can no longer be reached from this state.
                pair.Value.Journal.RetireCompleted();
                pair.Value.Director.ReleaseMetadata();
                (removable ?? (removable = new List<long>())).Add(pair.Key);
            }
        }
        if (removable != null)
        {
            foreach (long key in removable)
                state.Rooms.Remove(key);
        }
    }

    /// <summary>
    /// Logs a native population snapshot at most once per 30 of Now. Anchors are members in an
    /// inside, arriving, hubreturn or hubcancel phase whose player lookup matches their character,
    /// is sealed, and lies in the host area. Each unique tracked actor ZDO is then counted as near
    /// or far from those anchors.
    /// </summary>
    private void AuditEndlessPopulation(Session session, StreamCombatState state)
    {
        if (Now < state.NextPopulationAudit)
            return;
        state.NextPopulationAudit = Now + 30d;
        var anchors = new List<Vector3>();
        foreach (Member member in session.Members.Values)
        {
            if ((member.Phase == "inside" || member.Phase == "arriving"
                    || member.Phase == "hubreturn" || member.Phase == "hubcancel")
                && PlayerFor(member.Peer, out long character,
                    out Vector3 position, out bool sealed_)
                && character == member.Character
                && sealed_
                && HostContains(session, position))
                anchors.Add(position);
        }

        // A ZDO that several directors report adds to tracked each time, but after the first
        // sighting it is skipped for every other tally.
        var identities = new HashSet<ZDOID>();
        int tracked = 0, loaded = 0, near = 0, far = 0, draining = 0;
        int active = 0, dormant = 0;
        foreach (StreamRoomCombat room in state.Rooms.Values)
        {
            // Directors that are neither stopped nor dormant count as active, and dormant ones are
            // logged as roaming.
            if (!room.Director.Stopped && !room.Director.Dormant)
                active++;
            if (room.Director.Dormant)
                dormant++;
            foreach ((ZDOID ZDOID, Vector3 Position, bool Loaded,
                bool Settling, bool Unused) sample in room.Director.PopulationSamples())
            {
                tracked++;
                if (!identities.Add(sample.ZDOID))
                    continue;
                if (sample.Loaded)
                    loaded++;
                if (sample.Settling)
                    draining++;
                bool nearAnchor = false;
                foreach (Vector3 anchor in anchors)
                {
                    // 12100 is 110 squared, so near means within 110 units of some anchor, which
                    // matches the near110 label; comparing squared lengths avoids a square root.
                    if ((sample.Position - anchor).sqrMagnitude <= 12100f)
                    {
                        nearAnchor = true;
                        break;
                    }
                }
                if (nearAnchor) near++;
                else far++;
            }
        }
        _log.LogInfo("Rift native population run=" + session.Run
            + " trackedNative=" + tracked
            + " uniqueIDs=" + identities.Count
            + " loaded=" + loaded
            + " near110=" + near + " far=" + far
            + " retiringNative=" + draining
            + " activeDirectors=" + active
            + " roamingDirectors=" + dormant
            + " totalDirectors=" + state.Rooms.Count
            + " loadedRooms=" + session.Endless!.Stream.LoadedRooms.Count());
        // A failure while building the stream status logs only the exception type, and the
        // population line above has already been written.
        try
        {
            _log.LogInfo("Rift stream state "
                + EndlessDiagnosticStatus(session));
        }
        catch (Exception error)
        {
            _log.LogWarning("Rift stream snapshot unavailable run="
                + session.Run + ": " + error.GetType().Name);
        }
    }

    /// <summary>
    /// Decides whether origin id and its siblings may be retired, and returns true with an empty
    /// reason when the run has no combat state. It refuses while the origin's travel spine ordinal
    /// has reached the next boss after CompletedBoss, while any tracked sibling is a boss candidate
    /// beyond CompletedBoss, or while the pending clear belongs to a sibling.
    /// </summary>
    private bool CanRetireEndlessCombatRoom(
        Session session,
        long id,
        out string reason)
    {
        reason = "";
        if (!_streamCombats.TryGetValue(session.Run, out StreamCombatState? state))
            return true;
        long originOrdinal = EndlessRiftStreamPlanner.TravelSpineOrdinal(id);
        // Retiring the origin also settles its sibling rooms, so support is
        // retained while the origin is not behind the boss frontier or a
        // sibling is an unfinished boss checkpoint.
        var siblingIds = new HashSet<long>(EndlessSiblingRooms(id));
        KeyValuePair<long, StreamRoomCombat>[] siblings = state.Rooms
            .Where(pair => siblingIds.Contains(pair.Key)).ToArray();
        if (originOrdinal >= EndlessCheckpointPolicy.NextBoss(
                session.Endless!.CompletedBoss)
            || siblings.Any(pair => pair.Value.Descriptor.IsBossCandidate
                && pair.Value.Descriptor.CheckpointOrdinal
                    > session.Endless!.CompletedBoss))
        {
            reason = "An unfinished checkpoint retains its actor support.";
            return false;
        }

        if (state.Pending != null
            && siblingIds.Contains(state.Pending.Frozen.RoomId))
        {
            reason = "An unsettled boss result retains its actor support.";
            return false;
        }
        return true;
    }

    /// <summary>
    /// Takes one step toward retiring room id and returns true only when nothing is left to do. It
    /// detaches support from the first unretired sibling and returns false if that fails or if more
    /// unretired siblings remain. It then culls native actors inside the footprint and returns
    /// false after the first director that still holds any.
    /// </summary>
    private bool RetireEndlessCombatRoom(
        Session session,
        long id)
    {
        if (!CanRetireEndlessCombatRoom(session, id, out _))
            return false;
        if (!_streamCombats.TryGetValue(session.Run, out StreamCombatState? state))
            return true;
        var siblingIds = new HashSet<long>(EndlessSiblingRooms(id));
        KeyValuePair<long, StreamRoomCombat>[] siblings = state.Rooms
            .Where(pair => siblingIds.Contains(pair.Key))
            .Where(pair => !pair.Value.Retired)
            .ToArray();
        if (siblings.Length != 0)
        {
            KeyValuePair<long, StreamRoomCombat> support = siblings[0];
            if (!DetachEndlessActorSupport(session, state, support.Key, support.Value)
                || siblings.Length > 1)
                return false;
        }
        Beyond.Core.RiftWalkRectangle[] area = EndlessRoomFootprint(session, id);
        foreach (StreamRoomCombat room in state.Rooms.Values)
        {
            if (!room.Director.HasNativeActorIn(
                    p => RiftWalkContent.Contains(area, p.x, p.y, p.z)))
                continue;
            room.Director.CullActorsIn(
                p => RiftWalkContent.Contains(area, p.x, p.y, p.z),
                ref state.NativeRetirementBudget);
            // Stopping after one director's cull keeps each call small, and the next call checks
            // again whether actors remain.
            return false;
        }
        return true;
    }

    /// <summary>
    /// Drops one room's director under the same conditions the pruning pass uses, except that
    /// whether the room is still loaded in the stream is not checked.
    /// </summary>
    private void ForgetEndlessCombatRoom(Session session, long id)
    {
        if (_streamCombats.TryGetValue(session.Run, out StreamCombatState? state)
            && state.Rooms.TryGetValue(id, out StreamRoomCombat? room)
            && room.Retired
            && room.Director.ActorStateSettled
            && state.Pending?.Frozen.RoomId != id
            && (!room.Descriptor.IsBossCandidate
                || room.Descriptor.CheckpointOrdinal
                    <= session.Endless!.CompletedBoss))
        {
            room.Journal.RetireCompleted();
            room.Director.ReleaseMetadata();
            state.Rooms.Remove(id);
        }
    }

    /// <summary>
    /// Retires one director per call, in dictionary enumeration order. A director that is not
    /// finished keeps its entry, and true comes back only once no rooms remain, so callers repeat
    /// the call until it returns true.
    /// </summary>
    private bool RetireEndlessCombat(Session session)
    {
        if (!_streamCombats.TryGetValue(session.Run, out StreamCombatState? state)
            || state.Rooms.Count == 0)
            return true;
        KeyValuePair<long, StreamRoomCombat> first = state.Rooms.First();
        if (!first.Value.Director.Retire(true))
            return false;
        // The journal is disposed only after Retire reports success, so an unfinished director
        // keeps its journal.
        first.Value.Journal.Dispose();
        state.Rooms.Remove(first.Key);
        return state.Rooms.Count == 0;
    }

    /// <summary>
    /// Disposes every room journal and forgets the run without asking any director to retire,
    /// unlike RetireEndlessCombat.
    /// </summary>
    private void DisposeEndlessCombat(Session session)
    {
        if (!_streamCombats.TryGetValue(session.Run, out StreamCombatState? state))
            return;
        foreach (StreamRoomCombat room in state.Rooms.Values)
            room.Journal.Dispose();
        _streamCombats.Remove(session.Run);
    }

    // Actors carrying a logical stream room resolve through the endless
    // plan; all others belong to finite rifts.
    internal bool TryActorLootPlan(
        ZDO actor,
        out RiftPlan? layout,
        out RiftEncounterPlan? encounters)
    {
        string actorRun = actor.GetString("mellarel.beyond.rift.run", "");
        string actorHash = actor.GetString("mellarel.beyond.rift.hash", "");
        // Actors without a logical room tag read -1 and go to the finite-rift lookup, which
        // receives that -1 as the room.
        long actorRoom = actor.GetLong("mellarel.beyond.rift.logical-room", -1L);
        if (actorRoom >= 0L)
        {
            return TryEndlessLootPlan(actorRun, actorHash, actorRoom,
                out layout, out encounters, actor);
        }
        return TryLootPlan(actorRun, actorHash, actorRoom,
            out layout, out encounters);
    }

    /// <summary>
    /// Resolves the layout and encounters for a logical stream room, first from a live combat room
    /// with a matching frozen hash, then from a per-run cache, then by regenerating from the
    /// admission plan's endless seed. The cache and regeneration paths need either a room that the
    /// local or a retained stream holds, or a native actor that validates against the current
    /// endless admission.
    /// </summary>
    private bool TryEndlessLootPlan(string run, string hash, long logicalRoom,
        out RiftPlan? layout, out RiftEncounterPlan? encounters,
        ZDO? nativeActor = null)
    {
        layout = null;
        encounters = null;
        // A room id that does not decode as a stream room is rejected before any lookup.
        if (!EndlessRiftStreamPlanner.TryDecode(logicalRoom, out _, out _))
            return false;
        if (_streamCombats.TryGetValue(run, out StreamCombatState? state)
            && state.Rooms.TryGetValue(logicalRoom, out StreamRoomCombat? room)
            && room.Frozen.Encounters.ContentHash == hash)
        {
            layout = room.Frozen.Layout;
            encounters = room.Frozen.Encounters;
            return true;
        }
        RiftPlan? selectionPlan = null;
        // A per-run stream admission plan takes precedence, and the local admission plan is used
        // only for the current run when it is endless.
        if (_streamAdmissionPlans.TryGetValue(run, out RiftPlan? stream))
            selectionPlan = stream;
        else if (run == _run && _admissionPlan?.IsEndless == true)
            selectionPlan = _admissionPlan;
        if (selectionPlan == null)
            return false;

        // Physical drops remain reconstructible beyond active combat rooms.
        bool authorizedReplayRoom = run == _run && _endlessLocal?.HasRoom(logicalRoom) == true
            || _retainedStreams.Any(entry => entry.Stream.HasRoom(logicalRoom));
        // The actor must be live, owned and registered under its own id. Its run, hash and room
        // tags must equal the request, and its position must have safe actor support in the local
        // stream with nothing excluded.
        bool authorizedDrop = nativeActor != null
            && nativeActor.IsValid()
            && RiftCreatures.Owned(nativeActor)
            && ZDOMan.instance?.GetZDO(nativeActor.m_uid) == nativeActor
            && nativeActor.GetOwner() != 0L
            && nativeActor.GetString("mellarel.beyond.rift.run", "") == run
            && nativeActor.GetString("mellarel.beyond.rift.hash", "") == hash
            && nativeActor.GetLong("mellarel.beyond.rift.logical-room", -1L) == logicalRoom
            && run == _run
            && _admissionPlan?.IsEndless == true
            && _admissionPlan.ContentHash == selectionPlan.ContentHash
            && _endlessLocal?.HasSafeActorSupport(
                    nativeActor.GetPosition(), new HashSet<long>()) == true;
        if (!authorizedReplayRoom && !authorizedDrop)
            return false;

        if (_streamLootCache.TryGetValue((run, logicalRoom), out RiftStreamEncounter? cached))
        {
            // A cached entry whose hash differs is refused outright instead of being regenerated.
            if (cached.Encounters.ContentHash != hash
                || authorizedDrop && !MatchesEndlessLootActor(nativeActor!, cached))
                return false;
            layout = cached.Layout;
            encounters = cached.Encounters;
            return true;
        }
        RiftStreamEncounter frozen = RiftStreamEncounterSelector.Generate(
            selectionPlan.Request,
            EndlessRiftStreamPlanner.GetRoom(selectionPlan.EndlessSeed, logicalRoom));
        if (frozen.Encounters.ContentHash != hash
            || authorizedDrop && !MatchesEndlessLootActor(nativeActor!, frozen))
            return false;
        // Entries from other runs are evicted before any insert, so from here on the cache holds
        // only this run's rooms.
        foreach ((string Run, long Room) key in _streamLootCache.Keys
            .Where(key => key.Run != run).ToArray())
            _streamLootCache.Remove(key);
        // A validated drop can be presented outside the bounded metadata
        // neighbourhood.  Rederive locally when caching is unavailable.
        if (_streamLootCache.Count < 128)
            _streamLootCache[(run, logicalRoom)] = frozen;
        layout = frozen.Layout;
        encounters = frozen.Encounters;
        return true;
    }

    /// <summary>
    /// Checks that the native actor's slot tag indexes the frozen actor list and that the slot
    /// number and creature prefab hash match the ZDO. When the encounter has required actors, the
    /// room must also decode to a checkpoint whose remainder mod 10 is 9 (29 passes, 30 fails) with
    /// anchor at most 1. The actor must carry that checkpoint and a positive selection epoch.
    /// </summary>
    private static bool MatchesEndlessLootActor(ZDO native,
        RiftStreamEncounter frozen)
    {
        int knownActor = native.GetInt("mellarel.beyond.rift.actor", -1);
        if (knownActor < 0 || knownActor >= frozen.Encounters.Actors.Count)
            return false;
        RiftEncounterActor actor = frozen.Encounters.Actors[knownActor];
        if (actor.Slot != knownActor
            || native.GetPrefab() != RiftCreatures.PrefabFor(
                actor.Creature).GetStableHashCode())
            return false;
        if (frozen.Encounters.RequiredCount > 0)
        {
            if (!EndlessRiftStreamPlanner.TryDecode(
                    frozen.RoomId, out long checkpoint, out int anchor)
                || checkpoint % 10L != 9L
                || anchor > 1)
                return false;
            if (native.GetLong("mellarel.beyond.rift.checkpoint", -1L) != checkpoint
                || native.GetLong("mellarel.beyond.rift.selection-epoch", 0L) <= 0L)
                return false;
        }
        return true;
    }

    /// <summary>
    /// Builds the status text from the base Status, one stream line per session that has a stream
    /// (in slot order), and a client line when a local endless stream exists. Each line is logged,
    /// and all are returned joined by newlines.
    /// </summary>
    internal string WalkStatus()
    {
        var lines = new List<string> { Status };
        foreach (Session session in _sessions.Values.OrderBy(session => session.Slot))
        {
            if (session.Endless?.Stream != null)
                lines.Add("Rift stream state " + EndlessDiagnosticStatus(session));
        }
        if (_endlessLocal != null)
        {
            // Null window or pending fields become empty text through the null-conditional
            // operators, so this line can be built before any window exists.
            lines.Add("Rift client state run=" + _run
                + " phase=" + _phase
                + " owned=" + _endlessOwned
                + " generation=" + _endlessGeneration
                + " walk=" + _endlessWalkGeneration
                + " epoch=" + _endlessBossEpoch
                + " window=" + _endlessWindow?.FirstSpine + ".." + _endlessWindow?.LastSpine
                + " hash=" + _endlessWindow?.ContentHash
                + " pending=" + _endlessPendingWindow?.streamGeneration
                + " front=" + _endlessFront
                + " back=" + _endlessBack
                + " drop=" + _endlessDrop + "/" + _endlessDropGeneration
                + " authorized=" + _endlessDropAuthorized
                + " status=" + L.English(_endlessStatus)
                + " support={" + _endlessLocal.ReadinessStatus + "}");
        }
        foreach (string line in lines)
            _log.LogInfo(line);
        return string.Join("\n", lines);
    }
}
