/*
 * Loads, checks and saves one world's JSON journal of recoveries, completions, commerce, bank,
 * trader and reward evidence. The constructor reads state.json, or migrates a legacy world file,
 * and validates every evidence collection. On any inconsistency it throws InvalidDataException
 * before writing anything. Save works out a target schema from the evidence present and
 * revalidates against it. It then snapshots a backup family for each schema threshold crossed,
 * writes a .tmp file and swaps it into place. The Require*Schema methods raise the schema through
 * a durable Save, and the public mutators change Data and then call Save.
 */
using Beyond.Core;
using Beyond.Plugin.Integration;
using Beyond.Plugin.World;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
namespace Beyond.Plugin.Runtime {
  internal sealed class TrialJournal {
    /// <summary>
    /// _preserveLegacy and _preserveBankMigration request a one-time copy of the file as loaded
    /// before it is first overwritten. _bossRewardSchemaCheckpointed becomes true once a schema of
    /// 3 or more is known to be on disk.
    /// </summary>
    private readonly string _path; private readonly long _worldId; private bool _preserveLegacy; private bool _preserveBankMigration; private bool _bossRewardSchemaCheckpointed; public WorldRecord Data {get;} public bool ExistingOnLoad {get;}
    /// <summary>
    /// Holds the schema last read from or committed to disk. Save never targets a lower value, so
    /// Data.schema can be raised temporarily without lowering what is persisted.
    /// </summary>
    private int _minimumSchema=1;
    internal bool SharedRewardSchemaReady(int rule)=>_minimumSchema>=SharedClearRewards.RequiredJournalSchema(rule);
    public TrialJournal(long world) {
      _worldId=world; string dir=BeyondDataPaths.World(world); _path=Path.Combine(dir,"state.json");
      // Every path in the file family is validated before any directory is created or any file is
      // read.
      foreach(string s in new[]{"",".bak",".tmp",".legacy.bak",".pre-bank.bak"}) RecoveryFilePaths.Validate(_path+s);
      Directory.CreateDirectory(dir); string legacy=BeyondDataPaths.LegacyWorld(world);
      string evidence=Path.Combine(dir,"legacy","world.json.original");
      // Migration happens only when the new primary is absent and a legacy file exists.
      bool migrated=!File.Exists(_path)&&File.Exists(legacy);
      // When both files exist, the legacy file must already have a preserved evidence copy.
      // Without it, the code cannot tell which file is authoritative, so it aborts.
      if(File.Exists(_path)&&File.Exists(legacy)) {
        if(!File.Exists(evidence)) throw new InvalidDataException("Both new and legacy Beyond world files exist without migration evidence; originals retained.");
        BeyondDataPaths.PreserveSource(legacy,evidence);
      }
      // ExistingOnLoad is false only when neither source file existed and an empty record is
      // created.
      string source=migrated?legacy:_path; ExistingOnLoad=File.Exists(source);
      if(File.Exists(source)) {
        string raw=File.ReadAllText(source); var root=Newtonsoft.Json.Linq.JObject.Parse(raw);
        // The rule's JSON token type is checked on the raw document, so the deserializer never
        // gets a chance to convert a non-integer value.
        if(root["clearRewards"] is Newtonsoft.Json.Linq.JArray rewardRows && rewardRows.OfType<Newtonsoft.Json.Linq.JObject>().Any(static row=>row["sharedRewardRule"]!=null && row["sharedRewardRule"].Type!=Newtonsoft.Json.Linq.JTokenType.Integer)) throw new InvalidDataException("Invalid typed cooperative reward rule; original retained.");
        Data=JsonConvert.DeserializeObject<WorldRecord>(raw,Json);
        // A missing key means the file predates those collections. The flag makes the first Save
        // copy the old file aside.
        _preserveLegacy=root["completions"]==null||root["recoveries"]==null||root["keyOpenings"]==null;
        _preserveBankMigration=root["bankAccounts"]==null||root["bankTransfers"]==null;
        // Setting legacyProgressImport lets ImportLegacyLocalProgress run once for each character.
        if(root["completions"]==null&&Data!=null) Data.legacyProgressImport=true;
      } else {
        // Starting from an empty record while .bak or .tmp files remain could let a later Save
        // write over them, so the constructor stops instead.
        if(File.Exists(_path+".bak")||File.Exists(_path+".tmp")||File.Exists(legacy+".bak")||File.Exists(legacy+".tmp")) throw new InvalidDataException("Beyond world primary is missing but recovery files exist; originals retained. Manual recovery required.");
        Data=new WorldRecord();
      }
      // An explicit JSON null leaves a collection null, and the file is then rejected.
      if(Data==null||!PrivateAnvilPurchasePolicy.AcceptsJournal(Data.schema,false)||Data.recoveries==null||Data.completions==null||Data.keyOpenings==null||Data.legacyProgressChecked==null||Data.bankAccounts==null||Data.bankTransfers==null||Data.characterBankAccounts==null||Data.characterBankTransfers==null) throw new InvalidDataException("Beyond recovery journal is invalid; do not overwrite it.");
      // A loaded schema of 3 or more counts as the boss reward checkpoint already being on disk.
      _minimumSchema=Data.schema; _bossRewardSchemaCheckpointed=Data.schema>=3;
      // Each ledger is constructed and discarded, so only what its constructor checks or throws
      // matters here.
      new BankLedger(Data.bankAccounts,Data.bankTransfers);
      new BankLedger(Data.characterBankAccounts,Data.characterBankTransfers);
      // Commerce ids must be unique. For example, two operations with id "x" give a distinct count
      // of 1 against a list count of 2, which throws.
      if(Data.commerce==null||Data.commerce.Any(static o=>o==null||!o.Valid)||Data.commerce.Select(static o=>o.id).Distinct().Count()!=Data.commerce.Count) throw new InvalidDataException("Invalid Beyond commerce evidence; originals retained.");
      ValidatePrivateAnvilPurchaseEvidence();
      ValidatePrivateRunicChestPurchaseEvidence();
      ValidateClearRewards();
      // A schema-1 file cannot legitimately hold clear rewards or shared-clear recoveries.
      if(Data.schema==1&&(Data.clearRewards.Count>0||Data.recoveries.Any(static r=>r!=null&&r.sharedClear))) throw new InvalidDataException("Shared reward evidence requires journal schema2; original retained without legacy replay.");
      // The highest floor must lie in -1..20. The epoch must be empty or a 32-digit hex Guid in
      // "N" format.
      if(Data.completions.Any(c=>c==null||string.IsNullOrEmpty(c.character)||c.highest<-1||c.highest>20||c.epoch==null||(c.epoch.Length>0&&!Guid.TryParseExact(c.epoch,"N",out _)))) throw new InvalidDataException("Invalid Beyond completion evidence; original retained.");
      ValidateHubEvidence();ValidateTraderAdmissions();ValidateNativeBossTraderEvidence();
      ValidateEarlyRiftTraderEvidence();
      ValidateTrophyShopEvidence(Data.schema);
      // The legacy source is copied to the evidence path before state.json is first written. On
      // the next load, the both-files check at the top therefore finds its evidence.
      if(migrated){ BeyondDataPaths.PreserveSource(legacy,evidence); Save(false); }
      BeyondDataPaths.ArchiveFamily(legacy,Path.Combine(dir,"legacy"));
    }
    public void Save(bool durable=false) {
      // Example: with _minimumSchema 3, Data.schema 3 and one trader admission, the floor is 4, so
      // the target is 4. With no admissions and no clear rewards, the floor is 1.
      int target=Math.Max(_minimumSchema,Math.Max(Data.schema,Data.traderAdmissions.Count>0?4:Data.clearRewards.Count>0?2:1));
      if(target<11&&HasTrophyShopEvidence()) target=11;
      // Each shared reward rule can demand its own schema. The loop is skipped once the target
      // already reaches 13.
      if(target<13) foreach(ClearRewardRecord row in Data.clearRewards) if(row!=null&&row.sharedRewardRule>0) target=Math.Max(target,SharedClearRewards.RequiredJournalSchema(row.sharedRewardRule));
      ValidatePrivateAnvilPurchaseEvidence();
      ValidatePrivateRunicChestPurchaseEvidence();
      // These checks use the new target rather than Data.schema, so evidence that is allowed only
      // at the raised schema passes.
      ValidateNativeBossTraderEvidence(target);
      ValidateEarlyRiftTraderEvidence(target);
      ValidateTrophyShopEvidence(target);
      // An upgrade forces a write-through save. It also allows recovery in the catch block below.
      bool upgrade=target>_minimumSchema; string pending=_path+".tmp";
      // Schema is applied only to the serialized candidate, not to the committed object.
      string serialized=JsonConvert.SerializeObject(Data,Formatting.Indented,Json);
      // The document is parsed back into a JObject so the schema field can be set without touching
      // Data.
      var document=Newtonsoft.Json.Linq.JObject.Parse(serialized); document["schema"]=target;
      serialized=document.ToString(Formatting.Indented);
      // Each collection must come back as an array of the same length as the in-memory list. Any
      // loss during serialization then aborts before a file is touched.
      if(document["recoveries"] is not Newtonsoft.Json.Linq.JArray recoveries || recoveries.Count!=Data.recoveries.Count || document["hubTransfers"] is not Newtonsoft.Json.Linq.JArray hubs || hubs.Count!=Data.hubTransfers.Count || document["traderAdmissions"] is not Newtonsoft.Json.Linq.JArray traders || traders.Count!=Data.traderAdmissions.Count || document["commerce"] is not Newtonsoft.Json.Linq.JArray commerce || commerce.Count!=Data.commerce.Count || document["clearRewards"] is not Newtonsoft.Json.Linq.JArray rewards || rewards.Count!=Data.clearRewards.Count || document["completions"] is not Newtonsoft.Json.Linq.JArray completions || completions.Count!=Data.completions.Count || document["keyOpenings"] is not Newtonsoft.Json.Linq.JArray openings || openings.Count!=Data.keyOpenings.Count || document["bankAccounts"] is not Newtonsoft.Json.Linq.JArray accounts || accounts.Count!=Data.bankAccounts.Count || document["bankTransfers"] is not Newtonsoft.Json.Linq.JArray bankTransfers || bankTransfers.Count!=Data.bankTransfers.Count || document["characterBankAccounts"] is not Newtonsoft.Json.Linq.JArray characterAccounts || characterAccounts.Count!=Data.characterBankAccounts.Count || document["characterBankTransfers"] is not Newtonsoft.Json.Linq.JArray characterTransfers || characterTransfers.Count!=Data.characterBankTransfers.Count) throw new InvalidDataException("Beyond journal serialization lost state; original file retained.");
      // A backup family is snapshotted for each listed threshold between the on-disk schema and
      // the target. Example: going from 3 to 11 preserves the families for 4, 5, 6, 7, 8, 10 and
      // 11.
      if(_minimumSchema<2&&target>=2) PreservePreSharedRewardFamily();
      if(_minimumSchema<3&&target>=3) PreservePreContinuousRewardFamily(); if(_minimumSchema<4&&target>=4) PreserveSchemaUpgradeFamily("pre-direct-trader-backup","pre-direct-trader"); if(_minimumSchema<5&&target>=5) PreserveSchemaUpgradeFamily("pre-native-boss-trader-backup","pre-native-boss-trader");
      if(_minimumSchema<6&&target>=6) PreserveSchemaUpgradeFamily("pre-private-anvil-backup","pre-private-anvil"); if(_minimumSchema<7&&target>=7) PreserveSchemaUpgradeFamily("pre-performance-backup","pre-performance");
      if(_minimumSchema<8&&target>=8) PreserveSchemaUpgradeFamily("pre-early-rift-backup","pre-early-rift");
      if(_minimumSchema<10&&target>=10) PreserveSchemaUpgradeFamily("pre-balance-backup","pre-balance");
      if(_minimumSchema<11&&target>=11) PreserveSchemaUpgradeFamily("pre-trophy-shop-backup","pre-trophy-shop");
      if(_minimumSchema<12&&target>=12) PreserveSchemaUpgradeFamily("pre-cooperative-reward-backup","pre-cooperative-reward");
      if(_minimumSchema<13&&target>=13) PreserveSchemaUpgradeFamily("pre-equal-profit-backup","pre-equal-profit");
      if(_minimumSchema<14&&target>=14) PreserveSchemaUpgradeFamily("pre-personal-runic-chest-backup","pre-personal-runic-chest");
      // An existing backup is never overwritten. Clearing the flag makes later saves skip this
      // step.
      if(_preserveLegacy && File.Exists(_path)){ string backup=_path+".legacy.bak"; if(!File.Exists(backup)) File.Copy(_path,backup); _preserveLegacy=false; }
      if(_preserveBankMigration && File.Exists(_path)){ string backup=_path+".pre-bank.bak"; if(!File.Exists(backup)) File.Copy(_path,backup); _preserveBankMigration=false; }
      try {
        // A .tmp left by an interrupted write is preserved by content hash before FileMode.Create
        // truncates it.
        if(File.Exists(pending)) PreservePendingWrite(pending);
        // Write-through plus Flush(true) is used for durable saves, for upgrades, and for the
        // first save at schema 3 when that checkpoint is not yet on disk.
        if(durable||upgrade||(target==3&&!_bossRewardSchemaCheckpointed)){
          using var file=new FileStream(pending,FileMode.Create,FileAccess.Write,FileShare.Read,4096,FileOptions.WriteThrough);
          byte[] data=System.Text.Encoding.UTF8.GetBytes(serialized); file.Write(data,0,data.Length); file.Flush(true);
        } else File.WriteAllText(pending,serialized);
        // File.Replace keeps the previous primary as .bak. A first save has nothing to replace and
        // simply moves the file.
        if(File.Exists(_path)) File.Replace(pending,_path,_path+".bak"); else File.Move(pending,_path);
        // In-memory schema state is advanced only after the new file is in place.
        Data.schema=target; _minimumSchema=target; if(target>=3) _bossRewardSchemaCheckpointed=true;
      } catch(Exception) {
        // After a failed upgrade, the primary is re-read. If it already shows the target, or
        // cannot be parsed and is therefore treated as committed, the target is adopted.
        if(upgrade&&File.Exists(_path)){
          bool committed;
          try{ committed=Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(_path)).Value<int>("schema")>=target; }catch{ committed=true; }
          if(committed) Data.schema=_minimumSchema=target;
        }
        throw;
      }
    }
    /// <summary>
    /// When the checkpoint is already on disk, Data.schema is reset to the on-disk value. Otherwise
    /// it is raised to 3 and saved durably, and on failure it is restored unless the commit landed.
    /// </summary>
    internal void RequireRiftBossRewardSchema(){ if(_bossRewardSchemaCheckpointed&&_minimumSchema>=3)Data.schema=_minimumSchema; else{ int old=Data.schema; Data.schema=3; try{ Save(true); }catch{ if(_minimumSchema<3)Data.schema=old; throw; } } }
    internal void RequirePerformanceSchema(){ if(_minimumSchema>=7)Data.schema=_minimumSchema; else{ Data.schema=7; Save(true); } }
    /// <summary>
    /// Example: if SharedClearRewards.RequiredJournalSchema(rule) is 12 and the disk holds 11,
    /// Data.schema becomes 12 and a durable Save runs.
    /// </summary>
    internal void RequireSharedRewardSchema(int rule){ if(SharedRewardSchemaReady(rule))Data.schema=_minimumSchema; else{ Data.schema=SharedClearRewards.RequiredJournalSchema(rule); Save(true); } }
    internal void RequireBalanceSchema(){ if(_minimumSchema>=10)Data.schema=_minimumSchema; else{ Data.schema=10; Save(true); } }
    internal void RequireTraderVisitSchema(){ if(_minimumSchema>=4)Data.schema=_minimumSchema; else{ int old=Data.schema; Data.schema=4; try{ Save(true); }catch{ if(_minimumSchema<4)Data.schema=old; throw; } } }
    internal void RequireNativeBossTraderSchema(){ if(_minimumSchema>=5)Data.schema=_minimumSchema; else{ int old=Data.schema; Data.schema=5; try{ Save(true); }catch{ if(_minimumSchema<5)Data.schema=old; throw; } } }
    internal void RequireEarlyRiftTraderSchema(){ if(_minimumSchema>=8)Data.schema=_minimumSchema; else{ int old=Data.schema; Data.schema=8; try{ Save(true); }catch{ if(_minimumSchema<8)Data.schema=old; throw; } } }
    internal void RequirePrivateRunicChestPurchaseSchema(){ if(_minimumSchema>=14)Data.schema=_minimumSchema; else{ Data.schema=14; Save(true); } }
    /// <summary>
    /// The policy decides from the schema and whether any candidate exists. Every candidate must
    /// also be a direct purchase.
    /// </summary>
    private void ValidatePrivateRunicChestPurchaseEvidence() { if(Data.commerce==null||!PrivateRunicChestPurchasePolicy.AcceptsJournal(Data.schema,Data.commerce.Any(PrivateRunicChestPurchasePolicy.IsCandidate))||Data.commerce.Any(static o=>PrivateRunicChestPurchasePolicy.IsCandidate(o)&&!PrivateRunicChestPurchasePolicy.IsDirect(o))) throw new InvalidDataException("Personal rune chest purchases require journal schema14; originals retained without bag delivery."); }
    internal void RequirePrivateAnvilPurchaseSchema(){ if(_minimumSchema>=6)Data.schema=_minimumSchema; else{ Data.schema=6; Save(true); } }
    private void ValidatePrivateAnvilPurchaseEvidence() { if(Data.commerce==null||!PrivateAnvilPurchasePolicy.AcceptsJournal(Data.schema,Data.commerce.Any(PrivateAnvilPurchasePolicy.IsCandidate))||Data.commerce.Any(static o=>PrivateAnvilPurchasePolicy.IsCandidate(o)&&!PrivateAnvilPurchasePolicy.IsDirect(o))) throw new InvalidDataException("Private anvil purchase evidence requires journal schema6; originals retained without bag delivery."); }

    /// <summary>
    /// Collects price snapshots from recoveries, hub transfers and each transfer's source recovery,
    /// skipping nulls.
    /// </summary>
    private void ValidateNativeBossTraderEvidence(int? targetSchema=null) {
      var prices=Data.recoveries.Select(r=>r==null?null:r.hubPrices).Concat(Data.hubTransfers.SelectMany(t=>new[]{t==null?null:t.prices,t==null?null:t.source?.hubPrices})).Where(static p=>p!=null).ToArray();
      // validBoss is true when at least one snapshot fails ValidBoss, and that alone leads to the
      // throw.
      bool validBoss=prices.Any(static p=>!p.ValidBoss);
      // The policy receives the schema, whether any snapshot carries boss prices, and whether any
      // purchase is for a native boss trader prefab.
      if(!validBoss&&NativeBossTraderJournalPolicy.Accepts(targetSchema??Data.schema,prices.Any(static p=>p.bossPrices.Length!=0),Data.commerce.Any(static o=>o.kind=="purchase"&&NativeBossTrader.IsPrefab(o.product))))return;
      throw new InvalidDataException("Native boss trader evidence requires a supported schema5 quote/authorization; originals retained without overwrite.");
    }
    /// <summary>
    /// Example: an EarlyStock quote at schema 7 throws, and balanceStockRevision 1 needs schema 10.
    /// Revisions outside 0..1 are always rejected.
    /// </summary>
    private void ValidateEarlyRiftTraderEvidence(int? targetSchema=null) {int schema=targetSchema??Data.schema; if(Data.recoveries.Select(r=>r==null?null:r.hubPrices).Concat(Data.hubTransfers.SelectMany(t=>new[]{t==null?null:t.prices,t==null?null:t.source?.hubPrices})).Where(p=>p!=null).Any(p=>!p.ValidStockLimit||p.balanceStockRevision<0||p.balanceStockRevision>1||(p.EarlyStock&&schema<8)||(p.balanceStockRevision>0&&schema<10)))throw new InvalidDataException("Stock quotes require their matching supported journal revision; exact originals retained without unrestricted stock.");}
    private IEnumerable<ShopPrices> TrophyShopQuotes()=>Data.recoveries.Select(r=>r==null?null:r.hubPrices).Concat(Data.hubTransfers.SelectMany(t=>new[]{t==null?null:t.prices,t==null?null:t.source?.hubPrices})).Where(p=>p!=null).Select(p=>p);
    /// <summary>
    /// Trophy evidence is either a quote with trophy prices or a purchase whose product is a trophy
    /// prefab.
    /// </summary>
    private bool HasTrophyShopEvidence()=>TrophyShopQuotes().Any(p=>p.trophyPrices!=null&&p.trophyPrices.Length!=0)||Data.commerce.Any(o=>o.kind=="purchase"&&TrophyProducts.Contains(o.product));
    private void ValidateTrophyShopEvidence(int schema){if(TrophyShopQuotes().Any(p=>!p.ValidTrophies)||(schema<11&&HasTrophyShopEvidence()))throw new InvalidDataException("Trophy shop evidence requires a supported schema11 quote/authorization; originals retained without overwrite.");}
    private void PreservePendingWrite(string pending){
      // The cap is 64 MiB (67108864 bytes). A larger leftover is kept in place and the save is
      // refused.
      if(new FileInfo(pending).Length>64L*1024*1024) throw new InvalidDataException("Oversized pending journal retained without overwrite.");
      // The copy is named by the lowercase hex SHA-256 of its contents, so identical leftovers
      // share one evidence file.
      string hash=JournalHash(pending); string evidence=Path.Combine(Path.GetDirectoryName(_path),"journal-write-evidence"); string copy=Path.Combine(evidence,hash+".tmp");
      RecoveryFilePaths.Validate(copy); Directory.CreateDirectory(evidence);
      if(!File.Exists(copy)){ using var source=new FileStream(pending,FileMode.Open,FileAccess.Read,FileShare.Read); using var target=new FileStream(copy,FileMode.CreateNew,FileAccess.Write,FileShare.Read,4096,FileOptions.WriteThrough); source.CopyTo(target); target.Flush(true); }
      // If a file of that name already existed with different content, the re-hash exposes the
      // mismatch.
      if(JournalHash(copy)!=hash) throw new InvalidDataException("Pending journal evidence conflicts; original retained.");
    }
    /// <summary>
    /// Produces 64 lowercase hex characters from the file's SHA-256 digest.
    /// </summary>
    private static string JournalHash(string file){using var s=File.OpenRead(file);using var sha=System.Security.Cryptography.SHA256.Create();return BitConverter.ToString(sha.ComputeHash(s)).Replace("-","").ToLowerInvariant();}
    private void PreservePreSharedRewardFamily(){PreserveSchemaUpgradeFamily("pre-shared-reward-backup","pre-shared-reward");}
    private void PreservePreContinuousRewardFamily()=>PreserveSchemaUpgradeFamily("pre-continuous-reward-backup","pre-continuous-reward");
    private void PreserveSchemaUpgradeFamily(string directory,string label)=>SchemaUpgradeBackups.Preserve(_path,directory,label);
    private void ValidateTraderAdmissions() {
      // Admissions may number at most 4096 and may exist only at schema 4 or above. Each needs an
      // outdoor origin, and run and payment must each be unique under ordinal comparison.
      if(Data.traderAdmissions==null||Data.traderAdmissions.Count>4096||(Data.schema<4&&Data.traderAdmissions.Count>0)||Data.traderAdmissions.Any(static a=>a==null||!a.Valid||!SharedTraderHubSpace.Outdoor(new Vector3(a.originX,a.originY,a.originZ)))||Data.traderAdmissions.Select(static a=>a.run).Distinct(StringComparer.Ordinal).Count()!=Data.traderAdmissions.Count||Data.traderAdmissions.Select(static a=>a.payment).Distinct(StringComparer.Ordinal).Count()!=Data.traderAdmissions.Count)throw new InvalidDataException("Invalid direct trader admission evidence; originals retained.");
      foreach(TraderVisitAdmission a in Data.traderAdmissions){
        // A payment operation, if present, must match the admission field by field. Admissions in
        // the "issued" or "arrived" state require a payment whose state is "done".
        CommerceOperation payment=Data.commerce.Find(o=>o.id==a.payment); if((payment!=null&&(payment.kind!="entry"||payment.world!=_worldId||payment.character!=a.character||payment.run!=a.run||payment.floor!=a.floor||payment.amount!=a.amount||payment.source!=a.EntrySource))||((a.state=="issued"||a.state=="arrived")&&payment?.state!="done"))throw new InvalidDataException("Direct trader payment differs from its admission; originals retained.");
        CommerceOperation refund=Data.commerce.Find(o=>o.source==a.RefundSource&&o.character==a.character);
        // At most one refund may exist per refund source and character. It is allowed only for a
        // cancelled admission with a done payment, and amount, bankPart and carriedPart must equal
        // the payment's.
        if(Data.commerce.Count(o=>o.source==a.RefundSource&&o.character==a.character)>1||(refund!=null&&!(a.state=="cancelled"&&payment?.state=="done"&&refund.kind=="refund"&&refund.run==a.run&&refund.floor==a.floor&&refund.world==_worldId&&refund.amount==payment.amount&&refund.bankPart==payment.bankPart&&refund.carriedPart==payment.carriedPart)))throw new InvalidDataException("Direct trader refund differs from its original funding; originals retained.");
      }
      // An empty hubPayment means no direct trader payment. Null is treated as missing evidence.
      if(Data.recoveries.Any(static r=>r.hubPayment==null))throw new InvalidDataException("Missing direct trader payment evidence; originals retained.");
      // A paid recovery must be a shared-hub rift return that matches an admission. The origins
      // must lie within 0.01 units, since the squared distance is below .0001.
      foreach(RecoveryRecord r in Data.recoveries.Where(static r=>r.hubPayment.Length>0))if(!r.sharedHub||!r.hubRift||!Data.traderAdmissions.Any(a=>a.payment==r.hubPayment&&a.run==r.run&&a.token==r.hubToken&&a.character==r.character&&(new Vector3(a.originX,a.originY,a.originZ)-r.origin).sqrMagnitude<.0001f))throw new InvalidDataException("Direct trader return evidence differs from its admission; originals retained.");
    }
    private void ValidateHubEvidence() {
      // Each transfer must be reserved, entered or cancelled, on floor 0..20, with a source
      // recovery that agrees on run, character, token and origin. Keys of the form
      // "character:destinationRun" must be unique.
      if(Data.hubTransfers==null||Data.hubTransfers.Count>4096||Data.recoveries.Any(static r=>r!=null&&r.sharedHub&&!Valid(r))||Data.hubTransfers.Any(static t=>t==null||string.IsNullOrEmpty(t.character)||!SharedTraderHubSpace.ValidRun(t.sourceRun)||!SharedTraderHubSpace.ValidRun(t.sourceToken)||!SharedTraderHubSpace.ValidRun(t.destinationRun)||!(t.state=="reserved"||t.state=="entered"||t.state=="cancelled")||!ValidOrigin(t.origin)||t.floor<0||t.floor>20||!ValidPrices(t.prices)||t.source==null||!Valid(t.source)||t.source.run!=t.sourceRun||t.source.character!=t.character||t.source.hubToken!=t.sourceToken||(t.source.origin-t.origin).sqrMagnitude>.0001f)||Data.hubTransfers.Select(static t=>t.character+":"+t.destinationRun).Distinct(StringComparer.Ordinal).Count()!=Data.hubTransfers.Count)throw new InvalidDataException("Invalid shared refuge or chained-visit evidence; originals retained without overwrite.");
    }
    private void ValidateClearRewards(int? targetSchema=null) {
      int schema=targetSchema??Data.schema;
      // Run ids must be unique. A balance rule needs schema 10, and a shared reward rule needs the
      // schema its rule requires.
      if(Data.clearRewards==null||Data.clearRewards.Any(r=>r==null||!r.Valid||(r.balanceRule>0&&schema<10)||(r.sharedRewardRule>0&&schema<SharedClearRewards.RequiredJournalSchema(r.sharedRewardRule)))||Data.clearRewards.Select(static r=>r.run).Distinct(StringComparer.Ordinal).Count()!=Data.clearRewards.Count)throw new InvalidDataException("Invalid shared clear entitlements; originals retained without redistribution.");
      // The constructor has already proved commerce ids unique before this method runs, so
      // ToDictionary cannot hit a duplicate key here.
      var byId=Data.commerce.ToDictionary(static o=>o.id,StringComparer.Ordinal);
      foreach(ClearRewardRecord r in Data.clearRewards){
        // Example: a fee of 100 needs a done, self-sourced entry with amount 100 and bankPart plus
        // carriedPart equal to 100, such as 60 plus 40.
        if(r.floor>0 && (!byId.TryGetValue(r.payment,out CommerceOperation entry)||entry.kind!="entry"||entry.state!="done"||entry.character!=r.payer||entry.floor!=r.floor||entry.source!=entry.id||entry.amount!=r.fee||entry.bankPart+entry.carriedPart!=r.fee))throw new InvalidDataException("Shared clear entry evidence is missing or ambiguous; originals retained.");
        // Only recipients with positive coins need a matching reward operation sourced "clear:"
        // plus the run.
        foreach(ClearRewardRecipient credit in r.recipients.Where(static x=>x.Coins>0))
          if(!byId.TryGetValue(credit.transaction,out CommerceOperation reward)||reward.kind!="reward"||reward.character!=credit.character||reward.run!=r.run||reward.floor!=r.floor||reward.source!="clear:"+r.run||reward.amount!=credit.Coins)throw new InvalidDataException("Shared clear credit differs from its immutable entitlement; originals retained.");
      }
    }
    public RecoveryRecord Find(string character)=>Data.recoveries.Find(r=>r.character==character);
    /// <summary>
    /// Returns -1 when the character has no completion record.
    /// </summary>
    public int Best(string character)=>Data.completions.Find(r=>r.character==character)?.highest??-1;
    /// <summary>
    /// The character is marked as checked first, so wiped progress cannot be re-imported from
    /// legacy local data.
    /// </summary>
    public void ResetProgress(string character){MarkLegacyChecked(character);Data.completions.RemoveAll(r=>r.character==character);Save(false);}
    private void MarkLegacyChecked(string character){ if(Data.legacyProgressImport&&!Data.legacyProgressChecked.Contains(character))Data.legacyProgressChecked.Add(character);}
    /// <summary>
    /// Runs at most once per character. An import that is not higher than the current best still
    /// saves, so the checked marker persists.
    /// </summary>
    public bool ImportLegacyLocalProgress(string character,int? highest){
      if(!Data.legacyProgressImport||Data.legacyProgressChecked.Contains(character))return false; MarkLegacyChecked(character);
      bool imported=highest!=null&&highest>Best(character); if(imported)Complete(character,highest.Value,null); else Save(false); return imported;
    }
    /// <summary>
    /// A new, different epoch resets highest to -1 before FloorProgression records the floor.
    /// </summary>
    public void Complete(string character,int floor,string epoch=null){ MarkLegacyChecked(character); CompletionRecord record=Data.completions.Find(r=>r.character==character); if(record==null){ record=new CompletionRecord{character=character}; Data.completions.Add(record); } if(epoch!=null&&record.epoch!=epoch){ record.epoch=epoch; record.highest=-1; } record.highest=FloorProgression.RecordCompletion(record.highest,floor); Save(false); }
    /// <summary>
    /// Keeps at most one recovery per character by removing older entries before adding the new
    /// one.
    /// </summary>
    public void Track(string character,string run,Vector3 origin,int slot,int floor,string epoch){Data.recoveries.RemoveAll(r=>r.character==character);Data.recoveries.Add(new RecoveryRecord{character=character,run=run,origin=origin,slot=slot,floor=floor,epoch=epoch});Save(false);}
    /// <summary>
    /// Saves only when something was actually removed.
    /// </summary>
    public void Returned(string character){if(Data.recoveries.RemoveAll(r=>r.character==character)>0)Save(false);}
    /// <summary>
    /// Type names are off and metadata properties are ignored. Replace builds fresh objects instead
    /// of merging into defaults, nesting is capped at 64, and vectors go through
    /// JournalVectorConverter.
    /// </summary>
    private static readonly JsonSerializerSettings Json=new(){TypeNameHandling=TypeNameHandling.None,MetadataPropertyHandling=MetadataPropertyHandling.Ignore,ObjectCreationHandling=ObjectCreationHandling.Replace,MaxDepth=64,Converters={new JournalVectorConverter()}};
    /// <summary>
    /// Holds the trophy prefab names, matched with ordinal comparison.
    /// </summary>
    private static readonly HashSet<string> TrophyProducts=new(TrophyShopRules.All.Select(static trophy=>trophy.Prefab),StringComparer.Ordinal);
    internal static bool ValidPrices(ShopPrices p)=>ShopCatalogue.ValidSnapshot(p);
    /// <summary>
    /// The origin must form a valid portal anchor and lie outside the shared trader hub space.
    /// </summary>
    internal static bool ValidOrigin(Vector3 p)=>new PortalAnchor(p.x,p.y,p.z,0f).Valid&&!SharedTraderHubSpace.Contains(p);
    /// <summary>
    /// A shared-hub recovery needs valid run and token ids and a floor of 0..20. It also needs an
    /// issued award, a departure that is empty or a valid run, a valid origin and valid prices.
    /// </summary>
    internal static bool Valid(RecoveryRecord r)=>r!=null&&r.sharedHub&&SharedTraderHubSpace.ValidRun(r.run)&&SharedTraderHubSpace.ValidRun(r.hubToken)&&r.floor>=0&&r.floor<=20&&r.awardIssued&&r.hubDeparture!=null&&(r.hubDeparture.Length==0||SharedTraderHubSpace.ValidRun(r.hubDeparture))&&ValidOrigin(r.origin)&&ValidPrices(r.hubPrices);
  }
}
