/*
 * Bounds the terrain height under a rectangle centred at (x, z) with half-extents halfX and halfZ,
 * turned by yaw degrees. It does this by sampling FloorTerrain.Height at the four corners, at the
 * 2 m grid nodes inside the rectangle, and where each edge crosses a grid line of constant x, z or
 * x + z. The running minimum and maximum of all samples form the result.
 */
using System;

namespace Beyond.Core {
    /// <summary>Conservative contact bounds for a footprint rotated about the vertical axis.</summary>
    public static class TerrainContact {
        /// <summary>Minimum and maximum terrain height under a rectangular yaw footprint.</summary>
        public static (double Low, double High) Range(int floor, double x, double z, double halfX, double halfZ, double yaw) {
            // Half-extents must lie from 0 to 24. The exception names halfX for either argument.
            if (halfX < 0 || halfZ < 0 || halfX > 24 || halfZ > 24) throw new ArgumentOutOfRangeException(nameof(halfX));
            // Yaw is given in degrees.
            double radians = yaw * Math.PI / 180, cos = Math.Cos(radians), sin = Math.Sin(radians);
            double low = double.MaxValue, high = double.MinValue;
            // Every sample updates the low and high locals captured by this local function.
            void Sample(double sampleX, double sampleZ) { double height = FloorTerrain.Height(floor, sampleX, sampleZ); low = Math.Min(low, height); high = Math.Max(high, height); }
            (double X, double Z)[] corners = { (x + cos * halfX + sin * halfZ, z - sin * halfX + cos * halfZ), (x - cos * halfX + sin * halfZ, z + sin * halfX + cos * halfZ),
                (x - cos * halfX - sin * halfZ, z + sin * halfX - cos * halfZ), (x + cos * halfX - sin * halfZ, z - sin * halfX - cos * halfZ) };
            // The axis-aligned box around the rotated corners limits the grid scan below.
            double minX = double.MaxValue, maxX = double.MinValue, minZ = double.MaxValue, maxZ = double.MinValue;
            // The corners are always sampled, so low and high never stay at their starting
            // extremes.
            foreach (var corner in corners) { minX = Math.Min(minX, corner.X); maxX = Math.Max(maxX, corner.X); minZ = Math.Min(minZ, corner.Z); maxZ = Math.Max(maxZ, corner.Z); Sample(corner.X, corner.Z); }
            // Sample the 2 m grid points that lie inside the footprint.
            const int Apex = 2;
            // The scan starts at the first multiple of 2 at or above the minimum. For minX -3.1,
            // Ceiling(-1.55) gives -1, so the scan starts at -2.
            for (int gridX = (int)Math.Ceiling(minX / Apex) * Apex; gridX <= maxX; gridX += Apex)
                for (int gridZ = (int)Math.Ceiling(minZ / Apex) * Apex; gridZ <= maxZ; gridZ += Apex) {
                    double dx = gridX - x, dz = gridZ - z;
                    // The offset is rotated into the rectangle's local frame. The 1e-8 tolerance
                    // keeps nodes lying on an edge.
                    double localX = cos * dx - sin * dz, localZ = sin * dx + cos * dz;
                    if (Math.Abs(localX) <= halfX + 1e-8 && Math.Abs(localZ) <= halfZ + 1e-8) Sample(gridX, gridZ);
                }
            // Sample where the edges cross grid lines of constant x, z, or x + z.
            for (int i = 0; i < 4; i++) {
                var start = corners[i]; var end = corners[(i + 1) % 4];
                double dx = end.X - start.X, dz = end.Z - start.Z;
                // For each multiple of 2 between the edge's endpoint coordinates, t locates that
                // crossing along the edge. Edges parallel to the lines have a delta near zero and
                // are skipped.
                void Cross(double startCoordinate, double delta, double from, double to) {
                    if (Math.Abs(delta) < 1e-10) return;
                    for (int coordinate = (int)Math.Ceiling(Math.Min(from, to) / Apex) * Apex; coordinate <= Math.Max(from, to); coordinate += Apex) {
                        double t = (coordinate - startCoordinate) / delta;
                        if (t >= 0 && t <= 1) Sample(start.X + dx * t, start.Z + dz * t);
                    }
                }
                // For an edge from (0,0) to (3,0), the x pass samples at x 0 and 2 (t = 0 and
                // 2/3). The z pass skips it because dz is zero.
                Cross(start.X, dx, start.X, end.X); Cross(start.Z, dz, start.Z, end.Z);
                // The diagonal pass uses x + z as the coordinate, so the crossings fall on lines x
                // + z = 2k.
                Cross(start.X + start.Z, dx + dz, start.X + start.Z, end.X + end.Z);
            }
            return (low, high);
        }
    }
}
