/*
 * Builds reusable room and connector modules by running room-building steps against a probe room
 * while a recording module is set, then replays those modules into live rooms. While `_recording`
 * is set, the piece, support, detail and terrace entry points turn each placement into a
 * deduplicated recipe tagged with a per-socket-combination bit instead of creating scene objects.
 * Recipes are packed into groups that are built and finished once, and `CloneRoomSteps` later
 * copies the groups whose bits match a room's openings. All work is returned as lazy sequences of
 * actions, and each action must run before the sequence is advanced, because later steps read
 * values that earlier actions assign.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Beyond.Core;
using UnityEngine;

namespace Beyond.Plugin.World
{
    internal sealed partial class RiftNativeScene : System.IDisposable
    {
        /// <summary>
        /// Yields the warm-up work as small actions so the caller can spread it over frames. For
        /// each catalogue template it records one probe room per socket subset, groups the
        /// resulting recipes, finishes the groups and registers the module, calling `completed`
        /// once per template; connector layouts follow and reuse the first template's socket-free
        /// blueprint, so that template must already be in `modules`.
        /// </summary>
        internal IEnumerable<System.Action> WarmModuleSteps(Dictionary<string, RoomModule> modules, Dictionary<string, Dictionary<RiftSocket, RiftRoomBlueprint>> descriptions, System.Action completed)
        {
            foreach (var template in RiftRoomCatalogue.All)
            {
                var module = new RoomModule { Prefab = template.Prefab };
                var probe = new Room();
                // Tries all 16 combinations of the four socket bits; the check below keeps only
                // the subsets of the template's own sockets, e.g. sockets 0b0101 keeps subsets 0,
                // 1, 4 and 5.
                for (int subset = 0; subset < 1 << 4; subset++)
                {
                    if ((subset & ~(int)template.Sockets) != 0) continue;
                    var sockets = (RiftSocket)subset;
                    yield return () =>
                    {
                        var blueprint = descriptions[template.Prefab][sockets];
                        module.Blueprints.Add(sockets, blueprint);
                        probe.Blueprint = blueprint;
                        _recording = module;
                        // Each subset gets one bit in a 16-bit mask, so subset 5 records with
                        // variant 0b100000, and a recipe shared by several subsets accumulates
                        // several bits in `Record`.
                        _recordingVariant = (ushort)(1 << (int)sockets);
                    };
                    // `RoomSteps` starts enumerating only after the previous action has been
                    // pulled, so the probe's blueprint and the recording state must already be set
                    // by running that action first.
                    foreach (var step in RoomSteps(probe)) yield return step;
                }
                yield return () => _recording = null;
                var groups = new Dictionary<ushort, ModuleGroup>();
                IEnumerable<Recipe> parts = module.Recipes.Values;
                if (template.NaturalIndex >= 0)
                {
                    var ordered = new List<Recipe>(module.Recipes.Values);
                    // For natural templates, recipes of kind `NaturalCollision` are moved after
                    // all other kinds; `List.Sort` is not stable, so the order within each of the
                    // two sets is not preserved.
                    ordered.Sort((a, b) => (a.Kind == RecipeKind.NaturalCollision).CompareTo(b.Kind == RecipeKind.NaturalCollision));
                    parts = ordered;
                }
                foreach (var recipe in parts)
                {
                    var part = recipe;
                    yield return () =>
                    {
                        ModuleGroup group;
                        // Groups are keyed by the exact variant mask, and one holds at most 24
                        // object recipes; when a group fills up, a new one replaces it in the
                        // dictionary, so later recipes with that mask go to the newest group.
                        if (!groups.TryGetValue(part.Variants, out group) || group.ObjectRecipes >= 24)
                        {
                            group = new ModuleGroup();
                            group.Initialize(_root.transform, part.Variants, module.Blueprints[RiftSocket.None]);
                            groups[part.Variants] = group;
                            module.Groups.Add(group);
                        }
                        group.Build(this, part);
                    };
                }
                foreach (var group in module.Groups) yield return group.Finish;
                yield return () =>
                {
                    // Recipes are cleared only after every group has finished, since the built
                    // groups now hold the data.
                    module.Recipes.Clear(); modules.Add(module.Prefab, module); completed();
                };
            }

            // Warm every deterministic connector once.
            foreach (var connector in RiftConnectorLayout.WarmLayouts)
            {
                var module = new RoomModule { Prefab = connector.Key };
                // Connectors are recorded against the first catalogue template's socket-free
                // blueprint, which exists only once that template's final step has added it to
                // `modules`.
                var probe = new Room { Blueprint = modules[RiftRoomCatalogue.All[0].Prefab].Blueprints[RiftSocket.None] };
                module.Blueprints.Add(RiftSocket.None, probe.Blueprint);
                // Variant 1 is the bit for socket subset 0, so connector recipes match the same
                // mask as a room with no openings.
                yield return () => { _recording = module; _recordingVariant = 1; };
                foreach (var step in ConnectorSteps(probe, connector)) yield return step;
                yield return () => _recording = null;
                var ordered = new List<Recipe>(module.Recipes.Values);
                ordered.Sort((a, b) => (a.Kind == RecipeKind.NaturalCollision).CompareTo(b.Kind == RecipeKind.NaturalCollision));
                ModuleGroup group = null;
                foreach (var recipe in ordered)
                {
                    var part = recipe;
                    yield return () =>
                    {
                        // Connectors fill one chain of groups in sorted order, starting a new
                        // group after every 24 object recipes.
                        if (group == null || group.ObjectRecipes >= 24)
                        {
                            group = new ModuleGroup();
                            group.Initialize(_root.transform, 1, probe.Blueprint);
                            module.Groups.Add(group);
                        }
                        group.Build(this, part);
                    };
                }
                foreach (var built in module.Groups) yield return built.Finish;
                yield return () => { module.Recipes.Clear(); modules.Add(module.Prefab, module); };
            }
        }
        /// <summary>
        /// Adds the recipe only the first time its key is seen and ORs in the current variant bit
        /// on every call; e.g. a piece placed in subsets 0 and 3 ends with Variants 0b1001.
        /// </summary>
        private void Record(RecipeKey key, System.Func<Recipe> create)
        {
            var module = _recording;
            Recipe recipe;
            if (!module.Recipes.TryGetValue(key, out recipe)) { recipe = create(); module.Recipes.Add(key, recipe); }
            recipe.Variants |= _recordingVariant;
        }
        /// <summary>
        /// Returns false when nothing is being recorded so the caller can place the piece directly;
        /// position, scale, rotation and the ceiling flag are all part of the key, so a piece that
        /// differs in any of them becomes a separate recipe.
        /// </summary>
        private bool RecordPiece(string id, Vector3 top, Quaternion rotation, Vector3 scale, bool ceiling)
        {
            if (_recording == null) return false;
            Record(new RecipeKey(RecipeKind.Piece, id, top, scale, rotation, ceiling), () =>
                new Recipe { Kind = RecipeKind.Piece, Id = id, At = top, Size = scale, Rotation = rotation, Ceiling = ceiling });
            return true;
        }

        private bool RecordSupport(string name, Vector3 centre, Vector3 size, Quaternion rotation)
        {
            if (_recording == null) return false;
            Record(new RecipeKey(RecipeKind.Support, name, centre, size, rotation, false), () =>
                new Recipe { Kind = RecipeKind.Support, Id = name, At = centre, Size = size, Rotation = rotation });
            return true;
        }

        /// <summary>
        /// While recording, the dressing is keyed by its prefab and position, with its length, kind
        /// and the room's ceiling height packed into the size slot and its yaw into the rotation,
        /// so the same prop under a different ceiling height stays distinct.
        /// </summary>
        private void Detail(Room room, RiftDressing prop)
        {
            if (_recording != null)
            {
                Record(new RecipeKey(RecipeKind.Detail, prop.Prefab, new Vector3(prop.X, prop.Y, prop.Z), new Vector3(prop.Length, (int)prop.Kind, room.Blueprint.CeilingHeight), Quaternion.Euler(0f, prop.Yaw, 0f), false), () =>
                    new Recipe { Kind = RecipeKind.Detail, Dressing = prop });
                return;
            }
            Light light;
            // When placed live, a detail that yields a light also contributes its particle systems
            // to the room, and pendants register every renderer as a ceiling renderer.
            var placed = _scenery.PlaceRiftDetail(room.Root, prop, out light, room.Blueprint.CeilingHeight, room.Blueprint.Natural != null);
            if (light != null)
            {
                room.Lights.Add(light);
                room.Flames.AddRange(placed.GetComponentsInChildren<ParticleSystem>(true));
            }
            if (prop.Kind == RiftDressingKind.Pendant)
                room.CeilingRenderers.AddRange(placed.GetComponentsInChildren<Renderer>(true));
        }

        /// <summary>
        /// A recorded terrace is identified by a SHA-256 hash of its vertex and index data, so
        /// identical meshes from different variants collapse into one recipe with several variant
        /// bits. A live terrace becomes a collider-only mesh on the `static_solid` layer, and the
        /// mesh is added to `_terraceMeshes`.
        /// </summary>
        private void Terrace(Room room, IReadOnlyList<Vector3> vertices, IReadOnlyList<int> triangles)
        {
            if (_recording != null)
            {
                string id;
                using (var stream = new MemoryStream())
                {
                    // The writer leaves the stream open so the bytes are still there to hash once
                    // it is disposed and flushed.
                    using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
                    {
                        writer.Write(vertices.Count); writer.Write(triangles.Count);
                        foreach (var v in vertices) { writer.Write(v.x); writer.Write(v.y); writer.Write(v.z); }
                        foreach (var index in triangles) writer.Write(index);
                    }
                    // `GetBuffer` may return spare capacity past the written data, so only
                    // `stream.Length` bytes are hashed.
                    using (var digest = SHA256.Create()) id = Convert.ToBase64String(digest.ComputeHash(stream.GetBuffer(), 0, (int)stream.Length));
                }
                Record(new RecipeKey(RecipeKind.Terrace, id, Vector3.zero, Vector3.zero, Quaternion.identity, false), () =>
                {
                    // The recipe copies the lists into new arrays, so it does not share the
                    // caller's collections.
                    var v = new Vector3[vertices.Count]; var t = new int[triangles.Count];
                    for (int i = 0; i < v.Length; i++) v[i] = vertices[i];
                    for (int i = 0; i < t.Length; i++) t[i] = triangles[i];
                    return new Recipe { Kind = RecipeKind.Terrace, Vertices = v, Triangles = t };
                });
                return;
            }
            var mesh = new Mesh { name = "Beyond continuous solid terrace backing" }; _terraceMeshes.Add(mesh);
            var values = vertices as List<Vector3> ?? new List<Vector3>(vertices);
            var indices = triangles as List<int> ?? new List<int>(triangles);
            mesh.SetVertices(values); mesh.SetTriangles(indices, 0); mesh.RecalculateBounds();
            var go = new GameObject("Solid native terrace foundations") { layer = LayerMask.NameToLayer("static_solid") };
            go.transform.SetParent(room.Root, false);
            var collider = go.AddComponent<MeshCollider>();
            collider.sharedMesh = mesh; collider.contactOffset = 0.005f;
        }

        #region Validated compositing

        /// <summary>
        /// Fills a room from a warmed module in two passes. The first sums matrix counts per batch
        /// key over every group whose variant bits match the mask and preallocates each room batch.
        /// The second instantiates each matching group's object root under the room and copies its
        /// matrices into the shared arrays. When no variant is given, the mask is the bit for the
        /// room's openings.
        /// </summary>
        private IEnumerable<System.Action> CloneRoomSteps(Room room, RoomModule module, ushort variant = 0)
        {
            ushort mask = variant > 0 ? variant : (ushort)(1 << (int)room.Blueprint.Openings);
            var counts = new Dictionary<(Mesh, Material, int, bool, ushort), (int Count, NativeScenery.LandscapePart Part)>();
            foreach (var group in module.Groups)
                if ((group.Variants & mask) != 0)
                    foreach (var batch in group.Batches)
                    {
                        var key = batch.Key; var value = batch.Value;
                        counts.TryGetValue(key, out var current);
                        counts[key] = (current.Count + value.Matrices.Length, value.Part);
                    }
            foreach (var pair in counts)
            {
                var key = pair.Key; var value = pair.Value;
                // Item4 of the batch key is the ceiling flag, which is carried onto the room
                // batch.
                yield return () => room.Batches.Add(key, new Batch { Part = value.Part, Ceiling = key.Item4, Matrices = new Matrix4x4[value.Count] });
            }
            var offsets = new Dictionary<(Mesh, Material, int, bool, ushort), int>(counts.Count);
            foreach (var group in module.Groups)
            {
                if ((group.Variants & mask) == 0) continue;
                var part = group;
                yield return () =>
                {
                    var objects = UnityEngine.Object.Instantiate(part.Root.gameObject, room.Root, false);
                    _placed += part.Pieces;
                    room.Lights.AddRange(objects.GetComponentsInChildren<Light>(true));
                    room.Flames.AddRange(objects.GetComponentsInChildren<ParticleSystem>(true));
                    if (part.RoofRendererIndices.Length > 0)
                    {
                        var renderers = objects.GetComponentsInChildren<Renderer>(true);
                        // Roof renderers are looked up by index in the clone's renderer list, so
                        // the indices stored in the group must match the order of
                        // `GetComponentsInChildren` on the copied hierarchy.
                        foreach (int index in part.RoofRendererIndices) room.CeilingRenderers.Add(renderers[index]);
                    }
                };
                foreach (var entry in group.Batches)
                {
                    var original = entry.Value; var key = entry.Key; var batch = room.Batches[key];
                    // Write offsets run per key across groups, so groups of 300 and 100 matrices
                    // for the same key fill positions 0–299 and 300–399 of a 400-slot array.
                    offsets.TryGetValue(key, out int writeAt); offsets[key] = writeAt + original.Matrices.Length;
                    // Matrices are copied in chunks of 256 per action to bound the work per step;
                    // the 300-matrix group above copies 0–255 and then 256–299.
                    for (int offset = 0; offset < original.Matrices.Length; offset += 256)
                    {
                        int from = offset, to = Math.Min(offset + 256, original.Matrices.Length), destination = writeAt;
                        yield return () =>
                        {
                            // Each stored matrix is local to the module, so it is premultiplied by
                            // the room root's world matrix as read when that chunk runs.
                            var composite = room.Root.localToWorldMatrix;
                            for (int i = from; i < to; i++) batch.Matrices[destination + i] = composite * original.Matrices[i];
                        };
                    }
                }
            }
        }

        /// <summary>
        /// Lays out a straight passage 12 units wide along z from `start` to `end`. Floor and
        /// flipped ceiling tiles go on a 2-unit grid with centres x = −5…5, and stacked wall pieces
        /// and a collider box stand at x = ±6.
        /// </summary>
        private IEnumerable<System.Action> PassageSteps(Room model, int start, int end, int height)
        {
            for (int z = start + 1; z < end; z += 2)
                for (int x = -5; x <= 5; x += 2)
                {
                    int xx = x, zz = z;
                    yield return () => Piece(model, "MountainKit_int_floor_2x2", new Vector3(xx, 0, zz), Quaternion.identity, Vector3.one, false);
                    yield return () => Piece(model, "MountainKit_int_floor_2x2", new Vector3(xx, height, zz), Quaternion.Euler(180f, 0f, 0f), Vector3.one, true);
                }
            // Slab supports cover the passage in 8-unit sections with the last one shortened; for
            // start 0 and end 20 the sections start at 0, 8 and 16 with lengths 8, 8 and 4, each
            // centred on its own midpoint.
            for (int z = start; z < end; z += 8)
            {
                int zz = z, length = Math.Min(8, end - z);
                yield return () => Support(model.Root, "Native passage support", new Vector3(0f, -0.5f, zz + length * 0.5f), new Vector3(12f, 1f, length), Quaternion.identity);
                yield return () => Support(model.Root, "Closed passage roof", new Vector3(0f, height + 0.5f, zz + length * 0.5f), new Vector3(12f, 1f, length), Quaternion.identity);
            }
            for (int z = start + 1; z < end; z += 2)
                foreach (int sign in new[] { -1, 1 })
                {
                    int zz = z;
                    // One wall piece per unit of height, at heights 1 to `height`.
                    for (int y = 0; y < height; y++) { int yy = y; yield return () => Piece(model, "stone_wall_2x1", new Vector3(sign * 6, yy + 1, zz), Quaternion.Euler(0f, 90f, 0f), Vector3.one, false); }
                    yield return () => Support(model.Root, "Enclosed passage wall", new Vector3(sign * 6, height * 0.5f, zz), new Vector3(1f, height, 2f), Quaternion.identity);
                }
        }

        /// <summary>
        /// Natural rooms are built from the layout's surfaces, then from placed stones, then from
        /// dressing and outdoor clutter. `layout`, `shape`, `cap` and `clutter` are assigned inside
        /// actions and read by later steps, which only works when each action runs before the
        /// sequence advances.
        /// </summary>
        private IEnumerable<System.Action> NaturalRoomSteps(Room room)
        { yield return _scenery.PrepareRiftStoneTexture; yield return _scenery.PrepareRiftGroundTexture;
            RiftStoneRoomLayout layout = null; yield return () => layout = RiftSnowCover.Layout(room.Blueprint);
            foreach (var source in layout.Surfaces) foreach (var step in NaturalSourceSteps(room, source, RiftSnowCover.Surfaces(room.Blueprint, source))) yield return step;
            foreach (var source0 in layout.Placements) {
                var source = source0; NaturalShape shape = null; bool snow = RiftOutdoorDressing.StyleFor(room.Blueprint.Template.NaturalIndex) == RiftOutdoorStyle.Snowfield;
                // On snowfields a stone gets a fresh hidden shape, which is used for the solid
                // surface while separate snow caps supply the visuals; elsewhere the cached shared
                // stone shape is used.
                yield return () => { if (!snow) shape = StoneDescription(source.MeshId, source.Scale); else { var m = RiftStoneKit.ById[source.MeshId]; shape = NaturalDescription(source.MeshId, m.Vertices, m.Triangles, m.UV, m.Normals, true, false, source.Scale); shape.Visible = false; } };
                yield return () => NaturalSurface(room, shape, false, new Vector3(source.X, source.Y, source.Z), Quaternion.Euler(0, source.Yaw, 0));
                yield return () => NaturalSurface(room, shape, true, new Vector3(source.X, source.Y, source.Z), Quaternion.Euler(0, source.Yaw, 0));
                if (snow) foreach (var visual in RiftSnowCover.PlacedStoneSurfaces(room.Blueprint, source)) {
                    var item = visual.Item1; NaturalShape cap = null;
                    yield return () => { cap = NaturalDescription(item.Label, item.Vertices, item.Triangles, item.UV, item.Normals, true, false, source.Scale); cap.Snow = visual.Item2; };
                    yield return () => NaturalSurface(room, cap, false, new Vector3(source.X, source.Y, source.Z), Quaternion.Euler(0, source.Yaw, 0));
                }
            }
            foreach (var source in room.Blueprint.Dressing) { yield return () => NaturalDetail(room, source); }
            IReadOnlyList<RiftOutdoorClutter> clutter = Array.Empty<RiftOutdoorClutter>();
            yield return () => clutter = RiftOutdoorDressing.Build(room.Blueprint);
            // Clutter is scaled so its largest dimension equals its length, with the divisor at
            // least 0.1, and raised by its scaled height; e.g. size (2, 1, 0.5) and length 3 give
            // scale 1.5 and a lift of 1.5.
            foreach (var source in clutter) { yield return () => { var size = Parts(source.Prefab).Item2; float scale = source.Length / Mathf.Max(.1f, Mathf.Max(size.x, size.y, size.z)); Piece(room, source.Prefab, new Vector3(source.X, source.Y + size.y * scale, source.Z), Quaternion.Euler(0, source.Yaw, 0), Vector3.one * scale, false); }; }
        }
        private IEnumerable<System.Action> NaturalSourceSteps(Room room, RiftStoneRoomSurface source, IReadOnlyList<(RiftStoneRoomSurface Surface, bool Snow)> visuals)
        { bool same = visuals.Count == 1 && ReferenceEquals(visuals[0].Surface, source) && !visuals[0].Snow;
            NaturalShape original = null;
            yield return () => { original = NaturalDescription(source.Label, source.Vertices, source.Triangles, source.UV, source.Normals, source.Stone, source.Ceiling); original.Visible = same && source.Visible; };
            yield return () => NaturalSurface(room, original, false);
            // The `true` pass adds collision and runs only for sources flagged `Collision`.
            if (source.Collision) yield return () => NaturalSurface(room, original, true);
            if (same) yield break;
            foreach (var item in visuals) if (item.Surface.Visible) { var visual = item; NaturalShape shape = null; yield return () => { var surface = visual.Surface; shape = NaturalDescription(surface.Label, surface.Vertices, surface.Triangles, surface.UV, surface.Normals, surface.Stone, surface.Ceiling); shape.Snow = visual.Snow; }; yield return () => NaturalSurface(room, shape, false); } }
        private void NaturalDetail(Room room, RiftDressing prop) { var natural = room.Blueprint.Natural;
                // Pendants, fixtures and lamps keep their authored height; all other props are
                // pushed down to the terrain.
                if (prop.Kind == RiftDressingKind.Pendant || prop.Kind == RiftDressingKind.Fixture || RiftNativeAssets.IsLamp(prop.Prefab)) { Detail(room, prop); return; }
                // The sampling radius is 30% of the prop length (1.6 when the length is not
                // positive), capped at 3; e.g. length 4 gives 1.2. The centre and four corners are
                // sampled, clamped to the room's half extent, and the lowest height is kept.
                float radius = Math.Min(3f, (prop.Length > 0 ? prop.Length : 1.6f) * 0.3f), floor = natural.HeightAt(prop.X, prop.Z);
                foreach (var offset in new[] { new Vector2(-radius, -radius), new Vector2(-radius, radius), new Vector2(radius, -radius), new Vector2(radius, radius) })
                                        floor = Math.Min(floor, natural.HeightAt(Mathf.Clamp(prop.X + offset.x, -room.Blueprint.HalfExtent, room.Blueprint.HalfExtent), Mathf.Clamp(prop.Z + offset.y, -room.Blueprint.HalfExtent, room.Blueprint.HalfExtent)));
                // The prop is sunk 0.18 below the lowest sample for plinths and 0.12 otherwise,
                // but it is never raised above its authored Y.
                float bottom = Math.Min(prop.Y, floor - (prop.Kind == RiftDressingKind.Plinth ? 0.18f : 0.12f));
                Detail(room, new RiftDressing(prop.Prefab, prop.X, bottom, prop.Z, prop.Yaw, prop.Kind, prop.Length)); }

        /// <summary>
        /// Caches stone shapes per id and scale, so repeated placements of the same stone at the
        /// same scale share one shape object.
        /// </summary>
        private NaturalShape StoneDescription(string id, float scale)
        {
            if (_stoneShapes.TryGetValue((id, scale), out var existing)) return existing;
            var mesh = RiftStoneKit.ById[id];
            var shape = NaturalDescription(id, mesh.Vertices, mesh.Triangles, mesh.UV, mesh.Normals, true, false, scale);
            _stoneShapes.Add((id, scale), shape); return shape;
        }
        private static NaturalShape NaturalDescription(string label, IReadOnlyList<(float X, float Y, float Z)> vertices, IReadOnlyList<int> triangles, IReadOnlyList<(float U, float V)> uv, IReadOnlyList<(float X, float Y, float Z)> normals, bool bank, bool ceiling, float scale = 1f)
        {
            var shape = new NaturalShape { Label = label, Bank = bank, Ceiling = ceiling, Vertices = new Vector3[vertices.Count], Normals = new Vector3[vertices.Count], UV = new Vector2[vertices.Count], Triangles = new int[triangles.Count] };
            // Vertex positions and UVs are multiplied by `scale` while normals are copied
            // unchanged; the texture tiling therefore grows with the stone.
            for (int i = 0; i < vertices.Count; i++) { var v = vertices[i]; var n = normals[i]; var p = uv[i]; shape.Vertices[i] = new Vector3(v.X, v.Y, v.Z) * scale; shape.Normals[i] = new Vector3(n.X, n.Y, n.Z); shape.UV[i] = new Vector2(p.U, p.V) * scale; }
            for (int i = 0; i < triangles.Count; i++) shape.Triangles[i] = triangles[i];
            IdentifyNatural(shape); return shape;
        }
        private static void IdentifyNatural(NaturalShape shape)
        {
            // The identity hashes the counts followed by every position, normal, UV and index, so
            // equal geometry gives equal identities whatever the label, bank or ceiling flags.
            using (var stream = new MemoryStream()) { using (var writer = new BinaryWriter(stream, Encoding.UTF8, true)) { writer.Write(shape.Vertices.Length); writer.Write(shape.Triangles.Length); for (int i = 0; i < shape.Vertices.Length; i++) { var v = shape.Vertices[i]; var n = shape.Normals[i]; var uv = shape.UV[i]; writer.Write(v.x); writer.Write(v.y); writer.Write(v.z); writer.Write(n.x); writer.Write(n.y); writer.Write(n.z); writer.Write(uv.x); writer.Write(uv.y); } foreach (int index in shape.Triangles) writer.Write(index); }
                using (var digest = SHA256.Create()) shape.Identity = Convert.ToBase64String(digest.ComputeHash(stream.GetBuffer(), 0, (int)stream.Length)); }
        }

        #endregion
    }
}
