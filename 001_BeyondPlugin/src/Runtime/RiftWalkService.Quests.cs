/*
 * Runs the quest side of rift visits. On the host, a per-session tick passes the positions of
 * current fighters to the ambush (preview 1), rescue (preview 2) or Balrog (preview 3) director.
 * It uses the results to advance each participant's progress and to either reset the session or
 * publish throttled scene packets. On the client, scene packets set local cage, forge and miner
 * flags, and mirror requests are answered with a captured weapon. Developer quest entry and
 * retained-belongings recovery each store an entry record that a tick method rechecks against the
 * captured player, profile, scene and world; any change cancels it. Quest portal art is prepared
 * in steps and retried after a delay when it fails.
 */
using System;
using System.Collections.Generic;
using Beyond.Core;
using Beyond.Plugin.Integration;
using Beyond.Plugin.World;
using PassiveTree.UI;
using UnityEngine;

namespace Beyond.Plugin.Runtime;

internal sealed partial class RiftWalkService
{
    /// <summary>
    /// Host tick for one session. Only one QuestPreview value matches, so `failed` comes from at
    /// most one director. Fighters are keyed by character id, not peer, because the directors track
    /// characters.
    /// </summary>
    void TickQuestCombat(Session s)
    {
        if (!s.EverEntered || s.Closing || s.Resetting || !HostReady(s) || s.Scene == null) return;
        // Recovery-only visits run no encounter; they only keep receiving scene packets.
        if (s.QuestRecoveryOnly)
        {
            PublishQuestScene(s);
            return;
        }
        var combat = new List<(long id,Vector3 position)>();
        foreach (Member m in s.Members.Values)
            if (QuestFighter(s, m, out Vector3 p)) combat.Add((m.Character, p));
        bool failed = false;
        if (s.QuestPreview == 1 && s.Ambush != null)
        {
            s.Ambush.Tick(combat);
            failed = s.Ambush.Failed;
        }
        if (s.QuestPreview == 2 && s.Rescue != null)
        {
            s.Rescue.Tick(combat);
            failed = s.Rescue.Failed;
            // Passes the current Rescued flag on every tick, so the scene cage follows the
            // director's state.
            s.Scene.SetQuestCageOpen(s.Rescue.Rescued);
            // Once the guards are clear but the captive is still caged, each fighting participant
            // without the OpenCage objective is credited. The participant's stored character must
            // equal the member's current one, so a different character on the same peer gets no
            // credit. A state packet is sent only when ClearRescueGuards returns true.
            if (s.Rescue.Clear && !s.Rescue.Rescued)
                foreach (Member m in s.Members.Values)
                    if (QuestFighter(s,m,out _) && _questParticipants.TryGetValue(m.Peer,out QuestParticipant? q) && q.Character==m.Character && (q.Progress.Objectives&QuestObjective.OpenCage)==0 && q.Progress.ClearRescueGuards(s.Run,true,true))
                        SendQuestState(m.Peer,q,Bound(s,m,"queststate"));
            // Escort credit needs a fighter within 24 units of the freed NPC. For example, a
            // fighter 20 units away qualifies and one 30 units away does not. Members that already
            // hold EscortMiner are skipped.
            if (s.Rescue.Rescued && !s.Rescue.EscortArrived && s.Rescue.NpcPosition is { } at)
                foreach (Member m in s.Members.Values)
                    if (QuestFighter(s,m,out Vector3 p) && Vector3.Distance(p,at)<=24f && _questParticipants.TryGetValue(m.Peer,out QuestParticipant? q) && q.Character==m.Character && (q.Progress.Objectives&QuestObjective.EscortMiner)==0)
                    {
                        // Guard clearing is applied first and its result is ignored. Only
                        // JoinRescue's result decides whether a state packet goes out.
                        q.Progress.ClearRescueGuards(s.Run,true,true);
                        if(q.Progress.JoinRescue(s.Run,true,true,true)) SendQuestState(m.Peer,q,Bound(s,m,"queststate"));
                    }
        }
        if (s.QuestPreview == 3 && s.Balrog != null)
        {
            s.Balrog.Tick(combat);
            failed = s.Balrog.Failed;
            // QuestBossPublished latches, so the defeat block runs once per session even though
            // Defeated stays true on later ticks.
            if (s.Balrog.Defeated && !s.QuestBossPublished)
            {
                s.QuestBossPublished = true;
                s.Scene.SetQuestForgeOpen(true);
                // A member who earned the victory is credited even when no longer a current
                // fighter. A current fighter is credited even without a victory.
                foreach (Member m in s.Members.Values)
                    if (s.Balrog.EarnedVictory(m.Character) || QuestFighter(s,m,out _))
                        if(_questParticipants.TryGetValue(m.Peer,out QuestParticipant? q) && q.Character==m.Character && q.Progress.DefeatBalrog(s.Run,true,true))
                        {
                            if(s.Balrog.EarnedVictory(m.Character))
                            {
                                // Only victory earners get a stored victory packet.
                                // PublishQuestScene resends it with every scene publish.
                                q.BossVictory=Bound(s,m,"questvictory");
                                q.BossVictory.questVictoryXp=s.Balrog.VictoryXp(m.Character);
                            }
                            SendQuestState(m.Peer,q,Bound(s,m,"queststate"));
                            Notice(m.Peer,L.Wire("The Balrog has fallen. The forge seal is broken."));
                        }
            }
        }
        // A failed encounter resets the session instead of publishing a scene for it.
        if (failed)
        {
            BeginReset(s, "The quest encounter could not continue safely. Returning players; belongings are preserved.");
        }
        else
            PublishQuestScene(s);
    }

    /// <summary>
    /// Throttled to one publish per 2 units of Now: publishing at Now=10 sets the next allowed time
    /// to 12. Only members in the "inside" phase receive packets.
    /// </summary>
    void PublishQuestScene(Session s)
    {
        if (Now < s.NextQuestScene) return;
        s.NextQuestScene = Now + 2;
        foreach (Member m in s.Members.Values)
            if (m.Phase == "inside")
            {
                Send(m.Peer, Bound(s, m, "questscene"));
                if (_questParticipants.TryGetValue(m.Peer,out QuestParticipant? q) && q.BossVictory!=null) Send(m.Peer,q.BossVictory);
            }
    }

    /// <summary>
    /// The rescue director decides whether release is allowed and supplies the denial text. On
    /// success the cage opens, the interaction is marked used and shared, and a scene packet goes
    /// at once to every inside member. This path does not touch NextQuestScene, so it bypasses the
    /// publish throttle.
    /// </summary>
    void ReleaseQuestCaptive(Session session, Member member, Vector3 position)
    {
        QuestRescueDirector? rescue = session.Rescue;
        // Needs a value because TryRelease is skipped when rescue is null; the denial is read only
        // when rescue exists.
        string denial = "";
        if (rescue == null || !rescue.TryRelease(position, out denial))
        {
            Notice(member.Peer, rescue == null ? L.Wire("The rescue is not ready.") : denial);
            return;
        }
        session.Scene.SetQuestCageOpen(true);
        session.QuestInteractionUsed = true; ShareQuestInteraction(session,1);
        foreach (Member other in session.Members.Values)
            if (other.Phase == "inside") Send(other.Peer, Bound(session,other,"questscene"));
    }

    /// <summary>
    /// Reads the slot (default -1) and run stored on the dying actor's ZDO. Deaths from another
    /// run, or from closing or resetting sessions, are ignored. Both directors are offered the
    /// death, and either may be null.
    /// </summary>
    void ObserveQuestNativeDeath(ZDO actor)
    {
        int slot = actor.GetInt("mellarel.beyond.rift.slot",-1);
        if (!_sessions.TryGetValue(slot,out Session? session) || session.Run!=actor.GetString("mellarel.beyond.rift.run","") || session.Closing || session.Resetting) return;
        session.Rescue?.ObserveDeath(actor);
        session.Balrog?.ReportDeath(actor);
    }

    /// <summary>
    /// Returns false for an unknown slot, a run mismatch or a non-quest session. Returns true once
    /// the packet belongs to a quest session, even while it is closing and the death is dropped. A
    /// death reaches a director only when the packet hash equals that director's ContentHash.
    /// </summary>
    bool AcceptQuestNativeDeath(long peer,RiftWalkPacket packet)
    {
        if(!_sessions.TryGetValue(packet.slot,out Session? session) || session.Run!=packet.run || session.QuestPreview==0) return false;
        if (session.Closing || session.Resetting) return true;
        if(session.QuestPreview==2 && session.Rescue?.ContentHash==packet.hash) session.Rescue.ReportDeath(peer,packet.actor,packet.user,packet.serial,packet.questNativeDeath);
        if(session.QuestPreview==3 && session.Balrog?.ContentHash==packet.hash) session.Balrog.ReportDeath(peer,packet.actor,packet.user,packet.serial,packet.questNativeDeath);
        return true;
    }

    /// <summary>
    /// Client side. Every flag resets when the run changes. After that, most flags only latch true,
    /// so a later packet with freed=false leaves an opened cage open. Only the Balrog shield
    /// follows each packet as sent.
    /// </summary>
    void ApplyQuestScene(RiftWalkPacket packet)
    {
        if (!Matches(packet) || _localScene?.Ready!=true || !QuestPreviewPlan.ValidQuest(packet.questPreview)) return;
        if (_questSceneRun!=packet.run)
        {
            _questSceneRun=packet.run;
            _questCageOpen=_questForgeOpen=_questMinerArrived=_questBalrogShielded=_questInteractionUsed=_questMinerFinishing=false;
            _questAltarOpenPending="";
        }
        _questCageOpen |= packet.questRescueFreed; _questForgeOpen |= packet.questBossDefeated;
        _questMinerArrived |= packet.questRescueArrived;
        // Because && binds tighter than ||, freeing the captive in preview 2 counts as interaction
        // used even when the packet's own flag is false.
        _questInteractionUsed |= packet.questInteractionUsed||packet.questPreview==2&&packet.questRescueFreed;
        _questMinerFinishing |= packet.questRescueFinishing;
        _questBalrogShielded=packet.questBalrogShielded;
        _localScene.SetQuestCageOpen(_questCageOpen);
        _localScene.SetQuestForgeOpen(_questForgeOpen);
        UpdateQuestInteractions();
    }

    /// <summary>
    /// Returns a message for the player. Checks run from cheapest to most specific: the quest
    /// number, host and cheat state, busy state, preview service, retained belongings, loaded
    /// character and, last, the developer chapter. The participant's ClaimToken is cleared and the
    /// state is pushed before the preview is requested.
    /// </summary>
    internal string RequestQuestDeveloper(int quest)
    {
        if (!QuestPreviewPlan.ValidQuest(quest))
            return L.Wire("Choose a quest from 1 to 3.");
        Player? player = Player.m_localPlayer;
        PlayerProfile? profile=Game.instance?.GetPlayerProfile();
        if (_disposed || ZNet.instance?.IsServer()!=true || Console.instance?.IsCheatsEnabled()!=true || player==null || profile==null || !profile.m_usedCheats || _world!=ZNetScene.instance || !ServerCharacterOperations.LocalAuthority(player))
            return L.Wire("Use devcommands as the local host with a loaded local character. Developer quests mark that character as having used cheats.");
        if (BusyLocal || QuestAltarService.InventoryBlocked(player)) return L.Wire("Finish the current visit, recovery, preparation or item restoration first.");
        if (!QuestPreviewService.CanOpen(out string deny)) return L.Wire(deny);
        if (CanRecoverQuestPreview(quest)||QuestRetainedCheckPending(quest)) return L.Wire("Recover this quest's retained belongings before starting a developer chapter.");
        long user=ZNet.GetUID(),character=player.GetPlayerID();
        if (!PlayerFor(user,out long currentCharacter,out _,out bool ready) || !ready || currentCharacter!=character)
            return L.Wire("Wait until your living character has finished loading or travelling.");
        QuestParticipant? progress=QuestParticipantFor(user,character);
        if(progress==null || !progress.Progress.SelectDeveloperChapter(quest))
            return L.Wire("Finish the pending quest altar restoration before selecting a developer chapter.");
        progress.ClaimToken=""; SendQuestState(user,progress,null);
        string result=RequestQuestPreview(quest);
        // The auto-entry record is kept only when the request actually moved into opening for this
        // same quest. Any other result returns its message with no auto-entry.
        if (_phase=="opening" && _requestedQuestPreview==quest)
            _developerQuestEntry=new()
            {
                Owner=player,Profile=profile,Scene=_world,World=World,Character=character,Quest=quest,Deadline=_clientDeadline
            };
        return result;
    }

    /// <summary>
    /// Dropping the record is the whole cancellation; nothing else is undone.
    /// </summary>
    internal void CancelQuestDeveloperEntry() => _developerQuestEntry=null;

    /// <summary>
    /// Each tick rechecks every identity captured in the entry and cancels on any change or once
    /// the deadline passes. Until the session and gate are ready it just returns and waits. It
    /// enters only when the player stands within 6 units of the gate and no blocking UI is open.
    /// </summary>
    internal void TickQuestDeveloperEntry()
    {
        DeveloperQuestEntry? entry=_developerQuestEntry;
        if(entry==null) return;
        Player? player=Player.m_localPlayer;
        if(_disposed || ZNet.instance?.IsServer()!=true || Console.instance?.IsCheatsEnabled()!=true ||
           player==null || player!=entry.Owner || player.GetPlayerID()!=entry.Character ||
           Game.instance?.GetPlayerProfile()!=entry.Profile || !entry.Profile.m_usedCheats ||
           _world!=entry.Scene || ZNetScene.instance!=entry.Scene || World!=entry.World ||
           !ServerCharacterOperations.LocalAuthority(player) || player.IsDead() || player.IsTeleporting() ||
           player.InCutscene() || RevivalPlayer.BlocksActions(player) || HasMarker || (_phase is not "opening" and not "preparing" and not "prepared") ||
           Now>=entry.Deadline)
        {
            CancelQuestDeveloperEntry();
            return;
        }
        // Waits without cancelling until both opener identifiers have their full 32-character
        // length.
        if(_openerRun.Length!=32 || _openerToken.Length!=32) return;
        // The first complete run and token are bound into the entry; after that, any change to
        // them cancels.
        if(entry.Run.Length==0) { entry.Run=_openerRun; entry.Token=_openerToken; }
        if(_openerRun!=entry.Run || _openerToken!=entry.Token || _requestedQuestPreview!=entry.Quest ||
           !_sessions.TryGetValue(_openerSlot,out Session? session) || session.Run!=entry.Run || session.Opener!=ZNet.GetUID() ||
           session.QuestPreview!=entry.Quest || session.Paid || session.Endless!=null || session.Closing || session.Resetting ||
           session.QuestRecoveryOnly || !session.Members.TryGetValue(ZNet.GetUID(),out Member? local) || local.Character!=entry.Character ||
           local.Token!=entry.Token || local.QuestRecovery)
        {
            CancelQuestDeveloperEntry();
            return;
        }
        // An unpublished session is waited on. A published one whose gate time has passed cancels.
        if(!session.Published) return;
        if(Now>=session.GateUntil) { CancelQuestDeveloperEntry(); return; }
        // These readiness checks only delay entry; they never cancel.
        if(_phase!="prepared" || !LocalReady || !QuestPortalArtReady || !HostReady(session) || !local.Ready || local.Phase!="ready") return;
        if(_run!=entry.Run || _token!=entry.Token || _slot!=session.Slot || _admissionPlan?.Request.QuestPreview!=entry.Quest ||
           _paidLocal || !_gates.TryGetValue(_slot,out Gate? gate) || gate.Packet.run!=entry.Run ||
           gate.Packet.hash!=_hash || gate.Packet.questPreview!=entry.Quest || gate.Packet.paid || gate.Packet.endless ||
           gate.Expires<=Now || gate.Portal?.PresentationReady!=true) return;
        // A player 5 units from the gate origin continues. At 7 units the automatic entry is
        // abandoned and the player is told to enter by hand.
        if(Vector3.Distance(player.transform.position,gate.Packet.origin)>6f)
        {
            CancelQuestDeveloperEntry();
            Feedback(L.Wire("Your quest entrance is ready. Approach it and use E to enter."));
            return;
        }
        if(Console.IsVisible() || MenuInput.OtherUi || InventoryGui.IsVisible() ||
           TreeWindow.IsOpen || QuestAltarService.InventoryBlocked(player)) return;
        // Cleared before Enter, so each entry record leads to at most one entry attempt.
        CancelQuestDeveloperEntry();
        Feedback(Enter(_slot,false));
    }

    /// <summary>
    /// Only Balrog sessions send requests. The request goes to the first member with that character
    /// who passes QuestFighter, and the nonce travels with it so the reply can be matched.
    /// </summary>
    void RequestQuestMirrorWeapon(Session session,long character,string nonce)
    {
        if(session.QuestPreview!=3 || session.Closing || session.Resetting) return;
        foreach(Member member in session.Members.Values)
            if(member.Character==character && QuestFighter(session,member,out _))
            {
                RiftWalkPacket request=Bound(session,member,"mirrorrequest");
                request.questMirrorNonce=nonce;
                Send(member.Peer,request);
                return;
            }
    }

    /// <summary>
    /// Client reply to a mirror request. The capture is cached per run, nonce and character, so a
    /// repeated request reuses it. A failed capture logs and sends nothing.
    /// </summary>
    void ReplyQuestMirrorWeapon(RiftWalkPacket packet)
    {
        Player? player=Player.m_localPlayer;
        bool uberRequest=IsUberMirrorRequest(packet);
        // Because && binds tighter than ||, an uber request skips only the quest-3 and recovery
        // checks. Matches, the 32-character nonce and the character match apply to every request.
        if(player==null || player.IsDead() || player.GetHealth()<=0f ||
           _phase!="inside" || !HasMarker || !Inside ||
           (!uberRequest && (CurrentQuestPreview!=3 || _questRecoveryVisit || packet.questPreview!=3) || !Matches(packet) ||
            packet.questMirrorNonce.Length!=32 || packet.character!=player.GetPlayerID())) return;
        if(_mirrorReplyRun!=packet.run || _mirrorReplyNonce!=packet.questMirrorNonce || _mirrorReplyCharacter!=packet.character)
            try
            {
                (_mirrorReplyWeapon,_mirrorReplyDamage,_mirrorReplyBuild)=QuestPlayerMirrorAppearance.CaptureWeapon(player);
                // Cache keys are written only after a successful capture, so a failed capture is
                // retried on the next request.
                _mirrorReplyRun=packet.run; _mirrorReplyNonce=packet.questMirrorNonce; _mirrorReplyCharacter=packet.character;
            }
            catch(Exception exception) { _log.LogWarning("Quest mirror weapon capture unavailable: "+exception.Message); return; }
        RiftWalkPacket reply=Local("mirrorweapon");
        reply.questPreview=packet.questPreview; reply.character=packet.character;
        // Uber replies echo the stream and epoch fields from the request.
        if(uberRequest)
        {
            reply.streamBoss=packet.streamBoss; reply.streamDrop=packet.streamDrop;
            reply.streamHash=packet.streamHash; reply.streamBossEpoch=packet.streamBossEpoch;
            reply.characterEpoch=packet.characterEpoch;
        }
        reply.dismissedBefore=packet.dismissedBefore;
        reply.questMirrorNonce=packet.questMirrorNonce; reply.questMirrorWeapon=_mirrorReplyWeapon;
        // Cloned so the reply never shares the cached arrays.
        reply.questMirrorDamage=(float[])_mirrorReplyDamage.Clone(); reply.questMirrorBuild=(float[])_mirrorReplyBuild.Clone();
        SendRequest(reply);
    }

    /// <summary>
    /// Admissions with no quest, or with no plan at all, count as ready without any portal art.
    /// </summary>
    bool QuestPortalArtReady
    {
        get
        {
            int quest=_admissionPlan?.Request.QuestPreview ?? 0;
            return quest<=0 || _questPortalArt?.Ready==true;
        }
    }

    /// <summary>
    /// Returns whether the art is ready and calls are skipped until the retry time. The art is
    /// acquired once and advanced one Step per call. On an exception, failed gate and exit portals
    /// are released, the art is disposed, and a retry is scheduled 2 units later.
    /// </summary>
    bool PrepareQuestPortalArt()
    {
        if(Now<_questPortalArtRetryAt) return false;
        try
        {
            _questPortalArt ??= RiftWalkPortal.AcquireQuestArt();
            _questPortalArt.Step();
            if(!_questPortalArt.Ready)
                _status=L.Wire("Preparing the quest portal...");
            return _questPortalArt.Ready;
        }
        catch(Exception exception)
        {
            ReleaseFailedQuestPortalArt();
            _questPortalArt?.Dispose(); _questPortalArt=null;
            _questPortalArtRetryAt=Now+2;
            QuestPortalDeferred(exception.GetBaseException().Message);
            return false;
        }
    }

    void ReleaseFailedQuestPortalArt()
    {
        foreach(Gate gate in _gates.Values)
        {
            RiftWalkPortal? portal=gate.Portal;
            // A null portal makes the comparison false, so only existing quest portals that report
            // a failure reason are disposed.
            if(gate.Packet.questPreview>0 && portal?.FailureReason.Length>0)
            {
                portal.Dispose(); gate.Portal=null;
                // Each released portal gets the same 2-unit retry delay as the art.
                gate.PortalRetryAt=Now+2;
            }
        }
        RiftWalkPortal? exit=_exitPortal;
        if(exit?.FailureReason.Length>0)
        {
            exit.Dispose(); _exitPortal=null;
            _exitPortalRetryAt=Now+2;
        }
    }

    /// <summary>
    /// The status is always updated, but the same reason is logged at most once per 10 units. For
    /// example, the same reason at Now=3 and Now=8 logs once, while a new reason logs immediately.
    /// </summary>
    void QuestPortalDeferred(string reason)
    {
        _status=L.Wire("The quest portal's appearance is delayed. Return and cancellation remain available.");
        if(reason==_questPortalFailure && Now<_questPortalLogAt) return;
        _questPortalFailure=reason;
        _questPortalLogAt=Now+10;
        _log.LogWarning("Quest portal appearance deferred: "+reason+"; occupied support, host timers and return processing remain active.");
    }

    void ReleaseQuestPortalArt()
    {
        _questPortalArt?.Dispose(); _questPortalArt=null;
        // Resetting the retry time to 0 lets the next preparation start at once.
        _questPortalArtRetryAt=0;
    }

    internal string QuestRecoveryStatus => L.Resolve(_status);
    /// <summary>
    /// Refreshes the selected character first, then returns copies so callers cannot change the
    /// cached retained states.
    /// </summary>
    internal QuestRetainedState[] QuestRecoveryTargets
    {
        get
        {
            SelectQuestCharacter();
            return Array.ConvertAll(_questRetained,retained=>retained.Copy());
        }
    }

    /// <summary>
    /// Returns a copy of the first retained state for the quest, or null for an invalid quest or no
    /// match.
    /// </summary>
    internal QuestRetainedState? QuestRecovery(int quest)
    {
        if (!QuestPreviewPlan.ValidQuest(quest)) return null;
        SelectQuestCharacter();
        foreach (QuestRetainedState retained in _questRetained)
            if (retained.quest==quest) return retained.Copy();
        return null;
    }

    /// <summary>
    /// Matches by run only; identity is compared separately by QuestRecoveryChoiceCurrent.
    /// </summary>
    internal QuestRetainedState? QuestRecovery(QuestRetainedState? target)
    {
        if (target == null)
            return null;
        SelectQuestCharacter();
        foreach (QuestRetainedState retained in _questRetained)
            if (retained.run==target.run)
                return retained.Copy();
        return null;
    }

    /// <summary>
    /// Returns true, after clearing all cached recovery data, when the player, profile, scene or
    /// world differs from the captured one. Returns false when nothing changed.
    /// </summary>
    bool SelectQuestRecoveryContext()
    {
        Player? player=Player.m_localPlayer;
        PlayerProfile? profile=Game.instance?.GetPlayerProfile();
        ZNetScene? scene=ZNetScene.instance;
        long world=ZNet.instance?.GetWorldUID()??0;
        if(_questRecoveryOwner==player && _questRecoveryProfile==profile &&
           _questRecoveryScene==scene && _questRecoveryWorld==world)
            return false;
        ClearQuestRecoveryContext();
        _questRecoveryOwner=player; _questRecoveryProfile=profile;
        _questRecoveryScene=scene; _questRecoveryWorld=world;
        return true;
    }

    void ClearQuestRecoveryContext()
    {
        _questRetained=[]; _questRecoveryEntry=null;
        _questRecoveryOwner=null; _questRecoveryProfile=null;
        _questRecoveryScene=null; _questRecoveryWorld=0;
    }

    /// <summary>
    /// Stores the text as status and returns it, so request methods can report and return in one
    /// step.
    /// </summary>
    string QuestRecoveryNotice(string text)
    {
        _status=text;
        return text;
    }

    /// <summary>
    /// The caller's target must be valid, and the latest retained state for its run must share its
    /// identity. The fresh copy is returned so later checks use current flags rather than the
    /// caller's stale ones.
    /// </summary>
    bool QuestRecoveryChoiceCurrent(QuestRetainedState? target,out QuestRetainedState? current)
    {
        current=null;
        if(target==null || !QuestRetainedState.Valid(new[]{target})) return false;
        QuestRetainedState? latest=QuestRecovery(target);
        if(latest==null || !target.SameIdentity(latest)) return false;
        current=latest;
        return true;
    }

    /// <summary>
    /// Assigns the player even when it returns false, but callers use the player only after it
    /// returns true.
    /// </summary>
    bool QuestRecoveryRequestContext(out Player? player)
    {
        player=Player.m_localPlayer;
        return !_disposed && ZNet.instance!=null && _world==ZNetScene.instance && player!=null &&
               player.GetPlayerID()!=0 && !player.IsDead() && !player.IsTeleporting() && !player.InCutscene() &&
               !RevivalPlayer.BlocksActions(player) && !BusyLocal && !QuestAltarService.InventoryBlocked(player);
    }

    /// <summary>
    /// Rejects interiors, non-outdoor positions and any visit or rift marker. The hub return key is
    /// built with the invariant culture so the world number is always formatted the same way.
    /// </summary>
    bool QuestRecoveryOutdoor(Player player)
    {
        if(player.InInterior() || !Outdoor(player.transform.position) || VisitChainMarker.Has(player) || RiftVisitMarker.Has(player)) return false;
        string hubReturnKey="mellarel.beyond.return."+World.ToString(System.Globalization.CultureInfo.InvariantCulture);
        return !player.m_customData.ContainsKey(hubReturnKey) &&
               BeyondPlugin.Instance?.Runtime?.Realm?.HasMarker != true &&
               BeyondPlugin.Instance?.Runtime?.Client?.HubVisit != true;
    }

    /// <summary>
    /// Checks run in order: a current choice, dismissal eligibility, request context, then
    /// location. Either the hub can launch or the player is outdoors. The request carries the
    /// target's slot, run, hash and token so the host can match it exactly.
    /// </summary>
    internal string RequestQuestDismissal(QuestRetainedState? target)
    {
        if(!QuestRecoveryChoiceCurrent(target,out QuestRetainedState? retained))
            return QuestRecoveryNotice(L.Wire("This retained visit changed. Review the current choices before trying again."));
        if(retained!.checking || retained.dismissed || !retained.canDismiss) return QuestRecoveryNotice(
            retained.reason.Length>0 ? retained.reason : L.Wire("This mine is not ready for dismissal."));
        if(!QuestRecoveryRequestContext(out Player? player))
            return QuestRecoveryNotice(L.Wire("Finish the current visit, recovery or preparation first."));
        if(BeyondPlugin.Instance?.Runtime?.Client?.HubCanLaunch != true && !QuestRecoveryOutdoor(player!))
            return QuestRecoveryNotice(L.Wire("Use clear outdoor ground or finish arriving at the trader refuge."));
        Request(new()
        {
            kind="questdismiss",character=player!.GetPlayerID(),questPreview=target!.quest,
            slot=target.slot,run=target.run,hash=target.hash,token=target.token
        });
        return QuestRecoveryNotice(L.Wire("Requesting dismissal of this mine's loose items. The host will check every participant's choice."));
    }

    /// <summary>
    /// Legacy and unrecoverable states are refused before the checking state. From the trader
    /// refuge, the character's account epoch and hub visit are captured, the refuge is exited, and
    /// TickQuestRecoveryEntry finishes within 45 units. Otherwise recovery opens at once.
    /// </summary>
    internal string RequestQuestRecovery(QuestRetainedState? target)
    {
        if(!QuestRecoveryChoiceCurrent(target,out QuestRetainedState? retained))
            return QuestRecoveryNotice(L.Wire("This retained visit changed. Review the current choices before trying again."));
        if(retained!.legacy || !retained.canRecover)
            return QuestRecoveryNotice(retained.reason.Length>0 ? retained.reason : L.Wire("This retained mine cannot be reopened for recovery."));
        if (retained.checking) return QuestRecoveryNotice(
            retained.reason.Length>0 ? retained.reason : L.Wire("The host is still checking this mine's belongings."));
        if(!QuestRecoveryRequestContext(out Player? player))
            return QuestRecoveryNotice(L.Wire("Finish the current visit, recovery or preparation first."));
        if(BeyondPlugin.Instance?.Runtime?.Client is { } client && client.HubCanLaunch)
        {
            PlayerProfile? profile=Game.instance?.GetPlayerProfile();
            if(profile==null || !VisitChainMarker.TryRead(player!,out VisitChainMarker.Record chain) || chain.Phase!="hub" ||
               !CharacterSave.TryGetLoadedAccount(player!,out CharacterAccount account))
                return QuestRecoveryNotice(L.Wire("Wait for your saved trader refuge return details to finish loading."));
            _questRecoveryEntry=new()
            {
                Owner=player!,Profile=profile,Scene=_world,World=World,Character=player.GetPlayerID(),
                DismissedBefore=account.dismissedBefore,Epoch=account.epoch,HubRun=chain.Run,HubToken=chain.Token,
                Target=target!.Copy(),Deadline=Now+45
            };
            client.Interact(InteractionKind.Exit);
            return QuestRecoveryNotice(L.Wire("Returning from the trader refuge before reopening your retained mine."));
        }
        return OpenQuestRecovery(target!,player!);
    }

    /// <summary>
    /// Needs outdoor ground and a valid entrance placement. The request asks the host to reopen at
    /// the found origin and yaw, and the client waits up to 610 units in the opening phase.
    /// </summary>
    string OpenQuestRecovery(QuestRetainedState target,Player player)
    {
        if(!QuestRecoveryOutdoor(player))
            return QuestRecoveryNotice(L.Wire("Finish returning to outdoor ground before recovering this mine's belongings."));
        if(!PortalPlacement.Find(player,out Vector3 origin,out float yaw,v=>AllowedEntrance(false,v),true))
            return QuestRecoveryNotice(EntrancePlacementReason(false,target.quest));
        // Clearing the opener identifiers makes code that waits on them hold until the host sends
        // fresh ones.
        _openerRun=_openerToken=""; _requestedQuestPreview=target.quest;
        Request(new()
        {
            kind="questrecover",character=player.GetPlayerID(),questPreview=target.quest,
            slot=target.slot,run=target.run,hash=target.hash,token=target.token,
            rank=1,origin=origin,yaw=yaw
        });
        _phase="opening"; _clientDeadline=Now+610;
        return QuestRecoveryNotice(L.Wire("Asking the host to reopen your retained mine for recovery."));
    }

    /// <summary>
    /// Cancels with a notice when the character, account epoch, retained state or deadline no
    /// longer fits. While the hub marker remains, it waits, but cancels if that hub visit changed.
    /// Once the player is outdoors and settled, it makes a single recovery attempt.
    /// </summary>
    void TickQuestRecoveryEntry()
    {
        QuestRecoveryEntry? entry=_questRecoveryEntry;
        if(entry==null) return;
        Player? player=Player.m_localPlayer;
        if(_disposed || ZNet.instance==null || player==null || player!=entry.Owner ||
           player.GetPlayerID()!=entry.Character ||
           Game.instance?.GetPlayerProfile()!=entry.Profile || _world!=entry.Scene ||
           ZNetScene.instance!=entry.Scene || World!=entry.World || player.IsDead() ||
           RevivalPlayer.BlocksActions(player) || !CharacterSave.TryGetLoadedAccount(player,out CharacterAccount account) ||
           account.dismissedBefore!=entry.DismissedBefore || account.epoch!=entry.Epoch ||
           !QuestRecoveryChoiceCurrent(entry.Target,out QuestRetainedState? retained) ||
           retained!.checking || retained.legacy || !retained.canRecover)
        {
            _questRecoveryEntry=null;
            QuestRecoveryNotice(L.Wire("Recovery preparation stopped because your character, visit or retained mine changed. Your belongings are preserved."));
            return;
        }
        if(Now>=entry.Deadline)
        {
            _questRecoveryEntry=null;
            QuestRecoveryNotice(L.Wire("Your trader refuge return has not finished. Finish returning, then choose Recover belongings again."));
            return;
        }
        if(VisitChainMarker.Has(player))
        {
            if(!VisitChainMarker.TryRead(player,out VisitChainMarker.Record chain) || chain.Phase!="hub" ||
               chain.Run!=entry.HubRun || chain.Token!=entry.HubToken)
            {
                _questRecoveryEntry=null;
                QuestRecoveryNotice(L.Wire("Your saved trader refuge visit changed. Finish that return before choosing recovery again."));
            }
            return;
        }
        if(player.IsTeleporting() || player.InCutscene() || !QuestRecoveryOutdoor(player)) return;
        // Cleared before the attempt, so a failed context check does not retry on later ticks.
        _questRecoveryEntry=null;
        if(!QuestRecoveryRequestContext(out Player? requested) || requested!=entry.Owner)
            QuestRecoveryNotice(L.Wire("Finish the current visit, recovery or preparation first."));
        else OpenQuestRecovery(entry.Target,requested!);
    }

    /// <summary>
    /// The HashSet keeps one entry per character even when several members share it. The order of
    /// the returned array is not defined.
    /// </summary>
    static long[] QuestRecoveryCharacters(Session session)
    {
        var values=new HashSet<long>();
        foreach(Member member in session.Members.Values)
            if(member.QuestAdmitted || member.Arrived || member.QuestRecovery)
                values.Add(member.Character);
        long[] result=new long[values.Count];
        values.CopyTo(result);
        return result;
    }

    /// <summary>
    /// Any member not in the "outside" phase keeps the mine occupied; after that, ActualInside
    /// decides, including when there are no members.
    /// </summary>
    static bool QuestMineEmpty(Session session)
    {
        foreach(Member member in session.Members.Values)
            if(member.Phase!="outside") return false;
        return !ActualInside(session);
    }
}
