/*
 * Placement data and footprint tests for two refuge fixtures: the return portal with a clear
 * rectangle around its rock, and the runic chest with its barrel and access areas. Both tests turn
 * a candidate's rotated half extents into an axis-aligned box and compare center distances on X
 * and Z with the summed extents.
 */
using System;

namespace Beyond.Core
{
    /// <summary>
    /// Pure local layout data for the carried exact return: the portal position and the clear area around its rock.
    /// </summary>
    public static class RefugeReturnPortalPlan
    {
        public const float X = -1.4f;
        public const float Z = -16.6f;
        public const float ClearHalfWidth = 1.45f;
        public const float ClearHalfDepth = 1.15f;
        /// <summary>
        /// Samples the island height 1.25 to each side on X, keeps the lower one and sinks the base
        /// 0.06 below it.
        /// </summary>
        public static float BaseHeight => Math.Min(
            RefugeGeometry.IslandHeight(X - 1.25f, Z),
            RefugeGeometry.IslandHeight(X + 1.25f, Z)) - .06f;

        /// <summary>
        /// Taking absolute cosine and sine gives the axis-aligned bounds of the rotated rectangle.
        /// At yaw 90, half width 1 and half depth 0.5 become extents 0.5 on X and 1 on Z. Touching
        /// edges count as an overlap.
        /// </summary>
        public static bool OverlapsRock(float x, float z, float halfWidth, float halfDepth, float yaw)
        {
            double radians = yaw * Math.PI / 180;
            double cos = Math.Abs(Math.Cos(radians));
            double sin = Math.Abs(Math.Sin(radians));
            double extentX = cos * halfWidth + sin * halfDepth;
            double extentZ = sin * halfWidth + cos * halfDepth;
            return Math.Abs(x - X) <= ClearHalfWidth + extentX &&
                Math.Abs(z - Z) <= ClearHalfDepth + extentZ;
        }
    }

    /// <summary>
    /// Position of the runic chest and its barrel, and the access area kept clear around them.
    /// </summary>
    public static class RefugeRunicChestPlan
    {
        public const float X = 4.6f, Z = 2.7f;
        public const float BarrelX = X + 0.3f, BarrelZ = Z + 0.1f, BarrelYaw = -12;

        /// <summary>
        /// Checks two unrotated areas: a 1.8 half-size square centred on the chest, and a 1.1
        /// half-size square at (3.8, 1.5).
        /// </summary>
        public static bool OverlapsAccess(float x, float z, float halfWidth, float halfDepth, float yaw)
        {
            return Overlaps(x, z, halfWidth, halfDepth, yaw, X, Z, 1.8f, 1.8f, 0) ||
                   Overlaps(x, z, halfWidth, halfDepth, yaw, 3.8f, 1.5f, 1.1f, 1.1f, 0);
        }

        /// <summary>
        /// Adds a 0.15 gap to the summed extents on each axis. Example: two unrotated boxes of half
        /// size 1 overlap at a center distance of 2.1 on X but not at 2.2. Non-finite centers and
        /// non-positive or non-finite sizes or angles throw.
        /// </summary>
        public static bool Overlaps(float x, float z, float halfWidth, float halfDepth, float yaw,
            float otherX, float otherZ, float otherHalfWidth, float otherHalfDepth, float otherYaw)
        {
            if (!float.IsFinite(x) || !float.IsFinite(z) || !float.IsFinite(otherX) || !float.IsFinite(otherZ))
                throw new ArgumentOutOfRangeException(nameof(x));
            static (double ExtentX, double ExtentZ) Footprint(float w, float d, float angle)
            {
                if (!float.IsFinite(w) || !float.IsFinite(d) || !float.IsFinite(angle) || w <= 0 || d <= 0)
                    throw new ArgumentOutOfRangeException("halfWidth");
                double radians = angle * Math.PI / 180;
                double cos = Math.Abs(Math.Cos(radians)), sin = Math.Abs(Math.Sin(radians));
                return (cos * w + sin * d, sin * w + cos * d);
            }
            var first = Footprint(halfWidth, halfDepth, yaw);
            var second = Footprint(otherHalfWidth, otherHalfDepth, otherYaw);
            return Math.Abs(x - otherX) <= first.ExtentX + second.ExtentX + .15 &&
                Math.Abs(z - otherZ) <= first.ExtentZ + second.ExtentZ + .15;
        }
    }
}
