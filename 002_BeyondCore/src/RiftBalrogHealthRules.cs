/*
 * Health limits for the Balrog. TierMaximum grows the tier-ten base by 1.2 per tier, NormalMaximum
 * multiplies it by atlas and tablet factors for tiers 11 and 12, WithDifficulty applies the
 * difficulty factor, and XpBaseline rescales a calibrated value to tier one. The static ceilings
 * are computed once from the catalogue caps and bound the inputs and outputs of these methods.
 */
using System;

namespace Beyond.Core
{
    /// <summary>Balrog planning health from the fixed tier-ten maximum, compounded multiplicatively per tier.</summary>
    public static class RiftBalrogHealthRules
    {
        public const float TierTenMaximum = 20_000_000;
        public const double TierGrowth = 1.2;
        /// <summary>
        /// The tier-12 maximum multiplied by one plus each basis-point cap over 10000.
        /// MaximumActual and TechnicalMaximumScale are read from this value and are declared after
        /// it, so their initializers run later.
        /// </summary>
        public static readonly float MaximumNormal = (float)(TierMaximum(12) *
            (1.0 + AtlasCatalogue.Cap(AtlasStat.Health) / 10000.0) *
            (1.0 + AtlasCatalogue.Cap(AtlasStat.NamedHealth) / 10000.0) *
            (1.0 + EmpoweredTabletRules.Cap(EmpoweredTabletStat.Health) / 10000.0) *
            (1.0 + EmpoweredTabletRules.Cap(EmpoweredTabletStat.BossHealth) / 10000.0));
        /// <summary>
        /// The last factor lifts the ceiling by a hundred-thousandth above the exact product.
        /// </summary>
        public static readonly float MaximumActual = (float)((double)MaximumNormal *
            (double)BeyondDifficultyRules.Health(BeyondDifficultyPreset.BEYOND) *
            1.3 *
            (1.0 + AtlasCatalogue.Cap(AtlasStat.BloodmistHealth) / 10000.0) *
            1.00001);
        /// <summary>Generous cap for a calibrated health scale.</summary>
        public static readonly float TechnicalMaximumScale = MaximumActual * 100f;

        public static float TierMaximum(int tier)
        {
            if (tier < 1 || tier > 12) throw new ArgumentOutOfRangeException(nameof(tier));
            // Example: tier 11 gives 24,000,000, tier 12 gives 28,800,000, and tier 1 is about
            // 3,876,000.
            return (float)(TierTenMaximum * Math.Pow(TierGrowth, tier - 10));
        }
        public static float NormalMaximum(bool checkpointRule, int tier, float atlasHealth = 1, float atlasNamedHealth = 1,
            float tabletHealth = 1, float tabletBossHealth = 1)
        {
            // When the checkpoint rule is off, 0 is returned without checking the other arguments.
            if (!checkpointRule) return 0;
            if (tier is not (11 or 12)) throw new ArgumentOutOfRangeException(nameof(tier));
            foreach (float multiplier in new[] { atlasHealth, atlasNamedHealth, tabletHealth, tabletBossHealth })
                if (!float.IsFinite(multiplier) || multiplier <= 0) throw new ArgumentOutOfRangeException(nameof(atlasHealth));
            // Computed in double and checked against MaximumNormal before it is narrowed to float.
            double result = (double)TierMaximum(tier) * atlasHealth * atlasNamedHealth * tabletHealth * tabletBossHealth;
            if (!double.IsFinite(result) || result <= 0 || result > MaximumNormal) throw new ArgumentOutOfRangeException(nameof(atlasHealth));
            float finite = (float)result;
            return float.IsFinite(finite) && finite > 0 ? finite : throw new ArgumentOutOfRangeException(nameof(atlasHealth));
        }
        public static float WithDifficulty(float normalMaximum, BeyondDifficultyPreset difficulty)
        {
            if (!float.IsFinite(normalMaximum) || normalMaximum <= 0 || normalMaximum > MaximumNormal) throw new ArgumentOutOfRangeException(nameof(normalMaximum));
            // Only the input is bounded; the product is returned as it comes.
            return normalMaximum * BeyondDifficultyRules.Health(difficulty);
        }
        public static float XpBaseline(float calibratedScale, float normalMaximum)
        {
            if (!float.IsFinite(calibratedScale) || calibratedScale <= 0 || calibratedScale > TechnicalMaximumScale || !float.IsFinite(normalMaximum) || normalMaximum <= 0 || normalMaximum > MaximumNormal) throw new ArgumentOutOfRangeException(nameof(calibratedScale));
            // Scales by tier-one health over the given normal maximum. Example: scale 1 with a
            // normal maximum of 24,000,000 gives about 0.1615.
            float result = (float)((double)calibratedScale * TierMaximum(1) / normalMaximum);
            return float.IsFinite(result) && result > 0 && result <= TechnicalMaximumScale ? result : throw new ArgumentOutOfRangeException(nameof(normalMaximum));
        }
    }
}
