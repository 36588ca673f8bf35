using System;
using System.Collections.Generic;

namespace Beyond.Core;

/// <summary>
/// Pure, reversible and determinism-safe authorities for Prophecy's visible Lucky
/// lenses. Runtime integration owns pool sampling; these rules own legality and
/// the mechanical meaning of an exact direct-number comparison.
/// </summary>
public static class ProphecyLuckyRules
{
    /// <summary>1 where a numeric increase is strictly better, -1 where a decrease is, 0 otherwise.</summary>
    public static int Direction(string stat) => stat switch
    {
        "ArmorFlat" or "AttrMight" or "DamagePct" or "ShieldPct" or "XpGainPct" or "AttrSpirit" or
        "CritChance" or "MaxEitrPct" or "ShieldFlat" or "CastSpeedPct" or "EitrRegenPct" or
        "MaxHealthPct" or "MoveSpeedPct" or "DamageOverTimeMultiplier" or "MeleeAttackSpeedPct" or
        "AreaPct" or "ShieldRegenPct" or "AttackSpeedPct" or "FrostResistPct" or "HealthRegenPct" or
        "MaxStaminaFlat" or "PenetrationPct" or "AccuracyPct" or "AttrFinesse" or "BackstabPct" or
        "DefencesPct" or "DodgeChance" or "MaxEitrFlat" or "BlockPowerPct" or "ColdResistPct" or
        "CritDamagePct" or "DurabilityPct" or "EvasionRating" or "FireResistPct" or "MaxHealthFlat" or
        "MaxStaminaPct" or "ParryBonusPct" or "ResistancePct" or "ArmorPct" or "AilmentBuildPct" or
        "BowDrawSpeedPct" or "CarryWeightFlat" or "HealthRegenFlat" or "MinionDamagePct" or
        "PoisonResistPct" or "StaminaRegenPct" or "AilmentDamagePct" or "AilmentEffectPct" or
        "AilmentResistPct" or "StaggerResistPct" or "EvasionRatingPct" or "AilmentDurationPct" or
        "ElementalResistPct" or "LightningResistPct" or "StaggerRecoveryPct" => 1,
        "CostPct" or "DamageTakenPct" or "DeathXpLossPct" or "ShieldDelayPct" or
        "DurabilityLossPct" or "EitrCostPct" or "FallDamagePct" or "NoisePct" or
        "UnarmedDamageTakenPct" => -1,
        _ => 0,
    };

    /// <summary>
    /// True when a candidate explicitly improves a direct direction at the
    /// original's exact ordered positions, while not weakening any such number.
    /// Fixed and percent composition preferences intentionally remain ambiguous.
    /// </summary>
    public static bool Dominates(IReadOnlyList<ProphecyLuckyValue>? original,
        IReadOnlyList<ProphecyLuckyValue>? candidate)
    {
        // Lists that are empty, longer than eight, or of unequal length never dominate.
        if (original == null || candidate == null || original.Count == 0 || original.Count > 8 ||
            original.Count != candidate.Count)
            return false;
        bool improved = false;
        for (int i = 0; i < original.Count; i++)
        {
            ProphecyLuckyValue old = original[i];
            ProphecyLuckyValue next = candidate[i];
            // The direction comes from the original stat. The stats must match exactly in name at
            // each position, so reordered or renamed stats never dominate.
            int direction = Direction(old.Stat);
            // Any stat with no known direction, or any NaN or infinite value, gives false for the
            // whole comparison instead of being skipped.
            if (direction == 0 || !string.Equals(old.Stat, next.Stat, StringComparison.Ordinal) ||
                !Finite(old.Value) || !Finite(next.Value))
                return false;
            // One weaker number fails the whole candidate, even if other positions improve.
            if (direction > 0 ? next.Value < old.Value : next.Value > old.Value) return false;
            if (direction > 0 ? next.Value > old.Value : next.Value < old.Value) improved = true;
        }
        // Equal lists return false: at least one strict improvement is required.
        return improved;
    }

    private static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
}

public readonly struct ProphecyLuckyValue
{
    public ProphecyLuckyValue(string stat, double value) { Stat = stat; Value = value; }
    public string Stat { get; }
    public double Value { get; }
}
