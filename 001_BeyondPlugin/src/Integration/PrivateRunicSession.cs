/*
 * Coordinates one paired private workshop view, in which a single station container projects both
 * an anvil lane and a rune-chest lane through the native inventory windows. Open fills the shared
 * static session (station, owner, world id, readiness flags) and opens both projections inside
 * RouteScope pushes. Tick runs after each InventoryGui.Update through the PairedLifecycle
 * finalizer and closes the pair through CloseFailedView on a fault or lost pairing. Harmony
 * patches on native window, grid and container methods push RouteScope or DropScope records, so
 * classification and GetInventory lookups resolve to the active lane's projected inventory and
 * cross-lane transfers are refused. Server-backed actions go through DeferServerAction, which
 * snapshots UI and inventory state and replays the callback only while that snapshot still
 * matches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.ExceptionServices;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using PassiveTree;
using PassiveTree.UI;
using PassiveTree.RunicCraft;
using PassiveTree.Loot;
using Beyond.Core;

namespace Beyond.Plugin.Integration {
/// <summary>
/// All state is static, so at most one private workshop session exists at a time; a non-null
/// _station marks an open session.
/// </summary>
internal static class PrivateRunicSession {
    /// <summary>
    /// _station and _owner identify the open pair; _world holds the world id read at Open so
    /// CompatibleProjection rejects the session in another world.
    /// </summary>
    private static Container _station;
    private static Player _owner;
    private static long _world;
    /// <summary>
    /// _switching is set for the whole of Open and _closing for the whole of CloseFailedView; Tick
    /// and the Closed postfix both do nothing while either is set.
    /// </summary>
    private static bool _switching;
    private static bool _closing;
    /// <summary>
    /// _closeRequested latches a pending close and is cleared only by Reset, so once set, this view
    /// can only close.
    /// </summary>
    private static bool _closeRequested;
    /// <summary>
    /// Caches that the native rune store type passed its reflection checks, so EnsureRuneStore
    /// validates it once per process.
    /// </summary>
    private static bool _storeContract;
    /// <summary>
    /// Each lane's flag becomes true only after a successful RefreshChrome for that lane;
    /// InputReady needs both.
    /// </summary>
    private static bool _anvilReady;
    private static bool _runeReady;
    /// <summary>
    /// Time.unscaledTime deadline for the host windows to become ready; Open sets it three seconds
    /// ahead and Reset zeroes it.
    /// </summary>
    private static float _readyUntil;
    /// <summary>
    /// Player id that owns _lastFailure, so a stored failure is replayed only to that player; 0
    /// means no owner.
    /// </summary>
    private static long _failureOwner;
    /// <summary>
    /// Lane currently being routed; each RouteScope sets it and restores the previous value on
    /// Dispose.
    /// </summary>
    private static PrivateRunicSessionRules.Lane _lane;
    /// <summary>
    /// Heads of two singly linked stacks of active scopes, newest first, walked through their
    /// Previous fields.
    /// </summary>
    private static RouteScope _routes;
    private static DropScope _drops;
    /// <summary>
    /// _viewFailure is the reason that closes the current view and is cleared by Reset;
    /// _lastFailure outlives Reset so a later Open can repeat it.
    /// </summary>
    private static string _viewFailure = "";
    private static string _lastFailure = "";
    /// <summary>
    /// Reference equality with the session station; a null container never matches, including when
    /// no session is open.
    /// </summary>
    internal static bool Active(Container container) {
        return container != null && ReferenceEquals(container, _station);
    }
    /// <summary>
    /// Containers other than the session station are never gated. For the station, input waits
    /// until no close is pending, no failure is recorded and both lanes have completed
    /// RefreshChrome.
    /// </summary>
    internal static bool InputReady(Container container) {
        return !Active(container) || (
            !_closeRequested && _viewFailure.Length == 0 && _anvilReady && _runeReady);
    }
    /// <summary>
    /// True when the current routing state sends this container to the rune lane.
    /// </summary>
    internal static bool RuneSelected(Container container) {
        return Routes(container, true);
    }
    /// <summary>
    /// Requires the owner and world checks of CompatibleProjection, plus both private subsystems
    /// reporting this same container as active.
    /// </summary>
    internal static bool Paired(Container container, Player owner) {
        return container != null && owner != null &&
            CompatibleProjection(container, owner) && ReferenceEquals(PrivateBeyondAnvil.Active, container) && ReferenceEquals(PrivateRunicChest.Active, container);
    }
    /// <summary>
    /// Returns the stored failure only to the player whose id recorded it; a null or different
    /// player gets an empty string.
    /// </summary>
    internal static string LastFailure(Player player) {
        if (player == null || player.GetPlayerID() != _failureOwner) return "";
        return _lastFailure;
    }
    /// <summary>
    /// Only the recording player can clear the stored failure; calls for anyone else leave it
    /// untouched.
    /// </summary>
    internal static void ClearFailure(Player player) {
        if (player != null && player.GetPlayerID() == _failureOwner) {
            _failureOwner = 0;
            _lastFailure = "";
        }
    }
    /// <summary>
    /// Records a failure for the session owner and latches a close; blank reasons, other containers
    /// and other players are ignored. The close itself happens later, when Tick or RefreshChrome
    /// calls CloseFailedView.
    /// </summary>
    internal static void NotifyFailure(Container container, Player owner, string reason) {
        if (!Active(container) || owner == null || !ReferenceEquals(owner, _owner) ||
            string.IsNullOrWhiteSpace(reason)) return;
        _viewFailure = reason;
        _failureOwner = owner.GetPlayerID();
        _lastFailure = reason;
        _closeRequested = true;
        _anvilReady = _runeReady = false;
    }
    /// <summary>
    /// Turns an immediate projection close into a deferred one: returns true and latches the close
    /// for Tick when the station is active and no close is running, and returns false so the caller
    /// closes directly.
    /// </summary>
    internal static bool DeferProjectionClose(Container container) {
        if (!Active(container) || _closing) return false;
        _closeRequested = true;
        _anvilReady = _runeReady = false;
        return true;
    }
    /// <summary>
    /// Subsystem failures become a session failure, the chest's reason before the anvil's. Lost
    /// pairing, a hidden inventory or a different shown container latch a close. A pending close or
    /// failure closes the view; otherwise the crafting tab is ticked.
    /// </summary>
    private static void Tick() {
        if (_station == null || _switching || _closing) return;
        // Retain any independent station fault visibly while the pair closes.
        string failure = PrivateRunicChest.FailureReason;
        if (failure.Length == 0) failure = PrivateBeyondAnvil.FailureReason;
        if (failure.Length > 0) NotifyFailure(_station, _owner, failure);

        if (!Paired(_station, _owner) || !InventoryGui.IsVisible() ||
            !ReferenceEquals(PrivateBeyondAnvil.Shown, _station)) {
            _closeRequested = true;
            _anvilReady = _runeReady = false;
        }
        if (_closeRequested || _viewFailure.Length > 0) {
            CloseFailedView();
            return;
        }
        PrivateAnvilCraftingTab.Tick(_station);
    }
    /// <summary>
    /// These handles are resolved while the class initializes; Window and Shown throw
    /// MissingFieldException when the field is absent, not static, or of another type, so a changed
    /// native shape fails at type initialization.
    /// </summary>
    private static readonly FieldInfo Drag = AccessTools.DeclaredField(typeof(InventoryGui), "m_dragItem");
    private static readonly FieldInfo AnvilWindow = Window(typeof(RunicAnvilWindow));
    private static readonly FieldInfo RuneWindow = Window(typeof(RuneChestWindow));
    private static readonly FieldInfo AnvilShown = Shown(typeof(RunicAnvilWindow));
    private static readonly FieldInfo RuneShown = Shown(typeof(RuneChestWindow));
    /// <summary>
    /// Refresh takes the InventoryGui and Restore takes no arguments; both are static void methods
    /// of the native window types.
    /// </summary>
    private static readonly MethodInfo AnvilRefresh = Pov6Compatibility.StaticMethod(
        typeof(RunicAnvilWindow), "Refresh", typeof(void), typeof(InventoryGui));
    private static readonly MethodInfo RuneRefresh = Pov6Compatibility.StaticMethod(
        typeof(RuneChestWindow), "Refresh", typeof(void), typeof(InventoryGui));
    private static readonly MethodInfo AnvilRestore = Pov6Compatibility.StaticMethod(
        typeof(RunicAnvilWindow), "Restore", typeof(void));
    private static readonly MethodInfo RuneRestore = Pov6Compatibility.StaticMethod(
        typeof(RuneChestWindow), "Restore", typeof(void));
    private static FieldInfo Window(Type type) {
        FieldInfo field = AccessTools.DeclaredField(type, "window");
        if (field == null || !field.IsStatic || field.FieldType != typeof(RectTransform))
            throw new MissingFieldException(type.Name, "window");
        return field;
    }
    private static FieldInfo Shown(Type type) {
        FieldInfo field = AccessTools.DeclaredField(type, "shown");
        if (field == null || !field.IsStatic || field.FieldType != typeof(Container))
            throw new MissingFieldException(type.Name, "shown");
        return field;
    }
    /// <summary>
    /// Shows a centered HUD message to the local player, after passing the text through L.Resolve;
    /// does nothing when there is no local player.
    /// </summary>
    private static void Say(string message) {
        Player.m_localPlayer?.Message(MessageHud.MessageType.Center, L.Resolve(message));
    }
    /// <summary>
    /// Attaches a native rune store component to a station container and keeps it disabled. The
    /// first call throws instead if the store type declares a parameterless Awake, OnEnable or
    /// Start, or lacks an instance void Update, and records success in _storeContract.
    /// </summary>
    internal static void EnsureRuneStore(Container container) {
        if (!PrivateBeyondAnvil.IsStation(container)) return;
        if (!_storeContract) {
            foreach (string callback in new[] { "Awake", "OnEnable", "Start" })
                if (AccessTools.DeclaredMethod(typeof(RuneChest.Store), callback, Type.EmptyTypes) != null)
                    throw new MissingMethodException("The native rune store now has an autonomous " + callback +
                        " callback; the local adapter was not attached.");
            MethodInfo update = AccessTools.DeclaredMethod(typeof(RuneChest.Store), "Update", Type.EmptyTypes);
            if (update == null || update.IsStatic || update.ReturnType != typeof(void))
                throw new MissingMethodException("The native rune store update contract changed.");
            _storeContract = true;
        }

        RuneChest.Store store = container.GetComponent<RuneChest.Store>();
        if (store == null) store = container.gameObject.AddComponent<RuneChest.Store>();
        // The native adapter remains disabled while this facade owns both surfaces.
        store.enabled = false;
    }
    /// <summary>
    /// Only the local player can open the view. The same owner toggling a healthy, fully open pair
    /// just re-requests the crafting tab and returns true. Otherwise Open refuses while a session
    /// remains, while an item is moving or being selected, or while either subsystem is blocked by
    /// a saved operation. It then closes everything and opens the anvil projection followed by the
    /// rune projection.
    /// </summary>
    internal static bool Open(Container container, Player player) {
        try {
            if (_switching || !PrivateBeyondAnvil.IsStation(container) || !ReferenceEquals(player, Player.m_localPlayer)) return false;
            if (ReferenceEquals(player, _owner) && Paired(container, player) && InputReady(container) &&
                PrivateBeyondAnvil.IsOpen(container) && PrivateRunicChest.IsOpen(container) &&
                PrivateBeyondAnvil.FailureReason.Length == 0 && PrivateRunicChest.FailureReason.Length == 0) {
                // A quiet native toggle is an idempotent projection refresh.
                PrivateAnvilCraftingTab.Request(container);
                return true;
            }
            // Tick first gets a chance to close a stale session; if one is still open afterward,
            // the stored failure for this player, or a generic notice, is shown and the open is
            // refused.
            if (_station != null) { Tick(); if (_station != null) { string restored = LastFailure(player); Say(restored.Length > 0 ? restored : L.Text("Finish the current private workshop operation before reopening it.")); return false; } }

            // Drag reads InventoryGui.m_dragItem; a non-null value means an item is on the cursor.
            if (PrivateBeyondAnvil.Busy || PrivateRunicChest.Busy || PassiveTree.Identify.Armed ||
                (InventoryGui.instance != null && Drag.GetValue(InventoryGui.instance) != null)) {
                Say(L.Text("Finish moving or selecting the item before opening the private workshop."));
                return false;
            }
            // A resolved pickup withdrawal clears any old failure before the blocked checks run.
            if (PrivateRunicChest.TryResolvePickupWithdrawal(player)) ClearFailure(player);
            bool anvilBlocked = PrivateBeyondAnvil.Blocked(player);
            bool chestBlocked = PrivateRunicChest.Blocked(player);
            // When both subsystems are blocked, the chest notice is shown unless a retained
            // failure takes precedence.
            if (anvilBlocked | chestBlocked) {
                string retained = LastFailure(player);
                Say(retained.Length > 0 ? retained : (chestBlocked ?
                    L.Text("Your personal runic chest has an unfinished saved operation. Reopening is blocked to protect your items.") :
                    L.Text("Your private anvil has an unfinished saved operation. Reopening is blocked to protect your items.")));
                return false;
            }
            ClearFailure(player);

            // _switching stays true until the finally block, so Tick and the Closed postfix ignore
            // the closes and restores below.
            _switching = true;
            PrivateAnvilPurchaseView.Hide();
            PrivateRunicChestPurchaseView.Hide();
            PrivateRunicSessionView.Hide();
            // Existing projections and native windows are closed and restored before the new
            // station is recorded.
            PrivateBeyondAnvil.Close();
            PrivateRunicChest.Close();
            AnvilRestore.Invoke(null, null);
            RuneRestore.Invoke(null, null);
            _station = container;
            _owner = player;
            _world = ZNet.instance.GetWorldUID();
            _anvilReady = _runeReady = false;
            // Gives the host windows three seconds of unscaled time to appear before RefreshChrome
            // treats their absence as a timeout.
            _readyUntil = Time.unscaledTime + 3.0f;
            EnsureRuneStore(container);

            // First expose the combination lane.
            bool opened;
            // Each projection opens inside a RouteScope for its own lane, anvil first. The rune
            // projection is tried only if the anvil opened, and any failure tears both down.
            using (Push(false)) opened = PrivateBeyondAnvil.OpenProjection(container, player);
            if (opened) using (Push(true)) opened = PrivateRunicChest.OpenProjection(container, player, false);
            if (!opened) {
                CloseFailedView();
                return false;
            }
            PrivateAnvilCraftingTab.Request(container);
            // Returns false when the station is no longer the active session at this point.
            return Active(container);
        } catch (Exception exception) {
            _viewFailure = exception.GetBaseException().Message;
            CloseFailedView();
            return false;
        } finally {
            _switching = false;
        }
    }
    /// <summary>
    /// Called per lane to prepare and validate the native host window for the active station. Other
    /// containers get true with no work. Returns false while still waiting, and marks the lane
    /// ready only after the session view refresh and chrome lookup succeed. Timeouts and missing
    /// chrome throw into the catch, which records the failure and closes the pair.
    /// </summary>
    internal static bool RefreshChrome(Container container, bool runes) {
        if (!Active(container)) return true;
        try {
            if (_closeRequested || _viewFailure.Length > 0) { CloseFailedView(); return false; }
            InventoryGui gui = InventoryGui.instance;
            if (gui != null && InventoryGui.IsVisible() && ReferenceEquals(PrivateBeyondAnvil.Shown, container)) {
                // While the station is shown, the native container panel stays active but its own
                // grid is hidden.
                gui.m_container.gameObject.SetActive(true);
                Grid(gui).gameObject.SetActive(false);
            }
            // Reads the static window and shown fields of this lane's native window type.
            RectTransform window = (runes ? RuneWindow : AnvilWindow).GetValue(null) as RectTransform;
            Container shown = (runes ? RuneShown : AnvilShown).GetValue(null) as Container;
            // The host is prepared only when the native window shows exactly this station.
            if (ReferenceEquals(shown, container)) PrivateRunicSessionView.PrepareNativeHost(container, runes, window);
            bool hostReady = ReferenceEquals(shown, container) && window != null && window.gameObject.activeSelf && window.gameObject.activeInHierarchy;
            // PrivateRunicSessionRules.ReadinessDeadline may move the deadline, based on whether
            // both lanes are ready and this host is ready.
            _readyUntil = (float)PrivateRunicSessionRules.ReadinessDeadline(
                _anvilReady && _runeReady, hostReady, Time.unscaledTime, _readyUntil);
            // Classifies exact-shown, window activeSelf, activeInHierarchy and the deadline;
            // Waiting returns false, and any other non-Ready result is logged and thrown as a
            // timeout.
            var readiness = PrivateRunicSessionRules.Readiness(
                ReferenceEquals(shown, container), window != null && window.gameObject.activeSelf,
                window != null && window.gameObject.activeInHierarchy, Time.unscaledTime, _readyUntil);
            if (readiness != PrivateRunicSessionRules.ViewReadiness.Ready) {
                // Only this lane loses readiness; the other lane's flag is kept.
                if (runes) _runeReady = false; else _anvilReady = false;
                if (readiness == PrivateRunicSessionRules.ViewReadiness.Waiting) return false;
                string inactive = "none";
                // Finds the nearest inactive ancestor of the window for the log; it stays "none"
                // when every ancestor is active or there is no window.
                for (Transform parent = window?.parent; parent != null; parent = parent.parent)
                    if (!parent.gameObject.activeSelf) { inactive = parent.name; break; }
                Debug.LogWarning("Beyond private workshop readiness timed out: runes=" + runes +
                    "; exactShown=" + ReferenceEquals(shown, container) +
                    "; window=" + (window != null) + "; activeSelf=" + (window != null && window.gameObject.activeSelf) +
                    "; activeHierarchy=" + (window != null && window.gameObject.activeInHierarchy) +
                    "; inactiveAncestor=" + inactive +
                    "; distance=" + (_owner == null ? -1f : Vector3.Distance(_owner.transform.position, container.transform.position)) +
                    "; nativeAutoClose=" + (InventoryGui.instance == null ? -1f : InventoryGui.instance.m_autoCloseDistance));
                throw new InvalidOperationException("The private workshop could not become ready. Close the inventory and reopen the anvil.");
            }
            PrivateRunicSessionView.Refresh(container, runes, window);
            RectTransform host, bottom;
            if (!PrivateRunicSessionView.TryGetChrome(container, runes, out host, out bottom))
                throw new InvalidOperationException("The private workshop controls could not open. Close the inventory and try the anvil again.");
            if (runes) _runeReady = true; else _anvilReady = true;
            return true;
        } catch (Exception exception) {
            _viewFailure = exception.GetBaseException().Message;
            CloseFailedView();
            return false;
        }
    }
    /// <summary>
    /// Latches the close but defers teardown while either subsystem is busy; a later Tick tries
    /// again. When it proceeds, each teardown step runs through RestoreAttempt so one failure does
    /// not skip the rest. Reset then clears the session, and the reason, if any, is stored for the
    /// owner and shown.
    /// </summary>
    private static void CloseFailedView() {
        // Guards against re-entry, for example from the Closed postfix fired by the closes below.
        if (_closing) return;
        _closeRequested = true;
        _anvilReady = _runeReady = false;
        if (PrivateBeyondAnvil.Busy || PrivateRunicChest.Busy) return;
        _closing = true;
        // The reason is captured before Reset clears _viewFailure.
        string reason = _viewFailure;
        if (reason.Length > 0 && _owner != null) {
            _failureOwner = _owner.GetPlayerID();
            _lastFailure = reason;
        }
        try {
            RestoreAttempt(PrivateRunicSessionView.Hide);
            RestoreAttempt(PrivateBeyondAnvil.Close);
            RestoreAttempt(PrivateRunicChest.Close);
            RestoreAttempt(() => AnvilRestore.Invoke(null, null));
            RestoreAttempt(() => RuneRestore.Invoke(null, null));
        } finally {
            try {
                Reset();
            } finally {
                _closing = false;
                if (reason.Length > 0) Say(reason);
            }
        }
    }
    /// <summary>
    /// Runs one step and logs its base exception as a warning instead of rethrowing it.
    /// </summary>
    private static void RestoreAttempt(Action action) {
        try { action(); } catch (Exception exception) { Debug.LogWarning("Private workshop close paused: " + exception.GetBaseException().Message); }
    }
    /// <summary>
    /// Session fields are cleared in a finally block, so they reset even when hiding the view
    /// throws; _lastFailure and _failureOwner are kept.
    /// </summary>
    private static void Reset() {
        // Native window restoration is presentation-only; never restore a private source item.
        try { PrivateRunicSessionView.Hide(); }
        catch (Exception exception) { Debug.LogWarning("Private workshop frame restoration paused: " + exception.GetBaseException().Message); }
        finally { _station = null; _owner = null; _world = 0; _viewFailure = ""; _closeRequested = false; _anvilReady = _runeReady = false; _readyUntil = 0f; }
    }
    /// <summary>
    /// Closes an open session through the normal path, or clears state otherwise; while either
    /// subsystem is busy, CloseFailedView only latches the close.
    /// </summary>
    internal static void Dispose() {
        if (_station != null) CloseFailedView();
        else Reset();
    }

    private static FieldInfo CheckedGridInventory() {
        FieldInfo field = AccessTools.DeclaredField(typeof(InventoryGrid), "m_inventory");
        if (field == null || field.IsStatic || field.FieldType != typeof(Inventory))
            throw new MissingFieldException(typeof(InventoryGrid).FullName, "m_inventory");
        return field;
    }
    private static FieldInfo CheckedContainerGrid() {
        FieldInfo field = AccessTools.DeclaredField(typeof(InventoryGui), "m_containerGrid");
        if (field == null || field.IsStatic || field.FieldType != typeof(InventoryGrid))
            throw new MissingFieldException(typeof(InventoryGui).FullName, "m_containerGrid");
        return field;
    }
    /// <summary>
    /// ContainerGrid reads InventoryGui.m_containerGrid and GridInventory reads
    /// InventoryGrid.m_inventory directly, so these reads do not pass through the patched
    /// GetInventory.
    /// </summary>
    private static readonly FieldInfo ContainerGrid = CheckedContainerGrid();
    private static readonly FieldInfo GridInventory = CheckedGridInventory();
    /// <summary>
    /// DragSource reads the inventory the dragged item came from.
    /// </summary>
    private static readonly FieldInfo DragSource = AccessTools.DeclaredField(typeof(InventoryGui), "m_dragInventory");
    private static InventoryGrid Grid(InventoryGui gui) { return (InventoryGrid)ContainerGrid.GetValue(gui); }
    /// <summary>
    /// Decides whether a grid belongs to the private workshop and, when possible, which station.
    /// Checks run in this order: active drop scopes, retained route scopes, then the native
    /// container grid while the session station is shown. Last comes whether the grid's raw
    /// inventory is owned by either subsystem, in which case container stays null.
    /// </summary>
    private static bool PersonalGrid(InventoryGrid grid, out Container container) {
        for (DropScope drop = _drops; drop != null; drop = drop.Previous) if (ReferenceEquals(drop.Grid, grid)) {
            container = drop.Container;
            return true;
        }
        Inventory _;
        if (RetainedGrid(grid, out container, out _)) return true;
        container = null;
        InventoryGui gui = InventoryGui.instance;
        if (gui != null && ReferenceEquals(grid, Grid(gui))) {
            Container shown = PrivateBeyondAnvil.Shown;
            if (Active(shown)) { container = shown; return true; }
        }
        Inventory inventory = GridInventory.GetValue(grid) as Inventory;
        return PrivateRunicChest.OwnsInventory(inventory) || PrivateBeyondAnvil.OwnsInventory(inventory);
    }
    /// <summary>
    /// Drop scopes and retained routes return their captured inventory, and non-workshop grids
    /// return their raw field. Otherwise it returns the rune projection when the container routes
    /// to runes, else the anvil projection when it routes to the anvil, else
    /// PrivateBeyondAnvil.Unbound, which is also used for a null container.
    /// </summary>
    private static Inventory RoutedGridInventory(InventoryGrid grid) {
        for (DropScope drop = _drops; drop != null; drop = drop.Previous) if (ReferenceEquals(drop.Grid, grid)) return drop.Inventory;
        Inventory retained; Container retainedContainer;
        if (RetainedGrid(grid, out retainedContainer, out retained)) return retained;
        Container container;
        if (!PersonalGrid(grid, out container)) return (Inventory)GridInventory.GetValue(grid);
        return container != null && Routes(container, true) ? PrivateRunicChest.Projected(container) :
            (container != null && Routes(container, false) ? PrivateBeyondAnvil.Projected(container) : PrivateBeyondAnvil.Unbound);
    }
    /// <summary>
    /// Static Container field of Identify, compared with the station to tell whether an armed
    /// identify concerns it.
    /// </summary>
    private static readonly FieldInfo ArmedChest = CheckedArmedChest();
    private static FieldInfo CheckedArmedChest() {
        FieldInfo field = AccessTools.DeclaredField(typeof(Identify), "armedChest");
        if (field == null || !field.IsStatic || field.FieldType != typeof(Container))
            throw new MissingFieldException(typeof(Identify).FullName, "armedChest");
        return field;
    }
    /// <summary>
    /// Walks route scopes newest first for one that captured this grid, has a container and
    /// inventory, matches the current _lane, and whose subsystem still admits native actions on its
    /// container. Scopes of the other lane are skipped, so an inner scope of another lane hides
    /// outer captures.
    /// </summary>
    private static bool RetainedGrid(InventoryGrid grid, out Container container, out Inventory inventory) {
        for (RouteScope route = _routes; route != null; route = route.Previous) if (ReferenceEquals(route.CapturedGrid, grid) && route.Container != null && route.Inventory != null && (route.Runes ? _lane == PrivateRunicSessionRules.Lane.Runes : _lane == PrivateRunicSessionRules.Lane.Anvil) && (route.Runes ? PrivateRunicChest.NativeActionAdmitted(route.Container) : PrivateBeyondAnvil.NativeActionAdmitted(route.Container))) {
            container = route.Container;
            inventory = route.Inventory;
            return true;
        }
        container = null;
        inventory = null;
        return false;
    }
    /// <summary>
    /// Pushes a routing context for one lane. It saves the previous lane and scope, and captures
    /// the container grid, station and projected inventory only when the shown station is active
    /// and private for that lane. Surface is inherited from the outer scope when not given. Dispose
    /// pops it once, restoring the lane and head it saw at construction.
    /// </summary>
    internal sealed class RouteScope : IDisposable {
        private readonly PrivateRunicSessionRules.Lane _previous;
        internal readonly RouteScope Previous;
        internal readonly bool Runes;
        internal readonly MethodBase Surface;
        internal readonly InventoryGrid CapturedGrid;
        internal readonly Inventory Inventory;
        internal readonly Container Container;
        private bool _disposed;
        internal RouteScope(bool runes, MethodBase surface = null) {
            _previous = PrivateRunicSession._lane;
            Previous = PrivateRunicSession._routes;
            Runes = runes;
            Surface = surface ?? (Previous == null ? null : Previous.Surface);
            InventoryGui gui = InventoryGui.instance;
            Container shown = PrivateBeyondAnvil.Shown;
            if (gui != null && shown != null && Active(shown) && (runes ? PrivateRunicChest.IsPrivate(shown) :
                PrivateBeyondAnvil.IsPrivate(shown))) {
                CapturedGrid = PrivateRunicSession.Grid(gui);
                Container = shown;
                Inventory = runes ? PrivateRunicChest.Projected(shown) : PrivateBeyondAnvil.Projected(shown);
            }
            PrivateRunicSession._lane = runes ? PrivateRunicSessionRules.Lane.Runes : PrivateRunicSessionRules.Lane.Anvil;
            PrivateRunicSession._routes = this;
        }
        public void Dispose() {
            if (_disposed) return;
            _disposed = true;
            PrivateRunicSession._routes = Previous;
            PrivateRunicSession._lane = _previous;
        }
    }
    /// <summary>
    /// Records the grid, inventory and station of a drop in progress, so nested lookups inside
    /// DropItem resolve to the same inventory; Dispose pops it once.
    /// </summary>
    private sealed class DropScope : IDisposable {
        internal readonly DropScope Previous;
        internal readonly InventoryGrid Grid;
        internal readonly Inventory Inventory;
        internal readonly Container Container;
        private bool _disposed;
        internal DropScope(InventoryGrid grid, Inventory inventory, Container container) {
            Previous = PrivateRunicSession._drops;
            Grid = grid;
            Inventory = inventory;
            Container = container;
            PrivateRunicSession._drops = this;
        }
        public void Dispose() {
            if (_disposed) return;
            _disposed = true;
            PrivateRunicSession._drops = Previous;
        }
    }
    /// <summary>
    /// Used with using blocks so the lane is restored even when the wrapped call throws.
    /// </summary>
    internal static RouteScope Push(bool runes) { return new RouteScope(runes); }
    /// <summary>
    /// native-transfer when the innermost route was entered from RunicAnvilWindow.Click,
    /// native-action for any other surface or none.
    /// </summary>
    internal static string NativeAnvilActionKind {
        get {
            MethodBase surface = _routes?.Surface;
            return surface != null && surface.DeclaringType == typeof(RunicAnvilWindow) &&
                surface.Name == "Click" ? "native-transfer" : "native-action";
        }
    }

    /// <summary>
    /// Holds only for the active station, when the recorded owner is also the local player, and
    /// when the world id still equals the one recorded at Open.
    /// </summary>
    internal static bool CompatibleProjection(Container container, Player player) {
        return Active(container) && ReferenceEquals(player, _owner) && ReferenceEquals(player, Player.m_localPlayer) &&
            ZNet.instance != null && ZNet.instance.GetWorldUID() == _world;
    }

    /// <summary>
    /// Passes the current lane, the requested lane, whether the station is active, whether the
    /// requested subsystem reports this container active, and whether the other subsystem has any
    /// active container. A null container never routes.
    /// </summary>
    internal static bool Routes(Container container, bool runes) {
        if (container == null) return false;
        return PrivateRunicSessionRules.Routes(_lane, runes ? PrivateRunicSessionRules.Lane.Runes : PrivateRunicSessionRules.Lane.Anvil, Active(container), ReferenceEquals(runes ? PrivateRunicChest.Active : PrivateBeyondAnvil.Active, container), (runes ? PrivateBeyondAnvil.Active : PrivateRunicChest.Active) != null);
    }

    // A counterparty mutation blocks this lane's presentation.
    internal static bool PresentationBlocked(bool runes) {
        // Without server mutation readiness both lanes are blocked; otherwise a lane is blocked by
        // the other lane's purchase, pending switch or busy state.
        if (!ServerMutationReady) return true;
        return runes
            ? PrivateAnvilPurchaseView.IsBuying || PrivateBeyondAnvil.SwitchPending || PrivateBeyondAnvil.Busy
            : PrivateRunicChestPurchaseView.IsBuying || PrivateRunicChest.SwitchPending || PrivateRunicChest.Busy;
    }

    /// <summary>
    /// Native cells take input only while the station is input-ready and this lane's presentation
    /// is not blocked.
    /// </summary>
    internal static bool CanUseNativeCells(Container container, bool runes) { return InputReady(container) && !PresentationBlocked(runes); }

    /// <summary>
    /// Refused outright when the server is not ready. Otherwise CanAct receives the counterparty's
    /// busy and pending-switch flags, both lanes' purchase flags, both retained purchase views, and
    /// whether kind starts with "purchase:" under ordinal comparison.
    /// </summary>
    internal static bool ActionAllowed(Container container, bool runes, string kind) {
        if (!ServerMutationReady) return false;
        Func<Container, bool> retainedPurchaseKeep = runes
            ? PrivateRunicChestPurchaseContext.KeepView
            : PrivateAnvilPurchaseContext.KeepView;
        Func<Container, bool> retainedCounterpartyKeep = runes
            ? PrivateAnvilPurchaseContext.KeepView
            : PrivateRunicChestPurchaseContext.KeepView;
        return PrivateRunicSessionRules.CanAct(_lane,
            runes ? PrivateRunicSessionRules.Lane.Runes : PrivateRunicSessionRules.Lane.Anvil,
            Active(container), InputReady(container), _viewFailure.Length > 0,
            runes ? PrivateBeyondAnvil.Busy : PrivateRunicChest.Busy,
            runes ? PrivateBeyondAnvil.SwitchPending : PrivateRunicChest.SwitchPending,
            runes ? PrivateRunicChestPurchaseView.IsBuying : PrivateAnvilPurchaseView.IsBuying,
            runes ? PrivateAnvilPurchaseView.IsBuying : PrivateRunicChestPurchaseView.IsBuying,
            retainedPurchaseKeep != null && retainedPurchaseKeep(container),
            retainedCounterpartyKeep != null && retainedCounterpartyKeep(container),
            kind.StartsWith("purchase:", StringComparison.Ordinal));
    }

    /// <summary>
    /// A native action is admitted only when the container routes to the requested lane and that
    /// lane's subsystem admits it.
    /// </summary>
    internal static bool Admitted(Container container, bool runes) {
        if (container == null || !Routes(container, runes)) return false;
        return runes ? PrivateRunicChest.NativeActionAdmitted(container)
                     : PrivateBeyondAnvil.NativeActionAdmitted(container);
    }
    /// <summary>
    /// Always returns false, so a patch can return it directly to skip the native method while
    /// telling the player why.
    /// </summary>
    private static bool RefuseTransfer() { Say(L.Text("Move the item to your inventory first.")); return false; }
    /// <summary>
    /// Resolves a declared instance void method with exactly these parameter types, or throws
    /// MissingMethodException.
    /// </summary>
    private static MethodInfo Callback(Type type, string name, params Type[] arguments) {
        MethodInfo method = AccessTools.DeclaredMethod(type, name, arguments);
        if (method == null || method.IsStatic || method.ReturnType != typeof(void))
            throw new MissingMethodException(type.FullName, name);
        return method;
    }
    /// <summary>
    /// Native selection, drag start and split dialog, replayed by HandleSelectionOnly with the
    /// grid's real inventory.
    /// </summary>
    private static readonly MethodInfo SelectGroup = Callback(typeof(InventoryGui), "SetActiveGroup", typeof(UIGroupHandler), typeof(bool));
    private static readonly MethodInfo BeginDrag = Callback(typeof(InventoryGui), "SetupDragItem", typeof(ItemDrop.ItemData), typeof(Inventory), typeof(int));
    private static readonly MethodInfo SplitDialog = Callback(typeof(InventoryGui), "ShowSplitDialog", typeof(ItemDrop.ItemData), typeof(Inventory));

    /// <summary>
    /// Performs a plain select or split on the player or projected inventory without moving
    /// anything. It returns false so the caller falls through when anything is mid-move, the
    /// modifier is neither Select nor Split, or the item is not in one of those inventories. It
    /// returns true once handled, including when ActionAllowed refuses, which swallows the click.
    /// </summary>
    internal static bool HandleSelectionOnly(Container container, bool runes, InventoryGui gui, InventoryGrid grid, ItemDrop.ItemData item, InventoryGrid.Modifier modifier) {
        bool mutating = PrivateBeyondAnvil.Busy || PrivateRunicChest.Busy || Identify.Armed || Drag.GetValue(gui) != null || (GameObject)DragVisual.GetValue(gui) != null;
        if (mutating || modifier != InventoryGrid.Modifier.Select && modifier != InventoryGrid.Modifier.Split) return false;

        Player player = Player.m_localPlayer;
        if (player == null || grid == null) return false;
        Inventory gridInventory = grid.GetInventory(), projected = runes ? PrivateRunicChest.Projected(container) : PrivateBeyondAnvil.Projected(container);
        // && binds tighter than ||, so this rejects a grid holding neither inventory, or a
        // non-null item missing from the grid's inventory.
        if (gridInventory != player.GetInventory() && gridInventory != projected || item != null && !gridInventory.ContainsItem(item)) return false;
        if (!ActionAllowed(container, runes, "inventory-selection")) return true;
        SelectGroup.Invoke(gui, new object[] { grid.m_uiGroup, false });
        if (item == null) return true;
        // A Split of a 5-stack opens the split dialog; a Split of a single item, or any Select,
        // starts a drag of the whole stack.
        if (modifier == InventoryGrid.Modifier.Split && item.m_stack > 1) SplitDialog.Invoke(gui, new object[] { item, gridInventory });
        else BeginDrag.Invoke(gui, new object[] { item, gridInventory, item.m_stack });
        return true;
    }
    /// <summary>
    /// AnvilTargetCell is the instance bool Target field of anvil cells, and DragVisual is
    /// InventoryGui.m_dragGo; both are checked at type initialization.
    /// </summary>
    private static readonly FieldInfo AnvilTargetCell = SelectionTargetCell();
    private static readonly FieldInfo DragVisual = SelectionDragVisual();
    private static FieldInfo SelectionTargetCell() {
        FieldInfo field = AccessTools.DeclaredField(typeof(RunicAnvilWindow.Cell), "Target");
        if (field == null || field.IsStatic || field.FieldType != typeof(bool))
            throw new MissingFieldException(typeof(RunicAnvilWindow.Cell).FullName, "Target");
        return field;
    }
    private static FieldInfo SelectionDragVisual() {
        FieldInfo field = AccessTools.DeclaredField(typeof(InventoryGui), "m_dragGo");
        if (field == null || field.IsStatic || field.FieldType != typeof(GameObject))
            throw new MissingFieldException(typeof(InventoryGui).FullName, "m_dragGo");
        return field;
    }
    /// <summary>
    /// For station containers, the native anvil interaction prefix is skipped and made to return
    /// false; other containers run it unchanged.
    /// </summary>
    [HarmonyPatch]
    private static class NoNativeInteractionFallback {
        private static MethodBase TargetMethod() {
            Type type = typeof(Anvil).GetNestedType("Interact", BindingFlags.NonPublic) ??
                        throw new MissingMemberException(typeof(Anvil).FullName, "Interact");
            return Pov6Compatibility.StaticMethod(type, "Prefix", typeof(bool), typeof(Container),
                typeof(Humanoid), typeof(bool), typeof(bool).MakeByRefType());
        }
        [HarmonyPriority(1200)]
        private static bool Prefix(Container __0, ref bool __result) {
            if (!PrivateBeyondAnvil.IsStation(__0)) return true;
            __result = false;
            return false;
        }
    }
    /// <summary>
    /// Anvil.Is answers for station containers from anvil-lane routing instead of native logic.
    /// </summary>
    [HarmonyPatch]
    private static class NativeAnvilClassifier {
        private static MethodBase TargetMethod() {
            return Pov6Compatibility.StaticMethod(typeof(Anvil), "Is", typeof(bool), typeof(Container));
        }
        [HarmonyPriority(1200)]
        private static bool Prefix(Container c, ref bool __result) {
            if (!PrivateBeyondAnvil.IsStation(c)) return true;
            __result = PrivateRunicSession.Routes(c, false);
            return false;
        }
    }
    /// <summary>
    /// RuneChest.Is answers for station containers from rune-lane routing instead of native logic.
    /// </summary>
    [HarmonyPatch]
    private static class NativeRuneClassifier {
        private static MethodBase TargetMethod() {
            return Pov6Compatibility.StaticMethod(typeof(RuneChest), "Is", typeof(bool), typeof(Container));
        }
        [HarmonyPriority(1200)]
        private static bool Prefix(Container c, ref bool __result) {
            if (!PrivateBeyondAnvil.IsStation(c)) return true;
            __result = PrivateRunicSession.Routes(c, true);
            return false;
        }
    }
    [HarmonyPatch]
    private static class OnlySelectedNativeRefresh {
        // Refresh only the independent lane shown by the currently targeted station.
        private static IEnumerable<MethodBase> TargetMethods() { yield return AnvilRefresh; yield return RuneRefresh; }
        /// <summary>
        /// Non-station shown containers refresh normally. For the station, a lane's Refresh runs
        /// only while the session is active, has no pending close or failure, and that lane's
        /// subsystem is open.
        /// </summary>
        [HarmonyPriority(1200)]
        private static bool Prefix(MethodBase __originalMethod) {
            Container shown = PrivateBeyondAnvil.Shown;
            return !PrivateBeyondAnvil.IsStation(shown) ||
                (Active(shown) && !_closeRequested && _viewFailure.Length == 0 &&
                (__originalMethod.DeclaringType == typeof(RuneChestWindow)
                    ? PrivateRunicChest.IsOpen(shown) : PrivateBeyondAnvil.IsOpen(shown)));
        }
    }
    /// <summary>
    /// Skips the native Anvil.Store and RuneChest.Store Update on any container that either private
    /// subsystem treats as a station.
    /// </summary>
    [HarmonyPatch]
    private static class NoPrivateStoreUpdates {
        private static IEnumerable<MethodBase> TargetMethods() {
            foreach (Type storeType in new[] { typeof(Anvil.Store), typeof(RuneChest.Store) }) {
                MethodInfo update = AccessTools.DeclaredMethod(storeType, "Update", Type.EmptyTypes);
                if (update == null || update.IsStatic || update.ReturnType != typeof(void))
                    throw new MissingMethodException(storeType.Name, "Update");
                yield return update;
            }
        }
        [HarmonyPriority(1200)]
        private static bool Prefix(MonoBehaviour __instance) {
            Container c = __instance.GetComponent<Container>();
            return !PrivateBeyondAnvil.IsStation(c) && !PrivateRunicChest.IsStation(c);
        }
    }
    /// <summary>
    /// After the inventory GUI hides or closes its container, an open session whose station is no
    /// longer the visible shown container is closed.
    /// </summary>
    [HarmonyPatch]
    private static class Closed {
        private static IEnumerable<MethodBase> TargetMethods() {
            yield return AccessTools.DeclaredMethod(typeof(InventoryGui), "Hide", Type.EmptyTypes);
            yield return AccessTools.DeclaredMethod(typeof(InventoryGui), "CloseContainer", Type.EmptyTypes);
        }
        [HarmonyPriority(Priority.Last)]
        private static void Postfix() {
            if (!_switching && !_closing && _station != null && (!InventoryGui.IsVisible() || !ReferenceEquals(PrivateBeyondAnvil.Shown, _station))) CloseFailedView();
        }
    }
    /// <summary>
    /// Runs after each InventoryGui.Update, even when it throws. An exception becomes a session
    /// failure for the owner, Tick then runs through RestoreAttempt, and the exception is returned
    /// so it still propagates.
    /// </summary>
    [HarmonyPatch]
    private static class PairedLifecycle {
        private static MethodBase TargetMethod() { return AccessTools.DeclaredMethod(typeof(InventoryGui), "Update", Type.EmptyTypes); }
        [HarmonyPriority(Priority.Last)]
        private static Exception Finalizer(Exception __exception) {
            if (__exception != null && _station != null)
                NotifyFailure(_station, _owner, __exception.GetBaseException().Message);
            RestoreAttempt(Tick);
            return __exception;
        }
    }
    /// <summary>
    /// Wraps native window refreshes, cell clicks, the anvil forge, upgrade and repair buttons, and
    /// rune cell pointer events in a RouteScope for the lane that declares them. The finalizer
    /// always pops that scope.
    /// </summary>
    [HarmonyPatch]
    private static class NativeSurfaceRoute {
        private static IEnumerable<MethodBase> TargetMethods() {
            yield return AnvilRefresh; yield return RuneRefresh;
            yield return Pov6Compatibility.StaticMethod(typeof(RunicAnvilWindow), "Click", typeof(void), typeof(RunicAnvilWindow.Cell), typeof(PointerEventData.InputButton));
            yield return Pov6Compatibility.StaticMethod(typeof(RuneChestWindow), "Click", typeof(void), typeof(RuneChestWindow.Cell), typeof(PointerEventData.InputButton));
            foreach (string native in new[] { "OnForge", "OnUpgrade", "OnRepair" })
                yield return Pov6Compatibility.StaticMethod(typeof(RunicAnvilWindow), native, typeof(void));
            foreach (string output in new[] { "OnPointerDown", "OnDrop" })
                yield return Callback(typeof(RuneChestWindow.Cell), output, typeof(PointerEventData));
        }
        /// <summary>
        /// Priority 2000 runs before the 1350 and 1200 prefixes on these methods, so they see the
        /// pushed lane. Refresh keeps the earlier decision. Other actions are skipped until input
        /// is ready and the lane is unblocked, and are refused while an identify is armed on this
        /// station (anvil only).
        /// </summary>
        [HarmonyPriority(2000)]
        private static bool Prefix(MethodBase __originalMethod, bool __runOriginal, out RouteScope __state) {
            __state = null;
            Container shown = PrivateBeyondAnvil.Shown;
            if (!Active(shown)) return true;
            bool runes = __originalMethod.DeclaringType == typeof(RuneChestWindow) ||
                __originalMethod.DeclaringType == typeof(RuneChestWindow.Cell);
            __state = new RouteScope(runes, __originalMethod);
            if (__originalMethod.Name == "Refresh") return __runOriginal;
            if (!__runOriginal || !InputReady(shown) || PresentationBlocked(runes)) return false;
            if (!runes && Identify.Armed && ReferenceEquals(ArmedChest.GetValue(null), shown))
                return RefuseTransfer();
            Inventory source = InventoryGui.instance == null ? null :
                DragSource.GetValue(InventoryGui.instance) as Inventory;
            // The rune lane refuses a drag sourced from the anvil inventory, and the anvil lane
            // refuses one sourced from the chest inventory.
            return !(runes ? PrivateBeyondAnvil.OwnsInventory(source) : PrivateRunicChest.OwnsInventory(source)) || RefuseTransfer();
        }
        [HarmonyPriority(Priority.Last)]
        private static Exception Finalizer(Exception __exception, RouteScope __state) {
            if (__state != null) __state.Dispose();
            return __exception;
        }
    }
    /// <summary>
    /// Routes InventoryGui.UpdateContainer through the anvil lane while the session station is
    /// shown.
    /// </summary>
    [HarmonyPatch]
    private static class NativeContainerRoute {
        private static MethodBase TargetMethod() {
            return Callback(typeof(InventoryGui), "UpdateContainer", typeof(Player));
        }
        [HarmonyPriority(2000)]
        private static void Prefix(out RouteScope __state) {
            __state = Active(PrivateBeyondAnvil.Shown) ? Push(false) : null;
        }
        [HarmonyPriority(Priority.Last)]
        private static Exception Finalizer(Exception __exception, RouteScope __state) {
            if (__state != null) __state.Dispose();
            return __exception;
        }
    }
    /// <summary>
    /// Wraps item clicks, releases, take-all, stack-all and drop-outside in a RouteScope for the
    /// lane chosen by InventoryLane.
    /// </summary>
    [HarmonyPatch]
    private static class InventoryInputRoute {
        private static IEnumerable<MethodBase> TargetMethods() {
            yield return Callback(typeof(InventoryGui), "OnSelectedItem", typeof(InventoryGrid), typeof(ItemDrop.ItemData), typeof(Vector2i), typeof(InventoryGrid.Modifier));
            yield return Callback(typeof(InventoryGui), "OnRightClickItem", typeof(InventoryGrid), typeof(ItemDrop.ItemData), typeof(Vector2i));
            yield return Callback(typeof(InventoryGui), "OnReleasedItem", typeof(InventoryGrid), typeof(ItemDrop.ItemData), typeof(Vector2i));
            foreach (string native in new[] { "OnTakeAll", "OnStackAll", "OnDropOutside" })
                yield return Callback(typeof(InventoryGui), native);
        }
        /// <summary>
        /// An enclosing route wins; take-all and stack-all go to runes; then the drag source's
        /// owner decides, then which projection holds the item, then an armed identify on this
        /// station. A Move of a currency or supported rune from the player's inventory goes to
        /// runes; everything else goes to the anvil.
        /// </summary>
        private static PrivateRunicSessionRules.Lane InventoryLane(InventoryGui gui, string method, object[] arguments) {
            if (_lane != PrivateRunicSessionRules.Lane.None) return _lane;
            if (method == "OnTakeAll" || method == "OnStackAll") return PrivateRunicSessionRules.Lane.Runes;
            Inventory source = DragSource.GetValue(gui) as Inventory;
            if (PrivateRunicChest.OwnsInventory(source)) return PrivateRunicSessionRules.Lane.Runes;
            if (PrivateBeyondAnvil.OwnsInventory(source)) return PrivateRunicSessionRules.Lane.Anvil;
            // Index 1 is the item for the three item callbacks; the parameterless ones have no
            // such argument.
            ItemDrop.ItemData item = arguments.Length > 1 ? arguments[1] as ItemDrop.ItemData : null;
            if (item != null && PrivateRunicChest.Projected(_station).ContainsItem(item)) return PrivateRunicSessionRules.Lane.Runes;
            if (item != null && PrivateBeyondAnvil.Projected(_station).ContainsItem(item)) return PrivateRunicSessionRules.Lane.Anvil;
            if (Identify.Armed && ReferenceEquals(ArmedChest.GetValue(null), _station)) return PrivateRunicSessionRules.Lane.Runes;
            if (method == "OnSelectedItem" && arguments.Length == 4 && arguments[3] is InventoryGrid.Modifier modifier &&
                modifier == InventoryGrid.Modifier.Move && item != null && Player.m_localPlayer.GetInventory().ContainsItem(item) &&
                (RuneChest.Currency(item) || RecreationRune.IsSupported(item) || MirrorRune.IsSupported(item)))
                return PrivateRunicSessionRules.Lane.Runes;
            return PrivateRunicSessionRules.Lane.Anvil;
        }
        [HarmonyPriority(2000)]
        private static bool Prefix(InventoryGui __instance, MethodBase __originalMethod, object[] __args, bool __runOriginal, out RouteScope __state) {
            __state = null;
            Container shown = PrivateBeyondAnvil.Shown;
            if (!Active(shown)) return true;
            var lane = InventoryLane(__instance, __originalMethod.Name, __args);
            __state = Push(lane == PrivateRunicSessionRules.Lane.Runes);
            if (!__runOriginal || !InputReady(shown)) return false;
            Inventory source = DragSource.GetValue(__instance) as Inventory;
            ItemDrop.ItemData item = __args.Length > 1 ? __args[1] as ItemDrop.ItemData : null;
            if ((lane == PrivateRunicSessionRules.Lane.Runes ? PrivateBeyondAnvil.OwnsInventory(source) ||
                item != null && PrivateBeyondAnvil.Projected(shown).ContainsItem(item) :
                PrivateRunicChest.OwnsInventory(source) || item != null && PrivateRunicChest.Projected(shown).ContainsItem(item)))
                return RefuseTransfer();
            return !PresentationBlocked(lane == PrivateRunicSessionRules.Lane.Runes);
        }
        [HarmonyPriority(Priority.Last)]
        private static Exception Finalizer(Exception __exception, RouteScope __state) {
            if (__state != null) __state.Dispose();
            return __exception;
        }
    }
    /// <summary>
    /// Replaces InventoryGrid.GetInventory for workshop grids with the routed inventory, so native
    /// code reading the container grid sees the current lane's projection.
    /// </summary>
    [HarmonyPatch]
    private static class RoutedContainerGrid {
        private static MethodBase TargetMethod() {
            MethodInfo method = AccessTools.DeclaredMethod(typeof(InventoryGrid), "GetInventory", Type.EmptyTypes);
            if (method == null || method.IsStatic || method.ReturnType != typeof(Inventory))
                throw new MissingMethodException(typeof(InventoryGrid).FullName, "GetInventory");
            return method;
        }
        [HarmonyPriority(2000)]
        private static bool Prefix(InventoryGrid __instance, ref Inventory __result) {
            Container container;
            if (!PersonalGrid(__instance, out container)) return true;
            __result = RoutedGridInventory(__instance);
            return false;
        }
    }
    /// <summary>
    /// A drop onto a workshop grid runs only if its station admits native actions for either lane,
    /// with the resolved inventory pushed as a DropScope for its duration; otherwise DropItem
    /// returns false.
    /// </summary>
    [HarmonyPatch]
    private static class RoutedGridDrop {
        private static MethodBase TargetMethod() {
            MethodInfo method = AccessTools.DeclaredMethod(typeof(InventoryGrid), "DropItem",
                new[] { typeof(Inventory), typeof(ItemDrop.ItemData), typeof(int), typeof(Vector2i) });
            if (method == null || method.IsStatic || method.ReturnType != typeof(bool))
                throw new MissingMethodException(typeof(InventoryGrid).FullName, "DropItem");
            return method;
        }
        [HarmonyPriority(2000)]
        private static bool Prefix(InventoryGrid __instance, bool __runOriginal, ref bool __result, out DropScope __state) {
            __state = null;
            Container container;
            if (!PersonalGrid(__instance, out container)) return true;
            if (__runOriginal && container != null && (Admitted(container, false) || Admitted(container, true))) {
                __state = new DropScope(__instance, RoutedGridInventory(__instance), container);
                return true;
            }
            __result = false;
            return false;
        }
        [HarmonyPriority(Priority.Last)]
        private static Exception Finalizer(Exception __exception, DropScope __state) {
            if (__state != null) __state.Dispose();
            return __exception;
        }
        /// <summary>
        /// Turns each direct m_inventory field read in DropItem into a static RoutedGridInventory
        /// call. The grid instance already on the stack becomes the argument, so stack shape is
        /// unchanged. Exactly four reads must be replaced or patching throws.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) {
            MethodInfo replacement = AccessTools.DeclaredMethod(typeof(PrivateRunicSession), "RoutedGridInventory", new[] { typeof(InventoryGrid) });
            if (replacement == null || !replacement.IsStatic || replacement.ReturnType != typeof(Inventory))
                throw new MissingMethodException("RoutedGridInventory");
            List<CodeInstruction> list = new List<CodeInstruction>(instructions);
            int replaced = 0;
            foreach (CodeInstruction instruction in list)
                if (instruction.opcode == OpCodes.Ldfld && instruction.operand is FieldInfo field &&
                    ReferenceEquals(field, GridInventory)) { instruction.opcode = OpCodes.Call; instruction.operand = replacement; ++replaced; }
            if (replaced != 4) throw new InvalidOperationException(
                "Private grid drop no longer matches the inspected four native inventory reads.");
            return list;
        }
    }
    /// <summary>
    /// Skips gamepad updates and gamepad selection on workshop grids; a skipped
    /// GetGamepadSelectedItem returns null.
    /// </summary>
    [HarmonyPatch]
    private static class NoHiddenGridGamepadInput {
        private static IEnumerable<MethodBase> TargetMethods() {
            yield return Callback(typeof(InventoryGrid), "UpdateGamepad");
            MethodInfo selected = AccessTools.DeclaredMethod(typeof(InventoryGrid), "GetGamepadSelectedItem", Type.EmptyTypes);
            if (selected == null || selected.IsStatic || selected.ReturnType != typeof(ItemDrop.ItemData))
                throw new MissingMethodException(typeof(InventoryGrid).FullName, "GetGamepadSelectedItem");
            yield return selected;
        }
        [HarmonyPriority(2000)]
        private static bool Prefix(InventoryGrid __instance) {
            Container container;
            return !PersonalGrid(__instance, out container);
        }
    }
    /// <summary>
    /// StackAll and TakeAll on a station run only when one of its lanes admits native actions; a
    /// skipped TakeAll returns false.
    /// </summary>
    [HarmonyPatch]
    private static class NoUnboundContainerActions {
        private static IEnumerable<MethodBase> TargetMethods() {
            yield return Callback(typeof(Container), "StackAll");
            MethodInfo takeAll = AccessTools.DeclaredMethod(typeof(Container), "TakeAll", new[] { typeof(Humanoid) });
            if (takeAll == null || takeAll.IsStatic || takeAll.ReturnType != typeof(bool))
                throw new MissingMethodException(typeof(Container).FullName, "TakeAll");
            yield return takeAll;
        }
        [HarmonyPriority(2000)]
        private static bool Prefix(Container __instance) {
            return !PrivateBeyondAnvil.IsStation(__instance) || Admitted(__instance, false) || Admitted(__instance, true);
        }
    }
    /// <summary>
    /// The native Anvil.Stack and RuneChest.Stack prefixes return false for station containers that
    /// neither lane admits.
    /// </summary>
    [HarmonyPatch]
    private static class NativeStackAdmission {
        private static IEnumerable<MethodBase> TargetMethods() {
            foreach (Type owner in new[] { typeof(Anvil), typeof(RuneChest) }) {
                Type stack = owner.GetNestedType("Stack", BindingFlags.NonPublic) ??
                             throw new MissingMemberException(owner.FullName, "Stack");
                yield return Pov6Compatibility.StaticMethod(stack, "Prefix", typeof(bool), typeof(Container));
            }
        }
        [HarmonyPriority(2000)]
        private static bool Prefix(Container __0, ref bool __result) {
            if (!PrivateBeyondAnvil.IsStation(__0) || Admitted(__0, false) || Admitted(__0, true)) return true;
            __result = false;
            return false;
        }
    }
    /// <summary>
    /// A plain left click on the anvil target cell, without Control, becomes a selection of the
    /// item at (0,0) of the anvil projection. Priority 1350 runs after NativeSurfaceRoute's anvil
    /// scope is pushed. The native click is skipped only when HandleSelectionOnly handled it.
    /// </summary>
    [HarmonyPatch]
    private static class SelectAnvilTargetOnly {
        private static MethodBase TargetMethod() {
            return Pov6Compatibility.StaticMethod(typeof(RunicAnvilWindow), "Click", typeof(void), typeof(RunicAnvilWindow.Cell), typeof(PointerEventData.InputButton));
        }
        [HarmonyPriority(1350)]
        private static bool Prefix(RunicAnvilWindow.Cell cell, PointerEventData.InputButton button, bool __runOriginal) {
            Container shown = PrivateBeyondAnvil.Shown;
            if (!__runOriginal || !Active(shown) || button != PointerEventData.InputButton.Left || cell == null ||
                !(bool)AnvilTargetCell.GetValue(cell) || Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl) ||
                !CanUseNativeCells(shown, false) || !PrivateBeyondAnvil.IsOpen(shown)) return true;
            InventoryGui gui = InventoryGui.instance;
            if (gui == null) return true;
            InventoryGrid grid = Grid(gui);
            Inventory inventory = PrivateBeyondAnvil.Projected(shown);
            return !HandleSelectionOnly(shown, false, gui, grid, inventory.GetItemAt(0, 0), InventoryGrid.Modifier.Select);
        }
    }
    /// <summary>
    /// The explicit static constructor resolves these handles on first use of ServerBindings, not
    /// when PrivateRunicSession initializes.
    /// </summary>
    private static class ServerBindings {
        internal static readonly FieldInfo DragAmount;
        internal static readonly FieldInfo ArmedRune;
        internal static readonly MethodInfo MarkHandled;
        internal static readonly MethodInfo WorkingElement;
        internal static readonly MethodInfo SocketUnderMouse;
        internal static readonly FieldInfo GridElements;
        static ServerBindings() {
            DragAmount = AccessTools.DeclaredField(typeof(InventoryGui), "m_dragAmount");
            ArmedRune = AccessTools.DeclaredField(typeof(Identify), "armed");
            MarkHandled = Pov6Compatibility.StaticMethod(typeof(Identify), "MarkHandled", typeof(void));
            WorkingElement = Pov6Compatibility.StaticMethod(
                typeof(RuneChestWindow), "WorkingElement", typeof(InventoryElement), typeof(ItemDrop.ItemData));
            SocketUnderMouse = Pov6Compatibility.StaticMethod(
                typeof(ItemSockets), "SocketUnderMouse", typeof(int), typeof(InventoryElement));
            GridElements = CheckedServerGridElements();
        }
    }
    /// <summary>
    /// True for a player with local authority; otherwise a local player must exist and be Ready or
    /// locally checkpointed.
    /// </summary>
    private static bool ServerMutationReady {
        get {
            Player player = Player.m_localPlayer;
            if (ServerCharacterOperations.LocalAuthority(player)) return true;
            return !ReferenceEquals(player, null) && (ServerCharacterOperations.Ready(player) || ServerCharacterOperations.LocalCheckpointed(player));
        }
    }
    private static FieldInfo CheckedServerGridElements() {
        FieldInfo field = AccessTools.DeclaredField(typeof(InventoryGrid), "m_elements");
        if (field == null || field.IsStatic || field.FieldType != typeof(List<InventoryElement>))
            throw new MissingFieldException(typeof(InventoryGrid).FullName, "m_elements");
        return field;
    }
    // Revalidate the same inventory/window/token/context at the barrier.
    internal static bool DeferServerAction(Container container, bool runes, string kind, Action callback) {
        // The result tells the caller whether to skip its own run: true means dropped or deferred,
        // false means run inline. A mutating ledger, a missing local player or a non-private
        // container drop it; no server requirement or a local checkpoint run it now.
        if (MarketplaceLedger.Mutating) return true;
        if (!ServerCharacterOperations.Required) return false;
        Player owner = Player.m_localPlayer;
        if (owner == null) return true;
        if (container == null || !(runes ? PrivateRunicChest.IsPrivate(container)
            : PrivateBeyondAnvil.IsPrivate(container))) return true;
        if (ServerCharacterOperations.LocalCheckpointed(owner)) return false;
        string request = "private-" + (runes ? "runes-" : "anvil-") + kind;
        // Before the player is Ready, the callback is deferred as is, without the snapshot checks
        // below.
        if (!ServerCharacterOperations.Ready(owner))
            return ServerCharacterOperations.Defer(owner, request, callback);
        // The snapshot the replay must match: the GUI instance, the projection, the ZDO and its
        // context, both saved customData entries, the drag item, source and amount, the identify
        // state, and the serialized player inventory.
        InventoryGui gui = InventoryGui.instance;
        Inventory projection = runes ? PrivateRunicChest.Projected(container) : PrivateBeyondAnvil.Projected(container);
        ZDO actor = container == null ? null : container.GetComponent<ZNetView>()?.GetZDO();
        string context = actor == null ? "" : Pov6IslandTransactions.LocalContext?.Invoke(actor) ?? "";
        owner.m_customData.TryGetValue("mellarel.beyond.private-anvil.v1", out string anvil);
        owner.m_customData.TryGetValue("mellarel.beyond.private-runic-chest.v1", out string chest);
        object drag = gui == null ? null : Drag.GetValue(gui);
        object source = gui == null ? null : DragSource.GetValue(gui);
        int amount = gui == null ? 0 : (int)ServerBindings.DragAmount.GetValue(gui);
        bool armed = Identify.Armed;
        object armedRune = ServerBindings.ArmedRune.GetValue(null);
        object armedChest = ArmedChest.GetValue(null);
        string bag = ServerBag(owner);
        // The replay runs only if all of that is unchanged and the station is still shown. It then
        // executes the callback inside a route of the same lane, provided the projection is the
        // same object. After the durable step, both native windows refresh if the same GUI still
        // shows the station.
        return ServerCharacterOperations.Defer(owner, request, () => {
            if (!ReferenceEquals(owner, Player.m_localPlayer) || container == null || actor == null ||
                container.GetComponent<ZNetView>()?.GetZDO() != actor ||
                (Pov6IslandTransactions.LocalContext?.Invoke(actor) ?? "") != context ||
                !ReferenceEquals(InventoryGui.instance, gui) ||
                !ReferenceEquals(PrivateBeyondAnvil.Shown, container)) return;
            owner.m_customData.TryGetValue("mellarel.beyond.private-anvil.v1", out string currentAnvil);
            owner.m_customData.TryGetValue("mellarel.beyond.private-runic-chest.v1", out string currentChest);
            if (currentAnvil != anvil || currentChest != chest || gui == null ||
                Drag.GetValue(gui) != drag || DragSource.GetValue(gui) != source ||
                (int)ServerBindings.DragAmount.GetValue(gui) != amount ||
                Identify.Armed != armed || ServerBag(owner) != bag ||
                !ReferenceEquals(ServerBindings.ArmedRune.GetValue(null), armedRune) ||
                !ReferenceEquals(ArmedChest.GetValue(null), armedChest)) return;
            using (Push(runes))
                if ((runes ? PrivateRunicChest.IsPrivate(container) : PrivateBeyondAnvil.IsPrivate(container)) &&
                    ReferenceEquals(runes ? PrivateRunicChest.Projected(container) : PrivateBeyondAnvil.Projected(container), projection)) {
                    callback();
                    ServerCharacterOperations.AfterDurable(() => {
                        if (!ReferenceEquals(owner, Player.m_localPlayer) || gui == null ||
                            !ReferenceEquals(InventoryGui.instance, gui) || !ReferenceEquals(PrivateBeyondAnvil.Shown, container)) return;
                        AnvilRefresh.Invoke(null, new object[] { gui });
                        RuneRefresh.Invoke(null, new object[] { gui });
                    });
                }
        });
    }
    /// <summary>
    /// Defers a native call with the same receiver and copied arguments, and an armed
    /// OnSelectedItem is marked handled at once. With an armed sigil, the element and socket under
    /// the mouse are captured, and the replay is dropped if either changes. String arrays and
    /// string lists are copied; other arguments are shared.
    /// </summary>
    internal static bool DeferNativeServerAction(Container container, bool runes, object receiver, MethodBase method, object[] arguments) {
        if (!ServerCharacterOperations.Required) return false;
        bool selection = method.DeclaringType == typeof(InventoryGui) && method.Name == "OnSelectedItem" && Identify.Armed;
        if (selection) ServerBindings.MarkHandled.Invoke(null, null);
        InventoryGrid socketGrid = selection && Identify.ArmedSigil != null && arguments.Length > 1 ? arguments[0] as InventoryGrid : null;
        ItemDrop.ItemData socketItem = socketGrid != null ? arguments[1] as ItemDrop.ItemData : null;
        InventoryElement socketElement = socketItem == null ? null : ServerSocketElement(socketGrid, socketItem);
        int socket = socketItem == null ? -1 : ServerSocket(socketElement);
        object[] copied = (object[])arguments.Clone();
        for (int i = 0; i < copied.Length; i++) {
            if (copied[i] is string[] strings) copied[i] = (string[])strings.Clone();
            else if (copied[i] is IList<string> list) copied[i] = new List<string>(list);
        }
        return DeferServerAction(container, runes, method.Name, () => {
            if (socketItem != null) {
                InventoryElement current = ServerSocketElement(socketGrid, socketItem);
                if (!ReferenceEquals(current, socketElement) || ServerSocket(current) != socket) return;
            }
            // Unwraps the TargetInvocationException from reflection and rethrows the inner
            // exception with its original stack trace.
            try {
                ((MethodInfo)method).Invoke(receiver, copied);
            } catch (TargetInvocationException exception) when (exception.InnerException != null) {
                ExceptionDispatchInfo.Capture(exception.InnerException).Throw();
            }
        });
    }
    /// <summary>
    /// Prefers the rune window's working element for the item; otherwise it takes the grid element
    /// at y*width+x. For example, position (2,1) in a width 8 grid gives index 10, and an index out
    /// of range gives null.
    /// </summary>
    private static InventoryElement ServerSocketElement(InventoryGrid grid, ItemDrop.ItemData item) {
        Inventory inventory = grid.GetInventory();
        int index = inventory == null ? -1 : item.m_gridPos.y * inventory.GetWidth() + item.m_gridPos.x;
        List<InventoryElement> elements = (List<InventoryElement>)ServerBindings.GridElements.GetValue(grid);
        InventoryElement element = ServerBindings.WorkingElement.Invoke(null, new object[] { item }) as InventoryElement;
        if (element == null) {
            if (index < 0 || index >= elements.Count) return null;
            element = elements[index];
        }
        return element;
    }
    /// <summary>
    /// Asks ItemSockets which socket index is under the mouse for this element.
    /// </summary>
    private static int ServerSocket(InventoryElement element) {
        return (int)ServerBindings.SocketUnderMouse.Invoke(null, new object[] { element });
    }
    /// <summary>
    /// Serializes the player's inventory into a ZPackage and returns it as base64 for equality
    /// checks. A package over 4,194,304 bytes throws InvalidDataException, which at snapshot time
    /// escapes DeferServerAction before anything is deferred.
    /// </summary>
    private static string ServerBag(Player owner) {
        ZPackage package = new ZPackage();
        owner.GetInventory().Save(package);
        if (package.Size() > 4 * 1024 * 1024)
            throw new InvalidDataException("The private workshop inventory exceeds its recovery bound.");
        return package.GetBase64();
    }
}
}
