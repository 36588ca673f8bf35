/*
 * Adds a wood panel of shop controls above the native store window and keeps it in step with the
 * view it is given. The controls hold no selection of their own: section buttons, arrows and the
 * search field only call the select, buy-ten and search delegates. The view shown changes only
 * when Open or Update is called with a view, and both end in Refresh, which recomputes labels,
 * enabled states and the heading from _view and _stockFloor. The panel is built lazily on the
 * first Open, and Update does nothing before that or while the panel is hidden. After Dispose the
 * next Open builds a new panel.
 */
using System;
using System.Collections.Generic;
using Beyond.Plugin.Runtime;
using Jotunn.Managers;
using UnityEngine;
using Button = UnityEngine.UI.Button;
using Image = UnityEngine.UI.Image;
using InputField = UnityEngine.UI.InputField;
using Text = UnityEngine.UI.Text;

namespace Beyond.Plugin.Integration;

/// <summary>
/// The controls BeyondShop adds to the native store window: section and tab selection, the
/// search field, the buy-ten button, the rune column marks on the store rows and a dock for the
/// bank panel. View ids are BeyondShop's: a floor number (0 or more), a category id (-1 to -4
/// and -7 to -13 for crafting, -15 trophies, -16 tablets), or the aliases -6 (last floor) and -5
/// (last crafting view).
/// </summary>
internal sealed class TraderShopView : IDisposable
{
    /// <summary>
    /// The order here is the order the arrows walk through the crafting views, wrapping at both
    /// ends; each index matches the name at the same index of CraftingNames.
    /// </summary>
    private static readonly int[] CraftingViews = { -1, -2, -3, -4, -7, -8, -9, -10, -11, -12, -13 };
    private static readonly string[] CraftingNames =
        { "Arrows", "Bolts", "Runes", "Azurite", "Glyphs", "Ores", "Alloys", "Gems", "Tools", "Scrolls", "Materials" };
    private const float Width = 420f, Height = 150f;

    private readonly Action<int> _select;
    private readonly Action _buyTen;
    private readonly Action<string> _search;
    private GameObject _panel;
    private Button[] _sections;
    private Button _previous, _next, _buyTenButton;
    private Text _current, _results;
    private InputField _searchField;
    private RectTransform _bankDock;
    /// <summary>
    /// _stockFloor is the highest floor that can be chosen, or -1 while none can; _languageRevision
    /// at -1 marks the labels as not yet written.
    /// </summary>
    private int _view, _stockFloor = -1, _languageRevision = -1;
    /// <summary>
    /// True only while ResetSearch writes the field, so the onValueChanged listener set up in Build
    /// skips the search callback for that one change.
    /// </summary>
    private bool _resetting;

    internal TraderShopView(Action<int> select, Action buyTen, Action<string> search)
    {
        _select = select;
        _buyTen = buyTen;
        _search = search;
    }

    /// <summary>Crafting views are the category tabs other than trophies and tablets.</summary>
    internal static bool IsCrafting(int view) => Array.IndexOf(CraftingViews, view) >= 0;

    /// <summary>
    /// False before the panel is built and after Dispose.
    /// </summary>
    internal bool SearchFocused => _searchField != null && _searchField.isFocused;

    /// <summary>Where BeyondShop docks the bank panel, below the shop controls.</summary>
    internal RectTransform BankDock => _bankDock;

    internal void Open(StoreGui store, int stockFloor, int view)
    {
        if (_panel == null) Build(store);
        _panel.SetActive(true);
        _stockFloor = stockFloor;
        _view = view;
        // A reopened panel rewrites its labels, so a language change made while it was closed
        // still shows.
        _languageRevision = -1;
        Refresh();
    }

    internal void Update(TrialState state, int view)
    {
        if (_panel == null || !_panel.activeSelf) return;
        // A null state or a character that is not ready gives -1, which disables the Floors and
        // Crafting sections; e.g. StockFloor returning 4 lets the arrows reach floors 0 to 4.
        _stockFloor = state?.characterReady == true ? state.prices.StockFloor(state.best, state.LocalBossTier) : -1;
        _view = view;
        Refresh();
    }

    /// <summary>Empties the search field without reporting a new search.</summary>
    internal void ResetSearch()
    {
        if (_searchField == null) return;
        // The finally clears the flag even if a listener throws, so later typing still reaches the
        // search callback.
        _resetting = true;
        try { _searchField.text = ""; }
        finally { _resetting = false; }
        if (_results != null) _results.text = "";
    }

    internal void SearchResults(bool searching, int count)
    {
        if (_results == null) return;
        // E.g. searching with count 3 shows the localized "{0} matching offers" filled with 3,
        // while searching false clears the line.
        _results.text = !searching ? "" : count == 0 ? L.Text("No matching offers.") : L.Format("{0} matching offers", count);
    }

    /// <summary>
    /// Marks each store row with its rune column (I or II); rows without a column, or a null list
    /// when the rows were cleared, show no mark.
    /// </summary>
    internal void BindRows(List<GameObject> rows, List<int> runeColumns)
    {
        // A null list returns at once and leaves any marks already on the rows as they are.
        if (runeColumns == null) return;
        var manager = GUIManager.Instance;
        // Stops at the shorter list, so rows past the end of runeColumns keep whatever mark they
        // had.
        for (int index = 0; index < rows.Count && index < runeColumns.Count; index++)
        {
            if (rows[index] == null) continue;
            // The mark is found again by this name, which must match the name set below, so
            // binding the same rows again reuses one label instead of stacking another.
            Transform existing = rows[index].transform.Find("Beyond rune column");
            Text mark = existing != null ? existing.GetComponent<Text>() : null;
            if (mark == null)
            {
                // Anchored to the middle of the row's right edge and moved 24 units left, in a 36
                // by 24 box.
                mark = manager.CreateText("", rows[index].transform, new Vector2(1, .5f), new Vector2(1, .5f),
                    new Vector2(-24, 0), manager.AveriaSerifBold, 15, manager.ValheimOrange, true, Color.black, 36, 24, false)
                    .GetComponent<Text>();
                mark.name = "Beyond rune column";
                mark.alignment = TextAnchor.MiddleCenter;
                // Not a raycast target, so clicks still reach the row under the mark.
                mark.raycastTarget = false;
            }
            // Column 1 shows I, column 2 shows II, and any other value clears the mark.
            mark.text = runeColumns[index] switch { 1 => "I", 2 => "II", _ => "" };
        }
    }

    internal void SetBuyTenEnabled(bool enabled)
    {
        if (_buyTenButton != null) _buyTenButton.interactable = enabled;
    }

    internal void Close()
    {
        if (_panel != null) _panel.SetActive(false);
    }

    public void Dispose()
    {
        Close();
        if (_panel != null) UnityEngine.Object.Destroy(_panel);
        // Clearing the fields makes a later Open build a new panel and SearchFocused read false.
        _panel = null;
        _searchField = null;
        _bankDock = null;
    }

    private void Build(StoreGui store)
    {
        var manager = GUIManager.Instance;
        var top = new Vector2(.5f, 1);
        // Anchored at the top centre of the store's root panel and raised by Height + 8, that is
        // 158 units.
        _panel = manager.CreateWoodpanel(store.m_rootPanel.transform, top, top, new Vector2(0, Height + 8), Width, Height, false);
        _panel.name = "Beyond shop controls";
        _sections = new Button[4];
        int[] sectionViews = { -6, -5, -15, -16 };
        for (int index = 0; index < _sections.Length; index++)
        {
            // Copied into a local because the lambda would otherwise capture the shared loop
            // variable and see 4 when clicked, past the end of sectionViews.
            int target = sectionViews[index];
            // x = -157.5 + index × 105 gives -157.5, -52.5, 52.5 and 157.5 for buttons 100 wide,
            // leaving 5 units between them.
            _sections[index] = MakeButton(manager, "", new Vector2(-157.5f + index * 105f, -24), 100, 32, () => _select(target));
        }
        _previous = MakeButton(manager, "<", new Vector2(-170, -62), 40, 30, () => Step(-1));
        _next = MakeButton(manager, ">", new Vector2(170, -62), 40, 30, () => Step(1));
        _current = manager.CreateText("", _panel.transform, top, top, new Vector2(0, -62), manager.AveriaSerifBold, 19,
            manager.ValheimOrange, true, Color.black, 280, 30, false).GetComponent<Text>();
        _current.alignment = TextAnchor.MiddleCenter;
        _current.raycastTarget = false;
        var box = new GameObject("Beyond shop search", typeof(RectTransform), typeof(Image));
        var boxRect = box.GetComponent<RectTransform>();
        boxRect.SetParent(_panel.transform, false);
        boxRect.anchorMin = boxRect.anchorMax = top;
        boxRect.anchoredPosition = new Vector2(-60, -102);
        boxRect.sizeDelta = new Vector2(280, 30);
        box.GetComponent<Image>().color = new Color(0.10f, 0.115f, 0.14f, 1f);
        _searchField = box.AddComponent<InputField>();
        _searchField.targetGraphic = box.GetComponent<Image>();
        _searchField.textComponent = FieldText(manager, box.transform, "", Color.white);
        _searchField.placeholder = FieldText(manager, box.transform, L.Text("Search offers…"), Color.grey);
        _searchField.lineType = InputField.LineType.SingleLine;
        _searchField.characterLimit = 64;
        // Skips the callback while ResetSearch is clearing the text; every other change reports
        // the field's whole current text.
        _searchField.onValueChanged.AddListener(text => { if (!_resetting) _search(text); });
        _buyTenButton = MakeButton(manager, "", new Vector2(150, -102), 100, 30, () => _buyTen());
        // Stays disabled until SetBuyTenEnabled turns it on.
        _buyTenButton.interactable = false;
        _results = manager.CreateText("", _panel.transform, top, top, new Vector2(0, -132), manager.AveriaSerifBold, 14,
            Color.white, true, Color.black, Width - 24, 20, false).GetComponent<Text>();
        _results.alignment = TextAnchor.MiddleCenter;
        _results.raycastTarget = false;
        var dock = new GameObject("Beyond bank dock", typeof(RectTransform));
        _bankDock = dock.GetComponent<RectTransform>();
        _bankDock.SetParent(_panel.transform, false);
        // Anchored to the panel's bottom-right corner with a top-right pivot, so the dock hangs 8
        // units below the panel, right-aligned and as wide as it.
        _bankDock.anchorMin = _bankDock.anchorMax = new Vector2(1, 0);
        _bankDock.pivot = new Vector2(1, 1);
        _bankDock.anchoredPosition = new Vector2(0, -8);
        _bankDock.sizeDelta = new Vector2(Width, 204);
    }

    private static Text FieldText(GUIManager manager, Transform parent, string text, Color color)
    {
        var label = manager.CreateText(text, parent, new Vector2(0, .5f), new Vector2(0, .5f), new Vector2(140, 0),
            manager.AveriaSerifBold, 16, color, false, Color.black, 264, 26, false).GetComponent<Text>();
        label.alignment = TextAnchor.MiddleLeft;
        return label;
    }

    private Button MakeButton(GUIManager manager, string label, Vector2 position, float width, float height, Action click)
    {
        var top = new Vector2(.5f, 1);
        var button = manager.CreateButton(label, _panel.transform, top, top, position, width, height).GetComponent<Button>();
        manager.ApplyButtonStyle(button, 15);
        MenuPressSound.Install(button);
        button.onClick.AddListener(() => click());
        return button;
    }

    /// <summary>Moves to the neighbouring floor or crafting category.</summary>
    private void Step(int direction)
    {
        // Floor views move by one without wrapping and only within 0 to _stockFloor; e.g. view 3
        // with _stockFloor 3 ignores a forward step.
        if (_view >= 0)
        {
            int floor = _view + direction;
            if (floor >= 0 && floor <= _stockFloor) _select(floor);
            return;
        }
        int index = Array.IndexOf(CraftingViews, _view);
        // Trophies, tablets and the -5 and -6 aliases have no neighbours to step to.
        if (index < 0) return;
        // Crafting views wrap: going back from index 0 (view -1) gives (0 - 1 + 11) % 11 = 10,
        // which is view -13.
        _select(CraftingViews[(index + direction + CraftingViews.Length) % CraftingViews.Length]);
    }

    private void Refresh()
    {
        if (_panel == null) return;
        // Labels are rewritten only when the localization revision differs from the one last
        // written.
        if (_languageRevision != L.Revision)
        {
            _languageRevision = L.Revision;
            string[] names = { L.Text("Floors"), L.Text("Crafting"), L.Text("Trophies"), L.Text("Tablets") };
            for (int index = 0; index < _sections.Length; index++)
                _sections[index].GetComponentInChildren<Text>().text = names[index];
            _buyTenButton.GetComponentInChildren<Text>().text = L.Text("Buy x10");
        }
        // Before any floor is stocked only trophies and tablets can be chosen.
        _sections[0].interactable = _stockFloor >= 0 && _view < 0;
        // Like Floors above, the Crafting button is disabled while one of its own views is shown.
        _sections[1].interactable = _stockFloor >= 0 && !IsCrafting(_view);
        // Trophies and Tablets are each disabled only while already shown.
        _sections[2].interactable = _view != -15;
        _sections[3].interactable = _view != -16;
        // The arrows are shown only for floor and crafting views.
        bool stepping = _view >= 0 || IsCrafting(_view);
        _previous.gameObject.SetActive(stepping);
        _next.gameObject.SetActive(stepping);
        // On floors the back arrow stops at 0 and the forward arrow at _stockFloor; crafting views
        // wrap, so both arrows stay enabled there.
        _previous.interactable = _view > 0 || IsCrafting(_view);
        _next.interactable = (_view >= 0 && _view < _stockFloor) || IsCrafting(_view);
        // E.g. view -3 is index 2 of CraftingViews and shows "Runes"; any negative view that is
        // neither crafting nor -15 shows "Tablets".
        _current.text = _view >= 0 ? L.Format("Floor {0}", _view)
            : IsCrafting(_view) ? L.Text(CraftingNames[Array.IndexOf(CraftingViews, _view)])
            : _view == -15 ? L.Text("Trophies") : L.Text("Tablets");
    }
}
