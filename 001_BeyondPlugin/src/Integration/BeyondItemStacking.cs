/*
 * Lets the external stacking rules treat the Beyond origin key as bookkeeping when two items are
 * compatible. A prefix on SameData sets a thread-static flag when both items stack and have
 * prefabs, share the cheated flag, at least one has an origin, and ItemOrigin.StackBookkeeping
 * accepts the pair. A finalizer restores the previous value. While the flag is set, the
 * Bookkeeping postfix reports the origin key as bookkeeping.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace Beyond.Plugin.Integration;

internal static class BeyondItemStacking
{
    [ThreadStatic]
    private static bool _originBookkeeping;

    /// <summary>
    /// The type is looked up on each access; both TargetMethod implementations throw if the method
    /// they need is absent.
    /// </summary>
    private static Type Rules =>
        BepInEx.Bootstrap.Chainloader.PluginInfos["treextr.pathofvalheiman"].Instance.GetType().Assembly
            .GetType("PassiveTree.StackRules", true);

    private static bool Eligible(ItemDrop.ItemData a, ItemDrop.ItemData b)
    {
        if (a?.m_shared == null || b?.m_shared == null ||
            a.m_shared.m_maxStackSize <= 1 || b.m_shared.m_maxStackSize <= 1 ||
            a.m_cheated != b.m_cheated || a.m_dropPrefab == null || b.m_dropPrefab == null)
            return false;
        var left = Origin(a);
        var right = Origin(b);
        // Neither item has an origin, so there is nothing to relax and the flag stays off.
        if (left == null && right == null) return false;
        return Beyond.Core.ItemOrigin.StackBookkeeping(Utils.GetPrefabName(a.m_dropPrefab),
            left, Utils.GetPrefabName(b.m_dropPrefab), right);
    }

    internal static string Origin(ItemDrop.ItemData item)
    {
        if (item.m_customData == null || !item.m_customData.TryGetValue(
            "mellarel.beyond.origin.v1", out var value)) return null;
        // A null stored value comes back as an empty string, so the key still counts as present.
        return value ?? "";
    }

    [HarmonyPatch]
    private static class MetadataScope
    {
        private static System.Reflection.MethodBase TargetMethod()
        {
            var method = AccessTools.Method(Rules, "SameData",
                new[] { typeof(ItemDrop.ItemData), typeof(ItemDrop.ItemData) });
            if (method == null || !method.IsStatic || method.ReturnType != typeof(bool))
                throw new System.MissingMethodException("PoV stack metadata comparison missing.");
            return method;
        }

        [HarmonyPriority(Priority.First)]
        private static void Prefix(ItemDrop.ItemData __0, ItemDrop.ItemData __1, out bool __state)
        {
            __state = _originBookkeeping;
            _originBookkeeping = Eligible(__0, __1);
        }

        /// <summary>
        /// Restoring the saved value keeps nested comparisons correct even when SameData throws.
        /// </summary>
        private static void Finalizer(bool __state) => _originBookkeeping = __state;
    }

    [HarmonyPatch]
    private static class OriginBookkeeping
    {
        private static System.Reflection.MethodBase TargetMethod()
        {
            var method = AccessTools.Method(Rules, "Bookkeeping", new[] { typeof(string) });
            if (method == null || !method.IsStatic || method.ReturnType != typeof(bool))
                throw new System.MissingMethodException("PoV stack bookkeeping classification missing.");
            return method;
        }

        private static void Postfix(string __0, ref bool __result)
        {
            if (_originBookkeeping && __0 == "mellarel.beyond.origin.v1") __result = true;
        }
    }
}
