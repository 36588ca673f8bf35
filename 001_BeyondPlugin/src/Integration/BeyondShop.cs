/*
 * Turns the game's own StoreGui into a custom shop by showing it for a hidden, disabled Trader
 * that this class creates and whose item list it rewrites. SetOffers builds a catalogue of every
 * eligible offer with prepared search text, then picks the visible rows by search terms or by the
 * selected category or floor. It records which offer each TradeItem stands for, and the reflected
 * FillList redraws the window. Update is polled with each new TrialState: it rebuilds when prices,
 * progress, language or discovery change, and applies a delayed search. It also sends a queued
 * purchase batch through the buy callback once it is due, tagged with an id that PurchaseFinished
 * clears. The StoreGui hooks return true when the window belongs to another trader and false when
 * this class has handled the call.
 */
using BepInEx.Configuration;
using Beyond.Core;
using Beyond.Plugin.Runtime;
using Beyond.Plugin.World;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Beyond.Plugin.Integration;

internal sealed class BeyondShop : IDisposable
{
    /// <summary>
    /// Reflected private StoreGui members: the trader the window is showing, its selected row, and
    /// the method that rebuilds the row list after the trader's items change.
    /// </summary>
    private static readonly FieldInfo TraderField = AccessTools.Field(typeof(StoreGui), "m_trader");
    private static readonly FieldInfo SelectedField = AccessTools.Field(typeof(StoreGui), "m_selectedItem");
    private static readonly MethodInfo FillList = AccessTools.Method(typeof(StoreGui), "FillList");
    private readonly TrialWorld _world;
    /// <summary>
    /// Purchase sender, called with the offer request, the number of sets and a fresh request id.
    /// </summary>
    private readonly Action<string, int, string> _buy;
    /// <summary>
    /// Collects sets queued by Buy until the batch is due. Update checks it against current state
    /// each poll and either cancels it or sends it.
    /// </summary>
    private readonly PurchaseBatch _purchase = new();
    /// <summary>
    /// Run the queued batch belongs to. A different run in Update cancels the batch.
    /// </summary>
    private string _purchaseRun = "";
    /// <summary>
    /// Id of a batch already sent and not yet confirmed. While it is non-empty, Buy refuses and
    /// SpendingReady is false. It is cleared by a matching PurchaseFinished, by
    /// DismissOutdoorActions, or by Update when the run or membership changes.
    /// </summary>
    private string _inFlight = "";
    private ShopOffer? _queuedOffer;
    /// <summary>
    /// Hidden trader this class shows in the store window. Owns compares against this reference, so
    /// nothing is owned before the first Open.
    /// </summary>
    private Trader? _trader;
    /// <summary>
    /// Inactive holders for items built in code rather than taken from a prefab. Their item data is
    /// replaced on every rebuild, and Dispose destroys their GameObjects.
    /// </summary>
    private ItemDrop? _recreationPreview;
    private ItemDrop? _mirroringPreview;
    private ItemDrop? _tabletPreview;
    /// <summary>
    /// One holder per tablet tier, keyed by TabletTier.
    /// </summary>
    private readonly Dictionary<int, ItemDrop> _tierTabletPreviews = [];
    private readonly TraderShopView _view;
    private TrialState? _state;
    private ShopCategory _category;
    private int _selectedFloor;
    /// <summary>
    /// Last crafting view chosen in Select, restored when the view asks for -5. It starts at -3,
    /// the Runes view id.
    /// </summary>
    private int _craftingView = -3;
    /// <summary>
    /// Normalised search terms. While any are set, they replace the category filter and search the
    /// whole catalogue.
    /// </summary>
    private string[] _searchTerms = [];
    /// <summary>
    /// Revision snapshots for change detection in Update. The language revision starts at -1 so it
    /// differs until the first full rebuild.
    /// </summary>
    private int _discoveryRevision;
    private int _languageRevision = -1;
    /// <summary>
    /// Search debounce: when dirty, the filter is applied once unscaled time reaches _searchDue.
    /// </summary>
    private bool _searchDirty;
    private float _searchDue;
    /// <summary>
    /// Every eligible offer from the last full rebuild, with its built TradeItem and
    /// lowercase-ready search text. Filtering picks rows from here without rebuilding items.
    /// </summary>
    private readonly List<(ShopOffer Offer, Trader.TradeItem Item, string SearchText)> _catalogue = [];
    /// <summary>
    /// Maps each listed TradeItem reference back to its offer. Selection, affordability and buying
    /// all resolve offers through this map.
    /// </summary>
    private readonly Dictionary<Trader.TradeItem, ShopOffer> _visibleOffers = new();
    private readonly List<OfferRow> _offerRows = new();
    private Color _priceColor = Color.white;
    /// <summary>
    /// -1 never matches real funds, so the next RefreshRowFunds recolours every row.
    /// </summary>
    private long _shownFunds = -1;
    private bool _wasOpen;
    /// <summary>
    /// Sell button visibility captured before this shop hid it, restored when the shop closes.
    /// </summary>
    private bool _sellVisible;
    private readonly TraderBankView _bank;
    private bool _shownReady;

    /// <summary>
    /// True while sets are queued or a sent batch awaits confirmation.
    /// </summary>
    public bool PurchaseBusy => _purchase.Sets > 0 || _inFlight.Length > 0;
    internal bool Searching(StoreGui store) => Owns(TraderField.GetValue(store) as Trader) && _view.SearchFocused;
    /// <summary>
    /// The view reports tab choices to Select and search text to Search. Its extra button queues
    /// ten sets through Buy.
    /// </summary>
    public BeyondShop(TrialWorld world, Action<string, int, string> buy, Action<string, int> bank)
    {
        _world = world;
        _buy = buy;
        _bank = new(bank);
        _view = new(Select, () => { if (StoreGui.instance != null) Buy(StoreGui.instance, 10); }, Search);
    }

    public bool Owns(Trader? trader) => _trader != null && trader == _trader;
    public int SelectedTab => _selectedFloor;
    /// <summary>
    /// -1 until the character is ready. Otherwise it is the highest floor the prices allow to be
    /// stocked, from the best floor and the local boss tier.
    /// </summary>
    private int StockFloor => _state?.characterReady == true ? _state.prices.StockFloor(_state.best, _state.LocalBossTier) : -1;
    /// <summary>
    /// Categories use fixed negative ids and floors use their own non-negative number. Select maps
    /// the same ids back, so the two switches must stay in step.
    /// </summary>
    private int ViewId => _category switch
    {
        ShopCategory.Arrows => -1,
        ShopCategory.Bolts => -2,
        ShopCategory.Runes => -3,
        ShopCategory.Azurite => -4,
        ShopCategory.Glyphs => -7,
        ShopCategory.Ores => -8,
        ShopCategory.Alloys => -9,
        ShopCategory.Gems => -10,
        ShopCategory.Tools => -11,
        ShopCategory.Scrolls => -12,
        ShopCategory.Materials => -13,
        ShopCategory.Trophies => -15,
        ShopCategory.Tablets => -16,
        _ => _selectedFloor
    };
    private bool IsOpen => StoreGui.instance != null && Owns(TraderField.GetValue(StoreGui.instance) as Trader);
    /// <summary>
    /// Other traders may always open; if this shop's window was open, its changes are undone first.
    /// This trader opens only for a commanding member standing inside the shop area.
    /// </summary>
    public bool CanOpen(Trader trader)
    {
        if (!Owns(trader))
        {
            if (_wasOpen) RestoreSellButton();
            return true;
        }
        return _state?.membership == MembershipState.Commanded
            && Player.m_localPlayer != null
            && _world.IsShop(Player.m_localPlayer.transform.position);
    }

    /// <summary>
    /// Bit flags for optional ammo prefabs present in ObjectDB: 1 for the wood bolt, 2 for the
    /// bronze bolt. For example, both present gives 3. ShopCatalogue.Available reads the flags.
    /// </summary>
    internal static int OptionalStock =>
        (ObjectDB.instance != null && ObjectDB.instance.GetItemPrefab("VABoltWood")?.GetComponent<ItemDrop>() != null ? 1 : 0) |
        (ObjectDB.instance != null && ObjectDB.instance.GetItemPrefab("VAbolt_bronze")?.GetComponent<ItemDrop>() != null ? 2 : 0);

    /// <summary>
    /// Snapshots taken from the previous state before it is replaced, with fixed defaults when
    /// there was none, so the checks below can see what changed.
    /// </summary>
    public void Update(TrialState state)
    {
        int previousFloor = StockFloor, previousLimit = _state?.prices.stockFloorLimit ?? 20;
        int previousBest = _state?.best ?? -1, previousTier = _state?.shopRiftTier ?? 1;
        int previousBoss = _state?.LocalBossTier ?? 0, previousMask = _state?.LocalBossMask ?? 0;
        bool previousBalrogQuest = _state?.LocalBalrogQuestDefeated == true;
        bool previousDiscovery = _state?.onlySellDiscoveredItems == true;
        int previousTrophyPrices = _state?.prices.trophyPrices.Length ?? 0;
        int previousTabletPrices = _state?.prices.tabletPrices.Length ?? 0;
        _state = state;
        // A sent batch from another run, or after losing command, can no longer be confirmed, so
        // its id is dropped to unblock spending.
        if (_inFlight.Length > 0 && (state is null || state.membership != MembershipState.Commanded || state.run != _purchaseRun)) _inFlight = "";
        if (_wasOpen && !IsOpen)
            RestoreSellButton();
        // Any queued batch is cancelled whenever the window is not showing this trader.
        if (!IsOpen)
        {
            CancelPurchase();
            return;
        }
        if (state is null || state.membership != MembershipState.Commanded)
        {
            Close();
            return;
        }
        // Applies a delayed search by filtering the existing catalogue without rebuilding it.
        if (_searchDirty && Time.unscaledTime >= _searchDue)
        {
            SetOffers(false);
            FillList.Invoke(StoreGui.instance, null);
        }
        // Any change that can alter eligibility, prices, stock or translated names forces a full
        // rebuild. Discovery revisions count only while discovery gating is on.
        if (_languageRevision != L.Revision || previousFloor != StockFloor ||
            previousLimit != state.prices.stockFloorLimit || previousBest != state.best ||
            previousTier != state.shopRiftTier || previousBoss != state.LocalBossTier ||
            previousMask != state.LocalBossMask ||
            previousBalrogQuest != state.LocalBalrogQuestDefeated ||
            previousDiscovery != state.onlySellDiscoveredItems ||
            state.onlySellDiscoveredItems && _discoveryRevision != ShopDiscovery.Revision ||
            previousTrophyPrices != state.prices.trophyPrices.Length || previousTabletPrices != state.prices.tabletPrices.Length)
        {
            CancelPurchase();
            // A selected floor beyond the new stock limit falls back to floor 0. For example,
            // floor 5 selected with StockFloor now 3 resets to 0.
            if (_selectedFloor > StockFloor) _selectedFloor = 0;
            SetOffers(true);
            FillList.Invoke(StoreGui.instance, null);
        }
        Player? player = Player.m_localPlayer;
        if (_purchase.Sets > 0)
        {
            // The batch is dropped if the player cannot buy here any more, or the offer is no
            // longer listed and eligible. It is also dropped if the unit price differs from the
            // price it was queued at, or a bank or commerce action is pending.
            if (player == null || player.IsDead() || player.IsTeleporting() ||
                !_world.IsShop(player.transform.position) || state.run != _purchaseRun ||
                _queuedOffer is null || !Displayed(_queuedOffer) ||
                state.prices.Get(_queuedOffer) != _purchase.PacketPrice ||
                state.bankBlocked || state.commercePending || state.bankTransaction.Length > 0)
                CancelPurchase();
            else if (_purchase.Due(Time.unscaledTimeAsDouble))
            {
                // Request and quantity are read before the batch is cleared. _inFlight is set
                // before the callback, so even a PurchaseFinished raised during _buy finds a
                // matching id.
                string request = _queuedOffer.Request;
                int quantity = _purchase.Sets;
                _inFlight = Guid.NewGuid().ToString("N");
                string id = _inFlight;
                _purchase.Clear();
                _queuedOffer = null;
                _buy(request, quantity, id);
            }
        }
        _view.Update(state, ViewId);
        // The vanilla buy button stays disabled while the listed rows may not match the typed
        // query yet.
        if (_searchDirty || _view.SearchFocused)
            StoreGui.instance.m_buyButton.interactable = false;
        _bank.Update(state);
        // Called on every poll; it recolours rows only when funds or readiness changed.
        RefreshRowFunds();
    }

    /// <summary>
    /// Resets filters to floor 0 and no search, creates the hidden trader on first use, then shows
    /// the window with this shop's offers and bank panel.
    /// </summary>
    public void Open(TrialState state)
    {
        if (StoreGui.instance == null || state.membership != MembershipState.Commanded) return;
        _state = state;
        _category = ShopCategory.Floor;
        _selectedFloor = 0;
        _searchTerms = [];
        _view.ResetSearch();
        // The component is disabled, so Unity does not run its update callbacks. It only carries
        // the item list and position for the window.
        if (_trader == null)
        {
            GameObject traderData = new("mellarel.beyond.trader-data");
            _trader = traderData.AddComponent<Trader>();
            _trader.enabled = false;
            _trader.m_name = "Beyond trader";
        }
        _trader.transform.position = _world.TraderPosition;
        // Sell button visibility is captured only when not already open, so a reopen does not
        // record the button this shop already hid.
        if (!_wasOpen) _sellVisible = StoreGui.instance.m_sellButton.gameObject.activeSelf;
        _wasOpen = true;
        try
        {
            _view.Open(StoreGui.instance, StockFloor, ViewId);
            SetOffers();
            // When the window already showed this trader, the row list is also refilled
            // explicitly.
            bool alreadyOpen = IsOpen;
            StoreGui.instance.Show(_trader);
            if (alreadyOpen) FillList.Invoke(StoreGui.instance, null);
            _view.Update(state, ViewId);
            _bank.Open(StoreGui.instance);
            _bank.Dock(_view.BankDock);
            _bank.Update(state);
            StoreGui.instance.m_sellButton.gameObject.SetActive(false);
        }
        catch
        {
            if (IsOpen) StoreGui.instance.Hide();
            RestoreSellButton();
            throw;
        }
    }

    /// <summary>
    /// With rebuild it remakes the catalogue from ShopCatalogue.Offers. In both modes it clears the
    /// rows, refilters into the trader's list, and drops the selection, whose TradeItem may no
    /// longer be listed.
    /// </summary>
    private void SetOffers(bool rebuild = true)
    {
        if (_trader == null || _state is null) return;
        _searchDirty = false;
        _discoveryRevision = ShopDiscovery.Revision;
        if (rebuild)
        {
            _languageRevision = L.Revision;
            _catalogue.Clear();
            foreach (ShopOffer definition in ShopCatalogue.Offers)
            {
                // Offers are checked for eligibility with displayLocked set, and for visibility on
                // their own tab against the stock floor.
                if (!Eligible(definition, true) || !ShopCatalogue.Visible(definition, definition.DisplayCategory, _state.prices.StockTab(definition), StockFloor, _state.prices)) continue;
                // Tablet offers need their custom item registered first and are skipped until it
                // reports ready.
                if (EmpoweredTabletShopRules.IsTablet(definition.StockId)) { EmpoweredTabletItem.Register(); if (!EmpoweredTabletItem.Ready) continue; }
                Trader.TradeItem trade = Offer(definition, _state.prices.Get(definition));
                string name = Localization.instance.Localize(trade.m_prefab.m_itemData.m_shared.m_name);
                // Search text combines the localised item name with the offer tooltip.
                _catalogue.Add((definition, trade, ShopSearch.Prepare(name + " " + trade.m_tooltip)));
            }
        }
        // Old rows get a pointer-exit so an open tooltip does not stay behind, then they are
        // hidden.
        foreach (OfferRow row in _offerRows)
            if (row.Icon != null)
            {
                GameObject rowRoot = row.Icon.transform.parent.gameObject;
                rowRoot.GetComponent<UITooltip>()?.OnPointerExit(null);
                rowRoot.SetActive(false);
            }
        _offerRows.Clear();
        _visibleOffers.Clear();
        _trader.m_items.Clear();
        foreach ((ShopOffer definition, Trader.TradeItem trade, string searchText) in _catalogue)
            if (_searchTerms.Length > 0 ? ShopSearch.Matches(searchText, _searchTerms) : ShopCatalogue.Visible(definition, _category, _selectedFloor, StockFloor, _state.prices))
            {
                _trader.m_items.Add(trade);
                _visibleOffers.Add(trade, definition);
            }
        // Clears the window's selection through reflection.
        SelectedField.SetValue(StoreGui.instance, null);
        _view.SearchResults(_searchTerms.Length > 0, _visibleOffers.Count);
    }

    /// <summary>
    /// displayLocked lets the empowered tablet pass the boss-quest requirement so it can be listed.
    /// Purchase paths call without it, so the tablet stays unbuyable until the quest is done.
    /// Eligibility also needs a positive price, available optional stock and discovery approval.
    /// </summary>
    private bool Eligible(ShopOffer offer, bool displayLocked = false)
    {
        if (_state is not { characterReady: true }) return false;
        return ShopCatalogue.UnlockedForCharacter(offer, _state.best, _state.shopRiftTier, _state.LocalBossTier,
                _state.prices, _state.LocalBossMask, _state.LocalBalrogQuestDefeated || displayLocked && offer.StockId == "mellarel.beyond.empowered-tablet") &&
            _state.prices.Get(offer) > 0 &&
            ShopCatalogue.Available(offer, _state.optionalAmmo, OptionalStock) &&
            ShopDiscovery.Allows(_state, offer);
    }

    private bool TabletLocked(ShopOffer offer) =>
        offer.StockId == "mellarel.beyond.empowered-tablet" && _state?.LocalBalrogQuestDefeated != true;
    /// <summary>
    /// Returns the unlock hint only for an empowered tablet whose pt.gear data equals the shop
    /// preview's, while the quest is undone; otherwise an empty string.
    /// </summary>
    internal string TabletPreviewRequirement(ItemDrop.ItemData item)
    { return _tabletPreview != null && _state?.LocalBalrogQuestDefeated != true && EmpoweredTabletItem.Is(item) &&
        item.m_customData.TryGetValue("pt.gear", out string preview) && _tabletPreview.m_itemData.m_customData.TryGetValue("pt.gear", out string tablet) &&
        preview == tablet ? L.Text("Defeat Balrog to unlock.") : ""; }

    /// <summary>
    /// An offer counts as displayed only when it is buyable now, not just listed, and it is in the
    /// current rows.
    /// </summary>
    private bool Displayed(ShopOffer offer) => Eligible(offer) && _visibleOffers.ContainsValue(offer);
    private ShopOffer? SelectedOffer(Trader.TradeItem? item) => _visibleOffers.TryGetValue(item!, out ShopOffer? offer) ? offer : null;

    /// <summary>
    /// Ignores queries that normalise to the current terms. New terms cancel any batch and are
    /// applied 0.08 s later, except an empty query, which restores the category view at once.
    /// </summary>
    private void Search(string query)
    {
        if (!IsOpen || _state is null) return;
        string[] normalized = ShopSearch.Terms(query);
        if (string.Join(" ", normalized) == string.Join(" ", _searchTerms)) return;
        CancelPurchase();
        _searchTerms = normalized;
        _searchDirty = true;
        _searchDue = Time.unscaledTime + 0.08f;
        if (normalized.Length == 0) { SetOffers(false); FillList.Invoke(StoreGui.instance, null); }
    }
    /// <summary>
    /// Custom runes and tablets reuse one inactive holder each (tier tablets one per tier), with
    /// fresh item data on every call. All other offers take their prefab's ItemDrop.
    /// </summary>
    private Trader.TradeItem Offer(ShopOffer offer, int price)
    {
        ItemDrop item;
        if (offer.StockId == "mellarel.beyond.rune-recreation")
        {
            if (_recreationPreview == null)
            {
                GameObject root = new("mellarel.beyond.rune-recreation");
                root.SetActive(false);
                _recreationPreview = root.AddComponent<ItemDrop>();
            }
            _recreationPreview.m_itemData = RecreationRune.Create();
            item = _recreationPreview;
        }
        else if (offer.StockId == "mellarel.beyond.rune-mirroring")
        {
            if (_mirroringPreview == null)
            {
                GameObject root = new("mellarel.beyond.rune-mirroring");
                root.SetActive(false);
                _mirroringPreview = root.AddComponent<ItemDrop>();
            }
            _mirroringPreview.m_itemData = MirrorRune.Create();
            item = _mirroringPreview;
        }
        else if (offer.TabletTier > 0)
        {
            if (!_tierTabletPreviews.TryGetValue(offer.TabletTier, out item!))
            {
                GameObject root = new(offer.StockId);
                root.SetActive(false);
                item = root.AddComponent<ItemDrop>();
                _tierTabletPreviews.Add(offer.TabletTier, item);
            }
            item.m_itemData = EmpoweredTabletItem.Create(false, offer.TabletTier);
        }
        else if (offer.StockId == "mellarel.beyond.empowered-tablet")
        {
            if (_tabletPreview == null)
            {
                GameObject root = new("mellarel.beyond.empowered-tablet");
                root.SetActive(false);
                _tabletPreview = root.AddComponent<ItemDrop>();
            }
            _tabletPreview.m_itemData = EmpoweredTabletItem.Create(false, 10);
            item = _tabletPreview;
        }
        else item = PovAdapter.Item(offer.Prefab).GetComponent<ItemDrop>();
        // Rejects offers whose item is missing, cannot stack, or whose quantity is outside 1 to
        // 100.
        if (item == null || item.m_itemData.m_shared.m_maxStackSize < 1 || offer.Quantity is < 1 or > 100)
            throw new InvalidOperationException($"Beyond offer is incompatible with the installed item/stack: {offer.Prefab}");
        return new()
        {
            m_prefab = item, m_stack = offer.Quantity, m_price = price,
            m_tooltip = BeyondShopTooltips.Description(item, offer.Quantity), m_name = "",
            m_requiredGlobalKey = "", m_buyKey = "", m_incrementKey = "", m_buyPlayerEffects = new()
        };
    }
    /// <summary>
    /// Matches the window's rows to the trader's items by index. It binds tooltips and rune
    /// columns, renames tier tablets, and records rows for fund-based colouring.
    /// </summary>
    internal void BindTooltips(StoreGui store, List<GameObject> rows)
    {
        if (!Owns(TraderField.GetValue(store) as Trader) || _trader == null || _state is null) return;
        var items = _trader.GetAvailableItems();
        _view.BindRows(rows, items.ConvertAll(item => (int)(SelectedOffer(item)?.RuneColumn ?? 0)));
        _offerRows.Clear(); _shownFunds = -1;
        // If the row and item counts differ, index matching is unreliable, so no rows are tracked.
        if (rows.Count != items.Count) return;
        // The default price colour comes from the list element template so affordable rows can be
        // set back to it.
        _priceColor = Utils.FindChild(store.m_listElement.transform, "price")?.GetComponent<TMP_Text>()?.color ?? Color.white;
        for (int i = 0; i < rows.Count; i++)
        {
            var tooltip = rows[i].GetComponent<UITooltip>();
            if (tooltip != null && items[i].m_prefab != null) BeyondShopTooltips.Bind(tooltip, items[i].m_prefab, items[i].m_stack);
            var icon = rows[i].transform.Find("icon")?.GetComponent<Image>();
            var name = rows[i].transform.Find("name")?.GetComponent<TMP_Text>();
            var price = Utils.FindChild(rows[i].transform, "price")?.GetComponent<TMP_Text>();
            var offer = SelectedOffer(items[i]);
            if (name != null && offer?.TabletTier > 0) name.text = L.Format("Rift Tablet · T{0}", offer.TabletTier);
            if (icon != null && name != null && price != null)
                _offerRows.Add(new() { Offer = items[i], Icon = icon, Name = name, Price = price });
        }
        RefreshRowFunds(true);
    }
    /// <summary>
    /// The buy-ten button state is recomputed on every call. Row colours change only when forced or
    /// when funds or readiness changed since last shown.
    /// </summary>
    private void RefreshRowFunds(bool force = false)
    {
        long funds = TotalFunds;
        bool ready = SpendingReady;
        Trader.TradeItem? selected = _state is not null && StoreGui.instance != null ? SelectedField.GetValue(StoreGui.instance) as Trader.TradeItem : null;
        var selectedOffer = selected?.m_prefab != null ? SelectedOffer(selected) : null;
        // Buy ten needs room for ten more sets under the item's limit. For example, 5 queued with
        // a limit of 20 gives 15 ≤ 20, so it is enabled. The batch must also accept ten more sets
        // against total funds.
        _view.SetBuyTenEnabled(ready && !_searchDirty && !_view.SearchFocused && _state is not null &&
            selectedOffer is not null && Displayed(selectedOffer) &&
            _purchase.Sets + 10 <= Pov6ShopSupplies.MaximumSets(selectedOffer.Prefab) &&
            _purchase.CanAdd(_state.run + ":" + selectedOffer.Request, selectedOffer.Quantity,
                _state.prices.Get(selectedOffer), Time.unscaledTimeAsDouble, funds, 10));
        if (!force && funds == _shownFunds && ready == _shownReady) return;
        _shownFunds = funds; _shownReady = ready;
        foreach (OfferRow row in _offerRows)
        {
            if (row.Icon == null || row.Name == null || row.Price == null) continue;
            var offer = SelectedOffer(row.Offer);
            bool affordable = ready && funds >= row.Offer.m_price && offer is not null && Eligible(offer);
            // Affordable rows are white. A quest-locked tablet shows a half-transparent icon, and
            // any other unaffordable row gets a fully transparent icon.
            row.Icon.color = affordable ? Color.white : offer is not null && TabletLocked(offer) ? new(1, 1, 1, .45f) : new(1, 0, 1, 0);
            row.Name.color = affordable ? Color.white : Color.grey;
            row.Price.color = affordable ? _priceColor : Color.grey;
        }
    }
    /// <summary>
    /// When this trader has nothing to list, it destroys the rows, clears selection, disables
    /// buying and returns false. Otherwise it returns true and leaves the list alone.
    /// </summary>
    internal bool FillEmptyList(StoreGui store, List<GameObject> rows)
    {
        if (!Owns(TraderField.GetValue(store) as Trader) || _trader == null || _trader.GetAvailableItems().Count > 0)
            return true;
        foreach (GameObject row in rows) UnityEngine.Object.Destroy(row);
        rows.Clear();
        SelectedField.SetValue(store, null);
        _offerRows.Clear();
        _shownFunds = -1;
        store.m_buyButton.interactable = false;
        _view.BindRows(rows, null);
        return false;
    }

    private void Select(int view)
    {
        // Until StockFloor is known, only the -15 to -17 views are accepted.
        if (_state is not { characterReady: true } || StockFloor < 0 && view is not (>= -17 and <= -15)) return;
        // -6 means the current floor, -5 the last crafting view, and -17 is another id for the
        // tablets view.
        if (view == -6) view = _selectedFloor;
        if (view == -5) view = _craftingView;
        if (view == -17) view = -16;
        // After remapping, only floors 0 to StockFloor, views -1 to -13, -15 and -16 pass.
        if (view is not (-16 or -15) && (view < -13 || view > StockFloor)) return;
        // Choosing the current view is a no-op unless a search is active, in which case it clears
        // the search.
        if (view == ViewId && _searchTerms.Length == 0) return;
        CancelPurchase();
        _searchTerms = []; _view.ResetSearch();
        _category = view switch
        {
            -1 => ShopCategory.Arrows,
            -2 => ShopCategory.Bolts,
            -3 => ShopCategory.Runes,
            -4 => ShopCategory.Azurite,
            -7 => ShopCategory.Glyphs,
            -8 => ShopCategory.Ores,
            -9 => ShopCategory.Alloys,
            -10 => ShopCategory.Gems,
            -11 => ShopCategory.Tools,
            -12 => ShopCategory.Scrolls,
            -13 => ShopCategory.Materials,
            -15 => ShopCategory.Trophies,
            -16 => ShopCategory.Tablets,
            _ => ShopCategory.Floor
        };
        if (_category == ShopCategory.Floor) _selectedFloor = view;
        else if (TraderShopView.IsCrafting(view)) _craftingView = view;
        SetOffers(false);
        FillList.Invoke(StoreGui.instance, null);
        _view.Update(_state, ViewId);
    }

    /// <summary>
    /// Returns true only for another trader's window. For this shop it returns false after adding
    /// the selected offer to the batch or explaining why it could not.
    /// </summary>
    public bool Buy(StoreGui gui, int sets = 1)
    {
        if (!Owns(TraderField.GetValue(gui) as Trader)) return true;
        if (_view.SearchFocused || _searchDirty) return false;
        if (_inFlight.Length > 0 || _state?.bankTransaction.Length > 0 || _state?.commercePending == true ||
            _state?.bankBlocked == true || Player.m_localPlayer != null && Pov6IslandTransactions.Blocked(Player.m_localPlayer))
            return false;
        if (_state?.membership != MembershipState.Commanded ||
            SelectedField.GetValue(gui) is not Trader.TradeItem selected || selected.m_prefab == null)
            return false;
        var offer = SelectedOffer(selected);
        if (offer is not null && TabletLocked(offer))
        {
            Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, L.Text("Defeat Balrog to unlock."));
            return false;
        }
        if (offer is not null && Displayed(offer) && Player.m_localPlayer != null)
        {
            // The batch key joins run and request. The funds check uses bank balance plus carried
            // coins.
            string key = _state!.run + ":" + offer.Request;
            int unit = _state.prices.Get(offer);
            // The batch is extended only if the total set count stays within the item's limit and
            // Add accepts the key, unit price and funds.
            if (_purchase.Sets + sets <= Pov6ShopSupplies.MaximumSets(offer.Prefab) &&
                _purchase.Add(key, offer.Quantity, unit, Time.unscaledTimeAsDouble,
                (long)_state.bankBalance + PovAdapter.Coins(Player.m_localPlayer), sets))
            {
                _purchaseRun = _state.run;
                _queuedOffer = offer;
                Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft,
                    L.Format("Queued {0} set(s): {1} {2} for {3} coins. Buying after a short pause.",
                        _purchase.Sets, _purchase.Quantity,
                        Localization.instance.Localize(selected.m_prefab.m_itemData.m_shared.m_name),
                        _purchase.Price));
            }
            else Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft,
                L.Format("Purchase batch unchanged. Check funds and the {0}-set limit.",
                    Pov6ShopSupplies.MaximumSets(offer.Prefab)));
        }
        return false;
    }
    public bool AllowSell(StoreGui gui) => !Owns(TraderField.GetValue(gui) as Trader);

    /// <summary>
    /// For this shop it writes affordability into result and returns false; other traders return
    /// true and result is left unchanged.
    /// </summary>
    public bool Afford(StoreGui gui, Trader.TradeItem item, ref bool result)
    {
        if (!Owns(TraderField.GetValue(gui) as Trader)) return true;
        var offer = SelectedOffer(item);
        result = SpendingReady && offer is not null && Eligible(offer) && TotalFunds >= item.m_price;
        return false;
    }
    /// <summary>
    /// Resets this shop's UI and cached rows, catalogue and search, and returns the sell button to
    /// its captured state. Queued purchases are left to the callers.
    /// </summary>
    private void RestoreSellButton()
    {
        _offerRows.Clear(); _shownFunds = -1;
        _bank.Close();
        if (StoreGui.instance != null)
            StoreGui.instance.m_sellButton.gameObject.SetActive(_sellVisible);
        _view.Close();
        _wasOpen = false;
        _catalogue.Clear();
        _visibleOffers.Clear();
        _searchTerms = [];
        _searchDirty = false;
    }
    /// <summary>
    /// Ids that do not match the current in-flight batch are ignored.
    /// </summary>
    public void PurchaseFinished(string id) { if (id == _inFlight) _inFlight = ""; }
    /// <summary>
    /// Spending needs command, no in-flight batch, no pending bank or commerce action, and no
    /// island transaction block on the player.
    /// </summary>
    private bool SpendingReady => _state?.membership == MembershipState.Commanded && _inFlight.Length == 0 &&
        _state is { bankBlocked: false, commercePending: false, bankTransaction.Length: 0 } &&
        Player.m_localPlayer != null && !Pov6IslandTransactions.Blocked(Player.m_localPlayer);
    /// <summary>
    /// Bank balance plus carried coins, summed as a long; zero without a local player.
    /// </summary>
    private long TotalFunds => Player.m_localPlayer == null ? 0 :
        (long)(_state?.bankBalance ?? 0) + PovAdapter.Coins(Player.m_localPlayer);
    /// <summary>
    /// Clears the batch before Hidden, so CancelPurchase finds nothing queued and shows no cancel
    /// message.
    /// </summary>
    internal void DismissOutdoorActions() { _inFlight = ""; _purchase.Clear(); _queuedOffer = null; Hidden(); }
    internal void Hidden() { CancelPurchase(); if (_wasOpen) RestoreSellButton(); }
    /// <summary>
    /// The cancel message appears only when sets were actually queued.
    /// </summary>
    private void CancelPurchase()
    {
        if (_purchase.Sets > 0)
            Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, L.Text("Queued purchase cancelled. No coins charged."));
        _purchase.Clear(); _queuedOffer = null;
    }
    public void Close()
    {
        CancelPurchase();
        if (IsOpen) StoreGui.instance.Hide();
        if (_wasOpen) RestoreSellButton();
    }

    /// <summary>
    /// Closes the window, then destroys the hidden trader and every preview holder this class
    /// created.
    /// </summary>
    public void Dispose()
    {
        Close();
        _bank.Dispose();
        _view.Dispose();
        if (_trader != null) UnityEngine.Object.Destroy(_trader.gameObject);
        if (_recreationPreview != null) UnityEngine.Object.Destroy(_recreationPreview.gameObject);
        if (_mirroringPreview != null) UnityEngine.Object.Destroy(_mirroringPreview.gameObject);
        if (_tabletPreview != null) UnityEngine.Object.Destroy(_tabletPreview.gameObject);
        foreach (ItemDrop item in _tierTabletPreviews.Values) if (item != null) UnityEngine.Object.Destroy(item.gameObject);
        _tierTabletPreviews.Clear();
    }

    /// <summary>
    /// Row widgets recorded by BindTooltips for recolouring, with the TradeItem they show.
    /// </summary>
    private sealed class OfferRow { internal Trader.TradeItem? Offer; internal Image? Icon; internal TMP_Text? Name, Price; }
}
