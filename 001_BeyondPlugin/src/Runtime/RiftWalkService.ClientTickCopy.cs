/*
 * Runs the client side of Rift and quest-preview visits. ClientPacket sorts server packets by kind
 * and updates shared fields such as _phase, _run, _token, _slot, _pendingPlan and the _gates map.
 * StepClient turns a stored pending plan into an admitted plan and a local scene, stepping its
 * construction within a time budget until it is ready. ClientTick shows entrance and exit portals,
 * disposes retained scenes that no player occupies, enforces the opening and preparation
 * deadlines, and drives the travel and return teleports from _phase. The phase usually moves
 * through opening, preparing, prepared, travel, inside and return, and ReleaseClient(false) is
 * called wherever a visit fails, times out or finishes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Beyond.Core;
using Beyond.Plugin.Integration;
using Beyond.Plugin.World;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace Beyond.Plugin.Runtime;

internal sealed partial class RiftWalkService : IDisposable
{
    private void ClientPacket(RiftWalkPacket p)
    {
        // The tablet, tablet-chest and hazard handlers are tried first, in this order; whichever
        // claims the packet ends the dispatch.
        if (TabletClientPacket(p) || TabletChestClientPacket(p) || ReceiveTabletHazards(p)) return;
        if (p.kind == "mirrorrequest")
        {
            // Mirror requests only get an answer and never reach the visit state machine below.
            ReplyQuestMirrorWeapon(p);
            return;
        }
        // The recovery flag is copied only from quest-preview packets that match the current
        // visit, before the quest handler gets a chance to consume them.
        if (p.questPreview > 0 && Matches(p)) _questRecoveryVisit = p.questRecovery;
        ApplyQuestGuardMap(p);
        // Quest-preview packets of kind point, tiergrant or play that the quest handler did not
        // consume are dropped next, so a preview never applies Rift point or tier awards or play
        // state.
        if (QuestClientPacket(p)) return;
        if (p.questPreview > 0 && p.kind is "point" or "tiergrant" or "play") return;
        // Authority is read once here and used later by the closed, retired and travel branches.
        bool authoritative =
            ServerCharacterOperations.LocalAuthority(Player.m_localPlayer);
        if (BloodmistClientPacket(p)) return;
        if (ShrineClientPacket(p)) return;
        if (EndlessClientPacket(p)) return;
        if (p.kind == "notice")
        {
            _status = p.text;
            _questJoiningRun = "";
            // A notice that arrives while still opening, with no opener run recorded, ends the
            // request before any run existed, so the local state is released.
            if (_phase == "opening" && _openerRun.Length == 0) ReleaseClient(false);
            Feedback(p.text);
            return;
        }
        if (p.kind == "opening")
        {
            // An opening is accepted only for the local character, with a 32-character run and
            // token and no active marker. The phase must be empty or one of the pre-entry phases;
            // a later phase ignores it.
            if (HasMarker || Player.m_localPlayer?.GetPlayerID() != p.character
                || p.run.Length != 32 || p.token.Length != 32
                || _phase.Length > 0 && _phase is not ("opening" or "preparing" or "prepared"))
            {
                return;
            }
            _openerRun = p.run;
            _openerToken = p.token;
            _openerSlot = p.slot;
            _requestedQuestPreview = p.questPreview;
            _questRecoveryVisit = p.questPreview > 0 && p.questRecovery;
            // A client already preparing or prepared keeps its phase; only an idle client moves to
            // opening.
            if (_phase.Length == 0) _phase = "opening";
            // ClientTick cancels the opening once Now reaches this deadline; for example, Now 100
            // gives a deadline of 710.
            _clientDeadline = Now + 610;
            return;
        }
        if (p.kind == "point")
        {
            Player localPlayer = Player.m_localPlayer;
            // Points are applied only for the local character, with a 32-character run and a
            // 64-character hash, and only while that character is ready or locally checkpointed.
            if (localPlayer == null || localPlayer.GetPlayerID() != p.character
                || p.run.Length != 32 || p.hash.Length != 64
                || (!ServerCharacterOperations.Ready(localPlayer)
                    && !ServerCharacterOperations.LocalCheckpointed(localPlayer))) return;
            try
            {
                // Apply gets a callback that runs this same packet through ClientPacket again.
                // When Apply returns false, no pointdone acknowledgement is sent.
                if (!RiftPointAward.Apply(localPlayer, p.world, p.run, p.hash,
                    p.pointEvent, p.streamBoss, p.characterEpoch,
                    p.rewardGeneration, p.rewardSequence, p.rewardRule,
                    p.rewardTier, () => ClientPacket(p))) return;
                // The acknowledgement echoes every identifier of the award, so the server can
                // match it to the event it granted.
                RiftWalkPacket done = new()
                {
                    kind = "pointdone", run = p.run, hash = p.hash, slot = p.slot,
                    token = p.token, character = p.character,
                    pointEvent = p.pointEvent,
                    streamBoss = p.streamBoss,
                    rewardGeneration = p.rewardGeneration,
                    rewardSequence = p.rewardSequence,
                    rewardRule = p.rewardRule,
                    rewardTier = p.rewardTier
                };
                Request(done);
            }
            catch (Exception error)
            {
                // A failure is logged and not rethrown. No pointdone is sent, so the award stays
                // unacknowledged.
                _log.LogError(
                    "Rift clear point checkpoint retained; no replay/mutation: " +
                    error.Message);
            }
            return;
        }
        if (p.kind == "tiergrant")
        {
            Player player = Player.m_localPlayer;
            if (player == null || player.GetPlayerID() != p.character
                || !ServerCharacterOperations.Ready(player)
                    && !ServerCharacterOperations.LocalCheckpointed(player)) return;
            try
            {
                // announce comes from Apply and is used only after the acknowledgement is
                // requested.
                bool announce = RiftTierAward.Apply(player, p.world, p.run,
                    p.tierEvent, p.hash, p.streamBoss, p.rank,
                    p.characterEpoch, p.rewardGeneration, p.rewardSequence,
                    () => ClientPacket(p));
                // Readiness is checked again after Apply, and a pending tier checkpoint holds back
                // tierdone. The grant is acknowledged only when nothing is left waiting.
                if ((!ServerCharacterOperations.Ready(player)
                        && !ServerCharacterOperations.LocalCheckpointed(player))
                    || RiftTierAward.CheckpointPending(player)) return;
                BeyondPlugin.Instance?.Runtime?.Client?.RefreshCharacter();
                Request(new RiftWalkPacket
                {
                    kind = "tierdone", run = p.run, hash = p.hash,
                    character = p.character, tierEvent = p.tierEvent,
                    streamBoss = p.streamBoss, rank = p.rank,
                    rewardGeneration = p.rewardGeneration,
                    rewardSequence = p.rewardSequence
                });
                // The unlock message waits for AfterDurable and reads HighestRiftTier when it
                // runs, not when the packet arrived.
                if (announce)
                    ServerCharacterOperations.AfterDurable(() => Feedback("Rift Tier " +
                        CharacterSave.Get(player).HighestRiftTier + " unlocked."));
            }
            catch (Exception error)
            {
                _log.LogError(
                    "Rift tier checkpoint retained without replay: " + error.Message);
            }
            return;
        }
        if (p.kind == "gate")
        {
            ReleaseRetained(p.slot, p.run, true);
            // Each slot keeps one Gate. It is created on the first gate packet for that slot and
            // reused after that.
            if (!_gates.TryGetValue(p.slot, out Gate gate)) _gates.Add(p.slot, gate = new Gate());
            RiftPortalStyle nextStyle = PublishedPortalStyle(p);
            // A changed expedition must not wear the previous shape until an
            // unrelated scene/configuration change happens to rebuild the ring.
            if (gate.Packet != null && (gate.Packet.run != p.run || gate.Packet.hash != p.hash
                || gate.PortalStyle != nextStyle))
            {
                // Disposing the portal makes ClientTick build a new one. A zero retry time allows
                // that on the next tick, and clearing the presented token lets the quest-ready
                // step fire again.
                gate.Portal?.Dispose();
                gate.Portal = null;
                gate.PortalRetryAt = 0;
                gate.QuestReadyPresentedToken = "";
            }
            gate.PortalStyle = nextStyle;
            gate.Packet = p;
            // ClientTick shows the portal while Now < Expires; for example, Now 50 with remaining
            // 30 keeps it visible until 80.
            gate.Expires = Now + p.remaining;
            return;
        }
        if (p.kind == "closed")
        {
            ReleaseRetained(p.slot, p.run, false);
            // Expiring the gate hides its portal on the next tick but keeps the Gate in the map.
            // Packet is set whenever a Gate exists, because both happen in the gate branch.
            if (_gates.TryGetValue(p.slot, out Gate gate) && gate.Packet.run == p.run)
                gate.Expires = 0;
            // A client without authority, marked inside this run and slot, switches to return. A
            // zero _nextClient lets ClientTick act on the next tick.
            if (!authoritative && _run == p.run && _slot == p.slot && HasMarker)
            {
                _phase = "return";
                _nextClient = 0;
            }
            if (_run == p.run || _openerRun == p.run)
            {
                if (!HasMarker)
                {
                    // Normal declared-window closure must not destroy a committed
                    // hidden terminal. Only pristine pre-entry state resets.
                    _status = p.text;
                    // Hub phases are excluded, so a window closure does not abandon a hub travel
                    // in progress.
                    if (!Inside && _phase is not ("hubrequest" or "hub" or "hubreturn" or "hubcancel"))
                        ReleaseClient(false);
                }
            }
            return;
        }
        if (p.kind == "retired")
        {
            ReleaseRetained(p.slot, p.run, false);
            if (!authoritative && _run == p.run && _slot == p.slot && HasMarker)
            {
                _phase = "return";
                _nextClient = 0;
            }
            // Unlike closed, retired requires the visit or the opener token to match before the
            // client is released.
            if ((_run == p.run && Matches(p))
                || (_openerRun == p.run && _openerToken == p.token))
                if (!HasMarker && !Inside) ReleaseClient(false);
            return;
        }
        if (p.kind == "plan")
        {
            // A plan is rejected when it is missing, when its preview differs from the packet,
            // when a quest preview is paid or endless, when it is for another character, or when
            // the token, run or hash lengths are wrong.
            if (p.plan == null || p.questPreview != p.plan.questPreview
                || p.questPreview > 0 && (p.paid || p.endless)
                || Player.m_localPlayer?.GetPlayerID() != p.character || p.token.Length != 32
                || p.run.Length != 32 || p.hash.Length != 64) return;
            // ownedOpener means this plan answers the client's own outstanding opening request.
            bool ownedOpener = _phase == "opening" && _openerRun == p.run
                               && _openerToken == p.token && _openerSlot == p.slot;
            // Otherwise a client that is already busy accepts a plan only for its current run,
            // token and slot.
            if (HasMarker || !ownedOpener && _phase.Length > 0 &&
                (_run != p.run || _token != p.token || _slot != p.slot)) return;
            // When the scene for this visit already exists, a repeated plan only resends ready,
            // and only once the scene and the quest art are both ready.
            if (_localScene != null && Matches(p))
            {
                if (LocalReady && QuestPortalArtReady) Request(Local("ready"));
                return;
            }
            // A duplicate of the pending plan is ignored, so its original deadline stays in force.
            if (_pendingPlan != null && _pendingPlan.run == p.run && _pendingPlan.token == p.token) return;
            _questRecoveryVisit = p.questPreview > 0 && p.questRecovery;
            _pendingPlan = p;
            // StepClient checks this deadline and later copies it into _clientDeadline, so the
            // whole preparation shares one time limit.
            _pendingPlanDeadline = Now + p.remaining;
            return;
        }
        // Every kind below here must match the current visit, and _apiPacketAt records when the
        // last matching packet arrived.
        if (!Matches(p)) return;
        _apiPacketAt = Now;
        if (TraderClientPacket(p)) return;
        if (p.kind == "play")
        {
            PlayState = p.riftState;
            return;
        }
        if (p.kind == "travel")
        {
            // Travel is ignored until the local scene is ready, and while the client is already
            // travelling, inside or returning.
            if (!LocalReady || _phase is "travel" or "return" or "inside") return;
            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead() || player.IsTeleporting()) return;
            TrialClient client = BeyondPlugin.Instance?.Runtime?.Client;
            EmpoweredRiftSnapshot tablet = _admissionPlan?.Request.Empowered;
            // Tablet travel applies only when the admission plan carries an empowered snapshot
            // bound to this run and hash.
            bool tabletTravel = tablet != null && _admissionPlan.ContentHash == p.hash
                                && tablet.Binding.Run == p.run;
            bool launch = tabletTravel
                ? client?.TryTabletHubTravel(p.origin, out _) ?? false
                : client?.HubCanLaunch ?? false;
            // The server owns final eligibility. Deferring here would park First
            // Entry through the server's five-second deadline and release it as
            // Ready only a moment later, which reads as “nothing happened.”
            if (!Outdoor(player.transform.position) && !launch
                && client?.HubRiftRetry(p.run, p.origin) != true)
                return;
            // Never let a timed-out interactable overlay consume a still-live
            // grant. A genuinely foreign Hub still fails server admission later.
            if (ServerCharacterOperations.Defer(player, "rift-travel", () => ClientPacket(p)))
                return;
            // The hub marker is prepared before the visit marker starts, using the same run and
            // origin.
            BeyondPlugin.Instance?.Runtime?.Client?.PrepareHubRiftMarker(p.run, p.origin);
            RiftVisitMarker.Begin(player, p.run, p.slot, p.origin, p.yaw,
                _admissionPlan?.Request.QuestPreview ?? 0);
            // An authoritative client enters travel at once. Otherwise the change waits for
            // AfterDurable, which first checks that the player, the visit and a non-returning
            // phase still hold.
            if (authoritative)
            {
                _phase = "travel";
                // If this travel deadline passes, ClientTick requests exit and switches to return.
                _clientDeadline = Now + 45;
                _nextClient = 0;
                BeyondPlugin.Instance?.Runtime?.Client?.CloseForRealm();
                if (p.questPreview > 0) QuestPreviewView.Close();
            }
            else ServerCharacterOperations.AfterDurable(() =>
            {
                if (player != Player.m_localPlayer || !Matches(p) || _phase is
                    "return" or "hubreturn" or "hubcancel")
                    return;
                _phase = "travel";
                _clientDeadline = Now + 45;
                _nextClient = 0;
                BeyondPlugin.Instance?.Runtime?.Client?.CloseForRealm();
                if (p.questPreview > 0) QuestPreviewView.Close();
            });
            return;
        }
        // entered counts only while travelling; any other phase ignores it.
        if (p.kind == "entered" && _phase == "travel")
        {
            _phase = "inside";
            return;
        }
        if (p.kind == "return")
        {
            // With a marker present, ClientTick carries out the return teleport on its next tick.
            if (HasMarker)
            {
                _phase = "return";
                _nextClient = 0;
                return;
            }
            // When a hub retry applies, the travel is aborted on the server and the client moves
            // to hubcancel.
            if (BeyondPlugin.Instance?.Runtime?.Client?.HubRiftRetry(p.run, p.origin) == true)
            {
                Request(Local("travelabort"));
                _phase = "hubcancel";
                return;
            }
            Player player = Player.m_localPlayer;
            // A player already outdoors and less than 10 units from the origin has effectively
            // returned; 9.5 qualifies, 10 does not.
            if (player is not null && Outdoor(player.transform.position) &&
                Vector3.Distance(player.transform.position, p.origin) < 10)
            {
                Request(Local("returned"));
                ReleaseClient(false);
            }
        }
    }

    /// <summary>
    /// Moves a pending plan through its readiness gates in order: deadline, creatures, quest steps,
    /// XP bridge, then plan validation. After that it steps the local scene build until it is ready
    /// or has failed.
    /// </summary>
    private void StepClient(long started)
    {
        StepEndlessClient(started);
        if (_pendingPlan != null)
        {
            // When the deadline passes before the gates clear, the server is told to cancel and
            // the client is released.
            if (Now >= _pendingPlanDeadline)
            {
                RiftWalkPacket timedOut = _pendingPlan;
                _status = timedOut.questPreview > 0
                    ? L.Wire(
                        "Quest local preparation timed out before its scenery was ready.")
                    : L.Wire(
                        "Rift local preparation deadline passed before its creature sources were ready.");
                Request(new()
                {
                    kind = "cancel", slot = timedOut.slot, run = timedOut.run,
                    token = timedOut.token, hash = timedOut.hash
                });
                ReleaseClient(false);
                return;
            }
            // Paid visits and quest preview 1 wait for creature sources. Returning early keeps the
            // pending plan, so the deadline above still applies.
            if ((_pendingPlan.paid || _pendingPlan.questPreview == 1)
                && !RiftCreatures.Ready)
            {
                _status = _pendingPlan.questPreview == 1
                    ? L.Wire("Preparing the mine's enemies: {0}", RiftCreatures.Status)
                    : L.Wire("Preparing Rift creatures: {0}", RiftCreatures.Status);
                return;
            }
            // Quest previews also call PrepareQuestStep on every pass until it reports completion.
            if (_pendingPlan.questPreview > 0
                && !RiftCreatures.PrepareQuestStep())
            {
                _status = L.Wire(
                    "Preparing the mine's goblin weapons and voices…");
                return;
            }
            // An unavailable XP bridge is not waited for: the visit is cancelled at once.
            if ((_pendingPlan.paid || _pendingPlan.questPreview == 1)
                && !RiftXpBridge.Ready)
            {
                RiftWalkPacket cancelled = _pendingPlan;
                _status = RiftXpBridge.UnavailableReason;
                Request(new()
                {
                    kind = "cancel", slot = cancelled.slot, run = cancelled.run,
                    token = cancelled.token, hash = cancelled.hash
                });
                ReleaseClient(false);
                return;
            }

            RiftWalkPacket packet = _pendingPlan;
            // The pending plan is cleared before validation, so a rejected plan is cancelled once
            // and never retried.
            _pendingPlan = null;
            // The restored plan must match the packet's hash and preview. The preview, paid and
            // endless rule is checked again against the restored request.
            if (!RiftWalkContent.TryRestore(packet.plan, out RiftPlan plan, out string planReason)
                || plan == null || plan.ContentHash != packet.hash
                || plan.Request.QuestPreview != packet.questPreview
                || plan.Request.QuestPreview > 0 && (packet.paid || packet.endless))
            {
                _status = packet.questPreview > 0
                    ? L.Wire("Rejected quest plan: {0}", planReason)
                    : L.Wire("Rejected Rift plan: {0}", planReason);
                Request(new()
                {
                    kind = "cancel", slot = packet.slot, run = packet.run,
                    token = packet.token, hash = packet.hash
                });
                return;
            }
            // Plans with a combat rule need the modifiers; without them the visit is cancelled.
            if (plan.Request.CombatRule > 0 && !RiftCombatModifiers.Ready)
            {
                _status = L.Wire("Rift combat modifiers are unavailable: {0}",
                    RiftCombatModifiers.FailureReason);
                Request(new()
                {
                    kind = "cancel", slot = packet.slot, run = packet.run,
                    token = packet.token, hash = packet.hash
                });
                return;
            }

            // Only after every check passes does the visit take on this run, token, hash, slot and
            // participant.
            _admissionPlan = plan;
            _run = packet.run;
            _token = packet.token;
            _hash = packet.hash;
            _slot = packet.slot;
            _participant = packet.participant;
            _questRecoveryVisit = packet.questPreview > 0 && packet.questRecovery;
            RememberPaymentPlan(packet);
            _paidLocal = packet.paid;
            PlayState = null;
            // Paid, non-endless visits store the plan and its generated encounter, keyed by run.
            if (_paidLocal && !plan.IsEndless)
            {
                RiftCreatures.Register();
                // Retain every possible chest solution for the authorized visit.
                if (_lootPlans.Count >= MaximumTabletChestItems
                    && !_lootPlans.ContainsKey(_run))
                {
                    string evict = null;
                    foreach (KeyValuePair<string,
                        (Beyond.Core.RiftPlan Plan,
                         Beyond.Core.RiftEncounterPlan Encounter)> candidate in _lootPlans)
                    {
                        bool retained = false;
                        foreach ((string Run, int Slot,
                            Beyond.Plugin.World.RiftNativeScene Scene) item in
                            _retainedScenes)
                        {
                            if (item.Run == candidate.Key)
                            {
                                retained = true;
                                break;
                            }
                        }
                        if (!retained)
                        {
                            evict = candidate.Key;
                            break;
                        }
                    }
                    if (evict == null)
                    {
                        // When every cached run still has a retained scene, the exception leaves
                        // StepClient; the pending plan is already cleared.
                        throw new InvalidOperationException(
                            "Rift loot-plan support cache remains occupied; retry after the other visits finish.");
                    }
                    _lootPlans.Remove(evict);
                }
                _lootPlans[_run] = (plan,
                    Beyond.Core.RiftEncounterSelector.Generate(plan));
            }
            _phase = "preparing";
            // The preparation deadline carries over, so preparing times out at the same moment the
            // plan would have.
            _clientDeadline = _pendingPlanDeadline;
            _pendingPlanDeadline = 0;
            _nextClient = 0;
            if (plan.IsEndless) InitializeEndlessClient(plan, packet);
            else
            {
                // Reuse the host's scene when the deterministic plans match;
                // otherwise build a temporary local copy.
                if (ZNet.instance.IsServer()
                    && _sessions.TryGetValue(_slot, out Session serverSession)
                    && serverSession.Run == _run && serverSession.Plan?.ContentHash == _hash)
                {
                    // The host's own session scene is borrowed, and _ownsLocalScene records that
                    // this client does not own it.
                    _localScene = serverSession.Scene;
                    _ownsLocalScene = false;
                }
                else
                {
                    _localScene = new Beyond.Plugin.World.RiftNativeScene(plan, false,
                        SceneOrigin(_slot, plan));
                    _ownsLocalScene = true;
                }
            }
            _localScene?.BindAquaticRun(_run);
        }
        // Outside the preparing phase, only quest portal art keeps being prepared once the scene
        // is ready.
        if (_phase != "preparing" || _localScene == null)
        {
            if (LocalReady && _admissionPlan?.Request.QuestPreview > 0) PrepareQuestPortalArt();
            return;
        }
        // A non-endless scene advances at most 64 steps per call, stopping early when it is ready,
        // has failed or runs out of time budget.
        if (_endlessLocal == null)
            for (int step = 0; step < 64 && !_localScene.Ready && !_localScene.Failed && HasBudget(started); step++)
                _localScene.Step();
        // Endless visits report failure through _endlessLocal and others through _localScene;
        // either failure cancels and releases.
        if (_endlessLocal?.Failed == true
            || _endlessLocal == null && _localScene.Failed)
        {
            _status = _admissionPlan?.Request.QuestPreview > 0
                ? L.Wire("Quest client support failed.")
                : L.Wire("Rift client support failed.");
            Request(Local("cancel"));
            ReleaseClient(false);
            return;
        }
        // Once ready, the phase becomes prepared and ready is sent. ClientTick keeps resending it
        // each throttled tick while prepared.
        if (LocalReady)
        {
            if (_admissionPlan?.Request.QuestPreview > 0 && !PrepareQuestPortalArt())
                return; // a fresh preview may wait here, never embark unframed
            _phase = "prepared";
            Request(Local("ready"));
            _nextClient = Now + 1;
            _status = _admissionPlan?.Request.QuestPreview > 0
                ? L.Wire(
                    "Quest scenery is ready; close the console to open the entrance, then use E.")
                : L.Wire(
                    "Rift geometry ready; close the console to open the entrance, then use E or beyond_rift_enter.");
        }
    }

    /// <summary>
    /// Runs the per-tick client work. Gate portals and retained-scene cleanup run first, whatever
    /// the player state; phase timeouts and travel or return movement follow, throttled by
    /// _nextClient.
    /// </summary>
    private void ClientTick()
    {
        ThemeNoticeTick();
        Player player = Player.m_localPlayer;
        TickQuestRecoveryEntry();
        foreach (Gate gate in _gates.Values)
        {
            // A gate stays active until its Expires time.
            bool active = Now < gate.Expires;
            bool quest = gate.Packet.questPreview > 0;
            // A fresh preview must not materialize as an unfinished default
            // entrance for one frame. Keep it away while its complete realm is
            // retained, then create the authored mine on the next tick.
            bool questArt = !quest || !active || PrepareQuestPortalArt();
            // A portal is created only for an active gate with its art ready, no current portal
            // and an elapsed retry time. CreateClientPortal updates PortalRetryAt through the ref.
            if (active && questArt && gate.Portal == null && Now >= gate.PortalRetryAt)
            {
                // The slot and kind are copied into locals, so the entry callback keeps the values
                // from when the portal was created.
                int thematicSlot = gate.Packet.slot;
                bool enterQuest = quest;
                gate.Portal = CreateClientPortal(gate.Packet.origin, gate.Packet.yaw,
                    quest ? "Enter quest preview" : "Enter Astral Rift",
                    () => Feedback(Enter(thematicSlot, !enterQuest)),
                    gate.PortalStyle,
                    ref gate.PortalRetryAt);
            }
            // An expired gate's portal is hidden, not disposed; a later gate packet reuses or
            // replaces it.
            gate.Portal?.SetVisible(active);
            // The quest-ready step requires the portal to be presented and every field of the
            // prepared visit to match this gate's packet. The token check makes it run once per
            // visit.
            if (!active || gate.Portal?.PresentationReady != true || _token.Length != 32
                || gate.QuestReadyPresentedToken == _token
                || gate.Packet.questPreview <= 0 || _phase != "prepared" || !LocalReady
                || !QuestPortalArtReady || gate.Packet.run != _run
                || gate.Packet.hash != _hash || gate.Packet.slot != _slot
                || _admissionPlan?.Request.QuestPreview != gate.Packet.questPreview) continue;
            // The thematic ring has become the one authoritative doorway.
            // Remove the transient preparation plate exactly once, without
            // resetting its new paint or the quest scenery behind it.
            gate.QuestReadyPresentedToken = _token;
            QuestPreviewView.Close();
            _hudNext = 0;
            _questReadySound.Play();
        }
        if (player == null) return;
        // Arrival in a quest scene is recorded once per token, and only when the marker names the
        // current run.
        if (_phase == "inside" && CurrentQuestPreview > 0
            && _questArrivalToken != _token && _token.Length == 32
            && !player.IsDead() && !player.IsTeleporting() && LocalReady
            && LocalContains(player.transform.position))
        {
            RiftVisitMarker.Record marker = ReadMarker();
            if (marker != null && marker.Run == _run)
            {
                _questArrivalToken = _token;
                RememberQuestVictoryAdmission(player);
                QuestPreviewService.SceneVisited(CurrentQuestPreview);
            }
        }
        QuestVictoryTick(player);
        QuestInteractionsTick();
        TraderClientTick(player);
        EndlessClientTick(player);
        BloodmistClientTick(player);
        ShrinesClientTick(player);
        // The loop runs backwards so RemoveAt does not skip entries. A retained scene is disposed
        // once no player stands inside it.
        for (int index = _retainedScenes.Count - 1; index >= 0; index--)
        {
            bool occupied = false;
            foreach (Player existing in Player.GetAllPlayers())
            {
                if (existing != null && _retainedScenes[index].Scene.ContainsPosition(existing.transform.position))
                {
                    occupied = true;
                    break;
                }
            }
            if (!occupied)
            {
                _retainedScenes[index].Scene.Dispose();
                _retainedScenes.RemoveAt(index);
            }
        }
        // Retained streams follow the same rule, using StreamOccupied.
        for (int index = _retainedStreams.Count - 1; index >= 0; index--)
            if (!StreamOccupied(_retainedStreams[index].Scene))
            {
                _retainedStreams[index].Scene.Dispose();
                _retainedStreams.RemoveAt(index);
            }
        // The exit portal belongs to the local scene, or for endless visits to room 0, but only
        // while that room is ready and not retiring.
        Beyond.Plugin.World.RiftNativeScene retained = _endlessLocal == null
            ? _localScene : _endlessLocal.RoomReady(0) && !_endlessLocal.RoomRetiring(0)
                ? _endlessLocal.RoomScene(0) : null;
        // An endless visit with no usable room drops its exit portal, so it is rebuilt in the next
        // room.
        if (_endlessLocal != null && retained == null)
        {
            _exitPortal?.Dispose();
            _exitPortal = null;
        }
        bool questScene = CurrentQuestPreview > 0;
        // Quest art is needed only when an exit portal could actually be built.
        bool questArtForExit = !questScene || !HasMarker || !Inside || retained?.Ready != true
            || PrepareQuestPortalArt();
        // The exit sits at a fixed offset in room 0, facing opposite the room's yaw.
        if (HasMarker && Inside && retained?.Ready == true && questArtForExit
            && _exitPortal == null && Now >= _exitPortalRetryAt)
        {
            // Run and token are captured, so the escape targets the visit the portal was built
            // for.
            string exitRun = _run;
            string exitToken = _token;
            _exitPortal = CreateClientPortal(
                retained.RoomPoint(0, new Vector3(0, 0.15f, -10)),
                retained.RoomRotation(0).eulerAngles.y + 180,
                questScene ? "Return from quest" : "Escape Astral Rift · no reentry",
                () => Feedback(UseEntryEscape(exitRun, exitToken)),
                questScene ? RiftPortalStyle.QuestMine
                    : EmpoweredPortalStyle(_admissionPlan?.Request.Empowered),
                ref _exitPortalRetryAt);
        }
        // The exit shows only inside a ready scene, and only when the client has a visit marker or
        // a matching hub marker.
        _exitPortal?.SetVisible(retained?.Ready == true && Inside
                                && (HasMarker || HubMarkerMatches()));
        // A null position is passed outside the Rift.
        Vector3? walkerPosition = Inside ? player.transform.position : (Vector3?)null;
        // A server updates lights in every session it hosts, while a client updates only its own
        // endless or local scene.
        if (ZNet.instance.IsServer())
            foreach (Session session in _sessions.Values)
                if (session.Endless?.Stream != null)
                    session.Endless.Stream.WalkingLights(walkerPosition);
                else session.Scene?.WalkingLights(walkerPosition);
        else if (_endlessLocal != null) _endlessLocal.WalkingLights(walkerPosition);
        else _localScene?.WalkingLights(walkerPosition);
        // A stored marker with an empty phase puts the client back into return for that run and
        // slot.
        if (HasMarker && _phase == "")
        {
            RiftVisitMarker.Record marker = ReadMarker();
            if (marker != null)
            {
                _run = marker.Run;
                _slot = marker.Slot;
                _phase = "return";
                _nextClient = Now + 1;
            }
        }
        // The opening deadline is set from the opening packet.
        if (_phase == "opening" && Now >= _clientDeadline)
        {
            _status = CurrentQuestPreview > 0
                ? L.Wire(
                    "The quest opening request timed out. Return evidence has been retained; check the host before retrying.")
                : L.Wire(
                    "The Rift opening request timed out. Return evidence has been retained; check the host before retrying.");
            ReleaseClient(false);
            return;
        }
        // Preparation that misses its deadline is cancelled on the server before the client is
        // released.
        if (_phase == "preparing" && Now >= _clientDeadline)
        {
            _status = CurrentQuestPreview > 0
                ? L.Wire("Quest client preparation timed out before admission; no travel occurred.")
                : L.Wire(
                    "Rift client preparation deadline passed before admission; no charge or travel occurred.");
            Request(Local("cancel"));
            ReleaseClient(false);
            return;
        }
        // The rest of the tick runs at most once per unit of Now.
        if (Now < _nextClient) return;
        _nextClient = Now + 1;
        // ready is resent while prepared, in case an earlier request went unanswered.
        if (_phase == "prepared" && QuestPortalArtReady) Request(Local("ready"));
        // A player who has left the scene while marked inside is switched to return.
        if (_phase == "inside" && !Inside) _phase = "return";
        // A client that neither holds authority nor has a ready character does no travel or return
        // work.
        if (!ServerCharacterOperations.LocalAuthority(player)
            && !ServerCharacterOperations.Ready(player)) return;
        if (_phase == "travel")
        {
            if (Now > _clientDeadline)
            {
                _phase = "return";
                Request(Local("exit"));
                return;
            }
            // The player is teleported to the entry until within 10 units of it inside the scene.
            // After that, arrived is requested on each throttled tick.
            if (!player.IsDead() && !player.IsTeleporting() && LocalReady)
            {
                Vector3 entry = LocalEntry(_participant);
                if (LocalContains(player.transform.position) &&
                    Vector3.Distance(player.transform.position, entry) < 10) Request(Local("arrived"));
                else Teleport(player, entry, 0, false);
            }
        }
        if (_phase != "return" || player.IsDead() || player.IsTeleporting()) return;
        RiftVisitMarker.Record active = ReadMarker();
        // With no readable marker record, the marker reason is shown if a marker exists; otherwise
        // the client is released.
        if (active == null)
        {
            if (HasMarker) _status = _markerReason;
            else ReleaseClient(false);
            return;
        }
        // Return finishes outdoors within 10 units of the recorded origin.
        if (Outdoor(player.transform.position) && Vector3.Distance(player.transform.position, active.Origin) < 10)
        {
            // The authoritative path repairs equipment for non-quest visits, clears the marker and
            // releases the client. The status is set after release so the final message stays.
            if (ServerCharacterOperations.LocalAuthority(player))
            {
                if (active.QuestPreview == 0) BeyondEquipmentRepair.TryRepair(player, "Rift return", false);
                RiftVisitMarker.Clear(player, active.Run);
                if (_token.Length > 0) Request(Local("returned"));
                ReleaseClient(false);
                _status = active.QuestPreview > 0
                    ? L.Wire(
                        "Returned to your entry position. Quest belongings are preserved.")
                    : L.Wire(
                        "Returned to your entry position; dropped gear holds cleanup, while other loose items are cleared.");
            }
            else CompleteRiftReturn(player, active.Run);
            return;
        }
        // An invisible 20 by 20 cube is placed just below the player, once, while inside without a
        // ready scene.
        if (Inside && !LocalReady && _recoveryPad == null)
        {
            _recoveryPad = GameObject.CreatePrimitive(PrimitiveType.Cube);
            _recoveryPad.name = "Beyond temporary Rift return support";
            _recoveryPad.transform.position = player.transform.position - Vector3.up * 1.2f;
            _recoveryPad.transform.localScale = new(20, 2, 20);
            UnityEngine.Object.Destroy(_recoveryPad.GetComponent<MeshRenderer>());
        }
        // Until the return finishes, each throttled tick teleports the player to the marker's
        // origin and yaw.
        Teleport(player, active.Origin, active.Yaw, true);
    }

    /// <summary>
    /// Any empowered kind other than Corrupted or Empowered maps to the plain Tear style.
    /// </summary>
    private static RiftPortalStyle EmpoweredPortalStyle(
        EmpoweredRiftSnapshot? snapshot) => EmpoweredPortalArt.ForSnapshot(snapshot)
            switch
        {
            EmpoweredPortalKind.Corrupted => RiftPortalStyle.CorruptedEmpowered,
            EmpoweredPortalKind.Empowered => RiftPortalStyle.Empowered,
            _ => RiftPortalStyle.Tear
        };

    /// <summary>
    /// Derive only the visible style from an already validated packet. The
    /// server remains the sole authority for any admission/mutation limit.
    /// </summary>
    private static RiftPortalStyle PublishedPortalStyle(RiftWalkPacket packet)
    {
        // Quest previews always show the mine style.
        if (packet.questPreview > 0) return RiftPortalStyle.QuestMine;
        // Any failed tablet check gives the plain Tear style: missing tablet, bad digest, restore
        // failure, binding mismatch, settings digest or decode.
        if (packet.tablet == null || !RecreationCommit.Digest(packet.hash)
            || !EmpoweredRiftSnapshot.TryRestore(packet.tablet, out EmpoweredRiftSnapshot snapshot,
                out _) || snapshot.Binding.Run != packet.run
            || snapshot.Binding.World != World || snapshot.SettingsDigest == new string('0', 64)
            || !EmpoweredTabletRules.TryDecode(snapshot, out _, out _)) return RiftPortalStyle.Tear;
        return EmpoweredPortalStyle(snapshot);
    }
}
