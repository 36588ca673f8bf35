// Plain stand-in for the mod "Path of Valheiman" (treextr.pathofvalheiman 6.0.16), written from this project's calls.
// Members as the project calls them; values set are the values read back.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
namespace PassiveTree.Loot
{
    public partial class GearEnvelope
    {
        public string Guid { get; set; }
        public int ItemLevel { get; set; }
        public string Origin { get; set; }
        public List<PassiveTree.Loot.GearEnvelope.Affix> Affixes { get; set; } = new List<PassiveTree.Loot.GearEnvelope.Affix>();
        public int Count(PassiveTree.Loot.LootCatalog.Place place) { int n = 0; foreach (var a in Affixes) if (a != null && a.Place == place) n++; return n; }
        public string[] Extensions { get; set; } = new string[0];
        public static PassiveTree.Loot.GearEnvelope Of(ItemDrop.ItemData source) { string s; return source != null && source.m_customData != null && source.m_customData.TryGetValue("pt.gear", out s) ? Decode(s) ?? new PassiveTree.Loot.GearEnvelope() : new PassiveTree.Loot.GearEnvelope(); }
        public static bool Has(ItemDrop.ItemData probe) { return probe != null && probe.m_customData != null && probe.m_customData.ContainsKey("pt.gear"); }
        public void Write(ItemDrop.ItemData candidate) { if (candidate != null && candidate.m_customData != null) candidate.m_customData["pt.gear"] = Encode(); }
        public string Encode() { return Newtonsoft.Json.JsonConvert.SerializeObject(this, new Newtonsoft.Json.JsonSerializerSettings { ReferenceLoopHandling = Newtonsoft.Json.ReferenceLoopHandling.Ignore }); }
        public static PassiveTree.Loot.GearEnvelope Decode(string envelope) { if (string.IsNullOrEmpty(envelope)) return null; try { return Newtonsoft.Json.JsonConvert.DeserializeObject<PassiveTree.Loot.GearEnvelope>(envelope); } catch (Newtonsoft.Json.JsonException) { return null; } }
    }
    public partial class LootSystem
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public static PassiveTree.Loot.LootSystem.Gate GateOf(PassiveTree.Loot.LootSystem.Group currency) { return default; }
        public static bool SpecialItems { get; set; }
        public static bool Disabled { get; set; }
        // Every loot group is allowed from every source unless the mod's loot is disabled.
        public static bool Allows(PassiveTree.Loot.LootSystem.Group currency, string source) { return !Disabled; }
        public static float CurrencyMultiplier { get; set; } = 1f;
        public static float DropRate { get; set; }
        public static float GemMultiplier { get; set; } = 1f;
    }
    public partial class LootCatalog
    {
        public static void Ensure() {  }
        public static System.Collections.Generic.List<PassiveTree.Loot.LootCatalog.CurrencyDef> Currency { get; set; } = new System.Collections.Generic.List<PassiveTree.Loot.LootCatalog.CurrencyDef>();
        public static double UniqueChance { get; set; }
        public static float UniqueWeightFloor { get; set; }
        public static System.Collections.Generic.List<PassiveTree.Loot.LootCatalog.EntryDef> Uniques { get; set; } = new System.Collections.Generic.List<PassiveTree.Loot.LootCatalog.EntryDef>();
        public static System.Collections.Generic.List<PassiveTree.Loot.LootCatalog.TableDef> Tables { get; set; } = new System.Collections.Generic.List<PassiveTree.Loot.LootCatalog.TableDef>();
        [MethodImpl(MethodImplOptions.NoInlining)] public static void Load() {  }
        public static HashSet<string> Exclude { get; set; } = new HashSet<string>();
        public static Dictionary<string, PassiveTree.Loot.LootCatalog.CurrencyDef> CurrencyMakers { get; set; } = new Dictionary<string, PassiveTree.Loot.LootCatalog.CurrencyDef>();
        public static List<PassiveTree.Loot.LootCatalog.CountWeight> MagicCount { get; set; } = new List<PassiveTree.Loot.LootCatalog.CountWeight>();
        public static List<PassiveTree.Loot.LootCatalog.CountWeight> RareCount { get; set; } = new List<PassiveTree.Loot.LootCatalog.CountWeight>();
        public static Dictionary<string, PassiveTree.Loot.LootCatalog.TableDef> Sources { get; set; } = new Dictionary<string, PassiveTree.Loot.LootCatalog.TableDef>();
        public static Dictionary<string, PassiveTree.Loot.LootCatalog.BaseRollDef> ItemBaseRolls { get; set; } = new Dictionary<string, PassiveTree.Loot.LootCatalog.BaseRollDef>();
        public static List<PassiveTree.Loot.LootCatalog.AffixDef> Affixes { get; set; } = new List<PassiveTree.Loot.LootCatalog.AffixDef>();
        public static PassiveTree.Loot.LootCatalog.AffixDef Find(string affixId) { foreach (var d in Affixes) if (d != null && d.Id == affixId) return d; return null; }
    }
    public partial class ItemAscension
    {
        // A known item's base biome is the biome of its craft level.
        public static Heightmap.Biome BaseBiome(string name) { return ObjectDB.instance?.GetItemPrefab(name) == null ? Heightmap.Biome.None : PassiveTree.BiomeLevels.BiomeAt(CraftLevel.OfPrefab(name)); }
        public static string ClassOf(ItemDrop.ItemData.SharedData shared, string id) { return default; }
        [MethodImpl(MethodImplOptions.NoInlining)] public static Heightmap.Biome BiomeOf(ItemDrop.ItemData item) { return default; }
        public static bool Has(ItemDrop.ItemData item) { return default; }
        public static bool CanApply(string brand, ItemDrop.ItemData item, ref string why) { return default; }
        public static bool Apply(string brand, ItemDrop.ItemData candidate, ref string why) { return default; }
        [MethodImpl(MethodImplOptions.NoInlining)] public static int Level(ItemDrop.ItemData candidate) { return default; }
        public static bool Is(string id) { return default; }
        // Each boss Brand raises an item to the next biome (as the plug-in's own Brand table reads them).
        public static Dictionary<string, Heightmap.Biome> Targets { get; set; } = new Dictionary<string, Heightmap.Biome>
        {
            ["PT_BrandEikthyr"] = Heightmap.Biome.BlackForest, ["PT_BrandElder"] = Heightmap.Biome.Swamp, ["PT_BrandBonemass"] = Heightmap.Biome.Mountain,
            ["PT_BrandModer"] = Heightmap.Biome.Plains, ["PT_BrandYagluth"] = Heightmap.Biome.Mistlands, ["PT_BrandQueen"] = Heightmap.Biome.AshLands,
            ["PT_BrandFader"] = Heightmap.Biome.DeepNorth, ["PT_BrandKall"] = Heightmap.Biome.DeepNorth,
        };
        private static Dictionary<string, Heightmap.Biome> biomeCache = new Dictionary<string, Heightmap.Biome>();
        [MethodImpl(MethodImplOptions.NoInlining)] private static PassiveTree.EnemyDifficulty.Stage SummonStage(string prefab) { return PassiveTree.EnemyDifficulty.Stage.Meadows; }
        [MethodImpl(MethodImplOptions.NoInlining)] public static PassiveTree.Loot.ItemAscension.Data Of(ItemDrop.ItemData candidate) { return null; }
    }
    public partial class LootDrops
    {
        public partial class Context
        {
            public Player Gate;
            public string Source;
            public string Creature;
            public string EventId;
            public UnityEngine.Vector3 Pos;
            public int Level;
            public string Biome;
            public int Stars;
            public bool Boss;
            public float Quantity;
            public bool Corrupted;
            public bool NoGear;
            public bool Monolith;
            public float Rarity;
            public bool NoExtra;
        }
    }
    public partial class LootCatalog
    {
        public partial class CurrencyDef
        {
            public float Weight { get; set; }
            public string Id { get; set; }
            public string Family { get; set; }
            public int Tier { get; set; }
            public bool Corrupted { get; set; }
            public int MinLevel { get; set; }
            public int StackMin { get; set; }
            public int StackMax { get; set; }
            public System.Reflection.MethodInfo Method { get; set; }
            public int MaxLevel { get; set; }
        }
    }
    public partial class LootDrops
    {
        public partial class Reward
        {
            public UnityEngine.GameObject Prefab { get; set; }
            public int Stack { get; set; }
            public bool Gear { get; set; }
            public bool Jewel { get; set; }
            public bool Unique { get; set; }
            public System.Collections.Generic.IDictionary<string, string> Data { get; set; }
            public PassiveTree.ItemRarity Rarity { get; set; }
        }
    }
    public partial class LootDrops
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public static System.Collections.Generic.List<ItemDrop.ItemData> Materialize(PassiveTree.Loot.LootDrops.Context ctx, System.Collections.Generic.List<PassiveTree.Loot.LootDrops.Reward> rewards, System.Random rng)
        {
            // Each reward becomes an item of its prefab, in its stack size, with the reward's data; an uncut gem has its level's rank.
            var items = new List<ItemDrop.ItemData>();
            if (rewards == null) return items;
            foreach (PassiveTree.Loot.LootDrops.Reward reward in rewards)
            {
                ItemDrop drop = reward != null && reward.Prefab != null ? reward.Prefab.GetComponent<ItemDrop>() : null;
                if (drop == null) continue;
                ItemDrop.ItemData item = drop.m_itemData.Clone();
                item.m_dropPrefab = reward.Prefab;
                item.m_stack = Math.Max(1, reward.Stack);
                if (reward.Data != null) foreach (var pair in reward.Data) item.m_customData[pair.Key] = pair.Value;
                if (PassiveTree.Gems.GemItems.IsUncut(reward.Prefab.name)) item.m_quality = PassiveTree.Gems.GemItems.RankForLevel(ctx.Level);
                items.Add(item);
            }
            return items;
        }
        public static readonly List<ItemDrop.ItemData> Dropped = new List<ItemDrop.ItemData>();
        [MethodImpl(MethodImplOptions.NoInlining)] public static List<PassiveTree.Loot.LootDrops.Reward> Roll(PassiveTree.Loot.LootDrops.Context ctx, System.Random rng)
        {
            var rewards = new List<PassiveTree.Loot.LootDrops.Reward>();
            if (ctx == null || rng == null) return rewards;
            // A roll gives at most one currency reward.
            PassiveTree.Loot.LootDrops.Reward reward = CurrencyReward(ctx, rng);
            if (reward != null) rewards.Add(reward);
            return rewards;
        }
        [MethodImpl(MethodImplOptions.NoInlining)] private static PassiveTree.Loot.LootDrops.Reward CurrencyReward(PassiveTree.Loot.LootDrops.Context ctx, System.Random rng)
        {
            var open = new List<PassiveTree.Loot.LootCatalog.CurrencyDef>();
            float total = 0f;
            foreach (PassiveTree.Loot.LootCatalog.CurrencyDef def in PassiveTree.Loot.LootCatalog.Currency)
                if (def != null && def.Weight > 0f && CurrencyHere(ctx, def)) { open.Add(def); total += def.Weight; }
            if (open.Count == 0) return null;
            double pick = rng.NextDouble() * total;
            foreach (PassiveTree.Loot.LootCatalog.CurrencyDef def in open)
            {
                pick -= def.Weight;
                if (pick <= 0) return CurrencyOf(ctx, def, rng);
            }
            return CurrencyOf(ctx, open[open.Count - 1], rng);
        }
        [MethodImpl(MethodImplOptions.NoInlining)] private static PassiveTree.Loot.LootDrops.Reward CurrencyOf(PassiveTree.Loot.LootDrops.Context ctx, PassiveTree.Loot.LootCatalog.CurrencyDef def, System.Random rng)
        {
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(def.Id) : null;
            if (prefab == null) return null;
            int low = Math.Max(1, def.StackMin), high = Math.Max(low, def.StackMax);
            return new PassiveTree.Loot.LootDrops.Reward { Prefab = prefab, Stack = rng.Next(low, high + 1) };
        }
        [MethodImpl(MethodImplOptions.NoInlining)] public static float FirstUniqueBoost(PassiveTree.Loot.LootCatalog.TableDef table, Player player) { return 1f; }
        private static class OnDeath
        {
            // A creature's death rolls its loot where it fell.
            [MethodImpl(MethodImplOptions.NoInlining)] private static void Postfix(CharacterDrop characterDrop)
            {
                Character body = characterDrop != null ? characterDrop.GetComponent<Character>() : null;
                if (body == null || body.IsPlayer()) return;
                var ctx = new PassiveTree.Loot.LootDrops.Context { Source = "kill", Creature = Utils.GetPrefabName(body.gameObject), Pos = body.transform.position, Level = body.GetLevel(), Boss = body.IsBoss() };
                var rng = new System.Random();
                Dropped.AddRange(Materialize(ctx, Roll(ctx, rng), rng));
            }
        }
        [MethodImpl(MethodImplOptions.NoInlining)] public static bool CurrencyHere(PassiveTree.Loot.LootDrops.Context context, PassiveTree.Loot.LootCatalog.CurrencyDef currencyDef) { return context != null && currencyDef != null && context.Level >= currencyDef.MinLevel && (!currencyDef.Corrupted || context.Corrupted); }
        // A currency is open behind an open gate up to its top level.
        [MethodImpl(MethodImplOptions.NoInlining)] public static bool CurrencyOpen(PassiveTree.Loot.LootDrops.Context context, PassiveTree.Loot.LootSystem.Gate gate, PassiveTree.Loot.LootCatalog.CurrencyDef currencyDef) { return context != null && currencyDef != null && gate == PassiveTree.Loot.LootSystem.Gate.Open && context.Level <= currencyDef.MaxLevel; }
        [MethodImpl(MethodImplOptions.NoInlining)] public static PassiveTree.Loot.LootDrops.Reward Entry(System.Collections.Generic.List<PassiveTree.Loot.LootCatalog.EntryDef> list, System.Random random, bool flag, float amount) { return default; }
        [MethodImpl(MethodImplOptions.NoInlining)] public static System.Collections.Generic.List<UnityEngine.GameObject> GearCandidates(Player player, bool anyone = false) { return player == null && !anyone ? new List<GameObject>() : GearPool(player); }
        [MethodImpl(MethodImplOptions.NoInlining)] public static void Chest(Container c)
        {
            if (c == null || c.GetInventory() == null) return;
            // A world chest rolls its loot when first opened.
            var ctx = new PassiveTree.Loot.LootDrops.Context { Source = "chest", Pos = c.transform.position };
            var rng = new System.Random();
            foreach (ItemDrop.ItemData item in Materialize(ctx, Roll(ctx, rng), rng)) c.GetInventory().AddItem(item);
        }
        [MethodImpl(MethodImplOptions.NoInlining)] private static List<GameObject> GearPool(Player player) { return new List<GameObject>(); }
        // A gear reward is one of the candidate prefabs, single.
        [MethodImpl(MethodImplOptions.NoInlining)] private static PassiveTree.Loot.LootDrops.Reward GearReward(PassiveTree.Loot.LootDrops.Context ctx, List<GameObject> pool, System.Random rng) { return pool == null || pool.Count == 0 || rng == null ? null : new PassiveTree.Loot.LootDrops.Reward { Prefab = pool[rng.Next(pool.Count)], Stack = 1, Gear = true }; }
        [MethodImpl(MethodImplOptions.NoInlining)] private static PassiveTree.Loot.LootDrops.Reward JewelReward(PassiveTree.Loot.LootDrops.Context ctx, System.Random rng) { return null; }
        [MethodImpl(MethodImplOptions.NoInlining)] private static bool TableAllows(PassiveTree.Loot.LootDrops.Context ctx, string id) { return true; }
        [MethodImpl(MethodImplOptions.NoInlining)] private static List<PassiveTree.Loot.LootCatalog.EntryDef> UniquePool(PassiveTree.Loot.LootDrops.Context ctx) { return new List<PassiveTree.Loot.LootCatalog.EntryDef>(); }
    }
    public partial class LootCatalog
    {
        public partial class AffixDef
        {
            public PassiveTree.Loot.LootCatalog.Target Target { get; set; }
            public string[] AllowAny { get; set; }
            public string Group { get; set; }
            public string[] Families { get; set; }
            public string Text { get; set; }
            public bool AutoText { get; set; }
            public bool Scaled { get; set; }
            public string Id { get; set; }
            public int Rev { get; set; }
            public int MinLevel { get; set; }
            public int MaxLevel { get; set; }
            public float Weight { get; set; }
            public bool Generation { get; set; }
            public bool Enchant { get; set; }
            public string[] AllowAll { get; set; }
            public string[] DenyAny { get; set; }
            public List<PassiveTree.Loot.LootCatalog.ModTemplate> Mods { get; set; } = new List<PassiveTree.Loot.LootCatalog.ModTemplate>();
            public List<PassiveTree.Loot.LootCatalog.TierDef> Tiers { get; set; } = new List<PassiveTree.Loot.LootCatalog.TierDef>();
            public PassiveTree.Loot.LootCatalog.TierDef Tier(string tier) { foreach (var t in Tiers) if (t != null && t.Id == tier) return t; return null; }
            public PassiveTree.Loot.LootCatalog.Place Place { get; set; }
            [MethodImpl(MethodImplOptions.NoInlining)] public bool Fits(PassiveTree.Loot.ItemTags tags, int itemLevel) { return UsableOn(tags); }
            // The item's tags must hold one of AllowAny (when listed), all of AllowAll and none of DenyAny.
            [MethodImpl(MethodImplOptions.NoInlining)] public bool FitsTags(PassiveTree.Loot.ItemTags tags)
            {
                if (tags == null) return false;
                if (AllowAny != null && AllowAny.Length > 0 && !Array.Exists(AllowAny, tags.Has)) return false;
                if (AllowAll != null && !Array.TrueForAll(AllowAll, tags.Has)) return false;
                return DenyAny == null || !Array.Exists(DenyAny, tags.Has);
            }
            [MethodImpl(MethodImplOptions.NoInlining)] public bool SummonOk(PassiveTree.Loot.ItemTags tags) { return true; }
            [MethodImpl(MethodImplOptions.NoInlining)] public bool UsableOn(PassiveTree.Loot.ItemTags tags) { return FitsTags(tags) && SummonOk(tags); }
        }
    }
    public partial class LootCatalog
    {
        public partial class TierDef
        {
            public string Id { get; set; }
            public float Min { get; set; }
            public float Max { get; set; }
            public float Step { get; set; }
            public int MinLevel { get; set; }
            public int MaxLevel { get; set; }
            public int Weight { get; set; }
            public bool Special { get; set; }
            [MethodImpl(MethodImplOptions.NoInlining)] public bool Allows(int itemLevel) { return itemLevel >= MinLevel && (MaxLevel <= 0 || itemLevel <= MaxLevel); }
        }
    }
    public partial class GearEnvelope
    {
        public partial class Affix
        {
            public string Def { get; set; }
            public int Rev { get; set; }
            public PassiveTree.Loot.LootCatalog.Target Target { get; set; }
            public PassiveTree.Loot.LootCatalog.Place Place { get; set; }
            public string Tier { get; set; }
            public List<PassiveTree.Loot.GearEnvelope.RawMod> Mods { get; set; } = new List<PassiveTree.Loot.GearEnvelope.RawMod>();
            [Newtonsoft.Json.JsonIgnore] public PassiveTree.Loot.LootCatalog.AffixDef Definition { get { return PassiveTree.Loot.LootCatalog.Find(Def); } set { Def = value == null ? null : value.Id; } }
        }
    }
    public partial class GearEnvelope
    {
        public partial class RawMod
        {
            public float Rolled { get; set; }
            public bool Known { get; set; }
            public int Stat { get; set; }
            public int Form { get; set; }
            public int[] Overs { get; set; }
            public float Value { get; set; }
        }
    }
    public partial class RuneActions
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public static bool CanTarget(string rune, ItemDrop.ItemData it) { return default; }
        [MethodImpl(MethodImplOptions.NoInlining)] public static bool Apply(string rune, ItemDrop.ItemData it, ref string why, ref string done, Inventory holder) { return default; }
        public static bool SelfUse(string id) { return default; }
        [MethodImpl(MethodImplOptions.NoInlining)] private static bool Raise(ItemDrop.ItemData it, PassiveTree.ItemRarity from, PassiveTree.ItemRarity to, System.Random rng, float rarity, string name, ref string why, ref string done) { return default; }
        [MethodImpl(MethodImplOptions.NoInlining)] public static bool UseSelf(string id, Player player, ref string id2) { return false; }
        public static Dictionary<string, string> Essences { get; set; } = new Dictionary<string, string>();
        public static ItemDrop.ItemData LastResult { get; set; }
    }
    public partial class LootRoller
    {
        // One affix of that definition at that tier: each of its mods rolls a value on the tier's steps from Min to Max, scaled by the mod.
        [MethodImpl(MethodImplOptions.NoInlining)] public static PassiveTree.Loot.GearEnvelope.Affix Rematerialize(PassiveTree.Loot.LootCatalog.AffixDef definition, PassiveTree.Loot.LootCatalog.TierDef tier, PassiveTree.Loot.ItemTags tags, System.Random rng)
        {
            if (definition == null || tier == null || rng == null || !definition.Tiers.Contains(tier)) return null;
            var affix = new PassiveTree.Loot.GearEnvelope.Affix { Def = definition.Id, Rev = definition.Rev, Target = definition.Target, Place = definition.Place, Tier = tier.Id };
            int steps = tier.Step > 0f && tier.Max > tier.Min ? (int)Math.Floor((tier.Max - tier.Min) / tier.Step + 1e-4) : 0;
            foreach (PassiveTree.Loot.LootCatalog.ModTemplate template in definition.Mods)
            {
                float rolled = tier.Min + tier.Step * rng.Next(steps + 1);
                affix.Mods.Add(new PassiveTree.Loot.GearEnvelope.RawMod
                {
                    Rolled = rolled, Value = rolled * template.Scale, Known = true, Stat = template.Stat, Form = template.Form,
                    Overs = template.Overs == null ? new int[0] : Array.ConvertAll(template.Overs, subject => (int)subject),
                });
            }
            return affix;
        }
        public static float Curve(float rarity) { return default; }
        public static float BestTierMult { get; set; }
        public static float RareBias { get; set; }
        public static float MaxRoll { get; set; }
        public static bool Lucky { get; set; }
        public static bool Stale(PassiveTree.Loot.GearEnvelope.Affix affix) { return default; }
        [MethodImpl(MethodImplOptions.NoInlining)] public static bool ReforgeMagic(ItemDrop.ItemData item, float rarityBonus, System.Random rng, ref string why) { return default; }
        [MethodImpl(MethodImplOptions.NoInlining)] public static float WeightOf(PassiveTree.Loot.LootCatalog.AffixDef affixDef) { return default; }
        [MethodImpl(MethodImplOptions.NoInlining)] public static PassiveTree.Loot.LootCatalog.TierDef PickTier(PassiveTree.Loot.LootCatalog.AffixDef affixDef, int count, float amount, System.Random random) { return default; }
        public static PassiveTree.ItemRarity RollRarity(System.Random rng, int a1, int a2, int a3) { return PassiveTree.ItemRarity.Common; }
        public static Dictionary<string, float> WeightMult { get; set; }
        public static float MagicPlusBoost(int level, float rarity) { return 1f; }
        [MethodImpl(MethodImplOptions.NoInlining)] public static int Capacity(PassiveTree.ItemRarity r, PassiveTree.Loot.LootCatalog.Place place) { return r == PassiveTree.ItemRarity.Magic ? 1 : r == PassiveTree.ItemRarity.Rare ? 3 : 0; }
        [MethodImpl(MethodImplOptions.NoInlining)] public static bool Generate(ItemDrop.ItemData item, int itemLevel, PassiveTree.ItemRarity rarity, float rarityBonus, System.Random rng, string origin, out string rollReason) { rollReason = null; return false; }
        [MethodImpl(MethodImplOptions.NoInlining)] private static int RollCount(System.Random rng, List<PassiveTree.Loot.LootCatalog.CountWeight> table) { return table == null || table.Count == 0 ? 0 : 1; }
        [MethodImpl(MethodImplOptions.NoInlining)] public static bool AddAffix(ItemDrop.ItemData candidate, string id, PassiveTree.Loot.LootCatalog.Place? place, float rarity, System.Random rng, ref string rollDetail) { return false; }
    }
    public partial class ItemTags
    {
        public bool Has(string tag) { return tag != null && set.Contains(tag); }
        // An item's tags: weapon, shield or armour, one_handed or two_handed for weapons, and the damage types it deals.
        [MethodImpl(MethodImplOptions.NoInlining)] public static PassiveTree.Loot.ItemTags Of(ItemDrop.ItemData item)
        {
            var tags = new PassiveTree.Loot.ItemTags();
            if (item == null || item.m_shared == null) return tags;
            if (item.IsWeapon()) { tags.Add("weapon"); tags.Add(item.IsTwoHanded() ? "two_handed" : "one_handed"); }
            else if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield) tags.Add("shield");
            else if (Rarity.CanHave(item)) tags.Add("armour");
            HitData.DamageTypes damage = item.m_shared.m_damages;
            if (damage.m_slash > 0f || damage.m_pierce > 0f || damage.m_blunt > 0f) tags.Add("physical");
            if (damage.m_fire > 0f) tags.Add("fire");
            if (damage.m_frost > 0f) tags.Add("frost");
            if (damage.m_lightning > 0f) tags.Add("lightning");
            if (damage.m_poison > 0f) tags.Add("poison");
            return tags;
        }
        private void Add(string tag) { if (set.Add(tag)) All.Add(tag); }
        public System.Collections.Generic.List<string> All { get; set; } = new System.Collections.Generic.List<string>();
        private HashSet<string> set = new HashSet<string>(StringComparer.Ordinal);
    }
    public partial class ItemSeal
    {
        public static bool Is(ItemDrop.ItemData item, object sealedAffix) { return default; }
        public static float Since(ItemDrop.ItemData item) { return default; }
        public static string Of(ItemDrop.ItemData it) { return null; }
    }
    public partial class LootCatalog
    {
        public partial class EntryDef
        {
            public string Id { get; set; }
            public float Weight { get; set; }
            public bool From(object biome, object creature, bool a2, bool a3) { return default; }
            public int StackMin { get; set; }
            public int StackMax { get; set; }
            public int MinLevel { get; set; }
            public int MaxLevel { get; set; }
        }
    }
    public partial class LootCatalog
    {
        public partial class TableDef
        {
            public float Chance { get; set; }
            public float Attempts { get; set; }
            public System.Collections.Generic.List<PassiveTree.Loot.LootCatalog.EntryDef> Entries { get; set; } = new System.Collections.Generic.List<PassiveTree.Loot.LootCatalog.EntryDef>();
            public float Lambda { get; set; }
            public float Gear { get; set; }
            public float Currency { get; set; }
            public float Jewel { get; set; }
            public List<string> Creatures { get; set; } = new List<string>();
        }
    }
    public partial class ItemSockets
    {
        public static PassiveTree.Loot.ItemSockets.Sigil SigilOf(string id) { return default; }
        [MethodImpl(MethodImplOptions.NoInlining)] public static bool CanHave(ItemDrop.ItemData it) { return default; }
        [MethodImpl(MethodImplOptions.NoInlining)] public static int SocketUnderMouse(InventoryElement inventoryElement) { return default; }
        public static bool IsBoss(string id) { return false; }
    }
    public partial class ItemSockets
    {
        public partial class Sigil
        {
            public string Id { get; set; }
            public string[] Tags { get; set; }
            public Newtonsoft.Json.Linq.JToken Blight { get; set; }
        }
    }
    public partial class UniqueGear
    {
        public static bool Is(ItemDrop.ItemData item) { return default; }
        public static PassiveTree.Loot.UniqueGear.Def Find(string id) { return null; }
        public static PassiveTree.Loot.UniqueGear.Def Of(ItemDrop.ItemData item) { return null; }
    }
    public partial class LootCatalog
    {
        public partial class BaseRollDef
        {
            public float Damage { get; set; }
            public float DamagePerLevel { get; set; }
            public float AscensionDamage { get; set; }
            public bool OneHandedAscension { get; set; }
            public float CritChance { get; set; }
            public float BreakCoefficient { get; set; }
            public float BleedSeconds { get; set; }
        }
    }
    public partial class TierNames
    {
        public static bool Reserved(string id) { return false; }
        public static int Number(string id) { int n; return id != null && id.StartsWith("t") && int.TryParse(id.Substring(1), out n) ? n : 0; }
    }
    public partial class LootCatalog
    {
        public partial class ModTemplate
        {
            public bool HasShape { get; set; }
            public int Stat { get; set; }
            public int Form { get; set; }
            public PassiveTree.Subject[] Overs { get; set; }
            public float Scale { get; set; }
            public PassiveTree.Mod Shape { get; set; }
        }
    }
    public partial class UniqueItems
    {
        public partial class Line
        {
            public string Affix { get; set; }
            public System.Collections.Generic.List<PassiveTree.Loot.UniqueItems.PoolEntry> Pool { get; set; } = new System.Collections.Generic.List<PassiveTree.Loot.UniqueItems.PoolEntry>();
            public int Count { get; set; }
            public bool HasRange { get; set; }
            public float Min { get; set; }
            public float Max { get; set; }
            public float Weight { get; set; }
            public string Ref { get; set; }
            public bool Distinct { get; set; }
            public List<PassiveTree.Loot.UniqueItems.Line> OneOf { get; set; } = new List<PassiveTree.Loot.UniqueItems.Line>();
        }
    }
    public partial class UniqueItems
    {
        public partial class PoolEntry
        {
            public float Min { get; set; }
            public float Max { get; set; }
            public string Ref { get; set; }
            public float Weight { get; set; }
        }
    }
    public partial class BossSigils
    {
        public static PassiveTree.Loot.BossSigils.Slot SlotOf(ItemDrop.ItemData source) { return default; }
        public static bool Known(string sigil) => PassiveTree.Runes.All.Exists(kind => kind.Id == sigil && kind.Cat == PassiveTree.Runes.RuneCat.Primal);
        public static List<PassiveTree.Loot.BossSigils.Line> Lines { get; set; } = new List<PassiveTree.Loot.BossSigils.Line>();
    }
    public partial class BossSigils
    {
        public partial class Slot
        {
            public int Value { get; set; }
        }
    }
    public partial class BossSigils
    {
        public partial class Line
        {
            public bool Local { get; set; }
            public string Id { get; set; }
            public string Sigil { get; set; }
            public int[] Slots { get; set; } = new int[0];
            public string[] NodeNames { get; set; }
            public float[] Power { get; set; } = new float[0];
            public float[] Fixed { get; set; } = new float[0];
            public float[] Steady { get; set; } = new float[0];
            public string Node { get; set; }
            public Delegate LocalBuild { get; set; }
            public Delegate Build { get; set; }
        }
    }
    public partial class UniqueGear
    {
        public partial class Def
        {
            public string Id { get; set; }
            public string Defence { get; set; }
            public Newtonsoft.Json.Linq.JToken Kind { get; set; }
            public Newtonsoft.Json.Linq.JToken Donor { get; set; }
            public bool Loot { get; set; }
            public string Pending { get; set; }
            public List<PassiveTree.LootAffixes.Rolled> Rows { get; set; } = new List<PassiveTree.LootAffixes.Rolled>();
            public string Base { get; set; }
            public string TierId { get; set; }
            public int Rev { get; set; }
            public int Level { get; set; }
            public string Key { get; set; }
        }
    }
    public partial class UniqueItems
    {
        public static PassiveTree.Loot.UniqueItems.Def Find(string id) { return default; }
        public static bool OldRevision(ItemDrop.ItemData item) { return default; }
        [MethodImpl(MethodImplOptions.NoInlining)] public static float Round(float amount, float amount2) { return default; }
        public static PassiveTree.Loot.UniqueItems.Def FindFor(ItemDrop.ItemData item) { return null; }
        [MethodImpl(MethodImplOptions.NoInlining)] public static bool TryRange(PassiveTree.Loot.UniqueItems.Def definition, PassiveTree.LootAffixes.Rolled row, out float low, out float high) { low = 0f; high = 0f; return false; }
        private static Dictionary<string, PassiveTree.Loot.UniqueItems.Def> history = new Dictionary<string, PassiveTree.Loot.UniqueItems.Def>();
        [MethodImpl(MethodImplOptions.NoInlining)] private static List<PassiveTree.Loot.UniqueItems.PoolEntry> RefPool(string reference) { return new List<PassiveTree.Loot.UniqueItems.PoolEntry>(); }
        [MethodImpl(MethodImplOptions.NoInlining)] public static bool Stale(PassiveTree.Loot.UniqueItems.Def named, List<PassiveTree.LootAffixes.Rolled> rolled) { return false; }
    }
    public partial class UniqueItems
    {
        public partial class Def
        {
            public System.Collections.Generic.List<PassiveTree.Loot.UniqueItems.Line> Lines { get; set; } = new System.Collections.Generic.List<PassiveTree.Loot.UniqueItems.Line>();
            public string Id { get; set; }
            public int Revision { get; set; }
            public int Rev { get; set; }
            public int Level { get; set; }
            public string Key { get; set; }
        }
    }
    public partial class CraftLevel
    {
        public static int OfPrefab(string name) { return 1; }
        private static Dictionary<string, int> cache = new Dictionary<string, int>();
        private static Dictionary<string, Heightmap.Biome> materials = new Dictionary<string, Heightmap.Biome>();
        private static Dictionary<string, Heightmap.Biome> stations = new Dictionary<string, Heightmap.Biome>();
    }
    public partial class RingRecipes
    {
        public static bool Craftable(string name) { return default; }
    }
    public partial class WeaponProfile
    {
        public PassiveTree.Loot.WeaponKind Kind { get; set; }
        public PassiveTree.Loot.WeaponGroup Groups { get; set; }
    }
    public partial class WeaponAffixes
    {
        public static PassiveTree.Loot.WeaponProfile For(ItemDrop.ItemData clone) { return default; }
    }
    public partial class ItemAscension
    {
        public partial class Data
        {
            public HitData.DamageTypes D;
            public HitData.DamageTypes DL;
            public bool LevelOnly;
            public string Essence;
            public string Ref;
            public Heightmap.Biome Biome;
        }
    }
}
