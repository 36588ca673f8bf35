/*
 * Checks a proposed rift layout against the request's atlas effects and, when it passes, turns it
 * into an immutable plan with two digests. The layout is a set of rooms on a nine-by-nine grid of
 * cells and the links between them. TryCreate reads the rooms and links once and checks each
 * room's identity and template, the objective counts, socket fit, the standard-room loop count and
 * reachability from room 0. Only after all of these pass does it call the internal RiftPlan
 * constructor. Quest previews go to QuestPreviewPlan instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Beyond.Core {
    /// <summary>
    /// The plan keeps standard rooms first and Conclave rooms after them, so counts and hashes can
    /// split the room list at StandardRoomCount.
    /// </summary>
    public sealed class RiftPlan {
        internal RiftPlan(RiftRequest request, RiftRoom[] rooms, RiftLink[] links, int standardRooms, uint endlessSeed = 0, long endlessChapter = 0, bool endless = false) {
            if (endlessChapter < 0) throw new ArgumentOutOfRangeException(nameof(endlessChapter));
            // The non-short-circuit & evaluates both sides, and the check rejects only a quest
            // preview that is also marked Endless.
            if (request.QuestPreview > 0 & endless) throw new ArgumentException("Quest previews cannot be Endless Rifts.", nameof(request));
            IsEndless = endless;
            EndlessSeed = endlessSeed;
            EndlessChapter = endlessChapter;
            Request = request;
            Rooms = Array.AsReadOnly(rooms);
            Links = Array.AsReadOnly(links);
            StandardRoomCount = standardRooms;
            // Every catalogue hash is written, so a change to room, atlas or blueprint content
            // changes the digest even when the layout is the same. Each optional rule is written
            // only when it is nonzero, so a zero rule leaves the digest the same as one from a
            // request without that rule.
            ContentHash = RiftDigest.Compute(writer => {
                writer.Write("astral-rifts-plan-2-natural-through-rooms");
                writer.Write("astral-rifts-objective-2-three-elites-or-boss");
                writer.Write(RiftRoomCatalogue.ContentHash); writer.Write(AtlasCatalogue.ContentHash);
                writer.Write(RiftRoomBlueprints.ContentHash);
                writer.Write(request.LayoutSeed); writer.Write(request.Rank); writer.Write(request.Atlas.ContentHash);
                writer.Write(RiftTierProfile.LivingLimit(request.Rank, endless)); writer.Write(standardRooms); writer.Write(rooms.Length);
                // Rooms and links are hashed in the order they are stored. TryCreate sorts links
                // by A and then B, so input link order does not change the digest.
                foreach (var room in rooms) room.Write(writer);
                writer.Write(links.Length); foreach (var link in links) { writer.Write(link.A); writer.Write(link.B); }
                // An Endless plan with chapter 0 still differs from a normal plan because of the
                // marker string written before the seed and chapter.
                if (endless) { writer.Write("endless-rift-landscape-1"); writer.Write(endlessSeed); writer.Write(endlessChapter); }
                if (request.RewardRule != 0) { writer.Write("rift-reward-rule"); writer.Write(request.RewardRule); }
                if (request.Rank == 0) writer.Write("early-rift-plains-1");
                if (request.BalanceRule != 0) { writer.Write("beyond-balance-rule"); writer.Write(request.BalanceRule); }
                if (request.EntryRule != 0) { writer.Write("beyond-entry-rule"); writer.Write(request.EntryRule); }
                if (request.RosterRule != 0) { writer.Write("rift-encounter-roster-rule"); writer.Write(request.RosterRule); }
                if (request.SharedRewardRule != 0) { writer.Write("beyond-shared-reward-rule"); writer.Write(request.SharedRewardRule); }
                if (request.EarlyLootRule != 0) { writer.Write("rift-early-loot-rule"); writer.Write(request.EarlyLootRule); }
                if (request.CombatRule != 0) { writer.Write("rift-combat-rule"); writer.Write(request.CombatRule); }
                if (request.ItemLevelRule != 0) { writer.Write("rift-item-level-rule"); writer.Write(request.ItemLevelRule); }
                if (request.TabletDropRule != 0) { writer.Write("rift-tablet-drop-rule"); writer.Write(request.TabletDropRule); }
                if (request.Empowered != null) { writer.Write("beyond-empowered-rift"); writer.Write(request.Empowered.ContentHash); }
                if (request.QuestPreview != 0) { writer.Write("beyond-quest-preview"); writer.Write(1); writer.Write("last-ember-landscapes-13-current-objectives"); writer.Write("last-ember-kit-8-rescue-cage"); writer.Write("last-ember-rescue-1-native-escort"); writer.Write("last-ember-balrog-3-player-images"); writer.Write("last-ember-forge-barrier-1"); writer.Write("last-ember-surfaces-2-book-materials"); writer.Write(QuestNativeAssets.ContentHash); writer.Write(request.QuestPreview); }
            });
            // This digest covers only the first standardRooms rooms and the links whose higher end
            // B is a standard room. Because A < B, every such link joins two standard rooms. The
            // seed, rank, atlas and Conclave rooms are left out, so two plans that differ only in
            // those fields share this hash.
            StandardShapeHash = RiftDigest.Compute(writer => { writer.Write("astral-rifts-plan-2-natural-through-rooms"); writer.Write("astral-rifts-objective-2-three-elites-or-boss"); writer.Write(standardRooms); foreach (var room in rooms.Take(standardRooms)) room.Write(writer); var cut = links.Where(link => link.B < standardRooms).ToArray(); writer.Write(cut.Length); foreach (var link in cut) { writer.Write(link.A); writer.Write(link.B); } if (endless) { writer.Write("endless-rift-landscape-1"); writer.Write(endlessSeed); writer.Write(endlessChapter); } if (request.QuestPreview != 0) { writer.Write("beyond-quest-preview"); writer.Write(1); writer.Write("last-ember-landscapes-13-current-objectives"); writer.Write("last-ember-kit-8-rescue-cage"); writer.Write("last-ember-rescue-1-native-escort"); writer.Write("last-ember-balrog-3-player-images"); writer.Write("last-ember-forge-barrier-1"); writer.Write("last-ember-surfaces-2-book-materials"); writer.Write(QuestNativeAssets.ContentHash); writer.Write(request.QuestPreview); } });
        }
        public RiftRequest Request { get; }
        public System.Collections.ObjectModel.ReadOnlyCollection<RiftRoom> Rooms { get; }
        public System.Collections.ObjectModel.ReadOnlyCollection<RiftLink> Links { get; }
        public int StandardRoomCount { get; }
        /// <summary>
        /// This count is correct only because Conclave rooms are stored after all standard rooms.
        /// </summary>
        public int ConclaveRoomCount => Rooms.Count - StandardRoomCount;
        public string ContentHash { get; }
        public string StandardShapeHash { get; }
        /// <summary>
        /// There is one guardian, plus one more for each point of the TwinGuardians effect.
        /// </summary>
        public int GuardianCount => 1 + Request.Atlas.Effects[AtlasStat.TwinGuardians];
        public bool IsEndless { get; }
        public uint EndlessSeed { get; }
        public long EndlessChapter { get; }
    }

    public static class RiftPlanValidation {
        public static bool TryCreate(RiftRequest request, IEnumerable<RiftRoom> roomData, IEnumerable<RiftLink> linkData, out RiftPlan plan, out string reason) {
            plan = null;
            if (request == null || roomData == null || linkData == null) { reason = "Missing rift plan data."; return false; }
            if (request.QuestPreview > 0) return QuestPreviewPlan.TryValidate(request, roomData, linkData, out plan, out reason);
            var rooms = new List<RiftRoom>();
            // The input is read once, and reading stops as soon as a 23rd room appears, so a very
            // long sequence is never fully read.
            foreach (var room in roomData) { if (rooms.Count == 22) { reason = "Too many rift rooms."; return false; } rooms.Add(room); }
            // Standard rooms are the run of non-Conclave rooms before the first Conclave room. The
            // next check rejects any non-Conclave room that appears after that run.
            int standard = rooms.TakeWhile(room => !room.IsConclave).Count();
            if (standard < 10 || standard > 18 || rooms.Count - standard > 4 || rooms.Skip(standard).Any(room => !room.IsConclave)) { reason = "Invalid standard/additional room counts."; return false; }
            var cells = new HashSet<(int, int)>(); int carriers = 0, colossi = 0;
            for (int i = 0; i < rooms.Count; i++) {
                var r = rooms[i];
                // The conditions short-circuit, so a cell is recorded only when the checks before
                // it pass. A repeated (X, Z) cell fails at cells.Add. The template lookup here
                // also makes the later ByPrefab[...] indexing on every room safe.
                if (r.Index != i || !Enum.IsDefined(typeof(RiftRoomRole), r.Role) || r.X < -4 || r.X > 4 || r.Z < -4 || r.Z > 4 || !cells.Add((r.X, r.Z)) || r.Prefab == null || !RiftRoomCatalogue.ByPrefab.TryGetValue(r.Prefab, out var template) || template.Category != RiftRoomCatalogue.Category(r.Role) || r.QuarterTurns < 0 || r.QuarterTurns > 3) { reason = "Invalid room identity, cell, rotation or template."; return false; }
                if (template.Heavy is ConclaveKind heavyKind) {
                    // A heavy room is accepted only when three things hold: the atlas enables
                    // heavy Conclaves, the room has the ConclaveNamed role, and the rank reaches
                    // that kind's minimum tier.
                    if (request.Atlas.Effects[AtlasStat.ConclaveHeavy] == 0 || r.Role != RiftRoomRole.ConclaveNamed || request.Rank < RiftBossTierRules.HeavyMinimumTier(heavyKind)) { reason = "Heavy Conclave room is not authorized by this plan."; return false; }
                    if (heavyKind == ConclaveKind.Carrier) carriers++;
                    if (heavyKind == ConclaveKind.Colossus) colossi++;
                }
            }
            var effects = request.Atlas.Effects; int conclaveCount = rooms.Count - standard;
            int requiredConclaves = effects[AtlasStat.ConclaveRooms] + effects[AtlasStat.ConclaveNamedRooms];
            // The standard-room range is capped at 18. For example, a Rooms effect of 3 allows 13
            // to 15 standard rooms, and an effect of 8 allows only exactly 18.
            if (carriers > 1 || colossi > 1 || rooms[0].Role != RiftRoomRole.Entry || rooms[0].X != 0 || rooms[0].Z != 0 || standard < Math.Min(18, 10 + effects[AtlasStat.Rooms]) || standard > Math.Min(18, 12 + effects[AtlasStat.Rooms])
                || rooms.Count(room => room.Role == RiftRoomRole.Entry) != 1 || rooms.Count(room => room.Role == RiftRoomRole.Guardian) != 1 || rooms.Count(room => room.Role == RiftRoomRole.RequiredNamed) != 2 + effects[AtlasStat.RequiredNamed] || rooms.Count(room => room.Role == RiftRoomRole.OptionalNamed) != effects[AtlasStat.OptionalNamed]
                || conclaveCount < requiredConclaves || conclaveCount > requiredConclaves + (effects[AtlasStat.ConclaveChance] > 0 ? 2 : 0) || rooms.Count(room => room.Role == RiftRoomRole.ConclaveNamed) < effects[AtlasStat.ConclaveNamedRooms] || effects[AtlasStat.ConclaveNamedChance] == 0 && rooms.Count(room => room.Role == RiftRoomRole.ConclaveNamed) != effects[AtlasStat.ConclaveNamedRooms]) { reason = "Rift objectives or guaranteed extra rooms do not match the snapshot."; return false; }
            var links = new List<RiftLink>(); var linkCells = new HashSet<(int, int)>(); var sockets = new RiftSocket[rooms.Count]; var adjacent = new List<int>[rooms.Count]; for (int i = 0; i < adjacent.Length; i++) adjacent[i] = new List<int>();
            // A < B stores each link once and rules out self-links. Direction turns the cell
            // offset from A to B into a socket. A gets that socket, and B gets the same socket
            // rotated two quarter turns, which is the opposite side. A 45th link is rejected.
            foreach (var l in linkData) { if (links.Count == 44 || l.A < 0 || l.A >= l.B || l.B >= rooms.Count || !linkCells.Add((l.A, l.B))) { reason = "Invalid or duplicate room connection."; return false; } var dir = RiftRoomCatalogue.Direction(rooms[l.B].X - rooms[l.A].X, rooms[l.B].Z - rooms[l.A].Z); if (dir == RiftSocket.None) { reason = "Rooms do not share adjacent sockets."; return false; } sockets[l.A] |= dir; sockets[l.B] |= RiftRoomCatalogue.Rotate(dir, 2); adjacent[l.A].Add(l.B); adjacent[l.B].Add(l.A); links.Add(l); }
            for (int i = 0; i < rooms.Count; i++) {
                if (!RiftRoomCatalogue.ByPrefab[rooms[i].Prefab].Supports(sockets[i], rooms[i].QuarterTurns)) { reason = "Room connection is incompatible with its rotated sockets."; return false; }
                // Distinct neighbours are counted, because duplicate links were already rejected.
                if (RiftRoomCatalogue.ByPrefab[rooms[i].Prefab].NaturalIndex >= 0 && adjacent[i].Count < 2) { reason = "A natural Rift room must connect to at least two distinct neighbouring rooms."; return false; }
            }
            // For the standard rooms, links minus rooms plus one is the number of independent
            // cycles. With Loops 0, 12 standard rooms need exactly 12 links among themselves,
            // which gives one cycle. At least one standard room must also branch to three standard
            // neighbours. Each Conclave room must link to exactly one room with a lower index.
            if (links.Count(link => link.B < standard) - standard + 1 != 1 + effects[AtlasStat.Loops] || !adjacent.Take(standard).Any(neighbours => neighbours.Count(room => room < standard) >= 3) || Enumerable.Range(standard, conclaveCount).Any(room => adjacent[room].Count(other => other < room) != 1)) { reason = "Standard loops/branches or appended Conclave connections are invalid."; return false; }
            // A breadth-first search from room 0, the entry, over the adjacency lists. Any room it
            // does not reach fails the next check.
            var seen = new HashSet<int> { 0 }; var queue = new Queue<int>(); queue.Enqueue(0); while (queue.Count > 0) foreach (int next in adjacent[queue.Dequeue()]) if (seen.Add(next)) queue.Enqueue(next);
            if (seen.Count != rooms.Count) { reason = "Rift plan contains unreachable rooms."; return false; }
            var distances = RiftObjectiveRules.RoomDistances(rooms.Count, links);
            // RoomDistances takes the room count and the links, and its result is indexed by room
            // index. Heavy Conclave rooms and the guardian must each be at least three in that
            // measure.
            if (rooms.Any(room => RiftRoomCatalogue.ByPrefab[room.Prefab].Heavy != null && distances[room.Index] < 3)) { reason = "A heavy Conclave room must support its boss at least three room connections from arrival."; return false; }
            if (rooms.Any(room => room.Role == RiftRoomRole.Guardian && distances[room.Index] < 3)) { reason = "The Rift guardian must be at least three room connections from arrival."; return false; }
            // Links are sorted by A and then B here, so both digests are independent of the order
            // in which links were supplied.
            plan = new RiftPlan(request, rooms.ToArray(), links.OrderBy(l => l.A).ThenBy(l => l.B).ToArray(), standard); reason = ""; return true;
        }
    }
}
