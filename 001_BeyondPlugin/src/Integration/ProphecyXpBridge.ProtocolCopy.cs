/*
 * Runs both halves of a peer-to-server XP credit protocol over one routed RPC channel. Clients
 * answer source-manifest queries and buffer numbered credits, which they accept strictly in
 * sequence order and acknowledge. The server collects death proofs, source manifests and
 * per-source observations, then issues numbered credits per character stream and resends any
 * unacknowledged window. ProtocolTick drives everything once per frame: it drains the inbox
 * through Dispatch, joins pending proofs, clears and shrines, and flushes the outbox in its
 * finally block. Shared static buffers are tied to one world and are cleared whenever that world
 * changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using Beyond.Core;
using Beyond.Compat;
using Beyond.Plugin.Runtime;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
namespace Beyond.Plugin.Integration {
 internal static partial class ProphecyXpBridge {
  // Multicast source manifests are addressed by ZDO, never trusted from payload text.
  static void Dispatch(long sender,ProphecyPacket p){
   // A baseline only rotates the owner when it names the owner's character, carries a different
   // stream, and its generation is not older than the owner's.
   if(p.Kind=="baseline"){if(sender!=Server)return;var b=Owner();if(b!=null&&p.Character==b.Identity.Character&&p.Stream!=b.Identity.Epoch&&p.Generation>=b.Identity.Generation)RotateOwner(b,"rebase",false,p.Generation);return;}
   // The published sequence must fall in (Ack, Last]. The Done record is appended before the
   // prefix is dropped, so replayed or out-of-range notices change nothing.
   if(p.Kind=="published"){if(sender!=Server)return;var b=Owner();if(b==null||p.Stream!=b.Identity.Epoch||p.Sequence<=b.Ack||p.Sequence>b.Last)return;b.File.Append("published",new Done{Sequence=p.Sequence});RemoveOwnerPrefix(b,p.Sequence);return;}
   if(p.Kind=="manifest?"||p.Kind=="credit"){
    if(sender!=Server)return;
    if(p.Kind=="manifest?"){
     // With no local owner the expected character is 0, so only queries for character 0 pass. A
     // zero source is never answered.
     if(!ValidEvent(p.EventId))return;var owner=Owner();if(p.Character!=(owner?.Identity.Character??0))return;if(p.Source==0)return;
     ProphecySourceCompletion completion;
     // A cached manifest wins. Otherwise the local peer can build one only for its own source, and
     // only once the event's terminal actor has been seen.
     if(owner!=null&&owner.Sources.TryGetValue(SourceKey(p.EventId,p.Source),out var cached))completion=cached;
     else if(p.Source==ZNet.GetUID()&&DecodeEvent(p.EventId,out _,out _,out var terminalActor)&&TerminalActors.Contains(terminalActor)){completion=new(){EventId=p.EventId,World=CurrentWorld,Source=ZNet.GetUID()};if(owner!=null)StoreSource(completion);}
     else{if(AwaitingManifest.Count<256||AwaitingManifest.ContainsKey(p.EventId)){AwaitingManifest[p.EventId]=(p.Character,p.Source);if(p.Source==ZNet.GetUID()&&DecodeEvent(p.EventId,out _,out _,out var requested))RequestedTerminalActors.Add(requested);}return;}
     // Once answered, the query and its requested actor are no longer tracked.
     AwaitingManifest.Remove(p.EventId);if(DecodeEvent(p.EventId,out _,out _,out var terminal))RequestedTerminalActors.Remove(terminal);
     Send(Server,new ProphecyPacket{Kind="manifest",Completion=completion});return;}
    if(p.Kind=="credit"&&p.Credit!=null){
     // p.Sequence is the server's acknowledged base, so the credit must sit within Window above
     // it. For example, with base 10 and Window 16, only sequences 11 through 26 are kept.
     ValidateCredit(p.Credit);var o=Owner();if(o==null||p.Credit.Character!=o.Identity.Character||p.Sequence<0||p.Credit.Sequence<=p.Sequence||p.Credit.Sequence>p.Sequence+Window)return;
     if(_incomingStream!=p.Credit.Stream){
      // The stream can be switched only while nothing is buffered. Buffered credits from another
      // stream are never silently mixed in.
      if(Incoming.Count!=0)throw new InvalidDataException("Conflicting prophecy delivery streams retained.");
      _incomingStream=p.Credit.Stream;_incomingBase=p.Sequence;
     }
     // A credit already at or below the local base is a duplicate, so the base is re-acknowledged
     // and nothing else happens.
     if(p.Credit.Sequence<=_incomingBase){Send(Server,new ProphecyPacket{Kind="ack",Stream=_incomingStream,Sequence=_incomingBase});return;}
     if(p.Sequence>_incomingBase){
      // The server has acknowledged further than this peer, so buffered entries up to its base are
      // discarded and the base catches up.
      foreach(var key in Incoming.Keys.Where(s=>s<=p.Sequence).ToArray()){Incoming.Remove(key);AcceptedCredits.Remove(key);}
      _incomingBase=p.Sequence;
     }
     // Identical resends are tolerated, compared by serialized JSON. Any other payload under a
     // known sequence is rejected.
     if(Incoming.TryGetValue(p.Credit.Sequence,out var existing)&&ProtocolJson.Write(existing)!=ProtocolJson.Write(p.Credit))
      throw new InvalidDataException("A prophecy authorization changed its exact payload.");
     Incoming[p.Credit.Sequence]=p.Credit;
    }return;}
   // Every kind not handled above is host traffic, processed only on the server.
   if(!ZNet.instance.IsServer())return;HostPacket(sender,p);
  }
  static void HostPacket(long sender,ProphecyPacket p){
   // Packets from senders that Peer does not resolve are ignored.
   if(!Peer(sender,out var senderChar))return;var host=Host();
   if(p.Kind=="ownerhello"){OwnerHello(sender,senderChar,p);return;}
   if(p.Kind=="publish"&&p.Publication!=null){AcceptPublication(sender,senderChar,p.Publication);return;}
   // A death is numbered only while no proof exists for its event, so repeats are dropped.
   if(p.Kind=="death"){if(!host.Proofs.ContainsKey(p.EventId))AcceptNumberedDeath(sender,p);return;}
   if(p.Kind=="manifest"&&p.Completion!=null){
    var completion=p.Completion;ValidateSource(completion);if(!host.Proofs.TryGetValue(completion.EventId,out var state))return;var proof=state.Proof;
    // The source must be listed in the proof and sent by the character recorded for it. A
    // character-0 source is accepted only from the source peer itself.
    var index=Array.IndexOf(proof.Sources,completion.Source);if(index<0||proof.SourceCharacters[index]!=senderChar||(completion.Source!=sender&&senderChar==0))return;
    var key=SourceKey(completion.EventId,completion.Source);
    // A second manifest for the same event and source must repeat the same Broadcast and LocalDone
    // flags, otherwise it throws.
    if(host.Sources.TryGetValue(key,out var cached)){if(cached.Broadcast!=completion.Broadcast||cached.LocalDone!=completion.LocalDone)throw new InvalidDataException("Conflicting prophecy native source manifest retained.");return;}
    host.File.Append("source",completion);host.Sources.Add(key,completion);host.Dirty=true;
    return;
   }
   // An ack counts only for the sender's current stream id and only inside (Ack, Last]. It is
   // journalled before the credit window advances.
   if(p.Kind=="ack"&&senderChar!=0&&host.Streams.TryGetValue(senderChar,out var stream)&&p.Stream==stream.Id&&p.Sequence>stream.Ack&&p.Sequence<=stream.Last){host.File.Append("ack",new Done{Character=senderChar,Sequence=p.Sequence});AdvanceCreditAck(host,stream,p.Sequence);host.Dirty=true;}
  }
  /// <summary>
  /// Credits are issued only after every source of the proof has a manifest. Each call queries at
  /// most one missing source and then returns.
  /// </summary>
  static void Join(HostProof state){
   var host=Host();var proof=state.Proof;
   for(int i=0;i<proof.Sources.Length;i++)if(!host.Sources.ContainsKey(SourceKey(proof.EventId,proof.Sources[i]))){
    // The source peer is asked directly when it still maps to the recorded character. Otherwise
    // any connected peer playing that character is asked, and with no match nothing is sent this
    // tick.
    long target=0;if(Peer(proof.Sources[i],out var peerCharacter)&&peerCharacter==proof.SourceCharacters[i])target=proof.Sources[i];
    else if(proof.SourceCharacters[i]!=0){foreach(var peer in Peers())if(Peer(peer,out var character)&&character==proof.SourceCharacters[i]){target=peer;break;}}
    if(target!=0)Send(target,new(){Kind="manifest?",EventId=proof.EventId,Character=proof.SourceCharacters[i],Source=proof.Sources[i]});return;}
   foreach(var character in proof.Characters){
    // A character whose amount cannot be computed yet stays unfinished and is retried on a later
    // join.
    if(state.Finished.Contains(character)||!JoinedAmount(host,proof,character,out var amount))continue;
    if(!ValidXp(amount))throw new InvalidDataException("The accepted native XP sum exceeds its bound; exact parts retained.");
    if(amount>0)
     Issue(new(){EventId=proof.EventId,World=proof.World,Character=character,Run=proof.Run,ActorUser=proof.ActorUser,ActorId=proof.ActorId,ActualXp=amount,Floor=proof.Floor,RewardTier=proof.RewardTier,Named=proof.Named,Boss=proof.Boss,EarlyRift=proof.EarlyRift,Epoch=EpochFor(proof.Characters,proof.CharacterEpochs,character)});
    else host.File.Append("skip",new Done{EventId=proof.EventId,Character=character});
    state.Finished.Add(character);host.Dirty=true;
   }
  }
  /// <summary>
  /// Sums observed XP from a source when it broadcasts to other characters or finished locally for
  /// its own character. For example, source A (character 1, Broadcast) and source B (character 2,
  /// LocalDone) both count for character 2, giving obs(2,A)+obs(2,B). It returns false if any
  /// manifest or needed observation is missing.
  /// </summary>
  static bool JoinedAmount(HostLedger host,ProphecyDeathProof proof,long character,out double amount){
   amount=0;
   for(int i=0;i<proof.Sources.Length;i++){
    var source=proof.Sources[i];
    if(!host.Sources.TryGetValue(SourceKey(proof.EventId,source),out var completion))return false;
    if((completion.Broadcast&&proof.SourceCharacters[i]!=character)||(completion.LocalDone&&proof.SourceCharacters[i]==character)){
     if(!host.Observations.TryGetValue(ObservationKey(proof.EventId,character,source),out var observation))return false;
     amount+=observation.ActualXp;
    }
   }
   return true;
  }
  /// <summary>
  /// Issuing is idempotent per event and character. The next sequence is Last+1, each rate marker
  /// is journalled once before the first credit, and Issued is set last so that a throw beforehand
  /// leaves the credit unissued.
  /// </summary>
  static void Issue(ProphecyCredit credit){var host=Host();if(host.Issued.Contains(IssueKey(credit.EventId,credit.Character)))return;var stream=host.Stream(credit.Character);if(stream.Credits.Count>=32768)throw new InvalidOperationException("Prophecy stream evidence capacity reached; no old receipt was pruned.");if(stream.Last==long.MaxValue)throw new InvalidDataException("Prophecy reward sequence reached its bound; pending evidence retained.");credit.Stream=stream.Id;credit.Sequence=stream.Last+1;credit.XpPerFavor=ProphecyCatalogue.FavorXpRate(credit.Floor,credit.RewardTier);ValidateCredit(credit);if(!host.RateV2){host.File.Append("rate-v2",new RateMarker());host.RateV2=true;}if(!host.RateV3){host.File.Append("rate-v3",new EarlyRateMarker());host.RateV3=true;}if(!host.RateV4){host.File.Append("rate-v4",new TenfoldRateMarker());host.RateV4=true;}if(!host.RateV5){host.File.Append("rate-v5",new EndgameRateMarker());host.RateV5=true;}host.File.Append("credit",credit);stream.Credits.Add(credit);TrackPendingCredit(host,credit.EventId,1);stream.Last=credit.Sequence;host.Issued.Add(IssueKey(credit.EventId,credit.Character));host.Dirty=true;}
  static void JoinClears(){
   var host=Host();
   // At most four queued clears are examined per tick, and any not fully issued are requeued at
   // the back.
   for(int passes=Math.Min(4,host.PendingClears.Count);passes>0;passes--){
    var clear=host.PendingClears.Dequeue();
    foreach(var character in clear.Characters)if(!host.Issued.Contains(IssueKey(clear.EventId,character))){
     // A rank-0 clear with no required proofs stays blocked.
     bool blocked=clear.Rank==0&&clear.Required.Length==0;
     // A required proof that is missing, or still unfinished for this character, blocks that
     // character's clear credit.
     foreach(var id in clear.Required)if(!host.Proofs.TryGetValue(id,out var required)||(required.Proof.Characters.Contains(character)&&!required.Finished.Contains(character))){blocked=true;break;}
     // Earlier pending proofs of the same run that still owe this character keep the clear credit
     // behind them.
     foreach(var candidate in host.Pending)if(candidate.Order<clear.Before&&candidate.Proof.Run==clear.Run&&candidate.Proof.Characters.Contains(character)&&!candidate.Finished.Contains(character)){blocked=true;break;}
     if(!blocked)Issue(new(){EventId=clear.EventId,World=CurrentWorld,Character=character,Run=clear.Run,Floor=clear.Floor,RewardTier=clear.Rank,Clear=true,Epoch=EpochFor(clear.Characters,clear.CharacterEpochs,character)});
    }
    if(clear.Characters.Any(character=>!host.Issued.Contains(IssueKey(clear.EventId,character))))host.PendingClears.Enqueue(clear);
   }
  }
  static void ProtocolTick(){
   long toll=BeyondPerformance.Begin(PerformanceBucket.XpProtocol);
   try{
   // Without network singletons or a world, any state held for a previous world is torn down.
   if(ZNet.instance==null||ZRoutedRpc.instance==null||ZNetScene.instance==null||CurrentWorld==0){if(_protocolWorld!=0)ProtocolDispose();return;}
   if(_protocolWorld!=CurrentWorld){ProtocolDispose();_protocolWorld=CurrentWorld;}
   Outbox.Begin(CurrentWorld);
   // The handler is registered again whenever the routed RPC instance is replaced.
   if(!ReferenceEquals(_registered,ZRoutedRpc.instance)){_registered=ZRoutedRpc.instance;_registered.Register<ZPackage>(Channel,Receive);}
   Owner();if(ZNet.instance.IsServer())Host();
   // Up to 16 parked queries whose terminal actor is now known are replayed as if the server had
   // asked again.
   foreach(var pending in AwaitingManifest.Take(16).ToArray())if(DecodeEvent(pending.Key,out _,out _,out var actor)&&TerminalActors.Contains(actor))Dispatch(Server,new(){Kind="manifest?",EventId=pending.Key,Character=pending.Value.Character,Source=pending.Value.Source});
   // At most Window inbox packets are handled per tick, and packets stamped for another world are
   // dropped.
   for(int i=0;Inbox.Count>0&&i++<Window;){var item=Inbox.Dequeue();if(item.Packet.World==CurrentWorld)Dispatch(item.Sender,item.Packet);}
   while(NativeDeaths.Count>0)Send(Server,NativeDeaths.Dequeue());
   long next=_incomingBase+1;
   // Credits are offered to the accept callback only in contiguous order from base+1, stopping at
   // the first gap. Accepted ones are not offered again.
   foreach(var credit in Incoming){if(credit.Key!=next++)break;if(AcceptedCredits.Contains(credit.Key))continue;if(_accept?.Invoke(credit.Value)==true)AcceptedCredits.Add(credit.Key);}
   // Only the unbroken run of accepted sequences is acknowledged. For example, with base 4 and
   // accepted {5,6,8}, the ack is 6.
   long acknowledged=_incomingBase;while(AcceptedCredits.Contains(acknowledged+1))acknowledged++;
   if(acknowledged>_incomingBase){Send(Server,new(){Kind="ack",Stream=_incomingStream,Sequence=acknowledged});foreach(var key in Incoming.Keys.Where(s=>s<=acknowledged).ToArray()){Incoming.Remove(key);AcceptedCredits.Remove(key);}_incomingBase=acknowledged;}
   // Everything below runs at most every 0.25 seconds of unscaled time.
   if(Time.unscaledTimeAsDouble<_nextProtocol)return;_nextProtocol=Time.unscaledTimeAsDouble+.25;
   if(_ownerEvidence!=null&&Player.m_localPlayer!=null){var owner=_ownerEvidence;var document=CharacterSave.Get(Player.m_localPlayer);Send(Server,new(){Kind="ownerhello",Stream=owner.Identity.Epoch,Sequence=owner.LegacyLast,Generation=owner.Identity.Generation,DismissedBefore=owner.Identity.DismissedBefore,AbandonBefore=owner.Identity.AbandonBefore,Epoch=document.epoch});
    // Publications are sent only up to Window past the owner's Ack, and no more than Window of
    // them.
    int publications=0;foreach(var publication in owner.Publications.Values){if(publication.Sequence-owner.Ack>Window)break;if(publications++>=Window)break;Send(Server,new(){Kind="publish",Publication=publication});}}
   if(!ZNet.instance.IsServer())return;
   // Until a birth's event has a proof, its authority follows the current ZDO owner.
   foreach(var birth in Births.Values)if(_hostEvidence?.Proofs.ContainsKey(birth.Event)!=true&&ZDOMan.instance?.GetZDO(birth.Id) is {} zdo)birth.Authority=zdo.GetOwner();
   var host=Host();TickPublications(host);
   // Up to eight pending proofs are joined per tick, and unfinished ones go back on the queue.
   int joins=Math.Min(8,host.Pending.Count);for(int i=0;i<joins;i++){var state=host.Pending.Dequeue();Join(state);if(state.Finished.Count<state.Proof.Characters.Length)host.Pending.Enqueue(state);}
   JoinClears();JoinShrines();RetireCompleted(host);var peers=Peers().ToArray();int budget=64;
   // A round-robin cursor spreads a 64-send budget across peers. Each credit is read at offset
   // s-Ack-1, and Sequence carries the stream's Ack so that the client can rebase.
   for(int examined=0;examined<peers.Length&&budget>0;examined++){var peer=peers[_deliveryCursor++%peers.Length];if(!Peer(peer,out var character)||character==0||!host.Streams.TryGetValue(character,out var stream))continue;for(long s=stream.Ack+1;s<=Math.Min(stream.Last,stream.Ack+Window)&&budget>0;s++,budget--)Send(peer,new(){Kind="credit",Credit=stream.Credits[(int)(s-stream.Ack-1)],Sequence=stream.Ack});}
   }catch{Outbox.Cancel();throw;}finally{try{if(Outbox.IsBatching)Outbox.FlushAndPublish(CurrentWorld,FlushProtocolEvidence,PublishTransport);else FlushProtocolEvidence();CheckpointSlices();}finally{BeyondPerformance.End(PerformanceBucket.XpProtocol,toll,0,0);}}
  }
  /// <summary>
  /// Fields are nulled before the ledgers are disposed, so the cleanup never sees partly reset
  /// state.
  /// </summary>
  static void ProtocolDispose(){Outbox.Cancel();var host=_hostEvidence;var owner=_ownerEvidence;_hostEvidence=null;_ownerEvidence=null;_protocolWorld=0;_registered=null;_nextProtocol=0;_deliveryCursor=0;ReceiveRates.Clear();AwaitingManifest.Clear();TerminalActors.Clear();RequestedTerminalActors.Clear();Inbox.Clear();NativeDeaths.Clear();Incoming.Clear();AcceptedCredits.Clear();_incomingBase=0;_incomingStream="";Births.Clear();CleanupSequence.Run(()=>host?.Dispose(),()=>owner?.Dispose());}
  internal static void DismissalCheckpointed(Player player){
   if(player!=Player.m_localPlayer)return;
   _ownerEvidence?.Dispose();_ownerEvidence=null;Incoming.Clear();AcceptedCredits.Clear();_incomingBase=0;_incomingStream="";AwaitingManifest.Clear();
   // Only queued credit packets for the dismissed player's character are dropped, and the other
   // packets keep their order.
   var retained=Inbox.Where(row=>row.Packet.Kind!="credit"||row.Packet.Credit?.Character!=player.GetPlayerID()).ToArray();Inbox.Clear();foreach(var row in retained)Inbox.Enqueue(row);
   // A fresh owner ledger is opened right away while a world is active.
   if(CurrentWorld!=0)Owner();
  }
  static bool ApplyPublisherReset(HostLedger host,PublisherReset reset,bool persist){
   // The abandonment fence may not exceed the dismissal fence, and the character epoch must be a
   // 32-digit GUID.
   if(reset==null||reset.Character==0||reset.AbandonBefore<0||reset.AbandonBefore>reset.DismissedBefore||!Guid.TryParseExact(reset.CharacterEpoch,"N",out _))throw new InvalidDataException("Invalid Prophecy publisher reset owner.");
   var stored=host.Publications.TryGetValue(reset.Character,out var current);
   var transition=ProphecyPublisherFence.Evaluate(stored,current?.Generation??0,current?.Id??"",current?.DismissedBefore??0,reset.Generation,reset.PreviousStream,reset.Stream,reset.DismissedBefore);
   if(transition==ProphecyPublisherTransition.Stale)return false;
   // The abandonment fence never moves backwards, and a Current transition must repeat it exactly.
   if(reset.AbandonBefore<(current?.AbandonBefore??0)||(transition==ProphecyPublisherTransition.Current&&reset.AbandonBefore!=current.AbandonBefore))throw new InvalidDataException("Prophecy publisher abandonment fence changed; originals retained.");
   if(transition==ProphecyPublisherTransition.Current)return true;
   // New publishers are capped at 128, but an already stored publisher can always be reset.
   if(!stored&&host.Publications.Count>=128)throw new InvalidDataException("Prophecy publisher capacity reached; pending evidence retained.");
   // When not persisting, the pending checkpoint is cancelled instead of journalling the reset.
   if(persist)host.File.Append("publisher-reset",reset);else host.File.CancelCheckpoint();
   // Rotates the queue exactly once, dropping this character's pending publications and keeping
   // the others in their original order.
   for(int i=host.PendingPublications.Count;i-->0;){var pending=host.PendingPublications.Dequeue();if(pending.Character!=reset.Character)host.PendingPublications.Enqueue(pending);}
   host.Publications[reset.Character]=new(){Id=reset.Stream,LegacyLast=0,Generation=reset.Generation,DismissedBefore=reset.DismissedBefore,AbandonBefore=reset.AbandonBefore};
   // Entitlements are retired only when the abandonment fence actually advances.
   if(reset.AbandonBefore>(current?.AbandonBefore??0))RetireAbandonedEntitlements(host,reset);host.Dirty=true;return true;
  }
  static void RetireAbandonedEntitlements(HostLedger host,PublisherReset reset){
   // Proofs, clears and shrines recorded under another epoch for this character are marked done
   // without a credit.
   foreach(var state in host.ProofOrder)if(Array.IndexOf(state.Proof.Characters,reset.Character)>=0&&EpochFor(state.Proof.Characters,state.Proof.CharacterEpochs,reset.Character)!=reset.CharacterEpoch)state.Finished.Add(reset.Character);
   foreach(var clear in host.Clears)if(Array.IndexOf(clear.Characters,reset.Character)>=0&&EpochFor(clear.Characters,clear.CharacterEpochs,reset.Character)!=reset.CharacterEpoch)host.Issued.Add(IssueKey(clear.EventId,reset.Character));
   foreach(var shrine in host.Shrines.Values)if(shrine.Character==reset.Character&&shrine.Epoch!=reset.CharacterEpoch)host.Issued.Add(IssueKey(shrine.EventId,reset.Character));
   if(!host.Streams.TryGetValue(reset.Character,out var stream))return;
   // Only the leading run of credits from other epochs is retired, stopping at the first credit
   // carrying the current epoch.
   int retired=0;while(retired<stream.Credits.Count&&stream.Credits[retired].Epoch!=reset.CharacterEpoch)retired++;
   if(retired==0)return;long ack=stream.Credits[retired-1].Sequence;AdvanceCreditAck(host,stream,ack);
  }
  /// <summary>
  /// Accepts only "shrine:" plus the current world plus a 32-digit GUID, compared ordinally.
  /// </summary>
  static bool ShrineEvent(string eventId){string prefix="shrine:"+CurrentWorld.ToString(CultureInfo.InvariantCulture)+":";return eventId.StartsWith(prefix,StringComparison.Ordinal)&&Guid.TryParseExact(eventId.Substring(prefix.Length),"N",out _);}
  static void ValidateShrine(ProphecyXpBridge.ShrineFence shrine){
   // Ranks run from 0 to 10. Rank 0 needs an enabled numbered floor, and any other rank must use
   // that rank's loot floor.
   if(shrine.EventId==null||!ShrineEvent(shrine.EventId)||!Guid.TryParseExact(shrine.Run,"N",out _)||shrine.Character==0||shrine.Rank<0||shrine.Rank>10||(shrine.Rank==0?!NumberedShrineRules.Enabled(shrine.Floor):shrine.Floor!=RiftTierProgression.LootFloor(shrine.Rank))||!Guid.TryParseExact(shrine.Epoch,"N",out _))throw new InvalidDataException("Invalid prophecy shrine proof; original evidence retained.");
  }
  internal static void ConfirmShrine(string identity,string run,int rank,long character){ConfirmShrineAt(identity,run,RiftTierProgression.LootFloor(rank),rank,character);}
  internal static void ConfirmNumberedShrine(string identity,string run,int floor,long character){ConfirmShrineAt(identity,run,floor,0,character);}
  /// <summary>
  /// Runs only on a ready server. A repeat confirmation must match the retained shrine exactly, and
  /// shrines from inactive runs are ignored.
  /// </summary>
  static void ConfirmShrineAt(string identity,string run,int floor,int rank,long character){if(!_ready||ZNet.instance?.IsServer()!=true)return;try{var host=Host();string id="shrine:"+CurrentWorld.ToString(CultureInfo.InvariantCulture)+":"+identity;var candidate=new ShrineFence{EventId=id,Run=run,Character=character,Rank=rank,Floor=floor,Epoch=CaptureEpochs(new[]{character})[0],JournalPending=rank==0};ValidateShrine(candidate);if(host.Shrines.TryGetValue(id,out var cached)){if(cached.Run!=run||cached.Character!=character||cached.Floor!=floor||cached.Rank!=rank||cached.Epoch!=candidate.Epoch)throw new InvalidDataException("Prophecy shrine interactor conflicts with retained evidence.");return;}if(!ActiveRun(run))return;
    // The caps throw rather than evict retained shrines.
    if(host.Shrines.Count>=32768||host.PendingShrines.Count>=256)throw new InvalidDataException("Prophecy shrine evidence is full; no old receipt was pruned.");
    // The journal entry precedes the in-memory indexes, and each shrine joins both the pending
    // queue and the retirement queue.
    host.File.Append("shrine",candidate);host.Shrines.Add(id,candidate);host.PendingShrines.Enqueue(candidate);host.ShrineRetirement.Enqueue(id);host.Dirty=true;
   }catch(Exception ex){Fault(ex);}}
 }
}
