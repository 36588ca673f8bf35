/*
 * Selects the equipment Crafting tab for a private anvil shortly after a request. Request records
 * the container and a three-second deadline. Each Tick for that container then waits, clicks the
 * Crafting button once it is active and interactable, or cancels. The reflected getter and button
 * field are looked up on the first Tick that reaches them and cached in static fields for later
 * calls. Any failure cancels the request and logs a warning, at most once per process.
 */
using HarmonyLib;
using System;
using System.Reflection;
using Beyond.Plugin;
using UnityEngine;
using UnityEngine.UI;
using UserInterface = Valheiman.Api.Equipment;

namespace Beyond.Plugin.Integration {
/// Opens the PoV equipment Crafting layer after a Beyond UI transition creates it.
internal static class PrivateAnvilCraftingTab {
    private static Container _requested;
    private static float _until;
    private static MethodInfo _currentSheet;
    private static FieldInfo _craftButton;
    private static bool _warned;

    internal static void Request(Container container) {
        _requested = container;
        // Example: a request at unscaled time 10.0 expires at 13.0. Unscaled time keeps counting
        // while the game's time scale is changed.
        _until = Time.unscaledTime + 3f;
    }

    internal static void Cancel() { _requested = null; _until = 0f; }

    internal static void Tick(Container container) {
        if (_requested == null) return;
        // A change of container, pairing, inventory visibility or shown anvil drops the request at
        // once rather than waiting for the deadline.
        if (container != _requested || !PrivateRunicSession.Paired(container, Player.m_localPlayer) ||
            !InventoryGui.IsVisible() || !ReferenceEquals(PrivateBeyondAnvil.Shown, container)) { Cancel(); return; }
        try {
            if (!UserInterface.On || !string.IsNullOrEmpty(UserInterface.HostedBy)) { Cancel(); return; }
            if (Time.unscaledTime >= _until) throw new InvalidOperationException(
                "The equipment Crafting button did not become ready.");
            if (_currentSheet == null) {
                var module = Pov6Compatibility.Require("Private anvil Crafting tab", "equipment");
                var module2 = module.GetType("PassiveTree.Gear.Module", true);
                var sheet2 = module.GetType("PassiveTree.Gear.Sheet", true);
                var current = Pov6Compatibility.StaticMethod(module2, "get_CurrentSheet", sheet2);
                var button = AccessTools.DeclaredField(sheet2, "craftLayerButton");
                if (button == null || button.IsStatic || button.FieldType != typeof(GameObject))
                    throw new MissingFieldException("Unsupported PoV equipment Crafting button.");
                _craftButton = button;
                _currentSheet = current;
            }
            var sheet = _currentSheet.Invoke(null, null);
            if (sheet == null) return;  // Equipment construction is still in progress.
            var gameObject = _craftButton.GetValue(sheet) as GameObject;
            var selectable = gameObject == null ? null : gameObject.GetComponent<Button>();
            if (selectable == null || !selectable.gameObject.activeInHierarchy || !selectable.IsInteractable())
                return;
            // Clearing the request first means the click fires at most once per request, because
            // later Ticks return at the null check.
            Cancel();
            selectable.onClick.Invoke();
        } catch (Exception exception) {
            Cancel();
            if (!_warned) {
                _warned = true;
                Debug.LogWarning("Beyond could not select the anvil Crafting tab: " +
                                 exception.GetBaseException().Message);
            }
        }
    }
}
}
