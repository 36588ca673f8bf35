/*
 * Pairs each boss Brand reward with the biome it must ascend into, and Validate throws on the
 * first Brand whose prefab lacks an ItemDrop or whose ItemAscension target is missing or
 * different.
 */
using System;
using Jotunn.Managers;

namespace Beyond.Plugin.Integration
{
    internal static class NativeBrandRewards
    {
        /// <summary>
        /// The two Brands that Required maps to DeepNorth.
        /// </summary>
        internal static readonly string[] Northern = { "PT_BrandFader", "PT_BrandKall" };
        private static readonly (string Key, Heightmap.Biome Biome)[] Required =
        {
            ("PT_BrandEikthyr", Heightmap.Biome.BlackForest), ("PT_BrandElder", Heightmap.Biome.Swamp),
            ("PT_BrandBonemass", Heightmap.Biome.Mountain), ("PT_BrandModer", Heightmap.Biome.Plains),
            ("PT_BrandYagluth", Heightmap.Biome.Mistlands), ("PT_BrandQueen", Heightmap.Biome.AshLands),
            ("PT_BrandFader", Heightmap.Biome.DeepNorth), ("PT_BrandKall", Heightmap.Biome.DeepNorth)
        };

        /// <summary>
        /// With no ObjectDB instance the null-conditional chain gives null, so the first key
        /// throws.
        /// </summary>
        internal static void Validate()
        {
            foreach ((string key, Heightmap.Biome biome) in Required)
            {
                ItemDrop reward = ObjectDB.instance?.GetItemPrefab(key)?.GetComponent<ItemDrop>();
                if (reward == null || !PassiveTree.Loot.ItemAscension.Targets.TryGetValue(key, out Heightmap.Biome target) || target != biome)
                    throw new InvalidOperationException("Required native ascension Brand is unavailable or targets a different biome: " + key);
            }
        }
    }
}
