/*
 * Scales native loot chances by tier: tier 0 leaves them unchanged, and the bonuses grow linearly
 * as Progress rises by 1/9 for each tier above 1.
 */
using System;

namespace Beyond.Core
{
    /// <summary>Relative Rank multipliers over native loot chances.</summary>
    public static class RiftLootProgression
    {
        private static double Progress(int tier)
        {
            if (!RiftTierProfile.IsSupportedTier(tier)) throw new ArgumentOutOfRangeException(nameof(tier));
            return (tier - 1) / 9d;
        }

        public static double UniqueOpportunityMultiplier(int tier) => tier == 0 ? 1 : 1.5 + 1.5 * Progress(tier);
        public static double GemOpportunityMultiplier(int tier) => tier == 0 ? 1 : 1.5 + 1.5 * Progress(tier);
        public static double RareBonusChance(int tier) => tier == 0 ? 0 : Math.Min(1, .25 + .75 * Progress(tier));
        /// <summary>
        /// Tier 5 has progress 4/9 and one candidate; tier 6 has 5/9 and two.
        /// </summary>
        public static int UniqueCandidates(int tier) => Progress(tier) < .5 ? 1 : 2;

        /// <summary>The one unique-equipment roll: strongest native room minimum, plus any bonus sources.</summary>
        public static int CombinedUniqueCandidates(int tier, int atlasMinimum, bool extraAtlasCandidate)
        {
            if (atlasMinimum is < 1 or > 4) throw new ArgumentOutOfRangeException(nameof(atlasMinimum));
            // The result is capped at four. A minimum of 3 at tier 6 with the extra candidate
            // gives 3 + 2 − 1 + 1 = 5, returned as 4.
            return Math.Min(4, atlasMinimum + UniqueCandidates(tier) - 1 + (extraAtlasCandidate ? 1 : 0));
        }
    }
}
