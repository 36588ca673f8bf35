/*
 * Finds and checks placement points inside a streamed rift scene, and builds the scene for one
 * streamed room or for the passage joining two rooms. Shrine, supply-chest and trader spots come
 * from numbered candidates. Each candidate passes cheap room-local layout tests first, then
 * world-space raycasts and overlap queries, and is dropped on the first failure. Construction
 * turns a lazy sequence of Action steps into PreparationWork, so objects appear over several later
 * calls. Other members handle closable streaming doorways, point containment and the set of rooms
 * whose walking lights are on.
 */
using System;
using System.Collections.Generic;
using Beyond.Core;
using UnityEngine;

namespace Beyond.Plugin.World;

internal sealed partial class RiftNativeScene : IDisposable
{
    /// <summary>
    /// Candidates run from 0 to 31. Room-local rules are checked first: raised floors, the arena,
    /// arrival pads, enemy pads and Terrain samples. Only then come world raycasts and overlap
    /// queries, which cost more. On success the point's height is the lowest foot hit.
    /// </summary>
    internal bool TryShrinePoint(int index, uint seed, long roomId, int candidate,
        out Vector3 position)
    {
        // Builds eight rim points at odd multiples of pi/8. Dividing by cos(pi/8) makes the
        // octagon's edges, not only its corners, reach the 0.1625 by 0.2125 ellipse. For side 0, a
        // = pi/8, giving x = 0.1625 and z = tan(22.5°)·0.2125 ≈ 0.088.
        static Vector3 FootRim(int side)
        {
            float a = ((float)side + 0.5f) * (float)Math.PI / 4f;
            float compensation = Mathf.Cos((float)Math.PI / 8f);
            return new Vector3(Mathf.Cos(a) / compensation * 0.1625f,
                0f, Mathf.Sin(a) / compensation * 0.2125f);
        }
        position = default;
        // A room index or candidate out of range fails before any list or physics access.
        if (!Ready || index < 0 || index >= _rooms.Count || candidate < 0 ||
            candidate >= 32)
            return false;
        Room room = _rooms[index];
        RiftRoomBlueprint b = room.Blueprint;
        (float lx, float lz) = RiftShrineRules.Candidate(seed, roomId, candidate);
        // All remaining tests use the seeded local candidate (lx, lz), so the same seed, room and
        // candidate always test the same spot.
        if (!RiftShrinePlacement.ClearsRaisedFloors(b.Floor, lx, lz))
            return false;
        float radialForArenaTest = Mathf.Sqrt(lx * lx + lz * lz);
        // Rejects points in the two strips near the local axes and anything inside the boss clear
        // radius plus a 0.65 margin.
        if (Mathf.Abs(lx) < 5.6749997f ||
            Mathf.Abs(lz) < 5.775f ||
            radialForArenaTest < b.BossClearRadius + 0.65f) return false;
        // Squared distances avoid a square root; the point must stay at least 1.6 from every
        // arrival pad.
        foreach ((float ax, float az) in RiftRoomBlueprints.ArrivalPads)
        {
            Vector2 delta = new(lx - ax, lz - az);
            if (delta.sqrMagnitude < 1.6f * 1.6f) return false;
        }
        foreach (RiftBattlePad pad in b.Enemies)
        {
            // Each enemy pad reserves its largest body radius plus 0.65.
            float reserved = pad.MaximumBodyRadius + 0.65f;
            Vector2 delta = new(lx - pad.X, lz - pad.Z);
            if (delta.sqrMagnitude < reserved * reserved) return false;
        }
        // All four corners of a ±0.375 by ±0.475 footprint must pass Terrain.
        foreach (float x in new[] { -0.375f, 0.375f })
        foreach (float z in new[] { -0.47500002f, 0.47500002f })
        {
            if (!Terrain(lx + x, lz + z, room)) return false;
        }
        // A 0.8-wide square centred 1.1 ahead in local +z must also pass Terrain; the
        // route-support raycasts further down check the same area.
        foreach (float x in new[] { -0.4f, 0.4f })
        foreach (float z in new[] { -0.4f, 0.4f })
            if (!Terrain(lx + x, lz + 1.1f + z, room)) return false;
        // Raises the point 0.05 above the natural height field, or above 0 in built rooms, before
        // converting it to world space.
        Vector3 proposed = room.Root.TransformPoint(new Vector3(lx,
            (b.Natural?.HeightAt(lx, lz) ?? 0f) + 0.05f, lz));
        // The entry reference is always taken from room 0, whatever the index. Spots within 4
        // units of it horizontally are rejected.
        Vector3 entry = RoomPoint(0, new Vector3(0f, 0.15f, -10f));
        Vector2 entryDelta = new(proposed.x - entry.x, proposed.z - entry.z);
        if (entryDelta.sqrMagnitude < 4f * 4f) return false;
        // Uses only the room's yaw, so the probes stay level even if the root is tilted.
        Quaternion rotation = Quaternion.Euler(0f, room.Root.eulerAngles.y, 0f);
        int mask = LayerMask.GetMask("static_solid", "piece", "Default");
        float low = float.MaxValue, high = float.MinValue;
        // Five support rays, at the centre and four corners, must all hit. The spread between
        // their highest and lowest hits may be at most 0.35.
        foreach (Vector3 rel in new[] { Vector3.zero,
            new Vector3(-0.325f, 0f, -0.425f),
            new Vector3(0.325f, 0f, -0.425f),
            new Vector3(-0.325f, 0f, 0.425f),
            new Vector3(0.325f, 0f, 0.425f) })
        {
            if (!RaySupport(rel, out RaycastHit floor, room, proposed,
                mask, rotation))
                return false;
            low = Mathf.Min(low, floor.point.y);
            high = Mathf.Max(high, floor.point.y);
        }
        if (high - low > 0.35f) return false;
        // FootAt widens footLow and footHigh with each hit. The centre plus, per side, a rim
        // corner, an edge midpoint and a half-radius point give 25 samples in all.
        float footLow = float.MaxValue, footHigh = float.MinValue;
        if (!FootAt(Vector3.zero, room, proposed, mask, rotation,
            ref footLow, ref footHigh))
            return false;
        for (int side = 0; side < 8; side++)
        {
            Vector3 a = FootRim(side), c = FootRim((side + 1) % 8);
            if (!FootAt(a, room, proposed, mask, rotation, ref footLow, ref footHigh) ||
                !FootAt((a + c) * 0.5f, room, proposed, mask, rotation,
                    ref footLow, ref footHigh) ||
                !FootAt(a * 0.5f, room, proposed, mask, rotation,
                    ref footLow, ref footHigh)) return false;
        }

        // The returned height is the lowest foot contact, so the object rests on the low side of
        // any small step.
        position = proposed;
        position.y = footLow;
        int blockerMask = mask | LayerMask.GetMask("character",
            "character_net", "character_noenv");
        // The box runs from just above the highest hit up to 2.55 above footLow. With all hits at
        // 0 it spans 0.04 to 2.55, with centre 1.295 and half-height 1.255.
        float overlapHigh = Mathf.Max(high, footHigh) + 0.04f;
        float overlapLow = footLow + 2.5f + 0.05f;
        if (Physics.CheckBox(new Vector3(position.x, (overlapHigh +
                overlapLow) * 0.5f, position.z), new Vector3(
                0.375f,
                (overlapLow - overlapHigh) * 0.5f,
                0.47500002f), rotation,
                blockerMask, QueryTriggerInteraction.Ignore)) return false;
        // The route spot 1.1 ahead must have support within 0.35 of the foot height.
        if (!RaySupport(new Vector3(0f, 0f, 1.1f), out RaycastHit routeSupport,
            room, proposed, mask, rotation) ||
            Mathf.Abs(routeSupport.point.y - footLow) > 0.35f) return false;
        // Four ring points 0.4 around the route spot must lie within 0.35 of both the route
        // support and the foot height.
        foreach (Vector3 rel in new[] { Vector3.left * 0.4f, Vector3.right * 0.4f,
            Vector3.forward * 0.4f, Vector3.back * 0.4f })
        {
            if (!RaySupport(new Vector3(0f, 0f, 1.1f) + rel,
                out RaycastHit ring, room, proposed, mask, rotation) ||
                Mathf.Abs(ring.point.y - routeSupport.point.y) > 0.35f ||
                Mathf.Abs(ring.point.y - footLow) > 0.35f) return false;
        }
        // The final test is an empty 0.4-radius capsule from 0.55 to 1.45 above the route support.
        return !Physics.CheckCapsule(routeSupport.point + Vector3.up * 0.55f,
            routeSupport.point + Vector3.up * 1.45f, 0.4f,
            blockerMask, QueryTriggerInteraction.Ignore);
    }

    /// <summary>
    /// The connection flag chooses everything: a single 0–1 link and BuildStreamConnection, or no
    /// links and BuildStreamRoom. The step enumerator is only wrapped here, so no step runs during
    /// construction.
    /// </summary>
    private RiftNativeScene(RiftPlan carrier, Vector3 origin, RiftRoom[] layout,
        RiftSocket openings, bool connection, EndlessRiftStreamRoom descriptor = null)
    {
        Plan = carrier;
        Origin = origin;
        _layout = layout;
        _links = connection ? new[] { new RiftLink(0, 1) } : System.Array.Empty<RiftLink>();
        _root = new GameObject(connection ? "Beyond streamed Rift connection" : "Beyond streamed Rift room");
        _root.transform.position = origin;
        // _assets and _scenery are read from the session acquired here; the build steps take their
        // modules and blueprints from the same session.
        _session = RiftRoomSessionCache.Acquire();
        _assets = _session.Assets;
        _scenery = _session.Scenery;
        _work = new PreparationWork((connection ? BuildStreamConnection() :
            BuildStreamRoom(openings, descriptor)).GetEnumerator());
        AttachLifetime();
    }

    /// <summary>
    /// Rewraps the descriptor's layout as room 0, the only room, and passes the descriptor's
    /// openings through.
    /// </summary>
    internal static RiftNativeScene CreateStreamRoom(RiftPlan carrier, Vector3 origin,
        EndlessRiftStreamRoom descriptor)
    {
        RiftRoom layout = descriptor.Layout;
        return new RiftNativeScene(carrier, origin, new[] { new RiftRoom(0,
            layout.X, layout.Z, layout.Prefab, layout.QuarterTurns, layout.Role) },
            descriptor.Openings, false, descriptor);
    }

    /// <summary>
    /// The two rooms become layout entries 0 and 1, which match the single RiftLink made in the
    /// constructor.
    /// </summary>
    internal static RiftNativeScene CreateStreamConnection(RiftPlan carrier,
        Vector3 origin, RiftRoom a, RiftRoom b)
    {
        return new RiftNativeScene(carrier, origin, new[] { a, b },
            RiftSocket.None, true);
    }

    /// <summary>
    /// Yields one check action per pass until the session is ready. Running it throws if the
    /// session has failed, so a load failure surfaces as an exception in the preparation work
    /// instead of an endless wait.
    /// </summary>
    private IEnumerable<Action> WaitStreamSources()
    {
        Action wait = () =>
        {
            if (_session.Failed) throw new InvalidOperationException(_session.Status);
        };
        while (!_session.Ready) yield return wait;
    }

    /// <summary>
    /// Every later step relies on the session being ready, so the wait loop comes first.
    /// </summary>
    private IEnumerable<Action> BuildStreamConnection()
    {
        foreach (Action action in WaitStreamSources()) yield return action;
        RiftRoom a = _layout[0], b = _layout[1];
        Vector3 direction = new Vector3(b.X - a.X, 0f, b.Z - a.Z);
        // Non-adjacent rooms would give no socket direction, so the build stops here.
        if (RiftRoomCatalogue.Direction(b.X - a.X, b.Z - a.Z) == RiftSocket.None)
            throw new InvalidOperationException(
                "Streamed Rift connector does not join adjacent sockets.");
        // Both edges are measured along the 72-unit room spacing from room a's origin. For
        // example, reserved half extents of 20 and 24 give a passage from 20 to 48.
        int aEdge = RiftRoomCatalogue.ByPrefab[a.Prefab].ReservedHalfExtent;
        int bEdge = 72 - RiftRoomCatalogue.ByPrefab[b.Prefab].ReservedHalfExtent;
        RiftRoomBlueprint streamedA =
            _session.Blueprint(a.Prefab, RiftSocket.None);
        RiftRoomBlueprint streamedB =
            _session.Blueprint(b.Prefab, RiftSocket.None);
        // The passage uses the taller of the two door heights.
        int height = Math.Max(streamedA.DoorHeight,
            streamedB.DoorHeight);
        RiftConnectorLayout layout = RiftConnectorLayout.Create(
            streamedA.Natural != null, streamedB.Natural != null,
            aEdge, bEdge, height,
            RiftOutdoorDressing.StyleFor(streamedA.Template.NaturalIndex) ==
                RiftOutdoorStyle.Heath,
            RiftOutdoorDressing.StyleFor(streamedB.Template.NaturalIndex) ==
                RiftOutdoorStyle.Heath,
            streamedA.Template.NaturalIndex, streamedB.Template.NaturalIndex);
        // The Room is created now, but its Root is only set when the next action runs.
        // CloneRoomSteps actions must therefore run after it, which the yield order ensures.
        var room = new Room { Connector = layout };
        yield return () =>
        {
            var go = new GameObject("Streamed Rift supported passage");
            go.transform.SetParent(_root.transform, false);
            go.transform.localPosition =
                new Vector3(a.X * 72f, 0f, a.Z * 72f);
            go.transform.localRotation = Quaternion.LookRotation(direction);
            room.Root = go.transform;
            // Adjacency gives a unit step, so direction * 36 centres the bounds halfway between
            // the rooms, with 80 by 80 footprint and 6 units of extra height.
            room.Bounds = new Bounds(go.transform.position +
                direction * 36f + Vector3.up * (height * 0.5f),
                new Vector3(80f, height + 6, 80f));
        };
        foreach (Action action in CloneRoomSteps(room, _session.Module(layout.Key), 1))
            yield return action;
        // Stone stair and shelf-alcove styles add junction surfaces sized to the door of whichever
        // room the layout starts from.
        if (layout.Style is RiftConnectorStyle.StoneStair
            or RiftConnectorStyle.StoneShelfAlcove)
        {
            RiftRoomBlueprint start = layout.StartOutdoor ? streamedB
                : streamedA;
            foreach (RiftStoneRoomSurface surface in RiftConnectorJunction.Build(
                layout, start.DoorWidth, start.DoorHeight))
            {
                foreach (Action action in NaturalSourceSteps(room, surface,
                    RiftSnowCover.ConnectorSurfaces(layout, surface)))
                    yield return action;
            }
        }
        // The passage counts as a connector only after its batches are finalized.
        yield return () =>
        {
            FinalizeBatches(room);
            _connectors.Add(room);
        };
        // Makes the new colliders visible to physics queries before any placement raycasts run.
        yield return () => Physics.SyncTransforms();
    }

    /// <summary>
    /// Builds a closed doorway on the parent's wall facing the given socket: one support collider
    /// plus a grid of wall pieces. It is registered under the world-space socket.
    /// </summary>
    private IEnumerable<Action> StreamDoorSteps(Room parent, RiftSocket socket,
        RiftSocket world)
    {
        Vector3 direction = socket switch
        {
            RiftSocket.North => Vector3.forward,
            RiftSocket.East => Vector3.right,
            RiftSocket.South => Vector3.back,
            _ => Vector3.left,
        };
        var model = new Room { Blueprint = parent.Blueprint };
        var door = new StreamDoor { Model = model };
        int width = parent.Blueprint.DoorWidth, height = parent.Blueprint.DoorHeight;
        // Natural rooms widen the doorway to at least 2·ceil(7.5) = 16.
        if (parent.Blueprint.Natural != null)
        {
            float radius = 7.5f;
            width = Math.Max(width, 2 * (int)Math.Ceiling(radius));
        }
        // Places the wall 0.25 inside the parent's half extent along the doorway's forward axis.
        float edge = parent.Blueprint.HalfExtent - 0.25f;
        yield return () =>
        {
            var go = new GameObject("Closed Rift streaming doorway " + world);
            go.transform.SetParent(parent.Root, false);
            go.transform.localRotation = Quaternion.LookRotation(direction);
            model.Root = go.transform;
            model.Bounds = parent.Bounds;
            Support(model.Root, "Safe closed streaming doorway",
                new Vector3(0f, height * 0.5f, edge),
                new Vector3(width + 1, height + 1, 1f), Quaternion.identity);
            _streamDoors.Add(world, door);
        };
        // Pieces sit every 2 units. For width 16, x runs -7, -5, … 7, giving eight columns, each
        // stacked from height 1 to height.
        for (int x = -width / 2 + 1; x < width / 2; x += 2)
            for (int y = 0; y < height; y++)
            {
                // C# for-loop variables are shared across iterations, so copies are needed or
                // every deferred action would see the final x and y.
                int xx = x, yy = y;
                yield return () => Piece(model, "stone_wall_2x1",
                    new Vector3(xx, yy + 1, edge), Quaternion.identity, Vector3.one, false);
            }
        yield return () =>
        {
            FinalizeBatches(model);
            _connectors.Add(model);
        };
    }

    /// <summary>
    /// A socket with no doorway counts as not passable.
    /// </summary>
    internal bool StreamDoorPassable(RiftSocket world)
    {
        return _streamDoors.TryGetValue(world, out StreamDoor door) && !door.Closed;
    }

    /// <summary>
    /// Does nothing before the scene is ready, for an unknown socket, or when the state is already
    /// the requested one. Closed doors are kept in _connectors and open ones are removed, so the
    /// list holds only blocking doors.
    /// </summary>
    internal void SetStreamDoorPassable(RiftSocket world, bool passable)
    {
        if (!Ready || !_streamDoors.TryGetValue(world, out StreamDoor door) ||
            door.Closed == !passable) return;
        door.Closed = !passable;
        door.Model.Root.gameObject.SetActive(!passable);
        if (passable) _connectors.Remove(door.Model);
        else _connectors.Add(door.Model);
    }

    /// <summary>
    /// Checks that stand-up spots stay usable. Entrance rooms check each arrival pad. Each open
    /// gateway is sampled across its width, 1.5 inside the half extent. Arenas check the centre and
    /// a ring.
    /// </summary>
    private void ValidateStreamRoom(Room room)
    {
        if (_layout[0].Role == RiftRoomRole.Entrance)
            foreach ((float x, float z) in RiftRoomBlueprints.ArrivalPads)
                Check("arrival", new Vector3(x, room.Blueprint.Natural?.HeightAt(x, z)
                    ?? 0f, z), 0.45f, 2f, room);
        foreach (Vector3 gateway in new[] { Vector3.forward, Vector3.right,
            Vector3.back, Vector3.left })
        {
            // A unit gateway vector cast to ints maps to one socket flag; closed sides are
            // skipped.
            RiftSocket o = RiftRoomCatalogue.Direction((int)gateway.x, (int)gateway.z);
            if (!room.Blueprint.Openings.HasFlag(o)) continue;
            Vector3 lateral = new Vector3(gateway.z, 0f, -gateway.x);
            // Samples every 2 units across the door, starting 1 in from the edge. DoorWidth 6
            // gives -2, 0 and 2.
            for (float across = -room.Blueprint.DoorWidth * 0.5f + 1f;
                 across < room.Blueprint.DoorWidth * 0.5f; across += 2f)
                Check("door " + o, gateway * (room.Blueprint.HalfExtent - 1.5f) +
                    lateral * across, 0.45f, 2f, room);
        }
        if (room.Blueprint.BossClearRadius > 0f)
        {
            Check("arena centre", Vector3.zero, 1f, 6f, room);
            // Sixteen points 22.5° apart, each 2 inside the boss clear radius.
            for (int i = 0; i < 16; i++)
            {
                float a = i * Mathf.PI / 8f;
                Check("arena edge", new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a)) *
                    (room.Blueprint.BossClearRadius - 2f), 1f, 6f, room);
            }
        }
    }

    /// <summary>
    /// 16 ring spots, then one per enemy pad, then a half-extent-by-half-extent grid.
    /// </summary>
    internal int SupplyCandidateCount(int index)
    {
        RiftRoomBlueprint b = _rooms[index].Blueprint;
        return 16 + b.Enemies.Count + b.HalfExtent * b.HalfExtent;
    }

    /// <summary>
    /// Tests the chest footprint and the space in front of it against floor cells and the visible
    /// outline, keeps clear of the entry point, then defers the final fit to
    /// RiftSupplyChest.TryPosition.
    /// </summary>
    internal bool TrySupplyPoint(int index, int candidate, out Vector3 position)
    {
        position = default;
        Room room = _rooms[index];
        bool Visible(float x, float z)
        {
            // Maps a coordinate to the odd index of its 2-unit cell. x = 3.2 gives column 3; x =
            // -0.5 gives column -1.
            int column = Mathf.FloorToInt(x / 2f) * 2 + 1;
            int row = Mathf.FloorToInt(z / 2f) * 2 + 1;
            // A room without a visible outline treats any floor cell as visible.
            return room.FloorCells.Contains((column, row)) &&
                (room.VisibleOutline?.Contains(x, z, 0.15f) ?? true);
        }
        if (candidate < 0 || candidate >= SupplyCandidateCount(index)) return false;
        Vector3 rel;
        // Candidates 0–7 lie on radius 4.5 and 8–15 on radius 8, 45° apart around the room origin.
        // Because sin is used for x, candidate 0 points along local +z.
        if (candidate < 16)
        {
            float angle = (candidate % 8) * Mathf.PI / 4f;
            float radius = candidate < 8 ? 4.5f : 8f;
            rel = new Vector3(Mathf.Sin(angle) * radius, 0f, Mathf.Cos(angle) * radius);
        }
        else if (candidate - 16 < room.Blueprint.Enemies.Count)
        {
            RiftBattlePad p = room.Blueprint.Enemies[candidate - 16];
            rel = new Vector3(p.X, p.Height, p.Z);
        }
        else
        {
            // The grid walks rows of half cells 2 apart from -half+1 to half-1. With half 10 and n
            // 13, x = -3 and z = -7.
            int n = candidate - 16 - room.Blueprint.Enemies.Count;
            int half = room.Blueprint.HalfExtent;
            rel = new Vector3(-half + 1 + 2 * (n % half), 0f,
                -half + 1 + 2 * (n / half));
        }
        // The chest bounds' centre and its four corners, padded by 0.05, must all be visible.
        Bounds b = RiftSupplyChest.PlacementBounds;
        if (!Visible(rel.x + b.center.x, rel.z + b.center.z)) return false;
        foreach (float x in new[] { b.min.x - 0.05f, b.max.x + 0.05f })
            foreach (float z in new[] { b.min.z - 0.05f, b.max.z + 0.05f })
                if (!Visible(rel.x + x, rel.z + z)) return false;
        float centreX = rel.x + b.center.x;
        // A 0.8 square starting 0.4 beyond the chest's far z edge must also be visible.
        float centreDepth = rel.z + b.max.z + 0.8f;
        foreach (float x in new[] { -0.4f, 0.4f })
            foreach (float z in new[] { -0.4f, 0.4f })
                if (!Visible(centreX + x, centreDepth + z)) return false;
        // Natural rooms snap to the height field; otherwise the pad height, or 0 for ring and grid
        // spots, is kept.
        rel.y = (room.Blueprint.Natural?.HeightAt(rel.x, rel.z) ?? rel.y) + 0.05f;
        Vector3 world = room.Root.TransformPoint(rel);
        Vector3 entry = RoomPoint(0, new Vector3(0f, 0.15f, -10f));
        // 16 is 4 squared, the same entry clearance the shrine test uses.
        if (new Vector2(world.x - entry.x, world.z - entry.z).sqrMagnitude < 16f) return false;
        return RiftSupplyChest.TryPosition(world, room.Root.rotation,
            room.Root, out position);
    }

    internal Vector3 RoomPoint(int index, Vector3 local)
    {
        return _rooms[index].Root.TransformPoint(local);
    }

    internal Vector3 RoomSurfacePoint(int index, float x, float z)
    {
        // Puts a local x,z on the natural height field, or at 0 in built rooms, then converts it
        // to world space.
        return RoomPoint(index, new Vector3(x,
            _rooms[index].Blueprint.Natural?.HeightAt(x, z) ?? 0f, z));
    }

    internal Vector3 ActorPoint(int index, float x, float y, float z)
    {
        return RoomPoint(index, new Vector3(x, y, z));
    }

    internal Quaternion RoomRotation(int index)
    {
        return _rooms[index].Root.rotation;
    }

    /// <summary>
    /// Participants cycle through the 16 arrival pads, so participant 17 gets pad 1, raised 0.15
    /// above the surface.
    /// </summary>
    internal Vector3 EntryPoint(int participant = 0)
    {
        (float x, float z) = RiftRoomBlueprints.ArrivalPads[participant % 16];
        Room room = _rooms[0];
        return room.Root.TransformPoint(new Vector3(x,
            (room.Blueprint.Natural?.HeightAt(x, z) ?? 0f) + 0.15f, z));
    }

    /// <summary>
    /// The first room that contains the point returns at once. Otherwise the room whose origin is
    /// nearest horizontally is returned, or -1 when there are no rooms.
    /// </summary>
    internal int RoomAtOrNearest(Vector3 position)
    {
        int nearest = -1;
        float best = float.MaxValue;
        for (int i = 0; i < _rooms.Count; i++)
        {
            Room room = _rooms[i];
            Vector3 local = room.Root.InverseTransformPoint(position);
            int column = Mathf.FloorToInt(local.x / 2f) * 2 + 1;
            int row = Mathf.FloorToInt(local.z / 2f) * 2 + 1;
            // Containment means within 4 below and 5 above the ceiling, on a floor cell, and
            // inside the outline with no margin.
            if (local.y >= -4f && local.y <= room.Blueprint.CeilingHeight + 5 &&
                room.FloorCells.Contains((column, row)) &&
                (room.VisibleOutline?.Contains(local.x, local.z, 0f) ?? true))
                return i;
            float distance = new Vector2(local.x, local.z).sqrMagnitude;
            if (distance < best)
            {
                nearest = i;
                best = distance;
            }
        }
        return nearest;
    }

    internal int TraderCandidateCount(int room)
    {
        int half = _rooms[room].Blueprint.HalfExtent;
        return 16 + _rooms[room].Blueprint.Enemies.Count + half * half;
    }

    /// <summary>
    /// Ring candidates circle the caller's preferred point, not the room origin as in
    /// TrySupplyPoint. Pad and grid candidates are laid out the same way.
    /// </summary>
    internal bool TryTraderPoint(int index, int candidate, Vector3 preferred,
        out Vector3 point)
    {
        point = default;
        Room room = _rooms[index];
        Vector3 rel;
        if (candidate < 16)
        {
            float angle = (candidate % 8) * Mathf.PI / 4f;
            float radius = candidate < 8 ? 4.5f : 8f;
            rel = room.Root.InverseTransformPoint(preferred) +
                new Vector3(Mathf.Sin(angle) * radius, 0f, Mathf.Cos(angle) * radius);
        }
        else if (candidate - 16 < room.Blueprint.Enemies.Count)
        {
            RiftBattlePad p = room.Blueprint.Enemies[candidate - 16];
            rel = new Vector3(p.X, p.Height, p.Z);
        }
        else
        {
            int n = candidate - 16 - room.Blueprint.Enemies.Count;
            int half = room.Blueprint.HalfExtent;
            rel = new Vector3(-half + 1 + 2 * (n % half), 0f,
                -half + 1 + 2 * (n / half));
        }
        int column = Mathf.FloorToInt(rel.x / 2f) * 2 + 1;
        int row = Mathf.FloorToInt(rel.z / 2f) * 2 + 1;
        if (!room.FloorCells.Contains((column, row))) return false;
        // Unlike the supply test, the outline here allows a margin of 2.
        if (room.VisibleOutline != null &&
            !room.VisibleOutline.Contains(rel.x, rel.z, 2f)) return false;
        if (room.Blueprint.Natural != null)
            rel.y = room.Blueprint.Natural.HeightAt(rel.x, rel.z);
        Vector3 world = room.Root.TransformPoint(rel);
        int mask = LayerMask.GetMask("static_solid");
        // The ground ray starts 1.5 above and reaches 3 down on static_solid only. It rejects
        // rigidbodies, slopes with normal y below 0.95, and colliders from other rooms.
        if (!Physics.Raycast(world + Vector3.up * 1.5f, Vector3.down,
                out RaycastHit ground, 3f, mask, QueryTriggerInteraction.Ignore) ||
            ground.rigidbody != null || ground.normal.y < 0.95f ||
            !ground.transform.IsChildOf(room.Root)) return false;
        point = ground.point + Vector3.up * 0.05f;
        foreach (Vector3 offset in TraderFootprint)
        {
            // Each footprint offset needs the same kind of hit within 0.12 of the centre ground
            // height.
            if (!Physics.Raycast(point + offset + Vector3.up * 0.3f, Vector3.down,
                    out RaycastHit foot, 0.6f, mask, QueryTriggerInteraction.Ignore) ||
                foot.rigidbody != null || foot.normal.y < 0.95f ||
                !foot.transform.IsChildOf(room.Root) ||
                Mathf.Abs(foot.point.y - ground.point.y) > 0.12f) return false;
        }
        int blockerMask = mask | LayerMask.GetMask("piece", "character",
            "character_net", "Default");
        // This world-axis box spans 0.1 to 3.5 above the point, 3 wide and 1.4 deep.
        if (Physics.CheckBox(point + Vector3.up * 1.8f, new Vector3(1.5f, 1.7f, 0.7f),
                Quaternion.identity, blockerMask, QueryTriggerInteraction.Ignore))
            return false;
        Vector3 entry = RoomPoint(0, new Vector3(0f, 0.15f, -10f));
        if (new Vector2(point.x - entry.x, point.z - entry.z).sqrMagnitude < 16f) return false;
        return true;
    }

    /// <summary>
    /// Quest landscapes use one fixed box around Origin. Other scenes test each room, then each
    /// link's passage.
    /// </summary>
    internal bool ContainsPosition(Vector3 position)
    {
        if (_questLandscape != null)
        {
            Vector3 offset = position - Origin;
            return Mathf.Abs(offset.x) <= 220f && Mathf.Abs(offset.z) <= 220f &&
                offset.y >= -32f && offset.y <= 80f;
        }
        for (int i = 0; i < _rooms.Count; i++)
        {
            Room room = _rooms[i];
            Vector3 local = room.Root.InverseTransformPoint(position);
            // Natural rooms accept a 32-unit square around the root; built rooms need the point on
            // a floor cell.
            if (local.y < -4f || local.y > ScreenTopHeight(i) + 5f) continue;
            if (room.Blueprint.Natural != null && Mathf.Abs(local.x) <= 32f &&
                Mathf.Abs(local.z) <= 32f) return true;
            int column = Mathf.FloorToInt(local.x / 2f) * 2 + 1;
            int row = Mathf.FloorToInt(local.z / 2f) * 2 + 1;
            if (room.FloorCells.Contains((column, row))) return true;
        }
        foreach (RiftLink link in _links)
        {
            RiftRoom first = _layout[link.A], second = _layout[link.B];
            Vector3 start = Origin + new Vector3(first.X * 72, 0f, first.Z * 72);
            Vector3 direction = new Vector3(second.X - first.X, 0f, second.Z - first.Z);
            Vector3 offset = position - start;
            // With the unit step between adjacent rooms, these dot products give the distance
            // along and across the passage from room first's origin.
            float along = Vector3.Dot(offset, direction);
            float across = Vector3.Dot(offset, new Vector3(direction.z, 0f, -direction.x));
            int near = RiftRoomCatalogue.ByPrefab[first.Prefab].ReservedHalfExtent;
            int far = 72 - RiftRoomCatalogue.ByPrefab[second.Prefab].ReservedHalfExtent;
            float width = RiftConnectorLayout.RetentionWidth(
                RiftRoomCatalogue.ByPrefab[first.Prefab].NaturalIndex >= 0,
                RiftRoomCatalogue.ByPrefab[second.Prefab].NaturalIndex >= 0);
            // The along range matches the passage edges computed in BuildStreamConnection.
            if (along >= near && along <= far && Mathf.Abs(across) <= width &&
                offset.y >= -4f && offset.y <= 16f) return true;
        }
        return false;
    }

    /// <summary>
    /// Quest previews take their own path. Otherwise the room whose root is nearest the viewer is
    /// lit if it lies within 100 units (10000 squared), together with its linked rooms up to five
    /// in all.
    /// </summary>
    internal void WalkingLights(Vector3? viewer)
    {
        if (Plan != null && Plan.Request.QuestPreview > 0)
        {
            QuestWalkingLights(viewer);
            return;
        }
        _walkingWanted.Clear();
        int nearest = -1;
        float best = float.MaxValue;
        if (viewer.HasValue && Ready)
        {
            for (int i = 0; i < _rooms.Count; i++)
            {
                float distance = (_rooms[i].Root.position - viewer.Value).sqrMagnitude;
                if (distance < best)
                {
                    nearest = i;
                    best = distance;
                }
            }
        }
        // With no viewer, or before the scene is ready, nearest stays -1 and the wanted set stays
        // empty, so every walking light is switched off.
        if (best <= 10000f && nearest >= 0)
        {
            _walkingWanted.Add(nearest);
            foreach (RiftLink link in _links)
            {
                if (link.A != nearest && link.B != nearest) continue;
                int other = link.A == nearest ? link.B : link.A;
                if (other >= 0 && other < _rooms.Count && _walkingWanted.Count < 5)
                    _walkingWanted.Add(other);
            }
        }
        ApplyWalkingLights();
    }

    internal void WalkingSingleRoomLights(bool active)
    {
        _walkingWanted.Clear();
        // Only a ready scene with exactly one room can turn room 0 on.
        if (active && Ready && _rooms.Count == 1)
            _walkingWanted.Add(0);
        ApplyWalkingLights();
    }

    /// <summary>
    /// Does nothing when the set is unchanged. Otherwise it calls EndReview, switches off rooms
    /// that are no longer wanted, switches on every wanted room, and copies the wanted set into
    /// _walkingRooms.
    /// </summary>
    private void ApplyWalkingLights()
    {
        if (_walkingRooms.SetEquals(_walkingWanted)) return;
        EndReview();
        foreach (int room in _walkingRooms)
            if (!_walkingWanted.Contains(room))
                WalkingRoom(room, false);
        foreach (int room in _walkingWanted)
            WalkingRoom(room, true);
        _walkingRooms.Clear();
        _walkingRooms.UnionWith(_walkingWanted);
    }
}
