using System;

namespace Beyond.Core
{
    /// <summary>Carries the baseline monster stats together with the named-monster health.</summary>
    public readonly struct CreaturePower
    {
        public CreaturePower(float health, float damage, float? namedHealth = null,
            int balanceRule = 0,
            BeyondDifficultyPreset difficulty = BeyondDifficultyPreset.Normal)
        {
            // Without a named value, the named health equals the base health.
            Health = health; Damage = damage; NamedHealth = namedHealth ?? health;
            BalanceRule = balanceRule;
            Difficulty = difficulty;
        }
        public float Health { get; }
        public float Damage { get; }
        public float NamedHealth { get; }
        public int BalanceRule { get; }
        public BeyondDifficultyPreset Difficulty { get; }

        /// <summary>Returns these stats with the named-monster health as the health.</summary>
        public CreaturePower ForNamedTarget() =>
            new CreaturePower(NamedHealth, Damage, NamedHealth, BalanceRule, Difficulty);
    }
    public static class FloorScaling
    {
        /// <summary>Scales the growth above one by the bonus effect, applies the override
        /// and caps the result at 100.</summary>
        public static float NamedFactor(float growthFactor, float bonusEffect = 2, float floorOverride = 1)
        {
            // Every invalid argument is reported as growthFactor, whichever one failed.
            if (float.IsNaN(growthFactor) || float.IsInfinity(growthFactor) || growthFactor < 1 || growthFactor > 100f ||
                float.IsNaN(bonusEffect) || float.IsInfinity(bonusEffect) || bonusEffect < 1 || bonusEffect > 5f ||
                float.IsNaN(floorOverride) || float.IsInfinity(floorOverride) || floorOverride < 0.1f ||
                floorOverride > 10f)
                throw new ArgumentOutOfRangeException(nameof(growthFactor));
            // Example: growth 1.5 with bonus 2 gives 1 + 2·0.5 = 2, then × override. There is no
            // lower clamp, but the result is at least 0.1, since growth ≥ 1 and override ≥ 0.1.
            return Math.Min(100, (1 + bonusEffect * (growthFactor - 1)) * floorOverride);
        }
        /// <summary>Compounds the growth once per floor from the start floor on, applies the
        /// override and keeps the result between 0.01 and 100.</summary>
        public static float Factor(int floor, int start, float growth, float floorOverride = 1)
        {
            // Every invalid argument is reported as floor, whichever one failed.
            if (floor < 0 || start < 0 || float.IsNaN(growth) || float.IsInfinity(growth) || growth < 0 || growth > 1 ||
                float.IsNaN(floorOverride) || float.IsInfinity(floorOverride) || floorOverride < 0.1f ||
                floorOverride > 10f)
                throw new ArgumentOutOfRangeException(nameof(floor));
            // The start floor itself already counts once. Example: floor 5, start 3, growth 0.1
            // gives 1.1³ ≈ 1.331. Casting to long keeps the subtraction from overflowing. Floors
            // below the start give 1 × override.
            double value = Math.Pow(1 + growth, Math.Max(0, floor - (long)start + 1)) * floorOverride;
            return (float)Math.Max(0.01, Math.Min(100, value));
        }
    }
}
