/*
 * Builds the procedural parts of a quest portal and the fixed rules for quest previews and a
 * rescue encounter. QuestPortalArt derives everything from one oval outline: Surface fills it, Rim
 * and Frame follow its edge using EdgePoint normals, two RGBA textures shade them, and Collision
 * welds the surface into a closed two-layer solid and appends the frame. QuestPreviewPlan accepts
 * quests 1 to 3, builds a one-room plan for them, limits how many can be reserved at once and
 * accepts only plans that match that exact room. QuestRescuePlan holds a 36-actor roster with a
 * gap at the captive's index 12, an escort route and four content hashes, and it sets the layout
 * hash before computing them. QuestRescueAdmission must see 24 guard proofs in turn before
 * Complete can succeed, and any failed proof ends it for good.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Beyond.Core
{
    /// <summary>Pure procedural surface for the exact inspection quest portal.</summary>
    public static class QuestPortalArt
    {
        public const int Width = 1024;
        public const int Height = 1536;
        /// <summary>
        /// Flow's texture is 256 × 256 × 4 = 262,144 bytes; u = x / 256 stops one step short of 1,
        /// so the last column wraps onto column 0.
        /// </summary>
        public const int FlowSize = 256;
        public const int RimWidth = 128;
        public const int RimHeight = 32;
        public const int MaximumEncodedVistaBytes = 3145728;
        /// <summary>
        /// Surface has 48 × 8 cells, which gives 49 × 9 = 441 vertices and 768 triangles.
        /// </summary>
        public const int SurfaceRows = 48;
        public const int SurfaceColumns = 8;
        /// <summary>
        /// Rim and Frame sample the outline at 97 points, both ends included; Frame's bevel has six
        /// distinct profile points, stored as seven with the first repeated.
        /// </summary>
        public const int FrameSegments = 96;
        public const int FrameSides = 6;
        /// <summary>
        /// Half extents of the oval: Surface spans y from -1.61 to 1.61, and below the top bulge
        /// the width stays between 0.925 and 1.015 times HalfWidth.
        /// </summary>
        public const float HalfWidth = 1.13f;
        public const float HalfHeight = 1.61f;

        /// <summary>
        /// Alpha is domain-warped periodic noise and tiles seamlessly: shifting u or v by 1 shifts
        /// each warped coordinate by exactly 1, which after scaling moves each octave by its own
        /// period of 4, 8 or 16.
        /// </summary>
        public static byte[] Flow()
        {
            var pixels = new byte[FlowSize * FlowSize * 4];
            for (var y = 0; y < FlowSize; y++)
            {
                for (var x = 0; x < FlowSize; x++)
                {
                    var u = x / 256.0;
                    var v = y / 256.0;
                    // Each warp sine completes whole cycles per unit of u or v, so the distortion
                    // also repeats at the texture edges.
                    var warpedU = u + 0.15 * Math.Sin(v * Math.PI * 2.0) + 0.06 * Math.Sin(u * Math.PI * 4.0);
                    var warpedV = v + 0.13 * Math.Cos(u * Math.PI * 2.0) + 0.05 * Math.Sin(v * Math.PI * 6.0);
                    // The octave weights sum to 1 and each octave lies in [0, 1], so energy stays
                    // in [0, 1]; the 0.7 and -0.3 offsets shift the second octave's lattice
                    // without breaking its period.
                    var energy = PeriodicNoise(warpedU * 4.0, warpedV * 4.0, 4) * 0.62
                        + PeriodicNoise(warpedU * 8.0 + 0.7, warpedV * 8.0 - 0.3, 8) * 0.28
                        + PeriodicNoise(warpedU * 16.0, warpedV * 16.0, 16) * 0.10;
                    // Energy at or below 0.21 gives zero alpha; the maximum energy of 1 gives
                    // 0.79^1.18 × 0.65 ≈ 0.49, so alpha tops out near 126 of 255.
                    var line = Math.Pow(Math.Max(0.0, energy - 0.21), 1.18) * 0.65;
                    var offset = (y * FlowSize + x) * 4;
                    // RGB is constant, so only alpha carries the pattern; bytes go in R, G, B, A
                    // order at offset (y × 256 + x) × 4.
                    pixels[offset + 0] = 28;
                    pixels[offset + 1] = 206;
                    pixels[offset + 2] = 119;
                    pixels[offset + 3] = Byte(line);
                }
            }
            return pixels;
        }

        /// <summary>
        /// The alpha of this white strip is a horizontal ripple times a vertical fade; u never
        /// reaches 1 and the ripples complete 2 and 7 cycles, so the strip tiles horizontally.
        /// </summary>
        public static byte[] RimFlow()
        {
            var pixels = new byte[RimWidth * RimHeight * 4];
            for (var y = 0; y < RimHeight; y++)
            {
                // Dividing by RimHeight - 1 puts the first and last rows exactly at 0 and 1, where
                // sin(v·π) is zero or nearly so and Byte rounds alpha to 0.
                var v = y / (double)(RimHeight - 1);
                for (var x = 0; x < RimWidth; x++)
                {
                    var u = x / (double)RimWidth;
                    // The ripple stays between 0.45 and 0.99, so no column is fully transparent
                    // away from the top and bottom rows.
                    var line = 0.72 + 0.2 * Math.Sin(u * Math.PI * 4.0) + 0.07 * Math.Sin(u * Math.PI * 14.0);
                    var vertical = Math.Pow(Math.Max(0.0, Math.Sin(v * Math.PI)), 0.55);
                    var offset = (y * RimWidth + x) * 4;
                    pixels[offset + 0] = pixels[offset + 1] = pixels[offset + 2] = 255;
                    pixels[offset + 3] = Byte(line * vertical);
                }
            }
            return pixels;
        }

        /// <summary>Softened human-scaled oval; not a rectangular or perfectly parametric frame.</summary>
        public static float OutlineWidth(float normalizedHeight)
        {
            // Heights of 1 and above give zero width, which closes the oval at its apex; negative
            // heights take the full-width branch.
            if (normalizedHeight >= 1f)
            {
                return 0f;
            }

            var v = (double)normalizedHeight;
            // Width is flat below 66% of the height, then falls along an elliptical quarter to
            // zero at 1. Example: v = 0.83 gives (0.17 / 0.34)² = 0.25 and bulge √0.75 ≈ 0.866.
            var bulge = v < 0.66 ? 1.0 : Math.Sqrt(Math.Max(0.0, 1.0 - Math.Pow((v - 0.66) / 0.34, 2.0)));
            // The three sines add at most ±0.045 of wobble to the 0.97 base; OutlinePoint's smooth
            // form, used for EdgePoint's tangents, keeps only the sin(19v) term.
            var softening = 0.025 * Math.Sin(v * 19.0) + 0.012 * Math.Sin(v * 51.0) + 0.008 * Math.Sin(v * 111.0);
            return (float)(HalfWidth * Math.Max(0.0, bulge * (0.97 + softening)));
        }

        /// <summary>
        /// Sideways drift of the center line is at most 0.035 + 0.018 = 0.053; Surface and
        /// OutlinePoint both add it so they describe the same outline.
        /// </summary>
        public static float OutlineCenter(float normalizedHeight) =>
            (float)(0.035 * Math.Sin(normalizedHeight * 4.9) + 0.018 * Math.Sin(normalizedHeight * 16.7));

        /// <summary>
        /// Rows follow height and columns run from the row's left edge (u = 0) to its right edge (u
        /// = 1); vertex r × 9 + c sits at XYZ offset × 3 and UV offset × 2. inset scales x and y
        /// but not z, and the UVs use the unscaled x, so a shrunk copy keeps the same texture
        /// mapping.
        /// </summary>
        public static (float[] Vertices, int[] Triangles, float[] Uvs) Surface(float depth, float inset = 1f)
        {
            var vertices = new float[(SurfaceRows + 1) * (SurfaceColumns + 1) * 3];
            var uvs = new float[vertices.Length / 3 * 2];
            var triangles = new int[SurfaceRows * SurfaceColumns * 6];
            var t = 0;
            for (var r = 0; r <= SurfaceRows; r++)
            {
                for (var c = 0; c <= SurfaceColumns; c++)
                {
                    var u = c / (float)SurfaceColumns;
                    var v = r / (float)SurfaceRows;
                    // At the top row (v = 1) the width is 0, so all nine vertices meet at one
                    // point and the eight triangles with two corners on that row have zero area;
                    // Collision welds and drops them.
                    var outline = OutlineWidth(v);
                    var x = OutlineCenter(v) + (u * 2f - 1f) * outline;
                    var y = (v * 2f - 1f) * HalfHeight;
                    var vertex = r * (SurfaceColumns + 1) + c;
                    vertices[vertex * 3 + 0] = x * inset;
                    vertices[vertex * 3 + 1] = y * inset;
                    // Gentle cross-section keeps light grazing rather than flat-planar.
                    vertices[vertex * 3 + 2] = depth - 0.07f * (1f - Math.Abs(u * 2f - 1f)) * (float)Math.Sin(v * Math.PI);
                    // U projects x over the full oval width, so the center drift shows in the
                    // texture; V is simply the row fraction.
                    uvs[vertex * 2 + 0] = 0.5f + x / (HalfWidth * 2f);
                    uvs[vertex * 2 + 1] = v;
                    // The last row and column only supply vertices; every other vertex starts a
                    // cell of two triangles, where b is the same column one row up.
                    if (r == SurfaceRows || c == SurfaceColumns)
                    {
                        continue;
                    }
                    var a = vertex;
                    var b = vertex + SurfaceColumns + 1;
                    triangles[t++] = a;
                    triangles[t++] = b;
                    triangles[t++] = a + 1;
                    triangles[t++] = a + 1;
                    triangles[t++] = b;
                    triangles[t++] = b + 1;
                }
            }

            return (vertices, triangles, uvs);
        }

        /// <summary>
        /// A ribbon just outside the edge, running from the bottom of the right side over the apex
        /// and down to the bottom of the left side; the bottom stays open because fractions 0 and 1
        /// fall on opposite sides. Each sample puts five vertices along the outward normal.
        /// </summary>
        public static (float[] Vertices, int[] Triangles, float[] Uvs) Rim()
        {
            const int radialLength = 4;
            var vertices = new float[(FrameSegments + 1) * (radialLength + 1) * 3];
            var uvs = new float[vertices.Length / 3 * 2];
            var triangles = new int[FrameSegments * radialLength * 6];
            var t = 0;
            for (var segment = 0; segment <= FrameSegments; segment++)
            {
                var fraction = segment / (float)FrameSegments;
                var edge = EdgePoint(fraction);
                var angle = fraction * Math.PI * 2.0;
                // Half thickness varies from 0.013 to 0.025; with the 0.016 offset, the inner ring
                // dips slightly inside the edge wherever thickness exceeds 0.016.
                var thickness = 0.019 + 0.006 * Math.Sin(angle * 13.0);
                for (var radial = 0; radial <= radialLength; radial++)
                {
                    var v = radial / (float)radialLength;
                    var outward = 0.016f + (float)((v * 2f - 1f) * thickness);
                    var vertex = segment * (radialLength + 1) + radial;
                    vertices[vertex * 3 + 0] = edge.X + edge.OutX * outward;
                    vertices[vertex * 3 + 1] = edge.Y + edge.OutY * outward;
                    // Z stays near 0.09, with a small ripple around the loop and a 0.006 ridge on
                    // the middle ring.
                    vertices[vertex * 3 + 2] = 0.09f + 0.008f * (float)Math.Sin(angle * 7.0) + 0.006f * (float)Math.Sin(v * Math.PI);
                    // U repeats three times around the loop, which depends on RimFlow tiling
                    // horizontally; V runs 0 to 1 across the band, matching RimFlow's vertical
                    // fade, so both long edges are transparent.
                    uvs[vertex * 2 + 0] = fraction * 3f;
                    uvs[vertex * 2 + 1] = radial / (float)radialLength;
                    if (segment == FrameSegments || radial == radialLength)
                    {
                        continue;
                    }
                    var a = vertex;
                    var b = vertex + radialLength + 1;
                    triangles[t++] = a;
                    triangles[t++] = b;
                    triangles[t++] = a + 1;
                    triangles[t++] = a + 1;
                    triangles[t++] = b;
                    triangles[t++] = b + 1;
                }
            }

            return (vertices, triangles, uvs);
        }

        /// <summary>
        /// Sweeps the bevel profile along the same open loop as Rim. Vertex index is segment × 7 +
        /// side, a layout that FrameShade and the cap fans depend on; side 6 repeats side 0's
        /// position so the profile closes with its own seam vertex.
        /// </summary>
        public static (float[] Vertices, int[] Triangles, float[] Uvs) Frame()
        {
            var vertices = new float[(FrameSegments + 1) * (FrameSides + 1) * 3];
            var uvs = new float[vertices.Length / 3 * 2];
            var triangles = new List<int>(FrameSegments * FrameSides * 6);
            for (var segment = 0; segment <= FrameSegments; segment++)
            {
                var fraction = segment / (float)FrameSegments;
                var edge = EdgePoint(fraction);
                var angle = fraction * Math.PI * 2.0;
                // These vary per sample so the outer shoulder widens and rises unevenly:
                // outwardLight stays within 0.12 ± 0.055 and outerLight within 0.123 ± 0.037.
                var outwardLight = (float)(0.12 + 0.028 * Math.Sin(angle * 5.0) + 0.018 * Math.Sin(angle * 13.0) + 0.009 * Math.Sin(angle * 31.0));
                var outerLight = (float)(0.123 + 0.025 * Math.Sin(angle * 7.0) + 0.012 * Math.Sin(angle * 23.0));
                for (var side = 0; side <= FrameSides; side++)
                {
                    // Clockwise setback bevel: a short depth split, angled inner
                    // plane, lit outer shoulder, then a crisp drop to the wall.
                    var wrappedSide = side % FrameSides;
                    // Profile as (outward, depth), with mean light values: side 0 (-0.02, 0.018),
                    // 1 (0.014, 0.084), 2 about (0.061, 0.123), 3 about (0.12, 0.052), 4 about
                    // (0.103, -0.082), 5 (-0.014, -0.065).
                    var outward = wrappedSide == 0 ? -0.02f
                        : wrappedSide == 1 ? 0.014f
                        : wrappedSide == 2 ? outwardLight * 0.51f
                        : wrappedSide == 3 ? outwardLight
                        : wrappedSide == 4 ? outwardLight * 0.86f
                        : -0.014f;
                    var depth = wrappedSide == 0 ? 0.018f
                        : wrappedSide == 1 ? 0.084f
                        : wrappedSide == 2 ? outerLight
                        : wrappedSide == 3 ? 0.052f
                        : wrappedSide == 4 ? -0.082f
                        : -0.065f;
                    var vertex = segment * (FrameSides + 1) + side;
                    vertices[vertex * 3 + 0] = edge.X + edge.OutX * outward;
                    vertices[vertex * 3 + 1] = edge.Y + edge.OutY * outward;
                    vertices[vertex * 3 + 2] = depth;
                    // UVs project the final x and y onto a fixed 2.6 by 3.56 rectangle and are
                    // clamped, so any point outside it samples the edge texels.
                    uvs[vertex * 2 + 0] = Clamp(0.5f + vertices[vertex * 3 + 0] / 2.6f);
                    uvs[vertex * 2 + 1] = Clamp(0.5f + vertices[vertex * 3 + 1] / 3.56f);

                    if (segment == FrameSegments || side == FrameSides)
                    {
                        continue;
                    }
                    var a = vertex;
                    var b = a + FrameSides + 1;
                    triangles.Add(a);
                    triangles.Add(a + 1);
                    triangles.Add(b);
                    triangles.Add(a + 1);
                    triangles.Add(b + 1);
                    triangles.Add(b);
                }
            }

            // Caps close the bevel profile at both ends of the loop.
            for (var side = 1; side < FrameSides - 1; side++)
            {
                // Sides 1 to 4 give four fan triangles from side 0, enough to cover the six-point
                // profile; the end cap uses the same sides of segment 96 (base 672) with opposite
                // winding, since it faces the other way along the loop.
                triangles.Add(0);
                triangles.Add(side + 1);
                triangles.Add(side);
                var lastProfile = FrameSegments * (FrameSides + 1);
                triangles.Add(lastProfile);
                triangles.Add(lastProfile + side);
                triangles.Add(lastProfile + side + 1);
            }

            return (vertices, triangles.ToArray(), uvs);
        }

        /// <summary>Frame bevel tone per vertex, from recessed to fully outer-lit.</summary>
        public static float FrameShade(int vertex)
        {
            // This only means something for Frame's index layout: vertex 9 is segment 1, side 2,
            // the fully lit shoulder at 1.0. Sides 0 and 6 share 0.36 because they are the same
            // profile point.
            var side = vertex % (FrameSides + 1);
            return side == 0 || side == FrameSides ? 0.36f
                : side == 1 ? 0.76f
                : side == 2 ? 1f
                : side == 3 ? 0.68f
                : 0.29f;
        }

        /// <summary>
        /// The tangent comes from the smooth outline 0.0001 either side of t, clamped to [0, 1],
        /// and is rotated to (ty, -tx), which points right on the right side and left on the left.
        /// Example: at t = 0.5 the two samples nearly mirror across the center line, so the tangent
        /// is almost horizontal and the normal is about (0, 1).
        /// </summary>
        private static (float X, float Y, float OutX, float OutY) EdgePoint(float t)
        {
            var p = OutlinePoint(t);
            var before = OutlinePoint(Math.Max(0f, t - 0.0001f), true);
            var after = OutlinePoint(Math.Min(1f, t + 0.0001f), true);
            var tx = after.X - before.X;
            var ty = after.Y - before.Y;
            var length = (float)Math.Sqrt(tx * tx + ty * ty);
            return (p.X, p.Y, ty / length, -tx / length);
        }

        private static float Clamp(float value) => Math.Max(0f, Math.Min(1f, value));

        /// <summary>
        /// Surface vertices are welded on coordinates rounded to millionths, which merges the nine
        /// top-row vertices into one, then copied with z lowered by 0.05 to form a second layer at
        /// index + surfaceCount. The UV array is all zeros, sized to match the vertex count.
        /// </summary>
        public static (float[] Vertices, int[] Triangles, float[] Uvs) Collision()
        {
            var surface = Surface(0.025f);
            var rawVertices = new List<float>();
            var triangles = new List<int>();
            var indexByVertex = new Dictionary<(int X, int Y, int Z), int>();

            var remappedSurface = new int[surface.Vertices.Length / 3];
            for (var i = 0; i < remappedSurface.Length; i++)
            {
                var source = i * 3;
                var x = surface.Vertices[source];
                var y = surface.Vertices[source + 1];
                var z = surface.Vertices[source + 2];
                // Rounding to 1e-6 turns nearly equal floats into exact integer keys; int keys
                // hold coordinates up to about 2,147 units, far beyond this mesh.
                var key = ((int)Math.Round(x * 1000000f), (int)Math.Round(y * 1000000f), (int)Math.Round(z * 1000000f));
                if (!indexByVertex.TryGetValue(key, out var index))
                {
                    index = rawVertices.Count / 3;
                    indexByVertex.Add(key, index);
                    rawVertices.Add(x);
                    rawVertices.Add(y);
                    rawVertices.Add(z);
                }
                remappedSurface[i] = index;
            }
            var surfaceCount = rawVertices.Count / 3;
            // The copy keeps the welded order, so vertex i and i + surfaceCount are always the
            // same point on the two layers.
            for (var i = 0; i < surfaceCount; i++)
            {
                rawVertices.Add(rawVertices[i * 3]);
                rawVertices.Add(rawVertices[i * 3 + 1]);
                rawVertices.Add(rawVertices[i * 3 + 2] - 0.05f);
            }
            var edges = new Dictionary<(int Low, int High), (int Count, int Outer, int Inner)>();

            // Edges are keyed by sorted endpoints so both directions count together; the value
            // keeps the direction of the latest use, which for a border edge is its only use.
            void AddEdge(int outer, int inner)
            {
                var key = outer < inner ? (outer, inner) : (inner, outer);
                edges.TryGetValue(key, out var edge);
                edges[key] = (edge.Count + 1, outer, inner);
            }

            for (var i = 0; i < surface.Triangles.Length; i += 3)
            {
                // Reading indices 0, 2, 1 reverses Surface's winding for the first layer, and the
                // second layer reverses it again, so the two layers face opposite ways.
                var a = remappedSurface[surface.Triangles[i]];
                var b = remappedSurface[surface.Triangles[i + 2]];
                var c = remappedSurface[surface.Triangles[i + 1]];
                // Triangles that welding collapsed, the eight top-row ones, are skipped so they
                // neither enter the mesh nor count toward edges.
                if (a == b || b == c || c == a)
                {
                    continue;
                }
                triangles.Add(a);
                triangles.Add(b);
                triangles.Add(c);
                triangles.Add(a + surfaceCount);
                triangles.Add(c + surfaceCount);
                triangles.Add(b + surfaceCount);
                AddEdge(a, b);
                AddEdge(b, c);
                AddEdge(c, a);
            }
            // Edges used by a single triangle are stitched to the lower shell so
            // that the collider is closed.
            foreach (var edge in edges.Values)
            {
                // Count 1 marks the border of the welded sheet, and each such edge gets a quad
                // joining the two layers; interior edges have count 2 and get none.
                if (edge.Count != 1)
                {
                    continue;
                }
                var a = edge.Outer;
                var b = edge.Inner;
                triangles.Add(b);
                triangles.Add(a);
                triangles.Add(a + surfaceCount);
                triangles.Add(b);
                triangles.Add(a + surfaceCount);
                triangles.Add(b + surfaceCount);
            }

            // The frame bevel joins the collider as well.
            var frame = Frame();
            // The frame uses its own dictionary, so its vertices merge only with each other, such
            // as side 6 onto side 0 of each segment, and never with the surface layers.
            var frameVertexByRawIndex = new Dictionary<(int X, int Y, int Z), int>();
            var remappedFrame = new int[frame.Vertices.Length / 3];
            for (var i = 0; i < remappedFrame.Length; i++)
            {
                var source = i * 3;
                var x = frame.Vertices[source];
                var y = frame.Vertices[source + 1];
                var z = frame.Vertices[source + 2];
                var key = ((int)Math.Round(x * 1000000f), (int)Math.Round(y * 1000000f), (int)Math.Round(z * 1000000f));
                if (!frameVertexByRawIndex.TryGetValue(key, out var index))
                {
                    index = rawVertices.Count / 3;
                    frameVertexByRawIndex.Add(key, index);
                    rawVertices.Add(x);
                    rawVertices.Add(y);
                    rawVertices.Add(z);
                }
                remappedFrame[i] = index;
            }
            // Frame triangles keep their own winding and are added as one layer, with no offset
            // copy and no border stitching.
            for (var i = 0; i < frame.Triangles.Length; i += 3)
            {
                var a = remappedFrame[frame.Triangles[i]];
                var b = remappedFrame[frame.Triangles[i + 1]];
                var c = remappedFrame[frame.Triangles[i + 2]];
                if (a == b || b == c || c == a)
                {
                    continue;
                }
                triangles.Add(a);
                triangles.Add(b);
                triangles.Add(c);
            }

            return (rawVertices.ToArray(), triangles.ToArray(), new float[rawVertices.Count / 3 * 2]);
        }

        /// <summary>
        /// Value noise whose lattice wraps every period cells, so shifting x or y by period returns
        /// the same value. Wrap also handles negative cells, e.g. -1 with period 4 gives 3.
        /// </summary>
        private static double PeriodicNoise(double x, double y, int period)
        {
            int Wrap(int value) => ((value % period) + period) % period;
            var ix = (int)Math.Floor(x);
            var iy = (int)Math.Floor(y);
            var fx = x - ix;
            var fy = y - iy;
            // The smoothstep weight 3f² - 2f³ flattens the blend at lattice points, and the result
            // stays between the smallest and largest of the four corner hashes.
            fx = fx * fx * (3.0 - 2.0 * fx);
            fy = fy * fy * (3.0 - 2.0 * fy);
            return Lerp(
                Lerp(Hash(Wrap(ix), Wrap(iy)), Hash(Wrap(ix + 1), Wrap(iy)), fx),
                Lerp(Hash(Wrap(ix), Wrap(iy + 1)), Hash(Wrap(ix + 1), Wrap(iy + 1)), fx),
                fy);
        }

        private static double Hash(int x, int y)
        {
            // The multiplications rely on int arithmetic wrapping on overflow; dividing the final
            // unsigned value by 2^32 - 1 puts the result in [0, 1].
            var n = x * 374761393 + y * 668265263;
            n = (n ^ (int)((uint)n >> 13)) * 1274126177;
            return (uint)(n ^ (int)((uint)n >> 16)) / 4294967295.0;
        }

        private static double Lerp(double a, double b, double t) => a + (b - a) * t;

        /// <summary>
        /// Rounds to the nearest byte and clamps: 0.5 gives 128 and -0.2 gives 0.
        /// </summary>
        private static byte Byte(double x) => (byte)Math.Max(0, Math.Min(255, (int)(x * 255.0 + 0.5)));

        /// <summary>
        /// Fractions 0 to 0.5 climb the right side from bottom to apex and 0.5 to 1 descend the
        /// left side, with height read as 0→1→0. Example: 0.25 and 0.75 both give height 0.5 and y
        /// = 0, on opposite sides of one center. The smooth form omits OutlineWidth's clamps and
        /// two highest sines.
        /// </summary>
        internal static (float X, float Y) OutlinePoint(float fraction, bool smooth = false)
        {
            var normalized = fraction <= 0.5f ? fraction * 2f : (1f - fraction) * 2f;
            var side = fraction <= 0.5f ? 1f : -1f;
            var bulge = normalized < 0.66f ? 1.0 : Math.Sqrt(Math.Max(0.0, 1.0 - Math.Pow((normalized - 0.66) / 0.34, 2.0)));
            var width = smooth ? (float)(HalfWidth * bulge * (0.97 + 0.025 * Math.Sin(normalized * 19f))) : OutlineWidth(normalized);
            return (OutlineCenter(normalized) + width * side, (normalized * 2f - 1f) * HalfHeight);
        }
    }

    public static class QuestPreviewPlan
    {
        public const int Revision = 1;
        /// <summary>
        /// Quests 1 to 3 are valid, and at most two can be held at once, the requested one
        /// included.
        /// </summary>
        public const int MaximumQuest = 3;
        public const int MaximumConcurrent = 2;
        public const string EntryPrefab = "Beyond_Rift_Room_EntrySanctum";
        public const float FootprintHalfExtent = 220f;
        public const float FootprintMinimumHeight = -32f;

        public static bool ValidQuest(int quest) => quest >= 1 && quest <= MaximumQuest;

        /// <summary>Exact single-room inspection plan for a quest preview.</summary>
        public static RiftPlan Create(int quest)
        {
            // Out-of-range quests throw. Apart from the quest number the plan is fixed: one entry
            // room at the origin with no rotation, no links and revision 1. TryValidate returns
            // this same plan once its inputs match.
            if (!ValidQuest(quest))
            {
                throw new ArgumentOutOfRangeException(nameof(quest));
            }

            var frozen = new AtlasSnapshot(Array.Empty<string>(), AtlasAffixFocus.Lightning, "beyond-atlas-7");
            return new RiftPlan(
                new RiftRequest(
                    0u,
                    1,
                    frozen,
                    0,
                    0,
                    0,
                    0,
                    0,
                    0,
                    quest,
                    0,
                    null,
                    0,
                    0),
                new[]
                {
                    new RiftRoom(0, 0, 0, EntryPrefab, 0, RiftRoomRole.Entry)
                },
                Array.Empty<RiftLink>(),
                Revision,
                0,
                0,
                false);
        }

        /// <summary>
        /// The counter reaches MaximumConcurrent at the second non-zero entry, so only one other
        /// quest may be occupied. Example: quest 1 with {0, 2} is allowed, but {2, 3} fails at 3; a
        /// duplicate of the requested quest or an invalid non-zero entry also fails.
        /// </summary>
        public static bool CanReserve(int quest, IEnumerable<int> occupiedQuests)
        {
            if (!ValidQuest(quest) || occupiedQuests == null)
            {
                return false;
            }
            var count = 0;
            foreach (var occupied in occupiedQuests)
            {
                if (occupied == 0)
                {
                    continue;
                }
                if (!ValidQuest(occupied) || occupied == quest || ++count >= MaximumConcurrent)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Accepts only the exact preview shape: a valid quest, one room equal field by field to
        /// Create's entry room, and no links. reason is set before the checks so every false return
        /// carries it and is cleared on success; other request fields are not compared.
        /// </summary>
        internal static bool TryValidate(RiftRequest request, IEnumerable<RiftRoom> rooms, IEnumerable<RiftLink> links, out RiftPlan plan, out string reason)
        {
            plan = null;
            reason = "Quest inspection differs from its exact authored plan.";
            if (!ValidQuest(request.QuestPreview))
            {
                return false;
            }
            using (var room = rooms.GetEnumerator())
            {
                // The trailing MoveNext rejects any second room.
                if (!room.MoveNext() || room.Current.Index != 0 || room.Current.X != 0 || room.Current.Z != 0 || room.Current.Prefab != EntryPrefab || room.Current.QuarterTurns != 0 || room.Current.Role != RiftRoomRole.Entry || room.MoveNext())
                {
                    return false;
                }
            }
            using (var link = links.GetEnumerator())
            {
                if (link.MoveNext())
                {
                    return false;
                }
            }

            plan = Create(request.QuestPreview);
            reason = "";
            return true;
        }
    }

    /// <summary>
    /// Exact authored rescue encounter: its guards, escort route and the
    /// content hashes that bind them to a second-mine layout.
    /// </summary>
    public sealed class QuestRescuePlan
    {
        /// <summary>
        /// These strings feed HashFamily along with the prefab, tier, level, modifier and guard
        /// counts, birth interval and jailer values below; changing any of them changes the content
        /// hashes and stored hashes stop matching.
        /// </summary>
        public const string Revision = "last-ember-rescue-1-native-escort";
        public const string JailerBudgetRevision = "last-ember-rescue-jailer-1-million";
        public const string CavePackRevision = "last-ember-rescue-cave-pack-1";
        public const string DensityRevision = "last-ember-rescue-dense-return-1";
        public const string NpcPrefab = "mellarel.beyond.quest.rescued_dverger";

        public const int Tier = 10;
        public const int NativeLevel = 2;
        public const int ModifierCount = 0;
        public const int GuardCount = 24;
        public const int AmbushCount = 12;
        public const int EnemyCount = GuardCount + AmbushCount;
        public const int LivingLimit = EnemyCount + 1;
        // The captive sits between the original guards and the added ones and
        // is excluded from the enemy index range.
        public const int CaptiveActorIndex = 12;
        /// <summary>
        /// With FirstReinforcementIndex = 25 and ActorIndexLimit = 37, the initial guards are
        /// indices 0-11 and 13-24 (24 in all) and the reinforcements are 25-36 (12).
        /// </summary>
        public const int FirstReinforcementIndex = GuardCount + 1;
        public const int ActorIndexLimit = FirstReinforcementIndex + AmbushCount;
        public const int JailerIndex = 5;
        public const int JailerModifierCount = 2;
        public const float JailerMaximumHealth = 1000000f;
        public const double BirthInterval = 0.6;
        public const float CageX = 0f;
        public const float CageZ = 140f;
        public const float EscortDistance = 24f;
        public const float ArrivalDistance = 3f;
        /// <summary>
        /// Each extra actor takes index all.Count + 1, so the first gets 13 and the last 36,
        /// leaving 12 free for the captive. The first 12 extras are initial guards and the last 12
        /// reinforcements; reordering this list renumbers them and changes ContentHash.
        /// </summary>
        private static QuestAmbushActor[] BuildGuards()
        {
            var all = new List<QuestAmbushActor>(OriginalGuards);
            var extra = new[]
            {
                (QuestAmbushRole.Melee, -9f, 18f),
                (QuestAmbushRole.Spear, -16f, 27f),
                (QuestAmbushRole.Melee, -19f, 36f),
                (QuestAmbushRole.Melee, -18f, 56f),
                (QuestAmbushRole.Spear, -3f, 72f),
                (QuestAmbushRole.Melee, 11f, 82f),
                (QuestAmbushRole.Melee, 24f, 94f),
                (QuestAmbushRole.Spear, 18f, 108f),
                (QuestAmbushRole.Melee, 26f, 121f),
                (QuestAmbushRole.Melee, 13f, 132f),
                (QuestAmbushRole.Spear, -8f, 133f),
                (QuestAmbushRole.Melee, 3f, 150f),
                (QuestAmbushRole.Melee, -5f, 15f),
                (QuestAmbushRole.Spear, -13f, 17f),
                (QuestAmbushRole.Melee, -8f, 25f),
                (QuestAmbushRole.Melee, -17f, 31f),
                (QuestAmbushRole.Spear, -22f, 36f),
                (QuestAmbushRole.Melee, -18f, 42f),
                (QuestAmbushRole.Melee, -27f, 45f),
                (QuestAmbushRole.Spear, -19f, 50f),
                (QuestAmbushRole.Melee, -24f, 58f),
                (QuestAmbushRole.Melee, -14f, 60f),
                (QuestAmbushRole.Spear, -11f, 66f),
                (QuestAmbushRole.Melee, -6f, 72f)
            };
            foreach (var guard in extra)
            {
                all.Add(new QuestAmbushActor(all.Count + 1, guard.Item1, guard.Item2, guard.Item3));
            }
            return all.ToArray();
        }

        /// <summary>
        /// IsReinforcement needs no captive check because 12 lies below 25.
        /// </summary>
        public static bool IsEnemyIndex(int index) =>
            index >= 0 && index < ActorIndexLimit && index != CaptiveActorIndex;
        public static bool IsInitialGuard(int index) =>
            IsEnemyIndex(index) && index < FirstReinforcementIndex;
        public static bool IsReinforcement(int index) =>
            index >= FirstReinforcementIndex && index < ActorIndexLimit;

        /// <summary>
        /// Closes the gap at 12: lower indices map to themselves, higher ones to index - 1, e.g. 13
        /// → Guards[12] and 36 → Guards[35]. The final Index check confirms the roster really
        /// follows that numbering.
        /// </summary>
        public static bool TryCurrentGuard(int index, out QuestAmbushActor guard)
        {
            guard = default;
            if (!IsEnemyIndex(index))
            {
                return false;
            }
            guard = Guards[index < CaptiveActorIndex ? index : index - 1];
            return guard.Index == index;
        }

        /// <summary>
        /// LayoutHash must be assigned before the four HashFamily calls because every digest writes
        /// it; the hashes are computed once here and never change.
        /// </summary>
        public QuestRescuePlan(string layoutHash)
        {
            if (!RiftDigest.Valid(layoutHash))
            {
                throw new ArgumentException("An exact second-mine layout hash is required.", nameof(layoutHash));
            }
            LayoutHash = layoutHash;
            LegacyContentHash = HashFamily(0);
            PreviousContentHash = HashFamily(1);
            CavePackContentHash = HashFamily(2);
            ContentHash = HashFamily(3);
        }

        public string LayoutHash { get; }
        public string ContentHash { get; }
        // Hashes of earlier revisions are still accepted.
        public string CavePackContentHash { get; }
        public string PreviousContentHash { get; }
        public string LegacyContentHash { get; }
        public bool MatchesContentHash(string hash) =>
            hash == ContentHash || hash == CavePackContentHash || hash == PreviousContentHash || hash == LegacyContentHash;
        /// <summary>
        /// The current hash resolves against the full 36-actor roster, while older accepted hashes
        /// know only the 12 original guards by position. The cave-pack hash returns them as listed,
        /// and the two oldest pass them through PreviousGuard so the role matches what those hashes
        /// encoded.
        /// </summary>
        public bool TryGuard(string hash, int index, out QuestAmbushActor guard)
        {
            guard = default;
            if (!MatchesContentHash(hash))
            {
                return false;
            }
            if (hash == ContentHash)
            {
                return TryCurrentGuard(index, out guard);
            }
            if (index < 0 || index >= OriginalGuards.Length)
            {
                return false;
            }
            guard = hash == CavePackContentHash ? OriginalGuards[index] : PreviousGuard(OriginalGuards[index]);
            return true;
        }
        private static QuestAmbushActor PreviousGuard(QuestAmbushActor guard)
        {
            // Earlier revisions report the elite roles as melee.
            if (guard.Role == QuestAmbushRole.Knight || guard.Role == QuestAmbushRole.Noble)
            {
                return new QuestAmbushActor(guard.Index, QuestAmbushRole.Melee, guard.X, guard.Z);
            }
            return guard;
        }

        /// <summary>
        /// True only for index 5, and only while roster entry 5 keeps index 5 and the CaveTroll
        /// role; moving or recasting that entry makes it false.
        /// </summary>
        public static bool IsJailer(int index) =>
            index == JailerIndex && index >= 0 && index < Guards.Count && Guards[index].Index == index && Guards[index].Role == QuestAmbushRole.CaveTroll;

        /// <summary>
        /// A linear scan of all 36 roster entries, comparing each Prefab by string equality.
        /// </summary>
        public static bool IsGuardSource(string prefab)
        {
            foreach (var guard in Guards)
            {
                if (guard.Prefab == prefab)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Needs radius in (0, 3]; the center and 16 points at 22.5° steps on a ring of radius +
        /// 0.35 must lie inside QuestLandscapeLayout.For(2), and the point must be over 20 units
        /// from (0, -10), the escort route's last point. Example: (0, 5) gives 15² = 225 &lt; 400
        /// and is rejected.
        /// </summary>
        public static bool Supported(float x, float z, float radius)
        {
            if (!float.IsFinite(x) || !float.IsFinite(z) || !float.IsFinite(radius) || radius <= 0f || radius > 3f)
            {
                return false;
            }
            // The exact cave floor, with a 0.35 m body margin.
            var layout = QuestLandscapeLayout.For(2);
            if (!layout.Contains(x, z))
            {
                return false;
            }
            for (var i = 0; i < 16; i++)
            {
                var angle = i * Math.PI / 8.0;
                if (!layout.Contains(x + (float)Math.Cos(angle) * (radius + 0.35f), z + (float)Math.Sin(angle) * (radius + 0.35f)))
                {
                    return false;
                }
            }
            return x * x + (z + 10f) * (z + 10f) > 20f * 20f;
        }

        /// <summary>
        /// Indices equal array positions here, which TryGuard relies on for older hashes; entry 5
        /// is the jailer.
        /// </summary>
        private static readonly QuestAmbushActor[] OriginalGuards = new QuestAmbushActor[]{
            new QuestAmbushActor(0, QuestAmbushRole.CaveCrawler, -18f, 48f),
            new QuestAmbushActor(1, QuestAmbushRole.Spear, -27f, 52f),
            new QuestAmbushActor(2, QuestAmbushRole.CaveHound, -9f, 67f),
            new QuestAmbushActor(3, QuestAmbushRole.Spear, 7f, 79f),
            new QuestAmbushActor(4, QuestAmbushRole.Melee, 18f, 92f),
            new QuestAmbushActor(5, QuestAmbushRole.CaveTroll, 23f, 105f),
            new QuestAmbushActor(6, QuestAmbushRole.Spear, 29f, 113f),
            new QuestAmbushActor(7, QuestAmbushRole.CaveCrawler, 17f, 122f),
            new QuestAmbushActor(8, QuestAmbushRole.Melee, 9f, 131f),
            new QuestAmbushActor(9, QuestAmbushRole.Shaman, -5f, 140f),
            new QuestAmbushActor(10, QuestAmbushRole.Spear, 6f, 146f),
            new QuestAmbushActor(11, QuestAmbushRole.CaveHound, -5f, 148f)};
        /// <summary>
        /// This must stay declared after OriginalGuards: static initializers run in textual order,
        /// and BuildGuards reads that array.
        /// </summary>
        public static ReadOnlyCollection<QuestAmbushActor> Guards { get; } =
            Array.AsReadOnly(BuildGuards());

        /// <summary>
        /// Ten points from the cage at (CageX, CageZ) back to (0, -10); every revision hashes them
        /// in this order.
        /// </summary>
        public static ReadOnlyCollection<(float X, float Z)> EscortRoute { get; } =
            Array.AsReadOnly(new[]{
                (0f, 140f),
                (0f, 136f),
                (16f, 126f),
                (24f, 108f),
                (15f, 86f),
                (-8f, 68f),
                (-23f, 46f),
                (-13f, 22f),
                (0f, 0f),
                (0f, -10f)
            });

        /// <summary>
        /// Revision 0 is the oldest and 3 the current. All write the same header and route; 3
        /// writes living limit 37 and the 36-actor roster where earlier ones write 13 and the 12
        /// originals, revisions below 2 encode roles through PreviousGuard, 1 and up add the jailer
        /// budget, 2 and up the cave-pack tag, and 3 the density fields. The write order is part of
        /// every hash.
        /// </summary>
        private string HashFamily(int revision) => RiftDigest.Compute(writer =>
        {
            writer.Write(Revision);
            writer.Write(LayoutHash);
            writer.Write(NpcPrefab);
            writer.Write(Tier);
            writer.Write(NativeLevel);
            writer.Write(ModifierCount);
            writer.Write(revision == 3 ? LivingLimit : 13);
            writer.Write(QuestRescuePlan.BirthInterval);
            var guards = revision == 3 ? (IEnumerable<QuestAmbushActor>)Guards : OriginalGuards;
            foreach (var guard in guards)
            {
                var encoded = revision >= 2 ? guard : PreviousGuard(guard);
                writer.Write(encoded.Index);
                writer.Write((int)encoded.Role);
                writer.Write(encoded.Prefab);
                writer.Write(encoded.X);
                writer.Write(encoded.Z);
                writer.Write(encoded.HealthFactor);
                writer.Write(encoded.DamageFactor);
            }
            foreach (var point in EscortRoute)
            {
                writer.Write(point.X);
                writer.Write(point.Z);
            }
            if (revision >= 1)
            {
                writer.Write(JailerBudgetRevision);
                writer.Write(JailerIndex);
                writer.Write(JailerMaximumHealth);
                writer.Write(JailerModifierCount);
            }
            if (revision >= 2)
            {
                writer.Write(CavePackRevision);
            }
            if (revision == 3)
            {
                writer.Write(DensityRevision);
                writer.Write(GuardCount);
                writer.Write(12);
                writer.Write(12);
            }
        });
    }

    /// <summary>
    /// A one-way check whose state only moves forward: proofs build up, then it ends in either
    /// Failed or Ready.
    /// </summary>
    public sealed class QuestRescueAdmission
    {
        /// <summary>
        /// Counts accepted guard proofs from 0 to GuardCount (24); it is a count, not an actor
        /// index.
        /// </summary>
        public int NextGuard { get; private set; }
        public bool Failed { get; private set; }
        public bool Ready { get; private set; }

        /// <summary>
        /// Once the check is Failed or Ready, or after 24 proofs, this returns false and leaves the
        /// state as it is; a false argument sets Failed for good.
        /// </summary>
        public bool ProveNextGuard(bool exactLivingPersistentRecord)
        {
            if (Failed || Ready || NextGuard >= QuestRescuePlan.GuardCount)
            {
                return false;
            }
            if (!exactLivingPersistentRecord)
            {
                Failed = true;
                return false;
            }
            NextGuard++;
            return true;
        }

        /// <summary>
        /// Succeeds only after exactly 24 proofs, and only once; an early call returns false and
        /// leaves the check open, while failing either final condition sets Failed.
        /// </summary>
        public bool Complete(bool allGuardsExactLivingPersistent, bool captiveExactLivingPersistent)
        {
            if (Failed || Ready || NextGuard != QuestRescuePlan.GuardCount)
            {
                return false;
            }
            if (!allGuardsExactLivingPersistent || !captiveExactLivingPersistent)
            {
                Failed = true;
                return false;
            }
            Ready = true;
            return true;
        }
    }
}
