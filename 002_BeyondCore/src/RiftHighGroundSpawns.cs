/*
 * Adds raised spawn pads on flat timber floor tiles and moves ranged and support creatures onto
 * higher pads. Expand takes a room blueprint and returns a copy with new pads appended after the
 * existing ones. Prefer takes a frozen formation of pad indices into that room and returns a new
 * array where eligible creatures move up. Both leave natural, heavy and guardian rooms unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Beyond.Core
{
    /// <summary>Compatible real-floor raises for native ranged and support roles.</summary>
    public static class RiftHighGroundSpawns
    {
        public const string Revision = "rift-high-ground-spawns-1";

        public static bool PrefersHighGround(RiftEncounterCreature creature)
        {
            if (creature == null || creature.Flying || creature.Aquatic) return false;
            // High ground for every non-flying, non-aquatic ranged role plus every support role.
            if (creature.Ranged) return true;
            return creature.Conclave is { } role && ConclaveRoster.For(role).Role == ConclaveRole.Support;
        }

        public static RiftRoomBlueprint Expand(RiftRoomBlueprint source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            if (source.Natural != null || source.Template.Heavy.HasValue
                || source.Template.Category == RiftRoomCategory.Guardian) return source;
            // Only flat, raised timber tiles seed candidates, and with none the source room is
            // returned as is.
            var tiles = source.Floor.Where(tile => tile.Timber && tile.Slope == 0 && tile.Height > 0).ToArray();
            if (tiles.Length == 0) return source;
            // Never rebuild the candidate list from the high tiles alone; the room's
            // existing pads are kept and new raised pads are appended.
            var pads = source.Enemies.ToList();
            var support = new RiftStreamDensityRules.SupportIndex(source);
            // Bounds widen by one and then snap inward to even coordinates: tiles with X from 3 to
            // 6 give minX 2 and maxX 6, so candidates sit at X 2, 4 and 6.
            int minX = 2 * (int)Math.Ceiling((tiles.Min(tile => tile.X) - 1) / 2f);
            int maxX = 2 * (int)Math.Floor((tiles.Max(tile => tile.X) + 1) / 2f);
            int minZ = 2 * (int)Math.Ceiling((tiles.Min(tile => tile.Z) - 1) / 2f);
            int maxZ = 2 * (int)Math.Floor((tiles.Max(tile => tile.Z) + 1) / 2f);
            for (int z = minZ; z <= maxZ; z += 2) for (int x = minX; x <= maxX; x += 2)
            {
                // Each distinct tile height within one unit of the grid point is a separate
                // candidate, so a point between two raised levels can gain a pad on each.
                foreach (float height in tiles.Where(tile => Math.Abs(tile.X - x) <= 1 && Math.Abs(tile.Z - z) <= 1)
                    .Select(tile => tile.Height).Distinct())
                {
                    // A pad already at the same spot and height is kept, so repeated expansion
                    // adds no duplicate.
                    if (pads.Any(pad => pad.X == x && pad.Z == z && pad.Height == height)) continue;
                    // Take the widest supported radius the room allows.
                    foreach (float radius in new[] { 1.5f, 1.25f, 0.8f, 0.55f })
                        if (radius <= source.MaximumEncounterBodyRadius
                            && RiftStreamDensityRules.Supported(source, x, height, z,
                                   radius, false, support)) {
                            if (pads.Count >= 1024) throw new InvalidOperationException(
                                "High-ground candidate-pad budget exceeded.");
                            // Thanks to the break, only the first radius that passes both checks
                            // is added, and a point where no radius passes gets no pad.
                            pads.Add(new RiftBattlePad(x, z, radius, true, height, radius, false));
                            break;
                        }
                }
            }
            // All other blueprint fields carry over unchanged, and Floor and Dressing are copied
            // into new arrays.
            return new RiftRoomBlueprint(source.Template, source.Openings, source.Identity,
                source.Floor.ToArray(), source.Dressing.ToArray(), pads.ToArray(),
                source.BossClearRadius, source.Cavern, source.SmallEncountersOnly,
                source.EncounterPackLimit, source.MaximumEncounterBodyRadius, source.Natural,
                source.Aquatic);
        }

        public static int[] Prefer(RiftRoomBlueprint room, IReadOnlyList<RiftEncounterCreature> creatures,
            IReadOnlyList<int> originalPads, IReadOnlyList<bool> fixedPositions = null)
        {
            if (room == null || creatures == null || originalPads == null
                || creatures.Count != originalPads.Count
                || fixedPositions != null && fixedPositions.Count != creatures.Count)
                throw new ArgumentException("Incomplete frozen formation.");
            // Works on a copy, so the caller's originalPads list is not changed.
            var positions = originalPads.ToArray();
            if (positions.Any(pad => pad < 0 || pad >= room.Enemies.Count))
                throw new ArgumentException("Unknown frozen formation pad.");
            if (room.Natural != null || room.Template.Heavy.HasValue
                || room.Template.Category == RiftRoomCategory.Guardian) return positions;
            // Never downgrade a creature without an appropriate higher pad.
            var raised = Enumerable.Range(0, room.Enemies.Count).Where(pad => room.Enemies[pad].Height > 0)
                .OrderByDescending(pad => room.Enemies[pad].Height).ThenBy(pad => pad).ToArray();
            var preferences = new Dictionary<string, int[]>(StringComparer.Ordinal);
            var support = new RiftStreamDensityRules.SupportIndex(room);
            for (int index = 0; index < positions.Length; index++)
            {
                var creature = creatures[index]; if (fixedPositions != null && fixedPositions[index]) continue;
                if (!PrefersHighGround(creature)) continue;
                var fallback = room.Enemies[positions[index]];
                // foundHigher is true when the current pad already supports and clears this
                // creature. In that case only strictly higher raised pads, highest first, are
                // tried. Otherwise every fitting pad, highest first, may repair the placement.
                bool foundHigher = RiftStreamDensityRules.Supported(room, fallback.X, fallback.Height,
                        fallback.Z, creature.BodyRadius, false, support)
                    && RiftStreamDensityRules.BodyClear(room, fallback, creature);
                // Allowed pads are cached per creature Id and mode, so creatures sharing an Id
                // share one filtered list.
                string key = creature.Id + (foundHigher ? "/higher" : "/repair");
                // Cache the allowed pads per creature class. A creature whose current pad is
                // sound only considers raised pads; otherwise every pad, highest first, may
                // repair its placement.
                if (!preferences.TryGetValue(key, out int[] allowed))
                    preferences.Add(key, allowed = (foundHigher
                        ? raised : Enumerable.Range(0, room.Enemies.Count)
                            .OrderByDescending(pad => room.Enemies[pad].Height).ToArray())
                        .Where(pad => RiftEncounterSelector.Fits(room, room.Enemies[pad], creature)
                            && RiftStreamDensityRules.Supported(room, room.Enemies[pad].X,
                                room.Enemies[pad].Height, room.Enemies[pad].Z,
                                creature.BodyRadius, false, support)
                            && RiftStreamDensityRules.BodyClear(
                                room, room.Enemies[pad], creature)).ToArray());
                // The first allowed pad that passes separation wins, and if none does, the
                // creature keeps its current pad.
                foreach (int pad in allowed)
                {
                    var candidate = room.Enemies[pad];
                    if (foundHigher && candidate.Height <= fallback.Height) continue;
                    bool separated = true;
                    // Spacing is checked against current positions, including moves already made
                    // for earlier creatures in this loop.
                    for (int other = 0; other < positions.Length; other++) if (other != index)
                    {
                        var otherPad = room.Enemies[positions[other]];
                        float dx = candidate.X - otherPad.X, dz = candidate.Z - otherPad.Z;
                        // Required spacing is both body radii plus 0.5. Radii 0.8 and 0.55 need
                        // 1.85, so a pad 1 by 1.5 away is rejected because its squared distance
                        // 3.25 is below 3.4225.
                        float required = creature.BodyRadius + creatures[other].BodyRadius + .5f;
                        if (positions[other] == pad || dx * dx + dz * dz < required * required)
                        { separated = false; break; }
                    }
                    if (separated) { positions[index] = pad; break; }
                }
            }
            return positions;
        }
    }
}
