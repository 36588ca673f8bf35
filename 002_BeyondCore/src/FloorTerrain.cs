/*
 * Turns a floor's route into a height field. Vertex computes grid-corner heights from route
 * elevation, clearance and noise, and Height interpolates those corners over 2-unit cells covering
 * x in [-48, 48] and z in [-102, 102]. FloorUniqueReward is an unrelated immutable record.
 */
using System;

namespace Beyond.Core
{
    public static class FloorTerrain
    {
        public const int Cell = 2, HalfWidth = 48, HalfLength = 102;
        public static double Height(int floor, double x, double z)
        {
            if (floor < 1 || floor > 20) throw new ArgumentOutOfRangeException(nameof(floor));
            x = Math.Max(-HalfWidth, Math.Min(HalfWidth - 0.000001, x));
            z = Math.Max(-HalfLength, Math.Min(HalfLength - 0.000001, z));
            // Example: x = 1.5, z = 0.5 gives ox = 0, oz = 0, fx = 0.75, fz = 0.25.
            double ox = Math.Floor((x + HalfWidth) / Cell) * Cell - HalfWidth;
            double oz = Math.Floor((z + HalfLength) / Cell) * Cell - HalfLength;
            double fx = (x - ox) / Cell, fz = (z - oz) / Cell;
            double a = Vertex(floor, ox, oz), b = Vertex(floor, ox, oz + Cell);
            double c = Vertex(floor, ox + Cell, oz), d = Vertex(floor, ox + Cell, oz + Cell);
            // Each cell splits into two triangles along the diagonal from (ox, oz+Cell) to
            // (ox+Cell, oz); the example's fx + fz = 1 lies on it.
            if (fx + fz <= 1) return a + fx * (c - a) + fz * (b - a);
            return d + (1 - fx) * (b - d) + (1 - fz) * (c - d);
        }

        public static double Vertex(int floor, double x, double z)
        {
            var route = FloorRoute.For(floor);
            double clearance = route.Clearance(x, z);
            double height = route.Elevation(x, z);
            double small = LandscapePreviewLayout.Noise((float)x * .07f, (float)z * .07f, floor * 379);
            if (floor == 3 || floor == 4)
            {
                // On floors 3 and 4, flood is 1 at clearance -6 or less and 0 at 3 or more,
                // dropping ground away from open space toward zero.
                double flood = 1 - Smooth((clearance + 6) / 9);
                height = Math.Max(0, (height + .25) * flood - .25 + small * .07);
            }
            else height += Smooth((clearance + 3) / 12) * (1.2 + small * .9) + small * .1;
            double outside = Math.Max(Smooth((Math.Abs(x) - 39) / 9), Smooth((Math.Abs(z) - 92) / 10));
            height += outside * (3.9 + small * .7);
            // Heights above 19 approach 22 asymptotically; 22 becomes about 20.9.
            return height > 19 ? 19 + 3 * (1 - Math.Exp(-(height - 19) / 3)) : height;
        }
        private static double Smooth(double t)
        {
            t = Math.Max(0, Math.Min(1, t));
            return t * t * (3 - 2 * t);
        }
    }

    /// <summary>A unique item reward tied to a target on one floor.</summary>
    public sealed class FloorUniqueReward
    {
        public FloorUniqueReward(int floor, string target, string targetName, string item)
        {
            Floor = floor; Target = target; TargetName = targetName; Item = item;
        }
        public int Floor { get; }
        public string Target { get; }
        public string TargetName { get; }
        public string Item { get; }
    }
}
