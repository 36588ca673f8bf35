/*
 * Builds and manages the Unity side of a Rift scene. Natural and quest meshes are uploaded once
 * into the shared _naturalMeshes cache, then either queued as per-room batch transforms or
 * attached as mesh colliders. Quest props get cached materials and point lights whose visibility
 * follows the viewer, and the cage gate and forge barrier open one way only. Outdoor screens are
 * described on a worker task from a blueprint snapshot and checked against vertex, triangle and
 * height budgets, then staged back as step actions that build batches and widen room bounds. Each
 * step enumerator expects the caller to invoke every yielded action before advancing, because
 * later steps read state that earlier actions assign.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;

namespace Beyond.Plugin.World;

internal sealed partial class RiftNativeScene : IDisposable
{
    /// <summary>
    /// While a recording is active, this method only records a recipe. Otherwise it realises the
    /// shape: a collision call attaches a MeshCollider to the cached mesh, and a visual call adds
    /// one world matrix to a room batch. Only the non-collision path creates the mesh, so a
    /// collision call for an Identity must come after a visual or support call for the same
    /// Identity.
    /// </summary>
    private void NaturalSurface(Room room, NaturalShape shape, bool collision, Vector3 at = default,
        Quaternion? rotation = null)
    {
        var turn = rotation ?? Quaternion.identity;
        if (_recording is not null)
        {
            var kind = collision ? RecipeKind.NaturalCollision : RecipeKind.NaturalSurface;
            // The key text joins Identity with two flags, so "X" becomes "X/visible/snow" or
            // "X/support/plain" and these variants record separately. Bank is carried as a scale
            // of one or zero.
            Record(new RecipeKey(kind,
                    shape.Identity + (shape.Visible ? "/visible" : "/support") +
                    (shape.Snow ? "/snow" : "/plain"), at,
                    shape.Bank ? Vector3.one : Vector3.zero, turn, shape.Ceiling),
                () => new Recipe { Kind = kind, Natural = shape, At = at, Rotation = turn });
            // Nothing is created while recording; the factory lambda only runs if Record needs a
            // new recipe.
            return;
        }

        if (!_naturalMeshes.TryGetValue(shape.Identity, out var mesh))
        {
            if (collision)
                throw new InvalidOperationException(
                    "Natural Rift collider was queued before its mesh upload.");
            // The cache is keyed by Identity alone, so later calls with the same Identity reuse
            // this mesh whatever their Label, Bank or Snow values.
            mesh = new Mesh { name = "Beyond original natural stone " + shape.Label };
            _naturalMeshes.Add(shape.Identity, mesh);
            mesh.vertices = shape.Vertices;
            mesh.triangles = shape.Triangles;
            mesh.uv = shape.UV;
            mesh.normals = shape.Normals;
            // Each vertex gets opaque white, with 255 on all four channels, so the colour array
            // matches the vertex count.
            var colours = new Color32[shape.Vertices.Length];
            for (var i = 0; i < colours.Length; i++)
                colours[i] = new Color32(255, 255, 255, 255);
            mesh.colors32 = colours;
            // Bounds and tangents are recalculated after vertices, UVs and normals are assigned,
            // because tangents are derived from those arrays.
            mesh.RecalculateBounds();
            mesh.RecalculateTangents();
        }

        if (collision)
        {
            // The collider lives on the static_solid layer, and SetParent with false keeps at and
            // turn as positions relative to the room root.
            var body = new GameObject("Beyond natural collision " + shape.Label)
                { layer = LayerMask.NameToLayer("static_solid") };
            body.transform.SetParent(room.Root, false);
            body.transform.localPosition = at;
            body.transform.localRotation = turn;
            var physical = body.AddComponent<MeshCollider>();
            physical.sharedMesh = mesh;
            physical.contactOffset = 0.005f;
            return;
        }

        // Support-only shapes and headless servers still get the mesh uploaded above, which
        // colliders need, but they get no render batch.
        if (!shape.Visible || ServerPresentation.Headless)
            return;
        var material = _scenery.RiftNaturalMaterial(shape.Bank, shape.Snow);
        // Shapes that share mesh, material and ceiling flag share one batch, and the other two key
        // members are fixed at zero here.
        var batchKey = (mesh, material, 0, shape.Ceiling, (ushort)0);
        if (!room.Batches.TryGetValue(batchKey, out var batch))
        {
            batch = new Batch
            {
                Part = new NativeScenery.LandscapePart(mesh, material, 0, Matrix4x4.identity),
                Ceiling = shape.Ceiling
            };
            room.Batches.Add(batchKey, batch);
        }

        // The world matrix is captured now, from the room root's current placement times the local
        // TRS, so moving the root later does not move already-queued instances.
        batch.Pending.Add(room.Root.localToWorldMatrix *
                          Matrix4x4.TRS(at, turn, Vector3.one));
    }

    /// <summary>
    /// Only quest 3 has a forge barrier. Each pass yields one PrepareStep until the barrier reports
    /// Ready, so Ready only changes if the caller invokes the yielded actions.
    /// </summary>
    private IEnumerable<Action> QuestMissionScenerySteps(Room room,
        QuestLandscapeLayout landscape)
    {
        if (landscape.Quest != 3)
            yield break;
        _questForgeBarrier = new QuestForgeBarrier();
        while (!_questForgeBarrier.Ready)
            yield return () => _questForgeBarrier.PrepareStep(room.Root);
    }

    private void BuildQuestCageGate(Room room, QuestSceneryPiece piece)
    {
        var description = QuestSceneryMesh.Build(piece);
        // Builds the gate from the generated quest piece. Its mesh is cached under a fixed key
        // with Add, so a second call throws on the duplicate key.
        var shape = NaturalDescription(description.Id, description.Vertices, description.Triangles,
            description.UV, description.Normals, true, false, 1f);
        var collisionMesh = new Mesh
        {
            name = "Ashvein hinged cage gate", vertices = shape.Vertices,
            triangles = shape.Triangles, uv = shape.UV, normals = shape.Normals
        };
        _naturalMeshes.Add("quest.cage.gate", collisionMesh);
        collisionMesh.RecalculateBounds();
        collisionMesh.RecalculateTangents();

        var pivotObject = new GameObject("Miner cage hinge");
        pivotObject.transform.SetParent(room.Root, false);
        // The pivot sits at the piece's left edge and the gate is offset back by half its width,
        // so the gate keeps its position but rotates about the edge. For example, X=4 and Width=2
        // put the pivot at 3 and the gate at local 1, which is world 4.
        pivotObject.transform.localPosition =
            new Vector3(piece.X - piece.Width * .5f, piece.Y, piece.Z);
        _questCageHinge = pivotObject.transform;

        var gateObject = new GameObject("Miner cage gate");
        gateObject.transform.SetParent(pivotObject.transform, false);
        gateObject.transform.localPosition = Vector3.right * (piece.Width * .5f);
        var layer = LayerMask.NameToLayer("static_solid");
        // NameToLayer returns -1 for an unknown layer name, and that value cannot be assigned to a
        // GameObject.
        if (layer < 0)
            throw new InvalidOperationException("Cage collision layer is unavailable.");
        gateObject.layer = layer;
        gateObject.AddComponent<MeshFilter>().sharedMesh = collisionMesh;
        if (!ServerPresentation.Headless)
            gateObject.AddComponent<MeshRenderer>().sharedMaterial = QuestMaterial(piece);
        // The renderer and the collider share collisionMesh, so the collider follows the gate when
        // the hinge rotates.
        _questCageDoor = gateObject.AddComponent<MeshCollider>();
        ((MeshCollider)_questCageDoor).sharedMesh = collisionMesh;
        _placed++;
    }

    internal void SetQuestCageOpen(bool open)
    {
        // The cage only opens: a false argument, a repeat call, or a call before the gate is built
        // does nothing.
        if (!open || _questCageReleased || _questCageHinge is null)
            return;
        _questCageReleased = true;
        if (_questCageDoor is not null)
            _questCageDoor.enabled = false;
        _questCageHinge.localRotation = Quaternion.Euler(0, 110, 0);
        // SyncTransforms pushes the hinge rotation into physics immediately, instead of at the
        // next simulation step.
        Physics.SyncTransforms();
    }

    internal void SetQuestForgeOpen(bool open)
    {
        // The null-conditional check also covers a scene without a forge barrier, and a barrier
        // that is still preparing.
        if (!open || _questForgeBarrier?.Ready != true)
            return;
        _questForgeBarrier.SetOpen(true);
        Physics.SyncTransforms();
    }

    private static bool QuestRoof(QuestSceneryPiece piece) =>
        piece.Asset == "roof" || piece.Asset.EndsWith("_vault", StringComparison.Ordinal) ||
        piece.Asset is "native:wood_roof" or "native:wood_roof_top";

    private void QuestSurface(Room room, NaturalShape shape, QuestSceneryPiece piece,
        Vector3 at, Quaternion turn)
    {
        // Uses the same mesh cache as NaturalSurface, but has no recording path and no visibility
        // flag. The mesh is added to the cache only after its data and tangents are set.
        if (!_naturalMeshes.TryGetValue(shape.Identity, out var mesh))
        {
            mesh = new Mesh { name = "Ashvein stone object " + shape.Label };
            mesh.vertices = shape.Vertices;
            mesh.triangles = shape.Triangles;
            mesh.uv = shape.UV;
            mesh.normals = shape.Normals;
            var colours = new Color32[shape.Vertices.Length];
            for (var i = 0; i < colours.Length; i++)
                colours[i] = new Color32(255, 255, 255, 255);
            mesh.colors32 = colours;
            mesh.RecalculateBounds();
            mesh.RecalculateTangents();
            _naturalMeshes.Add(shape.Identity, mesh);
        }
        if (ServerPresentation.Headless)
            return;
        var material = QuestMaterial(piece);
        var key = (mesh, material, 0, shape.Ceiling, (ushort)0);
        if (!room.Batches.TryGetValue(key, out var batch))
        {
            batch = new Batch
            {
                Part = new NativeScenery.LandscapePart(mesh, material, 0, Matrix4x4.identity),
                Ceiling = shape.Ceiling
            };
            room.Batches.Add(key, batch);
        }
        batch.Pending.Add(room.Root.localToWorldMatrix * Matrix4x4.TRS(at, turn, Vector3.one));
        // _placed is counted only for rendered instances; headless servers return above without
        // counting.
        _placed++;
    }

    private Material QuestMaterial(QuestSceneryPiece piece)
    {
        var family = QuestSceneryMesh.MaterialFamily(piece);
        var mineStone = QuestMineStoneArt.Uses(piece);
        var tileScale = mineStone ? QuestMineStoneArt.ScaleFor(piece) : 1f;
        // Mine-stone pieces whose tile scale differs from 1 get their own cache entry. For
        // example, family "wall" at scale 2 becomes "wall/mine-wall", while at scale 1 it shares
        // "wall" with other wall pieces. The first piece to create a key fixes the tint, texture
        // and tile scale used by every later piece with that key.
        var cacheKey = family + (mineStone && tileScale != 1f ? "/mine-wall" : "");
        if (_questMaterials.TryGetValue(cacheKey, out var material))
            return material;
        // Copies the shared natural material, with the bank variant for every family except floor
        // and without snow, and enables GPU instancing for the batches.
        material = new Material(_scenery.RiftNaturalMaterial(family != "floor", false))
        {
            name = "Ashvein " + family,
            enableInstancing = true
        };
        _questMaterials.Add(cacheKey, material);
        var tint = QuestSceneryMesh.Tint(piece);
        material.color = new Color(tint.Item1, tint.Item2, tint.Item3);
        // Mine stone uses the texture uploaded by UploadQuestStone; other pieces look up their
        // family name. When no texture is found, the copied base texture is kept.
        if (_questTextures.TryGetValue(mineStone ? "mine_stone" : family, out var texture))
        {
            material.mainTexture = texture;
            material.mainTextureScale = Vector2.one * tileScale;
            if (mineStone && material.HasProperty("_MossTex"))
                material.SetTexture("_MossTex", texture);
        }
        // Book ink drops any texture assigned above, so only the tint colour shows.
        if (family == "book_ink")
            material.mainTexture = null;
        if (family == "iron")
        {
            if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", .30f);
            if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", .22f);
        }
        if (family == "water" && material.HasProperty("_Glossiness"))
            material.SetFloat("_Glossiness", .20f);
        // The emission keyword and colour are applied even if the Standard shader is not found.
        // Coals use red and green channels above 1, which give a stronger glow than an azurite
        // piece's dim blue.
        if (family == "azurite" || family == "coals")
        {
            // Emissive quest props use Unity's standard shader.
            var standard = Shader.Find("Standard");
            if (standard != null && standard.isSupported)
                material.shader = standard;
            material.EnableKeyword("_EMISSION");
            if (material.HasProperty("_EmissionColor"))
                material.SetColor("_EmissionColor",
                    family == "azurite" ? new Color(.012f, .085f, .16f)
                        : new Color(2.1f, .35f, .035f));
            if (material.HasProperty("_Glossiness"))
                material.SetFloat("_Glossiness", family == "azurite" ? .42f : .05f);
        }
        return material;
    }

    private void QuestFixture(Room room, QuestSceneryPiece piece, bool nativeModel = false,
        ParticleSystem? flame = null)
    {
        // On headless servers, nothing is placed or counted here, including the coals mesh.
        if (ServerPresentation.Headless)
            return;
        // Generated glowing coals are placed through QuestSurface only when no native model
        // supplies them.
        if (piece.Kind == QuestSceneryKind.CoalsGlow && !nativeModel)
        {
            var coals = QuestSceneryMesh.Coals(piece);
            var description = QuestSceneryMesh.Build(coals);
            var shape = NaturalDescription(description.Id, description.Vertices,
                description.Triangles, description.UV, description.Normals, true);
            QuestSurface(room, shape, coals, new Vector3(coals.X, coals.Y, coals.Z),
                Quaternion.Euler(0, coals.Yaw, 0));
        }
        // At most 24 fixtures are accepted. The coals surface above is queued before this check
        // runs.
        if (_questFixtures.Count >= 24)
            throw new InvalidOperationException("Quest fixture budget exceeded.");
        if (flame != null)
        {
            var main = flame.main;
            // AlwaysSimulate keeps the flame simulating while it is off screen.
            main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
        }
        var lightObject = new GameObject(piece.Kind == QuestSceneryKind.AzuriteGlow
            ? "Azurite reflected light" : "Mine worklight");
        lightObject.transform.SetParent(room.Root, false);
        lightObject.transform.localPosition = new Vector3(piece.X, piece.Y + piece.Height + .15f, piece.Z);
        var light = lightObject.AddComponent<Light>();
        light.type = LightType.Point;
        light.shadows = LightShadows.None;
        light.renderMode = LightRenderMode.ForcePixel;
        // This requires _questLandscape to be set before any fixture is built.
        light.range = QuestSceneryLighting.Range(_questLandscape!.Quest, piece);
        light.intensity = QuestSceneryLighting.Intensity(_questLandscape.Quest, piece);
        light.color = piece.Kind == QuestSceneryKind.AzuriteGlow
            ? new Color(.14f, .48f, .8f) : new Color(1, .59f, .27f);
        // Lights start disabled and are switched on by QuestWalkingLights. _questFixtures and
        // _questFixtureFlames stay parallel by index, and a flame entry may be null.
        light.enabled = false;
        room.Lights.Add(light);
        _questFixtures.Add(piece);
        _questFixtureFlames.Add(flame);
    }

    private void QuestWalkingLights(Vector3? viewer)
    {
        // The fixtures count as visible only with a viewer, a loaded quest landscape and at least
        // one room. The method does nothing unless that state changes.
        var visible = viewer.HasValue && _questLandscape != null && _rooms.Count > 0;
        if (visible == _questFixturesVisible)
            return;
        _questFixturesVisible = visible;
        // The new state is stored before this return, so with no rooms it is remembered as hidden.
        if (_rooms.Count == 0)
            return;
        // Every light in the first room's list is switched, not only the ones this file added.
        var lights = _rooms[0].Lights;
        for (var i = 0; i < lights.Count; i++)
        {
            var light = lights[i];
            if (light != null)
                light.enabled = visible;
        }
        for (var i = 0; i < _questFixtureFlames.Count; i++)
        {
            var flame = _questFixtureFlames[i];
            if (flame == null)
                continue;
            if (visible)
            {
                if (!flame.isPlaying)
                    flame.Play(false);
            }
            else if (flame.isPlaying || flame.particleCount != 0)
                flame.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
        }
    }

    private void DisposeQuestMaterials()
    {
        // Also destroys the mine stone texture. Resetting the visibility flag lets the next
        // QuestWalkingLights call with a viewer switch everything on again.
        foreach (var material in _questMaterials.Values)
            if (material != null) Object.Destroy(material);
        _questMaterials.Clear();
        foreach (var texture in _questTextures.Values)
            if (texture != null) Object.Destroy(texture);
        _questTextures.Clear();
        _questForgeBarrier?.Dispose();
        _questForgeBarrier = null;
        _questFixturesVisible = false;
        _questFixtures.Clear();
        _questFixtureFlames.Clear();
    }

    private static byte[] ReadQuestStone()
    {
        using Stream stream = typeof(RiftNativeScene).Assembly.GetManifestResourceStream(
            "Beyond.Quest.MineStone.png") ??
            throw new InvalidDataException("The reviewed quest mine stone texture is missing.");
        if (stream.Length != 3379085L)
            throw new InvalidDataException(
                "The quest mine stone texture has an unsupported encoded size.");
        // The capacity equals the expected length, so copying does not reallocate.
        using var buffer = new MemoryStream(3379085);
        stream.CopyTo(buffer);
        var bytes = buffer.ToArray();
        using var sha256 = SHA256.Create();
        if (BitConverter.ToString(sha256.ComputeHash(bytes)).Replace("-", "") !=
            "93C4C44BCF78EF59F5C7DE4D59D131CAAA730B8F8A17166B57FA323112DAF3C2")
            throw new InvalidDataException(
                "The quest mine stone texture differs from its reviewed content.");
        // Reads a big-endian 32-bit integer. For example, bytes 00 00 04 E6 give 1254.
        static int Size(byte[] bytes, int offset) =>
            bytes[offset] << 24 | bytes[offset + 1] << 16 |
                bytes[offset + 2] << 8 | bytes[offset + 3];
        // Checks the PNG signature, then the width and height fields of the IHDR chunk at offsets
        // 16 and 20.
        if (bytes[0] != 0x89 || bytes[1] != 0x50 || bytes[2] != 0x4E || bytes[3] != 0x47 ||
            Size(bytes, 16) != 1254 ||
            Size(bytes, 20) != 1254)
            throw new InvalidDataException("The quest mine stone texture has an unsupported PNG header.");
        return bytes;
    }

    private void UploadQuestStone(byte[] bytes)
    {
        // The 2x2 size is replaced when LoadImage decodes. The texture is created with mipmaps in
        // sRGB, and passing true to LoadImage drops the CPU-side copy after upload.
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true, false)
        {
            name = "Beyond quest mine stone v1",
            wrapMode = TextureWrapMode.Repeat,
            filterMode = FilterMode.Trilinear,
            anisoLevel = 4
        };
        // The texture is cached before decoding, so DisposeQuestMaterials destroys it even when
        // the dimension check throws.
        _questTextures.Add("mine_stone", texture);
        if (!ImageConversion.LoadImage(texture, bytes, true) ||
            texture.width != 1254 ||
            texture.height != 1254)
            throw new InvalidDataException("The quest mine stone texture did not decode at its reviewed dimensions.");
    }

    internal float ScreenTopHeight(int roomIndex)
    {
        // An out-of-range index gives 0. Otherwise the larger of the blueprint ceiling and the
        // recorded screen top is returned, so a ceiling of 6 and a top of 9 give 9.
        if (roomIndex < 0 || roomIndex >= _rooms.Count)
            return 0;
        return _screenTops.TryGetValue(roomIndex, out var top)
            ? Math.Max(_rooms[roomIndex].Blueprint.CeilingHeight, top)
            : _rooms[roomIndex].Blueprint.CeilingHeight;
    }

    // Complete immutable screen geometry is derived away from Unity before any tile
    // is revealed. Frames then stage only the existing per-room native batches and
    // their colliders; the room joins the plan only when its final step runs here.
    private IEnumerable<Action> ScreenSteps(
        IReadOnlyDictionary<int, RiftRoomBlueprint> blueprints,
        RiftPlan? screenPlan = null, int onlyRoom = -1)
    {
        if (IsCatalogue)
            yield break;
        // The first action starts the worker. It captures a copy of the blueprints and the chosen
        // plan, so later changes to the caller's dictionary do not reach the worker.
        yield return () =>
        {
            if (_screenDescription is not null)
                throw new InvalidOperationException("Rift outdoor screens were already requested.");
            var snapshot = new Dictionary<int, RiftRoomBlueprint>();
            foreach (var entry in blueprints)
                snapshot.Add(entry.Key, entry.Value);
            var plan = screenPlan ?? Plan;
            _screenCancellation = new CancellationTokenSource();
            var token = _screenCancellation.Token;
            _screenDescription = Task.Run(
                () => DescribeScreens(plan, snapshot, token, onlyRoom), token);
            // This continuation runs only when the task faults. Reading Exception marks the fault
            // as observed, so it is not reported as an unobserved task exception.
            _ = _screenDescription.ContinueWith(failed => _ = failed.Exception,
                CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously |
                    TaskContinuationOptions.NotOnCanceled |
                    TaskContinuationOptions.NotOnRanToCompletion,
                TaskScheduler.Default);
        };
        Action waiting = () => { };
        // _screenDescription exists only once the first action has been invoked. Each frame spent
        // waiting yields the same no-op action.
        while (!_screenDescription!.IsCompleted)
            yield return waiting;
        IReadOnlyList<ScreenDescription> descriptions = null!;
        // GetResult rethrows the worker's exception, or a cancellation exception, on the thread
        // that invokes this action.
        yield return () => descriptions = _screenDescription!.GetAwaiter().GetResult();
        foreach (var description in descriptions)
        {
            var prepared = description;
            Room model = null!;
            yield return () =>
            {
                var source = _rooms[prepared.RoomIndex];
                // Each screen gets its own Room that shares the source root and blueprint but has
                // separate batches.
                model = new Room { Root = source.Root, Blueprint = source.Blueprint };
            };
            foreach (var surface in prepared.Surfaces)
                foreach (var action in NaturalSourceSteps(model, surface.Source,
                    surface.Visuals))
                    yield return action;
            yield return () =>
            {
                // Registers the screen and grows the host room's bounds by it. Several screens for
                // one room keep the greatest top height.
                FinalizeBatches(model);
                var bounds = ScreenBounds(model.Root, prepared.Min, prepared.Max);
                model.Bounds = bounds;
                _screens.Add(model);
                var target = _rooms[prepared.RoomIndex];
                var aggregate = target.Bounds;
                aggregate.Encapsulate(bounds);
                target.Bounds = aggregate;
                _screenTops.TryGetValue(prepared.RoomIndex, out var recorded);
                _screenTops[prepared.RoomIndex] = Math.Max(recorded, prepared.TopHeight);
            };
        }
    }

    /// <summary>
    /// Runs on a worker thread and touches no Unity objects. Cancellation is checked between stages
    /// and between surfaces.
    /// </summary>
    private static IReadOnlyList<ScreenDescription> DescribeScreens(RiftPlan plan,
        IReadOnlyDictionary<int, RiftRoomBlueprint> blueprints, CancellationToken token,
        int onlyRoom = -1)
    {
        token.ThrowIfCancellationRequested();
        var screens = RiftOutdoorScreening.Build(plan, blueprints, onlyRoom);
        token.ThrowIfCancellationRequested();
        var result = new List<ScreenDescription>(screens.Count);
        var surfaceCounts = new Dictionary<int, int>();
        foreach (var screen in screens)
        {
            token.ThrowIfCancellationRequested();
            if (onlyRoom >= 0 && screen.RoomIndex != onlyRoom)
                continue;
            // Each screen must name a room that is in the plan, whose blueprint is natural, and
            // whose top height is finite and within the range above 0 up to 75.
            if (screen.RoomIndex < 0 || screen.RoomIndex >= plan.Rooms.Count ||
                !blueprints.TryGetValue(screen.RoomIndex, out var blueprint) ||
                blueprint.Natural is null || float.IsNaN(screen.TopHeight) ||
                float.IsInfinity(screen.TopHeight) || screen.TopHeight <= 0 ||
                screen.TopHeight > 75f)
                throw new InvalidOperationException(
                    "Rift outdoor screen escapes its natural room or recovery height.");
            // Wood-ruin rooms are rebuilt from their prefab and openings, and that dressed
            // blueprint is used only for the snow visuals below.
            var dressed = RiftOutdoorDressing.StyleFor(blueprint.Template.NaturalIndex) ==
                RiftOutdoorStyle.WoodRuin
                    ? RiftRoomBlueprints.Build(blueprint.Template.Prefab, blueprint.Openings)
                    : blueprint;
            // Min and Max start at the opposite float extremes, so the first vertex sets both.
            var description = new ScreenDescription
            {
                RoomIndex = screen.RoomIndex, TopHeight = screen.TopHeight,
                Min = (float.MaxValue, float.MaxValue, float.MaxValue),
                Max = (float.MinValue, float.MinValue, float.MinValue)
            };
            foreach (var source in screen.Surfaces)
            {
                token.ThrowIfCancellationRequested();
                // The budget of 128 is counted per room across every screen in this call, not per
                // screen.
                surfaceCounts.TryGetValue(screen.RoomIndex, out var count);
                if (count >= 128)
                    throw new InvalidOperationException(
                        "Rift outdoor screen exceeds its bounded room surface budget.");
                surfaceCounts[screen.RoomIndex] = count + 1;
                ValidateScreenSurface(source);
                foreach (var vertex in source.Vertices)
                {
                    description.Min = (Math.Min(description.Min.Item1, vertex.Item1),
                        Math.Min(description.Min.Item2, vertex.Item2),
                        Math.Min(description.Min.Item3, vertex.Item3));
                    description.Max = (Math.Max(description.Max.Item1, vertex.Item1),
                        Math.Max(description.Max.Item2, vertex.Item2),
                        Math.Max(description.Max.Item3, vertex.Item3));
                }
                var visuals = RiftSnowCover.Surfaces(dressed, source);
                foreach (var visual in visuals)
                    ValidateScreenSurface(visual.Item1);
                description.Surfaces.Add(new ScreenSurface { Source = source, Visuals = visuals });
            }
            // Screens without surfaces are dropped rather than registered.
            if (description.Surfaces.Count == 0)
                continue;
            // The crown may exceed the declared top by 0.01 at most. With a top of 10, a highest
            // vertex at 10.005 passes and one at 10.02 throws.
            if (description.Max.Item2 > screen.TopHeight + .01f)
                throw new InvalidOperationException(
                    "Rift outdoor screen crown exceeds its declared containment height.");
            result.Add(description);
        }
        token.ThrowIfCancellationRequested();
        return result.AsReadOnly();
    }

    private static void ValidateScreenSurface(RiftStoneRoomSurface surface)
    {
        // The limits are 1 to 12000 vertices and 3 to 72000 indices in whole triangles, with
        // exactly one UV and one normal per vertex.
        if (surface.Vertices.Count == 0 ||
            surface.Vertices.Count > 12000 ||
            surface.Triangles.Count == 0 ||
            surface.Triangles.Count % 3 != 0 ||
            surface.Triangles.Count > 72000 ||
            surface.UV.Count != surface.Vertices.Count ||
            surface.Normals.Count != surface.Vertices.Count)
            throw new InvalidOperationException(
                "Rift outdoor screen exceeds a bounded native mesh upload.");
        foreach (var point in surface.Vertices)
        {
            if (float.IsNaN(point.Item1) || float.IsInfinity(point.Item1) ||
                float.IsNaN(point.Item2) || float.IsInfinity(point.Item2) ||
                float.IsNaN(point.Item3) || float.IsInfinity(point.Item3))
                throw new InvalidOperationException(
                    "Rift outdoor screen contains a non-finite vertex.");
        }
        foreach (var index in surface.Triangles)
            if (index < 0 || index >= surface.Vertices.Count)
                throw new InvalidOperationException(
                    "Rift outdoor screen contains an invalid triangle.");
    }

    private static Bounds ScreenBounds(Transform root,
        (float X, float Y, float Z) minimum, (float X, float Y, float Z) maximum)
    {
        // All eight corners of the local box are transformed, so the world box still encloses the
        // screen under a rotated or scaled root.
        var bounds = new Bounds(root.TransformPoint(
            new Vector3(minimum.X, minimum.Y, minimum.Z)), Vector3.zero);
        for (var x = 0; x < 2; x++)
            for (var y = 0; y < 2; y++)
                for (var z = 0; z < 2; z++)
                    bounds.Encapsulate(root.TransformPoint(new Vector3(
                        x == 0 ? minimum.X : maximum.X,
                        y == 0 ? minimum.Y : maximum.Y,
                        z == 0 ? minimum.Z : maximum.Z)));
        // Expand grows the box size by 0.5 on each axis.
        bounds.Expand(.5f);
        return bounds;
    }

    private void DisposeScreens()
    {
        // The field is cleared before Cancel, and the task is dropped without waiting for it. A
        // worker still running sees the token and stops at its next check.
        var cancellation = _screenCancellation;
        _screenCancellation = null;
        cancellation?.Cancel();
        cancellation?.Dispose();
        _screenDescription = null;
        // Screens borrow the shared native root and must never destroy it.
        _screens.Clear();
        _screenTops.Clear();
    }

    internal GameObject CreateHostShrineCollider(int index, string identity, Vector3 position, float yaw)
    {
        // The support uses the "piece" layer, and a missing layer throws instead of assigning -1.
        var layer = LayerMask.NameToLayer("piece");
        if (layer < 0)
            throw new InvalidOperationException("Native shrine support layer unavailable.");
        var body = new GameObject("Beyond host shrine support " + identity);
        body.transform.SetParent(_rooms[index].Root, false);
        body.transform.localScale = Vector3.one;
        // Position and yaw are applied in world space after parenting, so they are not offsets
        // from the room root. Index must be a valid room, or the list indexer throws.
        body.transform.position = position;
        body.transform.rotation = Quaternion.Euler(0, yaw, 0);
        body.layer = layer;
        var support = body.AddComponent<BoxCollider>();
        // The box is 2.6 tall and centred 1.2 up, so it reaches from 0.1 below the origin to 2.5
        // above it.
        support.center = new Vector3(0, 1.2f, 0);
        support.size = new Vector3(.65f, 2.6f, .85f);
        support.contactOffset = .005f;
        return body;
    }
}
