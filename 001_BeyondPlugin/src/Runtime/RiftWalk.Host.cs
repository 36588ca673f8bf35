/*
 * Drives the staged retirement of endless rift rooms on the host and mirrors the stream window,
 * room drops and trader portals on each client. On the host, StartEndlessRetirement picks one room
 * behind the window, seals it and sets a drop generation. TickEndlessRetirement then runs it
 * through a property probe (stage 1), member seal acknowledgements (2), actor clearing, a second
 * probe and loose-item cleanup (3), and release acknowledgements and removal (4). On the client,
 * EndlessClientPacket screens host packets by generation, boss epoch and content hash, and
 * StepEndlessClient applies them. The host keeps its state in s.Endless and the client in its
 * _endless fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using Beyond.Core;
using Beyond.Plugin.Data;
using Beyond.Plugin.Model;
using Beyond.Plugin.Services;
using Beyond.Plugin.Shared;
using Beyond.Plugin.Tasks;
using Beyond.Plugin.World;
using Jotunn.Managers;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Beyond.Plugin.Runtime;

internal sealed partial class RiftWalkService
{
    /// <summary>
    /// A room counts as occupied when any local player, or any peer, stands inside its footprint. A
    /// peer's position comes from its character ZDO, or from m_refPos when that ZDO is not found.
    /// </summary>
    static bool EndlessRoomOccupied(Session s, long id)
    {
        var footprint = EndlessRoomFootprint(s, id);
        foreach (Player player in Player.GetAllPlayers()) if (player != null && RiftWalkContent.Contains(footprint, player.transform.position.x, player.transform.position.y, player.transform.position.z)) return true;
        foreach (var peer in ZNet.instance.GetPeers())
        {
            var p = ZDOMan.instance.GetZDO(peer.m_characterID)?.GetPosition() ?? peer.m_refPos;
            if (RiftWalkContent.Contains(footprint, p.x, p.y, p.z)) return true;
        }
        return false;
    }
    /// <summary>
    /// Returns false when any sibling of the room is within graph distance 3 of any occupied room,
    /// under the current boss choices. A distance of 3 blocks retirement and 4 allows it. With no
    /// occupants the result is true.
    /// </summary>
    bool EndlessOrdinalDistant(Session s, long id, IEnumerable<long> occupied)
    {
        var choices = GetEndlessBossChoices(s);
        foreach (long o in EndlessSiblingRooms(id)) foreach (long occupant in occupied)
                if (EndlessRiftStreamPolicy.GraphDistance(o, occupant, choices) <= 3) return false;
        return true;
    }
    void StartEndlessRetirement(Session s, List<long> occupied)
    {
        var e = s.Endless;
        // Retirement is never started while any pin is recorded. Probes run at most once per
        // second.
        if (e.Pins.Count > 0 || Now < e.NextDropProbe) return;
        e.NextDropProbe = Now + 1;
        // Only rooms on the lowest travel-spine ordinal among the loaded rooms are candidates.
        long spine = e.Stream.LoadedRooms.Min(EndlessRiftStreamPlanner.TravelSpineOrdinal);
        // Candidates are tried in spine order, and within a spine by descending id % 4.
        foreach (long id in e.Stream.LoadedRooms.OrderBy(EndlessRiftStreamPlanner.TravelSpineOrdinal).ThenByDescending(id => id % 4))
        {
            EndlessRiftStreamRoom room = EndlessRiftStreamPlanner.GetRoom(e.Seed, id);
            long ordinal = EndlessRiftStreamPlanner.TravelSpineOrdinal(id);
            // Ordering by spine means the first room past the lowest spine ends the scan.
            if (ordinal != spine)
                return;
            // Rooms still in the desired window are kept.
            if (e.Window.Rooms.Any(desired => desired.Id == id)) continue;
            // Paid sessions keep rooms at or beyond the next boss checkpoint, and boss-candidate
            // rooms whose checkpoint is not yet completed.
            if (s.Paid && (ordinal >= EndlessCheckpointPolicy.NextBoss(e.CompletedBoss)
                || room.IsBossCandidate && room.CheckpointOrdinal > e.CompletedBoss)) continue;
            // A room is skipped when it is at or ahead of the window's first spine, occupied, or
            // near an occupied room.
            if (ordinal >= e.Window.FirstSpine || EndlessRoomOccupied(s, id) || !EndlessOrdinalDistant(s, id, occupied)) continue;
            // A combat blocker stops the whole scan and records the reason, instead of moving on
            // to the next candidate.
            if (!CanRetireEndlessCombatRoom(s, id, out string reason))
            {
                e.StallReason = reason;
                return;
            }
            // Enters stage 1. Incrementing DropGeneration fences out acknowledgements and cancels
            // left over from earlier drops.
            e.DropId = id; e.DropStage = 1; e.DropActorsCleared = false; e.DropCleanup = null; e.DropGeneration++;
            e.Probe = new EndlessPropertyProbe(EndlessRetirementProbeFootprint(s, id), true);
            e.NextDropSend = 0; e.DropStarted = Now; e.NextDropWarning = Now + 10;
            e.DropWait = "Checking protected property before retirement.";
            // The doorway is sealed before probing. TickEndlessRetirement waits on this seal at
            // every stage.
            SealEndlessOrdinal(e.Stream, id, true);
            // Each member's acknowledgement flags are cleared and stamped with the new generation,
            // so EndlessCleanupAuthorized can match them exactly.
            foreach (Member m in s.Members.Values) { m.EndlessDropReady = m.EndlessRemoved = false; m.EndlessDropGeneration = e.DropGeneration; }
            return;
        }
    }
    void TickEndlessRetirement(Session s, List<long> occupied, bool pending)
    {
        var e = s.Endless;
        // Stage 4 is committed and cannot be cancelled. Occupancy or pending recovery only stalls
        // it.
        if (e.DropStage >= 4)
        {
            if (pending || EndlessRoomOccupied(s, e.DropId))
            {
                e.StallReason = "Committed room retirement is waiting for unexpected occupancy or recovery to clear; host support is retained.";
                return;
            }
        }
        else
        {
            // Before commit, occupancy, pending recovery or a nearby occupant cancels the drop.
            if (pending || EndlessRoomOccupied(s, e.DropId)) { CancelEndlessRetirement(s); return; }
            if (!EndlessOrdinalDistant(s, e.DropId, occupied)) { CancelEndlessRetirement(s); return; }
            // A combat blocker cancels and sets NextDropProbe to now, so a new scan may start on
            // the next tick.
            if (!CanRetireEndlessCombatRoom(s, e.DropId, out string reason))
            {
                e.DropWait = reason;
                CancelEndlessRetirement(s);
                e.NextDropProbe = Now;
                return;
            }
        }
        if (!EndlessOrdinalSealed(e.Stream, e.DropId)) { e.DropWait = "Waiting for native doorway sealing and physics."; return; }
        // Stages 1 and 3 wait for a finished property probe before moving on.
        if (e.DropStage is 1 or 3)
        {
            if (e.Probe?.Finished != true) { e.DropWait = e.Probe?.Status ?? "Waiting for protected-property proof."; return; }
            // A failed probe pins the room, cancels the drop and waits five seconds before the
            // next probe.
            if (!e.Probe.Clear)
            {
                RecordEndlessPin(s, e.DropId, e.Probe.Status, e.Probe.Rejection);
                CancelEndlessRetirement(s);
                e.NextDropProbe = Now + 5;
                return;
            }
            // Stage 3 first destroys the room's actors, then starts a fresh probe, so the property
            // check is repeated after the actors are gone.
            if (e.DropStage == 3 && !e.DropActorsCleared)
            {
                if (!RetireEndlessCombatRoom(s, e.DropId)) { e.DropWait = "Waiting for exact distant actor destruction acknowledgements."; return; }
                e.DropActorsCleared = true;
                e.Probe = new EndlessPropertyProbe(EndlessRetirementProbeFootprint(s, e.DropId), true);
                return;
            }
            if (e.DropStage == 3)
            {
                // The cleanup is created once. Its authorization closure captures id and
                // generation, so it stops once the drop changes or is cancelled.
                if (e.DropCleanup == null)
                {
                    long id = e.DropId, generation = e.DropGeneration;
                    // Creation returns at once, and the cleanup's progress is read on later ticks.
                    e.DropCleanup = new EndlessLooseItemCleanup(s.Slot, EndlessRoomFootprint(s, id), () => EndlessCleanupAuthorized(s, id, generation));
                    return;
                }
                if (!e.DropCleanup.Finished) { e.DropWait = e.DropCleanup.Status; return; }
                if (!e.DropCleanup.Clear)
                {
                    RecordEndlessPin(s, e.DropId, e.DropCleanup.Status, e.DropCleanup.Rejection);
                    CancelEndlessRetirement(s);
                    e.NextDropProbe = Now + 5;
                    return;
                }
                // Actors are checked again after cleanup, before the backward limit moves.
                if (!RetireEndlessCombatRoom(s, e.DropId)) { e.DropWait = "Waiting for owned actors to leave or finish retiring from this exact ground."; return; }
                // Raises the backward limit past the dropped room. A room on spine 5 makes
                // MinimumSpine at least 6.
                e.MinimumSpine = Math.Max(e.MinimumSpine, EndlessRiftStreamPlanner.TravelSpineOrdinal(e.DropId) + 1);
                e.Stream.SetBackwardBarrier(e.MinimumSpine, true);
                e.NextState = 0;
            }
            // Stage 1 moves to 2 and stage 3 moves to 4. NextDropSend is set to 0 so the next tick
            // broadcasts at once.
            e.DropStage = e.DropStage == 1 ? 2 : 4;
            e.NextDropSend = 0;
        }
        bool all = true;
        // Only members whose phase is "inside" are counted. Stage 2 needs EndlessDropReady and
        // stage 4 needs EndlessRemoved. With nobody inside, all stays true.
        foreach (Member m in s.Members.Values) if (m.Phase == "inside" && (e.DropStage == 2 ? !m.EndlessDropReady : !m.EndlessRemoved)) all = false;
        if (!all) e.DropWait = e.DropStage == 2 ? "Waiting for every party member's sealed-room acknowledgement." : "Waiting for every party member's released-room acknowledgement.";
        // Once every member acknowledges the seal, stage 3 begins with a new probe.
        if (e.DropStage == 2 && all)
        {
            e.DropStage = 3;
            e.Probe = new EndlessPropertyProbe(EndlessRetirementProbeFootprint(s, e.DropId), true);
            return;
        }
        if (e.DropStage == 4 && all)
        {
            // Native actors are checked one final time before the ground is released.
            if (!RetireEndlessCombatRoom(s, e.DropId))
            {
                e.DropWait = "Checking final native actor clearance before releasing this ground.";
                return;
            }
            // Removing the room returns first. Completion runs on a later tick, once HasRoom is
            // false: it forgets the room's combat, supplies, shrine and traders, then resets
            // without unsealing or sending endcancel.
            if (e.Stream.HasRoom(e.DropId)) e.Stream.RemoveRoom(e.DropId);
            else
            {
                ForgetEndlessCombatRoom(s, e.DropId);
                e.Supplies.Remove(e.DropId); ForgetShrineRoom(s, e.DropId);
                foreach (long id in e.Traders.Where(pair => pair.Value.RoomId == e.DropId).Select(pair => pair.Key).ToArray()) e.Traders.Remove(id);
                CancelEndlessRetirement(s, true);
            }
            return;
        }
        // Drop packets are resent once per second until acknowledged. Each carries the generation,
        // the backward limit and the room's content hash, for the client's checks.
        if (Now < e.NextDropSend) return;
        e.NextDropSend = Now + 1;
        foreach (Member m in s.Members.Values) if (m.Phase == "inside") { var p = Bound(s, m, e.DropStage == 2 ? "enddrop" : "endrelease"); p.streamDrop = e.DropId; p.streamDropGeneration = e.DropGeneration; p.streamBack = e.MinimumSpine; p.streamHash = EndlessRiftStreamPlanner.GetRoom(e.Seed, e.DropId).ContentHash; Send(m.Peer, p); }
    }
    void CancelEndlessRetirement(Session s, bool completed = false)
    {
        var e = s.Endless;
        // Only an unfinished drop is unsealed, and every inside member is told with an endcancel
        // for that generation.
        if (!completed && e.DropId >= 0)
        {
            SealEndlessOrdinal(e.Stream, e.DropId, false);
            foreach (Member m in s.Members.Values) if (m.Phase == "inside") { var p = Bound(s, m, "endcancel"); p.streamDrop = e.DropId; p.streamDropGeneration = e.DropGeneration; p.streamHash = EndlessRiftStreamPlanner.GetRoom(e.Seed, e.DropId).ContentHash; Send(m.Peer, p); }
        }
        // DropGeneration is left alone, so the next drop gets a larger number than any already
        // sent.
        e.DropId = -1; e.DropStage = 0; e.DropActorsCleared = false; e.Probe = null; e.DropCleanup = null; e.DropStarted = 0; e.DropWait = "";
    }
    /// <summary>
    /// Re-checked by the loose-item cleanup before it acts. Any change of session, stage, room,
    /// generation, seal or occupancy withdraws permission.
    /// </summary>
    bool EndlessCleanupAuthorized(Session s, long id, long generation)
    {
        var e = s.Endless;
        if (s.Closing || s.Resetting || !_sessions.TryGetValue(s.Slot, out Session current) || current != s || e?.Stream == null
            || e.DropStage != 3 || e.DropId != id || e.DropGeneration != generation || !e.DropActorsCleared
            || !EndlessOrdinalSealed(e.Stream, id) || EndlessRoomOccupied(s, id)) return false;
        List<long> occupied = EndlessOccupants(s, out bool pending);
        if (pending || !EndlessOrdinalDistant(s, id, occupied)) return false;
        foreach (Member m in s.Members.Values)
        {
            // Any member mid-arrival or mid-return, or one requested while in support or ready,
            // blocks cleanup.
            if (m.Phase is "arriving" or "returning" || (m.Requested && m.Phase is "support" or "ready")) return false;
            // Every inside member must have acknowledged the seal for exactly this generation.
            if (m.Phase == "inside" && (!m.EndlessDropReady || m.EndlessDropGeneration != generation)) return false;
        }
        return true;
    }
    bool TickEndlessTransfer(Session s, Member m, bool present, Vector3 position, bool alive) => false;
    void EndlessTraderRequest(Session s, Member m, Vector3 position, bool alive, bool blocked, long boss)
    {
        var e = s.Endless;
        // Members in hub phases or outside are handed to the ordinary TraderRequest path.
        if (m.Phase is "hub" or "hubreturn" or "hubcancel" || m.Phase == "outside") { TraderRequest(s, m, position, alive, blocked); return; }
        // Requests are dropped silently unless the trader for that boss is ready and the boss is
        // completed. The trader's room must be loaded. The member must be inside, alive and
        // unblocked, within the host area, and within 6 units of the trader.
        if (!e.Traders.TryGetValue(boss, out var node) || !node.Ready || boss > e.CompletedBoss
            || !e.Stream.HasRoom(node.RoomId) || m.Phase != "inside" || !alive || blocked || !HostContains(s, position)
            || Vector3.Distance(position, node.Point) > 6) return;
        // The phase is switched to hub before the grant, with a 645-second deadline. A denial
        // restores "inside" and clears the deadline.
        m.Phase = "hub"; m.Deadline = Now + 645; m.NextSend = Now + 2;
        // Any exception during the handoff is logged, and the member is sent back through
        // AbortHub.
        try
        {
            string hubStatus = "The trader is waiting for character recovery.";
            // A hub is granted only to eligible members of paid sessions. A missing runtime counts
            // as a denial, and the default status text is kept.
            bool hubReady = m.Eligible && s.Paid && (BeyondPlugin.Instance?.Runtime?.TryGrantRiftHub(m.Peer, s.Run, m.Origin, out hubStatus, s.Plan.Request.Rank) == true);
            if (!hubReady)
            {
                m.Phase = "inside"; m.Deadline = 0;
                RiftWalkPacket refused = Bound(s, m, "hubdenied");
                refused.text = hubStatus + " Walking onward or Escape remains available.";
                Send(m.Peer, refused); return;
            }
            Send(m.Peer, Bound(s, m, "hub"));
        }
        catch (Exception exception) { _log.LogError("Endless trader transfer retained for safe recovery: " + exception); AbortHub(s, m, "Trader handoff failed. Returning to your original outdoor entry point."); }
    }
    /// <summary>
    /// Combat state is disposed before the stream that holds the rooms.
    /// </summary>
    void DisposeEndlessHost(Session s)
    {
        DisposeEndlessCombat(s);
        s.Endless?.Stream?.Dispose();
    }
    void InitializeEndlessClient(RiftPlan admission, RiftWalkPacket packet)
    {
        _endlessTraderBoss = -1;
        RememberEndlessCombatPlan(_run, admission);
        _endlessSeed = admission.EndlessSeed;
        // The opening window for spines 0 to 3 is rebuilt from the seed. The packet must match its
        // hash, spine range and generation 1, or admission throws.
        _endlessWindow = EndlessRiftStreamPlanner.Generate(_endlessSeed, 0, 3);
        if (packet.streamHash != _endlessWindow.ContentHash || packet.streamGeneration != 1 || packet.streamFirst != 0
            || packet.streamLast != 3)
            throw new InvalidOperationException("Initial Endless room support differs from the authenticated opening.");
        _endlessGeneration = 1; _endlessWalkGeneration = 0; _endlessFront = 0;
        // A listen-server host in the same run reuses its session's stream, so no second scene is
        // built. _endlessOwned is then false, and only owned scenes are stepped, given party
        // rooms, given boss choices or given forward limits here.
        if (ZNet.instance.IsServer() && _sessions.TryGetValue(_slot, out Session native) && native.Run == _run && native.Endless?.Stream != null)
        {
            _endlessLocal = native.Endless.Stream; _endlessOwned = false;
        }
        else
        {
            _endlessLocal = new RiftNativeStreamScene(_endlessWindow, SceneOrigin(_slot, admission), _run);
            _endlessOwned = true;
        }
        // The entry scene belongs to the stream, so this client does not treat it as its own.
        _localScene = _endlessLocal.EntryScene; _ownsLocalScene = false;
    }
    /// <summary>
    /// Stamps the client's current window, generation, front and selected trader onto an outgoing
    /// packet. Packets pass through unchanged before a window exists.
    /// </summary>
    RiftWalkPacket FillEndlessClient(RiftWalkPacket p)
    {
        if (_endlessWindow == null) return p;
        p.endless = true; p.chapter = 0; p.streamGeneration = _endlessGeneration;
        p.streamFirst = _endlessWindow.FirstSpine; p.streamLast = _endlessWindow.LastSpine;
        p.streamFront = _endlessFront; p.streamHash = _endlessWindow.ContentHash;
        p.streamBoss = _endlessSelectedTraderBoss; p.streamBossEpoch = _endlessBossEpoch;
        return p;
    }
    /// <summary>
    /// Every identity field must match, including the local player's id.
    /// </summary>
    bool SameEndlessVisit(RiftWalkPacket p) => p.endless && p.run == _run && p.token == _token
        && p.slot == _slot && p.hash == _hash && p.character == Player.m_localPlayer?.GetPlayerID();
    /// <summary>
    /// Returns true once the packet is consumed, and false for kinds outside the endless set so
    /// other handlers can process them.
    /// </summary>
    bool EndlessClientPacket(RiftWalkPacket p)
    {
        if (p.kind == "return" && SameEndlessVisit(p) && HasMarker) { _phase = "return"; _nextClient = 0; return true; }
        if (p.kind is not ("endplan" or "endstate" or "enddrop" or "endrelease" or "endcancel")) return false;
        // Endless packets for another visit, or arriving during return or hub phases, are consumed
        // and ignored.
        if (!SameEndlessVisit(p) || !HasMarker || _endlessLocal == null || _phase is "return" or "hub" or "hubreturn" or "hubrequest" or "hubcancel") return true;
        if (p.kind == "endplan")
        {
            // Plans older than the current generation or boss epoch are dropped.
            if (p.streamGeneration < _endlessGeneration || p.streamBossEpoch < _endlessBossEpoch) return true;
            ApplyEndlessBossChoices(p);
            // A plan for the current generation only prompts a ready reply. A newer one is queued,
            // the highest generation winning, for StepEndlessClient to apply.
            if (p.streamGeneration == _endlessGeneration)
            {
                if (p.streamHash == _endlessWindow?.ContentHash && _endlessLocal.ReadyFor(p.streamHash)) SendEndlessReady();
            }
            else if (_endlessPendingWindow == null || p.streamGeneration > _endlessPendingWindow.streamGeneration)
                _endlessPendingWindow = p;
            return true;
        }
        if (p.kind == "endcancel")
        {
            // A cancel is accepted only when it is newer than the last removal, no older than the
            // last cancel, and its hash matches the seeded room.
            if (p.streamDrop < 0 || p.streamDropGeneration <= _endlessRemovedGeneration
                || p.streamDropGeneration < _endlessCancelledGeneration
                || p.streamHash != EndlessRiftStreamPlanner.GetRoom(_endlessSeed, p.streamDrop).ContentHash) return true;
            _endlessCancelledGeneration = p.streamDropGeneration;
            // Only a drop not yet authorized by endrelease is unsealed, and only when the cancel
            // is for this generation or later.
            if (!_endlessDropAuthorized && p.streamDropGeneration >= _endlessDropGeneration)
            {
                SealEndlessOrdinal(_endlessLocal, p.streamDrop, false);
                if (p.streamDrop == _endlessDrop) _endlessDrop = -1;
            }
            return true;
        }
        if (p.kind is "enddrop" or "endrelease")
        {
            if (p.streamDrop < 0) return true;
            // Drops at or below the last cancelled generation are stale.
            if (p.streamDropGeneration <= _endlessCancelledGeneration) return true;
            // For an already removed room, a repeated endrelease for exactly that room and
            // generation is answered again, rate-limited, so the host's stage 4 can finish if an
            // acknowledgement was lost.
            if (p.streamDropGeneration <= _endlessRemovedGeneration)
            {
                if (p.kind == "endrelease" && p.streamDropGeneration == _endlessRemovedGeneration
                    && p.streamDrop == _endlessRemovedId && Now >= _nextEndlessDropAck)
                    SendEndlessDropAck(p.streamDrop, p.streamDropGeneration, "endremoved");
                return true;
            }
            if (p.streamDropGeneration < _endlessDropGeneration) return true;
            if (EndlessRiftStreamPlanner.GetRoom(_endlessSeed, p.streamDrop).ContentHash != p.streamHash || _endlessWindow == null) return true;
            // A room still inside the current window is never dropped.
            if (_endlessWindow.Rooms.Any(o => o.Id == p.streamDrop)) return true;
            // A second room for the same generation is ignored while one is in progress.
            if (p.streamDropGeneration == _endlessDropGeneration && _endlessDrop >= 0 && _endlessDrop != p.streamDrop) return true;
            _endlessDrop = p.streamDrop; _endlessDropGeneration = p.streamDropGeneration;
            // endrelease authorizes removal and raises the backward limit. enddrop only seals.
            _endlessDropAuthorized = p.kind == "endrelease";
            if (_endlessDropAuthorized)
            {
                _endlessBack = Math.Max(_endlessBack, p.streamBack);
                _endlessLocal.SetBackwardBarrier(_endlessBack, true);
            }
            SealEndlessOrdinal(_endlessLocal, p.streamDrop, true);
            return true;
        }
        // Whatever reaches here is treated as endstate, and is applied only for the current
        // generation and hash.
        if (p.streamGeneration != _endlessGeneration || p.streamHash != _endlessWindow?.ContentHash || p.streamBossEpoch < _endlessBossEpoch) return true;
        ApplyEndlessBossChoices(p);
        _endlessStatus = p.text; _endlessFront = p.streamFront; _endlessWalkGeneration = p.streamWalkGeneration;
        _endlessTraderReady = p.paid; _endlessTraderPoint = p.origin; _endlessTraderBoss = p.streamBoss;
        _endlessBack = Math.Max(_endlessBack, p.streamBack);
        _endlessLocal.SetBackwardBarrier(_endlessBack, true);
        _endlessTraders = p.streamTraders;
        // Party rooms and the forward limit go only to an owned scene. The forward limit waits
        // until the scene is ready for the hash.
        if (_endlessOwned) _endlessLocal.SetPartyRooms(p.streamParty);
        if (_endlessOwned && _endlessLocal.ReadyFor(p.streamHash)) _endlessLocal.SetForwardBarrier(p.streamFront, true);
        return true;
    }
    void ApplyEndlessBossChoices(RiftWalkPacket packet)
    {
        // Choices from an older boss epoch are ignored.
        if (_endlessLocal == null || packet.streamBossEpoch < _endlessBossEpoch) return;
        EndlessBossChoice[] choices = new EndlessBossChoice[packet.streamChoices.Length];
        for (int i = 0; i < choices.Length; i++) choices[i] = packet.streamChoices[i].ToCore();
        if (_endlessOwned) _endlessLocal.SetBossChoices(choices);
        // A new epoch resets the ready timer and walk generation. The client then re-announces
        // readiness, and its window is not authorized until the host sends a matching walk
        // generation.
        if (packet.streamBossEpoch != _endlessBossEpoch)
        {
            _nextEndlessReady = 0;
            _endlessWalkGeneration = 0;
        }
        _endlessBossEpoch = packet.streamBossEpoch;
        _endlessChoices = choices;
    }
    void StepEndlessClient(long started)
    {
        if (_endlessLocal == null) return;
        if (_endlessPendingWindow != null)
        {
            RiftWalkPacket pending = _endlessPendingWindow; _endlessPendingWindow = null;
            // The pending window is rebuilt from the seed and spine range and validated against
            // its hash. Rejection keeps the old window and only reports why.
            if (!EndlessRiftStreamPlanner.TryRestore(_endlessSeed, pending.streamFirst, pending.streamLast, pending.streamHash, out EndlessRiftStreamPlan plan, out string reject) || plan == null)
            {
                _endlessStatus = L.Wire("Next room support rejected: {0}", reject);
                return;
            }
            if (!_endlessLocal.TrySetWindow(plan, out reject)) { _endlessStatus = reject; return; }
            _endlessWindow = plan; _endlessGeneration = pending.streamGeneration; _endlessWalkGeneration = 0; _nextEndlessReady = 0;
            // If the room being dropped is back in the new window, it is unsealed and the drop is
            // forgotten.
            foreach (EndlessRiftStreamRoom roomSupport in plan.Rooms) if (roomSupport.Id == _endlessDrop)
                {
                    SealEndlessOrdinal(_endlessLocal, _endlessDrop, false);
                    _endlessDrop = -1; _endlessDropAuthorized = false; break;
                }
            // The backward limit is at least the lowest loaded spine, even when _endlessBack is
            // lower.
            _endlessLocal.SetBackwardBarrier(Math.Max(_endlessBack, _endlessLocal.LoadedRooms.Min(EndlessRiftStreamPlanner.TravelSpineOrdinal)), true);
        }
        // Up to 64 stream steps run per call, and only while the frame budget lasts.
        if (_endlessOwned) for (int i = 0; i < 64 && HasBudget(started) && _endlessLocal.Step(); i++) { }
        if (_endlessWindow != null && _endlessLocal.ReadyFor(_endlessWindow.ContentHash)) _endlessInitialReady = true;
        // The window is authorized only when the host's walk generation matches the window
        // generation.
        if (_endlessOwned && _endlessWindow != null && _endlessWalkGeneration == _endlessGeneration)
            _endlessLocal.AuthorizeWindow(_endlessWindow.ContentHash);
        if (_endlessDrop < 0) return;
        var origin = RiftWalkSpace.Origin(_slot);
        // Any local player near a sibling room postpones the drop. Room centres are 72 units per
        // layout step. Layout X = 2 gives an x offset of 144, and the box spans ±44 horizontally
        // and -4 to 80 vertically.
        foreach (long o in EndlessSiblingRooms(_endlessDrop))
        {
            EndlessRiftStreamRoom room = EndlessRiftStreamPlanner.GetRoom(_endlessSeed, o);
            Vector3 c = new(origin.Item1 + room.Layout.X * 72f, origin.Item2, origin.Item3 + room.Layout.Z * 72f);
            foreach (Player player in Player.GetAllPlayers()) if (player != null)
                {
                    Vector3 d = player.transform.position - c;
                    if (Mathf.Abs(d.x) <= 44 && Mathf.Abs(d.z) <= 44 && d.y >= -4 && d.y <= 80) return;
                }
        }
        if (!EndlessOrdinalSealed(_endlessLocal, _endlessDrop)) return;
        // An owned, authorized scene removes the room first. The endremoved acknowledgement
        // follows on a later step, once the room is gone. A shared host scene acknowledges
        // directly.
        if (_endlessDropAuthorized && _endlessOwned && _endlessLocal.HasRoom(_endlessDrop)) _endlessLocal.RemoveRoom(_endlessDrop);
        else if (Now >= _nextEndlessDropAck)
        {
            // enddropok answers the seal stage and endremoved answers the release stage, at most
            // once per second.
            SendEndlessDropAck(_endlessDrop, _endlessDropGeneration, _endlessDropAuthorized ? "endremoved" : "enddropok");
            if (_endlessDropAuthorized)
            {
                // Remembering the removed room lets later repeats of endrelease be acknowledged
                // again.
                _endlessRemovedGeneration = _endlessDropGeneration;
                _endlessRemovedId = _endlessDrop;
                _endlessDrop = -1;
            }
        }
    }
    /// <summary>
    /// Every acknowledgement carries the room's seeded content hash, and further acknowledgements
    /// wait one second.
    /// </summary>
    void SendEndlessDropAck(long id, long generation, string kind)
    {
        RiftWalkPacket p = Local(kind); p.streamDrop = id; p.streamDropGeneration = generation; p.streamHash = EndlessRiftStreamPlanner.GetRoom(_endlessSeed, id).ContentHash;
        Request(p); _nextEndlessDropAck = Now + 1;
    }
    /// <summary>
    /// Readiness is announced only once the scene is ready for the current window's hash.
    /// </summary>
    void SendEndlessReady()
    {
        if (_endlessLocal == null || _endlessWindow == null || !_endlessLocal.ReadyFor(_endlessWindow.ContentHash)) return;
        Request(Local("endready")); _nextEndlessReady = Now + 1;
    }
    void EndlessClientTick(Player player)
    {
        if (_endlessLocal == null) return;
        if (_phase == "inside" && Now >= _nextEndlessReady) SendEndlessReady();
        bool inside = HasMarker && Inside && LocalReady && _phase == "inside";
        long best = long.MinValue;
        var present = new HashSet<long>();
        // A portal exists for each trader whose room is ready, shown only while the player is
        // fully inside. The highest such boss is used for trader restoration.
        foreach (RiftStreamTraderState node in _endlessTraders)
            if (_endlessLocal.RoomReady(node.room))
            {
                if (inside) best = Math.Max(best, node.boss);
                present.Add(node.boss);
                if (!_endlessPortals.TryGetValue(node.boss, out RiftWalkPortal portal))
                {
                    long b = node.boss;
                    portal = new RiftWalkPortal(null, node.position, 0, "Visit trader · ends this expedition visit",
                        () => Feedback(UseEndlessTrader(b)), RiftPortalStyle.CosmicTrader);
                    _endlessPortals.Add(b, portal);
                }
                portal.SetVisible(inside);
            }
        if (best != long.MinValue) TryRestoreAtTrader(player, best);
        var stale = new List<long>();
        // Portals for traders no longer listed or no longer ready are disposed and removed.
        foreach (var pair in _endlessPortals) if (!present.Contains(pair.Key)) { pair.Value.Dispose(); stale.Add(pair.Key); }
        foreach (long id in stale) _endlessPortals.Remove(id);
        MapTraderPoint = null;
    }
    string UseEndlessTrader(long boss)
    {
        Player player = Player.m_localPlayer; RiftStreamTraderState node = null;
        foreach (RiftStreamTraderState o in _endlessTraders) if (o.boss == boss) { node = o; break; }
        // A trader use is refused when dead, teleporting, another UI is open, not inside, no
        // portal matches, or the player is more than 6 units from the trader.
        if (player == null || player.IsDead() || player.IsTeleporting() || Plugin.Integration.MenuInput.OtherUi || PassiveTree.UI.TreeWindow.IsOpen
            || _phase != "inside" || !HasMarker || node == null || !LocalContains(player.transform.position) || Vector3.Distance(player.transform.position, node.position) > 6)
            return L.Wire("Use the completed boss chamber's trader portal while alive and close enough.");
        _endlessSelectedTraderBoss = boss;
        Request(Local("endtrader"));
        // The host must answer within 20 seconds. The request is retried every 2 seconds, and the
        // realm client UI is closed.
        _phase = "hubrequest"; _clientDeadline = Now + 20; _nextHubRequest = Now + 2;
        _hubDone = false; BeyondPlugin.Instance?.Runtime?.Client?.CloseForRealm();
        return L.Wire("Preparing the trader refuge. Your earned rewards are kept; the expedition continues for the remaining party.");
    }
}
