/*
 * Runs the host side of Rift and quest sessions and drives the local loading HUD. HostTick walks
 * every session each tick: it cancels preparations whose opener wandered off or ran out of time,
 * starts reset tracking, and publishes a gate only after all readiness checks line up. It then
 * moves each member through its phase states and retires sessions whose reset is finished.
 * BeginReset can run many times for one session and only flags it Resetting once every transfer
 * and encounter has settled. Cancel and CancelOpening feed player cancellations into BeginReset,
 * while HudTick rebuilds the HUD text from the phase, the sessions and the received gates.
 */
using BepInEx;
using Beyond.Core;
using Beyond.Plugin.Integration;
using Beyond.Plugin.World;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Jotunn.Managers;
using Newtonsoft.Json;
using System;
using BepInEx.Logging;
using UnityEngine;

namespace Beyond.Plugin.Runtime;

internal sealed partial class RiftWalkService : IDisposable {
    /// <summary>
    /// Retired slots are gathered in a list and removed after the loop, because _sessions cannot
    /// change while it is being enumerated.
    /// </summary>
    private void HostTick() {
        if (_sessions.Count == 0) return;
        var done = new List<int>();
        foreach (var s in _sessions.Values) {
            if (s.Resetting) {
                // A resetting session retires once nobody is physically inside and either it was
                // never tracked or the reset tracker reports the run clean. A tracked run with a
                // null _reset never retires.
                if (!ActualInside(s) && (!s.Tracked || _reset?.Clean(s.Run) == true)) done.Add(s.Slot);
                continue;
            }

            // Until the gate is published, the opener must stay the same character, be reported
            // inside, stand at an entry location and remain within 12 units of the opening
            // position. Any failure cancels the preparation.
            if (!s.Closing && !s.Published
                && (!PlayerFor(s.Opener, out var outId, out var outPosition, out var outInside)
                    || outId != s.Members[s.Opener].Character || !outInside
                    || !EntryLocation(s.Opener, outPosition)
                    || Vector3.Distance(outPosition, s.OpeningPosition) > 12f)) {
                BeginReset(s, s.QuestPreview > 0
                    ? L.Wire("Quest preparation cancelled because the opener left its outdoor entry area.")
                    : "Rift preparation cancelled because the opener left its outdoor entry area.");
                continue;
            }
            // The preparation deadline only matters before publication; once the gate is published
            // this bound no longer applies.
            if (!s.Closing && !s.Published && Now > s.PreparationDeadline) {
                BeginReset(s, s.QuestPreview > 0
                    ? L.Wire("Quest preparation timed out before admission.")
                    : "Rift preparation exceeded its600-second initial bound.");
                continue;
            }
            // Tracking is registered once per session. Endless sessions supply EndlessFootprint,
            // and all others capture the footprint from Plan, so Plan must be set for them by the
            // time HostReady holds.
            if (!s.Closing && HostReady(s) && !s.Tracked) {
                var m = s.Members[s.Opener];
                _reset!.Track(s.Run, s.Slot, s.Endless != null
                    ? EndlessFootprint(s.Slot) : RiftWalkContent.CaptureFootprint(s.Plan!, s.Slot),
                    m.Origin, s.QuestPreview > 0);
                s.Tracked = true;
            }
            // The host's own member gets the plan resent while it is in the support phase, paced
            // by its NextSend time.
            if (!s.Closing && HostReady(s) && s.Members.TryGetValue(s.Opener, out var hostMember) && hostMember.Phase == "support" && Now >= hostMember.NextSend) SendPlan(s, hostMember);
            TickGateProof(s);
            // The opener counts as outdoor-launched if it came from the hub or the runtime still
            // has a hub launch origin for it.
            var hostOutdoor = s.Members[s.Opener].FromHub || BeyondPlugin.Instance?.Runtime?.TryHubLaunchOrigin(s.Opener, out _) == true;
            if (!s.Closing && !s.Published && !AllowedEntrance(hostOutdoor, s.Gate)) {
                BeginReset(s, EntrancePlacementReason(hostOutdoor, s.QuestPreview));
                continue;
            }
            // Publish only when the room, host scene, opener scene, and collider are
            // simultaneously proven. This also covers an arrival message delayed behind
            // placement and prevents a host-only ready bit from revealing an empty gate.
            bool openerInside = PlayerFor(s.Opener, out var openerId, out var openerPos, out var openerInside0);
            // Publication needs every condition at once. Because && short-circuits,
            // AuthorizeOpening is only reached after all the cheaper readiness checks pass.
            if (!s.Closing && !s.Published && HostReady(s) && s.Members[s.Opener].Ready
                && !s.Members[s.Opener].UiBlocked
                && openerInside && openerInside0 && EntryLocation(s.Opener, openerPos)
                && Vector3.Distance(openerPos, s.OpeningPosition) <= 12f && AllowedEntrance(hostOutdoor, s.Gate) && GatePlacementReady(s)
                && OptionalPeerReady(s.Plan?.Request.OptionalRoster, s.Opener)
                && AuthorizeOpening(s)) {
                // The entry window is clamped to 1–120 seconds: a setting of 300 gives 120, and 0
                // gives 1.
                var seconds = Math.Max(1, Math.Min(120, _settings.EntryWindowSeconds.Value));
                s.Published = true;
                // NextGate is zeroed so the first gate packet goes out on this same tick, in the
                // broadcast block below.
                s.GateUntil = Now + seconds; s.NextGate = 0;
                // Elapsed preparation time is logged with three decimals using the invariant
                // culture, so the log format does not depend on the locale.
                _log.LogInfo($"{(s.QuestPreview > 0 ? "Quest request-to-entrance" : "Astral Rift request-to-entrance")} run={s.Run} slot={s.Slot} paid={s.Paid} seconds={(Now - s.PreparationStarted).ToString("0.000", System.Globalization.CultureInfo.InvariantCulture)}{(s.QuestPreview > 0 ? "; includes planning and host/opener scenery readiness." : "; includes planning, host/opener support and payment readiness.")}");
                _status = s.QuestPreview > 0 ? L.Wire("Quest {0} is ready. Its entrance is open for {1} seconds; use E to enter.", s.QuestPreview, seconds) : L.Wire("Rift slot{0} ready. Its entrance is open for{1} seconds; use E or beyond_rift_enter {2}.", s.Slot + 1, seconds, s.Slot + 1);
            }
            // While the window is open, the gate packet is rebroadcast at most once per second,
            // each time carrying the shrinking remaining time. It goes to the host's own UID as
            // well as to every ready peer.
            if (s.Published && Now < s.GateUntil && Now >= s.NextGate) {
                s.NextGate = Now + 1;
                var gate = new RiftWalkPacket {
                    kind = "gate", run = s.Run, slot = s.Slot, hash = s.Plan!.ContentHash,
                    origin = s.Gate, yaw = s.GateYaw, remaining = (float)(s.GateUntil - Now),
                    questPreview = s.QuestPreview, tablet = s.Plan.Request.Empowered?.Capture(), tabletSequence = s.TabletSequence };
                Send(ZNet.GetUID(), gate);
                foreach (var peer in ZNet.instance.GetPeers()) if (peer.IsReady()) Send(peer.m_uid, gate);
            }
            // pending stays true while any member is still in transit or awaiting a deadline, and
            // that blocks the empty-run reset below.
            bool pending = false;
            foreach (var m in s.Members.Values) {
                if (m.Phase == "outside") continue;
                // A member counts as inside only when its peer's player is found and that player's
                // id equals the member's recorded Character.
                var inside = PlayerFor(m.Peer, out var id, out var p, out var found) && id == m.Character;
                // When the endless transfer handler claims the member, the other phase handling is
                // skipped for this tick.
                if (TickEndlessTransfer(s, m, inside, p, found)) { pending = true; continue; }
                if (m.Phase is "hub" or "hubreturn" or "hubcancel") {
                    if (TickHubTransfer(s, m, inside, p, found)) pending = true;
                    continue;
                }
                if (m.Phase == "inside") {
                    // An inside member stays while it is within the host bounds and either found
                    // or covered by the revival delay. Otherwise it is forfeited and returned.
                    // With no continue here, the phase checks below see whatever phase Return
                    // leaves.
                    if (inside && HostContains(s, p) && (found || RevivalService.DelayNativeDeath(s.Run, m.Character))) continue;
                    Forfeit(s, m, inside ? "left-or-died" : "disconnected"); Return(s, m);
                }
                if (m.Phase == "returning") {
                    // A return completes once the player is found outdoors within 10 units of its
                    // saved origin. If the player is absent past the deadline it is given up as
                    // outside. Otherwise "return" is resent every 2 seconds.
                    if (inside && found && Outdoor(p) && Vector3.Distance(p, m.Origin) < 10f) {
                        if (m.FromHub) BeyondPlugin.Instance?.Runtime?.CompleteHubDeparture(m.Peer, s.Run);
                        m.Phase = "outside";
                    }
                    else if (!inside && Now > m.Deadline) m.Phase = "outside";
                    else {
                        pending = true;
                        if (Now >= m.NextSend) {
                            Send(m.Peer, Bound(s, m, "return")); m.NextSend = Now + 2;
                        }
                    }
                    continue;
                }
                if (m.Phase == "arriving") {
                    // Arrival is confirmed only inside the host bounds. Until then "travel" is
                    // resent every 2 seconds, and the member is returned once the deadline passes.
                    // Quest members are marked admitted on each travel send.
                    if (inside && found && HostContains(s, p)) {
                        ObserveArrival(s, m);
                        Send(m.Peer, Bound(s, m, "entered"));
                    }
                    else {
                        pending = true;
                        if (Now > m.Deadline) Return(s, m);
                        else if (Now >= m.NextSend) {
                            if (s.QuestPreview > 0) m.QuestAdmitted = true;
                            Send(m.Peer, Bound(s, m, "travel")); m.NextSend = Now + 2;
                        }
                    }
                    continue;
                }
                if (m.Phase is "support" or "ready") {
                    // A member that requested entry but did not get ready before its deadline is
                    // set outside with its deadline cleared, and told that no travel happened.
                    if (m.Requested && Now > m.Deadline) {
                        m.Phase = "outside"; m.Deadline = 0;
                        var closed = Bound(s, m, "closed");
                        closed.text = s.QuestPreview > 0
                            ? L.Wire("Quest client preparation timed out before admission; no travel occurred.")
                            : "Rift client preparation timed out before admission; no charge or travel occurred.";
                        Send(m.Peer, closed);
                    } else {
                        if (m.Requested) pending = true;
                        // Plan delivery is idempotent, so retry rather than leaving a gate
                        // stranded behind a single dependency lookup or optional-observer send.
                        if (!s.Closing && m.Phase == "support" && HostReady(s) && Now >= m.NextSend) SendPlan(s, m);
                    }
                }
            }
            // The per-session subsystems tick after all members are processed, so they see this
            // tick's phase changes.
            TickCombat(s);
            TickEndlessHost(s);
            TickShrinesHost(s);
            // The chest step receives the tablet's aggregated shrine-uptime stat. When Plan is
            // null, a null tablet is passed on.
            StepEmpoweredChests(s, Beyond.Core.EmpoweredTabletRules.Aggregate(s.Plan?.Request.Empowered,
                Beyond.Core.EmpoweredTabletStat.ShrineUptime));
            // A stored reset outlives the gate timer. Packet-loss handling may mark a
            // player outside while their late authority is still returning/arriving. Keep
            // rejecting Enter and retrying until that state is physically observed; only then
            // may the empty-run cleaner run or the host slot be reused.
            if (s.Closing) BeginReset(s, s.ClosingReason);
            else if (!pending && !ActualInside(s) && (s.EverEntered || (s.Published && Now >= s.GateUntil)))
                BeginReset(s, s.QuestPreview > 0
                    ? "The last player left; checking quest belongings before releasing its support."
                    : "The last player left; checking retained gear and clearing other loose Rift items.");
        }
        // Each retired slot tells all its members "retired" and closes its journal with the
        // payment, entered and no-entry flags. It then disposes the encounters, scene and endless
        // host, and finally drops the slot.
        foreach (var slot in done) {
            var dead = _sessions[slot];
            foreach (var m in dead.Members.Values) Send(m.Peer, Bound(dead, m, "retired"));
            ReleaseTabletChestHost(dead.Run);
            dead.Journal?.CloseRun(dead.Payment, dead.EverEntered, dead.NoEntryClosed);
            dead.Ambush?.Dispose();
            dead.Rescue?.Dispose();
            dead.Balrog?.Dispose();
            dead.Scene?.Dispose();
            DisposeEndlessHost(dead);
            // The token is cancelled before it is disposed, and the journal is disposed only after
            // CloseRun has written to it.
            dead.Cancel.Cancel(); dead.Cancel.Dispose(); dead.Journal?.Dispose();
            _sessions.Remove(slot);
            Beyond.Plugin.Integration.ProphecyXpBridge.RetireRun(dead.Run);
            _status = dead.QuestPreview > 0
                ? L.Wire("Empty quest location released after checking its belongings.")
                : L.Wire("Empty Rift slot{0} cleared; retained gear holds cleanup, while other loose items are cleared.", slot + 1);
        }
    }
    /// <summary>
    /// BeginReset is a no-op once Resetting is set. Before that, HostTick calls it again every tick
    /// while Closing is set, and each call gets further as blockers clear.
    /// </summary>
    private void BeginReset(Session s, string reason) {
        if (s.Resetting) return;
        CloseBloodmist(s);
        CloseShrines(s);
        // The "closed" packet goes to members only on the first call, when Closing flips from
        // false.
        bool firstReason = !s.Closing;
        s.Closing = true; s.ClosingReason = reason; s.Published = false; s.GateUntil = 0;
        s.Cancel.Cancel();
        bool pending = false;
        foreach (var m in s.Members.Values) {
            if (firstReason) Send(m.Peer, new RiftWalkPacket { kind = "closed", slot = s.Slot, run = s.Run, text = reason });
            // Hub members are aborted unless they are already on a hub return. Arriving, inside
            // and endless-arriving members are sent back, and members already returning are left
            // alone. All of these keep the reset pending; anyone else is simply set outside.
            if (m.Phase is "hub" or "hubreturn" or "hubcancel") {
                if (m.Phase != "hubreturn") AbortHub(s, m, reason);
                pending = true;
            }
            else if (m.Phase is "arriving" or "inside" or "returning" or "endarriving") {
                if (m.Phase != "returning") Return(s, m);
                pending = true;
            }
            else m.Phase = "outside";
        }
        // Cleanup waits while any transfer is pending or anyone is inside; a later call from
        // HostTick retries.
        if (pending || ActualInside(s)) return;
        TabletUnused(s);
        // Each encounter that exists must report Retire true before cleanup continues, and null
        // encounters do not block. A false result stops this call so it can be retried.
        if (s.Ambush?.Retire() == false || s.Rescue?.Retire() == false
            || s.Balrog?.Retire() == false) return;
        if (s.Combat?.Retire(true) == false) return;
        if (!RetireEndlessCombat(s)) return;
        // A never-entered purchased opening is a synchronous refund before cleanup.
        // Entered, owner-abandoned and cancelled records remain retained until authority.
        if (!s.OwnerAbandoned && s.Paid && s.PaymentQueued && !s.EverEntered) {
            // The no-entry journal entry is guarded by NoEntryClosed, so it is written only once.
            // The refund is reached only once, because Resetting is set right after it.
            if (!s.NoEntryClosed) { s.Journal?.Append("no-entry-closed", new { payment = s.Payment }); s.NoEntryClosed = true; }
            RefundNoEntry(s);
        }
        s.Resetting = true;
        // Only tracked runs ask the tracker for a reset. Untracked runs retire in HostTick without
        // a Clean check.
        if (s.Tracked) _reset?.RequestReset(s.Run);
        _status = reason;
    }
    /// <summary>
    /// A player inside a marked run is refused first. A client holding a 32-character run and token
    /// sends a cancelrun request. Failing that, only a server can cancel directly, by searching
    /// sessions opened by its own UID.
    /// </summary>
    internal string Cancel() {
        if (HasMarker) return CurrentQuestPreview > 0
            ? L.Wire("Leave your quest through its return portal before cancelling another opening.")
            : L.Wire("Leave your Rift through its escape before cancelling another opening.");
        if (_openerRun.Length == 32 && _openerToken.Length == 32) {
            Request(new RiftWalkPacket { kind = "cancelrun", run = _openerRun, token = _openerToken, slot = _openerSlot });
            return CurrentQuestPreview > 0
                ? L.Wire("Requesting cancellation of your unoccupied quest opening. Pending travel must finish safely first.")
                : L.Wire("Requesting cancellation of your unoccupied Rift opening. Any pending travel must settle before a no-entry refund.");
        }
        if (ZNet.instance?.IsServer() != true) return CurrentQuestPreview > 0
            ? L.Wire("No authenticated quest opening is available to cancel.")
            : L.Wire("No authenticated Rift opening is available to cancel.");
        foreach (var s in _sessions.Values)
            if (s.Opener == ZNet.GetUID() && !s.Resetting && !ActualInside(s)) {
                // The first own, unoccupied session with members still moving between locations
                // refuses the cancel, and that session is not reset.
                if (s.Members.Values.Any(m => m.Phase is "arriving" or "returning" or "hub" or "hubreturn" or "hubcancel")) return s.QuestPreview > 0
                    ? L.Wire("Pending arrivals and returns retain quest support until safely resolved.")
                    : L.Wire("Pending arrivals/returns retain the Rift support until safely resolved.");
                BeginReset(s, s.QuestPreview > 0
                    ? L.Wire("The opener cancelled the empty quest visit.")
                    : "Opener cancelled the empty Rift walk.");
                // BeginReset sets _status only when it reaches its end. If it stops early, the
                // previous status is what gets returned here.
                return _status;
            }
        return CurrentQuestPreview > 0
            ? L.Wire("No unoccupied quest preparation can be cancelled.")
            : L.Wire("No unoccupied Rift preparation can be cancelled.");
    }
    /// <summary>
    /// The host handler for cancelrun ignores the packet silently unless the slot, run, opener,
    /// token and live character all match and the session is not already resetting.
    /// </summary>
    private void CancelOpening(long peer, RiftWalkPacket p) {
        if (!_sessions.TryGetValue(p.slot, out var s) || s.Run != p.run || s.Opener != peer || s.Resetting
            || !s.Members.TryGetValue(peer, out var m) || m.Token != p.token
            || !PlayerFor(peer, out var id, out _, out _) || id != m.Character)
            return;
        if (ActualInside(s)) {
            Notice(peer, s.QuestPreview > 0
                ? L.Wire("An occupied quest cannot be cancelled. Use its return portal to leave.")
                : L.Wire("An occupied Rift cannot be cancelled. Use its escape portal to leave."));
            return;
        }
        if (s.Members.Values.Any(x => x.Phase is "arriving" or "returning" or "hub" or "hubreturn" or "hubcancel")) {
            Notice(peer, s.QuestPreview > 0
                ? L.Wire("Pending arrivals and returns retain the quest until they safely resolve.")
                : L.Wire("Pending arrivals/returns retain the Rift until they safely resolve."));
            return;
        }
        BeginReset(s, s.QuestPreview > 0 ? L.Wire("The opener cancelled this empty quest opening.") : "The opener cancelled this empty Rift opening.");
    }
    /// <summary>
    /// The resolved message is capped at 320 characters, keeping 317 plus an ellipsis. It is shown
    /// for 10 seconds, and _hudNext is zeroed so the next HudTick redraws at once.
    /// </summary>
    private void Feedback(string message) {
        message = L.Resolve(message);
        if (string.IsNullOrWhiteSpace(message)) return;
        _hudNotice = message.Length <= 320 ? message : message[..317] + "…";
        _hudNoticeUntil = Now + 10;
        _hudNext = 0;
    }
    private void HudTick() {
        var player = Player.m_localPlayer;
        // Without a local player, network instance or world, both HUD panels are torn down.
        if (player == null || ZNet.instance == null || _world == null) {
            HudDispose();
            return;
        }

        var quest = QuestAdmissionGate();
        bool questPath = CurrentQuestPreview > 0 || (_pendingPlan?.plan?.questPreview ?? 0) > 0 || quest != null;
        bool localWarm = questPath ? LocalReady
            : RiftRoomSessionCache.WarmReady && RiftCreatures.Ready;
        long world = World;
        long character = player.GetPlayerID();
        // A change of world or character resets the HUD before any state is carried over.
        if (_hudWorld != world || _hudCharacter != character) {
            HudDispose();
            _hudWorld = world;
            _hudCharacter = character;
        }
        var window = _openerRun.Length > 0 ? _openerRun : _run;
        // An operation counts as changed on a new run id, on entering opening from outside the
        // preparation phases, or on moving into an in-transit phase. Any of these clears the stale
        // failure and notice.
        var operationChanged = window.Length > 0 && window != _hudOperation
            || _phase == "opening" && _hudPhase is not ("opening" or "preparing" or "prepared")
            || _phase != _hudPhase && _phase is "inside" or "hubrequest" or "hub" or "hubcancel" or "hubreturn" or "return";
        if (operationChanged) {
            _hudFailure = "";
            _hudNotice = "";
            _hudNoticeUntil = 0;
        }
        if (window.Length > 0) _hudOperation = window;
        _hudPhase = _phase;
        // The recovery wait only applies to a server whose reset tracker has not finished startup,
        // while the local player is outdoors, not inside, and idle or preparing.
        var interestedServer = ZNet.instance.IsServer() && _reset?.StartupReady == false && !HasMarker && !Inside
            && Outdoor(player.transform.position);
        if (interestedServer && _phase is not ("" or "opening" or "preparing" or "prepared"))
            interestedServer = false;
        var recoveryWaiting = interestedServer;
        // The recovery notice is dropped on the tick the wait ends.
        if (_hudRecoveryWaiting && !recoveryWaiting) {
            _hudNotice = "";
            _hudNoticeUntil = 0;
        }
        var statusChanged = _hudStatus != _status;
        // A status change clears the failure when it reads as a cancellation, and records it as
        // the failure when it reads as one.
        if (statusChanged) {
            _hudStatus = _status;
            if (HudCancelled(_status)) _hudFailure = "";
            else if (HudFailure(_status)) _hudFailure = _status;
        }
        // The HUD counts as ready only when local warm-up, local readiness and a published
        // entrance all hold. A ready state clears any failure and, on its first tick, the notice
        // as well.
        var ready = localWarm && LocalReady && HudEntrancePublished();
        if (ready) _hudFailure = "";
        if (ready && !_hudReady) {
            _hudNotice = "";
            _hudNoticeUntil = 0;
        }
        // Any state change forces a redraw. Otherwise redraws are throttled to once every 0.2
        // seconds.
        var forceUpdate = statusChanged || operationChanged || ready != _hudReady
            || localWarm != _hudWarmReady || recoveryWaiting != _hudRecoveryWaiting;
        _hudReady = ready;
        _hudWarmReady = localWarm;
        _hudRecoveryWaiting = recoveryWaiting;
        if (Now < _hudNext && !forceUpdate) return;
        _hudNext = Now + 0.2;
        // warmDetail is empty when local warm-up is done. Quest paths use the local scene status,
        // and Rift paths join the room cache and creature statuses.
        var warmDetail = localWarm ? "" : questPath ? _localScene?.Status ?? L.Text("Preparing the authored mine scenery.")
            : RiftRoomSessionCache.WarmStatus + "; " + RiftCreatures.Status;
        var preparationTitle = questPath ? L.Text("PREPARING QUEST") : L.Text("PREPARING ASTRAL RIFT");
        string title = "", body = "";
        bool activePreparation = false;
        // The first matching phase branch sets the manual panel's title and body and marks
        // preparation active, which suppresses the startup and failure panels below.
        if (!ready && _phase == "opening") {
            title = preparationTitle;
            body = questPath ? (warmDetail.Length > 0 ? warmDetail : L.Text("Preparing your quest entrance."))
                : localWarm ? L.Text("The host is planning rooms and preparing your frozen Atlas layout.") : HudWarmDetail(warmDetail);
            activePreparation = true;
        } else if (_phase is "hubrequest" or "hub") {
            title = L.Text("PREPARING SHARED TRADER REFUGE");
            body = L.Text("Keeping Rift support until your saved-origin transfer safely arrives.");
            activePreparation = true;
        } else if (_phase == "hubcancel") {
            title = L.Text("RESTORING SHARED TRADER REFUGE");
            body = L.Text("Cancelling an unentered departure and saving its exact source visit.");
            activePreparation = true;
        } else if (_phase == "hubreturn") {
            title = questPath ? L.Text("RETURNING FROM QUEST") : L.Text("RETURNING FROM ASTRAL RIFT");
            body = L.Text("Returning through your saved visit chain to the first outdoor entry point.");
            activePreparation = true;
        } else if (!ready && _phase == "preparing") {
            title = preparationTitle;
            body = questPath ? (_localScene?.Status ?? L.Text("Preparing the authored mine scenery."))
                : _localScene?.Ready == true && !localWarm ? HudWarmDetail(warmDetail)
                : _localScene?.Status ?? L.Text("Waiting for local room geometry.");
            activePreparation = true;
        } else if (!ready && _pendingPlan != null) {
            title = preparationTitle;
            body = questPath ? L.Text("Validating the host's quest scenery.")
                : localWarm ? L.Text("Validating the host's frozen Atlas layout.") : HudWarmDetail(warmDetail);
            activePreparation = true;
        } else if (!ready && _phase == "prepared") {
            title = preparationTitle;
            body = HudEntranceDetail();
            activePreparation = true;
        } else if (_phase == "travel") {
            title = questPath ? L.Text("ENTERING QUEST") : L.Text("ENTERING ASTRAL RIFT");
            body = questPath ? L.Text("Quest scenery is ready. Waiting for safe arrival.")
                : L.Text("Room support is ready. Waiting for safe arrival.");
            activePreparation = true;
        } else if (_phase == "return") {
            title = questPath ? L.Text("RETURNING FROM QUEST") : L.Text("RETURNING FROM ASTRAL RIFT");
            body = L.Text("Returning to your saved entry position.");
            activePreparation = true;
        }
        // A hosting opener's own unpublished, open session overrides the body with finer detail,
        // and the elapsed seconds are floored. Only the first such session is used.
        bool interested = !Inside && ZNet.instance.IsServer() && _phase is "" or "opening" or "preparing" or "prepared";
        if (interested) {
            long uid = ZNet.GetUID();
            foreach (var session in _sessions.Values)
                if (session.Opener == uid && !session.Resetting && !session.Closing && !session.Published) {
                    bool authoredQuest = session.QuestPreview > 0;
                    title = authoredQuest ? L.Text("PREPARING QUEST") : L.Text("PREPARING ASTRAL RIFT");
                    activePreparation = true;
                    if (!authoredQuest && !localWarm) body = HudWarmDetail(warmDetail);
                    else if (session.Planning != null) body = authoredQuest ? L.Text("Preparing the authored quest layout.")
                        : L.Text("Planning rooms and routes from your confirmed Atlas.");
                    else if (session.Scene?.Ready != true) body = session.Scene?.Status
                        ?? (authoredQuest ? L.Text("Preparing the authored mine scenery.") : L.Text("Waiting for room construction."));
                    else {
                        var encounter = HudQuestEncounterDetail(session);
                        bool acknowledged = session.Members.TryGetValue(uid, out var opener) && opener.Ready;
                        // The body shows, in order of priority: encounter preparation, the
                        // opener's missing readiness acknowledgement, a queued but incomplete
                        // payment, and then the entrance detail.
                        body = encounter.Length > 0 ? encounter
                            : !acknowledged ? L.Text("Waiting for your scenery readiness acknowledgement.")
                            : session.Paid && session.PaymentQueued && !session.PaymentComplete
                            ? L.Text("Confirming the entrance payment and its saved result.") : HudEntranceDetail();
                    }
                    body = L.Format("{0}\nElapsed: {1} seconds.", L.Resolve(body), Math.Floor(Math.Max(0, Now - session.PreparationStarted)));
                    break;
                }
        }
        var startup = "";
        var startupDetail = "";
        // The startup panel is separate from the manual one. The recovery wait takes precedence,
        // and then warm-up failures or progress are shown, but only for Rift paths with no active
        // preparation.
        if (recoveryWaiting) {
            startup = HudFailure(_reset!.Status) ? L.Text("ASTRAL RIFT RECOVERY STOPPED")
                : L.Text("ASTRAL RIFTS — STARTUP RECOVERY");
            startupDetail = L.Format("{0}\nEntry waits for recovery. Inventories and gravestones are protected.", _reset.Status);
        } else if (!activePreparation && !questPath && !Inside && RiftRoomSessionCache.WarmFailed) {
            startup = L.Text("ASTRAL RIFT PREPARATION STOPPED");
            startupDetail = L.Text("Room graphics could not be prepared. Check the Beyond log for details.");
        } else if (!activePreparation && !questPath && !Inside && !localWarm && RiftCreatures.WarmError.Length > 0) {
            startup = L.Text("ASTRAL RIFT PREPARATION STOPPED");
            startupDetail = L.Text("Rift creature preparation failed. See the Beyond log for details.");
        } else if (!activePreparation && !questPath && !Inside && !localWarm) {
            startup = L.Text("ASTRAL RIFTS — INITIAL PREPARATION");
            startupDetail = HudWarmDetail(warmDetail);
        }
        // A recorded failure replaces the manual panel only when no preparation is active.
        if (_hudFailure.Length > 0 && !activePreparation) {
            title = questPath ? L.Text("QUEST PREPARATION STOPPED") : L.Text("PREPARATION STOPPED");
            body = _hudFailure;
        }
        // A nearby open quest gate overrides the panel with a countdown, rounded up: 4.2 seconds
        // left shows 5.
        if (quest != null && _pendingPlan == null && _phase is "" or "prepared") {
            title = L.Format("THE GATE IS OPEN\n{0}", Math.Ceiling(Math.Max(0, quest.Expires - Now)));
            body = _questJoiningRun == quest.Packet.run ? L.Text("Joining the quest…") : L.Text("Use E to join the quest.");
        }
        // The notice is a fallback, shown only when nothing else has set a title and it has not
        // expired.
        if (title.Length == 0 && Now < _hudNoticeUntil) {
            title = questPath ? L.Text("QUEST") : L.Text("ASTRAL RIFT");
            body = _hudNotice;
        }
        _loadingHud.Update(startup, startupDetail);
        _manualLoadingHud.Update(title, body);
    }
    /// <summary>
    /// Open menus take precedence over every other message. Otherwise the status text decides
    /// between the payment wording and a plain wait.
    /// </summary>
    private string HudEntranceDetail() {
        if (MenuInput.OtherUi
            || PassiveTree.UI.TreeWindow.IsOpen)
            return L.Text("Close the console or other open menus to continue.");
        return HudPayment(_status) ? L.Text("Completing the entrance payment and authorization.")
            : L.Text("Waiting for the host to authorize the entrance.");
    }
    /// <summary>
    /// The encounter is chosen by QuestPreview 1, 2 or 3. A null encounter counts as not ready and
    /// falls back to the generic text, while ready encounters and other values give an empty
    /// string.
    /// </summary>
    private static string HudQuestEncounterDetail(Session session) => session.QuestPreview switch {
        1 when session.Ambush?.PreparationReady != true => session.Ambush?.PreparationStatus ?? L.Text("Preparing the mine's encounter routes."),
        2 when session.Rescue?.PreparationReady != true => session.Rescue?.PreparationStatus ?? L.Text("Preparing the mine's encounter routes."),
        3 when session.Balrog?.PreparationReady != true => session.Balrog?.PreparationStatus ?? L.Text("Preparing the mine's encounter routes."),
        _ => "",
    };
    /// <summary>
    /// Returns the first quest gate in enumeration order that is unexpired and within 20 units.
    /// Once a phase is set, the gate must also match the current run, hash and slot.
    /// </summary>
    private Gate? QuestAdmissionGate() {
        var player = Player.m_localPlayer;
        if (player == null || HasMarker || Inside || _phase is not ("" or "prepared")) return null;
        foreach (var gate in _gates.Values)
            if (gate.Packet.questPreview > 0 && Now < gate.Expires
                && Vector3.Distance(player.transform.position, gate.Packet.origin) < 20f
                && (_phase.Length == 0 || (gate.Packet.run == _run && gate.Packet.hash == _hash && gate.Packet.slot == _slot)))
                return gate;
        return null;
    }
    /// <summary>
    /// A host checks its own published sessions. Any gate received for the current or opener run
    /// also counts, as long as its Expires value is positive, without comparing it to the current
    /// time.
    /// </summary>
    private bool HudEntrancePublished() {
        if (_phase is not ("opening" or "preparing" or "prepared") && _pendingPlan == null) return false;
        if (ZNet.instance.IsServer()) {
            long uid = ZNet.GetUID();
            foreach (var session in _sessions.Values)
                if (session.Opener == uid && session.Published && !session.Closing && !session.Resetting
                    && (session.Run == _run || session.Run == _openerRun)) return true;
        }
        foreach (var gate in _gates.Values)
            if (gate.Expires > 0 && (gate.Packet.run == _run || gate.Packet.run == _openerRun)) return true;
        return false;
    }
    /// <summary>
    /// Once the room cache is warm but the creatures are not, the creature status wins. Otherwise
    /// the given status is used, or the default text when that status is empty.
    /// </summary>
    private static string HudWarmDetail(string status) => RiftRoomSessionCache.WarmReady && !RiftCreatures.Ready
        ? RiftCreatures.Status : status.Length > 0 ? status
        : L.Text("Preparing reusable room geometry for this world session.");
    /// <summary>
    /// Matches keywords case-insensitively on the English form of the text, so localized statuses
    /// are still recognized. "authoriz" covers both authorize and authorization.
    /// </summary>
    private static bool HudPayment(string text) => L.English(text).IndexOf("payment", StringComparison.OrdinalIgnoreCase) >= 0
        || L.English(text).IndexOf("paying", StringComparison.OrdinalIgnoreCase) >= 0
        || L.English(text).IndexOf("authoriz", StringComparison.OrdinalIgnoreCase) >= 0;
    /// <summary>
    /// Checks the English form for "cancelled", so a translated status is still recognized.
    /// </summary>
    private static bool HudCancelled(string text) => L.English(text).IndexOf("cancelled", StringComparison.OrdinalIgnoreCase) >= 0;
}
