/*
 * Freezes a Rift plan into plain replicated data and rebuilds it. It also turns a plan into the
 * axis-aligned rectangles that bound where a walk may happen inside its reserved slot. Capture and
 * TryRestore are paired: TryRestore range-checks the data, restores the optional roster and
 * Empowered snapshot, and then rebuilds the plan by the quest-preview, Endless or finite path. It
 * accepts the plan only when the rebuilt content hash equals the frozen one. CaptureFootprint
 * builds rectangles from room blueprints and links and checks them with TryValidateFootprint;
 * Contains tests points against them, and CaptureRecoverySectors maps them to a deduplicated
 * sector list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Beyond.Core
{
    /// <summary>Deterministic, replicated plan of one Rift walk instance.</summary>
    public static class RiftWalkContent
    {
        /// <summary>
        /// Upper bound on rectangles per footprint; CaptureRecoverySectors, TryValidateFootprint,
        /// Contains and the Add helper in CaptureFootprint all enforce it.
        /// </summary>
        public const int MaximumRectangles = 4096;
        /// <summary>
        /// Counts distinct sectors only, so rectangles that overlap the same sectors can cover more
        /// area without reaching this cap.
        /// </summary>
        public const int MaximumRecoverySectors = 1024;
        /// <summary>
        /// Offset below the slot origin used as minY for generated rectangles; TryValidateFootprint
        /// demands exactly this value unless preserveItems selects RiftWalkSpace.MinimumHeight
        /// instead.
        /// </summary>
        public const float FootprintMinimumHeight = -4f;

        /// <summary>
        /// Maps each rectangle's lower and upper corners to sectors through zone, then enumerates
        /// the inclusive sector grid between them, z-major then x. Sectors come back in first-seen
        /// order without duplicates. Bad input throws ArgumentException, and passing
        /// MaximumRecoverySectors distinct sectors throws InvalidOperationException. Example:
        /// corners mapping to (-3,-3) and (-2,-2) yield (-3,-3), (-2,-3), (-3,-2), (-2,-2).
        /// </summary>
        public static List<(short X, short Z)> CaptureRecoverySectors(RiftWalkRectangle[] footprint,
            Func<float, float, (short X, short Z)> zone)
        {
            if (footprint == null || footprint.Length == 0 ||
                footprint.Length > MaximumRectangles || zone == null)
                throw new ArgumentException("Invalid Rift recovery footprint or sector mapping.");
            HashSet<(short X, short Z)> seen = new HashSet<(short X, short Z)>();
            List<(short X, short Z)> result = new List<(short X, short Z)>();
            foreach (RiftWalkRectangle rectangle in footprint)
            {
                // A rectangle with non-finite, non-positive or oversized extents fails the whole
                // call rather than being skipped.
                if (!Valid(rectangle)) throw new ArgumentException("Invalid Rift recovery rectangle.");
                (short X, short Z) low = zone(rectangle.x - rectangle.halfX, rectangle.z - rectangle.halfZ);
                (short X, short Z) high = zone(rectangle.x + rectangle.halfX, rectangle.z + rectangle.halfZ);
                // zone is expected to grow with its inputs; a mapping that puts the low corner
                // past the high one is rejected instead of producing an empty range.
                if (low.X > high.X || low.Z > high.Z)
                    throw new ArgumentException("Invalid Rift recovery sector range.");
                for (int z = low.Z; z <= high.Z; z++)
                    for (int x = low.X; x <= high.X; x++)
                    {
                        (short X, short Z) sector = checked(((short)x, (short)z));
                        // HashSet.Add returns false for a sector already taken by an earlier
                        // rectangle, so overlaps neither duplicate entries nor count toward the
                        // cap.
                        if (seen.Add(sector))
                        {
                            // Checked before adding, so exactly MaximumRecoverySectors entries are
                            // allowed and the first new sector beyond that throws.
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
        /// Flattens the plan's request, rooms and links into the serializable form that TryRestore
        /// reads back. The optional roster and Empowered snapshot become null when absent, and the
        /// Atlas focus enum is stored as an int.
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
                optionalRoster = plan.Request.OptionalRoster?.Data,
                empowered = plan.Request.Empowered?.Capture(),
                focus = (int)plan.Request.Atlas.Focus,
                nodes = plan.Request.Atlas.Nodes.ToArray(),
                rooms = plan.Rooms.Select(room => new RiftWalkRoomData
                {
                    index = room.Index, x = room.X, z = room.Z,
                    prefab = room.Prefab, turn = room.QuarterTurns, role = (int)room.Role
                }).ToArray(),
                links = plan.Links.Select(link => new RiftWalkLinkData { a = link.A, b = link.B }).ToArray(),
                contentHash = plan.ContentHash
            };
        }

        /// <summary>
        /// Rebuilds a plan from frozen data without taking it at face value. Shape and revision
        /// checks come first, then the optional roster and Empowered snapshot are restored. Then
        /// one of three paths regenerates or revalidates the plan and compares its content hash
        /// with data.contentHash. On failure plan stays null and reason explains why; on success
        /// reason is empty.
        /// </summary>
        public static bool TryRestore(RiftWalkPlanData data, out RiftPlan plan, out string reason)
        {
            plan = null;
            // Rejects oversized or out-of-range data before anything is built. Limits are at most
            // 120 Atlas nodes, 22 rooms and 44 links, and at least 10 rooms, or 1 for a quest
            // preview (questPreview 1 to 3). The reward rule must be 0 to 4, and entry pricing is
            // allowed only with balance rule 1. Rank 0 needs reward rule 1 or 4 and no Atlas nodes
            // or focus. A null Empowered snapshot also needs a rank IsValidTier accepts, not only
            // IsSupportedTier.
            if (data == null || data.nodes == null || data.nodes.Length > 120 ||
                data.questPreview < 0 || data.questPreview > 3 ||
                data.rooms == null || data.rooms.Length <
                    (data.questPreview > 0 ? 1 : 10) ||
                data.rooms.Length > 22 || data.links == null ||
                data.links.Length > 44 || !RiftTierProfile.IsSupportedTier(data.rank) ||
                (data.empowered == null && !RiftTierProfile.IsValidTier(data.rank)) ||
                data.rewardRule < 0 || data.rewardRule > 4 ||
                !BalanceEconomyRules.ValidRevision(data.balanceRule) ||
                !EntryPriceRules.ValidRevision(data.entryRule) ||
                (data.entryRule > 0 && data.balanceRule != 1) ||
                !RiftEncounterRosterRules.ValidRevision(data.rosterRule) ||
                !SharedClearRewards.ValidRevision(data.sharedRewardRule) ||
                !RiftEarlyLootRules.ValidRule(data.rank, data.balanceRule,
                    data.earlyLootRule) ||
                !RiftCombatRules.ValidRevision(data.combatRule) ||
                !RiftItemLevelRules.ValidRevision(data.itemLevelRule) ||
                !EmpoweredTabletDropRules.ValidRevision(data.tabletDropRule) ||
                (data.rank == 0 && (!(data.rewardRule == 1 || data.rewardRule == 4) ||
                    data.nodes.Length != 0 || data.focus != 0))
                || !RiftDigest.Valid(data.contentHash))
            {
                reason = "Missing, oversized or invalid Rift walk plan data.";
                return false;
            }
            RiftOptionalRoster optionalRoster = null;
            // A present roster that fails to restore aborts with the roster's own reason; an
            // absent roster stays null.
            if (data.optionalRoster != null &&
                !RiftOptionalRoster.TryRestore(data.optionalRoster, out optionalRoster, out reason))
                return false;
            EmpoweredRiftSnapshot empowered = null;
            if (data.empowered != null)
            {
                if (!EmpoweredRiftSnapshot.TryRestore(data.empowered, out empowered, out reason))
                    return false;
                // A snapshot that restores must still agree with data.rank, and quest previews may
                // not carry one at all.
                if (!EmpoweredTabletTierRules.MatchesTier(empowered, data.rank) ||
                    data.questPreview != 0)
                {
                    reason = "An Empowered Rift must match its frozen Tablet tier without quest metadata.";
                    return false;
                }
            }
            // Reward rules 2 and 3 need rank 10 and a snapshot that decodes. Rule 3 is required
            // exactly when the decoded modifiers are Uber, and rule 2 exactly when they are not.
            if (data.rewardRule == 2 || data.rewardRule == 3)
            {
                if (data.rank != 10 || empowered == null ||
                    !EmpoweredTabletRules.TryDecode(empowered, out EmpoweredTabletModifiers decoded,
                        out reason) || data.rewardRule == 3 != decoded.IsUber)
                {
                    reason = "Empowered Rift point rules require the matching frozen Tablet mode.";
                    return false;
                }
            }
            // Atlas node strings may not be null or exceed 48 characters;
            // AtlasAllocation.TryCreate later works from this list.
            foreach (string node in data.nodes)
                if (node == null || node.Length > 48)
                {
                    reason = "Invalid Rift walk Atlas node.";
                    return false;
                }
            // Room grid coordinates must lie in -4 to 4 on both axes, and prefab names must fit in
            // 96 characters.
            foreach (RiftWalkRoomData room in data.rooms)
                if (room == null || room.prefab == null || room.prefab.Length > 96 ||
                    room.x < -4 || room.x > 4 || room.z < -4 || room.z > 4)
                {
                    reason = "Invalid Rift walk room data.";
                    return false;
                }
            // Null links are rejected here, before any path reads link.a or link.b.
            foreach (RiftWalkLinkData link in data.links)
                if (link == null)
                {
                    reason = "Missing Rift walk connection.";
                    return false;
                }
            // A quest preview is inspection only. Every Endless, seed, economy, roster and Atlas
            // field must be zero or empty, and rank must be 1.
            if (data.questPreview > 0)
            {
                if (data.endless || data.expeditionSeed != 0 || data.chapter != 0 ||
                    data.seed != 0 || data.rank != 1 || data.rewardRule != 0 ||
                    data.balanceRule != 0 || data.entryRule != 0 || data.rosterRule != 0 ||
                    data.sharedRewardRule != 0 || data.earlyLootRule != 0 ||
                    data.combatRule != 0 || data.itemLevelRule != 0 ||
                    data.tabletDropRule != 0 || optionalRoster != null ||
                    data.nodes.Length != 0 || data.focus != 0)
                {
                    reason = "Quest inspection cannot contain Rift combat, economy, Atlas or Endless metadata.";
                    return false;
                }
                // Rebuilds the preview request from the questPreview number alone and validates
                // the frozen rooms and links against it. The result is accepted only when its hash
                // matches the frozen hash.
                if (!QuestPreviewPlan.TryValidate(QuestPreviewPlan.Create(data.questPreview).Request,
                        data.rooms.Select(room => new RiftRoom(room.index, room.x, room.z,
                            room.prefab, room.turn, (RiftRoomRole)room.role)),
                        data.links.Select(link => new RiftLink(link.a, link.b)),
                        out RiftPlan preview, out reason))
                    return false;
                if (preview.ContentHash != data.contentHash)
                {
                    reason = "Quest inspection differs from its frozen host content or installed revision.";
                    return false;
                }
                plan = preview;
                reason = "";
                return true;
            }
            // Endless chapters are regenerated from their seeds and compared with the frozen
            // rooms; they do not go through the finite validation below.
            if (data.endless)
                return TryRestoreEndless(data, empowered, optionalRoster,
                    out plan, out reason);
            if (data.expeditionSeed != 0 || data.chapter != 0)
            {
                reason = "Finite Rift plan contains Endless chapter metadata.";
                return false;
            }
            // Recreates the Atlas allocation from the frozen node list with the same 120-node
            // limit checked above; a failure passes its reason through.
            if (!AtlasAllocation.TryCreate(data.nodes, 120,
                    (AtlasAffixFocus)data.focus, out AtlasSnapshot atlas, out reason))
                return false;
            // The request is rebuilt from the frozen fields in constructor order, with 0 in the
            // tenth position. RiftPlanValidation then checks the frozen rooms and links against it
            // and yields the plan whose hash is compared next.
            if (!RiftPlanValidation.TryCreate(
                    new RiftRequest(data.seed, data.rank, atlas, data.rewardRule,
                        data.balanceRule, data.entryRule, data.rosterRule,
                        data.sharedRewardRule, data.earlyLootRule, 0,
                        data.combatRule, empowered, data.itemLevelRule,
                        data.tabletDropRule, optionalRoster),
                    data.rooms.Select(room => new RiftRoom(room.index,
                        room.x, room.z, room.prefab, room.turn, (RiftRoomRole)room.role)),
                    data.links.Select(link => new RiftLink(link.a, link.b)),
                    out RiftPlan restored, out reason))
                return false;
            // Ordinal comparison of the rebuilt hash with the frozen one. Data that validates but
            // hashes differently is still refused.
            if (!string.Equals(restored.ContentHash, data.contentHash, StringComparison.Ordinal))
            {
                reason = "Rift walk content differs from the frozen host plan or installed catalogue.";
                return false;
            }
            plan = restored;
            reason = "";
            return true;
        }

        /// <summary>
        /// Regenerates the chapter from the expedition seed, chapter number, rank, Atlas and rules.
        /// It then requires the frozen layout seed, content hash, and each room and link to equal
        /// the generated ones in order. The generated plan, not the frozen data, is what gets
        /// returned.
        /// </summary>
        private static bool TryRestoreEndless(RiftWalkPlanData data,
            EmpoweredRiftSnapshot empowered, RiftOptionalRoster optionalRoster,
            out RiftPlan plan, out string reason)
        {
            plan = null;
            // Negative chapters and more than 14 rooms are refused before the generator runs.
            if (data.chapter < 0 || data.rooms.Length > 14)
            {
                reason = "Invalid Endless Rift landscape chapter metadata.";
                return false;
            }
            if (!AtlasAllocation.TryCreate(data.nodes, 120,
                    (AtlasAffixFocus)data.focus, out AtlasSnapshot atlas, out reason))
                return false;
            RiftPlan expected;
            try
            {
                // A default cancellation token means generation cannot be cancelled from here.
                // Only InvalidOperationException and ArgumentException become a failed restore;
                // any other exception propagates to the caller.
                expected = EndlessRiftPlanner.Generate(data.expeditionSeed,
                    data.chapter, data.rank, atlas, default(System.Threading.CancellationToken),
                    data.rewardRule, data.balanceRule, data.entryRule, data.rosterRule,
                    data.sharedRewardRule, data.earlyLootRule, data.combatRule, empowered,
                    data.itemLevelRule, data.tabletDropRule, optionalRoster);
            }
            catch (Exception exception) when (exception is InvalidOperationException ||
                exception is ArgumentException)
            {
                reason = "Endless Rift chapter could not be validated: " + exception.Message;
                return false;
            }
            // Equal counts are checked first so the index loops below cannot run past the
            // generated lists.
            if (data.seed != expected.Request.LayoutSeed ||
                data.contentHash != expected.ContentHash ||
                data.rooms.Length != expected.Rooms.Count ||
                data.links.Length != expected.Links.Count)
            {
                reason = "Endless Rift chapter differs from its deterministic host content.";
                return false;
            }
            for (int index = 0; index < data.rooms.Length; index++)
            {
                RiftWalkRoomData room = data.rooms[index];
                RiftRoom expectedRoom = expected.Rooms[index];
                // Compares every stored room field position by position, with role compared in its
                // int form.
                if (room.index != expectedRoom.Index || room.x != expectedRoom.X ||
                    room.z != expectedRoom.Z || room.prefab != expectedRoom.Prefab ||
                    room.turn != expectedRoom.QuarterTurns || room.role != (int)expectedRoom.Role)
                {
                    reason = "Endless Rift frozen room differs from the expected chapter.";
                    return false;
                }
            }
            for (int index = 0; index < data.links.Length; index++)
                if (data.links[index].a != expected.Links[index].A ||
                    data.links[index].b != expected.Links[index].B)
                {
                    reason = "Endless Rift frozen connection differs from the expected chapter.";
                    return false;
                }
            plan = expected;
            reason = "";
            return true;
        }

        /// <summary>
        /// Builds the rectangles a walk may occupy in the slot's reserved square. A quest preview
        /// gets one square with half extents 220 around the origin. Otherwise each room contributes
        /// merged floor stripes, plus a square for natural rooms, and each link contributes a
        /// connector. The result must pass TryValidateFootprint or the call throws.
        /// </summary>
        public static RiftWalkRectangle[] CaptureFootprint(RiftPlan plan, int slot)
        {
            if (plan == null) throw new ArgumentNullException(nameof(plan));
            (float X, float Y, float Z) origin = RiftWalkSpace.Origin(slot);
            // The preview rectangle uses origin.Y - 32, equal to RiftWalkSpace.MinimumHeight, so
            // it satisfies TryValidateFootprint only when preserveItems is true. This branch
            // returns before that check runs.
            if (plan.Request.QuestPreview > 0)
            {
                return new[] { new RiftWalkRectangle
                {
                    x = origin.X, z = origin.Z, halfX = 220, halfZ = 220,
                    minY = origin.Y - 32, maxY = origin.Y + RiftWalkSpace.MaximumHeight
                }};
            }
            List<RiftWalkRectangle> result = new List<RiftWalkRectangle>();
            // Every rectangle gets the same height band, exactly what TryValidateFootprint
            // expects. The count check throws before MaximumRectangles would be exceeded.
            void Add(float x, float z, float halfX, float halfZ)
            {
                if (result.Count >= MaximumRectangles)
                    throw new InvalidOperationException("Rift walk footprint exceeds its rectangle limit.");
                result.Add(new RiftWalkRectangle
                {
                    x = x, z = z, halfX = halfX, halfZ = halfZ,
                    minY = origin.Y + FootprintMinimumHeight, maxY = origin.Y + RiftWalkSpace.MaximumHeight
                });
            }
            foreach (RiftRoom room in plan.Rooms)
            {
                // Builds the room's world-space socket mask from the direction to each linked
                // neighbour; the neighbour is found by using its index as a position in
                // plan.Rooms.
                RiftSocket sockets = RiftSocket.None;
                foreach (RiftLink link in plan.Links)
                {
                    int other = link.A == room.Index ? link.B : link.B == room.Index ? link.A : -1;
                    if (other >= 0)
                        sockets |= RiftRoomCatalogue.Direction(
                            plan.Rooms[other].X - room.X, plan.Rooms[other].Z - room.Z);
                }
                // The renderer rotates the clockwise prefab by its stored
                // turn. Apply the inverse rotation to room-local footprint
                // coordinates and local sockets.
                RiftSocket localSockets = RiftRoomCatalogue.Rotate(
                    sockets, (4 - room.QuarterTurns) % 4);
                // The blueprint is built for room-local sockets, so its floor tiles are room-local
                // and are turned into world offsets by Rotate below.
                RiftRoomBlueprint blueprint = RiftRoomBlueprints.Build(room.Prefab, localSockets);
                // Split each local-z stripe at authored room gaps.
                foreach (IGrouping<int, RiftFloorTile> stripe in blueprint.Floor.Where(
                        tile => !tile.Timber).GroupBy(tile => tile.Z).OrderBy(group => group.Key))
                {
                    // A stripe always holds at least one tile, because GroupBy yields no empty
                    // groups, so columns[0] exists.
                    int[] columns = stripe.Select(tile => tile.X).Distinct().OrderBy(x => x).ToArray();
                    int start = columns[0];
                    int end = start;
                    // Adjacent tile columns are 2 apart. A run grows while the next column is end
                    // + 2 and is flushed on any wider gap. Running i up to columns.Length makes
                    // the last pass flush the final run. Example: columns 0, 2, 4, 8 give runs 0
                    // to 4 and 8 to 8.
                    for (int i = 1; i <= columns.Length; i++)
                        if (i < columns.Length && columns[i] == end + 2)
                        {
                            end = columns[i];
                            continue;
                        }
                        else
                        {
                            // Each run becomes one rectangle one unit deep in z, centred on the
                            // run and reaching one unit past its outer columns. Example: run 0 to
                            // 4 gives centre 2 and half width 3, covering -1 to 5; the lone column
                            // 8 gives centre 8 and half width 1.
                            float localCenterX = (start + end) * 0.5f;
                            float localCenterZ = stripe.Key;
                            float localHalfX = (end - start) * 0.5f + 1f;
                            float localHalfZ = 1f;
                            var rotated = Rotate(localCenterX, localCenterZ, room.QuarterTurns);
                            float worldHalfX = localHalfX;
                            float worldHalfZ = localHalfZ;
                            // Odd quarter turns swap the local x and z axes, so the half extents
                            // swap with them; even turns keep them as they are.
                            if ((room.QuarterTurns & 1) != 0)
                            {
                                float swap = worldHalfX;
                                worldHalfX = worldHalfZ;
                                worldHalfZ = swap;
                            }
                            // Room grid coordinates are spaced 72 units apart from the slot
                            // origin, and the rotated local centre is added on top.
                            Add(origin.X + room.X * 72 + rotated.x,
                                origin.Z + room.Z * 72 + rotated.z,
                                worldHalfX, worldHalfZ);
                            // After a flush, the current column starts the next run; on the final
                            // pass no column is left to start one.
                            if (i < columns.Length)
                                start = end = columns[i];
                        }
                }
                // Rooms with natural terrain also get a square with half extents 32 around the
                // room centre, in addition to their stripes.
                if (blueprint.Natural != null)
                {
                    float naturalHalfExtent = 32f;
                    Add(origin.X + room.X * 72,
                        origin.Z + room.Z * 72,
                        naturalHalfExtent, naturalHalfExtent);
                }
            }
            // Add connective walkable rectangles between neighbouring rooms.
            foreach (RiftLink link in plan.Links)
            {
                // Rooms are found by using link indices as positions in plan.Rooms; dx and dz give
                // the grid step from a to b.
                RiftRoom a = plan.Rooms[link.A], b = plan.Rooms[link.B];
                int dx = b.X - a.X;
                int dz = b.Z - a.Z;
                // The connector runs along the link axis from a's reserved half extent to 72 minus
                // b's, both measured from a's centre. Example: reserved extents 20 and 24 give 20
                // and 48, so center 34 and along 14, covering 20 to 48. If the two reserved
                // extents add up to 72 or more, along is not positive and validation makes the
                // call throw.
                float aRetention = RiftRoomCatalogue.ByPrefab[a.Prefab].ReservedHalfExtent;
                float bRetention = 72 - RiftRoomCatalogue.ByPrefab[b.Prefab].ReservedHalfExtent;
                float center = (aRetention + bRetention) * 0.5f;
                float along = (bRetention - aRetention) * 0.5f;
                bool aNatural = RiftRoomCatalogue.ByPrefab[a.Prefab].NaturalIndex >= 0;
                bool bNatural = RiftRoomCatalogue.ByPrefab[b.Prefab].NaturalIndex >= 0;
                float perpendicular = RiftConnectorLayout.RetentionWidth(aNatural, bNatural);
                // Along the link axis the half extent is along; across it the width comes from
                // RetentionWidth, which depends on whether either end is natural.
                float halfX = dx == 0 ? perpendicular : along;
                float halfZ = dz == 0 ? perpendicular : along;
                // Multiplying by dx and dz places the connector on b's side of a, whichever
                // direction the link points.
                Add(origin.X + a.X * 72 + dx * center,
                    origin.Z + a.Z * 72 + dz * center, halfX, halfZ);
            }
            RiftWalkRectangle[] footprint = result.ToArray();
            // Validated with preserveItems false, so every rectangle must use
            // FootprintMinimumHeight and fit inside the slot's square.
            if (!TryValidateFootprint(footprint, slot, out string reason))
                throw new InvalidOperationException(reason);
            return footprint;
        }

        /// <summary>
        /// Accepts a footprint only for a slot in range with 1 to MaximumRectangles rectangles.
        /// Each must be valid, lie wholly inside the slot's square, and have minY and maxY exactly
        /// equal to the expected band. preserveItems lowers the required minY to
        /// RiftWalkSpace.MinimumHeight. Exact float equality holds for rectangles built from the
        /// same origin-plus-offset sums.
        /// </summary>
        public static bool TryValidateFootprint(RiftWalkRectangle[] rectangles, int slot, out string reason,
            bool preserveItems = false)
        {
            if (slot < 0 || slot >= RiftWalkSpace.Capacity || rectangles == null || rectangles.Length == 0 ||
                rectangles.Length > MaximumRectangles)
            {
                reason = "Missing, oversized or invalid Rift walk footprint.";
                return false;
            }
            (float X, float Y, float Z) origin = RiftWalkSpace.Origin(slot);
            foreach (RiftWalkRectangle rectangle in rectangles)
                if (!Valid(rectangle) ||
                    rectangle.x - rectangle.halfX < origin.X - RiftWalkSpace.HalfExtent ||
                    rectangle.x + rectangle.halfX > origin.X + RiftWalkSpace.HalfExtent ||
                    rectangle.z - rectangle.halfZ < origin.Z - RiftWalkSpace.HalfExtent ||
                    rectangle.z + rectangle.halfZ > origin.Z + RiftWalkSpace.HalfExtent ||
                    rectangle.minY != origin.Y + (preserveItems ? RiftWalkSpace.MinimumHeight : FootprintMinimumHeight) ||
                    rectangle.maxY != origin.Y + RiftWalkSpace.MaximumHeight)
                {
                    reason = "Rift walk footprint escapes its owned slot or height band.";
                    return false;
                }
            reason = "";
            return true;
        }

        /// <summary>
        /// A point is inside when any rectangle contains it, with inclusive edges. Non-finite
        /// coordinates, a null, empty or oversized array, or any invalid rectangle anywhere in the
        /// array gives false, even if another rectangle contains the point.
        /// </summary>
        public static bool Contains(RiftWalkRectangle[] rectangles, float x, float y, float z)
        {
            if (!Finite(x) || !Finite(y) || !Finite(z) || rectangles == null || rectangles.Length == 0 ||
                rectangles.Length > MaximumRectangles)
                return false;
            bool inside = false;
            foreach (RiftWalkRectangle rectangle in rectangles)
            {
                if (!Valid(rectangle)) return false;
                if (Math.Abs(x - rectangle.x) <= rectangle.halfX && Math.Abs(z - rectangle.z) <= rectangle.halfZ &&
                    y >= rectangle.minY && y <= rectangle.maxY) inside = true;
            }
            return inside;
        }

        /// <summary>
        /// Requires finite values, half extents above 0 and at most RiftWalkSpace.HalfExtent, and
        /// minY not above maxY.
        /// </summary>
        private static bool Valid(RiftWalkRectangle rectangle) =>
            rectangle != null && Finite(rectangle.x) && Finite(rectangle.z) &&
            Finite(rectangle.halfX) && Finite(rectangle.halfZ) &&
            Finite(rectangle.minY) && Finite(rectangle.maxY) &&
            rectangle.halfX > 0 && rectangle.halfZ > 0 &&
            rectangle.halfX <= RiftWalkSpace.HalfExtent && rectangle.halfZ <= RiftWalkSpace.HalfExtent &&
            rectangle.minY <= rectangle.maxY;
        private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);

        // This is the renderer's x/z rotation, extended to Beyond's four
        // authored clockwise quarter turns.
        private static (float x, float z) Rotate(float x, float z, int turns)
        {
            // Accepts quarter turns 0 to 3 only; any other value throws. Example: one turn maps
            // local (2, 0) to (0, -2). CaptureFootprint rotates sockets by (4 - turns) % 4, the
            // inverse of this mapping, before building the blueprint.
            switch (turns)
            {
                case 0: return (x, z);
                case 1: return (z, -x);
                case 2: return (-x, -z);
                case 3: return (-z, x);
                default: throw new ArgumentOutOfRangeException(nameof(turns));
            }
        }
    }
}
