/*
 * Builds one landscape as a lazy sequence of small construction steps, each an Action the caller
 * runs in order. The first step starts a background task that computes the surface grid and twelve
 * terrain art arrays. The next step waits for that task, and then twelve steps turn the art into
 * materials. Later steps build ground meshes, caves, water, buildings, border colliders, scenery,
 * vegetation and cover, and place the exit portal. Along the way the steps append facts to
 * _revision2BasinEvidence, update counters and set _revision2BasinStage, and the final step hashes
 * the evidence with SHA-256 into Signature.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BepInEx;
using Beyond.Core;
using UnityEngine;
using UnityEngine.Rendering;
using Valheim.SettingsGui;

namespace Beyond.Plugin.World
{
    internal sealed partial class SharedRealmWorld : IDisposable
    {
        /// <summary>
        /// Nothing runs until the sequence is enumerated. Each yielded Action must run before the
        /// next one is requested, because later steps read fields that earlier steps assign, such
        /// as _revision2BasinSurface, _showcaseMaterials and _clutter.
        /// </summary>
        private IEnumerable<Action> BuildRevision2Basin()
        {
            yield return () =>
            {
                _revision2BasinStage = "Shaping the landscape…";
                _revision2BasinCancellation = new CancellationTokenSource();
                var token = _revision2BasinCancellation.Token;
                // Surface and art are computed off the main thread with the cancellation token
                // passed through. Art slot family * 2 + path holds the plain variant at path 0 and
                // the route variant at path 1, so family 3's route art lands in slot 7.
                _revision2BasinSurfaceTask = Task.Run(() =>
                {
                    var surface = BasinRevision2SurfaceGrid.Build(token);
                    var art = new byte[12][];
                    for (var family = 0; family < 6; family++)
                    {
                        for (var path = 0; path < 2; path++)
                        {
                            art[family * 2 + path] = BasinRevision2TerrainArt.Create(family, path == 1, token);
                        }
                    }
                    return (surface, art);
                }, token);
            };
            yield return () =>
            {
                // GetAwaiter().GetResult() blocks until the background task ends and rethrows its
                // exception directly rather than wrapped. The evidence then opens with the module
                // version ids of the game assembly and this assembly, so rebuilding either one
                // changes the final signature.
                _revision2BasinSurface = _revision2BasinSurfaceTask.GetAwaiter().GetResult().Surface;
                _revision2BasinEvidence.Append(typeof(Player).Assembly.ManifestModule.ModuleVersionId).Append('|')
                    .Append(typeof(SharedRealmWorld).Assembly.ManifestModule.ModuleVersionId).Append('|');
            };
            for (var family = 0; family < 6; family++)
            {
                for (var path = 0; path < 2; path++)
                {
                    // Copies of the loop counters are needed because C# for-loop variables are
                    // shared across iterations. A lambda run later would otherwise see the final
                    // values, 6 and 2.
                    var id = family;
                    var variant = path;
                    yield return () =>
                    {
                        _revision2BasinStage = "Preparing landscape surfaces…";
                        // The task already finished in the previous step, so Result returns at
                        // once. The material goes into the same family * 2 + variant slot that the
                        // ground meshes use as their submesh index.
                        var material = Revision2BasinGroundMaterial(id, variant == 1, _revision2BasinSurfaceTask.Result.Art[id * 2 + variant]);
                        _showcaseMaterials[id * 2 + variant] = material;
                        _materials.Add(material);
                        // If the material has no main texture, the null name appends nothing, but
                        // the id and separators are still recorded.
                        _revision2BasinEvidence.Append(id).Append(':').Append(material.mainTexture?.name).Append('|');
                    };
                }
            }
            yield return () =>
            {
                // Only the art was still needed from the task, so the reference is dropped here.
                // Slots 0 and 1 are family 0 in its plain and route variants.
                _revision2BasinSurfaceTask = null;
                _previewForest = _showcaseMaterials[0];
                _previewPath = _showcaseMaterials[1];
                _plantLights = _root.AddComponent<PreviewPlantLights>();
                _clutter = _root.AddComponent<PreviewClutter>();
                _revision2BasinStage = "Preparing safe ground…";
            };
            // Fine collision ground: 28 by 28 cells of 16 m each, with 1 m vertex spacing, cover
            // the square from -224 to 224 on both axes. Each cell is its own step, which keeps
            // individual steps short.
            for (var x = -224; x < 224; x += 16)
            {
                for (var z = -224; z < 224; z += 16)
                {
                    var xx = x;
                    var zz = z;
                    yield return () => Revision2BasinGround(xx, zz, 16, 1, true);
                }
            }
            yield return () => _revision2BasinStage = "Shaping distant peaks and woods…";
            // Coarse visual ground: 24 by 24 cells of 64 m with 8 m spacing over -768 to 768. Only
            // cells lying wholly inside the fine square are skipped, so cells starting at -256 or
            // 192 still overlap it. Their overlapping faces are dropped inside
            // Revision2BasinGround.
            for (var x = -768; x < 768; x += 64)
            {
                for (var z = -768; z < 768; z += 64)
                {
                    if (x >= -224 && x + 64 <= 224 && z >= -224 && z + 64 <= 224) continue;
                    var xx = x;
                    var zz = z;
                    yield return () => Revision2BasinGround(xx, zz, 64, 8, false);
                }
            }
            yield return () => _revision2BasinStage = "Preparing the caves and shore…";
            foreach (var action in Revision2BasinCaves()) yield return action;
            foreach (var action in Revision2BasinWater()) yield return action;
            yield return () => _revision2BasinStage = "Building the settlements and ruins…";
            foreach (var action in Revision2BasinArchitecture()) yield return action;
            // One step per boundary segment, 128 in all, around the full circle.
            for (var border = 0; border < 128; border++) { var id = border; yield return () => Revision2BasinBorder(id); }
            yield return PrepareShowcaseRecipes;
            foreach (var action in Revision2BasinFocalScenery()) yield return action;
            yield return () => _revision2BasinStage = "Rooting the forest…";
            foreach (var action in Revision2BasinVegetation()) yield return action;
            yield return () => _revision2BasinStage = "Dressing the forest floor and reeds…";
            foreach (var action in Revision2BasinCover()) yield return action;
            // The exit portal stands 4 m toward -z from the centre of district 0.
            // Physics.SyncTransforms pushes every transform change made so far to the physics
            // scene before the world is reported ready.
            yield return () =>
            {
                var center = BasinRevision2Layout.Districts[0].Center;
                _travel.BuildRealmPortal(
                    _root.transform,
                    Revision2BasinOrigin + V(center) + new Vector3(0f, 0f, -4f),
                    InteractionKind.RealmExit);
                Physics.SyncTransforms();
                _revision2BasinEvidence.Append(_revision2BasinObjects).Append(':')
                    .Append(_revision2BasinRejected).Append(':').Append(_clutter.Instances)
                    .Append('|').Append(_showcaseEvidence);
                using var sha = System.Security.Cryptography.SHA256.Create();
                // The signature is "basin2:" followed by the 64 uppercase hex digits of the
                // SHA-256 hash, with BitConverter's dashes stripped. It depends on every piece of
                // evidence appended in step order, so reordering steps changes it.
                Signature = "basin2:" + BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(_revision2BasinEvidence.ToString()))).Replace("-", "");
                _revision2BasinStage = "Landscape ready";
                BeyondPlugin.Instance?.LoggerForWorld("Fractured Basin revision2 ready; vertices=" + _revision2BasinGroundVertices +
                    ", triangles=" + _revision2BasinGroundTriangles + ", scenery=" + _revision2BasinObjects +
                    ", clearance rejects=" + _revision2BasinRejected + ", cover instances=" + _clutter.Instances +
                    ", queued steps=" + _constructionSteps +
                    ", maximum step ms=" + _maxConstructionStepMs.ToString("F2", CultureInfo.InvariantCulture) +
                    ", signature=" + Signature + ". Native visual and cold/warm entry-time acceptance pending.");
            };
        }

        /// <summary>
        /// Builds one square ground cell of (size / spacing + 1) squared vertices. A 16 m cell at 1
        /// m spacing has 289 vertices and up to 512 triangles, and a 64 m cell at 8 m spacing has
        /// 81 vertices. Faces are sorted into twelve submeshes, one per ground material slot.
        /// </summary>
        void Revision2BasinGround(int x, int z, int size, int spacing, bool collision)
        {
            var columns = size / spacing;
            var vertices = new Vector3[(columns + 1) * (columns + 1)];
            var normals = new Vector3[vertices.Length];
            var uv = new Vector2[vertices.Length];
            var colors = new Color32[vertices.Length];
            var buckets = new List<int>[12];
            for (var family = 0; family < 12; family++) buckets[family] = new List<int>();
            for (var row = 0; row <= columns; row++)
            {
                for (var column = 0; column <= columns; column++)
                {
                    var index = row * (columns + 1) + column;
                    var px = x + column * spacing;
                    var pz = z + row * spacing;
                    // Collision cells take their heights from Revision2BasinHeight, while visual
                    // cells use the layout's VisualHeight. The two surfaces are therefore allowed
                    // to differ.
                    vertices[index] = new Vector3(px, collision ? Revision2BasinHeight(px, pz) : BasinRevision2Layout.VisualHeight(px, pz), pz);
                    // Visual normals come from central differences over ±2 m. The vector (h(x-2) -
                    // h(x+2), 4, h(z-2) - h(z+2)) is the slope across a 4 m span, normalized.
                    normals[index] = collision
                        ? Revision2BasinNormal(px, pz)
                        : new Vector3(BasinRevision2Layout.VisualHeight(px - 2f, pz) - BasinRevision2Layout.VisualHeight(px + 2f, pz), 4f,
                            BasinRevision2Layout.VisualHeight(px, pz - 2f) - BasinRevision2Layout.VisualHeight(px, pz + 2f)).normalized;
                    // UVs come from world position divided by 32, so textures repeat every 32 m
                    // and line up across neighbouring cells.
                    uv[index] = new Vector2(px, pz) / 32f;
                    colors[index] = new Color32(255, 255, 255, 255);
                    // The last row and column only provide vertices, since each face is anchored
                    // at its lower-left corner.
                    if (column == columns || row == columns) continue;
                    // Classification uses the face centre. With 8 m spacing at x = -224, for
                    // example, the centre is at -220.
                    var fx = px + spacing * 0.5f;
                    var fz = pz + spacing * 0.5f;
                    // Coarse faces whose centre falls inside the fine square are left out so the
                    // two ground layers do not overlap. A coarse cell at x = -256 keeps its faces
                    // centred at -252 to -228 and drops those from -220 onward, where z is also
                    // inside.
                    if (!collision && System.Math.Abs(fx) < 224f && System.Math.Abs(fz) < 224f) continue;
                    // Where the surface reports an opening, no face is emitted, which leaves a
                    // hole in the collision ground.
                    if (collision && _revision2BasinSurface.Opening(fx, fz)) continue;
                    var family = collision ? _revision2BasinSurface.Family(fx, fz) : BasinRevision2Layout.VisualFamily(fx, fz);
                    // Faces within 2.2 m of a route go to the route variant of their family, which
                    // is the odd submesh slot.
                    var route = collision && _revision2BasinSurface.RouteDistance(fx, fz) < 2.2f ? 1 : 0;
                    // Each face adds two triangles. Both share the diagonal between index + 1 and
                    // index + columns + 1, the vertex one row up.
                    buckets[family * 2 + route].AddRange(new[] { index, index + columns + 1, index + 1, index + 1, index + columns + 1, index + columns + 2 });
                }
            }
            var mesh = new Mesh { name = "Beyond basin " + (collision ? "1m support" : "snow ridges and forest outskirts"),
                vertices = vertices, normals = normals, uv = uv, colors32 = colors, subMeshCount = 12 };
            var triangles = 0;
            for (var family = 0; family < 12; family++) { mesh.SetTriangles(buckets[family], family); triangles += buckets[family].Count / 3; }
            // A cell in which every face was filtered out has nothing to draw or collide with, so
            // its mesh is destroyed and no object is created.
            if (triangles == 0)
            {
                UnityEngine.Object.Destroy(mesh);
                return;
            }
            mesh.RecalculateBounds();
            mesh.RecalculateTangents();
            // These running totals appear only in the final ready log line.
            _revision2BasinGroundVertices += vertices.Length;
            _revision2BasinGroundTriangles += triangles;
            ObjectMesh("basin cell " + x + " " + z, mesh, _previewForest, collision, null, _showcaseMaterials);
        }

        /// <summary>
        /// Builds one invisible wall segment of the travel boundary. The segment is a chord between
        /// two points on the layout's boundary radius, 2π/128 radians (about 2.8°) apart, at the
        /// height of the collision ground.
        /// </summary>
        void Revision2BasinBorder(int id)
        {
            var a0 = id * Mathf.PI * 2f / 128f;
            var a1 = (id + 1) * Mathf.PI * 2f / 128f;
            var r0 = BasinRevision2Layout.BoundaryRadius(a0);
            var r1 = BasinRevision2Layout.BoundaryRadius(a1);
            var p0 = new Vector3(Mathf.Cos(a0) * r0, 0f, Mathf.Sin(a0) * r0);
            var p1 = new Vector3(Mathf.Cos(a1) * r1, 0f, Mathf.Sin(a1) * r1);
            p0.y = Revision2BasinHeight(p0.x, p0.z);
            p1.y = Revision2BasinHeight(p1.x, p1.z);
            var go = new GameObject("Beyond basin invisible travel boundary");
            go.transform.SetParent(_root.transform, false);
            go.layer = LayerMask.NameToLayer("static_solid");
            // The box is centred 18 m above the chord midpoint and is 50 m tall, so it reaches
            // from 7 m below the midpoint to 43 m above it.
            go.transform.localPosition = (p0 + p1) * 0.5f + Vector3.up * 18f;
            // LookRotation along the horizontal chord points the box's local z axis along the
            // segment, which is why the length goes into size.z.
            go.transform.localRotation = Quaternion.LookRotation(new Vector3(p1.x - p0.x, 0f, p1.z - p0.z));
            var box = go.AddComponent<BoxCollider>();
            // The length is the chord plus 0.4 m, so each box overlaps its neighbours by about 0.2
            // m at each end and leaves no gap at the corners.
            box.size = new Vector3(1f, 50f, Vector3.Distance(p0, p1) + 0.4f);
            box.contactOffset = 0.005f;
        }
        /// <summary>
        /// The first step checks the required native pieces, the roof profile and the wall sockets,
        /// and throws to stop the build if any is missing. Each building is then planned lazily.
        /// Its queue is only assigned when the planning step runs, so that step must execute before
        /// the while condition reads work.Count.
        /// </summary>
        private IEnumerable<Action> Revision2BasinArchitecture()
        {
            yield return () =>
            {
                foreach (var piece in new[] { "woodwall", "wood_floor", "wood_pole2", "wood_roof_45",
                    "stone_wall_2x1", "stone_floor_2x2" })
                {
                    if (Jotunn.Managers.PrefabManager.Instance.GetPrefab(piece) == null)
                        throw new InvalidOperationException("Basin architecture requires native piece " + piece);
                }
                if (!_scenery.TryRoof45Profile("wood_roof_45", out _revision2BasinRoof))
                    throw new InvalidOperationException("Required basin roof content could not be prepared; see host log.");
                // Timber walls must measure 2 m by 2 m in sockets, within 0.08 m, because the
                // building layout below steps walls and posts every 2 m.
                if (!_scenery.TryPieceSockets("woodwall", out var socketBounds) ||
                    Math.Abs(socketBounds.size.y - 2f) > 0.08f || Math.Abs(socketBounds.size.x - 2f) > 0.08f)
                    throw new InvalidOperationException("Native timber wall sockets do not match the authored grid.");
                _revision2BasinEvidence.Append("roof-sockets:")
                    .Append(_revision2BasinRoof.Run.ToString("R", CultureInfo.InvariantCulture)).Append(':')
                    .Append(_revision2BasinRoof.Rise.ToString("R", CultureInfo.InvariantCulture)).Append('|');
            };
            foreach (var building in BasinRevision2Layout.Buildings)
            {
                var b = building;
                Queue<Action> work = null;
                yield return () => work = _scenery.Plan(() => Revision2DescribeBasinBuilding(b));
                while (work.Count > 0) yield return work.Dequeue();
            }
            Queue<Action> observatory = null;
            yield return () => observatory = _scenery.Plan(Revision2DescribeBasinObservatory);
            while (observatory.Count > 0) yield return observatory.Dequeue();
        }
        /// <summary>
        /// Describes one building relative to its floor: foundation, then walls by kind, a roof,
        /// optional rubble, and a hearth in districts 0 and 2. The floor and turn values are
        /// computed here but not used further in this method.
        /// </summary>
        void Revision2DescribeBasinBuilding(BasinRevision2Building b)
        {
            var floor = V(b.Floor);
            var turn = Quaternion.Euler(0f, b.Yaw, 0f);
            bool timber = b.Kind == BasinBuildingKind.PamirBarn || b.Kind == BasinBuildingKind.AsiaOpenHall;
            Revision2DescribeBasinFoundation(b.Width, b.Depth, timber);
            if (b.Kind == BasinBuildingKind.BalkanCastle)
            {
                // Castle walls form a ring 0.2 m inside half the width. Rounding r·π gives chords
                // close to 2 m, matching stone_wall_2x1. For a width of 20, r = 9.8, which gives
                // 31 segments with chords of about 1.98 m.
                var circumferenceRadius = b.Width * 0.5f - 0.2f;
                var segments = Math.Max(9, Mathf.RoundToInt(circumferenceRadius * Mathf.PI));
                for (var i = 0; i < segments; i++)
                {
                    var angle = i * Mathf.PI * 2f / segments;
                    var nextAngle = (i + 1) * Mathf.PI * 2f / segments;
                    var a = new Vector3(Mathf.Cos(angle) * circumferenceRadius, 0f, Mathf.Sin(angle) * circumferenceRadius);
                    var c = new Vector3(Mathf.Cos(nextAngle) * circumferenceRadius, 0f, Mathf.Sin(nextAngle) * circumferenceRadius);
                    var center = (a + c) * 0.5f;
                    var heading = Mathf.Atan2(c.x - a.x, c.z - a.z) * Mathf.Rad2Deg + 90f;
                    // Segment heights vary for a broken skyline. Multiples of 5 get 1 course,
                    // other multiples of 4 get 3, and the rest get 5. Segment 0 is always a single
                    // course.
                    var levels = i % 5 == 0 ? 1 : i % 4 == 0 ? 3 : 5;
                    for (var level = 0; level < levels; level++)
                    {
                        // The segment opposite segment 0 loses its lowest three courses to form an
                        // opening. With 31 segments this is segment 15, which has only one course,
                        // so nothing is placed there at all.
                        if (i == segments / 2 && level < 3) continue;
                        Revision2DescribeBasinScenery("stone_wall_2x1", center.x, level, center.z, heading);
                    }
                }
                _scenery.Run(Revision2DescribeInterior);
                Revision2BasinRubble(b, 5);
            }
            else if (b.Kind == BasinBuildingKind.AsiaOpenHall)
            {
                // An open hall is only a row of poles every 2 m down both long sides, with a roof
                // at 2 m.
                for (var lateral = -b.Depth / 2; lateral <= b.Depth / 2; lateral += 2)
                {
                    foreach (var side in new[] { -1, 1 })
                        Revision2DescribeBasinScenery("wood_pole2", side * b.Width / 2, 0f, lateral, 0f);
                }
                Revision2DescribeBasinRoof(b.Width, b.Depth, 2.0f, false);
            }
            else
            {
                var open = b.Kind == BasinBuildingKind.AsiaMainHall;
                // Timber kinds and hearths use two levels of 2 m woodwall, and the remaining kinds
                // use three levels of 1 m stone. Either way the walls reach 4 m or 3 m, which is
                // also the roof height passed below.
                var levelCount = (timber || b.Kind == BasinBuildingKind.PamirHearth) ? 2 : 3;
                var wall = timber || b.Kind == BasinBuildingKind.PamirHearth ? "woodwall" : "stone_wall_2x1";
                var wallHeight = wall == "woodwall" ? 2 : 1;
                for (var level = 0; level < levelCount; level++)
                {
                    // Wall pieces sit at odd offsets so that each 2 m piece is centred in a 2 m
                    // slot. Offsets within 1 m of the axis are skipped to leave a doorway. With a
                    // width of 10, x runs -4, -2, 0, 2, 4, and only 0 is skipped.
                    for (var x = -b.Width / 2 + 1; x < b.Width / 2; x += 2)
                    {
                        foreach (var side in new[] { -1, 1 })
                        {
                            if (Math.Abs(x) <= 1) continue;
                            // A main hall leaves the upper levels of its positive-side,
                            // positive-half quadrant open. The same rule applies to the end walls
                            // below.
                            if (open && side > 0 && x > 0 && level > 0) continue;
                            Revision2DescribeBasinScenery(wall, x, level * wallHeight, side * b.Depth / 2, 0f);
                        }
                    }
                    for (var z = -b.Depth / 2 + 1; z < b.Depth / 2; z += 2)
                    {
                        foreach (var side in new[] { -1, 1 })
                        {
                            if (Math.Abs(z) <= 1) continue;
                            if (open && side > 0 && z > 0 && level > 0) continue;
                            Revision2DescribeBasinScenery(wall, side * b.Width / 2, level * wallHeight, z, 90f);
                        }
                    }
                }
                foreach (var side in new[] { -1, 1 })
                {
                    for (var z = -b.Depth / 2 + 1; z < b.Depth / 2; z += 2)
                    {
                        // Closed buildings stack two wood_pole2 at 0 and 2 m. Open halls use one
                        // wood_pole2 and a wood_pole on top.
                        var posts = open ? 1 : 2;
                        for (var post = 0; post < posts; post++)
                            Revision2DescribeBasinScenery("wood_pole2", side * b.Width / 2, post * 2f, z, 0f);
                        if (open) Revision2DescribeBasinScenery("wood_pole", side * b.Width / 2, 2f, z, 0f);
                    }
                }
                Revision2DescribeBasinRoof(b.Width, b.Depth, levelCount * wallHeight, open);
                if (open) Revision2BasinRubble(b, 8);
            }
            switch (b.District)
            {
                case 0:
                case 2:
                    if (b.Kind != BasinBuildingKind.BalkanCastle)
                    {
                        // The hearth position is taken now, 0.6 m and 0.8 m in from the negative
                        // corner, but placing it is deferred through _scenery.Run.
                        var p = Revision2DescribeBasinPosition(-b.Width / 2f + 0.6f, 0f, -b.Depth / 2f + 0.8f);
                        _scenery.Run(() => Revision2DescribeBasinHearth(p));
                    }
                    break;
            }
            _revision2BasinEvidence.Append("building:").Append(b.District).Append(':').Append((int)b.Kind).Append('|');
        }
        /// <summary>
        /// Rubble is seeded from district, width and depth, so the same building always gets the
        /// same rocks. Rocks land 0.6 to 2.6 m beyond the +x wall and 1 to 4 m along z from the
        /// floor.
        /// </summary>
        void Revision2BasinRubble(BasinRevision2Building b, int count)
        {
            var random = new System.Random(b.District * 731 + b.Width * 17 + b.Depth * 43);
            for (var i = 0; i < count; i++)
            {
                var x = b.Floor.X + b.Width * 0.5f + 0.6f + (float)random.NextDouble() * 2f;
                var z = b.Floor.Z + 1f + (float)random.NextDouble() * 3f;
                var length = 0.45f + (float)random.NextDouble() * 0.8f;
                var yaw = (float)random.NextDouble() * 360f;
                _scenery.Run(() => _scenery.PlaceLandscape(_root.transform, "Rock_3",
                    Revision2BasinOrigin + new Vector3(x, 0f, z), length, yaw, Vector3.up, false, 0.2f,
                    (px, pz) => Revision2BasinOrigin.y + Revision2BasinHeight(px - Revision2BasinOrigin.x, pz - Revision2BasinOrigin.z)));
            }
        }
        /// <summary>
        /// Eight marble columns stand on a 9.5 m circle around district 7, at uneven headings. The
        /// taller column_3 is preferred over column_2, and the build stops if neither exists.
        /// </summary>
        void Revision2DescribeBasinObservatory()
        {
            var piece = Jotunn.Managers.PrefabManager.Instance.GetPrefab("blackmarble_column_3") != null
                ? "blackmarble_column_3"
                : "blackmarble_column_2";
            if (Jotunn.Managers.PrefabManager.Instance.GetPrefab(piece) == null)
                throw new InvalidOperationException("Native round marble column source unavailable; summit blocks are not an accepted alternative.");
            var center = V(BasinRevision2Layout.Districts[7].Center);
            var headings = new[] { 8f, 43f, 81f, 127f, 163f, 211f, 254f, 303f };
            for (var i = 0; i < headings.Length; i++)
            {
                var a = headings[i] * Mathf.Deg2Rad;
                var x = center.x + Mathf.Cos(a) * 9.5f;
                var z = center.z + Mathf.Sin(a) * 9.5f;
                // Columns 2 and 5 are fallen and use column_1 when it exists, at height 1.4. Of
                // the standing ones, indices 0, 3 and 6 are 4.3 tall and the rest 3.6.
                var fallen = i == 2 || i == 5;
                var pieceKind = fallen && Jotunn.Managers.PrefabManager.Instance.GetPrefab("blackmarble_column_1") != null ? "blackmarble_column_1" : piece;
                // The piece actually chosen is recorded, so a different set of available prefabs
                // yields a different signature.
                _revision2BasinEvidence.Append(pieceKind).Append('|');
                var height = fallen ? 1.4f : i % 3 == 0 ? 4.3f : 3.6f;
                var yaw = headings[i];
                _scenery.Run(() => _scenery.PlaceLandscape(_root.transform, pieceKind,
                    Revision2BasinOrigin + new Vector3(x, 0f, z), height, yaw, Vector3.up, false, 0.18f,
                    (px, pz) => Revision2BasinOrigin.y + Revision2BasinHeight(px - Revision2BasinOrigin.x, pz - Revision2BasinOrigin.z),
                    false, true));
            }
            _revision2BasinEvidence.Append("observatory:round-native-columns2:").Append(piece).Append('|');
        }
        /// <summary>
        /// Each cave path becomes one tube step per segment, followed by a portal at its first
        /// point facing along its first segment. A single chamber step comes after all paths.
        /// </summary>
        private IEnumerable<Action> Revision2BasinCaves()
        {
            var route = 0;
            foreach (var path in BasinRevision2Layout.Caves)
            {
                // run is the arc length so far. Passing from/to keeps the UVs and the profile
                // wobble continuous from one segment into the next.
                var run = 0f;
                for (var i = 1; i < path.Length; i++)
                {
                    var a = V(path[i - 1]);
                    var b = V(path[i]);
                    var sideA = Revision2BasinCaveSide(path, i - 1);
                    var sideB = Revision2BasinCaveSide(path, i);
                    var from = run;
                    run += Vector3.Distance(a, b);
                    var to = run;
                    yield return () => Revision2BasinCaveTube(a, b, sideA, sideB, from, to);
                }
                var mouth = V(path[0]);
                var direction = V(path[1]) - mouth;
                direction.y = 0f;
                // The mouth direction is flattened to horizontal so the portal stands upright even
                // when the path climbs.
                direction.Normalize();
                foreach (var action in Revision2BasinCavePortal(mouth, direction, route++)) yield return action;
            }
            yield return Revision2BasinCaveChamber;
        }
        /// <summary>
        /// Returns the sideways vector at path point i with a half-width of 8.6. At the ends it is
        /// perpendicular to the single segment. Inside, it follows the mitre, lengthened by 1/cos
        /// of the half-turn so the walls keep 8.6 m of perpendicular clearance. A 90° bend gives
        /// 8.6 / 0.707 ≈ 12.2, and the 0.55 floor caps sharp turns at about 15.6.
        /// </summary>
        private static Vector3 Revision2BasinCaveSide(RealmPoint[] path, int i)
        {
            Vector3 Side(int from, int to) => Vector3.Cross(Vector3.up, V(path[to]) - V(path[from])).normalized;
            if (i == 0) return Side(0, 1) * 8.6f;
            if (i == path.Length - 1) return Side(i - 1, i) * 8.6f;
            var before = Side(i - 1, i);
            var after = Side(i, i + 1);
            var mitre = (before + after).normalized;
            return mitre * (8.6f / Math.Max(0.55f, Vector3.Dot(mitre, before)));
        }
        /// <summary>
        /// Maps profile index 0 to 16 to a sideways offset and height. Indices 0 and 16 are the
        /// floor edges at ±8.6 m. Indices 1 to 15 sweep an arch from angle 0 to π, so index 8 is
        /// the crown at about 9 m. The outer shell is 2.8 m thicker and its floor edges sit 2 m
        /// lower.
        /// </summary>
        private static Vector2 Revision2CaveProfile(int index, float run, bool outer)
        {
            var thickness = outer ? 2.8f : 0f;
            if (index == 0) return new Vector2(-8.6f - thickness, outer ? -2 : 0);
            if (index == 16) return new Vector2(8.6f + thickness, outer ? -2 : 0);
            var angle = (index - 1) / 14f * Mathf.PI;
            var width = 7.6f + Mathf.Sin(run * 0.07f) * 0.45f + thickness;
            var across = -Mathf.Cos(angle) * width;
            var height = 2.5f + Mathf.Sin(angle) * (6.5f + Mathf.Sin(run * 0.041f) * 0.8f + thickness);
            height += Mathf.Sin(angle * 5f + run * 0.1f) * Mathf.Sin(angle) * 0.27f;
            return new Vector2(across, height);
        }
        void Revision2BasinCaveTube(Vector3 a, Vector3 b, Vector3 sideA, Vector3 sideB, float from, float to)
        {
            Vector3 Point(Vector3 center, Vector3 side, int index, float run, bool outer)
            {
                var profile = Revision2CaveProfile(index, run, outer);
                // The side vector already has length 8.6 or more, so dividing the profile x by 8.6
                // scales it to that width and stretches the arch at mitred joints.
                return center + side * (profile.x / 8.6f) + Vector3.up * profile.y;
            }
            var builder = new BasinMeshBuilder();
            var chamber = V(BasinRevision2Layout.Districts[5].Center);
            var middle = (a + b) * 0.5f;
            var insideChamber = new Vector2(middle.x - chamber.x, middle.z - chamber.z).magnitude < 21f;
            for (var index = 0; index < 17; index++)
            {
                // Wrapping 16 back to 0 closes the ring across the floor.
                var next = (index + 1) % 17;
                // Segments whose midpoint lies within 21 m of the chamber centre keep only the
                // floor strip, index 16, so the chamber's own dome is not doubled by tunnel walls.
                if (insideChamber && index != 16) continue;
                var uv0 = new Vector2(from / 18f, index * 0.12f);
                var uv1 = new Vector2(to / 18f, index * 0.12f);
                var uv2 = new Vector2(to / 18f, (index + 1) * 0.12f);
                var uv3 = new Vector2(from / 18f, (index + 1) * 0.12f);
                builder.Quad(Point(a, sideA, index, from, false), Point(b, sideB, index, to, false),
                    Point(b, sideB, next, to, false), Point(a, sideA, next, from, false), uv0, uv1, uv2, uv3, true);
                // The outer shell reverses both vertex and UV order, so its faces point away from
                // the inner ones.
                builder.Quad(Point(a, sideA, next, from, true), Point(b, sideB, next, to, true),
                    Point(b, sideB, index, to, true), Point(a, sideA, index, from, true), uv3, uv2, uv1, uv0, true);
            }
            ObjectMesh("continuous arched cave", builder.Build("Basin organic cave shell"), _showcaseMaterials[6], true, null, null);
        }
        /// <summary>
        /// Builds a 64-sided chamber around district 5 with a wobbling radius of about 21 to 25 m.
        /// It has a fan floor, a ceiling fan from an apex 11 m up down to eaves 7 m up, and walls
        /// between them.
        /// </summary>
        void Revision2BasinCaveChamber()
        {
            float Radius(float t) => 23f + Mathf.Sin(t * 3f) * 1.2f + Mathf.Cos(t * 5f) * 0.8f;
            var center = V(BasinRevision2Layout.Districts[5].Center);
            var builder = new BasinMeshBuilder();
            var nearest = 0f;
            for (var segment = 0; segment < 64; segment++)
            {
                var a0 = segment * Mathf.PI * 2f / 64f;
                var a1 = (segment + 1) * Mathf.PI * 2f / 64f;
                var floor0 = center + new Vector3(Mathf.Cos(a0) * Radius(a0), 0f, Mathf.Sin(a0) * Radius(a0));
                var floor1 = center + new Vector3(Mathf.Cos(a1) * Radius(a1), 0f, Mathf.Sin(a1) * Radius(a1));
                builder.Triangle(center, floor0, floor1, Vector2.zero,
                    new Vector2(floor0.x, floor0.z) / 18f, new Vector2(floor1.x, floor1.z) / 18f, true);
                var apex = center + Vector3.up * 11f;
                var eave0 = floor0 + Vector3.up * 7f;
                var eave1 = floor1 + Vector3.up * 7f;
                // The ceiling fan lists its eave points in reverse order, so it faces opposite to
                // the floor.
                builder.Triangle(apex, eave1, eave0, new Vector2(0.5f, 0.5f),
                    new Vector2(floor1.x, floor1.z) / 18f, new Vector2(floor0.x, floor0.z) / 18f, true);
                var middle = (floor0 + floor1) * 0.5f;
                // A wall quad is added only where the edge midpoint is more than 10 m from a cave
                // path, which leaves gaps where tunnels enter.
                if (BasinRevision2Layout.CaveDistance(middle.x, middle.z, out nearest) > 10f)
                    builder.Quad(floor0, floor1, eave1, eave0, Vector2.zero, Vector2.right,
                        new Vector2(1f, 0.6f), new Vector2(0f, 0.6f), true);
            }
            ObjectMesh("irregular connected cave chamber", builder.Build("Basin arched chamber"), _showcaseMaterials[6], true, null, null);
        }
    }
}
