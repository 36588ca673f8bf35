/*
 * Builds and queries the streamed Rift scene: the passage between the first two layout rooms,
 * closable walls across room sockets, candidate spots for supply chests and traders,
 * point-in-scene tests, and per-room lights near a viewer. Scene construction is split into
 * iterators of `Action` steps that a caller runs one at a time, so `WaitStreamSources` must be
 * drained before anything reads `_session` blueprints or modules. The methods share room roots in
 * `_rooms`, grid cells in `_layout`, `_links`, the `_connectors` list, the `_streamDoors` map and
 * the two walking-light sets. Placement candidates are plain integers that decode into ring,
 * anchor, enemy-pad or floor-grid positions, and each one is checked against floor cells, the
 * visible outline, physics hits and the arrival pad. The release and dispose helpers destroy only
 * what this scene owns.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Beyond.Plugin.World;

internal sealed partial class RiftNativeScene : IDisposable
{
    internal static readonly Vector3 InspectionOrigin = new(0, 12000, 0);
    /// <summary>
    /// Room-local points on the centre and along both floor axes at 12, 16 and 20 units, 13 in all;
    /// `TrySupplyPoint` uses them as anchors 16 to 28.
    /// </summary>
    private static readonly Vector3[] SupplyCrossingAnchors =
        { Vector3.zero, new Vector3(12, 0, 0), new Vector3(-12, 0, 0), new Vector3(0, 0, 12), new Vector3(0, 0, -12), new Vector3(16, 0, 0), new Vector3(-16, 0, 0), new Vector3(0, 0, 16), new Vector3(0, 0, -16), new Vector3(20, 0, 0), new Vector3(-20, 0, 0), new Vector3(0, 0, 20), new Vector3(0, 0, -20) };
    /// <summary>
    /// Corners of a 2.8 by 1.2 rectangle around a trader spot; `TryTraderPoint` probes each one for
    /// level support, without rotating them.
    /// </summary>
    private static readonly Vector3[] TraderFootprint =
        { new(-1.4f, 0, -0.6f), new(1.4f, 0, -0.6f), new(-1.4f, 0, 0.6f), new(1.4f, 0, 0.6f) };

    /// <summary>
    /// Yields the same check for as long as the session is not ready, and readiness is re-read each
    /// time the caller advances, after the previous check has run; once the session has failed, the
    /// check throws its status so the build stops instead of waiting forever.
    /// </summary>
    private System.Collections.Generic.IEnumerable<Action>
        WaitStreamSources()
    {
        Action wait = () =>
            {
                if (_session!.Failed)
                    throw new InvalidOperationException(
                        _session.Status);
            };
        while (!_session!.Ready)
            yield return wait;
    }

    private System.Collections.Generic.IEnumerable<Action>
        BuildStreamConnection()
    {
        foreach (var step in WaitStreamSources()) yield return step;
        // The passage always joins layout entries 0 and 1, and room centres sit 72 units apart per
        // grid step.
        var startRoom = _layout[0];
        var endRoom = _layout[1];
        var direction = new Vector3(
            endRoom.X - startRoom.X,
            0,
            endRoom.Z - startRoom.Z);
        // A zero socket means the grid offset is not a single adjacent step, so no passage is
        // built.
        if (Beyond.Core.RiftRoomCatalogue.Direction(
            endRoom.X - startRoom.X,
            endRoom.Z - startRoom.Z) == 0)
            throw new InvalidOperationException(
                "Streamed Rift connector does not join adjacent sockets.");
        // Both portals are distances along the passage axis from the start room's centre; with
        // reserved half extents 20 and 24, the passage runs from 20 to 72 - 24 = 48.
        int portalA = Beyond.Core.RiftRoomCatalogue.ByPrefab[
            startRoom.Prefab].ReservedHalfExtent;
        int portalB = 72 - Beyond.Core.RiftRoomCatalogue.ByPrefab[
            endRoom.Prefab].ReservedHalfExtent;
        var first = _session!.Blueprint(
            startRoom.Prefab, Beyond.Core.RiftSocket.None);
        var second = _session.Blueprint(
            endRoom.Prefab, Beyond.Core.RiftSocket.None);
        // The taller of the two doors sets the passage height, so the opening fits both rooms.
        int height = Math.Max(first.DoorHeight, second.DoorHeight);
        var connector = Beyond.Core.RiftConnectorLayout.Create(
            first.Natural != null,
            second.Natural != null,
            portalA,
            portalB,
            height,
            Beyond.Core.RiftOutdoorDressing.StyleFor(
                first.Template.NaturalIndex) ==
                Beyond.Core.RiftOutdoorStyle.Snow,
            Beyond.Core.RiftOutdoorDressing.StyleFor(
                second.Template.NaturalIndex) ==
                Beyond.Core.RiftOutdoorStyle.Snow,
            first.Template.NaturalIndex,
            second.Template.NaturalIndex);
        var model = new Room { Connector = connector };
        // Runs as a deferred step because it creates scene objects; the root sits at the start
        // room's grid cell, faces the end room, and its bounds box is centred 36 units along,
        // halfway across one grid step.
        yield return () =>
            {
                var rootObj = new GameObject(
                    "Streamed Rift supported passage");
                rootObj.transform.SetParent(_root.transform, false);
                rootObj.transform.localPosition = new Vector3(
                    startRoom.X * 72,
                    0,
                    startRoom.Z * 72);
                rootObj.transform.localRotation =
                    Quaternion.LookRotation(direction);
                model.Root = rootObj.transform;
                model.Bounds = new Bounds(
                    rootObj.transform.position + direction * 36 +
                        Vector3.up * (height * 0.5f),
                    new Vector3(80, height + 6, 80));
            };
        // The connector module is cloned under the root set by the previous step, so this must run
        // after it.
        foreach (var step in CloneRoomSteps(
            model,
            _session.Module(connector.Key),
            1)) yield return step;
        // A mixed outdoor/indoor passage needs junction surfaces sized to the indoor room's door;
        // when the start is outdoor, the second room is the indoor one.
        if (connector.Style is
            Beyond.Core.RiftConnectorStyle.OutdoorToIndoor or
            Beyond.Core.RiftConnectorStyle.IndoorToOutdoor)
        {
            var indoor = connector.StartOutdoor ? second : first;
            foreach (var surface in Beyond.Core.RiftConnectorJunction.Build(
                connector, indoor.DoorWidth, indoor.DoorHeight))
                foreach (var step in NaturalSourceSteps(model, surface,
                    Beyond.Core.RiftSnowCover.ConnectorSurfaces(
                        connector, surface)))
                    yield return step;
        }
        // The passage joins `_connectors` only after all of its pieces are batched.
        yield return () =>
            {
                FinalizeBatches(model);
                _connectors.Add(model);
            };
        // Syncs the moved transforms so physics queries made by later steps see the new colliders.
        yield return () => Physics.SyncTransforms();
    }

    /// <summary>
    /// Yields steps that close one socket of a room with a wall parented to that room's root, so
    /// the wall moves with the room; `socket` sets the local side, and `world` is the key under
    /// which the door is registered.
    /// </summary>
    private System.Collections.Generic.IEnumerable<Action>
        StreamDoorSteps(
        Room parent,
        Beyond.Core.RiftSocket socket,
        Beyond.Core.RiftSocket world)
    {
        // Any socket other than North, East or South falls through to the west side.
        var direction = socket switch
        {
            Beyond.Core.RiftSocket.North => Vector3.forward,
            Beyond.Core.RiftSocket.East => Vector3.right,
            Beyond.Core.RiftSocket.South => Vector3.back,
            _ => Vector3.left
        };
        var model = new Room { Blueprint = parent.Blueprint };
        var door = new StreamDoor { Model = model };
        int width = parent.Blueprint.DoorWidth, height = parent.Blueprint.DoorHeight;
        // Natural rooms get an opening at least 2 * ceil(7.5) = 16 units wide.
        if (parent.Blueprint.Natural != null)
            width = Math.Max(width, 2 * (int)Math.Ceiling(7.5));
        // The wall sits a quarter unit inside the room's edge.
        float edge = parent.Blueprint.HalfExtent - 0.25f;
        yield return () =>
            {
                var rootObj = new GameObject(
                    $"Closed Rift streaming doorway {world}");
                rootObj.transform.SetParent(parent.Root, false);
                rootObj.transform.localRotation =
                    Quaternion.LookRotation(direction);
                model.Root = rootObj.transform;
                model.Bounds = parent.Bounds;
                Support(model.Root,
                    "Safe closed streaming doorway",
                    new Vector3(0, height * 0.5f, edge),
                    new Vector3(width + 1, height + 1, 1),
                    Quaternion.identity);
                // Registration happens inside the step, so `StreamDoorPassable` knows nothing of
                // the door until this step has run.
                _streamDoors.Add(world, door);
            };
        // Pieces are placed every 2 units across the opening; for width 8, x takes -3, -1, 1 and
        // 3, with one row per unit of height.
        for (int x = -width / 2 + 1; x < width / 2; x += 2)
            for (int y = 0; y < height; y++)
            {
                // Copies the loop counters because C# `for` variables are shared by all
                // iterations, and each deferred lambda needs its own values.
                int xx = x, yy = y;
                yield return () => Piece(model, "stone_wall_2x1",
                    new Vector3(xx, yy + 1, edge),
                    Quaternion.identity, Vector3.one, false);
            }
        yield return () =>
            {
                FinalizeBatches(model);
                _connectors.Add(model);
            };
    }

    /// <summary>
    /// A socket with no registered door counts as not passable.
    /// </summary>
    internal bool StreamDoorPassable(Beyond.Core.RiftSocket world) =>
        _streamDoors.TryGetValue(world, out var door) && !door.Closed;

    internal void SetStreamDoorPassable(
        Beyond.Core.RiftSocket world,
        bool passable)
    {
        // Ignores calls before the scene is ready, for unknown sockets, or when nothing changes,
        // so `_connectors` never gets the same door added twice.
        if (!Ready || !_streamDoors.TryGetValue(world, out var door) ||
            door.Closed == !passable) return;
        door.Closed = !passable;
        // The wall object is active exactly while the door is closed, and it is listed in
        // `_connectors` only then.
        door.Model.Root.gameObject.SetActive(!passable);
        if (passable) _connectors.Remove(door.Model);
        else _connectors.Add(door.Model);
    }

    private void ValidateStreamRoom(Room room)
    {
        // The arrival pads are checked whenever layout entry 0 has the Arrival role, standing on
        // the terrain height where the room is natural.
        if (_layout[0].Role == Beyond.Core.RiftRoomRole.Arrival)
            foreach (var pad in Beyond.Core.RiftRoomBlueprints.ArrivalPads)
                CheckStreamRoomClearance("arrival", new Vector3(
                    pad.X,
                    room.Blueprint.Natural?.HeightAt(
                        pad.X, pad.Z) ?? 0,
                    pad.Z), 0.45f, 2.0f, room);
        // For each open side, probe points run across the doorway 1.5 units inside the room's
        // edge.
        foreach (var direction in new[]
        {
            Vector3.forward,
            Vector3.right,
            Vector3.back,
            Vector3.left
        })
        {
            var socket = Beyond.Core.RiftRoomCatalogue.Direction(
                (int)direction.x,
                (int)direction.z);
            if (!room.Blueprint.Openings.HasFlag(socket)) continue;
            // Perpendicular to the side within the floor plane; forward (0,0,1) gives (1,0,0).
            var side = new Vector3(direction.z, 0, -direction.x);
            // Probes start one unit in and step by 2; a door 6 wide gives offsets -2, 0 and 2.
            for (float offset = -room.Blueprint.DoorWidth * 0.5f + 1;
                offset < room.Blueprint.DoorWidth * 0.5f; offset += 2)
                CheckStreamRoomClearance("door " + socket,
                    direction * (room.Blueprint.HalfExtent - 1.5f) +
                        side * offset,
                    0.45f, 2.0f, room);
        }
        // Boss arenas check the centre and 16 points every 22.5 degrees on a ring 2 units inside
        // the clear radius, with larger clearance arguments.
        if (room.Blueprint.BossClearRadius > 0)
        {
            CheckStreamRoomClearance("arena centre", Vector3.zero, 1.0f, 6.0f, room);
            for (int i = 0; i < 16; i++)
            {
                float angle = i * Mathf.PI / 8;
                CheckStreamRoomClearance("arena edge", new Vector3(
                        Mathf.Sin(angle), 0, Mathf.Cos(angle)) *
                        (room.Blueprint.BossClearRadius - 2),
                    1.0f, 6.0f, room);
            }
        }
    }

    /// <summary>
    /// Anchors count 16 ring points, the crossing anchors, one per enemy pad and HalfExtent²
    /// floor-grid cells; half extent 10 with 3 pads gives 16 + 13 + 3 + 100 = 132.
    /// </summary>
    internal int SupplyAnchorCount(int index)
    {
        var blueprint = _rooms[index].Blueprint;
        return 16 + SupplyCrossingAnchors.Length +
            blueprint.Enemies.Count +
            blueprint.HalfExtent * blueprint.HalfExtent;
    }

    /// <summary>
    /// Each anchor is tried in four orientations.
    /// </summary>
    internal int SupplyCandidateCount(int index) =>
        4 * SupplyAnchorCount(index);

    /// <summary>
    /// Anchor * 4 selects orientation 0, a yaw of 0.
    /// </summary>
    internal bool TrySupplyPoint(int index, int anchor, out Vector3 position) =>
        TrySupplyPoint(index, anchor * 4, out position, out _, out _);

    /// <summary>
    /// Decodes a candidate into an anchor and a yaw, then rejects it if the chest footprint or the
    /// customer spot falls off the visible floor, if it lies near the arrival pad, or if the chest
    /// cannot stand there; `rejection` names the failed test. Candidate 70 means orientation 2
    /// (90°) and anchor 17, the crossing anchor (12,0,0).
    /// </summary>
    internal bool TrySupplyPoint(
        int index,
        int candidate,
        out Vector3 position,
        out Quaternion rotation,
        out string rejection)
    {
        position = default;
        rotation = Quaternion.identity;
        rejection = "candidate-out-of-range";
        if (candidate < 0 ||
            candidate >= SupplyCandidateCount(index))
            return false;

        int orientation = candidate % 4;
        candidate /= 4;
        Vector3 local;
        float yaw = orientation switch
        {
            0 => 0,
            1 => 180,
            2 => 90,
            _ => 270
        };
        var localRotation = Quaternion.Euler(0, yaw, 0);
        var room = _rooms[index];
        // Snaps a local point to its 2-unit floor cell, centred on odd coordinates: x = 3.2 gives
        // 3, and x = -0.5 gives -1. A room without an outline is limited by its floor cells alone.
        bool Visible(float x, float z)
        {
            int floorX = Mathf.FloorToInt(x / 2) * 2 + 1;
            int floorZ = Mathf.FloorToInt(z / 2) * 2 + 1;
            return room.FloorCells.Contains((floorX, floorZ)) &&
                (room.VisibleOutline?.Contains(x, z, 0.15f) ?? true);
        }
        // Turns an offset by the candidate's yaw and adds it to the anchor; `local` is always
        // assigned before the first call.
        bool VisibleOffset(Vector3 offset)
        {
            var world = localRotation * offset;
            return Visible(local.x + world.x, local.z + world.z);
        }
        rotation = room.Root.rotation * localRotation;
        // Anchors 0 to 7 lie on a 4.5-unit ring and anchors 8 to 15 on an 8-unit ring, every 45
        // degrees around the room centre.
        if (candidate < 16)
        {
            float angle = (candidate % 8) * Mathf.PI / 4;
            float radius = candidate < 8 ? 4.5f : 8;
            local = new Vector3(
                Mathf.Sin(angle) * radius,
                0,
                Mathf.Cos(angle) * radius);
        }
        else if (candidate - 16 < SupplyCrossingAnchors.Length)
        {
            local = SupplyCrossingAnchors[candidate - 16];
        }
        else if (candidate - 16 - SupplyCrossingAnchors.Length <
            room.Blueprint.Enemies.Count)
        {
            var pad = room.Blueprint.Enemies[candidate -
                16 - SupplyCrossingAnchors.Length];
            local = new Vector3(pad.X, pad.Height, pad.Z);
        }
        else
        {
            // The floor grid runs row by row, `half` cells per row, at odd coordinates; with half
            // 10, area 23 maps to (-3, 0, -5).
            int area = candidate - 16 - SupplyCrossingAnchors.Length -
                room.Blueprint.Enemies.Count;
            int half = room.Blueprint.HalfExtent;
            local = new Vector3(
                -half + 1 + 2 * (area % half),
                0,
                -half + 1 + 2 * (area / half));
        }
        // The footprint centre and its four corners, pushed 0.05 outward, must all be on visible
        // floor.
        var supplyBounds = RiftSupplyChest.PlacementBounds;
        rejection = "chest-outside-visible-floor";
        if (!VisibleOffset(new Vector3(
            supplyBounds.center.x,
            0,
            supplyBounds.center.z)))
            return false;
        foreach (float offsetX in new[]
        {
            supplyBounds.min.x - 0.05f,
            supplyBounds.max.x + 0.05f
        })
            foreach (float offsetZ in new[]
            {
                supplyBounds.min.z - 0.05f,
                supplyBounds.max.z + 0.05f
            })
                if (!VisibleOffset(new Vector3(offsetX, 0, offsetZ)))
                    return false;
        // The customer stands 0.8 units beyond the chest's far z edge, and the four corners of a
        // 0.8-unit square around that spot must be visible.
        rejection = "customer-outside-visible-floor";
        float customerX = supplyBounds.center.x;
        float customerZ = supplyBounds.max.z + 0.8f;
        foreach (float offsetX in new[]
        {
            -0.4f,
            0.4f
        })
            foreach (float offsetZ in new[]
            {
                -0.4f,
                0.4f
            })
                if (!VisibleOffset(new Vector3(
                    customerX + offsetX,
                    0,
                    customerZ + offsetZ)))
                    return false;
        // Terrain height wins in natural rooms; otherwise the pad or grid height is kept, plus a
        // small lift.
        local.y = (room.Blueprint.Natural?.HeightAt(local.x, local.z) ?? local.y) + 0.05f;
        var worldSupply = room.Root.TransformPoint(local);
        // Candidates within 4 horizontal units of the arrival pad in room 0 are refused (squared
        // distance 16).
        var arrivalPad = RoomPoint(0, new Vector3(0, 0.15f, -10));
        rejection = "escape-lane";
        if (new Vector2(
            worldSupply.x - arrivalPad.x,
            worldSupply.z - arrivalPad.z).sqrMagnitude < 16)
            return false;
        // The chest's own support check reports no reason of its own.
        rejection = "chest-support";
        // The chest's own placement check may move the point, so its output becomes the result.
        if (!RiftSupplyChest.TryPosition(worldSupply, rotation, room.Root, out position)) return false;
        rejection = "";
        return true;
    }

    internal Vector3 RoomPoint(int index, Vector3 local) =>
        _rooms[index].Root.TransformPoint(local);

    internal Vector3 RoomSurfacePoint(
        int index,
        float x,
        float z) =>
        RoomPoint(index, new Vector3(
            x,
            _rooms[index].Blueprint.Natural?.HeightAt(x, z) ?? 0,
            z));

    internal Vector3 ActorPoint(int index, float x, float y, float z) =>
        RoomPoint(index, new Vector3(x, y, z));

    internal Quaternion RoomRotation(int index) =>
        _rooms[index].Root.rotation;

    /// <summary>
    /// Participants share the 16 arrival pads in turn, so participant 17 gets pad 1; each spot is
    /// lifted 0.15 above the terrain.
    /// </summary>
    internal Vector3 EntryPoint(int participant = 0)
    {
        var pad = Beyond.Core.RiftRoomBlueprints.ArrivalPads[
            participant % 16];
        return _rooms[0].Root.TransformPoint(
            new Vector3(pad.X,
                (_rooms[0].Blueprint.Natural?.HeightAt(
                    pad.X, pad.Z) ?? 0) + 0.15f,
                pad.Z));
    }

    /// <summary>
    /// Returns the first room whose floor cell and outline contain the point within a band from 4
    /// below the floor to 5 above the ceiling. Failing that, it returns the room whose centre is
    /// horizontally closest in its own frame, ignoring height, and it returns -1 only when there
    /// are no rooms.
    /// </summary>
    internal int RoomAtOrNearest(Vector3 position)
    {
        int nearest = -1;
        float nearestScore = float.MaxValue;
        for (int i = 0; i < _rooms.Count; i++)
        {
            var room = _rooms[i];
            var local = room.Root.InverseTransformPoint(position);
            int cellX = Mathf.FloorToInt(local.x / 2.0f) * 2 + 1;
            int cellZ = Mathf.FloorToInt(local.z / 2.0f) * 2 + 1;
            if (local.y >= -4 &&
                local.y <= room.Blueprint.CeilingHeight + 5 &&
                room.FloorCells.Contains((cellX, cellZ)) &&
                (room.VisibleOutline?.Contains(local.x, local.z, 0) ??
                    true))
                return i;
            float lateral = new Vector2(local.x, local.z).sqrMagnitude;
            if (lateral < nearestScore)
            {
                nearest = i;
                nearestScore = lateral;
            }
        }
        return nearest;
    }

    /// <summary>
    /// Counts the same ring, enemy-pad and grid slots as the supply anchors, but without crossing
    /// anchors or orientations.
    /// </summary>
    internal int TraderCandidateCount(int room) =>
        16 + _rooms[room].Blueprint.Enemies.Count +
        _rooms[room].Blueprint.HalfExtent *
        _rooms[room].Blueprint.HalfExtent;

    internal bool TryTraderPoint(
        int index,
        int candidate,
        Vector3 preferred,
        out Vector3 point)
    {
        point = default;
        var room = _rooms[index];
        Vector3 local;
        // Ring candidates circle the caller's preferred point, converted into room space, not the
        // room centre.
        if (candidate < 16)
        {
            float angle = (candidate % 8) * Mathf.PI / 4;
            float radius = candidate < 8 ? 4.5f : 8;
            local = room.Root.InverseTransformPoint(preferred) +
                new Vector3(Mathf.Sin(angle), 0, Mathf.Cos(angle)) *
                radius;
        }
        else if (candidate - 16 < room.Blueprint.Enemies.Count)
        {
            var pad = room.Blueprint.Enemies[candidate - 16];
            local = new Vector3(pad.X, pad.Height, pad.Z);
        }
        else
        {
            int area = candidate - 16 - room.Blueprint.Enemies.Count;
            int half = room.Blueprint.HalfExtent;
            local = new Vector3(
                -half + 1 + 2 * (area % half),
                0,
                -half + 1 + 2 * (area / half));
        }
        int floorX = Mathf.FloorToInt(local.x / 2.0f) * 2 + 1;
        int floorZ = Mathf.FloorToInt(local.z / 2.0f) * 2 + 1;
        if (!room.FloorCells.Contains((floorX, floorZ)))
            return false;
        // A 2-unit outline margin keeps traders further from the visible edge than supply chests.
        if (room.VisibleOutline != null &&
            !room.VisibleOutline.Contains(local.x, local.z, 2))
            return false;
        if (room.Blueprint.Natural != null)
            local.y = room.Blueprint.Natural.HeightAt(local.x, local.z);
        var preview = room.Root.TransformPoint(local);
        int mask = LayerMask.GetMask("static_solid");
        // A 3-unit ray down from 1.5 units above must hit static geometry of this room that is
        // nearly flat (normal y at least 0.95).
        if (!Physics.Raycast(preview + Vector3.up * 1.5f, Vector3.down,
            out var hit, 3, mask, QueryTriggerInteraction.Ignore) ||
            hit.rigidbody != null ||
            hit.normal.y < 0.95f ||
            !hit.transform.IsChildOf(room.Root))
            return false;
        point = hit.point + Vector3.up * 0.05f;
        // Each footprint corner needs its own flat, static support within 0.12 of the centre hit's
        // height.
        foreach (var offset in TraderFootprint)
        {
            if (!Physics.Raycast(
                point + offset + Vector3.up * 0.3f,
                Vector3.down,
                out var supportHit,
                0.6f,
                mask,
                QueryTriggerInteraction.Ignore) ||
                supportHit.rigidbody != null ||
                supportHit.normal.y < 0.95f ||
                !supportHit.transform.IsChildOf(room.Root) ||
                Mathf.Abs(supportHit.point.y - hit.point.y) > 0.12f)
                return false;
        }
        int occupancy = mask |
            LayerMask.GetMask("piece", "character", "character_net", "Default");
        // The box spans 3 wide, 1.4 deep and from 0.1 to 3.5 units above the spot, and it must
        // touch no solid, piece or character collider.
        if (Physics.CheckBox(
            point + Vector3.up * 1.8f,
            new Vector3(1.5f, 1.7f, 0.7f), Quaternion.identity,
            occupancy,
            QueryTriggerInteraction.Ignore))
            return false;
        var arrivalPad = RoomPoint(0, new Vector3(0, 0.15f, -10));
        if (new Vector2(
            point.x - arrivalPad.x,
            point.z - arrivalPad.z).sqrMagnitude < 16)
            return false;
        return true;
    }

    /// <summary>
    /// Quest landscapes accept a 440 by 440 box around `Origin`, from 32 below to 80 above. Other
    /// scenes accept points over a room's floor cells, or within 32 units of a natural room's
    /// centre, or inside a passage between linked rooms.
    /// </summary>
    internal bool ContainsPosition(Vector3 position)
    {
        if (_questLandscape != null)
        {
            var quest = position - Origin;
            return Mathf.Abs(quest.x) <= 220 &&
                Mathf.Abs(quest.z) <= 220 &&
                quest.y >= -32 &&
                quest.y <= 80;
        }
        for (int i = 0; i < _rooms.Count; i++)
        {
            var room = _rooms[i];
            var local = room.Root.InverseTransformPoint(position);
            if (local.y < -4 ||
                local.y > ScreenTopHeight(i) + 5) continue;
            if (room.Blueprint.Natural != null &&
                Mathf.Abs(local.x) <= 32 &&
                Mathf.Abs(local.z) <= 32)
                return true;
            int cellX = Mathf.FloorToInt(local.x / 2.0f) * 2 + 1;
            int cellZ = Mathf.FloorToInt(local.z / 2.0f) * 2 + 1;
            if (room.FloorCells.Contains((cellX, cellZ))) return true;
        }
        foreach (var link in _links)
        {
            var a = _layout[link.A];
            var b = _layout[link.B];
            var anchor = Origin +
                new Vector3(a.X * 72, 0, a.Z * 72);
            var axis = new Vector3(b.X - a.X, 0, b.Z - a.Z);
            var delta = position - anchor;
            // The axis is one grid step, so for adjacent rooms these products are distances along
            // and across the passage.
            float along = Vector3.Dot(delta, axis);
            float across = Vector3.Dot(delta,
                new Vector3(axis.z, 0, -axis.x));
            int portalA = Beyond.Core.RiftRoomCatalogue.ByPrefab[
                a.Prefab].ReservedHalfExtent;
            int portalB = 72 - Beyond.Core.RiftRoomCatalogue.ByPrefab[
                b.Prefab].ReservedHalfExtent;
            float width = Beyond.Core.RiftConnectorLayout.RetentionWidth(
                Beyond.Core.RiftRoomCatalogue.ByPrefab[
                    a.Prefab].NaturalIndex >= 0,
                Beyond.Core.RiftRoomCatalogue.ByPrefab[
                    b.Prefab].NaturalIndex >= 0);
            // A passage point must lie between the two portals, within the retention width, and
            // between 4 below and 16 above the anchor.
            if (along >= portalA && along <= portalB &&
                Mathf.Abs(across) <= width &&
                delta.y >= -4 && delta.y <= 16)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Lights the room whose centre is closest to the viewer, if it lies within 100 units, plus its
    /// linked rooms, up to 5 rooms in all. A null viewer or a scene that is not ready leaves the
    /// wanted set empty, which turns every room off.
    /// </summary>
    internal void WalkingLights(Vector3? viewer)
    {
        if (Plan?.Request.QuestPreview > 0)
        {
            QuestWalkingLights(viewer);
            return;
        }
        _walkingWanted.Clear();
        int first = -1;
        float firstScore = float.MaxValue;
        if (viewer is Vector3 actor && Ready)
            for (int i = 0; i < _rooms.Count; i++)
            {
                float score = (_rooms[i].Root.position - actor).sqrMagnitude;
                if (score < firstScore)
                {
                    first = i;
                    firstScore = score;
                }
            }
        // The score is a squared distance, so 100 * 100 means 100 units.
        if (firstScore <= 100 * 100 && first >= 0)
        {
            _walkingWanted.Add(first);
            foreach (var link in _links)
                if (link.A == first || link.B == first)
                {
                    int other = link.A == first ? link.B : link.A;
                    if (other >= 0 && other < _rooms.Count &&
                        _walkingWanted.Count < 5)
                        _walkingWanted.Add(other);
                }
        }
        ApplyWalkingLights();
    }

    internal void WalkingSingleRoomLights(bool active)
    {
        _walkingWanted.Clear();
        // Only a scene with exactly one room can be lit this way.
        if (active && Ready && _rooms.Count == 1) _walkingWanted.Add(0);
        ApplyWalkingLights();
    }

    private void ApplyWalkingLights()
    {
        // `EndReview` and the per-room switching run only when the wanted set changes, not on
        // every call.
        if (_walkingRooms.SetEquals(_walkingWanted)) return;
        EndReview();
        foreach (int index in _walkingRooms)
            if (!_walkingWanted.Contains(index)) WalkingRoom(index, false);
        foreach (int index in _walkingWanted)
            WalkingRoom(index, true);
        _walkingRooms.Clear();
        _walkingRooms.UnionWith(_walkingWanted);
    }

    /// <summary>
    /// Enables at most the first four non-null lights of a room; the counter advances only while
    /// activating, because `&amp;&amp;` skips `retained++` otherwise.
    /// </summary>
    private void WalkingRoom(int index, bool active)
    {
        if (index < 0 || index >= _rooms.Count) return;
        int retained = 0;
        foreach (var light in _rooms[index].Lights)
            if (light != null)
                light.enabled = active && retained++ < 4;
        foreach (var particle in _rooms[index].Flames)
            if (particle != null)
            {
                // Stopping also clears live particles, so no flames linger in unlit rooms.
                if (active) particle.Play(true);
                else particle.Stop(true, ParticleSystemStopBehavior
                    .StopEmittingAndClear);
            }
    }

    internal static Color ToColor((float, float, float) value) =>
        new(value.Item1, value.Item2, value.Item3);

    /// <summary>
    /// Passing no viewer empties the wanted set, so every room goes dark.
    /// </summary>
    private void ReleaseWalkingLights() => WalkingLights(null);

    private void DeactivateRoot()
    {
        // The root is skipped once `_nativeRootLost` is set.
        if (!_nativeRootLost && _root != null) _root.SetActive(false);
    }

    private void DestroyRoot()
    {
        if (!_nativeRootLost && _root != null) UnityEngine.Object.Destroy(_root);
    }

    private void ReleaseTerraceMeshes()
    {
        // The destroy callback skips entries that are already null.
        OwnedResourceCleanup.ReleaseAll(_terraceMeshes, mesh =>
        {
            if (mesh != null) UnityEngine.Object.Destroy(mesh);
        });
    }

    private void ReleaseNaturalMeshes()
    {
        OwnedResourceCleanup.ReleaseValues(_naturalMeshes, mesh =>
        {
            if (mesh != null) UnityEngine.Object.Destroy(mesh);
        });
    }

    private void ReleaseStoneTexture()
    {
        // The stone texture is released here only when the scene has no session.
        if (_session == null) _scenery.ReleaseRiftStoneTexture();
    }

    private void DisposeScenery()
    {
        // Shared sources are disposed only by the scene that owns them.
        if (_ownsSources) _scenery.Dispose();
    }

    private void DisposeAssets()
    {
        if (_ownsSources) _assets!.Dispose();
    }

    private void DisposeSession()
    {
        _session?.Dispose();
    }

    /// <summary>
    /// Uses the same odd-cell snap and 0.15 outline margin as supply placement, against the room
    /// held in the fit state.
    /// </summary>
    private static bool SupportHasHeight(
        float px,
        float pz,
        ref ActorFitState a)
    {
        int cellX = Mathf.FloorToInt(px / 2.0f) * 2 + 1;
        int cellZ = Mathf.FloorToInt(pz / 2.0f) * 2 + 1;
        return a.room.FloorCells.Contains((cellX, cellZ)) &&
            (a.room.VisibleOutline?.Contains(px, pz, 0.15f) ?? true);
    }

    private static bool TryNaturalSupport(
        Vector3 offset,
        out RaycastHit hit,
        ref ActorFitState a)
    {
        // A 2-unit ray from one unit above the rotated offset must hit a static, walkable surface
        // (normal y at least 0.8) under this room's root.
        if (!Physics.Raycast(
                a.proposed + a.rotation * offset + Vector3.up,
                Vector3.down,
                out hit,
                2,
                a.mask,
                QueryTriggerInteraction.Ignore) ||
            hit.rigidbody != null ||
            hit.normal.y < 0.8f ||
            !hit.transform.IsChildOf(a.room.Root))
            return false;
        var local = a.room.Root.InverseTransformPoint(hit.point);
        // The hit must lie inside the natural area and within 0.025 of the expected terrain
        // height, or of 0 in built rooms, so it is the ground itself and not something resting on
        // it.
        if (a.blueprint.Natural != null &&
            !a.blueprint.Natural.Contains(local.x, local.z))
            return false;
        float expected = a.blueprint.Natural?.HeightAt(
            local.x, local.z) ?? 0;
        return Mathf.Abs(local.y - expected) <= 0.025f;
    }

    private static bool Support(
        Vector3 offset,
        ref ActorFitState a)
    {
        if (!TryNaturalSupport(offset, out var hit, ref a))
            return false;
        // The lowest and highest foot hits build up across calls that share the same state, and
        // support fails once they differ by more than 0.2.
        a.footLow = Mathf.Min(a.footLow, hit.point.y);
        a.footHigh = Mathf.Max(a.footHigh, hit.point.y);
        return a.footHigh - a.footLow <= 0.2f;
    }
}
