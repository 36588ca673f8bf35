/*
 * Builds the basin landscape as a long chain of small Action steps yielded from iterators, so
 * heavy work is split into pieces run one after another. The first step starts a background task
 * that computes the height grid, texture atlases and vista field. Later steps wait for that task,
 * then build materials, ground tiles, caves, water, buildings, boundary walls and plants on the
 * main thread. Every step relies on earlier ones: height queries need _revision3BasinSurface, and
 * queued building work exists only after its planning step ran. Details of each step go into
 * _revision3BasinEvidence, which the last step hashes into Signature.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BepInEx.Configuration;
using Beyond.Core;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.Rendering;
using Debug = UnityEngine.Debug;

namespace Beyond.Plugin.World;

internal sealed partial class SharedRealmWorld : IDisposable
{
  /// <summary>
  /// Builds a trigger water volume over a prepared mesh, reusing the zone prefab's water material,
  /// and throws if that material cannot be found.
  /// </summary>
  private void Revision2CreateBasinWater(string name, Mesh mesh, Bounds bounds)
  {
    WaterVolume nativeWater = ZoneSystem.instance.m_zonePrefab.GetComponentInChildren<WaterVolume>(true);
    if (nativeWater == null || nativeWater.m_waterSurface?.sharedMaterial == null)
      throw new InvalidOperationException("Native water material unavailable.");
    _meshes.Add(mesh);
    GameObject volumeObject = new("Beyond " + name);
    // The object stays inactive while its components are added and configured, and is switched on
    // only at the end, once every WaterVolume field has been set.
    volumeObject.SetActive(false);
    volumeObject.transform.SetParent(_root.transform, false);
    volumeObject.layer = nativeWater.gameObject.layer;
    GameObject surfaceObject = new("Beyond bank-matched water surface");
    surfaceObject.transform.SetParent(volumeObject.transform, false);
    surfaceObject.AddComponent<MeshFilter>().sharedMesh = mesh;
    MeshRenderer renderer = surfaceObject.AddComponent<MeshRenderer>();
    renderer.sharedMaterial = nativeWater.m_waterSurface.sharedMaterial;
    // Reading renderer.material gives this renderer its own material instance, so the refraction
    // change below does not touch the shared native material; the instance is recorded in
    // _materials like the other created materials.
    Material material = renderer.material;
    _materials.Add(material);
    if (material.HasProperty("_RefractionScale")) material.SetFloat("_RefractionScale", 0f);

    BoxCollider trigger = volumeObject.AddComponent<BoxCollider>();
    trigger.isTrigger = true;
    // The trigger reaches 7 units below the mesh bounds so bodies under the surface still count as
    // inside. Example: bounds y 0..2 give center (2+0-7)/2 = -2.5 and height 9, so the box spans
    // -7..2.
    trigger.center = new Vector3(bounds.center.x, (bounds.max.y + bounds.min.y - 7f) * 0.5f, bounds.center.z);
    // Width and depth are clamped to at least 0.2, so a flat or degenerate mesh still gets a
    // usable box.
    trigger.size = new Vector3(Math.Max(0.2f, bounds.size.x), bounds.size.y + 7f, Math.Max(0.2f, bounds.size.z));
    WaterVolume water = volumeObject.AddComponent<WaterVolume>();
    water.m_waterSurface = renderer;
    water.m_heightmap = null;
    water.m_forceDepth = 0.18f;
    water.m_surfaceOffset = 0f;
    water.m_useGlobalWind = false;
    volumeObject.AddComponent<BasinWaterShape>().Bind(water, Revision2BasinOrigin, 2);
    volumeObject.SetActive(true);
    _waters.Add(volumeObject);
  }

  /// <summary>
  /// Valid only after the second build step has assigned _revision3BasinSurface from the finished
  /// background task.
  /// </summary>
  private float Revision3BasinHeight(float x, float z) => _revision3BasinSurface.Height(x, z);

  /// <summary>
  /// Central differences half a unit either side give the surface normal. Example: a slope rising 1
  /// per unit in x gives (-1, 1, 0), normalized to about (-0.707, 0.707, 0).
  /// </summary>
  private Vector3 Revision3BasinNormal(float x, float z) => new Vector3(
    Revision3BasinHeight(x - 0.5f, z) - Revision3BasinHeight(x + 0.5f, z), 1f,
    Revision3BasinHeight(x, z - 0.5f) - Revision3BasinHeight(x, z + 0.5f)).normalized;

  /// <summary>
  /// Each yielded Action must run before the iterator is advanced again, because later loops read
  /// state those Actions create.
  /// </summary>
  private IEnumerable<Action> BuildRevision3Basin()
  {
    // Six families times two variants give 12 atlases, stored at index family * 2 + variant; the
    // showcase materials use the same indexing.
    const int basinFamilies = 6;
    const int basinVariants = 2;

    yield return () =>
    {
      _revision3BasinStage = "Shaping the landscape…";
      _revision3BasinCancellation = new CancellationTokenSource();
      CancellationToken token = _revision3BasinCancellation.Token;
      // All heavy generation runs off the main thread and shares one cancellation token, so
      // cancelling stops the grid, atlas and vista builds together.
      _revision3BasinSurfaceTask = Task.Run(() =>
      {
        BasinRevision3SurfaceGrid surface = BasinRevision3SurfaceGrid.Build(token);
        byte[][] atlases = new byte[basinFamilies * basinVariants][];
        for (int family = 0; family < basinFamilies; family++)
          for (int variant = 0; variant < basinVariants; variant++)
            atlases[family * basinVariants + variant] = BasinRevision3TerrainArt.Create(family, variant == 1, token);
        byte[][] surfaces = [
          BasinRevision3TerrainArt.Atlas(surface, false, token),
          BasinRevision3TerrainArt.Atlas(surface, true, token)
        ];
        return (surface, atlases, surfaces, BasinRevision3VistaField.Build(token));
      }, token);
    };
    yield return () =>
    {
      // Blocks until the background task finishes. GetAwaiter().GetResult() rethrows the task's
      // own exception rather than wrapping it, and later steps can read .Result without waiting.
      _revision3BasinSurface = _revision3BasinSurfaceTask.GetAwaiter().GetResult().surface;
      // The evidence string starts with the module version IDs of the game assembly and this
      // plugin, so the final signature changes whenever either build changes.
      _revision3BasinEvidence.Append(typeof(Player).Assembly.ManifestModule.ModuleVersionId)
        .Append('|').Append(typeof(SharedRealmWorld).Assembly.ManifestModule.ModuleVersionId).Append('|');
    };
    for (int family = 0; family < basinFamilies; family++)
      for (int variant = 0; variant < basinVariants; variant++)
      {
        // Copies of the loop variables give each lambda its own family and variant; a for loop
        // variable is shared across iterations and would otherwise be read after the loops end.
        int id = family, cell = variant;
        yield return () =>
        {
          _revision3BasinStage = "Preparing landscape surfaces…";
          Material material = Revision3BasinGroundMaterial(
            id, cell == 1, _revision3BasinSurfaceTask.Result.atlases[id * basinVariants + cell], 256);
          _showcaseMaterials[id * basinVariants + cell] = material;
          _materials.Add(material);
          _revision3BasinEvidence.Append(id).Append(':').Append(material.mainTexture?.name).Append('|');
        };
      }
    yield return () =>
    {
      _revision3BasinTerrainMaterial = Revision3BasinGroundMaterial(
        -1, false, _revision3BasinSurfaceTask.Result.surfaces[0], 2048);
      _materials.Add(_revision3BasinTerrainMaterial);
    };
    yield return () =>
    {
      _revision3BasinHorizonMaterial = Revision3BasinGroundMaterial(
        -1, false, _revision3BasinSurfaceTask.Result.surfaces[1], 1024);
      _materials.Add(_revision3BasinHorizonMaterial);
      _revision3BasinVistas = _revision3BasinSurfaceTask.Result.field;
    };
    yield return () =>
    {
      // Clears the task reference once every part of its result has been used; no later step may
      // touch it.
      _revision3BasinSurfaceTask = null;
      // Index 0 is family 0 variant 0, and index 1 is family 0 with the variant flag set.
      _previewForest = _showcaseMaterials[0];
      _previewPath = _showcaseMaterials[1];
      _plantLights = _root.AddComponent<PreviewPlantLights>();
      _plantLights.Soft = true;
      _clutter = _root.AddComponent<PreviewClutter>();
      _revision3BasinStage = "Preparing safe ground…";
    };
    // The walkable square from -224 to 224 is split into 28 x 28 = 784 tiles of 16 units with
    // 1-unit spacing and colliders, one tile per step.
    for (int x = -224; x < 224; x += 16)
      for (int z = -224; z < 224; z += 16)
      {
        int xx = x, zz = z;
        yield return () => Revision3BasinGround(xx, zz, 16, 1, true);
      }
    yield return () => _revision3BasinStage = "Shaping distant peaks and woods…";
    // The horizon out to ±768 uses 64-unit tiles with 8-unit spacing and no collision. Tiles lying
    // wholly inside ±224 are skipped: the 6 x 6 starting at -192..128 are left out of 24 x 24,
    // leaving 540 steps.
    for (int x = -768; x < 768; x += 64)
      for (int z = -768; z < 768; z += 64)
        if (x < -224 || x + 64 > 224 || z < -224 || z + 64 > 224)
        {
          int xx = x, zz = z;
          yield return () => Revision3BasinGround(xx, zz, 64, 8, false);
        }
    yield return () => _revision3BasinStage = "Preparing the caves and shore…";
    foreach (Action step in Revision3BasinCaves()) yield return step;
    foreach (Action step in Revision3BasinWater()) yield return step;
    yield return () => _revision3BasinStage = "Building the settlements and ruins…";
    foreach (Action step in Revision3BasinArchitecture()) yield return step;
    // 128 wall segments ring the playable area; Revision3BasinBorder turns each index into an
    // angle.
    for (int i = 0; i < 128; i++)
    {
      int id = i;
      yield return () => Revision3BasinBorder(id);
    }
    yield return PrepareShowcaseRecipes;
    foreach (Action step in Revision3BasinFocalScenery()) yield return step;
    yield return () => _revision3BasinStage = "Rooting the forest…";
    foreach (Action step in Revision3BasinVegetation()) yield return step;
    yield return () => _revision3BasinStage = "Dressing the forest floor and reeds…";
    foreach (Action step in Revision3BasinCover()) yield return step;
    // Final step: places the exit portal 4 units toward -z from district 0's center, pushes
    // transform changes to physics, and builds the signature.
    yield return () =>
    {
      RealmPoint portalCenter = BasinRevision3Layout.Districts[0].Center;
      _travel.BuildRealmPortal(_root.transform, Revision3BasinOrigin + V(portalCenter) + new Vector3(0f, 0f, -4f),
        InteractionKind.RealmExit);
      // Physics.SyncTransforms applies all the newly parented colliders to the physics scene at
      // once, so queries made right after construction see them.
      Physics.SyncTransforms();
      _revision3BasinEvidence.Append(_revision3BasinObjects).Append(':').Append(_revision3BasinRejected).Append(':')
        .Append(_clutter.Instances).Append('|').Append(_showcaseEvidence);
      using SHA256 digest = SHA256.Create();
      // The SHA-256 of the accumulated evidence, as uppercase hex with the dashes removed, gives a
      // 64-character hash after the "basin3:" prefix.
      Signature = "basin3:" + BitConverter.ToString(digest.ComputeHash(
        Encoding.UTF8.GetBytes(_revision3BasinEvidence.ToString()))).Replace("-", "");
      _revision3BasinStage = "Landscape ready";
      BeyondPlugin.Instance?.LoggerForWorld("Fractured Basin revision3 ready; vertices=" + _revision3BasinGroundVertices +
        ", triangles=" + _revision3BasinGroundTriangles + ", scenery=" + _revision3BasinObjects + ", clearance rejects=" +
        _revision3BasinRejected + ", cover instances=" + _clutter.Instances + ", queued steps=" + _constructionSteps +
        ", maximum step ms=" + _maxConstructionStepMs.ToString("F2", CultureInfo.InvariantCulture) +
        ", signature=" + Signature + ". Native visual and cold/warm entry-time acceptance pending.");
    };
  }

  /// <summary>
  /// Builds one square tile as an (n+1) x (n+1) vertex grid. Example: size 16 with spacing 1 gives
  /// n = 16 and 289 vertices, while size 64 with spacing 8 gives n = 8 and 81 vertices.
  /// </summary>
  private void Revision3BasinGround(int x, int z, int size, int spacing, bool collision)
  {
    int n = size / spacing;
    // The UV extent matches the area each kind of tile covers, so one texture stretches across the
    // whole inner square or the whole horizon.
    float extent = collision ? 224f : 768f;
    Vector3[] vertices = new Vector3[(n + 1) * (n + 1)], normals = new Vector3[vertices.Length];
    Vector2[] uvs = new Vector2[vertices.Length];
    Color32[] colours = new Color32[vertices.Length];
    List<int> cellTriangles = [];
    for (int row = 0; row <= n; row++)
      for (int col = 0; col <= n; col++)
      {
        int index = row * (n + 1) + col;
        float sx = x + col * spacing, sz = z + row * spacing;
        // Collision tiles follow the computed surface grid, while horizon tiles use the layout's
        // visual height function.
        vertices[index] = new Vector3(sx, collision ? Revision3BasinHeight(sx, sz) : BasinRevision3Layout.VisualHeight(sx, sz), sz);
        // The horizon normal takes differences across 4 units with y = 4, the same slope-to-up
        // ratio as the 1-unit, y = 1 version in Revision3BasinNormal.
        normals[index] = collision ? Revision3BasinNormal(sx, sz) : new Vector3(
          BasinRevision3Layout.VisualHeight(sx - 2f, sz) - BasinRevision3Layout.VisualHeight(sx + 2f, sz), 4f,
          BasinRevision3Layout.VisualHeight(sx, sz - 2f) - BasinRevision3Layout.VisualHeight(sx, sz + 2f)).normalized;
        // Maps world x and z from [-extent, extent] to [0, 1]. Example: for collision tiles, sx =
        // -224 gives 0 and sx = 0 gives 0.5.
        uvs[index] = new Vector2((sx + extent) / (extent * 2f), (sz + extent) / (extent * 2f));
        colours[index] = new Color32(255, 255, 255, 255);
        // The last row and column only close the grid; cells start at vertices that have a
        // neighbour in both +x and +z.
        if (col == n || row == n) continue;
        float cx = sx + spacing * 0.5f, cz = sz + spacing * 0.5f;
        // Horizon cells whose centers lie inside the inner square are left out, so they never
        // overlap the collision tiles drawn there.
        if (!collision && Math.Abs(cx) < 224f && Math.Abs(cz) < 224f) continue;
        // Cells where the surface grid reports an opening get no triangles, which leaves holes in
        // both the ground and its collider.
        if (collision && _revision3BasinSurface.Opening(cx, cz)) continue;
        // Two triangles per cell, using the vertex in the next row (+n+1) and the one diagonally
        // across (+n+2).
        cellTriangles.AddRange(new[] { index, index + n + 1, index + 1, index + 1, index + n + 1, index + n + 2 });
      }
    Mesh mesh = new()
    { name = "Beyond basin " + (collision ? "1m support" : "snow ridges and forest outskirts"), vertices = vertices, normals = normals, uv = uvs, colors32 = colours };
    mesh.SetTriangles(cellTriangles, 0);
    int cellTriangleCount = cellTriangles.Count / 3;
    // A tile whose cells were all skipped is discarded whole, and the vertex and triangle counters
    // stay unchanged.
    if (cellTriangleCount == 0) { UnityEngine.Object.Destroy(mesh); return; }
    mesh.RecalculateBounds();
    mesh.RecalculateTangents();
    _revision3BasinGroundVertices += vertices.Length;
    _revision3BasinGroundTriangles += cellTriangleCount;
    ObjectMesh("basin cell " + x + " " + z, mesh, collision ? _revision3BasinTerrainMaterial : _revision3BasinHorizonMaterial, collision, null, null);
  }

  /// <summary>
  /// Adds one invisible collider between two consecutive points on the boundary, with angles
  /// stepping by 2π/128 around the basin center.
  /// </summary>
  private void Revision3BasinBorder(int id)
  {
    float second = id * (float)Math.PI * 2f / 128f;
    float third = (id + 1) * (float)Math.PI * 2f / 128f;
    float secondRadius = BasinRevision3Layout.BoundaryRadius(second), thirdRadius = BasinRevision3Layout.BoundaryRadius(third);
    Vector3 a = new(Mathf.Cos(second) * secondRadius, 0f, Mathf.Sin(second) * secondRadius);
    Vector3 b = new(Mathf.Cos(third) * thirdRadius, 0f, Mathf.Sin(third) * thirdRadius);
    a.y = Revision3BasinHeight(a.x, a.z);
    b.y = Revision3BasinHeight(b.x, b.z);
    GameObject wall = new("Beyond basin invisible travel boundary");
    wall.transform.SetParent(_root.transform, false);
    wall.layer = LayerMask.NameToLayer("static_solid");
    // The box is raised 18 units above the ground midpoint and is 50 tall, so it spans about 7
    // below to 43 above the terrain there.
    wall.transform.localPosition = (a + b) * 0.5f + Vector3.up * 18f;
    // Pointing the local z axis along the segment lets the box's z size act as the wall length.
    wall.transform.localRotation = Quaternion.LookRotation(new Vector3(b.x - a.x, 0f, b.z - a.z));
    BoxCollider collider = wall.AddComponent<BoxCollider>();
    // The extra 0.4 in length makes neighbouring segments overlap at their joints, so no gap opens
    // between them.
    collider.size = new Vector3(1f, 50f, Vector3.Distance(a, b) + 0.4f);
    collider.contactOffset = 0.005f;
  }

  /// <summary>
  /// Checks the native building pieces once, then plans each building and yields its queued work
  /// one item at a time. The while loops read a queue that only exists after the preceding planning
  /// step has run.
  /// </summary>
  private IEnumerable<Action> Revision3BasinArchitecture()
  {
    yield return () =>
    {
      foreach (string id in new[] { "woodwall", "wood_floor", "wood_pole2", "wood_roof_45", "stone_wall_2x1", "stone_floor_2x2" })
        if (PrefabManager.Instance.GetPrefab(id) == null)
          throw new InvalidOperationException("Basin architecture requires native piece " + id);
      if (!_scenery.TryRoof45Profile("wood_roof_45", out _revision3BasinRoof))
        throw new InvalidOperationException("Required basin roof content could not be prepared; see host log.");
      // Timber wall sockets must measure 2 x 2 within 0.08, matching the 2-unit grid the building
      // layouts are placed on.
      if (!_scenery.TryPieceSockets("woodwall", out Bounds wall) || Math.Abs(wall.size.y - 2f) > 0.08f || Math.Abs(wall.size.x - 2f) > 0.08f)
        throw new InvalidOperationException("Native timber wall sockets do not match the authored grid.");
      _revision3BasinEvidence.Append("roof-sockets:").Append(_revision3BasinRoof.Run.ToString("R", CultureInfo.InvariantCulture))
        .Append(':').Append(_revision3BasinRoof.Rise.ToString("R", CultureInfo.InvariantCulture)).Append('|');
      // Gable walls are optional: when the piece is missing or its sockets are off, roofs are left
      // with open timber ends instead of failing.
      _revision3BasinGables = PrefabManager.Instance.GetPrefab("woodwall_roof_45") != null &&
        _scenery.TryPieceSockets("woodwall_roof_45", out Bounds gable) && Math.Abs(gable.size.x - 2f) < 0.08f && Math.Abs(gable.size.y - 2f) < 0.08f;
      if (!_scenery.TryPieceSockets("wood_pole2", out Bounds pole) || Math.Abs(pole.size.y - 2f) > 0.08f)
        throw new InvalidOperationException("Native timber tie sockets do not match the authored grid.");
      // The pole socket point is the bottom center of the pole's socket bounds.
      _revision3BasinPoleSocket = new Vector3(pole.center.x, pole.min.y, pole.center.z);
      _revision3BasinEvidence.Append(_revision3BasinGables ? "native-gables|" : "open-timber-gables|");
    };
    foreach (BasinRevision3Building revision3Building in BasinRevision3Layout.Buildings)
    {
      BasinRevision3Building building = revision3Building;
      Queue<Action> work = null;
      yield return () => work = _scenery.Plan(() => Revision3DescribeBasinBuilding(building));
      while (work.Count > 0) yield return work.Dequeue();
    }
    Queue<Action> observatory = null;
    yield return () => observatory = _scenery.Plan(Revision3DescribeBasinObservatory);
    while (observatory.Count > 0) yield return observatory.Dequeue();
  }

  /// <summary>
  /// Lays out one building in local coordinates with Describe calls, choosing temple ring, bridge,
  /// or walled hall by kind.
  /// </summary>
  private void Revision3DescribeBasinBuilding(BasinRevision3Building b)
  {
    Vector3 center = V(b.Floor);
    Quaternion turn = Quaternion.Euler(0f, b.Yaw, 0f);
    bool timber = b.Kind is BasinBuildingKind.Sawmill or BasinBuildingKind.Bridge;
    DescribeFoundation(b.Width, b.Depth, timber);
    if (b.Kind == BasinBuildingKind.TempleRemains)
    {
      // Temple remains form a ring of stone wall pieces. Example: width 10 gives radius 4.8 and
      // round(4.8 * π) = 15 fragments, and there are never fewer than 9.
      float radius = b.Width * 0.5f - 0.2f;
      int fragments = Math.Max(9, Mathf.RoundToInt(radius * (float)Math.PI));
      for (int k = 0; k < fragments; k++)
      {
        float a0 = k * (float)Math.PI * 2f / fragments, a1 = (k + 1) * (float)Math.PI * 2f / fragments;
        Vector3 left = new(Mathf.Cos(a0) * radius, 0f, Mathf.Sin(a0) * radius);
        Vector3 right = new(Mathf.Cos(a1) * radius, 0f, Mathf.Sin(a1) * radius);
        Vector3 mid = (left + right) * 0.5f;
        // Converts the chord direction to degrees and adds 90.
        float yaw = Mathf.Atan2(right.x - left.x, right.z - left.z) * 57.2957795f + 90f;
        // Ring height varies by index: k % 5 == 0 gives 1 course, else k % 4 == 0 gives 3, else 5.
        // So k = 0 and k = 20 get 1, while k = 4 gets 3.
        int courses = k % 5 == 0 ? 1 : k % 4 == 0 ? 3 : 5;
        for (int course = 0; course < courses; course++)
        {
          if (k == fragments / 2 && course < 3) continue; // accessible native doorway gap
          Describe("stone_wall_2x1", mid.x, course, mid.z, yaw);
        }
      }
      _scenery.Run(() => PrimitiveRitualMarble(b));
      Revision3BasinRubble(b, 5);
    }
    else if (b.Kind == BasinBuildingKind.Bridge)
    {
      // Bridges get a pair of poles every 2 units along their depth and a deck at height 2.
      for (int z = -b.Depth / 2; z <= b.Depth / 2; z += 2)
        foreach (int side in new[] { -1, 1 })
          Describe("wood_pole2", side * b.Width / 2, 0f, z, 0f);
      DescribeNativeArticleFloor(b.Width, b.Depth, 2f, false);
    }
    else
    {
      bool stave = b.Kind == BasinBuildingKind.NoaitStave;
      // Timber buildings and longhalls use two 2-unit woodwall courses, so their walls are 4 high;
      // the rest use three 1-unit stone courses, 3 high.
      int courses = timber || b.Kind == BasinBuildingKind.Longhall ? 2 : 3;
      string wall = timber || b.Kind == BasinBuildingKind.Longhall ? "woodwall" : "stone_wall_2x1";
      float wallHeight = wall == "woodwall" ? 2 : 1;
      for (int course = 0; course < courses; course++)
      {
        // Wall pieces sit every 2 units, and those with |x| <= 1 are skipped. Example: width 8
        // gives x = -3, -1, 1, 3, keeping -3 and 3 and leaving the middle 4 units open.
        for (int x = -b.Width / 2 + 1; x < b.Width / 2; x += 2)
          foreach (int side in new[] { -1, 1 })
            if (Math.Abs(x) > 1) // native doorway/opening north and south

              if (!stave || side <= 0 || x <= 0 || course <= 0)
                Describe(wall, x, course * wallHeight, side * b.Depth / 2, 0f);
        for (int z = -b.Depth / 2 + 1; z < b.Depth / 2; z += 2)
          foreach (int side in new[] { -1, 1 })
            if (Math.Abs(z) > 1) // native doorway/opening east and west
              if (!stave || side <= 0 || z <= 0 || course <= 0)
                Describe(wall, side * b.Width / 2, course * wallHeight, z, 90f);
      }
      foreach (int side in new[] { -1, 1 })
        for (int z = -b.Depth / 2 + 1; z < b.Depth / 2; z += 2)
        {
          for (int bay = 0; bay < (stave ? 1 : 2); bay++)
            Describe("wood_pole2", side * b.Width / 2, bay * 2, z, 0f);
          if (stave) Describe("wood_pole", side * b.Width / 2, 2, z, 0f);
        }
      DescribeNativeArticleFloor(b.Width, b.Depth, courses * wallHeight, stave);
      // Ridge height is the eaves plus half the width, giving the 45° rise that the wood_roof_45
      // profile needs.
      float eaves = courses * wallHeight, ridge = eaves + b.Width / 2f;
      for (int z = -b.Depth / 2; z < b.Depth / 2; z += 2)
        if (!stave || z <= 0)
        {
          Describe("wood_floor_log", 0f, ridge - 0.14f, z, Vector3.forward);
          Describe("wood_floor_log", -b.Width / 2f, eaves - 0.14f, z, Vector3.forward);
          Describe("wood_floor_log", b.Width / 2f, eaves - 0.14f, z, Vector3.forward);
        }
      foreach (int sign in new[] { -1, 1 })
        if (!stave || sign <= 0)
        {
          for (int x = -b.Width / 2; x < b.Width / 2; x += 2) Describe("wood_floor_log", x, eaves - 0.18f, sign * b.Depth / 2f, Vector3.right);
          foreach (int post in new[] { -1, 1 })
            Describe("wood_pole2", post, 0f, sign * b.Depth / 2f, 0f);
          Describe("wood_floor_log", -1f, 2f, sign * b.Depth / 2f, Vector3.right);
          // Each gable course steps in by 2 units. Example: width 8 gives two courses; the first
          // has ends at ±3 and woodwall fill at -1 and 1, and the second has ends at ±1 and no
          // fill.
          if (_revision3BasinGables)
            for (int course = 0; course < b.Width / 4; course++)
            {
              float posX = b.Width / 2f - course * 2;
              Describe("woodwall_roof_45", -posX + 1f, eaves + course * 2, sign * b.Depth / 2f, 0f);
              Describe("woodwall_roof_45", posX - 1f, eaves + course * 2, sign * b.Depth / 2f, 180f);
              for (int x = (int)(-posX) + 3; x < posX - 1f; x += 2)
                Describe("woodwall", x, eaves + course * 2, sign * b.Depth / 2f, 0f);
            }
        }
      if (!stave)
        foreach (int side in new[] { -1, 1 })
        {
          _scenery.Run(() => { DescribeTriangularGable(side * b.Width / 2f, b.Width, ridge, -b.Depth / 2f, gablePanels: false); });
          Describe("stone_wall_2x1", side, -1.15f, -b.Depth / 2f - 1f, 0f);
        }
      if (stave) Revision3BasinRubble(b, 8);
    }
    // Buildings in districts 0 and 2, other than temple remains, get a brazier 0.6 and 0.8 in from
    // the corner with the smallest x and z.
    switch (b.District)
    {
      case 0: case 2:
        if (b.Kind != BasinBuildingKind.TempleRemains)
        {
          Vector3 hearth = V(new RealmPoint(b.Floor.X - b.Width / 2f + 0.6f, 0f, b.Floor.Z - b.Depth / 2f + 0.8f));
          _scenery.Run(() => PrimitiveStoneBrazier(hearth));
        }
        break;
    }
    _revision3BasinEvidence.Append("building:").Append(b.District).Append(':').Append((int)b.Kind).Append('|');
  }

  /// <summary>
  /// Seeding from district, width and depth makes a building's rubble identical on every build;
  /// buildings that share all three values get the same layout.
  /// </summary>
  private void Revision3BasinRubble(BasinRevision3Building b, int count)
  {
    System.Random random = new(b.District * 731 + b.Width * 17 + b.Depth * 43);
    for (int k = 0; k < count; k++)
    {
      // Rocks fall in a strip from 0.6 to 2.6 units beyond the building's +x edge and 1 to 4 units
      // along +z, with lengths from 0.45 to 1.25.
      float x = b.Floor.X + b.Width * 0.5f + 0.6f + (float)random.NextDouble() * 2f;
      float z = b.Floor.Z + 1f + (float)random.NextDouble() * 3f;
      float length = 0.45f + (float)random.NextDouble() * 0.8f;
      float yaw = (float)random.NextDouble() * 360f;
      // The height callback gets world coordinates, subtracts the basin origin before sampling,
      // and adds the origin height back.
      _scenery.Run(() => _scenery.PlaceLandscape(_root.transform, "Rock_3", Revision3BasinOrigin + new Vector3(x, 0f, z),
        length, yaw, Vector3.up, false, 0.2f,
        (px, pz) => Revision3BasinOrigin.y + Revision3BasinHeight(px - Revision3BasinOrigin.x, pz - Revision3BasinOrigin.z)));
    }
  }

  /// <summary>
  /// Places eight marble columns 9.5 units from district 7's center at fixed, uneven angles. It
  /// prefers blackmarble_column_3, falls back to column_2, and throws when neither exists.
  /// </summary>
  private void Revision3DescribeBasinObservatory()
  {
    string column = PrefabManager.Instance.GetPrefab("blackmarble_column_3") != null ? "blackmarble_column_3" : "blackmarble_column_2";
    if (PrefabManager.Instance.GetPrefab(column) == null)
      throw new InvalidOperationException("Native round marble column source unavailable; summit blocks are not an accepted alternative.");
    Vector3 summit = V(BasinRevision3Layout.Districts[7].Center);
    float[] angles = [8f, 43f, 81f, 127f, 163f, 211f, 254f, 303f];
    for (int i = 0; i < angles.Length; i++)
    {
      float angle = angles[i] * Mathf.Deg2Rad;
      float x = summit.x + Mathf.Cos(angle) * 9.5f;
      float z = summit.z + Mathf.Sin(angle) * 9.5f;
      // Columns 2 and 5 use the short column_1 piece when it exists, at height 1.4. Indices 0, 3
      // and 6 stand 4.3 high and the rest 3.6.
      string piece = i is 2 or 5 && PrefabManager.Instance.GetPrefab("blackmarble_column_1") != null ? "blackmarble_column_1" : column;
      _revision3BasinEvidence.Append(piece).Append('|');
      float height = i is 2 or 5 ? 1.4f : i % 3 == 0 ? 4.3f : 3.6f;
      float yaw = angles[i];
      _scenery.Run(() => _scenery.PlaceLandscape(_root.transform, piece, Revision3BasinOrigin + new Vector3(x, 0f, z),
        height, yaw, Vector3.up, false, 0.18f,
        (px, pz) => Revision3BasinOrigin.y + Revision3BasinHeight(px - Revision3BasinOrigin.x, pz - Revision3BasinOrigin.z),
        false, true));
    }
    _revision3BasinEvidence.Append("observatory:round-native-columns2:").Append(column).Append('|');
  }

  /// <summary>
  /// Sets up cave clutter and the slab rock first, then yields the tube segments, portal and rock
  /// perimeter for each cave path, and builds the chamber last.
  /// </summary>
  private IEnumerable<Action> Revision3BasinCaves()
  {
    yield return () =>
    {
      _revision3BasinCaveClutter = _root.AddComponent<PreviewClutter>();
      _revision3BasinCaveClutter.MaxDistance = 160f;
      _revision3BasinCaveClutter.RespectVegetationQuality = false;
      _scenery.LandscapeDebris(out _showcaseDebris, out _, out _showcaseDebrisNative);
      if (PrefabManager.Instance.GetPrefab("rock4_coast") != null)
      {
        Bounds bounds = _scenery.LandscapeBounds("rock4_coast", 14f);
        // rock4_coast is accepted as slab rock only if it is flat (height under 0.6 of its larger
        // horizontal size) and both horizontal sizes exceed 6; otherwise the field keeps its
        // previous value.
        if (bounds.size.y < Math.Max(bounds.size.x, bounds.size.z) * 0.6f && Math.Min(bounds.size.x, bounds.size.z) > 6f)
          _revision3BasinSlabRock = "rock4_coast";
      }
      _revision3BasinEvidence.Append("slab-perimeter:").Append(_revision3BasinSlabRock).Append('|');
      BeyondPlugin.Instance?.LoggerForWorld("Basin rock-built cave roof source: " + _revision3BasinSlabRock + "; hidden closed backing retained.");
    };
    int route = 0;
    foreach (RealmPoint[] path in BasinRevision3Layout.Caves)
    {
      float run = 0f;
      for (int i = 1; i < path.Length; i++)
      {
        Vector3 from = V(path[i - 1]), to = V(path[i]);
        Vector3 sideA = Revision3BasinCaveSide(path, i - 1);
        Vector3 sideB = Revision3BasinCaveSide(path, i);
        // Start and end are cumulative distances along the path. Example: legs of 10 and 15 units
        // give ranges 0..10 and 10..25.
        float start = run;
        run += Vector3.Distance(from, to);
        float end = run;
        // Only the first segment of each path is treated as the cave mouth.
        bool mouthSegment = i == 1;
        yield return () => Revision3BasinCaveTube(from, to, sideA, sideB, start, end, mouthSegment);
      }
      Vector3 mouth = V(path[0]);
      // The portal faces along the first leg flattened to the horizontal plane, so every cave path
      // needs at least two points.
      Vector3 direction = (V(path[1]) - mouth); direction.y = 0f; direction.Normalize();
      Vector3 portalReferenceMouth = mouth;
      Vector3 portalReferenceDirection = direction;
      // Each cave path gets its own index, counted in the order the layout lists them.
      int routeIndex = route++;
      foreach (Action step in Revision3BasinCavePortal(portalReferenceMouth, portalReferenceDirection, routeIndex)) yield return step;
      foreach (Action step in Revision3BasinRockPerimeter(path)) yield return step;
    }
    yield return () => Revision3BasinCaveChamber();
  }
}
