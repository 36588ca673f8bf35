/*
 * Harmony postfix on the game's Player.Load that notifies the marketplace ledgers for the local
 * player. The character-save, dismissal and rift award handlers run only when
 * ServerCharacterOperations.Required is true or SavedServerFence accepts that player. Remote
 * player instances are ignored.
 */
using HarmonyLib;

namespace Beyond.Plugin.Integration
{
    // Native Player.Load is the post-character-load seam: profile,
    // inventory overlay, skills, and display are ready afterwards.
    [HarmonyPatch(typeof(Player), nameof(Player.Load))]
    internal static class ServerCharactersNativeLoad
    {
        private static void Postfix(Player __instance)
        {
            if (__instance == Player.m_localPlayer)
            {
                MarketplaceLedger.NativeLoaded(__instance);
                MarketplaceAccountLedger.NativeLoaded(__instance);
            }
            // The ledger calls above run for the local player even when this early return skips
            // the remaining handlers.
            if (__instance != Player.m_localPlayer ||
                (!ServerCharacterOperations.Required &&
                 !ServerCharacterOperations.SavedServerFence(__instance))) return;
            ServerCharacterOperations.NativeLoaded(__instance);
            NativeCharacterSaveObserver.DismissalCheckpointed(__instance);
            RiftPointAward.NativeLoaded(__instance);
            RiftTierAward.NativeLoaded(__instance);
            RiftClearAward.NativeLoaded(__instance);
            CharacterSave.NativeLoaded(__instance);
        }
    }
}
