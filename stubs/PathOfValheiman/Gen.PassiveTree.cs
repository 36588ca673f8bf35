// Plain stand-in for the mod "Path of Valheiman" (treextr.pathofvalheiman 6.0.16), written from this project's calls.
// Members as the project calls them; values set are the values read back.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
namespace PassiveTree
{
    public partial class Progress
    {
        /// <summary>The price of one refunded point in the chosen currency: PointCost coins or one eye, none when refunds are free.</summary>
        public static long CostPerPoint { get { return Plugin.RespecIsFree ? 0 : PayWith == PassiveTree.Progress.RespecPay.Eyes ? 1 : PointCost; } }
        public static PassiveTree.Progress.RespecPay PayWith { get; set; }
        public int RefundCost(int earned) { return (int)Math.Min(int.MaxValue, Math.Max(0L, CostPerPoint * earned)); }
        public bool CanPay(int price) { return price <= 0 || Purse() >= price; }
        /// <summary>Takes the price from the owner's coins, or from the eyes, in the chosen currency; false when the purse is short.</summary>
        public bool PayCoins(int price)
        {
            if (!CanPay(price)) return false;
            if (price <= 0) return true;
            if (PayWith == PassiveTree.Progress.RespecPay.Eyes) Eyes -= price;
            else Owner.GetInventory().RemoveItem(CoinName(), price);
            return true;
        }
        /// <summary>Eyes held for refunds.</summary>
        public int Eyes { get; set; }
        private static string CoinName()
        {
            GameObject coins = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Coins") : null;
            return coins != null ? coins.GetComponent<ItemDrop>().m_itemData.m_shared.m_name : "$item_coins";
        }
        [MethodImpl(MethodImplOptions.NoInlining)] public void AddXp(float amount, string id, bool flag, UnityEngine.Vector3? vector3, bool flag2, string id2) {  }
        [MethodImpl(MethodImplOptions.NoInlining)] public static void FinishStats(PassiveTree.StatSet statSet, PassiveTree.Progress progress) {  }
        [MethodImpl(MethodImplOptions.NoInlining)] public static void DeriveAttributes(PassiveTree.StatSet statSet) {  }
        public static PassiveTree.Progress Current { get; set; }
        public static string PayLabel() { return PayWith == PassiveTree.Progress.RespecPay.Eyes ? "eyes" : "coins"; }
        public Player Owner { get; set; }
        public int Purse() { return PayWith == PassiveTree.Progress.RespecPay.Eyes ? Eyes : Owner != null ? Owner.GetInventory().CountItems(CoinName()) : 0; }
        public PassiveTree.StatSet Stats { get; set; } = new PassiveTree.StatSet();
        public static int PointCost { get; set; } = 1;
        [MethodImpl(MethodImplOptions.NoInlining)] public void RecomputeStats() { }
    }
    public partial class EnemyDifficulty
    {
        public static int Classify(string body) { return default; }
        public static float Soften(float targetDamage, bool a1) { return default; }
        public static float BossShare(PassiveTree.EnemyDifficulty.Stage native, bool a1, float a2) { return default; }
        /// <summary>The mod's difficulty setting, kept in its configuration file (on unless turned off).</summary>
        public static bool SystemOn { get { return Plugin.DifficultyOn != null && Plugin.DifficultyOn.Value; } set { if (Plugin.DifficultyOn != null) Plugin.DifficultyOn.Value = value; } }
        public static void SetScaledMaxHealth(Character body, float maximum) { if (body != null) body.SetMaxHealth(maximum); }
        [MethodImpl(MethodImplOptions.NoInlining)] public static void Ensure(Character body) {  }
        [MethodImpl(MethodImplOptions.NoInlining)] public static PassiveTree.EnemyDifficulty.Stage CreatureStage(Character c) { return default; }
        [MethodImpl(MethodImplOptions.NoInlining)] public static float HomeDistance(Character c) { return default; }
        [MethodImpl(MethodImplOptions.NoInlining)] public static PassiveTree.EnemyDifficulty.Stage StageAt(UnityEngine.Vector3 at) { return PassiveTree.EnemyDifficulty.Stage.Meadows; }
        public static BepInEx.Configuration.ConfigEntry<float> GlobalDefense;
        public static BepInEx.Configuration.ConfigEntry<float> GlobalOffense;
        [MethodImpl(MethodImplOptions.NoInlining)] private static float Desired(Character c, bool hp)
        {
            // The scaled health (hp) or damage factor a creature should have: its rarity's health factor and the global setting.
            if (c == null) return 1f;
            BepInEx.Configuration.ConfigEntry<float> global = hp ? GlobalDefense : GlobalOffense;
            return (hp ? PassiveTree.RarityRoll.HealthFactor(c) : 1f) * (global != null ? global.Value : 1f);
        }
        public static float BossHealthFactor(string sourcePrefab) { return 1f; }
        private static PassiveTree.EnemyDifficulty.Profile Current { get; set; } = new PassiveTree.EnemyDifficulty.Profile();
        public static float CreatureHealthFactor(string species, float value) { return 1f; }
        [MethodImpl(MethodImplOptions.NoInlining)] private static bool Eligible(Character c) { return c != null && !c.IsPlayer(); }
        // A hit scaled by the difficulty's factor, as a new hit.
        [MethodImpl(MethodImplOptions.NoInlining)] private static HitData ScaleHit(HitData hit, float factor) { if (hit == null) return null; HitData scaled = hit.Clone(); scaled.m_damage.Modify(factor); return scaled; }
        // A creature's health as one plan: its maximum and current health, written with the health factor on its net object.
        private struct HealthPlan { public float Maximum; public float Current; }
        [MethodImpl(MethodImplOptions.NoInlining)] private static void WriteHealth(Character c, HealthPlan plan, float factor)
        {
            ZNetView view = c != null ? c.GetComponent<ZNetView>() : null;
            if (view == null || !view.IsValid()) return;
            c.SetMaxHealth(plan.Maximum);
            c.SetHealth(plan.Current);
            view.GetZDO().Set("PT_EnemyHealthFactor", factor);
        }
        [MethodImpl(MethodImplOptions.NoInlining)] private static float GradedPen(PassiveTree.EnemyDifficulty.Profile profile, Character c, bool boss) { return 0f; }
    }
    public partial class EnemyDifficulty
    {
        public partial class Profile
        {
            public bool Enabled { get; set; }
            public float Factor(PassiveTree.EnemyDifficulty.Stage native, bool a1, bool a2) { return default; }
        }
    }
    public partial class CreatureStars
    {
        public static bool ForeignLevels { get; set; }
        [MethodImpl(MethodImplOptions.NoInlining)] public static bool RealBoss(Character body) { return default; }
        [MethodImpl(MethodImplOptions.NoInlining)] public static bool OwnStars(Character character) { return default; }
        [MethodImpl(MethodImplOptions.NoInlining)] public static bool CreatureManagerOwnsLevels(BepInEx.PluginInfo pluginInfo) { return default; }
    }
    public partial class RarityRoll
    {
        public static float DamageFactor(int nativeLevel) { return 1f; } // no rolled rarity scales damage here
        [MethodImpl(MethodImplOptions.NoInlining)] public static float HealthFactor(Character character) { return 1f; } // no rolled rarity scales health here
        [MethodImpl(MethodImplOptions.NoInlining)] public static void Sync(Character c) {  }
        [MethodImpl(MethodImplOptions.NoInlining)] public static void RollStars(Character character, int count) {  }
        public static PassiveTree.Tunables.Knob StarHealth { get; set; }
        public static float StarMore(float factor, int stars) { return Mathf.Pow(factor, Math.Max(0, stars)); }
    }
    public partial class BossStars
    {
        public static float DamageFactor(int nativeLevel) { return 1f; } // no rolled rarity scales damage here
        /// <summary>Modifier ids the host config turned off for bosses.</summary>
        public static readonly HashSet<string> SilencedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static bool Silenced(string id) { return id != null && SilencedIds.Contains(id); }
        [MethodImpl(MethodImplOptions.NoInlining)] public static void Roll(Character character) {  }
        public static PassiveTree.Tunables.Knob Health { get; set; }
    }
    public partial class CreatureRarity
    {
        public static bool Working { get; set; }
        /// <summary>Gives the creature its rarity, kept on its network object; false when it has none to keep it on.</summary>
        public static bool Set(Character character, PassiveTree.ItemRarity rarity)
        {
            ZNetView view = character != null ? character.GetComponent<ZNetView>() : null;
            if (view == null || !view.IsValid()) return false;
            view.GetZDO().Set("pt.crar", (int)rarity);
            return true;
        }
    }
    public partial class Belts
    {
        public static PassiveTree.Belts.Kind Find(string name) { return default; }
        public static List<PassiveTree.Belts.Kind> All { get; set; } = new List<PassiveTree.Belts.Kind>();
    }
    public partial class Rarity
    {
        // Gear takes a rarity: single weapons (torches aside), shields, armour and worn utility pieces; not tools, ammo or stacks.
        [MethodImpl(MethodImplOptions.NoInlining)] public static bool CanHave(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null || item.m_shared.m_maxStackSize > 1 || !item.IsEquipable()) return false;
            ItemDrop.ItemData.ItemType type = item.m_shared.m_itemType;
            return type != ItemDrop.ItemData.ItemType.Tool && type != ItemDrop.ItemData.ItemType.Ammo && type != ItemDrop.ItemData.ItemType.Torch;
        }
        public static PassiveTree.ItemRarity Capped(ItemDrop.ItemData item, PassiveTree.ItemRarity rarity) { return default; }
        public partial class Def { public PassiveTree.ItemRarity Rarity { get; set; } public Color Name { get; set; } }
        public static bool Fixed(ItemDrop.ItemData item, out PassiveTree.ItemRarity rarity) { rarity = Of(item); return false; }
        public static PassiveTree.ItemRarity Of(ItemDrop.ItemData item) { PassiveTree.ItemRarity r; string s; return item != null && item.m_customData != null && item.m_customData.TryGetValue("pt.rarity", out s) && Enum.TryParse(s, true, out r) ? r : PassiveTree.ItemRarity.Common; }
        public static PassiveTree.Rarity.Def Of(PassiveTree.ItemRarity rarity) { return new PassiveTree.Rarity.Def { Rarity = rarity, Name = Color.white }; }
        public static void Set(ItemDrop.ItemData item, PassiveTree.ItemRarity rarity) { if (item != null && item.m_customData != null) item.m_customData["pt.rarity"] = rarity.ToString().ToLowerInvariant(); }
    }
    public partial class Jewels
    {
        public static bool Is(ItemDrop.ItemData item) { return default; }
        public static System.Collections.Generic.List<PassiveTree.Jewels.Kind> All { get; set; } = new System.Collections.Generic.List<PassiveTree.Jewels.Kind>();
        public static PassiveTree.Jewels.Kind Find(string id) { return default; }
        public static bool HasHand { get; set; }
        public static bool IsSpecial(ItemDrop.ItemData target) { return default; }
        public static ItemDrop.ItemData Lifted { get; set; }
        public static List<PassiveTree.Jewels.Kind> Bases { get; set; } = new List<PassiveTree.Jewels.Kind>();
    }
    public partial class Runes
    {
        public static bool IsCurrency(ItemDrop.ItemData item) { return default; }
        public static void CurrencyUsed() {  }
        [MethodImpl(MethodImplOptions.NoInlining)] public static string ActionOf(ItemDrop.ItemData it) { return default; }
        public static List<PassiveTree.Runes.Kind> All { get; set; } = new List<PassiveTree.Runes.Kind>();
        public static PassiveTree.Runes.Kind Of(ItemDrop.ItemData donor) { return null; }
    }
    public partial class LootAffixes
    {
        public static bool HasUnique(string id) { return default; }
        public static PassiveTree.LootAffixes.Def Find(string affix) { return default; }
        public static PassiveTree.LootAffixes.Def AllocatesNode { get; set; }
        public static PassiveTree.LootAffixes.Def SkeletonArchers { get; set; }
        public static PassiveTree.LootAffixes.Def SkeletonMages { get; set; }
        public static PassiveTree.LootAffixes.Def JewelFreeAround { get; set; }
        public static PassiveTree.LootAffixes.Def JewelTheme { get; set; }
        public static PassiveTree.LootAffixes.Def PathStat { get; set; }
        public static PassiveTree.LootAffixes.Def ChoirSmall { get; set; }
        public static PassiveTree.LootAffixes.Def ChoirNotable { get; set; }
        public static PassiveTree.LootAffixes.Def HuginGain { get; set; }
        public static PassiveTree.LootAffixes.Def HearthKept { get; set; }
        public static PassiveTree.LootAffixes.Def FlameSpirit { get; set; }
        public static PassiveTree.LootAffixes.Def WinterDebt { get; set; }
        public static PassiveTree.LootAffixes.Def ThroneLone { get; set; }
        public static PassiveTree.LootAffixes.Def OathWear { get; set; }
        public static PassiveTree.LootAffixes.Def HelTribute { get; set; }
        public static PassiveTree.LootAffixes.Def MeadSlots { get; set; }
        public static PassiveTree.LootAffixes.Def KvasirMeadDuration { get; set; }
        public static PassiveTree.LootAffixes.Def KvasirMeadPotency { get; set; }
        public static PassiveTree.LootAffixes.Def AllResistMinus { get; set; }
        public static PassiveTree.LootAffixes.Def ExtraStart { get; set; }
        public static PassiveTree.LootAffixes.Def RingRadius { get; set; }
        public static PassiveTree.LootAffixes.Def RingResist { get; set; }
        public static PassiveTree.LootAffixes.Def CorruptMagicEffect { get; set; }
        public static PassiveTree.LootAffixes.Def TearSmall { get; set; }
        public static PassiveTree.LootAffixes.Def TearNotable { get; set; }
        public static PassiveTree.LootAffixes.Def JewelRiftTo { get; set; }
        public static PassiveTree.LootAffixes.Def JewelAddsNode { get; set; }
        public static PassiveTree.LootAffixes.Def CrownShare { get; set; }
        public static bool Rolled_(ItemDrop.ItemData probe) { return default; }
        public static System.Collections.Generic.List<PassiveTree.LootAffixes.Rolled> Of(ItemDrop.ItemData item) { return default; }
        public static string Encode(System.Collections.Generic.List<PassiveTree.LootAffixes.Rolled> rows) { return default; }
        public static bool Legacy(ItemDrop.ItemData item) { return default; }
        public static bool EnsureRolled(ItemDrop.ItemData clone, bool a1) { return default; }
        public static bool RerollValues(ItemDrop.ItemData clone, System.Random rng) { return default; }
        public static string[] RadiusNames { get; set; } = new string[0];
        public static float[] RadiusUnits { get; set; } = new float[0];
        public static string PathOf(string reference) { return null; }
        private static Dictionary<string, string> CrownStat = new Dictionary<string, string>();
        private static Dictionary<string, PassiveTree.LootAffixes.UniqueDef> uniques = new Dictionary<string, PassiveTree.LootAffixes.UniqueDef>();
        public static PassiveTree.LootAffixes.Def[] WombPenalties { get; set; } = new PassiveTree.LootAffixes.Def[0];
    }
    public partial class Rings
    {
        public static PassiveTree.Rings.Kind Find(string name) { return default; }
        [MethodImpl(MethodImplOptions.NoInlining)] public static System.Collections.Generic.IEnumerable<UnityEngine.GameObject> LootBases(string biome) { return default; }
        public static bool DropsEverywhere(string name) { return default; }
        public static List<PassiveTree.Rings.Kind> All { get; set; } = new List<PassiveTree.Rings.Kind>();
    }
    public partial class BiomeLevels
    {
        // Each biome's first level in the game's progression (the levels the plug-in pairs with each biome's floors).
        internal static readonly int[] FirstLevels = { 1, 19, 43, 77, 97, 130, 181, 246 };
        [MethodImpl(MethodImplOptions.NoInlining)] public static Heightmap.Biome BiomeAt(int level)
        {
            // The last biome whose first level the level reaches.
            int rank = 0;
            while (rank < FirstLevels.Length && level >= FirstLevels[rank]) rank++;
            foreach (Heightmap.Biome biome in Enum.GetValues(typeof(Heightmap.Biome))) if (rank > 0 && Of(biome) == rank) return biome;
            return Heightmap.Biome.None;
        }
        [MethodImpl(MethodImplOptions.NoInlining)] public static int Of(Heightmap.Biome floorBiome)
        {
            // The biome's place in the game's progression from 1 (Meadows); 0 for one off that path.
            return Array.IndexOf(new[] { Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp, Heightmap.Biome.Mountain,
                Heightmap.Biome.Plains, Heightmap.Biome.Mistlands, Heightmap.Biome.AshLands, Heightmap.Biome.DeepNorth }, floorBiome) + 1;
        }
        [MethodImpl(MethodImplOptions.NoInlining)] public static float ShareOfLevel(int areaLevel, int level)
        {
            // A character above the area's level gets a smaller share, down to a tenth.
            if (level <= areaLevel) return 1f;
            return Mathf.Max(0.1f, 1f - 0.1f * (level - areaLevel));
        }
        [MethodImpl(MethodImplOptions.NoInlining)] public static float ShareAt(UnityEngine.Vector3 pos, int level) { return ShareOfLevel(PassiveTree.CreatureLevels.AreaLevel(pos, false), level); }
        private static Dictionary<Heightmap.Biome, int> levels = new Dictionary<Heightmap.Biome, int>();
    }
    public partial class Belts
    {
        public partial class Kind
        {
            public bool Unique { get; set; }
            public string Id { get; set; }
            public float GlobalWeight { get; set; }
            public int Level { get; set; }
        }
    }
    public partial class LootFilter
    {
        public static bool Blocked(string currencyId) { return default; }
    }
    public partial class CustomStats
    {
        public static readonly Dictionary<string, PassiveTree.Stat> Ids = new Dictionary<string, PassiveTree.Stat>(StringComparer.Ordinal);
        public static bool Find(string attributeId, out PassiveTree.Stat stat) { stat = default; return attributeId != null && Ids.TryGetValue(attributeId, out stat); }
    }
    public partial class ItemCorruption
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public static PassiveTree.ItemCorruption.Outcome Corrupt(ItemDrop.ItemData it, System.Random rng, bool allowDestroy) { return default; }
        public static string LastDetail { get; set; }
        public static PassiveTree.ItemCorruption.Outcome Last { get; set; }
        public static void Set(ItemDrop.ItemData candidate) {  }
        [MethodImpl(MethodImplOptions.NoInlining)] private static PassiveTree.ItemCorruption.Outcome Pick(System.Random rng, bool allowDestroy) { return default; }
        public static PassiveTree.ItemCorruption.Outcome? Forced { get; set; }
        public static bool BornCorrupted(ItemDrop.ItemData item) { return item != null && item.m_customData != null && item.m_customData.ContainsKey("pt.corrupt.born"); }
        public static bool BornCorrupted(string id) { return false; }
        public static bool Is(ItemDrop.ItemData item) { string s; return item != null && item.m_customData != null && item.m_customData.TryGetValue("pt.corrupt", out s) && s == "1"; }
    }
    public partial class ItemAffixes
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public static void Invalidate(ItemDrop.ItemData original) {  }
    }
    public partial class Identify
    {
        public static bool Armed { get; set; }
        public static Newtonsoft.Json.Linq.JToken Relevant(ItemDrop.ItemData donor) { return default; }
        [MethodImpl(MethodImplOptions.NoInlining)] public static bool ArmFromChest(Container chest, string id) { return default; }
        public static ItemDrop.ItemData Target { get; set; }
        private static class RuneTarget
        {
            // An armed rune takes the selected item as its target instead of the game's selection.
            [MethodImpl(MethodImplOptions.NoInlining)] public static bool Prefix(InventoryGui gui, InventoryGrid grid, ItemDrop.ItemData item)
            {
                if (!Armed || item == null || !CanTarget(ArmedSigil, item)) return true;
                Target = item;
                return false;
            }
        }
        private static class RuneRightClick
        {
            // A right click disarms an armed rune.
            [MethodImpl(MethodImplOptions.NoInlining)] public static bool Prefix(InventoryGrid grid, ItemDrop.ItemData item)
            {
                if (!Armed) return true;
                Armed = false;
                return false;
            }
        }
        public static void Birth(ItemDrop.ItemData item) {  }
        [MethodImpl(MethodImplOptions.NoInlining)] public static bool CanTarget(ItemDrop.ItemData rune, ItemDrop.ItemData item) { return default; }
        public static bool ShiftHeld { [MethodImpl(MethodImplOptions.NoInlining)] get; set; }
        [MethodImpl(MethodImplOptions.NoInlining)] public static void Disarm() {  }
        [MethodImpl(MethodImplOptions.NoInlining)] private static void MarkHandled() {  }
        public static ItemDrop.ItemData ArmedSigil { get; set; }
        private static ItemDrop.ItemData armed;
        private static Container armedChest;
        [MethodImpl(MethodImplOptions.NoInlining)] private static void CancelRune() { armed = null; armedChest = null; }
        private static class Cursor { [MethodImpl(MethodImplOptions.NoInlining)] public static void Show(Sprite icon) { } }
        public static bool Unidentified(ItemDrop.ItemData it) { return it != null && it.m_customData != null && it.m_customData.ContainsKey("pt.unid"); }
    }
    public partial class Influences
    {
        public static List<string> Of(ItemDrop.ItemData it) { return new List<string>(); }
        public static PassiveTree.Influences.Def Find(string influence) { foreach (var d in All) if (d.Id == influence) return d; return null; }
        public static List<PassiveTree.Influences.Def> All { get; set; } = new List<PassiveTree.Influences.Def>();
        public partial class Def { public string Id { get; set; } }
    }
    public partial class ProjectileMods
    {
        public static bool IsProjectileAttack(Attack __instance) { return default; }
    }
    public partial class Jewels
    {
        public partial class Kind
        {
            public string Id { get; set; }
            public float GlobalWeight { get; set; }
            public string Base { get; set; }
            public int FamilyLimit { get; set; }
            public int Limit { get; set; }
            public string Family { get; set; }
            public string Icon { get; set; }
            public string Name { get; set; }
            public string Flavor { get; set; }
            public float Zone { get; set; }
            public string Influence { get; set; }
            public Newtonsoft.Json.Linq.JToken OwnFrame { get; set; }
            public Newtonsoft.Json.Linq.JToken RunicZone { get; set; }
            public Newtonsoft.Json.Linq.JToken Crimson { get; set; }
            public Newtonsoft.Json.Linq.JToken Emerald { get; set; }
            public Newtonsoft.Json.Linq.JToken Amber { get; set; }
            public Newtonsoft.Json.Linq.JToken FixedRadius { get; set; }
            public string Skin { get; set; }
            public Newtonsoft.Json.Linq.JToken GlobalMinLevel { get; set; }
            public Color Tint { get; set; }
            public PassiveTree.ItemRarity? Rarity { get; set; }
        }
    }
    public partial class EquipmentDefences
    {
        public static Newtonsoft.Json.Linq.JToken Wear(ItemDrop.ItemData donor) { return default; }
    }
    public partial class Mod
    {
        public PassiveTree.Stat Key { get; set; }
        public PassiveTree.Form Form { get; set; }
        public float Value { get; set; }
        public float Per { get; set; }
        public float Count { get; set; }
        public float Cooldown { get; set; }
        public float Cap { get; set; }
        public PassiveTree.Subject[] Overs { get; set; }
        public PassiveTree.Gate[] Gates { get; set; }
        public string Id { get; set; }
        public string Name { get; set; }
        public string Extra { get; set; }
        public string Icon { get; set; }
        public System.Collections.Generic.List<PassiveTree.Mod> Mods { get; set; } = new System.Collections.Generic.List<PassiveTree.Mod>();
        public Newtonsoft.Json.Linq.JToken Broken { get; set; }
        public Newtonsoft.Json.Linq.JToken Craft { get; set; }
        public PassiveTree.Stat Stat { get; set; }
        public Mod(PassiveTree.Stat stat, float value, bool local) { Stat = stat; Key = stat; Value = value; }
        public Mod() { }
        public PassiveTree.Stat Source { get; set; }
        public PassiveTree.AffixSource From { get; set; }
    }
    public partial class Implicits
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public static bool Rerollable(ItemDrop.ItemData item) { return default; }
        public static void Reroll(ItemDrop.ItemData clone, System.Random rng) {  }
        public static void Roll(ItemDrop.ItemData item, System.Random rng) {  }
        public static List<(PassiveTree.Implicits.Def def, int value)> Of(ItemDrop.ItemData query) { return new List<(PassiveTree.Implicits.Def def, int value)>(); }
        private static Dictionary<string, List<(PassiveTree.Implicits.Def Def, int Minimum, int Maximum)>> bases = new Dictionary<string, List<(PassiveTree.Implicits.Def Def, int Minimum, int Maximum)>>();
        public static Dictionary<string, (int Minimum, int Maximum)> Ranges(ItemDrop.ItemData donor) { return new Dictionary<string, (int Minimum, int Maximum)>(); }
    }
    public partial class Implicits
    {
        public partial class Def
        {
            public string Id { get; set; }
            public string Text { get; set; }
            public int Min { get; set; }
            public int Max { get; set; }
            public System.Delegate Shown { get; set; }
            public System.Delegate GrantsMany { get; set; }
            public Func<int, PassiveTree.Mod> Grants { get; set; }
        }
    }
    public partial class Tunables
    {
        public static float Of(string id) { return default; }
        public static List<PassiveTree.Tunables.Knob> All { get; set; } = new List<PassiveTree.Tunables.Knob>();
        private static readonly Dictionary<string, PassiveTree.Tunables.Knob> byId = new Dictionary<string, PassiveTree.Tunables.Knob>(StringComparer.Ordinal);
        private static readonly Dictionary<string, float> edits = new Dictionary<string, float>(StringComparer.Ordinal);
    }
    public partial class Subjects
    {
        public bool FitsAll(PassiveTree.Subject[] subjects) { return default; }
        public bool Accepts(PassiveTree.Subject[] subjects) { return default; }
        public PassiveTree.Subjects Slotted() { return default; }
        public static PassiveTree.Subjects Of(params PassiveTree.Subject[] subjects) { return new PassiveTree.Subjects { List = new List<PassiveTree.Subject>(subjects) }; }
        public List<PassiveTree.Subject> List { get; set; } = new List<PassiveTree.Subject>();
    }
    public partial class Tunables
    {
        public partial class Knob
        {
            public string Id { get; set; }
            public float Base { get; set; }
            public int Owner { get; set; }
            public Newtonsoft.Json.Linq.JToken Pct { get; set; }
            public string Unit { get; set; }
            public float Value { get; set; }
        }
    }
    public partial class MinionSacrifice
    {
        public static PassiveTree.AltAttacks.Provider Provider { get; set; }
    }
    public partial class LootAffixes
    {
        public partial class UniqueDef
        {
            public Delegate Custom;
            public List<(PassiveTree.LootAffixes.Def[] Pool, int Pick)> Groups = new List<(PassiveTree.LootAffixes.Def[] Pool, int Pick)>();
        }
    }
    public partial class LootAffixes
    {
        public partial class Def
        {
            public bool ModRef { get; set; }
            public string Id { get; set; }
            public bool NodeRef { get; set; }
            public bool PathRef { get; set; }
            public bool ThemeRef { get; set; }
            public System.Delegate Shown { get; set; }
            public string Text { get; set; }
            public int Weight { get; set; }
            public bool Whole { get; set; }
            public Newtonsoft.Json.Linq.JToken SmallNodes { get; set; }
            public PassiveTree.LootAffixes.Slot Place { get; set; }
            public PassiveTree.LootAffixes.Tier[] Tiers { get; set; } = new PassiveTree.LootAffixes.Tier[0];
        }
    }
    public partial class Tree
    {
        public static Dictionary<string, PassiveTree.Node> Nodes { get; set; } = new Dictionary<string, PassiveTree.Node>();
    }
    public partial class Node
    {
        public string Name { get; set; }
        public string Id { get; set; }
        public System.Collections.Generic.List<PassiveTree.Mod> Mods { get; set; } = new System.Collections.Generic.List<PassiveTree.Mod>();
        public string Extra { get; set; }
        public string Icon { get; set; }
        public string NameKey { get; set; }
        public System.Collections.Generic.List<string> MasteryUnlocks { get; set; } = new System.Collections.Generic.List<string>();
        public string MasteryId { get; set; }
        public Newtonsoft.Json.Linq.JToken Sig { get; set; }
        public int Branch { get; set; }
        public System.Collections.Generic.List<string> Links { get; set; } = new System.Collections.Generic.List<string>();
        public Newtonsoft.Json.Linq.JToken MasteryNotable { get; set; }
        public Newtonsoft.Json.Linq.JToken DefaultChoice { get; set; }
        public Newtonsoft.Json.Linq.JToken Broken { get; set; }
        public string Category { get; set; }
        public System.Collections.Generic.List<string> Tags { get; set; } = new System.Collections.Generic.List<string>();
        public System.Collections.Generic.List<string> TopicTerms { get; set; } = new System.Collections.Generic.List<string>();
        public List<PassiveTree.Mod> Options { get; set; }
        public Vector2 Pos { get; set; }
        public PassiveTree.NodeSize Size { get; set; }
    }
    public partial class TreePaths
    {
        public static List<PassiveTree.TreePaths.Path> All { get; set; } = new List<PassiveTree.TreePaths.Path>();
        public partial class Path { public string Key { get; set; } public string Name { get; set; } }
    }
    public partial class LootAffixes
    {
        public partial class Tier
        {
            public float Min { get; set; }
            public float Max { get; set; }
            public Newtonsoft.Json.Linq.JToken Weight { get; set; }
        }
    }
    public partial class RuneChest
    {
        // The chest's currency: the runes it has a slot for.
        [MethodImpl(MethodImplOptions.NoInlining)] public static bool Currency(ItemDrop.ItemData it) { string key = KeyOf(it); return key != null && Array.Exists(PassiveTree.UI.RuneChestWindow.SlotRows, row => Array.IndexOf(row, key) >= 0); }
        [MethodImpl(MethodImplOptions.NoInlining)] public static bool Craft(Container c, Inventory holder, string id, ItemDrop.ItemData item, ref string why, ref string done) { return default; }
        [MethodImpl(MethodImplOptions.NoInlining)] public static bool UseSelf(Container c, string id) { return default; }
        [MethodImpl(MethodImplOptions.NoInlining)] public static int StackFrom(Container c, System.Collections.Generic.IEnumerable<ItemDrop.ItemData> items, bool flag) { return default; }
        [MethodImpl(MethodImplOptions.NoInlining)] public static bool Recover(Container c) { return default; }
    }
    public partial class LootAffixes
    {
        public partial class Rolled
        {
            public float Value { get; set; }
            public PassiveTree.LootAffixes.Def Def { get; set; }
            public string Ref { get; set; }
            public string Affix { get; set; }
            public string Id { get; set; }
        }
    }
    public partial class ForgeHost
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public static bool Eligible(ItemDrop.ItemData item) { return default; }
        [MethodImpl(MethodImplOptions.NoInlining)] public static bool EligibleKind(ItemDrop.ItemData it) { return default; }
        [MethodImpl(MethodImplOptions.NoInlining)] public static bool Animate(Player player, PassiveTree.ForgeHost.Slot slot) { return default; }
        [MethodImpl(MethodImplOptions.NoInlining)] public static float T(string id) { return default; }
        [MethodImpl(MethodImplOptions.NoInlining)] public static void Mirror(PassiveTree.ForgeHost.Slot slot)
        {
            // The blade's health mirrors its weapon's share of durability.
            if (slot == null || slot.Item == null || slot.Blade == null) return;
            slot.Blade.SetHealth(slot.Blade.GetMaxHealth() * Mathf.Clamp01(slot.Item.m_durability / Mathf.Max(1f, slot.Item.GetMaxDurability())));
        }
        [MethodImpl(MethodImplOptions.NoInlining)] public static void Tick(Player player)
        {
            if (player == null) return;
            foreach (PassiveTree.ForgeHost.Slot slot in Slots)
            {
                if (slot == null || slot.Item == null) continue;
                // A worn-out blade breaks; a worn one is kept in step with its health.
                if (slot.Item.m_durability <= 0f) { if (!slot.Broken) Break(player, slot); }
                else if (slot.Item.m_durability < slot.Item.GetMaxDurability()) Keep(player, slot);
            }
        }
        [MethodImpl(MethodImplOptions.NoInlining)] public static void OnBladeHit(Character character, HitData hitData, Character character2)
        {
            PassiveTree.ForgeHost.Slot slot = SlotOf(character);
            if (slot == null || slot.Item == null || hitData == null) return;
            // Each landed blow wears the blade's weapon by one point.
            slot.Item.m_durability = Mathf.Max(0f, slot.Item.m_durability - 1f);
        }
        [MethodImpl(MethodImplOptions.NoInlining)] public static ItemDrop.ItemData Copy(ItemDrop.ItemData itemData, long sender)
        {
            if (itemData == null) return null;
            ItemDrop.ItemData copy = itemData.Clone();
            copy.m_crafterID = sender;
            return copy;
        }
        [MethodImpl(MethodImplOptions.NoInlining)] public static void Broken(int count, ZDOID zDOID)
        {
            foreach (PassiveTree.ForgeHost.Slot slot in Slots)
            {
                if (slot == null || slot.Item == null || slot.Id != zDOID) continue;
                slot.Item.m_durability = 0f;
                slot.Broken = true;
            }
        }
        private static PassiveTree.ForgeHost.Slot SlotOf(Character blade)
        {
            if (blade == null) return null;
            foreach (PassiveTree.ForgeHost.Slot slot in Slots) if (slot != null && slot.Blade == blade) return slot;
            return null;
        }
        [MethodImpl(MethodImplOptions.NoInlining)] public static void Dismiss(PassiveTree.ForgeHost.Slot slot, PassiveTree.ForgeMasterFx.Cue? cue) { }
        [MethodImpl(MethodImplOptions.NoInlining)] public static void Break(Player player, PassiveTree.ForgeHost.Slot slot)
        {
            if (slot == null || slot.Item == null) return;
            slot.Item.m_durability = 0f;
            slot.Broken = true;
            Dismiss(slot, null);
        }
        [MethodImpl(MethodImplOptions.NoInlining)] public static float Holds(PassiveTree.ForgeHost.Slot slot) { return slot == null || slot.Item == null ? 0f : slot.Item.m_durability; }
        [MethodImpl(MethodImplOptions.NoInlining)] public static void Keep(Player player, PassiveTree.ForgeHost.Slot slot)
        {
            if (player == null || slot == null || slot.Item == null) return;
            if (slot.Item.m_durability > 0f) Mirror(slot);
        }
        [MethodImpl(MethodImplOptions.NoInlining)] public static void Sync(PassiveTree.ForgeHost.Slot slot) { Mirror(slot); }
        [MethodImpl(MethodImplOptions.NoInlining)] public static PassiveTree.ForgeHost.HitOutcome WearFromHit(Character victim, HitData hit)
        {
            PassiveTree.ForgeHost.Slot slot = SlotOf(victim);
            if (slot == null || slot.Item == null || hit == null) return PassiveTree.ForgeHost.HitOutcome.None;
            if (hit.GetTotalDamage() <= 0f) return PassiveTree.ForgeHost.HitOutcome.Evaded;
            // A landed hit on a blade wears its weapon by one point.
            slot.Item.m_durability = Mathf.Max(0f, slot.Item.m_durability - 1f);
            return PassiveTree.ForgeHost.HitOutcome.Landed;
        }
        public static readonly PassiveTree.ForgeHost.Slot[] Slots = new PassiveTree.ForgeHost.Slot[0];
    }
    public partial class ForgeHost
    {
        public partial class Slot
        {
            public ItemDrop.ItemData Item;
            public int Index;
            public ZDOID Id;
            public bool Broken;
            public Character Blade;
            public float ReviveAt;
            public float ReadyAt;
            public bool Alive { get; set; }
        }
    }
    public partial class RarityMods
    {
        public static PassiveTree.RarityMods.Mod Read(ZDO a0) { return a0 == null ? PassiveTree.RarityMods.Mod.None : (PassiveTree.RarityMods.Mod)a0.GetInt("pt.mods", 0); }
        /// <summary>Gives the creature its rarity modifier, kept on its network object.</summary>
        public static void Set(Character character, PassiveTree.RarityMods.Mod mod)
        {
            ZNetView view = character != null ? character.GetComponent<ZNetView>() : null;
            if (view == null || !view.IsValid()) return;
            view.GetZDO().Set("pt.mods", (int)mod);
        }
        /// <summary>Modifier ids the host config turned off for ordinary creatures.</summary>
        public static readonly HashSet<string> SilencedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static bool Silenced(string id) { return id != null && SilencedIds.Contains(id); }
    }
    public partial class RuneChest
    {
        public partial class Balance
        {
            public System.Numerics.BigInteger Count { get; set; }
            public ItemDrop.ItemData Sample { get; set; }
            public string Packed { get; set; }
        }
    }
    public partial class SharedXp
    {
        public static bool On { get; set; }
    }
    public partial class FallenRunes
    {
        public static List<string> Themes() { return new List<string>(); }
    }
    public partial class AllyLinks
    {
        public static bool IsTransferred(HitData hit) { return default; }
        [MethodImpl(MethodImplOptions.NoInlining)] public static System.Collections.Generic.IEnumerable<(Player Player, PassiveTree.AllyLinks.Packet Packet)> DonorsOf(Character character) { return default; }
    }
    public partial class MinionLife
    {
        public bool Active { get; set; }
        public long KeeperId { get; set; }
        [MethodImpl(MethodImplOptions.NoInlining)] public void Take(HitData hit) { }
    }
    public partial class Effects
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public static void Refresh(Player player) {  }
        [MethodImpl(MethodImplOptions.NoInlining)] public static void ScaleAilment(SEMan sEMan, int count, float amount) {  }
        [MethodImpl(MethodImplOptions.NoInlining)] public static bool NearFire(UnityEngine.Vector3 at) { return EffectArea.IsPointInsideArea(at, EffectArea.Type.Burning, 3f) != null; }
    }
    public partial class CreatureBonuses
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public static float MinionAttackSpeed(Character c) { return 1f; }
    }
    public partial class StatSet
    {
        public void AddAll(PassiveTree.Mod[] attributeMods) {  }
        [MethodImpl(MethodImplOptions.NoInlining)] public float Get(PassiveTree.Stat stat) { return default; }
    }
    public partial class Runes
    {
        public partial class Kind
        {
            public string Recipe { get; set; }
            public string Id { get; set; }
            public PassiveTree.Runes.RuneCat Cat { get; set; }
            public Newtonsoft.Json.Linq.JToken Stack { get; set; }
            public Newtonsoft.Json.Linq.JToken Consumable { get; set; }
        }
    }
    public partial class Gate
    {
        public PassiveTree.Trigger After { get; set; }
        public PassiveTree.Condition When { get; set; }
        public float Threshold { get; set; }
        public PassiveTree.Subject Over { get; set; }
        public Gate(PassiveTree.Condition a0, float a1, PassiveTree.Subject a2) { }
        public Gate() { }
    }
    public partial class Attrs
    {
        public static PassiveTree.Stat Live(PassiveTree.Stat key) { return key; }
        public static PassiveTree.Stat Canon(PassiveTree.Stat key) { return key; }
        public static PassiveTree.Form NativeForm(PassiveTree.Stat stat) { return PassiveTree.Form.Added; }
        public static (PassiveTree.Stat, PassiveTree.Form) Normalize(PassiveTree.Stat key, PassiveTree.Form form) { return (key, form); }
    }
    public partial class StatText
    {
        public static bool Scales(PassiveTree.Stat key) { return default; }
        public static string DescribeHead(PassiveTree.Mod mod, Func<string, string> name) { return mod == null ? "" : mod.Key.ToString(); }
        public static string DescribeTail(PassiveTree.Mod mod) { return ""; }
        public static string Clause(string head, string tail) { return string.IsNullOrEmpty(tail) ? head : head + " " + tail; }
    }
    public partial class SkillCooldown
    {
        public static bool Is(PassiveTree.Stat key) { return default; }
    }
    public partial class TreePaths
    {
        public partial class Path
        {
            public int Sector { get; set; }
            public string Attr { get; set; }
        }
    }
    public partial class UniqueOps
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public static void ShieldWore(float amount)
        {
            // The carried shield wears by the amount.
            Player player = Player.m_localPlayer;
            ItemDrop.ItemData shield = player != null ? player.GetLeftItem() : null;
            if (shield == null || amount <= 0f) return;
            shield.m_durability = Mathf.Max(0f, shield.m_durability - amount);
        }
    }
    public partial class SnapToGround
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public void Snap() {  }
    }
    public partial class Ballista
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public static void RaisePlaced(PassiveTree.BallistaPiece ballistaPiece, Player player) {  }
        [MethodImpl(MethodImplOptions.NoInlining)] public static Player BuilderOf(HitData hitData) { return default; }
        [MethodImpl(MethodImplOptions.NoInlining)] public static ZDOID ShotFrom(HitData hitData) { return default; }
    }
    public partial class RuneChest
    {
        public partial class Store
        {
            [MethodImpl(MethodImplOptions.NoInlining)] public void Save() {  }
            [MethodImpl(MethodImplOptions.NoInlining)] public bool Commit(System.Collections.Generic.Dictionary<string, PassiveTree.RuneChest.Balance> dictionary, string id, bool flag) { return default; }
        }
    }
    public partial class BossSigilPowers
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public static HitData.DamageTypes HealthHit(Character character, HitData.DamageTypes damageTypes, float amount) { return default; }
    }
    public partial class StackRules
    {
        // Custom-data keys the mod keeps for itself; they do not keep two items from stacking.
        public static readonly HashSet<string> BookkeepingKeys = new HashSet<string>(StringComparer.Ordinal) { "pt.stack" };
        [MethodImpl(MethodImplOptions.NoInlining)] public static bool Bookkeeping(string id) { return id != null && BookkeepingKeys.Contains(id); }
        [MethodImpl(MethodImplOptions.NoInlining)] public static bool SameData(ItemDrop.ItemData a, ItemDrop.ItemData b) { return a != null && b != null && a.m_quality == b.m_quality && a.m_variant == b.m_variant; }
    }
    public partial class Penetration
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public static void Apply(HitData hitData, HitData.DamageModifiers damageModifiers, ref HitData.DamageModifier damageModifier) {  }
        [MethodImpl(MethodImplOptions.NoInlining)] public static HitData.DamageModifier Display(HitData hitData, HitData.DamageType damageType, HitData.DamageModifier damageModifier) { return default; }
    }
    public partial class PenetrationMath
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public static bool Resistance(HitData.DamageModifier damageModifier, ref float amount) { return default; }
    }
    public partial class ForgeMaster
    {
        public static float MendRate = 1f;
        public static float LastMended;
        public static int LastMendCount;
        public static bool LastAllFull;
        [MethodImpl(MethodImplOptions.NoInlining)] public static void MendTick(Player player)
        {
            if (player == null) return;
            float rate = MendRate; float put = 0f; int n = 0; Vector3 at = player.transform.position; bool full = true;
            // Mends a weapon by the rate, at half the rate when it is far from the player.
            void Mend(ItemDrop.ItemData item, Vector3 from)
            {
                if (item == null || !PassiveTree.ForgeHost.Eligible(item)) return;
                float max = item.GetMaxDurability();
                if (item.m_durability >= max) return;
                float gain = Mathf.Min(max - item.m_durability, rate * (Vector3.Distance(from, at) <= 30f ? 1f : 0.5f));
                item.m_durability = item.m_durability + gain;
                put += gain; n++;
                if (item.m_durability < max) full = false;
            }
            foreach (PassiveTree.ForgeHost.Slot slot in PassiveTree.ForgeHost.Slots)
                if (slot != null) Mend(slot.Item, slot.Blade != null ? slot.Blade.transform.position : at);
            Mend(player.GetCurrentWeapon(), at);
            LastMended = put; LastMendCount = n; LastAllFull = full;
        }
    }
    public partial class Cooldowns
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public static float Of(float amount, PassiveTree.Subject subject) { return default; }
    }
    public partial class ForgeMaster
    {
        public partial class KeepShare
        {
            [MethodImpl(MethodImplOptions.NoInlining)] public static void Postfix(ItemDrop.ItemData itemData, int count, float amount)
            {
                // The kept share never passes the weapon's maximum.
                if (itemData == null || amount <= 0f) return;
                itemData.m_durability = Mathf.Clamp(itemData.m_durability, 0f, amount);
            }
        }
    }
    public partial class ForgeHost
    {
        public partial class Catch
        {
            [MethodImpl(MethodImplOptions.NoInlining)] public static void Prefix(Character character, HitData hitData)
            {
                // A blade that catches a hit wears its weapon by a hundredth of the damage.
                PassiveTree.ForgeHost.Slot slot = SlotOf(character);
                if (slot == null || slot.Item == null || hitData == null) return;
                slot.Item.m_durability = Mathf.Max(0f, slot.Item.m_durability - hitData.GetTotalDamage() * 0.01f);
            }
        }
    }
    public partial class ForgeHost
    {
        public partial class Immune
        {
            [MethodImpl(MethodImplOptions.NoInlining)] public static bool Prefix(Character character, HitData hitData) { return SlotOf(character) == null; }
        }
    }
    public partial class ForgeHost
    {
        public partial class SceneEnd
        {
            [MethodImpl(MethodImplOptions.NoInlining)] public static void Postfix() {  }
        }
    }
    public partial class TimedStatus
    {
        public partial class SE_TreeTimed
        {
            public bool Harmful;
        }
    }
    public partial class RarityMods3
    {
        public partial class Sunder
        {
            private float crush;
            private static PassiveTree.RarityMods3.Sunder mine;
        }
    }
    public partial class StatusQueue
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public static void Later(System.Action action) {  }
    }
    public partial class KillCredit
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public static Player Of(Character character) { return default; }
    }
    public partial class CreatureTags
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public static bool Minion(Character character) { return default; }
    }
    public partial class LinkWardenNet
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public static Player Bearer(Character character, int count) { return default; }
    }
    public partial class AllyLinks
    {
        public partial class TakeForAlly
        {
            [MethodImpl(MethodImplOptions.NoInlining)] public static void Prefix(Character character, HitData hitData) {  }
        }
    }
    public partial class BlightBlood
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public static bool Blighted(Character character) { return default; }
    }
    public partial class BlightMist
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public static bool IsBlighted(Character c) { return default; }
    }
    public partial class XpSources
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public static void AllyKill(Character target) { Award(target, false); }
        [MethodImpl(MethodImplOptions.NoInlining)] public static float KillXp(Character target)
        {
            // A kill is worth a tenth of the creature's maximum health per level.
            return target == null ? 0f : Mathf.Max(1f, target.GetMaxHealth() * 0.1f * Mathf.Max(1, target.GetLevel()));
        }
        [MethodImpl(MethodImplOptions.NoInlining)] public static void Award(Character target, bool ownBlow = true) { }
    }
    public partial class Provoke
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public static Character ProvokerOf(Character character) { return default; }
    }
    public partial class CreatureArmour
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public static float Of(Character c) { return default; }
    }
    public partial class Effects
    {
        public partial class SEMan_AddStatusEffect
        {
            [MethodImpl(MethodImplOptions.NoInlining)] public static void Postfix(SEMan sEMan, StatusEffect statusEffect) {  }
        }
    }
    public partial class AilmentOps
    {
        public partial class Residual
        {
            [MethodImpl(MethodImplOptions.NoInlining)] public static void Postfix(SEMan sEMan, StatusEffect statusEffect) {  }
        }
    }
    public partial class EventNet
    {
        public partial class Ignited
        {
            [MethodImpl(MethodImplOptions.NoInlining)] public static void Prefix(SEMan sEMan, StatusEffect statusEffect, ref bool flag) {  }
        }
    }
    public partial class AilmentOps
    {
        public partial class Ground
        {
            [MethodImpl(MethodImplOptions.NoInlining)] public static void Postfix(Player player) {  }
        }
    }
    public partial class Conveniences
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public static void FireSleep(Player player) {  }
        private static bool asked;
        private static bool refused;
    }
    public partial class Effects
    {
        public partial class CharacterAnimEvent_CustomFixedUpdate
        {
            [MethodImpl(MethodImplOptions.NoInlining)] public static void Postfix(CharacterAnimEvent characterAnimEvent) {  }
        }
    }
    public partial class WorldChests
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public static bool IsWorld(Container c) { return c != null && c.GetComponent<Piece>() == null; }
    }
    public partial class CreatureLevels
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public static int AreaLevel(UnityEngine.Vector3 pos, bool flag) { return 0; }
    }
    public partial class MonsterPower
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public static float Of(Character c) { return 1f; }
    }
    public partial class CorruptZones
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public static PassiveTree.CorruptZone At(UnityEngine.Vector3 vector3) { return null; }
        [MethodImpl(MethodImplOptions.NoInlining)] public static bool Inside(UnityEngine.Vector3 vector3) { return At(vector3) != null; }
    }
    public partial class CreatureStars
    {
        public partial class Attack_GetLevelDamageFactor
        {
            [MethodImpl(MethodImplOptions.NoInlining)] public static void Postfix(Attack attack, ref float amount) {  }
        }
    }
    public partial class RarityHud
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public static bool ForeignStars(UnityEngine.GameObject gameObject) { return default; }
    }
    public partial class ForgeHost
    {
        public partial class Blade
        {
            public int SlotIndex { get; set; }
            public long Keeper { get; set; }
        }
    }
    public partial class Rings
    {
        public partial class Kind
        {
            public string Id { get; set; }
            public Heightmap.Biome Biome { get; set; }
        }
    }
    public partial class AltAttacks
    {
        public partial class Provider
        {
            public string Id { get; set; }
            public Func<ItemDrop.ItemData, bool> Applies { get; set; }
            public Func<ItemDrop.ItemData, Attack> Make { get; set; }
            public Func<ItemDrop.ItemData, string> Name { get; set; }
        }
    }
    public partial class StarterStaves
    {
        private static Dictionary<string, float> blastDivisors = new Dictionary<string, float>();
        private static readonly HashSet<string> volleyStaves = new HashSet<string>(StringComparer.Ordinal);
    }
    public partial class WombOfCorruption
    {
        private static PassiveTree.Stat[][] PenaltyStats = new PassiveTree.Stat[0][];
        [MethodImpl(MethodImplOptions.NoInlining)] private static bool Drops(PassiveTree.Loot.LootDrops.Context ctx, System.Random rng) { return false; }
    }
    public partial class BallistaPiece
    {
        public long Builder { get; set; }
    }
    public partial class WeaponProcs
    {
        private struct Chances { public float Primary; public float Secondary; }
    }
    public partial class VanillaResists
    {
        public partial class Marked { }
        public partial class Ledger { }
        [MethodImpl(MethodImplOptions.NoInlining)] public static void Layer(HitData hit, PassiveTree.VanillaResists.Marked marked, PassiveTree.VanillaResists.Ledger ledger, HitData.DamageType type, float amount) { }
    }
    public partial class StorageGuard
    {
        /// <summary>Makes sure a storage chest has its store; false when it has none.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)] public static bool Ensure(Container c) { return c != null && c.GetComponent<PassiveTree.RuneChest.Store>() != null; }
    }
    public partial class SharedXp
    {
        /// <summary>Experience sent to the party: amount, source, where and whether a boss gave it.</summary>
        public static readonly List<(float Amount, string Source, Vector3 At, bool Boss)> Sent = new List<(float, string, Vector3, bool)>();
        public static readonly List<(long Sender, string Payload)> Received = new List<(long, string)>();
        [MethodImpl(MethodImplOptions.NoInlining)] public static void Send(float amount, string source, Vector3 at, bool boss) { if (On && amount > 0f) Sent.Add((amount, source, at, boss)); }
        [MethodImpl(MethodImplOptions.NoInlining)] public static void OnAward(long sender, string payload) { if (payload != null) Received.Add((sender, payload)); }
    }
}
namespace PassiveTree.UI
{
    public partial class HudWidget
    {
        public static double LastGain;
        public static bool LastGainBoss;
        [MethodImpl(MethodImplOptions.NoInlining)] public static void XpGained(bool boss, double amount) { LastGain = amount; LastGainBoss = boss; }
    }
    public partial class SleepPrompt
    {
        public static bool Open { [MethodImpl(MethodImplOptions.NoInlining)] get; set; }
    }
}
namespace PassiveTree
{
    public partial class ProjMods
    {
        public int Ticks { get; private set; }
        [MethodImpl(MethodImplOptions.NoInlining)] public void Update() { Ticks++; }
    }
    public partial class ChainLightning
    {
        /// <summary>Lightning from the caster that jumps from the target to the nearest creatures, the given number of times.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)] public static void Cast(Character target, Player caster, float damage, int jumps)
        {
            if (target == null || caster == null || jumps <= 0) return;
            System.Collections.IEnumerator chain = PassiveTree.LightningChain.Jump(caster, null, target, damage, Skills.SkillType.ElementalMagic, jumps);
            while (chain.MoveNext()) { }
        }
    }
    public partial class LightningChain
    {
        [MethodImpl(MethodImplOptions.NoInlining)] internal static System.Collections.IEnumerator Jump(Player caster, Character from, Character to, float damage, Skills.SkillType skill, int left)
        {
            while (to != null && left > 0)
            {
                var hit = new HitData();
                hit.m_damage.m_lightning = damage;
                hit.m_skill = skill;
                hit.m_attacker = caster != null ? caster.GetZDOID() : ZDOID.None;
                to.Damage(hit);
                left--;
                yield return null;
                // The next jump goes to the nearest other living creature within 8 metres.
                Character next = null;
                float best = 8f;
                foreach (Character c in Character.GetAllCharacters())
                {
                    if (c == to || c == from || c.IsPlayer() || c.IsDead()) continue;
                    float distance = Vector3.Distance(c.transform.position, to.transform.position);
                    if (distance < best) { best = distance; next = c; }
                }
                from = to;
                to = next;
            }
        }
    }
}
