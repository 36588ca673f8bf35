/*
 * Decides whether keyboard and UI input belong to the Beyond menu. SoleRequest reads Jötunn's
 * private input-block counter by reflection and is true only at a count of exactly one.
 * OtherUiExcept reports game panels and focused text fields. CanForward combines these with
 * player-state checks through MenuMovementPolicy. A Harmony prefix on Menu.Update skips the game's
 * pause menu update in any frame where Escape belongs to the Beyond menu. ClosingWithEscape marks
 * the current frame, so that skip still applies after the menu has closed in that frame.
 */
using HarmonyLib;
using System;
using System.Linq;
using System.Reflection;
using Beyond.Core;
using Beyond.Plugin.Runtime;
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Beyond.Plugin.Integration;

/// <summary>
/// Global audit of Jötunn's shared input-block request count. Exactly one
/// request identifies the mounted Beyond menu; any other request denies
/// ownership.
/// </summary>
internal static class MenuInput
{
    /// <summary>
    /// Null when the field cannot be found, and then SoleRequest is false.
    /// </summary>
    private static readonly FieldInfo? Requests = typeof(GUIManager)
        .GetField("InputBlockRequests",
            BindingFlags.NonPublic | BindingFlags.Static);

    /// <summary>
    /// Exact match: the main key must go down this frame with every required modifier held and no
    /// other modifier held. Example: with Ctrl+B configured, Ctrl+Shift+B returns false.
    /// </summary>
    internal static bool ShortcutDown(KeyboardShortcut shortcut)
    {
        var key = shortcut.MainKey;
        var input = UnityInput.Current;
        if (key == KeyCode.None || !input.GetKeyDown(key))
            return false;

        var required = shortcut.Modifiers.ToArray();
        foreach (var modifier in required)
        {
            if (!input.GetKey(modifier))
                return false;
        }
        foreach (var control in ControlKeys)
        {
            // The main key itself is excluded, so a modifier can serve as the main key.
            if (control != key && input.GetKey(control) &&
                !required.Contains(control))
                return false;
        }
        return true;
    }

    private static bool SoleRequest => Requests?.GetValue(null) is int count &&
        count == 1;

    internal static bool OtherUi => OtherUiExcept(null);

    /// <summary>
    /// Treats editable text focused anywhere outside <paramref name="owner"/>
    /// as owning input.
    /// </summary>
    internal static bool OtherUiExcept(GameObject? owner)
    {
        var current = EventSystem.current;
        var focus = current != null ? current.currentSelectedGameObject : null;
        var ownerFocused = owner != null && focus != null &&
            focus.transform.IsChildOf(owner.transform);
        if (Chat.instance?.HasFocus() == true || Console.IsVisible() ||
            Menu.IsVisible() || TextInput.instance?.m_panel.activeSelf == true ||
            StoreGui.IsVisible() || Minimap.IsOpen() ||
            TextViewer.instance?.IsVisible() == true ||
            InventoryGui.instance?.IsContainerOpen() == true ||
            PlayerCustomizaton.IsBarberGuiVisible() || UnifiedPopup.IsVisible() ||
            ZNet.instance?.InPasswordDialog() == true ||
            ZNet.instance?.InConnectingScreen() == true ||
            Hud.InRadial() || Hud.IsPieceSelectionVisible() ||
            Hud.instance?.m_buildUi.SearchFieldFocused == true)
            return true;

        // A text field inside owner does not count as other UI.
        return TextFieldFocused(focus) && !ownerFocused;
    }

    private static bool TextFieldFocused(GameObject? focus)
    {
        if (focus == null)
            return false;
        var legacy = focus.GetComponent<InputField>();
        if (legacy != null && legacy.isFocused)
            return true;
        var tmp = focus.GetComponent<TMPro.TMP_InputField>();
        return tmp != null && tmp.isFocused;
    }

    internal static bool CanForward(bool ownsInput, Player player)
    {
        return MenuMovementPolicy.Allow(
            ownsInput, SoleRequest, OtherUi,
            !player.IsDead() && !player.IsTeleporting() &&
            !player.InCutscene() && !GameCamera.InFreeFly());
    }

    // shift/alt/control, left-right variants, and AltGr
    private static readonly KeyCode[] ControlKeys =
    {
        KeyCode.LeftShift, KeyCode.RightShift,
        KeyCode.LeftAlt, KeyCode.RightAlt,
        KeyCode.LeftControl, KeyCode.RightControl,
        KeyCode.AltGr,
    };

    /// <summary>
    /// -1 matches no frame.
    /// </summary>
    private static int _escapeClosedFrame = -1;

    [HarmonyPatch(typeof(Menu), "Update")]
    private static class PauseDismissal
    {
        /// <summary>
        /// Returning false skips the game's Menu.Update. It runs when the pause menu is already
        /// active or when Escape is not the Beyond menu's.
        /// </summary>
        private static bool Prefix() =>
            Menu.IsActive() || !EscapeBelongsToMenu;
    }

    private static bool EscapeBelongsToMenu
    {
        get
        {
            if (_escapeClosedFrame == Time.frameCount)
                return true;

            return (BeyondPlugin.Instance?.Runtime?.Client?.MenuOwnsInput ==
                    true) &&
                SoleRequest &&
                !(MarketplaceView.OwnsInput ?
                    OtherUiExcept(MarketplaceView.InputOwner) : OtherUi) &&
                Input.GetKeyDown(KeyCode.Escape);
        }
    }

    internal static void ClosingWithEscape() =>
        _escapeClosedFrame = Time.frameCount;
}
