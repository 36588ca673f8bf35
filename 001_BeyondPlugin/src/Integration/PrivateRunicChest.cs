/*
 * Replaces a shared rune storage station with a per-character projection. Opening it rebuilds a
 * one-slot target inventory and a list of rune batches from the player's custom data, and Harmony
 * patches route the container's and rune store's native calls to that static state. Each mutating
 * action runs between Begin and End, which snapshot property and bag, raise the revision, record a
 * receipt and, on the durable path, write start, result and done evidence files before committing
 * the character save. Blocked, recovery and retirement methods reread that evidence, so no new
 * action starts until earlier ones are proved complete.
 */
using Beyond.Core;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PassiveTree;
using PassiveTree.Loot;
using PassiveTree.RunicCraft;
using PassiveTree.UI;
using Splatform;
using UnityEngine;
using UnityEngine.EventSystems;
using ItemData = ItemDrop.ItemData;
using Store = PassiveTree.RuneChest.Store;
using Balance = PassiveTree.RuneChest.Balance;
namespace Beyond.Plugin.Integration
{
    /// <summary>
    /// Every piece of state is static, so at most one projection exists at a time. Close resets all
    /// of the per-projection fields together, and LoadProjection or PurchaseProjection is the only
    /// place they are set again.
    /// </summary>
    internal static class PrivateRunicChest
    {
        /// <summary>
        /// The chest, rune slot id and shift state remembered after a successful private
        /// ArmFromChest. NativePrivateRepeatMode reads them to force repeat mode, and
        /// ClearRepeatSelection resets all three when Identify disarms.
        /// </summary>
        private static Container _repeatChest;
        private static string _repeatRune = "";
        private static bool _repeatSelection;
        /// <summary>
        /// These are resolved during type initialisation. ArmedField throws when the field is
        /// absent, static-ness differs or its type differs, so a mismatch fails as soon as the
        /// class is first used rather than later inside a patch.
        /// </summary>
        private static readonly FieldInfo ArmedSource = ArmedField("armedChest", typeof(Container));
        private static readonly FieldInfo ArmedRune = ArmedField("armed", typeof(ItemData));
        /// <summary>
        /// Used as the projected inventory's name and as the hover name shown on the station.
        /// </summary>
        internal const string Name = "Personal Runic Chest";
        /// <summary>
        /// The custom-data key under which the serialized PrivateRunicChestState is kept on the
        /// player.
        /// </summary>
        internal const string Key = "mellarel.beyond.private-runic-chest.v1";
        /// <summary>
        /// Both marked slot ids are not prefab names: Slot maps Recreation and Mirror runes to
        /// them, and book entries and window cells are keyed by them.
        /// </summary>
        internal const string RecreationSlot = "mellarel.beyond.rune-recreation";
        internal const string MirroringSlot = "mellarel.beyond.rune-mirroring";
        /// <summary>
        /// The size of the zeroed placeholder payload that PurchaseUnavailable adds when estimating
        /// growth, and the largest decoded payload AddPurchased accepts. 6000 bytes become 8000
        /// base64 characters in the estimate.
        /// </summary>
        internal const int PurchasePayloadBytes = 6000;
        /// <summary>
        /// Harmony runs higher priorities earlier, so prefixes tagged with this value run ahead of
        /// prefixes at the default priority.
        /// </summary>
        private const int FirstPrivate = 1100;
        /// <summary>
        /// Accepts only a declared static field of exactly the given type on Identify. Anything
        /// else raises MissingFieldException.
        /// </summary>
        private static FieldInfo ArmedField(string name, Type type)
        {
            var field = AccessTools.DeclaredField(typeof(Identify), name);
            if (field == null || !field.IsStatic || field.FieldType != type)
                throw new MissingFieldException(typeof(Identify).FullName, name);

            return field;
        }
        /// <summary>
        /// Called from the Disarm postfix, so the forced repeat mode ends whenever Identify
        /// disarms.
        /// </summary>
        private static void ClearRepeatSelection()
        {
            _repeatChest = null;
            _repeatRune = "";
            _repeatSelection = false;
        }
        private static bool MarkedSlot(string slot)
        {
            return slot == RecreationSlot || slot == MirroringSlot;
        }

        /// <summary>
        /// A held rune counts only if one of the two rune types reports it as supported, not merely
        /// as recognised.
        /// </summary>
        private static bool SupportedMarkedRune(ItemData item)
        {
            return RecreationRune.IsSupported(item) || MirrorRune.IsSupported(item);
        }
        /// <summary>
        /// Reflection handles to private game UI, container, store and inventory members. Validate
        /// checks each one before any projection loads, because a null handle would otherwise fail
        /// only at its first use.
        /// </summary>
        private static readonly FieldInfo Current =
            AccessTools.Field(typeof(InventoryGui), "m_currentContainer");
        private static readonly MethodInfo CloseContainer =
            AccessTools.Method(typeof(InventoryGui), "CloseContainer");
        private static readonly MethodInfo ClearDrag =
            AccessTools.Method(typeof(InventoryGui), "SetupDragItem");
        private static readonly MethodInfo CheckAccess =
            AccessTools.DeclaredMethod(typeof(Container), "CheckAccess", new[] { typeof(long) });
        private static readonly FieldInfo DragInventory =
            AccessTools.Field(typeof(InventoryGui), "m_dragInventory");
        private static readonly FieldInfo DragItem =
            AccessTools.Field(typeof(InventoryGui), "m_dragItem");
        private static readonly FieldInfo DragAmount =
            AccessTools.Field(typeof(InventoryGui), "m_dragAmount");
        private static readonly FieldInfo StoreBusy =
            AccessTools.DeclaredField(typeof(Store), "Busy");
        private static readonly MethodInfo InventoryChanged =
            AccessTools.DeclaredMethod(typeof(Inventory), "Changed", new[] { typeof(bool), typeof(bool) });
        /// <summary>
        /// These hooks are assigned outside this class. RefreshView invokes ViewRefresh with the
        /// open container, and Close, RestoreView and RefreshView invoke ViewHide.
        /// </summary>
        internal static Action<Container> ViewRefresh;
        internal static Action ViewHide;
        /// <summary>
        /// The last Handles(Shown) result seen by RefreshView. When it flips, the window's
        /// built-space value is reset so its layout is rebuilt.
        /// </summary>
        private static bool _aliasLayout;
        /// <summary>
        /// An empty 1x1 inventory that Projected returns for any station that is not currently
        /// private, so native callers never receive the real projection or a null.
        /// </summary>
        private static readonly Inventory Sealed = new Inventory(Name, null, 1, 1);
        /// <summary>
        /// Weak keys mark every inventory built by a projection load without keeping it alive.
        /// OwnsInventory still recognises an inventory that Close has already dropped from
        /// _inventory, so use and drop stay blocked for it.
        /// </summary>
        private static readonly ConditionalWeakTable<Inventory, object> Inventories =
            new ConditionalWeakTable<Inventory, object>();
        /// <summary>
        /// _native holds the custom-data string as it was loaded or last written here. Begin and
        /// Promote compare it with the live value to detect an outside change. _context must stay
        /// equal to the island context for Access to pass.
        /// </summary>
        private static Container _container;
        private static string _context = "", _native = "";
        /// <summary>
        /// The station's ZDO at load time. IsStation keeps treating the projected container as a
        /// station while an action is running, as long as this is set.
        /// </summary>
        private static ZDO _actor;
        private static Player _owner;
        /// <summary>
        /// The world UID at load. IsPrivate and Promote reject the projection if the current world
        /// differs.
        /// </summary>
        private static long _world;
        private static Inventory _inventory;
        /// <summary>
        /// _bookState and _bookRevision record which state object and revision the cached _book was
        /// built from.
        /// </summary>
        private static PrivateRunicChestState _state, _bookState;
        /// <summary>
        /// The stock dictionary last returned by BookCache. When the cache hands back the same
        /// instance, the existing _book is reused without being rebuilt.
        /// </summary>
        private static Dictionary<string, PrivateRunicBookCache<RunePreview>.Stock> _bookStock;
        private static Dictionary<string, Balance> _book;
        private static readonly PrivateRunicBookCache<RunePreview> BookCache =
            new PrivateRunicBookCache<RunePreview>();
        /// <summary>
        /// The value -1 can never equal a real state revision, so the first ReadBook after Close
        /// always rebuilds.
        /// </summary>
        private static long _bookRevision = -1L;
        /// <summary>
        /// _opening is set by a load and cleared by OpenProjection after Show. While it is set,
        /// IsPrivate accepts the container before the GUI shows it, and IsOpen reports false.
        /// _failed pauses the projection until recovery clears it.
        /// </summary>
        private static bool _opening, _failed;
        /// <summary>
        /// The value is 0 when idle, 1 inside an outer action frame, and higher for each nested
        /// frame opened by native code that re-enters an action.
        /// </summary>
        private static int _depth;
        /// <summary>
        /// The current outer frame. Nested frames and callbacks flag NativeFailure on it.
        /// </summary>
        private static ActionFrame _action;
        private static string _lastWarning = "";
        /// <summary>
        /// _warningAt throttles repeated warnings. _accessAt is the next unscaled time at which
        /// Tick rechecks Access, at a half-second interval.
        /// </summary>
        private static float _warningAt, _accessAt;
        internal static bool Busy => _depth != 0;
        /// <summary>
        /// True while a failure is pending or the stored state still carries a pending receipt.
        /// </summary>
        internal static bool SwitchPending => _failed || _state?.PendingReceipt == true;
        internal static string FailureReason => _failed ? _lastWarning : "";
        internal static bool HasProjection(Container container)
        {
            return container != null && ReferenceEquals(_container, container);
        }
        internal static Container Active => _container;
        /// <summary>
        /// Reads the container the native inventory GUI currently shows, through its private field.
        /// It is null when there is no GUI.
        /// </summary>
        internal static Container Shown =>
            InventoryGui.instance == null
                ? null
                : Current.GetValue(InventoryGui.instance) as Container;

        /// <summary>
        /// Decides whether a container belongs to this system, regardless of whether it is private
        /// right now. Several patches use it to take over or suppress native behaviour.
        /// </summary>
        internal static bool IsStation(Container container)
        {
            // During an action the projected container keeps counting as a station even if its
            // network view would fail the checks below, so End can still finish.
            if (Busy && ReferenceEquals(_container, container) && _actor != null)
                return true;
            if (PrivateBeyondAnvil.IsStation(container))
                return true;
            var view = container == null ? null : container.GetComponent<ZNetView>();
            var zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            // Requires both the island-service match and the prefab hash of the vault prefab name.
            // Either one alone is not enough.
            return zdo != null && Pov6IslandServices.Matches(zdo, "runechest")
                && zdo.GetPrefab() == "PT_RuneVault".GetStableHashCode();
        }

        /// <summary>
        /// Anvil stations are handled only when the runic session routes them. Every other station
        /// that passes IsStation is handled directly.
        /// </summary>
        internal static bool Handles(Container container)
        {
            return IsStation(container)
                && (!PrivateBeyondAnvil.IsStation(container)
                    || PrivateRunicSession.Routes(container, true));
        }

        /// <summary>
        /// True only for the loaded container while every ownership and presence condition holds.
        /// Most patches gate on it.
        /// </summary>
        internal static bool IsPrivate(Container container)
        {
            if (container == null || !ReferenceEquals(_container, container)
                || _inventory == null || _state == null || _owner == null)
                return false;
            // During an action the rechecks are skipped, so a moving player or a closing GUI
            // cannot switch the projection off halfway through Begin and End.
            if (Busy)
                return true;
            // The player must be the local, living, non-teleporting player with the stored
            // character ID, in the same world and within 8 units. The GUI must show the container
            // unless the projection is still opening.
            return container != null && _owner != null && IsStation(container)
                && ReferenceEquals(_owner, Player.m_localPlayer)
                && _owner.GetPlayerID() == _state.character
                && ZNet.instance != null && ZNet.instance.GetWorldUID() == _world
                && !_owner.IsDead() && !_owner.IsTeleporting() && !_owner.InCutscene()
                && Vector3.Distance(_owner.transform.position,
                    container.transform.position) < 8f
                && (_opening || ReferenceEquals(Shown, container));
        }
        internal static bool IsOpen(Container container)
        {
            return IsPrivate(container) && !_opening;
        }
        /// <summary>
        /// Admits native callbacks only inside an outer frame of a healthy projection. Nested
        /// frames leave Outer false on their own objects, but _action is still the outer frame.
        /// </summary>
        internal static bool NativeActionAdmitted(Container container)
        {
            return IsPrivate(container) && Busy
                && _action?.Outer == true && !_failed;
        }

        /// <summary>
        /// Checks every reflected member and its exact shape. OpenProjection calls it after Close
        /// and before loading anything.
        /// </summary>
        internal static void Validate()
        {
            // Pov6Compatibility.Require runs first, so its own requirement check happens before
            // any member is inspected.
            Pov6Compatibility.Require(Name);
            if (Current == null || CloseContainer == null || ClearDrag == null
                || DragInventory == null || DragItem == null || DragAmount == null
                || DragAmount.FieldType != typeof(int))
                throw new MissingMemberException("Personal runic chest native inventory callbacks are unavailable.");
            if (CheckAccess == null || CheckAccess.IsStatic
                || CheckAccess.ReturnType != typeof(bool))
                throw new MissingMethodException("Personal runic chest access check is unavailable.");
            if (StoreBusy == null || StoreBusy.IsStatic || StoreBusy.FieldType != typeof(bool))
                throw new MissingFieldException("Personal runic chest native action guard is unavailable.");
            if (InventoryChanged == null || InventoryChanged.IsStatic
                || InventoryChanged.ReturnType != typeof(void))
                throw new MissingMethodException("Personal runic chest native inventory change callback is unavailable.");
            if (WindowBuiltSpace == null || !WindowBuiltSpace.IsStatic
                || WindowBuiltSpace.FieldType != typeof(float)
                || CellId == null || CellId.IsStatic || CellId.FieldType != typeof(string))
                throw new MissingFieldException("Personal runic chest native cell layout is unavailable.");
        }
        /// <summary>
        /// Anvil stations go through the runic session. Every other station opens the projection
        /// directly.
        /// </summary>
        internal static bool Open(Container container, Player player)
        {
            if (!PrivateBeyondAnvil.IsStation(container))
                return OpenProjection(container, player);
            return PrivateRunicSession.Open(container, player);
        }

        /// <summary>
        /// Returns false without throwing. A refused precondition returns false quietly, and a
        /// thrown error also closes the projection and reports the error through Notice. When show
        /// is false, _opening is still cleared, so IsPrivate then needs the GUI to show the
        /// container.
        /// </summary>
        internal static bool OpenProjection(Container container, Player player, bool show = true)
        {
            try
            {
                // Another private workshop must be this same container and compatible with the
                // projection. Busy rejects opening while an action is running.
                if (!Handles(container)
                    || (PrivateBeyondAnvil.Active != null
                        && (!ReferenceEquals(PrivateBeyondAnvil.Active, container)
                            || !PrivateRunicSession.CompatibleProjection(container, player)))
                    || !ReferenceEquals(player, Player.m_localPlayer) || Busy
                    || player.IsDead() || player.IsTeleporting()
                    || player.InCutscene())
                    return false;
                // The private-area check runs with its flag set here and cleared in Access, and
                // the native container access is checked for the player's ID.
                if (!PrivateArea.CheckAccess(container.transform.position, 0f, true, false)
                    || !NativeAccess(container, player.GetPlayerID()))
                    return false;
                var view = container.GetComponent<ZNetView>();
                var actor = view.GetZDO();
                var context = Pov6IslandTransactions.LocalContext?.Invoke(actor) ?? "";
                // These cases throw instead of returning false, so the catch below shows the
                // player the message through Notice.
                if (context.Length == 0 || Blocked(player))
                    throw new InvalidOperationException("Finish your saved operations and wait for this personal runic chest to be ready.");

                // The previous projection is cleared before the new one loads, so no field of an
                // old chest can mix with the new state.
                Close();
                Validate();
                PrivateRunicSession.EnsureRuneStore(container);
                LoadProjection(player, container, actor, context);
                if (show)
                    InventoryGui.instance.Show(container);
                // This is cleared only after Show, so IsPrivate moves from the opening allowance
                // to the shown-container check.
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
        /// Every check runs before any static field is assigned. A record that cannot be read
        /// exactly therefore throws and leaves no half-loaded projection behind.
        /// </summary>
        private static void LoadProjection(
            Player player, Container container, ZDO actor, string context)
        {
            // A missing key starts a fresh state. An existing but empty key still goes through
            // Read.
            var native = player.m_customData.TryGetValue(Key, out var raw) ? raw : "";
            var state = player.m_customData.ContainsKey(Key)
                ? PrivateRunicChestState.Read(native, player.GetPlayerID())
                : PrivateRunicChestState.New(player.GetPlayerID());
            var inventory = new Inventory(Name, container.m_bkg, 1, 1);
            if (state.target.Length > 0)
            {
                inventory.Load(new ZPackage(Convert.FromBase64String(state.target)));
                // The stored target must load as at most one item and serialize back to exactly
                // the same base64. Any field the game drops or changes on load makes the strings
                // differ.
                if (inventory.NrOfItems() > 1 || SaveInventory(inventory) != state.target)
                    throw new InvalidDataException(
                        "Stored native target could not be read exactly; its original is retained.");
            }
            // Every batch must restore, and RestoreItem itself requires an exact round trip. The
            // restored prefab name must also equal the batch id.
            foreach (var batch in state.batches)
            {
                if (RestoreItem(batch.item).m_dropPrefab.name != batch.id)
                    throw new InvalidDataException(
                        "Stored native rune identity differs; original retained.");
            }
            // All projection fields are assigned together, after all validation has passed.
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
            // The first periodic Access check is delayed by half a second after opening.
            _accessAt = Time.unscaledTime + 0.5f;
            // Adding the same inventory twice would throw, but a new Inventory is created on every
            // load.
            Inventories.Add(inventory, new object());
        }
        /// <summary>
        /// Driven from the RefreshView postfix. It does nothing while an action is running, so
        /// Close is never triggered during Begin and End.
        /// </summary>
        internal static void Tick()
        {
            if (_container == null || Busy)
                return;
            // A failed projection is closed here, so it does not stay on screen after End or the
            // book reader sets _failed.
            if (!IsPrivate(_container) || !InventoryGui.IsVisible() || _failed)
            {
                Close();
                return;
            }
            // Throttles the reflection-based access checks to once per half second.
            if (Time.unscaledTime < _accessAt)
                return;
            _accessAt = Time.unscaledTime + 0.5f;
            if (!Access())
            {
                // A purchase in progress may ask to keep the view open even though access is
                // currently refused.
                if (PrivateRunicChestPurchaseContext.KeepView?.Invoke(_container) != true)
                    Close();
            }
        }
        /// <summary>
        /// Calls the container's private CheckAccess(long) through reflection. Validate has already
        /// confirmed it is an instance method returning bool.
        /// </summary>
        private static bool NativeAccess(Container container, long owner)
        {
            return (bool)CheckAccess.Invoke(container, new object[] { owner });
        }

        /// <summary>
        /// Reads the native Store's Busy flag, which WithStoreBusy sets around every private
        /// mutation.
        /// </summary>
        private static bool NativeBusy(Container container)
        {
            return (bool)StoreBusy.GetValue(container.GetComponent<Store>());
        }

        /// <summary>
        /// Raises the native store's Busy flag around the action so native rune code sees the store
        /// as occupied. The flag is lowered again even if the action throws.
        /// </summary>
        private static void WithStoreBusy(Container container, Action action)
        {
            var store = container.GetComponent<Store>();
            // Not reentrant: a nested call on the same store throws instead of running the action.
            if ((bool)StoreBusy.GetValue(store))
                throw new InvalidOperationException("The personal runic chest is already applying a rune.");
            StoreBusy.SetValue(store, true);
            try { action(); }
            finally { StoreBusy.SetValue(store, false); }
        }

        /// <summary>
        /// Copies the fields to locals before checking them. The island context must still equal
        /// the one captured at load, and it must not be empty.
        /// </summary>
        private static bool Access()
        {
            var container = _container;
            var owner = _owner;
            return container != null && owner != null && !_failed
                && PrivateArea.CheckAccess(container.transform.position, 0f, false, false)
                && NativeAccess(container, owner.GetPlayerID())
                && (Pov6IslandTransactions.LocalContext?.Invoke(
                    container.GetComponent<ZNetView>().GetZDO()) ?? "") == _context
                && _context.Length > 0;
        }
        /// <summary>
        /// Does nothing while the session defers the close or while an action is running. Otherwise
        /// it shuts the native container and resets every projection field.
        /// </summary>
        internal static void Close()
        {
            if (PrivateRunicSession.DeferProjectionClose(_container))
                return;
            if (Busy)
                return;
            var container = _container;
            try
            {
                // Native UI is touched only when the GUI actually shows this container, so closing
                // a projection opened for a purchase leaves another container on screen alone.
                if (container != null && InventoryGui.instance != null
                    && ReferenceEquals(Shown, container))
                {
                    // Clearing the drag first drops any item still held from the projection before
                    // the native container closes.
                    ClearDrag.Invoke(InventoryGui.instance, new object[] { null, null, 1 });
                    CloseContainer.Invoke(InventoryGui.instance, null);
                }
            }
            finally
            {
                // The nested finally blocks reset the fields even if the native close or the
                // ViewHide hook throws.
                try { ViewHide?.Invoke(); }
                finally
                {
                    _container = null;
                    _actor = null;
                    _owner = null;
                    _inventory = null;
                    _state = null;
                    _context = _native = "";
                    _world = 0L;
                    _accessAt = 0f;
                    _opening = _failed = false;
                    _book = null;
                    _bookState = null;
                    _bookRevision = -1L;
                    _bookStock = null;
                    BookCache.Clear();
                }
            }
        }
        /// <summary>
        /// Also abandons any open retirement scan and disposes its file enumerator.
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
        /// Called for the dismissed local player. Besides closing, it drops the current action
        /// frame, clears the failure flag and restarts the retirement scan.
        /// </summary>
        internal static void DismissalCheckpointed(Player player)
        {
            if (!ReferenceEquals(player, Player.m_localPlayer))
                return;
            Close();
            _action = null;
            _failed = false;
            _completedActions?.Dispose();
            _completedActions = null;
            _completedOwner = 0L;
            _completedScanState = null;
        }
        internal static bool OwnsInventory(Inventory inventory)
        {
            return inventory != null && Inventories.TryGetValue(inventory, out _);
        }
        /// <summary>
        /// Any station that is not private receives the empty sealed inventory instead.
        /// </summary>
        internal static Inventory Projected(Container container)
        {
            return !IsPrivate(container) ? Sealed : _inventory;
        }
        /// <summary>
        /// Builds the Balance map that the native window reads. A station that is not private
        /// yields an empty map.
        /// </summary>
        internal static Dictionary<string, Balance> ReadBook(Container container)
        {
            if (!IsPrivate(container))
                return new Dictionary<string, Balance>(StringComparer.Ordinal);
            // First cache level: the same state object at the same revision with a built book
            // returns at once.
            if (ReferenceEquals(_bookState, _state) && _bookRevision == _state.revision
                && _book != null)
                return _book;
            // Second cache level: BookCache may hand back the same stock instance for unchanged
            // batches. In that case the current book is reused even though the revision moved.
            var stock = BookCache.Read(_state.batches, CreateRunePreview);
            _bookState = _state;
            _bookRevision = _state.revision;
            if (ReferenceEquals(_bookStock, stock) && _book != null)
                return _book;
            var book = new Dictionary<string, Balance>(StringComparer.Ordinal);
            // Each Balance carries the batch-cache count and the preview's shared sample and
            // lazily packed payload.
            foreach (var entry in stock)
            {
                var preview = entry.Value.Preview;
                book.Add(entry.Key, new Balance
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
        /// Keys each batch by Slot, so Recreation and Mirror runes appear under the marked slot ids
        /// and all other runes under their prefab name.
        /// </summary>
        private static (string, RunePreview) CreateRunePreview(
            PrivateRunicChestState.Batch batch)
        {
            var item = RestoreItem(batch.item);
            if (item.m_dropPrefab.name != batch.id)
                throw new InvalidDataException(
                    "Stored native rune identity differs; original retained.");
            // The identity check above repeats LoadProjection's check, because batches added later
            // are validated here too.
            return (Slot(item), new RunePreview(item));
        }

        /// <summary>
        /// Holds one restored sample per book key and packs it into a one-slot inventory payload
        /// only when Packed is first read.
        /// </summary>
        private sealed class RunePreview
        {
            internal readonly ItemData Sample;
            private string _packed;

            internal RunePreview(ItemData sample)
            {
                Sample = sample;
            }

            internal string Packed
            {
                get
                {
                    if (_packed != null)
                        return _packed;
                    // Clone before packaging rather than mutating the shared
                    // sample. The rendered payload is memoized.

                    var packer = new Inventory(Name, null, 1, 1);
                    // Packs a clone into a fresh 1x1 inventory, so the shared sample keeps its
                    // position and owner.
                    packer.AddItem(Sample.Clone(), new Vector2i());
                    return _packed = SaveInventory(packer);
                }
            }
        }

        /// <summary>
        /// Per-action bookkeeping. Outer frames carry snapshots and the evidence record, while
        /// nested frames only carry the route claim that End disposes.
        /// </summary>
        internal sealed class ActionFrame
        {
            /// <summary>
            /// True for the frame that Begin created at depth zero. Only it commits results in End.
            /// </summary>
            internal bool Outer;
            /// <summary>
            /// An ordinary frame, as decided by PrivateWorkshopSavePolicy, may finish without
            /// evidence files unless it is promoted.
            /// </summary>
            internal bool Ordinary;
            /// <summary>
            /// Set once the start evidence and the pending intent file are written. StartEvidence
            /// never writes them twice for one frame.
            /// </summary>
            internal bool DurableStarted;
            /// <summary>
            /// Once set, every later Promote on this frame throws, and End records the action as
            /// failed.
            /// </summary>
            internal bool PromotionFailed;
            /// <summary>
            /// Promote refuses to run on a different managed thread from the one that began the
            /// action.
            /// </summary>
            internal int SaveThread;
            /// <summary>
            /// Set when native code threw or changed holdings after a refused step. End treats it
            /// as a failure only if property or bag actually changed.
            /// </summary>
            internal bool NativeFailure;
            /// <summary>
            /// Set once custom data holds this action's outcome or failure snapshot.
            /// CaptureFailedProjection then no longer runs, and PromoteOrdinaryBeforeSave skips the
            /// frame.
            /// </summary>
            internal bool ActualAssigned;
            internal bool CheckpointAttempted;
            internal bool CheckpointSucceeded;
            /// <summary>
            /// UseSelf requires the checkpoint and this completion flag before it uses a withdrawn
            /// rune.
            /// </summary>
            internal bool CompletionWritten;
            internal PrivateRunicSession.RouteScope Route;
            /// <summary>
            /// A GUID in the N format. It names the tx evidence files and the receipt entry.
            /// </summary>
            internal string Id = "";
            internal string Property = "";
            /// <summary>
            /// The base64 bag and the serialized state captured at Begin. End compares against them
            /// to decide between changed and no-change.
            /// </summary>
            internal string Bag = "";
            internal string Native = "";
            internal string CraftSnapshot = "";
            /// <summary>
            /// The start record. Its digest links the result, the done file and the pending receipt
            /// back to this intent.
            /// </summary>
            internal JObject Started = new JObject();
            /// <summary>
            /// Receipts as they were before Promote added a pending entry. End restores them so the
            /// comparison ignores that bookkeeping.
            /// </summary>
            internal Dictionary<string, string> PriorReceipts =
                new Dictionary<string, string>(StringComparer.Ordinal);
            internal string Error = "";
        }
        /// <summary>
        /// Runs the action inside an action frame. If Begin refuses, the action is not run at all.
        /// Errors are rethrown after End has recorded them.
        /// </summary>
        internal static void Execute(Container container, string kind, Action action)
        {
            // Does nothing while the marketplace ledger is mutating.
            if (MarketplaceLedger.Mutating) return;
            // Without local authority the action may be deferred. The deferred callback calls
            // Execute again with the same arguments.
            if (!ServerCharacterOperations.LocalAuthority(Player.m_localPlayer)
                && PrivateRunicSession.DeferServerAction(container, true, kind,
                    () => Execute(container, kind, action)))
                return;
            var frame = Begin(container, kind);
            if (frame == null)
                return;
            Exception failure = null;
            // The caught exception is passed to End so the frame is finished as failed, then
            // rethrown unchanged.
            try { action(); }
            catch (Exception error) { failure = error; throw; }
            finally { End(frame, failure); }
        }
        /// <summary>
        /// Reports the innermost error. A failed projection also tells the session, and an
        /// identical message is suppressed for 10 seconds.
        /// </summary>
        private static void Notice(Exception error)
        {
            var message = error.GetBaseException().Message;
            // Runs before the throttle, so the session hears about every failure even when the
            // on-screen message is suppressed.
            if (_failed)
                PrivateRunicSession.NotifyFailure(_container, _owner, message);
            if (message == _lastWarning && Time.unscaledTime < _warningAt)
                return;
            _lastWarning = message;
            _warningAt = Time.unscaledTime + 10f;
            Debug.LogWarning("Personal runic chest paused; property/evidence retained: " + message);
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                L.Resolve(message));
        }
        internal static void DenyUse()
        {
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                L.Text("Withdraw stored equipment before using or dropping it."));
        }

        /// <summary>
        /// Gatekeeper for native slot clicks on a private projection. It refuses moves the
        /// projection cannot hold and limits the check to items about to enter the chest.
        /// </summary>
        internal static bool SelectionAllowed(InventoryGui gui, InventoryGrid grid,
            ItemData item, InventoryGrid.Modifier modifier)
        {
            if (_inventory == null || _owner == null)
                return false;
            var held = DragItem.GetValue(gui) as ItemData;
            var source = DragInventory.GetValue(gui) as Inventory;
            // Dragging from any other projection inventory, such as one left from an earlier
            // visit, is refused with the use warning.
            if (source != null && OwnsInventory(source) && !ReferenceEquals(source, _inventory))
            {
                DenyUse(); return false;
            }
            // Dropping the held stored target onto an occupied player slot would swap items, so
            // only empty slots or shift-click are accepted.
            if (held != null && ReferenceEquals(source, _inventory)
                && ReferenceEquals(grid.GetInventory(), _owner.GetInventory()) && item != null)
            {
                _owner.Message(MessageHud.MessageType.Center,
                    "Choose an empty inventory slot or shift-click to withdraw the stored target.");
                return false;
            }
            // The incoming item is either the item dragged from the player's bag onto the chest,
            // or the clicked item when shift-moving out of the player's bag. For example,
            // shift-clicking a sword in the bag with nothing held tests GrowthFits on that sword.
            var moved = held != null && ReferenceEquals(grid.GetInventory(), _inventory)
                && ReferenceEquals(source, _owner.GetInventory()) ? held
                : held == null && modifier == InventoryGrid.Modifier.Move
                    && ReferenceEquals(grid.GetInventory(), _owner.GetInventory()) ? item
                    : null;
            // Runes are always accepted here, because Deposit checks its own size bound.
            return moved == null || Currency(moved) || GrowthFits(moved);
        }
        /// <summary>
        /// Checks that the serialized state stays within 2095104 UTF-8 bytes with the incoming item
        /// as target, or with the current target when none is given. Any rule break is reported
        /// through Notice and returns false.
        /// </summary>
        internal static bool GrowthFits(ItemData incoming = null, bool crafting = false)
        {
            try
            {
                if (_state == null || _inventory == null)
                    return false;
                // Works on a copy, so a rejected item never touches the live state.
                var preview = _state.Copy();
                if (incoming != null)
                {
                    // Only a single unequipped, non-stackable, non-quest item may become the
                    // target.
                    if (incoming.m_equipped
                        || incoming.m_shared.m_maxStackSize != 1 || incoming.m_stack != 1
                        || incoming.m_shared.m_questItem)
                        throw new InvalidOperationException(
                            "Place one unequipped equipment item in the target slot.");
                    var preview_inventory = new Inventory(Name, null, 1, 1);
                    preview_inventory.AddItem(incoming.Clone(), new Vector2i());
                    preview.target = SaveInventory(preview_inventory);
                }
                else
                    preview.target = SaveInventory(_inventory);
                // Measures the serialized copy in UTF-8 bytes, the same measure Deposit and
                // PurchaseUnavailable use.
                var bytes = Encoding.UTF8.GetByteCount(preview.Write());
                // While crafting, space is reserved for the target growing to 349528 characters.
                // With a 100000-character target the reserve is 249528, so the rest of the state
                // must stay at or below 1845576 bytes.
                var reserve = crafting ? (349528 - preview.target.Length) : 0;
                if (bytes + reserve > 2095104)
                    throw new InvalidOperationException("Personal runic chest storage is full; withdraw stored property before adding or applying runes.");
                return true;
            }
            catch (Exception error) { Notice(error); return false; }
        }
        /// <summary>
        /// The bound applies to the raw package before encoding. Base64 grows it by a third, so
        /// 262144 bytes become at most 349528 characters, the figure GrowthFits reserves.
        /// </summary>
        internal static string SaveInventory(Inventory inventory)
        {
            var package = new ZPackage();
            inventory.Save(package);
            var bytes = package.GetArray();
            // Throwing here keeps an oversized target out of both evidence and custom data.
            if (bytes.Length > 262144)
                throw new InvalidDataException("Stored native inventory exceeds its supported bound.");
            return Convert.ToBase64String(bytes);
        }
        /// <summary>
        /// The same encoding as SaveInventory, but with the larger bag bound. Exceeding it aborts
        /// Begin before any action starts.
        /// </summary>
        private static string SaveBag(Inventory inventory)
        {
            var package = new ZPackage();
            inventory.Save(package);
            var bytes = package.GetArray();
            if (bytes.Length > 1048576)
                throw new InvalidDataException("Character inventory exceeds the personal chest evidence bound; no action was started.");
            return Convert.ToBase64String(bytes);
        }

        /// <summary>
        /// Encodes one rune as prefab name, then a version byte, then the item data. The stack is
        /// forced to 1, so equal runes with different stack sizes produce the same payload and the
        /// batch count holds the quantity.
        /// </summary>
        private static string SaveItem(ItemData source)
        {
            if (source.m_dropPrefab == null)
                throw new InvalidDataException("Stored rune has no native saved identity.");
            var item = source.Clone();
            // The clone is changed instead of the source, so the caller's stack is left untouched.
            item.m_stack = 1;
            var package = new ZPackage();
            package.Write(item.m_dropPrefab.name);
            package.Write((byte)110);
            // The version byte written just before this is the one RestoreItem requires when it
            // reads the payload back.
            item.Save(package);
            var bytes = package.GetArray();
            if (bytes.Length > 262144)
                throw new InvalidDataException("Stored native rune exceeds its supported bound.");
            return Convert.ToBase64String(bytes);
        }
        /// <summary>
        /// Reverses SaveItem. The result is accepted only when every byte is consumed and saving it
        /// again reproduces the stored string exactly.
        /// </summary>
        private static ItemData RestoreItem(string raw)
        {
            var bytes = Convert.FromBase64String(raw);
            if (bytes.Length > 262144)
                throw new InvalidDataException("Stored native rune exceeds its supported bound.");
            var package = new ZPackage(bytes);
            var id = package.ReadString();
            var version = package.ReadByte();
            var prefab = ObjectDB.instance.GetItemPrefab(id);
            var drop = prefab == null ? null : prefab.GetComponent<ItemDrop>();
            // Rejects an empty or over-long name, any other version byte, and a prefab missing
            // from the object database.
            if (id.Length == 0 || id.Length > 128 || version != 110 || drop == null)
                throw new InvalidDataException("A supplying native item is unavailable; its stored original is retained.");
            var item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            // Loads into a clone of the prefab's item data. The returned hash must match the
            // stored name below.
            var hash = ItemData.Load(package, item, (Version.Item)version);
            // Besides the exact round trip, a stored rune must have a stack of 1, a quality of at
            // least 1 and a finite durability.
            if (hash != id.GetStableHashCode() || item.m_stack != 1 || item.m_quality < 1
                || !float.IsFinite(item.m_durability) || package.GetPos() != package.Size()
                || SaveItem(item) != raw)
                throw new InvalidDataException("A stored native item could not be read exactly; its original is retained.");
            return item;
        }

        /// <summary>
        /// Mirror is tested first. Any rune that is neither type is keyed by its prefab name.
        /// </summary>
        private static string Slot(ItemData item)
        {
            return MirrorRune.Is(item) ? MirroringSlot
                : RecreationRune.Is(item) ? RecreationSlot : item.m_dropPrefab.name;
        }

        /// <summary>
        /// Finds the first batch for a book key, restoring each candidate to confirm its slot. A
        /// restore failure therefore throws to the caller.
        /// </summary>
        private static PrivateRunicChestState.Batch BatchFor(string slot)
        {
            var state = _state;
            // Marked slots require the batch id to be the shared prefab id and the restored rune
            // to map to the requested slot. Other slots require the id to equal the slot.
            return state == null ? null
                : state.batches.FirstOrDefault(batch => (MarkedSlot(slot)
                    ? batch.id == "PT_GreatRuneOfFate" : batch.id == slot)
                    && Slot(RestoreItem(batch.item)) == slot);
        }
        /// <summary>
        /// Marked runes count only when their type supports them. Every other item uses the rune
        /// chest's own currency test. Null items and items with no prefab are excluded.
        /// </summary>
        internal static bool Currency(ItemData item)
        {
            if (item?.m_dropPrefab != null)
                return MirrorRune.Is(item) ? MirrorRune.IsSupported(item)
                    : RecreationRune.Is(item) ? RecreationRune.IsSupported(item)
                    : PassiveTree.RuneChest.Currency(item);
            return false;
        }

        /// <summary>
        /// Marked runes are refused for stored application. Any other custom-data entry must be the
        /// origin key or match the prefab's default value exactly.
        /// </summary>
        private static bool SupportedApplication(ItemData rune)
        {
            if (RecreationRune.Is(rune) || MirrorRune.Is(rune))
                return false;
            var native = rune.m_dropPrefab.GetComponent<ItemDrop>()?.m_itemData?.m_customData;
            // A rune with no custom data at all passes.
            return rune.m_customData == null || rune.m_customData.All(pair =>
                pair.Key == "mellarel.beyond.origin.v1"
                || (native != null && native.TryGetValue(pair.Key, out var expected)
                    && expected == pair.Value));
        }
        /// <summary>
        /// All evidence for a character lives in a prc folder inside that character's Beyond data
        /// directory.
        /// </summary>
        private static string Folder(long character)
        {
            return Path.Combine(BeyondDataPaths.Character(character), "prc");
        }
        /// <summary>
        /// The single pending intent file. File.Replace in WriteEvidence keeps its previous version
        /// as p.json.bak.
        /// </summary>
        private static string Pending(long character)
        {
            return Path.Combine(Folder(character), "p.json");
        }
        /// <summary>
        /// Per-action files are tx/&lt;id&gt; plus a suffix: .s start, .r result, .d done, and .f
        /// failure snapshot.
        /// </summary>
        private static string Artifact(long character, string id, string suffix)
        {
            return Path.Combine(Folder(character), "tx", id + suffix);
        }
        /// <summary>
        /// Returns the SHA-256 of the UTF-8 text as 64 uppercase hex characters with the dashes
        /// removed.
        /// </summary>
        private static string Digest(string value)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(
                    Encoding.UTF8.GetBytes(value))).Replace("-", "");
        }
        /// <summary>
        /// Returns true when a new action must wait. That is the case while the server is not
        /// ready, an action is running, a failure is pending, a receipt is pending, or the latest
        /// intent is not proved complete. Read and parse errors also block.
        /// </summary>
        internal static bool Blocked(Player player)
        {
            // Without local authority, one of readiness or a local checkpoint must be present.
            if (!ServerCharacterOperations.LocalAuthority(player)
                && !ServerCharacterOperations.Ready(player)
                && !ServerCharacterOperations.LocalCheckpointed(player))
                return true;
            try
            {
                // A failure blocks only its own owner, so another player's projection is
                // unaffected.
                if (Busy || (_failed && ReferenceEquals(_owner, player)))
                    return true;
                var character = player.GetPlayerID();
                var pending = Pending(character);
                var state = player.m_customData.TryGetValue(Key, out var native)
                    ? PrivateRunicChestState.Read(native, character) : null;
                // Read may throw for malformed data, and the catch below turns that into a block.
                if (state?.PendingReceipt == true)
                    return true;
                RequireFamily(pending);
                // No pending intent means nothing is outstanding. Interrupted writes were already
                // rejected by RequireFamily just above.
                if (!File.Exists(pending))
                    return false;
                var start = Evidence(pending);
                var id = IntentId(start, character);
                var started = Artifact(character, id, ".s");
                var result = Artifact(character, id, ".r");
                RequireFamily(started);
                RequireFamily(result);
                // A start file that is missing or differs, or a missing result, means the intent
                // never reached a result, so it blocks.
                if (!File.Exists(started) || !JToken.DeepEquals(Evidence(started), start)
                    || !File.Exists(result))
                    return true;
                var proof = Evidence(result);
                // The result must name this character, this id and the start's stash, and carry
                // the digest of the exact start record.
                if (proof["schema"]?.Value<int>() != 1
                    || proof["character"]?.Value<long>() != character
                    || proof["id"]?.Value<string>() != id
                    || proof["stash"]?.Value<string>() != start["stash"]?.Value<string>()
                    || proof["revision"]?.Value<long>() is null
                    || proof["started"]?.Value<string>() !=
                        Digest(start.ToString(Formatting.None)))
                    return true;
                var kind = proof["kind"]?.Value<string>() ?? "";
                var outcome = Digest(proof.ToString(Formatting.None));
                // Any unknown result kind blocks.
                if (kind != "no-change" && kind != "changed" && kind != "failed")
                    return true;
                // The result revision is exactly one past the start. A start at revision 4 needs a
                // result at 5. The checked addition throws on overflow, and the catch then blocks.
                var revision = checked((long)start["revision"] + 1L);
                if (proof["revision"]?.Value<long>() != revision)
                    return true;
                // Acknowledged means the current state already sits at that revision and stash and
                // holds a done receipt matching the result digest.
                var acknowledged = state != null
                    && state.stash == proof["stash"]?.Value<string>()
                    && state.revision == proof["revision"]?.Value<long>()
                    && state.receipts.TryGetValue(id, out var receipt)
                    && receipt == "done:" + outcome;
                var done = Artifact(character, id, ".d");
                RequireFamily(done);
                // Even an acknowledged result blocks until its done file exists.
                if (!File.Exists(done))
                    return true;
                var donation = Evidence(done);
                // The done file must carry the expected key count for its kind and mirror the
                // result's stash, start digest, result digest, kind and revision.
                if (!CompletedResultKind(kind, donation, start)
                    || donation["schema"]?.Value<int>() != 1
                    || donation["character"]?.Value<long>() != character
                    || donation["stash"]?.Value<string>() != proof["stash"]?.Value<string>()
                    || donation["started"]?.Value<string>() != proof["started"]?.Value<string>()
                    || donation["result"]?.Value<string>() != outcome
                    || donation["kind"]?.Value<string>() != kind
                    || donation["revision"]?.Value<long>() != proof["revision"]?.Value<long>())
                    return true;
                // A no-change result must carry the bag and property from the start unchanged.
                if (kind == "no-change"
                    && (proof["bag"]?.Value<string>() != start["bag"]?.Value<string>()
                        || proof["property"]?.Value<string>() != start["property"]?.Value<string>()))
                    return true;
                // A fully proved intent still blocks if the state neither acknowledges it nor
                // shows it as an older completed revision.
                return !acknowledged && (state == null
                    || !state.OlderCompletedProof(
                        character, proof["stash"]?.Value<string>() ?? "",
                        proof["revision"]?.Value<long>() ?? 0L));
            }
            catch (Exception error)
            {
                Notice(error);
                return true;
            }
        }
        /// <summary>
        /// Opens an action frame. At depth zero it validates the projection, snapshots property and
        /// bag, and builds the start record. Inside an existing action it only nests. Any refusal
        /// returns null, so callers skip their work.
        /// </summary>
        internal static ActionFrame Begin(Container container, string kind)
        {
            if (MarketplaceLedger.Mutating) return null;
            PrivateRunicSession.RouteScope routeClaim = null;
            try
            {
                if (!IsPrivate(container))
                    return null;
                // A required server that has not checkpointed this player refuses quietly, without
                // a notice.
                if (_owner != null && ServerCharacterOperations.Required
                    && !ServerCharacterOperations.LocalCheckpointed(_owner))
                    return null;
                var savePolicyReady = ServerCharacterOperations.Required
                    || (_owner != null && ServerCharacterOperations.SavedServerFence(_owner));
                var ordinary = PrivateWorkshopSavePolicy.Ordinary(kind, savePolicyReady,
                    Identify.Armed);
                // A nested call never snapshots again. If its kind is not ordinary, the outer
                // ordinary frame is promoted to durable evidence first.
                if (_depth > 0)
                {
                    // OnStackAll can call OnTakeAll before its terminal work
                    // and save. Use one outer boundary for the whole public
                    // operation; no property state is committed until the end.
                    if (!ordinary && _action?.Ordinary == true)
                        Promote(_action);
                    // The nested frame shares the outer action's commit. End only decrements the
                    // depth and releases its route for it.
                    _depth++;
                    return new ActionFrame
                    {
                        Route = PrivateRunicSession.Push(true)
                    };
                }
                // The session may refuse the action kind before any route claim is taken.
                if (!PrivateRunicSession.ActionAllowed(container, true, kind))
                    return null;
                // The route claim is disposed in the finally block unless it is handed to the
                // frame below.
                routeClaim = PrivateRunicSession.Push(true);
                // The owner must still have access and not be blocked, the character save must be
                // checkpointed, and the projection must be loaded.
                if (_owner == null || !Access() || Blocked(_owner)
                    || !CharacterSave.Checkpointed || _state == null || _inventory == null)
                    throw new InvalidOperationException("This personal runic chest is waiting for a saved operation. Its property is retained.");
                // Custom data must still equal the string loaded or last written here. Otherwise
                // another writer changed it and the action is refused.
                var native = _owner.m_customData.TryGetValue(Key, out var raw) ? raw : "";
                if (native != _native)
                    throw new InvalidDataException("Personal runic chest character data changed; close and reopen without moving items.");
                // Starting evidence will replace p.json and move the current one to the backup, so
                // an older backup must first be proved complete.
                RequireReplaceablePendingBackup(_owner.GetPlayerID(), _state);
                // The live target is saved into the state before Property is serialized, so the
                // snapshot includes it.
                _state.target = SaveInventory(_inventory);
                // The start record is created with every key already present, in a fixed order, so
                // its serialized form and digest are stable. It has 11 keys, which the recovery
                // paths check as start.Count.
                var frame = new ActionFrame
                {
                    Outer = true,
                    Ordinary = ordinary,
                    SaveThread = Environment.CurrentManagedThreadId,
                    Id = Guid.NewGuid().ToString("N"),
                    Property = _state.Write(),
                    Bag = SaveBag(_owner.GetInventory()),
                    Native = native,
                    PriorReceipts = new Dictionary<string, string>(
                        _state.receipts, StringComparer.Ordinal),
                    Started = new JObject
                    {
                        ["schema"] = 1,
                        ["id"] = null,
                        ["character"] = null,
                        ["world"] = null,
                        ["stash"] = null,
                        ["revision"] = null,
                        ["kind"] = null,
                        ["context"] = null,
                        ["native"] = null,
                        ["property"] = null,
                        ["bag"] = null
                    }
                };
                // The values are filled in afterwards. This keeps the key order set by the
                // initializer.
                frame.Started["id"] = frame.Id;
                frame.Started["character"] = _owner.GetPlayerID();
                frame.Started["world"] = _world;
                frame.Started["stash"] = _state.stash;
                frame.Started["revision"] = _state.revision;
                frame.Started["kind"] = kind;
                frame.Started["context"] = _context;
                frame.Started["native"] = native;
                frame.Started["property"] = frame.Property;
                frame.Started["bag"] = frame.Bag;
                // Durable kinds write their start evidence and pending receipt before the native
                // work begins.
                if (!ordinary)
                    Promote(frame);
                // Ownership of the route claim moves to the frame, and the variable is cleared so
                // the finally block does not dispose it.
                frame.Route = routeClaim;
                routeClaim = null;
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
                routeClaim?.Dispose();
            }
        }
        /// <summary>
        /// Called before a character save. An ordinary frame that has not yet assigned its outcome
        /// is promoted, so the save captures a pending receipt rather than untracked changes.
        /// </summary>
        internal static void PromoteOrdinaryBeforeSave(Player player)
        {
            var frame = _action;
            if (frame?.Ordinary == true && !frame.ActualAssigned
                && ReferenceEquals(_owner, player))
            {
                if (frame.PromotionFailed)
                    throw new InvalidDataException(
                        "The personal runic chest save barrier failed; its actual property needs recovery.");
                Promote(frame, true);
            }
        }

        /// <summary>
        /// Makes a frame durable by writing start evidence, refreshing the target and storing a
        /// pending receipt in custom data. It can be called again with refresh so the stored state
        /// reflects later changes.
        /// </summary>
        private static void Promote(ActionFrame frame, bool refresh = false)
        {
            if (frame.PromotionFailed)
                throw new InvalidDataException(
                    "The personal runic chest save barrier failed; its actual property needs recovery.");
            // Already durable with no refresh requested means there is nothing left to do.
            if (frame.DurableStarted && !refresh)
                return;
            try
            {
                // The same thread, local player, profile, world, stash, context and custom-data
                // string as at Begin are all required. Any difference throws before anything is
                // written.
                if (_owner == null || _state == null || _inventory == null
                    || frame.SaveThread != Environment.CurrentManagedThreadId
                    || !ReferenceEquals(_owner, Player.m_localPlayer)
                    || Game.instance?.GetPlayerProfile()?.GetPlayerID() != _owner.GetPlayerID()
                    || ZNet.instance == null || ZNet.instance.GetWorld() == null
                    || ZNet.instance.GetWorldUID() != _world
                    || frame.Started["character"]?.Value<long>() != _owner.GetPlayerID()
                    || frame.Started["world"]?.Value<long>() != _world
                    || frame.Started["stash"]?.Value<string>() != _state.stash
                    || frame.Started["context"]?.Value<string>() != _context
                    || (_owner.m_customData.TryGetValue(Key, out var native) ? native : "") != _native)
                    throw new InvalidDataException("Personal runic chest ownership changed before its save barrier; actual property is retained.");
                // Evidence is written before custom data changes, so a saved pending receipt
                // always has a start file behind it.
                StartEvidence(frame);
                _state.target = SaveInventory(_inventory);
                // The pending receipt is the digest of the start record. Blocked and recovery tell
                // it apart from a done receipt.
                _state.Receipt(frame.Id, "pending:" +
                    Digest(frame.Started.ToString(Formatting.None)));
                // Custom data and _native are updated together, so later comparisons accept this
                // write.
                _owner.m_customData[Key] = _native = _state.Write();
            }
            catch
            {
                // Marks the frame so End records a failed result and any later promotion throws.
                frame.PromotionFailed = true;
                frame.NativeFailure = true;
                throw;
            }
        }
        /// <summary>
        /// Writes the immutable .s file and then the mutable pending file. The order leaves the
        /// start file in place before p.json points at it.
        /// </summary>
        private static void StartEvidence(ActionFrame frame)
        {
            if (frame.DurableStarted) return;
            // Immutable: a start file that already exists must be identical, otherwise the call
            // throws.
            WriteEvidence(Artifact(_owner.GetPlayerID(), frame.Id, ".s"),
                frame.Started, true);
            WriteEvidence(Pending(_owner.GetPlayerID()), frame.Started, false);
            frame.DurableStarted = true;
        }
        /// <summary>
        /// Finishes a frame. Nested frames only unwind. The outer frame commits by one of three
        /// paths: the ordinary fast path, the durable success path, or the failure path that
        /// checkpoints and throws.
        /// </summary>
        internal static void End(ActionFrame frame, Exception failure)
        {
            if (frame == null)
                return;
            // Any exception inside the action, even from a nested frame, marks the outer frame.
            if (failure != null && _action != null)
                _action.NativeFailure = true;
            // A nested frame decrements the depth and disposes its route. The outer frame commits
            // later.
            if (!frame.Outer)
            {
                _depth--;
                frame.Route?.Dispose();
                return;
            }
            try
            {
                if (_owner == null || _state == null || _inventory == null)
                    throw new InvalidDataException("Personal runic chest owner changed during an action.");
                // The target is saved into the state before the result is serialized, so changes
                // to the target are counted.
                _state.target = SaveInventory(_inventory);
                var result = _state.Copy();
                // Prior receipts stand in for the live ones, so a pending receipt added by Promote
                // does not count as a change.
                result.receipts = frame.PriorReceipts;
                var property = result.Write();
                var bag = SaveBag(_owner.GetInventory());
                // Either the stored property or the player's bag differing from the Begin snapshot
                // counts as changed.
                var changed = property != frame.Property || bag != frame.Bag;
                // Failure covers a thrown action, a failed promotion, or a native failure that
                // actually changed something. A native failure with no change still counts as
                // success.
                var finish = failure != null || frame.PromotionFailed
                    || (frame.NativeFailure && changed);
                // Ordinary success path: no evidence files are written. For example, an ordinary
                // action at revision 7 that changed the bag saves revision 8 with its earlier
                // receipts, and one that changed nothing keeps revision 7.
                if (frame.Ordinary && !frame.DurableStarted && !finish)
                {
                    _state.receipts = frame.PriorReceipts;
                    if (changed)
                        _state.revision = checked(_state.revision + 1L);
                    _owner.m_customData[Key] = _native = _state.Write();
                    frame.ActualAssigned = true;
                    return;
                }
                // The durable path first makes sure start evidence exists. For a frame that is
                // already durable this is a no-op.
                Promote(frame);
                // The result record has 9 keys, which the recovery checks use as proof.Count. Its
                // revision is one past the current one even for no-change.
                var payload = new JObject
                {
                    ["schema"] = 1,
                    ["id"] = frame.Id,
                    ["character"] = _owner.GetPlayerID(),
                    ["stash"] = _state.stash,
                    ["revision"] = checked(_state.revision + 1L),
                    ["started"] = Digest(frame.Started.ToString(Formatting.None)),
                    ["kind"] = finish ? "failed" : changed ? "changed" : "no-change",
                    ["property"] = property,
                    ["bag"] = bag
                };
                var result_digest = Digest(payload.ToString(Formatting.None));
                // The state moves to the result revision together with a pending receipt naming
                // the result digest. Both are in custom data before the .r file is written.
                _state.revision = checked(_state.revision + 1L);
                // The receipt is written while the result is still pending, so custom data saved
                // after a crash names the digest without claiming completion.
                _state.Receipt(frame.Id, "pending:" + result_digest);
                _owner.m_customData[Key] = _native = _state.Write();
                frame.ActualAssigned = true;
                // Immutable: retrying the same outcome is accepted, but a different outcome for
                // the same id throws.
                WriteEvidence(Artifact(_owner.GetPlayerID(), frame.Id, ".r"), payload, true);
                // A failed action is checkpointed with its pending receipt, then reported by
                // throwing. Nothing is replayed.
                if (finish)
                {
                    _failed = true;
                    frame.CheckpointAttempted = true;
                    // Commits while the receipt is still pending, so the saved character cannot
                    // look complete.
                    CharacterSave.Commit(_owner);
                    throw new InvalidDataException("The personal runic chest action did not finish. Actual property and exact recovery evidence were retained; no action was replayed.");
                }
                // The done receipt goes into custom data before the commit, so the saved character
                // records completion.
                _state.Receipt(frame.Id, "done:" + result_digest);
                _owner.m_customData[Key] = _native = _state.Write();
                try
                {
                    frame.CheckpointAttempted = true;
                    // CheckpointSucceeded is set only when Commit returns normally.
                    CharacterSave.Commit(_owner);
                    frame.CheckpointSucceeded = true;
                }
                catch
                {
                    // On commit failure the receipt goes back to pending, so memory never claims
                    // done without a saved checkpoint.
                    _state.Receipt(frame.Id, "pending:" + result_digest);
                    _owner.m_customData[Key] = _native = _state.Write();
                    throw;
                }
                // The .d file is written only after a successful checkpoint. Blocked treats its
                // absence as unfinished.
                WriteDone(frame, payload, result_digest);
                frame.CompletionWritten = true;
            }
            catch (Exception error)
            {
                // Every path that throws, including the deliberate failure above, leaves the
                // projection failed and reported.
                frame.Error = error.GetBaseException().Message;
                _failed = true;
                // If custom data never received an outcome, a failure snapshot is saved so the
                // actual holdings are not lost.
                if (!frame.ActualAssigned)
                    CaptureFailedProjection(frame, error);
                Notice(error);
            }
            finally
            {
                // Runs on every path, so depth and the current frame are always reset and the
                // route released.
                _depth = 0;
                _action = null;
                frame.Route?.Dispose();
            }
        }
        /// <summary>
        /// Emergency save after a failure that left custom data unassigned. It records the actual
        /// target and bag, writes a .f file and checkpoints once. Its own errors are only reported.
        /// </summary>
        private static void CaptureFailedProjection(ActionFrame frame, Exception error)
        {
            if (_owner == null || _state == null || _inventory == null)
                return;
            try
            {
                // Start evidence is attempted if it was never written. A failure here only marks
                // the frame, and the snapshot still proceeds.
                if (!frame.DurableStarted && !frame.PromotionFailed)
                {
                    try { StartEvidence(frame); }
                    catch
                    {
                        frame.PromotionFailed = true;
                        frame.NativeFailure = true;
                    }
                }
                // These are raw packages with a 4 MiB bound instead of the normal save bounds, so
                // an oversized partial state can still be captured.
                var target = new ZPackage();
                _inventory.Save(target);
                var bag = new ZPackage();
                _owner.GetInventory().Save(bag);
                // The bound is 4 * 1024 * 1024 bytes for each package.
                if (target.Size() > 4 * 1024 * 1024 || bag.Size() > 4 * 1024 * 1024)
                    throw new InvalidDataException("The partial native snapshot exceeds its emergency evidence bound.");
                _state.target = target.GetBase64();
                // The receipt digests the text "failed:" plus the id, so it cannot equal a result
                // digest and the action stays pending.
                _state.Receipt(frame.Id, "pending:" + Digest("failed:" + frame.Id));
                // The state is serialized with JsonConvert directly instead of Write, and that
                // text becomes both custom data and the snapshot's property.
                var property = JsonConvert.SerializeObject(_state, Formatting.None);
                _owner.m_customData[Key] = _native = property;
                frame.ActualAssigned = true;
                try {
                    // The .f record keeps the error text and the raw bag beside the property that
                    // was saved.
                    WriteEvidence(Artifact(_owner.GetPlayerID(), frame.Id, ".f"),
                        new JObject
                        {
                            ["schema"] = 1,
                            ["id"] = frame.Id,
                            ["character"] = _owner.GetPlayerID(),
                            ["stash"] = _state.stash,
                            ["started"] = Digest(frame.Started.ToString(Formatting.None)),
                            ["property"] = property,
                            ["bag"] = bag.GetBase64(),
                            ["error"] = error.GetBaseException().Message
                        }, true);
                } finally {
                    // The character is committed at most once per frame, even if End already
                    // attempted it. The finally block runs the commit even when writing the .f
                    // file throws.
                    if (!frame.CheckpointAttempted)
                    {
                        frame.CheckpointAttempted = true;
                        CharacterSave.Commit(_owner);
                    }
                }
            }
            catch (Exception snapshot)
            {
                // A failure here is wrapped in an extra message and reported. It does not
                // propagate, because End is already handling an error.
                Notice(new InvalidDataException(
                    "Personal runic chest recovery snapshot/checkpoint is incomplete; keep original character backups and evidence. " +
                    snapshot.GetBaseException().Message));
            }
        }
        /// <summary>
        /// Writes the 7-key done record, which CompletedResultKind requires for the changed and
        /// no-change kinds.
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
        /// Validates a start record and returns its id. Both id and stash must be non-empty
        /// N-format GUIDs, and the revision an integer from 0 to long.MaxValue - 1 so that adding
        /// one cannot overflow.
        /// </summary>
        private static string IntentId(JObject data, long owner)
        {
            var id = data["id"]?.Value<string>() ?? "";
            if (data["schema"]?.Value<int>() != 1
                || data["character"]?.Value<long>() != owner
                || !Guid.TryParseExact(id, "N", out var parsed) || parsed == Guid.Empty
                || !Guid.TryParseExact(data["stash"]?.Value<string>(), "N", out var stash)
                || stash == Guid.Empty
                || data["revision"]?.Type != JTokenType.Integer
                || data["revision"].Value<long>() < 0
                || data["revision"].Value<long>() == long.MaxValue)
                throw new InvalidDataException("Personal runic chest recovery identity is unsupported; originals retained.");
            return id;
        }
        /// <summary>
        /// A leftover .tmp, or a .bak without its main file, shows that WriteEvidence stopped
        /// between its steps. Such a family is refused until it is resolved.
        /// </summary>
        private static void RequireFamily(string path)
        {
            if (File.Exists(path + ".tmp") || (!File.Exists(path) && File.Exists(path + ".bak")))
                throw new InvalidDataException("Personal runic chest evidence is interrupted; originals retained.");
        }
        /// <summary>
        /// Reads an evidence file strictly and fails on anything that could be read more than one
        /// way.
        /// </summary>
        private static JObject Evidence(string path)
        {
            RequireFamily(path);
            SafePath(path);
            // Files over 16 MiB are refused before reading.
            if (!File.Exists(path) || new FileInfo(path).Length > 16 * 1024 * 1024)
                throw new InvalidDataException("Personal runic chest evidence is missing or too large.");
            // Dates are left as strings, so values compare exactly as written. The nesting depth
            // is capped at 32.
            using (var text = new StringReader(File.ReadAllText(path)))
            using (var reader = new JsonTextReader(text)
            {
                MaxDepth = 32,
                DateParseHandling = DateParseHandling.None
            })
            {
                // Duplicate property names throw, so a record cannot carry two differing values
                // for one key.
                var value = JObject.Load(reader, new JsonLoadSettings
                {
                    DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error
                });
                // Any further token after the root object is treated as corruption.
                if (reader.Read())
                    throw new InvalidDataException("Personal runic chest evidence contains trailing data.");
                return value;
            }
        }
        /// <summary>
        /// Writes evidence through a temp file. Immutable records that already exist are only
        /// compared, so repeating an identical write succeeds.
        /// </summary>
        private static void WriteEvidence(string path, JObject value, bool immutable)
        {
            RequireFamily(path);
            SafePath(path);
            // An existing immutable file must deep-equal the new value. Otherwise the write throws
            // without touching it.
            if (immutable && File.Exists(path))
            {
                if (!JToken.DeepEquals(Evidence(path), value))
                    throw new InvalidDataException("Personal runic chest immutable evidence differs; originals retained.");
                return;
            }
            // Compact JSON is written, the same form that Digest receives elsewhere.
            var bytes = Encoding.UTF8.GetBytes(value.ToString(Formatting.None));
            if (bytes.Length > 16 * 1024 * 1024)
                throw new InvalidDataException("Personal runic chest evidence exceeds its supported bound.");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            SafePath(path);
            // CreateNew fails if a temp file is already present, so two writers cannot share it.
            using (var stream = new FileStream(path + ".tmp", FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(bytes, 0, bytes.Length);
                // Flush(true) pushes the bytes to disk before the rename.
                stream.Flush(true);
            }
            // Replacing an existing file keeps its previous contents as .bak. A new file is simply
            // renamed into place.
            if (File.Exists(path)) File.Replace(path + ".tmp", path, path + ".bak");
            else File.Move(path + ".tmp", path);
        }

        /// <summary>
        /// Every evidence path passes through StoragePathGuard.RejectLinks before it is read or
        /// written.
        /// </summary>
        private static void SafePath(string path) => StoragePathGuard.RejectLinks(path);

        /// <summary>
        /// Before a new start replaces p.json, the older intent already parked in p.json.bak must
        /// be fully proved: its .s, .r and .d files present with no sidecars, no stray family
        /// files, and matching digests, stash and revision.
        /// </summary>
        private static void RequireReplaceablePendingBackup(long owner, PrivateRunicChestState state)
        {
            // SafePath and RequireFamily run before the existence checks, so links and interrupted
            // writes are rejected even when the file is absent.
            var backup = Pending(owner) + ".bak";
            SafePath(backup); RequireFamily(backup);
            // A directory at the backup path is refused, because File.Replace could not keep a
            // file there.
            if (Directory.Exists(backup))
                throw new InvalidDataException("The previous personal chest backup path is unsupported; original retained.");
            // No backup means nothing earlier needs proof.
            if (!File.Exists(backup))
                return;
            var start = Evidence(backup);
            var id = IntentId(start, owner);
            var local = ActionFiles(owner, id);
            // The backup must be an 11-key start record identical to its own .s file.
            if (start.Count != 11
                || local.Any(file => !File.Exists(file)
                    || !CompletedRecordRetirementFiles.NoSidecars(file))
                || !KnownActionFamily(owner, id, local)
                || !JToken.DeepEquals(start, Evidence(local[0])))
                throw new InvalidDataException("The previous personal chest recovery backup needs its exact completion evidence; originals retained.");
            var proof = Evidence(local[1]);
            var done = Evidence(local[2]);
            // A backup at start revision 4 needs result and done records at revision 5, and the
            // state must treat that revision as an older completed proof.
            var revision = checked((long)start["revision"] + 1L);
            var kind = proof["kind"]?.Value<string>() ?? "";
            var result = Digest(proof.ToString(Formatting.None));
            // The result must have exactly 9 keys and carry the current stash. A no-change result
            // must also carry the start's bag and property.
            if (proof.Count != 9 || !CompletedResultKind(kind, done, start)
                || proof["schema"]?.Value<int>() != 1
                || proof["id"]?.Value<string>() != id
                || proof["character"]?.Value<long>() != owner
                || proof["stash"]?.Value<string>() != state.stash
                || proof["revision"]?.Value<long>() != revision
                || proof["started"]?.Value<string>() != Digest(start.ToString(Formatting.None))
                || done["schema"]?.Value<int>() != 1
                || done["character"]?.Value<long>() != owner
                || done["stash"]?.Value<string>() != state.stash
                || done["revision"]?.Value<long>() != revision
                || done["kind"]?.Value<string>() != kind
                || done["result"]?.Value<string>() != result
                || done["started"]?.Value<string>() != proof["started"]?.Value<string>()
                || !state.OlderCompletedProof(owner, state.stash, revision)
                || (kind == "no-change" && (proof["bag"]?.Value<string>() != start["bag"]?.Value<string>()
                    || proof["property"]?.Value<string>() != start["property"]?.Value<string>())))
                throw new InvalidDataException("The previous personal chest recovery backup is not proved complete; originals retained.");
        }

        internal static CompletedRecordRetirementFiles.Candidate NextCompletedRetirement(
            Player player)
        {
            // Without local authority, retirement waits for server readiness.
            if (!ServerCharacterOperations.LocalAuthority(player)
                && !ServerCharacterOperations.Ready(player))
                return null;
            var character = player.GetPlayerID();
            player.m_customData.TryGetValue(Key, out var native);
            // A new scan starts when the character changes, or when the last scan has finished and
            // the stored state string differs from the one it started with.
            if (_completedOwner != character || (_completedActions == null
                    && _completedScanState != native))
            {
                _completedActions?.Dispose();
                _completedActions = null;
                _completedOwner = character;
                _completedScanState = native;
                var directory = Path.Combine(Folder(character), "tx");
                if (Directory.Exists(directory))
                {
                    SafePath(directory);
                    // The enumerator stays open across calls. Close does not dispose it, but
                    // Dispose and DismissalCheckpointed do.
                    _completedActions = Directory.EnumerateFiles(
                        directory, "*.s").GetEnumerator();
                }
            }
            if (_completedActions == null)
                return null;
            // An exhausted scan is disposed. With unchanged data no new scan starts until custom
            // data changes.
            if (!_completedActions.MoveNext())
            {
                _completedActions.Dispose();
                _completedActions = null;
                return null;
            }
            var id = Path.GetFileNameWithoutExtension(_completedActions.Current);
            // File names that are not non-empty N-format GUIDs are skipped, and so is every file
            // while an action is running or a new one would be blocked.
            if (!Guid.TryParseExact(id, "N", out var parsed)
                || parsed == Guid.Empty || native == null
                || Busy || Blocked(player))
                return null;
            var state = PrivateRunicChestState.Read(native, character);
            // Actions still referenced by a receipt or by a purchase or commerce record are kept.
            if (state.PendingReceipt || state.receipts.ContainsKey(id)
                || ProtectedAction(player, id))
                return null;
            var files = ActionFiles(character, id);
            // All three files must exist without sidecars, and no other file with that id prefix
            // may exist.
            if (files.Any(path => !File.Exists(path)
                    || !CompletedRecordRetirementFiles.NoSidecars(path))
                || !KnownActionFamily(character, id, files))
                return null;
            var start = Evidence(files[0]);
            // The start record must have 11 keys and name this id.
            if (start.Count != 11 || IntentId(start, character) != id)
                return null;
            var proof = Evidence(files[1]);
            var done = Evidence(files[2]);
            var revision = checked((long)start["revision"] + 1L);
            var kind = proof["kind"]?.Value<string>() ?? "";
            var digest = Digest(proof.ToString(Formatting.None));
            if (proof.Count != 9 || !CompletedResultKind(kind, done, start)
                || proof["schema"]?.Value<int>() != 1
                || proof["character"]?.Value<long>() != character
                || proof["id"]?.Value<string>() != id
                || proof["stash"]?.Value<string>() != state.stash
                || proof["revision"]?.Value<long>() != revision
                || proof["started"]?.Value<string>() !=
                    Digest(start.ToString(Formatting.None))
                || done["schema"]?.Value<int>() != 1
                || done["character"]?.Value<long>() != character
                || done["stash"]?.Value<string>() != state.stash
                || done["revision"]?.Value<long>() != revision
                || done["kind"]?.Value<string>() != kind
                || done["result"]?.Value<string>() != digest
                || done["started"]?.Value<string>() != proof["started"]?.Value<string>()
                || !state.OlderCompletedProof(character, state.stash, revision)
                || (kind == "no-change"
                    && (proof["bag"]?.Value<string>() != start["bag"]?.Value<string>()
                        || proof["property"]?.Value<string>() != start["property"]?.Value<string>())))
                return null;
            // The fence records the stash and revision seen now. AuthorizeCompletedRetirement
            // later requires the same stash and a revision no lower than this one.
            return new CompletedRecordRetirementFiles.Candidate("runic-chest", id,
                new JObject
                {
                    ["character"] = character,
                    ["stash"] = state.stash,
                    ["revision"] = state.revision
                }, files, null);
        }
        /// <summary>
        /// Rechecks a candidate just before its files are retired, since state may have moved since
        /// NextCompletedRetirement returned it.
        /// </summary>
        internal static bool AuthorizeCompletedRetirement(
            Player player, CompletedRecordRetirementFiles.Candidate candidate)
        {
            if (!ServerCharacterOperations.LocalAuthority(player)
                && !ServerCharacterOperations.Ready(player))
                return false;
            var character = player.GetPlayerID();
            // The kind, id format, character, idle state, absence of protection and presence of
            // stored data are all required.
            if (candidate.Kind != "runic-chest"
                    || !Guid.TryParseExact(candidate.Id, "N", out var parsed)
                    || parsed == Guid.Empty
                    || candidate.Fence["character"]?.Value<long>() != character
                    || Busy || Blocked(player)
                    || ProtectedAction(player, candidate.Id)
                    || !player.m_customData.TryGetValue(Key, out var native))
                return false;
            var state = PrivateRunicChestState.Read(native, character);
            var files = ActionFiles(character, candidate.Id);
            // The stored revision may have advanced past the fence but not gone back. The id must
            // not be in receipts, and the paths must be exactly the family's three files without
            // sidecars.
            if (candidate.Fence["revision"]?.Type == JTokenType.Integer
                && state.stash == candidate.Fence["stash"]?.Value<string>()
                && state.revision >= candidate.Fence["revision"].Value<long>()
                && !state.PendingReceipt && !state.receipts.ContainsKey(candidate.Id)
                && CompletedRecordRetirementFiles.ExactPaths(candidate, files, null)
                && files.All(CompletedRecordRetirementFiles.NoSidecars))
                return KnownActionFamily(character, candidate.Id, files);
            return false;
        }

        /// <summary>
        /// The order is fixed as start, result, done. Callers index 0, 1 and 2 accordingly.
        /// </summary>
        private static string[] ActionFiles(long owner, string id)
        {
            return new[] { Artifact(owner, id, ".s"), Artifact(owner, id, ".r"),
                Artifact(owner, id, ".d") };
        }

        /// <summary>
        /// False when any file-system entry matching id.* is not one of the known paths, for
        /// example a .f snapshot or a leftover .tmp.
        /// </summary>
        private static bool KnownActionFamily(long owner, string id, string[] known)
        {
            return !Directory.EnumerateFileSystemEntries(
                Path.Combine(Folder(owner), "tx"), id + ".*")
                .Any(path => !known.Contains(path, StringComparer.Ordinal));
        }

        /// <summary>
        /// True when a purchase or commerce record may still refer to this action, or when such a
        /// record cannot be checked. Retirement then keeps the files.
        /// </summary>
        private static bool ProtectedAction(Player player, string id)
        {
            var character = player.GetPlayerID();
            // For each protected direct purchase, its marker must exist without sidecars and name
            // a different, valid action id.
            foreach (var operation in FinancialCompletionCheckpoint
                .ProtectedPrivateOperations(player))
            {
                if (!PrivateRunicChestPurchasePolicy.IsDirect(operation))
                    continue;
                var marker = Path.Combine(BeyondDataPaths.Character(character),
                    "runic-chest-purchases", operation.id + ".m");
                if (!File.Exists(marker) || !CompletedRecordRetirementFiles.NoSidecars(marker))
                    return true;
                var value = Evidence(marker);
                if (!Guid.TryParseExact(value["action"]?.Value<string>(), "N", out _)
                    || value["action"]?.Value<string>() == id)
                    return true;
            }
            // An action that is the current or the backed-up pending intent is protected.
            foreach (var path in new[] { Pending(character), Pending(character) + ".bak" })
            {
                if (File.Exists(path) && IntentId(Evidence(path), character) == id)
                    return true;
            }
            // Direct purchase data, and commerce entries that mention a rune chest source, must
            // each prove a different action through their marker file.
            foreach (var pair in player.m_customData)
            {
                var direct = pair.Key == "mellarel.beyond.runic-chest-purchase.v1";
                if (!direct && !(pair.Key.StartsWith(
                        "mellarel.beyond.commerce.", StringComparison.Ordinal)
                    && pair.Value.IndexOf("runechest:", StringComparison.Ordinal) >= 0))
                    continue;
                // Values over 16 KiB are treated as protecting instead of being parsed.
                if (pair.Value.Length > 16 * 1024)
                    return true;
                var value = JObject.Parse(pair.Value);
                var operationId = value["id"]?.Value<string>() ?? "";
                if (!Guid.TryParseExact(operationId, "N", out _))
                    return true;
                // Commerce entries must be both done and confirmed before they stop protecting.
                if (!direct && (value["state"]?.Value<string>() != "done"
                    || value["confirmed"]?.Value<bool>() != true))
                    return true;
                var marker = Path.Combine(BeyondDataPaths.Character(character),
                    "runic-chest-purchases", operationId + ".m");
                if (!File.Exists(marker) || !CompletedRecordRetirementFiles.NoSidecars(marker))
                    return true;
                var proof = Evidence(marker);
                if (!Guid.TryParseExact(proof["action"]?.Value<string>(), "N", out _)
                    || proof["action"]?.Value<string>() == id)
                    return true;
            }

            // A sales intent with a rune chest source protects the action until its receipt is
            // confirmed.
            var sales = Path.Combine(BeyondDataPaths.Character(character), "commerce-intent.json");
            if (File.Exists(sales))
            {
                var intent = Evidence(sales);
                if ((intent["source"]?.Value<string>() ?? "")
                    .StartsWith("runechest:", StringComparison.Ordinal))
                {
                    var operation = JsonUtility.FromJson<CommerceOperation>(
                        intent.ToString(Formatting.None));
                    if (operation == null
                        || !CommerceOwner.TryReceipt(player, operation, out var receipt)
                        || receipt.Length > 16 * 1024
                        || JObject.Parse(receipt)["confirmed"]?.Value<bool>() != true)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Resolves a declared instance method with exact parameters and return type, or throws.
        /// Patch targets fail early when they do not match.
        /// </summary>
        private static MethodInfo Instance(Type type, string name, Type result,
            params Type[] arguments)
        {
            var method = AccessTools.DeclaredMethod(type, name, arguments);
            if (method == null || method.IsStatic || method.ReturnType != result)
                throw new MissingMethodException("Unsupported personal runic chest callback: "
                    + type.FullName + "." + name);
            return method;
        }

        /// <summary>
        /// Finds a non-public nested type on the owner and its static Prefix method returning bool
        /// with the given parameters.
        /// </summary>
        private static MethodInfo NativePrefix(Type owner, string nested, params Type[] arguments)
        {
            return Pov6Compatibility.StaticMethod(
                owner.GetNestedType(nested, BindingFlags.NonPublic)
                    ?? throw new MissingMemberException(owner.FullName, nested),
                "Prefix", typeof(bool), arguments);
        }

        /// <summary>
        /// Moves a rune stack from the owner's bag into a batch. It returns false on any refusal,
        /// and it throws when storage would be full or the source changed during the action.
        /// </summary>
        internal static bool Deposit(Container container, Inventory source, ItemData item, int amount)
        {
            if (!IsPrivate(container) || NativeBusy(container) || _owner == null || _state == null
                || !ReferenceEquals(source, _owner.GetInventory()) || !Currency(item)
                || !source.ContainsItem(item) || item.m_shared.m_questItem || amount < 1
                || amount > item.m_stack || item.m_equipped)
                return false;
            // When deferred, the callback retries the deposit and, on success, clears the drag if
            // the GUI is still holding the same item.
            if (!ServerCharacterOperations.LocalAuthority(Player.m_localPlayer)
                && PrivateRunicSession.DeferServerAction(container, true, "deposit", () =>
                {
                    if (Deposit(container, source, item, amount))
                    {
                        var gui = InventoryGui.instance;
                        if (!ReferenceEquals(gui, null) && ReferenceEquals(DragItem.GetValue(gui), item))
                            ClearDrag.Invoke(gui, new object[] { null, null, 1 });
                    }
                }))
                return false;
            // Payload and id are computed once from the stack-normalised item and used both for
            // the size preview and for the real batch.
            var payload = SaveItem(item);
            var id = item.m_dropPrefab.name;
            var preview = _state.Copy();
            AddBatch(preview, id, payload, amount);
            // The size check runs on a copy before any frame starts, so a full chest refuses
            // without evidence.
            if (Encoding.UTF8.GetByteCount(preview.Write()) > 2095104)
                throw new InvalidOperationException("Personal runic chest storage is full; withdraw stored runes before adding more.");
            var moved = false;
            // The deposit runs as an action with the native store marked busy. The source is
            // checked again inside, because it may have changed after the checks above.
            Execute(container, "deposit", () => WithStoreBusy(container, () =>
            {
                // RemoveItem must succeed for the full amount. Otherwise nothing is added to the
                // batch.
                if (!source.ContainsItem(item) || amount > item.m_stack
                    || !source.RemoveItem(item, amount))
                    throw new InvalidOperationException("The rune source changed before deposit.");
                AddBatch(_state, id, payload, amount);
                moved = true;
            }));
            // False if Begin refused, because the inner action then never ran.
            return moved;
        }

        /// <summary>
        /// Adds count to the last batch with the same id and exact payload and no extra data.
        /// Otherwise it appends a new batch.
        /// </summary>
        private static void AddBatch(PrivateRunicChestState state, string id, string payload, int amount)
        {
            var existing = state.batches.LastOrDefault(batch =>
                batch.id == id && batch.item == payload && batch.extra == null);
            // The checked addition throws on overflow instead of wrapping the count.
            if (existing != null)
                existing.count = checked(existing.count + amount);
            else
                state.batches.Add(new PrivateRunicChestState.Batch
                {
                    id = id,
                    item = payload,
                    count = amount
                });
            // The cached book is dropped, so the next ReadBook rebuilds it from the batches.
            _book = null;
        }

        internal static int Withdraw(Container container, string id, Inventory destination,
            int want = int.MaxValue)
        {
            if (!ServerCharacterOperations.LocalAuthority(Player.m_localPlayer)
                && PrivateRunicSession.DeferServerAction(container, true, "withdraw",
                    () => Withdraw(container, id, destination, want)))
                return 0;
            return WithdrawToBag(container, id, destination, want, out _, out _);
        }

        /// <summary>
        /// Withdraws up to one full stack of an exact stored rune into the first empty bag slot. It
        /// returns the moved amount and exposes the frame so UseSelf can check how it ended.
        /// </summary>
        private static int WithdrawToBag(Container container, string id, Inventory destination,
            int want, out ActionFrame proof, out ItemData received, bool forUse = false)
        {
            proof = null;
            received = null;
            if (!IsPrivate(container) || NativeBusy(container) || _owner == null || _state == null
                || !ReferenceEquals(destination, _owner.GetInventory()) || want < 1)
                return 0;
            // Unknown slots return 0. A batch whose stored rune cannot be restored throws instead.
            var batch = BatchFor(id);
            if (batch == null)
                return 0;
            // Batches with extra data are never split back into items.
            if (batch.extra?.Count > 0)
                throw new InvalidDataException("This stored rune has unsupported batch data; its original is retained.");
            var item = RestoreItem(batch.item);
            // One stack at most: a batch of 250 with a max stack of 100 and an unlimited want
            // withdraws 100.
            var amount = (int)Math.Min(Math.Min(batch.count, (long)item.m_shared.m_maxStackSize), want);
            if (amount < 1)
                throw new InvalidDataException("The stored rune has an invalid stack size; original retained.");
            Vector2i? free = null;
            // Scans rows top to bottom and then columns left to right, so the first empty slot
            // found is the one used.
            for (var y = 0; y < destination.GetHeight() && !free.HasValue; y++)
            {
                for (var x = 0; x < destination.GetWidth(); x++)
                {
                    if (destination.GetItemAt(x, y) == null)
                    {
                        free = new Vector2i(x, y);
                        break;
                    }
                }
            }
            if (!free.HasValue)
            {
                _owner.Message(MessageHud.MessageType.Center, forUse
                    ? L.Text("Make one empty inventory slot to use this rune.")
                    : L.Text("Make one empty inventory slot to withdraw this exact stored rune."));
                return 0;
            }
            var moved = false;
            ItemData actual = null;
            // The stored grid position and picked-up flag are kept for the exactness check after
            // placement.
            var originalPosition = item.m_gridPos;
            var originalPickedUp = item.m_pickedUp;
            // A refused Begin means nothing moves and 0 is returned.
            proof = Begin(container, forUse ? "withdraw-for-use" : "withdraw");
            if (proof == null)
                return 0;
            Exception failure = null;
            try
            {
                // Placement and batch bookkeeping happen while the native store is busy, inside
                // the action frame.
                WithStoreBusy(container, () =>
                {
                    // The restored rune is a fresh object, so setting its stack does not affect
                    // the batch payload.
                    item.m_stack = amount;
                    var slot = free.Value;
                    // Uses the reflected AddItem overload that places at exact coordinates. The
                    // slot must still be empty and the call must report success.
                    if (destination.GetItemAt(slot.x, slot.y) != null
                        || !(ExactRunePlacement.Invoke(destination,
                            new object[] { item, amount, slot.x, slot.y, false }) is bool placed
                            && placed))
                        throw new InvalidOperationException("The rune destination changed before withdrawal.");
                    // A batch that reaches zero is removed.
                    batch.count -= amount;
                    if (batch.count == 0L)
                        _state.batches.Remove(batch);
                    _book = null;
                    moved = true;
                    // The item actually in the slot is compared against the batch after restoring
                    // the original grid position and clearing a newly set picked-up flag.
                    actual = destination.GetItemAt(slot.x, slot.y);
                    var copy = actual?.Clone();
                    if (copy != null)
                    {
                        copy.m_gridPos = originalPosition;
                        if (!originalPickedUp && copy.m_pickedUp)
                            copy.m_pickedUp = false;
                    }
                    // The check runs after the batch was decremented. Throwing here makes End
                    // record a failed action with the changed holdings.
                    if (actual == null || actual.m_stack != amount || copy == null
                        || SaveItem(copy) != batch.item)
                        throw new InvalidDataException("The withdrawn rune no longer matches its exact stored item; actual property was retained.");
                });
            }
            catch (Exception error) { failure = error; throw; }
            finally { End(proof, failure); }
            // Returns the amount only if the inner action ran. A refused or throwing action never
            // reaches this point with moved set.
            received = actual;
            return moved ? amount : 0;
        }

        /// <summary>
        /// Applies one stored rune to an item in the owner's bag or in the target slot, consuming
        /// one from its batch only when the application succeeds.
        /// </summary>
        private static bool Craft(Container container, Inventory holder, string id, ItemData item,
            out string why, out string done)
        {
            why = "The personal runic chest cannot apply that rune now.";
            done = "";
            // GrowthFits is checked in crafting mode, so room is reserved for the target growing.
            if (!IsPrivate(container) || NativeBusy(container) || _owner == null || _state == null
                || _inventory == null
                || (!ReferenceEquals(holder, _owner.GetInventory()) && !ReferenceEquals(holder, _inventory))
                || !holder.ContainsItem(item) || !GrowthFits(null, true))
                return false;
            // A deferred call re-enters Craft later, and its messages are discarded.
            if (!ServerCharacterOperations.LocalAuthority(Player.m_localPlayer)
                && PrivateRunicSession.DeferServerAction(container, true, "rune-application",
                    () => Craft(container, holder, id, item, out _, out _)))
                return false;
            var batch = BatchFor(id);
            if (batch == null)
                return false;
            var rune = RestoreItem(batch.item);
            // Recreation follows its own transaction path.
            if (id == RecreationSlot && RecreationRune.IsSupported(rune))
                return CraftRecreation(container, holder, batch, rune, item, out why, out done);
            // Runes with foreign custom data or extra batch data must be withdrawn before they can
            // be used.
            if (!SupportedApplication(rune) || batch.extra?.Count > 0)
            {
                why = L.Text("Withdraw this rune to use it.");
                return false;
            }
            // The rune must still be currency and must be able to target this item.
            if (!Currency(rune) || !RuneActions.CanTarget(id, item))
                return false;
            var applied = false;
            var reason = why;
            var result = "";
            Execute(container, "rune:" + id, () => WithStoreBusy(container, () =>
            {
                // A refused application that still changed the holder marks the action as a native
                // failure, so End records it as failed.
                var before = SaveInventory(holder);
                applied = RuneActions.Apply(id, item, ref reason, ref result, holder);
                if (!applied)
                {
                    if (SaveInventory(holder) != before && _action != null)
                        _action.NativeFailure = true;
                    return;
                }
                // A cheated flag on the stored rune is carried onto the target and onto the last
                // result item.
                if (rune.m_cheated)
                {
                    item.m_cheated = true;
                    if (RuneActions.LastResult != null)
                        RuneActions.LastResult.m_cheated = true;
                }
                // Exactly one rune is consumed per successful application.
                batch.count--;
                if (batch.count == 0)
                    _state.batches.Remove(batch);
                _book = null;
                // Calls the inventory's private Changed(bool, bool) with both flags false after
                // the batch changes.
                InventoryChanged.Invoke(holder, new object[] { false, false });
            }));
            why = reason;
            done = result;
            return applied;
        }

        /// <summary>
        /// Uses a self-use rune by first withdrawing one into the bag. Returning true tells the
        /// native caller the request was handled, even when nothing happened.
        /// </summary>
        private static bool UseSelf(Container container, string id)
        {
            // False only for ids that are not self-use, so the native path handles those.
            if (!RuneActions.SelfUse(id))
                return false;
            // Handled without action when the chest is not ready.
            if (!IsPrivate(container) || Busy || NativeBusy(container) || _owner == null)
                return true;
            if (!ServerCharacterOperations.LocalAuthority(Player.m_localPlayer)
                && PrivateRunicSession.DeferServerAction(container, true, "rune-self-use",
                    () => UseSelf(container, id)))
                return true;
            var batch = BatchFor(id);
            if (batch == null)
                return true;
            var rune = RestoreItem(batch.item);
            if (batch.extra?.Count > 0 || !SupportedApplication(rune) || !Currency(rune))
            {
                _owner.Message(MessageHud.MessageType.Center,
                    L.Text("This rune has unsupported saved data; its original is retained."));
                return true;
            }
            var player = _owner;
            var bag = player.GetInventory();
            // A rune is used only after it is in the bag and the withdrawal frame finished
            // durably.
            if (WithdrawToBag(container, id, bag, 1, out var proof, out var selected, true) != 1)
                return true;
            // Requires the outer frame to have checkpointed and written its done file. An ordinary
            // frame leaves both flags unset, so the rune simply stays in the bag.
            if (proof == null || !proof.Outer || !proof.CheckpointSucceeded
                || !proof.CompletionWritten || selected == null
                || player != Player.m_localPlayer || !bag.ContainsItem(selected))
            {
                player.Message(MessageHud.MessageType.Center,
                    L.Text("The rune was retained in your inventory. Finish the saved operation before using it."));
                return true;
            }
            // With local authority the rune is used at once. Otherwise use waits until the server
            // confirms durability, and the player, bag and item are checked again then.
            if (ServerCharacterOperations.LocalAuthority(player))
            {
                player.UseItem(bag, selected, true);
                return true;
            }
            ServerCharacterOperations.AfterDurable(() =>
            {
                if (player == Player.m_localPlayer && !player.IsDead() && !player.IsTeleporting()
                    && ReferenceEquals(player.GetInventory(), bag) && bag.ContainsItem(selected))
                    player.UseItem(bag, selected, true);
            });
            return true;
        }

        /// <summary>
        /// Deposits each currency item from the bag. The PrivateStack patch allows this only during
        /// an action, so every Deposit opens a nested frame under that action.
        /// </summary>
        private static int StackFrom(Container container, IEnumerable<ItemData> items)
        {
            if (!IsPrivate(container) || _owner == null || _inventory == null)
                return 0;
            var bag = _owner.GetInventory();
            var total = 0;
            // A snapshot is taken first, because deposits remove items from the collection being
            // read.
            foreach (var item in items.ToArray())
            {
                if (!Currency(item))
                    continue;
                var amount = item.m_stack;
                // Only items whose deposit succeeded are counted.
                if (Deposit(container, bag, item, amount))
                    total += amount;
            }
            return total;
        }

        /// <summary>
        /// Resolves a failed withdraw whose only difference from its start is the picked-up rune in
        /// the bag. It records it as done without moving or replaying anything, and returns true
        /// once resolved or already resolved.
        /// </summary>
        internal static bool TryResolvePickupWithdrawal(Player player)
        {
            // Runs only while idle, with no projection loaded and the character save checkpointed.
            if (player != Player.m_localPlayer || Busy || PrivateBeyondAnvil.Busy
                || !CharacterSave.Checkpointed || player.IsDead() || player.IsTeleporting()
                || player.InCutscene() || _container != null)
                return false;
            if (!ServerCharacterOperations.LocalAuthority(player)
                && !ServerCharacterOperations.Ready(player)
                && !ServerCharacterOperations.LocalCheckpointed(player))
                return false;
            var character = player.GetPlayerID();
            var pending = Pending(character);
            try
            {
                RequireFamily(pending);
                // A pending intent and stored data are both required.
                if (!File.Exists(pending) || !player.m_customData.TryGetValue(Key, out var native))
                    return false;
                var start = Evidence(pending);
                var id = IntentId(start, character);
                var files = ActionFiles(character, id);
                // Start and result files must exist without sidecars, the family must be clean,
                // and the start file must equal the pending intent. A done file is optional here.
                if (!File.Exists(files[0]) || !File.Exists(files[1])
                    || !KnownActionFamily(character, id, files)
                    || !CompletedRecordRetirementFiles.NoSidecars(files[0])
                    || !CompletedRecordRetirementFiles.NoSidecars(files[1])
                    || !JToken.DeepEquals(start, Evidence(files[0])))
                    return false;
                var proof = Evidence(files[1]);
                // Only a failed withdraw result, one revision after its start and carrying the
                // start digest, qualifies.
                if (start.Count != 11 || proof.Count != 9
                    || start["kind"]?.Value<string>() != "withdraw"
                    || proof["schema"]?.Value<int>() != 1
                    || proof["kind"]?.Value<string>() != "failed"
                    || proof["id"]?.Value<string>() != id
                    || proof["character"]?.Value<long>() != character
                    || proof["stash"]?.Value<string>() != start["stash"]?.Value<string>()
                    || proof["revision"]?.Value<long>() != checked((long)start["revision"] + 1L)
                    || proof["started"]?.Value<string>() != Digest(start.ToString(Formatting.None)))
                    return false;
                var state = PrivateRunicChestState.Read(native, character);
                var outcome = Digest(proof.ToString(Formatting.None));
                // The stored state must be at that result revision, with this action's receipt as
                // its only receipt, either pending or done for the result digest.
                if (state.stash != proof["stash"]?.Value<string>()
                    || state.revision != proof["revision"]?.Value<long>()
                    || state.receipts.Count != 1
                    || !state.receipts.TryGetValue(id, out var receipt)
                    || (receipt != "pending:" + outcome && receipt != "done:" + outcome))
                    return false;
                // The Begin-time property must be readable, at the start revision, and have no
                // pending receipt.
                var before = PrivateRunicChestState.Read(
                    start["property"]?.Value<string>() ?? "", character);
                var after = PrivateRunicChestState.Read(
                    proof["property"]?.Value<string>() ?? "", character);
                if (before.stash != state.stash
                    || before.revision != start["revision"]?.Value<long>()
                    || before.PendingReceipt)
                    return false;
                // The bags are decoded strictly. The later bag must contain exactly one more item.
                var beforeBag = ReadRecoveryBag(start["bag"]?.Value<string>() ?? "");
                var afterBag = ReadRecoveryBag(proof["bag"]?.Value<string>() ?? "");
                // The extra item is taken as the last one. It must be a single picked-up item in a
                // slot that was empty before.
                if (afterBag.Count != beforeBag.Count + 1)
                    return false;
                var received = afterBag[afterBag.Count - 1];
                if (received.m_stack != 1 || !received.m_pickedUp
                    || beforeBag.Any(item => item.m_gridPos == received.m_gridPos))
                    return false;
                var beforeTokens = beforeBag.Select(RecoveryItemToken).ToArray();
                var afterTokens = afterBag.Select(RecoveryItemToken).ToArray();
                var proved = false;
                // The received rune must equal a stored batch payload once its grid position and
                // picked-up flag are reset to the stored values, and PrivateRunicWithdrawalProof
                // must confirm the before and after states.
                foreach (var batch in before.batches)
                {
                    if (batch.extra?.Count > 0 || batch.id != received.m_dropPrefab.name)
                        continue;
                    var stored = RestoreItem(batch.item);
                    if (stored.m_pickedUp)
                        continue;
                    // Works on a clone, so the decoded bag item is left as read.
                    var candidate = received.Clone();
                    candidate.m_gridPos = stored.m_gridPos;
                    candidate.m_pickedUp = false;
                    if (SaveItem(candidate) == batch.item
                        && PrivateRunicWithdrawalProof.Proves(before, after, state, batch.item,
                            beforeTokens, afterTokens, RecoveryItemToken(candidate)))
                    {
                        proved = true;
                        break;
                    }
                }
                if (!proved)
                    return false;
                // Without local authority, the live bag must still equal the result's bag.
                if (!ServerCharacterOperations.LocalAuthority(player)
                    && SaveBag(player.GetInventory()) != proof["bag"]?.Value<string>())
                    return false;
                // The 8-key done record with its resolution marker is the form CompletedResultKind
                // accepts for a failed withdraw.
                var done = ResolvedPickupProof(character, proof, outcome);
                var donePath = files[2];
                RequireFamily(donePath);
                // An existing done file that differs stops the resolution.
                if (File.Exists(donePath) && !JToken.DeepEquals(Evidence(donePath), done))
                    return false;
                // Already resolved: done receipt and done file are both present.
                if (receipt == "done:" + outcome && File.Exists(donePath))
                    return true;
                // A deferred attempt returns false now and retries later.
                if (!ServerCharacterOperations.LocalAuthority(player)
                    && ServerCharacterOperations.Defer(player, "runic-withdrawal-recovery",
                        () => TryResolvePickupWithdrawal(player)))
                    return false;
                // The state is first changed on a copy. If the commit fails the original custom
                // data is restored and the error propagates.
                var resolved = state.Copy();
                resolved.Receipt(id, "done:" + outcome);
                player.m_customData[Key] = resolved.Write();
                try { CharacterSave.Commit(player); }
                catch
                {
                    player.m_customData[Key] = native;
                    throw;
                }
                // The done file is written after the commit. Without local authority it is written
                // once the server confirms durability.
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
                // Any failure is reported as still needing recovery. Nothing is changed beyond the
                // restored custom data.
                Notice(new InvalidDataException(
                    "The saved rune withdrawal still needs recovery. Its items and original evidence were retained. "
                    + error.GetBaseException().Message));
                return false;
            }
        }

        /// <summary>
        /// Mirrors WriteDone's fields, adds the resolution marker and fixes the kind as failed,
        /// giving 8 keys.
        /// </summary>
        private static JObject ResolvedPickupProof(long owner, JObject result, string digest)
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
        /// Changed and no-change done records have 7 keys. A failed record is accepted only as an
        /// 8-key pickup resolution of a withdraw.
        /// </summary>
        private static bool CompletedResultKind(string kind, JObject proof, JObject intent)
        {
            if (kind == "changed" || kind == "no-change")
                return proof.Count == 7;
            return kind == "failed" && proof.Count == 8
                && intent["kind"]?.Value<string>() == "withdraw"
                && proof["resolution"]?.Value<string>() == "native-pickup-withdrawal-v1";
        }

        /// <summary>
        /// The stack is prefixed because SaveItem normalises it to 1. A stack of 3 becomes "3|"
        /// followed by the payload.
        /// </summary>
        private static string RecoveryItemToken(ItemData item)
        {
            return item.m_stack.ToString(CultureInfo.InvariantCulture) + "|" + SaveItem(item);
        }

        /// <summary>
        /// Decodes a saved bag item by item and writes each one back into a copy. The bag is
        /// accepted only if the copy reproduces the input exactly, all bytes were consumed and grid
        /// positions are unique.
        /// </summary>
        private static List<ItemData> ReadRecoveryBag(string raw)
        {
            var bytes = Convert.FromBase64String(raw);
            if (bytes.Length > 1048576)
                throw new InvalidDataException("Saved rune recovery bag exceeds its supported bound.");
            var package = new ZPackage(bytes);
            var copy = new ZPackage();
            // The header must be the same format number as a rune payload's version byte, followed
            // by a count of at most 4096 items.
            if (package.ReadInt() != 110)
                throw new InvalidDataException("Saved rune recovery bag format is unsupported.");
            int count = package.ReadUShort();
            if (count > 4096)
                throw new InvalidDataException("Saved rune recovery bag item count is unsupported.");
            copy.Write(110);
            copy.Write((ushort)count);
            var items = new List<ItemData>(count);
            var positions = new HashSet<Vector2i>();
            for (var index = 0; index < count; index++)
            {
                var (hash, item) = ItemData.Load(package, (Version.Item)110);
                var prefab = ObjectDB.instance.GetItemPrefab(hash);
                var drop = prefab == null ? null : prefab.GetComponent<ItemDrop>();
                if (drop == null || hash == 0)
                    throw new InvalidDataException("Saved rune recovery bag item is unavailable.");
                item.m_dropPrefab = prefab;
                // Shared data comes from the prefab, so item rules such as the maximum stack apply
                // to the decoded items.
                item.m_shared = drop.m_itemData.m_shared;
                if (item.m_stack < 1 || !float.IsFinite(item.m_durability)
                    || !positions.Add(item.m_gridPos))
                    throw new InvalidDataException("Saved rune recovery bag item is invalid.");
                item.Save(copy);
                items.Add(item);
            }
            // Re-encoding catches any bytes the decoder skipped or read differently.
            if (package.GetPos() != package.Size() || copy.GetBase64() != raw)
                throw new InvalidDataException("Saved rune recovery bag did not round-trip exactly.");
            return items;
        }

        /// <summary>
        /// Returns an empty string when a purchase could be stored, otherwise a message. Exceptions
        /// become their message instead of propagating.
        /// </summary>
        internal static string PurchaseUnavailable(Player player, string prefab, int quantity)
        {
            try
            {
                var container = _container;
                // Checked in order: other workshop busy, projection not ready, backup intent
                // unproved, item and quantity, marked-rune readiness, native material, then size.
                if (PrivateRunicSession.PresentationBlocked(true))
                    return L.Text("Finish the other private workshop operation first.");
                if (player != _owner || container == null || !IsPrivate(container) || Busy
                    || _failed || _state == null || _inventory == null || NativeBusy(container))
                    return L.Text("Open your ready personal runic chest first.");
                // Throws if an older pending backup is unproved, and the catch returns that
                // message.
                RequireReplaceablePendingBackup(player.GetPlayerID(), _state);
                if (!RuneChestShopCatalogue.IsCurrency(prefab) || quantity < 1 || quantity > 10000)
                    return L.Text("This item or quantity cannot be stored as runes.");
                // Marked purchases also require their rune type to report ready.
                if (prefab == RecreationSlot)
                    RecreationRune.RequireReady();
                if (prefab == MirroringSlot)
                    MirrorRune.RequireReady();
                var native = PovAdapter.Item(RuneChestShopCatalogue.ItemId(prefab))
                    ?.GetComponent<ItemDrop>()?.m_itemData;
                if (native?.m_shared == null || native.m_shared.m_questItem
                    || native.m_shared.m_maxStackSize < 1)
                    return L.Text("The native material is unavailable.");
                // The size estimate uses a zero-filled payload of the fixed purchase size, so it
                // does not depend on the actual item.
                var preview = _state.Copy();
                preview.target = SaveInventory(_inventory);
                preview.batches.Add(new PrivateRunicChestState.Batch
                {
                    id = prefab,
                    item = Convert.ToBase64String(new byte[PurchasePayloadBytes]),
                    count = quantity
                });
                // The same 2095104-byte bound used by GrowthFits and Deposit.
                if (Encoding.UTF8.GetByteCount(preview.Write()) > 2095104)
                    return L.Text("Personal runic chest storage is full; withdraw stored materials before buying more.");
                return "";
            }
            catch (Exception error)
            {
                return error.GetBaseException().Message;
            }
        }

        /// <summary>
        /// Loads a projection for a purchase that is resuming. It returns false when this owner
        /// already has the container loaded, throws on any mismatch, and leaves _opening set so
        /// IsOpen stays false.
        /// </summary>
        internal static bool PurchaseProjection(Player player, Container container)
        {
            // An active private workshop must be this container and paired with the player.
            if (PrivateBeyondAnvil.Active != null
                && (!ReferenceEquals(PrivateBeyondAnvil.Active, container)
                    || !PrivateRunicSession.Paired(container, player)))
                throw new InvalidOperationException("Close the private workshop while the saved rune purchase finishes, then reopen Runes.");
            // An already loaded projection must be this container, this owner and still
            // accessible.
            if (_container != null)
            {
                if (!ReferenceEquals(_container, container) || !ReferenceEquals(_owner, player)
                    || !IsPrivate(container) || !Access())
                    throw new InvalidOperationException("Close the other personal runic chest context before resuming this purchase.");
                return false;
            }
            // The presence checks match OpenProjection, but failures throw instead of returning
            // false.
            if (Busy || player != Player.m_localPlayer || !IsStation(container)
                || player.IsDead() || player.IsTeleporting() || player.InCutscene()
                || Vector3.Distance(player.transform.position, container.transform.position) >= 8f
                || !PrivateArea.CheckAccess(container.transform.position, 0f, false, false)
                || !NativeAccess(container, player.GetPlayerID()) || Blocked(player))
                throw new InvalidOperationException("Return to the ready personal runic chest before resuming this purchase.");
            var actor = container.GetComponent<ZNetView>().GetZDO();
            var context = Pov6IslandTransactions.LocalContext?.Invoke(actor) ?? "";
            if (context.Length == 0)
                throw new InvalidOperationException("The current personal runic chest visit is not ready.");
            var native = player.m_customData.TryGetValue(Key, out var raw) ? raw : "";
            var state = player.m_customData.ContainsKey(Key)
                ? PrivateRunicChestState.Read(native, player.GetPlayerID())
                : PrivateRunicChestState.New(player.GetPlayerID());
            // The target and batch validation is the same as in LoadProjection.
            var inventory = new Inventory(Name, container.m_bkg, 1, 1);
            if (state.target.Length > 0)
            {
                inventory.Load(new ZPackage(Convert.FromBase64String(state.target)));
                if (inventory.NrOfItems() > 1 || SaveInventory(inventory) != state.target)
                    throw new InvalidDataException(
                        "Stored native property could not be read exactly; its original is retained.");
            }
            foreach (var batch in state.batches)
            {
                if (RestoreItem(batch.item).m_dropPrefab.name != batch.id)
                    throw new InvalidDataException("Stored native rune identity differs.");
            }
            // Unlike LoadProjection, this does not set _accessAt, so the first Tick check is not
            // delayed.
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
        /// Snapshots the native string, the property with its current target, the bag and the
        /// account record for a purchase. Custom data must still match what was loaded.
        /// </summary>
        internal static JObject PurchaseBefore(Player player)
        {
            if (player != _owner || _state == null || _inventory == null || _container == null
                || !IsPrivate(_container) || Busy || _failed)
                throw new InvalidOperationException("The personal runic chest context is unavailable.");
            var native = player.m_customData.TryGetValue(Key, out var raw) ? raw : "";
            if (native != _native)
                throw new InvalidDataException("Private property changed before purchase preparation.");
            var state = _state.Copy();
            state.target = SaveInventory(_inventory);
            var property = JObject.Parse(state.Write());
            // With no stored key, every part of the state must be empty before the stash is
            // reported as uninitialized.
            if (native.Length == 0)
            {
                if (player.m_customData.ContainsKey(Key) || state.revision != 0L
                    || state.receipts.Count != 0 || state.batches.Count != 0
                    || _inventory.NrOfItems() != 0 || state.slots.Length != 0)
                    throw new InvalidDataException("Uninitialized private storage has unexpected property; originals retained.");
                property["stash"] = "uninitialized";
            }
            return new JObject
            {
                ["native"] = native,
                ["property"] = property,
                ["bag"] = SaveBag(player.GetInventory()),
                ["account"] = player.m_customData.TryGetValue(
                    "mellarel.beyond.character.v1", out var account) ? account : ""
            };
        }

        /// <summary>
        /// Adds purchased stock inside the current outer action only. The payload must fit the
        /// purchase bound and carry the shop origin for this operation and prefab.
        /// </summary>
        internal static void AddPurchased(ActionFrame frame, string payload, string operation, int quantity)
        {
            if (!frame.Outer || !ReferenceEquals(frame, _action) || !Busy || _state == null
                || _container == null || !IsPrivate(_container))
                throw new InvalidOperationException("Direct stock delivery has no exact private action.");
            // Quantity must be between 1 and 10000, and the decoded payload at most 6000 bytes.
            if (quantity < 1 || quantity > 10000
                || Convert.FromBase64String(payload).Length > PurchasePayloadBytes)
                throw new InvalidDataException("The frozen rune purchase exceeds its material bound.");
            var item = RestoreItem(payload);
            var id = item.m_dropPrefab.name;
            if (!Currency(item) || item.m_shared.m_questItem || item.m_customData == null
                || !item.m_customData.TryGetValue("mellarel.beyond.origin.v1", out var origin)
                || origin != ItemOrigin.Create("shop", operation, id))
                throw new InvalidDataException("The frozen native material identity/origin differs; no substitute was delivered.");
            // Adding to a copy first lets an overflowing count throw before the live state
            // changes.
            var preview = _state.Copy();
            AddBatch(preview, id, payload, quantity);
            preview.Write();
            // The real batch is added while the native store is busy.
            WithStoreBusy(_container, () => AddBatch(_state, id, payload, quantity));
        }

        /// <summary>
        /// Writes or confirms the done file for a completed purchase action. True means the
        /// action's done evidence is in place.
        /// </summary>
        internal static bool CompletePurchaseProof(Player player, string action)
        {
            if (!ServerCharacterOperations.LocalAuthority(player)
                && !ServerCharacterOperations.Ready(player)
                && !ServerCharacterOperations.LocalCheckpointed(player))
                return false;
            if (Busy)
                return false;
            var character = player.GetPlayerID();
            // Missing start or result files throw from Evidence.
            var start = Evidence(Artifact(character, action, ".s"));
            if (IntentId(start, character) != action)
                return false;
            var proof = Evidence(Artifact(character, action, ".r"));
            var state = PrivateRunicChestState.Read(
                player.m_customData.TryGetValue(Key, out var native) ? native : "", character);
            var outcome = Digest(proof.ToString(Formatting.None));
            // Only changed or no-change results qualify, and they must agree with the start and
            // with the current stash.
            if (proof["schema"]?.Value<int>() != 1
                || proof["id"]?.Value<string>() != action
                || proof["character"]?.Value<long>() != character
                || proof["stash"]?.Value<string>() != state.stash
                || state.stash != start["stash"]?.Value<string>()
                || proof["revision"]?.Value<long>() != checked((long)start["revision"] + 1L)
                || proof["started"]?.Value<string>() != Digest(start.ToString(Formatting.None))
                || (proof["kind"]?.Value<string>() != "changed"
                    && proof["kind"]?.Value<string>() != "no-change"))
                return false;
            var done = new JObject
            {
                ["schema"] = 1,
                ["character"] = character,
                ["stash"] = state.stash,
                ["revision"] = proof["revision"],
                ["kind"] = proof["kind"],
                ["started"] = proof["started"],
                ["result"] = outcome
            };
            var path = Artifact(character, action, ".d");
            RequireFamily(path);
            // Acknowledged requires the state to sit at the result revision with a done receipt
            // for the result digest.
            var acknowledged = state.revision == proof["revision"]?.Value<long>()
                && state.receipts.TryGetValue(action, out var receipt)
                && receipt == "done:" + outcome;
            // An existing done file must be identical, and either acknowledged or an older
            // completed revision.
            if (File.Exists(path))
            {
                if (!JToken.DeepEquals(done, Evidence(path))
                    || (!acknowledged && !state.OlderCompletedProof(
                        character, state.stash, (long)proof["revision"])))
                    return false;
            }
            else
            {
                // A new done file is written only when acknowledged and the pending intent is
                // still this action's start.
                if (!acknowledged || !JToken.DeepEquals(start, Evidence(Pending(character))))
                    return false;
                WriteEvidence(path, done, true);
            }
            // The failure flag is cleared only for the loaded owner whose custom data has not
            // changed since loading.
            if (_owner == player && _native == native)
                _failed = false;
            return true;
        }

        /// <summary>
        /// True when the stored state has exactly one receipt and it is not pending.
        /// </summary>
        internal static bool PurchaseNativeComplete(Player player)
        {
            if (!player.m_customData.TryGetValue(Key, out var native))
                return false;
            var state = PrivateRunicChestState.Read(native, player.GetPlayerID());
            return state.receipts.Count == 1 && !state.PendingReceipt;
        }

        /// <summary>
        /// Usable Recreation stock has a positive count, no extra data and a rune its type
        /// supports. Restore errors throw.
        /// </summary>
        private static bool RecreationBatch(PrivateRunicChestState.Batch batch)
        {
            return batch != null && batch.count > 0L && !(batch.extra?.Count > 0)
                && RecreationRune.IsSupported(RestoreItem(batch.item));
        }

        /// <summary>
        /// Arms Identify with the stored Recreation rune itself. It requires a private, idle chest,
        /// the local owner and session permission for native cells.
        /// </summary>
        private static bool TryArmRecreation(Container chest)
        {
            try
            {
                if (!IsPrivate(chest) || NativeBusy(chest) || _owner != Player.m_localPlayer
                    || !PrivateRunicSession.CanUseNativeCells(chest, true))
                    return false;
                var batch = BatchFor(RecreationSlot);
                if (!RecreationBatch(batch))
                    return false;
                // Arms with a restored copy of the batch payload.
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
        /// True while the remembered repeat selection is Recreation on this private chest with
        /// shift held.
        /// </summary>
        internal static bool RecreationRepeats(Container chest)
        {
            return IsPrivate(chest) && ReferenceEquals(_repeatChest, chest)
                && _repeatRune == RecreationSlot && _repeatSelection;
        }

        /// <summary>
        /// Arms through Identify and records the chest, the Recreation slot and the given latch.
        /// </summary>
        internal static bool RearmRecreation(Container chest, bool latched)
        {
            if (!Identify.ArmFromChest(chest, RecreationSlot))
                return false;
            _repeatChest = chest;
            _repeatRune = RecreationSlot;
            _repeatSelection = latched;
            return true;
        }

        /// <summary>
        /// The selected rune must match the stored Recreation payload exactly before Craft runs.
        /// </summary>
        internal static bool TryRecreate(Container chest, Inventory holder, ItemData selectedRune,
            ItemData item, out string message)
        {
            message = "The personal runic chest cannot apply Recreation now.";
            if (!IsPrivate(chest) || _owner != Player.m_localPlayer
                || !ReferenceEquals(holder, _owner?.GetInventory()))
                return false;
            var batch = BatchFor(RecreationSlot);
            // SaveItem normalises the stack, so only identity and data are compared.
            if (!RecreationBatch(batch) || SaveItem(selectedRune) != batch.item)
                return false;
            var applied = Craft(chest, holder, RecreationSlot, item, out var why, out var done);
            message = applied ? done : why;
            return applied;
        }

        /// <summary>
        /// Uses one Recreation rune through RecreationTransaction. The consumption callback
        /// rechecks the batch and returns whether exactly one rune was removed.
        /// </summary>
        private static bool CraftRecreation(Container container, Inventory holder,
            PrivateRunicChestState.Batch batch, ItemData rune, ItemData item,
            out string why, out string done)
        {
            why = "Select an item in your own inventory.";
            done = "";
            if (_owner == null || !ReferenceEquals(holder, _owner.GetInventory())
                || !RecreationBatch(batch))
                return false;
            var applied = false;
            var message = why;
            Execute(container, "rune:" + RecreationSlot, () => WithStoreBusy(container, () =>
            {
                // The batch must still be the current Recreation batch with an unchanged payload
                // before any roll starts.
                if (!ReferenceEquals(BatchFor(RecreationSlot), batch) || !RecreationBatch(batch)
                    || SaveItem(rune) != batch.item)
                    throw new InvalidOperationException("The selected stored Recreation rune changed; no roll was started.");
                // With batches of 3 and 2, total is 5. Consuming from the first leaves 2, and the
                // callback checks for a total of 4 and a count of 2.
                var count = batch.count;
                var total = _state.batches
                    .Where(value => Slot(RestoreItem(value.item)) == RecreationSlot)
                    .Sum(value => value.count);
                // The callback runs inside the transaction and must be admitted as a native action
                // of the outer frame.
                applied = RecreationTransaction.TryUseFromChest(_owner, container, holder, rune, item, () =>
                {
                    // Any change since the checks above throws instead of consuming.
                    if (!NativeActionAdmitted(container)
                        || !ReferenceEquals(BatchFor(RecreationSlot), batch)
                        || batch.count != count || !RecreationBatch(batch)
                        || SaveItem(rune) != batch.item)
                        throw new InvalidOperationException("The stored Recreation rune changed before consumption.");
                    batch.count--;
                    if (batch.count == 0L)
                        _state.batches.Remove(batch);
                    _book = null;
                    InventoryChanged.Invoke(holder, new object[] { false, false });
                    // The returned bool tells the transaction whether consumption matched exactly.
                    return _state.batches
                        .Where(value => Slot(RestoreItem(value.item)) == RecreationSlot)
                        .Sum(value => value.count) == total - 1L
                        && batch.count == count - 1L;
                }, out message);
            }));
            why = message;
            done = applied ? message : "";
            return applied;
        }

        /// <summary>
        /// Validate checks both. RefreshView sets builtSpace to -1 when the alias layout flips, and
        /// RecreationDrop reads a cell's Id.
        /// </summary>
        private static readonly FieldInfo WindowBuiltSpace =
            AccessTools.DeclaredField(typeof(RuneChestWindow), "builtSpace");
        private static readonly FieldInfo CellId =
            AccessTools.DeclaredField(typeof(RuneChestWindow.Cell), "Id");

        /// <summary>
        /// Resolved during type initialisation through Instance, so a missing AddItem overload
        /// fails when the class is first used.
        /// </summary>
        private static readonly MethodInfo ExactRunePlacement = Instance(typeof(Inventory),
            "AddItem", typeof(bool), typeof(ItemData), typeof(int),
            typeof(int), typeof(int), typeof(bool));

        /// <summary>
        /// Wraps Identify.ArmFromChest, so the shift state at arming time is remembered for private
        /// chests.
        /// </summary>
        [HarmonyPatch]
        private static class RememberNativeRuneSelection
        {
            private static MethodBase TargetMethod()
            {
                return Pov6Compatibility.StaticMethod(typeof(Identify), "ArmFromChest",
                    typeof(bool), typeof(Container), typeof(string));
            }

            /// <summary>
            /// Shift is sampled before the original runs and passed to the postfix through __state.
            /// </summary>
            private static void Prefix(out bool __state)
            {
                __state = Input.GetKey(KeyCode.LeftShift)
                    || Input.GetKey(KeyCode.RightShift);
            }

            /// <summary>
            /// Records the selection only when arming succeeded from this private chest.
            /// </summary>
            private static void Postfix(Container chest, string id, bool __result, bool __state)
            {
                if (!__result || !IsPrivate(chest) || ArmedSource.GetValue(null) != chest)
                    return;
                _repeatChest = chest;
                _repeatRune = id;
                _repeatSelection = __state;
            }
        }

        /// <summary>
        /// Replaces Identify's shift check with true while the remembered rune stays armed from the
        /// remembered private chest with the latch set. In every other case the original check
        /// runs.
        /// </summary>
        [HarmonyPatch]
        private static class NativePrivateRepeatMode
        {
            private static MethodBase TargetMethod()
            {
                return Pov6Compatibility.StaticMethod(typeof(Identify), "get_ShiftHeld",
                    typeof(bool));
            }

            /// <summary>
            /// Returning false skips the original getter and keeps the forced true.
            /// </summary>
            private static bool Prefix(ref bool __result)
            {
                if (_repeatChest == null || !IsPrivate(_repeatChest)
                    || ArmedSource.GetValue(null) != _repeatChest
                    || !(ArmedRune.GetValue(null) is ItemData item)
                    || item.m_dropPrefab == null
                    || item.m_dropPrefab.name != _repeatRune || !_repeatSelection)
                    return true;
                __result = true;
                return false;
            }
        }

        /// <summary>
        /// Any disarm clears the remembered selection.
        /// </summary>
        [HarmonyPatch]
        private static class ForgetNativeRuneSelection
        {
            private static MethodBase TargetMethod()
            {
                return Pov6Compatibility.StaticMethod(typeof(Identify), "Disarm",
                    typeof(void));
            }

            private static void Postfix() { ClearRepeatSelection(); }
        }

        /// <summary>
        /// Guards rune-type and window prefixes that would act on the station. A shared rule
        /// decides whether each one runs, is skipped as neutral, or is skipped as refused.
        /// </summary>
        [HarmonyPatch]
        private static class NativeInventoryInputAdmission
        {
            /// <summary>
            /// Both rune types' selection state must be nested value types, because their nullable
            /// forms appear in the patched signatures.
            /// </summary>
            private static IEnumerable<MethodBase> TargetMethods()
            {
                var selection = typeof(RecreationRune).GetNestedType("HandledSelection",
                    BindingFlags.NonPublic);
                if (selection == null || !selection.IsValueType)
                    throw new MissingMemberException("Recreation selection state changed.");
                var nullable = typeof(Nullable<>).MakeGenericType(selection);
                yield return NativePrefix(typeof(RecreationRune), "SelectTarget",
                    typeof(InventoryGui), typeof(InventoryGrid), typeof(ItemData),
                    nullable.MakeByRefType());
                var mirrorSelection = typeof(MirrorRune).GetNestedType("HandledSelection",
                    BindingFlags.NonPublic) ?? throw new MissingMemberException("Mirror selection state changed.");
                var mirrorNullable = typeof(Nullable<>).MakeGenericType(mirrorSelection);
                yield return NativePrefix(typeof(MirrorRune), "SelectTarget",
                    typeof(InventoryGui), typeof(InventoryGrid), typeof(ItemData),
                    mirrorNullable.MakeByRefType());
                yield return NativePrefix(typeof(Identify), "RuneTarget",
                    typeof(InventoryGui), typeof(InventoryGrid), typeof(ItemData));
                yield return NativePrefix(typeof(Identify), "RuneRightClick",
                    typeof(InventoryGrid), typeof(ItemData));
                yield return NativePrefix(typeof(RuneChestWindow), "TakeAll",
                    typeof(InventoryGui));
                yield return NativePrefix(typeof(RuneChestWindow), "PlaceStacks",
                    typeof(InventoryGui));
                yield return NativePrefix(typeof(RuneChestWindow), "DepositClick",
                    typeof(InventoryGui), typeof(InventoryGrid), typeof(ItemData),
                    typeof(InventoryGrid.Modifier));
                yield return NativePrefix(typeof(RuneChestWindow), "DropOutside",
                    typeof(InventoryGui));
            }

            /// <summary>
            /// While the shown container is a station, each target Prefix runs only when
            /// PrivateRunicSessionRules.NativeCallback says Execute.
            /// </summary>
            [HarmonyPriority(FirstPrivate)]
            private static bool Prefix(
                bool __runOriginal, MethodBase __originalMethod, ref bool __result)
            {
                var station = Shown;
                if (!IsStation(station))
                    return true;
                // A private action counts only when this system handles the station and an outer
                // frame is admitted.
                var private_action = Handles(station) && NativeActionAdmitted(station);
                var owner = PrivateRunicSession.Admitted(station, false);
                // Calls from Identify or either rune type are treated as modal actions.
                var identify = __originalMethod.DeclaringType?.DeclaringType == typeof(Identify);
                var modal_action = identify
                    || __originalMethod.DeclaringType?.DeclaringType == typeof(RecreationRune)
                    || __originalMethod.DeclaringType?.DeclaringType == typeof(MirrorRune);
                // The decision takes into account whether an earlier prefix already skipped, the
                // private action, session admission and the modal flag.
                var disposition = PrivateRunicSessionRules.NativeCallback(
                    __runOriginal, private_action, owner, modal_action);
                if (disposition == PrivateRunicSessionRules.CallbackAdmission.Execute)
                    return true;
                // A skipped Prefix reports true for the neutral case and false for a refusal.
                __result = disposition == PrivateRunicSessionRules.CallbackAdmission.Neutral;
                return false;
            }
        }

        /// <summary>
        /// For stations that are not anvils, interacting opens the projection and the native
        /// interaction never runs.
        /// </summary>
        [HarmonyPatch]
        private static class Interaction
        {
            private static MethodBase TargetMethod()
            {
                return Instance(typeof(Container), "Interact", typeof(bool),
                    typeof(Humanoid), typeof(bool), typeof(bool));
            }

            /// <summary>
            /// Holding interact, or a character that is not a player, opens nothing and reports
            /// false.
            /// </summary>
            [HarmonyPriority(FirstPrivate)]
            private static bool Prefix(Container __instance, Humanoid character,
                bool hold, bool __runOriginal, ref bool __result)
            {
                if (!IsStation(__instance) || PrivateBeyondAnvil.IsStation(__instance))
                    return true;
                // Keeps a refusal already made by an earlier prefix.
                __result = __runOriginal && !hold && character is Player player
                    && Open(__instance, player);
                return false;
            }
        }

        /// <summary>
        /// Replaces the hover text of stations that are not anvils with the chest name and a use
        /// prompt.
        /// </summary>
        [HarmonyPatch]
        private static class Hover
        {
            private static MethodBase TargetMethod()
            {
                return Instance(typeof(Container), "GetHoverText", typeof(string));
            }

            private static void Postfix(Container __instance, ref string __result)
            {
                if (IsStation(__instance) && !PrivateBeyondAnvil.IsStation(__instance))
                    __result = Localization.instance.Localize(Name
                        + "\n[<color=yellow><b>$KEY_Use</b></color>] Open your personal rune stash");
            }
        }

        /// <summary>
        /// Replaces the hover name of stations that are not anvils with the chest name.
        /// </summary>
        [HarmonyPatch]
        private static class HoverName
        {
            private static MethodBase TargetMethod()
            {
                return Instance(typeof(Container), "GetHoverName", typeof(string));
            }

            private static void Postfix(Container __instance, ref string __result)
            {
                if (IsStation(__instance) && !PrivateBeyondAnvil.IsStation(__instance))
                    __result = Name;
            }
        }

        /// <summary>
        /// GetInventory on a handled station returns the projection or the sealed empty inventory,
        /// never the container's own inventory.
        /// </summary>
        [HarmonyPatch]
        private static class InventoryProjection
        {
            private static MethodBase TargetMethod()
            {
                return Instance(typeof(Container), "GetInventory", typeof(Inventory));
            }

            [HarmonyPriority(FirstPrivate)]
            private static bool Prefix(Container __instance, ref Inventory __result)
            {
                if (PrivateBeyondAnvil.IsStation(__instance) || !Handles(__instance))
                    return true;
                __result = Projected(__instance);
                return false;
            }
        }

        /// <summary>
        /// Ownership of a handled station means the projection is private right now.
        /// </summary>
        [HarmonyPatch]
        private static class LocalOwnership
        {
            private static MethodBase TargetMethod()
            {
                return Instance(typeof(Container), "IsOwner", typeof(bool));
            }

            [HarmonyPriority(FirstPrivate)]
            private static bool Prefix(Container __instance, ref bool __result)
            {
                if (PrivateBeyondAnvil.IsStation(__instance) || !Handles(__instance))
                    return true;
                __result = IsPrivate(__instance);
                return false;
            }
        }

        /// <summary>
        /// Saving, in-use marking, and every open, stack and take-all request or response are
        /// skipped for all stations, so nothing crosses the network container path.
        /// </summary>
        [HarmonyPatch]
        private static class NoSharedSave
        {
            private static IEnumerable<MethodBase> TargetMethods()
            {
                yield return Instance(typeof(Container), "Save", typeof(void));
                yield return Instance(typeof(Container), "SetInUse", typeof(void), typeof(bool));
                foreach (var method in new[] { "RPC_RequestOpen", "RPC_RequestStack", "RPC_RequestTakeAll" })
                    yield return Instance(typeof(Container), method, typeof(void), typeof(long), typeof(long));
                foreach (var method in new[] { "RPC_OpenResponse", "RPC_StackResponse", "RPC_TakeAllResponse" })
                    yield return Instance(typeof(Container), method, typeof(void), typeof(long), typeof(bool));
            }

            /// <summary>
            /// False skips the original for stations. Other containers run normally.
            /// </summary>
            [HarmonyPriority(FirstPrivate)]
            private static bool Prefix(Container __instance) { return !IsStation(__instance); }
        }

        /// <summary>
        /// The patch is applied only when the storage guard type exists in the rune chest assembly.
        /// </summary>
        [HarmonyPatch]
        private static class NoSharedStorageFallback
        {
            private static Type Guard
            {
                get { return typeof(PassiveTree.RuneChest).Assembly.GetType("PassiveTree.StorageGuard", false); }
            }

            private static bool Prepare() { return Guard != null; }

            private static MethodBase TargetMethod()
            {
                return Pov6Compatibility.StaticMethod(Guard, "Ensure",
                    typeof(bool), typeof(Container));
            }

            [HarmonyPriority(FirstPrivate)]
            private static bool Prefix(Container __0, ref bool __result)
            {
                if (!IsStation(__0))
                    return true;
                // Do not adopt private items into the fallback shared/ZDO
                // store or run its legacy migration against the sealed view.
                __result = false;
                return false;
            }
        }

        /// <summary>
        /// Native Load on a station reports false without loading anything.
        /// </summary>
        [HarmonyPatch]
        private static class NoSharedLoad
        {
            private static MethodBase TargetMethod()
            {
                return Instance(typeof(Container), "Load", typeof(bool));
            }

            [HarmonyPriority(FirstPrivate)]
            private static bool Prefix(Container __instance, ref bool __result)
            {
                if (!IsStation(__instance))
                    return true;
                __result = false;
                return false;
            }
        }

        /// <summary>
        /// Routes the rune chest's Writable, Open and Granted checks for stations.
        /// </summary>
        [HarmonyPatch]
        private static class PrivateAccess
        {
            private static IEnumerable<MethodBase> TargetMethods()
            {
                foreach (var method in new[] { "Writable", "Open", "Granted" })
                    yield return Pov6Compatibility.StaticMethod(typeof(PassiveTree.RuneChest), method, typeof(bool), typeof(Container));
            }

            [HarmonyPriority(FirstPrivate)]
            private static bool Prefix(Container c, MethodBase __originalMethod, ref bool __result)
            {
                if (!IsStation(c))
                    return true;
                // Open requires a fully opened projection. The other two only require it to be
                // private.
                __result = __originalMethod.Name == "Open" ? IsOpen(c) : IsPrivate(c);
                return false;
            }
        }

        /// <summary>
        /// The rune store's Read returns the private book for stations.
        /// </summary>
        [HarmonyPatch]
        private static class PrivateBook
        {
            private static MethodBase TargetMethod()
            {
                return Instance(typeof(Store), "Read", typeof(Dictionary<string, Balance>));
            }

            [HarmonyPriority(FirstPrivate)]
            private static bool Prefix(Store __instance, ref Dictionary<string, Balance> __result)
            {
                var station = __instance.GetComponent<Container>();
                if (!IsStation(station))
                    return true;
                // A read error marks the projection failed and returns an empty book. Tick then
                // closes it on the next refresh.
                try { __result = ReadBook(station); }
                catch (Exception error)
                {
                    _failed = true;
                    Notice(error);
                    __result = new Dictionary<string, Balance>(StringComparer.Ordinal);
                }
                return false;
            }
        }

        /// <summary>
        /// The store reports damage for a station that is not private or has failed.
        /// </summary>
        [HarmonyPatch]
        private static class PrivateBookValidity
        {
            private static MethodBase TargetMethod()
            {
                return Instance(typeof(Store), "get_Damaged", typeof(bool));
            }

            [HarmonyPriority(FirstPrivate)]
            private static bool Prefix(Store __instance, ref bool __result)
            {
                var station = __instance.GetComponent<Container>();
                if (!IsStation(station))
                    return true;
                __result = !IsPrivate(station) || _failed;
                return false;
            }
        }

        /// <summary>
        /// Adds the marked slots to the window layout when this system handles the shown station.
        /// </summary>
        [HarmonyPatch]
        private static class RecreationCell
        {
            private static MethodBase TargetMethod()
            {
                return Pov6Compatibility.StaticMethod(typeof(RuneChestWindow), "get_SlotRows", typeof(string[][]));
            }

            private static void Postfix(ref string[][] __result)
            {
                var shown = Shown;
                // Recreation gets its own row at the end if no row contains it.
                if (Handles(shown) && __result.SelectMany(row => row)
                    .All(id => id != RecreationSlot))
                    __result = __result.Concat(new[] { new[] { RecreationSlot } }).ToArray();
                // Mirroring joins Recreation's row. Rows [[A, B]] become [[A, B], [Recreation]]
                // and then [[A, B], [Recreation, Mirroring]].
                if (Handles(shown) && __result.SelectMany(row => row)
                    .All(id => id != MirroringSlot))
                    __result = __result.Select(row =>
                        row.Contains(RecreationSlot) ? row.Concat(new[] { MirroringSlot }).ToArray() : row)
                        .ToArray();
            }
        }

        /// <summary>
        /// Supplies the sample for marked slots on stations. Stored stock gives the stored sample,
        /// otherwise a newly created rune or null.
        /// </summary>
        [HarmonyPatch]
        private static class RecreationSample
        {
            private static MethodBase TargetMethod()
            {
                return Pov6Compatibility.StaticMethod(typeof(PassiveTree.RuneChest), "Sample", typeof(ItemData),
                    typeof(Container), typeof(string));
            }

            /// <summary>
            /// A creation error yields null instead of propagating.
            /// </summary>
            [HarmonyPriority(FirstPrivate)]
            private static bool Prefix(Container c, string id, ref ItemData __result)
            {
                if (!IsStation(c) || !MarkedSlot(id))
                    return true;
                if (ReadBook(c).TryGetValue(id, out var balance))
                    __result = balance.Sample;
                else
                    try { __result = id == MirroringSlot ? MirrorRune.Create() : RecreationRune.Create(); }
                    catch { __result = null; }
                return false;
            }
        }

        /// <summary>
        /// Handles left clicks on marked cells of a station. Dropping a matching held marked rune
        /// deposits the dragged amount.
        /// </summary>
        [HarmonyPatch]
        private static class RecreationDrop
        {
            private static MethodBase TargetMethod()
            {
                return Pov6Compatibility.StaticMethod(typeof(RuneChestWindow), "Click", typeof(void),
                    typeof(RuneChestWindow.Cell), typeof(PointerEventData.InputButton));
            }

            [HarmonyPriority(FirstPrivate)]
            private static bool Prefix(RuneChestWindow.Cell cell,
                PointerEventData.InputButton button, bool __runOriginal)
            {
                var station = Shown;
                // If an earlier prefix skipped the click on a station, the click is skipped here
                // as well.
                if (IsStation(station) && !__runOriginal)
                    return false;
                var id = CellId.GetValue(cell) as string;
                var gui = InventoryGui.instance;
                if (!IsStation(station) || button != PointerEventData.InputButton.Left
                    || !MarkedSlot(id) || gui == null)
                    return true;
                var held = DragItem.GetValue(gui) as ItemData;
                var source = DragInventory.GetValue(gui) as Inventory;
                if (held == null)
                    return true;
                // A held rune of the wrong kind or slot is swallowed without a deposit.
                if (!SupportedMarkedRune(held) || Slot(held) != id || source == null || station == null)
                    return false;
                try
                {
                    // The drag is cleared only after a successful deposit.
                    if (Deposit(station, source, held, (int)DragAmount.GetValue(gui)))
                        ClearDrag.Invoke(gui, new object[] { null, null, 1 });
                }
                catch (Exception error) { Notice(error); }
                return false;
            }
        }

        /// <summary>
        /// Controls arming from stations. Recreation arms the stored rune, while Mirroring and
        /// unsupported stored runes are refused with a withdraw message. Other runes arm natively.
        /// </summary>
        [HarmonyPatch]
        private static class MarkedRuneArming
        {
            private static MethodBase TargetMethod()
            {
                return Pov6Compatibility.StaticMethod(typeof(Identify), "ArmFromChest",
                    typeof(bool), typeof(Container), typeof(string));
            }

            [HarmonyPriority(FirstPrivate)]
            private static bool Prefix(Container chest, string id, bool __runOriginal, ref bool __result)
            {
                if (!IsStation(chest))
                    return true;
                if (!__runOriginal)
                {
                    __result = false;
                    return false;
                }
                // BatchFor may throw on a stored rune that cannot be read. Harmony then passes the
                // error to the caller.
                var batch = IsPrivate(chest) ? BatchFor(id) : null;
                if (id == RecreationSlot)
                {
                    __result = TryArmRecreation(chest);
                    return false;
                }
                // Every marked slot other than Recreation is refused here, as is any batch with
                // extra data or foreign custom data.
                if (MarkedSlot(id) || (batch != null
                    && (batch.extra?.Count > 0 || !SupportedApplication(RestoreItem(batch.item)))))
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
        /// Native book saves are skipped for stations.
        /// </summary>
        [HarmonyPatch]
        private static class NoNativeBookSave
        {
            private static MethodBase TargetMethod()
            {
                return Instance(typeof(Store), "Save", typeof(void));
            }

            [HarmonyPriority(FirstPrivate)]
            private static bool Prefix(Store __instance)
            {
                return !IsStation(__instance.GetComponent<Container>());
            }
        }

        /// <summary>
        /// Native book commits report false for stations, so no shared balance is written.
        /// </summary>
        [HarmonyPatch]
        private static class NoNativeBookCommit
        {
            private static MethodBase TargetMethod()
            {
                return Instance(typeof(Store), "Commit", typeof(bool),
                    typeof(Dictionary<string, Balance>), typeof(string), typeof(bool));
            }

            [HarmonyPriority(FirstPrivate)]
            private static bool Prefix(Store __instance, ref bool __result)
            {
                if (!IsStation(__instance.GetComponent<Container>()))
                    return true;
                __result = false;
                return false;
            }
        }

        /// <summary>
        /// Native spending from a station reports false.
        /// </summary>
        [HarmonyPatch]
        private static class NoNativeSpend
        {
            private static MethodBase TargetMethod()
            {
                return Pov6Compatibility.StaticMethod(typeof(PassiveTree.RuneChest), "Spend", typeof(bool),
                    typeof(Container), typeof(string), typeof(int));
            }

            [HarmonyPriority(FirstPrivate)]
            private static bool Prefix(Container c, ref bool __result)
            {
                if (!IsStation(c))
                    return true;
                __result = false;
                return false;
            }
        }

        /// <summary>
        /// Native refunds into a station are skipped.
        /// </summary>
        [HarmonyPatch]
        private static class NoNativeRefund
        {
            private static MethodBase TargetMethod()
            {
                return Pov6Compatibility.StaticMethod(typeof(PassiveTree.RuneChest), "Refund", typeof(void),
                    typeof(Container), typeof(string), typeof(int));
            }

            [HarmonyPriority(FirstPrivate)]
            private static bool Prefix(Container c) { return !IsStation(c); }
        }

        /// <summary>
        /// Native deposits into a station go through Deposit. Errors are reported and yield false.
        /// </summary>
        [HarmonyPatch]
        private static class PrivateDeposit
        {
            private static MethodBase TargetMethod()
            {
                return Pov6Compatibility.StaticMethod(typeof(PassiveTree.RuneChest), "Deposit", typeof(bool),
                    typeof(Container), typeof(Inventory), typeof(ItemData), typeof(int), typeof(bool));
            }

            [HarmonyPriority(FirstPrivate)]
            private static bool Prefix(Container c, Inventory from, ItemData item,
                int amount, bool __runOriginal, ref bool __result)
            {
                if (!IsStation(c))
                    return true;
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

        /// <summary>
        /// Native withdrawals from a station go through Withdraw with no amount limit beyond one
        /// stack. Errors yield 0.
        /// </summary>
        [HarmonyPatch]
        private static class PrivateWithdraw
        {
            private static MethodBase TargetMethod()
            {
                return Pov6Compatibility.StaticMethod(typeof(PassiveTree.RuneChest), "Withdraw", typeof(int),
                    typeof(Container), typeof(string), typeof(Inventory));
            }

            [HarmonyPriority(FirstPrivate)]
            private static bool Prefix(Container c, string id, Inventory to,
                bool __runOriginal, ref int __result)
            {
                if (!IsStation(c))
                    return true;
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

        /// <summary>
        /// Native rune crafting on a station goes through Craft. Error messages become the why
        /// text.
        /// </summary>
        [HarmonyPatch]
        private static class PrivateRune
        {
            private static MethodBase TargetMethod()
            {
                return Pov6Compatibility.StaticMethod(typeof(PassiveTree.RuneChest), "Craft", typeof(bool),
                    typeof(Container), typeof(Inventory), typeof(string), typeof(ItemData),
                    typeof(string).MakeByRefType(), typeof(string).MakeByRefType());
            }

            /// <summary>
            /// The why text is preset, so every skipped path returns a message.
            /// </summary>
            [HarmonyPriority(FirstPrivate)]
            private static bool Prefix(Container c, Inventory holder, string id, ItemData item,
                bool __runOriginal, ref string why, ref string done, ref bool __result)
            {
                if (!IsStation(c))
                    return true;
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

        /// <summary>
        /// Native self-use on a station goes through UseSelf. Skipped and failing calls report
        /// true, meaning handled, so the native use does not proceed.
        /// </summary>
        [HarmonyPatch]
        private static class PrivateSelfRune
        {
            private static MethodBase TargetMethod()
            {
                return Pov6Compatibility.StaticMethod(typeof(PassiveTree.RuneChest), "UseSelf", typeof(bool),
                    typeof(Container), typeof(string));
            }

            [HarmonyPriority(FirstPrivate)]
            private static bool Prefix(Container c, string id, bool __runOriginal, ref bool __result)
            {
                if (!IsStation(c))
                    return true;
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

        /// <summary>
        /// Native stacking into a station runs only during an action, so each deposit nests under
        /// that action's frame.
        /// </summary>
        [HarmonyPatch]
        private static class PrivateStack
        {
            private static MethodBase TargetMethod()
            {
                return Pov6Compatibility.StaticMethod(typeof(PassiveTree.RuneChest), "StackFrom", typeof(int),
                    typeof(Container), typeof(IEnumerable<ItemData>), typeof(bool));
            }

            [HarmonyPriority(FirstPrivate)]
            private static bool Prefix(Container c, IEnumerable<ItemData> items,
                bool __runOriginal, ref int __result)
            {
                if (!IsStation(c))
                    return true;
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
        /// Native recovery reports false for stations.
        /// </summary>
        [HarmonyPatch]
        private static class NoSharedRecovery
        {
            private static MethodBase TargetMethod()
            {
                return Pov6Compatibility.StaticMethod(typeof(PassiveTree.RuneChest), "Recover", typeof(bool),
                    typeof(Container));
            }

            [HarmonyPriority(FirstPrivate)]
            private static bool Prefix(Container c, ref bool __result)
            {
                if (!IsStation(c))
                    return true;
                __result = false;
                return false;
            }
        }

        /// <summary>
        /// The anvil may not write to a station as a crafting chest.
        /// </summary>
        [HarmonyPatch]
        private static class NoSharedCraftingSupply
        {
            private static MethodBase TargetMethod()
            {
                return Pov6Compatibility.StaticMethod(typeof(Anvil), "CanWriteChest", typeof(bool),
                    typeof(Container), typeof(Player));
            }

            [HarmonyPriority(FirstPrivate)]
            private static bool Prefix(Container c, ref bool __result)
            {
                if (!IsStation(c))
                    return true;
                __result = false;
                return false;
            }
        }

        /// <summary>
        /// Wraps the GUI's slot selection. Marked-rune deposits are handled directly, and every
        /// other selection runs the native method inside an action frame that the Finalizer
        /// finishes.
        /// </summary>
        [HarmonyPatch]
        private static class Selection
        {
            private static MethodBase TargetMethod()
            {
                return Instance(typeof(InventoryGui), "OnSelectedItem", typeof(void),
                    typeof(InventoryGrid), typeof(ItemData), typeof(Vector2i), typeof(InventoryGrid.Modifier));
            }

            /// <summary>
            /// The frame travels to the Finalizer through __state. When it is null, End does
            /// nothing.
            /// </summary>
            [HarmonyPriority(FirstPrivate)]
            private static bool Prefix(InventoryGui __instance, InventoryGrid grid,
                ItemData item, Vector2i __2, InventoryGrid.Modifier mod, bool __runOriginal,
                MethodBase __originalMethod, out ActionFrame __state)
            {
                __state = null;
                var station = Shown;
                if (station == null || !Handles(station))
                    return true;
                if (!__runOriginal || !IsPrivate(station)
                    || !SelectionAllowed(__instance, grid, item, mod))
                    return false;
                // The session may consume the selection without any native work.
                if (PrivateRunicSession.HandleSelectionOnly(
                        station, true, __instance, grid, item, mod))
                    return false;
                // With a required server, the native call may be deferred with its original
                // arguments.
                if (ServerCharacterOperations.Required && PrivateRunicSession.DeferNativeServerAction(
                    station, true, __instance, __originalMethod,
                    new object[] { grid, item, __2, mod }))
                    return false;
                // Intentional marked-rune moves only count while nothing is armed, so an armed
                // Identify keeps its own target handling.
                var held = DragItem.GetValue(__instance) as ItemData;
                var drag = DragInventory.GetValue(__instance) as Inventory;
                // Keep native placement while a private rune is armed.
                // Identify owns its target; do not compete with that
                // selected action or bypass its native confirmation.
                var intentional_deposit = !Identify.Armed && held == null
                    && ReferenceEquals(grid.GetInventory(), _owner.GetInventory())
                    && mod == InventoryGrid.Modifier.Move
                    && SupportedMarkedRune(item);
                var intentional_withdraw = !Identify.Armed
                    && ReferenceEquals(grid.GetInventory(), _inventory)
                    && SupportedMarkedRune(held);
                // A shift-click on a marked rune in the bag deposits the whole stack. Dropping a
                // held marked rune on the projected grid deposits the dragged amount from the drag
                // source and then clears the drag.
                if (intentional_deposit || intentional_withdraw)
                {
                    try
                    {
                        var source = intentional_deposit
                            ? _owner.GetInventory() : drag;
                        var moved = intentional_deposit ? item : held;
                        var amount = intentional_deposit ? moved.m_stack
                            : (int)DragAmount.GetValue(__instance);
                        if (source != null && Deposit(station, source, moved, amount) && intentional_withdraw)
                            ClearDrag.Invoke(__instance, new object[] { null, null, 1 });
                    }
                    catch (Exception error) { Notice(error); }
                    return false;
                }
                // The native selection runs only when a frame opened.
                __state = Begin(station, "inventory-selection");
                return __state != null;
            }

            /// <summary>
            /// Finishes the frame even when the native method threw. Returning the exception
            /// unchanged lets Harmony rethrow it.
            /// </summary>
            private static Exception Finalizer(Exception __exception, ActionFrame __state)
            {
                End(__state, __exception);
                return __exception;
            }
        }

        /// <summary>
        /// Wraps take-all, stack-all and right-click in action frames when no server character
        /// operations are present.
        /// </summary>
        [HarmonyPatch]
        private static class InventoryActions
        {
            /// <summary>
            /// Only one of this class and ServerInventoryActions is applied, depending on whether
            /// server operations are present.
            /// </summary>
            private static bool Prepare() => !ServerCharacterOperations.Present;

            private static IEnumerable<MethodBase> TargetMethods()
            {
                yield return Instance(typeof(InventoryGui), "OnTakeAll", typeof(void));
                yield return Instance(typeof(InventoryGui), "OnStackAll", typeof(void));
                yield return Instance(
                    typeof(InventoryGui), "OnRightClickItem", typeof(void),
                    typeof(InventoryGrid), typeof(ItemData), typeof(Vector2i));
            }

            [HarmonyPriority(FirstPrivate)]
            private static bool Prefix(bool __runOriginal, MethodBase __originalMethod,
                out ActionFrame __state)
            {
                __state = null;
                var station = Shown;
                if (station == null || !Handles(station))
                    return true;
                if (!__runOriginal || !IsPrivate(station))
                    return false;
                // Take-all and stack-all are recorded as transfers, and right-click as an
                // inventory action.
                var kind = __originalMethod.Name is "OnTakeAll" or "OnStackAll"
                    ? "inventory-transfer" : "inventory-action";
                __state = Begin(station, kind);
                return __state != null;
            }

            private static Exception Finalizer(Exception __exception, ActionFrame __state)
            {
                End(__state, __exception);
                return __exception;
            }
        }

        /// <summary>
        /// The server variant of InventoryActions: each call may first be deferred with its
        /// arguments before a frame opens.
        /// </summary>
        [HarmonyPatch]
        private static class ServerInventoryActions
        {
            private static bool Prepare() => ServerCharacterOperations.Present;

            private static IEnumerable<MethodBase> TargetMethods()
            {
                yield return Instance(typeof(InventoryGui), "OnTakeAll", typeof(void));
                yield return Instance(typeof(InventoryGui), "OnStackAll", typeof(void));
                yield return Instance(
                    typeof(InventoryGui), "OnRightClickItem", typeof(void),
                    typeof(InventoryGrid), typeof(ItemData), typeof(Vector2i));
            }

            [HarmonyPriority(FirstPrivate)]
            private static bool Prefix(InventoryGui __instance, bool __runOriginal,
                MethodBase __originalMethod, object[] __args, out ActionFrame __state)
            {
                __state = null;
                var station = Shown;
                if (station == null || !Handles(station))
                    return true;
                if (!__runOriginal || !IsPrivate(station))
                    return false;
                // A deferred call skips the native method now.
                if (PrivateRunicSession.DeferNativeServerAction(station, true,
                    __instance, __originalMethod, __args))
                    return false;
                var kind = __originalMethod.Name is "OnTakeAll" or "OnStackAll"
                    ? "inventory-transfer" : "inventory-action";
                __state = Begin(station, kind);
                return __state != null;
            }

            private static Exception Finalizer(Exception __exception, ActionFrame __state)
            {
                End(__state, __exception);
                return __exception;
            }
        }

        /// <summary>
        /// Items in any projection inventory cannot be used.
        /// </summary>
        [HarmonyPatch]
        private static class NoStoredUse
        {
            private static MethodBase TargetMethod()
            {
                return Instance(typeof(Humanoid), "UseItem", typeof(void),
                    typeof(Inventory), typeof(ItemData), typeof(bool));
            }

            [HarmonyPriority(FirstPrivate)]
            private static bool Prefix(Inventory inventory)
            {
                if (!OwnsInventory(inventory)) return true;
                DenyUse();
                return false;
            }
        }

        /// <summary>
        /// Blocks drops from projection inventories, and any drop by the local player while a
        /// private projection is loaded.
        /// </summary>
        [HarmonyPatch]
        private static class NoWorldDrop
        {
            private static MethodBase TargetMethod()
            {
                return Instance(typeof(Humanoid), "DropItem", typeof(bool),
                    typeof(Inventory), typeof(ItemData), typeof(int));
            }

            [HarmonyPriority(FirstPrivate)]
            private static bool Prefix(Humanoid __instance, Inventory inventory, ref bool __result)
            {
                var public_inventory = OwnsInventory(inventory);
                // The second condition covers drops from the player's own bag during a private
                // visit.
                var active_crafting = ReferenceEquals(__instance, Player.m_localPlayer)
                    && _container != null && IsPrivate(_container);
                if (!public_inventory && !active_crafting)
                    return true;
                DenyUse();
                __result = false;
                return false;
            }
        }

        /// <summary>
        /// Keeps the rune window in step with the projection. The prefix forces a layout rebuild
        /// when handling flips, and the postfix ticks and then shows or hides the private view.
        /// </summary>
        [HarmonyPatch]
        private static class RefreshView
        {
            private static MethodBase TargetMethod()
            {
                return Pov6Compatibility.StaticMethod(typeof(RuneChestWindow), "Refresh", typeof(void), typeof(InventoryGui));
            }

            /// <summary>
            /// Anvil stations the session does not route are left to the anvil's own handling.
            /// </summary>
            [HarmonyPriority(FirstPrivate)]
            private static void Prefix()
            {
                if (PrivateBeyondAnvil.IsStation(Shown) && !Handles(Shown))
                    return;
                var aliased = Handles(Shown);
                // The layout is reset only when the handled state changes, not on every refresh.
                if (aliased == _aliasLayout)
                    return;
                _aliasLayout = aliased;
                // A builtSpace of -1 makes the window rebuild its layout on this refresh.
                WindowBuiltSpace.SetValue(null, -1f);
            }

            /// <summary>
            /// Tick runs first, so a projection that has just closed hides its view in this same
            /// refresh.
            /// </summary>
            private static void Postfix()
            {
                if (PrivateBeyondAnvil.IsStation(Shown) && !Handles(Shown))
                    return;
                Tick();
                // The view is refreshed only for a fully opened projection whose session chrome
                // refresh succeeds, and hidden otherwise.
                if (_container != null && IsOpen(_container))
                {
                    // _container is checked again because RefreshChrome may have closed the
                    // projection.
                    if (PrivateRunicSession.RefreshChrome(_container, true) && _container != null)
                        ViewRefresh?.Invoke(_container);
                    else
                        ViewHide?.Invoke();
                }
                else
                    ViewHide?.Invoke();
            }
        }

        /// <summary>
        /// Restoring the native window always hides the private view.
        /// </summary>
        [HarmonyPatch]
        private static class RestoreView
        {
            private static MethodBase TargetMethod()
            {
                return Pov6Compatibility.StaticMethod(typeof(RuneChestWindow), "Restore", typeof(void));
            }

            private static void Postfix()
            {
                ViewHide?.Invoke();
            }
        }

        /// <summary>
        /// When the GUI hides or closes its container while idle, a projection that is no longer
        /// shown is closed.
        /// </summary>
        [HarmonyPatch]
        private static class CloseView
        {
            private static IEnumerable<MethodBase> TargetMethods()
            {
                yield return Instance(typeof(InventoryGui), "Hide", typeof(void));
                yield return Instance(typeof(InventoryGui), "CloseContainer", typeof(void));
            }

            private static void Postfix()
            {
                if (!Busy && _container != null && !ReferenceEquals(Shown, _container))
                    Close();
            }
        }
        /// <summary>
        /// State of the lazy retirement scan: the open file enumerator, the character it belongs
        /// to, and the stored-state string when it started.
        /// </summary>
        private static IEnumerator<string> _completedActions;
        private static long _completedOwner;
        private static string _completedScanState;
    }
}
