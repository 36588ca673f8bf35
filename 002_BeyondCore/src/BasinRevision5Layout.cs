/*
 * Holds one fixed basin layout: named districts, the routes between them, spline-smoothed caves
 * and river, buildings and terrain settings. From these it computes terrain height, water, biome
 * family and cave geometry whenever a caller asks. Static fields initialize from top to bottom, so
 * every array built from another must stay below its source: Caves below CaveWaypoints,
 * CurvedRiver below GorgeWater, Buildings below OriginalBuildings. Height applies many blends in a
 * fixed order, each pulling the running value toward its own target, so later layers win where
 * they overlap. Most queries come down to distance-to-polyline searches over Routes, EscapeRoutes,
 * Caves and the river channel.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Beyond.Core;

public static class BasinRevision5Layout
{
    public const int Revision = 5, SupportHalfSize = 224, VisualHalfSize = 768;
    public const float CaveHalfWidth = 8.6f, CaveCutHalfWidth = 7.6f, CaveRoofCover = 14, WaterLevel = -4;

    /// <summary>
    /// True only for a consistent combination. Basin mode requires preview, and revision must be 1
    /// to 5. Amount must be 1 with preview and 0 without. Layout must equal the revision in basin
    /// mode and be 0 otherwise. For example, preview plus basin at revision 5 needs amount 1 and
    /// layout 5.
    /// </summary>
    public static bool VisitModeMatches(bool preview, bool basin, int amount, int layout, int revision = 5) =>
        (!basin || preview) && revision is >= 1 and <= 5 && amount == (preview ? 1 : 0) && layout == (basin ? revision : 0);

    /// <summary>
    /// P(id) reads the entry at index id, so each district's id must keep matching its array
    /// position.
    /// </summary>
    public static readonly IReadOnlyList<RealmDistrict> Districts = Array.AsReadOnly<RealmDistrict>(
    [
        new(0,"Lantern Shelf",-96,14,-140),new(1,"Whispercut Valley",-132,16,-16),new(2,"Mirrorfen",24,-2,-36),
        new(3,"The Hanging Wood",114,34,54),new(4,"Sunderfall Gorge",134,12,-70),new(5,"The Undervein",-38,-10,34),
        new(6,"Glasswind Saddle",-68,58,126),new(7,"The Broken Crown",38,86,128),new(8,"Cinder Garden",54,12,-136)
    ]);

    /// <summary>
    /// Each polyline starts and ends at a district center or at a point of another route. Three
    /// spurs end exactly where a path in CaveWaypoints begins, which is how the caves join the
    /// network.
    /// </summary>
    public static readonly RealmPoint[][] Routes = new RealmPoint[][]
    {
        [P(0),new(-142,15,-98),P(1)],[P(1),new(-162,27,49),new(-134,40,100),P(6)],
        [P(6),new(-34,64,166),new(20,69,169),new(-8,76,113),new(64,82,94),P(7)],
        [P(7),new(110,72,156),new(157,57,115),P(3)],[P(3),new(128,24,10),new(117,18,-35),P(4)],
        [P(4),new(126,13,-127),P(8)],[P(8),new(-12,12,-165),P(0)],
        [P(1),new(-92,5,-65),new(-56,-2,-65),new(12,-2,-66),new(35,-2,-66),new(70,0,-65),P(4)],
        [new(-56,-2,-65),new(-10,3,-108),P(8)],[P(1),new(-70,3,12),new(-20,-2,18),new(35,10,24),P(3)],
        [P(2),new(35,-2,-66)],[new(70,0,-65),new(80,12,-12),P(3)],[P(1),new(-125,17,14)],
        [new(-134,40,100),new(-154,40,116)],[new(-56,-2,-65),new(-62,-2,-42)]
    };
    /// <summary>
    /// Raw cave centerlines, each ending at the center of district 5; SmoothCaves turns them into
    /// Caves.
    /// </summary>
    private static readonly RealmPoint[][] CaveWaypoints = new RealmPoint[][]
    {
        [new(-125,17,14),new(-128,11,35),new(-113,4,55),new(-88,-3,57),new(-63,-10,34),P(5)],
        [new(-154,40,116),new(-144,32,138),new(-100,22,132),new(-76,13,120),new(-64,5,99),new(-53,-2,80),new(-38,-10,60),P(5)],
        [new(-62,-2,-42),new(-77,-4,-18),new(-65,-10,9),P(5)]
    };
    public static readonly RealmPoint[][] Caves = SmoothCaves();
    public static readonly RealmPoint[] GorgeWater = [new(177,24,36),new(177,24,12),new(176,10,-2),new(176,10,-26),new(177,-4,-44),new(168,-4,-58)];
    private static readonly RealmPoint[][] GorgeChannel = [GorgeWater];
    public static readonly RealmPoint[] CurvedRiver = MakeRiver();
    /// <summary>
    /// Wraps the single river path in an array of paths, because Nearest searches a set of paths.
    /// </summary>
    private static readonly RealmPoint[][] CurvedRiverChannel = [CurvedRiver];

    private static readonly BasinRevision5Building[] OriginalBuildings =
    [
        new(0,BasinBuildingKind.GateHall,-9,-8,4,6), new(0,BasinBuildingKind.BrokenTower,9,7,7,7),
        new(2,BasinBuildingKind.RuinedHall,-6,2,4,8), new(2,BasinBuildingKind.BrokenTower,7,4,6,6),
        new(2,BasinBuildingKind.RuinedHall,0,-9,4,4,90), new(3,BasinBuildingKind.TimberHall,-4,8,8,8),
        new(3,BasinBuildingKind.TimberHall,-20,10,4,6)
    ];
    /// <summary>
    /// Must stay below OriginalBuildings, because static initializers run in textual order.
    /// </summary>
    public static readonly BasinRevision5Building[] Buildings = AllBuildings();

    /// <summary>
    /// Three paths running from the gorge water to route points. Height carves their own valleys,
    /// and RouteDistance counts them as routes.
    /// </summary>
    public static readonly RealmPoint[][] EscapeRoutes =
    [
        [new(177,22.4f,24),new(169,24.6f,24),new(156,24.9f,24),new(158,23,5),new(128,24,10)],
        [new(176,8.4f,-14),new(168,10.5f,-14),new(157,12,-21),new(148,14,-38),P(4)],
        [new(177,-5.6f,-46),new(184,-3.2f,-46),new(181,1,-62),new(168,6,-80),new(151,12,-96),new(126,13,-127)]
    ];

    private static RealmPoint P(int id) => Districts[id].Center;
    /// <summary>
    /// Samples a Catmull-Rom curve in XZ through each cave's waypoints, repeating the first or last
    /// waypoint as the missing neighbour at either end. Each segment adds six points (t = 0 to
    /// 5/6), and the last waypoint is appended once, so n waypoints give 6(n-1)+1 points. The first
    /// cave's six waypoints therefore become 31 points.
    /// </summary>
    private static RealmPoint[][] SmoothCaves()
    {
        var smoothed = new RealmPoint[CaveWaypoints.Length][];
        for (int p = 0; p < smoothed.Length; p++)
        {
            var source = CaveWaypoints[p]; var curve = new List<RealmPoint>();
            for (int i = 0; i < source.Length - 1; i++)
            {
                RealmPoint a = source[Math.Max(0, i - 1)], b = source[i], c = source[i + 1], d = source[Math.Min(source.Length - 1, i + 2)];
                var points = new RealmPoint[7]; var stations = new float[7];
                for (int s = 0; s <= 6; s++)
                {
                    float t = s / 6f, u = t * t, v = u * t;
                    // Uniform Catmull-Rom weights, using the t, u and v of the current step: at
                    // t=0 the result is p1, and at t=1 it is p2.
                    float Curve(float p0, float p1, float p2, float p3) => .5f * (2 * p1 + (-p0 + p2) * t + (2 * p0 - 5 * p1 + 4 * p2 - p3) * u + (-p0 + 3 * p1 - 3 * p2 + p3) * v);
                    points[s] = new(Curve(a.X, b.X, c.X, d.X), 0, Curve(a.Z, b.Z, c.Z, d.Z));
                    // Accumulates the chord length along the sampled curve, so height can be
                    // spread by distance instead of by t.
                    if (s > 0) { float dx = points[s].X - points[s - 1].X, dz = points[s].Z - points[s - 1].Z; stations[s] = stations[s - 1] + (float)Math.Sqrt(dx * dx + dz * dz); }
                }
                // Height runs linearly from b.Y to c.Y by the fraction of the segment length
                // covered (stations[6] is the whole length), so uneven point spacing does not
                // bunch the slope.
                for (int s = 0; s < 6; s++) curve.Add(new(points[s].X, b.Y + (c.Y - b.Y) * stations[s] / stations[6], points[s].Z));
            }
            // Adds the final waypoint exactly, because the loop never emits t=1.
            curve.Add(source[^1]); smoothed[p] = curve.ToArray();
        }
        return smoothed;
    }
    private static BasinRevision5Building[] AllBuildings()
    {
        // Order is original buildings, then the expansions, then one building for each place with
        // HasBuilding.
        var all = new List<BasinRevision5Building>(OriginalBuildings); all.AddRange(BasinRevision5Place.Expansions);
        foreach (var place in BasinRevision5Place.All) if (place.HasBuilding) all.Add(place.Building());
        return all.ToArray();
    }
    /// <summary>
    /// Uses the same Catmull-Rom scheme as SmoothCaves with 12 samples per segment, but eases the
    /// water height from b.Y to c.Y by S(t) instead of by arc length. The six GorgeWater points
    /// yield 5*12+1 = 61 samples.
    /// </summary>
    private static RealmPoint[] MakeRiver()
    {
        var samples = new List<RealmPoint>();
        for (int i = 0; i < GorgeWater.Length - 1; i++)
        {
            RealmPoint a = GorgeWater[Math.Max(0, i - 1)], b = GorgeWater[i], c = GorgeWater[i + 1], d = GorgeWater[Math.Min(GorgeWater.Length - 1, i + 2)];
            const int Subdivisions = 12;
            for (int n = 0; n < Subdivisions; n++)
            {
                float t = n / (float)Subdivisions, u = t * t, v = u * t;
                static float Hermite(float p0, float p1, float p2, float p3, float t, float u, float v) =>
                    .5f * (2 * p1 + (-p0 + p2) * t + (2 * p0 - 5 * p1 + 4 * p2 - p3) * u + (-p0 + 3 * p1 - 3 * p2 + p3) * v);
                samples.Add(new(Hermite(a.X, b.X, c.X, d.X, t, u, v), b.Y + (c.Y - b.Y) * S(t), Hermite(a.Z, b.Z, c.Z, d.Z, t, u, v)));
            }
        }
        samples.Add(GorgeWater[^1]); return samples.ToArray();
    }
    private static float S(float t) => LandscapePreviewLayout.Smooth(t);
    private static float N(float x, float z, int seed) => LandscapePreviewLayout.Noise(x, z, seed);
    /// <summary>
    /// Elliptical Gaussian bump: 1 at (cx, cz), falling to 1/e at a distance of rx along X or rz
    /// along Z.
    /// </summary>
    private static float G(float x, float z, float cx, float cz, float rx, float rz) => (float)Math.Exp(-((x - cx) * (x - cx) / (rx * rx) + (z - cz) * (z - cz) / (rz * rz)));
    /// <summary>
    /// Radius 199 plus waves of amplitude 8 and 5, so the edge always stays between 186 and 212.
    /// </summary>
    public static float BoundaryRadius(float angle) => 199 + 8 * (float)Math.Sin(angle * 3 + .6f) + 5 * (float)Math.Cos(angle * 5 - 1);
    /// <summary>
    /// The stricter of the two bounds: 3 units past the edge and y from -50 to 190, against 12
    /// units and -65 to 210 for Contains.
    /// </summary>
    public static bool InsideTravelBounds(float x, float y, float z) => y is >= -50 and <= 190 && Radius(x, z) <= BoundaryRadius((float)Math.Atan2(z, x)) + 3;
    public static bool Contains(float x, float y, float z) => y is >= -65 and <= 210 && Radius(x, z) <= BoundaryRadius((float)Math.Atan2(z, x)) + 12;
    private static float Radius(float x, float z) => (float)Math.Sqrt(x * x + z * z);

    /// <summary>
    /// Each entry is a center and radius in XZ plus a family from 0 to 5, which FamilyAtHeight
    /// returns.
    /// </summary>
    public static readonly (string Name,int Family,float X,float Z,float Radius)[] Settings =
    [
        ("Rootlit forest",0,-94,-132,47),("Fern ravine",0,140,5,45),("Old-growth grove",0,110,68,56),
        ("Reed marsh",1,-10,7,35),("Drowned fen",1,26,-35,43),("Overgrown shore",1,58,-16,30),
        ("Ochre dunes",2,-130,-65,45),("Dry oasis",2,-103,-12,35),("Wind-carved badlands",2,-158,42,44),
        ("Stonevein threshold",3,-123,14,25),("Crystal grotto",3,-62,40,25),("Crypt threshold",3,-86,101,22),
        ("Alpine pass",4,-72,132,50),("Frozen tarn",4,-27,157,35),("Wind-scoured summit",4,41,132,56),
        ("Emberwood",5,109,-119,43),("Lower Emberwood",5,55,-137,43),("Star-lit high ruin",4,89,117,27)
    ];
    /// <summary>
    /// Chooses the lowest squared distance divided by radius squared, plus noise times .15 to break
    /// up straight borders. The distance term is 0 at a setting's center and 1 at its radius, so
    /// wide settings reach farther out. On an exact tie the earlier index is kept.
    /// </summary>
    public static int Setting(float x, float z)
    {
        int best = 0; float bestScore = float.MaxValue;
        for (int i = 0; i < Settings.Length; i++)
        {
            var s = Settings[i]; float dx = x - s.X, dz = z - s.Z;
            float score = (dx * dx + dz * dz) / (s.Radius * s.Radius) + N(x * .045f, z * .045f, 123 + i) * .15f;
            if (score < bestScore) { bestScore = score; best = i; }
        }
        return best;
    }
    public static int Family(float x, float z) => FamilyAtHeight(x, z, Height(x, z));
    public static int FamilyAtHeight(float x, float z, float height)
    {
        // High northern ground is family 4 whatever the setting: z above 75 and height above 61,
        // shifted by noise times 5.
        if (z > 75 && height > 61 + N(x * .027f, z * .027f, 834) * 5) return 4;
        int family = Settings[Setting(x, z)].Family;
        // A LakeForest hit turns the setting's family into 0; the early family 4 return is never
        // overridden.
        return BasinRevision5Planting.LakeForest(x, z, height) ? 0 : family;
    }
    /// <summary>
    /// Eighteen rows, the same count as Settings.
    /// </summary>
    public static readonly (float Coverage, float Cluster, int Plant, int Seed, float Reserve, float Wetness)[] Composition =
    [
        (.80f,1,4,310,.60f,.22f),(.55f,.85f,6,370,.50f,.18f),(.95f,1.15f,3,270,.45f,.35f),
        (.16f,.80f,3,330,.25f,.12f),(.42f,1,4,300,.55f,.25f),(.36f,.90f,5,340,.50f,.18f),
        (.015f,.6f,1,150,.35f,0),(.13f,.65f,3,170,.45f,.05f),(0,.6f,1,220,.85f,0),(0,1,2,210,.9f,0),
        (0,1,2,190,.8f,0),(0,1,2,220,.7f,0),(.22f,.65f,1,160,.65f,.08f),(.02f,.55f,1,120,.4f,0),
        (0,.6f,0,220,.9f,0),(.75f,.85f,4,260,.65f,.35f),(.78f,.95f,4,290,.55f,.30f),(0,.6f,1,250,.85f,0)
    ];
    public static int EnvironmentFloor(float x, float y, float z)
    {
        // Underground points return 6 before any family lookup. Otherwise family 1 maps to 3, 2 to
        // 1, 3 to 6, 4 to 13, 5 to 12, and anything else to 2.
        if (IsUnderground(x, y, z)) return 6;
        int family = Family(x, z);
        return family == 1 ? 3 : family == 2 ? 1 : family == 3 ? 6 : family == 4 ? 13 : family == 5 ? 12 : 2;
    }
    public static bool IsUnderground(float x, float y, float z)
    {
        RealmPoint hall = P(5);
        float hdx = x - hall.X, hdz = z - hall.Z;
        // Cylinder of radius 24 (576 is 24 squared) around the district 5 hall, from 1 below its
        // floor to 10 above.
        if (hdx * hdx + hdz * hdz < 576 && y >= hall.Y - 1 && y < hall.Y + 10) return true;
        float ignored;
        float distance = CaveDistance(x, z, out ignored);
        // Here ignored holds the cave floor height. The point must be within 9 of a cave
        // centerline, between 1 below and 8 above that floor, and at least 2.5 under the terrain.
        return distance < 9 && y >= ignored - 1 && y < ignored + 8 && y < Height(x, z) - 2.5f;
    }
    public static float Density(float x, float z) =>
        Math.Max(.1f, Math.Min(1, .62f + N(x * .034f, z * .034f, 193) * .3f + N(x * .11f, z * .11f, 827) * .18f));
    public static float RouteDistance(float x, float z) =>
        Math.Min(Nearest(Routes, x, z, out _, true), Nearest(EscapeRoutes, x, z, out _));
    public static float CaveDistance(float x, float z, out float height) =>
        Nearest(Caves, x, z, out height);
    public static float RiverDistance(float x, float z, out float height) =>
        Nearest(CurvedRiverChannel, x, z, out height);
    public static readonly int[] FoundationDistricts = [0, 2, 3, 7];
    public static float FoundationHalfX(int id) => id switch { 0 => 9, 3 => 11, 7 => 10, _ => 7 };
    public static float FoundationHalfZ(int id) => id switch { 0 => 7, 7 => 9, _ => 6 };
    /// <summary>
    /// Returns at the first overlap for a circle of the given radius. The checks are a route (3.2
    /// margin), any building footprint (1 margin), any place circle, the 10-unit crest around
    /// district 7, and a cave centerline (6 margin).
    /// </summary>
    public static bool Reserved(float x, float z, float radius)
    {
        if (RouteDistance(x, z) < 3.2f + radius) return true;
        foreach (var building in Buildings) if (building.Distance(x, z) < radius + 1) return true;
        foreach (var place in BasinRevision5Place.All)
        {
            float dx = x - place.Floor.X, dz = z - place.Floor.Z;
            if (dx * dx + dz * dz < (place.Radius + radius) * (place.Radius + radius)) return true;
        }
        RealmPoint crest = P(7);
        if (Radius(x - crest.X, z - crest.Z) < 10 + radius) return true;
        float ignored;
        return CaveDistance(x, z, out ignored) < 6 + radius;
    }
    public static float RiverHalfWidth(float x, float z) => 4.4f + N(x * .08f, z * .08f, 815) * 1.1f;
    public static float WaterAt(float x, float z) => WaterAt(x, z, Height(x, z));
    /// <summary>
    /// Ground is the terrain height at the point. The river surface is returned within river half
    /// width plus 12 of the channel, when the ground is at most .15 above it. The lake level is
    /// returned where LakeMask exceeds .09 and the ground is at or below -3.85, slightly above the
    /// -4 level. Otherwise the result is negative infinity, meaning no water; the river check comes
    /// first and wins where both apply.
    /// </summary>
    public static float WaterAt(float x, float z, float ground)
    {
        float center = RiverDistance(x, z, out float river);
        if (center < RiverHalfWidth(x, z) + 12 && ground <= river + .15f) return river;
        if (LakeMask(x, z) > .09f && ground <= -3.85f) return WaterLevel;
        return float.NegativeInfinity;
    }
    /// <summary>
    /// Projects the point onto each segment with t clamped to 0..1. It keeps the smallest squared
    /// distance and the height at that t, eased when ease is set, and takes one square root at the
    /// end. Example: for segment (0,0,0) to (10,5,0) and point (4, 3), t=.4, the distance is 3 and
    /// the linear height is 2.
    /// </summary>
    private static float Nearest(RealmPoint[][] paths, float x, float z, out float height, bool ease = false)
    {
        float best = float.MaxValue; height = 0;
        foreach (var path in paths)
            for (int i = 1; i < path.Length; i++)
            {
                RealmPoint a = path[i - 1], b = path[i]; float dx = b.X - a.X, dz = b.Z - a.Z;
                float t = Math.Max(0, Math.Min(1, ((x - a.X) * dx + (z - a.Z) * dz) / (dx * dx + dz * dz)));
                float px = x - a.X - dx * t, pz = z - a.Z - dz * t, d = px * px + pz * pz;
                if (d < best) { best = d; height = a.Y + (b.Y - a.Y) * (ease ? S(t) : t); }
            }
        return (float)Math.Sqrt(best);
    }
    public static float Height(float x, float z)
    {
        float broad = N(x * .012f, z * .012f, 671), hills = N(x * .048f, z * .048f, 713);
        float rocky = N(x * .22f, z * .22f, 391) * .28f;
        // Base relief: +76 plateau at (25,137), +24 rise at (124,62) and -30 hollow at (13,-28),
        // plus three noise layers.
        float terrain = 15 + 76 * G(x, z, 25, 137, 118, 79) + 24 * G(x, z, 124, 62, 65, 90) - 30 * G(x, z, 13, -28, 84, 69) + (broad * 6 + hills * 2.8f + rocky);
        // Blends toward a lake bed near -9 in proportion to LakeMask.
        float lake = LakeMask(x, z); terrain = terrain * (1f - lake) + (-9 + hills * .5f + rocky) * lake;
        float river = RiverDistance(x, z, out float riverY), valley = 1f - S((river - RiverHalfWidth(x, z)) / 12);
        // Pulls the terrain to 1.6 below the river surface, with the weight scaled on distance
        // past the river half width over 12 units.
        terrain += (riverY - 1.6f + rocky * .25f - terrain) * valley;

        float gorge = G(x, z, 21, -34, 23, 16) + G(x, z, 35, -39, 11, 15) * .55f;
        float floor = -2.4f + hills * .32f;
        // Inside the lake, the shelf around two small Gaussians keeps the bed above a blend from
        // -9 up to the shallow floor.
        if (lake > .1f) terrain = Math.Max(terrain, -9 + (floor + 9) * S((gorge - .18f) / .67f));
        // Flattens toward route height, with falloff scaled over 25 units past 3.5. Later steps
        // reuse route.
        float route = Nearest(Routes, x, z, out float routeY, true), roadValley = 1f - S((route - 3.5f) / 25);
        terrain += (routeY + rocky * .14f - terrain) * roadValley;
        float roofCover = 0, roofFloor = 0;
        foreach (var building in Buildings)
        {
            float cover = 1 - S(Math.Max(0, building.Distance(x, z)) / CaveRoofCover);
            // Only the strongest building cover is kept, scaled over CaveRoofCover (14) units from
            // the footprint.
            if (cover > roofCover) { roofCover = cover; roofFloor = building.Floor.Y - .32f; }
        }
        terrain += (roofFloor - terrain) * roofCover;
        // Repeats the river valley away from roads (over 9 units), so road and building blending
        // cannot lift the riverbed there; near roads, the road level stands.
        if (route > 9) terrain += (riverY - 1.6f + rocky * .25f - terrain) * valley;
        RealmPoint crest = P(7);
        float distance = Radius(x - crest.X, z - crest.Z);
        terrain += (crest.Y - .16f - terrain) * (1f - S((distance - 7) / 18));

        float fromCenter = Radius(x, z), outer = BoundaryRadius((float)Math.Atan2(z, x));
        // The wall starts 16 inside the boundary and is scaled over 37 units. Its height is 30
        // plus noise times 16, multiplied by a road factor so routes cut through it.
        float wall = S((fromCenter - (outer - 16)) / 37) * (30 + N(x * .017f, z * .017f, 329) * 16);
        terrain += wall * S((route - 5) / 25);
        if (fromCenter > 260) terrain += S((fromCenter - 260) / 170) * (35 + N(x * .009f, z * .009f, 179) * 31);
        float escape = Nearest(EscapeRoutes, x, z, out float escapeY), escapeValley = 1 - S((escape - 3.2f) / 7);
        terrain += (escapeY - terrain) * escapeValley;
        float caveDistance = CaveStation(x, z, out float caveY, out float caveStation);
        float caveCover = S((caveStation - 1) / 6) * (1 - S((caveDistance - 11.8f) / 6));
        // Only raises the ground, to at least 14 above the cave floor, giving caves a roof. Cover
        // is scaled from station 1 over 6 units, so each path's mouth stays open, and it fades
        // from 11.8 off the centerline.
        terrain += Math.Max(0, caveY + CaveRoofCover - terrain) * caveCover;
        RealmPoint hall = P(5);
        float hallDistance = Radius(x - hall.X, z - hall.Z);
        // Gives the hall the same 14-unit roof within radius 24, scaled over 13.
        terrain += Math.Max(0, hall.Y + CaveRoofCover - terrain) * (1 - S((hallDistance - 24) / 13));
        float lowerDistance = Radius(x + 94, z + 132), lowerBlend = 1 - S((lowerDistance - 33) / 25);
        // Around (-94,-132) the terrain hands over to LegacyBasinLayout.Height within radius 33,
        // scaled over 25 more.
        if (lowerBlend > 0) terrain += (LegacyBasinLayout.Height(x, z) - terrain) * lowerBlend;
        float platformBlend = 0, platformHeight = 0, platformWeight = 0;
        foreach (var place in BasinRevision5Place.All)
        {
            float dx = x - place.Floor.X, dz = z - place.Floor.Z;
            float d = (float)Math.Sqrt(dx * dx + dz * dz);
            float blend = 1 - S((d - (place.Radius + .8f)) / 6);
            // A weight of blend to the eighth power makes the closest platform dominate. Blends of
            // .9 and .5 weigh .43 and .0039, so the first gets about 99 percent. The result is
            // then applied with the largest blend.
            float fourth = blend * blend * (blend * blend), weight = fourth * fourth;
            platformBlend = Math.Max(platformBlend, blend);
            platformWeight += weight;
            platformHeight += (place.Floor.Y - .32f) * weight;
        }
        if (platformWeight > 0) terrain += (platformHeight / platformWeight - terrain) * platformBlend;
        // Applied last and one building at a time, so footprints end at floor minus .32 whatever
        // came before.
        foreach (var building in Buildings)
        {
            float blend = 1 - S((building.Distance(x, z) - .8f) / 3);
            terrain += (building.Floor.Y - .32f - terrain) * blend;
        }
        return terrain;
    }
    public static float VisualHeight(float x, float z)
    {
        float basin = Height(x, z);
        // South of z=120 this equals Height. Farther north, ridge Gaussians and ridged noise are
        // added, scaled by distance past radius 250 over 150; Math.Max keeps them from lowering
        // the ground.
        float distalBlend = S((Radius(x, z) - 250) / 150);
        if (z < 120) return basin;
        float ridges = 185 * G(x, z, -340, 470, 150, 170) + 245 * G(x, z, 180, 535, 130, 170) + 165 * G(x, z, 480, 305, 150, 130);
        float erosion = (1 - Math.Abs(N(x * .018f, z * .018f, 932))) * 22 + N(x * .052f, z * .052f, 193) * 9;
        return basin + distalBlend * Math.Max(0, ridges + erosion);
    }
    public static int VisualFamily(float x, float z) =>
        z > 160f && VisualHeight(x, z) > 112f ? 4 : Family(x, z);
    public static float LakeMask(float x, float z)
    {
        // Ellipse centered on (14,-25) with radii 54 and 43, its edge jittered by noise; the
        // falloff starts at .66 of the radius, scaled over .48.
        float lx = (x - 14) / 54f, lz = (z + 25) / 43f;
        float distance = (float)Math.Sqrt(lx * lx + lz * lz) + N(x * .055f, z * .055f, 417) * .12f;
        return 1 - S((distance - .66f) / .48f);
    }
    public static bool CaveOpening(float x, float z)
    {
        float floor, distance = CaveDistance(x, z, out floor), surface = Height(x, z);
        // Requires both an opening under the cave cut and real floor beneath it.
        return CaveOpening(distance, floor, surface) && CaveHasFloor(x, z);
    }
    public static bool CaveHasFloor(float x, float z)
    {
        if (float.IsFinite(CaveFloorHeight(x, z))) return true;
        foreach (var path in Caves)
        {
            // Here last is path[1]. The check accepts a strip up to 3 units before each path's
            // first point, within CaveHalfWidth, so the entrance apron counts as floor.
            RealmPoint first = path[0], last = path[1]; float dx = last.X - first.X, dz = last.Z - first.Z;
            float length = Radius(dx, dz); dx /= length; dz /= length;
            float along = (x - first.X) * dx + (z - first.Z) * dz, across = (x - first.X) * dz - (z - first.Z) * dx;
            if (along >= -3 && along <= .01f && Math.Abs(across) <= CaveHalfWidth) return true;
        }
        return false;
    }
    public static bool CaveOpening(float distance, float floor, float surface) =>
        distance < CaveCutHalfWidth && surface >= floor - .6f && surface < floor + CaveRoofCover - .2f;
    /// <summary>
    /// Works like Nearest with linear heights, and also returns station: the arc length from the
    /// path's start to the nearest point. Station restarts at 0 for each cave.
    /// </summary>
    public static float CaveStation(float x, float z, out float floor, out float station)
    {
        float best = float.MaxValue; floor = station = 0;
        foreach (var path in Caves)
        {
            float accumulated = 0;
            for (int i = 1; i < path.Length; i++)
            {
                RealmPoint a = path[i - 1], b = path[i]; float dx = b.X - a.X, dz = b.Z - a.Z;
                float length = (float)Math.Sqrt(dx * dx + dz * dz);
                float t = Math.Max(0, Math.Min(1, ((x - a.X) * dx + (z - a.Z) * dz) / (length * length)));
                float px = x - a.X - dx * t, pz = z - a.Z - dz * t, distance = px * px + pz * pz;
                if (distance < best) { best = distance; floor = a.Y + (b.Y - a.Y) * t; station = accumulated + length * t; }
                accumulated += length;
            }
        }
        return (float)Math.Sqrt(best);
    }
    private static (float X, float Z) Toward(RealmPoint[] path, int a, int b)
    {
        float dx = path[b].X - path[a].X, dz = path[b].Z - path[a].Z, length = Radius(dx, dz);
        // Unit perpendicular in XZ: direction (1,0) gives (0,-1).
        return (dz / length, -dx / length);
    }
    /// <summary>
    /// End points get a plain normal of length CaveHalfWidth. Interior points use the bisector of
    /// the two segment normals, lengthened so each wall stays CaveHalfWidth from its segment.
    /// Straight runs give 8.6; a right angle gives 8.6/.707 ≈ 12.2. The .55 floor caps sharp turns
    /// at about 15.6.
    /// </summary>
    public static (float X, float Z) CaveSide(RealmPoint[] path, int i)
    {
        var direction = Toward(path, Math.Max(0, i - 1), Math.Min(path.Length - 1, i + 1));
        if (i == 0 || i == path.Length - 1) return (direction.X * CaveHalfWidth, direction.Z * CaveHalfWidth);
        var incoming = Toward(path, i - 1, i); var outgoing = Toward(path, i, i + 1);
        float along = incoming.X + outgoing.X, across = incoming.Z + outgoing.Z, length = Radius(along, across);
        along /= length; across /= length;
        float scale = CaveHalfWidth / Math.Max(.55f, along * incoming.X + across * incoming.Z);
        return (along * scale, across * scale);
    }
    /// <summary>
    /// Starts at negative infinity, meaning no floor. Inside the wavy chamber of radius about 23,
    /// the result is hall height minus .04. Each cave segment then becomes a quad between mitered
    /// sides, split into two triangles, and the highest barycentric height covering the point wins.
    /// </summary>
    public static float CaveFloorHeight(float x, float z)
    {
        float result = float.NegativeInfinity;
        void Sample(RealmPoint a, RealmPoint b, RealmPoint c)
        {
            float den = (b.Z - c.Z) * (a.X - c.X) + (c.X - b.X) * (a.Z - c.Z);
            // Skips degenerate triangles; the .0001 tolerances stop shared edges from leaving
            // gaps.
            if (Math.Abs(den) < .00001f) return;
            float u = ((b.Z - c.Z) * (x - c.X) + (c.X - b.X) * (z - c.Z)) / den;
            float v = ((c.Z - a.Z) * (x - c.X) + (a.X - c.X) * (z - c.Z)) / den;
            if (u >= -.0001f && v >= -.0001f && u + v <= 1.0001f) result = Math.Max(result, a.Y * u + b.Y * v + c.Y * (1 - u - v));
        }
        RealmPoint hall = P(5); float angle = (float)Math.Atan2(z - hall.Z, x - hall.X);
        float chamberRadius = 23 + (float)Math.Sin(angle * 3) * 1.2f + (float)Math.Cos(angle * 5) * .8f;
        if (Radius(x - hall.X, z - hall.Z) < chamberRadius) result = hall.Y - .04f;
        foreach (var path in Caves) for (int i = 1; i < path.Length; i++)
        {
            RealmPoint a = path[i - 1], b = path[i]; var p = CaveSide(path, i - 1); var q = CaveSide(path, i);
            var al = new RealmPoint(a.X + p.X, a.Y, a.Z + p.Z);
            var ar = new RealmPoint(b.X + q.X, b.Y, b.Z + q.Z);
            var br = new RealmPoint(b.X - q.X, b.Y, b.Z - q.Z);
            var bl = new RealmPoint(a.X - p.X, a.Y, a.Z - p.Z);
            Sample(al, ar, br); Sample(al, br, bl);
        }
        return result;
    }

    /// <summary>
    /// Samples Height at the four integer corners of the cell and interpolates on the triangle
    /// split by the diagonal from southeast to northwest. Example: at local (.25, .5), the sum .75
    /// ≤ 1 selects the southwest triangle, giving sw + .25(se - sw) + .5(nw - sw).
    /// </summary>
    public static float CollisionHeight(float x, float z)
    {
        float cell_x = (float)Math.Floor(x), cell_z = (float)Math.Floor(z);
        float local_x = x - cell_x, local_z = z - cell_z;
        float southwest = Height(cell_x, cell_z);
        float southeast = Height(cell_x + 1, cell_z);
        float northwest = Height(cell_x, cell_z + 1);
        float northeast = Height(cell_x + 1, cell_z + 1);
        return local_x + local_z <= 1
            ? southwest + (southeast - southwest) * local_x + (northwest - southwest) * local_z
            : northeast + (northwest - northeast) * (1 - local_x) + (southeast - northeast) * (1 - local_z);
    }

}
