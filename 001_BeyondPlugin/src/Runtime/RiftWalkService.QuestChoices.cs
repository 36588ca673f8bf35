/*
 * Runs the quest side of rift walking: the host keeps one quest participant per peer in
 * _questParticipants, moves objective progress forward as members interact, escape or reach the
 * trader hub, and offers recovery or dismissal of belongings retained in reset mines. Clients call
 * QuestSync, QuestClaim, QuestClaimResult and QuestResolve to send requests, and QuestEarlyPacket
 * handles them on the host. Each reply goes through SendQuestState, which bundles the progress
 * snapshot with the options from CaptureQuestRecoveryOptions. An altar claim must follow
 * questclaim, then questgrant, then questdone or questreject, with the same run, token and attempt
 * at every step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using Beyond.Plugin.Integration;
using Beyond.Plugin.World;
using UnityEngine;

namespace Beyond.Plugin.Runtime;

internal sealed partial class RiftWalkService : IDisposable
{
    /// <summary>
    /// Returns true only when the player is alive and has a travel route. Neither this service nor
    /// the runtime may have an opening or preparing in progress. A null runtime leaves no travel
    /// route, so the result is false.
    /// </summary>
    private bool QuestChoiceSafe(long peer, Vector3 position, bool alive)
    {
        if (!alive) return false;
        // Only the host's own peer is checked against the local player; remote peers skip the
        // teleport and cutscene test.
        if (peer == ZNet.GetUID() && (Player.m_localPlayer == null ||
            Player.m_localPlayer.IsTeleporting() || Player.m_localPlayer.InCutscene())) return false;
        TrialRuntime runtime = BeyondPlugin.Instance?.Runtime;
        // Travel is possible through a recorded hub launch origin, or from an outdoor position
        // where rift entry is allowed.
        bool travel = runtime?.TryHubLaunchOrigin(peer, out _) == true ||
            (Outdoor(position) && runtime?.RiftEntryAllowed(peer, out _) == true);
        return travel && !HasOpeningOrPreparing &&
            runtime?.HasOpeningOrPreparing != true;
    }

    /// <summary>
    /// Collects the retained mines this peer and character may act on. First come live sessions
    /// that are resetting, unpaid and not endless, have a ready scene and plan, hold this character
    /// outside, and can still resume. On the host's own peer it then adds older retained choices.
    /// The result is sorted by slot and cut to at most two entries.
    /// </summary>
    private QuestRetainedState[] CaptureQuestRecoveryOptions(long peer, long character)
    {
        List<QuestRetainedState> options = [];
        foreach (Session candidate in _sessions.Values)
            if (Beyond.Core.QuestPreviewPlan.ValidQuest(candidate.QuestPreview) &&
                candidate.Resetting && !candidate.Paid && candidate.Endless == null &&
                candidate.Scene?.Ready == true && candidate.Plan != null &&
                candidate.Members.TryGetValue(peer, out Member member) &&
                member.Character == character && member.Phase == "outside" &&
                (member.QuestAdmitted || member.Arrived || member.QuestRecovery) &&
                _reset?.CanResumeQuest(candidate.Run) == true)
            {
                // While the reset has no retained property recorded for this run, the option
                // counts as still checking and cannot be dismissed.
                bool checking = !_reset.HasRetainedQuestProperty(candidate.Run);
                bool empty = QuestMineEmpty(candidate);
                Beyond.Core.QuestDiscardConsent consent = candidate.QuestDiscardConsent;
                // A consent whose approver set no longer matches the current recovery characters
                // is dropped, so approvals given for a different party do not carry over.
                if (consent != null && !consent.Matches(QuestRecoveryCharacters(candidate)))
                    candidate.QuestDiscardConsent = consent = null;
                bool dismissed = consent?.Approved(character) == true;
                // The first matching case sets the reason, in this order: still checking, mine not
                // empty, no consent started, then the count of participants still to choose.
                string reason = checking ? L.Wire("Checking this mine's retained belongings.") :
                    !empty ? L.Wire("Wait for everyone to leave this mine.") :
                    consent is null ? L.Wire("Recover your belongings, or dismiss the loose drops left in this mine.") :
                        L.Wire("Waiting for {0} participant(s) to choose dismissal. Recovering cancels all pending choices.",
                            consent.Remaining);
                options.Add(new QuestRetainedState
                {
                    quest = candidate.QuestPreview,
                    slot = candidate.Slot,
                    run = candidate.Run,
                    hash = candidate.Plan.ContentHash,
                    token = member.Token,
                    checking = checking,
                    canRecover = true,
                    canDismiss = !checking && empty && !dismissed,
                    dismissed = dismissed,
                    reason = L.BoundWire(reason, 512)
                });
            }
        // Older choices are listed only for the host and only when no live session has the same
        // run. They carry quest 0 and cannot be recovered, and can be dismissed once their check
        // ends.
        if (peer == ZNet.GetUID() && _reset != null)
            foreach (RiftWalkReset.QuestPropertyChoice legacy in _reset.RetainedQuestChoices())
            {
                bool live = _sessions.Values.Any(session => session.Run == legacy.Run);
                if (live) continue;
                options.Add(new QuestRetainedState
                {
                    quest = 0,
                    slot = legacy.Slot,
                    run = legacy.Run,
                    hash = legacy.Hash,
                    token = legacy.Token,
                    legacy = true,
                    canRecover = false,
                    checking = legacy.Checking,
                    canDismiss = !legacy.Checking,
                    reason = L.Wire("This older mine cannot reopen after restart. The host may dismiss its loose drops with everyone's permission; graves and containers remain protected.")
                });
            }
        // Example: options in slots 2, 0 and 1 sort to 0, 1, 2, and the slot-2 entry is removed.
        options.Sort((a, b) => a.slot.CompareTo(b.slot));
        if (options.Count > 2) options.RemoveRange(2, options.Count - 2);
        return options.ToArray();
    }

    /// <summary>
    /// Re-sends full state to every known participant, so all clients see changed options or
    /// consent counts.
    /// </summary>
    private void PublishQuestRecoveryChoices()
    {
        foreach (KeyValuePair<long, QuestParticipant> pair in _questParticipants)
            SendQuestState(pair.Key, pair.Value);
    }

    /// <summary>
    /// The packet must name the player's current character and dismissal floor. The option is found
    /// again by rebuilding the list and matching run, slot, quest, hash and token. A client holding
    /// a stale list is therefore refused and sent fresh state.
    /// </summary>
    private void HandleQuestRecoveryChoice(long peer, RiftWalkPacket packet)
    {
        if (!PlayerFor(peer, out long character, out Vector3 position, out bool alive) ||
            packet.character != character || packet.dismissedBefore != CurrentDismissalFloor(character)) return;
        QuestRetainedState option = CaptureQuestRecoveryOptions(peer, character).FirstOrDefault(item =>
            item.run == packet.run && item.slot == packet.slot &&
            item.quest == packet.questPreview && item.hash == packet.hash && item.token == packet.token);
        if (option == null)
        {
            Notice(peer, L.Wire("This retained mine changed. Reopen the quest journal before choosing again."));
            PublishQuestRecoveryChoices();
            return;
        }
        // A check still running or an unsafe travel state only sends a notice; the choices are not
        // republished.
        if (option.checking || !QuestChoiceSafe(peer, position, alive))
        {
            Notice(peer, L.Wire("Wait for the mine check and your current travel, opening or recovery to finish."));
            return;
        }
        if (packet.kind == "questrecover")
        {
            // Older mines cannot be recovered, and the packet is ignored without a notice.
            if (!option.canRecover || option.legacy) return;
            // On success TryRecoverQuestPreview supplies the message shown; on failure a fixed
            // message is used.
            Notice(peer, TryRecoverQuestPreview(peer, packet, out string reason)
                ? reason : L.Wire("This retained mine is no longer available for recovery."));
            PublishQuestRecoveryChoices();
            return;
        }
        if (packet.kind != "questdismiss") return;
        // The option's own reason explains why dismissal is not offered.
        if (!option.canDismiss)
        {
            Notice(peer, option.reason);
            PublishQuestRecoveryChoices();
            return;
        }
        if (option.legacy)
        {
            // Only the host may dismiss an older mine, and it passes true as the second argument.
            // A false result or an exception leaves the belongings in place.
            if (peer != ZNet.GetUID()) return;
            try
            {
                if (_reset?.DismissQuestItems(option.run, true) != true)
                {
                    Notice(peer, L.Wire("This mine is occupied or its recovery changed. No loose items were dismissed."));
                    return;
                }
                Notice(peer, L.Wire("Dismissal saved. Loose drops will be cleared; graves and containers remain protected."));
            }
            catch (Exception ex)
            {
                _log.LogError("Quest loose-item dismissal checkpoint failed; native property retained: " + ex);
                Notice(peer, L.Wire("Dismissal could not be saved. The mine and its belongings remain protected."));
            }
            PublishQuestRecoveryChoices();
            return;
        }
        // The session must still sit in that slot with the same run and an empty mine; otherwise
        // the request is dropped silently.
        if (!_sessions.TryGetValue(option.slot, out Session session) ||
            session.Run != option.run || !QuestMineEmpty(session)) return;
        try
        {
            long[] approvers = QuestRecoveryCharacters(session);
            // A new consent is made when none exists or when the recovery characters changed, and
            // this clears every earlier approval.
            if (session.QuestDiscardConsent == null || !session.QuestDiscardConsent.Matches(approvers))
                session.QuestDiscardConsent = new Beyond.Core.QuestDiscardConsent(approvers);
            // When Approve returns false, nothing is sent or republished.
            if (!session.QuestDiscardConsent.Approve(character)) return;
            if (session.QuestDiscardConsent.Complete)
            {
                // If saving the dismissal fails, the consent is cleared, so every participant must
                // choose again.
                if (_reset?.DismissQuestItems(session.Run) != true)
                {
                    session.QuestDiscardConsent = null;
                    Notice(peer, L.Wire("The mine changed before dismissal could be saved. Belongings remain protected."));
                    PublishQuestRecoveryChoices();
                    return;
                }
                foreach (Member member in session.Members.Values)
                    Notice(member.Peer, L.Wire("Everyone chose dismissal. Loose drops will be cleared; graves and containers remain protected."));
                // The consent is cleared after a successful dismissal so a later reset starts
                // fresh.
                session.QuestDiscardConsent = null;
            }
            else
                Notice(peer, L.Wire("Your dismissal choice is recorded. Waiting for {0} participant(s); recovery cancels these choices.",
                    session.QuestDiscardConsent.Remaining));
        }
        catch (Exception ex)
        {
            // An exception also throws away the collected approvals.
            session.QuestDiscardConsent = null;
            _log.LogError("Quest loose-item dismissal checkpoint failed; native property retained: " + ex);
            Notice(peer, L.Wire("Dismissal could not be saved. The mine and its belongings remain protected."));
        }
        PublishQuestRecoveryChoices();
    }
    /// <summary>
    /// Returns true when it handled the member by sending a phase packet, a notice or a hub
    /// handoff, and false when the caller should use an ordinary return. The member must be
    /// eligible and not recovering. The participant must match the character, quest and run and
    /// hold every required objective.
    /// </summary>
    private bool TryQuestMissionHubReturn(Session session, Member member, Vector3 position,
        bool alive, bool blocked)
    {
        int quest = session.QuestPreview;
        if (!Beyond.Core.QuestPreviewPlan.ValidQuest(quest) || session.Paid ||
            session.Endless != null || session.Plan?.Request.QuestPreview != quest ||
            member.QuestRecovery || !member.Eligible ||
            !_questParticipants.TryGetValue(member.Peer, out QuestParticipant participant) ||
            participant.Character != member.Character || participant.Progress.Quest != quest ||
            participant.Progress.Run != session.Run || participant.Progress.Objectives !=
                Beyond.Core.QuestExpeditionProgress.Required(quest)) return false;
        // A member already in a hub phase gets that phase sent again, so repeated requests cause
        // no second handoff.
        if (member.Phase is "hub" or "hubreturn" or "hubcancel")
        {
            Send(member.Peer, Bound(session, member, member.Phase)); return true;
        }
        TrialRuntime runtime = BeyondPlugin.Instance?.Runtime;
        // An outside member whom the runtime records as arrived at the hub for this run is told
        // the handoff is done.
        if (member.Phase == "outside" && runtime?.HubArrived(member.Peer, session.Run) == true)
        {
            Send(member.Peer, Bound(session, member, "hubdone")); return true;
        }
        if (session.Closing || session.Resetting || member.Phase != "inside" || !alive ||
            RevivalService.IsDowned(session.Run, member.Character) || session.Scene?.Ready != true ||
            !HostReady(session) || !HostContains(session, position)) return false;
        var exit = Beyond.Core.QuestLandscapeLayout.For(quest).Exit;
        // The exit point is raised 0.15 and mapped through room 0. The member must be within 6
        // units of it.
        if (Vector3.Distance(position, session.Scene.RoomPoint(0,
            new Vector3(exit.X, exit.Y + 0.15f, exit.Z))) > 6f) return false;
        // Returning true here stops the caller from falling back to an ordinary Return while a
        // menu or restoration is open.
        if (blocked || participant.Progress.Claiming)
        {
            Notice(member.Peer, L.Wire("Finish the current item restoration or close other menus before returning to the traders."));
            return true;
        }
        try
        {
            // The phase moves to hub before the grant is tried. If the grant fails, phase and
            // deadline go back to inside and 0.
            member.Phase = "hub";
            member.Deadline = Now + 645;
            member.NextSend = Now + 2;
            // This default reason is what the notice shows when the runtime is null.
            string hubReason = L.Wire("The Beyond host is not ready.");
            if (runtime?.TryGrantRiftHub(member.Peer, session.Run, member.Origin, out hubReason) != true)
            {
                member.Phase = "inside";
                member.Deadline = 0;
                Notice(member.Peer, L.Wire("The trader refuge is not ready yet: {0}",
                    L.Arg(hubReason)));
                return true;
            }
            // Departure is recorded before the hub packet goes out. The catch path records it too
            // before aborting, so progress is closed either way.
            QuestDeparted(session, member);
            Send(member.Peer, Bound(session, member, "hub"));
        }
        catch (Exception ex)
        {
            _log.LogError("Quest trader handoff paused; exact visit/return evidence retained: " + ex);
            QuestDeparted(session, member);
            AbortHub(session, member, L.Wire("The trader transfer could not finish. Returning through your saved visit details."));
        }
        return true;
    }

    internal int QuestAvailable => _questJourney.next;
    /// <summary>
    /// Objectives count only for the current run; a journey from another run reports 0.
    /// </summary>
    internal int QuestObjectives => _questJourney.run == _run ? _questJourney.objectives : 0;

    /// <summary>
    /// Inside a mine the live objective text is shown; otherwise the stored status is resolved.
    /// </summary>
    internal string QuestJournalStatus => _phase == "inside" ? QuestObjectiveStatus : L.Resolve(_status);
    internal bool QuestRecoveryVisit => _questRecoveryVisit;
    /// <summary>
    /// Returns 0 when the current quest is not valid.
    /// </summary>
    internal Beyond.Core.QuestMapObjectiveStage QuestGuidanceStage
    {
        get
        {
            int quest = CurrentQuestPreview;
            if (!Beyond.Core.QuestPreviewPlan.ValidQuest(quest)) return 0;
            // Only the character who owns the journey for this run and quest counts as owner, and
            // never on a recovery visit.
            bool interactionOwner = !_questRecoveryVisit && _questJourney.run == _run &&
                _questJourney.quest == quest && _questClientCharacter != 0 &&
                _questClientCharacter == global::Player.m_localPlayer?.GetPlayerID();
            // Each scene flag counts only while the scene run equals the current run, so flags
            // left from an earlier run are ignored.
            return Beyond.Core.QuestMapObjectives.Select(quest, QuestObjectives,
                interactionOwner, _questJourney.used, _questJourney.claiming,
                _questSceneRun == _run && _questCageOpen,
                _questSceneRun == _run && _questForgeOpen,
                _questSceneRun == _run && _questMinerArrived,
                _questSceneRun == _run && _questBalrogShielded);
        }
    }
    /// <summary>
    /// Maps the guidance stage to its objective text. Any stage without an entry, including 0,
    /// falls to the last text.
    /// </summary>
    internal string QuestObjectiveStatus => QuestGuidanceStage switch
    {
        Beyond.Core.QuestMapObjectiveStage.ReachForeman =>
            L.Text("Search the foreman's remains."),
        Beyond.Core.QuestMapObjectiveStage.SurviveFirstBreach =>
            L.Text("Survive the ambush and return to the entrance portal."),
        Beyond.Core.QuestMapObjectiveStage.BreakCageGuards =>
            L.Text("Defeat the enemies guarding the captive miner."),
        Beyond.Core.QuestMapObjectiveStage.OpenCage =>
            L.Text("Open the captive's cage in the deep cave."),
        Beyond.Core.QuestMapObjectiveStage.GuideMinerOut =>
            L.Text("Join the freed miner and escort him to the entrance portal."),
        Beyond.Core.QuestMapObjectiveStage.KeepMinerSafe => _questMinerFinishing
            ? L.Text("The miner knows the way. Meet him at the entrance portal.")
            : L.Text("Escort the miner alive to the entrance portal."),
        Beyond.Core.QuestMapObjectiveStage.ReturnToElian =>
            L.Text("The miner is safe. Use the entrance portal to return to Professor Elian."),
        Beyond.Core.QuestMapObjectiveStage.ApproachBalrogBridge =>
            L.Text("Approach the bridge and defeat the Balrog."),
        Beyond.Core.QuestMapObjectiveStage.OpenForgeSeal =>
            L.Text("The seal is broken. Use the forge to restore one item."),
        Beyond.Core.QuestMapObjectiveStage.WaitForAltarSave =>
            L.Text("Wait for the altar restoration to finish saving."),
        Beyond.Core.QuestMapObjectiveStage.ReturnAfterFinalQuest =>
            L.Text("Mission complete. Use the entrance portal to return to the traders."),
        Beyond.Core.QuestMapObjectiveStage.BreakBalrogShield =>
            L.Text("Destroy every player mirror to break the Balrog's shield."),
        _ => L.Text("Return through the entrance portal. This visit cannot advance your mission.")
    };

    internal static Vector3 QuestObjectivePoint(int quest, int objective)
    {
        (float x, float z) = Beyond.Core.QuestExpeditionProgress.ObjectivePoint(quest, objective);
        // The height comes from the quest layout's floor at the objective's x and z.
        return new Vector3(x, Beyond.Core.QuestLandscapeLayout.For(quest).FloorHeight(x, z), z);
    }
    /// <summary>
    /// Any pair without an entry, such as (3, 1), yields the altar text.
    /// </summary>
    internal static string QuestObjectiveName(int quest, int objective) => (quest, objective) switch
    {
        (1, 0) => L.Text("Search the foreman's remains"),
        (1, 1) => L.Text("Survive back to the entrance portal"),
        (2, 0) => L.Text("Defeat the mine guards"),
        (2, 1) => L.Text("Free the captive miner"),
        (2, 2) => L.Text("Escort the miner to the entrance portal"),
        (3, 0) => L.Text("Defeat the Balrog"),
        _ => L.Text("Restore an item at the Altar of Rekindling")
    };
    /// <summary>
    /// Returns the peer's participant when the character matches. A different character on the same
    /// peer replaces the old entry. Before adding, it prunes entries of disconnected peers other
    /// than the host, keeping any that are mid-claim. With 64 entries left it returns null, and
    /// callers treat null as a refusal.
    /// </summary>
    private QuestParticipant QuestParticipantFor(long peer, long character)
    {
        if (_questParticipants.TryGetValue(peer, out QuestParticipant participant))
        {
            if (participant.Character == character) return participant;
            _questParticipants.Remove(peer);
        }
        List<long> stale = [];
        foreach (KeyValuePair<long, QuestParticipant> pair in _questParticipants)
            if (pair.Key != ZNet.GetUID() && ZNet.instance.GetPeer(pair.Key) == null &&
                !pair.Value.Progress.Claiming) stale.Add(pair.Key);
        foreach (long remove in stale) _questParticipants.Remove(remove);
        if (_questParticipants.Count >= 64) return null;
        participant = new QuestParticipant { Character = character };
        _questParticipants.Add(peer, participant);
        return participant;
    }

    /// <summary>
    /// A null participant (cap reached) means the quest is not allowed.
    /// </summary>
    private bool QuestAllows(long peer, long character, int quest) =>
        QuestParticipantFor(peer, character)?.Progress.Allows(quest) ?? false;

    /// <summary>
    /// Fills the given bound packet, or a new one, with character, dismissal floor, recovery
    /// options and a progress snapshot. Revision goes up by one on every send. A stored boss
    /// victory packet is sent again after each state until it is cleared.
    /// </summary>
    private void SendQuestState(long peer, QuestParticipant participant, RiftWalkPacket binding = null)
    {
        Beyond.Core.QuestExpeditionProgress progress = participant.Progress;
        RiftWalkPacket packet = binding ?? new RiftWalkPacket();
        packet.kind = "queststate";
        packet.character = participant.Character;
        packet.dismissedBefore = CurrentDismissalFloor(participant.Character);
        packet.questRetained = CaptureQuestRecoveryOptions(peer, participant.Character);
        packet.questJourney = new QuestJourneyState
        {
            next = progress.NextQuest,
            quest = progress.Quest,
            objectives = progress.Objectives,
            run = progress.Run,
            attempt = progress.ClaimAttempt,
            claiming = progress.Claiming,
            used = progress.Used,
            revision = ++participant.Revision
        };
        Send(peer, packet);
        if (participant.BossVictory != null) Send(peer, participant.BossVictory);
    }

    /// <summary>
    /// Returns true when the packet was consumed here and false to let other handlers take it.
    /// Quest packets from unknown players, or past the participant cap, are consumed without a
    /// reply.
    /// </summary>
    private bool QuestEarlyPacket(long peer, RiftWalkPacket packet)
    {
        if (packet.kind == "questvictoryack")
        {
            AcceptQuestVictoryAck(peer, packet);
            return true;
        }
        if (packet.kind is not ("questsync" or "questdone" or "questreject" or "questresolve")) return false;
        if (!PlayerFor(peer, out long character, out _, out _)) return true;
        QuestParticipant participant = QuestParticipantFor(peer, character);
        if (participant == null) return true;
        if (packet.kind == "questresolve")
        {
            // All three identifiers must be 32-digit hex GUIDs with no hyphens ("N" format).
            if (!Guid.TryParseExact(packet.questAttempt, "N", out _) ||
                !Guid.TryParseExact(packet.run, "N", out _) || !Guid.TryParseExact(packet.token, "N", out _))
                return true;
            // For the current run, token and attempt must match before the claim is resolved. For
            // any other run the request is only acknowledged.
            if (participant.Progress.Run == packet.run)
            {
                if (participant.ClaimToken != packet.token || participant.Progress.ClaimAttempt != packet.questAttempt)
                    return true;
                participant.Progress.ResolveAbandoned(packet.run, packet.questAttempt);
            }
            RiftWalkPacket acknowledgement = new()
            {
                kind = "questresolved", character = character, run = packet.run,
                token = packet.token, questAttempt = packet.questAttempt,
                dismissedBefore = CurrentDismissalFloor(character)
            };
            Send(peer, acknowledgement);
            SendQuestState(peer, participant);
            return true;
        }
        if (packet.kind != "questsync")
        {
            // A questdone or questreject must match run, token and attempt exactly, and the token
            // must be 32 characters long.
            if (participant.Progress.Run != packet.run || participant.ClaimToken != packet.token ||
                packet.token.Length != 32 || participant.Progress.ClaimAttempt != packet.questAttempt) return true;
            if (packet.kind == "questdone") participant.Progress.ConfirmClaim(packet.run, packet.questAttempt);
            else participant.Progress.RejectUnapplied(packet.run, packet.questAttempt);
        }
        SendQuestState(peer, participant);
        return true;
    }

    private void QuestArrived(Session session, Member member)
    {
        // A session without a quest preview has nothing to track. A recovering member only
        // receives the scene.
        if (session.QuestPreview == 0) return;
        if (member.QuestRecovery) { Send(member.Peer, Bound(session, member, "questscene")); return; }
        QuestParticipant participant = QuestParticipantFor(member.Peer, member.Character);
        if (participant == null) return;
        // Quest 1 needs an ambush that exists and has not failed; otherwise progress does not
        // begin.
        if (session.QuestPreview == 1 && session.Ambush is not { Failed: false }) return;
        participant.Progress.Begin(session.QuestPreview, session.Run);
        // A fighter who arrives after the shared interaction gets the same credit: objective 0
        // once the quest 1 ambush started, or objective 1 while the quest 2 miner is rescued but
        // not yet at the portal.
        if (session.QuestInteractionUsed && QuestFighter(session, member, out _) &&
            ((session.QuestPreview == 1 && session.Ambush is { Started: true, Failed: false }) ||
             (session.QuestPreview == 2 && session.Rescue is { Rescued: true, EscortArrived: false, Failed: false })))
            participant.Progress.ShareInteraction(session.QuestPreview, session.Run,
                session.QuestPreview == 1 ? 0 : 1, true, true);
        SendQuestState(member.Peer, participant, Bound(session, member, "queststate"));
    }

    private void QuestDeparted(Session session, Member member)
    {
        if (session.QuestPreview == 0 || member.QuestRecovery) return;
        QuestParticipant participant = QuestParticipantFor(member.Peer, member.Character);
        if (participant == null) return;
        // Ends progress for this run, then expires any claim the departure left open, before the
        // state is sent.
        participant.Progress.Depart(session.Run);
        participant.Progress.ExpireDepartedClaim();
        SendQuestState(member.Peer, participant);
    }

    private void QuestUse(Session session, Member member, RiftWalkPacket packet, Vector3 position, bool alive)
    {
        // Only a living, eligible, non-recovering member inside a ready host scene who is not
        // downed can interact.
        if (!alive || !member.Eligible || member.Phase != "inside" || member.QuestRecovery ||
            session.Closing || !HostReady(session) || session.QuestPreview == 0 || session.Scene == null ||
            RevivalService.IsDowned(session.Run, member.Character)) return;
        if (session.QuestPreview == 1 && session.Ambush is not { Failed: false }) return;
        // A claim always targets objective 1. Other uses take the actor index from the packet.
        int actor = packet.kind == "questclaim" ? 1 : packet.actor;
        if (actor < 0 || actor > (session.QuestPreview == 2 ? 2 : 1)) return;
        // Quest 1 accepts only actor 0, and quests 2 and 3 only actor 1. For example, quest 2 with
        // actor 2 passes the range check but fails here.
        if ((session.QuestPreview == 1 && actor != 0) ||
            (session.QuestPreview == 2 && actor != 1) ||
            (session.QuestPreview == 3 && actor != 1)) return;
        Vector3 target = session.Scene.RoomPoint(0, QuestObjectivePoint(session.QuestPreview, actor));
        // The player must stand within 4 units of the objective's room point.
        if (!HostContains(session, position) || Vector3.Distance(position, target) > 4f) return;
        QuestParticipant participant = QuestParticipantFor(member.Peer, member.Character);
        if (participant == null) return;
        if (session.QuestPreview == 1)
        {
            // In quest 1 the first fighter's use triggers the ambush once. It is marked used and
            // shared only if the ambush actually started.
            if (session.QuestInteractionUsed || !QuestFighter(session, member, out _)) return;
            session.Ambush.Trigger();
            if (!session.Ambush.Started) return;
            session.QuestInteractionUsed = true;
            ShareQuestInteraction(session, 0);
            foreach (Member party in session.Members.Values)
                if (party.Phase == "inside")
                {
                    Send(party.Peer, Bound(session, party, "questambush"));
                    Send(party.Peer, Bound(session, party, "questscene"));
                }
            return;
        }
        if (session.QuestPreview == 2)
        {
            // In quest 2 the first use frees the captive; later uses do nothing.
            if (!session.QuestInteractionUsed) ReleaseQuestCaptive(session, member, position);
            return;
        }
        if (session.QuestPreview == 3)
        {
            // In quest 3 no claim or forge use is accepted until the Balrog is defeated without
            // failure.
            if (session.Balrog is not { Defeated: true, Failed: false })
            {
                Notice(member.Peer, L.Wire("Defeat the Balrog to break the forge seal."));
                return;
            }
        }
        if (packet.kind == "questclaim")
        {
            // The member's token becomes the claim token, and QuestEarlyPacket later checks it on
            // questdone or questreject.
            if (session.QuestPreview != 3 || !participant.Progress.BeginClaim(session.Run, packet.questAttempt)) return;
            participant.ClaimToken = member.Token;
            RiftWalkPacket claim = Bound(session, member, "questgrant");
            claim.questAttempt = packet.questAttempt;
            Send(member.Peer, claim);
        }
        else
        {
            if (!session.QuestInteractionUsed)
            {
                // The first use needs at least one fighter to accept the objective; otherwise the
                // earlier objective is missing.
                if (!ShareQuestInteraction(session, actor)) { Notice(member.Peer, L.Wire("Complete this mission's earlier objective first.")); return; }
                session.QuestInteractionUsed = true;
                foreach (Member party in session.Members.Values)
                    if (party.Phase == "inside") Send(party.Peer, Bound(session, party, "questscene"));
            }
            else if (!participant.Progress.RewardReady)
            {
                Notice(member.Peer, L.Wire("Complete this mission's earlier objective first.")); return;
            }
        }
        SendQuestState(member.Peer, participant, Bound(session, member, "queststate"));
    }

    /// <summary>
    /// Credits the objective to every fighter whose participant matches the member's character.
    /// State is sent only to those whose objective count changed. Returns true if anyone accepted
    /// the credit.
    /// </summary>
    private bool ShareQuestInteraction(Session session, int objective)
    {
        bool any = false;
        foreach (Member party in session.Members.Values)
            if (QuestFighter(session, party, out _) &&
                _questParticipants.TryGetValue(party.Peer, out QuestParticipant participant) &&
                participant.Character == party.Character)
            {
                int objectives = participant.Progress.Objectives;
                if (participant.Progress.ShareInteraction(session.QuestPreview, session.Run, objective, true, true))
                {
                    any = true;
                    if (objectives != participant.Progress.Objectives)
                        SendQuestState(party.Peer, participant, Bound(session, party, "queststate"));
                }
            }
        return any;
    }

    private void QuestEscape(Session session, Member member, Vector3 position, bool alive, bool blocked)
    {
        // The entrance portal is the room point (0, 0.15, -10), and the member must be within 6
        // units of it.
        if (!Beyond.Core.QuestPreviewPlan.ValidQuest(session.QuestPreview) ||
            session.Scene == null || session.Closing || !HostReady(session) || member.Phase != "inside" ||
            !alive || RevivalService.IsDowned(session.Run, member.Character) || !HostContains(session, position) ||
            Vector3.Distance(position, session.Scene.RoomPoint(0, new Vector3(0, 0.15f, -10))) > 6f) return;
        // The quest 1 and quest 2 completion branches do not return, so after finishing them the
        // member still moves on to the hub return below.
        if (session.QuestPreview == 1 && !member.QuestRecovery && session.Ambush?.Started == true &&
            member.Eligible && _questParticipants.TryGetValue(member.Peer, out QuestParticipant participant) &&
            participant.Character == member.Character &&
            participant.Progress.EscapeFirstMine(session.Run, true, true, true))
        {
            SendQuestState(member.Peer, participant, Bound(session, member, "queststate"));
            Notice(member.Peer, L.Wire("You survived the Last Shift. The next mission is available."));
        }
        // While the miner is finishing on its own and the member holds three objectives, the
        // member is told to wait instead of leaving.
        if (session.QuestPreview == 2 && session.Rescue is
            { AutoFinishing: true, EscortArrived: false, Failed: false } &&
            QuestFighter(session, member, out _) &&
            _questParticipants.TryGetValue(member.Peer, out QuestParticipant finishing) &&
            finishing.Character == member.Character && finishing.Progress.Run == session.Run &&
            finishing.Progress.Objectives == 3)
        {
            Notice(member.Peer, L.Wire("The miner is approaching the portal. Wait a moment.")); return;
        }
        if (session.QuestPreview == 2 && session.Rescue is { EscortArrived: true, Failed: false } &&
            QuestFighter(session, member, out _) &&
            _questParticipants.TryGetValue(member.Peer, out QuestParticipant completed) &&
            completed.Character == member.Character &&
            completed.Progress.EscapeRescue(session.Run, true, true, true, true))
        {
            SendQuestState(member.Peer, completed, Bound(session, member, "queststate"));
            Notice(member.Peer, L.Wire("The miner is safe. Return to Elian for the final mission."));
        }
        if (TryQuestMissionHubReturn(session, member, position, alive, blocked)) return;
        // Reaching here means no hub handoff applied, so the member leaves by an ordinary return.
        Notice(member.Peer, L.Wire("Leaving the mine without completing this mission. Your original return point is preserved."));
        Return(session, member);
    }
    internal void QuestSync()
    {
        // Requests are limited to one every 0.5 of Now, and the character is chosen before each
        // request.
        if (ZNet.instance == null || Player.m_localPlayer == null || Now < _nextQuestSync) return;
        SelectQuestCharacter();
        _nextQuestSync = Now + 0.5;
        Request(new RiftWalkPacket { kind = "questsync" });
    }
    internal bool QuestAtAltar(out string reason)
    {
        // The failure reason is preset and is cleared only when every check passes.
        reason = L.Text("Complete all three missions in order and approach the altar in the final mine.");
        Player player = Player.m_localPlayer;
        // Passing needs a living, free local player inside a ready quest 3 mine for the current
        // run, with the reward ready and a matching marker. The player must stand within 4 units
        // of the altar point (3, 1).
        if (_disposed || player == null || player.IsDead() || player.IsTeleporting() ||
            player.InCutscene() || RevivalPlayer.BlocksActions(player) || _phase != "inside" || !LocalReady ||
            !HasMarker || !Inside || _admissionPlan?.Request.QuestPreview != 3 ||
            _localScene == null || !_questJourney.RewardReady || _questJourney.run != _run ||
            ReadMarker()?.Run != _run || !LocalContains(player.transform.position) ||
            Vector3.Distance(player.transform.position, _localScene.RoomPoint(0, QuestObjectivePoint(3, 1))) > 4f) return false;
        reason = "";
        return true;
    }
    internal void QuestClaim(string attempt)
    {
        // The claim is sent only from the altar. The attempt is passed through so the host can
        // match it in questgrant and the later result.
        if (QuestAtAltar(out _))
        {
            RiftWalkPacket claim = Local("questclaim");
            claim.questAttempt = attempt;
            Request(claim);
        }
    }
    /// <summary>
    /// Reports whether the granted claim was applied. The host acts on it only if run, token and
    /// attempt match its own record.
    /// </summary>
    internal void QuestClaimResult(string run, string token, string attempt, bool applied) =>
        Request(new RiftWalkPacket { kind = applied ? "questdone" : "questreject", run = run,
            token = token, questAttempt = attempt });
    /// <summary>
    /// Asks the host to settle an abandoned claim. The host acknowledges with questresolved and
    /// fresh state.
    /// </summary>
    internal void QuestResolve(string run, string token, string attempt) =>
        Request(new RiftWalkPacket { kind = "questresolve", run = run, token = token, questAttempt = attempt });
}
