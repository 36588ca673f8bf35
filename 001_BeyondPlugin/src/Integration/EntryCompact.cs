/*
 * Keeps shop discovery state current and defines which extended price array lengths are
 * recognized. Two Harmony patches on Player bump ShopDiscovery.Revision: on AddKnownItem only when
 * the prefix saw the local player about to learn a material not yet known, and on every
 * ResetCharacterKnownItems. ShopQuoteRules lists the accepted extended counts and marks the tail
 * of a 226-entry array as unusable.
 */
using HarmonyLib;
using UnityEngine;
using Beyond.Core;

namespace Beyond.Plugin.Integration
{
[HarmonyPatch(typeof(Player),"AddKnownItem")]
internal static class ShopDiscoveryRefreshPatch{private static void Prefix(Player __instance,ItemDrop.ItemData __0,out bool __state)=>__state=__instance==Player.m_localPlayer&&__0?.m_shared!=null&&!__instance.IsKnownMaterial(__0.m_shared.m_name);private static void Postfix(Player __instance,bool __state){if(__state)ShopDiscovery.Invalidate(__instance);}}
[HarmonyPatch(typeof(Player),"ResetCharacterKnownItems")]
internal static class ShopDiscoveryResetRefreshPatch{private static void Postfix(Player __instance)=>ShopDiscovery.Invalidate(__instance);}

internal static class ShopQuoteRules
{
internal const int LegacyExtendedCount=177;internal const int Pov6ExtendedCount=221;internal const int PreRecreationExtendedCount=224;internal const int PreMirroringExtendedCount=225;internal const int PrePremiumChiselExtendedCount=225;internal const int SplitBranchExtendedCount=226;internal const int PreEmpoweredTabletExtendedCount=227;
/// <summary>
/// Only a count of 226 has an ambiguous tail; index 225 is rejected there even though it is in
/// range.
/// </summary>
internal static bool AmbiguousTail(int index,int count)=>count==SplitBranchExtendedCount&&index>=225;
/// <summary>
/// The current count must be at least 177, and the snapshot count may not exceed it and must be a
/// listed count or the current one; for example a current count of 230 accepts 226 but not 223.
/// </summary>
internal static bool Supports(int count,int currentCount)=>currentCount>=LegacyExtendedCount&&count<=currentCount&&(count==LegacyExtendedCount||count==Pov6ExtendedCount||count==PreRecreationExtendedCount||count==PreMirroringExtendedCount||count==SplitBranchExtendedCount||count==PreEmpoweredTabletExtendedCount||count==currentCount);
internal static bool Contains(int priceIndex,int count)=>priceIndex>=0&&priceIndex<count&&!AmbiguousTail(priceIndex,count);
}
}
