/*
 * Builds mesh data as flat arrays of xyz positions, uv pairs and triangle indices into the vertex
 * list. Surface is a flat 32 by 40 quad grid spanning 2.98 by 3.84 units, centred on the origin at
 * z .015. Strand is a thin tube swept around an ellipse, one of three strands each turned a third
 * of a revolution. Pulse is a slow scale wobble around 1.
 */
using System;

namespace Beyond.Core
{
    public static class CosmicPortalGeometry
    {
        public const int Segments = 256;
        public const int Sides = 6;
        public const int RimParticles = 128;
        public const int MistParticles = 48;
        public const int StarParticles = 64;

        public static (float[] Positions, int[] Indices, float[] Uvs) Surface()
        {
            const int columns = 32;
            const int rows = 40;
            var positions = new float[(columns + 1) * (rows + 1) * 3];
            var uvs = new float[(columns + 1) * (rows + 1) * 2];
            var indices = new int[columns * rows * 6];
            var n = 0;
            for (var y = 0; y <= rows; y++)
            {
                for (var x = 0; x <= columns; x++)
                {
                    var i = y * (columns + 1) + x;
                    var u = x / (float)columns;
                    var v = y / (float)rows;
                    positions[i * 3] = (u - .5f) * 2.98f;
                    positions[i * 3 + 1] = (v - .5f) * 3.84f;
                    positions[i * 3 + 2] = .015f;
                    uvs[i * 2] = u;
                    uvs[i * 2 + 1] = v;
                    // The last row and column only supply vertices; each other vertex starts a
                    // quad with its right and upper neighbours, split into two triangles, giving
                    // 32·40·6 = 7680 indices.
                    if (x == columns || y == rows) continue;
                    var a = i;
                    var b = i + columns + 1;
                    foreach (var k in new[] { a, b + 1, a + 1, a, b, b + 1 })
                        indices[n++] = k;
                }
            }
            return (positions, indices, uvs);
        }

        /// <summary>
        /// Stays within 1 ± .033; non-finite time gives exactly 1, and the modulo bounds the sine
        /// argument.
        /// </summary>
        public static float Pulse(double seconds)
        {
            if (double.IsNaN(seconds) || double.IsInfinity(seconds)) return 1;
            var t = seconds % (2 * Math.PI * 100);
            return 1 + .025f * (float)Math.Sin(t * .7) + .008f * (float)Math.Sin(t * 2.13);
        }

        public static (float[] Positions, int[] Indices, float[] UVs) Strand(
            int strand, bool orbit = false)
        {
            // Only strands 0, 1 and 2 exist, and each is phase-shifted by 120 degrees.
            if (strand < 0 || strand > 2) throw new ArgumentOutOfRangeException(nameof(strand));
            const int rings = 6;
            var positions = new float[(Segments + 1) * (rings + 1) * 3];
            var uvs = new float[positions.Length / 3 * 2];
            var indices = new int[Segments * rings * 6];
            var phase = strand * Math.PI * 2 / 3;
            // Segment 256 repeats segment 0's position with u = 1, and ring 6 repeats ring 0 with
            // v = 1, so texture coordinates never jump back across a seam; 257·7 vertices in all.
            for (var segment = 0; segment <= Segments; segment++)
            {
                var t = segment / 256.0;
                var a = t * Math.PI * 2;
                // Orbit gives a plain 1.46 by 1.83 ellipse with a fixed .006 tube. Otherwise a
                // 1.27 by 1.65 ellipse wobbles in radius and z, and the tube radius varies between
                // .021 and .037.
                var sweep = orbit ? 0 :
                    .026 * Math.Sin(a * 7 + phase) + .014 * Math.Sin(a * 13 - phase);
                var cx = Math.Cos(a) * ((orbit ? 1.46 : 1.27) + sweep);
                var cy = Math.Sin(a) * ((orbit ? 1.83 : 1.65) + sweep);
                var cz = orbit ? 0 : .12 * Math.Sin(a * 3 + phase);
                var radius = orbit ? .006 : .021 + .016 * (.5 + .5 * Math.Sin(a * 11 + phase));
                for (var ring = 0; ring <= rings; ring++)
                {
                    var b = ring / (double)rings * Math.PI * 2;
                    var i = segment * (rings + 1) + ring;
                    // The tube's cross-section lies in the plane spanned by the outward radial
                    // direction (cos a, sin a) and z.
                    positions[i * 3] = (float)(cx + radius * Math.Cos(a) * Math.Cos(b));
                    positions[i * 3 + 1] = (float)(cy + radius * Math.Sin(a) * Math.Cos(b));
                    positions[i * 3 + 2] = (float)(cz + radius * Math.Sin(b));
                    uvs[i * 2] = (float)t;   // continuous along the strand
                    uvs[i * 2 + 1] = ring / (float)rings;
                }
            }
            var n = 0;
            for (var segment = 0; segment < Segments; segment++)
                for (var ring = 0; ring < rings; ring++)
                {
                    var a = segment * (rings + 1) + ring;
                    var b = a + rings + 1;
                    // Two triangles for each segment and ring quad, 256·6·6 = 9216 indices.
                    indices[n++] = a; indices[n++] = b; indices[n++] = a + 1;
                    indices[n++] = a + 1; indices[n++] = b; indices[n++] = b + 1;
                }
            return (positions, indices, uvs);
        }
    }
}
