/*
 * Builds a randomised room layout for an Astral Rift from a request, retrying up to a fixed number
 * of attempts until a layout passes every structural check and the final validation. Each attempt
 * grows a tree of grid cells from the entry, adds extra loop links, and assigns entry, guardian,
 * named and nemesis roles by graph distance. It then picks a rotated room template for each cell
 * and attaches conclave rooms to the edge of the layout. Cell, room and link indices stay aligned
 * throughout: room i sits in cells[i], and every RiftLink stores its smaller index in A. The
 * private helpers supply the growth frontier, template choices, socket masks and breadth-first hop
 * distances.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Beyond.Core
{
    public static class RiftPlanner
    {
        /// <summary>
        /// Number of layout attempts; the last one uses a fixed grid instead of random growth.
        /// </summary>
        public const int MaximumAttempts = 16;
        /// <summary>
        /// Orthogonal grid steps used to find empty neighbours of placed cells.
        /// </summary>
        private static readonly (int X, int Z)[] Directions = { (0, 1), (1, 0), (0, -1), (-1, 0) };

        /// <summary>
        /// Returns true with a plan, or false with a reason; cancellation is checked between steps
        /// and throws rather than returning false.
        /// </summary>
        public static bool TryGenerate(
            RiftRequest request,
            out RiftPlan plan,
            out string reason,
            System.Threading.CancellationToken cancellation = default
        )
        {
            plan = null;
            reason = "Missing rift request.";
            if (request == null) { return false; }
            // A positive quest preview bypasses generation entirely and returns its fixed plan.
            if (request.QuestPreview > 0)
            {
                cancellation.ThrowIfCancellationRequested();
                plan = QuestPreviewPlan.Create(request.QuestPreview);
                reason = "";
                return true;
            }
            for (int attempt = 0; attempt < MaximumAttempts; attempt++)
            {
                cancellation.ThrowIfCancellationRequested();
                string suffix = attempt.ToString(CultureInfo.InvariantCulture);
                // Each attempt derives four separate random streams from the layout seed and a
                // purpose-and-attempt label, so draws made for modules, encounters or conclaves
                // never shift the draws made for layout.
                var layout = new RiftRandom(request.LayoutSeed, "layout/" + suffix);
                var modules = new RiftRandom(request.LayoutSeed, "modules/" + suffix);
                var encounters = new RiftRandom(request.LayoutSeed, "encounters/" + suffix);
                var conclaveRandom = new RiftRandom(request.LayoutSeed, "conclave/" + suffix);
                // Room count is 10 plus a layout draw plus the atlas Rooms bonus, capped at 18.
                int count = Math.Min(18, 10 + layout.Next(3)
                    + request.Atlas.Effects[AtlasStat.Rooms]);
                var cells = new List<(int X, int Z)> { (0, 0) };
                var links = new List<RiftLink>();
                // On the final attempt the cells are laid out in columns of four instead: for
                // count 10 that gives (0,0)..(0,3), (1,0)..(1,3), (2,0), (2,1), and the random
                // growth loop below then has nothing to add.
                if (attempt == MaximumAttempts - 1)
                {
                    for (int cell = 1; cell < count; cell++) { cells.Add((cell / 4, cell % 4)); }
                    for (int i = 1; i < count; i++)
                    {
                        // Each grid cell links to the cell just below it in its column, or, at the
                        // foot of a column, to the foot of the previous column, which forms a tree
                        // rooted at cell 0.
                        links.Add(Link(cells.FindIndex(p =>
                            (p.X == cells[i].X && p.Z == cells[i].Z - 1)
                            || (cells[i].Z == 0 && p.X == cells[i].X - 1 && p.Z == 0)), i));
                    }
                }
                // Random growth: each new cell is an empty neighbour of a placed cell, linked back
                // to that neighbour, so the links form a tree.
                for (int ordinal = cells.Count; ordinal < count; ordinal++)
                {
                    cancellation.ThrowIfCancellationRequested();
                    var frontier = Frontier(cells);
                    if (frontier.Count == 0) { break; }
                    // A cell that borders several placed cells appears once per neighbour in the
                    // frontier, so it is more likely to be drawn.
                    var selected = frontier[layout.Next(frontier.Count)];
                    cells.Add((selected.X, selected.Z));
                    links.Add(Link(selected.Source, ordinal));
                }
                // Growth stops early when the ±4 grid is full around the placed cells, and the
                // attempt is then discarded.
                if (cells.Count != count) { continue; }
                // Loop candidates are adjacent cell pairs not yet linked; they are built with a <
                // b to match the normalised order that Link stores.
                var candidates = new List<RiftLink>();
                for (int a = 0; a < count; a++)
                {
                    for (int b = a + 1; b < count; b++)
                    {
                        if (RiftRoomCatalogue.Direction(cells[b].X - cells[a].X, cells[b].Z - cells[a].Z)
                            != RiftSocket.None && !links.Any(link => link.A == a && link.B == b))
                        { candidates.Add(new RiftLink(a, b)); }
                    }
                }
                // At least one loop is always added, plus one per atlas Loops point; too few
                // candidates discards the attempt.
                int loopCount = 1 + request.Atlas.Effects[AtlasStat.Loops];
                if (candidates.Count < loopCount) { continue; }
                for (int loop = 0; loop < loopCount; loop++)
                {
                    int selected = layout.Next(candidates.Count);
                    links.Add(candidates[selected]);
                    candidates.RemoveAt(selected);
                }
                var degree = new int[count];
                foreach (var link in links) { degree[link.A]++; degree[link.B]++; }
                // The layout must contain at least one room joined to three or more others.
                if (!degree.Any(value => value >= 3)) { continue; }
                var distance = Distances(0, count, links);
                // The guardian is the room the most hops away from the entry, with ties going to
                // the higher index, and it must be at least 3 hops away.
                int guardian = Enumerable.Range(1, count - 1)
                    .OrderByDescending(i => distance[i]).ThenByDescending(i => i).First();
                if (distance[guardian] < 3) { continue; }
                var roles = Enumerable.Repeat(RiftRoomRole.Combat, count).ToArray();
                roles[0] = RiftRoomRole.Entry;
                roles[guardian] = RiftRoomRole.Guardian;
                // Entry and guardian act as the first targets that named rooms are spread away
                // from.
                var namedTargets = new List<int> { 0, guardian };
                // The first 2 + RequiredNamed picks become Named rooms; a further OptionalNamed
                // picks become Nemesis rooms.
                int optionalAttempts = 2 + request.Atlas.Effects[AtlasStat.RequiredNamed];
                int named = optionalAttempts + request.Atlas.Effects[AtlasStat.OptionalNamed];
                for (int ordinal = 0; ordinal < named; ordinal++)
                {
                    var targetDistances = namedTargets.Select(target => Distances(target, count, links)).ToArray();
                    var candidateRooms = Enumerable.Range(1, count - 1)
                        .Where(room => !namedTargets.Contains(room)).ToArray();
                    // Each pick maximises the room's hop distance to its nearest existing target,
                    // and ties are broken by the encounters stream, so named rooms spread out
                    // across the layout.
                    int best = candidateRooms.Max(room => targetDistances.Min(d => d[room]));
                    var farthest = candidateRooms.Where(room => targetDistances.Min(d => d[room]) == best).ToArray();
                    int selected = farthest[encounters.Next(farthest.Length)];
                    namedTargets.Add(selected);
                    roles[selected] = ordinal < optionalAttempts ? RiftRoomRole.Named : RiftRoomRole.Nemesis;
                }
                var rooms = new List<RiftRoom>();
                int passageCount = 0;
                for (int index = 0; index < count; index++)
                {
                    // A Combat room with two or more links becomes a Passage when modules.Next(4)
                    // returns 0.
                    if (roles[index] == RiftRoomRole.Combat && degree[index] >= 2 && modules.Next(4) == 0)
                    { roles[index] = RiftRoomRole.Passage; }
                    var sockets = Connections(index, cells, links);
                    var choices = Choices(RiftRoomCatalogue.Category(roles[index]), sockets);
                    // Rooms with fewer than two links cannot use templates that have a
                    // NaturalIndex.
                    if (degree[index] < 2) { choices.RemoveAll(choice => choice.Template.NaturalIndex >= 0); }
                    if (roles[index] == RiftRoomRole.Passage)
                    {
                        // Passages keep only the templates with the fewest sockets that still
                        // cover their links.
                        int minimum = choices.Min(choice => SocketCount(choice.Template.Sockets));
                        choices = choices.Where(choice => SocketCount(choice.Template.Sockets) == minimum).ToList();
                    }
                    // Until two non-entry rooms have a NaturalIndex template, such templates are
                    // preferred whenever one fits.
                    if (index > 0 && passageCount < 2)
                    {
                        var preferred = choices.Where(choice => choice.Template.NaturalIndex >= 0).ToList();
                        if (preferred.Count > 0) { choices = preferred; }
                    }
                    var chosen = choices[modules.Next(choices.Count)];
                    if (index > 0 && chosen.Template.NaturalIndex >= 0) { passageCount++; }
                    rooms.Add(new RiftRoom(index, cells[index].X, cells[index].Z, chosen.Template.Prefab, chosen.QuarterTurns, roles[index]));
                }
                // Attempts with fewer than two NaturalIndex rooms beyond the entry are discarded.
                if (passageCount < 2) { continue; }
                // Conclave count starts from the atlas counts; two chance rolls in basis points
                // can each add one, but only while the count is below 4.
                int conclaveCount = request.Atlas.Effects[AtlasStat.ConclaveRooms]
                    + request.Atlas.Effects[AtlasStat.ConclaveNamedRooms];
                for (int roll = 0; roll < 2 && conclaveCount < 4; roll++)
                {
                    if (conclaveRandom.Next(10_000) < request.Atlas.Effects[AtlasStat.ConclaveChance])
                    { conclaveCount++; }
                }
                var placedHeavy = new HashSet<ConclaveKind>();
                bool halted = false;
                for (int conclaveOrdinal = 0; conclaveOrdinal < conclaveCount; conclaveOrdinal++)
                {
                    cancellation.ThrowIfCancellationRequested();
                    // Conclave cells must touch a room whose template, at its rotation, opens
                    // toward that cell.
                    var frontier = Frontier(cells).Where(candidate =>
                    {
                        (int x, int z, int sourceIndex) = candidate;
                        var source = rooms[sourceIndex];
                        var direction = RiftRoomCatalogue.Direction(x - source.X, z - source.Z);
                        return RiftRoomCatalogue.ByPrefab[source.Prefab].Supports(direction, source.QuarterTurns);
                    }).ToList();
                    // If no open edge is left, the attempt is discarded.
                    if (frontier.Count == 0) { halted = true; break; }
                    var selected = frontier[conclaveRandom.Next(frontier.Count)];
                    // The first ConclaveNamedRooms conclaves are always named; the rest are named
                    // on a basis-point roll.
                    bool isNamed = conclaveOrdinal < request.Atlas.Effects[AtlasStat.ConclaveNamedRooms]
                        || conclaveRandom.Next(10_000) < request.Atlas.Effects[AtlasStat.ConclaveNamedChance];
                    var objectiveDistances = RiftObjectiveRules.RoomDistances(rooms.Count, links);
                    // A conclave counts as distant when it would be at least 3 hops from the
                    // objective distances, measured through its source room plus one hop.
                    bool distant = objectiveDistances[selected.Source] + 1 >= 3;
                    // The direction runs from the new cell back to its source, because that is the
                    // side where the conclave template needs its socket.
                    var direction = RiftRoomCatalogue.Direction(
                        cells[selected.Source].X - selected.X,
                        cells[selected.Source].Z - selected.Z);
                    // Heavy templates are allowed only for a named, distant conclave at a
                    // sufficient rank, with the atlas ConclaveHeavy effect, and only for a heavy
                    // kind not yet placed in this plan.
                    var choices = Choices(RiftRoomCategory.Conclave, direction).Where(choice =>
                        choice.Template.NaturalIndex < 0
                        && (!choice.Template.Heavy.HasValue || (
                            request.Rank >= RiftBossTierRules.HeavyMinimumTier(choice.Template.Heavy.Value)
                            && distant
                            && isNamed
                            && request.Atlas.Effects[AtlasStat.ConclaveHeavy] > 0
                            && !placedHeavy.Contains(choice.Template.Heavy.Value))))
                        .ToList();
                    var chosenConclave = choices[conclaveRandom.Next(choices.Count)];
                    if (chosenConclave.Template.Heavy.HasValue) { placedHeavy.Add(chosenConclave.Template.Heavy.Value); }
                    // The new room, its cell and its link are appended together so that the
                    // indices stay aligned and later frontier passes can grow from it.
                    int newIndex = rooms.Count;
                    rooms.Add(new RiftRoom(
                        newIndex,
                        selected.X,
                        selected.Z,
                        chosenConclave.Template.Prefab,
                        chosenConclave.QuarterTurns,
                        isNamed ? RiftRoomRole.ConclaveNamed : RiftRoomRole.Conclave));
                    cells.Add((selected.X, selected.Z));
                    links.Add(Link(selected.Source, newIndex));
                }
                if (halted) { continue; }
                // Non-heavy conclaves that other conclaves attached to, giving them two or more
                // links, may swap on a coin flip to a NaturalIndex conclave template that fits
                // their links; the role is kept.
                for (int ordinal = count; ordinal < rooms.Count; ordinal++)
                {
                    if (RiftRoomCatalogue.ByPrefab[rooms[ordinal].Prefab].Heavy.HasValue
                        || links.Count(link => link.A == ordinal || link.B == ordinal) < 2)
                    { continue; }
                    var alternatives = Choices(
                        RiftRoomCategory.Conclave,
                        Connections(ordinal, cells, links))
                        .Where(choice => choice.Template.NaturalIndex >= 0)
                        .ToList();
                    if (alternatives.Count == 0 || conclaveRandom.Next(2) != 0) { continue; }
                    var replacement = alternatives[conclaveRandom.Next(alternatives.Count)];
                    var original = rooms[ordinal];
                    rooms[ordinal] = new RiftRoom(
                        ordinal,
                        original.X,
                        original.Z,
                        replacement.Template.Prefab,
                        replacement.QuarterTurns,
                        original.Role);
                }
                // The first attempt whose rooms pass final validation is returned; otherwise the
                // loop moves on to the next attempt.
                if (RiftPlanValidation.TryCreate(
                    request,
                    rooms,
                    links,
                    out plan,
                    out reason))
                { return true; }
            }
            reason = "No valid bounded Astral Rift plan could be produced.";
            return false;
        }

        /// <summary>
        /// Lists every empty orthogonal neighbour within ±4 of the origin, tagged with the index of
        /// the placed cell it borders; duplicates across sources are kept.
        /// </summary>
        private static List<(int X, int Z, int Source)> Frontier(List<(int X, int Z)> cells)
        {
            var result = new List<(int X, int Z, int Source)>();
            for (int source = 0; source < cells.Count; source++)
            {
                foreach ((int dx, int dz) in Directions)
                {
                    int x = cells[source].X + dx;
                    int z = cells[source].Z + dz;
                    if (Math.Abs(x) <= 4
                        && Math.Abs(z) <= 4
                        && !cells.Contains((x, z)))
                    { result.Add((x, z, source)); }
                }
            }
            return result;
        }

        /// <summary>
        /// Pairs each template of the category with every quarter-turn rotation (0 to 3) at which
        /// it supports all the requested sockets.
        /// </summary>
        private static List<(RiftRoomTemplate Template, int QuarterTurns)> Choices(
            RiftRoomCategory category,
            RiftSocket sockets)
        {
            var result = new List<(RiftRoomTemplate, int)>();
            foreach (var template in RiftRoomCatalogue.All.Where(template => template.Category == category))
            {
                for (int rotation = 0; rotation < 4; rotation++)
                { if (template.Supports(sockets, rotation)) { result.Add((template, rotation)); } }
            }
            return result;
        }

        /// <summary>
        /// Normalises a link so that A is the smaller index, which the duplicate and degree checks
        /// depend on.
        /// </summary>
        private static RiftLink Link(int a, int b) { return new RiftLink(Math.Min(a, b), Math.Max(a, b)); }

        private static int SocketCount(RiftSocket sockets)
        {
            int count = 0;
            // Counts the set bits, for example 0b1011 gives 3.
            for (int mask = (int)sockets; mask > 0; mask >>= 1) { count += mask & 1; }
            return count;
        }

        /// <summary>
        /// Combines the directions from the room toward each linked neighbour into one socket mask.
        /// </summary>
        private static RiftSocket Connections(int room, List<(int X, int Z)> cells, List<RiftLink> links)
        {
            var result = RiftSocket.None;
            foreach (var link in links)
            {
                int other = link.A == room ? link.B : link.B == room ? link.A : -1;
                if (other >= 0)
                {
                    result |= RiftRoomCatalogue.Direction(
                        cells[other].X - cells[room].X, cells[other].Z - cells[room].Z);
                }
            }
            return result;
        }

        /// <summary>
        /// Breadth-first hop counts from start across the links; rooms that cannot be reached stay
        /// at -1.
        /// </summary>
        private static int[] Distances(int start, int count, List<RiftLink> links)
        {
            var result = Enumerable.Repeat(-1, count).ToArray();
            result[start] = 0;
            var frontier = new Queue<int>();
            frontier.Enqueue(start);
            while (frontier.Count > 0)
            {
                int current = frontier.Dequeue();
                foreach (var link in links)
                {
                    int other = link.A == current ? link.B : link.B == current ? link.A : -1;
                    if (other >= 0 && result[other] < 0)
                    {
                        result[other] = result[current] + 1;
                        frontier.Enqueue(other);
                    }
                }
            }
            return result;
        }
    }
}
