using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Beyond.Plugin.World;

/// <summary>
/// Generated geometry of the canyon floors: the hidden perimeter backstop and the small mesh
/// builder the floors, the swamp water and the realm pieces share.
/// </summary>
internal static class CanyonLayout
{
    /// <summary>
    /// A rectangular wall around the 92 by 202 m canyon arena (±46 on x, ±101 on z, the same box
    /// the floor agents keep to), from -2 to 38 in height; double-sided so it blocks from inside
    /// and outside.
    /// </summary>
    public static Mesh PerimeterMesh()
    {
        var geometry = new Builder();
        var corners = new[]
        {
            new Vector3(-46f, -2f, -101f), new Vector3(-46f, -2f, 101f),
            new Vector3(46f, -2f, 101f), new Vector3(46f, -2f, -101f),
        };
        for (int i = 0; i < corners.Length; i++)
        {
            Vector3 a = corners[i], b = corners[(i + 1) % corners.Length];
            geometry.Quad(a, a + Vector3.up * 40f, b + Vector3.up * 40f, b, doubleSided: true);
        }
        return geometry.Build("Beyond canyon perimeter backstop");
    }

    /// <summary>
    /// Collects quads, triangles and boxes into one mesh. Corners are given clockwise as seen from
    /// the front; each quad gets its own four vertices with the UVs (0,0), (0,1), (1,1), (1,0) in
    /// the order its corners were given, and a double-sided face adds a reversed copy.
    /// </summary>
    internal sealed class Builder
    {
        private readonly List<Vector3> _vertices = new();
        private readonly List<Vector2> _uvs = new();
        private readonly List<int> _triangles = new();

        public void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, bool doubleSided)
        {
            int start = Add(a, b, c, d);
            _triangles.AddRange(new[] { start, start + 1, start + 2, start, start + 2, start + 3 });
            if (!doubleSided) return;
            start = Add(a, b, c, d);
            _triangles.AddRange(new[] { start, start + 2, start + 1, start, start + 3, start + 2 });
        }

        public void Triangle(Vector3 a, Vector3 b, Vector3 c, bool doubleSided)
        {
            int start = Add(a, b, c);
            _triangles.AddRange(new[] { start, start + 1, start + 2 });
            if (!doubleSided) return;
            start = Add(a, b, c);
            _triangles.AddRange(new[] { start, start + 2, start + 1 });
        }

        /// <summary>A closed box of the given full size around its centre, faces pointing out.</summary>
        public void Box(Vector3 center, Vector3 size)
        {
            Vector3 h = size * 0.5f;
            Vector3 P(float x, float y, float z) => center + new Vector3(x * h.x, y * h.y, z * h.z);
            Quad(P(-1, 1, -1), P(-1, 1, 1), P(1, 1, 1), P(1, 1, -1), false);      // top
            Quad(P(-1, -1, -1), P(1, -1, -1), P(1, -1, 1), P(-1, -1, 1), false);  // bottom
            Quad(P(-1, -1, -1), P(-1, 1, -1), P(1, 1, -1), P(1, -1, -1), false);  // back (-z)
            Quad(P(1, -1, 1), P(1, 1, 1), P(-1, 1, 1), P(-1, -1, 1), false);      // front (+z)
            Quad(P(-1, -1, 1), P(-1, 1, 1), P(-1, 1, -1), P(-1, -1, -1), false);  // left (-x)
            Quad(P(1, -1, -1), P(1, 1, -1), P(1, 1, 1), P(1, -1, 1), false);      // right (+x)
        }

        public Mesh Build(string name)
        {
            var mesh = new Mesh { name = name };
            // Large realm pieces can pass the 16-bit index limit.
            if (_vertices.Count > 65535) mesh.indexFormat = IndexFormat.UInt32;
            mesh.SetVertices(_vertices);
            mesh.SetUVs(0, _uvs);
            mesh.SetTriangles(_triangles, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        private int Add(params Vector3[] corners)
        {
            int start = _vertices.Count;
            _vertices.AddRange(corners);
            _uvs.Add(new Vector2(0f, 0f));
            _uvs.Add(new Vector2(0f, 1f));
            _uvs.Add(new Vector2(1f, 1f));
            if (corners.Length == 4) _uvs.Add(new Vector2(1f, 0f));
            return start;
        }
    }
}
