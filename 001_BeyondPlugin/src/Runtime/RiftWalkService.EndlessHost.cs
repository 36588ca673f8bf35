/*
 * Runs the host side of an endless Rift session, with all shared state held in the session's
 * EndlessSession. StepEndlessHost spends a time budget on preparation work and adopts stream
 * windows that are planned on a background task. TickEndlessHost works out which spine range the
 * occupied rooms and pins need, and records it as the wanted range that StepEndlessHost later
 * plans toward. It also keeps the forward doorway closed until every inside member has
 * acknowledged the current generation and boss epoch, then broadcasts state. EndlessHostPacket
 * records those acknowledgements from clients, and the footprint helpers turn room ids into
 * rectangles around the slot origin.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BepInEx;
using BepInEx.Logging;
using Beyond.Core;
using Beyond.Plugin;
using Beyond.Plugin.World;
using UnityEngine;

namespace Beyond.Plugin.Runtime
{
    internal sealed partial class RiftWalkService : IDisposable
    {
        /// <summary>
        /// Builds one square 1800 units wide centred on the slot origin, from 4 below to 80 above
        /// it. If validation reports an overlap, it throws with the validator's message.
        /// </summary>
        private static RiftWalkRectangle[] EndlessFootprint(int slot)
        {
            (float x, float y, float z) origin = RiftWalkSpace.Origin(slot);
            RiftWalkRectangle[] bounds =
            [
                new() { x = origin.x, z = origin.z, halfX = 900f, minY = origin.y - 4f, halfZ = 900f, maxY = origin.y + 80f }
            ];
            if (!RiftWalkContent.TryValidateFootprint(bounds, slot, out string overlap))
                throw new InvalidOperationException(overlap);
            return bounds;
        }

        /// <summary>
        /// Is false when the plugin runtime is missing or slot recovery is not ready. Endless
        /// sessions then gate on the latched InitialReady flag, and fixed sessions on their scene's
        /// Ready.
        /// </summary>
        private static bool HostReady(Session s) =>
            (BeyondPlugin.Instance?.Runtime?.RiftSlotRecoveryReady(s.Slot) == true) &&
            (s.Endless == null ? s.Scene?.Ready == true : s.Endless.InitialReady);
        /// <summary>
        /// Prefers the endless stream when it is present and falls back to the fixed scene. If
        /// neither exists, the result is false.
        /// </summary>
        private static bool HostContains(Session s, Vector3 p) => s.Endless?.Stream is RiftNativeStreamScene a ? a.ContainsPosition(p) : s.Scene?.ContainsPosition(p) == true;
        /// <summary>
        /// Uses the stream's entry point when an endless stream exists, and otherwise the fixed
        /// scene's entry point.
        /// </summary>
        private static Vector3 HostEntry(Session s, int participant) => s.Endless?.Stream?.EntryPoint(participant) ?? s.Scene.EntryPoint(participant);
        /// <summary>
        /// Client-side mirrors of the host checks above, reading the locally held stream or scene.
        /// </summary>
        private bool LocalReady => _endlessLocal == null ? _localScene?.Ready == true : _endlessInitialReady;
        private bool LocalContains(Vector3 p) => _endlessLocal is RiftNativeStreamScene a ? a.ContainsPosition(p) : _localScene?.ContainsPosition(p) == true;
        private Vector3 LocalEntry(int participant) => _endlessLocal?.EntryPoint(participant) ?? _localScene.EntryPoint(participant);

        /// <summary>
        /// The first window always covers spines 0 through 3 of the seed. The stream is placed at
        /// the slot's scene origin for this plan.
        /// </summary>
        private void InitializeEndlessHost(Session s)
        {
            EndlessSession e = s.Endless;
            e.Window = EndlessRiftStreamPlanner.Generate(e.Seed, 0, 3);
            e.Stream = new RiftNativeStreamScene(e.Window, SceneOrigin(s.Slot, s.Plan), s.Run);
        }
        /// <summary>
        /// Each call starts the six-task rotation one task later than the previous call did. For
        /// example, with PreparationTurn at 4, the order is 4, 5, 0, 1, 2, 3. A task cut off by the
        /// budget on one call therefore gets an earlier place on a later call.
        /// </summary>
        private void StepEndlessHost(Session s, long started)
        {
            EndlessSession e = s.Endless;
            if (e?.Stream == null || e.Failed) return;
            FreezeEndlessSupplies(s);
            e.PreparationVisits++;
            int start = e.PreparationTurn;
            e.PreparationTurn = (e.PreparationTurn + 1) % 6;
            // The budget is checked before every task, so a call may run only some of the six.
            for (int offset = 0; offset < 6 && HasBudget(started); offset++)
            {
                switch ((start + offset) % 6)
                {
                    case 0:
                        // Runs at most 64 geometry steps per visit. A false return from Step ends
                        // the loop early.
                        for (int i = 0; i < 64 && HasBudget(started); i++)
                        {
                            if (!e.Stream.Step()) break;
                            e.GeometrySteps++;
                        }
                        break;
                    case 1:
                        // StepProperty returns how many steps it ran. That count is added even
                        // when the budget stops it partway.
                        if (e.Probe is { Finished: false })
                            e.PropertySteps += EndlessRiftPreparationRules.StepProperty(() => e.Probe.Finished,
                                e.Probe.Step, () => HasBudget(started));
                        break;
                    case 2:
                        if (e.PinProbe is { Finished: false })
                            e.PropertySteps += EndlessRiftPreparationRules.StepProperty(() => e.PinProbe.Finished,
                                e.PinProbe.Step, () => HasBudget(started));
                        break;
                    // Drop cleanup takes the budget check itself, so it can stop between its own
                    // steps.
                    case 3: if (e.DropCleanup is { Finished: false }) e.DropCleanup.Step(() => HasBudget(started)); break;
                    case 4: StepEndlessSupplies(s); break;
                    case 5: StepEndlessShrines(s); break;
                }
            }
            // Stream failure is latched into e.Failed, and the early return skips readiness and
            // window planning. From then on, the guard at the top of this method ends every later
            // call.
            if (e.Stream.Failed)
            {
                e.Failed = true;
                e.Status = L.Wire("Room preparation stopped; use the Beyond menu to leave the Rift.");
                _log.LogError($"Rift stream preparation stopped run={s.Run} window={e.Generation}: {e.Stream.Status}; current support and exact recovery evidence retained.");
                return;
            }
            // InitialReady is only ever set here, never cleared. Until it is set, the session
            // status mirrors the stream's own status text.
            if (!e.InitialReady && e.Stream.ReadyFor(e.Window.ContentHash)) e.InitialReady = true;
            if (!e.InitialReady) e.Status = e.Stream.Status;
            // Window replanning starts only after the first entry into the session.
            if (!e.InitialReady || !s.EverEntered) return;
            if (e.Planning?.IsCompleted == true)
            {
                // Completion was observed above; no unfinished task is blocked
                // on, so the step budget remains deterministic.
                try
                {
                    // Because the task is already complete, GetResult returns at once or rethrows
                    // the task's exception. A cancelled task also throws here. The catch clears
                    // Planning in both cases, so a new plan can start.
                    var window = e.Planning.GetAwaiter().GetResult();
                    e.Planning = null;
                    // A window that arrives while a retirement blocks it is dropped. The wanted
                    // range stays as it was, so the block below plans it again once
                    // CanPrepareEndlessWindow allows it.
                    if (!CanPrepareEndlessWindow(e, window.FirstSpine, window.LastSpine))
                    {
                        e.WindowStall = "Waiting for the current room retirement before changing its supported window.";
                    }
                    else if (e.Stream.TrySetWindow(window, out string adoptionStall))
                    {
                        // Raising Generation makes every member's acknowledgement stale.
                        // TickEndlessHost then resends plans and keeps the doorway shut until they
                        // catch up. Zeroing WalkGeneration closes walking at once, and zeroing
                        // NextState and each NextSend forces immediate sends.
                        e.Window = window;
                        e.Generation++;
                        e.WalkGeneration = 0;
                        e.NextState = 0;
                        e.WindowStall = "";
                        FreezeEndlessSupplies(s);
                        foreach (Member m in s.Members.Values.Where(m => m.Phase == "inside")) m.NextSend = 0;
                    }
                    else
                    {
                        // The wanted range is reset to the current window, so no replanning
                        // happens until TickEndlessHost records a new wanted range.
                        e.WindowStall = adoptionStall;
                        e.WantedFirst = e.Window.FirstSpine;
                        e.WantedLast = e.Window.LastSpine;
                    }
                }
                catch (Exception ex) { e.Planning = null; e.Status = L.Wire("Next rooms could not prepare: {0}", ex.GetBaseException().Message); }
            }
            // Only one planning task exists at a time, and one starts only when the wanted range
            // differs from the current window.
            if (e.Planning == null && e.Window is not null &&
                (e.WantedFirst != e.Window.FirstSpine || e.WantedLast != e.Window.LastSpine) &&
                CanPrepareEndlessWindow(e, e.WantedFirst, e.WantedLast))
            {
                // The range is copied into locals so the task plans the range that was wanted when
                // it started.
                long first = e.WantedFirst, last = e.WantedLast;
                // Cancelling the session token makes the task throw. The exception surfaces
                // through GetResult in the completion block above.
                CancellationToken cancellation = s.Cancel.Token;
                e.Planning = Task.Run(() =>
                {
                    cancellation.ThrowIfCancellationRequested();
                    return EndlessRiftStreamPlanner.Generate(e.Seed, first, last);
                }, cancellation);
            }
        }

        /// <summary>
        /// With no retirement in progress, any window is allowed. During a retirement, neither end
        /// of the window may move backward, and the retiring room's spine must fall outside the new
        /// range. For example, with a current window of 10..13 and a retiring spine of 10, the
        /// window 11..14 is allowed. The windows 10..14 and 9..13 are both refused.
        /// </summary>
        private static bool CanPrepareEndlessWindow(EndlessSession e, long first, long last)
        {
            if (e.DropId < 0) return true;
            long spine = EndlessRiftStreamPlanner.TravelSpineOrdinal(e.DropId);
            if (e.Window is null || first < e.Window.FirstSpine || last < e.Window.LastSpine) return false;
            return spine < first || spine > last;
        }

        /// <summary>
        /// Returns false only for packet kinds this handler does not own. Every other packet is
        /// consumed, including stale or rejected ones.
        /// </summary>
        private bool EndlessHostPacket(long peer, RiftWalkPacket p)
        {
            // The open request is answered without looking up any session.
            if (p.kind == "endopen")
            {
                Notice(peer, L.Wire("Choose a Rift Tier in Beyond. All tiers now continue endlessly with combat."));
                return true;
            }
            if (!p.kind.StartsWith("end", StringComparison.Ordinal) && p.kind is not ("exit" or "died")) return false;
            // If the slot has no endless session, "end" packets are consumed and exit or died
            // packets are passed on to other handlers.
            if (!_sessions.TryGetValue(p.slot, out Session s) || s.Endless == null) return p.kind.StartsWith("end", StringComparison.Ordinal);
            EndlessSession e = s.Endless;
            // The packet is dropped silently unless all of these match: the run, the plan hash,
            // membership, the token, and the peer's current character.
            if (s.Resetting || s.Run != p.run || s.Plan?.ContentHash != p.hash || !s.Members.TryGetValue(peer, out Member m) ||
                m.Token != p.token || !PlayerFor(peer, out long id, out Vector3 position, out bool indoor) || id != m.Character)
                return true;
            // A downed member cannot exit, but a died report is still processed.
            if (p.kind == "exit" && RevivalService.IsDowned(s.Run, m.Character))
                return true;
            // This comes before the Closing check so members can still leave while the session
            // closes.
            if (p.kind is "exit" or "died")
            {
                Forfeit(s, m, p.kind);
                Return(s, m);
                return true;
            }
            if (s.Closing) return true;
            if (p.kind == "endready")
            {
                // An acknowledgement counts only for the current generation and window hash. The
                // boss epoch is recorded only when it also matches the current epoch, because
                // walking needs both values to match.
                if (m.Phase is "inside" or "arriving" && p.streamGeneration == e.Generation)
                {
                    if (p.streamHash == e.Window?.ContentHash)
                    {
                        m.EndlessGeneration = p.streamGeneration;
                        if (p.streamBossEpoch == GetEndlessBossSelectionEpoch(s))
                            m.EndlessBossEpoch = p.streamBossEpoch;
                        m.UiBlocked = p.blocked;
                    }
                }
                return true;
            }
            if (p.kind is "enddropok" or "endremoved")
            {
                // A drop acknowledgement must name the current drop id, drop generation and room
                // hash. Only stage 2 accepts a drop-ok and only stage 4 accepts a removal, and
                // blocked reports are ignored.
                if (e.DropId < 0) return true;
                if (p.streamDrop != e.DropId || p.streamDropGeneration != e.DropGeneration ||
                    p.streamHash != EndlessRiftStreamPlanner.GetRoom(e.Seed, e.DropId).ContentHash)
                    return true;
                if (p.kind == "enddropok" && e.DropStage == 2 && !p.blocked) m.EndlessDropReady = true;
                if (p.kind == "endremoved" && e.DropStage == 4 && !p.blocked) m.EndlessRemoved = true;
                return true;
            }
            if (p.kind == "endtrader")
            {
                if (!RevivalService.IsDowned(s.Run, m.Character))
                    EndlessTraderRequest(s, m, position, indoor, p.blocked, p.streamBoss);
                return true;
            }
            return true;
        }

        /// <summary>
        /// A member's room is added only if the member is indoors, inside the stream and still on
        /// the same character. The list can hold duplicates when members share a room. The pending
        /// flag is set when any member is mid-arrival, mid-return or has a requested support or
        /// ready phase.
        /// </summary>
        private List<long> EndlessOccupants(Session s, out bool pending)
        {
            var rooms = new List<long>();
            pending = false;
            RiftNativeStreamScene stream = s.Endless.Stream;
            foreach (Member m in s.Members.Values)
            {
                if (m.Phase is "arriving" or "returning" || (m.Requested && m.Phase is "support" or "ready")) pending = true;
                if (m.Phase is "inside" or "hub" or "hubreturn" or "hubcancel" && PlayerFor(m.Peer, out long id, out Vector3 p, out bool indoor) && id == m.Character)
                {
                    if (indoor && stream.ContainsPosition(p)) rooms.Add(stream.RoomAtOrNearest(p));
                }
            }
            return rooms;
        }

        private void TickEndlessHost(Session s)
        {
            EndlessSession e = s.Endless;
            if (e?.Stream == null || e.Window == null || !e.InitialReady || s.Closing || s.Resetting) return;
            List<long> occupied = EndlessOccupants(s, out bool pending);
            // With no occupied room, the tick ends here. The party, window, retirement and state
            // broadcast are all left unchanged.
            if (occupied.Count == 0) return;
            e.Party = occupied.ToArray();
            EndlessBossChoice[] choices = GetEndlessBossChoices(s);
            e.Stream.SetBossChoices(choices);
            // A finished pin probe either clears its pin or records why the pin is kept. The probe
            // slot is then freed.
            if (e.PinProbe is { Finished: true })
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
            // Only one pin probe runs at a time. It starts with the lowest pinned id and is
            // rate-limited to once every 5 seconds.
            if (e.Pins.Count > 0 && e.PinProbe == null && Now >= e.NextDropProbe)
            {
                e.NextDropProbe = Now + 5;
                e.PinProbeId = e.Pins.Min();
                e.PinProbe = new EndlessPropertyProbe(EndlessRetirementProbeFootprint(s, e.PinProbeId), true);
            }
            long pendingBoss = EndlessCheckpointPolicy.NextBoss(e.CompletedBoss);
            // The wanted window is recomputed only while no member is in transition and the
            // session gate time has passed.
            if (!pending && Now >= s.GateUntil)
            {
                var required = new List<long>(e.Pins);
                long reach = occupied.Max(EndlessRiftStreamPlanner.TravelSpineOrdinal);
                // A paid party must keep the next boss's spine loaded once it is within three
                // spines of the leader. For example, with the leader at spine 7, a boss at spine
                // 10 is required.
                if (s.Paid && pendingBoss <= reach + 3)
                    required.Add(EndlessRiftStreamPlanner.SpineId(pendingBoss));
                EndlessRiftStreamPlan window = default;
                string why = default;
                if (EndlessRiftStreamPolicy.TryWindow(e.Seed, occupied, required,
                    out window, out why, e.MinimumSpine))
                {
                    e.WantedFirst = window.FirstSpine;
                    e.WantedLast = window.LastSpine;
                    // A stall reason is cleared on success only when no pins remain, so pin stalls
                    // persist.
                    if (e.Pins.Count == 0) e.StallReason = "";
                }
                else e.StallReason = why;
            }
            string bossSelectionStall = GetEndlessSelectionStall(s);
            // A boss-selection stall overrides any other reason. The window stall is used only
            // when no other reason is set.
            if (bossSelectionStall.Length > 0) e.StallReason = bossSelectionStall;
            if (e.StallReason.Length == 0 && e.WindowStall.Length > 0) e.StallReason = e.WindowStall;
            // Walking also needs every inside member to have acknowledged both the current
            // generation and the current boss epoch. This is checked in the loop below.
            bool walking = e.Stream.ReadyFor(e.Window.ContentHash) && EndlessCombatWindowReady(s);
            foreach (Member m in s.Members.Values.Where(m => m.Phase == "inside"))
            {
                // A lagging member is sent the plan at most once per second.
                if ((m.EndlessGeneration != e.Generation || m.EndlessBossEpoch != GetEndlessBossSelectionEpoch(s)) && Now >= m.NextSend)
                {
                    SendEndlessPlan(s, m);
                    m.NextSend = Now + 1d;
                }
                if (m.EndlessGeneration != e.Generation || m.EndlessBossEpoch != GetEndlessBossSelectionEpoch(s)) walking = false;
            }
            long reachedSpine = 0;
            foreach (long id in occupied) reachedSpine = Math.Max(reachedSpine, EndlessRiftStreamPlanner.TravelSpineOrdinal(id));
            // Traders are placed only in loaded rooms that are the selected arena of an already
            // completed boss. Trader nodes are created on first sight and keyed by boss ordinal.
            foreach (long roomId in e.Stream.LoadedRooms)
            {
                EndlessRiftStreamRoom room = EndlessRiftStreamPlanner.GetRoom(e.Seed, roomId);
                long boss = room.SpineOrdinal;
                if (!room.IsBossCandidate || boss > e.CompletedBoss || !TryGetEndlessBossRoom(s, boss, out long bossRoomId) || bossRoomId != roomId)
                    continue;
                if (!e.Traders.TryGetValue(boss, out EndlessTraderNode trader))
                {
                    trader = new EndlessTraderNode { RoomId = roomId };
                    e.Traders.Add(boss, trader);
                }
                if (trader.Ready) continue;
                RiftNativeScene scene = e.Stream.RoomScene(roomId);
                if (scene?.Ready != true) continue;
                int candidates = scene.TraderCandidateCount(0);
                if (candidates <= 0) continue;
                // Each tick tries two candidate points. Probe persists across ticks, so successive
                // ticks cycle through all candidates modulo their count.
                for (int attempt = 0; attempt < 2; attempt++)
                {
                    if (scene.TryTraderPoint(0, trader.Probe++ % candidates, scene.RoomCentre(0), out Vector3 point))
                    {
                        trader.Point = point;
                        trader.Ready = true;
                        // Placing a trader forces an immediate state broadcast.
                        e.NextState = 0d;
                        break;
                    }
                }
            }
            e.TraderReady = e.Traders.TryGetValue(e.TraderBoss, out EndlessTraderNode chosenTrader) && chosenTrader.Ready;
            if (e.TraderReady) e.TraderPoint = chosenTrader.Point;
            StepBloodmistPlacements(s);
            // onwardReady means a paid party has gone past the return range of the unfinished
            // boss. The forward barrier then follows the leader, and the status asks the party to
            // go back.
            EndlessRiftStreamPlanner.ReturnSpineRange(EndlessRiftStreamPlanner.SpineId(pendingBoss), out _, out long pendingReturnLast);
            bool onwardReady = s.Paid && reachedSpine > pendingReturnLast;
            // If the party is neither onward-ready nor walking, Forward keeps its previous value.
            if (onwardReady) e.Forward = reachedSpine;
            else if (walking) e.Forward = e.Window.LastSpine;
            // Keep the intended doorway sealed until every member proves the
            // server's exact content, the supports/rooms required before it
            // and the parent window. This keeps the UI gate and physical door
            // on the same side of one shared observation horizon.
            e.WalkGeneration = walking &&
                e.Stream.AuthorizeWindow(e.Window.ContentHash) ? e.Generation : 0;
            // The boss epoch is stored with the walk generation, so the packet builder can confirm
            // that both still match.
            if (e.WalkGeneration != 0) e.WalkBossEpoch = GetEndlessBossSelectionEpoch(s);
            e.Stream.SetForwardBarrier(e.Forward, open: true);
            e.Stream.SetPartyRooms(e.Party);
            // The backward barrier is the larger of MinimumSpine and the lowest travel spine among
            // loaded rooms.
            e.Stream.SetBackwardBarrier(Math.Max(e.MinimumSpine, e.Stream.LoadedRooms.Min(EndlessRiftStreamPlanner.TravelSpineOrdinal)), true);
            // A retirement starts only while no drop, no planning task and no member transition is
            // in progress.
            if (e.DropId < 0 && e.Planning == null && !pending) StartEndlessRetirement(s, occupied);
            if (e.DropId >= 0) TickEndlessRetirement(s, occupied, pending);
            // A stuck retirement is logged after 10 seconds, then at most every 30 seconds.
            if (e.DropId >= 0 && Now - e.DropStarted >= 10d && Now >= e.NextDropWarning)
            {
                e.NextDropWarning = Now + 30;
                _log.LogWarning($"Rift room retirement waiting run={s.Run} room={e.DropId} stage={e.DropStage} loaded={e.Stream.LoadedRooms.Count()} window={e.Window.FirstSpine}..{e.Window.LastSpine} wanted={e.WantedFirst}..{e.WantedLast} reason={e.DropWait}");
            }
            long bossStage = 0, bossBranch = 0, bossRoom = 0;
            // The first matching condition sets the status. Failure comes first, then pins, stall,
            // onward-ready, retirement, not-walking, the boss checkpoint and regrouping, with the
            // walk-onward text last.
            if (e.Failed)
            {
                e.Status = L.Wire("Room preparation stopped; use the Beyond menu to leave the Rift.");
            }
            else if (e.Pins.Count > 0)
                e.Status = EndlessPinStatus(e);
            else if (e.StallReason.Length > 0)
                e.Status = e.StallReason;
            else if (onwardReady)
                e.Status = L.Wire("Return together to the unfinished boss in room {0}. Its defeat opens the onward route.",
                    pendingBoss + 1);
            else if (e.DropId >= 0) e.Status = L.Wire("Releasing distant empty rooms; current ground is retained.");
            else if (!walking) e.Status = L.Wire("Preparing the next rooms on every party member's machine. The forward doorway waits safely.");
            else if (EndlessRiftStreamPlanner.TryBossRoute(reachedSpine, out bossStage, out bossBranch, out bossRoom) && bossStage == pendingBoss)
                e.Status = TryGetEndlessBossRoom(s, pendingBoss, out _)
                    ? L.Wire("The chosen boss is the party objective. Regroup through its arena, defeat it and continue onward.")
                    : L.Wire("Both routes can advance. Follow the party leader into either boss arena to commit this checkpoint.");
            else if (e.Forward < e.Window.LastSpine) e.Status = L.Wire("Regroup to continue: keep the party within three room connections.");
            else e.Status = L.Wire("Walk onward. Rooms prepare three connections ahead; distant return-free rooms retire behind you. Menu Escape returns outdoors.");
            // Stall logging is throttled to once every 30 seconds.
            if (e.StallReason.Length > 0 && Now >= e.NextStallLog)
            {
                e.NextStallLog = Now + 30;
                _log.LogWarning($"Rift stream waiting run={s.Run} window={e.Window.FirstSpine}..{e.Window.LastSpine} leading={reachedSpine} requiredBoss={pendingBoss} loaded={e.Stream.LoadedRooms.Count()} protected={e.Pins.Count} reason={e.StallReason}");
            }
            // State is broadcast at most every half second, unless NextState was reset to zero
            // earlier.
            if (Now < e.NextState) return;
            e.NextState = Now + 0.5d;
            foreach (Member member in s.Members.Values.Where(m => m.Phase is "inside" or "arriving"))
            {
                RiftWalkPacket state = EndlessWindowPacket(s, member, "endstate");
                state.text = e.Status;
                // The paid field carries trader readiness. The origin is the trader point when a
                // trader is ready, and otherwise the member's own origin.
                state.paid = e.TraderReady;
                state.origin = e.TraderReady ? e.TraderPoint : member.Origin;
                state.streamBoss = e.TraderBoss;
                // Only traders that are ready and whose rooms are still loaded are listed.
                state.streamTraders = e.Traders.Where(kv => kv.Value.Ready && e.Stream.HasRoom(kv.Value.RoomId)).Select(kv => new RiftStreamTraderState
                {
                    boss = kv.Key, room = kv.Value.RoomId, position = kv.Value.Point
                }).ToArray();
                Send(member.Peer, state);
            }
        }

        private RiftWalkPacket EndlessWindowPacket(Session s, Member m, string kind)
        {
            EndlessSession e = s.Endless;
            RiftWalkPacket p = Bound(s, m, kind);
            p.streamGeneration = e.Generation;
            p.streamFirst = e.Window.FirstSpine;
            p.streamLast = e.Window.LastSpine;
            p.streamFront = e.Forward;
            p.streamBack = e.MinimumSpine;
            p.streamHash = e.Window.ContentHash;
            p.streamParty = e.Party;
            p.streamBossEpoch = GetEndlessBossSelectionEpoch(s);
            // A non-zero walk generation is sent only when it matches both the current generation
            // and the current epoch. Otherwise zero is sent, which keeps the client doorway shut.
            p.streamWalkGeneration = e.WalkGeneration == e.Generation && e.WalkBossEpoch == p.streamBossEpoch ? e.WalkGeneration : 0;
            p.streamChoices = GetEndlessBossChoices(s).Select(RiftBossChoiceState.FromCore).ToArray();
            p.shrines = ShrineSnapshot(s);
            return p;
        }
        private void SendEndlessPlan(Session s, Member m) => Send(m.Peer, EndlessWindowPacket(s, m, "endplan"));

        /// <summary>
        /// Runs its checks in order and reports the first one that fails as the wait text. The
        /// current boss choices are pushed to the stream before readiness is checked.
        /// </summary>
        private bool EndlessBossChoiceReady(Session s, long epoch, out string wait)
        {
            wait = "";
            EndlessSession e = s.Endless;
            if (e?.Stream == null || e.Window == null || epoch != GetEndlessBossSelectionEpoch(s))
            {
                wait = "The selected route is waiting for its exact host window.";
                return false;
            }
            e.Stream.SetBossChoices(GetEndlessBossChoices(s));
            if (e.Stream.Failed)
            {
                wait = "Room preparation stopped; use the Beyond menu to leave the Rift.";
                return false;
            }
            if (!e.Stream.ReadyFor(e.Window.ContentHash))
            {
                wait = "The host is preparing room support and doorway physics.";
                return false;
            }
            foreach (Member m in s.Members.Values)
            {
                if (m.Phase is "arriving" or "returning" || (m.Requested && m.Phase is "support" or "ready"))
                {
                    wait = "A party member is finishing arrival or return.";
                    return false;
                }
                if (m.Phase == "inside" && (m.EndlessGeneration != e.Generation || m.EndlessBossEpoch != epoch))
                {
                    wait = "A party member is preparing the selected room and route.";
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Adds one square 88 units wide per sibling room, placed on a 72-unit grid, so
        /// neighbouring squares overlap by 16 units. For example, layout (2, -1) lies at origin
        /// plus (144, -72). A negative id gives an empty array.
        /// </summary>
        private static RiftWalkRectangle[] EndlessRoomFootprint(Session s, long id)
        {
            (float x, float y, float z) origin = RiftWalkSpace.Origin(s.Slot);
            var rectangles = new List<RiftWalkRectangle>();
            foreach (long room in EndlessSiblingRooms(id))
            {
                EndlessRiftStreamRoom r = EndlessRiftStreamPlanner.GetRoom(s.Endless.Seed, room);
                rectangles.Add(new RiftWalkRectangle
                {
                    x = origin.x + r.Layout.X * 72,
                    z = origin.z + r.Layout.Z * 72,
                    halfX = 44f, halfZ = 44f, minY = origin.y - 4f, maxY = origin.y + 80f
                });
            }
            return rectangles.ToArray();
        }

        private static IEnumerable<long> EndlessSiblingRooms(long id)
        {
            // Negative ids yield nothing: the endless planner has no separate boss rooms.
            if (id >= 0)
            {
                // Each travel spine has exactly three rooms: the spine room and its two return
                // rooms.
                long spine = EndlessRiftStreamPlanner.TravelSpineOrdinal(id);
                yield return EndlessRiftStreamPlanner.SpineId(spine);
                yield return EndlessRiftStreamPlanner.ReturnSpin1Id(spine);
                yield return EndlessRiftStreamPlanner.ReturnSpin2Id(spine);
            }
        }

        /// <summary>
        /// Covers every spine from the lowest to the highest touched by the return ranges of the
        /// id's siblings, including the id's own spine. Each covered spine adds the squares of its
        /// three sibling rooms. For example, if those ranges span 3..5, spines 3, 4 and 5 give nine
        /// rectangles.
        /// </summary>
        private static RiftWalkRectangle[] EndlessRetirementProbeFootprint(Session s, long id)
        {
            long first = EndlessRiftStreamPlanner.TravelSpineOrdinal(id), last = first;
            foreach (long room in EndlessSiblingRooms(id))
            {
                EndlessRiftStreamPlanner.ReturnSpineRange(room, out long low, out long high);
                first = Math.Min(first, low);
                last = Math.Max(last, high);
            }
            var rectangles = new List<RiftWalkRectangle>();
            for (long spine = first; spine <= last; spine++)
                rectangles.AddRange(EndlessRoomFootprint(s, EndlessRiftStreamPlanner.SpineId(spine)));
            return rectangles.ToArray();
        }

        /// <summary>
        /// Seals or unseals the spine room and both of its return rooms together.
        /// </summary>
        private static void SealEndlessOrdinal(RiftNativeStreamScene stream, long id, bool seal)
        {
            foreach (long room in EndlessSiblingRooms(id)) stream.SealRoom(room, seal);
        }

        /// <summary>
        /// Sibling rooms that are not loaded are ignored. A negative id, having no siblings, counts
        /// as sealed.
        /// </summary>
        private static bool EndlessOrdinalSealed(RiftNativeStreamScene stream, long id)
        {
            foreach (long room in EndlessSiblingRooms(id))
                if (stream.HasRoom(room) && !stream.RoomSealed(room)) return false;
            return true;
        }
    }
}
