/*
 * Builds deterministic layouts for rift rooms from a catalogue template and a set of open sockets:
 * a floor lattice, decorative props, battle pads and a digest. Build picks a size, shape and
 * pattern from the room name and carves the floor with Contains. It lets galleries add raised
 * timber, places pads by room category, and drops any prop that intrudes on a pad. It then places
 * wall or floor lamps and grid pilot pads, and hashes everything in a fixed order.
 * DressingKeepsEncountersClear is the shared test between props and pads. ContentHash builds every
 * catalogue room at type initialisation and combines their identities.
 */
namespace Beyond.Core;

using System.Collections.Generic;
using System.Linq;

public static class RiftRoomBlueprints
{
    /// <summary>
    /// Written first into every room digest and into ContentHash, so changing it changes every
    /// hash.
    /// </summary>
    public const string Revision = "native-rift-kit-11-indoor-pilots-solid-ramps";
    /// <summary>
    /// Extra metres added to a pad's body radius and to its vertical band before a prop counts as
    /// intruding.
    /// </summary>
    public const float EncounterClearanceMargin = 0.35f;
    /// <summary>
    /// Number of arrival pads generated and a value hashed into ContentHash.
    /// </summary>
    public const int PartySize = 16;

    /// <summary>
    /// Returns false when the prop's square footprint comes within a pad's body radius plus the
    /// margin, horizontally, and its height span overlaps that pad's band. Example: a floor prop at
    /// X=3, Z=0 with length 2 has half 1. Against a pad at the origin with body radius 2.5,
    /// distanceX=2 and clearance=2.85, and 4 &lt; 8.1225, so it fails.
    /// </summary>
    public static bool DressingKeepsEncountersClear(
        RiftDressing prop,
        IReadOnlyList<RiftBattlePad> pads
    )
    {
        // Roof and Hanging props and ceiling-mounted lamps are treated as above any encounter and
        // always pass.
        if (prop.Kind == RiftDressingKind.Roof || prop.Kind == RiftDressingKind.Hanging ||
            RiftNativeAssets.LampMount(prop.Prefab) == RiftLampMount.Ceiling)
        {
            return true;
        }
        // A non-positive length falls back to 1.6 m, which also sets the footprint half-width.
        float length = prop.Length > 0 ? prop.Length : 1.6f;
        float half = length * 0.5f;
        bool mountedOnWall = RiftNativeAssets.LampMount(prop.Prefab) == RiftLampMount.Wall;
        // Wall-mounted lamps span half their length above and below Y; other props rise from Y, or
        // from 0 when Y is below floor, by their full length.
        float minimumHeight = mountedOnWall ? prop.Y - half : prop.Y;
        float maximumHeight = mountedOnWall ? prop.Y + half :
            System.Math.Max(0f, prop.Y) + length;
        foreach (RiftBattlePad pad in pads)
        {
            // Each pad reserves a vertical band from its height up to six metres above it, widened
            // by the margin; props wholly outside it cannot collide.
            if (maximumHeight < pad.Height - EncounterClearanceMargin ||
                minimumHeight > pad.Height + 6f + EncounterClearanceMargin)
            {
                continue;
            }
            // Distance from the pad centre to the nearest point of the prop's square, per axis, is
            // zero when the centre lies inside the square.
            float distanceX = System.Math.Max(0f, System.Math.Abs(prop.X - pad.X) - half);
            float distanceZ = System.Math.Max(0f, System.Math.Abs(prop.Z - pad.Z) - half);
            float clearance = pad.MaximumBodyRadius + EncounterClearanceMargin;
            if (distanceX * distanceX + distanceZ * distanceZ < clearance * clearance)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Throws ArgumentException for an unknown prefab, unsupported sockets, or a name missing from
    /// the switch below. Natural templates are handed off entirely.
    /// </summary>
    public static RiftRoomBlueprint Build(string prefab, RiftSocket openings)
    {
        if (!RiftRoomCatalogue.ByPrefab.TryGetValue(prefab, out RiftRoomTemplate? template) ||
            !template.Supports(openings, 0))
        {
            throw new System.ArgumentException("Unknown room or unsupported local sockets.");
        }
        if (template.NaturalIndex >= 0)
        {
            return RiftNaturalRoomBlueprints.Build(template, openings);
        }
        // Strips the fixed prefix, so a prefab not starting with it gets a wrong name and falls
        // through to the throwing default arm.
        string name = prefab["Beyond_Rift_Room_".Length..];
        // w and d are half-extents used by Contains and prop placement; shape selects the Contains
        // outline; pattern drives gallery layout, yaw offsets, cavern choice and lamp choice.
        var (w, d, shape, pattern) = name switch
        {
            "EntrySanctum" => (18, 22, 1, 0),
            "EntryCourt" => (22, 18, 0, 1),
            "EntryObservatory" => (22, 22, 2, 2),
            "StraightGallery" => (8, 24, 0, 3),
            "BentGallery" => (18, 18, 3, 4),
            "ForkedGallery" => (20, 18, 4, 5),
            "CrossGallery" => (18, 18, 5, 6),
            "DoglegPassage" => (20, 16, 3, 7),
            "BroadRamp" => (14, 24, 0, 8),
            "PillarCourt" => (24, 22, 2, 9),
            "RootboundHall" => (22, 24, 1, 10),
            "BrokenArchive" => (24, 20, 0, 11),
            "TerracedCourt" => (24, 24, 2, 12),
            "StoneGrotto" => (20, 24, 1, 13),
            "SplitGallery" => (24, 20, 5, 14),
            "StarVault" => (24, 24, 2, 15),
            "WardenCourt" => (24, 22, 0, 16),
            "EchoSanctum" => (24, 26, 2, 17),
            "CrucibleHall" => (24, 24, 5, 18),
            "GuardianCourt" => (26, 26, 2, 19),
            "TwinThrones" => (26, 26, 0, 20),
            "TitanCourt" => (26, 26, 1, 21),
            "Reliquary" => (20, 22, 2, 22),
            "HiddenCourt" => (22, 20, 1, 23),
            "ConclaveVanguardHall" => (26, 20, 0, 24),
            "ConclaveBlinkGallery" => (24, 22, 5, 25),
            "ConclavePsiCourt" => (26, 22, 2, 26),
            "ConclaveBulwarkAtrium" => (26, 24, 1, 27),
            "ConclaveSkyWell" => (26, 24, 2, 28),
            "ConclaveConvergenceSanctum" => (26, 26, 5, 29),
            "ConclaveSiegeCourt" => (30, 30, 2, 30),
            "ConclaveCarrierVault" => (30, 30, 0, 31),
            _ => throw new System.ArgumentException("Room has no native blueprint."),
        };
        var floor = new List<RiftFloorTile>();
        int half = template.ReservedHalfExtent;
        // Radius of the central boss clearing; 0 means no boss. Heavy rooms come first, then
        // Guardian, then Named, then two listed rooms.
        float boss = template.Heavy.HasValue ? 24 :
            template.Category == RiftRoomCategory.Guardian ? 21 :
            template.Category == RiftRoomCategory.Named ? 12 :
            name is "ConclaveSkyWell" or "ConclaveConvergenceSanctum" ? 18 : 0;
        // Patterns 4, 5 and 7 are the narrow bent, forked and dogleg outlines, which get small
        // packs and small bodies.
        bool smallEncountersOnly = pattern is 4 or 5 or 7;
        int encounterPackLimit = smallEncountersOnly ? 4 :
            template.Category == RiftRoomCategory.Passage ? 8 : 25;
        // A boss room caps body radius at a third of the boss value but at most 7; boss 24 gives 7
        // and boss 12 gives 4.
        float maximumEncounterBodyRadius = smallEncountersOnly ? 0.8f :
            boss > 0 ? System.Math.Min(7f, boss / 3f) : 2.5f;
        // Walkable cells sit on the odd local lattice, two metres apart.
        for (int z = -half + 1; z < half; z += 2)
        {
            for (int x = -half + 1; x < half; x += 2)
            {
                // Only lattice cells inside the outline or an opening corridor become base floor
                // at height 0 and slope 0.
                if (Contains(x, z))
                {
                    floor.Add(new RiftFloorTile(x, z, 0, 0));
                }
            }
        }
        if (!smallEncountersOnly && pattern != 3 &&
            template.Heavy is null &&
            template.Category != RiftRoomCategory.Guardian)
        {
            // Galleries may append raised timber tiles to floor; they run before raisedSurfaces is
            // taken so the snapshot includes them.
            RiftInteriorGalleries.Add(floor, openings, w, d, pattern, boss, Contains);
        }
        // NearRaisedTimber and WalkableDiskBase read this array, so no Dress call or pad check may
        // come before this line.
        var raisedSurfaces = floor.Where(t => t.Timber).ToArray();
        // Cavern patterns switch props to cave rock and give a taller default ceiling, 16 instead
        // of 14.
        bool cavern = pattern is 3 or 4 or 7 or 10 or 13 or 21 or 23 or 25 or 28 or 30 or 31;
        int ceiling = template.Heavy.HasValue ? 36 :
            template.Category == RiftRoomCategory.Guardian ? 28 :
            name == "ConclaveSkyWell" ? 32 :
            template.Category == RiftRoomCategory.Named ? 20 :
            cavern ? 16 : 14;
        var props = new List<RiftDressing>();
        var pads = new List<RiftBattlePad>();
        int[] signsOne = { -1, 1 };
        foreach (int sx in signsOne)
        {
            foreach (int sz in signsOne)
            {
                // One cluster per corner quadrant, inset 7 m from the width and 8 m from the
                // depth; Dress still discards pieces that miss floor or crowd the axes.
                float x = sx * (w - 7), z = sz * (d - 8);
                Dress("caverock_floorbig", x, z, RiftDressingKind.Rock, ceiling: -0.45f, yaw: pattern * 17, length: 8);
                Dress(
                    cavern ? "caverock_curvedrock" : "Morkhalla_Rubble_mix",
                    x, z, RiftDressingKind.Rock,
                    yaw: pattern * 23 + sx * 31 + sz * 17,
                    ceiling: -0.45f,
                    length: cavern ? 7 : 5
                );
                Dress("caverock_rockbun", x - sx * 2.5f, z - sz * 2f, RiftDressingKind.Rock, yaw: pattern * 37 + sz * 51, ceiling: -0.3f, length: 3.5f);
                Dress(pattern % 2 == 0 ? "HoleRock_small1" : "Morkhalla_Rubble2", x + sx * 2f, z - sz * 3.5f, RiftDressingKind.Rubble, yaw: pattern * 53, ceiling: -0.2f, length: 2.5f);
                Dress("crypt_skeleton_laying", x - sx * 5f, z - sz * 3f, RiftDressingKind.Relic, yaw: pattern * 19, length: 1.7f);
            }
        }
        foreach (int sx in signsOne)
        {
            Dress("caverock_rockbun", sx * (w - 2), -d + 8, RiftDressingKind.Rubble, yaw: pattern * 39, ceiling: -0.3f, length: 1.8f);
        }
        // Narrow rooms get three fixed small pads and broken-wall pieces that line their
        // corridors; pattern 5 moves the third pad to the negative X arm.
        if (smallEncountersOnly)
        {
            pads.Add(new RiftBattlePad(1f, 13f, 0.9f, true, 0, 0.8f));
            pads.Add(new RiftBattlePad(13f, 1f, 0.9f, false, 0, 0.8f));
            pads.Add(new RiftBattlePad(pattern == 5 ? -13 : 1, 1f, 0.9f, true, 0, 0.8f));
            foreach (int side in new[] { 9, 13, 17 })
            {
                Dress("Morkhalla_Rubble_mix", 7f, side, RiftDressingKind.Rubble, yaw: pattern * 29 + side, ceiling: -0.45f, length: 2.3f);
                Dress("HoleRock_small1", side, pattern == 7 ? 9 : 7, RiftDressingKind.Rubble, yaw: pattern * 31 - side, ceiling: -0.2f, length: 1.8f);
            }
            foreach (int side in new[] { 11, 17 })
            {
                Dress("Morkhalla_Wall_broken_center", 7.2f, side, RiftDressingKind.Rubble, yaw: 90, ceiling: -0.12f, length: 3.8f);
                Dress("Morkhalla_Rubble_mix", 6.9f, side - 1.8f, RiftDressingKind.Rubble, yaw: pattern * 31 + side, ceiling: -0.22f, length: 2.8f);
                float wallZ = pattern == 7 ? 9.2f : 7.2f;
                Dress("Morkhalla_Wall_broken_center", side, wallZ, RiftDressingKind.Rubble, yaw: 0, ceiling: -0.12f, length: 3.8f);
                Dress("Morkhalla_StonePillar_broken_bottom", side - 1.8f, wallZ - 0.4f, RiftDressingKind.Rubble, yaw: pattern * 17 + side, ceiling: -0.12f, length: 2.2f);
            }
        }
        else if (boss == 0 && template.Heavy is null && template.Category is RiftRoomCategory.Combat or RiftRoomCategory.Rest or RiftRoomCategory.Shop)
        {
            foreach (int sx in new[] { -1, 1 })
            {
                // Even patterns put flank cover at ±11 and odd ones at ±13; patterns divisible by
                // 3 pull it to z=-8 instead of -13.
                float signedWidth = sx * (pattern % 2 == 0 ? 11 : 13);
                float innerZ = pattern % 3 == 0 ? -8 : -13;
                Dress("caverock_rockbun", signedWidth, innerZ, RiftDressingKind.Cover,
                    yaw: pattern * 27, ceiling: -0.55f, length: 4);
                Dress("HoleRock_small1", signedWidth + sx * 2.5f, innerZ - 1, RiftDressingKind.Cover,
                    yaw: pattern * 61, ceiling: -0.5f, length: 2.6f);
                // The flank pad sits 4 m in front of the cover and is kept only if that cell is
                // floor and clear of timber by 1.5 m.
                if (Contains((int)signedWidth, (int)innerZ + 4) && !NearRaisedTimber(signedWidth, innerZ + 4f, 1.5f))
                {
                    pads.Add(new RiftBattlePad(signedWidth, innerZ + 4, 1.5f, true, 0f, 1.25f));
                }
            }
            pads.Add(new RiftBattlePad(0, 12, 2.5f, false, 0, 2.5f));
            pads.Add(new RiftBattlePad(0, -12, 2.5f, false, 0, 2.5f));
            pads.Add(new RiftBattlePad(0, 0, 2.5f, false, 0, 2.5f));
        }
        else if (boss > 0)
        {
            // Boss rooms get one central melee pad sized like the boss body, then four ranged pads
            // on the axes, 13 m out for heavy or guardian rooms and 9 m otherwise.
            pads.Add(new RiftBattlePad(0, 0, System.Math.Min(7f, boss / 3f), false, 0,
                System.Math.Min(7f, boss / 3f)));
            int summonX = template.Heavy is not null || template.Category == RiftRoomCategory.Guardian ? 13 : 9;
            var coverPositions = new (float X, float Z)[]
            {
                (-summonX, 0), (summonX, 0), (0, -summonX), (0, summonX),
            };
            foreach (var position in coverPositions)
            {
                pads.Add(new RiftBattlePad(position.X, position.Z, 1, true, 0, 0.8f));
            }
        }
        else if (template.Category == RiftRoomCategory.Passage)
        {
            pads.Add(new RiftBattlePad(0, -12, 1.1f, true, 0, 0.8f));
            pads.Add(new RiftBattlePad(0, 0, 1.1f, false, 0, 0.8f));
            pads.Add(new RiftBattlePad(0, 12, 1.1f, true, 0, 0.8f));
        }
        // When galleries raised timber, up to two ranged pads are placed on its flat tops and
        // pillar dressing is added beside it.
        if (raisedSurfaces.Length > 0)
        {
            var level = floor.Where(t => !t.Timber).Select(t => (t.X, t.Z)).ToHashSet();
            // Each shell entry is a box on the edge between a base cell and a missing neighbour: 1
            // m half-extent along the edge, 0.5 m across it.
            var shell = new List<(float X, float Z, float HalfX, float HalfZ)>();
            foreach (var (x, z) in level)
            {
                var connections = new[] { (0, 2), (2, 0), (0, -2), (-2, 0) };
                foreach (var (dx, dz) in connections)
                {
                    if (!level.Contains((x + dx, z + dz)))
                    {
                        shell.Add((x + dx * 0.5f, z + dz * 0.5f,
                            dx == 0 ? 1 : 0.5f, dz == 0 ? 1 : 0.5f));
                    }
                }
            }
            // Returns true only when the point is at least 1.15 m (1.3225 = 1.15²) from every
            // shell box, i.e. away from the drop to base floor.
            bool NearLevel(float x, float z)
            {
                foreach (var (X, Z, HalfX, HalfZ) in shell)
                {
                    float distanceX = System.Math.Max(0, System.Math.Abs(x - X) - HalfX);
                    float distanceZ = System.Math.Max(0, System.Math.Abs(z - Z) - HalfZ);
                    if (distanceX * distanceX + distanceZ * distanceZ < 1.3225f)
                        return false;
                }
                return true;
            }
            var candidates = new List<(float X, float Z, float Level)>();
            // Samples nine points per flat timber tile, on a half-metre offset grid, that have
            // solid timber under all four corners and keep clear of the edge.
            foreach (var tile in raisedSurfaces.Where(t => t.Slope == 0))
            {
                foreach (float dx in new[] { 0f, -0.5f, 0.5f })
                    foreach (float dz in new[] { 0f, -0.5f, 0.5f })
                    {
                        float x = tile.X + dx, z = tile.Z + dz;
                        if (WalkableDiskBase(x, z) && NearLevel(x, z))
                            candidates.Add((x, z, tile.Height));
                    }
            }
            // Sorting by Z then X makes the chosen pair deterministic: the lowest-Z point and the
            // highest-Z point, with X as the tie-break.
            var crypt = candidates
                .Distinct()
                .OrderBy(t => t.Z).ThenBy(t => t.X)
                .ToArray();
            // Fewer than two candidates aborts the build with the prefab and sockets in the
            // message, which surfaces during ContentHash initialisation for catalogue rooms.
            if (crypt.Length < 2)
                throw new System.InvalidOperationException(
                    "Raised crypt shelf lacks two body-cleared flat pads: " +
                    prefab + " sockets " + openings + ".");
            foreach (var (x, z, height) in new[] { crypt[0], crypt[^1] })
                pads.Add(new RiftBattlePad(x, z, 0.9f, true, height, 0.8f));
            foreach (var pillar in raisedSurfaces.GroupBy(t => System.Math.Sign(t.X)))
            {
                // Groups timber by the sign of X and steps 2.5 m from the innermost tile of each
                // group toward the room centre.
                float sideX = pillar.OrderBy(t => System.Math.Abs(t.X)).First().X - pillar.Key * 2.5f;
                foreach (int z in new[] { -9, 9 })
                {
                    Dress("Morkhalla_StonePillarSupport", sideX, z, RiftDressingKind.Post, yaw: pillar.Key * 90, ceiling: -0.1f, length: 2.4f);
                    Dress("Morkhalla_StonePillar_broken_bottom", sideX - pillar.Key * 1.8f, z + 3, RiftDressingKind.Rubble, yaw: pattern * 23, ceiling: -0.1f, length: 1.8f);
                }
            }
        }
        foreach (int sx in new[] { -1, 1 })
        {
            for (int row = 0; row < 3; row++)
            {
                float x = sx * (w - 5), z = -d + 8 + row * 8;
                // Skips the post when any of the four points at ±2 m around it lacks base floor
                // within 1 m on both axes.
                if (new[] { -2f, 2f }.Any(dx => new[] { -2f, 2f }.Any(dz => !floor.Any(t =>
                        !t.Timber && System.Math.Abs(t.X - x - dx) <= 1 &&
                        System.Math.Abs(t.Z - z - dz) <= 1))))
                    continue;
                Dress("Morkhalla_StonePillarSupport", x, z, RiftDressingKind.Post, yaw: sx * 90, ceiling: -0.15f, length: 3.2f);
                Dress("Morkhalla_Wall_broken_center", x - sx * 1.2f, z + 2.3f, RiftDressingKind.Rubble, yaw: sx * 90, ceiling: -0.18f, length: 3.8f);
                Dress(row == 1 ? "Morkhalla_StatuePieceFace" : "Morkhalla_Rubble2", x - sx * 2.6f, z - 1.8f, RiftDressingKind.Relic, yaw: pattern * 31 + row * 47, ceiling: -0.18f, length: 2f);
            }
        }
        for (int side = 0; side < 3; side++)
        {
            float x = -w + 6, z = -d + 8 + side * 6;
            Dress(cavern ? "caverock_stalagmite" : "Morkhalla_StonePillar", x, z, RiftDressingKind.Post,
                ceiling: -0.15f, length: cavern ? 5 + side % 2 : 5, yaw: pattern * 41 + side * 73);
            Dress("Morkhalla_Rubble2", x + 2, z + 1.5f, RiftDressingKind.Rubble, yaw: side * 89, ceiling: -0.2f, length: 2);
        }
        Dress("Morkhalla_Statue_base", w - 7, d - 9, RiftDressingKind.Relic, yaw: 180, ceiling: 0, length: 3.6f);
        Dress("Morkhalla_StatuePieceFace", w - 9, d - 7, RiftDressingKind.Relic, yaw: pattern * 29, ceiling: -0.1f, length: 3);
        // Hanging kind is not exempt inside Dress, so chains and hung skeletons still pass the
        // axis, boss and floor checks.
        Dress("crypt_hangingchain", -w + 5, d - 9, RiftDressingKind.Hanging, yaw: 0, ceiling: ceiling + 0.1f, length: 2.8f);
        Dress("crypt_hangingskeleton", w - 5, -d + 9, RiftDressingKind.Hanging, yaw: 180, ceiling: ceiling + 0.1f, length: 2f);
        for (int rubble = 0; rubble < 6; rubble++)
        {
            float x = (rubble % 2 == 0 ? -1 : 1) * (w - 5);
            float z = -d + 6 + rubble * 4;
            Dress(rubble % 3 == 0 ? "crypt_skeleton_laying" : "Morkhalla_Rubble2", x, z, RiftDressingKind.Rubble,
                yaw: pattern * 47 + rubble * 83, ceiling: -0.12f, length: rubble % 3 == 0 ? 1.6f : 1.8f);
        }
        // Roots and stalactites are the cavern silhouette, hung above the ceiling line.
        for (int root = 0; root < 8; root++)
        {
            // Wide rooms ring eight roof pieces at 45° steps, rotated by pattern×11°, at radius
            // min(w,d)-8; rooms with w below 16 use two side columns instead.
            double angle = (root * 45 + pattern * 11) * System.Math.PI / 180.0;
            float radius = System.Math.Min(w, d) - 8;
            float x = w < 16 ? (root % 2 == 0 ? -1 : 1) * (w - 5) :
                (float)System.Math.Cos(angle) * radius;
            // root/2 is integer division, so pairs share a Z. With d=24, root 6 gives -18 + 3·36/3
            // = 18.
            float z = w < 16 ? -d + 6 + root / 2 * (2 * d - 12) / 3f :
                (float)System.Math.Sin(angle) * radius;
            Dress(root % 3 == 0 ? "caverock_stalagtite" : "caverock_curvedrock",
                x, z, RiftDressingKind.Roof,
                yaw: root * 61, ceiling: ceiling + 0.6f, length: template.Heavy is null ? 4 + root % 2 : 5);
        }
        // Every prop placed so far is dropped if it intrudes on any pad; lamps and pilot pads
        // below are checked separately.
        props.RemoveAll(prop => !DressingKeepsEncountersClear(prop, pads));
        var wallCells = new HashSet<(int X, int Z)>(floor.Where(t => !t.Timber).Select(t => (t.X, t.Z)));
        var wallMounts = new List<(float X, float Z, float Yaw)>();
        foreach (var (cellX, cellZ) in wallCells)
        {
            // A missing neighbour on the two-metre lattice marks a boundary edge; its midpoint
            // lies one metre out from the cell centre.
            foreach (var (dx, dz) in new[] { (0, 2), (2, 0), (0, -2), (-2, 0) })
            {
                if (wallCells.Contains((cellX + dx, cellZ + dz)))
                {
                    continue;
                }
                float x = cellX + dx * 0.5f, z = cellZ + dz * 0.5f;
                int doorway = template.Heavy.HasValue || template.Category == RiftRoomCategory.Guardian ? 6 : 4;
                // An edge is a doorway when the socket for that direction is open and the edge
                // lies on the reserved half-extent within 4 m of the axis, or 6 m for heavy and
                // guardian rooms.
                bool opening = openings.HasFlag(RiftRoomCatalogue.Direction(dx / 2, dz / 2)) &&
                    ((dx == 0 && System.Math.Abs(z) == half && System.Math.Abs(x) < doorway) ||
                     (dz == 0 && System.Math.Abs(x) == half && System.Math.Abs(z) < doorway));
                // Pulls the mount 0.255 m back from the edge toward the cell so the torch sits
                // against the wall face.
                x -= dx * 0.255f;
                z -= dz * 0.255f;
                if (opening || System.Math.Abs(x) < 5 || System.Math.Abs(z) < 5 || NearRaisedTimber(x, z, 1))
                {
                    continue;
                }
                if (boss > 0 && System.Math.Sqrt(x * x + z * z) < boss + 2.5)
                {
                    continue;
                }
                if (DressingKeepsEncountersClear(new RiftDressing("piece_walltorch", x, 4.5f, z, 0, RiftDressingKind.Torch, 1.6f), pads))
                {
                    // Yaw points back into the cell: an edge reached with dx=0, dz=2 gives
                    // atan2(0,-2) = 180°.
                    wallMounts.Add((x, z, (float)(System.Math.Atan2(-dx, -dz) * 180.0 / System.Math.PI)));
                }
            }
        }
        string[] lamps =
        {
            "MountainKit_brazier", "CastleKit_brazier", "piece_walltorch",
            "piece_brazierceiling01", "fire_pit_iron", "piece_groundtorch_blue",
        };
        // Chooses one lamp asset per room from the pattern, cycling through the six entries.
        string lamp = lamps[pattern % lamps.Length];
        // A wall lamp needs a mount in all four quadrants; if any quadrant has none, a floor
        // brazier replaces it.
        if (RiftNativeAssets.LampMount(lamp) == RiftLampMount.Wall &&
            new[] { (-1, -1), (-1, 1), (1, -1), (1, 1) }.Any(quadrant =>
                !wallMounts.Any(m => m.X * quadrant.Item1 >= 0 && m.Z * quadrant.Item2 >= 0)))
        {
            lamp = cavern ? "MountainKit_brazier" : "CastleKit_brazier";
        }
        foreach (int sx in new[] { -1, 1 })
        {
            foreach (int sz in new[] { -1, 1 })
            {
                // Per quadrant, picks the qualifying base tile nearest the point (sx(w-3),
                // sz(d-5)), at least 5 m from both axes and outside the boss clearing plus 2.5 m.
                RiftFloorTile anchor = floor
                    .Where(t => !t.Timber && t.X * sx >= 5 && t.Z * sz >= 5 &&
                        (boss == 0 || System.Math.Sqrt(t.X * t.X + t.Z * t.Z) > boss + 2.5) &&
                        !NearRaisedTimber(t.X, t.Z, 1) &&
                        DressingKeepsEncountersClear(new RiftDressing("CastleKit_brazier", t.X, 0, t.Z, 0, RiftDressingKind.Torch, 1.6f), pads))
                    .OrderBy(t => System.Math.Pow(t.X - sx * (w - 3), 2) + System.Math.Pow(t.Z - sz * (d - 5), 2))
                    .FirstOrDefault();
                // A matching tile always has |X| of at least 5, so X of 0 here means no tile
                // qualified and the quadrant gets no lamp.
                if (anchor.X == 0)
                {
                    continue;
                }
                float x = anchor.X, z = anchor.Z, y = 0, yaw = pattern * 13, length = 1.6f;
                // Ceiling lamps hang just under the ceiling with a 3.5 m length and keep the
                // anchor position.
                if (RiftNativeAssets.LampMount(lamp) == RiftLampMount.Ceiling)
                {
                    y = ceiling + 0.04f;
                    length = 3.5f;
                }
                // Wall lamps move to the nearest mount in the same quadrant and take its yaw at
                // 4.5 m height; the fallback above guarantees such a mount exists.
                if (RiftNativeAssets.LampMount(lamp) == RiftLampMount.Wall)
                {
                    float nearest = float.MaxValue;
                    bool attached = false;
                    foreach (var mount in wallMounts)
                    {
                        if (mount.X * sx < 0 || mount.Z * sz < 0)
                        {
                            continue;
                        }
                        float distance = (mount.X - anchor.X) * (mount.X - anchor.X) +
                            (mount.Z - anchor.Z) * (mount.Z - anchor.Z);
                        if (distance < nearest)
                        {
                            nearest = distance;
                            x = mount.X;
                            z = mount.Z;
                            yaw = mount.Yaw;
                            attached = true;
                        }
                    }
                    if (!attached)
                    {
                        throw new System.InvalidOperationException("A coherent wall-lit room lost its native wall attachment.");
                    }
                    y = 4.5f;
                }
                Dress(lamp, x, z, RiftDressingKind.Torch, yaw: yaw, ceiling: y, length: length);
            }
        }
        // Adds grid pilot pads in non-narrow rooms, except those whose category has the enum value
        // 0.
        if (!smallEncountersOnly && template.Category != 0)
        {
            var baseFloor = new HashSet<(int X, int Z)>(floor.Where(t => !t.Timber).Select(t => (t.X, t.Z)));
            bool DiskReachable(float x, float z)
            {
                // Maps a point to its odd-lattice cell: x=2.3 gives floor(1.15)=1 and cell 3;
                // x=-0.5 gives floor(-0.25)=-1 and cell -1.
                int blockX = 2 * (int)System.Math.Floor(x / 2f) + 1;
                int blockZ = 2 * (int)System.Math.Floor(z / 2f) + 1;
                return baseFloor.Contains((blockX, blockZ));
            }
            // Tests 16 points at 22.5° steps around the rim plus the centre; every one must fall
            // on base floor.
            bool PilotDiskSafe(float x, float z, float radius)
            {
                int members = 16;
                for (int member = 0; member < members; member++)
                {
                    double angle = member * System.Math.PI / 8;
                    float px = x + (float)System.Math.Cos(angle) * radius;
                    float pz = z + (float)System.Math.Sin(angle) * radius;
                    if (!DiskReachable(px, pz)) return false;
                }
                return DiskReachable(x, z);
            }
            // Scans a 9 by 9 grid at 4 m spacing from -16 to 16 on both axes.
            for (int z = -16; z <= 16; z += 4)
            {
                for (int x = -16; x <= 16; x += 4)
                {
                    if (pads.Any(p => System.Math.Abs(p.X - x) < 0.2f && System.Math.Abs(p.Z - z) < 0.2f))
                        continue;
                    if (NearRaisedTimber(x, z, 2.85f))
                        continue;
                    // Halo is capped at 2.5 m; a boss room with body radius 7 still tests a 3.35 m
                    // disk (2.5 + 0.85).
                    float halo = System.Math.Min(maximumEncounterBodyRadius, 2.5f);
                    if (System.Math.Abs(x) + halo + 0.85f >= w ||
                        System.Math.Abs(z) + halo + 0.85f >= d)
                        continue;
                    if (!PilotDiskSafe(x, z, halo + 0.85f))
                        continue;
                    var pad = new RiftBattlePad(x, z, halo, false, 0, halo);
                    // Pilot pads are also rejected when any surviving prop would intrude on them,
                    // since props were filtered before these pads existed.
                    if (props.Any(p => !DressingKeepsEncountersClear(p, new[] { pad })))
                        continue;
                    pads.Add(pad);
                }
            }
        }
        if (RiftInteriorComposition.IsPilot(prefab))
        {
            // Pilot rooms replace the whole prop list with the composer's result, which is what
            // gets hashed and returned.
            props = RiftInteriorComposition.Compose(
                template, floor, props, pads, boss, w, d, smallEncountersOnly
            );
        }
        // The digest covers constants, derived values and every tile, prop and pad in list order.
        // Reordering placement or any write changes it, and the marker strings are written only
        // when pilots or timber are present.
        string digest = RiftDigest.Compute(writer =>
        {
            writer.Write(Revision);
            writer.Write(prefab);
            writer.Write((int)openings);
            writer.Write(boss);
            writer.Write(cavern);
            writer.Write(ceiling);
            if (RiftInteriorComposition.IsPilot(prefab))
            {
                writer.Write("indoor-three-room-pilots-2-wall-bays-linked-breaches");
            }
            if (floor.Any(t => t.Timber))
            {
                writer.Write("rift-terrace-backing-1-mitered-seamless");
            }
            writer.Write(smallEncountersOnly);
            writer.Write(encounterPackLimit);
            writer.Write(maximumEncounterBodyRadius);
            foreach (var tile in floor)
            {
                writer.Write(tile.X); writer.Write(tile.Z);
                writer.Write(tile.Height); writer.Write(tile.Slope); writer.Write(tile.Timber);
            }
            foreach (var prop in props)
            {
                writer.Write(prop.Prefab); writer.Write(prop.X); writer.Write(prop.Y);
                writer.Write(prop.Z); writer.Write(prop.Yaw); writer.Write((int)prop.Kind); writer.Write(prop.Length);
            }
            foreach (var pad in pads)
            {
                writer.Write(pad.X); writer.Write(pad.Z); writer.Write(pad.Radius);
                writer.Write(pad.Ranged); writer.Write(pad.Height);
                writer.Write(pad.MaximumBodyRadius);
                writer.Write(pad.Aquatic);
            }
        });
        return new RiftRoomBlueprint(template, openings, digest, floor.ToArray(), props.ToArray(), pads.ToArray(),
            boss, cavern, smallEncountersOnly, encounterPackLimit, maximumEncounterBodyRadius);

        // Central placement filter: non-hanging props must clear both axes by a minimum plus half
        // their size and stay outside the boss clearing. Every prop must also be within 1.5 m of
        // base floor, and non-hanging props away from timber. Props that fail are silently
        // skipped.
        void Dress(string asset, float x, float z, RiftDressingKind kind, float yaw = 0, float ceiling = 0, float length = 0)
        {
            bool hanging = kind == RiftDressingKind.Roof || RiftNativeAssets.LampMount(asset) == RiftLampMount.Ceiling;
            // Half size is capped at 3 m, so a length-8 rock needs |x| and |z| of at least 8, or 7
            // for torches.
            float half = length > 0 ? System.Math.Min(3, length * 0.5f) : 0.8f;
            float minimum = kind == RiftDressingKind.Torch ? 4 : 5;
            if (!hanging && (System.Math.Abs(x) < minimum + half || System.Math.Abs(z) < minimum + half ||
                (boss > 0 && System.Math.Sqrt(x * x + z * z) < boss + half + 1)))
                return;
            if (!floor.Any(t => !t.Timber && System.Math.Abs(t.X - x) <= 1.5f && System.Math.Abs(t.Z - z) <= 1.5f)) return;
            if (!hanging && NearRaisedTimber(x, z, half)) return;
            props.Add(new RiftDressing(asset, x, ceiling, z, yaw, kind, length));
        }
        // Square test: true when the point is within 1 + margin of some timber tile centre on both
        // axes.
        bool NearRaisedTimber(float x, float z, float margin = 0)
        {
            return raisedSurfaces.Any(t => System.Math.Abs(t.X - x) <= 1 + margin &&
                System.Math.Abs(t.Z - z) <= 1 + margin);
        }
        // True when all four corners at ±0.8 m fall inside the 2 m square of a flat timber tile.
        bool WalkableDiskBase(float x, float z)
        {
            float[] deltas = { -0.80f, 0.80f };
            foreach (float dx in deltas)
            foreach (float dz in deltas)
            {
                if (!raisedSurfaces.Any(t => t.Slope == 0 &&
                        System.Math.Abs(t.X - x - dx) <= 1 &&
                        System.Math.Abs(t.Z - z - dz) <= 1))
                    return false;
            }
            return true;
        }

        bool Contains(int x, int z)
        {
            int ax = System.Math.Abs(x), az = System.Math.Abs(z);
            // Shape 1 is an ellipse with slack, so w=18, d=22 keeps cell (13,15) at 0.9865 < 1.05.
            // Shape 2 cuts diamond corners, 3 and 4 are L and cross outlines, and 5 removes square
            // corners.
            bool inside = ax < w && az < d && shape switch
            {
                1 => (double)ax / w * ax / w + (double)az / d * az / d < 1.05,
                2 => ax + az < w + d - 8,
                3 => (ax < 9 && z > -7) || (az < (pattern == 7 ? 11 : 9) && x > -7),
                4 => (ax < 9 && z > -7) || az < 9,
                5 => ax < w - 6 || az < d - 6,
                _ => true,
            };
            // Open sockets add a straight strip of half-width 6, or 8 for guardian and heavy
            // rooms, from the centre to that side, whatever the outline.
            int openingMargin = template.Category == RiftRoomCategory.Guardian || template.Heavy is not null ? 8 : 6;
            return inside || (ax < openingMargin && ((z >= 0 && openings.HasFlag(RiftSocket.North)) ||
                (z <= 0 && openings.HasFlag(RiftSocket.South)))) ||
                (az < openingMargin && ((x >= 0 && openings.HasFlag(RiftSocket.East)) ||
                (x <= 0 && openings.HasFlag(RiftSocket.West))));
        }
    }

    /// <summary>
    /// Sixteen spawn points in a 4 by 4 grid at 2.4 m spacing: X in ±1.2 and ±3.6, Z at 6, 3.6, 1.2
    /// and -1.2.
    /// </summary>
    public static IReadOnlyList<(float X, float Z)> ArrivalPads { get; } = System.Array.AsReadOnly(
        Enumerable.Range(0, PartySize)
            .Select(i => ((i % 4 - 1.5f) * 2.4f, 6f - i / 4 * 2.4f))
            .ToArray());

    /// <summary>
    /// Static initialisers run in textual order, so ArrivalPads must stay above this property.
    /// Building every catalogue room here means any Build exception fails type initialisation.
    /// </summary>
    public static string ContentHash { get; } = RiftDigest.Compute(writer =>
    {
        writer.Write(Revision);
        writer.Write(PartySize);
        writer.Write(RiftNativeAssets.ContentHash);
        foreach (var (x, z) in ArrivalPads)
        {
            writer.Write(x);
            writer.Write(z);
        }
        foreach (RiftRoomTemplate template in RiftRoomCatalogue.All)
        {
            writer.Write(Build(template.Prefab, template.Sockets).Identity);
        }
    });
}
