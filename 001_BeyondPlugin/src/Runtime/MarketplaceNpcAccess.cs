/*
 * Decides whether the local player may use the market NPC, returning an empty string when allowed
 * or a localized reason otherwise. Checks run in order: character, world and save readiness first,
 * then world-boss progression for Rift tier 1, then whether the account can open Rift tier 1.
 */
using Beyond.Core;
using Beyond.Plugin.Integration;

namespace Beyond.Plugin.Runtime;

internal static class MarketplaceNpcAccess
{
    private const string Loading = "Wait for your character's Rift progress to finish loading.";
    private const string Locked = "Unlock Rift Tier 1 with this character to use Beyond Market.";
    private const string BossLocked = "Conquer your world, then come again.";

    internal static bool Allows(Player player, TrialState state) =>
        BlockedReason(player, state).Length == 0;

    internal static string BlockedReason(Player player, TrialState state) =>
        BlockedReason(player, state, out _);

    internal static string BlockedReason(
        Player player, TrialState state, out bool worldBossesLocked)
    {
        worldBossesLocked = false;
        // Every readiness failure gives the loading message: the player must be local with a
        // nonzero id, and the state must be ready for this world and match the loaded save's
        // epoch.
        if (player == null || player != Player.m_localPlayer || player.GetPlayerID() == 0L ||
            state == null || !state.characterReady || ZNet.instance == null ||
            state.world != ZNet.instance.GetWorldUID() ||
            !CharacterSave.TryGetLoadedAccount(player, out var account) ||
            state.characterEpoch != account.epoch)
            return L.Text(Loading);
        if (!ServerBossProgression.AllowsRift(
                state.LocalBossTier, 1, state.LocalYagluth,
                state.lockFloorsBehindBossProgression))
        {
            // Only this branch sets the out flag, so callers can tell the boss-progression block
            // apart from the others.
            worldBossesLocked = true;
            return L.Text(BossLocked);
        }

        return ServerBossProgression.RiftCanOpen(
            account.highest, account.HighestRiftTier, 1) ? "" : L.Text(Locked);
    }
}
