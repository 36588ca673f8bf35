using System;

namespace Beyond.Core
{
    /// <summary>Deterministic minimum item-level contract for native Rift loot selection.</summary>
    public static class RiftItemLevelRules
    {
        public const int Revision = 2;

        /// <summary>
        /// Rules 0 through the current revision stay accepted so stored requests keep their
        /// behaviour.
        /// </summary>
        public static bool ValidRevision(int rule) => rule is >= 0 and <= Revision;

        public static int Floor(int tier)
        {
            if (!RiftTierProfile.IsSupportedTier(tier)) throw new ArgumentOutOfRangeException(nameof(tier));
            // Tier 1 floors at 246 and each tier adds 10, so tier 10 floors at 336; tier 0 has no
            // floor.
            return tier == 0 ? 0 : 246 + (tier - 1) * 10;
        }

        /// <param name="rule">0 preserves native item levels; 1 raises lower rolls to the tier floor.</param>
        public static int Apply(int tier, int nativeItemLevel, int rule = Revision)
        {
            if (!ValidRevision(rule)) throw new ArgumentOutOfRangeException(nameof(rule));
            if (nativeItemLevel < 0) throw new ArgumentOutOfRangeException(nameof(nativeItemLevel));
            // The floor is computed even under rule 0, so an unsupported tier always throws.
            int floor = Floor(tier);
            return rule == 0 ? nativeItemLevel : Math.Max(nativeItemLevel, floor);
        }

        /// <summary>
        /// Beyond sources below the Rift tiers (floors, trials and their bosses) raise lower rolls
        /// to the tier 1 floor, the lowest Rift floor.
        /// </summary>
        public static int LowerSource(int nativeItemLevel)
        {
            if (nativeItemLevel < 0) throw new ArgumentOutOfRangeException(nameof(nativeItemLevel));
            return Math.Max(nativeItemLevel, Floor(1));
        }

        public static int Apply(RiftRequest request, int nativeItemLevel)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            return Apply(request.Rank, nativeItemLevel, request.ItemLevelRule);
        }
    }
}
