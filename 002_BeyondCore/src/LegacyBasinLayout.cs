/*
 * Hard-codes one landscape (district centres, route and cave polylines, a gorge channel, named
 * settings with families) and derives terrain and placement queries from it. Height starts from
 * Gaussian hills and noise, then pulls the surface in turn toward a lake floor, the gorge, route
 * heights and flat district pads, and adds a rim near the boundary, so later steps override
 * earlier ones where their weights are high. CollisionHeight interpolates Height on a unit grid,
 * while Reserved and CaveOpening test placement.
 */
using System;
using System.Collections.Generic;
using Math = System.Math;

namespace Beyond.Core;

public static class LegacyBasinLayout
{
    public const int Revision = 1;
    public const int SupportHalfSize = 224;
    public const int VisualHalfSize = 768;
    public const float WaterLevel = -4f;

    /// <summary>
    /// Matches only three cases: no preview and no basin with amount 0 and layout 0; preview
    /// without basin with amount 1 and layout 0; preview with basin with amount 1 and layout 1.
    /// </summary>
    public static bool VisitModeMatches(bool preview, bool basin, int amount, int layout) =>
        (!basin || preview) && amount == (preview ? 1 : 0) && layout == (basin ? 1 : 0);

    /// <summary>
    /// P indexes this list by id, so each id must equal its position.
    /// </summary>
    public static readonly IReadOnlyList<RealmDistrict> Districts = Array.AsReadOnly(new[]
    {
        new RealmDistrict(0, "Lantern Shelf", -96f, 14f, -140f),
        new RealmDistrict(1, "Whispercut Valley", -132f, 16f, -16f),
        new RealmDistrict(2, "Mirrorfen", 24f, -2f, -36f),
        new RealmDistrict(3, "The Hanging Wood", 114f, 34f, 54f),
        new RealmDistrict(4, "Sunderfall Gorge", 134f, 12f, -70f),
        new RealmDistrict(5, "The Undervein", -38f, -22f, 34f),
        new RealmDistrict(6, "Glasswind Saddle", -68f, 58f, 126f),
        new RealmDistrict(7, "The Broken Crown", 38f, 86f, 128f),
        new RealmDistrict(8, "Cinder Garden", 54f, 12f, -136f)
    });
    /// <summary>
    /// Built through P, so Districts must stay declared above it because static initializers run in
    /// textual order. The y values are the heights Height levels toward, and the last three routes
    /// end where a cave polyline begins.
    /// </summary>
    public static readonly RealmPoint[][] Routes =
    {
        new[] { P(0), new RealmPoint(-142f, 15f, -98f), P(1) },
        new[] { P(1), new RealmPoint(-162f, 27f, 49f), new RealmPoint(-134f, 40f, 100f), P(6) },
        new[] { P(6), new RealmPoint(-34f, 64f, 166f), new RealmPoint(20f, 69f, 169f), new RealmPoint(-8f, 76f, 113f), new RealmPoint(64f, 82f, 94f), P(7) },
        new[] { P(7), new RealmPoint(110f, 72f, 156f), new RealmPoint(157f, 57f, 115f), P(3) },
        new[] { P(3), new RealmPoint(158f, 23f, 5f), P(4) },
        new[] { P(4), new RealmPoint(126f, 13f, -127f), P(8) },
        new[] { P(8), new RealmPoint(-12f, 12f, -165f), P(0) },
        new[] { P(1), new RealmPoint(-92f, 5f, -65f), new RealmPoint(-56f, -2f, -65f), new RealmPoint(12f, -2f, -66f), new RealmPoint(35f, -2f, -66f), new RealmPoint(70f, 0f, -65f), P(4) },
        new[] { new RealmPoint(-56f, -2f, -65f), new RealmPoint(-10f, 3f, -108f), P(8) },
        new[] { P(1), new RealmPoint(-70f, 3f, 12f), new RealmPoint(-20f, -2f, 18f), new RealmPoint(35f, 10f, 24f), P(3) },
        new[] { P(2), new RealmPoint(35f, -2f, -66f) },
        new[] { new RealmPoint(70f, 0f, -65f), new RealmPoint(80f, 12f, -12f), P(3) },
        new[] { P(1), new RealmPoint(-125f, 17f, 14f) },
        new[] { new RealmPoint(-134f, 40f, 100f), new RealmPoint(-154f, 40f, 116f) },
        new[] { new RealmPoint(-56f, -2f, -65f), new RealmPoint(-62f, -2f, -42f) }
    };
    public static readonly RealmPoint[][] Caves =
    {
        new[] { new RealmPoint(-125f, 17f, 14f), new RealmPoint(-105f, 5f, 30f), new RealmPoint(-84f, -8f, 45f), new RealmPoint(-60f, -22f, 40f), P(5) },
        new[] { new RealmPoint(-154f, 40f, 116f), new RealmPoint(-128f, 25f, 124f), new RealmPoint(-105f, 10f, 116f), new RealmPoint(-86f, -5f, 100f), new RealmPoint(-54f, -22f, 70f), P(5) },
        new[] { new RealmPoint(-62f, -2f, -42f), new RealmPoint(-72f, -10f, -17f), new RealmPoint(-53f, -22f, 5f), P(5) }
    };
    public static readonly RealmPoint[] GorgeWater =
    {
        new RealmPoint(177f, 24f, 36f), new RealmPoint(177f, 24f, 12f), new RealmPoint(176f, 10f, -2f),
        new RealmPoint(176f, 10f, -26f), new RealmPoint(160f, -4f, -40f), new RealmPoint(148f, -4f, -44f)
    };
    /// <summary>
    /// Must follow GorgeWater, or it would hold null.
    /// </summary>
    private static readonly RealmPoint[][] GorgeChannel = { GorgeWater };
    /// <summary>
    /// Setting returns an index into this array, and Family is what EnvironmentFloor maps.
    /// </summary>
    public static readonly (string Name, int Family, float X, float Z, float Radius)[] Settings =
    {
        ("Rootlit forest", 0, -94f, -132f, 47f), ("Fern ravine", 0, 140f, 5f, 45f),
        ("Old-growth grove", 0, 110f, 68f, 56f), ("Reed marsh", 1, -10f, 7f, 35f),
        ("Drowned fen", 1, 26f, -35f, 43f), ("Overgrown shore", 1, 58f, -16f, 30f),
        ("Ochre dunes", 2, -130f, -65f, 45f), ("Dry oasis", 2, -103f, -12f, 35f),
        ("Wind-carved badlands", 2, -158f, 42f, 44f),
        ("Stonevein threshold", 3, -123f, 14f, 25f), ("Crystal grotto", 3, -62f, 40f, 25f),
        ("Crypt threshold", 3, -86f, 101f, 22f), ("Alpine pass", 4, -72f, 132f, 50f),
        ("Frozen tarn", 4, -27f, 157f, 35f), ("Wind-scoured summit", 4, 41f, 132f, 56f),
        ("Emberwood", 5, 109f, -119f, 43f), ("Basalt seams", 5, 55f, -137f, 43f),
        ("Star-lit high ruin", 4, 89f, 117f, 27f)
    };
    public static readonly (float Density, float Scale, int Species, int Seed, float Variation, float Cluster)[] Composition =
    {
        (.8f, 1f, 4, 310, .6f, .22f), (.55f, .85f, 6, 370, .5f, .18f), (.95f, 1.15f, 3, 270, .45f, .35f),
        (.16f, .8f, 3, 330, .25f, .12f), (.42f, 1f, 4, 300, .55f, .25f), (.36f, .9f, 5, 340, .5f, .18f),
        (.015f, .6f, 1, 150, .35f, 0f), (.13f, .65f, 3, 170, .45f, .05f), (0f, .6f, 1, 220, .85f, 0f),
        (0f, 1f, 2, 210, .9f, 0f), (0f, 1f, 2, 190, .8f, 0f), (0f, 1f, 2, 220, .7f, 0f),
        (.22f, .65f, 1, 160, .65f, .08f), (.02f, .55f, 1, 120, .4f, 0f), (0f, .6f, 0, 220, .9f, 0f),
        (.75f, .85f, 4, 260, .65f, .35f), (.05f, .7f, 2, 280, .95f, .05f), (0f, .6f, 1, 250, .85f, 0f)
    };
    public static readonly int[] FoundationDistricts = { 0, 2, 3, 7 };

    private static RealmPoint P(int id) => Districts[id].Center;
    private static float S(float t) => LandscapePreviewLayout.Smooth(t);
    private static float N(float x, float z, int seed) => LandscapePreviewLayout.Noise(x, z, seed);
    /// <summary>
    /// Elliptical Gaussian: 1 at (cx, cz), about 0.37 at a distance of rx along x or rz along z.
    /// </summary>
    private static float G(float x, float z, float cx, float cz, float rx, float rz) =>
        (float)Math.Exp(-((x - cx) * (x - cx) / (rx * rx) + (z - cz) * (z - cz) / (rz * rz)));
    /// <summary>
    /// Ranges from 186 to 212 with angle, since the two waves add at most 8 + 5 to 199.
    /// </summary>
    public static float BoundaryRadius(float angle) => 199f + 8f * (float)Math.Sin(angle * 3f + .6f) + 5f * (float)Math.Cos(angle * 5f - 1f);
    public static bool InsideTravelBounds(float x, float y, float z) =>
        y >= -50f && y <= 190f && Radius(x, z) <= BoundaryRadius((float)Math.Atan2(z, x)) + 3f;
    /// <summary>
    /// Looser than InsideTravelBounds in both height and radius, so every point inside travel
    /// bounds is also contained.
    /// </summary>
    public static bool Contains(float x, float y, float z) =>
        y >= -65f && y <= 210f && Radius(x, z) <= BoundaryRadius((float)Math.Atan2(z, x)) + 12f;
    private static float Radius(float x, float z) => (float)Math.Sqrt(x * x + z * z);

    /// <summary>
    /// The score is squared distance over squared radius plus noise times 0.15, so a point one
    /// radius from a centre scores 1 before noise; ties keep the earlier index because the
    /// comparison is strict.
    /// </summary>
    public static int Setting(float x, float z)
    {
        int best = 0;
        float nearest = float.MaxValue;
        for (int i = 0; i < Settings.Length; i++)
        {
            var s = Settings[i];
            float dx = x - s.X, dz = z - s.Z;
            float score = (dx * dx + dz * dz) / (s.Radius * s.Radius) + N(x * .045f, z * .045f, 123 + i) * .15f;
            if (score < nearest) { nearest = score; best = i; }
        }
        return best;
    }
    public static int Family(float x, float z) => Settings[Setting(x, z)].Family;

    public static int EnvironmentFloor(float x, float y, float z)
    {
        // Deep points with z above -25 give 6 whatever their family; family 0 falls to the default
        // 2.
        if (y < -10f && z > -25f) return 6;
        return Family(x, z) switch
        {
            1 => 3, 2 => 1,
            3 => 6, 4 => 13, 5 => 12,
            _ => 2
        };
    }
    public static float Density(float x, float z) =>
        Math.Max(.1f, Math.Min(1f, .62f + N(x * .034f, z * .034f, 193) * .3f + N(x * .11f, z * .11f, 827) * .18f));
    public static float RouteDistance(float x, float z) => Nearest(Routes, x, z, out _, true);
    public static float CaveDistance(float x, float z, out float height) => Nearest(Caves, x, z, out height, false);
    /// <summary>
    /// Projects (x, z) onto each segment in the horizontal plane, clamps u to the segment and keeps
    /// the nearest; height is the segment's y at u, eased by S when requested. For a = (0, 2, 0), b
    /// = (10, 12, 0) and point (4, 3): u = 0.4, distance 3, linear height 6. A zero-length segment
    /// yields NaN and never wins.
    /// </summary>
    private static float Nearest(RealmPoint[][] paths, float x, float z, out float height, bool ease = false)
    {
        float best = float.MaxValue; height = 0;
        foreach (var path in paths)
        {
            for (int i = 1; i < path.Length; i++)
            {
                var a = path[i - 1]; var b = path[i];
                float wx = b.X - a.X, wz = b.Z - a.Z;
                float u = Math.Max(0, Math.Min(1, ((x - a.X) * wx + (z - a.Z) * wz) / (wx * wx + wz * wz)));
                float dx = x - a.X - wx * u, dz = z - a.Z - wz * u, d = dx * dx + dz * dz;
                if (d < best) { best = d; height = a.Y + (b.Y - a.Y) * (ease ? S(u) : u); }
            }
        }
        return (float)Math.Sqrt(best);
    }
    public static float Height(float x, float z)
    {
        float broad = N(x * .012f, z * .012f, 671), large = N(x * .048f, z * .048f, 713);
        float detail = N(x * .22f, z * .22f, 391) * .28f;
        // 15 plus hills of 76 around (25, 137) and 24 around (124, 62), minus a 30-deep hollow
        // around (13, -28).
        float h = 15f + 76f * G(x, z, 25, 137, 118, 79) + 24f * G(x, z, 124, 62, 65, 90) - 30f * G(x, z, 13, -28, 84, 69);
        h += broad * 6f + large * 2.8f + detail;
        float lake = LakeMask(x, z);
        h = h * (1f - lake) + (-9f + large * .5f + detail) * lake;
        float cut = Nearest(GorgeChannel, x, z, out float cutHeight);
        // The argument (cut - 3) / 7 is 0 at 3 units from the channel and 1 at 10; the pull is
        // toward 3 below the channel's own height.
        float cutBlend = 1f - S((cut - 3f) / 7f); h += (cutHeight - 3f + detail * .25f - h) * cutBlend;
        float route = Nearest(Routes, x, z, out float routeHeight, true);
        // The argument is 0 at 3.5 units and 1 at 9.5 units from a route; applied after the gorge,
        // so it wins where both reach.
        float routeBlend = 1f - S((route - 3.5f) / 6f); h += (routeHeight + detail * .14f - h) * routeBlend;
        foreach (int id in FoundationDistricts)
        {
            var d = P(id);
            // Distance outside the pad rectangle, zero inside it, so the pull toward the centre's
            // height is measured from the pad edge, its argument reaching 1 at 12 units out.
            float dx = Math.Max(0, Math.Abs(x - d.X) - FoundationHalfX(id));
            float dz = Math.Max(0, Math.Abs(z - d.Z) - FoundationHalfZ(id));
            float blend = 1f - S((float)Math.Sqrt(dx * dx + dz * dz) / 12f);
            h += (d.Y - h) * blend;
        }
        float r = Radius(x, z), boundary = BoundaryRadius((float)Math.Atan2(z, x));
        // The argument is 0 at 16 units inside the boundary and 1 at 21 units beyond it.
        float rim = S((r - (boundary - 16f)) / 37f) *
            (30f + N(x * .017f, z * .017f, 329) * 16f);
        h += rim * S((route - 5f) / 12f);
        if (r > 260f) h += S((r - 260f) / 170f) * (35f + N(x * .009f, z * .009f, 179) * 31f);
        return h;
    }

    public static float FoundationHalfX(int id) => id == 3 ? 11f : id == 0 ? 9f : id == 7 ? 10f : 7f;
    public static float FoundationHalfZ(int id) => id == 0 ? 7f : id == 7 ? 9f : 6f;

    /// <summary>
    /// A spot is reserved within 3.2 + radius of a route, inside a pad box grown by radius + 2, or
    /// within 6 + radius of a cave path measured horizontally.
    /// </summary>
    public static bool Reserved(float x, float z, float radius)
    {
        if (RouteDistance(x, z) < 3.2f + radius) return true;
        foreach (int id in FoundationDistricts)
        {
            var d = P(id);
            if (Math.Abs(x - d.X) < FoundationHalfX(id) + radius + 2 && Math.Abs(z - d.Z) < FoundationHalfZ(id) + radius + 2) return true;
        }
        return CaveDistance(x, z, out _) < 6f + radius;
    }
    public static float LakeMask(float x, float z)
    {
        // Ellipse centred at (14, -25) with half-axes 54 and 43, so d is 1 on its edge before
        // noise.
        float dx = (x - 14) / 54, dz = (z + 25) / 43;
        float d = (float)Math.Sqrt(dx * dx + dz * dz) + N(x * .055f, z * .055f, 417) * .12f;
        return 1f - S((d - .66f) / .48f);
    }
    /// <summary>
    /// True near a cave's path where the surface lies less than 12 above the cave.
    /// </summary>
    public static bool CaveOpening(float x, float z) => CaveDistance(x, z, out float h) < 6.2f && Height(x, z) < h + 12f;
    public static float CollisionHeight(float x, float z)
    {
        // Splits the unit cell along the diagonal from (x0+1, z0) to (x0, z0+1) and interpolates
        // the triangle that holds the point; for u = 0.25 and v = 0.5 the sum is 0.75, giving a +
        // 0.25(b - a) + 0.5(c - a).
        float x0 = (float)Math.Floor(x), z0 = (float)Math.Floor(z), u = x - x0, v = z - z0;
        float a = Height(x0, z0), b = Height(x0 + 1, z0), c = Height(x0, z0 + 1), d = Height(x0 + 1, z0 + 1);
        return u + v <= 1 ? a + (b - a) * u + (c - a) * v : d + (c - d) * (1 - u) + (b - d) * (1 - v);
    }
}
