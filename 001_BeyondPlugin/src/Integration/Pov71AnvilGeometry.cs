/*
 * Builds procedural Unity meshes for the restyled anvil: a stepped octagonal plinth sized from a
 * support's bounds, and thin vein ribbons projected onto two surfaces. From converts a readable
 * mesh and a matrix into a Surface, which holds transformed points, triangle indices and the
 * bounds of the referenced points. Surface.Hit casts rays against those triangles, and Veins
 * relies on it to place every vein point. Plinth and Veins each fill a fresh Builder with quads
 * and finish with Build, which is the only way a Mesh is produced here.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Beyond.Plugin.Integration;

internal static class Pov71AnvilGeometry
{
    // Stepped octagonal slab built around the native log bounds, starting
    // slightly below its base.
    internal static Mesh Plinth(Bounds wood)
    {
        var builder = new Builder();
        var height = wood.size.y;
        // Offsets from wood.min.y, one per ring; six rings give five bands. With height 1 the
        // rings sit at -0.025, 0.035, 0.08, 0.92, 0.975 and 1, so the slab starts just below the
        // base and its top ring reaches wood.max.y.
        var heights = new[] { -0.025f, 0.035f, 0.08f, height - 0.08f, height - 0.025f, height };
        // Per-ring scale of the extents, index-aligned with heights. Ring 1 (0.98) is the widest
        // lip and ring 3 (0.78) the narrowest waist.
        var widths = new[] { 0.91f, 0.98f, 0.91f, 0.78f, 0.91f, 0.88f };
        // A unit square with its corners cut at ±0.70, listed in order around the perimeter so
        // that consecutive entries form the sides.
        var corners = new[]
        {
            new Vector2(-0.70f, -1), new Vector2(0.70f, -1), new Vector2(1, -0.70f),
            new Vector2(1, 0.70f), new Vector2(0.70f, 1), new Vector2(-0.70f, 1),
            new Vector2(-1, 0.70f), new Vector2(-1, -0.70f)
        };
        Vector3 Point(int ring, int corner)
        {
            // The modulo maps corner 8 back to 0, which closes the last side of the loop.
            var m = corners[corner % corners.Length];
            return new Vector3(
                wood.center.x + m.x * wood.extents.x * widths[ring],
                wood.min.y + heights[ring],
                wood.center.z + m.y * wood.extents.z * widths[ring]);
        }

        // 5 bands × 8 sides gives 40 side quads, each joining ring and ring+1 between corner and
        // corner+1.
        for (var ring = 0; ring < heights.Length - 1; ring++)
        for (var corner = 0; corner < corners.Length; corner++)
            builder.Quad(
                Point(ring, corner), Point(ring + 1, corner),
                Point(ring + 1, corner + 1), Point(ring, corner + 1));
        // The top cap is a fan: each quad repeats centre, so its second triangle has zero area.
        // Centre sits at wood.max.y, the same height as ring 5, so the cap is flat. Its corner
        // order is reversed relative to the side quads.
        var centre = new Vector3(wood.center.x, wood.max.y, wood.center.z);
        for (var corner = 0; corner < corners.Length; corner++)
            builder.Quad(centre, Point(5, corner + 1), Point(5, corner), centre);
        return builder.Build("Beyond marble anvil plinth");
    }

    internal static Mesh Veins(Surface body, Surface plinth)
    {
        var builder = new Builder();
        // Coordinates are normalized across each surface's bounds.
        void Dye(Surface surface, float side, Vector2[] line, float width, bool alongX = false)
        {
            Vector3 previous = default, previousN = default;
            var open = false;
            foreach (var p in line)
            {
                // The ray starts 0.1 outside the bounds on the chosen side. p.x spans X, or Z when
                // alongX is set, and p.y spans the height. For example, with centre z 0, extent
                // 0.3 and side 1, the start is at z 0.4 and the ray points along -Z.
                var start = alongX
                    ? new Vector3(surface.Bounds.center.x + side * (surface.Bounds.extents.x + 0.1f),
                        surface.Bounds.min.y + p.y * surface.Bounds.size.y,
                        surface.Bounds.min.z + p.x * surface.Bounds.size.z)
                    : new Vector3(surface.Bounds.min.x + p.x * surface.Bounds.size.x,
                        surface.Bounds.min.y + p.y * surface.Bounds.size.y,
                        surface.Bounds.center.z + side * (surface.Bounds.extents.z + 0.1f));
                // A miss ends the current ribbon, so the next hit does not bridge the gap.
                if (!surface.Hit(start, (alongX ? Vector3.left : Vector3.back) * side, out var hit, out var n))
                {
                    open = false;
                    continue;
                }
                // Lifts the point 3 mm along the normal so the ribbon does not coincide with the
                // surface.
                hit += n * 0.003f;
                // A step longer than 0.38 of the bounds diagonal is not drawn, which splits the
                // ribbon where consecutive hits land on distant parts of the mesh. The point still
                // becomes the new previous.
                if (open && Vector3.Distance(previous, hit) < surface.Bounds.size.magnitude * 0.38f)
                {
                    var dir = (hit - previous).normalized;
                    // Each end's offset is perpendicular to both the travel direction and that
                    // end's normal, so the ribbon lies along the surface and follows its
                    // curvature. The total width is twice width.
                    var width0 = Vector3.Cross(previousN, dir).normalized * width;
                    var width1 = Vector3.Cross(n, dir).normalized * width;
                    builder.Quad(previous + width0, previous - width0, hit - width1, hit + width1);
                }
                previous = hit;
                previousN = n;
                open = true;
            }
        }

        // Long veins on both sides of the plinth, plus restrained forks
        // down the anvil body.
        foreach (var side in new[] { -1f, 1f })
        {
            // Points are (across, up) fractions of the bounds. Plinth veins cast along Z onto its
            // front and back.
            Dye(plinth, side, new[]
            {
                new Vector2(0.23f,0.08f), new Vector2(0.28f,0.22f), new Vector2(0.25f,0.35f),
                new Vector2(0.36f,0.49f), new Vector2(0.33f,0.66f), new Vector2(0.44f,0.79f),
                new Vector2(0.41f,0.96f)
            }, 0.0035f);
            Dye(plinth, side, new[]
            {
                new Vector2(0.76f,0.15f), new Vector2(0.69f,0.29f), new Vector2(0.73f,0.43f),
                new Vector2(0.62f,0.57f), new Vector2(0.66f,0.72f), new Vector2(0.57f,0.88f)
            }, 0.0025f);
            // Starts at a point of the first vein, so it branches off it.
            Dye(plinth, side, new[]
            {
                new Vector2(0.36f,0.49f), new Vector2(0.49f,0.51f), new Vector2(0.55f,0.59f)
            }, 0.002f);
            // alongX casts along X onto the body's left and right sides, with p.x spanning Z.
            Dye(body, side, new[]
            {
                new Vector2(0.31f,0.26f), new Vector2(0.37f,0.37f), new Vector2(0.34f,0.48f),
                new Vector2(0.45f,0.57f), new Vector2(0.42f,0.69f), new Vector2(0.51f,0.8f),
                new Vector2(0.49f,0.94f)
            }, 0.0027f, alongX: true);
            Dye(body, side, new[]
            {
                new Vector2(0.69f,0.38f), new Vector2(0.64f,0.48f), new Vector2(0.68f,0.59f),
                new Vector2(0.59f,0.72f), new Vector2(0.62f,0.9f)
            }, 0.0022f, alongX: true);
        }
        return builder.Build("Beyond purple anvil veins");
    }

    internal static Surface From(Mesh mesh, Matrix4x4 matrix, int[] triangles)
    {
        // mesh.vertices needs a readable mesh. The index count must be a multiple of 3 because Hit
        // reads triangles in threes.
        if (!mesh.isReadable || mesh.vertexCount > 16384 || triangles.Length > 24576 || triangles.Length % 3 != 0)
            throw new InvalidOperationException("Native anvil visual mesh exceeds its inspected surface budget.");
        var verts = mesh.vertices;
        var points = new Vector3[verts.Length];
        // Vertices are moved into the matrix's target space once, so Hit needs no further
        // transforms.
        for (var i = 0; i < verts.Length; i++) points[i] = matrix.MultiplyPoint3x4(verts[i]);
        var any = false;
        var bounds = default(Bounds);
        foreach (var i in triangles)
        {
            if (i < 0 || i >= points.Length) throw new InvalidOperationException("Native anvil surface has invalid indices.");
            // The first referenced point seeds zero-size bounds. A default Bounds would wrongly
            // include the origin. Vertices that no triangle references are left out of the bounds.
            if (!any) { bounds = new Bounds(points[i], Vector3.zero); any = true; }
            else bounds.Encapsulate(points[i]);
        }
        if (!any) throw new InvalidOperationException("Native anvil surface is empty.");
        return new Surface { Vertices = points, Triangles = triangles, Bounds = bounds };
    }

    internal sealed class Surface
    {
        internal Vector3[] Vertices = Array.Empty<Vector3>();
        internal int[] Triangles = Array.Empty<int>();
        internal Bounds Bounds;

        /// <summary>
        /// Ray–triangle test over every triangle, keeping the nearest non-negative hit. distance is
        /// measured in units of direction's length, so position is correct even if direction is not
        /// normalized. When nothing is hit it returns false, with position and normal left at
        /// default.
        /// </summary>
        internal bool Hit(Vector3 from, Vector3 direction, out Vector3 position, out Vector3 normal)
        {
            var nearest = float.MaxValue;
            normal = position = default;
            for (var i = 0; i < Triangles.Length; i += 3)
            {
                var a = Vertices[Triangles[i]];
                var edge1 = Vertices[Triangles[i + 1]] - a;
                var edge2 = Vertices[Triangles[i + 2]] - a;
                var h = Vector3.Cross(direction, edge2);
                var det = Vector3.Dot(edge1, h);
                // A near-zero determinant means the ray is parallel to the triangle's plane.
                if (Mathf.Abs(det) < 0.000001f) continue;
                var inverse = 1f / det;
                var s = from - a;
                var u = Vector3.Dot(s, h) * inverse;
                if (u < 0 || u > 1) continue;
                var q = Vector3.Cross(s, edge1);
                var v = Vector3.Dot(direction, q) * inverse;
                if (v < 0 || u + v > 1) continue;
                var distance = Vector3.Dot(edge2, q) * inverse;
                if (distance < 0 || distance >= nearest) continue;
                nearest = distance;
                position = from + direction * distance;
                normal = Vector3.Cross(edge1, edge2).normalized;
                // The normal is turned to face the ray origin, whatever the triangle's winding.
                if (Vector3.Dot(normal, direction) > 0) normal = -normal;
            }
            return nearest != float.MaxValue;
        }
    }

    /// <summary>
    /// Every quad gets four vertices of its own, so RecalculateNormals never blends normals across
    /// quads. The UVs are planar (x+z, y), so the texture runs across adjacent faces.
    /// </summary>
    private sealed class Builder
    {
        internal readonly List<Vector3> Vertices = new List<Vector3>();
        internal readonly List<Vector2> Uv = new List<Vector2>();
        internal readonly List<int> Triangles = new List<int>();

        internal void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d)
        {
            var s = Vertices.Count;
            Vertices.AddRange(new[] { a, b, c, d });
            Uv.AddRange(new[]
            {
                new Vector2(a.x + a.z, a.y), new Vector2(b.x + b.z, b.y),
                new Vector2(c.x + c.z, c.y), new Vector2(d.x + d.z, d.y)
            });
            // Two triangles, (a,b,c) and (a,c,d). The argument order decides which way the quad
            // faces.
            Triangles.AddRange(new[] { s, s + 1, s + 2, s, s + 2, s + 3 });
        }

        internal Mesh Build(string name)
        {
            var mesh = new Mesh { name = name };
            mesh.SetVertices(Vertices);
            mesh.SetUVs(0, Uv);
            mesh.SetTriangles(Triangles, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }
    }

}
