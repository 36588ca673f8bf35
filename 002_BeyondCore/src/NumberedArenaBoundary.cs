using System;

namespace Beyond.Core;

/// <summary>Server-side containment for the numbered core's play area.</summary>
public static class NumberedArenaBoundary
{
    public const double GroundHeadroom = 12.0;

    /// <summary>
    /// Natural ground close to generated retaining walls is still inside. Other
    /// height above the selected floor, or any position below its floor stage, is a
    /// player escape.
    /// </summary>
    public static bool Contains(int floor, double x, double y, double z)
    {
        // Non-finite coordinates, floors outside 1 to 20 and anything at or past the side, end or
        // depth limits count as outside.
        if (floor is < 1 or > 20 || !Finite(x) || !Finite(y) || !Finite(z) ||
            Math.Abs(x) >= 50.0 ||
            Math.Abs(z) >= 105.0 ||
            y <= -25.0) return false;
        // The ceiling is never below 25, even where terrain plus 12 of headroom is lower; at
        // terrain height 20 it is 32.
        return y < Math.Max(25.0, FloorTerrain.Height(floor, x, z) + GroundHeadroom);
    }

    private static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
}
