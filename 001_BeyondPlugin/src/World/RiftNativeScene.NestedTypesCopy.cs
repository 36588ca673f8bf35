/*
 * Holds the data types used to build Rift rooms and the helpers that test where things can be
 * placed in a built room. A ModuleGroup wraps one model Room, replays Recipe entries into it
 * through the scene, and then records which of its renderers belong to the ceiling. RoomModule
 * keys its recipes by RecipeKey, so each distinct placement is stored once. PlacementProbe is
 * passed by reference through OnFloor, ProbeFooting and AddFooting, which share the room,
 * blueprint and a running footing height range. WalkingRoom switches a room's lights and flames,
 * and EnsureClearance throws when solid geometry fills a standing capsule.
 */
using System;
using System.Collections.Generic;
using Beyond.Core;
using BepInEx.Configuration;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace Beyond.Plugin.World;

internal sealed partial class RiftNativeScene : IDisposable
{
    internal static readonly Vector3 InspectionOrigin = new Vector3(0f, 12000f, 0f);
    /// <summary>
    /// Four corners of a 2.8 by 1.2 rectangle centred on the origin at ground height.
    /// </summary>
    private static readonly Vector3[] TraderFootprint =
    {
        new Vector3(-1.4f, 0f, -0.6f),
        new Vector3(1.4f, 0f, -0.6f),
        new Vector3(-1.4f, 0f, 0.6f),
        new Vector3(1.4f, 0f, 0.6f),
    };
    /// <summary>
    /// Pending gathers instance transforms while pieces are added, and Matrices starts as an empty
    /// array rather than null.
    /// </summary>
    internal sealed class Batch
    {
        internal NativeScenery.LandscapePart Part;
        internal bool Ceiling;
        internal readonly List<Matrix4x4> Pending = new();
        internal Matrix4x4[] Matrices = Array.Empty<Matrix4x4>();
    }

    internal sealed class Room
    {
        internal RiftRoomBlueprint Blueprint;
        internal Transform Root;
        internal Bounds Bounds;
        internal RiftNaturalOutline VisibleOutline;
        internal RiftConnectorLayout Connector;
        /// <summary>
        /// Pieces that differ in mesh, material, color, ceiling flag or paint go into separate
        /// batches.
        /// </summary>
        internal readonly Dictionary<(Mesh Mesh, Material Material, int Color, bool Ceiling, ushort Paint), Batch> Batches = new();
        internal readonly List<Light> Lights = new();
        internal readonly List<Renderer> CeilingRenderers = new();
        internal readonly List<ParticleSystem> Flames = new();
        /// <summary>
        /// Keys are odd cell centres on a 2-unit grid, matching the rounding in OnFloor.
        /// </summary>
        internal readonly HashSet<(int X, int Z)> FloorCells = new();
    }

    internal sealed class RoomModule
    {
        internal string Prefab = "";
        internal readonly Dictionary<RiftSocket, RiftRoomBlueprint> Blueprints = new();
        internal readonly List<ModuleGroup> Groups = new();
        internal readonly Dictionary<RecipeKey, Recipe> Recipes = new();
    }

    internal sealed class ModuleGroup
    {
        internal ushort Variants;
        internal int Pieces;
        internal int ObjectRecipes;
        internal Transform Root;
        internal int[] RoofRendererIndices = Array.Empty<int>();
        private Room _model;

        /// <summary>
        /// This must run before Build or Finish, because it creates the model room that both of
        /// them use.
        /// </summary>
        internal void Initialize(Transform parent, ushort variants, RiftRoomBlueprint blueprint)
        {
            Variants = variants;
            var group = new GameObject("Immutable Rift room group " + variants);
            group.transform.SetParent(parent, false);
            Root = group.transform;
            _model = new Room { Root = Root, Blueprint = blueprint };
        }

        /// <summary>
        /// Only the Piece kind counts as a piece, and every other kind raises ObjectRecipes.
        /// </summary>
        internal void Build(RiftNativeScene builder, Recipe recipe)
        {
            recipe.Build(builder, _model);
            if (recipe.Kind == RecipeKind.Piece) Pieces++;
            else ObjectRecipes++;
        }

        /// <summary>
        /// The indices point into the GetComponentsInChildren array, which includes inactive
        /// objects, so they stay valid only while the child order under Root is unchanged.
        /// </summary>
        internal void Finish()
        {
            FinalizeBatches(_model);
            var renderers = Root.GetComponentsInChildren<Renderer>(true);
            var ceiling = new HashSet<Renderer>(_model.CeilingRenderers);
            var indices = new List<int>();
            for (var i = 0; i < renderers.Length; i++) if (ceiling.Contains(renderers[i])) indices.Add(i);
            RoofRendererIndices = indices.ToArray();
        }

        internal Dictionary<(Mesh Mesh, Material Material, int Color, bool Ceiling, ushort Paint), Batch> Batches =>
            _model.Batches;
    }

    /// <summary>
    /// Vector3 and Quaternion are compared exactly, so two placements that differ by any float
    /// amount give different keys.
    /// </summary>
    internal readonly struct RecipeKey : IEquatable<RecipeKey>
    {
        private readonly RecipeKind _kind;
        private readonly string _id;
        private readonly Vector3 _at;
        private readonly Vector3 _size;
        private readonly Quaternion _rotation;
        private readonly bool _ceiling;

        internal RecipeKey(RecipeKind kind, string id, Vector3 at, Vector3 size, Quaternion rotation,
            bool ceiling = false)
        {
            _kind = kind;
            _id = id;
            _at = at;
            _size = size;
            _rotation = rotation;
            _ceiling = ceiling;
        }

        public bool Equals(RecipeKey other) => _kind == other._kind && _id == other._id && _at.Equals(other._at) &&
                                               _size.Equals(other._size) && _rotation.Equals(other._rotation) &&
                                               _ceiling == other._ceiling;

        public override bool Equals(object obj) => obj is RecipeKey key && Equals(key);

        /// <summary>
        /// Each field is combined with a 397 multiplier, and unchecked lets the sum wrap on
        /// overflow; _id must not be null for StringComparer.Ordinal to hash it.
        /// </summary>
        public override int GetHashCode() => unchecked(
            (((((byte)_kind * 397 + StringComparer.Ordinal.GetHashCode(_id)) * 397 + _at.GetHashCode()) * 397 +
              _size.GetHashCode()) * 397 + _rotation.GetHashCode()) * 397 + (_ceiling ? 1 : 0));
    }

    internal sealed class Recipe
    {
        internal string Id = "";
        internal RecipeKind Kind;
        internal Vector3 At;
        internal Vector3 Size;
        internal Quaternion Rotation;
        internal bool Ceiling;
        internal ushort Variants;
        internal RiftDressing Dressing;
        internal NaturalShape Natural;
        internal Vector3[] Vertices = Array.Empty<Vector3>();
        internal int[] Triangles = Array.Empty<int>();

        /// <summary>
        /// Support needs only the room's root transform, both natural kinds call the same method
        /// with the collision flag set differently, and a kind not listed builds nothing.
        /// </summary>
        internal void Build(RiftNativeScene scene, Room room)
        {
            switch (Kind)
            {
                case RecipeKind.Piece:
                    scene.Piece(room, Id, At, Rotation, Size, Ceiling);
                    break;
                case RecipeKind.Support:
                    scene.Support(room.Root, Id, At, Size, Rotation);
                    break;
                case RecipeKind.Detail:
                    scene.Detail(room, Dressing);
                    break;
                case RecipeKind.Terrace:
                    scene.Terrace(room, Vertices, Triangles);
                    break;
                case RecipeKind.NaturalSurface:
                    scene.NaturalSurface(room, Natural, false, At, Rotation);
                    break;
                case RecipeKind.NaturalCollision:
                    scene.NaturalSurface(room, Natural, true, At, Rotation);
                    break;
            }
        }
    }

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

    private sealed class ScreenSurface
    {
        internal RiftStoneRoomSurface Source;
        internal IReadOnlyList<(RiftStoneRoomSurface Surface, bool Arm)> Visuals;
    }

    private sealed class ScreenDescription
    {
        internal int RoomIndex;
        internal readonly List<ScreenSurface> Surfaces = new();
        internal float TopHeight;
        /// <summary>
        /// The tuple order is X, Z, Y, not the usual X, Y, Z.
        /// </summary>
        internal (float X, float Z, float Y) Min;
        internal (float X, float Z, float Y) Max;
    }

    private sealed class StreamDoor
    {
        internal Room Model;
        internal bool Closed = true;
    }

    /// <summary>
    /// footLow and footHigh are a running range that each accepted footing widens.
    /// </summary>
    private struct PlacementProbe
    {
        internal Room room;
        internal RiftRoomBlueprint blueprint;
        internal Vector3 proposed;
        internal Quaternion rotation;
        internal int mask;
        internal float footLow;
        internal float footHigh;
    }

    /// <summary>
    /// The three-argument Color constructor sets alpha to 1.
    /// </summary>
    internal static Color ToColor((float R, float G, float B) value) => new Color(value.R, value.G, value.B);

    /// <summary>
    /// An index out of range is ignored. When active, at most the first four non-null lights turn
    /// on; the counter grows only when active is true, because &amp;&amp; stops before walkable++
    /// otherwise. Flames are played or stopped and cleared together with their children.
    /// </summary>
    private void WalkingRoom(int index, bool active)
    {
        if (index < 0 || index >= _rooms.Count) return;
        var walkable = 0;
        foreach (var light in _rooms[index].Lights)
            if (light != null) light.enabled = active && walkable++ < 4;
        foreach (var flame in _rooms[index].Flames)
        {
            if (flame == null) continue;
            if (active) flame.Play(true);
            else flame.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        }
    }

    /// <summary>
    /// The point snaps to its 2-unit cell: px 3.7 gives FloorToInt(1.85)=1 and so cell 3, while px
    /// -0.5 gives -1 and so cell -1. A room with no outline passes the outline test, and a point
    /// within 0.15 of the outline also passes.
    /// </summary>
    private static bool OnFloor(float px, float pz, ref PlacementProbe probe)
    {
        var cellX = Mathf.FloorToInt(px / 2f) * 2 + 1;
        var cellZ = Mathf.FloorToInt(pz / 2f) * 2 + 1;
        return probe.room.FloorCells.Contains((cellX, cellZ)) &&
               (probe.room.VisibleOutline?.Contains(px, pz, 0.15f) ?? true);
    }

    /// <summary>
    /// The ray starts 1 unit above the rotated offset and reaches 2 units down, so it finds ground
    /// within 1 unit either side of the proposed height. It rejects rigidbody hits, slopes steeper
    /// than a normal y of 0.8 (about 37 degrees) and hits outside the room. A valid hit must lie
    /// within 0.025 of the natural surface height, or of 0 when the blueprint has none.
    /// </summary>
    private static bool ProbeFooting(Vector3 offset, out RaycastHit hit, ref PlacementProbe probe)
    {
        if (!Physics.Raycast(probe.proposed + probe.rotation * offset + Vector3.up, Vector3.down, out hit, 2f,
                probe.mask, QueryTriggerInteraction.Ignore) || hit.rigidbody != null || hit.normal.y < 0.8f ||
            !hit.transform.IsChildOf(probe.room.Root)) return false;
        var local = probe.room.Root.InverseTransformPoint(hit.point);
        if (probe.blueprint.Natural != null && !probe.blueprint.Natural.Contains(local.x, local.z)) return false;
        var expected = probe.blueprint.Natural?.HeightAt(local.x, local.z) ?? 0f;
        return Mathf.Abs(local.y - expected) <= 0.025f;
    }

    /// <summary>
    /// Fails when all footings found so far span more than 0.2 in height; hits at 0.05 and 0.3
    /// differ by 0.25 and fail.
    /// </summary>
    private static bool AddFooting(Vector3 offset, ref PlacementProbe probe)
    {
        if (!ProbeFooting(offset, out var hit, ref probe)) return false;
        probe.footLow = Mathf.Min(probe.footLow, hit.point.y);
        probe.footHigh = Mathf.Max(probe.footHigh, hit.point.y);
        return probe.footHigh - probe.footLow <= 0.2f;
    }

    /// <summary>
    /// Sides 0 to 7 sit at 22.5 degrees plus 45 degrees per side. Dividing by cos(22.5°) makes them
    /// the corners of an octagon whose edges touch an ellipse with half-widths 0.1625 in X and
    /// 0.2125 in Z; side 0 gives about (0.1625, 0, 0.088).
    /// </summary>
    internal static Vector3 RimOffset(int side)
    {
        var angle = (side + 0.5f) * Mathf.PI / 4f;
        var normalize = Mathf.Cos(Mathf.PI / 8f);
        return new Vector3(Mathf.Cos(angle) / normalize * 0.1625f, 0f,
            Mathf.Sin(angle) / normalize * 0.2125f);
    }

    /// <summary>
    /// The capsule starts 0.2 above the local point, and with the defaults its sphere centres sit
    /// at 0.65 and 1.75, so it fills from 0.2 to 2.2. Only the first hit's name goes into the
    /// exception message.
    /// </summary>
    private void EnsureClearance(Room room, string label, Vector3 local, float radius = 0.45f, float height = 2f)
    {
        var feet = room.Root.TransformPoint(local + Vector3.up * 0.2f);
        if (Physics.OverlapCapsuleNonAlloc(feet + Vector3.up * radius,
                feet + Vector3.up * (height - radius), radius, _clearanceHits,
                LayerMask.GetMask("static_solid"), QueryTriggerInteraction.Ignore) > 0)
            throw new InvalidOperationException("Streamed Rift clearance blocked: " + room.Root.name + "; " +
                                                label + "; " + _clearanceHits[0].name);
    }
}
