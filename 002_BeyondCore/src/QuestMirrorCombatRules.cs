/*
 * Holds the limits for hostile mirror data: a four-stat build, nine-channel damage snapshots,
 * catalogue size and projectile count. Combine makes a mirror's damage snapshot by adding a
 * baseline to half the captured player damage, divided across run scale and projectiles.
 */
namespace Beyond.Core;

using System;

// Centralise the bounded economics of a hostile mirror.
public static class QuestMirrorCombatRules
{
    public const int MaximumDefinitions = 65536;
    public const int ScanBatch = 16;
    public const int MaximumProjectiles = 12;
    public const int Channels = 9;
    public const float PlayerDamageShare = .5f;
    public const float PhasedOffenceMultiplier = 10f;
    public const int BuildChannels = 4;

    /// <summary>
    /// Stat 0 must lie in [0.25, 2], stat 1 must be a whole number from 0 to 11, stat 2 must lie in
    /// [0, 1], and stat 3 must be finite and non-negative. A null array fails the length pattern.
    /// </summary>
    public static bool ValidBuild(float[] stats) =>
        stats is { Length: BuildChannels } && float.IsFinite(stats[0]) &&
        stats[0] >= .25f && stats[0] <= 2f && float.IsFinite(stats[1]) &&
        stats[1] >= 0 && stats[1] <= 11 && stats[1] == MathF.Floor(stats[1]) &&
        float.IsFinite(stats[2]) && stats[2] >= 0 && stats[2] <= 1 &&
        float.IsFinite(stats[3]) && stats[3] >= 0;

    public static bool CatalogueSupported(int count) =>
        count >= 0 && count <= MaximumDefinitions;

    public static bool ValidDamage(float[] damage)
    {
        if (damage is not { Length: Channels }) return false;
        // Summing in double lets nine large finite channels total above float.MaxValue without
        // becoming infinity, so the upper check can reject them.
        double total = 0;
        foreach (float amount in damage)
        {
            if (!float.IsFinite(amount) || amount < 0) return false;
            total += amount;
        }
        // An all-zero snapshot is rejected, so at least one channel must be positive.
        return total > 0 && total <= float.MaxValue;
    }

    public static float[] Combine(float[] baseline, float[] captured,
        float runScale, int projectiles)
    {
        // Every rejection names captured, even when baseline or runScale is the bad argument.
        if (!ValidDamage(baseline) || !ValidDamage(captured) || !float.IsFinite(runScale) ||
            runScale <= 0 || projectiles is < 1 or > MaximumProjectiles)
            throw new ArgumentOutOfRangeException(nameof(captured),
                "Invalid quest mirror damage snapshot or run scale.");
        var result = new float[Channels];
        for (int index = 0; index < result.Length; index++)
        {
            // For baseline 10, captured 40, runScale 2 and 4 projectiles, the channel is 10 +
            // 0.5·40/8 = 12.5.
            double value = baseline[index] + PlayerDamageShare *
                captured[index] / ((double)runScale * projectiles);
            // Values that overflow a float or fall below the smallest positive
            // float (and would round to zero) are rejected.
            if (value > float.MaxValue || (value > 0 && value < float.Epsilon))
                throw new ArgumentOutOfRangeException(nameof(captured),
                    "Quest mirror damage is outside the finite float range.");
            result[index] = (float)value;
        }
        // The combined snapshot must itself be a valid damage snapshot.
        if (!ValidDamage(result))
            throw new ArgumentOutOfRangeException(nameof(captured),
                "Quest mirror total damage cannot be represented.");
        // Each channel fits a float here, but their sum was also checked, since nine fitting
        // channels can still total too much.
        return result;
    }
}
