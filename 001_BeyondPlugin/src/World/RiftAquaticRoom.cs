/*
 * Tracks live water-bearing rift rooms in a shared static registry and answers water queries for
 * them. Bind with live set adds a room to the registry, and Close or OnDisable removes it. For
 * matches a networked record to a registered room by run, layout, room index and the position of
 * the room's walk space. WaterAt and NearestWater convert between world space and the room's local
 * space to read its aquatic layout.
 */
using System.Collections.Generic;
using Beyond.Core;
using UnityEngine;

namespace Beyond.Plugin.World;

internal sealed class RiftAquaticRoom : MonoBehaviour
{
    internal const string LayoutKey = "mellarel.beyond.rift.layout";
    internal const string RoomKey = "mellarel.beyond.rift.room";

    /// <summary>
    /// Shared by every instance; only rooms bound with live set are in it, and each stays until
    /// Close runs.
    /// </summary>
    private static readonly List<RiftAquaticRoom> Owned = new List<RiftAquaticRoom>();

    internal RiftRoomBlueprint Blueprint;
    /// <summary>
    /// Bind does not set this, and For ignores a room unless Run is exactly 32 characters long.
    /// </summary>
    internal string Run = "";
    private string _layout = "";
    private int _room;
    private bool _registered;

    internal void Bind(RiftRoomBlueprint blueprint, string layout, int room, bool live)
    {
        Blueprint = blueprint;
        _layout = layout;
        _room = room;
        if (live)
        {
            Owned.Add(this);
            _registered = true;
        }
    }

    internal bool HasLayout(string layout)
    {
        return _layout == layout;
    }

    internal void Close()
    {
        // Guarding on the flag makes repeated Close calls, such as Close followed by OnDisable,
        // remove the room only once.
        if (_registered)
        {
            Owned.Remove(this);
            _registered = false;
        }
    }

    private void OnDisable()
    {
        Close();
    }

    internal static RiftAquaticRoom For(ZDO record)
    {
        string layout = record.GetString(LayoutKey, "");
        int room = record.GetInt(RoomKey, -1);
        int slot = record.GetInt("mellarel.beyond.rift.slot", -1);
        // Only slots 0 to 3 are accepted, along with a non-negative room and a 64-character
        // layout; anything else, including missing keys that read back as defaults, yields null.
        if (slot < 0 || slot >= 4 || room < 0 || layout.Length != 64)
        {
            return null;
        }
        // The first registered room that passes every test wins; when none does, the result is
        // null.
        foreach (RiftAquaticRoom candidate in Owned)
        {
            if (candidate != null
                && candidate.Run == record.GetString("mellarel.beyond.rift.run", "")
                && candidate.Run.Length == 32
                && candidate._layout == layout
                && candidate._room == room
                && RiftWalkSpace.Contains(slot, candidate.transform.position.x, candidate.transform.position.y, candidate.transform.position.z))
            {
                return candidate;
            }
        }
        return null;
    }

    internal bool WaterAt(Vector3 world, float radius, float depth, out float level)
    {
        level = 0f;
        Vector3 local = transform.InverseTransformPoint(world);
        RiftAquaticLayout aquatic = Blueprint.Aquatic;
        // The point must lie inside the layout for the given radius and depth and also have a
        // water height there; otherwise level stays 0 and the result is false.
        if (aquatic is null || !aquatic.Contains(local.x, local.z, radius, depth) || !aquatic.TryWater(local.x, local.z, out float water))
        {
            return false;
        }
        // Water height is local, so it goes back through the transform. For example, with an
        // unrotated, unscaled room at y = 10, a local height of 1.5 gives a level of 11.5.
        level = transform.TransformPoint(new Vector3(local.x, water, local.z)).y;
        return true;
    }

    internal Vector3 NearestWater(Vector3 world)
    {
        Vector3 nearest = world;
        float best = float.MaxValue;
        foreach (RiftAquaticPool pool in Blueprint.Aquatic.Pools)
        {
            // Each candidate sits 0.3 below its pool's surface in local space. Squared distance
            // keeps the ordering without a square root; with no pools, the input point comes back
            // unchanged.
            Vector3 point = transform.TransformPoint(new Vector3(pool.X, pool.Level - 0.3f, pool.Z));
            float distance = (point - world).sqrMagnitude;
            if (distance < best)
            {
                best = distance;
                nearest = point;
            }
        }
        return nearest;
    }
}
