/*
 * Builds the game objects for the shared realm and its basin previews: clipped lake water, native
 * water volumes, ground chunks, caves and their dressing. The constructor chooses one build
 * routine, and the lazy sequence of actions it yields is wrapped as the support work, which Tick
 * advances a few steps per frame under a time budget. Once that work is complete outside preview,
 * Tick requests district 0 and then steps requested districts in round-robin order. Every mesh,
 * material and texture created is recorded in the shared lists, and Ready, Failed and Error read
 * the support work and district 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Beyond.Core;
using Jotunn.Managers;
using UnityEngine;

namespace Beyond.Plugin.World;

internal sealed partial class SharedRealmWorld : System.IDisposable
{
    /// <summary>
    /// Fills one 16×16 block of unit cells, with its corner at (x, z), with water at height -4.
    /// Each cell is split into two triangles, and Clip keeps only the part whose corners pass the
    /// inside test. The water object is created only if at least one vertex was emitted.
    /// </summary>
    private void BasinLakePatch(int x, int z)
    {
        var mesh = new BasinMeshBuilder();
        bool any = false;
        // The bounds start at the first emitted vertex with zero size and then grow to hold each
        // later vertex, so empty space never widens them.
        var bounds = default(Bounds); bool started = false;
        for (int ix = x; ix < x + 16; ix++)
        {
            for (int iz = z; iz < z + 16; iz++)
            {
                const float level = -4f;
                var a = new Vector3(ix, level, iz); var b = new Vector3(ix, level, iz + 1);
                var c = new Vector3(ix + 1, level, iz); var d = new Vector3(ix + 1, level, iz + 1);
                // Both triangles keep the same corner order, so every emitted triangle has the
                // same winding.
                Clip(a, b, c); Clip(c, b, d);
            }
        }
        if (any) CreateBasinWater("contour lake " + x + " " + z, mesh.Build("terrain-clipped lake shore"), bounds);

        void Clip(Vector3 a, Vector3 b, Vector3 c)
        {
            var pa = a; var pb = b; var pc = c;
            // A point counts when it lies in the basin, the layout gives a lake level there, and
            // its height above the collision ground is at least that level minus 0.35.
            bool pointInside(Vector3 p) => LandscapePreviewLayout.Basin.Contains(p.x, p.y, p.z) && LandscapePreviewLayout.LakeLevel(new System.Numerics.Vector3(p.x, p.y, p.z)) is { } l && p.y - LandscapePreviewLayout.CollisionHeight(new System.Numerics.Vector3(p.x, p.y, p.z)) >= l - 0.35f;
            bool[] inside = [pointInside(pa), pointInside(pb), pointInside(pc)];
            int n = inside.Count(v => v);
            if (n == 0) return;
            any = true;
            // Bisects the edge six times, keeping the midpoint that passes the test, so the
            // returned point is within 1/64 of the edge length of the boundary (about 0.016 for a
            // unit edge).
            Vector3 hit(Vector3 inV, Vector3 outV)
            {
                for (int i = 0; i < 6; i++) { var m = (inV + outV) * 0.5f; if (pointInside(m)) inV = m; else outV = m; }
                return inV;
            }
            if (n == 3) { Point(pa); Point(pb); Point(pc); return; }
            if (n == 1)
            {
                // The rotations (pa,pb,pc), (pb,pc,pa) and (pc,pa,pb) are cyclic, so the clipped
                // triangle keeps the original winding.
                var (ins, o1, o2) = inside[0] ? (pa, pb, pc) : inside[1] ? (pb, pc, pa) : (pc, pa, pb);
                Point(ins); Point(hit(ins, o1)); Point(hit(ins, o2));
                return;
            }
            // With two corners inside, the kept region is a quad (h1, i1, i2, h2), which is
            // emitted as two triangles sharing the edge h1–i2.
            var (outside, i1, i2) = !inside[0] ? (pa, pb, pc) : !inside[1] ? (pb, pc, pa) : (pc, pa, pb);
            var h1 = hit(i1, outside); var h2 = hit(i2, outside);
            Point(h1); Point(i1); Point(i2);
            Point(h1); Point(i2); Point(h2);
        }
        float ground(Vector3 p) => LandscapePreviewLayout.CollisionHeight(new System.Numerics.Vector3(p.x, p.y, p.z));
        // Depth is the height above ground divided by WaterMaximumDepth, clamped to 0..1. If the
        // maximum depth were 4, a vertex 2 above the ground would get 0.5, and one below the
        // ground would get 0.
        void Point(Vector3 p) { if (!started) { bounds = new Bounds(new Vector3(p.x, p.y, p.z), Vector3.zero); started = true; } else bounds.Encapsulate(new Vector3(p.x, p.y, p.z)); mesh.Vertex(new(p.x, p.y, p.z), normal: new(0, 1, 0), water: new(1, 1, 0.45f, 1), depth: (float)System.Math.Min(1, Math.Max(0, (p.y - ground(p)) / LandscapePreviewLayout.WaterMaximumDepth)), material1: new(0, 0.08f, 0.92f, 1000)); }
    }

    /// <summary>
    /// Wraps a water mesh in a native WaterVolume, using the surface material of the water volume
    /// in the zone prefab. It throws when that material cannot be found.
    /// </summary>
    private void CreateBasinWater(string name, Mesh mesh, Bounds bounds)
    {
        var template = ZoneSystem.instance.m_zonePrefab.GetComponentInChildren<WaterVolume>(true);
        if (template?.m_waterSurface?.sharedMaterial == null) throw new System.InvalidOperationException("Native water material unavailable.");
        _meshes.Add(mesh);
        // The root stays inactive while components are added. Unity therefore does not wake them
        // until their fields are set, which happens when the root is activated at the end.
        var root = new GameObject("Beyond " + name); root.SetActive(false); root.transform.SetParent(_root.transform, false); root.layer = template.gameObject.layer;
        var surface = new GameObject("Beyond bank-matched water surface"); surface.transform.SetParent(root.transform, false);
        surface.AddComponent<MeshFilter>().sharedMesh = mesh;
        var renderer = surface.AddComponent<MeshRenderer>(); renderer.sharedMaterial = template.m_waterSurface.sharedMaterial;
        // Reading renderer.material creates a per-renderer copy. The copy is tracked, and its
        // refraction is zeroed without touching the shared native material.
        var material = renderer.material; _materials.Add(material); if (material.HasProperty("_RefractionScale")) material.SetFloat("_RefractionScale", 0);
        var box = root.AddComponent<BoxCollider>(); box.isTrigger = true;
        // The trigger box reaches 7 units below the lowest vertex. Flat water at -4 has bounds min
        // = max = -4, which gives centre y -7.5 and height 7, spanning -11 to -4. X and Z are at
        // least 0.2 so the box never has zero width.
        box.center = new(bounds.center.x, (bounds.max.y + bounds.min.y - 7) * 0.5f, bounds.center.z);
        box.size = new(Math.Max(.2f, bounds.size.x), bounds.size.y + 7, Math.Max(.2f, bounds.size.z));
        var volume = root.AddComponent<WaterVolume>();
        volume.m_waterSurface = renderer; volume.m_heightmap = null; volume.m_forceDepth = .18f; volume.m_surfaceOffset = 0; volume.m_useGlobalWind = false;
        root.AddComponent<BasinWaterShape>().Bind(volume, PreviewOrigin, 6);
        root.SetActive(true); _waters.Add(root);
    }

    /// <summary>
    /// Per-revision preparation state. Each revision keeps its own stage text, which
    /// PreparationLabel reports, and its own evidence builder, which starts from a fixed tag
    /// string.
    /// </summary>
    private readonly float[,] _legacyBasinHeight = new float[449, 449];
    private readonly System.Text.StringBuilder _legacyBasinEvidence = new("basin1|native-pieces1|clearance1|");
    private string _revision2BasinStage = "Preparing landscape…";
    private readonly System.Text.StringBuilder _revision2BasinEvidence = new("basin2|native-sockets2|root-pivot2|arched-caves2|curved-water2|");
    private string _revision3BasinStage = "Preparing landscape…";
    private readonly System.Text.StringBuilder _revision3BasinEvidence = new("basin3|surface-atlas3|buried-caves3|shore-escape3|vista3|");
    private string _revision3BasinSlabRock = "Rock_4";
    private string _revision4BasinStage = "Preparing landscape…";
    private readonly System.Text.StringBuilder _revision4BasinEvidence = new("basin4|worldbuilding25|irregular-rock4|dark-outdoors4|");
    private string _revision4BasinSlabRock = "Rock_4";
    private string _revision5BasinStage = "Preparing landscape…";
    private readonly System.Text.StringBuilder _revision5BasinEvidence = new("basin5|worldbuilding25|irregular-rock4|dark-outdoors4|");
    private string _revision5BasinSlabRock = "Rock_4";
    private string _revision5BasinOak = "";
    private string _revision5BasinAncientRoot = "";
    private string _revision5BasinTor = "";
    private string _revision5BasinIce = "";
    private string _basinStage = "Preparing landscape…";
    private readonly System.Text.StringBuilder _basinEvidence = new("basin6|worldbuilding25|irregular-rock4|dark-outdoors4|");
    private string _basinSlabRock = "Rock_4";
    private string _basinOak = "";
    private string _basinAncientRoot = "";
    private string _basinTor = "";
    private string _basinIce = "";
    private byte[][] _basinPaintPixels = [];
    public bool Preview { get; }
    public bool Basin { get; }
    public int BasinRevision { get; }
    /// <summary>
    /// Revision 6 and the non-basin value 0 both resolve to PreviewOrigin.
    /// </summary>
    public Vector3 BasinCenter => BasinRevision == 1 ? LegacyBasinOrigin : BasinRevision == 2 ? Revision2BasinOrigin : BasinRevision == 3 ? Revision3BasinOrigin : BasinRevision == 4 ? Revision4BasinOrigin : BasinRevision == 5 ? Revision5BasinOrigin : PreviewOrigin;
    public string PreparationLabel => BasinRevision == 6 ? _basinStage : BasinRevision == 5 ? _revision5BasinStage : BasinRevision == 4 ? _revision4BasinStage : BasinRevision == 3 ? _revision3BasinStage : BasinRevision == 2 ? _revision2BasinStage : "Preparing landscape…";
    public string Signature { get; private set; } = "realm-revision1";
    private readonly Dictionary<int, PreparationWork> _districts = new();
    private readonly List<Mesh> _meshes = new();
    private readonly List<Material> _materials = new();
    private readonly List<Texture2D> _textures = new();
    private readonly List<GameObject> _waters = new();
    private readonly List<ClutterSystem.Clutter> _previewGrass = new();
    private string _previewContent = "";
    private float _previewHalfX = 16f;
    private float _previewHalfZ = 16f;
    private readonly Dictionary<Material, Material> _grassMaterials = new();
    private readonly Material[] _showcaseMaterials = new Material[12];
    private readonly List<NativeLocationAssembly> _showcaseLocations = new();
    private readonly System.Text.StringBuilder _showcaseEvidence = new();
    private readonly ShowcaseRecipe[] _showcaseRecipes = new ShowcaseRecipe[6];
    private readonly List<ClutterSystem.Clutter>[] _showcaseGrass = new List<ClutterSystem.Clutter>[6];
    private readonly Dictionary<(Material, int), Material> _showcaseClutterMaterials = new();
    private readonly Material[] _showcaseDebrisMaterials = new Material[6];
    /// <summary>
    /// Outside preview, the world is ready only after both the support build and district 0 have
    /// completed.
    /// </summary>
    public bool Ready => !_disposed && _support.Phase == PreparationPhase.Complete && (Preview || DistrictReady(0));
    public bool Failed => _support.Phase == PreparationPhase.Failed || _districts.TryGetValue(0, out var d) && d.Phase == PreparationPhase.Failed;
    /// <summary>
    /// An error from the support work takes precedence over one from district 0. With neither, the
    /// result is an empty string.
    /// </summary>
    public string Error => _support.Error.Length > 0 ? _support.Error : _districts.TryGetValue(0, out var d) ? d.Error : "";
    /// <summary>
    /// Basin arrival is 1.5 above the first district centre of the active revision's layout. The
    /// landscape preview uses the path at z = -48, and the shared realm uses district 0's centre.
    /// </summary>
    public Vector3 Arrival => Basin ? BasinCenter + V(BasinRevision == 1 ? LegacyBasinLayout.Districts[0].Center : BasinRevision == 2 ? BasinRevision2Layout.Districts[0].Center : BasinRevision == 3 ? BasinRevision3Layout.Districts[0].Center : BasinRevision == 4 ? BasinRevision4Layout.Districts[0].Center : BasinRevision == 5 ? BasinRevision5Layout.Districts[0].Center : FracturedBasinLayout.Districts[0].Center) + Vector3.up * 1.5f : Preview ? LegacyPreviewOrigin + new Vector3(LandscapePreviewLayout.PathX(-48), LandscapePreviewLayout.CollisionHeight(LandscapePreviewLayout.PathX(-48), -48, 16, 16) + 1.5f, -48) : At(SharedRealmLayout.Districts[0].Center) + Vector3.up * 1.5f;
    public SharedRealmWorld(TrialWorld travel, bool preview = false, bool basin = true, int basinRevision = 6)
    {
        // Basin is only possible in preview. Any revision outside 1–5 becomes 6, and a non-basin
        // world has revision 0.
        Preview = preview; Basin = preview && basin; BasinRevision = Basin ? basinRevision switch { 5 => 5, 4 => 4, 3 => 3, 2 => 2, 1 => 1, _ => 6 } : 0; _travel = travel;
        _root = new GameObject(Basin ? "Beyond Fractured Basin revision" + BasinRevision : preview ? "Beyond legacy showcase" : "Beyond shared realm revision1");
        _root.transform.position = Basin ? BasinCenter : preview ? LegacyPreviewOrigin : Origin;
        _scenery = preview ? new NativeScenery(_root.transform, BasinRevision >= 2, null, null) : travel.SharedScenery;
        // Only the enumerator is created here. None of the chosen build actions run until Tick
        // steps the support work.
        _support = new((Basin ? BasinRevision switch { 1 => BuildLegacyBasin(), 2 => BuildRevision2Basin(), 3 => BuildRevision3Basin(), 4 => BuildRevision4Basin(), 5 => BuildRevision5Basin(), _ => BuildPreview() } : preview ? BuildShowcasePreview() : BuildSupport()).GetEnumerator());
    }
    public static Vector3 At(RealmPoint p) => Origin + new Vector3(p.X, p.Y, p.Z);
    public static bool ContainsCurrentBasin(Vector3 p)
    {
        p -= PreviewOrigin;
        return FracturedBasinLayout.Contains(p.x, p.y, p.z);
    }
    public static bool ContainsLegacyBasin(Vector3 p) { p -= LegacyBasinOrigin; return LegacyBasinLayout.Contains(p.x,p.y,p.z); }
    public static bool ContainsRevision2Basin(Vector3 p) { p -= Revision2BasinOrigin; return BasinRevision2Layout.Contains(p.x,p.y,p.z); }
    public static bool ContainsRevision3Basin(Vector3 p) { p -= Revision3BasinOrigin; return BasinRevision3Layout.Contains(p.x,p.y,p.z); }
    public static bool ContainsRevision4Basin(Vector3 p) { p -= Revision4BasinOrigin; return BasinRevision4Layout.Contains(p.x,p.y,p.z); }
    public static bool ContainsRevision5Basin(Vector3 p) { p -= Revision5BasinOrigin; return BasinRevision5Layout.Contains(p.x,p.y,p.z); }
    /// <summary>
    /// Each check subtracts its own revision's origin first, so a point counts if it falls in any
    /// revision's basin.
    /// </summary>
    public static bool ContainsBasin(Vector3 p) => ContainsRevision5Basin(p) || ContainsRevision4Basin(p) || ContainsCurrentBasin(p) || ContainsRevision3Basin(p) || ContainsRevision2Basin(p) || ContainsLegacyBasin(p);
    /// <summary>
    /// The first revision whose basin holds the point wins. A point in none of them still returns
    /// PreviewOrigin.
    /// </summary>
    public static Vector3 BasinOriginAt(Vector3 p) => ContainsLegacyBasin(p) ? LegacyBasinOrigin : ContainsRevision2Basin(p) ? Revision2BasinOrigin : ContainsRevision3Basin(p) ? Revision3BasinOrigin : ContainsRevision4Basin(p) ? Revision4BasinOrigin : ContainsRevision5Basin(p) ? Revision5BasinOrigin : PreviewOrigin;
    public static bool ContainsPreview(Vector3 p) { if (ContainsBasin(p)) return true; p -= LegacyPreviewOrigin; return LandscapePreviewLayout.Contains(p.x, p.y, p.z); }
    /// <summary>
    /// The checks widen in order: basins, then the landscape preview, then the shared realm around
    /// Origin.
    /// </summary>
    public static bool Contains(Vector3 p) { if (ContainsPreview(p)) return true; p -= Origin; return SharedRealmLayout.Contains(p.x, p.y, p.z); }
    public bool DistrictReady(int id) => _districts.TryGetValue(id, out var d) && d.Phase == PreparationPhase.Complete;
    public void RequestDistrict(int id)
    {
        // Ignored in preview, after disposal, for ids outside 0–8, and for districts already
        // requested, so repeated calls are harmless.
        if (Preview || id is < 0 or >= 9 || _disposed || _districts.ContainsKey(id)) return;
        _districts.Add(id, new(BuildDistrict(id).GetEnumerator()));
    }
    public void Tick(double budgetMilliseconds = 1.5)
    {
        if (_disposed) return;
        var start = System.Diagnostics.Stopwatch.GetTimestamp();
        int work = 0;
        // The budget is capped at 1.5 ms even when more is passed in. The number of steps per call
        // is also capped: 64 for revisions 2 and up, 8 otherwise. The cap is Frequency × 1.5 /
        // 1000 stopwatch ticks.
        while (work++ < (BasinRevision >= 2 ? 64 : 8) && System.Diagnostics.Stopwatch.GetTimestamp() - start < System.Diagnostics.Stopwatch.Frequency * Math.Min(1.5, budgetMilliseconds)/1000)
        {
            // While the active revision's background surface task is still running, the call ends
            // without stepping, so later actions wait for it.
            if (BasinRevision == 2 && _revision2BasinSurfaceTask is not null && !_revision2BasinSurfaceTask.IsCompleted) break;
            if (BasinRevision == 3 && _revision3BasinSurfaceTask is not null && !_revision3BasinSurfaceTask.IsCompleted) break;
            if (BasinRevision == 4 && _revision4BasinSurfaceTask is not null && !_revision4BasinSurfaceTask.IsCompleted) break;
            if (BasinRevision == 5 && _revision5BasinSurfaceTask is not null && !_revision5BasinSurfaceTask.IsCompleted) break;
            if (BasinRevision == 6 && _basinSurfaceTask is not null && !_basinSurfaceTask.IsCompleted) break;
            // Support work runs first. Each step is timed so that the longest single step is
            // recorded.
            if (!_support.Terminal) { var stepStart=System.Diagnostics.Stopwatch.GetTimestamp(); _support.Step(); _constructionSteps++; _maxConstructionStepMs=Math.Max(_maxConstructionStepMs,(System.Diagnostics.Stopwatch.GetTimestamp()-stepStart)*1000.0/System.Diagnostics.Stopwatch.Frequency); continue; }
            if (Preview) break;
            // If the support work ended in any phase other than complete, no districts are built.
            if (_support.Phase != PreparationPhase.Complete) break;
            RequestDistrict(0);
            PreparationWork? work2 = null;
            // Round-robin search starting at _cursor. With _cursor 7, where district 7 is terminal
            // and 8 was never requested, a pending district 0 is chosen and _cursor becomes 1.
            for (int i = 0; i < 9; i++)
            {
                int candidate = (_cursor + i) % 9;
                if (_districts.TryGetValue(candidate, out var d) && !d.Terminal)
                {
                    work2 = d;
                    _cursor = (candidate + 1) % 9;
                    break;
                }
            }
            if (work2 is null) break;
            work2.Step();
        }
    }
    /// <summary>
    /// Ordered build for the shared realm. The first action checks that the native prefabs exist
    /// and creates the ground materials, and the later actions depend on those materials.
    /// </summary>
    private IEnumerable<System.Action> BuildSupport()
    {
        yield return () => { foreach (string name in new[] { "stone_wall_2x1", "stone_floor_2x2", "stone_pillar", "Rock_4", "FirTree", "Bush01" }) if (PrefabManager.Instance.GetPrefab(name) is null) throw new System.InvalidOperationException("Shared realm requires native piece " + name); _ground = Ground(new Color(.30f, .36f, .22f), new Color(.40f, .43f, .28f), "realm soil"); _sand = Ground(new Color(.56f, .46f, .29f), new Color(.68f, .58f, .39f), "realm sand"); _snow = Ground(new Color(.79f, .84f, .86f), new Color(.96f, .97f, .98f), "realm snow"); _stone = Ground(new Color(.27f, .29f, .28f), new Color(.43f, .44f, .40f), "realm masonry"); _cave = Ground(new Color(.15f, .17f, .18f), new Color(.27f, .28f, .29f), "realm cave rock"); };
        for (int x = -512; x < 512; x += 64)
            for (int z = -512; z < 512; z += 64)
            {
                // For-loop variables are shared across iterations. Without these copies, every
                // deferred lambda would see the final x and z.
                int X = x, Z = z;
                // A chunk is skipped when its centre is more than 550 from the origin. Chunk (448,
                // 448) has its centre at (480, 480), distance 679, and is skipped. Chunk (448,
                // -32) has its centre at (480, 0), distance 480, and is kept.
                if (new Vector2(x + 32, z + 32).magnitude > 550)
                    continue;
                yield return () => BuildGroundChunk(X, Z, 64);
            }
        foreach (var cave in BuildCaves()) yield return cave;
        yield return BuildLake;
        yield return () => BuildWaterBody(new(295, 14, -105), new(19, 205));
        yield return () => BuildWaterBody(new(295, -10, -226), new(30, 30));
        yield return BuildFalls;
        // Runs last so physics sees the transforms of every collider created above.
        yield return () => Physics.SyncTransforms();
    }
    private Material Ground(Color low, Color high, string name)
    {
        // The noise seed depends only on the name's length, so each material's pattern is the same
        // on every run.
        var pixels = new Color32[64 * 64]; var r = new System.Random(name.Length * 321);
        for (int i = 0; i < pixels.Length; i++) pixels[i] = Color.Lerp(low, high, (float)r.NextDouble());
        var t = new Texture2D(64, 64, TextureFormat.RGBA32, false) { name = name, wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Bilinear };
        // Apply(false, true) uploads the pixels without mipmaps and releases the CPU copy, so the
        // texture can no longer be read back.
        t.SetPixels32(pixels); t.Apply(false, true); _textures.Add(t);
        var m = _scenery.GroundMaterial(t, 1); m.name = name; _materials.Add(m); return m;
    }
    private void BuildGroundChunk(int x, int z, int size)
    {
        // A 17×17 vertex grid forms 16×16 cells. With size 64, vertices are 4 units apart.
        var vertices = new Vector3[17 * 17]; var uv = new Vector2[17 * 17]; var colours = new Color[17 * 17];
        var triangles = new List<int>();
        for (int iz = 0; iz <= 16; iz++)
            for (int ix = 0; ix <= 16; ix++)
            {
                int i = iz * 17 + ix; float px = x + ix * size / 16f, pz = z + iz * size / 16f;
                vertices[i] = new(px, SharedRealmLayout.Height(px, pz), pz); uv[i] = new Vector2(px, pz) * .17f; colours[i] = Color.white;
            }
        for (int z2 = 0; z2 < 16; z2++)
            for (int x2 = 0; x2 < 16; x2++)
            {
                // The cell centre is the midpoint of opposite corners i and i+18. Cells centred
                // beyond radius 499 or inside a cave mouth are left open.
                int i = z2 * 17 + x2; var centre = (vertices[i] + vertices[i + 17 + 1]) * .5f; var centrePoint = new Vector2(centre.x, centre.z);
                if (centrePoint.magnitude > 499 || CaveMouth(centre.x, centre.z)) continue;
                triangles.AddRange([i, i + 17 + 1, i + 1, i, i + 17, i + 17 + 1]);
            }
        // A chunk with every cell cut gets no mesh and no object.
        if (triangles.Count == 0) return;
        var mesh = new Mesh { name = "Beyond realm supported terrain chunk", vertices = vertices, triangles = triangles.ToArray(), uv = uv, colors = colours };
        mesh.RecalculateNormals(); mesh.RecalculateBounds();
        var chunkCentre = new Vector3(x + 32, 0, z + 32);
        // The material is chosen from the district at the chunk centre: 6 or 7 get snow, 1 gets
        // sand, 8 gets masonry, and any other gets soil.
        int district = SharedRealmLayout.DistrictAt(chunkCentre.x, SharedRealmLayout.Height(chunkCentre.x, chunkCentre.z), chunkCentre.z);
        ObjectMesh("terrain " + x + " " + z, mesh, district is 6 or 7 ? _snow : district == 1 ? _sand : district == 8 ? _stone : _ground, true);
    }
    /// <summary>
    /// A mouth is a box reaching 9 to either side in x and 10 in z around the first point of each
    /// cave route.
    /// </summary>
    private static bool CaveMouth(float x, float z)
    {
        foreach (var route in SharedRealmLayout.Caves)
        { var mouth = route[0]; if (Math.Abs(x - mouth.X) < 9 && Math.Abs(z - mouth.Z) < 10) return true; }
        return false;
    }
    /// <summary>
    /// Records the mesh in _meshes, places the object on the static_solid layer, and adds a mesh
    /// collider only when collision is requested. A materials array, when given, replaces the
    /// single material.
    /// </summary>
    private GameObject ObjectMesh(string name, Mesh mesh, Material material, bool collision, Transform parent = null, Material[] materials = null)
    {
        _meshes.Add(mesh);
        var ob = new GameObject("Beyond realm " + name);
        ob.transform.SetParent(parent ?? _root.transform, false);
        ob.layer = LayerMask.NameToLayer("static_solid");
        ob.AddComponent<MeshFilter>().sharedMesh = mesh;
        ob.AddComponent<MeshRenderer>().sharedMaterials = materials ?? [material];
        if (collision) { var c = ob.AddComponent<MeshCollider>(); c.sharedMesh = mesh; c.contactOffset = .005f; }
        return ob;
    }
    private void Block(string name, Vector3 center, Vector3 size, Material material, Transform parent = null)
    {
        var b = new CanyonLayout.Builder(); b.Box(center, size); ObjectMesh(name, b.Build(name), material, true, parent);
    }
    /// <summary>
    /// Every segment of a route except the last becomes a tube. The last segment is cut into pieces
    /// about 5 long, so a length of 23 gives 5 pieces of 4.6. Each piece becomes a floor if its
    /// midpoint is inside a cave room, and a tube otherwise.
    /// </summary>
    private IEnumerable<System.Action> BuildCaves()
    {
        for (int routeId = 0; routeId < SharedRealmLayout.Caves.Length; routeId++)
        {
            var route = SharedRealmLayout.Caves[routeId];
                for (int i = 1; i < route.Length; i++)
                {
                    var a = V(route[i-1]); var b = V(route[i]);
                    if (i < route.Length - 1) { yield return () => CaveTube(a, b, 10, 11); continue; }
                    int count = Mathf.CeilToInt(Vector3.Distance(a,b)/5);
                    for (int part = 0; part < count; part++)
                    {
                        var from = Vector3.Lerp(a,b,part/(float)count); var to = Vector3.Lerp(a,b,(part+1)/(float)count);
                        var middle = (from + to) / 2;
                        bool room = InsideCaveRoom(middle);
                        yield return () => { if (room) CaveFloor(from, to, 10); else CaveTube(from, to, 10, 11); };
                    }
                    if (routeId is 1 or 2)
                    {
                        // The slope is the rise per horizontal unit along x and z. For delta (30,
                        // 6, 40) the denominator is 2500 and the slope is (0.072, 0.096), and
                        // 0.072·30 + 0.096·40 = 6 recovers the full rise.
                        var center = Vector3.Lerp(a, b, .5f); var delta = b - a; var denominator = new Vector2(delta.x, delta.z).sqrMagnitude;
                        var slope = new Vector2(delta.x * delta.y / denominator, delta.z * delta.y / denominator);
                        yield return () => CaveRoom(center, new(40,40), slope);
                    }
                }
        }
        yield return () => { var c = V(SharedRealmLayout.Districts[5].Center); Block("cave chamber floor", c - Vector3.up, new(50,2,45), _cave); Block("cave chamber roof", c + Vector3.up*15, new(52,5,48), _cave); Block("upper cave gallery", c + new Vector3(-17,6.5f,0), new(9,1,34), _stone); };
        // Sixteen steps rise from -0.5 to 6.5 in steps of 7/15 while advancing 1.1 in z each. The
        // last step therefore sits at the height of the upper gallery.
        for (int step = 0; step < 16; step++) { int i = step; yield return () => Block("gallery incline", V(SharedRealmLayout.Districts[5].Center)+new Vector3(-15,7*(i/15f)-.5f,-31+i*1.1f), new(9,1.3f,1.3f), _stone); }
        // For each mouth, the sideways direction is perpendicular to the first segment in the
        // horizontal plane. Two rocks sit 16 to either side, sunk 7, and a third lies 9 above the
        // mouth.
        foreach (var route in SharedRealmLayout.Caves) { var mouth = V(route[0]); var outside = Vector3.Cross(Vector3.up, V(route[1]) - mouth).normalized; yield return () => Lantern(_root.transform, mouth + Vector3.up * 3); yield return () => _scenery.Place(_root.transform, "Rock_4", Origin + mouth + outside * 16 - Vector3.up*7, new(18,24,18), 31); yield return () => _scenery.Place(_root.transform, "Rock_4", Origin + mouth - outside * 16 - Vector3.up*7, new(18,24,18), 137); yield return () => _scenery.Place(_root.transform, "Rock_4", Origin + mouth+Vector3.up*9, new(44,12,16), 71); }
        yield return () => Lantern(_root.transform, V(SharedRealmLayout.Districts[5].Center) + new Vector3(-17, 11, 0));
    }
    /// <summary>
    /// These boxes match the rooms built in BuildCaves: the chamber around district 5, and boxes 17
    /// to either side inside the 40×40 rooms at the midpoints of the last segments of routes 1 and
    /// 2. Last-segment pieces of any route that fall inside them become floors.
    /// </summary>
    private static bool InsideCaveRoom(Vector3 p)
    {
        var cave = V(SharedRealmLayout.Districts[5].Center);
        if (Math.Abs(p.x - cave.x) < 23 && Math.Abs(p.z - cave.z) < 20) return true;
        for (int route = 1; route <= 2; route++)
        {
            var branch = SharedRealmLayout.Caves[route];
            var middle = Vector3.Lerp(V(branch[^2]), V(branch[^1]), .5f);
            if (Math.Abs(p.x - middle.x) < 17 && Math.Abs(p.z - middle.z) < 17) return true;
        }
        return false;
    }
}
