/*
 * Generates the fifth basin layout's buildings, ring of observatory columns, cave tunnels, cave
 * chamber and ground cover. Buildings and the observatory are placed by direct calls, either
 * through Revision5PlacePiece or through lambdas handed to _scenery.Run. Caves and cover are
 * instead returned as lazy sequences of Actions, and their first actions fill shared fields that
 * later actions read: the cave clutter component, the slab rock choice, the debris mesh, the reed
 * and grass lists, and the litter materials. Those sequences therefore have to be run in the order
 * they are yielded. Throughout, _revision5BasinObjects counts placed objects, and
 * _revision5BasinEvidence collects pipe-terminated tags describing what was chosen.
 */
using Beyond.Core;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Beyond.Plugin.World;

internal sealed partial class SharedRealmWorld
{
    /// <summary>
    /// Lays out one building in its own local frame. A cloister gets a round stone ring with a
    /// doorway. A bathhouse gets poles and a loft. Every other kind gets rectangular walls, poles,
    /// a pitched roof and, if the flag is set, gables; a Ruin is the same shell with one side
    /// knocked down and rubble added. Districts 0 and 2 also get a chimney, except for cloisters.
    /// </summary>
    void Revision5DescribeBasinBuilding(BasinRevision5Building b)
    {
        Vector3 c = V(b.Floor);
        Quaternion turn = Quaternion.Euler(0f, b.Yaw, 0f);
        // Derives a 0–3 variation from the floor position, truncating before Abs. For example,
        // X=10 and Z=3 give 130+51=181, and 181%4=1.
        int variation = Math.Abs((int)(b.Floor.X * 13f + b.Floor.Z * 17f)) % 4;
        // Even variations collapse the +1 side and odd variations the −1 side, so neighbouring
        // ruins do not all fall the same way.
        int collapseSide = variation % 2 == 0 ? 1 : -1;
        bool timber = b.Kind is BasinBuildingKind.LongHouse or BasinBuildingKind.Bathhouse;
        Revision5DescribeBasinFloor(b.Width, b.Depth, timber);
        if (b.Kind == BasinBuildingKind.Cloister)
        {
            // The ring sits 0.2 inside half the width. There are at least 9 segments, otherwise
            // about radius×π: a width of 12 gives radius 5.8 and 18 segments.
            float ringRadius = b.Width * 0.5f - 0.2f;
            int segments = Math.Max(9, Mathf.RoundToInt(ringRadius * Mathf.PI));
            for (int segment = 0; segment < segments; segment++)
            {
                float start = segment * Mathf.PI * 2f / segments;
                float end = (segment + 1) * Mathf.PI * 2f / segments;
                Vector3 first = new Vector3(Mathf.Cos(start) * ringRadius, 0f, Mathf.Sin(start) * ringRadius);
                Vector3 second = new Vector3(Mathf.Cos(end) * ringRadius, 0f, Mathf.Sin(end) * ringRadius);
                Vector3 middle = (first + second) * 0.5f;
                // The wall yaw comes from the chord direction plus 90°, so each wall piece faces
                // along the ring.
                float settlementEntrance = Mathf.Atan2(second.x - first.x, second.z - first.z) * Mathf.Rad2Deg + 90f;
                // The divisible-by-5 test is checked first, so 0, 5, 10 and 20 all get 1 row.
                // Multiples of 4 that are not multiples of 5 get 3 rows, and the rest get 5. With
                // variation 1, segment 4 gets 1 row, segment 7 gets 3 and segment 0 gets 5.
                int height = (segment + variation) % 5 == 0 ? 1
                    : (segment + variation) % 4 == 0 ? 3
                    : 5;
                for (int row = 0; row < height; row++)
                {
                    // The segment halfway round loses its bottom three rows, which leaves a
                    // doorway in the ring.
                    if (segment == segments / 2 && row < 3)
                    {
                        continue;
                    }
                    Revision5PlacePiece("stone_wall_2x1", middle.x, row, middle.z, settlementEntrance);
                }
            }
            _scenery.Run(Revision5MonasticInterior);

            Revision5BasinRubble(b, 5);
        }
        else if (b.Kind == BasinBuildingKind.Bathhouse)
        {
            // Width and Depth divide as integers here, so odd sizes round toward zero. Poles stand
            // every 2 units along both long sides.
            for (int z = -b.Depth / 2; z <= b.Depth / 2; z += 2)
            {
                foreach (int side in new[] { -1, 1 })
                {
                    Revision5PlacePiece("wood_pole2", side * b.Width / 2, 0f, z, 0f);
                }
            }
            Revision5DescribeBasinHerbLoft(b.Width, b.Depth, 2f, false);
        }
        else
        {
            bool collapsed = b.Kind == BasinBuildingKind.Ruin;
            // Only LongHouse reaches this branch as timber, because Bathhouse is handled above.
            // Timber and camps use 2 rows of wood walls, each rising 2; stone uses 3 rows, each
            // rising 1. So the eaves come out at 4 or 3.
            int height = timber || b.Kind == BasinBuildingKind.Camp ? 2 : 3;
            string wall = timber || b.Kind == BasinBuildingKind.Camp ? "woodwall" : "stone_wall_2x1";
            float rise = wall == "woodwall" ? 2 : 1;
            for (int row = 0; row < height; row++)
            {
                for (int along = -b.Width / 2 + 1; along < b.Width / 2; along += 2)
                {
                    foreach (int side in new[] { -1, 1 })
                    {
                        // The span |offset| ≤ 1 at the middle of every wall is left empty, which
                        // gives each of the four walls an opening.
                        if (Math.Abs(along) <= 1)
                        {
                            continue;
                        }
                        // On a ruin, the upper rows are dropped on the positive half of the
                        // collapse side. The bottom row always stays as a footing.
                        if (collapsed && side == collapseSide && along > 0 && row > 0)
                        {
                            continue;
                        }
                        Revision5PlacePiece(wall, along, row * rise, side * b.Depth / 2, 0f);
                    }
                }
                for (int across = -b.Depth / 2 + 1; across < b.Depth / 2; across += 2)
                {
                    foreach (int side in new[] { -1, 1 })
                    {
                        if (Math.Abs(across) <= 1)
                        {
                            continue;
                        }
                        if (collapsed && side == collapseSide && across > 0 && row > 0)
                        {
                            continue;
                        }
                        // Side walls are turned 90° because they run along Z.
                        Revision5PlacePiece(wall, side * b.Width / 2, row * rise, across, 90f);
                    }
                }
            }
            foreach (int side in new[] { -1, 1 })
            {
                for (int across = -b.Depth / 2 + 1; across < b.Depth / 2; across += 2)
                {
                    // A collapsed building keeps one storey of tall poles, topped by a short pole
                    // at height 2, in place of a second full storey.
                    int floors = collapsed ? 1 : 2;
                    for (int storey = 0; storey < floors; storey++)
                    {
                        Revision5PlacePiece("wood_pole2", side * b.Width / 2, storey * 2, across, 0f);
                    }
                    if (collapsed)
                    {
                        Revision5PlacePiece("wood_pole", side * b.Width / 2, 2f, across, 0f);
                    }
                }
            }
            Revision5DescribeBasinHerbLoft(b.Width, b.Depth, height * rise, collapsed);
            float eaves = height * rise;
            // The ridge rises half the width above the eaves, which gives a 45° pitch. For
            // example, width 8 with stone walls gives eaves 3 and ridge 7.
            float ridge = eaves + b.Width / 2f;
            for (int along = -b.Depth / 2; along < b.Depth / 2; along += 2)
            {
                // For ruins only the roof strips at along ≤ 0 are laid, so the back half of the
                // roof is open.
                if (!collapsed || along <= 0)
                {
                    // The 0.14 drop lowers the roof planes slightly below the nominal eave and
                    // ridge heights.
                    Revision5RoofPlane(0f, ridge - 0.14f, along, Vector3.forward);
                    Revision5RoofPlane(-b.Width / 2f, eaves - 0.14f, along, Vector3.forward);
                    Revision5RoofPlane(b.Width / 2f, eaves - 0.14f, along, Vector3.forward);
                }
            }
            foreach (int side in new[] { -1, 1 })
            {
                // A ruin keeps only the negative-Z end, so that end has its eave strip, its end
                // poles and, when the flag is set, its gable.
                if (collapsed && side > 0)
                {
                    continue;
                }
                for (int along = -b.Width / 2; along < b.Width / 2; along += 2)
                {
                    Revision5RoofPlane(along, eaves - 0.18f, side * b.Depth / 2f, Vector3.right);
                }
                foreach (int end in new[] { -1, 1 })
                {
                    Revision5PlacePiece("wood_pole2", end, 0f, side * b.Depth / 2f, 0f);
                    Revision5PlacePiece("wood_pole", end, 2f, side * b.Depth / 2f, 0f);
                }
                Revision5RoofPlane(-1f, 3f, side * b.Depth / 2f, Vector3.right);
                if (_revision5BasinGables)
                {
                    // The gable steps up in 2-unit levels, with Width/4 levels. For width 8, level
                    // 0 (span 4) puts sloped pieces at −3 and 3 and fills −1 and 1 with wall.
                    // Level 1 (span 2) puts sloped pieces at ±1 and has no fill.
                    for (int level = 0; level < b.Width / 4; level++)
                    {
                        float span = b.Width / 2f - level * 2;
                        Revision5PlacePiece("woodwall_roof_45", -span + 1f, eaves + level * 2, side * b.Depth / 2f, 0f);
                        Revision5PlacePiece("woodwall_roof_45", span - 1f, eaves + level * 2, side * b.Depth / 2f, 180f);
                        for (int along = (int)-span + 3; along < span - 1f; along += 2)
                        {
                            Revision5PlacePiece("woodwall", along, eaves + level * 2, side * b.Depth / 2f, 0f);
                        }
                    }
                }
            }

            if (!collapsed)
            {
                // Intact buildings get a pair of entrance steps 1 unit in front of the −Z wall,
                // sunk 1.15 below the floor. The weathered half wall adds an evidence tag only
                // when its placement reports success, while the stone step is always placed.
                foreach (int side in new[] { -1, 1 })
                {
                    _scenery.Run(() =>
                    {
                        if (Revision5PlaceWeatheredBuildingPiece("wood_wall_half", new Vector3(side, -1.15f, -b.Depth / 2f - 1f), 0f))
                        {
                            _revision5BasinEvidence.Append("native-existing:wood_wall_half|");
                        }
                    });
                    Revision5PlacePiece("stone_wall_2x1", side, -1.15f, -b.Depth / 2f - 1f, 0f);
                }
            }
            if (collapsed)
            {
                Revision5BasinRubble(b, 8);
            }
        }
        // Districts 0 and 2 get a chimney at the back-left corner, 0.6 and 0.8 in from the walls.
        // The corner is converted to basin coordinates before the lambda.
        if (b.District is 0 or 2 && b.Kind != BasinBuildingKind.Cloister)
        {
            Vector3 chimney = Revision5BasinWorld(-b.Width / 2f + 0.6f, 0f, -b.Depth / 2f + 0.8f);
            _scenery.Run(() =>
            {
                // The prefab is looked up when the lambda runs, and stone_tower is used when
                // stone_chimney is missing.
                string piece = Jotunn.Managers.PrefabManager.Instance.GetPrefab("stone_chimney") != null ? "stone_chimney" : "stone_tower";
                // The position callback ignores the local offset and puts the piece 0.1 above the
                // terrain height sampled at the chimney's basin position.
                _revision5BasinObjects += Revision5PlacePiece(piece, 0f, 0f, 0f, 0f, Vector3.one,
                    local => new Vector3(chimney.x, Revision5BasinHeight(chimney.x, chimney.z) + 0.1f, chimney.z));
            });
        }
        // Every building records its district and numeric kind, whatever its branch.
        _revision5BasinEvidence.Append("building:").Append(b.District).Append(':').Append((int)b.Kind).Append('|');
    }

    /// <summary>
    /// Scatters count small Rock_3 stones in a patch starting just past the building's +X edge. All
    /// random values are drawn before each Run lambda is created, so the layout does not depend on
    /// when the lambdas execute.
    /// </summary>
    void Revision5BasinRubble(BasinRevision5Building b, int count)
    {
        // The seed depends only on district, width and depth, so two buildings sharing those
        // values get identical rubble offsets relative to their floors.
        System.Random random = new(b.District * 731 + b.Width * 17 + b.Depth * 43);
        for (int i = 0; i < count; i++)
        {
            // X lies 0.6 to 2.6 beyond the +X wall, and Z lies 1 to 4 past the floor centre.
            float x = b.Floor.X + b.Width * 0.5f + 0.6f + (float)random.NextDouble() * 2f, z = b.Floor.Z + 1f + (float)random.NextDouble() * 3f;
            var length = .45f + (float)random.NextDouble() * .8f;
            var yaw = (float)random.NextDouble() * 360f;
            _scenery.Run(() =>
            {
                // The height callback receives basin world coordinates and subtracts the origin to
                // sample the local terrain height.
                _scenery.PlaceLandscape(_root.transform, "Rock_3", Revision5BasinOrigin + new Vector3(x, 0f, z), length, yaw, Vector3.up, false, .2f,
                    (px, pz) => Revision5BasinOrigin.y + Revision5BasinHeight(px - Revision5BasinOrigin.x, pz - Revision5BasinOrigin.z), false, false);
            });
        }
    }

    /// <summary>
    /// Places eight black marble columns on a 9.5-unit circle around district 7's centre, at uneven
    /// angles, each turned by its own angle. Entries 2 and 5 are short 1.4 stubs, using column_1
    /// when it exists. The rest stand 4.3 at entries 0, 3 and 6 and 3.6 at entries 1, 4 and 7.
    /// </summary>
    void Revision5DescribeBasinObservatory()
    {
        string source = Jotunn.Managers.PrefabManager.Instance.GetPrefab("blackmarble_column_3") != null ? "blackmarble_column_3" : "blackmarble_column_2";
        // The exception fires only when both column_3 and column_2 are missing, because source
        // falls back to column_2 first.
        if (Jotunn.Managers.PrefabManager.Instance.GetPrefab(source) == null)
        {
            throw new InvalidOperationException("Native round marble column source unavailable; summit blocks are not an accepted alternative.");
        }
        Vector3 center = V(BasinRevision5Layout.Districts[7].Center);
        float[] degrees = { 8f, 43f, 81f, 127f, 163f, 211f, 254f, 303f };
        for (int i = 0; i < degrees.Length; i++)
        {
            float a = degrees[i] * Mathf.Deg2Rad;
            float x = center.x + Mathf.Cos(a) * 9.5f, z = center.z + Mathf.Sin(a) * 9.5f;
            string piece = i is 2 or 5
                && Jotunn.Managers.PrefabManager.Instance.GetPrefab("blackmarble_column_1") != null ? "blackmarble_column_1" : source;
            _revision5BasinEvidence.Append(piece).Append('|');
            // The 1.4 stub height applies to entries 2 and 5 even when column_1 is unavailable and
            // the taller source is used.
            float height = i is 2 or 5 ? 1.4f : i % 3 == 0 ? 4.3f : 3.6f;
            var yaw = degrees[i];
            _scenery.Run(() =>
            {
                _scenery.PlaceLandscape(_root.transform, piece, Revision5BasinOrigin + new Vector3(x, 0f, z), height, yaw, Vector3.up, false, .18f,
                    (px, pz) => Revision5BasinOrigin.y + Revision5BasinHeight(px - Revision5BasinOrigin.x, pz - Revision5BasinOrigin.z), false, true);
            });
        }
        _revision5BasinEvidence.Append("observatory:round-native-columns2:").Append(source).Append('|');
    }

    /// <summary>
    /// Yields the cave build as separate Actions. Setup comes first, then, for each cave route, its
    /// tube segments, mouth portal and rock perimeter, and finally the central chamber and its
    /// scenery. Each path needs at least two points, because path[1] sets the mouth direction.
    /// </summary>
    IEnumerable<Action> Revision5BasinCaves()
    {
        yield return () =>
        {
            // This clutter component receives the chip fragments that Revision5BasinRockPerimeter
            // adds in its last action, so this action must run before those.
            _revision5BasinCaveClutter = _root.AddComponent<PreviewClutter>();
            _revision5BasinCaveClutter.MaxDistance = 160f;
            _revision5BasinCaveClutter.RespectVegetationQuality = false;
            _scenery.LandscapeDebris(out _showcaseDebris, out _, out _showcaseDebrisNative);
            if (Jotunn.Managers.PrefabManager.Instance.GetPrefab("rock4_coast") != null)
            {
                Bounds slab = _scenery.LandscapeBounds("rock4_coast", 14f);
                // rock4_coast replaces the current slab rock only if, at scale 14, it is flatter
                // than 0.6 of its widest side and more than 6 wide both ways. Otherwise the
                // existing _revision5BasinSlabRock stays.
                if (slab.size.y < Math.Max(slab.size.x, slab.size.z) * .6f && Math.Min(slab.size.x, slab.size.z) > 6f)
                {
                    _revision5BasinSlabRock = "rock4_coast";
                }
            }
            _revision5BasinEvidence.Append("slab-perimeter:").Append(_revision5BasinSlabRock).Append('|');
            BeyondPlugin.Instance?.LoggerForWorld("Basin rock-built cave roof source: " + _revision5BasinSlabRock + "; hidden closed backing retained.");
        };

        int route = 0;
        foreach (RealmPoint[] path in BasinRevision5Layout.Caves)
        {
            // run accumulates distance along the route, so each segment's end distance equals the
            // next segment's start. This keeps the profile wobble continuous across joints.
            float run = 0f;
            for (int i = 1; i < path.Length; i++)
            {
                Vector3 a = V(path[i - 1]), b = V(path[i]);
                Vector3 sideA = Revision5BasinCaveSide(path, i - 1);
                Vector3 sideB = Revision5BasinCaveSide(path, i);
                // These locals are declared inside the loop, so every lambda keeps its own
                // endpoints and distances. Only the first segment is treated as the mouth.
                float from = run; run += Vector3.Distance(a, b); float to = run; bool mouthSegment = i == 1;
                yield return () => Revision5BasinCaveTube(a, b, sideA, sideB, from, to, mouthSegment);
            }
            Vector3 mouth = V(path[0]);
            Vector3 direction = V(path[1]) - mouth;
            // The mouth direction is flattened to the horizontal before normalising, so slope does
            // not tilt the portal.
            direction.y = 0f;
            direction.Normalize();
            int id = route++;
            foreach (Action portal in Revision5BasinCavePortal(mouth, direction, id))
            {
                yield return portal;
            }
            foreach (Action rock in Revision5BasinRockPerimeter(path))
            {
                yield return rock;
            }
        }
        // The chamber mesh and its scenery come after all routes.
        yield return Revision5BasinCaveChamber;
        foreach (Action decoration in Revision5BasinChamberScenery())
        {
            yield return decoration;
        }
    }

    /// <summary>
    /// Builds one route's outer rock shell as Actions. Each section contributes two stacked edge
    /// rocks, one or two roof slabs and a pass of scattered chips. One final action hands all the
    /// collected chips to the cave clutter.
    /// </summary>
    IEnumerable<Action> Revision5BasinRockPerimeter(RealmPoint[] path)
    {
        // Every chip action fills this one list, so the last yielded action must run after all of
        // them.
        var fragments = new List<Matrix4x4>();
        // The seed comes from the route's start point. This random is consumed inside the chip
        // lambdas, so chip placement depends on the order those actions run in.
        var random = new System.Random((int)path[0].X * 137 + (int)path[0].Z * 317);
        foreach (BasinRevision5RockSection section in BasinRevision5CaveRockPlan.Create(path))
        {
            Vector3 center = V(section.Center);
            Vector3 side = new Vector3(section.SideX, 0f, section.SideZ);
            // Sections within 22 of district 5's centre are skipped, because the chamber there
            // provides its own walls.
            if (new Vector2(center.x - V(BasinRevision5Layout.Districts[5].Center).x, center.z - V(BasinRevision5Layout.Districts[5].Center).z).magnitude < 22f)
            {
                continue;
            }
            foreach (int edge in new[] { -1, 1 })
            {
                Vector3 local = center + side * (edge * (edge < 0 ? section.LeftOffset : section.RightOffset));
                string source = section.Style == 1 ? "Rock_3" : "Rock_4";
                float rotation = section.Yaw + edge * 9;
                yield return () =>
                {
                    float height = _scenery.LandscapeBounds(source, section.Span).size.y;
                    // The number of courses is the ceiling of 5.7 over 70% of the rock height,
                    // clamped to 1–3. Height 3 gives 5.7/2.1 → 3 courses, and height 10 gives
                    // 5.7/7 → 1.
                    int courses = Math.Min(3, Math.Max(1, (int)Math.Ceiling(5.7f / Math.Max(1f, height * .7f))));
                    for (int row = 0; row < courses; row++)
                    {
                        _scenery.PlaceLandscape(_root.transform, source, Revision5BasinOrigin + local, section.Span,
                            rotation + row * (section.Style == 3 ? 31 : 17), Vector3.up, false, .8f,
                            (x, z) =>
                            {
                                BasinRevision5Layout.CaveDistance(x - Revision5BasinOrigin.x, z - Revision5BasinOrigin.z, out float floorHeight);
                                // Each course sits on the cave floor height plus row × 70% of the
                                // rock height, so the courses overlap.
                                return Revision5BasinOrigin.y + floorHeight + row * height * .7f;
                            });
                    }
                    _revision5BasinObjects += courses;
                };
            }
            // Style 2 gets two 11.5-scale slabs, offset −2.5 and +3 across the cave. Other styles
            // get one slab at span+2.6, offset 1.4 for style 3 and −0.7 otherwise.
            int pieces = section.Style == 2 ? 2 : 1;
            for (int i = 0; i < pieces; i++)
            {
                Vector3 slab = center + side * (pieces == 2 ? (i == 0 ? -2.5f : 3f) : section.Style == 3 ? 1.4f : -.7f);
                float span = pieces == 2 ? 11.5f : section.Span + 2.6f, yaw = section.Yaw + (i == 0 ? 23 : -37);
                // _revision5BasinSlabRock is read when the iterator reaches this line. If the
                // yielded actions are collected before any run, it is read before the setup action
                // can change it.
                string source = section.Style == 3 ? "Rock_4" : _revision5BasinSlabRock;
                yield return () => Revision5PlaceCaveSlab(source, slab, span, yaw);
            }
            Vector3 pocket = center;
            // Displaced grey chips around the arch are single close-range
            // fragments; they do not become another broad terrain skin.
            yield return () =>
            {
                for (int i = 0; i < 20; i++)
                {
                    // Chips alternate sides, 4.5 to 6.5 out from the centre line, with up to ±2.5
                    // of jitter along the route.
                    Vector3 local = pocket + side * ((i % 2 == 0 ? -1 : 1) * (4.5f + (float)random.NextDouble() * 2f))
                        + new Vector3(-side.z, 0f, side.x) * ((float)random.NextDouble() * 5f - 2.5f);
                    float height = BasinRevision5Layout.CaveFloorHeight(local.x, local.z);
                    // Spots where the cave floor height is not finite get no chip.
                    if (!float.IsFinite(height))
                    {
                        continue;
                    }
                    float size = .14f + (float)random.NextDouble() * .32f;
                    // Chips are 0.14 to 0.46 wide, flattened to 45% height and sunk a quarter of
                    // their size into the floor.
                    local.y = height - size * .25f;
                    fragments.Add(Matrix4x4.TRS(Revision5BasinOrigin + local,
                        Quaternion.Euler(0f, i * 137, 0f), new Vector3(size, size * .45f, size)) * _showcaseDebrisNative);
                }
            };
        }
        // Registers every chip with material 6, anchored at the middle point of the path.
        yield return () => _revision5BasinCaveClutter.Add(_showcaseDebris, _showcaseMaterials[6], 0, fragments, Revision5BasinOrigin + V(path[path.Length / 2]));
    }

    /// <summary>
    /// Places one roof slab using the requested value as its scale factor. The factor is capped so
    /// the slab is never thicker than 6.8, and the slab is placed at a fixed height above floor.y
    /// instead of following the terrain.
    /// </summary>
    void Revision5PlaceCaveSlab(string source, Vector3 floor, float requested, float yaw)
    {
        var bounds = _scenery.LandscapeBounds(source, 1f);
        // For example, a rock 2 tall asked for scale 11.5 is capped at 6.8/2 = 3.4, so its
        // thickness is 6.8. The 0.1 floor on the height keeps the division finite.
        var factor = Math.Min(requested, 6.8f / Math.Max(.1f, bounds.size.y));
        var thickness = bounds.size.y * factor;
        // bottom = min(7.8, 13.2 − thickness), so thick slabs stay below 13.2 and thin slabs sit
        // at 7.8. With thickness 6.8, bottom is 6.4 and the callback returns 7.0 above floor.y.
        var bottom = Math.Min(7.8f, 13.2f - thickness);
        _scenery.PlaceLandscape(_root.transform, source, Revision5BasinOrigin + floor, factor, yaw, Vector3.up, false, .6f,
            (_, _) => Revision5BasinOrigin.y + floor.y + bottom + .6f);
        _revision5BasinObjects++;
    }

    /// <summary>
    /// Converts the layout's horizontal side offset at point i into a flat vector. Its length later
    /// stands for the 8.6 floor half-width.
    /// </summary>
    static Vector3 Revision5BasinCaveSide(RealmPoint[] path, int i)
    {
        (float horizontal, float vertical) = BasinRevision5Layout.CaveSide(path, i);
        return new Vector3(horizontal, 0f, vertical);
    }

    /// <summary>
    /// Returns point index 0–16 of the arch cross-section as (sideways, up). Indices 0 and 16 are
    /// the floor corners at ±8.6, and indices 1–15 form a half arch. The outer shell grows by 2.8,
    /// and its floor corners drop by 2.
    /// </summary>
    static Vector2 Revision5CaveProfile(int index, float run, bool outer)
    {
        float grow = outer ? 2.8f : 0f;
        if (index == 0)
        {
            return new Vector2(-8.6f - grow, outer ? -2f : 0f);
        }
        if (index == 16)
        {
            return new Vector2(8.6f + grow, outer ? -2f : 0f);
        }
        // Index 1 maps to angle 0 and index 15 to π. At index 8 the inner point is near the centre
        // line, about 9 up: 2.5 + 6.5, plus the run-based wobble of up to ±0.8.
        float angle = (index - 1) / 14f * Mathf.PI;
        float radius = 7.6f + Mathf.Sin(run * .07f) * .45f + grow;
        float horizontal = -Mathf.Cos(angle) * radius;
        float vertical = 2.5f + Mathf.Sin(angle) * (6.5f + Mathf.Sin(run * .041f) * .8f + grow);
        // This adds a ripple of up to 0.27 that fades to zero at the arch feet, where sin(angle)
        // is 0.
        vertical += Mathf.Sin(angle * 5f + run * .1f) * Mathf.Sin(angle) * .27f;
        return new Vector2(horizontal, vertical);
    }

    /// <summary>
    /// Builds the mesh for one tube segment between points a and b. Each of the 17 strips gets an
    /// inner quad and an outer quad with opposite winding. The mouth segment also gets an end cap
    /// and a ground plug.
    /// </summary>
    void Revision5BasinCaveTube(Vector3 a, Vector3 b, Vector3 sideA, Vector3 sideB, float from, float to, bool mouthSegment)
    {
        Vector3 Point(Vector3 center, Vector3 side, int index, float run, bool outer)
        {
            Vector2 profile = Revision5CaveProfile(index, run, outer);
            // The profile's sideways value is divided by 8.6, so the floor corners land exactly at
            // ±side. The vertical value is used unchanged.
            return center + side * (profile.x / 8.6f) + Vector3.up * profile.y;
        }
        Vector2 UV(Vector3 point) => new Vector2(point.x, point.z) / 14f;
        var builder = new BasinMeshBuilder();
        Vector3 representativeCenter = V(BasinRevision5Layout.Districts[5].Center);
        Vector3 segmentCenter = (a + b) * .5f;
        // Segments whose midpoint lies within 21 of district 5's centre keep only the floor strip,
        // which opens them into the chamber.
        bool inRepresentativeCore = new Vector2(segmentCenter.x - representativeCenter.x, segmentCenter.z - representativeCenter.z).magnitude < 21f;
        for (int i = 0; i < 17; i++)
        {
            // Strip 16 wraps from index 16 back to 0, so it spans the floor between the two
            // corners.
            int next = (i + 1) % 17;
            if (inRepresentativeCore && i != 16)
            {
                continue;
            }
            // Arch strips are textured by distance along the route, divided by 18, and by the
            // strip index × 0.12 around the arch.
            Vector2 a0 = new Vector2(from / 18f, i * .12f), b0 = new Vector2(to / 18f, i * .12f);
            Vector2 b1 = new Vector2(to / 18f, (i + 1) * .12f), a1 = new Vector2(from / 18f, (i + 1) * .12f);
            // The floor strip uses planar XZ mapping divided by 14 instead, so it tiles like
            // ground.
            if (i == 16)
            {
                a0 = UV(Point(a, sideA, i, from, false));
                b0 = UV(Point(b, sideB, i, to, false));
                b1 = UV(Point(b, sideB, next, to, false));
                a1 = UV(Point(a, sideA, next, from, false));
            }
            builder.Quad(Point(a, sideA, i, from, false), Point(b, sideB, i, to, false), Point(b, sideB, next, to, false), Point(a, sideA, next, from, false), a0, b0, b1, a1);
            builder.Quad(Point(a, sideA, next, from, true), Point(b, sideB, next, to, true), Point(b, sideB, i, to, true), Point(a, sideA, i, from, true), a1, b1, b0, a0);
            if (mouthSegment)
            {
                // At the mouth, a ring quad joins the inner and outer shells at a, closing the gap
                // between them.
                builder.Quad(Point(a, sideA, i, from, false), Point(a, sideA, next, from, false), Point(a, sideA, next, from, true), Point(a, sideA, i, from, true), a0, a1, b1, b0);
            }
        }

        if (mouthSegment)
        {
            Vector3 inward = b - a;
            inward.y = 0f;
            inward.Normalize();
            // A small closed threshold plug that follows the local ground.
            Vector3 outerLeft = a - sideA;
            Vector3 outerRight = a + sideA;
            // The plug extends 3 units outward from the floor corners. Its outer edge is snapped
            // to terrain height, so the floor ramps down to the ground.
            Vector3 plugLeft = outerLeft - inward * 3f;
            Vector3 plugRight = outerRight - inward * 3f;
            plugLeft.y = Revision5BasinHeight(plugLeft.x, plugLeft.z);
            plugRight.y = Revision5BasinHeight(plugRight.x, plugRight.z);
            builder.Quad(plugLeft, outerLeft, outerRight, plugRight, Vector2.zero, Vector2.up, Vector2.one, Vector2.right);
        }

        ObjectMesh("continuous arched cave", builder.Build("Basin organic cave shell"), _showcaseMaterials[6], true);
    }

    /// <summary>
    /// Builds the central chamber around district 5 from 64 wedges. Each wedge has a floor
    /// triangle, a ceiling triangle from an 11-high crown down to a 7-high rim, and a wall quad
    /// wherever no tunnel reaches the rim. The ceiling uses reversed winding relative to the floor.
    /// </summary>
    void Revision5BasinCaveChamber()
    {
        // The radius wobbles around 23, between roughly 21 and 25, with the angle.
        float R(float t) => 23f + Mathf.Sin(t * 3f) * 1.2f + Mathf.Cos(t * 5f) * .8f;
        Vector3 anchor = V(BasinRevision5Layout.Districts[5].Center);
        // The floor is lowered by 0.04.
        anchor.y -= .04f;
        var builder = new BasinMeshBuilder();
        for (int i = 0; i < 64; i++)
        {
            float a = i * Mathf.PI * 2f / 64f, b = (i + 1) * Mathf.PI * 2f / 64f;
            Vector3 p0 = anchor + new Vector3(Mathf.Cos(a) * R(a), 0f, Mathf.Sin(a) * R(a));
            Vector3 p1 = anchor + new Vector3(Mathf.Cos(b) * R(b), 0f, Mathf.Sin(b) * R(b));
            builder.Triangle(anchor, p0, p1, Vector2.zero, new Vector2(p0.x, p0.z) / 18f, new Vector2(p1.x, p1.z) / 18f);
            Vector3 crown = anchor + Vector3.up * 11f;
            Vector3 slabFloor = p0 + Vector3.up * 7f, slabSecond = p1 + Vector3.up * 7f;
            builder.Triangle(crown, slabSecond, slabFloor, new Vector2(.5f, .5f), new Vector2(p1.x, p1.z) / 18f, new Vector2(p0.x, p0.z) / 18f);
            // Fill arch triangles whose chord midpoint is still inside the
            // native wall; only the actual lined cave is open air.
            Vector3 chord = (p0 + p1) * .5f;
            if (BasinRevision5Layout.CaveDistance(chord.x, chord.z, out _) > 10f)
            {
                builder.Quad(p0, p1, slabSecond, slabFloor, Vector2.zero, Vector2.right, new Vector2(1f, .6f), new Vector2(0f, .6f));
            }
        }
        ObjectMesh("irregular connected cave chamber", builder.Build("Basin arched chamber"), _showcaseMaterials[6], true);
    }

    /// <summary>
    /// Yields the ground-cover build. One action loads the debris mesh, one picks a supported reed
    /// clutter, six fill grass families and litter materials, and the rest handle one 8×8 cell
    /// each.
    /// </summary>
    IEnumerable<Action> Revision5BasinCover()
    {
        yield return () => _scenery.LandscapeDebris(out _showcaseDebris, out _, out _showcaseDebrisNative);
        yield return () =>
        {
            foreach (ClutterSystem.Clutter clutter in ClutterSystem.instance.m_clutter)
            {
                if (!clutter.m_enabled || !clutter.m_instanced || clutter.m_prefab == null
                    || clutter.m_prefab.name.IndexOf("reed", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    continue;
                }
                InstanceRenderer renderer = clutter.m_prefab.GetComponent<InstanceRenderer>();
                if (renderer?.m_mesh == null || renderer.m_material == null)
                {
                    continue;
                }
                // The shader-support test is skipped when the graphics device is Null, so a
                // headless run still accepts the first reed.
                if (SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null && !renderer.m_material.shader.isSupported)
                {
                    continue;
                }
                _revision5BasinReeds = clutter;
                _revision5BasinEvidence.Append("shore-reeds:").Append(clutter.m_prefab.name).Append('|');
                break;
            }
            BeyondPlugin.Instance?.LoggerForWorld("Basin shore reeds: " + (_revision5BasinReeds?.m_prefab.name ?? "no supported native reed clutter; wetland understorey retained"));
        };

        for (int family = 0; family < 6; family++)
        {
            int id = family;
            yield return () =>
            {
                _showcaseGrass[id] = new List<ClutterSystem.Clutter>();
                // Family 3 maps to Biome.None. Family 4 is skipped in the loop below, so its list
                // always stays empty.
                var biome = id switch
                {
                    0 => Heightmap.Biome.BlackForest,
                    1 => Heightmap.Biome.Swamp,
                    2 => Heightmap.Biome.Plains,
                    4 => Heightmap.Biome.Mountain,
                    5 => Heightmap.Biome.AshLands,
                    _ => Heightmap.Biome.None
                };
                foreach (ClutterSystem.Clutter source in ClutterSystem.instance.m_clutter)
                {
                    // Only enabled, instanced clutter whose biome mask overlaps the family's biome
                    // is considered.
                    if (id == 4 || !source.m_enabled || !source.m_instanced || (source.m_biome & biome) == 0 || source.m_prefab == null)
                    {
                        continue;
                    }
                    var renderer = source.m_prefab.GetComponent<InstanceRenderer>();
                    if (renderer?.m_mesh == null || renderer.m_material == null)
                    {
                        continue;
                    }
                    if (SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null && !renderer.m_material.shader.isSupported)
                    {
                        continue;
                    }
                    // In the swamp family, reeds go to the front and the list is trimmed back to
                    // 3. The scan does not stop at 3 for this family, so a later reed can still
                    // claim the first slot.
                    if (id == 1 && source.m_prefab.name.IndexOf("reed", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        // Preserve existing shortlist while inserting the
                        // native tall wetland reed into the qualified set.
                        _showcaseGrass[id].Insert(0, source);
                    }
                    else if (_showcaseGrass[id].Count < 3)
                    {
                        _showcaseGrass[id].Add(source);
                    }
                    if (_showcaseGrass[id].Count > 3)
                    {
                        _showcaseGrass[id].RemoveAt(3);
                    }
                    // Every qualifying source is logged, including ones not kept in the list.
                    _revision5BasinEvidence.Append(source.m_prefab.name).Append(':').Append(renderer.m_mesh.name).Append('|');
                    if (id != 1 && _showcaseGrass[id].Count == 3)
                    {
                        break;
                    }
                }

                // Family id's litter material clones showcase material id×2, so indices 0 to 10
                // must exist. Instancing is enabled on the clone.
                var material = new Material(_showcaseMaterials[id * 2])
                {
                    name = "Beyond basin litter " + id,
                    enableInstancing = true
                };
                _showcaseDebrisMaterials[id] = material;
                _materials.Add(material);
            };
        }

        // 52×52 cells of 8 units cover −208 to 208 on both axes, giving 2704 actions. x and z are
        // copied per iteration so each lambda keeps its own cell.
        for (int xp = -208; xp < 208; xp += 8)
        {
            for (int zp = -208; zp < 208; zp += 8)
            {
                int x = xp, z = zp;
                yield return () => Revision5BasinCoverCell(x, z);
            }
        }
    }
}
