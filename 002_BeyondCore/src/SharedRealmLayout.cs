/*
 * Defines a fixed realm with nine districts, route polylines between their centers, three spiral
 * cave paths and a procedural height field. Height starts from HeightBase, flattens onto the
 * nearest route within 35 m, then pulls terrain toward district centers. It then carves a gate
 * channel and apron and drops the outer rim. CollisionHeight samples Height at 4 m corners and
 * interpolates over triangles. RouteDistance, Contains and DistrictAt answer spatial queries
 * against the same data, which depends only on the arguments and these constants.
 */
using System;
using System.Collections.Generic;

namespace Beyond.Core
{
    public readonly struct RealmPoint
    {
        public RealmPoint(float x, float y, float z) { X = x; Y = y; Z = z; }
        public readonly float X, Y, Z;
    }

    public sealed class RealmDistrict
    {
        public RealmDistrict(int id, string name, float x, float y, float z)
        {
            Id = id;
            Name = name;
            Center = new RealmPoint(x, y, z);
        }

        public int Id { get; }
        public string Name { get; }
        public RealmPoint Center { get; }
    }

    // Deterministic terrain and topology shared by server layout/authority checks
    // and client meshes/preview.
    public static class SharedRealmLayout
    {
        public const int Revision = 1;
        public const float Radius = 500f;
        /// <summary>
        /// The list index equals each district's Id. P(id) and DistrictAt both index by position
        /// and rely on this.
        /// </summary>
        public static readonly IReadOnlyList<RealmDistrict> Districts = Array.AsReadOnly(new[]
        {
            new RealmDistrict(0, "Lantern Shelf", -215, 35, -325), new RealmDistrict(1, "Whispercut Valley", -295, 40, -35),
            new RealmDistrict(2, "Mirrorfen", 65, -24, -80), new RealmDistrict(3, "The Hanging Wood", 245, 80, 120),
            new RealmDistrict(4, "Sunderfall Gorge", 295, 25, -155), new RealmDistrict(5, "The Undervein", -65, -60, 65),
            new RealmDistrict(6, "Glasswind Saddle", -145, 105, 280), new RealmDistrict(7, "The Broken Crown", 65, 180, 265),
            new RealmDistrict(8, "Cinder Garden", 115, 25, -295)
        });
        /// <summary>
        /// Each inner array is a polyline. The last two start at intermediate points of the eighth
        /// path, so they branch off it. Static initializers run in textual order, so Districts must
        /// stay above this field because P reads it.
        /// </summary>
        public static readonly RealmPoint[][] Paths =
        {
            new[] { P(0), new RealmPoint(-305, 35, -230), P(1) },
            new[] { P(1), new RealmPoint(-330, 65, 130), new RealmPoint(-245, 80, 205), P(6) },
            new[] { P(6), new RealmPoint(-65, 115, 355), new RealmPoint(25, 125, 325), new RealmPoint(-50, 140, 235), new RealmPoint(15, 150, 200), new RealmPoint(120, 165, 230), P(7) },
            new[] { P(7), new RealmPoint(195, 150, 325), new RealmPoint(290, 125, 265), P(3) },
            new[] { P(3), new RealmPoint(355, 55, 10), P(4) },
            new[] { P(4), new RealmPoint(310, 25, -280), P(8) },
            new[] { P(8), new RealmPoint(-50, 28, -355), P(0) },
            new[] { P(1), new RealmPoint(-175, 10, -140), new RealmPoint(-90, -23, -195), new RealmPoint(65, -24, -195), new RealmPoint(185, -22, -185), P(4) },
            new[] { new RealmPoint(65, -24, -195), new RealmPoint(20, -5, -245), P(8) },
            new[] { new RealmPoint(-90, -23, -195), new RealmPoint(-75, -24, -100), P(2) }
        };
        /// <summary>
        /// BuildCaves calls Height, which reads Paths and Districts, so this field must stay below
        /// both.
        /// </summary>
        public static readonly RealmPoint[][] Caves = BuildCaves();

        private static RealmPoint[][] BuildCaves()
        {
            // The spiral has turns * 32 steps, giving steps + 1 points that descend linearly from
            // the surface height at the start point to `bottom`. A final point is the Undervein
            // center. For example, 2 turns give 65 spiral points plus that final point.
            RealmPoint[] Spiral(float cx, float cz, float radius, float startAngle, int turns, float bottom)
            {
                int steps = turns * 32;
                float startX = cx + (float)Math.Cos(startAngle) * radius;
                float startZ = cz + (float)Math.Sin(startAngle) * radius;
                float top = Height(startX, startZ);
                var points = new List<RealmPoint>();
                for (int i = 0; i <= steps; i++)
                {
                    float t = (float)i / steps, angle = startAngle + t * turns * (float)Math.PI * 2;
                    points.Add(new RealmPoint(cx + (float)Math.Cos(angle) * radius, top + (bottom - top) * t, cz + (float)Math.Sin(angle) * radius));
                }
                points.Add(P(5));
                return points.ToArray();
            }
            return new[] { Spiral(-150, 65, 25, (float)Math.PI, 2, -45), Spiral(20, 260, 40, -(float)Math.PI / 2, 3, -40), Spiral(-135, -100, 30, (float)Math.PI, 2, -50) };
        }

        private static RealmPoint P(int id) { return Districts[id].Center; }

        /// <summary>
        /// The smoothstep curve is clamped, so it returns 0 at or below 0, 1 at or above 1, and 0.5
        /// at 0.5.
        /// </summary>
        private static float Smooth(float t)
        {
            t = Math.Max(0f, Math.Min(1f, t));
            return t * t * (3f - 2f * t);
        }

        /// <summary>
        /// The height is a base of 25 plus Gaussian bumps: a mountain near (0, 285), a ridge near
        /// (255, 120) and a basin near (60, -65). A small sine ripple is added, and a rim rises by
        /// up to 65 between radius 425 and 480.
        /// </summary>
        public static float HeightBase(float x, float z)
        {
            float mountain = 165f * (float)Math.Exp(-((x * x) / 65000f + ((z - 285f) * (z - 285f)) / 22000f));
            float ridge = 60f * (float)Math.Exp(-(((x - 255f) * (x - 255f)) / 24000f + ((z - 120f) * (z - 120f)) / 32000f));
            float basin = -72f * (float)Math.Exp(-(((x - 60f) * (x - 60f)) / 23000f + ((z + 65f) * (z + 65f)) / 18000f));
            float rolling = (float)(Math.Sin(x * 0.021) * Math.Cos(z * 0.017) * 5.0 + Math.Sin((x + z) * 0.038) * 2.0);
            float radialRim = Smooth((((float)Math.Sqrt(x * x + z * z)) - 425f) / 55f) * 65f;
            return 25f + mountain + ridge + basin + rolling + radialRim;
        }

        public static float Height(float x, float z)
        {
            // Because the search starts at 45, only segments closer than 45 m count. It tracks the
            // nearest distance and the height interpolated along that segment.
            float fixedRoute = 45f, pathHeight = HeightBase(x, z);
            float blendedPath = pathHeight;
            foreach (var path in Paths)
                for (int i = 1; i < path.Length; i++)
                {
                    var a = path[i - 1]; var b = path[i];
                    float dx = b.X - a.X, dz = b.Z - a.Z;
                    // The projection parameter is clamped to 0..1, so points beyond a segment's
                    // ends measure to the nearer endpoint.
                    float t = Math.Max(0f, Math.Min(1f, ((x - a.X) * dx + (z - a.Z) * dz) / (dx * dx + dz * dz)));
                    float distance = (float)Math.Sqrt(Sq(x - a.X - t * dx) + Sq(z - a.Z - t * dz));
                    if (distance < fixedRoute) { fixedRoute = distance; blendedPath = a.Y + (b.Y - a.Y) * t; }
                }
            // The route blend weighs 1 within 9 m and 0 from 35 m on. For example, at 22 m the
            // input is 0.5 and the weight is 0.5. With no segment inside 45 m, blendedPath equals
            // pathHeight, so nothing changes.
            pathHeight += (blendedPath - pathHeight) * (1f - Smooth((fixedRoute - 9f) / 26f));
            foreach (var district in Districts)
            {
                if (district.Id == 5) continue; // deliberate static cave shaft, not a buildable apex.
                var center = district.Center;
                float distance = (float)Math.Sqrt(Sq(x - center.X) + Sq(z - center.Z));
                // This sets the flattening radius per district, defaulting to 24. Terrain reaches
                // the center height fully within that radius and is untouched beyond radius + 20.
                float local = district.Id == 0 ? 48f : district.Id == 2 ? 55f : district.Id == 3 ? 55f : district.Id == 4 ? 60f : district.Id == 7 ? 48f : 24f;
                pathHeight += (center.Y - pathHeight) * (1f - Smooth((distance - local) / 20f));
            }
            // Vault Gate: a 12 m continuous opening from the road to its apron.
            float channel = 1f - Smooth((Math.Abs(x - 295) - 5) / 10);
            float entrance = Smooth((z + 245) / 25) * (1 - Smooth((z - 5) / 30));
            pathHeight -= 12 * channel * entrance;
            // The apron is an ellipse centered at (295, -226) with x scaled by 1.15. It is lowered
            // fully within 12 and the effect fades out by 28.
            float court = (float)Math.Sqrt(Sq((x - 295) * 1.15f) + Sq(z + 226));
            float apron = 1f - Smooth((court - 12f) / 16f);
            pathHeight -= 28f * apron;
            // Beyond radius 485 the ground drops by up to 110, reaching the full drop at 500,
            // which equals Radius.
            float rim = (float)Math.Sqrt(x * x + z * z);
            if (rim > 485f) pathHeight -= Smooth((rim - 485f) / 15f) * 110f;
            return pathHeight;
        }

        // Unity TerrainCollider exposes two triangles per authored 4 m cell.
        // The server therefore reproduces the exact faceted top surface.
        public static float CollisionHeight(float x, float z)
        {
            // Floor rounds toward negative infinity, so x = -1 selects the cell starting at -4
            // rather than 0.
            float leftX = (float)Math.Floor(x / 4f) * 4;
            float bottomZ = (float)Math.Floor(z / 4f) * 4;
            float u = (x - leftX) / 4, v = (z - bottomZ) / 4;
            float bottomLeft = Height(leftX, bottomZ), bottomRight = Height(leftX + 4, bottomZ);
            float topLeft = Height(leftX, bottomZ + 4), topRight = Height(leftX + 4, bottomZ + 4);
            // The cell splits along the bottom-right to top-left diagonal. For example, u = 0.25
            // and v = 0.5 give u + v ≤ 1, so the lower-left triangle is used.
            if (u + v <= 1) return bottomLeft + (bottomRight - bottomLeft) * u + (topLeft - bottomLeft) * v;
            return topRight + (topLeft - topRight) * (1 - u) + (bottomRight - topRight) * (1 - v);
        }

        // Horizontal distance to the nearest route segment.
        public static float RouteDistance(float x, float z)
        {
            // Unlike Height, there is no 45 m cap. The result is the true minimum over every
            // segment.
            float best = float.MaxValue;
            foreach (var path in Paths)
                for (int i = 1; i < path.Length; i++)
                {
                    var a = path[i - 1]; var b = path[i];
                    float dx = b.X - a.X, dz = b.Z - a.Z;
                    float t = Math.Max(0f, Math.Min(1f, ((x - a.X) * dx + (z - a.Z) * dz) / (dx * dx + dz * dz)));
                    best = Math.Min(best, (float)Math.Sqrt(Sq(x - a.X - t * dx) + Sq(z - a.Z - t * dz)));
                }
            return best;
        }

        /// <summary>
        /// 260100 is 510 squared, so the test is a horizontal radius of 510 with y between -150 and
        /// 330 inclusive.
        /// </summary>
        public static bool Contains(float x, float y, float z)
            => x * x + z * z <= 260100f && y >= -150 && y <= 330;

        public static int DistrictAt(float x, float y, float z)
        {
            // Points below y = -35 inside a box around the Undervein center belong to district 5.
            // Otherwise the nearest other center in the XZ plane wins, y is ignored, and ties keep
            // the lower index.
            if (y < -35f && Math.Abs(x + 65f) < 150f && Math.Abs(z - 65f) < 180f) return 5;
            float best = float.MaxValue; int id = 0;
            for (int i = 0; i < Districts.Count; i++)
            {
                if (i == 5) continue;
                var d = P(i); float distance = Sq(x - d.X) + Sq(z - d.Z);
                if (distance < best) { best = distance; id = i; }
            }
            return id;
        }

        private static float Sq(float x) { return x * x; }
    }
}
