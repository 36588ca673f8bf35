/*
 * Turns room blueprints into deferred build steps and draws the resulting instanced geometry.
 * RoomSteps yields actions for floors, ceilings, support courses, walls, dressing and catalogue
 * vestibules, and WarmModuleSteps replays those steps once per socket subset while Record merges
 * identical recipes into shared module groups. The warm iterator reads state set by its own
 * earlier actions, such as probe.Blueprint, _recording and module.Groups, so each yielded action
 * must run before the next MoveNext. RenderReview temporarily swaps global lighting, fog and
 * shader colours for a single camera render and restores them in a finally block, and Draw reads
 * the same review camera and cutaway fields to hide ceiling batches. OutdoorExposureAt resolves a
 * world position against the quest landscape, then rooms, then connectors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Beyond.Core;
using UnityEngine;
using UnityEngine.Rendering;

namespace Beyond.Plugin.World;

internal sealed partial class RiftNativeScene : IDisposable
{
    #region review
    /// <summary>
    /// Yields work lazily, so nothing is built until a caller runs each action. Natural rooms are
    /// handed entirely to NaturalRoomSteps and skip all masonry below.
    /// </summary>
    private IEnumerable<Action> RoomSteps(Room room)
    {
        RiftRoomBlueprint blueprint = room.Blueprint;
        if (blueprint.Natural != null) { foreach (Action action in NaturalRoomSteps(room)) yield return action; yield break; }
        // Cells holding a timber tile; a stone tile sharing such a cell gets no floor piece of its
        // own, so the timber floor wins.
        HashSet<(int X, int Z)> raisedCells = new(blueprint.Floor.Where(t => t.Timber).Select(t => (t.X, t.Z)));
        foreach (RiftFloorTile part in blueprint.Floor)
        {
            // Floor pieces are pitched by the tile's slope and stretched along Z to the slope's
            // length. For slope 0.5, pitch is -atan(0.5) ≈ -26.57° and Z scale is
            // 2·sqrt(1.25)/floorSize.z ≈ 2.236/floorSize.z, while X is scaled so the mesh spans
            // exactly 2 units.
            if (part.Timber || !raisedCells.Contains((part.X, part.Z)))
                yield return () => { float pitch = -Mathf.Atan(part.Slope)*Mathf.Rad2Deg; Vector3 floorSize = Parts("MountainKit_int_floor_2x2").Item2; Piece(room, "MountainKit_int_floor_2x2", new(part.X,part.Height,part.Z), Quaternion.Euler(pitch,0,0), new(2/floorSize.x,1,2*Mathf.Sqrt(1+part.Slope*part.Slope)/floorSize.z)); };
            // Every stone tile gets a ceiling piece flipped 180° at CeilingHeight, even where
            // timber supplies the floor.
            if (!part.Timber)
                yield return () => Piece(room, "MountainKit_int_floor_2x2", new(part.X,blueprint.CeilingHeight,part.Z), Quaternion.Euler(180,0,0), Vector3.one, ceiling:true);
        }
        foreach (Action action in TerraceBackingSteps(room)) yield return action;
        // Stone tiles are grouped into rows by Z, and each run of X values spaced 2 apart becomes
        // one support slab. Columns 1,3,5,9 give runs (1,5) and (9,9): the first slab is centred
        // at x=3 with width 5-1+2=6, the second at x=9 with width 2.
        foreach (IGrouping<int, RiftFloorTile> row in blueprint.Floor.Where(t => !t.Timber).GroupBy(t => t.Z))
        {
            int[] columns = row.Select(t => t.X).OrderBy(x => x).ToArray();
            for (int index = 0; index < columns.Length;)
            {
                int first = columns[index];
                int last = first;
                while (++index < columns.Length && columns[index] == last + 2)
                    last = columns[index];
                // The actions run after the loop has moved on, so the run bounds are copied into
                // locals that the lambdas capture.
                int a = first;
                int b = last;
                int z = row.Key;
                // The floor course is a 1-unit slab directly under y=0, and the roof course sits
                // directly above CeilingHeight.
                yield return () => Support(room.Root, "Native floor course", new Vector3((float)(a+b)*.5f,-.5f,(float)z), new Vector3(b-a+2,1,2), Quaternion.identity);
                yield return () => Support(room.Root, "Opaque roof course", new Vector3((float)(a+b)*.5f,blueprint.CeilingHeight+.5f,(float)z), new Vector3(b-a+2,1,2), Quaternion.identity);
            }
        }
        // Walls are placed only on edges between a stone cell and a cell without stone; cells are
        // 2 units apart, so a neighbour differs by ±2 on one axis.
        HashSet<(int X, int Z)> cells = new(blueprint.Floor.Where(t => !t.Timber).Select(t => (t.X, t.Z)));
        // The Z-then-X order keeps the sequence of emitted wall steps stable across runs.
        foreach ((int X, int Z) cell in cells.OrderBy(p => p.Z).ThenBy(p => p.X))
        foreach ((int X, int Z) side in new[] { (0,2), (2,0), (0,-2), (-2,0) })
        {
            if (cells.Contains((cell.X+side.X, cell.Z+side.Z)))
                continue;
            // The wall sits on the shared edge, half a step from the cell centre. Cell (3,5) with
            // side (2,0) gives x=4, z=5.
            float x = cell.X + side.X*.5f, z = cell.Z + side.Z*.5f;
            RiftSocket direction = RiftRoomCatalogue.Direction(side.X/2, side.Z/2);
            // An edge becomes a doorway only when that side is open, the edge lies on the outer
            // boundary at ±HalfExtent, and it falls within the door width centred on the axis.
            // With HalfExtent 12 and DoorWidth 4, edges at z=12 with x=±1 qualify, while x=3 fails
            // 3<2.
            bool door = blueprint.Openings.HasFlag(direction) && ((side.X == 0 && Math.Abs(z) == blueprint.HalfExtent && Math.Abs(x) < blueprint.DoorWidth*.5f) || (side.Z == 0 && Math.Abs(x) == blueprint.HalfExtent && Math.Abs(z) < blueprint.DoorWidth*.5f));
            // Edges facing ±Z keep yaw 0, and edges facing ±X turn 90° to run along Z.
            float yaw = side.X == 0 ? 0 : 90;
            // Doorway edges start their stack at DoorHeight, which leaves the opening below it
            // empty.
            int bottom = door ? blueprint.DoorHeight : 0;
            for (int height = bottom; height < blueprint.WallHeight; height++)
            {
                // A C# for loop shares one variable across iterations, so without this copy every
                // deferred lambda would see WallHeight.
                int level = height;
                yield return () => Piece(room, "stone_wall_2x1", new(x,level+1,z), Quaternion.Euler(0,yaw,0), Vector3.one);
            }
            // One collider box covers the stacked pieces from bottom up to WallHeight. With
            // WallHeight 6 and DoorHeight 4, it is centred at y=5 and 2 units tall.
            yield return () => Support(room.Root, "Closed masonry course", new Vector3(x,(blueprint.WallHeight+bottom)*.5f,z), new Vector3(2,blueprint.WallHeight-bottom,1), Quaternion.Euler(0,yaw,0));
        }
        foreach (RiftDressing part in blueprint.Dressing) yield return () => Detail(room, part);
        // Catalogue scenes add a short enclosed corridor, with support, roof, end cap, side walls
        // and tiles, outside each open side.
        if (IsCatalogue)
        {
            foreach (Vector3 side in new[] { Vector3.forward, Vector3.right, Vector3.back, Vector3.left })
            {
                RiftSocket direction = RiftRoomCatalogue.Direction((int)side.x, (int)side.z);
                if (!blueprint.Openings.HasFlag(direction))
                    continue;
                // This vector is horizontal and perpendicular to the side: forward (0,0,1) gives
                // (1,0,0), and right (1,0,0) gives (0,0,-1).
                Vector3 across = new(side.z, 0, -side.x);
                // The corridor is 6 long unless 34-HalfExtent is smaller; HalfExtent 30 gives
                // length 4.
                int length = Math.Min(6, 36 - blueprint.HalfExtent - 2);
                int height = blueprint.DoorHeight;
                Quaternion axis = Quaternion.LookRotation(side);
                // The midpoint of the corridor, which starts at the room boundary and extends
                // length units outward.
                Vector3 centre = side * (blueprint.HalfExtent + length * .5f);
                yield return () => Support(room.Root, "Gallery vestibule support", centre + Vector3.down*.5f, new(blueprint.DoorWidth,1,length), axis);
                yield return () => Support(room.Root, "Gallery vestibule roof", centre + Vector3.up*(height+.5f), new(blueprint.DoorWidth,1,length), axis);
                // The cap closes the far end of the corridor at HalfExtent+length.
                yield return () => Support(room.Root, "Gallery vestibule cap", side * (blueprint.HalfExtent + length) + Vector3.up*(height*.5f), new(blueprint.DoorWidth,height,1), axis);
                foreach (int offset in new[] { -1, 1 })
                {
                    // The side colliders sit half a door width either side of the centre line.
                    Vector3 edge = centre + across * (offset * blueprint.DoorWidth * .5f) + Vector3.up * (height*.5f);
                    yield return () => Support(room.Root, "Gallery vestibule side", edge, new(1,height,length), axis);
                }
                // Floor and ceiling tiles are laid at odd steps and at lanes 2 apart across the
                // door. DoorWidth 4 gives lanes -1 and 1, and length 6 gives steps 1, 3 and 5.
                for (int step = 1; step < length; step += 2)
                for (int lane = -blueprint.DoorWidth / 2 + 1; lane < blueprint.DoorWidth / 2; lane += 2)
                {
                    Vector3 point = side * (blueprint.HalfExtent + step) + across * lane;
                    yield return () => Piece(room, "MountainKit_int_floor_2x2", point, Quaternion.identity, Vector3.one);
                    yield return () => Piece(room, "MountainKit_int_floor_2x2", point + Vector3.up*height, Quaternion.Euler(180,0,0), Vector3.one, ceiling: true);
                }
                // The visible end wall is a stack of pieces per lane from level 1 to height.
                for (int lane = -blueprint.DoorWidth / 2 + 1; lane < blueprint.DoorWidth / 2; lane += 2)
                for (int level = 0; level < height; level++)
                {
                    Vector3 point = side * (blueprint.HalfExtent + length) + across * lane + Vector3.up * (level + 1);
                    Quaternion rotation = Quaternion.LookRotation(side);
                    yield return () => Piece(room, "stone_wall_2x1", point, rotation, Vector3.one);
                }
                // Both side walls are stacked at every odd step and face along across.
                foreach (int offset in new[] { -1, 1 })
                for (int step = 1; step < length; step += 2)
                for (int level = 0; level < height; level++)
                {
                    Vector3 point = side * (blueprint.HalfExtent + step) + across * (offset * blueprint.DoorWidth * .5f) + Vector3.up * (level + 1);
                    Quaternion rotation = Quaternion.LookRotation(across);
                    yield return () => Piece(room, "stone_wall_2x1", point, rotation, Vector3.one);
                }
            }
        }
    }

    /// <summary>
    /// Moves each batch's pending matrices into its fixed Matrices array, which Draw reads.
    /// Clearing and trimming releases the list's storage, and a batch with nothing pending keeps
    /// its earlier array.
    /// </summary>
    private static void FinalizeBatches(Room room)
    {
        foreach (Batch batch in room.Batches.Values)
            if (batch.Pending.Count > 0)
            {
                batch.Matrices = batch.Pending.ToArray();
                batch.Pending.Clear();
                batch.Pending.TrimExcess();
            }
    }

    /// <summary>
    /// Selecting the current room does nothing. Otherwise the previous room's flames stop, and the
    /// index is stored even when it is out of range, in which case no flames play.
    /// </summary>
    internal void SelectReviewRoom(int index)
    {
        if (index == _litRoom) return;
        EndReview(); _litRoom = index;
        if (index < 0 || index >= _rooms.Count) return;
        // Play(true) also starts child particle systems.
        foreach (ParticleSystem flame in _rooms[index].Flames) if (flame != null) flame.Play(true);
    }

    /// <summary>
    /// Stops and clears the lit room's flames, including those of child systems, and marks that no
    /// room is lit.
    /// </summary>
    internal void EndReview()
    {
        if (_litRoom >= 0 && _litRoom < _rooms.Count)
            foreach (ParticleSystem flame in _rooms[_litRoom].Flames) if (flame != null) flame.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        _litRoom = -1;
    }
    /// <summary>
    /// Renders one room once with the review palette. Calls are ignored while another review render
    /// is in progress, before the scene is ready, or for an out-of-range index. Built rooms use
    /// palette band 0 and natural rooms use band 8.
    /// </summary>
    internal void RenderReview(Camera camera, int roomIndex, bool cutaway)
    {
        if (!Ready || _reviewCamera != null || roomIndex < 0 || roomIndex >= _rooms.Count) return;
        SelectReviewRoom(roomIndex);
        Room room = _rooms[roomIndex];
        // Every global that the try block changes is captured here, so the finally block can put
        // it back even if rendering throws.
        AmbientMode oldMode = RenderSettings.ambientMode; Color oldAmbientColor=RenderSettings.ambientLight, oldFog=RenderSettings.fogColor, oldSky=RenderSettings.ambientSkyColor, oldEquator=RenderSettings.ambientEquatorColor, oldGround=RenderSettings.ambientGroundColor; SphericalHarmonicsL2 oldProbe=RenderSettings.ambientProbe; float oldAmbient=RenderSettings.ambientIntensity, oldReflection=RenderSettings.reflectionIntensity, oldFogDensity=RenderSettings.fogDensity; bool oldHasFog=RenderSettings.fog; FogMode oldFogMode=RenderSettings.fogMode;
        RiftLightPalette palette = RiftLightingPolicy.ForBand(room.Blueprint.Natural == null ? 0 : 8);
        Light? directional = EnvMan.instance?.m_dirLight; Color oldDirectionalColor = directional != null ? directional.color : Color.black; float oldDirectionalIntensity = directional != null ? directional.intensity : 0;
        Color oldBackground = camera.backgroundColor; int ambientGlobal = Shader.PropertyToID("_AmbientColor"); int sunGlobal = Shader.PropertyToID("_SunColor");
        Color oldAmbientGlobal = Shader.GetGlobalColor(ambientGlobal), oldSunGlobal = Shader.GetGlobalColor(sunGlobal);
        // Draw reads these fields during camera.Render to leave out ceiling batches for this
        // camera only.
        _reviewCamera = camera; _cutaway = cutaway; _roofState.Clear();
        try
        {
            RenderSettings.ambientMode = AmbientMode.Flat; RenderSettings.ambientLight = ToColor(palette.ReviewAmbient); RenderSettings.ambientIntensity=palette.ReviewAmbientIntensity; RenderSettings.reflectionIntensity=palette.ReviewReflectionIntensity;
            RenderSettings.fog=true; RenderSettings.fogMode=FogMode.Exponential; RenderSettings.fogDensity=palette.ReviewFogDensity; RenderSettings.fogColor=ToColor(palette.Fog);
            camera.backgroundColor=ToColor(palette.ReviewBackground); if(directional!=null){directional.color=ToColor(palette.Sun);directional.intensity=palette.DirectionalIntensity;}
            Shader.SetGlobalColor(ambientGlobal,RenderSettings.ambientLight);Shader.SetGlobalColor(sunGlobal,ToColor(palette.Sun)*palette.DirectionalIntensity);
            foreach (Light? light in room.Lights) if (light != null) light.enabled = true;
            // Each ceiling renderer's prior enabled state is stored so it can be restored exactly
            // afterwards.
            if (cutaway) foreach (Renderer? renderer in room.CeilingRenderers) if (renderer != null) { _roofState.Add((renderer, renderer.enabled)); renderer.enabled = false; }
            camera.Render();
        }
        finally
        {
            // Room lights are always left disabled after a review, whatever their earlier state.
            foreach (Light? light in room.Lights) if (light != null) light.enabled = false;
            foreach ((Renderer? renderer, bool enabled) in _roofState) if (renderer != null) renderer.enabled = enabled;
            _roofState.Clear(); _reviewCamera = null; _cutaway = false;
            RenderSettings.ambientMode=oldMode;RenderSettings.ambientLight=oldAmbientColor;RenderSettings.ambientIntensity=oldAmbient;RenderSettings.reflectionIntensity=oldReflection;RenderSettings.ambientSkyColor=oldSky;RenderSettings.ambientEquatorColor=oldEquator;RenderSettings.ambientGroundColor=oldGround;RenderSettings.ambientProbe=oldProbe;
            RenderSettings.fog=oldHasFog;RenderSettings.fogMode=oldFogMode;RenderSettings.fogDensity=oldFogDensity;RenderSettings.fogColor=oldFog;
            if(directional!=null){directional.color=oldDirectionalColor;directional.intensity=oldDirectionalIntensity;}
            Shader.SetGlobalColor(ambientGlobal,oldAmbientGlobal);Shader.SetGlobalColor(sunGlobal,oldSunGlobal);
            camera.backgroundColor=oldBackground;
        }
    }
    #endregion

    /// <summary>
    /// Draws each room's instanced batches for the given camera. A disposed scene unhooks itself
    /// from drawing instead of drawing.
    /// </summary>
    private void Draw(Camera camera)
    {
        if (_disposed || _root == null) { DetachDraw(); return; }
        if (ServerPresentation.Headless || !Ready || camera == null) return;
        Vector3 center = Origin;
        // The distance reference is the single room's root when there is one room. When no rooms
        // exist and the layout is two cells with one link, it is the midpoint of those two cells
        // on a 72-unit grid.
        if (_rooms.Count == 1) { if (_rooms[0].Root == null) return; center = _rooms[0].Root.position; }
        else if (_rooms.Count == 0 && _layout.Count == 2 && _links.Count == 1) center += new Vector3((_layout[0].X + _layout[1].X) * 72 * .5f, 0, (_layout[0].Z + _layout[1].Z) * 72 * .5f);
        // Cameras more than 800 units from the reference point draw nothing.
        if ((camera.transform.position - center).sqrMagnitude > 800f * 800f) return;
        GeometryUtility.CalculateFrustumPlanes(camera, _planes);
        DrawRooms(_rooms); DrawRooms(_connectors); DrawRooms(_screens);
        void DrawRooms(List<Room> rooms)
        {
            foreach (Room room in rooms)
            {
                // Rooms whose bounds lie outside the camera frustum are skipped.
                if (room.Root == null || !GeometryUtility.TestPlanesAABB(_planes, room.Bounds)) continue;
                foreach (Batch batch in room.Batches.Values)
                for (int start = 0; start < batch.Matrices.Length; start += 1023)
                {
                    int count = Math.Min(1023, batch.Matrices.Length - start);
                    Array.Copy(batch.Matrices, start, _drawBuffer, 0, count);
                    if (camera != _reviewCamera || !_cutaway || !batch.Ceiling)
                        Graphics.DrawMeshInstanced(batch.Part.Mesh, batch.Part.Submesh, batch.Part.Material, _drawBuffer, count, null, ShadowCastingMode.TwoSided, true, LayerMask.NameToLayer("static_solid"), camera, LightProbeUsage.Off);
                }
            }
        }
    }
    /// <summary>
    /// Returns how outdoors a position is. The quest landscape answers first; otherwise the first
    /// room or connector containing the point decides, and anything else gives 0.
    /// </summary>
    internal float OutdoorExposureAt(Vector3 position)
    {
        if (_questLandscape != null)
        {
            Vector3 local = position - Origin;
            return _questLandscape.OutdoorExposureAt(local.x, local.z);
        }
        if (!Ready) return 0;
        for (int roomIndex = 0; roomIndex < _rooms.Count; roomIndex++)
        {
            Room room = _rooms[roomIndex];
            Vector3 p = room.Root.InverseTransformPoint(position);
            // Only points from 4 below the floor to 5 above the room's screen top count as inside.
            if (p.y < -4f || p.y > ScreenTopHeight(roomIndex) + 5f)
                continue;
            // Natural rooms count as fully outdoors anywhere within 32 units of their centre on
            // both axes.
            if (room.Blueprint.Natural != null && Mathf.Abs(p.x) <= 32f && Mathf.Abs(p.z) <= 32f)
                return 1f;
            // The position snaps to the odd-valued centre of its 2-unit cell: x=2.7 gives 3, and
            // x=-0.5 gives -1.
            int cellX = Mathf.FloorToInt(p.x / 2f) * 2 + 1;
            int cellZ = Mathf.FloorToInt(p.z / 2f) * 2 + 1;
            if (!room.FloorCells.Contains((cellX, cellZ)) || room.VisibleOutline != null && !room.VisibleOutline.Contains(p.x, p.z))
                continue;
            // Reaching this line means the point is on a floor cell inside any visible outline.
            return room.Blueprint.Natural != null ? 1f : 0f;
        }
        foreach (Room room in _connectors)
        {
            RiftConnectorLayout? layout = room.Connector;
            if (layout == null)
                continue;
            Vector3 p = room.Root.InverseTransformPoint(position);
            if (p.z < layout.Start || p.z > layout.End || Mathf.Abs(p.x) > layout.FloorHalfWidth
                || p.y < -4f || p.y > layout.Height + 5f)
                continue;
            // Connectors take their exposure from the layout's profile along Z, once the point is
            // within their length, half-width and height band.
            return layout.OutdoorAmountAt(p.z);
        }
        return 0f;
    }

    /// <summary>
    /// Creates a builder whose root is inactive, so warmed module objects stay hidden, with no
    /// plan, no layout and an empty work queue.
    /// </summary>
    private RiftNativeScene(RiftNativeAssetLease assets, NativeScenery scenery)
    {
        Plan = null;
        Origin = Vector3.zero;
        _layout = Array.Empty<RiftRoom>();
        _links = Array.Empty<RiftLink>();
        _assets = assets;
        _scenery = scenery;
        _root = new GameObject("Beyond inactive immutable Rift room modules");
        _root.SetActive(false);
        _work = new PreparationWork(Array.Empty<Action>().AsEnumerable().GetEnumerator());
    }
    internal static RiftNativeScene CreateModuleBuilder(RiftNativeAssetLease assets, NativeScenery scenery) => new(assets, scenery);
    /// <summary>
    /// Each template's RoomSteps are replayed for every subset of its sockets, with each subset
    /// marked by bit 1&lt;&lt;subset. Sockets 0b0101 give subsets 0, 1, 4 and 5. Recipes are packed
    /// into groups by variant mask, and connector layouts are warmed after all templates.
    /// </summary>
    internal IEnumerable<Action> WarmModuleSteps(Dictionary<string, RoomModule> modules, Dictionary<string, Dictionary<RiftSocket, RiftRoomBlueprint>> descriptions, Action completed)
    {
        foreach (RiftRoomTemplate template in RiftRoomCatalogue.All)
        {
            RoomModule module = new() { Prefab = template.Prefab };
            Room probe = new();
            for (int subset = 0; subset < 16; subset++)
            {
                // A subset containing any socket the template lacks is skipped; subset 0 always
                // passes, so the blueprint read at group creation exists.
                if ((subset & ~(int)template.Sockets) != 0)
                    continue;
                int sockets = subset;
                yield return () => { RiftRoomBlueprint description = descriptions[template.Prefab][(RiftSocket)sockets]; module.Blueprints.Add((RiftSocket)sockets, description); probe.Blueprint = description; _recording = module; _recordingVariant = (ushort)(1 << sockets); };
                foreach (Action step in RoomSteps(probe)) yield return step;
            }
            yield return () => _recording = null;
            // A group is keyed by its variant mask and holds at most 24 object recipes; a full
            // group is replaced by a new one under the same key.
            Dictionary<ushort, ModuleGroup> groups = new();
            IEnumerable<Recipe> recipes = module.Recipes.Values;
            if (template.NaturalIndex >= 0)
            {
                List<Recipe> ordered = new(module.Recipes.Values);
                // Natural collision recipes are sorted after all others, so they land in the last
                // groups.
                ordered.Sort((a, b) => (a.Kind == RecipeKind.NaturalCollision ? 1 : 0).CompareTo(b.Kind == RecipeKind.NaturalCollision ? 1 : 0));
                recipes = ordered;
            }
            foreach (Recipe part in recipes)
                yield return () =>
            {
                if (!groups.TryGetValue(part.Variants, out ModuleGroup? group) || group.ObjectRecipes >= 24)
                {
                    group = new ModuleGroup();
                    group.Initialize(_root.transform, part.Variants, module.Blueprints[(RiftSocket)0]);
                    groups[part.Variants] = group; module.Groups.Add(group);
                }
                group.Build(this, part);
            };
            // module.Groups is read only when the iterator reaches this point, after the build
            // actions above have run.
            foreach (ModuleGroup group in module.Groups) yield return group.Finish;
            // The recipes are discarded once built, and the completed callback fires once per
            // template, not for connectors.
            yield return () => { module.Recipes.Clear(); modules.Add(module.Prefab, module); completed(); };
        }
        foreach (RiftConnectorLayout connector in RiftConnectorLayout.WarmLayouts)
        {
            RoomModule module = new() { Prefab = connector.Key };
            // The connector probe borrows the first catalogue template's no-socket blueprint,
            // which exists only after the template loop has finished.
            Room probe = new() { Blueprint = modules[RiftRoomCatalogue.All[0].Prefab].Blueprints[(RiftSocket)0] };
            module.Blueprints.Add((RiftSocket)0, probe.Blueprint);
            yield return () => { _recording = module; _recordingVariant = 1; };
            foreach (Action step in ConnectorSteps(probe, connector)) yield return step;
            yield return () => _recording = null;
            List<Recipe> prepared = new(module.Recipes.Values);
            prepared.Sort((a, b) => (a.Kind == RecipeKind.NaturalCollision ? 1 : 0).CompareTo(b.Kind == RecipeKind.NaturalCollision ? 1 : 0));
            // Connectors record a single variant, so their recipes fill one group after another in
            // sorted order.
            ModuleGroup? group = null;
            foreach (Recipe part in prepared)
                yield return () =>
            {
                if (group == null || group.ObjectRecipes >= 24)
                {
                    group = new ModuleGroup();
                    group.Initialize(_root.transform, 1, probe.Blueprint);
                    module.Groups.Add(group);
                }
                group.Build(this, part);
            };
            foreach (ModuleGroup activeGroup in module.Groups) yield return activeGroup.Finish;
            yield return () => { module.Recipes.Clear(); modules.Add(module.Prefab, module); };
        }
    }
    /// <summary>
    /// Requires a module to be recording. The first call for a key creates its recipe, and later
    /// calls only add the current variant bit. A key seen in subsets 0 and 5 ends with mask 1|32 =
    /// 0x21.
    /// </summary>
    private void Record(RecipeKey key, Func<Recipe> create)
    {
        RoomModule module = _recording!;
        if (!module.Recipes.TryGetValue(key, out Recipe? recipe))
        {
            recipe = create();
            module.Recipes.Add(key, recipe);
        }
        recipe.Variants |= _recordingVariant;
    }
}
