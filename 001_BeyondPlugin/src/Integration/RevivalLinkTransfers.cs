/*
 * Harmony patches on the stats assembly. One patch tracks a per-thread depth counter around two
 * damage-routing methods. The other filters `DonorsOf` results, dropping players
 * `RevivalPlayer.BlocksActions` reports, but only while that depth is above zero.
 */
using System.Collections.Generic;
using HarmonyLib;
using Beyond.Core;

namespace Beyond.Plugin.Integration
{
    // While damage is being routed through a teammate life link, downed
    // players are dropped from the link's donors.
    internal static class RevivalLinkTransfers
    {
        /// <summary>
        /// Per thread, and it counts nesting, so overlapping patched calls on different threads do
        /// not affect each other.
        /// </summary>
        [System.ThreadStatic]
        private static int _damageSelectionDepth;
        internal static bool IsPayment(HitData hit)
        {
            return hit!=null&&PassiveTree.AllyLinks.IsTransferred(hit);
        }
        [HarmonyPatch]
        private static class DamageSelection
        {
            private static IEnumerable<System.Reflection.MethodBase>TargetMethods()
            {
                // Methods are resolved by reflection, and `GetType(..., true)` throws when a type
                // is absent, so patching fails rather than skipping.
                var stats=Pov6Compatibility.Require("Teammate revival link transfers","stats");
                yield return Pov6Compatibility.StaticMethod(
                    stats.GetType("PassiveTree.LinkWardenNet",true),"Bearer",
                    typeof(Player),new[]{typeof(Character),typeof(int)});
                yield return Pov6Compatibility.StaticMethod(
                    stats.GetType("PassiveTree.AllyLinks+TakeForAlly",true),"Prefix",
                    typeof(void),new[]{typeof(Character),typeof(HitData)});
            }
            /// <summary>
            /// Saves the prior depth and increments it; `Finalizer` restores that value even when
            /// the target throws. For example, 0 becomes 1 inside and returns to 0.
            /// </summary>
            private static void Prefix(out int __state)
            { __state=_damageSelectionDepth; _damageSelectionDepth++; }
            private static void Finalizer(int __state)
            { _damageSelectionDepth=__state; }
        }
        [HarmonyPatch]
        private static class Donors
        {
            private static System.Reflection.MethodBase TargetMethod()
            {
                var stats=Pov6Compatibility.Require("Teammate revival link donors","stats");
                return Pov6Compatibility.StaticMethod(
                    stats.GetType("PassiveTree.AllyLinks",true),"DonorsOf",
                    typeof(IEnumerable<(Player Player,PassiveTree.AllyLinks.Packet Packet)>),
                    new[]{typeof(Character)});
            }
            private static void Postfix(ref IEnumerable<(Player Player,PassiveTree.AllyLinks.Packet Packet)> __result)
            {
                // The depth is checked when `DonorsOf` returns, so a filtered sequence enumerated
                // later still drops downed players.
                if(_damageSelectionDepth>0&&__result!=null)
                    __result=WithoutDowned(__result);
            }
            private static IEnumerable<(Player Player,PassiveTree.AllyLinks.Packet Packet)> WithoutDowned(
                IEnumerable<(Player Player,PassiveTree.AllyLinks.Packet Packet)>candidates)
            {
                foreach(var candidate in candidates)
                    if(!RevivalPlayer.BlocksActions(candidate.Player))yield return candidate;
            }
        }
    }
}
