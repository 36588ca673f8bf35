/*
 * Holds twenty floor layouts, each a set of rooms (discs with a centre, height and radius) joined
 * by links, and answers geometric queries against them. The constructor samples each link's bowed
 * path into eight straight segments once. Clearance, TrailDistance and NearestTrailPoint measure
 * against those cached segments, and Elevation blends room heights into a smooth surface. All
 * layouts are built into a static table when the type is first used, and For hands out the shared
 * instances by floor number.
 */
using System;

namespace Beyond.Core
{
    public sealed class FloorRoute
    {
        /// <summary>
        /// Half the width of the walkable strip around each sampled path; Clearance subtracts it,
        /// plus 0.06, so a passage counts as open within about 8 units of its centre line.
        /// </summary>
        public const double PassageHalfWidth = 8;
        public System.Collections.Generic.IReadOnlyList<RouteRoom> Rooms { get; }
        /// <summary>
        /// Pairs of indices into Rooms; the first index is where PathPoint starts, and the sum of
        /// the two picks the side the path bows toward.
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<(int From, int To)> Links { get; }
        public System.Collections.Generic.IReadOnlyList<int> Targets { get; }
        public string Shape { get; }
        /// <summary>
        /// Samples t = 0, 1/8, …, 1 along each link and stores eight consecutive segments per link
        /// in link order, so segment i belongs to link i / 8.
        /// </summary>
        private FloorRoute(string shape, RouteRoom[] rooms, (int From, int To)[] links, params int[] targets)
        {
            Shape = shape;
            Rooms = Array.AsReadOnly(rooms);
            Links = Array.AsReadOnly(links);
            Targets = Array.AsReadOnly(targets);
            _segments = new (double, double, double, double)[links.Length * 8];
            int index = 0;
            foreach (var link in links)
            {
                var previous = PathPoint(link.From, link.To, 0);
                for (int step = 1; step <= 8; step++)
                {
                    var next = PathPoint(link.From, link.To, step / 8.0);
                    _segments[index++] = (previous.X, previous.Z, next.X, next.Z);
                    previous = next;
                }
            }
        }
        /// <summary>
        /// Accepts floors 1 to 20 only and returns the same shared instance on every call.
        /// </summary>
        public static FloorRoute For(int floor)
        {
            if (floor < 1 || floor > 20) throw new ArgumentOutOfRangeException(nameof(floor));
            return Routes[floor - 1];
        }
        /// <summary>
        /// Wraps the index over the target list: with Targets 1, 4, 5, index 4 gives 4 % 3 = 1 and
        /// so Rooms[4]. A negative index keeps its sign under %, so the index is expected to be
        /// non-negative.
        /// </summary>
        public RouteRoom Target(int index) => Rooms[Targets[index % Targets.Count]];
        /// <summary>
        /// Floors 8 and 19, whose entries in Build are the Cinder ring and Procession spiral
        /// layouts.
        /// </summary>
        public static bool IsStaged(int floor) => floor == 8 || floor == 19;
        /// <summary>
        /// Signed distance to open space: negative inside a room disc or passage strip, positive
        /// outside. At the centre of a radius-11 room the room term is -11; 10 units off a path
        /// centre line the trail term is 10 - 8 - 0.06 = 1.94.
        /// </summary>
        public double Clearance(double x, double z)
        {
            double value = double.MaxValue;
            foreach (var room in Rooms) value = Math.Min(value, Math.Sqrt(Squared(x - room.X, z - room.Z)) - room.Radius);
            return Math.Min(value, TrailDistance(x, z) - PassageHalfWidth - 0.06);
        }
        readonly (double X0, double Z0, double X1, double Z1)[] _segments;
        /// <summary>
        /// Moves from room a toward room b by t in [0, 1] and shifts sideways along the unit normal
        /// (-dz, dx)/length by sin(t·π)·3. The shift is zero at both ends, so paths meet room
        /// centres, and peaks at the midpoint. It is +3 when a + b is even and -3 when odd, so link
        /// (0,1) bows opposite to (0,2).
        /// </summary>
        public (double X, double Z) PathPoint(int a, int b, double t)
        {
            var A = Rooms[a];
            var B = Rooms[b];
            double dx = B.X - A.X;
            double dz = B.Z - A.Z;
            double length = Math.Sqrt(Squared(dx, dz));
            double bend = Math.Sin(t * Math.PI) * (((a + b) % 2 == 0 ? 1 : -1) * 3);
            return (A.X + dx * t - dz / length * bend, A.Z + dz * t + dx / length * bend);
        }
        /// <summary>Distance to the cambered walking strip, not to its abstract graph link.</summary>
        public double TrailDistance(double x, double z)
        {
            // Stays double.MaxValue when the route has no links.
            double value = double.MaxValue;
            foreach (var segment in _segments)
            {
                value = Math.Min(value, SegmentDistance(x, z, segment.X0, segment.Z0, segment.X1, segment.Z1));
            }
            return value;
        }
        /// <summary>Closest point on the cambered path.</summary>
        public (double X, double Z) NearestTrailPoint(double x, double z)
        {
            // Compares squared distances to skip the square root; returns (0, 0) if there are no
            // segments.
            double best = double.MaxValue, bestX = 0, bestZ = 0;
            foreach (var segment in _segments)
            {
                double dx = segment.X1 - segment.X0, dz = segment.Z1 - segment.Z0;
                // Clamping t to [0, 1] keeps the projected point between the segment's ends.
                double t = Math.Max(0, Math.Min(1, ((x - segment.X0) * dx + (z - segment.Z0) * dz) / Squared(dx, dz)));
                double px = segment.X0 + t * dx, pz = segment.Z0 + t * dz, d = Squared(x - px, z - pz);
                if (d < best) { best = d; bestX = px; bestZ = pz; }
            }
            return (bestX, bestZ);
        }
        static double SegmentDistance(double x, double z, double ax, double az, double bx, double bz)
        {
            double dx = bx - ax, dz = bz - az;
            double t = Math.Max(0, Math.Min(1, ((x - ax) * dx + (z - az) * dz) / Squared(dx, dz)));
            return Math.Sqrt(Squared(x - ax - dx * t, z - az - dz * t));
        }
        /// <summary>
        /// Gaussian-weighted average of room heights: a room 30 units away gets weight e^-1 ≈ 0.37
        /// relative to one at distance 0.
        /// </summary>
        public double Elevation(double x, double z)
        {
            double weight = 0, level = 0;
            foreach (var room in Rooms)
            {
                double influence = Math.Exp(-Squared(x - room.X, z - room.Z) / 900);
                weight += influence;
                level += room.Height * influence;
            }
            // Far from all rooms every weight can underflow to zero; the 1e-30 floor avoids
            // dividing by zero and yields 0.
            return level / Math.Max(weight, 1.0e-30);
        }
        static double Squared(double x, double z) => x * x + z * z;
        static RouteRoom R(double x, double z, double h, double radius = 11) => new RouteRoom(x, z, h, radius);
        /// <summary>
        /// Entry order fixes the floor number, since For reads Routes[floor - 1]. Each entry gives
        /// a name, rooms, links and target room indices.
        /// </summary>
        static FloorRoute[] Build() => new[]
        {
            new FloorRoute("Royal divided canyon", new[]{R(-8,-80,0),R(-24,-48,2,13),R(23,-39,3,13),R(-25,1,4,13),R(24,15,6,13),R(-20,46,9),R(2,73,11,18),R(7,-6,4)},
                new[]{(0,1),(0,2),(1,3),(2,4),(3,5),(4,6),(5,6),(3,7),(7,4)},1,4,5),
            new FloorRoute("Rootbound twin groves", new[]{R(8,-80,0),R(-24,-48,2,14),R(24,-39,3,14),R(-25,1,5,14),R(24,12,2,14),R(-21,43,6),R(0,73,7,20),R(0,27,3)},
                new[]{(0,1),(0,2),(1,3),(2,4),(3,7),(4,7),(3,5),(5,6),(4,6)},1,4,5),
            new FloorRoute("Drowned causeway braid", new[]{R(-7,-80,.5),R(-25,-49,1,13),R(23,-32,.8,14),R(-25,-1,1.4),R(23,23,.7,14),R(-20,48,1.6),R(0,74,1.8,18),R(0,7,.4)},
                new[]{(0,1),(0,2),(1,3),(2,7),(3,7),(7,4),(3,5),(5,6),(4,6)},1,4,5),
            new FloorRoute("Vigil sanctuary circuit", new[]{R(0,-78,.5),R(-25,-49,1.3),R(25,-41,.7),R(0,0,.6,23),R(-28,24,1.6),R(27,30,1.5),R(0,68,2.2,15),R(12,20,1,14)},
                new[]{(0,1),(0,2),(1,3),(2,3),(1,4),(4,6),(6,5),(5,2),(3,7),(7,6)},3,3,3),
            new FloorRoute("Cirque lower and upper traverse", new[]{R(-12,-79,0),R(-25,-46,2,14),R(23,-35,5,14),R(-25,0,4,14),R(25,14,9,14),R(-19,42,10),R(3,72,14,18),R(0,23,6)},
                new[]{(0,1),(0,2),(1,3),(2,4),(3,5),(5,6),(4,6),(3,7),(7,4)},1,4,5),
            new FloorRoute("Ember pilgrimage terraces", new[]{R(-20,-79,0),R(-24,-48,2,14),R(23,-32,4,14),R(-25,-2,5,11),R(23,14,7,14),R(-22,43,8,14),R(18,73,11,18),R(0,28,4,11)},
                new[]{(0,1),(0,2),(1,3),(2,4),(3,5),(5,7),(7,4),(5,6),(4,6)},1,4,5),
            new FloorRoute("Windbreak hunting circuits", new[]{R(-25,-80,0),R(-12,-48,2),R(-29,-10,7,14),R(18,-34,3),R(28,3,9,14),R(-10,25,4),R(-25,63,10,14),R(21,66,5)},
                new[]{(0,1),(1,2),(1,3),(3,4),(2,5),(5,6),(5,7),(4,7),(6,7)},2,4,6),
            new FloorRoute("Cinder ring", new[]{R(-26,-78,5),R(-28,-35,6),R(-29,20,8),R(0,55,9),R(29,20,8),R(28,-35,6),R(0,-25,2,15),R(0,6,1,19)},
                new[]{(0,1),(1,2),(2,3),(3,4),(4,5),(5,0),(1,6),(5,6),(6,7),(7,3)},6,7,7),
            new FloorRoute("Forked crag", new[]{R(23,-80,0),R(5,-52,3),R(-28,-32,7,14),R(28,-13,6),R(-6,12,11),R(-28,48,15,14),R(24,62,17,17)},
                new[]{(0,1),(1,2),(1,3),(2,4),(3,4),(4,5),(5,6),(3,6)},2,5,6),
            new FloorRoute("Amber honeycomb", new[]{R(-27,-78,1),R(-27,-37,3),R(20,-50,5),R(-28,8,8,15),R(20,-5,2),R(-18,56,5,15),R(27,58,13,16),R(28,29,9)},
                new[]{(0,1),(0,2),(1,3),(1,4),(2,4),(3,5),(4,5),(4,7),(7,6),(5,6)},3,5,6),
            new FloorRoute("Braided ash delta", new[]{R(0,-81,0),R(-27,-54,2),R(26,-36,7,14),R(-27,-9,9,14),R(0,15,2),R(-27,58,5),R(27,59,13,16),R(28,14,8)},
                new[]{(0,1),(0,2),(1,3),(2,4),(3,4),(3,5),(4,6),(2,7),(7,6),(5,6)},2,3,6),
            new FloorRoute("Ember horseshoe", new[]{R(0,-82,0),R(-28,-49,3),R(-28,0,6,14),R(-23,58,13),R(23,58,16,16),R(29,7,7,14),R(28,-48,4),R(0,-6,2)},
                new[]{(0,1),(1,2),(2,3),(3,4),(4,5),(5,6),(6,0),(2,7),(7,5)},2,5,4),
            new FloorRoute("Alpine figure-eight", new[]{R(26,-79,0),R(4,-52,3),R(-28,-34,8,14),R(27,-2,10,14),R(-7,17,7),R(-28,61,15,16),R(26,62,12),R(-28,4,5)},
                new[]{(0,1),(1,2),(1,3),(2,7),(3,4),(4,5),(4,6),(7,4),(5,6)},2,3,5),
            new FloorRoute("Aurora crescent", new[]{R(-27,-80,0),R(3,-58,3),R(29,-20,9,14),R(28,28,12),R(3,65,17,16),R(-29,30,10,14),R(-25,-12,4),R(0,4,2)},
                new[]{(0,1),(1,2),(2,3),(3,4),(4,5),(5,6),(6,0),(6,7),(7,2)},2,5,4),
            new FloorRoute("Runic clover", new[]{R(0,-81,0),R(0,-39,2),R(-28,-14,9,15),R(27,-7,12,15),R(0,19,4),R(-25,61,8),R(26,62,15,16)},
                new[]{(0,1),(1,2),(1,3),(2,4),(3,4),(4,5),(5,6),(6,4)},2,3,6),
            new FloorRoute("Oathbound quarry", new[]{R(-27,-79,1),R(-27,-32,4),R(24,-28,12,16),R(-6,7,3),R(-27,53,8),R(25,60,17,17),R(29,11,11)},
                new[]{(0,1),(1,2),(1,3),(3,4),(4,5),(3,6),(6,5)},2,5),
            new FloorRoute("Root garden maze", new[]{R(26,-80,1),R(25,-38,3),R(-25,-52,8,14),R(-26,-5,4),R(25,5,10,14),R(-23,51,7),R(26,64,14,17),R(0,33,2)},
                new[]{(0,1),(0,2),(2,3),(3,4),(1,4),(3,5),(5,7),(7,4),(7,6)},2,4,6),
            new FloorRoute("Split crimson diamond", new[]{R(0,-81,1),R(-28,-45,3),R(27,-37,10,14),R(-28,5,5,14),R(27,22,15),R(0,55,7),R(-25,72,14,16),R(0,-6,2)},
                new[]{(0,1),(0,2),(1,3),(2,4),(3,5),(4,5),(5,6),(1,7),(7,4)},2,3,6),
            new FloorRoute("Procession spiral", new[]{R(-27,-80,0),R(-28,-34,4),R(-28,25,7),R(0,65,11),R(29,29,9),R(28,-30,5),R(0,-25,2),R(0,12,1,20)},
                new[]{(0,1),(1,2),(2,3),(3,4),(4,5),(5,6),(6,7),(7,2)},7,7,7),
            new FloorRoute("Convergence labyrinth", new[]{R(0,-81,1),R(-28,-50,3),R(27,-46,7),R(-28,0,11,16),R(27,-1,16,16),R(0,22,7),R(-27,62,5),R(27,67,18,17),R(0,-20,2)},
                new[]{(0,1),(0,2),(1,3),(2,4),(3,5),(4,5),(5,6),(6,7),(7,4),(1,8),(8,4)},3,4,7),
        };
        /// <summary>
        /// Build must return exactly 20 routes to cover the floors For accepts.
        /// </summary>
        static readonly FloorRoute[] Routes = Build();
    }
}
