/*
 * Runs the Endless rift's room retirement handshake between host and clients, and the client-side
 * tracking of the streamed room window. On the host, StartEndlessRetirement picks one loaded room
 * at the lowest spine ordinal, seals it and sets DropStage 1. TickEndlessRetirement then moves it
 * through a property probe (1), sealed-room acknowledgements from party members (2), actor
 * destruction with a second probe and ground cleanup (3), and released-room acknowledgements
 * before removal (4). On clients, EndlessClientPacket checks enddrop, endrelease and endcancel
 * against drop and cancel generations, and StepEndlessClient seals, removes and acknowledges. A
 * shared generation counter lets both sides discard stale or superseded packets.
 */
using BepInEx;
using BepInEx.Logging;
using Beyond.Core;
using Beyond.Plugin.Integration;
using Beyond.Plugin.World;
using HarmonyLib;
using Newtonsoft.Json;
using Steamworks;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace Beyond.Plugin.Runtime;

internal sealed partial class RiftWalkService:IDisposable
{
 /// <summary>
 /// Checks every local Player and every peer against the room footprint; a peer with no ZDO for its
 /// character is judged by its reference position.
 /// </summary>
 static bool EndlessRoomOccupied(Session s,long id)
 {
  RiftWalkRectangle[] footprint=EndlessRoomFootprint(s,id);
  foreach(Player player in Player.GetAllPlayers())
   if(player!=null&&RiftWalkContent.Contains(footprint,player.transform.position.x,player.transform.position.y,player.transform.position.z))return true;
  foreach(ZNetPeer peer in ZNet.instance.GetPeers())
  {
   Vector3 position=ZDOMan.instance.GetZDO(peer.m_characterID)?.GetPosition()??peer.m_refPos;
   if(RiftWalkContent.Contains(footprint,position.x,position.y,position.z))return true;
  }
  return false;
 }
 /// <summary>
 /// False as soon as any sibling of the room is within graph distance 3 of any occupied room, so
 /// distance 3 blocks and 4 passes; an empty occupied list gives true.
 /// </summary>
 bool EndlessOrdinalDistant(Session s,long id,IEnumerable<long> occupied)
 {
  var catalog=GetEndlessBossChoices(s);
  foreach(long sibling in EndlessSiblingRooms(id))foreach(long other in occupied)
   if(EndlessRiftStreamPolicy.GraphDistance(sibling,other,catalog)<=3)return false;
  return true;
 }
 /// <summary>
 /// Begins at most one retirement, probing no more than once a second and never while pins exist.
 /// </summary>
 void StartEndlessRetirement(Session s,List<long> occupied)
{
 EndlessSession g=s.Endless;
 if(g.Pins.Count>0||Now<g.NextDropProbe)return;
 g.NextDropProbe=Now+1d;
 long recovery=g.Stream.LoadedRooms.Min(EndlessRiftStreamPlanner.TravelSpineOrdinal);
 // Ascending spine order means the lowest ordinal, the recovery one, is examined first; ties go to
 // the larger id modulo 4.
 foreach(long id in g.Stream.LoadedRooms.OrderBy(EndlessRiftStreamPlanner.TravelSpineOrdinal).ThenByDescending(value=>value%4))
 {
  EndlessRiftStreamRoom room=EndlessRiftStreamPlanner.GetRoom(g.Seed,id);
  long ordinal=EndlessRiftStreamPlanner.TravelSpineOrdinal(id);
  // Only rooms at the recovery ordinal qualify, and the first room past it ends the scan because
  // every later room is further along.
  if(ordinal!=recovery)return;
  if(g.Window.Rooms.Any(desired=>desired.Id==id))continue;
  // In a paid session, rooms at or past the next boss ordinal and boss candidates beyond the
  // completed checkpoint are kept.
  if(s.Paid&&(ordinal>=EndlessCheckpointPolicy.NextBoss(g.CompletedBoss)||room.IsBossCandidate&&room.CheckpointOrdinal>g.CompletedBoss))continue;
  if(ordinal>=g.Window.FirstSpine||EndlessRoomOccupied(s,id)||!EndlessOrdinalDistant(s,id,occupied))continue;
  // A retirement blocker stops the whole scan and is recorded, rather than moving on to another
  // room.
  if(!CanRetireEndlessCombatRoom(s,id,out string blocker)){g.StallReason=blocker;return;}
  g.DropId=id; g.DropStage=1; g.DropActorsCleared=false;g.DropCleanup=null;
  // The generation rises with each attempt and is never reset on cancel; checked makes an overflow
  // throw instead of wrapping, so stale client packets stay distinguishable.
  g.DropGeneration=checked(g.DropGeneration+1);g.Probe=new(EndlessRetirementProbeFootprint(s,id),true);
  g.NextDropSend=0;g.DropStarted=Now;g.NextDropWarning=Now+10;
  g.DropWait="Checking protected property before retirement.";
  SealEndlessOrdinal(g.Stream,id,true);
  // Acknowledgements from a previous attempt must not count for this generation.
  foreach(Member member in s.Members.Values)
  {
   member.EndlessDropReady=member.EndlessRemoved=false;
   member.EndlessDropGeneration=g.DropGeneration;
  }
  return;
 }
}
 /// <summary>
 /// Advances the retirement one step per call; stages 1 and 3 end in probes, and 2 and 4 wait for
 /// member acknowledgements.
 /// </summary>
 void TickEndlessRetirement(Session s,List<long> occupied,bool pending)
{
 EndlessSession g=s.Endless;
 // From stage 4 the room is committed, so occupancy only stalls progress, while earlier stages
 // cancel.
 if(g.DropStage>=4)
 {
  if(pending||EndlessRoomOccupied(s,g.DropId)){g.StallReason="Committed room retirement is waiting for unexpected occupancy or recovery to clear; host support is retained.";return;}
 }
 else
 {
  if(pending||EndlessRoomOccupied(s,g.DropId)){CancelEndlessRetirement(s);return;}
  if(!EndlessOrdinalDistant(s,g.DropId,occupied)){CancelEndlessRetirement(s);return;}
  // Setting NextDropProbe to now lets StartEndlessRetirement try again on its next call.
  if(!CanRetireEndlessCombatRoom(s,g.DropId,out string blocker)){g.DropWait=blocker;CancelEndlessRetirement(s);g.NextDropProbe=Now;return;}
 }
 if(!EndlessOrdinalSealed(g.Stream,g.DropId)){g.DropWait="Waiting for native doorway sealing and physics.";return;}
 if(g.DropStage==1||g.DropStage==3)
 {
  if(g.Probe?.Finished!=true){g.DropWait=g.Probe?.Status??"Waiting for protected-property proof.";return;}
  if(!g.Probe.Clear)
  {
   RecordEndlessPin(s,g.DropId,g.Probe.Status,g.Probe.Rejection);
   CancelEndlessRetirement(s);
   g.NextDropProbe=Now+5;
   return;
  }
  // After the first clear probe in stage 3, actors are destroyed and a fresh probe is started so
  // the ground is proven again without them.
  if(g.DropStage==3&&!g.DropActorsCleared)
  {
   if(!RetireEndlessCombatRoom(s,g.DropId)){g.DropWait="Waiting for exact distant actor destruction acknowledgements.";return;}
   g.DropActorsCleared=true;
   g.Probe=new(EndlessRetirementProbeFootprint(s,g.DropId),true);
   return;
  }
  if(g.DropStage==3)
  {
   // The cleanup captures id and generation, so its authorization callback refuses once a newer
   // attempt or another room replaces this one.
   if(g.DropCleanup==null){long id=g.DropId,generation=g.DropGeneration;g.DropCleanup=new(s.Slot,EndlessRoomFootprint(s,id),()=>EndlessCleanupAuthorized(s,id,generation));return;}
   if(!g.DropCleanup.Finished){g.DropWait=g.DropCleanup.Status;return;}
   if(!g.DropCleanup.Clear)
   {
    RecordEndlessPin(s,g.DropId,g.DropCleanup.Status,g.DropCleanup.Rejection);
    CancelEndlessRetirement(s);
    g.NextDropProbe=Now+5;
    return;
   }
   if(!RetireEndlessCombatRoom(s,g.DropId)){g.DropWait="Waiting for owned actors to leave or finish retiring from this exact ground.";return;}
   // After cleanup, the backward barrier moves one ordinal past the retired room; for example,
   // retiring spine 5 raises MinimumSpine to at least 6.
   g.MinimumSpine=Math.Max(g.MinimumSpine,EndlessRiftStreamPlanner.TravelSpineOrdinal(g.DropId)+1);
   g.Stream.SetBackwardBarrier(g.MinimumSpine,true);
   g.NextState=0;
  }
  // Stage 1 becomes 2 and stage 3 becomes 4; NextDropSend is zeroed so the next packet goes out at
  // once.
  g.DropStage=g.DropStage==1?2:4;g.NextDropSend=0;
 }
 // Only members inside count: stage 2 needs EndlessDropReady and stage 4 needs EndlessRemoved;
 // with nobody inside, all stays true.
 bool all=true;
 foreach(Member member in s.Members.Values)if(member.Phase=="inside"&&(g.DropStage==2?!member.EndlessDropReady:!member.EndlessRemoved))all=false;
 if(!all)g.DropWait=g.DropStage==2?"Waiting for every party member's sealed-room acknowledgement.":"Waiting for every party member's released-room acknowledgement.";
 if(g.DropStage==2&&all){g.DropStage=3;g.Probe=new(EndlessRetirementProbeFootprint(s,g.DropId),true);return;}
 if(g.DropStage==4&&all)
 {
  if(!RetireEndlessCombatRoom(s,g.DropId)){g.DropWait="Checking final native actor clearance before releasing this ground.";return;}
  // Stream removal takes its own tick, and the next tick continues to the bookkeeping below once
  // the room is gone.
  if(g.Stream.HasRoom(g.DropId)){g.Stream.RemoveRoom(g.DropId);return;}
  ForgetEndlessCombatRoom(s,g.DropId);
  g.Supplies.Remove(g.DropId);
  ForgetShrineRoom(s,g.DropId);
  foreach(long key in g.Traders.Where(pair=>pair.Value.RoomId==g.DropId).Select(pair=>pair.Key).ToArray())g.Traders.Remove(key);
  // completed=true skips unsealing and the endcancel broadcast, because the room no longer exists.
  CancelEndlessRetirement(s,true);return;
 }
 // Resends once a second until acknowledged, since clients may miss a packet.
 if(Now<g.NextDropSend)return;g.NextDropSend=Now+1;
 foreach(Member member in s.Members.Values)
  if(member.Phase=="inside"){RiftWalkPacket packet=Bound(s,member,g.DropStage==2?"enddrop":"endrelease");packet.streamDrop=g.DropId;packet.streamDropGeneration=g.DropGeneration;packet.streamBack=g.MinimumSpine;packet.streamHash=EndlessRiftStreamPlanner.GetRoom(g.Seed,g.DropId).ContentHash;Send(member.Peer,packet);}
}
 /// <summary>
 /// Clears the drop state; unless completed, it first unseals the room and tells inside members to
 /// do the same.
 /// </summary>
 void CancelEndlessRetirement(Session s,bool completed=false)
 {
  EndlessSession g=s.Endless;
  if(!completed&&g.DropId>=0)
  {
   SealEndlessOrdinal(g.Stream,g.DropId,false);
   foreach(Member member in s.Members.Values)
    if(member.Phase=="inside"){RiftWalkPacket p=Bound(s,member,"endcancel");p.streamDrop=g.DropId;p.streamDropGeneration=g.DropGeneration;p.streamHash=EndlessRiftStreamPlanner.GetRoom(g.Seed,g.DropId).ContentHash;Send(member.Peer,p);}
  }
  g.DropId=-1;g.DropStage=0;g.DropActorsCleared=false;g.Probe=null;g.DropCleanup=null;g.DropStarted=0;g.DropWait="";
 }
 /// <summary>
 /// Re-checks the whole retirement state whenever cleanup asks, so any change after cleanup started
 /// denies it.
 /// </summary>
 bool EndlessCleanupAuthorized(Session s,long id,long generation)
 {
  EndlessSession g=s.Endless;
  // The session must still be the same live instance in its slot, not only an equal slot.
  if(s.Closing||s.Resetting||!_sessions.TryGetValue(s.Slot,out Session live)||!ReferenceEquals(live,s)||g?.Stream==null||g.DropStage!=3||g.DropId!=id||g.DropGeneration!=generation||!g.DropActorsCleared||!EndlessOrdinalSealed(g.Stream,id)||EndlessRoomOccupied(s,id))return false;
  List<long> occupied=EndlessOccupants(s,out bool pending);
  if(pending||!EndlessOrdinalDistant(s,id,occupied))return false;
  // Any member arriving or returning, any requested member in support or ready, or any inside
  // member without a drop acknowledgement for this generation blocks cleanup.
  foreach(Member member in s.Members.Values)if(member.Phase is"arriving"or"returning"||member.Requested&&member.Phase is"support"or"ready"||member.Phase=="inside"&&(!member.EndlessDropReady||member.EndlessDropGeneration!=generation))return false;
  return true;
 }
 bool TickEndlessTransfer(Session s,Member m,bool present,Vector3 position,bool alive)=>false;

 /// <summary>
 /// Members in hub phases or outside use the ordinary trader path; inside members must stand within
 /// 6 units of a ready trader whose boss is completed.
 /// </summary>
 void EndlessTraderRequest(Session s,Member m,Vector3 position,bool alive,bool blocked,long boss)
{
 EndlessSession g=s.Endless;
 if((m.Phase is"hub"or"hubreturn"or"hubcancel")||m.Phase=="outside"){TraderRequest(s,m,position,alive,blocked);return;}
 if(!g.Traders.TryGetValue(boss,out EndlessTraderNode node)||!node.Ready||boss>g.CompletedBoss||!g.Stream.HasRoom(node.RoomId)||m.Phase!="inside"||!alive||blocked||!HostContains(s,position)||Vector3.Distance(position,node.Point)>6)return;
 // Phase becomes hub before the grant so a failure can be handled as a hub abort.
 m.Phase="hub";m.Deadline=Now+645;m.NextSend=Now+2;
 try
 {
  // This reason is shown when the member is not eligible or the session is not paid; otherwise
  // TryGrantRiftHub supplies it.
  string reason="The trader is waiting for character recovery.";bool granted=false;
   if(m.Eligible&&s.Paid)
  {
   BeyondPlugin owner=BeyondPlugin.Instance;
   granted=owner is not null&&owner.Runtime?.TryGrantRiftHub(m.Peer,s.Run,m.Origin,out reason,s.Plan.Request.Rank)==true;
  }
  if(!granted)
  {
   // A denied grant puts the member back inside with no deadline, so the visit carries on.
   m.Phase="inside";m.Deadline=0;RiftWalkPacket packet=Bound(s,m,"hubdenied");packet.text=reason+" Walking onward or Escape remains available.";Send(m.Peer,packet);return;
  }
  Send(m.Peer,Bound(s,m,"hub"));
 }
 catch(Exception ex){_log.LogError("Endless trader transfer retained for safe recovery: "+ex);AbortHub(s,m,"Trader handoff failed. Returning to your original outdoor entry point.");}
}

 void DisposeEndlessHost(Session s){DisposeEndlessCombat(s);s.Endless?.Stream?.Dispose();}
 /// <summary>
 /// Rebuilds the opening window for spines 0 to 3 from the seed, and throws unless the host's
 /// packet matches it exactly at generation 1.
 /// </summary>
 void InitializeEndlessClient(RiftPlan admission,RiftWalkPacket packet)
{
 _endlessTraderBoss=-1;
 RememberEndlessCombatPlan(_run,admission);
 _endlessSeed=admission.EndlessSeed;
 _endlessWindow=EndlessRiftStreamPlanner.Generate(_endlessSeed,0,3);
 if(packet.streamHash!=_endlessWindow.ContentHash||packet.streamGeneration!=1||packet.streamFirst!=0||packet.streamLast!=3)throw new InvalidOperationException("Initial Endless room support differs from the authenticated opening.");
 _endlessGeneration=1;_endlessWalkGeneration=0;_endlessFront=0;
 // A host playing in its own session shares the session stream rather than building a second
 // scene, and does not own it.
 if(ZNet.instance.IsServer()&&_sessions.TryGetValue(_slot,out Session s)&&s.Run==_run&&s.Endless?.Stream!=null)
 {
  _endlessLocal=s.Endless.Stream;
  _endlessOwned=false;
 }
 else
 {
  _endlessLocal=new RiftNativeStreamScene(_endlessWindow,SceneOrigin(_slot,admission),_run);
  _endlessOwned=true;
 }
 // The entry scene belongs to the stream scene, so the client does not own it.
 _localScene=_endlessLocal.EntryScene;_ownsLocalScene=false;
}
 /// <summary>
 /// Adds the client's current window, front and boss selection to an outgoing packet; without a
 /// window the packet is unchanged.
 /// </summary>
 RiftWalkPacket FillEndlessClient(RiftWalkPacket p)
 {
  if(_endlessWindow==null)return p;
  p.endless=true;p.chapter=0;
  p.streamGeneration=_endlessGeneration;p.streamFirst=_endlessWindow.FirstSpine;p.streamLast=_endlessWindow.LastSpine;p.streamFront=_endlessFront;p.streamHash=_endlessWindow.ContentHash;p.streamBoss=_endlessSelectedTraderBoss;p.streamBossEpoch=_endlessBossEpoch;
  return p;
 }
 bool SameEndlessVisit(RiftWalkPacket p)=>p.endless&&p.run==_run&&p.token==_token&&p.slot==_slot&&p.hash==_hash&&p.character==Player.m_localPlayer?.GetPlayerID();
 /// <summary>
 /// Returns true for every Endless packet, even ignored ones, so it is not handled elsewhere; other
 /// kinds give false.
 /// </summary>
 bool EndlessClientPacket(RiftWalkPacket p)
{
 if(p.kind=="return"&&SameEndlessVisit(p)&&HasMarker){_phase="return";_nextClient=0;return true;}
 if(p.kind is not("endplan"or"endstate"or"enddrop"or"endrelease"or"endcancel"))return false;
 // Packets for another visit, or arriving during return or hub phases, are swallowed without
 // effect.
 if(!SameEndlessVisit(p)||!HasMarker||_endlessLocal==null||_phase is"return"or"hub"or"hubreturn"or"hubrequest"or"hubcancel")return true;
   if(p.kind=="endplan")
  {
   // Packets older than the current generation or boss epoch are ignored.
   if(p.streamGeneration<_endlessGeneration||p.streamBossEpoch<_endlessBossEpoch)return true;
   ApplyEndlessBossChoices(p);
   if(p.streamGeneration==_endlessGeneration)
   {
   if(p.streamHash==_endlessWindow?.ContentHash&&_endlessLocal.ReadyFor(p.streamHash))SendEndlessReady();
    return true;
   }
  // A newer window is only queued, keeping the highest generation, and StepEndlessClient applies
  // it.
  if(_endlessPendingWindow==null||p.streamGeneration>_endlessPendingWindow.streamGeneration)_endlessPendingWindow=p;
   return true;
  }
  if(p.kind=="endcancel")
  {
   // Ignores a cancel for an already-removed or already-cancelled generation, or one whose hash
   // does not match the room.
   if(p.streamDrop<0||p.streamDropGeneration<=_endlessRemovedGeneration||p.streamDropGeneration<_endlessCancelledGeneration||p.streamHash!=EndlessRiftStreamPlanner.GetRoom(_endlessSeed,p.streamDrop).ContentHash)return true;
   _endlessCancelledGeneration=p.streamDropGeneration;
   // Once an endrelease authorized removal, a cancel no longer unseals that room.
   if(!_endlessDropAuthorized&&p.streamDropGeneration>=_endlessDropGeneration)
   {
    SealEndlessOrdinal(_endlessLocal,p.streamDrop,false);
    if(p.streamDrop==_endlessDrop)_endlessDrop=-1;
   }
   return true;
  }
  if(p.kind is"enddrop"or"endrelease")
  {
   if(p.streamDrop<0)return true;
   if(p.streamDropGeneration<=_endlessCancelledGeneration)return true;
   // A repeat endrelease for the room just removed is answered again, throttled, in case the first
   // endremoved acknowledgement was lost.
   if(p.streamDropGeneration<=_endlessRemovedGeneration)
   {
    if(p.kind=="endrelease"&&p.streamDropGeneration==_endlessRemovedGeneration&&p.streamDrop==_endlessRemovedId&&Now>=_nextEndlessDropAck)SendEndlessDropAck(p.streamDrop,p.streamDropGeneration,"endremoved");
    return true;
   }
   if(p.streamDropGeneration<_endlessDropGeneration)return true;
   // A room that is in the current window is never retired.
   if(EndlessRiftStreamPlanner.GetRoom(_endlessSeed,p.streamDrop).ContentHash!=p.streamHash||_endlessWindow==null||_endlessWindow.Rooms.Any(room=>room.Id==p.streamDrop))return true;
   // Within one generation, a packet naming a different room from the one already being dropped is
   // ignored.
   if(p.streamDropGeneration==_endlessDropGeneration&&_endlessDrop>=0&&_endlessDrop!=p.streamDrop)return true;
   bool authorized=EndlessRiftStreamPolicy.RetirementReleaseAuthorized(_endlessDrop,_endlessDropGeneration,_endlessDropAuthorized,p.streamDrop,p.streamDropGeneration,p.kind=="endrelease");
   _endlessDrop=p.streamDrop;_endlessDropGeneration=p.streamDropGeneration;_endlessDropAuthorized=authorized;
   if(_endlessDropAuthorized)
   {
    _endlessBack=Math.Max(_endlessBack,p.streamBack);
    _endlessLocal.SetBackwardBarrier(_endlessBack,true);
   }
   SealEndlessOrdinal(_endlessLocal,p.streamDrop,true);
   return true;
  }
  // Only endstate reaches here, and it must match the current generation, window hash and boss
  // epoch.
  if(p.streamGeneration!=_endlessGeneration||p.streamHash!=_endlessWindow?.ContentHash||p.streamBossEpoch<_endlessBossEpoch)return true;
  ApplyEndlessBossChoices(p);
  _endlessStatus=p.text;_endlessFront=p.streamFront;_endlessWalkGeneration=p.streamWalkGeneration;
  _endlessTraderReady=p.paid;_endlessTraderPoint=p.origin;_endlessTraderBoss=p.streamBoss;_endlessBack=Math.Max(_endlessBack,p.streamBack);
  _endlessLocal.SetBackwardBarrier(_endlessBack,true);_endlessTraders=p.streamTraders;
  if(_endlessOwned)_endlessLocal.SetPartyRooms(p.streamParty);
  // The forward barrier moves only once the scene is ready for the host's window hash.
  if(_endlessOwned&&_endlessLocal.ReadyFor(p.streamHash))_endlessLocal.SetForwardBarrier(p.streamFront,true);
  return true;
}
 /// <summary>
 /// Converts the boss choices; a new epoch restarts ready reporting and clears walk authorization
 /// until the host confirms again.
 /// </summary>
 void ApplyEndlessBossChoices(RiftWalkPacket packet)
 {
  if(_endlessLocal==null||packet.streamBossEpoch<_endlessBossEpoch)return;
  var choices=new EndlessBossChoice[packet.streamChoices.Length];
  for(int index=0;index<choices.Length;index++)choices[index]=packet.streamChoices[index].ToCore();
  if(_endlessOwned)_endlessLocal.SetBossChoices(choices);
  if(packet.streamBossEpoch!=_endlessBossEpoch)
  {
   _nextEndlessReady=0;
   _endlessWalkGeneration=0;
  }
  _endlessBossEpoch=packet.streamBossEpoch;
  _endlessChoices=choices;
 }
 void StepEndlessClient(long started)
{
 if(_endlessLocal==null)return;
 // The queued window is rebuilt from the seed and spine range and must match the sent hash before
 // the scene accepts it.
 if(_endlessPendingWindow is RiftWalkPacket next)
 {
  _endlessPendingWindow=null;
  if(!EndlessRiftStreamPlanner.TryRestore(_endlessSeed,next.streamFirst,next.streamLast,next.streamHash,out EndlessRiftStreamPlan restored,out string failure)||restored==null){_endlessStatus=L.Wire("Next room support rejected: {0}",failure);return;}
  if(!_endlessLocal.TrySetWindow(restored,out failure)){_endlessStatus=failure;return;}
  _endlessWindow=restored;_endlessGeneration=next.streamGeneration;
  _endlessWalkGeneration=0;_nextEndlessReady=0;
  // If the dropped room is back in the new window, its drop is abandoned and the room unsealed.
  foreach(var room in restored.Rooms)if(room.Id==_endlessDrop)
   {
    SealEndlessOrdinal(_endlessLocal,_endlessDrop,false);
    _endlessDrop=-1;
    _endlessDropAuthorized=false;
    break;
   }
  _endlessLocal.SetBackwardBarrier(Math.Max(_endlessBack,_endlessLocal.LoadedRooms.Min(EndlessRiftStreamPlanner.TravelSpineOrdinal)),true);
 }
 // An owned scene steps up to 64 times per call, stopping early when the frame budget runs out.
 if(_endlessOwned)for(int i=0;i<64&&HasBudget(started);i++)if(!_endlessLocal.Step())break;
 if(_endlessWindow!=null&&_endlessLocal.ReadyFor(_endlessWindow.ContentHash))_endlessInitialReady=true;
 // The window is authorized for walking only once the host's walk generation matches the window
 // generation.
 if(_endlessOwned&&_endlessWindow!=null&&_endlessWalkGeneration==_endlessGeneration)_endlessLocal.AuthorizeWindow(_endlessWindow.ContentHash);
 if(_endlessDrop<0)return;
 var origin=RiftWalkSpace.Origin(_slot);
 foreach(long id in EndlessSiblingRooms(_endlessDrop))
 {
  var room=EndlessRiftStreamPlanner.GetRoom(_endlessSeed,id);
  // Room centers lie 72 units apart from the slot origin; Layout X=2, Z=-1 gives origin plus (144,
  // 0, -72).
  Vector3 center=new(origin.Item1+room.Layout.X*72,origin.Item2,origin.Item3+room.Layout.Z*72);
  // Any local player within 44 units horizontally and from 4 below to 80 above a sibling room's
  // center delays the drop.
  foreach(var p in Player.GetAllPlayers())if(p!=null){var d=p.transform.position-center;if(Mathf.Abs(d.x)<=44f&&Mathf.Abs(d.z)<=44f&&d.y>=-4f&&d.y<=80f)return;}
 }
 if(!EndlessOrdinalSealed(_endlessLocal,_endlessDrop))return;
 // Removal takes its own step, and the acknowledgement follows on a later call.
 if(_endlessDropAuthorized&&_endlessOwned&&_endlessLocal.HasRoom(_endlessDrop)){_endlessLocal.RemoveRoom(_endlessDrop);return;}
 if(Now<_nextEndlessDropAck)return;
 SendEndlessDropAck(_endlessDrop,_endlessDropGeneration,_endlessDropAuthorized?"endremoved":"enddropok");
 // After an authorized removal, the id and generation are kept so repeated endrelease packets can
 // be answered.
 if(_endlessDropAuthorized){_endlessRemovedGeneration=_endlessDropGeneration;_endlessRemovedId=_endlessDrop;_endlessDrop=-1;}
}
 /// <summary>
 /// Every drop acknowledgement restarts the one-second throttle shared by both acknowledgement
 /// kinds.
 /// </summary>
 void SendEndlessDropAck(long id,long generation,string kind)
 {
  RiftWalkPacket packet=Local(kind);packet.streamDrop=id;packet.streamDropGeneration=generation;packet.streamHash=EndlessRiftStreamPlanner.GetRoom(_endlessSeed,id).ContentHash;Request(packet);
  _nextEndlessDropAck=Now+1;
 }
 void SendEndlessReady()
 {
  if(_endlessLocal==null||_endlessWindow==null||!_endlessLocal.ReadyFor(_endlessWindow.ContentHash))return;
  Request(Local("endready"));
  _nextEndlessReady=Now+1;
 }
 /// <summary>
 /// Sends ready once a second while inside, and shows one trader portal per boss whose trader room
 /// is ready.
 /// </summary>
 void EndlessClientTick(Player player)
{
 if(_endlessLocal==null)return;
 if(_phase=="inside"&&Now>=_nextEndlessReady)SendEndlessReady();
 bool marker=HasMarker&&Inside&&LocalReady&&_phase=="inside";
 long selectedTrader=long.MinValue;
 var activeBosses=new HashSet<long>();
 foreach(RiftStreamTraderState node in _endlessTraders)
  if(_endlessLocal.RoomReady(node.room))
 {
  // While the marker holds, the ready trader with the highest boss is the one to restore at.
  if(marker)selectedTrader=Math.Max(selectedTrader,node.boss);
  activeBosses.Add(node.boss);
  if(!_endlessPortals.TryGetValue(node.boss,out RiftWalkPortal portal))
  {
   long boss=node.boss;
   // Each boss gets its portal once, and the lambda captures a copy of the boss so every portal
   // calls its own trader.
   portal=new(null,node.position,0,"Visit trader · ends this expedition visit",()=>Feedback(UseEndlessTrader(boss)),RiftPortalStyle.CosmicTrader);
   _endlessPortals.Add(boss,portal);
  }
  portal.SetVisible(marker);
 }
 if(selectedTrader!=long.MinValue)TryRestoreAtTrader(player,selectedTrader);
 var stale=new List<long>();
 // Portals for bosses with no ready trader room this tick are disposed and dropped.
 foreach(var pair in _endlessPortals)if(!activeBosses.Contains(pair.Key)){pair.Value.Dispose();stale.Add(pair.Key);}
 foreach(long boss in stale)_endlessPortals.Remove(boss);
 MapTraderPoint=null;
}
}
