/*
 * Projects a per-character rune stash onto shared rune chest stations. Harmony patches catch the
 * station's native container and rune-chest callbacks and send them to a private 1x1 target
 * inventory plus a list of rune batches, stored as one string in the local player's custom data
 * under Key. OpenProjection and PurchaseProjection verify that state and load it into static
 * fields. Tick and IsPrivate keep re-checking player, world, distance and access, and Close clears
 * every field. Each mutation runs inside an ActionFrame from Begin and End, which snapshots
 * property and bag, writes started, result and done evidence files, advances the revision and
 * records receipts around a character save. Blocked, the recovery methods and the retirement
 * methods read those files back to decide whether a new action may start or old records may go.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Beyond.Core;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Pov6;
using Splatform;
using UnityEngine;
using UnityEngine.UI;

namespace Beyond.Plugin.Integration;

/// <summary>
/// All state is static, so only one projection exists at a time and _container is its identity.
/// Public entry points compare the container they receive against _container through IsPrivate
/// before they touch _state or _inventory. A second station therefore gets nothing until Close has
/// reset everything.
/// </summary>
internal static class PrivateRunicChest
{
    internal const string Name = "Personal Runic Chest";
    /// <summary>
    /// Custom-data key under which the whole serialized PrivateRunicChestState is kept. Begin,
    /// Promote and PurchaseBefore compare its current value against _native to detect edits made
    /// outside this class.
    /// </summary>
    internal const string Key = "mellarel.beyond.private-runic-chest.v1";
    /// <summary>
    /// The two marked slot ids below are synthetic cell ids with no prefab of their own. Slot maps
    /// marked runes onto them, BatchFor maps them back to "PT_GreatRuneOfFate" batches, and
    /// RecreationCell adds them to the window layout.
    /// </summary>
    internal const string RecreationSlot = "mellarel.beyond.rune-recreation";
    internal const string MirroringSlot = "mellarel.beyond.rune-mirroring";
    /// <summary>
    /// Byte length of the zero-filled payload that PurchaseUnavailable puts into a trial batch when
    /// it measures the projected storage size. AddPurchased rejects any decoded payload longer than
    /// this, so the size estimate covers every delivery it accepts.
    /// </summary>
    internal const int PurchasePayloadBytes = 6000;
    /// <summary>
    /// The fields from _container to _inventory describe the open projection. LoadProjection or
    /// PurchaseProjection sets them together only after verification succeeds, and Close clears
    /// them together, so readers can treat a non-null _container as a fully loaded projection.
    /// </summary>
    private static Container _container;
    private static ZDO _actor;
    private static Player _owner;
    /// <summary>
    /// World UID captured at open. IsPrivate and Promote refuse to act once the running world's UID
    /// differs, so state loaded in one world never writes into another.
    /// </summary>
    private static long _world;
    /// <summary>
    /// Island transaction context string captured at open. Access requires the live context to
    /// still equal it, and Tick closes the view when it stops matching.
    /// </summary>
    private static string _context = "";
    /// <summary>
    /// Exact custom-data string last read or written by this class. Every write to
    /// m_customData[Key] also updates it, so any difference found later means someone else changed
    /// the stored property.
    /// </summary>
    private static string _native = "";
    private static Inventory _inventory;
    private static PrivateRunicChestState _state;
    /// <summary>
    /// The book fields cache the Balance dictionary that ReadBook builds. The cache is reused while
    /// _bookState is the same state object at the same revision and _book has not been nulled.
    /// AddBatch and the spend paths null _book after each change.
    /// </summary>
    private static readonly PrivateRunicBookCache<RunePreview> BookCache = new();
    private static long _bookRevision = -1;
    private static PrivateRunicChestState _bookState;
    private static Dictionary<string, PrivateRunicBookCache<RunePreview>.Stock> _bookStock;
    private static Dictionary<string, PassiveTree.RuneChest.Balance> _book;
    /// <summary>
    /// _opening is true from load until the first Show returns, letting IsPrivate accept a
    /// container that is not yet shown. _failed latches after a failed action or book read: Tick
    /// then closes the view and Blocked refuses new actions for the same owner.
    /// </summary>
    private static bool _opening, _failed;
    /// <summary>
    /// Nesting depth of Begin frames. 0 means idle, 1 means only the outer frame is open, and each
    /// nested Begin adds one. Busy is simply _depth != 0.
    /// </summary>
    private static int _depth;
    private static ActionFrame _action;
    /// <summary>
    /// Unscaled time until which Notice suppresses a repeat of _lastWarning. Each new message
    /// resets the window to ten seconds.
    /// </summary>
    private static float _warningAt;
    /// <summary>
    /// Next unscaled time at which Tick re-runs Access. It is set half a second ahead at load and
    /// after each check, so access is polled about twice a second.
    /// </summary>
    private static float _accessAt;
    /// <summary>
    /// Persistent enumerator and its scan key for NextCompletedRetirement. The scan moves one
    /// started file per call, and the scan restarts only when the owner changes, or when the
    /// enumerator has run out and the stored state string differs from the one scanned.
    /// </summary>
    private static IEnumerator<string> _completedActions;
    private static long _completedOwner;
    private static string _completedScanState;
    /// <summary>
    /// Remembers the last private chest and rune id armed through the native ArmFromChest, and
    /// whether Shift was held then. NativePrivateRepeatMode and RecreationRepeats read these
    /// fields, and ForgetNativeRuneSelection clears them.
    /// </summary>
    private static Container _repeatChest;
    private static string _repeatRune = "";
    private static bool _repeatSelection;
    /// <summary>
    /// Reflected static fields of PassiveTree.Identify, resolved during type initialisation. A
    /// missing field or a changed shape makes ArmedField throw, so the whole class fails to
    /// initialise instead of reading the wrong field later.
    /// </summary>
    private static readonly FieldInfo ArmedSource = ArmedField("armedChest", typeof(Container));
    private static readonly FieldInfo ArmedRune = ArmedField("armed", typeof(ItemDrop.ItemData));
    /// <summary>
    /// Accepts only a static field declared directly on Identify whose type is exactly the
    /// requested one; any other match counts as missing.
    /// </summary>
    private static FieldInfo ArmedField(string name, Type type)
    {
        var field = AccessTools.DeclaredField(typeof(PassiveTree.Identify), name);
        if (field == null || !field.IsStatic || field.FieldType != type)
        {
            throw new MissingFieldException(typeof(PassiveTree.Identify).FullName, name);
        }
        return field;
    }
    /// <summary>
    /// Private InventoryGui and Container members reached by reflection. These resolve to null when
    /// absent instead of throwing, so Validate checks them before any projection is opened.
    /// </summary>
    private static readonly FieldInfo Current = AccessTools.Field(typeof(InventoryGui), "m_currentContainer");
    private static readonly MethodInfo CloseContainer = AccessTools.Method(typeof(InventoryGui), "CloseContainer");
    private static readonly MethodInfo ClearDrag = AccessTools.Method(typeof(InventoryGui), "SetupDragItem");
    private static readonly MethodInfo CheckAccess = AccessTools.DeclaredMethod(typeof(Container), "CheckAccess", new[] { typeof(long) });
    private static readonly FieldInfo DragInventory = AccessTools.Field(typeof(InventoryGui), "m_dragInventory");
    private static readonly FieldInfo DragItem = AccessTools.Field(typeof(InventoryGui), "m_dragItem");
    private static readonly FieldInfo DragAmount = AccessTools.Field(typeof(InventoryGui), "m_dragAmount");
    private static readonly FieldInfo StoreBusy = AccessTools.DeclaredField(typeof(PassiveTree.RuneChest.Store), "Busy");
    private static readonly MethodInfo InventoryChanged = AccessTools.DeclaredMethod(
        typeof(Inventory), "Changed", new[] { typeof(bool), typeof(bool) });
    /// <summary>
    /// Hooks assigned from outside this class. RefreshView's postfix calls ViewRefresh when the
    /// private view should show its extra controls, and ViewHide in every other case; Close and
    /// RestoreView also call ViewHide.
    /// </summary>
    internal static Action<Container> ViewRefresh;
    internal static Action ViewHide;
    /// <summary>
    /// Watches the native ArmFromChest call. When a rune was armed from the currently projected
    /// private chest, it records the chest, the rune id and the Shift state, so the repeat-mode
    /// patch can keep the arm latched.
    /// </summary>
    [HarmonyPatch]
    private static class RememberNativeRuneSelection
    {
        private static System.Reflection.MethodBase TargetMethod()
        {
            return Pov6Compatibility.StaticMethod(typeof(PassiveTree.Identify), "ArmFromChest",
                typeof(bool), new[] { typeof(Container), typeof(string) });
        }

        private static void Prefix(out bool __state)
        {
            // Shift is sampled before the native method runs, because arming may consume the key
            // state; Harmony passes the value to the postfix through __state.
            __state = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
        }

        private static void Postfix(Container chest, string id, bool __result, bool __state)
        {
            // The arm is recorded only when it succeeded, came from the private projection, and
            // the native armedChest field really points at this chest afterwards.
            if (!__result || !IsPrivate(chest) ||
                ArmedSource.GetValue(null) != (object)chest)
            {
                return;
            }
            _repeatChest = chest;
            _repeatRune = id;
            _repeatSelection = __state;
        }
    }

    private static void ClearRepeatSelection()
    {
        _repeatChest = null;
        _repeatRune = "";
        _repeatSelection = false;
    }

    private static bool MarkedSlot(string slot) => slot == RecreationSlot || slot == MirroringSlot;

    /// <summary>
    /// Overrides the native ShiftHeld getter so a rune armed from the private chest with Shift
    /// stays in repeat mode after Shift is released. It forces true only while the same chest is
    /// still armed with a live rune whose prefab name equals the remembered id; in every other case
    /// the native getter runs.
    /// </summary>
    [HarmonyPatch]
    private static class NativePrivateRepeatMode
    {
        private static System.Reflection.MethodBase TargetMethod()
        {
            return Pov6Compatibility.StaticMethod(typeof(PassiveTree.Identify), "get_ShiftHeld",
                typeof(bool), Type.EmptyTypes);
        }

        /// <summary>
        /// Returning true lets the native getter run. Returning false after setting __result skips
        /// it, so repeat mode applies only to the remembered private selection.
        /// </summary>
        private static bool Prefix(ref bool __result)
        {
            if (_repeatChest == null || !IsPrivate(_repeatChest) ||
                ArmedSource.GetValue(null) != (object)_repeatChest)
            {
                return true;
            }
            if (!(ArmedRune.GetValue(null) is ItemDrop.ItemData live) ||
                live.m_dropPrefab == null ||
                live.m_dropPrefab.name != _repeatRune ||
                !_repeatSelection)
            {
                return true;
            }
            __result = true;
            return false;
        }
    }

    /// <summary>
    /// Clears the remembered selection after every native Disarm, so a later arm from any chest
    /// starts without a stale repeat flag.
    /// </summary>
    [HarmonyPatch]
    private static class ForgetNativeRuneSelection
    {
        private static System.Reflection.MethodBase TargetMethod()
        {
            return Pov6Compatibility.StaticMethod(
                typeof(PassiveTree.Identify), "Disarm", typeof(void), Type.EmptyTypes);
        }

        private static void Postfix()
        {
            ClearRepeatSelection();
        }
    }
    /// <summary>
    /// True while any action frame is open. Close, Tick and many guards back off while it is set,
    /// so an action is never torn down halfway through.
    /// </summary>
    internal static bool Busy => _depth != 0;
    /// <summary>
    /// Reports that the projection cannot be switched: either the failure latch is set or the
    /// loaded state still holds a pending receipt from an unfinished action.
    /// </summary>
    internal static bool SwitchPending => _failed || (_state?.PendingReceipt ?? false);
    internal static string FailureReason => _failed ? _lastWarning : "";
    internal static bool HasProjection(Container container) => container && ReferenceEquals(_container, container);
    internal static Container Active => _container;
    /// <summary>
    /// The container the native inventory GUI currently shows, read from its private field. It is
    /// null when there is no GUI instance.
    /// </summary>
    internal static Container Shown => InventoryGui.instance == null ? null : Current.GetValue(InventoryGui.instance) as Container;
    /// <summary>
    /// Decides whether a container counts as a rune chest station. During an action the projected
    /// container is always accepted, so callbacks made mid-action stay routed here even if its view
    /// changes. Otherwise anvil stations qualify, as does any object whose ZDO matches "runechest"
    /// and whose prefab hash equals that of "PT_RuneVault".
    /// </summary>
    internal static bool IsStation(Container container)
    {
        if (Busy && ReferenceEquals(container, _container) && _actor != null)
        {
            return true;
        }
        if (PrivateBeyondAnvil.IsStation(container)) return true;
        ZNetView view = container == null ? null : container.GetComponent<ZNetView>();
        ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
        return zdo != null && Pov6IslandServices.Matches(zdo, "runechest") && zdo.GetPrefab() == "PT_RuneVault".GetStableHashCode();
    }
    /// <summary>
    /// Anvil stations are handled here only when the session routes them to the rune projection;
    /// every other station that passes IsStation is always handled.
    /// </summary>
    internal static bool Handles(Container container)
    {
        return IsStation(container) &&
               (!PrivateBeyondAnvil.IsStation(container) || PrivateRunicSession.Routes(container, true));
    }
    /// <summary>
    /// Grants private access to the projected container. The cheap identity and null checks come
    /// first. During an action it returns true without the live checks, so a running frame can
    /// finish. Otherwise it requires: the owner is the local player with the state's character ID,
    /// the world is the same, the owner is alive and not teleporting or in a cutscene, the owner is
    /// within 8 units, and the GUI shows this container (or it is still opening).
    /// </summary>
    internal static bool IsPrivate(Container container)
    {
        if ((object)container == null || !ReferenceEquals(_container, container) || _inventory == null || _state == null || (object)_owner == null) return false;
        if (Busy) return true;
        return container && _owner && IsStation(container)
            && _owner == Player.m_localPlayer && _owner.GetPlayerID() == _state.character
            && ZNet.instance && ZNet.instance.GetWorldUID() == _world && !_owner.IsDead() && !_owner.IsTeleporting()
            && !_owner.InCutscene() && Vector3.Distance(_owner.transform.position, container.transform.position) < 8f
            && (_opening || ReferenceEquals(Shown, container));
    }
    /// <summary>
    /// Like IsPrivate, but false while the projection is still opening, so the native Open query
    /// reports the window as open only after Show has returned.
    /// </summary>
    internal static bool IsOpen(Container container) => IsPrivate(container) && !_opening;
    /// <summary>
    /// Native inventory callbacks may mutate the projection only inside an outer action frame while
    /// the failure latch is clear; nested frames inherit this through _action.
    /// </summary>
    internal static bool NativeActionAdmitted(Container container)
    {
        return IsPrivate(container) && Busy && (_action?.Outer ?? false) && !_failed;
    }

    /// <summary>
    /// Checks every reflected native member that the projection relies on and throws if one is
    /// missing or has another shape. OpenProjection calls it after Close and before loading, so a
    /// mismatched native build refuses to open instead of failing partway through an action.
    /// </summary>
    internal static void Validate()
    {
        Pov6Compatibility.Require(Name, Array.Empty<string>());
        if (Current == null || CloseContainer == null || ClearDrag == null ||
            DragInventory == null || DragItem == null || DragAmount == null ||
            DragAmount.FieldType != typeof(int))
        {
            throw new MissingMemberException("Personal runic chest native inventory callbacks are unavailable.");
        }
        if (CheckAccess == null || CheckAccess.IsStatic ||
            CheckAccess.ReturnType != typeof(bool))
        {
            throw new MissingMethodException("Personal runic chest access check is unavailable.");
        }
        if (StoreBusy == null || StoreBusy.IsStatic || StoreBusy.FieldType != typeof(bool))
        {
            throw new MissingFieldException("Personal runic chest native action guard is unavailable.");
        }
        if (InventoryChanged == null || InventoryChanged.IsStatic ||
            InventoryChanged.ReturnType != typeof(void))
        {
            throw new MissingMethodException(
                "Personal runic chest native inventory change callback is unavailable.");
        }
        if (WindowBuiltSpace == null || !WindowBuiltSpace.IsStatic ||
            WindowBuiltSpace.FieldType != typeof(float) ||
            CellId == null || CellId.IsStatic || CellId.FieldType != typeof(string))
        {
            throw new MissingFieldException("Personal runic chest native cell layout is unavailable.");
        }
    }

    /// <summary>
    /// Anvil stations open through the private workshop session; every other station gets a direct
    /// projection.
    /// </summary>
    internal static bool Open(Container container, Player player)
    {
        if (!PrivateBeyondAnvil.IsStation(container))
        {
            return OpenProjection(container, player);
        }
        return PrivateRunicSession.Open(container, player);
    }

    /// <summary>
    /// Opens a projection in a fixed order: routing checks, player checks, access, context and
    /// Blocked, then Close, Validate, ensuring the rune store, loading and showing. _opening is
    /// cleared only after Show returns, because IsPrivate depends on it while Show calls back into
    /// the patches. Any exception closes the projection, posts a notice and returns false.
    /// </summary>
    internal static bool OpenProjection(Container container, Player player, bool show = true)
    {
        try
        {
            // While an anvil session is active, only its own container may open, and only when the
            // session confirms the projection is compatible with this player.
            if (!Handles(container) ||
                (PrivateBeyondAnvil.Active != null &&
                 (!ReferenceEquals(PrivateBeyondAnvil.Active, container) ||
                  !PrivateRunicSession.CompatibleProjection(container, player))))
            {
                return false;
            }
            if (player != Player.m_localPlayer || Busy || player.IsDead() || player.IsTeleporting() || player.InCutscene())
            {
                return false;
            }
            // Both the ward check and the container's native CheckAccess must pass for this
            // player's ID.
            if (!PrivateArea.CheckAccess(container.transform.position, 0, true) || !NativeAccess(container, player.GetPlayerID())) return false;
            ZDO actor = container.GetComponent<ZNetView>().GetZDO();
            string context = Pov6IslandTransactions.LocalContext?.Invoke(actor) ?? "";
            // An empty context or a Blocked state means a saved operation is still unfinished.
            // Throwing here routes the readable message through the catch below to the player.
            if (context.Length == 0 || Blocked(player)) throw new InvalidOperationException("Finish your saved operations and wait for this personal runic chest to be ready.");
            // Any earlier projection is torn down first, so none of its static fields can leak
            // into the new one.
            Close();
            Validate();
            PrivateRunicSession.EnsureRuneStore(container);
            LoadProjection(player, container, actor, context);
            if (show) InventoryGui.instance.Show(container);
            _opening = false;
            return true;
        }
        catch (Exception error)
        {
            Close();
            Notice(error);
            return false;
        }
    }

    /// <summary>
    /// Reads the stored state and checks all of it before assigning any static field, so a read
    /// failure leaves nothing half-loaded. The target must decode to at most one item and save back
    /// to exactly the same base64. Every batch must restore and carry the prefab name recorded as
    /// its id. A character without the key starts with a new state.
    /// </summary>
    private static void LoadProjection(Player player, Container container, ZDO actor, string context)
    {
        string native = player.m_customData.TryGetValue(Key, out string stored) ? stored : "";
        PrivateRunicChestState state = player.m_customData.ContainsKey(Key)
            ? PrivateRunicChestState.Read(native, player.GetPlayerID()) : PrivateRunicChestState.New(player.GetPlayerID());
        // The projection inventory is a single 1x1 slot that holds the optional stored target
        // item; the runes themselves live only in the batch list.
        Inventory inventory = new(Name, container.m_bkg, 1, 1);
        if (state.target.Length > 0)
        {
            inventory.Load(new ZPackage(Convert.FromBase64String(state.target)));
            if (inventory.NrOfItems() > 1 || SaveInventory(inventory) != state.target)
                throw new InvalidDataException("Stored native target could not be read exactly; its original is retained.");
        }
        foreach (var batch in state.batches)
        {
            ItemDrop.ItemData item = RestoreItem(batch.item);
            if (item.m_dropPrefab.name != batch.id) throw new InvalidDataException("Stored native rune identity differs; original retained.");
        }
        _container = container;
        _actor = actor;
        _owner = player;
        _world = ZNet.instance.GetWorldUID();
        _context = context;
        _native = native;
        _state = state;
        _inventory = inventory;
        _failed = false;
        _opening = true;
        // The first Tick access check waits half a second after the open.
        _accessAt = Time.unscaledTime + .5f;
        // Registering the inventory lets OwnsInventory recognise it for use and drop blocking. The
        // weak table keeps the entry only as long as the inventory object stays alive, so older
        // projections drop out once they are collected.
        Inventories.Add(inventory, new object());
    }

    /// <summary>
    /// Runs from the window refresh. It stays idle during actions. It closes the projection as soon
    /// as it is no longer private, the GUI is hidden or the failure latch is set. Every half second
    /// it re-runs Access, and it closes unless an open purchase asks to keep the view.
    /// </summary>
    internal static void Tick()
    {
        if (!_container || Busy) return;
        if (!IsPrivate(_container) || !InventoryGui.IsVisible() || _failed)
        {
            Close();
            return;
        }
        if (Time.unscaledTime < _accessAt) return;
        _accessAt = Time.unscaledTime + .5f;
        if (!Access() &&
            PrivateRunicChestPurchaseContext.KeepView?.Invoke(_container) != true)
        {
            Close();
        }
    }
    /// <summary>
    /// Calls the container's native CheckAccess(long) by reflection. Validate has already ensured
    /// that it is an instance method returning bool, so the cast cannot fail on type.
    /// </summary>
    private static bool NativeAccess(Container container, long owner)
    {
        return (bool)CheckAccess.Invoke(container, new object[] { owner });
    }
    /// <summary>
    /// Reads the native store's Busy flag, which the native rune chest sets while it applies a
    /// rune. Deposit, withdraw and craft refuse to start while it is set.
    /// </summary>
    private static bool NativeBusy(Container container)
    {
        PassiveTree.RuneChest.Store store =
            container.GetComponent<PassiveTree.RuneChest.Store>();
        return (bool)StoreBusy.GetValue(store);
    }
    /// <summary>
    /// Holds the native Busy flag for the duration of an action, so the native chest treats the
    /// store as busy while private code changes it. A second entry throws instead of nesting, and
    /// the finally block always clears the flag, even when the action throws.
    /// </summary>
    private static void WithStoreBusy(Container container, Action action)
    {
        PassiveTree.RuneChest.Store store =
            container.GetComponent<PassiveTree.RuneChest.Store>();
        if ((bool)StoreBusy.GetValue(store))
        {
            throw new InvalidOperationException(
                "The personal runic chest is already applying a rune.");
        }
        StoreBusy.SetValue(store, true);
        try
        {
            action();
        }
        finally
        {
            StoreBusy.SetValue(store, false);
        }
    }
    /// <summary>
    /// Copies the statics to locals first, because the checks below can reach code that calls
    /// Close. The ward check is non-interactive here, unlike the one at open. The live transaction
    /// context must still equal the one captured at open, so a changed context ends the projection.
    /// </summary>
    private static bool Access()
    {
        Container container = _container;
        Player owner = _owner;
        if (!container || !owner || _failed || !PrivateArea.CheckAccess(container.transform.position, 0, false) || !NativeAccess(container, owner.GetPlayerID())) return false;
        string context = Pov6IslandTransactions.LocalContext?.Invoke(container.GetComponent<ZNetView>().GetZDO()) ?? "";
        return context.Length > 0 && context == _context;
    }
    /// <summary>
    /// Tears the projection down unless the session defers the close or an action is open. The
    /// early Busy return prevents a mid-frame reset that would leave End without state. The drag is
    /// cleared and the GUI closed only when this container is still shown. The nested finally
    /// blocks ensure ViewHide runs and every field resets even if those reflected calls throw.
    /// </summary>
    internal static void Close()
    {
        if (PrivateRunicSession.DeferProjectionClose(_container)) return;
        if (Busy) return;
        Container shown = _container;
        try
        {
            if (shown && InventoryGui.instance && ReferenceEquals(Shown, shown))
            {
                // The held drag is cleared before the container closes, so the GUI keeps no
                // dragged item that points into the projection inventory.
                ClearDrag.Invoke(InventoryGui.instance, new object[] { null, null, 1 });
                CloseContainer.Invoke(InventoryGui.instance, null);
            }
        }
        finally
        {
            try { ViewHide?.Invoke(); }
            finally
            {
                _container = null;
                _actor = null;
                _owner = null;
                _inventory = null;
                _state = null;
                _context = _native = "";
                _world = 0;
                _accessAt = 0;
                _opening = _failed = false;
                _book = null;
                _bookState = null;
                _bookRevision = -1;
                _bookStock = null;
                BookCache.Clear();
            }
        }
    }
    /// <summary>
    /// Full shutdown. Besides closing the projection, it drops the retirement scan, so the next
    /// scan starts from the beginning.
    /// </summary>
    internal static void Dispose()
    {
        Close();
        _completedActions?.Dispose();
        _completedActions = null;
        _completedOwner = 0L;
        _completedScanState = null;
    }
    /// <summary>
    /// Runs after the local player's dismissal has been checkpointed. Unlike Close, it also forgets
    /// the current action frame and clears the failure latch and the retirement scan. Calls for any
    /// player other than the local one are ignored.
    /// </summary>
    internal static void DismissalCheckpointed(Player player)
    {
        if (player != Player.m_localPlayer) return;
        Close();
        _action = null;
        _failed = false;
        _completedActions?.Dispose();
        _completedActions = null;
        _completedOwner = 0L;
        _completedScanState = null;
    }
    /// <summary>
    /// True for the current projection inventory and for any earlier one that is still alive;
    /// NoStoredUse and NoWorldDrop use this to block using or dropping stored items.
    /// </summary>
    internal static bool OwnsInventory(Inventory inventory)
    {
        return inventory != null && Inventories.TryGetValue(inventory, out _);
    }
    /// <summary>
    /// Callers without private access receive the empty Sealed inventory instead of the projection,
    /// so native code never reads or writes the stored target through a non-private container.
    /// </summary>
    internal static Inventory Projected(Container container) => IsPrivate(container) ? _inventory : Sealed;
    /// <summary>
    /// Builds the native Balance book from the batches. The fast path returns the cached book when
    /// the state object and revision are unchanged and the book was not invalidated. Otherwise
    /// BookCache groups the batches by slot through CreateRunePreview. If it returns the same stock
    /// dictionary as last time, the old book is reused; otherwise a new ordinal-keyed book is built
    /// with one entry per slot.
    /// </summary>
    internal static Dictionary<string, PassiveTree.RuneChest.Balance> ReadBook(Container container)
    {
        if (!IsPrivate(container))
        {
            // Non-private callers receive an empty book, so the native window shows no stock for a
            // chest the player cannot use.
            return new(StringComparer.Ordinal);
        }
        if (ReferenceEquals(_bookState, _state) && _bookRevision == _state.revision && _book != null) return _book;
        Dictionary<string, PrivateRunicBookCache<RunePreview>.Stock> stock =
            BookCache.Read(_state.batches, CreateRunePreview);
        _bookState = _state;
        _bookRevision = _state.revision;
        if (ReferenceEquals(_bookStock, stock) && _book != null) return _book;
        Dictionary<string, PassiveTree.RuneChest.Balance> book =
            new(StringComparer.Ordinal);
        foreach (KeyValuePair<string, PrivateRunicBookCache<RunePreview>.Stock> entry in stock)
        {
            RunePreview preview = entry.Value.Preview;
            book.Add(entry.Key, new PassiveTree.RuneChest.Balance
            {
                Count = entry.Value.Count,
                Sample = preview.Sample,
                Packed = preview.Packed
            });
        }
        _bookStock = stock;
        return _book = book;
    }

    /// <summary>
    /// Restores the stored item and checks its identity. The slot key comes from Slot, so marked
    /// Recreation and Mirroring runes group under their synthetic cells instead of under
    /// "PT_GreatRuneOfFate".
    /// </summary>
    private static (string Slot, RunePreview Preview) CreateRunePreview(PrivateRunicChestState.Batch batch)
    {
        ItemDrop.ItemData rune = RestoreItem(batch.item);
        if (rune.m_dropPrefab.name != batch.id) throw new InvalidDataException("Stored native rune identity differs; original retained.");
        return (Slot(rune), new RunePreview(rune));
    }

    /// <summary>
    /// Holds one restored sample per slot for the native book. Packed is computed once and cached:
    /// it is the save of a single-slot inventory holding a clone, so the sample object is never
    /// placed into another inventory.
    /// </summary>
    private sealed class RunePreview
    {
        internal readonly ItemDrop.ItemData Sample;
        private string _packed;

        internal RunePreview(ItemDrop.ItemData sample)
        {
            Sample = sample;
        }

        internal string Packed
        {
            get
            {
                if (_packed != null) return _packed;
                Inventory one = new(Name, null, 1, 1);
                one.AddItem(Sample.Clone(), new Vector2i(0, 0));
                return _packed = SaveInventory(one);
            }
        }
    }

    /// <summary>
    /// Runs an action inside one frame. It does nothing while the marketplace ledger is mutating. A
    /// client without local authority may hand the action to the server session, which calls
    /// Execute again later. When Begin returns null the action is skipped without error. An
    /// exception is recorded in End and then rethrown.
    /// </summary>
    internal static void Execute(Container container, string kind, Action action)
    {
        if (MarketplaceLedger.Mutating) return;
        if (!ServerCharacterOperations.LocalAuthority(Player.m_localPlayer) &&
            PrivateRunicSession.DeferServerAction(container, true, kind,
                () => Execute(container, kind, action)))
        {
            return;
        }
        ActionFrame frame = Begin(container, kind);
        if (frame == null) return;
        Exception failure = null;
        try { action(); }
        catch (Exception error) { failure = error; throw; }
        finally { End(frame, failure); }
    }
    /// <summary>
    /// Reports a failure once. When the latch is set, the session is told as well. The same message
    /// is suppressed for ten seconds, and new messages are logged and shown in the centre of the
    /// screen. The base exception's message is used, so wrapped reflection exceptions show their
    /// real cause.
    /// </summary>
    private static void Notice(Exception error)
    {
        string message = error.GetBaseException().Message;
        if (_failed) PrivateRunicSession.NotifyFailure(_container, _owner, message);
        if (message == _lastWarning && Time.unscaledTime < _warningAt) return;
        _lastWarning = message;
        _warningAt = Time.unscaledTime + 10;
        Debug.LogWarning("Personal runic chest paused; property/evidence retained: " + message);
        Player.m_localPlayer?.Message(MessageHud.MessageType.Center, L.Resolve(message));
    }
    internal static void DenyUse()
    {
        Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
            L.Text("Withdraw stored equipment before using or dropping it."));
    }
    /// <summary>
    /// Filters GUI clicks before they reach native code. Dragging from another projected inventory
    /// is denied. Dropping the stored target onto an occupied bag slot is refused with a hint. An
    /// item about to enter the projection, either dragged from the bag onto the projection grid or
    /// shift-moved from the bag, must be currency or must pass GrowthFits.
    /// </summary>
    internal static bool SelectionAllowed(InventoryGui gui, InventoryGrid grid, ItemDrop.ItemData item, InventoryGrid.Modifier modifier)
    {
        if (_inventory == null || !_owner) return false;
        ItemDrop.ItemData dragged = DragItem.GetValue(gui) as ItemDrop.ItemData;
        Inventory drag = DragInventory.GetValue(gui) as Inventory;
        if (drag != null && OwnsInventory(drag) && drag != _inventory)
        {
            DenyUse();
            return false;
        }
        if (dragged != null && drag == _inventory && ReferenceEquals(grid.GetInventory(), _owner.GetInventory()) && item != null)
        {
            _owner.Message(MessageHud.MessageType.Center,
                "Choose an empty inventory slot or shift-click to withdraw the stored target.");
            return false;
        }
        // The outgoing item is set in two cases: a drag from the bag dropped on the projection
        // grid gives the dragged item, and a shift-click with nothing dragged on the bag grid
        // gives the clicked item. Every other click leaves it null and skips the size check.
        ItemDrop.ItemData outgoing = dragged != null && ReferenceEquals(grid.GetInventory(), _inventory) &&
            drag == _owner.GetInventory() ? dragged
            : dragged == null && modifier == InventoryGrid.Modifier.Move &&
              ReferenceEquals(grid.GetInventory(), _owner.GetInventory()) ? item : null;
        if (outgoing != null && !Currency(outgoing) &&
            !GrowthFits(outgoing))
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Checks that the serialized state would stay within 2095104 UTF-8 bytes once the incoming
    /// item becomes the target, or with the current target when nothing is incoming. Crafting also
    /// reserves 349528 bytes minus the target's base64 length. For example, a 1000-character target
    /// and a 1,600,000-byte state give 1,600,000 + 348,528 = 1,948,528, which fits. A failure is
    /// reported through Notice and returns false.
    /// </summary>
    internal static bool GrowthFits(ItemDrop.ItemData incoming = null,
        bool crafting = false)
    {
        try
        {
            if (_state is null || _inventory is null) return false;
            PrivateRunicChestState prospective = _state.Copy();
            if (incoming is not null)
            {
                // Only one unequipped, non-stackable, non-quest item can become the stored target.
                if (incoming.m_equipped || incoming.m_shared.m_maxStackSize != 1 ||
                    incoming.m_stack != 1 || incoming.m_shared.m_questItem)
                {
                    throw new InvalidOperationException(
                        "Place one unequipped equipment item in the target slot.");
                }
                Inventory target = new(Name, null, 1, 1);
                target.AddItem(incoming.Clone(), new Vector2i(0, 0));
                // The prospective target is built from a clone in a fresh inventory, so the real
                // item and the projection stay untouched during the check.
                prospective.target = SaveInventory(target);
            }
            else
            {
                prospective.target = SaveInventory(_inventory);
            }
            int growth = Encoding.UTF8.GetByteCount(prospective.Write());
            int reserve = crafting ? 349528 - prospective.target.Length : 0;
            if (growth + reserve > 2095104)
            {
                throw new InvalidOperationException(
                    "Personal runic chest storage is full; withdraw stored property" +
                    " before adding or applying runes.");
            }
            return true;
        }
        catch (Exception error)
        {
            Notice(error);
            return false;
        }
    }
    /// <summary>
    /// Canonical base64 form of an inventory, capped at 262144 raw bytes. Loading and then saving
    /// must reproduce this string exactly, which is how stored targets are proved intact.
    /// </summary>
    internal static string SaveInventory(Inventory inventory)
    {
        ZPackage pack = new();
        inventory.Save(pack);
        byte[] bytes = pack.GetArray();
        if (bytes.Length > 262144) throw new InvalidDataException("Stored native inventory exceeds its supported bound.");
        return Convert.ToBase64String(bytes);
    }
    /// <summary>
    /// Same encoding as SaveInventory, with a larger cap for the whole character inventory. Its
    /// message says that no action was started, because Begin calls it before the frame is
    /// assigned.
    /// </summary>
    private static string SaveBag(Inventory inventory)
    {
        ZPackage pack = new();
        inventory.Save(pack);
        byte[] bytes = pack.GetArray();
        if (bytes.Length > 1048576) throw new InvalidDataException("Character inventory exceeds the personal chest evidence bound; no action was started.");
        return Convert.ToBase64String(bytes);
    }
    /// <summary>
    /// Encodes one item as its prefab name, the byte 110, and the item's own save data. The stack
    /// is forced to 1, so identical runes give identical payloads and can merge into one batch.
    /// RestoreItem reads this layout back and requires a re-save to match.
    /// </summary>
    private static string SaveItem(ItemDrop.ItemData source)
    {
        if (source.m_dropPrefab == null) throw new InvalidDataException("Stored rune has no native saved identity.");
        ItemDrop.ItemData one = source.Clone();
        one.m_stack = 1;
        ZPackage pack = new();
        pack.Write(one.m_dropPrefab.name);
        pack.Write((byte)110);
        one.Save(pack);
        byte[] bytes = pack.GetArray();
        if (bytes.Length > 262144) throw new InvalidDataException("Stored native rune exceeds its supported bound.");
        return Convert.ToBase64String(bytes);
    }
    /// <summary>
    /// Reverses SaveItem and refuses anything inexact. The name must be 1 to 128 characters, the
    /// byte must be 110, and the prefab must exist. The load must return the name's stable hash
    /// with a stack of 1, quality of at least 1 and finite durability, and must consume every byte.
    /// Re-saving the result must reproduce the input exactly.
    /// </summary>
    private static ItemDrop.ItemData RestoreItem(string raw)
    {
        byte[] bytes = Convert.FromBase64String(raw);
        if (bytes.Length > 262144) throw new InvalidDataException("Stored native rune exceeds its supported bound.");
        ZPackage pack = new(bytes);
        string name = pack.ReadString();
        int version = pack.ReadByte();
        GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
        ItemDrop drop = prefab == null ? null : prefab.GetComponent<ItemDrop>();
        if (name.Length == 0 || name.Length > 128 || version != 110 || drop == null)
        {
            throw new InvalidDataException("A supplying native item is unavailable; its stored original is retained.");
        }
        // Loading starts from a clone of the prefab's item data, so the fields the save omits keep
        // their prefab defaults, and the prefab's own data is never modified.
        ItemDrop.ItemData one = drop.m_itemData.Clone();
        one.m_dropPrefab = prefab;
        if (ItemDrop.ItemData.Load(pack, one, (Version.Item)version) != name.GetStableHashCode() ||
            one.m_stack != 1 ||
            one.m_quality < 1 ||
            !float.IsFinite(one.m_durability) || pack.GetPos() != pack.Size() ||
            SaveItem(one) != raw)
        {
            throw new InvalidDataException("A stored native item could not be read exactly; its original is retained.");
        }
        return one;
    }
    /// <summary>
    /// The marked variants map to their synthetic slots; every other rune uses its prefab name as
    /// its slot.
    /// </summary>
    private static string Slot(ItemDrop.ItemData item) =>
        MirrorRune.Is(item) ? MirroringSlot : RecreationRune.Is(item) ? RecreationSlot :
        item.m_dropPrefab.name;
    /// <summary>
    /// Finds the first batch for a slot. For the marked slots it searches the "PT_GreatRuneOfFate"
    /// batches for one whose restored item maps back to that slot. Each candidate is restored, so a
    /// corrupt batch makes this throw instead of being skipped.
    /// </summary>
    private static PrivateRunicChestState.Batch BatchFor(string slot)
    {
        PrivateRunicChestState state = _state;
        if (state == null) return null;
        return state.batches.FirstOrDefault(batch =>
            (MarkedSlot(slot) ? batch.id == "PT_GreatRuneOfFate" : batch.id == slot) &&
            Slot(RestoreItem(batch.item)) == slot);
    }

    /// <summary>
    /// Marked runes count as currency only when their own support check passes; every other item
    /// falls back to the native rune-chest currency rule.
    /// </summary>
    internal static bool Currency(ItemDrop.ItemData item) =>
        item?.m_dropPrefab != null &&
        (MirrorRune.Is(item) ? MirrorRune.IsSupported(item) :
         RecreationRune.Is(item) ? RecreationRune.IsSupported(item) :
         PassiveTree.RuneChest.Currency(item));

    private static bool SupportedMarkedRune(ItemDrop.ItemData item)
    {
        return RecreationRune.IsSupported(item) || MirrorRune.IsSupported(item);
    }

    /// <summary>
    /// A stored rune may be applied directly from the chest only when it is not a marked variant,
    /// and each of its custom-data entries is either the origin key or equals the prefab's own
    /// default value for that key. A rune with null custom data always qualifies.
    /// </summary>
    private static bool SupportedApplication(ItemDrop.ItemData rune)
    {
        if (RecreationRune.Is(rune) || MirrorRune.Is(rune)) return false;
        Dictionary<string, string> native =
            rune.m_dropPrefab.GetComponent<ItemDrop>()?.m_itemData?.m_customData;
        return rune.m_customData == null || rune.m_customData.All(pair =>
            pair.Key == "mellarel.beyond.origin.v1" ||
            native != null && native.TryGetValue(pair.Key, out string value) && value == pair.Value);
    }
    /// <summary>
    /// Evidence lives under the character's data folder in "prc". The pending intent is p.json, and
    /// the per-action files are tx/&lt;id&gt; plus a suffix: .s for started, .r for result, .d for
    /// done, .f for a failed snapshot.
    /// </summary>
    private static string Folder(long character) => Path.Combine(BeyondDataPaths.Character(character), "prc");
    private static string Pending(long character) => Path.Combine(Folder(character), "p.json");
    private static string Artifact(long character, string id, string suffix) => Path.Combine(Folder(character), "tx", id + suffix);
    /// <summary>
    /// Uppercase hex SHA-256 of the UTF-8 text, with the dashes removed. Records always hash the
    /// compact JSON form, so a started intent and its recomputed copy give the same digest.
    /// </summary>
    private static string Digest(string value)
    {
        using var sha = System.Security.Cryptography.SHA256.Create();
        return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(value))).Replace("-", "");
    }
    /// <summary>
    /// Decides whether a new action must wait. Without a pending intent file it is free. With one,
    /// it walks the saved chain: the started copy equals the intent, the result matches it, the
    /// done record agrees, and the revision moved by exactly one. Any gap or mismatch blocks, and
    /// so does any exception.
    /// </summary>
    internal static bool Blocked(Player player)
    {
        // A client that has no local authority, is not ready and has no local checkpoint is
        // blocked before any file is read.
        if (!ServerCharacterOperations.LocalAuthority(player) &&
            !ServerCharacterOperations.Ready(player) &&
            !ServerCharacterOperations.LocalCheckpointed(player)) return true;
        try
        {
            // A running action, or a failure latched for this same player, blocks without reading
            // files.
            if (Busy || _failed && _owner == player) return true;
            long owner = player.GetPlayerID();
            string pending = Pending(owner);
            PrivateRunicChestState state = player.m_customData.TryGetValue(Key, out string raw)
                ? PrivateRunicChestState.Read(raw, owner) : null;
            if (state?.PendingReceipt == true) return true;
            RequireFamily(pending);
            // No pending intent means no unfinished action is recorded.
            if (!File.Exists(pending)) return false;
            JObject intent = Evidence(pending);
            string id = IntentId(intent, owner);
            string started = Artifact(owner, id, ".s");
            string proof = Artifact(owner, id, ".r");
            RequireFamily(started);
            RequireFamily(proof);
            // A missing started file, or one that differs from p.json, means the intent never
            // became durable as recorded.
            if (!File.Exists(started) || !JToken.DeepEquals(Evidence(started), intent)) return true;
            if (!File.Exists(proof)) return true;
            JObject result = Evidence(proof);
            // The result must belong to this character and action, keep the intent's stash, carry
            // a revision, and reference the digest of the compact intent.
            if ((int?)result["schema"] != 1 || (long?)result["character"] != owner ||
                (string)result["id"] != id || (string)result["stash"] != (string)intent["stash"] ||
                (long?)result["revision"] == null ||
                (string)result["started"] != Digest(intent.ToString(Formatting.None)))
            {
                return true;
            }
            string kind = (string)result["kind"] ?? "";
            string resultDigest = Digest(result.ToString(Formatting.None));
            if (kind != "no-change" && kind != "changed" && kind != "failed") return true;
            // The result revision must be exactly one above the intent's revision, for example 7
            // then 8. The checked addition throws on overflow, and the catch below turns that into
            // a block.
            if ((long?)result["revision"] != checked((long)intent["revision"] + 1)) return true;
            // True when the stored state already reached the result revision and holds a done
            // receipt for this action with this result's digest.
            bool receiptsAtProof = state != null &&
                state.stash == (string)result["stash"] &&
                state.revision == (long?)result["revision"] &&
                state.receipts.TryGetValue(id, out string receipt) &&
                receipt == "done:" + resultDigest;
            string done = Artifact(owner, id, ".d");
            RequireFamily(done);
            if (!File.Exists(done)) return true;
            JObject completion = Evidence(done);
            // The done record must fit the result kind and repeat the result's character, stash,
            // start digest, result digest, kind and revision.
            if (!CompletedResultKind(kind, completion, intent) ||
                (int?)completion["schema"] != 1 ||
                (long?)completion["character"] != owner ||
                (string)completion["stash"] != (string)result["stash"] ||
                (string)completion["started"] !=
                    (string)result["started"] ||
                (string)completion["result"] != resultDigest ||
                (string)completion["kind"] != kind ||
                (long?)completion["revision"] != (long?)result["revision"])
            {
                return true;
            }
            // A no-change result must carry exactly the bag and property captured at start.
            if (kind == "no-change" &&
                ((string)result["bag"] != (string)intent["bag"] ||
                 (string)result["property"] != (string)intent["property"]))
            {
                return true;
            }
            // Even a fully proved chain blocks unless the state shows completion: either its
            // receipts already hold the done receipt at this revision, or the state can prove an
            // older completed record for this stash and revision.
            return !receiptsAtProof &&
                (state == null || !state.OlderCompletedProof(
                    owner, (string)result["stash"] ?? "",
                    (long)result["revision"]));
        }
        catch (Exception error)
        {
            Notice(error);
            return true;
        }
    }

    /// <summary>
    /// Opens an action frame or returns null. A nested call only deepens the frame and pushes a
    /// route, promoting the outer frame first when the nested kind is not ordinary. An outer call
    /// checks readiness, pushes the route, confirms the stored string is unchanged, checks that the
    /// old pending backup is replaceable, and snapshots the property and bag into an 11-property
    /// started record.
    /// </summary>
    internal static ActionFrame Begin(Container container, string kind)
    {
        if (MarketplaceLedger.Mutating) return null;
        PrivateRunicSession.RouteScope routeScope = null;
        try
        {
            if (!IsPrivate(container)) return null;
            // When server operations are required, an action may start only after the owner has a
            // local checkpoint.
            if (_owner != null && ServerCharacterOperations.Required &&
                !ServerCharacterOperations.LocalCheckpointed(_owner)) return null;
            // Ordinary frames write no evidence unless something forces promotion. The policy
            // weighs the kind, whether server fencing applies and whether a native rune is armed.
            bool ordinary = PrivateWorkshopSavePolicy.Ordinary(
                kind,
                ServerCharacterOperations.Required ||
                    (_owner != null && ServerCharacterOperations.SavedServerFence(_owner)),
                PassiveTree.Identify.Armed);
            if (_depth > 0)
            {
                if (!ordinary && _action?.Ordinary == true) Promote(_action);
                _depth++;
                return new ActionFrame { Route = PrivateRunicSession.Push(true) };
            }
            if (!PrivateRunicSession.ActionAllowed(container, true, kind)) return null;
            routeScope = PrivateRunicSession.Push(true);
            // Every precondition failure becomes one readable message through the catch below,
            // which returns null so no action runs.
            if (_owner == null || !Access() || Blocked(_owner) || !CharacterSave.Checkpointed ||
                _state == null || _inventory == null)
                throw new InvalidOperationException("This personal runic chest is waiting for a saved operation. Its property is retained.");
            string native = _owner.m_customData.TryGetValue(Key, out string stored) ? stored : "";
            // Someone else rewrote the stored property since this projection loaded it; continuing
            // would overwrite their change.
            if (native != _native) throw new InvalidDataException("Personal runic chest character data changed; close and reopen without moving items.");
            RequireReplaceablePendingBackup(_owner.GetPlayerID(), _state);
            // The target is refreshed before the snapshot, so Property reflects the slot's current
            // contents.
            _state.target = SaveInventory(_inventory);
            ActionFrame frame = new()
            {
                Outer = true,
                Ordinary = ordinary,
                SaveThread = Environment.CurrentManagedThreadId,
                Id = Guid.NewGuid().ToString("N"),
                Property = _state.Write(),
                Bag = SaveBag(_owner.GetInventory()),
                Native = native,
                PriorReceipts = new Dictionary<string, string>(_state.receipts, StringComparer.Ordinal)
            };
            frame.Started = new JObject
            {
                ["schema"] = 1,
                ["id"] = frame.Id,
                ["character"] = _owner.GetPlayerID(),
                ["world"] = _world,
                ["stash"] = _state.stash,
                ["revision"] = _state.revision,
                ["kind"] = kind,
                ["context"] = _context,
                ["native"] = native,
                ["property"] = frame.Property,
                ["bag"] = frame.Bag
            };
            // A non-ordinary frame writes durable start evidence before the action runs.
            if (!ordinary) Promote(frame);
            frame.Route = routeScope;
            // routeScope is nulled once the frame owns it, so the finally block disposes the route
            // only when Begin fails.
            routeScope = null;
            _action = frame;
            _depth = 1;
            return frame;
        }
        catch (Exception error)
        {
            Notice(error);
            return null;
        }
        finally
        {
            routeScope?.Dispose();
        }
    }

    /// <summary>
    /// Called before a character save. An ordinary outer frame that has not yet assigned its final
    /// property is promoted with refresh, so the saved data never holds changes made mid-action
    /// without matching evidence. A frame whose promotion already failed throws, because its data
    /// needs recovery.
    /// </summary>
    internal static void PromoteOrdinaryBeforeSave(Player player)
    {
        ActionFrame frame = _action;
        if (frame?.Ordinary == true && !frame.ActualAssigned &&
            ReferenceEquals(_owner, player))
        {
            if (frame.PromotionFailed)
            {
                throw new InvalidDataException(
                    "The personal runic chest save barrier failed; its actual property needs recovery.");
            }
            Promote(frame, true);
        }
    }

    /// <summary>
    /// Turns a frame into a durable one. It verifies that thread, local player, profile, world,
    /// stash, context and stored string still match the frame's start. It then writes start
    /// evidence once, refreshes the target, adds a pending receipt keyed by the start digest, and
    /// stores the state. With refresh it repeats the last three steps for an already-started frame.
    /// Any failure marks the frame failed, and later calls throw.
    /// </summary>
    private static void Promote(ActionFrame frame, bool refresh = false)
    {
        if (frame.PromotionFailed)
        {
            throw new InvalidDataException(
                "The personal runic chest save barrier failed; its actual property needs recovery.");
        }
        // An already-durable frame needs nothing more unless refresh asks for the current target
        // and receipt to be written again.
        if (frame.DurableStarted && !refresh) return;
        try
        {
            if (_owner == null || _state == null || _inventory == null ||
                frame.SaveThread != Environment.CurrentManagedThreadId ||
                !ReferenceEquals(_owner, Player.m_localPlayer) ||
                Game.instance?.GetPlayerProfile()?.GetPlayerID() != _owner.GetPlayerID() ||
                ZNet.instance == null || ZNet.instance.GetWorld() == null ||
                ZNet.instance.GetWorldUID() != _world ||
                (long?)frame.Started["character"] != _owner.GetPlayerID() ||
                (long?)frame.Started["world"] != _world ||
                (string)frame.Started["stash"] != _state.stash ||
                (string)frame.Started["context"] != _context ||
                ((_owner.m_customData.TryGetValue(Key, out string native) ? native : "") != _native))
            {
                throw new InvalidDataException("Personal runic chest ownership changed before its save barrier; actual property is retained.");
            }
            StartEvidence(frame);
            _state.target = SaveInventory(_inventory);
            _state.Receipt(frame.Id, "pending:" + Digest(frame.Started.ToString(Formatting.None)));
            // Both the stored value and _native update together, so the change check in Begin
            // keeps passing for this process's own writes.
            _owner.m_customData[Key] = _native = _state.Write();
        }
        catch
        {
            frame.PromotionFailed = true;
            frame.NativeFailure = true;
            throw;
        }
    }

    /// <summary>
    /// Writes the immutable .s copy first, then overwrites p.json with the same intent.
    /// DurableStarted is set only after both succeed, so a failure in between is retried on the
    /// next call.
    /// </summary>
    private static void StartEvidence(ActionFrame frame)
    {
        if (frame.DurableStarted) return;
        WriteEvidence(Artifact(_owner.GetPlayerID(), frame.Id, ".s"), frame.Started, true);
        WriteEvidence(Pending(_owner.GetPlayerID()), frame.Started, false);
        frame.DurableStarted = true;
    }
    /// <summary>
    /// Closes a frame. Inner frames only unwind. The outer frame compares a proposal (current state
    /// carrying the prior receipts) and the live bag against the start snapshot. An ordinary,
    /// unstarted and unaffected frame just stores the state and bumps the revision if something
    /// changed. Otherwise it promotes, writes a 9-property result, bumps the revision, stores a
    /// pending receipt, writes .r, commits, and on success swaps in a done receipt and writes .d.
    /// </summary>
    internal static void End(ActionFrame frame, Exception failure)
    {
        if (frame == null) return;
        // A failure in any frame marks the outer frame, so End records the result as failed even
        // when the exception came from a nested action.
        if (failure != null && _action != null) _action.NativeFailure = true;
        if (!frame.Outer)
        {
            _depth--;
            frame.Route?.Dispose();
            return;
        }
        try
        {
            if (_owner == null || _state == null || _inventory == null) throw new InvalidDataException("Personal runic chest owner changed during an action.");
            _state.target = SaveInventory(_inventory);
            PrivateRunicChestState proposal = _state.Copy();
            proposal.receipts = frame.PriorReceipts;
            string property = proposal.Write();
            string bag = SaveBag(_owner.GetInventory());
            bool changed = property != frame.Property || bag != frame.Bag;
            // The result is failed when there was an exception, a failed promotion, or a native
            // failure that changed something; a native failure with no visible change is recorded
            // as no-change.
            bool evidenceAffected = failure != null || frame.PromotionFailed ||
                                     frame.NativeFailure && changed;
            // Fast path: no evidence files are written. For example, opening and closing the
            // window without moves leaves the revision unchanged, while one moved item adds one to
            // it.
            if (frame.Ordinary && !frame.DurableStarted && !evidenceAffected)
            {
                _state.receipts = frame.PriorReceipts;
                if (changed) _state.revision = checked(_state.revision + 1);
                _owner.m_customData[Key] = _native = _state.Write();
                frame.ActualAssigned = true;
                return;
            }
            Promote(frame);
            JObject result = new()
            {
                ["schema"] = 1,
                ["id"] = frame.Id,
                ["character"] = _owner.GetPlayerID(),
                ["stash"] = _state.stash,
                ["revision"] = checked(_state.revision + 1),
                ["started"] = Digest(frame.Started.ToString(Formatting.None)),
                ["kind"] = evidenceAffected ? "failed" : changed ? "changed" : "no-change",
                ["property"] = property,
                ["bag"] = bag
            };
            string resultDigest = Digest(result.ToString(Formatting.None));
            _state.revision = checked(_state.revision + 1);
            _state.Receipt(frame.Id, "pending:" + resultDigest);
            _owner.m_customData[Key] = _native = _state.Write();
            frame.ActualAssigned = true;
            WriteEvidence(Artifact(_owner.GetPlayerID(), frame.Id, ".r"), result, true);
            // For a failed result, the failure is latched and the pending receipt is saved with
            // the character before throwing; the catch below then skips the snapshot because
            // ActualAssigned is already set.
            if (evidenceAffected)
            {
                _failed = true;
                frame.CheckpointAttempted = true;
                CharacterSave.Commit(_owner);
                throw new InvalidDataException("The personal runic chest action did not finish. Actual property and exact recovery evidence were retained; no action was replayed.");
            }
            _state.Receipt(frame.Id, "done:" + resultDigest);
            _owner.m_customData[Key] = _native = _state.Write();
            // If the commit throws, the receipt returns to pending, so the saved data never claims
            // completion that was not checkpointed.
            try
            {
                frame.CheckpointAttempted = true;
                CharacterSave.Commit(_owner);
                frame.CheckpointSucceeded = true;
            }
            catch
            {
                _state.Receipt(frame.Id, "pending:" + resultDigest);
                _owner.m_customData[Key] = _native = _state.Write();
                throw;
            }
            // The done record is written only after a successful checkpoint, so .d always follows
            // a saved done receipt.
            WriteDone(frame, result, resultDigest);
            frame.CompletionWritten = true;
        }
        catch (Exception error)
        {
            frame.Error = error.GetBaseException().Message;
            _failed = true;
            if (!frame.ActualAssigned) CaptureFailedProjection(frame, error);
            Notice(error);
        }
        finally
        {
            _depth = 0;
            _action = null;
            frame.Route?.Dispose();
        }
    }
    /// <summary>
    /// Emergency recovery when End failed before assigning a property. It tries to write start
    /// evidence, saves the raw target and bag under a 4194304-byte bound without the exact-read
    /// checks, stores a pending receipt keyed by the digest of "failed:" plus the id, and writes an
    /// .f record with the error. A checkpoint is committed unless one was already attempted. Its
    /// own failures only notify.
    /// </summary>
    private static void CaptureFailedProjection(ActionFrame frame, Exception error)
    {
        if (_owner == null || _state == null || _inventory == null) return;
        try
        {
            if (!frame.DurableStarted && !frame.PromotionFailed)
            {
                try { StartEvidence(frame); }
                catch { frame.PromotionFailed = frame.NativeFailure = true; }
            }
            ZPackage targetPack = new();
            _inventory.Save(targetPack);
            ZPackage bagPack = new();
            _owner.GetInventory().Save(bagPack);
            if (targetPack.Size() > 4194304 ||
                bagPack.Size() > 4194304)
                throw new InvalidDataException("The partial native snapshot exceeds its emergency evidence bound.");
            _state.target = targetPack.GetBase64();
            _state.Receipt(frame.Id, "pending:" + Digest("failed:" + frame.Id));
            string property = JsonConvert.SerializeObject(_state, Formatting.None);
            _owner.m_customData[Key] = _native = property;
            frame.ActualAssigned = true;
            try
            {
                WriteEvidence(Artifact(_owner.GetPlayerID(), frame.Id, ".f"), new JObject
                {
                    ["schema"] = 1,
                    ["id"] = frame.Id,
                    ["character"] = _owner.GetPlayerID(),
                    ["stash"] = _state.stash,
                    ["started"] = Digest(frame.Started.ToString(Formatting.None)),
                    ["property"] = property,
                    ["bag"] = bagPack.GetBase64(),
                    ["error"] = error.GetBaseException().Message
                }, true);
            }
            finally
            {
                if (!frame.CheckpointAttempted)
                {
                    frame.CheckpointAttempted = true;
                    CharacterSave.Commit(_owner);
                }
            }
        }
        catch (Exception recordFailure)
        {
            Notice(new InvalidDataException(
                "Personal runic chest recovery snapshot/checkpoint is incomplete; keep original character backups and evidence. " +
                recordFailure.GetBaseException().Message));
        }
    }
    /// <summary>
    /// The done record has exactly 7 properties; CompletedResultKind and the retirement checks rely
    /// on that count for changed and no-change results.
    /// </summary>
    private static void WriteDone(ActionFrame frame, JObject result, string digest)
    {
        WriteEvidence(Artifact(_owner.GetPlayerID(), frame.Id, ".d"), new JObject
        {
            ["schema"] = 1,
            ["character"] = _owner.GetPlayerID(),
            ["stash"] = _state.stash,
            ["revision"] = result["revision"],
            ["kind"] = result["kind"],
            ["started"] = result["started"],
            ["result"] = digest
        }, true);
    }
    /// <summary>
    /// Validates a started intent and returns its id. The id and the stash must be non-empty
    /// N-format GUIDs, and the revision must be an integer from 0 up to one less than
    /// long.MaxValue, so revision + 1 cannot overflow.
    /// </summary>
    private static string IntentId(JObject data, long owner)
    {
        string id = (string)data["id"] ?? "";
        if ((int?)data["schema"] != 1 || (long?)data["character"] != owner ||
            !Guid.TryParseExact(id, "N", out Guid parsed) || parsed == Guid.Empty ||
            !Guid.TryParseExact((string)data["stash"], "N", out Guid stash) ||
            stash == Guid.Empty ||
            (data["revision"]?.Type != JTokenType.Integer) ||
            (long)data["revision"] < 0 || (long)data["revision"] == long.MaxValue)
        {
            throw new InvalidDataException("Personal runic chest recovery identity is unsupported; originals retained.");
        }
        return id;
    }
    /// <summary>
    /// A leftover .tmp, or a .bak whose main file is gone, means an evidence write stopped partway;
    /// every evidence read and write refuses to continue then.
    /// </summary>
    private static void RequireFamily(string path)
    {
        if (File.Exists(path + ".tmp") || !File.Exists(path) && File.Exists(path + ".bak"))
            throw new InvalidDataException("Personal runic chest evidence is interrupted; originals retained.");
    }
    /// <summary>
    /// Reads one evidence file under strict rules: no interrupted family, no links, at most
    /// 16777216 bytes, depth at most 32, duplicate property names rejected, and no trailing
    /// content. Dates stay as strings, so a re-serialised record hashes the same as the text that
    /// was written.
    /// </summary>
    private static JObject Evidence(string path)
    {
        RequireFamily(path);
        SafePath(path);
        if (!File.Exists(path) || new FileInfo(path).Length > 16777216) throw new InvalidDataException("Personal runic chest evidence is missing or too large.");
        using var stream = new StringReader(File.ReadAllText(path));
        using var reader = new JsonTextReader(stream) { MaxDepth = 32, DateParseHandling = DateParseHandling.None };
        JObject result = JObject.Load(reader, new JsonLoadSettings
        {
            DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error
        });
        if (reader.Read()) throw new InvalidDataException("Personal runic chest evidence contains trailing data.");
        return result;
    }
    /// <summary>
    /// Writes evidence atomically. Immutable records that already exist must deep-equal the new
    /// value and are then left as they are. New content goes to .tmp with CreateNew and is flushed
    /// to disk, then moved into place; an existing file is replaced with its previous content kept
    /// as .bak.
    /// </summary>
    private static void WriteEvidence(string path, JObject value, bool immutable)
    {
        RequireFamily(path);
        SafePath(path);
        if (immutable && File.Exists(path))
        {
            if (!JToken.DeepEquals(Evidence(path), value)) throw new InvalidDataException("Personal runic chest immutable evidence differs; originals retained.");
            return;
        }
        byte[] bytes = Encoding.UTF8.GetBytes(value.ToString(Formatting.None));
        if (bytes.Length > 16777216) throw new InvalidDataException("Personal runic chest evidence exceeds its supported bound.");
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        SafePath(path);
        using (FileStream stream = new(path + ".tmp", FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush(true);
        }
        // File.Replace keeps the old file as .bak, which is how p.json.bak comes to hold the
        // previous pending intent.
        if (File.Exists(path)) File.Replace(path + ".tmp", path, path + ".bak");
        else File.Move(path + ".tmp", path);
    }
    private static void SafePath(string path) => StoragePathGuard.RejectLinks(path);
    /// <summary>
    /// Before Begin overwrites p.json, the current backup must belong to a fully completed action,
    /// because the next replace discards it. The backup must be an 11-property intent equal to its
    /// .s file. Its .s, .r and .d files must exist with no sidecars or other files for that id. The
    /// revision checks and the completion proof must hold.
    /// </summary>
    private static void RequireReplaceablePendingBackup(
        long owner, PrivateRunicChestState state)
    {
        string backup = Pending(owner) + ".bak";
        SafePath(backup);
        RequireFamily(backup);
        if (Directory.Exists(backup))
        {
            throw new InvalidDataException(
                "The previous personal chest backup path is unsupported; original retained.");
        }
        if (!File.Exists(backup)) return;

        JObject data = Evidence(backup);
        string id = IntentId(data, owner);
        string[] files = ActionFiles(owner, id);
        if (data.Count != 11 || files.Any(file =>
                !File.Exists(file) ||
                !CompletedRecordRetirementFiles.NoSidecars(file)) ||
            !KnownActionFamily(owner, id, files) ||
            !JToken.DeepEquals(data, Evidence(files[0])))
        {
            throw new InvalidDataException(
                "The previous personal chest recovery backup needs its exact" +
                " completion evidence; originals retained.");
        }
        // Despite their names, done holds the .r result record and started holds the .d completion
        // record; the checks below read them in that sense.
        JObject done = Evidence(files[1]);
        JObject started = Evidence(files[2]);
        long resultRevision = checked((long)data["revision"] + 1);
        string kind = (string)done["kind"] ?? "";
        string digest = Digest(done.ToString(Formatting.None));
        if (done.Count != 9 || !CompletedResultKind(kind, started, data) ||
            (int?)done["schema"] != 1 ||
            (string)done["id"] != id ||
            (long?)done["character"] != owner ||
            (string)done["stash"] != state.stash ||
            (long?)done["revision"] != resultRevision ||
            (string)done["started"] !=
                Digest(data.ToString(Formatting.None)) ||
            (int?)started["schema"] != 1 ||
            (long?)started["character"] != owner ||
            (string)started["stash"] != state.stash ||
            (long?)started["revision"] != resultRevision ||
            (string)started["kind"] != kind ||
            (string)started["result"] != digest ||
            (string)started["started"] != (string)done["started"] ||
            !state.OlderCompletedProof(owner, state.stash, resultRevision) ||
            kind == "no-change" &&
            ((string)done["bag"] != (string)data["bag"] ||
             (string)done["property"] != (string)data["property"]))
        {
            throw new InvalidDataException(
                "The previous personal chest recovery backup is not proved" +
                " complete; originals retained.");
        }
    }

    /// <summary>
    /// Offers one completed action record for removal per call. It walks the started files lazily
    /// and returns null both when the current file is skipped and when the scan ends. A candidate
    /// needs a valid id, a state with no pending or matching receipt, no protecting purchase, the
    /// complete file family, and the same proof chain as the backup check. The fence records the
    /// character, stash and revision seen.
    /// </summary>
    internal static CompletedRecordRetirementFiles.Candidate NextCompletedRetirement(
        Player player)
    {
        if (!ServerCharacterOperations.LocalAuthority(player) &&
            !ServerCharacterOperations.Ready(player)) return null;
        long owner = player.GetPlayerID();
        player.m_customData.TryGetValue(Key, out string state);
        // After the enumerator has run out, a new scan starts only when the stored state string
        // differs from the one scanned, so an idle character does not re-read its folder on every
        // call.
        if (_completedOwner != owner || (_completedActions == null && _completedScanState != state))
        {
            _completedActions?.Dispose();
            _completedActions = null;
            _completedOwner = owner;
            _completedScanState = state;
            string transactionFolder = Path.Combine(Folder(owner), "tx");
            if (Directory.Exists(transactionFolder))
            {
                SafePath(transactionFolder);
                _completedActions = Directory.EnumerateFiles(
                    transactionFolder, "*.s").GetEnumerator();
            }
        }
        if (_completedActions == null) return null;
        if (!_completedActions.MoveNext())
        {
            _completedActions.Dispose();
            _completedActions = null;
            return null;
        }

        // The id is the file name without its ".s" suffix, so only names that parse as N-format
        // GUIDs are considered.
        string id = Path.GetFileNameWithoutExtension(_completedActions.Current);
        if (!Guid.TryParseExact(id, "N", out Guid parsed) || parsed == Guid.Empty ||
            state == null || Busy || Blocked(player)) return null;
        PrivateRunicChestState value = PrivateRunicChestState.Read(state, owner);
        if (value.PendingReceipt || value.receipts.ContainsKey(id) ||
            ProtectedAction(player, id)) return null;
        string[] files = ActionFiles(owner, id);
        if (files.Any(path => !File.Exists(path) ||
                !CompletedRecordRetirementFiles.NoSidecars(path)) ||
            !KnownActionFamily(owner, id, files)) return null;
        JObject intent = Evidence(files[0]);
        if (intent.Count != 11 || IntentId(intent, owner) != id)
            return null;
        JObject done = Evidence(files[1]);
        JObject started = Evidence(files[2]);
        long resultRevision = checked((long)intent["revision"] + 1);
        string kind = (string)done["kind"] ?? "";
        string digest = Digest(done.ToString(Formatting.None));
        if (done.Count != 9 || !CompletedResultKind(kind, started, intent) ||
            (int?)done["schema"] != 1 ||
            (string)done["id"] != id ||
            (long?)done["character"] != owner ||
            (string)done["stash"] != value.stash ||
            (long?)done["revision"] != resultRevision ||
            (string)done["started"] !=
                Digest(intent.ToString(Formatting.None)) ||
            (int?)started["schema"] != 1 ||
            (long?)started["character"] != owner ||
            (string)started["stash"] != value.stash ||
            (long?)started["revision"] != resultRevision ||
            (string)started["kind"] != kind ||
            (string)started["result"] != digest ||
            (string)started["started"] != (string)done["started"] ||
            !value.OlderCompletedProof(owner, value.stash, resultRevision) ||
            kind == "no-change" &&
            ((string)done["bag"] != (string)intent["bag"] ||
             (string)done["property"] != (string)intent["property"]))
        {
            return null;
        }
        return new CompletedRecordRetirementFiles.Candidate(
            "runic-chest", id, new JObject
            {
                ["character"] = owner,
                ["stash"] = value.stash,
                ["revision"] = value.revision
            }, files, null);
    }

    /// <summary>
    /// Re-checks a candidate just before removal. The state may have moved on, since a revision at
    /// or above the fence is accepted, but the stash must still match, nothing may be pending, no
    /// receipt may name the id, and the file set must still be exactly the three known paths with
    /// no sidecars.
    /// </summary>
    internal static bool AuthorizeCompletedRetirement(
        Player player, CompletedRecordRetirementFiles.Candidate candidate)
    {
        if (!ServerCharacterOperations.LocalAuthority(player) &&
            !ServerCharacterOperations.Ready(player)) return false;
        long owner = player.GetPlayerID();
        if (candidate.Kind != "runic-chest" ||
            !Guid.TryParseExact(candidate.Id, "N", out Guid parsed) ||
            parsed == Guid.Empty ||
            (long?)candidate.Fence["character"] != owner ||
            Busy || Blocked(player) ||
            ProtectedAction(player, candidate.Id) ||
            !player.m_customData.TryGetValue(Key, out string state)) return false;
        PrivateRunicChestState value = PrivateRunicChestState.Read(state, owner);
        string[] files = ActionFiles(owner, candidate.Id);
        if (candidate.Fence["revision"]?.Type == JTokenType.Integer &&
            value.stash == (string)candidate.Fence["stash"] &&
            value.revision >= (long)candidate.Fence["revision"] &&
            !value.PendingReceipt && !value.receipts.ContainsKey(candidate.Id) &&
            CompletedRecordRetirementFiles.ExactPaths(candidate, files, null) &&
            files.All(CompletedRecordRetirementFiles.NoSidecars))
        {
            return KnownActionFamily(owner, candidate.Id, files);
        }
        return false;
    }

    /// <summary>
    /// The order matters: index 0 is .s, 1 is .r and 2 is .d, and callers index into this array.
    /// </summary>
    private static string[] ActionFiles(long owner, string id) =>
        new[] { Artifact(owner, id, ".s"), Artifact(owner, id, ".r"),
            Artifact(owner, id, ".d") };

    /// <summary>
    /// Any other file whose name starts with the id, such as .f, .tmp or .bak, keeps the whole
    /// family from being retired.
    /// </summary>
    private static bool KnownActionFamily(long owner, string id, string[] known)
    {
        string folder = Path.Combine(Folder(owner), "tx");
        return !Directory.EnumerateFileSystemEntries(folder, id + ".*").Any(path =>
            !known.Contains(path, StringComparer.Ordinal));
    }

    /// <summary>
    /// Reports whether a purchase or pending intent may still depend on this action. Direct
    /// purchases, p.json and its backup, purchase and commerce entries in custom data, and a
    /// rune-chest commerce intent are all checked. Anything unreadable, oversized or unconfirmed
    /// counts as protected.
    /// </summary>
    private static bool ProtectedAction(Player player, string id)
    {
        long owner = player.GetPlayerID();
        foreach (CommerceOperation operation in
                 FinancialCompletionCheckpoint.ProtectedPrivateOperations(player))
        {
            if (PrivateRunicChestPurchasePolicy.IsDirect(operation))
            {
                string proof = Path.Combine(BeyondDataPaths.Character(owner),
                    "runic-chest-purchases", operation.id + ".m");
                if (!File.Exists(proof) ||
                    !CompletedRecordRetirementFiles.NoSidecars(proof))
                {
                    return true;
                }
                JObject data = Evidence(proof);
                if (!Guid.TryParseExact((string)data["action"], "N",
                        out Guid parsed) ||
                    (string)data["action"] == id)
                {
                    return true;
                }
            }
        }
        // A current or previous pending intent naming this id keeps it protected.
        foreach (string path in new[] { Pending(owner), Pending(owner) + ".bak" })
        {
            if (File.Exists(path) && IntentId(Evidence(path), owner) == id) return true;
        }
        // Only the current purchase key and commerce entries that mention "runechest:" are
        // examined. Entries over 16384 characters protect everything. Commerce entries must be
        // done and confirmed, and each purchase's action proof must exist and name another action.
        foreach (KeyValuePair<string, string> entry in player.m_customData)
        {
            bool current = entry.Key == "mellarel.beyond.runic-chest-purchase.v1";
            if (!current && (!entry.Key.StartsWith("mellarel.beyond.commerce.",
                    StringComparison.Ordinal) ||
                entry.Value.IndexOf("runechest:",
                    StringComparison.Ordinal) < 0))
            {
                continue;
            }
            if (entry.Value.Length > 16384) return true;
            JObject value = JObject.Parse(entry.Value);
            string purchaseId = (string)value["id"] ?? "";
            if (!Guid.TryParseExact(purchaseId, "N", out Guid _)) return true;
            if (!current && ((string)value["state"] != "done" ||
                             (bool?)value["confirmed"] != true))
            {
                return true;
            }
            string actionPath = Path.Combine(BeyondDataPaths.Character(owner),
                "runic-chest-purchases", purchaseId + ".m");
            if (!File.Exists(actionPath) ||
                !CompletedRecordRetirementFiles.NoSidecars(actionPath))
            {
                return true;
            }
            JObject action = Evidence(actionPath);
            if (!Guid.TryParseExact((string)action["action"], "N",
                    out Guid protectedAction) ||
                (string)action["action"] == id) return true;
        }
        // A commerce intent sourced from the rune chest protects every action until its receipt
        // exists and is confirmed.
        string nativePath = Path.Combine(BeyondDataPaths.Character(owner), "commerce-intent.json");
        if (File.Exists(nativePath))
        {
            JObject native = Evidence(nativePath);
            if (((string)native["source"] ?? "").StartsWith("runechest:", StringComparison.Ordinal))
            {
                _ = (string)native["id"];
                CommerceOperation operation = JsonUtility.FromJson<CommerceOperation>(
                    native.ToString(Formatting.None));
                if (operation == null || !CommerceOwner.TryReceipt(player, operation, out string receipt) ||
                    receipt.Length > 16384 || (bool?)JObject.Parse(receipt)["confirmed"] != true)
                    return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Resolves a declared instance method with an exact signature and return type and throws
    /// otherwise, so patches fail to apply instead of hooking an overload with different meaning.
    /// </summary>
    private static MethodInfo Instance(Type type, string name, Type result, params Type[] arguments)
    {
        MethodInfo method = AccessTools.DeclaredMethod(type, name, arguments);
        if (method == null || method.IsStatic || method.ReturnType != result)
        {
            throw new MissingMethodException("Unsupported personal runic chest callback: " + type.FullName + "." + name);
        }
        return method;
    }

    /// <summary>
    /// Targets the static bool Prefix of another type's non-public nested class, so the admission
    /// patch below runs ahead of those prefixes.
    /// </summary>
    private static MethodInfo NativePrefix(Type owner, string nested, params Type[] arguments)
    {
        return Pov6Compatibility.StaticMethod(
            owner.GetNestedType(nested, BindingFlags.NonPublic) ??
                throw new MissingMemberException(owner.FullName, nested),
            "Prefix", typeof(bool), arguments);
    }

    /// <summary>
    /// Stores runes from the owner's bag. The guards reject non-private, busy, foreign-source,
    /// non-currency, quest, equipped and out-of-range requests. A client without authority defers
    /// to the server and returns false now. Otherwise the proposed state must stay within 2095104
    /// bytes, and the move runs in an action under the native Busy flag. It returns true only when
    /// the runes really moved.
    /// </summary>
    internal static bool Deposit(Container container, Inventory source, ItemDrop.ItemData item, int amount)
    {
        if (!IsPrivate(container) || NativeBusy(container) || _owner == null || _state == null ||
            source != _owner.GetInventory() || !Currency(item) || !source.ContainsItem(item) ||
            item.m_shared.m_questItem || amount < 1 || amount > item.m_stack || item.m_equipped)
        {
            return false;
        }
        // The deferred callback repeats the deposit later and clears the GUI drag only when that
        // repeat succeeded and the same item is still being dragged.
        if (!ServerCharacterOperations.LocalAuthority(Player.m_localPlayer) &&
            PrivateRunicSession.DeferServerAction(container, true, "deposit", () =>
            {
                if (Deposit(container, source, item, amount))
                {
                    InventoryGui gui = InventoryGui.instance;
                    if ((object)gui != null && DragItem.GetValue(gui) == item)
                    {
                        ClearDrag.Invoke(gui, new object[] { null, null, 1 });
                    }
                }
            }))
        {
            return false;
        }
        // The payload and the id are captured before the move, because removing the item can
        // change the stack it holds.
        string payload = SaveItem(item);
        string id = item.m_dropPrefab.name;
        PrivateRunicChestState proposed = _state.Copy();
        AddBatch(proposed, id, payload, amount);
        if (Encoding.UTF8.GetByteCount(proposed.Write()) > 2095104)
        {
            throw new InvalidOperationException(
                "Personal runic chest storage is full; withdraw stored runes before adding more.");
        }
        bool moved = false;
        Execute(container, "deposit", () =>
        {
            WithStoreBusy(container, () =>
            {
                // The source is checked again inside the frame, because the bag may have changed
                // between the first check and the start of the action.
                if (!source.ContainsItem(item) || amount > item.m_stack ||
                    !source.RemoveItem(item, amount))
                {
                    throw new InvalidOperationException("The rune source changed before deposit.");
                }
                AddBatch(_state, id, payload, amount);
                moved = true;
            });
        });
        return moved;
    }

    /// <summary>
    /// Merges into the last batch that has the same id, an identical payload and no extra data;
    /// otherwise a new batch is appended. Depositing 3 and then 2 identical runes therefore gives
    /// one batch of 5. The checked sum throws on overflow, and the book cache is dropped.
    /// </summary>
    private static void AddBatch(PrivateRunicChestState state, string id, string payload, int amount)
    {
        PrivateRunicChestState.Batch last = state.batches.LastOrDefault(batch =>
            batch.id == id && batch.item == payload && batch.extra == null);
        if (last != null) last.count = checked(last.count + amount);
        else state.batches.Add(new PrivateRunicChestState.Batch { id = id, item = payload, count = amount });
        _book = null;
    }
    /// <summary>
    /// Public withdraw entry. A client without authority defers and reports 0 moved for now.
    /// </summary>
    internal static int Withdraw(Container container, string id, Inventory destination, int want = int.MaxValue)
    {
        if (!ServerCharacterOperations.LocalAuthority(Player.m_localPlayer) &&
            PrivateRunicSession.DeferServerAction(container, true, "withdraw",
                () => Withdraw(container, id, destination, want)))
        {
            return 0;
        }
        return WithdrawToBag(container, id, destination, want, out _, out _);
    }
    /// <summary>
    /// Moves at most one stack of a slot's first batch into the first empty bag slot, scanned row
    /// by row. The amount is min(count, max stack, want): 25 stored with a max stack of 10 gives
    /// 10. The placed item is verified against the batch payload, and the frame is returned through
    /// proof, so UseSelf can check its completion flags.
    /// </summary>
    private static int WithdrawToBag(Container container, string id, Inventory destination,
        int want, out ActionFrame proof, out ItemDrop.ItemData received,
        bool forUse = false)
    {
        proof = null;
        received = null;
        if (!IsPrivate(container) || NativeBusy(container) || _owner == null || _state == null ||
            destination != _owner.GetInventory() || want < 1) return 0;
        PrivateRunicChestState.Batch batch = BatchFor(id);
        if (batch == null) return 0;
        if (batch.extra?.Count > 0) throw new InvalidDataException("This stored rune has unsupported batch data; its original is retained.");
        ItemDrop.ItemData item = RestoreItem(batch.item);
        // A count of 0, or a prefab max stack below 1, yields an amount under 1, which is treated
        // as corrupt data.
        int amount = (int)Math.Min(Math.Min(batch.count, item.m_shared.m_maxStackSize), want);
        if (amount < 1) throw new InvalidDataException("The stored rune has an invalid stack size; original retained.");

        Vector2i? free = null;
        for (int y = 0; y < destination.GetHeight() && !free.HasValue; y++)
            for (int x = 0; x < destination.GetWidth(); x++)
                if (destination.GetItemAt(x, y) == null) { free = new Vector2i(x, y); break; }
        if (!free.HasValue)
        {
            _owner.Message(MessageHud.MessageType.Center, forUse
                ? L.Text("Make one empty inventory slot to use this rune.")
                : L.Text("Make one empty inventory slot to withdraw this exact stored rune."));
            return 0;
        }
        bool moved = false;
        ItemDrop.ItemData actual = null;
        Vector2i originalPosition = item.m_gridPos;
        bool originalPickedUp = item.m_pickedUp;
        proof = Begin(container,
            forUse ? "withdraw-for-use" : "withdraw");
        if (proof == null) return 0;
        Exception failed = null;
        try
        {
            WithStoreBusy(container, () =>
            {
                // item is a fresh restore, so setting its stack does not affect the stored
                // payload.
                item.m_stack = amount;
                // The slot must still be empty, and the reflected exact-position AddItem must
                // report success; otherwise nothing is removed from the batch.
                if (destination.GetItemAt(free.Value.x, free.Value.y) != null ||
                    !(ExactRunePlacement.Invoke(destination,
                        new object[] { item, amount, free.Value.x, free.Value.y, false }) is bool placed && placed))
                {
                    throw new InvalidOperationException(
                        "The rune destination changed before withdrawal.");
                }
                batch.count -= amount;
                if (batch.count == 0) _state.batches.Remove(batch);
                _book = null;
                moved = true;
                actual = destination.GetItemAt(free.Value.x, free.Value.y);
                ItemDrop.ItemData clone = actual?.Clone();
                if (clone != null)
                {
                    // The placed item may differ from storage only in grid position and pick-up
                    // flag, so the clone restores both before comparing its payload with the
                    // batch's.
                    clone.m_gridPos = originalPosition;
                    if (!originalPickedUp && clone.m_pickedUp) clone.m_pickedUp = false;
                }
                if (actual == null || actual.m_stack != amount || clone == null ||
                    SaveItem(clone) != batch.item)
                    throw new InvalidDataException("The withdrawn rune no longer matches its exact stored item; actual property was retained.");
            });
        }
        catch (Exception error)
        {
            failed = error;
            throw;
        }
        finally { End(proof, failed); }
        received = actual;
        return moved ? amount : 0;
    }

    /// <summary>
    /// Applies a stored rune to an item in the bag or in the target slot. The guards include
    /// GrowthFits with the crafting reserve. Marked Recreation goes to CraftRecreation. Other runes
    /// need a direct-application check, no extra data, currency, and native targeting. Inside the
    /// action, one rune is spent only when the native Apply succeeds.
    /// </summary>
    private static bool Craft(Container container, Inventory holder, string id, ItemDrop.ItemData item,
        out string why, out string done)
    {
        why = "The personal runic chest cannot apply that rune now.";
        done = "";
        if (!IsPrivate(container) || NativeBusy(container) || _owner == null || _state == null ||
            _inventory == null || (holder != _owner.GetInventory() && holder != _inventory) ||
            !holder.ContainsItem(item) || !GrowthFits(crafting: true)) return false;
        // A client without authority defers the whole craft and returns false with the default
        // reason.
        if (!ServerCharacterOperations.LocalAuthority(Player.m_localPlayer) &&
            PrivateRunicSession.DeferServerAction(container, true,
                "rune-application", () =>
                    Craft(container, holder, id, item, out _, out _))) return false;
        PrivateRunicChestState.Batch batch = BatchFor(id);
        if (batch == null) return false;
        ItemDrop.ItemData rune = RestoreItem(batch.item);
        if (id == RecreationSlot && RecreationRune.IsSupported(rune))
            return CraftRecreation(container, holder, batch, rune, item, out why, out done);
        if (!SupportedApplication(rune) || batch.extra?.Count > 0)
        {
            why = L.Text("Withdraw this rune to use it.");
            return false;
        }
        if (!Currency(rune) || !PassiveTree.Loot.RuneActions.CanTarget(id, item)) return false;
        bool applied = false;
        string reason = why, result = "";
        Execute(container, "rune:" + id, () =>
        {
            WithStoreBusy(container, () =>
            {
            // A failed Apply that still changed the holder marks native failure, so End records a
            // failed result instead of silently accepting the change.
            string before = SaveInventory(holder);
            applied = PassiveTree.Loot.RuneActions.Apply(id, item, ref reason, ref result, holder);
            if (!applied)
            {
                if (SaveInventory(holder) != before && _action != null)
                    _action.NativeFailure = true;
                return;
            }
            // A stored rune's cheated flag carries over to the target item and to the native last
            // result.
            if (rune.m_cheated)
            {
                item.m_cheated = true;
                PassiveTree.Loot.RuneActions.LastResult.m_cheated = true;
            }
            batch.count--;
            if (batch.count == 0) _state.batches.Remove(batch);
            _book = null;
            // Invokes the inventory's private Changed(false, false), so listeners see the spend.
            InventoryChanged.Invoke(holder, new object[] { false, false });
            });
        });
        why = reason;
        done = result;
        return applied;
    }

    /// <summary>
    /// A Recreation batch is usable when it has stock, has no extra data and restores to a
    /// supported Recreation rune.
    /// </summary>
    private static bool RecreationBatch(PrivateRunicChestState.Batch batch)
    {
        return batch != null && batch.count > 0 && !(batch.extra?.Count > 0) &&
            RecreationRune.IsSupported(RestoreItem(batch.item));
    }

    /// <summary>
    /// Arms the native Recreation flow with a restored copy of the stored rune, only when the
    /// session allows native cells. Errors are reported and return false.
    /// </summary>
    private static bool TryArmRecreation(Container chest)
    {
        try
        {
            if (!IsPrivate(chest) || NativeBusy(chest) || _owner != Player.m_localPlayer ||
                !PrivateRunicSession.CanUseNativeCells(chest, true)) return false;
            PrivateRunicChestState.Batch batch = BatchFor(RecreationSlot);
            if (!RecreationBatch(batch)) return false;
            RecreationRune.ArmStored(chest, RestoreItem(batch.item));
            return true;
        }
        catch (Exception error)
        {
            Notice(error);
            return false;
        }
    }

    /// <summary>
    /// True when the last arm from this private chest was Recreation made with Shift, so the caller
    /// keeps the selection latched.
    /// </summary>
    internal static bool RecreationRepeats(Container chest)
    {
        return IsPrivate(chest) && ReferenceEquals(_repeatChest, chest) &&
            _repeatRune == RecreationSlot && _repeatSelection;
    }

    /// <summary>
    /// Re-arms through the native ArmFromChest and then records the latched state itself, replacing
    /// what the postfix recorded.
    /// </summary>
    internal static bool RearmRecreation(Container chest, bool latched)
    {
        if (!PassiveTree.Identify.ArmFromChest(chest, RecreationSlot)) return false;
        _repeatChest = chest;
        _repeatRune = RecreationSlot;
        _repeatSelection = latched;
        return true;
    }
    /// <summary>
    /// Entry for the armed Recreation flow. The selected rune must serialize identically to the
    /// stored Recreation batch before Craft runs, so a rune from elsewhere cannot spend chest
    /// stock.
    /// </summary>
    internal static bool TryRecreate(Container chest, Inventory holder,
        ItemDrop.ItemData selectedRune, ItemDrop.ItemData item, out string message)
    {
        message = "The personal runic chest cannot apply Recreation now.";
        if (!IsPrivate(chest) || _owner != Player.m_localPlayer ||
            !ReferenceEquals(holder, _owner?.GetInventory())) return false;

        PrivateRunicChestState.Batch batch = BatchFor(RecreationSlot);
        if (!RecreationBatch(batch) ||
            SaveItem(selectedRune) != batch.item) return false;
        bool done = Craft(chest, holder, RecreationSlot, item, out string why,
            out string result);
        message = done ? result : why;
        return done;
    }
    /// <summary>
    /// Runs the Recreation roll with chest stock. Inside the frame it checks again that the same
    /// batch and payload are selected. The consumption callback given to the transaction checks it
    /// once more, spends one and reports success only when both the batch and the total Recreation
    /// count dropped by exactly one. For example, a batch of 4 out of 6 in total must become 3 and
    /// 5.
    /// </summary>
    private static bool CraftRecreation(Container container, Inventory holder,
        PrivateRunicChestState.Batch batch, ItemDrop.ItemData rune,
        ItemDrop.ItemData item, out string why, out string done)
    {
        why = "Select an item in your own inventory.";
        done = "";
        if (_owner == null || !ReferenceEquals(holder, _owner.GetInventory()) ||
            !RecreationBatch(batch)) return false;

        bool applied = false;
        string message = why;
        Execute(container, "rune:" + RecreationSlot, () =>
        {
            WithStoreBusy(container, () =>
            {
                if (!ReferenceEquals(BatchFor(RecreationSlot), batch) ||
                    !RecreationBatch(batch) ||
                    SaveItem(rune) != batch.item)
                {
                    throw new InvalidOperationException(
                        "The selected stored Recreation rune changed; no roll was started.");
                }
                long count = batch.count;
                long totalBefore = _state.batches
                    .Where(value => Slot(RestoreItem(value.item)) == RecreationSlot)
                    .Sum(value => value.count);
                applied = RecreationTransaction.TryUseFromChest(
                    _owner, container, holder, rune, item, () =>
                    {
                        if (!NativeActionAdmitted(container) ||
                            !ReferenceEquals(BatchFor(RecreationSlot), batch) ||
                            batch.count != count || !RecreationBatch(batch) ||
                            SaveItem(rune) != batch.item)
                        {
                            throw new InvalidOperationException(
                                "The stored Recreation rune changed before consumption.");
                        }
                        batch.count--;
                        if (batch.count == 0) _state.batches.Remove(batch);
                        _book = null;
                        InventoryChanged.Invoke(holder, new object[] { false, false });
                        long totalAfter = _state.batches
                            .Where(value => Slot(RestoreItem(value.item)) == RecreationSlot)
                            .Sum(value => value.count);
                        return totalAfter == totalBefore - 1 &&
                            batch.count == count - 1;
                    }, out message);
            });
        });
        why = message;
        done = applied ? message : "";
        return applied;
    }

    /// <summary>
    /// Uses a self-use rune by first withdrawing one into the bag. It returns false only when the
    /// id is not a self-use rune; every other path reports handled, even when nothing was used. The
    /// rune is used only after its withdrawal frame was checkpointed and completed; otherwise it
    /// stays in the bag with a message.
    /// </summary>
    private static bool UseSelf(Container container, string id)
    {
        if (!PassiveTree.Loot.RuneActions.SelfUse(id)) return false;
        if (!IsPrivate(container) || Busy || NativeBusy(container) || _owner == null) return true;
        if (!ServerCharacterOperations.LocalAuthority(Player.m_localPlayer) &&
            PrivateRunicSession.DeferServerAction(container, true, "rune-self-use",
                () => UseSelf(container, id)))
        {
            return true;
        }
        PrivateRunicChestState.Batch batch = BatchFor(id);
        if (batch == null) return true;
        ItemDrop.ItemData rune = RestoreItem(batch.item);
        if (batch.extra?.Count > 0 || !SupportedApplication(rune) || !Currency(rune))
        {
            _owner.Message(MessageHud.MessageType.Center,
                L.Text("This rune has unsupported saved data; its original is retained."));
            return true;
        }
        Player player = _owner;
        Inventory bag = player.GetInventory();
        if (WithdrawToBag(container, id, bag, 1, out ActionFrame proof,
                out ItemDrop.ItemData selected, true) != 1) return true;
        if (proof is not { Outer: true, CheckpointSucceeded: true,
                           CompletionWritten: true } || selected == null ||
            player != Player.m_localPlayer || !bag.ContainsItem(selected))
        {
            player.Message(MessageHud.MessageType.Center, L.Text(
                "The rune was retained in your inventory. Finish the saved operation before using it."));
            return true;
        }
        // With local authority the rune is used at once; otherwise use waits until the server
        // reports the save durable, and runs only if the same player, bag and item are still
        // there.
        if (ServerCharacterOperations.LocalAuthority(player))
        {
            player.UseItem(bag, selected, true);
            return true;
        }
        ServerCharacterOperations.AfterDurable(() =>
        {
            if (player == Player.m_localPlayer && !player.IsDead() &&
                !player.IsTeleporting() && player.GetInventory() == bag &&
                bag.ContainsItem(selected))
            {
                player.UseItem(bag, selected, true);
            }
        });
        return true;
    }
    /// <summary>
    /// Deposits each currency stack from the given items in full. The list is copied first because
    /// Deposit removes items from the bag. It returns the total moved; for example stacks of 5 and
    /// 3 give 8.
    /// </summary>
    private static int StackFrom(Container container, IEnumerable<ItemDrop.ItemData> items)
    {
        if (!IsPrivate(container) || _owner == null || _inventory == null) return 0;
        Inventory bag = _owner.GetInventory();
        int moved = 0;
        foreach (ItemDrop.ItemData item in items.ToArray())
        {
            if (!Currency(item)) continue;
            int amount = item.m_stack;
            if (Deposit(container, bag, item, amount)) moved += amount;
        }
        return moved;
    }
    /// <summary>
    /// Recovers one failed withdraw whose only effect was a single picked-up rune appearing in the
    /// bag. It checks the saved intent and result, the single pending or done receipt, and that
    /// exactly one new item came from a matching batch. It then stores a done receipt, commits the
    /// save and writes an 8-property done record marked with the pickup resolution.
    /// </summary>
    internal static bool TryResolvePickupWithdrawal(Player player)
    {
        if (player != Player.m_localPlayer || Busy || PrivateBeyondAnvil.Busy ||
            !CharacterSave.Checkpointed || player.IsDead() || player.IsTeleporting() ||
            player.InCutscene() || _container != null ||
            (!ServerCharacterOperations.LocalAuthority(player) &&
             !ServerCharacterOperations.Ready(player) &&
             !ServerCharacterOperations.LocalCheckpointed(player))) return false;
        long owner = player.GetPlayerID();
        string pending = Pending(owner);
        try
        {
            RequireFamily(pending);
            if (!File.Exists(pending) ||
                !player.m_customData.TryGetValue(Key, out string native)) return false;
            JObject intent = Evidence(pending);
            string id = IntentId(intent, owner);
            string[] paths = ActionFiles(owner, id);
            if (!File.Exists(paths[0]) || !File.Exists(paths[1]) ||
                !KnownActionFamily(owner, id, paths) ||
                !CompletedRecordRetirementFiles.NoSidecars(paths[0]) ||
                !CompletedRecordRetirementFiles.NoSidecars(paths[1]) ||
                !JToken.DeepEquals(Evidence(paths[0]), intent)) return false;
            JObject result = Evidence(paths[1]);
            if (intent.Count != 11 || result.Count != 9 ||
                (string)intent["kind"] != "withdraw" ||
                (int?)result["schema"] != 1 ||
                (string)result["kind"] != "failed" ||
                (string)result["id"] != id ||
                (long?)result["character"] != owner ||
                (string)result["stash"] != (string)intent["stash"] ||
                (long?)result["revision"] !=
                    checked((long)intent["revision"] + 1) ||
                (string)result["started"] !=
                    Digest(intent.ToString(Formatting.None))) return false;
            PrivateRunicChestState state =
                PrivateRunicChestState.Read(native, owner);
            string resultDigest = Digest(result.ToString(Formatting.None));
            if (state.stash != (string)result["stash"] ||
                state.revision !=
                    (long?)result["revision"] ||
                state.receipts.Count != 1 ||
                !state.receipts.TryGetValue(id, out string receipt) ||
                receipt != "pending:" + resultDigest &&
                receipt != "done:" + resultDigest) return false;
            PrivateRunicChestState before =
                PrivateRunicChestState.Read((string)intent["property"] ?? "", owner);
            PrivateRunicChestState after =
                PrivateRunicChestState.Read((string)result["property"] ?? "", owner);
            if (before.stash != state.stash ||
                before.revision != (long?)intent["revision"] ||
                before.PendingReceipt) return false;
            var oldBag = ReadRecoveryBag((string)intent["bag"] ?? "");
            var newBag = ReadRecoveryBag((string)result["bag"] ?? "");
            // The bag must have grown by exactly one item, the last one, with a stack of 1, the
            // pick-up flag set, and a grid position no old item used.
            if (newBag.Count != oldBag.Count + 1) return false;
            ItemDrop.ItemData received = newBag[newBag.Count - 1];
            if (received.m_stack != 1 || !received.m_pickedUp ||
                oldBag.Any(item => item.m_gridPos == received.m_gridPos)) return false;
            string[] oldTokens = oldBag.Select(RecoveryItemToken).ToArray();
            string[] newTokens = newBag.Select(RecoveryItemToken).ToArray();
            bool exact = false;
            // A matching batch must restore, without the pick-up flag, to the received item with
            // its position and flag reset; PrivateRunicWithdrawalProof then checks the before,
            // after and current states and the item tokens.
            foreach (PrivateRunicChestState.Batch candidate in before.batches)
            {
                if (candidate.extra?.Count > 0 ||
                    candidate.id != received.m_dropPrefab.name) continue;
                ItemDrop.ItemData old = RestoreItem(candidate.item);
                if (old.m_pickedUp) continue;
                ItemDrop.ItemData expected = received.Clone();
                expected.m_gridPos = old.m_gridPos;
                expected.m_pickedUp = false;
                if (SaveItem(expected) != candidate.item) continue;
                exact = PrivateRunicWithdrawalProof.Proves(
                    before, after, state, candidate.item, oldTokens, newTokens,
                    RecoveryItemToken(expected));
                if (exact) break;
            }
            if (!exact) return false;

            // Without local authority the live bag must still equal the result's bag, so nothing
            // moved after the failure.
            if (!ServerCharacterOperations.LocalAuthority(player) &&
                SaveBag(player.GetInventory()) != (string)result["bag"]) return false;
            JObject done = ResolvedPickupProof(owner, result, resultDigest);
            string donePath = paths[2];
            RequireFamily(donePath);
            if (File.Exists(donePath) && !JToken.DeepEquals(Evidence(donePath), done)) return false;
            // Already resolved: the done receipt and matching done record are both present.
            if (receipt == "done:" + resultDigest && File.Exists(donePath)) return true;
            if (!ServerCharacterOperations.LocalAuthority(player) &&
                ServerCharacterOperations.Defer(player,
                    "runic-withdrawal-recovery", () =>
                    {
                        TryResolvePickupWithdrawal(player);
                    }))
            {
                return false;
            }
            PrivateRunicChestState resolved = state.Copy();
            resolved.Receipt(id, "done:" + resultDigest);
            player.m_customData[Key] = resolved.Write();
            // If the commit throws, the original stored string goes back before rethrowing.
            try { CharacterSave.Commit(player); }
            catch { player.m_customData[Key] = native; throw; }
            if (ServerCharacterOperations.LocalAuthority(player))
            {
                WriteEvidence(donePath, done, true);
                _failed = false;
                Debug.Log("Personal runic chest resolved an exact saved pickup-only withdrawal; no item was moved or replayed.");
                return true;
            }
            ServerCharacterOperations.AfterDurable(() =>
            {
                WriteEvidence(donePath, done, true);
                _failed = false;
                PrivateRunicSession.ClearFailure(player);
                Debug.Log("Personal runic chest resolved an exact saved pickup-only withdrawal; no item was moved or replayed.");
            });
            return true;
        }
        catch (Exception error)
        {
            Notice(new InvalidDataException(
                "The saved rune withdrawal still needs recovery. Its items and original evidence were retained. " +
                error.GetBaseException().Message));
            return false;
        }
    }
    /// <summary>
    /// Same fields as the done record from WriteDone, plus the resolution tag, giving the 8
    /// properties that CompletedResultKind expects for failed results.
    /// </summary>
    private static JObject ResolvedPickupProof(
        long owner, JObject result, string digest)
    {
        return new JObject
        {
            ["schema"] = 1,
            ["character"] = owner,
            ["stash"] = result["stash"],
            ["revision"] = result["revision"],
            ["kind"] = "failed",
            ["started"] = result["started"],
            ["result"] = digest,
            ["resolution"] = "native-pickup-withdrawal-v1"
        };
    }
    /// <summary>
    /// Changed and no-change completions need exactly 7 properties. A failed result counts as
    /// complete only for a withdraw intent with the 8-property pickup resolution record.
    /// </summary>
    private static bool CompletedResultKind(
        string kind, JObject proof, JObject intent)
    {
        if (kind == "changed" || kind == "no-change") return proof.Count == 7;
        return kind == "failed" && proof.Count == 8 &&
            (string)intent["kind"] == "withdraw" &&
            (string)proof["resolution"] == "native-pickup-withdrawal-v1";
    }
    /// <summary>
    /// SaveItem forces a stack of 1, so the stack is prefixed to tell apart items that differ only
    /// in amount.
    /// </summary>
    private static string RecoveryItemToken(ItemDrop.ItemData item)
    {
        return item.m_stack.ToString(System.Globalization.CultureInfo.InvariantCulture) +
            "|" + SaveItem(item);
    }
    /// <summary>
    /// Parses a saved bag: the int 110, a ushort count of at most 4096, then the items. Each item
    /// must have a known prefab, a stack of at least 1, finite durability and a unique grid
    /// position. The items are re-saved, and the result must equal the input exactly with every
    /// byte consumed, so nothing in the bag goes unchecked.
    /// </summary>
    private static List<ItemDrop.ItemData> ReadRecoveryBag(string raw)
    {
        byte[] bytes = Convert.FromBase64String(raw);
        if (bytes.Length > 1048576)
            throw new InvalidDataException("Saved rune recovery bag exceeds its supported bound.");
        ZPackage input = new(bytes);
        ZPackage output = new();
        if (input.ReadInt() != 110)
            throw new InvalidDataException("Saved rune recovery bag format is unsupported.");
        int count = input.ReadUShort();
        if (count > 4096) throw new InvalidDataException("Saved rune recovery bag item count is unsupported.");
        output.Write(110);
        output.Write((ushort)count);
        List<ItemDrop.ItemData> items = new(count);
        HashSet<Vector2i> used = new();
        for (int index = 0; index < count; index++)
        {
            (int loadedHash, ItemDrop.ItemData loadedItem) =
                ItemDrop.ItemData.Load(input, (Version.Item)110);
            GameObject prefab = ObjectDB.instance.GetItemPrefab(loadedHash);
            ItemDrop drop = prefab == null ? null : prefab.GetComponent<ItemDrop>();
            if (drop == null || loadedHash == 0)
                throw new InvalidDataException("Saved rune recovery bag item is unavailable.");
            ItemDrop.ItemData item = loadedItem;
            item.m_dropPrefab = prefab;
            // Shared data is taken from the prefab, so the items have stack limits and names when
            // the proof compares them.
            item.m_shared = drop.m_itemData.m_shared;
            if (item.m_stack < 1 || !float.IsFinite(item.m_durability) || !used.Add(item.m_gridPos))
                throw new InvalidDataException("Saved rune recovery bag item is invalid.");
            item.Save(output);
            items.Add(item);
        }
        if (input.GetPos() != input.Size() || output.GetBase64() != raw)
            throw new InvalidDataException("Saved rune recovery bag did not round-trip exactly.");
        return items;
    }

    /// <summary>
    /// Returns an empty string when a purchase of this quantity may proceed, otherwise a message.
    /// It requires the ready open projection, a replaceable backup, a currency prefab and a
    /// quantity from 1 to 10000. It then adds a trial batch with a zero-filled payload of
    /// PurchasePayloadBytes and checks the 2095104-byte limit. Exceptions come back as their
    /// message.
    /// </summary>
    internal static string PurchaseUnavailable(Player player, string prefab, int quantity)
    {
        try
        {
            Container current = _container;
            if (PrivateRunicSession.PresentationBlocked(true))
            {
                return L.Text("Finish the other private workshop operation first.");
            }
            if (player != _owner || current == null || !IsPrivate(current) || Busy || _failed ||
                _state == null || _inventory == null || NativeBusy(current))
            {
                return L.Text("Open your ready personal runic chest first.");
            }
            RequireReplaceablePendingBackup(player.GetPlayerID(), _state);
            if (!RuneChestShopCatalogue.IsCurrency(prefab) || quantity < 1 || quantity > 10000)
            {
                return L.Text("This item or quantity cannot be stored as runes.");
            }
            if (prefab == RecreationSlot) RecreationRune.RequireReady();
            var item = PovAdapter.Item(prefab == RecreationSlot ? "PT_GreatRuneOfFate" : prefab)
                ?.GetComponent<ItemDrop>()?.m_itemData;
            if (item?.m_shared == null || item.m_shared.m_questItem || item.m_shared.m_maxStackSize < 1)
            {
                return L.Text("The native material is unavailable.");
            }
            PrivateRunicChestState next = _state.Copy();
            next.target = SaveInventory(_inventory);
            next.batches.Add(new PrivateRunicChestState.Batch
            {
                id = prefab,
                item = Convert.ToBase64String(new byte[PurchasePayloadBytes]),
                count = quantity
            });
            return Encoding.UTF8.GetByteCount(next.Write()) > 2095104
                ? L.Text(
                    "Personal runic chest storage is full; withdraw stored materials before buying more.")
                : "";
        }
        catch (Exception error)
        {
            return error.GetBaseException().Message;
        }
    }

    /// <summary>
    /// Loads the projection for a resumed purchase without showing the GUI. It returns false when
    /// this exact projection is already open and private, and throws for any other open context. It
    /// applies the same checks as LoadProjection, except that _accessAt is not reset, so the next
    /// Tick checks access at once.
    /// </summary>
    internal static bool PurchaseProjection(Player player, Container container)
    {
        if (PrivateBeyondAnvil.Active != null &&
            (!ReferenceEquals(PrivateBeyondAnvil.Active, container) ||
             !PrivateRunicSession.Paired(container, player)))
        {
            throw new InvalidOperationException(
                "Close the private workshop while the saved rune purchase finishes, then reopen Runes.");
        }
        if (_container != null)
        {
            if (!ReferenceEquals(_container, container) || !ReferenceEquals(_owner, player) ||
                !IsPrivate(container) || !Access())
            {
                throw new InvalidOperationException(
                    "Close the other personal runic chest context before resuming this purchase.");
            }
            return false;
        }
        if (Busy || player != Player.m_localPlayer || !IsStation(container) || player.IsDead() ||
            player.IsTeleporting() || player.InCutscene() ||
            Vector3.Distance(player.transform.position, container.transform.position) >= 8f ||
            !PrivateArea.CheckAccess(container.transform.position, 0, false) ||
            !NativeAccess(container, player.GetPlayerID()) || Blocked(player))
        {
            throw new InvalidOperationException(
                "Return to the ready personal runic chest before resuming this purchase.");
        }
        ZDO actor = container.GetComponent<ZNetView>().GetZDO();
        string context = Pov6IslandTransactions.LocalContext?.Invoke(actor) ?? "";
        if (context.Length == 0)
        {
            throw new InvalidOperationException("The current personal runic chest visit is not ready.");
        }

        string native = player.m_customData.TryGetValue(Key, out string stored) ? stored : "";
        PrivateRunicChestState state = player.m_customData.ContainsKey(Key)
            ? PrivateRunicChestState.Read(native, player.GetPlayerID())
            : PrivateRunicChestState.New(player.GetPlayerID());
        Inventory inventory = new(Name, container.m_bkg, 1, 1);
        if (state.target.Length > 0)
        {
            inventory.Load(new ZPackage(Convert.FromBase64String(state.target)));
            if (inventory.NrOfItems() > 1 || SaveInventory(inventory) != state.target)
                throw new InvalidDataException("Stored native property could not be read exactly; its original is retained.");
        }
        foreach (PrivateRunicChestState.Batch batch in state.batches)
        {
            if (RestoreItem(batch.item).m_dropPrefab.name != batch.id)
                throw new InvalidDataException("Stored native rune identity differs.");
        }
        PrivateRunicSession.EnsureRuneStore(container);
        _container = container;
        _actor = actor;
        _owner = player;
        _world = ZNet.instance.GetWorldUID();
        _context = context;
        _native = native;
        _state = state;
        _inventory = inventory;
        _failed = false;
        _opening = true;
        Inventories.Add(inventory, new object());
        return true;
    }

    /// <summary>
    /// Captures the state before a purchase as native string, property JSON, bag and account
    /// string. When nothing was ever stored, everything must be empty and the stash is reported as
    /// "uninitialized", since a new state's stash is not saved yet.
    /// </summary>
    internal static JObject PurchaseBefore(Player player)
    {
        if (_owner != player || _state == null || _inventory == null ||
            _container == null || !IsPrivate(_container) || Busy || _failed)
        {
            throw new InvalidOperationException("The personal runic chest context is unavailable.");
        }
        string native = player.m_customData.TryGetValue(Key, out string ignored) ? ignored : "";
        if (native != _native)
            throw new InvalidDataException("Private property changed before purchase preparation.");

        PrivateRunicChestState state = _state.Copy();
        state.target = SaveInventory(_inventory);
        JObject property = JObject.Parse(state.Write());
        if (native.Length == 0)
        {
            if (player.m_customData.ContainsKey(Key) || state.revision != 0 ||
                state.receipts.Count != 0 || state.batches.Count != 0 ||
                _inventory.NrOfItems() != 0 || state.slots.Length != 0)
            {
                throw new InvalidDataException(
                    "Uninitialized private storage has unexpected property; originals retained.");
            }
            property["stash"] = "uninitialized";
        }
        return new JObject
        {
            ["native"] = native,
            ["property"] = property,
            ["bag"] = SaveBag(player.GetInventory()),
            ["account"] = player.m_customData.TryGetValue("mellarel.beyond.character.v1", out string account)
                ? account
                : ""
        };
    }

    /// <summary>
    /// Delivers purchased runes into the running outer frame. The payload must be within
    /// PurchasePayloadBytes, restore as currency and carry an origin equal to
    /// ItemOrigin.Create("shop", operation, id). The proposal is serialized first, so a Write
    /// failure stops before the real state changes.
    /// </summary>
    internal static void AddPurchased(ActionFrame frame, string payload,
        string operation, int quantity)
    {
        if (!frame.Outer || !ReferenceEquals(frame, _action) || !Busy || _state == null ||
            _container == null || !IsPrivate(_container))
            throw new InvalidOperationException("Direct stock delivery has no exact private action.");
        if (quantity < 1 || quantity > 10000 ||
            Convert.FromBase64String(payload).Length > PurchasePayloadBytes)
            throw new InvalidDataException("The frozen rune purchase exceeds its material bound.");
        ItemDrop.ItemData rune = RestoreItem(payload);
        string id = rune.m_dropPrefab.name;
        if (!Currency(rune) || rune.m_shared.m_questItem || rune.m_customData == null ||
            !rune.m_customData.TryGetValue("mellarel.beyond.origin.v1", out string origin) ||
            origin != ItemOrigin.Create("shop", operation, id))
        {
            throw new InvalidDataException("The frozen native material identity/origin differs; no substitute was delivered.");
        }
        PrivateRunicChestState proposed = _state.Copy();
        AddBatch(proposed, id, payload, quantity);
        proposed.Write();
        WithStoreBusy(_container, () => AddBatch(_state, id, payload, quantity));
    }

    /// <summary>
    /// Finishes the evidence for a purchase action whose result is changed or no-change. If .d
    /// exists it must match and the state must show completion. Otherwise it is written only when
    /// the done receipt is stored and p.json still holds this intent. The failure latch clears only
    /// for the same owner with an unchanged stored string.
    /// </summary>
    internal static bool CompletePurchaseProof(Player player, string action)
    {
        if (!ServerCharacterOperations.LocalAuthority(player) &&
            !ServerCharacterOperations.Ready(player) &&
            !ServerCharacterOperations.LocalCheckpointed(player)) return false;
        if (Busy) return false;
        long owner = player.GetPlayerID();
        JObject intent = Evidence(Artifact(owner, action, ".s"));
        if (IntentId(intent, player.GetPlayerID()) != action) return false;
        JObject result = Evidence(Artifact(player.GetPlayerID(), action, ".r"));
        PrivateRunicChestState state = PrivateRunicChestState.Read(
            player.m_customData.TryGetValue(Key, out string native) ? native : "",
            player.GetPlayerID());
        string resultDigest = Digest(result.ToString(Formatting.None));
        if ((int?)result["schema"] != 1 || (string)result["id"] != action ||
            (long?)result["character"] != player.GetPlayerID() ||
            (string)result["stash"] != state.stash ||
            state.stash != (string)intent["stash"] ||
            (long?)result["revision"] != checked((long)intent["revision"] + 1) ||
            (string)result["started"] != Digest(intent.ToString(Formatting.None)) ||
            ((string)result["kind"] != "changed" &&
             (string)result["kind"] != "no-change")) return false;

        JObject completion = new()
        {
            ["schema"] = 1,
            ["character"] = owner,
            ["stash"] = state.stash,
            ["revision"] = result["revision"],
            ["kind"] = result["kind"],
            ["started"] = result["started"],
            ["result"] = resultDigest
        };
        string donePath = Artifact(owner, action, ".d");
        RequireFamily(donePath);
        bool receiptsAtProof =
            state.revision == (long?)result["revision"] &&
            state.receipts.TryGetValue(action, out string receipt) &&
            receipt == "done:" + resultDigest;
        if (File.Exists(donePath))
        {
            if (!JToken.DeepEquals(Evidence(donePath), completion) ||
                !receiptsAtProof &&
                !state.OlderCompletedProof(owner, state.stash,
                    (long)result["revision"]))
            {
                return false;
            }
        }
        else
        {
            if (!receiptsAtProof ||
                !JToken.DeepEquals(Evidence(Pending(owner)), intent)) return false;
            WriteEvidence(donePath, completion, true);
        }
        if (_owner == player && _native == native) _failed = false;
        return true;
    }

    /// <summary>
    /// True when the stored state holds exactly one receipt and none is pending.
    /// </summary>
    internal static bool PurchaseNativeComplete(Player player)
    {
        if (!player.m_customData.TryGetValue(Key, out string native)) return false;
        PrivateRunicChestState state = PrivateRunicChestState.Read(native, player.GetPlayerID());
        return state.receipts.Count == 1 && !state.PendingReceipt;
    }
    /// <summary>
    /// Wraps other rune code's own prefixes (target selection, right click, take-all, stacking,
    /// deposit click, drop outside), so they run only when the session rules admit a native
    /// callback for the shown station.
    /// </summary>
    [HarmonyPatch]
    private static class NativeInventoryInputAdmission
    {
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            Type recreation = typeof(RecreationRune).GetNestedType("HandledSelection", BindingFlags.NonPublic);
            if (recreation == null || !recreation.IsValueType)
            {
                throw new MissingMemberException("Recreation selection state changed.");
            }
            yield return NativePrefix(typeof(RecreationRune), "SelectTarget", typeof(InventoryGui),
                typeof(InventoryGrid), typeof(ItemDrop.ItemData),
                typeof(Nullable<>).MakeGenericType(recreation).MakeByRefType());
            Type mirror = typeof(MirrorRune).GetNestedType("HandledSelection", BindingFlags.NonPublic) ??
                throw new MissingMemberException("Mirror selection state changed.");
            yield return NativePrefix(typeof(MirrorRune), "SelectTarget", typeof(InventoryGui),
                typeof(InventoryGrid), typeof(ItemDrop.ItemData),
                typeof(Nullable<>).MakeGenericType(mirror).MakeByRefType());
            yield return NativePrefix(typeof(PassiveTree.Identify), "RuneTarget",
                typeof(InventoryGui), typeof(InventoryGrid), typeof(ItemDrop.ItemData));
            yield return NativePrefix(typeof(PassiveTree.Identify), "RuneRightClick",
                typeof(InventoryGrid), typeof(ItemDrop.ItemData));
            yield return NativePrefix(typeof(PassiveTree.UI.RuneChestWindow), "TakeAll", typeof(InventoryGui));
            yield return NativePrefix(typeof(PassiveTree.UI.RuneChestWindow), "PlaceStacks", typeof(InventoryGui));
            yield return NativePrefix(typeof(PassiveTree.UI.RuneChestWindow), "DepositClick", typeof(InventoryGui),
                typeof(InventoryGrid), typeof(ItemDrop.ItemData), typeof(InventoryGrid.Modifier));
            yield return NativePrefix(typeof(PassiveTree.UI.RuneChestWindow), "DropOutside", typeof(InventoryGui));
        }
        /// <summary>
        /// Non-station views always let the native prefix run. Otherwise the rules decide between
        /// running it and skipping it with an allow or deny result; the three selection owners are
        /// flagged so the rules can treat them apart.
        /// </summary>
        [HarmonyPriority(FirstPrivate)] private static bool Prefix(bool __runOriginal, System.Reflection.MethodBase __originalMethod, ref bool __result)
        {
            Container container = Shown;
            if (!IsStation(container)) return true;
            Type owner = __originalMethod.DeclaringType?.DeclaringType;
            bool selection = owner == typeof(PassiveTree.Identify) || owner == typeof(RecreationRune) ||
                             owner == typeof(MirrorRune);
            PrivateRunicSessionRules.CallbackAdmission admission = PrivateRunicSessionRules.NativeCallback(
                __runOriginal, Handles(container) && NativeActionAdmitted(container),
                PrivateRunicSession.Admitted(container, false), selection);
            if (admission == PrivateRunicSessionRules.CallbackAdmission.RunNative) return true;
            __result = admission == PrivateRunicSessionRules.CallbackAdmission.Allow;
            return false;
        }
    }
    /// <summary>
    /// Replaces the container's Interact for non-anvil stations: hold interactions never open, and
    /// a skipped original reports false.
    /// </summary>
    [HarmonyPatch]
    private static class Interaction
    {
        private static System.Reflection.MethodBase TargetMethod() => Instance(typeof(Container), "Interact", typeof(bool), typeof(Humanoid), typeof(bool), typeof(bool));
        [HarmonyPriority(FirstPrivate)] private static bool Prefix(Container __instance, Humanoid character, bool hold, bool __runOriginal, ref bool __result)
        {
            if (!IsStation(__instance) || PrivateBeyondAnvil.IsStation(__instance)) return true;
            __result = __runOriginal && !hold && character is Player player && Open(__instance, player);
            return false;
        }
    }
    /// <summary>
    /// The hover patches change only the text shown for non-anvil stations; every other container
    /// keeps its native text.
    /// </summary>
    [HarmonyPatch]
    private static class Hover
    {
        private static System.Reflection.MethodBase TargetMethod() => Instance(typeof(Container), "GetHoverText", typeof(string));
        private static void Postfix(Container __instance, ref string __result)
        {
            if (IsStation(__instance) && !PrivateBeyondAnvil.IsStation(__instance))
                __result = Localization.instance.Localize("Personal Runic Chest\n[<color=yellow><b>$KEY_Use</b></color>] Open your personal rune stash");
        }
    }
    [HarmonyPatch]
    private static class HoverName
    {
        private static System.Reflection.MethodBase TargetMethod() => Instance(typeof(Container), "GetHoverName", typeof(string));
        private static void Postfix(Container __instance, ref string __result)
        {
            if (IsStation(__instance) && !PrivateBeyondAnvil.IsStation(__instance)) __result = Name;
        }
    }
    /// <summary>
    /// Every GetInventory call on a handled non-anvil station returns the projection or the empty
    /// Sealed inventory, never the container's own inventory.
    /// </summary>
    [HarmonyPatch]
    private static class InventoryProjection
    {
        private static System.Reflection.MethodBase TargetMethod() => Instance(typeof(Container), "GetInventory", typeof(Inventory));
        [HarmonyPriority(FirstPrivate)] private static bool Prefix(Container __instance, ref Inventory __result)
        {
            if (PrivateBeyondAnvil.IsStation(__instance) || !Handles(__instance)) return true;
            __result = Projected(__instance);
            return false;
        }
    }
    /// <summary>
    /// Ownership of a handled station means private access, so the GUI allows interaction only for
    /// the projecting player.
    /// </summary>
    [HarmonyPatch]
    private static class LocalOwnership
    {
        private static System.Reflection.MethodBase TargetMethod() => Instance(typeof(Container), "IsOwner", typeof(bool));
        [HarmonyPriority(FirstPrivate)] private static bool Prefix(Container __instance, ref bool __result)
        {
            if (PrivateBeyondAnvil.IsStation(__instance) || !Handles(__instance)) return true;
            __result = IsPrivate(__instance);
            return false;
        }
    }
    /// <summary>
    /// Skips native save, in-use and open, stack and take-all RPCs on every station, so the shared
    /// container inventory and its network state are never read or written.
    /// </summary>
    [HarmonyPatch]
    private static class NoSharedSave
    {
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            yield return Instance(typeof(Container), "Save", typeof(void));
            yield return Instance(typeof(Container), "SetInUse", typeof(void), typeof(bool));
            foreach (string rpc in new[] { "RPC_RequestOpen", "RPC_RequestStack", "RPC_RequestTakeAll" })
                yield return Instance(typeof(Container), rpc, typeof(void), typeof(long), typeof(long));
            foreach (string rpc in new[] { "RPC_OpenResponse", "RPC_StackResponse", "RPC_TakeAllResponse" })
                yield return Instance(typeof(Container), rpc, typeof(void), typeof(long), typeof(bool));
        }
        [HarmonyPriority(FirstPrivate)] private static bool Prefix(Container __instance) => !IsStation(__instance);
    }
    /// <summary>
    /// Prepare skips this patch when the optional StorageGuard type is absent; when present,
    /// stations never get the shared storage fallback.
    /// </summary>
    [HarmonyPatch]
    private static class NoSharedStorageFallback
    {
        private static Type Guard => typeof(PassiveTree.RuneChest).Assembly.GetType("PassiveTree.StorageGuard", false);
        private static bool Prepare() => Guard != null;
        private static System.Reflection.MethodBase TargetMethod() => Pov6Compatibility.StaticMethod(Guard, "Ensure", typeof(bool), new[] { typeof(Container) });
        [HarmonyPriority(FirstPrivate)] private static bool Prefix(Container __0, ref bool __result)
        {
            if (!IsStation(__0)) return true;
            __result = false;
            return false;
        }
    }
    [HarmonyPatch]
    private static class NoSharedLoad
    {
        private static System.Reflection.MethodBase TargetMethod() => Instance(typeof(Container), "Load", typeof(bool));
        [HarmonyPriority(FirstPrivate)] private static bool Prefix(Container __instance, ref bool __result)
        {
            if (!IsStation(__instance)) return true;
            __result = false;
            return false;
        }
    }
    /// <summary>
    /// The native Open query maps to IsOpen, which excludes the opening phase; Writable and Granted
    /// map to IsPrivate.
    /// </summary>
    [HarmonyPatch]
    private static class PrivateAccess
    {
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        { foreach (string name in new[] { "Writable", "Open", "Granted" }) yield return Pov6Compatibility.StaticMethod(typeof(PassiveTree.RuneChest), name, typeof(bool), new[] { typeof(Container) }); }
        [HarmonyPriority(FirstPrivate)] private static bool Prefix(Container c, System.Reflection.MethodBase __originalMethod, ref bool __result)
        {
            if (!IsStation(c)) return true;
            __result = __originalMethod.Name == "Open" ? IsOpen(c) : IsPrivate(c);
            return false;
        }
    }
    /// <summary>
    /// A failed book read latches failure and returns an empty book instead of letting native code
    /// read shared stock.
    /// </summary>
    [HarmonyPatch]
    private static class PrivateBook
    {
        private static System.Reflection.MethodBase TargetMethod() => Instance(typeof(PassiveTree.RuneChest.Store), "Read", typeof(Dictionary<string, PassiveTree.RuneChest.Balance>));
        [HarmonyPriority(FirstPrivate)] private static bool Prefix(PassiveTree.RuneChest.Store __instance, ref Dictionary<string, PassiveTree.RuneChest.Balance> __result)
        {
            Container container = __instance.GetComponent<Container>();
            if (!IsStation(container)) return true;
            try { __result = ReadBook(container); }
            catch (Exception error)
            {
                _failed = true;
                Notice(error);
                __result = new(StringComparer.Ordinal);
            }
            return false;
        }
    }
    /// <summary>
    /// The native store reports damaged whenever the station is not private or the failure latch is
    /// set, which stops native actions on it.
    /// </summary>
    [HarmonyPatch]
    private static class PrivateBookValidity
    {
        private static System.Reflection.MethodBase TargetMethod() => Instance(typeof(PassiveTree.RuneChest.Store), "get_Damaged", typeof(bool));
        [HarmonyPriority(FirstPrivate)] private static bool Prefix(PassiveTree.RuneChest.Store __instance, ref bool __result)
        {
            Container container = __instance.GetComponent<Container>();
            if (!IsStation(container)) return true;
            __result = !IsPrivate(container) || _failed;
            return false;
        }
    }

    /// <summary>
    /// Adds the synthetic cells to the window layout: a new row with the Recreation cell, then the
    /// Mirroring cell appended to the row holding Recreation. For example [[a,b]] becomes
    /// [[a,b],[rec]] and then [[a,b],[rec,mirror]].
    /// </summary>
    [HarmonyPatch]
    private static class RecreationCell
    {
        private static System.Reflection.MethodBase TargetMethod() => Pov6Compatibility.StaticMethod(typeof(PassiveTree.UI.RuneChestWindow), "get_SlotRows", typeof(string[][]), Type.EmptyTypes);
        private static void Postfix(ref string[][] __result)
        {
            if (Handles(Shown) && !__result.SelectMany(row => row).Contains(RecreationSlot))
            {
                __result = __result.Concat(new[] { new[] { RecreationSlot } }).ToArray();
            }
            if (Handles(Shown) && !__result.SelectMany(row => row).Contains(MirroringSlot))
            {
                __result = __result.Select(row => row.Contains(RecreationSlot) ?
                    row.Concat(new[] { MirroringSlot }).ToArray() : row).ToArray();
            }
        }
    }
    /// <summary>
    /// Marked cells show their stored sample when stock exists, or a freshly created rune
    /// otherwise; a creation failure shows nothing.
    /// </summary>
    [HarmonyPatch]
    private static class RecreationSample
    {
        private static System.Reflection.MethodBase TargetMethod() => Pov6Compatibility.StaticMethod(typeof(PassiveTree.RuneChest), "Sample", typeof(ItemDrop.ItemData), new[] { typeof(Container), typeof(string) });
        [HarmonyPriority(FirstPrivate)] private static bool Prefix(Container c, string id, ref ItemDrop.ItemData __result)
        {
            if (!IsStation(c) || !MarkedSlot(id)) return true;
            if (ReadBook(c).TryGetValue(id, out PassiveTree.RuneChest.Balance stored)) { __result = stored.Sample; return false; }
            try { __result = id == MirroringSlot ? MirrorRune.Create() : RecreationRune.Create(); }
            catch { __result = null; }
            return false;
        }
    }
    /// <summary>
    /// A left click with a supported marked rune dragged onto its own synthetic cell deposits the
    /// dragged amount and clears the drag. Other drags onto marked cells are swallowed, and clicks
    /// with nothing dragged go to native code.
    /// </summary>
    [HarmonyPatch]
    private static class RecreationDrop
    {
        private static System.Reflection.MethodBase TargetMethod() => Pov6Compatibility.StaticMethod(typeof(PassiveTree.UI.RuneChestWindow), "Click", typeof(void), new[] { typeof(PassiveTree.UI.RuneChestWindow.Cell), typeof(UnityEngine.EventSystems.PointerEventData.InputButton) });
        [HarmonyPriority(FirstPrivate)] private static bool Prefix(PassiveTree.UI.RuneChestWindow.Cell cell, UnityEngine.EventSystems.PointerEventData.InputButton button, bool __runOriginal)
        {
            Container container = Shown;
            InventoryGui gui = InventoryGui.instance;
            if (IsStation(container) && !__runOriginal) return false;
            if (!IsStation(container) || button != UnityEngine.EventSystems.PointerEventData.InputButton.Left ||
                !MarkedSlot(CellId.GetValue(cell) as string) || gui == null) return true;
            ItemDrop.ItemData dragged = DragItem.GetValue(gui) as ItemDrop.ItemData;
            Inventory drag = DragInventory.GetValue(gui) as Inventory;
            if (dragged == null) return true;
            if (!SupportedMarkedRune(dragged) ||
                Slot(dragged) != CellId.GetValue(cell) as string || drag == null || container == null) return false;
            try
            {
                if (Deposit(container, drag, dragged, (int)DragAmount.GetValue(gui)))
                    ClearDrag.Invoke(gui, new object[] { null, null, 1 });
            }
            catch (Exception error) { Notice(error); }
            return false;
        }
    }
    /// <summary>
    /// Marked-rune arming on stations: Recreation arms through TryArmRecreation. Mirroring, and
    /// stored runes with extra data or unsupported custom data, must be withdrawn first. Ordinary
    /// runes arm natively.
    /// </summary>
    [HarmonyPatch]
    private static class MarkedRuneArming
    {
        private static System.Reflection.MethodBase TargetMethod() =>
            Pov6Compatibility.StaticMethod(typeof(PassiveTree.Identify),
                "ArmFromChest", typeof(bool), new[] { typeof(Container), typeof(string) });
        [HarmonyPriority(FirstPrivate)] private static bool Prefix(
            Container chest, string id, bool __runOriginal, ref bool __result)
        {
            if (!IsStation(chest)) return true;
            if (!__runOriginal)
            {
                __result = false;
                return false;
            }
            PrivateRunicChestState.Batch stored = IsPrivate(chest)
                ? BatchFor(id) : null;
            if (id == RecreationSlot)
            {
                __result = TryArmRecreation(chest);
                return false;
            }
            if (MarkedSlot(id) ||
                stored != null && (stored.extra?.Count > 0 ||
                !SupportedApplication(RestoreItem(stored.item))))
            {
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                    L.Text("Withdraw this rune to use it."));
                __result = false;
                return false;
            }
            return true;
        }
    }
    /// <summary>
    /// The native book Save, Commit, Spend and Refund paths are skipped on stations, so the shared
    /// store never changes; private stock moves only through the batch list.
    /// </summary>
    [HarmonyPatch]
    private static class NoNativeBookSave
    {
        private static System.Reflection.MethodBase TargetMethod() => Instance(typeof(PassiveTree.RuneChest.Store), "Save", typeof(void));
        [HarmonyPriority(FirstPrivate)] private static bool Prefix(PassiveTree.RuneChest.Store __instance) => !IsStation(__instance.GetComponent<Container>());
    }
    [HarmonyPatch]
    private static class NoNativeBookCommit
    {
        private static System.Reflection.MethodBase TargetMethod() => Instance(typeof(PassiveTree.RuneChest.Store), "Commit", typeof(bool), typeof(Dictionary<string, PassiveTree.RuneChest.Balance>), typeof(string), typeof(bool));
        [HarmonyPriority(FirstPrivate)] private static bool Prefix(PassiveTree.RuneChest.Store __instance, ref bool __result)
        {
            if (!IsStation(__instance.GetComponent<Container>())) return true;
            __result = false;
            return false;
        }
    }
    [HarmonyPatch]
    private static class NoNativeSpend
    {
        private static System.Reflection.MethodBase TargetMethod() => Pov6Compatibility.StaticMethod(typeof(PassiveTree.RuneChest), "Spend", typeof(bool), new[] { typeof(Container), typeof(string), typeof(int) });
        [HarmonyPriority(FirstPrivate)] private static bool Prefix(Container c, ref bool __result)
        {
            if (!IsStation(c)) return true;
            __result = false;
            return false;
        }
    }
    [HarmonyPatch]
    private static class NoNativeRefund
    {
        private static System.Reflection.MethodBase TargetMethod() => Pov6Compatibility.StaticMethod(typeof(PassiveTree.RuneChest), "Refund", typeof(void), new[] { typeof(Container), typeof(string), typeof(int) });
        [HarmonyPriority(FirstPrivate)] private static bool Prefix(Container c) => !IsStation(c);
    }
    /// <summary>
    /// The deposit, withdraw, craft, self-use and stack wrappers below send native chest calls on
    /// stations to the private methods and turn their exceptions into a notice with a neutral
    /// result.
    /// </summary>
    [HarmonyPatch]
    private static class PrivateDeposit
    {
        private static System.Reflection.MethodBase TargetMethod() => Pov6Compatibility.StaticMethod(typeof(PassiveTree.RuneChest), "Deposit", typeof(bool), new[] { typeof(Container), typeof(Inventory), typeof(ItemDrop.ItemData), typeof(int), typeof(bool) });
        [HarmonyPriority(FirstPrivate)] private static bool Prefix(Container c, Inventory from, ItemDrop.ItemData item, int amount, bool __runOriginal, ref bool __result)
        {
            if (!IsStation(c)) return true;
            if (!__runOriginal)
            {
                __result = false;
                return false;
            }
            try { __result = Deposit(c, from, item, amount); }
            catch (Exception error) { Notice(error); __result = false; }
            return false;
        }
    }
    [HarmonyPatch]
    private static class PrivateWithdraw
    {
        private static System.Reflection.MethodBase TargetMethod() => Pov6Compatibility.StaticMethod(typeof(PassiveTree.RuneChest), "Withdraw", typeof(int), new[] { typeof(Container), typeof(string), typeof(Inventory) });
        [HarmonyPriority(FirstPrivate)] private static bool Prefix(Container c, string id, Inventory to, bool __runOriginal, ref int __result)
        {
            if (!IsStation(c)) return true;
            if (!__runOriginal)
            {
                __result = 0;
                return false;
            }
            try { __result = Withdraw(c, id, to); }
            catch (Exception error) { Notice(error); __result = 0; }
            return false;
        }
    }
    [HarmonyPatch]
    private static class PrivateRune
    {
        private static System.Reflection.MethodBase TargetMethod() => Pov6Compatibility.StaticMethod(typeof(PassiveTree.RuneChest), "Craft", typeof(bool), new[] { typeof(Container), typeof(Inventory), typeof(string), typeof(ItemDrop.ItemData), typeof(string).MakeByRefType(), typeof(string).MakeByRefType() });
        [HarmonyPriority(FirstPrivate)] private static bool Prefix(Container c, Inventory holder, string id, ItemDrop.ItemData item, bool __runOriginal, ref string why, ref string done, ref bool __result)
        {
            if (!IsStation(c)) return true;
            why = "The personal runic chest is unavailable.";
            done = "";
            if (!__runOriginal)
            {
                __result = false;
                return false;
            }
            try { __result = Craft(c, holder, id, item, out why, out done); }
            catch (Exception error) { Notice(error); why = error.GetBaseException().Message; __result = false; }
            return false;
        }
    }
    [HarmonyPatch]
    private static class PrivateSelfRune
    {
        private static System.Reflection.MethodBase TargetMethod() => Pov6Compatibility.StaticMethod(typeof(PassiveTree.RuneChest), "UseSelf", typeof(bool), new[] { typeof(Container), typeof(string) });
        [HarmonyPriority(FirstPrivate)] private static bool Prefix(Container c, string id, bool __runOriginal, ref bool __result)
        {
            // Self-use reports handled even when skipped or failed, so the native caller does not
            // fall back to its own self-use path.
            if (!IsStation(c)) return true;
            if (!__runOriginal)
            {
                __result = true;
                return false;
            }
            try { __result = UseSelf(c, id); }
            catch (Exception error) { Notice(error); __result = true; }
            return false;
        }
    }
    [HarmonyPatch]
    private static class PrivateStack
    {
        private static System.Reflection.MethodBase TargetMethod() => Pov6Compatibility.StaticMethod(typeof(PassiveTree.RuneChest), "StackFrom", typeof(int), new[] { typeof(Container), typeof(IEnumerable<ItemDrop.ItemData>), typeof(bool) });
        [HarmonyPriority(FirstPrivate)] private static bool Prefix(Container c, IEnumerable<ItemDrop.ItemData> items, bool __runOriginal, ref int __result)
        {
            if (!IsStation(c)) return true;
            // Stacking runs only inside an open action frame, such as the one started for
            // OnStackAll, so each deposit nests under that frame.
            if (!__runOriginal || !Busy)
            {
                __result = 0;
                return false;
            }
            try { __result = StackFrom(c, items); }
            catch (Exception error) { Notice(error); __result = 0; }
            return false;
        }
    }
    /// <summary>
    /// Stations never run native recovery or supply the shared crafting chest.
    /// </summary>
    [HarmonyPatch]
    private static class NoSharedRecovery
    {
        private static System.Reflection.MethodBase TargetMethod() => Pov6Compatibility.StaticMethod(typeof(PassiveTree.RuneChest), "Recover", typeof(bool), new[] { typeof(Container) });
        [HarmonyPriority(FirstPrivate)] private static bool Prefix(Container c, ref bool __result)
        {
            if (!IsStation(c)) return true;
            __result = false;
            return false;
        }
    }
    [HarmonyPatch]
    private static class NoSharedCraftingSupply
    {
        private static System.Reflection.MethodBase TargetMethod() => Pov6Compatibility.StaticMethod(typeof(PassiveTree.RunicCraft.Anvil), "CanWriteChest", typeof(bool), new[] { typeof(Container), typeof(Player) });
        [HarmonyPriority(FirstPrivate)] private static bool Prefix(Container c, ref bool __result)
        {
            if (!IsStation(c)) return true;
            __result = false;
            return false;
        }
    }
    /// <summary>
    /// Intercepts inventory clicks while a handled station is shown. The order is: admission and
    /// SelectionAllowed, the session's selection-only handling, server deferral, marked-rune
    /// deposits, and finally an action frame around the native click. The finalizer closes the
    /// frame even when the click throws.
    /// </summary>
    [HarmonyPatch]
    private static class Selection
    {
        private static System.Reflection.MethodBase TargetMethod() => Instance(typeof(InventoryGui), "OnSelectedItem", typeof(void), typeof(InventoryGrid), typeof(ItemDrop.ItemData), typeof(Vector2i), typeof(InventoryGrid.Modifier));
        [HarmonyPriority(FirstPrivate)] private static bool Prefix(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item, Vector2i __2, InventoryGrid.Modifier mod, bool __runOriginal, System.Reflection.MethodBase __originalMethod, out ActionFrame __state)
        {
            __state = null;
            Container container = Shown;
            if (!container || !Handles(container)) return true;
            if (!__runOriginal || !IsPrivate(container) || !SelectionAllowed(__instance, grid, item, mod)) return false;
            if (PrivateRunicSession.HandleSelectionOnly(container, true, __instance, grid, item, mod)) return false;
            if (ServerCharacterOperations.Required && PrivateRunicSession.DeferNativeServerAction(container, true, __instance, __originalMethod, new object[] { grid, item, __2, mod })) return false;
            ItemDrop.ItemData dragged = DragItem.GetValue(__instance) as ItemDrop.ItemData;
            Inventory drag = DragInventory.GetValue(__instance) as Inventory;
            // Shift-clicking a supported marked rune in the bag deposits the whole stack, and
            // dropping a dragged one onto the projection grid deposits the dragged amount; both
            // apply only while no native rune is armed.
            bool arming = !PassiveTree.Identify.Armed && dragged == null && ReferenceEquals(grid.GetInventory(), _owner.GetInventory()) &&
                          mod == InventoryGrid.Modifier.Move && SupportedMarkedRune(item);
            bool deposit = !PassiveTree.Identify.Armed && ReferenceEquals(grid.GetInventory(), _inventory) && SupportedMarkedRune(dragged);
            if (arming || deposit)
            {
                try
                {
                    Inventory source = arming ? _owner.GetInventory() : drag;
                    ItemDrop.ItemData outgoing = arming ? item : dragged;
                    int amount = arming ? outgoing.m_stack : (int)DragAmount.GetValue(__instance);
                    if (source != null && Deposit(container, source, outgoing, amount) && deposit)
                        ClearDrag.Invoke(__instance, new object[] { null, null, 1 });
                }
                catch (Exception error) { Notice(error); }
                return false;
            }
            // A null frame skips the native click, so nothing changes outside an action.
            __state = Begin(container, "inventory-selection");
            return __state != null;
        }
        /// <summary>
        /// Returning the exception keeps Harmony's rethrow; End still records it as a native
        /// failure.
        /// </summary>
        private static Exception Finalizer(Exception __exception, ActionFrame __state)
        {
            End(__state, __exception);
            return __exception;
        }
    }
    /// <summary>
    /// Exactly one of these two patch classes applies, depending on whether server character
    /// operations are present; the server version can defer the click with its arguments.
    /// </summary>
    [HarmonyPatch]
    private static class InventoryActions
    {
        [HarmonyPrepare] private static bool Prepare() => !ServerCharacterOperations.Present;
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            yield return Instance(typeof(InventoryGui), "OnTakeAll", typeof(void));
            yield return Instance(typeof(InventoryGui), "OnStackAll", typeof(void));
            yield return Instance(typeof(InventoryGui), "OnRightClickItem", typeof(void), typeof(InventoryGrid), typeof(ItemDrop.ItemData), typeof(Vector2i));
        }
        [HarmonyPriority(FirstPrivate)] private static bool Prefix(bool __runOriginal, System.Reflection.MethodBase __originalMethod, out ActionFrame __state)
        {
            __state = null;
            Container container = Shown;
            if (!container || !Handles(container)) return true;
            if (!__runOriginal || !IsPrivate(container)) return false;
            __state = Begin(container, __originalMethod.Name is "OnTakeAll" or "OnStackAll"
                ? "inventory-transfer" : "inventory-action");
            return __state != null;
        }
        private static Exception Finalizer(Exception __exception, ActionFrame __state)
        {
            End(__state, __exception);
            return __exception;
        }
    }
    [HarmonyPatch]
    private static class ServerInventoryActions
    {
        [HarmonyPrepare]
        private static bool Prepare() => ServerCharacterOperations.Present;

        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            yield return Instance(typeof(InventoryGui), "OnTakeAll", typeof(void));
            yield return Instance(typeof(InventoryGui), "OnStackAll", typeof(void));
            yield return Instance(typeof(InventoryGui), "OnRightClickItem", typeof(void),
                typeof(InventoryGrid), typeof(ItemDrop.ItemData), typeof(Vector2i));
        }

        [HarmonyPriority(FirstPrivate)] private static bool Prefix(
            InventoryGui __instance, bool __runOriginal,
            System.Reflection.MethodBase __originalMethod, object[] __args,
            out ActionFrame __state)
        {
            __state = null;
            Container container = Shown;
            if (!container || !Handles(container)) return true;
            if (!__runOriginal || !IsPrivate(container) ||
                PrivateRunicSession.DeferNativeServerAction(
                    container, true, __instance, __originalMethod, __args))
                return false;
            __state = Begin(container, __originalMethod.Name is
                "OnTakeAll" or "OnStackAll" ? "inventory-transfer" : "inventory-action");
            return __state != null;
        }
        private static Exception Finalizer(
            Exception __exception, ActionFrame __state)
        {
            End(__state, __exception);
            return __exception;
        }
    }
    /// <summary>
    /// Items inside a projected inventory cannot be used directly.
    /// </summary>
    [HarmonyPatch]
    private static class NoStoredUse
    {
        private static System.Reflection.MethodBase TargetMethod() => Instance(typeof(Humanoid), "UseItem", typeof(void), typeof(Inventory), typeof(ItemDrop.ItemData), typeof(bool));
        [HarmonyPriority(FirstPrivate)] private static bool Prefix(Inventory inventory)
        {
            if (!OwnsInventory(inventory)) return true;
            DenyUse();
            return false;
        }
    }
    /// <summary>
    /// Blocks dropping items from a projected inventory, and blocks every drop by the local player
    /// while a private projection is open.
    /// </summary>
    [HarmonyPatch]
    private static class NoWorldDrop
    {
        private static System.Reflection.MethodBase TargetMethod() => Instance(typeof(Humanoid), "DropItem", typeof(bool), typeof(Inventory), typeof(ItemDrop.ItemData), typeof(int));
        [HarmonyPriority(FirstPrivate)] private static bool Prefix(Humanoid __instance, Inventory inventory, ref bool __result)
        {
            if (!OwnsInventory(inventory) && (__instance != Player.m_localPlayer ||
                                              _container == null || !IsPrivate(_container))) return true;
            DenyUse();
            __result = false;
            return false;
        }
    }
    /// <summary>
    /// On a layout switch, builtSpace is set to -1 so the window rebuilds with or without the
    /// synthetic cells. The postfix ticks the projection, then shows the private controls only when
    /// it is open and the session refreshed its controls.
    /// </summary>
    [HarmonyPatch]
    private static class RefreshView
    {
        private static System.Reflection.MethodBase TargetMethod() => Pov6Compatibility.StaticMethod(typeof(PassiveTree.UI.RuneChestWindow), "Refresh", typeof(void), new[] { typeof(InventoryGui) });
        [HarmonyPriority(FirstPrivate)] private static void Prefix()
        {
            if (PrivateBeyondAnvil.IsStation(Shown) && !Handles(Shown)) return;
            bool aliasLayout = Handles(Shown);
            if (aliasLayout != _aliasLayout)
            {
                _aliasLayout = aliasLayout;
                WindowBuiltSpace.SetValue(null, -1f);
            }
        }
        private static void Postfix()
        {
            if (PrivateBeyondAnvil.IsStation(Shown) && !Handles(Shown)) return;
            Tick();
            if (_container && IsOpen(_container))
            {
                if (PrivateRunicSession.RefreshChrome(_container, true) && _container)
                    ViewRefresh?.Invoke(_container);
                else ViewHide?.Invoke();
            }
            else ViewHide?.Invoke();
        }
    }

    /// <summary>
    /// Harmony priority for the private prefixes; a higher priority runs earlier, so they run
    /// before ordinary prefixes on the same methods.
    /// </summary>
    private const int FirstPrivate = 1100;
    /// <summary>
    /// Whether the window was last built with the private slot layout.
    /// </summary>
    private static bool _aliasLayout;
    [HarmonyPatch]
    private static class RestoreView
    {
        private static System.Reflection.MethodBase TargetMethod() => Pov6Compatibility.StaticMethod(typeof(PassiveTree.UI.RuneChestWindow), "Restore", typeof(void), Type.EmptyTypes);
        private static void Postfix() => ViewHide?.Invoke();
    }
    /// <summary>
    /// When the GUI hides or closes its container and another container (or none) is now shown, the
    /// projection closes, unless an action is open.
    /// </summary>
    [HarmonyPatch]
    private static class CloseView
    {
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods() { yield return Instance(typeof(InventoryGui), "Hide", typeof(void)); yield return Instance(typeof(InventoryGui), "CloseContainer", typeof(void)); }
        private static void Postfix()
        {
            if (!Busy && _container && !ReferenceEquals(Shown, _container)) Close();
        }
    }
    /// <summary>
    /// State of one action. Outer and Ordinary come from Begin. The durable, promotion,
    /// native-failure, assigned, checkpoint and completion flags record how far End got. Id,
    /// Property, Bag, Native, Started and PriorReceipts are the start snapshot.
    /// </summary>
    internal sealed class ActionFrame
    {
        internal bool Outer, Ordinary;
        internal bool DurableStarted, PromotionFailed;
        internal int SaveThread;
        internal bool NativeFailure;
        internal bool ActualAssigned, CheckpointAttempted;
        internal bool CheckpointSucceeded, CompletionWritten;
        internal PrivateRunicSession.RouteScope Route;
        internal string Id = "", Property = "", Bag = "", Native = "";
        internal string CraftSnapshot = "";
        internal JObject Started = new();
        internal Dictionary<string, string> PriorReceipts = new(StringComparer.Ordinal);
        internal string Error = "";
    }
    /// <summary>
    /// Returned to non-private callers; it is never registered in Inventories, so OwnsInventory
    /// does not treat it as stored property.
    /// </summary>
    private static readonly Inventory Sealed = new(Name, null, 1, 1);
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Inventory, object> Inventories = new();
    private static string _lastWarning = "";
    private static readonly FieldInfo WindowBuiltSpace = AccessTools.DeclaredField(typeof(PassiveTree.UI.RuneChestWindow), "builtSpace");
    private static readonly FieldInfo CellId = AccessTools.DeclaredField(typeof(PassiveTree.UI.RuneChestWindow.Cell), "Id");
    /// <summary>
    /// Resolved during type initialisation through Instance, so a missing exact-position AddItem
    /// overload fails as soon as the class loads.
    /// </summary>
    private static readonly MethodInfo ExactRunePlacement = Instance(typeof(Inventory),
        "AddItem", typeof(bool), typeof(ItemDrop.ItemData), typeof(int), typeof(int),
        typeof(int), typeof(bool));
}
