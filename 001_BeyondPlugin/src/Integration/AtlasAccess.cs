/*
 * Decides whether the local player may edit the Atlas, returning false together with a reason to
 * display.
 */
using Beyond.Core;

namespace Beyond.Plugin.Integration;

internal static class AtlasAccess
{
    internal static bool CanEdit(Player player, bool developerGrant, out string reason)
    {
        // This general reason covers each early return until a more specific one replaces it; it
        // is cleared only on success.
        reason = "Stay outdoors or finish arriving at the trader refuge, and finish any preparation, payment, purchase or recovery first.";
        // The client has to report AtlasChangesAllowed as exactly true, so a missing plugin,
        // runtime or client counts as not allowed.
        if (player == null || player != Player.m_localPlayer || player.GetPlayerID() == 0 ||
            player.IsDead() || player.IsTeleporting() || player.InCutscene() ||
            BeyondPlugin.Instance?.Runtime?.Client?.AtlasChangesAllowed != true) return false;
        if (BankIntentFile.Blocked(player) || CommerceOwner.Blocked(player) || Pov6IslandTransactions.Blocked(player)) return false;
        if (AtlasRespecIntent.Blocked(player))
        {
            reason = "Atlas respec evidence is unresolved; retained for manual recovery. No automatic payment replay.";
            return false;
        }
        // Allocating needs rift-opening progress, unless the caller grants developer access or the
        // Atlas save already records developer-granted points.
        if (!developerGrant && !RiftRules.CanOpen(CharacterSave.Get(player).highest) &&
            AtlasCharacterSave.Get(player).DeveloperGranted == 0)
        {
            reason = "Complete Floor 14 to allocate Atlas points. Developer-granted points enable tree testing.";
            return false;
        }
        reason = ""; return true;
    }
}
