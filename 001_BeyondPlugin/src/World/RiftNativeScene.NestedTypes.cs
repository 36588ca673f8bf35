/*
 * Holds the data types and step objects that RiftNativeScene uses to build rift rooms and quest
 * locations. Room gathers one room's instanced batches, lights, ceiling renderers, flames and
 * floor cells. ModuleGroup replays Recipe steps against one shared model Room, and RecipeKey lets
 * identical recipes be matched. The Quest classes share one QuestBuild and carry the state for
 * single steps: loading and filtering the landscape, planning the triangle budget, uploading stone
 * and textures, placing pieces, models and barriers, and validating routes. StreamRoomBuild and
 * StreamScreenBuild do the same for streamed rooms, and the physics checks throw
 * InvalidOperationException on failure.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Beyond.Core;
using UnityEngine;

namespace Beyond.Plugin.World;

internal sealed partial class RiftNativeScene : IDisposable
{
    /// <summary>
    /// Returns a point at angle (side + 0.5) × 45° and radius 1 / cos(22.5°), which is a corner of
    /// a regular octagon with unit apothem. The result is then stretched by 0.1625 on X and 0.2125
    /// on Z. For side 0 the angle is 22.5°, giving roughly (0.1625, 0, 0.0880). The value repeats
    /// every 8 sides, so any int is accepted.
    /// </summary>
    internal static Vector3 OctagonSideOffset(int side)
    {
        var a = ((float)side + 0.5F) * MathF.PI / 4F;
        var b = Mathf.Cos(MathF.PI / 8F);
        return new Vector3(Mathf.Cos(a) / b * 0.1625F, 0, Mathf.Sin(a) / b * 0.2125F);
    }
    private void CheckStreamRoomClearance(string label, Vector3 local, [Optional, DefaultParameterValue(0.45F)] float radius, [Optional, DefaultParameterValue(2F)] float height, Room room)
    {
        // Lifts the test point 0.2 units above the local position and converts it to world space.
        // With the defaults, the capsule covers 0.2 to 2.2 units above the local point.
        var b = room.Root.TransformPoint(local + Vector3.up * (0.2F));
        // The capsule's end centres sit radius above the base and radius below the top, so the
        // capsule spans exactly height. Only static_solid colliders count, and triggers are
        // ignored.
        if (Physics.OverlapCapsuleNonAlloc(b + Vector3.up * radius, b + Vector3.up * (height - radius), radius,
            _clearanceHits, LayerMask.GetMask("static_solid"), QueryTriggerInteraction.Ignore) > 0)
        {
            // Only the first overlapping collider is named, even when several block the space.
            throw new InvalidOperationException("Streamed Rift clearance blocked: " +
                room.Root.name + "; " + label + "; " + _clearanceHits[0].name);
        }
    }
    /// <summary>
    /// One instanced draw group. Matrices start empty and are filled by FinalizeBatches, not by
    /// this class.
    /// </summary>
    internal sealed class Batch
    {
        /// <summary>
        /// The landscape part that this batch draws.
        /// </summary>
        internal NativeScenery.LandscapePart Part;
        internal bool Ceiling;
        /// <summary>
        /// Transforms collected during building. Matrices is the array form read once the batch is
        /// finalized.
        /// </summary>
        internal readonly List<Matrix4x4> Pending = [];
        internal Matrix4x4[] Matrices = Array.Empty<Matrix4x4>();
    }
    /// <summary>
    /// Per-room build state. Root is the room's transform, and Bounds is expressed in world space.
    /// </summary>
    internal sealed class Room
    {
        internal RiftRoomBlueprint Blueprint;
        internal Transform Root;
        internal Bounds Bounds;
        internal RiftNaturalOutline VisibleOutline;
        internal RiftConnectorLayout Connector;
        /// <summary>
        /// Instances that share mesh, material and the three further key values go into the same
        /// batch.
        /// </summary>
        internal readonly Dictionary<(Mesh, Material, int, bool, ushort), Batch> Batches = [];
        internal readonly List<Light> Lights = [];
        internal readonly List<Renderer> CeilingRenderers = [];
        internal readonly List<ParticleSystem> Flames = [];
        /// <summary>
        /// Quest rooms store odd cell coordinates here; streamed rooms store the X/Z of every
        /// non-timber floor tile.
        /// </summary>
        internal readonly HashSet<(int, int)> FloorCells = [];
    }
    /// <summary>
    /// A prefab's recipes grouped by RecipeKey, together with the blueprints built for each socket
    /// combination.
    /// </summary>
    internal sealed class RoomModule
    {
        internal readonly Dictionary<RiftSocket, RiftRoomBlueprint> Blueprints = [];
        internal readonly List<ModuleGroup> Groups = [];
        internal readonly Dictionary<RecipeKey, Recipe> Recipes = [];
        internal string Prefab = "";
    }
    /// <summary>
    /// Builds recipes into one hidden model Room under its own GameObject. Initialize must run
    /// before Build or Finish, because _model is null until then.
    /// </summary>
    internal sealed class ModuleGroup
    {
        private Room _model;
        internal ushort Variants;
        internal int Pieces;
        internal int ObjectRecipes;
        internal Transform Root;
        /// <summary>
        /// Creates the group's root under parent, keeping local coordinates, and binds a fresh
        /// model Room to that root and blueprint.
        /// </summary>
        internal void Initialize(
            Transform parent,
            ushort variants,
            RiftRoomBlueprint blueprint)
        {
            Variants = variants;
            var go = new GameObject("Immutable Rift room group " + variants);
            go.transform.SetParent(parent, false);
            Root = go.transform;
            _model = new Room { Root = Root, Blueprint = blueprint };
        }
        /// <summary>
        /// Counts Piece recipes separately from every other kind, such as supports, details and
        /// surfaces.
        /// </summary>
        internal void Build(RiftNativeScene builder, Recipe recipe)
        {
            recipe.Build(builder, _model);
            if (recipe.Kind == RecipeKind.Piece) Pieces++;
            else ObjectRecipes++;
        }
        /// <summary>
        /// Finalizes the model's batches first, then records which positions in the renderer list
        /// belong to ceiling renderers.
        /// </summary>
        internal void Finish()
        {
            FinalizeBatches(_model);
            // Includes inactive children, so the indices match any later call that uses the same
            // flag and the same hierarchy order.
            var renderers = Root.GetComponentsInChildren<Renderer>(true);
            var roof = new List<int>();
            var owned = new HashSet<Renderer>(_model.CeilingRenderers);
            for (var i = 0; i < renderers.Length; i++)
                if (owned.Contains(renderers[i])) roof.Add(i);
            // These indices stay valid only while renderers under Root are neither added, removed
            // nor reordered.
            RoofRendererIndices = roof.ToArray();
        }
        internal Dictionary<(Mesh, Material, int, bool, ushort), Batch> Batches
            => _model.Batches;
        internal int[] RoofRendererIndices = [];
    }
    /// <summary>
    /// Value identity for a recipe, used as the key of RoomModule.Recipes.
    /// </summary>
    internal readonly struct RecipeKey(
        RecipeKind kind, string id, Vector3 at, Vector3 size,
        Quaternion rotation, bool ceiling = false) : IEquatable<RecipeKey>
    {
        private readonly RecipeKind _kind = kind;
        private readonly string _id = id;
        private readonly Vector3 _at = at;
        private readonly Vector3 _size = size;
        private readonly Quaternion _rotation = rotation;
        private readonly bool _ceiling = ceiling;
        /// <summary>
        /// Vector3.Equals and Quaternion.Equals compare components exactly, unlike Unity's
        /// approximate == operators, so positions that differ only slightly give different keys.
        /// </summary>
        public bool Equals(RecipeKey other)
            => _kind == other._kind && _id == other._id && _at.Equals(other._at)
                && _size.Equals(other._size) && _rotation.Equals(other._rotation)
                && _ceiling == other._ceiling;
        public override bool Equals(object obj)
            => obj is RecipeKey key && Equals(key);
        /// <summary>
        /// Combines the fields with the usual multiply-by-397 scheme. Overflow wraps in an
        /// unchecked context, and the id hash is ordinal so it agrees with the == used in Equals.
        /// </summary>
        public override int GetHashCode()
            => (((((byte)_kind * 397
                + StringComparer.Ordinal.GetHashCode(_id)) * 397
                + _at.GetHashCode()) * 397 + _size.GetHashCode()) * 397
                + _rotation.GetHashCode()) * 397 + _ceiling.GetHashCode();
    }
    /// <summary>
    /// One recorded build step. Build dispatches on Kind to the matching RiftNativeScene method.
    /// </summary>
    internal sealed class Recipe
    {
        internal RecipeKind Kind;
        internal Vector3 At;
        internal Vector3 Size;
        internal Quaternion Rotation;
        internal bool Ceiling;
        /// <summary>
        /// Not read by Build.
        /// </summary>
        internal ushort Variants;
        internal string Id = "";
        internal Vector3[] Vertices = Array.Empty<Vector3>();
        internal int[] Triangles = Array.Empty<int>();
        internal RiftDressing Dressing;
        internal NaturalShape Natural;
        internal void Build(RiftNativeScene scene, Room room)
        {
            // A Kind that matches no case builds nothing.
            switch (Kind)
            {
            case RecipeKind.Piece:
                scene.Piece(room, Id, At, Rotation, Size, Ceiling);
                break;
            case RecipeKind.Support:
                // Support is the only kind that receives the room root instead of the Room itself.
                scene.Support(room.Root, Id, At, Size, Rotation);
                break;
            case RecipeKind.Detail:
                scene.Detail(room, Dressing);
                break;
            case RecipeKind.Terrace:
                scene.Terrace(room, Vertices, Triangles);
                break;
            case RecipeKind.NaturalSurface:
                // NaturalSurface and NaturalCollision pass the same arguments and differ only in
                // the boolean flag.
                scene.NaturalSurface(room, Natural, false, At, Rotation);
                break;
            case RecipeKind.NaturalCollision:
                scene.NaturalSurface(room, Natural, true, At, Rotation);
                break;
            }
        }
    }
    /// <summary>
    /// Mesh data and flags for a natural surface. All arrays default to empty and Visible defaults
    /// to true.
    /// </summary>
    internal sealed class NaturalShape
    {
        internal string Identity = "";
        internal string Label = "";
        internal bool Bank;
        internal bool Ceiling;
        internal bool Snow;
        internal Vector3[] Vertices = Array.Empty<Vector3>();
        internal Vector3[] Normals = Array.Empty<Vector3>();
        internal Vector2[] UV = Array.Empty<Vector2>();
        internal int[] Triangles = Array.Empty<int>();
        internal bool Visible = true;
    }
    /// <summary>
    /// A source surface paired with the surfaces drawn for it, each marked with whether it is a top
    /// face.
    /// </summary>
    private sealed class ScreenSurface
    {
        internal RiftStoneRoomSurface Source;
        internal IReadOnlyList<(RiftStoneRoomSurface Surface, bool Top)> Visuals;
    }
    /// <summary>
    /// Per-room description with an axis-aligned extent stored as Min/Max tuples and a TopHeight.
    /// </summary>
    private sealed class ScreenDescription
    {
        internal int RoomIndex;
        internal readonly List<ScreenSurface> Surfaces = [];
        internal float TopHeight;
        internal (float X, float Y, float Z) Min;
        internal (float X, float Y, float Z) Max;
    }
    /// <summary>
    /// Closed starts true.
    /// </summary>
    private sealed class StreamDoor
    {
        internal Room Model;
        internal bool Closed = true;
    }
    /// <summary>
    /// Static delegate slots with a shared Instance, next to the instance methods that can fill
    /// them.
    /// </summary>
    [Serializable]
    private sealed class Lambdas
    {
        public static readonly Lambdas Instance = new Lambdas();
        public static Func<RiftRoomTemplate, int, RiftRoom> RoomFromTemplate;
        public static Func<RiftFloorTile, bool> TimberTile;
        public static Func<string, string> NameIdentity;
        public static Action SyncAction;
        public static Func<RiftFloorTile, bool> TimberFloor;
        public static Func<RiftFloorTile, (int, int)> FloorCell;
        public static Func<RiftFloorTile, bool> FloorTileFilter;
        public static Func<RiftFloorTile, int> TileX;
        public static Func<RiftFloorTile, int> TileZ;
        public static Func<int, int> IntIdentity;
        public static Func<RiftFloorTile, bool> StoneTile;
        public static Func<RiftFloorTile, (int, int)> StoneCell;
        public static Func<(int, int), int> CellX;
        public static Func<(int, int), int> CellZ;
        public static Action<Mesh> DestroyMesh;
        public static Action<Mesh> ReleaseMesh;
        public static Comparison<Recipe> RecipeOrder;
        public static Comparison<Recipe> RecipeOrderByKind;
        public static Action IdleAction;
        public static Action SecondIdleAction;
        public static Action SyncAfterBuild;
        public static Action<Task<IReadOnlyList<ScreenDescription>>> ScreenContinuation;
        public static Action SyncAfterScreen;
        public static Action SyncAfterStream;
        public static Action FinalSync;
        public static Func<RiftFloorTile, bool> StreamTimberTile;
        public static Func<RiftFloorTile, (int, int)> StreamFloorCell;
        internal bool IsTimber(RiftFloorTile t) => t.Timber;
        internal string SameName(string name) => name;
        /// <summary>
        /// Physics.SyncTransforms pushes pending Transform changes to the physics engine, so later
        /// raycasts and overlaps see newly placed objects.
        /// </summary>
        internal void SyncPhysics() => Physics.SyncTransforms();
        internal void NoOp() { }
        internal void SecondNoOp() { }
        internal void SyncPhysicsAfterScreen() => Physics.SyncTransforms();
        internal void SyncPhysicsAfterStream() => Physics.SyncTransforms();
    }
    /// <summary>
    /// State shared by every step of building one quest location. scene, quest and room must be set
    /// before CreateRoom, and landscape and pieces must be set before the placement steps.
    /// </summary>
    private sealed class QuestBuild
    {
        public int quest;
        public bool headless;
        public RiftNativeScene scene;

        public long plannedTriangles;

        public HashSet<string> required;

        public HashSet<(string, bool)> models;

        public List<QuestSceneryPiece> pieces;

        public QuestLandscapeLayout landscape;

        public Room room;

        public List<BoxCollider> escapeColliders;

        /// <summary>
        /// Throws with the landscape's own failure text when route validation fails.
        /// </summary>
        internal (QuestLandscapeLayout, List<QuestSceneryPiece>) LoadLandscape()
        {
            var landscape = QuestLandscapeLayout.For(quest);
            if (!landscape.ValidateRoutes(out var failure))
            {
                throw new InvalidOperationException(failure);
            }

            // The result is discarded; only the call itself is made here.
            _ = QuestMapLayout.For(quest);
            var pieces = new List<QuestSceneryPiece>();
            foreach (var piece in landscape.Pieces)
            {
                // Headless builds keep only pieces with collision.
                if (headless && !piece.Collision)
                {
                    continue;
                }

                // Pieces that have no prefab and produce a mesh without triangles are dropped,
                // since they would add nothing.
                if (QuestNativeAssets.PrefabFor(piece) == null &&
                    QuestSceneryMesh.Build(piece).Triangles.Length == 0)
                {
                    continue;
                }

                pieces.Add(piece);
            }

            return (landscape, pieces);
        }

        /// <summary>
        /// room must already exist; this method fills in its root, blueprint, bounds and floor
        /// cells and registers it with the scene.
        /// </summary>
        internal void CreateRoom()
        {
            var rootObject = new GameObject("Ashvein authored location " + landscape.Quest);
            rootObject.transform.SetParent(scene._root.transform, false);
            room.Root = rootObject.transform;
            room.Blueprint = RiftRoomBlueprints.Build(
                "Beyond_Rift_Room_EntrySanctum",
                RiftSocket.Nowhere);
            // The bounds are centred on the landscape midpoint at height 12. They are 40 units
            // wider on X and Z than the landscape, 20 on each side, and 150 tall.
            var (minX, maxX, minZ, maxZ) = landscape.Bounds;
            room.Bounds = new Bounds(
                scene.Origin + new Vector3(
                    (minX + maxX) * 0.5F,
                    12F,
                    (minZ + maxZ) * 0.5F),
                new Vector3(
                    maxX - minX + 40F,
                    150F,
                    maxZ - minZ + 40F));
            scene._rooms.Add(room);
            // Walks the landscape in 2-unit steps and tests the centre (x + 1, z + 1) of each
            // step.
            for (var z = (int)minZ; z <= maxZ; z += 2)
            {
                for (var x = (int)minX; x <= maxX; x += 2)
                {
                    if (!landscape.Contains(x + 1, z + 1))
                    {
                        continue;
                    }

                    // Snaps to odd coordinates: x = 4 gives floor(5 / 2) × 2 + 1 = 5, and x = -3
                    // gives floor(-1) × 2 + 1 = -1.
                    room.FloorCells.Add((
                        Mathf.FloorToInt((x + 1) / 2F) * 2 + 1,
                        Mathf.FloorToInt((z + 1) / 2F) * 2 + 1));
                }
            }
        }

        internal void FinalizeRoom() => FinalizeBatches(room);

        /// <summary>
        /// Sets the counter to 1, whereas stream rooms increment it.
        /// </summary>
        internal void MarkFinished() => scene._finished = 1;
    }

    /// <summary>
    /// Adds one piece's triangle cost to the running total and registers the prefab it needs.
    /// </summary>
    private sealed class QuestPieceBudget
    {
        public QuestSceneryPiece piece;

        public QuestBuild build;

        internal void PlanPiece()
        {
            var prefabName = QuestNativeAssets.PrefabFor(piece);
            if (prefabName == null)
            {
                // Natural shapes are cached by mesh key in the scene, so repeated pieces are built
                // only once.
                var key = QuestSceneryMesh.Key(piece);
                if (!build.scene._questShapes.TryGetValue(key, out var shape))
                {
                    var mesh = QuestSceneryMesh.Build(piece);
                    shape = NaturalDescription(
                        mesh.Id,
                        mesh.Vertices,
                        mesh.Triangles,
                        mesh.UV,
                        mesh.Normals,
                        piece.Kind != QuestSceneryKind.Wall,
                        QuestRoof(piece),
                        1F);
                    build.scene._questShapes.Add(key, shape);
                }
                // Triangles are counted as index count / 3.
                build.plannedTriangles += shape.Triangles.Length / 3;
                if (piece.Kind == QuestSceneryKind.CookingTrench)
                {
                    // Cooking trenches also count their coals mesh.
                    build.plannedTriangles +=
                        QuestSceneryMesh.Build(QuestSceneryMesh.Coals(piece)).Triangles.Length / 3;
                }
            }
            else
            {
                // Prefab pieces count an upper bound rather than an exact figure.
                build.plannedTriangles += QuestNativeAssets.TriangleUpperBound(prefabName);
            }
            // The check runs after every piece, so the throw comes from the first piece that takes
            // the total past 500,000.
            if (build.plannedTriangles > 500000)
            {
                throw new InvalidOperationException(
                    "Quest scenery exceeds its reviewed static triangle budget.");
            }
            // Only prefab pieces are registered, and in headless mode only those with collision.
            if (prefabName == null ||
                (ServerPresentation.Headless && !piece.Collision))
            {
                return;
            }
            build.required.Add(prefabName);
            // The flag records whether the model is a cooking trench.
            build.models.Add((prefabName, piece.Kind == QuestSceneryKind.CookingTrench));
        }
    }

    /// <summary>
    /// Prepares one distinct (prefab, cooking) model on the scene's scenery.
    /// </summary>
    private sealed class QuestModelPreparation
    {
        public (string PrefabName, bool Cooking) source;

        public QuestBuild build;

        internal void Prepare() => build.scene._scenery.PrepareQuestModel(source.PrefabName,
            source.Cooking);
    }


    /// <summary>
    /// Reads the stone paint, then prepares texture data for the quest surfaces. ReadPaint must run
    /// before Upload, or stonePaint is still null.
    /// </summary>
    private sealed class QuestStoneUpload
    {
        public byte[] stonePaint;

        public QuestBuild build;

        internal void ReadPaint()
        {
            stonePaint = ReadQuestStone();
            // Collects the distinct material families of non-prefab pieces, leaving out masonry.
            var surfaces = new HashSet<string>(StringComparer.Ordinal);
            foreach (var piece in build.pieces)
            {
                if (QuestNativeAssets.PrefabFor(piece) != null)
                {
                    continue;
                }

                var family = QuestSceneryMesh.MaterialFamily(piece);
                if (family != "masonry")
                {
                    surfaces.Add(family);
                }
            }

            foreach (var surface in surfaces)
            {
                if (QuestSceneryTexture.Has(surface))
                {
                    // The RGBA data is fetched and discarded; only families that report Has are
                    // requested.
                    _ = QuestSceneryTexture.Rgba(surface);
                }
            }
        }

        internal void Upload() => build.scene.UploadQuestStone(stonePaint);
    }

    /// <summary>
    /// Creates the texture for one surface family and registers it with the scene.
    /// </summary>
    private sealed class QuestTextureUpload
    {
        public string surface;

        public QuestStoneUpload stone;

        internal void Create()
        {
            // 256×256 RGBA32 with a mip chain. The false final argument makes it an sRGB texture
            // rather than a linear one.
            var texture = new Texture2D(256, 256, TextureFormat.RGBA32, true, false)
            {
                name = "Ashvein original " + surface,
            };
            texture.wrapMode = TextureWrapMode.Repeat;
            texture.filterMode = FilterMode.Trilinear;
            texture.anisoLevel = 2;
            // The texture is registered before its pixels are filled. Dictionary.Add throws if the
            // surface is already present.
            stone.build.scene._questTextures.Add(surface, texture);
            var rgba = QuestSceneryTexture.Rgba(surface);
            // Level 0 needs 256 × 256 × 4 = 262,144 bytes from Rgba.
            texture.SetPixelData(rgba, 0);
            // Rebuilds the mipmaps and releases the CPU copy, so pixels cannot be read or changed
            // afterwards.
            texture.Apply(true, true);
        }
    }

    /// <summary>
    /// Placement state for one quest piece. The build steps use room, shape, at and rotation.
    /// </summary>
    private sealed class QuestPiecePlacement
    {
        public string prefab;

        public Vector3 at;

        public QuestSceneryPiece piece;

        public NaturalShape shape;

        public Quaternion rotation;

        public QuestBuild build;

        internal void ResolveShape()
        {
            var key = QuestSceneryMesh.Key(piece);
            // Reuses the cached shape when one exists; otherwise builds it with the same arguments
            // PlanPiece uses and stores it.
            if (!build.scene._questShapes.TryGetValue(key, out shape))
            {
                var mesh = QuestSceneryMesh.Build(piece);
                shape = NaturalDescription(
                    mesh.Id,
                    mesh.Vertices,
                    mesh.Triangles,
                    mesh.UV,
                    mesh.Normals,
                    piece.Kind != QuestSceneryKind.Wall,
                    QuestRoof(piece),
                    1F);
                build.scene._questShapes.Add(mesh.Id, shape);
            }
        }

        internal void BuildCageGate() => build.scene.BuildQuestCageGate(build.room, piece);

        internal void PlaceSurface() => build.scene.QuestSurface(build.room, shape, piece, at, rotation);

        /// <summary>
        /// Adds the collision version of the same shape at the same pose.
        /// </summary>
        internal void PlaceCollision() => build.scene.NaturalSurface(
            build.room,
            shape,
            true,
            at,
            rotation);

        internal void PlaceFixture() => build.scene.QuestFixture(build.room, piece, false);
    }

    /// <summary>
    /// Places a prefab model for a quest piece. AddFixture must follow Place, because it passes on
    /// the flame that Place returned.
    /// </summary>
    private sealed class QuestModelPlacement
    {
        public ParticleSystem flame;

        public QuestPiecePlacement placement;

        internal void Place()
        {
            // Passes the piece's width, height and depth as the size and its yaw as the rotation.
            // The cooking flag decides whether a flame is returned.
            var instance = placement.build.scene._scenery.PlaceQuestModel(
                placement.build.room.Root,
                placement.prefab,
                placement.at,
                new Vector3(placement.piece.Width, placement.piece.Height, placement.piece.Depth),
                placement.piece.Yaw,
                placement.piece.Collision,
                placement.piece.Kind == QuestSceneryKind.CookingTrench,
                out flame);
            instance.name = "Quest " + placement.prefab + " at " + placement.piece.X + "," + placement.piece.Z;
            // Roof models register every renderer beneath them, inactive ones included, as ceiling
            // renderers.
            if (QuestRoof(placement.piece))
            {
                placement.build.room.CeilingRenderers.AddRange(
                    instance.GetComponentsInChildren<Renderer>(true));
            }
            placement.build.scene._placed++;
        }

        internal void AddFixture() => placement.build.scene.QuestFixture(
            placement.build.room,
            placement.piece,
            true,
            flame);
    }

    /// <summary>
    /// Builds one invisible box that keeps players from leaving along a walkable edge.
    /// </summary>
    private sealed class QuestBarrierPlacement
    {
        public QuestBoundaryBarrier barrier;

        public QuestBuild build;

        internal void Place()
        {
            // Putting it on static_solid makes later route and barrier probes, which use that
            // mask, detect it.
            var barrierObject = new GameObject("Quest walkable edge boundary")
            {
                layer = LayerMask.NameToLayer("static_solid"),
            };
            barrierObject.transform.SetParent(build.room.Root, false);
            // Centred between Bottom and Top; Bottom 0 and Top 20 give a centre of 10 and a height
            // of 20.
            barrierObject.transform.localPosition = new Vector3(
                barrier.X,
                (barrier.Bottom + barrier.Top) * 0.5F,
                barrier.Z);
            barrierObject.transform.localRotation = Quaternion.Euler(0F, barrier.Yaw, 0F);
            var collider = barrierObject.AddComponent<BoxCollider>();
            collider.size = new Vector3(barrier.Width, barrier.Top - barrier.Bottom, barrier.Depth);
            // Kept so QuestBarrierCheck can test each box.
            build.escapeColliders.Add(collider);
        }
    }

    /// <summary>
    /// Confirms a barrier box is live and actually blocks movement across it.
    /// </summary>
    private sealed class QuestBarrierCheck
    {
        public BoxCollider collider;

        internal void Validate()
        {
            // The box must be enabled, solid, active in the hierarchy and on the static_solid
            // layer.
            if (!collider.enabled || collider.isTrigger || !collider.gameObject.activeInHierarchy
                || collider.gameObject.layer != LayerMask.NameToLayer("static_solid"))
            {
                throw new InvalidOperationException("Quest edge collision is inactive.");
            }
            // Probes at heights 1, 3 and 15, so the box must reach at least 15 units up.
            foreach (var y in new[] { 1F, 3F, 15F })
            {
                // Subtracting localPosition.y moves the probe from the box centre to y in the
                // parent's frame, assuming no scale. A centre at 10 with y = 1 means an offset of
                // -9.
                var probe = collider.transform.TransformPoint(
                    new Vector3(0F, y - collider.transform.localPosition.y, 0F));
                var lateral = collider.transform.right;
                // The ray starts 2 units to one side and runs 4 units along the box's right axis.
                // Collider.Raycast tests only this box.
                if (!collider.Raycast(new Ray(probe - lateral * 2F, lateral), out _, 4F))
                {
                    throw new InvalidOperationException("Quest edge collision failed its native crossing probe.");
                }
            }
        }
    }

    /// <summary>
    /// Checks that one route point has level floor under it and standing room above it.
    /// </summary>
    private sealed class QuestRouteCheck
    {
        public (float X, float Z) p;

        public QuestBuild build;

        internal void Validate()
        {
            // Uses the landscape floor height at the point, converted from room space to world
            // space.
            var q = build.room.Root.TransformPoint(
                new Vector3(
                    p.X,
                    build.landscape.FloorHeight(p.X, p.Z),
                    p.Z));
            // The ray starts 0.5 above the floor and travels 1 unit down, so the floor must lie
            // within 0.5 of the expected height.
            if (!Physics.Raycast(
                    q + Vector3.up * (0.5F),
                    Vector3.down,
                    out var floor,
                    1F,
                    LayerMask.GetMask("static_solid"),
                    QueryTriggerInteraction.Ignore)
                || !floor.transform.IsChildOf(build.room.Root)
                || floor.normal.y < 0.9F)
            {
                throw new InvalidOperationException(
                    "Quest route has no supported stone surface at " + p.X + "," + p.Z);
            }
            // The radius 0.4 capsule covers 0.25 to 2.1 units above the floor.
            var hits = Physics.OverlapCapsuleNonAlloc(
                q + Vector3.up * (0.65F),
                q + Vector3.up * (1.7F),
                0.4F,
                build.scene._clearanceHits,
                LayerMask.GetMask("static_solid"),
                QueryTriggerInteraction.Ignore);
            var blockers = 0;
            for (var i = 0; i < hits; i++)
            {
                var hit = build.scene._clearanceHits[i];
                // Empty slots and colliders owned by the forge barrier do not count as blockers.
                if (hit != null && build.scene._questForgeBarrier?.OwnsCollider(hit) != true)
                {
                    blockers++;
                }
            }
            if (blockers != 0)
            {
                var owner = build.scene._clearanceHits[0].transform;
                // Climbs to the object directly under the room root, so the message names a
                // top-level piece.
                while (owner.parent != null && owner.parent != build.room.Root)
                {
                    owner = owner.parent;
                }
                throw new InvalidOperationException(
                    "Quest walking route is blocked at " + p.X + "," + p.Z + " by " + owner.name);
            }
        }
    }

    /// <summary>
    /// State for building one streamed room. CreateRoom must run before FinalizeRoom, Validate and
    /// MarkFinished.
    /// </summary>
    private sealed class StreamRoomBuild
    {
        public RiftSocket openings;

        public RiftRoom layout;

        public Room room;

        public RiftNativeScene scene;

        public EndlessRiftStreamRoom descriptor;

        internal void CreateRoom()
        {
            // Undoes the room's rotation so the blueprint is built in the prefab's own
            // orientation. QuarterTurns 1 rotates by 3, and QuarterTurns 0 by (4 - 0) % 4 = 0.
            var nativeOpenings = RiftRoomCatalogue.Rotate(openings, (4 - layout.QuarterTurns) % 4);
            room.Blueprint = scene._session.Blueprint(layout.Prefab, nativeOpenings);
            var roomObject = new GameObject(layout.Prefab);
            roomObject.transform.SetParent(scene._root.transform, false);
            // Rooms lie on a 72-unit grid: X = 2, Z = -1 gives (144, 0, -72).
            roomObject.transform.localPosition = new Vector3(
                layout.X * 72,
                0F,
                layout.Z * 72);
            roomObject.transform.localRotation = Quaternion.Euler(0F, 90F * layout.QuarterTurns, 0F);
            room.Root = roomObject.transform;
            // Uses the world position after the local placement. The box is 72×72 and 10 taller
            // than the ceiling, centred at half the ceiling height.
            room.Bounds = new Bounds(
                roomObject.transform.position + Vector3.up * (room.Blueprint.CeilingHeight / 2F),
                new Vector3(72F, room.Blueprint.CeilingHeight + 10F, 72F));
            if (room.Blueprint.Natural != null)
            {
                // Only natural rooms get an outline, opened at the blueprint's sockets and door
                // width.
                room.VisibleOutline = RiftNaturalOutline.For(
                        room.Blueprint.Template.NaturalIndex,
                        room.Blueprint.Template.Category == RiftRoomCategory.EndlessClearTransition)
                    .WithSockets(room.Blueprint.Openings, room.Blueprint.DoorWidth);
            }
            foreach (var floorTile in room.Blueprint.Floor)
            {
                // Timber tiles are left out of FloorCells.
                if (floorTile.Timber)
                {
                    continue;
                }

                room.FloorCells.Add((floorTile.X, floorTile.Z));
            }
            scene._rooms.Add(room);
        }

        internal void FinalizeRoom() => FinalizeBatches(room);

        internal void Validate() => scene.ValidateStreamRoom(room);

        /// <summary>
        /// Increments the counter, unlike the quest build, which sets it to 1.
        /// </summary>
        internal void MarkFinished() => scene._finished++;
    }
    /// <summary>
    /// Plans the rooms around a streamed room and builds their blueprints one step at a time.
    /// </summary>
    private sealed class StreamScreenBuild
    {
        public RiftPlan neighbours;

        public Dictionary<int, RiftRoomBlueprint> blueprints;

        public StreamRoomBuild stream;

        /// <summary>
        /// Seeded from the plan and the room's id, so the same inputs give the same neighbourhood.
        /// </summary>
        internal void PlanNeighbourhood() => neighbours = EndlessRiftStreamPlanner.ScreenNeighbourhood(
            stream.scene.Plan.EndlessSeed,
            stream.scene.Plan.Request,
            stream.descriptor.Id);

        /// <summary>
        /// Lazy: each yielded action adds one blueprint when it is invoked. PlanNeighbourhood must
        /// run first, and blueprints must be non-null.
        /// </summary>
        internal IEnumerable<Action> BlueprintSteps()
        {
            foreach (var source in neighbours.Rooms)
            {
                // Index 0 reuses the streamed room's blueprint, and the others are built with no
                // openings. A repeated index makes Add throw.
                yield return () => blueprints.Add(
                    source.Index,
                    source.Index == 0
                        ? stream.room.Blueprint
                        : stream.scene._session.Blueprint(source.Prefab, RiftSocket.Nowhere));
            }
        }
    }

    private sealed partial class SurfaceBuild
    {
        /// <summary>
        /// Geometry buffers and target room for one surface build.
        /// </summary>
        public List<Vector3> vertices;

        public List<int> triangles;

        public RiftNativeScene scene;

        public Room room;
    }
}
