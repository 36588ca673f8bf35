/*
 * Builds the indoor set dressing for three specific rift room prefabs; every other room gets a
 * plain copy of its baseline. Compose keeps part of the baseline and all torches, derives anchor
 * points from the non-timber floor cells, places the motif's focal groups, then fits one or two
 * wall bays, and appends the torches last. Every group goes through Accept, which places all of
 * its pieces or none and records them in the shared occupied list. Later groups must avoid earlier
 * ones, so the placement order affects the outcome. If a required group cannot be placed, Compose
 * throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Beyond.Core;

public static class RiftInteriorComposition
{
    public const string Revision =
        "indoor-three-room-pilots-2-wall-bays-linked-breaches";
    /// <summary>
    /// Budget for the final list, torches included: every placement check adds result.Count, the
    /// group size and lamps.Length, so room for the torches is kept free until they are appended.
    /// </summary>
    public const int DressingLimit = 64;

    public static bool IsPilot(string prefab) =>
        prefab == "Beyond_Rift_Room_BroadRamp" ||
        prefab == "Beyond_Rift_Room_BrokenArchive" ||
        prefab == "Beyond_Rift_Room_DoglegPassage";

    /// <summary>
    /// Throws for any prefab outside the three that IsPilot accepts; Compose only calls this after
    /// IsPilot has passed.
    /// </summary>
    public static RiftInteriorMotif Motif(string prefab) => prefab switch
    {
        "Beyond_Rift_Room_DoglegPassage" => RiftInteriorMotif.BreachedGallery,
        "Beyond_Rift_Room_BroadRamp" => RiftInteriorMotif.ProcessionalCrypt,
        "Beyond_Rift_Room_BrokenArchive" => RiftInteriorMotif.FallenReliquary,
        _ => throw new ArgumentException("Room has no authored indoor art motif.",
            nameof(prefab))
    };

    /// <summary>
    /// Returns the baseline unchanged for non-pilot prefabs; otherwise returns a new list and
    /// leaves the inputs untouched.
    /// </summary>
    internal static List<RiftDressing> Compose(
        RiftRoomTemplate template,
        IReadOnlyList<RiftFloorTile> floor,
        IReadOnlyList<RiftDressing> baseline,
        IReadOnlyList<RiftBattlePad> pads,
        float boss, int width, int depth, bool collapsed)
    {
        if (!IsPilot(template.Prefab)) return baseline.ToList();
        var motif = Motif(template.Prefab);
        // Any timber tile marks a gallery room; only then are the 2.4-long support pillars kept
        // from the baseline.
        bool gallery = floor.Any(t => t.Timber);
        // Keeps roofs, cover and hangings, plus broken walls only when the room is collapsed;
        // every other baseline kind except torches is dropped, and torches are held separately in
        // lamps.
        var result = baseline.Where(p => p.Kind is RiftDressingKind.Roof
            or RiftDressingKind.Cover or RiftDressingKind.Hanging ||
            gallery && p.Prefab == "Morkhalla_StonePillarSupport" && p.Length == 2.4f ||
            collapsed && p.Prefab == "Morkhalla_Wall_broken_center").ToList();
        var lamps = baseline.Where(p => p.Kind == RiftDressingKind.Torch).ToArray();
        if (result.Count + lamps.Length > DressingLimit)
            throw new InvalidOperationException(
                "Retained indoor structure exceeds its art budget.");
        // Cells are keyed by the tiles' own X and Z; FloorAt and DressingCoversOpenFloor look them
        // up as odd coordinates 2k+1, one cell per 2 units.
        var baseCells = floor.Where(t => !t.Timber)
            .Select(t => (t.X, t.Z)).ToHashSet();
        var raised = floor.Where(t => t.Timber).ToArray();
        // Overhead roofs, hangings and ceiling-mounted lamps do not block floor placement, so they
        // are left out of the collision list.
        var occupied = result.Where(p => p.Kind is not (RiftDressingKind.Roof or
            RiftDressingKind.Hanging)).ToList();
        occupied.AddRange(lamps.Where(p =>
            RiftNativeAssets.LampMount(p.Prefab) != RiftLampMount.Ceiling));

        // Collapsed or narrow rooms (width 8 or less) sample nine points per cell, including
        // corners at ±0.75, instead of five, so that more candidate anchors survive.
        var offsets = collapsed || width <= 8
            ? new[] {(0f, 0f), (-.5f, -.5f), (-.5f, .5f), (.5f, -.5f), (.5f, .5f),
                (-.75f, -.75f), (-.75f, .75f), (.75f, -.75f), (.75f, .75f)}
            : new[] {(0f, 0f), (-.5f, -.5f), (-.5f, .5f), (.5f, -.5f), (.5f, .5f)};
        // Candidates must lie within width-1 and depth-1 and at least 6 from both axes. Per
        // quadrant they are ranked three ways: up to 64 nearest (width-5, depth-7), 8 nearest
        // (width-3, 8) and 8 nearest (8, depth-3), then deduplicated. With width 12 and depth 14
        // the first target is (7, 7) in absolute terms in every quadrant.
        var anchorField = baseCells.SelectMany(c => offsets
                .Select(o => (c.X + o.Item1, c.Z + o.Item2)))
            .Where(c => Math.Abs(c.Item1) <= width - 1 &&
                        Math.Abs(c.Item2) <= depth - 1 &&
                        Math.Abs(c.Item1) >= 6 && Math.Abs(c.Item2) >= 6)
            .GroupBy(c => (Math.Sign(c.Item1), Math.Sign(c.Item2)))
            .SelectMany(g => g.OrderBy(c =>
                    Math.Pow(Math.Abs(c.Item1) - (width - 5), 2) +
                    Math.Pow(Math.Abs(c.Item2) - (depth - 7), 2))
                .ThenBy(c => c.Item2).ThenBy(c => c.Item1)
                .Take(DressingLimit)
                .Concat(g.OrderBy(c =>
                        Math.Pow(Math.Abs(c.Item1) - (width - 3), 2) +
                        Math.Pow(Math.Abs(c.Item2) - 8, 2))
                    .ThenBy(c => c.Item2).ThenBy(c => c.Item1).Take(8))
                .Concat(g.OrderBy(c =>
                        Math.Pow(Math.Abs(c.Item1) - 8, 2) +
                        Math.Pow(Math.Abs(c.Item2) - (depth - 3), 2))
                    .ThenBy(c => c.Item2).ThenBy(c => c.Item1).Take(8))).Distinct().ToArray();
        // Primary order starts at the -X, +Z corner target (-(width-5), depth-7); the secondary
        // order below starts at the opposite one. Ties break on Z and then X, so the order is
        // deterministic.
        var primaryAnchors = anchorField.OrderBy(c =>
                (c.Item1 + width - 5) * (c.Item1 + width - 5)
                + (c.Item2 - depth + 7) * (c.Item2 - depth + 7))
            .ThenBy(c => c.Item2).ThenBy(c => c.Item1).ToArray();
        var secondaryAnchors = anchorField.OrderBy(c =>
                (c.Item1 - width + 5) * (c.Item1 - width + 5)
                + (c.Item2 + depth - 7) * (c.Item2 + depth - 7))
            .ThenBy(c => c.Item2).ThenBy(c => c.Item1).ToArray();

        // Every 2-unit cell under the square footprint, padded by 0.45 for masonry and 0.55
        // otherwise, must be non-timber floor. Example: X=7, Length 2, not masonry gives reach
        // 1.55, x0=floor(5.45/2)=2 and x1=ceil(8.55/2)-1=4, so cells at X 5, 7 and 9 must exist.
        bool DressingCoversOpenFloor(RiftDressing p)
        {
            float reach = p.Length / 2 +
                (p.Kind == RiftDressingKind.WallMasonry ? .45f : .55f);
            int x0 = (int)Math.Floor((p.X - reach) / 2);
            int x1 = (int)Math.Ceiling((p.X + reach) / 2) - 1;
            int z0 = (int)Math.Floor((p.Z - reach) / 2);
            int z1 = (int)Math.Ceiling((p.Z + reach) / 2) - 1;
            for (int z = z0; z <= z1; z++)
            for (int x = x0; x <= x1; x++)
                if (!baseCells.Contains((2 * x + 1, 2 * z + 1)))
                    return false;
            return true;
        }

        // The footprint must stay 5 units clear of both axes. When boss is above zero, its nearest
        // edge must be at least boss+1 from the origin and its centre at least boss+2. It must
        // also clear every timber tile by 1.2 plus half its length on both axes and keep the
        // battle pads clear.
        bool Independent(RiftDressing p) =>
            Math.Abs(p.X) >= 5 + p.Length / 2 && Math.Abs(p.Z) >= 5 + p.Length / 2 &&
            DressingCoversOpenFloor(p) &&
            (boss <= 0 || (Math.Max(0, Math.Abs(p.X) - p.Length / 2) is var hx &&
                 Math.Max(0, Math.Abs(p.Z) - p.Length / 2) is var hz &&
                 hx * hx + hz * hz >= (boss + 1) * (boss + 1) &&
                 p.X * p.X + p.Z * p.Z >= (boss + 2) * (boss + 2))) &&
            !raised.Any(t => Math.Abs(t.X - p.X) < 1 + p.Length / 2 + .2f &&
                             Math.Abs(t.Z - p.Z) < 1 + p.Length / 2 + .2f) &&
            RiftRoomBlueprints.DressingKeepsEncountersClear(p, pads);

        // All pieces pass or none are added. joinsBreach lets breach remains overlap the broken
        // walls they frame, but nothing else. Accepted pieces join occupied, so later groups must
        // avoid them.
        bool Accept(RiftDressing[] group, bool joinsBreach = false)
        {
            if (result.Count + group.Length + lamps.Length > DressingLimit)
                return false;
            if (group.Any(p => !Independent(p) || occupied.Any(o =>
                    Overlaps(p, o) &&
                    (!joinsBreach || o.Prefab != "Morkhalla_Wall_broken_center"))))
                return false;
            result.AddRange(group);
            occupied.AddRange(group);
            return true;
        }
        // Walks anchors in order, optionally limited to one quadrant by sign, and tries four
        // 90-degree turns at each; the first accepted placement wins. It stops early if even the
        // recipe cannot fit the budget.
        bool PlaceRecipe(RiftDressing[] recipe, bool primary, int sideX = 0, int sideZ = 0)
        {
            if (result.Count + recipe.Length + lamps.Length > DressingLimit) return false;
            foreach (var anchor in (primary ? primaryAnchors : secondaryAnchors).Where(a =>
                (sideX == 0 || Math.Sign(a.Item1) == sideX) &&
                (sideZ == 0 || Math.Sign(a.Item2) == sideZ)))
            foreach (int turn in new[] { 0, 1, 2, 3 })
            {
                var group = new RiftDressing[recipe.Length];
                for (int i = 0; i < recipe.Length; i++)
                {
                    var p = recipe[i];
                    float rx = p.X, rz = p.Z;
                    // Each turn rotates the recipe offset 90 degrees, (x, z) to (z, -x), and the
                    // yaw gains 90 per turn to match, so the group keeps its shape.
                    for (int t = 0; t < turn; t++) (rx, rz) = (rz, -rx);
                    group[i] = new RiftDressing(p.Prefab, anchor.Item1 + rx, p.Y,
                        anchor.Item2 + rz, p.Yaw + turn * 90, p.Kind, p.Length);
                }
                if (Accept(group)) return true;
            }
            return false;
        }

        if (motif == RiftInteriorMotif.BreachedGallery)
        {
            // First throws InvalidOperationException when no kept broken wall has X below 9 and Z
            // above 10. The bay is the yaw-0 broken wall with the largest X, and it may be the
            // same wall as the hole.
            var hole = result.First(p => p.Prefab == "Morkhalla_Wall_broken_center" &&
                p.X < 9 && p.Z > 10);
            var bay = result.Where(p => p.Prefab == "Morkhalla_Wall_broken_center" &&
                p.Yaw == 0).OrderByDescending(p => p.X).First();
            var holeFrame = new[]
            {
                Prop("Morkhalla_StonePillar_broken_bottom",
                    hole.X - 0.95f, hole.Z + 2, 2.3f),
                Prop("Morkhalla_Rubble_mix",
                    hole.X - .75f, hole.Z + .25f, 1.5f, 90),
                Prop("Morkhalla_Rubble2",
                    hole.X - .75f, hole.Z + 3.1f, 1.4f, 20)
            };
            var bayRemains = new[]
            {
                Prop("Morkhalla_StonePillar_broken_bottom",
                    bay.X - 2.9f, bay.Z - 1.25f, 2.3f, 90),
                Prop("Morkhalla_Rubble_mix",
                    bay.X - 4.6f, bay.Z - 1.25f, 1.7f),
                Prop("Morkhalla_Rubble2",
                    bay.X - 1.1f, bay.Z - 2.5f, 1.3f, 15)
            };
            // The breach and adjacent masonry bay are one wing-bound focal unit.
            // If either group cannot be placed, the whole unit fails.
            if (!Accept(holeFrame, true) || !Accept(bayRemains, true))
                throw new InvalidOperationException(
                    "Indoor breached gallery lacks its complete wing-bound remains: " +
                    template.Prefab + ".");
        }
        else
        {
            // Acceptance units are atomic. If the exact authored scale cannot
            // fit beside retained structure, a slightly smaller unchanged
            // motif may inhabit the nave; a failed group is never dressed.
            bool primaryPlaced = PlaceRecipe(Recipe(motif, true, 1), true);
            // The smaller fallback is tried only when the full-scale group fails at every anchor
            // and turn. The companion is placed after the primary and must avoid it, and it uses
            // the opposite-corner anchor order.
            if (!primaryPlaced)
                primaryPlaced = PlaceRecipe(Recipe(motif, true, 0.68f), true);
            bool companionPlaced = PlaceRecipe(Recipe(motif, false, 1), false);
            if (!companionPlaced)
                companionPlaced = PlaceRecipe(Recipe(motif, false, .55f), false);
            if (!primaryPlaced || !companionPlaced)
                throw new InvalidOperationException(
                    "Indoor pilot lacks its complete focal and companion groups: " +
                    template.Prefab + ".");
        }

        // A face is emitted wherever a cell's neighbour 2 units away is missing. It sits 0.5
        // toward the gap, with the inward direction pointing back into the room. Example: cell (5,
        // 7) with no (7, 7) gives (5.5, 7, -1, 0).
        var wallFaces = baseCells.SelectMany(c => new[] { (0, 1), (1, 0), (0, -1), (-1, 0) }
                .Where(n => !baseCells.Contains((c.X + n.Item1 * 2, c.Z + n.Item2 * 2)))
                .Select(n => (c.X + n.Item1 * .5f, c.Z + n.Item2 * .5f, -n.Item1, -n.Item2)))
            .Where(a => Math.Abs(a.Item1) <= width && Math.Abs(a.Item2) <= depth)
            .ToArray();

        // Maps any point to its cell's odd centre coordinate: x = 3.4 gives floor(1.7) = 1, so X =
        // 3.
        bool FloorAt(float x, float z) =>
            baseCells.Contains((2 * (int)Math.Floor(x / 2) + 1,
                2 * (int)Math.Floor(z / 2) + 1));

        // Samples the piece's base line, extended by 0.15 at each end, at most 0.2 apart: Length 4
        // gives steps = ceil(4.3/0.2) = 22, so 23 samples. Each sample must lie inside the
        // reserved extent, with floor 0.55 inward and none 0.55 outward. The piece must also fit
        // under the headroom and sit no lower than -0.15.
        bool WallProjectionIsAuthored(RiftDressing p, int inwardX, int inwardZ)
        {
            float half = p.Length / 2;
            float baseX = p.X - inwardX * half;
            float baseZ = p.Z - inwardZ * half;
            int steps = (int)Math.Ceiling((p.Length + .3f) / .2f);
            for (int i = 0; i <= steps; i++)
            {
                float along = -half - .15f + (p.Length + .3f) * i / steps;
                float x = baseX + inwardZ * along;
                float z = baseZ - inwardX * along;
                if (Math.Abs(x - inwardX * .5f) >= template.ReservedHalfExtent - .01f ||
                    Math.Abs(z - inwardZ * .5f) >= template.ReservedHalfExtent - .01f)
                    return false;
                if (!FloorAt(x + inwardX * .55f, z + inwardZ * .55f) ||
                    FloorAt(x - inwardX * .55f, z - inwardZ * .55f))
                    return false;
            }
            return p.Y + p.Length < template.ReservedHeadroom && p.Y >= -.15f;
        }

        // Tries scales 1, 0.75 and 0.5, faces nearest the preferred point first, and the wall on
        // either side of the pier. Yaw is atan2(inwardX, inwardZ) in degrees, so inward (0, 1)
        // gives 0 and (1, 0) gives 90.
        bool WallBay(float preferredX, float preferredZ)
        {
            foreach (float scale in new[] { 1f, 0.75f, 0.5f })
            foreach (var f in wallFaces.OrderBy(a =>
                         Math.Pow(a.Item1 - preferredX, 2) +
                         Math.Pow(a.Item2 - preferredZ, 2))
                .ThenBy(a => a.Item2).ThenBy(a => a.Item1)
                .ThenBy(a => a.Item3).ThenBy(a => a.Item4))
            {
                foreach (var side in new[] { -1, 1 })
                {
                    float yaw = (float)(Math.Atan2(f.Item3, f.Item4) * 180
                        / Math.PI);
                    var pier = WallPiece(f, yaw, "Morkhalla_StonePillarSupport",
                        0, 4 * scale);
                    var wall = WallPiece(f, yaw, "Morkhalla_Wall_broken_center",
                        side * 2.7f * scale, 3.6f * scale);
                    if (new[] { pier, wall }.All(p => WallProjectionIsAuthored(
                            p, f.Item3, f.Item4)) &&
                        Accept(new[] { pier, wall }))
                        return true;
                }
            }
            return false;
        }

        int wallBays = 0;
        // Each bay targets a side wall near 45% of the depth, one on the -X side and one on the +X
        // side; either may fail, but at least one must succeed.
        if (WallBay(-width + 0.5f, depth * 0.45f)) wallBays++;
        if (WallBay(width - 0.5f, -depth * 0.45f)) wallBays++;
        if (wallBays == 0)
            throw new InvalidOperationException(
                "Indoor pilot lacks any fitted closed-wall masonry bay: " +
                template.Prefab + ".");

        // Torches go last, after every budget check has already reserved space for them.
        result.AddRange(lamps);
        return result;
    }
    /// <summary>
    /// Pushes the piece inward by half its length and shifts it along the face by along, on the
    /// axis (inwardZ, -inwardX). WallProjectionIsAuthored undoes the inward push to recover this
    /// base line.
    /// </summary>
    static RiftDressing WallPiece((float, float, int, int) face, float yaw,
        string prefab, float along, float length) =>
        new(prefab,
            face.Item1 + face.Item3 * length / 2 + face.Item4 * along, -.12f,
            face.Item2 + face.Item4 * length / 2 - face.Item3 * along,
            yaw, RiftDressingKind.WallMasonry, length);
    /// <summary>
    /// Offsets are relative to the anchor and multiplied by scale. Each piece is sunk by 6% of its
    /// scaled length, capped at 0.32: length 6 gives 0.36, capped to 0.32, while 2.8 gives 0.168.
    /// </summary>
    static RiftDressing[] Recipe(RiftInteriorMotif motif, bool primary, float scale)
    {
        RiftDressing P(string prefab, float x, float z, float length,
            RiftDressingKind kind, float yaw = 0) =>
            new(prefab, x * scale, -Math.Min(.32f, length * scale * .06f),
                z * scale, yaw, kind, length * scale);

        if (primary) return motif switch
        {
            RiftInteriorMotif.ProcessionalCrypt => new[]
            {
                P("Morkhalla_StonePillar", 0, 0, 6, RiftDressingKind.Post),
                P("Morkhalla_Wall_broken_center", 0, 3.8f, 4.2f,
                    RiftDressingKind.Rubble),
                P("Morkhalla_StonePillar_broken_bottom", 0, -4.5f, 2.8f,
                    RiftDressingKind.Rubble),
                P("Morkhalla_Rubble2", 1.9f, -3.6f, 1.6f,
                    RiftDressingKind.Rubble, 25)
            },
            RiftInteriorMotif.FallenReliquary => new[]
            {
                P("Morkhalla_Statue_base", 0, 0, 5.6f,
                    RiftDressingKind.Relic, 180),
                P("Morkhalla_StatuePieceFace", 0, -3.3f, 4.5f,
                    RiftDressingKind.Relic, 180),
                P("Morkhalla_Rubble2", 2.3f, -4.2f, 1.7f,
                    RiftDressingKind.Rubble, 15),
                P("Morkhalla_StonePillar_broken_bottom", -2.3f, -3.8f, 2.1f,
                    RiftDressingKind.Rubble)
            },
            _ => new[]
            {
                P("Morkhalla_StonePillarSupport", 0, 0, 5.8f, RiftDressingKind.Post, 90),
                P("Morkhalla_Wall_broken_center", 0, 3.5f, 4.2f,
                    RiftDressingKind.Rubble, 90),
                P("Morkhalla_Rubble_mix", 1.2f, -2.8f, 3.6f,
                    RiftDressingKind.Rubble, 15),
                P("Morkhalla_StonePillar_broken_bottom", -1.3f, -4.1f, 2.2f,
                    RiftDressingKind.Rubble)
            }
        };
        // Each companion group has two pieces, a post and rubble for FallenReliquary and two
        // rubble pieces otherwise.
        return motif == RiftInteriorMotif.FallenReliquary
            ? new[]
            {
                P("Morkhalla_StonePillarSupport", 0, 0, 3.8f, RiftDressingKind.Post),
                P("Morkhalla_StonePillar_broken_bottom", 0, -2.8f, 2.4f,
                    RiftDressingKind.Rubble, 180)
            }
            : new[]
            {
                P("Morkhalla_StonePillar_broken_bottom", 0, 0, 3.6f, RiftDressingKind.Rubble),
                P("Morkhalla_Rubble_mix", 0, -2.8f, 2.6f,
                    RiftDressingKind.Rubble, 15)
            };
    }
    /// <summary>
    /// Axis-aligned square test that ignores yaw. Lengths 2 and 4 with the default margin overlap
    /// when both |dx| and |dz| are below 3.2.
    /// </summary>
    internal static bool Overlaps(RiftDressing p, RiftDressing other, float margin = .2f) =>
        Math.Abs(p.X - other.X) < (p.Length + other.Length) / 2 + margin &&
        Math.Abs(p.Z - other.Z) < (p.Length + other.Length) / 2 + margin;
    /// <summary>
    /// Loose rubble placed at a fixed -0.12 height, used for the breach remains.
    /// </summary>
    internal static RiftDressing Prop(string prefab, float x, float z,
        float length, float yaw = 0) =>
        new(prefab, x, -.12f, z, yaw, RiftDressingKind.Rubble, length);
}
