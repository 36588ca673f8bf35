/*
 * Defines eight world-15 creatures built from existing source prefabs, each with a fixed level,
 * modifier count, health factor and loot alias. It also tests whether a prefab hash or ZDO belongs
 * to these creatures or to BasinRealmCreatures.
 */
using System;
using System.Collections.Generic;
using Beyond.Plugin.Config;

namespace Beyond.Plugin.World;

/// <summary>Owns Beyond's dedicated non-boss world-15 content identities.</summary>
internal static class SharedRealmCreatures
{
    public static readonly IReadOnlyList<BossCreature> Definitions = Array.AsReadOnly(new[]
    {
        C(0, "Fenring", "The Cairn Stalker", 3, 1, 3f, "PT_Rungard"),
        C(1, "Draugr_Elite", "The Bellkeeper", 3, 2, 4f, "PT_Morgrim"),
        C(2, "Abomination", "The Rootbound Hart", 3, 1, 2f, "gd_king"),
        C(3, "Fenring_Cultist", "The Hollow Cantor", 3, 2, 4f, "Dragon"),
        C(4, "StoneGolem", "The Lantern Eater", 3, 1, 2f, "PT_Morgrim"),
        C(5, "Bjorn", "The Glassback", 3, 0, 3f, "FrozenKing_p3"),
        C(6, "GoblinBrute", "The Crownless", 4, 2, 4f, "PT_Rungard"),
        C(7, "Asksvin", "The Ashen Pilgrim", 3, 1, 3f, "Fader"),
    });

    /// <summary>
    /// Every definition is placed on floor 15; slot 3 gives the id "mellarel.beyond.realm_3".
    /// </summary>
    private static BossCreature C(int slot, string source, string creature, int level, int mods, float hp, string alias)
        => new("mellarel.beyond.realm_" + slot, source, level, mods, creature, hp, 1f) { Floor = 15, LootAlias = alias };
    public static bool Is(int hash)
    {
        foreach (var creature in Definitions) if (creature.Hash == hash) return true;
        return BasinRealmCreatures.Is(hash);
    }
    /// <summary>
    /// A ZDO must carry the current world UID as an invariant-culture string and a matching hash. A
    /// basin creature also needs the "basin6" catalogue tag.
    /// </summary>
    public static bool Owned(ZDO z) => z.GetString("mellarel.beyond.realm", "") ==
        ZNet.instance.GetWorldUID().ToString(System.Globalization.CultureInfo.InvariantCulture) && Is(z.GetPrefab()) &&
        (!BasinRealmCreatures.Is(z.GetPrefab()) || z.GetString("mellarel.beyond.realmCatalogue", "") == "basin6");
}
