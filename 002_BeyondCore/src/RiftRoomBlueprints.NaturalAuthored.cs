/*
 * Turns the hand-written room definitions into generated rift rooms. Landform anchors are snapped
 * onto each room's outline. A height field sampled from them becomes a 29 by 29 vertex ground
 * mesh, with optional overhanging roof slabs. That ground then drives floor tiles, battle pads and
 * placed props. BuildAuthored checks the outline first and places every pad before any prop, so
 * each prop can be tested against the pads. It then digests every tile, prop and pad into the
 * blueprint identity. Build reuses the cached prototype for a natural index and only folds the
 * requested openings into a new identity.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Beyond.Core
{
    internal static partial class RiftNaturalRoomBlueprints
    {
        /// <summary>
        /// Moves each authored landform onto a grid point inside the outline and away from the
        /// central cross. Anchors are chosen in definition order and share one used list, so later
        /// features are pushed away from earlier ones. Reordering a definition's landforms
        /// therefore changes the result.
        /// </summary>
        private static RiftNaturalRoomBlueprints.Landform[] MapLandforms(Definition definition, int index)
        {
            var outline = RiftNaturalOutline.For(index, definition.Category == RiftRoomCategory.Guardian);
            var used = new List<(float X, float Z)>();
            (float X, float Z) PortAnchor(float x, float z)
            {
                // Candidates are the even points from -26 to 26 that lie at least 8 from each axis
                // and inside the outline with a margin of 2. The outer loop is the z coordinate
                // and the inner loop is x.
                var candidates = new List<(float X, float Z)>();
                for (int grid = -26; grid <= 26; grid += 2) for (int west = -26; west <= 26; west += 2)
                    if (Math.Abs(west) >= 8 && Math.Abs(grid) >= 8 && outline.Contains(west, grid, 2f)) candidates.Add((west, grid));
                // With no candidate, the requested point is fitted to the outline instead. It is
                // not recorded in used, so it adds no spacing penalty to later anchors.
                if (candidates.Count == 0) return outline.Fit(x, z, 2f);
                // A candidate scores its distance to the requested point plus 3 for every metre it
                // falls inside 7 metres of each earlier anchor. A candidate 2 from the target and
                // 3 from one earlier anchor scores 2 + (7 - 3) * 3 = 14. Ties keep grid
                // enumeration order because OrderBy is stable.
                var point = candidates.OrderBy(p => Distance(x, z, p.X, p.Z) + used.Sum(old => Math.Max(0f, 7f - Distance(p.X, p.Z, old.X, old.Z)) * 3f)).First();
                used.Add(point);
                return point;
            }
            return definition.Landforms.Select(feature =>
            {
                var anchor = PortAnchor(feature.X, feature.Z);
                // A point feature reuses its anchor for both ends and claims only one slot in
                // used. A ridge anchors its end separately, and the end may land on a different
                // candidate.
                var end = feature.X == feature.EndX && feature.Z == feature.EndZ ? anchor : PortAnchor(feature.EndX, feature.EndZ);
                return new Landform(anchor.X, anchor.Z, end.X, end.Z, feature.Height, feature.Plateau);
            }).ToArray();
        }
        /// <summary>
        /// Returns the terrain height at (x, z): the tallest raised feature minus the deepest sunk
        /// feature in the same quadrant. Each feature keeps full height within Plateau + 2 metres
        /// of its segment and falls off linearly beyond that. The result is also capped by the
        /// slope measured from reserved ground, so height rises from zero at every reserved area.
        /// </summary>
        private static float Height(Definition definition, IReadOnlyList<Landform> landforms,
            RiftNaturalGateway gateway, float x, float z)
        {
            // A feature counts for this point only when its start or its end shares the point's
            // sign on x and on z. A point lying on an axis belongs to no quadrant.
            bool At(Landform f) => (x * f.X > 0 || x * f.EndX > 0) && (z * f.Z > 0 || z * f.EndZ > 0);
            // Terrain keeps the datum within six metres of either axis.
            var edgeReserve = Math.Max(0f, Math.Min(Math.Abs(x), Math.Abs(z)) - 6f);
            // Gateway ground reserve also pulls the reserve down, and so does a flat central disc
            // of radius 15 for Named rooms or 22 for Guardian rooms. Any zero gives flat ground.
            edgeReserve = Math.Min(edgeReserve, gateway.GroundReserveDistance(x, z));
            if (definition.Category == RiftRoomCategory.Named) edgeReserve = Math.Min(edgeReserve, Math.Max(0f, Distance(x, z, 0f, 0f) - 15f));
            if (definition.Category == RiftRoomCategory.Guardian) edgeReserve = Math.Min(edgeReserve, Math.Max(0f, Distance(x, z, 0f, 0f) - 22f));
            if (edgeReserve == 0f) return 0f;
            // When a quadrant holds both a raised and a sunk feature, every feature there falls
            // off at 0.11 per metre instead of 0.22.
            float relief = landforms.Any(f => f.Height > 0 && At(f)) && landforms.Any(f => f.Height < 0 && At(f)) ? 0.11f : 0.22f;
            float high = 0f, low = 0f;
            foreach (var feature in landforms)
            {
                if (x * feature.X <= 0 && x * feature.EndX <= 0) continue;
                if (z * feature.Z <= 0 && z * feature.EndZ <= 0) continue;
                float dx = feature.EndX - feature.X, dz = feature.EndZ - feature.Z;
                float length2 = dx * dx + dz * dz;
                // t is the point's projection onto the feature segment, clamped to the segment's
                // ends. A point feature has zero length and uses t = 0, its single point.
                float t = length2 == 0 ? 0 : Math.Max(0, Math.Min(1, ((x - feature.X) * dx + (z - feature.Z) * dz) / length2));
                float d = Distance(x, z, feature.X + dx * t, feature.Z + dz * t);
                // Example with relief 0.22, height 2.8, plateau 3 and d = 10: the drop is (10 - 3
                // - 2) * 0.22 = 1.1, giving 1.7. Up to d = 5 it stays 2.8, and beyond about d =
                // 17.7 it is 0.
                float v = Math.Min(Math.Abs(feature.Height), Math.Max(0f, Math.Abs(feature.Height) - Math.Max(0f, d - feature.Plateau - 2f) * relief));
                // Applies the same slope from reserved ground. An edgeReserve of 4 with relief
                // 0.22 limits the value to 0.88.
                v = Math.Min(v, edgeReserve * relief);
                // Sunk features store positive depth in low. Overlapping features of one sign do
                // not add; only the largest counts.
                if (feature.Height < 0) low = Math.Max(low, v); else high = Math.Max(high, v);
            }
            return high - low;
        }
        /// <summary>
        /// Samples Height on the 29 by 29 lattice of even coordinates from -28 to 28 and stores the
        /// vertices row by row, with z as the row. Every cell is split into two triangles, and
        /// roofs are built against the same outline.
        /// </summary>
        private static RiftNaturalLayout BuildLayout(Definition definition, int index)
        {
            var landforms = Landforms[index].Value;
            var outline = RiftNaturalOutline.For(index, definition.Category == RiftRoomCategory.Guardian);
            var gateway = RiftNaturalGateway.For(index, definition.Category == RiftRoomCategory.Guardian);
            const int Lines = 29;
            var vertices = new (float X, float Y, float Z)[Lines * Lines];
            var triangles = new int[(Lines - 1) * (Lines - 1) * 6];
            int cursor = 0;
            for (int lattice = 0; lattice < Lines; lattice++)
                for (int column = 0; column < Lines; column++)
                {
                    float x = -28f + column * 2f, z = -28f + lattice * 2f;
                    // Natural index 30 is also carved by the mire layout, and the lower of the two
                    // heights wins. Ground inside the gateway reserve is then forced back to 0.
                    float height = index == 30
                        ? Math.Min(Height(definition, landforms, gateway, x, z), RiftAquaticLayout.Mire.HeightAt(x, z))
                        : Height(definition, landforms, gateway, x, z);
                    if (index == 30 && gateway.GroundReserveDistance(x, z) == 0f) height = 0f;
                    vertices[lattice * Lines + column] = (x, height, z);
                    if (column != Lines - 1 && lattice != Lines - 1)
                    {
                        // a and b are neighbouring vertices in one row, and c and d are the
                        // vertices below them in the next row. The triangles (a, c, b) and (b, c,
                        // d) share the diagonal b-c, and the 28 by 28 cells fill all 4704 triangle
                        // indices.
                        int a = lattice * Lines + column, b = a + 1, c = a + Lines, d = c + 1;
                        triangles[cursor++] = a; triangles[cursor++] = c; triangles[cursor++] = b;
                        triangles[cursor++] = b; triangles[cursor++] = c; triangles[cursor++] = d;
                    }
                }
            // Roofs get an arena radius of 23 in Guardian rooms, 14 in Named rooms and 0
            // otherwise. Roofs that BuildRoof rejects are dropped without error.
            var roofs = definition.Roofs.Select(roof => BuildRoof(roof, outline,
                definition.Category == RiftRoomCategory.Guardian ? 23f :
                definition.Category == RiftRoomCategory.Named ? 14f : 0f))
                .Where(roof => roof != null).Select(roof => roof!).ToArray();
            return new RiftNaturalLayout(definition.Label, vertices, triangles, roofs);
        }

        /// <summary>
        /// Builds one eight-vertex slab hanging inward from the outline edge nearest the requested
        /// span, or returns null when it would reach the arena or leave the outline. Side 0 aims at
        /// z = 28, 1 at x = 28, 2 at z = -28 and any other value at x = -28. Each target sits at
        /// the midpoint of Start and End.
        /// </summary>
        private static RiftNaturalSection? BuildRoof(Roof roof, RiftNaturalOutline outline, float arena)
        {
            (float X, float Z) target = roof.Side switch
            {
                0 => ((roof.Start + roof.End) * 0.5f, 28f),
                1 => (28f, (roof.Start + roof.End) * 0.5f),
                2 => ((roof.Start + roof.End) * 0.5f, -28f),
                _ => (-28f, (roof.Start + roof.End) * 0.5f),
            };
            target = outline.RayBoundary(target.X, target.Z);
            // Picks the outline edge, including the closing edge from the last vertex to the
            // first, whose midpoint is nearest the target. Edges of 1 metre or less are ignored,
            // and First throws if none remain.
            var edge = Enumerable.Range(0, outline.Vertices.Count)
                .Select(i => (outline.Vertices[i], outline.Vertices[(i + 1) % outline.Vertices.Count]))
                .Where(e => Distance(e.Item1.X, e.Item1.Z, e.Item2.X, e.Item2.Z) > 1f)
                .OrderBy(e => Distance((e.Item1.X + e.Item2.X) * 0.5f,
                    (e.Item1.Z + e.Item2.Z) * 0.5f, target.X, target.Z)).First();
            float dx = edge.Item2.X - edge.Item1.X, dz = edge.Item2.Z - edge.Item1.Z;
            float length = Distance(edge.Item1.X, edge.Item1.Z, edge.Item2.X, edge.Item2.Z);
            // half is half the roof span as a fraction of the edge, capped at 0.45 so a roof
            // covers at most 90 percent of it. A span from -24 to -14 on a 20 metre edge gives
            // half = 0.25, a 10 metre roof.
            float half = Math.Min(0.45f, Math.Abs(roof.End - roof.Start) / (2f * length));
            // center is the target's projection onto the edge, clamped to [half, 1 - half] so both
            // ends p and q stay on the edge.
            float center = Math.Max(half, Math.Min(1f - half,
                ((target.X - edge.Item1.X) * dx + (target.Z - edge.Item1.Z) * dz) / (length * length)));
            var p = (edge.Item1.X + dx * (center - half), edge.Item1.Z + dz * (center - half));
            var q = (edge.Item1.X + dx * (center + half), edge.Item1.Z + dz * (center + half));
            float mx = (p.Item1 + q.Item1) * 0.5f, mz = (p.Item2 + q.Item2) * 0.5f;
            float distance = Distance(mx, mz, 0, 0);
            // A roof is rejected unless its midpoint lies at least 0.8 beyond the arena radius.
            // With arena 0, only roofs within 0.8 of the centre are rejected.
            if (distance < arena + 0.8f) return null;
            // Inward reach stops 0.3 short of the arena circle. At distance 18 with arena 14, a
            // requested reach of 5 shrinks to 3.7.
            float reach = Math.Min(roof.Reach, distance - arena - 0.3f);
            // Unit vector from the roof midpoint toward the room centre. At offsets a point along
            // it and sets the point's height.
            float ix = -mx / distance, iz = -mz / distance;
            (float X, float Y, float Z) At((float X, float Z) point, float inward, float y)
                => (point.X + ix * inward, y, point.Z + iz * inward);
            // Vertices 0 to 3 form the underside and 4 to 7 the top, both in the order p, q, inner
            // q, inner p. The inner p corners reach only 90 percent as far, and the slab is 0.65
            // to 1.5 thick, so it is slightly skewed.
            var vertices = new[]
            {
                At(p, 0f, roof.Height), At(q, 0f, roof.Height), At(q, reach, roof.Height + 0.35f),
                At(p, reach * 0.9f, roof.Height - 0.15f), At(p, 0f, roof.Height + 1.2f),
                At(q, 0f, roof.Height + 1.5f), At(q, reach, roof.Height + 1f),
                At(p, reach * 0.9f, roof.Height + 0.8f),
            };
            // Every vertex must lie inside the outline with no margin and, in an arena room,
            // outside the arena circle. A single failure drops the whole roof.
            if (vertices.Any(v => !outline.Contains(v.X, v.Z, 0f)
                || (arena > 0f && Distance(v.X, v.Z, 0f, 0f) < arena))) return null;
            // Twelve triangles: two for the underside, two for the top and two for each of the
            // four sides.
            var triangles = new[] { 0, 1, 2, 0, 2, 3, 4, 6, 5, 4, 7, 6, 0, 4, 5, 0, 5, 1,
                1, 5, 6, 1, 6, 2, 2, 6, 7, 2, 7, 3, 3, 7, 4, 3, 4, 0 };
            // Sums a · (b × c) over all faces, which for a closed mesh is six times its signed
            // volume. A negative sum reverses every triangle's winding, so the slab ends with
            // positive volume.
            double sixVolume = 0;
            for (int i = 0; i < triangles.Length; i += 3)
            {
                var a = vertices[triangles[i]]; var b = vertices[triangles[i + 1]]; var c = vertices[triangles[i + 2]];
                sixVolume += a.X * (b.Y * c.Z - b.Z * c.Y) - a.Y * (b.X * c.Z - b.Z * c.X)
                    + a.Z * (b.X * c.Y - b.Y * c.X);
            }
            if (sixVolume < 0) for (int i = 0; i < triangles.Length; i += 3)
            {
                int swap = triangles[i + 1]; triangles[i + 1] = triangles[i + 2]; triangles[i + 2] = swap;
            }
            return new RiftNaturalSection("Supported broken roof edge", vertices, triangles);
        }

        /// <summary>
        /// Returns a blueprint for the requested openings, built from the cached prototype of the
        /// template's natural index. Only the identity depends on the openings: it digests the
        /// prototype identity together with the openings' integer value. The floor, dressing and
        /// enemy arrays are copied with ToArray, so each blueprint gets its own arrays.
        /// </summary>
        internal static RiftRoomBlueprint Build(RiftRoomTemplate template, RiftSocket openings)
        {
            var source = Prototypes[template.NaturalIndex].Value;
            string identity = RiftDigest.Compute(writer =>
            {
                writer.Write(source.Identity);
                writer.Write((int)openings);
            });
            return new RiftRoomBlueprint(template, openings, identity,
                source.Floor.ToArray(), source.Dressing.ToArray(), source.Enemies.ToArray(),
                source.BossClearRadius, false, false, source.EncounterPackLimit,
                source.MaximumEncounterBodyRadius, source.Natural, source.Aquatic);
        }
        /// <summary>
        /// Produces the prototype blueprint for one natural room with no openings. The order of
        /// steps matters. Outline checks run first and throw on failure. All pads are placed before
        /// any prop, because TryAddProp tests each prop against them. Torches go in before other
        /// props, so the torch spacing rule can see them.
        /// </summary>
        private static RiftRoomBlueprint BuildAuthored(RiftRoomTemplate template)
        {
            var definition = Definitions[template.NaturalIndex];
            var ground = Layouts[template.NaturalIndex].Value;
            var outline = RiftNaturalOutline.For(template.NaturalIndex,
                template.Category == RiftRoomCategory.Guardian);
            // The boss clear radius is 21 for Guardian rooms, 12 for Named rooms and 0 otherwise.
            // The largest encounter body is a third of it capped at 7, which gives 7 for Guardian
            // and 4 for Named; other rooms use 2.5.
            float boss = template.Category == RiftRoomCategory.Guardian ? 21f :
                template.Category == RiftRoomCategory.Named ? 12f : 0f;
            float maximumRadius = boss > 0 ? Math.Min(7f, boss / 3f) : 2.5f;

            // Sixteen arrival positions form a 4 by 4 grid near the centre, with x from -3.6 to
            // 3.6 and z from -1.2 to 6. All of them must sit inside the outline with 0.6 to spare,
            // or the room is rejected.
            foreach (var offset in new (float X, float Z)[]
                { (-3.6f, 6f), (-1.2f, 6f), (1.2f, 6f), (3.6f, 6f),
                  (-3.6f, 3.6f), (-1.2f, 3.6f), (1.2f, 3.6f), (3.6f, 3.6f),
                  (-3.6f, 1.2f), (-1.2f, 1.2f), (1.2f, 1.2f), (3.6f, 1.2f),
                  (-3.6f, -1.2f), (-1.2f, -1.2f), (1.2f, -1.2f), (3.6f, -1.2f) })
                if (!outline.Contains(offset.X, offset.Z, 0.6f))
                    throw new InvalidOperationException("Authored outline excludes an arrival body: " + template.Prefab);
            // In boss rooms, 72 points spaced every 5 degrees on the boss circle must also fit
            // inside the outline with a 0.35 margin.
            if (boss > 0) for (int degree = 0; degree < 360; degree += 5)
            {
                double radians = degree * Math.PI / 180d;
                if (!outline.Contains((float)Math.Cos(radians) * boss, (float)Math.Sin(radians) * boss, 0.35f))
                    throw new InvalidOperationException("Authored outline excludes boss circulation: " + template.Prefab);
            }

            var floor = new List<RiftFloorTile>();
            var pads = new List<RiftBattlePad>();
            var props = new List<RiftDressing>();
            // Floor tiles sit at odd coordinates, the centres of the 2 metre ground cells. That
            // gives 28 by 28 = 784 tiles, each taking the ground height at its centre.
            for (int z = -27; z <= 27; z += 2)
                for (int x = -27; x <= 27; x += 2)
                    floor.Add(new RiftFloorTile(x, z, ground.HeightAt(x, z), 0f, false));
            // Entry rooms get no battle pads from this block. A boss room first gets one pad at
            // the centre, sized to the largest body.
            if (template.Category != RiftRoomCategory.Entry)
            {
                if (boss > 0)
                {
                    pads.Add(new RiftBattlePad(0, 0, maximumRadius, false, 0f, maximumRadius, false));
                }
                var adjacent = new List<(float X, float Z)>();
                // Pad candidates are even points from -22 to 22, skipping the centre in boss
                // rooms. Each must sit inside the outline by 2.85, and its whole footprint of
                // radius 2.5 must be flat ground at height 0.
                for (int x = -22; x <= 22; x += 2)
                    for (int z = -22; z <= 22; z += 2)
                        if ((x != 0 || z != 0 || boss <= 0) && outline.Contains(x, z, 2.85f)
                            && FootprintIsGround(x, z, 2.5f, 0f))
                            adjacent.Add((x, z));
                // Keeps the 96 candidates nearest the centre, breaking distance ties by z and then
                // x so the selection is repeatable. Pads with |x| or |z| above 8 are marked
                // ranged.
                foreach (var point in adjacent.OrderBy(p => Distance(p.X, p.Z, 0, 0))
                    .ThenBy(p => p.Z).ThenBy(p => p.X).Take(96))
                {
                    pads.Add(new RiftBattlePad(point.X, point.Z, 2.5f,
                        Math.Abs(point.X) > 8f || Math.Abs(point.Z) > 8f, 0f, 2.5f, false));
                }
            }
            // Rooms other than Entry and Guardian get up to two raised ambush pads, in the corner
            // bands where both |x| and |z| are 16 to 24. The scan runs through z and then x in
            // ascending order. The first two points that qualify are kept: at least 0.5 high,
            // inside the outline by 1.15, flat over radius 0.8 at their own height, and 8 or more
            // from any earlier raised pad.
            if (template.Category != RiftRoomCategory.Entry && template.Category != RiftRoomCategory.Guardian)
            {
                int ambushPads = 0;
                foreach (int z in new[] { -24, -22, -20, -18, -16, 16, 18, 20, 22, 24 })
                    foreach (int x in new[] { -24, -22, -20, -18, -16, 16, 18, 20, 22, 24 })
                    {
                        float height = ground.HeightAt(x, z);
                        if (height < 0.5f || ambushPads >= 2 || !outline.Contains(x, z, 1.15f)
                            || pads.Any(p => p.Height > 0f && Distance(x, z, p.X, p.Z) < 8f)
                            || !FootprintIsGround(x, z, 0.8f, height)) continue;
                        pads.Add(new RiftBattlePad(x, z, 0.8f, true, height, 0.8f, false));
                        ambushPads++;
                    }
            }

            // Only natural index 30 has aquatic data. Each mire pool gets two pads, 1.5 either
            // side of its centre on x, resting on the pool bottom. A pool that cannot fit them
            // rejects the room.
            var aquatic = template.NaturalIndex == 30 ? RiftAquaticLayout.Mire : null;
            if (aquatic != null) foreach (var pool in aquatic.Pools)
                foreach (float side in new float[] { -1.5f, 1.5f })
                {
                    float x = pool.X + side, z = pool.Z;
                    if (!outline.Contains(x, z, 1.6f)
                        || !FootprintIsGround(x, z, 1.25f, pool.Bottom))
                        throw new InvalidOperationException("Mire aquatic pad lacks its full supported bottom reserve.");
                    pads.Add(new RiftBattlePad(x, z, 1.25f, false, pool.Bottom, 1.25f, true));
                }

            // Fallback prop sites are the even points from -26 to 26 whose outline clearance
            // exceeds 0.5. The clearance is kept so TryAddProp can filter sites by footprint size.
            var propCandidates = new List<(float X, float Z, float Clearance)>();
            for (int z = -26; z <= 26; z += 2) for (int x = -26; x <= 26; x += 2)
            {
                float clearance = outline.Clearance(x, z);
                if (clearance > 0.5f) propCandidates.Add((x, z, clearance));
            }
            // The brazier prefab cycles with the natural index modulo 3.
            string braziers = template.NaturalIndex % 3 == 0 ? "MountainKit_brazier"
                : (template.NaturalIndex % 3 == 1 ? "CastleKit_brazier" : "piece_groundtorch_blue");
            // Four torches at (±24, ±14) are required. The 6 metre torch spacing in TryAddProp
            // applies between them, so each one must find its own clear site.
            foreach (int side in new[] { -1, 1 })
                foreach (int center in new[] { -1, 1 })
                {
                    if (!TryAddProp(braziers, side * 24, center * 14, RiftDressingKind.Torch, 0f, 1.6f, 0.12f))
                        throw new InvalidOperationException("Authored outline has no fourth clear native fixture: " + template.Prefab);
                }

            foreach (var wall in definition.Walls)
            {
                // Outside Guardian rooms, walls move to 86 percent of their authored position,
                // toward the centre. If the full-length wall fits nowhere, a 2.5 metre piece is
                // tried. Rubble goes 2.2 along the wall's yaw direction and a pillar 1.8 against
                // it, and each of these placements is allowed to fail.
                float arenaPreserve = template.Category == RiftRoomCategory.Guardian ? 1f : 0.86f;
                float wx = wall.X * arenaPreserve, wz = wall.Z * arenaPreserve;
                if (!TryAddProp("Morkhalla_Wall_broken_center",
                    wx, wz, RiftDressingKind.Rubble, wall.Yaw, wall.Length, 0.35f))
                    TryAddProp("Morkhalla_Wall_broken_center",
                        wx, wz, RiftDressingKind.Rubble, wall.Yaw, 2.5f, 0.25f);
                var rad = wall.Yaw * MathF.PI / 180f;
                TryAddProp("Morkhalla_Rubble_mix",
                    wx + (float)Math.Cos(rad) * 2.2f, wz + (float)Math.Sin(rad) * 2.2f, RiftDressingKind.Rubble, wall.Yaw + 38f, 2.7f, 0.4f);
                TryAddProp("Morkhalla_StonePillar_broken_bottom",
                    wx - (float)Math.Cos(rad) * 1.8f, wz - (float)Math.Sin(rad) * 1.8f, RiftDressingKind.Post, wall.Yaw + 17f, 2.1f, 0.3f);
            }
            int added = 0;
            // Dressing follows the mapped landforms, placed at each feature's segment midpoint and
            // pulled 10 percent toward the centre outside Guardian rooms. Raised features get a
            // rock, alternating prefab with the counter's parity, plus rubble offset toward the
            // centre on x. Sunk features get a floor rock offset outward on x. Yaw values derive
            // from the counter and the natural index, so placement is repeatable.
            foreach (var feature in Landforms[template.NaturalIndex].Value)
            {
                float x = (feature.X + feature.EndX) * 0.5f, z = (feature.Z + feature.EndZ) * 0.5f;
                if (template.Category != RiftRoomCategory.Guardian) { x *= 0.9f; z *= 0.9f; }
                if (feature.Height >= 0)
                {
                    TryAddProp(added % 2 == 0 ? "caverock_rockbun" : "Rock_4",
                        x, z, RiftDressingKind.Rock, added * 71 + template.NaturalIndex * 13, 4.2f, 0.65f);
                    TryAddProp("HoleRock_small1",
                        x - Math.Sign(x) * 2.5f, z + Math.Sign(z) * 1.5f, RiftDressingKind.Rubble, added * 49, 2.8f, 0.4f);
                }
                else TryAddProp("caverock_floorsmall",
                    x + Math.Sign(x) * 2.2f, z, RiftDressingKind.Rock, added * 53, 3.5f, 0.4f);
                var style = RiftOutdoorDressing.StyleFor(template.NaturalIndex);
                bool snow = style == RiftOutdoorStyle.Snow, marsh = style == RiftOutdoorStyle.Marsh;
                string plant = snow ? "instanced_forest_groundcover_snow" : (marsh ? "instanced_swamp_ormbunke" : "Bush01");
                TryAddProp(plant, x - Math.Sign(x) * 1.7f, z - Math.Sign(z) * 2.1f, RiftDressingKind.Plant, added * 83, 2.4f, 0.3f);
                TryAddProp(plant, x + Math.Sign(x) * 1.8f, z - Math.Sign(z) * .8f, RiftDressingKind.Plant, added * 31 + 50, 1.8f, .25f);
                // added counts features, not successful props, so Trees is the number of leading
                // features that try a tree. Snow rooms also try a tree on their first feature,
                // even when Trees is 0.
                if (added < definition.Trees || (snow && added == 0))
                {
                    string tree = snow ? "SnowFirTree_small" : (marsh ? "SwampTree2" : "FirTree");
                    TryAddProp(tree, x + Math.Sign(x) * 1.3f, z + Math.Sign(z) * 1.3f, RiftDressingKind.Plant, added * 97 + 20, 6f, 0.7f);
                }
                added++;
            }
            // The identity digest covers a fixed label string, the template, the outline and
            // aquatic content hashes, the ground identity, the boss values and the pack limit. It
            // also covers every tile, prop and pad in list order, so any change in placement order
            // or values yields a new identity.
            string identity = RiftDigest.Compute(writer =>
            {
                writer.Write("native-rift-kit-11-indoor-pilots-solid-ramps"); writer.Write(template.Prefab); writer.Write(template.NaturalIndex);
                writer.Write(RiftNaturalOutline.ContentHash);
                writer.Write(ground.Identity);
                writer.Write(aquatic == null ? "" : RiftAquaticLayout.ContentHash);
                writer.Write(boss); writer.Write(maximumRadius);
                // The encounter pack limit is 8 for Passage rooms and 25 otherwise, matching the
                // value passed to the blueprint below.
                writer.Write(template.Category == RiftRoomCategory.Passage ? 8 : 25);
                foreach (var tile in floor) { writer.Write(tile.X); writer.Write(tile.Z); writer.Write(tile.Height); writer.Write(tile.Slope); writer.Write(tile.Timber); }
                foreach (var prop in props) { writer.Write(prop.Prefab); writer.Write(prop.X); writer.Write(prop.Y); writer.Write(prop.Z); writer.Write(prop.Yaw); writer.Write((int)prop.Kind); writer.Write(prop.Length); }
                foreach (var pad in pads) { writer.Write(pad.X); writer.Write(pad.Z); writer.Write(pad.Radius); writer.Write(pad.Ranged); writer.Write(pad.Height); writer.Write(pad.MaximumBodyRadius); writer.Write(pad.Aquatic); }
            });
            return new RiftRoomBlueprint(template, RiftSocket.None, identity, floor.ToArray(), props.ToArray(), pads.ToArray(), boss, false, false,
                template.Category == RiftRoomCategory.Passage ? 8 : 25, maximumRadius, ground, aquatic);

            // True when every even lattice node within radius + 0.35 of the point, rounded out to
            // whole 2 metre cells, exists in the ground and matches the given height to within
            // 0.0001. For x = 4 and radius 2.5 the reach is 2.85, so x nodes run from 0 to 8: five
            // per axis, 25 in all.
            bool FootprintIsGround(float x, float z, float radius, float height)
            {
                float reach = radius + 0.35f;
                int minX = (int)Math.Floor((x - reach) / 2f) * 2, maxX = (int)Math.Ceiling((x + reach) / 2f) * 2;
                int minZ = (int)Math.Floor((z - reach) / 2f) * 2, maxZ = (int)Math.Ceiling((z + reach) / 2f) * 2;
                for (int cellZ = minZ; cellZ <= maxZ; cellZ += 2)
                    for (int cellX = minX; cellX <= maxX; cellX += 2)
                        if (!ground.Contains(cellX, cellZ) || Math.Abs(ground.HeightAt(cellX, cellZ) - height) > 0.0001f)
                            return false;
                return true;
            }

            // Sinks a prop to the lowest ground found among its centre and eight points at 45
            // degree steps on a circle of half its length. Those points are clamped to the ±28
            // grid, and the result is then lowered by burial.
            float GroundedHeight(float x, float z, float length, float burial)
            {
                float lowest = ground.HeightAt(x, z);
                float half = length * 0.5f;
                for (int step = 0; step < 8; step++)
                {
                    double angle = step * Math.PI / 4d;
                    float sampleX = Math.Max(-28f, Math.Min(28f, x + (float)Math.Cos(angle) * half));
                    float sampleZ = Math.Max(-28f, Math.Min(28f, z + (float)Math.Sin(angle) * half));
                    lowest = Math.Min(lowest, ground.HeightAt(sampleX, sampleZ));
                }
                return lowest - burial;
            }

            // Tries the requested point first when it clears the outline by margin. After that it
            // tries candidate sites with enough clearance, in order of distance. The first site
            // that passes every rule is kept. Returns false when none does, leaving props
            // unchanged.
            bool TryAddProp(string prefab, float x, float z, RiftDressingKind kind, float yaw, float length, float burial = 0.2f)
            {
                float half = length * 0.5f;
                // margin covers the half diagonal of a square whose side is the prop length, plus
                // 0.4. Length 4.2 gives 2.1 * 1.414214 + 0.4 ≈ 3.37.
                float margin = half * 1.414214f + 0.4f;
                var sites = propCandidates.Where(p => p.Clearance >= margin)
                    .OrderBy(p => Distance(x, z, p.X, p.Z))
                    .Select(p => (X: p.X, Z: p.Z)).ToList();
                if (outline.Contains(x, z, margin)) sites.Insert(0, (x, z));
                foreach (var at in sites)
                {
                    // Plants skip any site inside a pool's square half-extent widened by the
                    // margin.
                    if (kind == RiftDressingKind.Plant && aquatic != null && aquatic.Pools.Any(pool =>
                        Math.Abs(at.X - pool.X) < pool.HalfExtent + margin && Math.Abs(at.Z - pool.Z) < pool.HalfExtent + margin)) continue;
                    // Sites within 6 plus half the length of either axis are refused, matching the
                    // flat cross kept in the terrain. A 4.2 metre rock needs |x| and |z| of at
                    // least 8.1.
                    if (Math.Abs(at.X) < 6f + half || Math.Abs(at.Z) < 6f + half) continue;
                    // In boss rooms the site must also clear the boss circle by half the length
                    // plus 1, and by at least 2.
                    if (boss > 0f && Distance(at.X, at.Z, 0f, 0f) < boss + Math.Max(2f, half + 1f)) continue;
                    // Only existing torches are checked here. A new torch must be 6 from each of
                    // them, and any other prop must be half the two lengths plus 0.25 away.
                    // Non-torch props are not spaced from one another.
                    if (props.Any(old => old.Kind == RiftDressingKind.Torch && Distance(at.X, at.Z, old.X, old.Z)
                        < (kind == RiftDressingKind.Torch ? 6f : (old.Length + length) * 0.5f + 0.25f))) continue;
                    var dressing = new RiftDressing(prefab, at.X, GroundedHeight(at.X, at.Z, length, burial), at.Z, yaw, kind, length);
                    // Each dressing is checked against all pads placed so far, so the pads must be
                    // complete before the first call.
                    if (!RiftRoomBlueprints.DressingKeepsEncountersClear(dressing, pads)) continue;
                    props.Add(dressing);
                    return true;
                }
                return false;
            }
        }
    }
}
