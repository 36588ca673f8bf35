/*
 * Rules for which affix tiers can roll at a given rift rank and how much weight each gets. TopTier
 * maps a rank to the lowest affix tier number allowed, and Allows, SelectionLevel and Weight are
 * all built on it. NumericNoWorse separately checks, stat by stat, that a new list of rolled
 * values is not worse than the old one.
 */
using System;
using System.Collections.Generic;

namespace Beyond.Core
{
    /// <summary>Affix tier gating, selection level and weights by rift rank.</summary>
    public static class RiftAffixTierRules
    {
        /// <summary>
        /// Both lists need 1 to 8 entries, the same length and the same stat order. "CapacityPct"
        /// counts as higher-is-better, and a stat with direction 0 fails. Equal values pass.
        /// </summary>
        public static bool NumericNoWorse(IReadOnlyList<ProphecyLuckyValue>? before, IReadOnlyList<ProphecyLuckyValue>? after)
        {
            if (before is null || after is null || before.Count < 1 || before.Count > 8 || before.Count != after.Count) return false;
            for (int index = 0; index < before.Count; index++)
            {
                ProphecyLuckyValue b = before[index], a = after[index];
                int direction = b.Stat == "CapacityPct" ? 1 : ProphecyLuckyRules.Direction(b.Stat);
                if (direction == 0 || b.Stat != a.Stat || !double.IsFinite(b.Value) || !double.IsFinite(a.Value) ||
                    (direction > 0 ? a.Value < b.Value : a.Value > b.Value)) return false;
            }
            return true;
        }
        public static int TopTier(int riftTier)
        {
            if (!RiftTierProfile.IsSupportedTier(riftTier)) throw new ArgumentOutOfRangeException(nameof(riftTier));
            // Rank 9 and up gives 1, 7–8 gives 2, 4–6 gives 3, and lower ranks give 4.
            return riftTier >= 9 ? 1 : riftTier >= 7 ? 2 : riftTier >= 4 ? 3 : 4;
        }
        public static int SelectionLevel(int rank, int nativeItemLevel)
        {
            int tier = TopTier(rank);
            if (nativeItemLevel < 0) throw new ArgumentOutOfRangeException(nameof(nativeItemLevel));
            // Only at top tier 1 is the level raised, to at least 320. Example: native 300 becomes
            // 320.
            return tier == 1 ? Math.Max(nativeItemLevel, 320) : nativeItemLevel;
        }
        public static bool Allows(int rank, int affixTier, bool special, int minLevel, int maxLevel, int rollLevel)
        {
            // Affix tiers from TopTier through 8 may roll, special affixes never do, and the roll
            // level must fall within the given range.
            return rank >= 1 && RiftTierProfile.IsSupportedTier(rank) && affixTier >= TopTier(rank) && affixTier <= 8 && !special &&
                minLevel >= 0 && maxLevel >= minLevel && rollLevel >= minLevel && rollLevel <= maxLevel;
        }
        public static double Weight(int rank, int affixTier, double nativeWeight, double bestOrdinaryWeight, int atlasBasisPoints, bool topTwo)
        {
            int top = TopTier(rank);
            if (affixTier < 1 || affixTier > 8 || !double.IsFinite(nativeWeight) || nativeWeight < 0 ||
                !double.IsFinite(bestOrdinaryWeight) || bestOrdinaryWeight < 0 || atlasBasisPoints < 0 ||
                atlasBasisPoints > AtlasCatalogue.Cap(AtlasStat.AffixTierWeight))
                throw new ArgumentOutOfRangeException(nameof(nativeWeight));
            // Rank 0, or an affix tier better than the rank allows, gets no weight.
            if (rank == 0 || affixTier < top) return 0;
            // Tiers 1–3 take a share of bestOrdinaryWeight that grows with the rank above its
            // threshold. Rank 10 tier 1 gives 0.35, rank 8 tier 2 about 0.333, and rank 6 tier 3
            // gives 0.5. Tiers 4–8 keep their native weight.
            double weight = affixTier switch
            {
                1 => (0.20 + 0.15 * (rank - 9)) * bestOrdinaryWeight,
                2 => (0.25 + (rank - 7) / 12.0) * bestOrdinaryWeight,
                3 => (0.25 + 0.125 * (rank - 4)) * bestOrdinaryWeight,
                _ => nativeWeight,
            };
            // Basis points to a multiplier: 2500 makes it 1.25.
            if (topTwo) weight *= 1 + atlasBasisPoints / 10000.0;
            return double.IsFinite(weight) ? weight : throw new ArgumentOutOfRangeException(nameof(nativeWeight));
        }
    }
}
