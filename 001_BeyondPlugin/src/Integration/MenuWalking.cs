using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using Beyond.Core;
using Beyond.Plugin.Runtime;

namespace Beyond.Plugin.Integration;

/// <summary>
/// Walking for the chooser. While the menu owns input, the movement buttons
/// and the left stick are forwarded to the local player's controls, subject
/// to the shared other-panel, death, teleport, cutscene, and free-fly guards.
/// </summary>
[HarmonyPatch(typeof(PlayerController), "FixedUpdate")]
internal static class MenuWalking
{
    private static void Postfix(Player ___m_character)
    {
        var client = BeyondPlugin.Instance?.Runtime?.Client;
        var player = ___m_character;
        // Only the local player is driven. The checks run after the native update so these
        // controls take its place.
        if (client?.MenuOwnsInput != true || player == null ||
            player != Player.m_localPlayer)
            return;
        if (!MenuInput.CanForward(client.MenuOwnsInput, player))
            return;

        var stick = ZInput.GetJoyLeftStick();
        // Example: stick (0.2, 0.9) with Forward held gives (0.2, 1.9), which the clamp scales
        // back to length 1.
        var direction = new Vector3(
            stick.x + (ZInput.GetButton("Right") ? 1 : 0) -
                (ZInput.GetButton("Left") ? 1 : 0),
            0f,
            stick.y + (ZInput.GetButton("Forward") ? 1 : 0) -
                (ZInput.GetButton("Backward") ? 1 : 0));
        // Auto-run is cleared so it does not carry on after the menu closes.
        player.m_autoRun = false;
        player.SetControls(Vector3.ClampMagnitude(direction, 1f),
            false, false, false, false, false, false, false, false, false,
            false, false);
    }
}
