using System;

namespace Beyond.Core;

/// <summary>Pure Tablet-drop rule. The server owns randomness and saved state.</summary>
public static class EmpoweredTabletDropRules
{
    public const int Revision = 2;
    public const int MinimumTier = 1;
    public const int OrdinaryChanceBasisPoints = 200;
    public const int EmpoweredChanceBasisPoints = 400;
    public const int BloodmistChanceBasisPoints = 200;

    /// <summary>
    /// The uint cast makes negative rule numbers fail, so only 0 up to Revision pass.
    /// </summary>
    public static bool ValidRevision(int rule) => (uint)rule <= Revision;
    public static bool EligibleTier(int tier) =>
        tier >= MinimumTier && RiftTierProfile.IsSupportedTier(tier);

    /// <summary>
    /// Minimum R, maximum R+2, capped at Tier 10, as an inclusive range.
    /// </summary>
    public static int RollBaseTier(int riftTier, Random rng)
    {
        if (!EligibleTier(riftTier)) throw new ArgumentOutOfRangeException(nameof(riftTier));
        if (rng is null) throw new ArgumentNullException(nameof(rng));
        int minimum = Math.Min(10, riftTier);
        int maximum = Math.Min(10, riftTier + 2);
        // Random.Next has an exclusive upper bound, so 1 is added; tier 9 rolls 9 or 10, tier 10
        // always rolls 10.
        return rng.Next(minimum, maximum + 1);
    }

    /// <summary>
    /// An eligible native Corrupted Rare lane without cheating yields a
    /// Bloodmist opportunity when the roll (0-9999) is below the chance.
    /// </summary>
    public static bool BloodmistOpportunity(
        int riftTier, bool nativeCorruptedRareLane, bool cheated, int roll)
    {
        if (roll is < 0 or >= 10000) throw new ArgumentOutOfRangeException(nameof(roll));
        // 200 basis points over the 0 to 9999 roll gives a 2% chance.
        return EligibleTier(riftTier) && nativeCorruptedRareLane && !cheated &&
            roll < BloodmistChanceBasisPoints;
    }

    /// <summary>Named Rift kills preserve the fixed 2% / 4% curve.</summary>
    public static int ChanceBasisPoints(RiftRequest request, bool named, bool cheated)
    {
        if (request is null) throw new ArgumentNullException(nameof(request));
        if (!EligibleTier(request.Rank) || !named || cheated) return 0;
        // Under rule 1 (and rule 2, which has no branch of its own) a Tablet without affixes or
        // corruption drops at the ordinary chance.
        if (request.TabletDropRule >= 1 && request.Empowered is not null)
        {
            if (!EmpoweredTabletRules.TryDecode(
                    request.Empowered, out var values, out string tabletError))
                throw new ArgumentException(tabletError, nameof(request));
            if (values.AffixCount != 0 || values.IsCorrupted)
                return Math.Min(10000, EmpoweredChanceBasisPoints +
                    values[EmpoweredTabletStat.TabletDropChance]);
            return OrdinaryChanceBasisPoints;
        }
        // Older rules read the drop-chance bonus from the stored modifiers directly, with no
        // fallback for a plain Tablet.
        if (request.Empowered is not null)
            return Math.Min(10000, EmpoweredChanceBasisPoints +
                EmpoweredTabletRules.Aggregate(
                    request.Empowered, EmpoweredTabletStat.TabletDropChance));
        return OrdinaryChanceBasisPoints;
    }
}
