/*
 * Runs the host-side lifecycle of Rift and quest sessions and builds the local loading overlay
 * from that state. HostTick runs once per session each tick: it guards the opener during
 * preparation, publishes and rebroadcasts the entrance, moves each member through travel phases,
 * and starts resets. BeginReset is called again on later ticks until every participant has left
 * and every encounter retires; only then does it mark the session Resetting. HostTick retires a
 * Resetting session once its cleanup is clean. Cancel and CancelOpening let the opener end an
 * empty opening. HudTick turns phase, status and session state into throttled overlay text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Beyond.Plugin;
using Beyond.Core;
using Beyond.Plugin.World;
using Beyond.Plugin.Combat;
using Beyond.Plugin.Integration;
using HarmonyLib;
using UnityEngine;

namespace Beyond.Plugin.Runtime
{
    internal sealed partial class RiftWalkService : IDisposable
    {
        private void HostTick()
        {
            if (_sessions.Count == 0) return;
            // Slots are collected here and removed after the loop, because removing from _sessions
            // while enumerating its Values would invalidate the enumerator.
            List<int> retired=new List<int>();
            foreach (Session session in _sessions.Values) {
                if (session.Resetting) {
                    // A resetting session is retired only when nobody is physically inside and
                    // either its footprint was never tracked or the reset service reports the run
                    // clean; until then it is skipped.
                    if (!ActualInside(session) && (!session.Tracked || (_reset?.Clean(session.Run) ?? false))) retired.Add(session.Slot);
                    continue;
                }
                // Until the entrance is published, the opener must still resolve to the same
                // character, be alive, stand at a valid entry location and stay within 12 units of
                // the opening position. For example, an opener 12.5 units away cancels the
                // opening.
                if (!session.Closing && !session.Published && (!PlayerFor(session.Opener,out long currentOpenerCharacter,out UnityEngine.Vector3 currentOpenerPosition,out bool currentOpenerAlive)||currentOpenerCharacter!=session.Members[session.Opener].Character||!currentOpenerAlive||!EntryLocation(session.Opener,currentOpenerPosition)||Vector3.Distance(currentOpenerPosition,session.OpeningPosition)>12f))
                { BeginReset(session,session.QuestPreview>0?L.Wire("Quest preparation cancelled because the opener left its outdoor entry area."):"Rift preparation cancelled because the opener left its outdoor entry area."); continue; }
                // PreparationDeadline bounds how long an unpublished session may wait before it is
                // reset.
                if (!session.Closing && !session.Published && Now>session.PreparationDeadline) { BeginReset(session,session.QuestPreview>0?L.Wire("Quest preparation timed out before admission."):"Rift preparation exceeded its600-second initial bound."); continue; }
                // The Tracked flag makes the footprint registration happen once. Endless sessions
                // register their own footprint; other sessions capture it from the plan. The host
                // member's Origin is passed along with the footprint.
                if (!session.Closing && HostReady(session) && !session.Tracked) { Member host=session.Members[session.Opener]; _reset.Track(session.Run,session.Slot,session.Endless!=null?EndlessFootprint(session.Slot):RiftWalkContent.CaptureFootprint(session.Plan,session.Slot),host.Origin,session.QuestPreview>0); session.Tracked=true; }
                // While the opener is still in the support phase, the plan is resent at the pace
                // set by its NextSend.
                if (!session.Closing && HostReady(session) && session.Members.TryGetValue(session.Opener,out Member opener) && opener.Phase=="support" && Now>=opener.NextSend) SendPlan(session,opener);
                // The opener counts as launched from the hub if its member record says so or if
                // the runtime still holds a hub-launch origin for that peer.
                bool openerFromHub=session.Members[session.Opener].FromHub || (BeyondPlugin.Instance?.Runtime?.TryHubLaunchOrigin(session.Opener,out _) ?? false);
                if (!session.Closing && !session.Published && !AllowedEntrance(openerFromHub,session.Gate))
                { BeginReset(session,EntrancePlacementReason(openerFromHub,session.QuestPreview)); continue; }
                bool openerExists=PlayerFor(session.Opener,out long openerCharacter,out UnityEngine.Vector3 openerPosition,out bool openerAlive);
                // Publishing repeats every opener check from above and also requires host and
                // opener readiness, no blocking UI, a clear portal spot and successful
                // authorization. The window is clamped to 1..120 seconds, so a setting of 0 gives
                // 1 and a setting of 300 gives 120.
                if (!session.Closing && !session.Published && HostReady(session) && session.Members[session.Opener].Ready && !session.Members[session.Opener].UiBlocked && openerExists && openerAlive && EntryLocation(session.Opener,openerPosition) && Vector3.Distance(openerPosition,session.OpeningPosition)<=12f && AllowedEntrance(openerFromHub,session.Gate) && PortalPlacement.Clear(session.Gate,QuestPreviewPlan.ValidQuest(session.QuestPreview)) && AuthorizeOpening(session))
                { int window=Math.Max(1,Math.Min(120,_settings.EntryWindowSeconds.Value)); session.Published=true; session.GateUntil=Now+window; session.NextGate=0; _log.LogInfo((session.QuestPreview>0?"Quest request-to-entrance run=":"Astral Rift request-to-entrance run=")+session.Run+" slot="+session.Slot+" paid="+session.Paid+" seconds="+(Now-session.PreparationStarted).ToString("0.000",CultureInfo.InvariantCulture)+(session.QuestPreview>0?"; includes planning and host/opener scenery readiness.":"; includes planning, host/opener support and payment readiness.")); _status=session.QuestPreview>0?L.Wire("Quest {0} is ready. Its entrance is open for {1} seconds; use E to enter.",session.QuestPreview,window):L.Wire("Rift slot{0} ready. Its entrance is open for{1} seconds; use E or beyond_rift_enter {2}.",session.Slot+1,window,session.Slot+1); }
                // While the window is open, the gate packet goes out at most once per second to
                // the local UID and to every ready peer. It carries the seconds remaining, so late
                // joiners see the current countdown.
                if (session.Published && Now<session.GateUntil && Now>=session.NextGate) { session.NextGate=Now+1; var gate=new RiftWalkPacket{kind="gate",run=session.Run,slot=session.Slot,hash=session.Plan.ContentHash,origin=session.Gate,yaw=session.GateYaw,remaining=(float)(session.GateUntil-Now),questPreview=session.QuestPreview,tablet=session.Plan.Request.Empowered?.Capture(),tabletSequence=session.TabletSequence}; Send(ZNet.GetUID(),gate); foreach (ZNetPeer peer in ZNet.instance.GetPeers()) if (peer.IsReady()) Send(peer.m_uid,gate); }
                // The transfer flag records whether any member is mid-transfer; at the end of the
                // tick it keeps an empty-looking session from being reset.
                bool transfer=false;
                foreach (Member member in session.Members.Values)
                {
                    if (member.Phase=="outside") continue;
                    // A player counts as existing only if the peer still controls the character
                    // recorded for the member, so a relog with another character is treated as
                    // absent.
                    bool playerExists=PlayerFor(member.Peer,out long currentCharacter,out UnityEngine.Vector3 position,out bool alive)&&currentCharacter==member.Character;
                    // Endless transfers are checked first; when that method reports work in
                    // progress, the member counts as transferring and the other phase handling is
                    // skipped.
                    if (TickEndlessTransfer(session,member,playerExists,position,alive)) { transfer=true; continue; }
                    if (member.Phase=="hub"||member.Phase=="hubreturn"||member.Phase=="hubcancel") { if (TickHubTransfer(session,member,playerExists,position,alive)) transfer=true; continue; }
                    if (member.Phase=="inside")
                    {
                        // An inside member stays only while contained by the host and alive, or
                        // while native death is being delayed for revival. No continue follows
                        // Return, so whatever phase Return leaves is handled by the blocks below
                        // in the same pass.
                        if (playerExists&&HostContains(session,position)&&(alive||RevivalService.DelayNativeDeath(session.Run,member.Character))) continue;
                        Forfeit(session,member,playerExists?"left-or-died":"disconnected"); Return(session,member);
                    }
                    if (member.Phase=="returning")
                    {
                        // A return completes once the player is alive outdoors within 10 units of
                        // their saved origin; hub departures are also reported as complete to the
                        // runtime.
                        if (playerExists&&alive&&Outdoor(position)&&Vector3.Distance(position,member.Origin)<10f) { if(member.FromHub) BeyondPlugin.Instance?.Runtime?.CompleteHubDeparture(member.Peer,session.Run);member.Phase="outside"; continue; }
                        // A disconnected returner is dropped to outside only after its deadline;
                        // before that it still counts as a pending transfer.
                        if (!playerExists && Now>member.Deadline) { member.Phase="outside"; continue; }
                        transfer=true;
                        // The return instruction is resent every 2 seconds until the player
                        // arrives or the deadline passes.
                        if (Now>=member.NextSend) { Send(member.Peer,Bound(session,member,"return")); member.NextSend=Now+2; }
                        continue;
                    }
                    if (member.Phase=="arriving")
                    {
                        // An arrival is confirmed by being alive and contained in the host area,
                        // after which the member is told it has entered.
                        if (playerExists && alive && HostContains(session,position)) { ObserveArrival(session,member); Send(member.Peer,Bound(session,member,"entered")); continue; }
                        transfer=true;
                        if (Now>member.Deadline) { Return(session,member); continue; }
                        // Quest members are marked admitted the first time a travel packet is
                        // sent; travel packets repeat every 2 seconds until the deadline sends
                        // them back.
                        if (Now>=member.NextSend) { if(session.QuestPreview>0) member.QuestAdmitted=true; Send(member.Peer,Bound(session,member,"travel")); member.NextSend=Now+2; }
                        continue;
                    }
                    if (member.Phase=="support" || member.Phase=="ready")
                    {
                        // A requested member that misses its preparation deadline is turned away
                        // before any travel and notified with a closed packet.
                        if (member.Requested&&Now>member.Deadline)
                        {
                            member.Phase="outside";member.Deadline=0;
                            var rejected=Bound(session,member,"closed");rejected.text=session.QuestPreview>0?L.Wire("Quest client preparation timed out before admission; no travel occurred."):"Rift client preparation timed out before admission; no charge or travel occurred.";Send(member.Peer,rejected);
                            continue;
                        }
                        // Requested members count as transfers, so their pending request keeps the
                        // session from being reset.
                        if (member.Requested) transfer=true;
                        if (!session.Closing && member.Phase=="support" && HostReady(session) && Now>=member.NextSend) SendPlan(session,member);
                    }
                }
                // Combat, endless, shrine and empowered-chest steps run on every tick for every
                // non-resetting session, including sessions that are closing.
                TickCombat(session);
                TickEndlessHost(session);TickShrinesHost(session);
                                                // The chest step receives the empowered tablet's
                                                // aggregated Rarity stat; a missing plan passes a
                                                // null request to the aggregation.
                                                StepEmpoweredChests(session,EmpoweredTabletRules.Aggregate(session.Plan?.Request.Empowered,EmpoweredTabletStat.Rarity));
                // A closing session calls BeginReset on each tick, so retire steps that failed
                // earlier are retried. An open session resets once no transfer is pending, nobody
                // is inside, and someone has entered or the published window has expired.
                if (session.Closing) BeginReset(session,session.ClosingReason);
                else if (!transfer&&!ActualInside(session)&&(session.EverEntered||(session.Published&&Now>=session.GateUntil))) BeginReset(session,session.QuestPreview>0?"The last player left; checking quest belongings before releasing its support.":"The last player left; checking retained gear and clearing other loose Rift items.");
            }
            foreach (int slot in retired) {
                // Members get a final retired packet first. Then the run's tablet chest host and
                // journal are released, encounters and scene are disposed, the session's Cancel is
                // cancelled before it is disposed, and the slot is freed.
                Session session=_sessions[slot]; foreach(Member member in session.Members.Values) Send(member.Peer,Bound(session,member,"retired"));
                ReleaseTabletChestHost(session.Run);session.Journal?.CloseRun(session.Payment,session.EverEntered,session.NoEntryClosed);session.Ambush?.Dispose();session.Rescue?.Dispose();session.Balrog?.Dispose();session.Scene?.Dispose();DisposeEndlessHost(session);session.Cancel.Cancel();session.Cancel.Dispose();session.Journal?.Dispose();_sessions.Remove(slot);Beyond.Plugin.Integration.ProphecyXpBridge.RetireRun(session.Run);_status=session.QuestPreview>0?L.Wire("Empty quest location released after checking its belongings."):L.Wire("Empty Rift slot{0} cleared; retained gear holds cleanup, while other loose items are cleared.",slot+1);
            }
        }

        /// <summary>
        /// Safe to call repeatedly: it does nothing once Resetting is set. It returns early while
        /// members are in transit or inside, or while any encounter or combat refuses to retire.
        /// Resetting is set, and the reset is requested, only after all of these checks pass.
        /// </summary>
        private void BeginReset(Session s,string reason)
        {
            if (s.Resetting) return;
            CloseBloodmist(s); CloseShrines(s);
            // The closed notice goes to members only on the first call, when Closing is not yet
            // set; later retries stay silent.
            bool first=!s.Closing;
            s.Closing=true;s.ClosingReason=reason;s.Published=false;s.GateUntil=0;s.Cancel.Cancel();
            bool participants=false;
            foreach(Member member in s.Members.Values){
                if(first)Send(member.Peer,new RiftWalkPacket{kind="closed",slot=s.Slot,run=s.Run,text=reason});
                // Hub members are aborted unless they are already returning through the hub, and
                // travelling members are sent back unless already returning. Either case counts as
                // a participant, which defers the rest of the reset. All other members become
                // outside.
                if(member.Phase=="hub"||member.Phase=="hubreturn"||member.Phase=="hubcancel"){if(member.Phase!="hubreturn")AbortHub(s,member,reason);participants=true;}
                else if(member.Phase=="arriving"||member.Phase=="inside"||member.Phase=="returning"||member.Phase=="endarriving"){if(member.Phase!="returning")Return(s,member);participants=true;}
                else member.Phase="outside";
            }
            if(participants||ActualInside(s))return;
            TabletUnused(s);
            // The null-conditional comparison to false lets an absent encounter pass; the chain
            // stops at the first one that declines to retire, so the next call retries it.
            if(s.Ambush?.Retire()==false||s.Rescue?.Retire()==false||s.Balrog?.Retire()==false)return;
            if(s.Combat?.Retire(true)==false)return;
            if(!RetireEndlessCombat(s))return;
            // A paid, queued, never-entered session whose owner did not abandon it is refunded.
            // The NoEntryClosed flag makes the journal write the no-entry entry only once.
            if(!s.OwnerAbandoned&&s.Paid&&s.PaymentQueued&&!s.EverEntered){if(!s.NoEntryClosed){s.Journal?.Append("no-entry-closed",new{paymentId=s.Payment});s.NoEntryClosed=true;}RefundNoEntry(s);}
            // Only tracked runs ask the reset service for cleanup; untracked ones are retired by
            // HostTick as soon as nobody is inside.
            s.Resetting=true;if(s.Tracked)_reset?.RequestReset(s.Run);_status=reason;
        }


        /// <summary>
        /// Checks run in priority order: a player holding a marker must leave first; a client with
        /// a 32-character opener run and token asks the host; only the server cancels its own local
        /// session directly.
        /// </summary>
        internal string Cancel()
        {
                        if(HasMarker) return CurrentQuestPreview>0?L.Wire("Leave your quest through its return portal before cancelling another opening."):L.Wire("Leave your Rift through its escape before cancelling another opening.");
            if(_openerRun.Length==32&&_openerToken.Length==32){Request(new RiftWalkPacket{kind="cancelrun",run=_openerRun,token=_openerToken,slot=_openerSlot});return CurrentQuestPreview>0?L.Wire("Requesting cancellation of your unoccupied quest opening. Pending travel must finish safely first."):L.Wire("Requesting cancellation of your unoccupied Rift opening. Any pending travel must settle before a no-entry refund.");}
            if(ZNet.instance?.IsServer()!=true) return CurrentQuestPreview>0?L.Wire("No authenticated quest opening is available to cancel."):L.Wire("No authenticated Rift opening is available to cancel.");
            foreach(Session session in _sessions.Values)
                if(session.Opener==ZNet.GetUID()&&!session.Resetting&&!ActualInside(session))
                {
                    // Any member still arriving, returning or in a hub phase blocks cancellation;
                    // the first matching session decides the reply.
                    foreach(Member member in session.Members.Values) if(member.Phase=="arriving"||member.Phase=="returning"||member.Phase=="hub"||member.Phase=="hubreturn"||member.Phase=="hubcancel") return session.QuestPreview>0?L.Wire("Pending arrivals and returns retain quest support until safely resolved."):L.Wire("Pending arrivals/returns retain the Rift support until safely resolved.");
                    BeginReset(session,session.QuestPreview>0?L.Wire("The opener cancelled the empty quest visit."):"Opener cancelled the empty Rift walk.");return _status;
                }
            return CurrentQuestPreview>0?L.Wire("No unoccupied quest preparation can be cancelled."):L.Wire("No unoccupied Rift preparation can be cancelled.");
        }
        private void CancelOpening(long peer,RiftWalkPacket packet)
        {
            // The request is ignored unless slot, run, opener, token and the current character all
            // match the stored member and the session is not already resetting.
            if(!_sessions.TryGetValue(packet.slot,out Session session)||session.Run!=packet.run||session.Opener!=peer||session.Resetting||!session.Members.TryGetValue(peer,out Member member)||member.Token!=packet.token||!PlayerFor(peer,out long character,out _,out _)||character!=member.Character)return;
            if(ActualInside(session)){Notice(peer,session.QuestPreview>0?L.Wire("An occupied quest cannot be cancelled. Use its return portal to leave."):L.Wire("An occupied Rift cannot be cancelled. Use its escape portal to leave."));return;}
            // Cancellation waits for pending arrivals and returns, as in the local Cancel path.
            foreach(Member other in session.Members.Values) if(other.Phase=="arriving"||other.Phase=="returning"||other.Phase=="hub"||other.Phase=="hubreturn"||other.Phase=="hubcancel"){Notice(peer,session.QuestPreview>0?L.Wire("Pending arrivals and returns retain the quest until they safely resolve."):L.Wire("Pending arrivals/returns retain the Rift until they safely resolve."));return;}
            BeginReset(session,session.QuestPreview>0?L.Wire("The opener cancelled this empty quest opening."):"The opener cancelled this empty Rift opening.");
        }
        private void Feedback(string message)
        {
            // Messages over 320 characters are cut to 317 plus an ellipsis, giving 318. The notice
            // shows for 10 seconds, and clearing _hudNext forces the next HudTick to redraw.
            message=L.Resolve(message);if(string.IsNullOrWhiteSpace(message))return;_hudNotice=message.Length<=320?message:message.Substring(0,317)+"…";_hudNoticeUntil=Now+10;_hudNext=0;
        }
        private void HudTick()
        {
            Player player=Player.m_localPlayer;
            // Without a local player, network or world, the overlays are disposed.
            if(player==null||ZNet.instance==null||_world==null){HudDispose();return;}
            Gate questAdmission=QuestAdmissionGate();bool questLoading=CurrentQuestPreview>0||(_pendingPlan?.plan?.questPreview>0)||questAdmission!=null;
            bool local=questLoading?LocalReady:RiftRoomSessionCache.WarmReady&&Beyond.Plugin.World.RiftCreatures.Ready;long world=World;long character=player.GetPlayerID();
            // Switching world or character disposes the overlays and starts fresh.
            if(_hudWorld!=world||_hudCharacter!=character){HudDispose();_hudWorld=world;_hudCharacter=character;}
            // Starting a new operation, entering opening from a non-preparation phase, or reaching
            // an outcome phase clears stale failure and notice text.
            string operation=_openerRun.Length>0?_openerRun:_run;bool phaseStarted=_phase=="opening"&&_hudPhase!="opening"&&_hudPhase!="preparing"&&_hudPhase!="prepared";bool operationStarted=phaseStarted||(operation.Length>0&&operation!=_hudOperation);bool outcomeReset=_phase!=_hudPhase&&(_phase=="inside"||_phase=="hubrequest"||_phase=="hub"||_phase=="hubcancel"||_phase=="hubreturn"||_phase=="return");if(operationStarted||outcomeReset){_hudFailure="";_hudNotice="";_hudNoticeUntil=0;}if(operation.Length>0)_hudOperation=operation;_hudPhase=_phase;
            // Startup recovery is shown only on the server, while reset startup is not ready and
            // the player is outdoors, outside any Rift, and idle or preparing.
            bool startupWaiting=ZNet.instance.IsServer()&&(_reset?.StartupReady==false)&&!HasMarker&&!Inside&&Outdoor(player.transform.position)&&(_phase==""||_phase=="opening"||_phase=="preparing"||_phase=="prepared");
            // Status changes drive the failure line: cancellations clear it, and statuses
            // classified as failures by HudFailure replace it.
            if(_hudRecoveryWaiting&&!startupWaiting){_hudNotice="";_hudNoticeUntil=0;}bool statusChanged=_hudStatus!=_status;if(statusChanged){_hudStatus=_status;if(HudCancelled(_status))_hudFailure="";else if(HudFailure(_status))_hudFailure=_status;}
            bool readyNow=local&&LocalReady&&HudEntrancePublished();if(readyNow)_hudFailure="";bool startedEntrance=readyNow&&!_hudReady;if(startedEntrance){_hudNotice="";_hudNoticeUntil=0;}
            // Redraws are throttled to every 0.2 seconds unless one of the tracked inputs changed
            // since the last tick.
            bool changed=statusChanged||operationStarted||outcomeReset||readyNow!=_hudReady||local!=_hudWarmReady||startupWaiting!=_hudRecoveryWaiting;_hudReady=readyNow;_hudWarmReady=local;_hudRecoveryWaiting=startupWaiting;if(Now<_hudNext&&!changed)return;_hudNext=Now+0.2;
            string warmStatus=local?string.Empty:questLoading?(_localScene?.Status??L.Text("Preparing the authored mine scenery.")):RiftRoomSessionCache.WarmStatus+"; "+Beyond.Plugin.World.RiftCreatures.Status;
            string warmYield=questLoading?L.Text("PREPARING QUEST"):L.Text("PREPARING ASTRAL RIFT");string warmMain=string.Empty,warmDetail=string.Empty;bool warmActive=false;
            // The branches below are checked in order and the first matching phase supplies the
            // main and detail text; warmActive marks that a phase message is on screen.
            if(!readyNow&&_phase=="opening"){warmMain=warmYield;warmDetail=questLoading?(warmStatus.Length>0?warmStatus:L.Text("Preparing your quest entrance.")):local?L.Text("The host is planning rooms and preparing your frozen Atlas layout."):HudWarmDetail(warmStatus);warmActive=true;}
            else if(_phase=="hubrequest"||_phase=="hub"){warmMain=L.Text("PREPARING SHARED TRADER REFUGE");warmDetail=L.Text("Keeping Rift support until your saved-origin transfer safely arrives.");warmActive=true;}
            else if(_phase=="hubcancel"){warmMain=L.Text("RESTORING SHARED TRADER REFUGE");warmDetail=L.Text("Cancelling an unentered departure and saving its exact source visit.");warmActive=true;}
            else if(_phase=="hubreturn"){warmMain=questLoading?L.Text("RETURNING FROM QUEST"):L.Text("RETURNING FROM ASTRAL RIFT");warmDetail=L.Text("Returning through your saved visit chain to the first outdoor entry point.");warmActive=true;}
            else if(!readyNow&&_phase=="preparing"){warmMain=warmYield;warmDetail=questLoading?(_localScene?.Status??L.Text("Preparing the authored mine scenery.")):!local&&(_localScene?.Ready??false)?HudWarmDetail(warmStatus):(_localScene?.Status??L.Text("Waiting for local room geometry."));warmActive=true;}
            else if(!readyNow&&_pendingPlan!=null){warmMain=warmYield;warmDetail=questLoading?L.Text("Validating the host's quest scenery."):local?L.Text("Validating the host's frozen Atlas layout."):HudWarmDetail(warmStatus);warmActive=true;}
            else if(!readyNow&&_phase=="prepared"){warmMain=warmYield;warmDetail=HudEntranceDetail();warmActive=true;}
            else if(_phase=="travel"){warmMain=questLoading?L.Text("ENTERING QUEST"):L.Text("ENTERING ASTRAL RIFT");warmDetail=questLoading?L.Text("Quest scenery is ready. Waiting for safe arrival."):L.Text("Room support is ready. Waiting for safe arrival.");warmActive=true;}
            else if(_phase=="return"){warmMain=questLoading?L.Text("RETURNING FROM QUEST"):L.Text("RETURNING FROM ASTRAL RIFT");warmDetail=L.Text("Returning to your saved entry position.");warmActive=true;}
            // On the server, the opener's own unpublished session replaces the text with live
            // planning, scenery, encounter, acknowledgement or payment progress. Only the first
            // such session is used. Elapsed time is floored, so 7.8 seconds shows as 7.
            if(!Inside&&ZNet.instance.IsServer()&&(_phase==""||_phase=="opening"||_phase=="preparing"||_phase=="prepared")){long peer=ZNet.GetUID();foreach(Session session in _sessions.Values)if(session.Opener==peer&&!session.Resetting&&!session.Closing&&!session.Published){bool quest=session.QuestPreview>0;warmMain=quest?L.Text("PREPARING QUEST"):L.Text("PREPARING ASTRAL RIFT");warmActive=true;if(!quest&&!local)warmDetail=HudWarmDetail(warmStatus);else if(session.Planning!=null)warmDetail=quest?L.Text("Preparing the authored quest layout."):L.Text("Planning rooms and routes from your confirmed Atlas.");else if(session.Scene?.Ready!=true)warmDetail=session.Scene?.Status??(quest?L.Text("Preparing the authored mine scenery."):L.Text("Waiting for room construction."));else{string encounterDetail=HudQuestEncounterDetail(session);bool acknowledged=session.Members.TryGetValue(peer,out Member member)&&member.Ready;warmDetail=encounterDetail.Length>0?encounterDetail:!acknowledged?L.Text("Waiting for your scenery readiness acknowledgement."):session.Paid&&session.PaymentQueued&&!session.PaymentComplete?L.Text("Confirming the entrance payment and its saved result."):HudEntranceDetail();}warmDetail=L.Format("{0}\nElapsed: {1} seconds.",L.Resolve(warmDetail),Math.Floor(Math.Max(0.0,Now-session.PreparationStarted)));break;}}
            string recoveryTitle=string.Empty,recoveryDetail=string.Empty;
            // The recovery panel is filled separately from the manual panel; startup recovery
            // takes precedence over warm-up failures and initial preparation.
            if(startupWaiting){recoveryTitle=HudFailure(_reset.Status)?L.Text("ASTRAL RIFT RECOVERY STOPPED"):L.Text("ASTRAL RIFTS — STARTUP RECOVERY");recoveryDetail=L.Format("{0}\nEntry waits for recovery. Inventories and gravestones are protected.",_reset.Status);}
            else if(!warmActive&&!questLoading&&!Inside&&RiftRoomSessionCache.WarmFailed){recoveryTitle=L.Text("ASTRAL RIFT PREPARATION STOPPED");recoveryDetail=L.Text("Room graphics could not be prepared. Check the Beyond log for details.");}
            else if(!warmActive&&!questLoading&&!Inside&&!local&&Beyond.Plugin.World.RiftCreatures.WarmError.Length>0){recoveryTitle=L.Text("ASTRAL RIFT PREPARATION STOPPED");recoveryDetail=L.Text("Rift creature preparation failed. See the Beyond log for details.");}
            else if(!warmActive&&!questLoading&&!Inside&&!local){recoveryTitle=L.Text("ASTRAL RIFTS — INITIAL PREPARATION");recoveryDetail=HudWarmDetail(warmStatus);}
            // A remembered failure appears only when no phase message is active.
            if(_hudFailure.Length>0&&!warmActive){warmMain=questLoading?L.Text("QUEST PREPARATION STOPPED"):L.Text("PREPARATION STOPPED");warmDetail=_hudFailure;}
            // A nearby quest gate overrides everything when no plan is pending, with its countdown
            // rounded up, so 3.2 seconds left shows 4.
            if(questAdmission!=null&&_pendingPlan==null&&(_phase==""||_phase=="prepared")){warmMain=L.Format("THE GATE IS OPEN\n{0}",Math.Ceiling(Math.Max(0,questAdmission.Expires-Now)));warmDetail=_questJoiningRun==questAdmission.Packet.run?L.Text("Joining the quest…"):L.Text("Use E to join the quest.");}
            // Notices fill the overlay only when nothing else claimed the main text.
            if(warmMain.Length==0&&Now<_hudNoticeUntil){warmMain=questLoading?L.Text("QUEST"):L.Text("ASTRAL RIFT");warmDetail=_hudNotice;}
            _loadingHud.Update(recoveryTitle,recoveryDetail);_manualLoadingHud.Update(warmMain,warmDetail);
        }
        /// <summary>
        /// Open menus take priority; otherwise the status text is tested for payment wording.
        /// </summary>
        private string HudEntranceDetail(){return Beyond.Plugin.Integration.MenuInput.OtherUi||PassiveTree.UI.TreeWindow.IsOpen?L.Text("Close the console or other open menus to continue."):HudPayment(_status)?L.Text("Completing the entrance payment and authorization."):L.Text("Waiting for the host to authorize the entrance.");}
        private static string HudQuestEncounterDetail(Session session)
        {
            // Quest previews 1, 2 and 3 report readiness of the ambush, rescue and balrog
            // encounters; any other value or a ready encounter yields an empty string.
            return session.QuestPreview switch
            {
                1 when session.Ambush?.PreparationReady!=true=>session.Ambush?.PreparationStatus??L.Text("Preparing the mine's encounter routes."),
                2 when session.Rescue?.PreparationReady!=true=>session.Rescue?.PreparationStatus??L.Text("Preparing the mine's encounter routes."),
                3 when session.Balrog?.PreparationReady!=true=>session.Balrog?.PreparationStatus??L.Text("Preparing the mine's encounter routes."),
                _=>string.Empty,
            };
        }
        private Gate QuestAdmissionGate()
        {
            Player player=Player.m_localPlayer;
            // Gates are offered only outside any Rift, without a marker, and while idle or in the
            // prepared phase.
            if(player==null||HasMarker||Inside||_phase.Length>0&&_phase!="prepared")return null;
            // A quest gate qualifies if unexpired and within 20 units. When a phase is set, it
            // must also match the local run, hash and slot.
            foreach(Gate gate in _gates.Values)if(gate.Packet.questPreview>0&&Now<gate.Expires&&Vector3.Distance(player.transform.position,gate.Packet.origin)<20f)
                    if(_phase.Length==0||gate.Packet.run==_run&&gate.Packet.hash==_hash&&gate.Packet.slot==_slot)return gate;
            return null;
        }
        private bool HudEntrancePublished()
        {
            if(_phase!="opening"&&_phase!="preparing"&&_phase!="prepared"&&_pendingPlan==null)return false;
            // The server checks its own sessions directly; the gate list covers clients and
            // servers alike.
            if(ZNet.instance.IsServer())foreach(Session session in _sessions.Values)if(session.Opener==ZNet.GetUID()&&session.Published&&!session.Closing&&!session.Resetting&&(session.Run==_run||session.Run==_openerRun))return true;
            foreach(Gate gate in _gates.Values)if(gate.Expires>0&&(gate.Packet.run==_run||gate.Packet.run==_openerRun))return true;
            return false;
        }
        private static string HudWarmDetail(string status)
        {
            // Room status is shown while room geometry is not warm or creatures are ready; once
            // rooms are warm but creatures are not, the creature status is shown instead.
            return !RiftRoomSessionCache.WarmReady||Beyond.Plugin.World.RiftCreatures.Ready?(status.Length>0?status:L.Text("Preparing reusable room geometry for this world session.")):Beyond.Plugin.World.RiftCreatures.Status;
        }
        /// <summary>
        /// Matching runs on the English form of the text, so translated statuses are still
        /// recognized.
        /// </summary>
        private static bool HudPayment(string text){text=L.English(text);return text.IndexOf("payment",StringComparison.OrdinalIgnoreCase)>=0||text.IndexOf("paying",StringComparison.OrdinalIgnoreCase)>=0||text.IndexOf("authoriz",StringComparison.OrdinalIgnoreCase)>=0;}
        private static bool HudCancelled(string text){return L.English(text).IndexOf("cancelled",StringComparison.OrdinalIgnoreCase)>=0;}
    }
}
