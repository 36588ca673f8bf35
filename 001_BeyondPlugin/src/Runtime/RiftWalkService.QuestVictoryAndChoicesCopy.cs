/*
 * Runs the quest missions on both the host and the client side of the rift walk service. On the
 * host, each peer gets a QuestParticipant record. Quest packets, objective use and portal escapes
 * are checked against session state before progress moves on. Every change is pushed back as a
 * queststate packet whose revision counter keeps rising. On the client, state is requested at a
 * throttled rate, and only revisions newer than the last one are applied. The client also spawns
 * collider objects for mission objectives in the local scene. A Balrog victory grant is turned
 * into XP plus a saved checkpoint, and it is acknowledged only after the save is durable, so the
 * host stops resending it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using Beyond.Core;
using Beyond.Plugin.Integration;
using Beyond.Plugin.Inventory;
using Beyond.Plugin.Play;
using Beyond.Plugin.World;
using PassiveTree;
using PassiveTree.UI;
using UnityEngine;
namespace Beyond.Plugin.Runtime;

internal sealed partial class RiftWalkService : IDisposable
{
    /// <summary>
    /// Picks the objective text from the current guidance stage. FinishEscort changes wording once
    /// the miner is finishing the route on his own. Any stage not listed falls back to the message
    /// that this visit cannot advance the mission.
    /// </summary>
    internal string QuestObjectiveStatus => QuestGuidanceStage switch
    {
        QuestMapObjectiveStage.Search => L.Text("Search the foreman's remains."),
        QuestMapObjectiveStage.Survive => L.Text("Survive the ambush and return to the entrance portal."),
        QuestMapObjectiveStage.Guards => L.Text("Defeat the enemies guarding the captive miner."),
        QuestMapObjectiveStage.FindCage => L.Text("Open the captive's cage in the deep cave."),
        QuestMapObjectiveStage.Escort => L.Text("Join the freed miner and escort him to the entrance portal."),
        QuestMapObjectiveStage.FinishEscort => _questMinerFinishing ? L.Text("The miner knows the way. Meet him at the entrance portal.") : L.Text("Escort the miner alive to the entrance portal."),
        QuestMapObjectiveStage.Return => L.Text("The miner is safe. Use the entrance portal to return to Professor Elian."),
        QuestMapObjectiveStage.Gate => L.Text("Approach the bridge and defeat the Balrog."),
        QuestMapObjectiveStage.Mirrors => L.Text("Destroy every player mirror to break the Balrog's shield."),
        QuestMapObjectiveStage.Forge => L.Text("The seal is broken. Use the forge to restore one item."),
        QuestMapObjectiveStage.Restoring => L.Text("Wait for the altar restoration to finish saving."),
        QuestMapObjectiveStage.Return3 => L.Text("Mission complete. Use the entrance portal to return to the traders."),
        _ => L.Text("Return through the entrance portal. This visit cannot advance your mission.")
    };

    /// <summary>
    /// Takes X and Z from the expedition progress table and Y from the quest layout's floor height
    /// at that spot, so the point sits on that quest's terrain. The result is room-relative, and
    /// callers map it through RoomPoint(0, ...).
    /// </summary>
    internal static Vector3 QuestObjectivePoint(int quest, int objective)
    {
        var layout = QuestLandscapeLayout.For(quest);
        (float X, float Z) = QuestExpeditionProgress.ObjectivePoint(quest, objective);
        return new Vector3(X, layout.FloorHeight(X, Z), Z);
    }

    /// <summary>
    /// Any pair not listed, such as (3, 1), gets the altar label.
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
    /// Returns the existing record when the character matches. If the same peer now plays a
    /// different character, the old record is dropped and a fresh one is made. Stale entries are
    /// only pruned when a new record is about to be created. A null result means the table is full,
    /// and every caller treats that as a rejection.
    /// </summary>
    RiftWalkService.QuestParticipant QuestParticipantFor(long peer, long character)
    {
        if (_questParticipants.TryGetValue(peer, out var participant))
        {
            if (participant.Character == character) return participant;
            _questParticipants.Remove(peer);
        }
        // Stale keys are collected first because removing from the dictionary while enumerating it
        // would throw. The local host's own UID and any record in the middle of a claim are kept
        // even when no peer is connected.
        var stale = new List<long>();
        foreach (var pair in _questParticipants)
            if (pair.Key != ZNet.GetUID() && ZNet.instance.GetPeer(pair.Key) == null
                && !pair.Value.Progress.Claiming)
                stale.Add(pair.Key);
        foreach (var peerId in stale) _questParticipants.Remove(peerId);
        // The table is capped at 64 records, counted after pruning.
        if (_questParticipants.Count >= 64) return null;
        participant = new RiftWalkService.QuestParticipant{Character = character};
        _questParticipants.Add(peer, participant);
        return participant;
    }
    /// <summary>
    /// When no record can be obtained, the quest is not allowed.
    /// </summary>
    bool QuestAllows(long peer, long character, int quest) =>
        QuestParticipantFor(peer, character)?.Progress.Allows(quest) ?? false;
    /// <summary>
    /// Reuses a session-bound packet when one is given, so it keeps that packet's binding fields.
    /// Revision is pre-incremented, so each send carries a larger number than the one before, and
    /// the client ignores anything not newer. A pending boss victory is resent after every state
    /// until the client acknowledges it.
    /// </summary>
    void SendQuestState(long peer, RiftWalkService.QuestParticipant participant, RiftWalkPacket binding = null)
    {
        var q = participant.Progress;
        var packet = binding ?? new RiftWalkPacket();
        packet.kind = "queststate"; packet.character = participant.Character;
        packet.dismissedBefore = CurrentDismissalFloor(participant.Character);
        packet.questRetained = CaptureQuestRecoveryOptions(peer, participant.Character);
        packet.questJourney = new QuestJourneyState { next = q.NextQuest, quest = q.Quest,
            objectives = q.Objectives, run = q.Run, attempt = q.ClaimAttempt, claiming = q.Claiming, used = q.Used,
            revision = ++participant.Revision };
        Send(peer, packet);
        if (participant.BossVictory != null) Send(peer, participant.BossVictory);
    }
    /// <summary>
    /// Host-side handler for quest packets that arrive outside a session. It returns true when it
    /// owns the packet kind, even if the packet is rejected, and false for kinds that other
    /// handlers must see.
    /// </summary>
    bool QuestEarlyPacket(long peer, RiftWalkPacket packet)
    {
        if (packet.kind == "questvictoryack") { AcceptQuestVictoryAck(peer, packet); return true; }
        if (packet.kind is not ("questsync" or "questdone" or "questreject" or "questresolve")) return false;
        // Packets from peers without a known player are swallowed rather than passed on.
        if (!PlayerFor(peer, out var character, out _, out _)) return true;
        var participant = QuestParticipantFor(peer, character); if (participant == null) return true;
        // questresolve needs the attempt, run and token to all be 32-digit GUIDs in "N" form. When
        // the run is the participant's current run, the token and attempt must match the open
        // claim before the abandoned claim is resolved. For any other run, the acknowledgement is
        // sent without touching progress.
        if (packet.kind == "questresolve")
        {
            if (!System.Guid.TryParseExact(packet.questAttempt, "N", out _)
                || !System.Guid.TryParseExact(packet.run, "N", out _)
                || !System.Guid.TryParseExact(packet.token, "N", out _)) return true;
            if (participant.Progress.Run == packet.run)
            {
                if (participant.ClaimToken != packet.token
                    || participant.Progress.ClaimAttempt != packet.questAttempt) return true;
                participant.Progress.ResolveAbandoned(packet.run, packet.questAttempt);
            }
            var ack = new RiftWalkPacket
            {
                kind = "questresolved", character = character, run = packet.run, token = packet.token,
                questAttempt = packet.questAttempt, dismissedBefore = CurrentDismissalFloor(character)
            };
            Send(peer, ack);
            SendQuestState(peer, participant); return true;
        }
        // questsync skips these checks and just receives state. questdone and questreject must
        // present the current run, the stored claim token and the matching claim attempt.
        if (packet.kind != "questsync" && (participant.Progress.Run != packet.run
            || participant.ClaimToken != packet.token || packet.token.Length != 32
            || participant.Progress.ClaimAttempt != packet.questAttempt)) return true;
        if (packet.kind == "questdone") participant.Progress.ConfirmClaim(packet.run, packet.questAttempt);
        else if (packet.kind == "questreject") participant.Progress.RejectUnapplied(packet.run, packet.questAttempt);
        SendQuestState(peer, participant);
        return true;
    }

    /// <summary>
    /// Called when a member enters a quest session. Recovery visitors only get the scene. In quest
    /// 1, progress does not begin unless an ambush exists and has not failed.
    /// </summary>
    void QuestArrived(Session session, Member member)
    {
        if (session.QuestPreview == 0) return;
        if (member.QuestRecovery) { Send(member.Peer, Bound(session, member, "questscene")); return; }
        var participant = QuestParticipantFor(member.Peer, member.Character);
        if (participant == null) return;
        if (session.QuestPreview == 1 && (session.Ambush == null || session.Ambush.Failed)) return;
        participant.Progress.Begin(session.QuestPreview, session.Run);
        // A late arrival who is a fighter catches up on an interaction that is already used. This
        // happens while quest 1's ambush is running, or while quest 2's miner is rescued but not
        // yet at the portal. They get objective 0 in quest 1 and objective 1 in quest 2.
        if (session.QuestInteractionUsed && QuestFighter(session, member, out _)
            && ((session.QuestPreview == 1 && session.Ambush is { Started: true, Failed: false })
                || (session.QuestPreview == 2 && session.Rescue is { Rescued: true, EscortArrived: false, Failed: false })))
            participant.Progress.ShareInteraction(session.QuestPreview, session.Run,
                session.QuestPreview == 1 ? 0 : 1,
                requireObjectiveOrder: true, allowElianFinish: true);
        SendQuestState(member.Peer, participant, Bound(session, member, "queststate"));
    }
    /// <summary>
    /// Recovery visitors keep their progress untouched on departure. Everyone else has the run
    /// departed and any departed claim expired before fresh state is sent.
    /// </summary>
    void QuestDeparted(Session session, Member member)
    {
        if (session.QuestPreview == 0 || member.QuestRecovery) return;
        var participant = QuestParticipantFor(member.Peer, member.Character);
        if (participant == null) return;
        participant.Progress.Depart(session.Run);
        participant.Progress.ExpireDepartedClaim();
        SendQuestState(member.Peer, participant);
    }
    /// <summary>
    /// Host handler for using an objective. The member must be alive, eligible, inside, not downed
    /// and not on a recovery visit. The session must be open and ready.
    /// </summary>
    void QuestUse(Session session, Member member, RiftWalkPacket packet, Vector3 position, bool alive)
    {
        if (!alive || !member.Eligible || member.Phase != "inside" || member.QuestRecovery || session.Closing
            || !HostReady(session) || session.QuestPreview == 0 || session.Scene == null
            || RevivalService.IsDowned(session.Run, member.Character)) return;
        if (session.QuestPreview == 1 && (session.Ambush == null || session.Ambush.Failed)) return;
        // questclaim always acts as actor 1. Quest 1 accepts only actor 0, while quests 2 and 3
        // accept only actor 1. For example, a claim in quest 3 becomes actor 1 and passes, but a
        // questuse with actor 0 in quest 3 is dropped.
        int actor = packet.kind == "questclaim" ? 1 : packet.actor;
        if (actor < 0 || actor > (session.QuestPreview == 2 ? 2 : 1)
            || (session.QuestPreview == 1 && actor != 0) || (session.QuestPreview == 2 && actor != 1)
            || (session.QuestPreview == 3 && actor != 1)) return;
        var point = session.Scene.RoomPoint(0, QuestObjectivePoint(session.QuestPreview, actor));
        // The player must be inside the host area and within 4 units of that objective's room
        // point.
        if (!HostContains(session, position) || Vector3.Distance(position, point) > 4f) return;
        var participant = QuestParticipantFor(member.Peer, member.Character); if (participant == null) return;
        // In quest 1 the ambush is triggered once, and only by a fighter. The interaction is
        // marked used only if the ambush actually started. Inside members then get the ambush cue
        // followed by the updated scene.
        if (session.QuestPreview == 1)
        {
            if (session.QuestInteractionUsed || !QuestFighter(session, member, out _)) return;
            session.Ambush.Trigger();
            if (!session.Ambush.Started) return;
            session.QuestInteractionUsed = true;
            ShareQuestInteraction(session, 0);
            foreach (var receiver in session.Members.Values.Where(item => item.Phase == "inside"))
            { Send(receiver.Peer, Bound(session, receiver, "questambush")); Send(receiver.Peer, Bound(session, receiver, "questscene")); }
            return;
        }
        if (session.QuestPreview == 2)
        {
            // In quest 2 the interaction releases the captive, and only the first time.
            if (!session.QuestInteractionUsed) ReleaseQuestCaptive(session, member, position);
            return;
        }
        // The quest 3 forge stays sealed until the Balrog is defeated in a fight that did not
        // fail.
        if (session.QuestPreview == 3 && session.Balrog is not { Defeated: true, Failed: false })
        { Notice(member.Peer, L.Wire("Defeat the Balrog to break the forge seal.")); return; }
        // A claim is only valid in quest 3 and only if BeginClaim accepts this attempt. The
        // member's token is stored as the claim token, which later done, reject and resolve
        // packets must echo.
        if (packet.kind == "questclaim")
        {
            if (session.QuestPreview != 3 || !participant.Progress.BeginClaim(session.Run, packet.questAttempt)) return;
            participant.ClaimToken = member.Token;
            var grant = Bound(session, member, "questgrant"); grant.questAttempt = packet.questAttempt;
            Send(member.Peer, grant);
        }
        else if (!session.QuestInteractionUsed)
        {
            // The first use shares the objective with all fighters. If nobody could take it in
            // order, the earlier objective is still missing.
            if (!ShareQuestInteraction(session, actor))
            { Notice(member.Peer, L.Wire("Complete this mission's earlier objective first.")); return; }
            session.QuestInteractionUsed = true;
            foreach (var receiver in session.Members.Values.Where(item => item.Phase == "inside"))
                Send(receiver.Peer, Bound(session, receiver, "questscene"));
        }
        else if (!participant.Progress.RewardReady)
        { Notice(member.Peer, L.Wire("Complete this mission's earlier objective first.")); return; }
        SendQuestState(member.Peer, participant, Bound(session, member, "queststate"));
    }
    // A visiting session preview shares its ordered completion with every fighter delivered intact.
    bool ShareQuestInteraction(Session session, int objective)
    {
        // Only fighters that already have a matching record are considered, and none is created
        // here. The method returns true if any of them accepted the objective. State is sent only
        // to fighters whose objective count actually changed.
        var shared = false;
        foreach (var fighter in session.Members.Values.Where(item => QuestFighter(session, item, out _)))
        {
            if (!_questParticipants.TryGetValue(fighter.Peer, out var participant)
                || participant.Character != fighter.Character) continue;
            int before = participant.Progress.Objectives;
            if (participant.Progress.ShareInteraction(session.QuestPreview, session.Run, objective, true, true))
            {
                shared = true;
                if (before != participant.Progress.Objectives) SendQuestState(fighter.Peer, participant, Bound(session, fighter, "queststate"));
            }
        }
        return shared;
    }
    /// <summary>
    /// Runs when a member reaches the entrance portal, meaning within 6 units of room point (0,
    /// 0.15, -10) while alive, not downed and inside a ready session.
    /// </summary>
    void QuestEscape(Session session, Member member, Vector3 position, bool alive, bool blocked)
    {
        if (!QuestPreviewPlan.ValidQuest(session.QuestPreview) || session.Scene == null
            || session.Closing || !HostReady(session) || member.Phase != "inside" || !alive
            || RevivalService.IsDowned(session.Run, member.Character) || !HostContains(session, position)
            || Vector3.Distance(position, session.Scene.RoomPoint(0,
                new Vector3(0f, 0.15f, -10f))) > 6f) return;
        RiftWalkService.QuestParticipant participant;
        // Quest 1 is completed by escaping after the ambush started, but only for eligible members
        // who are not on a recovery visit.
        if (session.QuestPreview == 1 && !member.QuestRecovery && session.Ambush?.Started == true
            && member.Eligible && _questParticipants.TryGetValue(member.Peer, out participant)
            && participant.Character == member.Character
            && participant.Progress.EscapeFirstMine(session.Run, true, true, true))
        {
            SendQuestState(member.Peer, participant, Bound(session, member, "queststate"));
            Notice(member.Peer, L.Wire("You survived the Last Shift. The next mission is available."));
        }
        RiftWalkService.QuestParticipant auto;
        QuestRescueDirector rescue;
        // While the miner is walking to the portal on his own, a fighter whose objective count is
        // 3 is held back with a notice. They are not returned early.
        if (session.QuestPreview == 2 && (rescue = session.Rescue) is { AutoFinishing: true, EscortArrived: false,
            Failed: false } && QuestFighter(session, member, out _) && _questParticipants.TryGetValue(member.Peer,
            out auto) && auto.Character == member.Character && auto.Progress.Run == session.Run
            && auto.Progress.Objectives == 3)
        { Notice(member.Peer, L.Wire("The miner is approaching the portal. Wait a moment.")); return; }
        // Quest 2 completes for fighters once the escort has arrived and the rescue did not fail.
        if (session.QuestPreview == 2 && session.Rescue is { EscortArrived: true, Failed: false }
            && QuestFighter(session, member, out _) && _questParticipants.TryGetValue(member.Peer, out participant)
            && participant.Character == member.Character
            && participant.Progress.EscapeRescue(session.Run, true, true, true, true))
        {
            SendQuestState(member.Peer, participant, Bound(session, member, "queststate"));
            Notice(member.Peer, L.Wire("The miner is safe. Return to Elian for the final mission."));
        }
        // If the hub return does not take over, the member is sent back to their saved return
        // point.
        if (TryQuestMissionHubReturn(session, member, position, alive, blocked)) return;
        Notice(member.Peer, L.Wire("Leaving the mine without completing this mission. Your original return point is preserved."));
        Return(session, member);
    }

    /// <summary>
    /// Client-side poll, at most once every 0.5 seconds. The character is selected first, so a
    /// character switch resets cached state before the request.
    /// </summary>
    internal void QuestSync()
    {
        if (ZNet.instance == null || Player.m_localPlayer == null || Now < _nextQuestSync) return;
        SelectQuestCharacter();
        _nextQuestSync = Now + 0.5; Request(new RiftWalkPacket { kind = "questsync" });
    }
    /// <summary>
    /// The default reason is returned unless every check passes. The checks include being alive and
    /// free to act, being inside quest 3's current run with the reward ready, and standing within 4
    /// units of quest 3 objective 1.
    /// </summary>
    internal bool QuestAtAltar(out string reason)
    {
        reason = L.Text("Complete all three missions in order and approach the altar in the final mine.");
        var player = Player.m_localPlayer;
        if (_disposed || player == null || player.IsDead() || player.IsTeleporting()
            || player.InCutscene() || RevivalPlayer.BlocksActions(player) || _phase != "inside" || !LocalReady
            || !HasMarker || !Inside || _admissionPlan?.Request.QuestPreview != 3
            || _localScene == null || !_questJourney.RewardReady || _questJourney.run != _run
            || ReadMarker()?.Run != _run || !LocalContains(player.transform.position)
            || Vector3.Distance(player.transform.position,
                _localScene.RoomPoint(0, QuestObjectivePoint(3, 1))) > 4f) return false;
        // Success clears the reason to an empty string.
        reason = ""; return true;
    }
    /// <summary>
    /// Rechecks the altar conditions before sending. The host treats questclaim as actor 1.
    /// </summary>
    internal void QuestClaim(string attempt)
    {
        if (!QuestAtAltar(out _)) return;
        var packet = Local("questclaim"); packet.questAttempt = attempt; Request(packet);
    }
    /// <summary>
    /// The host only accepts this if run, token and attempt match the claim it granted.
    /// </summary>
    internal void QuestClaimResult(string run, string token, string attempt, bool applied) =>
        Request(new RiftWalkPacket { kind = applied ? "questdone" : "questreject", run = run, token = token,
            questAttempt = attempt });
    internal void QuestResolve(string run, string token, string attempt) =>
        Request(new RiftWalkPacket { kind = "questresolve", run = run, token = token, questAttempt = attempt });
    internal string QuestRun => _run;
    internal string QuestToken => _token;

    /// <summary>
    /// Client dispatcher for quest packets. It returns true for kinds it handles and false for
    /// anything that is not a quest packet.
    /// </summary>
    bool QuestClientPacket(RiftWalkPacket packet)
    {
        if (packet.kind == "questvictory") { ReceiveQuestVictory(packet); return true; }
        // Both kinds update the scene flags, and queststate then goes on to the journey handling
        // below.
        if (packet.kind is "questscene" or "queststate") ApplyQuestScene(packet);
        if (packet.kind == "questscene") return true;
        if (packet.kind == "questambush")
        {
            // The ambush cue plays once per run, tracked by _questAmbushCueRun. It only plays when
            // the packet matches this client, the quest is 1 and the scene is ready.
            if (Matches(packet) && packet.questPreview == 1 && _phase == "inside" && _localScene?.Ready == true
                && _questAmbushCueRun != _run)
            {
                _questAmbushCueRun = _run;
                QuestAmbushDirector.PlayArrivalCue(_localScene.RoomPoint(0, QuestObjectivePoint(1, 0)));
                Feedback(L.Wire("War cries echo through the mine. Get back to the entrance portal!"));
            }
            return true;
        }
        if (packet.kind == "questresolved")
        {
            // Resolution acknowledgements are only applied for the local character.
            if (packet.character == Player.m_localPlayer?.GetPlayerID())
                QuestAltarService.RecoveredAcknowledged(packet.run, packet.token, packet.questAttempt);
            return true;
        }
        if (packet.kind == "questgrant")
        {
            if (Matches(packet) && packet.questPreview == 3)
                QuestAltarService.Granted(packet.run, packet.token, packet.questAttempt);
            return true;
        }
        if (packet.kind != "queststate") return false;
        SelectQuestCharacter();
        // Revision gating drops stale or duplicate states. Because SelectQuestCharacter replaces
        // the journey object on a character change, the next state for the new character is
        // compared against that fresh object.
        if (packet.character == Player.m_localPlayer?.GetPlayerID()
            && packet.questJourney != null && packet.questJourney.revision > _questJourney.revision)
        {
            _questJourney = packet.questJourney;
            _questRetained = System.Array.ConvertAll(packet.questRetained, state => state.Copy());
            QuestAltarService.Acknowledged(_questJourney.run, _questJourney.attempt, _questJourney.used);
            // UseQuestObjective may have left an altar open pending for this run. It opens here,
            // once, when the first state arrives that says the reward is ready.
            if (_questAltarOpenPending == _run && _questJourney.run == _run
                && _questJourney.RewardReady)
            {
                _questAltarOpenPending = "";
                QuestAltarService.Open();
            }
        }
        return true;
    }
    /// <summary>
    /// Resets client quest caches when the local player id or the recovery context changes. Zeroing
    /// _nextQuestSync makes the next QuestSync send at once. A victory admission is kept only if it
    /// belongs to the same character.
    /// </summary>
    void SelectQuestCharacter()
    {
        long character = Player.m_localPlayer?.GetPlayerID() ?? 0L;
        bool recoveryContextChanged = SelectQuestRecoveryContext();
        if (_questClientCharacter == character && !recoveryContextChanged) return;
        _questRetained = System.Array.Empty<QuestRetainedState>(); _questRecoveryEntry = null;
        _questClientCharacter = character;
        _questJourney = new QuestJourneyState(); _nextQuestSync = 0d;
        if (_questVictoryAdmission?.character != character) ClearQuestVictory();
    }
    /// <summary>
    /// Called from the objective interaction. It ignores use while any menu or the tree window is
    /// open, or when the run or quest does not match.
    /// </summary>
    internal void UseQuestObjective(int quest, int objective, string run)
    {
        var player = Player.m_localPlayer;
        if (run != _run || _phase != "inside" || !LocalReady || !HasMarker || CurrentQuestPreview != quest
            || player == null || player.IsDead() || player.IsTeleporting() || RevivalPlayer.BlocksActions(player)
            || MenuInput.OtherUi || TreeWindow.IsOpen) return;
        // If the reward is already ready for this run, the altar opens locally without a round
        // trip. Otherwise the open is marked pending and completed when a qualifying queststate
        // arrives.
        if (quest == 3 && objective == 1 && _questJourney.RewardReady && _questJourney.run == _run) { QuestAltarService.Open(); return; }
        if (quest == 3 && objective == 1) _questAltarOpenPending = _run;
        var packet = Local("questuse"); packet.actor = objective; Request(packet);
        Feedback(L.Wire("Examining the mission objective…"));
    }
    /// <summary>
    /// Client tick that keeps objective colliders in step with the current run. Everything is
    /// destroyed when the player is no longer eligible or the run changed.
    /// </summary>
    void QuestInteractionsTick()
    {
        bool eligible = _phase == "inside" && LocalReady && HasMarker && _localScene != null && CurrentQuestPreview > 0;
        if (!eligible || _questInteractionsRun != _run)
        {
            foreach (var route in _questInteractions) if (route != null) UnityEngine.Object.Destroy(route);
            _questInteractions.Clear(); _questInteractionsRun = "";
        }
        if (!eligible) return;
        // Colliders already built for this run only need their active state refreshed.
        if (_questInteractionsRun.Length > 0) { UpdateQuestInteractions(); return; }
        int quest = CurrentQuestPreview;
        // One object is built per quest. Quest 1 gets objective 0, since the bounds are 0 to below
        // 1. Quests 2 and 3 get objective 1, since the bounds are 1 to below 2.
        for (int objective = quest == 1 ? 0 : 1; objective < (quest == 1 ? 1 : 2); objective++)
        {
            var route = new GameObject("Beyond quest objective"); route.layer = LayerMask.NameToLayer("piece");
            _questInteractions.Add(route);
            route.transform.position = _localScene.RoomPoint(0, QuestObjectivePoint(quest, objective));
            route.transform.rotation = _localScene.RoomRotation(0) * (quest == 1 ? Quaternion.Euler(0f, 12f, 0f) : Quaternion.identity);
            var collider = route.AddComponent<BoxCollider>();
            // Box sizes and centers differ per quest. Quest 2's box is shifted 2.4 units back
            // along local Z, and quest 1's is turned 12 degrees.
            collider.size = quest switch { 2 => new Vector3(2.2f, 2.2f, .35f), 1 => new Vector3(.75f, .38f, 1.9f), _ => new Vector3(3.8f, 1.6f, 2.2f) };
            collider.center = new Vector3(0f, quest == 2 ? 1.1f : quest == 1 ? .17f : 1f, quest == 2 ? -2.4f : 0f);
            route.AddComponent<QuestObjectiveInteraction>().Configure(this, quest, objective, _run);
        }
        // Marking the run as built here stops the next tick from rebuilding. A sync request
        // follows so the new colliders are enabled from current state.
        _questInteractionsRun = _run; UpdateQuestInteractions(); QuestSync();
    }
    void UpdateQuestInteractions()
    {
        // Colliders are always disabled on recovery visits. In quest 3 they are enabled only while
        // the journey is for this run, bit 0 of QuestObjectives is set, and the reward is neither
        // used nor being claimed. In other quests they stay enabled until this run's scene reports
        // the interaction used.
        bool enabled = !_questRecoveryVisit && (CurrentQuestPreview == 3
            ? _questJourney.run == _run && (QuestObjectives & 1) != 0 && !_questJourney.used && !_questJourney.claiming
            : _questSceneRun != _run || !_questInteractionUsed);
        foreach (var route in _questInteractions)
            if (route != null && route.activeSelf != enabled) route.SetActive(enabled);
    }
    /// <summary>
    /// Full client reset of quest state, including the participant table, recovery context, victory
    /// tracking and spawned colliders.
    /// </summary>
    void ClearQuestJourney()
    {
        ClearQuestRecoveryContext(); ClearQuestVictory();
        foreach (var route in _questInteractions) if (route != null) UnityEngine.Object.Destroy(route);
        _questInteractions.Clear(); _questInteractionsRun = _questAmbushCueRun = _questSceneRun = _questAltarOpenPending = "";
        _questCageOpen = _questForgeOpen = _questMinerArrived = _questBalrogShielded =
            _questInteractionUsed = _questMinerFinishing = false; _questParticipants.Clear();
        _questJourney = new QuestJourneyState(); _questRecoveryVisit = false; _nextQuestSync = 0d;
        _questClientCharacter = 0L;
    }
    /// <summary>
    /// Records identity fields for a possible quest 3 victory. If they differ from the stored
    /// admission, the saved flag and XP remainder are reset. Keeping them for the same victory
    /// means a partly granted reward is not granted again.
    /// </summary>
    void RememberQuestVictoryAdmission(Player player)
    {
        if (CurrentQuestPreview != 3 || _questRecoveryVisit) return;
        var packet = Local("questvictory"); packet.character = player.GetPlayerID(); packet.world = World; packet.questPreview = 3;
        if (_questVictoryAdmission == null || !SameVictory(packet, _questVictoryAdmission))
        { _questVictorySaved = false; _questVictoryXpRemaining = -1; }
        _questVictoryAdmission = packet;
    }
    /// <summary>
    /// Compares only identity fields. Kind and XP amount are not part of the comparison.
    /// </summary>
    static bool SameVictory(RiftWalkPacket a, RiftWalkPacket b) =>
        a.world == b.world && a.character == b.character && a.run == b.run && a.token == b.token && a.hash == b.hash
        && a.slot == b.slot && a.participant == b.participant;
    /// <summary>
    /// A grant is accepted only if it matches the stored admission for this character and world and
    /// reports the boss defeated. If a grant is already pending, the new one must be the same
    /// victory with the same XP.
    /// </summary>
    void ReceiveQuestVictory(RiftWalkPacket grant)
    {
        var player = Player.m_localPlayer; var admission = _questVictoryAdmission;
        if (player == null || grant.character != player.GetPlayerID()
            || grant.world != World || grant.questPreview != 3 || grant.questRecovery
            || !grant.questBossDefeated || admission == null || !SameVictory(grant, admission)
            || (_pendingQuestVictory != null && (!SameVictory(grant, _pendingQuestVictory)
                || grant.questVictoryXp != _pendingQuestVictory.questVictoryXp))) return;
        // If the victory was saved and the unique key is present, it is acknowledged at once,
        // which covers the host resending it.
        if (_questVictorySaved && player.HaveUniqueKey("mellarel.beyond.quest.balrog-defeated.v1"))
        { AckQuestVictory(grant); return; }
        // The first accepted grant is kept as the pending one.
        _pendingQuestVictory ??= grant;
    }
    /// <summary>
    /// Retries every 2 seconds while a grant is pending. If ServerCharacterOperations.Defer takes
    /// the work, it returns true and the checkpoint runs later. Otherwise the checkpoint runs now.
    /// </summary>
    void QuestVictoryTick(Player player)
    {
        var grant = _pendingQuestVictory;
        if (grant == null || _disposed || grant.world != World || grant.character != player.GetPlayerID()
            || Now < _questVictoryRetry) return;
        _questVictoryRetry = Now + 2d;
        if (!BankCharacterCheckpoint.CanSave(player)) return;
        if (ServerCharacterOperations.Defer(player, "quest-balrog-victory",
            () => CheckpointQuestVictory(player, grant))) return;
        CheckpointQuestVictory(player, grant);
    }
    /// <summary>
    /// Revalidates that the same grant is still pending for the same local player and world before
    /// touching XP.
    /// </summary>
    void CheckpointQuestVictory(Player player, RiftWalkPacket grant)
    {
        if (_disposed || !ReferenceEquals(_pendingQuestVictory, grant) || player != Player.m_localPlayer
            || grant.character != player.GetPlayerID() || grant.world != World || !BankCharacterCheckpoint.CanSave(player)) return;
        try
        {
            // -1 means no XP has been granted yet, so the full amount is loaded. Otherwise the
            // remainder from an earlier attempt carries over.
            _questVictoryXpRemaining = _questVictoryXpRemaining < 0 ? grant.questVictoryXp : _questVictoryXpRemaining;
            // At most four chunks of up to 5000 are granted per call. For example, 12000 goes out
            // as 5000, 5000 and 2000 in one call. With 27000, 20000 is granted now and 7000 waits
            // for the next tick.
            for (int chunk = 0; chunk < 4 && _questVictoryXpRemaining > 0; chunk++)
            {
                int amount = Math.Min(_questVictoryXpRemaining, 5000);
                _questVictoryXpRemaining -= amount;
                // A failed grant restores its chunk so the next retry picks it up.
                if (!BeyondSpatialIsolation.GrantQuestVictoryXp(amount)) { _questVictoryXpRemaining += amount; return; }
            }
            if (_questVictoryXpRemaining > 0) return;
            // The unique key and checkpoint save happen only after all XP is granted.
            player.AddUniqueKey("mellarel.beyond.quest.balrog-defeated.v1");
            BankCharacterCheckpoint.Save(player);
            // Pending is cleared and the host acknowledged only once the save is durable. Until
            // then the host keeps resending the victory with each state.
            ServerCharacterOperations.AfterDurable(() =>
            {
                if (_disposed || !ReferenceEquals(_pendingQuestVictory, grant) || player != Player.m_localPlayer
                    || grant.character != player.GetPlayerID() || grant.world != World) return;
                _pendingQuestVictory = null; _questVictorySaved = true; AckQuestVictory(grant);
            });
        }
        catch (Exception error) { _log.LogWarning("Quest Balrog victory checkpoint pending; no acknowledgement: " + error.GetBaseException().Message); }
    }
    /// <summary>
    /// Echoes every identity field so the host's SameVictory check matches the stored victory.
    /// </summary>
    void AckQuestVictory(RiftWalkPacket grant) => Request(new RiftWalkPacket
    {
        kind = "questvictoryack", world = grant.world, character = grant.character, run = grant.run,
        token = grant.token, hash = grant.hash, slot = grant.slot, participant = grant.participant
    });
    /// <summary>
    /// Host side. The stored victory is cleared only when the peer's player, participant record and
    /// all identity fields match it, which ends the resends in SendQuestState.
    /// </summary>
    void AcceptQuestVictoryAck(long peer, RiftWalkPacket packet)
    {
        if (!PlayerFor(peer, out var character, out _, out _) || character != packet.character
            || !_questParticipants.TryGetValue(peer, out var participant)
            || participant.Character != character || participant.BossVictory == null
            || !SameVictory(packet, participant.BossVictory)) return;
        participant.BossVictory = null;
    }
    /// <summary>
    /// The -1 remainder marks that no XP has been granted for the next victory.
    /// </summary>
    void ClearQuestVictory()
    {
        _questVictoryAdmission = null; _pendingQuestVictory = null; _questVictoryRetry = 0d;
        _questVictorySaved = false; _questVictoryXpRemaining = -1;
    }
}
