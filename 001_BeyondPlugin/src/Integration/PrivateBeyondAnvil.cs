/*
 * Turns one kind of anvil station into a per-character private stash and forge by patching the
 * shared container and anvil code with Harmony, so that stations matching IsStation never read or
 * write shared world storage. Opening binds one static session to a container, player, world and
 * island context, and exposes a 1x1 inventory for the equipment target. Stored materials are kept
 * as Base64 item batches inside the player's custom data. Every change runs inside an ActionFrame
 * opened by Begin and closed by End, which snapshot the property before and after, bump a
 * revision, record receipts and, for non-ordinary actions, write started, result and completion
 * evidence files before a character checkpoint. Blocked and the completed-retirement methods read
 * those files back to refuse new work while an earlier action is unresolved. A recovery dialog and
 * a delayed withdrawal handle a target that could not be restored.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Beyond.Core;
using Beyond.Plugin.Runtime;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Beyond.Plugin.Integration {
  /// <summary>
  /// All state is static, so at most one private anvil projection is bound at a time; Close resets
  /// it and Busy holds it while an action frame is open.
  /// </summary>
  internal static class PrivateBeyondAnvil {
    /// <summary>
    /// Used as the projected inventory's name, the hover name and the name checked by the
    /// compatibility gate.
    /// </summary>
    internal const string Name = "Private Beyond Anvil";
    /// <summary>
    /// Custom-data key on the player under which the serialized PrivateBeyondAnvilState lives; its
    /// raw string is also kept in _native to detect outside edits.
    /// </summary>
    internal const string Key = "mellarel.beyond.private-anvil.v1";
    /// <summary>
    /// Reflection handles into InventoryGui and the anvil store; Validate throws when any of them
    /// is null, so later unchecked Invoke and GetValue calls rely on it having run.
    /// </summary>
    static readonly FieldInfo Current = AccessTools.Field(typeof(InventoryGui), "m_currentContainer");
    static readonly MethodInfo CloseContainer = AccessTools.Method(typeof(InventoryGui), "CloseContainer");
    static readonly MethodInfo ClearDrag = AccessTools.Method(typeof(InventoryGui), "SetupDragItem");
    /// <summary>
    /// Resolved with an explicit long parameter so only the overload taking a player ID matches;
    /// Validate also requires an instance method returning bool.
    /// </summary>
    static readonly MethodInfo CheckAccess = AccessTools.DeclaredMethod(typeof(Container), "CheckAccess", new[] { typeof(long) });
    static readonly FieldInfo DragInventory = AccessTools.Field(typeof(InventoryGui), "m_dragInventory");
    static readonly FieldInfo DragItem = AccessTools.Field(typeof(InventoryGui), "m_dragItem");
    /// <summary>
    /// Native "crafting in progress" flag on the anvil store; WithStoreBusy sets it around private
    /// mutations and NativeBusy reads it to refuse overlapping work.
    /// </summary>
    static readonly FieldInfo StoreBusy = AccessTools.DeclaredField(typeof(PassiveTree.RunicCraft.Anvil.Store), "Busy");
    /// <summary>
    /// The bound session: container, its ZDO, owner and world UID, all set together by
    /// OpenProjection, PurchaseProjection or DiscardStoredTarget and all cleared together by Close.
    /// </summary>
    static Container _container;
    static ZDO _actor;
    static Player _owner;
    static long _world;
    /// <summary>
    /// The 1x1 inventory that holds the equipment target while the projection is bound; its
    /// contents are written back into _state.target on each action.
    /// </summary>
    static Inventory _inventory;
    /// <summary>
    /// Parsed private state for _owner; changes made here only persist once Promote or End writes
    /// _state.Write() back into the owner's custom data.
    /// </summary>
    static PrivateBeyondAnvilState _state;
    /// <summary>
    /// _opening lets IsPrivate accept the container before the GUI reports it as shown; _failed
    /// pauses all further actions until Close, a dismissal or a completed purchase proof clears it.
    /// </summary>
    static bool _opening, _failed;
    /// <summary>
    /// Nesting depth of action frames; 0 means idle, 1 means an outer frame, larger values mean
    /// nested Begin calls made while the outer frame was running.
    /// </summary>
    static int _depth;
    /// <summary>
    /// The outer frame of the running action; nested frames are separate objects and never stored
    /// here.
    /// </summary>
    static ActionFrame _action;
    /// <summary>
    /// _context is the island transaction context captured at open; _native is the exact
    /// custom-data string last read or written, so any difference means something else changed the
    /// stash; _lastWarning throttles repeated notices.
    /// </summary>
    static string _context = "", _native = "", _lastWarning = "";
    /// <summary>
    /// _warningAt is when the same warning may be shown again; _accessAt is the next time Tick
    /// re-runs the access check.
    /// </summary>
    static float _warningAt, _accessAt;
    /// <summary>
    /// Cursor for NextCompletedRetirement, which hands out at most one candidate per call and keeps
    /// its place between calls.
    /// </summary>
    static IEnumerator<string> _completedActions;
    /// <summary>
    /// The player and raw custom data the cursor was built for; a different owner, or a changed raw
    /// value after the cursor finished, starts a new scan.
    /// </summary>
    static long _completedOwner;
    static string _completedScanState;
    /// <summary>
    /// Harmony priority for every prefix here; it is above Priority.First (800), so these prefixes
    /// run before other prefixes of the same methods that use First or lower.
    /// </summary>
    const int FirstPrivate = 1100;
    /// <summary>
    /// Version byte written after the prefab name in SaveItem; RestoreItem rejects any payload
    /// whose byte differs.
    /// </summary>
    const byte NativeItemVersion = 110;
    /// <summary>
    /// Upper size of a purchased item payload, enforced in AddPurchased and used as the payload
    /// length in PurchaseUnavailable's capacity check.
    /// </summary>
    internal const int PurchasePayloadBytes = 6000;
    /// <summary>
    /// Per-action record created by Begin (or DiscardStoredTarget) and consumed by End; only the
    /// outer frame carries snapshots and evidence.
    /// </summary>
    internal sealed class ActionFrame {
      /// <summary>
      /// Outer marks the frame that owns the action; Ordinary means it may finish without evidence
      /// files; DurableStarted means the .s and pending files exist; the failure flags steer End
      /// toward a failed result; the remaining flags record how far End and the checkpoint got.
      /// </summary>
      internal bool Outer, Ordinary, DurableStarted, PromotionFailed, NativeFailure, ActualAssigned, CheckpointAttempted, CheckpointSucceeded, CompletionWritten;
      /// <summary>
      /// Thread that began the action; Promote refuses to write evidence from any other thread.
      /// </summary>
      internal int SaveThread;
      /// <summary>
      /// Admission scope from PrivateRunicSession.Push, disposed when the frame ends.
      /// </summary>
      internal PrivateRunicSession.RouteScope Route;
      /// <summary>
      /// Property and Bag are the state JSON and player inventory (Base64) taken at Begin; End
      /// compares against them to decide whether anything changed.
      /// </summary>
      internal string Id = "", Property = "", Bag = "", Native = "", CraftSnapshot = "", Error = "";
      /// <summary>
      /// Started holds the 11-field start record; its digest ties the result, completion and
      /// receipts to this start.
      /// </summary>
      internal JObject Started = new JObject();
      /// <summary>
      /// Receipts as they were before the action, so End can compare state while ignoring the
      /// pending receipt that Promote adds.
      /// </summary>
      internal Dictionary<string, string> PriorReceipts = new Dictionary<string, string>(StringComparer.Ordinal);
    }
    /// <summary>
    /// Returned as a station's inventory whenever no private projection applies, so native code
    /// sees an inventory that is never saved anywhere.
    /// </summary>
    static readonly Inventory Sealed = new Inventory(Name, null, 1, 1);
    /// <summary>
    /// Weak table of every projected inventory ever bound; OwnsInventory uses it to recognise them
    /// without keeping them alive after the session drops them.
    /// </summary>
    static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Inventory, object> Inventories = new System.Runtime.CompilerServices.ConditionalWeakTable<Inventory, object>();
    internal static bool Busy => _depth != 0;
    /// <summary>
    /// True while the session is paused by a failure or the stored state still holds a pending
    /// receipt, meaning the stash is mid-action.
    /// </summary>
    internal static bool SwitchPending => _failed || _state?.PendingReceipt == true;
    internal static string FailureReason => _failed ? _lastWarning : "";
    internal static Container Active => _container;
    /// <summary>
    /// Reads InventoryGui.m_currentContainer by reflection; null when there is no GUI instance or
    /// nothing is shown.
    /// </summary>
    internal static Container Shown => InventoryGui.instance == null ? null : Current.GetValue(InventoryGui.instance) as Container;
    /// <summary>
    /// A container counts as a station when its valid ZDO matches the anvil service, has the
    /// private anvil prefab hash and lacks the cache flag; during an action the bound container
    /// always counts, even if its view has gone invalid meanwhile.
    /// </summary>
    internal static bool IsStation(Container container) {
      if (Busy && ReferenceEquals(_container, container) && _actor != null) return true;
      ZNetView view = container == null ? null : container.GetComponent<ZNetView>();
      ZDO actor = view != null && view.IsValid() ? view.GetZDO() : null;
      return actor != null && Pov6IslandServices.Matches(actor, "anvil")
        && actor.GetPrefab() == "PT_RunicAnvil".GetStableHashCode()
        && !actor.GetBool("pt.anvil.cache");
    }
    /// <summary>
    /// A station is handled here only when the session routes it to the anvil rather than to the
    /// private chest.
    /// </summary>
    internal static bool Handles(Container container) {
      return IsStation(container) && PrivateRunicSession.Routes(container, false);
    }
    /// <summary>
    /// The container must be the bound one with state, inventory and owner present; during an
    /// action that is enough, so an action is never cut off halfway by distance or GUI changes.
    /// </summary>
    internal static bool IsPrivate(Container container) {
      if (container == null || !ReferenceEquals(_container, container) || _inventory == null || _state == null || _owner == null) return false;
      if (Busy) return true;
      // Outside an action the binding is rechecked: local player, same character ID as the state,
      // same world, alive, not teleporting or in a cutscene, within 8 units, and either still
      // opening or actually shown by the GUI.
      return container != null && _owner != null && IsStation(container)
        && ReferenceEquals(_owner, Player.m_localPlayer) && _owner.GetPlayerID() == _state.character && ZNet.instance != null
        && ZNet.instance.GetWorldUID() == _world && !_owner.IsDead() && !_owner.IsTeleporting() && !_owner.InCutscene()
        && Vector3.Distance(_owner.transform.position, container.transform.position) < 8f
        && (_opening || ReferenceEquals(Shown, container));
    }
    /// <summary>
    /// Private and past the opening phase, meaning the GUI has shown this container.
    /// </summary>
    internal static bool IsOpen(Container container) {
      return IsPrivate(container) && !_opening;
    }
    /// <summary>
    /// Native anvil callbacks may run only inside an outer action frame of the bound projection and
    /// only while it is not failed.
    /// </summary>
    internal static bool NativeActionAdmitted(Container container) {
      return IsPrivate(container) && Busy && _action?.Outer == true && !_failed;
    }
    /// <summary>
    /// Must run before any projection opens: it checks the compatibility gate, throws if any
    /// reflected member is missing or has the wrong shape, validates both views and lets the anvil
    /// view ask IsOpen.
    /// </summary>
    internal static void Validate() {
      Pov6Compatibility.Require(Name);
      if (Current == null || CloseContainer == null || ClearDrag == null || DragInventory == null || DragItem == null)
        throw new MissingMemberException("Private anvil native inventory callbacks are unavailable.");
      if (CheckAccess == null || CheckAccess.IsStatic || CheckAccess.ReturnType != typeof(bool)) throw new MissingMethodException("Private anvil native access check is unavailable.");
      if (StoreBusy == null || StoreBusy.IsStatic || StoreBusy.FieldType != typeof(bool)) throw new MissingFieldException("Private anvil native crafting guard is unavailable.");
      PrivateBeyondAnvilView.Validate();
      PrivateBeyondAnvilView.IsPrivateContext = IsOpen;
      PrivateAnvilPurchaseView.Validate();
    }
    internal static bool Open(Container container, Player player) {
      return PrivateRunicSession.Open(container, player);
    }
    /// <summary>
    /// Returns false for silent refusals and throws-then-catches for refusals the player must see,
    /// in which case the session is closed, the error logged without a centre message and a
    /// recovery dialog offered.
    /// </summary>
    internal static bool OpenProjection(Container container, Player player) {
      try {
        // Refused when the station is not handled here, a private chest projection is active on
        // another container or is incompatible, the player is not local, an action is running, or
        // the player is dead or teleporting.
        if (!Handles(container) || PrivateRunicChest.Active != null && (!ReferenceEquals(PrivateRunicChest.Active, container) || !PrivateRunicSession.CompatibleProjection(container, player))
          || !ReferenceEquals(player, Player.m_localPlayer) || Busy || player.IsDead() || player.IsTeleporting()) return false;
        // Both the ward check and the native container access check must pass before any stored
        // data is read.
        if (!PrivateArea.CheckAccess(container.transform.position, 0, true, false) || !NativeAccess(container, player.GetPlayerID())) return false;
        ZDO actor = container.GetComponent<ZNetView>().GetZDO();
        // An empty context means the island visit is not ready; that, an unrefined anvil or an
        // unresolved earlier action all throw so the recovery dialog appears.
        string context = Pov6IslandTransactions.LocalContext?.Invoke(actor) ?? "";
        if (context.Length == 0 || !Pov6IslandServices.AnvilRefined(actor) || Blocked(player))
          throw new InvalidOperationException("Finish your saved operations and wait for this private anvil to be ready.");
        // Close clears any previous binding first, and Validate confirms the reflected members are
        // still present before they are used.
        Close(); Validate();
        string raw = player.m_customData.TryGetValue(Key, out string value) ? value : "";
        // A missing key starts a fresh state; a present key, even an empty one, must parse for
        // this player ID or Read throws.
        PrivateBeyondAnvilState state = player.m_customData.ContainsKey(Key) ? PrivateBeyondAnvilState.Read(raw, player.GetPlayerID()) : PrivateBeyondAnvilState.New(player.GetPlayerID());
        Inventory inventory = new Inventory(Name, container.m_bkg, 1, 1);
        // The saved target is loaded into the 1x1 inventory; a load failure throws
        // PrivateAnvilTargetLoad.Failure, which the recovery dialog turns into recover or discard
        // choices.
        if (state.target.Length > 0) PrivateAnvilTargetLoad.Load(inventory, state.target);
        // Each stored batch must restore exactly and name the same prefab as its id, so a broken
        // batch stops the open before anything is bound.
        foreach (PrivateBeyondAnvilState.Batch batch in state.batches)
          if (RestoreItem(batch.item).m_dropPrefab.name != batch.id) throw new InvalidDataException("Private material identity differs from its saved batch.");
        // The session fields are assigned only after every check passed, so a throw above leaves
        // no half-bound state.
        _container = container; _actor = actor; _owner = player; _world = ZNet.instance.GetWorldUID(); _context = context; _native = raw; _state = state; _inventory = inventory;
        // _opening stays true during Show because IsPrivate otherwise requires the GUI to already
        // report this container as shown; the first access recheck is due half a second later.
        _failed = false; _opening = true; _accessAt = Time.unscaledTime + 0.5f; Inventories.Add(inventory, new object());
        InventoryGui.instance.Show(container, 1); _opening = false;
        PrivateBeyondAnvilView.Show(container, player.GetPlayerName());
        return true;
      } catch (Exception error) { Close(); Notice(error, false); ShowRecovery(container, player, error); return false; }
    }
    /// <summary>
    /// Called each frame: closes the projection when it stops being private, the GUI is hidden or
    /// it has failed, and otherwise rechecks access every 0.5 seconds.
    /// </summary>
    internal static void Tick() {
      // Nothing is closed while an action is running; Close would return early anyway.
      if (_container == null || Busy) return;
      if (!IsPrivate(_container) || !InventoryGui.IsVisible() || _failed) { Close(); return; }
      if (Time.unscaledTime < _accessAt) return;
      _accessAt = Time.unscaledTime + 0.5f;
      // A lost access check closes the projection unless the purchase context asks for the view to
      // stay open.
      if (!Access() && PrivateAnvilPurchaseContext.KeepView?.Invoke(_container) != true) Close();
    }
    static bool NativeAccess(Container container, long owner) { return (bool)CheckAccess.Invoke(container, new object[] { owner }); }
    static bool NativeBusy(Container container) { return (bool)StoreBusy.GetValue(container.GetComponent<PassiveTree.RunicCraft.Anvil.Store>()); }
    /// <summary>
    /// Marks the native store as crafting for the duration of the action so native anvil code sees
    /// it as busy; the finally clears the flag even when the action throws.
    /// </summary>
    static void WithStoreBusy(Container container, Action action) {
      object store = container.GetComponent<PassiveTree.RunicCraft.Anvil.Store>();
      // A flag already set means another native or private mutation is running, and nesting the
      // two is refused.
      if ((bool)StoreBusy.GetValue(store)) throw new InvalidOperationException("The private anvil is already crafting.");
      StoreBusy.SetValue(store, true);
      try { action(); } finally { StoreBusy.SetValue(store, false); }
    }
    /// <summary>
    /// Rechecks ward access, native access and that the island context still equals the one
    /// captured at open; an empty captured context never passes.
    /// </summary>
    static bool Access() {
      Container container = _container; Player player = _owner;
      if (container != null && player != null && !_failed && PrivateArea.CheckAccess(container.transform.position, 0, false, false)
        && NativeAccess(container, player.GetPlayerID()) && (Pov6IslandTransactions.LocalContext?.Invoke(container.GetComponent<ZNetView>().GetZDO()) ?? "") == _context)
        return _context.Length > 0;
      return false;
    }
    /// <summary>
    /// Ends the projection unless the session defers the close or an action is running; the GUI
    /// container is closed only if it is still showing this container.
    /// </summary>
    internal static void Close() {
      if (PrivateRunicSession.DeferProjectionClose(_container)) return;
      if (Busy) return;
      Container container = _container;
      try {
        // Clears the drag item before closing the container so nothing dragged out of the private
        // inventory survives the close.
        if (container != null && InventoryGui.instance != null && ReferenceEquals(Shown, container)) { ClearDrag.Invoke(InventoryGui.instance, new object[] { null, null, 1 }); CloseContainer.Invoke(InventoryGui.instance, null); }
      } finally {
        // Nested finally blocks make the view hide and the session fields reset even if the GUI or
        // view calls throw.
        try { PrivateBeyondAnvilView.Hide(); } finally { _container = null; _actor = null; _owner = null; _inventory = null; _state = null; _context = _native = ""; _world = 0; _accessAt = 0; _opening = _failed = false; }
      }
    }
    /// <summary>
    /// Closes the projection before tearing down the session and the three views it depends on.
    /// </summary>
    internal static void Dispose() {
      Close();
      PrivateRunicSession.Dispose();
      PrivateBeyondAnvilView.Dispose();
      PrivateAnvilPurchaseView.Dispose();
      PrivateAnvilCommerce.Dispose();
    }
    internal static bool OwnsInventory(Inventory inventory) {
      return inventory != null && Inventories.TryGetValue(inventory, out _);
    }
    /// <summary>
    /// Decides whether a GUI selection may proceed while the projection is bound; returning false
    /// cancels the native click.
    /// </summary>
    internal static bool SelectionAllowed(InventoryGui gui, InventoryGrid grid, ItemDrop.ItemData item, InventoryGrid.Modifier modifier) {
      if (_inventory == null || _owner == null) return false;
      ItemDrop.ItemData drag = DragItem.GetValue(gui) as ItemDrop.ItemData;
      Inventory source = DragInventory.GetValue(gui) as Inventory;
      // Dragging from any other projected inventory is refused with the use warning.
      if (source != null && OwnsInventory(source) && !ReferenceEquals(source, _inventory)) { DenyUse(); return false; }
      // Dropping the stored target onto an occupied player slot is refused; swapping would move
      // another item into the private slot.
      if (drag != null && ReferenceEquals(source, _inventory) && ReferenceEquals(grid.GetInventory(), _owner.GetInventory()) && item != null) {
        _owner.Message(MessageHud.MessageType.Center, L.Text("Choose an empty inventory slot or shift-click to withdraw the stored target."));
        return false;
      }
      // The incoming item is either an item dragged from the player inventory onto the private
      // grid, or a shift-click (Move) on the player grid with nothing dragged; every other
      // selection has no incoming item.
      ItemDrop.ItemData incoming = drag != null && ReferenceEquals(grid.GetInventory(), _inventory) && ReferenceEquals(source, _owner.GetInventory()) ? drag
        : drag == null && modifier == InventoryGrid.Modifier.Move && ReferenceEquals(grid.GetInventory(), _owner.GetInventory()) ? item : null;
      // Stockable materials skip the size check because they go to material batches rather than
      // the target slot; any other incoming item must pass GrowthFits.
      return incoming == null || incoming.m_dropPrefab != null && PassiveTree.RunicCraft.Defs.Stockable(incoming.m_dropPrefab.name) || GrowthFits(incoming);
    }
    /// <summary>
    /// Non-private callers receive the sealed inventory rather than null.
    /// </summary>
    internal static Inventory Projected(Container container) { return IsPrivate(container) ? _inventory : Sealed; }
    internal static Inventory Unbound { get { return Sealed; } }
    internal static string Book(Container container) { return IsPrivate(container) ? _state.RawBook() : ""; }
    internal static Dictionary<string, long> ReadBook(Container container) { return IsPrivate(container) ? _state.Book() : new Dictionary<string, long>(StringComparer.Ordinal); }
    /// <summary>
    /// Always returns four entries; outside a private projection they are all null.
    /// </summary>
    internal static string[] Slots(Container container) {
      if (!IsPrivate(container)) return new string[4];
      return Enumerable.Range(0, 4).Select(index => {
        // Reads the comma list positionally; for example "a,,b" gives a, empty, b and nothing, and
        // every empty or non-modifier entry becomes null.
        string value = (_state.slots.Split(',').ElementAtOrDefault(index) ?? "");
        return value.Length > 0 && PassiveTree.RunicCraft.Defs.IsModifier(value) ? value : null;
      }).ToArray();
    }
    /// <summary>
    /// Stores the first open selections, at most four, as a comma list.
    /// </summary>
    internal static void SelectSlots(Container container, string[] values, int open) {
      if (!IsPrivate(container)) return;
      // Only the first open values are validated, since the rest are not stored; open must be
      // between 0 and 4.
      if (values == null || open < 0 || open > 4 || values.Take(open).Any(value => !string.IsNullOrEmpty(value) && !PassiveTree.RunicCraft.Defs.IsModifier(value)))
        throw new InvalidDataException("An unsupported native modifier selection was refused.");
      // Nulls become empty entries; for example open 2 with values ["x", null, "y"] stores "x,".
      string next = string.Join(",", values.Take(Math.Min(open, 4)).Select(value => value ?? ""));
      // An unchanged selection starts no action, so no revision or receipt is spent on it.
      if (next == _state.slots) return;
      Execute(container, "slots", () => _state.slots = next);
    }
    /// <summary>
    /// Runs action inside an action frame; if Begin refuses, the action is dropped without an
    /// error.
    /// </summary>
    internal static void Execute(Container container, string kind, Action action) {
      // While the marketplace ledger is mutating nothing runs at all.
      if (MarketplaceLedger.Mutating) return;
      // Without local authority the session may queue this call to rerun later; a queued call
      // returns here without running.
      if (!ServerCharacterOperations.LocalAuthority(Player.m_localPlayer)
        && PrivateRunicSession.DeferServerAction(container, false, kind, () => Execute(container, kind, action))) return;
      ActionFrame frame = Begin(container, kind);
      if (frame == null) return;
      Exception error = null;
      // Any exception is recorded for End, which decides the frame's outcome, and is then rethrown
      // to the caller.
      try { action(); }
      catch (Exception captured) { error = captured; throw; }
      finally { End(frame, error); }
    }
    /// <summary>
    /// Logs a failure and optionally shows it centred, repeating an identical message at most once
    /// every 10 seconds.
    /// </summary>
    static void Notice(Exception error, bool showNotice = true) {
      string message = error.GetBaseException().Message;
      // A failed session always forwards the message to the session, even when the notice is
      // throttled.
      if (_failed) PrivateRunicSession.NotifyFailure(_container, _owner, message);
      if (message == _lastWarning && Time.unscaledTime < _warningAt) return;
      _lastWarning = message; _warningAt = Time.unscaledTime + 10;
      // Target load failures carry their own diagnostic text; everything else is logged with the
      // base exception message.
      Debug.LogWarning(error is PrivateAnvilTargetLoad.Failure targetFailure
        ? targetFailure.Diagnostic
        : "Private Beyond Anvil paused; property/evidence retained: " + message);
      if (showNotice) Player.m_localPlayer?.Message(MessageHud.MessageType.Center, L.Resolve(message));
    }
    internal static void DenyUse() { Player.m_localPlayer?.Message(MessageHud.MessageType.Center, L.Text("Withdraw stored items and close the private anvil before using or dropping them.")); }
    /// <summary>
    /// Checks on a copy of the state that adding incoming as the target, or crafting with the
    /// current target, keeps the serialized state within 2095104 UTF-8 bytes; any error is reported
    /// and counts as not fitting.
    /// </summary>
    internal static bool GrowthFits(ItemDrop.ItemData incoming = null, bool crafting = false) {
      try {
        if (_state == null || _inventory == null) return false;
        PrivateBeyondAnvilState next = _state.Copy();
        if (incoming != null) {
          // Only an unequipped, non-stackable, non-quest single item can become the target.
          if (incoming.m_equipped) throw new InvalidOperationException("Unequip this item before storing it in the private anvil.");
          if (incoming.m_shared.m_maxStackSize != 1 || incoming.m_stack != 1 || incoming.m_shared.m_questItem)
            throw new InvalidOperationException("Only a single equipment target belongs in the private anvil target slot.");
          // The incoming item is cloned into a throwaway 1x1 inventory so its saved size can be
          // measured without moving it.
          Inventory one = new Inventory(Name, null, 1, 1);
          one.AddItem(incoming.Clone(), new Vector2i(0, 0));
          next.target = SaveInventory(one);
        } else next.target = SaveInventory(_inventory);
        // For crafting the reserve is 349528, the Base64 length of SaveInventory's 262144-byte
        // bound, minus the current target's length; for example a 1800000-byte state with a
        // 100000-character target reserves 249528 and totals 2049528, which fits.
        int propertyBytes = Encoding.UTF8.GetByteCount(next.Write()), reserve = crafting ? 349528 - next.target.Length : 0;
        if (propertyBytes + reserve > 2095104) throw new InvalidOperationException("Private anvil storage is full; withdraw stored property before adding or crafting.");
        return true;
      } catch (Exception error) { Notice(error); return false; }
    }
    /// <summary>
    /// Saves an inventory as Base64 of its ZPackage, refusing anything above 262144 raw bytes.
    /// </summary>
    internal static string SaveInventory(Inventory inventory) {
      ZPackage package = new ZPackage();
      inventory.Save(package);
      byte[] bytes = package.GetArray();
      if (bytes.Length > 262144) throw new InvalidDataException("Private native inventory exceeds its supported bound.");
      return Convert.ToBase64String(bytes);
    }
    /// <summary>
    /// Same encoding for the player's inventory, with a 1048576-byte bound; it is used for before
    /// and after snapshots.
    /// </summary>
    static string SaveBag(Inventory inventory) {
      ZPackage package = new ZPackage();
      inventory.Save(package);
      byte[] bytes = package.GetArray();
      if (bytes.Length > 1048576) throw new InvalidDataException("Private anvil character inventory exceeds its evidence bound; no new action was started.");
      return Convert.ToBase64String(bytes);
    }
    /// <summary>
    /// Encodes one material as prefab name, version byte and the item saved with stack 1, so
    /// payloads of the same item compare equal whatever the stack count.
    /// </summary>
    static string SaveItem(ItemDrop.ItemData source) {
      if (source.m_dropPrefab == null) throw new InvalidDataException("Private material has no native saved identity.");
      ItemDrop.ItemData copy = source.Clone(); copy.m_stack = 1;
      ZPackage package = new ZPackage();
      package.Write(copy.m_dropPrefab.name);
      package.Write(NativeItemVersion);
      copy.Save(package);
      byte[] bytes = package.GetArray();
      if (bytes.Length > 262144) throw new InvalidDataException("Private native material exceeds its supported bound.");
      return Convert.ToBase64String(bytes);
    }
    /// <summary>
    /// Reverses SaveItem and accepts the payload only when every check passes, including a re-save
    /// that reproduces raw exactly.
    /// </summary>
    static ItemDrop.ItemData RestoreItem(string raw) {
      byte[] bytes = Convert.FromBase64String(raw);
      if (bytes.Length > 262144) throw new InvalidDataException("Private native material exceeds its supported bound.");
      ZPackage package = new ZPackage(bytes);
      // The prefab name is read first so the item can be rebuilt from that prefab's own item data.
      string id = package.ReadString();
      int version = package.ReadByte();
      GameObject prefab = ObjectDB.instance.GetItemPrefab(id);
      ItemDrop drop = prefab == null ? null : prefab.GetComponent<ItemDrop>();
      if (id.Length == 0 || id.Length > 128 || version != NativeItemVersion || drop == null)
        throw new InvalidDataException("A supplying native item is unavailable; its private original is retained.");
      ItemDrop.ItemData item = drop.m_itemData.Clone(); item.m_dropPrefab = prefab;
      // The value Load returns must equal the id's stable hash, the stack must be 1, quality at
      // least 1, durability finite, and the package fully consumed.
      if (ItemDrop.ItemData.Load(package, item, (Version.Item)version) != id.GetStableHashCode() || item.m_stack != 1
        || item.m_quality < 1 || !float.IsFinite(item.m_durability) || package.GetPos() != package.Size() || SaveItem(item) != raw)
        throw new InvalidDataException("A private native item could not be read exactly; its original is retained.");
      return item;
    }
    /// <summary>
    /// Evidence lives in a pva folder under the character's data; p.json names the current intent,
    /// and tx holds per-action files whose suffix is .s for started, .r for result, .d for
    /// completion and .f for a failed capture.
    /// </summary>
    static string Folder(long character) { return Path.Combine(BeyondDataPaths.Character(character), "pva"); }
    static string Pending(long character) { return Path.Combine(Folder(character), "p.json"); }
    static string Artifact(long character, string id, string suffix) { return Path.Combine(Folder(character), "tx", id + suffix); }
    /// <summary>
    /// Uppercase hex SHA-256 of the UTF-8 text with dashes removed; used to link results and
    /// completions to their start records.
    /// </summary>
    static string Digest(string value) { using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(value))).Replace("-", ""); }
    /// <summary>
    /// Returns true whenever an earlier private anvil action is not provably finished, and any
    /// error while checking counts as blocked.
    /// </summary>
    internal static bool Blocked(Player player) {
      // Without local authority the player must be ready or locally checkpointed.
      if (!ServerCharacterOperations.LocalAuthority(player) && !ServerCharacterOperations.Ready(player)
        && !ServerCharacterOperations.LocalCheckpointed(player)) return true;
      try {
        if (Busy || _failed && ReferenceEquals(_owner, player)) return true;
        long owner = player.GetPlayerID(); string intent = Pending(owner);
        PrivateBeyondAnvilState persisted = player.m_customData.TryGetValue(Key, out string persistedValue) ? PrivateBeyondAnvilState.Read(persistedValue, owner) : null;
        // A pending receipt in the stored state means the last action never reached done.
        if (persisted?.PendingReceipt == true) return true;
        // No intent file means nothing is outstanding, but interrupted .tmp or .bak leftovers
        // still throw and so block.
        RequireFamily(intent); if (!File.Exists(intent)) return false;
        JObject started = Evidence(intent); string id = IntentId(started, owner);
        string startedArtifact = Artifact(owner, id, ".s"), resultArtifact = Artifact(owner, id, ".r");
        RequireFamily(startedArtifact); RequireFamily(resultArtifact);
        // The intent must match its immutable started file exactly and a result file must exist;
        // otherwise the action is still open.
        if (!File.Exists(startedArtifact) || !JToken.DeepEquals(Evidence(startedArtifact), started) || !File.Exists(resultArtifact)) return true;
        JObject result = Evidence(resultArtifact);
        // The result must belong to this character, action and stash, carry a revision and
        // reference the start record's digest.
        if ((int?)result["schema"] != 1 || (long?)result["character"] != owner || (string)result["id"] != id
          || (string)result["stash"] != (string)started["stash"] || (long?)result["revision"] == null
          || (string)result["started"] != Digest(started.ToString(Formatting.None))) return true;
        string kind = (string)result["kind"] ?? "", completedDigest = Digest(result.ToString(Formatting.None));
        if (kind != "no-change" && kind != "changed") return true;
        // A finished action always moves the revision by exactly one; for example a start at
        // revision 7 needs a result at 8, and an overflow throws and blocks.
        long expected = checked((long)started["revision"] + 1);
        if ((long?)result["revision"] != expected) return true;
        // Already completed means the stored state is at that stash and revision with a done
        // receipt for the result digest.
        bool alreadyCompleted = persisted != null && persisted.stash == (string)result["stash"] && persisted.revision == (long?)result["revision"]
          && persisted.receipts.TryGetValue(id, out string receipt) && receipt == "done:" + completedDigest;
        string completionArtifact = Artifact(owner, id, ".d");
        RequireFamily(completionArtifact);
        // A result without its completion file still blocks.
        if (!File.Exists(completionArtifact)) return true;
        JObject completion = Evidence(completionArtifact);
        if ((int?)completion["schema"] != 1 || (long?)completion["character"] != owner || (string)completion["stash"] != (string)result["stash"]
          || (string)completion["started"] != (string)result["started"] || (string)completion["result"] != completedDigest
          || (string)completion["kind"] != kind || (long?)completion["revision"] != (long?)result["revision"]) return true;
        // A no-change result must have the same bag and property as its start.
        if (kind == "no-change" && ((string)result["bag"] != (string)started["bag"] || (string)result["property"] != (string)started["property"])) return true;
        // A consistent completed family still blocks unless the stored state records it as done or
        // holds an older completed proof for that stash and revision.
        return !alreadyCompleted && (persisted == null || !persisted.OlderCompletedProof(owner, (string)result["stash"] ?? "", (long)result["revision"]));
      } catch (Exception error) { Notice(error); return true; }
    }
    /// <summary>
    /// Opens an action frame or returns null to refuse; failures are reported and also give null.
    /// </summary>
    internal static ActionFrame Begin(Container container, string kind) {
      if (MarketplaceLedger.Mutating) return null;
      PrivateRunicSession.RouteScope admission = null;
      try {
        if (!IsPrivate(container)) return null;
        // When server operations are required the owner must be locally checkpointed.
        if (_owner != null && ServerCharacterOperations.Required && !ServerCharacterOperations.LocalCheckpointed(_owner)) return null;
        // The save policy decides per action kind whether the action may finish without durable
        // evidence.
        bool saveAsOrdinary = _owner != null && PrivateWorkshopSavePolicy.Ordinary(
          kind, ServerCharacterOperations.Required || ServerCharacterOperations.SavedServerFence(_owner), PassiveTree.Identify.Armed);
        // Nested calls share the outer frame; a nested kind that is not ordinary promotes the
        // outer frame to durable evidence first.
        if (_depth > 0) {
          if (!saveAsOrdinary && _action != null) Promote(_action);
          _depth++; return new ActionFrame { Route = PrivateRunicSession.Push(false) };
        }
        if (!PrivateRunicSession.ActionAllowed(container, false, kind)) return null;
        // The admission scope is released in the finally unless it is handed to the frame below.
        admission = PrivateRunicSession.Push(false);
        if (_owner == null || !Access() || Blocked(_owner) || !CharacterSave.Checkpointed || _state == null || _inventory == null) throw new InvalidOperationException("This private anvil is waiting for a saved operation. Its property is retained.");
        string raw = _owner.m_customData.TryGetValue(Key, out string value) ? value : "";
        // The custom data must still equal what this session last read or wrote; anything else
        // means the stash changed elsewhere.
        if (raw != _native) throw new InvalidDataException("Private anvil character data changed; close and reopen without moving items.");
        // The target is written into the state first so the property snapshot includes the current
        // target.
        _state.target = SaveInventory(_inventory);
        ActionFrame frame = new ActionFrame {
          Outer = true, Ordinary = saveAsOrdinary, SaveThread = Thread.CurrentThread.ManagedThreadId, Id = Guid.NewGuid().ToString("N"),
          Property = _state.Write(), Bag = SaveBag(_owner.GetInventory()), Native = raw,
          PriorReceipts = new Dictionary<string, string>(_state.receipts, StringComparer.Ordinal)
        };
        // Eleven fields; NextCompletedRetirement later requires exactly this count.
        frame.Started = new JObject { ["schema"] = 1, ["id"] = frame.Id, ["character"] = _owner.GetPlayerID(), ["world"] = _world,
          ["stash"] = _state.stash, ["revision"] = _state.revision, ["kind"] = kind, ["context"] = _context,
          ["native"] = raw, ["property"] = frame.Property, ["bag"] = frame.Bag };
        if (!saveAsOrdinary) Promote(frame);
        // Clearing admission after handing it to the frame keeps the finally from disposing the
        // scope the frame now owns.
        frame.Route = admission; admission = null; _action = frame; _depth = 1; return frame;
      }
      catch (Exception error) { Notice(error); return null; }
      finally { admission?.Dispose(); }
    }
    /// <summary>
    /// Forces an ordinary outer frame of this player to durable evidence, once, before its result
    /// is assigned; after a failed promotion it throws instead.
    /// </summary>
    internal static void PromoteOrdinaryBeforeSave(Player player) {
      ActionFrame frame = _action;
      if (frame == null || !frame.Ordinary || frame.ActualAssigned || !ReferenceEquals(_owner, player)) return;
      if (frame.PromotionFailed) throw new InvalidDataException("The private anvil save barrier failed; its actual property needs recovery.");
      Promote(frame, refresh: true);
    }
    /// <summary>
    /// Writes durable start evidence and a pending receipt, then saves the state into custom data;
    /// refresh repeats the target and receipt write even after the evidence exists.
    /// </summary>
    static void Promote(ActionFrame frame, bool refresh = false) {
      if (frame.PromotionFailed) throw new InvalidDataException("The private anvil save barrier failed; its actual property needs recovery.");
      if (frame.DurableStarted && !refresh) return;
      try {
        // Refuses unless the frame's thread, local player, profile, world, stash, context and
        // custom data all still match what Begin recorded.
        if (frame.PromotionFailed || _owner == null || _state == null || _inventory == null || frame.SaveThread != Thread.CurrentThread.ManagedThreadId
          || !ReferenceEquals(_owner, Player.m_localPlayer) || Game.instance?.GetPlayerProfile() is not PlayerProfile profile
          || profile.GetPlayerID() != _owner.GetPlayerID() || ZNet.instance?.GetWorld() == null || ZNet.instance.GetWorldUID() != _world
          || (long?)frame.Started["character"] != _owner.GetPlayerID() || (long?)frame.Started["world"] != _world
          || (string)frame.Started["stash"] != _state.stash || (string)frame.Started["context"] != _context
          || (_owner.m_customData.TryGetValue(Key, out string current) ? current : "") != _native)
          throw new InvalidDataException("Private anvil ownership changed before its save barrier; actual property is retained.");
        // Evidence is written before the receipt, so a saved pending receipt always has a start
        // record on disk.
        StartEvidence(frame);
        _state.target = SaveInventory(_inventory);
        _state.Receipt(frame.Id, "pending:" + Digest(frame.Started.ToString(Formatting.None)));
        // _native is updated along with the custom data so the next Begin's comparison still
        // matches.
        _owner.m_customData[Key] = _native = _state.Write();
      } catch { frame.PromotionFailed = frame.NativeFailure = true; throw; }
    }
    /// <summary>
    /// The immutable started file is written before the intent file, so p.json never names an
    /// action whose started file is absent.
    /// </summary>
    static void StartEvidence(ActionFrame frame) {
      if (frame.DurableStarted) return;
      WriteEvidence(Artifact(_owner.GetPlayerID(), frame.Id, ".s"), frame.Started, true);
      WriteEvidence(Pending(_owner.GetPlayerID()), frame.Started, false);
      frame.DurableStarted = true;
    }
    /// <summary>
    /// Closes a frame: nested frames only unwind, while the outer frame decides between changed,
    /// no-change and failed, saves the outcome and checkpoints.
    /// </summary>
    internal static void End(ActionFrame frame, Exception failure) {
      if (frame == null) return;
      // A failure in any nested frame is recorded on the outer frame.
      if (failure != null && _action != null) _action.NativeFailure = true;
      if (!frame.Outer) { _depth--; frame.Route?.Dispose(); return; }
      try {
        if (_owner == null || _state == null || _inventory == null) throw new InvalidDataException("Private anvil owner changed during an action.");
        _state.target = SaveInventory(_inventory);
        // Prior receipts replace current ones in the comparison copy, so a receipt added by
        // Promote alone does not count as a change.
        PrivateBeyondAnvilState priorState = _state.Copy(); priorState.receipts = frame.PriorReceipts;
        string property = priorState.Write(), bag = SaveBag(_owner.GetInventory());
        bool changed = property != frame.Property || bag != frame.Bag;
        // A native failure counts as failed only if something actually changed.
        bool failed = failure != null || frame.PromotionFailed || (frame.NativeFailure && changed);
        // An ordinary action that never wrote evidence and did not fail just restores receipts,
        // bumps the revision if changed and saves, with no files or checkpoint.
        if (frame.Ordinary && !frame.DurableStarted && !failed) {
          _state.receipts = frame.PriorReceipts;
          if (changed) _state.revision = checked(_state.revision + 1);
          _owner.m_customData[Key] = _native = _state.Write();
          frame.ActualAssigned = true;
          return;
        }
        // Every other outcome first gets durable start evidence.
        Promote(frame);
        // Nine fields; the completion scan later requires this count.
        JObject result = new JObject { ["schema"] = 1, ["id"] = frame.Id, ["character"] = _owner.GetPlayerID(), ["stash"] = _state.stash,
          ["revision"] = checked(_state.revision + 1), ["started"] = Digest(frame.Started.ToString(Formatting.None)),
          ["kind"] = failed ? "failed" : changed ? "changed" : "no-change", ["property"] = property, ["bag"] = bag };
        // For example revision 4 becomes 5, and the result digest D is recorded as pending:D
        // before anything is checkpointed.
        string digest = Digest(result.ToString(Formatting.None)); _state.revision = checked(_state.revision + 1);
        _state.Receipt(frame.Id, "pending:" + digest); _owner.m_customData[Key] = _native = _state.Write(); frame.ActualAssigned = true;
        // The result file is written only after the state holding pending:D is saved.
        WriteEvidence(Artifact(_owner.GetPlayerID(), frame.Id, ".r"), result, true);
        // A failed outcome is still checkpointed, and then the session is paused by the throw,
        // which the catch below turns into a notice.
        if (failed) { _failed = true; frame.CheckpointAttempted = true; CharacterSave.Commit(_owner); throw new InvalidDataException("The private anvil action did not finish. Actual property and exact recovery evidence were retained; no action was replayed."); }
        // On success the receipt becomes done:D before the checkpoint.
        _state.Receipt(frame.Id, "done:" + digest); _owner.m_customData[Key] = _native = _state.Write();
        try { frame.CheckpointAttempted = true; CharacterSave.Commit(_owner); frame.CheckpointSucceeded = true; }
        catch { _state.Receipt(frame.Id, "pending:" + digest); _owner.m_customData[Key] = _native = _state.Write(); throw; }
        // The completion file is written last, after the checkpoint succeeded.
        WriteDone(frame, result, digest);
        frame.CompletionWritten = true;
      }
      catch (Exception error) {
        // Any failure pauses the session; when the outcome never reached custom data an emergency
        // snapshot is taken instead.
        frame.Error = error.GetBaseException().Message; _failed = true;
        // When the outcome never reached custom data, an emergency snapshot is taken instead.
        if (!frame.ActualAssigned) CaptureFailedProjection(frame, error);
        Notice(error); return;
      }
      finally { _depth = 0; _action = null; frame.Route?.Dispose(); }
    }
    /// <summary>
    /// Emergency save after End failed: it stores the current target and a pending failed receipt
    /// into custom data, writes a .f evidence file and checkpoints once.
    /// </summary>
    static void CaptureFailedProjection(ActionFrame frame, Exception error) {
      if (_owner == null || _state == null || _inventory == null) return;
      try {
        // Start evidence is attempted first; if that fails the flags are set and the snapshot
        // continues.
        if (!frame.DurableStarted && !frame.PromotionFailed) {
          try { StartEvidence(frame); }
          catch { frame.PromotionFailed = frame.NativeFailure = true; }
        }
        ZPackage package = new ZPackage();
        _inventory.Save(package);
        ZPackage bag = new ZPackage();
        _owner.GetInventory().Save(bag);
        // This snapshot uses a wider 4194304-byte bound than SaveInventory so a large partial
        // state can still be kept.
        if (package.Size() > 4194304 || bag.Size() > 4194304)
          throw new InvalidDataException("The partial native snapshot exceeds its emergency evidence bound.");
        _state.target = package.GetBase64();
        // The receipt digest is of "failed:" plus the id, so it differs from any result digest.
        _state.Receipt(frame.Id, "pending:" + Digest("failed:" + frame.Id));
        // Serialized directly with JsonConvert rather than Write.
        string raw = JsonConvert.SerializeObject(_state, Formatting.None);
        _owner.m_customData[Key] = _native = raw;
        frame.ActualAssigned = true;
        try {
          WriteEvidence(Artifact(_owner.GetPlayerID(), frame.Id, ".f"), new JObject {
            ["schema"] = 1, ["id"] = frame.Id, ["character"] = _owner.GetPlayerID(), ["stash"] = _state.stash,
            ["started"] = Digest(frame.Started.ToString(Formatting.None)), ["property"] = raw, ["bag"] = bag.GetBase64(),
            ["error"] = error.GetBaseException().Message }, true);
        }
        finally { if (!frame.CheckpointAttempted) { frame.CheckpointAttempted = true; CharacterSave.Commit(_owner); } }
      } catch (Exception recovery) {
        // A failed capture is reported but not rethrown, since it already runs inside End's error
        // handling.
        Notice(new InvalidDataException("Private anvil recovery snapshot/checkpoint is incomplete; keep original character backups and evidence. " + recovery.GetBaseException().Message));
      }
    }
    /// <summary>
    /// Writes the seven-field completion that links the stash, revision, kind, start digest and
    /// result digest.
    /// </summary>
    static void WriteDone(ActionFrame frame, JObject result, string digest) {
      WriteEvidence(Artifact(_owner.GetPlayerID(), frame.Id, ".d"), new JObject { ["schema"] = 1, ["character"] = _owner.GetPlayerID(),
        ["stash"] = _state.stash, ["revision"] = result["revision"], ["kind"] = result["kind"], ["started"] = result["started"],
        ["result"] = digest }, true);
    }
    /// <summary>
    /// Validates a start or intent record and returns its id; the revision must be a non-negative
    /// integer below long.MaxValue so adding one cannot overflow.
    /// </summary>
    static string IntentId(JObject data, long owner) {
      string id = (string)data["id"] ?? "";
      if ((int?)data["schema"] != 1 || (long?)data["character"] != owner || !Guid.TryParseExact(id, "N", out Guid parsedId) || parsedId == Guid.Empty
        || !Guid.TryParseExact((string)data["stash"], "N", out Guid parsedStash) || parsedStash == Guid.Empty
        || data["revision"] == null || data["revision"].Type != JTokenType.Integer || (long)data["revision"] < 0 || (long)data["revision"] == long.MaxValue)
        throw new InvalidDataException("Private anvil recovery identity is unsupported; originals retained.");
      return id;
    }
    /// <summary>
    /// A .tmp file means a write was cut off; a .bak with no main file means a replace was cut off;
    /// both refuse the evidence.
    /// </summary>
    static void RequireFamily(string path) {
      if (File.Exists(path + ".tmp") || !File.Exists(path) && File.Exists(path + ".bak")) throw new InvalidDataException("Private anvil evidence is interrupted; originals retained.");
    }
    /// <summary>
    /// Reads an evidence file with a 16 MiB size limit, depth limit 32 and no date parsing, so
    /// strings keep their exact text for digests; duplicate keys or trailing data throw.
    /// </summary>
    static JObject Evidence(string path) {
      RequireFamily(path); SafePath(path);
      if (!File.Exists(path) || new FileInfo(path).Length > 16777216) throw new InvalidDataException("Private anvil evidence is missing or too large.");
      using (StringReader source = new StringReader(File.ReadAllText(path))) using (JsonTextReader reader = new JsonTextReader(source)) {
        reader.MaxDepth = 32; reader.DateParseHandling = DateParseHandling.None;
        JObject value = JObject.Load(reader, new JsonLoadSettings { DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error });
        if (reader.Read()) throw new InvalidDataException("Private anvil evidence contains trailing data.");
        return value;
      }
    }
    /// <summary>
    /// Writes evidence through a .tmp file flushed to disk and then moved or replaced into place,
    /// keeping the previous copy as .bak.
    /// </summary>
    static void WriteEvidence(string path, JObject value, bool immutable) {
      RequireFamily(path); SafePath(path);
      // Immutable evidence is write-once: an existing file must match exactly and is left as it
      // is, so repeated calls are harmless.
      if (immutable && File.Exists(path)) { if (!JToken.DeepEquals(Evidence(path), value)) throw new InvalidDataException("Private anvil immutable evidence differs; originals retained."); return; }
      byte[] bytes = Encoding.UTF8.GetBytes(value.ToString(Formatting.None)); if (bytes.Length > 16777216) throw new InvalidDataException("Private anvil evidence exceeds its supported bound.");
      Directory.CreateDirectory(Path.GetDirectoryName(path)); SafePath(path);
      // CreateNew fails if a .tmp already exists, and Flush(true) forces the bytes to disk before
      // the rename.
      using (FileStream stream = new FileStream(path + ".tmp", FileMode.CreateNew, FileAccess.Write, FileShare.None))
      { stream.Write(bytes, 0, bytes.Length); stream.Flush(true); }
      // File.Replace keeps the old file as .bak; the next RequireFamily accepts that only while
      // the main file exists.
      if (File.Exists(path)) File.Replace(path + ".tmp", path, path + ".bak");
      else File.Move(path + ".tmp", path);
    }
    static void SafePath(string path) { StoragePathGuard.RejectLinks(path); }
    /// <summary>
    /// Returns at most one completed action whose files may be deleted; null means either skip this
    /// one or the scan finished, so callers call repeatedly.
    /// </summary>
    internal static CompletedRecordRetirementFiles.Candidate NextCompletedRetirement(Player player) {
      if (!ServerCharacterOperations.LocalAuthority(player) && !ServerCharacterOperations.Ready(player)) return null;
      long owner = player.GetPlayerID();
      player.m_customData.TryGetValue(Key, out string raw);
      // The scan restarts for a new owner, or after a finished scan once the stored state has
      // changed.
      if (_completedOwner != owner || (_completedActions == null && _completedScanState != raw)) {
        _completedActions?.Dispose(); _completedActions = null;
        _completedOwner = owner; _completedScanState = raw;
        string transactions = Path.Combine(Folder(owner), "tx");
        if (Directory.Exists(transactions)) { SafePath(transactions); _completedActions = Directory.EnumerateFiles(transactions, "*.s").GetEnumerator(); }
      }
      if (_completedActions == null) return null;
      // An exhausted scan leaves the cursor null while keeping the scan state, so it does not
      // restart until custom data changes.
      if (!_completedActions.MoveNext()) { _completedActions.Dispose(); _completedActions = null; return null; }
      string id = Path.GetFileNameWithoutExtension(_completedActions.Current);
      // Entries whose name is not a GUID, or any entry while the stash is busy or blocked, are
      // skipped.
      if (!Guid.TryParseExact(id, "N", out Guid parsedId) || parsedId == Guid.Empty || raw == null || Busy || Blocked(player)) return null;
      PrivateBeyondAnvilState state = PrivateBeyondAnvilState.Read(raw, owner);
      // Actions still named by a receipt, pending in state or referenced by a purchase are kept.
      if (state.PendingReceipt || state.receipts.ContainsKey(id) || ProtectedAction(player, id)) return null;
      string[] actionFiles = ActionFiles(owner, id);
      // Each of .s, .r and .d must exist without sidecars, and no other file may share the id.
      if (actionFiles.Any(path => !File.Exists(path) || !CompletedRecordRetirementFiles.NoSidecars(path)) || !KnownActionFamily(owner, id, actionFiles)) return null;
      JObject started = Evidence(actionFiles[0]);
      if (started.Count != 11 || IntentId(started, owner) != id) return null;
      JObject result = Evidence(actionFiles[1]), completion = Evidence(actionFiles[2]);
      // The same revision rules as Blocked, plus exact field counts, the current stash and an
      // older completed proof in state.
      long expectedRevision = checked((long)started["revision"] + 1);
      string kind = (string)result["kind"] ?? "", digest = Digest(result.ToString(Formatting.None));
      if (result.Count != 9 || completion.Count != 7 || (kind != "changed" && kind != "no-change") || (int?)result["schema"] != 1 || (long?)result["character"] != owner
        || (string)result["id"] != id || (string)result["stash"] != state.stash || (long?)result["revision"] != expectedRevision
        || (string)result["started"] != Digest(started.ToString(Formatting.None)) || (int?)completion["schema"] != 1 || (long?)completion["character"] != owner
        || (string)completion["stash"] != state.stash || (long?)completion["revision"] != expectedRevision || (string)completion["kind"] != kind
        || (string)completion["result"] != digest || (string)completion["started"] != (string)result["started"] || !state.OlderCompletedProof(owner, state.stash, expectedRevision)
        || (kind == "no-change" && ((string)result["bag"] != (string)started["bag"] || (string)result["property"] != (string)started["property"]))) return null;
      // The fence records stash and revision so AuthorizeCompletedRetirement can check the state
      // has not fallen behind.
      return new CompletedRecordRetirementFiles.Candidate("anvil", id, new JObject { ["character"] = owner, ["stash"] = state.stash, ["revision"] = state.revision }, actionFiles, null);
    }
    /// <summary>
    /// Rechecks a candidate just before deletion against the current state, the exact file paths
    /// and the same protections as the scan.
    /// </summary>
    internal static bool AuthorizeCompletedRetirement(Player player, CompletedRecordRetirementFiles.Candidate candidate) {
      if (!ServerCharacterOperations.LocalAuthority(player) && !ServerCharacterOperations.Ready(player)) return false;
      long owner = player.GetPlayerID();
      if (candidate.Kind != "anvil" || !Guid.TryParseExact(candidate.Id, "N", out Guid parsedId) || parsedId == Guid.Empty || (long?)candidate.Fence["character"] != owner
        || Busy || Blocked(player) || ProtectedAction(player, candidate.Id) || !player.m_customData.TryGetValue(Key, out string raw)) return false;
      PrivateBeyondAnvilState state = PrivateBeyondAnvilState.Read(raw, owner); string[] files = ActionFiles(owner, candidate.Id);
      // The fence revision must be an integer not above the stored revision for the same stash,
      // with no pending or matching receipt.
      if (candidate.Fence["revision"]?.Type == JTokenType.Integer && state.stash == (string)candidate.Fence["stash"] && state.revision >= (long)candidate.Fence["revision"]
        && !state.PendingReceipt && !state.receipts.ContainsKey(candidate.Id)
        && CompletedRecordRetirementFiles.ExactPaths(candidate, files, null) && files.All(CompletedRecordRetirementFiles.NoSidecars))
        return KnownActionFamily(owner, candidate.Id, files);
      return false;
    }
    /// <summary>
    /// Index 0 is the start, 1 the result and 2 the completion; the retirement scan reads them by
    /// these indexes.
    /// </summary>
    static string[] ActionFiles(long owner, string id) { return new[] { Artifact(owner, id, ".s"), Artifact(owner, id, ".r"), Artifact(owner, id, ".d") }; }
    /// <summary>
    /// Any other entry starting with the id in tx, such as .f, .tmp or .bak, makes the family
    /// unknown.
    /// </summary>
    static bool KnownActionFamily(long owner, string id, string[] known) {
      return !Directory.EnumerateFileSystemEntries(Path.Combine(Folder(owner), "tx"), id + ".*").Any(path => !known.Contains(path, StringComparer.Ordinal));
    }
    /// <summary>
    /// Returns true when any commerce record could still refer to action id, and also when a record
    /// cannot be read or is not confirmed complete.
    /// </summary>
    static bool ProtectedAction(Player player, string id) {
      long owner = player.GetPlayerID();
      // Direct purchase operations need their .m fence file, and a fence naming this action or
      // holding no valid action GUID protects it.
      foreach (CommerceOperation operation in FinancialCompletionCheckpoint.ProtectedPrivateOperations(player).Where(PrivateAnvilPurchasePolicy.IsDirect)) {
        string directFence = Path.Combine(BeyondDataPaths.Character(owner), "anvil-purchases", operation.id + ".m");
        if (!File.Exists(directFence) || !CompletedRecordRetirementFiles.NoSidecars(directFence)) return true;
        JObject fence = Evidence(directFence);
        if (!Guid.TryParseExact((string)fence["action"], "N", out Guid _) || (string)fence["action"] == id) return true;
      }
      // An intent file or its backup naming this id protects it.
      foreach (string path in new[] { Pending(owner), Pending(owner) + ".bak" }) if (File.Exists(path) && IntentId(Evidence(path), owner) == id) return true;
      foreach (KeyValuePair<string, string> pair in player.m_customData) {
        bool legacyRoot = pair.Key == "mellarel.beyond.anvil-purchase.v1";
        // Only commerce keys whose JSON mentions anvil purchases, plus the older purchase key, are
        // inspected.
        if (!legacyRoot && (!pair.Key.StartsWith("mellarel.beyond.commerce.", StringComparison.Ordinal) || pair.Value.IndexOf("anvil:", StringComparison.Ordinal) < 0)) continue;
        // Values over 16384 characters are not parsed and protect every action.
        if (pair.Value.Length > 16384) return true;
        JObject target = JObject.Parse(pair.Value);
        string operationId = (string)target["id"] ?? "";
        // Non-legacy commerce records must be done and confirmed; otherwise every action stays
        // protected.
        if (!Guid.TryParseExact(operationId, "N", out Guid _) || !legacyRoot && ((string)target["state"] != "done" || (bool?)target["confirmed"] != true)) return true;
        string fencePath = Path.Combine(BeyondDataPaths.Character(owner), "anvil-purchases", operationId + ".m");
        if (!File.Exists(fencePath) || !CompletedRecordRetirementFiles.NoSidecars(fencePath)) return true;
        JObject fence = Evidence(fencePath);
        if (!Guid.TryParseExact((string)fence["action"], "N", out Guid _) || (string)fence["action"] == id) return true;
      }
      // A global commerce intent from an anvil source must have a confirmed receipt, or all
      // actions stay protected.
      string global = Path.Combine(BeyondDataPaths.Character(owner), "commerce-intent.json");
      if (File.Exists(global)) {
        JObject intent = Evidence(global);
        if (((string)intent["source"] ?? "").StartsWith("anvil:", StringComparison.Ordinal)) {
          CommerceOperation operation = JsonUtility.FromJson<CommerceOperation>(intent.ToString(Formatting.None));
          if (operation == null || !CommerceOwner.TryReceipt(player, operation, out string receipt) || receipt.Length > 16384 || (bool?)JObject.Parse(receipt)["confirmed"] != true) return true;
        }
      }
      return false;
    }
    /// <summary>
    /// Resolves a declared instance method with an exact return type, throwing otherwise, so a
    /// changed signature fails when patching starts rather than at call time.
    /// </summary>
    static MethodInfo Instance(Type type, string name, Type result, params Type[] arguments) {
      MethodInfo method = AccessTools.DeclaredMethod(type, name, arguments);
      if (method == null || method.IsStatic || method.ReturnType != result) throw new MissingMethodException("Unsupported private anvil native callback: " + type.FullName + "." + name);
      return method;
    }
    /// <summary>
    /// Joins target, book and bag into one string so a forge attempt can tell whether anything
    /// moved.
    /// </summary>
    static string CraftSnapshot() { return _inventory == null || _state == null || _owner == null ? "" : SaveInventory(_inventory) + "|" + _state.RawBook() + "|" + SaveBag(_owner.GetInventory()); }
    /// <summary>
    /// Stores amount of a stockable material from the player's own inventory as a batch; returns
    /// true only when the action actually ran.
    /// </summary>
    internal static bool Deposit(Container container, Inventory source, ItemDrop.ItemData item, int amount) {
      if (!IsPrivate(container) || NativeBusy(container) || _owner == null || _state == null || !ReferenceEquals(source, _owner.GetInventory())
        || item?.m_dropPrefab == null || !source.ContainsItem(item) || item.m_shared.m_questItem || amount < 1 || amount > item.m_stack
        || !PassiveTree.RunicCraft.Defs.Stockable(item.m_dropPrefab.name)) return false;

      // Without local authority the call may be queued; when it later succeeds, the drag item is
      // cleared if it is still the deposited item.
      if (!ServerCharacterOperations.LocalAuthority(Player.m_localPlayer) && PrivateRunicSession.DeferServerAction(container, false, "deposit", () => {
          if (Deposit(container, source, item, amount) && InventoryGui.instance is InventoryGui ui && ReferenceEquals(DragItem.GetValue(ui), item))
            ClearDrag.Invoke(ui, new object[] { null, null, 1 });
      })) return false;
      // The payload is taken once, before removal, so the batch records the item as it was.
      string payload = SaveItem(item), id = item.m_dropPrefab.name;
      // A trial add on a copy checks the 2095104-byte limit before any item leaves the inventory.
      PrivateBeyondAnvilState preflight = _state.Copy();
      AddBatch(preflight, id, payload, amount);
      if (Encoding.UTF8.GetByteCount(preflight.Write()) > 2095104)
        throw new InvalidOperationException("Private anvil storage is full; withdraw stored materials before adding more.");

      bool moved = false;
      // Inside the action the source is rechecked, since the item may have moved while the action
      // waited.
      Execute(container, "deposit", () => WithStoreBusy(container, () => {
        if (!source.ContainsItem(item) || amount > item.m_stack || !source.RemoveItem(item, amount)) throw new InvalidOperationException("The private material source changed before deposit.");
        AddBatch(_state, id, payload, amount); moved = true;
        // The strike argument depends on whether the material has a glyph.
        PassiveTree.RunicCraft.Anvil.Strike(container, PassiveTree.RunicCraft.Defs.Glyph(id) != null ? 5 : 4);
      }));
      // Stays false when Begin refused the action.
      return moved;
    }
    /// <summary>
    /// Merges into the newest batch with the same id and identical payload; a different payload,
    /// such as a different quality, starts a new batch. The count addition is checked and throws on
    /// overflow.
    /// </summary>
    static void AddBatch(PrivateBeyondAnvilState state, string id, string payload, int amount) {
      PrivateBeyondAnvilState.Batch existing = state.batches.LastOrDefault(batch => batch.id == id && batch.item == payload);
      if (existing != null) existing.count = checked(existing.count + amount);
      else state.batches.Add(new PrivateBeyondAnvilState.Batch { id = id, item = payload, count = amount });
    }
    /// <summary>
    /// Withdraws up to want of the first batch with this id into an empty player slot and returns
    /// the amount moved.
    /// </summary>
    internal static int Withdraw(Container container, string id, Inventory destination, int want) {
      if (!IsPrivate(container) || NativeBusy(container) || _owner == null || _state == null || !ReferenceEquals(destination, _owner.GetInventory()) || want < 1) return 0;
      if (!ServerCharacterOperations.LocalAuthority(Player.m_localPlayer) && PrivateRunicSession.DeferServerAction(container, false, "withdraw", () => Withdraw(container, id, destination, want))) return 0;
      PrivateBeyondAnvilState.Batch batch = _state.batches.FirstOrDefault(value => value.id == id);
      if (batch == null) return 0;
      ItemDrop.ItemData item = RestoreItem(batch.item);
      // Limited by batch count, stack size and want; for example 250 stored, stack size 100 and
      // want 500 gives 100.
      int amount = (int)Math.Min(Math.Min(batch.count, item.m_shared.m_maxStackSize), want);
      if (amount < 1) throw new InvalidDataException("The stored native material has an invalid stack size; original retained.");
      Vector2i? free = null;
      // Scans rows then columns for the first empty slot, since the restored stack is placed whole
      // at one position.
      for (int y = 0; y < destination.GetHeight() && free == null; y++) for (int x = 0; x < destination.GetWidth(); x++) {
        if (destination.GetItemAt(x, y) == null) { free = new Vector2i(x, y); break; }
      }
      if (free == null) { _owner.Message(MessageHud.MessageType.Center, L.Text("Make one empty inventory slot to withdraw this exact stored material.")); return 0; }
      bool moved = false;
      Execute(container, "withdraw", () => WithStoreBusy(container, () => {
        item.m_stack = amount;
        if (!destination.AddItem(item, free.Value)) throw new InvalidOperationException("The private material destination changed before withdrawal.");
        // Empty batches are removed so a zero count is never stored.
        batch.count -= amount; if (batch.count == 0) _state.batches.Remove(batch);
        moved = true;
      }));
      return moved ? amount : 0;
    }
    /// <summary>
    /// Applies the native book update: only allowed during an action, against the exact raw book
    /// the caller read, and only by lowering counts.
    /// </summary>
    internal static bool CommitBook(Container container, Dictionary<string, long> next, string expected) {
      if (!IsPrivate(container) || _state == null || !Busy || expected != _state.RawBook()) return false;
      Dictionary<string, long> current = _state.Book();
      // Any negative amount, new key or increase is refused, so native code can never create
      // materials.
      if (next.Any(pair => pair.Value < 0 || !current.TryGetValue(pair.Key, out long old) && pair.Value > 0 || current.TryGetValue(pair.Key, out old) && pair.Value > old))
        throw new InvalidDataException("A native callback tried to create untracked private materials.");
      foreach (KeyValuePair<string, long> pair in current) {
        // Keys missing from next count as fully used; for example iron 10 in batches of 6 and 4
        // with next iron 3 removes 7: the 6 batch goes and the 4 batch drops to 3.
        long consumed = pair.Value - (next.TryGetValue(pair.Key, out long after) ? after : 0);
        foreach (PrivateBeyondAnvilState.Batch batch in _state.batches.Where(batch => batch.id == pair.Key).ToArray()) {
          long remove = Math.Min(batch.count, consumed);
          if (remove == 0) continue;
          // A cheated flag on any consumed batch is carried onto the displayed target.
          if (RestoreItem(batch.item).m_cheated) { ItemDrop.ItemData display = _inventory.GetItemAt(0, 0); if (display != null) display.m_cheated = true; }
          batch.count -= remove; consumed -= remove; if (batch.count == 0) _state.batches.Remove(batch);
        }
        // Anything left over means the batches did not hold the booked amount.
        if (consumed != 0) throw new InvalidDataException("Private material consumption did not match its exact batches.");
      }
      return true;
    }
    /// <summary>
    /// Patches the anvil window's own prefix methods so its take-all, deposit and drop-outside
    /// handlers run only when this session admits them.
    /// </summary>
    [HarmonyPatch] static class NativeInventoryInputAdmission {
      static IEnumerable<MethodBase> TargetMethods() {
        foreach ((string name, Type[] arguments) in new[] {
          ("TakeAll", new[] { typeof(InventoryGui) }),
          ("Deposit", new[] { typeof(InventoryGui), typeof(InventoryGrid), typeof(ItemDrop.ItemData), typeof(Vector2i), typeof(InventoryGrid.Modifier) }),
          ("DropOutside", new[] { typeof(InventoryGui) })
        }) yield return Pov6Compatibility.StaticMethod(
          typeof(PassiveTree.UI.RunicAnvilWindow).GetNestedType(name, BindingFlags.NonPublic)
            ?? throw new MissingMemberException(typeof(PassiveTree.UI.RunicAnvilWindow).FullName, name),
          "Prefix", typeof(bool), arguments);
      }
      /// <summary>
      /// Non-stations pass through; for stations the rule picks Execute to run the window's prefix,
      /// otherwise the prefix is skipped and __result carries whether the outcome was neutral.
      /// </summary>
      [HarmonyPriority(FirstPrivate)] static bool Prefix(bool __runOriginal, ref bool __result) {
        Container shown = Shown; if (!IsStation(shown)) return true;
        var admission = PrivateRunicSessionRules.NativeCallback(
          __runOriginal, Handles(shown) && NativeActionAdmitted(shown), PrivateRunicSession.Admitted(shown, true), false);
        if (admission == PrivateRunicSessionRules.CallbackAdmission.Execute) return true;
        __result = admission == PrivateRunicSessionRules.CallbackAdmission.Neutral; return false;
      }
    }
    /// <summary>
    /// Replaces interaction with stations: holding does nothing, and a plain use opens the private
    /// session.
    /// </summary>
    [HarmonyPatch] static class Interaction {
      static MethodBase TargetMethod() { return Instance(typeof(Container), "Interact", typeof(bool), typeof(Humanoid), typeof(bool), typeof(bool)); }
      [HarmonyPriority(FirstPrivate)] static bool Prefix(Container __instance, Humanoid character, bool hold, bool __runOriginal, ref bool __result) {
        if (!IsStation(__instance)) return true;
        __result = __runOriginal && !hold && character is Player player && PrivateBeyondAnvil.Open(__instance, player); return false;
      }
    }
    /// <summary>
    /// Stations show private-stash hover text instead of the native text.
    /// </summary>
    [HarmonyPatch] static class Hover {
      static MethodBase TargetMethod() { return Instance(typeof(Container), "GetHoverText", typeof(string)); }
      static void Postfix(Container __instance, ref string __result) { if (IsStation(__instance)) __result = Localization.instance.Localize(L.Text("Private Beyond Anvil\n[<color=yellow><b>$KEY_Use</b></color>] Open your private stash")); }
    }
    [HarmonyPatch] static class HoverName {
      static MethodBase TargetMethod() { return Instance(typeof(Container), "GetHoverName", typeof(string)); }
      static void Postfix(Container __instance, ref string __result) { if (IsStation(__instance)) __result = L.Text(Name); }
    }
    /// <summary>
    /// Stations get the chest projection when routed there, the anvil projection when handled here,
    /// and otherwise the sealed inventory, never their shared inventory.
    /// </summary>
    [HarmonyPatch] static class InventoryProjection {
      static MethodBase TargetMethod() { return Instance(typeof(Container), "GetInventory", typeof(Inventory)); }
      [HarmonyPriority(FirstPrivate)] static bool Prefix(Container __instance, ref Inventory __result) {
        if (!IsStation(__instance)) return true; __result = PrivateRunicSession.Routes(__instance, true) ? PrivateRunicChest.Projected(__instance) : Handles(__instance) ? Projected(__instance) : Sealed; return false;
      }
    }
    /// <summary>
    /// Ownership is reported only for a private projection of this player.
    /// </summary>
    [HarmonyPatch] static class LocalOwnership {
      static MethodBase TargetMethod() { return Instance(typeof(Container), "IsOwner", typeof(bool)); }
      [HarmonyPriority(FirstPrivate)] static bool Prefix(Container __instance, ref bool __result) {
        if (!IsStation(__instance)) return true; __result = IsPrivate(__instance) || PrivateRunicChest.IsPrivate(__instance); return false;
      }
    }
    /// <summary>
    /// Shared saving, in-use marking and the open, stack and take-all request and response RPCs are
    /// skipped for stations, so shared container data is never touched.
    /// </summary>
    [HarmonyPatch] static class NoSharedSave {
      static IEnumerable<MethodBase> TargetMethods() {
        yield return Instance(typeof(Container), "Save", typeof(void)); yield return Instance(typeof(Container), "SetInUse", typeof(void), typeof(bool));
        foreach (string rpc in new[] { "RPC_RequestOpen", "RPC_RequestStack", "RPC_RequestTakeAll" }) yield return Instance(typeof(Container), rpc, typeof(void), typeof(long), typeof(long));
        foreach (string response in new[] { "RPC_OpenResponse", "RPC_StackResponse", "RPC_TakeAllResponse" }) yield return Instance(typeof(Container), response, typeof(void), typeof(long), typeof(bool));
      }
      [HarmonyPriority(FirstPrivate)] static bool Prefix(Container __instance) { return !IsStation(__instance); }
    }
    /// <summary>
    /// Applied only when the guard type exists; then its Ensure reports false for stations.
    /// </summary>
    [HarmonyPatch] static class NoSharedStorageFallback {
      static Type Guard { get { return typeof(PassiveTree.RunicCraft.Anvil).Assembly.GetType("PassiveTree.StorageGuard", false); } }
      static bool Prepare() { return Guard != null; }
      static MethodBase TargetMethod() { return Pov6Compatibility.StaticMethod(Guard, "Ensure", typeof(bool), new[] { typeof(Container) }); }
      [HarmonyPriority(FirstPrivate)] static bool Prefix(Container __0, ref bool __result) {
        if (!IsStation(__0)) return true; __result = false; return false;
      }
    }
    /// <summary>
    /// Shared loading is skipped for stations and reports false.
    /// </summary>
    [HarmonyPatch] static class NoSharedLoad {
      static MethodBase TargetMethod() { return Instance(typeof(Container), "Load", typeof(bool)); }
      [HarmonyPriority(FirstPrivate)] static bool Prefix(Container __instance, ref bool __result) {
        if (!IsStation(__instance)) return true; __result = false; return false;
      }
    }
    /// <summary>
    /// Shared claims on a station's store are dropped.
    /// </summary>
    [HarmonyPatch] static class NoSharedClaim {
      static MethodBase TargetMethod() { return Instance(typeof(PassiveTree.RunicCraft.Anvil.Store), "RPC_Claim", typeof(void), typeof(long)); }
      [HarmonyPriority(FirstPrivate)] static bool Prefix(PassiveTree.RunicCraft.Anvil.Store __instance) { return !IsStation(__instance.GetComponent<Container>()); }
    }
    /// <summary>
    /// The store's raw book and its parsed book come from the private state, or are empty when not
    /// private.
    /// </summary>
    [HarmonyPatch] static class PrivateRaw {
      static MethodBase TargetMethod() { return Instance(typeof(PassiveTree.RunicCraft.Anvil.Store), "get_Raw", typeof(string)); }
      [HarmonyPriority(FirstPrivate)] static bool Prefix(PassiveTree.RunicCraft.Anvil.Store __instance, ref string __result) {
        Container container = __instance.GetComponent<Container>(); if (!IsStation(container)) return true; __result = Book(container); return false;
      }
    }
    [HarmonyPatch] static class PrivateBook {
      static MethodBase TargetMethod() { return Instance(typeof(PassiveTree.RunicCraft.Anvil.Store), "Read", typeof(Dictionary<string, long>)); }
      [HarmonyPriority(FirstPrivate)] static bool Prefix(PassiveTree.RunicCraft.Anvil.Store __instance, ref Dictionary<string, long> __result) {
        Container container = __instance.GetComponent<Container>(); if (!IsStation(container)) return true; __result = ReadBook(container); return false;
      }
    }
    /// <summary>
    /// The book counts as damaged whenever the station is not a private projection, which stops
    /// native use of it.
    /// </summary>
    [HarmonyPatch] static class PrivateBookValidity {
      static MethodBase TargetMethod() { return Instance(typeof(PassiveTree.RunicCraft.Anvil.Store), "get_Damaged", typeof(bool)); }
      [HarmonyPriority(FirstPrivate)] static bool Prefix(PassiveTree.RunicCraft.Anvil.Store __instance, ref bool __result) {
        Container container = __instance.GetComponent<Container>(); if (!IsStation(container)) return true; __result = !IsPrivate(container); return false;
      }
    }
    /// <summary>
    /// Native commits go through CommitBook, which only lowers counts.
    /// </summary>
    [HarmonyPatch] static class PrivateCommit {
      static MethodBase TargetMethod() { return Instance(typeof(PassiveTree.RunicCraft.Anvil.Store), "Commit", typeof(bool), typeof(Dictionary<string, long>), typeof(string)); }
      [HarmonyPriority(FirstPrivate)] static bool Prefix(PassiveTree.RunicCraft.Anvil.Store __instance, Dictionary<string, long> next, string expected, ref bool __result) {
        Container container = __instance.GetComponent<Container>(); if (!IsStation(container)) return true;
        __result = CommitBook(container, next, expected); return false;
      }
    }
    /// <summary>
    /// Replaces the single ZDO.Set(int, byte[]) in the forge commit; an items write on this station
    /// is dropped, and throws when no action is running.
    /// </summary>
    internal static void NativeTargetWrite(ZDO actor, int key, byte[] value) {
      if (key == ZDOVars.s_items && (ReferenceEquals(_actor, actor) || Pov6IslandServices.Matches(actor, "anvil")
        && actor.GetPrefab() == "PT_RunicAnvil".GetStableHashCode()
        && !actor.GetBool("pt.anvil.cache"))) {
        if (!Busy) throw new InvalidOperationException("Private target write has no saved action scope.");
        return;
      }
      // Writes to other keys, or to other objects, pass through unchanged.
      actor.Set(key, value);
    }
    /// <summary>
    /// Returns an empty string when the purchase fits, or a message saying why not; errors become
    /// their message.
    /// </summary>
    internal static string PurchaseUnavailable(Player player, string prefab, int quantity) {
      try {
        if (PrivateRunicSession.PresentationBlocked(false)) return L.Text("Finish the other private workshop operation first.");
        Container container = _container;
        if (player != _owner || container == null || !IsPrivate(container) || Busy || _failed || _state == null || _inventory == null || NativeBusy(container))
          return L.Text("Open your ready private anvil first.");
        if (!PassiveTree.RunicCraft.Defs.Stockable(prefab) || quantity < 1 || quantity > 10000) return L.Text("This item or quantity is not native anvil stock.");
        ItemDrop.ItemData definition = PovAdapter.Item(prefab)?.GetComponent<ItemDrop>()?.m_itemData;
        if (definition?.m_shared == null || definition.m_shared.m_questItem || definition.m_shared.m_maxStackSize < 1) return L.Text("The native material is unavailable.");
        PrivateBeyondAnvilState capacity = _state.Copy();
        capacity.target = SaveInventory(_inventory);
        // Adds a batch whose payload is PurchasePayloadBytes long, the bound AddPurchased
        // enforces, so the size check covers the largest accepted payload.
        capacity.batches.Add(new PrivateBeyondAnvilState.Batch { id = prefab, item = Convert.ToBase64String(new byte[PurchasePayloadBytes]), count = quantity });
        return Encoding.UTF8.GetByteCount(capacity.Write()) <= 2095104 ? "" : L.Text("Private anvil storage is full; withdraw stored materials before buying more.");
      } catch (Exception error) { return error.GetBaseException().Message; }
    }

    /// <summary>
    /// Binds the projection for resuming a purchase without showing the GUI; returns false when the
    /// same projection is already bound, throws when another context is bound.
    /// </summary>
    internal static bool PurchaseProjection(Player player, Container container) {
      if (PrivateRunicChest.Active != null) {
        if (!ReferenceEquals(PrivateRunicChest.Active, container) || !PrivateRunicSession.Paired(container, player))
          throw new InvalidOperationException("Close the private workshop while the saved anvil purchase finishes, then reopen Anvil.");
      }
      if (_container != null) {
        if (!ReferenceEquals(_container, container) || !ReferenceEquals(_owner, player) || !IsPrivate(container) || !Access())
          throw new InvalidOperationException("Close the other private anvil context before resuming this purchase.");
        return false;
      }
      if (Busy || !ReferenceEquals(player, Player.m_localPlayer) || !IsStation(container) || player.IsDead() || player.IsTeleporting() || player.InCutscene()
        || Vector3.Distance(player.transform.position, container.transform.position) >= 8
        || !PrivateArea.CheckAccess(container.transform.position, 0, false, false) || !NativeAccess(container, player.GetPlayerID()) || Blocked(player))
        throw new InvalidOperationException("Return to the ready private anvil before resuming this purchase.");
      ZDO actor = container.GetComponent<ZNetView>().GetZDO();
      string context = Pov6IslandTransactions.LocalContext?.Invoke(actor) ?? "";
      if (context.Length == 0 || !Pov6IslandServices.AnvilRefined(actor)) throw new InvalidOperationException("The current private anvil visit is not ready.");
      string raw = player.m_customData.TryGetValue(Key, out string value) ? value : "";
      PrivateBeyondAnvilState state = player.m_customData.ContainsKey(Key) ? PrivateBeyondAnvilState.Read(raw, player.GetPlayerID()) : PrivateBeyondAnvilState.New(player.GetPlayerID());
      Inventory inventory = new Inventory(Name, container.m_bkg, 1, 1);
      if (state.target.Length > 0) {
        inventory.Load(new ZPackage(Convert.FromBase64String(state.target)));
        // The target must load as at most one item and re-save to exactly the stored string.
        if (inventory.NrOfItems() > 1 || SaveInventory(inventory) != state.target) throw new InvalidDataException("Stored native property could not be read exactly; its original is retained.");
      }
      foreach (PrivateBeyondAnvilState.Batch batch in state.batches) {
        if (RestoreItem(batch.item).m_dropPrefab.name != batch.id) throw new InvalidDataException("Stored private material identity differs.");
      }
      _container = container; _actor = actor; _owner = player; _world = ZNet.instance.GetWorldUID(); _context = context;
      // _opening stays true because no GUI is shown, and IsPrivate otherwise requires the
      // container to be shown.
      _native = raw; _state = state; _inventory = inventory; _failed = false; _opening = true;
      Inventories.Add(inventory, new object());
      return true;
    }

    /// <summary>
    /// Snapshots native data, property with target, bag and account for a purchase before anything
    /// changes.
    /// </summary>
    internal static JObject PurchaseBefore(Player player) {
      if (!ReferenceEquals(_owner, player) || _state == null || _inventory == null || _container == null || !IsPrivate(_container) || Busy || _failed)
        throw new InvalidOperationException("The private anvil context is unavailable.");
      string raw = player.m_customData.TryGetValue(Key, out string value) ? value : "";
      if (raw != _native) throw new InvalidDataException("Private property changed before purchase preparation.");
      PrivateBeyondAnvilState next = _state.Copy(); next.target = SaveInventory(_inventory);
      JObject property = JObject.Parse(next.Write());
      // Without stored data every field must be empty, and the stash is marked uninitialized in
      // the snapshot.
      if (raw.Length == 0) {
        if (player.m_customData.ContainsKey(Key) || next.revision != 0 || next.receipts.Count != 0 || next.batches.Count != 0 || _inventory.NrOfItems() != 0 || next.slots.Length != 0)
          throw new InvalidDataException("Uninitialized private storage has unexpected property; originals retained.");
        property["stash"] = "uninitialized";
      }
      return new JObject { ["native"] = raw, ["property"] = property, ["bag"] = SaveBag(player.GetInventory()),
        ["account"] = player.m_customData.TryGetValue("mellarel.beyond.character.v1", out string account) ? account : "" };
    }

    /// <summary>
    /// Adds a frozen purchased stack to the batches inside the current outer action.
    /// </summary>
    internal static void AddPurchased(ActionFrame frame, string payload, string operation, int quantity) {
      if (!frame.Outer || !ReferenceEquals(frame, _action) || !Busy || _state == null || _container == null || !IsPrivate(_container))
        throw new InvalidOperationException("Direct stock delivery has no exact private action.");
      if (quantity < 1 || quantity > 10000 || Convert.FromBase64String(payload).Length > PurchasePayloadBytes)
        throw new InvalidDataException("The frozen anvil purchase exceeds its material bound.");
      ItemDrop.ItemData item = RestoreItem(payload);
      string id = item.m_dropPrefab.name;
      // The item's origin entry must equal the shop origin built from operation and id, so only
      // the item bought in that operation is delivered.
      if (!PassiveTree.RunicCraft.Defs.Stockable(id) || item.m_shared.m_questItem || item.m_customData == null
        || !item.m_customData.TryGetValue("mellarel.beyond.origin.v1", out string native) || native != ItemOrigin.Create("shop", operation, id))
        throw new InvalidDataException("The frozen native material identity/origin differs; no substitute was delivered.");
      PrivateBeyondAnvilState preflight = _state.Copy();
      // The copy is serialized first, so any error from that happens before _state changes.
      AddBatch(preflight, id, payload, quantity); preflight.Write();
      WithStoreBusy(_container, () => AddBatch(_state, id, payload, quantity));
    }

    /// <summary>
    /// Finishes the proof for a purchase action by checking its start and result and writing the
    /// completion if needed; returns true once the proof is complete.
    /// </summary>
    internal static bool CompletePurchaseProof(Player player, string action) {
      if (!ServerCharacterOperations.LocalAuthority(player) && !ServerCharacterOperations.Ready(player)
        && !ServerCharacterOperations.LocalCheckpointed(player)) return false;
      if (Busy) return false;
      long owner = player.GetPlayerID();
      JObject started = Evidence(Artifact(owner, action, ".s"));
      if (IntentId(started, player.GetPlayerID()) != action) return false;
      JObject result = Evidence(Artifact(player.GetPlayerID(), action, ".r"));
      string raw = player.m_customData.TryGetValue(Key, out string value) ? value : "";
      PrivateBeyondAnvilState state = PrivateBeyondAnvilState.Read(raw, player.GetPlayerID());
      string digest = Digest(result.ToString(Formatting.None));
      if ((int?)result["schema"] != 1 || (string)result["id"] != action || (long?)result["character"] != player.GetPlayerID()
        || (string)result["stash"] != state.stash || (string)result["stash"] != (string)started["stash"]
        || (long?)result["revision"] != checked((long)started["revision"] + 1)
        || (string)result["started"] != Digest(started.ToString(Formatting.None))
        || ((string)result["kind"] != "changed" && (string)result["kind"] != "no-change")) return false;
      JObject completion = new JObject { ["schema"] = 1, ["character"] = owner, ["stash"] = state.stash,
        ["revision"] = result["revision"], ["kind"] = result["kind"], ["started"] = result["started"], ["result"] = digest };
      string completionPath = Artifact(owner, action, ".d");
      RequireFamily(completionPath);
      // Done means the state is at the result revision with a done receipt for this result digest.
      bool done = state.revision == (long?)result["revision"] && state.receipts.TryGetValue(action, out string receipt) && receipt == "done:" + digest;
      if (File.Exists(completionPath)) {
        // An existing completion must match exactly and be backed by done or an older proof.
        if (!JToken.DeepEquals(completion, Evidence(completionPath)) || !done && !state.OlderCompletedProof(owner, state.stash, (long)result["revision"])) return false;
      } else if (!done || !JToken.DeepEquals(started, Evidence(Pending(owner)))) return false;
      else WriteEvidence(completionPath, completion, true);
      // A proof for the bound owner with unchanged data un-pauses the session.
      if (ReferenceEquals(_owner, player) && _native == raw) _failed = false; return true;
    }

    /// <summary>
    /// True when exactly one receipt exists and none is pending.
    /// </summary>
    internal static bool PurchaseNativeComplete(Player player) {
      if (!player.m_customData.TryGetValue(Key, out string raw)) return false;
      PrivateBeyondAnvilState state = PrivateBeyondAnvilState.Read(raw, player.GetPlayerID());
      return state.receipts.Count == 1 && !state.PendingReceipt;
    }
    /// <summary>
    /// Pending recovery withdrawal: the custom data and target captured when the dialog was built,
    /// and a deadline for input readiness.
    /// </summary>
    sealed class Withdrawal { internal Container Container; internal Player Owner; internal string Native = "", Target = ""; internal float Deadline; }
    static Withdrawal _recoveryWithdrawal;
    /// <summary>
    /// Builds the recovery dialog; Fresh rejects a choice once the player, world, profile, station,
    /// distance, stored data or context has changed since the dialog was built.
    /// </summary>
    static void ShowRecovery(Container container, Player player, Exception error) {
      try {
        if (!ReferenceEquals(player, Player.m_localPlayer) || container == null || ZNet.instance == null || !IsStation(container)) return;
        ZNetView view = container.GetComponent<ZNetView>(); ZDO actor = view.GetZDO(); long world = ZNet.instance.GetWorldUID();
        PlayerProfile profile = Game.instance?.GetPlayerProfile(); if (profile == null || profile.GetPlayerID() != player.GetPlayerID()) return;
        string raw = player.m_customData.TryGetValue(Key, out string value) ? value : "";
        string context = Pov6IslandTransactions.LocalContext?.Invoke(actor) ?? "";
        PrivateAnvilTargetLoad.Failure targetFailure = error as PrivateAnvilTargetLoad.Failure;
        string itemName = targetFailure?.ItemName ?? L.Text("Stored equipment");
        bool Fresh() {
          if (!ReferenceEquals(player, Player.m_localPlayer) || container == null || view == null || !view.IsValid() || !ReferenceEquals(view.GetZDO(), actor)
            || ZNet.instance == null || ZNet.instance.GetWorldUID() != world || !ReferenceEquals(Game.instance?.GetPlayerProfile(), profile)
            || profile.GetPlayerID() != player.GetPlayerID() || !IsStation(container) || Vector3.Distance(player.transform.position, container.transform.position) >= 8
            || ((player.m_customData.TryGetValue(Key, out string current) ? current : "") != raw) || (Pov6IslandTransactions.LocalContext?.Invoke(actor) ?? "") != context) return false;
          return true;
        }
        // Returns the first reason a choice cannot run, or an empty string when it can.
        string RecoveryUnavailable() {
          if (!Fresh()) return L.Text("The item or anvil changed. Speak to the anvil again.");
          if (context.Length == 0 || !Pov6IslandServices.AnvilRefined(actor)) return L.Text("Wait for the private anvil and your visit to be ready.");
          if (!PrivateArea.CheckAccess(container.transform.position, 0, false, false) || !NativeAccess(container, player.GetPlayerID())) return L.Text("You do not have access to this anvil.");
          if (MarketplaceLedger.Mutating || TransactionDismissal.LocalBusy || !CharacterSave.Checkpointed || Blocked(player)) return L.Text("Finish or dismiss the unfinished transaction first. Your stored item was kept.");
          if (!ServerCharacterOperations.LocalAuthority(player) && !ServerCharacterOperations.Ready(player)) return L.Text("Wait for your character's saved checkpoint.");
          return "";
        }
        // Retry reopens the anvil; after a target failure it also schedules an exact withdrawal of
        // the target, due within 4 seconds.
        RecoveryDialog.Choice retry = new RecoveryDialog.Choice(targetFailure == null ? L.Text("Try again") : L.Text("Recover item"), RecoveryUnavailable, () => {
          if (RecoveryUnavailable().Length != 0) return;
          if (!Open(container, player)) return;
          if (targetFailure != null) _recoveryWithdrawal = new Withdrawal {
            Container = container, Owner = player, Native = raw, Target = PrivateBeyondAnvilState.Read(raw, player.GetPlayerID()).target, Deadline = Time.unscaledTime + 4
          };
        }, "");
        RecoveryDialog.Choice discard = null;
        // Discard is offered only when a discard plan can be built from the current data; any
        // error leaves the choice out.
        if (targetFailure != null && raw.Length != 0) {
          try {
            PrivateAnvilRecoveryPlan.Discard(raw, player.GetPlayerID());
            discard = new RecoveryDialog.Choice(L.Text("Discard stored item"), RecoveryUnavailable, () => {
              if (RecoveryUnavailable().Length == 0) DiscardStoredTarget(container, player, raw, context);
            }, L.Format("Permanently discard {0} from your private anvil?\n\nOnly this stored equipment will be removed. Its modifiers will be lost. Your inventory, private materials, runes, bank and progress stay. This does not fix missing mods. Exact recovery evidence is kept before the change.", itemName));
          } catch (Exception) { }
        }
        string message = targetFailure != null
          ? L.Format("{0}\n\nRecover item rechecks the original and returns it to your inventory only if it can be restored exactly. Discard is a separate, permanent choice.", targetFailure.Message)
          : L.Text("The private anvil could not open. Your saved equipment and materials were kept. Try again after the anvil and your character are ready, or send the log for help.");
        RecoveryDialog.Show(player, L.Text("Private anvil recovery"), message, Fresh, retry, discard);
      } catch (Exception displayError) {
        Debug.LogWarning("Anvil recovery choices unavailable; original property retained: " + displayError.GetType().Name);
      }
    }
    /// <summary>
    /// Runs the pending withdrawal; on failure it clears it, closes the projection and shows the
    /// dialog again for the same container and player.
    /// </summary>
    internal static void TickRecoveryWithdrawal() {
      Withdrawal pending = _recoveryWithdrawal;
      try { TickRecoveryWithdrawalCore(); }
      catch (Exception error) {
        _recoveryWithdrawal = null;
        Close();
        Notice(error, false);
        if (pending != null) ShowRecovery(pending.Container, pending.Owner, error);
      }
    }

    static void TickRecoveryWithdrawalCore() {
      Withdrawal pending = _recoveryWithdrawal; if (pending == null) return;
      // The withdrawal is dropped if the owner, container, data or private binding changed.
      if (pending.Owner == null || !ReferenceEquals(pending.Owner, Player.m_localPlayer) || !ReferenceEquals(_container, pending.Container)
        || _state == null || _inventory == null || _native != pending.Native || !IsPrivate(pending.Container)) {
        _recoveryWithdrawal = null; return;
      }
      // It waits for input readiness until the deadline, then gives up.
      if (!PrivateRunicSession.InputReady(pending.Container)) {
        if (Time.unscaledTime >= pending.Deadline) _recoveryWithdrawal = null;
        return;
      }
      // It is cleared before acting, so each scheduled withdrawal runs at most once.
      _recoveryWithdrawal = null;
      PrivateAnvilTargetLoad.RequireUnchanged(_inventory, pending.Target);
      ItemDrop.ItemData item = _inventory.GetAllItems().SingleOrDefault();
      if (item == null) return;
      // A full inventory closes the projection and shows the dialog again with that reason.
      if (!pending.Owner.GetInventory().CanAddItem(item)) {
        Close();
        ShowRecovery(pending.Container, pending.Owner, new InvalidOperationException("Make room in your inventory before recovering the stored item."));
        return;
      }
      // The move runs as a recovery-withdraw action and is rechecked inside the action.
      using (PrivateRunicSession.Push(false))
        Execute(pending.Container, "recovery-withdraw", () => {
          if (_inventory == null || _inventory.GetAllItems().SingleOrDefault() != item)
            throw new InvalidOperationException("The stored equipment changed before recovery.");
          PrivateAnvilTargetLoad.RequireUnchanged(_inventory, pending.Target);
          pending.Owner.GetInventory().MoveItemToThis(_inventory, item);
          // If the item is still present afterwards, the move did not complete and the action
          // fails.
          if (_inventory.ContainsItem(item)) throw new InvalidOperationException("The stored equipment could not fit in your inventory.");
        });
    }
    /// <summary>
    /// Permanently removes the stored target as a durable recovery-discard action after rechecking
    /// every condition of the dialog.
    /// </summary>
    static void DiscardStoredTarget(Container container, Player player, string raw, string context) {
      if (!ServerCharacterOperations.LocalAuthority(player) && ServerCharacterOperations.Defer(player, "anvil-target-discard", () => DiscardStoredTarget(container, player, raw, context))) return;
      if (MarketplaceLedger.Mutating || TransactionDismissal.LocalBusy || !CharacterSave.Checkpointed || Blocked(player)
        || !ReferenceEquals(player, Player.m_localPlayer) || Game.instance?.GetPlayerProfile() is null || Game.instance.GetPlayerProfile().GetPlayerID() != player.GetPlayerID()
        || container == null || !IsStation(container) || Vector3.Distance(player.transform.position, container.transform.position) >= 8
        || !NativeAccess(container, player.GetPlayerID()) || !PrivateArea.CheckAccess(container.transform.position, 0, false, false)
        || (player.m_customData.TryGetValue(Key, out string fresh) ? fresh : "") != raw || player.IsDead() || player.IsTeleporting() || player.InCutscene())
        throw new InvalidOperationException("The anvil recovery context changed. No stored item was discarded.");
      ZDO actor = container.GetComponent<ZNetView>().GetZDO();
      if (context.Length == 0 || (Pov6IslandTransactions.LocalContext?.Invoke(actor) ?? "") != context || !Pov6IslandServices.AnvilRefined(actor))
        throw new InvalidOperationException("The anvil visit changed. No stored item was discarded.");
      PrivateBeyondAnvilState original = PrivateBeyondAnvilState.Read(raw, player.GetPlayerID());
      // The plan is computed from raw before closing, so a plan error leaves the session as it
      // was.
      PrivateBeyondAnvilState next = PrivateAnvilRecoveryPlan.Discard(raw, player.GetPlayerID());
      Close();
      _container = container; _actor = actor; _owner = player; _world = ZNet.instance.GetWorldUID();
      // The discarded state is bound directly, while the frame's Property keeps the original, so
      // End sees a change.
      _context = context; _native = raw; _state = next; _inventory = new Inventory(Name, container.m_bkg, 1, 1);
      ActionFrame frame = new ActionFrame {
        Outer = true, Ordinary = false, SaveThread = Thread.CurrentThread.ManagedThreadId, Id = Guid.NewGuid().ToString("N"),
        Property = original.Write(), Bag = SaveBag(player.GetInventory()), Native = raw,
        PriorReceipts = new Dictionary<string, string>(original.receipts, StringComparer.Ordinal)
      };
      // The start record uses the original stash and revision, like Begin.
      frame.Started = new JObject { ["schema"] = 1, ["id"] = frame.Id, ["character"] = player.GetPlayerID(), ["world"] = _world,
        ["stash"] = original.stash, ["revision"] = original.revision, ["kind"] = "recovery-discard", ["context"] = context,
        ["native"] = raw, ["property"] = frame.Property, ["bag"] = frame.Bag };
      // Start evidence is written, then End saves the result, checkpoints and writes completion;
      // the projection is closed afterwards in all cases.
      try { StartEvidence(frame); _action = frame; _depth = 1; End(frame, null); }
      finally { Close(); }
    }

    /// <summary>
    /// After a dismissal was checkpointed, resets the session, the pause and the retirement scan
    /// for the local player.
    /// </summary>
    internal static void DismissalCheckpointed(Player player) {
      if (!ReferenceEquals(player, Player.m_localPlayer)) return;
      Close(); _action = null; _failed = false;
      _completedActions?.Dispose(); _completedActions = null; _completedOwner = 0; _completedScanState = null;
    }
    /// <summary>
    /// Wraps GUI item selection on a handled anvil in an action frame; the finalizer always ends
    /// it.
    /// </summary>
    [HarmonyPatch] static class Selection {
      static MethodBase TargetMethod() { return Instance(typeof(InventoryGui), "OnSelectedItem", typeof(void), typeof(InventoryGrid), typeof(ItemDrop.ItemData), typeof(Vector2i), typeof(InventoryGrid.Modifier)); }
      [HarmonyPriority(FirstPrivate)] static bool Prefix(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item, Vector2i __2, InventoryGrid.Modifier mod, bool __runOriginal, MethodBase __originalMethod, out ActionFrame __state) {
        __state = null;
        // Non-handled containers pass through; a refused selection is cancelled.
        Container container = Shown; if (container == null || !Handles(container)) return true; if (!__runOriginal || !IsPrivate(container) || !SelectionAllowed(__instance, grid, item, mod)) return false;
        if (PrivateRunicSession.HandleSelectionOnly(container, false, __instance, grid, item, mod)) return false;
        // When server operations are required the native call may be queued and replayed later.
        if (ServerCharacterOperations.Required && PrivateRunicSession.DeferNativeServerAction(container, false, __instance, __originalMethod, new object[] { grid, item, __2, mod })) return false;
        __state = Begin(container, "inventory-selection"); return __state != null;
      }
      /// <summary>
      /// End ignores a null frame, and the exception is returned unchanged.
      /// </summary>
      static Exception Finalizer(Exception __exception, ActionFrame __state) { End(__state, __exception); return __exception; }
    }
    [HarmonyPatch] static class InventoryActions {
      /// <summary>
      /// Used only when no server character operations exist; ServerInventoryActions replaces it
      /// otherwise.
      /// </summary>
      static bool Prepare() { return !ServerCharacterOperations.Present; }
      static IEnumerable<MethodBase> TargetMethods() { yield return Instance(typeof(InventoryGui), "OnTakeAll", typeof(void)); yield return Instance(typeof(InventoryGui), "OnStackAll", typeof(void)); yield return Instance(typeof(InventoryGui), "OnRightClickItem", typeof(void), typeof(InventoryGrid), typeof(ItemDrop.ItemData), typeof(Vector2i)); }
      [HarmonyPriority(FirstPrivate)] static bool Prefix(bool __runOriginal, MethodBase __originalMethod, out ActionFrame __state) {
        __state = null; Container container = Shown; if (container == null || !Handles(container)) return true; if (!__runOriginal || !IsPrivate(container)) return false;
        // Take-all and stack-all count as transfers; right-click counts as an inventory action.
        string kind = __originalMethod.Name == "OnTakeAll" || __originalMethod.Name == "OnStackAll" ? "inventory-transfer" : "inventory-action";
        __state = Begin(container, kind);
        return __state != null;
      }
      static Exception Finalizer(Exception __exception, ActionFrame __state) { End(__state, __exception); return __exception; }
    }
    [HarmonyPatch] static class ServerInventoryActions {
      static bool Prepare() { return ServerCharacterOperations.Present; }
      static IEnumerable<MethodBase> TargetMethods() { yield return Instance(typeof(InventoryGui), "OnTakeAll", typeof(void)); yield return Instance(typeof(InventoryGui), "OnStackAll", typeof(void)); yield return Instance(typeof(InventoryGui), "OnRightClickItem", typeof(void), typeof(InventoryGrid), typeof(ItemDrop.ItemData), typeof(Vector2i)); }
      [HarmonyPriority(FirstPrivate)] static bool Prefix(InventoryGui __instance, bool __runOriginal, MethodBase __originalMethod, object[] __args, out ActionFrame __state) {
        __state = null; Container container = Shown; if (container == null || !Handles(container)) return true;
        if (!__runOriginal || !IsPrivate(container)) return false;
        // This variant may queue the native call with its original arguments.
        if (PrivateRunicSession.DeferNativeServerAction(container, false, __instance, __originalMethod, __args)) return false;
        string kind = __originalMethod.Name == "OnTakeAll" || __originalMethod.Name == "OnStackAll" ? "inventory-transfer" : "inventory-action";
        __state = Begin(container, kind); return __state != null;
      }
      static Exception Finalizer(Exception __exception, ActionFrame __state) { End(__state, __exception); return __exception; }
    }
    [HarmonyPatch] static class NoStoredUse {
      static MethodBase TargetMethod() { return Instance(typeof(Humanoid), "UseItem", typeof(void), typeof(Inventory), typeof(ItemDrop.ItemData), typeof(bool)); }
      /// <summary>
      /// Items in any projected inventory cannot be used.
      /// </summary>
      [HarmonyPriority(FirstPrivate)] static bool Prefix(Inventory inventory) { if (!OwnsInventory(inventory)) return true; DenyUse(); return false; }
    }
    [HarmonyPatch] static class NoWorldDrop {
      static MethodBase TargetMethod() { return Instance(typeof(Humanoid), "DropItem", typeof(bool), typeof(Inventory), typeof(ItemDrop.ItemData), typeof(int)); }
      [HarmonyPriority(FirstPrivate)] static bool Prefix(Humanoid __instance, Inventory inventory, ref bool __result) {
        // Drops from projected inventories are refused, and so is any drop by the local player
        // while the projection is private.
        if (!OwnsInventory(inventory) && (!ReferenceEquals(__instance, Player.m_localPlayer) || _container == null || !IsPrivate(_container))) return true;
        DenyUse(); __result = false; return false;
      }
    }
    /// <summary>
    /// After the window refresh, rechecks the session and shows the private view only while open
    /// and the chrome refresh succeeds.
    /// </summary>
    [HarmonyPatch] static class RefreshView {
      static MethodBase TargetMethod() { return Pov6Compatibility.StaticMethod(typeof(PassiveTree.UI.RunicAnvilWindow), "Refresh", typeof(void), typeof(InventoryGui)); }
      static void Postfix() {
        if (PrivateRunicSession.Active(Shown) && !Handles(Shown)) return;
        Tick();
        if (_container != null && IsOpen(_container) && _owner != null) {
          if (PrivateRunicSession.RefreshChrome(_container, false) && _container != null && _owner != null) PrivateBeyondAnvilView.Refresh(_container, _owner.GetPlayerName());
          else PrivateBeyondAnvilView.Hide();
        } else PrivateBeyondAnvilView.Hide();
      }
    }
    [HarmonyPatch] static class RestoreView {
      static MethodBase TargetMethod() { return Pov6Compatibility.StaticMethod(typeof(PassiveTree.UI.RunicAnvilWindow), "Restore", typeof(void)); }
      static void Postfix() { PrivateBeyondAnvilView.Hide(); }
    }
    [HarmonyPatch] static class CloseView {
      static IEnumerable<MethodBase> TargetMethods() {
        yield return Instance(typeof(InventoryGui), "Hide", typeof(void)); yield return Instance(typeof(InventoryGui), "CloseContainer", typeof(void));
      }
      /// <summary>
      /// A GUI hide or close that leaves this container unshown ends the idle projection.
      /// </summary>
      static void Postfix() { if (!Busy && _container != null && !ReferenceEquals(Shown, _container)) Close(); }
    }
    [HarmonyPatch] static class MaximumStage {
      static MethodBase TargetMethod() {
        return Pov6Compatibility.StaticMethod(typeof(PassiveTree.RunicCraft.Anvil), "Upgrade", typeof(bool), typeof(Container), typeof(string).MakeByRefType());
      }
      [HarmonyPriority(FirstPrivate)] static bool Prefix(Container c, ref string why, ref bool __result) {
        // Stations cannot be upgraded.
        if (!IsStation(c)) return true; why = "The private anvil is fully upgraded."; __result = false; return false;
      }
    }
    [HarmonyPatch] static class NoPrivateRecoveryCache {
      static MethodBase TargetMethod() { return Pov6Compatibility.StaticMethod(typeof(PassiveTree.RunicCraft.Anvil), "Recover", typeof(bool), typeof(Container)); }
      [HarmonyPriority(FirstPrivate)] static bool Prefix(Container c, ref bool __result) {
        // Recovery from the shared cache always reports false for stations.
        if (!IsStation(c)) return true; __result = false; return false;
      }
    }
    [HarmonyPatch] static class NoPrivateSpill {
      static MethodBase TargetMethod() { return Pov6Compatibility.StaticMethod(typeof(PassiveTree.RunicCraft.Anvil), "Spill", typeof(int), typeof(Container), typeof(int)); }
      [HarmonyPriority(FirstPrivate)] static bool Prefix(Container c, ref int __result) {
        // Spill returns 1 for stations without running the native code.
        if (!IsStation(c)) return true; __result = 1; return false;
      }
    }
    [HarmonyPatch] static class PrivateAction {
      static MethodBase TargetMethod() { return Pov6Compatibility.StaticMethod(typeof(PassiveTree.RunicCraft.Anvil), "Do", typeof(void), typeof(Container), typeof(Action)); }
      [HarmonyPriority(FirstPrivate)] static bool Prefix(Container c, Action act, bool __runOriginal) {
        if (!IsStation(c)) return true;
        // The native action runs inside Execute only when the station is private and its store
        // idle; the native method never runs for stations.
        if (__runOriginal && act != null && IsPrivate(c) && !NativeBusy(c)) Execute(c, PrivateRunicSession.NativeAnvilActionKind, act); return false;
      }
    }
    [HarmonyPatch] static class NoPrivateWaiting {
      static MethodBase TargetMethod() { return Pov6Compatibility.StaticMethod(typeof(PassiveTree.RunicCraft.Anvil), "Waiting", typeof(bool), typeof(Container)); }
      [HarmonyPriority(FirstPrivate)] static bool Prefix(Container c, ref bool __result) {
        // Stations never wait.
        if (!IsStation(c)) return true; __result = false; return false;
      }
    }
    [HarmonyPatch] static class PrivateStage {
      static MethodBase TargetMethod() { return Pov6Compatibility.StaticMethod(typeof(PassiveTree.RunicCraft.Anvil), "StageOf", typeof(int), typeof(Container)); }
      [HarmonyPriority(FirstPrivate)] static bool Prefix(Container c, ref int __result) {
        // Stations always report the last stage.
        if (!IsStation(c)) return true; __result = PassiveTree.RunicCraft.Anvil.Stages.Length - 1; return false;
      }
    }
    [HarmonyPatch] static class PrivateSlots {
      static MethodBase TargetMethod() { return Pov6Compatibility.StaticMethod(typeof(PassiveTree.RunicCraft.Anvil), "Slots", typeof(string[]), typeof(Container)); }
      [HarmonyPriority(FirstPrivate)] static bool Prefix(Container c, ref string[] __result) {
        if (!IsStation(c)) return true; __result = Slots(c); return false;
      }
    }
    [HarmonyPatch] static class PrivateSlotSelection {
      static MethodBase TargetMethod() { return Pov6Compatibility.StaticMethod(typeof(PassiveTree.RunicCraft.Anvil), "SetSlots", typeof(void), typeof(Container), typeof(string[]), typeof(int)); }
      [HarmonyPriority(FirstPrivate)] static bool Prefix(Container c, string[] shared, int open) {
        if (!IsStation(c)) return true; SelectSlots(c, shared, open); return false;
      }
    }
    [HarmonyPatch] static class PrivateForge {
      static MethodBase TargetMethod() {
        // The compatibility gate is checked before patching the forge.
        Pov6Compatibility.Require(Name);
        return Pov6Compatibility.StaticMethod(typeof(PassiveTree.RunicCraft.Craft), "Commit", typeof(PassiveTree.RunicCraft.Craft.Outcome), typeof(Container), typeof(IList<string>));
      }
      /// <summary>
      /// Defers on the server, requires room for the largest target, then opens a forge frame and
      /// records a snapshot to compare after the commit.
      /// </summary>
      [HarmonyPriority(FirstPrivate)] static bool Prefix(Container c, IList<string> mods, bool __runOriginal, MethodBase __originalMethod, ref PassiveTree.RunicCraft.Craft.Outcome __result, out ActionFrame __state) {
        __state = null;
        if (!IsStation(c)) return true;
        // A queued server forge returns a wait message instead of running.
        if (ServerCharacterOperations.Required && __runOriginal && IsPrivate(c)
          && PrivateRunicSession.DeferNativeServerAction(c, false, null, __originalMethod, new object[] { c, mods })) {
          __result = new PassiveTree.RunicCraft.Craft.Outcome { Why = "Saving your server character. Please wait." };
          return false;
        }
        if (!__runOriginal || !IsPrivate(c) || !GrowthFits(crafting: true) || (__state = Begin(c, "forge")) == null) {
          __result = new PassiveTree.RunicCraft.Craft.Outcome { Why = "The private anvil cannot start another saved action." }; return false;
        }
        __state.CraftSnapshot = CraftSnapshot(); return true;
      }
      static Exception Finalizer(Exception __exception, PassiveTree.RunicCraft.Craft.Outcome __result, ActionFrame __state) {
        // An outcome that is not done but changed the snapshot marks the action as a native
        // failure, so End records it failed.
        try { if (__state != null && (__result == null || !__result.Done) && _action != null && __state.CraftSnapshot != CraftSnapshot()) _action.NativeFailure = true; }
        catch (Exception statePressure) { if (__exception == null) __exception = statePressure; }
        finally { End(__state, __exception); }
        return __exception;
      }
      /// <summary>
      /// Swaps the instance call ZDO.Set(int, byte[]) for the static NativeTargetWrite(ZDO, int,
      /// byte[]), which takes the same stack values; any match count other than one stops the
      /// patch.
      /// </summary>
      static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) {
        MethodInfo nativeSet = Instance(typeof(ZDO), "Set", typeof(void), typeof(int), typeof(byte[]));
        MethodInfo set = AccessTools.DeclaredMethod(typeof(PrivateBeyondAnvil), "NativeTargetWrite");
        var source = instructions.ToList(); int patched = 0;
        foreach (var instruction in source) if (instruction.Calls(nativeSet)) { instruction.opcode = OpCodes.Call; instruction.operand = set; patched++; }
        if (patched != 1) throw new InvalidOperationException("Private anvil target write no longer matches the inspected single native call.");
        return source;
      }
    }
    [HarmonyPatch] static class PrivateDeposit {
      static MethodBase TargetMethod() { return Pov6Compatibility.StaticMethod(typeof(PassiveTree.RunicCraft.Anvil), "Deposit", typeof(bool), typeof(Container), typeof(Inventory), typeof(ItemDrop.ItemData), typeof(int)); }
      /// <summary>
      /// Stations use the private deposit; errors are reported and give false.
      /// </summary>
      [HarmonyPriority(FirstPrivate)] static bool Prefix(Container c, Inventory from, ItemDrop.ItemData item, int amount, bool __runOriginal, ref bool __result) {
        if (!IsStation(c)) return true; if (!__runOriginal) { __result = false; return false; }
        try { __result = Deposit(c, from, item, amount); } catch (Exception error) { Notice(error); __result = false; }
        return false;
      }
    }
    [HarmonyPatch] static class PrivateWithdraw {
      static MethodBase TargetMethod() { return Pov6Compatibility.StaticMethod(typeof(PassiveTree.RunicCraft.Anvil), "Withdraw", typeof(int), typeof(Container), typeof(string), typeof(Inventory), typeof(int)); }
      /// <summary>
      /// Stations use the private withdrawal; errors are reported and give 0.
      /// </summary>
      [HarmonyPriority(FirstPrivate)] static bool Prefix(Container c, string id, Inventory to, int want, bool __runOriginal, ref int __result) {
        if (!IsStation(c)) return true; if (!__runOriginal) { __result = 0; return false; }
        try { __result = Withdraw(c, id, to, want); } catch (Exception error) { Notice(error); __result = 0; }
        return false;
      }
    }
  }
}
