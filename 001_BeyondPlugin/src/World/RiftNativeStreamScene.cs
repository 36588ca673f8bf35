using System;
using System.Collections.Generic;
using System.Linq;
using Beyond.Core;
using UnityEngine;

namespace Beyond.Plugin.World;

/// <summary>
/// The rolling geometry of one endless Rift: one streamed room scene per loaded room id and one
/// streamed connection scene per planned link, all under the same origin. A new window only adds
/// rooms; rooms leave one at a time through <see cref="RemoveRoom"/> once the host has sealed and
/// released them. Doorways between loaded rooms are opened or closed from the barriers, the
/// authorised windows, the sealed rooms and the boss choices.
/// </summary>
internal sealed class RiftNativeStreamScene : IDisposable
{
    private readonly Dictionary<long, RiftNativeScene> _rooms = new();
    private readonly Dictionary<long, EndlessRiftStreamRoom> _descriptors = new();
    private readonly Dictionary<(long A, long B), RiftNativeScene> _connections = new();
    private readonly HashSet<long> _sealed = new();
    private readonly HashSet<long> _authorized = new();
    private readonly HashSet<long> _party = new();
    private EndlessBossChoice[] _choices = Array.Empty<EndlessBossChoice>();
    private long _forward = long.MaxValue;
    private bool _forwardOpen = true;
    private long _backward = long.MinValue;
    private bool _backwardOpen = true;
    private bool _disposed;

    internal RiftNativeStreamScene(EndlessRiftStreamPlan window, Vector3 origin, string run)
    {
        Origin = origin;
        Run = run;
        // The first window is taken as it is; nothing is loaded yet, so it cannot conflict.
        Adopt(window);
    }

    internal Vector3 Origin { get; }
    internal string Run { get; }
    /// <summary>The window most recently adopted.</summary>
    internal EndlessRiftStreamPlan Plan { get; private set; }
    internal IEnumerable<long> LoadedRooms => _rooms.Keys.ToArray();
    /// <summary>The arrival room, id 0, while it is loaded.</summary>
    internal RiftNativeScene EntryScene => RoomScene(0L);
    internal bool Failed => _rooms.Values.Any(scene => scene.Failed) || _connections.Values.Any(scene => scene.Failed);

    internal string Status
    {
        get
        {
            if (_disposed) return "Disposed.";
            var failed = _rooms.Values.Concat(_connections.Values).FirstOrDefault(scene => scene.Failed);
            if (failed != null) return failed.Status;
            int readyRooms = _rooms.Values.Count(scene => scene.Ready);
            int readyLinks = _connections.Values.Count(scene => scene.Ready);
            var pending = _rooms.Values.Concat(_connections.Values).FirstOrDefault(scene => !scene.Ready);
            return "rooms " + readyRooms + "/" + _rooms.Count + "; connections " + readyLinks + "/" + _connections.Count
                + (pending != null ? "; " + pending.Status : "");
        }
    }

    internal bool HasRoom(long id) => _rooms.ContainsKey(id);
    internal bool RoomReady(long id) => _rooms.TryGetValue(id, out var scene) && scene.Ready;
    /// <summary>A sealed room is on its way out: its doorways stay closed until it is removed or unsealed.</summary>
    internal bool RoomRetiring(long id) => _sealed.Contains(id);
    internal RiftNativeScene RoomScene(long id) => _rooms.TryGetValue(id, out var scene) ? scene : null;

    /// <summary>
    /// Rooms sit on the 72-unit grid under the shared origin, the same place the room scene puts
    /// its root, so the centre is known before the room is built.
    /// </summary>
    internal Vector3 RoomCentre(long id)
    {
        var layout = _descriptors[id].Layout;
        return Origin + new Vector3(layout.X * 72, 0, layout.Z * 72);
    }

    internal Vector3 EntryPoint(int participant) => EntryScene.EntryPoint(participant);

    internal bool ContainsPosition(Vector3 position) =>
        _rooms.Values.Any(scene => scene.ContainsPosition(position)) ||
        _connections.Values.Any(scene => scene.ContainsPosition(position));

    /// <summary>
    /// A position is safe ground for an actor when a built room that is neither excluded nor
    /// being retired holds it, or the built connection between two such rooms does.
    /// </summary>
    internal bool HasSafeActorSupport(Vector3 position, HashSet<long> excluded)
    {
        bool Safe(long id) => RoomReady(id) && !_sealed.Contains(id) && !excluded.Contains(id);
        foreach (var pair in _rooms)
            if (Safe(pair.Key) && pair.Value.ContainsPosition(position)) return true;
        foreach (var pair in _connections)
            if (pair.Value.Ready && Safe(pair.Key.A) && Safe(pair.Key.B) && pair.Value.ContainsPosition(position)) return true;
        return false;
    }

    /// <summary>How open to the sky the room holding the position is; 0 outside every built room.</summary>
    internal float OutdoorExposureAt(Vector3 position)
    {
        foreach (var scene in _rooms.Values)
            if (scene.Ready && scene.ContainsPosition(position)) return scene.OutdoorExposureAt(position);
        return 0f;
    }

    /// <summary>One line of diagnostics: the window, the build progress, the barriers and the marks.</summary>
    internal string ReadinessStatus =>
        "window=" + Plan?.FirstSpine + ".." + Plan?.LastSpine + " hash=" + Plan?.ContentHash
        + " ready=" + (Plan != null && ReadyFor(Plan.ContentHash)) + " " + Status
        + " forward=" + _forward + (_forwardOpen ? "" : " closed") + " backward=" + _backward + (_backwardOpen ? "" : " closed")
        + " sealed=[" + string.Join(",", _sealed.OrderBy(id => id)) + "] authorized=" + _authorized.Count
        + " party=[" + string.Join(",", _party.OrderBy(id => id)) + "] choices=" + _choices.Length;

    /// <summary>One room's state and the state of each doorway towards its linked neighbours.</summary>
    internal string RoomDoorStatus(long id)
    {
        if (!_rooms.TryGetValue(id, out var scene)) return id + ":unloaded";
        var doors = _connections.Keys.Where(pair => pair.A == id || pair.B == id)
            .Select(pair => pair.A == id ? pair.B : pair.A)
            .Select(other => Socket(id, other) + (scene.StreamDoorPassable(Socket(id, other)) ? "=open" : "=closed"));
        return id + ":" + (scene.Ready ? "ready" : scene.Failed ? "failed" : "building")
            + (_sealed.Contains(id) ? ",sealed" : "") + (_authorized.Contains(id) ? ",authorized" : "")
            + " " + string.Join(" ", doors);
    }

    /// <summary>
    /// The loaded room holding the position, or else the one whose centre is horizontally
    /// closest. Returns -1 only when nothing is loaded.
    /// </summary>
    internal long RoomAtOrNearest(Vector3 position)
    {
        long nearest = -1;
        float nearestScore = float.MaxValue;
        foreach (var pair in _rooms)
        {
            if (pair.Value.ContainsPosition(position)) return pair.Key;
            var offset = RoomCentre(pair.Key) - position;
            float score = offset.x * offset.x + offset.z * offset.z;
            if (score < nearestScore)
            {
                nearest = pair.Key;
                nearestScore = score;
            }
        }
        return nearest;
    }

    /// <summary>
    /// Advances the first unfinished scene by one step, rooms before connections and nearer
    /// spines first. Returns false when every scene is ready or failed, so nothing is left to do.
    /// </summary>
    internal bool Step()
    {
        if (_disposed) return false;
        var next = _rooms.OrderBy(pair => EndlessRiftStreamPlanner.TravelSpineOrdinal(pair.Key)).ThenBy(pair => pair.Key)
            .Select(pair => pair.Value).Concat(_connections.Values)
            .FirstOrDefault(scene => !scene.Ready && !scene.Failed);
        if (next == null) return false;
        next.Step();
        // A scene that has just become ready can now take its doorway state.
        if (next.Ready) ApplyDoors();
        return true;
    }

    /// <summary>
    /// True when the adopted window has this content hash and every one of its rooms and links is
    /// built.
    /// </summary>
    internal bool ReadyFor(string contentHash)
    {
        if (_disposed || Failed || Plan == null || Plan.ContentHash != contentHash) return false;
        foreach (var room in Plan.Rooms)
            if (!RoomReady(room.Id)) return false;
        foreach (var link in Plan.Links)
            if (!_connections.TryGetValue((link.A, link.B), out var scene) || !scene.Ready) return false;
        return true;
    }

    /// <summary>
    /// Takes a new window. Rooms already loaded stay; the window's new rooms and links are queued.
    /// A loaded room must keep its exact content, and a room being retired cannot come back in.
    /// </summary>
    internal bool TrySetWindow(EndlessRiftStreamPlan window, out string stall)
    {
        stall = "";
        if (_disposed || Failed)
        {
            stall = "Room preparation stopped.";
            return false;
        }
        if (Plan != null && window.Seed != Plan.Seed)
        {
            stall = "The new window belongs to another Rift.";
            return false;
        }
        foreach (var room in window.Rooms)
        {
            if (_descriptors.TryGetValue(room.Id, out var loaded) && loaded.ContentHash != room.ContentHash)
            {
                stall = "Loaded room " + room.Id + " differs from the new window.";
                return false;
            }
            if (_sealed.Contains(room.Id))
            {
                stall = "Waiting for room " + room.Id + " to finish retiring.";
                return false;
            }
        }
        Adopt(window);
        return true;
    }

    /// <summary>
    /// Once the window with this hash is fully built its rooms may be walked into. Returns whether
    /// that is the case.
    /// </summary>
    internal bool AuthorizeWindow(string contentHash)
    {
        if (!ReadyFor(contentHash)) return false;
        foreach (var room in Plan.Rooms) _authorized.Add(room.Id);
        ApplyDoors();
        return true;
    }

    /// <summary>
    /// Doorways into rooms whose travel spine lies past this one are closed; when open is false the
    /// barrier spine itself is closed too.
    /// </summary>
    internal void SetForwardBarrier(long spine, bool open)
    {
        _forward = spine;
        _forwardOpen = open;
        ApplyDoors();
    }

    /// <summary>
    /// Doorways into rooms whose travel spine lies before this one are closed; when open is false
    /// the barrier spine itself is closed too.
    /// </summary>
    internal void SetBackwardBarrier(long spine, bool open)
    {
        _backward = spine;
        _backwardOpen = open;
        ApplyDoors();
    }

    /// <summary>The rooms the party stands in, as last reported; kept for the diagnostics.</summary>
    internal void SetPartyRooms(long[] rooms)
    {
        _party.Clear();
        _party.UnionWith(rooms ?? Array.Empty<long>());
    }

    /// <summary>
    /// Once a checkpoint's arena is chosen and not yet cleared, the doorways of its other
    /// candidate arena close, so the party commits to one route.
    /// </summary>
    internal void SetBossChoices(EndlessBossChoice[] choices)
    {
        _choices = choices ?? Array.Empty<EndlessBossChoice>();
        ApplyDoors();
    }

    /// <summary>
    /// Lights the room nearest the viewer, when its centre is within 100 units, and up to four
    /// linked neighbours, as a single scene does; with no viewer every room's lights go out.
    /// </summary>
    internal void WalkingLights(Vector3? viewer = null)
    {
        var lit = new HashSet<long>();
        if (viewer is Vector3 actor && _rooms.Count > 0)
        {
            long first = RoomAtOrNearest(actor);
            var offset = RoomCentre(first) - actor;
            if (offset.sqrMagnitude <= 100 * 100)
            {
                lit.Add(first);
                foreach (var pair in _connections.Keys)
                    if ((pair.A == first || pair.B == first) && lit.Count < 5)
                        lit.Add(pair.A == first ? pair.B : pair.A);
            }
        }
        foreach (var room in _rooms)
            room.Value.WalkingSingleRoomLights(lit.Contains(room.Key));
    }

    internal void SealRoom(long id, bool seal)
    {
        if (seal) _sealed.Add(id);
        else _sealed.Remove(id);
        ApplyDoors();
    }

    /// <summary>
    /// A room counts as sealed when it is marked so and no built doorway into or out of it is
    /// passable.
    /// </summary>
    internal bool RoomSealed(long id)
    {
        if (!_sealed.Contains(id)) return false;
        foreach (var pair in _connections.Keys)
        {
            if (pair.A != id && pair.B != id) continue;
            long other = pair.A == id ? pair.B : pair.A;
            if (_rooms.TryGetValue(id, out var scene) && scene.StreamDoorPassable(Socket(id, other))) return false;
            if (_rooms.TryGetValue(other, out var neighbour) && neighbour.StreamDoorPassable(Socket(other, id))) return false;
        }
        return true;
    }

    /// <summary>Releases the room and every connection that touches it.</summary>
    internal void RemoveRoom(long id)
    {
        if (_rooms.TryGetValue(id, out var scene))
        {
            scene.Dispose();
            _rooms.Remove(id);
        }
        foreach (var pair in _connections.Keys.Where(pair => pair.A == id || pair.B == id).ToArray())
        {
            _connections[pair].Dispose();
            _connections.Remove(pair);
        }
        _descriptors.Remove(id);
        _sealed.Remove(id);
        _authorized.Remove(id);
        _party.Remove(id);
        ApplyDoors();
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        foreach (var scene in _rooms.Values) scene.Dispose();
        foreach (var scene in _connections.Values) scene.Dispose();
        _rooms.Clear();
        _connections.Clear();
        _descriptors.Clear();
    }

    private void Adopt(EndlessRiftStreamPlan window)
    {
        Plan = window;
        foreach (var room in window.Rooms)
        {
            if (_rooms.ContainsKey(room.Id)) continue;
            _descriptors.Add(room.Id, room);
            _rooms.Add(room.Id, RiftNativeScene.CreateStreamRoom(window.MapPlan, Origin, room));
        }
        foreach (var link in window.Links)
        {
            if (_connections.ContainsKey((link.A, link.B))) continue;
            _connections.Add((link.A, link.B), RiftNativeScene.CreateStreamConnection(window.MapPlan, Origin,
                _descriptors[link.A].Layout, _descriptors[link.B].Layout));
        }
    }

    /// <summary>The world socket of one room that faces its grid neighbour.</summary>
    private RiftSocket Socket(long from, long to)
    {
        var a = _descriptors[from].Layout;
        var b = _descriptors[to].Layout;
        return RiftRoomCatalogue.Direction(Math.Sign(b.X - a.X), Math.Sign(b.Z - a.Z));
    }

    private bool Walkable(long id)
    {
        long spine = EndlessRiftStreamPlanner.TravelSpineOrdinal(id);
        if (spine > _forward || !_forwardOpen && spine == _forward) return false;
        if (spine < _backward || !_backwardOpen && spine == _backward) return false;
        if (!RoomReady(id) || _sealed.Contains(id) || !_authorized.Contains(id)) return false;
        var room = _descriptors[id];
        if (room.IsBossCandidate)
            foreach (var choice in _choices)
                if (choice.Checkpoint == room.CheckpointOrdinal && !choice.Cleared && choice.RoomId != id) return false;
        return true;
    }

    /// <summary>
    /// A doorway between two linked rooms is open only when both rooms are walkable and the
    /// connection between them is built. Room scenes ignore the call until they are ready, so this
    /// runs again whenever a scene finishes.
    /// </summary>
    private void ApplyDoors()
    {
        if (_disposed) return;
        bool changed = false;
        foreach (var pair in _connections)
        {
            if (!_rooms.TryGetValue(pair.Key.A, out var a) || !_rooms.TryGetValue(pair.Key.B, out var b)) continue;
            bool open = pair.Value.Ready && Walkable(pair.Key.A) && Walkable(pair.Key.B);
            var fromA = Socket(pair.Key.A, pair.Key.B);
            var fromB = Socket(pair.Key.B, pair.Key.A);
            changed |= a.StreamDoorPassable(fromA) != open || b.StreamDoorPassable(fromB) != open;
            a.SetStreamDoorPassable(fromA, open);
            b.SetStreamDoorPassable(fromB, open);
        }
        // Moved doorway colliders must be synced before the next sealing check or raycast.
        if (changed) Physics.SyncTransforms();
    }
}
