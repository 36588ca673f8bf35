/*
 * Collects vertices, UVs and triangle indices for procedural geometry and turns them into a Unity
 * Mesh. Quad and Triangle append faces and, by default, a reversed copy so both sides render.
 * Build creates the mesh with white vertex colours and recalculated normals, tangents and bounds.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Beyond.Plugin.World;

internal sealed class BasinMeshBuilder
{
    private readonly List<Vector3> _vertices = new();
    private readonly List<Vector2> _uv = new();
    private readonly List<int> _triangles = new();

    public void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d,
        Vector2 uvA, Vector2 uvB, Vector2 uvC, Vector2 uvD, bool doubleSided = true)
    {
        var first = _vertices.Count;
        _vertices.AddRange(new[] { a, b, c, d });
        _uv.AddRange(new[] { uvA, uvB, uvC, uvD });
        // The quad is split into triangles a-b-c and a-c-d, both starting at its first vertex.
        _triangles.AddRange(new[] { first, first + 1, first + 2, first, first + 2, first + 3 });
        if (!doubleSided) return;
        first = _vertices.Count;
        // The back face repeats the corners in reverse order to flip the winding, using separate
        // vertices so each side keeps its own normals.
        _vertices.AddRange(new[] { d, c, b, a });
        _uv.AddRange(new[] { uvD, uvC, uvB, uvA });
        _triangles.AddRange(new[] { first, first + 1, first + 2, first, first + 2, first + 3 });
    }

    public void Triangle(Vector3 a, Vector3 b, Vector3 c, Vector2 uvA, Vector2 uvB, Vector2 uvC, bool doubleSided = true)
    {
        // Near-degenerate triangles, whose doubled area squared is below 1e-8, are dropped along
        // with their back face.
        if (Vector3.Cross(b - a, c - a).sqrMagnitude < 1e-8f) return;
        var first = _vertices.Count;
        _vertices.AddRange(new[] { a, b, c });
        _uv.AddRange(new[] { uvA, uvB, uvC });
        _triangles.AddRange(new[] { first, first + 1, first + 2 });
        if (!doubleSided) return;
        first = _vertices.Count;
        _vertices.AddRange(new[] { c, b, a });
        _uv.AddRange(new[] { uvC, uvB, uvA });
        _triangles.AddRange(new[] { first, first + 1, first + 2 });
    }

    /// <summary>
    /// The lists are not cleared, so later calls return meshes that contain all geometry added so
    /// far.
    /// </summary>
    public Mesh Build(string name)
    {
        var colors = new Color32[_vertices.Count];
        for (var i = 0; i < colors.Length; i++) colors[i] = new Color32(255, 255, 255, 255);
        var mesh = new Mesh { name = name, vertices = _vertices.ToArray(), triangles = _triangles.ToArray(),
            uv = _uv.ToArray(), colors32 = colors };
        mesh.RecalculateNormals(); mesh.RecalculateTangents(); mesh.RecalculateBounds(); return mesh;
    }
}
