/*
 * Harmony prefixes that run first keep rift supply chests out of the external chest loot system.
 * Any container carrying RiftSupplyChest is reported as not being a world chest, and chest reward
 * generation is skipped for it. Both targets are resolved by type and method name through
 * reflection.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Beyond.Plugin.World;
namespace Beyond.Plugin.Integration;
internal static class RiftSupplyLootGuard{
static bool IsSupply(Container container)=>container!=null
	&&container.GetComponent<RiftSupplyChest>()!=null;
static MethodInfo Method(string owner,string name,Type result){
	Assembly pov=Pov6Compatibility.Require("Rift supply chest loot isolation");
	Type type=pov.GetType(owner,true);
	return Pov6Compatibility.StaticMethod(type,name,result,typeof(Container));}
[HarmonyPatch]private static class WorldChestClassification{
	static MethodBase TargetMethod()=>Method(
		"PassiveTree.WorldChests","IsWorld",typeof(bool));
	[HarmonyPriority(Priority.First)]
	static bool Prefix(Container __0,ref bool __result){
	if(!IsSupply(__0))return true;__result=false;return false;}}
[HarmonyPatch]private static class ChestRewards{
	static MethodBase TargetMethod()=>Method(
		"PassiveTree.Loot.LootDrops","Chest",typeof(void));
	[HarmonyPriority(Priority.First)]
	static bool Prefix(Container __0)=>!IsSupply(__0);}}
