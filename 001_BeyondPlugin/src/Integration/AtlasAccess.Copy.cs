/*
 * Gates Atlas editing through a chain of checks. Each check returns false with a player-facing
 * reason, and only the respec and progression cases replace the generic reason.
 */
namespace Beyond.Plugin.Integration;

using Beyond.Core;

/// <summary>
/// Decides whether the local player may edit Atlas points.
/// </summary>
internal static class AtlasAccess
{
    internal static bool CanEdit(Player player, bool developerGrant, out string reason)
    {
        // This generic reason covers every early return until a more specific one replaces it.
        reason = "Stay outdoors or finish arriving at the trader refuge, and finish any preparation, payment, purchase or recovery first.";
        if (player == null || player != Player.m_localPlayer || player.GetPlayerID() == 0L
            || player.IsDead() || player.IsTeleporting() || player.InCutscene()
            || BeyondPlugin.Instance?.Runtime?.Client?.AtlasChangesAllowed != true)
            return false;
        if (BankIntentFile.Blocked(player) || CommerceOwner.Blocked(player) || Pov6IslandTransactions.Blocked(player))
            return false;
        if (AtlasRespecIntent.Blocked(player))
        {
            reason = "Atlas respec evidence is unresolved; retained for manual recovery. No automatic payment replay.";
            return false;
        }
        // Progression passes if the caller grants it, if the highest floor reached opens rifts, or
        // if the saved Atlas records developer-granted points.
        if (!developerGrant && !RiftRules.CanOpen(CharacterSave.Get(player).highest)
            && AtlasCharacterSave.Get(player).DeveloperGranted == 0)
        {
            reason = "Complete Floor 14 to allocate Atlas points. Developer-granted points enable tree testing.";
            return false;
        }
        reason = "";
        return true;
    }
}
