/*
 * Builds a rift room's geometry as deferred placement steps, renders one room for review under
 * temporary lighting, draws instanced mesh batches each frame, reports how outdoor a world
 * position is, and releases the scene's resources. RoomSteps yields closures that place pieces and
 * solid supports when run. FinalizeBatches turns each batch's pending matrices into the arrays
 * that Draw submits. RenderReview sets _reviewCamera and _cutaway only for the span of its
 * synchronous camera.Render, and Draw reads them to skip ceiling batches. SelectReviewRoom and
 * EndReview share _litRoom to track which room's flames are playing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using Beyond.Core;
using HarmonyLib;
using Jotunn.Managers;
using Newtonsoft.Json;
using UnityEngine;
using Valheim.SettingsGui;
using Object = UnityEngine.Object;
using Scene = UnityEngine.SceneManagement.Scene;
using SceneManager = UnityEngine.SceneManagement.SceneManager;

namespace Beyond.Plugin.World;

internal sealed partial class RiftNativeScene : IDisposable
{
    /// <summary>
    /// Lazily yields one Action per placement, so the caller decides when and how fast geometry is
    /// built. Values such as part, minimum or height are copied into loop-local variables so each
    /// closure keeps its own values when it runs later. A blueprint with Natural set is handed
    /// entirely to NaturalRoomSteps and none of the masonry below is produced.
    /// </summary>
    private IEnumerable<Action> RoomSteps(Room room)
    {
        var blueprint = room.Blueprint;
        if (blueprint.Natural != null) { foreach (var step in NaturalRoomSteps(room)) yield return step; yield break; }
        // Cells that hold at least one timber tile; any non-timber tile in the same cell gets no
        // floor piece of its own.
        var raisedCells = new HashSet<(int, int)>(blueprint.Floor.Where(t => t.Timber).Select(t => (t.X, t.Z)));
        foreach (var tile in blueprint.Floor)
        {
            var part = tile;
            // Timber tiles always get a floor; a non-timber tile gets one only when no timber tile
            // shares its cell.
            if (part.Timber || !raisedCells.Contains((part.X, part.Z)))
                yield return () =>
                {
                    // Slope is rise per unit of z, turned into a pitch in degrees: a slope of 0.5
                    // gives about -26.57 degrees.
                    var slope = -Mathf.Atan(part.Slope) * Mathf.Rad2Deg;
                    // Parts is called when the step runs, not when it is yielded, and its second
                    // item is used as the prefab's size for scaling.
                    var prefabSize = Parts("MountainKit_int_floor_2x2").Item2;
                    Piece(room, "MountainKit_int_floor_2x2",
                        new Vector3(part.X, part.Height, part.Z),
                        Quaternion.Euler(slope, 0f, 0f),
                        new Vector3(2f / prefabSize.x, 1f,
                            2f * Mathf.Sqrt(1f + part.Slope * part.Slope) / prefabSize.z), false);
                };
            // Non-timber tiles get a ceiling tile flipped upside down at CeilingHeight; these
            // ceiling placements are the ones that pass true as the last argument.
            if (!part.Timber) yield return () => Piece(room, "MountainKit_int_floor_2x2", new Vector3(part.X, blueprint.CeilingHeight, part.Z), Quaternion.Euler(180f, 0f, 0f), Vector3.one, true);
        }
        foreach (var step in TerraceSteps(room)) yield return step;
        // Consecutive traversable cells in a row form one bounded rectangular course.
        foreach (var row in blueprint.Floor.Where(t => !t.Timber).GroupBy(t => t.Z))
        {
            // Grid cells sit 2 units apart, so a run is a sequence of sorted x values each 2 more
            // than the last.
            var columns = row.Select(t => t.X).OrderBy(x => x).ToArray();
            // The loop header has no increment; the inner while advances start past each run.
            for (var start = 0; start < columns.Length;)
            {
                var first = columns[start];
                var last = first;
                while (++start < columns.Length && columns[start] == last + 2) last = columns[start];
                var minimum = first;
                var maximum = last;
                var z = row.Key;
                // For the run -3..1 the course is centred at x = -1 and is 1 - (-3) + 2 = 6 wide;
                // its centre at -0.5 with height 1 puts its top at floor level.
                yield return () => Support(room.Root, "Native floor course",
                    new Vector3((minimum + maximum) * 0.5f, -.5f, z), new Vector3(maximum - minimum + 2f, 1f, 2f), Quaternion.identity);
                // Matching slab whose bottom sits at CeilingHeight, spanning the same run.
                yield return () => Support(room.Root, "Opaque roof course",
                    new Vector3((minimum + maximum) * 0.5f, blueprint.CeilingHeight + .5f, z), new Vector3(maximum - minimum + 2f, 1f, 2f), Quaternion.identity);
            }
        }
        var cells = new HashSet<(int X, int Z)>(blueprint.Floor.Where(t => !t.Timber).Select(t => (t.X, t.Z)));
        // HashSet order is not defined, so cells are sorted by Z then X to keep the step order
        // repeatable.
        foreach (var cell in cells.OrderBy(p => p.Z).ThenBy(p => p.X))
        {
            // Only outside edges are walled.
            var edges = new[]
            {
                (X: 0, Z: 2), (X: 2, Z: 0), (X: 0, Z: -2), (X: -2, Z: 0)
            };
            foreach (var edge in edges)
            {
                // A neighbour 2 units away is also floor, so this edge is interior and gets no
                // wall.
                if (cells.Contains((cell.X + edge.X, cell.Z + edge.Z))) continue;
                // The wall sits on the shared boundary halfway to the neighbour: cell (1, 1) with
                // edge (0, 2) gives (1, 2).
                var x = cell.X + edge.X * .5f;
                var z = cell.Z + edge.Z * .5f;
                // Edge offsets are ±2, so halving gives the unit direction the catalogue expects.
                var direction = RiftRoomCatalogue.Direction(edge.X / 2, edge.Z / 2);
                // A doorway needs the room to open that way, the edge to lie on the outer boundary
                // at HalfExtent, and the cell to be within half the door width of the axis. With
                // HalfExtent 12 and DoorWidth 4, the edge at x = 1, z = 12 is a doorway and the
                // one at x = 3 is not.
                var door = blueprint.Openings.HasFlag(direction)
                    && ((edge.X == 0 && Math.Abs(z) == blueprint.HalfExtent && Math.Abs(x) < blueprint.DoorWidth * .5f)
                        || (edge.Z == 0 && Math.Abs(x) == blueprint.HalfExtent && Math.Abs(z) < blueprint.DoorWidth * .5f));
                // Edges at constant z keep yaw 0; edges at constant x are turned 90 degrees.
                var yaw = edge.X == 0 ? 0f : 90f;
                var rotation = Quaternion.Euler(0f, yaw, 0f);
                // Wall levels are stacked one unit apart up to WallHeight, starting at DoorHeight
                // above a doorway so the opening stays clear.
                for (var level = door ? blueprint.DoorHeight : 0; level < blueprint.WallHeight; level += 1)
                {
                    var height = level;
                    yield return () => Piece(room, "stone_wall_2x1",
                        new Vector3(x, height + 1f, z), rotation, Vector3.one, false);
                }
                // A solid course backs the wall from the doorway top, or the floor, upward.
                var bottom = door ? blueprint.DoorHeight : 0;
                // The support is centred midway between bottom and WallHeight: WallHeight 6 over a
                // doorway of height 4 gives a course 2 tall centred at 5.
                yield return () => Support(room.Root, "Closed masonry course",
                    new Vector3(x, (blueprint.WallHeight + bottom) * .5f, z),
                    new Vector3(2f, blueprint.WallHeight - bottom, 1f), rotation);
            }
        }
        // Each dressing entry becomes its own step.
        foreach (var part in blueprint.Dressing) yield return () => Detail(room, part);
        // Each catalogue opening gets a short, closed vestibule.
        if (IsCatalogue)
        {
            // The four cardinal unit vectors; their x and z components are passed to Direction as
            // integers.
            foreach (var side in new[] { Vector3.forward, Vector3.right, Vector3.back, Vector3.left })
            {
                var direction = RiftRoomCatalogue.Direction((int)side.x, (int)side.z);
                if (!blueprint.Openings.HasFlag(direction)) continue;
                // Side rotated a quarter turn in the ground plane: forward (0, 0, 1) gives across
                // (1, 0, 0).
                var across = new Vector3(side.z, 0f, -side.x);
                // Length is at most 6 and shrinks as the room grows: HalfExtent 30 gives min(6, 4)
                // = 4.
                var length = Math.Min(6, 36 - blueprint.HalfExtent - 2);
                var height = blueprint.DoorHeight;
                var axis = Quaternion.LookRotation(side);
                // Centre of the vestibule, halfway along its length beyond the room's outer edge.
                var centre = side * (blueprint.HalfExtent + length * .5f);
                // Floor slab one unit thick whose top sits at floor level, rotated to run along
                // the side.
                yield return () => Support(room.Root, "Gallery vestibule support", centre + Vector3.down * .5f,
                    new Vector3(blueprint.DoorWidth, 1f, length), axis);
                yield return () => Support(room.Root, "Gallery vestibule roof", centre + Vector3.up * (height + .5f),
                    new Vector3(blueprint.DoorWidth, 1f, length), axis);
                // The cap closes the far end at HalfExtent + length, centred halfway up the door
                // height.
                yield return () => Support(room.Root, "Gallery vestibule cap", side * (blueprint.HalfExtent + length) + Vector3.up * (height * .5f),
                    new Vector3(blueprint.DoorWidth, height, 1f), axis);
                // Side supports flank both edges, then floor and roof pieces fill the span.
                foreach (var sign in new[] { -1, 1 })
                {
                    // Side supports sit half the door width either side of the centre line.
                    var edge = centre + across * (sign * blueprint.DoorWidth * .5f) + Vector3.up * (height * .5f);
                    yield return () => Support(room.Root, "Gallery vestibule side", edge,
                        new Vector3(1f, height, length), axis);
                }
                // Tile centres fall at odd offsets 1, 3, 5 beyond the room edge, matching 2-unit
                // tiles.
                for (var progress = 1; progress < length; progress += 2)
                {
                    // Across positions at odd offsets within the door width: DoorWidth 4 gives -1
                    // and 1.
                    for (var index = -blueprint.DoorWidth / 2 + 1; index < blueprint.DoorWidth / 2; index += 2)
                    {
                        var point = side * (blueprint.HalfExtent + progress) + across * index;
                        yield return () => Piece(room, "MountainKit_int_floor_2x2", point, Quaternion.identity, Vector3.one, false);
                        // The ceiling tile is flipped and raised by the door height, directly over
                        // its floor tile.
                        yield return () => Piece(room, "MountainKit_int_floor_2x2", point + Vector3.up * height,
                            Quaternion.Euler(180f, 0f, 0f), Vector3.one, true);
                    }
                }
                // Wall pieces close the far end, then line both sides.
                for (var progress = -blueprint.DoorWidth / 2 + 1; progress < blueprint.DoorWidth / 2; progress += 2)
                    for (var height2 = 0; height2 < height; height2++)
                    {
                        // Far-end wall pieces stand at the cap's distance, one per unit of height
                        // and per 2-unit column.
                        var point = side * (blueprint.HalfExtent + length) + across * progress + Vector3.up * (height2 + 1f);
                        var rotation = Quaternion.LookRotation(side);
                        yield return () => Piece(room, "stone_wall_2x1", point, rotation, Vector3.one, false);
                    }
                foreach (var currentSide in new[] { -1, 1 })
                    for (var progress = 1; progress < length; progress += 2)
                        for (var height2 = 0; height2 < height; height2++)
                        {
                            var point = side * (blueprint.HalfExtent + progress) + across * (currentSide * blueprint.DoorWidth * .5f)
                                + Vector3.up * (height2 + 1f);
                            // Side walls face along across instead of along side, lining the
                            // flanks at half the door width.
                            var rotation = Quaternion.LookRotation(across);
                            yield return () => Piece(room, "stone_wall_2x1", point, rotation, Vector3.one, false);
                        }
            }
        }
    }
    /// <summary>
    /// Copies each batch's pending matrices into the array Draw reads, then empties the list and
    /// trims its capacity. A batch with nothing pending keeps whatever Matrices it already had.
    /// </summary>
    private static void FinalizeBatches(Room room)
    {
        foreach (var batch in room.Batches.Values)
            if (batch.Pending.Count > 0) { batch.Matrices = batch.Pending.ToArray(); batch.Pending.Clear(); batch.Pending.TrimExcess(); }
    }
    /// <summary>
    /// Selecting the already lit room does nothing; otherwise the previous room's flames are
    /// stopped first.
    /// </summary>
    internal void SelectReviewRoom(int index)
    {
        if (index == _litRoom) return;
        EndReview();
        _litRoom = index;
        // An out-of-range index is still stored, so no flames play and EndReview's range check
        // later skips it.
        if (index < 0 || index >= _rooms.Count) return;
        foreach (var flame in _rooms[index].Flames)
            if (flame != null) flame.Play(true);
    }

    /// <summary>
    /// Stops and clears every flame of the lit room, if the index is valid, and always marks no
    /// room as lit.
    /// </summary>
    internal void EndReview()
    {
        if (_litRoom >= 0 && _litRoom < _rooms.Count)
            foreach (var flame in _rooms[_litRoom].Flames)
                if (flame != null) flame.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        _litRoom = -1;
    }

    // Renders one room into the given camera under review lighting, then restores
    // the previous lighting state.
    internal void RenderReview(Camera camera, int roomIndex, bool cutaway)
    {
        // A non-null _reviewCamera means a review render is already running, so a nested call
        // returns without drawing.
        if (!Ready || _reviewCamera != null || roomIndex < 0 || roomIndex >= _rooms.Count) return;
        SelectReviewRoom(roomIndex);
        var room = _rooms[roomIndex];
        var previousAmbientMode = RenderSettings.ambientMode;
        var previousAmbient = RenderSettings.ambientLight;
        var previousFog = RenderSettings.fogColor;
        var previousCeiling = RenderSettings.ambientSkyColor;
        var previousEquator = RenderSettings.ambientEquatorColor;
        var previousGround = RenderSettings.ambientGroundColor;
        var previousProbe = RenderSettings.ambientProbe;
        var previousAmbientIntensity = RenderSettings.ambientIntensity;
        var previousReflectionIntensity = RenderSettings.reflectionIntensity;
        var previousFogDensity = RenderSettings.fogDensity;
        var previousFogEnabled = RenderSettings.fog;
        var previousFogMode = RenderSettings.fogMode;
        // Built rooms use lighting band 0 and natural rooms band 8.
        var lighting = RiftLightingPolicy.ForBand(room.Blueprint.Natural == null ? 0 : 8);
        // The environment or its light may be absent; sun colour and intensity are then neither
        // changed nor restored.
        var sun = EnvMan.instance?.m_dirLight;
        var previousSun = sun != null ? sun.color : Color.black;
        var previousSunIntensity = sun != null ? sun.intensity : 0f;
        var backgroundColor = camera.backgroundColor;
        // Global shader colours are captured too, because they are overwritten alongside
        // RenderSettings.
        var ambientShaderProperty = Shader.PropertyToID("_AmbientColor");
        var sunShaderProperty = Shader.PropertyToID("_SunColor");
        var shaderAmbient = Shader.GetGlobalColor(ambientShaderProperty);
        var shaderSun = Shader.GetGlobalColor(sunShaderProperty);

        // Draw reads these two fields while camera.Render runs, so they must be set before
        // rendering and cleared afterwards.
        _reviewCamera = camera;
        _cutaway = cutaway;
        _roofState.Clear();
        try
        {
            RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Flat;
            RenderSettings.ambientLight = ToColor(lighting.ReviewAmbient);
            RenderSettings.ambientIntensity = lighting.ReviewAmbientIntensity;
            RenderSettings.reflectionIntensity = lighting.ReviewReflectionIntensity;
            RenderSettings.fog = true;
            RenderSettings.fogMode = FogMode.Exponential;
            RenderSettings.fogDensity = lighting.ReviewFogDensity;
            RenderSettings.fogColor = ToColor(lighting.Fog);
            camera.backgroundColor = ToColor(lighting.ReviewBackground);
            if (sun != null)
            {
                sun.color = ToColor(lighting.Sun);
                sun.intensity = lighting.DirectionalIntensity;
            }
            // The global shader colours are set to match the review ambient and the sun colour
            // scaled by its intensity.
            Shader.SetGlobalColor(ambientShaderProperty, RenderSettings.ambientLight);
            Shader.SetGlobalColor(sunShaderProperty, ToColor(lighting.Sun) * lighting.DirectionalIntensity);
            foreach (var light in room.Lights) if (light != null) light.enabled = true;
            // In cutaway mode each ceiling renderer's prior enabled state is recorded before
            // hiding it, so it can be put back exactly.
            if (cutaway)
                foreach (var renderer in room.CeilingRenderers)
                {
                    if (renderer == null) continue;
                    _roofState.Add((renderer, renderer.enabled));
                    renderer.enabled = false;
                }
            // Render draws synchronously, so all the temporary state above applies only to this
            // frame.
            camera.Render();
        }
        finally
        {
            // The finally block runs even if rendering throws. Room lights are switched off
            // afterwards rather than returned to an earlier state.
            foreach (var light in room.Lights) if (light != null) light.enabled = false;
            foreach (var state in _roofState) if (state.Item1 != null) state.Item1.enabled = state.Item2;
            _roofState.Clear();
            _reviewCamera = null;
            _cutaway = false;
            // Every captured setting is restored, including the sky, equator and ground colours
            // and the probe, which were never set above.
            RenderSettings.ambientMode = previousAmbientMode;
            RenderSettings.ambientLight = previousAmbient;
            RenderSettings.ambientIntensity = previousAmbientIntensity;
            RenderSettings.reflectionIntensity = previousReflectionIntensity;
            RenderSettings.ambientSkyColor = previousCeiling;
            RenderSettings.ambientEquatorColor = previousEquator;
            RenderSettings.ambientGroundColor = previousGround;
            RenderSettings.ambientProbe = previousProbe;
            RenderSettings.fog = previousFogEnabled;
            RenderSettings.fogMode = previousFogMode;
            RenderSettings.fogDensity = previousFogDensity;
            RenderSettings.fogColor = previousFog;
            if (sun != null) { sun.color = previousSun; sun.intensity = previousSunIntensity; }
            Shader.SetGlobalColor(ambientShaderProperty, shaderAmbient);
            Shader.SetGlobalColor(sunShaderProperty, shaderSun);
            camera.backgroundColor = backgroundColor;
        }
    }

    /// <summary>
    /// Submits instanced draws for every visible room, connector and screen module to one camera.
    /// </summary>
    private void Draw(Camera camera)
    {
        void DrawRooms(List<Room> rooms)
        {
            foreach (var room in rooms)
            {
                // Rooms whose root is gone, or whose bounds fall outside the frustum planes
                // computed in Draw, are skipped.
                if (room.Root == null || !GeometryUtility.TestPlanesAABB(_planes, room.Bounds)) continue;
                foreach (var batch in room.Batches.Values)
                    for (var index = 0; index < batch.Matrices.Length; index += 1023)
                    {
                        var count = Math.Min(1023, batch.Matrices.Length - index);
                        // The shared _drawBuffer is reused for every chunk and must hold at least
                        // 1023 matrices.
                        Array.Copy(batch.Matrices, index, _drawBuffer, 0, count);
                        // Review cutaway skips the ceiling batches.
                        if (camera == _reviewCamera && _cutaway && batch.Ceiling) continue;
                        Graphics.DrawMeshInstanced(batch.Part.Mesh, batch.Part.Submesh, batch.Part.Material, _drawBuffer, count, null,
                            UnityEngine.Rendering.ShadowCastingMode.TwoSided, true, LayerMask.NameToLayer("static_solid"),
                            camera, UnityEngine.Rendering.LightProbeUsage.Off);
                    }
            }
        }
        // Once the scene is disposed or its root is destroyed, the draw hook is detached so this
        // is not called again.
        if (_disposed || _root == null) { DetachDraw(); return; }
        if (ServerPresentation.Headless || !Ready || camera == null) return;
        var anchor = Origin;
        // A single room anchors the distance check at its own root; with no rooms, two layout
        // cells and one link, the anchor is the midpoint of cells spaced 72 units apart.
        if (_rooms.Count == 1)
        {
            if (_rooms[0].Root == null) return;
            anchor = _rooms[0].Root.position;
        }
        else if (_rooms.Count == 0 && _layout.Count == 2 && _links.Count == 1)
            anchor += new Vector3((_layout[0].X + _layout[1].X) * 72f * .5f, 0f,
                (_layout[0].Z + _layout[1].Z) * 72f * .5f);
        // Nothing is drawn when the camera is more than 800 units from the anchor; squared
        // magnitudes avoid a square root.
        if ((camera.transform.position - anchor).sqrMagnitude > 800f * 800f) return;
        // Frustum planes are computed once and shared by all three lists.
        GeometryUtility.CalculateFrustumPlanes(camera, _planes);
        DrawRooms(_rooms); DrawRooms(_connectors); DrawRooms(_screens);
    }
    /// <summary>
    /// Safe to call more than once. Nested try/finally blocks make each later release run even if
    /// an earlier one throws, ending with the session.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        DetachDraw();
        try
        {
            WalkingLights(null);
            EndReview();
        }
        finally
        {
            try
            {
                _work.Dispose();
                // The root is deactivated before Destroy, and is left alone when it has been
                // marked lost.
                if (!_nativeRootLost && _root != null) { _root.SetActive(false); Object.Destroy(_root); }
                DisposeScreens(); DisposeAquatic(); DisposeQuestMaterials();
                foreach (var mesh in _terraceMeshes)
                {
                    if (mesh != null) Object.Destroy(mesh);
                }
                _terraceMeshes.Clear();
                foreach (var mesh in _naturalMeshes.Values)
                {
                    if (mesh != null) Object.Destroy(mesh);
                }
                _naturalMeshes.Clear();
                // Without a cache lease, the scene releases its own stone texture.
                if (_session == null) _scenery.ReleaseRiftStoneTexture();
            }
            finally
            {
                try
                {
                    // Sources are disposed only when this scene owns them.
                    if (_ownsSources) { try { _scenery.Dispose(); } finally { _assets.Dispose(); } }
                }
                finally { _session?.Dispose(); }
            }
        }
    }
    /// <summary>
    /// Returns how outdoor a world position is: 1 inside natural rooms, 0 inside built rooms or
    /// outside everything, and a connector's own amount along its length.
    /// </summary>
    internal float OutdoorExposureAt(Vector3 position)
    {
        // When a quest landscape exists it answers alone, using the position relative to Origin.
        if (_questLandscape != null)
        {
            var local = position - Origin;
            return _questLandscape.OutdoorExposureAt(local.x, local.z);
        }
        if (!Ready) return 0f;
        for (var index = 0; index < _rooms.Count; index++)
        {
            var room = _rooms[index];
            var local = room.Root.InverseTransformPoint(position);
            // Only positions from 4 below the floor to 5 above the screen top count as inside this
            // room.
            if (local.y < -4f || local.y > ScreenTopHeight(index) + 5f) continue;
            // Natural rooms count as fully outdoor anywhere within 32 units of their centre.
            if (room.Blueprint.Natural != null && Mathf.Abs(local.x) <= 32f && Mathf.Abs(local.z) <= 32f)
                return 1f;
            // Snaps to the odd cell centre: 2.5 gives 3 and -0.5 gives -1.
            var x = Mathf.FloorToInt(local.x / 2f) * 2 + 1;
            var z = Mathf.FloorToInt(local.z / 2f) * 2 + 1;
            if (!room.FloorCells.Contains((x, z))) continue;
            // Without an outline any floor cell counts; with one, the point must lie inside it.
            if (room.VisibleOutline == null || room.VisibleOutline.Contains(local.x, local.z))
                return room.Blueprint.Natural == null ? 0f : 1f;
        }
        foreach (var room in _connectors)
        {
            var layout = room.Connector;
            if (layout == null) continue;
            var local = room.Root.InverseTransformPoint(position);
            // The point must lie between the connector's start and end, within its floor
            // half-width, and in the same vertical band.
            if (local.z < layout.Start || local.z > layout.End ||
                Mathf.Abs(local.x) > layout.FloorHalfWidth || local.y < -4f || local.y > layout.Height + 5f)
                continue;
            return layout.OutdoorAmountAt(local.z);
        }
        return 0f;
    }
    /// <summary>
    /// Builds an empty scene with no plan or layout, an inactive root and no work to do. It serves
    /// only as a holder for room modules.
    /// </summary>
    private RiftNativeScene(RiftNativeAssetLease assets, NativeScenery scenery)
    {
        Plan = null!; Origin = Vector3.zero; _layout = Array.Empty<RiftRoom>(); _links = Array.Empty<RiftLink>();
        _assets = assets;
        _scenery = scenery;
        _root = new("Beyond inactive immutable Rift room modules");
        _root.SetActive(false);
        _work = new PreparationWork(((IEnumerable<Action>)Array.Empty<Action>()).GetEnumerator());
    }
    /// <summary>
    /// The only way callers get the module-building instance, since the constructor is private.
    /// </summary>
    internal static RiftNativeScene CreateModuleBuilder(RiftNativeAssetLease assets, NativeScenery scenery)
        => new(assets, scenery);
}
