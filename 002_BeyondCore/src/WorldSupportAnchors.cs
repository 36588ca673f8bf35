/*
 * Validates world support anchors: x and z must be finite and within 32768, and y exactly 4200.
 * MayInitialize allows setup only with nothing placed, no arena and no legacy visits.
 */
using System;

namespace Beyond.Core
{
    public static class WorldSupportAnchors
    {
        public static bool Valid(double x, double y, double z)
        {
            return !double.IsNaN(x) && !double.IsInfinity(x)
                && Math.Abs(x) <= 32768.0
                && !double.IsNaN(z) && !double.IsInfinity(z)
                && Math.Abs(z) <= 32768.0
                && y == 4200.0;
        }

        public static bool MayInitialize(bool placed, bool hasArena,
            bool hasLegacyVisits)
        {
            return !placed && !hasArena && !hasLegacyVisits;
        }
    }
}
