/*
 * Keeps a per-world, restart-surviving record of verified Rift reward outcomes, and tracks for
 * each entitled character whether gold, point and tier credit has been settled. On construction a
 * single JSON checkpoint is strictly validated and loaded, or a new one is created. Older
 * per-outcome result files are then imported one per tick and compared against what is already
 * held. New outcomes get per-character point and tier sequence numbers from counters stored in the
 * checkpoint. Every state change goes through SaveCheckpoint, and one failed save faults the store
 * so later changes are refused.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Beyond.Core;
using Beyond.Plugin.Integration;
namespace Beyond.Plugin.Runtime
{
 // Durable world-local proof of a verified Rift outcome. This game doesn't expose files as a
 // transaction, so inspection, publication and deletion happen in bounded host ticks. A completed
 // checkpoint write is the saga commit point, and partial/conflicting records remain untouched until
 // an operator restores the exact previous save.
 internal sealed class RiftOutcomeStore:IDisposable{
  // Recipient sequences are the only replay key for irreversible currency. They are allocated with
  // the outcome, fail before publication when the bounded counter is exhausted, and live in a
  // fail-closed checkpoint.
  [Serializable]internal sealed class Recipient{
   /// <summary>
   /// One entitlement row per character per outcome; a sequence of 0 means no credit of that kind
   /// is owed, and the matching Done flag then starts true.
   /// </summary>
   public long character;public long pointSequence;public long tierSequence;public bool goldDone;
   public bool pointDone;public bool tierDone;
  }
  /// <summary>
  /// retiring is saved before the legacy result file is deleted, so a checkpoint reloaded
  /// mid-retirement still holds the outcome; loading rejects it unless every flag is done.
  /// </summary>
  [Serializable]private sealed class PendingOutcome{
   public bool retiring;public RiftOutcome outcome=new RiftOutcome();
   public List<Recipient> recipients=new List<Recipient>();
  }
  /// <summary>
  /// next maps "character:kind" keys (kind "point" or "tier") to the last sequence handed out;
  /// generation is a 32-digit hex Guid made once per new checkpoint and checked by Acknowledge.
  /// </summary>
  [Serializable]private sealed class Manifest{public long world;public int schema=2;public string generation="";public Dictionary<string,long> next=new Dictionary<string,long>(StringComparer.Ordinal);public List<PendingOutcome> pending=new List<PendingOutcome>();}
  private readonly string _directory,_checkpoint;private readonly Manifest _manifest;
  /// <summary>
  /// _records indexes held outcomes by Key, while _order keeps insertion order for the round-robin
  /// Next; both change together with _manifest.pending.
  /// </summary>
  private readonly Dictionary<string,RiftOutcome> _records=new Dictionary<string,RiftOutcome>(StringComparer.Ordinal);
  private readonly List<RiftOutcome> _order=new List<RiftOutcome>();
  /// <summary>
  /// _faulted latches after any failed save; _loadConflict records any result file TickLoad could
  /// not accept; _files is the lazy directory walk advanced by TickLoad.
  /// </summary>
  private bool _faulted,_loadComplete,_loadConflict;private readonly IEnumerator<string> _files;private int _cursor;
  private readonly ManualLogSource _log;
  internal IEnumerable<RiftOutcome> Records=>_records.Values;
  internal string Generation=>_manifest.generation;
  internal bool Healthy=>!_faulted;
  /// <summary>
  /// True only after TickLoad has walked every result file without rejecting one and no save has
  /// failed.
  /// </summary>
  internal bool RetirementReady=>!_faulted&&_loadComplete&&!_loadConflict;
  internal RiftOutcomeStore(ManualLogSource log){
   _log=log;
   // The host runtime must exist and accept the performance schema before any directory is
   // created.
   string root=BeyondDataPaths.World(ZNet.instance.GetWorldUID());
   var runtime=BeyondPlugin.Instance?.Runtime;
   if(runtime==null)throw new InvalidOperationException("Rift performance schema waits for host authority.");
   runtime.RequirePerformanceSchema();
   _directory=Path.Combine(root,"rift-results");SafePath(_directory);Directory.CreateDirectory(_directory);
   _checkpoint=Path.Combine(root,"rift-results-pending.v2.json");SafePath(_checkpoint);SafePath(_checkpoint+".tmp");SafePath(_checkpoint+".bak");
   // A leftover .tmp, or a .bak with no main file, means a save was interrupted; the store refuses
   // to start rather than pick a version, leaving all files in place.
   if(File.Exists(_checkpoint+".tmp")||(!File.Exists(_checkpoint)&&File.Exists(_checkpoint+".bak")))throw new InvalidDataException("Interrupted Rift pending checkpoint; originals retained.");
   if(File.Exists(_checkpoint)){
    // The same 32 MiB ceiling SaveCheckpoint enforces on writes.
    if(new FileInfo(_checkpoint).Length>33554432L)throw new InvalidDataException("Rift pending checkpoint exceeds its bound.");
    using(var reader=File.OpenText(_checkpoint))using(var json=new JsonTextReader(reader){MaxDepth=20,DateParseHandling=DateParseHandling.None}){
     // Duplicate property names fail the load instead of letting the last value win, and
     // DateParseHandling.None keeps date-like strings as written.
     var document=JObject.Load(json,new JsonLoadSettings{DuplicatePropertyNameHandling=DuplicatePropertyNameHandling.Error});
     // Fields demands the exact property set, so an added or missing key rejects the whole
     // checkpoint before deserialization; each value must also carry the JSON type its Manifest
     // field expects.
     if(!Fields(document,"schema","world","generation","next","pending")
       ||!(document["schema"]is JValue{Type:JTokenType.Integer})
       ||!(document["world"]is JValue{Type:JTokenType.Integer})
       ||!(document["generation"]is JValue{Type:JTokenType.String})
       ||!(document["next"]is JObject next)||next.Properties().Any(p=>!(p.Value is JValue{Type:JTokenType.Integer}))
       ||!(document["pending"]is JArray pending))
      throw new InvalidDataException("Rift pending checkpoint fields are unsupported; original retained.");
     foreach(var token in pending){
      if(token is not JObject item||!Fields(item,"outcome","recipients","retiring")
        ||!(item["retiring"]is JValue{Type:JTokenType.Boolean})
        ||item["outcome"]is not JObject outcome
        ||item["recipients"]is not JArray recipients)throw new InvalidDataException("Rift pending outcome fields are unsupported; original retained.");
      // An absent schema reads as 0 here; only schema 4 outcomes must carry the reward-policy
      // fields, and the two optional rule numbers may be absent but not of another type.
      int outcomeSchema=outcome!.Value<int?>("schema")??0;
      if(outcomeSchema==4){
       if(!(outcome["rewardRule"]is JValue{Type:JTokenType.Integer})
         ||!(outcome["rewardTier"]is JValue{Type:JTokenType.Integer})
         ||!(outcome["checkpointPoint"]is JValue{Type:JTokenType.Boolean})
         ||!(outcome["sourceTier"]is JValue{Type:JTokenType.Integer})
         ||outcome["tierSurvivors"]is not JArray)
        throw new InvalidDataException("Rift pending outcome fields are unsupported; original retained.");
      }
      if(outcome["sharedRewardRule"]is not null and not(JValue{Type:JTokenType.Integer}))
       throw new InvalidDataException("Invalid typed pending cooperative reward contract; original retained.");
      if(outcome["balanceRule"]is not null and not(JValue{Type:JTokenType.Integer}))
       throw new InvalidDataException("Invalid typed pending balance contract; original retained.");
      foreach(var nested in recipients){
       // Recipient rows must have exactly the six fields, with integer identifiers and boolean
       // flags.
       if(nested is not JObject record||!Fields(record,"character","pointSequence","tierSequence","goldDone","pointDone","tierDone")||new[]{"character","pointSequence","tierSequence"}.Any(k=>!(record[k]is JValue{Type:JTokenType.Integer}))||new[]{"goldDone","pointDone","tierDone"}.Any(k=>!(record[k]is JValue{Type:JTokenType.Boolean})))throw new InvalidDataException("Rift final acknowledgement fields are unsupported; original retained.");
      }
     }
     _manifest=document.ToObject<Manifest>()??throw new InvalidDataException("Missing Rift pending checkpoint.");
     // json.Read() returning true means content follows the root object. Counters must lie in
     // 1..long.MaxValue-1, which matches the highest value Allocate can store.
     if(json.Read()||_manifest.schema!=2||_manifest.world!=ZNet.instance.GetWorldUID()||!Guid.TryParseExact(_manifest.generation,"N",out _)||_manifest.pending==null||_manifest.next==null||_manifest.pending.Count>8192||_manifest.next.Count>16384||_manifest.next.Any(p=>p.Value<=0L||p.Value==long.MaxValue))throw new InvalidDataException("Unsupported Rift pending checkpoint; original retained.");
     foreach(var item in _manifest.pending){
      // Each pending entry must pass Valid, have at most 17 recipients with nonzero, unique
      // characters and nonnegative sequences, and not repeat a Key already loaded.
      if(item==null||!Valid(item.outcome)||item.recipients==null||item.recipients.Count>17||item.recipients.Any(r=>r==null||r.character==0L||r.pointSequence<0L||r.tierSequence<0L)||item.recipients.Select(r=>r.character).Distinct().Count()!=item.recipients.Count||_records.ContainsKey(item.outcome.Key))throw new InvalidDataException("Invalid pending Rift entitlement; original retained.");
      var expected=People(item.outcome).OrderBy(c=>c).ToArray();
      // The recipients must name exactly the characters People derives from the outcome, in any
      // order.
      if(!item.recipients.Select(r=>r.character).OrderBy(c=>c).SequenceEqual(expected))throw new InvalidDataException("Rift recipient checkpoint does not match its exact entitlement.");
      foreach(var entry in item.recipients){
       bool expectPoint=item.outcome.GrantsPoint&&item.outcome.survivors.Contains(entry.character),expectTier=item.outcome.GrantsTier&&item.outcome.tierSurvivors.Contains(entry.character);
       // A sequence is positive exactly when the outcome entitles that character to that credit,
       // an unentitled kind must already be done, and no sequence may exceed its counter; for
       // example with next["42:point"]=3, a row for 42 with pointSequence 4 is rejected.
       if(expectPoint!=(entry.pointSequence>0L)||expectTier!=(entry.tierSequence>0L)||(!expectPoint&&!entry.pointDone)||(!expectTier&&!entry.tierDone)||(expectPoint&&(!_manifest.next.TryGetValue(entry.character.ToString(CultureInfo.InvariantCulture)+":point",out long pointLimit)||entry.pointSequence>pointLimit))||(expectTier&&(!_manifest.next.TryGetValue(entry.character.ToString(CultureInfo.InvariantCulture)+":tier",out long tierLimit)||entry.tierSequence>tierLimit)))throw new InvalidDataException("Rift recipient sequence differs from the current source checkpoint.");
      }
      if(item.retiring&&item.recipients.Any(r=>!r.goldDone||!r.pointDone||!r.tierDone))throw new InvalidDataException("Unfinished Rift outcome cannot be marked for retirement.");
      // The outcome's confirmed sets are rebuilt from the persisted flags, since Acknowledge is
      // what normally fills them.
      _records.Add(item.outcome.Key,item.outcome);_order.Add(item.outcome);
      foreach(var entry in item.recipients){ if(entry.pointDone)item.outcome.PointConfirmed.Add(entry.character); if(entry.tierDone)item.outcome.TierConfirmed.Add(entry.character);}
     }
     var allRecipients=_manifest.pending.SelectMany(p=>p.recipients).ToArray();
     // Across all pending outcomes a character may hold a given positive point or tier sequence
     // only once, because that sequence is the replay key.
     if(allRecipients.Where(r=>r.pointSequence>0L).GroupBy(r=>(r.character,r.pointSequence)).Any(g=>g.Count()>1)
       ||allRecipients.Where(r=>r.tierSequence>0L).GroupBy(r=>(r.character,r.tierSequence)).Any(g=>g.Count()>1))
      throw new InvalidDataException("Repeated pending Rift sequence; original retained.");
    }
  }else{
    // With no checkpoint at all, a fresh manifest gets a new generation and is written at once, so
    // a later start finds the file and keeps that generation.
    _manifest=new Manifest{world=ZNet.instance.GetWorldUID(),generation=Guid.NewGuid().ToString("N")};
   SaveCheckpoint();
  }
  _files=Directory.EnumerateFiles(_directory,"*.json",SearchOption.TopDirectoryOnly).GetEnumerator();
 }

 /// <summary>
 /// Handles at most one result file per call so loading spreads over host ticks; once the
 /// enumerator is exhausted it sets _loadComplete and later calls return at once.
 /// </summary>
 internal void TickLoad(){
  if(_loadComplete)return;
  if(!_files.MoveNext()){_loadComplete=true;return;}
  string path=_files.Current;
  try{
    // Files over 32768 bytes are rejected before reading; the text is then parsed with depth limit
    // 8 and duplicate keys treated as errors.
    if(new FileInfo(path).Length>32768L)throw new InvalidDataException("Rift result exceeds its bound.");
   using(var reader=new StringReader(File.ReadAllText(path)))using(var json=new JsonTextReader(reader){MaxDepth=8,DateParseHandling=DateParseHandling.None}){
    var root=JObject.Load(json,new JsonLoadSettings{DuplicatePropertyNameHandling=DuplicatePropertyNameHandling.Error});
    // Every restorable replay mode persists an exact authority fingerprint and per-person entitlement.
    foreach(string name in new[]{"schema","world","opener","gold"})if(!(root[name]is JValue{Type:JTokenType.Integer}))throw new InvalidDataException("Missing typed Rift result field.");
    if(!(root["run"]is JValue{Type:JTokenType.String})||!(root["hash"]is JValue{Type:JTokenType.String})||root["survivors"]is not JArray survivors||survivors.Count>16)throw new InvalidDataException("Missing Rift result identities.");
    foreach(var survivor in survivors)if(survivor.Type!=JTokenType.Integer)throw new InvalidDataException("Invalid Rift survivor identity.");
    // Schemas 2 to 4 add shared-reward evidence: fee, entry transaction and up to 17 share objects
    // whose epoch may be absent or a string. Schema 1 files skip this block.
    switch(root.Value<int>("schema")){
     case 2:
     case 3:
     case 4:
      if(!(root["paidFee"]is JValue{Type:JTokenType.Integer})||!(root["entryTransaction"]is JValue{Type:JTokenType.String})||root["shares"]is not JArray shares||shares.Count>17)throw new InvalidDataException("Missing shared Rift reward evidence.");
      foreach(var nested in shares){
       if(nested is not JObject share||!(share["transaction"]is JValue{Type:JTokenType.String})||!(share["epoch"]is null or JValue{Type:JTokenType.String}))throw new InvalidDataException("Invalid shared Rift transaction.");
       foreach(string field in new[]{"character","coins","feeReturn","survivorShare"})if(!(share[field]is JValue{Type:JTokenType.Integer}))throw new InvalidDataException("Invalid typed shared Rift entitlement.");
      }
      break;
    }
    // Schemas 3 and 4 are boss-clear records and must also carry ordinal, event id and encounter
    // hash.
    switch(root.Value<int>("schema")){
     case 3:
     case 4:
      if(!(root["bossOrdinal"]is JValue{Type:JTokenType.Integer})
        ||!(root["eventId"]is JValue{Type:JTokenType.String})
        ||!(root["bossEncounterHash"]is JValue{Type:JTokenType.String}))
       throw new InvalidDataException("Missing typed boss-clear identity.");
      break;
    }
    if(root.Value<int>("schema")==4){
     if(!(root["rewardRule"]is JValue{Type:JTokenType.Integer})
       ||!(root["rewardTier"]is JValue{Type:JTokenType.Integer})
       ||!(root["checkpointPoint"]is JValue{Type:JTokenType.Boolean})
       ||!(root["sourceTier"]is JValue{Type:JTokenType.Integer})
       ||root["tierSurvivors"]is not JArray)
      throw new InvalidDataException("Missing typed Rift reward policy; original retained.");
    }
    // Outside schema 4 these policy fields are optional but must be typed when present; a positive
    // sourceTier needs a tierSurvivors array of at most 16 integers.
    if(root["sourceTier"]is not null and not(JValue{Type:JTokenType.Integer}))
     throw new InvalidDataException("Invalid typed Rift tier entitlement; original retained.");
    if(root["checkpointPoint"]is not null and not(JValue{Type:JTokenType.Boolean}))
     throw new InvalidDataException("Invalid typed Rift checkpoint point entitlement; original retained.");
    if(root.Value<int?>("sourceTier")>0&&(root["tierSurvivors"]is not JArray array||array.Count>16||array.Any(person=>person.Type!=JTokenType.Integer)))
     throw new InvalidDataException("Missing typed Rift tier survivor evidence; original retained.");
    if(root["sharedRewardRule"]is not null and not(JValue{Type:JTokenType.Integer}))
     throw new InvalidDataException("Invalid typed cooperative reward contract; original retained.");
    if(root["balanceRule"]is not null and not(JValue{Type:JTokenType.Integer}))
     throw new InvalidDataException("Invalid typed balance contract; original retained.");
    var outcome=root.ToObject<RiftOutcome>();
    // The file name without .json must equal the outcome Key, and trailing content after the root
    // object is rejected.
    if(json.Read()||outcome==null||!Valid(outcome)||Path.GetFileNameWithoutExtension(path)!=outcome.Key)throw new InvalidDataException("Invalid Rift result evidence.");
    // A file duplicating an outcome already held, such as one restored from the checkpoint, is
    // accepted only if both serialize to identical JSON, and is then skipped without a second
    // import.
    if(_records.TryGetValue(outcome.Key,out var existing)){
     if(JsonConvert.SerializeObject(existing)!=JsonConvert.SerializeObject(outcome))throw new InvalidDataException("Conflicting Rift result evidence.");
     return;
    }
    // Import allocates fresh sequences and saves, so an accepted legacy file becomes a pending
    // entry.
    Import(outcome);
   }
  }catch(Exception error){
   // Any failure, including a failed Import, marks the load as conflicted so RetirementReady stays
   // false; the file stays in place and the next call moves on.
   _loadConflict=true;
   _log.LogError("Rift result retained without replay: "+Path.GetFileName(path)+"; "+error.Message);
  }
 }

 /// <summary>
 /// Registers an outcome from live play: an identical held outcome returns without change, a
 /// conflicting one throws, and otherwise activeRun must confirm the run is still open before
 /// importing.
 /// </summary>
 internal void Add(RiftOutcome outcome,Func<string,bool> activeRun){
  if(_faulted)throw new IOException("Rift pending checkpoint needs recovery; no new entitlement.");
  // The 8192 cap only blocks new keys; an already held key still reaches the comparison below.
  if(!Valid(outcome)||(_records.Count>=8192&&!_records.ContainsKey(outcome.Key)))throw new InvalidDataException("Invalid or full Rift result archive; no overwrite.");
  // A second reward boundary for a run is impossible from durable state: the final shared clear
  // and boss clear each acquire a distinct key, and only the one still-active key may import.
  if(_records.TryGetValue(outcome.Key,out var existing)){
   if(JsonConvert.SerializeObject(existing)!=JsonConvert.SerializeObject(outcome))throw new InvalidDataException("Existing Rift result conflicts; original retained.");
   return;
  }
  if(!activeRun(outcome.run))throw new InvalidDataException("A closed Rift cannot recreate a retired reward.");
  string legacy=Path.Combine(_directory,outcome.Key+".json");
  // An old result file remains readable and blocks duplicate credit. Any conflicting bytes remain
  // the only authority for manual repair.
  if(File.Exists(legacy)&&File.ReadAllText(legacy)!=JsonConvert.SerializeObject(outcome,Formatting.None))throw new InvalidDataException("Existing legacy Rift result conflicts; original retained.");
    Import(outcome);
 }
 /// <summary>
 /// Increments the counter for "character:kind" and returns the new value, so sequences start at 1:
 /// an absent "42:tier" becomes 1, a stored 5 becomes 6. It refuses at long.MaxValue-1 or when a
 /// new key would pass 16384 entries; only the caller's save persists the change.
 /// </summary>
 private long Allocate(long character,string kind){ string key=character.ToString(CultureInfo.InvariantCulture)+":"+kind;_manifest.next.TryGetValue(key,out long current);if(current>=9223372036854775806L||(!_manifest.next.ContainsKey(key)&&_manifest.next.Count>=16384))throw new InvalidDataException("Rift sequence capacity requires recovery.");return _manifest.next[key]=current+1L; }
 /// <summary>
 /// Builds one Recipient per person in People; gold is owed to the opener for schema 1, otherwise
 /// to each character whose share has positive coins, and any kind not owed starts done.
 /// </summary>
 private void Import(RiftOutcome outcome){
  if(_faulted||_records.Count>=8192)throw new InvalidDataException("Rift pending entitlement capacity requires recovery.");
  var set=new PendingOutcome{outcome=outcome};
  foreach(var character in People(outcome)){
   bool point=outcome.GrantsPoint&&outcome.survivors.Contains(character),tier=outcome.GrantsTier&&outcome.tierSurvivors.Contains(character);
   bool gold=outcome.schema==1?character==outcome.opener&&outcome.gold>0:outcome.shares.Any(s=>s.character==character&&s.coins>0);
   set.recipients.Add(new Recipient{character=character,pointSequence=point?Allocate(character,"point"):0L,tierSequence=tier?Allocate(character,"tier"):0L,goldDone=!gold,pointDone=!point,tierDone=!tier});
  }
  // Memory is updated before the save; if SaveCheckpoint throws, the store is faulted and refuses
  // further writes.
  _manifest.pending.Add(set);_records.Add(outcome.Key,outcome);_order.Add(outcome);
  SaveCheckpoint();
 }
 /// <summary>
 /// Returns null when the outcome is not pending or the character is not among its recipients.
 /// </summary>
 internal Recipient RecipientFor(RiftOutcome outcome,long character)=>_manifest.pending.Find(p=>p.outcome.Key==outcome.Key)?.recipients.Find(r=>r.character==character);
 /// <summary>
 /// Delivery is ordered per character and kind: with unfinished point sequences 3 and 5 for one
 /// character, only 3 may be delivered, and 5 becomes deliverable once 3 is acknowledged.
 /// </summary>
 internal bool CanDeliver(RiftOutcome outcome,long character,bool tier){
  if(_faulted)return false;
  var recipient=RecipientFor(outcome,character);if(recipient==null)return false;
  long sequence=tier?recipient.tierSequence:recipient.pointSequence;
  // A lower unfinished sequence of the same kind blocks every higher one for that character.
  return sequence>0L&&!_manifest.pending.Any(p=>p.recipients.Any(r=>r.character==character&&(tier?!r.tierDone&&r.tierSequence>0L&&r.tierSequence<sequence:!r.pointDone&&r.pointSequence>0L&&r.pointSequence<sequence)));
 }
 /// <summary>
 /// The caller must echo the current generation and the exact sequence, so an acknowledgement from
 /// another checkpoint generation or for another sequence returns false.
 /// </summary>
 internal bool Acknowledge(RiftOutcome outcome,long character,bool tier,string generation,long sequence){
  if(_faulted||generation!=Generation)return false;
  var recipient=RecipientFor(outcome,character);
  if(recipient==null||sequence<=0L||sequence!=(tier?recipient.tierSequence:recipient.pointSequence))return false;
  // A redelivered acknowledgement of an already completed sequence succeeds without changing state.
  if(tier?recipient.tierDone:recipient.pointDone)return true;
  // Ordering is rechecked so an out-of-order acknowledgement cannot finish a higher sequence
  // first.
  if(!CanDeliver(outcome,character,tier))return false;
  if(tier){recipient.tierDone=true;outcome.TierConfirmed.Add(character);}
  else{recipient.pointDone=true;outcome.PointConfirmed.Add(character);}
  SaveCheckpoint();return true;
 }
 /// <summary>
 /// Considers only valid, confirmed operations in state "done" with floor 20. Schema 1 outcomes
 /// match on reward source, amount and opener; later schemas match the boss or clear source and a
 /// share with the same transaction, character, coins and epoch.
 /// </summary>
 internal bool ConfirmGold(Beyond.Core.CommerceOperation operation){
  if(_faulted||!operation.Valid||operation.state!="done"||!operation.confirmed||operation.floor!=20)return false;
  foreach(var item in _manifest.pending){
   var o=item.outcome;bool match=o.schema==1?operation.source=="rift:reward:"+o.run&&operation.amount==o.gold&&operation.character==o.opener.ToString(CultureInfo.InvariantCulture):
    operation.source==(o.schema is 3 or 4?"rift:boss:"+o.eventId:"rift:clear:"+o.run)&&o.shares.Any(s=>s.transaction==operation.id&&s.character.ToString(CultureInfo.InvariantCulture)==operation.character&&s.coins==operation.amount&&s.epoch==operation.epoch);
   // A repeat confirmation of gold already done still returns true, and only the first one saves.
   if(match&&operation.world==o.world&&operation.run==o.run&&operation.kind=="reward"){
    var recipient=item.recipients.Find(r=>r.character.ToString(CultureInfo.InvariantCulture)==operation.character);if(recipient==null)return false;
    if(!recipient.goldDone){recipient.goldDone=true;SaveCheckpoint();}
    return true;
   }
  }
  return false;
 }
 // An abandoned reward (its character's epoch changed before payment) counts as settled: the
 // matching recipient's gold is marked done without a payment, so the outcome can retire.
 internal bool ResolveAbandonedGold(Beyond.Core.CommerceOperation operation){
  // Matching uses only the share's transaction and character; it returns false when no pending
  // share matches.
  if(_faulted||operation==null)return false;
  foreach(var item in _manifest.pending){
   var share=item.outcome.shares.FirstOrDefault(s=>s.transaction==operation.id&&s.character.ToString(CultureInfo.InvariantCulture)==operation.character);
   if(share==null)continue;
   var recipient=item.recipients.Find(r=>r.character==share.character);if(recipient==null)return false;
   if(!recipient.goldDone){recipient.goldDone=true;SaveCheckpoint();}
   return true;
  }
  return false;
 }
 // Retirement is a bounded saga: the checkpoint first marks the outcome as retiring, the old
 // result-file deletion is synchronous and verified, and removal from the checkpoint only follows
 // durable proof that every recipient's credit is done.
 internal bool TryRetire(RiftOutcome outcome,Func<RiftOutcome,bool> completedSource){
  // Returns false without change unless loading has finished, completedSource accepts the outcome
  // and every recipient flag is done.
  var item=_manifest.pending.Find(p=>p.outcome.Key==outcome.Key);
  if(_faulted||!_loadComplete||item==null||!completedSource(outcome)||item.recipients.Any(r=>!r.goldDone||!r.pointDone||!r.tierDone))return false;
  // The retiring flag is saved before outside cleanup, so after an interruption the reloaded entry
  // is already known to be fully settled.
  if(!item.retiring){item.retiring=true;SaveCheckpoint();}
  // Runtime commerce cleanup must succeed first; a false result leaves the entry pending for a
  // later call.
  if((BeyondPlugin.Instance?.Runtime?.RetireCompletedRiftCommerce(outcome)??false)==false)return false;
  string file=Path.Combine(_directory,outcome.Key+".json");SafePath(file);SafePath(file+".tmp");SafePath(file+".bak");
  // A leftover .tmp or .bak beside the legacy file stops retirement with an exception, leaving the
  // files for manual recovery.
  if(File.Exists(file+".tmp")||File.Exists(file+".bak"))throw new InvalidDataException("Interrupted legacy Rift outcome retained.");
  if(File.Exists(file)){
   // Older evidence is protected until the source is complete, but it must never keep a record
   // file alive after the whole entitlement set commits.
   if((File.GetAttributes(file)&FileAttributes.ReparsePoint)!=0||File.ReadAllText(file)!=JsonConvert.SerializeObject(outcome,Formatting.None))throw new InvalidDataException("Legacy Rift outcome changed before completed retirement.");
   File.Delete(file);
  }
  // The counters in next are kept, so a retired sequence is never handed out again.
  _manifest.pending.Remove(item);_records.Remove(outcome.Key);_order.Remove(outcome);SaveCheckpoint();
  return true;
 }
 /// <summary>
 /// Writes compact JSON to a fresh .tmp (CreateNew fails if one exists) and flushes it to disk. It
 /// then swaps it in with File.Replace, keeping the previous file as .bak, or moves it into place
 /// on the first save. The readback must match byte for byte.
 /// </summary>
 private void SaveCheckpoint(){
  if(_faulted)throw new IOException("Rift pending checkpoint failed; original retained.");
  try{
   SafePath(_checkpoint);SafePath(_checkpoint+".tmp");SafePath(_checkpoint+".bak");
   byte[] bytes=System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(_manifest,Formatting.None));
   if(bytes.Length>33554432)throw new InvalidDataException("Rift pending checkpoint exceeds its bound.");
   using(var output=new FileStream(_checkpoint+".tmp",FileMode.CreateNew,FileAccess.Write,FileShare.None)){output.Write(bytes,0,bytes.Length);output.Flush(true);}
   if(File.Exists(_checkpoint))File.Replace(_checkpoint+".tmp",_checkpoint,_checkpoint+".bak");else File.Move(_checkpoint+".tmp",_checkpoint);
   if(!File.ReadAllBytes(_checkpoint).SequenceEqual(bytes))throw new IOException("Rift pending checkpoint readback differs.");
  }catch{_faulted=true;throw;}
 }
 /// <summary>
 /// Entitled people are the survivors, share characters and opener, excluding 0 and duplicates.
 /// </summary>
 private static IEnumerable<long> People(RiftOutcome outcome)=>outcome.survivors.Concat(outcome.shares.Select(s=>s.character)).Append(outcome.opener).Where(c=>c!=0L).Distinct();
 /// <summary>
 /// True only when the object's property names equal the given names under ordinal comparison;
 /// order does not matter, and extra or missing names fail.
 /// </summary>
 private static bool Fields(JObject value,params string[] names)=>value.Properties().Select(p=>p.Name).OrderBy(s=>s,StringComparer.Ordinal).SequenceEqual(names.OrderBy(s=>s,StringComparer.Ordinal));
 private static void SafePath(string path)=>StoragePathGuard.RejectLinks(path);
 /// <summary>
 /// A run id that parses as a Guid also finds the boss record whose event id derives from that run
 /// with ordinal 9, the lowest ordinal Valid accepts.
 /// </summary>
 internal bool TryGet(string run,out RiftOutcome outcome)=>_records.TryGetValue(run,out outcome)||(Guid.TryParseExact(run,"N",out _)&&_records.TryGetValue(RiftBossRewardIdentity.For(run,9L),out outcome));
 internal bool TryGetEvent(string eventId,out RiftOutcome outcome)=>_records.TryGetValue(eventId,out outcome);
 /// <summary>
 /// Round-robin in insertion order; the cursor wraps to 0 once past the end, including after
 /// removals shrink the list, and null is returned when empty.
 /// </summary>
 internal RiftOutcome Next(){if(_order.Count==0)return null;if(_cursor>=_order.Count)_cursor=0;return _order[_cursor++];}
 private static bool Valid(RiftOutcome r){
  // A positive shared-reward rule needs schema 2 to 4 and the runtime's readiness for it; a
  // positive balance rule needs schema 2 or 4, and for schema 2 or ordinal 9, gold equal to the
  // paid fee.
  if(!Beyond.Core.SharedClearRewards.ValidRevision(r.sharedRewardRule)||
    (r.sharedRewardRule>0&&(r.schema is not(>=2 and <=4)||BeyondPlugin.Instance?.Runtime?.SharedRewardSchemaReady(r.sharedRewardRule)!=true)))return false;
  if(!Beyond.Core.BalanceEconomyRules.ValidRevision(r.balanceRule)||
    (r.balanceRule>0&&(r.schema is not(2 or 4)||((r.schema==2||r.bossOrdinal==9L)&&r.gold!=r.paidFee))))return false;
  // Schema 4 needs a nonzero valid rule, checkpointPoint exactly when rewardTier is positive, and
  // any sourceTier equal to rewardTier and qualifying for the ordinal; other schemas keep rule and
  // tier at 0.
  if(!Beyond.Core.RiftPointGrantRules.ValidRewardRule(r.rewardRule,r.rewardTier)||
    ((r.schema==4?!Beyond.Core.RiftPointGrantRules.ValidRewardRule(r.rewardRule,r.rewardTier)||r.rewardRule==0:r.rewardRule!=0||r.rewardTier!=0)||
     (r.schema==4&&(r.checkpointPoint!=(r.rewardTier>0)||(r.sourceTier!=0&&(r.sourceTier!=r.rewardTier||!RiftTierUnlockRules.Qualifies(r.bossOrdinal,r.sourceTier)))))))return false;
  // checkpointPoint and a nonzero sourceTier are allowed only on boss schemas 3 and 4, and the
  // tier must also be accepted as a frozen grant for the ordinal.
  if(r.checkpointPoint&&r.schema is not(3 or 4))return false;
  if(r.sourceTier!=0&&(r.schema is not(3 or 4)||!RiftTierUnlockRules.AcceptsFrozenGrant(r.bossOrdinal,r.sourceTier)))return false;
  // Tier survivors are at most 16, distinct, a subset of survivors, and empty when sourceTier is
  // 0.
  if(r.tierSurvivors==null||r.tierSurvivors.Length>16||(r.sourceTier==0&&r.tierSurvivors.Length!=0)||r.tierSurvivors.Distinct().Count()!=r.tierSurvivors.Length||r.tierSurvivors.Any(c=>!r.survivors.Contains(c)))return false;
  // Common bounds: schema 1 to 4, this world, a 32-digit hex run, a 64-character hash, gold 0 to
  // 1000000 and 1 to 16 survivors, which the loop then requires to be nonzero and distinct.
  if(r.schema is not(1 or 2 or 3 or 4)||r.world!=ZNet.instance.GetWorldUID()||!Guid.TryParseExact(r.run,"N",out _)||r.hash==null||r.hash.Length!=64||r.gold<0||r.gold>1000000||r.survivors==null||r.survivors.Length<1||r.survivors.Length>16)return false;
  var seen=new HashSet<long>();
  foreach(long id in r.survivors){if(id==0L||!seen.Add(id))return false;}
  // Schema 1 ends here: its opener is 0 or a survivor, and it has no shares to check.
  if(r.schema==1)return r.opener==0L||seen.Contains(r.opener);
  if(r.schema is 3 or 4){
   // Ordinals must be at least 9 and end in 9 (9, 19, 29 …) within the bound; the event id must be
   // the one derived from run and ordinal, and only ordinal 9 may carry a paid fee.
   if(r.bossOrdinal<9L||
     r.bossOrdinal>2305843009213693950L||
     r.bossOrdinal%10L!=9L||
     r.eventId!=RiftBossRewardIdentity.For(r.run,r.bossOrdinal)||
     r.bossEncounterHash==null||
     r.bossEncounterHash.Length!=64||
     (r.bossOrdinal>9L&&r.paidFee!=0))
    return false;
  }
  // Schemas 2 to 4 need a nonzero opener, a fee of 0 to 1000000, a Guid entry transaction and at
  // most 17 shares.
  if(r.opener==0L||r.paidFee<0||r.paidFee>1000000||!Guid.TryParseExact(r.entryTransaction,"N",out _)||r.shares==null||r.shares.Length>17)return false;
  var survivorTokens=r.survivors.Select(c=>c.ToString(CultureInfo.InvariantCulture));
  // The plan is recomputed from gold, fee, opener and survivors, using the shared-reward rule if
  // set, else the base clear plan or, with a balance rule, the balance checkpoint plan.
  var expected=r.sharedRewardRule>0?Beyond.Core.SharedClearRewards.Create(r.gold,r.paidFee,r.opener.ToString(CultureInfo.InvariantCulture),survivorTokens,r.sharedRewardRule):
   r.balanceRule==0?Beyond.Core.ClearRewardPlan.Create(r.gold,r.paidFee,r.opener.ToString(CultureInfo.InvariantCulture),survivorTokens):
   Beyond.Core.BalanceEconomyRules.Checkpoint(r.gold,r.paidFee,r.opener.ToString(CultureInfo.InvariantCulture),survivorTokens);
  if(r.shares.Length!=expected.Shares.Count)return false;
  // Once any share carries an epoch, every share's epoch must be an exact identifier.
  bool immutableShares=r.shares.Any(share=>share!=null&&!string.IsNullOrEmpty(share.epoch));
  // Shares are compared by position with the plan, including a transaction id derived from Key and
  // character; a null epoch is always rejected.
  for(int i=0;i<r.shares.Length;i++){
   var actual=r.shares[i];var plan=expected.Shares[i];
   if(actual==null||actual.epoch==null||(immutableShares&&!Guid.TryParseExact(actual.epoch,"N",out _))||actual.character.ToString(CultureInfo.InvariantCulture)!=plan.Character||actual.coins!=plan.Coins||actual.feeReturn!=plan.FeeReturn||actual.survivorShare!=plan.SurvivorShare||actual.transaction!=Beyond.Core.ClearRewardPlan.TransactionId(r.Key,plan.Character))return false;
  }
  return true;
 }
 /// <summary>
 /// Releases the directory enumerator, after which TickLoad cannot continue.
 /// </summary>
 public void Dispose()=>_files.Dispose();
 }
}
