/*
 * Builds the rendered dressing of a native Rift scene: quest scenery meshes with their cached
 * materials and lights, outdoor screen geometry around natural rooms, and shrine placement tests,
 * plus the factories for streamed scenes. Quest pieces pass through QuestSurface, which caches one
 * mesh per shape and queues a world matrix into a per-room batch keyed by mesh, material and
 * ceiling flag; QuestMaterial caches one material per family key. DescribeScreens builds and
 * validates screen geometry on a worker task, and ScreenSteps turns its result into small
 * main-thread actions that fill batches, widen room bounds and record _screenTops. Quest
 * materials, textures, fixtures and the screen task are owned here and released by
 * DisposeQuestMaterials and DisposeScreens.
 */
using Beyond.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using UnityEngine;

namespace Beyond.Plugin.World;

internal sealed partial class RiftNativeScene : IDisposable
{
    /// <summary>
    /// True for the plain roof asset, any asset ending in _vault (ordinal, so case-sensitive), and
    /// the two native wood roof assets.
    /// </summary>
    private static bool QuestRoof(QuestSceneryPiece piece) =>
        piece.Asset == "roof" || piece.Asset.EndsWith("_vault", StringComparison.Ordinal) ||
        piece.Asset is "native:wood_roof" or "native:wood_roof_top";

    private void QuestSurface(
        Room room,
        NaturalShape shape,
        QuestSceneryPiece piece,
        Vector3 at,
        Quaternion turn)
    {
        // Meshes are cached by shape identity, so every piece sharing a shape reuses one mesh
        // across rooms. The cache fills before the headless check below, so it is populated on
        // servers as well.
        if (!_naturalMeshes.TryGetValue(shape.Identity, out Mesh mesh))
        {
            mesh = new Mesh { name = "Ashvein stone object " + shape.Label };
            mesh.vertices = shape.Vertices;
            mesh.triangles = shape.Triangles;
            mesh.uv = shape.UV;
            mesh.normals = shape.Normals;
            // Every vertex gets opaque white, which leaves the material colour and texture
            // unchanged when multiplied by vertex colour.
            var alpha = new Color32[shape.Vertices.Length];
            for (var i = 0; i < alpha.Length; i++) alpha[i] = new Color32(255, 255, 255, 255);
            mesh.colors32 = alpha;
            mesh.RecalculateBounds(); mesh.RecalculateTangents(); _naturalMeshes.Add(shape.Identity, mesh);
        }
        // Headless runs stop here, so no material is created and nothing is queued for drawing.
        if (ServerPresentation.Headless) return;
        Material material = QuestMaterial(piece);
        // Quest surfaces always use submesh 0 and the zero ushort slot. Pieces with the same mesh,
        // material and ceiling flag therefore share one batch and are drawn together.
        var key = (mesh, material, 0, shape.Ceiling, (ushort)0);
        if (!room.Batches.TryGetValue(key, out Batch batch))
        {
            batch = new Batch { Part = new NativeScenery.LandscapePart(mesh, material, 0, Matrix4x4.identity), Ceiling = shape.Ceiling };
            room.Batches.Add(key, batch);
        }
        // The matrix uses the room root's transform at call time. Moving the root afterwards does
        // not update matrices already queued in Pending.
        batch.Pending.Add(room.Root.localToWorldMatrix * Matrix4x4.TRS(at, turn, Vector3.one));
        _placed++;
    }

    private Material QuestMaterial(QuestSceneryPiece piece)
    {
        string family = QuestSceneryMesh.MaterialFamily(piece);
        bool mineStone = QuestMineStoneArt.Uses(piece);
        float scale = mineStone ? QuestMineStoneArt.ScaleFor(piece) : 1f;
        // Mine stone that is scaled gets its own cache entry. For example, family "rock" at scale
        // 2 caches under "rock/mine-wall", while scale 1 stays under "rock". Later pieces with the
        // same key reuse the first piece's tint and texture scale.
        string key = family + (mineStone && scale != 1f ? "/mine-wall" : "");
        if (_questMaterials.TryGetValue(key, out Material cached)) return cached;
        Material material = new(_scenery.RiftNaturalMaterial(family != "floor", false))
        {
            name = "Ashvein " + family,
            enableInstancing = true
        };
        // The material is cached before it is configured; everything below runs only once per key.
        _questMaterials.Add(key, material);
        (float red, float green, float blue) = QuestSceneryMesh.Tint(piece);
        material.color = new Color(red, green, blue);
        // Mine stone pieces take the "mine_stone" texture uploaded by UploadQuestStone, and all
        // other pieces look up their family name. The scale tiles the texture, so 2 repeats it
        // twice along each axis.
        if (_questTextures.TryGetValue(mineStone ? "mine_stone" : family, out Texture2D texture))
        {
            material.mainTexture = texture;
            material.mainTextureScale = Vector2.one * scale;
            if (mineStone && material.HasProperty("_MossTex")) material.SetTexture("_MossTex", texture);
        }
        // Book ink clears any texture set above and relies on its tint alone.
        if (family == "book_ink") material.mainTexture = null;
        if (family == "iron")
        {
            if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", 0.3f);
            if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", 0.22f);
        }
        if (family == "water" && material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", 0.2f);
        // Azurite and coals switch to the Standard shader when it is found and supported, then
        // turn on emission. The coal colour has a red channel above 1, giving an HDR glow, while
        // azurite gets a faint blue emission and a higher gloss.
        if (family is "azurite" or "coals")
        {
            Shader native = Shader.Find("Standard");
            if (native != null && native.isSupported) material.shader = native;
            material.EnableKeyword("_EMISSION");
            if (material.HasProperty("_EmissionColor"))
                material.SetColor("_EmissionColor",
                    family == "azurite" ? new Color(0.012f, 0.085f, 0.16f) : new Color(2.1f, 0.35f, 0.035f));
            if (material.HasProperty("_Glossiness"))
                material.SetFloat("_Glossiness", family == "azurite" ? 0.42f : 0.05f);
        }
        return material;
    }

    private void QuestFixture(Room room, QuestSceneryPiece piece, bool nativeModel = false, ParticleSystem flame = null)
    {
        if (ServerPresentation.Headless) return;
        // Unless a native model already draws the coals, a solid block is built from the piece's
        // coal description and placed through QuestSurface at its own position and yaw.
        if (piece.Kind == QuestSceneryKind.Coals && !nativeModel)
        {
            QuestSceneryPiece solid = QuestSceneryMesh.Coals(piece);
            RiftStoneMesh block = QuestSceneryMesh.Build(solid);
            QuestSurface(room, NaturalDescription(block.Id, block.Vertices, block.Triangles, block.UV, block.Normals, true, false, 1f),
                solid, new Vector3(solid.X, solid.Y, solid.Z), Quaternion.Euler(0f, solid.Yaw, 0f));
        }
        // At most 24 fixtures may be registered; the 25th call throws. The coal mesh above has
        // already been queued by then.
        if (_questFixtures.Count >= 24) throw new InvalidOperationException("Quest fixture budget exceeded.");
        // AlwaysSimulate keeps the flame running when it is off screen, so it stays in step with
        // its light.
        if (flame != null) { ParticleSystem.MainModule main = flame.main; main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate; }
        var source = new GameObject(piece.Kind == QuestSceneryKind.Azurite ? "Azurite reflected light" : "Mine worklight");
        source.transform.SetParent(room.Root, false);
        // The light sits 0.15 above the top of the piece (Y plus Height), in the room's local
        // space.
        source.transform.localPosition = new Vector3(piece.X, piece.Y + piece.Height + 0.15f, piece.Z);
        Light light = source.AddComponent<Light>();
        light.type = LightType.Point;
        light.shadows = LightShadows.None;
        light.renderMode = LightRenderMode.ForcePixel;
        light.range = QuestSceneryLighting.Range(_questLandscape.Quest, piece);
        light.intensity = QuestSceneryLighting.Intensity(_questLandscape.Quest, piece);
        light.color = piece.Kind == QuestSceneryKind.Azurite ? new Color(0.14f, 0.48f, 0.8f) : new Color(1f, 0.59f, 0.27f);
        // Lights start disabled and are switched by QuestWalkingLights. _questFixtures and
        // _questFixtureFlames grow together, one entry per fixture, and the flame entry may be
        // null.
        light.enabled = false;
        room.Lights.Add(light);
        _questFixtures.Add(piece);
        _questFixtureFlames.Add(flame);
    }

    private void QuestWalkingLights(Vector3? viewer)
    {
        // Fixtures are lit only while a viewer position is given, a quest landscape exists and at
        // least one room is built.
        bool active = viewer.HasValue && _questLandscape != null && _rooms.Count > 0;
        // Nothing happens unless the visibility state changes, so repeated calls with the same
        // state cost only this check.
        if (active == _questFixturesVisible) return;
        _questFixturesVisible = active;
        if (_rooms.Count == 0) return;
        // Only the first room's lights are toggled.
        foreach (Light light in _rooms[0].Lights) if (light != null) light.enabled = active;
        foreach (ParticleSystem flame in _questFixtureFlames)
        {
            if (flame == null) continue;
            // Play(false) and Stop(false, ...) affect only the system itself, not child systems.
            // Stopping also clears live particles so no embers linger while the fixtures are off.
            if (active) { if (!flame.isPlaying) flame.Play(false); }
            else if (flame.isPlaying || flame.particleCount > 0)
                flame.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
        }
    }

    private void DisposeQuestMaterials()
    {
        // Materials and textures created here are owned by this scene and destroyed explicitly.
        // Clearing the flag lets the next QuestWalkingLights call with a viewer switch lights on
        // again.
        foreach (Material material in _questMaterials.Values) if (material != null) UnityEngine.Object.Destroy(material);
        _questMaterials.Clear();
        foreach (Texture2D texture in _questTextures.Values) if (texture != null) UnityEngine.Object.Destroy(texture);
        _questTextures.Clear();
        _questForgeBarrier?.Dispose();
        _questForgeBarrier = null;
        _questFixturesVisible = false;
        _questFixtures.Clear();
        _questFixtureFlames.Clear();
    }

    private static byte[] ReadQuestStone()
    {
        using Stream source = typeof(RiftNativeScene).Assembly.GetManifestResourceStream(
            "Beyond.Quest.MineStone.png") ?? throw new InvalidDataException(
            "The reviewed quest mine stone texture is missing.");
        // The byte length is checked before copying, so a resource of another size is rejected
        // without being read into memory.
        if (source.Length != 3379085L)
            throw new InvalidDataException("The quest mine stone texture has an unsupported encoded size.");
        using var destination = new MemoryStream(3379085);
        source.CopyTo(destination);
        byte[] bytes = destination.ToArray();
        // Reads a 4-byte big-endian integer, the byte order PNG uses for its header fields.
        static int Size(byte[] png, int offset) =>
            (png[offset] << 24) | (png[offset + 1] << 16) | (png[offset + 2] << 8) | png[offset + 3];
        // The SHA-256 of the whole file is compared as uppercase hex with BitConverter's dashes
        // removed; any differing byte throws.
        using (var sha = System.Security.Cryptography.SHA256.Create())
            if (BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "") != "93C4C44BCF78EF59F5C7DE4D59D131CAAA730B8F8A17166B57FA323112DAF3C2")
                throw new InvalidDataException("The quest mine stone texture differs from its reviewed content.");
        // The first four bytes must be the start of the PNG signature. The IHDR width and height,
        // at offsets 16 and 20, must both be 1254.
        if (bytes[0] != 137 || bytes[1] != 80 || bytes[2] != 78 || bytes[3] != 71 ||
            Size(bytes, 16) != 1254 || Size(bytes, 20) != 1254)
            throw new InvalidDataException("The quest mine stone texture has an unsupported PNG header.");
        return bytes;
    }

    private void UploadQuestStone(byte[] bytes)
    {
        // The 2×2 size is only a placeholder; LoadImage resizes the texture to the decoded image.
        // Mipmaps are on and the texture is not linear.
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true, false)
        {
            name = "Beyond quest mine stone v1",
            wrapMode = TextureWrapMode.Repeat,
            filterMode = FilterMode.Trilinear,
            anisoLevel = 4
        };
        // The texture is registered before decoding, so if LoadImage fails or the size check
        // throws, DisposeQuestMaterials still destroys it.
        _questTextures.Add("mine_stone", texture);
        // Passing true marks the texture non-readable after upload, so the CPU copy is released.
        if (!UnityEngine.ImageConversion.LoadImage(texture, bytes, true) ||
            texture.width != 1254 || texture.height != 1254)
            throw new InvalidDataException("The quest mine stone texture did not decode at its reviewed dimensions.");
    }

    /// <summary>
    /// Gives the effective top of a room. For example, a ceiling of 8 with a screen top of 12 gives
    /// 12, a room with no screen gives its ceiling, and an index out of range gives 0.
    /// </summary>
    internal float ScreenTopHeight(int roomIndex) =>
        roomIndex < 0 || roomIndex >= _rooms.Count ? 0f :
        _screenTops.TryGetValue(roomIndex, out float screen)
            ? Math.Max(_rooms[roomIndex].Blueprint.CeilingHeight, screen)
            : _rooms[roomIndex].Blueprint.CeilingHeight;

    /// <summary>
    /// Yields main-thread actions that the caller must invoke in order, each before advancing. The
    /// wait loop reads _screenDescription, which is only assigned when the first action runs.
    /// Catalogue scenes yield nothing.
    /// </summary>
    private IEnumerable<Action> ScreenSteps(
        IReadOnlyDictionary<int, RiftRoomBlueprint> blueprints,
        RiftPlan screenPlan = null,
        int onlyRoom = -1)
    {
        if (IsCatalogue) yield break;
        yield return () =>
        {
            // Only one screen request is allowed per scene until DisposeScreens clears the task.
            if (_screenDescription != null) throw new InvalidOperationException(
                "Rift outdoor screens were already requested.");
            // The blueprints are copied into a new dictionary before the worker task starts, so
            // later changes to the caller's dictionary do not reach it.
            var snapshot = new Dictionary<int, RiftRoomBlueprint>();
            foreach (KeyValuePair<int, RiftRoomBlueprint> pair in blueprints) snapshot.Add(pair.Key, pair.Value);
            var plan = screenPlan ?? Plan;
            _screenCancellation = new System.Threading.CancellationTokenSource();
            System.Threading.CancellationToken token = _screenCancellation.Token;
            _screenDescription = Task.Run(
                () => DescribeScreens(plan, snapshot, token, onlyRoom), token);
            // This continuation runs only when the task faults, and reading its Exception marks
            // the fault as observed. If the enumeration is abandoned, the failure is therefore not
            // reported as unobserved.
            _ = _screenDescription.ContinueWith(
                failed => _ = failed.Exception, System.Threading.CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously |
                TaskContinuationOptions.NotOnCanceled |
                TaskContinuationOptions.NotOnRanToCompletion,
                TaskScheduler.Default);
        };
        // One shared no-op action is yielded on each pass while the task runs, so the caller keeps
        // stepping without blocking.
        Action waiting = () => { };
        while (!_screenDescription.IsCompleted) yield return waiting;
        IReadOnlyList<ScreenDescription> descriptions = null;
        // GetResult rethrows the task's own exception, or a cancellation exception if it was
        // cancelled, on the main thread.
        yield return () => descriptions = _screenDescription.GetAwaiter().GetResult();
        foreach (ScreenDescription description in descriptions)
        {
            // Per-iteration copies give each yielded closure its own description and model.
            ScreenDescription prepared = description;
            Room model = null;
            yield return () =>
            {
                Room enclosure = _rooms[prepared.RoomIndex];
                // The screen model shares the enclosing room's root and blueprint but has its own
                // batches, so screen surfaces are finalized apart from the room.
                model = new Room { Root = enclosure.Root, Blueprint = enclosure.Blueprint };
            };
            foreach (ScreenSurface surface in prepared.Surfaces)
                foreach (Action step in NaturalSourceSteps(
                    model, surface.Source, surface.Visuals))
                    yield return step;
            yield return () =>
            {
                FinalizeBatches(model);
                Bounds screenBounds = ScreenBounds(model.Root, prepared.Min, prepared.Max);
                model.Bounds = screenBounds;
                _screens.Add(model);
                Room room = _rooms[prepared.RoomIndex];
                // The room's bounds grow to cover the screen, and _screenTops keeps the highest
                // top seen per room, which ScreenTopHeight then reports.
                Bounds combined = room.Bounds; combined.Encapsulate(screenBounds);
                room.Bounds = combined;
                _screenTops.TryGetValue(prepared.RoomIndex, out float existing);
                _screenTops[prepared.RoomIndex] = Math.Max(existing, prepared.TopHeight);
            };
        }
    }

    /// <summary>
    /// Runs on a worker thread and touches no Unity objects; it checks the token between stages so
    /// cancellation takes effect at the next check.
    /// </summary>
    private static IReadOnlyList<ScreenDescription> DescribeScreens(
        RiftPlan plan,
        IReadOnlyDictionary<int, RiftRoomBlueprint> blueprints,
        System.Threading.CancellationToken token,
        int onlyRoom = -1)
    {
        token.ThrowIfCancellationRequested();
        IReadOnlyList<RiftOutdoorScreen> screens = RiftOutdoorScreening.Build(plan, blueprints, onlyRoom);
        token.ThrowIfCancellationRequested();
        var result = new List<ScreenDescription>(screens.Count);
        // Surface counts persist across screens, so the 128-surface budget covers all screens of
        // one room combined.
        var surfaceCounts = new Dictionary<int, int>();
        foreach (RiftOutdoorScreen screen in screens)
        {
            token.ThrowIfCancellationRequested();
            if (onlyRoom >= 0 && screen.RoomIndex != onlyRoom) continue;
            // Each screen must belong to a planned natural room present in the snapshot and have a
            // finite top above 0 and no higher than 75; otherwise the whole description fails.
            if (screen.RoomIndex < 0 || screen.RoomIndex >= plan.Rooms.Count ||
                !blueprints.TryGetValue(screen.RoomIndex, out RiftRoomBlueprint natural) ||
                natural.Natural == null || float.IsNaN(screen.TopHeight) ||
                float.IsInfinity(screen.TopHeight) || screen.TopHeight <= 0f ||
                screen.TopHeight > 75f)
                throw new InvalidOperationException(
                    "Rift outdoor screen escapes its natural room or recovery height.");
            // Beach-style rooms are rebuilt from their prefab and openings for the snow-cover
            // pass; other styles use the snapshot blueprint as it is.
            RiftRoomBlueprint prepared =
                RiftOutdoorDressing.StyleFor(natural.Template.NaturalIndex) ==
                RiftOutdoorStyle.Beach
                    ? RiftRoomBlueprints.Build(natural.Template.Prefab, natural.Openings)
                    : natural;
            // Min starts at float.MaxValue and Max at float.MinValue, so the first vertex sets
            // both.
            var description = new ScreenDescription { RoomIndex = screen.RoomIndex, TopHeight = screen.TopHeight, Min = (float.MaxValue, float.MaxValue, float.MaxValue), Max = (float.MinValue, float.MinValue, float.MinValue) };
            foreach (RiftStoneRoomSurface surface in screen.Surfaces)
            {
                token.ThrowIfCancellationRequested();
                surfaceCounts.TryGetValue(screen.RoomIndex, out int seen);
                if (seen >= 128)
                    throw new InvalidOperationException(
                        "Rift outdoor screen exceeds its bounded room surface budget.");
                surfaceCounts[screen.RoomIndex] = seen + 1;
                ValidateScreenSurface(surface);
                foreach ((float, float, float) v in surface.Vertices)
                {
                    description.Min = (
                        System.Math.Min(description.Min.Item1, v.Item1),
                        System.Math.Min(description.Min.Item2, v.Item2),
                        System.Math.Min(description.Min.Item3, v.Item3));
                    description.Max = (
                        System.Math.Max(description.Max.Item1, v.Item1),
                        System.Math.Max(description.Max.Item2, v.Item2),
                        System.Math.Max(description.Max.Item3, v.Item3));
                }
                // The visual meshes derived from each source surface pass the same mesh limits as
                // the source itself.
                var visuals = RiftSnowCover.Surfaces(prepared, surface);
                foreach ((RiftStoneRoomSurface mesh, bool _) in visuals)
                    ValidateScreenSurface(mesh);
                description.Surfaces.Add(new ScreenSurface
                {
                    Source = surface, Visuals = visuals
                });
            }
            // Screens left with no surfaces are dropped rather than producing empty models.
            if (description.Surfaces.Count == 0) continue;
            // The highest vertex may exceed the declared top by at most 0.01. For example, with a
            // top of 6, a vertex at 6.005 passes and one at 6.02 throws.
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
        // A surface needs 1 to 12000 vertices, 1 to 72000 triangle indices in a multiple of 3, and
        // exactly one UV and one normal per vertex.
        if (surface.Vertices.Count == 0 || surface.Vertices.Count > 12000 ||
            surface.Triangles.Count == 0 || surface.Triangles.Count % 3 != 0 ||
            surface.Triangles.Count > 72000 || surface.UV.Count != surface.Vertices.Count ||
            surface.Normals.Count != surface.Vertices.Count)
            throw new InvalidOperationException(
                "Rift outdoor screen exceeds a bounded native mesh upload.");
        foreach ((float, float, float) vertex in surface.Vertices)
            if (float.IsNaN(vertex.Item1) || float.IsInfinity(vertex.Item1) ||
                float.IsNaN(vertex.Item2) || float.IsInfinity(vertex.Item2) ||
                float.IsNaN(vertex.Item3) || float.IsInfinity(vertex.Item3))
                throw new InvalidOperationException(
                    "Rift outdoor screen contains a non-finite vertex.");
        // Every triangle index must address an existing vertex.
        foreach (int index in surface.Triangles)
            if (index < 0 || index >= surface.Vertices.Count)
                throw new InvalidOperationException(
                    "Rift outdoor screen contains an invalid triangle.");
    }

    private static Bounds ScreenBounds(
        Transform root, (float, float, float) minimum, (float, float, float) maximum)
    {
        // The box starts at the transformed min corner with zero size, so the world origin is
        // never included.
        var result = new Bounds(root.TransformPoint(new Vector3(
            minimum.Item1, minimum.Item2, minimum.Item3)), Vector3.zero);
        // All eight corners are transformed because a rotated root makes the world-space box
        // differ from the transformed min and max alone.
        for (int x = 0; x < 2; x++)
            for (int y = 0; y < 2; y++)
                for (int z = 0; z < 2; z++)
                    result.Encapsulate(root.TransformPoint(new Vector3(
                        x == 0 ? minimum.Item1 : maximum.Item1,
                        y == 0 ? minimum.Item2 : maximum.Item2,
                        z == 0 ? minimum.Item3 : maximum.Item3)));
        // Expand(0.5) grows the size by 0.5, which is 0.25 on each side.
        result.Expand(0.5f);
        return result;
    }

    private void DisposeScreens()
    {
        // The source is detached before cancelling, so a running DescribeScreens stops at its next
        // token check. A later ScreenSteps request can then start afresh.
        var cancellation = _screenCancellation;
        _screenCancellation = null;
        cancellation?.Cancel();
        cancellation?.Dispose();
        _screenDescription = null;
        _screens.Clear();
        _screenTops.Clear();
    }

    internal GameObject CreateHostShrineCollider(
        int index, string identity, Vector3 position, float yaw)
    {
        // A missing "piece" layer throws instead of leaving the support on the default layer.
        int piece = LayerMask.NameToLayer("piece");
        if (piece < 0) throw new InvalidOperationException(
            "Native shrine support layer unavailable.");
        var support = new GameObject("Beyond host shrine support " + identity);
        // The support is parented without keeping world position, then its world position and yaw
        // are set directly, so the room's transform does not offset them.
        support.transform.SetParent(_rooms[index].Root, false);
        support.transform.localScale = Vector3.one;
        support.transform.position = position;
        support.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
        support.layer = piece;
        BoxCollider box = support.AddComponent<BoxCollider>();
        // The box spans from 0.1 below the support's origin to 2.5 above it (centre 1.2,
        // half-height 1.3), with a 0.65 by 0.85 footprint.
        box.center = new Vector3(0f, 1.2f, 0f);
        box.size = new Vector3(0.65f, 2.6f, 0.85f);
        box.contactOffset = 0.005f;
        return support;
    }

    internal bool TryShrinePoint(int index, uint seed, long roomId, int candidate, out Vector3 position)
    {
        position = default;
        // Candidates run from 0 to 31. The seed, room id and candidate fix the room-local x and z,
        // so the same inputs always test the same point.
        if (!Ready || index < 0 || index >= _rooms.Count || candidate < 0 || candidate >= 32) return false;
        Room room = _rooms[index];
        RiftRoomBlueprint blueprint = room.Blueprint;
        (float x, float z) = RiftShrineRules.Candidate(seed, roomId, candidate);
        if (!RiftShrinePlacement.ClearsRaisedFloors(blueprint.Floor, x, z)) return false;
        float side = Mathf.Sqrt(x * x + z * z);
        // Points within 5.675 of the x axis or 5.775 of the z axis are rejected, as are points
        // within the boss clear radius plus 0.65 of the room centre.
        if (Mathf.Abs(x) < 5.6749997f ||
            Mathf.Abs(z) < 5.775f || side < blueprint.BossClearRadius + 0.65f)
            return false;
        foreach ((float padX, float padZ) in RiftRoomBlueprints.ArrivalPads)
        {
            var delta = new Vector2(x - padX, z - padZ);
            // Every arrival pad keeps 1.6 of clearance, and every enemy pad keeps its largest body
            // radius plus 0.65.
            if (delta.sqrMagnitude < 1.6f * 1.6f) return false;
        }
        foreach (RiftBattlePad pad in blueprint.Enemies)
        {
            float clear = pad.MaximumBodyRadius + 0.65f;
            var delta = new Vector2(x - pad.X, z - pad.Z);
            if (delta.sqrMagnitude < clear * clear) return false;
        }
        // The four corners of the 0.75 by 0.95 footprint, and a 0.8 square centred 1.1 ahead in
        // +z, must all lie on floor cells inside the outline.
        foreach (float dx in new[] { -0.375f, 0.375f })
            foreach (float dz in new[]
            { -0.47500002f, 0.47500002f })
                if (!ProbeFoot(x + dx, z + dz)) return false;
        foreach (float dx in new[] { -.4f, .4f })
            foreach (float dz in new[] { -.4f, .4f })
                if (!ProbeFoot(x + dx, z + 1.1f + dz)) return false;

        // The proposed point sits 0.05 above the natural height field, or 0.05 above local zero
        // when the room has none, and is converted to world space.
        Vector3 proposed = room.Root.TransformPoint(new Vector3(
            x, (blueprint.Natural?.HeightAt(x, z) ?? 0f) + 0.05f, z));
        Vector3 playerStart = RoomPoint(0, new Vector3(0f, 0.15f, -10f));
        var startDelta = new Vector2(proposed.x - playerStart.x, proposed.z - playerStart.z);
        // The point must be at least 4 units, horizontally, from the first room's player start (16
        // is 4 squared).
        if (startDelta.sqrMagnitude < 16f) return false;

        // Only the room's yaw is used, so probes stay level even if the root is tilted.
        Quaternion rotation = Quaternion.Euler(0f, room.Root.eulerAngles.y, 0f);
        int mask = LayerMask.GetMask("static_solid", "piece", "Default");
        float floorLow = float.MaxValue, floorHigh = float.MinValue;
        Vector3[] soles =
        {
            Vector3.zero, new Vector3(-.325f, 0f, -.425f),
            new Vector3(.325f, 0f, -.425f), new Vector3(-.325f, 0f, .425f),
            new Vector3(.325f, 0f, .425f)
        };
        // The centre and four corners of the footprint must all hit ground, and the highest and
        // lowest hits may differ by at most 0.35.
        foreach (Vector3 sole in soles)
        {
            if (!ProjectFoot(sole, out RaycastHit hit)) return false;
            floorLow = Mathf.Min(floorLow, hit.point.y);
            floorHigh = Mathf.Max(floorHigh, hit.point.y);
        }
        if (floorHigh - floorLow > 0.35f) return false;

        float footLow = float.MaxValue, footHigh = float.MinValue;
        bool ProbeFormLevel(Vector3 local)
        {
            if (!ProjectFoot(local, out RaycastHit hit)) return false;
            footLow = Mathf.Min(footLow, hit.point.y);
            footHigh = Mathf.Max(footHigh, hit.point.y);
            return true;
        }

        // The centre, the eight rim corners, each edge midpoint and each half-radius point must
        // all hit. footLow, the lowest hit, becomes the placed height.
        if (!ProbeFormLevel(Vector3.zero)) return false;
        for (int step = 0; step < 8; step++)
        {
            Vector3 start = FootRim(step), end = FootRim((step + 1) % 8);
            if (!ProbeFormLevel(start) || !ProbeFormLevel((start + end) * .5f) ||
                !ProbeFormLevel(start * .5f)) return false;
        }
        position = proposed;
        position.y = footLow;
        // The clearance box also tests the character layers, so a standing character blocks the
        // spot.
        int attached = mask | LayerMask.GetMask("character", "character_net", "character_noenv");
        // Worked example: floorHigh 10.1, footHigh 10.05 and footLow 10.0 give formLow 10.14 and
        // stay 12.55. The box is then centred at 11.345 with a half-height of 1.205, and uses the
        // footprint's half-extents turned by the room yaw.
        float formLow = Mathf.Max(floorHigh, footHigh) + 0.04f;
        float stay = footLow + 2.5f + 0.05f;
        if (Physics.CheckBox(new Vector3(position.x, (formLow + stay) * .5f, position.z),
            new Vector3(0.375f, (stay - formLow) * .5f,
                0.47500002f), rotation, attached,
            QueryTriggerInteraction.Ignore)) return false;

        // The approach point 1.1 ahead must lie within 0.35 of footLow. Its four neighbours, 0.4
        // away, must lie within 0.35 of both that point and footLow.
        if (!ProjectFoot(new Vector3(0f, 0f,
            1.1f), out RaycastHit door) ||
            Mathf.Abs(door.point.y - footLow) > 0.35f) return false;
        foreach (Vector3 step in new[] { Vector3.left * .4f, Vector3.right * .4f,
            Vector3.forward * .4f, Vector3.back * .4f })
        {
            if (!ProjectFoot(new Vector3(0f, 0f,
                1.1f) + step, out RaycastHit nearby) ||
                Mathf.Abs(nearby.point.y - door.point.y) > 0.35f ||
                Mathf.Abs(nearby.point.y - footLow) > 0.35f) return false;
        }
        // The capsule's sphere centres are 0.55 and 1.45 above the approach point with a radius of
        // 0.4, so it clears a column from 0.15 to 1.85 above the ground.
        Vector3 up = door.point + Vector3.up * 0.55f;
        return !Physics.CheckCapsule(up, door.point + Vector3.up * 1.45f,
            0.4f, attached, QueryTriggerInteraction.Ignore);

        bool ProjectFoot(Vector3 local, out RaycastHit hit)
        {
            // Each probe casts down from 4 above the rotated offset over 8 units, so it finds
            // ground from 4 above to 4 below the proposed point.
            Vector3 high = proposed + rotation * local + Vector3.up * 4f;
            return Physics.Raycast(high, Vector3.down, out hit, 8f, mask,
                QueryTriggerInteraction.Ignore);
        }

        // A footing point must fall on one of the room's floor cells (2-unit squares keyed by
        // their odd centre coordinate) and inside the visible outline, with 0.15 of tolerance.
        bool ProbeFoot(float px, float pz) =>
            room.FloorCells.Contains((Mathf.FloorToInt(px / 2f) * 2 + 1, Mathf.FloorToInt(pz / 2f) * 2 + 1)) &&
            (room.VisibleOutline?.Contains(px, pz, 0.15f) ?? true);

        // Corners sit at 22.5° plus multiples of 45°, and dividing by cos(22.5°) places each edge
        // midpoint on the ellipse with radii 0.1625 in x and 0.2125 in z.
        static Vector3 FootRim(int corner)
        {
            float angle = (corner + 0.5f) * Mathf.PI / 4f;
            float stretch = Mathf.Cos(Mathf.PI / 8f);
            return new Vector3(Mathf.Cos(angle) / stretch * 0.1625f, 0f,
                Mathf.Sin(angle) / stretch * 0.2125f);
        }
    }

    /// <summary>
    /// Builds a single-room or two-room connection scene rooted at origin. A connection gets one
    /// link from room 0 to room 1. The scene takes a shared room session for assets and scenery,
    /// and wraps its build sequence's enumerator in PreparationWork before attaching its lifetime.
    /// </summary>
    private RiftNativeScene(RiftPlan carrier, Vector3 origin, RiftRoom[] layout,
        RiftSocket openings, bool connection, EndlessRiftStreamRoom descriptor = null)
    {
        Plan = carrier; Origin = origin; _layout = layout;
        _links = connection ? new[] { new RiftLink(0, 1) } : Array.Empty<RiftLink>();
        _root = new GameObject(connection ? "Beyond streamed Rift connection" : "Beyond streamed Rift room");
        _root.transform.position = origin;
        _session = RiftRoomSessionCache.Acquire();
        _assets = _session.Assets; _scenery = _session.Scenery;
        _work = new PreparationWork((connection
            ? BuildStreamConnection() : BuildStreamRoom(openings, descriptor)).GetEnumerator());
        AttachLifetime();
    }

    internal static RiftNativeScene CreateStreamRoom(RiftPlan carrier, Vector3 origin,
        EndlessRiftStreamRoom descriptor)
    {
        // The descriptor's layout is copied as room 0 of a one-room layout, keeping its position,
        // prefab, turns and role.
        RiftRoom layout = descriptor.Layout;
        return new RiftNativeScene(carrier, origin, new[] { new RiftRoom(0, layout.X,
            layout.Z, layout.Prefab, layout.QuarterTurns, layout.Role) },
            descriptor.Openings, false, descriptor);
    }

    /// <summary>
    /// A connection takes both rooms as given, always uses North openings and has no stream
    /// descriptor.
    /// </summary>
    internal static RiftNativeScene CreateStreamConnection(RiftPlan carrier, Vector3 origin,
        RiftRoom a, RiftRoom b) => new(carrier, origin, new[] { a, b },
        RiftSocket.North, true);
}
