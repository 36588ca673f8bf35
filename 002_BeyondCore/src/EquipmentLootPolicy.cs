/*
 * Allows floors 1–20 only; floors above 14 accept any base biome, lower floors need an exact match
 * with the catalog biome.
 */
using System;

namespace Beyond.Core;

public static class EquipmentLootPolicy
{
    public static bool AllowsBiome(int floor, string baseBiome) =>
        floor >= 1 && floor <= 20 && (floor > 14 || string.Equals(baseBiome, FloorCatalog.Biome(floor), StringComparison.Ordinal));
}
