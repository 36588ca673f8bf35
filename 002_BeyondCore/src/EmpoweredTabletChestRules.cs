/*
 * Makes the seed-driven decisions for corridor Tablet treasure and for corrupting a Tablet. Select
 * takes spine ordinals 1 to 8 of a section, keeps the rooms Eligible accepts, shuffles them with a
 * RiftRandom keyed by seed and section, and deals placements round-robin. Identity hashes run,
 * room and placement index into a stable key, and ClearsTravelLanes vets a chest footprint.
 * Prepare either destroys a valid uncorrupted modifier list or rebuilds it as a corrupted one,
 * returning a result that keeps its own deep copy.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Beyond.Core;

/// <summary>
/// Pure decisions for the corridor Tablet reward. Every method is
/// server-usable and deterministic.
/// </summary>
public static class EmpoweredTabletChestRules
{
    public const string Revision = "empowered-tablet-through-room-treasure-1";
    public const int MaximumPerSection = 16;
    public const float TravelLaneHalfWidth = 5f;
    public const float ArrivalClearance = 2f;
    /// <summary>Least distance, in metres, between a treasure chest and another chest or interactable.</summary>
    public const float MinimumSpacing = 4f;

    /// <summary>
    /// A non-boss main-path room whose two distinct neighbours are present.
    /// Arrival and Guardian rooms are ineligible, and so are the checksum
    /// blocks where order % 10 equals 0 or 9.
    /// </summary>
    public static bool Eligible(EndlessRiftStreamRoom room)
    {
        // The id must decode to branch 0 with an order equal to the room's SpineOrdinal, so a room
        // whose record disagrees with its id is skipped.
        if (room is null || room.BranchDepth != 0 || room.IsSideRoute || room.IsBossCandidate ||
            room.Layout.Role is RiftRoomRole.Arrival or RiftRoomRole.Guardian ||
            !EndlessRiftStreamPlanner.TryDecode(room.Id, out long order, out int branch) ||
            branch != 0 || order != room.SpineOrdinal) return false;
        long phase = order % 10;
        if (phase == 0 || phase == 9) return false;
        // Take(2) stops once two distinct neighbours are found, so at least two is enough.
        return EndlessRiftStreamPlanner.Neighbours(room.Id)
            .Distinct().Take(2).Count() == 2;
    }

    public static IReadOnlyList<EmpoweredTabletChestPlacement> Select(uint seed, long section, int count)
    {
        // This section bound keeps section * 10 within the limit tested in the loop, so the
        // multiplication cannot overflow long.
        if (section < 0 || section > 230584300921369395L ||
            count < 0 || count > MaximumPerSection)
            throw new ArgumentOutOfRangeException();
        if (count == 0) return Array.Empty<EmpoweredTabletChestPlacement>();
        var rooms = new List<long>(8);
        // For section 3 the loop tries spine orders 31 to 38.
        long p = section * 10;
        for (int ordinal = 1; ordinal <= 8; ordinal++)
        {
            if (p > 2305843009213693950L - ordinal) continue;
            var room = EndlessRiftStreamPlanner.GetRoom(seed, EndlessRiftStreamPlanner.SpineId(p + ordinal));
            if (Eligible(room)) rooms.Add(room.Id);
        }
        if (rooms.Count == 0) return Array.Empty<EmpoweredTabletChestPlacement>();

        // One RiftRandom instance is consumed in exactly this order; rooms
        // keep their fixed ordinal order before the shuffle.
        var rng = new RiftRandom(seed,
            "empowered-tablet-through-room-treasure-1/section/" +
            section.ToString(CultureInfo.InvariantCulture));
        // Fisher-Yates shuffle, drawing rooms.Count - 1 values before any placement draw.
        for (int i = rooms.Count - 1; i > 0; i--)
        {
            int j = rng.Next(i + 1);
            (rooms[i], rooms[j]) = (rooms[j], rooms[i]);
        }
        var placements = new EmpoweredTabletChestPlacement[count];
        // Placements cycle through the shuffled rooms: with rooms A, B, C and count 5 they land in
        // A, B, C, A, B with indices 0 to 4, and each takes one more draw for its last argument.
        for (int i = 0; i < count; i++)
            placements[i] = new EmpoweredTabletChestPlacement(
                rooms[i % rooms.Count], i, rng.Next(int.MaxValue));
        return Array.AsReadOnly(placements);
    }

    public static string Identity(string run, long room, int index)
    {
        // Index must be 0 to 15, the range Select produces with at most MaximumPerSection
        // placements.
        if (!ServerCharacterCheckpointState.GuidIdentity(run) ||
            !EndlessRiftStreamPlanner.TryDecode(room, out _, out _) ||
            index < 0 || index >= MaximumPerSection)
            throw new ArgumentException("Invalid exact Tablet treasure identity.");
        // The digest covers Revision, run, room and index in this order and keeps its first 32
        // characters, so changing Revision or the write order changes every identity.
        return RiftDigest.Compute(writer =>
        {
            writer.Write(Revision);
            writer.Write(run);
            writer.Write(room);
            writer.Write(index);
        })[..32];
    }

    public static bool ClearsTravelLanes(float x, float z, float halfWidth, float halfDepth)
    {
        // The footprint centred at (x, z) must lie wholly outside both strips |x| <= 5 and |z| <=
        // 5, and touching counts as blocked: with halfWidth 1, x = 6 fails and x = 6.1 passes.
        if (!float.IsFinite(x) || !float.IsFinite(z) || !float.IsFinite(halfWidth) ||
            !float.IsFinite(halfDepth) || halfWidth <= 0 || halfDepth <= 0 ||
            Math.Abs(x) <= TravelLaneHalfWidth + halfWidth ||
            Math.Abs(z) <= TravelLaneHalfWidth + halfDepth) return false;
        foreach (var pad in RiftRoomBlueprints.ArrivalPads)
        {
            // dx and dz are the gaps from the pad point to the footprint rectangle, zero on an
            // axis where the pad lies within it; comparing the squared distance with 2 squared
            // avoids a square root, and exactly 2 metres passes.
            float dx = Math.Max(0, Math.Abs(x - pad.Item1) - halfWidth);
            float dz = Math.Max(0, Math.Abs(z - pad.Item2) - halfDepth);
            if (dx * dx + dz * dz < ArrivalClearance * ArrivalClearance) return false;
        }
        return true;
    }
}

public sealed class EmpoweredTabletCorruptionResult
{
    private readonly EmpoweredRiftModifierData[] _rows;

    internal EmpoweredTabletCorruptionResult(bool destroyed, bool uber,
        int tier, string added, EmpoweredRiftModifierData[] rows)
    {
        Destroyed = destroyed;
        IsUber = uber;
        RiftTier = tier;
        AddedId = added;
        // Rows are deep-copied here and again in every Capture, values arrays included, so neither
        // the caller's array nor a captured copy alters what the result holds.
        _rows = Clone(rows);
    }

    public bool Destroyed { get; }
    public bool IsUber { get; }
    public int RiftTier { get; }
    public string AddedId { get; }

    public EmpoweredRiftModifierData[] Capture() => Clone(_rows);

    private static EmpoweredRiftModifierData[] Clone(
        EmpoweredRiftModifierData[] rows)
    {
        return rows.Select(row => new EmpoweredRiftModifierData
        {
            id = row.id,
            tier = row.tier,
            values = (int[])row.values.Clone(),
        }).ToArray();
    }
}

/// <summary>
/// Pure normal/Uber Corrupted entries and their primary rolls.
/// </summary>
public static class EmpoweredTabletCorruptionRules
{
    public static EmpoweredTabletCorruptionResult Prepare(
        EmpoweredRiftModifierData[] original, int maximumAffixes,
        EmpoweredTabletCorruptionOutcome outcome, Random rng)
    {
        if (rng is null) throw new ArgumentNullException(nameof(rng));
        if (!Enum.IsDefined(typeof(EmpoweredTabletCorruptionOutcome), outcome))
            throw new ArgumentOutOfRangeException(nameof(outcome));
        // After successful validation and decoding error is empty, so an empty message means the
        // only failure was an existing corruption.
        if (!EmpoweredTabletRules.TryValidateModifiers(
                original, maximumAffixes, out string error) ||
            !EmpoweredTabletRules.TryDecodeModifiers(original, out var current, out error) ||
            current.IsCorrupted || current.HasCorruptedRolls)
            throw new ArgumentException(
                error.Length == 0 ? "The Tablet is already corrupted." : error,
                nameof(original));
        // Destroy returns before any draw from rng, keeping the tier, an empty AddedId and the
        // original rows.
        if (outcome == EmpoweredTabletCorruptionOutcome.Destroy)
            return new EmpoweredTabletCorruptionResult(
                true, false, current.RiftTier, "", original);

        // Only descriptor affixes are kept; intrinsic rows are dropped, and the tier, Uber and
        // roll rows are written afresh below.
        var rows = original
            .Where(row => EmpoweredTabletRules.ById.ContainsKey(row.id))
            .Select(row => new EmpoweredRiftModifierData
            { id = row.id, tier = row.tier, values = (int[])row.values.Clone() })
            .ToList();
        var groups = new HashSet<string>(
            rows.Select(row => EmpoweredTabletRules.ById[row.id].Group), StringComparer.Ordinal);
        var compatible = EmpoweredTabletRules.Descriptors
            .Where(descriptor => descriptor.Side == EmpoweredTabletAffixSide.Suffix &&
                                  !groups.Contains(descriptor.Group))
            .ToArray();
        if (compatible.Length == 0)
            throw new InvalidOperationException(
                "No compatible difficulty modifier remains for this Tablet.");
        // Draws come in a fixed order: the compatible suffix index, its value, one or two per
        // affix in RollCorruptedValue, then the tier step of 1 or 2; reordering them changes every
        // seeded result.
        var added = EmpoweredTabletRules.Roll(
            compatible[rng.Next(compatible.Length)].Id, 1, rng);
        rows.Add(added);
        // Affix rows come first, then one Uber roll marker per affix including the added one,
        // because decoding requires a roll for every affix.
        var result = new List<EmpoweredRiftModifierData>(rows);
        foreach (var row in rows)
        {
            var descriptor = EmpoweredTabletRules.ById[row.id];
            result.Add(EmpoweredTabletRules.UberRollMarker(
                row.id, EmpoweredTabletRules.RollCorruptedValue(
                    descriptor, row.values[0], rng)));
        }
        bool isUber = outcome == EmpoweredTabletCorruptionOutcome.Implicit;
        if (isUber) result.Add(EmpoweredTabletRules.UberMarker());
        int tier = EmpoweredTabletTierRules.CorruptedTier(
            current.RiftTier, 1 + rng.Next(2));
        result.Add(EmpoweredTabletTierRules.Intrinsic(tier, true));
        // The added suffix fits because corrupted rolls allow one affix and one suffix above
        // maximumAffixes.
        if (!EmpoweredTabletRules.TryValidateModifiers(
                result.ToArray(), maximumAffixes, out error))
            throw new InvalidOperationException(error);
        return new EmpoweredTabletCorruptionResult(
            false, isUber, tier, added.id, result.ToArray());
    }
}
