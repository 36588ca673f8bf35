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
        public static bool Stockable(string item) { return default; }
        public static PassiveTree.RunicCraft.AlloyDef Alloy(string id) { return default; }
        public static PassiveTree.RunicCraft.GlyphDef Glyph(string id) { return default; }
        public static bool IsModifier(string @value) { return default; }
        public static List<PassiveTree.RunicCraft.GlyphDef> Glyphs { get; set; } = new List<PassiveTree.RunicCraft.GlyphDef>();
        public static List<PassiveTree.RunicCraft.AlloyDef> Alloys { get; set; } = new List<PassiveTree.RunicCraft.AlloyDef>();
    }
    public partial class EnchantLoot
    {
        public static bool IsScroll(string id) { return default; }
        public static bool Known(object gate, string scroll) { return default; }
        public static int LevelOf(object a0) { return default; }
        [MethodImpl(MethodImplOptions.NoInlining)] public static float Chance(PassiveTree.Loot.LootDrops.Context context) { return default; }
    }
    public partial class Anvil
    {
        public static bool IsCache(Container container) { return default; }
        [MethodImpl(MethodImplOptions.NoInlining)] public static bool Waiting(Container container) { return default; }
        public static void Strike(Container container, int a1) {  }
        [MethodImpl(MethodImplOptions.NoInlining)] public static void Do(Container container, System.Action action) {  }
        [MethodImpl(MethodImplOptions.NoInlining)] public static bool Upgrade(Container container, ref string id) { return default; }
        [MethodImpl(MethodImplOptions.NoInlining)] public static int Spill(Container container, int count) { return default; }
        [MethodImpl(MethodImplOptions.NoInlining)] public static bool Recover(Container container) { return default; }
        [MethodImpl(MethodImplOptions.NoInlining)] public static bool CanWriteChest(Container container, Player player) { return default; }
        public static ItemDrop.ItemData Sample(string key) { return null; }
        public static string[] Stages { get; set; } = new string[0];
        private static float holdUntil;
        private static class Interact { [MethodImpl(MethodImplOptions.NoInlining)] public static bool Prefix(Container __instance, Humanoid character, bool hold, ref bool __result) { return true; } }
        [MethodImpl(MethodImplOptions.NoInlining)] public static int StageOf(Container container) { return 0; }
    }
    public partial class AnvilLook
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public static void Refresh(Container container) {  }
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
        [MethodImpl(MethodImplOptions.NoInlining)] public static PassiveTree.RunicCraft.Craft.Outcome Commit(Container c, System.Collections.Generic.IList<string> mods) { return default; }
    }
    public partial class AlloyDef
    {
        public float Weight { get; set; }
        public string Id { get; set; }
        public string Ore { get; set; }
    }
    public partial class GlyphLoot
    {
        public static float Chance(PassiveTree.Loot.LootDrops.Context context) { return default; }
        public static int Stage(PassiveTree.Loot.LootDrops.Context context) { return default; }
        [MethodImpl(MethodImplOptions.NoInlining)] public static bool Open(PassiveTree.RunicCraft.GlyphDef glyphDef, int count, ref float amount) { return default; }
    }
    public partial class Enchants
    {
        public static System.Collections.Generic.List<PassiveTree.RunicCraft.Enchants.Theme> Themes { get; set; } = new System.Collections.Generic.List<PassiveTree.RunicCraft.Enchants.Theme>();
        public static int Level(object gate, PassiveTree.RunicCraft.Enchants.Theme theme) { return default; }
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
        [MethodImpl(MethodImplOptions.NoInlining)] public static bool Eligible(ItemDrop.ItemData item) { return default; }
        [MethodImpl(MethodImplOptions.NoInlining)] public static float Bonus(ItemDrop.ItemData item) { return default; }
        [MethodImpl(MethodImplOptions.NoInlining)] public static void Of(ItemDrop.ItemData item, ref int current, ref int maximum) {  }
        [MethodImpl(MethodImplOptions.NoInlining)] public static void Set(ItemDrop.ItemData itemData, int count, int count2) {  }
    }
    public partial class GlyphDef
    {
        public string Id { get; set; }
    }
    public partial class Anvil
    {
        public partial class Store
        {
            [MethodImpl(MethodImplOptions.NoInlining)] public bool Commit(System.Collections.Generic.Dictionary<string, long> dictionary, string id) { return default; }
        }
    }
    public partial class EnchantLoot
    {
        public partial class Death
        {
            [MethodImpl(MethodImplOptions.NoInlining)] public static void Postfix(CharacterDrop characterDrop) {  }
        }
    }
}
