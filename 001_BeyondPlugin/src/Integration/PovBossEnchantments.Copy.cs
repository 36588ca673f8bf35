/*
 * Redirects three calls inside the native boss-scroll loot postfix so Beyond creatures with a
 * usable loot alias are treated as bosses with that alias as scroll source. TargetMethod validates
 * the private nested callback and each method the transpiler touches; Transpiler then swaps each
 * call site for a local wrapper. All three wrappers consult TryAlias, which reads the creature's
 * ZDO, and fall back to the native call when no alias applies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Beyond.Core;
using Beyond.Plugin.Core;
using Beyond.Plugin.World;
using UnityEngine;

namespace Beyond.Plugin.Integration;

[HarmonyPatch]
internal static class PovBossEnchantments
{
 static MethodBase TargetMethod()
 {
  // throwOnError makes a missing nested type throw; the next check rejects it unless it is private
  // and nested directly in EnchantLoot.
  Type lootType = Pov6Compatibility.Require("Authored boss enchantment rewards").GetType("PassiveTree.RunicCraft.EnchantLoot+Death",true);
  if(lootType.DeclaringType!=typeof(PassiveTree.RunicCraft.EnchantLoot)||!lootType.IsNestedPrivate)
   throw new InvalidOperationException("Unsupported native personal boss-scroll callback identity.");
  // This exact loader must own the aliases and thresholds used below; fail if an update changes either contract.
  Pov6Compatibility.StaticMethod(typeof(PassiveTree.RunicCraft.Enchants),nameof(PassiveTree.RunicCraft.Enchants.HasBossRows),typeof(bool),new[]{typeof(string)});
  Pov6Compatibility.StaticMethod(typeof(PassiveTree.CreatureStars),nameof(PassiveTree.CreatureStars.RealBoss),typeof(bool),new[]{typeof(Character)});
  Pov6Compatibility.StaticMethod(typeof(Utils),nameof(Utils.GetPrefabName),typeof(string),new[]{typeof(GameObject)});
  return Pov6Compatibility.StaticMethod(lootType,"Postfix",typeof(void),new[]{typeof(CharacterDrop)});
 }

 [HarmonyPriority(Priority.Last)]
 static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
 {
  List<CodeInstruction> code=instructions.ToList();
  MethodInfo isBoss=AccessTools.DeclaredMethod(typeof(Character),nameof(Character.IsBoss),Type.EmptyTypes)
   ?? throw new MissingMethodException("Unsupported native Character.IsBoss scroll contract.");
  if(isBoss.IsStatic||isBoss.ReturnType!=typeof(bool))throw new MissingMethodException("Unsupported native Character.IsBoss scroll contract.");
  MethodInfo realBoss=Pov6Compatibility.StaticMethod(typeof(PassiveTree.CreatureStars),nameof(PassiveTree.CreatureStars.RealBoss),typeof(bool),new[]{typeof(Character)});
  MethodInfo prefabName=Pov6Compatibility.StaticMethod(typeof(Utils),nameof(Utils.GetPrefabName),typeof(string),new[]{typeof(GameObject)});
  // The arrays are parallel: originals[i] becomes replacements[i], and each static wrapper takes
  // the same arguments the original left on the stack, including the instance for IsBoss.
  MethodInfo[] originals={isBoss,realBoss,prefabName};
  MethodInfo[] replacements={
   Pov6Compatibility.StaticMethod(typeof(PovBossEnchantments),nameof(IsScrollBoss),typeof(bool),new[]{typeof(Character)}),
   Pov6Compatibility.StaticMethod(typeof(PovBossEnchantments),nameof(HasScrollSource),typeof(bool),new[]{typeof(Character)}),
   Pov6Compatibility.StaticMethod(typeof(PovBossEnchantments),nameof(ScrollSource),typeof(string),new[]{typeof(GameObject)})
  };
  // Each original must appear exactly once; none or several throws, so the patch fails instead of
  // redirecting only some sites.
  for(int calls=0;calls<originals.Length;calls++)
   if(code.Count(instruction=>instruction.Calls(originals[calls]))!=1)
    throw new InvalidOperationException("Unsupported native personal boss-scroll call sites: "+originals[calls].Name+".");
  foreach(CodeInstruction instruction in code)for(int calls=0;calls<originals.Length;calls++)if(instruction.Calls(originals[calls])){
   // Call is needed because every wrapper is static even where the original was an instance call;
   // editing in place keeps labels and blocks.
   instruction.opcode=OpCodes.Call;instruction.operand=replacements[calls];break;
  }
  return code;
 }

 static bool IsScrollBoss(Character body)=>TryAlias(body,out _)||body.IsBoss();
 static bool HasScrollSource(Character body)=>TryAlias(body,out _)||PassiveTree.CreatureStars.RealBoss(body);
 /// <summary>
 /// A missing Character reaches TryAlias as null and fails its first test, so the prefab name is
 /// used.
 /// </summary>
 static string ScrollSource(GameObject actor)=>TryAlias(actor.GetComponent<Character>(),out string alias)?alias:Utils.GetPrefabName(actor);

 static bool TryAlias(Character body,out string alias)
 {
  alias=""; if(!body)return false;
  ZNetView view=body.GetComponent<ZNetView>();
  if(view==null||!view.IsValid())return false;
  ZDO zdo=view.GetZDO();
  if(zdo==null)return false;
  string spawnedAlias; bool named; bool identityReady;
  // Rift-owned creatures take their alias from the run profile, are skipped at early tiers, and
  // need a run id that parses as a non-empty Guid in N format.
  if(RiftCreatures.Owned(zdo)){
   if(!RiftLootBridge.TryProfile(zdo,out RiftLootBridge.Profile run))return false;
   if(RiftTierProfile.IsEarly(run.Tier))return false;
   spawnedAlias=run.Actor.Creature.LootAlias; named=run.Actor.Named;
   identityReady=Guid.TryParseExact(run.Run,"N",out Guid play)&&play!=Guid.Empty;
  }else{
   // Other creatures need a boss floor entry for their prefab, shared realm prefabs excluded;
   // identity requires a managed creature whose stored floor and run pass NumberedIdentity.
   if(Plugin.World.SharedRealmCreatures.Is(zdo.GetPrefab()))return false;
   BossCreature configured=BossFloorDefinition.CreatureFor(zdo.GetPrefab());
   if(configured==null)return false;
   spawnedAlias=configured.LootAlias;
   named=!string.IsNullOrWhiteSpace(configured.Name);
   identityReady=PovAdapter.IsManagedCreature(zdo)&&BossEnchantmentRules.NumberedIdentity(configured.Floor,zdo.GetInt("mellarel.beyond.floor",0),zdo.GetString("mellarel.beyond.run",""));
  }
  // A name, a ready identity and a non-blank alias must hold before CanUseAlias decides, given
  // whether the enchant table has boss rows for that alias.
  if(!named||!identityReady||string.IsNullOrWhiteSpace(spawnedAlias)||!BossEnchantmentRules.CanUseAlias(named,identityReady,spawnedAlias,PassiveTree.RunicCraft.Enchants.HasBossRows(spawnedAlias)))return false;
  alias=spawnedAlias;return true;
 }
}
