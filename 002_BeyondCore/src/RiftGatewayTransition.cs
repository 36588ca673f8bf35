/*
 * Builds and caches the stone vault mesh that lines each open side of a natural gateway room.
 * Build maps each set side bit of the room's openings to a surface from Get, which creates one per
 * gateway mesh id and side. Create samples the gateway roof along an inner profile and pairs it
 * with a thickened outer profile. It places one ring at the roof sampling depth and a flat-topped
 * ring at OuterEdge, joins the rings into a solid, orients it and unwelds it into world space.
 * ContentHash fingerprints the constants and a fixed set of built surfaces.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Numerics;

namespace Beyond.Core
{
    /// <summary>The recessed stone vault built into each open side of a natural gateway room.
    /// Each side gets an inner ring following the gateway roof and an outer ring at the room's
    /// outer edge, cached per gateway mesh and side.</summary>
    public static class RiftGatewayTransition
    {
        public const string Revision = SurfaceRevision;
        public const float WidthClearance = 0.25f, HeightClearance = 0.4f, Thickness = 1.1f, OuterEdge = 30.9f;
        const string SurfaceRevision = "gateway-transition-1-measured-recessed-stone-vault";
        const int CrownSteps = 12;

        public static IReadOnlyList<RiftStoneRoomSurface> Build(RiftRoomBlueprint room)
        {
            if (room == null) throw new ArgumentNullException(nameof(room));
            if (room.Natural is null || room.Openings == RiftSocket.None)
                return Array.Empty<RiftStoneRoomSurface>();
            RiftNaturalGateway gateway = RiftNaturalGateway.For(room);
            var doors = new List<RiftStoneRoomSurface>(4);
            for (int side = 0; side < 4; side++)
                if (room.Openings.HasFlag((RiftSocket)(1 << side))) doors.Add(Get(gateway, side));
            return doors.AsReadOnly();
        }

        /// <summary>
        /// The key is the mesh id, not the room, so rooms sharing a gateway mesh share one surface
        /// instance. It is declared before SurfaceContentHash because that initializer calls Get
        /// during type initialization.
        /// </summary>
        static readonly ConcurrentDictionary<(string Mesh, int Side), RiftStoneRoomSurface> Cache = new();

        static RiftStoneRoomSurface Get(RiftNaturalGateway gateway, int side) =>
            Cache.GetOrAdd((gateway.MeshId, side), _ => Create(gateway, side));

        internal static RiftStoneRoomSurface SurfaceFor(RiftNaturalGateway gateway, int side) =>
            Get(gateway, side);

        static RiftStoneRoomSurface Create(RiftNaturalGateway gateway, int side)
        {
            RiftStoneMesh mesh = gateway.Mesh;
            // Apertures wider than 10 get the larger opening, half width 6.25 and flat height
            // 12.4, and narrower ones get 4.25 and 8.4. Each crown sample must reach 0.1 above
            // that height.
            bool tall = mesh.ApertureWidth > 10f;
            float halfW = (tall ? 6 : 4) + WidthClearance;
            float sameWidthHeight = (tall ? CrownSteps : 8) + HeightClearance;
            // The inner ring sits slightly outward of the gateway centre; the roof
            // sampled there must leave headroom above the rectangular opening.
            float captureCenterExtra = .15f;
            // The inner half width stays just inside the aperture and at most 0.1 beyond the flat
            // opening.
            float halfD = Math.Min(mesh.ApertureWidth * .5f - .03f, halfW + .1f);
            float depth = gateway.CentreOutward + captureCenterExtra;
            if (depth >= 29.699999f) throw new InvalidOperationException("Original gateway leaves no substantial recessed transition depth.");
            // Every profile starts and ends at Y -0.28, so each holds 15 points: two base corners
            // around 13 crown samples.
            var inner = new List<(float X, float Y)>{ (-halfD, -.28f) };
            var outer = new List<(float X, float Y)>{ (-halfD - Thickness, -.28f) };
            var innerSide = new List<(float X, float Y)>{ (-halfW, -.28f) };
            var outerSide = new List<(float X, float Y)>{ (-halfW - Thickness, -.28f) };
            for (int i = 0; i <= CrownSteps; i++)
            {
                float q = i / (float)CrownSteps;
                float x = -halfD + 2 * halfD * q;
                float y = InnerRoof(gateway, x, depth) - .025f;
                if (!float.IsFinite(y) || y < sameWidthHeight + .1f)
                    throw new InvalidOperationException("Original gateway crown cannot preserve the rectangular headroom: " + gateway.MeshId);
                float xs = -halfW + 2 * halfW * q;
                float bulge = Thickness + .12f * (float)Math.Sin(q * Math.PI * 2);
                // The outer profile is the inner one pushed outward by Thickness in X and raised
                // by Thickness plus a 0.12 sine ripple, which gives the roof wall its depth.
                inner.Add((x, y)); outer.Add((x * (halfD + Thickness) / halfD, y + bulge));
                innerSide.Add((xs, sameWidthHeight)); outerSide.Add((xs * (halfW + Thickness) / halfW, sameWidthHeight + bulge));
            }
            inner.Add((halfD, -.28f)); outer.Add((halfD + Thickness, -.28f));
            innerSide.Add((halfW, -.28f)); outerSide.Add((halfW + Thickness, -.28f));

            // count is one profile's length (15), so each ring holds 30 points and the second ring
            // starts at index 30.
            var builder = new Kit { count = inner.Count };
            int outerStart = builder.count * 2;
            builder.points = new List<(float, float, float)>(outerStart * 2);
            Ring(inner, outer, depth, ref builder);
            Ring(innerSide, outerSide, OuterEdge, ref builder);
            builder.triangles = new List<int>();
            // Sleeve quads join point i of the depth ring to point i of the OuterEdge ring,
            // wrapping at 30 so the loop is closed.
            for (int i = 0; i < outerStart; i++) Quad(i, (i + 1) % outerStart, (i + 1) % outerStart + outerStart, i + outerStart, ref builder);
            for (int j = 0; j < builder.count - 1; j++)
            {
                // Ring stores the outer profile reversed, so outer point j sits at index 29 - j.
                // scB and scA are the outer partners of inner points j and j + 1, and each quad
                // fills the wall face of one ring.
                int a = j, b = j + 1, scA = outerStart - 1 - (j + 1), scB = outerStart - 1 - j;
                // Connect separately-transformed profiles without duplicate heights.
                Quad(a, scB, scA, b, ref builder);
                Quad(outerStart + a, outerStart + b, outerStart + scA, outerStart + scB, ref builder);
            }
            // Winding orientation is geometric. Never assume a source winding;
            // normalize by the signed volume of the built mesh's triangles.
            double signed = 0; for (int i = 0; i < builder.triangles.Count; i += 3) { var a = builder.points[builder.triangles[i]]; var b = builder.points[builder.triangles[i+1]]; var c = builder.points[builder.triangles[i+2]];
                signed += (a.X * (b.Y * c.Z - b.Z * c.Y) - a.Y * (b.X * c.Z - b.Z * c.X) + a.Z * (b.X * c.Y - b.Y * c.X)) / 6d; }
            // Swapping the last two indices of every triangle flips the whole mesh, so its signed
            // volume ends positive.
            if (signed < 0) for (int i = 0; i < builder.triangles.Count; i += 3) (builder.triangles[i+1], builder.triangles[i+2]) = (builder.triangles[i+2], builder.triangles[i+1]);

            // Every triangle gets its own vertices, with flat UVs projected along
            // the dominant axis of its normal.
            var vertices = new List<(float, float, float)>(); var triangleIndices = new List<int>(); var uv = new List<(float, float)>();
            for (int i = 0; i < builder.triangles.Count; i += 3)
            {
                var a = builder.points[builder.triangles[i]]; var b = builder.points[builder.triangles[i + 1]]; var c = builder.points[builder.triangles[i + 2]];
                float aX = b.X - a.X, aY = b.Y - a.Y, aZ = b.Z - a.Z, bX = c.X - a.X, bY = c.Y - a.Y, bZ = c.Z - a.Z;
                float nx = Math.Abs(aY * bZ - aZ * bY), ny = Math.Abs(aZ * bX - aX * bZ), nz = Math.Abs(aX * bY - aY * bX);
                foreach (var v in new[] { a, b, c })
                {
                    // Only X and Z go through the side transform and Y is kept. UVs use local
                    // coordinates, so all four sides share one texture layout, with 3.5 units per
                    // UV unit.
                    var world = RiftNaturalGateway.Point(side, v.X, v.Z);
                    triangleIndices.Add(vertices.Count);
                    vertices.Add((world.X, v.Y, world.Z));
                    const float span = 3.5f;
                    uv.Add(ny >= nx && ny >= nz ? (v.X / span, v.Z / span)
                        : nx >= nz ? (v.Z / span, v.Y / span) : (v.X / span, v.Y / span));
                }
            }
            return new RiftStoneRoomSurface("Recessed solid gateway vault " + side + " " + gateway.MeshId,
                vertices, triangleIndices, uv, true, true, true, true);
        }

        static readonly string SurfaceContentHash = RiftDigest.Compute(w =>
        {
            w.Write(SurfaceRevision); w.Write(WidthClearance); w.Write(HeightClearance); w.Write(Thickness); w.Write(OuterEdge); w.Write(CrownSteps);
            w.Write(RiftNaturalGateway.ContentHash); w.Write(RiftStoneKit.ContentHash);
            foreach (int floor in new[] { 0, 1, 2, 23, 24 })
                for (int side = 0; side < 4; side++)
                {
                    // Building these surfaces here also fills the cache for them, so the hash
                    // covers the same instances that Build later returns.
                    RiftStoneRoomSurface surface = Get(RiftNaturalGateway.For(floor, floor >= 23 && floor <= 25), side);
                    w.Write(surface.Label); w.Write(surface.Vertices.Count); w.Write(surface.Triangles.Count);
                    for (int i = 0; i < surface.Vertices.Count; i++)
                    {
                        var v = surface.Vertices[i]; var uv = surface.UV[i];
                        w.Write(v.X); w.Write(v.Y); w.Write(v.Z); w.Write(uv.U); w.Write(uv.V);
                    }
                    foreach (int index in surface.Triangles) w.Write(index);
                }
        });
        public static string ContentHash => SurfaceContentHash;

        static void Ring(List<(float X, float Y)> inner, List<(float X, float Y)> outer, float depth, ref Kit b)
        {
            // Inner profile forward, outer profile backward, both at the same depth.
            foreach (var p in inner) b.points.Add((p.X, p.Y, depth));
            for (int i = b.count - 1; i >= 0; i--) b.points.Add((outer[i].X, outer[i].Y, depth));
        }
        static void Quad(int a, int c, int d, int e, ref Kit b)
        {
            b.triangles.AddRange(new[] { a, c, d, a, d, e });
        }
        /// <summary>
        /// Returns the lowest positive roof height over (x, z) across all mesh triangles, or
        /// positive infinity when no triangle covers the point. Create rejects the infinite case.
        /// </summary>
        static float InnerRoof(RiftNaturalGateway gateway, float x, float depth)
        {
            RiftStoneMesh mesh = gateway.Mesh;
            // With the depth Create passes, z works out to the 0.15 capture offset from the
            // gateway centre.
            float z = depth - gateway.CentreOutward;
            float best = float.PositiveInfinity;
            for (int i = 0; i < mesh.Triangles.Length; i += 3)
            {
                var a = mesh.Vertices[mesh.Triangles[i]];
                var b = mesh.Vertices[mesh.Triangles[i + 1]];
                var c = mesh.Vertices[mesh.Triangles[i + 2]];
                float ax = b.X - a.X, az = b.Z - a.Z, cx = c.X - a.X, cz = c.Z - a.Z;
                float d = ax * cz - az * cx;
                // Triangles with near-zero area in the XZ plane, such as vertical walls, cannot be
                // sampled and are skipped.
                if (Math.Abs(d) < .000001f) continue;
                float u = ((x - a.X) * cz - (z - a.Z) * cx) / d;
                float v = (ax * (z - a.Z) - az * (x - a.X)) / d;
                // u and v are barycentric weights in XZ, and the small tolerance keeps points on
                // shared edges from falling through.
                if (u < -.00001f || v < -.00001f || u + v > 1.00001f) continue;
                float y = a.Y + (b.Y - a.Y) * u + (c.Y - a.Y) * v + gateway.Y;
                if (y > 0) best = Math.Min(best, y);
            }
            return best;
        }
        /// <summary>
        /// Working buffers for Create: points holds the shared ring positions, count the length of
        /// one profile, and triangles the index triples into points.
        /// </summary>
        struct Kit
        {
            public List<(float X, float Y, float Z)> points;
            public int count;
            public List<int> triangles;
        }
    }
}
