/*
 * Builds the Rift scene as a lazy sequence of small actions that the caller runs one at a time. It
 * waits for an optional prebuilt session, works out each room's blueprint from its sockets and
 * links, and loads the prefabs those blueprints need. It then builds the rooms, the connectors
 * between linked rooms and, outside catalogue mode, the screens, and ends with physics clearance
 * probes. Later steps read state that earlier actions write (the blueprints map, the required set,
 * _rooms), so the caller must run each yielded action before asking for the next. A failed check
 * throws from inside its action and aborts the build.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using Beyond.Core;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;
using Debug = UnityEngine.Debug;

namespace Beyond.Plugin.World
{
    internal sealed partial class RiftNativeScene : IDisposable
    {
        public IEnumerable<Action> RealisedSteps()
        {
            // A positive QuestPreview replaces every room, connector and probe step below with the
            // quest scenery steps.
            if (Plan.Request.QuestPreview > 0)
            {
                foreach (var step in QuestScenerySteps()) yield return step;
            }
            else
            {
            if (_session != null)
            {
                // This action is yielded until the session is Ready. Each run rethrows a session
                // failure with its status, so a failed session ends the build instead of polling
                // forever.
                Action ready = () =>
                {
                    if (_session.Failed) throw new InvalidOperationException(_session.Status);
                };
                while (!_session.Ready) yield return ready;
            }
            // Filled by the per-room actions and read directly in the iterator body further down,
            // so each of those actions must have run before the rooms are built.
            var blueprints = new Dictionary<int, RiftRoomBlueprint>();
            // Starts with the connector's native sources; room dressing and clutter prefabs are
            // added later, and the set drops duplicates.
            var required = new HashSet<string>(RiftConnectorLayout.NativeSources,
                StringComparer.Ordinal);
            foreach (var room in _layout)
            {
                yield return () =>
                {
                    // Catalogue rooms start from their catalogue sockets; other rooms get only the
                    // directions of linked neighbours. For example, a neighbour at X+1 adds
                    // Direction(1, 0).
                    var socket = IsCatalogue
                        ? RiftRoomCatalogue.ByPrefab[room.Prefab].Sockets
                        : RiftSocket.None;
                    foreach (var connection in _links)
                    {
                        // A link can name this room at either end; -1 marks links that do not
                        // touch it.
                        var neighbour = connection.A == room.Index ? connection.B
                            : connection.B == room.Index ? connection.A : -1;
                        if (neighbour >= 0)
                        {
                            socket |= RiftRoomCatalogue.Direction(
                                _layout[neighbour].X - room.X,
                                _layout[neighbour].Z - room.Z);
                        }
                    }
                    // The mask is in world directions, but the root is later turned by
                    // QuarterTurns × 90°, so the mask is rotated by the complementary count. One
                    // turn gives 3, and % 4 maps 0 turns to 0 rather than 4.
                    var rotated = RiftRoomCatalogue.Rotate(socket, (4 - room.QuarterTurns) % 4);
                    var blueprint = _session != null
                        ? _session.Blueprint(room.Prefab, rotated)
                        : RiftRoomBlueprints.Build(room.Prefab, rotated);
                    // Add throws on a repeated index, so each layout index must appear only once.
                    blueprints.Add(room.Index, blueprint);
                    if (_ownsSources)
                    {
                        foreach (var dressing in blueprint.Dressing)
                        {
                            required.Add(dressing.Prefab);
                        }
                        foreach (var clutter in RiftOutdoorDressing.Build(blueprint))
                        {
                            required.Add(clutter.Prefab);
                        }
                        // Natural rooms, and rooms with any timber floor cell, also require
                        // Rock_4.
                        if (blueprint.Natural != null
                            || blueprint.Floor.Any(t => t.Timber)) required.Add("Rock_4");
                    }
                };
            }
            if (_ownsSources)
            {
                // Ordinal sorting hands the loader the same order on every run, whatever the set's
                // internal order.
                foreach (var step in _assets.LoadSteps(required.OrderBy(
                    s => s, StringComparer.Ordinal))) yield return step;
            }
            Action validateAssets = () =>
            {
                // The Null device type covers runs without graphics, and those skip the instancing
                // requirement.
                if (!SystemInfo.supportsInstancing
                    && SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null)
                {
                    throw new InvalidOperationException(
                        "Native Rift construction requires GPU instancing.");
                }
                _scenery.CheckRiftFloor();
            };
            yield return validateAssets;
            foreach (var room in _layout)
            {
                var blueprint = blueprints[room.Index];
                var model = new Room
                {
                    Blueprint = blueprint
                };
                yield return () =>
                {
                    var root = new GameObject(room.Prefab);
                    root.transform.SetParent(_root.transform, false);
                    // Layout cells are 72 units apart, so a room at X 2, Z -1 sits at (144, 0,
                    // -72) under _root.
                    root.transform.localPosition = new Vector3(room.X * 72,
                        0, room.Z * 72);
                    root.transform.localRotation = Quaternion.Euler(
                        0, room.QuarterTurns * 90, 0);
                    model.Root = root.transform;
                    // The box is centred half the ceiling height above the root. A ceiling of 20
                    // gives a centre 10 up and a size of 72 × 30 × 72.
                    model.Bounds = new Bounds(
                        root.transform.position + Vector3.up
                        * (blueprint.CeilingHeight * 0.5f),
                        new Vector3(72,
                            blueprint.CeilingHeight + 10,
                            72));
                    if (blueprint.Natural != null)
                    {
                        model.VisibleOutline = RiftNaturalOutline.For(
                            blueprint.Template.NaturalIndex,
                            blueprint.Template.Category
                                == RiftRoomCategory.OutdoorClearing)
                            .WithSockets(blueprint.Openings,
                                blueprint.DoorWidth);
                    }
                    foreach (var t in blueprint.Floor)
                    {
                        if (!t.Timber) model.FloorCells.Add((t.X, t.Z));
                    }
                    // The connector code below indexes _rooms by layout index, so rooms must be
                    // added in layout order.
                    _rooms.Add(model);
                };
                // With a session, the room is cloned from its prebuilt module; otherwise it is
                // built piece by piece.
                if (_session != null)
                {
                    foreach (var step in CloneRoomSteps(model,
                        _session.Module(room.Prefab), 0)) yield return step;
                }
                else
                {
                foreach (var step in RoomSteps(model)) yield return step;
                }
                foreach (var step in AquaticSteps(model, room.Index))
                {
                    yield return step;
                }
                // Runs after the room, clone and aquatic steps, so batching covers everything they
                // added.
                yield return () =>
                {
                    FinalizeBatches(model);
                    _finished++;
                };
            }
            foreach (var connection in _links)
            {
                var a = _layout[connection.A];
                var b = _layout[connection.B];
                var delta = new Vector3(b.X - a.X, 0, b.Z - a.Z);
                // The connector root sits at room A's centre and faces B. For neighbours one cell
                // apart, B's centre is 72 ahead, so reserved half extents of 30 give a passage
                // from 30 to 42.
                var edge = RiftRoomCatalogue.ByPrefab[a.Prefab].ReservedHalfExtent;
                var otherEdge = 72 - RiftRoomCatalogue.ByPrefab[b.Prefab].ReservedHalfExtent;
                // The taller of the two doors sets the passage height, so the passage fits both
                // rooms.
                var passageHeight = Math.Max(
                    _rooms[connection.A].Blueprint.DoorHeight,
                    _rooms[connection.B].Blueprint.DoorHeight);
                var layout = RiftConnectorLayout.Create(
                    _rooms[connection.A].Blueprint.Natural != null,
                    _rooms[connection.B].Blueprint.Natural != null,
                    edge, otherEdge, passageHeight,
                    RiftOutdoorDressing.StyleFor(_rooms[connection.A].Blueprint.Template.NaturalIndex)
                        == RiftOutdoorStyle.Rainforest,
                    RiftOutdoorDressing.StyleFor(_rooms[connection.B].Blueprint.Template.NaturalIndex)
                        == RiftOutdoorStyle.Rainforest,
                    _rooms[connection.A].Blueprint.Template.NaturalIndex,
                    _rooms[connection.B].Blueprint.Template.NaturalIndex);
                var model = new Room
                {
                    Connector = layout
                };
                yield return () =>
                {
                    var root = new GameObject(
                        "Rift connection " + connection.A + "-" + connection.B);
                    root.transform.SetParent(_root.transform, false);
                    root.transform.localPosition = new Vector3(
                        a.X * 72, 0, a.Z * 72);
                    // Facing the root along delta lets the connector be laid out along local
                    // forward, whatever direction the link runs.
                    root.transform.localRotation = Quaternion.LookRotation(delta);
                    model.Root = root.transform;
                    // For a one-cell delta, delta × 36 is the midpoint between the two room
                    // centres.
                    model.Bounds = new Bounds(root.transform.position + delta * 36f
                        + Vector3.up * (passageHeight * 0.5f),
                        new Vector3(80, passageHeight + 6, 80));
                };
                if (_session != null)
                {
                    foreach (var step in CloneRoomSteps(model,
                        _session.Module(layout.Key), 1))
                    {
                        yield return step;
                    }
                }
                else
                {
                foreach (var step in ConnectorSteps(model, layout))
                {
                    yield return step;
                }
                }
                // Only Rambla and Estuary connectors get junction surfaces. These are sized from
                // room B's door when StartOutdoor is set, and from room A's door otherwise.
                if (layout.Style == RiftConnectorStyle.Rambla
                    || layout.Style == RiftConnectorStyle.Estuary)
                {
                    var connectedRoom = layout.StartOutdoor
                        ? _rooms[connection.B].Blueprint
                        : _rooms[connection.A].Blueprint;
                    foreach (var surface in RiftConnectorJunction.Build(
                        layout, connectedRoom.DoorWidth, connectedRoom.DoorHeight))
                    {
                        foreach (var step in NaturalSourceSteps(model, surface,
                            RiftSnowCover.ConnectorSurfaces(layout, surface))) yield return step;
                    }
                }
                // Connectors go into _connectors rather than _rooms, so the clearance probes below
                // never visit them.
                yield return () =>
                {
                    FinalizeBatches(model);
                    _connectors.Add(model);
                };
            }
            if (!IsCatalogue)
            {
                foreach (var step in ScreenSteps(blueprints))
                {
                    yield return step;
                }
            }
            // Pushes the transforms just placed into the physics scene, so the overlap queries
            // below find colliders where they now are.
            yield return () => Physics.SyncTransforms();
            foreach (var room in _rooms)
            {
                // Each room's probes run as one action; the first blocked probe throws and stops
                // the whole sequence.
                yield return () =>
                {
                    int index = 0;
                    foreach (var (x, z) in RiftRoomBlueprints.ArrivalPads)
                    {
                        Probe("arrival " + index++, new Vector3(x, 0, z), 0.45f, 2f);
                    }
                    index = 0;
                    foreach (var enemy in room.Blueprint.Enemies)
                    {
                        // The radius is capped at 0.45 and shrinks for enemies whose maximum body
                        // radius is smaller.
                        Probe("encounter " + index++, new Vector3(
                            enemy.X,
                            enemy.Height,
                            enemy.Z), Math.Min(0.45f, enemy.MaximumBodyRadius), 2f);
                    }
                    foreach (var direction in new[]
                    {
                        Vector3.forward,
                        Vector3.right,
                        Vector3.back,
                        Vector3.left,
                    })
                    {
                        var socket = RiftRoomCatalogue.Direction(
                            (int)direction.x,
                            (int)direction.z);
                        if (!room.Blueprint.Openings.HasFlag(socket))
                        {
                            continue;
                        }
                        // This vector is perpendicular to the door direction in the floor plane;
                        // for forward (0,0,1) it is (1,0,0).
                        var lateral = new Vector3(
                            direction.z,
                            0,
                            -direction.x);
                        // Probes start 1 unit in from one door edge and step by 2, at HalfExtent -
                        // 1 along the door direction. A door width of 6 gives offsets -2, 0 and 2.
                        for (float offset = -room.Blueprint.DoorWidth * 0.5f + 1f;
                            offset < room.Blueprint.DoorWidth * 0.5f;
                            offset += 2f)
                        {
                            Probe("door " + socket, direction
                                * (room.Blueprint.HalfExtent - 1)
                                + lateral * offset, 0.45f, 2f);
                        }
                    }
                    // Boss rooms also probe the centre and a ring of 16 points, one every 22.5°
                    // (π/8), 2 units inside BossClearRadius. Each of these probes has radius 1 and
                    // height 6.
                    if (room.Blueprint.BossClearRadius > 0)
                    {
                        Probe("arena centre", Vector3.zero, 1f, 6f);
                        for (int i = 0;
                            i < 16;
                            i++)
                        {
                            float angle = i * Mathf.PI * 0.125f;
                            Probe("arena edge " + i, new Vector3(
                                    Mathf.Sin(angle),
                                    0,
                                    Mathf.Cos(angle))
                                * (room.Blueprint.BossClearRadius - 2f), 1f, 6f);
                        }
                    }

                    // Tests a capsule placed at a point in the room's local frame against
                    // static_solid colliders only, ignoring triggers. It throws a diagnostic on
                    // any hit.
                    void Probe(string probe, Vector3 local, float radius = 0.45f, float height = 2f)
                    {
                        // The 0.2 lift puts the capsule's lowest point 0.2 above the probe point.
                        // TransformPoint applies the room's position and turn.
                        var position = room.Root.TransformPoint(local + Vector3.up * 0.2f);
                        // The sphere centres are inset by the radius, so the capsule spans exactly
                        // from position to position + height.
                        if (Physics.OverlapCapsuleNonAlloc(position + Vector3.up * radius,
                            position + Vector3.up * (height - radius), radius, _clearanceHits,
                            LayerMask.GetMask("static_solid"), QueryTriggerInteraction.Ignore) == 0)
                        {
                            return;
                        }
                        var blocker = _clearanceHits[0];
                        var path = blocker.name;
                        // Builds the blocker's hierarchy path up to, but not including, the room
                        // root. Prepending stops once the path reaches 240 characters.
                        for (var parent = blocker.transform.parent;
                            parent != null && parent != room.Root && path.Length < 240;
                            parent = parent.parent)
                        {
                            path = parent.name + "/" + path;
                        }
                        var centre = room.Root.InverseTransformPoint(blocker.bounds.center);
                        // Invariant formatting keeps the numbers culture-independent, each shown
                        // to two decimals.
                        throw new InvalidOperationException(FormattableString.Invariant(
                            $"Rift clearance blocked: {room.Root.name}; probe {probe}; local ({local.x:0.00},{local.y:0.00},{local.z:0.00}); radius {radius:0.00}, height {height:0.00}; blocker {blocker.GetType().Name} {path}; local bounds centre ({centre.x:0.00},{centre.y:0.00},{centre.z:0.00}); world bounds size ({blocker.bounds.size.x:0.00},{blocker.bounds.size.y:0.00},{blocker.bounds.size.z:0.00})."));
                    }
                };
            }
            }
        }
    }
}
