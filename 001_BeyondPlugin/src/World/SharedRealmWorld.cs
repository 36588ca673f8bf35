/*
 * Builds the legacy basin realm as a lazy sequence of construction steps. BuildLegacyBasin yields
 * one Action per small unit of work, so whoever drains the sequence assembles the realm piece by
 * piece. The early steps fill the 449×449 height grid that LegacyBasinHeight and LegacyBasinNormal
 * sample. Later ground, cave, boundary and water steps read that grid, so the yielded order must
 * be kept. Ground meshes use the twelve showcase materials filled by earlier steps. Steps add to
 * shared counters and to an evidence string that the last step hashes into Signature; the class
 * also holds state for several later basin revisions and shared materials.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Security.Cryptography;
using BepInEx;
using BepInEx.Bootstrap;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using Beyond.Core;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.Rendering;

namespace Beyond.Plugin.World;

internal sealed partial class SharedRealmWorld : IDisposable
{
    /// <summary>
    /// Half-width in metres of the 1 m detailed square. The height grid holds 2·224+1 = 449 samples
    /// per axis, and LegacyBasinHeight writes 224 and 225 as literals, so these values must change
    /// together.
    /// </summary>
    private const int LegacyBasinHalf = 224;
    /// <summary>
    /// Running totals added by the ground and scenery steps and printed in the ready log; the
    /// object and reject counts also go into the signature evidence.
    /// </summary>
    private int _legacyBasinGroundVertices;
    private int _legacyBasinGroundTriangles;
    private int _legacyBasinObjects;
    private int _legacyBasinRejected;
    private int _legacyBasinLightPockets;
    private PreviewClutter _legacyBasinDistant;

    private const int Revision2BasinHalf = 224;
    private BasinRevision2SurfaceGrid _revision2BasinSurface;
    private Task<(BasinRevision2SurfaceGrid Surface, byte[][] Art)> _revision2BasinSurfaceTask;
    private CancellationTokenSource _revision2BasinCancellation;
    private int _revision2BasinGroundVertices;
    private int _revision2BasinGroundTriangles;
    private int _revision2BasinObjects;
    private int _revision2BasinRejected;
    private NativeScenery.RoofProfile _revision2BasinRoof;
    private Texture2D _revision2BasinFlatNormal;
    private int _revision2BasinLightPockets;
    private PreviewClutter _revision2BasinDistant;

    private const int Revision3BasinHalf = 224;
    private BasinRevision3SurfaceGrid _revision3BasinSurface;
    private Task<(BasinRevision3SurfaceGrid surface, byte[][] atlases, byte[][] surfaces, BasinRevision3VistaField field)> _revision3BasinSurfaceTask;
    private CancellationTokenSource _revision3BasinCancellation;
    private Material _revision3BasinTerrainMaterial;
    private Material _revision3BasinHorizonMaterial;
    private BasinRevision3VistaField _revision3BasinVistas;
    private int _revision3BasinGroundVertices;
    private int _revision3BasinGroundTriangles;
    private int _revision3BasinObjects;
    private int _revision3BasinRejected;
    private NativeScenery.RoofProfile _revision3BasinRoof;
    private bool _revision3BasinGables;
    private Vector3 _revision3BasinPoleSocket;
    private PreviewClutter _revision3BasinCaveClutter;
    private Texture2D _revision3BasinFlatNormal;
    private int _revision3BasinLightPockets;
    private PreviewClutter _revision3BasinDistant;

    private const int Revision4BasinHalf = 224;
    private BasinRevision4SurfaceGrid _revision4BasinSurface;
    private Task<(BasinRevision4SurfaceGrid surface, byte[][] layerA, byte[][] layerB, BasinRevision4VistaField vistas)> _revision4BasinSurfaceTask;
    private CancellationTokenSource _revision4BasinCancellation;
    private Material _revision4BasinTerrainMaterial;
    private Material _revision4BasinHorizonMaterial;
    private BasinRevision4VistaField _revision4BasinVistas;
    private int _revision4BasinGroundVertices;
    private int _revision4BasinGroundTriangles;
    private int _revision4BasinObjects;
    private int _revision4BasinRejected;
    private NativeScenery.RoofProfile _revision4BasinRoof;
    private bool _revision4BasinGables;
    private Vector3 _revision4BasinPoleSocket;
    private PreviewClutter _revision4BasinCaveClutter;
    private Texture2D _revision4BasinFlatNormal;
    private int _revision4BasinPlacesBuilt;
    private int _revision4BasinLightPockets;
    private PreviewClutter _revision4BasinDistant;

    private const int Revision5BasinHalf = 224;
    private BasinRevision5SurfaceGrid _revision5BasinSurface;
    private Task<(BasinRevision5SurfaceGrid surface, byte[][] layerA, byte[][] layerB, BasinRevision5VistaField vistas)> _revision5BasinSurfaceTask;
    private CancellationTokenSource _revision5BasinCancellation;
    private Material _revision5BasinTerrainMaterial;
    private Material _revision5BasinHorizonMaterial;
    private BasinRevision5VistaField _revision5BasinVistas;
    private int _revision5BasinGroundVertices;
    private int _revision5BasinGroundTriangles;
    private int _revision5BasinObjects;
    private int _revision5BasinRejected;
    private NativeScenery.RoofProfile _revision5BasinRoof;
    private bool _revision5BasinGables;
    private Vector3 _revision5BasinPoleSocket;
    private PreviewClutter _revision5BasinCaveClutter;
    private ClutterSystem.Clutter _revision5BasinReeds;
    private int _revision5BasinEcologyTrees;
    private int _revision5BasinEcologyLandmarks;
    private Texture2D _revision5BasinFlatNormal;
    private int _revision5BasinPlacesBuilt;
    private int _revision5BasinLightPockets;
    private PreviewClutter _revision5BasinDistant;

    private Material _auricGold;
    private Material _auricIvory;
    private Material _auricBlue;
    private Material _auricEarth;
    private Material _auricCrystal;

    private const int BasinHalf = 224;
    private BasinSurfaceGrid _basinSurface;
    private AuricSurfaceGrid _auricSurface;
    private Task<(BasinSurfaceGrid surface, AuricSurfaceGrid auric, byte[][] splat, byte[] caus, BasinVistaField vistas, byte[][] splat2)> _basinSurfaceTask;
    private CancellationTokenSource _basinCancellation;
    private Material _basinHorizonMaterial;
    private BasinVistaField _basinVistas;
    private int _basinGroundVertices;
    private int _basinGroundTriangles;
    private int _basinObjects;
    private int _basinRejected;
    private NativeScenery.RoofProfile _basinRoof;
    private bool _basinGables;
    private Vector3 _basinPoleSocket;
    private PreviewClutter _basinCaveClutter;
    private ClutterSystem.Clutter _basinReeds;
    private int _basinEcologyTrees;
    private int _basinEcologyLandmarks;
    private Texture2D _basinFlatNormal;
    private int _basinPlacesBuilt;
    private int _basinLightPockets;
    private PreviewClutter _basinDistant;

    private NativeLocationAssembly _previewLocation;
    private readonly TrialWorld _travel;
    private readonly GameObject _root;
    private readonly NativeScenery _scenery;
    private readonly PreparationWork _support;
    private Material _ground;
    private Material _stone;
    private Material _sand;
    private Material _snow;
    private Material _cave;
    private bool _disposed;
    /// <summary>
    /// _constructionSteps and _maxConstructionStepMs are reported in the legacy ready log as queued
    /// steps and slowest step time.
    /// </summary>
    private int _cursor;
    private int _constructionSteps;
    private double _maxConstructionStepMs;
    private int _previewTrees;
    private int _previewShrubs;
    private int _previewRocks;
    private int _previewDeadwood;
    private int _previewPlants;
    private PreviewClutter _clutter;
    private Material _previewForest;
    private Material _previewPath;
    private PreviewPlantLights _plantLights;
    private Mesh _showcaseDebris;
    private Matrix4x4 _showcaseDebrisNative;

    /// <summary>
    /// Height inside the ±224 square comes from the sampled grid, split into the same two triangles
    /// per 1 m cell that LegacyBasinGround emits, so queries match the collision mesh exactly.
    /// </summary>
    private float LegacyBasinHeight(float x, float z)
    {
        // Outside the grid, the analytic collision height is used instead.
        if (x < -224f || x > 224f || z < -224f || z > 224f)
            return LegacyBasinLayout.CollisionHeight(x, z);
        // Clamping to 223 lets x or z equal to 224 use the last cell with fx or fz of 1, so index
        // +225 stays inside the 449-sample grid.
        int x0 = Math.Min(223, Mathf.FloorToInt(x));
        int z0 = Math.Min(223, Mathf.FloorToInt(z));
        float fx = x - x0, fz = z - z0;
        float h00 = _legacyBasinHeight[x0 + 224, z0 + 224];
        float h10 = _legacyBasinHeight[x0 + 225, z0 + 224];
        float h01 = _legacyBasinHeight[x0 + 224, z0 + 225];
        float h11 = _legacyBasinHeight[x0 + 225, z0 + 225];
        // The cell diagonal runs from (x0+1,z0) to (x0,z0+1). For example, at x=3.25, z=-1.5 we
        // get x0=3, z0=-2, fx=.25, fz=.5; the sum .75 ≤ 1 picks the h00/h10/h01 triangle.
        return fx + fz <= 1f ? h00 + (h10 - h00) * fx + (h01 - h00) * fz : h11 + (h01 - h11) * (1f - fx) + (h10 - h11) * (1f - fz);
    }

    private Vector3 LegacyBasinNormal(float x, float z)
    {
        // Central differences 1 m apart give the slope. The vector (hx0-hx1, 1, hz0-hz1) is the
        // upward surface normal before it is normalized.
        float hx0 = LegacyBasinHeight(x - .5f, z), hx1 = LegacyBasinHeight(x + .5f, z);
        float hz0 = LegacyBasinHeight(x, z - .5f), hz1 = LegacyBasinHeight(x, z + .5f);
        return new Vector3(hx0 - hx1, 1f, hz0 - hz1).normalized;
    }

    /// <summary>
    /// Every yielded Action is one deferred step. Nothing runs until the sequence is enumerated and
    /// each action invoked, in order.
    /// </summary>
    private IEnumerable<Action> BuildLegacyBasin()
    {
        yield return () =>
        {
            // Module version IDs change with each build of the game or plugin assembly, so the
            // signature differs whenever either binary differs.
            _legacyBasinEvidence.Append(typeof(Player).Assembly.ManifestModule.ModuleVersionId)
                .Append('|').Append(typeof(SharedRealmWorld).Assembly.ManifestModule.ModuleVersionId).Append('|');
        };
        // One step per row and 32-column chunk. x runs -224, -192 … 224, so the last chunk writes
        // only column 224: 14 full chunks plus 1 column gives 449.
        for (int z = -LegacyBasinHalf; z <= LegacyBasinHalf; z++)
            for (int x = -LegacyBasinHalf; x <= LegacyBasinHalf; x += 32)
            {
                // Copies are needed because the lambda runs later, and captured for-loop variables
                // would otherwise all hold their final values.
                int xx = x, zz = z;
                yield return () =>
                {
                    for (int column = xx; column < Math.Min(xx + 32, LegacyBasinHalf + 1); column++)
                    {
                        float height = LegacyBasinLayout.Height(column, zz);
                        // On the square's edge, heights are interpolated linearly between samples
                        // every 8 m. This matches the straight 8 m segments of the coarse
                        // outskirts ring, so the two meshes meet without a seam. For example,
                        // zz=-219 gives z0=-224 and weight 5/8.
                        if (Math.Abs(column) == LegacyBasinHalf)
                        {
                            int z0 = Mathf.FloorToInt(zz / 8f) * 8;
                            height = Mathf.Lerp(LegacyBasinLayout.Height(column, z0), LegacyBasinLayout.Height(column, z0 + 8), (zz - z0) / 8f);
                        }
                        // At corners this z-edge rule runs second and overrides the column rule.
                        if (Math.Abs(zz) == LegacyBasinHalf)
                        {
                            int x0 = Mathf.FloorToInt(column / 8f) * 8;
                            height = Mathf.Lerp(LegacyBasinLayout.Height(x0, zz), LegacyBasinLayout.Height(x0 + 8, zz), (column - x0) / 8f);
                        }
                        _legacyBasinHeight[column + LegacyBasinHalf, zz + LegacyBasinHalf] = height;
                    }
                };
            }
        // Six recipes × two variants fill twelve slots. Recipe 0 uses the forest ground material
        // and the others use showcase ground materials.
        for (int id = 0; id < 6; id++)
            for (int variant = 0; variant < 2; variant++)
            {
                int recipe = id, recipeVariant = variant;
                yield return () =>
                {
                    Material m = recipe == 0 ? this._scenery.ForestGroundMaterial(recipeVariant == 1) : this._scenery.ShowcaseGroundMaterial(recipe, recipeVariant == 1);
                    // The slot index recipe*2+variant has the same layout as the submesh index
                    // family*2+edge in LegacyBasinGround.
                    this._showcaseMaterials[recipe * 2 + recipeVariant] = m;
                    this._materials.Add(m);
                    this._legacyBasinEvidence.Append(recipe).Append(':').Append(m.mainTexture?.name).Append('|');
                };
            }
        yield return () =>
        {
            // Slots 0 and 1 are recipe 0 plain and variant; they become the preview forest and
            // path materials, so this step must follow the material steps.
            _previewForest = _showcaseMaterials[0];
            _previewPath = _showcaseMaterials[1];
            _plantLights = _root.AddComponent<PreviewPlantLights>();
            _clutter = _root.AddComponent<PreviewClutter>();
        };
        // 28×28 cells of 16 m with 1 m spacing cover the inner square with collision.
        for (int z = -LegacyBasinHalf; z < LegacyBasinHalf; z += 16)
            for (int x = -LegacyBasinHalf; x < LegacyBasinHalf; x += 16)
            {
                int xx = z, zz = x;
                yield return () => LegacyBasinGround(xx, zz, 16, 1, true);
            }
        // The outskirts grid spans ±768 in 32 m cells at 8 m spacing, without collision.
        for (int z = -768; z < 768; z += 32)
            for (int x = -768; x < 768; x += 32)
            {
                // Only cells outside the inner square are built, so 48×48 − 14×14 = 2108 cells.
                // -224 is a multiple of 32, so the two grids share exact borders.
                if (z < -LegacyBasinHalf || z >= LegacyBasinHalf || x < -LegacyBasinHalf || x >= LegacyBasinHalf)
                {
                    int xx = z, zz = x;
                    yield return () => LegacyBasinGround(xx, zz, 32, 8, false);
                }
            }
        // Caves, architecture and water come after the ground and height grid they sample.
        foreach (Action action in LegacyBasinCaves())
            yield return action;
        foreach (Action action in LegacyBasinArchitecture())
            yield return action;
        foreach (Action action in LegacyBasinWater())
            yield return action;
        // 128 chord walls close the travel boundary.
        for (int i = 0; i < 128; i++)
        {
            int id = i;
            yield return () => LegacyBasinBorder(id);
        }
        yield return PrepareShowcaseRecipes;
        foreach (Action action in LegacyBasinFocalScenery())
            yield return action;
        foreach (Action action in LegacyBasinVegetation())
            yield return action;
        foreach (Action action in LegacyBasinCover())
            yield return action;
        // The final step needs every earlier step done, because it reads all counters, the clutter
        // instance count and the showcase evidence.
        yield return () =>
        {
            RealmPoint exitDistrict = LegacyBasinLayout.Districts[0].Center;
            _travel.BuildRealmPortal(_root.transform, LegacyBasinOrigin + V(exitDistrict) + new Vector3(0f, 0f, -4f), InteractionKind.RealmExit);
            // Pushes pending transform changes to physics so later physics queries see the
            // colliders built in earlier steps.
            Physics.SyncTransforms();
            _legacyBasinEvidence.Append(_legacyBasinObjects).Append(':').Append(_legacyBasinRejected).Append(':').Append(_clutter.Instances).Append('|').Append(_showcaseEvidence);
            using SHA256 hash = SHA256.Create();
            // The SHA-256 hex digest of the evidence string, with dashes stripped and prefixed
            // "basin1:", becomes the realm signature.
            Signature = "basin1:" + BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(_legacyBasinEvidence.ToString()))).Replace("-", "");
            BeyondPlugin.Instance?.LoggerForWorld("Fractured Basin ready; vertices=" + _legacyBasinGroundVertices + ", triangles=" + _legacyBasinGroundTriangles + ", scenery=" + _legacyBasinObjects + ", clearance rejects=" + _legacyBasinRejected + ", cover instances=" + _clutter.Instances + ", queued steps=" + _constructionSteps + ", maximum step ms=" + _maxConstructionStepMs.ToString("F2", CultureInfo.InvariantCulture) + ", signature=" + Signature + ". Native visuals/performance/co-op pending.");
        };
    }

    /// <summary>
    /// Builds one square ground cell of size/spacing quads per side: 16/1 gives 17×17 = 289
    /// vertices, and 32/8 gives 5×5 = 25.
    /// </summary>
    private void LegacyBasinGround(int x, int z, int size, int spacing, bool collision)
    {
        int count = size / spacing;
        Vector3[] vertices = new Vector3[(count + 1) * (count + 1)];
        Vector3[] normals = new Vector3[vertices.Length];
        Vector2[] uvs = new Vector2[vertices.Length];
        List<int>[] triangles = new List<int>[12];
        for (int i = 0; i < 12; i++)
            triangles[i] = new List<int>();
        for (int row = 0; row <= count; row++)
            for (int column = 0; column <= count; column++)
            {
                int index = row * (count + 1) + column;
                float wx = x + column * spacing, wz = z + row * spacing;
                // Collision cells take height from the sampled grid, so mesh and LegacyBasinHeight
                // agree. Outskirts cells take height directly from the layout function.
                vertices[index] = new Vector3(wx, collision ? LegacyBasinHeight(wx, wz) : LegacyBasinLayout.Height(wx, wz), wz);
                normals[index] = LegacyBasinNormal(wx, wz);
                uvs[index] = new Vector2(wx, wz) * 0.27f;
                // The last row and column only supply vertices; quads start from the other
                // vertices.
                if (column == count || row == count)
                    continue;
                float px = wx + spacing * .5f, pz = wz + spacing * .5f;
                // Quads whose centre lies in a cave opening are left out of collision cells,
                // leaving holes in the ground.
                if (collision && LegacyBasinLayout.CaveOpening(px, pz))
                    continue;
                // Each quad goes to a submesh picked by its terrain family, plus 1 when it lies
                // within 2.2 m of a route (only in collision cells).
                int family = LegacyBasinLayout.Family(px, pz);
                bool edge = collision && LegacyBasinLayout.RouteDistance(px, pz) < 2.2f;
                // The two triangles split the quad along the (column+1,row)–(column,row+1)
                // diagonal, the same split LegacyBasinHeight assumes.
                triangles[family * 2 + (edge ? 1 : 0)].AddRange(new[] { index, index + count + 1, index + 1, index + 1, index + count + 1, index + count + 2 });
            }
        Mesh mesh = new Mesh
        {
            name = "Beyond basin " + (collision ? "1m support" : "8m visual outskirts"),
            vertices = vertices,
            normals = normals,
            uv = uvs,
            subMeshCount = 12
        };
        int triangleCount = 0;
        // All twelve submeshes are set, even empty ones, so submesh indices keep matching the
        // twelve showcase materials passed to ObjectMesh.
        for (int i = 0; i < 12; i++)
        {
            mesh.SetTriangles(triangles[i], i);
            triangleCount += triangles[i].Count / 3;
        }
        mesh.RecalculateBounds();
        // Tangents are computed from the normals and UVs assigned above.
        mesh.RecalculateTangents();
        _legacyBasinGroundVertices += vertices.Length;
        _legacyBasinGroundTriangles += triangleCount;
        ObjectMesh("basin cell " + x + " " + z, mesh, _previewForest, collision, null, _showcaseMaterials);
    }

    private void LegacyBasinBorder(int id)
    {
        // Segment id covers the angles from id to id+1 out of 128 equal steps around the full
        // circle, at the layout's boundary radius for each angle.
        float a = id * Mathf.PI * 2f / 128f;
        float b = (id + 1) * Mathf.PI * 2f / 128f;
        float radiusA = LegacyBasinLayout.BoundaryRadius(a), radiusB = LegacyBasinLayout.BoundaryRadius(b);
        Vector3 pointA = new Vector3(Mathf.Cos(a) * radiusA, 0f, Mathf.Sin(a) * radiusA);
        Vector3 pointB = new Vector3(Mathf.Cos(b) * radiusB, 0f, Mathf.Sin(b) * radiusB);
        pointA.y = LegacyBasinHeight(pointA.x, pointA.z);
        pointB.y = LegacyBasinHeight(pointB.x, pointB.z);
        GameObject wall = new GameObject("Beyond basin invisible travel boundary");
        wall.transform.SetParent(_root.transform, false);
        wall.layer = LayerMask.NameToLayer("static_solid");
        // The box is centred 18 m above the midpoint of the endpoints. With 50 m height, it spans
        // 7 m below to 43 m above the terrain there.
        wall.transform.localPosition = (pointA + pointB) * .5f + Vector3.up * 18f;
        // LookRotation aligns the box's local z axis with the horizontal chord.
        wall.transform.localRotation = Quaternion.LookRotation(new Vector3(pointB.x - pointA.x, 0f, pointB.z - pointA.z));
        BoxCollider collider = wall.AddComponent<BoxCollider>();
        // Adding 0.4 m to the chord length lets neighbouring boxes overlap 0.2 m at each joint, so
        // there are no gaps between segments.
        collider.size = new Vector3(1f, 50f, Vector3.Distance(pointA, pointB) + .4f);
        collider.contactOffset = .005f;
    }

    private IEnumerable<Action> LegacyBasinCaves()
    {
        foreach (RealmPoint[] path in LegacyBasinLayout.Caves)
            for (int i = 1; i < path.Length; i++)
            {
                Vector3 start = V(path[i - 1]), end = V(path[i]);
                // Each path segment is cut into pieces of at most 4 m. For example, 10 m gives
                // ceil(2.5) = 3 pieces of about 3.33 m.
                int segments = Mathf.CeilToInt(Vector3.Distance(start, end) / 4f);
                Vector3 left = LegacyCaveMiter(path, i - 1), right = LegacyCaveMiter(path, i);
                for (int s = 0; s < segments; s++)
                {
                    Vector3 a = Vector3.Lerp(start, end, s / (float)segments), b = Vector3.Lerp(start, end, (s + 1) / (float)segments);
                    Vector3 sideA = Vector3.Lerp(left, right, s / (float)segments), sideB = Vector3.Lerp(left, right, (s + 1) / (float)segments);
                    yield return () => LegacyBasinCaveSegment(a, b, sideA, sideB);
                    // Rock candidates appear on pieces 1, 4, 7 … Their side alternates by parity,
                    // so pieces 1 and 7 go to +8.2 and piece 4 to -8.2.
                    if (s % 3 == 1)
                    {
                        Vector3 mid = (a + b) * .5f;
                        Vector3 side = (sideA + sideB).normalized * (s % 2 == 0 ? -8.2f : 8.2f);
                        // A rock is placed only where the ground is at least 13 m above the
                        // piece's floor height.
                        if (LegacyBasinHeight(mid.x, mid.z) < mid.y + 13f)
                            continue;
                        yield return () =>
                        {
                            // The height callback receives world coordinates and subtracts
                            // LegacyBasinOrigin to get layout coordinates.
                            this._scenery.PlaceLandscape(this._root.transform, "Rock_3", LegacyBasinOrigin + mid + side, 4.8f, mid.x * 17f, Vector3.up, false, 1f, (px, pz) =>
                            {
                                LegacyBasinLayout.CaveDistance(px - LegacyBasinOrigin.x, pz - LegacyBasinOrigin.z, out float radius);
                                return LegacyBasinOrigin.y + radius;
                            });
                            this._legacyBasinObjects++;
                        };
                    }
                }
            }
        // The chamber step comes after all tunnel pieces.
        yield return LegacyBasinCaveChamber;
    }

    /// <summary>
    /// Returns the horizontal half-width vector of a 6.8 m half-wide tunnel at a path vertex. End
    /// vertices use their single segment's perpendicular.
    /// </summary>
    private static Vector3 LegacyCaveMiter(RealmPoint[] path, int index)
    {
        Vector3 Side(int a, int b)
        {
            Vector3 f = V(path[b]) - V(path[a]);
            return Vector3.Cross(Vector3.up, f).normalized;
        }
        if (index == 0)
            return Side(0, 1) * 6.8f;
        if (index == path.Length - 1)
            return Side(index - 1, index) * 6.8f;
        Vector3 before = Side(index - 1, index), after = Side(index, index + 1);
        Vector3 bisector = (before + after).normalized;
        // At an interior vertex, scaling the bisector by 6.8/cos(half-turn) keeps both walls 6.8 m
        // from each segment. For a 90° turn, the dot is .707 and the length is 9.62. The .5 floor
        // caps the length at 13.6 for sharper turns.
        return bisector * (6.8f / Math.Max(.5f, Vector3.Dot(bisector, before)));
    }

    /// <summary>
    /// Builds a 20 m radius disk chamber at district 5, split into 48 wedges.
    /// </summary>
    private void LegacyBasinCaveChamber()
    {
        Vector3 center = V(LegacyBasinLayout.Districts[5].Center);
        CanyonLayout.Builder builder = new CanyonLayout.Builder();
        const int parts = 48;
        for (int i = 0; i < parts; i++)
        {
            float a = i * Mathf.PI * 2f / parts, b = (i + 1) * Mathf.PI * 2f / parts;
            Vector3 pa = center + new Vector3(Mathf.Cos(a) * 20f, 0f, Mathf.Sin(a) * 20f);
            Vector3 pb = center + new Vector3(Mathf.Cos(b) * 20f, 0f, Mathf.Sin(b) * 20f);
            // The floor faces up, the ceiling at 8 m is wound the other way so it faces down, and
            // the roof at 10 m faces up.
            builder.Triangle(center, pa, pb, true);
            builder.Triangle(center + Vector3.up * 8f, pb + Vector3.up * 8f, pa + Vector3.up * 8f, true);
            builder.Triangle(center + Vector3.up * 10f, pa + Vector3.up * 10f, pb + Vector3.up * 10f, true);
            Vector3 mid = (pa + pb) * .5f;
            float radius;
            // A wall is added only where the chord midpoint is more than 8 m from a cave path.
            // This leaves openings where tunnels enter.
            if (LegacyBasinLayout.CaveDistance(mid.x, mid.z, out radius) > 8f)
                builder.Quad(pa, pb, pb + Vector3.up * 10f, pa + Vector3.up * 10f, true);
        }
        ObjectMesh("undervein connected chamber", builder.Build("basin chamber"), _showcaseMaterials[6], true);
    }

    private void LegacyBasinCaveSegment(Vector3 a, Vector3 b, Vector3 sideA, Vector3 sideB)
    {
        CanyonLayout.Builder b2 = new CanyonLayout.Builder();
        // The floor quad, plus an underside 2 m lower with reversed winding.
        b2.Quad(a - sideA, a + sideA, b + sideB, b - sideB, true);
        b2.Quad(a - sideA - Vector3.up * 2f, b - sideB - Vector3.up * 2f, b + sideB - Vector3.up * 2f, a + sideA - Vector3.up * 2f, true);
        Vector3 center = V(LegacyBasinLayout.Districts[5].Center);
        Vector3 m = (a + b) * .5f;
        float distance = new Vector2(m.x - center.x, m.z - center.z).magnitude;
        // Within 19 m of the chamber centre, inside its 20 m radius, side walls are left out so
        // the tunnel opens into the chamber.
        if (distance > 19f)
            foreach (int side in new[] { -1, 1 })
            {
                Vector3 sa = sideA * side, sb = sideB * side;
                b2.Quad(a + sa, b + sb, b + sb + Vector3.up * 8f, a + sa + Vector3.up * 8f, true);
                b2.Quad(a + sa + sideA.normalized * side * 3f, a + sa + Vector3.up * 10f, b + sb + Vector3.up * 10f, b + sb + sideB.normalized * side * 3f, true);
            }
        // The ceiling and roof are added only under ground more than 13 m above the floor.
        // Elsewhere the tunnel is an open trench.
        if (distance > 19f && LegacyBasinHeight(m.x, m.z) > m.y + 13f)
        {
            b2.Quad(a - sideA + Vector3.up * 8f, b - sideB + Vector3.up * 8f, b + sideB + Vector3.up * 8f, a + sideA + Vector3.up * 8f, true);
            b2.Quad(a - sideA + Vector3.up * 10f, a + sideA + Vector3.up * 10f, b + sideB + Vector3.up * 10f, b - sideB + Vector3.up * 10f, true);
        }
        ObjectMesh("undervein supported chord", b2.Build("basin cave shell"), _showcaseMaterials[6], true);
    }

    private IEnumerable<Action> LegacyBasinWater()
    {
        yield return () =>
        {
            BuildWaterBody(new Vector3(14f, -4f, -25f), new Vector2(120f, 104f));
            // The water body just built is the last entry in _waters. Its collider becomes 8 m
            // deep and centred 4 m down, so its top is at the water level.
            BoxCollider collider = _waters[_waters.Count - 1].GetComponent<BoxCollider>();
            collider.size = new Vector3(120f, 8f, 104f);
            collider.center = Vector3.down * 4f;
        };
        // The tuples give centre x, surface level, centre z, and x and z extents.
        foreach ((float x, float level, float z, float width, float depth) in new (float x, float level, float z, float width, float depth)[] { (177f, 24f, 24f, 14f, 30f), (176f, 10f, -14f, 14f, 30f), (153f, -4f, -42f, 27f, 18f) })
            yield return () =>
            {
                BuildWaterBody(new Vector3(x, level, z), new Vector2(width, depth));
                BoxCollider collider = _waters[_waters.Count - 1].GetComponent<BoxCollider>();
                collider.size = new Vector3(width, 8f, depth);
                collider.center = Vector3.down * 4f;
            };
        // Steps 2 and 4 draw ribbons along GorgeWater segments 1→2 and 3→4.
        foreach (int step in new[] { 2, 4 })
            yield return () =>
            {
                // The material comes from the game's zone prefab water surface. If none is found,
                // the cascade is skipped.
                WaterVolume volume = ZoneSystem.instance.m_zonePrefab.GetComponentInChildren<WaterVolume>(true);
                if (volume?.m_waterSurface?.sharedMaterial == null)
                    return;
                Vector3 a = V(LegacyBasinLayout.GorgeWater[step - 1]), b = V(LegacyBasinLayout.GorgeWater[step]);
                // Half-width 3.1 gives a 6.2 m wide ribbon. It is built without collision.
                Vector3 side = Vector3.Cross(Vector3.up, b - a).normalized * 3.1f;
                CanyonLayout.Builder builder = new CanyonLayout.Builder();
                builder.Quad(a - side, a + side, b + side, b - side, true);
                ObjectMesh("sunderfall cosmetic cascade", builder.Build("basin falling water"), volume.m_waterSurface.sharedMaterial, false);
            };
    }
}
