/*
 * Maps a Rift tier to an equivalent dungeon floor and derives loot floors and creature power from
 * it. Tier 0 maps to floor 8, and tier t ≥ 1 maps to 15 + (t - 1)·10/9, so tier 1 is 15 and tier
 * 10 is 25. LootFloor floors that value and caps it at 20, so tier 5 gives 19.
 */
using System;

namespace Beyond.Core;

public static class RiftTierProgression
{
    public const float HealthPerTier = 0.2f;

    public static double EquivalentFloor(int tier)
    {
        if (!RiftTierProfile.IsSupportedTier(tier))
            throw new ArgumentOutOfRangeException(nameof(tier));
        return tier == 0 ? 8 : 15 + (tier - 1) * 10.0 / 9.0;
    }

    public static int LootFloor(int tier) => (int)Math.Min(20, Math.Floor(EquivalentFloor(tier)));
    public static int LootFloor(int tier, int balanceRule) =>
        tier == 0 && balanceRule == 1 ? 12 : LootFloor(tier);
    public static int SettingsFloor(int tier) => LootFloor(tier);

    /// <summary>
    /// Tier 0 scales from a base floor of 12 under balance rule 1 and 8 otherwise. Other tiers fix
    /// base health at floor 15, multiply it by 1.2 per tier above 1, and take damage from the
    /// equivalent floor, with every value capped at 100. For tier 3, start 10 and health growth
    /// 0.1: 1.1^6 ≈ 1.77 times 1.2^2 gives ≈ 2.55.
    /// </summary>
    public static CreaturePower Scaling(
        int tier, int start, float healthGrowth, float damageGrowth, float namedBonus,
        float healthOverride = 1, float damageOverride = 1, int balanceRule = 0)
    {
        var floor = EquivalentFloor(tier);
        var zeroBase = balanceRule == 1 ? 12 : 8;
        if (tier == 0)
        {
            return new CreaturePower(FloorScaling.Factor(zeroBase, start, healthGrowth, healthOverride),
                FloorScaling.Factor(zeroBase, start, damageGrowth, damageOverride),
                FloorScaling.NamedFactor(FloorScaling.Factor(zeroBase, start, healthGrowth),
                    namedBonus, healthOverride));
        }
        FloorScaling.Factor(0, start, healthGrowth, healthOverride);
        FloorScaling.Factor(0, start, damageGrowth, damageOverride);
        FloorScaling.NamedFactor(1, namedBonus, healthOverride);
        var floorDelta = Math.Max(0, floor - start + 1);
        var baseHealth = (float)Math.Min(100,
            Math.Pow(1d + healthGrowth, Math.Max(0, 15 - start + 1)));
        var tierHealth = Math.Pow(1d + HealthPerTier, tier - 1);
        var damage = (float)Math.Min(100, Math.Pow(1d + damageGrowth, floorDelta));
        return new CreaturePower(
            (float)Math.Min(100, baseHealth * healthOverride * tierHealth),
            (float)Math.Min(100, damage * damageOverride),
            (float)Math.Min(100, FloorScaling.NamedFactor(baseHealth, namedBonus, healthOverride) * tierHealth));
    }
}
