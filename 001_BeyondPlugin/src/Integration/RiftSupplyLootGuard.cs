/*
 * Keeps Rift supply chests out of the loot library's chest handling, identifying them by their
 * RiftSupplyChest component. One prefix makes world-chest classification report false for them;
 * another skips chest reward generation for them. Other containers pass through to the originals.
 * Targets are resolved through Pov6Compatibility when patching, and priority 800 places these
 * prefixes ahead of default-priority ones.
 */
using System;
using System.Reflection;
using Beyond.Plugin.World;
using HarmonyLib;

namespace Beyond.Plugin.Integration
{
    internal static class RiftSupplyLootGuard
    {
        private static bool IsSupply(Container container)
            => container != null && container.GetComponent<RiftSupplyChest>() != null;

        /// <summary>
        /// Resolves a static method on the named type that takes one Container and returns the
        /// given type. GetType(owner, true) throws if the type is absent.
        /// </summary>
        private static MethodInfo Method(string owner, string name, Type result)
            => Pov6Compatibility.StaticMethod(
                Pov6Compatibility.Require("Rift supply chest loot isolation").GetType(owner, true),
                name, result, typeof(Container));

        [HarmonyPatch]
        private static class WorldChestClassification
        {
            private static MethodBase TargetMethod()
                => Method("PassiveTree.WorldChests", "IsWorld", typeof(bool));
            [HarmonyPriority(800)]
            private static bool Prefix(Container __0, ref bool __result)
            {
                if (!IsSupply(__0)) return true;
                __result = false;
                return false;
            }
        }

        [HarmonyPatch]
        private static class ChestRewards
        {
            private static MethodBase TargetMethod()
                => Method("PassiveTree.Loot.LootDrops", "Chest", typeof(void));
            [HarmonyPriority(800)]
            private static bool Prefix(Container __0) => !IsSupply(__0);
        }
    }
}
