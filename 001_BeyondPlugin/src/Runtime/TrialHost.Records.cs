/*
 * Defines the records the trial host keeps for each connected character, each running floor
 * session and each request still being prepared or paid for, plus a reflected zone hook and a
 * diagnostic status string. Session picks the floor's encounter type from the floor number and
 * captures scaling, enemy limit and shop prices when it is built. PendingPreparation carries a
 * request's identity, cost, gate anchor and origin. PendingCoinOpening then takes the gate and
 * origin from it, together with the payment details. RewardStatus reads the member table and the
 * commerce journal to report work still outstanding.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using BepInEx;
using Beyond.Core;
using Beyond.Plugin.Integration;
using Beyond.Plugin.World;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
namespace Beyond.Plugin.Runtime {
internal sealed partial class TrialHost : IDisposable {
 sealed class Member {
  public long Peer;public string Character="";public int Membership;
  /// <summary>
  /// LastRequest and LastBossProgress start at -10 and ReturnObserved at -1, so they begin below
  /// any non-negative time value they are compared against.
  /// </summary>
  public float LastRequest=-10f,ReturnStarted;public double ShopTransferDeadline;public float ReturnObserved=-1f;
  public bool BoundaryReturn,HubTravelIssued,ReadyAnnounced,CharacterReady,BankBlocked,FullReset,AnvilPurchases,RunicChestPurchases;public readonly NumberedEscapeGrace ArenaBoundary=new NumberedEscapeGrace();
  public long ResetRevision,BoundarySequence;
  public string SupportToken="",ResetEpoch="",ResetFromEpoch="",CharacterEpoch="";
  public int BankBalance;public int Best=-1,NativeBossTier,NativeBossMask,HighestRiftTier=1;
  public bool NativeYagluth,BalrogQuestDefeated;public float LastBossProgress=-10f;
  public long BankRevision,Deaths,BossKills;
  public string TrackingSince="";
  /// <summary>
  /// Ordinal comparison makes transaction ids that differ only in letter case separate entries.
  /// </summary>
  public readonly HashSet<string> Transactions=new HashSet<string>(StringComparer.Ordinal);}
 sealed class Session {
  public readonly DungeonInstance Instance;
  public readonly IFloorEncounter Enemies;
  public readonly EncounterParticipants Participants=new EncounterParticipants();
  public readonly int EnemyLimit;
  public readonly ShopPrices Prices;
  public bool SuccessIssued,CleanupStarted;
  public double NextSuccessRetry;
  public string Opener="";public int PaidEntry=-1;
  public ClearRewardRecord ClearRewards;
  public PortalAnchor Gate;
  public readonly InstanceRecoveryWork Recovery=new InstanceRecoveryWork();
  public float NextCleanupRetry;
  public float NextReturnRetry;
  public EntryShrine Shrine;
  public readonly string SupportToken;
  public readonly PreparationIdentity SupportIdentity;
  public readonly CreaturePower Power;
  /// <summary>
  /// The support token is a fresh GUID in "N" form, which is 32 hex digits with no dashes. The
  /// encounter is chosen by floor. Floor 0 uses TrialEnemyDirector on arena 0. Floors below 7,
  /// including any negative floor, use BossFloorEncounter. From floor 7 up, FloorRoute.IsStaged
  /// decides between ScriptedFloorEncounter and HuntFloorEncounter. For example, floor 3 gets a
  /// boss encounter, while floor 9 gets a scripted encounter only if IsStaged(9) is true. Scaling,
  /// EnemyLimit and prices are read once here.
  /// </summary>
  public Session(DungeonInstance instance,PovAdapter pov,TrialWorld world,BeyondSettings settings) {Instance=instance;var id=Guid.NewGuid();SupportToken=id.ToString("N");SupportIdentity=new PreparationIdentity(SupportToken,instance.RunId.ToString("N"),instance.Attempt.Rules.Floor,instance.Slot);var power=settings.SnapshotScaling(instance.Attempt.Rules.Floor,instance.Attempt.Rules.BalanceRule);Power=power;Enemies=instance.Attempt.Rules.Floor==0
    ?(IFloorEncounter)new TrialEnemyDirector(pov,world.ArenaAt(instance.Slot,0),power)
    :instance.Attempt.Rules.Floor<7
    ?(IFloorEncounter)new BossFloorEncounter(pov,world.ArenaAt(instance.Slot,instance.Attempt.Rules.Floor),instance.Attempt.Rules.Floor,power)
    :FloorRoute.IsStaged(instance.Attempt.Rules.Floor)
    ?(IFloorEncounter)new ScriptedFloorEncounter(pov,world.ArenaAt(instance.Slot,instance.Attempt.Rules.Floor),instance.Attempt.Rules.Floor,power)
    :new HuntFloorEncounter(pov,world.ArenaAt(instance.Slot,instance.Attempt.Rules.Floor),instance.Attempt.Rules.Floor,power);EnemyLimit=settings.EnemyLimit.Value;Prices=settings.SnapshotShop(true);}
  /// <summary>
  /// These properties read through Instance on every call, so they follow whatever Attempt the
  /// instance currently holds.
  /// </summary>
  public FloorAttempt Attempt{get{return Instance.Attempt;}}
  public string Run{get{return Instance.RunId.ToString("N");}}
  public int Slot{get{return Instance.Slot;}}
  public int Floor{get{return Attempt.Rules.Floor;}}
 }
 sealed class PendingPreparation {
  public readonly LayoutPreparationState State;
  public readonly int EntryCost;
  public readonly PortalAnchor Gate;
  public readonly Vector3 Origin;
  public long Peer{get{return State.Peer;}}
  public string Character{get{return State.Character;}}
  public string Lease{get{return State.Lease;}}
  public string Transaction{get{return State.Transaction;}}
  public string Token{get{return State.Identity.Token;}}
  public int Floor{get{return State.Identity.Floor;}}
  public int Slot{get{return State.Identity.Slot;}}
  /// <summary>
  /// The identity gets its own new GUID token and an empty string in the slot where Session passes
  /// the run id, because no DungeonInstance exists yet.
  /// </summary>
  public PendingPreparation(Member member,TrialRequest request,int slot,double now,Vector3 origin) {
   State=new LayoutPreparationState(new PreparationIdentity(Guid.NewGuid().ToString("N"),"",request.floor,slot),member.Peer,member.Character,request.stoneToken,request.transaction,now);
   EntryCost=request.amount;Gate=PortalPlacement.Anchor(request.gatePosition,request.gateYaw);Origin=origin;}
 }
 sealed class EntryShrine {
  internal RiftShrineOfferState Offer;internal RiftShrineBuffState Buff;
  internal readonly RiftShrineConsumption Consumption=new RiftShrineConsumption();
  internal long Revision;internal bool Failed;}
 sealed class PendingCoinOpening {
  internal readonly KeyOpeningRecord Record;
  internal readonly EntryPaymentState State;
  internal readonly PortalAnchor Gate;
  internal readonly Vector3 Origin;
  /// <summary>
  /// Character, transaction and floor come from the opening record, while peer, lease and slot come
  /// from the preparation.
  /// </summary>
  internal PendingCoinOpening(KeyOpeningRecord record,PendingPreparation preparation,double now){Record=record;State=new EntryPaymentState(preparation.Peer,record.character,record.transaction,preparation.Lease,record.floor,preparation.Slot,now);Gate=preparation.Gate;Origin=preparation.Origin;}
 }
 /// <summary>
 /// Resolved once by reflection when the type initializes. AccessTools.Method yields null if
 /// ZoneSystem has no PokeLocalZone(Vector2s).
 /// </summary>
 static readonly MethodInfo PokeZone=AccessTools.Method(typeof(ZoneSystem),"PokeLocalZone",new[]{typeof(Vector2s)});
 /// <summary>
 /// Lists up to eight members in the dictionary's enumeration order, then up to eight commerce
 /// operations. An operation is listed only if it is not reset-superseded and is queued, waiting,
 /// or done but not yet confirmed.
 /// </summary>
 internal string RewardStatus{get{
   return "Host reward queue: "+string.Join("\n",
    _members.Values.Take(8).Select(m=>"character="+m.Character+"; ready="+m.CharacterReady
      +"; blocked="+m.BankBlocked+"; epoch="+m.CharacterEpoch+"; revision="+m.BankRevision
      +"; balance="+m.BankBalance+"; tier="+m.HighestRiftTier
      +"; dismissalSave="+_dismissalSavePending.Contains(m.Character)))+"\n"
    +string.Join("\n",_journal.Data.commerce.Where(op=>!op.resetSuperseded&&(
        op.state=="queued"||op.state=="waiting"
          ||(op.state=="done"&&!op.confirmed)))
     .Take(8).Select(op=>
      "operation="+op.id+"; character="+op.character+"; source="+op.source
      +"; state="+op.state+"; revision="+op.revision+"; coins="+op.amount
      +"; epoch="+op.epoch));}}
}}
