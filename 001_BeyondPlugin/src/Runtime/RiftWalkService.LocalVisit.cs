/*
 * Handles the local player's side of an Astral Rift or quest visit: entering through a nearby
 * gate, exiting or cancelling according to the current phase, reporting death, and building
 * request packets from the locally held run, token, hash and slot. Whether the player is inside is
 * read from the visit marker stored on the player; the `_phase` string decides which exit path
 * applies. Bloodmist is split into two halves. The server half validates an activation request
 * against the session, journals it and broadcasts state to members inside. The client half accepts
 * those state packets by revision and drives the presentation and map. It also decides whether
 * boss-clear reward commerce must wait, freezes clear grants from recorded outcomes, and restores
 * a player once per boss at the trader.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Beyond.Core;
using Jotunn.Managers;
using UnityEngine;
namespace Beyond.Plugin.Runtime {
internal sealed partial class RiftWalkService : IDisposable {
internal bool AuthorizedTeleport{get;private set;}
internal bool HasMarker=>Beyond.Plugin.Integration.RiftVisitMarker.Has(Player.m_localPlayer);
/// <summary>
/// True when any local visit work is pending: a quest recovery entry, a marker on the player, a
/// non-empty phase or a pending plan. On the server it is also true when this machine's own peer
/// UID is busy.
/// </summary>
internal bool BusyLocal=>_questRecoveryEntry!=null||HasMarker||_phase.Length>0||_pendingPlan!=null||((ZNet.instance?.IsServer()??false)&&BusyPeer(ZNet.GetUID()));
internal bool Inside=>Player.m_localPlayer!=null&&Beyond.Core.RiftWalkSpace.Contains(Player.m_localPlayer.transform.position.x,Player.m_localPlayer.transform.position.y,Player.m_localPlayer.transform.position.z);
/// <summary>
/// A player counts as confined only when they are the local player, carry a marker and are within
/// the Rift space bounds.
/// </summary>
internal bool IsConfined(Player player)=>player==Player.m_localPlayer&&HasMarker&&Inside;
/// <summary>
/// The return point is the marker's recorded origin. It is available only for the local player and
/// only when the marker reads successfully.
/// </summary>
internal bool TryReturnPoint(Player player,out Vector3 position){
position=default(Vector3);if(player!=Player.m_localPlayer)return false;
Beyond.Plugin.Integration.RiftVisitMarker.Record record=ReadMarker();if(record==null)return false;
position=record.Origin;return true;
}
/// <summary>
/// A failed read yields null and leaves the failure text in `_markerReason`, which `Exit` returns
/// to the player.
/// </summary>
private Beyond.Plugin.Integration.RiftVisitMarker.Record ReadMarker(){
Beyond.Plugin.Integration.RiftVisitMarker.Record value;
return Beyond.Plugin.Integration.RiftVisitMarker.TryRead(Player.m_localPlayer,out value,out _markerReason)?value:null;
}
internal string Enter(int slot=-1,bool silent=false){
Player player=Player.m_localPlayer;if(player==null||player.IsDead()||player.IsTeleporting())return CurrentQuestPreview>0?L.Wire("Use the quest entrance while alive on outdoor ground."):L.Wire("Use the Rift entrance while alive on outdoor ground.");
// Takes the first gate in dictionary order that is unexpired and within 6 m of the packet origin.
// A negative slot accepts any gate, so slot 2 only matches key 2.
Gate match=null;foreach(KeyValuePair<int,Gate> item in _gates)if((slot<0||item.Key==slot)&&Now<item.Value.Expires&&Vector3.Distance(player.transform.position,item.Value.Packet.origin)<=6f){match=item.Value;break;}
if(match==null)return CurrentQuestPreview>0?L.Wire("No open quest entrance is within 6 metres."):L.Wire("No open Rift entrance is within6 metres. Slots are1–4 in the console.");
// Refused when a marker exists, or when a phase is active unless it is the "prepared" phase of
// this same run. Re-entering your own prepared run is therefore allowed.
RiftWalkPacket p=match.Packet;if(HasMarker||_phase.Length>0&&(_run!=p.run||_phase!="prepared"))return p.questPreview>0?L.Wire("Finish your current preparation, visit or return before joining this quest."):L.Wire("Finish your current Rift preparation, visit or return first.");
// Remembers the quest run being joined and zeroes `_hudNext` before the enter request is sent.
if(p.questPreview>0){_questJoiningRun=p.run;_hudNext=0d;}
// The enter request carries only the gate's slot, run and hash; identity fields are not included.
Request(new RiftWalkPacket{kind="enter",slot=p.slot,run=p.run,hash=p.hash});
return silent?"":(p.questPreview>0?L.Wire("Joining the quest…"):L.Wire("Joining the Astral Rift…"));
}
internal string Exit(){
// Downed players cannot exit at all, whatever their phase.
if(Player.m_localPlayer!=null&&Beyond.Plugin.Integration.RevivalPlayer.BlocksActions(Player.m_localPlayer))return L.Wire("You are downed. Wait for a teammate, checkpoint completion or the death timer.");
// Any hub phase sends exit and moves to "return" if a marker is already present, otherwise to
// "hubreturn".
string phase=_phase;if(phase=="hubrequest"||phase=="hub"||phase=="hubreturn"||phase=="hubcancel"){Request(Local("exit"));_phase=HasMarker?"return":"hubreturn";_nextClient=0d;return L.Wire("Returning through your saved visit chain to the first outdoor entry point. This attempt cannot be reentered.");}
// With a marker, the final branch re-reads it, adopts its run and slot and moves to "return". It
// sends exit only when a token is held; if the marker is unreadable, it returns the read failure
// text instead.
bool local=HasMarker;
if(!local){
// Applies only to a 32-character run for which the client reports a hub retry. If `Instance`,
// `Runtime` or `Client` is null, the `?? false` skips this path.
if(_run.Length==32&&((BeyondPlugin.Instance?.Runtime?.Client?.HubRiftRetry(_run,_paymentPlanOrigin)??false))){Request(Local("travelabort"));_phase="hubcancel";return L.Wire("Cancelling this unentered departure and safely restoring its source refuge visit.");}
if(_phase.Length==0)return CurrentQuestPreview>0?L.Wire("No quest visit is active."):L.Wire("No Astral Rift visit is active.");
// A locally seen opening is not authority to destroy the host's prepared
// confinement or release party capacity: the server can reject the request
// and still complete the opening. Only the authoritative server and the
// original opener, who receives its private acknowledgement, may clean up.
if(_openerRun.Length==32)return Cancel();
// Without the opener's acknowledgement, an "opening" phase cannot be cancelled; the player must
// wait.
if(_phase=="opening")return L.Wire("Waiting for the host to acknowledge this opening before it can be safely cancelled.");
// The quest flag is captured before `ReleaseClient`, so the message describes the visit being
// cancelled.
bool questGuest=CurrentQuestPreview>0;Request(Local("cancel"));ReleaseClient(false);
return questGuest?L.Wire("Cancelled unentered guest quest support; no items, points or bank funds changed."):L.Wire("Cancelled unentered guest Rift support; no items, points or bank funds changed.");
}
else{var m=ReadMarker();if(m==null)return _markerReason;_run=m.Run;_slot=m.Slot;_phase="return";_nextClient=0d;if(_token.Length>0)Request(Local("exit"));return m.QuestPreview>0?L.Wire("Returning to your saved outdoor entry position. Quest belongings are preserved."):L.Wire("Returning to this character's saved outdoor entry position. Dropped gear is retained; other loose items are cleared when the Rift empties.");}
}
/// <summary>
/// Does nothing without a marker. With a marker, the phase still moves to "return" even when no
/// token is held to report the death.
/// </summary>
internal void Died(){if(!HasMarker)return;if(_token.Length>0)Request(Local("died"));_phase="return";_nextClient=0d;}
/// <summary>
/// `blocked` is computed only for interaction kinds and is true while another UI or the passive
/// tree window is open. Without a local scene, `chapter` is 0 and `endless` is false.
/// </summary>
private RiftWalkPacket Local(string kind)=>FillEndlessClient(new RiftWalkPacket{kind=kind,run=_run,token=_token,hash=_hash,slot=_slot,participant=_participant,chapter=_localScene?.Plan.EndlessChapter??0L,endless=_localScene?.Plan.IsEndless??false,blocked=kind=="ready"||kind=="trader"||kind=="questescape"||kind=="endready"||kind=="endtrader"||kind=="shrineuse"||kind=="bloodactivate"?Beyond.Plugin.Integration.MenuInput.OtherUi||PassiveTree.UI.TreeWindow.IsOpen:false});
/// <summary>
/// A packet belongs to this visit only if run, token, hash, slot and the local character id all
/// agree. With no local player, the nullable comparison is false.
/// </summary>
private bool Matches(RiftWalkPacket p)=>p.run==_run&&p.token==_token&&p.hash==_hash&&p.slot==_slot&&Player.m_localPlayer?.GetPlayerID()==p.character;
/// <summary>
/// Server-side handling of a member's activation request. Every failed precondition returns
/// silently, so the client sees no state change.
/// </summary>
private void ActivateBloodmist(Session s,Member member,RiftWalkPacket packet,Vector3 position,bool alive){
// The offer text must parse as an N-format GUID. The member's stream generation and boss epoch
// must match the session's current values, so stale requests from an earlier stream window are
// ignored.
if(s.Closing||s.Resetting||s.Plan==null||s.Plan.Request.Rank==0||s.Endless?.Stream==null||!s.Paid||!alive||!member.Eligible||member.Phase!="inside"||!member.Ready||packet.blocked||s.Bloodmist.Active||s.Bloodmist.Closed||s.Bloodmist.EvidenceFailed||_bloodmistPlacementFailed.Contains(s.Run)||packet.streamGeneration!=s.Endless.Generation||packet.streamHash!=s.Endless.Window?.ContentHash||member.EndlessGeneration!=s.Endless.Generation||member.EndlessBossEpoch!=GetEndlessBossSelectionEpoch(s)||!Guid.TryParseExact(packet.text,"N",out Guid offerGuid)||!Beyond.Plugin.Integration.RiftBloodmistBridge.Ready)return;
var offer=s.BloodmistOffers.Values.FirstOrDefault(o=>o.id==packet.text);
// The offer's room must be ready and not retiring, and the requester must be inside the host area
// and within 4 m of the offer.
if(offer==null||!s.Endless.Stream.RoomReady(offer.room)||s.Endless.Stream.RoomRetiring(offer.room)||!HostContains(s,position)||Vector3.Distance(position,offer.position)>4f)return;
try{
Beyond.Plugin.Integration.RiftBloodmistRewards.Validate();
// The journal entry is written through the activation callback. If `Activate` returns false,
// nothing below runs and no offers are cleared.
if(!s.Bloodmist.Activate(()=>s.Journal.Append("bloodmist-activated",new{v=1,r=s.Run,slot=s.Slot,hash=s.Plan.ContentHash,offer=offer.id,checkpoint=offer.checkpoint,room=offer.room,epoch=offer.epoch,bossEpoch=GetEndlessBossSelectionEpoch(s),character=member.Character,peer=member.Peer,coinMultiplier=1.3,previousMultiplier=1.1,healthMultiplier=Beyond.Core.RiftBloodmistRules.ExtraHealthFraction(s.Plan.Request.Atlas),xpMultiplier=Beyond.Core.RiftBloodmistRules.BountyMultiplier(s.Plan.Request.Atlas),nativeXpBonus=true})))return;
Beyond.Plugin.Integration.RiftBloodmistBridge.Activate(s.Run,s.Slot,s.Plan.ContentHash,s.Plan.Request.Atlas);
// `checked` makes revision overflow throw; the catch below then logs the failure and notifies the
// member.
s.BloodmistOffers.Clear();_bloodmistPlacements.Remove(s.Run);s.BloodmistRevision=checked(s.BloodmistRevision+1L);s.Endless.NextState=0d;
// Only members in the "inside" phase receive the new state.
foreach(Member value in s.Members.Values)if(value.Phase=="inside")Send(value.Peer,Bound(s,value,"bloodstate"));
}catch(Exception ex){_log.LogError("Bloodmist activation retained without a repeated or inferred event: "+ex);Notice(member.Peer,L.Wire("Bloodmist activation could not finish safely; exact evidence is retained. Existing rewards and escape remain available."));}
}
/// <summary>
/// Accepts a packet's bloodmist state only for the same endless visit with a marker and admission
/// plan, and only when its revision is not lower than the last accepted one.
/// </summary>
private bool BloodmistClientPacket(RiftWalkPacket packet){
if(packet.bloodmist!=null&&SameEndlessVisit(packet)&&HasMarker&&_admissionPlan!=null&&ValidBloodmistState(packet.bloodmist,packet.slot)&&packet.bloodmist.revision>=_bloodmistClientRevision){
// State left over from a different run is released first, so offers from an old run cannot mix
// with the new one.
if(_bloodmistClientRun.Length>0&&_bloodmistClientRun!=_run)ReleaseBloodmistClient(false);
_bloodmistClientRun=_run;_bloodmistClientRevision=packet.bloodmist.revision;
// Announces only on the inactive-to-active transition. Activation is sticky: a later packet with
// `active` false does not turn it off.
bool arrived=!_bloodmistClientActive&&packet.bloodmist.active;
_bloodmistClientActive|=packet.bloodmist.active;
// While active, no offers are kept, so nothing remains to interact with.
_bloodmistClientOffers=_bloodmistClientActive?new RiftBloodmistOfferState[0]:packet.bloodmist.offers;
if(_bloodmistClientActive&&Beyond.Plugin.Integration.RiftBloodmistBridge.Ready)Beyond.Plugin.Integration.RiftBloodmistBridge.Activate(_run,_slot,_hash,_admissionPlan.Request.Atlas);
if(arrived)_bloodmistAnnounce=true;
}
// The result depends only on the packet kind, so a "bloodstate" packet that fails the checks still
// yields true.
return packet.kind=="bloodstate";
}
private void BloodmistClientTick(Player player){
// Outside a scoped map, the inside phase or the current run, the presentation is ticked as
// inactive and the map overlay is hidden.
if(!MapScoped||_phase!="inside"||player.IsDead()||player.IsTeleporting()||_bloodmistClientRun!=_run){_bloodmistPresentation?.Tick(player.transform.position,false);_riftMap?.SetBloodmist(false,null);return;}
if(_bloodmistAnnounce&&_bloodmistClientActive){BloodmistMessage(L.Text("Bloodmist awakened\nThe Rift is shrouded until it closes."));_bloodmistAnnounce=false;}
// Created lazily once and reused each tick until `ReleaseBloodmistClient` disposes it.
if(_bloodmistPresentation==null)_bloodmistPresentation=new Beyond.Plugin.World.RiftBloodmistPresentation(_log){InteractOffer=UseBloodmistOffer,ActivationHint=BloodmistHealthText(_admissionPlan.Request.Atlas)+" more enemy health, 10% more damage.\n+50% more XP (x1.5). Extra named mist rewards.\nLasts until this Rift closes."};
_bloodmistVisualOffers.Clear();
// The list is rebuilt every tick, and only offers in rooms that are ready and not retiring are
// shown.
foreach(RiftBloodmistOfferState value in _bloodmistClientOffers)if(_endlessLocal?.RoomReady(value.room)==true&&!_endlessLocal.RoomRetiring(value.room))_bloodmistVisualOffers.Add(new Beyond.Plugin.World.RiftBloodmistVisualOffer(value.id,value.room,value.position,value.yaw));
_bloodmistPresentation.SyncOffers(_bloodmistVisualOffers);
_bloodmistPresentation.SetActive(_bloodmistClientActive);
_bloodmistPresentation.Tick(player.transform.position,true);
}
private void UseBloodmistOffer(string identity){
// The request is sent only if the named offer is the nearest one within 4 m and no other UI is
// open.
Player player=Player.m_localPlayer;if(player==null||player.IsDead()||player.IsTeleporting()||!MapScoped||_phase!="inside"||_bloodmistClientActive||Beyond.Plugin.Integration.MenuInput.OtherUi||PassiveTree.UI.TreeWindow.IsOpen||_bloodmistPresentation==null||!_bloodmistPresentation.TryNearest(player.transform.position,out string nearest,out _,4f)||nearest!=identity)return;
if(!Beyond.Plugin.Integration.RiftBloodmistBridge.Ready){BloodmistMessage(L.Format("Bloodmist is unavailable: {0}",L.Resolve(Beyond.Plugin.Integration.RiftBloodmistBridge.UnavailableReason)));return;}
RiftWalkPacket packet=Local("bloodactivate");packet.text=identity;Request(packet);
}
/// <summary>
/// Returns a shared list that the next call overwrites; callers should not hold on to it.
/// </summary>
private IReadOnlyList<Vector3> BloodmistMapOffers(){
_bloodmistMapOffers.Clear();
foreach(RiftBloodmistOfferState value in _bloodmistClientOffers)if(_endlessLocal?.RoomReady(value.room)==true&&!_endlessLocal.RoomRetiring(value.room))_bloodmistMapOffers.Add(value.position);
return _bloodmistMapOffers;
}
/// <summary>
/// Combines the 1.3 factor with the atlas extra health fraction f as 100*(1.3*(1+f)-1). For f=0 the
/// text is 30%; for f=0.5 it is 1.3*1.5=1.95, giving 95%.
/// </summary>
private static string BloodmistHealthText(AtlasSnapshot atlas)=>((100.0*(1.3*(1d+Beyond.Core.RiftBloodmistRules.ExtraHealthFraction(atlas))-1d)).ToString("0.#",CultureInfo.InvariantCulture))+"%";
/// <summary>
/// Server session teardown: closes the state, drops offers and placement records including
/// failures, and closes the bridge for that run.
/// </summary>
private void CloseBloodmist(Session session){session.Bloodmist.Close();session.BloodmistOffers.Clear();_bloodmistPlacements.Remove(session.Run);_bloodmistPlacementFailed.Remove(session.Run);Beyond.Plugin.Integration.RiftBloodmistBridge.Close(session.Run);}
private void ReleaseBloodmistClient(bool worldClosed){
_bloodmistPresentation?.Dispose();_bloodmistPresentation=null;_riftMap?.SetBloodmist(false,null);
// A server leaves the bridge open here unless the world closed; `CloseBloodmist` closes it per
// session.
if(worldClosed||ZNet.instance?.IsServer()!=true)Beyond.Plugin.Integration.RiftBloodmistBridge.Close(_bloodmistClientRun);
// The revision resets to -1 so that the next state, even at revision 0, is accepted.
_bloodmistClientRun="";_bloodmistClientRevision=-1L;_bloodmistClientActive=_bloodmistAnnounce=false;_bloodmistClientOffers=new RiftBloodmistOfferState[0];
}
/// <summary>
/// Returns true when a boss-clear reward operation must wait. Other kinds and other sources are
/// never deferred.
/// </summary>
internal bool DeferClearCommerce(CommerceOperation op){
if(op.kind!="reward"||!op.source.StartsWith("rift:boss:",StringComparison.Ordinal))return false;
// Only outcomes with schema 3 or 4 from a healthy store can be delivered; anything else defers.
RiftOutcome outcome=default(RiftOutcome);bool outcomeUnavailable=_outcomes?.Healthy!=true||!_outcomes.TryGetEvent(op.source.Substring("rift:boss:".Length),out outcome)||!(outcome.schema==3||outcome.schema==4);
if(outcomeUnavailable||!Beyond.Core.RiftClearDeliveryRules.Ready(Now,outcome.DeliveryAfter)||outcome.world!=op.world||outcome.run!=op.run)return true;
// Characters are matched by their invariant-culture string, since the operation stores the
// character as text.
RiftRewardShare share=outcome.shares.FirstOrDefault(candidate=>candidate.character.ToString(CultureInfo.InvariantCulture)==op.character);
if(share==null||share.transaction!=op.id||share.coins!=op.amount||share.epoch!=op.epoch)return true;
var recipient=_outcomes.RecipientFor(outcome,share.character);
// With no recipient or with partial progress, the operation defers. It also defers while an owed
// point cannot be delivered. Otherwise it defers only while an owed tier for a tier survivor
// cannot be delivered.
if(recipient!=null&&!PartialClearProgress(outcome,recipient)&&!(outcome.GrantsPoint&&!recipient.pointDone&&!_outcomes.CanDeliver(outcome,share.character,false)))return outcome.GrantsTier&&outcome.tierSurvivors.Contains(share.character)&&!recipient.tierDone&&!_outcomes.CanDeliver(outcome,share.character,true);
return true;
}
private static bool PartialClearProgress(RiftOutcome outcome,RiftOutcomeStore.Recipient recipient){
bool point=outcome.GrantsPoint,tier=outcome.GrantsTier&&outcome.tierSurvivors.Contains(recipient.character);
// True when one granted part is done and another granted part is not. For example, a point
// delivered with a tier still owed gives true; a point-only outcome that is done gives false.
return((point&&recipient.pointDone)||(tier&&recipient.tierDone))&&((point&&!recipient.pointDone)||(tier&&!recipient.tierDone));
}
private bool ReleaseClearPrerequisite(RiftOutcome outcome,long character,CommerceOperation waiting){
if(waiting==null||_outcomes?.Healthy!=true)return false;
RiftRewardShare taken=outcome.shares.FirstOrDefault(candidate=>candidate.character==character);
RiftOutcomeStore.Recipient recipient=_outcomes.RecipientFor(outcome,character);
if(taken==null||recipient==null)return false;
// Rebuilds the already-taken share as a reward operation so it can be frozen through the same path
// as the waiting one.
CommerceOperation takenOperation=new CommerceOperation{id=taken.transaction,character=character.ToString(CultureInfo.InvariantCulture),kind="reward",floor=20,world=outcome.world,run=outcome.run,source="rift:boss:"+outcome.eventId,amount=taken.coins,epoch=taken.epoch};
RiftClearGrant takenGrant,waitingGrant;RiftOutcome waitingOutcome;
// Both grants must freeze, and the waiting grant's event must be found, before the core ordering
// rule is asked.
if(!TryFrozenClearGrant(takenOperation,out takenGrant)||!TryFrozenClearGrant(waiting,out waitingGrant)||takenGrant==null||waitingGrant==null||!_outcomes.TryGetEvent(waitingGrant.eventId,out waitingOutcome))return false;
var waitingRecipient=_outcomes.RecipientFor(waitingOutcome,character);
return waitingRecipient!=null&&Beyond.Core.RiftClearCommerceOrder.IsPrerequisite(takenOperation,takenGrant,recipient.pointDone,recipient.tierDone,waiting,waitingGrant,waitingRecipient.pointDone,waitingRecipient.tierDone);
}
internal bool TryClearGrant(CommerceOperation op,out RiftClearGrant grant){
// Beyond a frozen grant, the event must award a checkpoint point.
grant=null;RiftClearGrant candidate;RiftOutcome outcome;if(!TryFrozenClearGrant(op,out candidate)||candidate==null||_outcomes==null||!_outcomes.TryGetEvent(candidate.eventId,out outcome)||!outcome.checkpointPoint)return false;
// Refused if any part the grant carries is already marked done for the recipient.
var recipient=_outcomes.RecipientFor(outcome,candidate.character);if(recipient==null||candidate.point&&recipient.pointDone||candidate.tier&&recipient.tierDone)return false;
grant=candidate;return true;
}
private bool TryFrozenClearGrant(CommerceOperation op,out RiftClearGrant grant){
grant=null;RiftOutcome outcome=default(RiftOutcome);
// Freezing requires a healthy store, a boss reward source, schema 3 or 4, a point or tier to
// grant, elapsed delivery time, a numeric character and survivor status.
if(_outcomes?.Healthy!=true||op.kind!="reward"||!op.source.StartsWith("rift:boss:",StringComparison.Ordinal)||!_outcomes.TryGetEvent(op.source.Substring("rift:boss:".Length),out outcome)||!(outcome.schema==3||outcome.schema==4)||(!outcome.GrantsPoint&&!outcome.GrantsTier)||!Beyond.Core.RiftClearDeliveryRules.Ready(Now,outcome.DeliveryAfter)||!long.TryParse(op.character,NumberStyles.Integer,CultureInfo.InvariantCulture,out long character)||!outcome.survivors.Contains(character))return false;
RiftRewardShare share=outcome.shares.FirstOrDefault(candidate=>candidate.character==character);if(share==null||share.transaction!=op.id||share.coins!=op.amount||share.epoch!=op.epoch)return false;
var recipient=_outcomes.RecipientFor(outcome,character);if(recipient==null)return false;
var candidateGrant=new RiftClearGrant{world=outcome.world,character=character,run=outcome.run,hash=outcome.hash,eventId=outcome.eventId,checkpoint=outcome.bossOrdinal,transaction=share.transaction,epoch=share.epoch,coins=share.coins,point=outcome.GrantsPoint,tier=outcome.GrantsTier&&outcome.tierSurvivors.Contains(character),rewardRule=outcome.rewardRule,rewardTier=outcome.rewardTier,sourceTier=0,generation=_outcomes.Generation,pointSequence=recipient.pointSequence,tierSequence=recipient.tierSequence};
// The source tier is kept only when this character actually receives the tier.
candidateGrant.sourceTier=candidateGrant.tier?outcome.sourceTier:0;
// The final check confirms the built grant agrees with the operation it came from.
if(!candidateGrant.Matches(op))return false;
grant=candidateGrant;return true;
}
internal void ClearGrantCheckpointed(RiftClearGrant grant){
// Point and tier completions are reported as separate requests, each with its own reward sequence.
if(grant.point)Request(new RiftWalkPacket{kind="pointdone",world=grant.world,run=grant.run,hash=grant.hash,character=grant.character,pointEvent=grant.eventId,streamBoss=grant.checkpoint,rewardGeneration=grant.generation,rewardSequence=grant.pointSequence,rewardRule=grant.rewardRule,rewardTier=grant.rewardTier});
if(grant.tier)Request(new RiftWalkPacket{kind="tierdone",world=grant.world,run=grant.run,hash=grant.hash,character=grant.character,tierEvent=grant.eventId,streamBoss=grant.checkpoint,rank=grant.sourceTier,rewardGeneration=grant.generation,rewardSequence=grant.tierSequence});
}
private void TryRestoreAtTrader(Player player,long boss){
if(player==null||player!=Player.m_localPlayer||player.IsDead()||Beyond.Plugin.Integration.RevivalPlayer.Holding||player.IsTeleporting()||_phase!="inside"||!Inside)return;
// Restoration happens at most once per boss for each run and character pair.
if(_restoredTraderRun==_run&&_restoredTraderCharacter==player.GetPlayerID()&&boss<=_restoredTraderBoss)return;
Beyond.Plugin.Integration.RiftVisitMarker.Record marker;string error;
if(!Beyond.Plugin.Integration.RiftVisitMarker.TryRead(player,out marker,out error)||marker.Run!=_run)return;
// When the run or character changes, tracking resets to `long.MinValue` so that any boss
// qualifies.
if(_restoredTraderRun!=_run||_restoredTraderCharacter!=player.GetPlayerID()){_restoredTraderRun=_run;_restoredTraderCharacter=player.GetPlayerID();_restoredTraderBoss=long.MinValue;}
if(boss<=_restoredTraderBoss)return;
// When deferred, the same call is queued and this one returns without recording the boss, so the
// retry proceeds.
if(Beyond.Plugin.Integration.ServerCharacterOperations.Defer(player,"rift-boss-restoration",()=>TryRestoreAtTrader(player,boss)))return;
// The boss is recorded before restoring and repairing.
_restoredTraderBoss=boss;
Beyond.Plugin.Integration.SurvivorRestoration.Apply(player);
Beyond.Plugin.Integration.BeyondEquipmentRepair.TryRepair(player,"Rift boss trader portal opened",true);
}
}
}
