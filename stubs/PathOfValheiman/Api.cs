// Plain stand-in for the mod "Path of Valheiman" (treextr.pathofvalheiman 6.0.16), written from this project's calls.
// The parts with state: capabilities, version, registries, windows and stores.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Valheiman.Api
{
    public partial class Pov
    {
        /// <summary>The public API version this stand-in offers.</summary>
        public static readonly System.Version ApiVersion = new System.Version(1, 9, 0);
        /// <summary>The mod version this stand-in stands for.</summary>
        public static readonly System.Version ModVersion = new System.Version(6, 0, 16);
        private static readonly HashSet<string> Capabilities = new HashSet<string>(StringComparer.Ordinal)
        {
            "affixes.catalog", "affixes.custom", "ascendancies", "attributes", "ballistas", "creatures", "creatures.leave-alone", "difficulty",
            "equipment", "events", "gems", "hud", "hud.claim", "items.details", "items.kinds", "progress", "shield",
            "stats", "trees", "trees.custom",
        };
        public static bool Has(string feature) { return feature != null && Capabilities.Contains(feature); }
        public static bool AtLeast(int major, int minor) { return ModVersion.CompareTo(new System.Version(major, minor)) >= 0; }
    }

    public partial class Creatures
    {
        private static readonly Dictionary<string, string> Left = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>Keeps prefabs another plug-in scales itself; the owner is kept beside it.</summary>
        public static void LeaveAlone(string prefabName, string pluginGuid) { if (!string.IsNullOrEmpty(prefabName)) Left[prefabName] = pluginGuid; }
        public static bool IsLeftAlone(string prefabName) { return prefabName != null && Left.ContainsKey(prefabName); }
        public static int BiomeLevel(Heightmap.Biome biome)
        {
            switch (biome)
            {
                case Heightmap.Biome.Meadows: return 1;
                case Heightmap.Biome.BlackForest: return 10;
                case Heightmap.Biome.Swamp: return 20;
                case Heightmap.Biome.Mountain: return 30;
                case Heightmap.Biome.Plains: return 40;
                case Heightmap.Biome.Mistlands: return 50;
                case Heightmap.Biome.AshLands: return 60;
                case Heightmap.Biome.DeepNorth: return 70;
                case Heightmap.Biome.Ocean: return 20;
                default: return 1;
            }
        }
    }

    public partial class Grant
    {
        /// <summary>Tree experience granted so far, by kind.</summary>
        public static readonly Dictionary<XpKind, float> Granted = new Dictionary<XpKind, float>();
        public static bool TreeXp(float amount, XpKind kind, string source)
        {
            if (!(amount > 0f) || float.IsInfinity(amount)) return false;
            float had; Granted.TryGetValue(kind, out had); Granted[kind] = had + amount; return true;
        }
    }

    public partial class Stats
    {
        private static readonly Dictionary<string, float> Values = new Dictionary<string, float>(StringComparer.Ordinal);
        public static float Get(string id) { float v; return id != null && Values.TryGetValue(id, out v) ? v : 0f; }
        public static void Set(string id, float value) { if (id != null) Values[id] = value; }
    }
}

namespace PassiveTree.UI
{
    public partial class TreeWindow
    {
        public static bool IsOpen { get; private set; }
        public static TreeWindow Instance { get; set; }
        public static void Ensure()
        {
            if (Instance != null) return;
            var go = new GameObject("PassiveTree.TreeWindow");
            Instance = go.AddComponent<TreeWindow>();
        }
        // The window's parts, built on the first opening: a canvas root with its background, the tree's viewport and
        // content, the search box, the refund buttons and currency strip, a tooltip, and the tab bar.
        private RectTransform tabBar;
        public void Open()
        {
            if (Root == null) Build();
            Root.gameObject.SetActive(true);
            IsOpen = true;
        }
        public void Close() { IsOpen = false; if (Root != null) Root.gameObject.SetActive(false); }
        private void Build()
        {
            Building = true;
            rootRect = Rect(transform, "Root"); rootRect.sizeDelta = new Vector2(1920f, 1080f);
            rootRect.gameObject.AddComponent<Canvas>();
            Root = rootRect;
            UiKit.Stretch(UiKit.Image(Root, "Bg", UiKit.ArtPanel, new Color(0.08f, 0.08f, 0.09f, 0.96f)).gameObject, 0f, 0f, 0f, 0f);
            viewportRect = Rect(Root, "Viewport"); UiKit.Stretch(viewportRect.gameObject, 20f, 20f, 64f, 20f);
            content = Rect(viewportRect, "Content");
            topSearchGroup = Rect(Root, "Search"); topSearchGroup.sizeDelta = new Vector2(420f, 36f); topSearchGroup.anchoredPosition = new Vector2(0f, 500f);
            var input = topSearchGroup.gameObject.AddComponent<TreeSearchInput>();
            UiKit.Stretch(UiKit.Image(topSearchGroup, "SearchSurface", UiKit.White, Color.white).gameObject, 0f, 0f, 0f, 0f);
            RectTransform text = Rect(topSearchGroup, "TextViewport"); UiKit.Stretch(text.gameObject, 38f, 12f, 2f, 2f);
            input.placeholder = UiKit.Text(text, "Placeholder", "Search the tree", 16f, UiKit.Dim, TMPro.TextAlignmentOptions.TopLeft, false);
            UiKit.Text(topSearchGroup, "SearchCount", "", 14f, UiKit.Dim, TMPro.TextAlignmentOptions.MidlineRight, false);
            UiKit.Button(topSearchGroup, "x", new Vector2(1f, 0.5f), new Vector2(-16f, 0f), new Vector2(28f, 28f), input.ClearQuery, 16f, false, null).name = "SearchClear";
            respecBtn = UiKit.Button(Root, "Refund points", new Vector2(1f, 0f), new Vector2(-160f, 40f), new Vector2(300f, 38f), null, 18f, false, null);
            resetAllBtn = UiKit.Button(Root, "Refund all", new Vector2(1f, 0f), new Vector2(-470f, 40f), new Vector2(300f, 38f), null, 18f, false, null);
            payStrip = Rect(Root, "PayStrip").gameObject; ((RectTransform)payStrip.transform).sizeDelta = new Vector2(300f, 30f);
            UiKit.Button(payStrip.transform, "Coins", new Vector2(0f, 0.5f), new Vector2(75f, 0f), new Vector2(146f, 30f), () => Progress.PayWith = Progress.RespecPay.Coins, 14f, false, null).name = "StripCoins";
            UiKit.Button(payStrip.transform, "Eyes", new Vector2(1f, 0.5f), new Vector2(-75f, 0f), new Vector2(146f, 30f), () => Progress.PayWith = Progress.RespecPay.Eyes, 14f, false, null).name = "StripEyes";
            TMPro.TextMeshProUGUI body = null;
            tooltip = TipShell(Root, "Tooltip", 420f, ref body); tooltip.gameObject.SetActive(false);
            TreeControlsHelp.Create(Root);
            tabBar = Rect(Root, "Tabs"); tabBar.anchorMin = tabBar.anchorMax = new Vector2(0.5f, 1f); tabBar.sizeDelta = new Vector2(348f, 36f);
            BuildCraftToggle();
            Building = false;
        }
        private static RectTransform Rect(Transform parent, string name)
        {
            var rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
            rect.SetParent(parent, false);
            return rect;
        }
    }

    public partial class RuneChestWindow
    {
        private static RectTransform window;
        private static Container shown;
        public static bool IsOpen { get { return shown != null; } }
        public static Container Current { get { return shown; } }
        public static void Open(Container container) { shown = container; }
        public static void Close() { shown = null; }
        // Each frame the inventory shows a container: open on it when it is a rune chest (drawn from its book), else restore.
        [MethodImpl(MethodImplOptions.NoInlining)] public static void Refresh(InventoryGui gui)
        {
            Container c = gui == null ? null : gui.m_currentContainer;
            if (c == null || !PassiveTree.RuneChest.Is(c)) { if (shown != null) Restore(); return; }
            Draw(gui, c);
        }
        // The window closes and the game's container panel is as the game shows it again.
        [MethodImpl(MethodImplOptions.NoInlining)] public static void Restore() { shown = null; Hide(window); }
        // The mod's hooks on the game's inventory callbacks while the rune chest is shown: the chest takes them over.
        private static class TakeAll
        {
            [MethodImpl(MethodImplOptions.NoInlining)] public static bool Prefix(InventoryGui gui) { return shown == null; }
        }
        private static class PlaceStacks
        {
            [MethodImpl(MethodImplOptions.NoInlining)] public static bool Prefix(InventoryGui gui) { return shown == null; }
        }
        private static class DropOutside
        {
            [MethodImpl(MethodImplOptions.NoInlining)] public static bool Prefix(InventoryGui gui) { return shown == null; }
        }
        private static class DepositClick
        {
            [MethodImpl(MethodImplOptions.NoInlining)] public static bool Prefix(InventoryGui gui, InventoryGrid grid, ItemDrop.ItemData item, InventoryGrid.Modifier mod)
            {
                if (shown == null || item == null || grid == null) return true;
                PassiveTree.RuneChest.Deposit(shown, grid.GetInventory(), item, item.m_stack, mod == InventoryGrid.Modifier.Move);
                return false;
            }
        }

    }

    public partial class RunicAnvilWindow
    {
        private static RectTransform window;
        private static Container shown;
        public static bool IsOpen { get { return shown != null; } }
        public static Container Current { get { return shown; } }
        public static void Open(Container container) { shown = container; }
        public static void Close() { shown = null; }
        // Each frame the inventory shows a container: open on it when it is a runic anvil (drawn from its stock and slots), else restore.
        [MethodImpl(MethodImplOptions.NoInlining)] public static void Refresh(InventoryGui gui)
        {
            Container c = gui == null ? null : gui.m_currentContainer;
            if (c == null || !PassiveTree.RunicCraft.Anvil.Is(c)) { if (shown != null) Restore(); return; }
            Draw(gui, c);
            // The anvil takes the place of the game's container panel while it is shown.
            gui.m_container.gameObject.SetActive(false);
        }
        // The window closes and the game's container panel is as the game shows it again.
        [MethodImpl(MethodImplOptions.NoInlining)] public static void Restore() { shown = null; RuneChestWindow.Hide(window); }
        // Forge commits the slotted modifiers to the target; Upgrade raises the anvil a stage; each says why it did not.
        [MethodImpl(MethodImplOptions.NoInlining)] public static void OnForge()
        {
            if (shown == null) return;
            var mods = new List<string>(Array.FindAll(PassiveTree.RunicCraft.Anvil.Slots(shown), id => !string.IsNullOrEmpty(id)));
            string why = PassiveTree.RunicCraft.Craft.Commit(shown, mods).Why;
            if (!string.IsNullOrEmpty(why)) Player.m_localPlayer?.Message(MessageHud.MessageType.Center, why);
        }
        [MethodImpl(MethodImplOptions.NoInlining)] public static void OnUpgrade()
        {
            string why = null;
            if (shown != null && !PassiveTree.RunicCraft.Anvil.Upgrade(shown, ref why)) Player.m_localPlayer?.Message(MessageHud.MessageType.Center, why);
        }
        [MethodImpl(MethodImplOptions.NoInlining)] public static void OnRepair() { }
        // The mod's hooks on the game's inventory callbacks while the anvil is shown: the anvil takes them over.
        private static class TakeAll
        {
            [MethodImpl(MethodImplOptions.NoInlining)] public static bool Prefix(InventoryGui gui) { return shown == null; }
        }
        private static class DropOutside
        {
            [MethodImpl(MethodImplOptions.NoInlining)] public static bool Prefix(InventoryGui gui) { return shown == null; }
        }
        private static class Deposit
        {
            [MethodImpl(MethodImplOptions.NoInlining)] public static bool Prefix(InventoryGui gui, InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
            {
                if (shown == null || item == null || grid == null) return true;
                PassiveTree.RunicCraft.Anvil.Deposit(shown, grid.GetInventory(), item, item.m_stack);
                return false;
            }
        }

    }
}

namespace PassiveTree
{
    public partial class RuneChest
    {
        internal static string KeyOf(ItemDrop.ItemData item)
        {
            return item == null ? null : item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name;
        }
        private static Store StoreOf(Container c) { return c == null ? null : c.GetComponent<Store>(); }
        [MethodImpl(MethodImplOptions.NoInlining)] public static bool Is(Container c) { return StoreOf(c) != null; }
        [MethodImpl(MethodImplOptions.NoInlining)] public static bool Deposit(Container c, Inventory from, ItemDrop.ItemData item, int amount, bool all)
        {
            Store store = StoreOf(c); string key = KeyOf(item);
            if (store == null || key == null || amount < 1 || item.m_stack < amount) return false;
            if (from != null && !from.RemoveItem(item, amount)) return false;
            Balance balance;
            if (!store.Book.TryGetValue(key, out balance)) store.Book[key] = balance = new Balance { Sample = item.Clone() };
            balance.Count += amount;
            return true;
        }
        [MethodImpl(MethodImplOptions.NoInlining)] public static int Withdraw(Container c, string id, Inventory to)
        {
            Store store = StoreOf(c); Balance balance;
            if (store == null || id == null || !store.Book.TryGetValue(id, out balance) || balance.Count <= 0 || balance.Sample == null) return 0;
            int take = (int)System.Numerics.BigInteger.Min(balance.Count, Math.Max(1, balance.Sample.m_shared.m_maxStackSize));
            ItemDrop.ItemData stack = balance.Sample.Clone(); stack.m_stack = take;
            if (to != null && !to.AddItem(stack)) return 0;
            balance.Count -= take;
            if (balance.Count <= 0) store.Book.Remove(id);
            return take;
        }
        [MethodImpl(MethodImplOptions.NoInlining)] public static bool Spend(Container c, string id, int count)
        {
            Store store = StoreOf(c); Balance balance;
            if (store == null || id == null || count < 0 || !store.Book.TryGetValue(id, out balance) || balance.Count < count) return false;
            balance.Count -= count;
            return true;
        }
        [MethodImpl(MethodImplOptions.NoInlining)] public static void Refund(Container c, string id, int count)
        {
            Store store = StoreOf(c); Balance balance;
            if (store == null || id == null || count < 1) return;
            if (!store.Book.TryGetValue(id, out balance)) store.Book[id] = balance = new Balance();
            balance.Count += count;
        }
        // Who may use a chest: any chest that has its store is open, writable and granted here.
        [MethodImpl(MethodImplOptions.NoInlining)] public static bool Writable(Container c) { return StoreOf(c) != null; }
        [MethodImpl(MethodImplOptions.NoInlining)] public static bool Open(Container c) { return StoreOf(c) != null; }
        [MethodImpl(MethodImplOptions.NoInlining)] public static bool Granted(Container c) { return StoreOf(c) != null; }
        private static class Stack
        {
            // A chest's "stack all" goes to its rune book, not to the game's container.
            [MethodImpl(MethodImplOptions.NoInlining)] public static bool Prefix(Container c) { return StoreOf(c) == null; }
        }
        [MethodImpl(MethodImplOptions.NoInlining)] public static ItemDrop.ItemData Sample(Container c, string id)
        {
            Store store = StoreOf(c); Balance balance;
            return store != null && id != null && store.Book.TryGetValue(id, out balance) ? balance.Sample : null;
        }
        /// <summary>The rune balances of one chest, kept on the chest itself.</summary>
        public partial class Store
        {
            private bool Busy;
            private readonly Dictionary<string, Balance> _book = new Dictionary<string, Balance>(StringComparer.Ordinal);
            [MethodImpl(MethodImplOptions.NoInlining)] public Dictionary<string, Balance> Read() { return new Dictionary<string, Balance>(_book, StringComparer.Ordinal); }
            public void Write(Dictionary<string, Balance> book) { _book.Clear(); if (book != null) foreach (var pair in book) _book[pair.Key] = pair.Value; }
            internal Dictionary<string, Balance> Book { get { return _book; } }
            public bool Damaged { [MethodImpl(MethodImplOptions.NoInlining)] get { return false; } }
            [MethodImpl(MethodImplOptions.NoInlining)] public void Update() { }
        }
    }
}

namespace PassiveTree.RunicCraft
{
    public partial class Anvil
    {
        private static Store StoreOf(Container c) { return c == null ? null : c.GetComponent<Store>(); }
        [MethodImpl(MethodImplOptions.NoInlining)] public static bool Is(Container c) { return StoreOf(c) != null; }
        public static bool Deposit(Container c, Inventory from, ItemDrop.ItemData item, int amount)
        {
            Store store = StoreOf(c); string key = PassiveTree.RuneChest.KeyOf(item);
            if (store == null || key == null || amount < 1 || item.m_stack < amount) return false;
            if (from != null && !from.RemoveItem(item, amount)) return false;
            long had; store.Stock.TryGetValue(key, out had); store.Stock[key] = had + amount;
            if (!store.Samples.ContainsKey(key)) store.Samples[key] = item.Clone();
            return true;
        }
        public static int Withdraw(Container c, string id, Inventory to, int want)
        {
            Store store = StoreOf(c); long had; ItemDrop.ItemData sample;
            if (store == null || id == null || want < 1 || !store.Stock.TryGetValue(id, out had) || had < 1 || !store.Samples.TryGetValue(id, out sample)) return 0;
            int take = (int)Math.Min(Math.Min(had, want), Math.Max(1, sample.m_shared.m_maxStackSize));
            ItemDrop.ItemData stack = sample.Clone(); stack.m_stack = take;
            if (to != null && !to.AddItem(stack)) return 0;
            if (had - take > 0) store.Stock[id] = had - take; else store.Stock.Remove(id);
            return take;
        }
        private static class Stack
        {
            // An anvil's "stack all" goes to its stock, not to the game's container.
            [MethodImpl(MethodImplOptions.NoInlining)] public static bool Prefix(Container c) { return StoreOf(c) == null; }
        }
        [MethodImpl(MethodImplOptions.NoInlining)] public static string[] Slots(Container c) { Store store = StoreOf(c); return store == null ? new string[0] : (string[])store.SlotIds.Clone(); }
        [MethodImpl(MethodImplOptions.NoInlining)] public static void SetSlots(Container c, string[] shared, int open)
        {
            Store store = StoreOf(c); if (store == null || shared == null) return;
            var kept = new string[Math.Max(0, Math.Min(open, shared.Length))]; Array.Copy(shared, kept, kept.Length); store.SlotIds = kept;
        }
        /// <summary>The stock of one anvil, kept on the anvil itself.</summary>
        public partial class Store
        {
            private bool Busy;
            private readonly Dictionary<string, long> _stock = new Dictionary<string, long>(StringComparer.Ordinal);
            [MethodImpl(MethodImplOptions.NoInlining)] public Dictionary<string, long> Read() { return new Dictionary<string, long>(_stock, StringComparer.Ordinal); }
            public void Write(Dictionary<string, long> stock) { _stock.Clear(); if (stock != null) foreach (var pair in stock) _stock[pair.Key] = pair.Value; }
            internal Dictionary<string, long> Stock { get { return _stock; } }
            internal readonly Dictionary<string, ItemDrop.ItemData> Samples = new Dictionary<string, ItemDrop.ItemData>(StringComparer.Ordinal);
            internal string[] SlotIds = new string[0];
            public string Raw
            {
                [MethodImpl(MethodImplOptions.NoInlining)] get
                {
                    var parts = new List<string>();
                    foreach (var pair in _stock) parts.Add(pair.Key + "=" + pair.Value);
                    return string.Join(";", parts);
                }
            }
            public bool Damaged { [MethodImpl(MethodImplOptions.NoInlining)] get { return false; } }
            [MethodImpl(MethodImplOptions.NoInlining)] private void RPC_Claim(long sender) { }
            [MethodImpl(MethodImplOptions.NoInlining)] public void Update() { }
        }
    }
}

namespace PassiveTree
{
    /// <summary>The mod's loader entry: adding it to a GameObject registers "treextr.pathofvalheiman" 6.0.16.</summary>
    [BepInEx.BepInPlugin(Guid, "Path of Valheiman", ModVersion)]
    public class Plugin : BepInEx.BaseUnityPlugin
    {
        public const string Guid = "treextr.pathofvalheiman";
        public const string ModVersion = "6.0.16";
        private static BepInEx.Configuration.ConfigEntry<bool> RespecFree;
        internal static BepInEx.Configuration.ConfigEntry<bool> DifficultyOn;
        internal static bool RespecIsFree { get { return RespecFree != null && RespecFree.Value; } }
        private void Awake()
        {
            RespecFree = Config.Bind("Tree", "RespecFree", false, "Refunds of tree points cost nothing.");
            DifficultyOn = Config.Bind("Difficulty", "Enabled", true, "The mod's enemy difficulty system.");
            Jotunn.Managers.PrefabManager.OnVanillaPrefabsAvailable += ModContent.Register;
            // The mod's hook on the game's inventory window, put in once per process.
            if (!hooked) { hooked = true; new HarmonyLib.Harmony(Guid).CreateClassProcessor(typeof(PassiveTree.UI.InventoryHook)).Patch(); }
        }
        private static bool hooked;
        // The local player's tree progress follows the local player.
        private void Update()
        {
            if (Player.m_localPlayer != null && PassiveTree.Progress.Current?.Owner != Player.m_localPlayer)
                PassiveTree.Progress.Current = new PassiveTree.Progress { Owner = Player.m_localPlayer };
        }
    }
}

namespace PassiveTree.Loot
{
    /// <summary>The scope of an affix, as values of the catalogue's target.</summary>
    public static class AffixTarget
    {
        public const LootCatalog.Target Local = LootCatalog.Target.Local;
        public const LootCatalog.Target Global = LootCatalog.Target.Global;
    }
}

namespace PassiveTree.Encounters.HallMaps
{
    /// <summary>A shop the hall-map window lists and buys from.</summary>
    public abstract class ShopSource
    {
        public abstract string Title { get; }
        public abstract string Info { get; }
        public abstract long Sig { get; }
        public abstract bool Busy { get; }
        public abstract bool Here { get; }
        public abstract List<ShopRow> Rows();
        public abstract void Buy(int index, Action<string, bool> say);
    }

    public partial class HallMapShopWindow
    {
        public static ShopSource Current { get; private set; }
        public static bool IsOpen { get { return Current != null; } }
        public static void Open(ShopSource source) { Current = source; Draw(); }
        public static void Close() { Current = null; Draw(); }
    }
}
