/*
 * Builds a shrine's meshes and textures procedurally, with no randomness, so every call returns
 * the same data. Each public builder (Stone, Gold, the three crystal layers, Glyph, Sigil) feeds
 * triangles into a private Builder, which emits flat-shaded vertices that no two triangles share
 * and returns a Geometry of flat arrays. Gold depends on the other shapes: it rebuilds the stone
 * and the main crystal, then presses its inlay lines and claws onto their surfaces through Hit and
 * Surface. Any change to the stone or the main crystal therefore moves the gold too. The crystal
 * shell, fractures and edges come from one routine fed different builders, which keeps the three
 * layers aligned; the albedo methods return raw RGBA bytes, and PoseSigil lifts a built emblem by
 * SigilHeight.
 */
using System;
using System.Collections.Generic;

namespace Beyond.Plugin.World
{
    /// <summary>Procedural relic shrine: a faceted octagonal stone plinth with gold inlay lines and claws, a quartz crystal cluster (shell, fracture and edge layers), carved pictogram glyphs and a floating emblem ring.</summary>
    internal static class RiftShrineSculpt
    {
        /// <summary>
        /// Mesh data as parallel flat arrays: three floats per vertex position and per normal, two
        /// per UV, and three indices per triangle. Builder keeps positions and normals the same
        /// length, which PoseSigil relies on when it walks both with one index. Fields default to
        /// empty arrays, not null.
        /// </summary>
        internal sealed class Geometry
        {
            internal float[] Vertices = Array.Empty<float>();
            internal float[] Normals = Array.Empty<float>();
            internal float[] UV = Array.Empty<float>();
            internal int[] Triangles = Array.Empty<int>();
        }

        internal const float Width = 0.65f, Depth = 0.85f, Height = 2.6f, Burial = 0.1f;
        /// <summary>Vertical offset, in metres, added to the emblem's vertices when it is posed.</summary>
        internal const float SigilHeight = 2.33f;
        /// <summary>
        /// Immutable three-component value with only addition, subtraction and scaling; cross
        /// products, lengths and normalisation are written out by hand where they are needed.
        /// </summary>
        internal readonly struct V
        {
            internal readonly float X, Y, Z; internal V(float x, float y, float z) { X = x; Y = y; Z = z; }
            public static V operator +(V a, V b) { return new V(a.X + b.X, a.Y + b.Y, a.Z + b.Z); } public static V operator -(V a, V b) { return new V(a.X - b.X, a.Y - b.Y, a.Z - b.Z); } public static V operator *(V a, float b) { return new V(a.X * b, a.Y * b, a.Z * b); }
        }
        /// <summary>
        /// Face is the only place vertices are added, so each vertex gets exactly one face normal
        /// and one UV and is never shared with another triangle, which gives hard facet shading.
        /// </summary>
        sealed class Builder
        {
            internal readonly List<float> Vertices = new List<float>(), Normals = new List<float>(), UV = new List<float>(); internal readonly List<int> Triangles = new List<int>();
            /// <summary>
            /// The normal is cross(b − a, c − a), so corners listed counter-clockwise as seen from
            /// outside face outward. Triangles whose cross product is shorter than 1e-8 are dropped
            /// and add neither vertices nor indices. UV is a planar projection at 2.1 repeats per
            /// unit, chosen by the dominant normal axis: |n.Y| &gt; 0.72 maps X,Z, else |n.X| &gt;
            /// 0.72 maps Z,Y, otherwise X,Y. An upward face vertex at (0.1, 1.43, 0.05) gets UV
            /// (0.21, 0.105). Indices start at the current vertex count, so they stay valid across
            /// calls.
            /// </summary>
            internal void Face(V a, V b, V c) { var u = b - a; var v = c - a; var n = new V(u.Y * v.Z - u.Z * v.Y, u.Z * v.X - u.X * v.Z, u.X * v.Y - u.Y * v.X); var l = (float)Math.Sqrt(n.X * n.X + n.Y * n.Y + n.Z * n.Z); if (l < 1e-8f) return; n *= 1f / l; var at = Vertices.Count / 3; foreach (var p in new[] { a, b, c }) { Vertices.AddRange(new[] { p.X, p.Y, p.Z }); Normals.AddRange(new[] { n.X, n.Y, n.Z }); if (Math.Abs(n.Y) > 0.72f) UV.AddRange(new[] { p.X * 2.1f, p.Z * 2.1f }); else if (Math.Abs(n.X) > 0.72f) UV.AddRange(new[] { p.Z * 2.1f, p.Y * 2.1f }); else UV.AddRange(new[] { p.X * 2.1f, p.Y * 2.1f }); } Triangles.AddRange(new[] { at, at + 1, at + 2 }); }
            /// <summary>
            /// Splits along the a–c diagonal; both halves keep the quad's winding, so corners must
            /// be passed in order around the quad.
            /// </summary>
            internal void Quad(V a, V b, V c, V d) { Face(a, b, c); Face(a, c, d); }
            /// <summary>
            /// Copies the lists into a new Geometry, so later use of the builder does not change
            /// it.
            /// </summary>
            internal Geometry Finish() { return new Geometry { Vertices = Vertices.ToArray(), Normals = Normals.ToArray(), UV = UV.ToArray(), Triangles = Triangles.ToArray() }; }
        }

        /// <summary>
        /// Stacks closed octagonal frusta for the base and the top around an open faceted shaft.
        /// Their height ranges overlap so no gap shows: the base rises to 0.30 while the shaft
        /// starts at 0.27, and the top caps start at 1.30 while the shaft ends at 1.34. The base
        /// begins at y = −0.10, below y = 0.
        /// </summary>
        internal static Geometry Stone()
        {
            var b = new Builder();
            // Broad base, slight inset and the lower shaft.
            Octagon(b, -0.10f, 0.02f, .1625f, .2125f, .15f, .19f);
            // Each frustum's top radii equal the next one's bottom radii (0.15/0.19, then
            // 0.118/0.1335), so the outline stays continuous.
            Octagon(b, 0.02f, 0.15f, .15f, .19f, .118f, .1335f);
            Octagon(b, 0.15f, 0.30f, .118f, .1335f, .101f, .1035f);
            // Seven slightly jittered octagonal rings form the faceted shaft.
            var knifeY = new[] { .270f, .430f, .610f, .820f, 1.040f, 1.230f, 1.340f };
            // These are full widths of each ring; they are halved when the corners are built, so
            // level 0 spans ±0.101 in X and ±0.1035 in Z.
            var knifeX = new[] { .202f, .174f, .165f, .153f, .151f, .171f, .195f };
            var knifeZ = new[] { .207f, .185f, .175f, .164f, .161f, .182f, .205f };
            var knife = new V[knifeY.Length][];
            for (var level = 0; level < knifeY.Length; level++)
            {
                knife[level] = new V[8];
                for (var c = 0; c < 8; c++)
                {
                    // Corners sit half a step (22.5°) off the axes, and dividing by cos(π/8) puts
                    // the flat sides, not the corners, at the half-width, so a flat faces each of
                    // ±X and ±Z. One corner per level shrinks to 92%: (c + 3·level) % 7 == 0 picks
                    // c = 0 at level 0, c = 4 at level 1, c = 1 at level 2, and so on. Heights
                    // jitter by −0.008, 0 or +0.008 according to c % 3.
                    var theta = ((c + 0.5) * Math.PI / 4.0); var scale = (c + level * 3) % 7 == 0 ? .92f : 1f;
                    knife[level][c] = new V((float)(Math.Cos(theta) / Math.Cos(Math.PI / 8.0)) * knifeX[level] * scale * 0.5f, knifeY[level] + (c % 3 - 1) * 0.008f, (float)(Math.Sin(theta) / Math.Cos(Math.PI / 8.0)) * knifeZ[level] * scale * 0.5f);
                }
            }
            // Joins each ring to the next with eight quads, six bands in all. The shaft has no
            // caps of its own; the frusta below and above close it. The corner order gives outward
            // normals, as in Octagon.
            for (var level = 0; level < knife.Length - 1; level++)
            {
                for (var c = 0; c < 8; c++) { var n = (c + 1) % 8; b.Quad(knife[level][n], knife[level][c], knife[level + 1][c], knife[level + 1][n]); }
            }
            // Two closing frusta taper the top; their radii are full values, unlike the halved
            // shaft widths.
            Octagon(b, 1.30f, 1.38f, 0.11346f, 0.12078f, 0.07564f, 0.08052f);
            Octagon(b, 1.38f, 1.43f, 0.07564f, 0.08052f, 0.03416f, 0.03782f);
            return b.Finish();
        }
        /// <summary>
        /// Eight points of the same flat-sided octagon that Octagon and Stone use, all at one
        /// height, for rings that follow the stone's outline.
        /// </summary>
        static V[] Ellipse(float y, float rx, float rz)
        {
            var points = new V[8];
            for (var c = 0; c < 8; c++) { var z = (c + 0.5) * Math.PI / 4.0; points[c] = new V((float)(Math.Cos(z) / Math.Cos(Math.PI / 8.0)) * rx, y, (float)(Math.Sin(z) / Math.Cos(Math.PI / 8.0)) * rz); }
            return points;
        }
        /// <summary>
        /// Closed frustum: eight side quads plus two eight-triangle fans to the centre points, 32
        /// triangles per call. For c = 0, n = 1 on a unit outline, the side quad's normal comes out
        /// along (0.707, 0, 0.707), pointing outward, and the top fan's normal along +Y. The bottom
        /// fan lists its ring in the opposite order, so it faces −Y.
        /// </summary>
        static void Octagon(Builder b, float y0, float y1, float rx0, float rz0, float rx1, float rz1)
        {
            var lowering = new V[8]; var lifting = new V[8];
            for (var c = 0; c < 8; c++) { var t = (c + 0.5) * Math.PI / 4; var m = (float)(Math.Cos(t) / Math.Cos(Math.PI / 8)); var n = (float)(Math.Sin(t) / Math.Cos(Math.PI / 8)); lowering[c] = new V(m * rx0, y0, n * rz0); lifting[c] = new V(m * rx1, y1, n * rz1); }
            for (var c = 0; c < 8; c++)
            {
                var n = (c + 1) % 8;
                b.Quad(lowering[n], lowering[c], lifting[c], lifting[n]);
                b.Face(new V(0, y1, 0), lifting[n], lifting[c]);
                b.Face(new V(0, y0, 0), lowering[c], lowering[n]);
            }
        }

        // Gold inlay: carved lines on the four sides of the stone, rings around the shaft
        // and four claws that follow the main crystal's surface.
        internal static Geometry Gold()
        {
            // The stone is rebuilt here only as a surface for Hit to project onto; none of its
            // triangles go into the gold mesh.
            var s = Stone();
            var b = new Builder();
            // The same inlay repeats on each of the four sides, with St turning each point onto
            // side f. Per side it draws a two-segment central stem, three pairs of branches from
            // the stem out to ±x, and two outer lines per sign that meet at y = 0.82. The third
            // argument of St is the depth used when no stone triangle lies under the point.
            for (var f = 0; f < 4; f++)
            {
                Line(b, St(0, 0.34f, -0.204f, s, f), St(0, 0.77f, -0.168f, s, f), 0.007f); Line(b, St(0, 0.77f, -0.168f, s, f), St(0, 1.23f, -0.187f, s, f), 0.007f);
                foreach (var sg in new float[] { -1, 1 })
                {
                    Line(b, St(0, 0.48f, -0.191f, s, f), St(sg * 0.083f, 0.63f, -0.179f, s, f), 0.006f);
                    Line(b, St(0, 0.72f, -0.172f, s, f), St(sg * 0.075f, 0.88f, -0.169f, s, f), 0.006f);
                    Line(b, St(0, 0.95f, -0.171f, s, f), St(sg * 0.072f, 1.11f, -0.179f, s, f), 0.006f);
                    Line(b, St(sg * 0.13f, 0.35f, -0.202f, s, f), St(sg * Burial, 0.82f, -0.171f, s, f), 0.004f);
                    Line(b, St(sg * Burial, 0.82f, -0.171f, s, f), St(sg * 0.13f, 1.27f, -0.195f, s, f), 0.004f);
                }
            }
            // Band rings at three heights, each eight segments around an Ellipse; only the lowest
            // band (y 0.283, under 0.3) gets the thicker 0.008 half-width, the other two get
            // 0.0045.
            foreach (var band in new[] { (1.313f, 0.1098f, 0.11712f), (1.383f, 0.07686f, 0.08174f), (0.283f, 0.1025f, 0.1055f) })
            {
                var p = Ellipse(band.Item1, band.Item2, band.Item3);
                for (var i = 0; i < 8; i++) Line(b, p[i], p[(i + 1) % 8], band.Item1 > 0.3f ? 0.0045f : 0.008f);
            }
            var q = new Builder();
            BuildQuartz(q, null, null, true); // main crystal only, used for the claw contact radii
            var quartz = q.Finish();
            // Claw profile: eight heights with matching radii, giving seven segments per arm. The
            // first two radii are used as they stand; the rest are only fallbacks for when Surface
            // finds no crystal crossing.
            var clawY = new[] { 1.345f, 1.395f, 1.43f, 1.47f, 1.52f, 1.58f, 1.63f, 1.65f };
            var clawR = new[] { 0.09394f, 0.05612f, 0.02684f, 0.06222f, 0.10736f, 0.16104f, 0.18788f, 0.19398f };
            for (var arm = 0; arm < 4; arm++)
            {
                // Arms lie at 45°, 135°, 225° and 315°, between the stone's flat sides; (px, pz)
                // is a unit direction, which Surface needs in order to return a distance.
                var angle = Math.PI / 4 + arm * Math.PI / 2; var px = (float)Math.Cos(angle); var pz = (float)Math.Sin(angle);
                // Segments starting at level 5 or above use the thinner 0.004636 half-width.
                for (var level = 0; level < clawY.Length - 1; level++)
                    Line(b, Claw(level, quartz, clawY, clawR, px, pz), Claw(level + 1, quartz, clawY, clawR, px, pz), level >= 5 ? 0.004636f : 0.00549f);
            }
            return b.Finish();
        }
        // Full crystal cluster shell.
        internal static Geometry Energy() { var b = new Builder(); BuildQuartz(b, null, null, false); return b.Finish(); }
        // Fracture planes and seams inside the crystal cluster.
        internal static Geometry CrystalFractures() { var b = new Builder(); BuildQuartz(null, b, null, false); return b.Finish(); }
        // Thin lines along the crystal edges and tips.
        internal static Geometry CrystalEdges() { var b = new Builder(); BuildQuartz(null, null, b, false); return b.Finish(); }
        /// <summary>
        /// Each non-null builder receives its layer and null ones are skipped, so one call can fill
        /// one or several layers with identical positions. primaryOnly stops after the main
        /// crystal.
        /// </summary>
        static void BuildQuartz(Builder shell, Builder fracture, Builder edges, bool primaryOnly = false)
        {
            // A hexagonal prism from root to tip, with five rings at fractions of the height and
            // its base and top fanned to the root and tip points. Root and tip may differ
            // horizontally; lean moves each ring along the straight root-to-tip line.
            void Crystal(V root, V tip, float width, float rotation, int variant)
            {
                var height = tip.Y - root.Y;
                var lean = new V(tip.X - root.X, 0f, tip.Z - root.Z);
                // Width profile: 24% at the root, full from 24.5% to 77% of the height, and 97% at
                // the last ring below the tip.
                var levels = new[] { 0f, 0.105f, 0.245f, 0.77f, 0.86f };
                var widths = new[] { 0.24f, 0.68f, 1f, 1f, 0.97f };
                var rings = new V[levels.Length][];
                for (var h = 0; h < levels.Length; h++)
                {
                    rings[h] = new V[6];
                    var t = levels[h];
                    for (var j = 0; j < 6; j++)
                    {
                        var angle = j * Math.PI / 3.0 + rotation + (j % 2 == 0 ? 0.025f : -0.018f);
                        // (j·5 + variant·3) % 7 − 3 ranges from −3 to 3, a ±7.5% radius change.
                        // For variant 0, corner 0 gets 0.925 and corner 1 gets 1.05; the variant
                        // shifts the pattern.
                        var jitter = 1f + ((j * 5 + variant * 3) % 7 - 3) * 0.025f;
                        // Only the top ring gets a height jitter, in steps of 1.6% of the height
                        // from (j·3 + variant) % 5 − 2, so the tip facets are uneven. For the main
                        // crystal, with height 0.70, that is up to ±0.0224.
                        var ringY = root.Y + height * t + (h == 4 ? ((j * 3 + variant) % 5 - 2) * height * 0.016f : 0f);
                        rings[h][j] = new V(root.X + lean.X * t + (float)Math.Cos(angle) * width * widths[h] * jitter, ringY, root.Z + lean.Z * t + (float)Math.Sin(angle) * width * widths[h] * jitter);
                    }
                }
                if (shell != null)
                {
                    for (var level = 0; level < rings.Length - 1; level++)
                    {
                        // Four bands of six quads; the fans below close the base at root and the
                        // top at tip.
                        for (var c = 0; c < 6; c++) { var n = (c + 1) % 6; shell.Quad(rings[level][n], rings[level][c], rings[level + 1][c], rings[level + 1][n]); }
                    }
                    for (var c = 0; c < 6; c++)
                    {
                        var n = (c + 1) % 6;
                        shell.Face(root, rings[0][c], rings[0][n]);
                        shell.Face(tip, rings[4][n], rings[4][c]);
                    }
                }
                if (edges != null)
                {
                    for (var c = 0; c < 6; c++)
                    {
                        // Vertical edge lines go only on corners where (c + variant) % 3 == 0, two
                        // opposite corners per crystal, while every top corner gets a line to the
                        // tip. Variant 0 draws slightly wider lines.
                        if ((c + variant) % 3 == 0) Line(edges, rings[1][c], rings[4][c], variant == 0 ? 0.0008f : 0.00055f);
                        Line(edges, rings[4][c], tip, variant == 0 ? 0.00085f : 0.0006f);
                    }
                }
                if (fracture == null) return;
                // The main crystal gets 7 cracks spread from 23% to 72.2% of its height; the other
                // crystals get 3, from 23% to 55%.
                var count = variant == 0 ? 7 : 3;
                for (var u = 0; u < count; u++)
                {
                    var along = 0.23f + u * (variant == 0 ? 0.082f : 0.16f);
                    var crackY = root.Y + height * along;
                    // Each crack is one triangle with corners at 0, 2.2 and 4.1 rad from a
                    // per-crack angle. Different vertical offsets at each corner tilt its plane.
                    // Its size grows with u % 3, from 56% to 72% of the crystal width.
                    var crackAngle = rotation + u * 0.71;
                    var size = width * (0.56f + u % 3 * 0.08f);
                    var centre = new V(root.X + lean.X * along, crackY, root.Z + lean.Z * along);
                    var p0 = centre + new V((float)Math.Cos(crackAngle) * size, height * 0.016f, (float)Math.Sin(crackAngle) * size);
                    var p1 = centre + new V((float)Math.Cos(crackAngle + 2.2) * size, -height * 0.025f, (float)Math.Sin(crackAngle + 2.2) * size);
                    var p2 = centre + new V((float)Math.Cos(crackAngle + 4.1) * size, height * 0.035f, (float)Math.Sin(crackAngle + 4.1) * size);
                    fracture.Face(p0, p1, p2);
                    // Even-numbered cracks also get a seam line through the crack centre.
                    if (u % 2 == 0) Line(fracture, centre - new V(size * 0.38f, height * 0.035f, 0f), centre + new V(size * 0.22f, height * 0.055f, size * 0.23f), 0.0007f);
                }
            }
            // Main crystal: height 0.70 from y 1.42, width 0.112. Gold measures its claw radii
            // against this shell, so changes here move the claws.
            Crystal(new V(0f, 1.42f, 0f), new V(0.014f, 2.12f, -0.009f), 0.112f, 0.28f, 0);
            if (primaryOnly) return;
            // Four satellite crystals, variants 1 to 4, rooted slightly higher around the main
            // one; each tip lies farther out than its root in the same direction.
            Crystal(new V(0.05f, 1.465f, 0.021f), new V(0.124f, 1.94f, 0.063f), 0.055f, 0.71f, 1);
            Crystal(new V(-0.054f, 1.465f, -0.02f), new V(-0.121f, 1.845f, -0.053f), 0.051f, 0.06f, 2);
            Crystal(new V(-0.014f, 1.47f, -0.05f), new V(-0.039f, 1.79f, -0.126f), 0.043f, 0.42f, 3);
            Crystal(new V(0.019f, 1.465f, 0.052f), new V(0.048f, 1.84f, 0.128f), 0.046f, 0.91f, 4);
        }
        /// <summary>
        /// 128×128 RGBA, four bytes per pixel, rows in order of y. Luminance is 0.6 + 0.31·seam +
        /// 0.07·grain; seam stays in 0..1, so l lies between 0.6 and 0.98. Where `dark` falls below
        /// 0.045, l is raised by 0.19, capped at 1. Green and blue are scaled by 1.015 and 1.035
        /// and capped, which tints the texture cool; red needs no cap since l never exceeds 1.
        /// Alpha is always 255.
        /// </summary>
        internal static byte[] QuartzAlbedo() { var pixels = new byte[128 * 128 * 4]; for (var y = 0; y < 128; y++) { for (var x = 0; x < 128; x++) { var u = x / 128f; var v = y / 128f; var grain = Hash(x + 719, y + 31); var seam = 0.5f + 0.25f * (float)Math.Sin(v * Math.PI * 18 + 0.25 * Math.Sin(u * Math.PI * 8)) + 0.25f * (float)Math.Sin(v * Math.PI * 42 + u * Math.PI * 4); var dark = Math.Abs((float)Math.Sin((v * 8 + u * 0.31f) * Math.PI * 2 + 0.18f * Math.Sin(u * Math.PI * 6))); var l = 0.6f + 0.31f * seam + 0.07f * grain; if (dark < 0.045f) l = Math.Min(1f, l + 0.19f); var i = (y * 128 + x) * 4; pixels[i] = (byte)(l * 255f); pixels[i + 1] = (byte)(Math.Min(1f, l * 1.015f) * 255f); pixels[i + 2] = (byte)(Math.Min(1f, l * 1.035f) * 255f); pixels[i + 3] = 255; } } return pixels; }
        // Pictogram glyphs: kind 4 is built from strokes, all others from filled polygons.
        internal static Geometry Glyph(int kind)
        {
            var b = new Builder();
            // Kind 4 turns its strokes into bars at the same 0.143 scale Fill applies, with a
            // half-width of stroke width × 0.07125. Every other kind goes to DetailedGlyph. Either
            // way the glyph lies flat in the XY plane, centred on the origin.
            if (kind == 4) { foreach (var s in GlyphStrokes(kind)) Line(b, new V(s.Ax * 0.143f, s.Ay * 0.143f, 0), new V(s.Bx * 0.143f, s.By * 0.143f, 0), s.Width * 0.07125f); }
            else DetailedGlyph(b, kind);
            return b.Finish();
        }
        /// <summary>
        /// Outlines are authored in a glyph space of roughly −1..1 with y up; Fill scales and
        /// extrudes them. Any kind without a case, negative or above 8 included, draws the default
        /// ring. Kind 4 has no case here because Glyph routes it to strokes.
        /// </summary>
        static void DetailedGlyph(Builder b, int kind)
        {
            switch (kind)
            {
                case 0: // Void: portal, downward V eye and three void seams ("void gaze")
                    Mirrored(b, new[] { -.79f, -.13f, -.68f, .15f, -.41f, .21f, -.055f, .055f, -.055f, -.14f, -.41f, .015f, -.7f, -.04f }); Mirrored(b, new[] { -.78f, -.22f, -.7f, -.45f, -.39f, -.41f, -.055f, -.56f, -.055f, -.25f, -.41f, -.105f }); Mirrored(b, new[] { -.83f, -.47f, -.78f, -.59f, -.4f, -.53f, 0, -.7f, 0, -.61f, -.39f, -.44f }); Fill(b, new[] { -.035f, .03f, .035f, .03f, .035f, -.64f, -.035f, -.64f }); Diamond(b, 0, .54f, .34f); break;
                case 1: // Execution: central stepped dagger and three radiant hooked blades
                    Fill(b, new[] { -.5f, .49f, -.1f, .47f, -.14f, Burial, -.04f, -.22f, .43f, -.33f, .6f, -.49f, .56f, -.6f, -.67f, -.6f, -.72f, -.48f, -.6f, -.31f, -.49f, -.32f }); Fill(b, new[] { -.53f, .7f, -.065f, .67f, -.075f, .54f, -.52f, .57f }); Fill(b, new[] { -.69f, -.66f, .57f, -.66f, .64f, -.58f, .7f, -.57f, .68f, -.68f, .57f, -.75f, -.68f, -.75f }); Fill(b, new[] { -.02f, .42f, .26f, .62f, .74f, .7f, .56f, .43f, .19f, .27f, -.025f, .16f }); Fill(b, new[] { .035f, .12f, .29f, .28f, .61f, .36f, .47f, .105f, .17f, -.035f, .035f, -.095f }); Fill(b, new[] { .09f, -.13f, .29f, -.02f, .47f, .035f, .34f, -.19f, .16f, -.27f, .07f, -.25f }); break;
                case 2: // Blood: eight-point blood star with raised inner drop
                    Band(b, new[] { 0f, -0.81f, -0.66f, -0.16f, -0.82f, 0.19f, -0.79f, 0.48f, -0.57f, 0.7f, -0.28f, 0.71f, 0.0f, 0.48f, 0.28f, 0.71f, 0.57f, 0.7f, 0.79f, 0.48f, 0.82f, 0.19f, 0.66f, -0.16f }, 0.77f);
                    Fill(b, new[] { -.04f, -.47f, .045f, -.47f, .045f, .11f, -.04f, .11f }); Fill(b, new[] { -.065f, -.02f, -.16f, .23f, -.48f, .35f, -.44f, Burial, -.22f, -.085f }); Fill(b, new[] { .045f, .04f, .12f, .35f, .45f, .46f, .46f, .24f, .29f, .06f, Burial, -.025f }); break;
                case 3: // Mind: hexagonal mind disc with iris
                    Band(b, new[] { 0f, 0.84f, -0.63f, 0.59f, -0.57f, -0.08f, -0.34f, -0.51f, 0.0f, -0.82f, 0.34f, -0.51f, 0.57f, -0.08f, 0.63f, 0.59f }, 0.77f);
                    Mirrored(b, new[] { -.39f, .32f, -.13f, .43f, -.13f, -.3f, -.34f, -.075f }); Fill(b, new[] { -.055f, .51f, .055f, .51f, .055f, -.46f, 0, -.58f, -.055f, -.46f }); break;
                case 5: // Death: hooded skull above twin crypt bars
                    Fill(b, new[] { -.095f, .59f, .095f, .59f, .145f, .49f, .095f, .38f, -.095f, .38f, -.145f, .49f }); Fill(b, new[] { -.15f, .3f, .15f, .3f, .12f, -.08f, .27f, -.58f, .11f, -.65f, 0, -.25f, -.11f, -.65f, -.27f, -.58f, -.12f, -.08f }); Mirrored(b, new[] { -.12f, .265f, -.43f, .15f, -.59f, .23f, -.625f, .105f, -.43f, -.01f, -.085f, .11f });
                    // Six rhombi around the skull at 30° plus multiples of 60°, each reaching from
                    // radius 0.63 to 0.92. The perpendicular (w, e) widens each one by ±0.055 at
                    // radius 0.78.
                    for (var c = 0; c < 6; c++) { var t = (c + .5) * Math.PI / 3.0; var cs = (float)Math.Cos(t); var sn = (float)Math.Sin(t); var w = -sn * .055f; var e = cs * .055f; Fill(b, new[] { cs * .63f, sn * .63f, cs * .78f + w, sn * .78f + e, cs * .92f, sn * .92f, cs * .78f - w, sn * .78f - e }); }
                    break;
                case 6: // Fire: forked stepped flame
                    Fill(b, new[] { -.52f, -.12f, -.51f, .15f, -.32f, .27f, .32f, .27f, .43f, .08f, .34f, .045f, .145f, -.1f, .2f, -.25f, .36f, -.27f, .16f, -.43f, -.32f, -.43f }); Fill(b, new[] { -.5f, .18f, -.5f, .4f, -.43f, .51f, -.3f, .51f, -.27f, .4f, -.27f, .18f }); Fill(b, new[] { -.235f, .22f, -.235f, .48f, -.16f, .58f, -.075f, .58f, -.015f, .48f, -.015f, .22f }); Fill(b, new[] { .03f, .2f, .03f, .47f, Burial, .56f, .18f, .56f, .24f, .47f, .24f, .2f }); Fill(b, new[] { .28f, .13f, .28f, .39f, .34f, .47f, .41f, .45f, .475f, .35f, .475f, .13f }); Fill(b, new[] { .45f, .13f, .61f, -.025f, .49f, -.24f, .24f, -.25f, .195f, -.13f, .39f, .02f }); Fill(b, new[] { -.29f, -.44f, .19f, -.44f, .16f, -.62f, -.27f, -.62f }); Fill(b, new[] { -.38f, -.68f, .24f, -.68f, .29f, -.8f, -.43f, -.8f }); break;
                case 7: // Storm: turbine reactor with three-blade rotor and star hub
                    Band(b, new[] { -.71f, .62f, -.49f, .73f, 0f, .64f, .49f, .73f, .71f, .62f, Width, -.04f, .42f, -.43f, 0f, -.82f, -.42f, -.43f, -.65f, -.04f }, 0.77f);
                    Fill(b, new[] { -.065f, .41f, .065f, .41f, .065f, .11f, .29f, .35f, .37f, .25f, .075f, -.04f, .075f, -.35f, 0f, -.48f, -.075f, -.35f, -.075f, -.04f, -.37f, .25f, -.29f, .35f, -.065f, .11f }); Fill(b, new[] { -.155f, -.265f, .155f, -.265f, .155f, -.355f, -.155f, -.355f });
                    foreach (var s in new float[] { -1, 1 }) Fill(b, new[] { s * .5f, .54f, s * .565f, .475f, s * .5f, .41f, s * .435f, .475f }); break;
                case 8: // Rift: tapering spiral ending in a small diamond
                    {
                        // The start point (0, −0.76) is where the spiral formula puts c = 0.
                        var x = 0f; var y = -.76f; var half = .115f;
                        for (var c = 1; c <= 64; c++)
                        {
                            // 64 steps sweep 3.35π, about 1.7 turns. The radius shrinks by 0.0101
                            // a step, from 0.76 to about 0.114. The half-width shrinks from 0.115
                            // to about 0.073.
                            var a = -Math.PI / 2 + c * Math.PI * 3.35 / 64;
                            var r = .76f - c * .0101f;
                            var nx = (float)Math.Cos(a) * r; var ny = (float)Math.Sin(a) * r;
                            var dx = nx - x; var dy = ny - y; var l = (float)Math.Sqrt(dx * dx + dy * dy);
                            var nextHalf = .115f - c * .00065f;
                            // Each segment is a quad offset by the unit perpendicular (−dy, dx).
                            // Its start uses the previous half-width and its end the new one, so
                            // the band tapers step by step. Steps shorter than 1e-5 are skipped.
                            if (l > 1e-5f) { var px = -dy / l; var py = dx / l; Fill(b, new[] { x + px * half, y + py * half, nx + px * nextHalf, ny + py * nextHalf, nx - px * nextHalf, ny - py * nextHalf, x - px * half, y - py * half }); }
                            x = nx; y = ny; half = nextHalf;
                        }
                        // A 0.075 diamond caps the inner end at the last spiral point.
                        Fill(b, new[] { x - .075f, y, x, y + .075f, x + .075f, y, x, y - .075f });
                    }
                    break;
                default: // Ring Eternal
                    Band(b, new[] { 0f, 0.89f, -0.18f, 0.49f, -0.43f, Burial, -0.48f, -0.26f, -0.35f, -0.57f, 0f, -0.76f, 0.35f, -0.57f, 0.48f, -0.26f, 0.43f, Burial, 0.18f, 0.49f }, 0.73f); Fill(b, new[] { 0f, 0.37f, 0.19f, -0.11f, 0.15f, -0.35f, 0f, -0.47f, -0.15f, -0.35f, -0.19f, -0.11f }); Diamond(b, -.7f, .29f, .15f); Diamond(b, .7f, .43f, .135f); Diamond(b, -.66f, -.39f, .095f); break;
            }
        }
        /// <summary>
        /// Builds a ring following the outline, with its inner edge at innerScale of the outer,
        /// scaled toward (0, 0). Each outline edge becomes its own Fill quad with its own side
        /// walls; with 0.77 the band is 23% of the local radius wide.
        /// </summary>
        static void Band(Builder b, float[] outline, float innerScale) {
            int n = outline.Length / 2;
            for (int i = 0; i < n; i++)
            {
                int j = (i + 1) % n;
                Fill(b, new[] { outline[i * 2], outline[i * 2 + 1], outline[j * 2], outline[j * 2 + 1], outline[j * 2] * innerScale, outline[j * 2 + 1] * innerScale, outline[i * 2] * innerScale, outline[i * 2 + 1] * innerScale });
            }
        }
        /// <summary>
        /// The s = 1 pass draws the points unchanged. Flipping x reverses the winding, which Fill's
        /// area test corrects.
        /// </summary>
        static void Mirrored(Builder b, float[] points) { // the polygon and its mirror image across the vertical axis
            foreach (var s in new float[] { -1f, 1f }) { var xx = (float[])points.Clone(); for (var i = 0; i < xx.Length; i += 2) xx[i] *= s; Fill(b, xx); }
        }
        /// <summary>
        /// An eight-point star centred at (x, y), with tips at size along both axes and inner
        /// points at (±0.21, ±0.22)·size.
        /// </summary>
        static void Diamond(Builder b, float x, float y, float size) { Fill(b, new float[] { x, y + size, x + size * .21f, y + size * .22f, x + size, y, x + size * .21f, y - size * .22f, x, y - size, x - size * .21f, y - size * .22f, x - size, y, x - size * .21f, y + size * .22f }); }
        static void Fill(Builder b, float[] coordinates) { // any simple polygon, cut into triangles by ear clipping, front and back face plus side walls
            // Scales glyph space by 0.143 and sets the depth; front and back sit at z = ±0.0035,
            // so every glyph is 0.007 thick.
            V World(V w, float z) { return new V(w.X * 0.143f, w.Y * 0.143f, z); }
            float Cross(V o, V a, V c) { return (a.X - o.X) * (c.Y - o.Y) - (a.Y - o.Y) * (c.X - o.X); }
            int n = coordinates.Length / 2;
            // The shoelace sum gives twice the signed area; a positive value means
            // counter-clockwise.
            float area = 0;
            for (int i = 0; i < n; i++) {
                int j = (i + 1) % n;
                area += coordinates[i * 2] * coordinates[j * 2 + 1] - coordinates[j * 2] * coordinates[i * 2 + 1];
            }
            var v = new V[n];
            for (int i = 0; i < n; i++)
            {
                // Clockwise input is read backwards, so the ear tests below can assume
                // counter-clockwise order.
                int k = area > 0 ? i : n - 1 - i;
                v[i] = new V(coordinates[k * 2], coordinates[k * 2 + 1], 0f);
            }
            var r = new System.Collections.Generic.List<int>();
            for (int i = 0; i < n; i++) r.Add(i);
            // Each pass either clips one vertex or throws, so n vertices need n − 2 passes; guard
            // only bounds the loop.
            int guard = n * n;
            while (r.Count > 2 && guard-- > 0) {
                bool clipped = false;
                for (int k = 0; k < r.Count; k++) {
                    int o = r[(k + r.Count - 1) % r.Count], a = r[k], c = r[(k + 1) % r.Count];
                    // An ear needs a strict left turn at a; reflex and collinear corners (cross
                    // product under 1e-7) are skipped.
                    if (Cross(v[o], v[a], v[c]) < 1e-7f) continue;
                    bool empty = true;
                    // No other remaining vertex may lie inside the candidate triangle or on its
                    // edges, where all three cross products are ≥ 0.
                    foreach (var q in r) if (q != o && q != a && q != c && Cross(v[o], v[a], v[q]) >= 0 && Cross(v[a], v[c], v[q]) >= 0 && Cross(v[c], v[o], v[q]) >= 0) { empty = false; break; }
                    if (!empty) continue;
                    // The back triangle is listed o, c, a so its normal faces −Z; the front
                    // triangle, o, a, c, faces +Z.
                    b.Face(World(v[o], -0.0035f), World(v[c], -0.0035f), World(v[a], -0.0035f)); b.Face(World(v[o], 0.0035f), World(v[a], 0.0035f), World(v[c], 0.0035f));
                    r.RemoveAt(k); clipped = true; break;
                }
                // A full pass without an ear throws, so every authored outline must be a simple
                // polygon.
                if (!clipped) throw new InvalidOperationException("Invalid authored shrine pictogram polygon.");
            }
            // Side walls come one quad per outline edge; with counter-clockwise order the wall
            // normal works out to (dy, −dx), pointing away from the interior.
            for (int i = 0; i < n; i++) {
                int j = (i + 1) % n;
                b.Quad(World(v[j], 0.0035f), World(v[i], 0.0035f), World(v[i], -0.0035f), World(v[j], -0.0035f));
            }
        }

        // Floating emblem: a thin torus ring with twelve tick marks.
        internal static Geometry Sigil()
        {
            var b = new Builder();
            var pts = new V[64][];
            // Torus in the XY plane: 64 rings around a main circle of radius 0.16, each a
            // six-sided tube section of radius 0.0065, offset in radius and in Z.
            for (var ring = 0; ring < 64; ring++) { var u = ring * Math.PI * 2.0 / 64; pts[ring] = new V[6]; for (var s = 0; s < 6; s++) { var v = s * Math.PI * 2.0 / 6; var r = 0.16f + (float)Math.Cos(v) * .0065f; pts[ring][s] = new V((float)Math.Cos(u) * r, (float)Math.Sin(u) * r, (float)Math.Sin(v) * .0065f); } }
            // Both indices wrap, so the last ring joins the first and the last side joins the
            // first side.
            for (var ring = 0; ring < 64; ring++) for (var s = 0; s < 6; s++) { var ring1 = (ring + 1) % 64; var s1 = (s + 1) % 6; b.Quad(pts[ring][s], pts[ring1][s], pts[ring1][s1], pts[ring][s1]); }
            // Twelve radial ticks every 30° run from radius 0.14 to 0.153, just inside the tube's
            // inner edge at 0.1535. r % 3 == 0 (0°, 90°, 180°, 270°) gets the wider 0.005
            // half-width.
            for (var r = 0; r < 12; r++) { var a = r * Math.PI / 6; var x = (float)Math.Cos(a); var y = (float)Math.Sin(a); Line(b, new V(x * .14f, y * .14f, 0), new V(x * .153f, y * .153f, 0), r % 3 == 0 ? .005f : .0035f); }
            return b.Finish();
        }
        /// <summary>
        /// Quarter turns about Y: 1 maps +X to +Z, and 2 is a half turn. Any value other than 0, 1
        /// or 2 gives the three-quarter turn. A turn by q followed by (4 − q) % 4 returns the
        /// original point, which Hit relies on.
        /// </summary>
        static V Rotate(V p, int quarter)
        {
            switch (quarter) { case 0: return p; case 1: return new V(-p.Z, p.Y, p.X); case 2: return new V(-p.X, p.Y, -p.Z); default: return new V(p.Z, p.Y, -p.X); }
        }
        // Thin rectangular bar from one point to another, `radius` wide and 0.005 thick.
        static void Line(Builder b, V from, V to, float radius)
        {
            var d = to - from;
            var length = (float)Math.Sqrt(d.X * d.X + d.Y * d.Y + d.Z * d.Z);
            // Endpoints closer than 1e-6 produce nothing.
            if (length < 1e-6f) return;
            var dir = d * (1f / length);
            // The helper axis is Z unless the bar runs nearly along Z (|dir.Z| ≥ 0.9); there Y is
            // used, so the cross product below never nears zero.
            var up = Math.Abs(dir.Z) < 0.9f ? new V(0f, 0f, 1f) : new V(0f, 1f, 0f);
            var side = new V(dir.Y * up.Z - dir.Z * up.Y, dir.Z * up.X - dir.X * up.Z, dir.X * up.Y - dir.Y * up.X);
            side *= 1f / (float)Math.Sqrt(side.X * side.X + side.Y * side.Y + side.Z * side.Z);
            var w = side * radius;
            // The bar extends radius to each side along side (2 × radius across) and 0.0025 each
            // way along t, which is perpendicular to both dir and side.
            var t = new V(dir.Y * side.Z - dir.Z * side.Y, dir.Z * side.X - dir.X * side.Z, dir.X * side.Y - dir.Y * side.X) * 0.0025f;
            // m, n, o, p are the corners offset by −t and q, r, s, u the matching ones offset by
            // +t. The six quads are those two faces, the two long walls and the two end caps.
            var m = from - w - t; var n = from + w - t; var o = to + w - t; var p = to - w - t;
            var q = from - w + t; var r = from + w + t; var s = to + w + t; var u = to - w + t;
            b.Quad(m, n, o, p);
            b.Quad(q, u, s, r);
            b.Quad(n, m, q, r);
            b.Quad(o, n, r, s);
            b.Quad(p, o, s, u);
            b.Quad(m, p, u, q);
        }
        static V St(float x, float y, float fallback, Geometry s, int at) { // a half-scale model point on stone face `at`, placed on the stone surface
            // x and the fallback depth are halved and y is not, matching the halved shaft widths
            // in Stone. For example, St(0.13, 0.35, −0.202, s, f) asks Hit for x 0.065 with
            // fallback −0.101.
            return Hit(x * 0.5f, y, at, fallback * 0.5f, s);
        }
        static V Hit(float x, float y, int face, float fallback, Geometry s) { // rotated-frame ray hit on the rotated stone, biased toward the viewer at that face
            var zMin = float.MaxValue;
            for (var i = 0; i < s.Vertices.Length; i += 9)
            {
                // Turning the stone by (4 − face) % 4 quarter turns brings the wanted side to −Z,
                // so one search works for all four sides.
                var a = Rotate(new V(s.Vertices[i], s.Vertices[i + 1], s.Vertices[i + 2]), (4 - face) % 4);
                var b = Rotate(new V(s.Vertices[i + 3], s.Vertices[i + 4], s.Vertices[i + 5]), (4 - face) % 4);
                var c = Rotate(new V(s.Vertices[i + 6], s.Vertices[i + 7], s.Vertices[i + 8]), (4 - face) % 4);
                // Barycentric weights of (x, y) in the triangle projected onto XY. Triangles
                // edge-on to that plane, such as the horizontal caps, give den ≈ 0 and are
                // skipped.
                var den = (b.Y - c.Y) * (a.X - c.X) + (c.X - b.X) * (a.Y - c.Y);
                if (Math.Abs(den) < 1e-8f) continue;
                var w1 = ((b.Y - c.Y) * (x - c.X) + (c.X - b.X) * (y - c.Y)) / den;
                var w2 = ((c.Y - a.Y) * (x - c.X) + (a.X - c.X) * (y - c.Y)) / den;
                var w3 = 1 - w1 - w2;
                // Points outside the triangle beyond a 1e-4 tolerance are skipped.
                if (w1 < -1e-4f || w2 < -1e-4f || w3 < -1e-4f) continue;
                var zz = w1 * a.Z + w2 * b.Z + w3 * c.Z;
                // The smallest z is the surface nearest the −Z side.
                if (zz < zMin) zMin = zz;
            }
            // Moves the point 0.0035 further out, or uses the fallback depth if no triangle
            // covered (x, y), then turns the result back to side face.
            return Rotate(new V(x, y, zMin < float.MaxValue ? zMin - 0.0035f : fallback), face);
        }
        static float Surface(float y, float dx, float dz, float fallback, Geometry h) { // gemstone surface distance along (dx,dz) from the gem axis at the given height
            var best = 0f;
            for (var i = 0; i < h.Vertices.Length; i += 9)
            {
                var front = new V();
                var back = new V();
                var crossings = 0;
                for (var edge = 0; edge < 3; edge++)
                {
                    var from = i + edge * 3;
                    var to = i + (edge + 1) % 3 * 3;
                    var y0 = h.Vertices[from + 1];
                    var y1 = h.Vertices[to + 1];
                    // Keeps only edges that span height y; edges wholly above or below it, or
                    // nearly horizontal, are skipped.
                    if (y < y0 && y < y1 || y > y0 && y > y1 || Math.Abs(y1 - y0) < 1e-7f) continue;
                    var t = (y - y0) / (y1 - y0);
                    var c = new V(h.Vertices[from] + (h.Vertices[to] - h.Vertices[from]) * t, y, h.Vertices[from + 2] + (h.Vertices[to + 2] - h.Vertices[from + 2]) * t);
                    if (crossings++ == 0) front = c; else back = c;
                }
                // A triangle the plane cuts in fewer than two points gives no segment.
                if (crossings < 2) continue;
                var p = front;
                var q = back;
                var ex = q.X - p.X;
                var ez = q.Z - p.Z;
                // Solves rr·(dx, dz) = p + e·(q − p) by Cramer's rule. rr is the distance along
                // the ray from x = z = 0, and e is the position along the segment.
                var den = dx * ez - dz * ex;
                if (Math.Abs(den) < 1e-7f) continue;
                var rr = (p.X * ez - p.Z * ex) / den;
                var e = (p.X * dz - p.Z * dx) / den;
                // Keeps hits ahead of the axis and on the segment (with a small tolerance). Of
                // those, the largest rr is kept, so the outermost surface wins.
                if (rr <= 0 || e < -0.001f || e > 1.001f) continue;
                if (rr > best) best = rr;
            }
            // Adds 0.0037 clearance; with no crossing at all, the fallback radius is returned.
            return best > 0 ? best + 0.0037f : fallback;
        }
        static V Claw(int level, Geometry quartz, float[] clawY, float[] clawR, float px, float pz) { // claw point at a level, pressed onto the crystal from the third level up
            // Levels 0 and 1 keep their listed radii. For example, level 4 at y 1.52 on the 45°
            // arm uses the main crystal's distance along (0.707, 0.707), falling back to 0.10736.
            var r = level < 2 ? clawR[level] : Surface(clawY[level], px, pz, clawR[level], quartz);
            return new V(px * r, clawY[level], pz * r);
        }
        // A flat stroke in glyph space from (Ax, Ay) to (Bx, By).
        internal readonly struct Stroke {
            /// <summary>
            /// Endpoints are in glyph space, roughly −1..1; Glyph scales Width into a bar
            /// half-width.
            /// </summary>
            internal readonly float Ax, Ay, Bx, By; internal readonly float Width;
            internal Stroke(float ax, float ay, float bx, float by, float width = 0.075f) { Ax = ax; Ay = ay; Bx = bx; By = by; Width = width; }
        }
        /// <summary>
        /// Stroke outlines per kind, in the same glyph space as DetailedGlyph; kinds without a case
        /// get the default outline. Closed shapes repeat their first point at the end of a
        /// Polyline.
        /// </summary>
        internal static Stroke[] GlyphStrokes(int kind) {
            var p = new System.Collections.Generic.List<Stroke>();
            switch (kind) {
                case 0: Polyline(p, new float[] { -.82f, -.5f, -.76f, .05f, -.43f, .11f, 0f, -.06f, .43f, .11f, .76f, .05f, .82f, -.5f, .4f, -.45f, 0f, -.6f, -.4f, -.45f, -.82f, -.5f }); Line2(p, 0f, -.06f, 0f, -.6f, .085f); Line2(p, -.76f, -.08f, -.4f, -.03f, .045f); Line2(p, .76f, -.08f, .4f, -.03f, .045f); Line2(p, 0f, .3f, 0f, .91f, .11f); Line2(p, -.29f, .59f, .29f, .59f, .075f); break;
                case 1: Polyline(p, new float[] { -.5f, .54f, -.07f, .54f, -.1f, -.21f, .47f, -.4f, .63f, -.61f, -.66f, -.61f, -.71f, -.39f, -.48f, -.27f, -.5f, .54f }); Polyline(p, new float[] { -.07f, .47f, .41f, .7f, .76f, .79f, .53f, .44f, .07f, .25f }); Polyline(p, new float[] { .02f, .19f, .57f, .4f, .4f, .14f, .03f, 0f }); Polyline(p, new float[] { .03f, -.07f, .39f, .06f, .24f, -.15f, .02f, -.2f }); break;
                case 2: Polyline(p, new float[] { 0f, -.78f, -.7f, -.05f, -.82f, .32f, -.62f, .65f, -.28f, .7f, 0f, .43f, .28f, .7f, .62f, .65f, .82f, .32f, .7f, -.05f, 0f, -.78f }); Polyline(p, new float[] { 0f, -.51f, 0f, .02f, .23f, .32f, .42f, .36f, .39f, .08f, .15f, -.08f, 0f, .02f, -.22f, .2f, -.4f, .23f, -.35f, -.02f, 0f, -.17f }); break;
                case 3: Polyline(p, new float[] { 0f, .83f, -.69f, .57f, -.63f, -.11f, -.39f, -.54f, 0f, -.83f, .39f, -.54f, .63f, -.11f, .69f, .57f, 0f, .83f }); Polyline(p, new float[] { 0f, .56f, -.43f, .39f, -.38f, -.04f, 0f, -.52f, .38f, -.04f, .43f, .39f, 0f, .56f }); Line2(p, 0f, .45f, 0f, -.4f, .05f); break;
                // Each half is drawn twice, mirrored by s; every arm is a run of short strokes
                // whose widths taper toward the tip.
                case 4: foreach (var s in new float[]{-1f,1f}) { Line2(p,s*-.18f,-.15f,s*.43f,.56f,.225f);Line2(p,s*.43f,.56f,s*.52f,.66f,.17f);Line2(p,s*.52f,.66f,s*.59f,.76f,.095f);Line2(p,s*.59f,.76f,s*.62f,.81f,.025f);Line2(p,s*-.41f,-.08f,s*-.07f,-.38f,.205f);Line2(p,s*-.27f,-.26f,s*-.49f,-.53f,.16f);Line2(p,s*-.51f,-.56f,s*-.6f,-.65f,.255f); } break;
                case 5: Line2(p,0f,.43f,0f,-.26f,.17f); Line2(p,-.4f,.16f,.4f,.16f,.11f); Line2(p,0f,-.22f,-.28f,-.78f,.11f);Line2(p,0f,-.22f,.28f,-.78f,.11f); for (var c=0;c<6;c++){var t=(c+.5)*Math.PI/3;Line2(p,(float)Math.Cos(t)*.51f,(float)Math.Sin(t)*.51f,(float)Math.Cos(t)*.89f,(float)Math.Sin(t)*.89f,.065f);} Line2(p,0f,.55f,0f,.68f,.23f); break;
                case 6: Line2(p,-.36f,.13f,-.36f,.53f,.22f);Line2(p,-.12f,.15f,-.12f,.69f,.23f);Line2(p,.12f,.13f,.12f,.62f,.22f);Line2(p,.34f,.07f,.34f,.46f,.2f); Line2(p,-.28f,-.12f,.27f,-.12f,.43f);Line2(p,-.26f,-.26f,.19f,-.26f,.39f);Line2(p,.43f,.02f,.13f,-.27f,.28f);Line2(p,-.06f,-.32f,-.06f,-.64f,.4f);Line2(p,-.38f,-.66f,.24f,-.66f,.16f); break;
                // Nine points, the first repeated at the end, give eight outline strokes.
                case 7: var pts=new[]{-.70f,.61f,0f,.79f,.70f,.61f,.66f,.08f,.49f,-.36f,0f,-.81f,-.49f,-.36f,-.66f,.08f,-.70f,.61f}; for (var i=0;i<pts.Length-2;i+=2)Line2(p,pts[i],pts[i+1],pts[i+2],pts[i+3],.19f); Line2(p,0,.43f,0,-.43f,.215f);Line2(p,0,.11f,-.29f,.37f,.205f);Line2(p,0,.11f,.29f,.37f,.205f); Line2(p,-.13f,-.27f,.13f,-.27f,.17f); break;
                case 8:
                    {
                        var x = .8f; var y = 0f;
                        // 42 strokes sweep 3.6π from (0.8, 0) while the radius shrinks by 0.014 a
                        // step, ending near 0.21.
                        for (var i = 1; i <= 42; i++) { var t = i * Math.PI * 3.6 / 42; var r = .8f - i * .014f; var nx = (float)Math.Cos(t) * r; var ny = (float)Math.Sin(t) * r; Line2(p, x, y, nx, ny, .115f); x = nx; y = ny; }
                    }
                    break;
                default: Polyline(p, new float[] { 0f, .88f, -.19f, .39f, -.43f, -.03f, -.42f, -.43f, -.23f, -.71f, 0f, -.8f, .23f, -.71f, .42f, -.43f, .43f, -.03f, .19f, .39f, 0f, .88f }); Polyline(p, new float[] { 0f, .23f, -.18f, -.16f, -.16f, -.44f, 0f, -.54f, .16f, -.44f, .18f, -.16f, 0f, .23f }); foreach (var s in new float[] { -1f, 1f }) { Line2(p, s * .71f, .25f, s * .71f, .62f, .065f); Line2(p, s * .55f, .43f, s * .87f, .43f, .055f); } break;
            }
            return p.ToArray(); }
        /// <summary>
        /// The default width here is 0.085, while the Stroke constructor's default is 0.075.
        /// </summary>
        static void Line2(List<Stroke> p, float ax, float ay, float bx, float by, float width = 0.085f) { p.Add(new Stroke(ax, ay, bx, by, width)); }
        /// <summary>
        /// Joins consecutive (x, y) pairs, so n points give n − 1 strokes.
        /// </summary>
        static void Polyline(List<Stroke> p, float[] v) { for (var i = 0; i < v.Length - 2; i += 2) Line2(p, v[i], v[i + 1], v[i + 2], v[i + 3], 0.085f); }
        // Material-specific entity albedo. Gold is flat with an embedded gem-cut speckle;
        // Stone has broad facet planes, strata and hairline fractures.
        static float Hash(int x, int y) { var n = x * 374761393 + y * 668265263 + 193; return (float)((uint)((n ^ (int)((uint)n >> 13)) * 1274126177) & 65535) / 65535f; }
        /// <summary>
        /// Gold gives a 32×32 texture and stone a 128×128 one, as RGBA bytes row by row with alpha
        /// 255. Both depend only on Hash and the pixel position, so every call returns the same
        /// bytes.
        /// </summary>
        internal static byte[] Albedo(bool gold) {
            var size = gold ? 32 : 128; var p = new byte[size * size * 4];
            for (var y = 0; y < size; y++) for (var x = 0; x < size; x++) {
                float r, g, b;
                if (gold) {
                    // Repeating flat-gold material with a dark gem-cut speckle.
                    var light = 0.63f + 0.36f * Hash(x + 317, y + 93);
                    // x / 3 and y / 3 share one hash across each 3×3 pixel block, so speckles are
                    // block-shaped. Blocks above 0.85 take a fixed dark colour; other pixels use
                    // light, which ranges from 0.63 to 0.99.
                    if (Hash(x / 3, y / 3) > .85f) { r = .28f; g = .31f; b = .20f; }
                    else { r = light; g = light * .92f; b = light * .71f; }
                } else {
                    // facets stays within 0.16..0.84; grain varies per pixel and strata per 3×3
                    // block.
                    var u = (float)x / size; var v = (float)y / size; var facets = .5f + .22f * (float)Math.Sin(u * Math.PI * 4 + Math.Sin(v * Math.PI * 6) * .4f) + .12f * (float)Math.Cos((u * 7f + v * 3f) * Math.PI * 2); var grain = Hash(x, y); var strata = Hash(x / 3, y / 3); var fractures = Math.Abs((float)Math.Sin((u * 3 - v * 5) * Math.PI * 2 + .4f * Math.Sin(u * Math.PI * 4)));
                    // The base l lies between 0.184 and 0.391. It is halved on the thin fracture
                    // lines and scaled by 0.47 where grain > 0.97, then tinted toward blue-grey.
                    var l = .16f + .15f * facets + .07f * grain + .035f * strata; if (fractures < .04f) l *= .5f; if (grain > .97f) l *= .47f; r = l * .79f; g = l * .77f; b = l * .94f;
                }
                // Each channel is clamped to 0..1 before scaling to a byte.
                var i = (y * size + x) * 4; p[i] = (byte)(Math.Max(0, Math.Min(1, r)) * 255); p[i + 1] = (byte)(Math.Max(0, Math.Min(1, g)) * 255); p[i + 2] = (byte)(Math.Max(0, Math.Min(1, b)) * 255); p[i + 3] = 255;
            }
            return p;
        }
        // Bakes a turntable yaw about Y and a spin about local Z (radians) into the emblem's vertices and normals,
        // then lifts the vertices by SigilHeight.
        internal static Geometry PoseSigil(Geometry source, float yaw, float spin = 0f)
        {
            // Vertices and normals get new arrays, but UV and Triangles are the source's own
            // arrays, so changing either affects both meshes.
            var result = new Geometry { Vertices = new float[source.Vertices.Length], Normals = new float[source.Normals.Length], UV = source.UV, Triangles = source.Triangles };
            var cosY = (float)Math.Cos(yaw);
            var sinY = (float)Math.Sin(yaw);
            var cosS = (float)Math.Cos(spin);
            var sinS = (float)Math.Sin(spin);
            // Spin first turns (x, y) about local Z, then yaw turns the result about Y; normals
            // take the same rotations without the lift. With yaw π/2, (0.16, 0, 0) becomes (0,
            // 2.33, −0.16); with spin π/2 and no yaw it becomes (0, 2.49, 0). Normals are read
            // with the vertex index, so both arrays must match in length, as Builder ensures.
            for (var i = 0; i < source.Vertices.Length; i += 3)
            {
                var lx = source.Vertices[i] * cosS - source.Vertices[i + 1] * sinS;
                var ly = source.Vertices[i] * sinS + source.Vertices[i + 1] * cosS;
                var lz = source.Vertices[i + 2];
                result.Vertices[i] = lx * cosY + lz * sinY;
                result.Vertices[i + 1] = ly + SigilHeight;
                result.Vertices[i + 2] = -lx * sinY + lz * cosY;
                lx = source.Normals[i] * cosS - source.Normals[i + 1] * sinS;
                ly = source.Normals[i] * sinS + source.Normals[i + 1] * cosS;
                lz = source.Normals[i + 2];
                result.Normals[i] = lx * cosY + lz * sinY;
                result.Normals[i + 1] = ly;
                result.Normals[i + 2] = -lx * sinY + lz * cosY;
            }
            return result;
        }
    }
}
