/*
 * Decides whether a won run may start a loot grant and how many items it yields, from one to
 * three.
 */
using System;

namespace Beyond.Core;

/// <summary>One tier-gated loot grant per won run; extra items never roll on losses or repeats.</summary>
public static class RiftClearLootPolicy
{
    public const int MinimumTier = 6;
    public const int MaximumItems = 3;

    public static bool CanBegin(int tier, bool cleared, bool attempted)
    {
        RiftTierProgression.EquivalentFloor(tier);
        return tier >= MinimumTier && cleared && !attempted;
    }

    public static int Count(int tier, int uniqueChance, int curatedUnique,
                            int duplicateChance, double extraRoll, double duplicateRoll)
    {
        RiftTierProgression.EquivalentFloor(tier);
        if (uniqueChance < 0 || curatedUnique < 0 || duplicateChance < 0 ||
            !(extraRoll >= 0 && extraRoll < 1) || !(duplicateRoll >= 0 && duplicateRoll < 1))
            throw new ArgumentOutOfRangeException(nameof(extraRoll));
        // Tiers below 6 yield zero items, but only after the argument checks above have run.
        if (tier < MinimumTier) return 0;
        // Any curated unique adds a flat 25 percent. For example, uniqueChance 5000 with one
        // curated unique gives 0.75, so an extraRoll below 0.75 adds an item.
        double unique = Math.Min(1, uniqueChance / 10000d + Math.Min(1, curatedUnique) * .25);
        double duplicate = Math.Min(1, duplicateChance / 10000d);
        return 1 + (extraRoll < unique ? 1 : 0) + (duplicateRoll < duplicate ? 1 : 0);
    }
}
