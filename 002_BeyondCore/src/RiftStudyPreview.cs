/*
 * Describes a Rift run and checks a proposed layout of it. RiftRequest rejects inconsistent
 * combinations of rule revisions when it is built. RiftPlanValidation.TryCreate checks candidate
 * RiftRoom and RiftLink sequences against that request's Atlas effects: room counts, grid cells,
 * templates, sockets, loops, reachability and objective distances. When every check passes, it
 * builds a RiftPlan, which computes two digests. ContentHash covers the whole plan and every rule
 * that is not zero. StandardShapeHash covers only the standard rooms and the links between them.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;

namespace Beyond.Core;

public sealed class RiftRequest
{
    /// <summary>
    /// Every argument is checked before any property is set, so a constructed request always holds
    /// a permitted combination.
    /// </summary>
    public RiftRequest(
        uint layoutSeed,
        int rank,
        AtlasSnapshot atlas,
        int rewardRule = 0,
        int balanceRule = 0,
        int entryRule = 0,
        int rosterRule = 0,
        int sharedRewardRule = 0,
        int earlyLootRule = 0,
        int questPreview = 0,
        int combatRule = 0,
        EmpoweredRiftSnapshot empowered = null,
        int itemLevelRule = 0,
        int tabletDropRule = 0,
        RiftOptionalRoster optionalRoster = null)
    {
        // Without an Empowered snapshot the rank goes through IsValidTier, and with one through
        // IsSupportedTier. Rank 0 also needs a non-zero reward rule.
        if (!(empowered is null ? RiftTierProfile.IsValidTier(rank) : RiftTierProfile.IsSupportedTier(rank)) || rank == 0 && rewardRule == 0) throw new ArgumentOutOfRangeException(nameof(rank));
        // Reward rules 2 and 3 need rank 10 and an Empowered snapshot. Rule 3 must be used exactly
        // when the snapshot is uber, and rule 2 exactly when it is not.
        if (rewardRule is < 0 or > 4 || rewardRule is 2 or 3 && (rank != 10 || empowered is null || (rewardRule == 3) != EmpoweredTabletRules.IsUber(empowered))) throw new ArgumentOutOfRangeException(nameof(rewardRule));
        if (!BalanceEconomyRules.ValidRevision(balanceRule)) throw new ArgumentOutOfRangeException(nameof(balanceRule));
        // Any entry rule above 0 needs balance rule 1.
        if (!EntryPriceRules.ValidRevision(entryRule) || entryRule > 0 && balanceRule != 1) throw new ArgumentOutOfRangeException(nameof(entryRule));
        if (!RiftEncounterRosterRules.ValidRevision(rosterRule)) throw new ArgumentOutOfRangeException(nameof(rosterRule));
        if (!SharedClearRewards.ValidRevision(sharedRewardRule)) throw new ArgumentOutOfRangeException(nameof(sharedRewardRule));
        if (!RiftEarlyLootRules.ValidRule(rank, balanceRule, earlyLootRule)) throw new ArgumentOutOfRangeException(nameof(earlyLootRule));
        if (!RiftCombatRules.ValidRevision(combatRule)) throw new ArgumentOutOfRangeException(nameof(combatRule));
        if (!RiftItemLevelRules.ValidRevision(itemLevelRule)) throw new ArgumentOutOfRangeException(nameof(itemLevelRule));
        if (!EmpoweredTabletDropRules.ValidRevision(tabletDropRule)) throw new ArgumentOutOfRangeException(nameof(tabletDropRule));
        if (empowered is not null && (!EmpoweredTabletTierRules.MatchesTier(empowered, rank) || questPreview != 0))
            throw new ArgumentException("An Empowered Rift must match its frozen Tablet tier and contain no quest metadata.", nameof(empowered));
        // A quest preview (1 to 3) must be rank 1 with seed 0 and a non-legacy Atlas that has no
        // spent or focus points. Every other rule must stay at its default, with no optional
        // roster.
        if (questPreview is < 0 or > 3 || questPreview > 0 && (layoutSeed != 0 || rank != 1 || atlas is null || atlas.IsLegacy ||
            atlas.Spent != 0 || atlas.Focus != 0 || rewardRule != 0 || balanceRule != 0 || entryRule != 0 || rosterRule != 0 ||
            sharedRewardRule != 0 || earlyLootRule != 0 || combatRule != 0 || itemLevelRule != 0 || tabletDropRule != 0 || optionalRoster is not null))
            throw new ArgumentOutOfRangeException(nameof(questPreview), "Quest previews have no combat, Atlas or economy rules.");
        (LayoutSeed, Rank, RewardRule, BalanceRule, EntryRule, RosterRule, SharedRewardRule, EarlyLootRule, QuestPreview, CombatRule, ItemLevelRule, TabletDropRule, OptionalRoster) =
            (layoutSeed, rank, rewardRule, balanceRule, entryRule, rosterRule, sharedRewardRule, earlyLootRule, questPreview, combatRule, itemLevelRule, tabletDropRule, optionalRoster);
        Empowered = empowered;
        // Atlas holds whatever ApplyAtlas returns for this rank and the supplied snapshot.
        Atlas = RiftTierProfile.ApplyAtlas(rank, atlas);
    }

    public uint LayoutSeed { get; }
    public int Rank { get; }
    public int RewardRule { get; }
    public int BalanceRule { get; }
    public int EntryRule { get; }
    public int RosterRule { get; }
    public int SharedRewardRule { get; }
    public int EarlyLootRule { get; }
    public int QuestPreview { get; }
    public int CombatRule { get; }
    public int ItemLevelRule { get; }
    public int TabletDropRule { get; }
    public RiftOptionalRoster OptionalRoster { get; }
    public EmpoweredRiftSnapshot Empowered { get; }
    public AtlasSnapshot Atlas { get; }
}
public readonly struct RiftRoom
{
    public RiftRoom(int index, int x, int z, string prefab, int quarterTurns, RiftRoomRole role)
        => (Index, X, Z, Prefab, QuarterTurns, Role) = (index, x, z, prefab, quarterTurns, role);

    public int Index { get; } public int X { get; } public int Z { get; } public string Prefab { get; }
    public int QuarterTurns { get; } public RiftRoomRole Role { get; }
    /// <summary>
    /// ConclaveNamed is at once Conclave, named and required, while OptionalNamed is named but not
    /// required.
    /// </summary>
    public bool IsConclave => Role is RiftRoomRole.Conclave or RiftRoomRole.ConclaveNamed;
    public bool IsNamed => Role is RiftRoomRole.Guardian or RiftRoomRole.RequiredNamed or RiftRoomRole.OptionalNamed or RiftRoomRole.ConclaveNamed;
    public bool IsRequired => Role is RiftRoomRole.Guardian or RiftRoomRole.RequiredNamed or RiftRoomRole.ConclaveNamed;
    /// <summary>
    /// The order of fields written here feeds both plan digests, so reordering them changes every
    /// ContentHash and StandardShapeHash.
    /// </summary>
    internal void Write(BinaryWriter writer)
    {
        writer.Write(Index); writer.Write(X); writer.Write(Z); writer.Write(Prefab);
        writer.Write(QuarterTurns); writer.Write((int)Role);
    }
}
public readonly struct RiftLink
{
    public RiftLink(int a, int b) => (A, B) = (a, b);
    public int A { get; } public int B { get; }
}
/// <summary>
/// Only code in this assembly can construct it, in practice through RiftPlanValidation.TryCreate,
/// which checks the layout first.
/// </summary>
public sealed class RiftPlan
{
    internal RiftPlan(RiftRequest request, RiftRoom[] rooms, RiftLink[] links, int standardRooms, uint endlessSeed = 0, long endlessChapter = 0, bool endless = false)
    {
        if (endlessChapter < 0) throw new ArgumentOutOfRangeException(nameof(endlessChapter));
        // The non-short-circuit & evaluates both operands, and the pair is rejected only when both
        // are true.
        if (request.QuestPreview > 0 & endless) throw new ArgumentException("Quest previews cannot be Endless Rifts.", nameof(request));
        IsEndless = endless; EndlessSeed = endlessSeed; EndlessChapter = endlessChapter;
        Request = request;
        // Array.AsReadOnly wraps the given arrays without copying them.
        Rooms = Array.AsReadOnly(rooms);
        Links = Array.AsReadOnly(links);
        StandardRoomCount = standardRooms;
        // The standard shape is independent of its Conclave extensions.
        ContentHash = RiftDigest.Compute(writer =>
        {
            // These fixed version tags open both digests, so changing either one changes every
            // hash.
            writer.Write("astral-rifts-plan-2-natural-through-rooms");
            writer.Write("astral-rifts-objective-2-three-elites-or-boss");
            writer.Write(RiftRoomCatalogue.ContentHash);
            writer.Write(AtlasCatalogue.ContentHash);
            writer.Write(RiftRoomBlueprints.ContentHash);
            writer.Write(request.LayoutSeed); writer.Write(request.Rank); writer.Write(request.Atlas.ContentHash);
            // The living limit depends on both the rank and the Endless flag, so the same layout
            // hashes differently once Endless.
            writer.Write(RiftTierProfile.LivingLimit(request.Rank, endless));
            writer.Write(standardRooms); writer.Write(rooms.Length);
            foreach (var room in rooms) room.Write(writer);
            writer.Write(links.Length);
            foreach (var link in links) { writer.Write(link.A); writer.Write(link.B); }
            if (endless) { writer.Write("endless-rift-landscape-1"); writer.Write(endlessSeed); writer.Write(endlessChapter); }
            // Each rule is written, with its own tag, only when it is non-zero, so a rule left at
            // 0 leaves the digest unchanged.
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
            if (request.OptionalRoster != null)
            {
                writer.Write("rift-optional-roster"); writer.Write(1);
                writer.Write(RiftOptionalEnemyCatalogue.HashFor(request.OptionalRoster.Mask));
                writer.Write(request.OptionalRoster.Mask); writer.Write(request.OptionalRoster.Fingerprint);
            }
            if (request.Empowered is not null)
            {
                writer.Write("beyond-empowered-rift");
                writer.Write(request.Empowered.ContentHash);
            }
            // Both digests write the same fixed quest tags, the QuestNativeAssets hash and the
            // preview number for quest previews.
            if (
request.QuestPreview != 0) { writer.Write("beyond-quest-preview"); writer.Write(1); writer.Write("last-ember-landscapes-13-current-objectives"); writer.Write("last-ember-kit-8-rescue-cage"); writer.Write("last-ember-rescue-1-native-escort"); writer.Write("last-ember-balrog-3-player-images"); writer.Write("last-ember-forge-barrier-1"); writer.Write("last-ember-surfaces-2-book-materials"); writer.Write(QuestNativeAssets.ContentHash); writer.Write(request.QuestPreview); }
        });
        // Leaves out the request's seed, rank, Atlas and rules. Two plans with the same standard
        // rooms and links therefore match here even when their Conclave rooms or rules differ.
        StandardShapeHash = RiftDigest.Compute(writer =>
        {
            writer.Write("astral-rifts-plan-2-natural-through-rooms");
            writer.Write("astral-rifts-objective-2-three-elites-or-boss");
            writer.Write(standardRooms);
            foreach (var room in rooms.Take(standardRooms)) room.Write(writer);
            // TryCreate requires A < B, so a link with B below the standard count joins two
            // standard rooms. With 12 standard rooms, only links whose B is at most 11 count.
            var standardLinks = links.Where(link => link.B < standardRooms).ToArray();
            writer.Write(standardLinks.Length);
            foreach (var link in standardLinks) { writer.Write(link.A); writer.Write(link.B); }
            if (endless) { writer.Write("endless-rift-landscape-1"); writer.Write(endlessSeed); writer.Write(endlessChapter); }
            if (request.QuestPreview != 0) { writer.Write("beyond-quest-preview"); writer.Write(1); writer.Write("last-ember-landscapes-13-current-objectives"); writer.Write("last-ember-kit-8-rescue-cage"); writer.Write("last-ember-rescue-1-native-escort"); writer.Write("last-ember-balrog-3-player-images"); writer.Write("last-ember-forge-barrier-1"); writer.Write("last-ember-surfaces-2-book-materials"); writer.Write(QuestNativeAssets.ContentHash); writer.Write(request.QuestPreview); }
        });
    }

    public RiftRequest Request { get; }
    public System.Collections.ObjectModel.ReadOnlyCollection<RiftRoom> Rooms { get; }
    public System.Collections.ObjectModel.ReadOnlyCollection<RiftLink> Links { get; }
    public int StandardRoomCount { get; }
    public int ConclaveRoomCount => Rooms.Count - StandardRoomCount;
    public string ContentHash { get; }
    public string StandardShapeHash { get; }
    /// <summary>
    /// Computed from the Atlas effect rather than from Rooms: a TwinGuardians effect of 1 gives 2.
    /// </summary>
    public int GuardianCount => 1 + Request.Atlas.Effects[AtlasStat.TwinGuardians];
    public bool IsEndless { get; }
    public uint EndlessSeed { get; }
    public long EndlessChapter { get; }
}
public static class RiftPlanValidation
{
    /// <summary>
    /// On failure, plan is null and reason holds a message. On success, reason is empty.
    /// </summary>
    public static bool TryCreate(
        RiftRequest request,
        System.Collections.Generic.IEnumerable<RiftRoom> roomData,
        System.Collections.Generic.IEnumerable<RiftLink> linkData,
        out RiftPlan plan,
        out string reason)
    {
        plan = null;
        if (request is null || roomData is null || linkData is null)
        {
            reason = "Missing rift plan data.";
            return false;
        }
        if (request.QuestPreview > 0)
            return QuestPreviewPlan.TryValidate(request, roomData, linkData, out plan, out reason);
        var rooms = new System.Collections.Generic.List<RiftRoom>();
        foreach (var room in roomData)
        {
            // 22 is the most allowed (18 standard plus 4 Conclave), so the 23rd room fails before
            // the rest are read.
            if (rooms.Count == 22)
            {
                reason = "Too many rift rooms.";
                return false;
            }
            rooms.Add(room);
        }
        // The standard rooms are the leading run of non-Conclave rooms.
        int standard = rooms.TakeWhile(room => !room.IsConclave).Count();
        // Every room after that run must be Conclave, so Conclave rooms can only be appended at
        // the end.
        if (standard < 10 || standard > 18 || rooms.Count - standard > 4 || rooms.Skip(standard).Any(room => !room.IsConclave))
        {
            reason = "Invalid standard/additional room counts.";
            return false;
        }
        var cells = new System.Collections.Generic.HashSet<(int X, int Z)>();
        int carriers = 0, colossi = 0;
        for (int i = 0; i < rooms.Count; ++i)
        {
            var room = rooms[i];
            // A room's Index must equal its position. Its cell lies in the 9×9 grid from -4 to 4,
            // no two rooms share a cell, its prefab's category must match its role, and its
            // rotation is 0 to 3 quarter turns.
            if (room.Index != i || !Enum.IsDefined(typeof(RiftRoomRole), room.Role) ||
                room.X is < -4 or > 4 || room.Z is < -4 or > 4 || !cells.Add((room.X, room.Z)) ||
                room.Prefab is null || !RiftRoomCatalogue.ByPrefab.TryGetValue(room.Prefab, out var template) ||
                template.Category != RiftRoomCatalogue.Category(room.Role) || room.QuarterTurns is < 0 or > 3)
            {
                reason = "Invalid room identity, cell, rotation or template.";
                return false;
            }
            if (template.Heavy is not null)
            {
                // A heavy template needs the ConclaveHeavy effect, the ConclaveNamed role and a
                // rank at or above that heavy kind's minimum tier.
                if (request.Atlas.Effects[AtlasStat.ConclaveHeavy] == 0 || room.Role != RiftRoomRole.ConclaveNamed ||
                    request.Rank < RiftBossTierRules.HeavyMinimumTier(template.Heavy.Value))
                {
                    reason = "Heavy Conclave room is not authorized by this plan.";
                    return false;
                }
                if (template.Heavy == ConclaveKind.Carrier) ++carriers;
                if (template.Heavy == ConclaveKind.Colossus) ++colossi;
            }
        }
        var effects = request.Atlas.Effects;
        int extra = rooms.Count - standard;
        int additionalChance = effects[AtlasStat.ConclaveRooms] + effects[AtlasStat.ConclaveNamedRooms];
        // Besides at most one Carrier and one Colossus, the Entry room must be room 0 at the
        // origin. Standard rooms number 10 to 12 plus the Rooms effect, capped at 18, so an effect
        // of 3 allows 13 to 15. There must be exactly one Guardian, and required named rooms must
        // equal 2 plus their effect.
        if (carriers > 1 || colossi > 1 || rooms[0].Role != RiftRoomRole.Entry || rooms[0].X != 0 || rooms[0].Z != 0 ||
            standard < Math.Min(18, 10 + effects[AtlasStat.Rooms]) || standard > Math.Min(18, 12 + effects[AtlasStat.Rooms]) ||
            rooms.Count(room => room.Role == RiftRoomRole.Entry) != 1 ||
            rooms.Count(room => room.Role == RiftRoomRole.Guardian) != 1 ||
            rooms.Count(room => room.Role == RiftRoomRole.RequiredNamed) != 2 + effects[AtlasStat.RequiredNamed] ||
            rooms.Count(room => room.Role == RiftRoomRole.OptionalNamed) != effects[AtlasStat.OptionalNamed] ||
            extra < additionalChance || extra > additionalChance + (effects[AtlasStat.ConclaveChance] > 0 ? 2 : 0) ||
            rooms.Count(room => room.Role == RiftRoomRole.ConclaveNamed) < effects[AtlasStat.ConclaveNamedRooms] ||
            effects[AtlasStat.ConclaveNamedChance] == 0 && rooms.Count(room => room.Role == RiftRoomRole.ConclaveNamed) != effects[AtlasStat.ConclaveNamedRooms])
        {
            reason = "Rift objectives or guaranteed extra rooms do not match the snapshot.";
            return false;
        }
        var linksList = new System.Collections.Generic.List<RiftLink>();
        var linkKeys = new System.Collections.Generic.HashSet<(int A, int B)>();
        var sockets = new RiftSocket[rooms.Count];
        var adjacent = new System.Collections.Generic.List<int>[rooms.Count];
        for (int i = 0; i < adjacent.Length; ++i) adjacent[i] = new System.Collections.Generic.List<int>();
        foreach (var link in linkData)
        {
            // Links must be written with A < B, each pair once, both ends in range, and at most 44
            // links.
            if (linksList.Count == 44 || link.A < 0 || link.A >= link.B || link.B >= rooms.Count || !linkKeys.Add((link.A, link.B)))
            {
                reason = "Invalid or duplicate room connection.";
                return false;
            }
            // Only rooms whose cell offset maps to a socket direction can be linked.
            var direction = RiftRoomCatalogue.Direction(rooms[link.B].X - rooms[link.A].X, rooms[link.B].Z - rooms[link.A].Z);
            if (direction == RiftSocket.None)
            {
                reason = "Rooms do not share adjacent sockets.";
                return false;
            }
            // Each room collects a flag for every linked side. The far room gets Rotate(direction,
            // 2) as its facing socket.
            sockets[link.A] |= direction;
            sockets[link.B] |= RiftRoomCatalogue.Rotate(direction, 2);
            adjacent[link.A].Add(link.B);
            adjacent[link.B].Add(link.A);
            linksList.Add(link);
        }
        for (int i = 0; i < rooms.Count; ++i)
        {
            // The template must support every collected socket at the room's rotation.
            if (!RiftRoomCatalogue.ByPrefab[rooms[i].Prefab].Supports(sockets[i], rooms[i].QuarterTurns))
            {
                reason = "Room connection is incompatible with its rotated sockets.";
                return false;
            }
            // Natural rooms must be traversable graph nodes.
            if (RiftRoomCatalogue.ByPrefab[rooms[i].Prefab].NaturalIndex >= 0 && adjacent[i].Count < 2)
            {
                reason = "A natural Rift room must connect to at least two distinct neighbouring rooms.";
                return false;
            }
        }
        // Links among standard rooms must equal the standard count plus Loops, so 12 standard
        // rooms with Loops 1 need 13 links. At least one standard room needs three or more
        // standard neighbours. Each appended room must have exactly one neighbour with a lower
        // index.
        if (linksList.Count(link => link.B < standard) - standard + 1 != 1 + effects[AtlasStat.Loops] ||
            !adjacent.Take(standard).Any(neighbours => neighbours.Count(room => room < standard) >= 3) ||
            Enumerable.Range(standard, extra).Any(room => adjacent[room].Count(other => other < room) != 1))
        {
            reason = "Standard loops/branches or appended Conclave connections are invalid.";
            return false;
        }
        // A breadth-first search from room 0 must reach every room, including the appended ones.
        var reached = new System.Collections.Generic.HashSet<int> { 0 };
        var queue = new System.Collections.Generic.Queue<int>();
        queue.Enqueue(0);
        while (queue.Count > 0)
            foreach (int next in adjacent[queue.Dequeue()]) if (reached.Add(next)) queue.Enqueue(next);
        if (reached.Count != rooms.Count) { reason = "Rift plan contains unreachable rooms."; return false; }
        var distances = RiftObjectiveRules.RoomDistances(rooms.Count, linksList);
        // Distances come from RoomDistances over the accepted links, indexed by room Index.
        if (rooms.Any(room => RiftRoomCatalogue.ByPrefab[room.Prefab].Heavy is not null && distances[room.Index] < 3))
        {
            reason = "A heavy Conclave room must support its boss at least three room connections from arrival.";
            return false;
        }
        if (rooms.Any(room => room.Role == RiftRoomRole.Guardian && distances[room.Index] < 3))
        {
            reason = "The Rift guardian must be at least three room connections from arrival.";
            return false;
        }
        plan = new RiftPlan(
            request,
            rooms.ToArray(),
            linksList.OrderBy(link => link.A).ThenBy(link => link.B).ToArray(),
            standard);
        reason = "";
        return true;
    }
}
