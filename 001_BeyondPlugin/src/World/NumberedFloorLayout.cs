/*
 * Places the numbered floors' markers and builds their ground meshes and textures. Each marker
 * starts as a height offset at a route room or layout point; AtGround then adds the terrain height
 * sampled at its x and z. Floors 7 and up use ExpansionFloorLayout, and floor 4 switches to other
 * room indices or AdvancedFloorLayout. The two texture builders return ordered action sequences
 * that the caller runs one at a time, and each later step reads variables an earlier step set.
 */
using System.Collections.Generic;
using Beyond.Core;
using UnityEngine;
namespace Beyond.Plugin.World;
/// <summary>Ground-anchored positions, meshes and textures for the numbered floors.</summary>
internal static class NumberedFloorLayout
{
    static Vector3 Room(RouteRoom r, float y = 0f) => new((float)r.X, y, (float)r.Z);
    /// <summary>
    /// The y of p is treated as a height above ground, so 0 puts a point on the terrain at its x
    /// and z.
    /// </summary>
    public static Vector3 AtGround(int floor, Vector3 p) => new(p.x, p.y + (float)FloorTerrain.Height(floor, p.x, p.z), p.z);
    public static Vector3 GroupCenter(int floor, int group) =>
        AtGround(floor, floor == 4 ? Vector3.zero : Room(FloorRoute.For(floor).Target(group)));
    public static Vector3 EntryOffset(int floor) => AtGround(floor, Room(FloorRoute.For(floor).Rooms[0], 2f));
    /// <summary>
    /// Horizontal check with the boundary counted as clear. For example, with radius 3 the required
    /// distance is 5, so a point 3 and 4 units from the anchor passes.
    /// </summary>
    internal static bool EntryShrineClear(int floor, float x, float z, float radius)
    {
        var (ax, az) = NumberedShrineRules.EntryAnchor(floor);
        double dx = x - ax, dz = z - az, clear = radius + 2f;
        return dx * dx + dz * dz >= clear * clear;
    }
    public static Vector3 BossOffset(int floor) => AtGround(floor, floor >= 7
        ? ExpansionFloorLayout.Boss(floor)
        : Room(FloorRoute.For(floor).Rooms[floor == 4 ? 7 : 6], 1.5f));
    public static Vector3 ShopGateOffset(int floor)
    {
        // Same boss base as BossOffset, before ground is added. Subtracting 1.5 from y cancels the
        // boss's 1.5 lift for floors below 7, and the terrain height is sampled at the shifted
        // gate spot.
        var boss = floor >= 7 ? ExpansionFloorLayout.Boss(floor)
            : Room(FloorRoute.For(floor).Rooms[floor == 4 ? 7 : 6], 1.5f);
        return AtGround(floor, boss + new Vector3(-5f, -1.5f, -5f));
    }
    public static Vector3 GuardPosition(int floor, int index, int groupSize)
    {
        if (floor >= 7) return AtGround(floor, ExpansionFloorLayout.Guard(floor, index, groupSize));
        if (floor == 4) return AtGround(floor, AdvancedFloorLayout.Guard(floor, index, groupSize));
        // g picks the group's target room and c the slot within it. Each slot turns by about 2.4
        // rad, and its radius cycles through 4, 5.6, 7.2 and 8.8. For index 5 with groupSize 4,
        // g=1, c=1, the angle is 2.4 rad and the radius is 5.6.
        int g = index / groupSize, c = index % groupSize;
        float a = c * 2.399963f, r = 4f + (c % 4) * 1.6f;
        return AtGround(floor, Room(FloorRoute.For(floor).Target(g)) + new Vector3(Mathf.Cos(a) * r, 1.5f, Mathf.Sin(a) * r));
    }
    /// <summary>One owned canyon-floor mesh spanning the frame and native room field: continuous natural ground
    /// with skirts around every side, no blank back/flank edge and no independent block sunk through the floor.</summary>
    public static Mesh GroundMesh(int floor)
    {
        // The grid has 49×103=5047 vertices, and its 300 border edges add four vertices each,
        // giving 6247 in all.
        var verts = new List<Vector3>(6347);
        var uv = new List<Vector2>(verts.Capacity);
        // These top triangles index the grid vertices in row-major order (j*sx+i). That only holds
        // because the grid is added before any skirt.
        var tris = new List<int>(NumberedGroundGeometry.TopTriangles());
        // Copies both top vertices instead of sharing them, so the skirt's vertical faces don't
        // bend the surface's recalculated normals. Drops the copies to y=-9, and the copies reuse
        // the UVs of their sources.
        void Skirt(int a, int b)
        {
            int s = verts.Count; var pa = verts[a]; var pb = verts[b];
            verts.AddRange(new[]
            {
                pa, pb, new Vector3(pa.x, -9f, pa.z), new Vector3(pb.x, -9f, pb.z)
            });
            uv.AddRange(new[] { uv[a], uv[b], uv[a], uv[b] });
            tris.AddRange(new[] { s, s + 2, s + 1, s + 1, s + 2, s + 3 });
        }
        // Authored topography covers every room/cap and spans the whole artificial horizon as one continuous
        // surface.
        const int x0 = -48, z0 = -102, sx = 49, sz = 103, step = 2;
        // x runs from -48 to 48 and z from -102 to 102, in steps of 2.
        for (int j = 0; j < sz; j++) for (int i = 0; i < sx; i++)
        {
            float x = x0 + i * step, z = z0 + j * step;
            verts.Add(new Vector3(x, (float)FloorTerrain.Vertex(floor, x, z), z));
            uv.Add(new Vector2(NumberedGroundArt.U(x), NumberedGroundArt.V(z)));
        }
        // The argument order differs on opposite sides so that each skirt winds to face outward.
        for (int j = 0; j < sz - 1; j++) { Skirt(j * sx, (j + 1) * sx); Skirt((j + 1) * sx + sx - 1, j * sx + sx - 1); }
        for (int i = 0; i < sx - 1; i++) { Skirt(i + 1, i); Skirt(sx * (sz - 1) + i, sx * (sz - 1) + i + 1); }
        var m = new Mesh { name = "Beyond opaque authored landscape " + floor };
        m.SetVertices(verts); m.SetUVs(0, uv); m.SetTriangles(tris, 0);
        var colors = new Color[verts.Count];
        for (int i = 0; i < colors.Length; i++) colors[i] = Color.white;
        m.colors = colors;
        m.RecalculateNormals(); m.RecalculateBounds(); m.RecalculateTangents();
        return m;
    }
    public static IEnumerable<System.Action> LandscapeTextureSteps(
        int floor,
        System.Action<Texture2D> allocated,
        System.Action<NumberedSceneryPlan> planned)
    {
        // The finally block cancels the token when enumeration finishes or is disposed early,
        // which stops a worker that is still running. The caller must run each yielded action
        // before asking for the next one, because the polling loop reads task, which only the
        // first action assigns.
        using (var cancellation = new System.Threading.CancellationTokenSource())
        {
            System.Threading.Tasks.Task<(byte[] pixels, NumberedSceneryPlan plan)> task = null;
            var token = cancellation.Token;
            try
            {
                // One worker builds the scenery plan and the paint raster; the main thread only polls, then uploads.
                yield return () => task = System.Threading.Tasks.Task.Run(() =>
                {
                    var plan = NumberedSceneryPlan.Build(floor, token);
                    return (NumberedGroundArt.Build(floor, plan, token), plan);
                }, token);
                while (!task.IsCompleted) yield return () => { };
                yield return () =>
                {
                    // GetResult rethrows any failure or cancellation from the worker on this
                    // thread.
                    var (pixels, plan) = task.GetAwaiter().GetResult();
                    planned(plan);
                    // 769×1633 RGBA32 texels is 5,023,108 bytes. Only mip 0 comes from the worker,
                    // and Apply generates the smaller levels.
                    const int mip0 = 769 * 1633 * 4;
                    if (pixels.Length != mip0) throw new System.InvalidOperationException("Numbered albedo mip0 size mismatch.");
                    var texture = new Texture2D(769, 1633, TextureFormat.RGBA32, true)
                    {
                        name = "Beyond softly painted floor " + floor, wrapMode = TextureWrapMode.Clamp,
                        filterMode = FilterMode.Trilinear, anisoLevel = 4
                    };
                    // The callback receives the texture before the upload, so the caller holds it
                    // even if a later call throws.
                    allocated(texture);
                    texture.SetPixelData(pixels, 0, 0);
                    texture.Apply(updateMipmaps: true, makeNoLongerReadable: true);
                    task = null;
                };
            }
            finally
            {
                cancellation.Cancel();
            }
        }
    }

    public static IEnumerable<System.Action> GroundTextureSteps(int floor, System.Action<Texture2D> allocated)
    {
        Texture2D texture = null;
        Color[] pixels = null;
        yield return () =>
        {
            texture = new Texture2D(512, 512, TextureFormat.RGBA32, true)
            {
                name = "Beyond opaque natural ground " + floor, wrapMode = TextureWrapMode.Repeat,
                filterMode = FilterMode.Trilinear, anisoLevel = 4
            };
            allocated(texture);
            pixels = new Color[512 * 512];
        };
        // Opaque ground; a fixed per-floor seed makes every process, client and reload identical.
        uint seed = (uint)(floor * 7919);
        Color dark = floor == 1 ? new Color(.43f, .31f, .19f)
            : (floor == 2 ? new Color(.17f, .13f, .075f) : new Color(.12f, .13f, .075f));
        Color light = floor == 1 ? new Color(.78f, .65f, .42f)
            : (floor == 2 ? new Color(.37f, .34f, .19f) : new Color(.32f, .3f, .17f));
        // Later lines override earlier ones. Floor 6 takes the floor-5+ palette and darkens it,
        // and floors 7 and up replace it entirely.
        if (floor >= 5) { dark = new Color(.31f, .38f, .44f); light = new Color(.81f, .87f, .9f); }
        if (floor == 6) { dark *= .5f; light *= .75f; }
        if (floor >= 7) ExpansionFloorLayout.Palette(floor, out dark, out light);
        for (int start = 0; start < 512; start += 4)
        {
            int rowStart = start;
            // 128 bounded steps of four rows each.
            yield return () =>
            {
                for (int v = rowStart; v < rowStart + 4; v++) for (int u = 0; u < 512; u++)
                {
                    // Noise is sampled on circles of the angles a and b, so u=0 and u=512 give the
                    // same value. This makes the texture tile seamlessly under Repeat wrap.
                    float a = u * Mathf.PI * 2 / 512f, b = v * Mathf.PI * 2 / 512f;
                    float broad = Mathf.PerlinNoise(9f + Mathf.Cos(a) * 2f + Mathf.Sin(b), 13f + Mathf.Sin(a) * 2f + Mathf.Cos(b));
                    float soil = Mathf.PerlinNoise(30f + Mathf.Cos(a) * 20f + Mathf.Sin(b) * 3f,
                        41f + Mathf.Sin(a) * 20f + Mathf.Cos(b) * 3f);
                    // n is the top 8 bits of this linear congruential state, scaled to the range
                    // 0–1.
                    seed = seed * 1664525u + 1013904223u;
                    float n = (seed >> 24) / 255f;
                    var c = Color.Lerp(dark, light, broad * .8f + soil * .2f);
                    // Sparse lighter grass highlights rather than per-pixel flicker.
                    c *= n > .98f ? 1.3f : (.86f + n * .2f);
                    // Color multiplication also scales alpha, so it is reset to 1 here.
                    c.a = 1f;
                    pixels[v * 512 + u] = c;
                }
            };
        }
        yield return () =>
        {
            texture.SetPixels(pixels);
            texture.Apply(true, true);
        };
    }
    /// <summary>One finished ribbon derived from the site's ramp, with skirts closing only its exposed side edges.</summary>
    public static Mesh ApproachMesh(NumberedSiteBlueprint site)
    {
        var verts = new List<Vector3>();
        var ri = new List<int>();
        // Shared ramp points keep the authored switchbacks one continuous mesh.
        foreach (var p in site.Ramp) verts.Add(new Vector3((float)p.X, (float)p.Y, (float)p.Z));
        ri.AddRange(site.RampTriangles);
        // Close ONLY the exposed side edges of this real switchback surface.
        var edges = new Dictionary<((long, long), (long, long)), (int, int, int)>();
        for (int o = 0; o < site.RampTriangles.Count; o += 3)
        {
            int a = site.RampTriangles[o], b = site.RampTriangles[o + 1], c = site.RampTriangles[o + 2];
            foreach (var (p, q) in new[] { (a, b), (b, c), (c, a) })
            {
                var key = Dsq(p, site); var other = Dsq(q, site);
                ((long, long), (long, long)) pair = key.CompareTo(other) < 0 ? (key, other) : (other, key);
                // Keeps the first p→q indices seen and counts how often the edge occurs. A count
                // of 1 marks an exposed side.
                edges[pair] = edges.TryGetValue(pair, out var e) ? (e.Item1, e.Item2, e.Item3 + 1) : (p, q, 1);
            }
        }
        foreach (var boundary in edges.Values) if (boundary.Item3 == 1)
        {
            int b0 = verts.Count;
            var outer = verts[boundary.Item1]; var inner = verts[boundary.Item2];
            // The skirt bottom is the first value TerrainContact.Range returns for the edge's
            // midpoint and half-extents, minus 0.25.
            float floor = (float)TerrainContact.Range(site.Floor, (outer.x + inner.x) / 2, (outer.z + inner.z) / 2,
                System.Math.Abs(outer.x - inner.x) / 2, System.Math.Abs(outer.z - inner.z) / 2, 0d).Item1 - .25f;
            verts.Add(outer); verts.Add(inner); verts.Add(new Vector3(outer.x, floor, outer.z)); verts.Add(new Vector3(inner.x, floor, inner.z));
            // Winding follows the triangle's own p→q direction, so each skirt turns away from the
            // surface it closes.
            ri.AddRange(new[] { b0, b0 + 2, b0 + 1, b0 + 1, b0 + 2, b0 + 3 });
        }
        var m = new Mesh { name = "Beyond fitted opaque site approach" };
        m.SetVertices(verts); m.SetTriangles(ri, 0);
        var colors = new Color[verts.Count]; var uv = new Vector2[verts.Count];
        for (int i = 0; i < verts.Count; i++)
        {
            colors[i] = Color.white;
            // Uses the same planar x/z mapping as GroundMesh, so the painted texture lines up
            // across the ramp and the ground.
            var v = verts[i]; uv[i] = new Vector2(NumberedGroundArt.U(v.x), NumberedGroundArt.V(v.z));
        }
        m.colors = colors; m.uv = uv;
        m.RecalculateNormals(); m.RecalculateBounds(); m.RecalculateTangents();
        return m;
    }
    /// <summary>
    /// Rounds to millionths of a unit, so positions that differ only by float noise share an edge
    /// key.
    /// </summary>
    static (long, long) Dsq(int i, NumberedSiteBlueprint site) => ((long)System.Math.Round(site.Ramp[i].X * 1e6), (long)System.Math.Round(site.Ramp[i].Z * 1e6));
    public static void Build(NativeScenery scenery, Transform parent, Vector3 origin, int floor,
        NumberedSceneryPlan plan, Material ground, IReadOnlyList<Mesh> ramps) =>
        NumberedLandscape.Build(scenery, parent, origin, floor, plan, ground, ramps);
}
