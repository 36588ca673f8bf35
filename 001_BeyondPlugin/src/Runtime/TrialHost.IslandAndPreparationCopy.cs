/*
 * Server-side gatekeeping for private hub and island purchases, floor preparation that becomes a
 * coin-paid opening, challenge progress credit, and Rift accounting. Most methods check the same
 * things: the peer's entry in `_members`, a live player whose character matches, and whether
 * another commerce, bank or opening operation is in flight. Durable state lives in `_journal.Data`
 * (keyOpenings, commerce, completions, hubTransfers). `TickFloorPreparation` either cancels
 * `_preparing` or saves a `KeyOpeningRecord` and then calls `QueueCommerce` and
 * `ReconcileCommerce`. Rift entry runs through `CanEnterRift` and `RiftAccount` before
 * `QueueRiftCommerce`, and `ReconcileRiftRefund` requeues refunds from the journal.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Logging;
using BepInEx.Bootstrap;
using Beyond.Core;
using Beyond.Plugin.Integration;
using Beyond.Plugin.World;
using UnityEngine;

namespace Beyond.Plugin.Runtime;

internal sealed partial class TrialHost:IDisposable{
 /// <summary>
 /// Both flags are true, so the actor must be exactly the current runic chest purchase station
 /// rather than the anvil station.
 /// </summary>
 bool AuthorizePrivateRunicChestPurchasePeer(long peer,ZDO actor)=>AuthorizeIslandPeer(peer,actor,true,true);
 /// <summary>
 /// Succeeds only when every check passes: server role, shared hub ready, and the actor matching
 /// the purchase station (private purchase) or owned as an island service. The member must have
 /// arrived, be ready and not resetting. The live player's character must match and parse to a
 /// nonzero id, and both positions must lie in the hub space within 8 units (exactly 8.0 fails
 /// because the test is &gt;=).
 /// </summary>
 bool AuthorizeIslandPeer(long peer,ZDO actor,bool privatePurchase,bool runicChest=false){
  if(ZNet.instance==null||!ZNet.instance.IsServer()||actor==null||!_world.SharedHubReady||(privatePurchase?(runicChest?_world.CurrentRunicChestPurchaseStation():_world.CurrentAnvilPurchaseStation())!=actor:!_world.Pov6IslandServiceOwned(actor))||!_members.TryGetValue(peer,out Member? m)||m.Membership!=MemberState.Arrived||!m.CharacterReady||m.ResetEpoch.Length>0||
     !TryPlayer(peer,out string c,out Vector3 p,out bool a)||!a||c!=m.Character||!long.TryParse(c,NumberStyles.Integer,CultureInfo.InvariantCulture,out long idNumber)||idNumber==0||
     !SharedTraderHubSpace.Contains(p)||!SharedTraderHubSpace.Contains(actor.GetPosition())||Vector3.Distance(p,actor.GetPosition())>=8f)return false;
  // The hub record must belong to the same character, show arrival without a pending departure,
  // and carry the member's support token; its epoch must be empty or equal the member's.
  RecoveryRecord? record=HubRecord(m);
  if(record==null||record.character!=c||!record.hubArrived||record.hubDeparture.Length>0||m.SupportToken!=record.hubToken||(record.epoch.Length>0&&record.epoch!=m.CharacterEpoch))return false;
  // Freshly opening the Own tray adopts that exact pre-grant purchase for recovery. Never let that adoption
  // park behind an older/fresh soft block or another private commerce; the later host transaction remains
  // independently guarded by its own complete validation.
  bool adoptsPending=!privatePurchase&&Pov6IslandTransactions.HostOwnPending(actor,idNumber);
  // A bank block is ignored only when this call adopts a pending host purchase for the same actor
  // and character id.
  if(m.BankBlocked&&!adoptsPending)return false;
  // Refuses while any other operation could touch the same character's coins or peer: queued
  // commerce, a bank transfer, this peer's preparation or stone lease, a live opening, an
  // unfinished coin key opening, or a busy realm or Rift.
  if(CommerceBusy(c)||Bank.Pending(c)!=null||_preparing?.Peer==peer||_opening?.character==c||_stoneLease.Owner==peer||
     _journal.Data.keyOpenings.Any(o=>o.coinPayment&&o.character==c&&o.state!="opened"&&o.state!="settled")||
     BeyondPlugin.Instance?.Runtime?.Realm?.BusyPeer(peer)==true||BeyondPlugin.Instance?.RiftWalk?.BusyPeer(peer)==true)return false;
  // The anvil Buy can settle while the host instantly queues the private TraderHub. Preserve that receipt in
  // the ledger for restart/cancel recovery, but serialize it before moored mail/changing/realm/Rift return.
  if(record.hubPayment.Length>0){
   // With a recorded hub payment, the direct admission must be valid, in state "arrived", and
   // match the record's run, token and payment plus the member's current epoch.
   TraderVisitAdmission?admission=DirectAdmission(m);
   if(admission==null||!admission.Valid||admission.state!="arrived"||admission.run!=record.run||admission.token!=record.hubToken||admission.payment!=record.hubPayment||admission.epoch!=m.CharacterEpoch)return false;
  }
  return true;}
 /// <summary>
 /// Returns -1 when the member is not ready, is resetting, or the player does not match, and also
 /// when the hub prices use early stock. Otherwise it returns the lower of the two caps; for
 /// example a stock floor of 10 and a boss floor of 7 gives 7.
 /// </summary>
 internal int Pov6IslandPurchaseFloor(long peer){
  if(!_members.TryGetValue(peer,out Member? m)||!m.CharacterReady||m.ResetEpoch.Length>0||!TryPlayer(peer,out string c,out Vector3 p,out bool a)||c!=m.Character)return -1;
  RecoveryRecord? record=HubRecord(m);if(record?.hubPrices?.EarlyStock==true)return -1;
  return Math.Min(ShopAccess.StockFloor(m.Best),ServerBossProgression.HighestFloor(m.NativeBossTier));
 }
 /// <summary>
 /// A slot counts as protected if any floor 0 through 20 holds a player, or a returning member's
 /// journal entry still names this slot.
 /// </summary>
 bool HasProtectedSupport(int slot){
  for(int f=0;f<=20;f++)if(FloorHasPlayer(slot,f))return true;
  return _members.Values.Any(m=>m.Membership==MemberState.Returning&&_journal.Find(m.Character)?.slot==slot);
 }
 int SafeFreeSlot(){
  // Scans slots 0 to 3 in order and returns the first one with no instance and no protected
  // support, or -1 when all four are taken.
  for(int slot=0;slot<4;slot++)if(!_directory.Instances.Any(i=>i.Slot==slot)&&!HasProtectedSupport(slot))return slot;
  return -1;
 }
 void CancelPreparation(string reason){
  // `_preparing` is cleared before anything else, so a later tick or a re-entrant call finds
  // nothing to cancel twice.
  PendingPreparation? pending=_preparing;_preparing=null;if(pending==null)return;
  ReleaseUnpublishedLayout(pending.Slot,pending.Floor);_stoneLease.Release(pending.Peer,pending.Lease);
  // The layout and lease are already released before notification, so a peer that has left only
  // costs a warning.
  try{Tell(pending.Peer,reason);if(_members.TryGetValue(pending.Peer,out Member? member))SendState(member);}
  catch(Exception e){_log.LogWarning("Preparation cancelled; departing peer notification skipped: "+e.Message);}
 }
 // A first build may pass through a failed boss build or ordinary reset (which deliberately keeps a
 // cached layout for reuse). Empty slots and unsupported floors are therefore disposable. Never reset an
 // active floor or a support/Return floor, and never clear an evidenced scene without realm close.
 void ReleaseUnpublishedLayout(int slot,int floor){
  // Only a slot with no instance and no protected support may have its layout released; otherwise
  // the call does nothing.
  if(!_directory.Instances.Any(i=>i.Slot==slot)&&!HasProtectedSupport(slot))_world.ReleaseLayout(slot,floor);
 }
 /// <summary>
 /// Runs every tick. Any failed liveness check cancels; a not-yet-ready layout or client just waits
 /// for a later tick. The modifier, `CanOpen` and shrine checks still cancel before any record is
 /// written.
 /// </summary>
 void TickFloorPreparation(){
  PendingPreparation? pending=_preparing;if(pending==null)return;
  // The member must still own the lease and character, be outside any membership unless it is a
  // hub peer, be alive, and stand near the opening origin.
  if(pending.State.Expired(Time.timeAsDouble)||!_stoneLease.IsOwner(pending.Peer,pending.Lease,Time.timeAsDouble)||!_members.TryGetValue(pending.Peer,out Member? member)||member.Character!=pending.Character||((member.Membership!=MemberState.None)&&!IsHubPeer(member.Peer))||!TryPlayer(pending.Peer,out string current,out Vector3 position,out bool alive)||!alive||!NearOpening(position,pending.Origin)){
   CancelPreparation("Floor preparation cancelled or timed out. No coins were charged.");return;
  }
  if(_world.LayoutPhase(pending.Slot,pending.Floor)==PreparationPhase.Failed){
   CancelPreparation("Floor preparation failed before payment: "+_world.LayoutError(pending.Slot,pending.Floor));return;
  }
  // Returns with `_preparing` still set, so the next tick repeats every earlier check before
  // committing.
  if(!(_world.LayoutReady(pending.Slot,pending.Floor)&&pending.State.ClientReady))return;
  if(!_pov.ModifiersAllowFloor(pending.Floor,out string modifierReason)){CancelPreparation(modifierReason+" No coins were charged.");return;}
  if(!CanOpen(member,pending.Floor)||HasProtectedSupport(pending.Slot)){CancelPreparation("Floor preparation cancelled before payment. Retry shortly.");return;}
  // Commit the new opening/receipt record only when it can immediately enter the ordinary durable payment
  // journal. All fallible floor evidence has already completed. Native profile integrity remains a narrow
  // payment precondition checked immediately before the payment can be handed to the ledger.
  _journal.RequireBalanceSchema();
  _journal.RequireNativeBossTraderSchema();
  if(NumberedShrineRules.Enabled(pending.Floor)){
   if(!RiftShrineBuffs.Ready||!_world.TryEntryShrinePoint(pending.Slot,pending.Floor,out _)){
    CancelPreparation("The guaranteed entry shrine is unavailable. No coins were charged.");return;
   }
   // The value is discarded; only reading the property matters here, after the shrine point has
   // been confirmed.
   _=EntryShrineJournal;
  }
  // Cleared before the open or commit so later ticks cannot cancel a preparation that has already
  // been handed on.
  _preparing=null;
  // Floor 0 opens directly with no key-opening record and no coin commerce; on failure only the
  // lease is released and the player is told.
  if(pending.Floor==0){
   if(!OpenFloor(member,pending.Floor,null,pending.Slot,pending.Gate)){
    _stoneLease.Release(pending.Peer,pending.Lease);
    Tell(pending.Peer,L.Wire("The gate could not open. Retry shortly."));
   }
   return;
  }
  var record=new KeyOpeningRecord{character=member.Character,transaction=pending.Transaction,floor=pending.Floor,coinPayment=true,watchUnused=true};
  // Do not let repeated entries grow the file indefinitely; retain unresolved or recently prepared records.
  KeyOpeningRecord[]obsolete=_journal.Data.keyOpenings.Where(r=>r.coinPayment&&(r.state=="settled"||(r.state=="opened"&&r.receiptConfirmed&&!(r.watchUnused&&!r.entered)&&!_sessions.Values.Any(s=>s.Run==r.run)))).ToArray();
  // Removes all but the last 255 obsolete records in list order; for example, 300 obsolete records
  // means the first 45 are dropped.
  foreach(KeyOpeningRecord stale in obsolete.Take(Math.Max(0,obsolete.Length-255)))_journal.Data.keyOpenings.Remove(stale);
  // Saved before `_pendingOpening` and commerce are set, so the opening exists durably before
  // payment is queued.
  _journal.Data.keyOpenings.Add(record);_journal.Save(false);
  _pendingOpening=new(record,pending,Time.timeAsDouble);SendState(member);
  // The transaction string serves as both source and id of the entry charge.
  QueueCommerce(member,"entry",pending.EntryCost,pending.Floor,string.Empty,pending.Transaction,pending.Transaction);ReconcileCommerce(member);
 }
 /// <summary>
 /// Returns "" during shutdown, when no player is available, when another peer already holds this
 /// character, or on a character mismatch. A new peer gets a `Member` created here. The epoch is
 /// returned only if `AcceptCharacter` leaves the member ready.
 /// </summary>
 internal string CaptureChallengeEpoch(long peer,TrialRequest request){
  if(_shutdown.Started)return "";
  if(!TryPlayer(peer,out string character,out _,out bool available)||!available)return "";
  if(!_members.TryGetValue(peer,out Member? member)){
   if(_members.Values.Any(m=>m.Character==character))return "";
   member=new Member{Peer=peer,Character=character};_members.Add(peer,member);
  }
  if(member.Character!=character)return "";
  AcceptCharacter(member,request,false);
  return member.CharacterReady?member.CharacterEpoch:"";
 }
 internal bool GrantChallengeProgress(long characterId,string epoch){
  // The epoch must parse as a 32-digit "N" format Guid; character id 0 is refused.
  if(_shutdown.Started||characterId==0||!Guid.TryParseExact(epoch,"N",out _))return false;
  string character=characterId.ToString(CultureInfo.InvariantCulture);
  // The character epoch means native objects were reset; it is not account logout. A loaded character
  // is the identity boundary, matching floor-clear progress and allowing a store crediting failure to
  // resume after its character signs out locally.
  Member? member=_members.Values.FirstOrDefault(m=>m.Character==character&&m.CharacterReady&&TryPlayer(m.Peer,out string current,out _,out bool alive)&&current==character);
  CompletionRecord? record=_journal.Data.completions.Find(c=>c.character==character);
  // Reject returns false, Deferred reports success without writing, and any other decision falls
  // through to crediting.
  switch(ProgressCreditRules.Decide(epoch,member?.CharacterEpoch??"",record?.epoch??"")){
   case ProgressCreditDecision.Reject:
    return false;
   case ProgressCreditDecision.Deferred:
    return true;
  }
  // Credit is at least 14; a member whose Best is 17 records 17, while no member (or Best -1)
  // records 14.
  int highest=Math.Max(14,member?.Best??-1);
  // Writes only when there is no record, the epoch differs, or the stored highest is lower, so
  // repeated grants add no entries.
  if(record==null||record.epoch!=epoch||record.highest<highest)_journal.Complete(character,highest,epoch);
  if(member!=null)SendProgress(member,14);
  return true;
 }

 /// <summary>Server-owned companions on an active boss floor for Prophecy's character-local grant.</summary>
 internal bool TryProphecySurvivors(string run,int floor,out long[]characters){
  characters=Array.Empty<long>();Session? session=Find(run);
  // Fails unless the run's session is on this floor (1 to 20), cleanup has not started, and the
  // attempt is Active or BossReady.
  if(session==null||session.Floor!=floor||floor<1||floor>20||session.CleanupStarted||(session.Attempt.Phase!=FloorPhase.Active&&session.Attempt.Phase!=FloorPhase.BossReady))return false;
  var survivors=new List<long>();
  // Keeps only traversing or respawning members who are alive in this slot's arena and whose
  // character id parses.
  foreach(Member m in Members(session))if(m.CharacterReady&&(m.Membership==MemberState.Traversing||m.Membership==MemberState.Respawning)&&TryPlayer(m.Peer,out string current,out Vector3 p,out bool alive)&&alive&&current==m.Character&&_world.IsArena(p,session.Slot,floor)&&long.TryParse(current,NumberStyles.Integer,CultureInfo.InvariantCulture,out long id))survivors.Add(id);
  characters=survivors.ToArray();return true;
 }
 internal void RecordRealmDeath(long peer,string token){
  // Queues a zero-amount death entry at floor 14, sourced as "realm-death:"+token.
  if(_members.TryGetValue(peer,out Member? member)&&member.CharacterReady)QueueCommerce(member,"death",0,14,token,"realm-death:"+token);
 }
 internal static bool RealmPlayer(long peer,out string character,out Vector3 position,out bool alive)=>TryPlayer(peer,out character,out position,out alive);
 internal bool QueueAuricBounty(string character,string batch,int amount){
  // Amounts must lie between 1 and 1,000,000.
  if(amount<=0||amount>1000000)return false;
  // A bounty already journaled for this batch and character reports success before any member
  // checks, so retries are idempotent.
  if(_journal.Data.commerce.Exists(o=>o.kind=="bounty"&&o.id==batch&&o.character==character))return true;
  Member? member=_members.Values.FirstOrDefault(m=>m.Character==character&&m.CharacterReady);
  if(member==null||member.BankBlocked||CommerceBusy(character)||Bank.Pending(character)!=null)return false;
  // Queued at floor 15 with source "auric:"+batch and the batch as its id.
  QueueCommerce(member,"bounty",amount,15,"","auric:"+batch,batch);return true;
 }
 internal void RequireRiftBossRewardSchema()=>_journal.RequireRiftBossRewardSchema();
 internal void RequireBalanceSchema()=>_journal.RequireBalanceSchema();
 internal void RequireSharedRewardSchema(int rule)=>_journal.RequireSharedRewardSchema(rule);
 internal bool SharedRewardSchemaReady(int rule)=>_journal.SharedRewardSchemaReady(rule);
 internal bool AbortRiftHub(long peer,string run,Vector3 origin){
  if(!_members.TryGetValue(peer,out Member? member))return false;
  RecoveryRecord? record=HubRecord(member);
  // Returns the member only when the hub record is a Rift hub for the same run and the origin
  // differs by at most 0.01.
  if(record==null||!record.hubRift||record.run!=run||Vector3.Distance(record.origin,origin)>0.01f)return false;
  Return(member);return true;
 }

 internal bool AbortHubDeparture(long peer,string destinationRun,Vector3 origin){
  // Requires a matching hub record and a journaled hub transfer for this character, destination,
  // source run and token in state "reserved" or "cancelled".
  if(!_members.TryGetValue(peer,out Member? member)||HubRecord(member) is not {} record||record.hubDeparture!=destinationRun||Vector3.Distance(record.origin,origin)>0.01f||!_journal.Data.hubTransfers.Exists(t=>t.character==member.Character&&t.destinationRun==destinationRun&&t.sourceRun==record.run&&t.sourceToken==record.hubToken&&(t.state=="reserved"||t.state=="cancelled")))return false;
  Return(member);return true;
 }

 /// <summary>Query the authenticated owner's current native tier.</summary>
 internal int CharacterBossTier(long peer,long character){
  // Any mismatch in id, readiness, reset state or live character yields tier 0.
  return character==0||!_members.TryGetValue(peer,out Member? m)||!m.CharacterReady||m.ResetEpoch.Length>0||m.Character!=character.ToString(CultureInfo.InvariantCulture)||!TryPlayer(peer,out string current,out _,out bool alive)||current!=m.Character?0:m.NativeBossTier;
 }
 internal bool CharacterYagluth(long peer,long character){
  // Same identity checks as the tier query, then the member's native Yagluth flag.
  return character!=0&&_members.TryGetValue(peer,out Member? m)&&m.CharacterReady&&m.ResetEpoch.Length==0&&m.Character==character.ToString(CultureInfo.InvariantCulture)&&TryPlayer(peer,out string current,out _,out bool alive)&&current==m.Character&&m.NativeYagluth;
 }
 internal bool RiftTierAllowed(long peer,int tier){
  // Needs both the floor/rift-tier rule and the boss rule; an identity mismatch feeds tier 0 and
  // false into the boss rule.
  return _members.TryGetValue(peer,out Member? m)&&m.CharacterReady&&!m.BankBlocked&&ServerBossProgression.RiftCanOpen(m.Best,m.HighestRiftTier,tier)&&long.TryParse(m.Character,NumberStyles.Integer,CultureInfo.InvariantCulture,out long character)&&ServerBossProgression.AllowsRift(CharacterBossTier(peer,character),tier,CharacterYagluth(peer,character),_settings.LockFloorsBehindBossProgression.Value);
 }
 internal bool CanEnterRift(long peer,out string reason){
  reason=string.Empty;
  // Do not let a durable public Stone be consumed while a same-World launch would surface ordinary startup
  // recovery. Tick server-only prerequisites first; all waits are automatic, not new player instructions.
  if(!_world.Ready||!_initialFloorsClean||!_recovery.Tick()){reason="Beyond is preparing startup recovery; entry will continue automatically.";return false;}
  if(!_members.TryGetValue(peer,out Member? m)||!m.CharacterReady){reason="Waiting for your character state; entry will continue automatically.";return false;}
  if(m.Membership!=MemberState.None||Owned(m)!=null||_journal.Find(m.Character)!=null||_preparing?.Peer==peer||_opening?.character==m.Character||m.BankBlocked||CommerceBusy(m.Character)||Bank.Pending(m.Character)!=null){reason="Finish the current Beyond visit or pending transfer before entering an Astral Rift.";return false;}
  if(!TryPlayer(peer,out string _,out Vector3 origin,out bool alive)||!alive||!OpeningOutside(origin)){reason="Use Beyond from safe outdoor ground after finishing the current visit/recovery.";return false;}
  // A stone lease this peer still holds is released once Rift entry is allowed.
  if(_stoneLease.Owner==peer)_stoneLease.Release(peer,_stoneLease.Token);
  return true;
 }
 void ReconcileRiftRefund(Member member){
  // A Rift charge has no matching refundable main floor 14. When another operation temporarily blocks the
  // immediate refund, retry from the journal instead of losing the run-keyed Beyond payment.
  CommerceOperation[]entries=_journal.Data.commerce.ToArray();
  foreach(CommerceOperation charge in entries){
   // Considers only finished, unsuperseded Rift entry charges for this character that do not yet
   // have a "rift:refund:" operation for their run.
   if(charge.resetSuperseded||charge.character!=member.Character||charge.kind!="entry"||charge.state!="done"||!charge.source.StartsWith("rift:",StringComparison.Ordinal)||_journal.Data.commerce.Any(o=>o.character==member.Character&&o.kind=="refund"&&o.source=="rift:refund:"+charge.run))continue;
   if(BeyondPlugin.Instance?.RiftWalk?.ActiveRun(charge.run)==true)continue;
   // Evidence is cached per run in `_riftRefundEvidence`, including false after an exception, so a
   // failing proof is not reread while cached.
   if(!_riftRefundEvidence.TryGetValue(charge.run,out bool noEntry)){
   try{
    // The atomic, append-only evidence must survive a crash between World opening and this refund.
    // A real World close is accepted even if the opening record itself was lost; the refund never
    // proves that Stone entry merely from an absence of close/final evidence.
    noEntry=RiftCombatJournal.NoEntryClosed(charge.run,charge.id);
   }catch(Exception e){
    noEntry=false;_log.LogError("Rift refund proof is corrupt/unavailable; original evidence retained and this refund blocked. Other Beyond operations continue. "+e.Message);
   }
   _riftRefundEvidence.Add(charge.run,noEntry);
   }
   // Refunds the full charge at floor 20, copying its bank and carried parts, with an id derived
   // from the run.
   if(noEntry)QueueCommerce(member,"refund",charge.amount,20,charge.run,"rift:refund:"+charge.run,RiftCommerceId.For(charge.run,"refund"),"",0,charge.bankPart,charge.carriedPart);
  }
 }
 internal bool RiftAccount(long peer,out string character,out int best,out string reason){
  // Out values get defaults first, so every failure path returns an empty character, -1, and a
  // reason.
  character="";best=-1;reason="Waiting for authenticated native character/account state.";
  if(!_members.TryGetValue(peer,out Member? member)||!member.CharacterReady||member.BankBlocked)return false;
  character=member.Character;best=member.Best;
  if(CommerceBusy(character)||Bank.Pending(character)!=null){reason="Wait for the previous bank operation to settle.";return false;}
  reason="";return true;
 }
 internal CommerceOperation?QueueRiftCommerce(long peer,string kind,int amount,string run,string source,string id="",int bankPart=0,int carriedPart=0,string?rewardEpoch=null){
  // The run must be an "N" format Guid, the source must start with "rift:", and the member must be
  // ready and not resetting.
  if(!Guid.TryParseExact(run,"N",out _)||!source.StartsWith("rift:",StringComparison.Ordinal)||!_members.TryGetValue(peer,out Member? member)||!member.CharacterReady||member.ResetEpoch.Length>0)return null;
  if(id.Length==0&&kind is "reward"or"refund")id=RiftCommerceId.For(run,kind);
  // An existing operation with the same run, kind, source and character is returned after
  // reconciliation only when every field matches.
  if(_journal.Data.commerce.FirstOrDefault(o=>o.run==run&&o.kind==kind&&o.source==source&&o.character==member.Character)is{}existing){
   if(!existing.Valid||existing.world!=ZNet.instance.GetWorldUID()||existing.floor!=20||existing.amount!=amount||(id.Length>0&&existing.id!=id)||(rewardEpoch!=null&&existing.epoch!=rewardEpoch)||(kind=="refund"&&(existing.bankPart!=bankPart||existing.carriedPart!=carriedPart))){
    // Each conflicting id is logged once, tracking at most 8192 ids.
    if(_rejectedRiftCommerce.Count<8192&&_rejectedRiftCommerce.Add(existing.id))_log.LogError("Conflicting Rift commerce authorization retained; this payout/refund was not queued or reassigned: "+existing.id);
    return null;
   }
   ReconcileCommerce(member);return existing;
  }
  // An explicit id already used by any other operation blocks queueing.
  if(id.Length>0&&_journal.Data.commerce.Any(o=>o.id==id))return null;
  // Rewards and refunds skip the bank-block and busy checks; other kinds do not.
  if(kind is not"reward"and not"refund"&&(member.BankBlocked||CommerceBusy(member.Character)||Bank.Pending(member.Character)!=null))return null;
  CommerceOperation? operation=QueueCommerce(member,kind,amount,20,run,source,id,"",0,bankPart,carriedPart,rewardEpoch);ReconcileCommerce(member);
  return operation;
 }
 internal CommerceOperation?FindRiftCommerce(string run,string kind)=>_journal.Data.commerce.FirstOrDefault(o=>o.run==run&&o.kind==kind&&o.source.StartsWith("rift:",StringComparison.Ordinal));

 internal void RetryRiftClearRemainder(long peer,string transaction){
  if(!_members.TryGetValue(peer,out Member? member)||!member.CharacterReady||member.ResetEpoch.Length>0)return;
  CommerceOperation?operation=_journal.Data.commerce.Find(candidate=>candidate.id==transaction&&candidate.character==member.Character);
  // Resends only a finished, confirmed reward whose source starts with "rift:boss:".
  if(operation!=null&&operation.state=="done"&&operation.confirmed&&operation.kind=="reward"&&operation.source.StartsWith("rift:boss:",StringComparison.Ordinal))SendCommerce(member,operation);
 }
}
