/*
 * Builds the revision 3 basin world as a fixed, static layout. At type initialization, fixed
 * districts, route and cave waypoints, a gorge river and buildings are turned into smoothed paths;
 * pure functions then answer height, water, biome and cave queries at any (x, z). Height starts
 * from Gaussian landforms and noise, then blends step by step toward lake, river, route, building,
 * cave-cover and boundary targets. Most other queries (family, water, collision, cave openings)
 * call back into Height. Nearest and CaveStation measure distance to polylines in the XZ plane
 * only, with Y interpolated along the closest segment. The static fields must keep their textual
 * order, because later initializers read earlier ones.
 */
using System;
using System.Collections.Generic;

namespace Beyond.Core
{
    public static class BasinRevision3Layout
    {
        public const int Revision = 3;
        public const int SupportHalfSize = 224, VisualHalfSize = 768;
        /// <summary>
        /// CaveHalfWidth sets the floor strip width in CaveSide and the entry apron in
        /// CaveHasFloor. The narrower CaveCutHalfWidth bounds CaveOpening. CaveRoofCover is both
        /// the minimum ground kept above cave floors in Height and the falloff distance around
        /// buildings.
        /// </summary>
        public const float CaveHalfWidth = 8.6f, CaveCutHalfWidth = 7.6f, CaveRoofCover = 14f, WaterLevel = -4f;
        /// <summary>
        /// True only when all flags agree: a basin visit must be a preview, amount must be 1 for a
        /// preview and 0 otherwise, layout must equal revision for a basin visit and 0 otherwise,
        /// and revision must be in 1..3. Example: preview, basin, amount 1, layout 3 gives true;
        /// layout 2 gives false unless revision 2 is passed.
        /// </summary>
        public static bool VisitModeMatches(bool preview, bool basin, int amount, int layout, int revision = Revision)
        {
            return (!basin || preview) && revision >= 1 && revision <= Revision && amount == (preview ? 1 : 0) && layout == (basin ? revision : 0);
        }
        /// <summary>
        /// Indexes Districts by position, so it relies on each district's id matching its place in
        /// the list, which the table keeps for ids 0 to 8.
        /// </summary>
        static RealmPoint P(int id) { return Districts[id].Center; }
        /// <summary>
        /// Turns each CaveWaypoints path into a Catmull-Rom curve in XZ with six kept samples per
        /// segment plus the final waypoint, so n waypoints become 6(n-1)+1 points; the first cave's
        /// 6 waypoints give 31.
        /// </summary>
        static RealmPoint[][] SmoothCaves()
        {
            var smooth = new RealmPoint[CaveWaypoints.Length][];
            for (int c = 0; c < smooth.Length; c++)
            {
                var path = CaveWaypoints[c]; var list = new List<RealmPoint>();
                for (int j = 0; j < path.Length - 1; j++)
                {
                    // At the path ends the outer control point is clamped to the first or last
                    // waypoint, so the curve still passes through every waypoint.
                    var a = path[Math.Max(0, j - 1)]; var b = path[j]; var cp = path[j + 1]; var d = path[Math.Min(path.Length - 1, j + 2)];
                    // Seven samples are computed but only six kept, so that dist[6] holds the
                    // segment's full chord length for normalising Y.
                    var seg = new RealmPoint[7]; var dist = new float[7];
                    for (int k = 0; k <= 6; k++)
                    {
                        float t = k / 6f, t2 = t * t, t3 = t2 * t;
                        // Catmull-Rom blend with tension one half: at t = 0 it returns b0 and at t
                        // = 1 it returns c0.
                        float C(float a0, float b0, float c0, float d0) { return .5f * (2f * b0 + (c0 - a0) * t + (2f * a0 - 5f * b0 + 4f * c0 - d0) * t2 + (3f * b0 - 3f * c0 + d0 - a0) * t3); }
                        seg[k] = new RealmPoint(C(a.X, b.X, cp.X, d.X), 0, C(a.Z, b.Z, cp.Z, d.Z));
                        if (k > 0) { float dx = seg[k].X - seg[k - 1].X, dz = seg[k].Z - seg[k - 1].Z; dist[k] = dist[k - 1] + (float)Math.Sqrt(dx * dx + dz * dz); }
                    }
                    // Y is not splined but interpolated by accumulated chord length between the
                    // two waypoints' heights, so the floor slopes evenly even where sample spacing
                    // is uneven.
                    for (int k = 0; k < 6; k++) list.Add(new RealmPoint(seg[k].X, b.Y + (cp.Y - b.Y) * dist[k] / dist[6], seg[k].Z));
                }
                // Each segment loop stops one sample short of its end, so the closing waypoint is
                // appended once here.
                list.Add(path[path.Length - 1]); smooth[c] = list.ToArray();
            }
            return smooth;
        }
        /// <summary>
        /// Samples GorgeWater with the same Catmull-Rom blend at twelve points per segment, giving
        /// 5×12+1 = 61 river points. Y is eased through S of the curve parameter rather than by arc
        /// length.
        /// </summary>
        static RealmPoint[] MakeRiver()
        {
            var r = new List<RealmPoint>();
            for (int j = 0; j < GorgeWater.Length - 1; j++)
            {
                var a = GorgeWater[Math.Max(0, j - 1)]; var b = GorgeWater[j]; var c = GorgeWater[j + 1]; var d = GorgeWater[Math.Min(GorgeWater.Length - 1, j + 2)];
                for (int k = 0; k < 12; k++) { float t = k / 12f, t2 = t * t, t3 = t2 * t; float Curve(float a0, float b0, float c0, float d0) { return .5f * (2f * b0 + (c0 - a0) * t + (2 * a0 - 5 * b0 + 4 * c0 - d0) * t2 + (3 * b0 - 3 * c0 + d0 - a0) * t3); } r.Add(new RealmPoint(Curve(a.X, b.X, c.X, d.X), b.Y + (c.Y - b.Y) * S(t), Curve(a.Z, b.Z, c.Z, d.Z))); }
            }
            r.Add(GorgeWater[GorgeWater.Length - 1]); return r.ToArray();
        }
        static float S(float t) { return LandscapePreviewLayout.Smooth(t); }
        static float N(float x, float z, int seed) { return LandscapePreviewLayout.Noise(x, z, seed); }
        /// <summary>
        /// Anisotropic Gaussian bump: 1 at (cx, cz) and e^-1 ≈ 0.37 one radius away along either
        /// axis; Height and VisualHeight use it to shape landforms.
        /// </summary>
        static float G(float x, float z, float cx, float cz, float rx, float rz) { return (float)Math.Exp(-((x - cx) * (x - cx) / (rx * rx) + (z - cz) * (z - cz) / (rz * rz))); }
        /// <summary>
        /// Wavy basin edge that stays between 186 and 212 as the two harmonics add or cancel around
        /// the 199 base.
        /// </summary>
        public static float BoundaryRadius(float angle) { return 199f + 8f * (float)Math.Sin(angle * 3f + .6f) + 5f * (float)Math.Cos(angle * 5f - 1f); }
        /// <summary>
        /// Travel bounds allow 3 units past the edge and y from -50 to 190. Contains is looser (12
        /// units, y from -65 to 210), so a point can pass Contains yet fail travel.
        /// </summary>
        public static bool InsideTravelBounds(float x, float y, float z) { return y >= -50 && y <= 190 && Radius(x, z) <= BoundaryRadius((float)Math.Atan2(z, x)) + 3; }
        public static bool Contains(float x, float y, float z) { return y >= -65 && y <= 210 && Radius(x, z) <= BoundaryRadius((float)Math.Atan2(z, x)) + 12; }
        static float Radius(float x, float z) { return (float)Math.Sqrt(x * x + z * z); }
        public static readonly IReadOnlyList<RealmDistrict> Districts = Array.AsReadOnly(new[]
        { new RealmDistrict(0,"Lantern Shelf",-96,14,-140), new RealmDistrict(1,"Whispercut Valley",-132,16,-16), new RealmDistrict(2,"Mirrorfen",24,-2,-36),
          new RealmDistrict(3,"The Hanging Wood",114,34,54), new RealmDistrict(4,"Sunderfall Gorge",134,12,-70), new RealmDistrict(5,"The Undervein",-38,-10,34),
          new RealmDistrict(6,"Glasswind Saddle",-68,58,126), new RealmDistrict(7,"The Broken Crown",38,86,128), new RealmDistrict(8,"Cinder Garden",54,12,-136) });
        /// <summary>
        /// Shared interior points such as (-56,-2,-65), (35,-2,-66) and (70,0,-65) let branch
        /// routes join the main ones. The three short spurs ending at (-125,17,14), (-154,40,116)
        /// and (-62,-2,-42) end exactly where a cave path starts.
        /// </summary>
        public static readonly RealmPoint[][] Routes = { new[]{P(0), new RealmPoint(-142,15,-98), P(1)}, new[]{P(1),new RealmPoint(-162,27,49),new RealmPoint(-134,40,100),P(6)},
            new[]{P(6),new RealmPoint(-34,64,166),new RealmPoint(20,69,169),new RealmPoint(-8,76,113),new RealmPoint(64,82,94),P(7)}, new[]{P(7),new RealmPoint(110,72,156),new RealmPoint(157,57,115),P(3)},
            new[]{P(3),new RealmPoint(128,24,10),new RealmPoint(117,18,-35),P(4)}, new[]{P(4),new RealmPoint(126,13,-127),P(8)}, new[]{P(8),new RealmPoint(-12,12,-165),P(0)},
            new[]{P(1),new RealmPoint(-92,5,-65),new RealmPoint(-56,-2,-65),new RealmPoint(12,-2,-66),new RealmPoint(35,-2,-66),new RealmPoint(70,0,-65),P(4)},
            new[]{new RealmPoint(-56,-2,-65),new RealmPoint(-10,3,-108),P(8)}, new[]{P(1),new RealmPoint(-70,3,12),new RealmPoint(-20,-2,18),new RealmPoint(35,10,24),P(3)},
            new[]{P(2),new RealmPoint(35,-2,-66)}, new[]{new RealmPoint(70,0,-65),new RealmPoint(80,12,-12),P(3)}, new[]{P(1),new RealmPoint(-125,17,14)},
            new[]{new RealmPoint(-134,40,100),new RealmPoint(-154,40,116)}, new[]{new RealmPoint(-56,-2,-65),new RealmPoint(-62,-2,-42)}
        };
        /// <summary>
        /// Each cave path starts at a route spur end and ends at the Undervein center P(5); these
        /// raw points are only read by SmoothCaves.
        /// </summary>
        static readonly RealmPoint[][] CaveWaypoints = { new[]{new RealmPoint(-125,17,14),new RealmPoint(-128,11,35),new RealmPoint(-113,4,55),new RealmPoint(-88,-3,57),new RealmPoint(-63,-10,34),P(5)},
            new[]{new RealmPoint(-154,40,116),new RealmPoint(-144,32,138),new RealmPoint(-100,22,132),new RealmPoint(-76,13,120),new RealmPoint(-64,5,99),new RealmPoint(-53,-2,80),new RealmPoint(-38,-10,60),P(5)},
            new[]{new RealmPoint(-62,-2,-42),new RealmPoint(-77,-4,-18),new RealmPoint(-65,-10,9),P(5)} };
        /// <summary>
        /// Must stay after CaveWaypoints and Districts: field initializers run in textual order,
        /// and SmoothCaves reads both.
        /// </summary>
        public static readonly RealmPoint[][] Caves = SmoothCaves();
        public static readonly RealmPoint[] GorgeWater = { new RealmPoint(177,24,36), new RealmPoint(177,24,12), new RealmPoint(176,10,-2), new RealmPoint(176,10,-26), new RealmPoint(177,-4,-44), new RealmPoint(168,-4,-58) };
        static readonly RealmPoint[][] GorgeChannel = { GorgeWater };
        /// <summary>
        /// Reads GorgeWater, so it must stay below it; CurvedRiverChannel wraps it so Nearest can
        /// treat it as a set of paths.
        /// </summary>
        public static readonly RealmPoint[] CurvedRiver = MakeRiver();
        static readonly RealmPoint[][] CurvedRiverChannel = { CurvedRiver };
        public static readonly BasinRevision3Building[] Buildings =
        {
            new BasinRevision3Building(0, BasinBuildingKind.GateHall, -9, -8, 4, 6), new BasinRevision3Building(0, BasinBuildingKind.BrokenTower, 9, 7, 7, 7),
            new BasinRevision3Building(2, BasinBuildingKind.RuinedHall, -6, 2, 4, 8), new BasinRevision3Building(2, BasinBuildingKind.BrokenTower, 7, 4, 6, 6), new BasinRevision3Building(2, BasinBuildingKind.RuinedHall, 0, -9, 4, 4, 90),
            new BasinRevision3Building(3, BasinBuildingKind.TimberHall, -4, 8, 8, 8), new BasinRevision3Building(3, BasinBuildingKind.TimberHall, -20, 10, 4, 6)
        };
        /// <summary>
        /// Three tracks lead from beside the gorge water up to a route point or P(4). RouteDistance
        /// counts them as routes, and Height pulls terrain to their heights within a few units.
        /// </summary>
        public static readonly RealmPoint[][] EscapeRoutes =
        {
            new[]{new RealmPoint(177,22.4f,24), new RealmPoint(169,24.6f,24), new RealmPoint(156,24.9f,24), new RealmPoint(158,23,5), new RealmPoint(128,24,10)},
            new[]{new RealmPoint(176,8.4f,-14), new RealmPoint(168,10.5f,-14), new RealmPoint(157,12,-21), new RealmPoint(148,14,-38), P(4)},
            new[]{new RealmPoint(177,-5.6f,-46), new RealmPoint(184,-3.2f,-46), new RealmPoint(181,1,-62), new RealmPoint(168,6,-80), new RealmPoint(151,12,-96), new RealmPoint(126,13,-127)}
        };
        /// <summary>
        /// Named regions, each with a family id, center and reach. Both this and Composition hold
        /// 18 entries, so any index Setting returns is valid in either.
        /// </summary>
        public static readonly (string Name,int Family,float X,float Z,float Radius)[] Settings =
        {
            ("Rootlit forest",0,-94,-132,47),("Fern ravine",0,140,5,45),("Old-growth grove",0,110,68,56),
            ("Reed marsh",1,-10,7,35),("Drowned fen",1,26,-35,43),("Overgrown shore",1,58,-16,30),
            ("Ochre dunes",2,-130,-65,45),("Dry oasis",2,-103,-12,35),("Wind-carved badlands",2,-158,42,44),
            ("Stonevein threshold",3,-123,14,25),("Crystal grotto",3,-62,40,25),("Crypt threshold",3,-86,101,22),
            ("Alpine pass",4,-72,132,50),("Frozen tarn",4,-27,157,35),("Wind-scoured summit",4,41,132,56),
            ("Emberwood",5,109,-119,43),("Basalt seams",5,55,-137,43),("Star-lit high ruin",4,89,117,27)
        };
        public static readonly (float Height,float Variation,int Floors,int Canopy,float Roughness,float Flatness)[] Composition =
        {
            (.80f,1.00f,4,310,.60f,.22f),(.55f,.85f,6,370,.50f,.18f),(.95f,1.15f,3,270,.45f,.35f),
            (.16f,.80f,3,330,.25f,.12f),(.42f,1.00f,4,300,.55f,.25f),(.36f,.90f,5,340,.50f,.18f),
            (.015f,.60f,1,150,.35f,.00f),(.13f,.65f,3,170,.45f,.05f),(.00f,.60f,1,220,.85f,.00f),
            (.00f,1.00f,2,210,.90f,.00f),(.00f,1.00f,2,190,.80f,.00f),(.00f,1.00f,2,220,.70f,.00f),
            (.22f,.65f,1,160,.65f,.08f),(.02f,.55f,1,120,.40f,.00f),(.00f,.60f,0,220,.90f,.00f),
            (.75f,.85f,4,260,.65f,.35f),(.05f,.70f,2,280,.95f,.05f),(.00f,.60f,1,250,.85f,.00f)
        };
        public static readonly int[] FoundationDistricts = { 0, 2, 3, 7 };
        /// <summary>
        /// Picks the region with the smallest squared distance over squared radius plus 0.15 of
        /// noise; a strict comparison lets the earlier entry win ties. Example: 47 units from the
        /// Rootlit forest center and 25 from the Crystal grotto center both score about 1, so small
        /// radii keep regions tight.
        /// </summary>
        public static int Setting(float x, float z)
        {
            int best = 0; float score = float.MaxValue;
            for (int j = 0; j < Settings.Length; j++) { var s = Settings[j]; float nx = x - s.X, nz = z - s.Z; float v = nx * nx + nz * nz; float value = v / (s.Radius * s.Radius) + N(x * .045f, z * .045f, 123 + j) * .15f; if (value < score) { score = value; best = j; } }
            return best;
        }
        public static int Family(float x, float z)
        {
            return FamilyAtHeight(x, z, Height(x, z));
        }
        /// <summary>
        /// North of z 75, ground above about 61 (shifted by 5 times the noise) becomes family 4
        /// whatever its region; otherwise the region's family is used. Passing height lets callers
        /// that already know it skip Height.
        /// </summary>
        public static int FamilyAtHeight(float x, float z, float height)
        {
            return z > 75 && height > 61 + N(x * .027f, z * .027f, 834) * 5 ? 4 : Settings[Setting(x, z)].Family;
        }
        /// <summary>
        /// Underground points return 6 before any family check; families map 1→3, 2→1, 3→6, 4→13,
        /// 5→12, and 0 or any other value → 2.
        /// </summary>
        public static int EnvironmentFloor(float x, float y, float z)
        {
            if (IsUnderground(x, y, z)) return 6;
            switch(Family(x,z)){case 1:return 3;case 2:return 1;case 3:return 6;case 4:return 13;case 5:return 12;default:return 2;}
        }
        /// <summary>
        /// First tests the Undervein chamber: within 24 units horizontally (576 = 24²) and from 1
        /// below to 10 above its center. Otherwise the point must be within 9 of a cave centerline,
        /// from 1 below to 8 above the floor there, and have at least 2.5 of ground above it.
        /// </summary>
        public static bool IsUnderground(float x, float y, float z)
        {
            var v=P(5);float dx=x-v.X,dz=z-v.Z;
            if (dx*dx+dz*dz<576&&y>=v.Y-1&&y<v.Y+10) return true;
            float floor;return CaveDistance(x,z,out floor)<9&&y>=floor-1&&y<floor+8&&y<Height(x,z)-2.5f;
        }
        /// <summary>
        /// Two noise octaves around 0.62, clamped to 0.1..1.
        /// </summary>
        public static float Density(float x, float z)
        {
            return Math.Max(.1f, Math.Min(1, .62f + N(x * .034f, z * .034f, 193) * .30f + N(x * .11f, z * .11f, 827) * .18f));
        }
        public static float RouteDistance(float x, float z)
        {
            // Only the distance is returned, so easing main-route heights has no effect on the
            // result here.
            float h;return Math.Min(Nearest(Routes,x,z,out h,true),Nearest(EscapeRoutes,x,z,out h));
        }
        public static float CaveDistance(float x, float z, out float height)
        {
            return Nearest(Caves, x, z, out height);
        }
        public static float RiverDistance(float x, float z, out float height)
        {
            return Nearest(CurvedRiverChannel, x, z, out height);
        }
        public static float RiverHalfWidth(float x, float z)
        {
            return 4.4f + N(x * .08f, z * .08f, 815) * 1.1f;
        }
        public static float WaterAt(float x, float z) { return WaterAt(x, z, Height(x, z)); }
        public static float WaterAt(float x, float z, float ground)
        {
            float surface;
            if (RiverDistance(x, z, out surface) < RiverHalfWidth(x, z) + 12 && ground <= surface + .15f) return surface;
            return LakeMask(x, z) > .09f && ground <= WaterLevel + .15f ? WaterLevel : float.NegativeInfinity;
        }
        /// <summary>
        /// Point-to-segment distance in XZ over every segment of every path, with t clamped to the
        /// segment. Height is interpolated at the nearest point, through S when ease is set.
        /// Squared distances are compared and the root is taken once; a strict comparison means the
        /// first segment wins ties. With no segments it returns the root of float.MaxValue and
        /// height 0.
        /// </summary>
        static float Nearest(RealmPoint[][] paths, float x, float z, out float height, bool ease=false)
        {
            float best = float.MaxValue; height = 0;
            foreach (var path in paths) for (int j = 1; j < path.Length; j++)
            {
                var a = path[j - 1]; var b = path[j]; float dx = b.X - a.X, dz = b.Z - a.Z;
                float t = Math.Max(0, Math.Min(1, ((x - a.X) * dx + (z - a.Z) * dz) / (dx * dx + dz * dz)));
                float px = x - a.X - dx * t, pz = z - a.Z - dz * t; float d = px * px + pz * pz;
                if (d < best) { best = d; height = a.Y + (b.Y - a.Y) * (ease ? S(t) : t); }
            }
            return (float)Math.Sqrt(best);
        }
        /// <summary>
        /// Each step blends h toward a target by a weight, so a later step overrides earlier ones
        /// where its weight is high; the order below decides which feature wins where features
        /// overlap.
        /// </summary>
        public static float Height(float x, float z)
        {
            float broad = N(x * .012f, z * .012f, 671), detail = N(x * .048f, z * .048f, 713), intimate = N(x * .22f, z * .22f, 391) * .28f;
            // A base of 15, raised by a northern highland (up to +76) and an eastern rise (+24),
            // lowered by the central hollow (-30) that holds the lake.
            float h = 15 + 76 * G(x, z, 25, 137, 118, 79) + 24 * G(x, z, 124, 62, 65, 90) - 30 * G(x, z, 13, -28, 84, 69);
            h += broad * 6 + detail * 2.8f + intimate;
            // Where the lake mask is full, the terrain is replaced by a floor near -9.
            float lake = LakeMask(x, z); h = h * (1 - lake) + (-9 + detail * .5f + intimate) * lake;
            // Carve weight is 1 - S of the distance past the river half-width over 12; it pulls
            // ground to 1.6 below the river surface.
            float d, sh; d = RiverDistance(x, z, out sh); float carve = 1 - S((d - RiverHalfWidth(x, z)) / 12); h += (sh - 1.6f + intimate * .25f - h) * carve;
            float shelf = G(x, z, 21, -34, 23, 16) + G(x, z, 35, -39, 11, 15) * .55f, mirror = -2.4f + detail * .32f;
            // Inside the lake, two shelf bumps lift the floor from -9 toward the shallow mirror
            // level near -2.4; Max keeps this step from cutting deeper.
            if (lake > .1f) h = Math.Max(h, -9 + (mirror + 9) * S((shelf - .18f) / .67f));
            // Routes flatten a corridor toward their eased height, with weight 1 - S((r - 3.5) /
            // 25).
            float r, rh; r = Nearest(Routes, x, z, out rh, true); float corridor = 1 - S((r - 3.5f) / 25); h += (rh + intimate * .14f - h) * corridor;
            float u = 0, under = 0;
            // Only the building with the largest weight counts, with its floor less 0.32 as
            // target; the weight falls off over CaveRoofCover units of b.Distance.
            foreach (var b in Buildings) { var bu = 1-S(Math.Max(0,b.Distance(x,z))/CaveRoofCover); if(bu>u){u=bu;under=b.Floor.Y-.32f;} }
            h += (under - h) * u;
            // The river is carved again because the corridor and building passes can refill the
            // channel. Skipping this within 9 of a route keeps a raised crossing where a route
            // meets the river.
            if(r>9) h += (sh - 1.6f + intimate * .25f - h) * carve;
            // Levels ground around The Broken Crown to just below its center height, fully within
            // about 7 units.
            var crown = P(7); float dc = Radius(x - crown.X, z - crown.Z); h += (crown.Y - .16f - h) * (1 - S((dc - 7) / 18));
            float rd = Radius(x, z);
            float travelLimit = BoundaryRadius((float)Math.Atan2(z, x));
            // The terrace starts 16 units inside the travel edge and rises over 37 units by 30
            // plus up to 16 of noise. The next line suppresses it near routes.
            float outerTerrace = S((rd - (travelLimit - 16)) / 37) * (30 + N(x * .017f, z * .017f, 329) * 16);
            h += outerTerrace * S((r - 5) / 25);
            // Beyond radius 260 an extra rise of 35 plus up to 31 of noise is added.
            if (rd > 260) h += S((rd - 260) / 170) * (35 + N(x * .009f, z * .009f, 179) * 31);
            // Applied after the terrace so escape routes cut through it, pulling ground to their
            // heights within about 3.2 units.
            float escape, escapeHeight; escape = Nearest(EscapeRoutes, x, z, out escapeHeight); h += (escapeHeight - h) * (1 - S((escape - 3.2f) / 7));
            // Max(0, ...) only ever raises ground, keeping at least CaveRoofCover above the cave
            // floor. The station factor leaves the first stretch of each cave path uncovered as
            // its mouth, and the distance factor limits the cover to about 11.8 units from the
            // centerline.
            float floor, station;float caveDistance=CaveStation(x,z,out floor,out station);float entrance=S((station-1)/6)*(1-S((caveDistance-11.8f)/6));h+=Math.Max(0,floor+CaveRoofCover-h)*entrance;
            // The same cover rule over the Undervein chamber, out to about 24 units.
            var undervein=P(5);float ud=Radius(x-undervein.X,z-undervein.Z);h+=Math.Max(0,undervein.Y+CaveRoofCover-h)*(1-S((ud-24)/13));
            // Near (-94, -132), within about 33 units plus a 25-unit falloff, terrain hands over
            // to LegacyBasinLayout.Height.
            float legacyDistance=Radius(x+94,z+132),legacyGuard=1-S((legacyDistance-33)/25);if(legacyGuard>0)h+=(LegacyBasinLayout.Height(x,z)-h)*legacyGuard;
            // Done last so no later step lifts ground through a floor: inside a footprint, ground
            // stays at least 0.28 below the floor.
            foreach (var b in Buildings) if (b.Distance(x, z) < .1f) h = Math.Min(h, b.Floor.Y - .28f);
            return h;
        }
        /// <summary>
        /// Adds distant mountain masses. Points with z under 120 get Height unchanged; farther
        /// north, the mask fades the massifs in from radius 250.
        /// </summary>
        public static float VisualHeight(float x, float z)
        {
            float near = Height(x, z), mask = S((Radius(x, z) - 250) / 150);
            if (z < 120) return near;
            float massif = 185 * G(x, z, -340, 470, 150, 170) + 245 * G(x, z, 180, 535, 130, 170) + 165 * G(x, z, 480, 305, 150, 130);
            // Ridged noise (1 - |n|) gives sharp crests, plus finer noise; Max(0, ...) keeps the
            // addition from going below Height.
            float strata = (1 - Math.Abs(N(x * .018f, z * .018f, 932))) * 22 + N(x * .052f, z * .052f, 193) * 9;
            return near + mask * Math.Max(0, massif + strata);
        }
        public static int VisualFamily(float x, float z)
        {
            // Peaks above 112 with z over 160 become family 4 even where Family gives another
            // value.
            return z > 160 && VisualHeight(x, z) > 112 ? 4 : Family(x, z);
        }
        /// <summary>
        /// Half-extents per district: 7 → 10×9, 0 → 9×7, 3 → 11×6, any other id → 7×6.
        /// </summary>
        public static float FoundationHalfX(int id) { return id == 7 ? 10 : id == 0 ? 9 : id == 3 ? 11 : 7; }
        public static float FoundationHalfZ(int id) { return id == 7 ? 9 : id == 0 ? 7 : 6; }
        /// <summary>
        /// True when a spot of this radius would overlap a route corridor (margin 3.2), a building
        /// (1), The Broken Crown center (10) or a cave centerline (6), each margin added to the
        /// radius.
        /// </summary>
        public static bool Reserved(float x, float z, float radius)
        {
            if (RouteDistance(x, z) < 3.2f + radius) return true;
            foreach (var b in Buildings) if (b.Distance(x, z) < radius + 1) return true;
            var c = P(7); if (Radius(x - c.X, z - c.Z) < 10 + radius) return true;
            float h; return CaveDistance(x, z, out h) < 6 + radius;
        }
        /// <summary>
        /// An ellipse centered at (14, -25) with radii 54 and 43, its edge wobbled by noise. d is
        /// about 1 on the ellipse, and the mask falls through S from d 0.66 over 0.48.
        /// </summary>
        public static float LakeMask(float x, float z)
        {
            float nx = (x - 14) / 54, nz = (z + 25) / 43;
            float d = (float)Math.Sqrt(nx * nx + nz * nz) + N(x * .055f, z * .055f, 417) * .12f;
            return 1 - S((d - .66f) / .48f);
        }
        public static bool CaveOpening(float x, float z)
        {
            // Needs all three: inside a cave's cut width, ground between the floor and almost a
            // full roof above it, and cave floor under the point.
            float floor; float distance = CaveDistance(x, z, out floor); float surface = Height(x, z);
            return CaveOpening(distance, floor, surface) && CaveHasFloor(x, z);
        }
        /// <summary>
        /// Floor counts if a floor triangle or the chamber covers the point, or if it lies within
        /// CaveHalfWidth in a 3-unit apron just before a path's first point, so the entrance is
        /// walkable before the strip begins.
        /// </summary>
        public static bool CaveHasFloor(float x, float z)
        {
            if (float.IsFinite(CaveFloorHeight(x, z))) return true;
            foreach (var path in Caves)
            {
                var a = path[0]; var b = path[1]; float dx = b.X - a.X, dz = b.Z - a.Z, l = Radius(dx, dz); dx /= l; dz /= l;
                // along is the distance from the first point along the first segment (negative
                // before it); side is the signed perpendicular offset.
                float along = (x - a.X) * dx + (z - a.Z) * dz, side = (x - a.X) * dz - (z - a.Z) * dx;
                if (along >= -3 && along <= .01f && Math.Abs(side) <= CaveHalfWidth) return true;
            }
            return false;
        }
        /// <summary>
        /// The 0.6 and 0.2 margins admit ground slightly below the floor and exclude ground that
        /// already carries a full roof.
        /// </summary>
        public static bool CaveOpening(float distance, float floor, float surface)
        {
            return distance < CaveCutHalfWidth && surface >= floor - .6f && surface < floor + CaveRoofCover - .2f;
        }
        /// <summary>
        /// Works like Nearest over Caves but also returns station, the path length from the cave's
        /// first point; total resets for each path. Example: halfway along a 4-long second segment
        /// after a 5-long first gives station 7.
        /// </summary>
        public static float CaveStation(float x, float z, out float floor, out float station)
        {
            float best = float.MaxValue; floor = station = 0;
            foreach (var path in Caves)
            {
                float total = 0; for (int j = 1; j < path.Length; j++)
                {
                    var a = path[j - 1]; var b = path[j]; float dx = b.X - a.X, dz = b.Z - a.Z, len = (float)Math.Sqrt(dx*dx+dz*dz);
                    float t = Math.Max(0, Math.Min(1, ((x-a.X)*dx+(z-a.Z)*dz)/(len*len))), px=x-a.X-dx*t,pz=z-a.Z-dz*t,d=px*px+pz*pz;
                    if(d<best){best=d;floor=a.Y+(b.Y-a.Y)*t;station=total+len*t;}total+=len;
                }
            }
            return (float)Math.Sqrt(best);
        }
        /// <summary>
        /// Gives the wall offset at waypoint i, on the (dz, -dx) side of the travel direction. Ends
        /// use the single neighbour normal at exactly CaveHalfWidth. Interior points normalise the
        /// sum of both neighbouring normals and divide the width by its cosine to the incoming
        /// normal; the 0.55 floor caps it at about 15.6. Example: a straight run gives 8.6, a
        /// right-angle turn about 12.2.
        /// </summary>
        public static (float X,float Z) CaveSide(RealmPoint[] path, int i)
        {
            Func<int,int,(float X,float Z)> tangent = (a,b)=>{float dx=path[b].X-path[a].X,dz=path[b].Z-path[a].Z,len=Radius(dx,dz);return(dz/len,-dx/len);};
            var first=tangent(Math.Max(0,i-1),Math.Min(path.Length-1,i+1));if(i==0||i==path.Length-1)return(first.X*CaveHalfWidth,first.Z*CaveHalfWidth);
            var a=tangent(i-1,i);var b=tangent(i,i+1);float x=a.X+b.X,z=a.Z+b.Z,l=Radius(x,z);x/=l;z/=l;
            float width=CaveHalfWidth/Math.Max(.55f,x*a.X+z*a.Z);return(x*width,z*width);
        }
        /// <summary>
        /// Returns the highest floor at (x, z) from the chamber disc and each segment's quad
        /// between its offset walls; returns -infinity where nothing covers the point.
        /// </summary>
        public static float CaveFloorHeight(float x, float z)
        {
            float result = float.NegativeInfinity;
            void Sample(RealmPoint p, RealmPoint q, RealmPoint r)
            { float d=(q.Z-r.Z)*(p.X-r.X)+(r.X-q.X)*(p.Z-r.Z);if(Math.Abs(d)<.00001f)return;float u=((q.Z-r.Z)*(x-r.X)+(r.X-q.X)*(z-r.Z))/d,v=((r.Z-p.Z)*(x-r.X)+(p.X-r.X)*(z-r.Z))/d;
              if(u>=-.0001f&&v>=-.0001f&&u+v<=1.0001f)result=Math.Max(result,p.Y*u+q.Y*v+r.Y*(1-u-v)); }
            var chamber=P(5);float angle=(float)Math.Atan2(z-chamber.Z,x-chamber.X);
            float radius=23+(float)Math.Sin(angle*3)*1.2f+(float)Math.Cos(angle*5)*.8f;
            // The chamber radius stays within 2 of 23 as the angle changes. The chamber value is
            // set before the loop, so a higher tunnel floor can still win through Max.
            if(Radius(x-chamber.X,z-chamber.Z)<radius)result=chamber.Y-.04f;
            foreach (var path in Caves)
            {
                for (int j = 1; j < path.Length; j++)
                {
                    var a0 = path[j - 1]; var b0 = path[j]; var sa=CaveSide(path,j-1);var sb=CaveSide(path,j);
                    var a1 = new RealmPoint(a0.X + sa.X, a0.Y, a0.Z + sa.Z); var b1 = new RealmPoint(b0.X + sb.X, b0.Y, b0.Z + sb.Z);
                    // Corners run left a, left b, right b, right a, so the two triangles cover the
                    // quad without a gap.
                    var a2 = new RealmPoint(b0.X - sb.X, b0.Y, b0.Z - sb.Z); var a3 = new RealmPoint(a0.X - sa.X, a0.Y, a0.Z - sa.Z);
                    Sample(a1,b1,a2);Sample(a1,a2,a3);
                }
            }
            return result;
        }
        /// <summary>
        /// Samples Height only at the cell's four integer corners and splits the cell along the
        /// diagonal from (minX+1, minZ) to (minX, minZ+1). Example: x 10.25, z 3.5 gives u .25, v
        /// .5, sum .75, so the first triangle a + .25(b-a) + .5(c-a) is used.
        /// </summary>
        public static float CollisionHeight(float x, float z)
        {
            float minX=(float)Math.Floor(x),minZ=(float)Math.Floor(z),u=x-minX,v=z-minZ;
            float a=Height(minX,minZ),b=Height(minX+1,minZ),c=Height(minX,minZ+1),d=Height(minX+1,minZ+1);
            return u+v<=1?a+(b-a)*u+(c-a)*v:d+(c-d)*(1-u)+(b-d)*(1-v);
        }
    }
}
