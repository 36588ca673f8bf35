/*
 * Pure checks for giving a fresh spawn a scaled maximum health. ScaledMaximum computes the new
 * maximum and bounds it. CanArm and CanInitializeMaximum decide when the rule may start.
 * LivingHealth and MaximumSettled test the spawn's current state. CanFinish allows completion only
 * within a five-second age window. The methods share no state, so the caller decides how to
 * combine them.
 */
namespace Beyond.Core;
using System;

public static class FreshSpawnHealthRules
{
    public const double MaximumAge = 5;
    public static float ScaledMaximum(float rawMaximum, float factor, BeyondDifficultyPreset difficulty = BeyondDifficultyPreset.Normal, bool extendedRiftBalrog = false)
    {
        // The product is taken in double so it cannot overflow float before the ceiling check. For
        // example, 5e6 × 30 = 1.5e8 exceeds a 1e8 ordinary ceiling (when Health(difficulty) is 1)
        // and throws.
        var scaled = rawMaximum * (double)factor;
        var ordinary = 100000000d * BeyondDifficultyRules.Health(difficulty);
        // The extended rift flag replaces the difficulty-scaled cap with
        // RiftBalrogHealthRules.MaximumActual.
        var ceiling = extendedRiftBalrog ? RiftBalrogHealthRules.MaximumActual : ordinary;
        if (!float.IsFinite(rawMaximum) || rawMaximum <= 0 || !float.IsFinite(factor) || factor <= 0 ||
            !double.IsFinite(scaled) || scaled <= 0 || scaled > ceiling) throw new ArgumentOutOfRangeException(nameof(rawMaximum));
        var result = (float)scaled;
        // A tiny positive double can round to zero as a float, so the cast result is checked
        // again.
        if (result <= 0) throw new ArgumentOutOfRangeException(nameof(rawMaximum));
        return result;
    }
    public static bool CanArm(bool owner, bool managed, bool handled, string run, int floor)
    {
        // run must be a 32-digit GUID without hyphens (format "N"); null or any other form refuses
        // arming.
        if (!Guid.TryParseExact(run, "N", out _)) return false;
        return owner && managed && !handled && floor >= 0 && floor <= 20;
    }
    public static bool CanInitializeMaximum(bool freshBirth, bool riftOwned, bool riftRequested, int floor, int authoredFloor, bool starsOnlyTrial = false)
    {
        if (!freshBirth) return false;
        // Rift-owned spawns skip the floor checks and depend only on whether the rift requested
        // initialization.
        if (riftOwned) return riftRequested;
        return floor >= 1 && floor <= 20 && authoredFloor == floor ||
               starsOnlyTrial && floor == 0 && authoredFloor == 0;
    }
    public static bool LivingHealth(float current, float maximum) =>
        float.IsFinite(current) && current > 0 && float.IsFinite(maximum) && maximum > 0;
    public static bool MaximumSettled(int frame, int bornFrame, int maximumFrame) =>
        frame > bornFrame && frame > maximumFrame;
    public static bool CanFinish(bool armed, bool owner, bool untouched, bool exact, double age) =>
        armed && owner && untouched && exact && double.IsFinite(age) && age >= 0 && age <= MaximumAge;
}
