/*
 * Builds and tears down the static scenery of the Beyond realm in Unity: an entrance stone and
 * gate in the world, up to four arena slots per floor with their shops, a shared trader refuge,
 * and player-owned island services that wait on a reset epoch. Heavy construction is written as
 * iterators of actions wrapped in PreparationWork objects. TickPreparation and
 * TickSharedHubPreparation advance these a few steps per frame under a time budget, while
 * _buildingRoot names the parent that Box, MeshObject, Portal and Visual attach to. Layouts are
 * keyed by floor * 4 + slot, and numbered-floor ground assets are shared per floor and trimmed
 * when idle. Every mesh, material and texture created is recorded so Dispose can destroy it, and
 * Build must run before layouts, the stone or the shared hub can be requested.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Beyond.Core;
using Beyond.Plugin.Integration;
using Jotunn.Managers;
using Splatform;
using UnityEngine;
using Diagnostics = System.Diagnostics;

namespace Beyond.Plugin.World {
/// <summary>
/// Owns the static-world root and everything under it; Dispose releases all of it and returns the
/// instance to the not-Ready state, after which Build may run again.
/// </summary>
internal sealed class TrialWorld : IDisposable {
    #region Backdrop art

    /// <summary>
    /// Three broken-stone mesh variants, indexed 0..2 by TrialStone.Variant; variant 2 is also
    /// reused, flattened, for the ember markers.
    /// </summary>
    private readonly Mesh[] _trialStones = new Mesh[3];
    /// <summary>
    /// Floor-0 arena materials made by TrialArtSteps: private copies of the natural material for
    /// ground and stone, and an unlit colour material for the embers; each is registered in
    /// _materials so Dispose destroys it.
    /// </summary>
    private Material _trialGround, _trialStone, _trialEmber;
    private Mesh _trialBackdrop;

    /// <summary>
    /// Single shared preparation of the floor-0 art, created lazily by the first floor-0 layout's
    /// Construct; any later floor-0 layout steps this same work instead of starting another.
    /// </summary>
    private PreparationWork _trialArtWork;

    /// <summary>
    /// Yields one main-thread action at a time and relies on each yielded action being run before
    /// the iterator is resumed, because the polling condition reads pixels, which is only assigned
    /// inside the first action. Ground pixels are computed on a worker thread while empty actions
    /// poll for completion; the remaining steps create textures, materials and meshes, which Unity
    /// requires on the main thread.
    /// </summary>
    private IEnumerable<Action> TrialArtSteps() {
        // Cancelling in finally reaches the background task both when the steps complete and when
        // the enumerator is disposed before finishing.
        using (CancellationTokenSource cancellation = new()) {
            try {
                Task<byte[]> pixels = null;
                CancellationToken token = cancellation.Token;
                // The token goes both to Task.Run and to the generator, so cancellation can stop
                // the task before it starts or, where the generator observes the token, while it
                // runs.
                yield return delegate { pixels = Task.Run(() => TrialArenaArt.Ground(token), token); };
                while (!pixels.IsCompleted) yield return delegate { };
                // The rift stone texture and the natural material are each prepared in their own
                // step before being copied below, spreading the cost over separate ticks.
                yield return delegate { _scenery.PrepareRiftStoneTexture(); };
                yield return delegate { _scenery.RiftNaturalMaterial(true, false); };
                yield return delegate {
                    // A 1024 x 1024 RGBA32 texture needs 4,194,304 bytes for mip level 0, which is
                    // what SetPixelData takes from the generated array; Apply then builds the
                    // lower mipmaps.
                    Texture2D ground = new(1024, 1024, TextureFormat.RGBA32, true) {
                        name = "Beyond Trial worn charcoal ground" };
                    ground.wrapMode = TextureWrapMode.Clamp;
                    ground.filterMode = FilterMode.Trilinear;
                    ground.anisoLevel = 4;
                    _textures.Add(ground);
                    // GetResult rethrows any exception from the worker task here on the main
                    // thread, so a failed generation fails this preparation step.
                    ground.SetPixelData(pixels.GetAwaiter().GetResult(), 0);
                    // makeNoLongerReadable frees the CPU-side copy after upload, so the texture
                    // can no longer be read or rewritten from script.
                    ground.Apply(updateMipmaps: true, makeNoLongerReadable: true);
                    // Private copy: the shared natural material is not mutated.
                    _trialGround = new Material(_scenery.RiftNaturalMaterial(true, false)) {
                        name = "Beyond Trial opaque ground", mainTexture = ground };
                    // Where the shader has a moss layer, that layer samples the same trial ground
                    // texture as the main texture.
                    if (_trialGround.HasProperty("_MossTex")) _trialGround.SetTexture("_MossTex", ground);
                    _materials.Add(_trialGround);
                    // Keep rock markings tied to the island rather than dragging across the moving player.
                    Vector2[] uv = new Vector2[_island.vertexCount];
                    // Planar UVs from local X and Z: dividing by 100 stretches one texture tile
                    // across the 100 m diameter, so x = -50 gives u = 0, x = 0 gives 0.5, and the
                    // lower ring at radius 45 spans 0.05 to 0.95. Tangents depend on UVs, so they
                    // are recalculated after the UVs change.
                    Vector3[] verts = _island.vertices;
                    for (int i = 0; i < uv.Length; i++) uv[i] = new Vector2((verts[i].x + Radius) / 100f,
                        (verts[i].z + Radius) / 100f);
                    _island.uv = uv;
                    _island.RecalculateTangents();
                };
                yield return delegate {
                    _trialStone = new Material(_scenery.RiftNaturalMaterial(true, false)) {
                        name = "Beyond Trial weathered charcoal stone" };
                    // Only shaders with a _Color property get the grey tint, since Material.color
                    // writes that property.
                    if (_trialStone.HasProperty("_Color"))
                        _trialStone.color = new Color(0.47f, 0.46f, 0.49f, 1f);
                    _materials.Add(_trialStone);
                    // Embers use the shared unlit material in their colour.
                    _trialEmber = MaterialFor(new Color(0.64f, 0.17f, 0.035f, 1f));
                };
                yield return delegate {
                    _trialBackdrop = TrialMesh(TrialArenaArt.Backdrop(), "Trial continuous outside rock");
                };
                // Each variant gets its own step; the loop variable is copied into captured
                // because a for-loop variable is shared by every closure, and each delegate must
                // build its own index.
                for (int variant = 0; variant < 3; variant++) {
                    int captured = variant;
                    yield return delegate {
                        _trialStones[captured] = TrialMesh(TrialArenaArt.Stone(captured),
                            "Trial broken stone " + captured);
                    };
                }
            } finally { cancellation.Cancel(); }
        }
    }

    /// <summary>
    /// Converts a flat TrialArtMesh into a Unity mesh. Vertices are packed three floats per vertex
    /// and Uv two per vertex, so a 30-float vertex array yields 10 vertices and reads 20 UV floats.
    /// The mesh is registered in _meshes so Dispose destroys it.
    /// </summary>
    private Mesh TrialMesh(TrialArtMesh data, string name) {
        Vector3[] vertices = new Vector3[data.Vertices.Length / 3];
        Vector2[] uv = new Vector2[vertices.Length];
        for (int i = 0; i < vertices.Length; i++) {
            vertices[i] = new Vector3(data.Vertices[i * 3], data.Vertices[i * 3 + 1],
                data.Vertices[i * 3 + 2]);
            uv[i] = new Vector2(data.Uv[i * 2], data.Uv[i * 2 + 1]);
        }
        // Normals, bounds and tangents are derived here from positions, triangles and UVs, so the
        // art data carries only geometry and UVs.
        Mesh mesh = new() { name = name, vertices = vertices, uv = uv, triangles = data.Triangles };
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        mesh.RecalculateTangents();
        _meshes.Add(mesh);
        return mesh;
    }

    /// <summary>
    /// Places the floor-0 backdrop around an arena centre, one object per step, with no colliders.
    /// It reads the meshes and materials made by TrialArtSteps, so Construct runs it only after
    /// that work has reached Ready.
    /// </summary>
    private IEnumerable<Action> TrialScenerySteps(Vector3 arena) {
        yield return delegate {
            MeshObject("Trial continuous rocky horizon", arena, _trialBackdrop, _trialStone, false);
        };
        foreach (TrialStone stone in TrialArenaArt.Stones()) {
            TrialStone placement = stone;
            yield return delegate {
                // The horizontal distance from the arena centre selects the backdrop height at
                // that radius, and the stone is then placed 0.6 m below that height.
                float distance = Mathf.Sqrt(placement.X * placement.X + placement.Z * placement.Z);
                GameObject broken = MeshObject("Trial broken perimeter stone",
                    arena + new Vector3(placement.X,
                        TrialArenaArt.BackdropHeight(distance) - 0.6f, placement.Z),
                    _trialStones[placement.Variant], _trialStone, false);
                broken.transform.rotation = Quaternion.Euler(0f, placement.Yaw, 0f);
                // Non-uniform scale fits the shared variant mesh to each placement's width, height
                // and depth.
                broken.transform.localScale = new Vector3(placement.Width, placement.Height,
                    placement.Depth);
            };
        }
        // Four ember markers sit at 45°, 135°, 225° and 315°, 47 m from the centre. Marker 0 gives
        // sin 45° * 47 ≈ 33.2, placing it at about (33.2, 0.025, 33.2) relative to the arena, just
        // above the island surface at y 0. Each flattened stone's yaw is varied by captured * 71°.
        for (int marker = 0; marker < 4; marker++) {
            int captured = marker;
            yield return delegate {
                float angle = (captured * 90 + 45) * Mathf.Deg2Rad;
                Vector3 emberPosition = arena + new Vector3(Mathf.Sin(angle) * 47f, 0.025f,
                    Mathf.Cos(angle) * 47f);
                GameObject ember = MeshObject("Trial amber embers", emberPosition,
                    _trialStones[2], _trialEmber, false);
                ember.transform.localScale = new Vector3(0.85f, 0.13f, 0.7f);
                ember.transform.rotation = Quaternion.Euler(0f, captured * 71f, 0f);
                // Each ember carries a 7 m point light; LightShadows.None means none of the four
                // cast shadows.
                Light light = ember.AddComponent<Light>();
                light.type = LightType.Point;
                light.color = new Color(1f, 0.39f, 0.1f);
                light.range = 7f;
                light.intensity = 0.65f;
                light.shadows = LightShadows.None;
            };
        }
    }
    #endregion

    /// <summary>
    /// World position of the entrance stone. Build sets it first, and ConfirmStone updates it only
    /// after the confirmed object is fully built.
    /// </summary>
    public Vector3 Stone { get; private set; }
    /// <summary>
    /// Floor used by Arena, Shop, IsArena(p) and SetGates; changed only through SelectSlot and
    /// reset to 0 by Dispose.
    /// </summary>
    public int SelectedFloor { get; private set; }
    /// <summary>
    /// Layouts keyed by floor * 4 + slot, so slot 2 on floor 3 is key 14, and key / 4 and key % 4
    /// recover 3 and 2. This decoding works only because slots are restricted to 0..3.
    /// </summary>
    private readonly Dictionary<int, Layout> _layouts = new();
    /// <summary>
    /// Ground asset sets for numbered floors, keyed by floor alone, so every slot on a floor shares
    /// one set.
    /// </summary>
    private readonly Dictionary<int, GroundAssets> _grounds = new();
    /// <summary>
    /// Every material, mesh and texture created here is recorded in these lists, and Dispose
    /// destroys each one; entries are removed individually only when TrimUnusedGrounds frees a
    /// ground.
    /// </summary>
    private readonly List<Material> _materials = new();
    private readonly List<Mesh> _meshes = new();
    private readonly List<Texture2D> _textures = new();
    private readonly CosmicPortalAssets _portalArt = new();
    /// <summary>
    /// Scratch list rebuilt by TickPreparation on each tick; its capacity of 8 matches the layout
    /// limit in RequestLayout.
    /// </summary>
    private readonly List<Layout> _pendingBuilds = new(8);
    private readonly Pov67IslandReset _pov67IslandReset = new();
    /// <summary>
    /// Island radius in metres; it is also the offset used in the island UV formula.
    /// </summary>
    public const float Radius = 50f;
    private GameObject _root;
    private NativeScenery _scenery, _floorScenery;
    private TraderRefuge _refuge;
    private RubyTraderAssets _rubyAssets;
    /// <summary>
    /// Parent override for everything Box, MeshObject, Portal and Visual create; null means _root.
    /// Callers set it around construction steps and restore it in finally, so later objects never
    /// land under a layout that has since been released.
    /// </summary>
    private GameObject _buildingRoot;
    private Mesh _island, _boundary, _canyonBoundary, _roundBoundary;
    private Material _rock;
    private GameObject _gate, _stoneRoot;
    private Vector3 _baseArena, _baseShop;
    private int _selectedSlot;
    /// <summary>
    /// Counter stamped onto GroundAssets.Used each time a layout uses a ground, giving
    /// TrimUnusedGrounds a least-recently-used order.
    /// </summary>
    private long _assetUse;
    /// <summary>
    /// Round-robin position kept across TickPreparation calls, so the layout stepped first is not
    /// always the same one when the budget runs out.
    /// </summary>
    private int _buildCursor;
    /// <summary>
    /// The shared trader refuge's layout; it is kept apart from _layouts and does not count toward
    /// its limit of eight.
    /// </summary>
    private Layout _sharedHub;
    private bool _sharedHubSeerReady;
    /// <summary>
    /// Created lazily by PreparePov6IslandServices and dropped by DisposeSharedHub.
    /// </summary>
    private Pov6IslandServices _pov6IslandServices;
    /// <summary>
    /// Set once the reset epoch has been passed to Pov6IslandTransactions; the readiness checks
    /// below require it, so nothing uses the epoch before it is selected.
    /// </summary>
    private bool _pov6IslandEpochSelected;
    /// <summary>
    /// Positions are base plus slot offset plus floor offset; for example, slot 1 on floor 0 is the
    /// base arena shifted 512 m along X, plus whatever FloorCatalog gives floor 0.
    /// </summary>
    public Vector3 Arena => ArenaAt(_selectedSlot, SelectedFloor);
    public Vector3 Shop => ShopAt(_selectedSlot, SelectedFloor);
    public Vector3 ArenaAt(int slot, int floor = 0) => _baseArena + SlotOffset(slot) + FloorOffset(floor);
    public Vector3 ShopAt(int slot, int floor = 0) => _baseShop + SlotOffset(slot) + FloorOffset(floor);
    /// <summary>
    /// The trader stands 2.5 m along +Z from the shop origin.
    /// </summary>
    public Vector3 TraderAt(int slot, int floor = 0) => ShopAt(slot, floor) + new Vector3(0,0,2.5f);
    /// <summary>
    /// Floor 0 enters 2 m above the arena centre; numbered floors take their entry offset from
    /// NumberedFloorLayout.
    /// </summary>
    public Vector3 EntryAt(int slot, int floor = 0) => ArenaAt(slot, floor) +
        (floor > 0 ? NumberedFloorLayout.EntryOffset(floor) : Vector3.up * 2);
    /// <summary>
    /// Floor 0's shop gate is 8 m along +Z from the arena centre; numbered floors use
    /// NumberedFloorLayout's offset.
    /// </summary>
    public Vector3 ShopGateAt(int slot, int floor = 0) => ArenaAt(slot, floor) +
        (floor > 0 ? NumberedFloorLayout.ShopGateOffset(floor) : new Vector3(0, 0, 8));
    /// <summary>
    /// SlotOffset throws for a slot outside 0..3, and FloorOffset passes the floor through
    /// FloorCatalog. Both run before any assignment, so a throw leaves the current selection
    /// unchanged.
    /// </summary>
    public void SelectSlot(int slot, int floor = 0) {
        SlotOffset(slot); FloorOffset(floor); _selectedSlot = slot; SelectedFloor = floor;
    }
    /// <summary>
    /// FloorCatalog returns a horizontal pair that becomes X and Z; floors are never shifted
    /// vertically here.
    /// </summary>
    private static Vector3 FloorOffset(int floor) { var o = FloorCatalog.LayoutOffset(floor); return new(o.Item1, 0, o.Item2); }
    /// <summary>
    /// Slots are laid out along +X in 512 m steps, so slot 3 is 1,536 m from slot 0; any other slot
    /// value throws.
    /// </summary>
    private static Vector3 SlotOffset(int slot) {
        if (slot is < 0 or >= 4) throw new ArgumentOutOfRangeException(nameof(slot));
        // 512 m separates circular arenas and their trader/exit annexes.
        return new Vector3(slot * 512, 0, 0);
    }
    public Vector3 GatePosition { get; private set; }
    /// <summary>
    /// A local player standing in the shared hub is served by the hub's trader; otherwise the
    /// selected slot's own trader spot is returned.
    /// </summary>
    public Vector3 TraderPosition => Player.m_localPlayer != null &&
        SharedTraderHubSpace.Contains(Player.m_localPlayer.transform.position)
        ? SharedTraderHubSpace.Trader
        : Shop + new Vector3(0, 0, 2.5f);
    /// <summary>
    /// True from the moment Build creates the root until Dispose clears it.
    /// </summary>
    public bool Ready => _root != null;
    public bool StoneReady => _stoneRoot != null;
    /// <summary>
    /// Throws when Build has not run or Dispose has cleared the scenery.
    /// </summary>
    internal NativeScenery SharedScenery => _scenery ??
        throw new InvalidOperationException("Beyond static templates are not ready.");

    /// <summary>
    /// The single-argument forms test the selected slot and floor; only IsShop(p) also counts the
    /// shared trader hub.
    /// </summary>
    public bool IsArena(Vector3 p) => IsArena(p, _selectedSlot, SelectedFloor);
    public bool IsShop(Vector3 p) => SharedTraderHubSpace.Contains(p) || IsShop(p, _selectedSlot, SelectedFloor);
    /// <summary>
    /// Always false before Build. Floor 0 is a cylinder 53 m in radius, 3 m beyond the 50 m island,
    /// reaching 25 m above and below the arena centre: a point 52 m out and 10 m up counts, one 54
    /// m out does not. Numbered floors defer to NumberedArenaBoundary with arena-relative
    /// coordinates.
    /// </summary>
    public bool IsArena(Vector3 p, int slot, int floor = 0) {
        Vector3 arena = ArenaAt(slot, floor);
        if (Ready) {
            if (floor <= 0) {
                Vector2 flat = new(p.x - arena.x, p.z - arena.z);
                return flat.sqrMagnitude < 53 * 53 && Math.Abs(p.y - arena.y) < 25;
            }
            return NumberedArenaBoundary.Contains(floor, p.x - arena.x, p.y - arena.y, p.z - arena.z);
        }
        return false;
    }
    /// <summary>
    /// Tests the shop footprint in shop-relative coordinates; false before Build.
    /// </summary>
    public bool IsShop(Vector3 p, int slot, int floor = 0) {
        Vector3 shop = ShopAt(slot, floor);
        return Ready && ShopFootprint.Contains(p.x - shop.x, p.y - shop.y, p.z - shop.z);
    }
    /// <summary>
    /// A point is in Beyond when it lies in the shared hub or in an arena or shop of a layout that
    /// currently exists.
    /// </summary>
    public bool IsBeyond(Vector3 p) => TryFloorAt(p, out _);
    /// <summary>
    /// True where any slot's arena or shop of any floor 0..20 stands or can stand, laid out or
    /// not, so nothing is built where a layout may later appear.
    /// </summary>
    internal bool IsBuildingArea(Vector3 p) {
        // Checks every floor 0..20 and slot 0..3, 84 pairs, whether or not a layout exists for
        // them. It still returns false before Build, because IsArena and IsShop do.
        for (int floor = 0; floor <= 20; floor++)
            for (int slot = 0; slot < 4; slot++)
                if (IsArena(p, slot, floor) || IsShop(p, slot, floor)) return true;
        return false;
    }
    /// <summary>
    /// Classifies p for external callers. The shared hub is checked first, leaving floor and slot
    /// at -1; then existing layouts are checked in dictionary order, returning the first whose
    /// arena or shop contains p. Floor-0 arenas report PrimaryArena, others NumberedArena, and a
    /// slot's own shop reports TraderRefuge with its floor and slot.
    /// </summary>
    internal bool TryGetApiArea(Vector3 p, out Beyond.Api.BeyondArea area, out int floor, out int slot) {
        // These defaults are what callers receive when nothing matches.
        area = Beyond.Api.BeyondArea.Outside; floor = slot = -1;
        if (SharedTraderHubSpace.Contains(p)) { area = Beyond.Api.BeyondArea.TraderRefuge; return true; }
        foreach (int key in _layouts.Keys) {
            // Decodes a key written as floor * 4 + slot.
            int candidateFloor = key / 4, candidateSlot = key % 4;
            if (IsArena(p, candidateSlot, candidateFloor)) area = candidateFloor == 0 ?
                Beyond.Api.BeyondArea.PrimaryArena : Beyond.Api.BeyondArea.NumberedArena;
            else if (IsShop(p, candidateSlot, candidateFloor)) area = Beyond.Api.BeyondArea.TraderRefuge;
            else continue;
            floor = candidateFloor; slot = candidateSlot; return true;
        }
        return false;
    }
    /// <summary>
    /// Same search as TryGetApiArea without the area: the shared hub reports floor 20, otherwise
    /// the first existing layout containing p gives its floor, and no match gives -1.
    /// </summary>
    public bool TryFloorAt(Vector3 p, out int matchedFloor) {
        if (SharedTraderHubSpace.Contains(p)) { matchedFloor = 20; return true; }
        foreach (int key in _layouts.Keys) {
            int scanFloor = key / 4;
            int candidateSlot = key % 4;
            if (IsArena(p, candidateSlot, scanFloor) || IsShop(p, candidateSlot, scanFloor)) {
                matchedFloor = scanFloor;
                return true;
            }
        }
        matchedFloor = -1;
        return false;
    }

    /// <summary>
    /// Creates the static world once. If already Ready, it only confirms the stone when
    /// entrancePlaced is true and ignores the other positions. Any exception while building
    /// disposes everything and rethrows, leaving the instance not Ready so Build can be called
    /// again.
    /// </summary>
    public void Build(Vector3 stone, Vector3 arena, Vector3 shop, Vector3 legacyShop,
        bool entrancePlaced = true) {
        if (Ready) {
            if (entrancePlaced) ConfirmStone(stone);
            return;
        }
        Stone = stone;
        // The entrance gate starts 4 m along +X from the stone; SetEntrance can move it later.
        GatePosition = stone + new Vector3(4, 0, 0);
        _baseArena = arena;
        _baseShop = shop;
        // _root is assigned before the try, so Ready is already true inside it, which
        // RequestSharedHub depends on.
        _root = new GameObject("mellarel.beyond.static-world");
        try {
            // Headless servers get a null material, which makes Box drop the renderer and keep
            // only colliders.
            Material decor = ServerPresentation.Headless
                ? null : MaterialFor(new Color(0.16f, 0.13f, 0.21f), lit: true);
            // The same colour material serves as _rock for the stone fallback and as the legacy
            // floor's material.
            Material wall = _rock = decor;
            _gate = Portal(GatePosition, InteractionKind.Gate);
            _island = IslandMesh(); _boundary = BoundaryMesh();
            // _scenery serves the trial arena and the refuge, and _floorScenery the numbered
            // floors; the two are built with opposite constructor flags.
            _scenery = new NativeScenery(_root.transform, false);
            _floorScenery = new NativeScenery(_root.transform, true);
            _refuge = new TraderRefuge(_scenery);
            // Starts the shared hub's preparation, which TickSharedHubPreparation advances later.
            RequestSharedHub();
            _canyonBoundary = CanyonLayout.PerimeterMesh();
            _roundBoundary = AdvancedFloorLayout.RoundBoundary();
            // These meshes are registered so Dispose destroys them.
            _meshes.AddRange(new[] { _island, _boundary, _canyonBoundary, _roundBoundary });
            // A 30 x 30 m, 2 m thick floor centred 1 m below legacyShop puts its top exactly at
            // legacyShop's height. It is added only when a legacy position was given and lies more
            // than 1 m from the current shop.
            if (legacyShop != Vector3.zero && Vector3.Distance(legacyShop, shop) > 1f)
                Box("legacy shop recovery floor", legacyShop - Vector3.up, new Vector3(30, 2, 30), wall);
            // Starts with the entrance gate hidden; no layout exits or shop gates exist yet.
            SetGates(false, false);
        } catch {
            Dispose();
            throw;
        }
        // Confirmation runs after the try, so an invalid stone position throws without disposing
        // the world that Build has just made.
        if (entrancePlaced) ConfirmStone(stone);
    }

    /// <summary>Makes a selected-but-unconsumed stone real.</summary>
    public void ConfirmStone(Vector3 stone) {
        // Returns at once if the stone already exists, and throws before Build. The new parts are
        // built inactive under their own object while _buildingRoot temporarily points at it, and
        // the previous parent is restored in finally.
        if (StoneReady) return;
        if (!Ready) throw new InvalidOperationException("Beyond world support is not initialized.");
        // A rejected placement must not have moved/confirmed the world.
        if (!PortalPlacement.Anchor(stone).Valid) throw new ArgumentOutOfRangeException(nameof(stone));
        // Building the object inactive keeps the half-made stone invisible until every part
        // succeeds. On any failure the whole object is destroyed, and Stone and _stoneRoot keep
        // their previous values.
        GameObject confirmed = new("mellarel.beyond.confirmed-stone");
        confirmed.SetActive(false);
        confirmed.transform.SetParent(_root.transform, false);
        GameObject parent = _buildingRoot;
        _buildingRoot = confirmed;
        try {
            // A 1.5 x 3.2 x 0.8 m interaction box centred 1.6 m up, so its base rests on the stone
            // position; its null material leaves it with colliders only.
            GameObject interaction = Box("stone interaction", stone + Vector3.up * 1.6f,
                new Vector3(1.5f, 3.2f, 0.8f), null, InteractionKind.Stone);
            GameObject visual = null;
            // Missing art is tolerated. An exception is logged, and a null result from Visual
            // (headless, or a missing prefab) leads to the fallback below.
            try { visual = Visual("StatueEvil", stone, false); } catch (Exception e) {
                Debug.LogWarning("Beyond optional stone art unavailable; interaction retained: " + e.Message);
            }
            // The fallback adds a renderer back to the interaction cube, whose MeshFilter is still
            // present, and paints it with _rock; on headless servers _rock is null and nothing is
            // added.
            if (visual == null && _rock) interaction.AddComponent<MeshRenderer>().sharedMaterial = _rock;
            confirmed.SetActive(true);
            Stone = stone;
            _stoneRoot = confirmed;
        } catch {
            UnityEngine.Object.Destroy(confirmed);
            throw;
        } finally { _buildingRoot = parent; }
    }

    /// <summary>
    /// Clears the refuge's failed-preparation state, then releases this slot's layouts on every
    /// other floor. The requested floor's layout is kept unless its preparation failed, in which
    /// case it is released too so RequestLayout starts it afresh; a kept layout makes RequestLayout
    /// return at once.
    /// </summary>
    public void PrepareFreeSlot(int slot, int floor) {
        _refuge.ResetFailedPreparation();
        for (int otherFloor = 0; otherFloor <= 20; otherFloor++) {
            if (otherFloor == floor && LayoutPhase(slot, floor) != PreparationPhase.Failed) continue;
            ReleaseLayout(slot, otherFloor);
        }
        RequestLayout(slot, floor);
    }

    /// <summary>
    /// Cancels the layout's work, disposes its water, and destroys its recovery support and root,
    /// then forgets the key; absent keys are ignored. Grounds left without any layout may then be
    /// trimmed.
    /// </summary>
    public void ReleaseLayout(int slot, int floor) {
        int key = floor * 4 + slot;
        if (!_layouts.TryGetValue(key, out Layout layout)) return;
        layout.Work.Dispose();
        layout.Water?.Dispose();
        if (layout.RecoverySupport) UnityEngine.Object.Destroy(layout.RecoverySupport);
        // Deactivating first hides the root immediately, because Object.Destroy only takes effect
        // at the end of the frame.
        if (layout.Root) { layout.Root.SetActive(false); UnityEngine.Object.Destroy(layout.Root); }
        _layouts.Remove(key);
        TrimUnusedGrounds();
    }

    /// <summary>
    /// Only non-server peers whose local player is outside Beyond drop their layouts, and only when
    /// the caller passes safe; releasing while standing in a layout would remove the colliders
    /// beneath the player.
    /// </summary>
    public void ReleaseGuestLayoutsOutside(bool safe) {
        if (!safe || ZNet.instance == null || ZNet.instance.IsServer() || Player.m_localPlayer == null ||
            IsBeyond(Player.m_localPlayer.transform.position)) return;
        // A guest may drop them only outside Beyond.
        for (int slot = 0; slot < 4; slot++)
            for (int floor = 0; floor <= 20; floor++) ReleaseLayout(slot, floor);
    }

    private Minimap _map;
    private Minimap.PinData _pin;
    /// <summary>
    /// Adds one "Beyond" icon pin at the stone once Build and ConfirmStone have run. When the game
    /// creates a new Minimap instance, the pin is removed from the old map and added to the new
    /// one; otherwise ??= keeps a single pin across calls.
    /// </summary>
    public void UpdateMapPin() {
        if (!Ready || !StoneReady || Minimap.instance == null) return;
        if (_map != Minimap.instance) {
            if (_map != null && _pin != null) _map.RemovePin(_pin);
            _map = Minimap.instance; _pin = null;
        }
        _pin ??= _map.AddPin(Stone, Minimap.PinType.Icon4, "Beyond", false, false, 0, new PlatformUserID());
    }

    /// <summary>
    /// admission toggles the entrance gate. The exit and shop gate are shown only on the selected
    /// slot and floor's layout and hidden on every other layout. Layouts without a private shop
    /// have no Exit and are skipped for it.
    /// </summary>
    public void SetGates(bool admission, bool shop, bool completedArena = false) {
        if (_gate) _gate.SetActive(admission);
        // Same floor * 4 + slot key as _layouts, built from the current selection.
        int selected = SelectedFloor * 4 + _selectedSlot;
        foreach (var pair in _layouts) {
            if (pair.Value.Exit) pair.Value.Exit.SetActive(shop && pair.Key == selected);
            if (pair.Value.ShopGate) pair.Value.ShopGate.SetActive(completedArena && pair.Key == selected);
        }
    }

    /// <summary>
    /// An invalid placement is ignored, leaving GatePosition and the gate unchanged; the gate
    /// object is centred 1.7 m up, as Portal places it.
    /// </summary>
    public void SetEntrance(Vector3 position, float yaw) {
        if (!PortalPlacement.Anchor(position, yaw).Valid) return;
        GatePosition = position;
        if (_gate) {
            _gate.transform.position = position + Vector3.up * 1.7f;
            _gate.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
        }
    }

    /// <summary>
    /// Lets other code build a portal under its own parent by swapping _buildingRoot for the call
    /// and restoring it even if Portal throws.
    /// </summary>
    internal GameObject BuildRealmPortal(Transform parent, Vector3 position, InteractionKind kind) {
        GameObject savedParent = _buildingRoot;
        _buildingRoot = parent.gameObject;
        try { return Portal(position, kind); }
        finally { _buildingRoot = savedParent; }
    }
    internal static Color PortalColor => new(0.48f, 0.22f, 1f);

    /// <summary>
    /// The portal interaction is a 2.5 x 3.4 x 0.5 m collider box centred 1.7 m up, so its base is
    /// at position. Exits get the return art and all other kinds the standard art.
    /// </summary>
    private GameObject Portal(Vector3 position, InteractionKind kind) {
        GameObject g = Box("portal interaction", position + Vector3.up * 1.7f, new Vector3(2.5f, 3.4f, 0.5f),
            null, kind);
        if (kind == InteractionKind.Exit)
            _portalArt.AttachReturn(g.transform);
        else
            _portalArt.Attach(g.transform);
        return g;
    }

    /// <summary>
    /// Creates a 1 m primitive cube, so scale is the full size, parented to _buildingRoot or _root.
    /// Interaction boxes go on the "piece" layer with a TrialInteractable of the given kind; plain
    /// boxes go on "static_solid". A null material removes the renderer so the cube is collision
    /// only.
    /// </summary>
    private GameObject Box(string name, Vector3 position, Vector3 scale, Material material, InteractionKind? kind = null) {
        GameObject g = GameObject.CreatePrimitive(PrimitiveType.Cube);
        g.name = "mellarel.beyond." + name;
        g.transform.SetParent((_buildingRoot ?? _root).transform);
        g.transform.position = position;
        g.transform.localScale = scale;
        g.layer = LayerMask.NameToLayer(kind.HasValue ? "piece" : "static_solid");
        g.GetComponent<BoxCollider>().contactOffset = 0.005f;
        // DestroyImmediate rather than Destroy, so the renderer is already gone if the caller adds
        // one back, as ConfirmStone does; Unity allows only one MeshRenderer per object.
        if (material == null) UnityEngine.Object.DestroyImmediate(g.GetComponent<MeshRenderer>());
        else g.GetComponent<MeshRenderer>().sharedMaterial = material;
        if (kind.HasValue) { var i = g.AddComponent<TrialInteractable>(); i.Kind = kind.Value; }
        return g;
    }
    /// <summary>
    /// Creates an empty object that gets a renderer only when a material is given and a
    /// MeshCollider only when collision is true, so one mesh can be instanced once for visuals and
    /// once for collision.
    /// </summary>
    private GameObject MeshObject(string name, Vector3 position, Mesh mesh,
        Material material, bool collision) {
        // The Contains check keeps a mesh shared by many objects from being listed, and so
        // destroyed, more than once.
        if (!_meshes.Contains(mesh)) _meshes.Add(mesh);
        GameObject g=new("mellarel.beyond."+name);
        g.transform.SetParent((_buildingRoot??_root).transform);
        g.transform.position=position;
        g.layer=LayerMask.NameToLayer("static_solid");
        if (material!=null) {
            g.AddComponent<MeshFilter>().sharedMesh=mesh;
            g.AddComponent<MeshRenderer>().sharedMaterial=material;
        }
        if (collision) { var c=g.AddComponent<MeshCollider>(); c.sharedMesh=mesh; c.contactOffset=0.005f; }
        return g;
    }
    /// <summary>
    /// Disc-topped island. Vertex 0 is the centre, 128 rim vertices lie at radius 50 on y 0, and
    /// 128 lower vertices lie at radius 45 with a depth cycling from -7 to -8.6 in 0.4 m steps (i %
    /// 5). Each segment adds one top fan triangle and two side triangles, 9 indices, hence the n *
    /// 9 capacity.
    /// </summary>
    private static Mesh IslandMesh() {
        const int n = 128;
        Vector3[] v = new Vector3[1 + n + n];
        List<int> tris = new(n * 9);
        v[0] = Vector3.zero;
        for (int i = 0; i < n; i++) {
            float angle = i * Mathf.PI * 2 / n;
            v[1 + i] = new Vector3(Mathf.Cos(angle) * Radius, 0, Mathf.Sin(angle) * Radius);
            v[1 + n + i] = new Vector3(Mathf.Cos(angle) * 45, -7 - i % 5 * .4f, Mathf.Sin(angle) * 45);
            // next wraps 127 back to 0, closing the ring.
            int next = (i + 1) % n;
            tris.AddRange(new[] {
                0, 1 + next, 1 + i,
                1 + i, 1 + next, 1 + n + i,
                1 + next, 1 + n + next, 1 + n + i });
        }
        return MakeMesh(v, tris.ToArray());
    }
    /// <summary>
    /// A wall of 128 quads at radius 49.8 m, from 1 m below to 23 m above the arena level. Each
    /// quad is written in both windings (12 indices), so the wall has faces pointing both inward
    /// and outward.
    /// </summary>
    private static Mesh BoundaryMesh() {
        const int n = 128;
        Vector3[] v = new Vector3[n * 2];
        List<int> tris = new();
        for (int i = 0; i < n; i++) {
            float angle = i * Mathf.PI * 2 / n;
            v[i * 2] = new Vector3(Mathf.Cos(angle) * 49.8f, -1, Mathf.Sin(angle) * 49.8f);
            v[i * 2 + 1] = v[i * 2] + Vector3.up * 24;
            int next = (i + 1) % n * 2, a = i * 2;
            tris.AddRange(new[] { a, next, a + 1, next, next + 1, a + 1, a + 1, next, a, a + 1, next + 1, next });
        }
        return MakeMesh(v, tris.ToArray());
    }
    /// <summary>
    /// Takes positions and triangles only, with no UVs; normals and bounds are recalculated. The
    /// island's UVs are added later by TrialArtSteps.
    /// </summary>
    private static Mesh MakeMesh(Vector3[] vertices, int[] indices) {
        var mesh = new Mesh { vertices = vertices, triangles = indices };
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }
    /// <summary>
    /// Instantiates a prefab as inert art. The copy is made under an inactive host, so its
    /// components do not start, then scripts, colliders, rigidbodies and audio are removed before
    /// it is moved under the build parent and activated. Returns null on headless servers or when
    /// the prefab is missing. The host is always destroyed; if anything throws first, the copy is
    /// still its child and is destroyed with it.
    /// </summary>
    private GameObject Visual(string name, Vector3 position, bool effectsOnly) {
        if (ServerPresentation.Headless) return null;
        var source = PrefabManager.Instance.GetPrefab(name);
        if (!source) return null;
        GameObject host = new("Beyond inactive visual staging");
        host.SetActive(false);
        try {
        var visual = UnityEngine.Object.Instantiate(source, host.transform);
        foreach (var component in visual.GetComponentsInChildren<MonoBehaviour>(true)) UnityEngine.Object.DestroyImmediate(component);
        foreach (var component in visual.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(component);
        foreach (var component in visual.GetComponentsInChildren<Rigidbody>(true)) UnityEngine.Object.DestroyImmediate(component);
        foreach (var component in visual.GetComponentsInChildren<AudioSource>(true)) UnityEngine.Object.DestroyImmediate(component);
        // For effect-only visuals, every non-particle renderer is hidden, every ancestor of each
        // particle system up to the host is activated, and the particles loop; they are played
        // after activation below.
        if (effectsOnly) {
            foreach (var renderer in visual.GetComponentsInChildren<Renderer>(true))
                if (renderer is not ParticleSystemRenderer) renderer.enabled = false;
            foreach (var particles in visual.GetComponentsInChildren<ParticleSystem>(true)) {
                for (var parent = particles.transform; parent && parent != host.transform;
                    parent = parent.parent) parent.gameObject.SetActive(true);
                var main = particles.main; main.loop = true;
            }
        }
        // worldPositionStays is false, and the absolute position is then set directly, so the
        // visual lands at position whatever the parent's transform.
        visual.transform.SetParent((_buildingRoot ?? _root).transform, false);
        visual.transform.position = position;
        visual.SetActive(true);
        if (effectsOnly) foreach (var particles in visual.GetComponentsInChildren<ParticleSystem>(true)) particles.Play(true);
        return visual;
        } finally { UnityEngine.Object.Destroy(host); }
    }
    /// <summary>
    /// Creates a flat-colour material. Lit requests try Standard first; all requests then fall back
    /// through Unlit/Color, Sprites/Default and Standard, throwing if none is found. The material
    /// is registered for Dispose.
    /// </summary>
    private Material MaterialFor(Color color, bool lit = false) {
        // Unlit/Color is preferred for unlit requests. Glossiness is cleared so the lit request stays
        // flat-colour rather than inheriting the shader's default response.
        Shader shader = lit ? Shader.Find("Standard") : null;
        shader ??= Shader.Find("Unlit/Color") ?? Shader.Find("Sprites/Default") ?? Shader.Find("Standard");
        if (shader == null) throw new InvalidOperationException("Beyond could not find a usable geometry shader.");
        var material = new Material(shader);
        material.color = color;
        if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", 0f);
        _materials.Add(material);
        return material;
    }

    /// <summary>
    /// Releases in dependency order: the shared hub and island services, then layout and ground
    /// work, then the scenery and refuge helpers, then the root hierarchy, and finally the recorded
    /// assets. Afterwards Ready and StoneReady are false and the selection is slot 0, floor 0. Null
    /// checks let it run after a partial Build, as Build's catch does.
    /// </summary>
    public void Dispose() {
        DisposeSharedHub();
        // The pin is removed explicitly because it belongs to the Minimap, not to _root.
        if (_map != null && _pin != null) _map.RemovePin(_pin);
        _map = null; _pin = null;
        foreach (Layout preparation in _layouts.Values) preparation.Work.Dispose();
        _pendingBuilds.Clear();
        foreach (GroundAssets ground in _grounds.Values) ground.Work.Dispose();
        _trialArtWork?.Dispose(); _trialArtWork = null;
        _trialGround = _trialStone = _trialEmber = null; _trialBackdrop = null;
        Array.Clear(_trialStones, 0, _trialStones.Length);
        _refuge?.Dispose(); _refuge = null;
        _rubyAssets?.Dispose(); _rubyAssets = null;
        _scenery?.Dispose(); _scenery = null;
        _floorScenery?.Dispose(); _floorScenery = null;
        foreach (Layout layout in _layouts.Values) layout.Water?.Dispose();
        _layouts.Clear(); _grounds.Clear();
        // Destroying _root also removes every layout root, the gate, the stone object and the
        // shared hub root, all of which are its descendants.
        if (_root) UnityEngine.Object.Destroy(_root);
        _portalArt.Dispose();
        // Assets are not part of the hierarchy, so they are destroyed separately from _root.
        foreach (var material in _materials) if (material) UnityEngine.Object.Destroy(material);
        foreach (var mesh in _meshes) if (mesh) UnityEngine.Object.Destroy(mesh);
        foreach (var texture in _textures) if (texture) UnityEngine.Object.Destroy(texture);
        _textures.Clear(); _materials.Clear(); _meshes.Clear();
        _root = null; _buildingRoot = null; _gate = null; _stoneRoot = null;
        _selectedSlot = 0; SelectedFloor = 0;
    }
    /// <summary>
    /// Null when no layout exists for the pair; otherwise the phase of its work.
    /// </summary>
    public PreparationPhase? LayoutPhase(int slot, int floor) =>
        _layouts.TryGetValue(floor * 4 + slot, out Layout layout) ? layout.Work.Phase : null;
    public bool LayoutReady(int slot, int floor) => LayoutPhase(slot, floor) == PreparationPhase.Ready;
    /// <summary>
    /// Empty string when no layout exists for the pair.
    /// </summary>
    public string LayoutError(int slot, int floor) =>
        _layouts.TryGetValue(floor * 4 + slot, out Layout layout) ? layout.Work.Error : "";
    /// <summary>
    /// Starts a layout for the pair unless one already exists. Slot and floor are validated first,
    /// and a ninth layout throws. The layout root goes under _root, and the construction iterator
    /// is wrapped so TickPreparation can step it.
    /// </summary>
    public void RequestLayout(int slot, int floor, bool privateShop = false) {
        SlotOffset(slot);
        FloorOffset(floor);
        int key = floor * 4 + slot;
        if (_layouts.ContainsKey(key)) return;
        if (_layouts.Count >= 8)
            throw new InvalidOperationException("Beyond preparation/support layout capacity reached.");
        // A private shop is built when requested or when the local player already stands in that
        // slot's shop.
        Layout layout = new() { Root = new GameObject("Beyond preparing layout " + slot + ":" + floor),
            PrivateShop = privateShop || ( Player.m_localPlayer != null
                && IsShop(Player.m_localPlayer.transform.position, slot, floor) )
        };
        layout.Root.transform.SetParent(_root.transform, false);
        var player = Player.m_localPlayer;
        if (player != null) {
            var position = player.transform.position;
            // A player already inside the area gets an 8 x 4 x 8 m collision box whose top is at
            // their feet (centre 2 m below, half height 2 m). It is moved to _root, outside the
            // layout root, so destroying a failed layout root in TickPreparation leaves it in
            // place. It is removed when the layout reaches Ready or is released.
            if (IsArena(position, slot, floor) || IsShop(position, slot, floor)) {
                layout.RecoverySupport = Box("interrupted visitor support",
                    position - Vector3.up * 2f, new Vector3(8, 4, 8), null);
                layout.RecoverySupport.transform.SetParent(_root.transform, true);
            }
        }
        // Iterator methods run lazily, so nothing from Construct is built until the work is
        // stepped.
        layout.Work = new PreparationWork(Construct(layout, slot, floor).GetEnumerator());
        _layouts.Add(key, layout);
    }

    /// <summary>
    /// Steps unfinished layout preparations in turn, up to eight steps within a 1.5 ms budget.
    /// </summary>
    public void TickPreparation() {
        // Takes a snapshot of non-terminal layouts, then runs up to eight steps round-robin across
        // them, stopping once 1.5 ms have passed. With three pending layouts and the cursor at 4,
        // the steps go to indices 1, 2, 0, 1, and so on. The cursor is reset after passing one
        // million, so the increment never overflows.
        if (_layouts.Count == 0) return;
        _pendingBuilds.Clear();
        foreach (Layout layout in _layouts.Values) if (!layout.Work.Terminal) _pendingBuilds.Add(layout);
        if (_pendingBuilds.Count == 0) return;
        long start = Diagnostics.Stopwatch.GetTimestamp();
        for (int step = 0; step < 8; step++) {
            Layout layout=_pendingBuilds[_buildCursor++%_pendingBuilds.Count];
            if (_buildCursor>1000000) _buildCursor=0;
            if (!layout.Work.Terminal) {
                // Objects created by the step are parented under this layout's root; the override
                // is cleared even when Step throws.
                try { _buildingRoot=layout.Root; layout.Work.Step(); }
                finally { _buildingRoot=null; }
                // A failed layout keeps its dictionary entry, so LayoutPhase and LayoutError
                // report the failure, but its water and root are removed at once.
                if (layout.Work.Phase == PreparationPhase.Failed) {
                    layout.Water?.Dispose(); layout.Water=null;
                    if (layout.Root) { layout.Root.SetActive(false); UnityEngine.Object.Destroy(layout.Root); }
                    Debug.LogError("Beyond queued layout failed before readiness: " + layout.Work.Error);
                }
                // Once the layout is Ready, the temporary support under the player is removed.
                if (layout.Work.Phase == PreparationPhase.Ready && layout.RecoverySupport) {
                    UnityEngine.Object.Destroy(layout.RecoverySupport);
                    layout.RecoverySupport = null;
                }
            }
            // Stopwatch ticks are converted to milliseconds. The check follows each step, so one
            // long step can overrun the budget, but no further step starts after it.
            if ((Diagnostics.Stopwatch.GetTimestamp()-start)*1000.0/Diagnostics.Stopwatch.Frequency>=1.5) break;
        }
    }

    /// <summary>
    /// Layout construction as deferred steps. Floor 0 adds island and boundary colliders, then,
    /// except on headless servers, waits on the shared trial art and adds the visible island and
    /// backdrop. Numbered floors wait on their floor's ground, then add its visual and collision
    /// copies, a deep support, a perimeter backstop, scenery, water on floors 3 and 4, and the
    /// entry shrine checks. A private shop with trader and exit follows where requested, then the
    /// shop gate that every layout gets.
    /// </summary>
    private IEnumerable<Action> Construct(Layout layout, int slot, int floor) {
        // FloorContentReadiness steps run before any geometry step of this layout.
        foreach (Action step in FloorContentReadiness.Steps(floor)) yield return step;
        Vector3 arena = ArenaAt(slot, floor);
        if (floor == 0) {
            // The island and boundary collision copies are made without renderers and before any
            // art step.
            yield return delegate { MeshObject("island collision", arena, _island, null, true); };
            yield return delegate { MeshObject("circular boundary", arena, _boundary, null, true); };
            if (!ServerPresentation.Headless) {
                // Every floor-0 layout waits for the single shared art work, stepping it from
                // whichever layout receives the tick; a failed art preparation throws as the
                // iterator resumes and fails this layout as well.
                if (_trialArtWork == null) _trialArtWork = new PreparationWork(TrialArtSteps().GetEnumerator());
                while (!_trialArtWork.Terminal) yield return delegate { _trialArtWork.Step(); };
                if (_trialArtWork.Phase != PreparationPhase.Ready)
                    throw new InvalidOperationException("Trial art preparation failed: " + _trialArtWork.Error);
                yield return delegate { MeshObject("island", arena, _island, _trialGround, false); };
                foreach (Action step in TrialScenerySteps(arena)) yield return step;
            }
        }
        else {
            // Each distinct floor owns one shared ground asset set.
            if (!_grounds.TryGetValue(floor, out GroundAssets ground)) {
                // The first layout on a floor creates that floor's ground set, and later layouts
                // on the same floor reuse it; each use stamps Used for the trim order.
                ground = new GroundAssets();
                ground.Work = new(GroundSteps(ground, floor).GetEnumerator());
                _grounds.Add(floor, ground);
            }
            ground.Used = ++_assetUse;
            while (!ground.Work.Terminal) yield return delegate { ground.Work.Step(); };
            if (ground.Work.Phase != PreparationPhase.Ready)
                throw new InvalidOperationException("Ground preparation failed: " + ground.Work.Error);
            // The ground mesh is instanced twice, once visible and once as collision. The collider
            // is kept on the layout because the shrine raycasts accept hits only on it.
            yield return delegate { MeshObject("opaque relief ground", arena, ground.Mesh,
                ground.Material, false); };
            yield return delegate { layout.EntryShrineGround = MeshObject(
                "relief ground collision", arena, ground.Mesh, null, true).GetComponent<MeshCollider>(); };
            // Deep support below the ground and a hidden perimeter backstop.
            yield return delegate { Box("deep ground support", arena - Vector3.up * 5,
                new Vector3(96, 8, 204), null); };
            // The deep support box above is 96 x 8 x 204 m centred 5 m down, so its top lies 1 m
            // below the arena level; the canyon perimeter mesh is then added as collision only.
            yield return delegate { MeshObject("hidden safety backstop", arena, _canyonBoundary,
                null, true); };
            // Plan turns the scenery build into deferred steps, which are yielded below.
            // NumberedFloorLayout builds with this floor's plan, material and ramps, all produced
            // by the ground steps.
            var sceneryWork = _floorScenery.Plan(delegate {
                NumberedFloorLayout.Build(_floorScenery, layout.Root.transform, arena, floor,
                    ground.Plan, ground.Material, ground.Ramps);
            });
            foreach (Action step in sceneryWork) yield return step;
            // Floors 3 and 4 get shallow swamp water, released with the layout.
            if (floor == 3 || floor == 4) yield return delegate {
                // Water is stored on the layout before Build runs, so ReleaseLayout, failure
                // handling and Dispose can dispose it even if Build throws.
                layout.Water = new ShallowSwampWater();
                layout.Water.Build(layout.Root.transform, arena);
            };
            // Shrine verification runs last among the floor steps, after all of the floor's
            // colliders exist.
            foreach (Action step in EntryShrineSteps(layout, slot, floor)) yield return step;
        }
        // Private shops wait for the refuge assets, which the shared hub also uses, then build a
        // refuge at the shop position, the trader visual and interaction 2.5 m along +Z, and a
        // hidden exit portal 13 m along -Z.
        if (layout.PrivateShop) {
            while (!_refuge.AssetsReady) yield return delegate { _refuge.PrepareStep(); };
            var shopWork = _scenery.Plan(delegate { _refuge.Build(layout.Root.transform,
                ShopAt(slot, floor)); });
            foreach (Action step in shopWork) yield return step;
            Vector3 trader = TraderAt(slot, floor);
            yield return delegate { Visual("Haldor", trader, false); };
            yield return delegate { Box("trader interaction", trader + Vector3.up,
                new Vector3(1.7f, 2, 1.5f), null, InteractionKind.Trader); };
            yield return delegate {
                layout.Exit = Portal(ShopAt(slot, floor) + new Vector3(0, 0, -13), InteractionKind.Exit);
                layout.Exit.SetActive(false);
            };
        }
        // Every layout gets a hidden shop portal; SetGates shows it only after the selected arena
        // has been completed.
        yield return delegate { layout.ShopGate = Portal(ShopGateAt(slot, floor),
                InteractionKind.ShopPortal);
            layout.ShopGate.SetActive(false); };
        // Syncing transforms makes colliders created during these steps visible to physics queries
        // straight away.
        yield return delegate { Physics.SyncTransforms(); };
    }

    /// <summary>
    /// Prepares a numbered floor's ground: scenery plan, texture, mesh, material and approach ramps.
    /// </summary>
    private IEnumerable<Action> GroundSteps(GroundAssets ground, int floor) {
        // Headless servers need only the plan, computed on a worker thread while empty steps poll,
        // and cancelling in finally reaches the task if the enumerator is disposed first. Other
        // peers use the landscape texture steps, which deliver both the texture, registered for
        // disposal, and the plan.
        if (ServerPresentation.Headless) {
            // Headless servers need only the scenery plan, built off the main thread.
            using (CancellationTokenSource cancellation = new()) {
                CancellationToken token = cancellation.Token;
                Task<NumberedSceneryPlan> plan = null;
                try {
                    yield return delegate { plan = Task.Run(() =>
                        NumberedSceneryPlan.Build(floor, token), token); };
                    while (!plan.IsCompleted) yield return delegate { };
                    yield return delegate { ground.Plan = plan.GetAwaiter().GetResult(); };
                } finally { cancellation.Cancel(); }
            }
        } else {
            foreach (Action step in NumberedFloorLayout.LandscapeTextureSteps(floor,
                t => { ground.Texture = t; _textures.Add(t); }, p => ground.Plan = p)) yield return step;
        }
        // The ground mesh depends only on the floor, so one set serves every slot on it.
        yield return delegate {
            ground.Mesh = NumberedFloorLayout.GroundMesh(floor);
            _meshes.Add(ground.Mesh);
        };
        // Headless servers get no material, so MeshObject gives the ground's visual object no
        // renderer.
        if (!ServerPresentation.Headless) yield return delegate {
            ground.Material = _floorScenery.PaintedFloorMaterial(ground.Texture);
        };
        // Adds one Ramps entry per blueprint in plan order, null where a site has no ramp points,
        // so ramp indices line up with the blueprints.
        foreach (NumberedSiteBlueprint site in ground.Plan.Blueprints)
            yield return delegate {
                Mesh ramp = site.Ramp.Count == 0 ? null : NumberedFloorLayout.ApproachMesh(site);
                ground.Ramps.Add(ramp);
                if (ramp != null) _meshes.Add(ramp);
            };
    }
    /// <summary>
    /// Frees ground sets on floors that have no layout. Sorted oldest first by Used, all but the
    /// two newest are freed, and failed or cancelled sets are freed regardless; with five idle
    /// sets, the three oldest go. Each freed set's meshes and texture leave the tracking lists
    /// before being destroyed, and its material is handed back to the floor scenery.
    /// </summary>
    private void TrimUnusedGrounds() {
        // Keep the two most recently used idle grounds. A queued/ready layout retains its own ground.
        var unused = _grounds.Where(p => !_layouts.Keys.Any(k => k / 4 == p.Key))
            .OrderBy(p => p.Value.Used).ToArray();
        foreach (var pair in unused.Where((p, i) => i < unused.Length - 2 ||
            p.Value.Work.Phase == PreparationPhase.Failed ||
            p.Value.Work.Phase == PreparationPhase.Cancelled)) {
            var ground = pair.Value; ground.Work.Dispose();
            if (ground.Mesh) { _meshes.Remove(ground.Mesh); UnityEngine.Object.Destroy(ground.Mesh); }
            foreach (Mesh ramp in ground.Ramps)
                if (ramp) { _meshes.Remove(ramp); UnityEngine.Object.Destroy(ramp); }
            if (ground.Texture) { _textures.Remove(ground.Texture); UnityEngine.Object.Destroy(ground.Texture); }
            if (ground.Material) _floorScenery.ReleaseGroundMaterial(ground.Material);
            _grounds.Remove(pair.Key);
        }
    }

    #region Player-owned reset readiness host
    /// <summary>
    /// Readiness needs both the reset helper to be ready and the epoch to have been selected below;
    /// until then the epoch reads -1.
    /// </summary>
    internal bool Pov67IslandResetReady => _pov67IslandReset.Ready && _pov6IslandEpochSelected;
    internal int Pov6IslandEpoch => Pov67IslandResetReady ? _pov67IslandReset.Epoch : -1;
    internal string Pov67IslandResetError => _pov67IslandReset.Error;
    /// <summary>
    /// Steps the reset helper, and the first time it becomes ready passes the world UID and epoch
    /// to Pov6IslandTransactions; that call reads ZNet.instance directly.
    /// </summary>
    internal void MaintainPov67IslandReset(bool idle, string reason) {
        _pov67IslandReset.Step(idle, reason);
        if (_pov67IslandReset.Ready && !_pov6IslandEpochSelected) {
            Pov6IslandTransactions.SelectWorldEpoch(ZNet.instance.GetWorldUID(),
                _pov67IslandReset.Epoch);
            _pov6IslandEpochSelected = true;
        }
    }
    /// <summary>
    /// Until the services exist, these report not ready, not available, not unavailable and no
    /// error.
    /// </summary>
    internal bool Pov6IslandServicesReady => _pov6IslandServices?.Ready ?? false;
    internal bool Pov6IslandServicesAnyReady => _pov6IslandServices?.AnyReady ?? false;
    internal bool Pov6IslandServicesAvailable => _pov6IslandServices?.Available ?? false;
    internal bool Pov6IslandServicesUnavailable => _pov6IslandServices?.Unavailable ?? false;
    internal string Pov6IslandServicesError => _pov6IslandServices?.Error ?? "";
    internal string Pov6IslandServicesDiagnostic => _pov6IslandServices?.DiagnosticStatus ??
        "Island records: preparation has not started.";
    /// <summary>
    /// Ownership is reported only once the reset epoch has been selected.
    /// </summary>
    internal bool Pov6IslandServiceOwned(ZDO actor) => Pov67IslandResetReady && (_pov6IslandServices?.Owns(actor) ?? false);
    /// <summary>Returns null unless the island reset is ready on the server.</summary>
    internal ZDO CurrentAnvilPurchaseStation() =>
        Pov67IslandResetReady && (ZNet.instance?.IsServer() ?? false)
            ? _pov6IslandServices?.CurrentAnvilPurchaseStation() : null;
    /// <summary>
    /// The default reason is returned when readiness, the server role or the services are missing;
    /// otherwise the services supply both the station and the reason.
    /// </summary>
    internal ZDO CurrentAnvilPurchaseStation(out string reason) {
        reason = "Recovering the private anvil's world support and saved identity. Try again shortly.";
        return Pov67IslandResetReady && (ZNet.instance?.IsServer() ?? false) &&
            _pov6IslandServices != null
                ? _pov6IslandServices.CurrentAnvilPurchaseStation(out reason) : null;
    }
    /// <summary>
    /// Same conditions as the anvil station: server only, and only after the reset epoch is
    /// selected.
    /// </summary>
    internal ZDO CurrentRunicChestPurchaseStation() =>
        Pov67IslandResetReady && (ZNet.instance?.IsServer() ?? false)
            ? _pov6IslandServices?.CurrentRunicChestPurchaseStation() : null;
    internal ZDO CurrentRunicChestPurchaseStation(out string reason) {
        reason = "Recovering the personal runic chest's world support and saved identity. Try again shortly.";
        return Pov67IslandResetReady && (ZNet.instance?.IsServer() ?? false) &&
            _pov6IslandServices != null
                ? _pov6IslandServices.CurrentRunicChestPurchaseStation(out reason) : null;
    }
    /// <summary>
    /// The retained lookup carries the user, actor and epoch of an earlier purchase; the fallback
    /// reason tells the caller that authorization is kept.
    /// </summary>
    internal ZDO RetainedRunicChestPurchaseStation(long user, uint actor, int epoch,
        out string reason) {
        reason = "Recovering the rune purchase's original world support and saved identity. " +
            "Authorization is retained.";
        return Pov67IslandResetReady && (ZNet.instance?.IsServer() ?? false) &&
            _pov6IslandServices != null
                ? _pov6IslandServices.RetainedRunicChestPurchaseStation(user, actor, epoch,
                    out reason) : null;
    }
    /// <summary>
    /// Runs only on the server, after the reset epoch is selected and the shared hub is Ready. The
    /// services are created once, with the epoch current at that moment, and each call invokes Step
    /// under the hub root.
    /// </summary>
    internal void PreparePov6IslandServices(Vector3 outdoorOrigin, int nativeLevel) {
        if (!Pov67IslandResetReady || !SharedHubReady || ZNet.instance == null || !ZNet.instance.IsServer())
            return;
        (_pov6IslandServices ??= new Pov6IslandServices(_pov67IslandReset.Epoch))
            .Step(_sharedHub.Root.transform, outdoorOrigin, nativeLevel);
    }
    #endregion

    #region Shared refuge habitat

    /// <summary>
    /// A missing hub is treated as not ready and reports an empty error.
    /// </summary>
    internal bool SharedHubReady => _sharedHub is { Work: { Phase: PreparationPhase.Ready } };
    /// <summary>
    /// The Threadseer is optional, so the hub can be Ready while this is still false.
    /// </summary>
    internal bool SharedHubSeerReady => SharedHubReady && _sharedHubSeerReady;
    internal string SharedHubError => _sharedHub is { Work: { Phase: PreparationPhase.Failed } }
        ? _sharedHub.Work.Error : "";

    /// <summary>
    /// Needs the static root and runs once, until DisposeSharedHub clears _sharedHub. A local
    /// player already in the hub space gets an 8 x 4 x 8 m support with its top at their feet,
    /// built under the hub root by swapping _buildingRoot.
    /// </summary>
    internal void RequestSharedHub() {
        if (!Ready || _sharedHub != null) return;
        GameObject root = new("Beyond shared trader refuge");
        root.transform.SetParent(_root.transform, false);
        Layout layout = new() { Root = root };
        if (Player.m_localPlayer != null &&
            SharedTraderHubSpace.Contains(Player.m_localPlayer.transform.position)) {
            GameObject savedParent = _buildingRoot;
            _buildingRoot = root;
            try {
                layout.RecoverySupport = Box("shared refuge interrupted support",
                    Player.m_localPlayer.transform.position - Vector3.up * 2, new Vector3(8, 4, 8), null);
            } finally { _buildingRoot = savedParent; }
        }
        layout.Work = new PreparationWork(SharedHubSteps(layout).GetEnumerator());
        _sharedHub = layout;
    }

    /// <summary>
    /// Advances the hub up to eight steps within 0.5 ms, a smaller budget than layouts get. Ready
    /// removes the temporary support; Failed only hides the root, leaving it and the error in
    /// place.
    /// </summary>
    internal void TickSharedHubPreparation() {
        Layout layout = _sharedHub;
        if (layout is null || layout.Work.Terminal) return;
        long start = Diagnostics.Stopwatch.GetTimestamp();
        for (int step = 0; step < 8 && !layout.Work.Terminal; step++) {
            GameObject savedParent = _buildingRoot;
            _buildingRoot = layout.Root;
            try { layout.Work.Step(); } finally { _buildingRoot = savedParent; }
            if ((Diagnostics.Stopwatch.GetTimestamp() - start) * 1000.0 /
                Diagnostics.Stopwatch.Frequency >= 0.5) break;
        }
        if (layout.Work.Phase == PreparationPhase.Ready && layout.RecoverySupport) {
            UnityEngine.Object.Destroy(layout.RecoverySupport);
            layout.RecoverySupport = null;
        }
        if (layout.Work.Phase == PreparationPhase.Failed) layout.Root.SetActive(false);
    }

    /// <summary>
    /// Shared hub build order: refuge and Ruby assets, the refuge basin, then trader, exit portal
    /// and Threadseer, syncing transforms after each so the next placement's raycasts see what came
    /// before. The trophy ring follows only if no service footprint overlaps its reservation, and a
    /// final raycast requires arrival ground belonging to the hub itself.
    /// </summary>
    private IEnumerable<Action> SharedHubSteps(Layout layout) {
        while (!_refuge.AssetsReady) yield return delegate { _refuge.PrepareStep(); };
        if (_rubyAssets == null) _rubyAssets = new();
        while (!_rubyAssets.Ready) yield return delegate { _rubyAssets.PrepareStep(); };
        IEnumerable<Action> basin = _scenery.Plan(delegate {
            _refuge.Build(layout.Root.transform, SharedTraderHubSpace.Center);
        });
        foreach (Action step in basin) yield return step;
        yield return delegate { Physics.SyncTransforms(); };
        yield return delegate { BuildSharedHubTrader(layout); };
        yield return delegate { Portal(SharedTraderHubSpace.Exit, InteractionKind.Exit); };
        yield return delegate { Physics.SyncTransforms(); };
        yield return delegate { BuildSharedHubSeer(layout); };
        yield return delegate { Physics.SyncTransforms(); };
        // Assigned inside a step and read when the iterator resumes, so that step must run before
        // the enumerator advances.
        bool serviceReservationsClear = true;
        yield return delegate {
            try {
                // Tests the service point at margins 0, 2, 3 and 4 against the trophy slots, with
                // a 1.4 m radius at margin 0 and 0.65 m otherwise. The first overlap, or any
                // exception, drops the trophy ring while the rest of the hub continues.
                foreach (int supportMargin in new[] { 0, 2, 3, 4 }) {
                    Vector3 delta = SharedTraderHubSpace.Service(supportMargin) -
                        SharedTraderHubSpace.Center;
                    float placementRadius = supportMargin == 0 ? 1.4f : 0.65f;
                    if (RefugeGeometry.TrophySlotOverlaps(delta.x, delta.z, placementRadius,
                        placementRadius, 0f)) {
                        serviceReservationsClear = false;
                        Debug.LogWarning("Beyond optional trophy monuments omitted: " +
                            "an authored native service footprint intersects the shoreline " +
                            "reservation. Native services and safe refuge preserved.");
                        break;
                    }
                }
            } catch (Exception error) {
                serviceReservationsClear = false;
                Debug.LogWarning("Beyond optional trophy reservation review failed; " +
                    "native services and safe refuge preserved: " + error.Message);
            }
        };
        if (serviceReservationsClear) foreach (Action step in
            _refuge.TrophyRingSteps(layout.Root.transform, SharedTraderHubSpace.Center)) yield return step;
        // A ray from 1 m above the arrival point must hit, within 5 m, a static_solid collider
        // belonging to the hub; otherwise the hub's preparation fails here.
        yield return delegate {
            if (!Physics.Raycast(SharedTraderHubSpace.Arrival + Vector3.up, Vector3.down,
                out RaycastHit hit, 5f, LayerMask.GetMask("static_solid"), QueryTriggerInteraction.Ignore) ||
                hit.collider == null || !hit.collider.transform.IsChildOf(layout.Root.transform))
                throw new InvalidOperationException("Shared refuge arrival support is not ready.");
        };
    }

    /// <summary>
    /// Places the Threadseer in the shared refuge: a sanitized native Hildir visual on flat supported
    /// ground with an interaction box. Any failure omits the Threadseer while the refuge continues.
    /// </summary>
    private void BuildSharedHubSeer(Layout layout) {
        // The three objects are declared outside the try so the catch can remove whatever was made
        // and the finally always removes the staging host.
        GameObject staging = null;
        GameObject hildir = null;
        GameObject interaction = null;
        try {
            Vector3 seer = SharedTraderHubSpace.Seer;
            float supportY = 0f;
            Vector3[] supportSamples = { Vector3.zero, Vector3.right * 0.6f,
                Vector3.left * 0.6f, Vector3.forward * 0.6f, Vector3.back * 0.6f };
            // Five rays, at the centre and at four points 0.6 m out, must each land on the hub's
            // own ground with a normal within about 18° of vertical (y ≥ 0.95), and every height
            // must be within 8 cm of the centre's.
            for (int i = 0; i < supportSamples.Length; i++) {
                if (!Physics.Raycast(seer + supportSamples[i] + Vector3.up * 3f, Vector3.down, out RaycastHit hit,
                    6f, LayerMask.GetMask("static_solid"), QueryTriggerInteraction.Ignore) ||
                    hit.collider == null || !hit.collider.transform.IsChildOf(layout.Root.transform) ||
                    hit.normal.y < 0.95f) throw new InvalidOperationException(
                    "Threadseer has no clear island footprint support.");
                if (i == 0) supportY = hit.point.y;
                else if (Mathf.Abs(hit.point.y - supportY) > 0.08f)
                    throw new InvalidOperationException("Threadseer footprint support is uneven.");
            }
            seer.y = supportY;
            // The capsule from 0.65 to 1.6 m above the support, radius 0.45, covers about 0.2 to
            // 2.05 m of height; any static geometry there aborts the placement.
            if (Physics.CheckCapsule(seer + Vector3.up * 0.65f, seer + Vector3.up * 1.6f,
                0.45f, LayerMask.GetMask("static_solid"), QueryTriggerInteraction.Ignore))
                throw new InvalidOperationException("Threadseer camp clearance is obstructed.");
            GameObject sourceHildir = PrefabManager.Instance.GetPrefab("Hildir");
            if (sourceHildir == null) throw new InvalidOperationException(
                "The native Hildir visual is unavailable.");

            // Instantiating under an inactive host keeps the copy's scripts from starting before
            // they are removed.
            staging = new GameObject("Beyond inactive Threadseer staging");
            staging.SetActive(false);
            hildir = UnityEngine.Object.Instantiate(sourceHildir, staging.transform);
            // The prefab's own local rotation is saved and reapplied after the yaw below.
            Quaternion characterRotation = hildir.transform.localRotation;
            foreach (var behaviour in hildir.GetComponentsInChildren<MonoBehaviour>(true))
                UnityEngine.Object.DestroyImmediate(behaviour);
            foreach (var collider in hildir.GetComponentsInChildren<Collider>(true))
                UnityEngine.Object.DestroyImmediate(collider);
            foreach (var body in hildir.GetComponentsInChildren<Rigidbody>(true))
                UnityEngine.Object.DestroyImmediate(body);
            foreach (var audio in hildir.GetComponentsInChildren<AudioSource>(true))
                UnityEngine.Object.DestroyImmediate(audio);
            // Particles are stopped and cleared before removal, so no emitted particles remain.
            foreach (var particles in hildir.GetComponentsInChildren<ParticleSystem>(true)) {
                particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                UnityEngine.Object.DestroyImmediate(particles);
            }
            // Turning off root motion keeps animation from moving the placed character.
            foreach (var animator in hildir.GetComponentsInChildren<Animator>(true))
                animator.applyRootMotion = false;

            hildir.name = "Beyond Völva Threadseer native visual";
            hildir.transform.SetParent(layout.Root.transform, false);
            hildir.transform.position = seer;
            // Only yaw comes from the arrival direction; the source rotation is preserved.
            Vector3 facing = SharedTraderHubSpace.Arrival - seer; facing.y = 0;
            // Yaw comes from the flattened vector toward the arrival point and is multiplied by
            // the saved original rotation.
            hildir.transform.rotation = Quaternion.LookRotation(facing) * characterRotation;
            hildir.SetActive(true);
            // Stand is set only when the controller has a bool parameter of that name; SetBool on
            // an absent name would log a warning.
            foreach (Animator animator in hildir.GetComponentsInChildren<Animator>(true)) {
                foreach (AnimatorControllerParameter parameter in animator.parameters) {
                    if (parameter.name == "Stand" &&
                        parameter.type == AnimatorControllerParameterType.Bool) {
                        animator.SetBool("Stand", true);
                        break;
                    }
                }
            }

            // Final placement uses visible mesh bounds rather than the root pivot.
            float lowestMesh = float.PositiveInfinity;
            // Finds the lowest point among enabled, active mesh and skinned renderers; particle
            // and other renderers are ignored.
            foreach (Renderer renderer in hildir.GetComponentsInChildren<Renderer>(true)) {
                if (renderer is not MeshRenderer && renderer is not SkinnedMeshRenderer) continue;
                if (!renderer.enabled || !renderer.gameObject.activeInHierarchy) continue;
                lowestMesh = Mathf.Min(lowestMesh, renderer.bounds.min.y);
            }
            // With no visible mesh, the Threadseer is dropped. Otherwise the model is shifted so
            // its lowest mesh point sits 3.5 cm below the support; for example, lowestMesh 0.10
            // above a support at 0 moves it down 0.135 m.
            if (float.IsInfinity(lowestMesh))
                throw new InvalidOperationException("Native Threadseer has no visible mesh.");
            // Embed the visual slightly into the flat island ground.
            hildir.transform.position += Vector3.up * (supportY - lowestMesh - 0.035f);

            // An interaction box 1.2 x 1.8 x 1.2 m centred 0.9 m up, so it stands on the support
            // point; it is made last, so a failure above leaves no interaction without a visual.
            interaction = Box("Threadseer interaction", seer + Vector3.up * 0.9f,
                new Vector3(1.2f, 1.8f, 1.2f), null, InteractionKind.Prophecy);
            // Set only after every step succeeds; the catch leaves it false.
            _sharedHubSeerReady = true;
            Debug.Log("Beyond Threadseer sanitized native female visual: Hildir; five-point " +
                "supported shared refuge camp; facing awaits native review.");
        } catch (Exception error) {
            if (hildir) UnityEngine.Object.Destroy(hildir);
            if (interaction) UnityEngine.Object.Destroy(interaction);
            Debug.LogWarning("Beyond Threadseer unavailable; refuge preserved: " + error.Message);
        } finally {
            if (staging) UnityEngine.Object.Destroy(staging);
        }
    }

    /// <summary>
    /// Cancels the hub's work and destroys its support and root. The island services are dropped
    /// with it, so PreparePov6IslandServices recreates them with the current epoch once a new hub
    /// is Ready.
    /// </summary>
    internal void DisposeSharedHub() {
        if (_sharedHub == null) return;
        _sharedHub.Work.Dispose();
        if (_sharedHub.RecoverySupport) UnityEngine.Object.Destroy(_sharedHub.RecoverySupport);
        if (_sharedHub.Root) UnityEngine.Object.Destroy(_sharedHub.Root);
        _sharedHub = null; _sharedHubSeerReady = false;
        _pov6IslandServices = null;
    }

    /// <summary>
    /// Places Ruby's desk, chair and body facing the arrival point. Nine downward samples (the
    /// centre, plus the desk and chair corners inset 3 cm) each take the nearest hub collider hit,
    /// which must be flat (normal y ≥ 0.95), and the heights may differ by at most 4 cm. The
    /// furniture is set 2.5 cm below the lowest sample, then clearance boxes 2.5 cm larger than
    /// each part must touch nothing but the flat support colliders found while sampling.
    /// </summary>
    private void BuildSharedHubTrader(Layout layout) {
        Vector3 at = SharedTraderHubSpace.Trader;
        Vector3 toward = SharedTraderHubSpace.Arrival - at; toward.y = 0;
        Quaternion rotation = Quaternion.LookRotation(toward);
        float lowest = float.PositiveInfinity, highest = float.NegativeInfinity;
        HashSet<Collider> supportSurfaces = new();
        void sample(Vector3 local) {
            RaycastHit[] hits = Physics.RaycastAll(at + rotation * new Vector3(local.x, 0f, local.z) +
                Vector3.up * 3f, Vector3.down, 6f, LayerMask.GetMask("static_solid"),
                QueryTriggerInteraction.Ignore)
                .Where(hit => hit.collider != null && hit.collider.transform.IsChildOf(layout.Root.transform))
                .OrderBy(hit => hit.distance).ToArray();
            if (hits.Length == 0 || hits[0].normal.y < 0.95f)
                throw new InvalidOperationException("Ruby's pavilion desk/chair has no supported island footprint.");
            float y = hits[0].point.y;
            lowest = Mathf.Min(lowest, y); highest = Mathf.Max(highest, y);
            // Every flat hit within 4 cm of this sample's top surface counts as support, so
            // coplanar floor colliders are not reported as obstacles by the clearance check.
            foreach (RaycastHit hit in hits)
                if (hit.normal.y >= 0.95f && Mathf.Abs(hit.point.y - y) < 0.04f) supportSurfaces.Add(hit.collider);
        }
        sample(Vector3.zero);
        foreach (Bounds support in new[] { RubyTraderAssets.DeskBounds, RubyTraderAssets.ChairBounds })
            foreach (float x in new[] { support.min.x + 0.03f, support.max.x - 0.03f })
                foreach (float z in new[] { support.min.z + 0.03f, support.max.z - 0.03f })
                    sample(new Vector3(x, 0f, z));
        if (highest - lowest > 0.04f)
            throw new InvalidOperationException("Ruby's pavilion furniture footprint is uneven.");
        at.y = lowest - 0.025f;
        // Support colliders are exempt from the obstruction test, because the sunk footprint
        // necessarily touches them.
        bool uncluttered(Collider collider) => collider != null && !supportSurfaces.Contains(collider);
        foreach (Bounds clearance in new[] { RubyTraderAssets.DeskBounds,
            RubyTraderAssets.ChairBounds, RubyTraderAssets.BodyBounds }) {
            Collider blocker = Physics.OverlapBox(at + rotation * clearance.center,
                clearance.extents + Vector3.one * 0.025f, rotation,
                LayerMask.GetMask("static_solid", "piece"), QueryTriggerInteraction.Ignore)
                .FirstOrDefault(uncluttered);
            if (blocker != null) throw new InvalidOperationException(
                "Ruby's pavilion footprint is obstructed by " + blocker.name + ".");
        }
        GameObject trader = null;
        // Local helper that adds a piece-layer box collider as a child of trader; it reads trader,
        // so it is only called after Attach has assigned it.
        void addCollider(string name, Bounds bounds) {
            var part = new GameObject("Ruby " + name);
            part.layer = LayerMask.NameToLayer("piece");
            part.transform.SetParent(trader.transform, false);
            var c = part.AddComponent<BoxCollider>();
            c.center = bounds.center; c.size = bounds.size; c.contactOffset = 0.005f;
        }
        try {
            trader = _rubyAssets.Attach(layout.Root.transform, at, rotation);
            // Colliders are added while the trader is inactive, and it is activated only when all
            // are in place; any failure destroys it and rethrows, failing the hub step.
            trader.SetActive(false);
            trader.name = "Beyond Ruby pavilion trader";
            trader.AddComponent<RubyTraderInteractable>();
            addCollider("desk", RubyTraderAssets.DeskBounds);
            addCollider("chair", RubyTraderAssets.ChairBounds);
            addCollider("character", RubyTraderAssets.BodyBounds);
            Bounds r = RubyTraderAssets.DeskBounds;
            // The desk-edge collider is 14 cm tall and 6 cm deep, spanning the full desk width
            // along its +Z edge, with its top flush with the desk top.
            addCollider("customer-facing desk edge", new Bounds(new Vector3(r.center.x, r.max.y - 0.07f,
                r.max.z - 0.03f), new Vector3(r.size.x, 0.14f, 0.06f)));
            trader.SetActive(true);
        } catch {
            if (trader != null) UnityEngine.Object.Destroy(trader);
            throw;
        }
    }
    #endregion

    #region Numbered entry shrine
    /// <summary>
    /// Returns the prepared entry shrine point. False while the layout is absent, pending, failed,
    /// or the slot is out of range.
    /// </summary>
    internal bool TryEntryShrinePoint(int slot, int floor, out Vector3 position) {
        // False unless shrines are enabled for the floor, the slot is 0..3, and the layout exists,
        // has reached Ready, has finished its shrine steps and still has a root.
        position = default;
        if (!NumberedShrineRules.Enabled(floor) || slot < 0 || slot >=
            4 || !_layouts.TryGetValue(
                floor * 4 + slot, out Layout layout) ||
            layout.Work.Phase != PreparationPhase.Ready ||
            !layout.EntryShrinePrepared || layout.Root == null)
            return false;
        position = layout.EntryShrinePoint;
        return true;
    }

    /// <summary>The shrine's collider object once its point is prepared.</summary>
    internal GameObject EntryShrineCollider(int slot, int floor) =>
        TryEntryShrinePoint(slot, floor, out _) &&
            _layouts.TryGetValue(floor * 4 + slot, out Layout layout)
            ? layout.EntryShrine : null;

    /// <summary>
    /// Angle (side + 0.5) * 45°, with cosine and sine divided by cos 22.5° ≈ 0.924 and scaled by
    /// half of the 0.325 and 0.425 envelope extents. Side 0 gives about (0.1625, 0, 0.088) and side
    /// 1 about (0.067, 0, 0.2125), so the extremes reach exactly half the envelope on each axis.
    /// </summary>
    internal static Vector3 DirectionForSide(int side) {
        float angle = (side + 0.5f) * Mathf.PI / 4f;
        float apothem = Mathf.Cos(0.3926991f);
        return new Vector3(Mathf.Cos(angle) / apothem * 0.1625f, 0f,
            Mathf.Sin(angle) / apothem * 0.2125f);
    }

    /// <summary>
    /// Verifies the entry shrine's ground, footprint, foot and approach against the numbered
    /// floor's terrain, then publishes the shrine point and, on the server, its collider.
    /// </summary>
    private IEnumerable<Action> EntryShrineSteps(Layout layout, int slot, int floor) {
        // The proposed point sits at the analytic terrain height at the floor's anchor; every
        // later check compares physics hits with that same terrain function.
        var anchor = NumberedShrineRules.EntryAnchor(floor);
        Vector3 arena = ArenaAt(slot, floor);
        Vector3 proposed = arena + new Vector3((float)anchor.Item1,
            (float)FloorTerrain.Height(floor, anchor.Item1, anchor.Item2), (float)anchor.Item2);
        // GetMask returns 0 when none of the named layers exist, which the first step rejects.
        int terrainMask = LayerMask.GetMask("static_solid", "piece", "Default");
        // These bounds are filled by earlier steps and read by later ones, so the steps must run
        // in yield order.
        float envelopeLow = float.MaxValue, envelopeHigh = float.MinValue;
        float footLow = float.MaxValue, footHigh = float.MinValue;
        Vector3 standing = default;
        // Syncing first ensures the ground colliders made by earlier steps are hit by the
        // raycasts.
        yield return delegate { Physics.SyncTransforms(); };
        yield return delegate {
            if (terrainMask == 0 || layout.EntryShrineGround == null ||
                LayerMask.NameToLayer("piece") < 0)
                throw new InvalidOperationException(
                    "The guaranteed entry shrine has no supported collision layer/ground.");
            // The anchor plus half the footprint (0.325 by 0.425) plus 5 cm must stay within 48 m
            // along X and 102 m along Z of the arena centre.
            if (Math.Abs(anchor.Item1) + 0.325f + 0.05 >= 48 ||
                Math.Abs(anchor.Item2) + 0.425f + 0.05 >= 102)
                throw new InvalidOperationException(
                    "The guaranteed entry shrine lies outside numbered ground.");
        };
        // Each sample is cast down 6 m from 3 m above and must hit this layout's own relief
        // collider, not a rigidbody, with normal y of at least 0.8 (about 37° of slope at most).
        // The hit must also lie within 2.5 cm of FloorTerrain.Height at that point, so the
        // collision matches the visible ground; otherwise the shrine fails.
        Func<Vector3, Vector3> supportedPoint = offset => {
            Vector3 sample = proposed + offset;
            if (!Physics.Raycast(sample + Vector3.up * 3f, Vector3.down, out RaycastHit hit, 6f,
                    terrainMask, QueryTriggerInteraction.Ignore) ||
                hit.collider != layout.EntryShrineGround || hit.rigidbody != null ||
                hit.normal.y < 0.8f)
                throw new InvalidOperationException(
                    "The guaranteed entry shrine needs clear supported numbered ground.");
            float expected = arena.y + (float)FloorTerrain.Height(floor, sample.x - arena.x,
                sample.z - arena.z);
            if (Mathf.Abs(hit.point.y - expected) > 0.025f)
                throw new InvalidOperationException(
                    "The entry shrine collision does not match its visible ground.");
            return hit.point;
        };
        // Interaction footprint: the centre and four corners at ±0.325 on X and ±0.425 on Z; its
        // height range may not exceed 0.35 m.
        Vector3[] envelope = { Vector3.zero,
            new Vector3(-0.325f, 0, -0.425f),
            new Vector3(0.325f, 0, -0.425f),
            new Vector3(-0.325f, 0, 0.425f),
            new Vector3(0.325f, 0, 0.425f) };
        foreach (Vector3 sample in envelope) yield return delegate {
            float y = supportedPoint(sample).y;
            envelopeLow = Mathf.Min(envelopeLow, y);
            envelopeHigh = Mathf.Max(envelopeHigh, y);
            if (envelopeHigh - envelopeLow > 0.35f)
                throw new InvalidOperationException(
                    "The entry shrine interaction footprint is too steep.");
        };
        // 25 foot samples: index 0 stays the centre, and each of the 8 sides adds its direction,
        // the midpoint toward the next side's direction, and half its direction; the foot's height
        // range may not exceed 0.2 m.
        Vector3[] foot = new Vector3[25];
        for (int side = 0; side < 8; side++) {
            Vector3 unit = DirectionForSide(side);
            foot[1 + side * 3] = unit;
            foot[2 + side*3] = (unit + DirectionForSide((side + 1) % 8)) * 0.5f;
            foot[3 + side * 3] = unit * 0.5f;
        }
        foreach (Vector3 sample in foot) yield return delegate {
            float y = supportedPoint(sample).y;
            footLow = Mathf.Min(footLow, y); footHigh = Mathf.Max(footHigh, y);
            if (footHigh - footLow > 0.2f)
                throw new InvalidOperationException(
                    "The entry shrine foot cannot be embedded safely in this slope.");
        };
        // Player standing footprint in front of the shrine.
        Vector3[] standingSamples ={Vector3.zero,Vector3.left*.4f,Vector3.right*.4f,Vector3.forward*.4f,
            Vector3.back*.4f};
        // The standing spot is 1.1 m along +Z; it and five samples 0.4 m around it must each lie
        // within 0.35 m of that spot's height and of the foot's lowest point.
        yield return delegate { standing = supportedPoint(new Vector3(0, 0, 1.1f)); };
        foreach (Vector3 sample in standingSamples) yield return delegate {
            float y = supportedPoint(new Vector3(0, 0, 1.1f) + sample).y;
            if (Mathf.Abs(y - standing.y) > 0.35f || Mathf.Abs(y - footLow) > 0.35f)
                throw new InvalidOperationException(
                    "The guaranteed entry shrine has no safe interaction approach.");
        };
        yield return delegate {
            // The clearance box runs from 4 cm above the highest sampled ground to 2.55 m above
            // the lowest foot point, with half extents 0.375 by 0.475 (the footprint plus 5 cm);
            // with footLow 10.0 and highest ground 10.2, it spans 10.24 to 12.55. A 0.4 m capsule
            // from 0.55 to 1.45 m above the standing spot must also be clear, and only then is the
            // point published, at the lowest foot height.
            float bottom = Mathf.Max(envelopeHigh, footHigh) + 0.04f;
            float top = footLow + 2.5f + 0.05f;
            Vector3 center = new(proposed.x, footLow, proposed.z);
            if (Physics.CheckBox(new Vector3(center.x, (bottom + top) * .5f, center.z), new Vector3(
                    0.375f,
                    (top - bottom) * .5f, 0.475f), Quaternion.identity,
                    terrainMask, QueryTriggerInteraction.Ignore) || Physics.CheckCapsule(
                    standing + Vector3.up * 0.55f, standing + Vector3.up * 1.45f, 0.4f,
                    terrainMask, QueryTriggerInteraction.Ignore))
                throw new InvalidOperationException(
                    "The guaranteed entry shrine or its approach is obstructed.");
            layout.EntryShrinePoint = center;
        };
        yield return delegate {
            // Only the server gets the shrine collider, a 0.65 x 2.6 x 0.85 m box centred 1.2 m
            // up, so it reaches 10 cm below the point and 2.5 m above it. Every peer marks the
            // shrine prepared, which TryEntryShrinePoint requires.
            if (ZNet.instance != null && ZNet.instance.IsServer()) {
                var shrine = new GameObject("Beyond numbered entry shrine support " + slot + ":" + floor);
                shrine.transform.SetParent(layout.Root.transform, false);
                shrine.transform.SetPositionAndRotation(layout.EntryShrinePoint, Quaternion.identity);
                shrine.transform.localScale = Vector3.one;
                shrine.layer = LayerMask.NameToLayer("piece");
                layout.EntryShrine = shrine;
                BoxCollider c = shrine.AddComponent<BoxCollider>();
                c.center = new Vector3(0, 1.2f, 0);
                c.size = new Vector3(0.65f, 2.6f, 0.85f);
                c.contactOffset = 0.005f;
            }
            layout.EntryShrinePrepared = true;
        };
    }
    #endregion

    /// <summary>
    /// Per-slot-and-floor state. Exit exists only for private shops; Exit and ShopGate start
    /// hidden, and SetGates toggles them. RecoverySupport is the temporary box under a player who
    /// was inside the area while it was being prepared.
    /// </summary>
    private sealed class Layout {
        public GameObject Root;
        public GameObject Exit;
        public GameObject ShopGate;
        public ShallowSwampWater Water;
        public GameObject RecoverySupport;
        public bool PrivateShop;
        public PreparationWork Work;
        /// <summary>
        /// EntryShrineGround is the relief collider that the shrine raycasts must hit; EntryShrine
        /// is the server-only collider object; the point and the flag are set by the last shrine
        /// steps.
        /// </summary>
        internal MeshCollider EntryShrineGround;
        internal GameObject EntryShrine;
        internal Vector3 EntryShrinePoint;
        internal bool EntryShrinePrepared;
    }

    /// <summary>
    /// One set per numbered floor, shared by all slots on it. Used holds the _assetUse stamp for
    /// trimming, and Ramps holds one entry per plan blueprint, null where a site has no ramp.
    /// </summary>
    private sealed class GroundAssets {
        public Mesh Mesh;
        public Material Material;
        public Texture2D Texture;
        public NumberedSceneryPlan Plan;
        public PreparationWork Work;
        public long Used;
        public readonly List<Mesh> Ramps = new();
    }
}
}
