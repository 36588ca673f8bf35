using System;
using System.Collections.Generic;
using System.Globalization;

namespace Beyond.Plugin.Integration;

/// <summary>
/// Minimum listing prices for marketplace equipment, so that valuable items cannot be dumped for
/// a few coins. Affix tiers T1 to T5 are worth 25, 50, 100, 200 and 400 coins; an item's minimum
/// is the sum of its affix values (at least 10 coins), unique gear at least 500 and unique or
/// legendary jewels at least 750, times the stack. Unique items and items with a T4 or T5 affix
/// need Rift 1 to be listed. The Heart of Elder Runes is priced from its rune capacity.
/// </summary>
internal static class MarketplacePriceRules
{
    private static readonly int[] TierValues = { 25, 50, 100, 200, 400 };
    private const int EquipmentFloor = 10, UniqueFloor = 500, UniqueJewelFloor = 750, ElderPerCapacity = 10;
    private const int MaximumMinimum = 100000000;

    /// <summary>"T1" to "T5" give ranks 1 to 5.</summary>
    internal static bool TryTier(string tier, out int rank)
    {
        rank = 0;
        if (tier == null || tier.Length != 2 || tier[0] != 'T' || tier[1] < '1' || tier[1] > '5') return false;
        rank = tier[1] - '0';
        return true;
    }

    /// <summary>A unique origin "unique:key@revision" gives its affix tier "U-key".</summary>
    internal static bool TryUniqueTier(string origin, out string tier)
    {
        tier = "";
        if (origin == null || !origin.StartsWith("unique:", StringComparison.Ordinal)) return false;
        int at = origin.LastIndexOf('@');
        if (at <= "unique:".Length || at == origin.Length - 1
            || !int.TryParse(origin.Substring(at + 1), NumberStyles.None, CultureInfo.InvariantCulture, out _)) return false;
        tier = "U-" + origin.Substring("unique:".Length, at - "unique:".Length);
        return true;
    }

    internal static bool TryElderMinimum(int stack, int capacity, out int minimum)
        => TryTimes(stack, (long)capacity * ElderPerCapacity, out minimum);

    internal static bool TryEquipmentMinimum(int stack, IReadOnlyList<int> ranks, bool isUnique, bool uniqueJewel,
        out int minimum, out int requiredRift)
    {
        minimum = 0; requiredRift = 0;
        if (ranks == null) return false;
        long value = 0;
        bool high = false;
        foreach (int rank in ranks)
        {
            if (rank < 1 || rank > TierValues.Length) return false;
            value += TierValues[rank - 1];
            high |= rank >= 4;
        }
        value = Math.Max(value, uniqueJewel ? UniqueJewelFloor : isUnique ? UniqueFloor : EquipmentFloor);
        if (!TryTimes(stack, value, out minimum)) return false;
        requiredRift = isUnique || uniqueJewel || high ? 1 : 0;
        return true;
    }

    private static bool TryTimes(int stack, long value, out int minimum)
    {
        minimum = 0;
        if (stack < 1 || value < 0) return false;
        long total = value * stack;
        if (total > MaximumMinimum) return false;
        minimum = (int)total;
        return true;
    }
}
