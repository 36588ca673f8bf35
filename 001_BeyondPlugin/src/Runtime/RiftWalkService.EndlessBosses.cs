/*
 * Settles endless Rift boss clears into reward outcomes, and tracks which candidate arena is the
 * chosen boss room for each checkpoint. Every selection step is written to the session journal
 * through TryWriteEndlessSelection before in-memory choices or epochs change. StepEndlessSelection
 * retires stale choices and picks a room, CommitEndlessBossSelection records it, and
 * CompleteEndlessBossChoice marks it cleared. The gate-proof methods run a challenge and reply
 * loop: the host issues challenges for the opener, and the opener's client checks its own portal
 * space and answers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using BepInEx.Logging;
using Beyond.Core;
using Beyond.Plugin.World;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
namespace Beyond.Plugin.Runtime;
internal sealed partial class RiftWalkService:IDisposable{
 /// <summary>
 /// Returns true once this ordinal is settled, whether now or earlier. Returns false while
 /// throttled or when evidence fails, and a failure leaves CompletedBoss unchanged so a later call
 /// can retry.
 /// </summary>
 bool SettleEndlessBoss(Session s,long ordinal,int bounty,List<(long Character,Vector3 Position)> survivors,
  string encounterHash,RiftPlan bossLayout,RiftEncounterPlan bossEncounters){
  // An ordinal at or below CompletedBoss returns true at once, so repeat calls never pay twice.
  EndlessSession state=s.Endless;if(ordinal<=state.CompletedBoss)return true;if(Now<state.NextRewardRetry)return false;
  // The retry time is set before the try block, so failed attempts are also limited to one per
  // second.
  state.NextRewardRetry=Now+1;
  try{
   // Ordinals must come in sequence. With CompletedBoss below zero only 9 is accepted, then 19,
   // then 29. A skipped ordinal, no survivors or a changed encounter hash all throw.
   if(ordinal!=(state.CompletedBoss<0?9:state.CompletedBoss+10)||survivors.Count==0||
    bossEncounters.ContentHash!=encounterHash||s.Plan==null||s.Journal==null||_outcomes==null)
    throw new InvalidOperationException("The exact sequential boss clear evidence is unavailable.");
   if(!s.Members.TryGetValue(s.Opener,out Member opener))throw new InvalidOperationException("The original Rift payer is unavailable.");
   if(BeyondPlugin.Instance?.Runtime is not TrialRuntime rt)throw new InvalidOperationException("Rift account authority is unavailable.");
   CommerceOperation fee=rt.FindRiftCommerce(s.Run,"entry");
   // The paid entry receipt must match this world, run, payment id and opener, be on floor 20 and
   // be done. Its bank and carried parts must be non-negative and sum to the amount, for example
   // 300 + 200 = 500.
   if(fee==null||!fee.Valid||fee.kind!="entry"||fee.world!=World||fee.floor!=20||fee.state!="done"||fee.id!=s.Payment||
    fee.run!=s.Run||fee.character!=opener.Character.ToString(CultureInfo.InvariantCulture)||fee.source!="rift:entry:"+s.Run||
    fee.bankPart<0||fee.carriedPart<0||fee.bankPart+(long)fee.carriedPart!=fee.amount)
    throw new InvalidOperationException("The exact paid entry receipt is unavailable; no fee return was inferred.");
   // A missing refund is fine, and so is a declined one. Any other refund record blocks
   // settlement.
   CommerceOperation refund=rt.FindRiftCommerce(s.Run,"refund");if(refund!=null&&refund.state!="declined")
    throw new InvalidOperationException("Conflicting unused-entry refund evidence is retained.");
   // The rank factor is 1.0 for ranks 0 and 1, and 1.4 for rank 3. It is then multiplied by one
   // plus the atlas coin fraction, so rank 3 with 0.25 gives 1.75.
   double mult=(s.Plan.Request.Rank==0?1.0:1+.2*(s.Plan.Request.Rank-1))*(1+s.Plan.Request.Atlas.Effects.Fraction(AtlasStat.Coins));
   // With base 1000 and multiplier 1.75, gold is 1750 plus the bounty. A bounty of 100 gives 1850,
   // and the total is capped at 1,000,000.
   var gold=(int)Math.Min(1000000,Math.Round(RiftTierProfile.BaseClearCoins(s.Plan.Request.Rank)*mult)+bounty);
   // The entry fee is returned only with the first boss (ordinal 9). Later bosses return nothing.
   int fee0=ordinal==9?fee.amount:0,balance=s.Plan.Request.BalanceRule;
   // Under a balance rule, the first boss pays exactly the fee. Later bosses take the rule's coin
   // amount plus the bounty, again capped.
   if(balance>0)gold=ordinal==9?fee.amount:Math.Min(1000000,
    BalanceEconomyRules.SubsequentBossCoins(s.Plan.Request.Rank,fee.amount,
     s.Plan.Request.Atlas.Effects.Fraction(AtlasStat.Coins),s.Plan.Request.EntryRule)+bounty);
   // The empowered multiplier scales only the gold above the returned fee. With gold 1500, fee 500
   // and multiplier 2, the result is 500 + 2000 = 2500.
   if(s.Plan.Request.Empowered!=null)
    gold=(int)Math.Min(1000000,fee0+Math.Round((Math.Max(0,gold-fee0))*
     Integration.EmpoweredTabletRewards.GoldMultiplier(s.Plan)));
   // Payees are de-duplicated and sorted, so shares and transaction ids come out the same whatever
   // order the survivor list has.
   string eventId=RiftBossRewardIdentity.For(s.Run,ordinal);long[] payees=survivors.Select(p=>p.Character).Distinct().OrderBy(c=>c).ToArray();
   string[] identities=payees.Select(c=>c.ToString(CultureInfo.InvariantCulture)).ToArray();
   int sharedRule=s.Plan.Request.SharedRewardRule;
   // A shared reward rule takes precedence. Otherwise the plain plan is used when there is no
   // balance rule, and the balance checkpoint plan when there is one.
   ClearRewardPlan frozen=sharedRule>0?SharedClearRewards.Create(gold,fee0,opener.Character.ToString(CultureInfo.InvariantCulture),identities,sharedRule):
    balance==0?ClearRewardPlan.Create(gold,fee0,opener.Character.ToString(CultureInfo.InvariantCulture),identities):
    BalanceEconomyRules.Checkpoint(gold,fee0,opener.Character.ToString(CultureInfo.InvariantCulture),identities);
   // Tier credit and tier survivors are filled only when the ordinal qualifies for the rank. Each
   // share's transaction id comes from the event id and the character.
   var outcome=new RiftOutcome{schema=s.Plan.Request.RewardRule==0?3:4,world=World,run=s.Run,hash=s.Plan.ContentHash,eventId=eventId,bossOrdinal=ordinal,bossEncounterHash=encounterHash,gold=gold,opener=opener.Character,paidFee=fee0,entryTransaction=fee.id,balanceRule=balance,sharedRewardRule=sharedRule,checkpointPoint=s.Plan.Request.Rank>0,rewardRule=s.Plan.Request.RewardRule,
    rewardTier=s.Plan.Request.RewardRule==0?0:s.Plan.Request.Rank,
    sourceTier=RiftTierUnlockRules.Qualifies(ordinal,s.Plan.Request.Rank)?s.Plan.Request.Rank:0,
    tierSurvivors=RiftTierUnlockRules.Qualifies(ordinal,s.Plan.Request.Rank)?payees:Array.Empty<long>(),
    survivors=payees,shares=frozen.Shares.Select(p=>new RiftRewardShare{
    character=long.Parse(p.Character,CultureInfo.InvariantCulture),epoch=FrozenRewardEpoch(s,long.Parse(p.Character,CultureInfo.InvariantCulture)),
    coins=p.Coins,feeReturn=p.FeeReturn,survivorShare=p.SurvivorShare,
    transaction=ClearRewardPlan.TransactionId(eventId,p.Character)}).ToArray()};
   // These schema checks run before the outcome is stored. If one throws, nothing has been added
   // and the catch leaves the boss unsettled.
   rt.RequireRiftBossRewardSchema();if(sharedRule>0)rt.RequireSharedRewardSchema(sharedRule);
   if(balance>0)rt.RequireBalanceSchema();
   outcome.DeliveryAfter=Now+.75;
   // The outcome is stored before the session counters advance. If storing fails, CompletedBoss is
   // unchanged and the boss is retried.
   _outcomes.Add(outcome,ActiveRun);
   if(s.Plan.Request.Rank>0)Integration.ProphecyXpBridge.ConfirmClear(eventId,s.Run,
    RiftTierProgression.LootFloor(s.Plan.Request.Rank),
    RiftTierProfile.NativeRewardTier(s.Plan.Request),payees);
   // The first flag is captured before Cleared is set, so leader election happens only on the
   // first clear. The trader fields are reset so this boss's trader starts again.
   bool first=!s.Cleared;s.Cleared=true;state.CompletedBoss=ordinal;state.TraderBoss=ordinal;
   state.TraderReady=false;state.TraderProbe=0;state.NextState=0;state.StallReason="";
   // A failed journal append is only logged. The outcome is already stored, so settlement still
   // returns true.
   try{s.Journal.Append("boss-cleared",new{rewardId=eventId,
    checkpoint=ordinal,encounterHash,bounty,gold,feeReturn=fee0,opener=opener.Character,survivors=payees});}
   catch(Exception loggerError){_log.LogError("Boss entitlements are durably saved; detailed journal append failed with originals retained: "+loggerError.Message);}
   foreach(Member member in s.Members.Values)if(payees.Contains(member.Character))
    Notice(member.Peer,L.Wire("BOSS CLEARED — your shared gold is being saved. Visit this room's trader portal or keep walking onward."));
   // If the elected leader is not among the survivors, the default tuple has Character 0 and the
   // first survivor is used. The survivor list is known to be non-empty from the check above.
   if(first){ElectLeader(s,survivors);var ld=survivors.FirstOrDefault(p=>p.Character==s.LeaderCharacter);if(ld.Character==0)ld=survivors[0];s.ClearLeaderCharacter=ld.Character;s.ClearLeaderPosition=ld.Position;}
   return true;
  }catch(Exception ex){state.StallReason="Boss reward evidence needs recovery. This room and the menu escape remain available.";
   _log.LogError("Endless boss settlement retained without inferred/repeated credit: "+ex);return false;}
 }
 /// <summary>
 /// Choices come back ordered by checkpoint. The result is empty when the run has no stream combat
 /// state.
 /// </summary>
 EndlessBossChoice[] GetEndlessBossChoices(Session session){
  if(!_streamCombats.TryGetValue(session.Run,out var combat))return Array.Empty<EndlessBossChoice>();
  return combat.BossChoices.Values.OrderBy(choice=>choice.Checkpoint).ToArray();}
 long GetEndlessBossSelectionEpoch(Session session){
  return _streamCombats.TryGetValue(session.Run,out var combat)?combat.SelectionEpoch:0;}
 /// <summary>
 /// The stall text is non-empty only after a selection journal write has failed.
 /// </summary>
 string GetEndlessSelectionStall(Session session){return _streamCombats.TryGetValue(session.Run,out var combat)&&combat.SelectionWriteFailed?"The Rift route record needs recovery. Boss preparation is paused; the menu escape remains available.":"";}
 bool TryGetEndlessBossRoom(Session session,long checkpoint,out long room){room=-1;
  if(!_streamCombats.TryGetValue(session.Run,out var combat)||!combat.BossChoices.TryGetValue(checkpoint,out var choice))return false;
  room=choice.RoomId;return true;}
 /// <summary>
 /// Room ids pack a spine as room/4 and a lane as room%4. Room 8 becomes "3", room 9 becomes "3a",
 /// room 10 becomes "3b" and room 11 becomes "3L".
 /// </summary>
 static string EndlessRoomLabel(long room){long spine=room/4,lane=room%4;
  return (spine+1).ToString(CultureInfo.InvariantCulture)+(lane==1?"a":lane==2?"b":lane==3?"L":"");}
 void StepEndlessSelection(Session session,StreamCombatState state,List<(long Character,Vector3 Position)> survivors){
  var endlessState=session.Endless;var stream=endlessState.Stream;
  if(state.SelectionWriteFailed){endlessState.StallReason=GetEndlessSelectionStall(session);return;}
  // A pending intent is retried before anything else, so a throttled or failed commit resumes with
  // the same room and epoch.
  if(state.SelectionIntent is StreamBossSelection intent){
   CommitEndlessBossSelection(session,state,intent);return;}
  // A choice is retired once its return spine range ends before MinimumSpine and no loaded room
  // lies inside that range.
  var retired=state.BossChoices.Values.Where(choice=>{
   EndlessRiftStreamPlanner.ReturnSpineRange(choice.RoomId,out long first,out long last);
   return last<endlessState.MinimumSpine&&!stream.LoadedRooms.Any(id=>id/4>=first&&id/4<=last);}).ToArray();
  // The epoch rises only after the retirement record is written, and checked arithmetic throws
  // rather than wrapping.
  if(retired.Length>0&&Now>=state.NextSelectionWrite){long retiredEpoch=checked(state.SelectionEpoch+1);
   if(TryWriteEndlessSelection(session,state,"boss-selection-retired",new{run=session.Run,
    epoch=retiredEpoch,checkpoints=retired.Select(choice=>choice.Checkpoint).ToArray()})){
    foreach(EndlessBossChoice choice in retired)state.BossChoices.Remove(choice.Checkpoint);
    state.SelectionEpoch=retiredEpoch;endlessState.NextState=0;
   }
  }
  // The retirement write above may have set the failure flag.
  if(state.SelectionWriteFailed)return;
  long checkpoint=EndlessCheckpointPolicy.NextBoss(endlessState.CompletedBoss);
  // Each checkpoint gets at most one choice. A choice also needs no pending combat, an elected
  // leader, and fewer than 8 stored choices.
  if(state.BossChoices.ContainsKey(checkpoint)||state.Pending!=null||session.LeaderCharacter==0||state.BossChoices.Count>=8)return;
  var leader=survivors.FirstOrDefault(position=>position.Character==session.LeaderCharacter);
  if(leader.Character==0)return;
  // The first ready candidate for this checkpoint whose scene contains the leader becomes the
  // choice, and the loop stops there.
  foreach(EndlessRiftStreamRoom candidate in stream.Plan.Rooms){
   if(!candidate.IsBossCandidate||candidate.CheckpointOrdinal!=checkpoint||!state.Rooms.TryGetValue(candidate.Id,out var room)||room.Retired)continue;
   var scene=stream.RoomScene(candidate.Id);if(scene?.Ready!=true||!scene.ContainsPosition(leader.Position))continue;
   // Rooms with named actors go through both reward validators before an intent is built.
   if(room.Frozen.Encounters.Actors.Any(actor=>actor.Named)){
    Integration.RecreationBossRewards.Validate(room.Frozen.Layout,room.Frozen.Encounters);
    Integration.MirrorBossRewards.Validate(room.Frozen.Layout,room.Frozen.Encounters);
   }
   // The epoch is fixed in the intent, so a retried commit writes the same value.
   long epoch=checked(state.SelectionEpoch+1);
   intent=new StreamBossSelection{Choice=new EndlessBossChoice(checkpoint,candidate.Id,epoch,false),Frozen=room.Frozen,
    LeaderPeer=session.LeaderPeer,LeaderCharacter=leader.Character,Position=leader.Position};
   state.SelectionIntent=intent;CommitEndlessBossSelection(session,state,intent);
   return;
  }
 }
 /// <summary>
 /// The journal write must succeed before the director is authorized and the choice is stored. If
 /// it fails, the intent stays for StepEndlessSelection to retry.
 /// </summary>
 void CommitEndlessBossSelection(Session session,StreamCombatState state,StreamBossSelection intent){
  if(Now<state.NextSelectionWrite)return;
  EndlessBossChoice choice=intent.Choice;
  if(!TryWriteEndlessSelection(session,state,"boss-selection-intent",new{run=session.Run,
   checkpoint=choice.Checkpoint,roomId=choice.RoomId,epoch=choice.Epoch,encounterHash=intent.Frozen.Encounters.ContentHash,layoutHash=intent.Frozen.Layout.ContentHash,
   leaderPeer=intent.LeaderPeer,leaderCharacter=intent.LeaderCharacter,position=intent.Position}))return;
  state.Rooms[choice.RoomId].Director.AuthorizeCheckpoint(choice.Checkpoint,choice.Epoch);
  state.BossChoices.Add(choice.Checkpoint,choice);state.SelectionEpoch=choice.Epoch;state.SelectionIntent=null;
  session.Endless.NextState=0;state.NextPlay=0;
  // Only members whose phase is "inside" get the notice.
  foreach(Member member in session.Members.Values)if(member.Phase=="inside")Notice(member.Peer,L.Wire("BOSS ROOM {0} CHOSEN. Defeat its boss encounter to open the onward route. The other arena is no longer an objective.",EndlessRoomLabel(choice.RoomId)));
 }
 /// <summary>
 /// The next-write time is set before the attempt, so a failure also waits a second. The failure
 /// flag is never cleared here, and later writes return false at once.
 /// </summary>
 bool TryWriteEndlessSelection(Session session,StreamCombatState state,string kind,object evidence){
  if(state.SelectionWriteFailed)return false;
  state.NextSelectionWrite=Now+1;
  try{
   if(session.Journal==null)throw new InvalidOperationException("The expedition's durable selection journal is unavailable.");
   session.Journal.Append(kind,evidence);return true;
  }catch(Exception exception){state.SelectionWriteFailed=true;session.Endless.StallReason=GetEndlessSelectionStall(session);
   session.Endless.Status=session.Endless.StallReason;session.Endless.NextState=0;
   // Error logging is limited to one message every 30 seconds.
   if(Now>=state.NextSelectionWarning){_log.LogError("Rift route selection retained its exact intent and paused before native birth: "+exception.Message);state.NextSelectionWarning=Now+30;}return false;}
 }
 /// <summary>
 /// Rooms that are not candidates always count as selected. A candidate counts only if it is the
 /// stored choice for its checkpoint.
 /// </summary>
 static bool EndlessCandidateSelected(StreamCombatState state,StreamRoomCombat room){
  EndlessRiftStreamRoom candidate=room.Descriptor;return !candidate.IsBossCandidate||(state.BossChoices.TryGetValue(candidate.CheckpointOrdinal,out EndlessBossChoice choice)&&choice.RoomId==candidate.Id);}
 /// <summary>
 /// Same test, but a candidate also needs choiceReady and a choice that is not yet cleared.
 /// </summary>
 static bool EndlessCandidateCanBirth(StreamCombatState state,StreamRoomCombat room,bool choiceReady){
  EndlessRiftStreamRoom candidate=room.Descriptor;return !candidate.IsBossCandidate||(choiceReady&&state.BossChoices.TryGetValue(candidate.CheckpointOrdinal,out EndlessBossChoice choice)&&choice.RoomId==candidate.Id&&!choice.Cleared);}
 bool CompleteEndlessBossChoice(Session session,StreamCombatState state,StreamBossClear clear){
  // The stored choice must point at the exact room that was cleared, or this throws.
  if(!state.BossChoices.TryGetValue(clear.Ordinal,out EndlessBossChoice active)||active.RoomId!=clear.Frozen.RoomId)throw new InvalidOperationException("A settled Rift checkpoint lost its exact selected arena.");
  // A choice that is already cleared returns true, so repeat calls are harmless.
  if(active.Cleared)return true;if(Now<state.NextSelectionWrite)return false;
  long clearedEpoch=checked(state.SelectionEpoch+1);
  if(!TryWriteEndlessSelection(session,state,"boss-selection-cleared",new{session.Run,checkpoint=active.Checkpoint,roomId=active.RoomId,
   epoch=active.Epoch,clearedEpoch,clear.Frozen.Encounters.ContentHash}))return false;
  // The choice is replaced by a cleared copy that carries the new epoch. The Bloodmist offer is
  // resolved only after the record is written.
  state.BossChoices[active.Checkpoint]=new EndlessBossChoice(active.Checkpoint,active.RoomId,clearedEpoch,true);
  state.SelectionEpoch=clearedEpoch;session.Endless.NextState=0;
  ResolveBloodmistOffer(session,clear);
  return true;
 }
 static RiftGateProofBinding GateBinding(Session session){
  // The indexer throws if the opener is no longer a member.
  Member opener=session.Members[session.Opener];
  return new RiftGateProofBinding(World,session.Opener,opener.Character,session.Run,opener.Token,session.Plan?.ContentHash??"",session.Slot,PortalPlacement.Anchor(session.Gate,session.GateYaw));}
 void TickGateProof(Session session){
  if(session.Closing||session.Resetting||session.Published||session.Plan==null||!HostReady(session))return;
  RiftGateProofBinding binding=GateBinding(session);if(!binding.Valid)return;
  // The proof is rebuilt whenever the binding changes, for example after the gate moves. Otherwise
  // the existing proof keeps its challenge state.
  if(session.GateProof==null||!session.GateProof.Binding.Matches(binding))session.GateProof=new RiftGatePlacementProof(binding);
  session.GateProof.Issue(Now);
  // Gate checks go to the opener every 0.75 seconds, and a wait notice at most every 30 seconds
  // while placement is not ready.
  if(Now>=session.NextGateProofSend){
   session.NextGateProofSend=Now+.75;var packet=Bound(session,session.Members[session.Opener],"gatecheck");
   packet.origin=session.Gate;packet.yaw=session.GateYaw;packet.gateProofVersion=1;
   packet.gateChallenge=session.GateProof.Challenge;packet.remaining=(float)Math.Max(0,session.GateProof.Expires-Now);Send(session.Opener,packet);
   if(!GatePlacementReady(session)&&Now>=session.NextGateProofNotice){
    session.NextGateProofNotice=Now+30;
    // A sequence above zero means the client has answered, so the message asks for space.
    // Otherwise it points to a version mismatch.
    _status=session.GateProof.Sequence>0?L.Wire("Clear enough floor space and height for the portal beside you. Homes are allowed."):L.Wire("Checking the opener's portal space. All players must use the same Beyond version.");
    var wait=Bound(session,session.Members[session.Opener],"gatewait");wait.text=_status;Send(session.Opener,wait);
   }
  }
 }
 void AcceptGateProof(Session session,long peer,RiftWalkPacket packet){
  // Only the opener's version 1 replies are used. Their fields are packed into a binding that
  // GateProof compares against its own.
  if(session.Closing||session.Resetting||session.Published||session.GateProof==null||peer!=session.Opener||packet.gateProofVersion!=1)return;
  RiftGateProofBinding binding=new RiftGateProofBinding(packet.world,peer,packet.character,packet.run,packet.token,packet.hash,packet.slot,PortalPlacement.Anchor(packet.origin,packet.yaw));
  session.GateProof.Accept(binding,packet.gateChallenge,packet.gateSequence,packet.gateClear,Now);
 }
 bool GatePlacementReady(Session session){
  // Besides a ready proof, the opener's live character must be valid and match. It must also be
  // within 6 m of the gate and 12 m of the opening position.
  if(session.Plan==null||session.GateProof==null||!session.GateProof.Ready(GateBinding(session),Now)||!PlayerFor(session.Opener,out long character,out Vector3 position,out bool valid)||!valid||character!=session.Members[session.Opener].Character||!EntryLocation(session.Opener,position)||Vector3.Distance(position,session.Gate)>6||Vector3.Distance(position,session.OpeningPosition)>12)return false;
  return AllowedEntrance(session.Members[session.Opener].FromHub||BeyondPlugin.Instance?.Runtime?.TryHubLaunchOrigin(session.Opener,out _)==true,session.Gate);
 }
 /// <summary>
 /// This runs on the opener's client. The reply is dropped unless run, token, slot, plan hash and
 /// phase all match.
 /// </summary>
 void ReplyGateProof(RiftWalkPacket packet){if(packet.gateProofVersion!=1||packet.gateChallenge<=0||!Matches(packet)||_openerRun!=packet.run||_openerToken!=packet.token||_openerSlot!=packet.slot||_phase is not("preparing"or"prepared")||HasMarker||_admissionPlan?.ContentHash!=packet.hash)return;
  // A check for a different run, token or hash resets the sequence and expiry tracking.
  if(_sourceGateCheck==null||_sourceGateCheck.run!=packet.run||_sourceGateCheck.token!=packet.token||_sourceGateCheck.hash!=packet.hash){_sourceGateCheck=null;_sourceGateSequence=0;_sourceGateLastClear=false;_sourceGateExpires=0;}
  if(_sourceGateCheck!=null&&packet.gateChallenge<_sourceGateCheck.gateChallenge)return;
  // The sequence stops at long.MaxValue so the increment below cannot overflow.
  if(_sourceGateSequence==long.MaxValue)return;
  // Expiry is set only for a new, higher challenge. For challenge 5 with 3 s remaining at time 10,
  // expiry is 13, and repeats of challenge 5 keep 13.
  if(_sourceGateCheck==null||packet.gateChallenge>_sourceGateCheck.gateChallenge)_sourceGateExpires=Now+packet.remaining;
  // Each reply carries a higher sequence number. It reports clear only while the challenge is
  // unexpired and the local check passes.
  _sourceGateCheck=packet;var reply=Local("gateproof");reply.character=packet.character;reply.origin=packet.origin;reply.yaw=packet.yaw;reply.gateProofVersion=1;reply.gateChallenge=packet.gateChallenge;reply.gateSequence=++_sourceGateSequence;_sourceGateLastClear=Now<_sourceGateExpires&&SourceGateClear(packet);reply.gateClear=_sourceGateLastClear;Request(reply);}
 /// <summary>
 /// The local player must match, be alive and free, be within 6 m and be outdoors or in a ready
 /// hub, and the area must be loaded. Then the line to the gate, 1 m up, must be unblocked and the
 /// portal footprint clear.
 /// </summary>
 bool SourceGateClear(RiftWalkPacket packet){if(Player.m_localPlayer is not Player p||p.GetPlayerID()!=packet.character||p.IsDead()||p.IsTeleporting()||p.InCutscene()||HasMarker||!PortalPlacement.Anchor(packet.origin,packet.yaw).Valid||Vector3.Distance(p.transform.position,packet.origin)>6||(!Outdoor(p.transform.position)&&!SourceHubReady())||ZNetScene.instance?.IsAreaReady(packet.origin)!=true)return false;return AllowedEntrance(SourceHubReady(),packet.origin)&&!Physics.Linecast(p.transform.position+Vector3.up,packet.origin+Vector3.up,GateApproachLayers,QueryTriggerInteraction.Ignore)&&PortalPlacement.Clear(packet.origin,QuestPreviewPlan.ValidQuest(packet.questPreview),packet.yaw);}
 /// <summary>
 /// Payment needs the last reply to have been clear and unexpired, and the placement is checked
 /// again at this moment.
 /// </summary>
 bool SourceGatePaymentReady()=>_sourceGateCheck!=null&&_sourceGateLastClear&&Now<_sourceGateExpires&&Matches(_sourceGateCheck)&&_sourceGateCheck.run==_openerRun&&_sourceGateCheck.token==_openerToken&&SourceGateClear(_sourceGateCheck);
 /// <summary>
 /// True only inside a live run whose marker, plan hash, tier, world and character all match the
 /// local player, while that player is alive and not teleporting.
 /// </summary>
 internal bool GlobalChatAccess=>!_disposed&&_world!=null&&_world==ZNetScene.instance&&ZNet.instance!=null&&ZNet.instance.GetWorld()!=null&&Player.m_localPlayer is Player player&&player.GetPlayerID()!=0&&!player.IsDead()&&!player.IsTeleporting()&&(_phase=="inside"||_phase=="hubrequest")&&SharedTraderHubSpace.ValidRun(_run)&&SharedTraderHubSpace.ValidRun(_token)&&_admissionPlan!=null&&_admissionPlan.ContentHash==_hash&&RiftTierProfile.IsSupportedTier(_admissionPlan.Request.Rank)&&LocalReady&&Inside&&LocalContains(player.transform.position)&&ReadMarker() is {}marker&&marker.World==ZNet.instance.GetWorldUID()&&marker.Character==player.GetPlayerID()&&marker.Run==_run&&marker.Slot==_slot;
}
