/*
 * Runs the client side of the Rift walk protocol. ClientPacket sorts each incoming RiftWalkPacket
 * by kind and moves the string `_phase` from "opening" through "preparing", "prepared", "travel"
 * and "inside" to "return". StepClient turns a stored `_pendingPlan` into a local scene in
 * budgeted steps. ClientTick runs portals, lights, retained-scene cleanup and phase deadlines each
 * frame. The three share the opener fields (`_openerRun`, `_openerToken`, `_openerSlot`), the
 * admitted identity (`_run`, `_token`, `_slot`, `_hash`), `_localScene`, `_gates` and
 * `_nextClient`, so an opening packet must come before the plan, and the plan before travel.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using Beyond.Core;
using Beyond.Plugin.Integration;
using Beyond.Plugin.World;
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;
using UnityRandom = UnityEngine.Random;

namespace Beyond.Plugin.Runtime {
internal sealed partial class RiftWalkService : IDisposable {
    /// <summary>
    /// Order matters here: gate proof and wait replies, tablet, mirror and quest handlers each
    /// consume their packets before the generic kinds below are examined. A handler that returns
    /// true ends dispatch.
    /// </summary>
    private void ClientPacket(RiftWalkPacket p) {
        if (p.kind == "gatecheck") { ReplyGateProof(p); return; }
        if (p.kind == "gatewait") {
            // A wait message is shown only when it names the exact run, token and slot of the
            // pending opener request and the phase is still pre-travel. Stale or foreign waits are
            // dropped silently.
            if (_openerRun == p.run && _openerToken == p.token && _openerSlot == p.slot && _phase is ("opening" or "preparing" or "prepared")) { _status = p.text; Feedback(p.text); }
            return; }
        if (TabletClientPacket(p) || TabletChestClientPacket(p) || ReceiveTabletHazards(p)) return;
        if (p.kind == "mirrorrequest") { ReplyQuestMirrorWeapon(p); return; }
        if (p.questPreview > 0 && Matches(p)) _questRecoveryVisit = p.questRecovery;
        ApplyQuestGuardMap(p);
        if (QuestClientPacket(p)) return;
        // Quest-preview packets of these kinds that QuestClientPacket declined are discarded, so
        // they never reach Rift point awards, tier grants or PlayState.
        if (p.questPreview > 0 && (p.kind == "point" || p.kind == "tiergrant" || p.kind == "play")) return;

        bool host = ServerCharacterOperations.LocalAuthority(Player.m_localPlayer);
        if (BloodmistClientPacket(p) || ShrineClientPacket(p) || EndlessClientPacket(p)) return;
        // If the phase is still "opening" but no opener run was ever recorded, the host never
        // accepted the request, so the notice ends the attempt and releases the client.
        if (p.kind == "notice") { _status = p.text; _questJoiningRun = ""; if (_phase == "opening" && _openerRun.Length == 0) ReleaseClient(false); Feedback(p.text); return; }
        if (p.kind == "opening") {
            // Since && binds tighter than ||, the phase test is the last alternative. The packet
            // is rejected if a marker exists, the character differs, run or token is not 32
            // characters, or a non-empty phase is not one of the three pre-travel phases.
            if ((HasMarker || Player.m_localPlayer?.GetPlayerID() != p.character || p.run.Length != 32 || p.token.Length != 32) || _phase.Length > 0 && _phase is not ("opening" or "preparing" or "prepared")) return;
            _openerRun = p.run; _openerToken = p.token; _openerSlot = p.slot; _requestedQuestPreview = p.questPreview;
            _questRecoveryVisit = p.questPreview > 0 && p.questRecovery;
            if (_phase.Length == 0) _phase = "opening";
            // ClientTick releases the client if the phase is still "opening" once Now reaches this
            // deadline.
            _clientDeadline = Now + 610; return; }
        if (p.kind == "point") {
            var locallyAuthoritative = Player.m_localPlayer;
            // A point award needs a 64-character hash and a character that is either Ready or
            // locally checkpointed. Otherwise the packet is ignored, with no reply.
            if (locallyAuthoritative == null || locallyAuthoritative.GetPlayerID() != p.character || p.run.Length != 32 || p.hash.Length != 64 || !ServerCharacterOperations.Ready(locallyAuthoritative) && !ServerCharacterOperations.LocalCheckpointed(locallyAuthoritative)) return;
            try {
                // The callback re-runs this handler with the same packet, so a deferred award goes
                // back through every check above. A false result sends no acknowledgement.
                if (!RiftPointAward.Apply(locallyAuthoritative,p.world,p.run,p.hash,p.pointEvent,p.streamBoss,p.characterEpoch,p.rewardGeneration,p.rewardSequence,p.rewardRule,p.rewardTier, () => ClientPacket(p), p.rewardRecoveryCheckpoint)) return;
                // The acknowledgement echoes the identifying reward fields so the other side can
                // match it to the award it sent.
                var done=new RiftWalkPacket{kind="pointdone",run=p.run,hash=p.hash,slot=p.slot,token=p.token,character=p.character,pointEvent=p.pointEvent,streamBoss=p.streamBoss,rewardGeneration=p.rewardGeneration,rewardSequence=p.rewardSequence,rewardRule=p.rewardRule,rewardTier=p.rewardTier};
                Request(done);
            } catch(Exception checkpointFault) { _log.LogError("Rift clear point checkpoint retained; no replay/mutation: "+checkpointFault.Message); }
            return; }
        if (p.kind == "tiergrant") {
            Player? locallyAuthoritative = Player.m_localPlayer;
            if (locallyAuthoritative == null || locallyAuthoritative.GetPlayerID() != p.character || !ServerCharacterOperations.Ready(locallyAuthoritative) && !ServerCharacterOperations.LocalCheckpointed(locallyAuthoritative)) return;
            try {
            bool initialGrant=RiftTierAward.Apply(locallyAuthoritative,p.world,p.run,p.tierEvent,p.hash,p.streamBoss,p.rank,p.characterEpoch,p.rewardGeneration,p.rewardSequence, () => ClientPacket(p), p.rewardRecoveryCheckpoint);
            // Readiness is checked again after the award, and a pending tier checkpoint also
            // suppresses the acknowledgement. "tierdone" is sent only when nothing remains
            // outstanding.
            if (!ServerCharacterOperations.Ready(locallyAuthoritative) && !ServerCharacterOperations.LocalCheckpointed(locallyAuthoritative)) return;
            if (RiftTierAward.CheckpointPending(locallyAuthoritative)) return;
            BeyondPlugin.Instance?.Runtime?.Client?.RefreshCharacter();
            Request(new RiftWalkPacket{kind="tierdone",run=p.run,hash=p.hash,character=p.character,tierEvent=p.tierEvent,streamBoss=p.streamBoss,rank=p.rank,rewardGeneration=p.rewardGeneration,rewardSequence=p.rewardSequence});
            // The unlock message waits for AfterDurable, so it appears only after the grant has
            // been persisted.
            if (initialGrant) ServerCharacterOperations.AfterDurable(() => Feedback("Rift Tier "+CharacterSave.Get(locallyAuthoritative).HighestRiftTier+" unlocked."));
            } catch(Exception checkpointFault) { _log.LogError("Rift tier checkpoint retained without replay: "+checkpointFault.Message); }
            return; }
        if (p.kind == "gate") {
            ReleaseRetained(p.slot, p.run, true);
            if (!_gates.TryGetValue(p.slot, out Gate? gate)) _gates.Add(p.slot, gate = new Gate());
            RiftPortalStyle style=PublishedPortalStyle(p);
            // If a gate slot now announces a different run, hash or portal style, its portal is
            // disposed and the retry time reset, so ClientTick builds a new one. Clearing
            // QuestReadyPresentedToken lets the ready cue play again.
            if (gate.Packet != null && (gate.Packet.run != p.run || gate.Packet.hash != p.hash || gate.PortalStyle != style)) {
                gate.Portal?.Dispose(); gate.Portal = null; gate.PortalRetryAt = 0;
                gate.QuestReadyPresentedToken = "";
            }
            gate.PortalStyle=style;
            // ClientTick treats the gate as open while Now < Expires. For example, remaining 30
            // received at Now 100 keeps it open until 130.
            gate.Packet = p; gate.Expires = Now + p.remaining; return; }
        if (p.kind == "closed") {
            ReleaseRetained(p.slot, p.run, false);
            // Setting Expires to 0 closes the gate on the next ClientTick, but only when the
            // stored packet belongs to the closing run.
            if (_gates.TryGetValue(p.slot, out Gate? closing) && closing.Packet.run == p.run) closing.Expires = 0;
            // A non-host already inside this run's slot is sent straight to "return". Zeroing
            // `_nextClient` makes the next throttled step run at once.
            if (!host && _run == p.run && _slot == p.slot && HasMarker) { _phase = "return"; _nextClient = 0; }
            // Without a marker, the client is released unless it is physically inside or in one of
            // the hub travel phases, which finish on their own.
            if ((_run == p.run || _openerRun == p.run) && !HasMarker) { _status = p.text; if (!Inside && _phase is not ("hubrequest" or "hub" or "hubreturn" or "hubcancel")) ReleaseClient(false); }
            return; }
        if (p.kind == "retired") {
            ReleaseRetained(p.slot, p.run, false);
            if (!host && _run == p.run && _slot == p.slot && HasMarker) { _phase = "return"; _nextClient = 0; }
            if ((_run == p.run && Matches(p) || _openerRun == p.run && _openerToken == p.token) && !HasMarker && !Inside) ReleaseClient(false);
            return; }
        if (p.kind == "plan") {
            // Plans are rejected when the quest flag disagrees with the embedded plan, a quest
            // preview claims to be paid or endless, the character differs, or any identifier has
            // the wrong length.
            if (p.plan == null || p.questPreview != p.plan.questPreview || p.questPreview > 0 && (p.paid || p.endless) || Player.m_localPlayer?.GetPlayerID() != p.character || p.token.Length != 32 || p.run.Length != 32 || p.hash.Length != 64) return;
            bool expected = _phase == "opening" && _openerRun == p.run && _openerToken == p.token && _openerSlot == p.slot;
            // A plan is accepted only for the expected opener, from an empty phase, or as a repeat
            // for the same run, token and slot already being handled.
            if (HasMarker || !expected && _phase.Length > 0 && (_run != p.run || _token != p.token || _slot != p.slot)) return;
            // If the scene for this run already exists, the plan is not rebuilt. "ready" is only
            // re-sent once both the scene and the quest portal art are ready.
            if (_localScene != null && Matches(p)) { if (LocalReady && QuestPortalArtReady) Request(Local("ready")); return; }
            // A duplicate plan for the pending run and token neither replaces the stored packet
            // nor extends its deadline.
            if (_pendingPlan?.run == p.run && _pendingPlan.token == p.token) return;
            _questRecoveryVisit = p.questPreview > 0 && p.questRecovery;
            _pendingPlan = p; _pendingPlanDeadline = Now + p.remaining; return; }
        // Every kind below applies only to packets matching the current run, and each one
        // refreshes `_apiPacketAt`.
        if (!Matches(p)) return;
        _apiPacketAt = Now;
        if (TraderClientPacket(p)) return;
        if (p.kind == "play") { PlayState = p.riftState; return; }
        if (p.kind == "travel") {
            // Travel waits for the local scene to be ready and is ignored while already
            // travelling, inside or returning.
            if (!LocalReady || _phase is "return" or "inside" || _phase == "travel") return;
            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead() || player.IsTeleporting()) return;
            TrialClient? tabletClient = BeyondPlugin.Instance?.Runtime?.Client;
            // Origin counts as tablet-origin only when the admission plan has an Empowered request
            // whose content hash and bound run both match this packet.
            bool tabletOrigin=_admissionPlan?.Request.Empowered is { } tabletProtection && _admissionPlan.ContentHash==p.hash && tabletProtection.Binding.Run==p.run;
            bool hubTravelReady = tabletOrigin
                ? tabletClient?.TryTabletHubTravel(p.origin, out _) ?? false
                : tabletClient?.HubCanLaunch ?? false;
            // Indoors, travel continues only if the relevant hub launch check passes or
            // HubRiftRetry returns true.
            if (!Outdoor(player.transform.position) && !hubTravelReady) {
                if (tabletClient?.HubRiftRetry(p.run, p.origin) != true) return;
            }
            // When the character operation is deferred, the same packet replays through this
            // handler later.
            if (ServerCharacterOperations.Defer(player, "rift-travel", () => ClientPacket(p))) return;
            BeyondPlugin.Instance?.Runtime?.Client?.PrepareHubRiftMarker(p.run, p.origin);
            // The visit marker is written before the phase changes, so HasMarker already holds
            // when "travel" begins.
            RiftVisitMarker.Begin(player, p.run, p.slot, p.origin, p.yaw, _admissionPlan?.Request.QuestPreview ?? 0);
            if (host) {
                _phase = "travel"; _clientDeadline = Now + 45; _nextClient = 0;
                BeyondPlugin.Instance?.Runtime?.Client?.CloseForRealm();
                if (p.questPreview > 0) QuestPreviewView.Close();
            } else ServerCharacterOperations.AfterDurable(() => {
                if (player != Player.m_localPlayer || !Matches(p) || _phase is "return" or "hubreturn" or "hubcancel") return;
                _phase = "travel"; _clientDeadline = Now + 45; _nextClient = 0;
                BeyondPlugin.Instance?.Runtime?.Client?.CloseForRealm();
                if (p.questPreview > 0) QuestPreviewView.Close();
                    });
            return; }
        // "entered" is honoured only from "travel". In any other phase it is ignored.
        if (p.kind == "entered" && _phase == "travel") { _phase = "inside"; return; }
        if (p.kind == "return") {
            if (HasMarker) { _phase = "return"; _nextClient = 0; return; }
            // If a hub retry is still possible, the server is told the travel was aborted and the
            // phase becomes "hubcancel" instead of a normal return.
            if (BeyondPlugin.Instance?.Runtime?.Client?.HubRiftRetry(p.run, p.origin) == true) { Request(Local("travelabort")); _phase = "hubcancel"; return; }
            Player player = Player.m_localPlayer;
            // Without a marker, the return is confirmed only when the player stands outdoors
            // within 10 units of the origin. Otherwise nothing happens and a later packet must
            // retry.
            if (player != null && Outdoor(player.transform.position) &&
                Vector3.Distance(player.transform.position, p.origin) < 10f) {
                Request(Local("returned"));
                ReleaseClient(false);
            }
        }
    }

    /// <summary>
    /// `started` is the frame start passed to HasBudget, which bounds how much scene stepping one
    /// call may do.
    /// </summary>
    private void StepClient(long started) {
        StepEndlessClient(started);
        if (_pendingPlan != null) {
            // Past the pending deadline, the host is told to cancel and the client is released,
            // with a timeout message that depends on the quest flag.
            if (Now >= _pendingPlanDeadline) { RiftWalkPacket expired = _pendingPlan; _status = expired.questPreview > 0 ? L.Wire("Quest local preparation timed out before its scenery was ready.") : L.Wire("Rift local preparation deadline passed before its creature sources were ready."); Request(new RiftWalkPacket { kind="cancel", slot=expired.slot, run=expired.run, token=expired.token, hash=expired.hash }); ReleaseClient(false); return; }
            // Paid Rifts and quest preview 1 wait here, call after call, until the creature
            // sources are ready. The plan stays pending meanwhile.
            if ((_pendingPlan.paid || _pendingPlan.questPreview == 1) && !RiftCreatures.Ready) { _status = _pendingPlan.questPreview == 1 ? L.Wire("Preparing the mine's enemies: {0}", RiftCreatures.Status) : L.Wire("Preparing Rift creatures: {0}", RiftCreatures.Status); return; }
            if (_pendingPlan.questPreview > 0 && !RiftCreatures.PrepareQuestStep()) { _status = L.Wire("Preparing the mine's goblin weapons and voices…"); return; }
            // A missing XP bridge cannot be waited out, so this cancels at once instead of
            // returning to retry.
            if ((_pendingPlan.paid || _pendingPlan.questPreview == 1) && !RiftXpBridge.Ready) { RiftWalkPacket unavailable = _pendingPlan; _status = RiftXpBridge.UnavailableReason; Request(new RiftWalkPacket { kind="cancel", slot=unavailable.slot, run=unavailable.run, token=unavailable.token, hash=unavailable.hash }); ReleaseClient(false); return; }
            RiftWalkPacket packet = _pendingPlan;
            // The pending plan is cleared before validation, so a rejected plan is not tried again
            // on the next call.
            _pendingPlan = null;
            // A restored plan must match the packet's hash and quest flag, and the quest
            // paid/endless rule again. On rejection only a cancel is sent and the client is not
            // released.
            if (!RiftWalkContent.TryRestore(packet.plan, out RiftPlan plan, out string failure) || plan == null || plan.ContentHash != packet.hash || plan.Request.QuestPreview != packet.questPreview || plan.Request.QuestPreview > 0 && (packet.paid || packet.endless)) {
                _status = packet.questPreview > 0 ? L.Wire("Rejected quest plan: {0}", failure) : L.Wire("Rejected Rift plan: {0}", failure); Request(new RiftWalkPacket { kind="cancel", slot=packet.slot, run=packet.run, token=packet.token, hash=packet.hash }); return;
            }
            if (plan.Request.CombatRule > 0 && !RiftCombatModifiers.Ready) { _status = L.Wire("Rift combat modifiers are unavailable: {0}", RiftCombatModifiers.FailureReason); Request(new RiftWalkPacket { kind="cancel", slot=packet.slot, run=packet.run, token=packet.token, hash=packet.hash }); return; }
            if (plan.Request.Empowered != null && !EmpoweredTabletCombat.Ready) { _status = L.Wire(EmpoweredTabletCombat.Failure); Request(new RiftWalkPacket { kind="cancel", slot=packet.slot, run=packet.run, token=packet.token, hash=packet.hash }); return; }
            if (!OptionalRiftCreatures.Supports(plan.Request.OptionalRoster)) {
                _status = L.Wire("Match the host's optional creature mods and settings before entering this Rift.");
                Request(new RiftWalkPacket { kind="cancel", slot=packet.slot, run=packet.run, token=packet.token, hash=packet.hash });
                return;
            }
            _admissionPlan = plan;
            // From here the plan is admitted and its run identity becomes the client's current
            // run.
            _run = packet.run; _token = packet.token; _hash = packet.hash; _slot = packet.slot; _participant = packet.participant;
            _questRecoveryVisit = packet.questPreview > 0 && packet.questRecovery;
            RememberPaymentPlan(packet); _paidLocal = packet.paid; PlayState = null;
            if (_paidLocal && !plan.IsEndless) {
                RiftCreatures.Register();
                // The loot-plan cache is capped at MaximumTabletChestItems. For a new run it
                // evicts the first cached run that has no retained scene. If every cached run
                // still has a retained scene, it throws instead of evicting a live one.
                if (_lootPlans.Count >= MaximumTabletChestItems && !_lootPlans.ContainsKey(_run)) {
                    string? evictable = null;
                    foreach (KeyValuePair<string,(RiftPlan,RiftEncounterPlan)> pair in _lootPlans) {
                        bool live=false;
                        foreach ((string Run,int,RiftNativeScene) retained in _retainedScenes)
                            if (retained.Run==pair.Key) { live=true; break; }
                        if (!live) { evictable=pair.Key; break; }
                    }
                    if (evictable == null) throw new InvalidOperationException("Rift loot-plan support cache remains occupied; retry after the other visits finish.");
                    _lootPlans.Remove(evictable);
                }
                _lootPlans[_run] = (plan, RiftEncounterSelector.Generate(plan));
            }
            // The preparation deadline carries over from the pending plan, so admission does not
            // grant extra time.
            _phase = "preparing"; _clientDeadline = _pendingPlanDeadline; _pendingPlanDeadline = 0; _nextClient = 0;
            if (plan.IsEndless) InitializeEndlessClient(plan, packet);
            else if (ZNet.instance.IsServer() && _sessions.TryGetValue(_slot, out Session? retainedSession) && retainedSession.Run == _run && retainedSession.Plan?.ContentHash == _hash) { _localScene = retainedSession.Scene; _ownsLocalScene = false; }
            else { _localScene = new RiftNativeScene(plan, false, SceneOrigin(_slot, plan)); _ownsLocalScene = true; }
            _localScene?.BindAquaticRun(_run, null);
        }
        // Outside "preparing", the only work is finishing quest portal art once the local scene is
        // ready.
        if (_phase != "preparing" || _localScene == null) {
            if (LocalReady && _admissionPlan?.Request.QuestPreview > 0) PrepareQuestPortalArt();
            return;
        }
        // At most 64 scene steps run per call, and fewer if the frame budget runs out first.
        // Endless runs are stepped elsewhere.
        if (_endlessLocal == null) for (int stepped = 0; stepped < 64 && !_localScene.Ready && !_localScene.Failed && HasBudget(started); stepped++) _localScene.Step();
        // Scene failure cancels the admission on the host and releases the client.
        if (_endlessLocal?.Failed == true || _endlessLocal == null && _localScene.Failed) { _status = _admissionPlan?.Request.QuestPreview > 0 ? L.Wire("Quest client support failed.") : L.Wire("Rift client support failed."); Request(Local("cancel")); ReleaseClient(false); return; }
        if (LocalReady) {
            if (_admissionPlan?.Request.QuestPreview > 0 && !PrepareQuestPortalArt()) return;
            // Setting `_nextClient` to Now + 1 makes ClientTick resend "ready" roughly every unit
            // of Now while the phase stays "prepared".
            _phase = "prepared"; Request(Local("ready")); _nextClient = Now + 1; _status = _admissionPlan?.Request.QuestPreview > 0 ? L.Wire("Quest scenery is ready; close the console to open the entrance, then use E.") : L.Wire("Rift geometry ready; close the console to open the entrance, then use E or beyond_rift_enter.");
        }
    }

    private void ClientTick() {
        ThemeNoticeTick();
        Player player = Player.m_localPlayer;
        TickQuestRecoveryEntry();
        // Quest gates need portal art before a portal is built. A missing portal is rebuilt only
        // after PortalRetryAt, which CreateClientPortal updates by reference. The entry callback
        // captures copies of the slot and quest flag. The ready cue plays once per token, when the
        // prepared gate fully matches the admitted run.
        foreach (Gate gate in _gates.Values) { bool open = Now < gate.Expires; bool gateQuest = gate.Packet.questPreview > 0; bool artReady = !gateQuest || !open || PrepareQuestPortalArt(); if (open && artReady && gate.Portal == null && Now >= gate.PortalRetryAt) { int slot = gate.Packet.slot; bool enterQuest = gateQuest; gate.Portal = CreateClientPortal(gate.Packet.origin, gate.Packet.yaw, gateQuest ? "Enter quest preview" : "Enter Astral Rift", () => Feedback(Enter(slot, !enterQuest)), gate.PortalStyle, ref gate.PortalRetryAt); } gate.Portal?.SetVisible(open); if (open && gate.Portal?.PresentationReady == true && _token.Length == 32 && gate.QuestReadyPresentedToken != _token && gate.Packet.questPreview > 0 && _phase == "prepared" && LocalReady && QuestPortalArtReady && gate.Packet.run == _run && gate.Packet.hash == _hash && gate.Packet.slot == _slot && _admissionPlan?.Request.QuestPreview == gate.Packet.questPreview) { gate.QuestReadyPresentedToken=_token; QuestPreviewView.Close(); _hudNext=0; _questReadySound.Play(); } }
        // Gates are processed even when there is no local player. Everything after this needs one.
        if (player == null) return;
        // Quest arrival is recorded once per token: when the player stands inside the ready scene
        // alive and not teleporting, with a marker for this run.
        if (_phase == "inside" && CurrentQuestPreview > 0 && _questArrivalToken != _token &&
            _token.Length == 32 && !player.IsDead() && !player.IsTeleporting() &&
            LocalReady && LocalContains(player.transform.position) &&
            ReadMarker() is { } arrivalMarker && arrivalMarker.Run == _run) {
            _questArrivalToken=_token; RememberQuestVictoryAdmission(player); QuestPreviewService.SceneVisited(CurrentQuestPreview);
        }
        QuestVictoryTick(player);
        QuestInteractionsTick();
        TraderClientTick(player);
        EndlessClientTick(player);
        BloodmistClientTick(player);
        ShrinesClientTick(player);
        // Retained scenes are disposed once no player is inside them. Iterating backwards keeps
        // RemoveAt from skipping entries.
        for (int retained = _retainedScenes.Count - 1; retained >= 0; --retained) {
            bool occupied = false;
            foreach (Player other in Player.GetAllPlayers())
                if (other != null && _retainedScenes[retained].Scene.ContainsPosition(other.transform.position)) { occupied = true; break; }
            if (!occupied) { _retainedScenes[retained].Scene.Dispose(); _retainedScenes.RemoveAt(retained); }
        }
        for (int retained = _retainedStreams.Count - 1; retained >= 0; --retained)
            if (!StreamOccupied(_retainedStreams[retained].Scene)) { _retainedStreams[retained].Scene.Dispose(); _retainedStreams.RemoveAt(retained); }
        // For endless runs, the exit follows room 0 only while it is ready and not retiring.
        // Otherwise the exit portal is disposed.
        RiftNativeScene? exitScene=_endlessLocal==null
            ? _localScene
            : _endlessLocal.RoomReady(0) && !_endlessLocal.RoomRetiring(0)
                ? _endlessLocal.RoomScene(0) : null;
        if (_endlessLocal != null && exitScene == null) { _exitPortal?.Dispose(); _exitPortal = null; }
        bool questGate=CurrentQuestPreview>0;
        // The exit portal sits at room-local (0, 0.15, -10), turned 180 degrees from the room. It
        // captures the run and token at creation, so a later run cannot reuse its callback.
        if (HasMarker && Inside && exitScene?.Ready == true && (!questGate || PrepareQuestPortalArt()) && _exitPortal == null && Now >= _exitPortalRetryAt) { string exitRun = _run, exitToken = _token; _exitPortal = CreateClientPortal(exitScene.RoomPoint(0, new Vector3(0, .15f, -10)), exitScene.RoomRotation(0).eulerAngles.y + 180f, questGate ? "Return from quest" : "Escape Astral Rift · no reentry", () => Feedback(UseEntryEscape(exitRun, exitToken)), questGate ? RiftPortalStyle.QuestMine : EmpoweredPortalStyle(_admissionPlan?.Request.Empowered), ref _exitPortalRetryAt); }
        _exitPortal?.SetVisible(exitScene?.Ready == true && Inside && (HasMarker || HubMarkerMatches()));
        // Walking lights get a null position whenever the player is not inside.
        Vector3? lightPlayer = Inside ? player.transform.position : null;
        if (ZNet.instance.IsServer()) { foreach (Session session in _sessions.Values) {
            if (session.Endless?.Stream != null) session.Endless.Stream.WalkingLights(lightPlayer);
            else session.Scene?.WalkingLights(lightPlayer); } }
        else if (_endlessLocal != null) _endlessLocal.WalkingLights(lightPlayer);
        else _localScene?.WalkingLights(lightPlayer);
        // An opening timeout only releases the client. A preparing timeout below also sends
        // "cancel" to the host.
        if (_phase == "opening" && Now >= _clientDeadline) { _status = CurrentQuestPreview > 0 ? L.Wire("The quest opening request timed out. Return evidence has been retained; check the host before retrying.") : L.Wire("The Rift opening request timed out. Return evidence has been retained; check the host before retrying."); ReleaseClient(false); return; }
        if (_phase == "preparing" && Now >= _clientDeadline) { _status = CurrentQuestPreview > 0 ? L.Wire("Quest client preparation timed out before admission; no travel occurred.") : L.Wire("Rift client preparation deadline passed before admission; no charge or travel occurred."); Request(Local("cancel")); ReleaseClient(false); return; }
        // Everything below runs at most once per unit of Now.
        if (Now < _nextClient) return;
        _nextClient = Now + 1;
        if (_phase == "prepared" && QuestPortalArtReady) Request(Local("ready"));
        if (_phase == "inside" && !Inside) _phase = "return";
        // Travel handling stops unless this client has local authority or the character is Ready.
        if (!ServerCharacterOperations.LocalAuthority(player) && !ServerCharacterOperations.Ready(player)) return;
        if (_phase == "travel") {
            // After the 45-unit travel deadline, the client gives up, switches to "return" and
            // requests exit.
            if (Now > _clientDeadline) { _phase = "return"; Request(Local("exit")); return; }
            if (!player.IsDead() && !player.IsTeleporting() && LocalReady) {
                Vector3 entry = LocalEntry(_participant);
                // Arrival is reported within 10 units of the participant's entry point. Otherwise
                // the player is teleported there, and this repeats each throttled step until
                // arrival.
                if (LocalContains(player.transform.position) && Vector3.Distance(player.transform.position, entry) < 10f) Request(Local("arrived"));
                else Teleport(player, entry, 0, false);
            }
        }
    }

    }
}
