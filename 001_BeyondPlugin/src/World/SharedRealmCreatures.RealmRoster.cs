/*
 * Defines eight fixed realm creatures, each built through C with floor 15 and its own loot alias.
 * Is matches a prefab hash against these definitions and otherwise defers to BasinRealmCreatures.
 * Owned accepts a ZDO only if its realm marker equals the current world UID and its prefab passes
 * Is. A basin creature must also carry the matching catalogue marker.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Beyond.Core;

namespace Beyond.Plugin.World
{
    /// <summary>Hand-authored realm roster retained by the later expansion floors.</summary>
    internal static class SharedRealmCreatures
    {
        public static readonly IReadOnlyList<BossCreature> Definitions = Array.AsReadOnly(new BossCreature[]
        {
            C(0, "Fenring", "The Cairn Stalker", 3, 1, 3f, "PT_Rungard"),
            C(1, "Draugr_Elite", "The Bellkeeper", 3, 2, 4f, "PT_Morgrim"),
            C(2, "Abomination", "The Rootbound Hart", 3, 1, 2f, "gd_king"),
            C(3, "Fenring_Cultist", "The Hollow Cantor", 3, 2, 4f, "Dragon"),
            C(4, "StoneGolem", "The Lantern Eater", 3, 1, 2f, "PT_Morgrim"),
            C(5, "Bjorn", "The Glassback", 3, 0, 3f, "FrozenKing_p3"),
            C(6, "GoblinBrute", "The Crownless", 4, 2, 4f, "PT_Rungard"),
            C(7, "Asksvin", "The Ashen Pilgrim", 3, 1, 3f, "Fader")
        });
        /// <summary>
        /// The slot number becomes part of the creature id, so distinct slots yield distinct ids.
        /// </summary>
        private static BossCreature C(int slot, string source, string name, int level,
            int mods, float hp, string alias)
        {
            return new BossCreature(
                "mellarel.beyond.realm_" + slot.ToString(),
                source, level, mods, name, hp, 1f) { Floor = 15, LootAlias = alias };
        }

        /// <summary>
        /// Checks the eight definitions linearly before falling back to the basin roster.
        /// </summary>
        public static bool Is(int hash)
        {
            foreach (BossCreature creature in Definitions)
                if (creature.Hash == hash) return true;
            return BasinRealmCreatures.Is(hash);
        }

        public static bool Owned(ZDO z)
        {
            // The world UID is formatted with the invariant culture so the comparison does not
            // depend on locale. A ZDO marked by another world fails here.
            if (z.GetString("mellarel.beyond.realm", "") != ZNet.instance.GetWorldUID().ToString(CultureInfo.InvariantCulture))
                return false;
            return Is(z.GetPrefab()) &&
                (!BasinRealmCreatures.Is(z.GetPrefab()) ||
                z.GetString("mellarel.beyond.realmCatalogue", "") == "basin6");
        }
    }
}
