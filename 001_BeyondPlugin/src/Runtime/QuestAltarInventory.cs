/*
 * Temporarily takes over the game's native InventoryGui so a quest altar can accept one item
 * dragged from the local player's own inventory. Validate resolves and caches reflection handles
 * for private drag fields, the animator, SetupDragItem and three static mode flags from a
 * compatibility assembly. The constructor refuses to start while the inventory is visible, a
 * container is open or another item mode is active; it then opens the inventory and hides the
 * crafting panel, and Dispose undoes this. Current is the ownership test that Owns, TryTakeDrag
 * and Dragging repeat on each call. Nested Harmony patches report native Hide and Show to
 * QuestAltarView and block native actions whenever it asks.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Beyond.Plugin.Runtime {
    internal sealed class QuestAltarInventory : IDisposable {
        /// <summary>
        /// Reflection handles shared by all instances. Validate assigns them only after every
        /// lookup has succeeded, so a failed lookup leaves all of them null.
        /// </summary>
        private static FieldInfo _dragItem;
        private static FieldInfo _dragInventory;
        private static FieldInfo _dragAmount;
        private static FieldInfo _dragVisual;
        private static FieldInfo _animator;
        private static MethodInfo _clearDrag;
        private static MethodInfo _enchantOpen;
        private static Func<bool> _identifyArmed;
        private static Func<bool> _trashActive;
        /// <summary>
        /// The player and bag are captured at construction. Current compares them by reference, so
        /// a different local player or inventory ends this instance's ownership.
        /// </summary>
        private readonly Player _owner;
        private readonly Inventory _bag;
        private readonly GameObject _crafting;
        private readonly bool _craftingWasActive;
        /// <summary>
        /// Set only after the native Show call succeeds. Dispose reads it to decide whether this
        /// instance opened the inventory and may hide it.
        /// </summary>
        private bool _ownsNative;
        private bool _disposed;

        internal InventoryGui Gui { get; }

        /// <summary>
        /// Ownership holds only while this instance is undisposed and owns the native window. Gui
        /// must still be the live InventoryGui instance and the owner still the local player with
        /// the same inventory object. No container may be open, and the cached animator must report
        /// visible. Reading the animator requires Validate to have run, which the constructor
        /// guarantees.
        /// </summary>
        internal bool Current {
            get {
                return !_disposed && _ownsNative
                    && Gui != null && Gui == InventoryGui.instance
                    && _owner != null && _owner == Player.m_localPlayer
                    && (object)_owner.GetInventory() == (object)_bag
                    && !Gui.IsContainerOpen()
                    && _animator.GetValue(Gui) is Animator animator
                    && animator.GetBool("visible");
            }
        }

        /// <summary>
        /// _clearDrag is assigned last and marks success, so later calls return at once. If a
        /// lookup throws, nothing is cached and the next call tries again from the start.
        /// </summary>
        internal static void Validate() {
            if (_clearDrag != null) {
                return;
            }
            FieldInfo item = Field("m_dragItem", typeof(ItemDrop.ItemData));
            FieldInfo inventory = Field("m_dragInventory", typeof(Inventory));
            FieldInfo amount = Field("m_dragAmount", typeof(int));
            FieldInfo visual = Field("m_dragGo", typeof(GameObject));
            FieldInfo animator = Field("m_animator", typeof(Animator));
            // The three-argument SetupDragItem is later invoked with null, null and 1 to clear the
            // current drag, so its exact signature is checked here.
            MethodInfo clear = AccessTools.DeclaredMethod(typeof(InventoryGui),
                "SetupDragItem",
                new[] { typeof(ItemDrop.ItemData), typeof(Inventory),
                    typeof(int) });
            if (clear == null || clear.IsStatic
                    || clear.ReturnType != typeof(void)) {
                throw new MissingMethodException("Unsupported native inventory drag contract.");
            }
            Assembly pov = Integration.Pov6Compatibility.Require(
                "Quest altar inventory");
            Type identify = pov.GetType("PassiveTree.Identify", true);
            Type trash = pov.GetType("PassiveTree.UI.TrashMode", true);
            Type enchant = pov.GetType("PassiveTree.UI.EnchantWindow", true);
            MethodInfo armed = Integration.Pov6Compatibility.StaticMethod(
                identify, "get_Armed", typeof(bool));
            MethodInfo markedTrash = Integration.Pov6Compatibility.StaticMethod(
                trash, "get_Active", typeof(bool));
            MethodInfo open = Integration.Pov6Compatibility.StaticMethod(
                enchant, "get_Open", typeof(bool));
            // The two flag getters are bound as delegates, while the enchant getter is kept as a
            // MethodInfo and called through Invoke in OtherItemMode.
            _identifyArmed = (Func<bool>)Delegate.CreateDelegate(
                typeof(Func<bool>), armed);
            _trashActive = (Func<bool>)Delegate.CreateDelegate(
                typeof(Func<bool>), markedTrash);
            _enchantOpen = open;
            _dragItem = item;
            _dragInventory = inventory;
            _dragAmount = amount;
            _dragVisual = visual;
            _animator = animator;
            _clearDrag = clear;
        }

        /// <summary>
        /// Accepts only a field declared on InventoryGui itself that is an instance field of
        /// exactly the expected type. Anything else throws, naming the field.
        /// </summary>
        private static FieldInfo Field(string name, Type expected) {
            FieldInfo info = AccessTools.DeclaredField(typeof(InventoryGui), name);
            if (info == null || info.IsStatic || info.FieldType != expected) {
                throw new MissingFieldException(
                    "Unsupported native inventory field: " + name);
            }
            return info;
        }

        /// <summary>
        /// Calls Validate first, so it works before any instance exists. Returns true if identify
        /// is armed, trash mode is active or the enchant window is open.
        /// </summary>
        internal static bool OtherItemMode() {
            Validate();
            return _identifyArmed() || _trashActive()
                || (bool)_enchantOpen.Invoke(null, null);
        }

        /// <summary>
        /// Starts true. Once RelinquishCrafting clears it, Dispose leaves the crafting panel
        /// exactly as it finds it.
        /// </summary>
        private bool _ownsCrafting = true;
        internal QuestAltarInventory(InventoryGui gui, Player owner) {
            Validate();
            // The inventory must not already be visible, because this constructor opens it itself
            // and must be the one that owns it.
            if (gui == null || owner == null || owner != Player.m_localPlayer
                    || InventoryGui.IsVisible() || gui.IsContainerOpen()
                    || OtherItemMode()) {
                throw new InvalidOperationException(
                    "Close other inventory windows and item modes before using the altar.");
            }
            if (gui.m_player == null || gui.m_crafting == null
                    || gui.m_playerGrid == null
                    || gui.m_playerGrid.m_elementPrefab == null) {
                throw new InvalidOperationException(
                    "The native inventory item slot is unavailable.");
            }
            Gui = gui;
            _owner = owner;
            _bag = owner.GetInventory();
            _crafting = gui.m_crafting.gameObject;
            // The crafting panel's state is recorded before Show, so Dispose can restore the value
            // it had before the altar took over.
            _craftingWasActive = _crafting.activeSelf;
            try {
                // Show establishes the native target, icons, text, and
                // animation before the compatibility modes that were just
                // verified to be closed. Only the optional crafting panel is
                // restored by this interface's surface separately.
                gui.Show(null, 1);
                _ownsNative = true;
                _crafting.SetActive(false);
            } catch {
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// The item must sit at the given cell and appear exactly once in the bag by reference. It
        /// must also be the item that the bag reports at that cell. If the same reference appears
        /// twice, count is 2 and the result is false.
        /// </summary>
        internal bool Owns(ItemDrop.ItemData item, Vector2i cell) {
            if (!Current || item == null || item.m_gridPos != cell) {
                return false;
            }
            int count = 0;
            foreach (ItemDrop.ItemData owned in _bag.GetAllItems()) {
                if ((object)owned == (object)item) {
                    count++;
                }
            }
            return count == 1 && (object)_bag.GetItemAt(cell.x, cell.y) == (object)item;
        }

        /// <summary>
        /// Clears the native drag and hands the dragged item to the caller. It does not remove the
        /// item from _bag. Fails without side effects whenever QuestAltarService is busy or another
        /// item mode is active.
        /// </summary>
        internal bool TryTakeDrag(out ItemDrop.ItemData item) {
            item = null;
            if (!Current || QuestAltarService.Busy || OtherItemMode()) {
                return false;
            }
            if (!(_dragItem.GetValue(Gui) is ItemDrop.ItemData dragged)
                    || _dragInventory.GetValue(Gui) != (object)_bag) {
                return false;
            }
            // The altar consumes this grab at the native drop site. Insisting
            // on the exact seen drag target prevents any Split Utility partial
            // request from becoming a world mutation through the altar.
            if (!(_dragAmount.GetValue(Gui) is int amount) || amount != 1
                    || dragged.m_stack != 1
                    || !(_dragVisual.GetValue(Gui) is GameObject visual)
                    || visual == null || !Owns(dragged, dragged.m_gridPos)) {
                return false;
            }
            _clearDrag.Invoke(Gui, new object[] { null, null, 1 });
            item = dragged;
            return true;
        }

        internal bool Dragging {
            get { return Current && _dragItem.GetValue(Gui) != null; }
        }

        internal void RelinquishCrafting() {
            _ownsCrafting = false;
        }

        /// <summary>
        /// Safe to call more than once: the second call returns at once. Ownership is dropped
        /// before any restore step. The crafting panel is re-enabled only if Gui is still the live
        /// instance, no container is open, crafting has not been relinquished, no other item mode
        /// is active and the panel is currently off. Any exception in that step is swallowed.
        /// </summary>
        internal void Dispose(bool closeNative) {
            if (_disposed) {
                return;
            }
            _disposed = true;
            bool native = _ownsNative;
            _ownsNative = false;
            if (Gui != null && Gui == InventoryGui.instance
                    && !Gui.IsContainerOpen() && _ownsCrafting) {
                try {
                    if (!OtherItemMode() && _crafting != null
                            && !_crafting.activeSelf) {
                        _crafting.SetActive(_craftingWasActive);
                    }
                } catch {
                }
            }
            // Hide runs only if this instance opened the inventory. The Hide postfix then reports
            // to QuestAltarView, and if that leads back to Dispose, the _disposed flag makes the
            // call return at once.
            if (closeNative && native && Gui != null
                    && Gui == InventoryGui.instance && !Gui.IsContainerOpen()) {
                Gui.Hide();
            }
        }

        public void Dispose() {
            Dispose(true);
        }

        [HarmonyPatch(typeof(InventoryGui), "Hide")]
        private static class NativeHidden {
            private static void Postfix(InventoryGui __instance) {
                QuestAltarView.NativeInventoryEnded(__instance, false);
            }
        }

        // Show may replace Gui.m_item/icon/title/crafting with another
        // interface. The verified tail patch catches self-replacement;
        // the ownership check above proves no authority is inherited.
        [HarmonyPatch(typeof(InventoryGui), "Show")]
        private static class NativeReplaced {
            private static void Postfix(InventoryGui __instance) {
                QuestAltarView.NativeInventoryEnded(__instance, true);
            }
        }

        /// <summary>
        /// Finds a non-public nested type and returns its static Prefix with the given return and
        /// parameter types. The result is itself patched, so another mod's prefix gets a prefix
        /// here. A missing nested type throws MissingMemberException.
        /// </summary>
        private static MethodInfo ItemModePrefix(Type owner, string nested,
                Type result, params Type[] arguments) {
            Type guard = owner.GetNestedType(nested, BindingFlags.NonPublic)
                ?? throw new MissingMemberException(owner.FullName, nested);
            return Integration.Pov6Compatibility.StaticMethod(
                guard, "Prefix", result, arguments);
        }

        [HarmonyPatch(typeof(InventoryGui), "OnSelectedItem")]
        private static class BusySelection {
            /// <summary>
            /// Priority 2000 places this prefix ahead of lower-priority prefixes, and returning
            /// false skips the original method.
            /// </summary>
            [HarmonyPriority(2000)]
            private static bool Prefix(InventoryGui __instance) {
                return !QuestAltarView.BlocksNativeActions(__instance);
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "OnRightClickItem")]
        private static class BusyUse {
            [HarmonyPriority(2000)]
            private static bool Prefix(InventoryGui __instance) {
                return !QuestAltarView.BlocksNativeActions(__instance);
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "OnDropOutside")]
        private static class BusyDrop {
            [HarmonyPriority(2000)]
            private static bool Prefix(InventoryGui __instance) {
                return !QuestAltarView.BlocksNativeActions(__instance);
            }
        }

        [HarmonyPatch]
        private static class BusyCraftAndTransfer {
            /// <summary>
            /// Each target's signature is checked as it is enumerated. A changed method throws
            /// during enumeration, which makes patching fail instead of silently skipping the
            /// action.
            /// </summary>
            private static IEnumerable<MethodBase> TargetMethods() {
                foreach (string name in new[] {
                    "OnCraftPressed", "OnRepairPressed", "RepairOneItem",
                    "OnTakeAll", "OnStackAll", "OnSplitOk"
                }) {
                    MethodInfo method = AccessTools.DeclaredMethod(
                        typeof(InventoryGui), name, Type.EmptyTypes);
                    if (method == null || method.IsStatic
                            || method.ReturnType != typeof(void)) {
                        throw new MissingMethodException(
                            "Unsupported native inventory action: " + name);
                    }
                    yield return method;
                }
                // DoCrafting takes a Player argument, so it is looked up separately from the
                // parameterless actions above.
                MethodInfo doCrafting = AccessTools.DeclaredMethod(
                    typeof(InventoryGui), "DoCrafting", new[] { typeof(Player) });
                if (doCrafting == null || doCrafting.IsStatic
                        || doCrafting.ReturnType != typeof(void)) {
                    throw new MissingMethodException(
                        "Unsupported native crafting callback.");
                }
                yield return doCrafting;
            }

            [HarmonyPriority(2000)]
            private static bool Prefix(InventoryGui __instance) {
                return !QuestAltarView.BlocksNativeActions(__instance);
            }
        }

        [HarmonyPatch]
        private static class BusyItemModes {
            /// <summary>
            /// Targets the bool-returning prefixes of the compatibility item modes and of
            /// RecreationRune. The nullable HandledSelection by-ref argument must match exactly,
            /// which is why the nested type is checked to be a value type.
            /// </summary>
            private static IEnumerable<MethodBase> TargetMethods() {
                Assembly pov = Integration.Pov6Compatibility.Require(
                    "Quest altar inventory");
                Type identify = pov.GetType("PassiveTree.Identify", true);
                Type enchant = pov.GetType("PassiveTree.UI.EnchantWindow", true);
                Type trash = pov.GetType("PassiveTree.UI.TrashMode", true);
                Type selection = typeof(Integration.RecreationRune).GetNestedType(
                    "HandledSelection", BindingFlags.NonPublic);
                if (selection == null || !selection.IsValueType) {
                    throw new MissingMemberException(
                        "Recreation selection state changed.");
                }
                yield return ItemModePrefix(typeof(Integration.RecreationRune),
                    "SelectTarget", typeof(bool),
                    typeof(InventoryGui), typeof(InventoryGrid),
                    typeof(ItemDrop.ItemData),
                    typeof(Nullable<>).MakeGenericType(selection).MakeByRefType());
                yield return ItemModePrefix(identify, "RuneTarget", typeof(bool),
                    typeof(InventoryGui), typeof(InventoryGrid),
                    typeof(ItemDrop.ItemData));
                yield return ItemModePrefix(identify, "RuneRightClick", typeof(bool),
                    typeof(InventoryGrid), typeof(ItemDrop.ItemData));
                yield return ItemModePrefix(enchant, "Select", typeof(bool),
                    typeof(InventoryGui), typeof(InventoryGrid),
                    typeof(ItemDrop.ItemData), typeof(InventoryGrid.Modifier));
                yield return ItemModePrefix(trash, "InventoryGui_OnSelectedItem",
                    typeof(bool), typeof(InventoryGui), typeof(InventoryGrid),
                    typeof(ItemDrop.ItemData));
            }

            [HarmonyPriority(2000)]
            private static bool Prefix(ref bool __result) {
                if (!QuestAltarView.BlocksNativeActions(InventoryGui.instance)) {
                    return true;
                }
                // OnSelectedItem applies active item actions before its
                // cmpitem guard; while the altar owns the grid they must
                // be inert rather than false-but-mutating.
                __result = false;
                return false;
            }
        }

        [HarmonyPatch]
        private static class BusyTrashAccept {
            /// <summary>
            /// Single void target, so this prefix only skips the trash mode update and sets no
            /// result.
            /// </summary>
            private static MethodBase TargetMethod() {
                Assembly pov = Integration.Pov6Compatibility.Require(
                    "Quest altar inventory");
                Type trash = pov.GetType("PassiveTree.UI.TrashMode", true);
                return ItemModePrefix(trash, "InventoryGui_Update",
                    typeof(void), typeof(InventoryGui));
            }

            [HarmonyPriority(2000)]
            private static bool Prefix() {
                return !QuestAltarView.BlocksNativeActions(InventoryGui.instance);
            }
        }
    }

    /// <summary>
    /// Plain data holder. Name and Reason start as empty strings, not null.
    /// </summary>
    internal sealed class QuestAltarChoice {
        internal ItemDrop.ItemData Item;
        internal int Current;
        internal int Maximum;
        internal bool Eligible;
        internal string Name = "";
        internal string Reason = "";
    }
}
