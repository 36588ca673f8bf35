// Plain stand-in for the mod "Path of Valheiman" (treextr.pathofvalheiman 6.0.16), written from this project's calls.
// Members as the project calls them; values set are the values read back.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
namespace PassiveTree.Encounters
{
    public partial class TreasureMaps
    {
        public static bool IsMap(ItemDrop.ItemData item) { return default; }
        public static bool IsRead(ItemDrop.ItemData item) { return default; }
        public static int TargetBiome(object pos, object level) { return default; }
    }
    public partial class TreasureMapKinds
    {
        public static bool Known(string a0) { return default; }
    }
    public partial class EncounterWorld
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public static int PlaceLevel(Vector3 outdoorOrigin) { return 1; }
        [MethodImpl(MethodImplOptions.NoInlining)] public static Heightmap.Biome BiomeAt(Vector3 actorOrigin) { return Heightmap.Biome.Meadows; }
    }
    public partial class WorldReach
    {
        public static int Level { get; set; }
    }
    public partial class Merchants
    {
        // An item as its prefab, stack and quality; Unpack makes it again from its prefab.
        public static string Pack(ItemDrop.ItemData item) { return item == null || item.m_dropPrefab == null ? null : item.m_dropPrefab.name + "|" + item.m_stack + "|" + item.m_quality; }
        public static bool OpenTo(Player player, ItemDrop.ItemData item, int level) { return default; }
        [MethodImpl(MethodImplOptions.NoInlining)] public static void OnAsk(long sender, ZPackage pkg) {  }
        [MethodImpl(MethodImplOptions.NoInlining)] public static void Deliver(PassiveTree.Encounters.Merchants.Entry e, ZDOID? where, UnityEngine.Vector3 vector3) {  }
        [MethodImpl(MethodImplOptions.NoInlining)] public static void Settle(ZDOID zid, UnityEngine.Vector3 vector3) {  }
        // Ragn's gambling kinds: a name, the equipment bases the bundle is rolled from, and a price that grows with the level.
        private static readonly string[] Names = { "Weapons", "Armour" };
        private static readonly string[][] Kinds = { new[] { "SwordIron" }, new[] { "ArmorIronChest" } };
        private static readonly int[] BasePrice = { 150, 200 };
        public static PassiveTree.Encounters.Merchants.Cat[] Cats { get; set; } = { (Cat)0, (Cat)1 };
        public static List<GameObject> Bases(PassiveTree.Encounters.Merchants.Cat cat, Player player, int level)
        {
            var bases = new List<GameObject>();
            if ((int)cat >= 0 && (int)cat < Kinds.Length && ObjectDB.instance != null)
                foreach (var name in Kinds[(int)cat]) { var prefab = ObjectDB.instance.GetItemPrefab(name); if (prefab != null) bases.Add(prefab); }
            return bases;
        }
        public static int Price(PassiveTree.Encounters.Merchants.Cat cat, int level) { return BasePrice[(int)cat] + 10 * Math.Max(1, level); }
        public static string CatName(PassiveTree.Encounters.Merchants.Cat cat) { return Names[(int)cat]; }
        // The actor's ledger of bought bundles, as written under "pt.merch.ledger".
        public static List<PassiveTree.Encounters.Merchants.Entry> Ledger(ZDO actor)
        {
            var entries = new List<PassiveTree.Encounters.Merchants.Entry>();
            foreach (var text in actor.GetString("pt.merch.ledger", "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)) { var e = Entry.Decode(text); if (e != null) entries.Add(e); }
            return entries;
        }
        public static ItemDrop.ItemData Unpack(string packed)
        {
            var parts = (packed ?? "").Split('|');
            var prefab = parts.Length == 3 && ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(parts[0]) : null;
            if (prefab == null) return null;
            var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab; item.m_stack = int.Parse(parts[1]); item.m_quality = int.Parse(parts[2]);
            return item;
        }
        // The bundle an entry rolls: one of its kind's bases, chosen by the entry's seed.
        public static ItemDrop.ItemData ItemOf(PassiveTree.Encounters.Merchants.Entry entry, Player player, Vector3 origin)
        {
            var bases = entry == null ? new List<GameObject>() : Bases((Cat)entry.Cat, player, entry.Level);
            return bases.Count == 0 ? null : Unpack(bases[(int)((uint)entry.Seed % (uint)bases.Count)].name + "|1|1");
        }
    }
    public partial class Wanderer
    {
        public static bool CanAppear(int level, object a1) { return default; }
        public static string Title { get; set; }
        [MethodImpl(MethodImplOptions.NoInlining)] public static PassiveTree.Encounters.EncounterDesk.Code Serve(ZDO zdo, PassiveTree.Encounters.EncounterDesk.Op op, ref int count, long sender, long sender2) { return default; }
        [MethodImpl(MethodImplOptions.NoInlining)] public void Awake() {  }
        [MethodImpl(MethodImplOptions.NoInlining)] public void Tick() {  }
        [MethodImpl(MethodImplOptions.NoInlining)] public bool Interact(Humanoid humanoid, bool flag, bool flag2) { return default; }
        [MethodImpl(MethodImplOptions.NoInlining)] public void Deliver(int count) {  }
        [MethodImpl(MethodImplOptions.NoInlining)] public static System.Collections.Generic.List<ItemDrop.ItemData> Roll(int count, UnityEngine.Vector3 vector3, string id, System.Random random) { return default; }
        private float grounded;
    }
    public partial class Layout
    {
        public static PassiveTree.Encounters.Layout Get(string id) { return null; }
        public List<PassiveTree.Encounters.Layout.Part> Parts { get; set; } = new List<PassiveTree.Encounters.Layout.Part>();
    }
    public partial class Merchants
    {
        public partial class Entry
        {
            public string Nonce { get; set; }
            public long Player { get; set; }
            public PassiveTree.Encounters.Merchants.Kind Kind { get; set; }
            public int Cat { get; set; }
            public int Level { get; set; }
            public int Price { get; set; }
            public int Seed { get; set; }
            public string Biome { get; set; }
            public string Encode() { return string.Join(",", Nonce, Player, (int)Kind, Cat, Level, Price, Seed, Biome); }
            public static PassiveTree.Encounters.Merchants.Entry Decode(string entry)
            {
                var v = (entry ?? "").Split(',');
                if (v.Length != 8) return null;
                return new Entry { Nonce = v[0], Player = long.Parse(v[1]), Kind = (Kind)int.Parse(v[2]), Cat = int.Parse(v[3]), Level = int.Parse(v[4]), Price = int.Parse(v[5]), Seed = int.Parse(v[6]), Biome = v[7] };
            }
        }
    }
    public partial class RagnStall
    {
        public static string Name { get; set; } = "Ragn";
        [MethodImpl(MethodImplOptions.NoInlining)] public void Tick() {  }
        [MethodImpl(MethodImplOptions.NoInlining)] public void Awake() {  }
    }
    public partial class Sigrid
    {
        public static string Title { get; set; }
        [MethodImpl(MethodImplOptions.NoInlining)] public static PassiveTree.Encounters.EncounterDesk.Code Serve(ZDO zdo, PassiveTree.Encounters.EncounterDesk.Op op, ref int count, long sender, long sender2) { return default; }
        [MethodImpl(MethodImplOptions.NoInlining)] public void Awake() {  }
        [MethodImpl(MethodImplOptions.NoInlining)] public void Tick() {  }
        [MethodImpl(MethodImplOptions.NoInlining)] public bool Interact(Humanoid humanoid, bool flag, bool flag2) { return default; }
        [MethodImpl(MethodImplOptions.NoInlining)] public void Complete(int count) {  }
        [MethodImpl(MethodImplOptions.NoInlining)] public static void RollStock(ZDO zDO, UnityEngine.Vector3 vector3, int count, string id, System.Random random) {  }
        private bool grounded;
    }
    public partial class Layout
    {
        public partial class Part
        {
            public string Prefab { get; set; }
            public UnityEngine.Vector3 Pos { get; set; }
            public UnityEngine.Vector3 Scale { get; set; }
        }
    }
    public partial class MerchantsUi
    {
        public partial class OnShow
        {
            [MethodImpl(MethodImplOptions.NoInlining)] public static void Prefix(StoreGui storeGui, Trader trader) {  }
            [MethodImpl(MethodImplOptions.NoInlining)] public static void Postfix(StoreGui storeGui) {  }
        }
    }
    public partial class MerchantsUi
    {
        public partial class TalkToRagn
        {
            [MethodImpl(MethodImplOptions.NoInlining)] public static bool Prefix(Trader trader, bool flag, ref bool flag2) { return default; }
        }
    }
    public partial class MerchantsUi
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public static void OpenRagn(PassiveTree.Encounters.RagnStall ragnStall) {  }
        public static PassiveTree.Encounters.RagnStall Ragn { [MethodImpl(MethodImplOptions.NoInlining)] get; set; }
        public static PassiveTree.Encounters.MerchantsUi.Mode Now { [MethodImpl(MethodImplOptions.NoInlining)] get; set; }
    }
    public partial class Finds
    {
        public static List<string> Items(ZDO actor) { return new List<string>(); }
    }
    public partial class MerchantSale
    {
        /// <summary>Sells the item to the merchant for its value; returns why not, or null when sold.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)] public static string Sell(Player player, ItemDrop.ItemData item, ZDOID merchant, Action<string, int, bool> done)
        {
            if (player == null || item == null) return "Nothing to sell.";
            int price = item.GetValue();
            if (price <= 0) return "The merchant does not buy this.";
            if (!player.GetInventory().RemoveItem(item, item.m_stack)) return "The item is gone.";
            if (done != null) done(item.m_shared.m_name, price, true);
            return null;
        }
    }
    public partial class MerchantsUi
    {
        public static readonly List<ItemDrop.ItemData> Stock = new List<ItemDrop.ItemData>();
        /// <summary>Buys the listed row; false when the row is not listed.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)] public static bool Buy(int index)
        {
            if (index < 0 || index >= Stock.Count || Player.m_localPlayer == null) return false;
            ItemDrop.ItemData item = Stock[index];
            if (!Player.m_localPlayer.GetInventory().AddItem(item.Clone())) return false;
            Stock.RemoveAt(index);
            return true;
        }
    }
}
