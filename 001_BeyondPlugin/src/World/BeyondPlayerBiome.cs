/*
 * Hides the real biome while the local player stands inside the isolated Beyond space. The
 * Player.UpdateBiome prefix writes Biome.None and an empty sector and skips the original. The
 * EnvMan.GetBiome prefix returns an empty sector. The minimap postfix relies on a different check,
 * the client's IsInsideBeyond flag, to label the region "Beyond". When that flag is off, it
 * restores the small label only if it still reads "Beyond".
 */
using Beyond.Plugin.Integration;
using HarmonyLib;
using UnityEngine;

namespace Beyond.Plugin.World
{
    internal static class BeyondPlayerBiome
    {
        /// <summary>
        /// Only the local player counts; other players keep their normal biome handling.
        /// </summary>
        private static bool Inside(Player player) => player != null && player == Player.m_localPlayer && BeyondSpatialIsolation.At(player.transform.position);

        [HarmonyPatch(typeof(Player), "UpdateBiome")]
        private static class PlayerBiome
        {
            private static bool Prefix(Player __instance, ref Heightmap.Biome ___m_currentBiome, ref BiomeSector ___m_currentBiomeData, ref float ___m_biomeTimer)
            {
                if (!Inside(__instance)) return true;
                ___m_currentBiome = Heightmap.Biome.None;
                ___m_currentBiomeData = BiomeSector.Empty;
                ___m_biomeTimer = 1f;
                return false;
            }
        }

        [HarmonyPatch(typeof(EnvMan), "GetBiome")]
        private static class EnvironmentBiome
        {
            private static bool Prefix(ref BiomeSector __result)
            {
                if (!Inside(Player.m_localPlayer)) return true;
                __result = BiomeSector.Empty;
                return false;
            }
        }
    }

    [HarmonyPatch(typeof(Minimap), "UpdateBiome")]
    internal static class BeyondRegionLabel
    {
        private static void Postfix(Minimap __instance, Player player)
        {
            if (player == null) return;
            if (BeyondPlugin.Instance?.Runtime?.Client?.IsInsideBeyond == true)
            {
                __instance.m_biomeNameSmall.text = "Beyond";
                __instance.m_biomeNameLarge.text = "Beyond";
            }
            else if (__instance.m_biomeNameSmall.text == "Beyond")
            {
                // Only the small label is restored, and only when it still reads "Beyond", so
                // normal biome names are never overwritten.
                __instance.m_biomeNameSmall.text = player.GetCurrentBiomeData().GetName();
            }
        }
    }
}
