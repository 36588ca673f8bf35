/*
 * Converts a Rift plan to and from a serialisable walk record, and derives the axis-aligned boxes
 * a walking expedition may occupy. Capture copies plan and request fields into RiftWalkPlanData.
 * TryRestore checks every bound and rule revision, then rebuilds the plan through the validators
 * or the Endless generator, and accepts it only when the recomputed content hash equals the frozen
 * one. CaptureFootprint turns each room's solid floor tiles, natural areas and inter-room
 * corridors into rectangles placed in a slot's space; TryValidateFootprint and Contains test such
 * rectangles later. CaptureRecoverySectors maps a footprint onto a sector grid supplied by the
 * caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

namespace Beyond.Core
{
    public static class RiftWalkContent
    {
        /// <summary>
        /// Upper bound on rectangles in one footprint, enforced while building (AddRectangle) and
        /// again when validating or testing received arrays.
        /// </summary>
        public const int MaximumRectangles = 4096;
        /// <summary>
        /// Cap on the number of distinct sectors CaptureRecoverySectors may return.
        /// </summary>
        public const int MaximumRecoverySectors = 1024;
        /// <summary>
        /// Floor of the default footprint band, relative to the slot origin height: 4 below it, far
        /// shallower than the shell's -32. TryValidateFootprint expects this value unless
        /// preserveItems is set.
        /// </summary>
        public const float FootprintMinimumHeight = -4f;

        /// <summary>
        /// Maps each rectangle's two opposite corners through zone and collects every sector in the
        /// inclusive range between them, ordered by first appearance with data zone as the outer
        /// loop. Duplicates from overlapping rectangles are dropped. Example: corners mapping to
        /// (2,5) and (3,6) yield (2,5), (3,5), (2,6), (3,6). Throws ArgumentException on a bad
        /// footprint, rectangle or inverted range, and InvalidOperationException when more than
        /// MaximumRecoverySectors distinct sectors would be needed.
        /// </summary>
        public static List<(short chunkX, short dataZone)> CaptureRecoverySectors(
            RiftWalkRectangle[] footprint, Func<float, float, (short chunkX, short dataZone)> zone)
        {
            if (footprint == null || footprint.Length == 0 ||
                footprint.Length > MaximumRectangles || zone == null)
                throw new ArgumentException("Invalid Rift recovery footprint or sector mapping.");
            var result = new List<(short chunkX, short dataZone)>();
            var seen = new HashSet<(short chunkX, short dataZone)>();
            foreach (var rectangle in footprint)
            {
                if (!Valid(rectangle))
                    throw new ArgumentException("Invalid Rift recovery rectangle.");
                // The low corner uses x - halfX and z - halfZ. A mapping that puts it above the
                // high corner is rejected by the check below.
                var minimum = zone(rectangle.x - rectangle.halfX, rectangle.z - rectangle.halfZ);
                var maximum = zone(rectangle.x + rectangle.halfX, rectangle.z + rectangle.halfZ);
                if (minimum.chunkX > maximum.chunkX || minimum.dataZone > maximum.dataZone)
                    throw new ArgumentException("Invalid Rift recovery sector range.");
                // The counters are int, so a maximum equal to short.MaxValue still ends the loop
                // instead of wrapping.
                for (int dataZone = minimum.dataZone; dataZone <= maximum.dataZone; dataZone++)
                    for (int chunkX = minimum.chunkX; chunkX <= maximum.chunkX; chunkX++)
                    {
                        // checked makes an out-of-range cast throw rather than wrap, although the
                        // counters stay within the shorts returned by zone.
                        var sector = checked(((short)chunkX, (short)dataZone));
                        if (seen.Add(sector))
                        {
                            // The limit is tested only for a new sector, so repeats never count
                            // toward it. The 1025th distinct sector throws.
                            if (result.Count == MaximumRecoverySectors)
                                throw new InvalidOperationException(
                                    "Rift sector footprint exceeds its bound.");
                            result.Add(sector);
                        }
                    }
            }
            return result;
        }

        /// <summary>
        /// Null plan throws. A null Empowered snapshot is stored as null. Atlas nodes, rooms and
        /// links are copied into arrays in plan order, which lets TryRestoreEndless compare them
        /// index by index.
        /// </summary>
        public static RiftWalkPlanData Capture(RiftPlan plan)
        {
            if (plan == null) throw new ArgumentNullException(nameof(plan));
            return new RiftWalkPlanData
            {
                endless = plan.IsEndless,
                expeditionSeed = plan.EndlessSeed,
                chapter = plan.EndlessChapter,
                seed = plan.Request.LayoutSeed,
                rank = plan.Request.Rank,
                rewardRule = plan.Request.RewardRule,
                balanceRule = plan.Request.BalanceRule,
                entryRule = plan.Request.EntryRule,
                rosterRule = plan.Request.RosterRule,
                sharedRewardRule = plan.Request.SharedRewardRule,
                earlyLootRule = plan.Request.EarlyLootRule,
                questPreview = plan.Request.QuestPreview,
                combatRule = plan.Request.CombatRule,
                itemLevelRule = plan.Request.ItemLevelRule,
                tabletDropRule = plan.Request.TabletDropRule,
                empowered = plan.Request.Empowered?.Capture(),
                focus = (int)plan.Request.Atlas.Focus,
                nodes = plan.Request.Atlas.Nodes.ToArray(),
                rooms = plan.Rooms.Select(room => new RiftWalkRoomData
                {
                    index = room.Index, x = room.X, z = room.Z, prefab = room.Prefab,
                    turn = room.QuarterTurns, role = (int)room.Role
                }).ToArray(),
                links = plan.Links.Select(link => new RiftWalkLinkData { a = link.A, b = link.B })
                    .ToArray(),
                contentHash = plan.ContentHash
            };
        }

        /// <summary>
        /// Rebuilds a plan from received data, returning false with a reason at the first failed
        /// check and leaving plan null. Checks run in order: structural bounds and rule revisions,
        /// rank-0 and hash rules, Empowered snapshot restore, reward-mode agreement, then
        /// per-element checks. After that one of three branches runs (quest preview, Endless or
        /// finite), and each accepts its rebuilt plan only if the content hash matches
        /// data.contentHash.
        /// </summary>
        public static bool TryRestore(
            RiftWalkPlanData data, out RiftPlan plan, out string reason)
        {
            plan = null;
            // Limits are at most 120 Atlas nodes, 22 rooms and 44 links, and a quest preview of 0
            // to 3. A normal Rift needs at least 10 rooms, a preview 1. Rank must be supported,
            // and without an Empowered snapshot it must also be a valid tier. A nonzero entryRule
            // requires balanceRule 1.
            if (data == null || data.nodes == null || data.nodes.Length > 120 ||
                data.questPreview < 0 || data.questPreview > 3 ||
                data.rooms == null || data.rooms.Length < (data.questPreview > 0 ? 1 : 10) ||
                data.rooms.Length > 22 ||
                data.links == null || data.links.Length > 44 ||
                !RiftTierProfile.IsSupportedTier(data.rank) ||
                (data.empowered == null && !RiftTierProfile.IsValidTier(data.rank)) ||
                data.rewardRule < 0 || data.rewardRule > 4 ||
                !BalanceEconomyRules.ValidRevision(data.balanceRule) ||
                !EntryPriceRules.ValidRevision(data.entryRule) ||
                (data.entryRule > 0 && data.balanceRule != 1) ||
                !RiftEncounterRosterRules.ValidRevision(data.rosterRule) ||
                !SharedClearRewards.ValidRevision(data.sharedRewardRule) ||
                !RiftEarlyLootRules.ValidRule(
                    data.rank, data.balanceRule, data.earlyLootRule) ||
                !RiftCombatRules.ValidRevision(data.combatRule) ||
                !RiftItemLevelRules.ValidRevision(data.itemLevelRule) ||
                !EmpoweredTabletDropRules.ValidRevision(data.tabletDropRule))
            {
                reason = "Missing, oversized or invalid Rift walk plan data.";
                return false;
            }
            // Rank 0 allows only reward rules 1 or 4, with no Atlas nodes and focus 0.
            if ((data.rank == 0 &&
                 (!(data.rewardRule == 1 || data.rewardRule == 4) ||
                  data.nodes.Length > 0 || data.focus != 0)) ||
                !RiftDigest.Valid(data.contentHash))
            {
                reason = "Missing, oversized or invalid Rift walk plan data.";
                return false;
            }
            EmpoweredRiftSnapshot empowered = null;
            if (data.empowered != null)
            {
                // On failure the snapshot's own TryRestore has already set reason.
                if (!EmpoweredRiftSnapshot.TryRestore(data.empowered, out empowered, out reason))
                    return false;
                if (!EmpoweredTabletTierRules.MatchesTier(empowered, data.rank) ||
                    data.questPreview != 0)
                {
                    reason = "An Empowered Rift must match its frozen Tablet tier without " +
                             "quest metadata.";
                    return false;
                }
            }
            // Reward rules 2 and 3 need rank 10 and an Empowered snapshot whose decoded modifiers
            // agree: rule 3 exactly when IsUber, rule 2 otherwise. The last test parses as
            // (rewardRule == 3) != IsUber.
            if (data.rewardRule is >= 2 and <= 3)
            {
                if (data.rank != 10 || empowered == null ||
                    !EmpoweredTabletRules.TryDecode(empowered, out var modifiers, out reason) ||
                    data.rewardRule == 3 != modifiers.IsUber)
                {
                    reason = "Empowered Rift point rules require the matching frozen Tablet mode.";
                    return false;
                }
            }
            // Each node must be non-null and at most 48 characters before the Atlas allocation
            // parses it.
            foreach (string raw in data.nodes)
                if (raw == null || raw.Length > 48)
                {
                    reason = "Invalid Rift walk Atlas node.";
                    return false;
                }
            // Room grid coordinates are limited to -4..4 on each axis. With the 72-unit spacing in
            // CaptureFootprint, room centres stay within 288 of the slot origin.
            foreach (var raw in data.rooms)
                if (raw == null || raw.prefab == null || raw.prefab.Length > 96 ||
                    raw.x < -4 || raw.x > 4 || raw.z < -4 || raw.z > 4)
                {
                    reason = "Invalid Rift walk room data.";
                    return false;
                }
            // Links are only null-checked here. Their endpoints are judged by the plan validator
            // or, for Endless, by comparison with the regenerated chapter.
            foreach (var raw in data.links)
                if (raw == null)
                {
                    reason = "Missing Rift walk connection.";
                    return false;
                }
            // A quest preview must have every combat, economy, Atlas and Endless field at zero.
            // Its rooms and links are validated against the request that QuestPreviewPlan.Create
            // builds for that preview number.
            if (data.questPreview > 0)
            {
                if (data.endless || data.expeditionSeed != 0 || data.chapter != 0 ||
                    data.seed != 0 || data.rank != 1 ||
                    data.rewardRule != 0 ||
                    data.balanceRule != 0 || data.entryRule != 0 ||
                    data.rosterRule != 0 ||
                    data.sharedRewardRule != 0 ||
                    data.earlyLootRule != 0 ||
                    data.combatRule != 0 || data.itemLevelRule != 0 ||
                    data.tabletDropRule != 0 ||
                    data.nodes.Length != 0 || data.focus != 0)
                {
                    reason = "Quest inspection cannot contain Rift combat, economy, " +
                             "Atlas or Endless metadata.";
                    return false;
                }
                if (!QuestPreviewPlan.TryValidate(
                        QuestPreviewPlan.Create(data.questPreview).Request,
                        data.rooms.Select(room => new RiftRoom(
                            room.index, room.x, room.z, room.prefab, room.turn,
                            (RiftRoomRole)room.role)),
                        data.links.Select(link => new RiftLink(link.a, link.b)),
                        out var validatedPreview, out reason))
                    return false;
                if (validatedPreview.ContentHash != data.contentHash)
                {
                    reason = "Quest inspection differs from its frozen host content or " +
                             "installed revision.";
                    return false;
                }
                plan = validatedPreview;
                reason = "";
                return true;
            }
            // Endless chapters are not built from the sent rooms; they are regenerated and
            // compared.
            if (data.endless)
                return TryRestoreEndless(data, empowered, out plan, out reason);
            // A finite plan must carry no Endless seed or chapter.
            if (data.expeditionSeed != 0 || data.chapter != 0)
            {
                reason = "Finite Rift plan contains Endless chapter metadata.";
                return false;
            }
            // The Atlas is rebuilt from the node strings and focus; any failure returns its
            // reason.
            if (!AtlasAllocation.TryCreate(
                    data.nodes, 120, (AtlasAffixFocus)data.focus, out var atlas, out reason))
                return false;
            var request = new RiftRequest(
                data.seed, data.rank, atlas, data.rewardRule, data.balanceRule,
                data.entryRule, data.rosterRule, data.sharedRewardRule,
                data.earlyLootRule, 0, data.combatRule, empowered,
                data.itemLevelRule, data.tabletDropRule);
            // The validator recomputes the plan, including its content hash, from the rebuilt
            // request, rooms and links.
            if (!RiftPlanValidation.TryCreate(
                    request,
                    data.rooms.Select(room => new RiftRoom(
                        room.index, room.x, room.z, room.prefab, room.turn,
                        (RiftRoomRole)room.role)),
                    data.links.Select(link => new RiftLink(link.a, link.b)),
                    out var validated, out reason))
                return false;
            // An ordinal hash comparison. Any difference in the record, or in the installed
            // catalogue that feeds the hash, fails here.
            if (!string.Equals(validated.ContentHash, data.contentHash, StringComparison.Ordinal))
            {
                reason = "Rift walk content differs from the frozen host plan or installed catalogue.";
                return false;
            }
            plan = validated;
            reason = "";
            return true;
        }

        /// <summary>
        /// Regenerates the chapter from expedition seed, chapter, rank and rules, then requires the
        /// record to match it exactly. That covers layout seed, content hash, room and link counts,
        /// and every room and link field in order. An Endless chapter may hold at most 14 rooms.
        /// </summary>
        private static bool TryRestoreEndless(
            RiftWalkPlanData data, EmpoweredRiftSnapshot empowered, out RiftPlan plan, out string reason)
        {
            plan = null;
            if (data.chapter < 0 || data.rooms.Length > 14)
            {
                reason = "Invalid Endless Rift landscape chapter metadata.";
                return false;
            }
            if (!AtlasAllocation.TryCreate(data.nodes, 120,
                    (AtlasAffixFocus)data.focus, out var atlas, out reason))
                return false;
            RiftPlan regenerated;
            // Generator failures of these two exception types become a false result with the
            // message appended; other exceptions propagate.
            try
            {
                regenerated = EndlessRiftPlanner.Generate(
                    data.expeditionSeed, data.chapter, data.rank, atlas,
                    rewardRule: data.rewardRule, balanceRule: data.balanceRule,
                    entryRule: data.entryRule, rosterRule: data.rosterRule,
                    sharedRewardRule: data.sharedRewardRule,
                    earlyLootRule: data.earlyLootRule, combatRule: data.combatRule,
                    empowered: empowered, itemLevelRule: data.itemLevelRule,
                    tabletDropRule: data.tabletDropRule);
            }
            catch (Exception exception) when (exception is InvalidOperationException or ArgumentException)
            {
                reason = "Endless Rift chapter could not be validated: " + exception.Message;
                return false;
            }
            if (data.seed != regenerated.Request.LayoutSeed ||
                data.contentHash != regenerated.ContentHash ||
                data.rooms.Length != regenerated.Rooms.Count ||
                data.links.Length != regenerated.Links.Count)
            {
                reason = "Endless Rift chapter differs from its deterministic host content.";
                return false;
            }
            // The counts are already known equal, so indexing the regenerated lists stays in
            // range.
            for (int index = 0; index < data.rooms.Length; index++)
            {
                var wire = data.rooms[index]; var expected = regenerated.Rooms[index];
                if (wire.index != expected.Index || wire.x != expected.X || wire.z != expected.Z ||
                    wire.prefab != expected.Prefab || wire.turn != expected.QuarterTurns ||
                    wire.role != (int)expected.Role)
                {
                    reason = "Endless Rift frozen room differs from the expected chapter.";
                    return false;
                }
            }
            for (int index = 0; index < data.links.Length; index++)
                if (data.links[index].a != regenerated.Links[index].A ||
                    data.links[index].b != regenerated.Links[index].B)
                {
                    reason = "Endless Rift frozen connection differs from the expected chapter.";
                    return false;
                }
            plan = regenerated; reason = "";
            return true;
        }

        /// <summary>
        /// Builds the slot-space footprint of a plan. A quest preview gets one 440-by-440 square at
        /// the slot origin spanning the full shell height. Otherwise each room adds row runs of
        /// solid floor tiles, plus a 64-by-64 square when its blueprint has a natural area, and
        /// each link adds a corridor box. The result goes through TryValidateFootprint, and a
        /// failure throws InvalidOperationException.
        /// </summary>
        public static RiftWalkRectangle[] CaptureFootprint(RiftPlan plan, int slot)
        {
            if (plan == null) throw new ArgumentNullException(nameof(plan));
            // A slot outside 0..3 throws here, before anything is built.
            var origin = RiftWalkSpace.Origin(slot);
            if (plan.Request.QuestPreview > 0)
                return new[]
                {
                    new RiftWalkRectangle
                    {
                        x = origin.x, z = origin.z, halfX = 220f, halfZ = 220f,
                        minY = origin.y + RiftWalkSpace.MinimumHeight,
                        maxY = origin.y + RiftWalkSpace.MaximumHeight
                    }
                };
            var result = new List<RiftWalkRectangle>();
            foreach (var room in plan.Rooms)
            {
                // The sockets are the grid directions to each linked neighbour, found by scanning
                // every link for ones touching this room.
                var original = RiftSocket.None;
                foreach (var link in plan.Links)
                {
                    // other is the room at the far end of the link, or -1 if the link does not
                    // touch this room. It is used directly as an index into plan.Rooms.
                    int other = link.A == room.Index ? link.B : link.B == room.Index ? link.A : -1;
                    if (other >= 0)
                        original |= RiftRoomCatalogue.Direction(
                            plan.Rooms[other].X - room.X, plan.Rooms[other].Z - room.Z);
                }
                // The socket directions are in world terms. Rotating by the inverse turn count
                // expresses them in the prefab's unrotated frame, so that 1 quarter turn rotates
                // by 3.
                var sockets = RiftRoomCatalogue.Rotate(original,
                    (4 - room.QuarterTurns) % 4);
                var blueprint = RiftRoomBlueprints.Build(room.Prefab, sockets);
                // Timber tiles are excluded. The remaining tiles are grouped by row and the rows
                // processed in ascending Z.
                foreach (var rowTiles in blueprint.Floor
                    .Where(tile => !tile.Timber)
                    .GroupBy(tile => tile.Z)
                    .OrderBy(group => group.Key))
                {
                    // Column positions are deduplicated and sorted. Tiles sit on a 2-unit pitch,
                    // so adjacent columns differ by 2.
                    var columns = rowTiles.Select(tile => tile.X).Distinct().OrderBy(x => x)
                        .ToArray();
                    int start = columns[0], previous = start;
                    // Runs of adjacent columns merge into one rectangle, and the loop runs one
                    // past the end so the last run is flushed. Example: columns 0, 2, 4, 8 give a
                    // run 0..4 (centre 2, halfX 3) and a run 8..8 (centre 8, halfX 1), each with
                    // halfZ 1.
                    for (int index = 1; index <= columns.Length; index++)
                    {
                        if (index < columns.Length && columns[index] == previous + 2)
                        {
                            previous = columns[index];
                            continue;
                        }
                        float centreX = (start + previous) * 0.5f;
                        float centreZ = rowTiles.Key;
                        float halfX = (previous - start) * 0.5f + 1f;
                        float halfZ = 1f;
                        // The local centre is rotated by the room's quarter turns, and odd turns
                        // swap the half extents. Example: (3,1) at 1 turn becomes (1,-3).
                        var rotated = Rotate(centreX, centreZ, room.QuarterTurns);
                        if ((room.QuarterTurns & 1) != 0)
                            (halfX, halfZ) = (halfZ, halfX);
                        // Room centres lie on a 72-unit grid measured from the slot origin.
                        AddRectangle(
                            origin.x + room.X * 72 + rotated.x,
                            origin.z + room.Z * 72 + rotated.z,
                            halfX, halfZ, origin, result);
                        if (index < columns.Length) start = previous = columns[index];
                    }
                }
                if (blueprint.Natural != null)
                {
                    float half = 32f;
                    AddRectangle(origin.x + room.X * 72, origin.z + room.Z * 72,
                        half, half, origin, result);
                }
            }
            // Each link becomes a box on the axis between its rooms, covering the gap between the
            // two reserved extents. Example for rooms one step apart with reserved half extents of
            // 20: aHalf 20, bHalf 52, centre 36 from room a, halfAlong 16, so the box spans 20 to
            // 52. Its width depends on whether either room has a natural area.
            foreach (var link in plan.Links)
            {
                var a = plan.Rooms[link.A]; var b = plan.Rooms[link.B];
                int directionX = b.X - a.X; int directionZ = b.Z - a.Z;
                float aHalf = RiftRoomCatalogue.ByPrefab[a.Prefab].ReservedHalfExtent;
                float bHalf = 72 - RiftRoomCatalogue.ByPrefab[b.Prefab].ReservedHalfExtent;
                float distance = (aHalf + bHalf) * 0.5f;
                float halfAlong = (bHalf - aHalf) * 0.5f;
                float width = RiftConnectorLayout.RetentionWidth(
                    RiftRoomCatalogue.ByPrefab[a.Prefab].NaturalIndex >= 0,
                    RiftRoomCatalogue.ByPrefab[b.Prefab].NaturalIndex >= 0);
                AddRectangle(origin.x + a.X * 72 + directionX * distance,
                    origin.z + a.Z * 72 + directionZ * distance,
                    directionX == 0 ? width : halfAlong,
                    directionZ == 0 ? width : halfAlong, origin, result);
            }
            var rectangles = result.ToArray();
            if (!TryValidateFootprint(rectangles, slot, out var reason))
                throw new InvalidOperationException(reason);
            return rectangles;
        }

        /// <summary>
        /// Checks the slot range and array size, then each rectangle. Every rectangle must be Valid
        /// and lie fully inside the slot's square of HalfExtent around the origin. Its minY and
        /// maxY must equal the expected band exactly: origin.y - 4 (or -32 with preserveItems) up
        /// to origin.y + 80. The exact float equality holds for values produced by the same
        /// additions.
        /// </summary>
        public static bool TryValidateFootprint(
            RiftWalkRectangle[] rectangles, int slot, out string reason,
            bool preserveItems = false)
        {
            if (slot < 0 || slot >= RiftWalkSpace.Capacity || rectangles == null ||
                rectangles.Length == 0 || rectangles.Length > MaximumRectangles)
            {
                reason = "Missing, oversized or invalid Rift walk footprint.";
                return false;
            }
            var origin = RiftWalkSpace.Origin(slot);
            foreach (var rectangle in rectangles)
            {
                if (!Valid(rectangle) ||
                    rectangle.x - rectangle.halfX < origin.x - RiftWalkSpace.HalfExtent ||
                    rectangle.x + rectangle.halfX > origin.x + RiftWalkSpace.HalfExtent ||
                    rectangle.z - rectangle.halfZ < origin.z - RiftWalkSpace.HalfExtent ||
                    rectangle.z + rectangle.halfZ > origin.z + RiftWalkSpace.HalfExtent ||
                    rectangle.minY != origin.y +
                        (preserveItems ? RiftWalkSpace.MinimumHeight : FootprintMinimumHeight) ||
                    rectangle.maxY != origin.y + RiftWalkSpace.MaximumHeight)
                {
                    reason = "Rift walk footprint escapes its owned slot or height band.";
                    return false;
                }
            }
            reason = ""; return true;
        }

        /// <summary>
        /// True when the point lies in at least one rectangle, with edges inclusive and Y inside
        /// its band. A non-finite coordinate, a bad array size or any invalid rectangle makes the
        /// result false, even after a hit, so every rectangle is checked before answering.
        /// </summary>
        public static bool Contains(
            RiftWalkRectangle[] rectangles, float x, float y, float z)
        {
            if (!Finite(x) || !Finite(y) || !Finite(z) || rectangles == null ||
                rectangles.Length == 0 || rectangles.Length > MaximumRectangles)
                return false;
            bool found = false;
            foreach (var rectangle in rectangles)
            {
                if (!Valid(rectangle)) return false;
                if (Math.Abs(x - rectangle.x) <= rectangle.halfX &&
                    Math.Abs(z - rectangle.z) <= rectangle.halfZ &&
                    y >= rectangle.minY && y <= rectangle.maxY) found = true;
            }
            return found;
        }

        /// <summary>
        /// The 928 cap on half extents equals RiftWalkSpace.HalfExtent. Zero or negative extents,
        /// non-finite fields and minY above maxY all fail.
        /// </summary>
        private static bool Valid(RiftWalkRectangle rectangle)
        {
            return rectangle != null && Finite(rectangle.x) && Finite(rectangle.z) &&
                   Finite(rectangle.halfX) && Finite(rectangle.halfZ) &&
                   Finite(rectangle.minY) && Finite(rectangle.maxY) &&
                   rectangle.halfX > 0f && rectangle.halfZ > 0f &&
                   rectangle.halfX <= 928f && rectangle.halfZ <= 928f &&
                   rectangle.minY <= rectangle.maxY;
        }

        private static bool Finite(float value) =>
            !float.IsNaN(value) && !float.IsInfinity(value);

        /// <summary>
        /// Rotates a point by whole quarter turns; any turn count other than 0 to 3 throws.
        /// </summary>
        private static (float x, float z) Rotate(float x, float z, int turns)
        {
            return turns switch
            {
                0 => (x, z), 1 => (z, -x), 2 => (-x, -z),
                3 => (-z, x), _ => throw new ArgumentOutOfRangeException(nameof(turns))
            };
        }

        /// <summary>
        /// Appends a rectangle with the default footprint band, and throws when the list already
        /// holds MaximumRectangles.
        /// </summary>
        private static void AddRectangle(
            float x, float z, float halfX, float halfZ,
            (float x, float y, float z) origin, List<RiftWalkRectangle> result)
        {
            if (result.Count >= MaximumRectangles)
                throw new InvalidOperationException(
                    "Rift walk footprint exceeds its rectangle limit.");
            result.Add(new RiftWalkRectangle
            {
                x = x, z = z, halfX = halfX, halfZ = halfZ,
                minY = origin.y + FootprintMinimumHeight,
                maxY = origin.y + 80f
            });
        }
    }
}
