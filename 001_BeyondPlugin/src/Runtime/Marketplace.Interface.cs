/*
 * Runs one fixed-size marketplace window on its own screen-space overlay canvas, with four tabs:
 * buying, selling from the local backpack, the player's own listings, and deliveries. Outside code
 * feeds it on the game thread through setters such as SetSnapshot, SetBackpack, SetBackpackMinimum
 * and SetDetails; each setter checks a navigation generation before it touches the shared static
 * state. The window answers through the static callback fields. Nearly every input path ends in
 * Request or SubmitAction and then Paint, which rebuilds every widget from that state. Open must
 * come first, because it builds the widgets and records the thread that MainThread accepts. Tick
 * must then run every frame to close the window on context changes, handle Escape, grow backpack
 * cells, issue hover inspections and repaint.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using Beyond.Core;
using Beyond.Plugin.Integration;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Beyond.Plugin.Runtime;

// Native player-to-player marketplace window. Trades spend the Beyond bank before carried coins.
internal static class MarketplaceView
{
    /// <summary>
    /// Sizes every per-row array below. It is also the detail cache limit outside the Sell tab.
    /// Paint shows only as many rows as the current layout allows, so fewer than 20 can be visible.
    /// </summary>
    internal const int PageSize = 20;
    /// <summary>
    /// The panel always has this design size in canvas units. Fit changes the canvas scale factor
    /// rather than this size, and the hover, drag ghost and confirmation shield are clamped against
    /// these two values.
    /// </summary>
    private const float Width = 1440f;
    private const float Height = 900f;

    /// <summary>
    /// Acquired in Open and disposed in Close. OwnsInput and InputOwner report true or the panel
    /// only while the window is open and this lease is held.
    /// </summary>
    private static readonly InputBlockLease InputLease =
        new InputBlockLease(GUIManager.BlockInput);
    /// <summary>
    /// Holds the request generation, cursor, page and row limit. Every reply setter passes its
    /// generation through Navigation.Accept, and a rejected reply changes nothing.
    /// </summary>
    private static readonly MarketplaceNavigation Navigation = new();
    /// <summary>
    /// Holds the backpack grid, its selection and drag state. Its Generation and Revision are
    /// compared with the values carried by cell input, minimum and detail replies.
    /// </summary>
    private static readonly MarketplaceBackpackSelection Backpack = new();
    private static readonly MarketplaceSaleDraft SaleDraft = new();
    /// <summary>
    /// A pending confirmation makes Background false, which blocks tabs, paging, filters and hover
    /// until it is confirmed or cancelled.
    /// </summary>
    private static readonly MarketplaceSaleConfirmation SaleConfirmation = new();

    private static readonly Color Gold = MarketplaceVisualStyle.Gold;
    private static readonly Color Ink = MarketplaceVisualStyle.Ink;
    private static readonly Color Muted = MarketplaceVisualStyle.Muted;
    /// <summary>
    /// These three colours paint backpack cells whose entry is Dimmed: the cell fill, the greyed
    /// icon and, when the cell is not selected, its frame.
    /// </summary>
    private static readonly Color UnavailableCell = new(0.065f, 0.065f, 0.075f, 1f);
    private static readonly Color UnavailableIcon = new(0.40f, 0.40f, 0.40f, 0.72f);
    private static readonly Color UnavailableBorder = new(0.24f, 0.24f, 0.27f, 0.90f);
    /// <summary>
    /// The tab index is cast straight to MarketplaceTab in SelectTab and compared with (int)_tab in
    /// Paint. The caption order must therefore follow the enum values: Buy, Sell, Listings,
    /// Deliveries.
    /// </summary>
    private static readonly Button[] Tabs = new Button[4];
    private static readonly Button[] Rows = new Button[PageSize];
    private static readonly Image[] TabUnderlines = new Image[4];
    private static readonly string[] TabCaptions =
        ["Buy items", "Sell items", "My listings", "Deliveries"];
    /// <summary>
    /// Filled at the end of Build. Paint re-tints each of these buttons with the plain button fill
    /// on every pass.
    /// </summary>
    private static Button[] _quietButtons = [];
    private static readonly Text[] RowNames = new Text[PageSize];
    private static readonly Text[] RowPrices = new Text[PageSize];
    private static readonly Text[] RowRarities = new Text[PageSize];
    private static readonly Text[] RowTypes = new Text[PageSize];
    private static readonly Text[] RowLevels = new Text[PageSize];

    /// <summary>
    /// Draft filter choices edited by the checklist popups. They only reach _query when Apply
    /// filters builds a new MarketplaceQuery.
    /// </summary>
    private static readonly HashSet<string> DraftRarities = new(StringComparer.Ordinal);
    private static readonly HashSet<string> DraftTypes = new(StringComparer.Ordinal);
    /// <summary>
    /// Paged descriptions keyed by card id. SetDetails caps the cache at PageSize entries, or at
    /// 512 on the Sell tab, and refuses new ids beyond that. ClearCards and ResetDetails(true)
    /// empty it.
    /// </summary>
    private static readonly Dictionary<string, MarketplaceDetailPages> DetailCache =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Damage projections kept beside DetailCache under the same ids. A detail reply without a
    /// projection removes any older entry for that card.
    /// </summary>
    private static readonly Dictionary<string, MarketplaceDamageProjection.Result> DamageCache =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Per-card minimum price and required rift from SetBackpackMinimum. The first accepted answer
    /// for an id stays until the dictionary is cleared; a differing later answer is refused. New
    /// ids stop being added at 512 entries.
    /// </summary>
    private static readonly Dictionary<string, (int Minimum, int RequiredRift)> SaleMinimums =
        new(StringComparer.Ordinal);
    private static readonly List<Button> ChoiceButtons = [];
    /// <summary>
    /// 8 × 64 gives room for 512 backpack cells. GrowBackpackButtons never builds past this length,
    /// however large the reported backpack is.
    /// </summary>
    private static readonly Button[] BackpackButtons = new Button[8 * 64];
    private static readonly Image[] BackpackIcons = new Image[BackpackButtons.Length];
    private static readonly Text[] BackpackAmounts = new Text[BackpackButtons.Length];
    /// <summary>
    /// A default until Fit measures the real overlay. Open hands _layout.Rows to Navigation before
    /// Fit runs.
    /// </summary>
    private static MarketplaceLayout _layout = MarketplaceLayout.For(1920f, 1080f);
    private static MarketplaceQuery _query = MarketplaceQuery.All;
    private static Canvas? _overlay;
    /// <summary>
    /// The component on the current overlay. ViewportDestroyed reacts only when handed this exact
    /// instance.
    /// </summary>
    private static MarketplaceViewportLifetime? _lifetime;
    private static Text? _status;
    private static Text? _empty;
    private static Text? _name;
    private static Text? _description;
    private static Text? _price;
    private static Text? _availability;
    private static Text? _priceLabel;
    private static Text? _priceHelp;
    private static Button? _close;
    private static Button? _signIn;
    private static Button? _refresh;
    private static Button? _next;
    private static Button? _action;
    private static Text? _detailsPageLabel;
    private static Text? _selectedKind;
    private static Button? _detailsPrevious;
    private static Button? _detailsNext;
    private static Text? _currency;
    private static Text? _page;
    private static Text? _querySummary;
    private static Text? _checked;
    private static Text? _hoverName;
    private static Text? _hoverDescription;
    private static Button? _previous;
    private static Button? _rarity;
    private static Button? _type;
    private static Button? _sort;
    private static Button? _apply;
    private static Button? _clear;
    private static Button? _cancelSignIn;
    private static Text? _salePrompt;
    private static Text? _saleItem;
    private static Text? _saleAmount;
    private static Button? _confirmSale;
    private static Button? _cancelSale;
    private static GameObject? _panel;
    private static GameObject? _detailsPanel;
    private static GameObject? _selectedPreview;
    private static GameObject? _hoverPanel;
    private static GameObject? _filterPanel;
    private static GameObject? _filterBackdrop;
    private static GameObject? _queryBacking;
    private static GameObject? _tablePanel;
    private static GameObject? _backpackPanel;
    private static Text? _backpackStatus;
    private static Text? _sellBlocker;
    private static GameObject? _dragGhost;
    private static Image? _dragIcon;
    private static MarketplaceDetailPages? _inlinePages;
    /// <summary>
    /// Index into _inlinePages.Pages. It is reset to 0 whenever whole-text native layout succeeds.
    /// </summary>
    private static int _detailsPage;
    /// <summary>
    /// This and the measurement fields below record the inputs of the last inline layout. Paint
    /// compares them with the current inputs to decide whether SetInlineDetails must run again.
    /// </summary>
    private static int _inlineCapacity;
    /// <summary>
    /// _backpackBuilt counts backpack cells created so far. _backpackShown is how many were active
    /// at the last paint, so PaintBackpack can hide cells beyond a smaller new count.
    /// </summary>
    private static int _backpackBuilt;
    private static int _backpackShown;
    private static string _backpackHoveredId = "";
    private static MarketplaceCard[] _cards = [];
    /// <summary>
    /// The callback Tick uses once Navigation reports a pending reload and the window is idle.
    /// Request clears it when it issues a request.
    /// </summary>
    private static System.Action<MarketplaceRequest>? _queuedReload;
    private static GameObject? _saleBackdrop;
    private static System.Func<string, Sprite?>? _localIcon;
    /// <summary>
    /// Generation and revision captured when a drag starts. DropBackpack checks and passes them, so
    /// a drop from an outdated backpack is refused.
    /// </summary>
    private static long _dragGeneration;
    private static long _dragRevision;
    /// <summary>
    /// Paint stores L.Revision here. Starting at -1 makes the first Tick after a language change,
    /// or before any paint, repaint everything.
    /// </summary>
    private static int _language = -1;
    private static InputField? _sellPrice;
    private static InputField? _search;
    private static MarketplaceTab _tab;
    private static Player? _player;
    /// <summary>
    /// The predicate given to Open. Setters, requests and Tick all call it; when it stops returning
    /// true, the setters and Tick close the window.
    /// </summary>
    private static System.Func<bool>? _isCurrent;
    /// <summary>
    /// The player id and world id captured at Open. Tick closes the window when either no longer
    /// matches, and both are reset to 0 by Close.
    /// </summary>
    private static long _character;
    private static long _world;
    /// <summary>
    /// Managed thread id recorded by Open. It is 0 until the first Open, which is why SetBusy and
    /// SetAuthenticationBusy return early before then instead of failing MainThread.
    /// </summary>
    private static int _thread;
    /// <summary>
    /// 0 means no checklist is open, 1 means the rarity checklist and 2 means the item type
    /// checklist. Any non-zero value makes Background false.
    /// </summary>
    private static int _filterKind;
    private static bool _connected;
    private static bool _signedIn;
    private static bool _catalogue;
    private static bool _busy;
    private static bool _authBusy;
    private static bool _lastTradeReady;
    private static bool _detailsReady;
    /// <summary>
    /// Set only inside ResetSaleDraft. FinishPriceEditing returns at once while it is set, so an
    /// end-edit callback reached during a reset does not finish the draft again.
    /// </summary>
    private static bool _resettingPrice;
    /// <summary>
    /// Paint shows both balances only when both are known; otherwise it shows "Coins: unavailable".
    /// </summary>
    private static long? _bank;
    private static long? _carried;
    private static int _selected = -1;
    private static int _hovered = -1;
    /// <summary>
    /// Ensures one hover inspection per hover. Hover and HoverBackpack clear it when a new item is
    /// entered.
    /// </summary>
    private static bool _hoverRequested;
    private static string _notice = "";
    /// <summary>
    /// Cursor from the last snapshot. An empty cursor disables the Next button.
    /// </summary>
    private static string _nextCursor = "";
    private static string _detailsId = "";
    private static string _lastChecked = "";
    private static MarketplaceSort _draftSort;
    private static bool _inlinePlain;
    private static bool _inlineWholeNative;
    private static bool _hoverPlain;
    private static bool _hoverLoading;
    private static int _inlineLanguage;
    private static float _inlineWidth;
    private static float _inlineAvailableHeight;
    private static float _hoverWidth;
    private static object? _inlineFont;
    private static object? _hoverFont;
    private static int _inlineFontSize;
    private static int _hoverFontSize;
    private static FontStyle _inlineFontStyle;
    private static FontStyle _hoverFontStyle;
    private static float _pixelWidth;
    private static float _pixelHeight;
    /// <summary>
    /// Next time Tick may poll NativeTransfersReady. Polling runs at most every 0.2 seconds while
    /// the language is unchanged.
    /// </summary>
    private static float _nextAvailability;
    /// <summary>
    /// Set 0.25 seconds after the pointer enters a row or cell. Tick sends the hover inspection
    /// only after this time.
    /// </summary>
    private static float _hoverDue;
    private static int _hoverLanguage = -1;
    private static string _inlineWholeText = "";
    private static string _hoverLayoutSource = "";
    private static string _hoverLayoutText = "";

    /// <summary>
    /// Callbacks wired by outside code. Each one is checked for null before use, and Dispose clears
    /// them all.
    /// </summary>
    internal static System.Action<MarketplaceRequest>? SignInRequested;
    internal static System.Action? CancelSignInRequested;
    internal static System.Action<MarketplaceRequest>? RefreshRequested;
    internal static System.Action<MarketplaceRequest>? NextPageRequested;
    internal static System.Action<MarketplaceActionRequest>? ActionRequested;
    internal static System.Action<long, MarketplaceTab, string>? InspectRequested;
    internal static System.Func<bool>? CanTrade;
    internal static System.Func<MarketplaceCardAction, bool>? CanTradeAction;

    /// <summary>
    /// True only when no trade is in flight, no checklist popup is open and no sale confirmation is
    /// pending. Requests, tab changes, paging, hover and most buttons require it.
    /// </summary>
    private static bool Background
    {
        get
        {
            return !_busy && _filterKind == 0 && !SaleConfirmation.Pending;
        }
    }

    internal static bool IsOpen
    {
        get
        {
            return _panel is not null && _panel.activeSelf;
        }
    }

    internal static bool OwnsInput =>
        IsOpen && InputLease.Held;

    internal static GameObject? InputOwner =>
        OwnsInput ? _panel : null;

    internal static long Generation =>
        Navigation.Generation;

    internal static int RequestLimit =>
        Navigation.Limit;

    /// <summary>
    /// On the Sell tab the selection comes from the backpack. On the other tabs it is the table row
    /// index, with -1 or an out-of-range index giving null.
    /// </summary>
    private static MarketplaceCard? SelectedCard
    {
        get
        {
            if (_tab == MarketplaceTab.Sell)
            {
                return Backpack.Selected?.Card;
            }

            return _selected < 0 || _selected >= _cards.Length ? null : _cards[_selected];
        }
    }

    private static MarketplaceCard? HoveredCard
    {
        get
        {
            if (_tab == MarketplaceTab.Sell)
            {
                return Backpack.Find(_backpackHoveredId)?.Card;
            }

            return _hovered < 0 || _hovered >= _cards.Length ? null : _cards[_hovered];
        }
    }

    /// <summary>
    /// A selected card whose action is anything other than List is checked through CanTradeAction.
    /// Every other case, including no selection or Sell listings, uses CanTrade. A missing callback
    /// means not ready, and any exception from either callback is treated as not ready.
    /// </summary>
    internal static bool NativeTransfersReady
    {
        get
        {
            try
            {
                var card = SelectedCard;
                if (card is not null && card.Action != MarketplaceCardAction.List && CanTradeAction is not null)
                {
                    return CanTradeAction(card.Action);
                }

                return CanTrade is not null && CanTrade();
            }
            catch
            {
                return false;
            }
        }
    }

    // At most one window appears.
    internal static bool Open(System.Func<bool> isCurrent)
    {
        // Refuses to open without a local player, a network instance and a predicate that
        // currently returns true. No state has changed when it returns false here.
        var player = Player.m_localPlayer;
        if (player == null || ZNet.instance == null || isCurrent == null || !isCurrent())
        {
            return false;
        }

        // Another open game or plugin window blocks opening; the player gets a top-left message
        // instead.
        if (PassiveTree.UI.TreeWindow.IsOpen || InventoryGui.IsVisible() ||
            Beyond.Plugin.Integration.MenuInput.OtherUi)
        {
            player.Message(MessageHud.MessageType.TopLeft,
                L.Text("Close other windows before opening the marketplace."));
            return false;
        }

        try
        {
            // Close releases any earlier lease and state. An overlay that still exists is
            // destroyed afterwards, so every open builds new widgets.
            Close();
            if (GUIManager.CustomGUIFront == null)
            {
                throw new InvalidOperationException("The native UI is not ready.");
            }
            if (_overlay != null)
            {
                DestroyView();
            }

            // From here on, only this thread passes MainThread, so replies must be delivered on
            // the thread that called Open.
            _thread = Environment.CurrentManagedThreadId;
            _player = player;
            _character = player.GetPlayerID();
            _world = ZNet.instance.GetWorldUID();
            _isCurrent = isCurrent;
            _tab = MarketplaceTab.Buy;
            _query = MarketplaceQuery.All;
            _draftSort = MarketplaceSort.Newest;
            DraftRarities.Clear();
            DraftTypes.Clear();
            // Balances, filters, queued reload and connection flags are reset, so nothing from an
            // earlier session shows before the first snapshot arrives.
            _bank = _carried = null;
            _lastChecked = "";
            _queuedReload = null;
            _busy = _catalogue = _signedIn = _connected = false;
            _notice = "";
            ClearCards();
            // Build leaves the overlay and panel inactive. They are activated before the lease is
            // taken and Navigation is opened, and Fit runs before Paint so the layout matches the
            // current screen.
            Build();
            _overlay!.gameObject.SetActive(true);
            _panel!.SetActive(true);
            InputLease.Acquire();
            Navigation.Open(_layout.Rows);
            Fit();
            Paint();
            // Puts UI focus on the Close button so keyboard and gamepad navigation start from a
            // known control.
            EventSystem.current?.SetSelectedGameObject(_close!.gameObject);
            // Starts loading the first page. Request still checks Background and the predicate,
            // and does nothing if they fail.
            if (RefreshRequested is not null)
            {
                Request(RefreshRequested, false);
            }
            return true;
        }
        catch (Exception exception)
        {
            Close();
            DestroyView();
            Beyond.Plugin.BeyondPlugin.Instance?.WarnForWorld(
                "Marketplace could not open: " + exception);
            player.Message(MessageHud.MessageType.TopLeft,
                L.Text("The marketplace is unavailable. Try again shortly."));
            return false;
        }
    }

    internal static void Close()
    {
        // Cancelled without a repaint because the panel is about to be hidden.
        CancelSaleConfirmation(false);
        try
        {
            // Focused input fields are deactivated before the panel is hidden, so no field keeps
            // keyboard focus on an inactive panel.
            if (_sellPrice != null && _sellPrice.isFocused)
            {
                _sellPrice.DeactivateInputField();
            }
            if (_search != null && _search.isFocused)
            {
                _search.DeactivateInputField();
            }
            if (_panel != null)
            {
                _panel.SetActive(false);
            }
            if (_overlay != null)
            {
                _overlay.gameObject.SetActive(false);
            }
        }
        finally
        {
            try
            {
                // The nested finally blocks release input blocking and reset state even if hiding
                // a widget throws. The widgets themselves stay built until Open or Dispose
                // destroys them.
                InputLease.Dispose();
            }
            finally
            {
                Navigation.Close();
                _queuedReload = null;
                _player = null;
                _isCurrent = null;
                _character = _world = 0;
                // ClearCards also drops the backpack, sale minimums, icon resolver, detail caches
                // and any drag. The tab, filters and thread id are left as they are.
                ClearCards();
                _notice = "";
                _busy = false;
            }
        }
    }

    internal static void Tick()
    {
        // Tick only does work while the panel is active.
        if (!IsOpen)
        {
            return;
        }

        try
        {
            var player = Player.m_localPlayer;
            // Any change of player object or id, a world change, death, teleport, cutscene,
            // another window, or the predicate turning false closes the window at once.
            if (player == null || player != _player || player.GetPlayerID() != _character ||
                ZNet.instance == null || ZNetScene.instance == null ||
                ZNet.instance.GetWorldUID() != _world ||
                player.IsDead() || player.IsTeleporting() || player.InCutscene() ||
                PassiveTree.UI.TreeWindow.IsOpen || InventoryGui.IsVisible() ||
                Beyond.Plugin.Integration.MenuInput.OtherUiExcept(_panel!) ||
                _isCurrent?.Invoke() != true)
            {
                Close();
                return;
            }
            // Escape or the gamepad B button closes one layer per press: first an active drag,
            // then an open checklist, and only then the window.
            if (UnityInput.Current.GetKeyDown(KeyCode.Escape) ||
                ZInput.GetButtonDown("JoyButtonB"))
            {
                Integration.MenuInput.ClosingWithEscape();
                if (Backpack.Dragging)
                {
                    CancelBackpackDrag();
                }
                else if (_filterKind != 0)
                {
                    CloseFilters();
                }
                else
                {
                    Close();
                }
                return;
            }
            // Inventory accelerator: only when the window may forward input to the game.
            if (Integration.MenuInput.CanForward(OwnsInput, player) &&
                InventoryGui.instance is not null)
            {
                // Both button states are cleared before opening the inventory, so the same press
                // is not read again this frame by other input handling.
                if (ZInput.GetButtonDown("Inventory") || ZInput.GetButtonDown("JoyButtonY"))
                {
                    ZInput.ResetButtonStatus("Inventory");
                    ZInput.ResetButtonStatus("JoyButtonY");
                    Close();
                    InventoryGui.instance.Show(null);
                    return;
                }
            }
            // A drag is cancelled while the application is not focused.
            if (!Application.isFocused)
            {
                CancelBackpackDrag();
            }
            // Fit returns early unless the pixel size changed, so it is cheap to run every frame.
            Fit();
            MarketplaceSaleStamp stamp;
            // A pending confirmation is dropped as soon as the sale can no longer be built, or the
            // rebuilt stamp no longer matches the one shown to the player.
            if (SaleConfirmation.Pending &&
                (!TrySaleAction(out stamp, out _) || !SaleConfirmation.Matches(stamp)))
            {
                CancelSaleConfirmation(true);
            }
            // Keeps creating backpack cells over several frames until the grid is complete,
            // repainting after each batch.
            if (_tab == MarketplaceTab.Sell && _backpackBuilt < Backpack.Width * Backpack.Rows)
            {
                GrowBackpackButtons();
                Paint();
            }
            // A reload queued while a trade, checklist or confirmation was active is sent on the
            // first idle frame.
            if (Navigation.ReloadPending && Background)
            {
                Request(_queuedReload ?? RefreshRequested, false);
            }
            // A hovered card without cached details triggers one inspection once the hover delay
            // has passed. Failures are swallowed, and PaintHover keeps the hover panel following
            // the pointer.
            if (Background && HoveredCard is { } hoveredCard)
            {
                if (!_hoverRequested && Time.unscaledTime >= _hoverDue &&
                    !DetailCache.ContainsKey(hoveredCard.Id))
                {
                    _hoverRequested = true;
                    try
                    {
                        InspectRequested?.Invoke(Navigation.Generation, _tab, hoveredCard.Id);
                    }
                    catch
                    {
                        // Details are optional; keep the live hover and page usable.
                    }
                }
                PaintHover();
            }
            // A language change forces a full repaint. Otherwise trade readiness is polled every
            // 0.2 seconds, and the window repaints only when it differs from the value the last
            // Paint used.
            if (_language != L.Revision)
            {
                Paint();
            }
            else if (Time.unscaledTime >= _nextAvailability)
            {
                _nextAvailability = Time.unscaledTime + 0.2f;
                if (_lastTradeReady != NativeTransfersReady)
                {
                    Paint();
                }
            }
        }
        catch (Exception exception)
        {
            Close();
            Beyond.Plugin.BeyondPlugin.Instance?.WarnForWorld(
                "Marketplace closed safely: " + exception);
        }
    }

    internal static bool SetStatus(long generation, string status)
    {
        // MainThread throws before anything else if called from another thread. After that, a
        // stale generation returns false without closing, and a false predicate closes the window.
        MainThread();
        if (!IsOpen || !Navigation.Accept(generation))
        {
            return false;
        }
        if (_isCurrent?.Invoke() != true)
        {
            Close();
            return false;
        }
        // The status passes through MarketplacePresentation.Plain with a limit of 240 before it is
        // stored; the return value is not used.
        MarketplacePresentation.Plain(status, 240);
        // An identical status returns true without repainting.
        if (_notice == status)
        {
            return true;
        }
        _notice = status;
        Paint();
        return true;
    }

    internal static bool SetSnapshot(MarketplaceSnapshot snapshot)
    {
        MainThread();
        if (snapshot == null || !IsOpen || !Navigation.Accept(snapshot.Generation))
        {
            return false;
        }
        if (_isCurrent?.Invoke() != true)
        {
            Close();
            return false;
        }
        // Cards are copied for the tab now shown. A change in connection, sign-in or catalogue
        // readiness cancels any pending sale confirmation before the new flags are stored.
        var cards = MarketplacePresentation.CopyCards(snapshot, _tab);
        if (_connected != snapshot.Connected || _signedIn != snapshot.SignedIn ||
            _catalogue != snapshot.CatalogueReady)
        {
            CancelSaleConfirmation(false);
        }
        _connected = snapshot.Connected;
        _signedIn = snapshot.SignedIn;
        _catalogue = snapshot.CatalogueReady;
        // Outside the Sell tab the table is replaced, so the row selection, its details and the
        // price field are reset. The Sell tab keeps its backpack selection.
        if (_tab != MarketplaceTab.Sell)
        {
            ResetDetails();
            _selected = -1;
            if (_sellPrice is not null)
            {
                _sellPrice.SetTextWithoutNotify("");
            }
        }
        _cards = cards;
        _nextCursor = snapshot.NextCursor;
        _notice = snapshot.Status;
        _bank = snapshot.BankCoins;
        _carried = snapshot.CarriedCoins;
        // Local wall-clock time, formatted HH:mm:ss with the invariant culture, for the "Checked"
        // label.
        _lastChecked = DateTime.Now.ToString("HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
        Paint();
        return true;
    }

    internal static bool SetBackpack(
        MarketplaceBackpackSnapshot snapshot,
        System.Func<string, Sprite?> localIcon)
    {
        MainThread();
        // Backpack replies count only on the Sell tab and for an accepted generation. The null
        // icon resolver check comes after these, so a stale reply with no resolver returns false
        // instead of throwing.
        if (snapshot == null || !IsOpen || _tab != MarketplaceTab.Sell ||
            !Navigation.Accept(snapshot.Generation))
        {
            return false;
        }
        if (_isCurrent?.Invoke() != true)
        {
            Close();
            return false;
        }
        if (localIcon == null)
        {
            throw new ArgumentNullException(nameof(localIcon));
        }

        var status = Backpack.Status != snapshot.Status;
        var iconChanged = !ReferenceEquals(_localIcon, localIcon);
        // When Apply reports a changed backpack, everything tied to the old contents is dropped:
        // the confirmation, minimums, details, drag and price draft.
        if (!Backpack.Apply(snapshot, out var changed))
        {
            return false;
        }
        _localIcon = localIcon;
        if (changed)
        {
            CancelSaleConfirmation(false);
            SaleMinimums.Clear();
            ResetDetails();
            CancelBackpackDrag();
            ResetSaleDraft();
        }
        // Large inventories materialise over several frames; Tick grows the remaining cells.
        var shown = _backpackBuilt;
        GrowBackpackButtons();
        // Repaints only when contents, status text, icon resolver, built cell count or language
        // changed.
        if (changed || status || iconChanged || shown != _backpackBuilt || _language != L.Revision)
        {
            Paint();
        }
        return true;
    }

    internal static bool SetBackpackMinimum(
        long generation, long revision, string cardId, int minimum, int requiredRift)
    {
        MainThread();
        // Minimums are accepted only for the current backpack generation and revision, for a card
        // whose action is List, for a value from 1 to 100,000,000, and for a required rift of 1,
        // 4, 7 or 9.
        if (!IsOpen || _tab != MarketplaceTab.Sell || !Navigation.Accept(generation) ||
            Backpack.Generation != generation || Backpack.Revision != revision ||
            Backpack.Find(cardId)?.Card.Action != MarketplaceCardAction.List ||
            minimum < 1 || minimum > 100_000_000 ||
            requiredRift != 1 && requiredRift != 4 && requiredRift != 7 && requiredRift != 9)
        {
            return false;
        }
        if (_isCurrent?.Invoke() != true)
        {
            Close();
            return false;
        }
        // A repeated identical answer is a no-op that returns true. A different answer for a known
        // id cancels any confirmation and is refused, so the first minimum stays.
        if (SaleMinimums.TryGetValue(cardId, out var previous))
        {
            if (previous.Minimum == minimum && previous.RequiredRift == requiredRift)
            {
                return true;
            }
            CancelSaleConfirmation(true);
            return false;
        }
        if (SaleMinimums.Count >= 512 && !SaleMinimums.ContainsKey(cardId))
        {
            return false;
        }
        SaleMinimums[cardId] = (minimum, requiredRift);
        // When a typed price is waiting and not being edited, it is finished again against the new
        // minimum and the field shows the resulting text.
        if (SelectedCard?.Id == cardId && !SaleDraft.Editing && SaleDraft.Digits.Length > 0)
        {
            SaleDraft.Finish(minimum, out _);
            SetPriceText(SaleDraft.DisplayText);
        }
        if (SelectedCard?.Id == cardId)
        {
            Paint();
        }
        return true;
    }

    /// <summary>
    /// Outside the Sell tab any price passes. On Sell, a known minimum and a valid draft price at
    /// or above it are both required. Example: with a minimum of 250, a price of 200 fails and 250
    /// passes.
    /// </summary>
    private static bool SalePriceAllowed(MarketplaceCard? card) =>
        _tab != MarketplaceTab.Sell ||
        card is not null && SaleMinimums.TryGetValue(card.Id, out var bound) &&
        SaleDraft.TryPrice(out var price) && price >= bound.Minimum;

    /// <summary>
    /// Maps the draft's problem to a message. The minimum message appears only once that card's
    /// minimum is known, and no problem gives an empty string.
    /// </summary>
    private static string SalePriceExplanation(MarketplaceCard? card) =>
        SaleDraft.Problem switch
        {
            MarketplacePriceProblem.Missing => L.Text("Enter a coin price."),
            MarketplacePriceProblem.Digits => L.Text("Use digits only."),
            MarketplacePriceProblem.Bounds => L.Format(
                "Enter a price from 1 to {0} coins.", Coins(100_000_000)),
            MarketplacePriceProblem.Minimum when card is not null &&
                SaleMinimums.TryGetValue(card.Id, out var bound) =>
                L.Format("Minimum price: {0} coins.", Coins(bound.Minimum)),
            _ => ""
        };

    internal static bool SetDetails(
        long generation, string cardId, string description,
        MarketplaceDamageProjection.Result? damage = null)
    {
        MainThread();
        if (!IsOpen || !Navigation.Accept(generation))
        {
            return false;
        }
        // Details are kept only for the card that is selected or hovered right now; replies for
        // other cards are refused.
        var selectedMatches = SelectedCard?.Id == cardId;
        var hoveredMatches = HoveredCard?.Id == cardId;
        if (!selectedMatches && !hoveredMatches)
        {
            return false;
        }
        if (_isCurrent?.Invoke() != true)
        {
            Close();
            return false;
        }
        // The description passes through MarketplacePresentation.Plain with a limit of 65,536
        // before use. An empty description then throws.
        MarketplacePresentation.Plain(description, 65_536);
        if (description.Length == 0)
        {
            throw new ArgumentException("Marketplace item details are empty.");
        }
        // Allows 512 cached entries on Sell, which matches the backpack cell limit, and PageSize
        // elsewhere. Ids already cached can always be replaced.
        var capacity = _tab == MarketplaceTab.Sell ? 512 : PageSize;
        if (DetailCache.Count >= capacity && !DetailCache.ContainsKey(cardId))
        {
            return false;
        }
        // A basic page split of the description, stored in the cache. The inline view may re-split
        // it with measured widths through SetInlineDetails.
        var pages = new MarketplaceDetailPages(description, 76, 16);
        DetailCache[cardId] = pages;
        // A reply without a projection removes an older projection, so the card never shows damage
        // from an earlier reply.
        if (damage is null)
        {
            DamageCache.Remove(cardId);
        }
        else
        {
            DamageCache[cardId] = damage;
        }
        // Only the selected card gets inline details. A hovered card picks up the cached text when
        // Paint calls PaintHover.
        if (selectedMatches)
        {
            _detailsId = cardId;
            _detailsReady = true;
            SetInlineDetails(description);
        }
        Paint();
        return true;
    }

    internal static bool SetBackpackDetails(
        long generation, long revision, string cardId, string description,
        MarketplaceDamageProjection.Result? damage = null)
    {
        MainThread();
        // Adds a Sell tab check and an exact backpack generation and revision match before the
        // general detail checks.
        return _tab == MarketplaceTab.Sell && Backpack.Generation == generation &&
            Backpack.Revision == revision && SetDetails(generation, cardId, description, damage);
    }

    internal static void SetBusy(bool busy)
    {
        // Before the first Open no thread is recorded, so the call is ignored.
        if (_thread == 0)
        {
            return;
        }
        MainThread();
        if (_busy == busy)
        {
            return;
        }
        // Entering the busy state hides the hover and cancels any confirmation and drag. While
        // busy, Background is false and most controls are disabled.
        _busy = busy;
        if (busy)
        {
            CancelSaleConfirmation(false);
            HideHover();
            CancelBackpackDrag();
        }
        if (IsOpen)
        {
            Paint();
        }
    }

    internal static void SetAuthenticationBusy(bool busy)
    {
        if (_thread == 0)
        {
            return;
        }
        MainThread();
        if (_authBusy == busy)
        {
            return;
        }
        // While authentication is busy, sign-in is disabled, cancel sign-in is shown and any
        // confirmation is cancelled.
        _authBusy = busy;
        if (busy)
        {
            CancelSaleConfirmation(false);
        }
        if (IsOpen)
        {
            Paint();
        }
    }

    private static void MainThread()
    {
        // Every reply setter calls this first, so replies from another thread throw instead of
        // touching Unity objects.
        if (Environment.CurrentManagedThreadId != _thread)
        {
            throw new InvalidOperationException(
                "Marketplace replies must be presented on the game thread.");
        }
    }

    internal static void RefreshFirstPage(System.Action<MarketplaceRequest> callback)
    {
        MainThread();
        if (!IsOpen)
        {
            return;
        }
        // The callback is kept as the queued reload. If Request cannot issue now because the
        // window is busy, Tick retries with it later.
        Navigation.QueueFirstPage();
        _queuedReload = callback;
        ClearCards();
        Request(callback, false);
    }

    private static void Request(System.Action<MarketplaceRequest>? callback, bool signIn)
    {
        // Nothing is sent while the window is closed or busy, the predicate is false, or the
        // callback is missing.
        if (!IsOpen || !Background || _isCurrent?.Invoke() != true || callback is null)
        {
            return;
        }
        // Sign-in reuses the current generation and cursor without issuing a new navigation step
        // or clearing cards. It is skipped while authentication is already busy, and failures are
        // only logged.
        if (signIn)
        {
            if (_authBusy)
            {
                return;
            }
            try
            {
                callback(new MarketplaceRequest(
                    Navigation.Generation, _tab, _query, Navigation.Cursor, Navigation.Limit));
            }
            catch (Exception exception)
            {
                BeyondPlugin.Instance?.WarnForWorld(
                    "Marketplace sign-in could not start: " + exception.GetBaseException().Message);
            }
            return;
        }
        // Navigation.TryIssue decides whether a request may go out and supplies its generation,
        // cursor and limit.
        if (!Navigation.TryIssue(Background, false, out var navigation))
        {
            return;
        }
        // Cards are cleared and "Loading" is painted before the callback runs. A failing callback
        // leaves an unavailable notice and a log entry instead of an exception.
        _queuedReload = null;
        _notice = L.Text("Loading marketplace…");
        ClearCards();
        Paint();
        try
        {
            callback(new MarketplaceRequest(
                navigation.Generation, _tab, _query, navigation.Cursor, navigation.Limit));
        }
        catch (Exception exception)
        {
            _notice = L.Text("The marketplace is unavailable. Try again shortly.");
            Paint();
            BeyondPlugin.Instance?.WarnForWorld(
                "Marketplace presentation request failed: " + exception.GetBaseException().Message);
        }
    }

    private static void SelectTab(int index)
    {
        // Tab changes are ignored while busy and for out-of-range indices.
        if (!Background || index < 0 || index >= Tabs.Length)
        {
            return;
        }
        CloseFilters(false);
        if (_search is not null && _search.isFocused)
        {
            _search.DeactivateInputField();
        }
        // The new tab starts on its first page with no cards. The refresh then loads it.
        _tab = (MarketplaceTab)index;
        Navigation.QueueFirstPage();
        ClearCards();
        _notice = "";
        Paint();
        if (RefreshRequested is not null)
        {
            Request(RefreshRequested, false);
        }
    }

    private static void ApplyQuery(bool clear)
    {
        // Filters apply only on the Buy tab, and only while idle.
        if (!Background || _tab != MarketplaceTab.Buy)
        {
            return;
        }
        try
        {
            // Clearing resets the draft rarities, types, sort and search box before the empty
            // query is built.
            if (clear)
            {
                DraftRarities.Clear();
                DraftTypes.Clear();
                _draftSort = MarketplaceSort.Newest;
                _search?.SetTextWithoutNotify("");
            }
            // MarketplaceQuery is built from the search text and draft sets. An ArgumentException
            // anywhere in this block leaves the previous query in place and shows a short notice.
            _query = new MarketplaceQuery(
                _search?.text ?? "", DraftRarities, DraftTypes, _draftSort);
            Navigation.QueueFirstPage();
            Request(RefreshRequested, false);
        }
        catch (ArgumentException)
        {
            _notice = L.Text("Use a shorter search without special formatting.");
            Paint();
        }
    }

    private static void Next()
    {
        // Navigation.Next gets the cursor from the last snapshot and decides whether the move is
        // allowed. The page itself is fetched through NextPageRequested.
        if (Background && Navigation.Next(_nextCursor))
        {
            Request(NextPageRequested, false);
        }
    }

    private static void Previous()
    {
        // Going back reloads through RefreshRequested at the cursor Navigation has moved back to.
        if (Background && Navigation.Previous())
        {
            Request(RefreshRequested, false);
        }
    }

    private static void ClearCards()
    {
        // Drops everything tied to loaded data: confirmation, details, filters, drag, backpack
        // contents, minimums, icon resolver, cards, selection, cursor and price draft.
        CancelSaleConfirmation(false);
        ResetDetails();
        CloseFilters(false);
        CancelBackpackDrag();
        Backpack.Clear();
        SaleMinimums.Clear();
        _localIcon = null;
        _cards = [];
        _selected = -1;
        _nextCursor = "";
        ResetSaleDraft();
    }

    /// <summary>
    /// With clearCache false, cached descriptions survive a selection change, so switching back to
    /// a card shows its details without a new request.
    /// </summary>
    private static void ResetDetails(bool clearCache = true)
    {
        _detailsReady = false;
        _detailsId = "";
        if (clearCache)
        {
            DetailCache.Clear();
            DamageCache.Clear();
        }
        HideHover();
        _inlinePages = null;
        _detailsPage = 0;
        _inlinePlain = _inlineWholeNative = false;
        _inlineWholeText = "";
        if (_selectedPreview is not null)
        {
            // The native card drawn in the selected preview is cleared with the rest of the inline
            // state.
            MarketplacePovHover.Clear(_selectedPreview.transform);
        }
    }

    private static void SelectCard(int slot)
    {
        // Row clicks are ignored while busy and for slots beyond the loaded cards.
        if (!Background || slot < 0 || slot >= _cards.Length)
        {
            return;
        }
        _selected = slot;
        SelectionChanged(_cards[slot]);
    }

    /// <summary>
    /// Shared by table clicks, backpack choice and drops. It cancels the confirmation, keeps caches
    /// but resets inline details, and resets the price draft.
    /// </summary>
    private static void SelectionChanged(MarketplaceCard? card)
    {
        CancelSaleConfirmation(false);
        ResetDetails(false);
        ResetSaleDraft();
        // A cached description is shown at once, and then no inspection is requested.
        if (card is not null && DetailCache.TryGetValue(card.Id, out var cached))
        {
            _detailsId = card.Id;
            _detailsReady = true;
            SetInlineDetails(cached.FullText);
        }
        Paint();
        if (card is null || _detailsReady)
        {
            return;
        }
        // An uncached selection asks for details. Failures leave a notice to refresh and a log
        // entry.
        try
        {
            InspectRequested?.Invoke(Navigation.Generation, _tab, card.Id);
        }
        catch (Exception exception)
        {
            _notice = L.Text("Item details are unavailable. Refresh to try again.");
            Paint();
            BeyondPlugin.Instance?.WarnForWorld(
                "Marketplace item inspection failed: " + exception.GetBaseException().Message);
        }
    }

    /// <summary>
    /// Sell and Listings actions do not need details. Buy and Deliveries actions are allowed only
    /// after details for exactly the selected card have arrived.
    /// </summary>
    private static bool DetailsAllowAction(MarketplaceCard? card) =>
        _tab is not MarketplaceTab.Buy and not MarketplaceTab.Deliveries ||
        card is not null && _detailsReady && _detailsId == card.Id;

    /// <summary>
    /// Whole-text native layout always counts as one page. No pages at all also counts as one.
    /// </summary>
    private static int InlinePageCount => _inlineWholeNative ? 1 : _inlinePages?.Pages.Count ?? 1;

    /// <summary>
    /// The arguments are the tab, whether the Sell price help row is needed, whether a Sell blocker
    /// message is shown, and whether the details pager is shown. The pager argument lets
    /// SetInlineDetails ask for line capacity both with and without the pager.
    /// </summary>
    private static MarketplaceContentLayout SelectedLayout(bool? pager = null) =>
        new MarketplaceContentLayout(
            _tab,
            _tab is MarketplaceTab.Sell &&
            SelectedCard is { } sale && (SaleMinimums.ContainsKey(sale.Id) ||
                                         SaleDraft.Problem != MarketplacePriceProblem.None),
            _tab is MarketplaceTab.Sell && SelectedBlocker(SelectedCard).Length > 0,
            pager ?? InlinePageCount > 1);
    private static string[] _rollPrefixes = [];
    private static int _rollLanguage = -1;

    /// <summary>
    /// Cached per language revision. Each localised range template is cut at its {0} placeholder,
    /// and the text before it is the prefix that marks roll lines. Example: "Range: {0}–{1}" gives
    /// "Range: ". A template starting with or lacking the placeholder is dropped.
    /// </summary>
    private static IReadOnlyList<string> RollPrefixes()
    {
        if (_rollLanguage != L.Revision)
        {
            _rollLanguage = L.Revision;
            _rollPrefixes = new[] { L.Text("Range: {0}–{1}") }.Select(value =>
            {
                var index = value.IndexOf("{0}", StringComparison.Ordinal);
                return index > 0 ? value[..index] : "";
            }).Where(value => value.Length > 0).ToArray();
        }
        return _rollPrefixes;
    }

    /// <summary>
    /// Measures text as one unwrapped line without rich text, with the label's own generation
    /// settings. Dividing by pixelsPerUnit turns the generator's pixel width into layout units.
    /// </summary>
    private static Func<string, float> PlainMeasurement(Text label)
    {
        var settings = label.GetGenerationSettings(Vector2.zero);
        settings.richText = false;
        settings.horizontalOverflow = HorizontalWrapMode.Overflow;
        settings.verticalOverflow = VerticalWrapMode.Overflow;
        var pixels = label.pixelsPerUnit;
        return value => label.cachedTextGeneratorForLayout.GetPreferredWidth(value, settings) /
            pixels;
    }

    private static void SetInlineDetails(
        string description, bool preservePage = false, bool plain = false)
    {
        // Two lines are reserved for a damage projection when one is cached for the selected card.
        var selectedDamage = SelectedCard is { } selected &&
            DamageCache.ContainsKey(selected.Id)
                ? 2
                : 0;
        // Capacity and available height are taken from the layout without the pager, for the first
        // page and for the whole-text fit.
        _inlineCapacity = SelectedLayout(false).DetailLines;
        _inlineAvailableHeight = SelectedLayout(false).SelectedHeight;
        _inlineWholeNative = false;
        _inlineWholeText = "";
        var cardWidth = _selectedPreview == null
            ? 0f
            : ((RectTransform)_selectedPreview.transform).rect.width;
        Func<string, float> measure;
        float width;
        // Native card measurement is tried first at font size 17 with the preview's width. When
        // plain is forced or measurement fails, the plain description label and its width are used
        // instead.
        if (!plain && _selectedPreview != null &&
            MarketplacePovHover.TryMeasurement(
                _selectedPreview.transform, cardWidth, 17f, out measure, out width))
        {
            _inlinePlain = false;
            _inlineWidth = cardWidth;
        }
        else
        {
            _inlinePlain = true;
            measure = PlainMeasurement(_description!);
            width = _description!.rectTransform.rect.width;
            _inlineWidth = width;
        }
        // The font, size, style, width and language recorded here are what Paint compares to
        // decide that this layout is stale.
        _inlineFont = _inlinePlain
            ? _description!.font
            : MarketplacePovHover.MeasurementFontKey(_selectedPreview!.transform);
        _inlineFontSize = _description!.fontSize;
        _inlineFontStyle = _description.fontStyle;
        _inlineLanguage = L.Revision;
        // The first page gets the capacity without the pager, and later pages the capacity with
        // it, each never below 8 lines. Example: capacities of 14 and 12 with a damage projection
        // give pages of 12 and 10 lines.
        var pages = MarketplaceDetailPages.ForMeasured(
            description,
            Math.Max(8, _inlineCapacity - selectedDamage),
            Math.Max(8, SelectedLayout(true).DetailLines - selectedDamage),
            RollPrefixes(),
            measure,
            width);
        _inlinePages = pages;
        // With preservePage, the current page is kept but clamped to the new page count; otherwise
        // layout restarts on page one.
        _detailsPage = preservePage ? Math.Min(_detailsPage, pages.Pages.Count - 1) : 0;
        // For native layout of descriptions up to 6000 characters, exact roll lines are rendered
        // as one card. TryWhole receives the rendered height, or NaN when rendering fails, and
        // succeeds when the card fits the available height; the text is then shown whole with no
        // pager.
        if (!_inlinePlain && SelectedCard is { } card && description.Length <= 6000 &&
            MarketplaceRollLayout.TryLines(description, RollPrefixes(), measure, width,
                out var exactLines))
        {
            var complete = string.Join("\n", exactLines);
            _inlineWholeNative = MarketplaceSelectedCardFit.TryWhole(
                complete,
                _inlineAvailableHeight,
                () => MarketplacePovHover.TryRender(
                    _selectedPreview!.transform,
                    ItemName(card),
                    complete,
                    null,
                    card.Rarity,
                    cardWidth,
                    17f,
                    out var exactHeight,
                    DamageCache.TryGetValue(card.Id, out var exactDamage)
                        ? exactDamage
                        : null)
                        ? exactHeight
                        : float.NaN);
            if (_inlineWholeNative)
            {
                _inlineWholeText = complete;
                _detailsPage = 0;
            }
        }
    }

    /// <summary>
    /// The first applicable message wins: the backpack entry's own blocked reason, then the
    /// no-selection hint, then sign-in, catalogue approval, connection and transfer readiness. An
    /// empty result means nothing blocks listing.
    /// </summary>
    private static string SelectedBlocker(MarketplaceCard? selected) =>
        Backpack.Selected?.BlockedReason is { Length: > 0 } reason
            ? reason
            : selected is null ? L.Text("[Your items stay in your backpack until listed.]") : !_signedIn
                ? L.Text("Sign in with Steam to list this item.")
                : !_catalogue
                    ? L.Text("Item trading is awaiting compatibility approval.")
                    : !_connected ? L.Text("The marketplace connection is not ready.")
                        : !NativeTransfersReady
                            ? L.Text("Native item transfers are not enabled.")
                            : "";

    private static void DetailsPage(int direction)
    {
        // Paging needs ready paged details that are not shown whole, an idle window and a step of
        // exactly -1 or +1. Steps past the first or last page are ignored.
        if (!IsOpen || !Background || !_detailsReady || _inlineWholeNative ||
            _inlinePages == null ||
            direction != -1 && direction != 1)
        {
            return;
        }
        var next = _detailsPage + direction;
        if (next < 0 || next >= _inlinePages.Pages.Count)
        {
            return;
        }
        _detailsPage = next;
        Paint();
    }

    private static void Act()
    {
        // Ignored while closed, busy, dragging, when the predicate is false or no action callback
        // is set.
        if (!IsOpen || !Background || Backpack.Dragging || _isCurrent?.Invoke() != true ||
            ActionRequested is null)
        {
            return;
        }
        // On Sell, pressing the action never submits directly. It finishes the price, builds a
        // stamp and opens the confirmation, with focus on Cancel. If the stamp cannot be built or
        // Begin refuses it, the window only repaints.
        if (_tab == MarketplaceTab.Sell)
        {
            FinishPriceEditing();
            _sellPrice?.DeactivateInputField();
            if (!TrySaleAction(out var stamp, out _) ||
                !SaleConfirmation.Begin(stamp))
            {
                Paint();
                return;
            }
            HideHover();
            CancelBackpackDrag();
            Paint();
            EventSystem.current?.SetSelectedGameObject(_cancelSale!.gameObject);
            return;
        }
        var selected = SelectedCard;
        // Other tabs must pass the same checks Paint uses to enable the button. A refusal only
        // repaints, and a valid request is submitted at once.
        if (!DetailsAllowAction(selected) ||
            !SalePriceAllowed(selected) ||
            !MarketplacePresentation.TryAction(
                Navigation.Generation,
                _tab,
                selected,
                SaleDraft.CanonicalPriceText,
                _connected,
                _signedIn,
                _catalogue,
                NativeTransfersReady,
                _busy,
                out var request))
        {
            Paint();
            return;
        }
        SubmitAction(request);
    }

    private static bool TrySaleAction(
        out MarketplaceSaleStamp stamp, out MarketplaceActionRequest request)
    {
        stamp = default;
        request = default;
        var card = SelectedCard;
        // Every condition the confirmation relies on is rechecked here: idle window, same player,
        // world and character, live predicate, a listable selected card from the current backpack,
        // a known minimum and a valid price. MarketplacePresentation.TryAction must also build the
        // request.
        if (!IsOpen || _busy || _filterKind != 0 || _authBusy ||
            _tab != MarketplaceTab.Sell || Backpack.Dragging ||
            _player == null || Player.m_localPlayer != _player ||
            _player.GetPlayerID() != _character ||
            ZNet.instance == null || ZNet.instance.GetWorldUID() != _world ||
            _player.IsDead() || _player.IsTeleporting() || _player.InCutscene() ||
            _isCurrent?.Invoke() != true || ActionRequested is null ||
            card is null || card.Action != MarketplaceCardAction.List ||
            Backpack.Generation != Navigation.Generation ||
            !ReferenceEquals(Backpack.Selected?.Card, card) ||
            !DetailsAllowAction(card) ||
            !SalePriceAllowed(card) ||
            !SaleMinimums.TryGetValue(card.Id, out var bound) ||
            !SaleDraft.TryPrice(out var price) ||
            !MarketplacePresentation.TryAction(Navigation.Generation, _tab, card,
                SaleDraft.CanonicalPriceText, _connected, _signedIn, _catalogue,
                NativeTransfersReady, _busy, out request))
        {
            return false;
        }
        // The stamp captures the player, predicate, card, ids, generation, backpack and draft
        // revisions, price, minimum and rift. Tick and Paint compare a fresh stamp with it through
        // Matches, so any change cancels the confirmation.
        stamp = new MarketplaceSaleStamp(
            _player, _isCurrent, card, _character, _world, Navigation.Generation,
            Backpack.Revision, SaleDraft.Revision, card.Id, price,
            bound.Minimum, bound.RequiredRift);
        return stamp.Valid;
    }

    private static void ConfirmSale()
    {
        if (!SaleConfirmation.Pending)
        {
            return;
        }
        // The stamp is rebuilt at confirm time and must be consumed by the pending confirmation.
        // The confirmation closes either way, and only an accepted stamp submits the listing.
        var accepted = TrySaleAction(out var submittedStamp, out var request) &&
                       SaleConfirmation.Consume(submittedStamp);
        CancelSaleConfirmation(false);
        if (!accepted)
        {
            _notice = L.Text("The listing was not submitted. Check the selected item, price and trading status.");
            Paint();
            return;
        }
        SubmitAction(request);
    }

    private static void CancelSaleConfirmation(bool repaint = true)
    {
        // Captures whether a confirmation was pending before cancelling. Only in that case, with
        // repaint requested and the window open, does it repaint and move focus back to the action
        // button.
        var pending = SaleConfirmation.Pending;
        SaleConfirmation.Cancel();
        if (_saleBackdrop is not null)
        {
            _saleBackdrop.SetActive(false);
        }
        if (pending && repaint && IsOpen)
        {
            Paint();
            EventSystem.current?.SetSelectedGameObject(_action!.gameObject);
        }
    }

    private static void SubmitAction(MarketplaceActionRequest request)
    {
        // Busy is set and painted before the callback runs, so the controls are already locked
        // during it. It stays set until outside code calls SetBusy(false), unless the callback
        // throws, which clears it and shows a notice.
        var request_action = ActionRequested;
        if (request_action is null)
        {
            return;
        }
        _busy = true;
        HideHover();
        Paint();
        try
        {
            request_action(request);
        }
        catch (Exception exception)
        {
            _busy = false;
            _notice = L.Text("The trade could not continue. Refresh to check its current state.");
            Paint();
            BeyondPlugin.Instance?.WarnForWorld(
                "Marketplace selected action failed: " + exception.GetBaseException().Message);
        }
    }

    internal static void BeginPriceEditing()
    {
        if (!IsOpen || !Background || _tab != MarketplaceTab.Sell || SelectedCard is null)
        {
            return;
        }
        // Switches the field to the raw digits. On the first edit the caret moves to the end of
        // the digits.
        var firstEdit = !SaleDraft.Editing;
        SaleDraft.BeginEdit();
        SetPriceText(SaleDraft.Digits);
        if (firstEdit && _sellPrice is not null)
        {
            _sellPrice.caretPosition = SaleDraft.Digits.Length;
        }
        Paint();
    }

    internal static void FinishPriceEditing()
    {
        if (_resettingPrice || !IsOpen || _tab != MarketplaceTab.Sell || _sellPrice is null)
        {
            return;
        }
        // The draft is finished against the card's minimum when known, and the field shows the
        // resulting display text. A change in the draft revision cancels any confirmation built on
        // the old price.
        var before = SaleDraft.Revision;
        int? minimum = null;
        var selectedCard = SelectedCard;
        if (selectedCard is not null && SaleMinimums.TryGetValue(selectedCard.Id, out var bound))
        {
            minimum = bound.Minimum;
        }
        SaleDraft.Finish(minimum, out _);
        SetPriceText(SaleDraft.DisplayText);
        if (before != SaleDraft.Revision)
        {
            CancelSaleConfirmation(false);
        }
        Paint();
    }

    private static void PriceChanged(string value)
    {
        if (!IsOpen || _tab != MarketplaceTab.Sell)
        {
            return;
        }
        // Change reports whether the draft changed. A changed draft invalidates a pending
        // confirmation.
        if (SaleDraft.Change(value))
        {
            CancelSaleConfirmation(false);
        }
        Paint();
    }

    private static void ResetSaleDraft()
    {
        // The flag keeps FinishPriceEditing out while the field is deactivated and cleared, and
        // the finally block always lowers it.
        _resettingPrice = true;
        try
        {
            _sellPrice?.DeactivateInputField();
            SaleDraft.Clear();
            SetPriceText("");
        }
        finally
        {
            _resettingPrice = false;
        }
    }

    private static void SetPriceText(string value)
    {
        var field = _sellPrice;
        if (field == null)
        {
            return;
        }
        // The validator is detached while text is set from code, so display text is written as
        // given instead of being filtered character by character. It is restored in the finally
        // block.
        var validator = field.onValidateInput;
        field.onValidateInput = null;
        try
        {
            field.SetTextWithoutNotify(value);
        }
        finally
        {
            field.onValidateInput = validator;
        }
    }

    internal static void Hover(int slot, bool entered)
    {
        // Leaving a row hides the hover only if that row is still the hovered one, so a late exit
        // from an old row does not hide a newer hover.
        if (!entered)
        {
            if (_hovered == slot)
            {
                HideHover();
            }
            return;
        }
        if (!IsOpen || !Background || slot < 0 || slot >= _cards.Length)
        {
            return;
        }
        _hovered = slot;
        // Entering resets the one-shot request flag and starts the 0.25 second delay before Tick
        // asks for details.
        _hoverDue = Time.unscaledTime + 0.25f;
        _hoverRequested = false;
        PaintHover();
    }

    private static void HideHover()
    {
        // Clears both hover sources and the cached layout source, so the next hover lays out
        // again.
        _hovered = -1;
        _backpackHoveredId = "";
        _hoverRequested = false;
        _hoverLayoutSource = "";
        if (_hoverPanel != null)
        {
            MarketplacePovHover.Clear(_hoverPanel.transform);
            _hoverPanel.SetActive(false);
        }
    }

    private static void PaintHover()
    {
        // The hover is hidden while the window is busy or has no hovered card.
        if (_hoverPanel == null || _panel == null || !Background)
        {
            if (_hoverPanel != null)
            {
                _hoverPanel.SetActive(false);
            }
            return;
        }
        var card = HoveredCard;
        if (card is null)
        {
            _hoverPanel.SetActive(false);
            return;
        }
        _hoverName!.text = ItemName(card);
        _hoverName.color = RarityColor(card.Rarity);
        _hoverPanel.SetActive(true);
        // Cached full details are preferred over the card's own short description.
        var source = DetailCache.TryGetValue(card.Id, out var pages)
            ? pages.FullText
            : card.Description;
        // The hover text is laid out again when its source, language, loading state, measured
        // font, size, style or width changed. Each relayout first retries native rendering.
        if (_hoverLayoutSource != source ||
            _hoverLanguage != L.Revision ||
            _hoverLoading != (pages is null) ||
            _hoverFont != (_hoverPlain
                ? _hoverDescription!.font
                : MarketplacePovHover.MeasurementFontKey(_hoverPanel.transform)) ||
            _hoverFontSize != _hoverDescription!.fontSize ||
            _hoverFontStyle != _hoverDescription.fontStyle ||
            _hoverWidth != (_hoverPlain
                ? _hoverDescription.rectTransform.rect.width
                : 640f))
        {
            _hoverPlain = false;
            LayoutHover(source, pages is null);
        }
        _hoverDescription!.text = _hoverLayoutText;
        var hoverHeight = 500f;
        float required = 0;
        // The native card is rendered at width 640 with font size 18. A card taller than 868
        // units, or a failed render, falls back to the plain labels with a plain layout.
        var rendered = !_hoverPlain && MarketplacePovHover.TryRender(
            _hoverPanel.transform, _hoverName.text, _hoverDescription.text, _tab is MarketplaceTab.Sell ? LocalIcon(card.Id) : null,
            card.Rarity, 640f, 18f, out required,
            DamageCache.TryGetValue(card.Id, out var damage) ? damage : null);
        const float availableHeight = 868f;
        if (rendered && required > availableHeight)
        {
            rendered = false;
        }
        if (!rendered && !_hoverPlain)
        {
            _hoverPlain = true;
            LayoutHover(source, pages is null);
            _hoverDescription.text = _hoverLayoutText;
        }
        MarketplacePovHover.SetVisible(_hoverPanel.transform, rendered);
        if (rendered)
        {
            hoverHeight = Mathf.Max(100f, required);
        }
        _hoverName.gameObject.SetActive(!rendered);
        _hoverDescription.gameObject.SetActive(!rendered);
        _hoverPanel.GetComponent<Image>().enabled = !rendered;
        // The pointer is converted to panel-local coordinates centred on the panel, then moved to
        // top-left coordinates 18 units down and right of the pointer. X is clamped to 16..784 and
        // Y to 16..(884 − height). Example: pointer at the panel centre with a 500-unit card gives
        // x 738 and y clamped to 384.
        RectTransformUtility.ScreenPointToLocalPointInRectangle(
            (RectTransform)_panel.transform, UnityInput.Current.mousePosition, null,
            out var pointer);
        Place((RectTransform)_hoverPanel.transform,
            Mathf.Clamp(pointer.x + Width / 2f + 18f,
                16f, Width - 656f),
            Mathf.Clamp(Height / 2f - pointer.y + 18f,
                16f, Height - hoverHeight - 16f),
            640f, hoverHeight);
        _hoverPanel.transform.SetAsLastSibling();
    }

    private static void LayoutHover(
        string source, bool loading)
    {
        _hoverLayoutSource = source;
        _hoverLanguage = L.Revision;
        _hoverLoading = loading;
        Func<string, float> measure;
        float width;
        // Native measurement at width 640 is used unless plain layout is already chosen or the
        // measurement fails.
        if (_hoverPlain || !MarketplacePovHover.TryMeasurement(
                _hoverPanel!.transform, 640f, 18f, out measure, out width))
        {
            _hoverPlain = true;
            measure = PlainMeasurement(_hoverDescription!);
            width = _hoverDescription!.rectTransform.rect.width;
        }
        _hoverFont = _hoverPlain
            ? _hoverDescription!.font
            : MarketplacePovHover.MeasurementFontKey(_hoverPanel!.transform);
        _hoverFontSize = _hoverDescription!.fontSize;
        _hoverFontStyle = _hoverDescription.fontStyle;
        _hoverWidth = _hoverPlain ? _hoverDescription.rectTransform.rect.width : 640f;
        // A measured roll-line preview is preferred, with the basic HoverPreview as fallback. A
        // note is appended when details are still loading, or when the preview is incomplete.
        if (!MarketplaceRollLayout.TryPreview(
                source, RollPrefixes(), measure, width, out var preview, out var incomplete))
        {
            preview = MarketplaceDetailPages.HoverPreview(source, out incomplete);
        }
        _hoverLayoutText = preview +
            (loading
                ? "\n\n" + L.Text("[Loading full item details…]")
                : incomplete
                    ? "\n\n" + L.Text("[Select the item to read all properties.]")
                    : "");
    }

    private static void PaintSelected(MarketplaceCard? selected)
    {
        if (_selectedPreview == null)
        {
            return;
        }
        var selectedLayout = SelectedLayout();
        var rendered = false;
        // The native card is used only when it renders and its required height fits the selected
        // area.
        if (selected != null && !_inlinePlain)
        {
            rendered = MarketplacePovHover.TryRender(
                _selectedPreview.transform, _name!.text, _description!.text, null, selected.Rarity,
                ((RectTransform)_selectedPreview.transform).rect.width, 17f, out var required,
                DamageCache.TryGetValue(selected.Id, out var damage) ? damage : null) &&
                MarketplacePovHoverText.Fits(required, selectedLayout.SelectedHeight);
        }
        else if (selected == null)
        {
            MarketplacePovHover.Clear(_selectedPreview.transform);
        }
        // When the native card cannot be used, the details are laid out again in plain mode,
        // keeping the page, and the label shows the current plain page.
        if (!rendered && !_inlinePlain && _inlinePages is not null)
        {
            SetInlineDetails(
                _inlinePages.FullText,
                true,
                true);
            _description!.text = _inlinePages.Pages[_detailsPage];
            PaintContentGeometry();
        }
        // Either the native card is visible or the plain name, description and background image
        // are, never both. The rarity and type line shows only for plain display of a card with a
        // rarity.
        MarketplacePovHover.SetVisible(_selectedPreview.transform, rendered);
        _selectedPreview.GetComponent<Image>().enabled = !rendered;
        _name!.gameObject.SetActive(!rendered);
        _description!.gameObject.SetActive(!rendered);
        _selectedKind!.gameObject.SetActive(!rendered && selected is not null && selected.Rarity.Length != 0);
    }

    /// <summary>
    /// Unknown rarity ids show a dash.
    /// </summary>
    private static string RarityName(string value) =>
        value switch
        {
            "common" => L.Text("Common"),
            "magic" => L.Text("Magic"),
            "rare" => L.Text("Rare"),
            "unique" => L.Text("Unique"),
            "legendary" => L.Text("Legendary"),
            _ => "—"
        };

    /// <summary>
    /// Common and unknown rarities share the muted colour.
    /// </summary>
    private static Color RarityColor(string value) =>
        value switch
        {
            "magic" => new Color(0.45f, 0.70f, 1.00f),
            "rare" => Gold,
            "unique" => new Color(1.00f, 0.57f, 0.25f),
            "legendary" => new Color(0.81f, 0.53f, 1.00f),
            _ => Muted
        };

    private static string TypeName(string value)
    {
        // A linear search by id over the known equipment types. An unknown id shows a dash.
        var type = MarketplaceEquipmentTypes.Definitions.FirstOrDefault(type =>
            type.Id == value);
        return type is null ? "—" : L.Text(type.Name);
    }

    private static Sprite? LocalIcon(string id)
    {
        // Exceptions from the outside icon resolver become a missing icon.
        try
        {
            return _localIcon?.Invoke(id);
        }
        catch
        {
            return null;
        }
    }

    internal static void ChooseBackpack(long generation, long revision, string id)
    {
        // Choices are accepted only from cells painted with the current generation and backpack
        // revision, and only when Backpack.Select takes the id.
        if (!IsOpen || !Background || _tab != MarketplaceTab.Sell ||
            !Navigation.Accept(generation) || Backpack.Revision != revision ||
            _isCurrent?.Invoke() != true ||
            !Backpack.Select(id))
        {
            return;
        }
        SelectionChanged(Backpack.Selected?.Card);
    }

    internal static void HoverBackpack(long generation, long revision, string id, bool entered)
    {
        // Leaving a cell hides the hover only if that id is still the hovered one.
        if (!entered)
        {
            if (_backpackHoveredId == id)
            {
                HideHover();
            }
            return;
        }
        // Entering a cell is checked against the current generation and revision, and the id must
        // still be in the backpack.
        if (!IsOpen || !Background || _tab != MarketplaceTab.Sell ||
            !Navigation.Accept(generation) || Backpack.Revision != revision ||
            Backpack.Find(id) is null)
        {
            return;
        }
        _backpackHoveredId = id;
        _hoverDue = Time.unscaledTime + 0.25f;
        _hoverRequested = false;
        PaintHover();
    }

    internal static bool BeginBackpackDrag(
        long generation, long revision, string id, Vector2 position)
    {
        // Backpack.BeginDrag must accept the generation, revision and id, or nothing changes.
        if (!IsOpen || !Background || _tab != MarketplaceTab.Sell ||
            !Navigation.Accept(generation) || _isCurrent?.Invoke() != true ||
            !Backpack.BeginDrag(generation, revision, id))
        {
            return false;
        }
        // The generation and revision are remembered for DropBackpack. Text fields lose focus and
        // the hover is hidden for the whole drag.
        _dragGeneration = generation;
        _dragRevision = revision;
        HideHover();
        _sellPrice?.DeactivateInputField();
        _search?.DeactivateInputField();
        // The ghost shows the item's local icon, or no image when none resolves, and is moved to
        // the top of the panel's children.
        _dragIcon!.sprite = LocalIcon(id);
        _dragIcon.enabled = _dragIcon.sprite != null;
        _dragGhost!.SetActive(true);
        _dragGhost.transform.SetAsLastSibling();
        MoveBackpackDrag(position);
        return true;
    }

    internal static void MoveBackpackDrag(Vector2 position)
    {
        // Nothing moves without an active drag, or when the screen point cannot be mapped into the
        // panel.
        if (!Backpack.Dragging || _panel == null || _dragGhost == null ||
            !RectTransformUtility.ScreenPointToLocalPointInRectangle(
                (RectTransform)_panel.transform, position, null, out var local))
        {
            return;
        }
        // The 64-unit ghost sits 12 units down and right of the pointer and is clamped inside the
        // 1440 × 900 panel. Example: the pointer at the panel centre places it at x 732, y 462.
        const float size = 64f;
        Place((RectTransform)_dragGhost.transform,
            Mathf.Clamp(local.x + Width / 2f + 12f, 0f, Width - size),
            Mathf.Clamp(Height / 2f - local.y + 12f, 0f, Height - size),
            size, size);
    }

    internal static void DropBackpack()
    {
        // Any failed check cancels the drag instead of dropping it.
        if (!IsOpen || !Background || _tab != MarketplaceTab.Sell ||
            !Navigation.Accept(_dragGeneration) || _isCurrent?.Invoke() != true)
        {
            CancelBackpackDrag();
            return;
        }
        // Backpack.Drop checks the drag's own generation and revision. Only a successful move
        // updates the selection and its details.
        var moved = Backpack.Drop(_dragGeneration, _dragRevision);
        CancelBackpackDrag();
        if (moved)
        {
            SelectionChanged(Backpack.Selected?.Card);
        }
    }

    internal static void CancelBackpackDrag()
    {
        // Cancelling is also used as a plain reset, even when no drag is active.
        Backpack.CancelDrag();
        _dragGeneration = _dragRevision = 0;
        if (_dragGhost is not null)
        {
            _dragGhost.SetActive(false);
        }
    }

    private static Image LocalImage(Transform parent, string name)
    {
        // The image ignores raycasts, so icons never catch clicks meant for the cell button under
        // them.
        var game = new GameObject(name, typeof(RectTransform), typeof(Image)) { layer = 5 };
        game.transform.SetParent(parent, false);
        var image = game.GetComponent<Image>();
        image.raycastTarget = false;
        image.preserveAspect = true;
        return image;
    }

    // The visible panel is fixed at 1440x900 and scales with its overlay canvas.
    private static void BuildBackpack()
    {
        _backpackPanel = Box(_panel!.transform, "Local marketplace backpack",
            MarketplaceVisualStyle.Panel);
        // The starting placement matches the table panel; PaintContentGeometry later moves and
        // sizes both with the selected layout.
        Place((RectTransform)_backpackPanel.transform, 24f, 240f, 856f, 588f);
        MarketplaceVisualStyle.Frame(_backpackPanel, MarketplaceVisualStyle.Border);
        MarketplaceVisualStyle.Rule(_backpackPanel.transform, 24f, 74f, 808f, MarketplaceVisualStyle.Border);
        Label(_backpackPanel.transform, L.Text("Your backpack"), 24, Gold, 24f, 10f, 700f, 28f, true);
        _backpackStatus = Label(_backpackPanel.transform, "", 16, Muted, 24f, 42f, 808f, 28f);
        _backpackStatus.fontStyle = FontStyle.Italic;
        // A new panel has no cells, so both counters restart and Tick or SetBackpack grows the
        // grid again.
        _backpackBuilt = _backpackShown = 0;
    }

    // The shield covers the fixed marketplace panel.
    private static void BuildSaleConfirmation()
    {
        _saleBackdrop = Box(_panel!.transform, "Marketplace listing confirmation shield",
            new Color(0f, 0f, 0f, 0.12f));
        // The shield covers the whole panel and catches raycasts. Its button has no click
        // listener, so clicks outside the popup are absorbed without closing it.
        Place((RectTransform)_saleBackdrop.transform, 0f, 0f, Width, Height);
        var shieldImage = _saleBackdrop.GetComponent<Image>();
        shieldImage.raycastTarget = true;
        var shield = _saleBackdrop.AddComponent<Button>();
        shield.targetGraphic = shieldImage;
        shield.transition = Selectable.Transition.None;
        shield.navigation = new UnityEngine.UI.Navigation { mode = UnityEngine.UI.Navigation.Mode.None };
        var confirmation = Box(
            _saleBackdrop.transform, "Confirm selected stack price",
            MarketplaceVisualStyle.Popup);
        Place((RectTransform)confirmation.transform, 132f, 336f, 640f, 248f);
        MarketplaceVisualStyle.Frame(confirmation, MarketplaceVisualStyle.GoldBorder);
        _salePrompt = Label(confirmation.transform, "", 24, Gold, 24f, 18f, 592f, 34f, true);
        _saleItem = Label(confirmation.transform, "", 21, Ink, 24f, 62f, 592f, 58f);
        _saleAmount = Label(confirmation.transform, "", 28, Gold, 24f, 126f, 592f, 40f);
        // Cancel closes and repaints, while Confirm runs ConfirmSale, which checks the sale again
        // before submitting.
        _cancelSale = Button(confirmation.transform, L.Text("Cancel"),
            () => CancelSaleConfirmation(), 24f, 190f, 276f, 38f);
        _confirmSale = Button(confirmation.transform, L.Text("Confirm listing"),
            ConfirmSale, 324f, 190f, 292f, 38f);
        MarketplaceVisualStyle.Tint(_confirmSale, MarketplaceVisualStyle.Primary, true, false);
        _saleBackdrop.SetActive(false);
    }

    private static void GrowBackpackButtons()
    {
        // Cells are only built while the backpack panel exists and the Sell tab is shown.
        if (_backpackPanel is null || _tab != MarketplaceTab.Sell)
        {
            return;
        }
        // At least one cell is built per call, and at most 16, stopping early once 2 ms have
        // passed. Example: an 8 × 8 backpack needs at least four calls at 16 cells each.
        var target = Math.Min(BackpackButtons.Length, Backpack.Width * Backpack.Rows);
        var stepped = 0;
        var sliceStarted = Time.realtimeSinceStartup;
        while (_backpackBuilt < target && (stepped == 0 || stepped < 16 &&
               Time.realtimeSinceStartup - sliceStarted < 0.002f))
        {
            stepped++;
            var slot = _backpackBuilt++;
            // Cells get an empty click action. The attached MarketplaceBackpackCellInput carries
            // the generation, revision and id that PaintBackpack writes onto it.
            var button = BackpackButtons[slot] = Button(_backpackPanel.transform, "", () => {}, 0f, 0f, 74f, 74f);
            button.gameObject.AddComponent<MarketplaceBackpackCellInput>();
            BackpackIcons[slot] = LocalImage(button.transform, "Local backpack item icon");
            BackpackAmounts[slot] = Label(button.transform, "", 16, Color.white, 2f, 48f, 68f, 22f);
            BackpackAmounts[slot].alignment = TextAnchor.LowerRight;
            BackpackAmounts[slot].resizeTextForBestFit = true;
            BackpackAmounts[slot].resizeTextMinSize = 10;
            BackpackAmounts[slot].resizeTextMaxSize = 16;
        }
    }

    private static void PaintBackpack(bool background)
    {
        if (_backpackPanel is null)
        {
            return;
        }
        // The backpack and the table share the same area, and only one of them is active.
        var shown = _tab == MarketplaceTab.Sell;
        _backpackPanel.SetActive(shown);
        if (_tablePanel is not null)
        {
            _tablePanel.SetActive(!shown);
        }
        if (!shown)
        {
            return;
        }
        // The backpack counts as loaded only when its generation matches the current navigation
        // and it has a width. Until then an 8 × 4 placeholder layout and a reading message are
        // used.
        var loaded = Backpack.Generation == Navigation.Generation && Backpack.Width > 0;
        _backpackStatus!.text = !loaded
            ? L.Text("[Reading your local backpack…]")
            : Backpack.Status.Length > 0
                ? Backpack.Status
                : L.Text("[Select an item, or drag it into the sale slot.]");

        var layout = new MarketplaceBackpackLayout(
            loaded ? Backpack.Width : 8,
            loaded ? Backpack.Rows : 4,
            new MarketplaceContentLayout(_tab, true, true, true).Height);
        var cellCount = loaded ? Math.Min(_backpackBuilt, Backpack.Width * Backpack.Rows) : 0;
        // The loop runs up to the larger of the new and the previous shown count, so cells left
        // over from a bigger grid are hidden.
        for (var index = 0; index < Math.Max(cellCount, _backpackShown); index++)
        {
            var column = index % layout.Columns;
            var row = index / layout.Columns;
            var button = BackpackButtons[index];
            var visible = index < cellCount;
            button.gameObject.SetActive(visible);
            if (!visible)
            {
                continue;
            }
            Place((RectTransform)button.transform,
                layout.X(column), layout.Y(row), layout.Side, layout.Side);
            var cell = Backpack.At(column, row);
            var input = button.GetComponent<MarketplaceBackpackCellInput>();
            // Each cell's input carries the current generation, revision and item id back to
            // ChooseBackpack, HoverBackpack and the drag calls. An empty cell gets an empty id and
            // is not interactable.
            input.Generation = Navigation.Generation;
            input.Revision = Backpack.Revision;
            input.Id = cell?.Card.Id ?? "";
            button.interactable = background && cell is not null;
            var selectedCell = cell?.Card.Id == Backpack.SelectedId;
            var unavailableCell = cell?.Dimmed ?? false;
            MarketplaceVisualStyle.Tint(
                button,
                unavailableCell ? UnavailableCell :
                selectedCell ? MarketplaceVisualStyle.Selected : MarketplaceVisualStyle.Cell,
                false,
                selectedCell);
            if (unavailableCell && !selectedCell)
            {
                button.GetComponent<MarketplaceButtonVisual>().Frame.color = UnavailableBorder;
            }
            var icon = BackpackIcons[index];
            icon.sprite = cell is null ? null : LocalIcon(cell.Card.Id);
            icon.enabled = icon.sprite != null;
            icon.color = unavailableCell ? UnavailableIcon : Color.white;
            // The icon inset is 12% of the cell side, capped at 6 units. Example: a 40-unit cell
            // gets an inset of 4.8 and a 30.4-unit icon.
            var iconInset = Math.Min(6f, layout.Side * 0.12f);
            Place(icon.rectTransform, iconInset, iconInset,
                layout.Side - iconInset * 2f, layout.Side - iconInset * 2f);
            var amount = BackpackAmounts[index];
            // Stack counts show only above one, and the count label is hidden on cells smaller
            // than 28 units.
            amount.text = cell?.Card.Stack > 1 ? Coins(cell.Card.Stack) : "";
            amount.color = unavailableCell ? Muted : Color.white;
            amount.gameObject.SetActive(layout.Side >= 28f);
            Place(amount.rectTransform,
                2f, Math.Max(0f, layout.Side - 24f),
                Math.Max(1f, layout.Side - 6f),
                Math.Min(22f, layout.Side));
        }
        _backpackShown = cellCount;
    }

    private static void OpenFilters(int kind)
    {
        // Only kind 1 (rarities) or 2 (item types) on the Buy tab, and only while idle.
        if (!IsOpen || !Background || _tab != MarketplaceTab.Buy || kind is < 1 or > 2)
        {
            return;
        }
        HideHover();
        CancelBackpackDrag();
        if (_search is not null && _search.isFocused)
        {
            _search.DeactivateInputField();
        }
        CloseFilters(false);
        // Any earlier popup is destroyed before a new one is built, so choice buttons are always
        // new.
        if (_filterBackdrop != null)
        {
            UnityEngine.Object.Destroy(_filterBackdrop);
        }
        ChoiceButtons.Clear();
        _filterKind = kind;
        var rarities = kind == 1;
        // A full-overlay backdrop closes the popup when clicked. The popup panel has its own
        // listener-free button, so clicks inside it do not reach the backdrop.
        _filterBackdrop = Box(_overlay!.transform, "Marketplace filter dismiss area",
            new Color(0f, 0f, 0f, 0.16f));
        var backdrop = (RectTransform)_filterBackdrop.transform;
        backdrop.anchorMin = Vector2.zero;
        backdrop.anchorMax = Vector2.one;
        backdrop.offsetMin = backdrop.offsetMax = Vector2.zero;
        var backdropImage = _filterBackdrop.GetComponent<Image>();
        backdropImage.raycastTarget = true;
        var backdropButton = _filterBackdrop.AddComponent<Button>();
        backdropButton.targetGraphic = backdropImage;
        backdropButton.transition = Selectable.Transition.None;
        backdropButton.navigation = new UnityEngine.UI.Navigation { mode = UnityEngine.UI.Navigation.Mode.None };
        backdropButton.onClick.AddListener(CloseFilters);
        _filterPanel = Box(_filterBackdrop.transform, "Marketplace filter checklist",
            MarketplaceVisualStyle.Popup);
        var filterImage = _filterPanel.GetComponent<Image>();
        filterImage.raycastTarget = true;
        var filterButton = _filterPanel.AddComponent<Button>();
        filterButton.targetGraphic = filterImage;
        filterButton.transition = Selectable.Transition.None;
        filterButton.navigation = new UnityEngine.UI.Navigation { mode = UnityEngine.UI.Navigation.Mode.None };
        MarketplaceVisualStyle.Frame(_filterPanel, MarketplaceVisualStyle.GoldBorder);
        PlaceFilters();

        var selected = rarities ? DraftRarities : DraftTypes;
        Button(_filterPanel.transform, L.Text("All"), () =>
        {
            selected.Clear();
            PaintChoices();
        }, 16f, 14f, 106f, 32f);
        Button(_filterPanel.transform, L.Text("Done"), CloseFilters, rarities ? 192f : 1052f, 14f, 112f, 32f);
        // The types grid uses 17 rows per column with columns 384 units apart. Example: option 20
        // sits in column 1, row 3, at x 400 and y 133.
        var options = rarities
            ? MarketplaceQuery.RarityIds.Select(id => (Value: id, Name: RarityName(id))).ToArray()
            : MarketplaceEquipmentTypes.AffixCapableDefinitions
                .Select(value => (Value: value.Id, Name: L.Text(value.Name))).ToArray();
        for (var index = 0; index < options.Length; index++)
        {
            var id = options[index].Value;
            // Each option toggles its id in the draft set: Add returning false means the id was
            // present, so it is removed.
            var choice = Button(_filterPanel.transform, "", () =>
            {
                if (!selected.Add(id))
                {
                    selected.Remove(id);
                }
                PaintChoices();
            }, rarities ? 16 : 16 + (index / 17) * 384, 58 + (rarities ? index * 32 : (index % 17) * 25),
            rarities ? 288 : 374, rarities ? 30 : 24);
            ChoiceButtons.Add(choice);
            var painted = choice.GetComponentInChildren<Text>();
            painted.fontSize = 17;
            painted.resizeTextMinSize = 15;
            painted.resizeTextMaxSize = 17;
        }
        PaintChoices();
        Paint();
        // Focus goes to the first option for keyboard and gamepad use.
        if (ChoiceButtons.Count > 0)
        {
            EventSystem.current?.SetSelectedGameObject(ChoiceButtons[0].gameObject);
        }
    }

    private static void PaintChoices()
    {
        var rarities = _filterKind == 1;
        // The option list is rebuilt in the same order as in OpenFilters, so button index and
        // option index line up.
        var options = rarities
            ? MarketplaceQuery.RarityIds.Select(id => (Value: id, Name: RarityName(id))).ToArray()
            : MarketplaceEquipmentTypes.AffixCapableDefinitions
                .Select(value => (Value: value.Id, Name: L.Text(value.Name))).ToArray();
        var selected = rarities ? DraftRarities : DraftTypes;
        for (var index = 0; index < ChoiceButtons.Count && index < options.Length; index++)
        {
            ChoiceButtons[index].GetComponentInChildren<Text>().text =
                (selected.Contains(options[index].Value) ? "[x] " : "[ ] ") + options[index].Name;
            PaintButton(ChoiceButtons[index], selected.Contains(options[index].Value));
        }
    }

    private static void CloseFilters() =>
        CloseFilters(true);

    private static void CloseFilters(bool repaint)
    {
        // The popup is only hidden here; OpenFilters destroys it when a new one opens.
        _filterKind = 0;
        if (_filterPanel != null)
        {
            _filterPanel.SetActive(false);
        }
        if (_filterBackdrop != null)
        {
            _filterBackdrop.SetActive(false);
        }
        if (repaint && _panel != null)
        {
            Paint();
        }
    }

    private static void PlaceFilters()
    {
        if (_filterPanel == null || _filterKind == 0)
        {
            return;
        }
        var rarities = _filterKind == 1;
        var width = rarities ? 320f : 1180f;
        var height = rarities ? 286f : 500f;
        // The viewport is converted to canvas units by the layout scale. The popup uses a top-left
        // pivot relative to the panel centre and is clamped 12 units inside the viewport. Example:
        // the rarity popup in a 1440 × 900 unit viewport lands at left −304, top 252.
        var pixelWidth = _pixelWidth / _layout.Scale;
        var pixelHeight = _pixelHeight / _layout.Scale;
        const float padding = 12f;
        var left = Math.Max(-pixelWidth / 2f + padding, Math.Min(
            (rarities ? 416f : 130f) - Width / 2f,
            pixelWidth / 2f - width - padding));
        var top = Math.Max(-pixelHeight / 2f + height + padding, Math.Min(
            252f,
            pixelHeight / 2f - padding));
        var rect = (RectTransform)_filterPanel.transform;
        rect.anchorMax = rect.anchorMin = new Vector2(0.5f, 0.5f);
        rect.pivot = new Vector2(0f, 1f);
        rect.anchoredPosition = new Vector2(left, top);
        rect.sizeDelta = new Vector2(width, height);
    }

    private static void Build()
    {
        // The overlay draws in screen space at sorting order 2001 with its own raycaster.
        var overlayObject = new GameObject("Beyond marketplace viewport",
            typeof(RectTransform), typeof(Canvas), typeof(GraphicRaycaster)) { layer = 5 };
        _lifetime = overlayObject.AddComponent<MarketplaceViewportLifetime>();
        _overlay = overlayObject.GetComponent<Canvas>();
        _overlay.renderMode = RenderMode.ScreenSpaceOverlay;
        _overlay.sortingOrder = 2001;

        _panel = Box(overlayObject.transform, "Beyond marketplace",
            MarketplaceVisualStyle.Backing);
        MarketplaceVisualStyle.Background(_panel);
        Label(_panel.transform, L.Text("Beyond Market"), 30, Gold, 24f, 18f, 650f, 40f, true);
        var balance = Box(_panel.transform, "Marketplace balance", MarketplaceVisualStyle.Panel);
        Place((RectTransform)balance.transform, 828f, 18f, 456f, 40f);
        MarketplaceVisualStyle.Frame(balance, MarketplaceVisualStyle.Border);
        _currency = Label(_panel.transform, "", 18, Gold, 840f, 24f, 432f, 32f);
        _close = Button(_panel.transform, L.Text("Close"), Close, 1296f, 20f, 120f, 36f);
        _status = Label(_panel.transform, "", 18, Muted, 24f, 62f, 1392f, 30f);
        MarketplaceVisualStyle.Rule(_panel.transform, 24f, 96f, 1392f, MarketplaceVisualStyle.GoldBorder);

        for (var index = 0; index < Tabs.Length; index++)
        {
            var slot = index;
            Tabs[index] = Button(_panel.transform, "", () => SelectTab(slot),
                24f + 352f * index, 102f, 336f, 38f);
            TabUnderlines[index] = MarketplaceVisualStyle.Rule(
                Tabs[index].transform, 12f, 35f, 312f, Gold);
            TabUnderlines[index].rectTransform.sizeDelta = new Vector2(312f, 2f);
        }
        _queryBacking = Box(_panel.transform, "Buy search and filters",
            MarketplaceVisualStyle.Panel);
        Place((RectTransform)_queryBacking.transform, 18f, 148f, 1404f, 84f);
        MarketplaceVisualStyle.Frame(_queryBacking, MarketplaceVisualStyle.Border);
        _search = TextInput(_panel.transform, L.Text("Search item name"), 64, false,
            24f, 154f, 380f, 36f);
        _rarity = Button(_panel.transform, "", () => OpenFilters(1), 416f, 154f, 174f, 36f);
        _type = Button(_panel.transform, "", () => OpenFilters(2), 602f, 154f, 238f, 36f);
        // Sort cycles through three values. Example: the third value wraps back to the first. Only
        // the draft changes; the query uses it after Apply filters.
        _sort = Button(_panel.transform, "", () =>
        {
            if (!Background || _tab != MarketplaceTab.Buy)
            {
                return;
            }
            _draftSort = (MarketplaceSort)(((int)_draftSort + 1) % 3);
            Paint();
        }, 852f, 154f, 226f, 36f);
        _apply = Button(_panel.transform, L.Text("Apply filters"), () => ApplyQuery(false), 1090f, 154f, 144f, 36f);
        _clear = Button(_panel.transform, L.Text("Clear filters"), () => ApplyQuery(true), 1246f, 154f, 170f, 36f);
        _querySummary = Label(_panel.transform, "", 16, Muted, 24f, 202f, 1392f, 26f);
        _querySummary.fontStyle = FontStyle.Italic;
        var tablePanel = Box(_panel.transform, "Marketplace table",
            MarketplaceVisualStyle.Panel);
        _tablePanel = tablePanel;
        Place((RectTransform)tablePanel.transform, 24f, 240f, 856f, 588f);
        MarketplaceVisualStyle.Frame(tablePanel, MarketplaceVisualStyle.Border);
        MarketplaceVisualStyle.Rule(tablePanel.transform, 8f, 27f, 840f, MarketplaceVisualStyle.Border);
        Label(tablePanel.transform, L.Text("Item"), 16, Muted, 12f, 3f, 240f, 24f);
        Label(tablePanel.transform, L.Text("Rarity"), 16, Muted, 264f, 3f, 92f, 24f);
        Label(tablePanel.transform, L.Text("Item type"), 16, Muted, 366f, 3f, 180f, 24f);
        Label(tablePanel.transform, L.Text("Quality / level"), 16, Muted, 558f, 3f, 112f, 24f);
        Label(tablePanel.transform, L.Text("Price"), 16, Gold, 690f, 3f, 154f, 24f);
        for (var index = 0; index < Rows.Length; index++)
        {
            var slot = index;
            // Each row selects its slot index. MarketplaceRowHover gets the same index for hover
            // events.
            var row = Button(tablePanel.transform, "", () => SelectCard(slot),
                0f, 28f + index * 28f, 856f, 27f);
            Rows[index] = row;
            row.gameObject.AddComponent<MarketplaceRowHover>().Slot = index;
            RowNames[index] = Label(row.transform, "", 19, Ink, 12f, 2f, 240f, 25f);
            RowRarities[index] = Label(row.transform, "", 18, Muted, 264f, 2f, 92f, 25f);
            RowTypes[index] = Label(row.transform, "", 18, Muted, 366f, 2f, 180f, 25f);
            RowLevels[index] = Label(row.transform, "", 18, Muted, 558f, 2f, 112f, 25f);
            RowPrices[index] = Label(row.transform, "", 19, Gold, 690f, 2f, 154f, 25f);
            RowPrices[index].alignment = TextAnchor.MiddleRight;
        }
        _empty = Label(tablePanel.transform, "", 23, Muted, 32f, 180f, 928f, 160f);
        BuildBackpack();

        var details = Box(_panel.transform, "Selected marketplace item", MarketplaceVisualStyle.Panel);
        _detailsPanel = details;
        Place((RectTransform)details.transform, 904f, 240f, 512f, 588f);
        MarketplaceVisualStyle.Frame(details, MarketplaceVisualStyle.Border);
        details.GetComponent<Image>().raycastTarget = true;
        // The details panel catches raycasts and carries the drop target used when a backpack item
        // is dragged onto it.
        details.AddComponent<MarketplaceBackpackDropTarget>();
        _selectedPreview = Box(details.transform, "Selected item visual card",
            MarketplaceVisualStyle.Popup);
        // RectMask2D clips the native card drawn inside the selected preview to its rectangle.
        _selectedPreview.AddComponent<RectMask2D>();
        _name = Label(details.transform, "", 22, Gold, 28f, 20f, 456f, 64f);
        _name.alignment = TextAnchor.MiddleCenter;
        _name.resizeTextForBestFit = true;
        _name.resizeTextMinSize = 16;
        _name.resizeTextMaxSize = 22;
        _selectedKind = Label(details.transform, "", 16, Muted, 28f, 86f, 456f, 20f);
        _selectedKind.alignment = TextAnchor.MiddleCenter;
        _description = Label(details.transform, "", 17, Ink, 28f, 110f, 456f, 294f);
        _description.lineSpacing = 1f;
        _description.alignment = TextAnchor.UpperCenter;
        _sellBlocker = Label(details.transform, "", 16, Muted,
            18f, 264f, 476f, 46f);
        _sellBlocker.resizeTextForBestFit = true;
        _sellBlocker.resizeTextMinSize = 14;
        _sellBlocker.resizeTextMaxSize = 17;
        _detailsPrevious = Button(
            details.transform, L.Text("Previous"), () => DetailsPage(-1),
            18f, 414f, 76f, 28f);
        _detailsNext = Button(
            details.transform, L.Text("Next"), () => DetailsPage(1),
            418f, 414f, 76f, 28f);
        _detailsPageLabel = Label(
            details.transform, "", 16, Muted, 100f, 418f, 312f, 24f);
        _detailsPageLabel.alignment = TextAnchor.MiddleCenter;
        _price = Label(details.transform, "", 28, Gold, 128f, 420f, 366f, 34f);
        _priceLabel = Label(details.transform, L.Text("Coin price"), 16, Gold,
            18f, 420f, 100f, 34f);
        _sellPrice = TextInput(details.transform, L.Text("Coin price"), 16, true,
            128f, 420f, 366f, 34f);
        _priceHelp = Label(details.transform, "", 16, Muted,
            18f, 470f, 476f, 40f);
        _priceHelp.fontStyle = FontStyle.Italic;
        _action = Button(details.transform, "", Act, 18f, 524f, 476f, 44f);
        var nav = Box(_panel.transform, "Marketplace navigation and account",
            MarketplaceVisualStyle.Panel);
        Place((RectTransform)nav.transform, 18f, 838f, 1404f, 62f);
        MarketplaceVisualStyle.Frame(nav, MarketplaceVisualStyle.Border);
        _previous = Button(_panel.transform, L.Text("Previous"), Previous, 24f, 844f, 120f, 36f);
        _page = Label(_panel.transform, "", 18, Muted, 156f, 850f, 104f, 28f);
        _next = Button(_panel.transform, L.Text("Next"), Next, 272f, 844f, 120f, 36f);
        _refresh = Button(_panel.transform, L.Text("Refresh"), () =>
        {
            Request(RefreshRequested, false);
        }, 412f, 844f, 132f, 36f);
        _checked = Label(_panel.transform, "", 16, Muted, 564f, 852f, 340f, 26f);
        _signIn = Button(_panel.transform, L.Text("Sign in with Steam"), () =>
        {
            Request(SignInRequested, true);
        }, 1194f, 844f, 222f, 36f);
        _cancelSignIn = Button(_panel.transform, L.Text("Cancel sign-in"), () =>
        {
            CancelSignInRequested?.Invoke();
        }, 928f, 844f, 254f, 36f);
        _availability = Label(_panel.transform, "", 16, Muted, 24f, 882f, 1392f, 18f);
        _availability.fontStyle = FontStyle.Italic;

        _hoverPanel = Box(_panel.transform, "Approved item preview",
            MarketplaceVisualStyle.Popup);
        Place((RectTransform)_hoverPanel.transform, 0f, 0f, 640f, 500f);
        _hoverName = Label(_hoverPanel.transform, "", 23, Gold, 24f, 18f, 592f, 52f);
        _hoverDescription = Label(_hoverPanel.transform, "", 18, Ink, 24f, 76f, 592f, 408f);
        _hoverPanel.SetActive(false);

        _dragGhost = Box(_panel.transform, "Local item selection drag",
            MarketplaceVisualStyle.Selected);
        var dragged = LocalImage(_dragGhost.transform, "Local dragged item icon");
        _dragIcon = dragged;
        Place(dragged.rectTransform, 4f, 4f, 56f, 56f);
        _dragGhost.SetActive(false);

        BuildSaleConfirmation();
        // These buttons get the plain button tint on every paint.
        _quietButtons = [_close, _rarity, _type, _sort, _clear, _previous, _next,
                          _refresh, _cancelSignIn, _detailsPrevious, _detailsNext];

        // Everything stays inactive until Open activates it. Zeroing the pixel size makes the next
        // Fit apply the layout even on an unchanged screen.
        _panel.SetActive(false);
        overlayObject.SetActive(false);
        _pixelWidth = _pixelHeight = 0f;
    }

    private static void Paint()
    {
        if (_panel == null)
        {
            return;
        }
        _language = L.Revision;
        // Paint rechecks the pending confirmation first, so nothing below shows a confirmation for
        // a sale that is no longer valid.
        if (SaleConfirmation.Pending &&
            (!TrySaleAction(out var stampAfterPaint, out _) ||
             !SaleConfirmation.Matches(stampAfterPaint)))
        {
            CancelSaleConfirmation(false);
        }
        var buy = _tab == MarketplaceTab.Buy;
        var sell = _tab == MarketplaceTab.Sell;
        if (!buy)
        {
            CloseFilters(false);
        }
        var background = Background;
        // Inline details are laid out again when capacity, height, language, font, size, style or
        // width changed. Plain mode is kept only when the language is unchanged.
        if (_inlinePages != null &&
            (_inlineCapacity != SelectedLayout(false).DetailLines ||
             _inlineAvailableHeight !=
                 SelectedLayout(false).SelectedHeight ||
             _inlineLanguage != L.Revision ||
             _inlineFont !=
                 (_inlinePlain
                     ? _description!.font
                     : MarketplacePovHover.MeasurementFontKey(
                         _selectedPreview!.transform)) ||
             _inlineFontSize != _description!.fontSize ||
             _inlineFontStyle != _description.fontStyle ||
             _inlineWidth != (_inlinePlain
                 ? _description!.rectTransform.rect
                     .width
                 : _selectedPreview == null
                     ? 0f
                     : ((RectTransform)_selectedPreview.transform).rect
                         .width)))
        {
            SetInlineDetails(
                _inlinePages.FullText, true,
                _inlineLanguage == L.Revision && _inlinePlain);
        }
        PaintContentGeometry();
        for (var index = 0; index < Tabs.Length; index++)
        {
            var active = index == (int)_tab;
            var painted = Tabs[index].GetComponentInChildren<Text>();
            painted.text = L.Text(TabCaptions[index]);
            painted.fontStyle = active ? FontStyle.Bold : FontStyle.Normal;
            Tabs[index].interactable = background;
            TabUnderlines[index].gameObject.SetActive(active);
            MarketplaceVisualStyle.Tint(Tabs[index], active ? MarketplaceVisualStyle.Selected :
                MarketplaceVisualStyle.ButtonFill, false, active);
        }
        _close!.interactable = _filterKind == 0;
        // A notice wins. Otherwise the first unmet state shows, in the order connection,
        // catalogue, sign-in, and then the default hint.
        _status!.text = _notice.Length > 0 ? _notice : !_connected
            ? L.Text("The marketplace is unavailable.")
            : !_catalogue ? L.Text("Compatible item trading is being prepared.")
            : !_signedIn ? L.Text("Sign in to view your listings and deliveries.")
            : L.Text("Choose an item to inspect.");
        _currency!.text = _bank.HasValue && _carried.HasValue
            ? L.Format("Bank: {0}  |  Carried: {1}", Coins(_bank.Value), Coins(_carried.Value))
            : L.Text("Coins: unavailable");

        // Search and filter controls are shown only on Buy, and are usable only while idle.
        if (_search is not null)
        {
            if (!buy && _search.isFocused)
            {
                _search.DeactivateInputField();
            }
            _search.gameObject.SetActive(buy);
            _search.interactable = background && buy;
        }
        _rarity!.gameObject.SetActive(buy);
        _type!.gameObject.SetActive(buy);
        _sort!.gameObject.SetActive(buy);
        _apply!.gameObject.SetActive(buy);
        _clear!.gameObject.SetActive(buy);
        _sort.interactable = _apply.interactable =
            _clear.interactable = background && buy;
        _rarity.interactable = _type.interactable = background && buy;
        _rarity.GetComponentInChildren<Text>().text =
            DraftRarities.Count == 0 ? L.Text("Rarity: All") : L.Format("Rarities: {0}", DraftRarities.Count);
        _type.GetComponentInChildren<Text>().text =
            DraftTypes.Count == 0 ? L.Text("Item type: All") : L.Format("Item types: {0}", DraftTypes.Count);
        _sort.GetComponentInChildren<Text>().text = _draftSort switch
        {
            MarketplaceSort.PriceAscending => L.Text("Price: low to high"),
            MarketplaceSort.PriceDescending => L.Text("Price: high to low"),
            _ => L.Text("Newest first")
        };
        _querySummary!.text = L.Text("[Search and both checklists apply together. Empty checklists include all. Press Apply filters.]");
        _querySummary.gameObject.SetActive(buy);
        _queryBacking?.SetActive(buy);
        PaintBackpack(background);

        for (var index = 0; index < Rows.Length; index++)
        {
            // Rows beyond the loaded cards, or beyond the layout's row count, are hidden.
            var shown = index < _cards.Length && index < _layout.Rows;
            Rows[index].gameObject.SetActive(shown);
            if (!shown)
            {
                continue;
            }
            var card = _cards[index];
            Rows[index].interactable = background;
            RowNames[index].text = ItemName(card);
            RowNames[index].color = RarityColor(card.Rarity);
            RowRarities[index].text = RarityName(card.Rarity);
            RowRarities[index].color = RarityColor(card.Rarity);
            RowTypes[index].text = TypeName(card.ItemType);
            // Shows quality and item level as "quality / level", or a dash when quality is zero or
            // less.
            RowLevels[index].text = card.Quality <= 0 ? "—" : $"{card.Quality} / {card.ItemLevel}";
            RowPrices[index].text = sell ? "—" : Coins(card.Price);
            MarketplaceVisualStyle.Tint(Rows[index], index == _selected
                ? MarketplaceVisualStyle.Selected
                : index % 2 == 0 ? MarketplaceVisualStyle.RowEven
                : MarketplaceVisualStyle.RowOdd, false, index == _selected);
        }
        _empty!.gameObject.SetActive(_cards.Length == 0);
        _empty.text = !_connected
            ? L.Text("No marketplace data is loaded.")
            : !buy && !_signedIn
                ? L.Text("Sign in to view this page.")
                : sell ? L.Text("No compatible items are available to list.")
                : L.Text("No items match this page.");

        var selected = SelectedCard;
        _name!.text = selected != null ? ItemName(selected) : sell
            ? L.Text("Choose an item to sell") : buy ? L.Text("Choose an item to buy") :
            _tab == MarketplaceTab.Listings ? L.Text("Choose one of your listings") : L.Text("Choose a delivery");
        _name.color = selected is null ? Gold : RarityColor(selected.Rarity);
        _selectedKind!.text = selected is null ? ""
            : RarityName(selected.Rarity) + " · " + TypeName(selected.ItemType);
        _sellBlocker!.text = SelectedBlocker(selected);
        _sellBlocker.gameObject.SetActive(sell && _sellBlocker.text.Length > 0);

        // The description comes, in order, from whole native text, the current inline page, and
        // the card's own description.
        _description!.text = selected is null
            ? L.Text("Select an item to see its properties.")
            : _inlineWholeNative
                ? _inlineWholeText
                : _inlinePages?.Pages[_detailsPage] ?? selected.Description;
        // PaintSelected may switch to plain layout and rewrite the description label with the
        // current page.
        PaintSelected(selected);
        _price!.text = selected is null ? "" : L.Format("{0} coins", Coins(selected.Price));
        _price.gameObject.SetActive(!sell);
        _priceLabel!.gameObject.SetActive(true);
        if (_sellPrice is not null)
        {
            _sellPrice.gameObject.SetActive(sell);
            _sellPrice.interactable = background && selected is not null;
        }
        var priceExplanation = sell ? SalePriceExplanation(selected) : "";
        // A problem message wins. Otherwise the Sell tab shows the known minimum and the
        // 100,000,000 maximum.
        _priceHelp!.text = priceExplanation.Length > 0 ? priceExplanation
            : sell && selected is not null && SaleMinimums.TryGetValue(
                selected.Id, out var actualBound) ?
                 L.Format("[Minimum: {0} coins. Maximum: {1} coins.]",
                     Coins(actualBound.Minimum), Coins(100_000_000)) : "";
        _priceHelp.gameObject.SetActive(_priceHelp.text.Length > 0);
        _action!.GetComponentInChildren<Text>().text = selected?.Action == MarketplaceCardAction.PayReservation
                ? L.Text("Pay reserved item")
                : buy ? L.Text("Buy selected item") : sell
                    ? L.Text("List stack for sale")
                    : _tab == MarketplaceTab.Listings ? L.Text("Cancel listing") : L.Text("Collect delivery");
        // The readiness used for this paint is stored, so Tick can repaint when it changes.
        _lastTradeReady = NativeTransfersReady;
        // Uses the same checks as Act, plus no drag, so the button is enabled only when pressing
        // it can submit or confirm.
        _action.interactable = background && DetailsAllowAction(selected) &&
            ActionRequested is not null && !Backpack.Dragging &&
            SalePriceAllowed(selected) &&
            MarketplacePresentation.TryAction(
                Navigation.Generation,
                _tab,
                selected,
                SaleDraft.CanonicalPriceText,
                _connected,
                _signedIn,
                _catalogue,
                _lastTradeReady,
                _busy,
                out _);

        _previous!.gameObject.SetActive(!sell);
        _next!.gameObject.SetActive(!sell);
        _page!.gameObject.SetActive(!sell);
        _previous.interactable = background && Navigation.CanPrevious &&
            RefreshRequested is not null;
        _next.interactable = background && Navigation.CanNext &&
            _connected && _nextCursor.Length > 0 && NextPageRequested is not null;
        _page.text = L.Format("Page {0}", Navigation.Page);
        _refresh!.interactable = background && RefreshRequested is not null;
        _checked!.text = _lastChecked.Length == 0 ? "" : L.Format("Checked {0}", _lastChecked);
        _signIn!.interactable = background && SignInRequested is not null && !_signedIn &&
            !_authBusy;
        // Cancel sign-in shows only while authentication is busy and the player is not signed in.
        _cancelSignIn!.gameObject.SetActive(CancelSignInRequested is not null && !_signedIn &&
            _authBusy);
        _cancelSignIn.interactable = _filterKind == 0 && !SaleConfirmation.Pending;
        // The availability hint depends on busy, connection, sign-in and readiness. On Sell it is
        // hidden behind a blocker message unless transfers are ready.
        _availability!.text = _busy ? L.Text("[Finishing the current trade.]")
            : _authBusy || !_connected ? "" : !_signedIn ? L.Text("[Sign in with Steam to buy or sell.]")
            : !_catalogue || !_lastTradeReady ? ""
            : L.Text("[Prices use your Beyond bank, then carried coins.]");
        _availability.gameObject.SetActive(_availability.text.Length > 0 &&
            (_busy || !sell || _sellBlocker!.text.Length == 0 || _lastTradeReady));

        var detailPages = InlinePageCount;
        _detailsPrevious!.gameObject.SetActive(detailPages > 1);
        _detailsNext!.gameObject.SetActive(detailPages > 1);
        _detailsPrevious.interactable = background && _detailsReady && _detailsPage > 0;
        _detailsNext.interactable =
            background && _detailsReady && _detailsPage + 1 < detailPages;
        _detailsPageLabel!.gameObject.SetActive(detailPages > 1);
        _detailsPageLabel.text = L.Format(
            "Properties {0} / {1}", _detailsPage + 1, detailPages);
        PaintHover();
        foreach (var button in _quietButtons)
        {
            MarketplaceVisualStyle.Tint(button, MarketplaceVisualStyle.ButtonFill, false, false);
        }
        MarketplaceVisualStyle.Tint(_apply, MarketplaceVisualStyle.Selected, false, true);
        MarketplaceVisualStyle.Tint(_signIn, MarketplaceVisualStyle.ButtonFill, false, false);
        MarketplaceVisualStyle.Tint(_action, MarketplaceVisualStyle.Primary, true, false);
        // The confirmation text is filled only when a selection exists. The shield is moved to the
        // front, and Close is then placed above it so it stays clickable.
        if (_saleBackdrop is not null)
        {
            _saleBackdrop.SetActive(SaleConfirmation.Pending);
            if (SaleConfirmation.Pending && selected is not null)
            {
                _salePrompt!.text = L.Text("List this stack for sale?");
                _saleItem!.text = ItemName(selected);
                _saleAmount!.text = L.Format(
                    "{0} coins",
                    Coins(SaleDraft.TryPrice(out var priceValue) ? priceValue : 0));
                _confirmSale!.interactable = !_busy;
                _cancelSale!.interactable = true;
                _saleBackdrop.transform.SetAsLastSibling();
                _close!.transform.SetAsLastSibling();
            }
        }
    }

    /// <summary>
    /// Invariant grouping. Example: 1234567 becomes "1,234,567".
    /// </summary>
    private static string Coins(long value) => value.ToString("N0", System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// Stacks above one add a count. Example: a stack of 12 shows "Name ×12".
    /// </summary>
    private static string ItemName(MarketplaceCard card) =>
        card.Stack <= 1 ? card.Name : L.Format("{0} ×{1}", card.Name, Coins(card.Stack));

    private static void PaintButton(Button button, bool selected) =>
        MarketplaceVisualStyle.Tint(button, selected ? MarketplaceVisualStyle.Selected :
            MarketplaceVisualStyle.ButtonFill, false, selected);

    private static void PaintContentGeometry()
    {
        if (_tablePanel is null || _backpackPanel is null || _detailsPanel is null)
        {
            return;
        }
        // Table, backpack and details share the top and height of the selected layout.
        var selectedLayout = SelectedLayout();
        Place((RectTransform)_tablePanel.transform, 24f, selectedLayout.Top,
            856f, selectedLayout.Height);
        Place((RectTransform)_backpackPanel.transform, 24f, selectedLayout.Top,
            856f, selectedLayout.Height);
        Place((RectTransform)_detailsPanel.transform, 904f, selectedLayout.Top,
            512f, selectedLayout.Height);

        // Rows split the height below the 28-unit header, each with a one-unit gap. Example:
        // height 588 with 20 rows gives 28-unit steps and 27-unit rows.
        var rowHeight = (selectedLayout.Height - 28f) / _layout.Rows;
        for (var index = 0; index < Rows.Length; index++)
        {
            Place((RectTransform)Rows[index].transform, 0f, 28f + index * rowHeight,
                856f, rowHeight - 1f);
        }
        if (_selectedPreview is not null)
        {
            Place((RectTransform)_selectedPreview.transform, 12f,
                selectedLayout.SelectedTop, 488f,
                selectedLayout.SelectedHeight);
        }
        Place(_name!.rectTransform, 28f, selectedLayout.SelectedTop + 6f,
            456f, 64f);
        Place(_selectedKind!.rectTransform, 28f,
            selectedLayout.SelectedTop + 70f, 456f, 20f);
        Place(_description!.rectTransform, 28f,
            selectedLayout.TextTop, 456f,
            selectedLayout.TextHeight);
        Place((RectTransform)_detailsPrevious!.transform, 18f,
            selectedLayout.DetailPagerTop, 76f, 28f);
        Place((RectTransform)_detailsNext!.transform, 418f,
            selectedLayout.DetailPagerTop, 76f, 28f);
        Place(_detailsPageLabel!.rectTransform, 100f,
            selectedLayout.DetailPagerTop + 2f, 312f, 24f);
        Place(_priceLabel!.rectTransform, 18f, selectedLayout.PriceLabelTop, 100f, 34f);
        _priceLabel.alignment = TextAnchor.MiddleLeft;
        Place(_price!.rectTransform, 128f, selectedLayout.PriceTop, 366f, 34f);
        _price.alignment = TextAnchor.MiddleRight;
        if (_sellPrice is not null)
        {
            Place((RectTransform)_sellPrice.transform, 128f,
                selectedLayout.PriceTop, 366f, 34f);
        }
        Place(_priceHelp!.rectTransform, 18f, selectedLayout.QuoteTop, 476f, 36f);
        Place(_sellBlocker!.rectTransform, 18f,
            selectedLayout.BlockerTop, 476f, 46f);
        Place((RectTransform)_action!.transform, 18f,
            selectedLayout.ActionTop, 476f, 42f);
    }

    // Keep the panel at its fixed design size, then scale the canvas to
    // the current native pixels.
    private static void Fit()
    {
        if (_overlay == null || _panel == null)
        {
            return;
        }
        var pixels = _overlay.pixelRect;
        // The overlay's pixel rectangle is preferred, with the screen size as fallback.
        var width = pixels.width > 0f ? pixels.width : Screen.width;
        var height = pixels.height > 0f ? pixels.height : Screen.height;
        // Invalid sizes and unchanged sizes return early.
        if (width <= 0f || height <= 0f || float.IsNaN(width) ||
            float.IsInfinity(width) || float.IsNaN(height) || float.IsInfinity(height) ||
            (width == _pixelWidth && height == _pixelHeight))
        {
            return;
        }
        var layout = MarketplaceLayout.For(width, height);
        // Navigation.Resize reports whether the visible row count changed.
        var rowsChanged = Navigation.Resize(layout.Rows);
        _layout = layout;
        _pixelWidth = width;
        _pixelHeight = height;
        _overlay.scaleFactor = layout.Scale;
        var rect = (RectTransform)_panel.transform;
        rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
        rect.anchoredPosition = Vector2.zero;
        rect.sizeDelta = new Vector2(Width, Height);
        rect.localScale = Vector3.one;
        PlaceFilters();
        PaintContentGeometry();
        // Cards are cleared and a refresh is queued; Tick sends it once the window is idle.
        if (rowsChanged)
        {
            // A changed row count reloads from the first page.
            ClearCards();
            _queuedReload = RefreshRequested;
        }
    }

    private static GameObject Box(Transform parent, string name, Color color)
    {
        // Boxes ignore raycasts unless a caller turns that on.
        var game = new GameObject(name, typeof(RectTransform), typeof(Image)) { layer = 5 };
        game.transform.SetParent(parent, false);
        var image = game.GetComponent<Image>();
        image.color = color;
        image.raycastTarget = false;
        return game;
    }

    private static Text Label(Transform parent, string value, int size,
        Color color, float x, float y, float width, float height,
        bool title = false)
    {
        var manager = GUIManager.Instance;
        // Labels are anchored top-left, with rich text and raycasts off, wrapping horizontally and
        // truncating vertically. Non-empty initial text is registered with L.Bind.
        var text = manager.CreateText(value, parent, new Vector2(0f, 1f), new Vector2(0f, 1f),
            Vector2.zero, title ? manager.NorseBold : manager.AveriaSerifBold, size, color,
            false, Color.black, width, height, false).GetComponent<Text>();
        text.supportRichText = false;
        text.raycastTarget = false;
        text.alignment = TextAnchor.UpperLeft;
        text.horizontalOverflow = HorizontalWrapMode.Wrap;
        text.verticalOverflow = VerticalWrapMode.Truncate;
        Place(text.rectTransform, x, y, width, height);
        if (value.Length > 0)
        {
            L.Bind(text, value);
        }
        return text;
    }

    private static Button Button(Transform parent, string value, System.Action action,
        float x, float y, float width, float height)
    {
        var manager = GUIManager.Instance;
        // Buttons get the manager style, the press sound and visual configuration. Their labels
        // best-fit between 16 and 19.
        var button = manager.CreateButton(value, parent, new Vector2(0f, 1f),
            new Vector2(0f, 1f), Vector2.zero, width, height).GetComponent<Button>();
        manager.ApplyButtonStyle(button, 19);
        Beyond.Plugin.Integration.MenuPressSound.Install(button);
        button.onClick.AddListener(() => action());
        MarketplaceVisualStyle.Configure(button);
        var text = button.GetComponentInChildren<Text>();
        text.supportRichText = false;
        text.resizeTextForBestFit = true;
        text.resizeTextMinSize = 16;
        text.resizeTextMaxSize = 19;
        if (value.Length > 0)
        {
            L.Bind(text, value);
        }
        Place((RectTransform)button.transform, x, y, width, height);
        return button;
    }

    private static InputField TextInput(Transform parent, string hint, int limit, bool number,
        float x, float y, float width, float height)
    {
        // Both the search and price fields are built here, inside a raycast-catching box.
        var game = Box(parent, "Marketplace coin price", MarketplaceVisualStyle.Cell);
        Place((RectTransform)game.transform, x, y, width, height);
        var image = game.GetComponent<Image>();
        image.raycastTarget = true;
        var field = game.AddComponent<InputField>();
        field.targetGraphic = image;
        var painted = Label(game.transform, "", 20, number ? Gold : Ink, 12f, 0f, width - 24f, height);
        painted.alignment = TextAnchor.MiddleLeft;
        painted.horizontalOverflow = HorizontalWrapMode.Overflow;
        var hintText = Label(game.transform, hint, 18, Muted, 12f, 0f, width - 24f, height);
        hintText.alignment = TextAnchor.MiddleLeft;
        field.textComponent = painted;
        field.placeholder = hintText;
        field.lineType = InputField.LineType.SingleLine;
        field.contentType = InputField.ContentType.Standard;
        field.keyboardType = number ? TouchScreenKeyboardType.NumberPad : TouchScreenKeyboardType.Default;
        field.characterLimit = limit;
        MarketplaceVisualStyle.Configure(field);
        // Number fields filter each typed character through AcceptCharacter and route changes and
        // end-edit to the sale draft. Text fields only repaint on change.
        if (number)
        {
            field.onValidateInput = (_, _, character) =>
                MarketplaceSaleDraft.AcceptCharacter(character);
            game.AddComponent<MarketplacePriceInputEvents>();
            field.onValueChanged.AddListener(PriceChanged);
            field.onEndEdit.AddListener(_ => FinishPriceEditing());
        }
        else
        {
            field.onValueChanged.AddListener(_ => Paint());
        }
        return field;
    }

    private static void Place(RectTransform rect, float x, float y, float width, float height)
    {
        // Positions use top-left anchors with y growing downward, so y is negated for
        // anchoredPosition.
        rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
        rect.anchoredPosition = new Vector2(x, -y);
        rect.sizeDelta = new Vector2(width, height);
    }

    internal static void ViewportDestroyed(MarketplaceViewportLifetime lifetime)
    {
        // Only the current overlay's lifetime component counts; an older one is ignored.
        if (!ReferenceEquals(_lifetime, lifetime))
        {
            return;
        }
        try
        {
            Close();
        }
        finally
        {
            // The references are cleared after closing even if Close throws. The text and button
            // references are left as they are.
            _lifetime = null;
            _overlay = null;
            _panel = _selectedPreview = _detailsPanel = _filterBackdrop = null;
            _filterPanel = _hoverPanel = _saleBackdrop = null;
        }
    }

    private static void DestroyView()
    {
        // Confirmation and draft are cleared and every reference dropped before the overlay is
        // destroyed. Because _lifetime is already null, ViewportDestroyed ignores this overlay's
        // lifetime component afterwards.
        var overlay = _overlay;
        SaleConfirmation.Cancel();
        SaleDraft.Clear();
        _lifetime = null;
        _overlay = null;
        _saleBackdrop = _dragGhost = _backpackPanel = _tablePanel = _queryBacking = _filterBackdrop =
            _filterPanel = _hoverPanel = _selectedPreview = _detailsPanel = _panel = null;
        _quietButtons = [];
        _search = _sellPrice = null;
        _localIcon = null;
        _backpackBuilt = _backpackShown = 0;
        // Emptying the cell arrays lets GrowBackpackButtons build new cells for the next panel.
        Array.Clear(BackpackButtons, 0, BackpackButtons.Length);
        Array.Clear(BackpackIcons, 0, BackpackIcons.Length);
        Array.Clear(BackpackAmounts, 0, BackpackAmounts.Length);
        ChoiceButtons.Clear();
        if (overlay != null)
        {
            UnityEngine.Object.Destroy(overlay.gameObject);
        }
    }

    internal static void Dispose()
    {
        // The window is closed and the view destroyed, then the visual style is released and every
        // outside callback is cleared.
        Close();
        DestroyView();
        MarketplaceVisualStyle.Dispose();
        _authBusy = false;
        SignInRequested = null;
        CancelSignInRequested = null;
        RefreshRequested = null;
        NextPageRequested = null;
        ActionRequested = null;
        InspectRequested = null;
        CanTrade = null;
        CanTradeAction = null;
    }

}
