/*
 * Scales native experience by a health difficulty ratio, a pack multiplier and an optional
 * Bloodmist factor. It returns false rather than give a non-positive, non-finite or
 * float-overflowing result.
 */
using System;

namespace Beyond.Core
{
    /// <summary>Finite Valheim experience scaling with Rift's fixed Bloodmist adjustment.</summary>
    public static class RiftXpScaling
    {
        public const float BloodmistMore = 1.5f;
        public const float ExtraHealthWeight = 0.2f;

        /// <summary>
        /// On failure result keeps nativeXp. Balance rule 0 scales linearly with the health ratio;
        /// rule 1 counts only 20% of the ratio's excess over 1 and never goes below 1. Example:
        /// health 3 over floor 1.5 is 2, so rule 0 gives 2 and rule 1 gives 1.2. Under rule 1, 10
        /// XP with Bloodmist becomes 18.
        /// </summary>
        public static bool TryScale(float nativeXp, float healthDifficulty, float floor15Difficulty,
            bool bloodmist, out float result, int balanceRule = 0,
            float packMultiplier = 1f)
        {
            result = nativeXp;
            if (!PositiveFinite(nativeXp) || !PositiveFinite(healthDifficulty) ||
                !PositiveFinite(floor15Difficulty) || !PositiveFinite(packMultiplier)) return false;
            if (balanceRule < 0 || balanceRule > 1) return false;
            double health = (double)healthDifficulty / floor15Difficulty;
            double healthFactor = balanceRule == 1
                ? 1d + ExtraHealthWeight * Math.Max(0d, health - 1d)
                : health;
            double scaled = nativeXp * packMultiplier * healthFactor *
                (bloodmist ? BloodmistMore : 1f);
            if (scaled > float.MaxValue) return false;
            float value = (float)scaled;
            if (!PositiveFinite(value)) return false;
            result = value;
            return true;
        }

        /// <summary>
        /// Unlike TryScale, this accepts zero XP, divides the health ratio by neutralHpRatio,
        /// always uses the 20% excess weighting, and multiplies by the tier's pack multiplier. A
        /// positive input that would round to zero fails.
        /// </summary>
        public static bool TryScaleBudget(float nativeXp, float packFactor, float healthScale,
            float floor15Scale, double neutralHpRatio, int tier, bool bloodmist,
            out float scaled)
        {
            scaled = nativeXp;
            if (!float.IsFinite(nativeXp) || nativeXp < 0 || !PositiveFinite(packFactor) ||
                !PositiveFinite(healthScale) || !PositiveFinite(floor15Scale) ||
                !double.IsFinite(neutralHpRatio) || neutralHpRatio <= 0 ||
                tier <= 0 || !RiftTierProfile.IsSupportedTier(tier)) return false;
            double health = (double)healthScale / floor15Scale;
            health /= neutralHpRatio;
            if (!double.IsFinite(health) || health <= 0) return false;
            double multiplier = RiftPackXpRules.TierMultiplier(tier) *
                (1d + 0.2d * Math.Max(0d, health - 1d));
            double raw = nativeXp * packFactor * multiplier * (bloodmist ? RiftXpScaling.BloodmistMore : 1d);
            if (!double.IsFinite(raw) || raw < 0 || raw > float.MaxValue) return false;
            float value = (float)raw;
            if (!float.IsFinite(value) || nativeXp > 0 && value <= 0) return false;
            scaled = value;
            return true;
        }

        private static bool PositiveFinite(float value) =>
            value > 0 && !float.IsNaN(value) && !float.IsInfinity(value);
    }
}
