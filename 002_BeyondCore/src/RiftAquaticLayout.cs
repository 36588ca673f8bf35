/*
 * Terrain and water for two square mire pools on a 56-unit square centred on the origin. Each pool
 * defines a rounded bowl. The layout takes the lowest bowl height at the corners of a 2-unit grid
 * and interpolates across triangles, so HeightAt follows a triangulated mesh rather than the
 * smooth bowl. TryWater and the body-radius Contains use that grid height, and ContentHash digests
 * the revision and the pool values.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Beyond.Core
{
    /// <summary>A square mire pool in the natural terrain.</summary>
    public readonly struct RiftAquaticPool
    {
        internal RiftAquaticPool(float x, float z) { X = x; Z = z; }
        public float X { get; }
        public float Z { get; }
        /// <summary>Half the side of the square water area.</summary>
        public float HalfExtent => 8f;
        public float Level => -0.1f;
        public float Bottom => -1.2f;

        /// <summary>Rounded square bowl, flat near its centre and rising back to ground level.</summary>
        public float HeightAt(float x, float z)
        {
            if (!float.IsFinite(x) || !float.IsFinite(z) || Math.Abs(x) > 28 || Math.Abs(z) > 28) throw new ArgumentOutOfRangeException();
            // Flat within 2 of the centre on each axis. Past that, the distance beyond the core,
            // minus another 2, raises the floor by 0.3 per unit. Example for the pool at (14, 14):
            // at (20, 14) the height is -1.2 + 0.3 × 2 = -0.6, and it reaches 0 at 8 units out
            // along an axis.
            float edgeX = Math.Max(0, Math.Abs(x - X) - 2), edgeZ = Math.Max(0, Math.Abs(z - Z) - 2);
            float outsideRadius = Math.Max(0, (float)Math.Sqrt(edgeX * edgeX + edgeZ * edgeZ) - 2);
            return Math.Min(0, Bottom + 0.3f * outsideRadius);
        }
        /// <summary>
        /// A positive margin shrinks the square the point must fall inside.
        /// </summary>
        public bool Contains(float x, float z, float margin = 0) => Math.Abs(x - X) + margin <= HalfExtent && Math.Abs(z - Z) + margin <= HalfExtent;
    }

    /// <summary>Mire pools with terrain heights and water depth.</summary>
    public sealed class RiftAquaticLayout
    {
        public const string Revision = "rift-aquatic-2-rounded-supported-mire-pools";
        public const int NaturalIndex = 30;

        private RiftAquaticLayout() => Pools = Array.AsReadOnly(new[]{ new RiftAquaticPool(14, 14), new RiftAquaticPool(-14, -14) });
        public static RiftAquaticLayout Mire { get; } = new();
        public ReadOnlyCollection<RiftAquaticPool> Pools { get; }
        private float VertexHeight(float x, float z)
        {
            float height = 0;
            // Starting from 0 means the terrain outside a bowl stays at ground level.
            foreach (RiftAquaticPool pool in Pools) height = Math.Min(height, pool.HeightAt(x, z));
            return height;
        }
        /// <summary>Height on the triangulated terrain grid.</summary>
        public float HeightAt(float x, float z) { if (!float.IsFinite(x) || !float.IsFinite(z) || Math.Abs(x) > 28 || Math.Abs(z) > 28) throw new ArgumentOutOfRangeException(); const float extent = 28, cellSize = 2; const int cells = 28; float fx = (x + extent) / cellSize, fz = (z + extent) / cellSize; int cx = Math.Min(cells - 1, (int)Math.Floor(fx)), cz = Math.Min(cells - 1, (int)Math.Floor(fz)); float localX = fx - cx, localZ = fz - cz, modelX = cx * cellSize - extent, modelZ = cz * cellSize - extent; float a = VertexHeight(modelX, modelZ), b = VertexHeight(modelX + cellSize, modelZ), c = VertexHeight(modelX, modelZ + cellSize), d = VertexHeight(modelX + cellSize, modelZ + cellSize); return localX + localZ <= 1 ? a + (b - a) * localX + (c - a) * localZ : d + (c - d) * (1 - localX) + (b - d) * (1 - localZ); }
        public bool TryWater(float x, float z, out float level)
        {
            // Water stands at the pool level only inside the square and where the ground is below
            // that level. Otherwise the level is negative infinity.
            foreach (RiftAquaticPool pool in Pools) if (pool.Contains(x, z) && HeightAt(x, z) < pool.Level) { level = pool.Level; return true; }
            level = float.NegativeInfinity; return false;
        }
        /// <summary>A sampled rigid player silhouette must be at least this deep everywhere it can touch terrain.</summary>
        public bool Contains(float x, float z, float bodyRadius, float minimumDepth = 0.6f)
        {
            if (!float.IsFinite(x) || !float.IsFinite(z) || !float.IsFinite(bodyRadius) || !float.IsFinite(minimumDepth) || bodyRadius < 0 || minimumDepth < 0) return false;
            // Checks 16 points on the body circle at 22.5-degree steps, plus the centre as sample
            // 16. Points outside both pools fail the square test before any height lookup, so they
            // return false instead of throwing.
            for (int sample = 0; sample <= 16; sample++) { double angle = sample * Math.PI / 8; float sampleX = x + (sample == 16 ? 0 : (float)Math.Cos(angle) * bodyRadius), sampleZ = z + (sample == 16 ? 0 : (float)Math.Sin(angle) * bodyRadius); if (!TryWater(sampleX, sampleZ, out float level) || level - HeightAt(sampleX, sampleZ) < minimumDepth) return false; }
            return true;
        }
        /// <summary>
        /// Writes the revision, NaturalIndex and each pool's values in pool order, so a change to
        /// any of them changes the digest input.
        /// </summary>
        public static string ContentHash { get; } = RiftDigest.Compute(writer =>
        {
            writer.Write(Revision); writer.Write(NaturalIndex);
            foreach (RiftAquaticPool pool in Mire.Pools) { writer.Write(pool.X); writer.Write(pool.Z); writer.Write(pool.HalfExtent); writer.Write(pool.Level); writer.Write(pool.Bottom); }
        });
    }
}
