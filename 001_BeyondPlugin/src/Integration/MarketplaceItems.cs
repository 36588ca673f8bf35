/*
 * Pins the running game assembly and an integration plugin to exact identities (module version
 * IDs, file lengths, SHA-256 digests), then builds a bounded, deterministic JSON projection of a
 * fixed donor item and its allowed affix catalogue. TryLoadApproved accepts a capture only if its
 * digest is in the approved list and a fresh live capture reproduces it exactly, recording the
 * digest and the loading thread. Admission later re-captures on that same thread and checks each
 * incoming item field by field against the donor, the affix definitions and their tier roll
 * domains. Verified assemblies are cached in static fields by reference so repeat calls skip
 * re-hashing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using BepInEx.Bootstrap;
using Beyond.Core;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Valheiman.Api;
using UnityEngine;
namespace Beyond.Plugin.Integration {
internal static partial class MarketplaceItems {
/// <summary>
/// Element order is fixed at eleven entries, damage first and spirit last, so any index-based
/// comparison of these arrays depends on this order.
/// </summary>
private static uint[] AscensionVector(HitData.DamageTypes value){return new uint[]{F(value.m_damage),F(value.m_blunt),F(value.m_slash),F(value.m_pierce),F(value.m_chop),F(value.m_pickaxe),F(value.m_fire),F(value.m_frost),F(value.m_lightning),F(value.m_poison),F(value.m_spirit)};}
/// <summary>
/// Sums nine fields and leaves out chop and pickaxe, unlike AscensionVector, which covers all
/// eleven.
/// </summary>
private static float AscensionCombat(HitData.DamageTypes value){return value.m_damage+value.m_blunt+value.m_slash+value.m_pierce+value.m_fire+value.m_frost+value.m_lightning+value.m_poison+value.m_spirit;}
private static string AscensionHands(ItemDrop.ItemData.SharedData shared){return AscensionInvoke<string>("Hands",typeof(ItemDrop.ItemData.SharedData),shared);}
/// <summary>
/// Only a non-public static method declared directly on ItemAscension, taking exactly one parameter
/// of the given type, is accepted. A missing method or a return type other than exactly T throws
/// AscensionBad instead of invoking.
/// </summary>
private static T AscensionInvoke<T>(string name,Type parameter,object value){
 MethodInfo m=typeof(PassiveTree.Loot.ItemAscension).GetMethod(name,BindingFlags.NonPublic|BindingFlags.Static|BindingFlags.DeclaredOnly,null,new Type[]{parameter},null);
 if(m==null||m.ReturnType!=typeof(T))throw AscensionBad();
 return (T)m.Invoke(null,new object[]{value});
}
/// <summary>
/// The field must be typed exactly T and hold a non-null value; otherwise AscensionBad is thrown.
/// </summary>
private static T AscensionStatic<T>(Type type,string name) where T:class{FieldInfo f=type.GetField(name,BindingFlags.NonPublic|BindingFlags.Static|BindingFlags.DeclaredOnly);T value=f?.FieldType==typeof(T)?f.GetValue(null) as T:null;if(value==null)throw AscensionBad();return value;}
/// <summary>
/// Order matters: thread check first, then runtime selection (which already guards), then the
/// ReviewOnly requirement, then a second Guard.
/// </summary>
private static void RequireCurrentAscensionRuntime(){NativeThread();CaptureRuntime runtime=SelectCaptureRuntime();if(!runtime.ReviewOnly)throw AscensionBad();runtime.Guard();}
/// <summary>
/// Returns true only for these eight exception types; others, such as NullReferenceException, yield
/// false.
/// </summary>
private static bool AscensionCaptureFailure(Exception error){return error is InvalidOperationException||error is ArgumentException||error is IOException||error is JsonException||error is TargetInvocationException||error is OverflowException||error is NotSupportedException||error is MissingMemberException;}
private static InvalidOperationException AscensionBad(){return new InvalidOperationException("Current ascension reference semantics are unavailable or inconsistent.");}
internal static BundledCatalogueLoad BeginBundledApproved(){
 // A Review616 runtime maps to the current profile; every other profile falls back to the
 // historical one.
 NativeThread();var profile=SelectCaptureRuntime().Profile==MarketplaceItemsCaptureProfile.Review616?MarketplaceCatalogueProfiles.Current616:MarketplaceCatalogueProfiles.Historical615;
 RequireTypedProfile(profile);return new BundledCatalogueLoad(profile,typeof(ItemDrop).Assembly.ManifestModule.ModuleVersionId.ToString("N"));
}
private static CaptureRuntime SelectCaptureRuntime(){
 NativeThread();
 // The integration plugin must be registered with the chainloader before any profile can be
 // chosen.
 if(!Chainloader.PluginInfos.TryGetValue(Pov6Compatibility.Guid,out var info))throw CaptureRuntimeUnavailable();
 Assembly integration=((BepInEx.BaseUnityPlugin)info.Instance).GetType().Assembly;Assembly game=typeof(ItemDrop).Assembly;
 // The plugin version string and both module version IDs together select a profile; null means the
 // combination is unsupported.
 MarketplaceItemsCaptureProfile? selected=MarketplaceItemsCaptureIdentity.Select(info.Metadata.Version.ToString(),integration.ManifestModule.ModuleVersionId,game.ManifestModule.ModuleVersionId);
 if(selected==null)throw CaptureRuntimeUnavailable();CaptureRuntime runtime=new CaptureRuntime(selected.Value,integration,game);runtime.Guard();return runtime;
}
private static MarketplaceCatalogueNativeIdentity RequireCaptureGame(Assembly assembly){
 // A failure is remembered per assembly reference, so the same assembly is rejected immediately
 // without reopening its file.
 if(ReferenceEquals(_failedCaptureGameAssembly,assembly))throw CaptureRuntimeUnavailable();
 // A cached success with no stored identity is still rejected.
 if(ReferenceEquals(_verifiedCaptureGameAssembly,assembly))return _verifiedCaptureGameIdentity??throw CaptureRuntimeUnavailable();
 try{
  using(FileStream stream=new FileStream(assembly.Location,FileMode.Open,FileAccess.Read,FileShare.Read)){
   string id=assembly.ManifestModule.ModuleVersionId.ToString("N");MarketplaceCatalogueNativeIdentity identity=MarketplaceCatalogueProfiles.CurrentNativeCandidate(id);
   // File length is checked against the candidate before hashing, so a wrong-sized file is
   // rejected without reading it.
   if(identity==null||stream.Length!=identity.Bytes)throw CaptureRuntimeUnavailable();
   // The digest is lowercase hex without dashes; bytes 0xAB, 0x01 become "ab01". Reading Length
   // does not move the stream, so hashing starts at byte zero.
   using(SHA256 hash=SHA256.Create())if(!MarketplaceItemsCaptureIdentity.MatchesReviewGame(System.BitConverter.ToString(hash.ComputeHash(stream)).Replace("-","").ToLowerInvariant(),assembly.ManifestModule.ModuleVersionId,stream.Length))throw CaptureRuntimeUnavailable();
   _verifiedCaptureGameAssembly=assembly;_verifiedCaptureGameIdentity=identity;return identity;
  }
 }catch{_failedCaptureGameAssembly=assembly;throw CaptureRuntimeUnavailable();}
}
private static ItemDrop.ItemData CanonicalCaptureDonor(GameObject prefab,ItemDrop.ItemData registry){
 NativeThread();
 RequireCaptureGame(typeof(ItemDrop).Assembly);
 // The registry data must be exactly the ItemData on the prefab that ObjectDB returns for that
 // prefab's own name.
 if(prefab==null||registry==null||registry.m_shared==null||registry.m_customData==null||ObjectDB.instance==null||ObjectDB.instance.GetItemPrefab(prefab.name)!=prefab||prefab.GetComponent<ItemDrop>()?.m_itemData!=registry)throw new MarketplaceRegistryDonorException(MarketplaceRegistryDonorFailure.RegistryUnavailable);
 return MarketplaceRegistryDonor.Clone(registry,prefab,value=>value.Clone(),value=>value.m_dropPrefab,(value,owned)=>value.m_dropPrefab=owned,value=>value.m_customData,value=>value.m_shared);
}
/// <summary>
/// Builds a diagnostic message only. Plugin versions longer than 32 characters become
/// "unsupported", and any exception during lookup sets both fields to "unavailable".
/// </summary>
private static InvalidOperationException CaptureRuntimeUnavailable(){string version="missing";string assembly="missing";try{if(Chainloader.PluginInfos.TryGetValue(Pov6Compatibility.Guid,out var info)){version=info.Metadata.Version.ToString();version=version.Length<=32?version:"unsupported";assembly=((BepInEx.BaseUnityPlugin)info.Instance).GetType().Assembly.ManifestModule.ModuleVersionId.ToString("N");}}catch{version="unavailable";assembly="unavailable";}return new InvalidOperationException("Catalogue review requires an exact supported pair; game="+typeof(ItemDrop).Assembly.ManifestModule.ModuleVersionId.ToString("N")+"; PoV="+version+"/"+assembly+"; native candidates="+MarketplaceCatalogueProfiles.Native1030.Mvid+","+MarketplaceCatalogueProfiles.Native1031.Mvid+". No transfer adapter was approved.");}
internal static CaptureSession BeginCaptureCandidate(){return new CaptureSession();}
/// <summary>
/// True when the typed path is ready, or when a legacy digest was approved and is still on the
/// approved list.
/// </summary>
internal static bool Available{get{return TypedReady||(_approved!=null&&ApprovedCatalogueDigests.Contains(_approved,StringComparer.Ordinal));}}
private static void NativeThread(){
 // A thread without a SynchronizationContext gets null here, which never equals the Unity context
 // name, so it throws; edit mode fails through Application.isPlaying.
 if(!Application.isPlaying||SynchronizationContext.Current?.GetType().FullName!="UnityEngine.UnitySynchronizationContext")throw new InvalidOperationException("Marketplace native item work requires the Unity game thread.");
}
private static void Pinned(){
 NativeThread();
 var pov=Pov6Compatibility.Require("Marketplace item review","items.details","affixes.catalog");
 // The version must match exactly, and the assembly from Require must be the one defining
 // GearEnvelope; any mismatch drops the pin before throwing.
 if(!Chainloader.PluginInfos.TryGetValue(Pov6Compatibility.Guid,out var info)||info.Metadata.Version.ToString()!=Pov6Compatibility.Version||pov!=typeof(PassiveTree.Loot.GearEnvelope).Assembly){_pinnedMarketplaceAssembly=null;throw new InvalidOperationException("Marketplace items require the inspected PoV 6.0.15 build.");}
 if(ReferenceEquals(_pinnedMarketplaceAssembly,pov))return;
 // The pin is cleared before hashing, so a failure partway leaves nothing pinned.
 _pinnedMarketplaceAssembly=null;
 // The size policy is checked before the full SHA-256 comparison.
 using(var stream=new FileStream(pov.Location,FileMode.Open,FileAccess.Read,FileShare.Read)){if(!MarketplacePovAssemblyPolicy.SupportedLength(stream.Length))throw new InvalidOperationException("Unsupported PoV assembly size.");using(var hash=SHA256.Create())if(BitConverter.ToString(hash.ComputeHash(stream)).Replace("-","").ToLowerInvariant()!=PovSha256)throw new InvalidOperationException("The PoV marketplace bridge requires a fresh assembly review.");_pinnedMarketplaceAssembly=pov;}
}
private static ItemDrop.ItemData Donor(){
 GameObject go=ObjectDB.instance?.GetItemPrefab("SwordIron");ItemDrop.ItemData item=go?.GetComponent<ItemDrop>()?.m_itemData;
 // The donor must be a single-stack, non-quest one-handed sword with quality limit 1 to 100, empty
 // custom data, both attacks present without projectiles, and no status effects, spawn-on-hit
 // objects or build pieces.
 if(go==null||item?.m_shared==null||item.m_customData==null||item.m_customData.Count!=0||item.m_shared.m_maxStackSize!=1||item.m_shared.m_maxQuality<1||item.m_shared.m_maxQuality>100||item.m_shared.m_questItem||item.m_shared.m_itemType!=ItemDrop.ItemData.ItemType.OneHandedWeapon||item.m_shared.m_skillType!=Skills.SkillType.Swords||item.m_shared.m_attack==null||item.m_shared.m_secondaryAttack==null||item.m_shared.m_attack.m_attackProjectile!=null||item.m_shared.m_secondaryAttack.m_attackProjectile!=null||item.m_shared.m_attackStatusEffect!=null||item.m_shared.m_setStatusEffect!=null||item.m_shared.m_equipStatusEffect!=null||item.m_shared.m_perfectBlockStatusEffect!=null||item.m_shared.m_consumeStatusEffect!=null||item.m_shared.m_fullAdrenalineSE!=null||item.m_shared.m_spawnOnHit!=null||item.m_shared.m_spawnOnHitTerrain!=null||item.m_shared.m_buildPieces!=null)throw new InvalidOperationException("The explicit SwordIron donor is not ready or has unsupported behavior.");
 return item;
}
private static MarketplaceItemsCapture CaptureLegacyCandidate(){
 Pinned();ItemDrop.ItemData donor=Donor();int attempts=0;
 // Each tier costs its number of roll values (Steps plus one); for example Min 1, Max 5, Step 1
 // costs 5. The sum over all tiers must stay within 4096.
 foreach(string id in AffixIds)foreach(var tier in Definition(id).Tiers)if((attempts+=Steps(tier)+1)>4096)throw new InvalidOperationException("The native catalogue exceeds its bounded review roll budget.");
 // Ordinal sorting keeps the projection byte-stable, which the digest comparison in
 // TryLoadApproved needs.
 var affixes=new JArray();foreach(string id in AffixIds.OrderBy(v=>v,StringComparer.Ordinal))affixes.Add(AffixProjection(id));
 // JObject keeps insertion order and Formatting.None emits compact text, so identical inputs give
 // identical strings and hashes.
 string json=new JObject{["format"]="beyond.marketplace.pov615.review-v1",["adapter"]=MarketplaceItemsCodec.AdapterId,["povVersion"]=Pov6Compatibility.Version,["povAssemblySha256"]=PovSha256,["nativeVersion"]=110,["prefab"]="SwordIron",["donor"]=DonorProjection(donor,false,false,null,true),["tags"]=new JArray(AffixCatalog.TagsOf(donor).OrderBy(v=>v,StringComparer.Ordinal)),["capacities"]=new JObject{["magicPrefix"]=Items.AffixLimit(Rarity.Magic,AffixPlace.Prefix),["magicSuffix"]=Items.AffixLimit(Rarity.Magic,AffixPlace.Suffix),["rarePrefix"]=Items.AffixLimit(Rarity.Rare,AffixPlace.Prefix),["rareSuffix"]=Items.AffixLimit(Rarity.Rare,AffixPlace.Suffix)},["potentialBaseMaximum"]=65,["implicitPolicy"]="swordiron-break8-12",["implicit"]=ImplicitProjection(donor),["evasionPolicy"]="none",["baseRolls"]=BaseProjection(),["affixes"]=affixes}.ToString(Formatting.None);
 // The bound is measured in UTF-8 bytes, not characters.
 if(MarketplaceItemsCodec.Utf8.GetByteCount(json)>MaximumCaptureBytes)throw new InvalidOperationException("Marketplace review projection exceeds its bound.");
 return new MarketplaceItemsCapture(json,EnvironmentContext(),false);
}
private static string EnvironmentContext(){
 // The plugin count is capped before any per-plugin JSON is built.
 if(Chainloader.PluginInfos.Count>1024)throw new InvalidOperationException("The installed plugin review context exceeds its bound.");
 var plugins=new JArray(Chainloader.PluginInfos.OrderBy(p=>p.Key,StringComparer.Ordinal).Select(p=>new JObject{["guid"]=p.Key,["version"]=p.Value.Metadata.Version.ToString(),["assemblyMvid"]=((BepInEx.BaseUnityPlugin)p.Value.Instance).GetType().Assembly.ManifestModule.ModuleVersionId.ToString("N")}));
 string json=new JObject{["reviewOnly"]=true,["plugins"]=plugins}.ToString(Formatting.None);
 if(MarketplaceItemsCodec.Utf8.GetByteCount(json)>MaximumCaptureBytes)throw new InvalidOperationException("The installed plugin review context exceeds its bound.");
 return json;
}
internal static bool TryLoadApproved(string json,out string reason){
 // Approval is cleared first, so any later failure leaves nothing approved.
 _approved=null;_approvedThread=0;
 // Routing uses a plain substring search for either typed format marker within the typed size
 // bound; the JSON is not parsed here.
 if(json!=null&&json.Length<=MaximumTypedCaptureBytes&&(json.IndexOf(TypedFormat,StringComparison.Ordinal)>=0||json.IndexOf(MarketplaceCatalogueProfiles.Current616.Format,StringComparison.Ordinal)>=0))return TryLoadTyped(json,out reason);
 try{
  // Character length is checked before the costlier UTF-8 byte count.
  if(json==null||json.Length>MaximumCaptureBytes||MarketplaceItemsCodec.Utf8.GetByteCount(json)>MaximumCaptureBytes)throw MarketplaceItemsCodec.Bad();
  string hash=MarketplaceItemsCodec.Hash(json);if(!ApprovedCatalogueDigests.Contains(hash,StringComparer.Ordinal))throw new InvalidOperationException("No reviewed native marketplace catalogue is approved for this capture.");
  // The live capture must reproduce both the same digest and the identical string.
  MarketplaceItemsCapture current=CaptureLegacyCandidate();if(current.Sha256!=hash||current.Json!=json)throw new InvalidOperationException("The live native item catalogue differs from the reviewed capture.");
  // The thread ID is stored because Admission accepts legacy items only on this same managed
  // thread.
  _approved=hash;_approvedThread=Thread.CurrentThread.ManagedThreadId;reason="";return true;
 }catch(Exception ex) when(ex is InvalidOperationException||ex is InvalidDataException||ex is IOException||ex is JsonException||ex is NotSupportedException){reason=ex.Message;return false;}
}
private static ItemDrop.ItemData Admission(MarketplaceItemsItem item){
 // Schema 2 items bypass the legacy checks entirely.
 if(item.Schema==2)return TypedAdmission(item);
 if(!Available||Thread.CurrentThread.ManagedThreadId!=_approvedThread)throw new InvalidOperationException("Native marketplace item transfer awaits a reviewed catalogue.");
 // Each admission reruns the full capture and compares its digest with both the approval and the
 // item's catalogue.
 if(CaptureLegacyCandidate().Sha256!=_approved||item.Catalogue!=_approved)throw new InvalidOperationException("The approved catalogue no longer matches this client or item.");
 ItemDrop.ItemData donor=Donor();
 // Durability may not exceed the maximum plus (Quality-1) times the per-level gain; with maximum
 // 200, gain 50 and quality 3 the limit is 300. The implicit must be the single known one, valued
 // 8 to 12 inclusive.
 if(item.Prefab!="SwordIron"||item.Quality>donor.m_shared.m_maxQuality||item.Variant!=0||item.WorldLevel!=0||item.Implicits.Length!=1||item.Implicits[0].Definition!=ImplicitId||item.Implicits[0].Value<8||item.Implicits[0].Value>12||item.BaseValues.EvasionCoefficientBits.HasValue||(item.Potential!=null&&item.Potential.BaseMaximum!=65)||MarketplaceItemsCodec.Float(item.DurabilityBits)>donor.m_shared.m_maxDurability+(item.Quality-1)*donor.m_shared.m_durabilityPerLevel)throw new InvalidOperationException("This item is outside the reviewed SwordIron subset.");
 // When SwordIron has no base-roll entry, the presence flag is false and 1 is passed for both bit
 // values.
 PassiveTree.Loot.LootCatalog.BaseRollDef baseRoll=PassiveTree.Loot.LootCatalog.ItemBaseRolls.TryGetValue("SwordIron",out var found)?found:null;if(!MarketplaceItemsCodec.MatchesBaseRolls(item.BaseValues,baseRoll!=null,MarketplaceItemsCodec.Bits(baseRoll?.Damage??1),MarketplaceItemsCodec.Bits(baseRoll?.DamagePerLevel??1)))throw new InvalidOperationException("Missing, historical or modified base rolls need their own catalogue review.");
 // Each group, or the affix id when the group is empty, may appear once; null Gear or affixes
 // count as none.
 var groups=new HashSet<string>(StringComparer.Ordinal);int prefix=0,suffix=0;var affixes=item.Gear?.Affixes??Array.Empty<MarketplaceItemsAffix>();
 // SingleOrDefault also throws InvalidOperationException if two tiers share the id.
 foreach(var affix in affixes){var def=Definition(affix.Definition);if(def.Rev!=affix.Revision||affix.Place!=(int)def.Place||affix.Target!=0||!groups.Add(string.IsNullOrEmpty(def.Group)?def.Id:def.Group)||!AffixCatalog.CanRollOn(def.Id,donor,item.Gear.ItemLevel))throw new InvalidOperationException("An affix identity, group or item-level constraint differs.");var tier=def.Tiers.SingleOrDefault(t=>t.Id==affix.Tier);if(tier==null||!tier.Allows(item.Gear.ItemLevel)||tier.Weight<=0||affix.Modifiers.Length!=1)throw MarketplaceItemsCodec.Bad();var mod=affix.Modifiers[0];var template=def.Mods[0];
  // Subjects must match the template's list in the same order, and the roll must lie exactly on
  // the tier grid.
  if(mod.Stat!=(int)template.Stat||mod.Form!=(int)template.Form||!mod.Subjects.SequenceEqual((template.Overs??Array.Empty<PassiveTree.Subject>()).Select(s=>(int)s))||!RollAllowed(tier,template.Scale,mod))throw new InvalidOperationException("An affix value is outside the exact reviewed native roll domain.");
  // Place 0 counts as prefix and any other value as suffix; the earlier check ties Place to the
  // definition.
  if(affix.Place==0)prefix++;else suffix++;
 }
 // An unrecognised rarity string is treated as Normal, whose limits then apply to the counted
 // prefixes and suffixes.
 Rarity rarity=item.Rarity=="magic"?Rarity.Magic:item.Rarity=="rare"?Rarity.Rare:Rarity.Normal;if(prefix>Items.AffixLimit(rarity,AffixPlace.Prefix)||suffix>Items.AffixLimit(rarity,AffixPlace.Suffix))throw MarketplaceItemsCodec.Bad();return donor;
}
/// <summary>
/// Enumerates Min + Step*i for i from 0 to Steps and compares raw float bits; with Min 2, Step 0.5,
/// Steps 4 and scale 10, a rolled 3 with value 30 passes. Bit equality means 0 and -0 differ.
/// </summary>
private static bool RollAllowed(PassiveTree.Loot.LootCatalog.TierDef tier,float scale,MarketplaceItemsModifier mod){
 int c=Steps(tier);
 for(int i=0;i<=c;i++){float r=tier.Min+tier.Step*i;if(MarketplaceItemsCodec.Bits(r)==mod.RolledBits&&MarketplaceItemsCodec.Bits(r*scale)==mod.ValueBits)return true;}return false;
}
private static int Steps(PassiveTree.Loot.LootCatalog.TierDef tier){
 // Rejects non-finite bounds, non-positive steps, inverted ranges and magnitudes above 1e9.
 if(!float.IsFinite(tier.Min)||!float.IsFinite(tier.Max)||!float.IsFinite(tier.Step)||tier.Step<=0||tier.Max<tier.Min||Math.Abs(tier.Min)>1_000_000_000f||Math.Abs(tier.Max)>1_000_000_000f)throw MarketplaceItemsCodec.Bad();
 float raw=(tier.Max-tier.Min)/tier.Step;if(!float.IsFinite(raw)||raw>4096)throw new InvalidOperationException("The native roll domain needs a bounded catalogue review.");
 // The step count is rounded to nearest; Min 0, Max 1, Step 0.3 gives 3.33, so 3 steps and the
 // values 0, 0.3, 0.6 and 0.9.
 return Mathf.RoundToInt(raw);
}
private static PassiveTree.Loot.LootCatalog.AffixDef Definition(string id){
 // Only ids on the AffixIds list are accepted.
 if(!AffixIds.Contains(id,StringComparer.Ordinal))throw new InvalidOperationException("Unsupported marketplace affix.");
 var api=AffixCatalog.Get(id);var def=PassiveTree.Loot.LootCatalog.Find(id);
 // The API entry and the loot definition must agree on one unshaped generated non-enchant mod:
 // finite positive weight, 1 to 32 tiers, a local single stat, matching theme, equal stat and form
 // names, identical scale bits and the same subjects in order.
 if(api==null||def==null||def.Id!=id||def.Target!=PassiveTree.Loot.LootCatalog.Target.Item||def.Mods.Count!=1||def.Mods[0].HasShape||!def.Generation||def.Enchant||!float.IsFinite(def.Weight)||def.Weight<=0||def.Tiers.Count==0||def.Tiers.Count>32||!api.Local||api.Stats.Count!=1||!OdinTributeAffixRules.MatchesTheme(id,api.Stats[0].Stat,api.Stats[0].Form,api.Stats[0].Subjects,api.Local,api.Stats[0].Scale)||def.Mods[0].Stat.ToString()!=api.Stats[0].Stat||def.Mods[0].Form.ToString()!=api.Stats[0].Form||!float.IsFinite(def.Mods[0].Scale)||def.Mods[0].Scale<=0||MarketplaceItemsCodec.Bits(def.Mods[0].Scale)!=MarketplaceItemsCodec.Bits(api.Stats[0].Scale)||!(def.Mods[0].Overs??Array.Empty<PassiveTree.Subject>()).Select(s=>s.ToString()).SequenceEqual(api.Stats[0].Subjects))throw new InvalidOperationException("The pinned simple-local affix contract differs: "+id);
 return def;
}
}}
