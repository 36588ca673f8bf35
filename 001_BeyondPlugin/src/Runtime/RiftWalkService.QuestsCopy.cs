/*
 * Client and host logic for quest-preview mines. It covers mirror-weapon replies, quest portal art
 * preparation, recovery and dismissal of retained mines, and the handoff from a finished mine to
 * the trader refuge. A client choice is first checked against a fresh copy of _questRetained. It
 * is then sent as a packet with the option's quest, slot, run, hash and token. The host rebuilds
 * the options for that peer with CaptureQuestRecoveryOptions and acts only on an exact match.
 * Dismissal of a live session needs approval from every participant character. A recovery started
 * from the refuge is stored as _questRecoveryEntry and finished later by TickQuestRecoveryEntry.
 * Most client paths write their message to _status through QuestRecoveryNotice.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Beyond.Core;
using Beyond.Plugin.Integration;
using Beyond.Plugin.World;
using BepInEx.Logging;
using UnityEngine;
using static Beyond.Plugin.Integration.L;

namespace Beyond.Plugin.Runtime;

/// <summary>Fixed preview scenes and their quest-owned multiplayer state.</summary>
internal sealed partial class RiftWalkService
{
    /// <summary>Answers host-authored costumes only while the requester remains present
    /// in the host's fixed scene. Weapons are captured fresh for this request nonce.</summary>
    private void ReplyQuestMirrorWeapon(RiftWalkPacket packet)
    {
        Player local = Player.m_localPlayer;
        bool uber = IsUberMirrorRequest(packet);
        // Any failed check returns without a reply. Requests that are not uber must name preview 3
        // and match this scene's preview 3. They are refused during a recovery visit. Every
        // request needs a 32-character nonce and must target the local player's own ID.
        if (local == null || local.IsDead() || local.GetHealth()<=0||_phase != "inside" || !HasMarker || !Inside ||
            (!uber &&
             (CurrentQuestPreview != 3 || _questRecoveryVisit || packet.questPreview != 3)) ||
            !Matches(packet) || packet.questMirrorNonce.Length != 32 ||
            packet.character != local.GetPlayerID()) return;
        // The weapon is captured once for each run, nonce and character. A repeat of the same
        // request reuses the cached values, so the requester gets the same answer each time.
        if (_mirrorReplyRun != packet.run || _mirrorReplyNonce != packet.questMirrorNonce ||
            _mirrorReplyCharacter != packet.character)
        {
            try
            {
                // CaptureWeapon returns a three-item tuple: the weapon, the damage array and the
                // build array.
                var captured=QuestPlayerMirrorAppearance.CaptureWeapon(local);
                _mirrorReplyWeapon=captured.Item1;
                _mirrorReplyDamage=captured.Item2;
                _mirrorReplyBuild=captured.Item3;
            }
            catch (Exception exception)
            {
                _log.LogWarning(
                    $"Quest mirror weapon capture unavailable: {exception.Message}");
                // The cache keys are left unchanged on failure, so a retry with the same nonce
                // tries the capture again.
                return;
            }
            // The keys are stored only after a successful capture, so they always describe the
            // cached weapon fields.
            _mirrorReplyRun = packet.run;
            _mirrorReplyNonce = packet.questMirrorNonce;
            _mirrorReplyCharacter = packet.character;
        }
        var reply = Local("mirrorweapon");
        reply.questPreview = packet.questPreview;
        reply.character = packet.character;
        if(uber)
        {
            // Uber replies echo the requester's stream and epoch fields, so the reply can be
            // matched to the request that caused it.
            reply.streamBoss=packet.streamBoss;
            reply.streamDrop=packet.streamDrop;
            reply.streamHash=packet.streamHash;
            reply.streamBossEpoch=packet.streamBossEpoch;
            reply.characterEpoch=packet.characterEpoch;
        }
        reply.dismissedBefore=packet.dismissedBefore;
        reply.questMirrorNonce = packet.questMirrorNonce;
        reply.questMirrorWeapon = _mirrorReplyWeapon;
        // Array.Clone gives the packet its own arrays, so later changes to the reply do not reach
        // the cached damage and build values.
        reply.questMirrorDamage = (float[])_mirrorReplyDamage.Clone();
        reply.questMirrorBuild = (float[])_mirrorReplyBuild.Clone();
        SendRequest(reply);
    }

    /// <summary>
    /// When there is no admission plan, or its quest preview is not above zero, the pattern test
    /// fails and the art counts as ready. Only quest admissions wait for _questPortalArt.Ready.
    /// </summary>
    private bool QuestPortalArtReady => _admissionPlan?.Request.QuestPreview is > 0
        ? _questPortalArt?.Ready == true : true;
    private bool PrepareQuestPortalArt()
    {
        // After a failure, calls return false until the 2-second retry time has passed.
        if (Now < _questPortalArtRetryAt) return false;
        try
        {
            // The art is acquired once and advanced by one Step per call. The result is true only
            // on the call where it reports Ready.
            _questPortalArt ??= RiftWalkPortal.AcquireQuestArt();
            _questPortalArt.Step();
            if (!_questPortalArt.Ready)
                _status = Wire("Preparing the quest portal...");
            return _questPortalArt.Ready;
        }
        catch (Exception exception)
        {
            // Gate and exit portals that have already failed are released first. The shared art is
            // then dropped and the next acquisition is scheduled two seconds later.
            ReleaseFailedQuestPortalArt();
            _questPortalArt?.Dispose();
            _questPortalArt = null;
            _questPortalArtRetryAt = Now + 2.0;
            QuestPortalDeferred(exception.GetBaseException().Message);
            return false;
        }
    }

    private void ReleaseFailedQuestPortalArt()
    {
        // Only quest-preview gates are touched, and only when their portal reports a non-empty
        // FailureReason. Each one is disposed and given its own 2-second retry time.
        foreach (Gate gate in _gates.Values) if (gate.Packet.questPreview > 0 && gate.Portal?.FailureReason.Length > 0)
            {
                gate.Portal.Dispose();
                gate.Portal = null;
                gate.PortalRetryAt = Now + 2.0;
            }
        RiftWalkPortal exit = _exitPortal;
        // The exit portal follows the same rule: it is released only when it reports a failure.
        if (exit?.FailureReason.Length > 0) { exit.Dispose(); _exitPortal = null; _exitPortalRetryAt = Now + 2.0; }
    }

    private void QuestPortalDeferred(string reason)
    {
        // The status is rewritten on every deferral. Logging is throttled: the same reason is
        // logged at most once every 10 seconds, while a different reason logs at once.
        _status = Wire("The quest portal's appearance is delayed. Return and cancellation remain available.");
        if (reason == _questPortalFailure && Now < _questPortalLogAt) return;
        _questPortalFailure = reason;
        _questPortalLogAt = Now + 10;
        _log.LogWarning(
            $"Quest portal appearance deferred: {reason}; occupied support, host timers and return processing remain active.");
    }

    private void ReleaseQuestPortalArt()
    {
        _questPortalArt?.Dispose();
        _questPortalArt = null;
        // Resetting the retry time to zero lets the next PrepareQuestPortalArt call acquire new
        // art at once.
        _questPortalArtRetryAt = 0;
    }

    internal string QuestRecoveryStatus => Resolve(_status);

    internal QuestRetainedState[] QuestRecoveryTargets
    {
        get
        {
            // SelectQuestCharacter runs before _questRetained is read. Callers get copies, so they
            // cannot change the stored entries.
            SelectQuestCharacter();
            return Array.ConvertAll(
                _questRetained, retained => retained.Copy());
        }
    }

    internal QuestRetainedState QuestRecovery(int quest)
    {
        // An invalid quest number returns null before any character selection happens.
        if (!QuestPreviewPlan.ValidQuest(quest)) return null;
        SelectQuestCharacter();
        foreach (QuestRetainedState retained in _questRetained)
            if (retained.quest == quest) return retained.Copy();
        return null;
    }

    internal QuestRetainedState QuestRecovery(QuestRetainedState target)
    {
        if (target == null) return null;
        SelectQuestCharacter();
        foreach (QuestRetainedState retained in _questRetained)
            if (retained.run == target.run) return retained.Copy();
        return null;
    }

    private bool SelectQuestRecoveryContext()
    {
        Player player = Player.m_localPlayer;
        PlayerProfile profile = Game.instance?.GetPlayerProfile();
        ZNetScene scene = ZNetScene.instance;
        long world = ZNet.instance?.GetWorldUID() ?? 0L;
        // Player, scene and world are compared by value; the profile is compared by reference. A
        // missing ZNet gives world 0. The method returns false when nothing changed, and true
        // after clearing and taking the new context.
        if (_questRecoveryOwner == player && ReferenceEquals(_questRecoveryProfile, profile) &&
            _questRecoveryScene == scene && _questRecoveryWorld == world) return false;
        ClearQuestRecoveryContext();
        _questRecoveryOwner = player;
        _questRecoveryProfile = profile;
        _questRecoveryScene = scene;
        _questRecoveryWorld = world;
        return true;
    }

    private void ClearQuestRecoveryContext()
    {
        _questRetained = Array.Empty<QuestRetainedState>();
        // A context change also drops any pending refuge-to-mine recovery entry.
        _questRecoveryEntry = null;
        _questRecoveryOwner = null;
        _questRecoveryProfile = null;
        _questRecoveryScene = null;
        _questRecoveryWorld = 0;
    }

    private string QuestRecoveryNotice(string text)
    {
        // Storing the text keeps QuestRecoveryStatus in step with the message returned to the
        // caller.
        _status=text;
        return text;
    }

    private bool QuestRecoveryChoiceCurrent(
        QuestRetainedState target, out QuestRetainedState current)
    {
        current = null;
        // The caller's target is checked on its own, then compared with the latest retained entry
        // for its run. A stale menu choice fails the SameIdentity test and leaves current null.
        if(target==null||!QuestRetainedState.Valid(new[]{target})) return false;
        QuestRetainedState latest=QuestRecovery(target);
        if(latest==null||!target.SameIdentity(latest)) return false;
        current=latest;
        return true;
    }

    private bool QuestRecoveryRequestContext(out Player player)
    {
        player = Player.m_localPlayer;
        // Requests need a live, non-disposed service whose scene matches ZNetScene. The player
        // must be a live player with a non-zero ID who is not teleporting, in a cutscene, blocked
        // by revival, busy locally or held by an inventory block.
        return !_disposed && ZNet.instance != null && _world == ZNetScene.instance &&
               player != null && player.GetPlayerID() != 0 && !player.IsDead() &&
               !player.IsTeleporting() && !player.InCutscene() &&
               !RevivalPlayer.BlocksActions(player) && !BusyLocal &&
               !QuestAltarService.InventoryBlocked(player);
    }

    /// <summary>
    /// Outdoor means outside any interior, on ground that Outdoor accepts, with no visit-chain or
    /// rift-visit marker. It also needs no per-world return key in custom data, no realm marker and
    /// no active hub visit.
    /// </summary>
    private bool QuestRecoveryOutdoor(Player player) =>
        !player.InInterior() && Outdoor(player.transform.position) &&
        !VisitChainMarker.Has(player) && !RiftVisitMarker.Has(player) &&
        !player.m_customData.ContainsKey(
            $"mellarel.beyond.return.{World.ToString(CultureInfo.InvariantCulture)}") &&
        BeyondPlugin.Instance?.Runtime?.Realm?.HasMarker != true &&
        BeyondPlugin.Instance?.Runtime?.Client?.HubVisit != true;

    internal string RequestQuestDismissal(QuestRetainedState target)
    {
        // Checks run from cheapest to most specific: identity, retained state, player context,
        // then location. Each failure is also stored as the status.
        if(!QuestRecoveryChoiceCurrent(target,out QuestRetainedState current))
            return QuestRecoveryNotice(Wire("This retained visit changed. Review the current choices before trying again."));
        if(current.checking||current.dismissed||!current.canDismiss)
            return QuestRecoveryNotice(current.reason.Length>0?current.reason:Wire("This mine is not ready for dismissal."));
        if(!QuestRecoveryRequestContext(out Player player))
            return QuestRecoveryNotice(Wire("Finish the current visit, recovery or preparation first."));
        // The outdoor rule is skipped when the client can launch from the trader refuge.
        if(!(BeyondPlugin.Instance?.Runtime?.Client?.HubCanLaunch??false)&&!QuestRecoveryOutdoor(player))
            return QuestRecoveryNotice(Wire("Use clear outdoor ground or finish arriving at the trader refuge."));
        // The packet carries the full option identity. The host matches all five fields before it
        // acts.
        Request(new RiftWalkPacket{
            kind="questdismiss",character=player.GetPlayerID(),questPreview=target.quest,slot=target.slot,
            run=target.run,hash=target.hash,token=target.token});
        return QuestRecoveryNotice(Wire("Requesting dismissal of this mine's loose items. The host will check every participant's choice."));
    }

    internal string RequestQuestRecovery(QuestRetainedState target)
    {
        if(!QuestRecoveryChoiceCurrent(target,out QuestRetainedState current))
            return QuestRecoveryNotice(Wire("This retained visit changed. Review the current choices before trying again."));
        // Legacy mines are listed but can never reopen; only dismissal applies to them.
        if(current.legacy||!current.canRecover)
            return QuestRecoveryNotice(current.reason.Length>0?current.reason:Wire("This retained mine cannot be reopened for recovery."));
        if(current.checking)
            return QuestRecoveryNotice(current.reason.Length>0?current.reason:Wire("The host is still checking this mine's belongings."));
        if(!QuestRecoveryRequestContext(out Player player))
            return QuestRecoveryNotice(Wire("Finish the current visit, recovery or preparation first."));
        TrialClient client=BeyondPlugin.Instance?.Runtime?.Client;
        // From the refuge, the client stores a snapshot with a 45-second deadline and asks to
        // exit. TickQuestRecoveryEntry opens the mine once the player is back outdoors.
        if(client?.HubCanLaunch==true)
        {
            PlayerProfile profile=Game.instance?.GetPlayerProfile();
            if(profile==null||!VisitChainMarker.TryRead(player,out VisitChainMarker.Record visit)||
                visit.Phase!="hub"||!CharacterSave.TryGetLoadedAccount(player,out CharacterAccount account))
                return QuestRecoveryNotice(Wire("Wait for your saved trader refuge return details to finish loading."));
            // The snapshot records owner, profile, scene, world, the account's dismissal floor and
            // epoch, and the hub visit's run and token. Tick cancels if any of these drift.
            _questRecoveryEntry=new QuestRecoveryEntry{
                Owner=player,Profile=profile,Scene=_world,World=World,Character=player.GetPlayerID(),
                DismissedBefore=account.dismissedBefore,Epoch=account.epoch,
                HubRun=visit.Run,HubToken=visit.Token,Target=target.Copy(),Deadline=Now+45};
            client.Interact(InteractionKind.Exit);
            return QuestRecoveryNotice(Wire("Returning from the trader refuge before reopening your retained mine."));
        }
        return OpenQuestRecovery(target,player);
    }

    private string OpenQuestRecovery(QuestRetainedState target,Player player)
    {
        if(!QuestRecoveryOutdoor(player))
            return QuestRecoveryNotice(Wire("Finish returning to outdoor ground before recovering this mine's belongings."));
        // A portal origin and yaw must be found near the player on entrance-allowed ground before
        // anything is sent.
        if(!PortalPlacement.Find(
            player,out Vector3 origin,out float yaw,
            position=>AllowedEntrance(false,position),true))
            return QuestRecoveryNotice(EntrancePlacementReason(false,target.quest));
        // Any previous opener identity is cleared and the requested quest is recorded before the
        // request goes out.
        _openerRun=_openerToken=""; _requestedQuestPreview=target.quest;
        Request(new RiftWalkPacket{kind="questrecover",character=player.GetPlayerID(),
            questPreview=target.quest,slot=target.slot,run=target.run,hash=target.hash,token=target.token,
            rank=1,origin=origin,yaw=yaw});
        _phase="opening";
        // Host admission can retain the stable scene for up to ten minutes during
        // safe sequential replacement. Keep the local opening ticket until that
        // verdict can arrive instead of abandoning our only retained reference.
        _clientDeadline=Now+610;
        return QuestRecoveryNotice(Wire("Asking the host to reopen your retained mine for recovery."));
    }

    private void TickQuestRecoveryEntry()
    {
        QuestRecoveryEntry entry=_questRecoveryEntry;
        if(entry==null) return;
        Player player=Player.m_localPlayer;
        // Any change to the owner, profile, scene, world, account floor or epoch, or the retained
        // choice, cancels the entry. The entry is never retried automatically.
        if(_disposed||ZNet.instance==null||player==null||!ReferenceEquals(player,entry.Owner)||
            player.GetPlayerID()!=entry.Character||Game.instance?.GetPlayerProfile()!=entry.Profile||
            _world!=entry.Scene||ZNetScene.instance!=entry.Scene||World!=entry.World||player.IsDead()||
            RevivalPlayer.BlocksActions(player)||
            !CharacterSave.TryGetLoadedAccount(player,out CharacterAccount account)||
            account.dismissedBefore!=entry.DismissedBefore||account.epoch!=entry.Epoch||
            !QuestRecoveryChoiceCurrent(entry.Target,out QuestRetainedState current)||
            current.checking||current.legacy||!current.canRecover)
        {
            _questRecoveryEntry=null;
            QuestRecoveryNotice(Wire("Recovery preparation stopped because your character, visit or retained mine changed. Your belongings are preserved."));
            return;
        }
        // If the 45-second deadline passes, the player must choose Recover again.
        if(Now>=entry.Deadline)
        {
            _questRecoveryEntry=null;
            QuestRecoveryNotice(Wire("Your trader refuge return has not finished. Finish returning, then choose Recover belongings again."));
            return;
        }
        // While a visit-chain marker remains, the return is still in progress. The entry waits
        // unless the marker's phase, run or token no longer match the snapshot.
        if(VisitChainMarker.Has(player))
        {
            if(!VisitChainMarker.TryRead(player,out VisitChainMarker.Record visit)||visit.Phase!="hub"||visit.Run!=entry.HubRun||visit.Token!=entry.HubToken)
            {
                _questRecoveryEntry=null;
                QuestRecoveryNotice(Wire("Your saved trader refuge visit changed. Finish that return before choosing recovery again."));
            }
            return;
        }
        // The entry waits silently while the player is teleporting, in a cutscene or not yet
        // outdoors.
        if(player.IsTeleporting()||player.InCutscene()||!QuestRecoveryOutdoor(player)) return;
        // The entry is cleared before the final check, so OpenQuestRecovery is attempted at most
        // once per entry.
        _questRecoveryEntry=null;
        if(!QuestRecoveryRequestContext(out Player latest)||!ReferenceEquals(latest,entry.Owner))
        {
            QuestRecoveryNotice(Wire("Finish the current visit, recovery or preparation first."));
            return;
        }
        OpenQuestRecovery(entry.Target,latest);
    }

    private static long[] QuestRecoveryCharacters(Session session)
    {
        // The HashSet removes duplicate characters. For example, members with characters 5, 7 and
        // 5 who were admitted give two entries. Members who were never admitted, never arrived and
        // are not recovering are left out. The array order follows the set, not the member order.
        HashSet<long> result=new();
        foreach(var member in session.Members.Values)
            if(member.QuestAdmitted||member.Arrived||member.QuestRecovery) result.Add(member.Character);
        long[] array=new long[result.Count];
        result.CopyTo(array);
        return array;
    }

    private static bool QuestMineEmpty(Session session)
    {
        // A mine is empty only when every member is outside and ActualInside finds nobody either.
        foreach(var candidate in session.Members.Values)
            if(candidate.Phase!="outside") return false;
        return !ActualInside(session);
    }

    private QuestRetainedState[] CaptureQuestRecoveryOptions(long peer,long character)
    {
        List<QuestRetainedState> result=new();
        foreach(Session session in _sessions.Values)
        {
            // Only resetting, unpaid, non-endless quest sessions with a ready scene and plan
            // qualify. The peer must be an outside member with this character who was admitted,
            // arrived or is recovering. The reset must allow the run to resume.
            if(!QuestPreviewPlan.ValidQuest(session.QuestPreview)||!session.Resetting||session.Paid||
                session.Endless!=null||session.Scene?.Ready!=true||session.Plan==null||
                !session.Members.TryGetValue(peer,out Member member)||member.Character!=character||
                member.Phase!="outside"||(!member.QuestAdmitted&&!member.Arrived&&!member.QuestRecovery)||
                _reset?.CanResumeQuest(session.Run)!=true) continue;
            bool checking=!_reset.HasRetainedQuestProperty(session.Run);
            bool empty=QuestMineEmpty(session);
            QuestDiscardConsent consent=session.QuestDiscardConsent;
            // A consent made for a different participant set no longer applies, so it is dropped
            // from the session here.
            if(consent!=null&&!consent.Matches(QuestRecoveryCharacters(session)))
                session.QuestDiscardConsent=consent=null;
            bool dismissed=consent?.Approved(character)==true;
            // Reasons are ranked: a property check in progress, then an occupied mine, then
            // pending consent with the remaining count, then the default invitation.
            string reason=checking?Wire("Checking this mine's retained belongings."):
                !empty?Wire("Wait for everyone to leave this mine."):
                consent!=null?Wire("Waiting for {0} participant(s) to choose dismissal. Recovering cancels all pending choices.", consent.Remaining):
                Wire("Recover your belongings, or dismiss the loose drops left in this mine.");
            // Session options can always be recovered. Dismissal needs a finished check, an empty
            // mine and no earlier approval from this character.
            result.Add(new QuestRetainedState{quest=session.QuestPreview,slot=session.Slot,run=session.Run,
                hash=session.Plan.ContentHash,token=member.Token,checking=checking,
                canRecover=true,canDismiss=!checking&&empty&&!dismissed,dismissed=dismissed,
                reason=L.BoundWire(reason,512)});
        }
        // Legacy choices are added only for the host's own peer, and only when no live session
        // still uses that run.
        if(peer==ZNet.GetUID()&&_reset!=null)
        {
            foreach(RiftWalkReset.QuestPropertyChoice legacy in _reset.RetainedQuestChoices())
            {
                bool active=false;
                foreach(Session session in _sessions.Values) if(session.Run==legacy.Run) active=true;
                if(!active) result.Add(new QuestRetainedState{quest=0,slot=legacy.Slot,run=legacy.Run,hash=legacy.Hash,
                    token=legacy.Token,legacy=true,canRecover=false,checking=legacy.Checking,canDismiss=!legacy.Checking,
                    reason=Wire("This older mine cannot reopen after restart. The host may dismiss its loose drops with everyone's permission; graves and containers remain protected.")});
            }
        }
        result.Sort((a,b)=>a.slot.CompareTo(b.slot));
        // After sorting by slot, at most the two lowest slots are kept.
        if(result.Count>2) result.RemoveRange(2,result.Count-2);
        return result.ToArray();
    }

    private void PublishQuestRecoveryChoices()
    {
        foreach(KeyValuePair<long,QuestParticipant> participant in _questParticipants)
            // A verdict may order menus to close. Sending the whole option set to
            // the initiating participant in the same packet can reopen the host
            // inspector, so that message carries no option payload.
            SendQuestState(participant.Key,participant.Value,null);
    }

    private bool QuestChoiceSafe(long peer,Vector3 position,bool alive)
    {
        if(!alive) return false;
        if(peer==ZNet.GetUID())
        {
            if(Player.m_localPlayer==null||Player.m_localPlayer.IsTeleporting()||Player.m_localPlayer.InCutscene())
                return false;
        }
        TrialRuntime runtime=BeyondPlugin.Instance?.Runtime;
        // The peer needs a refuge launch origin, or outdoor ground where rift entry is allowed.
        // Neither this service nor the runtime may be opening or preparing anything.
        return (runtime?.TryHubLaunchOrigin(peer,out _)==true||
            (Outdoor(position)&&runtime?.RiftEntryAllowed(peer,out _)==true))&&
            !HasOpeningOrPreparing&&runtime?.HasOpeningOrPreparing!=true;
    }

    private void HandleQuestRecoveryChoice(long peer,RiftWalkPacket packet)
    {
        // A wrong character or a stale dismissal floor is ignored without any notice.
        if(!PlayerFor(peer,out long character,out Vector3 position,out bool alive)||
            packet.character!=character||packet.dismissedBefore!=CurrentDismissalFloor(character)) return;
        QuestRetainedState option=null;
        // Options are rebuilt from current host state instead of trusting the packet. All five
        // identity fields must match one option.
        foreach(QuestRetainedState candidate in CaptureQuestRecoveryOptions(peer,character))
            if(candidate.run==packet.run&&candidate.slot==packet.slot&&candidate.quest==packet.questPreview&&
                candidate.hash==packet.hash&&candidate.token==packet.token)
            {
                option=candidate;
                break;
            }
        if(option==null)
        {
            Notice(peer,Wire("This retained mine changed. Reopen the quest journal before choosing again."));
            // Republishing lets the client's journal drop the stale option.
            PublishQuestRecoveryChoices(); return;
        }
        if(option.checking||!QuestChoiceSafe(peer,position,alive))
        {
            Notice(peer,Wire("Wait for the mine check and your current travel, opening or recovery to finish."));
            return;
        }
        if(packet.kind=="questrecover")
        {
            // A legacy or unrecoverable option is refused silently.
            if(!option.canRecover||option.legacy) return;
            if(TryRecoverQuestPreview(peer,packet,out string text)) Notice(peer,text);
            else Notice(peer,Wire("This retained mine is no longer available for recovery."));
            PublishQuestRecoveryChoices();
            return;
        }
        if(packet.kind!="questdismiss") return;
        if(!option.canDismiss)
        {
            Notice(peer,option.reason);
            PublishQuestRecoveryChoices();
            return;
        }
        if(option.legacy)
        {
            // Legacy dismissal is accepted only from the host's own peer. It dismisses through the
            // reset with the legacy flag, without collecting consent.
            if(peer!=ZNet.GetUID()) return;
            try
            {
                if(_reset?.DismissQuestItems(option.run,true)!=true)
                {
                    Notice(peer,Wire("This mine is occupied or its recovery changed. No loose items were dismissed."));
                    return;
                }
                Notice(peer,Wire("Dismissal saved. Loose drops will be cleared; graves and containers remain protected."));
            }
            catch(Exception exception)
            {
                _log.LogError("Quest loose-item dismissal checkpoint failed; native property retained: "+exception);
                Notice(peer,Wire("Dismissal could not be saved. The mine and its belongings remain protected."));
            }
            PublishQuestRecoveryChoices();
            return;
        }
        // The live session must still hold this run in the option's slot and still be empty;
        // otherwise the request is dropped.
        if(!_sessions.TryGetValue(option.slot,out Session session)||session.Run!=option.run||!QuestMineEmpty(session))
            return;
        try
        {
            long[] participants=QuestRecoveryCharacters(session);
            // A new consent is created when none exists or when the participant set has changed
            // since the last one.
            if(session.QuestDiscardConsent==null||!session.QuestDiscardConsent.Matches(participants))
                session.QuestDiscardConsent=new QuestDiscardConsent(participants);
            // If Approve returns false, the method returns without notices or republishing.
            if(!session.QuestDiscardConsent.Approve(character)) return;
            if(session.QuestDiscardConsent.Complete)
            {
                // If the reset refuses, the consent is cleared, so every participant must choose
                // again.
                if(_reset?.DismissQuestItems(session.Run,false)!=true)
                {
                    session.QuestDiscardConsent=null;
                    Notice(peer,Wire("The mine changed before dismissal could be saved. Belongings remain protected."));
                    PublishQuestRecoveryChoices();
                    return;
                }
                // Once all participants agree, every member of the session is notified, not only
                // the peer who answered last.
                foreach(var member in session.Members.Values)
                    Notice(member.Peer,Wire("Everyone chose dismissal. Loose drops will be cleared; graves and containers remain protected."));
                session.QuestDiscardConsent=null;
            }
            else Notice(peer,Wire("Your dismissal choice is recorded. Waiting for {0} participant(s); recovery cancels these choices.",session.QuestDiscardConsent.Remaining));
        }
        catch(Exception exception)
        {
            // An exception also clears the consent, so no partial approvals survive a failed
            // checkpoint.
            session.QuestDiscardConsent=null;
            _log.LogError("Quest loose-item dismissal checkpoint failed; native property retained: "+exception);
            Notice(peer,Wire("Dismissal could not be saved. The mine and its belongings remain protected."));
        }
        PublishQuestRecoveryChoices();
    }

    private bool TryQuestMissionHubReturn(Session session,Member member,Vector3 position,bool alive,bool blocked)
    {
        int quest=session.QuestPreview;
        // The handoff applies only to an unpaid, non-endless quest session with a plan for this
        // quest. The member must be eligible and not recovering, with a participant whose progress
        // matches quest, run and the full objective count. It returns false otherwise, and true
        // once the member has been handled.
        if(!QuestPreviewPlan.ValidQuest(quest)||session.Paid||session.Endless!=null||
            session.Plan?.Request.QuestPreview!=quest||member.QuestRecovery||!member.Eligible||
            !_questParticipants.TryGetValue(member.Peer,out QuestParticipant participant)||
            participant.Character!=member.Character||participant.Progress.Quest!=quest||
            participant.Progress.Run!=session.Run||
            participant.Progress.Objectives!=QuestExpeditionProgress.Required(quest))
            return false;
        // Resume a handoff before liveness/position changes can strand a
        // provisional InteractionBlock invisibly or leave a live controller paused.
        if(member.Phase is "hub" or "hubreturn" or "hubcancel")
        {
            // Members already in a refuge phase get their current phase sent again.
            Send(member.Peer,Bound(session,member,member.Phase));
            return true;
        }
        TrialRuntime runtime=BeyondPlugin.Instance?.Runtime;
        // An outside member who has already reached the refuge for this run is told "hubdone".
        if(member.Phase=="outside"&&runtime?.HubArrived(member.Peer,session.Run)==true)
        {
            Send(member.Peer,Bound(session,member,"hubdone")); return true;
        }
        // The return point is checked only for a live, non-downed member inside a ready,
        // non-closing, non-resetting session, at a position the host contains.
        if(session.Closing||session.Resetting||member.Phase!="inside"||!alive||
            RevivalService.IsDowned(session.Run,member.Character)||
            session.Scene?.Ready!=true||!HostReady(session)||!HostContains(session,position))
            return false;
        (float x,float y,float z)=QuestLandscapeLayout.For(quest).Exit;
        // The member must be within 6 units of the layout's exit point, which is lifted 0.15 above
        // the floor and mapped into the room.
        if(Vector3.Distance(position,session.Scene.RoomPoint(0,new Vector3(x,y+0.15f,z)))>6) return false;
        // The return is refused with a notice, but still reports as handled, while menus are
        // blocking or an item claim is in progress.
        if(blocked||participant.Progress.Claiming)
        {
            Notice(member.Peer,Wire("Finish the current item restoration or close other menus before returning to the traders."));
            return true;
        }
        try
        {
            // The phase is set to "hub" with a 645-second deadline and a 2-second resend before
            // the grant is tried. A failed grant restores "inside" and clears the deadline.
            member.Phase="hub";
            member.Deadline=Now+645;
            member.NextSend=Now+2;
            string text=Wire("The Beyond host is not ready.");
            if(runtime?.TryGrantRiftHub(member.Peer,session.Run,member.Origin,out text,10)!=true)
            {
                member.Phase="inside";
                member.Deadline=0;
                Notice(member.Peer,Wire("The trader refuge is not ready yet: {0}",Arg(text)));
                return true;
            }
            // The member is marked departed only after the grant succeeds, and only then is the
            // "hub" phase sent.
            QuestDeparted(session,member);
            Send(member.Peer,Bound(session,member,"hub"));
        }
        catch(Exception exception)
        {
            _log.LogError("Quest trader handoff paused; exact visit/return evidence retained: "+exception);
            // After an exception the member is still marked departed. AbortHub then returns them
            // through their saved visit.
            QuestDeparted(session,member);
            AbortHub(session,member,Wire("The trader transfer could not finish. Returning through your saved visit details."));
        }
        return true;
    }

    internal int QuestAvailable=>_questJourney.next;
    /// <summary>
    /// Objectives count only for the current run; any other run reports zero.
    /// </summary>
    internal int QuestObjectives=>_questJourney.run==_run?_questJourney.objectives:0;
    /// <summary>
    /// While inside, the journal shows objective progress instead of the stored status.
    /// </summary>
    internal string QuestJournalStatus=>_phase=="inside"?QuestObjectiveStatus:Resolve(_status);
    internal bool QuestRecoveryVisit=>_questRecoveryVisit;

    internal Beyond.Core.QuestMapObjectiveStage QuestGuidanceStage
    {
        get
        {
            int quest=CurrentQuestPreview;
            if(!QuestPreviewPlan.ValidQuest(quest)) return QuestMapObjectiveStage.None;
            // Used counts only outside recovery visits, when the journey's run and quest match
            // this scene and the journey belongs to the local player.
            bool used=!_questRecoveryVisit&&_questJourney.run==_run&&_questJourney.quest==quest&&
                _questClientCharacter!=0&&_questClientCharacter==Player.m_localPlayer?.GetPlayerID();
            // Each scene flag counts only when _questSceneRun is the current run, so flags from an
            // earlier scene cannot advance the stage.
            return QuestMapObjectives.Select(
                quest,QuestObjectives,used,_questJourney.used,
                _questJourney.claiming,_questSceneRun==_run&&_questCageOpen,
                _questSceneRun==_run&&_questForgeOpen,
                _questSceneRun==_run&&_questMinerArrived,
                _questSceneRun==_run&&_questBalrogShielded);
        }
    }
}
