/*
 * Tracks a separate durability value alongside the game's native durability, called real here,
 * applying changes in the native value as deltas instead of copying it. Value is clamped to [0,
 * Maximum] throughout, and non-finite or negative inputs or a non-positive maximum throw.
 */
using System;
using Beyond.Core;

namespace Beyond.Plugin.Integration;

internal sealed class LivingWeaponDurability
{
    /// <summary>
    /// Last native reading seen; it is the baseline for the next delta.
    /// </summary>
    private float _real;

    internal float Value { get; private set; }
    internal float Maximum { get; private set; }
    /// <summary>
    /// Counts as exhausted at 1 or below, not only at zero.
    /// </summary>
    internal bool Exhausted => Value <= 1f;

    internal LivingWeaponDurability(float real, float maximum, float? liveHealth = null, float healthPerDurability = 1f)
    {
        Need(real, maximum);
        Maximum = maximum;
        _real = real;
        Value = Math.Clamp(real, 0f, maximum);
        if (liveHealth.HasValue)
        {
            if (!float.IsFinite(liveHealth.Value) || liveHealth.Value < 0f
                || !float.IsFinite(healthPerDurability) || healthPerDurability <= 0f)
                throw new InvalidOperationException("Unsupported living-weapon health conversion.");
            // Example: live health 300 at 2 health per durability gives 150, then clamped to
            // maximum.
            Value = Math.Clamp(liveHealth.Value / healthPerDurability, 0f, maximum);
        }
    }

    internal float Read(float real, float maximum)
    {
        Need(real, maximum);
        // A maximum change rescales both Value and the baseline: maximum 100 to 200 turns Value 40
        // into 80 and _real 70 into 140.
        if (maximum != Maximum)
        {
            float ratio = maximum / Maximum;
            Value = Math.Clamp(Value * ratio, 0f, maximum);
            _real *= ratio;
            Maximum = maximum;
        }
        // Example: Value 50, baseline 80 and native reading 70 yield 40.
        Value = Math.Clamp(Value + real - _real, 0f, maximum);
        _real = real;
        return Value;
    }

    internal void Write(float value)
    {
        if (!float.IsFinite(value)) throw new InvalidOperationException("Unsupported living-weapon durability.");
        Value = Math.Clamp(value, 0f, Maximum);
    }

    internal void Spend(float value) => Write(CovenantDurabilityRules.Spend(Value, value));

    /// <summary>
    /// Rescales to the new maximum and resets the baseline without applying any native delta.
    /// </summary>
    internal void Normalize(float real, float maximum)
    {
        Need(real, maximum);
        Value = Math.Clamp(Value * (maximum / Maximum), 0f, maximum);
        Maximum = maximum;
        _real = real;
    }

    private static void Need(float real, float maximum)
    {
        if (!float.IsFinite(real) || real < 0f || !float.IsFinite(maximum) || maximum <= 0f)
            throw new InvalidOperationException("Unsupported native living-weapon durability bounds.");
    }
}
