/*
 * Builds a fixed, read-only catalogue of shop supplies once, when the class is first used, and
 * exposes it through All. Each Supply records a prefab id, display name, minimum floor, count,
 * price and category. Ore and alloy entries are paired by index with
 * Pov6SupplyDefinitions.AlloyIds. Glyph entries take their tier and price by index from parallel
 * arrays, and uncut gems come from the definitions' gem list. Retired and MaximumSets answer
 * per-prefab questions on their own and do not read the catalogue.
 */
using System.Collections.Generic;
using Beyond.Core;

namespace Beyond.Plugin.Integration
{
    /// <summary>Native delivery metadata.</summary>
    internal static class Pov6ShopSupplies
    {
        /// <summary>
        /// Immutable catalogue entry; every field is set once in the constructor, and AlsoOnFloor
        /// defaults to false.
        /// </summary>
        internal sealed class Supply
        {
            internal readonly string Prefab;
            internal readonly string Name;
            internal readonly int Floor;
            internal readonly int Count;
            internal readonly int Price;
            internal readonly ShopCategory Category;
            internal readonly bool AlsoOnFloor;

            internal Supply(string prefab, string name, int floor, int count, int price,
                ShopCategory category, bool alsoOnFloor = false)
            {
                Prefab = prefab; Name = name; Floor = floor;
                Count = count; Price = price; Category = category;
                AlsoOnFloor = alsoOnFloor;
            }
        }

        internal static bool Retired(string prefab)
        {
            // True only for the chisel prefab; any other string, including null, gives false.
            return prefab == "PT_GemPatternChisel";
        }

        internal static int MaximumSets(string prefab)
        {
            // Gives 10 for the enchantment scroll and 20 for every other prefab, including unknown
            // ones.
            return prefab == "PT_EnchantScroll" ? 10 : 20;
        }

        private static IReadOnlyList<Supply> Build()
        {
            var items = new List<Supply>();
            // ores, oreNames and alloyNames are parallel: index i in each must describe the alloy
            // at AlloyIds[i]. The loop runs over ores.Length, so AlloyIds needs at least 11
            // entries or the indexer throws.
            string[] ores =
            {
                "HotIron", "FrostIron", "ThunderCopper", "BogScrap", "BarrowSilver", "ScarletTin",
                "ArrowCopper", "WhisperSilver", "HeavyTin", "RunebearingCopper", "WindTin"
            };
            string[] oreNames =
            {
                "Hot Iron Ore", "Frost Iron Ore", "Thunder Copper Ore", "Bog Scrap", "Barrow Silver Ore",
                "Scarlet Tin Ore", "Arrow Copper Ore", "Whisper Silver Ore", "Heavy Tin Ore",
                "Runebearing Copper Ore", "Wind Tin Ore"
            };
            string[] alloyNames =
            {
                "Ember Steel", "Rime Steel", "Thunder Copper", "Bog Bronze", "Barrow Silver",
                "War Steel", "Flying Rune Alloy", "Whisper Silver", "Bastion Alloy",
                "Ancestral Alloy", "Wayfarer Alloy"
            };
            for (int i = 0; i < ores.Length; i++)
            {
                string alloy = Pov6SupplyDefinitions.AlloyIds[i];
                int floor = Pov6SupplyDefinitions.AlloyMinimumFloor(alloy);
                // Worked numbers: floor 4 gives an ore price of 150 + 4 * 25 = 250, and the alloy
                // at index 0 then costs 250 * 3 + 250 = 1000. At index 6 or 7 the multiplier is 5,
                // so the same floor gives 1500.
                int orePrice = 150 + floor * 25;
                items.Add(new Supply("PT_Ore" + ores[i], oreNames[i], floor, 5, orePrice, ShopCategory.Ores));
                items.Add(new Supply(alloy, alloyNames[i], floor, 5,
                    orePrice * (i >= 6 && i <= 7 ? 5 : 3) + 250, ShopCategory.Alloys));
            }

            // tiers and glyphPrices are parallel to GlyphIds by index, 16 entries each. The tier
            // is stored as the entry's Floor.
            int[] tiers = { 11, 0, 1, 3, 5, 13, 7, 3, 3, 1, 7, 9, 9, 5, 3, 1 };
            int[] glyphPrices =
            {
                5000, 500, 500, 750, 1000, 5000, 1500, 750, 750, 500, 1500, 2000, 2000, 1000, 1000, 750
            };
            for (int i = 0; i < tiers.Length; i++)
            {
                string glyph = Pov6SupplyDefinitions.GlyphIds[i];
                // The display name drops the first "PT_Glyph".Length characters without checking
                // that they match, so PT_GlyphFoo becomes "Glyph of Foo". An id shorter than the
                // prefix makes Substring throw.
                items.Add(new Supply(glyph, "Glyph of " + glyph.Substring("PT_Glyph".Length),
                    tiers[i], 1, glyphPrices[i], ShopCategory.Glyphs));
            }
            foreach (string gem in Pov6SupplyDefinitions.UncutGemIds)
            {
                // Same prefix stripping: PT_GemUncutFoo becomes "Uncut Foo Gem". Every gem has
                // floor 0, count 1 and price 500.
                items.Add(new Supply(gem, "Uncut " + gem.Substring("PT_GemUncut".Length) + " Gem",
                    0, 1, 500, ShopCategory.Gems));
            }
            items.Add(new Supply("PT_GemPatternChisel", "Awakening Chisel", 0, 1, 1500, ShopCategory.Tools));
            items.Add(new Supply("PT_EnchantScroll", "Enchantment Scroll", 1, 1, 1000,
                ShopCategory.Scrolls));
            items.Add(new Supply("PT_RuneOfRenewedTrade", "Rune of Renewed Trade", 1, 1, 500, ShopCategory.Tools));
            // This is the only entry built with AlsoOnFloor set.
            items.Add(new Supply("PT_RunicPunch", "Runic Punch", 0, 1, 1000, ShopCategory.Tools, true));
            items.Add(new Supply("PT_CorruptedPunch", "Corrupted Punch", 20, 1, 2500, ShopCategory.Tools));
            items.Add(new Supply("PT_DivinePunch", "Divine Punch", 15, 1, 5000, ShopCategory.Tools));
            return items.AsReadOnly();
        }

        /// <summary>
        /// Initialised during static initialisation, so Build runs once and everyone shares the
        /// same read-only wrapper.
        /// </summary>
        internal static readonly IReadOnlyList<Supply> All = Build();
    }
}
