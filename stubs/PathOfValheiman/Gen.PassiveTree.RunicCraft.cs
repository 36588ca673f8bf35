// Plain stand-in for the mod "Path of Valheiman" (treextr.pathofvalheiman 6.0.16), written from this project's calls.
// Members as the project calls them; values set are the values read back.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
namespace PassiveTree.RunicCraft
{
    public partial class Defs
    {
        public static bool Stockable(string item) { return Array.IndexOf(PassiveTree.ModContent.Stocked, item) >= 0; }
        public static PassiveTree.RunicCraft.AlloyDef Alloy(string id) { return Alloys.Find(def => def.Id == id); }
        public static PassiveTree.RunicCraft.GlyphDef Glyph(string id) { return Glyphs.Find(def => def.Id == id); }
        public static bool IsModifier(string @value) { return default; }
        public static List<PassiveTree.RunicCraft.GlyphDef> Glyphs { get; set; } = new List<PassiveTree.RunicCraft.GlyphDef>();
        public static List<PassiveTree.RunicCraft.AlloyDef> Alloys { get; set; } = new List<PassiveTree.RunicCraft.AlloyDef>();
    }
    public partial class EnchantLoot
    {
        public static bool IsScroll(string id) { return id == "PT_EnchantScroll"; }
        // A themed scroll "theme:<theme>:<level>" is learned once the character's level of that theme reaches the scroll's.
        public static bool Known(object gate, string scroll) { string[] v = scroll != null ? scroll.Split(':') : new string[0]; int level; return v.Length == 3 && v[0] == "theme" && int.TryParse(v[2], out level) && Enchants.Level(gate, new Enchants.Theme { Id = v[1] }) >= level; }
        // Every two glyph stages raise the scroll level by one, from 1.
        public static int LevelOf(int stage) { return Math.Max(1, (stage + 1) / 2); }
        // One drop in twenty carries a scroll, scaled by the currency multiplier.
        [MethodImpl(MethodImplOptions.NoInlining)] public static float Chance(PassiveTree.Loot.LootDrops.Context context) { return context == null || PassiveTree.Loot.LootSystem.Disabled ? 0f : 0.05f * PassiveTree.Loot.LootSystem.CurrencyMultiplier; }
    }
    public partial class Anvil
    {
        public static bool IsCache(Container c) { return default; }
        [MethodImpl(MethodImplOptions.NoInlining)] public static bool Waiting(Container c) { return default; }
        public static void Strike(Container c, int a1) {  }
        [MethodImpl(MethodImplOptions.NoInlining)] public static void Do(Container c, System.Action act) { if (c != null) act?.Invoke(); }
        [MethodImpl(MethodImplOptions.NoInlining)] public static bool Upgrade(Container c, ref string why)
        {
            // One stage up, kept on the anvil's network object, until the last stage.
            ZNetView view = c != null ? c.GetComponent<ZNetView>() : null;
            if (view == null || !view.IsValid()) { why = "No anvil."; return false; }
            int stage = StageOf(c);
            if (stage >= Stages.Length - 1) { why = "The anvil is at its highest stage."; return false; }
            view.GetZDO().Set("pt.anvil.stage", stage + 1);
            why = null;
            return true;
        }
        [MethodImpl(MethodImplOptions.NoInlining)] public static int Spill(Container c, int count) { return default; }
        [MethodImpl(MethodImplOptions.NoInlining)] public static bool Recover(Container c) { return default; }
        [MethodImpl(MethodImplOptions.NoInlining)] public static bool CanWriteChest(Container c, Player player) { return default; }
        public static ItemDrop.ItemData Sample(string key) { return null; }
        public static string[] Stages { get; set; } = { "Base", "Upgraded", "Refined" };
        private static float holdUntil;
        private static class Interact { [MethodImpl(MethodImplOptions.NoInlining)] public static bool Prefix(Container __instance, Humanoid character, bool hold, ref bool __result) { return true; } }
        [MethodImpl(MethodImplOptions.NoInlining)] public static int StageOf(Container c)
        {
            ZNetView view = c != null ? c.GetComponent<ZNetView>() : null;
            return view == null || !view.IsValid() ? 0 : Mathf.Clamp(view.GetZDO().GetInt("pt.anvil.stage", 0), 0, Stages.Length - 1);
        }
    }
    public partial class AnvilLook
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public static void Refresh(Container c) {  }
        [MethodImpl(MethodImplOptions.NoInlining)] public void Update() {  }
    }
    public partial class Craft
    {
        public partial class Outcome
        {
            public string Why { get; set; }
            public bool Done { get; set; }
        }
    }
    public partial class Craft
    {
        public static readonly int TargetKey = "pt.anvil.target".GetStableHashCode();
        [MethodImpl(MethodImplOptions.NoInlining)] public static PassiveTree.RunicCraft.Craft.Outcome Commit(Container c, System.Collections.Generic.IList<string> mods)
        {
            var outcome = new PassiveTree.RunicCraft.Craft.Outcome();
            ZNetView view = c != null ? c.GetComponent<ZNetView>() : null;
            ZDO zdo = view != null ? view.GetZDO() : null;
            if (zdo == null || mods == null || mods.Count == 0) { outcome.Why = "Nothing to forge."; return outcome; }
            // The forged mods are written to the anvil's target.
            zdo.Set(TargetKey, System.Text.Encoding.UTF8.GetBytes(string.Join("\n", mods)));
            outcome.Done = true;
            return outcome;
        }
    }
    public partial class AlloyDef
    {
        public float Weight { get; set; }
        public string Id { get; set; }
        public string Ore { get; set; }
    }
    public partial class GlyphLoot
    {
        // One drop in ten carries a glyph, scaled by the currency multiplier.
        public static float Chance(PassiveTree.Loot.LootDrops.Context context) { return context == null || PassiveTree.Loot.LootSystem.Disabled ? 0f : 0.1f * PassiveTree.Loot.LootSystem.CurrencyMultiplier; }
        // The stage is the place of the level's biome in the game's progression (1 for Meadows).
        public static int Stage(PassiveTree.Loot.LootDrops.Context context) { return context == null ? 0 : PassiveTree.BiomeLevels.Of(PassiveTree.BiomeLevels.BiomeAt(context.Level)); }
        // Every glyph is open from the first stage on, at its weight.
        [MethodImpl(MethodImplOptions.NoInlining)] private static bool Open(PassiveTree.RunicCraft.GlyphDef glyphDef, int count, ref float amount) { amount = glyphDef != null && count > 0 ? glyphDef.Weight : 0f; return amount > 0f; }
    }
    public partial class Enchants
    {
        public static System.Collections.Generic.List<PassiveTree.RunicCraft.Enchants.Theme> Themes { get; set; } = new System.Collections.Generic.List<PassiveTree.RunicCraft.Enchants.Theme>();
        // The character's learned level of a theme is kept in its custom data, "pt.enchant.<theme>"; 0 when none.
        public static int Level(object gate, PassiveTree.RunicCraft.Enchants.Theme theme) { Player p = gate as Player; string s; int level; return p != null && theme != null && p.m_customData.TryGetValue("pt.enchant." + theme.Id, out s) && int.TryParse(s, out level) ? level : 0; }
        [MethodImpl(MethodImplOptions.NoInlining)] public static bool HasBossRows(string source) { return default; }
        [MethodImpl(MethodImplOptions.NoInlining)] public static bool Fits(ItemDrop.ItemData it) { return default; }
        public static List<PassiveTree.RunicCraft.Enchants.Row> Rows { get; set; } = new List<PassiveTree.RunicCraft.Enchants.Row>();
        public partial class Row { public PassiveTree.RunicCraft.Enchants.Theme Theme { get; set; } }
    }
    public partial class Enchants
    {
        public partial class Theme
        {
            public string Id { get; set; }
        }
    }
    public partial class Potential
    {
        // A piece that can have a rarity, unless unique, has forging potential.
        [MethodImpl(MethodImplOptions.NoInlining)] public static bool Eligible(ItemDrop.ItemData item) { return PassiveTree.Rarity.CanHave(item) && PassiveTree.Rarity.Of(item) != PassiveTree.ItemRarity.Unique; }
        [MethodImpl(MethodImplOptions.NoInlining)] public static float Bonus(ItemDrop.ItemData item) { return default; }
        // The item's record "schema:value:base maximum": schema 1 keeps the potential left, schema 2 the potential spent.
        [MethodImpl(MethodImplOptions.NoInlining)] public static void Of(ItemDrop.ItemData item, ref int current, ref int maximum)
        {
            string s; string[] v = item != null && item.m_customData != null && item.m_customData.TryGetValue("pt.potential", out s) ? s.Split(':') : new string[0];
            int schema, value, max;
            if (v.Length != 3 || !int.TryParse(v[0], out schema) || !int.TryParse(v[1], out value) || !int.TryParse(v[2], out max)) { current = maximum = 0; return; }
            maximum = max;
            current = Math.Max(0, Math.Min(max, schema == 1 ? value : max - value));
        }
        [MethodImpl(MethodImplOptions.NoInlining)] public static void Set(ItemDrop.ItemData itemData, int count, int count2) {  }
    }
    public partial class GlyphDef
    {
        public string Id { get; set; }
        public float Weight { get; set; }
    }
    public partial class Anvil
    {
        public partial class Store
        {
            [MethodImpl(MethodImplOptions.NoInlining)] public bool Commit(System.Collections.Generic.Dictionary<string, long> next, string expected) { return default; }
        }
    }
    public partial class EnchantLoot
    {
        private partial class Death
        {
            public static readonly List<string> Dropped = new List<string>();
            [MethodImpl(MethodImplOptions.NoInlining)] public static void Postfix(CharacterDrop characterDrop)
            {
                // A kill the mod counts as a real boss drops that boss's personal scroll.
                Character body = characterDrop != null ? characterDrop.GetComponent<Character>() : null;
                if (body == null || !body.IsBoss() || !PassiveTree.CreatureStars.RealBoss(body)) return;
                string source = Utils.GetPrefabName(characterDrop.gameObject);
                if (Enchants.HasBossRows(source)) Dropped.Add(source);
            }
        }
    }
}
