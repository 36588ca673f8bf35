/*
 * Builds one fixed-size Endless Rift chapter map. A seed and chapter number pick a 13- or 14-room
 * layout from a fixed cell list, turned and possibly mirrored, and join the rooms with a fixed
 * link set that has one loop and two side spurs. Each room then gets a role and a catalogue
 * template whose sockets fit its links. Validate rechecks the finished rooms against the map rules
 * and each room's floor before a RiftPlan is returned. Every choice draws from one of two
 * RiftRandom streams keyed by the seed and chapter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Threading;

namespace Beyond.Core;

public static class EndlessRiftPlanner
{
    /// <summary>
    /// Shorthand overload that uses rank 1 and an atlas with no entries, and forwards only the
    /// roster, shared-reward, combat, item-level and tablet-drop rules. The reward, balance, entry
    /// and early-loot rules stay 0, and no empowered snapshot or optional roster is passed.
    /// </summary>
    public static RiftPlan Generate(
        uint expeditionSeed,
        long chapter,
        CancellationToken cancellation = default,
        int rosterRule = 0,
        int sharedRewardRule = 0,
        int combatRule = 0,
        int itemLevelRule = 0,
        int tabletDropRule = 0)
        => Generate(
            expeditionSeed,
            chapter,
            rank: 1,
            new AtlasSnapshot(
                Array.Empty<string>(),
                AtlasAffixFocus.Lightning,
                "beyond-atlas-7"),
            cancellation,
            rosterRule: rosterRule,
            sharedRewardRule: sharedRewardRule,
            combatRule: combatRule,
            itemLevelRule: itemLevelRule,
            tabletDropRule: tabletDropRule);

    public static RiftPlan Generate(
        uint expeditionSeed, long chapter, int rank, AtlasSnapshot atlas,
        CancellationToken cancellation = default,
        int rewardRule = 0,
        int balanceRule = 0,
        int entryRule = 0,
        int rosterRule = 0,
        int sharedRewardRule = 0,
        int earlyLootRule = 0,
        int combatRule = 0,
        EmpoweredRiftSnapshot empowered = null,
        int itemLevelRule = 0,
        int tabletDropRule = 0,
        RiftOptionalRoster optionalRoster = null)
    {
        if (chapter < 0) throw new ArgumentOutOfRangeException(nameof(chapter));
        cancellation.ThrowIfCancellationRequested();
        // Both streams hang off this chapter key with different suffixes, so layout shape and
        // module picks draw separately from each other.
        string key = "endless-rift-landscape-1/" + chapter.ToString(CultureInfo.InvariantCulture);
        var shape = new RiftRandom(expeditionSeed, key + "/shape");
        var module = new RiftRandom(expeditionSeed, key + "/modules");
        // The order of shape draws fixes the layout: two draws combine into the request seed, then
        // room count, rotation and mirror follow. Reordering them changes every chapter.
        uint seed = (uint)(shape.Next(int.MaxValue) ^ (shape.Next(int.MaxValue) << 1));
        // Gives 13 or 14 rooms; a 14th room uses the last cell and the extra 0-13 link below.
        int count = 13 + shape.Next(2);
        int rotation = shape.Next(4);
        bool mirror = shape.Next(2) == 1;
        // Mirroring and quarter turns keep coordinates within ±2 and keep cell 0 at the origin,
        // both of which Validate requires.
        var transformed = Cells.Take(count)
            .Select(p => Transform(p.X, p.Z, rotation, mirror)).ToArray();
        var links = new List<RiftLink>();
        // Rooms 0 to 9 form the main chain ending at the guardian. Links 3-10-5 make a loop beside
        // 3-4-5, of equal length so the route to room 9 stays nine hops, and 1-11-12 is a dead-end
        // spur.
        for (int i = 1; i < 10; i++) links.Add(new RiftLink(i - 1, i));
        links.Add(new RiftLink(3, 10));
        links.Add(new RiftLink(5, 10));
        links.Add(new RiftLink(1, 11));
        links.Add(new RiftLink(11, 12));
        if (count == 14) links.Add(new RiftLink(0, 13));
        var rooms = new RiftRoom[count];
        for (int index = 0; index < count; index++)
        {
            cancellation.ThrowIfCancellationRequested();
            var role = index == 0 ? RiftRoomRole.Entry
                : index == 9 ? RiftRoomRole.Guardian
                : index == 3 || index == 8 ? RiftRoomRole.Objective
                : index == 10 ? RiftRoomRole.Branch
                : RiftRoomRole.Combat;
            // Only combat rooms on the main chain can become passages, on a one-in-three draw. The
            // module stream is consumed only when the first two tests pass, so changing them
            // shifts every later template pick.
            if (role == RiftRoomRole.Combat && index < 10 && module.Next(3) == 0)
                role = RiftRoomRole.Passage;
            var n = Connections(index, transformed, links);
            // A template is added once per quarter turn that fits, so templates that fit in more
            // turns are more likely to be picked below.
            var matches = new List<(RiftRoomTemplate Template, int Turn)>();
            foreach (var template in RiftRoomCatalogue.All)
            {
                if (template.Category != RiftRoomCatalogue.Category(role)) continue;
                if (template.Heavy is not null) continue;
                // Use the largest footprint for legality rather than the
                // currently smallest module. A room that can rotate must remain
                // valid in every direction it may be asked to use.
                if (template.ReservedHalfExtent > 28) continue;
                if (template.ReservedHeadroom > 80f) continue;
                for (int turn = 0; turn < 4; turn++)
                    if (template.Supports(n, turn)) matches.Add((template, turn));
            }
            if (matches.Count == 0)
                throw new InvalidOperationException("No supported Endless Rift room for " + role + ".");
            var placed = matches[module.Next(matches.Count)];
            rooms[index] = new RiftRoom(index, transformed[index].X,
                transformed[index].Z, placed.Template.Prefab, placed.Turn, role);
        }
        var request = new RiftRequest(seed, rank, atlas, rewardRule, balanceRule, entryRule,
            rosterRule, sharedRewardRule, earlyLootRule, 0, combatRule, empowered,
            itemLevelRule, tabletDropRule, optionalRoster);
        // Validate sees the links in build order; only the plan gets them sorted by A then B.
        Validate(rooms, links, cancellation);
        return new RiftPlan(request, rooms, links
            .OrderBy(link => link.A).ThenBy(link => link.B).ToArray(),
            rooms.Length, expeditionSeed, chapter, true);
    }
    /// <summary>
    /// Mirrors across the Z axis, then turns a quarter at a time. For example, (1,2) with turn 1
    /// gives (2,-1), and with mirroring first it gives (2,1).
    /// </summary>
    static (int X, int Z) Transform(int x, int z, int turn, bool mirror)
    {
        if (mirror) x = -x;
        return turn switch { 0 => (x, z), 1 => (z, -x), 2 => (-x, -z), _ => (-z, x) };
    }
    /// <summary>
    /// ORs the direction from room to every linked room into one socket mask; links that don't
    /// touch the room are skipped.
    /// </summary>
    static RiftSocket Connections(int room, (int X, int Z)[] cells,
        IReadOnlyList<RiftLink> links)
    {
        RiftSocket result = RiftSocket.None;
        foreach (var link in links)
        {
            int other = link.A == room ? link.B : link.B == room ? link.A : -1;
            if (other >= 0) result |= RiftRoomCatalogue.Direction(
                cells[other].X - cells[room].X, cells[other].Z - cells[room].Z);
        }
        return result;
    }
    /// <summary>
    /// Rechecks the built layout from scratch and throws InvalidOperationException at the first
    /// broken rule.
    /// </summary>
    static void Validate(RiftRoom[] rooms, List<RiftLink> links,
        CancellationToken cancellation)
    {
        // Room 0 must be the only entry and sit at the origin, room 9 the only guardian, and no
        // two rooms may share a cell.
        if (rooms.Length is < 13 or > 14 || rooms[0].Role != RiftRoomRole.Entry
            || rooms[0].X != 0 || rooms[0].Z != 0 || rooms[9].Role != RiftRoomRole.Guardian
            || rooms.Count(room => room.Role == RiftRoomRole.Entry) != 1
            || rooms.Count(room => room.Role == RiftRoomRole.Guardian) != 1
            || rooms.Select(room => (room.X, room.Z)).Distinct().Count() != rooms.Length)
            throw new InvalidOperationException("Invalid Endless Rift chapter identity or room count.");
        var adjacency = new List<int>[rooms.Length];
        for (int i = 0; i < adjacency.Length; i++) adjacency[i] = new List<int>();
        var pairs = new HashSet<(int, int)>();
        foreach (var link in links)
        {
            // Each link must be stored lower index first, appear once, and join rooms that
            // Direction reports as adjacent (non-None).
            if (link.A < 0 || link.B >= rooms.Length || link.A >= link.B
                || !pairs.Add((link.A, link.B))
                || RiftRoomCatalogue.Direction(rooms[link.B].X - rooms[link.A].X,
                    rooms[link.B].Z - rooms[link.A].Z) == RiftSocket.None)
                throw new InvalidOperationException("Invalid Endless Rift connection.");
            adjacency[link.A].Add(link.B);
            adjacency[link.B].Add(link.A);
        }
        var distance = RiftObjectiveRules.RoomDistances(rooms.Length, links);
        // For a connected graph, links minus rooms plus one counts independent cycles, so exactly
        // one loop is allowed; for example, 13 rooms need 13 links. The guardian must be a dead
        // end with distance 9, and some room must have three or more neighbours.
        if (distance.Any(value => value < 0)
            || distance[9] != 9 || adjacency[9].Count != 1
            || links.Count - rooms.Length + 1 != 1
            || !adjacency.Any(next => next.Count >= 3))
            throw new InvalidOperationException("Endless Rift lost its reachable route, terminal boss, branch or loop.");
        for (int roomIndex = 0; roomIndex < rooms.Length; roomIndex++)
        {
            cancellation.ThrowIfCancellationRequested();
            RiftRoom room = rooms[roomIndex];
            if (room.Index != roomIndex
                || Math.Abs(room.X) > 2 || Math.Abs(room.Z) > 2
                || room.IsConclave || !RiftRoomCatalogue.ByPrefab.TryGetValue(room.Prefab, out var template)
                || template.Category != RiftRoomCatalogue.Category(room.Role)
                || template.ReservedHalfExtent > 28
                || template.ReservedHeadroom > 80f)
                throw new InvalidOperationException("Invalid Endless Rift module identity or reserved cell.");
            // Recomputes the sockets from the links rather than trusting the mask used during
            // placement.
            RiftSocket required = RiftSocket.None;
            foreach (int other in adjacency[roomIndex])
                required |= RiftRoomCatalogue.Direction(rooms[other].X - room.X, rooms[other].Z - room.Z);
            if (!template.Supports(required, room.QuarterTurns))
                throw new InvalidOperationException("Invalid Endless Rift module sockets.");
            // Rotating by (4 - QuarterTurns) % 4 puts the required sockets back into the
            // template's own frame; for example, QuarterTurns 1 rotates by 3.
            ValidateFloor(RiftRoomBlueprints.Build(room.Prefab,
                RiftRoomCatalogue.Rotate(required, (4 - room.QuarterTurns) % 4)));
        }
    }
    /// <summary>
    /// Floor tiles sit two units apart, so the search steps by 2 along each axis.
    /// </summary>
    static readonly (int X, int Z)[] FloorDirections = { (0, 2), (2, 0), (0, -2), (-2, 0) };
    /// <summary>
    /// Index i is room i's untransformed grid cell; only the first 13 or 14 are used.
    /// </summary>
    static readonly (int X, int Z)[] Cells =
    {
        (0, 0), (0, 1), (0, 2), (1, 2), (2, 2), (2, 1), (2, 0),
        (1, 0), (1, -1), (2, -1), (1, 1), (-1, 1), (-2, 1), (-1, 0)
    };
    /// <summary>
    /// Checks that a room's non-timber floor is one piece reachable from (1,1), that each arrival
    /// pad has a tile within one unit on both axes, and that each open side has floor at all four
    /// doorway spots.
    /// </summary>
    static void ValidateFloor(RiftRoomBlueprint blueprint)
    {
        var cells = new HashSet<(int X, int Z)>(blueprint.Floor
            .Where(tile => !tile.Timber).Select(tile => (tile.X, tile.Z)));
        // Validate actual player connectivity from the room's central arrival,
        // not merely adjacent floor tiles.
        var reached = new HashSet<(int, int)>();
        var queue = new Queue<(int, int)>();
        if (!cells.Contains((1, 1))) throw new InvalidOperationException(
            "Endless Rift room has no supported central arrival.");
        reached.Add((1, 1)); queue.Enqueue((1, 1));
        while (queue.Count > 0)
        {
            var current = queue.Dequeue();
            foreach (var direction in FloorDirections)
            {
                var next = (current.Item1 + direction.X, current.Item2 + direction.Z);
                if (cells.Contains(next) && reached.Add(next)) queue.Enqueue(next);
            }
        }
        // Tiles off the lattice through (1,1) are never reached by two-unit steps, so they also
        // fail this count.
        if (reached.Count != cells.Count || RiftRoomBlueprints.ArrivalPads.Any(pad =>
            !cells.Any(cell => Math.Abs(cell.X - pad.Item1) <= 1f
                && Math.Abs(cell.Z - pad.Item2) <= 1f)))
            throw new InvalidOperationException(
                "Endless Rift room contains disconnected or unsupported arrival floors.");
        foreach (var side in new[] { RiftSocket.North, RiftSocket.East,
            RiftSocket.South, RiftSocket.West })
        {
            if (!blueprint.Openings.HasFlag(side)) continue;
            // Doorway tiles sit one unit inside the half extent at offsets -3, -1, 1 and 3; for
            // example, half extent 10 checks Z = 9 on the north side.
            int edge = blueprint.HalfExtent - 1;
            foreach (int along in new[] { -3, -1, 1, 3 })
            {
                var cell = side switch
                {
                    RiftSocket.North => (X: along, Z: edge),
                    RiftSocket.South => (X: along, Z: -edge),
                    RiftSocket.East => (X: edge, Z: along),
                    _ => (X: -edge, Z: along)
                };
                if (!cells.Contains(cell)) throw new InvalidOperationException(
                    "Endless Rift room has an unsupported doorway.");
            }
        }
    }
}
