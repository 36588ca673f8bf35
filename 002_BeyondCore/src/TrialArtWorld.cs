/*
 * Builds the trial arena's art from code: a stone layout, a 1024×1024 RGBA ground texture, a
 * three-ring backdrop mesh, three stone mesh variants and a camera fade factor. Every value comes
 * from the integer Hash and the Noise built on it, so repeated calls give identical output. Ground
 * checks a cancellation token once per row so a long build can be stopped.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Beyond.Core
{
    /// <summary>
    /// Places and sizes one stone; Variant selects which Stone mesh (0 to 2) is used.
    /// </summary>
    public readonly struct TrialStone
    {
        public readonly float X, Z, Width, Height, Depth, Yaw;
        public readonly int Variant;
        public TrialStone(float x, float z, float width, float height, float depth, float yaw, int variant)
        { X = x; Z = z; Width = width; Height = height; Depth = depth; Yaw = yaw; Variant = variant; }
    }

    /// <summary>
    /// Flat arrays: three floats per vertex, two UV floats per vertex, and three indices per
    /// triangle.
    /// </summary>
    public sealed class TrialArtMesh
    {
        public float[] Vertices { get; }
        public float[] Uv { get; }
        public int[] Triangles { get; }
        public TrialArtMesh(float[] vertices, float[] uv, int[] triangles)
        { Vertices = vertices; Uv = uv; Triangles = triangles; }
    }

    public static class TrialArenaArt
    {
        public const int TextureSize = 1024;
        public const int SmokeLimit = 320;
        public const float SmokeLifetime = 18f;
        public const float Radius = 50f;
        /// <summary>
        /// Flat at -0.35 up to the arena radius, then dropping 0.12 per unit. For example, radius
        /// 82 gives -0.35 - 32 × 0.12 = -4.19.
        /// </summary>
        public static float BackdropHeight(float radius)
            => -0.35f - Math.Max(0f, radius - Radius) * 0.12f;

        /// <summary>
        /// Eighteen stones ring the arena with slight angular jitter, at distances cycling through
        /// 55, 56.7 and 58.4. Every third one (i = 0, 3 … 15) gets a low companion 3 units further
        /// out and 0.065 rad further round. Three tall stones near z ≈ 60 are then added as a fixed
        /// group, making 27 in all.
        /// </summary>
        public static TrialStone[] Stones()
        {
            var output = new List<TrialStone>();
            for (int i = 0; i < 18; i++)
            {
                double angle = i * Math.PI * 2 / 18 + 0.045 * Math.Sin(i * 3.7);
                float distance = 55 + (i % 3) * 1.7f;
                output.Add(new TrialStone(
                    (float)Math.Sin(angle) * distance,
                    (float)Math.Cos(angle) * distance,
                    3.0f + (i % 4) * 0.65f,
                    2.8f + (i % 5) * 0.85f,
                    2.6f + (i % 3) * 0.70f,
                    i * 71, i % 3));
                if (i % 3 == 0)
                    output.Add(new TrialStone(
                        (float)Math.Sin(angle + 0.065) * (distance + 3),
                        (float)Math.Cos(angle + 0.065) * (distance + 3),
                        3.3f, 1.5f, 2.7f, i * 37, 2));
            }
            output.Add(new TrialStone(-6f, 59f, 3.1f, 7.4f, 2.7f, -13f, 0));
            output.Add(new TrialStone(0f, 61f, 3.8f, 10.2f, 3.2f, 7f, 1));
            output.Add(new TrialStone(6.5f, 59.5f, 2.7f, 6.3f, 2.6f, 24f, 2));
            return output.ToArray();
        }

        public static byte[] Ground(CancellationToken cancellation = default)
        {
            byte[] output = new byte[TextureSize * TextureSize * 4];
            for (int y = 0; y < TextureSize; y++)
            {
                cancellation.ThrowIfCancellationRequested();
                for (int x = 0; x < TextureSize; x++)
                {
                    // Texel centres map to arena-local coordinates from -50 to 50; texel 0 gives
                    // (0.5 / 1024) × 100 - 50 ≈ -49.95.
                    float localX = (x + 0.5f) / TextureSize * (Radius * 2) - Radius;
                    float localY = (y + 0.5f) / TextureSize * (Radius * 2) - Radius;
                    float macro = Noise(localX * 0.22f, localY * 0.22f);
                    float grain = Hash(x, y);
                    float distance = (float)Math.Sqrt(localX * localX + localY * localY);
                    // The coordinates are noise-warped first so the cell edges below wander
                    // instead of forming straight lines.
                    float warpX = localX / 4.8f + Noise(localX * 0.14f, localY * 0.14f) * 0.65f;
                    float warpY = localY / 4.8f + Noise(localY * 0.15f, localX * 0.15f) * 0.65f;
                    int cellX = (int)Math.Floor(warpX), cellY = (int)Math.Floor(warpY);
                    float first = 100f, second = 100f;
                    // Cellular pattern: each of the 3×3 neighbouring cells holds one jittered
                    // point between 0.15 and 0.85 of the cell. The loop keeps the smallest and
                    // second-smallest squared distances.
                    for (int offsetY = -1; offsetY <= 1; offsetY++)
                        for (int offsetX = -1; offsetX <= 1; offsetX++)
                        {
                            float px = cellX + offsetX + 0.15f + Hash(cellX + offsetX, cellY + offsetY) * 0.70f - warpX;
                            float py = cellY + offsetY + 0.15f + Hash(cellY + offsetY + 917, cellX + offsetX) * 0.70f - warpY;
                            float metric = px * px + py * py;
                            if (metric < first) { second = first; first = metric; }
                            else if (metric < second) second = metric;
                        }
                    // Crack is 1 where the two nearest distances are within 0.012, which happens
                    // on a cell border, and fades to 0 by a gap of 0.10.
                    float crack = 1f - Smooth(0.012f, 0.10f, second - first);
                    float relief = Smooth(0.52f, 0.84f, Noise(localX * 0.47f + 31f, localY * 0.47f));
                    float brightness = 0.29f + macro * 0.14f + (grain - 0.5f) * 0.055f
                        + relief * 0.055f - crack * 0.115f;
                    float path = (float)Math.Atan2(localY, localX);
                    float pattern = Smooth(0.28f, 0.64f, Noise(localX * 1.3f, localY * 1.3f));
                    // Radial draws a thin ring around distance 10.8. Arc draws short spokes where
                    // sin(8θ) is near zero (16 directions), kept to the band from about 8.8 to
                    // 10.6. Both are masked by patchy noise.
                    float radial = (1f - Smooth(0.08f, 0.24f, Math.Abs(distance - 10.8f))) * pattern;
                    float arc = (1f - Smooth(0.025f, 0.055f, Math.Abs((float)Math.Sin(path * 8)))) * Smooth(8.8f, 9.3f, distance) * (1f - Smooth(10.2f, 10.6f, distance)) * pattern;
                    float runes = Math.Max(radial, arc) * 0.105f;
                    // Texels are stored row-major as RGBA with alpha always 255; the rune glow
                    // adds most to red and least to blue.
                    int texel = (y * TextureSize + x) * 4;
                    output[texel] = Byte(brightness + runes);
                    output[texel + 1] = Byte(brightness * 0.97f + runes * 0.8f);
                    output[texel + 2] = Byte(brightness * 0.99f + runes * 0.57f);
                    output[texel + 3] = 255;
                }
            }
            return output;
        }

        /// <summary>
        /// Three rings of 128 vertices sit at radius 49.9 (just inside the arena), 62 and 82, at
        /// heights from BackdropHeight (-0.35, -1.79 and -4.19). UVs are world x and z divided by
        /// 7, so the texture repeats every 7 units.
        /// </summary>
        public static TrialArtMesh Backdrop()
        {
            var vertices = new List<float>();
            var uv = new List<float>();
            var triangles = new List<int>();
            for (int ring = 0; ring < 3; ring++)
            {
                for (int segment = 0; segment < 128; segment++)
                {
                    double angle = segment * Math.PI * 2 / 128;
                    float radius = ring == 2 ? Radius + 32 : ring == 1 ? Radius + 12 : Radius - 0.1f;
                    float x = (float)Math.Cos(angle) * radius, y = (float)Math.Sin(angle) * radius;
                    vertices.AddRange(new[] { x, BackdropHeight(radius), y });
                    uv.AddRange(new[] { x / 7f, y / 7f });
                }
            }
            for (int ring = 0; ring < 2; ring++)
                for (int segment = 0; segment < 128; segment++)
                {
                    // The modulo joins segment 127 back to 0. Each segment adds two triangles
                    // between adjacent rings, for 512 triangles in total.
                    int a = ring * 128 + segment, b = ring * 128 + (segment + 1) % 128;
                    int c = a + 128, d = b + 128;
                    triangles.AddRange(new[] { a, b, c, b, d, c });
                }
            return new TrialArtMesh(vertices.ToArray(), uv.ToArray(), triangles.ToArray());
        }

        /// <summary>
        /// Four rings of ten vertices form a unit-height column. The tenth vertex repeats the first
        /// position, so the UV seam runs from 0 to 2.5 without wrapping back.
        /// </summary>
        public static TrialArtMesh Stone(int variant)
        {
            if (variant < 0 || variant > 2) throw new ArgumentOutOfRangeException(nameof(variant));
            var vertices = new List<float>();
            var uv = new List<float>();
            var triangles = new List<int>();
            for (int ring = 0; ring < 4; ring++)
            {
                int detail = 9;
                for (int segment = 0; segment <= detail; segment++)
                {
                    int wrapped = segment % detail;
                    double angle = wrapped * Math.PI * 2 / detail;
                    float baseRadius = ring == 2 ? 0.40f : ring == 1 ? 0.50f : ring == 0 ? 0.48f : 0.24f;
                    // Each radius is jittered to between 0.86 and 1.08 of its ring's base value.
                    float radius = baseRadius * (0.86f + Hash(wrapped + variant * 31, ring) * 0.22f);
                    float height = ring / 3f;
                    // Only the top ring is jittered downward, by up to 0.15, giving an uneven
                    // crown.
                    if (ring == 3) height -= Hash(wrapped, variant + 19) * 0.15f;
                    // The lean grows with height squared: variant 0 leans toward -x, variant 1
                    // stays upright and variant 2 leans toward +x; at the top ring the shift is
                    // 0.12.
                    float offset = height * height * (variant - 1) * 0.12f;
                    vertices.AddRange(new[] { (float)Math.Cos(angle) * radius + offset, height,
                        (float)Math.Sin(angle) * radius });
                    uv.AddRange(new[] { segment / (float)detail * 2.5f, height * 3f });
                }
            }
            for (int ring = 0; ring < 3; ring++)
                for (int segment = 0; segment < 9; segment++)
                {
                    // Rows are ten vertices wide, so c = a + 10 is the same segment one ring up.
                    int a = ring * 10 + segment;
                    int b = a + 1;
                    int c = a + 9 + 1;
                    int d = c + 1;
                    triangles.AddRange(new[] { a, c, b, b, c, d });
                }
            // The bottom cap is a fan from the origin over ring 0 (indices 0 to 9).
            int bottom = vertices.Count / 3;
            vertices.AddRange(new[] { 0f, 0f, 0f });
            uv.AddRange(new[] { 0.5f, 0.5f });
            // The top cap centre sits at height 0.9, shifted by the lean, and fans over ring 3
            // (indices 30 to 39) with the opposite winding to the bottom fan.
            int top = vertices.Count / 3;
            vertices.AddRange(new[] { (variant - 1) * 0.1f, 0.9f, 0f });
            uv.AddRange(new[] { 0.5f, 0.5f });
            for (int i = 0; i < 9; i++)
            {
                triangles.AddRange(new[] { bottom, i, i + 1 });
                int row = 30 + i;
                triangles.AddRange(new[] { top, row + 1, row });
            }
            return new TrialArtMesh(vertices.ToArray(), uv.ToArray(), triangles.ToArray());
        }

        /// <summary>
        /// Zero up to 0.55 × size and one from 3 units beyond that; for size 10, the value rises
        /// from 5.5 to 8.5.
        /// </summary>
        public static float CameraFade(float distance, float size)
            => Smooth(size * 0.55f, size * 0.55f + 3f, distance);
        /// <summary>
        /// Truncates after scaling, then clamps to 0 to 255, so 1.2 gives 255 and -0.1 gives 0.
        /// </summary>
        static byte Byte(float value) => (byte)Math.Max(0, Math.Min(255, (int)(value * 255)));
        /// <summary>
        /// Smoothstep: clamps the position between lo and hi to 0..1, then eases it with t²(3 -
        /// 2t).
        /// </summary>
        static float Smooth(float lo, float hi, float value)
        {
            float t = Math.Max(0, Math.Min(1, (value - lo) / (hi - lo)));
            return t * t * (3 - 2 * t);
        }
        static float Hash(int x, int y)
        {
            // Overflow wraps on purpose here. The last 16 bits become a value from 0 to 1.
            unchecked
            {
                int hash = x * 374761393 + y * 668265263 + 173;
                hash = (hash ^ (int)((uint)hash >> 13)) * 1274126177;
                return (float)((uint)(hash ^ (int)((uint)hash >> 16)) % 65536) / 65535f;
            }
        }
        /// <summary>
        /// Value noise: the four lattice hashes around the point are blended with smoothstep
        /// weights, giving a continuous result between 0 and 1.
        /// </summary>
        static float Noise(float x, float z)
        {
            int ix = (int)Math.Floor(x), iz = (int)Math.Floor(z);
            float fx = x - ix, fz = z - iz;
            fx = fx * fx * (3 - 2 * fx);
            fz = fz * fz * (3 - 2 * fz);
            float a = Hash(ix, iz) + (Hash(ix + 1, iz) - Hash(ix, iz)) * fx;
            float b = Hash(ix, iz + 1) + (Hash(ix + 1, iz + 1) - Hash(ix, iz + 1)) * fx;
            return a + (b - a) * fz;
        }
    }
}
