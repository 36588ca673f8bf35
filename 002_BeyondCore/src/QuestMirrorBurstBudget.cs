namespace Beyond.Core;

using System;

// Caps the damage a hostile mirror accepts to a share of its effective health
// within each one-second window. Windows are half-open.
public sealed class QuestMirrorBurstBudget
{
    public const float HealthShare = .25f;
    public const double WindowSeconds = 1;
    /// <summary>
    /// Starts at negative infinity so the first call always opens a fresh window.
    /// </summary>
    private double _until = double.NegativeInfinity;
    private float _remaining;

    // Finite shields cannot overflow the total; non-finite input cannot enter at all.
    public static float EffectiveHealth(float maximumHealth, float availableShield)
    {
        if (!float.IsFinite(maximumHealth) || maximumHealth <= 0 ||
            !float.IsFinite(availableShield) || availableShield < 0) return 0;
        double total = (double)maximumHealth + availableShield;
        return total > float.MaxValue ? float.MaxValue : (float)total;
    }

    public float Accept(float damage, float effectiveHealth, double now)
    {
        if (!float.IsFinite(damage) || damage <= 0 || !float.IsFinite(effectiveHealth) ||
            effectiveHealth <= 0 || !double.IsFinite(now)) return 0;
        // Never admits more than the window's remainder, so the sum admitted in one window stays
        // within the share.
        float admitted = Math.Min(damage, Available(effectiveHealth, now));
        _remaining -= admitted;
        return admitted;
    }

    internal float Available(float effectiveHealth, double now)
    {
        // A call at exactly _until opens a new window because windows are half-open.
        if (now >= _until) { _until = now + WindowSeconds; _remaining = effectiveHealth * HealthShare; }
        // An aggressive item that raises the reserve during the bracket cannot
        // turn one sample into two; lowering it immediately caps what remains.
        _remaining = Math.Min(_remaining, effectiveHealth * HealthShare);
        return _remaining;
    }
}
