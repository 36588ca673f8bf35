/*
 * Decides which private workshop changes count as ordinary, and before each player save calls
 * PromoteOrdinaryBeforeSave on the anvil and then the runic chest.
 */
using HarmonyLib;

namespace Beyond.Plugin.Integration {
    internal static class PrivateWorkshopSavePolicy {
        /// <summary>
        /// Ordinary only for the listed kinds, and never while the server holds authority or a rune
        /// is armed.
        /// </summary>
        internal static bool Ordinary(string kind,bool serverAuthority,bool runeArmed) {
            return !serverAuthority && !runeArmed && (kind=="deposit" || kind=="withdraw"
                || kind=="slots" || kind=="inventory-selection" || kind=="inventory-transfer"
                || kind=="native-transfer");
        }
    }

    [HarmonyPatch(typeof(Player),"Save",typeof(ZPackage))]
    internal static class PrivateWorkshopSaveTiming {
        /// <summary>
        /// Priority 1600 is above Harmony's default of 400, so this prefix runs ahead of
        /// default-priority prefixes on Player.Save.
        /// </summary>
        [HarmonyPriority(1600)]
        private static void Prefix(Player __instance) {
            PrivateBeyondAnvil.PromoteOrdinaryBeforeSave(__instance);
            PrivateRunicChest.PromoteOrdinaryBeforeSave(__instance);
        }
    }
}
