/*
 * Two Harmony hooks support a Rift Balrog encounter. RiftBalrogNativeHealth patches the host mod's
 * static difficulty method Ensure(Character). Where that method compares against the fixed
 * 100000000 health threshold, the hook swaps in a value chosen per creature from its ZDO.
 * RiftBalrogRewards runs after a credited checkpoint Balrog death and publishes a three-jewel
 * bundle. It writes a journal entry at each stage, builds the items through the host loot code,
 * hashes their serialized form, drops them, and checks that each dropped copy matches its hash.
 * Validate must first run on the host main thread, because Publish only accepts the thread
 * Validate recorded.
 */
using System; using System.Collections.Generic; using System.IO; using System.Linq; using System.Reflection; using System.Reflection.Emit; using System.Security.Cryptography; using BepInEx.Bootstrap; using Beyond.Core; using Beyond.Plugin.Runtime; using HarmonyLib; using UnityEngine;
using CoreEncounter=Beyond.Core.RiftEncounterActor;
using CoreEncounterPlan=Beyond.Core.RiftEncounterPlan;
using CoreLoot=Beyond.Core.RiftBalrogLootRules;
using CoreRiftPlan=Beyond.Core.RiftPlan;
using Journal=Beyond.Plugin.Runtime.RiftCombatJournal;
namespace Beyond.Plugin.Integration;
/// <summary>
/// Resolves and caches the patch target. It throws NotSupportedException when no expected hash is
/// known for the installed plugin version, or when the assembly file's SHA-256 (uppercase hex,
/// dashes removed) differs from it. _target is stored only after both checks pass, so a failed
/// lookup is retried on the next call.
/// </summary>
[HarmonyPatch] internal static class RiftBalrogNativeHealth { private const float NativeMaximum=100000000f; private static MethodInfo _target; private static bool _transpiled; private static MethodBase TargetMethod() { if(_target!=null) return _target; Assembly a=Pov6Compatibility.Require("Rift Balrog native health maintenance", "creatures", "difficulty"); string expected=PovBinaryCompatibility.AssemblyHash(Chainloader.PluginInfos["treextr.pathofvalheiman"].Metadata.Version.ToString()); if(expected.Length==0) throw new NotSupportedException("The PoV health maintenance binary has not been inspected."); using(FileStream s=File.OpenRead(a.Location)) using(SHA256 h=SHA256.Create()) { if(BitConverter.ToString(h.ComputeHash(s)).Replace("-","")!=expected) throw new NotSupportedException("The PoV health maintenance binary differs from its inspected build."); } _target=Pov6Compatibility.StaticMethod(a.GetType("PassiveTree.EnemyDifficulty", true),"Ensure",typeof(void),typeof(Character)); return _target; }
// Skips the hook (instead of stopping all of startup) when the PoV binary is not the inspected build; Validate still refuses Rift Balrog use then.
private static bool Prepare() { try { TargetMethod(); return true; } catch (NotSupportedException) { return false; } }
/// <summary>
/// Throws unless the transpiler actually ran, the target still belongs to the required assembly,
/// and exactly one Transpiler from this class is registered under this plugin's Harmony owner id.
/// </summary>
internal static void Validate() { MethodBase m=TargetMethod(); Assembly a=Pov6Compatibility.Require("Rift Balrog native health maintenance","creatures","difficulty"); MethodInfo t=AccessTools.DeclaredMethod(typeof(RiftBalrogNativeHealth),nameof(Transpiler)); Patches p=Harmony.GetPatchInfo(m); if(!_transpiled||m.DeclaringType?.Assembly!=a||t==null||p==null||p.Transpilers.Count(patch=>patch.PatchMethod==t&&patch.owner=="mellarel.beyond")!=1) throw new InvalidOperationException("The inspected Rift Balrog native health maintenance hook is unavailable."); }
/// <summary>
/// A body counts as extended only when its ZDO carries the flag value 2 and the checkpoint tag.
/// </summary>
internal static bool Extended(ZDO native) => native!=null&&native.GetInt("mellarel.beyond.rift.uber-balrog",0)==2&&QuestBalrogDirector.RiftCheckpointTagged(native);
/// <summary>
/// Bodies that are not extended, or have no valid network view, keep NativeMaximum, so the host
/// behaviour is unchanged for them. Otherwise the measured maximum is the stored value for original
/// checkpoints, or the live max health. If that is 0 or missing, infinite or NaN, or above
/// MaximumActual, NativeMaximum is kept as well.
/// </summary>
private static float RuntimeMaximum(Character body) { ZNetView view=body==null?null:body.GetComponent<ZNetView>(); if(view==null||!view.IsValid()) return NativeMaximum; ZDO d=view.GetZDO(); if(!Extended(d)) return NativeMaximum; float m=QuestBalrogDirector.RiftCheckpointOriginal(d)?d.GetFloat("mellarel.beyond.rift.uber-balrog.maximum",0f):d.GetFloat(ZDOVars.s_maxHealth,0f); return float.IsFinite(m)&&m>0&&m<=RiftBalrogHealthRules.MaximumActual?RiftBalrogHealthRules.MaximumActual:NativeMaximum; }
/// <summary>
/// Requires exactly one ldc.r4 of NativeMaximum, followed by a conditional branch, and no existing
/// call to RuntimeMaximum, which prevents patching twice. The constant load becomes ldarg.0, the
/// Character argument of the static target, and the inserted call turns it back into a float. The
/// branch therefore compares against the runtime value.
/// </summary>
private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) { List<CodeInstruction> code=new List<CodeInstruction>(instructions); MethodInfo runtime=AccessTools.DeclaredMethod(typeof(RiftBalrogNativeHealth),nameof(RuntimeMaximum),new[]{typeof(Character)}); int match=-1,matches=0; for(int i=0;i<code.Count;i++) if(code[i].opcode==OpCodes.Ldc_R4) { float f; if(code[i].operand is float value) { f=value; if(f==NativeMaximum) { match=i; matches++; } } } if(runtime==null||matches!=1||match+1>=code.Count||code[match+1].opcode.FlowControl!=FlowControl.Cond_Branch||code.Any(i=>i.Calls(runtime))) throw new NotSupportedException("Unsupported PoV health maintenance threshold comparison."); code[match].opcode=OpCodes.Ldarg_0;code[match].operand=null;code.Insert(match+1,new CodeInstruction(OpCodes.Call,runtime)); _transpiled=true; return code; } }
/// <summary>
/// _materializing is thread-static and is read by PreserveGuaranteedJewels. The first thread to
/// call Validate becomes _mainThread, and calls from any other thread throw. Each catalog id must
/// resolve to a unique-rarity jewel that is ready for generic rewards.
/// </summary>
internal static class RiftBalrogRewards { [ThreadStatic] private static GameObject _materializing; private static int _mainThread; internal static void Validate() { int thread=System.Threading.Thread.CurrentThread.ManagedThreadId; if(_mainThread==0) _mainThread=thread; if(_mainThread!=thread) throw new InvalidOperationException("Native Balrog jewel readiness requires the host main thread."); if(AccessTools.Method(typeof(PassiveTree.Loot.LootDrops),"Materialize",new[]{typeof(PassiveTree.Loot.LootDrops.Context),typeof(List<PassiveTree.Loot.LootDrops.Reward>),typeof(System.Random)})?.ReturnType!=typeof(List<ItemDrop.ItemData>)) throw new InvalidOperationException("Unsupported native Balrog jewel materialization signature."); PassiveTree.Loot.LootCatalog.Ensure(); foreach(string id in CoreLoot.Catalog) { PassiveTree.Jewels.Kind k=PassiveTree.Jewels.Find(id); if(k==null||k.Rarity!=PassiveTree.ItemRarity.Unique||!NativeUniqueRewards.ReadyForGeneric(id)) throw new InvalidOperationException("Required native Balrog unique jewel is unavailable or unsupported: "+id); } }
internal static void Publish(CoreRiftPlan plan,CoreEncounterPlan encounters,CoreEncounter actor,string run,int slot,long user,uint serial,long credit,bool cheated,Vector3 position,Journal journal,bool activeDeathProof,bool bloodmist) {
// A _mainThread of 0 means Validate has never run, so Publish refuses to continue.
int thread=System.Threading.Thread.CurrentThread.ManagedThreadId; if(_mainThread==0||thread!=_mainThread) throw new InvalidOperationException("Native Balrog jewel publication requires its validated host main thread.");
// Each check must hold before anything is journaled. The actor's slot must lie within the
// encounter list and point to this same instance, not an equal copy.
if(!CoreLoot.CanBegin(EmpoweredUberBossRules.IsCheckpointRule(plan.Request.Empowered),plan.Request.Rank,actor.Creature.Id,actor.Named,actor.Required,activeDeathProof,credit!=0,cheated,false)||actor.Slot<0||actor.Slot>=encounters.Actors.Count||!ReferenceEquals(encounters.Actors[actor.Slot],actor)||!RiftBossUniquePolicy.PositionValid(slot,position.x,position.y,position.z)) throw new InvalidOperationException("The exact credited checkpoint Balrog jewel death proof is unavailable.");
// The identity combines run, encounter hash, slot, user and serial. It keys every journal entry
// and the loot EventId below.
string identity=CoreLoot.Identity(run,encounters.ContentHash,actor.Slot,user,serial);
// The started entry comes before the loot gate, so a disabled drop still leaves a started and
// completed pair.
journal.Append("balrog-jewels-started",new{Schema=1,Identity=identity,Run=run,Plan=plan.ContentHash,Encounters=encounters.ContentHash,Content=plan.Request.Empowered.ContentHash,Slot=actor.Slot,User=user,Serial=serial,Credit=credit,Cheated=cheated,Position=position,Rank=plan.Request.Rank,Proof=activeDeathProof,Bloodmist=bloodmist});
// Writing the test as !(DropRate>0) also rejects NaN. Together with the infinity test, only
// positive finite rates pass.
if(PassiveTree.Loot.LootSystem.Disabled||!(PassiveTree.Loot.LootSystem.DropRate>0)||float.IsInfinity(PassiveTree.Loot.LootSystem.DropRate)||!PassiveTree.Loot.LootSystem.Allows(PassiveTree.Loot.LootSystem.Group.Unique,"boss")){journal.Append("balrog-jewels-completed",new{Schema=1,Identity=identity,Result="native-uniques-disabled",Bundle=0});return;}
// Re-checks the thread, signature and catalog immediately before materializing.
Validate();
int floor=RiftTierProgression.LootFloor(plan.Request.Rank,plan.Request.BalanceRule);
// Stars is NativeLevel minus one; for example, NativeLevel 3 gives 2 stars. Creature falls back to
// SourcePrefab when LootAlias is null.
var context=new PassiveTree.Loot.LootDrops.Context{Source="boss",EventId="rift-balrog-jewels:"+identity,Creature=actor.LootAlias??actor.SourcePrefab,Biome=FloorCatalog.Biome(floor),Level=FloorCatalog.LootLevel(floor),Stars=actor.NativeLevel-1,Boss=true,Gate=null,Pos=position,Quantity=1f,Corrupted=bloodmist,NoGear=false,Monolith=false};
// The seed comes from a new Guid, so rolls cannot be reproduced. The rolled entry records the
// outcome instead.
System.Random random=new System.Random(BitConverter.ToInt32(Guid.NewGuid().ToByteArray(),0));
// The two heart jewels are fixed. Only the third entry depends on the index rolled over the
// eligible pool.
var pool=CoreLoot.RandomPool(bloodmist); int item=random.Next(pool.Count); string[] bundle={"PT_Jewel_HeartOfFallenRunes","PT_Jewel_HeartOfElderRunes",CoreLoot.PickOther(bloodmist,item)};
journal.Append("balrog-jewels-rolled",new{Schema=1,Identity=identity,Bloodmist=bloodmist,Eligible=pool.Count,Index=item,Bundle=bundle});
// Each tuple holds the item, its serialized payload and the payload's hex digest.
var prepared=new List<(ItemDrop.ItemData,byte[],string)>(3);
// A result is rejected if it is not exactly one item, has a different prefab, is the prefab's
// shared template ItemData, or is uninitialized. m_cheated is saved before
// BeyondItemOrigin.Created and written back afterwards. The payload is taken after every change,
// so its digest describes the final item.
foreach(string id in bundle) { GameObject prefab=ObjectDB.instance.GetItemPrefab(id); var reward=new PassiveTree.Loot.LootDrops.Reward{Prefab=prefab,Stack=1,Unique=true,Rarity=PassiveTree.ItemRarity.Unique}; List<ItemDrop.ItemData> items=Materialize(context,reward,random); if(items.Count!=1||items[0]?.m_dropPrefab!=prefab||ReferenceEquals(items[0],prefab.GetComponent<ItemDrop>().m_itemData)||!NativeUniqueRewards.Initialized(items[0])) throw new InvalidOperationException("Native Balrog jewel initialization failed before any bonus publication: "+id); ItemDrop.ItemData fresh=items[0]; RiftItemLevels.ApplyFresh(fresh,plan.Request); bool cheatedItem=fresh.m_cheated; BeyondItemOrigin.Created(fresh,"loot",run); fresh.m_cheated=cheatedItem; byte[] payload=NativePayload(fresh); prepared.Add((fresh,payload,Digest(payload))); }
// All three items are built before any intent or drop happens.
if(prepared.Count!=3) throw new InvalidOperationException("The complete Balrog jewel bundle was not prepared; no bonus published.");
// Every intent is journaled before the first drop, so a failure partway through still leaves the
// full intended bundle on record. Encoding 110 matches the leading byte NativePayload writes.
for(int i=0;i<prepared.Count;i++) journal.Append("balrog-jewels-intent",new{Schema=1,Identity=identity,Ordinal=i,Run=run,Contract=encounters.ContentHash,Slot=actor.Slot,User=user,Serial=serial,Credit=credit,Position=position,Prefab=prepared[i].Item1.m_dropPrefab.name,Encoding=110,Payload=Convert.ToBase64String(prepared[i].Item2),Hash=prepared[i].Item3});
// Each item is offset 0.5 upward; on the right axis, ordinals 0, 1 and 2 sit at -0.35, 0 and
// +0.35. The published entry is written before the check, so a mismatch or a zero network id is
// recorded before throwing. Items already dropped stay in the world.
for(int i=0;i<prepared.Count;i++) { ItemDrop dropped=ItemDrop.DropItem(prepared[i].Item1,1,position+Vector3.up*.5f+Vector3.right*((i-1)*.35f),Quaternion.identity); ZNetView view=dropped?.GetComponent<ZNetView>(); if(view==null||!view.IsValid()) throw new InvalidOperationException("Balrog jewel publication lacks native network proof; no automatic redrop is permitted."); ZDO z=view.GetZDO(); string published=Digest(NativePayload(dropped.m_itemData)); journal.Append("balrog-jewels-published",new{Schema=1,Identity=identity,Ordinal=i,User=z.m_uid.UserID,Serial=z.m_uid.ID,Prefab=dropped.m_itemData.m_dropPrefab.name,Hash=prepared[i].Item3,PublishedHash=published}); if(z.m_uid.UserID==0||z.m_uid.ID==0||published!=prepared[i].Item3) throw new InvalidOperationException("Balrog jewel publication differs from its exact native item intent; no automatic redrop is permitted."); }
journal.Append("balrog-jewels-completed",new{Schema=1,Identity=identity,Result="native-attempt-finished",Bundle=prepared.Count});
}
/// <summary>
/// Seeds UnityEngine.Random from rng so host code that uses Unity's generator draws from the same
/// source. Marks the prefab for the corruption prefix. The finally block restores both the
/// generator state and the previous marker, even when Materialize throws.
/// </summary>
internal static List<ItemDrop.ItemData> Materialize(PassiveTree.Loot.LootDrops.Context context,PassiveTree.Loot.LootDrops.Reward reward,System.Random rng) { var old=UnityEngine.Random.state; GameObject previous=_materializing; try { _materializing=reward.Prefab; UnityEngine.Random.InitState(rng.Next()); return PassiveTree.Loot.LootDrops.Materialize(context,new List<PassiveTree.Loot.LootDrops.Reward>{reward},rng); } finally { _materializing=previous; UnityEngine.Random.state=old; } }
/// <summary>
/// The payload is the byte 110 followed by the item's native save data. Anything over 4096 bytes
/// throws.
/// </summary>
private static byte[] NativePayload(ItemDrop.ItemData item) { ZPackage p=new ZPackage(); p.Write((byte)110); item.Save(p); byte[] bytes=p.GetArray(); if(bytes.Length>4096) throw new InvalidOperationException("Native Balrog jewel evidence exceeds its bound; no automatic redrop is permitted."); return bytes; }
/// <summary>
/// Produces lowercase hex, unlike the uppercase comparison used for the assembly hash.
/// </summary>
private static string Digest(byte[] bytes) { using(SHA256 hash=SHA256.Create()) return BitConverter.ToString(hash.ComputeHash(bytes)).Replace("-","").ToLowerInvariant(); }
/// <summary>
/// Skips Corrupt and reports Outcome.None only for item instances of the prefab being materialized
/// on this thread. The prefab's template ItemData is excluded, and all other calls run normally.
/// </summary>
[HarmonyPatch] private static class PreserveGuaranteedJewels { private static MethodBase TargetMethod() => AccessTools.Method(typeof(PassiveTree.ItemCorruption),"Corrupt",new[]{typeof(ItemDrop.ItemData),typeof(System.Random),typeof(bool)}) ?? throw new MissingMethodException("PoV ItemCorruption.Corrupt"); private static bool Prefix(ItemDrop.ItemData it,ref PassiveTree.ItemCorruption.Outcome __result) { if(RiftBalrogRewards._materializing!=null&&it?.m_dropPrefab==RiftBalrogRewards._materializing&&!ReferenceEquals(it,RiftBalrogRewards._materializing.GetComponent<ItemDrop>()?.m_itemData)) { __result=PassiveTree.ItemCorruption.Outcome.None; return false; } return true; } } }
