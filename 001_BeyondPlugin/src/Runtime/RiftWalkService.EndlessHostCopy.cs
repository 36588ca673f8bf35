/*
 * Hosts the endless variant of a Rift walk, where rooms stream in and out along a spine instead of
 * living in one fixed scene. StepEndlessHost spends a time budget on background preparation and
 * adopts new room windows planned on a worker task. TickEndlessHost reads where party members
 * stand and asks the stream policy for a wanted window; it then sets the forward and backward
 * barriers, places traders, drives room retirement and broadcasts state. EndlessHostPacket writes
 * client acknowledgements back onto the shared Session and Member records that both loops read.
 * Window changes take two steps: the tick records WantedFirst/WantedLast, and the step plans and
 * adopts that range.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Beyond.Core;
using Beyond.Plugin.World;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Beyond.Plugin.Runtime;

internal sealed partial class RiftWalkService : IDisposable
{
    /// <summary>
    /// Builds the single bounding box for an endless slot: 900 either side of the slot origin on X
    /// and Z, and from 4 below to 80 above it. An invalid footprint throws with the validator's
    /// reason instead of returning, so callers never receive an unchecked box.
    /// </summary>
    private static RiftWalkRectangle[] EndlessFootprint(int slot)
    {
        var origin = RiftWalkSpace.Origin(slot);
        var footprint = new[]
        {
            new RiftWalkRectangle
            {
                x = origin.Item1,
                z = origin.Item3,
                halfX = 900f,
                halfZ = 900f,
                minY = origin.Item2 + -4f,
                maxY = origin.Item2 + 80f
            }
        };
        if (!RiftWalkContent.TryValidateFootprint(footprint, slot, out var reason))
            throw new InvalidOperationException(reason);
        return footprint;
    }
    /// <summary>
    /// The Host and Local helpers below use the streamed endless scene when one exists and fall
    /// back to the fixed scene otherwise. A missing fixed scene reads as not ready and not
    /// containing, while the entry helpers assume one of the two is present.
    /// </summary>
    private static bool HostReady(Session s) => s.Endless is null ? s.Scene?.Ready ?? false : s.Endless.InitialReady;
    private static bool HostContains(Session s, Vector3 p) => s.Endless?.Stream is { } e ? e.ContainsPosition(p) : s.Scene?.ContainsPosition(p) ?? false;
    private static Vector3 HostEntry(Session s, int participant) => s.Endless?.Stream?.EntryPoint(participant) ?? s.Scene!.EntryPoint(participant);
    private bool LocalReady => _endlessLocal is null ? _localScene?.Ready ?? false : _endlessInitialReady;
    private bool LocalContains(Vector3 p) => _endlessLocal is { } e ? e.ContainsPosition(p) : _localScene?.ContainsPosition(p) ?? false;
    private Vector3 LocalEntry(int participant) => _endlessLocal?.EntryPoint(participant) ?? _localScene!.EntryPoint(participant);
    /// <summary>
    /// Every endless run starts on the planned window covering spines 0 through 3; later windows
    /// come only from the planning task in StepEndlessHost.
    /// </summary>
    private void InitializeEndlessHost(Session s)
    {
        var e = s.Endless!;
        e.Window = EndlessRiftStreamPlanner.Generate(e.Seed, 0, 3);
        e.Stream = new RiftNativeStreamScene(e.Window, SceneOrigin(s.Slot, s.Plan), s.Run);
    }
    /// <summary>
    /// Shares one time budget between six kinds of preparation. The starting kind rotates by one
    /// per call because PreparationTurn cycles through 0..5, so when the budget runs out early a
    /// different kind goes first next time and none is starved. Geometry gets at most 64 stream
    /// steps per turn.
    /// </summary>
    private void StepEndlessHost(Session s, long started)
    {
        var e = s.Endless;
        if (e?.Stream is null || e.Failed) return;
        FreezeEndlessSupplies(s);
        e.PreparationVisits++;
        int firstKind = e.PreparationTurn;
        e.PreparationTurn = (e.PreparationTurn + 1) % 6;
        // Each kind is visited at most once per call, and the loop stops as soon as HasBudget
        // reports the budget spent.
        for (int attempt = 0; attempt < 6 && HasBudget(started); ++attempt)
        {
            int kind = (firstKind + attempt) % 6;
            switch (kind)
            {
                case 0:
                    for (int steps = 0; steps < 64 && HasBudget(started); ++steps)
                    {
                        if (!e.Stream.Step()) break;
                        e.GeometrySteps++;
                    }
                    break;
                case 1:
                {
                    var probe = e.Probe;
                    if (probe is { Finished: false })
                        e.PropertySteps += EndlessRiftPreparationRules.StepProperty(() => probe.Finished, probe.Step, () => HasBudget(started));
                    break;
                }
                case 2:
                {
                    var pin = e.PinProbe;
                    if (pin is { Finished: false })
                        e.PropertySteps += EndlessRiftPreparationRules.StepProperty(() => pin.Finished, pin.Step, () => HasBudget(started));
                    break;
                }
                case 3:
                    if (e.DropCleanup is { Finished: false } cleanup)
                        cleanup.Step(() => HasBudget(started));
                    break;
                case 4:
                    StepEndlessSupplies(s);
                    break;
                case 5:
                    StepEndlessShrines(s);
                    break;
            }
        }
        // A stream failure is latched on the session and ends stepping for good, since the guard
        // at the top returns once Failed is set.
        if (e.Stream.Failed)
        {
            e.Failed = true;
            e.Status = L.Wire("Room preparation stopped; use the Beyond menu to leave the Rift.");
            _log.LogError($"Rift stream preparation stopped run={s.Run} window={e.Generation}: {e.Stream.Status}; current support and exact recovery evidence retained.");
            return;
        }
        // InitialReady latches: once the first window is ready it stays true, even while later
        // windows are still loading.
        if (!e.InitialReady && e.Stream.ReadyFor(e.Window.ContentHash)) e.InitialReady = true;
        if (!e.InitialReady) e.Status = e.Stream.Status;
        // Window changes wait until someone has entered, so the initial window is never replaced
        // before it has been used.
        if (!e.InitialReady || !s.EverEntered) return;
        if (e.Planning?.IsCompleted == true)
        {
            try
            {
                var plan = e.Planning.GetAwaiter().GetResult();
                e.Planning = null;
                // The retirement check is repeated on completion because a retirement may have
                // started while the plan was being computed.
                if (!CanPrepareEndlessWindow(e, plan.FirstSpine, plan.LastSpine))
                {
                    e.WindowStall = "Waiting for the current room retirement before changing its supported window.";
                }
                else if (e.Stream.TrySetWindow(plan, out string wait))
                {
                    // Adopting a window bumps Generation so older acknowledgements stop matching.
                    // WalkGeneration drops to 0 so nobody may walk until TickEndlessHost sees
                    // every member ready again, and NextState 0 forces an immediate state
                    // broadcast.
                    e.Window = plan;
                    e.Generation++;
                    e.WalkGeneration = 0;
                    e.NextState = 0;
                    e.WindowStall = "";
                    FreezeEndlessSupplies(s);
                    // The host's load/unload barrier advanced. Every party member must receive
                    // this exact new window instead of remaining on the previous supported rooms.
                    foreach (var m in s.Members.Values)
                        if (m.Phase == "inside") m.NextSend = 0;
                }
                else
                {
                    // On refusal the wanted range is reset to the current window, so the block
                    // below does not relaunch the same plan. A new request appears only once
                    // TickEndlessHost computes a different window.
                    e.WindowStall = wait;
                    e.WantedFirst = e.Window.FirstSpine;
                    e.WantedLast = e.Window.LastSpine;
                }
            }
            catch (Exception exception)
            {
                // A failed plan is dropped and reported. Wanted still differs from the window, so
                // the block below can start a fresh plan in this same call.
                e.Planning = null;
                e.Status = L.Wire("Next rooms could not prepare: {0}", exception.GetBaseException().Message);
            }
        }
        if (e.Planning is null && e.Window is not null && (e.WantedFirst != e.Window.FirstSpine || e.WantedLast != e.Window.LastSpine)
            && CanPrepareEndlessWindow(e, e.WantedFirst, e.WantedLast))
        {
            // The wanted range is copied into locals so the worker plans exactly the requested
            // range even if the tick changes WantedFirst/WantedLast meanwhile. The session's
            // cancellation token stops a plan that has not yet started once the session cancels.
            var requestedFirst = e.WantedFirst;
            var requestedLast = e.WantedLast;
            var token = s.Cancel.Token;
            e.Planning = Task.Run(() =>
            {
                token.ThrowIfCancellationRequested();
                return EndlessRiftStreamPlanner.Generate(e.Seed, requestedFirst, requestedLast);
            }, token);
        }
    }
    /// <summary>
    /// With no retirement in progress any range is allowed. During a retirement the new range may
    /// not move either end backwards and must leave the retiring room's spine outside it. Example:
    /// window 4..7 with spine 3 retiring; a request for 5..8 passes (5≥4, 8≥7, 3&lt;5), while 3..7
    /// fails.
    /// </summary>
    private static bool CanPrepareEndlessWindow(EndlessSession e, long first, long last)
    {
        if (e.DropId < 0) return true;
        long retired = EndlessRiftStreamPlanner.TravelSpineOrdinal(e.DropId);
        return e.Window is not null && first >= e.Window.FirstSpine && last >= e.Window.LastSpine
            && (retired < first || retired > last);
    }
    /// <summary>
    /// Returns false only for kinds this handler does not own, so another handler can take them.
    /// Every "end" kind is consumed here even when stale or invalid, but exit and died fall through
    /// when the slot has no endless session.
    /// </summary>
    private bool EndlessHostPacket(long peer, RiftWalkPacket p)
    {
        if (p.kind == "endopen")
        {
            Notice(peer, L.Wire("Choose a Rift Tier in Beyond. All tiers now continue endlessly with combat."));
            return true;
        }
        if (!p.kind.StartsWith("end", StringComparison.Ordinal) && p.kind is not ("exit" or "died")) return false;
        if (!_sessions.TryGetValue(p.slot, out var s) || s.Endless is null)
            return p.kind.StartsWith("end", StringComparison.Ordinal);
        var e = s.Endless;
        // Packets from a resetting session, another run, another plan hash, an unknown peer or a
        // wrong token are dropped silently, as are packets whose live character differs from the
        // member's.
        if (s.Resetting || s.Run != p.run || s.Plan?.ContentHash != p.hash || !s.Members.TryGetValue(peer, out var m) || m.Token != p.token)
            return true;
        if (!PlayerFor(peer, out long character, out Vector3 position, out bool alive) || character != m.Character)
            return true;
        // A downed character cannot leave by exit, but a died report still forfeits.
        if (p.kind == "exit" && RevivalService.IsDowned(s.Run, m.Character)) return true;
        if (p.kind is "exit" or "died")
        {
            Forfeit(s, m, p.kind);
            Return(s, m);
            return true;
        }
        if (s.Closing) return true;
        // An acknowledgement counts only for the current generation and window hash. The boss
        // epoch is stored only when it is still current, so a member who acknowledged an old boss
        // selection keeps receiving the plan.
        if (p.kind == "endready")
        {
            // Ownership is both the sender's character and the member's exact phase.
            if (m.Phase is "inside" or "arriving" && p.streamGeneration == e.Generation)
            {
                if (p.streamHash == e.Window?.ContentHash)
                {
                    m.EndlessGeneration = p.streamGeneration;
                    if (p.streamBossEpoch == GetEndlessBossSelectionEpoch(s)) m.EndlessBossEpoch = p.streamBossEpoch;
                    m.UiBlocked = p.blocked;
                }
            }
            return true;
        }
        if (p.kind == "enddropok")
        {
            // Drop acknowledgements must name the active drop room, its drop generation and that
            // room's content hash. Stage 2 records readiness and stage 4 records removal; a
            // blocked client is not counted.
            if (e.DropId < 0 || p.streamDrop != e.DropId || p.streamDropGeneration != e.DropGeneration
                || p.streamHash != EndlessRiftStreamPlanner.GetRoom(e.Seed, e.DropId).ContentHash) return true;
            if (e.DropStage == 2 && !p.blocked) m.EndlessDropReady = true;
            return true;
        }
        if (p.kind == "endremoved")
        {
            if (e.DropId < 0 || p.streamDrop != e.DropId || p.streamDropGeneration != e.DropGeneration
                || p.streamHash != EndlessRiftStreamPlanner.GetRoom(e.Seed, e.DropId).ContentHash) return true;
            if (e.DropStage == 4 && !p.blocked) m.EndlessRemoved = true;
            return true;
        }
        if (p.kind == "endtrader")
        {
            if (!RevivalService.IsDowned(s.Run, m.Character))
                EndlessTraderRequest(s, m, position, alive, p.blocked, p.streamBoss);
            return true;
        }
        return true;
    }
    /// <summary>
    /// Collects the room of each alive member who stands inside the stream in an inside or hub
    /// phase; several members in one room give repeated entries. pending is raised by any member
    /// still arriving or returning, or requested but still in support or ready, even though such a
    /// member adds no room.
    /// </summary>
    private List<long> EndlessOccupants(Session s, out bool pending)
    {
        var rooms = new List<long>();
        pending = false;
        var stream = s.Endless!.Stream!;
        foreach (var m in s.Members.Values)
        {
            if (m.Phase is "arriving" or "returning" || (m.Requested && m.Phase is "support" or "ready")) pending = true;
            if (m.Phase is not ("inside" or "hub" or "hubreturn" or "hubcancel")
                || !PlayerFor(m.Peer, out long character, out Vector3 position, out bool alive) || character != m.Character)
                continue;
            if (!alive || !stream.ContainsPosition(position)) continue;
            rooms.Add(stream.RoomAtOrNearest(position));
        }
        return rooms;
    }
    /// <summary>
    /// With nobody placed in the stream the tick returns before touching barriers or sending state,
    /// so the last published state stays as it was.
    /// </summary>
    private void TickEndlessHost(Session s)
    {
        var e = s.Endless;
        if (e?.Stream is null || e.Window is null || !e.InitialReady || s.Closing || s.Resetting) return;
        var occupants = EndlessOccupants(s, out bool pending);
        if (occupants.Count == 0) return;
        e.Party = occupants.ToArray();
        var choices = GetEndlessBossChoices(s);
        e.Stream.SetBossChoices(choices);
        // A finished pin probe either clears its pin or records why the pin stays. Only one pin
        // probe runs at a time, and a new one starts on the lowest pinned id no sooner than 5
        // after the last start on the Now clock.
        if (e.PinProbe?.Finished == true)
        {
            if (e.PinProbe.Clear)
            {
                e.Pins.Remove(e.PinProbeId);
                e.PinReasons.Remove(e.PinProbeId);
            }
            else RecordEndlessPin(s, e.PinProbeId, e.PinProbe.Status, e.PinProbe.Rejection);
            e.PinProbe = null;
            e.PinProbeId = -1;
        }
        if (e.Pins.Count > 0 && e.PinProbe is null && Now >= e.NextDropProbe)
        {
            e.NextDropProbe = Now + 5;
            e.PinProbeId = e.Pins.Min();
            e.PinProbe = new EndlessPropertyProbe(EndlessRetirementProbeFootprint(s, e.PinProbeId), true);
        }
        long completed = e.CompletedBoss;
        long nextBoss = EndlessCheckpointPolicy.NextBoss(completed);
        // The wanted window is recomputed only when no member is mid-transition and the gate time
        // has passed. Pinned rooms are protected. When paid, the next boss's spine is also
        // protected once the leading occupant is within 3 spines of it: a boss at 10 is protected
        // once someone reaches spine 7.
        if (!pending && Now >= s.GateUntil)
        {
            var protectedRooms = new List<long>(e.Pins);
            long newestOccupant = occupants.Max(EndlessRiftStreamPlanner.TravelSpineOrdinal);
            if (s.Paid && nextBoss <= newestOccupant + 3)
                protectedRooms.Add(EndlessRiftStreamPlanner.SpineId(nextBoss));
            EndlessRiftStreamPlan window = default!;
            string wait = default!;
            if (EndlessRiftStreamPolicy.TryWindow(e.Seed, occupants, protectedRooms, ref window, ref wait, e.MinimumSpine))
            {
                e.WantedFirst = window.FirstSpine;
                e.WantedLast = window.LastSpine;
                // A successful window clears the stall only when no pins remain.
                if (e.Pins.Count == 0) e.StallReason = "";
            }
            else e.StallReason = wait;
        }
        // Boss selection stalls take priority over window stalls. The adoption stall left by
        // StepEndlessHost shows only when nothing else is stalled.
        string selectionStall = GetEndlessSelectionStall(s);
        if (selectionStall.Length > 0)
            e.StallReason = selectionStall;
        else if (e.StallReason.Length == 0 && e.WindowStall.Length > 0)
            e.StallReason = e.WindowStall;
        // The party is ready to walk only when the host stream and combat window are ready and
        // every inside member has acknowledged both the current generation and the boss epoch.
        // Lagging members are resent the plan at most once per 1 on the Now clock.
        bool allReady = e.Stream.ReadyFor(e.Window.ContentHash) && EndlessCombatWindowReady(s);
        foreach (var m in s.Members.Values) if (m.Phase == "inside")
        {
            if (m.EndlessGeneration != e.Generation
                || m.EndlessBossEpoch != GetEndlessBossSelectionEpoch(s))
                allReady = false;
            if (m.EndlessGeneration != e.Generation
                || m.EndlessBossEpoch != GetEndlessBossSelectionEpoch(s))
            {
                if (Now >= m.NextSend)
                {
                    SendEndlessPlan(s, m);
                    m.NextSend = Now + 1;
                }
            }
        }
        // newest is the furthest travel spine among occupants, starting from 0.
        long newest = 0;
        foreach (long row in occupants)
            newest = Math.Max(newest, EndlessRiftStreamPlanner.TravelSpineOrdinal(row));
        // Traders are placed only in the known chosen boss room of each checkpoint spine already
        // completed. Up to two candidate points are tried per tick, and Probe keeps counting
        // across ticks modulo the candidate count, so the next tick starts on fresh candidates. A
        // placed trader resets NextState so it is broadcast at once.
        foreach (long id in e.Stream.LoadedRooms)
        {
            var room = EndlessRiftStreamPlanner.GetRoom(e.Seed, id);
            long spine = room.SpineOrdinal;
            if (!room.IsBossCandidate || spine > completed
                || !TryGetEndlessBossRoom(s, spine, out long knownId) || knownId != id) continue;
            if (!e.Traders.TryGetValue(spine, out var trader))
                e.Traders.Add(spine, trader = new EndlessTraderNode { RoomId = id });
            if (trader.Ready) continue;
            RiftNativeScene? scene = e.Stream.RoomScene(id);
            if (scene?.Ready != true) continue;
            int count = scene.TraderCandidateCount(0);
            if (count <= 0) continue;
            for (int attempt = 0; attempt < 2; ++attempt)
            {
                if (scene.TryTraderPoint(0, trader.Probe++ % count, scene.RoomCentre(0), out var point))
                {
                    trader.Point = point;
                    trader.Ready = true;
                    e.NextState = 0;
                    break;
                }
            }
        }
        e.TraderReady = e.Traders.TryGetValue(e.TraderBoss, out var current) && current.Ready;
        if (e.TraderReady) e.TraderPoint = current.Point;
        StepBloodmistPlacements(s);
        // If paid and the leader is past the last spine of the next boss's return range, the party
        // has passed an unfinished boss, and the forward barrier is held at the leader's spine.
        // Otherwise the barrier moves to the window end only when all are ready, and stays put
        // when not.
        EndlessRiftStreamPlanner.ReturnSpineRange(EndlessRiftStreamPlanner.SpineId(nextBoss), out _, out long nextBossLast);
        bool returning = s.Paid && newest > nextBossLast;
        if (returning) e.Forward = newest;
        else if (allReady) e.Forward = e.Window.LastSpine;
        // Walking is authorised for this generation only when everyone is ready and the stream
        // accepts the window hash; 0 means no authorisation.
        e.WalkGeneration = allReady && e.Stream.AuthorizeWindow(e.Window.ContentHash) ? e.Generation : 0;
        if (e.WalkGeneration != 0) e.WalkBossEpoch = GetEndlessBossSelectionEpoch(s);
        e.Stream.SetForwardBarrier(e.Forward, true);
        e.Stream.SetPartyRooms(e.Party);
        // The backward barrier sits at the earliest loaded travel spine, never below MinimumSpine.
        e.Stream.SetBackwardBarrier(Math.Max(e.MinimumSpine, e.Stream.LoadedRooms.Min(EndlessRiftStreamPlanner.TravelSpineOrdinal)), true);
        // A retirement starts only when no plan is running and nobody is in transition, the
        // counterpart of the retirement guard in CanPrepareEndlessWindow.
        if (e.DropId < 0 && e.Planning is null && !pending) StartEndlessRetirement(s, occupants);
        if (e.DropId >= 0) TickEndlessRetirement(s, occupants, pending);
        // A retirement that has run for 10 or more logs a warning, repeated at most every 30.
        if (e.DropId >= 0 && Now - e.DropStarted >= 10 && Now >= e.NextDropWarning)
        {
            e.NextDropWarning = Now + 30;
            _log.LogWarning($"Rift room retirement waiting run={s.Run} room={e.DropId} stage={e.DropStage} " +
                $"loaded={e.Stream.LoadedRooms.Count()} window={e.Window.FirstSpine}..{e.Window.LastSpine} " +
                $"wanted={e.WantedFirst}..{e.WantedLast} reason={e.DropWait}");
        }

        long leadingBoss = 0, routeFirst = 0, routeLast = 0;
        // Status takes the first match in this order: failure, pins, stall, return to the
        // unfinished boss, retirement, not ready, boss route, regroup, walk on. The room number
        // shown is nextBoss + 1, so boss spine 0 shows as room 1.
        if (e.Failed) e.Status = L.Wire("Room preparation stopped; use the Beyond menu to leave the Rift.");
        else if (e.Pins.Count > 0) e.Status = EndlessPinStatus(e);
        else if (e.StallReason.Length > 0) e.Status = e.StallReason;
        else if (returning) e.Status = L.Wire("Return together to the unfinished boss in room {0}. Its defeat opens the onward route.", nextBoss + 1);
        else if (e.DropId >= 0) e.Status = L.Wire("Releasing distant empty rooms; current ground is retained.");
        else if (!allReady) e.Status = L.Wire("Preparing the next rooms on every party member's machine. The forward doorway waits safely.");
        else if (EndlessRiftStreamPlanner.TryBossRoute(newest, ref leadingBoss, ref routeFirst, ref routeLast) && leadingBoss == nextBoss)
        {
            e.Status = TryGetEndlessBossRoom(s, nextBoss, out _)
                ? L.Wire("The chosen boss is the party objective. Regroup through its arena, defeat it and continue onward.")
                : L.Wire("Both routes can advance. Follow the party leader into either boss arena to commit this checkpoint.");
        }
        else if (e.Forward < e.Window.LastSpine) e.Status = L.Wire("Regroup to continue: keep the party within three room connections.");
        else e.Status = L.Wire("Walk onward. Rooms prepare three connections ahead; distant return-free rooms retire behind you. Menu Escape returns outdoors.");

        if (e.StallReason.Length > 0 && Now >= e.NextStallLog)
        {
            e.NextStallLog = Now + 30;
            _log.LogWarning($"Rift stream waiting run={s.Run} window={e.Window.FirstSpine}..{e.Window.LastSpine} leading={newest} requiredBoss={nextBoss} loaded={e.Stream.LoadedRooms.Count()} protected={e.Pins.Count} reason={e.StallReason}");
        }
        // Members inside or arriving receive state every 0.5, and a NextState of 0 set elsewhere
        // forces the next tick to send. Here paid carries TraderReady, origin becomes the trader
        // point once one is ready, and only traders in rooms the stream holds are listed.
        if (Now < e.NextState) return;
        e.NextState = Now + .5f;
        foreach (var m in s.Members.Values) if (m.Phase is "inside" or "arriving")
        {
            var p = EndlessWindowPacket(s, m, "endstate");
            p.text = e.Status;
            p.paid = e.TraderReady;
            p.origin = e.TraderReady ? e.TraderPoint : m.Origin;
            p.streamBoss = e.TraderBoss;
            p.streamTraders = [.. e.Traders.Where(p => p.Value.Ready && e.Stream.HasRoom(p.Value.RoomId)).Select(p => new RiftStreamTraderState { boss = p.Key, room = p.Value.RoomId, position = p.Value.Point })];
            Send(m.Peer, p);
        }
    }
    /// <summary>
    /// Advertises the walk generation only when it matches both the current generation and the
    /// current boss epoch, otherwise 0, so a client never walks on an outdated authorisation.
    /// </summary>
    private RiftWalkPacket EndlessWindowPacket(Session s, Member m, string kind)
    {
        var e = s.Endless!;
        var p = Bound(s, m, kind);
        p.streamGeneration = e.Generation;
        p.streamFirst = e.Window.FirstSpine;
        p.streamLast = e.Window.LastSpine;
        p.streamFront = e.Forward;
        p.streamBack = e.MinimumSpine;
        p.streamHash = e.Window.ContentHash;
        p.streamParty = e.Party;
        p.streamBossEpoch = GetEndlessBossSelectionEpoch(s);
        p.streamWalkGeneration = e.WalkGeneration == e.Generation && e.WalkBossEpoch == p.streamBossEpoch
            ? e.WalkGeneration : 0;
        p.streamChoices = GetEndlessBossChoices(s).Select(RiftBossChoiceState.FromCore).ToArray();
        p.shrines = ShrineSnapshot(s);
        return p;
    }
    private void SendEndlessPlan(Session s, Member m) => Send(m.Peer, EndlessWindowPacket(s, m, "endplan"));
    /// <summary>
    /// Gates committing a boss choice for an epoch. It fails with a wait message when the epoch is
    /// outdated, the stream failed or is not ready, any member is mid-transition, or any inside
    /// member has not acknowledged this generation and epoch. The current choices are pushed to the
    /// stream before readiness is checked.
    /// </summary>
    private bool EndlessBossChoiceReady(Session s, long epoch, out string wait)
    {
        wait = "";
        var e = s.Endless;
        if (e?.Stream is null || e.Window is null
            || epoch != GetEndlessBossSelectionEpoch(s))
        {
            wait = "The selected route is waiting for its exact host window.";
            return false;
        }
        e.Stream.SetBossChoices(GetEndlessBossChoices(s));
        if (e.Stream.Failed) { wait = "Room preparation stopped; use the Beyond menu to leave the Rift."; return false; }
        if (!e.Stream.ReadyFor(e.Window.ContentHash))
        {
            wait = "The host is preparing room support and doorway physics.";
            return false;
        }
        foreach (var m in s.Members.Values)
        {
            if (m.Phase is "arriving" or "returning" || (m.Requested && m.Phase is "support" or "ready"))
            {
                wait = "A party member is finishing arrival or return.";
                return false;
            }
            if (m.Phase == "inside"
                && (m.EndlessGeneration != e.Generation || m.EndlessBossEpoch != epoch))
            {
                wait = "A party member is preparing the selected room and route.";
                return false;
            }
        }
        return true;
    }
    /// <summary>
    /// Builds one 88-wide square per sibling of the room, placed on a 72 grid from the slot origin,
    /// so neighbouring squares overlap by 16; layout X 2 centres at origin X + 144. The height
    /// range matches EndlessFootprint.
    /// </summary>
    private static RiftWalkRectangle[] EndlessRoomFootprint(Session s, long id)
    {
        var origin = RiftWalkSpace.Origin(s.Slot);
        var rectangles = new List<RiftWalkRectangle>();
        foreach (long member in EndlessSiblingRooms(id))
        {
            var room = EndlessRiftStreamPlanner.GetRoom(s.Endless!.Seed, member);
            rectangles.Add(new RiftWalkRectangle {
                x = origin.Item1 + room.Layout.X * 72,
                z = origin.Item3 + room.Layout.Z * 72,
                halfX = 44, halfZ = 44,
                minY = origin.Item2 - 4, maxY = origin.Item2 + 80 });
        }
        return rectangles.ToArray();
    }
    /// <summary>
    /// Unions the footprints of every spine from the lowest to the highest point reached by the
    /// room's travel spine and its siblings' return ranges, taking all rooms of each spine.
    /// </summary>
    private static RiftWalkRectangle[] EndlessRetirementProbeFootprint(Session s, long id)
    {
        long first = EndlessRiftStreamPlanner.TravelSpineOrdinal(id), last = first;
        foreach (long sibling in EndlessSiblingRooms(id))
        {
            EndlessRiftStreamPlanner.ReturnSpineRange(sibling, out long f, out long l);
            first = Math.Min(first, f); last = Math.Max(last, l);
        }
        var rectangles = new List<RiftWalkRectangle>();
        for (long spine = first; spine <= last; ++spine) rectangles.AddRange(EndlessRoomFootprint(s, EndlessRiftStreamPlanner.SpineId(spine)));
        return rectangles.ToArray();
    }
    /// <summary>
    /// Seals or unseals all siblings of the room together.
    /// </summary>
    private static void SealEndlessOrdinal(RiftNativeStreamScene stream, long id, bool seal)
    {
        foreach (long member in EndlessSiblingRooms(id)) stream.SealRoom(member, seal);
    }
    /// <summary>
    /// True when every loaded sibling is sealed. Unloaded siblings are ignored, so the result is
    /// true when none is loaded.
    /// </summary>
    private static bool EndlessOrdinalSealed(RiftNativeStreamScene stream, long id)
    {
        foreach (long member in EndlessSiblingRooms(id))
            if (stream.HasRoom(member) && !stream.RoomSealed(member)) return false;
        return true;
    }
}
