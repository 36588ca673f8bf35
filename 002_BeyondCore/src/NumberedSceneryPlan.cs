/*
 * Builds a fixed scenery layout for one numbered floor. The layout has up to three landmark sites,
 * an optional ring of monoliths or stacked wall pieces around a tower room, and scattered logs,
 * rocks, monoliths, slabs, crystals and trees. Build places the sites first by grid search, then
 * the ring, then the scatter. Every candidate goes through Clear, which tests it against bounds,
 * route clearance and everything placed so far, so the order of placement decides which item
 * claims contested space. All scatter draws come from one Random seeded by the floor number, so a
 * floor repeats its plan as long as the draw order and the terrain and route functions stay the
 * same.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Beyond.Core
{
    /// <summary>Complete deterministic regional furnishing and dense framing for one numbered floor.</summary>
    public sealed class NumberedSceneryPlan
    {
        /// <summary>
        /// Three site kinds per floor, indexed by floor - 1, so only floors 1 to 20 can be built.
        /// The position in each row is also the site index, which sets both placement order and the
        /// desired coordinates in Build.
        /// </summary>
        private static readonly FloorSiteKind[][] Compositions = new[]
        {
            new[] {FloorSiteKind.Gate, FloorSiteKind.Memorial, FloorSiteKind.Hall}, new[] {FloorSiteKind.Shelter, FloorSiteKind.RootGarden, FloorSiteKind.Shrine},
            new[] {FloorSiteKind.Hall, FloorSiteKind.RootGarden, FloorSiteKind.Watch}, new[] {FloorSiteKind.Memorial, FloorSiteKind.Shrine, FloorSiteKind.Hall},
            new[] {FloorSiteKind.Watch, FloorSiteKind.Shelter, FloorSiteKind.Memorial}, new[] {FloorSiteKind.Gate, FloorSiteKind.Shelter, FloorSiteKind.Shrine},
            new[] {FloorSiteKind.Watch, FloorSiteKind.Memorial, FloorSiteKind.Shelter}, new[] {FloorSiteKind.Shrine, FloorSiteKind.Hall, FloorSiteKind.Memorial},
            new[] {FloorSiteKind.Watch, FloorSiteKind.Shrine, FloorSiteKind.Quarry}, new[] {FloorSiteKind.Gate, FloorSiteKind.Quarry, FloorSiteKind.Hall},
            new[] {FloorSiteKind.Watch, FloorSiteKind.Shelter, FloorSiteKind.RootGarden}, new[] {FloorSiteKind.Gate, FloorSiteKind.Hall, FloorSiteKind.Watch},
            new[] {FloorSiteKind.Shelter, FloorSiteKind.Memorial, FloorSiteKind.Watch}, new[] {FloorSiteKind.Shrine, FloorSiteKind.Memorial, FloorSiteKind.Quarry},
            new[] {FloorSiteKind.Gate, FloorSiteKind.Hall, FloorSiteKind.Shrine}, new[] {FloorSiteKind.Quarry, FloorSiteKind.Memorial, FloorSiteKind.Shelter},
            new[] {FloorSiteKind.RootGarden, FloorSiteKind.Hall, FloorSiteKind.Shelter}, new[] {FloorSiteKind.Shelter, FloorSiteKind.RootGarden, FloorSiteKind.Shrine},
            new[] {FloorSiteKind.Memorial, FloorSiteKind.Hall, FloorSiteKind.Gate}, new[] {FloorSiteKind.Shrine, FloorSiteKind.Quarry, FloorSiteKind.Gate},
        };

        public IReadOnlyList<FloorDressing> Dressing { get; }
        public IReadOnlyList<FloorSite> Sites { get; }
        public IReadOnlyList<NumberedSiteBlueprint> Blueprints { get; }
        public IReadOnlyList<SitePart> Framing { get; }
        /// <summary>
        /// Circles (centre x, z, radius) reserved by the stacked wall framing. Ring monoliths are
        /// stored in Dressing and reserve their space there instead.
        /// </summary>
        public IReadOnlyList<(double x, double z, double radius)> FrameFootprints { get; }

        private NumberedSceneryPlan(int floor, List<FloorDressing> dressing, List<FloorSite> sites, List<SitePart> framing, List<(double, double, double)> footprints)
        {
            // AsReadOnly wraps the lists without copying, so the plan takes ownership of the lists
            // Build hands over.
            Dressing = dressing.AsReadOnly();
            Sites = sites.AsReadOnly();
            Framing = framing.AsReadOnly();
            FrameFootprints = footprints.AsReadOnly();
            // Builds one blueprint per placed site, in site order, so Blueprints[i] describes
            // Sites[i].
            var blueprints = new List<NumberedSiteBlueprint>();
            foreach (var site in sites)
            {
                blueprints.Add(NumberedSiteBlueprint.Build(floor, site));
            }

            Blueprints = blueprints.AsReadOnly();
        }

        /// <summary>
        /// Floors 1, 6, 10, 15, 16 and 20 are treeless, and Build then scatters no trees or logs on
        /// them.
        /// </summary>
        public static bool HasTrees(int floor)
        {
            switch (floor)
            {
                case 1:
                case 6:
                case 10:
                case 15:
                case 16:
                case 20:
                    return false;
                default:
                    return true;
            }
        }

        public static bool Mineral(int floor)
        {
            switch (floor)
            {
                case 6:
                case 9:
                case 10:
                case 14:
                case 15:
                case 16:
                case 20:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Tests a circle against the finished plan's sites, each site's approach path to its
        /// nearest trail point, and the frame footprints. It does not check dressing or route
        /// clearance. The margin applies to the site and footprint tests, while the approach path
        /// keeps a fixed 1.7 gap.
        /// </summary>
        public bool SiteClear(int floor, double x, double z, double radius, double margin = .5)
        {
            foreach (var s in Sites)
            {
                if (Distance(x, z, s.X, s.Z) < radius + s.Radius + margin)
                {
                    return false;
                }

                var point = FloorRoute.For(floor).NearestTrailPoint(s.X, s.Z);
                if (SegmentDistance(x, z, s.X, s.Z, point.X, point.Z) < radius + 1.7)
                {
                    return false;
                }
            }

            foreach (var f in FrameFootprints)
            {
                if (Distance(x, z, f.x, f.z) < radius + f.radius + margin)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Projects the point onto segment a-b, clamps the parameter to 0..1 and measures the
        /// distance to that closest point. A near-zero-length segment falls back to point a.
        /// Example: point (1,1) against segment (0,0)-(2,0) gives t = 2/4 = 0.5, closest point
        /// (1,0), distance 1.
        /// </summary>
        public static double SegmentDistance(double x, double z, double ax, double az, double bx, double bz)
        {
            var dx = bx - ax;
            var dz = bz - az;
            var lengthSquared = dx * dx + dz * dz;
            var t = lengthSquared < .000000001 ? 0 : Math.Max(0, Math.Min(1, ((x - ax) * dx + (z - az) * dz) / lengthSquared));
            return Distance(x, z, ax + t * dx, az + t * dz);
        }

        /// <summary>
        /// Signed free distance at (x, z): the trail distance minus a 6.06 half-width, lowered to
        /// the gap to each room's reserved circle when that is smaller. A negative result means the
        /// point lies inside the trail band or a room.
        /// </summary>
        public static double Clearance(int floor, double x, double z)
        {
            var route = FloorRoute.For(floor);
            var clearance = route.TrailDistance(x, z) - 6.06;
            for (var index = 0; index < route.Rooms.Count; index++)
            {
                var room = route.Rooms[index];
                // The entry room 0 reserves radius 8 and every other room 9, before the objective
                // and per-floor overrides below.
                var radius = index == 0 ? 8d : 9d;
                // A room is an objective if it is the floor's fixed goal room or appears anywhere
                // in Targets. The goal room is room 7 on floor 4, room 6 on the other floors up to
                // 6, and otherwise the room named by the last target.
                var objective = index == (floor <= 6 ? (floor == 4 ? 7 : 6) : route.Targets[route.Targets.Count - 1]);
                foreach (var target in route.Targets)
                {
                    if (target == index)
                    {
                        objective = true;
                    }
                }

                if (objective)
                {
                    radius = floor == 2 ? 12d : 10d;
                }

                // The overrides run in this order, so floor 4 room 3 uses its own radius even when
                // it is an objective, and on floors 8 and 19 the last rule sets every objective to
                // 12.
                if (floor == 4 && index == 3)
                {
                    radius = room.Radius;
                }

                if ((floor == 8 || floor == 19) && objective)
                {
                    radius = 12d;
                }

                clearance = Math.Min(clearance, Distance(x, z, room.X, room.Z) - radius);
            }

            return clearance;
        }

        public static NumberedSceneryPlan Build(int floor, CancellationToken cancellation = default(CancellationToken))
        {
            var route = FloorRoute.For(floor);
            var dressing = new List<FloorDressing>();
            var sites = new List<FloorSite>();
            // The seed depends only on the floor; for example, floor 3 gives 3*5539+71 = 16688.
            // Every Scatter call draws from this one generator, so reordering or adding draws
            // moves every later item.
            var random = new Random(floor * 5539 + 71);
            var framing = new List<SitePart>();
            var footprints = new List<(double x, double z, double radius)>();
            // Places up to three sites. A kind with no acceptable grid cell is skipped, so Sites
            // can hold fewer than three, and each later site still avoids the earlier ones through
            // Clear.
            for (var index = 0; index < 3; index++)
            {
                cancellation.ThrowIfCancellationRequested();
                var best = double.MaxValue;
                var bestX = 0d;
                var bestZ = 0d;
                var bestYaw = 0d;
                var found = false;
                var kind = Compositions[floor - 1][index];
                var radius = NumberedSiteBlueprint.Radius(kind);
                var footprint = NumberedSiteBlueprint.Footprint(floor, kind, floor + index);
                // Desired spots step 53 along z, with a sine wobble of up to 12, and alternate
                // sides at x = ±27. Example: floor 1, index 0 gives x = 27 and z = -58 +
                // sin(1.7)*12 ≈ -46.1.
                var desiredZ = -58 + index * 53 + Math.Sin(floor * 1.7 + index) * 12;
                var desiredX = ((floor + index) % 2 == 0 ? -1 : 1) * 27;
                if (floor == 20 && index == 2)
                {
                    desiredX = 28;
                    desiredZ = 86;
                }

                if (floor == 12 && index == 0)
                {
                    desiredX = 0;
                    desiredZ = 63;
                }

                // Searches a full 3-unit grid. Only a strictly smaller score replaces the best, so
                // on a tie the first cell scanned wins.
                for (var z = -89; z <= 89; z += 3)
                {
                    for (var x = -38; x <= 38; x += 3)
                    {
                        if (!Clear(floor, x, z, radius, .4, false, dressing, sites, framing, footprints, route, cancellation))
                        {
                            continue;
                        }

                        // Gates, watches and memorials allow only 0.8 of terrain height spread
                        // under their padded footprint, while other kinds allow 2.3.
                        var gate = kind == FloorSiteKind.Gate || kind == FloorSiteKind.Watch ||
                                   kind == FloorSiteKind.Memorial;
                        var point = route.NearestTrailPoint(x, z);
                        // Yaw in degrees points from the nearest trail point toward the candidate,
                        // measured from +z toward +x.
                        var yaw = Math.Atan2(x - point.X, z - point.Z) * 180 / Math.PI;
                        var contact = TerrainContact.Range(floor, x, z, footprint.Width / 2 + .25, footprint.Depth / 2 + .25, yaw);
                        var range = contact.High - contact.Low;
                        if (range > (gate ? .8d : 2.3d))
                        {
                            continue;
                        }

                        // Score is the distance from the desired spot plus 7 per unit of height
                        // spread, so flatter ground can beat a closer cell.
                        var score = Distance(x, z, desiredX, desiredZ) + range * 7;
                        if (score < best)
                        {
                            best = score;
                            bestX = x;
                            bestZ = z;
                            bestYaw = yaw;
                            found = true;
                        }
                    }
                }

                if (!found)
                {
                    continue;
                }

                sites.Add(new FloorSite(kind, bestX, bestZ, bestYaw, floor + index));
            }

            // On these floors a ring goes around a tower room: room 6 on floor 1, otherwise the
            // room of the last target.
            if (floor == 1 || floor == 8 || floor == 10 || floor == 12 || floor == 15 || floor == 19 || floor == 20)
            {
                var tower = floor == 1 ? route.Rooms[6] : route.Target(route.Targets.Count - 1);
                // Tries 24 slots 15 degrees apart, starting at floor*7 degrees and 14.5 from the
                // tower, and stops once 8 are accepted.
                for (int count = 0, slot = 0; slot < 24 && count < 8; slot++)
                {
                    var angle = (slot * 15 + floor * 7) * Math.PI / 180;
                    var x = tower.X + Math.Cos(angle) * 14.5;
                    var z = tower.Z + Math.Sin(angle) * 14.5;
                    var radius = floor == 1 || floor == 15 || floor == 20 ? 2d : 1.45;
                    if (!Clear(floor, x, z, radius, .4, false, dressing, sites, framing, footprints, route, cancellation))
                    {
                        continue;
                    }

                    if (floor == 1 || floor == 15 || floor == 20)
                    {
                        // Floors 1, 15 and 20 get monoliths whose heights cycle through 7, 8.3 and
                        // 9.6 by accepted count.
                        dressing.Add(new FloorDressing(FloorDressingKind.Monolith, x, z, 7 + (count % 3) * 1.3, angle * 180 / Math.PI, radius));
                    }
                    else
                    {
                        var yaw = angle * 180 / Math.PI - 90;
                        var contact = TerrainContact.Range(floor, x, z, 1, .5, yaw);
                        // A wall stack spans from 0.3 below the lowest ground to a height above
                        // the highest ground. That height is 0.75 on floors 8 and 19; elsewhere it
                        // is 2.1 for every third accepted slot and 1.1 for the rest. Example: High
                        // 1.0, Low 0.2, count 0 on floor 10 gives top 3.1, bottom -0.1 and
                        // ceil(3.2) = 4 layers at y -0.9, 0.1, 1.1 and 2.1.
                        var top = contact.High + (floor == 8 || floor == 19 ? .75 : count % 3 == 0 ? 2.1 : 1.1);
                        var bottom = contact.Low - .3;
                        var layers = (int)Math.Ceiling(top - bottom);
                        for (var layer = 0; layer < layers; layer++)
                        {
                            framing.Add(new SitePart(SitePartKind.Piece, "stone_wall_2x1", new SitePoint(x, top - layers + layer, z), default(SitePoint), yaw, 2, 1, 1, true));
                        }

                        // Only wall stacks reserve a footprint; ring monoliths reserve their space
                        // as dressing.
                        footprints.Add((x, z, radius));
                    }

                    count++;
                }
            }

            // Floors 2 and 17 get 85 trees; floors 3, 4, 11 and 18 get 62; snow floors 42; floor 7
            // gets 30; other floors 26; treeless floors 0.
            var treeCount = HasTrees(floor) ? (floor == 2 || floor == 17 ? 85 : floor == 3 || floor == 4 || floor == 11 || floor == 18 ? 62 : NumberedGroundArt.Snow(floor) ? 42 : floor == 7 ? 30 : 26) : 0;
            // Order matters because each kind is checked against all earlier dressing. Logs and
            // the first rocks claim space before trees, and the second rock pass fills whatever
            // space is left.
            Scatter(FloorDressingKind.Log, HasTrees(floor) ? 10 : 0, false);
            Scatter(FloorDressingKind.Rock, 18, false);
            Scatter(FloorDressingKind.Monolith, floor == 1 ? 14 : floor == 9 ? 12 : floor == 15 ? 20 : floor == 20 ? 10 : HasTrees(floor) ? 4 : 6, true);
            Scatter(FloorDressingKind.Slab, floor == 6 ? 18 : floor == 10 ? 20 : floor == 16 ? 24 : floor == 20 ? 16 : floor == 1 ? 10 : 6, true);
            Scatter(FloorDressingKind.Crystal, floor == 6 ? 5 : floor == 9 ? 6 : floor == 10 ? 12 : floor == 14 ? 7 : floor == 15 ? 0 : floor == 16 ? 8 : floor == 20 ? 14 : 0, true);
            Scatter(FloorDressingKind.Tree, treeCount, true);
            Scatter(FloorDressingKind.Rock, 16, false);
            return new NumberedSceneryPlan(floor, dressing, sites, framing, footprints);

            void Scatter(FloorDressingKind kind, int count, bool clustered)
            {
                var created = 0;
                // Allows at most 65 attempts per wanted item, so a count of 0 places nothing.
                // Cancellation is checked every 64 attempts.
                for (var attempt = 0; attempt < count * 65 && created < count; attempt++)
                {
                    if (attempt % 64 == 0)
                    {
                        cancellation.ThrowIfCancellationRequested();
                    }

                    // x and z are drawn on every attempt, including rejected ones, so each
                    // rejection still advances the shared random sequence.
                    var x = random.NextDouble() * 86 - 43;
                    var z = random.NextDouble() * 188 - 94;
                    // Floor 20 keeps slabs to x ≤ 0 and z ≤ 32, monoliths to x ≥ 4 and z ≤ 34, and
                    // crystals to z ≥ 35.
                    if (floor == 20 && ((kind == FloorDressingKind.Slab && (x > 0 || z > 32)) || (kind == FloorDressingKind.Monolith && (x < 4 || z > 34)) || (kind == FloorDressingKind.Crystal && z < 35)))
                    {
                        continue;
                    }

                    // Clustered kinds are placed only where the noise is at least -0.12, which
                    // groups them into patches.
                    if (clustered && LandscapePreviewLayout.Noise((float)x * .055f, (float)z * .055f, floor * 151) < -.12f)
                    {
                        continue;
                    }

                    var height = kind == FloorDressingKind.Tree ? 14 + random.NextDouble() * 9 :
                        kind == FloorDressingKind.Log ? 4 + random.NextDouble() * 4 :
                        kind == FloorDressingKind.Crystal ? 2.8 + random.NextDouble() * 3.5 :
                        kind == FloorDressingKind.Monolith ? 7 + random.NextDouble() * 5 :
                        kind == FloorDressingKind.Slab ? 5 + random.NextDouble() * 5 : 3 + random.NextDouble() * 6;
                    // Trees use 0.18 of their height as radius (0.2 on floors 3 and 4), monoliths
                    // a fixed 2.2, logs 0.56 of height, and the other kinds 0.43 of height.
                    var radius = kind == FloorDressingKind.Tree ? height * (floor == 3 || floor == 4 ? .2 : .18) : kind == FloorDressingKind.Monolith ? 2.2 : kind == FloorDressingKind.Log ? height * .56 : height * .43;
                    // Trees pass canopy, which loosens tree-to-tree spacing: two radius-3 trees
                    // need only 6*0.72+1 = 5.32 apart instead of 7.
                    if (!Clear(floor, x, z, radius, 1, kind == FloorDressingKind.Tree, dressing, sites, framing, footprints, route, cancellation))
                    {
                        continue;
                    }

                    // Trees check slope only under a 1.2 trunk radius, with a 1.3 limit; other
                    // kinds use their full radius and a 2.8 limit.
                    if (FootprintRange(floor, x, z, kind == FloorDressingKind.Tree ? 1.2 : radius) > (kind == FloorDressingKind.Tree ? 1.3 : 2.8))
                    {
                        continue;
                    }

                    // On snow floors, trees are skipped where the terrain height exceeds 9.5.
                    if (NumberedGroundArt.Snow(floor) && kind == FloorDressingKind.Tree && FloorTerrain.Height(floor, x, z) > 9.5)
                    {
                        continue;
                    }

                    dressing.Add(new FloorDressing(kind, x, z, height, random.NextDouble() * 360, radius));
                    created++;
                }
            }
        }


        /// <summary>
        /// Returns the terrain height spread under an unrotated square whose half-size is the given
        /// radius.
        /// </summary>
        public static double FootprintRange(int floor, double x, double z, double radius)
        {
            var contact = TerrainContact.Range(floor, x, z, radius, radius, 0);
            return contact.High - contact.Low;
        }
        private static double Distance(double x, double z, double xx, double zz) => Math.Sqrt((x - xx) * (x - xx) + (z - zz) * (z - zz));

        /// <summary>
        /// Shared placement test for Build. It keeps the circle within |x| 46 and |z| 98 and at
        /// least radius + margin from the trail and rooms. It also keeps the circle 1.5 beyond
        /// sites and footprints, off each site's approach path, and 1 beyond existing dressing. The
        /// margin argument affects only the Clearance test.
        /// </summary>
        private static bool Clear(int floor, double x, double z, double radius, double margin, bool canopy, List<FloorDressing> dressing, List<FloorSite> sites, List<SitePart> framing, List<(double x, double z, double radius)> footprints, FloorRoute route, CancellationToken cancellation)
        {
            if (Math.Abs(x) + radius > 46 || Math.Abs(z) + radius > 98 || Clearance(floor, x, z) < radius + margin)
            {
                return false;
            }

            foreach (var s in sites)
            {
                if (Distance(x, z, s.X, s.Z) < radius + s.Radius + 1.5)
                {
                    return false;
                }

                var point = route.NearestTrailPoint(s.X, s.Z);
                if (SegmentDistance(x, z, s.X, s.Z, point.X, point.Z) < radius + 1.7)
                {
                    return false;
                }
            }

            foreach (var existing in dressing)
            {
                if (Distance(x, z, existing.X, existing.Z) < (radius + existing.Radius) * (canopy && existing.Kind == FloorDressingKind.Tree ? .72 : 1) + 1)
                {
                    return false;
                }
            }

            foreach (var footprint in footprints)
            {
                if (Distance(x, z, footprint.x, footprint.z) < radius + footprint.radius + 1.5)
                {
                    return false;
                }
            }

            return true;
        }
    }
}
