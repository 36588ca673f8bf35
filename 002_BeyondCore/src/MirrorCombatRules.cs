/*
 * Scales combat values from a source value (health by 6, shield by 3, hit damage by 0.3), derives
 * attack intervals and lets a shield absorb damage. Inputs must be finite and nonnegative. Each
 * result is computed in double and throws ArgumentOutOfRangeException if it leaves the finite
 * float range.
 */
using System;

namespace Beyond.Core;

public static class MirrorCombatRules
{
    public const int MaximumParticipants = 16;
    public const float ArenaRadius = 32f;
    public const int SnapshotDeadline = 20;
    public const int Lifetime = 600;
    public const float Windup = 1.2f;
    public const float HealthMultiplier = 6f;
    public const float ShieldMultiplier = 3f;
    public const float DamageMultiplier = .3f;

    public static float Health(float source) => Scale(source, HealthMultiplier, true);
    public static float Shield(float source) => Scale(source, ShieldMultiplier, false);
    public static float HitDamage(float source) => Scale(source, DamageMultiplier, false);

    /// <summary>
    /// The base is 3.6 for melee or 4.5 for ranged, divided by one plus the bonus: a bonus of 0.5
    /// gives 2.4 for melee.
    /// </summary>
    public static float AttackInterval(float speedBonus, bool ranged)
    {
        if (!Finite(speedBonus) || speedBonus <= -1)
            throw new ArgumentOutOfRangeException(nameof(speedBonus), speedBonus,
                "Attack speed must be finite and greater than -100%.");
        return Representable((ranged ? 4.5 : 3.6) / (1d + speedBonus), nameof(speedBonus), speedBonus);
    }

    /// <summary>
    /// Subtracts in double: a shield of 10 against 14 damage leaves shield 0 and returns an
    /// overflow of 4, while 14 against 10 leaves a shield of 4 and returns 0.
    /// </summary>
    public static float Absorb(ref float shield, float eligibleDamage)
    {
        Nonnegative(shield, nameof(shield));
        Nonnegative(eligibleDamage, nameof(eligibleDamage));
        double raw = shield - (double)eligibleDamage;
        float remaining = raw > 0 ? Representable(raw, nameof(shield), shield) : 0;
        float overflow = raw < 0 ? Representable(-raw, nameof(eligibleDamage), eligibleDamage) : 0;
        shield = remaining;
        return overflow;
    }

    public static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    private static float Scale(float source, float multiplier, bool positive)
    {
        Nonnegative(source, nameof(source));
        // Only health requires a positive source.
        if (positive && source == 0)
            throw new ArgumentOutOfRangeException(nameof(source), source,
                "Source health must be positive.");
        return Representable((double)source * multiplier, nameof(source), source);
    }
    private static void Nonnegative(float value, string parameter)
    {
        if (!Finite(value) || value < 0)
            throw new ArgumentOutOfRangeException(parameter, value,
                "Combat values must be finite and nonnegative.");
    }
    /// <summary>
    /// Also rejects positive results below float.Epsilon, the smallest positive float.
    /// </summary>
    private static float Representable(double result, string parameter, float source)
    {
        if (double.IsNaN(result) || double.IsInfinity(result) || result < 0 ||
            result > float.MaxValue || (result > 0 && result < float.Epsilon))
            throw new ArgumentOutOfRangeException(parameter, source,
                "The combat result is outside the finite float range.");
        return (float)result;
    }
}
