/*
 * A Harmony prefix takes over currency rewards for rift contexts. It builds candidates from the
 * loot catalog, filtered by sigil rules, the authorized boss tier, bloodmist deaths and
 * corruption, and adds synthesized entries for rift sigils the catalog lacks. It then picks one
 * candidate by weight on the rarity curve. The rest of the loot library's currency checks are
 * reached through delegates bound at class initialization. Validate checks sigil registrations,
 * and FilterFresh strips disallowed sigils from rewards that were already rolled.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using PassiveTree;
using PassiveTree.Loot;
using Beyond.Core;
namespace Beyond.Plugin.Integration;
[HarmonyPatch]internal static class RiftSigilDrops{
/// <summary>
/// Looks the method up on LootDrops by exact parameter types and throws if it is absent or returns
/// another type, so a changed signature fails when the class is initialized rather than during a
/// drop.
/// </summary>
static MethodInfo Required(string name,Type result,params Type[]args){
MethodInfo m=AccessTools.Method(typeof(LootDrops),name,args);if(m==null||m.ReturnType!=result)throw new MissingMethodException("Unsupported PoV sigil currency helper: "+name);return m;}
/// <summary>
/// These delegates let the candidate checks and reward construction reuse the loot library's own
/// helper logic instead of copying it.
/// </summary>
static readonly System.Func<LootDrops.Context,LootCatalog.CurrencyDef,bool>
CurrencyHere=(System.Func<LootDrops.Context,LootCatalog.CurrencyDef,bool>)Required("CurrencyHere",typeof(bool),typeof(LootDrops.Context),typeof(LootCatalog.CurrencyDef)).CreateDelegate(typeof(System.Func<LootDrops.Context,LootCatalog.CurrencyDef,bool>));
static readonly System.Func<LootDrops.Context,LootSystem.Gate,LootCatalog.CurrencyDef,bool>
CurrencyOpen=(System.Func<LootDrops.Context,LootSystem.Gate,LootCatalog.CurrencyDef,bool>)Required("CurrencyOpen",typeof(bool),typeof(LootDrops.Context),typeof(LootSystem.Gate),typeof(LootCatalog.CurrencyDef)).CreateDelegate(typeof(System.Func<LootDrops.Context,LootSystem.Gate,LootCatalog.CurrencyDef,bool>));
static readonly System.Func<LootDrops.Context,LootCatalog.CurrencyDef,System.Random,LootDrops.Reward>
CurrencyOf=(System.Func<LootDrops.Context,LootCatalog.CurrencyDef,System.Random,LootDrops.Reward>)Required("CurrencyOf",typeof(LootDrops.Reward),typeof(LootDrops.Context),typeof(LootCatalog.CurrencyDef),typeof(System.Random)).CreateDelegate(typeof(System.Func<LootDrops.Context,LootCatalog.CurrencyDef,System.Random,LootDrops.Reward>));
static MethodBase TargetMethod()=>Required("CurrencyReward",typeof(LootDrops.Reward),typeof(LootDrops.Context),typeof(Random));
/// <summary>
/// Each sigil rule needs a Sigil-category rune, an item prefab with an ItemDrop, a known boss
/// sigil, and a recipe that contains its essence. The recipe must contain the corrupted dust
/// exactly when the sigil is corrupted. The first failure throws, naming the sigil id.
/// </summary>
internal static void Validate(){
foreach(RiftSigilRules.Definition sigil in RiftSigilRules.All){
Runes.Kind registered=Runes.All.Find(kind=>kind.Id==sigil.Id&&
kind.Cat==Runes.RuneCat.Sigil);
if(registered!=null&&ObjectDB.instance?.GetItemPrefab(sigil.Id)?.GetComponent<ItemDrop>()!=null
&&BossSigils.Known(sigil.Id)&&RecipeContains(registered.Recipe,sigil.Essence)
&&RecipeContains(registered.Recipe,"PT_CorruptedAzuriteDust")==sigil.Corrupted)continue;
throw new System.InvalidOperationException(
"Unsupported native Rift sigil registration or socket recipe: "+sigil.Id);}}
/// <summary>
/// Parts are matched on "id:" so that an id does not match a longer id sharing its prefix. A null
/// recipe yields false.
/// </summary>
static bool RecipeContains(string recipe,string id){
foreach(string part in (recipe??"").Split(','))
if(part.StartsWith(id+":",StringComparison.Ordinal))return true;
return false;}
/// <summary>
/// Returning true lets the original method roll. That happens for non-rift contexts, unnamed or
/// cheated actors, a missing gate, or disabled or blocked currency loot. Otherwise __result is set
/// here and false is returned.
/// </summary>
static bool Prefix(LootDrops.Context ctx,Random rng,ref LootDrops.Reward __result){
RiftLootBridge.Profile profile;if(!RiftLootBridge.TryContext(ctx,out profile)
||!profile.Actor.Named||profile.Cheated||ctx.Gate==null||LootSystem.Disabled
||!LootSystem.Allows(LootSystem.Group.Currency,ctx.Source))return true;
if(profile.Tier==0&&!RiftEarlyLootRules.IsExpanded(profile.Tier,
profile.Plan.Request.BalanceRule,profile.Plan.Request.EarlyLootRule))return true;
LootCatalog.Ensure();
int bossTier=AuthorizedBossTier(ctx,profile);bool bloodmist=ActiveDeath(ctx,profile);
LootSystem.Gate gate=LootSystem.GateOf(LootSystem.Group.Currency);
bool Allowed(RiftSigilRules.Definition i)=>RiftSigilRules.Allows(i,
profile.Actor.Named,profile.Cheated,profile.Tier,bossTier,bloodmist);
bool Open(LootCatalog.CurrencyDef entry)=>CurrencyOpen(ctx,gate,entry);
var candidates=new List<LootCatalog.CurrencyDef>();
foreach(var c in LootCatalog.Currency) {
 // Zero, negative, NaN and infinite weights are skipped so that selection only sees usable
 // weights.
 if(c.Weight<=0f||!float.IsFinite(c.Weight))continue;
 RiftSigilRules.Definition sigil;
 bool rifted=RiftSigilRules.TryFind(c.Id,out sigil);
 if(rifted&&!Allowed(sigil))continue;
 // A corrupted entry is kept only in a corrupted context, or when it is a corrupted rift sigil and
 // the kill was an active bloodmist death.
 if(c.Corrupted&&!ctx.Corrupted&&!(rifted&&sigil.Corrupted&&bloodmist))continue;
 if(CurrencyHere(ctx,c)&&Open(c))candidates.Add(c);
}
// Only rift sigils absent from the catalog get here, and both the sigil and its essence must pass
// the boss loot floor.
foreach(RiftSigilRules.Definition sigil in RiftSigilRules.All)if(Allowed(sigil)
 &&!LootCatalog.Currency.Exists(entry=>entry.Id==sigil.Id)
 &&!LootFilter.Blocked(sigil.Id)&&BossLootProgression.Allows(ctx,sigil.Id,profile.BossLootFloor)
 &&BossLootProgression.Allows(ctx,sigil.Essence,profile.BossLootFloor)) {
 // BossTier 0 becomes tier 3 with minimum level 19, so it is excluded at ctx.Level 15. BossTier 5
 // stays tier 5 with no level floor.
 LootCatalog.CurrencyDef entry=new LootCatalog.CurrencyDef{Id=sigil.Id,Family="sigils",
 Tier=sigil.BossTier==0?3:sigil.BossTier,MinLevel=sigil.BossTier==0?19:0,
 Weight=sigil.Weight,StackMin=1,StackMax=1,Corrupted=sigil.Corrupted};
 if(ctx.Level>=entry.MinLevel&&Open(entry)&&EnabledRecipe(sigil))candidates.Add(entry);}
// The list is kept parallel to candidates so that the selected index maps straight back to its
// catalog entry.
var selectable=new List<RiftCurrencySelection.Entry>(candidates.Count);
foreach(LootCatalog.CurrencyDef entry in candidates)selectable.Add(
 new RiftCurrencySelection.Entry(entry.Family,entry.Tier,entry.Weight));
int index=RiftCurrencySelection.Select(selectable,
	LootRoller.Curve(ctx.Rarity),rng);
// A negative index yields a null reward, and false still stops the original method from rolling.
__result=index<0?null:CurrencyOf(ctx,candidates[index],rng);return false;}
internal static void FilterFresh(LootDrops.Context ctx,List<LootDrops.Reward>rewards,
	RiftLootBridge.Profile profile){
int bossTier=AuthorizedBossTier(ctx,profile);
bool bloodmist=ActiveDeath(ctx,profile);
// Null-prefab and non-sigil rewards stay. A sigil is removed if it has no rift rule or fails the
// rules for this profile.
rewards.RemoveAll(reward=>reward?.Prefab!=null&&IsSigil(reward.Prefab.name)
	&&(!RiftSigilRules.TryFind(reward.Prefab.name,out RiftSigilRules.Definition sigil)
	||!RiftSigilRules.Allows(sigil,profile.Actor.Named,profile.Cheated,
	profile.Tier,bossTier,bloodmist)));}
static bool IsSigil(string id){return RiftSigilRules.TryFind(id,out _)||
	Runes.All.Exists(kind=>kind.Id==id&&kind.Cat==Runes.RuneCat.Sigil);}
static int AuthorizedBossTier(LootDrops.Context ctx,RiftLootBridge.Profile profile){
// The highest defeated boss is kept, not the highest contiguous one: keys 1, 2 and 4 give 4. That
// result is then capped by the tier the boss loot floor requires.
int tier=0;if(ctx.Gate!=null)for(int i=1;i<=8;i++)
if(ctx.Gate.HaveUniqueKey(ServerBossProgression.DefeatKey(i)))tier=i;
return Math.Min(tier,ServerBossProgression.RequiredTier(profile.BossLootFloor));}
static bool ActiveDeath(LootDrops.Context ctx,RiftLootBridge.Profile profile){ZDO 
zdo;return RiftLootBridge.TryKillActor(ctx,out zdo)&&RiftBloodmistBridge.TryActiveDeath(
 zdo,profile.Plan.Request.Atlas);}
static bool EnabledRecipe(RiftSigilRules.Definition sigil){
if(ObjectDB.instance==null)return false;
// Without an ObjectDB, false is returned. A match needs an enabled recipe producing the sigil with
// a positive amount of its essence.
foreach(Recipe recipe in ObjectDB.instance.m_recipes)if(recipe!=null
 &&recipe.m_enabled&&recipe.m_item!=null
 &&recipe.m_item.gameObject.name==sigil.Id&&recipe.m_resources!=null
 &&Array.Exists(recipe.m_resources,resource=>resource?.m_resItem!=null&&resource
 .m_amount>0&&resource.m_resItem.gameObject.name==sigil.Essence))return true;
return false;}
}
