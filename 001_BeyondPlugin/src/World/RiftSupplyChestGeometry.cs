/*
 * Generates the procedural meshes of an octagonal stone chest fitted to a bounding box: a hollow
 * body, a separate lid, iron straps and clasps, crack ribbons and a small crossed beacon. Create
 * places everything through local helpers that turn fractions of the envelope into coordinates,
 * and collects quads in Builder instances. It then casts rays (through Pov71AnvilGeometry) against
 * the finished lid and body meshes, so the straps and cracks follow the real surface. The meshes
 * are returned together in a Parts object; if building the later ones fails, the meshes made so
 * far are destroyed before the exception propagates.
 */
using System.Collections.Generic;
using Beyond.Plugin.Integration;
using UnityEngine;

namespace Beyond.Plugin.World;

internal static class RiftSupplyChestGeometry
{
    internal sealed class Parts
    {
        /// <summary>
        /// All lists every field in a fixed order, so the failure path can walk each mesh,
        /// including ones still null.
        /// </summary>
        internal Mesh Body = null!, BodyIron = null!, Lid = null!, LidIron = null!, BodyCracks = null!, LidCracks = null!, Beacon = null!;
        internal IEnumerable<Mesh> All => new[] { Body, BodyIron, Lid, LidIron, BodyCracks, LidCracks, Beacon };
    }

    internal static Parts Create(Bounds envelope)
    {
        var body = new Builder();
        var iron = new Builder();
        var lid = new Builder();
        var lidIron = new Builder();
        Vector3 size = envelope.size, minimum = envelope.min, c = envelope.center;
        // Octagon corners as fractions of the envelope; at scale 1 the outline reaches ±0.48,
        // which is 96% of the width and depth.
        Vector2[] octagon = { new(-.4f, -.48f), new(.4f, -.48f), new(.48f, -.4f), new(.48f, .4f), new(.4f, .48f), new(-.4f, .48f), new(-.48f, .4f), new(-.48f, -.4f) };
        // The first argument is an x offset from the centre, the second a height above the bottom
        // and the third a z offset from the centre, each scaled by the envelope size; P(0, 1, 0)
        // is the top centre.
        Vector3 P(float by, float cx, float cy) => new(c.x + by * size.x, minimum.y + cx * size.y, c.z + cy * size.z);
        // The index is taken modulo 8, so Ring(…, 8) equals Ring(…, 0) and Band closes its loop.
        Vector3 Ring(float height, float scale, int index) { Vector2 point = octagon[index % 8]; return P(point.x * scale, height, point.y * scale); }
        void Band(Builder builder, float lower, float lowerScale, float upper, float upperScale)
        {
            for (var i = 0; i < 8; i++) builder.Quad(Ring(lower, lowerScale, i), Ring(upper, upperScale, i), Ring(upper, upperScale, i + 1), Ring(lower, lowerScale, i + 1));
        }
        // B moves its first argument into the x slot and uses 1.04 plus the second as the height,
        // so B(0, .45, 0) is P(0, 1.49, 0), above the envelope top.
        Vector3 B(float height, float dx, float dz) => P(height, 1.04f + dx, dz);

        // Hollow body, with hidden caps so a lid seam does not expose the
        // interior.
        Band(body, .015f, .88f, .065f, 1f);
        Band(body, .065f, 1f, .14f, .94f);
        Band(body, .14f, .94f, .67f, .94f);
        Band(body, .67f, .94f, .72f, 1f);
        Band(body, .72f, 1f, .76f, 1f);
        // Each cap is a fan of quads whose first and last points coincide, so the second triangle
        // of each is degenerate. In order they are the rim, from the outer ring in to scale .79;
        // the inner wall down to .15; the interior floor, wound in reverse so it faces up into the
        // hollow; and the closed bottom at .015.
        for (var i = 0; i < 8; i++)
        {
            body.Quad(Ring(.76f, 1f, i), Ring(.76f, .79f, i), Ring(.76f, .79f, i + 1), Ring(.76f, 1f, i + 1));
            body.Quad(Ring(.76f, .79f, i), Ring(.15f, .79f, i), Ring(.15f, .79f, i + 1), Ring(.76f, .79f, i + 1));
            body.Quad(P(0, .15f, 0), Ring(.15f, .79f, i + 1), Ring(.15f, .79f, i), P(0, .15f, 0));
            body.Quad(P(0, .015f, 0), Ring(.015f, .88f, i), Ring(.015f, .88f, i + 1), P(0, .015f, 0));
        }

        // Octagonal lid.  The top and underside are closed.
        Band(lid, .775f, 1f, .82f, 1f);
        Band(lid, .82f, 1f, .97f, .86f);
        Band(lid, .97f, .86f, 1f, .8f);
        for (var i = 0; i < 8; i++)
        {
            lid.Quad(P(0, 1f, 0), Ring(1f, .8f, i + 1), Ring(1f, .8f, i), P(0, 1f, 0));
            lid.Quad(P(0, .775f, 0), Ring(.775f, 1f, i), Ring(.775f, 1f, i + 1), P(0, .775f, 0));
        }
        // Four vertical straps centred at height .43 and .55 tall, so each spans about .155 to
        // .705 of the envelope height, below the rim at .72.
        foreach (var dx in new[] { -.28f, .28f })
            foreach (var dz in new[] { -.455f, .455f })
                iron.Box(P(dx, .43f, dz), Vector3.Scale(size, new Vector3(.065f, .55f, .035f)));
        iron.Box(P(0, .625f, .474f), Vector3.Scale(size, new Vector3(.18f, .25f, .04f)));
        lidIron.Box(P(0, .825f, .474f), Vector3.Scale(size, new Vector3(.115f, .14f, .04f)));
        foreach (var dx in new[] { -.28f, .28f }) iron.Box(P(dx, .73f, -.47f), Vector3.Scale(size, new Vector3(.12f, .105f, .065f)));

        Mesh lidMesh = lid.Build("Beyond Rift cache faceted stone lid");
        // The lid mesh is built before the straps so that they can be ray-cast onto it.
        var lidSurface = Pov71AnvilGeometry.From(lidMesh, Matrix4x4.identity, lidMesh.GetTriangles(0));
        // Strap seams are projected to the exact exterior lid surface.
        foreach (var dx in new[] { -.28f, .28f })
        {
            Vector3 lastLeft = default, lastRight = default;
            bool active = false;
            foreach (var z in new[] { -.475f, -.45f, -.4f, -.375f, -.35f, -.3f, 0f, .3f, .35f, .375f, .4f, .45f, .475f })
            {
                // Two downward rays 0.026 of the width either side of the strap centre; a miss on
                // either ends the run, so no quad bridges a gap.
                if (!lidSurface.Hit(P(dx - .026f, 1.1f, z), Vector3.down, out Vector3 left, out Vector3 leftNormal)
                    || !lidSurface.Hit(P(dx + .026f, 1.1f, z), Vector3.down, out Vector3 right, out Vector3 rightNormal)) { active = false; continue; }
                // Pushes each point 0.006 out along the surface normal so the strap sits just
                // above the lid surface rather than in it.
                left += leftNormal * .006f; right += rightNormal * .006f;
                if (active) lidIron.Quad(lastLeft, left, right, lastRight);
                lastLeft = left; lastRight = right; active = true;
            }
        }

        var parts = new Parts
        {
            Body = body.Build("Beyond Rift cache hollow stone body"),
            BodyIron = iron.Build("Beyond Rift cache iron clasps"),
            Lid = lidMesh,
            LidIron = lidIron.Build("Beyond Rift cache lid straps")
        };
        try
        {
            parts.BodyCracks = Cracks(parts.Body, false);
            parts.LidCracks = Cracks(parts.Lid, true);
            var beacon = new Builder();
            // Four blades at 0°, 90°, 180° and 270°. Opposite blades have tangents of opposite
            // sign and so reversed winding, which makes each crossed diamond two-sided.
            for (var i = 0; i < 4; i++)
            {
                float angle = i * Mathf.PI * .5f;
                Vector3 tangent = new(Mathf.Cos(angle) * size.x * .018f, 0, Mathf.Sin(angle) * size.z * .018f);
                beacon.Quad(B(0, 0, 0), B(0, .14f, 0) + tangent, B(0, .45f, 0), B(0, .14f, 0) - tangent);
            }
            parts.Beacon = beacon.Build("Beyond Rift cache unopened white beacon");
            return parts;
        }
        catch
        {
            // Unassigned Parts fields are still null here, so only meshes that were actually
            // created are destroyed.
            foreach (var mesh in parts.All) if (mesh != null) Object.Destroy(mesh);
            throw;
        }
    }

    private sealed class Builder
    {
        private readonly List<Vector3> _vertices = new();
        private readonly List<Vector2> _uv = new();
        private readonly List<int> _triangles = new();

        internal void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d)
        {
            int start = _vertices.Count;
            _vertices.AddRange(new[] { a, b, c, d });
            // Each quad gets its own four vertices, so RecalculateNormals in Build yields flat,
            // faceted normals with no smoothing across quads.
            Vector3 normal = Vector3.Cross(b - a, c - a).normalized;
            // UVs are a planar projection in mesh units onto the quad's own plane. Near-horizontal
            // faces (|normal.y| > .7) use the x axis as u, because crossing up with a nearly
            // vertical normal would give a near-zero vector.
            Vector3 tangent = Mathf.Abs(normal.y) > .7f ? Vector3.right : Vector3.Cross(Vector3.up, normal).normalized;
            Vector3 bitangent = Vector3.Cross(normal, tangent);
            foreach (var vertex in new[] { a, b, c, d })
                _uv.Add(new Vector2(Vector3.Dot(vertex, tangent), Vector3.Dot(vertex, bitangent)));
            // The triangles are (a, b, c) and (a, c, d), so the points must go around the quad in
            // order, and their winding decides which side faces out.
            _triangles.AddRange(new[] { start, start + 1, start + 2, start, start + 2, start + 3 });
        }

        internal void Box(Vector3 center, Vector3 size)
        {
            Vector3 min = center - size * .5f, max = center + size * .5f;
            Quad(new(min.x, min.y, min.z), new(min.x, max.y, min.z), new(max.x, max.y, min.z), new(max.x, min.y, min.z));
            Quad(new(max.x, min.y, max.z), new(max.x, max.y, max.z), new(min.x, max.y, max.z), new(min.x, min.y, max.z));
            Quad(new(min.x, min.y, max.z), new(min.x, max.y, max.z), new(min.x, max.y, min.z), new(min.x, min.y, min.z));
            Quad(new(max.x, min.y, min.z), new(max.x, max.y, min.z), new(max.x, max.y, max.z), new(max.x, min.y, max.z));
            Quad(new(min.x, max.y, min.z), new(min.x, max.y, max.z), new(max.x, max.y, max.z), new(max.x, max.y, min.z));
            Quad(new(min.x, min.y, max.z), new(min.x, min.y, min.z), new(max.x, min.y, min.z), new(max.x, min.y, max.z));
        }

        internal Mesh Build(string name)
        {
            var mesh = new Mesh { name = name, hideFlags = HideFlags.DontSave };
            mesh.SetVertices(_vertices); mesh.SetUVs(0, _uv); mesh.SetTriangles(_triangles, 0);
            mesh.RecalculateNormals(); mesh.RecalculateBounds();
            return mesh;
        }
    }

    // Cracks are projected onto the final mesh surface.  Each is a
    // triangulated path of fixed material width.
    private static Mesh Cracks(Mesh mesh, bool top)
    {
        var surface = Pov71AnvilGeometry.From(mesh, Matrix4x4.identity, mesh.GetTriangles(0));
        var geometry = new Builder();

        void Line(Vector2[] points, float side, float width, bool end = false)
        {
            bool active = false; Vector3 lastPoint = default, lastNormal = default;
            foreach (var source in points)
            {
                    Bounds b = surface.Bounds;
                    // Rays start 0.1 outside the surface bounds: above the top for the lid, beyond
                    // an x face for end lines and beyond a z face otherwise. side picks the face
                    // and is ignored for the lid; on end faces the point's x maps to z.
                    Vector3 origin = top ? new(b.min.x + source.x * b.size.x, b.max.y + .1f, b.min.z + source.y * b.size.z)
                        : end ? new(b.center.x + side * (b.extents.x + .1f), b.min.y + source.y * b.size.y, b.min.z + source.x * b.size.z)
                        : new(b.min.x + source.x * b.size.x, b.min.y + source.y * b.size.y, b.center.z + side * (b.extents.z + .1f));
                    // Every direction points back toward the mesh; for example, side 1 on an end
                    // line starts at +x and casts along -x.
                    Vector3 direction = top ? Vector3.down : (end ? Vector3.left : Vector3.back) * side;
                    if (!surface.Hit(origin, direction, out Vector3 p, out Vector3 normal)) { active = false; continue; }
                    // Lifted 0.002 along the normal so the ribbon renders over the stone it was
                    // projected onto.
                    p += normal * .002f;
                if (active)
                {
                    // Consecutive hits that lie far apart are not joined, so a
                    // crack never spans open air.
                    if (Vector3.Distance(lastPoint, p) < b.size.magnitude * .42f)
                    {
                        Vector3 tangent = (p - lastPoint).normalized;
                        // Each endpoint's offset is built from its own normal, so the ribbon
                        // follows the surface. width is a half-width: .0025 gives a strip .005
                        // wide.
                        Vector3 aLeft = Vector3.Cross(lastNormal, tangent).normalized * width;
                        Vector3 cLeft = Vector3.Cross(normal, tangent).normalized * width;
                        geometry.Quad(lastPoint + aLeft, lastPoint - aLeft, p - cLeft, p + cLeft);
                        // The same quad with reversed winding makes the strip visible from both
                        // sides.
                        geometry.Quad(p + cLeft, p - cLeft, lastPoint - aLeft, lastPoint + aLeft);
                    }
                }
                lastPoint = p; lastNormal = normal; active = true;
            }
        }

        if (top)
        {
            // Relative, asymmetric stress fractures across the upper lid only.
            Line(new[] { new Vector2(.12f, .22f), new Vector2(.22f, .3f), new Vector2(.3f, .28f), new Vector2(.41f, .42f), new Vector2(.47f, .55f), new Vector2(.58f, .59f), new Vector2(.64f, .73f), new Vector2(.8f, .81f) }, 1f, .0025f, false);
            // Branches start on a point of the main fracture, here (.41, .42), so they meet it.
            Line(new[] { new Vector2(.41f, .42f), new Vector2(.52f, .33f), new Vector2(.55f, .19f) }, 1f, .0015f, false);
            Line(new[] { new Vector2(.58f, .59f), new Vector2(.7f, .55f), new Vector2(.78f, .62f) }, 1f, .0015f, false);
        }
        else
        {
            // Long, uneven vertical fractures on the body sides.
            foreach (var side in new[] { -1f, 1f })
            {
                // Each pattern is drawn on both opposite faces (side -1 and 1) at the same
                // fractional positions.
                Line(new[] { new Vector2(.19f, .17f), new Vector2(.24f, .29f), new Vector2(.22f, .4f), new Vector2(.34f, .52f), new Vector2(.31f, .66f), new Vector2(.39f, .82f), new Vector2(.37f, .97f) }, side, .0026f, false);
                Line(new[] { new Vector2(.34f, .52f), new Vector2(.42f, .49f), new Vector2(.49f, .59f) }, side, .0014f, false);
                Line(new[] { new Vector2(.76f, .21f), new Vector2(.72f, .39f), new Vector2(.79f, .51f), new Vector2(.71f, .67f), new Vector2(.75f, .86f) }, side, .0019f, false);
                Line(new[] { new Vector2(.24f, .17f), new Vector2(.33f, .32f), new Vector2(.29f, .51f), new Vector2(.44f, .68f), new Vector2(.42f, .92f) }, side, .0022f, true);
                Line(new[] { new Vector2(.29f, .51f), new Vector2(.17f, .58f), new Vector2(.13f, .73f) }, side, .0014f, true);
            }
        }
        return geometry.Build(top ? "Beyond Rift cache lid purple fissures" : "Beyond Rift cache stone purple fissures");
    }
}
