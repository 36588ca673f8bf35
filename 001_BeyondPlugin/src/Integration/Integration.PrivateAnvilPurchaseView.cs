/*
 * Adds a material-purchase layer to a runic anvil window reached through reflection: a Stock / Buy
 * Materials toolbar inside the stock area, a confirmation panel on the root canvas, and small gold
 * badges over stock cells whose private stock is empty. Refresh is the driving entry point: it
 * resolves the reflected members, checks that the shown and current container, window, world,
 * player and ZDO still match, rebuilds the UI when any of them changed, then lays out and
 * re-renders. Quoting, badge checks, buying and context tests go through the injected Quote,
 * BadgeQuote, Purchase and IsContext delegates. Every UI callback captures a generation number
 * checked by SameContext, and _quoteRevision rises on each change of mode, selection or quantity,
 * so late results for an older quote are ignored. Harmony prefixes swallow native cell clicks,
 * drops, anvil actions, forge/upgrade and inventory actions while buying or while the panel is
 * open, and turn left clicks on stock cells into selections.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Jotunn.Managers;
using Beyond;
using PassiveTree.UI;
using PassiveTree.RunicCraft;

namespace Beyond.Plugin.Integration
{
    // Keeps purchase entirely in the private anvil presentation. A separate
    // panel quotes materials while buying; normal Stock mode leaves every
    // native control owned by POV6.
    internal static class PrivateAnvilPurchaseView
    {
        /// <summary>
        /// One badge per stock cell that passed CreateBadges' filter; the list only holds
        /// references, and the badge objects live under _root, so Hide destroys them with it.
        /// </summary>
        private static readonly List<MaterialBadge> Badges = new List<MaterialBadge>();
        /// <summary>
        /// Round-robin cursor into Badges used by RefreshBadges.
        /// </summary>
        private static int _badgeNext;
        /// <summary>
        /// Unscaled time before which RefreshBadges does not start another pass.
        /// </summary>
        private static float _badgePassAt;
        /// <summary>
        /// Supplies the quote for a container and item id; used when opening a badge and by
        /// CurrentQuote for the panel. BadgeQuote below is used only for badge visibility.
        /// </summary>
        internal static Func<Container, string, AnvilMaterialQuote> Quote;
        internal static Func<Container, string, AnvilMaterialQuote> BadgeQuote;
        /// <summary>
        /// Carries out a purchase of a number of packets and returns a message shown as feedback; a
        /// null delegate yields "Purchasing is not ready.".
        /// </summary>
        internal static Func<Container, string, int, string> Purchase;
        /// <summary>
        /// Extra gate tested by Refresh and SameContext; a null delegate counts as not in context.
        /// </summary>
        internal static Func<Container, bool> IsContext;
        private static readonly Color Gold = new Color(.94f, .8f, .49f);
        private static readonly Color Ink = new Color(.93f, .9f, .98f);
        /// <summary>
        /// Number of packets selected in the panel; reset to 1 by SetMode, Select and Hide.
        /// </summary>
        private static int _sets = 1;
        /// <summary>
        /// Preset buttons paired by index with Quantities, so Presets[1] sets 10 packets.
        /// </summary>
        private static readonly Button[] Presets = new Button[3];
        private static readonly int[] Quantities = { 1, 10, 100 };
        /// <summary>
        /// Private members of the native window, its cells and InventoryGui, filled by Validate;
        /// Field rejects any whose static-ness or type differs.
        /// </summary>
        private static FieldInfo _windowField;
        private static FieldInfo _shownField;
        private static FieldInfo _currentField;
        private static FieldInfo _dragField;
        private static FieldInfo _stockField, _slotsField, _targetField;
        private static FieldInfo _idField, _targetFlagField, _slotIndexField;
        private static FieldInfo _forgeField, _upgradeField;
        /// <summary>
        /// Identity of the UI currently built: container, its ZDO, world UID and player ID,
        /// captured in Refresh just before Create.
        /// </summary>
        private static Container _container;
        private static ZDO _actor;
        private static long _world, _character;
        /// <summary>
        /// Incremented by every Hide; closures built by Create carry the value they were made with,
        /// and SameContext rejects them once it changes.
        /// </summary>
        private static int _generation;
        /// <summary>
        /// Token for the quote on screen; PurchaseContext hands it out and PurchaseResult /
        /// PurchaseContextChanged act only while it still matches.
        /// </summary>
        private static int _quoteRevision;
        private static RectTransform _window, _root, _toolbar, _panel;
        private static Text _hint, _name, _stock, _packet, _total, _payment, _status;
        private static Text _confirmationTitle;
        private static Image _icon;
        private static Button _stockButton, _buyModeButton, _purchaseButton, _closeButton, _backButton;
        /// <summary>
        /// An empty _item means no material is selected; ModalOpen and RenderHint both key off its
        /// length.
        /// </summary>
        private static string _item = "", _feedback = "";
        private static RunicAnvilWindow.Cell _selected;
        /// <summary>
        /// _nextQuote throttles RenderQuote to one call per 0.15 s from Refresh; _feedbackUntil
        /// keeps a message on screen for 8 s.
        /// </summary>
        private static float _nextQuote, _feedbackUntil;
        private static bool _buyMode, _warned;
        /// <summary>
        /// Values the player last saw, recorded at the end of RenderQuote; Buy refuses to proceed
        /// when a fresh calculation differs from them.
        /// </summary>
        private static int _displayedPrice, _displayedPacket;
        /// <summary>
        /// -1 in these means the bank/carried split could not be shown.
        /// </summary>
        private static long _displayedBank, _displayedCarried;
        /// <summary>
        /// Shared buffer for GetWorldCorners in InWindow, reused on every call.
        /// </summary>
        private static readonly Vector3[] Corners = new Vector3[4];
        /// <summary>
        /// Priority used by the purchase-blocking prefixes; CurrentAnvilCellOnly uses 1400, and
        /// Harmony runs higher priorities first, so that prefix decides before these.
        /// </summary>
        private const int PurchaseInputPriority = 1300;

        /// <summary>
        /// Ties a badge button to its cell and to the item id read when the badge was made, so
        /// ValidBadge can detect that the cell now holds something else.
        /// </summary>
        private sealed class MaterialBadge
        {
            internal RunicAnvilWindow.Cell Cell;
            internal Button Button;
            internal string Item = "";
        }

        /// <summary>
        /// Builds a hidden 22x22 badge for each stock cell inside the window that is not the target
        /// cell, has Slot below 0 and carries a non-empty id. Each click handler captures
        /// generation, so a badge from a rebuilt UI does nothing.
        /// </summary>
        private static void CreateBadges(int generation)
        {
            // Without a stock list there are no badges and RefreshBadges returns early on the
            // empty list.
            if (!(_stockField.GetValue(null) is List<RunicAnvilWindow.Cell> all)) return;
            foreach (RunicAnvilWindow.Cell cell in all)
            {
                if (cell == null || !cell.transform.IsChildOf(_window) ||
                    (bool)_targetFlagField.GetValue(cell) || (int)_slotIndexField.GetValue(cell) >= 0) continue;
                string item = _idField.GetValue(cell) as string;
                if (string.IsNullOrEmpty(item)) continue;
                MaterialBadge badge = new MaterialBadge { Cell = cell, Item = item };
                RectTransform root = Node("gold purchase badge", _root);
                Place(root, 0f, 0f, 22f, 22f);
                PrivateAnvilPurchaseBadgeGraphic graphic = root.gameObject.AddComponent<PrivateAnvilPurchaseBadgeGraphic>();
                badge.Button = root.gameObject.AddComponent<Button>();
                badge.Button.targetGraphic = graphic;
                ColorBlock colors = badge.Button.colors;
                colors.normalColor = Color.white;
                colors.highlightedColor = new Color(1f, 1f, .82f);
                colors.pressedColor = new Color(.78f, .67f, .46f);
                badge.Button.colors = colors;
                badge.Button.onClick.AddListener(() => OpenBadge(badge, generation));
                badge.Button.name = "Beyond buy empty material " + item;
                // Badges start hidden; only RefreshBadges reveals them after a quote confirms an
                // empty stock.
                badge.Button.gameObject.SetActive(false);
                Badges.Add(badge);
            }
        }

        /// <summary>
        /// Opens the panel for a badge in Stock mode, but only after a fresh Quote still shows zero
        /// stored with a positive packet; otherwise the badge is hidden and nothing opens.
        /// </summary>
        private static void OpenBadge(MaterialBadge badge, int generation)
        {
            if (!SameContext(generation) || Dragging() || ModalOpen || Pending ||
                PrivateRunicSession.PresentationBlocked(false) || !ValidBadge(badge)) return;
            if (!EmptyQuoted(Quote?.Invoke(_container, badge.Item), badge.Item))
            {
                badge.Button.gameObject.SetActive(false);
                return;
            }
            // fromBadge lets Select proceed even though buy mode is off.
            Select(badge.Cell, true);
        }

        /// <summary>
        /// Repeats CreateBadges' cell filter against current state, and also requires the cell to
        /// still be in the stock list with the same id.
        /// </summary>
        private static bool ValidBadge(MaterialBadge badge)
        {
            return badge.Cell != null && badge.Cell.transform.IsChildOf(_window) &&
                (_stockField.GetValue(null) is List<RunicAnvilWindow.Cell> all) && all.Contains(badge.Cell) &&
                (_idField.GetValue(badge.Cell) as string) == badge.Item && !(bool)_targetFlagField.GetValue(badge.Cell) &&
                (int)_slotIndexField.GetValue(badge.Cell) < 0;
        }

        /// <summary>
        /// True only for a quote about this item with Stored exactly 0 and positive packet quantity
        /// and price; a quote with Stored 3 hides the badge.
        /// </summary>
        private static bool EmptyQuoted(AnvilMaterialQuote quote, string item)
        {
            return quote != null && quote.Item == item && quote.Stored == 0 &&
                quote.PacketQuantity > 0 && quote.PacketPrice > 0;
        }

        /// <summary>
        /// Toggles interactivity, raycast target and active state together so a hidden badge cannot
        /// catch clicks.
        /// </summary>
        private static void BadgeVisible(MaterialBadge badge, bool visible)
        {
            badge.Button.interactable = visible;
            badge.Button.targetGraphic.raycastTarget = visible;
            badge.Button.gameObject.SetActive(visible);
        }

        /// <summary>
        /// Re-checks at most two badges per call and pauses 0.5 s after each full pass. With 5
        /// badges, calls check 0–1, then 2–3, then 4, which wraps the cursor to 0 and starts the
        /// pause.
        /// </summary>
        private static void RefreshBadges()
        {
            if (_container == null || Badges.Count == 0) return;
            if (Dragging() || Pending || PrivateRunicSession.PresentationBlocked(false))
            {
                // Empty-to-item and item-to-Stock travel cannot be cancelled in
                // POV6, so the stock keeps owning the cells while those actions
                // are still visible to the server.
                foreach (MaterialBadge badge in Badges) BadgeVisible(badge, false);
                _badgeNext = 0;
                _badgePassAt = 0f;
                return;
            }
            // With the panel open, badges keep their current state and the cursor does not move.
            if (ModalOpen || Time.unscaledTime < _badgePassAt) return;
            for (int i = 0; i < 2; i++)
            {
                MaterialBadge badge = Badges[_badgeNext++];
                bool visible = ValidBadge(badge) && EmptyQuoted(BadgeQuote?.Invoke(_container, badge.Item), badge.Item);
                BadgeVisible(badge, visible);
                if (_badgeNext >= Badges.Count) { _badgeNext = 0; _badgePassAt = Time.unscaledTime + .5f; break; }
            }
        }

        /// <summary>
        /// Places each badge at the top-right corner of its cell in window space, measured from the
        /// window's top-left as Place expects. Size is the smaller of the cell's short side and
        /// half of it clamped to 16–22: a 40x40 cell gives 20, a 12x12 cell gives 12.
        /// </summary>
        private static void LayoutBadges()
        {
            if (_window == null) return;
            Rect windowRect = _window.rect;
            foreach (MaterialBadge badge in Badges)
            {
                if (badge.Cell == null) continue;
                Rect cell = InWindow(badge.Cell.GetComponent<RectTransform>());
                float size = Mathf.Min(Mathf.Min(cell.width, cell.height),
                    Mathf.Clamp(Mathf.Min(cell.width, cell.height) * .5f, 16f, 22f));
                // Both coordinates are clamped so the badge stays inside the window rect.
                float x = Mathf.Clamp(cell.xMax - size - windowRect.xMin, 0f, windowRect.width - size);
                float y = Mathf.Clamp(windowRect.yMax - cell.yMax, 0f, windowRect.height - size);
                Place(badge.Button.GetComponent<RectTransform>(), x, y, size, size);
            }
        }

        /// <summary>
        /// Only forgets the references; the badge objects are destroyed along with _root in Hide.
        /// </summary>
        private static void ClearBadges()
        {
            Badges.Clear();
            _badgeNext = 0;
            _badgePassAt = 0f;
        }

        /// <summary>
        /// True in Buy mode and also while a panel opened from a badge is showing in Stock mode.
        /// </summary>
        internal static bool IsBuying { get { return _buyMode || ModalOpen; } }
        internal static bool IsModalOpen { get { return ModalOpen; } }

        /// <summary>
        /// Resolves every private member this class reads and confirms the native Click, Refresh
        /// and Restore methods exist; a mismatch throws, which Refresh turns into Hide plus one
        /// warning. Returns immediately once _windowField is set.
        /// </summary>
        internal static void Validate()
        {
            if (_windowField != null) return;
            Pov6Compatibility.Require("Private anvil material purchasing UI");
            Type windowType = typeof(RunicAnvilWindow), cellType = typeof(RunicAnvilWindow.Cell);
            _windowField = Field(windowType, "window", typeof(RectTransform), true);
            _shownField = Field(windowType, "shown", typeof(Container), true);
            _currentField = Field(typeof(InventoryGui), "m_currentContainer", typeof(Container), false);
            _dragField = Field(typeof(InventoryGui), "m_dragItem", typeof(ItemDrop.ItemData), false);
            _stockField = Field(windowType, "stockCells", typeof(List<RunicAnvilWindow.Cell>), true);
            _slotsField = Field(windowType, "slotCells", typeof(List<RunicAnvilWindow.Cell>), true);
            _targetField = Field(windowType, "targetCell", cellType, true);
            _idField = Field(cellType, "Id", typeof(string), false);
            _targetFlagField = Field(cellType, "Target", typeof(bool), false);
            _slotIndexField = Field(cellType, "Slot", typeof(int), false);
            _forgeField = Field(windowType, "forge", typeof(Button), true);
            _upgradeField = Field(windowType, "upgrade", typeof(Button), true);
            Pov6Compatibility.StaticMethod(windowType, "Click", typeof(void), cellType, typeof(PointerEventData.InputButton));
            Pov6Compatibility.StaticMethod(windowType, "Refresh", typeof(void), typeof(InventoryGui));
            Pov6Compatibility.StaticMethod(windowType, "Restore", typeof(void));
        }

        /// <summary>
        /// DeclaredField looks only at members declared on the given type; the static flag and
        /// exact field type must match or MissingFieldException is thrown.
        /// </summary>
        private static FieldInfo Field(Type type, string name, Type expected, bool isStatic)
        {
            FieldInfo field = AccessTools.DeclaredField(type, name);
            if (field == null || field.IsStatic != isStatic || field.FieldType != expected)
                throw new MissingFieldException("Unsupported private purchase UI field: " + type.Name + "." + name);
            return field;
        }

        /// <summary>
        /// Tears the UI down unless the inventory is visible and the anvil window is active,
        /// parented to the crafting panel and showing this same container. Rebuilds when the
        /// identity changed, then keeps the root on top, lays out, re-renders the quote, hint and
        /// badges.
        /// </summary>
        internal static void Refresh(Container container)
        {
            try
            {
                Validate();
                InventoryGui gui = InventoryGui.instance;
                RectTransform window = _windowField.GetValue(null) as RectTransform;
                Player player = Player.m_localPlayer;
                if (container == null || gui == null || player == null || ZNet.instance == null || !InventoryGui.IsVisible() ||
                    IsContext?.Invoke(container) != true ||
                    _shownField.GetValue(null) != container || _currentField.GetValue(gui) != container ||
                    window == null || !window.gameObject.activeInHierarchy || window.parent != gui.m_crafting)
                {
                    Hide();
                    return;
                }

                // Without a target cell inside the window there is nothing to anchor to, so the UI
                // is hidden.
                if (!(_targetField.GetValue(null) is RunicAnvilWindow.Cell target) || !target.transform.IsChildOf(window))
                {
                    Hide();
                    return;
                }

                ZDO actor = container.GetComponent<ZNetView>()?.GetZDO();
                if (actor == null) { Hide(); return; }
                // A change of container, window, world, player or ZDO first calls Hide, which
                // bumps _generation, so Create builds new closures with the new value.
                if (_container != container || _window != window || _world != ZNet.instance.GetWorldUID() ||
                    _character != player.GetPlayerID() || _actor != actor)
                {
                    Hide();
                    _container = container;
                    _window = window;
                    _actor = actor;
                    _world = ZNet.instance.GetWorldUID();
                    _character = player.GetPlayerID();
                    Create(window, _generation);
                }
                // Create may have thrown before finishing; in that case the catch below has
                // already hidden everything.
                if (_root == null || _toolbar == null || _panel == null) return;
                _root.gameObject.SetActive(true);
                // Last sibling draws the purchase root above the native window's own children.
                _root.SetAsLastSibling();
                Layout();

                if (_item.Length > 0 && Time.unscaledTime >= _nextQuote) RenderQuote();
                _panel.gameObject.SetActive(_item.Length > 0);
                RenderHint();
                RefreshBadges();
                if (_buyModeButton != null)
                    _buyModeButton.interactable = !_buyMode && !PrivateRunicSession.PresentationBlocked(false);
            }
            catch (Exception error)
            {
                Hide();
                if (!_warned)
                {
                    _warned = true;
                    Debug.LogWarning("Private anvil purchase panel unavailable; native Stock controls retained: " + error.GetBaseException().Message);
                }
            }
        }

        /// <summary>
        /// Full identity check used by every callback: generation, container, ZDO, window, player,
        /// world, shown and current container, inventory visibility and IsContext. Any exception
        /// from reflection counts as a mismatch.
        /// </summary>
        private static bool SameContext(int generation)
        {
            try
            {
                return generation == _generation && _container != null && _actor != null && _window != null &&
                    _window.gameObject.activeInHierarchy && Player.m_localPlayer != null &&
                    Player.m_localPlayer.GetPlayerID() == _character && ZNet.instance != null &&
                    ZNet.instance.GetWorldUID() == _world && _container.GetComponent<ZNetView>()?.GetZDO() == _actor &&
                    _shownField.GetValue(null) == _container && _currentField.GetValue(InventoryGui.instance) == _container &&
                    InventoryGui.IsVisible() && (IsContext?.Invoke(_container) ?? false);
            }
            catch { return false; }
        }

        /// <summary>
        /// A non-null drag item in InventoryGui means the player is carrying an item with the
        /// cursor.
        /// </summary>
        private static bool Dragging()
        {
            return InventoryGui.instance != null && _dragField.GetValue(InventoryGui.instance) != null;
        }

        /// <summary>
        /// The panel counts as open only with a selected item and an active panel object; Hide
        /// clears both.
        /// </summary>
        private static bool ModalOpen { get { return _item.Length > 0 && _panel != null && _panel.gameObject.activeSelf; } }
        /// <summary>
        /// Delegates to PrivateAnvilPurchaseContext.KeepView; a null delegate means nothing is
        /// pending.
        /// </summary>
        private static bool Pending { get { return _container != null && (PrivateAnvilPurchaseContext.KeepView?.Invoke(_container) ?? false); } }

        /// <summary>
        /// Recent feedback replaces the mode text only while no material is selected; with a
        /// selection it goes to _status instead.
        /// </summary>
        private static void RenderHint()
        {
            if (_hint == null) return;
            _hint.text = _item.Length == 0 && Time.unscaledTime < _feedbackUntil && _feedback.Length > 0
                ? Clean(L.Resolve(_feedback), 240)
                : _buyMode ? L.Text("Choose a material.\nStock returns to crafting.")
                : L.Text("Native Stock mode.\nEmpty material? Use +.");
        }

        /// <summary>
        /// Switches between Stock and Buy mode, clearing selection, quantity and feedback and
        /// closing the panel. force bypasses the Pending check so purchase callbacks can close the
        /// panel while the server action is still outstanding.
        /// </summary>
        private static void SetMode(bool buying, int generation, bool force = false)
        {
            if (!SameContext(generation) || (!force && Pending) || (buying && PrivateRunicSession.PresentationBlocked(false))) return;
            if (buying && Dragging()) { Feedback(L.Text("Finish dragging the item before buying materials.")); return; }
            // Bumping the revision here makes any in-flight purchase token for the old quote
            // stale.
            _quoteRevision++;
            _buyMode = buying;
            _item = "";
            _selected = null;
            _sets = 1;
            _feedback = "";
            _nextQuote = 0f;
            RenderHint();
            _stockButton.interactable = buying;
            _buyModeButton.interactable = !buying;
            _panel.gameObject.SetActive(false);
        }

        /// <summary>
        /// Opens the panel for a cell's item; allowed in Buy mode or from a badge, and never while
        /// another panel is open, an item is being dragged or an action is pending.
        /// </summary>
        private static void Select(RunicAnvilWindow.Cell cell, bool fromBadge = false)
        {
            if (!SameContext(_generation) || (!_buyMode && !fromBadge) || Dragging() || ModalOpen || Pending ||
                PrivateRunicSession.PresentationBlocked(false))
                return;
            string item = _idField.GetValue(cell) as string ?? "";
            // Empty ids and ids longer than 256 characters are ignored.
            if (item.Length == 0 || item.Length > 256) return;
            _quoteRevision++;
            _selected = cell;
            _item = item;
            _sets = 1;
            _feedback = "";
            _nextQuote = 0f;
            _panel.gameObject.SetActive(true);
            RenderQuote();
            Layout();
        }

        /// <summary>
        /// Closing the panel returns to Stock mode rather than staying in Buy mode; it is ignored
        /// while an action is pending.
        /// </summary>
        private static void CloseQuote(int generation)
        {
            if (SameContext(generation) && !Pending) SetMode(false, generation);
        }

        /// <summary>
        /// Returns the current revision as a purchase token only when the request matches the open
        /// panel's container, item and packet count; 0 otherwise.
        /// </summary>
        internal static int PurchaseContext(Container container, string item, int sets)
        {
            return SameContext(_generation) && ModalOpen && _container == container && _item == item && _sets == sets
                ? _quoteRevision : 0;
        }

        /// <summary>
        /// When the server side reports a change for the current token, the panel is forced shut
        /// back to Stock mode.
        /// </summary>
        internal static void PurchaseContextChanged(int context)
        {
            if (AnvilPurchaseFeedback.SameQuote(context, _quoteRevision) && SameContext(_generation)) SetMode(false, _generation, true);
        }

        /// <summary>
        /// Results for a stale token, another context or a closed panel are dropped. On success
        /// SetMode clears _item first, so Feedback writes the message to the hint; on failure the
        /// panel stays open and shows it in _status.
        /// </summary>
        internal static void PurchaseResult(int context, bool succeeded, string message)
        {
            if (!AnvilPurchaseFeedback.SameQuote(context, _quoteRevision) || !SameContext(_generation) || !ModalOpen) return;
            if (succeeded) SetMode(false, _generation, true);
            Feedback(message);
            _nextQuote = 0f;
        }

        /// <summary>
        /// Returns null when the delegate answers for a different item, so RenderQuote and Buy
        /// never mix two materials.
        /// </summary>
        private static AnvilMaterialQuote CurrentQuote()
        {
            if (_container == null || _item.Length == 0 || !SameContext(_generation)) return null;
            AnvilMaterialQuote quote = Quote?.Invoke(_container, _item);
            return quote != null && quote.Item == _item ? quote : null;
        }

        /// <summary>
        /// Computes the purchase through PrivateAnvilPurchasePolicy.Totals and splits the cost:
        /// bank pays as much as it holds, carried coins pay the rest. Cost 250 with bank 100 gives
        /// bank 100, carried 150, affordable only if quote.Carried is at least 150.
        /// </summary>
        private static bool Totals(AnvilMaterialQuote quote, int sets, out long amount, out long cost, out long bank, out long carried)
        {
            amount = cost = bank = carried = 0L;
            // Negative Bank, Carried or Stored, non-positive packet values, an unavailable offer
            // or more sets than MaximumSets all mean not affordable with zero totals.
            if (quote == null || !quote.Available || quote.PacketQuantity <= 0 || quote.PacketPrice <= 0 ||
                quote.Bank < 0 || quote.Carried < 0 || quote.Stored < 0 || sets > quote.MaximumSets ||
                !PrivateAnvilPurchasePolicy.Totals(sets, quote.PacketQuantity, quote.PacketPrice, out int itemAmount, out int coinCost)) return false;
            amount = itemAmount;
            cost = coinCost;
            bank = Math.Min(cost, quote.Bank);
            carried = cost - bank;
            return carried <= quote.Carried;
        }

        private static void RenderQuote()
        {
            // Scheduled first so a throwing render still waits 0.15 s before the next attempt from
            // Refresh.
            _nextQuote = Time.unscaledTime + .15f;
            AnvilMaterialQuote quote = CurrentQuote();
            _name.text = Clean(string.IsNullOrEmpty(quote?.Name) ? _item : quote.Name, 80);
            _icon.sprite = quote?.Icon;
            _icon.enabled = _icon.sprite != null;
            _stock.text = quote == null || quote.Stored < 0
                ? L.Text("Private stock unavailable")
                : L.Format("In your private anvil: {0:N0}", quote.Stored);
            _packet.text = quote == null || quote.PacketQuantity <= 0
                ? L.Text("No quoted packet")
                : L.Format("Packet: {0:N0} items / {1:N0} coins\nChoose number of packets:",
                    quote.PacketQuantity, quote.PacketPrice);

            // afford comes from Totals; the total and payment lines below are recomputed from the
            // quote in long arithmetic, so they show even when the purchase is not allowed.
            bool afford = Totals(quote, _sets, out long itemAmount, out long cost, out long bank, out long carried);
            bool quoted = quote != null && quote.PacketQuantity > 0 && quote.PacketPrice > 0;
            _total.text = quoted
                ? L.Format("{0:N0} items / {1:N0} coins", (long)quote.PacketQuantity * _sets, (long)quote.PacketPrice * _sets)
                : L.Text("Unavailable: no quoted price");
            _payment.text = quoted && quote.Bank >= 0 && quote.Carried >= 0
                ? L.Format("From bank: {0:N0} coins\nFrom carried: {1:N0} coins", Math.Min((long)quote.PacketPrice * _sets, quote.Bank), Math.Max(0L, (long)quote.PacketPrice * _sets - quote.Bank))
                : L.Text("Bank / carried payment unavailable");
            bool pending = Pending;
            _purchaseButton.interactable = afford && !pending;
            _closeButton.interactable = _backButton.interactable = !pending;
            _stockButton.interactable = _buyMode && !pending;
            _buyModeButton.interactable = !_buyMode && !pending;
            for (int i = 0; i < Presets.Length; i++)
            {
                int option = Quantities[i];
                // A preset is disabled when it exceeds MaximumSets or is already selected.
                Presets[i].interactable = !pending && quote != null && option <= quote.MaximumSets && option != _sets;
            }

            // Status falls through in order: the quote's own status, a locked-offer message, an
            // affordability message, and finally fresh feedback overrides all of them.
            _status.text = Clean(L.Resolve(quote?.Status ?? L.Text("This material has no supported quote.")), 220);
            if (quote != null && !quote.Available && _status.text.Length == 0)
                _status.text = L.Text("This offer is locked, unavailable or waiting for a saved operation.");
            if (quoted && quote.Available && !afford && _status.text.Length == 0)
                _status.text = carried > quote.Carried
                    ? L.Text("Not enough bank and carried coins.") : L.Text("This packet quantity is unavailable.");
            if (Time.unscaledTime < _feedbackUntil && _feedback.Length > 0) _status.text = Clean(L.Resolve(_feedback), 220);
            _displayedPrice = quote?.PacketPrice ?? 0;
            _displayedPacket = quote?.PacketQuantity ?? 0;
            long quotedCost = quoted ? (long)quote.PacketPrice * _sets : 0L;
            // -1 marks a bank balance that could not be read; Buy compares against the same
            // marker.
            _displayedBank = quoted && quote.Bank >= 0 ? Math.Min(quotedCost, quote.Bank) : -1L;
            _displayedCarried = _displayedBank >= 0 ? quotedCost - _displayedBank : -1L;
        }

        /// <summary>
        /// Re-quotes before buying; if the quote no longer passes Totals, or price, packet size or
        /// bank/carried split differ from what was last shown (price 50 shown, now 60), the panel
        /// re-renders and no purchase is made.
        /// </summary>
        private static void Buy(int generation)
        {
            if (!SameContext(generation) || !ModalOpen || Dragging() || _container == null || Pending) return;
            AnvilMaterialQuote quote = CurrentQuote();
            if (!Totals(quote, _sets, out long itemAmount, out long cost, out long bank, out long carried))
            {
                RenderQuote();
                return;
            }
            if (quote.PacketPrice != _displayedPrice || quote.PacketQuantity != _displayedPacket || bank != _displayedBank || carried != _displayedCarried)
            {
                RenderQuote();
                Feedback(L.Text("The quote or payment split changed. Review it before buying."));
                return;
            }
            // Container, item, packet count and token are copied before calling Purchase;
            // afterwards the result is shown only if the same panel, item and token are still
            // current.
            Container container = _container;
            string item = _item;
            int sets = _sets;
            int context = _quoteRevision;
            try
            {
                string result = Purchase?.Invoke(container, item, sets) ?? L.Text("Purchasing is not ready.");
                if (!SameContext(generation) || !ModalOpen || _item != item || !AnvilPurchaseFeedback.SameQuote(context, _quoteRevision)) return;
                Feedback(result);
                RenderQuote();
            }
            catch (Exception error)
            {
                if (SameContext(generation) && ModalOpen && _item == item && AnvilPurchaseFeedback.SameQuote(context, _quoteRevision))
                {
                    Feedback(L.Format("Purchase paused: {0}", error.GetBaseException().Message));
                    // The button stays disabled until the next RenderQuote recomputes its state.
                    _purchaseButton.interactable = false;
                }
            }
        }

        /// <summary>
        /// Stores the message for 8 s and writes it straight to the hint when nothing is selected,
        /// or to the status line when a material is.
        /// </summary>
        private static void Feedback(string message)
        {
            _feedback = message;
            _feedbackUntil = Time.unscaledTime + 8f;
            if (_item.Length == 0 && _hint != null) _hint.text = Clean(L.Resolve(_feedback), 240);
            if (_item.Length > 0 && _status != null) _status.text = Clean(L.Resolve(_feedback), 220);
        }

        /// <summary>
        /// Turns carriage returns and tabs into spaces, keeps newlines and cuts to the given
        /// length; a 300-character message with maximum 220 keeps the first 220.
        /// </summary>
        private static string Clean(string text, int maximum)
        {
            string value = (text ?? "").Replace('\r', ' ').Replace('\t', ' ');
            return value.Length <= maximum ? value : value.Substring(0, maximum);
        }

        /// <summary>
        /// Builds the UI for one generation: a root stretched over the window for badges, a toolbar
        /// inside the private stock chrome, and the confirmation panel on the root canvas outside
        /// the window. Throws when the chrome or canvas is missing, and ends in Stock mode via
        /// SetMode.
        /// </summary>
        private static void Create(RectTransform window, int generation)
        {
            _root = Node("purchase UI", window);
            _root.anchorMin = Vector2.zero;
            _root.anchorMax = Vector2.one;
            _root.offsetMin = _root.offsetMax = Vector2.zero;

            RectTransform runicArea, runicStock;
            // TryGetChrome provides the stock area that hosts the toolbar; without it the build
            // stops here with _root already created, which Hide later destroys.
            if (_container == null || !PrivateRunicSessionView.TryGetChrome(_container, false, out runicArea, out runicStock))
                throw new InvalidOperationException("The private workshop controls are not ready.");
            RectTransform parent = runicStock;
            _toolbar = Node("Stock and Buy Materials", parent);
            _stockButton = Button(L.Text("Stock"), _toolbar, 0, 0, 56, 32, () => SetMode(false, generation), false);
            _buyModeButton = Button(L.Text("Buy Materials"), _toolbar, 62, 0, 128, 32, () => SetMode(true, generation), false);
            _hint = Label("mode hint", _toolbar, 0, 36, 190, 44, 16, Ink);

            Canvas rootCanvas = window.GetComponentInParent<Canvas>()?.rootCanvas;
            if (rootCanvas == null) throw new InvalidOperationException("The personal rune chest has no UI canvas.");
            Transform panelLayer = rootCanvas.transform;
            _panel = PrivateRunicNativeStyle.Panel("material purchase confirmation", panelLayer, true);
            _confirmationTitle = Label("confirmation title", _panel, 16, 10, 210, 30, 20, Gold, true);
            L.Bind(_confirmationTitle, L.Text("Buy Materials"));
            _closeButton = Button(L.Text("Close"), _panel, 0, 10, 70, 32, () => CloseQuote(generation));
            RectTransform iconBox = Node("material icon", _panel);
            Place(iconBox, 16, 48, 40, 40);
            _icon = iconBox.gameObject.AddComponent<Image>();
            _icon.preserveAspect = true;
            _icon.raycastTarget = false;
            _name = Label("material name", _panel, 66, 44, 190, 48, 20, Gold, true);
            _stock = Label("private anvil destination and stock", _panel, 16, 94, 260, 26, 18, Ink);
            _packet = Label("packet size", _panel, 16, 122, 260, 48, 17, Ink);
            for (int index = 0; index < Quantities.Length; index++)
            {
                int value = Quantities[index];
                // value is a per-iteration copy, so each preset sets its own count; bumping the
                // revision invalidates any token issued for the previous count.
                Presets[index] = Button(value.ToString(), _panel, 0, 174, 84, 32, () => { if (SameContext(generation) && !Pending) { _quoteRevision++; _sets = value; _feedback = ""; RenderQuote(); } });
            }
            _total = Label("exact cost", _panel, 16, 210, 260, 28, 20, Gold, true);
            _payment = Label("bank and carried split", _panel, 16, 240, 260, 44, 18, Ink);
            _status = Label("availability and purchase feedback", _panel, 16, 286, 260, 44, 16, Ink);
            _backButton = Button(L.Text("Back to Stock"), _panel, 16, 0, 126, 36, () => CloseQuote(generation));
            _purchaseButton = Button(L.Text("Buy & Stock"), _panel, 150, 0, 126, 36, () => Buy(generation));
            // Badges are created last, under _root, after every panel control exists.
            CreateBadges(generation);
            SetMode(false, generation);
        }

        /// <summary>
        /// Places the toolbar in the stock area's top-right and sizes the panel in window units: at
        /// least 304 wide and 370 tall (or taller for long status text) but never larger than the
        /// viewport. A 280x350 window with 40 px of status text gives a 304x378 panel and 272 px
        /// text lines.
        /// </summary>
        private static void Layout()
        {
            if (_window == null || _toolbar == null || _panel == null) return;
            Rect windowRect = _window.rect;
            RectTransform parent = (RectTransform)_toolbar.parent;
            Place(_toolbar, parent.rect.width - 196, 2, 190, 82);
            _hint.gameObject.SetActive(true);
            _hint.rectTransform.sizeDelta = new Vector2(190f, 44f);

            // Select one concrete orthonormal chart, then derive scale from
            // that axis. Scaling the viewport's corners independently can
            // shear 16:9 under a coordinate-changing ancestor such as PoE UI.
            RectTransform panelParent = (RectTransform)_panel.parent;
            Rect view = InWindow(panelParent);
            // Below 304x370 the panel cannot fit; the exception reaches Refresh's catch and hides
            // the UI.
            if (view.width < 304f || view.height < 370f)
                throw new InvalidOperationException("The UI viewport is too small for a readable rune purchase quote.");
            float metricWidth = Mathf.Min(Mathf.Max(304f, windowRect.width), view.width);
            float textWidth = metricWidth - 32f;
            _status.rectTransform.sizeDelta = new Vector2(textWidth, _status.rectTransform.sizeDelta.y);
            float metricHeight = Mathf.Min(Mathf.Max(Mathf.Max(370f, windowRect.height), 338f + _status.preferredHeight), view.height);
            // The panel's left edge follows the window's left edge and its top follows the
            // window's top, each clamped so the whole panel stays inside the viewport.
            float panelX = Mathf.Clamp(windowRect.xMin, view.xMin, view.xMax - metricWidth);
            float panelTop = Mathf.Clamp(windowRect.yMax, view.yMin + metricHeight, view.yMax);
            // The window's unit X and Y axes mapped into the panel parent give their lengths as
            // the panel's scale, so panel units match window units.
            Vector3 anchored = panelParent.InverseTransformPoint(_window.TransformPoint(Vector3.zero));
            Vector3 right = panelParent.InverseTransformPoint(_window.TransformPoint(Vector3.right)) - anchored;
            Vector3 up = panelParent.InverseTransformPoint(_window.TransformPoint(Vector3.up)) - anchored;
            _panel.localScale = new Vector3(right.magnitude, up.magnitude, 1f);
            _panel.anchorMin = _panel.anchorMax = _panel.pivot = new Vector2(0f, 1f);
            // Because pivot is the top-left, this puts the panel's top-left corner at the
            // window-space point (panelX, panelTop).
            _panel.position = _window.TransformPoint(new Vector3(panelX, panelTop, 0f));
            _panel.sizeDelta = new Vector2(metricWidth, metricHeight);
            Place(_closeButton.GetComponent<RectTransform>(), metricWidth - 86f, 10, 70, 32);
            _confirmationTitle.rectTransform.sizeDelta = new Vector2(metricWidth - 118f, 30f);
            _name.rectTransform.sizeDelta = new Vector2(metricWidth - 82f, 48f);
            foreach (Text label in new[] { _stock, _packet, _total, _payment, _status }) label.rectTransform.sizeDelta = new Vector2(textWidth, label.rectTransform.sizeDelta.y);
            float presetWidth = (textWidth - 12f) / 3f;
            for (int i = 0; i < Presets.Length; i++)
                Place(Presets[i].GetComponent<RectTransform>(), 16f + i * (presetWidth + 6f), 174, presetWidth, 32);
            // The status line takes whatever height is left below the fixed rows: a 378-high panel
            // gives it 44.
            _status.rectTransform.sizeDelta = new Vector2(textWidth, metricHeight - 334f);
            // Two buttons with 16 px outer margins and an 8 px gap: 16 + half + 8 + half + 16
            // equals metricWidth.
            float half = (metricWidth - 40f) / 2f;
            Place(_backButton.GetComponent<RectTransform>(), 16, metricHeight - 42, half, 36);
            Place(_purchaseButton.GetComponent<RectTransform>(), 24 + half, metricHeight - 42, half, 36);
            LayoutBadges();
            // Toolbar and panel are moved last so they draw above sibling elements in their
            // parents.
            _toolbar.SetAsLastSibling();
            _panel.SetAsLastSibling();
        }

        /// <summary>
        /// Returns the axis-aligned bounds of a rect's four world corners expressed in the window's
        /// local space; used for cells and for the panel's parent.
        /// </summary>
        private static Rect InWindow(RectTransform rect)
        {
            rect.GetWorldCorners(Corners);
            Vector2 minimum = new Vector2(float.PositiveInfinity, float.PositiveInfinity), maximum = new Vector2(float.NegativeInfinity, float.NegativeInfinity);
            foreach (Vector3 corner in Corners)
            {
                Vector2 point = (Vector2)_window.InverseTransformPoint(corner);
                minimum = Vector2.Min(minimum, point);
                maximum = Vector2.Max(maximum, point);
            }
            return Rect.MinMaxRect(minimum.x, minimum.y, maximum.x, maximum.y);
        }

        /// <summary>
        /// Creates a UI node on the parent's layer with top-left anchor and pivot, matching Place's
        /// coordinate convention.
        /// </summary>
        private static RectTransform Node(string name, Transform parent)
        {
            GameObject gameObject = new GameObject("Beyond " + name, typeof(RectTransform)) { layer = parent.gameObject.layer };
            gameObject.transform.SetParent(parent, false);
            RectTransform rect = (RectTransform)gameObject.transform;
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0, 1);
            return rect;
        }

        /// <summary>
        /// y is measured downward from the parent's top edge, hence the negated anchored position.
        /// </summary>
        private static void Place(RectTransform rect, float x, float y, float width, float height)
        {
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0, 1);
            rect.anchoredPosition = new Vector2(x, -y);
            rect.sizeDelta = new Vector2(width, height);
        }

        /// <summary>
        /// Labels ignore rich text and raycasts so they never catch clicks; text wraps horizontally
        /// and is cut vertically.
        /// </summary>
        private static Text Label(string name, Transform parent, float x, float y, float width, float height, int size, Color color, bool bold = false)
        {
            RectTransform rect = Node(name, parent);
            Place(rect, x, y, width, height);
            Text text = rect.gameObject.AddComponent<Text>();
            text.font = bold ? GUIManager.Instance.AveriaSerifBold : GUIManager.Instance.AveriaSerif;
            text.fontSize = size;
            text.lineSpacing = 1.12f;
            text.color = color;
            text.alignment = TextAnchor.MiddleLeft;
            text.supportRichText = false;
            text.raycastTarget = false;
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            text.verticalOverflow = VerticalWrapMode.Truncate;
            return text;
        }

        private static Button Button(string name, Transform parent, float x, float y, float width, float height, Action click, bool purple = true)
        {
            Button button = PrivateRunicNativeStyle.Button(name, parent, click, 17, purple);
            Place(button.GetComponent<RectTransform>(), x, y, width, height);
            return button;
        }

        /// <summary>
        /// Bumps generation and revision so every captured callback and issued token goes stale,
        /// destroys the root (with its badges), the panel on the canvas and the toolbar in the
        /// stock area, then clears every reference so ModalOpen and BuyBlocks report false.
        /// </summary>
        internal static void Hide()
        {
            _generation++;
            _quoteRevision++;
            _buyMode = false;
            _item = "";
            _feedback = "";
            _selected = null;
            _sets = 1;
            if (_root != null)
            {
                _root.gameObject.SetActive(false);
                GameObject.Destroy(_root.gameObject);
            }
            if (_panel != null)
            {
                _panel.gameObject.SetActive(false);
                GameObject.Destroy(_panel.gameObject);
            }
            if (_toolbar != null)
            {
                _toolbar.gameObject.SetActive(false);
                GameObject.Destroy(_toolbar.gameObject);
            }
            _window = null;
            _panel = _toolbar = _root = null;
            _container = null;
            _actor = null;
            _world = _character = 0;
            ClearBadges();
            _confirmationTitle = null;
            _status = _payment = _total = _packet = _stock = _name = _hint = null;
            _icon = null;
            _backButton = _closeButton = _purchaseButton = _buyModeButton = _stockButton = null;
            for (int index = 0; index < Presets.Length; index++) Presets[index] = null;
        }

        /// <summary>
        /// Also drops the injected delegates and lets the next failure be logged again.
        /// </summary>
        internal static void Dispose()
        {
            Hide();
            Quote = null;
            BadgeQuote = null;
            Purchase = null;
            IsContext = null;
            _warned = false;
        }

        /// <summary>
        /// For a station container, lets the native Click run only when the session allows native
        /// cells, the station is open and handled, the window shows this container, and the cell is
        /// the target or belongs to the stock or slot lists; other containers are left alone.
        /// </summary>
        [HarmonyPatch]
        private static class CurrentAnvilCellOnly
        {
            private static MethodBase TargetMethod()
            {
                Validate();
                return Pov6Compatibility.StaticMethod(typeof(RunicAnvilWindow), "Click", typeof(void), typeof(RunicAnvilWindow.Cell), typeof(PointerEventData.InputButton));
            }

            [HarmonyPriority(1400)]
            private static bool Prefix(RunicAnvilWindow.Cell cell)
            {
                Container shown = PrivateBeyondAnvil.Shown;
                if (!PrivateBeyondAnvil.IsStation(shown)) return true;
                // Returning false skips the native Click and every lower-priority prefix sees
                // __runOriginal as false.
                if (!PrivateRunicSession.CanUseNativeCells(shown, false) || !PrivateBeyondAnvil.Handles(shown) || !PrivateBeyondAnvil.IsOpen(shown) || NativeShown() != shown)
                    return false;
                RectTransform window = _windowField.GetValue(null) as RectTransform;
                if (!(window is null) && cell != null && cell.transform.IsChildOf(window))
                    return _targetField.GetValue(null) == cell ||
                        (_stockField.GetValue(null) is List<RunicAnvilWindow.Cell> all && all.Contains(cell)) ||
                        (_slotsField.GetValue(null) is List<RunicAnvilWindow.Cell> slots && slots.Contains(cell));
                return false;
            }
        }

        /// <summary>
        /// While buying, a left click on a plain stock cell becomes a selection instead of the
        /// native action; any other button on such a cell is swallowed. Target, slot and other
        /// cells fall through to the native handler.
        /// </summary>
        [HarmonyPatch]
        private static class NativeMaterialClick
        {
            private static MethodBase TargetMethod()
            {
                Validate();
                return Pov6Compatibility.StaticMethod(typeof(RunicAnvilWindow), "Click", typeof(void), typeof(RunicAnvilWindow.Cell), typeof(PointerEventData.InputButton));
            }

            [HarmonyPriority(PrivateAnvilPurchaseView.PurchaseInputPriority)]
            private static bool Prefix(RunicAnvilWindow.Cell cell, PointerEventData.InputButton button, bool __runOriginal)
            {
                // Honours a skip decided by a higher-priority prefix such as CurrentAnvilCellOnly.
                if (!__runOriginal) return false;
                if (!BuyBlocks(NativeShown())) return true;
                if (cell == null || _window == null || !cell.transform.IsChildOf(_window) ||
                    !(_stockField.GetValue(null) is List<RunicAnvilWindow.Cell> all) || !all.Contains(cell) ||
                    (bool)_targetFlagField.GetValue(cell) || (int)_slotIndexField.GetValue(cell) >= 0 ||
                    string.IsNullOrEmpty(_idField.GetValue(cell) as string)) return true;
                if (button == PointerEventData.InputButton.Left && !Dragging())
                {
                    try { Select(cell); }
                    catch (Exception error) { Feedback(L.Format("Material quote unavailable: {0}", error.GetBaseException().Message)); }
                }
                return false;
            }
        }

        /// <summary>
        /// While buying, drops onto any cell inside this window are skipped so nothing moves into
        /// the anvil under an open quote.
        /// </summary>
        [HarmonyPatch]
        private static class NoPurchaseFromDrop
        {
            private static MethodBase TargetMethod() => InstanceMethod(typeof(RunicAnvilWindow.Cell), "OnDrop", typeof(PointerEventData));
            [HarmonyPriority(PrivateAnvilPurchaseView.PurchaseInputPriority)]
            private static bool Prefix(RunicAnvilWindow.Cell __instance)
            {
                return !BuyBlocks(NativeShown()) || _window == null || !__instance.transform.IsChildOf(_window);
            }
        }

        /// <summary>
        /// Blocks only when buying or the panel is open, the root is active, and the container is
        /// the one this UI was built for; the first clause groups as (!_buyMode &amp;&amp;
        /// !ModalOpen). A reflection error counts as blocking.
        /// </summary>
        private static bool BuyBlocks(Container container)
        {
            if (!_buyMode && !ModalOpen || _root == null || !_root.gameObject.activeInHierarchy ||
                _container == null || container != _container) return false;
            try { return InventoryGui.IsVisible() && _shownField.GetValue(null) == container; }
            catch { return true; }
        }

        /// <summary>
        /// Returns null before Validate has resolved _shownField.
        /// </summary>
        private static Container NativeShown() { return _shownField?.GetValue(null) as Container; }

        /// <summary>
        /// Requires a declared, non-static method returning void, otherwise throws so the Harmony
        /// patch fails at target resolution.
        /// </summary>
        private static MethodInfo InstanceMethod(Type type, string name, params Type[] parameters)
        {
            MethodInfo method = AccessTools.DeclaredMethod(type, name, parameters);
            if (method == null || method.IsStatic || method.ReturnType != typeof(void))
                throw new MissingMethodException("Unsupported private purchase input callback: " + type.Name + "." + name);
            return method;
        }

        /// <summary>
        /// Skips the anvil's Do action for the container this UI is buying for.
        /// </summary>
        [HarmonyPatch]
        private static class NoNativeActionsWhileBuying
        {
            private static MethodBase TargetMethod() => Pov6Compatibility.StaticMethod(typeof(PassiveTree.RunicCraft.Anvil), "Do", typeof(void), typeof(Container), typeof(Action));
            [HarmonyPriority(PrivateAnvilPurchaseView.PurchaseInputPriority)]
            private static bool Prefix(Container c) { return !BuyBlocks(c); }
        }

        /// <summary>
        /// Skips both Forge and Upgrade while buying.
        /// </summary>
        [HarmonyPatch]
        private static class NoCraftButtonsWhileBuying
        {
            private static IEnumerable<MethodBase> TargetMethods()
            {
                yield return Pov6Compatibility.StaticMethod(typeof(RunicAnvilWindow), "OnForge", typeof(void));
                yield return Pov6Compatibility.StaticMethod(typeof(RunicAnvilWindow), "OnUpgrade", typeof(void));
            }
            [HarmonyPriority(PrivateAnvilPurchaseView.PurchaseInputPriority)]
            private static bool Prefix() { return !BuyBlocks(NativeShown()); }
        }

        /// <summary>
        /// Skips item selection, release, right click, take-all and stack-all in the inventory
        /// while buying, so items cannot be moved with a quote on screen.
        /// </summary>
        [HarmonyPatch]
        private static class NoInventoryActionsWhileBuying
        {
            private static IEnumerable<MethodBase> TargetMethods()
            {
                yield return InstanceMethod(typeof(InventoryGui), "OnSelectedItem", typeof(InventoryGrid), typeof(ItemDrop.ItemData), typeof(Vector2i), typeof(InventoryGrid.Modifier));
                yield return InstanceMethod(typeof(InventoryGui), "OnReleasedItem", typeof(InventoryGrid), typeof(ItemDrop.ItemData), typeof(Vector2i));
                yield return InstanceMethod(typeof(InventoryGui), "OnRightClickItem", typeof(InventoryGrid), typeof(ItemDrop.ItemData), typeof(Vector2i));
                yield return InstanceMethod(typeof(InventoryGui), "OnTakeAll");
                yield return InstanceMethod(typeof(InventoryGui), "OnStackAll");
            }
            [HarmonyPriority(PrivateAnvilPurchaseView.PurchaseInputPriority)]
            private static bool Prefix() { return !BuyBlocks(NativeShown()); }
        }

    }
}
