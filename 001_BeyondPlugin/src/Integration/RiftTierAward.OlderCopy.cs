/*
 * Records rift tier clears on the local player under a custom-data key, so that each
 * world-and-event receipt applies at most once. Apply validates the grant, then follows either the
 * ordered archive path or a bounded JSON receipts object. It applies the tier clear, commits the
 * save and holds a pending id until the commit is durable. A staged "passive" value waits for a
 * native save. While the stage is held, Apply returns false, and CheckpointPending rolls the stage
 * back once it goes stale.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Beyond.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
namespace Beyond.Plugin.Integration;
internal static class RiftTierAward{
internal const string Key="mellarel.beyond.rift.tiers.v1";
/// <summary>
/// Ids take the form "playerId:world:eventId", and lookups per player match the "playerId:" prefix.
/// </summary>
static readonly HashSet<string> Pending=new HashSet<string>();
/// <summary>
/// _passiveBefore is null when the key was absent before staging, and rollback then removes the
/// key.
/// </summary>
static Player _passiveOwner;static string _passiveRaw,_passiveBefore;
static long _passiveWorld;
internal static bool CheckpointPending(Player player){
long world=ZNet.instance==null?0:ZNet.instance.GetWorldUID();
// The stage goes stale when the local player or the world changes, or when the observer stops
// waiting. If custom data still holds the staged value, the earlier value is restored before
// clearing.
if(!ReferenceEquals(_passiveOwner,Player.m_localPlayer)||_passiveWorld!=world||
 _passiveOwner!=null&&_passiveRaw!=null&&
 !NativeCharacterSaveObserver.Waiting(_passiveOwner,Key,_passiveRaw)){
 string current;
 if(ReferenceEquals(_passiveOwner,Player.m_localPlayer)&&_passiveOwner!=null
  &&_passiveRaw!=null&&_passiveOwner.m_customData.TryGetValue(Key,out current)
  &&current==_passiveRaw){if(_passiveBefore==null)
   _passiveOwner.m_customData.Remove(Key);else
   _passiveOwner.m_customData[Key]=_passiveBefore;}
 ClearPassive();}
return ReferenceEquals(_passiveOwner,player)&&_passiveRaw!=null;}
static void ClearPassive(){_passiveOwner=null;_passiveRaw=_passiveBefore=null;
_passiveWorld=0;}
internal static void NativeLoaded(Player player){
long id=player.GetPlayerID();string prefix=id+":";Pending.RemoveWhere(
pending=>pending.StartsWith(prefix,StringComparison.Ordinal));
// A player counts as the owner by reference or by the same nonzero id.
if(ReferenceEquals(_passiveOwner,player)||id!=0&&_passiveOwner!=null
 &&_passiveOwner.GetPlayerID()==id)ClearPassive();}
internal static void StagePassive(Player player,string raw){
if(CheckpointPending(player))throw new InvalidOperationException(
 "An earlier Rift tier receipt migration awaits an existing native save.");
string old;player.m_customData.TryGetValue(Key,out old);
long world=ZNet.instance==null?0:ZNet.instance.GetWorldUID();
player.m_customData[Key]=raw;_passiveOwner=player;_passiveRaw=raw;
_passiveBefore=old;_passiveWorld=world;
// The callback clears the stage only if it is still the same stage. If Wait throws, the old value
// is restored and the exception is rethrown.
try{NativeCharacterSaveObserver.Wait(player,Key,raw,()=>{
 if(ReferenceEquals(_passiveOwner,player)&&_passiveRaw==raw
  &&_passiveWorld==world)ClearPassive();});}
catch{if(old==null)player.m_customData.Remove(Key);
 else player.m_customData[Key]=old;ClearPassive();throw;}}
internal static bool HasPending(Player player){
string prefix=player.GetPlayerID()+":";
foreach(string pending in Pending)
 if(pending.StartsWith(prefix,StringComparison.Ordinal))return true;
return false;}
static void CheckpointSucceeded(Player player,string pending){
// With local authority the pending id is dropped at once. Otherwise it is dropped once
// AfterDurable runs the callback.
if(ServerCharacterOperations.LocalAuthority(player)){Pending.Remove(pending);return;}
ServerCharacterOperations.AfterDurable(()=>Pending.Remove(pending));}
internal static bool Apply(Player player,long world,string run,string eventId,
 string hash,long checkpoint,int sourceTier,string epoch="",string generation="",
 long sequence=0,Action resume=null){
// A "N" run is a 32-digit GUID without hyphens, and the event id must be the one derived from the
// run and checkpoint.
if(player!=Player.m_localPlayer||!Guid.TryParseExact(run,"N",out _)
 ||hash.Length!=64||!RiftTierUnlockRules.AcceptsFrozenGrant(checkpoint,sourceTier)
 ||eventId!=RiftBossRewardIdentity.For(run,checkpoint))
 throw new InvalidOperationException("Invalid Rift tier authorization.");
if(RiftClearAward.HasPending(player))throw new InvalidOperationException(
 "Combined Rift checkpoint needs recovery; no independent tier acknowledgement.");
if(CheckpointPending(player))return false;
Action operation=()=>Apply(player,world,run,eventId,hash,checkpoint,sourceTier,
  epoch,generation,sequence,null);
// When Defer returns false, the caller carries on locally.
bool Defer()=>!ServerCharacterOperations.LocalAuthority(player)
 &&ServerCharacterOperations.Defer(player,"rift-tier",resume??operation);
// For example, world 42 and event "e" give key "42:e" and pending id "7:42:e" for player 7.
string receiptKey=world.ToString(CultureInfo.InvariantCulture)+":"+eventId;
string receiptValue=hash+":"+sourceTier;
string pendingId=player.GetPlayerID()+":"+receiptKey;
if(generation.Length!=0||sequence!=0L){
 string oldRaw;player.m_customData.TryGetValue(Key,out oldRaw);bool recovered;
 string raw=RiftClearReceiptArchive.PrepareOrdered(oldRaw,world,generation,sequence,
  receiptKey,receiptValue,out recovered);
 // A null raw means nothing new is to be written, so only a commit still pending for this receipt
 // is finished.
 if(raw==null){if(Pending.Contains(pendingId)){
   if(Defer())return false;
   CharacterSave.Commit(player);CheckpointSucceeded(player,pendingId);
  }return false;}
 CharacterAccount state=CharacterSave.Get(player);
 // An unrecovered archive is only staged, and no tier is applied.
 if(!recovered){StagePassive(player,raw);return false;}
 // An empty epoch accepts any account that was not fully reset. Otherwise the epoch must match
 // exactly.
 bool sameEpoch=epoch.Length==0?!state.fullReset:epoch==state.epoch;
 if(Defer())return false;
 bool first=recovered&&sameEpoch&&state.WithRiftTierClear(sourceTier);
 player.m_customData[Key]=raw;
 Pending.Add(pendingId);CharacterSave.Commit(player);
 CheckpointSucceeded(player,pendingId);
 return first;}
string previous;JObject root,receipts;
if(player.m_customData.TryGetValue(Key,out previous)){
 // Receipts are bounded at 1 MiB and depth 8, reject duplicate keys, and must have schema 1 with
 // no trailing content. Failures throw and leave the stored data untouched.
 if(previous.Length>1048576)throw new InvalidDataException(
   "Rift tier receipts exceed their bound; retained.");
 using(StringReader input=new StringReader(previous))
 using(JsonTextReader json=new JsonTextReader(input)){json.MaxDepth=8;
  json.DateParseHandling=DateParseHandling.None;root=JObject.Load(
   json,new JsonLoadSettings{DuplicatePropertyNameHandling=
   DuplicatePropertyNameHandling.Error});
  if(json.Read()||root["schema"]?.Type!=JTokenType.Integer
   ||root.Value<int>("schema")!=1
   ||!(root["receipts"] is JObject))throw new InvalidDataException(
    "Unsupported Rift tier receipts; retained.");}
}else root=new JObject{["schema"]=1,["receipts"]=new JObject()};
receipts=(JObject)root["receipts"];
// A matching receipt means the clear was already applied, while a differing one throws.
if(receipts[receiptKey]!=null){JToken existing=receipts[receiptKey];bool wrong=
 existing?.Type!=JTokenType.String||receipts.Value<string>(receiptKey)!=receiptValue;
 if(wrong)throw new InvalidDataException("Conflicting Rift tier receipt; retained.");
 if(Pending.Contains(pendingId)){
  if(Defer())return false;
  CharacterSave.Commit(player);CheckpointSucceeded(player,pendingId);
 }return false;}
CharacterAccount before=CharacterSave.Get(player);
if((epoch.Length==0?before.fullReset:epoch!=before.epoch))return false;
// At 8192 receipts the archive refuses any new entry.
if(receipts.Count>=8192)throw new InvalidDataException(
 "Rift tier receipt archive is full; retained.");
// Deferral comes before any mutation, so the deferred replay starts from unchanged state.
if(Defer())return false;
bool applied=before.WithRiftTierClear(sourceTier);
receipts[receiptKey]=receiptValue;player.m_customData[Key]=
 root.ToString(Formatting.None);
Pending.Add(pendingId);CharacterSave.Commit(player);
CheckpointSucceeded(player,pendingId);return applied;}}
