/*
 * Builds deterministic art data for the Trial arena. This covers a list of stone placements, flat
 * mesh arrays of xyz triples, uv pairs and index triples for the backdrop and the three stone
 * variants, and an RGBA ground texture. All variation comes from the stateless Hash, Noise and
 * Smooth helpers, so repeated calls yield the same data.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Beyond.Core {
    /// <summary>
    /// Variant selects which Stone mesh (0 to 2) a placement uses.
    /// </summary>
    public readonly struct TrialStone {
        public readonly float X, Z, Width, Height, Depth, Yaw;
        public readonly int Variant;
        public TrialStone(float x, float z, float width, float height, float depth, float yaw, int variant) {
            X = x;
            Z = z;
            Width = width;
            Height = height;
            Depth = depth;
            Yaw = yaw;
            Variant = variant;
        }
    }

    /// <summary>Separate vertex, UV and triangle arrays of a mesh.</summary>
    public sealed class TrialArtMesh {
        /// <summary>
        /// Vertices holds three floats per vertex and Uv holds two. Triangles indexes vertices in
        /// groups of three.
        /// </summary>
        public float[] Vertices { get; }
        public float[] Uv { get; }
        public int[] Triangles { get; }
        public TrialArtMesh(float[] vertices, float[] uv, int[] triangles) {
            Vertices = vertices;
            Uv = uv;
            Triangles = triangles;
        }
    }

    /// <summary>Deterministic stone shapes and moss ground texture for the Trial arena.</summary>
    public static class TrialArenaArt {
        /// <summary>
        /// Spread over the 100 m arena width, each texel covers about 0.098 m.
        /// </summary>
        public const int TextureSize = 1024;
        public const int SmokeLimit = 320;
        public const float SmokeLifetime = 18f;
        /// <summary>
        /// The arena radius in metres, used by the ground mapping, the backdrop drop and the
        /// placements.
        /// </summary>
        public const float Radius = 50f;

        /// <summary>The backdrop drops 0.12 per unit beyond the arena radius.</summary>
        public static float BackdropHeight(float radius) => -0.35f - Math.Max(0, radius - Radius) * .12f;
        /// <summary>
        /// Returns 27 placements. There are 18 ring stones at 55, 56.7 or 58.4 m with a small
        /// angular wobble, one companion beside every third ring stone (6 in all) at a 0.065 rad
        /// offset and 3 m farther out, and three tall stones near (0, 60).
        /// </summary>
        public static TrialStone[] Stones() {
            var stones = new List<TrialStone>();
            for (int i = 0; i < 18; i++) {
                double angle = i * Math.PI * 2 / 18 + .045 * Math.Sin(i * 3.7);
                float distance = 55f + i % 3 * 1.7f;
                float width = 3 + i % 4 * .65f;
                float depth = 2.6f + i % 3 * .7f;
                stones.Add(new TrialStone((float)Math.Sin(angle) * distance, (float)Math.Cos(angle) * distance, width,
                    2.8f + i % 5 * .85f, depth, i * 71, i % 3));
                if (i % 3 == 0) stones.Add(new TrialStone((float)Math.Sin(angle + .065) * (distance + 3), (float)Math.Cos(angle + .065) * (distance + 3),
                    3.3f, 1.5f, 2.7f, i * 37, 2));
            }
            stones.Add(new TrialStone(-6f, 59f, 3.1f, 7.4f, 2.7f, -13f, 0));
            stones.Add(new TrialStone(0f, 61f, 3.8f, 10.2f, 3.2f, 7f, 1));
            stones.Add(new TrialStone(6.5f, 59.5f, 2.7f, 6.3f, 2.6f, 24f, 2));
            return stones.ToArray();
        }
        /// <summary>Returns opaque RGBA rows of the 1024x1024 ground texture spanning the 100 m arena.</summary>
        public static byte[] Ground(CancellationToken cancellation = default) {
            // Four bytes per texel give 4,194,304 bytes in total.
            byte[] pixels = new byte[TextureSize * TextureSize * 4];
            for (int row = 0; row < TextureSize; row++) {
                // Cancellation is checked once per row, not per texel.
                cancellation.ThrowIfCancellationRequested();
                for (int column = 0; column < TextureSize; column++) {
                    // The texel centre maps to world space. Column 0 gives 0.5 / 1024 × 100 − 50 ≈
                    // −49.95.
                    float x = (column + .5f) / TextureSize * 100f - Radius, z = (row + .5f) / TextureSize * 100f - Radius;
                    float broad = Noise(x * .22f, z * .22f), grain = Hash(column, row);
                    var distance = (float)Math.Sqrt(x * x + z * z);
                    // Cracks follow the joins of distorted Voronoi cells.
                    float cellX = x / 4.8f + Noise(x * .14f, z * .14f) * .65f, cellZ = z / 4.8f + Noise(z * .15f, x * .15f) * .65f;
                    // Noise-distorted coordinates fall on a 4.8 m cell grid. Each cell's feature
                    // point is hashed to between 0.15 and 0.85 of the cell, so checking the 3×3
                    // neighbourhood finds the two closest points.
                    int baseX = (int)Math.Floor(cellX), baseZ = (int)Math.Floor(cellZ);
                    float nearest = 100, second = 100;
                    for (int o = -1; o <= 1; o++)
                        for (int q = -1; q <= 1; q++) {
                            float px = baseX + q + .15f + Hash(baseX + q, baseZ + o) * .7f - cellX, pz = baseZ + o + .15f + Hash(baseZ + o + 917, baseX + q) * .7f - cellZ;
                            float distanceSquared = px * px + pz * pz;
                            // The nearest and second-nearest squared distances are tracked; both
                            // start at 100 so any real cell replaces them.
                            if (distanceSquared < nearest) {
                                second = nearest;
                                nearest = distanceSquared;
                            } else if (distanceSquared < second) second = distanceSquared;
                        }
                    // Cracks form where the two distances nearly match, which is along cell
                    // borders. A gap of 0.012 or less gives full crack, and 0.1 or more gives
                    // none.
                    float crack = 1 - Smooth(.012f, .1f, second - nearest);
                    float moss = Smooth(.52f, .84f, Noise(x * .47f + 31, z * .47f));
                    float value = .29f + broad * .14f + (grain - .5f) * .055f + moss * .055f - crack * .115f;
                    float angle = (float)Math.Atan2(z, x);
                    float sunspot = Smooth(.28f, .64f, Noise(x * 1.3f, z * 1.3f));
                    // The sun ring peaks at 10.8 m from the centre. Sin(8 × angle) is zero at 16
                    // angles, which gives 16 thin radial beams between about 8.8 and 10.6 m, both
                    // masked by the sunspot noise.
                    float sunRing = (1 - Smooth(.08f, .24f, Math.Abs(distance - 10.8f))) * sunspot;
                    float sunBeam = (1 - Smooth(.025f, .055f, Math.Abs((float)Math.Sin(angle * 8)))) * Smooth(8.8f, 9.3f, distance) *
                        (1 - Smooth(10.2f, 10.6f, distance)) * sunspot;
                    float sun = Math.Max(sunRing, sunBeam) * .105f;
                    int index = (row * TextureSize + column) * 4;
                    // Red, green and blue weight the sun differently to tint it. Byte clamps each
                    // channel.
                    pixels[index] = Byte(value + sun);
                    pixels[index + 1] = Byte(value * .97f + sun * .8f);
                    pixels[index + 2] = Byte(value * .99f + sun * .57f);
                    pixels[index + 3] = 255;
                }
            }
            return pixels;
        }
        /// <summary>
        /// Three rings of 128 vertices sit at 49.9, 62 and 82 m, with heights from BackdropHeight
        /// of −0.35, −1.79 and −4.19. UVs repeat every 7 m.
        /// </summary>
        public static TrialArtMesh Backdrop() {
            var vertices = new List<float>(); var uv = new List<float>(); var triangles = new List<int>();
            for (int ring = 0; ring < 3; ring++)
                for (int i = 0; i < 128; i++) {
                    double angle = i * Math.PI * 2 / 128;
                    float distance = ring == 0 ? 49.9f : ring == 1 ? 62 : 82;
                    float x = (float)Math.Cos(angle) * distance, z = (float)Math.Sin(angle) * distance;
                    vertices.AddRange(new[] { x, BackdropHeight(distance), z });
                    uv.AddRange(new[] { x / 7, z / 7 });
                }
            for (int ring = 0; ring < 2; ring++)
                for (int i = 0; i < 128; i++) {
                    // Each quad joins a ring to the next one out, and (i + 1) % 128 closes the
                    // loop. Two bands of 128 quads give 512 triangles.
                    int a = ring * 128 + i, b = ring * 128 + (i + 1) % 128, c = a + 128, d = b + 128;
                    triangles.AddRange(new[] { a, b, c, b, d, c });
                }
            return new TrialArtMesh(vertices.ToArray(), uv.ToArray(), triangles.ToArray());
        }
        /// <summary>
        /// Builds a stone about one unit tall from 4 rings of 10 vertices. Vertex 9 repeats the
        /// position of seam 0 but carries u = 2.5, so the texture wraps around the seam.
        /// </summary>
        public static TrialArtMesh Stone(int variant) {
            if (variant < 0 || variant > 2) throw new ArgumentOutOfRangeException(nameof(variant));
            var vertices = new List<float>(); var uv = new List<float>(); var triangles = new List<int>();
            for (int ring = 0; ring < 4; ring++)
                for (int i = 0; i <= 9; i++) {
                    int seam = i % 9;
                    double angle = seam * Math.PI * 2 / 9;
                    // Each ring radius is scaled by a per-seam factor between 0.86 and 1.08. The
                    // top ring is also lowered by up to 0.15.
                    float radius = (ring == 2 ? .40f : ring == 1 ? .50f : ring == 0 ? .48f : .24f) * (.86f + Hash(seam + variant * 31, ring) * .22f);
                    float height = ring / 3f - (ring == 3 ? Hash(seam, variant + 19) * .15f : 0);
                    // Lean grows with the square of the height. Variant 0 shifts toward −x,
                    // variant 1 stays upright and variant 2 shifts toward +x.
                    float lean = height * height * (variant - 1) * .12f;
                    vertices.AddRange(new[] { (float)Math.Cos(angle) * radius + lean, height, (float)Math.Sin(angle) * radius });
                    uv.AddRange(new[] { i / 9f * 2.5f, height * 3 });
                }
            for (int ring = 0; ring < 3; ring++)
                for (int i = 0; i < 9; i++) {
                    // The ring stride is 10 because each ring includes the seam duplicate.
                    int a = ring * 10 + i, b = a + 1, c = a + 10, d = c + 1;
                    triangles.AddRange(new[] { a, c, b, b, c, d });
                }
            // The cap centres are vertex 40 at the bottom and vertex 41 at height 0.9. The fans
            // use ring 0 (vertices 0–9) and ring 3 (vertices 30–39), with opposite winding.
            int bottom = vertices.Count / 3; vertices.AddRange(new float[] { 0, 0, 0 }); uv.AddRange(new[] { .5f, .5f });
            int top = vertices.Count / 3; vertices.AddRange(new float[] { (variant - 1) * .1f, .9f, 0 }); uv.AddRange(new[] { .5f, .5f });
            for (int i = 0; i < 9; i++) {
                triangles.AddRange(new[] { bottom, i, i + 1 });
                int o = 30 + i; triangles.AddRange(new[] { top, o + 1, o });
            }
            return new TrialArtMesh(vertices.ToArray(), uv.ToArray(), triangles.ToArray());
        }
        /// <summary>Fades in over 3 m beyond 0.55 of the stone size.</summary>
        public static float CameraFade(float distance, float size) {
            // For a size of 4 the radius is 2.2, so the fade returns 0 at 2.2 m or closer and 1 at
            // 5.2 m or farther.
            float radius = size * .55f;
            return Smooth(radius, radius + 3, distance);
        }
        /// <summary>
        /// The value is truncated toward zero and clamped to the range 0 to 255.
        /// </summary>
        static byte Byte(float value) => (byte)Math.Max(0, Math.Min(255, (int)(value * 255)));
        /// <summary>
        /// A smoothstep on the clamped fraction of the way from lo to hi. The callers always pass
        /// hi greater than lo.
        /// </summary>
        static float Smooth(float lo, float hi, float value) {
            float t = Math.Max(0, Math.Min(1, (value - lo) / (hi - lo)));
            return t * t * (3 - 2 * t);
        }
        /// <summary>
        /// Mixes two integers into a float from 0 to 1. The modulo and the division by 65535 let it
        /// reach exactly 1. Arithmetic wraps in the unchecked block.
        /// </summary>
        static float Hash(int x, int y) {
            unchecked {
                uint r = (uint)(x * 374761393 + y * 668265263 + 173);
                r = (r ^ (r >> 13)) * 1274126177;
                return ((r ^ (r >> 16)) % 65536) / 65535f;
            }
        }
        /// <summary>
        /// Value noise bilinearly blends the hashes at the four surrounding integer lattice points,
        /// using smoothstep-eased fractions.
        /// </summary>
        static float Noise(float x, float z) {
            int floorX = (int)Math.Floor(x), floorZ = (int)Math.Floor(z);
            float fx = x - floorX, fz = z - floorZ;
            fx = fx * fx * (3 - 2 * fx); fz = fz * fz * (3 - 2 * fz);
            float low = Hash(floorX, floorZ) + (Hash(floorX + 1, floorZ) - Hash(floorX, floorZ)) * fx;
            float high = Hash(floorX, floorZ + 1) + (Hash(floorX + 1, floorZ + 1) - Hash(floorX, floorZ + 1)) * fx;
            return low + (high - low) * fz;
        }
    }
}
