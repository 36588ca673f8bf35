/*
 * Builds the vertical backing mesh that closes the exposed sides of raised timber floor tiles, and
 * lists course heights for such walls. Build looks two grid units away on each side of every
 * timber tile and records an edge wherever no timber tile follows. Each edge gets two corner keys
 * from CornerKey, which groups the raised tiles meeting at a grid point through shared sides, so
 * edges meeting at a corner share one mitered top. Corner tops come from the lowest sloped tile
 * surface in the group, and each edge then becomes a four-vertex quad. CourseTops separately steps
 * course heights down one unit at a time from a top.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Beyond.Core;

public sealed class RiftTerraceBacking
{
    public const string Revision = "rift-terrace-backing-1-mitered-seamless";
    /// <summary>
    /// Pulls the wall back from the grid line toward the raised tile, along each axis the corner
    /// has a normal on.
    /// </summary>
    public const float Inset = 0.02f;
    /// <summary>
    /// Bottom of every backing quad. A corner whose computed top is not above this throws.
    /// </summary>
    public const float BaseHeight = -0.25f;
    public const float TopInset = 0.02f;
    /// <summary>
    /// Metres per texture repeat, for both U and V.
    /// </summary>
    private const float TextureMetres = 3.5f;

    private RiftTerraceBacking(
        (float X, float Y, float Z)[] vertices, (float X, float Y, float Z)[] normals,
        (float U, float V)[] uv, int[] triangles)
    {
        Vertices = Array.AsReadOnly(vertices);
        Normals = Array.AsReadOnly(normals);
        UV = Array.AsReadOnly(uv);
        Triangles = Array.AsReadOnly(triangles);
    }

    public IReadOnlyList<(float X, float Y, float Z)> Vertices { get; }
    public IReadOnlyList<(float X, float Y, float Z)> Normals { get; }
    public IReadOnlyList<(float U, float V)> UV { get; }
    public IReadOnlyList<int> Triangles { get; }

    // Builds one vertical backing quad per exposed timber edge; edges that
    // meet at a corner share its mitered top.
    public static RiftTerraceBacking Build(IReadOnlyList<RiftFloorTile> floor)
    {
        if (floor is null) throw new ArgumentNullException(nameof(floor));
        // Duplicate tile positions make ToDictionary throw. Neighbouring tiles are looked up two
        // units apart, so a coordinate one unit away lies on the line between them.
        var raised = floor.Where(t => t.Timber)
            .ToDictionary(t => (t.X, t.Z));
        var edges = new List<Edge>();
        var corners = new Dictionary<(int X, int Z, int Mask), Corner>();
        // Sorting by Z then X, with a fixed direction order, fixes the edge order and therefore
        // the vertex order of the mesh.
        foreach (var tile in raised.Values.OrderBy(t => t.Z).ThenBy(t => t.X))
        {
            foreach (var direction in new[]
                { (-1, 0), (1, 0), (0, -1), (0, 1) })
            {
                // A side is exposed when no timber tile sits two units away in that direction.
                // Non-timber tiles count as absent.
                if (raised.ContainsKey((
                    tile.X + direction.Item1 * 2,
                    tile.Z + direction.Item2 * 2))) continue;
                var cellX = tile.X + direction.Item1;
                var cellZ = tile.Z + direction.Item2;
                // Use coordinates on the shared grid line between adjacent
                // room cells instead of the owning tile's inset edge.
                var normalX = direction.Item1;
                var normalZ = direction.Item2;
                // Corners sit one unit either way along the exposed side. For example, tile (4, 6)
                // facing (1, 0) has midpoint (5, 6), corner a at (5, 7) and corner b at (5, 5).
                var aKey = CornerKey(cellX - normalZ, cellZ - -normalX, tile, direction.Item1, direction.Item2, raised, corners);
                var bKey = CornerKey(cellX + normalZ, cellZ + -normalX, tile, direction.Item1, direction.Item2, raised, corners);
                edges.Add(new Edge(aKey, bKey, direction.Item1, direction.Item2));
            }
        }
        // Corner enumeration order does not matter, because edges look corners up by key
        // afterwards.
        foreach (var entry in corners)
        {
            var (x, z, mask) = entry.Key;
            var corner = entry.Value;
            // Each axis with a normal moves the top back by Inset toward the raised side. A corner
            // joined by an X-facing and a Z-facing edge moves on both axes, which forms the miter:
            // corner (5, 3) with normals (1, -1) sits at (4.98, 3.02).
            var wallX = x - corner.NormalX * Inset;
            var wallZ = z - corner.NormalZ * Inset;
            var top = float.PositiveInfinity;
            for (var bit = 0; bit < 4; bit++)
            {
                if ((mask & (1 << bit)) == 0) continue;
                var tile = raised[(
                    x + ((bit & 1) == 0 ? -1 : 1), z + ((bit & 2) == 0 ? -1 : 1))];
                // Evaluates each tile's height along its Z slope at the wall position, less
                // TopInset. Taking the minimum keeps the top under every tile in the group.
                top = Math.Min(top, tile.Height + (wallZ - tile.Z) * tile.Slope - TopInset);
            }
            // A top that is NaN, infinite or not above BaseHeight would give an empty or inverted
            // quad, so it is rejected.
            if (float.IsNaN(top) || float.IsInfinity(top) || top <= BaseHeight)
                throw new InvalidOperationException("Terrace backing has no finite exposed height.");
            corner.Top = (wallX, top, wallZ);
        }

        var vertices = new List<(float X, float Y, float Z)>(edges.Count * 4);
        var normals = new List<(float X, float Y, float Z)>(edges.Count * 4);
        var uv = new List<(float U, float V)>(edges.Count * 4);
        var triangles = new List<int>(edges.Count * 6);
        foreach (var edge in edges)
        {
            // Edges that resolved to the same corner key read the same Top, so their quads meet
            // without a gap. Vertices are still duplicated per quad, so each quad keeps its own
            // flat normal.
            var start = corners[edge.A].Top;
            var end = corners[edge.B].Top;
            var first = vertices.Count;
            // The order is bottom start, bottom end, top end, top start. The triangles below split
            // the quad along the bottom-start to top-end diagonal.
            var quad = new[]
            {
                (start.X, Y: BaseHeight, start.Z), (end.X, Y: BaseHeight, end.Z),
                end, start
            };
            foreach (var vertex in quad)
            {
                vertices.Add(vertex);
                normals.Add((edge.NormalX, 0, edge.NormalZ));
                // U runs along the wall, using Z for X-facing edges and X for Z-facing ones, and V
                // is height. Y = -0.25 maps to V ≈ -0.071.
                uv.Add((((edge.NormalX == 0 ? vertex.X : vertex.Z) / TextureMetres),
                        vertex.Y / TextureMetres));
            }
            triangles.Add(first); triangles.Add(first + 1); triangles.Add(first + 2);
            triangles.Add(first); triangles.Add(first + 2); triangles.Add(first + 3);
        }
        return new RiftTerraceBacking(vertices.ToArray(), normals.ToArray(),
            uv.ToArray(), triangles.ToArray());
    }

    /// <summary>
    /// Returns the key of the corner patch at (x, z) that holds the tile. Bits 0 and 1 mark which
    /// side of the point a tile lies on in X and Z. The patch grows from the tile's bit through
    /// raised tiles across X (bit^1) or Z (bit^2), never diagonally, until stable. An L of three
    /// raised tiles grown from bit 0 forms mask 7, while two tiles touching only diagonally form
    /// masks 1 and 8.
    /// </summary>
    private static (int X, int Z, int Mask) CornerKey(
        int x, int z, RiftFloorTile tile, int normalX, int normalZ,
        Dictionary<(int X, int Z), RiftFloorTile> raised,
        Dictionary<(int X, int Z, int Mask), Corner> corners)
    {
        var raisedMask = 0;
        for (var bit = 0; bit < 4; bit++)
            if (raised.ContainsKey((
                x + ((bit & 1) == 0 ? -1 : 1), z + ((bit & 2) == 0 ? -1 : 1))))
                raisedMask |= 1 << bit;
        var mask = 1 << ((tile.X > x ? 1 : 0) | (tile.Z > z ? 2 : 0));
        int previous;
        do
        {
            previous = mask;
            for (var bit = 0; bit < 4; bit++)
                if ((mask & (1 << bit)) != 0)
                    mask |= raisedMask & ((1 << (bit ^ 1)) | (1 << (bit ^ 2)));
        } while (mask != previous);
        var key = (x, z, mask);
        if (!corners.TryGetValue(key, out var corner))
            corners.Add(key, corner = new Corner());
        // A patch holds at most one X normal and one Z normal. An edge facing the opposite way on
        // an axis already set throws.
        if (normalX != 0)
        {
            if (corner.NormalX != 0 && corner.NormalX != normalX)
                throw new InvalidOperationException("Opposed terrace edges share a corner patch.");
            corner.NormalX = normalX;
        }
        if (normalZ != 0)
        {
            if (corner.NormalZ != 0 && corner.NormalZ != normalZ)
                throw new InvalidOperationException("Opposed terrace edges share a corner patch.");
            corner.NormalZ = normalZ;
        }
        return key;
    }

    /// <summary>
    /// Per-patch state: normals are filled while edges are collected, and Top is set in the second
    /// pass.
    /// </summary>
    private sealed class Corner
    {
        internal int NormalX;
        internal int NormalZ;
        internal (float X, float Y, float Z) Top;
    }

    private readonly struct Edge
    {
        internal readonly (int X, int Z, int Mask) A;
        internal readonly (int X, int Z, int Mask) B;
        internal readonly int NormalX;
        internal readonly int NormalZ;
        internal Edge((int X, int Z, int Mask) a, (int X, int Z, int Mask) b,
            int normalX, int normalZ)
        { A = a; B = b; NormalX = normalX; NormalZ = normalZ; }
    }

    /// <summary>
    /// Lists course tops from top downward in whole-unit steps while they stay above -0.05,
    /// throwing past 64. One more course is added when the slope-adjusted top still clears
    /// BaseHeight. With top 2.5 and slope 0.35, the courses are 2.5, 1.5 and 0.5, and 0.5 + 0.35 -
    /// 1/√1.1225 ≈ -0.094 exceeds -0.25, so -0.5 is added. With slope 0 that value is -0.5, so
    /// nothing is added. A top at or below -0.05 returns only itself.
    /// </summary>
    public static IReadOnlyList<float> CourseTops(float top, float signedSlope)
    {
        if (float.IsNaN(top) || float.IsInfinity(top))
            throw new ArgumentOutOfRangeException(nameof(top));
        if (float.IsNaN(signedSlope) || float.IsInfinity(signedSlope)
            || Math.Abs(signedSlope) > 0.35f)
            throw new ArgumentOutOfRangeException(nameof(signedSlope),
                "Terrace courses require a supported room-kit grade.");
        var courses = new List<float>();
        for (var course = top; course > -0.05f; course--)
        {
            if (courses.Count >= 64)
                throw new ArgumentOutOfRangeException(nameof(top),
                    "Terrace courses exceed the room height budget.");
            courses.Add(course);
        }
        var lastTop = courses.Count == 0 ? top : courses[^1];
        var traversedTop = lastTop + Math.Abs(signedSlope) - (1 / Math.Sqrt(1 + (double)signedSlope * signedSlope));
        if (courses.Count == 0 || traversedTop > BaseHeight)
            courses.Add(courses.Count == 0 ? lastTop : lastTop - 1);
        return Array.AsReadOnly(courses.ToArray());
    }
}
