/*
 * Builds three fixed quest landscapes once, when the type is first used, and answers walking and
 * weather questions about them. Each Build method fills a private Author with scenery pieces,
 * walkable footprints and a route, then calls a Dress method for props. Finish passes the pieces
 * through QuestLandscapeGeometry.Prepare and constructs the layout. The constructor derives
 * bounds, roof shelter rectangles and escape barriers, then checks that a corridor along the route
 * stays on footprints, throwing if it does not. The route must be filled before any Debris or
 * FlagScatter call, because both skip positions that lie close to it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Beyond.Core
{
    // Reviewed Last Ember quests 1-3. The visible surfaces, barriers, walkway
    // joins, routes, scenery and hazards are one inseparable world body.
    // Walk in and out on the ground.
    public sealed class QuestLandscapeLayout
    {
        public const string Revision = "last-ember-landscapes-13-current-objectives";
        /// <summary>
        /// Each Floor footprint is shrunk by this amount on every side of its visible slab.
        /// DressWorkings also uses it as the thickness of the counterweight chain.
        /// </summary>
        const float TopInset = 0.32f;
        /// <summary>
        /// The layouts are built in quest order so For can index them with quest - 1. A failed
        /// route check or an unlisted native prefab throws inside this static initializer, so the
        /// first use of the type fails with a TypeInitializationException.
        /// </summary>
        static readonly QuestLandscapeLayout[] Layouts = { BuildMinehead(), BuildWorkings(), BuildExcavation() };
        /// <summary>
        /// Each entry holds a sheltering piece's centre, the signed cosine and sine of its yaw, and
        /// its unrotated width and depth, which is what OutdoorExposureAt needs to measure distance
        /// to the rectangle.
        /// </summary>
        readonly (float X, float Z, float Cos, float Sin, float Width, float Depth)[] _exposureRoofs;

        /// <summary>
        /// Only Author.Finish calls this constructor. The lists it receives become read-only views,
        /// so later edits to them through the Author would show through.
        /// </summary>
        QuestLandscapeLayout(int quest, List<QuestSceneryPiece> pieces, List<QuestLandscapeFootprint> footprints,
            List<(float, float)> route, List<QuestSceneryPiece> cladWallCores, List<QuestSceneryPiece> recessedGuards)
        {
            Quest = quest;
            Pieces = pieces.AsReadOnly();
            Footprints = footprints.AsReadOnly();
            Route = route.AsReadOnly();
            CladWallCores = cladWallCores.AsReadOnly();
            RecessedGuards = recessedGuards.AsReadOnly();
            // The barriers are built from the prepared pieces passed in here, not from the raw
            // pieces the Author collected.
            EscapeBarriers = QuestLandscapeBoundary.Build(quest, pieces);
            var exposureRoofs = new List<(float X, float Z, float Cos, float Sin, float Width, float Depth)>();
            // The bounds start from the origin and z = -10, so Entry and Exit always lie within
            // Bounds even if no piece reaches them.
            float minX = 0f, maxX = 0f, minZ = -10f, maxZ = 0f;
            foreach (var piece in pieces)
            {
                // Absolute cosine and sine give the half extents of the rotated rectangle's
                // axis-aligned box. For example, width 20, depth 10 and yaw 90 give cos 0 and sin
                // 1, so halfX = 5 and halfZ = 10.
                float radians = piece.Yaw * (float)Math.PI / 180f, cos = Math.Abs((float)Math.Cos(radians)), sin = Math.Abs((float)Math.Sin(radians));
                float halfX = (cos * piece.Width + sin * piece.Depth) * 0.5f;
                float halfZ = (sin * piece.Width + cos * piece.Depth) * 0.5f;
                minX = Math.Min(minX, piece.X - halfX); maxX = Math.Max(maxX, piece.X + halfX);
                minZ = Math.Min(minZ, piece.Z - halfZ); maxZ = Math.Max(maxZ, piece.Z + halfZ);
                // A piece counts as cover when it is a roof, a timber wall raised above y = 4, or
                // one of the native wood roof modules that Native prefixes with "native:".
                bool cover = piece.Asset == "roof" || (piece.Asset == "timber" && piece.Kind == QuestSceneryKind.Wall && piece.Y > 4f)
                    || piece.Asset is "native:wood_roof" or "native:wood_roof_top";
                // Signed cosine and sine are stored here, unlike the absolute values above,
                // because OutdoorExposureAt has to undo the exact rotation.
                if (cover) exposureRoofs.Add((piece.X, piece.Z, (float)Math.Cos(radians), (float)Math.Sin(radians), piece.Width, piece.Depth));
            }
            _exposureRoofs = exposureRoofs.ToArray();
            Bounds = (minX, maxX, minZ, maxZ);
            // This runs last because ValidateRoutes reads Footprints and Route. A failure is
            // reported with the quest number.
            if (!ValidateRoutes(out string error))
                throw new InvalidOperationException("Quest landscape " + quest + ": " + error);
        }

        public int Quest { get; }
        public ReadOnlyCollection<QuestSceneryPiece> Pieces { get; }
        public ReadOnlyCollection<QuestLandscapeFootprint> Footprints { get; }
        public ReadOnlyCollection<(float X, float Z)> Route { get; }
        public ReadOnlyCollection<QuestBoundaryBarrier> EscapeBarriers { get; }
        internal ReadOnlyCollection<QuestSceneryPiece> CladWallCores { get; }
        internal ReadOnlyCollection<QuestSceneryPiece> RecessedGuards { get; }
        /// <summary>
        /// The walk starts at the origin and returns to z = -10. Every Build method starts its
        /// route at these two points and places an arrival floor that covers both.
        /// </summary>
        public (float X, float Y, float Z) Entry => (0f, 0f, 0f);
        public (float X, float Y, float Z) Exit => (0f, 0f, -10f);
        public (float MinX, float MaxX, float MinZ, float MaxZ) Bounds { get; }
        /// <summary>
        /// This is the larger of the two absolute X extents, so a box centred on the origin covers
        /// Bounds. For example, MinX -45 and MaxX 30 give 45.
        /// </summary>
        public float HalfWidth => Math.Max(Math.Abs(Bounds.MinX), Math.Abs(Bounds.MaxX));
        public float HalfDepth => Math.Max(Math.Abs(Bounds.MinZ), Math.Abs(Bounds.MaxZ));

        public static QuestLandscapeLayout For(int quest)
        {
            // Only quests 1 to 3 exist. Any other number throws instead of reading outside the
            // array.
            if (quest is < 1 or > 3) throw new ArgumentOutOfRangeException(nameof(quest));
            return Layouts[quest - 1];
        }

        /// <summary>
        /// The walkable area is the union of all footprints. A point on any one of them counts, and
        /// with no footprints nothing does.
        /// </summary>
        public bool Contains(float x, float z)
        {
            foreach (var footprint in Footprints)
                if (footprint.Contains(x, z))
                    return true;
            return false;
        }

        /// <summary>
        /// All walkable ground is flat at height 0. Off the footprints the result is NaN, which
        /// compares false with every number, so callers have to test it with float.IsNaN.
        /// </summary>
        public float FloorHeight(float x, float z) => Contains(x, z) ? 0f : float.NaN;

        // Only the first quest's landscape is open to the weather; reviewed
        // roofs shelter within three units of their edges.
        public float OutdoorExposureAt(float x, float z)
        {
            // Only the first quest's landscape is weathered. Later quests, and points off the
            // footprints, report no exposure.
            if (Quest != 1 || !Contains(x, z)) return 0f;
            float exposure = 1f;
            foreach (var roof in _exposureRoofs)
            {
                // This rotates the offset into the roof's local frame with the inverse of the
                // rotation Floor uses to place corners, so localX runs along the roof's width and
                // localZ along its depth.
                float dx = x - roof.X, dz = z - roof.Z;
                float localX = roof.Cos * dx - roof.Sin * dz, localZ = roof.Sin * dx + roof.Cos * dz;
                // The gaps are how far the point lies beyond the rectangle along each local axis.
                // Both are zero when the point is under the roof.
                float xGap = Math.Max(0f, Math.Abs(localX) - roof.Width * 0.5f);
                float zGap = Math.Max(0f, Math.Abs(localZ) - roof.Depth * 0.5f);
                // Distance to the nearest roof edge divided by 3, capped at 1. The lowest value
                // over all roofs wins. For example, a point 1.5 units past one roof's edge gets
                // 0.5, a point under any roof gets 0, and with no roofs the result stays 1.
                exposure = Math.Min(exposure, Math.Min(1f, (float)Math.Sqrt(xGap * xGap + zGap * zGap) / 3f));
            }
            return exposure;
        }

        public bool ValidateRoutes(out string error)
        {
            // Before the corridor is sampled, both ends of the walk must stand on a footprint.
            if (!Contains(Entry.X, Entry.Z) || !Contains(Exit.X, Exit.Z))
            {
                error = "Entry or return is unsupported.";
                return false;
            }
            // Each route segment is sampled at most 0.75 units apart, on its centre line and 1.5
            // units to either side, and every sample must lie on a footprint. For example, the
            // segment from (0,-10) to (0,0) is 10 long, which gives 14 steps, 15 positions and 45
            // samples.
            for (int i = 1; i < Route.Count; i++)
            {
                var start = Route[i - 1];
                var end = Route[i];
                float dx = end.X - start.X, dz = end.Z - start.Z;
                float length = (float)Math.Sqrt(dx * dx + dz * dz);
                // A repeated route point makes a segment shorter than 0.001. It is skipped, which
                // avoids dividing by its length.
                if (length < .001f) continue;
                // (px, pz) is the unit perpendicular to the segment, used to offset the side
                // samples.
                float px = -dz / length, pz = dx / length;
                // The side samples fall 1.5 units from the centre line, so a path slab has to be
                // wider than 3 plus twice TopInset for the check to pass.
                int steps = Math.Max(1, (int)Math.Ceiling(length / .75f));
                for (int step = 0; step <= steps; step++)
                    for (int side = -1; side <= 1; side++)
                    {
                        float t = step / (float)steps;
                        float x = start.X + dx * t + px * side * 1.5f, z = start.Z + dz * t + pz * side * 1.5f;
                        if (!Contains(x, z))
                        {
                            error = "Walking corridor has an unsupported join near " + x + ", " + z + ".";
                            return false;
                        }
                    }
            }
            // Callers get an empty message on success, never null.
            error = "";
            return true;
        }

        static QuestLandscapeLayout BuildMinehead()
        {
            var b = new Author();
            // The same array supplies the route, the quarry path and the positions Debris scatters
            // around.
            var route = new (float, float)[]
            {
                (0, -10), (0, 0), (-13, 20), (-25, 43), (-25, 64), (-12, 85),
                (10, 98), (30, 94), (30, 111)
            };
            // The route is copied in first because Debris and FlagScatter, called later, test
            // their positions against it.
            b.Route.AddRange(route);
            // One natural landing links the road, the loading yard and the
            // pumpworks.
            b.Floor("Arrival shelf", 0, -2, 23, 29, 0, 3.6f);
            // The 16-wide path lays overlapping floor slabs along every route segment, which is
            // what the corridor check walks on.
            b.Path("Crescent quarry shelf", route, 16f, ceiling: 20f);
            var boulders = new (string Prefab, float X, float Y, float Z, float Width, float Height, float Depth, float Yaw)[]
            {
                ("boulder_saddle",-18,-3,-8,22,10,24,29),("boulder_erratic",-30,-3,9,22,13,20,-21),
                ("boulder_twin_lobe",-40,-4,28,25,14,27,34),("boulder_fieldstone",-45,-3,49,20,11,23,-17),
                ("boulder_saddle",-43,-3,68,23,12,26,49),("boulder_erratic",-33,-4,86,24,13,22,-36),
                ("boulder_twin_lobe",-17,-3,99,25,10,24,18)
            };
            // The boulders are colliding Wall pieces, so they act as solid barriers beside the
            // path.
            foreach (var boulder in boulders) b.Add(QuestSceneryKind.Wall, boulder.Prefab, boulder.X, boulder.Y, boulder.Z, boulder.Width, boulder.Height, boulder.Depth, boulder.Yaw);
            foreach (var back in new[] { (-39f,39f,23f), (-40f,59f,-33f), (-31f,77f,51f) })
                b.Add(QuestSceneryKind.Rubble, "boulder_longback", back.Item1, -1.9f, back.Item2, 12f, 4.5f, 10f, back.Item3);
            // Loading yard and survey ground are independently free-standing
            // platforms; their join is short enough to work on foot.
            b.Floor("Loading yard broad shelf", -12, 21, 28, 26, -20);
            b.Floor("Outer survey shelf", 26, 94, 31, 28, 12);
            var joinPath = new (float, float)[]{(-13,20),(-9,39),(-10,59),(-12,85)};
            // A second, narrower path joins the loading yard to the survey ground along its own
            // points. It is not part of the checked route.
            b.Path("Drainage ledge", joinPath, 9.5f);

            // Pole gantries carry walkway timber.
            for (int i = 0; i < 4; i++)
            {
                // The gantries sit at z = 34, 44, 54 and 64. Each has poles 3.5 units either side,
                // and a beam line turned 90 degrees that spans between them along Z.
                float z = 34 + i * 10;
                foreach (float side in new[] { -3.5f, 3.5f })
                    b.Native("wood_pole", -3.4f, -.23f, z + side, 1.35f);
                b.BeamLine(-3.4f, .78f, z, 8f, 90);
                // A boulder is sunk 13 units below each gantry, alternating between two prefabs
                // and turning 37 degrees per gantry.
                b.Add(QuestSceneryKind.Wall, i % 2 == 0 ? "boulder_saddle" : "boulder_fieldstone", 7, -13, z, 15, 10, 17, i * 37);
            }
            foreach (float z in new[] { 43f, 58f, 69f })
            {
                foreach (float side in new[] { -2.5f, 2.5f })
                    b.Native("wood_pole", -17.4f, -.23f, z + side, 1.35f);
                b.BeamLine(-17.4f, .8f, z, 5.8f, 90);
            }
            // The inner loop has one value, so this places two logs at x = -22 and -8 on z = 27.
            // The 15-long beam line at x = -15 then spans from -22.5 to -7.5, across both.
            foreach (float x in new[] { -22f, -8f })
                foreach (float z in new[] { 27f })
                    b.Native("wood_pole_log_4", x, -.27f, z, 1.3451f);
            b.BeamLine(-15, 5.1f, 27, 15);
            // The shelter roof is built from native wood roof modules, which the constructor
            // counts as cover for weather exposure.
            b.ShelterRoof(-15, 21);
            b.TimberStack(-25, 17, 90);
            b.Frame(-33, 48, 0, 6f, 6.2f);
            b.Add(QuestSceneryKind.Chain, "chain", -33, 2.5f, 48, .36f, 3.2f, .36f, 0, false);
            b.OreBin(-22, 25, 12);
            b.Floor("Crane loading bay", -31, 55, 12, 17);
            b.OreBin(-33, 55, -8);
            foreach (float x in new[] { -13f, -11f })
                b.Add(QuestSceneryKind.Rail, "rail", x, .02f, 35, .15f, .06f, 13f, -12, false);

            b.Add(QuestSceneryKind.Arch, "arch_broad_span", 30, 0, 101, 21, 19, 6, 0);
            // Plateau and work-body ramps are one carved heap.
            foreach (float x in new[] { 13f, 47f })
                b.RockMass(x, -1, 120, 16, 24, 28, x < 30 ? 188 : -8, covered: true, wallSkin: true, continuousSkin: true, burySurveyJoinFeet: true);
            b.MasonryWall(17, -1, 105, 8, 20, 8);
            b.MasonryWall(44, -1, 105, 8, 20, 8);
            // The "roof" asset makes this piece cover, so the survey room is sheltered in
            // OutdoorExposureAt.
            b.Add(QuestSceneryKind.Wall, "roof", 30, 17, 109, 29, 7, 27, 0);
            b.Floor("Survey room", 30, 109, 20, 20);
            b.MasonryWall(30, -1, 121, 29, 22, 6);
            b.Add(QuestSceneryKind.Wall, "quarry_escarpment", -2, -4, 118.5f, 50, 40, 57, 0);
            b.Add(QuestSceneryKind.Marker, "native:crypt_skeleton_laying", 30, -.015f, 111, .62901485f, .336636f, 1.8548092f, 12, false);
            // The four book layers share one position and size so that they draw as a single
            // object. None of them collides.
            foreach (var part in new[] { "cover", "pages", "ink", "fittings" })
                b.Add(QuestSceneryKind.Beam, "foreman_book_" + part, 30.65f, -.0012f, 110.9f, .78f, .12f, .56f, -18, false);
            b.Native("piece_workbench", 35, 0, 114, 1, 0);
            foreach (var lamp in new[] { (-8f, 5f), (-22, 21), (-19, 43), (-31, 63), (-21, 79), (16, 91), (27f, 101f), (36f, 111f) })
                b.Lamp(lamp.Item1, lamp.Item2);
            foreach (var seam in new[] { (-33f, 38f), (-32, 74), (4, 100), (42, 99) })
                b.Seam(seam.Item1, seam.Item2, 33);
            // Fourteen debris pieces cycle through route points 2 to 6. They alternate 5.7 units
            // left and right, and shift along Z by -3.7, 0 and +3.7 for i in 0-4, 5-9 and 10-13.
            // Widths cycle through 2, 2.5 and 3, and Debris drops any piece that lands too close
            // to the route.
            for (int i = 0; i < 14; i++)
            {
                var point = route[2 + i % 5];
                b.Debris(point.Item1 + (i % 2 == 0 ? -5.7f : 5.7f), point.Item2 + (i / 5 - 1) * 3.7f, i * 137, 2 + i % 3 * .5f);
            }
            // One independent section of natural rock fills the old free gap.
            b.Add(QuestSceneryKind.Wall, "block", 12, -24, 56, 46, 3, 57);
            // Uncovered masses get a lowered shell plus stacked boulder bays, as RockMass
            // describes.
            b.RockMass(38, -23, 56, 22, 20, 57, 4, covered: false);
            for (int i = 0; i < 3; i++)
                b.RockMass(-4 + i * 16, -23f, 83f, 18f, 20f, 18f, i % 2 == 0 ? -8 : 8, covered: false);
            QuestLandscapeLayout.DressMinehead(b);
            // Finish prepares the geometry and constructs the layout, which validates the route
            // and throws if it fails.
            return b.Finish(1);
        }

        static QuestLandscapeLayout BuildWorkings()
        {
            var b = new Author();
            var route = new (float, float)[]
            {
                (0, -10), (0, 0), (-13, 22), (-23, 46), (-8, 68), (15, 86),
                (24, 108), (16, 126), (0, 135)
            };
            b.Route.AddRange(route);
            // Entry hall: continuous floor under the gallery roof.
            b.Floor("Entry hall", 0, -2, 25, 29);
            // With roof set, every path slab also gets a "roof" piece at height 22. The pieces
            // count as cover, but exposure is only reported for quest 1.
            b.Path("Bent upper mine", route, 17f, roof: true, ceiling: 22f);
            // Rock banks line the entrance and the approach to the bell hall.
            b.RockBanks(new[] { route[0], route[1], route[2] }, 17f, 27f, roof: true, wallSkin: true, clearEntranceJoin: true);
            b.RockBanks(new (float, float)[] { (-11, 68), (2, 78), (15, 86) }, 17f, 27f, roof: true, wallSkin: true, continuousSkin: true, clearDepartureCorners: true);
            // Pump rotunda: a ring of canted pads and fan roof; the running
            // gear and drive wheel sit inside.
            for (int i = 0; i < 8; i++)
            {
                double a = i * Math.PI / 4;
                float x = -23 + (float)Math.Sin(a) * 9, z = 46 + (float)Math.Cos(a) * 9;
                b.Floor("Pump rotunda stone", x, z, 16, 16, i * 45);
                b.Add(QuestSceneryKind.Wall, "roof", x, 22, z, 22, 4.5f, 22, i * 45);
            }
            foreach (var column in new[] { (-39f, 36f), (-39f, 56f), (-7f, 36f), (-7f, 56f) })
                b.Pillar(column.Item1, column.Item2, 23, 4.1f);
            // The pump works inside a cave shell, not beside it.
            for (int i = 0; i < 16; i++)
            {
                float angle = i * 22.5f;
                // Angles are measured from +Z toward +X. The skipped arcs centre on 157.5 degrees,
                // the direction toward the previous route point (-13, 22), and 33.75 degrees,
                // toward the next point (-8, 68). This removes masses 1, 2, 6, 7 and 8 and leaves
                // 11, so the route passes through the ring.
                if (Math.Abs(angle - 157.5f) < 30f || Math.Abs(angle - 33.75f) < 28f) continue;
                float radians = angle * (float)Math.PI / 180f;
                // The masses sit on a radius of 22 around the rotunda centre, each turned by its
                // ring angle less 90 degrees.
                b.RockMass(-23 + (float)Math.Sin(radians) * 22, -1.5f, 46 + (float)Math.Cos(radians) * 22,
                    10, 27, 14, angle - 90, wallSkin: true, covered: true, continuousSkin: true,
                    firstJointInset: i == 0 ? .8f : 0, lastJointInset: i == 3 ? .8f : 0);
            }
            // A solid block, a cross beam and a drive wheel form the pump's running gear next to
            // the trough.
            b.Add(QuestSceneryKind.Wall, "block", -31,.05f,47, 5.5f,3.1f,6, 0);
            b.Add(QuestSceneryKind.Beam, "timberbeam", -31,3,47, 7,.7f,1.1f, 0);
            b.Add(QuestSceneryKind.Beam, "mechanical_wheel", -27.9f,.5f,47, 3.8f,3.8f,.45f, 90, false);
            b.Add(QuestSceneryKind.Beam, "timberbeam", -31,2.7f,51.5f, .85f,.8f,5, 0);
            // The trough is a thin base block with four low rims set on its edges, holding a
            // non-colliding water surface.
            b.Add(QuestSceneryKind.Wall, "block", -31,0,55.5f, 7,.28f,3.5f); // trough
            foreach (float z in new[] { 53.9f, 57.1f })
                b.Add(QuestSceneryKind.Wall, "block", -31, .2f, z, 7, 1, .3f);
            foreach (float x in new[] { -34.35f, -27.65f })
                b.Add(QuestSceneryKind.Wall, "block", x, .2f, 55.5f, .3f, 1, 3.5f);
            b.Add(QuestSceneryKind.Beam, "cooling_water", -31,.72f,55.5f, 6.4f,.06f,2.8f, 0, false);
            b.OreBin(-31, 39, 0);
            b.Seam(-36, 50, 70);
            b.Lamp(-17f,42f);b.Lamp(-27f,42f);b.Lamp(-19,24);b.Lamp(-13,68);b.Lamp(-4,1);

            // Cliff-hung bell hall: the bell and its supports are separate
            // objects.
            b.Floor("Bell work hall", 23, 107, 34, 29, -12);
            b.Add(QuestSceneryKind.Wall, "roof", 23, 22, 107, 43, 4.5f, 37, -12);
            // Three pairs of pillars stand at x = 7 and 39, each pair tied by a 37-long beam at
            // height 21.
            foreach (float z in new[] { 94f, 109f, 122f })
            {
                b.Pillar(7, z, 23, 3.8f);
                b.Pillar(39, z, 23, 3.8f);
                b.Add(QuestSceneryKind.Beam, "block", 23, 21, z, 37, 2.2f, 4, 0);
            }
            b.MasonryWall(-2, -1, 107, 44, 25, 6, 90);
            b.MasonryWall(48, -1, 107, 44, 25, 6, -90);
            b.MasonryWall(3, -1, 87, 10, 25, 7);
            b.MasonryWall(43, -1, 87, 10, 25, 7);
            b.MasonryWall(2, -1, 126, 8, 25, 6);
            b.MasonryWall(37, -1, 126, 22, 25, 6);
            b.RockMass(-6, -1, 125, 12, 26, 13, 162, wallSkin: true, continuousSkin: true, firstJointInset: 3);
            b.RockMass(42, -1, 125, 12, 26, 13, 18, wallSkin: true, continuousSkin: true);
            // The bell and its chain do not collide, so they cannot block the hall floor.
            b.Add(QuestSceneryKind.Chain, "chain", 28, 9, 110, .6f, 12, .6f, 0, false);
            b.Add(QuestSceneryKind.Beam, "warning_bell", 28, 7.2f, 110, 3.4f, 2.4f, 3.4f, 0, false);
            b.Lamp(12,101);b.Lamp(27,111);b.Lamp(34,118);b.Lamp(8,124);
            b.OreBin(35, 108, -12);

            // Terraced seal court with a detached dressed ceremonial arch.
            b.Floor("Seal court wide row", 0, 132, 40, 13);
            b.Floor("Seal court middle row", 0, 142, 29, 13);
            b.Floor("Seal court apex", 0, 151, 17, 12);
            b.Add(QuestSceneryKind.Wall, "roof", 0, 22, 143, 48, 4.5f, 38, 0);
            b.RockMass(-17, -1, 142, 10, 27, 36, 205, wallSkin: true, continuousSkin: true);
            b.RockMass(17, -1, 142, 10, 27, 36, -25, wallSkin: true, continuousSkin: true, firstBayOutward: 1.5f);
            b.MasonryWall(0, -1, 162, 28, 27, 8);
            b.Add(QuestSceneryKind.Arch, "arch_high_fracture", 0, 0, 154, 17, 19, 5, 0);
            b.Lamp(-9,141);b.Lamp(9,141);
            foreach (var seam in new[] { (-17f,18f), (-27f,61f), (5f,84f), (37f,104f), (-11.5f,137f) })
                b.Seam(seam.Item1, seam.Item2, 22);
            // Eighteen debris pieces cycle through route points 2 to 7. They alternate 5.9 units
            // left and right, and shift along Z by -3.3, 0 and +3.3 for each block of six.
            for (int i = 0; i < 18; i++)
            {
                var point = route[2 + i % 6];
                b.Debris(point.Item1 + (i % 2 == 0 ? -5.9f : 5.9f), point.Item2 + (i / 6 - 1) * 3.3f, i * 137, 2.1f + i % 3 * .4f);
            }

            // The cage is centred at (0, 140). Its side walls are turned 90 degrees at x = ±2.5,
            // its back wall stands at z = 142.4, the gate at z = 137.6 and the roof at height 3.3.
            // A post stands at each of the four corners.
            b.Add(QuestSceneryKind.Chain, "iron_cage_wall", -2.5f, 0, 140, 4.9f, 3.3f, .14f, 90);
            b.Add(QuestSceneryKind.Chain, "iron_cage_wall", 2.5f, 0, 140, 4.9f, 3.3f, .14f, 90);
            b.Add(QuestSceneryKind.Chain, "iron_cage_wall", 0, 0, 142.4f, 5.1f, 3.3f, .14f, 0);
            b.Add(QuestSceneryKind.Chain, "iron_cage_gate", 0, 0, 137.6f, 4.8f, 3.2f, .14f, 0);
            b.Add(QuestSceneryKind.Chain, "iron_cage_roof", 0, 3.3f, 140, 5.2f, .16f, 5.2f, 0);
            foreach (float x in new[] { -2.5f, 2.5f })
                foreach (float z in new[] { 137.6f, 142.4f })
                    b.Add(QuestSceneryKind.Chain, "iron_cage_post", x, -.06f, z, .22f, 3.55f, .22f, 0);
            QuestLandscapeLayout.DressWorkings(b);
            return b.Finish(2);
        }

        static QuestLandscapeLayout BuildExcavation()
        {
            var b = new Author();
            var route = new (float, float)[]
            {
                (0, -10), (0, 0), (-12, 15), (-10, 24), (0, 30), (0, 50),
                (0, 73), (0, 91), (0, 115), (0, 142), (0, 162)
            };
            b.Route.AddRange(route);
            // A small roofed vestibule opens at the road.
            b.Floor("Arrival vestibule", 0, -2, 25, 29);
            b.Add(QuestSceneryKind.Wall, "roof", 0, 23, -4, 30, 3.8f, 32, 0);
            // A high sinuous cut-stone gallery leaves the vestibule below a
            // roof lit by warm brazier glow.
            b.Path("High cut gallery", new[] { route[1], route[2], route[3], route[4] }, 17f, roof: true, ceiling: 23f);
            b.RockMass(-30, -2, 12, 21, 30, 36, -12);
            b.RockMass(23, -2, -1, 18, 28, 30, 12);
            b.Floor("Near bridge abutment", 0, 26, 34, 18, 0, 27);
            b.Floor("Far bridge abutment", 0, 77, 35, 20, 0, 27);
            // Monumental dressed bridge deck over the authored drop.
            for (int i = 0; i < 5; i++)
                b.Floor("Monumental bridge deck", 0, 32 + i * 9, 26, 11.5f, 0, 3.8f);
            b.Add(QuestSceneryKind.Arch, "arch_broad_span", 0, -26, 51, 47, 26, 25, 90);
            // Twenty-two wall pieces each side, at 2-unit spacing from z = 30.5 to 72.5, line the
            // bridge edges at x = ±13.9.
            for (int i = 0; i < 22; i++)
                foreach (float x in new[] { -13.9f, 13.9f })
                    b.Native("stone_wall_2x1", x, -.38f, 30.5f + i * 2, 1, 90);
            // Pillar Hall drum-and-capital columns.
            foreach (float z in new[] { 37.3f, 49.3f, 61.3f, 73.3f })
                foreach (float x in new[] { -13.9f, 13.9f })
                {
                    b.Native("Morkhalla_Statue_base", x, -.16f, z, .24f, 0);
                    b.Native("Morkhalla_StonePillarSupport", x, .2f, z, .55f, x < 0 ? 90 : -90);
                }
            b.Lamp(-16, 25, baseY: 1.1f);b.Lamp(16, 25, baseY: 1.1f);b.Lamp(-16, 77, baseY: 1.1f);b.Lamp(16, 77, baseY: 1.1f);
            // Siege tunnel: buried below a cut-stone roof.
            b.Add(QuestSceneryKind.Wall, "block", 0, -28.5f, 52, 128, 2.5f, 100);
            // Covered masses contribute only their shells, one at each side of the buried tunnel
            // block.
            foreach (float x in new[] { -62f, 62f })
                b.RockMass(x, -30, 52, 24, 65, 108, 0);
            b.Add(QuestSceneryKind.Wall, "roof", 0, 35, 51, 137, 5, 103);

            // Working cavern: bedrock floor and staggered natural sides.
            for (int z = 0; z < 4; z++)
                foreach (float x in new[] { -1f, 1f })
                    b.Add(QuestSceneryKind.Wall, "ledge_corner_mass", x * (57 + z % 2 * 4), -28, 18 + z * 24, 25, 19 + z % 3 * 3, 28, z * 29);
            // A 4 by 4 grid of 18-unit slabs at 16-unit spacing overlaps by 2 on each axis and
            // covers roughly z = 89 to 155. Around x = 0 the central columns' footprints overlap
            // by 1.36, so the 1.5-unit corridor samples still fall on a footprint.
            for (int z = 0; z < 4; z++)
                for (int x = 0; x < 4; x++)
                    b.Floor("Forge excavation bedrock", -24 + x * 16, 98 + z * 16, 18, 18, 0, 7.2f);
            b.Floor("Forward excavation fan", 0, 87, 43, 22, 0, 8);
            foreach (float side in new[] { -1f, 1f })
            {
                for (int i = 0; i < 4; i++)
                {
                    float z = 91 + i * 19;
                    // Right-side masses turn by ±8 degrees, alternating. Left-side masses add 180
                    // degrees so each faces its partner across the cavern.
                    b.RockMass(side * 42, -1, z, 20, 36, 25, (i % 2 == 0 ? 8 : -8) + (side < 0 ? 180 : 0), wallSkin: true, continuousSkin: true);
                    b.Pillar(side * 29.5f, z, 32, 5.8f);
                    if (i % 2 == 0) b.Add(QuestSceneryKind.Chain, "chain", side * 29, 16, z, .6f, 13, .6f, 0, false);
                }
                b.Seam(side * 30, 103, side * 25, 4.2f);
                b.Seam(side * 30, 139, side * 15, 4.6f);
            }

            // Altar chamber under its own roof.
            for (int i = 0; i < 3; i++)
                b.Add(QuestSceneryKind.Wall, "roof", 0, 31, 99 + i * 23, 91, 5, 32, 0);
            // The approach and alcove footprints carry the route's final point at (0, 162) and
            // overlap the last bedrock row.
            b.Floor("Altar approach", 0, 156, 26, 24, 0, 7);
            b.Floor("Altar alcove", 0, 167, 32, 20, 0, 7);
            b.Add(QuestSceneryKind.Wall, "wall", 0, -1, 180, 87, 39, 10);
            b.Add(QuestSceneryKind.Wall, "roof", 0, 24, 167, 42, 10, 31);
            foreach (float x in new[] { -23f, 23f })
                b.RockMass(x, -1, 167, 15, 32, 28, 0);
            b.Add(QuestSceneryKind.Arch, "arch_broad_span", 0, 0, 157, 30, 24, 6, 0);
            b.Native("Morkhalla_Statue_base", 0, -1.52f, 167, 1, 0);
            b.Native("stone_floor_2x2", 0, -.86f, 163.6f, 1, 0);
            b.Native("blackforge",0,.31f,167,1.25f,0);
            foreach (float x in new[] { -3.8f, 3.8f })
                b.Native("Morkhalla_StonePillar", x, 0, 168, .56f, 0);
            foreach (float x in new[] { -3f, -1f, 1f, 3f })
                b.Native("stone_wall_2x1", x, 4.8f, 168, 1, 0);
            b.Add(QuestSceneryKind.Azurite, "azurite_seam", 0, .33f, 165.2f, .5f,.35f,.4f, 0, false);
            foreach (float z in new[] { 44f, 60f })
                foreach (float x in new[] { -14.4f, 14.4f })
                    b.Lamp(x, z, baseY: 1.1f);
            foreach (var lamp in new[] { (-16f,100f),(16f,122f),(-16f,141f),(-6f,166f),(6f,166f) })
                b.Lamp(lamp.Item1, lamp.Item2, baseY:0);
            // Sixteen debris pieces alternate sides at x = ±27 to 29, stepping 9 units in Z every
            // second piece from z = 94.
            for (int i = 0; i < 16; i++)
            {
                float side = i % 2 == 0 ? -1 : 1;
                b.Debris(side * (27 + i % 3), 94 + i / 2 * 9, i * 137, 3 + i % 3 * .6f);
            }
            DressExcavation(b);
            return b.Finish(3);
        }


        static void DressMinehead(Author b)
        {
            // Main crescent quarry: cold pale rock and cast shadow cliffs.
            var blocks = new (string p, float x, float z, float w, float h, float d, float y)[] {
                ("boulder_whaleback",33,-57,133,44,78,-12),("boulder_saddle",-49,-37,66,40,64,23),
                ("boulder_longback",101,-35,68,39,71,-21)};
            // These distant blocks sink to y = -30 and do not collide.
            foreach (var b0 in blocks) b.Add(QuestSceneryKind.Wall, b0.p, b0.x, -30, b0.z, b0.w, b0.h, b0.d, b0.y, false);
            // Four colliding boulders frame the arrival shelf, sunk to y = -5.8.
            foreach (var p in new (float x, float z, float yaw)[] { (-10,-13,17),(10,-12,-23),(-8,-21,43),(8,-20,-31) })
                b.Add(QuestSceneryKind.Wall, "boulder_longback", p.x, -5.8f, p.z, 14, 5.6f, 17, p.yaw, true);
            b.GroundWear(-3, -5, 12, 9, 18); b.FlagScatter(-8, 3, 29);
            // Loading yard: frame, stacked drums, stores and tools.
            b.Frame(-14.25f, 15, 0, 15.5f, 5.6f);
            b.Barrel(-21, 17, -12); b.Barrel(-19.4f, 17.5f, 23); b.Barrel(-21, 19, 11);
            b.ToolStation(-9, 25, -90); b.TimberStack(-23, 12, -8);
            b.Native("piece_workbench", -24, 0, 18, 1, 0);
            b.Native("PickaxeIron", -24.8f, .025f, 16.7f, 1, 80, false);
            b.Native("piece_chest_wood", -26, 0, 20, 1, 6);
            b.GroundWear(-18, 23, 8, 6, -13); b.GroundWear(-6, 20, 7, 12, -20);
            // Survey and gantry yard: trolley crossing, crane armature, hook
            // and ore boxes.
            b.Track(-29, 55, 17, 0);
            b.Cart(-29, 57, 0);
            b.Native("piece_chest_wood", -35.2f, 0, 51, 1, 90);b.Prop("iron_hook", -33f, 1.8f, 48, .5f,.7f,.3f, 0, false);
            b.ToolStation(-35, 59, 35); b.Barrel(-34, 61, 0); b.TimberStack(-33, 64, 15);
            b.GroundWear(-29, 53, 8, 17, 0); b.FlagScatter(-32, 52, 51);
            // Plateau workings: tracks, a broken cart and ground-level traffic
            // marks.
            b.Track(-9.5f, 46, 17, -3);
            b.Track(-10.3f, 65, 16, 7);
            b.Cart(-9.8f, 70, 7);
            b.GroundWear(-10, 61, 5.5f, 20, 5);
            b.Prop("iron_grate", -10,.02f,37, 3.4f,.09f,2.6f, 0, false);
            foreach (var p in new[] { (-32f,31f,32),(-34f,61f,-19f),(-23f,83f,27),(-4f,103f,-12f),(21f,91f,19) })
            {
                // Only the slab at x = 21 sits deeper, at y = -3.5. The others sit at y = -2.6.
                // Each is followed by a scatter of flagstones near it.
                b.Add(QuestSceneryKind.Rubble, "slab_stepped_bedrock", p.Item1,p.Item1==21?-3.5f:-2.6f,p.Item2,10,3.2f,8,p.Item3);
                b.FlagScatter(p.Item1 + 2, p.Item2 - 3, p.Item3);
            }
            // Survey gate: plinths and collars, with masks above the gate and
            // in the survey room.
            foreach (float z in new[] { 22f, 38f })
            {
                // The loop value is used as the X position, so plinths and collars stand at x = 22
                // and 38 on either side of the arch centred at x = 30.
                b.Prop("masonry_gate_plinth", z, 0, 100, 3.8f, .9f, 4.6f);
                b.Prop("masonry_gate_collar", z, 8, 101, 3.5f, .7f, 6.6f);
            }
            b.Mask(30, 11.2f, 100.3f, 0, 1.3f);
            b.Mask(30, 3.4f, 117.8f, 0, 1.2f);
            b.ToolStation(23, 114, 90); b.Barrel(24, 117, 0); b.Barrel(25.6f, 117.1f, 0);
            b.Native("piece_chest_wood", 37, 0, 111, 1, -12); b.Add(QuestSceneryKind.Azurite, "azurite_sample", 37, .787f, 111, .5f,.3f,.45f, 0, false);
            b.Native("PickaxeIron", 33.6f, .025f, 112, 1, 60, false);
            b.FlagScatter(24, 103, 18); b.GroundWear(30, 106, 13, 17, 3);
        }

        static void DressWorkings(Author b)
        {
            // Old iron crane and entrance stores; no loose tools on the steps.
            foreach (var p in new[] { (-4f,8f,-30f),(-13f,22f,-22f),(-8f,69f,36f),(4f,79f,52f) })
                b.Frame(p.Item1, p.Item2, p.Item3, 8.8f, 6.2f);
            b.TimberStack(5, 3, -22); b.ToolStation(-10, 11, 35);
            b.Track(-12, 24, 14, -24); b.GroundWear(-11, 23, 6, 17, -24);
            b.FlagScatter(-19, 25, 35); b.FlagScatter(-7, 76, -15);
            // Pump rotunda furnishings.
            b.Prop("iron_pipe_straight", -33.9f, .7f, 48, 1.1f, 4.5f, 1.1f); b.Prop("iron_pipe_elbow", -33.9f, 4.8f, 47.4f,2.2f,1.7f,2.2f,90);
            b.Prop("iron_pipe_straight", -34.9f, 0, 43.5f,.9f,3.3f,.9f); b.Prop("mechanical_wheel", -34.9f, 2.4f, 43.5f,1.3f,1.3f,.18f,0,false);
            b.Frame(-31,45,0,8.2f,6);b.Native("piece_chest_wood", -36,0,42,1,90);
            b.Prop("iron_grate", -31, 1.22f, 55.5f, 7.1f,.12f,3.4f);
            b.ToolStation(-35,59,20);b.Barrel(-34,61,0);b.Barrel(-32.4f,61.3f,0);
            b.Native("piece_chest_wood", -11, 0, 53f, 1, -16);
            b.Prop("mechanical_wheel", -12, .12f, 54.2f,1.4f,1.4f,.3f,25,false);
            b.Native("PickaxeIron", -10.6f, .03f, 52, 1, 8, false);
            b.GroundWear(-31,48,10,15,8);b.GroundWear(-12,52,7,9,-14);
            foreach (float z in new[] { 37f, 62f })
                b.FlagScatter(-29, z, 36);
            // Bell way and hall.
            foreach (float z in new[] { 39f,43f,47f,51f,55f,59f })
                b.Prop("iron_grate", -37,.015f,z,1.3f,.08f,3.6f, 0, false);
            b.Track(34,110,18,0); b.Cart(34,114,0); b.TimberStack(39,119,90);
            // Two short pillars carry the bell gear. The beam line, spindle and wheel span between
            // them at about height 13.5 to 13.8.
            b.Pillar(17.5f,110,14.3f,2); b.Pillar(33.25f,110,14.3f,2);
            b.BeamLine(25.4f,13.8f,110,16.6f);
            b.Prop("iron_spindle", 28,13.5f,110,11,.4f,.4f); b.Prop("mechanical_wheel",33.5f,12.7f,110,1.9f,1.9f,.35f,90,false);
            b.Add(QuestSceneryKind.Chain,"chain",33.5f,2.8f,110.7f,TopInset,10.8f,TopInset,0,false);
            b.Prop("masonry_counterweight",33.5f,.5f,111,1.8f,2.6f,1.8f);
            b.Mask(23, 7, 122.2f, 0, 1.25f);
            b.ToolStation(9,115,90); b.Barrel(11,119,0); b.Barrel(12.6f,119.3f,0);
            // A footing with its own flagstone scatter sits at each corner of the bell hall, at x
            // = 9 or 37 and z = 96 or 118.
            foreach (float x in new[] { 9f, 37f }) foreach (float z in new[] { 96f, 118f })
            {
                b.Prop("masonry_footing", x, -.05f, z, 5.2f, .6f, 5.2f);
                b.FlagScatter(x, z - 3, 17 + x);
            }
            b.GroundWear(31, 108, 13, 19, 0); b.GroundWear(16, 112, 9, 13, -15);
            // Ceremonial masks sit on detached stone pedestals on either side
            // of a clear march.
            foreach (float side in new[] { -1f, 1f })
            {
                // The masks and their bases mirror across x = 0, and the masks' yaw flips sign
                // with the side, so the march down the centre stays clear.
                b.Mask(side * 9, 3.3f, 155.5f, side * 12, 1.2f);
                b.Prop("masonry_ward_base", side * 8, 0, 150, 3.8f, .8f, 3.8f);
                b.FlagScatter(side * 8, 145, side * 22);
            }
            b.GroundWear(-5, 150, 2.5f, 3, 12, true); b.GroundWear(5, 151, 2, 2.7f, -19, true);
        }

        static void DressExcavation(Author b)
        {
            // Brazier plinths along the bridge; the middle pairs carry lamp
            // corbels and masks.
            foreach (float p in new[] { 25f, 44f, 60f, 77f })
                foreach (float side in new[] { -1f, 1f })
                {
                    // The value named z is used as the X offset. End plinths at z = 25 and 77 sit
                    // 16 out, and the middle ones 14.4 out.
                    float z = side * (p == 25f || p == 77f ? 16f : 14.4f);
                    b.Prop("masonry_brazier_plinth", z, -.04f, p, 2.4f,1.2f,2.4f);
                    if (p == 44f || p == 60f)
                        b.Floor("Bridge lamp corbel", z, p, 4.8f, 5.6f, 0, 4.4f);
                    if (p == 44 || p == 60) b.Mask(side * 13.8f, .25f, p, side * 90, .85f);
                }
            foreach (float z in new[] { 34f, 46f, 58f, 70f })
            {
                b.Prop("iron_inlay", 0, .003f, z, 22, .006f, .24f, 0, false);
                foreach (float side in new[] { -1f, 1f })
                    b.Prop("iron_inlay", side * 8, .003f, z + 4.5f, .75f, .006f, .75f, 45, false);
            }
            foreach (float side in new[] { -1f, 1f })
            {
                b.Prop("iron_border", side * 10.1f, .003f, 51, .28f, .006f, 43, 0, false);
                // The chains hang below the near abutment, starting at y = -16.
                b.Add(QuestSceneryKind.Chain, "chain", side * 16.8f, -16, 25, .6f, 15, .6f, 0, false);
                b.Pillar(side * 21, 83, 20, 3.8f); b.Mask(side * 21, 4, 80, 0, 1.3f); b.Lamp(side * 21, 85, 0, 1.1f);
                b.Prop("masonry_brazier_plinth", side * 21, -.04f, 85, 2.4f,1.2f,2.4f);
            }
            // Four short inlays turned ±45 degrees form a cross pattern around z = 52 near the
            // bridge centre line.
            foreach (float side in new[] { -1f, 1f })
                foreach (float zoff in new[] { -1f, 1f })
                    b.Prop("iron_inlay", side * 2, .014f, 52 + zoff * 2, .15f, .007f, 5.65f, side * zoff * 45, false);
            // Vaults over the bridge and the cavern.
            b.Add(QuestSceneryKind.Arch, "rock_vault", 0, 18, 51, 137, 17, 103, 0);
            foreach (float z in new[] { 99f, 123.5f, 148f })
                b.Add(QuestSceneryKind.Arch, "masonry_vault", 0, 15, z, 83, 16, 24.5f, 0);
            foreach (float z in new[] { 89f, 101f, 113f, 125f, 137f, 149f })
                b.Add(QuestSceneryKind.Arch, "masonry_vault", 0, 14.4f, z, 83, 16, 1.2f, 0);
            // Two large working pits away from the bridge lane.
            foreach (var p in new[] { (-22f, 104f, 12f), (22f, 127f, -18f) })
            {
                // Each pit is laid out around its centre, with yaw in degrees. Its furnishings are
                // placed in the pit's rotated local frame.
                float x = p.Item1, z = p.Item2, yaw = p.Item3;
                float yr = yaw * (float)Math.PI / 180;
                float c = MathF.Cos(yr), s = MathF.Sin(yr);
                (float PX, float PZ) T(float px, float pz) => (x + c * px + s * pz, z - s * px + c * pz);
                // Detached dressed floor pads; no continuous slab to backface.
                for (int j = 0; j < 2; j++)
                    for (int i = 0; i < 3; i++)
                    {
                        var q0 = T((i - 1) * 1.98f, (j - .5f) * 1.98f);
                        b.Native("stone_floor_2x2", q0.PX, -.97f, q0.PZ, 1, yaw);
                    }
                var ore = T(-4.3f, 1.5f); b.Native("caverock_floorsmall", ore.PX, -1.48f, ore.PZ, .42f, yaw + 17);
                var rubble = T(-3.4f, 4.4f);
                b.Native("Morkhalla_Wall_broken_center", rubble.PX, -.12f, rubble.PZ, .72f, yaw);
                b.Native("Morkhalla_Rubble2", rubble.PX + .8f, -.2f, rubble.PZ - 1.4f, .55f, yaw + 21);
                b.Mask(rubble.PX, 1.65f, rubble.PZ - .47f, yaw, .9f);
                b.Native("forge", x, .035f, z, 1f, yaw);
                var mine = T(-3.6f, -1.1f); b.Native("piece_workbench", mine.PX, .035f, mine.PZ, 1, yaw + 90);
                var anvil = T(2.9f, -1.9f); b.Native("forge_ext2", anvil.PX, .035f, anvil.PZ, 1, yaw + 25);
                var hammer = T(3.5f, -2.2f); b.Native("Hammer", hammer.PX, .025f, hammer.PZ, 1, yaw + 13, false);
                var fuel = T(-1.3f, 3.3f); b.Native("forge_ext3", fuel.PX, 0, fuel.PZ, 1, yaw - 30);
                var wheel = T(1.3f, 4.3f); b.ToolStation(wheel.PX, wheel.PZ, yaw);
                var bin = T(4.3f, 3); b.OreBin(bin.PX, bin.PZ, yaw); var barrel = T(4.7f, 4.5f); b.Barrel(barrel.PX, barrel.PZ, yaw + 11);
                // The timber stack and wear patches use plain world offsets from the centre rather
                // than T, so they do not turn with the pit.
                b.TimberStack(x + 6, z + 7, 90); b.GroundWear(x - 4, z - 2, 3.2f, 2.4f, yaw, true); b.GroundWear(x + 4, z + 2, 2.4f, 3, -yaw, true);
                b.FlagScatter(x - 6, z - 3, yaw);
                // Spare ore outside the forge workspace.
                b.Native("Morkhalla_Rubble2", x - 5.8f, -.3f, z + .6f, .62f, yaw + 35);
            }
            b.Track(-23, 133, 21, -4); b.Cart(-23, 137, -4);
            // Incomplete smith complement in the upper chamber, with a separate storage corner.
            b.Native("forge_ext1", 27, 0, 99, 1, 90); b.Native("piece_chest_wood", 26, 0, 95, 1, -12); b.Native("piece_chest_wood", 26, .787f, 95, .85f,8,true);
            foreach (float side in new[] { -1f, 1f })
                for (int i = 0; i < 4; i++)
                {
                    // Rubble alternates between two prefabs and steps 18 units in Z. Even-numbered
                    // positions sit 35 out and odd ones 37 out.
                    float z = 94 + i*18; b.Add(QuestSceneryKind.Rubble, i%2==0?"ledge_sloping_buttress":"boulder_split_crown", side*(35+i%2*2), -2, z, 9+i%2*3, 6+i%3, 12, i*31+side*18);
                    b.Prop("masonry_capital_band", side*32, 14, z-3, 9,.8f,9);
                    if (i % 2 == 0) b.Mask(side * 36, 5, z + 5, side * 90, 1.2f);
                    b.FlagScatter(side * 25, z + 3, side * i * 37);
                }
            // Pillars, masks, borders and crowns flank the altar.
            foreach (float side in new[] { -1f, 1f })
            {
                b.Pillar(side * 10, 174.9f, 10.6f, 2);
                b.Mask(side * 10, 2.2f, 173.7f, side * 8, 1.2f);
                b.Prop("masonry_altar_border", side * 9, 0, 165, .9f, .18f, 16);
                // Two floor tiles per side, at side × 6 ± 1, flank the alcove behind the altar.
                foreach (float q in new[] { -1f, 1f }) b.Native("stone_floor_2x2", side * 6 + q, -.81f, 171, 1, 0);
                b.Prop("masonry_altar_crown", side * 3.8f, 4.4f, 168, 2.2f, .5f, 2.2f);
            }
            b.Mask(0, 7.3f, 174.3f, 0, 1.3f); b.FlagScatter(-11, 157, 47); b.FlagScatter(11, 158, -31);
        }

        /// <summary>
        /// The Author is a mutable builder that every Build and Dress method writes into. Pieces,
        /// Footprints and Route are shared by all of its helpers, and Finish hands them to the
        /// layout.
        /// </summary>
        sealed class Author
        {
            public readonly List<QuestSceneryPiece> Pieces = new();
            /// <summary>
            /// This list is passed to Prepare together with Pieces, and the layout then exposes it
            /// as CladWallCores.
            /// </summary>
            public readonly List<QuestSceneryPiece> CladWallCores = new();
            public readonly List<QuestLandscapeFootprint> Footprints = new();
            public readonly List<(float, float)> Route = new();

            /// <summary>
            /// Every helper ends in this call. Pieces collide unless a caller passes false.
            /// </summary>
            public void Add(QuestSceneryKind kind, string asset, float x, float y, float z, float w, float h, float d,
                float yaw = 0f, bool collision = true) => Pieces.Add(new QuestSceneryPiece(kind, asset, x, y, z, w, h, d, yaw, collision));

            /// <summary>
            /// Each call adds two things: a visible Bedrock slab whose top sits at y = 0, and a
            /// footprint rectangle that walking tests use.
            /// </summary>
            public void Floor(string label, float x, float z, float w, float d, float yaw = 0f, float thickness = 3.6f)
            {
                // The walkable footprint is inset from the visible slab's edges.
                Add(QuestSceneryKind.Bedrock, label, x, 0f, z, w, thickness, d, yaw);
                float radians = yaw * (float)Math.PI / 180f;
                float cos = (float)Math.Cos(radians), sin = (float)Math.Sin(radians);
                var corners = new (float X, float Z)[4];
                // For example, a 23 × 29 slab gives a footprint with half extents 11.18 × 14.18.
                float halfWidth = w * .5f - TopInset, halfDepth = d * .5f - TopInset;
                for (int index = 0; index < 4; index++)
                {
                    float localX = index < 2 ? -halfWidth : halfWidth;
                    // The corners go round the rectangle in order: (-w,-d), (-w,+d), (+w,+d),
                    // (+w,-d).
                    float localZ = index is 0 or 3 ? -halfDepth : halfDepth;
                    // The local depth axis points along (sin, cos) of the yaw, so yaw 0 runs along
                    // +Z.
                    corners[index] = (x + cos * localX + sin * localZ, z - sin * localX + cos * localZ);
                }
                Footprints.Add(new QuestLandscapeFootprint(label, corners));
            }

            /// <summary>
            /// Consecutive points should differ. A repeated point gives zero length and a single
            /// slab at yaw 0.
            /// </summary>
            public void Path(string label, (float X, float Z)[] points, float width, bool roof = false, float ceiling = 20f)
            {
                for (int i = 1; i < points.Length; i++)
                {
                    var start = points[i - 1];
                    var end = points[i];
                    float dx = end.X - start.X;
                    float dz = end.Z - start.Z;
                    float length = (float)Math.Sqrt(dx * dx + dz * dz);
                    // Atan2(dx, dz) matches Floor's rotation, so each slab's 10.8 depth runs along
                    // the segment and its width runs across it. For example, (0,0) to (-13,20)
                    // gives about -33 degrees.
                    double degrees = Math.Atan2(dx, dz) * 180 / Math.PI;
                    // Slabs are at most 7.5 apart but 10.8 deep, so they overlap by at least 3.3.
                    // Both ends of every segment get a slab, so shared route points get two.
                    int steps = Math.Max(1, (int)Math.Ceiling(length / 7.5f));
                    for (int step = 0; step <= steps; step++)
                    {
                        float t = step / (float)steps;
                        float x = start.X + dx * t;
                        float z = start.Z + dz * t;
                        Floor(label + " bedrock", x, z, width, 10.8f, (float)degrees, 3.6f);
                        // The roof pieces are 9 wider than the path and 15 deep, which covers the
                        // slab spacing.
                        if (roof) Add(QuestSceneryKind.Wall, "roof", x, ceiling, z, width + 9, 3.8f, 15, (float)degrees);
                    }
                }
            }

            /// <summary>
            /// The points should not repeat, because the perpendicular below divides by the segment
            /// length.
            /// </summary>
            public void RockBanks((float X, float Z)[] points, float width, float height, bool roof = false,
                bool wallSkin = false, bool continuousSkin = false, bool clearDepartureCorners = false, bool clearEntranceJoin = false)
            {
                for (int i = 1; i < points.Length; i++)
                {
                    var start = points[i - 1];
                    var end = points[i];
                    float dx = end.X - start.X, dz = end.Z - start.Z;
                    float length = (float)Math.Sqrt(dx * dx + dz * dz);
                    double degrees = Math.Atan2(dx, dz) * 180 / Math.PI;
                    // (sideX, sideZ) is the unit perpendicular to the segment. side × offset
                    // pushes each mass out to one side or the other.
                    float sideX = dz / length, sideZ = -dx / length;
                    int steps = Math.Max(1, (int)Math.Ceiling(length / 8f));
                    // Masses sit at the midpoints of equal steps up to 8 long. Each is 9 units
                    // deeper than its step, so neighbours along a bank overlap.
                    for (int step = 0; step < steps; step++)
                        foreach (int side in new[] { -1, 1 })
                        {
                            float t = (step + .5f) / steps;
                            // For example, width 17 places each bank 15.5 units from the centre
                            // line.
                            float offset = width * .5f + 7f;
                            // When clearDepartureCorners is set, only two masses get a nonzero
                            // value: the first right-hand mass of the first segment gets 2, and
                            // the last left-hand mass of the second segment gets 1.5.
                            float outwardInset = clearDepartureCorners
                                ? i == 1 && step == 0 && side == 1 ? 2f : i == 2 && step == steps - 1 && side == -1 ? 1.5f : 0f
                                : 0f;
                            // With wallSkin set, left-side masses turn an extra 180 degrees and
                            // get a -0.8 shift, so both banks face the route.
                            RockMass(start.X + dx * t + sideX * offset * side,
                                -1.4f, start.Z + dz * t + sideZ * offset * side, 20, height, length / steps + 9,
                                (float)degrees + (wallSkin && side < 0 ? 180 : 0), covered: roof,
                                wallSkin: wallSkin, continuousSkin: continuousSkin,
                                skinShiftX: wallSkin && side < 0 ? -.8f : 0,
                                firstBayOutward: outwardInset,
                                firstJointInset: clearEntranceJoin && i == 1 && step == steps - 1 && side == -1 ? .8f : 0);
                        }
                }
            }

            public void RockMass(float x, float y, float z, float width, float height, float depth,
                float yaw = 0, bool covered = true, bool wallSkin = false,
                bool continuousSkin = false, float skinShiftX = 0f, float firstBayOutward = 0f,
                float firstJointInset = 0f, float lastJointInset = 0f,
                bool burySurveyJoinFeet = false)
            {
                float radians = yaw * (float)Math.PI / 180;
                float cos = (float)Math.Cos(radians), sin = (float)Math.Sin(radians);
                // The collider is a cave shell; uncovered masses are lower.
                Add(QuestSceneryKind.Wall, "wall", x, y, z, width * .66f, height * (covered ? 1f : .64f), depth, yaw);
                // Covered masses end here, with the shell as their only piece.
                if (covered) return;
                // Closely chained boulder bays cover the shell from bedrock to
                // crown.
                int verticalBays = Math.Max(1, (int)Math.Ceiling(height / 10.5f));
                int forwardBays = Math.Max(1, (int)Math.Ceiling(depth / 12));
                float wallHeight = height / verticalBays;
                float wallDepth = depth / forwardBays;
                string[] components = { "boulder_high_shoulder", "boulder_saddle", "boulder_twin_lobe", "ledge_corner_mass" };
                for (int bayY = 0; bayY < verticalBays; bayY++)
                    for (int bay = 0; bay < forwardBays; bay++)
                    {
                        // The hash comes only from the position and bay indices, so the same call
                        // always produces the same scatter of offsets, sizes and prefabs, in the
                        // range 0 to 10.
                        int hash = ((int)Math.Abs(x * 3f + z * 7f) + bayY * 5 + bay * 3) % 11;
                        float forward = -depth * .5f + (bay + .5f) * wallDepth + (hash % 3 - 1) * .7f;
                        float side = (bayY % 2 == 0 ? -.35f : .35f) + (hash % 5 - 2) * .27f;
                        float z2 = (hash % 7 - 3) * .34f;
                        float bayHeight = (wallHeight + 2.4f) * (1 + hash % 3 * .045f);
                        // Each bay sits on the one below it, dropped 0.8 and jittered by up to
                        // ±1.02 in height.
                        float pieceY = y + bayY * wallHeight - .8f + z2;
                        // Each bay's top is clamped to 0.35 below the requested crown. For
                        // example, y = -23 and height 20 keep every bay's top at or below -3.35.
                        if (!covered) pieceY = Math.Min(pieceY, y + height - .35f - bayHeight);
                        // The prefab cycles through the four components, offset by bay and hash.
                        // Each bay's yaw is jittered by up to ±9 degrees.
                        Add(QuestSceneryKind.Wall, components[(bayY + bay + hash) % components.Length],
                            x + cos * side + sin * forward, pieceY, z - sin * side + cos * forward,
                            width * (.96f + hash % 3 * .035f), bayHeight, wallDepth + 5 + hash % 2 * 1.3f,
                            yaw + (hash % 5 - 2) * 4.5f);
                    }
            }
            public void MasonryWall(float x, float y, float z, float width, float height, float depth, float yaw = 0)
        => Add(QuestSceneryKind.Wall, "wall", x, y, z, width, height, depth, yaw);

            public void Pillar(float x, float z, float height = 18, float width = 4.6f)
            {
                // Statue base below stacked stone pillar bands.
                Native("Morkhalla_Statue_base", x, -.16f, z, .46f, 0);
                // The native pillar is 10 tall, so bandHeight is a scale factor rather than a
                // length. For example, height 23 gives 3 bands at scale 0.745, placed at y = 0.64,
                // 8.06 and 15.48. The 9.96 step makes neighbouring bands overlap slightly.
                int bands = Math.Max(1, (int)Math.Ceiling((height - .65f) / 10f));
                float bandHeight = (height - .65f) / (bands * 10);
                for (int band = 0; band < bands; band++)
                    Native("Morkhalla_StonePillar", x, .64f + band * bandHeight * 9.96f, z, bandHeight, 0);
            }

            // Lamps are braziers: glowing iron baskets.
            public void Lamp(float x, float z, float yaw = 0, float baseY = 0f)
            => Add(QuestSceneryKind.Brazier, "brazier", x, baseY, z, 1.4f, 1.385f, 1.3885f, yaw);
            public void Seam(float x, float z, float yaw = 0, float width = 3.5f)
            => Add(QuestSceneryKind.Azurite, "azurite_seam", x, -.12f, z, width, 2.1f, 1.8f, yaw);
            public void Debris(float x, float z, float yaw, float width = 2.8f)
            {
                // Scattered litter must never sit on a walkable lane.
                float margin = 2f + width * .62f;
                for (int i = 1; i < Route.Count; i++)
                {
                    var start = Route[i - 1];
                    var end = Route[i];
                    float segmentX = end.Item1 - start.Item1, segmentZ = end.Item2 - start.Item2;
                    float denominator = segmentX * segmentX + segmentZ * segmentZ;
                    // t is the projection of the point onto the segment, clamped to its ends. A
                    // zero-length segment measures from its start point.
                    float t = denominator > 0 ? Math.Clamp(((x - start.Item1) * segmentX + (z - start.Item2) * segmentZ) / denominator, 0f, 1f) : 0f;
                    float dx = x - start.Item1 - segmentX * t, dz = z - start.Item2 - segmentZ * t;
                    if (dx * dx + dz * dz < margin * margin) return;
                }
                Add(QuestSceneryKind.Rubble, "boulder_slanted_block", x, -.12f, z, width, .65f, width * .7f, yaw);
            }
            /// <summary>
            /// Two chests sit side by side along the bin's local X, with a row of three small
            /// non-colliding rocks 1.05 units in front.
            /// </summary>
            public void OreBin(float x, float z, float yaw = 0)
            {
                float radians = yaw * (float)Math.PI / 180;
                float cos = (float)Math.Cos(radians), sin = (float)Math.Sin(radians);
                Native("piece_chest_wood", x - cos * .85f, 0, z + sin * .85f, 1, yaw);
                Native("piece_chest_wood", x + cos * .9f, .02f, z - sin * .9f, .88f, yaw + 7);
                for (int i = 0; i < 3; i++)
                    Native("Rock_4", x + cos * (i * .55f - .5f) + sin * 1.05f, -.06f, z - sin * (i * .55f - .5f) + cos * 1.05f, .24f + i * .035f, i * 71 + yaw, false);
            }
            public void Prop(string asset, float x, float y, float z, float w, float h, float d, float yaw = 0, bool collision = true)
                => Add(QuestSceneryKind.Beam, asset, x, y, z, w, h, d, yaw, collision);
            // Reviewed native instances with known dimensions.
            public void Native(string prefab, float x, float y, float z, float scale=1, float yaw=0, bool collision=true)
            {
                var dimensions = prefab switch
                {
                    "forge" => (1.86727f, 1.24977f, 1.16575f),
                    "blackforge" => (3.785116f, 1.160986f, 1.923407f),
                    "Cart" => (2.05301f, 1.16907f, 3.2671f),
                    "piece_workbench" => (3.05114f, 1.84736f, 1.33061f),
                    "piece_chest_wood" => (1.64471f, .78696f, .75422f),
                    "barrell_static" => (.8398f, 1.10009f, .85275f),
                    "PickaxeIron" => (.89607f, .16284f, .83536f),
                    "Hammer" => (.27403f, .13209f, .47093f),
                    "forge_ext1" => (1.76064f, 1.90607f, 1.59460f),
                    "forge_ext2" => (.83597f, .84406f, .89694f),
                    "forge_ext3" => (.75105f, 1.41422f, 1.04828f),
                    "forge_ext5" => (.94746f, 1f, .93768f),
                    "forge_ext6" => (2.5f, .93657f, .41236f),
                    "wood_beam" => (2, .4f, .4f),
                    "wood_beam_45" => (2.40798f, 2.40798f, .4f),
                    "wood_beam_26" => (2.2614f, 1.51443f, .4f),
                    "wood_pole" => (.4f, 1, .4f),
                    "wood_pole_log_4" => (.52901f, 4.43619f, .55070f),
                    "Rock_4" => (2.29004f, 1.37677f, 1.80463f),
                    "Morkhalla_Statue_base" => (7.19467f, 1.82191f, 7.0283f),
                    "Morkhalla_StatuePieceFace" => (1.02062f, 1.25366f, 1.20033f),
                    "Morkhalla_StonePillar" => (2, 10, 2),
                    "Morkhalla_StonePillarSupport" => (2.2f, 2.2f, 2.78f),
                    "Morkhalla_Wall_broken_center" => (4.39637f, 6.60895f, 1.06521f),
                    "Morkhalla_Rubble2" => (3.65912f, 1.25350f, 2.44393f),
                    "stone_floor_2x2" => (2, 1.00134f, 2),
                    "caverock_floorsmall" => (12.60592f, 3.58931f, 11.86689f),
                    "stone_wall_2x1" => (2.18201f, 1.17961f, 1.20289f),
                    "wood_roof" => (2.215893f, 1.613205f, 2.955649f),
                    "wood_roof_top" => (2.209376f, .981125f, 2.873837f),
                    _ => throw new ArgumentException("Unreviewed quest prop dimensions: " + prefab)
                };
                // The "native:" prefix is what the constructor's cover check matches for wood roof
                // modules.
                Prop("native:" + prefab, x, y, z, dimensions.Item1 * scale, dimensions.Item2 * scale, dimensions.Item3 * scale, yaw, collision);
            }

            public void BeamLine(float x, float y, float z, float length, float yaw = 0)
            {
                // Each 2-unit beam is centred in one of count equal slots of at most 1.9, so
                // neighbours overlap. For example, length 8 gives 5 beams, 1.6 apart.
                int count = Math.Max(1, (int)Math.Ceiling(length / 1.9f));
                float radians = yaw * (float)Math.PI / 180;
                for (int i = 0; i < count; i++)
                {
                    // The beams run along the local X direction (cos, -sin), so yaw 90 lays a line
                    // along Z.
                    float local = -length * .5f + (i + .5f) * length / count;
                    Native("wood_beam", x + MathF.Cos(radians) * local, y, z - MathF.Sin(radians) * local,1,yaw);
                }
            }

            public void Frame(float x, float z, float yaw = 0, float width = 6.6f, float height = 5.5f)
            {
                float radians = yaw * (float)Math.PI / 180;
                float cos = MathF.Cos(radians), sin = MathF.Sin(radians);
                foreach (float side in new[] { -1f, 1f })
                {
                    // The pole scale divides by the log prefab's listed height, 4.43619, so each
                    // pole stands height + 0.2 tall.
                    Native("wood_pole_log_4", x + cos * side * width * .5f, -.28f, z - sin * side * width * .5f, (height+.2f)/4.43619f, yaw);
                    Native("wood_beam_45", x + cos * side * (width * .5f - .72f), height - 2.03f, z - sin * side * (width * .5f - .72f),.75f,yaw + (side < 0 ? 0 : 180));
                }
                // The top beam line is 0.45 longer than the frame width, so it reaches past both
                // poles.
                BeamLine(x, height - .34f, z, width + .45f, yaw);
            }

            public void ShelterRoof(float x, float z)
            {
                for (int i = 0; i < 8; i++)
                {
                    // Eight bays, 2 apart, run from z - 7 to z + 7. On each side four roof modules
                    // step in from 7 to 1 units out and rise one unit per step, and a ridge cap
                    // tops each bay.
                    float bayZ = z - 7 + i * 2;
                    foreach (float side in new[] { -1f, 1f })
                    {
                        for (int depth = 0; depth < 4; depth++)
                        {
                            // Lower roof module, set back to back.
                            float along = side < 0 ? -90 : 90;
                            float sSign = side < 0 ? -1 : 1;
                            float dx = x + side * (7 - depth * 2), dy = 5.55f + depth;
                            Native("wood_roof", dx + sSign * .0387295f, dy - .3486137f, bayZ - sSign * .0281714f, 1, along);
                        }
                    }
                    Native("wood_roof_top", x, 8.8316345f, bayZ + .0460046f, 1, 90f);
                }
                // Rafters sit under three of the bays, at the same steps as the roof modules.
                foreach (float bayZ in new[] { z - 6, z, z + 6 })
                    foreach (float side in new[] { -1f, 1f })
                        for (int depth = 0; depth < 4; depth++)
                            Native("wood_beam_26", x + side * (7 - depth * 2), 4.86f + depth, bayZ, 1, side < 0 ? 0 : 180);
            }
            // Ritual masks are statue-head faces.
            public void Mask(float x, float y, float z, float yaw = 0, float scale = 1.15f)
            => Native("Morkhalla_StatuePieceFace", x, y, z, scale, yaw);
            public void Barrel(float x, float z, float yaw = 0)
            => Native("barrell_static", x, 0, z, 1, yaw);
            public void Cart(float x, float z, float yaw = 0)
            => Native("Cart", x, 0, z, 1, yaw);
            /// <summary>
            /// Two rails run 1.15 either side of the centre line along the local depth axis.
            /// Sleepers start 0.6 in from one end and repeat every 1.65. None of it collides.
            /// </summary>
            public void Track(float x, float z, float length, float yaw = 0)
            {
                float radians = yaw * (float)Math.PI / 180;
                float cos = MathF.Cos(radians), sin = MathF.Sin(radians);
                foreach (float side in new[] { -1.15f, 1.15f })
                    Prop("iron_rail", x + cos * side, .025f, z - sin * side, .13f, .1f, length, yaw, false);
                for (float local = -length * .5f + .6f; local < length * .5f; local += 1.65f)
                    Prop("timber_sleepers", x + sin * local, .005f, z + cos * local, 3.2f, .07f, .3f, yaw, false);
            }
            public void TimberStack(float x, float z, float yaw = 0)
            {
                float radians = yaw * (float)Math.PI / 180;
                float cos = MathF.Cos(radians), sin = MathF.Sin(radians);
                for (int layer = 0; layer < 3; layer++)
                    for (int i = 0; i < 3 - layer; i++)
                    {
                        // The layers hold 3, 2 and 1 beams, each centred on the stack. For
                        // example, layer 0 sits at -0.52, 0 and 0.52, and layer 1 at ±0.26.
                        float local = (i - (2 - layer) * .5f) * .52f;
                        Native("wood_beam", x + sin * local, .02f + layer * .5f, z + cos * local, 1.2f, yaw);
                    }
            }
            /// <summary>
            /// Two short logs 1.1 either side carry a forge bench across them, shifted 0.08 in Z.
            /// </summary>
            public void ToolStation(float x, float z, float yaw = 0)
            {
                float radians = yaw * (float)Math.PI / 180;
                float cos = MathF.Cos(radians), sin = MathF.Sin(radians);
                foreach (float side in new[] { -1.1f, 1.1f })
                    Native("wood_pole_log_4", x + cos * side, -.26f, z - sin * side, .5651f, yaw);
                Native("forge_ext6", x, 1.04f, z - .08f, 1, yaw);
            }
            /// <summary>
            /// The patches are thin and do not collide. Soot selects the darker asset.
            /// </summary>
            public void GroundWear(float x, float z, float w, float d, float yaw = 0, bool soot = false)
                => Add(QuestSceneryKind.Rubble, soot ? "soot_patch" : "sediment_patch", x, .003f, z, w, .012f, d, yaw, false);
            public void FlagScatter(float x, float z, float yaw = 0)
            {
                for (int i = 0; i < 3; i++)
                {
                    // Three flagstones sit at x - 1.3, x and x + 1.3, with the middle one 0.8
                    // further in Z.
                    float px = x + (i - 1) * 1.3f, pz = z + (i % 2) * .8f;
                    bool safe = true;
                    for (int j = 1; j < Route.Count; j++)
                    {
                        var start = Route[j - 1]; var end = Route[j];
                        float dx = end.Item1 - start.Item1, dz = end.Item2 - start.Item2;
                        float denominator = dx * dx + dz * dz;
                        float t = denominator > 0 ? Math.Clamp(((px - start.Item1) * dx + (pz - start.Item2) * dz) / denominator, 0f, 1f) : 0f;
                        float ox = px - start.Item1 - dx * t, oz = pz - start.Item2 - dz * t;
                        // 14.44 is 3.8 squared, so a stone within 3.8 units of any route segment
                        // is dropped and the others are kept.
                        if (ox * ox + oz * oz < 14.44f) { safe = false; break; }
                    }
                    if (safe)
                    {
                        // Each flagstone varies in scale and turn so the
                        // patches don't read as copies.
                        float scale = .86f + i * .04f;
                        // Each stone is sunk in proportion to its scale (0.86, 0.90 or 0.94) and
                        // turned 57 degrees further than the previous one.
                        Native("stone_floor_2x2", px, -.975f * scale, pz, scale, i * 57 + yaw);
                    }
                }
            }

            public QuestLandscapeLayout Finish(int quest)
            {
                // This list starts empty and is handed to Prepare. Whatever it holds afterwards
                // becomes the layout's RecessedGuards.
                var stabilizedStructures = new List<QuestSceneryPiece>();
                var geometryPieces = QuestLandscapeGeometry.Prepare(quest, Pieces, CladWallCores, stabilizedStructures);
                // Footprints and Route go in unchanged, so the route check uses the Author's
                // footprints while barriers and bounds use the prepared pieces.
                return new QuestLandscapeLayout(quest, geometryPieces, Footprints, Route, CladWallCores, stabilizedStructures);
            }
        }
    }
}
