/*
 * Holds fixed per-floor data for floors 0–20: names, loot levels, biomes and layout offsets. Every
 * lookup throws ArgumentOutOfRangeException outside that range. Floor 0 uses Meadows and level 1.
 * Higher floors come in pairs sharing a biome and loot level, and floors 15–20 all share the last
 * one. The legacy tables shift each pair one biome ahead: a legacy floor matches the current entry
 * two floors later, until both reach DeepNorth and 246.
 */
using System;

namespace Beyond.Core;

public static class FloorCatalog
{
    public const int HighestImplemented = 20;

    public static string Name(int floor) => floor switch
    {
        0 => "Trial",
        1 => "The Hollow Crown",
        2 => "The Rootbound Hollow",
        3 => "The Drowned Court",
        4 => "The Sunken Vigil",
        5 => "The Shattered Cirque",
        6 => "The Emberfang Sanctum",
        7 => "The Thresher's Run",
        8 => "Crown of Cinders",
        9 => "The Skybreak Crag",
        10 => "The Amber Vault",
        11 => "The Cinder Delta",
        12 => "The Last Ember",
        13 => "The White Maw",
        14 => "The Silent Aurora",
        15 => "The Runebound Conclave",
        16 => "The Shattered Oath",
        17 => "The Blight Orchard",
        18 => "The Crimson Harvest",
        19 => "The Forsaken Procession",
        20 => "The Last Convergence",
        _ => throw new ArgumentOutOfRangeException(nameof(floor)),
    };

    /// <summary>
    /// Pairs step through 1, 19, 43, 77, 97, 130 and 181, then stay at 246.
    /// </summary>
    public static int LootLevel(int floor) => floor switch
    {
        0 => 1,
        >= 1 and <= 2 => 1,
        >= 3 and <= 4 => 19,
        >= 5 and <= 6 => 43,
        >= 7 and <= 8 => 77,
        >= 9 and <= 10 => 97,
        >= 11 and <= 12 => 130,
        >= 13 and <= 14 => 181,
        >= 15 and <= HighestImplemented => 246,
        _ => throw new ArgumentOutOfRangeException(nameof(floor)),
    };

    public static string Biome(int floor) => floor switch
    {
        0 => "Meadows",
        >= 1 and <= 2 => "Meadows",
        >= 3 and <= 4 => "BlackForest",
        >= 5 and <= 6 => "Swamp",
        >= 7 and <= 8 => "Mountain",
        >= 9 and <= 10 => "Plains",
        >= 11 and <= 12 => "Mistlands",
        >= 13 and <= 14 => "AshLands",
        >= 15 and <= HighestImplemented => "DeepNorth",
        _ => throw new ArgumentOutOfRangeException(nameof(floor)),
    };

    public static int LegacyLootLevel(int floor) => floor switch
    {
        0 => 1,
        >= 1 and <= 2 => 19,
        >= 3 and <= 4 => 43,
        >= 5 and <= 6 => 77,
        >= 7 and <= 8 => 97,
        >= 9 and <= 10 => 130,
        >= 11 and <= 12 => 181,
        >= 13 and <= HighestImplemented => 246,
        _ => throw new ArgumentOutOfRangeException(nameof(floor)),
    };

    public static string LegacyBiome(int floor) => floor switch
    {
        0 => "Meadows",
        >= 1 and <= 2 => "BlackForest",
        >= 3 and <= 4 => "Swamp",
        >= 5 and <= 6 => "Mountain",
        >= 7 and <= 8 => "Plains",
        >= 9 and <= 10 => "Mistlands",
        >= 11 and <= 12 => "AshLands",
        >= 13 and <= HighestImplemented => "DeepNorth",
        _ => throw new ArgumentOutOfRangeException(nameof(floor)),
    };

    /// <summary>
    /// Floors 0–6 lie at X 0, 512 apart in Z. Floors 7–13 lie at X −2560 and floors 14–20 at X
    /// 2560, each group starting again at Z 0. For example, floor 16 is branch 9, giving (2560,
    /// 1024), and floor 13 gives (−2560, 3072).
    /// </summary>
    public static (int X, int Z) LayoutOffset(int floor)
    {
        if (floor is < 0 or > HighestImplemented) throw new ArgumentOutOfRangeException(nameof(floor));
        if (floor <= 6) return (0, floor * 512);
        int branchFloor = floor - 7;
        return (branchFloor < 7 ? -2560 : 2560, branchFloor % 7 * 512);
    }
}
