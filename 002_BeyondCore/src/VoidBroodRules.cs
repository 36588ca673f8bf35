/*
 * Gates brood casting and the sweep timing, and computes ballistic arcs under a gravity of 12 for
 * spawned children. Velocity picks a flight time from the horizontal distance, then solves for the
 * launch velocity that lands on the aim point. Position evaluates the same arc, so the two must
 * share the Gravity constant.
 */
namespace Beyond.Core;

using System;
using System.Numerics;

/// <summary>Ordered Cage-brood gates, sibling-only six-child lifecycle, and primitive Shell range coverage.</summary>
public static class VoidBroodRules
{
    public const int Children = 6, MaximumCasts = 2, MaximumAttempts = 30;
    public const double InitialDelay = 10, Cooldown = 40, Lifetime = 4, MaximumStep = .35, QueueLifetime = 20;
    public const float Reach = 24, Gravity = 12, Radius = .42f;

    public static bool CanCast(double now, double nextCast, int casts, int living, int remaining,
        bool flying, bool ritualPending) =>
        Finite(now) && Finite(nextCast) && now >= nextCast && casts >= 0 && casts < MaximumCasts &&
        living == 0 && remaining == 0 && !flying && !ritualPending;

    /// <summary>Continuous active-shell occupancy inside the pulse's positional dt cap.</summary>
    public static bool CanSweep(double age, double previous, bool continuousOwner) =>
        continuousOwner && Finite(age) && Finite(previous) && previous >= 0 &&
        age > previous && age <= Lifetime && age - previous <= MaximumStep;

    /// <summary>
    /// Example: a distance of 6 gives 0.5, which is clamped up to 0.7. Distances above 21.6 all
    /// take 1.8.
    /// </summary>
    public static float FlightTime(float horizontalDistance) =>
        Math.Max(.7f, Math.Min(1.8f, horizontalDistance / Gravity));

    /// <summary>Sampled perimeter radius with a slight outward bias on retries.</summary>
    public static float PlacementRadius(int attempt) =>
        2.6f + Math.Max(0, attempt) % 3 * .85f + Math.Min(3f, Math.Max(0, attempt) / 6 * .75f);

    /// <summary>Horizontal-speed-conserving arc with a 0.7–1.8 s flight time.</summary>
    public static Vector3 Velocity(Vector3 start, Vector3 aim)
    {
        var delta = aim - start;
        float time = FlightTime(new Vector2(delta.X, delta.Z).Length());
        // The vertical term adds g·t/2, so Position at the flight time returns exactly the aim
        // point. The y drift cancels the gravity drop.
        return delta / time + Vector3.UnitY * (Gravity * time * .5f);
    }

    public static Vector3 Position(Vector3 start, Vector3 velocity, float age) =>
        start + velocity * age - Vector3.UnitY * (Gravity * age * age * .5f);

    private static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
}
