/*
 * Builds an unoccupied Rift layout, a catalogue of every room template, or a quest preview as
 * native geometry under one root GameObject, and does the work in small timed steps. The
 * constructor wraps the RealisedSteps() enumerator in a PreparationWork, and each Step() call
 * advances it by one action and logs once when the work reaches a terminal phase. Most visible
 * pieces are not spawned as objects: Piece() appends world matrices to per-room batches keyed by
 * mesh, material, submesh and ceiling flag, and Draw, hooked to Camera.onPreCull, renders them.
 * Collision comes from separate invisible box supports, and aquatic rooms get water volumes plus a
 * component whose run id BindAquaticRun keeps in step. Destroying the root from outside marks the
 * scene lost and disposes it.
 */
using BepInEx;
using Beyond.Core;
using Jotunn.Managers;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace Beyond.Plugin.World;

internal sealed partial class RiftNativeScene : System.IDisposable
{
    internal const int WalkingNeighbourhoodRoomLimit = 5;
    private const int WalkingLampsPerRoom = 4;
    private readonly List<Material> _aquaticMaterials = new();
    private readonly List<Mesh> _aquaticMeshes = new();
    private string _aquaticRun = "";
    private string _aquaticLayoutIdentity;
    private readonly List<Room> _connectors = new();
    private readonly List<Room> _rooms = new();
    private readonly Dictionary<string, (List<NativeScenery.LandscapePart> Parts, Vector3 LocalOrigin)> _parts = new();
    /// <summary>
    /// Start time for the elapsed seconds in the one-off completion log.
    /// </summary>
    private readonly long _started = Stopwatch.GetTimestamp();
    /// <summary>
    /// Allocated once and reused so drawing does not allocate; 1023 matches Unity's per-call
    /// instance limit for DrawMeshInstanced.
    /// </summary>
    private readonly Matrix4x4[] _drawBuffer = new Matrix4x4[1023];
    /// <summary>
    /// Six slots, the number of camera frustum planes, so they can be refilled every frame without
    /// allocation.
    /// </summary>
    private readonly Plane[] _planes = new Plane[6];
    private readonly Collider[] _clearanceHits = new Collider[8];
    private int _litRoom = -1;
    private readonly List<(Renderer Renderer, bool Enabled)> _roofState = new();
    private readonly Dictionary<string, Mesh> _naturalMeshes = new(System.StringComparer.Ordinal);
    private readonly Dictionary<(string Kind, float Y), NaturalShape> _stoneShapes = new();
    private readonly Dictionary<string, NaturalShape> _questShapes = new(System.StringComparer.Ordinal);
    private readonly Dictionary<string, Material> _questMaterials = new(System.StringComparer.Ordinal);
    private readonly Dictionary<string, Texture2D> _questTextures = new(System.StringComparer.Ordinal);
    private readonly List<Beyond.Core.QuestSceneryPiece> _questFixtures = new();
    private readonly List<ParticleSystem> _questFixtureFlames = new();
    private readonly List<Room> _screens = new();
    private readonly Dictionary<int, float> _screenTops = new();
    private readonly Dictionary<RiftSocket, StreamDoor> _streamDoors = new();
    private readonly List<Mesh> _terraceMeshes = new();
    private readonly HashSet<int> _walkingRooms = new();
    private readonly HashSet<int> _walkingWanted = new();
    private CancellationTokenSource _screenCancellation;
    private Task<IReadOnlyList<ScreenDescription>> _screenDescription;
    private readonly GameObject _root;
    private readonly NativeScenery _scenery;
    private readonly RiftNativeAssetLease _assets;
    private readonly RiftRoomSessionCache.Lease _session;
    private readonly bool _ownsSources;
    private readonly Beyond.Core.PreparationWork _work;
    private readonly IReadOnlyList<RiftRoom> _layout;
    private readonly IReadOnlyList<RiftLink> _links;
    /// <summary>
    /// Counters shared by Status and the completion log: rooms finished, pieces batched, steps run
    /// and the slowest step.
    /// </summary>
    private int _finished;
    private int _placed;
    private int _steps;
    private double _maximumStepMilliseconds;
    private bool _reported;
    private bool _disposed;
    private bool _nativeRootLost;
    private bool _drawAttached;
    private Camera _reviewCamera;
    private bool _cutaway;
    private RoomModule _recording;
    private ushort _recordingVariant;
    private QuestForgeBarrier _questForgeBarrier;
    private Transform _questCageHinge;
    private Collider _questCageDoor;
    private bool _questCageReleased;
    private Beyond.Core.QuestLandscapeLayout _questLandscape;
    private bool _questFixturesVisible;
    /// <summary>
    /// After disposal, reports whether the root was destroyed from outside (quest or Rift wording)
    /// or disposed normally; otherwise joins phase, room progress, piece count, asset status, a
    /// session status while the session lease is not ready, and any error.
    /// </summary>
    internal string Status => _disposed
        ? (_nativeRootLost ? (Plan.Request.QuestPreview > 0 ? "Unavailable: native quest geometry was destroyed." : "Unavailable: native Rift geometry was destroyed.") : "Disposed.")
        : (_work.Phase + "; rooms " + _finished + "/" + _layout.Count + "; native pieces " + _placed + "; " + _assets.Status
           + (_session is { Ready: false } ? "; " + _session.Status : "")
           + (_work.Error.Length != 0 ? "; " + _work.Error : ""));
    internal Beyond.Core.RiftPlan Plan { get; }
    internal bool Ready => !_disposed && _root != null && _work.Phase == Beyond.Core.PreparationPhase.Ready;
    /// <summary>
    /// Also true once the native root is lost, even though the work phase itself may not be Failed.
    /// </summary>
    internal bool Failed => _nativeRootLost || _work.Phase == Beyond.Core.PreparationPhase.Failed;
    internal Vector3 Origin { get; }
    internal int RoomCount => _rooms.Count;
    internal Bounds RoomBounds(int index) => _rooms[index].Bounds;
    internal string RoomName(int index) => _layout[index].Prefab;
    internal Vector3 RoomCentre(int index) => _rooms[index].Root.position;
    internal int RoomHeight(int index) => _rooms[index].Blueprint.CeilingHeight;
    internal Beyond.Core.RiftRoomBlueprint RoomBlueprint(int index) => _rooms[index].Blueprint;
    /// <summary>
    /// Returns null for an out-of-range index as well as for a room without aquatic support.
    /// </summary>
    internal RiftAquaticRoom AquaticRoom(int index) =>
        index < 0 || index >= _rooms.Count ? null : _rooms[index].Root.GetComponent<RiftAquaticRoom>();
    internal RiftNativeScene(Beyond.Core.RiftPlan plan, bool catalogue = false, Vector3? origin = null)
    {
        Plan = plan;
        Origin = origin ?? InspectionOrigin;
        // A catalogue lays out every template on a grid six columns wide; for example index 7
        // gives x = 7 % 6 - 3 = -2 and z = 7 / 6 - 2 = -1, and no links are made.
        _layout = catalogue ? Beyond.Core.RiftRoomCatalogue.All.Select((template, index) => new RiftRoom(index, index % 6 - 3, index / 6 - 2, template.Prefab, 0, RiftRoomRole.Holotype)).ToArray() : plan.Rooms;
        _links = catalogue ? System.Array.Empty<RiftLink>() : plan.Links;
        IsCatalogue = catalogue;
        // The slice needs a content hash of at least 12 characters; a shorter one throws here.
        _root = new GameObject("Beyond unoccupied Rift inspection " + plan.ContentHash[..12]);
        _root.transform.position = Origin;
        // Catalogues and quest previews own their asset lease and scenery; a quest preview leases
        // only the quest asset ids. Ordinary layouts share both through a session cache lease.
        if (catalogue || plan.Request.QuestPreview > 0)
        {
            _ownsSources = true;
            _assets = plan.Request.QuestPreview > 0
                ? new RiftNativeAssetLease(Beyond.Core.QuestNativeAssets.Ids)
                : new RiftNativeAssetLease();
            _scenery = new NativeScenery(_root.transform, true, _assets.Resolve, _assets.ResolveMaterial);
        }
        else
        {
            _session = RiftRoomSessionCache.Acquire();
            _assets = _session.Assets;
            _scenery = _session.Scenery;
        }
        // Enumerating RealisedSteps is lazy, so no geometry is built until the first Step() call.
        _work = new Beyond.Core.PreparationWork(RealisedSteps().GetEnumerator());
        // AttachLifetime() enables native Camera.onPreCull for non-headless hosts.
        // Keep imperative rendering attached for the native root's whole lifetime.
        AttachLifetime();
    }

    private void AttachLifetime()
    {
        // The _disposed check stops the callback from disposing twice when the root goes away
        // after Dispose has run; only a destruction before that sets _nativeRootLost.
        _root.AddComponent<RiftNativeSceneLifetime>().Destroyed = () =>
        {
            if (_disposed)
                return;
            _nativeRootLost = true;
            Dispose();
        };
        // Headless hosts never render, so Draw is not subscribed and _drawAttached stays false.
        if (ServerPresentation.Headless)
            return;
        Camera.onPreCull += Draw;
        _drawAttached = true;
    }

    private void DetachDraw()
    {
        // The flag makes a second detach a no-op instead of unsubscribing a handler that is
        // already gone.
        if (!_drawAttached) return;
        Camera.onPreCull -= Draw;
        _drawAttached = false;
    }

    internal bool IsCatalogue { get; }
    internal void Step()
    {
        // Once disposed, further steps do nothing, so callers may keep calling Step() safely.
        if (_disposed)
            return;
        long before = Stopwatch.GetTimestamp();
        _work.Step();
        _steps++;
        // Converts Stopwatch ticks to milliseconds; with a frequency of 10,000,000 ticks per
        // second, a 25,000-tick step counts as 2.5 ms.
        _maximumStepMilliseconds = System.Math.Max(
            _maximumStepMilliseconds,
            (Stopwatch.GetTimestamp() - before) * 1000d / Stopwatch.Frequency);
        // Logs exactly once, on the first step that leaves the work in a terminal phase.
        if (_reported || !_work.Terminal)
            return;
        _reported = true;
        BeyondPlugin.Instance?.LoggerForWorld(System.FormattableString.Invariant(
            $"{(Plan.Request.QuestPreview > 0 ? "Quest" : "Rift")} geometry {_work.Phase}: rooms {_finished}/{_layout.Count}, native pieces {_placed}, queued steps {_steps}, elapsed {(double)(Stopwatch.GetTimestamp() - _started) / Stopwatch.Frequency:0.000}s, largest step {_maximumStepMilliseconds:0.000}ms, session modules {_session != null}; {_work.Error}{(Plan.Request.QuestPreview > 0 ? "; " + _scenery.QuestModelDiagnostics : "")}"));
    }

    /// <summary>
    /// Looks up each piece id in the scenery only on first use; later calls with the same id return
    /// the cached parts and origin.
    /// </summary>
    private (List<NativeScenery.LandscapePart> Parts, Vector3 LocalOrigin) Parts(string id)
    {
        if (_parts.TryGetValue(id, out var cached))
            return cached;
        cached = (_scenery.RiftParts(id, out var localOrigin), localOrigin);
        _parts.Add(id, cached);
        return cached;
    }
    private void Piece(Room room, string id, Vector3 top, Quaternion rotation, Vector3 scale, bool ceiling = false)
    {
        // When RecordPiece takes the placement, nothing is batched and _placed is not incremented.
        if (RecordPiece(id, top, rotation, scale, ceiling)) return;
        var cached = Parts(id);
        // The translation runs first, then scale, rotation and the room transform; with unit scale
        // and no rotation, a part point at height LocalOrigin.y lands exactly at top, so top
        // places the piece's reference height.
        Matrix4x4 localByPart = room.Root.localToWorldMatrix * Matrix4x4.TRS(top, rotation, scale)
            * Matrix4x4.Translate(Vector3.down * cached.LocalOrigin.y);
        foreach (var part in cached.Parts)
        {
            // The trailing zero fills the variant slot of the key, so pieces placed here share
            // batches with any other zero-variant placement of the same mesh, material, submesh
            // and ceiling flag.
            var key = (part.Mesh, part.Material, (int)part.Submesh, ceiling, (ushort)0);
            if (!room.Batches.TryGetValue(key, out var batch))
            {
                batch = new Batch { Part = part, Ceiling = ceiling };
                room.Batches.Add(key, batch);
            }
            // Matrices wait in Pending; each carries the part's own transform after the placement
            // matrix.
            batch.Pending.Add(localByPart * part.Transform);
        }
        _placed++;
    }

    /// <summary>
    /// Adds collision only, with no renderer, on the static_solid layer and placed in the parent's
    /// local space; RecordSupport can take the call instead.
    /// </summary>
    private void Support(Transform parent, string name, Vector3 centre, Vector3 size, Quaternion rotation)
    {
        if (RecordSupport(name, centre, size, rotation)) return;
        var support = new GameObject(name)
        {
            layer = LayerMask.NameToLayer("static_solid")
        };
        support.transform.SetParent(parent, false);
        support.transform.localPosition = centre;
        support.transform.localRotation = rotation;
        var collider = support.AddComponent<BoxCollider>();
        collider.size = size;
        collider.contactOffset = .005f;
    }

    /// <summary>
    /// Each pool takes three actions that must run in order: the first makes the inactive root, the
    /// second adds the surface and sets renderer, the third assigns the material, adds the water
    /// components and activates the root. The captured root and renderer locals carry state from
    /// one action to the next.
    /// </summary>
    private IEnumerable<System.Action> AquaticSteps(Room room, int index, string layoutIdentity = null)
    {
        if (room.Blueprint.Aquatic == null) yield break;
        yield return () =>
        {
            var support = room.Root.gameObject.AddComponent<RiftAquaticRoom>();
            support.Bind(
                room.Blueprint,
                layoutIdentity ?? _aquaticLayoutIdentity ?? Plan.ContentHash,
                index,
                !IsCatalogue);
            // Rooms built after BindAquaticRun pick up the bound run here; an empty string means
            // none is bound yet.
            support.Run = _aquaticRun;
        };
        foreach (var pool in room.Blueprint.Aquatic.Pools)
        {
            GameObject root = null;
            MeshRenderer renderer = null;
            yield return () =>
            {
                root = new GameObject("Beyond owned Mire water");
                // Kept inactive until the last action, so WaterVolume and the presentation
                // component are all present before Unity first enables them.
                root.SetActive(false);
                root.transform.SetParent(room.Root, false);
                root.transform.localPosition = new Vector3(pool.X, pool.Level, pool.Z);
                var layer = LayerMask.NameToLayer("WaterVolume");
                if (layer < 0)
                    throw new System.InvalidOperationException("Native water-volume layer is unavailable.");
                root.layer = layer;
                var volume = root.AddComponent<BoxCollider>();
                volume.isTrigger = true;
                // The trigger is 1.8 deep and centred 0.9 below the root, so it spans from the
                // water level down; with Level 5 it covers heights 3.2 to 5.
                volume.size = new Vector3(
                    pool.HalfExtent * 2f,
                    1.8f,
                    pool.HalfExtent * 2f);
                volume.center = new Vector3(0f, -.9f, 0f);
            };
            yield return () =>
            {
                // Headless hosts get no surface mesh, so renderer stays null and the WaterVolume
                // is given a null surface.
                if (ServerPresentation.Headless)
                    return;
                var mesh = new Mesh { name = "Beyond bounded Mire water surface" };
                _aquaticMeshes.Add(mesh);
                // A flat quad at the water level covering the same square footprint as the trigger
                // volume.
                float half = pool.HalfExtent;
                mesh.vertices = new[]
                {
                    new Vector3(-half, 0f, -half), new Vector3(-half, 0f, half),
                    new Vector3(half, 0f, half), new Vector3(half, 0f, -half)
                };
                mesh.triangles = new[] { 0, 1, 2, 0, 2, 3 };
                mesh.uv = new Vector2[] { new(0f, 0f), new(0f, 1f), new(1f, 1f), new(1f, 0f) };
                mesh.RecalculateNormals();
                mesh.RecalculateBounds();
                mesh.RecalculateTangents();
                var surface = new GameObject("Mire water visible below opaque banks");
                surface.transform.SetParent(root.transform, false);
                // The surface copies the layer used by the zone prefab's native water surface;
                // without one, the step throws.
                var nativeWater = ZoneSystem.instance.m_zonePrefab
                    .GetComponentInChildren<WaterVolume>(true);
                if (nativeWater == null || nativeWater.m_waterSurface == null)
                    throw new System.InvalidOperationException("Native zone water renderer layer is unavailable.");
                surface.layer = nativeWater.m_waterSurface.gameObject.layer;
                surface.AddComponent<MeshFilter>().sharedMesh = mesh;
                renderer = surface.AddComponent<MeshRenderer>();
            };
            yield return () =>
            {
                if (!ServerPresentation.Headless)
                {
                    var shared = _assets.ResolveMaterial("water_surface")
                        ?? throw new System.InvalidOperationException("Required exact native water surface was not leased.");
                    renderer.sharedMaterial = shared;
                    // Reading renderer.material makes a per-renderer copy, which is tracked so
                    // DisposeAquatic can destroy it.
                    var material = renderer.material;
                    _aquaticMaterials.Add(material);
                    material.name = "Beyond owned still Mire water";
                    // Each tint or setting is applied only if the leased shader has that property.
                    if (material.HasProperty("_ColorTop"))
                        material.SetColor("_ColorTop", new Color(.12f, .17f, .10f,
                            .65f));
                    if (material.HasProperty("_ColorBottomShallow"))
                        material.SetColor("_ColorBottomShallow", new Color(.13f, .16f, .08f,
                            .6f));
                    if (material.HasProperty("_RefractionScale"))
                        material.SetFloat("_RefractionScale", 0f);
                    if (material.HasProperty("_NormalPower"))
                        material.SetFloat("_NormalPower", .2f);
                }
                root.AddComponent<BeyondWaterPresentation>();
                var volume = root.AddComponent<WaterVolume>();
                volume.m_waterSurface = renderer;
                volume.m_heightmap = null;
                volume.m_forceDepth = .1f;
                volume.m_surfaceOffset = 0f;
                volume.m_useGlobalWind = false;
                root.SetActive(true);
            };
        }
    }

    internal void BindAquaticRun(string run, string layoutIdentity = null)
    {
        // The run must be a 32-hex-digit GUID in "N" format and the plan hash 64 characters, and
        // catalogues never take a run.
        if (!System.Guid.TryParseExact(run, "N", out _) || Plan == null || Plan.ContentHash.Length != 64 || IsCatalogue)
            throw new System.ArgumentException("Aquatic support requires an exact live Rift run and immutable layout identity.", nameof(run));
        // Binding the same run again is allowed; a different one is rejected.
        if (_aquaticRun.Length != 0 && _aquaticRun != run)
            throw new System.InvalidOperationException("An existing aquatic support scene cannot be rebound to another run.");
        if (layoutIdentity != null)
        {
            // A layout identity must be 64 characters long and cannot change once set, and every
            // existing aquatic room must already match it before it is stored.
            if (layoutIdentity.Length != 64 || _aquaticLayoutIdentity != null && _aquaticLayoutIdentity != layoutIdentity)
                throw new System.InvalidOperationException("Aquatic support cannot change its frozen room identity.");
            foreach (var room in _rooms)
            {
                var support = room.Root.GetComponent<RiftAquaticRoom>();
                if (support != null && !support.HasLayout(layoutIdentity))
                    throw new System.InvalidOperationException("Existing aquatic support differs from the frozen room identity.");
            }
            _aquaticLayoutIdentity = layoutIdentity;
        }
        _aquaticRun = run;
        // Rooms already built get the run here, rooms built later get it when their support is
        // created.
        foreach (var room in _rooms)
        {
            var support = room.Root.GetComponent<RiftAquaticRoom>();
            if (support != null)
                support.Run = run;
        }
    }

    private void DisposeAquatic()
    {
        foreach (var room in _rooms)
        {
            // Skips rooms whose root object has already been destroyed.
            if (room.Root == null) continue;
            var support = room.Root.GetComponent<RiftAquaticRoom>();
            if (support != null)
                support.Close();
        }
        // Destroys only the material copies and meshes this scene created, not the shared leased
        // water material.
        foreach (var material in _aquaticMaterials)
            UnityEngine.Object.Destroy(material);
        _aquaticMaterials.Clear();
        foreach (var mesh in _aquaticMeshes)
            UnityEngine.Object.Destroy(mesh);
        _aquaticMeshes.Clear();
    }

    /// <summary>
    /// Passage connectors go through PassageSteps alone; other styles prepare the stone and ground
    /// textures, build natural surfaces, and add indoor paving, a roof and side walls only when the
    /// layout has a roof.
    /// </summary>
    private IEnumerable<System.Action> ConnectorSteps(Room model, RiftConnectorLayout layout)
    {
        if (layout.Style == RiftConnectorStyle.Passage)
        {
            foreach (var step in PassageSteps(model, layout.Start, layout.End, layout.Height))
                yield return step;
            yield break;
        }
        yield return _scenery.PrepareRiftStoneTexture;
        yield return _scenery.PrepareRiftGroundTexture;
        foreach (var surface in layout.Surfaces)
            foreach (var step in NaturalSourceSteps(model, surface,
                RiftSnowCover.ConnectorSurfaces(layout, surface)))
                yield return step;
        if (!layout.HasRoof) yield break;
        // Seven columns at x = -6 to 6 in steps of 2 are stretched by this factor; FloorHalfWidth
        // 3.5 gives 0.5, putting columns at -3 to 3.
        float pavingScale = layout.FloorHalfWidth / 7f;
        // Rows run at odd offsets strictly inside the range; IndoorFloorStart 0 and IndoorFloorEnd
        // 6 give z = 1, 3 and 5.
        for (int z = layout.IndoorFloorStart + 1; z < layout.IndoorFloorEnd; z += 2)
            for (int x = -6; x <= 6; x += 2)
            {
                // A C# for-loop variable is one variable shared by every iteration, so the lambda
                // needs these per-iteration copies to keep each cell's position.
                int cellX = x, cellZ = z;
                yield return () => Piece(model, "MountainKit_int_floor_2x2", new Vector3(cellX * pavingScale, 0f, cellZ),
                    Quaternion.identity, new Vector3(pavingScale, 1f, 1f));
            }
        // A one-unit slab whose top sits at floor level under the paving, as long and wide as the
        // indoor floor.
        yield return () => Support(model.Root, "Indoor threshold paving support",
            new Vector3(0, -.5f, (layout.IndoorFloorStart + layout.IndoorFloorEnd) * .5f),
            new Vector3(layout.FloorHalfWidth * 2f, 1f, layout.IndoorFloorEnd - layout.IndoorFloorStart), Quaternion.identity);
        for (int z = layout.RoofStart + 1; z < layout.RoofEnd; z += 2)
            for (int x = -6; x <= 6; x += 2)
            {
                int cellX = x, cellZ = z;
                // The same tiles flipped upside down at ceiling height and flagged as ceiling
                // pieces for their own batches.
                yield return () => Piece(model, "MountainKit_int_floor_2x2", new Vector3(cellX * pavingScale, layout.Height, cellZ),
                    Quaternion.Euler(180f, 0f, 0f), new Vector3(pavingScale, 1f, 1f), true);
            }
        // The roof collider is a one-unit slab resting on the ceiling height, spanning the roofed
        // length.
        yield return () => Support(model.Root, "Terminating indoor threshold roof",
            new Vector3(0, layout.Height + .5f, (layout.RoofStart + layout.RoofEnd) * .5f),
            new Vector3(layout.FloorHalfWidth * 2f, 1f, layout.RoofEnd - layout.RoofStart), Quaternion.identity);
        // Both sides of each roofed row get one wall piece per unit of height, just outside the
        // floor's half-width.
        for (int z = layout.RoofStart + 1; z < layout.RoofEnd; z += 2)
            foreach (int side in new[] { -1, 1 })
            {
                int cellZ = z, sign = side;
                for (int y = 0; y < layout.Height; y++)
                {
                    int cellY = y;
                    yield return () => Piece(model, "stone_wall_2x1", new Vector3(sign * (layout.FloorHalfWidth + .5f), cellY + 1f, cellZ),
                        Quaternion.Euler(0f, 90f, 0f), Vector3.one);
                }
                // One collider per side and row, one unit thick, two units deep and as tall as the
                // roof, centred at half the height.
                yield return () => Support(model.Root, "Threshold surviving side masonry",
                    new Vector3(sign * (layout.FloorHalfWidth + .5f), layout.Height * .5f, cellZ),
                    new Vector3(1f, layout.Height, 2f), Quaternion.identity);
            }
    }
}
