/*
 * Generates static meshes and geometry queries for a refuge scene: a horizon dome, flat chart
 * markings, a pavilion, lantern and bench crystals, furniture, the island terrain with its
 * underside, rock outcrops and trophy memorials, plus a procedural stone color. Every mesh method
 * creates a Builder, feeds it quads whose corners are seven-float records from Point, and calls
 * Done to get a Shape of flat arrays. The outline tables are shared: TerraceEdge and TerracePoint
 * shape the Island mesh and also answer IslandHeight and IslandContains. Trophy placement and rock
 * placement query those answers, and Outcrops uses TrophySlotOverlaps to drop accent rocks.
 */
using System;
using System.Collections.Generic;

namespace Beyond.Core;

public static class RefugeGeometry
{
    public const float WalkingRadius = 17.5f;
    /// <summary>
    /// Radius of the wall rows in Horizon; HorizonV also divides height offsets by it.
    /// </summary>
    public const float HorizonRadius = 54f;
    public const float CameraRange = 90f;
    public const int HorizonTextureWidth = 4096;
    public const int HorizonTextureHeight = 1366;
    /// <summary>
    /// Height at which HorizonV returns exactly 0.5, the middle of the v range.
    /// </summary>
    public const float HorizonEyeHeight = 4f;
    /// <summary>
    /// Texture point around which HorizonU remaps u; the remap acts only within about .08 in u and
    /// .15 in v of it.
    /// </summary>
    public const double PlanetU = 0.306;
    public const double PlanetV = 0.678;
    /// <summary>
    /// Equals 1.2; Pavilion also uses this value as the z of the front posts and of one trim strip.
    /// </summary>
    public const double PlanetSourceAspect = 21.0 / 17.5;
    /// <summary>
    /// Angular resolution of the island: 96 sectors, four per edge of the 24-point outline, so
    /// every fourth sector lands on an outline vertex.
    /// </summary>
    private const int IslandSides = 96;
    public const int GroundTextureSize = 1024;
    /// <summary>
    /// World width that GroundPoint maps onto the unit UV range around the origin, so x = 21 gives
    /// u = 1.
    /// </summary>
    public const float GroundAtlasSpan = 42f;
    public const int TrophyMemorialCount = 8;
    /// <summary>
    /// Subtracted from the lowest sampled ground height so the memorial base sits below the
    /// terrain.
    /// </summary>
    public const float TrophyMemorialBurial = 0.28f;
    public const float TrophyMemorialHalfWidth = 0.475f / 2f;
    public const float TrophyMemorialHalfDepth = 0.30f / 2f;
    public const float TrophyMaximumSize = 2.2f;
    /// <summary>
    /// Largest absolute slide along the shore edge; TrophyFrame rejects anything beyond it, and any
    /// NaN or infinity.
    /// </summary>
    public const float TrophySlideLimit = 0.55f;
    public const float TrophyClearanceHalfWidth = 1.13f;
    public const float TrophyClearanceFront = 2.43f;

    /// <summary>
    /// Maps a wall height to texture v through an inverse hyperbolic sine, so v changes nearly
    /// linearly near eye height and ever more slowly far above or below it. Height 4 gives 0.5, and
    /// greater heights give greater v.
    /// </summary>
    public static double HorizonV(double height)
    {
        return 0.5 + Math.Asinh((height - HorizonEyeHeight) / HorizonRadius) * 4096.0 /
            8582.831129607315;
    }

    private static double HorizonU(double u, double v)
    {
        // Clamped smoothstep: 0 at or below d, 1 at or above e, with zero slope at both ends.
        static double Smooth(double d, double e, double x)
        {
            double c = Math.Max(0.0, Math.Min(1.0, (x - d) / (e - d)));
            return c * c * (3.0 - 2.0 * c);
        }
        double dx = u - PlanetU;
        // Equals 1 when |dx| < .04 and |v - PlanetV| < .09, and falls smoothly to 0 by |dx| = .08
        // or |v - PlanetV| = .15.
        double differenceMask =
            (1.0 - Smooth(.04, .08, Math.Abs(dx))) *
            (1.0 - Smooth(.09, .15, Math.Abs(v - PlanetV)));
        // Moves u away from PlanetU by a fifth of its offset inside the mask, squeezing the
        // texture around that point. Example: u = .336, v = .678 gives dx = .03, mask 1 and result
        // .342.
        return u + dx * (1.0 - .8) * differenceMask;
    }
    private static float[] Point(double x, double y, double z, double u = 0,
        double v = 0,
        double shade = 1.0, double alpha = 1.0) =>
        [(float)x, (float)y, (float)z, (float)u, (float)v, (float)shade, (float)alpha];

    public static Shape Horizon()
    {
        // Each index across the three lists is one profile row: ring radius, height and shade.
        // Rows 0 and 1 form a closed bottom cap from the axis out to radius 30.
        var b = new Builder();
        var radii = new List<double> { 0.0, 30.0 };
        var heights = new List<double> { -40.0, -36.0 };
        var shade = new List<double> { 0.0, .12 };
        // Joins each adjacent pair of rows with count quads around the full circle. P reads
        // radii.Count, so this must run only after every row is added.
        void Strip(int count)
        {
            for (int f = 0; f < count; f++)
            for (int c = 0; c < radii.Count - 1; c++)
            {
                // u0 and u1 step from 0 to 1, so the first and last columns meet at the seam with
                // u 0 and 1.
                float u0 = f / (float)count,
                    u1 = (f + 1) / (float)count;
                b.Quad(P(u0, c), P(u1, c), P(u1, c + 1), P(u0, c + 1));
            }
        }
        float[] P(float s, int row)
        {
            // The quarter-turn offset puts the seam, s = 0, on the +z axis.
            double a = s * Math.PI * 2 + Math.PI / 2;
            // The two bottom rows get v 0 and the two top rows v 1; wall rows take HorizonV of
            // their height.
            double v = row < 2 ? 0.0 : row >= radii.Count - 2 ? 1.0 : HorizonV(heights[row]);
            return Point(Math.Cos(a) * radii[row], heights[row],
                Math.Sin(a) * radii[row], HorizonU(s, v), v, shade[row]);
        }
        // Adds 17 wall rows at HorizonRadius, heights -28 to 36. Shade ramps from .30 at -28 to 1
        // at -16, holds 1 up to 20, then falls to .30 at 36; h = -20 gives .30 + 8/12 × .70 ≈ .77.
        for (int h = -28; h <= 36; h += 4)
        {
            radii.Add(HorizonRadius);
            heights.Add(h);
            shade.Add(h < -16 ? .30 + (h + 28) / 12.0 * .70 :
                h > 20 ? 1.0 - (h - 20) / 16.0 * .7 : 1.0);
        }
        // Two rows close the top: radius 30 at height 50, then the axis at 55. Quads touching a
        // zero-radius row lose one degenerate triangle in Builder.Quad, leaving a fan.
        radii.Add(30.0); heights.Add(50.0); shade.Add(.12);
        radii.Add(0.0); heights.Add(55.0); shade.Add(0.0);
        // 21 rows give 20 bands of 128 quads each.
        Strip(128);
        return b.Done();
    }

    public static Shape Chart()
    {
        var b = new Builder();
        // Draws a flat band of the given width centered on a circle of the given radius at (x, z),
        // split into n quads from angle start over arc radians.
        void ring(double x, double z, double radius, double width, double start = 0,
            double arc = Math.PI * 2, int n = 160)
        {
            const double y = .012;
            float[] point(double angle, double r) =>
                Point(x + Math.Cos(angle) * r, y, z + Math.Sin(angle) * r);
            for (int i = 0; i < n; i++)
            {
                double a = start + arc * i / n, a2 = start + arc * (i + 1) / n;
                b.Quad(point(a, radius - width / 2), point(a2, radius - width / 2),
                    point(a2, radius + width / 2), point(a, radius + width / 2));
            }
        }
        // Two full outer circles, a partial arc at 6.1 starting at .14 rad and spanning 4.9 rad,
        // and a half circle at 3.15 from π to 2π.
        ring(0, 0, 9.5, .025);
        ring(0, 0, 9.8, .012);
        ring(0, 0, 6.1, .02, .14, 4.9, 120);
        ring(0, 0, 3.15, .025, Math.PI, Math.PI, 64);

        // 48 radial ticks, one per 7.5 degrees, all ending at 9.7. Every fourth starts further in
        // at 9.15 and is wider; the half width is arc / 9 rad, so a major tick spans 2 × .035 / 9
        // ≈ .0078 rad, about .075 units at 9.7. Ticks lie at .013, just above the rings' .012, so
        // crossings are not coplanar.
        for (int marker = 0; marker < 48; marker++)
        {
            double angle = marker * Math.PI * 2 / 48;
            double inner = marker % 4 == 0 ? 9.15 : 9.35;
            double arc = marker % 4 == 0 ? .035 : .02;
            b.Quad(Point(Math.Cos(angle - arc / 9) * inner, .013,
                    Math.Sin(angle - arc / 9) * inner),
                Point(Math.Cos(angle - arc / 9) * 9.7, .013,
                    Math.Sin(angle - arc / 9) * 9.7),
                Point(Math.Cos(angle + arc / 9) * 9.7, .013,
                    Math.Sin(angle + arc / 9) * 9.7),
                Point(Math.Cos(angle + arc / 9) * inner, .013,
                    Math.Sin(angle + arc / 9) * inner));
        }
        return b.Done();
    }

    public static Shape Pavilion(bool trim = false)
    {
        var b = new Builder();
        // Box with its bottom at y and centered in x and z; corner index bit 0 picks ±w/2, bit 1
        // bottom or top, bit 2 ±d/2. Each array entry lists one face's four corners.
        void Box(double x, double y, double z, double w, double h, double d)
        {
            foreach (var q in new[] { new[] { 0, 2, 3, 1 }, new[] { 5, 7, 6, 4 }, new[] { 4, 6, 2, 0 },
                     new[] { 1, 3, 7, 5 }, new[] { 2, 6, 7, 3 }, new[] { 4, 0, 1, 5 } })
            {
                b.Quad(Corner(q[0]), Corner(q[1]), Corner(q[2]), Corner(q[3]));
            }
            float[] Corner(int i) =>
                Point(x + ((i & 1) == 0 ? -w : w) / 2, y + ((i & 2) == 0 ? 0 : h),
                    z + ((i & 4) == 0 ? -d : d) / 2);
        }
        // Roof curve: 4.32 at t = 0, falling parabolically to 3.6 at t = 3.75, and raised .012 in
        // the trim build so trim sits just above the slab.
        double Y(double t) => 3.6 + .72 * (1 - Math.Pow(t / 3.75, 2)) + (trim ? .012 : 0);
        // Four posts at x = ±3.2 and z = 1.2 or 6.4; the plain build makes plinth, shaft and cap,
        // the trim build only thin bands at .15, 2.9 and 3.55.
        foreach (int side in new[] { -1, 1 })
        foreach (double z in new[] { PlanetSourceAspect, 6.4 })
        {
            double x = side * 3.2;
            if (trim)
            {
                Box(x, .15, z, .65, .05, .65);
                Box(x, 2.9, z, .43, .08, .43);
                Box(x, 3.55, z, .65, .06, .65);
            }
            else
            {
                Box(x, -.12, z, .74, .30, .74);
                Box(x, .12, z, .38, 3.46, .38);
                Box(x, 3.55, z, .68, .18, .68);
            }
        }
        // Builds one half of the roof as 12 segments along u from .15 to 3.75, mirrored in x by
        // side. Each segment is a closed block d thick under the curve Y: top, underside, both z
        // ends and both u ends.
        void Ribbon(int side)
        {
            const int n = 12;
            for (int i = 0; i < n; i++)
            foreach (int layer in trim ? new[] { 0, 1, 2, 3, 4 } : new[] { 0 })
            {
                double u0 = .15 + i * 3.6 / n, u1 = .15 + (i + 1) * 3.6 / n;
                // Plain build: one slab from z .55 to 7.05. Trim build: five strips .04 deep,
                // starting at the listed z positions.
                double near = trim ? new[] { .53, 7.02, PlanetSourceAspect, 3.8, 6.4 }[layer] : .55;
                double far = trim ? near + .04 : 7.05;
                double d = trim ? .025 : .09;
                double y0 = Y(u0), y1 = Y(u1);
                float[] P(double u, double z, double y) => Point(side * u, y, z);
                float[] a = P(u0, near, y0), c = P(u1, near, y1);
                float[] e = P(u1, far, y1), f = P(u0, far, y0);
                // Mirroring x by side reverses triangle winding, so corner order is swapped per
                // side to keep the two halves consistently oriented.
                if (side > 0)
                {
                    b.Quad(a, f, e, c);
                    b.Quad(P(u0, near, y0 - d), P(u1, near, y1 - d), P(u1, far, y1 - d), P(u0, far, y0 - d));
                }
                else
                {
                    b.Quad(a, c, e, f);
                    b.Quad(P(u0, far, y0 - d), P(u1, far, y1 - d), P(u1, near, y1 - d), P(u0, near, y0 - d));
                }
                // End faces pick their corner order from which end they are on and from side, so
                // opposite faces of each block wind oppositely.
                foreach (double z in new[] { near, far })
                if (side > 0 == (z == near))
                {
                    b.Quad(P(u0, z, y0), P(u1, z, y1), P(u1, z, y1 - d), P(u0, z, y0 - d));
                }
                else
                {
                    b.Quad(P(u0, z, y0 - d), P(u1, z, y1 - d), P(u1, z, y1), P(u0, z, y0));
                }
                foreach (double u in new[] { u0, u1 })
                if (side > 0 == (u == u0))
                {
                    b.Quad(P(u, far, Y(u)), P(u, near, Y(u)), P(u, near, Y(u) - d), P(u, far, Y(u) - d));
                }
                else
                {
                    b.Quad(P(u, far, Y(u) - d), P(u, near, Y(u) - d), P(u, near, Y(u)), P(u, far, Y(u)));
                }
            }
        }
        Ribbon(-1);
        Ribbon(1);
        return b.Done();
    }

    public static Shape Lanterns()
    {
        var b = new Builder();
        // Each lantern gets an eight-sided double pyramid: a ring of radius .14 at CrystalY, an
        // apex .3 above and one .27 below. Each fan quad repeats its apex, so Builder.Quad keeps
        // one triangle of it.
        foreach (RefugePavilionPlan.Lantern l in RefugePavilionPlan.Lanterns)
        {
        const double d = .14, h = .3;
        for (int i = 0; i < 8; i++)
        {
            double a0 = i * Math.PI / 4, a1 = (i + 1) * Math.PI / 4;
            float[] P(double a) =>
                Point(l.X + Math.Cos(a) * d, l.CrystalY, l.CrystalZ + Math.Sin(a) * d);
            b.Quad(Point(l.X, l.CrystalY + h, l.CrystalZ), P(a0), P(a1), Point(l.X, l.CrystalY + h, l.CrystalZ));
            b.Quad(Point(l.X, l.CrystalY - h * .9, l.CrystalZ), P(a1), P(a0), Point(l.X, l.CrystalY - h * .9, l.CrystalZ));
        }
        }
        return b.Done();
    }

    /// <summary>One crystal at each measured contact corner:
    /// (x, plateTop, z) repeated one to four times.</summary>
    public static Shape BenchCrystals(float[] contacts)
    {
        // Accepts 3 to 12 floats in whole triples, one triple per crystal.
        if (contacts == null || contacts.Length < 3 || contacts.Length > 12 ||
            contacts.Length % 3 != 0)
        {
            throw new ArgumentException("One to four measured corner contacts required.", nameof(contacts));
        }
        const double d = .075, h = .105;
        var b = new Builder();
        // Per contact, a small double pyramid: ring radius .075 at .012 below the plate top, apex
        // .105 above and .1 below. Two contacts give 16 kept triangles over 64 vertices, since
        // each quad appends four vertices.
        for (int c = 0; c < contacts.Length; c += 3)
        for (int i = 0; i < 8; i++)
        {
            double a0 = i * Math.PI / 4, a1 = (i + 1) * Math.PI / 4;
            double cx = contacts[c], cy = contacts[c + 1], cz = contacts[c + 2];
            float[] P(double a) =>
                Point(cx + Math.Cos(a) * d, cy - .012,
                    cz + Math.Sin(a) * d);
            b.Quad(Point(cx, cy + h, cz), P(a0), P(a1), Point(cx, cy + h, cz));
            b.Quad(Point(cx, cy - .1, cz), P(a1), P(a0), Point(cx, cy - .1, cz));
        }
        return b.Done();
    }

    public static Shape Furniture(int part)
    {
        // Part 0 is bodies, part 1 is tops and part 2 is thin details. Each call builds one part
        // for every piece of furniture. Part 3 is the shared hub's compact chair at the table's
        // south end, facing it.
        if (part < 0 || part > 3) throw new ArgumentOutOfRangeException(nameof(part));
        var b = new Builder();
        // Octagonal prism: a width × depth rectangle with corners cut by 24% of the smaller half
        // extent, bottom at y, top outline scaled to 96% so the sides lean in. Example: width 1.70
        // and depth 1.12 give half extents .85 and .56 and a cut of .1344.
        void Prism(double x, double y, double z, double width, double height, double depth)
        {
            double a = width / 2d, d = depth / 2d;
            const double chamfer = 0.24;
            double outer = Math.Min(a, d) * chamfer;
            double[] xs = { -a + outer, a - outer, a, a, a - outer, -a + outer,
                -a, -a };
            double[] zs = { -d, -d, -d + outer, d - outer, d, d, d - outer, -d + outer };
            float[] P(int i, bool top) => Point(
                x + xs[i] * (top ? .96 : 1), y + (top ? height : 0), z + zs[i] * (top ? .96 : 1));
            for (int i = 0; i < 8; i++)
            {
                // n wraps 7 to 0 to close the ring; each step adds one side quad and one fan
                // triangle each for the top and the bottom.
                int n = (i + 1) % 8;
                b.Quad(P(i, false), P(i, true), P(n, true), P(n, false));
                b.Quad(Point(x, y + height, z), P(n, true), P(i, true), Point(x, y + height, z));
                b.Quad(Point(x, y, z), P(i, false), P(n, false), Point(x, y, z));
            }
        }
        // Two pieces mirrored at x = ±2, z = 5.5, with bodies, tops and details chosen by part.
        foreach (int side in new[] { -1, 1 })
        {
            double x = side * 2;
            if (part == 0)
            {
                Prism(x, -.08, 5.5, 1.70, .20, 1.12);
                Prism(x, 0.1, 5.5, 1.48, .68, 0.96);
            }
            if (part == 1)
            {
                Prism(x, .77, 5.5, 1.58, .17, 1.04);
            }
            if (part == 2)
            {
                Prism(x, .945, 5.5, .48, .014, .64);
                Prism(x, .48, 5.03, .75, .035, .025);
            }
        }
        // The piece at x = -7.5, z = 2.
        if (part == 0)
        {
            Prism(-7.5, -.08, 2.0, 1.05, .87, 1.65);
        }
        if (part == 1)
        {
            Prism(-7.5, .78, 2.0, 1.65, .18, 2.8);
        }
        if (part == 2)
        {
            Prism(-7.5, .965, 2.0, .9, .012, 1.7);
            Prism(-7.5, .978, 2.0, .15, .012, .85);
        }
        // Pieces on either side of x = -7.5, at -9.2 and -5.8; part 0 gives each two blocks at z
        // 1.15 and 2.85.
        foreach (double x in new[] { -9.2, -5.8 })
        {
            if (part == 0)
            {
                foreach (double z in new[] { 1.15, 2.85 })
                {
                    Prism(x, -.08, z, .44, .57, .48);
                }
            }
            if (part == 1)
            {
                Prism(x, .47, 2, .78, .19, 2.7);
                // Shifts .28 away from x = -7.5: -9.2 gives -9.48 and -5.8 gives -5.52.
                Prism(x + (x < -7.5 ? -.28 : .28), .6, 2, .16, .48, 2.55);
            }
            if (part == 2)
            {
                Prism(x, .665, 2, .07, .014, 2.25);
            }
        }
        if (part == 3)
        {
            // A seat block from the floor and a .08-deep upright from .45 to 1.0, placed at z
            // -.01.
            Prism(-7.5, -.08, .2, .5, .53, .5);
            Prism(-7.5, .45, -.01, .5, .55, .08);
        }
        return b.Done();
    }

    /// <summary>
    /// Nominal terrain ring radii; rings up to 12 keep their radius and height 0, later ones are
    /// pulled toward the outline by TerracePoint, and the last lands on it.
    /// </summary>
    private static readonly double[] TerraceRadii = { 0, 4, 8, 12, 14, 16, 17.5, 19 };
    /// <summary>
    /// Outline radius at each of 24 vertices spaced 15 degrees apart, starting on +x.
    /// </summary>
    private static readonly double[] OutlineRadii =
    {
        20.4, 19.1, 21.8, 23.2, 21.8, 19.5, 20.1, 18.5,
        19.8, 22.8, 22.0, 20.8, 19.1, 20.6, 21.7, 20.5,
        22.0, 20.5, 18.7, 19.8, 21.8, 22.8, 20.0, 18.3
    };
    /// <summary>
    /// Rim height at each outline vertex, interpolated along edges by TerraceEdge.
    /// </summary>
    private static readonly double[] OutlineHeights =
    {
        .58, .72, .86, .75, .60, .38, .45, .62,
        .84, .71, .95, .74, .54, .28, .46, .72,
        .84, .56, .33, .51, .77, .92, .68, .40
    };

    /// <summary>
    /// Valid tiers are 1 to TrophyMemorialCount.
    /// </summary>
    private static void RequireTrophyTier(int tier)
    {
        if (tier < 1 || tier > TrophyMemorialCount)
        {
            throw new ArgumentOutOfRangeException(nameof(tier));
        }
    }

    /// <summary>Memorial top on an arch of 7 + 3.6 * sin(turn).</summary>
    public static float TrophyMemorialTop(int tier)
    {
        RequireTrophyTier(tier);
        // Tier 1 gives 7, tiers 4 and 5 about 10.51, and tier 8 returns to 7 as the angle reaches
        // π.
        return 7f + 3.6f * (float)Math.Sin((tier - 1) * Math.PI / 7.0);
    }

    /// <summary>Height above the placement where its top reaches the arch.</summary>
    public static float TrophyMemorialHeight(int tier, float slide = 0f)
    {
        // Placement Y already includes the burial, so the height covers the buried part too.
        // Example: lowest sampled ground .6 gives Y .32, and tier 1 then needs 7 − .32 = 6.68.
        return TrophyMemorialTop(tier) - TrophyMemorialPlacement(tier, slide).Y;
    }

    public static (float BaseX, float BaseZ, float TipX, float TipZ) TrophyShoreEdge(
        int tier)
    {
        RequireTrophyTier(tier);
        // Tier 1 maps to outline edge 9 and tier 8 to edge 2. Sector c × 4 lies exactly on outline
        // vertex c, so the edge runs from vertex c to vertex c + 1.
        int c = 10 - tier;
        (double aX, _, double aZ, _) = TerraceEdge(c * 4);
        (double bX, _, double bZ, _) = TerraceEdge((c + 1) * 4);
        return ((float)aX, (float)aZ, (float)bX, (float)bZ);
    }

    private static (float X, float Z, float Yaw) TrophyFrame(int tier, float slide)
    {
        RequireTrophyTier(tier);
        if (float.IsNaN(slide) || float.IsInfinity(slide) ||
            Math.Abs(slide) > TrophySlideLimit)
        {
            throw new ArgumentOutOfRangeException(nameof(slide));
        }
        var (bx, bz, tx, tz) = TrophyShoreEdge(tier);
        // The position is the edge midpoint moved slide along the edge and .15 along the left
        // normal (-uz, ux), which points inward because outline angles increase from c to c + 1
        // and IslandContains counts the left side as inside. Yaw is the edge heading in degrees.
        double dx = tx - bx, dz = tz - bz;
        double length = Math.Sqrt(dx * dx + dz * dz);
        double ux = dx / length, uz = dz / length;
        float x = (bx + tx) * .5f + (float)(ux * slide - uz * .15f),
            z = (bz + tz) * .5f + (float)(uz * slide + ux * .15f);
        return (x, z, (float)(Math.Atan2(-uz, ux) * 180 / Math.PI));
    }

    public static bool IslandContains(float x, float z, float tolerance = .0001f)
    {
        if (float.IsNaN(x) || float.IsNaN(z) || float.IsInfinity(x) || float.IsInfinity(z))
        {
            return false;
        }
        // Picks the outline edge whose angular wedge holds the point; with every outline radius
        // positive, the point is inside exactly when it lies on the origin's side of that edge.
        // Math.Min keeps the index at most 23.
        double angle = Math.Atan2(z, x);
        if (angle < 0) angle += Math.PI * 2;
        int sector = Math.Min(OutlineRadii.Length - 1,
            (int)(angle * OutlineRadii.Length / (Math.PI * 2)));
        (double aX, _, double aZ, _) = TerraceEdge(sector * 4);
        (double bX, _, double bZ, _) = TerraceEdge((sector + 1) * 4);
        // cross equals the edge length times the signed distance to the left of the edge, so
        // tolerance acts as a distance: points up to tolerance outside still count.
        double ex = bX - aX, ez = bZ - aZ, cross = ex * (z - aZ) - ez * (x - aX);
        return cross >= -tolerance * Math.Sqrt(ex * ex + ez * ez);
    }

    public static (float X, float Z, float Y, float Yaw, float Tilt)
        TrophyMemorialPlacement(int tier, float slide = 0f)
    {
        var (x, z, yaw) = TrophyFrame(tier, slide);
        float y = IslandHeight(x, z);
        // Check the footprint bounds, not just the center; a vertex outside
        // the island is the fatal case.
        double turn = yaw * Math.PI / 180, cos = Math.Cos(turn), sin = Math.Sin(turn);
        // Samples a 5 × 5 grid over the rotated footprint; every sample must be inside the
        // outline, and the lowest ground height among them and the center becomes the base.
        for (int sx = -2; sx <= 2; sx++)
        for (int sz = -2; sz <= 2; sz++)
        {
            // sx = ±2 reaches the full half width, so the grid corners are the footprint corners.
            double lx = sx * TrophyMemorialHalfWidth / 2,
                lz = sz * TrophyMemorialHalfDepth / 2;
            float wx = x + (float)(lx * cos + lz * sin),
                wz = z + (float)(-lx * sin + lz * cos);
            if (!IslandContains(wx, wz))
            {
                throw new InvalidOperationException("Trophy footprint leaves the island polygon.");
            }
            y = Math.Min(y, IslandHeight(wx, wz));
        }
        // Tilt is the heading from the memorial toward the origin in degrees, measured from +z
        // toward +x.
        return (x, z, y - TrophyMemorialBurial, yaw,
            (float)(Math.Atan2(-x, -z) * 180 / Math.PI));
    }

    public static bool TrophySlotOverlaps(float x, float z, float halfWidth, float halfDepth,
        float yaw)
    {
        if (halfWidth < 0 || halfDepth < 0) throw new ArgumentOutOfRangeException(nameof(halfWidth));
        // Separating axis test between the candidate rectangle and a clearance rectangle at every
        // memorial placed with slide 0. The candidate's axes use the same (cos, −sin) yaw
        // convention as TrophyFrame.
        double memorialYaw = yaw * Math.PI / 180,
            ux = Math.Cos(memorialYaw), uz = -Math.Sin(memorialYaw), vx = -uz, vz = ux;
        for (int i = 1; i <= TrophyMemorialCount; i++)
        {
            var (tx, tz, ty) = TrophyFrame(i, 0);
            // a is the memorial's edge direction and b its inward normal; the clearance box is
            // centered 1.14 inward with half extents 1.76 along the edge and 1.37 inward.
            double t = ty * Math.PI / 180, ax = Math.Cos(t), az = -Math.Sin(t), bx = -az,
                bz = ax;
            double distance = 1.14f;
            double cx = tx + bx * distance, cz = tz + bz * distance, dx = x - cx, dz = z - cz;
            double hw = 1.76f,
                hd = 1.37f;
            bool Separated(double nx, double nz)
            {
                // Two boxes are apart on an axis when their projected center distance exceeds the
                // sum of both boxes' projected half extents; exact touching counts as overlap.
                return Math.Abs(dx * nx + dz * nz) >
                    hw * Math.Abs(ax * nx + az * nz) + hd * Math.Abs(bx * nx + bz * nz) +
                    halfWidth * Math.Abs(ux * nx + uz * nz) +
                    halfDepth * Math.Abs(vx * nx + vz * nz);
            }
            // Overlap needs all four axes unseparated; the first overlapping memorial ends the
            // search.
            if (!Separated(ax, az) && !Separated(bx, bz) &&
                !Separated(ux, uz) && !Separated(vx, vz))
            {
                return true;
            }
        }
        return false;
    }

    public static Shape TrophyMemorial(int tier, float slide = 0f)
    {
        float clearance = TrophyMemorialHeight(tier, slide);

        var b = new Builder();
        // Five rings from base to top: straight up to .4, then tapering to .68 of the footprint at
        // the top; the ring at clearance − .3 sets the slope of the last band.
        double[] heights = { 0, .2, .4, clearance - .3, clearance };
        double[] taper = { 1, 1, .88, .73, .68 };
        float[] P(int ring, int corner)
        {
            // Unit chamfered octagon scaled by half width and half depth; (corner + 8) % 8 lets
            // the loops ask for corner 8 and get corner 0. u is n / 4 and v is the ring height.
            double[] x = { -.75, .75, 1, 1, .75, -.75, -1, -1 };
            double[] y = { -1, -1, -.75, .75, 1, 1, .75, -.75 };
            int n = (corner + 8) % 8;
            return Point(x[n] * TrophyMemorialHalfWidth * taper[ring], heights[ring],
                y[n] * TrophyMemorialHalfDepth * taper[ring], n / 4.0, heights[ring]);
        }
        for (int r = 0; r < heights.Length - 1; r++)
        for (int i = 0; i < 8; i++)
        {
            b.Quad(P(r, i + 1), P(r, i), P(r + 1, i), P(r + 1, i + 1));
        }
        for (int i = 0; i < 8; i++)
        {
            // Closed upper cap and flat base.
            b.Quad(Point(0, clearance, 0), P(4, i + 1), P(4, i), Point(0, clearance, 0));
            b.Quad(Point(0, 0, 0), P(0, i), P(0, i + 1), Point(0, 0, 0));
        }
        return b.Done();
    }

    private static (double X, double Y, double Z, double Edge) TerraceEdge(int sector)
    {
        // Normalizes sector into 0..95, so -1 gives 95 and 96 gives 0.
        sector = ((sector % IslandSides) + IslandSides) % IslandSides;
        // i is the outline vertex at or before this sector and j the next one, wrapping 23 to 0.
        int i = sector / 4,
            j = (i + 1) % OutlineRadii.Length;
        double angle = sector * Math.PI * 2 / IslandSides,
            a = i * Math.PI * 2 / OutlineRadii.Length,
            b = (i + 1) * Math.PI * 2 / OutlineRadii.Length;
        double px = Math.Cos(a) * OutlineRadii[i],
            pz = Math.Sin(a) * OutlineRadii[i],
            qx = Math.Cos(b) * OutlineRadii[j],
            qz = Math.Sin(b) * OutlineRadii[j];
        double rx = qx - px, rz = qz - pz, sx = Math.Cos(angle), sz = Math.Sin(angle);
        // Intersects the ray from the origin at the sector angle with segment p to q: taking the
        // 2D cross product of t·s = p + k·r with r gives t = (p × q) / (s × r).
        double t = (px * qz - pz * qx) / (sx * rz - sz * rx);
        double x = sx * t, z = sz * t;
        // Fraction along p to q, 0 at p and 1 at q, used to blend height and edge value.
        double edgeT = ((x - px) * rx + (z - pz) * rz) / (rx * rx + rz * rz);
        double y = OutlineHeights[i] + (OutlineHeights[j] - OutlineHeights[i]) * edgeT;
        // Per-vertex value (i × 7 mod 11) / 10 in 0..1, blended along the edge; i = 2 gives .3.
        double edge = (i * 7 % 11) / 10d * (1 - edgeT) + (j * 7 % 11) / 10d * edgeT;
        return (x, y, z, edge);
    }

    private static float[] TerracePoint(int ring, int sector)
    {
        double angle = (sector % IslandSides) * Math.PI * 2 / IslandSides;
        double requested = TerraceRadii[ring];
        // Rings up to 12 get closeness 0; 14, 16 and 17.5 get 2/7, 4/7 and 5.5/7, and 19 gets 1.
        double closeness = Math.Max(0.0, (requested - 12.0) / 7.0);
        double smooth = closeness * closeness * (3 - 2 * closeness);
        var outline = TerraceEdge(sector);
        if (requested > 12)
        {
            // Blends the radius from 12 toward the outline distance, so the last ring lies on the
            // outline. Example, ring 17.5 at sector 0: outline 20.4 gives 12 + 8.4 × .786 ≈ 18.6,
            // and height .882 × .58 ≈ .51.
            requested = 12 + (Math.Sqrt(outline.X * outline.X + outline.Z * outline.Z) - 12) * closeness;
        }
        // Height uses the smoothstep of closeness, so the terrain leaves the flat center without a
        // crease.
        double y = smooth * outline.Y;
        double x = Math.Cos(angle) * requested, z = Math.Sin(angle) * requested;
        return GroundPoint(x, y, z);
    }

    /// <summary>
    /// Planar top-down UV: u = .5 + x / 42, v = .5 + z / 42.
    /// </summary>
    private static float[] GroundPoint(double x, double y, double z) =>
        Point(x, y, z, 0.5 + x / GroundAtlasSpan, 0.5 + z / GroundAtlasSpan);
    /// <summary>
    /// One underside ring below the rim: the outline point is pulled in by shoulder, shifted by z
    /// along x and by carve along z, and lowered to the value held in unused. Each ring's numbers
    /// drift with the outline's Edge value, so the underside changes from sector to sector.
    /// </summary>
    private static float[] StratumPoint(int ring, int sector)
    {
        var lip = TerraceEdge(sector);
        double s = lip.Edge;
        double shoulder, unused, z, carve;
        switch (ring)
        {
            case 0: shoulder = .975 - .012 * s; unused = -1.30 - .35 * s;
                z = 0; carve = 0; break;
            case 1: shoulder = .905 - .018 * s; unused = -1.63 - .35 * s;
                z = -.30; carve = .20; break;
            case 2: shoulder = .890 - .025 * s; unused = -3.80 - .45 * s;
                z = -.30; carve = .20; break;
            case 3: shoulder = .815 - .022 * s; unused = -4.13 - .45 * s;
                z = .40; carve = -.30; break;
            default: shoulder = .755 - .035 * s; unused = -7.10 - .45 * s;
                z = .40; carve = -.30; break;
        }
        double y = unused;
        return GroundPoint(lip.X * shoulder + z, y, lip.Z * shoulder + carve);
    }

    public static Shape Island()
    {
        var b = new Builder();
        for (int i = 0; i < IslandSides; i++)
        {
            // Summit fan.
            b.Quad(GroundPoint(0, 0, 0), TerracePoint(1, i + 1), TerracePoint(1, i),
                GroundPoint(0, 0, 0));
            // Rings 1 to 7: six bands of quads, the last reaching the outline.
            for (int ring = 1; ring < TerraceRadii.Length - 1; ring++)
            {
                b.Quad(TerracePoint(ring, i), TerracePoint(ring, i + 1),
                    TerracePoint(ring + 1, i + 1), TerracePoint(ring + 1, i));
            }
            float[] previous = TerracePoint(TerraceRadii.Length - 1, i),
                recent = TerracePoint(TerraceRadii.Length - 1, i + 1);
            // Five underside rings hang from the rim, each quad joining the previous pair to the
            // next lower pair.
            for (int stratum = 0; stratum < 5; stratum++)
            {
                float[] lower = StratumPoint(stratum, i), lowerNext = StratumPoint(stratum, i + 1);
                b.Quad(previous, recent, lowerNext, lower);
                previous = lower;
                recent = lowerNext;
            }
            // Closed lower base.
            b.Quad(previous, recent,
                GroundPoint(.4, -7.7, -0.3), GroundPoint(.4, -7.7, -0.3));
        }
        return b.Done();
    }

    public static float IslandHeight(float x, float z)
    {
        // Barycentric coordinates of (x, z) in triangle p, q, r over the x-z plane, with height
        // interpolated from their y values. Returns false for triangles nearly flat in plan and
        // for points outside by more than a small tolerance.
        bool Triangle(float[] p, float[] q, float[] r, out float height)
        {
            double det = (q[2] - r[2]) * (p[0] - r[0]) + (r[0] - q[0]) * (p[2] - r[2]);
            if (Math.Abs(det) < 1e-8)
            {
                height = 0f;
                return false;
            }
            double l1 = ((q[2] - r[2]) * (x - r[0]) + (r[0] - q[0]) * (z - r[2])) / det;
            double l2 = ((r[2] - p[2]) * (x - r[0]) + (p[0] - r[0]) * (z - r[2])) / det;
            height = (float)(l1 * p[1] + l2 * q[1] + (1 - l1 - l2) * r[1]);
            return l1 >= -1e-5 && l2 >= -1e-5 && l1 + l2 <= 1.00001;
        }
        double angle = Math.Atan2(z, x);
        if (angle < 0) angle += Math.PI * 2;
        // Same sector as the mesh, among 96.
        int i = Math.Min(95, (int)(angle * 96 / (Math.PI * 2)));
        // Tests triangles split the way Builder.Quad splits Island's ring quads, (a, c, d) then
        // (a, d, e). In ring 0, a and c are both the origin, so the first triangle is rejected as
        // degenerate and the second matches the summit fan.
        for (int ring = 0; ring < TerraceRadii.Length - 1; ring++)
        {
            var a = TerracePoint(ring, i);
            var c = TerracePoint(ring, i + 1);
            var d = TerracePoint(ring + 1, i + 1);
            var e = TerracePoint(ring + 1, i);
            if (Triangle(a, c, d, out float y) || Triangle(a, d, e, out y)) return y;
        }
        // Beyond the rim, the outer ring's height at this sector is returned.
        return TerracePoint(TerraceRadii.Length - 1, i)[1];
    }

    public static Shape Outcrops(bool accentsOnly = false)
    {
        var b = new Builder();
        // One seven-sided rock: a wobbled base outline rotated by yaw, a top ring at .68 of the
        // base offset, and fan caps.
        void Rock(double x, double z, double width, double depth, double height, double yaw, int seed)
        {
            // Only accent builds filter: rocks overlapping a memorial clearance, or for which
            // RefugeReturnPortalPlan.OverlapsRock returns true, are skipped. Negating yaw and
            // converting to degrees maps Rock's rotation onto TrophySlotOverlaps' (cos, −sin)
            // convention.
            if (accentsOnly &&
                TrophySlotOverlaps((float)x, (float)z, (float)width * .5f,
                    (float)depth * .5f, (float)(-yaw * 180 / Math.PI)))
            {
                return;
            }
            if (accentsOnly &&
                RefugeReturnPortalPlan.OverlapsRock((float)x, (float)z, (float)width * .5f,
                    (float)depth * .5f, (float)(-yaw * 180 / Math.PI)))
            {
                return;
            }
            float[][] points = new float[7][];
            double y = IslandHeight((float)x, (float)z);
            for (int i = 0; i < 7; i++)
            {
                // Wobble spans .76 to 1 of the nominal radii, varied by seed.
                double a = i * Math.PI * 2 / 7,
                    wobble = .88 + .12 * Math.Sin(i * 2.3 + seed),
                    local_x = Math.Cos(a) * width / 2 * wobble,
                    local_z = Math.Sin(a) * depth / 2 * wobble;
                double wx = x + local_x * Math.Cos(yaw) - local_z * Math.Sin(yaw),
                    wz = z + local_x * Math.Sin(yaw) + local_z * Math.Cos(yaw);
                // Only x and z of these points are used later.
                points[i] = Point(wx, 0, wz);
                y = Math.Min(y, IslandHeight((float)wx, (float)wz));
            }
            // Sinks the base .32 below the lowest ground under the center and the seven base
            // corners, so a rock on a slope shows no gap.
            double bottom = y - .32;
            float[] P(int i, bool top)
            {
                float[] p = points[i];
                return Point(top ? x + (p[0] - x) * .68 : p[0],
                    top ? bottom + height * (.85 + .15 * Math.Sin(i * 1.8 + seed)) : bottom,
                    top ? z + (p[2] - z) * .68 : p[2], i / 7.0, top ? 1 : 0);
            }
            for (int i = 0; i < 7; i++)
            {
                int n = (i + 1) % 7;
                b.Quad(P(i, false), P(i, true), P(n, true), P(n, false));
                // The repeated corner leaves one triangle per fan quad.
                b.Quad(P(i, true), Point(x, bottom + height * .88, z),
                    P(n, true), P(n, true));
                b.Quad(P(i, false), P(n, false), Point(x, bottom, z), Point(x, bottom, z));
            }
        }
        // Accent rocks: at each of six angles, a large rock at radius 17.2 and a smaller one .15
        // rad further on at 16.3 or 17.2.
        double[] ribbonAngles = { .1, .85, 1.45, 2.5, 3.45, 4.85 };
        for (int i = 0; i < ribbonAngles.Length; i++)
        {
            double a = ribbonAngles[i], outer = 17.2;
            Rock(Math.Cos(a) * outer, Math.Sin(a) * outer,
                3.8 + i % 3 * .55, 2.2 + i % 4 * .22, 1.15 + i % 3 * .55, a + .5, i);
            a += .15;
            outer = 16.3 + i % 2 * .9;
            Rock(Math.Cos(a) * outer, Math.Sin(a) * outer,
                2.1, .9 + i % 3 * .25, .55 + i % 2 * .30, a - .6, i + 13);
        }
        if (accentsOnly)
        {
            return b.Done();
        }
        // The full build adds three rocks on each side of x = 0, at x ±10.5 or ±11.5 and z -7, -2
        // and 3.
        foreach (int west in new[] { -1, 1 })
        {
            for (int i = 0; i < 3; i++)
            {
                Rock(west * (10.5 + i % 2), -7 + i * 5, 1.7, .95,
                    .5 + i * .15, i * .8, i + 22);
            }
        }
        // Nine more rocks per ribbon angle in a 3 × 3 grid: angle offsets −.105, 0 and .105 plus a
        // small per-ribbon shift, radii 14.9, 15.78 and 16.66 from integer column / 3, jittered by
        // .12 × sin. The full build totals 72 rocks.
        for (int ribbon = 0; ribbon < ribbonAngles.Length; ribbon++)
        {
            for (int column = 0; column < 9; column++)
            {
                double a = ribbonAngles[ribbon] + (column % 3 - 1) * .105 +
                    (ribbon % 2 == 0 ? .03 : -.04);
                double dist = 14.9 + column / 3 * .88 + .12 * Math.Sin(ribbon + column * 1.7);
                Rock(Math.Cos(a) * dist, Math.Sin(a) * dist, .75 + (column + ribbon) % 4 * .24,
                    .6 + (column * 2 + ribbon) % 3 * .2, .58 + (column + ribbon) % 4 * .14,
                    ribbon * .71 + column * 1.37, 50 + ribbon * 9 + column);
            }
        }
        return b.Done();
    }

    public static (float R, float G, float B) StoneAlbedo(double u, double v)
    {
        // Value noise repeating n cells per unit of u and v: the hash takes coordinates mod n, so
        // x + 1 = n wraps to 0 and the pattern tiles at integer u and v.
        double Noise(int n, int seed)
        {
            double H(int a, int r)
            {
                const uint P1 = 374761393, P2 = 668265263, P3 = 1274126177;
                uint h = (uint)(a % n * P1 + r % n * P2 + seed * P3);
                // Mixes the bits and scales the 32-bit result into 0..1.
                h ^= h >> 13; h *= P3; return (h ^ (h >> 16)) / 4294967295.0;
            }
            double m = (u - Math.Floor(u)) * n, i = (v - Math.Floor(v)) * n;
            int x = (int)Math.Floor(m), y = (int)Math.Floor(i);
            double fx = m - x, fy = i - y;
            // Smoothstep weights for blending the four corner hashes bilinearly.
            fx = fx * fx * (3 - 2 * fx); fy = fy * fy * (3 - 2 * fy);
            double a = H(x, y) * (1 - fx) + H(x + 1, y) * fx;
            double b = H(x, y + 1) * (1 - fx) + H(x + 1, y + 1) * fx;
            return a * (1 - fy) + b * fy;
        }
        // The constant named pi is 2π, so each unit of 5u + 3v is one full sine period.
        const double pi = Math.PI * 2;
        // Offset shared by all three channels: large spans about ±.013 and medium about ±.01.
        double large = (Noise(211, 31) - .5) * .018 + (Noise(503, 41) - .5) * .008;
        double medium = (Noise(7, 7) - .5) * .012 + (Noise(19, 19) - .5) * .008;
        // tuft nears 0 along lines where 5u + 3v, shifted by noise, is a multiple of one half;
        // integer multipliers keep those lines tiling with u and v.
        double tuft = Math.Abs(Math.Sin(pi * (u * 5 + v * 3) + (Noise(11, 13) - .5) * 6));
        // Highlight reaches .018 on those lines and vanishes once tuft passes .05; it is weighted
        // .72, 1 and 1.5 for red, green and blue.
        double highlight = Math.Max(0, 1 - tuft / .05) * .018;
        return ((float)(.245 + large + medium + highlight),
            (float)(.255 + large + medium + highlight * .72),
            (float)(.31 + large + medium + highlight * 1.5));
    }

    /// <summary>
    /// Final mesh: three position floats per vertex, three indices per triangle, two UV floats and
    /// four color floats per vertex, shade repeated in RGB and alpha last.
    /// </summary>
    public sealed class Shape
    {
        public float[] Vertices { get; }
        public int[] Triangles { get; }
        public float[] UV { get; }
        public float[] Colors { get; }

        internal Shape(List<float> v, List<int> t, List<float> uv, List<float> colors)
        {
            // ToArray copies, so later changes to the builder's lists do not reach this Shape.
            Vertices = v.ToArray();
            Triangles = t.ToArray();
            UV = uv.ToArray();
            Colors = colors.ToArray();
        }
    }

    /// <summary>
    /// Accumulates quads into parallel vertex, UV and color lists plus a triangle index list.
    /// </summary>
    private sealed class Builder
    {
        private readonly List<float> _v = new List<float>();
        private readonly List<float> _uv = new List<float>();
        private readonly List<float> _colors = new List<float>();
        private readonly List<int> _t = new List<int>();

        internal void Quad(float[] a, float[] b, float[] c, float[] d)
        {
            // Index of this quad's first vertex; all four corners are appended even when both
            // triangles are dropped.
            int first = _v.Count / 3;
            float[][] corners = { a, b, c, d };
            void Triangle(int x, int y, int z)
            {
                float[] p = corners[x], q = corners[y], r = corners[z];
                double ux = q[0] - p[0], uy = q[1] - p[1], uz = q[2] - p[2];
                double vx = r[0] - p[0], vy = r[1] - p[1], vz = r[2] - p[2];
                // Degenerate triangles, such as the collapsed half of a fan quad, are skipped.
                double area = Math.Pow(uy * vz - uz * vy, 2) + Math.Pow(uz * vx - ux * vz, 2) +
                    Math.Pow(ux * vy - uy * vx, 2);
                // area is the squared length of the cross product, four times the squared triangle
                // area.
                if (area > 1e-12)
                {
                    _t.AddRange(new[] { first + x, first + y, first + z });
                }
            }
            foreach (float[] corner in corners)
            {
                _v.AddRange(new[] { corner[0], corner[1], corner[2] });
                _uv.AddRange(new[] { corner[3], corner[4] });
                _colors.AddRange(new[] { corner[5], corner[5], corner[5], corner[6] });
            }
            // Fixed split along diagonal a to c; IslandHeight relies on this same split.
            Triangle(0, 1, 2);
            Triangle(0, 2, 3);
        }

        internal Shape Done() => new Shape(_v, _t, _uv, _colors);
    }
}
