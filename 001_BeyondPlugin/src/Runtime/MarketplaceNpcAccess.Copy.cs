/*
 * Decides whether the local player may use the marketplace NPC, returning an empty string when
 * allowed or the text to show when not. The checks run in a fixed order. First the character and
 * its loaded account must match the current world and epoch. Then world boss progression must
 * allow the first Rift tier, and finally the account's highest Rift progress must let tier 1 open.
 */
using Beyond.Core;

namespace Beyond.Plugin.Runtime
{
    internal static class MarketplaceNpcAccess
    {
        private const string Loading = "Wait for your character's Rift progress to finish loading.";
        private const string Locked = "Unlock Rift Tier 1 with this character to use Beyond Market.";
        private const string BossLocked = "Conquer your world, then come again.";

        internal static bool Allows(Player player, TrialState state)
        {
            return BlockedReason(player, state).Length == 0;
        }

        internal static string BlockedReason(Player player, TrialState state)
        {
            bool ignored;
            return BlockedReason(player, state, out ignored);
        }

        internal static string BlockedReason(Player player, TrialState state, out bool worldBossesLocked)
        {
            worldBossesLocked = false;
            CharacterAccount account;
            // Any mismatch here is reported as still loading: another player, no network instance,
            // a different world or a stale character epoch. account is only read after
            // TryGetLoadedAccount has succeeded.
            if (player == null || player != Player.m_localPlayer || player.GetPlayerID() == 0L ||
                state == null || !state.characterReady || ZNet.instance == null ||
                state.world != ZNet.instance.GetWorldUID() ||
                !Plugin.Integration.CharacterSave.TryGetLoadedAccount(player, out account) ||
                state.characterEpoch != account.epoch)
                return L.Text(Loading);
            if (!ServerBossProgression.AllowsRift(
                state.LocalBossTier, 1, state.LocalYagluth,
                state.lockFloorsBehindBossProgression))
            {
                // Only this branch sets the flag, so callers can tell the boss lock apart from the
                // other reasons.
                worldBossesLocked = true;
                return L.Text(BossLocked);
            }
            if (!ServerBossProgression.RiftCanOpen(
                account.highest, account.HighestRiftTier, 1))
                return L.Text(Locked);
            return "";
        }
    }
}
