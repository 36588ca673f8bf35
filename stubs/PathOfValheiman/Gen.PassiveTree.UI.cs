// Plain stand-in for the mod "Path of Valheiman" (treextr.pathofvalheiman 6.0.16), written from this project's calls.
// Members as the project calls them; values set are the values read back.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
namespace PassiveTree.UI
{
    public partial class ItemTooltip
    {
        /// <summary>
        /// Mimics the mod's tree window, tooltip, search, crafting and storage UI classes with
        /// minimal bodies: most methods are empty or return default, and properties give back what
        /// was set. The Unity objects it builds (tabs, buttons, text, images, window shells) get
        /// only their rect layout, sprite, color, text and click listener. Sprites from Art and
        /// textures from Zone are cached by key, so repeated calls with the same key return the
        /// same object. The inventory prefixes return false only while their flag is on and the
        /// item is non-null, and record that item in Binned or Selected.
        /// </summary>
        public static void RefreshCurrent() {  }
        private static System.Collections.Generic.List<TMPro.TextMeshProUGUI> linked;
        private static System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<UnityEngine.UI.Image, string>> glyphs;
        public static bool Details { [MethodImpl(MethodImplOptions.NoInlining)] get; set; }
        private static bool allShown;
        public static bool Plain;
        public static UnityEngine.Color LootTint;
        public partial class Affix { }
        public partial class Core { }
        public partial class Model { }
        public partial class Sheet { }
        [MethodImpl(MethodImplOptions.NoInlining)] public static PassiveTree.UI.ItemTooltip.Model BuildCore(ItemDrop.ItemData item) { return new PassiveTree.UI.ItemTooltip.Model(); }
        [MethodImpl(MethodImplOptions.NoInlining)] public static void Show(PassiveTree.UI.ItemTooltip.Sheet sheet, PassiveTree.UI.ItemTooltip.Model model) { }
    }
    public partial class NodeView : UnityEngine.EventSystems.IPointerEnterHandler, UnityEngine.EventSystems.IPointerExitHandler, UnityEngine.EventSystems.IPointerClickHandler
    {
        public PassiveTree.Node Node { get; set; }
        public PassiveTree.UI.TreeWindow Window { get; set; }
        public bool TickHover(float unscaledDeltaTime) { return default; }
        public bool HitLine { get; private set; }
        [MethodImpl(MethodImplOptions.NoInlining)] public void ShowHitLine(bool flag) { HitLine = flag; }
        [MethodImpl(MethodImplOptions.NoInlining)] public void OnPointerEnter(UnityEngine.EventSystems.PointerEventData eventData) { hover = true; }
        [MethodImpl(MethodImplOptions.NoInlining)] public void OnPointerExit(UnityEngine.EventSystems.PointerEventData eventData) { hover = false; }
        [MethodImpl(MethodImplOptions.NoInlining)] public void OnPointerClick(UnityEngine.EventSystems.PointerEventData eventData) { Clicked++; }
        public int Clicked { get; private set; }
        public UnityEngine.UI.Image Bg { get; set; }
        public UnityEngine.UI.Image Ring { get; set; }
        public UnityEngine.UI.Image Glow { get; set; }
        public UnityEngine.UI.Image Icon { get; set; }
        private bool hover;
    }
    public partial class TreeStyle
    {
        public static float Size(PassiveTree.NodeSize size) { return size == PassiveTree.NodeSize.Small ? 46f : size == PassiveTree.NodeSize.Medium ? 64f : size == PassiveTree.NodeSize.Large ? 84f : 96f; }
        public static UnityEngine.Color DarkFill { get; set; } = new Color(0.1f, 0.1f, 0.11f, 1f);
    }
    public partial class TreeWindow
    {
        public UnityEngine.Transform Root { get; set; }
        public bool Building { get; set; }
        public void Pan(UnityEngine.Vector2 delta) {  }
        public void Zoom(float delta) {  }
        public void ZoomBy(float a0) {  }
        public void MarkCullDirty() {  }
        public void MarkVisibleDirty() {  }
        public static bool TypingInSearch { get; set; }
        private GameObject payStrip;
        private UnityEngine.UI.Button respecBtn;
        private UnityEngine.UI.Button resetAllBtn;
        private RectTransform rootRect;
        private RectTransform tooltip;
        private RectTransform topSearchGroup;
        // Tabs of the tree window: the main tree, crafting and the custom trees by name.
        private UnityEngine.UI.Image craftTabMain;
        private UnityEngine.UI.Image craftTabCraft;
        private List<(UnityEngine.UI.Image Image, string Name)> customTabs = new List<(UnityEngine.UI.Image Image, string Name)>();
        private static int escFrame;
        private RectTransform generationBox;
        private bool craftMode;
        private string customOpen;
        // Navigation state of the tree view.
        private RectTransform content;
        private RectTransform viewportRect;
        private float zoom = 1f;
        private float zoomTarget = 1f;
        private bool zooming;
        private Vector2 zoomPivot;
        private Vector2 zoomAt;
        private float reachCache;
        private bool flying;
        private bool cullDirty;
        private bool visibleDirty;
        private Rect lastCull;
        private int lod;
        private bool craftCullPending;
        private Vector2 craftCullPan;
        private float craftCullZoom;
        // A tab of the tab bar, 170 wide, its left edge at x.
        [MethodImpl(MethodImplOptions.NoInlining)] private UnityEngine.UI.Image Tab(Transform parent, string label, float x, UnityEngine.Events.UnityAction onClick)
        {
            var go = new GameObject(label ?? "Tab", typeof(RectTransform));
            if (parent != null) go.transform.SetParent(parent, false);
            var rect = (RectTransform)go.transform;
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0f, 0.5f);
            rect.anchoredPosition = new Vector2(x, 0f); rect.sizeDelta = new Vector2(170f, 32f);
            UiKit.Text(rect, "Label", label, 18f, UiKit.Body, TMPro.TextAlignmentOptions.Center, false);
            go.AddComponent<PassiveTree.UI.TreeSwitchFeedback>();
            var image = go.AddComponent<UnityEngine.UI.Image>();
            var button = go.AddComponent<UnityEngine.UI.Button>();
            if (onClick != null) button.onClick.AddListener(onClick);
            return image;
        }
        [MethodImpl(MethodImplOptions.NoInlining)] private void PaintTab(UnityEngine.UI.Image tab, bool selected) { if (tab != null) { tab.color = selected ? Color.white : new Color(0.6f, 0.6f, 0.6f, 1f); tab.GetComponent<PassiveTree.UI.TreeSwitchFeedback>()?.Paint(); } }
        [MethodImpl(MethodImplOptions.NoInlining)] private void PaintTabs()
        {
            PaintTab(craftTabMain, !craftMode && customOpen == null);
            PaintTab(craftTabCraft, craftMode);
            foreach (var tab in customTabs) PaintTab(tab.Image, tab.Name == customOpen);
        }
        [MethodImpl(MethodImplOptions.NoInlining)] private void SetCraftMode(bool on) { craftMode = on; customOpen = null; PaintTabs(); }
        [MethodImpl(MethodImplOptions.NoInlining)] private void LeaveCustom(string name) { if (customOpen == name) customOpen = null; PaintTabs(); }
        [MethodImpl(MethodImplOptions.NoInlining)] private void OpenCustom(string name) { customOpen = name; craftMode = false; PaintTabs(); }
        [MethodImpl(MethodImplOptions.NoInlining)] private void RefreshCustomTabs()
        {
            foreach (var tab in customTabs) if (tab.Image != null) UnityEngine.Object.Destroy(tab.Image.gameObject);
            customTabs.Clear();
            PaintTabs();
        }
        [MethodImpl(MethodImplOptions.NoInlining)] private void BuildCraftToggle()
        {
            if (craftTabMain == null) craftTabMain = Tab(tabBar, "Tree", 0f, () => SetCraftMode(false));
            if (craftTabCraft == null) craftTabCraft = Tab(tabBar, "Craft", 178f, () => SetCraftMode(true));
            PaintTabs();
        }
        [MethodImpl(MethodImplOptions.NoInlining)] private void Update() { if (zooming) { zoom = Mathf.MoveTowards(zoom, zoomTarget, Time.unscaledDeltaTime); zooming = zoom != zoomTarget; } }
        [MethodImpl(MethodImplOptions.NoInlining)] private static void DressNode(GameObject go, PassiveTree.UI.NodeView view, PassiveTree.Node node, Sprite icon, float size)
        {
            if (go == null || view == null) return;
            view.Node = node;
            // A node is its dark fill, its frame, a glow and its icon, stacked.
            if (view.Bg == null) view.Bg = UiKit.Image(go.transform, "Bg", UiKit.Circle, TreeStyle.DarkFill);
            if (view.Glow == null) view.Glow = UiKit.Image(go.transform, "Glow", UiKit.Circle, Color.clear);
            if (view.Ring == null) view.Ring = UiKit.Image(go.transform, "Ring", UiKit.NodeFrame(node != null ? node.Size : NodeSize.Small, 0), Color.white);
            if (view.Icon == null) view.Icon = UiKit.Image(go.transform, "Icon", icon, Color.white);
            view.Icon.sprite = icon;
            ((RectTransform)go.transform).sizeDelta = new Vector2(size, size);
        }
        [MethodImpl(MethodImplOptions.NoInlining)] private RectTransform TipShell(Transform parent, string title, float width, ref TMPro.TextMeshProUGUI body)
        {
            return PassiveTree.UI.RefinedUI.Window(parent, title, width, 0f, ref body, "");
        }
        [MethodImpl(MethodImplOptions.NoInlining)] private void PositionTooltip() { if (tooltip != null) tooltip.anchoredPosition = Vector2.zero; }
        [MethodImpl(MethodImplOptions.NoInlining)] private void TickZoom() { if (zooming) Update(); }
        [MethodImpl(MethodImplOptions.NoInlining)] private void UpdateBackgroundCover() { visibleDirty = true; }
    }
    public partial class UiKit
    {
        public static UnityEngine.Color Body { get; set; } = new Color(0.9f, 0.88f, 0.82f, 1f);
        public static UnityEngine.Color Gold { get; set; } = new Color(0.86f, 0.7f, 0.38f, 1f);
        public static UnityEngine.Color Dim { get; set; } = new Color(0.6f, 0.58f, 0.54f, 1f);
        public static UnityEngine.Sprite ArtPanel { get; set; } = Blank("ArtPanel");
        public static UnityEngine.Sprite White { get; set; } = Blank("White");
        public static UnityEngine.Sprite StartMark { get; set; } = Blank("StartMark");
        public static UnityEngine.Sprite Circle { get; set; } = Blank("Circle");
        private static readonly Dictionary<string, Sprite> art = new Dictionary<string, Sprite>();
        // Blank art, one sprite per name.
        private static Sprite Blank(string name)
        {
            var sprite = Sprite.Create(new Texture2D(32, 32, TextureFormat.RGBA32, false), new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f));
            sprite.name = name;
            return sprite;
        }
        private static Sprite Art(string name) { Sprite sprite; if (!art.TryGetValue(name, out sprite)) art[name] = sprite = Blank(name); return sprite; }
        public static UnityEngine.Sprite NodeFrame(PassiveTree.NodeSize size, int state) { return Art("frame." + size + "." + state); }
        /// <summary>A button with its label, anchored at anchor and placed at position, that calls click.</summary>
        public static UnityEngine.UI.Button Button(UnityEngine.Transform parent, string label, UnityEngine.Vector2 anchor, UnityEngine.Vector2 position, UnityEngine.Vector2 size, UnityEngine.Events.UnityAction click, float a6, bool primary, object a8)
        {
            var go = new GameObject(label ?? "Button", typeof(RectTransform));
            var rect = (RectTransform)go.transform;
            if (parent != null) rect.SetParent(parent, false);
            rect.anchorMin = rect.anchorMax = anchor; rect.anchoredPosition = position; rect.sizeDelta = size;
            var image = go.AddComponent<UnityEngine.UI.Image>();
            image.sprite = ArtButton(primary ? "primary" : "normal");
            var button = go.AddComponent<UnityEngine.UI.Button>();
            button.targetGraphic = image;
            if (click != null) button.onClick.AddListener(click);
            Stretch(Text(rect, "Text", label, a6, Body, TMPro.TextAlignmentOptions.Center, false).gameObject, 0f, 0f, 0f, 0f);
            return button;
        }
        /// <summary>Fills the parent, inset by left, right, top and bottom.</summary>
        public static void Stretch(UnityEngine.GameObject gameObject, float a1, float a2, float a3, float a4)
        {
            var rect = gameObject != null ? gameObject.transform as RectTransform : null;
            if (rect == null) return;
            rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one;
            rect.offsetMin = new Vector2(a1, a4); rect.offsetMax = new Vector2(-a2, -a3);
        }
        public static UnityEngine.Color Danger { get; set; } = new Color(0.85f, 0.25f, 0.2f, 1f);
        /// <summary>A pin mark in the tooltip's corner, shown while the tooltip is pinned.</summary>
        public static System.Action<bool> PinMark(UnityEngine.RectTransform _tooltip)
        {
            if (_tooltip == null) return shown => { };
            var mark = Image(_tooltip, "Pin", Art("pin"), Gold);
            mark.gameObject.SetActive(false);
            return shown => { if (mark != null) mark.gameObject.SetActive(shown); };
        }
        public static UnityEngine.Sprite ArtButton(string a0) { return Art("button." + a0); }
        private static readonly Dictionary<string, Texture2D> zones = new Dictionary<string, Texture2D>();
        public static UnityEngine.Texture2D Zone(string a0, bool a1) { Texture2D zone; if (!zones.TryGetValue(a0 + a1, out zone)) zones[a0 + a1] = zone = new Texture2D(64, 64, TextureFormat.RGBA32, false) { name = a0 }; return zone; }
        [MethodImpl(MethodImplOptions.NoInlining)] public static TMPro.TextMeshProUGUI Text(RectTransform parent, string name, string text, float size, Color color, TMPro.TextAlignmentOptions alignment) { return Text(parent, name, text, size, color, alignment, false); }
        [MethodImpl(MethodImplOptions.NoInlining)] public static TMPro.TextMeshProUGUI Text(Transform parent, string name, string text, float size, Color color, TMPro.TextAlignmentOptions alignment, bool title) { var go = new GameObject(name, typeof(RectTransform)); if (parent != null) go.transform.SetParent(parent, false); var label = go.AddComponent<TMPro.TextMeshProUGUI>(); label.text = text; label.fontSize = size; label.color = color; return label; }
        public static UnityEngine.UI.Image Image(Transform parent, string name, Sprite sprite, Color color) { var go = new GameObject(name, typeof(RectTransform)); if (parent != null) go.transform.SetParent(parent, false); var image = go.AddComponent<UnityEngine.UI.Image>(); image.sprite = sprite; image.color = color; return image; }
    }
    public partial class SearchText
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public static string FoldForSearch(string value) { return (value ?? "").ToLowerInvariant(); }
    }
    public partial class SearchScan
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public static bool Step(List<(string Id, string Search)> index, List<string> terms, ref int cursor, bool all, int budget, HashSet<string> hits, List<string> autocomplete) { if (index == null || terms == null || hits == null) return true; int end = Math.Min(index.Count, cursor + Math.Max(0, budget)); for (; cursor < end; cursor++) { var row = index[cursor]; bool ok = all; foreach (var term in terms) { bool has = row.Search != null && row.Search.Contains(term); ok = all ? ok && has : ok || has; } if (ok) hits.Add(row.Id); } return cursor >= index.Count; }
    }
    public partial class SearchVisualPolicy
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public static bool DimNode(bool searching, bool hit, bool allocated, bool queued, bool refund) { return default; }
    }
    public partial class TreeSearchInput
    {
        public void SetTextWithoutNotify(string a0) {  }
        public UnityEngine.Events.UnityEvent<string> onValueChanged { get; set; } = new UnityEngine.Events.UnityEvent<string>();
        public UnityEngine.Events.UnityEvent<string> onSelect { get; set; } = new UnityEngine.Events.UnityEvent<string>();
        public UnityEngine.Events.UnityEvent<string> onDeselect { get; set; } = new UnityEngine.Events.UnityEvent<string>();
        public UnityEngine.Events.UnityEvent<string> onEndEdit { get; set; } = new UnityEngine.Events.UnityEvent<string>();
        public UnityEngine.UI.Graphic placeholder { get; set; }
        public Action EscapeKey;
        public Action<bool> FinishEditing;
        [MethodImpl(MethodImplOptions.NoInlining)] public void FocusAll() { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void Blur() { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void ClearQuery() { SetTextWithoutNotify(""); }
    }
    public partial class LinkView
    {
        public UnityEngine.Vector2[] Path { get; set; }
        public bool Refund { get; set; }
        public bool Taken { get; set; }
        public bool Half { get; set; }
    }
    public partial class LinkMesh
    {
        public bool Glow { get; set; }
        public float Width { get; set; }
        public bool CutByZones { get; set; }
        public List<PassiveTree.UI.LinkView> Links { get; set; } = new List<PassiveTree.UI.LinkView>();
    }
    public partial class CorruptionFx
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public static void Shatter(InventoryGrid grid, ItemDrop.ItemData item) {  }
    }
    public partial class RunicAnvilWindow
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public static void Click(PassiveTree.UI.RunicAnvilWindow.Cell cell, UnityEngine.EventSystems.PointerEventData.InputButton button)
        {
            // A material's cell hands a stack of it (one with the right button) to the player, as the anvil's own action.
            Container c = shown;
            if (c == null || cell == null || cell.Target || cell.Slot >= 0 || string.IsNullOrEmpty(cell.Id) || Player.m_localPlayer == null) return;
            int want = button == UnityEngine.EventSystems.PointerEventData.InputButton.Right ? 1 : int.MaxValue;
            PassiveTree.RunicCraft.Anvil.Do(c, () => PassiveTree.RunicCraft.Anvil.Withdraw(c, cell.Id, Player.m_localPlayer.GetInventory(), want));
        }
        private static System.Collections.Generic.List<PassiveTree.UI.RunicAnvilWindow.Cell> stockCells;
        private static System.Collections.Generic.List<PassiveTree.UI.RunicAnvilWindow.Cell> slotCells;
        private static UnityEngine.UI.Button forge;
        private static UnityEngine.UI.Button upgrade;
        private static PassiveTree.UI.RunicAnvilWindow.Cell targetCell;
    }
    public partial class RunicAnvilWindow
    {
        public partial class Cell
        {
            [MethodImpl(MethodImplOptions.NoInlining)] public void OnDrop(UnityEngine.EventSystems.PointerEventData pointerEventData) {  }
            public string Id;
            public int Slot;
            public bool Target;
        }
    }
    public partial class TreeSwitchFeedback
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public void Paint() { if (warmth != null) warmth.enabled = true; }
        private UnityEngine.UI.Image warmth;
    }
    public partial class RuneChestWindow
    {
        public static string[][] SlotRows { [MethodImpl(MethodImplOptions.NoInlining)] get; set; } = PassiveTree.ModContent.RuneRows;
        [MethodImpl(MethodImplOptions.NoInlining)] public static void Click(PassiveTree.UI.RuneChestWindow.Cell cell, UnityEngine.EventSystems.PointerEventData.InputButton button)
        {
            // A rune's cell hands a stack of it to the player.
            if (shown != null && cell != null && cell.Id != null && Player.m_localPlayer != null) PassiveTree.RuneChest.Withdraw(shown, cell.Id, Player.m_localPlayer.GetInventory());
        }
        [MethodImpl(MethodImplOptions.NoInlining)] public static InventoryElement WorkingElement(ItemDrop.ItemData itemData) { return default; }
        private static System.Collections.Generic.List<PassiveTree.UI.RuneChestWindow.Cell> cells;
        private static float builtSpace;
    }
    public partial class RuneChestWindow
    {
        public partial class Cell
        {
            [MethodImpl(MethodImplOptions.NoInlining)] public void OnDrop(UnityEngine.EventSystems.PointerEventData pointerEventData) {  }
            [MethodImpl(MethodImplOptions.NoInlining)] public void OnPointerDown(UnityEngine.EventSystems.PointerEventData pointerEventData) {  }
            public UnityEngine.UI.Image Icon;
            public TMPro.TMP_Text Number;
            public UITooltip Tip;
            public InventoryElement Element;
            public string Id;
        }
    }
    public partial class RefinedUI
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public static RectTransform Window(UnityEngine.Transform parent, string title, float width, float height, ref TMPro.TextMeshProUGUI body, string text)
        {
            // A titled window shell with a body text, sized width x height.
            var go = new GameObject(title ?? "Window", typeof(RectTransform));
            var rect = (RectTransform)go.transform;
            if (parent != null) rect.SetParent(parent, false);
            rect.sizeDelta = new Vector2(width, height);
            body = new GameObject("Body", typeof(RectTransform)).AddComponent<TMPro.TextMeshProUGUI>();
            body.transform.SetParent(rect, false);
            body.text = text ?? "";
            return rect;
        }
        [MethodImpl(MethodImplOptions.NoInlining)] public static Sprite Row(string id) { return null; }
    }
    public partial class TrashMode
    {
        public static bool Active { [MethodImpl(MethodImplOptions.NoInlining)] get; set; }
        // The mod's own hooks on the game's inventory: while trash mode is on, a selected item is binned.
        public static readonly List<ItemDrop.ItemData> Binned = new List<ItemDrop.ItemData>();
        private static class InventoryGui_OnSelectedItem
        {
            [MethodImpl(MethodImplOptions.NoInlining)] public static bool Prefix(InventoryGui gui, InventoryGrid grid, ItemDrop.ItemData item)
            {
                if (!Active || item == null) return true;
                Binned.Add(item);
                return false;
            }
        }
        private static class InventoryGui_Update
        {
            [MethodImpl(MethodImplOptions.NoInlining)] public static void Prefix(InventoryGui gui)
            {
                if (gui == null || !InventoryGui.IsVisible()) Active = false;
            }
        }
    }
    public partial class EnchantWindow
    {
        public static bool Open { [MethodImpl(MethodImplOptions.NoInlining)] get; set; }
        public static ItemDrop.ItemData Selected { get; set; }
        private static class Select
        {
            // While the enchant window is open, a selected item becomes its target instead of the game's selection.
            [MethodImpl(MethodImplOptions.NoInlining)] public static bool Prefix(InventoryGui gui, InventoryGrid grid, ItemDrop.ItemData item, InventoryGrid.Modifier mod)
            {
                if (!Open || item == null) return true;
                Selected = item;
                return false;
            }
        }
    }
    public partial class EnemyHealthText
    {
        public partial class UpdateHuds
        {
            [MethodImpl(MethodImplOptions.NoInlining)] public static void Postfix() {  }
        }
    }
    public partial class TreeControlsHelp
    {
        /// <summary>The panel listing the tree's mouse and key controls.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)] public static RectTransform Create(Transform parent)
        {
            var rect = (RectTransform)new GameObject("TreeControlsHelp", typeof(RectTransform)).transform;
            if (parent != null) rect.SetParent(parent, false);
            rect.sizeDelta = new Vector2(318f, 220f);
            UiKit.Stretch(UiKit.Text(rect, "Text", "Drag: pan\nWheel: zoom\nClick: allocate\nCtrl+F: search", 15f, UiKit.Dim, TMPro.TextAlignmentOptions.TopLeft, false).gameObject, 8f, 8f, 8f, 8f);
            return rect;
        }
    }
}
