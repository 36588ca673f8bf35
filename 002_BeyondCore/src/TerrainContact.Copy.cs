/*
 * Finds the lowest and highest terrain heights under a rotated rectangular footprint on a given
 * floor. It samples FloorTerrain.Height at the four corners, at every even-coordinate point inside
 * the rectangle, and where each edge crosses an even x line, an even z line or an even x + z line.
 * The corners are always sampled, so Low and High are always set.
 */
using System;

namespace Beyond.Core
{
    // Shared glide physics reports both candidate landing surfaces as one bounded
    // interval on the authored four-meter collider grid, never one beacon height.
    public static class TerrainContact
    {
        // A fixed 2 m sample interval is exact for the piecewise-linear 4 m
        // grid: it repeatedly visits every grid line and every cell diagonal.
        public static (double Low, double High) Range(int floor, double x, double z,
            double halfX, double halfZ, double yaw)
        {
            // Each half extent must be 0 to 24. The exception names halfX even when halfZ is the
            // one out of range.
            if (halfX < 0 || halfZ < 0 || halfX > 24 || halfZ > 24)
                throw new ArgumentOutOfRangeException(nameof(halfX));
            // Yaw is in degrees.
            double radians = yaw * Math.PI / 180, cos = Math.Cos(radians), sin = Math.Sin(radians);
            double low = double.MaxValue, high = double.MinValue;
            void Sample(double sampleX, double sampleZ)
            {
                double value = FloorTerrain.Height(floor, sampleX, sampleZ);
                low = Math.Min(low, value);
                high = Math.Max(high, value);
            }
            // The corners run in order around the rectangle, so each consecutive pair is a side.
            // At yaw 0 they are (x - halfX, z - halfZ), (x + halfX, z - halfZ), (x + halfX, z +
            // halfZ) and (x - halfX, z + halfZ).
            var corners = new[] {
                (X: x - cos * halfX - sin * halfZ, Z: z + sin * halfX - cos * halfZ),
                (X: x + cos * halfX - sin * halfZ, Z: z - sin * halfX - cos * halfZ),
                (X: x + cos * halfX + sin * halfZ, Z: z - sin * halfX + cos * halfZ),
                (X: x - cos * halfX + sin * halfZ, Z: z + sin * halfX + cos * halfZ)
            };
            double minX = double.MaxValue, maxX = double.MinValue;
            double minZ = double.MaxValue, maxZ = double.MinValue;
            foreach (var corner in corners)
            {
                minX = Math.Min(minX, corner.X); maxX = Math.Max(maxX, corner.X);
                minZ = Math.Min(minZ, corner.Z); maxZ = Math.Max(maxZ, corner.Z);
                Sample(corner.X, corner.Z);
            }
            // Local footprint coordinates make rotated membership exact, including
            // a grid line whose crossings lie outside the axis-aligned bound.
            for (int gridX = (int)Math.Ceiling(minX / 2d) * 2; gridX <= maxX; gridX += 2)
            for (int gridZ = (int)Math.Ceiling(minZ / 2d) * 2; gridZ <= maxZ; gridZ += 2)
            {
                double localX = gridX - x, localZ = gridZ - z;
                // This applies the inverse of the rotation used to build the corners. The 1e-8
                // tolerance keeps points lying on an edge.
                double footprintX = cos * localX - sin * localZ;
                double footprintZ = sin * localX + cos * localZ;
                if (Math.Abs(footprintX) <= halfX + 1e-8 && Math.Abs(footprintZ) <= halfZ + 1e-8)
                    Sample(gridX, gridZ);
            }
            for (int i = 0; i < corners.Length; i++)
            {
                var start = corners[i]; var end = corners[(i + 1) % corners.Length];
                double deltaX = end.X - start.X, deltaZ = end.Z - start.Z;
                // The helper finds where a quantity that is linear along the edge reaches each
                // even value, and samples there only inside the edge. Edges parallel to that line
                // family are skipped.
                void Cross(double begin, double delta, double from, double to)
                {
                    if (Math.Abs(delta) < 1e-10) return;
                    for (int grid = (int)Math.Ceiling(Math.Min(from, to) / 2d) * 2;
                        grid <= Math.Max(from, to); grid += 2)
                    {
                        double parameter = (grid - begin) / delta;
                        if (parameter >= 0 && parameter <= 1)
                            Sample(start.X + deltaX * parameter, start.Z + deltaZ * parameter);
                    }
                }
                Cross(start.X, deltaX, start.X, end.X);
                Cross(start.Z, deltaZ, start.Z, end.Z);
                // Summing x and z tests crossings of diagonal lines where x + z is an even
                // integer.
                Cross(start.X + start.Z, deltaX + deltaZ, start.X + start.Z, end.X + end.Z);
            }
            return (low, high);
        }
    }
}
