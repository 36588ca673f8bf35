/*
 * Builds the rooms of a rift scene in one of two modes. When `_recording` is set, each builder
 * hands `Record` a `RecipeKey` and a lazy `Recipe` factory and touches no scene objects; otherwise
 * it creates meshes, colliders, batches and clones directly. The `...Steps` iterators yield
 * actions one at a time, and several of them read values that an earlier yielded action assigns (a
 * layout, a shape, a batch, a readiness flag), so a caller must run each action before pulling the
 * next. Natural surfaces are hashed into an identity that keys both recipes and the
 * `_naturalMeshes` cache, and a surface's visual upload must come before its collider.
 */
using System;
using System.Collections.Generic;
using Beyond.Core;
using UnityEngine;

namespace Beyond.Plugin.World;

sealed partial class RiftNativeScene : IDisposable
{
    /// <summary>
    /// Returns false when not recording so the caller can place the piece itself; otherwise it
    /// records the piece and returns true. The `Recipe` is built only if `Record` invokes the
    /// factory.
    /// </summary>
    bool RecordPiece(string id, Vector3 top, Quaternion rotation, Vector3 scale, bool ceiling)
    {
        if (_recording == null)
            return false;
        Record(new RecipeKey(RecipeKind.Piece, id, top, scale, rotation, ceiling), () => new Recipe
        {
            Kind = RecipeKind.Piece,
            Id = id,
            At = top,
            Size = scale,
            Rotation = rotation,
            Ceiling = ceiling
        });
        return true;
    }
    /// <summary>
    /// Same contract as `RecordPiece`, for support volumes. A support is never recorded as a
    /// ceiling.
    /// </summary>
    bool RecordSupport(string name, Vector3 centre, Vector3 size, Quaternion rotation)
    {
        if (_recording == null)
            return false;
        Record(new RecipeKey(RecipeKind.Support, name, centre, size, rotation, false), () => new Recipe
        {
            Kind = RecipeKind.Support,
            Id = name,
            At = centre,
            Size = size,
            Rotation = rotation
        });
        return true;
    }
    /// <summary>
    /// In recording mode the size slot of the key carries the prop's length, its kind cast to float
    /// and the room's ceiling height, and the rotation carries its yaw. Props that differ in any of
    /// these therefore get distinct keys.
    /// </summary>
    void Detail(Room room, RiftDressing prop)
    {
        if (_recording != null)
        {
            Record(new RecipeKey(RecipeKind.Detail, prop.Prefab, new(prop.X, prop.Y, prop.Z),
                new(prop.Length, (float)prop.Kind, room.Blueprint.CeilingHeight),
                Quaternion.Euler(0, prop.Yaw, 0)), () => new Recipe
                {
                    Kind = RecipeKind.Detail,
                    Dressing = prop
                });
            return;
        }
        // The last argument tells `PlaceRiftDetail` whether the room has natural terrain.
        var placed = _scenery.PlaceRiftDetail(room.Root, prop, out var light,
            room.Blueprint.CeilingHeight, room.Blueprint.Natural != null);
        // Particle systems are collected only when a light was produced, so flames are registered
        // together with their lamp. The `true` argument includes inactive children.
        if (light != null)
        {
            room.Lights.Add(light);
            room.Flames.AddRange(placed.GetComponentsInChildren<ParticleSystem>(true));
        }
        // Canopy renderers are grouped with the ceiling so the room can treat them like its roof.
        if (prop.Kind == RiftDressingKind.Canopy)
            room.CeilingRenderers.AddRange(placed.GetComponentsInChildren<Renderer>(true));
    }
    /// <summary>
    /// Adds terrace geometry that collides but is never rendered. In recording mode the geometry is
    /// reduced to a SHA-256 identity, so identical terraces share one key whichever room they
    /// belong to.
    /// </summary>
    void Terrace(Room room, IReadOnlyList<Vector3> vertices,
        IReadOnlyList<int> triangles)
    {
        if (_recording != null)
        {
            string identity;
            using (var bytes = new System.IO.MemoryStream())
            {
                // `leaveOpen` is true so the stream outlives the writer. Closing the writer at the
                // end of this block flushes everything before the hash is taken.
                using (var writer = new System.IO.BinaryWriter(bytes, System.Text.Encoding.UTF8, true))
                {
                    writer.Write(vertices.Count);
                    writer.Write(triangles.Count);
                    foreach (var vertex in vertices)
                    {
                        writer.Write(vertex.x);
                        writer.Write(vertex.y);
                        writer.Write(vertex.z);
                    }
                    foreach (var triangle in triangles)
                        writer.Write(triangle);
                }
                using var hash = System.Security.Cryptography.SHA256.Create();
                // `GetBuffer` can be longer than the data written, so only `Length` bytes are
                // hashed.
                identity = Convert.ToBase64String(hash.ComputeHash(bytes.GetBuffer(), 0, (int)bytes.Length));
            }
            Record(new RecipeKey(RecipeKind.Terrace, identity, Vector3.zero,
                Vector3.zero, Quaternion.identity), () =>
                {
                    // The factory copies into fresh arrays so the recipe owns its geometry rather
                    // than keeping the caller's lists.
                    var retainedVertices = new Vector3[vertices.Count];
                    var retainedTriangles = new int[triangles.Count];
                    for (var i = 0; i < retainedVertices.Length; i++)
                        retainedVertices[i] = vertices[i];
                    for (var i = 0; i < retainedTriangles.Length; i++)
                        retainedTriangles[i] = triangles[i];
                    return new Recipe
                    {
                        Kind = RecipeKind.Terrace,
                        Vertices = retainedVertices,
                        Triangles = retainedTriangles
                    };
                });
            return;
        }
        var mesh = new Mesh { name = "Beyond continuous solid terrace backing" };
        // Every terrace mesh is kept in `_terraceMeshes`, so the scene holds a reference to each
        // mesh it creates here.
        _terraceMeshes.Add(mesh);
        // A caller's `List` is passed through as-is; any other list type is copied into a new
        // `List` before upload.
        var sourceVertices = vertices as List<Vector3> ?? new(vertices);
        var sourceTriangles = triangles as List<int> ?? new(triangles);
        mesh.SetVertices(sourceVertices);
        mesh.SetTriangles(sourceTriangles, 0);
        mesh.RecalculateBounds();
        // Only a `MeshCollider` is attached, on the `static_solid` layer, with a small contact
        // offset.
        var body = new GameObject("Solid native terrace foundations")
        {
            layer = LayerMask.NameToLayer("static_solid")
        };
        body.transform.SetParent(room.Root, false);
        var collider = body.AddComponent<MeshCollider>();
        collider.sharedMesh = mesh;
        collider.contactOffset = .005f;
    }

    /// <summary>
    /// Copies a prepared module into a room in three phases: create batches, clone groups, fill
    /// matrices. The middle phase reads `room.Batches[key]` inside the iterator body, so the
    /// batch-creating actions must already have run.
    /// </summary>
    IEnumerable<Action> CloneRoomSteps(Room room, RoomModule module,
        ushort variant = 0)
    {
        // A nonzero `variant` selects groups directly. Otherwise the bit comes from the room's
        // openings; for example, `Openings` of 3 gives the mask 1<<3 = 8.
        var flag = variant != 0 ? variant : (ushort)(1 << (int)room.Blueprint.Openings);
        // First pass: sums matrix counts per batch key across all selected groups. For example,
        // groups holding 300 and 100 matrices for one key yield a single 400-slot array.
        var counts = new Dictionary<(Mesh, Material, int, bool, ushort), (int Count, NativeScenery.LandscapePart Part)>();
        foreach (var group in module.Groups)
        {
            if ((group.Variants & flag) == 0) continue;
            foreach (var pair in group.Batches)
            {
                var key = pair.Key;
                var batch = pair.Value;
                counts.TryGetValue(key, out var current);
                counts[key] = (current.Count + batch.Matrices.Length, batch.Part);
            }
        }
        foreach (var pair in counts)
        {
            var key = pair.Key;
            var counted = pair.Value;
            yield return () =>
            {
                // `Add` throws if the room already holds a batch with this key.
                room.Batches.Add(key, new Batch
                {
                    Part = counted.Part,
                    Ceiling = key.Item4,
                    Matrices = new Matrix4x4[counted.Count]
                });
            };
        }

        // Tracks where each group's matrices start inside the shared array. With the example
        // above, the first group writes slots 0–299 and the second starts at 300.
        var offsets = new Dictionary<(Mesh, Material, int, bool, ushort), int>(counts.Count);
        foreach (var group in module.Groups)
        {
            if ((group.Variants & flag) == 0) continue;
            var part = group;
            yield return () =>
            {
                var clone = UnityEngine.Object.Instantiate(part.Root.gameObject, room.Root);
                _placed += part.Pieces;
                room.Lights.AddRange(clone.GetComponentsInChildren<Light>(true));
                room.Flames.AddRange(clone.GetComponentsInChildren<ParticleSystem>(true));
                // Roof indices are positions in the clone's
                // `GetComponentsInChildren<Renderer>(true)` array.
                if (part.RoofRendererIndices.Length != 0)
                {
                    var renderers = clone.GetComponentsInChildren<Renderer>(true);
                    foreach (var index in part.RoofRendererIndices)
                        room.CeilingRenderers.Add(renderers[index]);
                }
            };
            foreach (var pair in group.Batches)
            {
                var original = pair.Value;
                var key = pair.Key;
                var batch = room.Batches[key];
                offsets.TryGetValue(key, out var writeAt);
                offsets[key] = writeAt + original.Matrices.Length;
                // Matrices are copied in chunks of 256 per action. For example, 300 matrices
                // become the ranges [0,256) and [256,300), each written at `destination + i`.
                for (var offset = 0; offset < original.Matrices.Length; offset += 256)
                {
                    var from = offset;
                    var to = Math.Min(offset + 256, original.Matrices.Length);
                    var destination = writeAt;
                    yield return () =>
                    {
                        // The room's transform is read when each chunk runs, so every chunk should
                        // run with the room root in the same place.
                        var toRoom = room.Root.localToWorldMatrix;
                        for (var i = from; i < to; i++)
                            batch.Matrices[destination + i] = toRoom * original.Matrices[i];
                    };
                }
            }
        }
    }

    /// <summary>
    /// Builds a straight enclosed passage from `start` to `end` along z. Floor and flipped ceiling
    /// tiles are centred on a 2-unit grid with x from -5 to 5 (six columns). Slabs cover the floor
    /// and roof, and walls stand at x = ±6.
    /// </summary>
    IEnumerable<Action> PassageSteps(Room model, int start, int end, int height)
    {
        for (var z = start + 1; z < end; z += 2)
        for (var x = -5; x <= 5; x += 2)
        {
            // For-loop variables are shared by every closure, so the current values are copied
            // before being captured.
            var xx = x;
            var zz = z;
            yield return () => Piece(model, "MountainKit_int_floor_2x2",
                new(xx, 0, zz), Quaternion.identity, Vector3.one);
            yield return () => Piece(model, "MountainKit_int_floor_2x2",
                new(xx, height, zz), Quaternion.Euler(180, 0, 0), Vector3.one, ceiling: true);
        }
        // Slabs run in 8-unit segments and the last one is shortened. For example, start 0 and end
        // 20 give segments at z = 0, 8 and 16 with lengths 8, 8 and 4, each centred at z +
        // length/2.
        for (var z = start; z < end; z += 8)
        {
            var zz = z;
            var length = Math.Min(8, end - z);
            yield return () => Support(model.Root, "Native passage support",
                new(0, -.5f, zz + length * .5f), new(12, 1, length),
                Quaternion.identity);
            yield return () => Support(model.Root, "Closed passage roof",
                new(0, height + .5f, zz + length * .5f), new(12, 1, length),
                Quaternion.identity);
        }
        for (var z = start + 1; z < end; z += 2)
        foreach (var sign in new[] { -1, 1 })
        {
            var zz = z;
            var side = sign;
            // One 2x1 wall piece per unit of height, at y+1, turned 90° to face across the
            // passage.
            for (var y = 0; y < height; y++)
            {
                var yy = y;
                yield return () => Piece(model, "stone_wall_2x1",
                    new(side * 6, yy + 1, zz), Quaternion.Euler(0, 90, 0), Vector3.one);
            }
            yield return () => Support(model.Root, "Enclosed passage wall",
                new(side * 6, height * .5f, zz), new(1, height, 2),
                Quaternion.identity);
        }
    }

    /// <summary>
    /// Generates the natural terrain, stones, dressing and clutter of a room as ordered steps. Both
    /// textures are prepared before any surface is built.
    /// </summary>
    IEnumerable<Action> NaturalRoomSteps(Room room)
    {
        yield return _scenery.PrepareRiftStoneTexture;
        yield return _scenery.PrepareRiftGroundTexture;
        RiftStoneRoomLayout layout = null;
        // `layout` is assigned only when this action runs, and the loop below reads it immediately
        // after. Advancing without running the action fails on a null layout.
        yield return () => layout = RiftSnowCover.Layout(room.Blueprint);
        foreach (var source in layout.Surfaces)
        {
            foreach (var step in NaturalSourceSteps(room, source,
                         RiftSnowCover.Surfaces(room.Blueprint, source)))
                yield return step;
        }
        foreach (var source in layout.Placements)
        {
            NaturalShape shape = null;
            // The style is fixed per room template, so all stones in the room take the same path.
            var snow = RiftOutdoorDressing.StyleFor(room.Blueprint.Template.NaturalIndex)
                == RiftOutdoorStyle.Snow;
            yield return () =>
            {
                // Plain stones share a cached shape per mesh and scale. Snowy stones get a fresh,
                // hidden shape: it is uploaded and collides, but it is not drawn, and the snow
                // caps below supply the visuals instead.
                if (!snow)
                {
                    shape = StoneDescription(source.MeshId, source.Scale);
                    return;
                }
                var mesh = RiftStoneKit.ById[source.MeshId];
                shape = NaturalDescription(
                    source.MeshId, mesh.Vertices, mesh.Triangles,
                    mesh.UV, mesh.Normals, true, false, source.Scale);
                shape.Visible = false;
            };
            // The visual call comes first because it uploads the mesh. The collision call right
            // after it would throw if run before that upload.
            yield return () => NaturalSurface(room, shape, false,
                new(source.X, source.Y, source.Z),
                Quaternion.Euler(0, source.Yaw, 0));
            yield return () => NaturalSurface(room, shape, true,
                new(source.X, source.Y, source.Z),
                Quaternion.Euler(0, source.Yaw, 0));
            if (!snow)
                continue;
            foreach (var placed in RiftSnowCover.PlacedStoneSurfaces(room.Blueprint, source))
            {
                var visual = placed;
                NaturalShape cap = null;
                yield return () =>
                {
                    var surface = visual.Surface;
                    cap = NaturalDescription(
                        surface.Label, surface.Vertices, surface.Triangles,
                        surface.UV, surface.Normals, true, false, source.Scale);
                    cap.Snow = visual.Snow;
                };
                yield return () => NaturalSurface(room, cap, false,
                    new(source.X, source.Y, source.Z), Quaternion.Euler(0, source.Yaw, 0));
            }
        }
        foreach (var source in room.Blueprint.Dressing)
            yield return () => NaturalDetail(room, source);
        // Starts empty so the loop is well-defined; the real list is assigned when the previous
        // action runs.
        IReadOnlyList<RiftOutdoorClutter> clutter = Array.Empty<RiftOutdoorClutter>();
        yield return () => clutter = RiftOutdoorDressing.Build(room.Blueprint);
        foreach (var source in clutter)
            yield return () =>
            {
                var parts = Parts(source.Prefab);
                // Scales the prefab so its largest extent from `Parts` matches `Length`, with the
                // divisor floored at .1. For example, Length 2 with extents (.5, 1, .25) gives a
                // scale of 2, and the piece is raised by 1 × 2 = 2.
                var length = source.Length / Mathf.Max(.1f,
                    Mathf.Max(parts.Item2.x, Mathf.Max(parts.Item2.y, parts.Item2.z)));
                Piece(room, source.Prefab,
                    new(source.X, source.Y + parts.Item2.y * length, source.Z),
                    Quaternion.Euler(0, source.Yaw, 0), Vector3.one * length);
            };
    }
    /// <summary>
    /// Emits the base surface of a layout source plus any extra visual variants. The base surface
    /// is always uploaded and, if `Collision` is set, collides.
    /// </summary>
    IEnumerable<Action> NaturalSourceSteps(Room room, RiftStoneRoomSurface source,
        IReadOnlyList<(RiftStoneRoomSurface Surface, bool UseSnow)> visuals)
    {
        // `same` means the only visual is the source itself without snow. In that case the base
        // surface is drawn directly (if the source is visible) and nothing else is emitted.
        var same = visuals.Count == 1
            && ReferenceEquals(visuals[0].Surface, source)
            && !visuals[0].UseSnow;
        NaturalShape original = null;
        yield return () =>
        {
            original = NaturalDescription(source.Label, source.Vertices, source.Triangles,
                source.UV, source.Normals, source.Stone, source.Ceiling);
            // When variants exist, the base stays invisible and serves only as upload and
            // collision geometry.
            original.Visible = same && source.Visible;
        };
        yield return () => NaturalSurface(room, original, false);
        if (source.Collision)
            yield return () => NaturalSurface(room, original, true);
        if (same)
            yield break;
        // Each visible variant becomes a separate drawn shape carrying its snow flag.
        foreach (var visual in visuals)
        {
            if (!visual.Surface.Visible)
                continue;
            NaturalShape shape = null;
            yield return () =>
            {
                var surface = visual.Surface;
                shape = NaturalDescription(surface.Label, surface.Vertices, surface.Triangles,
                    surface.UV, surface.Normals, surface.Stone, surface.Ceiling);
                shape.Snow = visual.UseSnow;
            };
            yield return () => NaturalSurface(room, shape, false);
        }
    }

    /// <summary>
    /// Pushes ground props down so they sit into uneven natural terrain. Hanging, canopy and lamp
    /// props pass through unchanged.
    /// </summary>
    void NaturalDetail(Room room, RiftDressing prop)
    {
        var natural = room.Blueprint.Natural;
        var hanging = prop.Kind == RiftDressingKind.Canopy || prop.Kind == RiftDressingKind.Hanging;
        if (hanging || RiftNativeAssets.IsLamp(prop.Prefab))
        {
            Detail(room, prop);
            return;
        }
        // The sampling radius is 30% of the prop's length, capped at 3. A missing length counts as
        // 1.6, giving .48; a length of 12 gives 3.6, which is capped to 3.
        var reach = Math.Min(3f, (prop.Length > 0 ? prop.Length : 1.6f) * .3f);
        var ground = natural.HeightAt(prop.X, prop.Z);
        foreach (var corner in new[]
                 {
                     new Vector2(-reach, -reach), new Vector2(-reach, reach),
                     new Vector2(reach, -reach), new Vector2(reach, reach)
                 })
        {
            // Corner samples are clamped inside the room's half extent, and the lowest height
            // among the centre and four corners wins.
            ground = Math.Min(ground, natural.HeightAt(
                Mathf.Clamp(prop.X + corner.x, -room.Blueprint.HalfExtent, room.Blueprint.HalfExtent),
                Mathf.Clamp(prop.Z + corner.y, -room.Blueprint.HalfExtent, room.Blueprint.HalfExtent)));
        }
        // Props are only ever moved down, never up. For example, ground 2.0 for a rock gives at
        // most 1.82.
        var y = Math.Min(prop.Y, ground - (prop.Kind == RiftDressingKind.Rock ? .18f : .12f));
        Detail(room, new RiftDressing(prop.Prefab, prop.X, y, prop.Z, prop.Yaw, prop.Kind, prop.Length));
    }

    /// <summary>
    /// Caches shapes by (id, scale), so every placement of the same stone at the same scale shares
    /// one shape object and one identity.
    /// </summary>
    NaturalShape StoneDescription(string id, float scale)
    {
        if (_stoneShapes.TryGetValue((id, scale), out var shape))
            return shape;
        var mesh = RiftStoneKit.ById[id];
        shape = NaturalDescription(id, mesh.Vertices, mesh.Triangles,
            mesh.UV, mesh.Normals, true, false, scale);
        _stoneShapes.Add((id, scale), shape);
        return shape;
    }

    /// <summary>
    /// Converts tuple geometry into a `NaturalShape`. Positions and UVs are multiplied by `scale`
    /// so texture tiling grows with the stone, while normals are left as they are. The normal and
    /// UV lists are indexed by vertex and must be at least as long as the vertex list.
    /// </summary>
    static NaturalShape NaturalDescription(string label,
        IReadOnlyList<(float, float, float)> vertices, IReadOnlyList<int> triangles,
        IReadOnlyList<(float, float)> uv, IReadOnlyList<(float, float, float)> normals,
        bool bank, bool ceiling, float scale = 1f)
    {
        var shape = new NaturalShape
        {
            Label = label,
            Bank = bank,
            Ceiling = ceiling,
            Vertices = new Vector3[vertices.Count],
            Normals = new Vector3[vertices.Count],
            UV = new Vector2[vertices.Count],
            Triangles = new int[triangles.Count]
        };
        for (var i = 0; i < vertices.Count; i++)
        {
            var vertex = vertices[i];
            var normal = normals[i];
            var coordinate = uv[i];
            shape.Vertices[i] = new Vector3(vertex.Item1, vertex.Item2, vertex.Item3) * scale;
            shape.Normals[i] = new Vector3(normal.Item1, normal.Item2, normal.Item3);
            shape.UV[i] = new Vector2(coordinate.Item1, coordinate.Item2) * scale;
        }
        for (var i = 0; i < triangles.Count; i++)
            shape.Triangles[i] = triangles[i];
        IdentifyNatural(shape);
        return shape;
    }

    /// <summary>
    /// The identity hashes the scaled positions, normals, UVs and triangles only. Shapes with equal
    /// geometry share an identity and one cached mesh even if their labels or bank and ceiling
    /// flags differ.
    /// </summary>
    static void IdentifyNatural(NaturalShape shape)
    {
        using var bytes = new System.IO.MemoryStream();
        using (var writer = new System.IO.BinaryWriter(bytes, System.Text.Encoding.UTF8, true))
        {
            writer.Write(shape.Vertices.Length);
            writer.Write(shape.Triangles.Length);
            for (var i = 0; i < shape.Vertices.Length; i++)
            {
                var vertex = shape.Vertices[i];
                var normal = shape.Normals[i];
                var coordinate = shape.UV[i];
                writer.Write(vertex.x);
                writer.Write(vertex.y);
                writer.Write(vertex.z);
                writer.Write(normal.x);
                writer.Write(normal.y);
                writer.Write(normal.z);
                writer.Write(coordinate.x);
                writer.Write(coordinate.y);
            }
            foreach (var triangle in shape.Triangles)
                writer.Write(triangle);
        }
        using var hash = System.Security.Cryptography.SHA256.Create();
        shape.Identity = Convert.ToBase64String(hash.ComputeHash(bytes.GetBuffer(), 0, (int)bytes.Length));
    }

    void NaturalSurface(Room room, NaturalShape shape, bool collision,
        Vector3 at = default, Quaternion? rotation = null)
    {
        var turn = rotation ?? Quaternion.identity;
        if (_recording != null)
        {
            var kind = collision ? RecipeKind.NaturalCollision : RecipeKind.NaturalSurface;
            // The recipe key adds visibility and snow to the identity string, and encodes the bank
            // flag as a one or zero scale.
            Record(new RecipeKey(kind,
                shape.Identity + (shape.Visible ? "/visible" : "/support") + (shape.Snow ? "/snow" : "/plain"),
                at, shape.Bank ? Vector3.one : Vector3.zero, turn, shape.Ceiling), () => new Recipe
                {
                    Kind = kind,
                    Natural = shape,
                    At = at,
                    Rotation = turn
                });
            return;
        }
        // The first non-collision call for an identity creates and uploads the mesh; later calls
        // reuse it. Vertex colours are set to opaque white.
        if (!_naturalMeshes.TryGetValue(shape.Identity, out var mesh))
        {
            if (collision)
                throw new InvalidOperationException("Natural Rift collider was queued before its mesh upload.");
            mesh = new Mesh { name = "Beyond original natural stone " + shape.Label };
            _naturalMeshes.Add(shape.Identity, mesh);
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
        }
        // A collider gets its own object on `static_solid`, placed at the given local position and
        // rotation, and shares the cached mesh.
        if (collision)
        {
            var body = new GameObject("Beyond natural collision " + shape.Label)
            {
                layer = LayerMask.NameToLayer("static_solid")
            };
            body.transform.SetParent(room.Root, false);
            body.transform.localPosition = at;
            body.transform.localRotation = turn;
            var collider = body.AddComponent<MeshCollider>();
            collider.sharedMesh = mesh;
            collider.contactOffset = .005f;
            return;
        }
        // Hidden shapes and headless servers stop after the upload, so their colliders still work
        // but nothing is drawn.
        if (!shape.Visible || ServerPresentation.Headless)
            return;
        var material = _scenery.RiftNaturalMaterial(shape.Bank, shape.Snow);
        // Natural surfaces always use submesh 0 and variant 0 in the batch key, separating them
        // only by mesh, material and ceiling.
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
        // The matrix goes to `Pending`, combining the room's world transform with the local
        // placement.
        batch.Pending.Add(room.Root.localToWorldMatrix * Matrix4x4.TRS(at, turn, Vector3.one));
    }

    /// <summary>
    /// Only quest 3 has scenery here. `Ready` is re-checked after each yielded action, so the loop
    /// keeps yielding until preparation finishes; skipping the actions makes it yield without end.
    /// </summary>
    IEnumerable<Action> QuestMissionScenerySteps(Room room, QuestLandscapeLayout landscape)
    {
        if (landscape.Quest != 3)
            yield break;
        _questForgeBarrier = new QuestForgeBarrier();
        while (!_questForgeBarrier.Ready)
            yield return () => _questForgeBarrier.PrepareStep(room.Root);
    }

    /// <summary>
    /// Builds a gate that swings on a hinge. The gate is registered under a fixed key in
    /// `_naturalMeshes`, and `Add` throws if the gate is built a second time.
    /// </summary>
    void BuildQuestCageGate(Room room, QuestSceneryPiece piece)
    {
        var mesh = QuestSceneryMesh.Build(piece);
        var shape = NaturalDescription(mesh.Id, mesh.Vertices, mesh.Triangles,
            mesh.UV, mesh.Normals, true, false);
        var bars = new Mesh
        {
            name = "Ashvein hinged cage gate",
            vertices = shape.Vertices,
            triangles = shape.Triangles,
            uv = shape.UV,
            normals = shape.Normals
        };
        _naturalMeshes.Add("quest.cage.gate", bars);
        bars.RecalculateBounds();
        bars.RecalculateTangents();

        var hinge = new GameObject("Miner cage hinge");
        hinge.transform.SetParent(room.Root, false);
        // The hinge sits at the gate's left edge and the gate is offset back by half its width, so
        // rotating the hinge swings the gate about that edge. For example, X = 10 and Width = 4
        // put the hinge at 8 and the gate centre at 10.
        hinge.transform.localPosition = new(
            piece.X - piece.Width * .5f, piece.Y, piece.Z);
        _questCageHinge = hinge.transform;
        var gate = new GameObject("Miner cage gate");
        gate.transform.SetParent(hinge.transform, false);
        gate.transform.localPosition = Vector3.right * (piece.Width * .5f);
        var layer = LayerMask.NameToLayer("static_solid");
        if (layer < 0)
            throw new InvalidOperationException("Cage collision layer is unavailable.");
        gate.layer = layer;
        gate.AddComponent<MeshFilter>().sharedMesh = bars;
        // A renderer is added only with presentation, but the collider is always added so headless
        // physics still blocks passage.
        if (!ServerPresentation.Headless)
            gate.AddComponent<MeshRenderer>().sharedMaterial = QuestMaterial(piece);
        _questCageDoor = gate.AddComponent<MeshCollider>();
        ((MeshCollider)_questCageDoor).sharedMesh = bars;
        _placed++;
    }

    /// <summary>
    /// Opening is one-way and happens once. Calls with `false`, repeat calls, and calls before the
    /// gate exists do nothing.
    /// </summary>
    internal void SetQuestCageOpen(bool open)
    {
        if (!open || _questCageReleased || _questCageHinge == null)
            return;
        _questCageReleased = true;
        if (_questCageDoor != null)
            _questCageDoor.enabled = false;
        _questCageHinge.localRotation = Quaternion.Euler(0, 110, 0);
        // Syncs physics so the disabled collider and the new hinge pose take effect immediately.
        Physics.SyncTransforms();
    }

    /// <summary>
    /// Acts only when asked to open and once the barrier has finished preparing; a closing request
    /// is ignored.
    /// </summary>
    internal void SetQuestForgeOpen(bool open)
    {
        if (!open || _questForgeBarrier?.Ready != true)
            return;
        _questForgeBarrier.SetOpen(true);
        Physics.SyncTransforms();
    }
}
