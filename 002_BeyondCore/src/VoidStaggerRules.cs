using System;

namespace Beyond.Core;

// A damaging leap staggers its target; the boss recovers sooner than its adds.
public static class VoidStaggerRules
{
    public const double BossDuration = 0.65;
    public const double AddDuration = 1.1;
    /// <summary>
    /// Duration never returns this value, as it only separates the boss from every other kind.
    /// </summary>
    public const double BlobDuration = 0.8;
    public static double Duration(VoidKind kind) => kind == VoidKind.Eidolon ? BossDuration : AddDuration;

    // The stagger's strength at a given age: an eased rise over the first 13% of the
    // duration and an eased fall over the last 43%. Invalid input, and ages outside
    // the duration, give zero.
    public static float Strength(double age, double duration)
    {
        if (double.IsNaN(age) || double.IsInfinity(age) || double.IsNaN(duration) || double.IsInfinity(duration) || duration <= 0 || age < 0 || age >= duration) return 0;
        var t = age / duration;
        var a = Math.Min(1, t / .13);
        var b = Math.Min(1, (1 - t) / .43);
        // At t = 0.5 the rise has ended and b = 0.5 / 0.43, which caps at 1, so the strength is
        // full.
        return (float)(a * a * (3 - 2 * a) * b * b * (3 - 2 * b));
    }
}
