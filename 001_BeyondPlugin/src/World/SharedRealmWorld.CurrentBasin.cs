/*
 * Builds the basin as a lazy sequence of Action steps for a caller to run one at a time, and
 * answers ground and combat-site queries from the surface those steps produce. BuildPreview
 * registers encounters and starts the surface generation on a worker Task. It then folds the
 * Task's results into materials, ground tiles, a boundary ring, architecture, caves and cover.
 * Later steps read fields that earlier steps set, so each yielded action must run before the
 * iterator advances. Every stage appends to _basinEvidence, and the final step hashes that text
 * into Signature.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Security.Cryptography;
using System.Text;
using Beyond.Core;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace Beyond.Plugin.World;

internal sealed partial class SharedRealmWorld : IDisposable
{
    internal bool TryCombatSite(int parent, out Beyond.Core.BasinCombatSite site)
    {
        // Returns false with a default site until the integration step has assigned _basinSurface,
        // or when that surface has no Combat data.
        if (_basinSurface?.Combat != null)
            return _basinSurface.Combat.TrySite(parent, out site);
        site = default;
        return false;
    }

    /// <summary>
    /// Unlike TryCombatSite this has no null check, so calling it before the worker's surface is
    /// integrated throws.
    /// </summary>
    internal float CombatHeight(float x, float z) => _basinSurface.Height(x, z);

    // The current (revision 6) basin's ground, as each earlier revision has its own RevisionN
    // height and normal.
    internal float BasinHeight(float x, float z) => _basinSurface.Height(x, z);

    // Central difference over 1 m with a vertical of 1, as the earlier revisions' normals.
    private Vector3 BasinNormal(float x, float z) => new Vector3(
        BasinHeight(x - .5f, z) - BasinHeight(x + .5f, z), 1f,
        BasinHeight(x, z - .5f) - BasinHeight(x, z + .5f)).normalized;

    /// <summary>
    /// Steps are produced lazily. A step that assigns a field used while enumerating later steps,
    /// such as the building work queues, must have run before the next MoveNext, or that
    /// enumeration reads null.
    /// </summary>
    private IEnumerable<Action> BuildPreview()
    {
        foreach (BossCreature source in BasinRealmCreatures.Definitions)
        {
            var creature = source;
            yield return () =>
            {
                _basinStage = "Preparing named encounters…";
                if (PrefabManager.Instance.GetPrefab(creature.Prefab) == null)
                    BossFloorEncounter.Register(creature);
                GameObject ai = EnemyPrefabRegistry.Require(creature.Prefab);
                Beyond.Plugin.Integration.BeyondCombatEffects.ValidateLoadout(ai);
                // Only the creature whose prefab equals that of entry 40 in Definitions gets the
                // crimson skin. Definitions therefore needs at least 41 entries.
                if (creature.Prefab == BasinRealmCreatures.Definitions[40].Prefab)
                    BasinRealmCreatures.ApplyCrimsonSkin(ai);
                // Each encounter adds its prefab and source to the evidence, so a change in the
                // registered creatures changes the final Signature.
                _basinEvidence.Append("encounter:").Append(creature.Prefab).Append(':').Append(creature.Source).Append('|');
            };
        }
        yield return BasinSerpentProjectile.Register;
        yield return Beyond.Plugin.Integration.PovBossLoot.ValidateSummitRewards;
        // Surface generation is CPU-bound; run it off Unity's main thread. Scene mutation only uses the
        // results after the task has completed.
        yield return () =>
        {
            _basinStage = "Shaping the landscape…";
            _basinCancellation = new System.Threading.CancellationTokenSource();
            System.Threading.CancellationToken cancellation = _basinCancellation.Token;
            // The token goes to Task.Run and into every builder. A cancellation before start or
            // inside a builder faults or cancels the task, and the next step's GetResult then
            // throws.
            _basinSurfaceTask = Task.Run(() =>
            {
                var surface = Beyond.Core.BasinSurfaceGrid.BuildAuric(cancellation);
                surface.PrepareCombat(cancellation);
                var authoredAuric = AuricSurfaceGrid.Build(surface, cancellation);
                // Twelve terrain images are indexed family * 2 + path. For example, family 3 with
                // the path variant lands at index 7.
                byte[][] terrain = new byte[12][];
                for (int family = 0; family < 6; family++)
                    for (int path = 0; path < 2; path++)
                        terrain[family * 2 + path] = Beyond.Core.BasinTerrainArt.Create(family, path == 1, cancellation);
                var atlas = Beyond.Core.BasinTerrainArt.Atlas(surface, true, cancellation,
                    (x, z) => Beyond.Core.BasinPlanting.HorizonFamily(x, z, authoredAuric.HorizonHeight(x, z)));
                // Tuple order matters to the later steps: Item1 surface, Item2 authored Auric
                // grid, Item3 terrain images, Item4 atlas, Item5 vistas, Item6 albedo pixels.
                return (surface, authoredAuric, terrain, atlas, Beyond.Core.BasinVistaField.BuildAuric(authoredAuric, cancellation),
                    Beyond.Core.BasinGroundAlbedo.Build(surface, cancellation));
            }, cancellation);
        };
        // Integrate the worker's results on the main thread.
        yield return () =>
        {
            // GetAwaiter().GetResult() blocks until the worker finishes and rethrows its original
            // exception rather than an AggregateException. The task has completed once this
            // returns, so the later .Result reads do not block.
            _basinSurface = _basinSurfaceTask.GetAwaiter().GetResult().Item1;
            _auricSurface = _basinSurfaceTask.Result.Item2;
            foreach (Beyond.Core.BasinCombatSite site in _basinSurface.Combat.Sites)
                _basinEvidence.Append("combat:").Append(site.Parent).Append(':')
                    .Append(site.Center.X.ToString("R", CultureInfo.InvariantCulture)).Append(':')
                    .Append(site.Center.Z.ToString("R", CultureInfo.InvariantCulture)).Append('|');
            // ModuleVersionId differs for each build of an assembly, so rebuilding either the game
            // assembly or this plugin changes the Signature.
            _basinEvidence.Append(typeof(Player).Assembly.ManifestModule.ModuleVersionId).Append('|')
                .Append(typeof(SharedRealmWorld).Assembly.ManifestModule.ModuleVersionId).Append('|');
        };
        // One material per terrain family and path variant.
        for (int family = 0; family < 6; family++)
            for (int path = 0; path < 2; path++)
            {
                // A for-loop variable is shared across iterations, so the lambda needs these
                // per-iteration copies. Without them every step would see the final family and
                // path values.
                var id = family;
                var variant = path;
                yield return () =>
                {
                    _basinStage = "Preparing landscape surfaces…";
                    var material = BasinGroundMaterial(id, variant == 1,
                        _basinSurfaceTask.Result.Item3[id * 2 + variant], 256);
                    // Fills the same family * 2 + path slot that the terrain image came from.
                    _showcaseMaterials[id * 2 + variant] = material;
                    _materials.Add(material);
                    _basinEvidence.Append(id).Append(':').Append(material.mainTexture?.name).Append('|');
                };
            }
        yield return () =>
        {
            _basinHorizonMaterial = BasinGroundMaterial(-1, false, _basinSurfaceTask.Result.Item4, 1024);
            _materials.Add(_basinHorizonMaterial);
            _basinVistas = _basinSurfaceTask.Result.Item5;
        };
        yield return () =>
        {
            _basinPaintPixels = _basinSurfaceTask.Result.Item6;
            // Item6 is the last tuple member read, so the task reference is released here. No
            // later step may touch _basinSurfaceTask.
            _basinSurfaceTask = null;
            // Slots 0 and 1 are family 0 without and with the path variant.
            _previewForest = _showcaseMaterials[0];
            _previewPath = _showcaseMaterials[1];
            _plantLights = _root.AddComponent<PreviewPlantLights>();
            _plantLights.Soft = true;
            _clutter = _root.AddComponent<PreviewClutter>();
            _basinStage = "Preparing safe ground…";
            _basinEvidence.Append("opaque-mesh-paint:64:513:alpha255|");
            Beyond.Plugin.BeyondPlugin.Instance?.LoggerForWorld(
                "Basin ground uses opaque static-mesh material: " + _previewForest.shader.name + "; continuous RGB cobble/earth blending, alpha255, 64m tiles, no Heightmap shader dependency.");
        };
        // Seven tile origins per axis, from -224 to 160, give 49 tiles of 64 m with 1 m spacing
        // and colliders. Together they cover -224 to 224 on both axes.
        for (int x = -224; x < 224; x += 64)
            for (int z = -224; z < 224; z += 64)
            {
                var xx = x;
                var zz = z;
                yield return () => BasinGround(xx, zz, 64, 1, true);
            }
        // The albedo pixel rows are held only while the collision tiles above are built, then
        // replaced by an empty array.
        yield return () => _basinPaintPixels = Array.Empty<byte[]>();
        // The distant backdrop uses a coarser spacing and no collision.
        yield return () => _basinStage = "Shaping distant peaks and woods…";
        // Origins run from -768 to 704 in 64 m steps, which are offset from ±224 by half a tile.
        // Tiles at -256 and 192 pass the test and straddle the collision edge, so the 8 m backdrop
        // overlaps the collision area by a 32 m band on each side. Only the 36 tiles lying wholly
        // inside are skipped, which leaves 540 backdrop tiles.
        for (int x = -768; x < 768; x += 64)
            for (int z = -768; z < 768; z += 64)
                if (x < -224 || x + 64 > 224 || z < -224 || z + 64 > 224)
                {
                    var xx = x;
                    var zz = z;
                    yield return () => BasinGround(xx, zz, 64, 8, false);
                }
        yield return () => _basinStage = "Preparing the caves and shore…";
        foreach (Action step in BasinCaves())
            yield return step;
        foreach (Action step in BasinWater())
            yield return step;
        yield return () => _basinStage = "Building the settlements and ruins…";
        foreach (Action step in BasinArchitecture())
            yield return step;
        foreach (Action step in BasinPlaces())
            yield return step;
        yield return PrepareShowcaseRecipes;
        foreach (Action step in BuildAuric())
            yield return step;
        // The boundary ring is split into 128 equal angular segments.
        for (int border = 0; border < 128; border++)
        {
            var id = border;
            yield return () => BasinBorder(id);
        }
        foreach (Action step in BasinEcologyPalette())
            yield return step;
        foreach (Action step in BasinFocalScenery())
            yield return step;
        yield return () => _basinStage = "Rooting the forest…";
        foreach (Action step in BasinVegetation())
            yield return step;
        yield return () => _basinStage = "Dressing the forest floor and reeds…";
        foreach (Action step in BasinCover())
            yield return step;
        foreach (Action step in AuricCover())
            yield return step;
        yield return () =>
        {
            // Construction fails unless exactly 25 places were counted by the place steps. The
            // portal stands 4 m toward -z from the first district's center.
            if (_basinPlacesBuilt != 25)
                throw new InvalidOperationException("Not all25 authored places were prepared.");
            RealmPoint cave = FracturedBasinLayout.Districts[0].Center;
            _travel.BuildRealmPortal(_root.transform,
                PreviewOrigin + V(cave) + new Vector3(0f, 0f, -4f),
                InteractionKind.RealmExit);
            // Applies transform changes from this build to the physics scene before anything
            // queries the new colliders.
            Physics.SyncTransforms();
            _basinEvidence.Append(_basinObjects).Append(':').Append(_basinRejected).Append(':')
                .Append(_clutter.Instances).Append('|').Append(_showcaseEvidence)
                .Append("|auric-encounters").Append(3);
            using SHA256 sha = SHA256.Create();
            // The Signature is "basin6:" followed by the uppercase hex SHA-256 of the UTF-8
            // evidence text, with the BitConverter dashes removed.
            Signature = "basin6:" + BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(
                _basinEvidence.ToString()))).Replace("-", "");
            _basinStage = "Landscape ready";
            BeyondPlugin.Instance?.LoggerForWorld("Fractured Basin revision6 ready; vertices=" + _basinGroundVertices +
                ", triangles=" + _basinGroundTriangles + ", scenery=" + _basinObjects +
                ", clearance rejects=" + _basinRejected + ", cover instances=" + _clutter.Instances +
                ", queued steps=" + _constructionSteps + ", maximum step ms=" + _maxConstructionStepMs.ToString("F2", CultureInfo.InvariantCulture) +
                ", signature=" + Signature + ". Native visual and cold/warm entry-time acceptance pending.");
        };
    }

    private void BasinGround(int x, int z, int size, int spacing, bool collision)
    {
        // Collision tiles sample BasinHeight and mask cells with Opening, while backdrop tiles use
        // the Auric visual height and mask with SupportCell. The predicate passed to Tile is the
        // negation of each test.
        RealmSurfaceMesh source = RealmSurfaceMesh.Tile(x, z, size, spacing,
            collision ? BasinHeight : _auricSurface.VisualHeight,
            collision ? (xv, zv) => !_basinSurface.Opening(xv, zv) : (xv, zv) => !AuricSurfaceGrid.SupportCell(xv, zv));
        // A 64 m tile has 64 cells and 65 × 65 = 4225 vertices at spacing 1, or 8 cells and 81
        // vertices at spacing 8.
        int cells = size / spacing;
        Vector3[] vertices = new Vector3[source.Vertices.Length];
        Vector3[] normals = new Vector3[vertices.Length];
        Vector2[] uvs = new Vector2[vertices.Length];
        Color32[] colors = new Color32[vertices.Length];
        // Match the fully colored Auric traversal backdrop across the collision tiles and outskirt pool.
        float halfExtent = collision ? 224f : 768f;
        for (int row = 0; row <= cells; row++)
            for (int column = 0; column <= cells; column++)
            {
                // Vertex i is read from source at the same row-major index, with x along columns,
                // so Tile must lay out its vertices in that order for normals and UVs to match
                // positions.
                int i = row * (cells + 1) + column;
                float vx = x + column * spacing;
                float vz = z + row * spacing;
                vertices[i] = V(source.Vertices[i]);
                // Backdrop normals take a difference over 4 m with a vertical of 4. After
                // normalizing, that gives the same slope ratio as BasinNormal's 1 m difference
                // with a vertical of 1.
                normals[i] = collision ? BasinNormal(vx, vz) :
                    new Vector3(_auricSurface.VisualHeight(vx - 2, vz) - _auricSurface.VisualHeight(vx + 2, vz), 4,
                    _auricSurface.VisualHeight(vx, vz - 2) - _auricSurface.VisualHeight(vx, vz + 2)).normalized;
                // Collision UVs span one tile through BasinGroundAlbedo.UV. Backdrop UVs map the
                // whole 1536 m field to 0–1, so x = -768 gives 0 and x = 0 gives 0.5.
                uvs[i] = collision ? new Vector2(BasinGroundAlbedo.UV((float)column / cells), BasinGroundAlbedo.UV((float)row / cells)) :
                    new Vector2((vx + halfExtent) / (halfExtent * 2), (vz + halfExtent) / (halfExtent * 2));
                colors[i] = new Color32(255, 255, 255, 255);
            }
        Mesh mesh = new()
        {
            name = "Beyond basin " + (collision ? "1m support" : "snow ridges and forest outskirts"),
            vertices = vertices,
            normals = normals,
            uv = uvs,
            colors32 = colors,
        };
        mesh.SetTriangles(source.Triangles, 0);
        int triangles = source.Triangles.Length / 3;
        // When every cell is masked out, the mesh is destroyed, and the tile adds neither counts
        // nor an object.
        if (triangles == 0) { UnityEngine.Object.Destroy(mesh); return; }
        mesh.RecalculateBounds();
        mesh.RecalculateTangents();
        _basinGroundVertices += vertices.Length;
        _basinGroundTriangles += triangles;
        ObjectMesh("basin cell " + x + " " + z, mesh, collision ? BasinPaintMaterial(x, z, size) : _basinHorizonMaterial, collision);
    }

    private void BasinBorder(int id)
    {
        // Each segment spans 2π/128 radians, about 2.81°. Its endpoints lie on the layout's
        // boundary radius at that angle, with heights taken from the ground.
        float a = id * Mathf.PI * 2f / 128f;
        float b = (id + 1) * Mathf.PI * 2f / 128f;
        float ar = FracturedBasinLayout.BoundaryRadius(a);
        float br = FracturedBasinLayout.BoundaryRadius(b);
        Vector3 ac = new(Mathf.Cos(a) * ar, 0, Mathf.Sin(a) * ar);
        Vector3 bc = new(Mathf.Cos(b) * br, 0, Mathf.Sin(b) * br);
        ac.y = BasinHeight(ac.x, ac.z);
        bc.y = BasinHeight(bc.x, bc.z);
        // Segments whose midpoint lies within 16 m of the Auric route are skipped, which leaves an
        // opening in the wall there.
        if (AuricEnclaveLayout.RouteDistance((ac.x + bc.x) * 0.5f, (ac.z + bc.z) * 0.5f, out _) < 16f) return;
        GameObject go = new("Beyond basin invisible travel boundary");
        go.transform.SetParent(_root.transform, false);
        go.layer = LayerMask.NameToLayer("static_solid");
        // The box is 50 m tall and centered 18 m above the segment midpoint, so it reaches from 7
        // m below that point to 43 m above it.
        go.transform.localPosition = (ac + bc) * 0.5f + Vector3.up * 18f;
        go.transform.localRotation = Quaternion.LookRotation(new Vector3(bc.x - ac.x, 0, bc.z - ac.z));
        BoxCollider col = go.AddComponent<BoxCollider>();
        // The extra 0.4 m lengthens each box by 0.2 m past each endpoint, so neighbouring boxes
        // overlap and leave no gap at the joints.
        col.size = new Vector3(1f, 50f, Vector3.Distance(ac, bc) + 0.4f);
        col.contactOffset = 0.005f;
    }

    private IEnumerable<Action> BasinArchitecture()
    {
        yield return () =>
        {
            // Every native piece is checked before any building is planned. A missing piece, a
            // roof profile that cannot be prepared, or socket bounds more than 0.08 m off the 2 m
            // grid stops construction with an exception.
            foreach (string piece in new[] { "woodwall", "wood_floor", "wood_pole2", "wood_roof_45", "stone_wall_2x1", "stone_floor_2x2" })
                if (PrefabManager.Instance.GetPrefab(piece) == null)
                    throw new InvalidOperationException("Basin architecture requires native piece " + piece);
            if (!_scenery.TryRoof45Profile("wood_roof_45", out _basinRoof))
                throw new InvalidOperationException("Required basin roof content could not be prepared; see host log.");
            if (!_scenery.TryPieceSockets("woodwall", out Bounds wall) || Math.Abs(wall.size.y - 2f) > 0.08f || Math.Abs(wall.size.x - 2f) > 0.08f)
                throw new InvalidOperationException("Native timber wall sockets do not match the authored grid.");
            _basinEvidence.Append("roof-sockets:").Append(_basinRoof.Run.ToString("R", CultureInfo.InvariantCulture)).Append(':')
                .Append(_basinRoof.Rise.ToString("R", CultureInfo.InvariantCulture)).Append('|');
            // Gables are optional. The flag is true only when the prefab exists and its socket
            // bounds are within 0.08 m of 2 × 2 m, and the evidence records which choice was made.
            _basinGables = PrefabManager.Instance.GetPrefab("woodwall_roof_45") != null
                && _scenery.TryPieceSockets("woodwall_roof_45", out Bounds gable)
                && Math.Abs(gable.size.x - 2f) < 0.08f && Math.Abs(gable.size.y - 2f) < 0.08f;
            if (!_scenery.TryPieceSockets("wood_pole2", out Bounds pole) || Math.Abs(pole.size.y - 2f) > 0.08f)
                throw new InvalidOperationException("Native timber tie sockets do not match the authored grid.");
            _basinPoleSocket = new Vector3(pole.center.x, pole.min.y, pole.center.z);
            _basinEvidence.Append(_basinGables ? "native-gables|" : "open-timber-gables|");
        };
        foreach (BasinBuilding source in FracturedBasinLayout.Buildings)
        {
            var building = source;
            Queue<Action> work = null;
            // work is null until this step has run. The while loop below only works because the
            // caller runs the step before advancing the iterator.
            yield return () => work = _scenery.Plan(() => DescribeBasinBuilding(building));
            while (work.Count > 0)
                yield return work.Dequeue();
        }
        Queue<Action> observatory = null;
        yield return () => observatory = _scenery.Plan(DescribeBasinObservatory);
        while (observatory.Count > 0)
            yield return observatory.Dequeue();
    }

    private void BasinRubble(BasinBuilding building, int count)
    {
        // The seed comes from the building's district and size, so a given building always gets
        // the same rubble.
        System.Random random = new(building.District * 731 + building.Width * 17 + building.Depth * 43);
        for (int i = 0; i < count; i++)
        {
            // Rubble lands 0.6–2.6 m beyond the floor's half width in x and 1–4 m in from the
            // floor in z. Lengths fall between 0.45 and 1.25, with any yaw.
            float x = building.Floor.X + building.Width * 0.5f + 0.6f + (float)random.NextDouble() * 2f;
            float z = building.Floor.Z + 1f + (float)random.NextDouble() * 3f;
            float length = 0.45f + (float)random.NextDouble() * 0.8f;
            float yaw = (float)random.NextDouble() * 360f;
            // The height callback receives world coordinates and subtracts PreviewOrigin before
            // sampling the local basin height.
            _scenery.Run(() => _scenery.PlaceLandscape(_root.transform, "Rock_3", PreviewOrigin + new Vector3(x, 0f, z), length, yaw,
                Vector3.up, false, 0.2f, (px, pz) => PreviewOrigin.y + BasinHeight(px - PreviewOrigin.x, pz - PreviewOrigin.z),
                false, false, null, false, 0f));
        }
    }

    private void DescribeBasinObservatory()
    {
        // Prefers blackmarble_column_3, falls back to blackmarble_column_2, and throws if neither
        // exists.
        string column = PrefabManager.Instance.GetPrefab("blackmarble_column_3") != null ? "blackmarble_column_3" : "blackmarble_column_2";
        if (PrefabManager.Instance.GetPrefab(column) == null)
            throw new InvalidOperationException("Native round marble column source unavailable; summit blocks are not an accepted alternative.");
        Vector3 center = V(FracturedBasinLayout.Districts[7].Center);
        float[] angles = { 8f, 43f, 81f, 127f, 163f, 211f, 254f, 303f };
        for (int i = 0; i < angles.Length; i++)
        {
            float radians = angles[i] * Mathf.Deg2Rad;
            float x = center.x + Mathf.Cos(radians) * 9.5f;
            float z = center.z + Mathf.Sin(radians) * 9.5f;
            // Columns 2 and 5, at 81° and 163°, are the broken ones at 1.4 m. They use
            // blackmarble_column_1 when present and otherwise the chosen column. Columns 0, 3 and
            // 6 stand 4.3 m tall and the rest 3.6 m.
            bool broken = i == 2 || i == 5;
            string piece = broken && PrefabManager.Instance.GetPrefab("blackmarble_column_1") != null ? "blackmarble_column_1" : column;
            // The piece chosen for each column goes into the evidence, so the prefabs that were
            // available affect the Signature.
            _basinEvidence.Append(piece).Append('|');
            float height = broken ? 1.4f : i % 3 == 0 ? 4.3f : 3.6f;
            float yaw = angles[i];
            _scenery.Run(() => _scenery.PlaceLandscape(_root.transform, piece, PreviewOrigin + new Vector3(x, 0f, z), height, yaw,
                Vector3.up, false, 0.18f, (px, pz) => PreviewOrigin.y + BasinHeight(px - PreviewOrigin.x, pz - PreviewOrigin.z),
                false, true, null, false, 0f));
        }
        _basinEvidence.Append("observatory:round-native-columns2:").Append(column).Append('|');
    }

    private IEnumerable<Action> BasinCaves()
    {
        yield return () =>
        {
            _basinCaveClutter = _root.AddComponent<PreviewClutter>();
            _basinCaveClutter.MaxDistance = 160f;
            _basinCaveClutter.RespectVegetationQuality = false;
            _scenery.LandscapeDebris(out _showcaseDebris, out Material _, out _showcaseDebrisNative);
            if (PrefabManager.Instance.GetPrefab("rock4_coast") != null)
            {
                Bounds bounds = _scenery.LandscapeBounds("rock4_coast", 14f);
                // The coastal rock becomes the slab source only when it is flat and wide. Its
                // height must be under 0.6 times its larger horizontal size, and its smaller
                // horizontal size must exceed 6 m. For example, bounds of 10 × 4 × 8 qualify.
                // Otherwise _basinSlabRock keeps its existing value.
                if (bounds.size.y < Math.Max(bounds.size.x, bounds.size.z) * 0.6f && Math.Min(bounds.size.x, bounds.size.z) > 6f)
                    _basinSlabRock = "rock4_coast";
            }
            _basinEvidence.Append("slab-perimeter:").Append(_basinSlabRock).Append('|');
            BeyondPlugin.Instance?.LoggerForWorld("Basin rock-built cave roof source: " + _basinSlabRock + "; hidden closed backing retained.");
        };
        int route = 0;
        foreach (RealmPoint[] path in FracturedBasinLayout.Caves)
        {
            // run accumulates the distance along the path, so each tube segment receives its start
            // and end distance from the cave mouth.
            float run = 0f;
            for (int i = 1; i < path.Length; i++)
            {
                Vector3 a = V(path[i - 1]);
                Vector3 b = V(path[i]);
                Vector3 sideA = BasinCaveSide(path, i - 1);
                Vector3 sideB = BasinCaveSide(path, i);
                float from = run;
                run += Vector3.Distance(a, b);
                float to = run;
                bool mouthSegment = i == 1;
                yield return () => BasinCaveTube(a, b, sideA, sideB, from, to, mouthSegment);
            }
            Vector3 mouth = V(path[0]);
            // The portal faces from the first point toward the second, flattened to the
            // horizontal, so each cave path needs at least two points.
            Vector3 inward = V(path[1]) - mouth;
            inward.y = 0f;
            inward.Normalize();
            // route counts the caves in order, so each portal gets its own index.
            foreach (Action step in BasinCavePortal(mouth, inward, route++))
                yield return step;
            foreach (Action step in BasinRockPerimeter(path))
                yield return step;
        }
        yield return BasinCaveChamber;
        foreach (Action step in BasinChamberScenery())
            yield return step;
    }
}
