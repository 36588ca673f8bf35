/*
 * Keeps a per-character private stash for runic anvil stations in the player's custom data under
 * Key, and shows it through a one-slot projected Inventory instead of the station's shared
 * storage. OpenProjection or PurchaseProjection binds the static session fields, Tick and the
 * Harmony patches keep the game's container, store, craft and inventory calls pointed at that
 * private state, and Close clears the fields again. Mutating work runs between Begin and End,
 * which snapshot property and bag, raise the revision, update receipts and, unless the action
 * counts as ordinary and finishes cleanly, write start, result and done records under the
 * character's data folder and commit the character save. Blocked, NextCompletedRetirement and
 * CompletePurchaseProof read those records back to decide whether a new action may start, whether
 * a finished action's files may be retired, and whether a purchase is complete.
 */
using Beyond.Core;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using UnityEngine;
using PassiveTree;
using PassiveTree.RunicCraft;
using PassiveTree.UI;

namespace Beyond.Plugin.Integration
{
    /// <summary>
    /// All session state lives in static fields, so only one private anvil can be bound at a time,
    /// and every patch below reads the same bound container, owner and state.
    /// </summary>
    internal static class PrivateBeyondAnvil
    {
        internal const string Name = "Private Beyond Anvil";
        /// <summary>
        /// Custom-data key whose value is the serialized PrivateBeyondAnvilState; writes to it
        /// always also update _native so later reads can detect outside changes.
        /// </summary>
        internal const string Key = "mellarel.beyond.private-anvil.v1";
        private const int FirstPrivate = 1100;
        private static Container _container;
        /// <summary>
        /// ZDO of the bound station; IsStation and NativeTargetWrite compare against it while an
        /// action is running.
        /// </summary>
        private static ZDO _actor;
        private static Player _owner;
        private static long _world;
        /// <summary>
        /// Account string taken from Pov6IslandTransactions.LocalContext at bind time; Access
        /// requires the station to still report the same non-empty value.
        /// </summary>
        private static string _context = "";
        /// <summary>
        /// Last raw custom-data value this class read or wrote for Key. Begin, Promote and
        /// PurchaseBefore refuse to continue when the player's stored value no longer equals it, so
        /// edits made elsewhere are caught before they can be overwritten.
        /// </summary>
        private static string _native = "";
        private static Inventory _inventory;
        private static PrivateBeyondAnvilState _state;
        /// <summary>
        /// True while OpenProjection runs InventoryGui.Show, when Shown does not yet point at the
        /// container, so IsPrivate still passes. PurchaseProjection leaves it set, so a
        /// purchase-bound context counts as private without a visible window but never as open.
        /// </summary>
        private static bool _opening;
        /// <summary>
        /// Set when an action ended without a clean completion. It blocks Begin through Blocked,
        /// makes SwitchPending true and makes Tick close the view; OpenProjection,
        /// PurchaseProjection, CompletePurchaseProof and DismissalCheckpointed clear it.
        /// </summary>
        private static bool _failed;
        /// <summary>
        /// Nesting count of Begin calls; zero means idle. Inner End calls decrement it and the
        /// outer End resets it to zero in its finally block.
        /// </summary>
        private static int _depth;
        /// <summary>
        /// Outer frame of the running action; inner frames and finalizers flag NativeFailure on it.
        /// </summary>
        private static ActionFrame _action;
        /// <summary>
        /// Empty one-slot inventory returned for any station that is not privately open, so the
        /// game never reaches the shared container contents through GetInventory.
        /// </summary>
        private static readonly Inventory Sealed = new Inventory("Private Beyond Anvil", null, 1, 1);
        /// <summary>
        /// Marks projected inventories so OwnsInventory can recognize them in use and drop patches.
        /// The keys are held weakly, so an entry goes away once its inventory is collected.
        /// </summary>
        private static readonly ConditionalWeakTable<Inventory, object> Inventories = new ConditionalWeakTable<Inventory, object>();
        private static string _lastWarning = "";
        /// <summary>
        /// Notice suppresses a repeat of the same message until this unscaled time, 10 seconds
        /// after it was first shown.
        /// </summary>
        private static float _warningAt;
        /// <summary>
        /// Reflection handles to non-public game members; Validate throws if any of them resolved
        /// to null or has the wrong shape.
        /// </summary>
        private static readonly FieldInfo Current = AccessTools.Field(typeof(InventoryGui), "m_currentContainer");
        private static readonly MethodInfo CloseContainer = AccessTools.Method(typeof(InventoryGui), "CloseContainer");
        private static readonly MethodInfo ClearDrag = AccessTools.Method(typeof(InventoryGui), "SetupDragItem");
        private static readonly MethodInfo CheckAccess = AccessTools.DeclaredMethod(typeof(Container), "CheckAccess", new Type[] { typeof(long) });
        private static readonly FieldInfo DragInventory = AccessTools.Field(typeof(InventoryGui), "m_dragInventory");
        private static readonly FieldInfo DragItem = AccessTools.Field(typeof(InventoryGui), "m_dragItem");
        private static readonly FieldInfo StoreBusy = AccessTools.DeclaredField(typeof(Anvil.Store), "Busy");
        /// <summary>
        /// Unscaled time at which Tick next runs Access; it throttles the check to once every 0.5
        /// seconds.
        /// </summary>
        private static float _accessAt;
        /// <summary>
        /// Resumable scan over start records for NextCompletedRetirement, plus the owner and raw
        /// custom data it was started for, so each call yields at most one candidate.
        /// </summary>
        private static IEnumerator<string> _completedActions;
        private static long _completedOwner;
        private static string _completedScanState;
        /// <summary>
        /// Upper bound on the decoded bytes of a purchased item payload; AddPurchased rejects
        /// larger payloads and PurchaseUnavailable sizes its storage estimate with the same figure.
        /// </summary>
        internal const int PurchasePayloadBytes = 6000;
        /// <summary>
        /// Per-Begin record of one action. Outer frames carry the snapshots and flags that End uses
        /// to decide how to record the result; nested frames only carry a route scope to dispose.
        /// </summary>
        internal sealed class ActionFrame
        {
            internal bool Outer;
            internal bool Ordinary;
            /// <summary>
            /// True once StartEvidence has written the start record and the pending pointer for
            /// this frame.
            /// </summary>
            internal bool DurableStarted;
            /// <summary>
            /// Once set, Promote and PromoteOrdinaryBeforeSave throw, and End treats the action as
            /// interrupted.
            /// </summary>
            internal bool PromotionFailed;
            /// <summary>
            /// Managed thread that began the action; Promote refuses to run on any other thread.
            /// </summary>
            internal int SaveThread;
            /// <summary>
            /// Set when the native action threw, when promotion failed, or when a forge ended
            /// without Done but changed the craft snapshot. End treats it as an interruption only
            /// if property or bag actually changed.
            /// </summary>
            internal bool NativeFailure;
            /// <summary>
            /// True once the player's custom data holds the post-action state, so End's catch skips
            /// CaptureFailedProjection.
            /// </summary>
            internal bool ActualAssigned;
            internal bool CheckpointAttempted;
            internal bool CheckpointSucceeded;
            internal bool CompletionWritten;
            internal PrivateRunicSession.RouteScope Route;
            internal string Id = "";
            /// <summary>
            /// Serialized state and character bag at Begin; End compares fresh snapshots against
            /// them to classify the action as changed or no-change.
            /// </summary>
            internal string Property = "";
            internal string Bag = "";
            internal string Native = "";
            internal string CraftSnapshot = "";
            /// <summary>
            /// Start intent record; its SHA-256 digest links the result and done records back to
            /// this action.
            /// </summary>
            internal JObject Started = new JObject();
            /// <summary>
            /// Receipts as they were before this frame, so the frame's own pending receipt never
            /// counts as a change and is dropped on the ordinary path.
            /// </summary>
            internal Dictionary<string, string> PriorReceipts =
                new Dictionary<string, string>(StringComparer.Ordinal);
            internal string Error = "";
        }
        internal static bool Busy => _depth != 0;
        /// <summary>
        /// A pending receipt in the bound state, or a failed action, means the session cannot
        /// switch to another private workshop yet.
        /// </summary>
        internal static bool SwitchPending => _failed || _state?.PendingReceipt == true;
        internal static string FailureReason => _failed ? _lastWarning : "";
        internal static Container Active => _container;
        /// <summary>
        /// The container InventoryGui currently shows, read from its non-public current-container
        /// field; null when there is no GUI instance.
        /// </summary>
        internal static Container Shown => InventoryGui.instance == null ? null : Current.GetValue(InventoryGui.instance) as Container;
        /// <summary>
        /// Decides whether a container is one of the private runic anvils whose native storage
        /// calls must be diverted.
        /// </summary>
        internal static bool IsStation(Container container)
        {
            // While an action is running, the bound container is accepted without reading its ZDO
            // again, so diversion cannot drop out partway through an action.
            if (Busy && _container == container && _actor != null) return true;
            var view = container?.GetComponent<ZNetView>();
            var handle = view != null && view.IsValid() ? view.GetZDO() : null;
            // Otherwise the ZDO must match the island "anvil" service, carry the runic anvil
            // prefab hash and not be flagged as a cache.
            return handle != null && Pov6IslandServices.Matches(handle, "anvil") &&
                   handle.GetPrefab() == "PT_RunicAnvil".GetStableHashCode() &&
                   !handle.GetBool("pt.anvil.cache");
        }

        /// <summary>
        /// A station is handled here only when the session routes it to the anvil side rather than
        /// to the chest projection.
        /// </summary>
        internal static bool Handles(Container container) =>
            IsStation(container) && PrivateRunicSession.Routes(container, false);

        /// <summary>
        /// True when the container is the bound one and the bound player may still use it.
        /// </summary>
        internal static bool IsPrivate(Container container)
        {
            if (container == null || _container != container || _inventory == null || _state == null || _owner == null) return false;
            // During an action the per-frame checks are skipped, so movement or a closing window
            // cannot change routing before End runs.
            if (Busy) return true;
            // Outside an action the bound owner must be the local player with the state's
            // character ID, in the same world, alive, not teleporting or in a cutscene, closer
            // than 8 units, and either mid-open or actually shown the container.
            return container != null && _owner != null && IsStation(container) && _owner == Player.m_localPlayer &&
                   _owner.GetPlayerID() == _state.character && ZNet.instance != null && ZNet.instance.GetWorldUID() == _world &&
                   !_owner.IsDead() && !_owner.IsTeleporting() && !_owner.InCutscene() && Vector3.Distance(_owner.transform.position, container.transform.position) < 8f &&
                   (_opening || Shown == container);
        }
        internal static bool IsOpen(Container container) => IsPrivate(container) && !_opening;
        /// <summary>
        /// Native window callbacks are admitted only inside an outer action frame of a private,
        /// non-failed session.
        /// </summary>
        internal static bool NativeActionAdmitted(Container container) =>
            IsPrivate(container) && Busy && _action?.Outer == true && !_failed;

        /// <summary>
        /// Runs before use: throws when a reflected member is unavailable or has an unexpected
        /// shape, then lets the view ask IsOpen whether the private context is shown.
        /// </summary>
        internal static void Validate()
        {
            Pov6Compatibility.Require(Name);
            if (Current == null || CloseContainer == null || ClearDrag == null || DragInventory == null ||
                DragItem == null) throw new MissingMemberException("Private anvil native inventory callbacks are unavailable.");
            if (CheckAccess == null || CheckAccess.IsStatic || CheckAccess.ReturnType != typeof(bool))
                throw new MissingMethodException("Private anvil native access check is unavailable.");
            if (StoreBusy == null || StoreBusy.IsStatic || StoreBusy.FieldType != typeof(bool))
                throw new MissingFieldException("Private anvil native crafting guard is unavailable.");
            PrivateBeyondAnvilView.Validate();
            // The view receives IsOpen as a delegate, so it always reads the live session rather
            // than a copy.
            PrivateBeyondAnvilView.IsPrivateContext = IsOpen;
            PrivateAnvilPurchaseView.Validate();
        }

        internal static bool Open(Container container, Player player) =>
            PrivateRunicSession.Open(container, player);

        /// <summary>
        /// Binds the static session to a station and shows its one-slot projection; any refusal or
        /// thrown check returns false after Close and, for exceptions, a Notice.
        /// </summary>
        internal static bool OpenProjection(Container container, Player player)
        {
            try
            {
                // Refuses if the station is not routed here, if a private chest is active for
                // another container or cannot share the projection, if the player is not local, if
                // an action is running, or if the player is dead or teleporting.
                if (!Handles(container) || (PrivateRunicChest.Active != null &&
                        (PrivateRunicChest.Active != container ||
                         !PrivateRunicSession.CompatibleProjection(container, player))) ||
                    player != Player.m_localPlayer || Busy ||
                    player.IsDead() || player.IsTeleporting()) return false;
                // Both the ward check and the station's own CheckAccess must pass for this player
                // ID.
                if (!PrivateArea.CheckAccess(container.transform.position, 0f, true) ||
                    !NativeAccess(container, player.GetPlayerID())) return false;
                var handle = container.GetComponent<ZNetView>().GetZDO();
                var account = Pov6IslandTransactions.LocalContext?.Invoke(handle) ?? "";
                // An empty account, an anvil that is not refined or a Blocked player throws, so
                // the catch shows the message instead of failing silently.
                if (account.Length == 0 || !Pov6IslandServices.AnvilRefined(handle) || Blocked(player))
                    throw new InvalidOperationException("Finish your saved operations and wait for this private anvil to be ready.");
                // Close drops any earlier binding first, so the fields assigned below never mix
                // two contexts.
                Close();
                Validate();
                string native;
                native = player.m_customData.TryGetValue(Key, out var raw) ? raw : "";
                // An absent key starts a fresh state for the character; a present key, even with
                // an empty value, is parsed by Read.
                var state = player.m_customData.ContainsKey(Key) ? PrivateBeyondAnvilState.Read(native, player.GetPlayerID()) : PrivateBeyondAnvilState.New(player.GetPlayerID());
                var inventory = new Inventory(Name, container.m_bkg, 1, 1);
                // The stored target must load into the one-slot inventory and save back to the
                // identical string; any drift throws before anything is bound, leaving the stored
                // copy untouched.
                if (state.target.Length > 0)
                {
                    inventory.Load(new ZPackage(Convert.FromBase64String(state.target)));
                    if (inventory.NrOfItems() > 1 || SaveInventory(inventory) != state.target)
                        throw new InvalidDataException("A stored native target could not be read exactly; its original is retained.");
                }
                // Every saved batch must restore to an item whose prefab name equals the batch id,
                // otherwise opening stops.
                foreach (var batch in state.batches)
                    if (RestoreItem(batch.item).m_dropPrefab.name != batch.id)
                        throw new InvalidDataException("Private material identity differs from its saved batch.");
                // Session fields are assigned only after every check passed, so a failed open
                // never leaves a half-bound context.
                _container = container; _actor = handle; _owner = player; _world = ZNet.instance.GetWorldUID();
                // _accessAt delays the first Access check in Tick by half a second after opening.
                _context = account; _native = native; _state = state; _inventory = inventory; _failed = false; _opening = true; _accessAt = Time.unscaledTime + 0.5f;
                Inventories.Add(inventory, new object());
                // Show runs while _opening is true, so the GetInventory prefix already returns the
                // projected inventory before Shown points at this container.
                InventoryGui.instance.Show(container, 1);
                _opening = false;
                PrivateBeyondAnvilView.Show(container, player.GetPlayerName());
                return true;
            }
            catch (Exception exception)
            {
                // Nothing has been written to custom data or disk at this point, so closing
                // discards only in-memory session state.
                Close();
                Notice(exception);
                return false;
            }
        }
        /// <summary>
        /// Called from the window refresh; unbinds a context that is no longer private, visible or
        /// healthy and rechecks access every half second.
        /// </summary>
        internal static void Tick()
        {
            // Ticks during an action do nothing, so Close can never run in the middle of Begin and
            // End.
            if (_container == null || Busy) return;
            if (!IsPrivate(_container) || !InventoryGui.IsVisible() || _failed)
            {
                Close();
                return;
            }
            if (Time.unscaledTime < _accessAt) return;
            _accessAt = Time.unscaledTime + 0.5f;
            // When access is lost the view closes unless the purchase context asks to keep it for
            // this container.
            if (!Access()) { if (PrivateAnvilPurchaseContext.KeepView?.Invoke(_container) != true) Close(); }
        }
        private static bool NativeAccess(Container container, long owner) =>
            (bool)CheckAccess.Invoke(container, new object[] { owner });
        private static bool NativeBusy(Container container) =>
            (bool)StoreBusy.GetValue(container.GetComponent<Anvil.Store>());
        /// <summary>
        /// Sets the station's native Busy flag around an action so NativeBusy turns away
        /// overlapping deposits, withdrawals and native anvil actions. It throws if the flag is
        /// already set, and the finally clears it even when the action throws.
        /// </summary>
        private static void WithStoreBusy(Container container, Action action)
        {
            Anvil.Store store = container.GetComponent<Anvil.Store>();
            if ((bool)StoreBusy.GetValue(store)) throw new InvalidOperationException("The private anvil is already crafting.");
            StoreBusy.SetValue(store, true);
            try { action(); }
            finally { StoreBusy.SetValue(store, false); }
        }
        /// <summary>
        /// Access holds only while the session is not failed, the ward and native checks pass for
        /// the owner, and the station still reports the same non-empty account captured at bind
        /// time.
        /// </summary>
        private static bool Access()
        {
            var container = _container; var player = _owner; if (container == null || player == null || _failed || !PrivateArea.CheckAccess(container.transform.position, 0f, false) || !NativeAccess(container, player.GetPlayerID())) return false;
            return (Pov6IslandTransactions.LocalContext?.Invoke(container.GetComponent<ZNetView>().GetZDO()) ?? "") == _context && _context.Length > 0;
        }

        /// <summary>
        /// Unbinds the session and closes the native container window if it still shows the bound
        /// station.
        /// </summary>
        internal static void Close()
        {
            // The session may defer the close for the bound container; in that case nothing here
            // changes.
            if (PrivateRunicSession.DeferProjectionClose(_container)) return;
            // Closing mid-action would null the fields End depends on, so the call is ignored
            // while busy.
            if (Busy) return;
            var container = _container;
            try
            {
                if (container != null && InventoryGui.instance != null && Shown == container)
                {
                    // Clearing the dragged item first stops a drag from the projected inventory
                    // from outliving the window.
                    ClearDrag.Invoke(InventoryGui.instance, new object[] { null, null, 1 });
                    CloseContainer.Invoke(InventoryGui.instance, null);
                }
            }
            finally
            {
                // Nested finally blocks make sure the fields are reset even if closing the window
                // or hiding the view throws.
                try { PrivateBeyondAnvilView.Hide(); }
                finally { _container = null; _actor = null; _owner = null; _inventory = null; _state = null; _context = _native = ""; _world = 0; _accessAt = 0; _opening = _failed = false; }
            }
        }
        /// <summary>
        /// Closes the session and then disposes the session, view, purchase view and commerce
        /// helpers in that order.
        /// </summary>
        internal static void Dispose()
        {
            Close(); PrivateRunicSession.Dispose(); PrivateBeyondAnvilView.Dispose(); PrivateAnvilPurchaseView.Dispose(); PrivateAnvilCommerce.Dispose();
        }
        internal static bool OwnsInventory(Inventory inventory) => inventory != null && Inventories.TryGetValue(inventory, out _);
        /// <summary>
        /// Filters clicks and drags in the inventory GUI while the anvil is open; false means the
        /// selection is refused.
        /// </summary>
        internal static bool SelectionAllowed(InventoryGui gui, InventoryGrid grid, ItemDrop.ItemData item, InventoryGrid.Modifier modifier)
        {
            if (_inventory == null || _owner == null) return false;
            var drag = DragItem.GetValue(gui) as ItemDrop.ItemData;
            var dragInventory = DragInventory.GetValue(gui) as Inventory;
            // A drag that started in a different projected inventory is refused, and the player is
            // told to withdraw first.
            if (dragInventory != null && OwnsInventory(dragInventory) && dragInventory != _inventory) { DenyUse(); return false; }
            // Dropping the stored target onto an occupied player slot is refused, because only an
            // empty slot or shift-click may withdraw it.
            if (drag != null && dragInventory == _inventory && grid.GetInventory() == _owner.GetInventory() && item != null)
            { _owner.Message(MessageHud.MessageType.Center, L.Text("Choose an empty inventory slot or shift-click to withdraw the stored target.")); return false; }

            // The incoming item is either a player item dragged onto the projection or a player
            // item shift-clicked with the Move modifier; every other selection has nothing
            // incoming.
            var incoming = drag != null && grid.GetInventory() == _inventory && dragInventory == _owner.GetInventory() ? drag :
                           drag == null && modifier == InventoryGrid.Modifier.Move && grid.GetInventory() == _owner.GetInventory() ? item : null;
            // Anything not incoming, or a stockable material, passes; only a new equipment target
            // needs the storage size check in GrowthFits.
            if (incoming == null || incoming.m_dropPrefab != null && Defs.Stockable(incoming.m_dropPrefab.name)) return true;
            return GrowthFits(incoming);
        }
        /// <summary>
        /// Stations that are not privately open get the sealed empty inventory instead of the
        /// private one.
        /// </summary>
        internal static Inventory Projected(Container container) => IsPrivate(container) ? _inventory : Sealed;
        internal static Inventory Unbound => Sealed;
        internal static string Book(Container container) => IsPrivate(container) ? _state.RawBook() : "";
        internal static Dictionary<string, long> ReadBook(Container container) => IsPrivate(container) ? _state.Book() : new Dictionary<string, long>(StringComparer.Ordinal);
        /// <summary>
        /// Reads the comma-separated slot selection and yields four entries, null where an entry is
        /// missing, empty or not a modifier. For example, "a,,b" with only "a" and "b" valid gives
        /// a, null, b, null, because ElementAtOrDefault returns null past the end.
        /// </summary>
        internal static string[] Slots(Container container) => IsPrivate(container)
            ? Enumerable.Range(0, 4).Select(
                index => (_state.slots.Split(',').ElementAtOrDefault(index) ?? "") is { Length: > 0 } value && Defs.IsModifier(value) ? value : null).ToArray()
            : new string[4];
        /// <summary>
        /// Stores the native modifier selection for the first open slots as an action of kind
        /// "slots".
        /// </summary>
        internal static void SelectSlots(Container container, string[] values, int open)
        {
            if (!IsPrivate(container)) return;
            // Only the first open values are validated; open must be between 0 and 4, and a
            // non-empty value that is not a modifier refuses the whole selection.
            if (values == null || open < 0 || open > 4 || values.Take(open).Any(value =>
                    !string.IsNullOrEmpty(value) && !Defs.IsModifier(value)))
                throw new InvalidDataException("An unsupported native modifier selection was refused.");
            // Null entries become empty fields; for example values a, null, b with open 2 store
            // "a,".
            string next = string.Join(",", values.Take(Math.Min(open, 4)).Select(value => value ?? ""));
            // An unchanged selection returns without starting an action or touching the revision.
            if (next == _state.slots) return;
            Execute(container, "slots", () => _state.slots = next);
        }
        /// <summary>
        /// Runs an action inside a Begin/End frame, or defers it to the server session when this
        /// client lacks local authority.
        /// </summary>
        internal static void Execute(Container container, string kind, Action action)
        {
            // While the marketplace ledger is mutating, the action is dropped without running.
            if (MarketplaceLedger.Mutating) return;
            // When the server path takes the action, it re-enters Execute later with the same
            // arguments.
            if (!ServerCharacterOperations.LocalAuthority(Player.m_localPlayer) &&
                PrivateRunicSession.DeferServerAction(container, false, kind, () => Execute(container, kind, action))) return;
            // A null frame means Begin refused or failed and already reported why, so the action
            // is not run.
            var scope = Begin(container, kind);
            if (scope == null) return;
            Exception failure = null;
            // The exception is passed to End so the frame is recorded as interrupted, then
            // rethrown to the caller.
            try { action(); }
            catch (Exception caught) { failure = caught; throw; }
            finally { End(scope, failure); }
        }
        /// <summary>
        /// Reports a failure to the log and the player's screen, and to the session when the anvil
        /// has failed.
        /// </summary>
        private static void Notice(Exception error)
        {
            string message = error.GetBaseException().Message;
            if (_failed) PrivateRunicSession.NotifyFailure(_container, _owner, message);
            // The same message within ten seconds is not repeated.
            if (message == _lastWarning && Time.unscaledTime < _warningAt) return;
            _lastWarning = message; _warningAt = Time.unscaledTime + 10f;
            Debug.LogWarning("Private Beyond Anvil paused; property/evidence retained: " + message);
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, L.Resolve(message));
        }
        internal static void DenyUse() => Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
            L.Text("Withdraw stored items and close the private anvil before using or dropping them."));
        /// <summary>
        /// Checks whether the state, with the current target or a proposed incoming item as target,
        /// still fits the storage limit; any refusal is shown through Notice and returns false.
        /// </summary>
        internal static bool GrowthFits(ItemDrop.ItemData incoming = null, bool crafting = false)
        {
            try
            {
                if (_state == null || _inventory == null) return false;
                var candidate = _state.Copy();
                if (incoming != null)
                {
                    // Equipped items, stacks, stackable items and quest items are refused as
                    // targets before any size is measured.
                    if (incoming.m_equipped) throw new InvalidOperationException("Unequip this item before storing it in the private anvil.");
                    if (incoming.m_shared.m_maxStackSize != 1 || incoming.m_stack != 1 || incoming.m_shared.m_questItem)
                        throw new InvalidOperationException("Only a single equipment target belongs in the private anvil target slot.");
                    // The incoming item is serialized through its own one-slot inventory so its
                    // size is measured the same way the real target would be saved.
                    var one = new Inventory(Name, null, 1, 1);
                    one.AddItem(incoming.Clone(), new Vector2i(0, 0));
                    candidate.target = SaveInventory(one);
                }
                else candidate.target = SaveInventory(_inventory);
                // Measures the state copy's serialized UTF-8 size with the candidate target in
                // place.
                int metadata = Encoding.UTF8.GetByteCount(candidate.Write());
                // Crafting reserves headroom that shrinks as the current target grows: with a
                // 1000-character target the reserve is 349528 - 1000 = 348528 bytes, and the check
                // fails when metadata plus that reserve exceeds 2095104.
                int reserve = crafting ? 349528 - candidate.target.Length : 0;
                if (metadata + reserve > 2095104)
                    throw new InvalidOperationException("Private anvil storage is full; withdraw stored property before adding or crafting.");
                return true;
            }
            catch (Exception exception) { Notice(exception); return false; }
        }
        /// <summary>
        /// Serializes an inventory to Base64 and throws if the raw package is over 262144 bytes;
        /// the same string is compared for exact round trips when opening.
        /// </summary>
        internal static string SaveInventory(Inventory inventory)
        {
            var pkg = new ZPackage(); inventory.Save(pkg); byte[] raw = pkg.GetArray();
            if (raw.Length > 262144) throw new InvalidDataException("Private native inventory exceeds its supported bound.");
            return Convert.ToBase64String(raw);
        }
        /// <summary>
        /// Same serialization as SaveInventory for the player's whole bag, with a 1048576-byte
        /// bound, because each action records the bag before and after.
        /// </summary>
        private static string SaveBag(Inventory inventory)
        {
            var pkg = new ZPackage(); inventory.Save(pkg); byte[] raw = pkg.GetArray();
            if (raw.Length > 1048576) throw new InvalidDataException("Private anvil character inventory exceeds its evidence bound; no new action was started.");
            return Convert.ToBase64String(raw);
        }
        /// <summary>
        /// Encodes one material as its prefab name, a fixed version byte and the item data, forced
        /// to a stack of 1.
        /// </summary>
        private static string SaveItem(ItemDrop.ItemData source)
        {
            if (source.m_dropPrefab == null) throw new InvalidDataException("Private material has no native saved identity.");
            var clone = source.Clone();
            // With the stack forced to 1, identical materials produce identical payloads, so
            // AddBatch can merge them into one counted batch.
            clone.m_stack = 1;
            var pkg = new ZPackage();
            pkg.Write(clone.m_dropPrefab.name);
            // RestoreItem rejects payloads whose version byte differs from this value.
            pkg.Write((byte)110);
            clone.Save(pkg);
            byte[] raw = pkg.GetArray();
            if (raw.Length > 262144) throw new InvalidDataException("Private native material exceeds its supported bound.");
            return Convert.ToBase64String(raw);
        }
        /// <summary>
        /// Rebuilds a material from a SaveItem payload and insists that it re-encodes to exactly
        /// the same string.
        /// </summary>
        private static ItemDrop.ItemData RestoreItem(string raw)
        {
            byte[] bytes = Convert.FromBase64String(raw);
            if (bytes.Length > 262144)
                throw new InvalidDataException("Private native material exceeds its supported bound.");
            var pkg = new ZPackage(bytes);
            // Reads the prefab name first, then the version byte, in the order SaveItem wrote
            // them.
            string id = pkg.ReadString();
            int itemVersion = pkg.ReadByte();
            GameObject prefab = ObjectDB.instance.GetItemPrefab(id);
            var drop = prefab == null ? null : prefab.GetComponent<ItemDrop>();
            // An empty or over-128-character name, a wrong version byte, or a prefab that is
            // missing or has no ItemDrop is rejected before the item data is read.
            if (id.Length == 0 || id.Length > 128 || itemVersion != 110 || drop == null)
                throw new InvalidDataException("A supplying native item is unavailable; its private original is retained.");
            // Starts from the prefab's own item data so fields not present in the package keep
            // their prefab defaults.
            var item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            // The load must report the prefab's stable hash, a stack of 1, quality of at least 1,
            // finite durability, no unread bytes, and an exact re-encode; any mismatch throws
            // rather than returning a near copy.
            if (ItemDrop.ItemData.Load(pkg, item, (Version.Item)itemVersion) != id.GetStableHashCode() ||
                item.m_stack != 1 || item.m_quality < 1 || !float.IsFinite(item.m_durability) ||
                pkg.GetPos() != pkg.Size() || SaveItem(item) != raw)
                throw new InvalidDataException("A private native item could not be read exactly; its original is retained.");
            return item;
        }
        /// <summary>
        /// Records live under the character's data folder in "pva": the pending pointer p.json and
        /// per-action files in "tx", named by action id with suffix .s for start, .r for result, .d
        /// for done and .f for failed capture.
        /// </summary>
        private static string Folder(long character) => Path.Combine(BeyondDataPaths.Character(character), "pva");
        private static string Pending(long character) => Path.Combine(Folder(character), "p.json");
        private static string Artifact(long character, string id, string suffix) => Path.Combine(Folder(character), "tx", id + suffix);
        /// <summary>
        /// Uppercase hexadecimal SHA-256 of the UTF-8 text with no separators; records link to each
        /// other by comparing these digests.
        /// </summary>
        private static string Digest(string value) { using var hash = SHA256.Create(); return BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(value))).Replace("-", ""); }
        /// <summary>
        /// Decides whether a new private anvil action must wait; any doubt, unreadable record or
        /// exception returns true.
        /// </summary>
        internal static bool Blocked(Player player)
        {
            // A client without local authority must be either ready or locally checkpointed with
            // the server first.
            if (!ServerCharacterOperations.LocalAuthority(player) && !ServerCharacterOperations.Ready(player) &&
                !ServerCharacterOperations.LocalCheckpointed(player)) return true;
            try
            {
                // A running action, or a failed session of this same player, blocks.
                if (Busy || (_failed && _owner == player)) return true;
                long character = player.GetPlayerID();
                string path = Pending(character);
                var state = player.m_customData.TryGetValue(Key, out var raw) ? PrivateBeyondAnvilState.Read(raw, character) : null;
                // A pending receipt in the stored state means an earlier action never finished
                // recording.
                if (state?.PendingReceipt == true) return true;
                // A half-written pending pointer blocks; with no pointer at all nothing is
                // outstanding.
                RequireFamily(path);
                if (!File.Exists(path)) return false;
                var intent = Evidence(path);
                string id = IntentId(intent, character);
                string start = Artifact(character, id, ".s");
                string evidence = Artifact(character, id, ".r");
                RequireFamily(start); RequireFamily(evidence);
                // The start record must exist and equal the pending pointer, and a result record
                // must exist, otherwise the last action is still open.
                if (!File.Exists(start) || !JToken.DeepEquals(Evidence(start), intent) || !File.Exists(evidence)) return true;
                var proof = Evidence(evidence);
                // The result must belong to this character, action and stash, carry a revision,
                // and name the digest of the intent as its start.
                if ((int?)proof["schema"] != 1 || (long?)proof["character"] != character || (string)proof["id"] != id ||
                    (string)proof["stash"] != (string)intent["stash"] || (long?)proof["revision"] == null ||
                    (string)proof["started"] != Digest(intent.ToString(Formatting.None))) return true;
                string kind = (string)proof["kind"] ?? "";
                if (kind != "no-change" && kind != "changed") return true;
                // The result revision must be exactly one past the intent revision; IntentId
                // already rejects long.MaxValue, so the addition cannot overflow.
                if (checked((long)intent["revision"] + 1) != (long?)proof["revision"]) return true;
                // The receipt counts only when the stored state still shows this stash and
                // revision with a done receipt whose digest matches the result.
                bool receipt = state != null && state.stash == (string)proof["stash"] &&
                               state.revision == (long?)proof["revision"] &&
                               state.receipts.TryGetValue(id, out string result) &&
                               result == "done:" + Digest(proof.ToString(Formatting.None));
                // Without a matching done record the action is treated as unfinished.
                string completion = Artifact(character, id, ".d");
                RequireFamily(completion);
                if (!File.Exists(completion)) return true;
                var done = Evidence(completion);
                if ((int?)done["schema"] != 1 || (long?)done["character"] != character ||
                    (string)done["stash"] != (string)proof["stash"] ||
                    (string)done["started"] != (string)proof["started"] ||
                    (string)done["result"] != Digest(proof.ToString(Formatting.None)) ||
                    (string)done["kind"] != kind || (long?)done["revision"] != (long?)proof["revision"]) return true;
                // A no-change result must carry the same bag and property strings as its intent.
                if (kind == "no-change" && ((string)proof["bag"] != (string)intent["bag"] || (string)proof["property"] != (string)intent["property"]))
                    return true;
                // Once the records agree, the player is blocked only when the stored state has
                // neither the done receipt nor an older completed proof for this stash and
                // revision.
                return !receipt && (state == null || !state.OlderCompletedProof(character, (string)proof["stash"] ?? "", (long)proof["revision"]));
            }
            catch (Exception exception) { Notice(exception); return true; }
        }
        /// <summary>
        /// Opens an action frame; the outer call takes snapshots and may promote, nested calls only
        /// count depth. Failures go through Notice and return null, which callers treat as refusal.
        /// </summary>
        internal static ActionFrame Begin(Container container, string kind)
        {
            if (MarketplaceLedger.Mutating) return null;
            PrivateRunicSession.RouteScope route = null;
            try
            {
                if (!IsPrivate(container)) return null;
                // When server operations are required, the owner must be locally checkpointed
                // before anything starts.
                if (_owner != null && ServerCharacterOperations.Required &&
                    !ServerCharacterOperations.LocalCheckpointed(_owner)) return null;
                // The save policy decides from the kind, server fencing and the Identify state
                // whether the action may skip durable start records.
                bool ordinary = _owner != null && PrivateWorkshopSavePolicy.Ordinary(
                    kind,
                    ServerCharacterOperations.Required || ServerCharacterOperations.SavedServerFence(_owner),
                    PassiveTree.Identify.Armed);
                // A nested Begin promotes the outer frame if the nested kind is not ordinary, then
                // returns a frame with Outer false that End only uses to decrement depth and
                // dispose its route.
                if (_depth > 0)
                {
                    if (!ordinary && _action != null) Promote(_action);
                    _depth++;
                    return new ActionFrame { Route = PrivateRunicSession.Push(false) };
                }
                // Only the outer call asks the session whether this kind of action is allowed.
                if (!PrivateRunicSession.ActionAllowed(container, false, kind)) return null;
                // The route is disposed in finally unless ownership passes to the frame below.
                route = PrivateRunicSession.Push(false);
                // Access is rechecked, nothing may be blocking, the character must be
                // checkpointed, and the bound state must still exist.
                if (_owner == null || !Access() || Blocked(_owner) || !CharacterSave.Checkpointed ||
                    _state == null || _inventory == null)
                    throw new InvalidOperationException("This private anvil is waiting for a saved operation. Its property is retained.");
                string native;
                native = _owner.m_customData.TryGetValue(Key, out var raw) ? raw : "";
                // Custom data edited by anything other than this class since the last read stops
                // the action before it changes anything.
                if (native != _native) throw new InvalidDataException("Private anvil character data changed; close and reopen without moving items.");
                // Saving the target first makes Property below reflect the projected slot's
                // current contents.
                _state.target = SaveInventory(_inventory);
                var frame = new ActionFrame
                {
                    Outer = true,
                    Ordinary = ordinary,
                    SaveThread = Thread.CurrentThread.ManagedThreadId,
                    Id = Guid.NewGuid().ToString("N"),
                    Property = _state.Write(),
                    Bag = SaveBag(_owner.GetInventory()),
                    Native = native,
                    PriorReceipts = new Dictionary<string, string>(_state.receipts, StringComparer.Ordinal)
                };
                // This start record holds eleven fields; NextCompletedRetirement later requires
                // exactly that count.
                frame.Started = new JObject
                {
                    ["schema"] = 1, ["id"] = frame.Id, ["character"] = _owner.GetPlayerID(), ["world"] = _world,
                    ["stash"] = _state.stash, ["revision"] = _state.revision, ["kind"] = kind,
                    ["context"] = _context, ["native"] = native,
                    ["property"] = frame.Property, ["bag"] = frame.Bag
                };
                // Non-ordinary actions are made durable before they run: start record, pending
                // pointer and pending receipt are written first.
                if (!ordinary) Promote(frame);
                // Handing the route to the frame and nulling the local keeps the finally block
                // from disposing it.
                frame.Route = route;
                route = null;
                _action = frame; _depth = 1;
                return frame;
            }
            catch (Exception exception) { Notice(exception); return null; }
            finally { route?.Dispose(); }
        }
        /// <summary>
        /// Called before a character save while an ordinary action is open, so the saved data
        /// carries a pending receipt instead of a half-done state.
        /// </summary>
        internal static void PromoteOrdinaryBeforeSave(Player player)
        {
            var frame = _action;
            if (frame != null && frame.Ordinary && !frame.ActualAssigned && _owner == player)
            {
                if (frame.PromotionFailed) throw new InvalidDataException("The private anvil save barrier failed; its actual property needs recovery.");
                // refresh forces Promote to store the current target and pending receipt even if
                // start records already exist.
                Promote(frame, true);
            }
        }
        /// <summary>
        /// Makes the frame durable by writing its start evidence and recording a pending receipt
        /// for it in custom data.
        /// </summary>
        private static void Promote(ActionFrame frame, bool refresh = false)
        {
            if (frame.PromotionFailed)
                throw new InvalidDataException("The private anvil save barrier failed; its actual property needs recovery.");
            // An already-durable frame is only rewritten when a refresh is asked for.
            if (frame.DurableStarted && !refresh) return;
            try
            {
                // The owner, local player, profile, world, stash, context and raw custom data must
                // all still match the intent; any difference throws without writing.
                if (frame.PromotionFailed || _owner == null || _state == null || _inventory == null ||
                    frame.SaveThread != Thread.CurrentThread.ManagedThreadId || _owner != Player.m_localPlayer ||
                    Game.instance?.GetPlayerProfile() is not PlayerProfile profile || profile.GetPlayerID() != _owner.GetPlayerID() ||
                    ZNet.instance?.GetWorld() == null || ZNet.instance.GetWorldUID() != _world ||
                    (long?)frame.Started["character"] != _owner.GetPlayerID() ||
                    (long?)frame.Started["world"] != _world || (string)frame.Started["stash"] != _state.stash ||
                    (string)frame.Started["context"] != _context ||
                    ((_owner.m_customData.TryGetValue(Key, out var current) ? current : "") != _native))
                    throw new InvalidDataException("Private anvil ownership changed before its save barrier; actual property is retained.");
                // Evidence goes to disk before the pending receipt reaches custom data, so a saved
                // pending receipt always has a start record behind it.
                StartEvidence(frame);
                _state.target = SaveInventory(_inventory);
                _state.Receipt(frame.Id, "pending:" + Digest(frame.Started.ToString(Formatting.None)));
                // Writing Key and _native together keeps the change-detection baseline in step
                // with what was stored.
                _owner.m_customData[Key] = _native = _state.Write();
            }
            catch
            {
                // A failed promotion marks the frame permanently, so later Promote calls and End
                // treat it as interrupted.
                frame.PromotionFailed = frame.NativeFailure = true;
                throw;
            }
        }
        /// <summary>
        /// Writes the immutable start record and then the mutable pending pointer; repeated calls
        /// do nothing once DurableStarted is set.
        /// </summary>
        private static void StartEvidence(ActionFrame frame)
        {
            if (frame.DurableStarted) return;
            WriteEvidence(Artifact(_owner.GetPlayerID(), frame.Id, ".s"), frame.Started, immutable: true);
            WriteEvidence(Pending(_owner.GetPlayerID()), frame.Started, immutable: false);
            frame.DurableStarted = true;
        }
        /// <summary>
        /// Closes an action frame and records its outcome; only the outer frame writes anything.
        /// </summary>
        internal static void End(ActionFrame frame, Exception failure)
        {
            if (frame == null) return;
            // A failure in any frame, nested ones included, flags the outer action.
            if (failure != null && _action != null) _action.NativeFailure = true;
            // Nested frames only unwind depth and their route.
            if (!frame.Outer) { _depth--; frame.Route?.Dispose(); return; }
            try
            {
                if (_owner == null || _state == null || _inventory == null) throw new InvalidDataException("Private anvil owner changed during an action.");
                _state.target = SaveInventory(_inventory);
                // Comparing with the prior receipts keeps the frame's own pending receipt from
                // looking like a property change.
                var actual = _state.Copy(); actual.receipts = frame.PriorReceipts;
                string property = actual.Write();
                string bag = SaveBag(_owner.GetInventory());
                // For example, a withdrawal changes the bag and the batches, so the action is
                // changed; a refused deposit that moved nothing is no-change.
                bool changed = property != frame.Property || bag != frame.Bag;
                // A native failure counts as an interruption only when something actually changed;
                // an exception or failed promotion always does.
                bool interrupted = failure != null || frame.PromotionFailed || (frame.NativeFailure && changed);
                // A clean ordinary action that never became durable just updates custom data,
                // raising the revision only if something changed, and writes no evidence files.
                if (frame.Ordinary && !frame.DurableStarted && !interrupted)
                {
                    _state.receipts = frame.PriorReceipts;
                    if (changed) _state.revision = checked(_state.revision + 1);
                    _owner.m_customData[Key] = _native = _state.Write();
                    frame.ActualAssigned = true;
                    return;
                }
                // Other actions are promoted here if they were not promoted in Begin, so start
                // evidence always precedes the result record.
                Promote(frame);
                // The result record holds nine fields and takes the revision that is about to be
                // stored.
                var result = new JObject {
                    ["schema"] = 1, ["id"] = frame.Id, ["character"] = _owner.GetPlayerID(), ["stash"] = _state.stash,
                    ["revision"] = checked(_state.revision + 1), ["started"] = Digest(frame.Started.ToString(Formatting.None)),
                    ["kind"] = interrupted ? "failed" : changed ? "changed" : "no-change", ["property"] = property, ["bag"] = bag
                };
                string digest = Digest(result.ToString(Formatting.None));
                // The revision rises even for no-change results, keeping it one past the intent
                // revision that Blocked checks.
                _state.revision = checked(_state.revision + 1);
                // A pending receipt with the result digest is stored before the result file is
                // written.
                _state.Receipt(frame.Id, "pending:" + digest);
                _owner.m_customData[Key] = _native = _state.Write();
                frame.ActualAssigned = true;
                WriteEvidence(Artifact(_owner.GetPlayerID(), frame.Id, ".r"), result, immutable: true);
                // An interrupted action is left pending, the session is marked failed, a save is
                // committed, and the caller sees an exception; nothing is replayed.
                if (interrupted)
                {
                    _failed = true; frame.CheckpointAttempted = true; CharacterSave.Commit(_owner);
                    throw new InvalidDataException("The private anvil action did not finish. Actual property and exact recovery evidence were retained; no action was replayed.");
                }
                // The done receipt is stored before the save commit; if the commit throws, the
                // receipt is set back to pending and the exception passes on.
                _state.Receipt(frame.Id, "done:" + digest);
                _owner.m_customData[Key] = _native = _state.Write();
                try { frame.CheckpointAttempted = true; CharacterSave.Commit(_owner); frame.CheckpointSucceeded = true; }
                catch { _state.Receipt(frame.Id, "pending:" + digest); _owner.m_customData[Key] = _native = _state.Write(); throw; }
                // The done record is written only after a committed save; without it Blocked keeps
                // the player waiting.
                WriteDone(frame, result, digest);
                frame.CompletionWritten = true;
            }
            catch (Exception exception)
            {
                // Any failure marks the session failed; if custom data was never updated,
                // CaptureFailedProjection stores what exists instead.
                frame.Error = exception.GetBaseException().Message;
                _failed = true;
                if (!frame.ActualAssigned) CaptureFailedProjection(frame, exception);
                Notice(exception);
            }
            finally { _depth = 0; _action = null; frame.Route?.Dispose(); }
        }
        /// <summary>
        /// Stores the projected target and bag as they are after a failed action, with a pending
        /// receipt and a .f record, so the partial state is kept rather than lost.
        /// </summary>
        private static void CaptureFailedProjection(ActionFrame frame, Exception error)
        {
            if (_owner == null || _state == null || _inventory == null) return;
            try
            {
                // Start evidence is attempted once more; a second failure is recorded on the frame
                // and does not stop the capture.
                if (!frame.DurableStarted && !frame.PromotionFailed)
                    try { StartEvidence(frame); }
                    catch { frame.PromotionFailed = frame.NativeFailure = true; }
                var target = new ZPackage(); _inventory.Save(target);
                var bag = new ZPackage(); _owner.GetInventory().Save(bag);
                // These packages use a larger emergency bound than SaveInventory and SaveBag.
                if (target.Size() > 4194304 || bag.Size() > 4194304)
                    throw new InvalidDataException("The partial native snapshot exceeds its emergency evidence bound.");
                _state.target = target.GetBase64();
                // The pending receipt digests "failed:" plus the id, so it cannot equal any result
                // digest.
                _state.Receipt(frame.Id, "pending:" + Digest("failed:" + frame.Id));
                // The state is serialized directly with JsonConvert rather than through Write.
                string property = JsonConvert.SerializeObject(_state, Formatting.None);
                _owner.m_customData[Key] = _native = property;
                frame.ActualAssigned = true;
                try
                {
                    WriteEvidence(Artifact(_owner.GetPlayerID(), frame.Id, ".f"), new JObject {
                        ["schema"] = 1, ["id"] = frame.Id, ["character"] = _owner.GetPlayerID(), ["stash"] = _state.stash,
                        ["started"] = Digest(frame.Started.ToString(Formatting.None)), ["property"] = property,
                        ["bag"] = bag.GetBase64(), ["error"] = error.GetBaseException().Message
                    }, immutable: true);
                } finally
                {
                    // The save commit runs even if writing the .f record throws, unless End
                    // already attempted one.
                    if (!frame.CheckpointAttempted) { frame.CheckpointAttempted = true; CharacterSave.Commit(_owner); }
                }
            }
            catch (Exception captureFailure)
            {
                // A failed capture is reported, not rethrown, so End's catch can still report the
                // original error.
                Notice(new InvalidDataException("Private anvil recovery snapshot/checkpoint is incomplete; keep original character backups and evidence. " + captureFailure.GetBaseException().Message));
            }
        }
        /// <summary>
        /// The done record holds seven fields and repeats the result's revision, kind and start
        /// digest plus the result digest.
        /// </summary>
        private static void WriteDone(ActionFrame frame, JObject result, string digest) => WriteEvidence(
            Artifact(_owner.GetPlayerID(), frame.Id, ".d"), new JObject {
                ["schema"] = 1, ["character"] = _owner.GetPlayerID(), ["stash"] = _state.stash, ["revision"] = result["revision"],
                ["kind"] = result["kind"], ["started"] = result["started"], ["result"] = digest
            }, immutable: true);
        /// <summary>
        /// Returns the action id only when the record has schema 1, this character, non-empty
        /// N-format GUIDs for id and stash, and an integer revision from 0 up to but not including
        /// long.MaxValue.
        /// </summary>
        private static string IntentId(JObject data, long owner)
        {
            string id = (string)data["id"] ?? "";
            if ((int?)data["schema"] == 1 && (long?)data["character"] == owner && Guid.TryParseExact(id, "N", out var action) &&
                action != Guid.Empty && Guid.TryParseExact((string)data["stash"], "N", out var stash) && stash != Guid.Empty &&
                data["revision"] is { Type: JTokenType.Integer } && (long)data["revision"] >= 0 &&
                (long)data["revision"] != long.MaxValue) return id;
            throw new InvalidDataException("Private anvil recovery identity is unsupported; originals retained.");
        }
        /// <summary>
        /// A .tmp file means a write was interrupted; a .bak without its main file means a replace
        /// stopped between steps. Either throws.
        /// </summary>
        private static void RequireFamily(string path)
        {
            if (File.Exists(path + ".tmp") || (!File.Exists(path) && File.Exists(path + ".bak")))
                throw new InvalidDataException("Private anvil evidence is interrupted; originals retained.");
        }
        /// <summary>
        /// Reads one JSON record strictly: at most 16777216 bytes, depth 32, duplicate keys
        /// rejected, no trailing content.
        /// </summary>
        private static JObject Evidence(string path)
        {
            RequireFamily(path); SafePath(path);
            if (!File.Exists(path) || new FileInfo(path).Length > 16777216) throw new InvalidDataException("Private anvil evidence is missing or too large.");
            // Dates stay strings, so re-serializing a record for a digest reproduces the same
            // text.
            using var reader = new JsonTextReader(new StringReader(File.ReadAllText(path))) { MaxDepth = 32, DateParseHandling = DateParseHandling.None };
            var value = JObject.Load(reader, new JsonLoadSettings { DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error });
            if (reader.Read()) throw new InvalidDataException("Private anvil evidence contains trailing data.");
            return value;
        }
        /// <summary>
        /// Writes a record through a temporary file; immutable records that already exist must
        /// match exactly and are left as they are.
        /// </summary>
        private static void WriteEvidence(string path, JObject value, bool immutable)
        {
            RequireFamily(path); SafePath(path);
            if (immutable && File.Exists(path))
            {
                // Rewriting an identical immutable record is accepted, which lets a retried End or
                // purchase proof succeed.
                if (!JToken.DeepEquals(Evidence(path), value)) throw new InvalidDataException("Private anvil immutable evidence differs; originals retained.");
                return;
            }
            var bytes = Encoding.UTF8.GetBytes(value.ToString(Formatting.None));
            if (bytes.LongLength > 16777216) throw new InvalidDataException("Private anvil evidence exceeds its supported bound.");
            Directory.CreateDirectory(Path.GetDirectoryName(path)); SafePath(path);
            // CreateNew fails if a temporary file is already there, and Flush(true) pushes the
            // bytes to disk before the rename.
            using (var stream = new FileStream(path + ".tmp", FileMode.CreateNew, FileAccess.Write, FileShare.None))
            { stream.Write(bytes, 0, bytes.Length); stream.Flush(true); }
            // An existing file is replaced with a .bak kept; a new file is moved into place.
            if (File.Exists(path)) File.Replace(path + ".tmp", path, path + ".bak"); else File.Move(path + ".tmp", path);
        }
        private static void SafePath(string path) => StoragePathGuard.RejectLinks(path);
        /// <summary>
        /// Yields at most one retirable finished action per call by stepping a lazy enumeration of
        /// start records.
        /// </summary>
        internal static CompletedRecordRetirementFiles.Candidate NextCompletedRetirement(Player player)
        {
            if (!ServerCharacterOperations.LocalAuthority(player) && !ServerCharacterOperations.Ready(player)) return null;
            long character = player.GetPlayerID();
            player.m_customData.TryGetValue(Key, out string currentRaw);
            // The scan restarts for a different character, or after it finished when custom data
            // has changed since it began.
            if (_completedOwner != character || (_completedActions == null && _completedScanState != currentRaw))
            {
                _completedActions?.Dispose();
                _completedActions = null; _completedOwner = character; _completedScanState = currentRaw;
                string transactions = Path.Combine(Folder(character), "tx");
                if (Directory.Exists(transactions))
                {
                    SafePath(transactions);
                    _completedActions = Directory.EnumerateFiles(transactions, "*.s").GetEnumerator();
                }
            }
            if (_completedActions == null) return null;
            // An exhausted scan disposes itself and returns null; the next call restarts only if
            // the character or its data changed.
            if (!_completedActions.MoveNext()) { _completedActions.Dispose(); _completedActions = null; return null; }
            string start = _completedActions.Current;
            string id = Path.GetFileNameWithoutExtension(start);
            // The file name must be a non-empty GUID, custom data must exist, and nothing may be
            // running or blocking.
            if (!Guid.TryParseExact(id, "N", out var parsed) || parsed == Guid.Empty || currentRaw == null ||
                Busy || Blocked(player)) return null;
            var state = PrivateBeyondAnvilState.Read(currentRaw, character);
            // Actions with any receipt in the state, a pending receipt, or a link to a purchase
            // stay on disk.
            if (state.PendingReceipt || state.receipts.ContainsKey(id) || ProtectedAction(player, id)) return null;
            string[] known = ActionFiles(character, id);
            // The .s, .r and .d files must all exist without sidecars, and no other file may share
            // the id.
            if (known.Any(path => !File.Exists(path) ||
                !CompletedRecordRetirementFiles.NoSidecars(path)) || !KnownActionFamily(character, id, known)) return null;
            var intent = Evidence(known[0]);
            // The counts 11, 9 and 7 are the field counts of the start, result and done records
            // Begin, End and WriteDone write, so records with extra or missing fields are never
            // retired.
            if (intent.Count != 11 || IntentId(intent, character) != id) return null;
            var proof = Evidence(known[1]);
            var done = Evidence(known[2]);
            long revision = checked((long)intent["revision"] + 1);
            var kind = (string)proof["kind"] ?? "";
            var receipt = Digest(proof.ToString(Formatting.None));
            // The records must chain as Blocked expects and match the current stash, and the state
            // must report an older completed proof for that revision.
            if (proof.Count != 9 || done.Count != 7 || kind is not "changed" and not "no-change" ||
                (int?)proof["schema"] != 1 || (long?)proof["character"] != character || (string)proof["id"] != id ||
                (string)proof["stash"] != state.stash || (long?)proof["revision"] != revision ||
                (string)proof["started"] != Digest(intent.ToString(Formatting.None)) ||
                (int?)done["schema"] != 1 || (long?)done["character"] != character ||
                (string)done["stash"] != state.stash || (long?)done["revision"] != revision ||
                (string)done["kind"] != kind || (string)done["result"] != receipt ||
                (string)done["started"] != (string)proof["started"] ||
                !state.OlderCompletedProof(character, state.stash, revision) ||
                (kind == "no-change" &&
                 ((string)proof["bag"] != (string)intent["bag"] ||
                  (string)proof["property"] != (string)intent["property"]))) return null;
            // The fence records the character, stash and revision at selection time for
            // AuthorizeCompletedRetirement to check again.
            return new CompletedRecordRetirementFiles.Candidate("anvil", id, new JObject
            {
                ["character"] = character,
                ["stash"] = state.stash,
                ["revision"] = state.revision
            }, known);
        }
        /// <summary>
        /// Rechecks a retirement candidate just before its files are removed and returns true only
        /// if all checks still hold.
        /// </summary>
        internal static bool AuthorizeCompletedRetirement(
            Player player, CompletedRecordRetirementFiles.Candidate candidate)
        {
            if (!ServerCharacterOperations.LocalAuthority(player) && !ServerCharacterOperations.Ready(player)) return false;
            long character = player.GetPlayerID();
            if (candidate.Kind != "anvil" || !Guid.TryParseExact(candidate.Id, "N", out var action) ||
                action == Guid.Empty || (long?)candidate.Fence["character"] != character || Busy ||
                Blocked(player) || ProtectedAction(player, candidate.Id) ||
                !player.m_customData.TryGetValue(Key, out string raw)) return false;
            var state = PrivateBeyondAnvilState.Read(raw, character);
            string[] known = ActionFiles(character, candidate.Id);
            JToken revisionToken = candidate.Fence["revision"];
            bool revisionMatches = revisionToken is not null and
                { Type: JTokenType.Integer };
            // The stash must be unchanged and the revision not lower than the fence, with no
            // pending or matching receipt, the exact three paths, no sidecars and no other file
            // with the id.
            if (revisionMatches && state.stash == (string)candidate.Fence["stash"] &&
                state.revision >= (long)candidate.Fence["revision"] && !state.PendingReceipt &&
                !state.receipts.ContainsKey(candidate.Id) && CompletedRecordRetirementFiles.ExactPaths(candidate, known) &&
                known.All(CompletedRecordRetirementFiles.NoSidecars) && KnownActionFamily(character, candidate.Id, known)) return true;
            return false;
        }
        /// <summary>
        /// The three files of a finished action in fixed order: start, result, done.
        /// </summary>
        private static string[] ActionFiles(long owner, string id) =>
            new[] { Artifact(owner, id, ".s"), Artifact(owner, id, ".r"), Artifact(owner, id, ".d") };
        /// <summary>
        /// True only when every entry in the tx folder named after the id is one of the known
        /// paths.
        /// </summary>
        private static bool KnownActionFamily(long owner, string id, string[] known) => !Directory.EnumerateFileSystemEntries(
                Path.Combine(Folder(owner), "tx"), id + ".*").Any(path => !known.Contains(path, StringComparer.Ordinal));
        /// <summary>
        /// True when any purchase, pending pointer or commerce record refers to the action or
        /// cannot be read well enough to rule it out.
        /// </summary>
        private static bool ProtectedAction(Player player, string id)
        {
            long character = player.GetPlayerID();
            // Direct purchase operations must have a readable ledger naming a different valid
            // action.
            foreach (var operation in FinancialCompletionCheckpoint.ProtectedPrivateOperations(player).Where(PrivateAnvilPurchasePolicy.IsDirect))
            {
                string ledger = Path.Combine(BeyondDataPaths.Character(character), "anvil-purchases", operation.id + ".m");
                if (!File.Exists(ledger) || !CompletedRecordRetirementFiles.NoSidecars(ledger)) return true;
                var owned = Evidence(ledger);
                if (!Guid.TryParseExact((string)owned["action"], "N", out _) || (string)owned["action"] == id) return true;
            }
            // The pending pointer and its backup both count.
            foreach (var path in new[] { Pending(character), Pending(character) + ".bak" })
                if (File.Exists(path) && IntentId(Evidence(path), character) == id) return true;
            foreach (var entry in player.m_customData)
            {
                // Purchase receipts and commerce entries mentioning "anvil:" are examined; an
                // oversized value or one without a GUID id protects the action.
                bool exact = entry.Key == "mellarel.beyond.anvil-purchase.v1";
                if (!exact && !(entry.Key.StartsWith("mellarel.beyond.commerce.", StringComparison.Ordinal) &&
                    entry.Value.IndexOf("anvil:", StringComparison.Ordinal) >= 0)) continue;
                if (entry.Value.Length > 16384) return true;
                var receipt = JObject.Parse(entry.Value);
                string operationId = (string)receipt["id"] ?? "";
                if (!Guid.TryParseExact(operationId, "N", out _)) return true;
                // Commerce entries other than the purchase key must be done and confirmed.
                if (!exact && ((string)receipt["state"] != "done" || (bool?)receipt["confirmed"] != true)) return true;
                string ledger = Path.Combine(BeyondDataPaths.Character(character), "anvil-purchases", operationId + ".m");
                if (!File.Exists(ledger) || !CompletedRecordRetirementFiles.NoSidecars(ledger)) return true;
                var owned = Evidence(ledger);
                if (!Guid.TryParseExact((string)owned["action"], "N", out _) || (string)owned["action"] == id) return true;
            }
            // An anvil commerce intent protects every action until its receipt reports confirmed.
            string native = Path.Combine(BeyondDataPaths.Character(character), "commerce-intent.json");
            if (File.Exists(native))
            {
                var data = Evidence(native);
                if (((string)data["source"] ?? "").StartsWith("anvil:", StringComparison.Ordinal))
                {
                    string nativeId = (string)data["id"] ?? "";
                    var operation = JsonUtility.FromJson<CommerceOperation>(
                        data.ToString(Formatting.None));
                    if (operation == null ||
                        !CommerceOwner.TryReceipt(player, operation, out string receiptRaw) ||
                        receiptRaw.Length > 16384 || (bool?)JObject.Parse(receiptRaw)["confirmed"] != true)
                        return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Resolves a declared instance method by exact parameter types and return type, throwing
        /// if it is missing or static, so a changed game signature fails at patch time.
        /// </summary>
        private static MethodInfo Instance(Type type, string name, Type result, params Type[] arguments)
        {
            var method = AccessTools.DeclaredMethod(type, name, arguments);
            if (method == null || method.IsStatic || method.ReturnType != result)
                throw new MissingMethodException("Unsupported private anvil native callback: " + type.FullName + "." + name);
            return method;
        }
        /// <summary>
        /// Joins target, book and bag into one string; the forge finalizer compares it before and
        /// after a craft.
        /// </summary>
        private static string CraftSnapshot() => _inventory != null && _state != null && _owner != null
            ? SaveInventory(_inventory) + "|" + _state.RawBook() + "|" + SaveBag(_owner.GetInventory())
            : "";
        /// <summary>
        /// Moves part of a player stack of a stockable material into the private batches; returns
        /// true only if the items moved.
        /// </summary>
        internal static bool Deposit(Container container, Inventory source, ItemDrop.ItemData item, int amount)
        {
            // The source must be the owner's bag, the item present and not a quest item, and the
            // amount between 1 and its stack.
            if (!IsPrivate(container) || NativeBusy(container) || _owner == null || _state == null || source != _owner.GetInventory() ||
                item?.m_dropPrefab == null || !source.ContainsItem(item) || item.m_shared.m_questItem || amount < 1 ||
                amount > item.m_stack || !Defs.Stockable(item.m_dropPrefab.name)) return false;
            // Clients without local authority defer to the server session; the deferred call
            // clears the GUI drag if it still holds this item.
            if (!ServerCharacterOperations.LocalAuthority(Player.m_localPlayer) &&
                PrivateRunicSession.DeferServerAction(container, false, "deposit", () =>
                {
                    if (!Deposit(container, source, item, amount)) return;
                    var gui = InventoryGui.instance;
                    if (gui is not null && DragItem.GetValue(gui) == item) ClearDrag.Invoke(gui, new object[] { null, null, 1 });
                })) return false;
            string payload = SaveItem(item);
            string id = item.m_dropPrefab.name;
            // The size limit is checked on a copy before anything leaves the bag.
            var candidate = _state.Copy();
            AddBatch(candidate, id, payload, amount);
            if (Encoding.UTF8.GetByteCount(candidate.Write()) > 2095104)
                throw new InvalidOperationException("Private anvil storage is full; withdraw stored materials before adding more.");
            bool moved = false;
            Execute(container, "deposit", () => WithStoreBusy(container, () =>
            {
                // The item is checked again inside the action, because the bag may change between
                // the check above and the deferred run.
                if (!source.ContainsItem(item) || amount > item.m_stack || !source.RemoveItem(item, amount))
                    throw new InvalidOperationException("The private material source changed before deposit.");
                AddBatch(_state, id, payload, amount);
                moved = true;
                // The strike argument depends on whether Defs.Glyph returns a value for the
                // material.
                Anvil.Strike(container, Defs.Glyph(id) != null ? 5 : 4);
            }));
            return moved;
        }
        /// <summary>
        /// Adds to the last batch with the same id and byte-identical payload, or appends a new
        /// batch; checked arithmetic throws on count overflow.
        /// </summary>
        private static void AddBatch(PrivateBeyondAnvilState state, string id, string payload, int amount)
        {
            var existing = state.batches.LastOrDefault(batch => batch.id == id && batch.item == payload);
            if (existing != null) { existing.count = checked(existing.count + amount); return; }
            state.batches.Add(new PrivateBeyondAnvilState.Batch { id = id, item = payload, count = amount });
        }
        /// <summary>
        /// Moves up to want items of the first batch with the given id into the owner's first empty
        /// slot and returns how many moved.
        /// </summary>
        internal static int Withdraw(Container container, string id, Inventory destination, int want)
        {
            if (!IsPrivate(container) || NativeBusy(container) || _owner == null || _state == null ||
                destination != _owner.GetInventory() || want < 1) return 0;
            if (!ServerCharacterOperations.LocalAuthority(Player.m_localPlayer) &&
                PrivateRunicSession.DeferServerAction(container, false, "withdraw", () => Withdraw(container, id, destination, want))) return 0;
            var batch = _state.batches.FirstOrDefault(value => value.id == id);
            if (batch == null) return 0;
            var item = RestoreItem(batch.item);
            // The amount is the smallest of the batch count, the max stack and want; a batch of
            // 250 with stack size 50 and want 100 gives 50.
            int amount = (int)Math.Min(Math.Min(batch.count, item.m_shared.m_maxStackSize), want);
            if (amount < 1) throw new InvalidDataException("The stored native material has an invalid stack size; original retained.");
            Vector2i? free = null;
            // Slots are searched row by row; a full bag returns 0 with a message and nothing
            // starts.
            for (int y = 0; y < destination.GetHeight() && !free.HasValue; y++)
                for (int x = 0; x < destination.GetWidth(); x++)
                    if (destination.GetItemAt(x, y) == null) { free = new Vector2i(x, y); break; }
            if (!free.HasValue)
            {
                _owner.Message(MessageHud.MessageType.Center, L.Text("Make one empty inventory slot to withdraw this exact stored material."));
                return 0;
            }
            bool moved = false;
            Execute(container, "withdraw", () => WithStoreBusy(container, () =>
            {
                item.m_stack = amount;
                if (!destination.AddItem(item, free.Value))
                    throw new InvalidOperationException("The private material destination changed before withdrawal.");
                // The batch count only falls after AddItem succeeded, and an emptied batch is
                // removed.
                batch.count -= amount;
                if (batch.count == 0) _state.batches.Remove(batch);
                moved = true;
            }));
            return moved ? amount : 0;
        }
        /// <summary>
        /// Applies a native book update by taking consumed materials out of the saved batches; only
        /// valid mid-action with an unchanged raw book.
        /// </summary>
        internal static bool CommitBook(Container container, Dictionary<string, long> next, string expected)
        {
            if (!IsPrivate(container) || _state == null || !Busy || expected != _state.RawBook()) return false;
            var current = _state.Book();
            // No count may go negative or rise, and no new material may appear with a positive
            // count.
            if (next.Any(pair => pair.Value < 0 ||
                    (current.TryGetValue(pair.Key, out long have) ? pair.Value > have : pair.Value > 0)))
                throw new InvalidDataException("A native callback tried to create untracked private materials.");
            foreach (var pair in current)
            {
                // For example, 10 stored and 4 remaining means 6 are consumed: a batch of 4 is
                // emptied, then 2 come from the next batch of 5.
                long remaining = pair.Value - (next.TryGetValue(pair.Key, out long left) ? left : 0);
                foreach (var batch in _state.batches.Where(value => value.id == pair.Key).ToArray())
                {
                    long used = Math.Min(batch.count, remaining);
                    if (used == 0) continue;
                    // Using any cheated material marks the stored target as cheated too.
                    if (RestoreItem(batch.item).m_cheated)
                    {
                        var target = _inventory.GetItemAt(0, 0);
                        if (target != null) target.m_cheated = true;
                    }
                    batch.count -= used;
                    remaining -= used;
                    if (batch.count == 0) _state.batches.Remove(batch);
                }
                // Consumption that the batches cannot cover exactly throws, which interrupts the
                // action.
                if (remaining != 0) throw new InvalidDataException("Private material consumption did not match its exact batches.");
            }
            return true;
        }
        /// <summary>
        /// Replaces the single ZDO.Set call inside Craft.Commit; the instance call's arguments are
        /// already on the stack in this order, so a static call fits.
        /// </summary>
        internal static void NativeTargetWrite(ZDO actor, int key, byte[] value)
        {
            // Item writes to a private station are dropped instead of written to the shared ZDO;
            // other keys and other objects go through to Set.
            if (key == ZDOVars.s_items && (_actor == actor || Pov6IslandServices.Matches(actor, "anvil") &&
                    actor.GetPrefab() == "PT_RunicAnvil".GetStableHashCode() && !actor.GetBool("pt.anvil.cache")))
            {
                // A private target write outside an action frame throws instead of passing
                // silently.
                if (!Busy) throw new InvalidOperationException("Private target write has no saved action scope.");
                return;
            }
            actor.Set(key, value);
        }
        [HarmonyPatch]
        private static class NativeInventoryInputAdmission
        {
            /// <summary>
            /// Patches the Prefix methods of three nested types of RunicAnvilWindow; a missing type
            /// throws so patching fails visibly.
            /// </summary>
            private static IEnumerable<MethodBase> TargetMethods()
            {
                foreach (var item in new[]
                {
                    (Name: "TakeAll", Parameters: new[] { typeof(InventoryGui) }),
                    (Name: "Deposit", Parameters: new[]
                    {
                        typeof(InventoryGui), typeof(InventoryGrid),
                        typeof(ItemDrop.ItemData), typeof(Vector2i),
                        typeof(InventoryGrid.Modifier)
                    }),
                    (Name: "DropOutside", Parameters: new[] { typeof(InventoryGui) })
                })
                {
                    Type type = typeof(RunicAnvilWindow).GetNestedType(
                                    item.Name, BindingFlags.NonPublic) ??
                                throw new MissingMemberException(
                                    typeof(RunicAnvilWindow).FullName,
                                    item.Name);
                    yield return Pov6Compatibility.StaticMethod(
                        type, nameof(Prefix), typeof(bool), item.Parameters);
                }
            }
            [HarmonyPriority(1100)]
            private static bool Prefix(bool __runOriginal, ref bool __result)
            {
                // Decides from the session rules whether the native window action runs unchanged,
                // is reported as handled, or is refused.
                Container container = Shown;
                if (!IsStation(container)) return true;
                var decision = PrivateRunicSessionRules.NativeCallback(
                    __runOriginal,
                    Handles(container) && NativeActionAdmitted(container),
                    PrivateRunicSession.Admitted(container, true));
                if (decision == PrivateRunicSessionRules.CallbackAdmission.Original) return true;
                __result = decision == PrivateRunicSessionRules.CallbackAdmission.Handled;
                return false;
            }
        }
        [HarmonyPatch]
        private static class Interaction
        {
            /// <summary>
            /// Opening a station goes through the session instead of the shared container.
            /// </summary>
            private static MethodBase TargetMethod() => Instance(typeof(Container), "Interact", typeof(bool), new Type[] { typeof(Humanoid), typeof(bool), typeof(bool) });
            [HarmonyPriority(1100)]
            private static bool Prefix(Container __instance, Humanoid character, bool hold, bool __runOriginal, ref bool __result)
            {
                if (!IsStation(__instance)) return true;
                // Holding the use key does nothing, and only a player can open the private stash.
                __result = __runOriginal && !hold && character is Player player && Open(__instance, player);
                return false;
            }
        }
        [HarmonyPatch]
        private static class Hover
        {
            /// <summary>
            /// Replaces the hover text and name of stations with the private anvil wording.
            /// </summary>
            private static MethodBase TargetMethod() => Instance(typeof(Container), "GetHoverText", typeof(string));
            private static void Postfix(Container __instance, ref string __result)
            { if (IsStation(__instance)) __result = Localization.instance.Localize(L.Text("Private Beyond Anvil\n[<color=yellow><b>$KEY_Use</b></color>] Open your private stash")); }
        }
        [HarmonyPatch]
        private static class HoverName
        {
            private static MethodBase TargetMethod() => Instance(typeof(Container), "GetHoverName", typeof(string));
            private static void Postfix(Container __instance, ref string __result)
            { if (IsStation(__instance)) __result = L.Text(Name); }
        }
        [HarmonyPatch]
        private static class InventoryProjection
        {
            /// <summary>
            /// Stations expose either the private chest projection, the private anvil projection,
            /// or the sealed empty inventory, never their shared inventory.
            /// </summary>
            private static MethodBase TargetMethod() => Instance(typeof(Container), "GetInventory", typeof(Inventory));
            [HarmonyPriority(1100)]
            private static bool Prefix(Container __instance, ref Inventory __result)
            {
                if (!IsStation(__instance)) return true;
                __result = PrivateRunicSession.Routes(__instance, true)
                    ? PrivateRunicChest.Projected(__instance)
                    : Handles(__instance) ? Projected(__instance) : Sealed;
                return false;
            }
        }
        [HarmonyPatch]
        private static class LocalOwnership
        {
            /// <summary>
            /// Stations count as owned only while privately open as anvil or chest.
            /// </summary>
            private static MethodBase TargetMethod() => Instance(typeof(Container), "IsOwner", typeof(bool));
            [HarmonyPriority(1100)]
            private static bool Prefix(Container __instance, ref bool __result)
            {
                if (!IsStation(__instance)) return true;
                __result = IsPrivate(__instance) || PrivateRunicChest.IsPrivate(__instance); return false;
            }
        }
        [HarmonyPatch]
        private static class NoSharedSave
        {
            /// <summary>
            /// Shared save, in-use flags and open, stack and take-all RPCs are skipped for
            /// stations, so shared storage is neither written nor shared with others.
            /// </summary>
            private static IEnumerable<MethodBase> TargetMethods()
            {
                yield return Instance(typeof(Container), "Save", typeof(void));
                yield return Instance(typeof(Container), "SetInUse", typeof(void), new Type[] { typeof(bool) });
                foreach (string name in new[] { "RPC_RequestOpen", "RPC_RequestStack", "RPC_RequestTakeAll" })
                    yield return Instance(typeof(Container), name, typeof(void), new Type[] { typeof(long), typeof(long) });
                foreach (string name in new[] { "RPC_OpenResponse", "RPC_StackResponse", "RPC_TakeAllResponse" })
                    yield return Instance(typeof(Container), name, typeof(void), new Type[] { typeof(long), typeof(bool) });
            }
            [HarmonyPriority(1100)]
            private static bool Prefix(Container __instance) => !IsStation(__instance);
        }
        [HarmonyPatch]
        private static class NoSharedStorageFallback
        {
            /// <summary>
            /// This patch is skipped when the storage guard type is absent.
            /// </summary>
            private static Type Guard => typeof(Anvil).Assembly.GetType("PassiveTree.StorageGuard", false);
            private static bool Prepare() => Guard != null;
            private static MethodBase TargetMethod() => Pov6Compatibility.StaticMethod(Guard, "Ensure", typeof(bool), new[] { typeof(Container) });
            [HarmonyPriority(1100)]
            private static bool Prefix(Container __0, ref bool __result)
            {
                if (!IsStation(__0)) return true;
                __result = false;
                return false;
            }
        }
        [HarmonyPatch]
        private static class NoSharedLoad
        {
            private static MethodBase TargetMethod() => Instance(typeof(Container), "Load", typeof(bool));
            [HarmonyPriority(1100)]
            private static bool Prefix(Container __instance, ref bool __result)
            {
                if (!IsStation(__instance)) return true;
                __result = false;
                return false;
            }
        }
        [HarmonyPatch]
        private static class NoSharedClaim
        {
            /// <summary>
            /// Store claims, raw book, book reads, damage and commits on a station are answered
            /// from the private state.
            /// </summary>
            private static MethodBase TargetMethod() => Instance(typeof(Anvil.Store), "RPC_Claim", typeof(void), new Type[] { typeof(long) });
            [HarmonyPriority(1100)]
            private static bool Prefix(Anvil.Store __instance) => !IsStation(__instance.GetComponent<Container>());
        }
        [HarmonyPatch]
        private static class PrivateRaw
        {
            private static MethodBase TargetMethod() => Instance(typeof(Anvil.Store), "get_Raw", typeof(string));
            [HarmonyPriority(1100)]
            private static bool Prefix(Anvil.Store __instance, ref string __result)
            {
                var container = __instance.GetComponent<Container>(); if (!IsStation(container)) return true; __result = Book(container); return false;
            }
        }
        [HarmonyPatch]
        private static class PrivateBook
        {
            private static MethodBase TargetMethod() => Instance(typeof(Anvil.Store), "Read", typeof(Dictionary<string, long>));
            [HarmonyPriority(1100)]
            private static bool Prefix(Anvil.Store __instance, ref Dictionary<string, long> __result)
            {
                var container = __instance.GetComponent<Container>(); if (!IsStation(container)) return true; __result = ReadBook(container); return false;
            }
        }
        [HarmonyPatch]
        private static class PrivateBookValidity
        {
            private static MethodBase TargetMethod() =>
                Instance(typeof(Anvil.Store), "get_Damaged", typeof(bool));
            [HarmonyPriority(1100)]
            private static bool Prefix(Anvil.Store __instance, ref bool __result)
            {
                var container = __instance.GetComponent<Container>();
                if (!IsStation(container)) return true;
                // The book reports itself damaged whenever the station is not privately open.
                __result = !IsPrivate(container);
                return false;
            }
        }
        [HarmonyPatch]
        private static class PrivateCommit
        {
            private static MethodBase TargetMethod() => Instance(typeof(Anvil.Store), "Commit", typeof(bool), new Type[] { typeof(Dictionary<string, long>), typeof(string) });
            [HarmonyPriority(1100)]
            private static bool Prefix(Anvil.Store __instance, Dictionary<string, long> next, string expected, ref bool __result)
            {
                var container = __instance.GetComponent<Container>(); if (!IsStation(container)) return true; __result = CommitBook(container, next, expected); return false;
            }
        }
        [HarmonyPatch]
        private static class PrivateAction
        {
            /// <summary>
            /// Native anvil actions run through Execute as a saved action; otherwise, or while the
            /// store is busy, they are silently skipped.
            /// </summary>
            private static MethodBase TargetMethod() => Pov6Compatibility.StaticMethod(typeof(Anvil), "Do", typeof(void), new Type[] { typeof(Container), typeof(Action) });
            [HarmonyPriority(1100)]
            private static bool Prefix(Container c, Action act, bool __runOriginal)
            {
                if (!IsStation(c)) return true; if (__runOriginal && act != null && IsPrivate(c) && !NativeBusy(c)) Execute(c, PrivateRunicSession.NativeAnvilActionKind, act); return false;
            }
        }
        [HarmonyPatch]
        private static class NoPrivateWaiting
        {
            private static MethodBase TargetMethod() => Pov6Compatibility.StaticMethod(typeof(Anvil), "Waiting", typeof(bool), new Type[] { typeof(Container) });
            [HarmonyPriority(1100)]
            private static bool Prefix(Container c, ref bool __result)
            {
                if (!IsStation(c)) return true; __result = false; return false;
            }
        }
        [HarmonyPatch]
        private static class PrivateStage
        {
            private static MethodBase TargetMethod() => Pov6Compatibility.StaticMethod(typeof(Anvil), "StageOf", typeof(int), new Type[] { typeof(Container) });
            /// <summary>
            /// Stations always report the last upgrade stage.
            /// </summary>
            [HarmonyPriority(1100)]
            private static bool Prefix(Container c, ref int __result)
            { if (!IsStation(c)) return true; __result = Anvil.Stages.Length - 1; return false; }
        }
        [HarmonyPatch]
        private static class PrivateSlots
        {
            private static MethodBase TargetMethod() => Pov6Compatibility.StaticMethod(typeof(Anvil), "Slots", typeof(string[]), new Type[] { typeof(Container) });
            [HarmonyPriority(1100)]
            private static bool Prefix(Container c, ref string[] __result)
            { if (!IsStation(c)) return true; __result = Slots(c); return false; }
        }
        [HarmonyPatch]
        private static class PrivateSlotSelection
        {
            private static MethodBase TargetMethod() => Pov6Compatibility.StaticMethod(typeof(Anvil), "SetSlots", typeof(void), new Type[] { typeof(Container), typeof(string[]), typeof(int) });
            /// <summary>
            /// Slot reads and writes on a station use the private selection.
            /// </summary>
            [HarmonyPriority(1100)]
            private static bool Prefix(Container c, string[] shared, int open)
            { if (!IsStation(c)) return true; SelectSlots(c, shared, open); return false; }
        }
        [HarmonyPatch]
        private static class PrivateDeposit
        {
            /// <summary>
            /// Deposit and withdraw errors are reported through Notice and returned as nothing
            /// moved.
            /// </summary>
            private static MethodBase TargetMethod() => Pov6Compatibility.StaticMethod(typeof(Anvil), "Deposit", typeof(bool), new Type[] { typeof(Container), typeof(Inventory), typeof(ItemDrop.ItemData), typeof(int) });
            [HarmonyPriority(1100)]
            private static bool Prefix(Container c, Inventory from, ItemDrop.ItemData item, int amount, bool __runOriginal, ref bool __result)
            {
                if (!IsStation(c)) return true;
                if (!__runOriginal) { __result = false; return false; }
                try { __result = Deposit(c, from, item, amount); }
                catch (Exception exception) { Notice(exception); __result = false; }
                return false;
            }
        }
        [HarmonyPatch]
        private static class PrivateWithdraw
        {
            private static MethodBase TargetMethod() => Pov6Compatibility.StaticMethod(typeof(Anvil), "Withdraw", typeof(int), new Type[] { typeof(Container), typeof(string), typeof(Inventory), typeof(int) });
            [HarmonyPriority(1100)]
            private static bool Prefix(Container c, string id, Inventory to, int want, bool __runOriginal, ref int __result)
            {
                if (!IsStation(c)) return true;
                if (!__runOriginal) { __result = 0; return false; }
                try { __result = Withdraw(c, id, to, want); }
                catch (Exception exception) { Notice(exception); __result = 0; }
                return false;
            }
        }
        [HarmonyPatch]
        private static class MaximumStage
        {
            /// <summary>
            /// Upgrades, recovery and spills never apply to a station; upgrade sets a reason
            /// message.
            /// </summary>
            private static MethodBase TargetMethod() => Pov6Compatibility.StaticMethod(typeof(Anvil), "Upgrade", typeof(bool), new Type[] { typeof(Container), typeof(string).MakeByRefType() });
            [HarmonyPriority(1100)]
            private static bool Prefix(Container c, ref string why, ref bool __result)
            {
                if (!IsStation(c)) return true;
                why = "The private anvil is fully upgraded.";
                __result = false;
                return false;
            }
        }
        [HarmonyPatch]
        private static class NoPrivateRecoveryCache
        {
            private static MethodBase TargetMethod() => Pov6Compatibility.StaticMethod(typeof(Anvil), "Recover", typeof(bool), new Type[] { typeof(Container) });
            [HarmonyPriority(1100)]
            private static bool Prefix(Container c, ref bool __result)
            {
                if (!IsStation(c)) return true;
                __result = false;
                return false;
            }
        }
        [HarmonyPatch]
        private static class NoPrivateSpill
        {
            private static MethodBase TargetMethod() => Pov6Compatibility.StaticMethod(typeof(Anvil), "Spill", typeof(int), new Type[] { typeof(Container), typeof(int) });
            [HarmonyPriority(1100)]
            private static bool Prefix(Container c, ref int __result)
            {
                if (!IsStation(c)) return true;
                __result = 1;
                return false;
            }
        }
        [HarmonyPatch]
        private static class PrivateForge
        {
            /// <summary>
            /// Patching this method first requires the Pov6 compatibility check for this feature.
            /// </summary>
            private static MethodBase TargetMethod()
            {
                Pov6Compatibility.Require(Name);
                return Pov6Compatibility.StaticMethod(typeof(Craft), "Commit", typeof(Craft.Outcome), new Type[] { typeof(Container), typeof(IList<string>) });
            }
            [HarmonyPriority(1100)]
            private static bool Prefix(Container c, IList<string> mods, bool __runOriginal, MethodBase __originalMethod, ref Craft.Outcome __result, out ActionFrame __state)
            {
                __state = null;
                if (!IsStation(c)) return true;
                // When server operations are required, the craft may be deferred and the player is
                // told to wait.
                if (ServerCharacterOperations.Required && __runOriginal && IsPrivate(c) &&
                    PrivateRunicSession.DeferNativeServerAction(c, false, null, __originalMethod, new object[] { c, mods }))
                {
                    __result = new Craft.Outcome { Why = "Saving your server character. Please wait." };
                    return false;
                }
                if (!__runOriginal || !IsPrivate(c) || !GrowthFits(null, true) ||
                    (__state = Begin(c, "forge")) == null)
                { __result = new Craft.Outcome { Why = "The private anvil cannot start another saved action." }; return false; }
                __state.CraftSnapshot = CraftSnapshot();
                return true;
            }
            private static Exception Finalizer(Exception __exception, Craft.Outcome __result, ActionFrame __state)
            {
                // A craft that did not finish Done but changed target, book or bag flags the
                // action as a native failure.
                try { if (__state != null && (__result == null || !__result.Done) && _action != null && __state.CraftSnapshot != CraftSnapshot()) _action.NativeFailure = true; }
                catch (Exception error) { __exception ??= error; }
                finally { End(__state, __exception); }
                return __exception;
            }
            /// <summary>
            /// Rewrites exactly one ZDO.Set(int, byte[]) call in the craft to NativeTargetWrite;
            /// any other count throws so the patch is not applied.
            /// </summary>
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                var originalWrite = Instance(typeof(ZDO), "Set", typeof(void),
                    new[] { typeof(int), typeof(byte[]) });
                var privateWrite = AccessTools.DeclaredMethod(
                    typeof(PrivateBeyondAnvil), nameof(NativeTargetWrite));
                var code = instructions.ToList();
                int rewrites = 0;
                foreach (CodeInstruction instruction in code)
                {
                    if (!instruction.Calls(originalWrite)) continue;
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = privateWrite;
                    rewrites++;
                }
                if (rewrites != 1)
                    throw new InvalidOperationException(
                        "Private anvil target write no longer matches the inspected single native call.");
                return code;
            }
        }
        [HarmonyPatch]
        private static class Selection
        {
            /// <summary>
            /// Selections in the open private window run inside an action frame after the filter,
            /// selection-only handling and server deferral.
            /// </summary>
            private static MethodBase TargetMethod() => Instance(typeof(InventoryGui), "OnSelectedItem", typeof(void), new Type[] { typeof(InventoryGrid), typeof(ItemDrop.ItemData), typeof(Vector2i), typeof(InventoryGrid.Modifier) });
            [HarmonyPriority(1100)]
            private static bool Prefix(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item, Vector2i __2, InventoryGrid.Modifier mod, bool __runOriginal, MethodBase __originalMethod, out ActionFrame __state)
            {
                __state = null;
                var container = Shown;
                if (container == null || !Handles(container)) return true;
                if (!__runOriginal || !IsPrivate(container) || !SelectionAllowed(__instance, grid, item, mod)) return false;
                if (PrivateRunicSession.HandleSelectionOnly(container, false, __instance, grid, item, mod)) return false;
                if (ServerCharacterOperations.Required &&
                    PrivateRunicSession.DeferNativeServerAction(container, false, __instance, __originalMethod, new object[] { grid, item, __2, mod })) return false;
                __state = Begin(container, "inventory-selection");
                return __state != null;
            }
            private static Exception Finalizer(Exception __exception, ActionFrame __state)
            { End(__state, __exception); return __exception; }
        }
        [HarmonyPatch]
        private static class InventoryActions
        {
            /// <summary>
            /// Exactly one of this class and ServerInventoryActions applies, chosen by whether
            /// server character operations are present.
            /// </summary>
            [HarmonyPrepare]
            private static bool Prepare() => !ServerCharacterOperations.Present;
            private static IEnumerable<MethodBase> TargetMethods()
            {
                yield return Instance(typeof(InventoryGui), "OnTakeAll", typeof(void));
                yield return Instance(typeof(InventoryGui), "OnStackAll", typeof(void));
                yield return Instance(typeof(InventoryGui), "OnRightClickItem", typeof(void), new Type[] { typeof(InventoryGrid), typeof(ItemDrop.ItemData), typeof(Vector2i) });
            }
            [HarmonyPriority(1100)]
            private static bool Prefix(bool __runOriginal, MethodBase __originalMethod, out ActionFrame __state)
            {
                __state = null;
                var container = Shown;
                if (container == null || !Handles(container)) return true;
                if (!__runOriginal || !IsPrivate(container)) return false;
                __state = Begin(container, __originalMethod.Name is "OnTakeAll" or "OnStackAll" ? "inventory-transfer" : "inventory-action");
                return __state != null;
            }
            private static Exception Finalizer(Exception __exception, ActionFrame __state)
            { End(__state, __exception); return __exception; }
        }
        [HarmonyPatch]
        private static class ServerInventoryActions
        {
            [HarmonyPrepare]
            private static bool Prepare() => ServerCharacterOperations.Present;
            private static IEnumerable<MethodBase> TargetMethods()
            {
                yield return Instance(typeof(InventoryGui), "OnTakeAll", typeof(void));
                yield return Instance(typeof(InventoryGui), "OnStackAll", typeof(void));
                yield return Instance(typeof(InventoryGui), "OnRightClickItem", typeof(void), new Type[] { typeof(InventoryGrid), typeof(ItemDrop.ItemData), typeof(Vector2i) });
            }
            [HarmonyPriority(1100)]
            private static bool Prefix(InventoryGui __instance, bool __runOriginal, MethodBase __originalMethod, object[] __args, out ActionFrame __state)
            {
                __state = null;
                var container = Shown;
                if (container == null || !Handles(container)) return true;
                if (!__runOriginal || !IsPrivate(container)) return false;
                if (PrivateRunicSession.DeferNativeServerAction(container, false, __instance, __originalMethod, __args)) return false;
                __state = Begin(container, __originalMethod.Name is "OnTakeAll" or "OnStackAll" ? "inventory-transfer" : "inventory-action");
                return __state != null;
            }
            private static Exception Finalizer(Exception __exception, ActionFrame __state)
            { End(__state, __exception); return __exception; }
        }
        [HarmonyPatch]
        private static class NoStoredUse
        {
            /// <summary>
            /// Projected items cannot be used, and while the anvil is open the local player cannot
            /// drop anything.
            /// </summary>
            private static MethodBase TargetMethod() => Instance(typeof(Humanoid), "UseItem", typeof(void), new Type[] { typeof(Inventory), typeof(ItemDrop.ItemData), typeof(bool) });
            [HarmonyPriority(1100)]
            private static bool Prefix(Inventory inventory) { if (!OwnsInventory(inventory)) return true; DenyUse(); return false; }
        }
        [HarmonyPatch]
        private static class NoWorldDrop
        {
            private static MethodBase TargetMethod() => Instance(typeof(Humanoid), "DropItem", typeof(bool), new Type[] { typeof(Inventory), typeof(ItemDrop.ItemData), typeof(int) });
            [HarmonyPriority(1100)]
            private static bool Prefix(Humanoid __instance, Inventory inventory, ref bool __result)
            {
                if (!OwnsInventory(inventory) && (__instance != Player.m_localPlayer || _container == null || !IsPrivate(_container))) return true;
                DenyUse(); __result = false; return false;
            }
        }
        [HarmonyPatch]
        private static class RefreshView
        {
            private static MethodBase TargetMethod() => Pov6Compatibility.StaticMethod(typeof(RunicAnvilWindow), "Refresh", typeof(void), new Type[] { typeof(InventoryGui) });
            /// <summary>
            /// On each window refresh, when no other session route owns the window, Tick runs and
            /// the private chrome is refreshed or hidden.
            /// </summary>
            private static void Postfix()
            {
                if (PrivateRunicSession.Active(Shown) && !Handles(Shown)) return;
                Tick();
                if (_container != null && IsOpen(_container) && _owner != null)
                {
                    if (PrivateRunicSession.RefreshChrome(_container, false) &&
                        _container != null && _owner != null)
                        PrivateBeyondAnvilView.Refresh(_container, _owner.GetPlayerName());
                    else PrivateBeyondAnvilView.Hide();
                }
                else PrivateBeyondAnvilView.Hide();
            }
        }
        [HarmonyPatch]
        private static class RestoreView
        {
            private static MethodBase TargetMethod() => Pov6Compatibility.StaticMethod(typeof(RunicAnvilWindow), "Restore", typeof(void));
            private static void Postfix() => PrivateBeyondAnvilView.Hide();
        }
        [HarmonyPatch]
        private static class CloseView
        {
            private static IEnumerable<MethodBase> TargetMethods()
            {
                yield return Instance(typeof(InventoryGui), "Hide", typeof(void));
                yield return Instance(typeof(InventoryGui), "CloseContainer", typeof(void));
            }
            /// <summary>
            /// When the GUI hides or closes another container, the stale binding is cleared unless
            /// an action is running.
            /// </summary>
            private static void Postfix()
            { if (!Busy && _container != null && Shown != _container) Close(); }
        }

        /// <summary>
        /// Returns an empty string when a purchase may proceed, otherwise the reason; exceptions
        /// return their message.
        /// </summary>
        internal static string PurchaseUnavailable(Player player, string prefab, int quantity)
        {
            try
            {
                var container = _container;
                if (PrivateRunicSession.PresentationBlocked(false))
                    return L.Text("Finish the other private workshop operation first.");
                if (player != _owner || container == null || !IsPrivate(container) || Busy || _failed ||
                    _state == null || _inventory == null || NativeBusy(container))
                    return L.Text("Open your ready private anvil first.");
                if (!Defs.Stockable(prefab) || quantity < 1 || quantity > 10000)
                    return L.Text("This item or quantity is not native anvil stock.");
                var item = PovAdapter.Item(prefab)?.GetComponent<ItemDrop>()?.m_itemData;
                if (item?.m_shared == null || item.m_shared.m_questItem || item.m_shared.m_maxStackSize < 1)
                    return L.Text("The native material is unavailable.");
                // The check counts a batch whose encoded item has PurchasePayloadBytes bytes, the
                // same bound AddPurchased enforces.
                var candidate = _state.Copy();
                candidate.target = SaveInventory(_inventory);
                candidate.batches.Add(new PrivateBeyondAnvilState.Batch
                {
                    id = prefab,
                    item = Convert.ToBase64String(new byte[PurchasePayloadBytes]),
                    count = quantity
                });
                if (Encoding.UTF8.GetByteCount(candidate.Write()) > 2095104)
                    return L.Text("Private anvil storage is full; withdraw stored materials before buying more.");
                return "";
            }
            catch (Exception exception) { return exception.GetBaseException().Message; }
        }

        /// <summary>
        /// Binds the private context for a purchase without showing the window; returns false when
        /// the same context is already bound.
        /// </summary>
        internal static bool PurchaseProjection(Player player, Container container)
        {
            if (PrivateRunicChest.Active != null)
            {
                if (PrivateRunicChest.Active != container || !PrivateRunicSession.Paired(container, player))
                    throw new InvalidOperationException("Close the private workshop while the saved anvil purchase finishes, then reopen Anvil.");
            }
            if (_container != null)
            {
                if (_container != container || _owner != player || !IsPrivate(container) || !Access())
                    throw new InvalidOperationException("Close the other private anvil context before resuming this purchase.");
                return false;
            }
            // The same closeness, life, ward, access and Blocked checks as opening apply, throwing
            // with a message instead of returning false.
            if (Busy || player != Player.m_localPlayer || !IsStation(container) || player.IsDead() || player.IsTeleporting() ||
                player.InCutscene() || Vector3.Distance(player.transform.position, container.transform.position) >= 8f ||
                !PrivateArea.CheckAccess(container.transform.position, 0f, false) || !NativeAccess(container, player.GetPlayerID()) ||
                Blocked(player))
                throw new InvalidOperationException("Return to the ready private anvil before resuming this purchase.");
            var handle = container.GetComponent<ZNetView>().GetZDO();
            string account = Pov6IslandTransactions.LocalContext?.Invoke(handle) ?? "";
            if (account.Length == 0 || !Pov6IslandServices.AnvilRefined(handle))
                throw new InvalidOperationException("The current private anvil visit is not ready.");
            string native = player.m_customData.TryGetValue(Key, out var raw) ? raw : "";
            var state = player.m_customData.ContainsKey(Key)
                ? PrivateBeyondAnvilState.Read(native, player.GetPlayerID())
                : PrivateBeyondAnvilState.New(player.GetPlayerID());
            var inventory = new Inventory(Name, container.m_bkg, 1, 1);
            if (state.target.Length > 0)
            {
                inventory.Load(new ZPackage(Convert.FromBase64String(state.target)));
                if (inventory.NrOfItems() > 1 || SaveInventory(inventory) != state.target)
                    throw new InvalidDataException("Stored native property could not be read exactly; its original is retained.");
            }
            foreach (var batch in state.batches)
                if (RestoreItem(batch.item).m_dropPrefab.name != batch.id)
                    throw new InvalidDataException("Stored private material identity differs.");
            _container = container; _actor = handle; _owner = player; _world = ZNet.instance.GetWorldUID();
            _context = account; _native = native; _state = state; _inventory = inventory; _failed = false; _opening = true;
            Inventories.Add(inventory, new object()); return true;
        }
        /// <summary>
        /// Captures property, bag, native string and account before a purchase, for its records.
        /// </summary>
        internal static JObject PurchaseBefore(Player player)
        {
            if (_owner != player || _state == null || _inventory == null || _container == null || !IsPrivate(_container) ||
                Busy || _failed) throw new InvalidOperationException("The private anvil context is unavailable.");
            string native, raw;
            native = player.m_customData.TryGetValue(Key, out raw) ? raw : "";
            if (native != _native) throw new InvalidDataException("Private property changed before purchase preparation.");
            var actual = _state.Copy();
            actual.target = SaveInventory(_inventory);
            var before = JObject.Parse(actual.Write());
            // Without stored data the state must be entirely empty, and the stash is reported as
            // "uninitialized".
            if (native.Length == 0)
            {
                if (player.m_customData.ContainsKey(Key) || actual.revision != 0 ||
                    actual.receipts.Count != 0 || actual.batches.Count != 0 ||
                    _inventory.NrOfItems() != 0 || actual.slots.Length != 0)
                    throw new InvalidDataException("Uninitialized private storage has unexpected property; originals retained.");
                before["stash"] = "uninitialized";
            }
            return new JObject
            {
                ["native"] = native,
                ["property"] = before,
                ["bag"] = SaveBag(player.GetInventory()),
                ["account"] = player.m_customData.TryGetValue(
                    "mellarel.beyond.character.v1", out string account) ? account : ""
            };
        }
        /// <summary>
        /// Delivers a purchased material batch inside the current outer action frame.
        /// </summary>
        internal static void AddPurchased(ActionFrame frame, string payload, string operation, int quantity)
        {
            if (!frame.Outer || frame != _action || !Busy || _state == null ||
                _container == null || !IsPrivate(_container))
                throw new InvalidOperationException("Direct stock delivery has no exact private action.");
            if (quantity < 1 || quantity > 10000 ||
                Convert.FromBase64String(payload).Length > PurchasePayloadBytes)
                throw new InvalidDataException(
                    "The frozen anvil purchase exceeds its material bound.");
            var candidate = RestoreItem(payload);
            string id = candidate.m_dropPrefab.name;
            // The item's origin tag must equal the one created for this shop operation and prefab.
            if (!Defs.Stockable(id) || candidate.m_shared.m_questItem ||
                candidate.m_customData == null ||
                !candidate.m_customData.TryGetValue("mellarel.beyond.origin.v1", out string origin) ||
                origin != ItemOrigin.Create("shop", operation, id))
                throw new InvalidDataException(
                    "The frozen native material identity/origin differs; no substitute was delivered.");
            var resulting = _state.Copy();
            AddBatch(resulting, id, payload, quantity);
            resulting.Write();
            WithStoreBusy(_container, () => AddBatch(_state, id, payload, quantity));
        }
        /// <summary>
        /// Checks that a purchase action's start and result records chain correctly and writes its
        /// done record when the stored state already holds the done receipt.
        /// </summary>
        internal static bool CompletePurchaseProof(Player player, string action)
        {
            if (!ServerCharacterOperations.LocalAuthority(player) && !ServerCharacterOperations.Ready(player) &&
                !ServerCharacterOperations.LocalCheckpointed(player)) return false;
            if (Busy) return false;
            long character = player.GetPlayerID();
            var intent = Evidence(Artifact(character, action, ".s"));
            if (IntentId(intent, player.GetPlayerID()) != action) return false;
            var proof = Evidence(Artifact(player.GetPlayerID(), action, ".r"));
            var state = PrivateBeyondAnvilState.Read(player.m_customData.TryGetValue(Key, out var raw) ? raw : "", player.GetPlayerID());
            string digest = Digest(proof.ToString(Formatting.None));
            bool schemaMatches = (int?)proof["schema"] == 1;
            bool proofMatches = (long?)proof["character"] == player.GetPlayerID() &&
                                (string)proof["stash"] == state.stash &&
                                (long?)proof["revision"] == checked((long)intent["revision"] + 1) &&
                                (string)proof["started"] == Digest(intent.ToString(Formatting.None));
            bool kindMatches = state.stash == (string)intent["stash"];
            bool validKind = (string)proof["kind"] is "changed" or "no-change";
            if (!schemaMatches || (string)proof["id"] != action || !proofMatches || !kindMatches || !validKind) return false;
            var expectedCompletion = new JObject
            {
                ["schema"] = 1,
                ["character"] = character,
                ["stash"] = state.stash,
                ["revision"] = proof["revision"],
                ["kind"] = proof["kind"],
                ["started"] = proof["started"],
                ["result"] = digest
            };
            string completion = Artifact(character, action, ".d");
            RequireFamily(completion);
            // Durable means the stored revision equals the result revision and the done receipt
            // has the result digest.
            bool durable = state.revision == (long?)proof["revision"] &&
                           state.receipts.TryGetValue(action, out string receipt) && receipt == "done:" + digest;
            if (File.Exists(completion))
            {
                if (!JToken.DeepEquals(expectedCompletion, Evidence(completion)) ||
                    (!durable && !state.OlderCompletedProof(character, state.stash, (long)proof["revision"])))
                    return false;
            }
            else
            {
                // A missing done record is written only when durable and the pending pointer still
                // equals the intent.
                if (!durable || !JToken.DeepEquals(intent, Evidence(Pending(character))))
                    return false;
                WriteEvidence(completion, expectedCompletion, immutable: true);
            }
            // A matching session's failed flag is cleared once the proof completes.
            if (_owner == player && _native == raw) _failed = false;
            return true;
        }
        /// <summary>
        /// A purchase counts as natively complete when the state holds one receipt and none
        /// pending.
        /// </summary>
        internal static bool PurchaseNativeComplete(Player player)
        {
            if (!player.m_customData.TryGetValue(Key, out string raw)) return false;
            var state = PrivateBeyondAnvilState.Read(raw, player.GetPlayerID());
            return state.receipts.Count == 1 && !state.PendingReceipt;
        }
        /// <summary>
        /// Resets the session and the retirement scan after a dismissal checkpoint for the local
        /// player.
        /// </summary>
        internal static void DismissalCheckpointed(Player player)
        {
            if (player != Player.m_localPlayer) return;
            Close(); _action = null; _failed = false;
            _completedActions?.Dispose(); _completedActions = null; _completedOwner = 0; _completedScanState = null;
        }
    }
}
