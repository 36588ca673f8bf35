/*
 * Builds a buying interface on top of the native rune chest window for the personal rune chest. It
 * adds a Stock/Buy Runes toolbar, a floating confirmation panel with packet presets and a
 * bank/carried payment split, and small "+" badges on cells whose rune is out of stock. Refresh is
 * called with the shown container: it checks that container, player, world, network object and
 * window still match, rebuilds the interface through Create when any of them changed, and
 * otherwise lays out and re-renders. Hide tears everything down and bumps _generation, so
 * callbacks captured by old buttons stop acting. Quotes, purchases and context checks go through
 * the Quote, BadgeQuote, Purchase and IsContext delegates, which this view only reads and clears
 * in Dispose. Harmony patches block native clicks, drops and inventory actions while buying, hide
 * native chrome over the private pane, and redirect one SetActive call in the anvil refresh.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Managers;
using TMPro;
using PassiveTree.UI;
using UnityEngine;
using UnityEngine.UI;

namespace Beyond.Plugin.Integration
{
    // Product UI is kept apart from the transactional quote/payment logic.
    internal static class PrivateRunicChestPurchaseView
    {
        /// <summary>
        /// Harmony priority shared by the input-blocking prefixes. Harmony runs higher priorities
        /// first, so CurrentRuneCellOnly (1400) and NoPrivateTakeAll (1500) run before these.
        /// </summary>
        private const int PurchaseInputPriority = 1300;
        /// <summary>
        /// One badge per native stock cell with a non-empty Id, created in CreateBadges. The badge
        /// objects live under _root, so destroying _root in Hide removes them, and ClearBadges only
        /// empties this list.
        /// </summary>
        private static readonly List<MaterialBadge> Badges = new List<MaterialBadge>();
        /// <summary>
        /// Round-robin cursor into Badges, so each frame re-quotes only a few badges instead of all
        /// of them.
        /// </summary>
        private static int _badgeNext;
        /// <summary>
        /// Unscaled time before which a new badge pass may not start. It is set half a second ahead
        /// each time the cursor wraps to zero.
        /// </summary>
        private static float _badgePassAt;
        /// <summary>
        /// Leases on native controls hidden by HideControl. Each lease remembers the control's
        /// activeSelf from before it was hidden, so RestoreNativeChrome can put it back.
        /// </summary>
        private static HiddenControl _takeAllChrome;
        private static HiddenControl _stackAllChrome;
        private static HiddenControl _weightChrome;
        private static readonly Color Gold = new Color(.94f, .80f, .49f);
        private static readonly Color Ink = new Color(.93f, .90f, .98f);
        /// <summary>
        /// Number of packets chosen in the panel. Each preset button sets it to an entry of
        /// Quantities, and every mode or selection change resets it to 1.
        /// </summary>
        private static int _sets = 1;
        private static readonly Button[] Presets = new Button[3];
        /// <summary>
        /// Packet counts offered by the three Presets buttons, matched by index.
        /// </summary>
        private static readonly int[] Quantities = { 1, 10, 100 };
        /// <summary>
        /// Id of the rune shown in the confirmation panel. An empty string means no quote is open,
        /// which ModalOpen and RenderHint both rely on.
        /// </summary>
        private static string _item = "";
        /// <summary>
        /// Quote providers keyed by container and rune id. Quote feeds the panel and badge clicks,
        /// BadgeQuote feeds the periodic badge visibility pass.
        /// </summary>
        internal static Func<Container, string, RunicChestMaterialQuote> Quote, BadgeQuote;
        /// <summary>
        /// Performs a purchase of the given number of packets and returns a message for the
        /// feedback line.
        /// </summary>
        internal static Func<Container, string, int, string> Purchase;
        /// <summary>
        /// Decides whether a container is the private rune station this view serves. A null
        /// delegate counts as false everywhere it is used.
        /// </summary>
        internal static Func<Container, bool> IsContext;
        /// <summary>
        /// Reflection handles into RuneChestWindow and InventoryGui, resolved and type-checked once
        /// by Validate.
        /// </summary>
        private static FieldInfo _windowField, _shownField, _currentField, _dragField, _stockField;
        private static FieldInfo _idField, _cellIconField, _cellTipField;
        /// <summary>
        /// The container, window and network object that the current interface was built for.
        /// Refresh rebuilds when any of them, the world id or the player id changes.
        /// </summary>
        private static Container _container;
        private static ZDO _actor;
        private static long _world, _character;
        /// <summary>
        /// _generation is captured by every button closure and bumped by Hide, so stale closures
        /// fail SameContext. _quoteRevision changes on every selection, preset, mode change and
        /// Hide, and serves as the purchase context token.
        /// </summary>
        private static int _generation, _quoteRevision;
        private static RectTransform _window, _root, _toolbar, _panel;
        private static Text _hint, _name, _stock, _packet, _total, _payment, _status, _confirmationTitle;
        private static Image _icon;
        private static Button _stockButton, _buyModeButton, _purchaseButton, _closeButton, _backButton;
        /// <summary>
        /// _nextQuote throttles RenderQuote to about every 0.15 seconds from Refresh.
        /// _feedbackUntil keeps a feedback message on screen for 8 seconds.
        /// </summary>
        private static float _nextQuote, _feedbackUntil;
        /// <summary>
        /// _warned makes the failure log in Refresh appear at most once until Dispose. _validated
        /// makes Validate run its reflection checks only once.
        /// </summary>
        private static bool _buyMode, _warned, _validated;
        private static string _feedback = "";
        /// <summary>
        /// Snapshot of the price, packet size and payment split last drawn by RenderQuote. Buy
        /// refuses to proceed if a fresh quote differs from it, and -1 marks a split that could not
        /// be shown.
        /// </summary>
        private static int _displayedPrice, _displayedPacket;
        private static long _displayedBank, _displayedCarried;
        /// <summary>
        /// Toolbar position computed in Refresh from the anchor cell, and read by Layout.
        /// </summary>
        private static PrivateRunicWorkshopLayout _toolbarLayout;

        /// <summary>
        /// Builds a hidden badge button on _root for each native cell that sits inside the window
        /// and has a rune id. Each button's click is bound to the generation it was created in.
        /// </summary>
        private static void CreateBadges(int generation)
        {
            var cells = _stockField.GetValue(null) as List<RuneChestWindow.Cell>;
            if (cells == null) return;
            foreach (RuneChestWindow.Cell native in cells)
            {
                if (native == null || !native.transform.IsChildOf(_window)) continue;
                string item = _idField.GetValue(native) as string;
                if (item == null || item.Length == 0) continue;
                var badge = new MaterialBadge { Cell = native, Item = item };
                // Size and position are placeholders here; LayoutBadges moves each badge onto the
                // top-right corner of its cell.
                RectTransform rect = Node("gold purchase badge", _root);
                Place(rect, 0, 0, 22, 22);
                var graphic = rect.gameObject.AddComponent<PrivateAnvilPurchaseBadgeGraphic>();
                badge.Button = rect.gameObject.AddComponent<Button>();
                badge.Button.targetGraphic = graphic;
                ColorBlock colors = badge.Button.colors;
                colors.normalColor = Color.white;
                colors.highlightedColor = new Color(1f, 1f, .82f);
                colors.pressedColor = new Color(.78f, .67f, .46f);
                badge.Button.colors = colors;
                badge.Button.onClick.AddListener(() => OpenBadge(badge, generation));
                // Forwards the native cell's tooltip so hovering the badge shows the same tip.
                rect.gameObject.AddComponent<PrivateRunicChestTooltipRelay>().Source =
                    _cellTipField.GetValue(native) as UITooltip;
                badge.Button.name = "Beyond buy missing rune " + item;
                // Badges start hidden until RefreshBadges confirms, through a quote, that the rune
                // is out of stock.
                badge.Button.gameObject.SetActive(false);
                Badges.Add(badge);
            }
        }

        /// <summary>
        /// Opens the confirmation panel straight from a badge, even outside buy mode, after
        /// re-checking context and the cell. It re-quotes with Quote rather than BadgeQuote.
        /// </summary>
        private static void OpenBadge(MaterialBadge badge, int generation)
        {
            if (!SameContext(generation) || Dragging() || ModalOpen || Pending ||
                PrivateRunicSession.PresentationBlocked(true) || !ValidBadge(badge)) return;
            RunicChestMaterialQuote quote = Quote?.Invoke(_container, badge.Item);
            // If the fresh quote no longer shows an empty, priced rune, the badge is hidden and
            // nothing opens.
            if (!EmptyQuoted(quote, badge.Item)) { badge.Button.gameObject.SetActive(false); return; }
            Select(badge.Cell, true);
        }

        /// <summary>
        /// A badge is usable only while its cell is still under the window, still in the native
        /// cell list, and still carries the same id, since native refreshes can reuse or replace
        /// cells.
        /// </summary>
        private static bool ValidBadge(MaterialBadge badge)
        {
            if (badge.Cell == null || !badge.Cell.transform.IsChildOf(_window)) return false;
            var cells = _stockField.GetValue(null) as List<RuneChestWindow.Cell>;
            return cells != null && cells.Contains(badge.Cell) &&
                   (_idField.GetValue(badge.Cell) as string) == badge.Item;
        }

        /// <summary>
        /// True only for a quote of this exact item with zero stored and a positive packet size and
        /// price. Stored is -1 or any positive value hides the badge.
        /// </summary>
        private static bool EmptyQuoted(RunicChestMaterialQuote quote, string item)
        {
            return quote != null && quote.Item == item && quote.Stored == 0 &&
                   quote.PacketQuantity > 0 && quote.PacketPrice > 0;
        }

        /// <summary>
        /// Interactable, raycast target and active state are switched together so a hidden badge
        /// can neither be clicked nor block clicks on the cell under it.
        /// </summary>
        private static void BadgeVisible(MaterialBadge badge, bool visible)
        {
            badge.Button.interactable = visible;
            badge.Button.targetGraphic.raycastTarget = visible;
            badge.Button.gameObject.SetActive(visible);
        }

        /// <summary>
        /// Hides all badges while dragging, a purchase is pending or presentation is blocked.
        /// Otherwise it re-evaluates up to two badges per call while no modal is open.
        /// </summary>
        private static void RefreshBadges()
        {
            if (_container == null || Badges.Count == 0) return;
            // Resetting the cursor and timer here makes the next allowed call start a full pass
            // straight away.
            if (Dragging() || Pending || PrivateRunicSession.PresentationBlocked(true))
            {
                foreach (MaterialBadge badge in Badges) BadgeVisible(badge, false);
                _badgeNext = 0; _badgePassAt = 0;
                return;
            }
            // With the modal open the badges keep whatever visibility they had; between passes
            // nothing is re-quoted.
            if (ModalOpen || Time.unscaledTime < _badgePassAt) return;
            // Two badges per call: with 5 badges the calls check 0 and 1, then 2 and 3, then 4,
            // which wraps the cursor and sets a 0.5 second pause before the next pass.
            for (int i = 0; i < 2; i++)
            {
                MaterialBadge badge = Badges[_badgeNext];
                if (++_badgeNext >= Badges.Count) { _badgeNext = 0; _badgePassAt = Time.unscaledTime + .5f; }
                bool visible = ValidBadge(badge) && EmptyQuoted(BadgeQuote?.Invoke(_container, badge.Item), badge.Item);
                BadgeVisible(badge, visible);
                // Stops once the pass wraps, so the second iteration never starts the next pass
                // early.
                if (_badgeNext == 0) return;
            }
        }

        /// <summary>
        /// Moves each badge onto the top-right corner of its cell, in window coordinates, so
        /// Place's top-left origin applies.
        /// </summary>
        private static void LayoutBadges()
        {
            if (_window == null) return;
            Rect pane = _window.rect;
            foreach (MaterialBadge badge in Badges)
            {
                if (badge.Cell == null) continue;
                Rect cell = InWindow(badge.Cell.GetComponent<RectTransform>());
                // Badge side is half the smaller cell side clamped to 16–22, but never larger than
                // the cell. A 40x40 cell gives min(40, 20) = 20; a 12x12 cell gives min(12, 16) =
                // 12.
                float size = Mathf.Min(Mathf.Min(cell.width, cell.height), Mathf.Clamp(Mathf.Min(cell.width, cell.height) * .5f, 16, 22));
                // The x offset is measured from the window's left edge and clamped so the badge
                // stays inside the window horizontally.
                float x = Mathf.Clamp(cell.xMax - size - pane.xMin, 0, pane.width - size);
                // Place treats y as a distance down from the top, so the offset is the window top
                // minus the cell top, clamped to keep the badge inside vertically.
                float y = Mathf.Clamp(pane.yMax - cell.yMax, 0, pane.height - size);
                Place(badge.Button.GetComponent<RectTransform>(), x, y, size, size);
            }
        }

        /// <summary>
        /// Only forgets the badges; their GameObjects are removed along with _root in Hide.
        /// </summary>
        private static void ClearBadges()
        {
            Badges.Clear();
            _badgeNext = 0;
            _badgePassAt = 0;
        }

        /// <summary>
        /// True when the inventory is visible, the shown container passes IsContext and is also
        /// InventoryGui's current container, and the native rune window is active. It returns that
        /// window through the out parameter.
        /// </summary>
        private static bool PrivateRunePane(InventoryGui gui, out RectTransform window)
        {
            window = null;
            Container shown = NativeShown();
            if (shown == null || !InventoryGui.IsVisible() || IsContext?.Invoke(shown) != true ||
                _currentField.GetValue(gui) != shown || !(_windowField.GetValue(null) is RectTransform pane) ||
                !pane.gameObject.activeInHierarchy) return false;
            window = pane;
            return true;
        }

        /// <summary>
        /// Keeps at most one lease per slot. An old lease is restored first when hiding is turned
        /// off or the target changed, and a new lease records activeSelf before the control is
        /// deactivated.
        /// </summary>
        private static void HideControl(ref HiddenControl lease, GameObject control, bool hide)
        {
            if (lease != null && (!hide || lease.Control != control)) { lease.Restore(); lease = null; }
            if (!hide || control == null) return;
            // The lease is created before SetActive(false), so Before holds the real original
            // state rather than the hidden one.
            if (lease == null) lease = new HiddenControl(control);
            control.SetActive(false);
        }

        /// <summary>
        /// Hides take-all and the weight display while the private pane is shown. Stack-all is
        /// hidden only when its world rectangle overlaps the toolbar, and everything is restored
        /// when the pane is not shown.
        /// </summary>
        private static void RefreshNativeChrome()
        {
            InventoryGui gui = InventoryGui.instance;
            if (gui == null || !PrivateRunePane(gui, out _)) { RestoreNativeChrome(); return; }
            HideControl(ref _takeAllChrome, gui.m_takeAllButton == null ? null : gui.m_takeAllButton.gameObject, true);
            Button stackAll = gui.m_stackAllButton;
            bool covered = stackAll != null && _toolbar != null && _toolbar.gameObject.activeInHierarchy &&
                           WorldBounds(stackAll.GetComponent<RectTransform>()).Overlaps(WorldBounds(_toolbar));
            HideControl(ref _stackAllChrome, stackAll == null ? null : stackAll.gameObject, covered);
            HideControl(ref _weightChrome, WeightControl(gui), true);
        }

        /// <summary>
        /// Walks up from the weight text to find the smallest enclosing frame to hide. Each step
        /// must stay within 160x80, hold only that one TMP text, and have no legacy Text or
        /// Selectable. The first such node with an Image is returned.
        /// </summary>
        private static GameObject WeightControl(InventoryGui gui)
        {
            TMP_Text weight = gui.m_containerWeight;
            if (weight == null) return null;
            RectTransform container = gui.m_container;
            for (Transform node = weight.transform.parent;
                 node != null && node != container && node.IsChildOf(container); node = node.parent)
            {
                // A larger node or a non-RectTransform stops the walk, so hiding never reaches a
                // panel that holds other content.
                if (!(node is RectTransform rect) || rect.rect.width > 160 || rect.rect.height > 80) break;
                TMP_Text[] texts = node.GetComponentsInChildren<TMP_Text>(true);
                if (texts.Length != 1 || texts[0] != weight || node.GetComponentsInChildren<Text>(true).Length != 0 ||
                    node.GetComponentsInChildren<Selectable>(true).Length != 0) break;
                if (node.GetComponentsInChildren<Image>(true).Length != 0) return node.gameObject;
            }
            // With no qualifying framed ancestor, only the text itself is hidden.
            return weight.gameObject;
        }

        /// <summary>
        /// Axis-aligned world rectangle spanning the four corners, used for the stack-all overlap
        /// test.
        /// </summary>
        private static Rect WorldBounds(RectTransform rect)
        {
            rect.GetWorldCorners(Corners);
            Vector2 minimum = new Vector2(float.PositiveInfinity, float.PositiveInfinity);
            Vector2 maximum = new Vector2(float.NegativeInfinity, float.NegativeInfinity);
            foreach (Vector3 c in Corners)
            { Vector2 point = c; minimum = Vector2.Min(minimum, point); maximum = Vector2.Max(maximum, point); }
            return Rect.MinMaxRect(minimum.x, minimum.y, maximum.x, maximum.y);
        }

        /// <summary>
        /// Each lease restores its control only if it is still inactive, then all leases are
        /// dropped.
        /// </summary>
        private static void RestoreNativeChrome()
        {
            _takeAllChrome?.Restore();
            _stackAllChrome?.Restore();
            _weightChrome?.Restore();
            _weightChrome = _stackAllChrome = _takeAllChrome = null;
        }

        /// <summary>
        /// Replaces the anvil refresh's m_container.gameObject.SetActive(false) through the
        /// transpiler below. Deactivating the inventory container is skipped only when the private
        /// rune pane sits inside it and the shown chest is paired with the local player; every
        /// other call passes through.
        /// </summary>
        private static void SetNativeContainerActive(GameObject target, bool active)
        {
            InventoryGui inventory = InventoryGui.instance;
            if (!active && inventory != null && target == inventory.m_container.gameObject &&
                PrivateRunePane(inventory, out RectTransform pane) && pane.IsChildOf(inventory.m_container) &&
                PrivateRunicSession.Paired(NativeShown(), Player.m_localPlayer)) return;
            target.SetActive(active);
        }

        /// <summary>
        /// Callers see buying as active either in buy mode or while a quote panel is open from a
        /// badge.
        /// </summary>
        internal static bool IsBuying => _buyMode || ModalOpen;
        internal static bool IsModalOpen => ModalOpen;

        /// <summary>
        /// Resolves every private member this view depends on, checking static-ness and type. Any
        /// mismatch throws, which Refresh turns into Hide plus a single warning.
        /// </summary>
        internal static void Validate()
        {
            if (_validated) return;
            Pov6Compatibility.Require("Personal rune chest purchasing UI");
            Type type = typeof(RuneChestWindow), cellType = typeof(RuneChestWindow.Cell);
            _windowField = Field(type, "window", typeof(RectTransform), true);
            _shownField = Field(type, "shown", typeof(Container), true);
            _currentField = Field(typeof(InventoryGui), "m_currentContainer", typeof(Container), false);
            _dragField = Field(typeof(InventoryGui), "m_dragItem", typeof(ItemDrop.ItemData), false);
            _stockField = Field(type, "cells", typeof(List<RuneChestWindow.Cell>), true);
            _idField = Field(cellType, "Id", typeof(string), false);
            _cellIconField = Field(cellType, "Icon", typeof(Image), false);
            // Number and Element are only checked for presence and type; their handles are not
            // kept.
            Field(cellType, "Number", typeof(TMP_Text), false);
            _cellTipField = Field(cellType, "Tip", typeof(UITooltip), false);
            Field(cellType, "Element", typeof(InventoryElement), false);
            // Checks that the native Click, Refresh and Restore methods exist with the expected
            // signatures, since the Harmony patches below target them.
            Pov6Compatibility.StaticMethod(type, "Click", typeof(void), cellType,
                typeof(UnityEngine.EventSystems.PointerEventData.InputButton));
            Pov6Compatibility.StaticMethod(type, "Refresh", typeof(void), typeof(InventoryGui));
            Pov6Compatibility.StaticMethod(type, "Restore", typeof(void));
            _validated = true;
        }
        /// <summary>
        /// DeclaredField only looks at members declared on the type itself; a wrong static flag or
        /// field type is treated the same as a missing field.
        /// </summary>
        private static FieldInfo Field(Type type, string name, Type expected, bool isStatic)
        {
            FieldInfo field = AccessTools.DeclaredField(type, name);
            if (field == null || field.IsStatic != isStatic || field.FieldType != expected)
                throw new MissingFieldException("Unsupported private purchase UI field: " + type.Name + "." + name);
            return field;
        }

        /// <summary>
        /// Per-refresh entry point. It hides when any precondition fails, rebuilds on a context
        /// change, then lays out, re-quotes on the throttle and updates hint, badges and the mode
        /// button. Any exception hides the interface and leaves the native stock controls in place.
        /// </summary>
        internal static void Refresh(Container container)
        {
            try
            {
                Validate();
                InventoryGui gui = InventoryGui.instance;
                RectTransform window = _windowField.GetValue(null) as RectTransform;
                Player player = Player.m_localPlayer;
                // The container must be the one both the rune window and InventoryGui currently
                // show, and the window must be active.
                if (container == null || gui == null || player == null || ZNet.instance == null ||
                    !InventoryGui.IsVisible() || IsContext?.Invoke(container) != true ||
                    _shownField.GetValue(null) != container || _currentField.GetValue(gui) != container ||
                    window == null || !window.gameObject.activeInHierarchy)
                { Hide(); return; }
                var cells = _stockField.GetValue(null) as List<RuneChestWindow.Cell>;
                if (cells == null)
                { Hide(); return; }
                // The first cell inside the window whose Id is null anchors the toolbar; without
                // one there is nowhere to place it.
                RuneChestWindow.Cell missing = cells.Find(delegate(RuneChestWindow.Cell cell)
                {
                    return cell != null && _idField.GetValue(cell) == null && cell.transform.IsChildOf(window);
                });
                if (missing == null) { Hide(); return; }
                // The anchor cell's corners are converted into window-local space to get its
                // rectangle.
                missing.GetComponent<RectTransform>().GetWorldCorners(Corners);
                Vector2 minimum = new Vector2(float.PositiveInfinity, float.PositiveInfinity);
                Vector2 maximum = new Vector2(float.NegativeInfinity, float.NegativeInfinity);
                foreach (Vector3 c in Corners)
                {
                    Vector2 p = window.InverseTransformPoint(c);
                    minimum = Vector2.Min(minimum, p); maximum = Vector2.Max(maximum, p);
                }
                Rect cell = Rect.MinMaxRect(minimum.x, minimum.y, maximum.x, maximum.y);
                // TryToolbar receives the window width and the cell's right and top offsets from
                // the window's top-left corner. If it cannot fit a toolbar, the interface is
                // hidden.
                if (!PrivateRunicWorkshopLayout.TryToolbar(window.rect.width,
                    cell.xMax - window.rect.xMin, window.rect.yMax - cell.yMax, out _toolbarLayout))
                { Hide(); return; }
                ZDO actor = container.GetComponent<ZNetView>()?.GetZDO();
                if (actor == null) { Hide(); return; }
                // Any change of container, window, world, player or network object discards the
                // old interface.
                if (_container != container || _window != window || _world != ZNet.instance.GetWorldUID() ||
                    _character != player.GetPlayerID() || _actor != actor)
                {
                    Hide(); _container = container; _window = window; _actor = actor;
                    _world = ZNet.instance.GetWorldUID(); _character = player.GetPlayerID();
                    // Hide has just bumped _generation, so the new buttons capture the new value
                    // and the old closures go stale.
                    Create(window, _generation);
                }
                // Guards against Create having left the interface partly built.
                if (_root == null || _toolbar == null || _panel == null) return;
                _root.gameObject.SetActive(true);
                // Kept as the last sibling so the interface draws above the native window content.
                _root.SetAsLastSibling();
                Layout();
                // Re-quotes only while a panel item is open and the 0.15 second throttle has
                // passed.
                if (_item.Length > 0 && Time.unscaledTime >= _nextQuote) RenderQuote();
                _panel.gameObject.SetActive(_item.Length > 0);
                RenderHint();
                RefreshBadges();
                if (_buyModeButton != null) _buyModeButton.interactable = !_buyMode &&
                    !PrivateRunicSession.PresentationBlocked(true);
            }
            catch (Exception ex)
            {
                // Hide runs before logging so a failing interface never stays half shown.
                Hide();
                if (!_warned)
                {
                    _warned = true;
                    Debug.LogWarning("Personal rune chest purchase panel unavailable; native Stock controls retained: " + ex.GetBaseException().Message);
                }
            }
        }

        /// <summary>
        /// Checks that a captured generation still matches and that the player, world, network
        /// object, window and both shown-container fields are unchanged. Any exception counts as a
        /// mismatch.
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
        /// A non-null m_dragItem on the inventory means an item is being dragged.
        /// </summary>
        private static bool Dragging() { return InventoryGui.instance != null && _dragField.GetValue(InventoryGui.instance) != null; }
        /// <summary>
        /// The panel counts as open only with an item selected and the panel object itself active.
        /// </summary>
        private static bool ModalOpen => _item.Length > 0 && _panel != null && _panel.gameObject.activeSelf;
        /// <summary>
        /// A purchase counts as pending while PrivateRunicChestPurchaseContext.KeepView reports
        /// true for the current container.
        /// </summary>
        private static bool Pending => _container != null && (PrivateRunicChestPurchaseContext.KeepView?.Invoke(_container) ?? false);

        /// <summary>
        /// Recent feedback (under 8 seconds old) replaces the hint only while no panel item is
        /// open; otherwise the hint shows mode-specific guidance.
        /// </summary>
        private static void RenderHint()
        {
            if (_hint == null) return;
            _hint.text = _item.Length == 0 && Time.unscaledTime < _feedbackUntil && _feedback.Length > 0
                ? Clean(L.Resolve(_feedback), 240)
                : _buyMode ? L.Text("Choose a rune.\nStock returns to your chest.") : L.Text("Personal rune stock.\nMissing a rune? Use +.");
        }

        /// <summary>
        /// Switches between stock and buy mode and closes any open quote. The force flag lets
        /// purchase callbacks close the panel even while a purchase is still pending.
        /// </summary>
        private static void SetMode(bool buying, int generation, bool force = false)
        {
            if (!SameContext(generation) || (!force && Pending) ||
                (buying && PrivateRunicSession.PresentationBlocked(true))) return;
            if (buying && Dragging()) { Feedback(L.Text("Finish dragging the item before buying runes.")); return; }
            if (buying && PassiveTree.Identify.Armed) { Feedback(L.Text("Finish or cancel the selected rune before buying.")); return; }
            // Bumping the revision invalidates purchase context tokens taken for the quote being
            // closed.
            _quoteRevision++;
            _buyMode = buying;
            _item = "";
            _sets = 1;
            _feedback = "";
            _nextQuote = 0;
            RenderHint();
            // The Stock button is enabled only in buy mode and Buy Runes only outside it, so each
            // button switches to the other mode.
            _stockButton.interactable = buying;
            _buyModeButton.interactable = !buying;
            _panel.gameObject.SetActive(false);
        }

        /// <summary>
        /// Opens the confirmation panel for a cell's rune. It requires buy mode unless the call
        /// comes from a badge, and refuses while dragging, pending, blocked or with a panel already
        /// open.
        /// </summary>
        private static void Select(RuneChestWindow.Cell cell, bool fromBadge = false)
        {
            if (!SameContext(_generation) || (!_buyMode && !fromBadge) || Dragging() || ModalOpen || Pending ||
                PrivateRunicSession.PresentationBlocked(true)) return;
            if (PassiveTree.Identify.Armed) { Feedback(L.Text("Finish or cancel the selected rune before buying.")); return; }
            // Ids that are empty or longer than 256 characters are ignored rather than quoted.
            string item = _idField.GetValue(cell) as string ?? "";
            if (item.Length == 0 || item.Length > 256) return;
            _quoteRevision++;
            _item = item;
            _sets = 1;
            _feedback = "";
            _nextQuote = 0;
            _panel.gameObject.SetActive(true);
            RenderQuote();
            Layout();
        }

        /// <summary>
        /// Both Close and Back to Stock return to stock mode, but not while a purchase is pending.
        /// </summary>
        private static void CloseQuote(int generation)
        {
            if (SameContext(generation) && !Pending) SetMode(false, generation, false);
        }

        /// <summary>
        /// Applied only when the context token still equals _quoteRevision under
        /// AnvilPurchaseFeedback.SameQuote and the same panel is open. Success closes the panel
        /// with force, and the message is then shown either way.
        /// </summary>
        internal static void PurchaseResult(int context, bool succeeded, string message)
        {
            if (!AnvilPurchaseFeedback.SameQuote(context, _quoteRevision) || !SameContext(_generation)
                || !ModalOpen) return;
            if (succeeded) SetMode(false, _generation, true);
            Feedback(message); _nextQuote = 0;
        }

        /// <summary>
        /// Hands out the current revision as a token only if the container, item and packet count
        /// all match the open panel; 0 means no match.
        /// </summary>
        internal static int PurchaseContext(Container container, string item, int sets)
        {
            return SameContext(_generation) && ModalOpen && _container == container && _item == item &&
                   _sets == sets ? _quoteRevision : 0;
        }

        /// <summary>
        /// Closes the panel with force when the matching quote's context changes.
        /// </summary>
        internal static void PurchaseContextChanged(int context)
        {
            if (!AnvilPurchaseFeedback.SameQuote(context, _quoteRevision) || !SameContext(_generation)) return;
            SetMode(false, _generation, true);
        }

        /// <summary>
        /// Returns a quote only if it is for the item still selected; a quote for another item is
        /// treated as none.
        /// </summary>
        private static RunicChestMaterialQuote CurrentQuote()
        {
            if (_container == null || _item.Length == 0 || !SameContext(_generation)) return null;
            RunicChestMaterialQuote quote = Quote?.Invoke(_container, _item);
            return quote != null && quote.Item == _item ? quote : null;
        }
        /// <summary>
        /// Computes packet amount and cost through the purchase policy, then pays from the bank
        /// first and the rest from carried coins. Price 50 and 10 sets give cost 500; with bank 300
        /// that is 300 from the bank and 200 carried, valid only if the quote shows at least 200
        /// carried.
        /// </summary>
        private static bool Totals(RunicChestMaterialQuote quote, int sets, out long amount, out long cost,
            out long bank, out long carried)
        {
            amount = cost = bank = carried = 0;
            int amountInt, costInt;
            if (quote == null || !quote.Available || quote.PacketQuantity <= 0 || quote.PacketPrice <= 0 ||
                quote.Bank < 0 || quote.Carried < 0 || quote.Stored < 0 || sets > quote.MaximumSets ||
                !PrivateRunicChestPurchasePolicy.Totals(sets, quote.PacketQuantity, quote.PacketPrice,
                    out amountInt, out costInt)) return false;
            amount = amountInt;
            cost = costInt;
            bank = Math.Min(cost, quote.Bank);
            carried = cost - bank;
            // Success depends only on carried coins covering the remainder; the bank share is
            // already capped at the bank balance.
            return carried <= quote.Carried;
        }
        /// <summary>
        /// Redraws the whole panel from a fresh quote and stores the drawn price, packet size and
        /// payment split for Buy to compare against.
        /// </summary>
        private static void RenderQuote()
        {
            // Moves the throttle forward before quoting so Refresh does not re-quote again within
            // 0.15 seconds.
            _nextQuote = Time.unscaledTime + .15f;
            RunicChestMaterialQuote quote = CurrentQuote();
            _name.text = Clean(string.IsNullOrEmpty(quote?.Name) ? _item : quote.Name, 80);
            _icon.sprite = quote?.Icon;
            // For this one item id the icon comes from the matching native cell's Icon image
            // instead of the quote.
            if (_item == "mellarel.beyond.rune-recreation")
            {
                RuneChestWindow.Cell cell = (_stockField.GetValue(null) as List<RuneChestWindow.Cell>)?.Find(delegate(RuneChestWindow.Cell value)
                {
                    return value != null && value.transform.IsChildOf(_window) && _idField.GetValue(value) as string == _item;
                });
                _icon.sprite = cell == null ? null : (_cellIconField.GetValue(cell) as Image)?.sprite;
            }
            _icon.enabled = _icon.sprite != null;
            _stock.text = quote == null || quote.Stored < 0 ? L.Text("Personal stock unavailable") : L.Format("Your rune chest: {0:N0}", quote.Stored);
            _packet.text = quote == null || quote.PacketQuantity <= 0 ? L.Text("No quoted packet") :
                L.Format("Packet: {0:N0} items / {1:N0} coins\nChoose number of packets:", quote.PacketQuantity, quote.PacketPrice);
            bool valid = Totals(quote, _sets, out long amount, out long cost, out long bank, out long carried);
            bool priced = quote != null && quote.PacketQuantity > 0 && quote.PacketPrice > 0;
            // The totals use long multiplication so large packet counts do not overflow int; they
            // are shown even when Totals reports the purchase as invalid.
            _total.text = priced ? L.Format("{0:N0} items / {1:N0} coins", (long)quote.PacketQuantity * _sets, (long)quote.PacketPrice * _sets) :
                L.Text("Unavailable: no quoted price");
            // Shows the same bank-first split as Totals, but without the carried-coin check.
            _payment.text = priced && quote.Bank >= 0 && quote.Carried >= 0 ? L.Format("From bank: {0:N0} coins\nFrom carried: {1:N0} coins",
                Math.Min((long)quote.PacketPrice * _sets, quote.Bank), Math.Max(0, (long)quote.PacketPrice * _sets - quote.Bank)) : L.Text("Bank / carried payment unavailable");
            bool pending = Pending;
            _purchaseButton.interactable = valid && !pending;
            _closeButton.interactable = _backButton.interactable = !pending;
            _stockButton.interactable = _buyMode && !pending;
            _buyModeButton.interactable = !_buyMode && !pending;
            for (int i = 0; i < Presets.Length; i++)
            {
                int preset = Quantities[i];
                Presets[i].interactable = !pending && quote != null && preset <= quote.MaximumSets && preset != _sets;
            }
            _status.text = Clean(L.Resolve(quote?.Status ?? L.Text("This rune has no supported quote.")), 220);
            if (quote != null && !quote.Available && _status.text.Length == 0)
                _status.text = L.Text("This offer is locked, unavailable or waiting for a saved operation.");
            if (priced && quote.Available && !valid && _status.text.Length == 0)
                _status.text = carried > quote.Carried ? L.Text("Not enough bank and carried coins.") : L.Text("This packet quantity is unavailable.");
            if (Time.unscaledTime < _feedbackUntil && _feedback.Length > 0) _status.text = Clean(L.Resolve(_feedback), 220);
            // These values are the exact figures Buy later compares against, with -1 for a split
            // that could not be shown.
            _displayedPrice = quote?.PacketPrice ?? 0;
            _displayedPacket = quote?.PacketQuantity ?? 0;
            long displayedCost = priced ? (long)quote.PacketPrice * _sets : 0;
            _displayedBank = priced && quote.Bank >= 0 ? Math.Min(displayedCost, quote.Bank) : -1;
            _displayedCarried = _displayedBank >= 0 ? displayedCost - _displayedBank : -1;
        }

        /// <summary>
        /// Buys only when the fresh quote still matches the figures on screen. The container, item,
        /// sets and revision are captured before the call so a result arriving after the panel
        /// changed is ignored.
        /// </summary>
        private static void Buy(int generation)
        {
            if (!SameContext(generation) || !ModalOpen || Dragging() || PassiveTree.Identify.Armed ||
                _container == null || Pending) return;
            RunicChestMaterialQuote quote = CurrentQuote();
            if (!Totals(quote, _sets, out _, out _, out long bank, out long carried)) { RenderQuote(); return; }
            // A change in price, packet size or payment split since the last render forces a
            // re-render and asks the player to review before buying.
            if (quote.PacketPrice != _displayedPrice || quote.PacketQuantity != _displayedPacket ||
                bank != _displayedBank || carried != _displayedCarried)
            {
                RenderQuote();
                Feedback(L.Text("The quote or payment split changed. Review it before buying.")); return;
            }
            Container container = _container;
            string item = _item;
            int sets = _sets;
            int context = _quoteRevision;
            try
            {
                string message = Purchase?.Invoke(container, item, sets) ?? L.Text("Purchasing is not ready.");
                // The Purchase call may change state; feedback is shown only if the same panel and
                // quote revision are still current.
                if (!SameContext(generation) || !ModalOpen || _item != item || !AnvilPurchaseFeedback.SameQuote(context, _quoteRevision)) return;
                Feedback(message); RenderQuote();
            }
            catch (Exception ex)
            {
                // On an exception the buy button is disabled until the next render, and only if
                // the same quote is still open.
                if (SameContext(generation) && ModalOpen && _item == item && AnvilPurchaseFeedback.SameQuote(context, _quoteRevision))
                { Feedback(L.Format("Purchase paused: {0}", ex.GetBaseException().Message)); _purchaseButton.interactable = false; }
            }
        }
        /// <summary>
        /// Stores the message for 8 seconds and writes it at once to the hint when no item is open,
        /// or to the status line when one is.
        /// </summary>
        private static void Feedback(string message)
        {
            _feedback = message; _feedbackUntil = Time.unscaledTime + 8;
            if (_item.Length == 0 && _hint != null) _hint.text = Clean(L.Resolve(_feedback), 240);
            if (_item.Length > 0 && _status != null) _status.text = Clean(L.Resolve(_feedback), 220);
        }
        /// <summary>
        /// Replaces carriage returns and tabs with spaces and truncates; a 300-character text with
        /// maximum 80 keeps its first 80 characters. Null becomes an empty string.
        /// </summary>
        private static string Clean(string text, int maximum)
        {
            string value = (text ?? "").Replace('\r', ' ').Replace('\t', ' ');
            return value.Length <= maximum ? value : value.Substring(0, maximum);
        }

        /// <summary>
        /// Builds _root over the window, the toolbar under the session chrome and the confirmation
        /// panel under the root canvas, then the badges, and finally enters stock mode. Every click
        /// handler is bound to the given generation.
        /// </summary>
        private static void Create(RectTransform window, int generation)
        {
            _root = Node("purchase UI", window); _root.anchorMin = Vector2.zero; _root.anchorMax = Vector2.one; _root.offsetMin = _root.offsetMax = Vector2.zero;
            // The toolbar needs the session chrome, so a missing chrome aborts the build; Refresh
            // catches the exception and hides.
            if (_container == null || !PrivateRunicSessionView.TryGetChrome(_container, true, out _, out RectTransform chrome))
                throw new InvalidOperationException("The private workshop controls are not ready.");

            // The toolbar is parented to the chrome rather than _root, so Hide destroys it
            // separately.
            _toolbar = Node("Stock and Buy Runes", chrome);
            _stockButton = Button(L.Text("Stock"), _toolbar, 0, 0, 56, 32, delegate { SetMode(false, generation, false); }, false);
            _buyModeButton = Button(L.Text("Buy Runes"), _toolbar, 62, 0, 128, 32, delegate { SetMode(true, generation, false); }, false);
            _hint = Label("mode hint", _toolbar, 0, 36, 190, 44, 16, Ink);

            Canvas canvas = window.GetComponentInParent<Canvas>()?.rootCanvas;
            if (canvas == null) throw new InvalidOperationException("The personal rune chest has no UI canvas.");
            // The panel sits on the root canvas, outside the window, so it is not clipped by the
            // window; Layout maps its position back into window space.
            _panel = PrivateRunicNativeStyle.Panel("rune purchase confirmation", canvas.transform, true);
            _confirmationTitle = Label("confirmation title", _panel, 16, 10, 210, 30, 20, Gold, true);
            L.Bind(_confirmationTitle, L.Text("Buy Runes")); _closeButton = Button(L.Text("Close"), _panel, 0, 10, 70, 32, delegate { CloseQuote(generation); });
            RectTransform iconRect = Node("rune icon", _panel); Place(iconRect, 16, 48, 40, 40);
            _icon = iconRect.gameObject.AddComponent<Image>(); _icon.preserveAspect = true; _icon.raycastTarget = false;
            _name = Label("rune name", _panel, 66, 44, 190, 48, 20, Gold, true);
            _stock = Label("personal rune chest destination and stock", _panel, 16, 94, 260, 26, 18, Ink);
            _packet = Label("packet size", _panel, 16, 122, 260, 48, 17, Ink);
            for (int i = 0; i < Quantities.Length; i++)
            {
                int value = Quantities[i];
                // Each preset copies its own value; choosing one bumps the revision so older
                // purchase tokens stop matching.
                Presets[i] = Button(value.ToString(), _panel, 0, 174, 84, 32, delegate { if (SameContext(generation) && !Pending) { _quoteRevision++; _sets = value; _feedback = ""; RenderQuote(); } });
            }
            _total = Label("exact cost", _panel, 16, 210, 260, 28, 20, Gold, true);
            _payment = Label("bank and carried split", _panel, 16, 240, 260, 44, 18, Ink);
            _status = Label("availability and purchase feedback", _panel, 16, 286, 260, 44, 16, Ink);
            _backButton = Button(L.Text("Back to Stock"), _panel, 16, 0, 126, 36, delegate { CloseQuote(generation); });
            _purchaseButton = Button(L.Text("Buy & Stock"), _panel, 150, 0, 126, 36, delegate { Buy(generation); });
            CreateBadges(generation);
            // Initializes the mode buttons and hides the panel; this only takes effect if the
            // context is still current.
            SetMode(false, generation, false);
        }

        /// <summary>
        /// Positions the toolbar from _toolbarLayout and places the panel over the window, sized
        /// between the window and the canvas layer's visible area. It then lays out badges, raises
        /// toolbar and panel, and refreshes native chrome.
        /// </summary>
        private static void Layout()
        {
            if (_window == null || _toolbar == null || _panel == null) return;
            Rect w = _window.rect;
            RectTransform cellParent = (RectTransform)_toolbar.parent;
            // In compact mode the toolbar is 30 high with no hint and a single full-width button
            // that switches to the other mode.
            bool compact = _toolbarLayout.Compact;
            Place(_toolbar, _toolbarLayout.X, _toolbarLayout.Top, _toolbarLayout.Width,
                compact ? 30 : 70);
            _stockButton.gameObject.SetActive(!compact || _buyMode);
            _buyModeButton.gameObject.SetActive(!compact || !_buyMode);
            _hint.gameObject.SetActive(!compact);
            Place(_stockButton.GetComponent<RectTransform>(), 0, 0, compact ? _toolbarLayout.Width : 56, 30);
            Place(_buyModeButton.GetComponent<RectTransform>(), compact ? 0 : 62, 0,
                compact ? _toolbarLayout.Width : 128, 30);
            _hint.rectTransform.sizeDelta = new Vector2(190, 36);
            RectTransform layer = (RectTransform)_panel.parent;
            Rect area = InWindow(layer); // Stay inside the real container surface with readable spacing.
            // Throws when the layer is smaller than 304x370 in window units; Refresh turns this
            // into Hide.
            if (area.width < 304 || area.height < 370)
                throw new InvalidOperationException("The UI viewport is too small for a readable rune purchase quote.");
            // Width is the window width but at least 304 and no more than the area: a 280-wide
            // window in a 500-wide area gives 304, leaving 272 inside the 16-unit margins.
            float width = Mathf.Min(Mathf.Max(304, w.width), area.width);
            float inner = width - 32;
            _status.rectTransform.sizeDelta = new Vector2(inner, _status.rectTransform.sizeDelta.y);
            float preferredHeight = 338 + _status.preferredHeight;
            // Height is at least 370 and grows to fit the status text (338 plus its preferred
            // height), but is capped by the area.
            float height = Mathf.Min(Mathf.Max(Mathf.Max(370, w.height), preferredHeight), area.height);
            // The panel's top-left starts at the window's top-left and is clamped so the whole
            // panel stays inside the area.
            float x = Mathf.Clamp(w.xMin, area.xMin, area.xMax - width), y = Mathf.Clamp(w.yMax, area.yMin + height, area.yMax);
            // These vectors measure the window's scale in the layer's space, so the panel gets the
            // same scale as the window even though it lives on the canvas.
            Vector3 origin = layer.InverseTransformPoint(_window.TransformPoint(Vector3.zero));
            Vector3 right = layer.InverseTransformPoint(_window.TransformPoint(Vector3.right)) - origin;
            Vector3 up = layer.InverseTransformPoint(_window.TransformPoint(Vector3.up)) - origin;
            // The panel is placed using window-local coordinates but parented to the layer, so it
            // copies the window's scale here.
            _panel.localScale = new Vector3(right.magnitude, up.magnitude, 1);
            _panel.anchorMin = _panel.anchorMax = _panel.pivot = new Vector2(0, 1);
            _panel.position = _window.TransformPoint(new Vector3(x, y, 0)); _panel.sizeDelta = new Vector2(width, height);
            Place(_closeButton.GetComponent<RectTransform>(), width - 86, 10, 70, 32);
            _confirmationTitle.rectTransform.sizeDelta = new Vector2(width - 118, 30);
            _name.rectTransform.sizeDelta = new Vector2(width - 82, 48);
            foreach (Text row in new[] { _stock, _packet, _total, _payment, _status })
                row.rectTransform.sizeDelta = new Vector2(inner, row.rectTransform.sizeDelta.y);
            float preset = (inner - 12) / 3;
            for (int i = 0; i < Presets.Length; i++) Place(Presets[i].GetComponent<RectTransform>(), 16 + i * (preset + 6), 174, preset, 32);
            // The status line takes all space between the fixed rows, which end at 334, and the
            // bottom buttons.
            _status.rectTransform.sizeDelta = new Vector2(inner, height - 334);
            float half = (width - 40) / 2;
            Place(_backButton.GetComponent<RectTransform>(), 16, height - 42, half, 36);
            Place(_purchaseButton.GetComponent<RectTransform>(), 24 + half, height - 42, half, 36);
            LayoutBadges();
            // The toolbar moves or changes size here, which can change the stack-all overlap test
            // in RefreshNativeChrome.
            _toolbar.SetAsLastSibling(); _panel.SetAsLastSibling(); RefreshNativeChrome();
        }
        /// <summary>
        /// Converts a rectangle's world corners into _window's local space and returns their
        /// bounding box. Corners is a shared four-element buffer for this and the other corner
        /// helpers.
        /// </summary>
        private static Rect InWindow(RectTransform rect)
        { rect.GetWorldCorners(Corners); Vector2 minimum = new Vector2(float.PositiveInfinity, float.PositiveInfinity), maximum = new Vector2(float.NegativeInfinity, float.NegativeInfinity); foreach (Vector3 c in Corners) { Vector2 p = _window.InverseTransformPoint(c); minimum = Vector2.Min(minimum, p); maximum = Vector2.Max(maximum, p); } return Rect.MinMaxRect(minimum.x, minimum.y, maximum.x, maximum.y); } private static readonly Vector3[] Corners = new Vector3[4];

        /// <summary>
        /// Creates a child on the parent's layer with a top-left pivot and anchor, which Place
        /// relies on.
        /// </summary>
        private static RectTransform Node(string name, Transform parent)
        {
            var obj = new GameObject("Beyond " + name, typeof(RectTransform)) { layer = parent.gameObject.layer };
            obj.transform.SetParent(parent, false); RectTransform rect = (RectTransform)obj.transform; rect.pivot = new Vector2(0, 1);
            rect.anchorMin = rect.anchorMax = new Vector2(0, 1); return rect;
        }
        /// <summary>
        /// Places by top-left corner with y measured downward: y = 36 sets anchoredPosition.y to
        /// -36.
        /// </summary>
        private static void Place(RectTransform rect, float x, float y, float width, float height) { rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0, 1); rect.anchoredPosition = new Vector2(x, -y); rect.sizeDelta = new Vector2(width, height); }
        /// <summary>
        /// Labels are non-interactive, wrap horizontally and truncate vertically, with rich text
        /// disabled.
        /// </summary>
        private static Text Label(string name, Transform parent, float x, float y, float width, float height, int size, Color color, bool bold = false)
        {
            RectTransform rect = Node(name, parent); Place(rect, x, y, width, height); Text text = rect.gameObject.AddComponent<Text>();
            text.font = bold ? GUIManager.Instance.AveriaSerifBold : GUIManager.Instance.AveriaSerif; text.fontSize = size; text.lineSpacing = 1.12f; text.color = color;
            text.alignment = TextAnchor.MiddleLeft; text.supportRichText = false; text.raycastTarget = false;
            text.horizontalOverflow = HorizontalWrapMode.Wrap; text.verticalOverflow = VerticalWrapMode.Truncate; return text;
        }
        /// <summary>
        /// Builds a button through PrivateRunicNativeStyle and places it with Place.
        /// </summary>
        private static Button Button(string name, Transform parent, float x, float y, float width, float height,
            Action click, bool purple = true)
        {
            Button button = PrivateRunicNativeStyle.Button(name, parent, click, 17, purple);
            Place(button.GetComponent<RectTransform>(), x, y, width, height); return button;
        }
        /// <summary>
        /// Restores native chrome, invalidates captured generations and quote tokens, clears
        /// selection, and destroys the interface objects. Every reference is cleared so later calls
        /// see nothing built.
        /// </summary>
        internal static void Hide()
        {
            RestoreNativeChrome();
            // Every closure from the previous Create still holds the old generation, so
            // SameContext now rejects it.
            _generation++;
            _quoteRevision++;
            _buyMode = false;
            _item = "";
            _feedback = "";
            _sets = 1;
            if (_root != null)
            {
                _root.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(_root.gameObject);
            }
            // The panel sits on the canvas and the toolbar on the chrome, outside _root, so each
            // needs its own Destroy.
            if (_panel != null)
            {
                _panel.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(_panel.gameObject);
            }
            if (_toolbar != null)
            {
                _toolbar.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(_toolbar.gameObject);
            }
            _window = _panel = _toolbar = _root = null;
            _container = null;
            _actor = null;
            _world = _character = 0;
            ClearBadges();
            _confirmationTitle = _status = _payment = _total = _packet = _stock = _name = _hint = null;
            _icon = null;
            _backButton = _closeButton = _purchaseButton = _buyModeButton = _stockButton = null;
            for (int i = 0; i < Presets.Length; i++) Presets[i] = null;
        }
        /// <summary>
        /// Also drops the delegates and resets the one-shot warning, so the view must be re-wired
        /// before it can be used again.
        /// </summary>
        internal static void Dispose()
        {
            Hide();
            Quote = BadgeQuote = null;
            Purchase = null;
            IsContext = null;
            _warned = false;
        }
        /// <summary>
        /// True while buy mode or an open panel applies to this same container and the inventory
        /// still shows it. If the reflection check throws, input is blocked rather than allowed.
        /// </summary>
        private static bool BuyBlocks(Container container)
        {
            if ((!_buyMode && !ModalOpen) || _root == null || !_root.gameObject.activeInHierarchy ||
                _container == null || !ReferenceEquals(container, _container)) return false;
            try
            {
                return InventoryGui.IsVisible() && _shownField.GetValue(null) == container &&
                       _currentField.GetValue(InventoryGui.instance) == container;
            }
            catch
            {
                return true;
            }
        }
        /// <summary>
        /// Safe before Validate, because a null field handle simply yields null here.
        /// </summary>
        private static Container NativeShown()
        {
            return _shownField?.GetValue(null) as Container;
        }

        /// <summary>
        /// Resolves a declared instance method returning void for patching, and throws on any
        /// mismatch.
        /// </summary>
        private static MethodInfo InstanceMethod(Type type, string name, params Type[] parameters)
        {
            MethodInfo method = AccessTools.DeclaredMethod(type, name, parameters);
            if (method == null || method.IsStatic || method.ReturnType != typeof(void))
                throw new MissingMethodException("Unsupported private purchase input callback: " + type.Name + "." + name);
            return method;
        }

        /// <summary>
        /// After each native rune window refresh, re-applies hiding or restoring of native chrome;
        /// Priority.Last runs after other postfixes.
        /// </summary>
        [HarmonyPatch]
        private static class PrivateRuneChromeRefresh
        {
            private static MethodBase TargetMethod()
            {
                Validate();
                return Pov6Compatibility.StaticMethod(typeof(RuneChestWindow), "Refresh", typeof(void), typeof(InventoryGui));
            }

            [HarmonyPriority(Priority.Last)]
            private static void Postfix() { RefreshNativeChrome(); }
        }

        /// <summary>
        /// When the native rune window restores its state, brings back every control this view hid.
        /// </summary>
        [HarmonyPatch]
        private static class PrivateRuneChromeRestore
        {
            private static MethodBase TargetMethod()
            {
                return Pov6Compatibility.StaticMethod(typeof(RuneChestWindow), "Restore", typeof(void));
            }

            private static void Postfix() { RestoreNativeChrome(); }
        }

        /// <summary>
        /// Blocks the native take-all action whenever the private rune pane is shown, whether or
        /// not buy mode is active.
        /// </summary>
        [HarmonyPatch]
        private static class NoPrivateTakeAll
        {
            private static MethodBase TargetMethod()
            {
                return InstanceMethod(typeof(InventoryGui), "OnTakeAll");
            }

            [HarmonyPriority(1500)]
            private static bool Prefix(InventoryGui __instance)
            {
                return !PrivateRunePane(__instance, out _);
            }
        }


        [HarmonyPatch]
        private static class KeepPrivateRuneHoverAlive
        {
            private static MethodBase TargetMethod()
            {
                return Pov6Compatibility.StaticMethod(typeof(RunicAnvilWindow), "Refresh", typeof(void), typeof(InventoryGui));
            }

            /// <summary>
            /// Finds the single sequence that loads m_container, gets its gameObject, pushes false
            /// and calls SetActive, and turns that call into a static call to
            /// SetNativeContainerActive. The replacement takes the same GameObject and bool already
            /// on the stack.
            /// </summary>
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                var expanded = new List<CodeInstruction>(instructions);
                FieldInfo container = AccessTools.DeclaredField(typeof(InventoryGui), "m_container");
                MethodInfo gameObjectGetter = AccessTools.PropertyGetter(typeof(Component), "gameObject");
                MethodInfo setActive = AccessTools.DeclaredMethod(typeof(GameObject), "SetActive", new[] { typeof(bool) });
                MethodInfo replacement = AccessTools.DeclaredMethod(typeof(PrivateRunicChestPurchaseView), "SetNativeContainerActive");
                int replaced = 0;
                // Starts at 3 so the three instructions before each candidate call can be checked.
                for (int i = 3; i < expanded.Count; i++)
                {
                    if (expanded[i].Calls(setActive) && expanded[i - 1].LoadsConstant(0L) &&
                        expanded[i - 2].Calls(gameObjectGetter) &&
                        expanded[i - 3].LoadsField(container))
                    {
                        // The call becomes a plain static call because the replacement is static
                        // rather than an instance method.
                        expanded[i].opcode = OpCodes.Call;
                        expanded[i].operand = replacement;
                        replaced++;
                    }
                }
                // Zero matches or several matches both abort patching instead of guessing which
                // call to redirect.
                if (replaced != 1)
                    throw new InvalidOperationException("Native anvil container visibility no longer matches the single inspected call.");
                return expanded;
            }
        }

        /// <summary>
        /// For the private station, allows a native cell click only when native cells are usable,
        /// the chest is handled and open, and the cell is a current cell inside the current window.
        /// Other containers pass through.
        /// </summary>
        [HarmonyPatch]
        private static class CurrentRuneCellOnly
        {
            private static MethodBase TargetMethod()
            {
                Validate();
                return Pov6Compatibility.StaticMethod(typeof(RuneChestWindow), "Click", typeof(void),
                    typeof(RuneChestWindow.Cell), typeof(UnityEngine.EventSystems.PointerEventData.InputButton));
            }

            [HarmonyPriority(1400)]
            internal static bool Prefix(RuneChestWindow.Cell cell)
            {
                Container shown = PrivateRunicChest.Shown;
                if (!PrivateRunicChest.IsStation(shown)) return true;
                return PrivateRunicSession.CanUseNativeCells(shown, true) &&
                       PrivateRunicChest.Handles(shown) && PrivateRunicChest.IsOpen(shown) &&
                       ReferenceEquals(PrivateRunicChestPurchaseView.NativeShown(), shown) &&
                       _windowField.GetValue(null) is RectTransform window &&
                       cell != null && cell.transform.IsChildOf(window) &&
                       _stockField.GetValue(null) is List<RuneChestWindow.Cell> cells &&
                       cells.Contains(cell);
            }
        }

        /// <summary>
        /// While buying, swallows every click on cells of this window; a left click on a cell with
        /// an id opens its quote when no panel is open and nothing is being dragged.
        /// </summary>
        [HarmonyPatch]
        private static class NativeRuneClick
        {
            private static MethodBase TargetMethod()
            {
                Validate();
                return Pov6Compatibility.StaticMethod(
                    typeof(RuneChestWindow),
                    "Click",
                    typeof(void),
                    typeof(RuneChestWindow.Cell),
                    typeof(UnityEngine.EventSystems.PointerEventData.InputButton));
            }

            [HarmonyPriority(PurchaseInputPriority)]
            private static bool Prefix(RuneChestWindow.Cell cell,
                UnityEngine.EventSystems.PointerEventData.InputButton button,
                bool __runOriginal)
            {
                // If a higher-priority prefix such as CurrentRuneCellOnly already skipped the
                // native click, this one does nothing either.
                if (!__runOriginal) return false;
                // Outside buy mode, or for another container, the native click proceeds unchanged.
                if (!BuyBlocks(NativeShown())) return true;
                if (cell == null || PrivateRunicChestPurchaseView._window == null ||
                    !cell.transform.IsChildOf(PrivateRunicChestPurchaseView._window) ||
                    !(PrivateRunicChestPurchaseView._stockField.GetValue(null) is List<RuneChestWindow.Cell> cells) ||
                    !cells.Contains(cell)) return false;
                // Quote errors are shown as feedback instead of reaching the native click handler.
                if (!ModalOpen && !string.IsNullOrEmpty(_idField.GetValue(cell) as string) &&
                    button == UnityEngine.EventSystems.PointerEventData.InputButton.Left && !Dragging())
                {
                    try { Select(cell); }
                    catch (Exception ex) { Feedback(L.Format("Rune quote unavailable: {0}", ex.GetBaseException().Message)); }
                }
                // The native click is always skipped while buying, so clicks cannot move stock.
                return false;
            }
        }

        /// <summary>
        /// Drops onto a cell need the CurrentRuneCellOnly checks, and while buying they are refused
        /// for cells inside this window.
        /// </summary>
        [HarmonyPatch]
        private static class NoPurchaseFromDrop
        {
            private static MethodBase TargetMethod()
            {
                return InstanceMethod(typeof(RuneChestWindow.Cell), "OnDrop", typeof(UnityEngine.EventSystems.PointerEventData));
            }

            [HarmonyPriority(PurchaseInputPriority)]
            private static bool Prefix(RuneChestWindow.Cell __instance)
            {
                return CurrentRuneCellOnly.Prefix(__instance) &&
                       (!BuyBlocks(NativeShown()) || PrivateRunicChestPurchaseView._window == null ||
                        !__instance.transform.IsChildOf(PrivateRunicChestPurchaseView._window));
            }
        }

        /// <summary>
        /// Pointer-downs on cells follow the same rule as drops, so drags cannot start from this
        /// window while buying.
        /// </summary>
        [HarmonyPatch]
        private static class NoNativePointerDownWhileBuying
        {
            private static MethodBase TargetMethod()
            {
                return InstanceMethod(typeof(RuneChestWindow.Cell), "OnPointerDown", typeof(UnityEngine.EventSystems.PointerEventData));
            }

            [HarmonyPriority(PurchaseInputPriority)]
            private static bool Prefix(RuneChestWindow.Cell __instance)
            {
                return CurrentRuneCellOnly.Prefix(__instance) &&
                       (!BuyBlocks(NativeShown()) || PrivateRunicChestPurchaseView._window == null ||
                        !__instance.transform.IsChildOf(PrivateRunicChestPurchaseView._window));
            }
        }

        /// <summary>
        /// While buying in this container, blocks item selection, release, right-click, take-all,
        /// stack-all and drop-outside in the inventory.
        /// </summary>
        [HarmonyPatch]
        private static class NoInventoryActionsWhileBuying
        {
            private static IEnumerable<MethodBase> TargetMethods()
            {
                yield return InstanceMethod(
                    typeof(InventoryGui),
                    "OnSelectedItem",
                    typeof(InventoryGrid),
                    typeof(ItemDrop.ItemData),
                    typeof(Vector2i),
                    typeof(InventoryGrid.Modifier));
                yield return InstanceMethod(typeof(InventoryGui), "OnReleasedItem", typeof(InventoryGrid), typeof(ItemDrop.ItemData), typeof(Vector2i));
                yield return InstanceMethod(typeof(InventoryGui), "OnRightClickItem", typeof(InventoryGrid), typeof(ItemDrop.ItemData), typeof(Vector2i));
                yield return InstanceMethod(typeof(InventoryGui), "OnTakeAll");
                yield return InstanceMethod(typeof(InventoryGui), "OnStackAll");
                yield return InstanceMethod(typeof(InventoryGui), "OnDropOutside");
            }

            [HarmonyPriority(PurchaseInputPriority)]
            private static bool Prefix() { return !BuyBlocks(NativeShown()); }
        }

        /// <summary>
        /// A badge ties one native cell, by reference and by rune id, to its button.
        /// </summary>
        private sealed class MaterialBadge
        {
            internal RuneChestWindow.Cell Cell;
            internal Button Button;
            internal string Item = "";
        }

        /// <summary>
        /// Lease on a hidden native control, holding the control and its activeSelf from before it
        /// was hidden.
        /// </summary>
        private sealed class HiddenControl
        {
            internal readonly GameObject Control;
            internal readonly bool Before;
            internal HiddenControl(GameObject control) { Control = control; Before = control.activeSelf; }
            /// <summary>
            /// Restores only a control that is still inactive, so a control that something else
            /// re-enabled in the meantime is left alone.
            /// </summary>
            internal void Restore() { if (Control != null && !Control.activeSelf) Control.SetActive(Before); }
        }
    }
}
