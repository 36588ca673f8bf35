/*
 * Adds a rune variant on top of an existing carrier item, told apart by a marker key in its custom
 * data, and wires it into the inventory's rune targeting through reflection on Identify's private
 * state and through Harmony patches. Register builds a shared display copy and icon once the
 * carrier exists; Tick retries it every two seconds until it succeeds, and RequireReady guards
 * creation and arming. While the rune is armed, SelectTarget intercepts the next item click,
 * validates it with RecreationItemFactory, hands the work to RecreationTransaction or
 * PrivateRunicChest, and then re-arms for a repeat or cancels. The remaining patches apply the
 * display data wherever a marked item is cloned, shown, added or hovered, and keep it out of
 * hotbar use and rune-chest currency.
 */
using System;
using System.IO;
using System.Reflection;
using HarmonyLib;
using PassiveTree;
using UnityEngine;
namespace Beyond.Plugin.Integration {
    // A Great Rune variant marked by custom data. While armed it recreates the
    // selected inventory item; its name, icon and description replace the carrier's.
    internal static class RecreationRune {
        internal const string CarrierId = "PT_GreatRuneOfFate";
        /// <summary>
        /// Is needs only this key to be present; IsSupported also needs its value to be "1".
        /// </summary>
        internal const string Marker = "mellarel.beyond.recreation";
        internal const string DisplayName = "Rune of Recreation";
        internal const string Action = "Recreates an item, rolling its properties anew. Keeps its identity, rarity and item level. The old roll is lost; the new roll may be better, worse or identical. Sealed or unsupported modified items cannot be recreated. Hold Shift while clicking to repeat.";
        internal const string Flavor = "The stone remembers what was. The sign awakens what might yet be.";
        /// <summary>
        /// MemberwiseClone gives a shallow copy of the carrier's shared data, so renaming the copy
        /// leaves the carrier's own shared data object as it was.
        /// </summary>
        static readonly MethodInfo CopyShared = typeof(object).GetMethod(
            "MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
        /// <summary>
        /// Private Identify members; Register checks their types and throws when any is missing or
        /// changed, which leaves _ready false.
        /// </summary>
        static readonly FieldInfo ArmedField = typeof(Identify).GetField(
            "armed", BindingFlags.NonPublic | BindingFlags.Static);
        static readonly FieldInfo ArmedChestField = typeof(Identify).GetField(
            "armedChest", BindingFlags.NonPublic | BindingFlags.Static);
        static readonly MethodInfo ShowCursor = typeof(Identify).GetNestedType(
            "Cursor", BindingFlags.NonPublic)?.GetMethod(
            "Show", BindingFlags.Public | BindingFlags.Static, null,
            new[] { typeof(Sprite) }, null);
        static readonly MethodInfo Cancel = typeof(Identify).GetMethod(
            "CancelRune", BindingFlags.NonPublic | BindingFlags.Static);
        static readonly MethodInfo MarkHandled = typeof(Identify).GetMethod(
            "MarkHandled", BindingFlags.NonPublic | BindingFlags.Static);
        /// <summary>
        /// Shown by RequireReady until Register succeeds; a failed Register replaces it with the
        /// exception's message.
        /// </summary>
        static string _failure = "Rune of Recreation is still preparing.";
        static Sprite _icon;
        static ItemDrop.ItemData.SharedData _display;
        static bool _ready;
        static float _retryAfter;
        /// <summary>
        /// Records the exact click handled here, so the native rune-target prefix can be skipped
        /// for the same gui, grid and item.
        /// </summary>
        readonly struct HandledSelection {
            internal readonly InventoryGui Gui;
            internal readonly InventoryGrid Grid;
            internal readonly ItemDrop.ItemData Item;
            internal HandledSelection(InventoryGui gui, InventoryGrid grid, ItemDrop.ItemData item) {
                Gui = gui; Grid = grid; Item = item;
            }
        }
        internal static bool Is(ItemDrop.ItemData item) {
            return item?.m_dropPrefab != null && item.m_dropPrefab.name == CarrierId &&
                item.m_customData != null && item.m_customData.ContainsKey(Marker);
        }
        internal static bool IsSupported(ItemDrop.ItemData item) {
            return Is(item) && item.m_customData[Marker] == "1";
        }
        internal static bool IsRune(ItemDrop.ItemData item) { return IsSupported(item); }
        /// <summary>
        /// Returns without setting _ready while ObjectDB or the carrier prefab is not yet loaded,
        /// so Tick tries again later.
        /// </summary>
        internal static void Register() {
            if (_ready) return;
            try {
                Pov6Compatibility.Require(DisplayName);
                if (ArmedField?.FieldType != typeof(ItemDrop.ItemData) ||
                    ArmedChestField?.FieldType != typeof(Container) ||
                    ShowCursor?.ReturnType != typeof(void) || Cancel?.ReturnType != typeof(void) ||
                    MarkHandled?.ReturnType != typeof(void)) {
                    throw new MissingMethodException("PoV inventory rune controls changed.");
                }
                var prefab = ObjectDB.instance?.GetItemPrefab(CarrierId);
                var source = prefab?.GetComponent<ItemDrop>()?.m_itemData;
                if (source?.m_shared == null) return;
                // The icon is built once from an embedded PNG; the 2 by 2 texture is resized by
                // LoadImage, the sprite is centred at 100 pixels per unit, and both objects
                // survive scene loads.
                if (_icon == null) {
                    using (var resource = typeof(RecreationRune).Assembly.GetManifestResourceStream("Beyond.Recreation.Icon.png")
                        ?? throw new InvalidOperationException("Rune of Recreation icon is missing."))
                    using (var memory = new MemoryStream()) {
                        resource.CopyTo(memory);
                        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false) {
                            name = "Beyond_Recreation_Icon"
                        };
                        if (!ImageConversion.LoadImage(texture, memory.ToArray(), true)) {
                            UnityEngine.Object.Destroy(texture);
                            throw new InvalidOperationException("Rune icon could not be decoded.");
                        }
                        texture.filterMode = FilterMode.Bilinear;
                        _icon = Sprite.Create(texture,
                            new Rect(0f, 0f, texture.width, texture.height),
                            new Vector2(0.5f, 0.5f), 100f);
                        _icon.name = "Beyond_Recreation_Icon";
                        UnityEngine.Object.DontDestroyOnLoad(texture);
                        UnityEngine.Object.DontDestroyOnLoad(_icon);
                    }
                }
                // The display copy shares the rest of the carrier's shared data, but its name,
                // description and single-icon array are its own.
                _display = (ItemDrop.ItemData.SharedData)CopyShared.Invoke(source.m_shared, null);
                _display.m_name = DisplayName;
                _display.m_description = Flavor;
                _display.m_icons = new[] { _icon };
                _ready = true;
                _failure = "";
            } catch (Exception ex) {
                _ready = false;
                _failure = ex.GetBaseException().Message;
            }
        }
        /// <summary>
        /// Also fails if the carrier prefab can no longer be found.
        /// </summary>
        internal static void RequireReady() {
            if (!_ready || _display == null || _icon == null || ObjectDB.instance?.GetItemPrefab(CarrierId) == null)
                throw new InvalidOperationException(_failure.Length > 0 ? _failure : "Rune of Recreation is unavailable.");
        }
        internal static ItemDrop.ItemData Create() {
            RequireReady();
            var prefab = ObjectDB.instance.GetItemPrefab(CarrierId);
            // The new dictionary is built rather than added to the clone's, so the marker is not
            // written into a dictionary the clone may share with the prefab's template.
            var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = 1;
            item.m_customData = new System.Collections.Generic.Dictionary<string, string>(item.m_customData, StringComparer.Ordinal) {
                [Marker] = "1"
            };
            Decorate(item);
            return item;
        }
        /// <summary>
        /// While not ready, calls Register at most once per two seconds of unscaled time; after
        /// success it does nothing.
        /// </summary>
        internal static void Tick() { if (!_ready && Time.unscaledTime >= _retryAfter) { _retryAfter = Time.unscaledTime + 2f; Register(); } }
        /// <summary>
        /// Only marked carriers are changed, and only once Register has built the display data.
        /// </summary>
        static void Decorate(ItemDrop.ItemData item) {
            if (Is(item) && _display != null) item.m_shared = _display;
        }
        /// <summary>
        /// Cancels any armed rune, then stores a clone of the chest's sample and the chest in
        /// Identify's fields; if the cursor cannot be shown, the armed state is cancelled again
        /// before rethrowing.
        /// </summary>
        internal static void ArmStored(Container chest, ItemDrop.ItemData sample) {
            RequireReady();
            if (!IsSupported(sample))
                throw new InvalidOperationException("The stored Recreation rune is unsupported.");
            Cancel.Invoke(null, null);
            var armed = sample.Clone();
            ArmedField.SetValue(null, armed);
            ArmedChestField.SetValue(null, chest);
            try { ShowCursor.Invoke(null, new object[] { armed.GetIcon() }); }
            catch { Cancel.Invoke(null, null); throw; }
        }
        static ItemDrop.ItemData Armed { get { return ArmedField?.GetValue(null) as ItemDrop.ItemData; } }
        static Container ArmedChest { get { return ArmedChestField?.GetValue(null) as Container; } }
        static bool ShiftHeld { get { return Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift); } }
        // Re-arms the same rune, or another supported one from the inventory, for a repeat click.
        static bool Rearm(Inventory inventory, ItemDrop.ItemData rune) {
            // The same rune is preferred while it is still in the inventory with a stack;
            // otherwise the first supported rune found is used.
            if (IsSupported(rune) && rune.m_stack > 0 && inventory.ContainsItem(rune)) {
                ArmedField.SetValue(null, rune); return true;
            }
            foreach (var candidate in inventory.GetAllItems()) if (IsSupported(candidate) && candidate.m_stack > 0) {
                ArmedField.SetValue(null, candidate); return true;
            }
            return false;
        }
        static void Tell(Player player, string message) {
            if (player != null) player.Message(MessageHud.MessageType.Center, L.Resolve(message), 0);
        }
        [HarmonyPatch(typeof(Humanoid), "UseItem")]
        static class UseFromHotbar {
            [HarmonyPriority(1000)]
            static bool Prefix(Humanoid __instance, Inventory inventory, ItemDrop.ItemData item) {
                if (!Is(item)) return true;
                if (__instance == Player.m_localPlayer) Tell(Player.m_localPlayer,
                    L.Text("Open your inventory and right-click the Rune of Recreation."));
                return false;
            }
        }
        // Resolves the target click while a Recreation rune is armed, recreating
        // the item from the inventory or from a runic chest.
        [HarmonyPatch(typeof(InventoryGui), "OnSelectedItem")]
        static class SelectTarget {
            [HarmonyPriority(1000)]
            static bool Prefix(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item, out HandledSelection? __state) {
                __state = _handledSelection;
                _handledSelection = null;
                var rune = Armed;
                // With no marked rune armed, the click goes to the native handler.
                if (!Is(rune)) return true;
                var armedChest = ArmedChest;
                bool chestRepeat = armedChest != null && PrivateRunicChest.RecreationRepeats(armedChest);
                _handledSelection = new HandledSelection(__instance, grid, item);
                try {
                    MarkHandled.Invoke(null, null);
                    // Without Shift or chest repeat the rune is cancelled up front, so a plain
                    // click is a single use.
                    bool repeat = ShiftHeld || chestRepeat;
                    if (!repeat) Cancel.Invoke(null, null);
                    RequireReady();
                    var player = Player.m_localPlayer;
                    // Clicking an empty slot or the rune itself cancels without a message.
                    if (player == null || item == null || item == rune) { Cancel.Invoke(null, null); return false; }
                    if (!IsSupported(rune) || rune.m_stack < 1 || player.IsDead() || player.IsTeleporting()) {
                        Cancel.Invoke(null, null);
                        Tell(player, L.Text("This rune cannot be used right now.")); return false;
                    }
                    var inventory = player.GetInventory();
                    // The target must be in the player's own grid, and the rune must be in the
                    // inventory too unless it was armed from a chest.
                    if (grid == null || grid.GetInventory() != inventory ||
                        (armedChest == null && !inventory.ContainsItem(rune)) || !inventory.ContainsItem(item)) {
                        Cancel.Invoke(null, null);
                        Tell(player, L.Text("Select an item in your own inventory.")); return false;
                    }
                    string unusedReason;
                    // A refused target only shows the reason; in repeat mode the rune stays armed
                    // so another item can be picked.
                    if (!RecreationItemFactory.CanRecreate(item, out unusedReason)) { Tell(player, unusedReason); return false; }
                    if (UnifiedPopup.IsVisible()) { Cancel.Invoke(null, null); return false; }
                    string message;
                    // A rune armed from the inventory goes through RecreationTransaction, one
                    // armed from a chest through PrivateRunicChest; either way the returned
                    // message is shown.
                    bool done = armedChest == null ?
                        RecreationTransaction.TryUse(player, inventory, rune, item, out message) :
                        PrivateRunicChest.TryRecreate(armedChest, inventory, rune, item, out message);
                    // Preserve native one-use behavior for a normal click. Shift-click
                    // deliberately keeps an able final rune selected for a repeat click.
                    if (!done || !repeat || !(ShiftHeld || chestRepeat) || !InventoryGui.IsVisible() || player != Player.m_localPlayer ||
                        player.IsDead() || player.IsTeleporting() || inventory != player.GetInventory() ||
                        !(armedChest == null ? Rearm(inventory, rune) :
                            PrivateRunicChest.RearmRecreation(armedChest, chestRepeat))) Cancel.Invoke(null, null);
                    // Each refresh runs in its own try, so one failure only logs a warning and
                    // does not block the others or the message.
                    if (done) {
                        // Refresh character stats, currency counts and the open tooltip.
                        try { Progress.Current?.RecomputeStats(); } catch (Exception ex) {
                            Debug.LogWarning("Beyond Recreation stat refresh: " + ex.GetBaseException().Message); }
                        try { Runes.CurrencyUsed(); } catch (Exception ex) {
                            Debug.LogWarning("Beyond Recreation currency refresh: " + ex.GetBaseException().Message); }
                        try { PassiveTree.UI.ItemTooltip.RefreshCurrent(); } catch (Exception ex) {
                            Debug.LogWarning("Beyond Recreation tooltip refresh: " + ex.GetBaseException().Message); }
                    }
                    Tell(player, message);
                    return false;
                } catch (Exception ex) {
                    Cancel?.Invoke(null, null);
                    Tell(Player.m_localPlayer, L.Format("Recreation selection was canceled: {0}", ex.GetBaseException().Message));
                    return false;
                }
            }
            /// <summary>
            /// Restores the saved selection even when an exception was thrown, and passes that
            /// exception on unchanged.
            /// </summary>
            static Exception Finalizer(Exception __exception, HandledSelection? __state) { _handledSelection = __state; return __exception; }
        }

        static HandledSelection? _handledSelection;

        [HarmonyPatch]
        static class NoNativeFateAfterRecreation {
            /// <summary>
            /// Targets the Prefix method of Identify's nested RuneTarget type, and throws when that
            /// type is absent so the patch cannot silently bind to nothing.
            /// </summary>
            static MethodBase TargetMethod() {
                return Pov6Compatibility.StaticMethod(typeof(Identify).GetNestedType("RuneTarget",
                    BindingFlags.NonPublic) ?? throw new MissingMemberException(typeof(Identify).FullName, "RuneTarget"),
                    "Prefix", typeof(bool), new[] { typeof(InventoryGui), typeof(InventoryGrid), typeof(ItemDrop.ItemData) });
            }
            /// <summary>
            /// For the click SelectTarget just handled, that prefix is skipped and made to return
            /// false, so the native rune handling does not also act on it.
            /// </summary>
            static bool Prefix(InventoryGui __0, InventoryGrid __1, ItemDrop.ItemData __2, ref bool __result) {
                var handled = _handledSelection;
                if (handled == null || handled.Value.Gui != __0 || handled.Value.Grid != __1 || handled.Value.Item != __2) return true;
                __result = false;
                return false;
            }
        }

        [HarmonyPatch(typeof(Identify), "CanTarget")]
        static class TargetDimming {
            /// <summary>
            /// Controls which items are shown as valid targets: only items the factory would
            /// accept, and never the rune itself.
            /// </summary>
            static bool Prefix(ItemDrop.ItemData rune, ItemDrop.ItemData item, ref bool __result) {
                if (!Is(rune)) return true;
                string ignored;
                __result = IsSupported(rune) && item != rune && RecreationItemFactory.CanRecreate(item, out ignored);
                return false;
            }
        }
        [HarmonyPatch(typeof(Runes), "ActionOf")]
        static class NativeAction {
            /// <summary>
            /// Applies the display data first, then returns the rune's own action text.
            /// </summary>
            static bool Prefix(ItemDrop.ItemData it, ref string __result) { if (!Is(it)) return true; Decorate(it); __result = Action; return false; }
        }
        [HarmonyPatch(typeof(RuneChest), "Currency")]
        static class NoPrefabOnlyVault {
            /// <summary>
            /// Marked runes are never treated as currency by the rune chest.
            /// </summary>
            static bool Prefix(ItemDrop.ItemData it, ref bool __result) { if (!Is(it)) return true; __result = false; return false; }
        }
        /// <summary>
        /// Cloned, icon-fetched, added and hovered items all get the display data, so a marked rune
        /// looks the same wherever it appears.
        /// </summary>
        [HarmonyPatch(typeof(ItemDrop.ItemData), "Clone")]
        static class ClonedDisplay { static void Postfix(ItemDrop.ItemData __result) { Decorate(__result); } }
        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetIcon")]
        static class IconDisplay { static void Prefix(ItemDrop.ItemData __instance) { Decorate(__instance); } }
        [HarmonyPatch]
        static class IncomingDisplay {
            /// <summary>
            /// Patches every AddItem and CanAddItem overload of Inventory whose first parameter is
            /// an item, so incoming runes are marked before the inventory handles them.
            /// </summary>
            static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods() {
                foreach (var method in typeof(Inventory).GetMethods(
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)) {
                    if ((method.Name == "AddItem" || method.Name == "CanAddItem") &&
                        method.GetParameters().Length > 0 && method.GetParameters()[0].ParameterType == typeof(ItemDrop.ItemData))
                        yield return method;
                }
            }
            [HarmonyPriority(1100)]
            static void Prefix(ItemDrop.ItemData __0) { Decorate(__0); }
        }
        [HarmonyPatch(typeof(ItemDrop), "GetHoverName")]
        static class LooseDisplay { static void Prefix(ItemDrop __instance) { Decorate(__instance.m_itemData); } }
    }
}
