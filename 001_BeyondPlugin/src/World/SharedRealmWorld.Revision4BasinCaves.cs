/*
 * Builds a preview basin from layout data: timber and stone buildings, a ring of marble columns,
 * cave tubes with portals and rock-lined walls, a central chamber and props placed in that
 * chamber. Each builder returns a sequence of Action steps, so the caller can spread the work out
 * by running one step at a time. Each first step validates prefabs and sets shared fields (roof
 * profile, gable flag, pole socket, clutter component, slab rock), and later steps read those
 * fields. Several sequences read values that an earlier step assigned, or a loop variable, so the
 * caller must run each yielded action before advancing the enumerator. Every stage appends tokens
 * to _revision4BasinEvidence.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using Beyond.Core;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;

namespace Beyond.Plugin.World
{
    internal sealed partial class SharedRealmWorld : IDisposable
    {
        /// <summary>
        /// Yields a setup step, then the queued steps for each layout building, then the
        /// observatory steps.
        /// </summary>
        private IEnumerable<Action> Revision4BasinArchitecture()
        {
            yield return () =>
            {
                // Any missing native piece throws, which stops the whole sequence before anything
                // is placed.
                foreach (string required in new[] { "woodwall", "wood_floor", "wood_pole2", "wood_roof_45", "stone_wall_2x1", "stone_floor_2x2" })
                    if (PrefabManager.Instance.GetPrefab(required) == null)
                        throw new InvalidOperationException("Basin architecture requires native piece " + required);
                // Fills _revision4BasinRoof, whose Run and Rise go into the evidence string just
                // below.
                if (!_scenery.TryRoof45Profile("wood_roof_45", out _revision4BasinRoof))
                    throw new InvalidOperationException("Required basin roof content could not be prepared; see host log.");
                // Wall bounds must measure 2 by 2 within 0.08, because the placement loops step
                // along a 2-unit grid and stack courses 2 apart.
                if (!_scenery.TryPieceSockets("woodwall", out Bounds wall) || Math.Abs(wall.size.y - 2f) > .08f || Math.Abs(wall.size.x - 2f) > .08f)
                    throw new InvalidOperationException("Native timber wall sockets do not match the authored grid.");
                _revision4BasinEvidence.Append("roof-sockets:").Append(_revision4BasinRoof.Run.ToString("R", CultureInfo.InvariantCulture)).Append(':').Append(_revision4BasinRoof.Rise.ToString("R", CultureInfo.InvariantCulture)).Append('|');
                // Gables are optional. When this is false, the gable loop in the building
                // describer is skipped and the evidence records open timber gables.
                _revision4BasinGables = PrefabManager.Instance.GetPrefab("woodwall_roof_45") != null && _scenery.TryPieceSockets("woodwall_roof_45", out Bounds gable) && Math.Abs(gable.size.x - 2f) < .08f && Math.Abs(gable.size.y - 2f) < .08f;
                if (!_scenery.TryPieceSockets("wood_pole2", out Bounds pole) || Math.Abs(pole.size.y - 2f) > .08f)
                    throw new InvalidOperationException("Native timber tie sockets do not match the authored grid.");
                // Stores the bottom-centre of the pole bounds as the pole's base socket.
                _revision4BasinPoleSocket = new Vector3(pole.center.x, pole.min.y, pole.center.z);
                _revision4BasinEvidence.Append(_revision4BasinGables ? "native-gables|" : "open-timber-gables|");
            };
            foreach (BasinRevision4Building building in BasinRevision4Layout.Buildings)
            {
                Queue<Action> work = null;
                // The describer is handed to _scenery.Plan and the returned queue is drained step
                // by step. work is only assigned when this action runs, so the loop below needs it
                // to have run first.
                yield return () => work = _scenery.Plan(() => Revision4DescribeBasinBuilding(building));
                while (work.Count > 0) yield return work.Dequeue();
            }
            Queue<Action> observatory = null;
            yield return () => observatory = _scenery.Plan(Revision4DescribeBasinObservatory);
            while (observatory.Count > 0) yield return observatory.Dequeue();
        }

        /// <summary>
        /// Turns one layout building into piece placements relative to its floor centre. The
        /// building kind chooses between a stone ring, an open pier and a walled, gabled hall.
        /// </summary>
        private void Revision4DescribeBasinBuilding(BasinRevision4Building b)
        {
            Vector3 c = V(b.Floor);
            Quaternion turn = Quaternion.Euler(0f, b.Yaw, 0f);
            // Picks a variant from 0 to 3 from the floor position. For example, X=10 and Z=4 give
            // 130+68=198, and 198 % 4 = 2.
            int variation = Math.Abs((int)(b.Floor.X * 13 + b.Floor.Z * 17)) % 4;
            // An even variant collapses the +1 side, an odd variant the -1 side; only shipyards
            // use this.
            int collapseSide = variation % 2 == 0 ? 1 : -1;
            bool roofedBuilding = b.Kind == BasinBuildingKind.Civic || b.Kind == BasinBuildingKind.Pier;
            Revision4BasinFloor(b.Width, b.Depth, roofedBuilding);
            if (b.Kind == BasinBuildingKind.WarmRing)
            {
                // The ring sits 0.2 inside half the width. For example, width 12 gives radius 5.8
                // and count max(9, round(18.2)) = 18 segments.
                float radius = b.Width * .5f - .2f;
                int count = Math.Max(9, Mathf.RoundToInt(radius * Mathf.PI));
                for (int i = 0; i < count; i++)
                {
                    // Angles a and n bound one chord of the circle; a wall piece is placed at the
                    // chord midpoint, turned 90 degrees from the chord direction.
                    float a = i * Mathf.PI * 2f / count;
                    float n = (i + 1) * Mathf.PI * 2f / count;
                    Vector3 p = new Vector3(Mathf.Cos(a) * radius, 0f, Mathf.Sin(a) * radius);
                    Vector3 q = new Vector3(Mathf.Cos(n) * radius, 0f, Mathf.Sin(n) * radius);
                    Vector3 mid = (p + q) * .5f;
                    float yaw = Mathf.Atan2(q.x - p.x, q.z - p.z) * Mathf.Rad2Deg + 90f;
                    // The % 5 test comes first, so 20 gives 1 course even though it is also
                    // divisible by 4. Other multiples of 4 give 3 courses, and the rest give 5.
                    int height = (i + variation) % 5 == 0 ? 1 : (i + variation) % 4 == 0 ? 3 : 5;
                    for (int course = 0; course < height; course++)
                        if (i != count / 2 || course >= 3) Revision4PlaceBasinPiece("stone_wall_2x1", mid.x, course, mid.z, yaw);
                }
                // The fire sits at the ring centre, raised 0.86 above the basin origin plus floor
                // position.
                _scenery.Run(() => _scenery.BasinFire(_root.transform, Revision4BasinOrigin + new Vector3(0f, 0.86f, 0f) + c));
                Revision4BasinRubble(b, 5);
            }
            else if (b.Kind == BasinBuildingKind.Pier)
            {
                // Integer halving places poles every 2 units. For example, depth 7 gives z = -3,
                // -1, 1, 3 on both long sides.
                for (int z = -b.Depth / 2; z <= b.Depth / 2; z += 2)
                    foreach (int side in new[] { -1, 1}) Revision4PlaceBasinPiece("wood_pole2", side * b.Width / 2, 0f, z, 0f);
                // The pier roof starts at height 2 and is never collapsed.
                Revision4BasinRoof(b.Width, b.Depth, 2f, false);
            }
            else
            {
                bool collapsed = b.Kind == BasinBuildingKind.Shipyard;
                // Timber halls get 2 courses of 2-unit woodwall (4 high); the rest get 3 courses
                // of 1-unit stone (3 high).
                int courses = roofedBuilding || b.Kind == BasinBuildingKind.Archive ? 2 : 3;
                string wall = roofedBuilding || b.Kind == BasinBuildingKind.Archive ? "woodwall" : "stone_wall_2x1";
                float courseHeight = wall == "woodwall" ? 2 : 1;
                for (int c2 = 0; c2 < courses; c2++)
                {
                    // For width 10, x runs -4, -2, 0, 2, 4. The |x| <= 1 skip leaves a doorway gap
                    // at the centre of each wall. Collapsed buildings also lose upper courses on
                    // the positive half of the collapse side.
                    for (int x = -b.Width / 2 + 1; x < b.Width / 2; x += 2)
                        foreach (int side in new[] { -1, 1 })
                        {
                            if (Math.Abs(x) <= 1 || (collapsed && side == collapseSide && x > 0 && c2 > 0)) continue;
                            Revision4PlaceBasinPiece(wall, x, c2 * courseHeight, side * b.Depth / 2, 0f);
                        }
                    // Same layout for the side walls, rotated 90 degrees and skipping the centre
                    // gap in z.
                    for (int z = -b.Depth / 2 + 1; z < b.Depth / 2; z += 2)
                        foreach (int side in new[] { -1, 1 })
                        {
                            if (Math.Abs(z) <= 1 || (collapsed && side == collapseSide && z > 0 && c2 > 0)) continue;
                            Revision4PlaceBasinPiece(wall, side * b.Width / 2, c2 * courseHeight, z, 90f);
                        }
                }
                foreach (int side in new[] { -1, 1 })
                    for (int z = -b.Depth / 2 + 1; z < b.Depth / 2; z += 2)
                    {
                        // Collapsed buildings keep one pole level plus a shorter "wood_pole" on
                        // top; intact ones stack two.
                        for (int level = 0; level < (collapsed ? 1 : 2); level++)
                            Revision4PlaceBasinPiece("wood_pole2", side * b.Width / 2, level * 2, z, 0f);
                        if (collapsed) Revision4PlaceBasinPiece("wood_pole", side * b.Width / 2, 2f, z, 0f);
                    }
                Revision4BasinRoof(b.Width, b.Depth, courses * courseHeight, collapsed);
                float roofBase = courses * courseHeight;
                float run = b.Width / 2f;
                // A 45-degree roof rises as far as it runs. For example, width 10 and roof base 4
                // put the ridge at 9.
                float by = roofBase + run;
                // Ridge and eave beams sit 0.14 below the roof surface, every 2 units along the
                // depth. Collapsed buildings drop those beyond z = 0.
                for (int z = -b.Depth / 2; z < b.Depth / 2; z += 2)
                {
                    if (collapsed && z > 0) continue;
                    Revision4BasinRidge(0f, by - .14f, z, Vector3.forward);
                    Revision4BasinRidge(-b.Width / 2f, roofBase - .14f, z, Vector3.forward);
                    Revision4BasinRidge(b.Width / 2f, roofBase - .14f, z, Vector3.forward);
                }
                foreach (int side in new[] { -1, 1 })
                {
                    // Collapsed buildings build no front or back frame on the positive end.
                    if (collapsed && side > 0) continue;
                    for (int x = -b.Width / 2; x < b.Width / 2; x += 2) Revision4BasinRidge(x, roofBase - .18f, side * b.Depth / 2f, Vector3.right);
                    foreach (int x in new[] { -1, 1 })
                    {
                        // Poles at x = ±1 frame the doorway gap left by the wall loops.
                        Revision4PlaceBasinPiece("wood_pole2", x, 0f, side * b.Depth / 2f, 0f);
                        Revision4PlaceBasinPiece("wood_pole", x, 2f, side * b.Depth / 2f, 0f);
                    }
                    Revision4BasinRidge(-1f, 3f, side * b.Depth / 2f, Vector3.right);
                    if (_revision4BasinGables)
                        for (int z = 0; z < b.Width / 4; z++)
                        {
                            float run45 = b.Width / 2f - z * 2;
                            Revision4PlaceBasinPiece("woodwall_roof_45", -run45 + 1f, roofBase + z * 2, side * b.Depth / 2f, 0f);
                            Revision4PlaceBasinPiece("woodwall_roof_45", run45 - 1f, roofBase + z * 2, side * b.Depth / 2f, 180f);
                            for (int x = (int)-run45 + 3; x < run45 - 1f; x += 2) Revision4PlaceBasinPiece("woodwall", x, roofBase + z * 2, side * b.Depth / 2f, 0f);
                        }
                }
                // Intact buildings get two loot chests beside the doorway. Each chest has a stone
                // piece 1.15 below floor level and one unit outside the front wall.
                if (!collapsed)
                    foreach (int x in new[] { -1, 1 })
                    {
                        _scenery.Run(() => _scenery.PlaceLootChest(_root.transform, Revision4BasinHull(x, -b.Depth / 2f)));
                        Revision4PlaceBasinPiece("stone_wall_2x1", x, -1.15f, -b.Depth / 2f - 1f, 0f);
                    }
                if (collapsed) Revision4BasinRubble(b, 8);
            }
            // Districts 0 and 2 get a pipe near the front-left corner, except for warm rings.
            if ((b.District == 0 || b.District == 2) && b.Kind != BasinBuildingKind.WarmRing)
            {
                Vector3 pipe = Revision4BasinHull(-b.Width / 2f + .6f, 0f, -b.Depth / 2f + .8f);
                _scenery.Run(() => _scenery.PlacePipe(_root.transform, pipe + new Vector3(0f, .12f, 0f), new Vector3(0f, .12f, 1f)));
            }
            _revision4BasinEvidence.Append("building:").Append(b.District).Append(':').Append((int)b.Kind).Append('|');
        }

        /// <summary>
        /// Rubble is seeded from district, width and depth, so the same building always gets the
        /// same rocks, and buildings with equal values share a layout.
        /// </summary>
        private void Revision4BasinRubble(BasinRevision4Building b, int count)
        {
            var random = new System.Random(b.District * 731 + b.Width * 17 + b.Depth * 43);
            for (int i = 0; i < count; i++)
            {
                // Rocks land 0.6 to 2.6 beyond the +x wall and 1 to 4 past the floor centre in z.
                float x = b.Floor.X + b.Width * .5f + .6f + (float)random.NextDouble() * 2.0f;
                float z = b.Floor.Z + 1f + (float)random.NextDouble() * 3f;
                float length = .45f + (float)random.NextDouble() * .8f;
                float yaw = (float)random.NextDouble() * 360f;
                // The height callback gets world coordinates and subtracts the origin before
                // sampling basin height.
                _scenery.Run(() => _scenery.PlaceLandscape(_root.transform, "Rock_3", Revision4BasinOrigin + new Vector3(x, 0f, z), length, yaw, Vector3.up, false, .2f, (px, pz) => Revision4BasinOrigin.y + Revision4BasinHeight(px - Revision4BasinOrigin.x, pz - Revision4BasinOrigin.z), false, false, null, false, 0f));
            }
        }

        private void Revision4DescribeBasinObservatory()
        {
            // Prefers column_3 and falls back to column_2. If neither exists, it throws instead of
            // substituting other blocks.
            string native = PrefabManager.Instance.GetPrefab("blackmarble_column_3") != null ? "blackmarble_column_3" : "blackmarble_column_2";
            if (PrefabManager.Instance.GetPrefab(native) == null) throw new InvalidOperationException("Native round marble column source unavailable; summit blocks are not an accepted alternative.");
            Vector3 c = V(BasinRevision4Layout.Districts[7].Center);
            // Eight fixed, unevenly spaced angles on a 9.5-unit circle around district 7.
            float[] angles = { 8f, 43f, 81f, 127f, 163f, 211f, 254f, 303f };
            for (int i = 0; i < angles.Length; i++)
            {
                float a = angles[i] * Mathf.Deg2Rad;
                float x = c.x + Mathf.Cos(a) * 9.5f, z = c.z + Mathf.Sin(a) * 9.5f;
                string piece = (i == 2 || i == 5) && PrefabManager.Instance.GetPrefab("blackmarble_column_1") != null ? "blackmarble_column_1" : native;
                _revision4BasinEvidence.Append(piece).Append('|');
                // Indices 2 and 5 are short stubs at 1.4. Indices 0, 3 and 6 reach 4.3, and the
                // rest reach 3.6.
                float height = i == 2 || i == 5 ? 1.4f : (i % 3 == 0 ? 4.3f : 3.6f);
                float yaw = angles[i];
                _scenery.Run(() => _scenery.PlaceLandscape(_root.transform, piece, Revision4BasinOrigin + new Vector3(x, 0f, z), height, yaw, Vector3.up, false, .18f, (px, pz) => Revision4BasinOrigin.y + Revision4BasinHeight(px - Revision4BasinOrigin.x, pz - Revision4BasinOrigin.z), false, true, null, false, 0f));
            }
            _revision4BasinEvidence.Append("observatory:round-native-columns2:").Append(native).Append('|');
        }
        /// <summary>
        /// Yields a setup step, then for each cave path its tube segments, portal and rock
        /// perimeter, and finally the chamber and its props.
        /// </summary>
        private IEnumerable<Action> Revision4BasinCaves()
        {
            yield return () =>
            {
                _revision4BasinCaveClutter = _root.AddComponent<PreviewClutter>();
                // Clutter stays visible to 160 units and ignores the vegetation quality setting.
                _revision4BasinCaveClutter.MaxDistance = 160f;
                _revision4BasinCaveClutter.RespectVegetationQuality = false;
                // The debris mesh and native matrix set here are read later when rock-perimeter
                // fragments are built.
                _scenery.LandscapeDebris(out _showcaseDebris, out _, out _showcaseDebrisNative);
                if (PrefabManager.Instance.GetPrefab("rock4_coast") != null)
                {
                    Bounds candidate = _scenery.LandscapeBounds("rock4_coast", 14f);
                    // rock4_coast is used only if it is flat at scale 14: height below 60% of its
                    // larger horizontal side and both horizontal sides over 6. Otherwise the slab
                    // rock keeps its current value.
                    if (candidate.size.y < Math.Max(candidate.size.x, candidate.size.z) * .6f && Math.Min(candidate.size.x, candidate.size.z) > 6f)
                        _revision4BasinSlabRock = "rock4_coast";
                }
                _revision4BasinEvidence.Append("slab-perimeter:").Append(_revision4BasinSlabRock).Append('|');
                BeyondPlugin.Instance?.LoggerForWorld("Basin rock-built cave roof source: " + _revision4BasinSlabRock + "; hidden closed backing retained.");
            };
            // Increments per path to give each portal trigger a unique id.
            int route = 0;
            foreach (RealmPoint[] path in BasinRevision4Layout.Caves)
            {
                // Cumulative path length. For example, stations 10 apart give segment 1 the range
                // 0..10 and segment 2 the range 10..20; these drive profile ripples and u
                // coordinates.
                float run = 0f;
                for (int i = 1; i < path.Length; i++)
                {
                    Vector3 a = V(path[i - 1]);
                    Vector3 b = V(path[i]);
                    Vector3 sideA = Revision4BasinCaveSide(path, i - 1);
                    Vector3 sideB = Revision4BasinCaveSide(path, i);
                    float from = run;
                    run += Vector3.Distance(a, b);
                    float to = run;
                    // Only the first segment gets the mouth caps and terrain apron.
                    bool mouthSegment = i == 1;
                    yield return () => Revision4BasinCaveTube(a, b, sideA, sideB, from, to, mouthSegment);
                }
                Vector3 mouth = V(path[0]);
                // Needs at least two stations; the heading is flattened so the portal stands
                // upright.
                Vector3 direction = V(path[1]) - mouth;
                direction.y = 0f;
                direction.Normalize();
                foreach (var portal in Revision4BasinCavePortal(mouth, direction, route++)) yield return portal;
                foreach (var rock in Revision4BasinRockPerimeter(path)) yield return rock;
            }
            yield return Revision4BasinCaveChamber;
            foreach (var scenery in Revision4BasinChamberScenery()) yield return scenery;
        }

        /// <summary>
        /// Lines one cave path with stacked side rocks, roof slabs and floor fragments. All
        /// fragments collect in one list that the last step gives to the clutter component, so that
        /// step must run after the pocket steps.
        /// </summary>
        private IEnumerable<Action> Revision4BasinRockPerimeter(RealmPoint[] path)
        {
            var fragments = new List<Matrix4x4>();
            // Seeded from the first station, and shared by every section of this path.
            var random = new System.Random(((int)path[0].X * 137) + ((int)path[0].Z * 317));
            foreach (BasinRevision4RockSection section in BasinRevision4CaveRockPlan.Create(path))
            {
                Vector3 center = V(section.Center);
                Vector3 side = new Vector3(section.SideX, 0f, section.SideZ);
                Vector3 chamber = V(BasinRevision4Layout.Districts[5].Center);
                // Sections within 22 of the chamber centre are skipped; the chamber mesh there has
                // a radius of about 23.
                if (new Vector2(center.x - chamber.x, center.z - chamber.z).magnitude < 22f) continue;
                foreach (int sign in new[] { -1, 1 })
                {
                    Vector3 point = center + side * (sign * (sign < 0 ? section.LeftOffset : section.RightOffset));
                    string source = section.Style == 1 ? "Rock_3" : "Rock_4";
                    float rotation = section.Yaw + sign * 9;
                    yield return () =>
                    {
                        float pieceHeight = _scenery.LandscapeBounds(source, section.Span).size.y;
                        // Stacks enough pieces to reach about 5.7 at 70% overlap, clamped to
                        // between 1 and 3. For example, height 2 gives ceil(5.7/1.4) = 5, clamped
                        // to 3, and height 10 gives 1.
                        int levels = Math.Min(3, Math.Max(1, (int)Math.Ceiling(5.7f / Math.Max(1f, pieceHeight * .7f))));
                        for (int level = 0; level < levels; level++)
                            _scenery.PlaceLandscape(_root.transform, source, Revision4BasinOrigin + point, section.Span, rotation + level * (section.Style == 3 ? 31 : 17), Vector3.up, false, .8f, (x, z) => { BasinRevision4Layout.CaveDistance(x - Revision4BasinOrigin.x, z - Revision4BasinOrigin.z, out float d); return Revision4BasinOrigin.y + d + level * pieceHeight * .7f; }, false, false, null, false, 0f);
                        _revision4BasinObjects += levels;
                    };
                }

                // Style 2 gets two wide slabs offset -2.5 and +3; other styles get one slab
                // widened by 2.6.
                int pieces = section.Style == 2 ? 2 : 1;
                for (int i = 0; i < pieces; i++)
                {
                    Vector3 point = center + side * (pieces == 2 ? (i == 0 ? -2.5f : 3f) : (section.Style == 3 ? 1.4f : -.7f));
                    float span = pieces == 2 ? 11.5f : section.Span + 2.6f;
                    float yaw = section.Yaw + (i == 0 ? 23 : -37);
                    string source = section.Style == 3 ? "Rock_4" : _revision4BasinSlabRock;
                    yield return () => Revision4PlaceCaveSlab(source, point, span, yaw);
                }
                Vector3 pocket = center;
                yield return () =>
                {
                    // Scatters 20 fragments on alternating sides, 4.5 to 6.5 out and ±2.5 along
                    // the path. Points without a finite floor are dropped. Draws come from the
                    // shared random, so the layout depends on the steps running in order.
                    for (int k = 0; k < 20; k++)
                    {
                        Vector3 local = pocket + side * (((k % 2 == 0) ? -1f : 1f) * (4.5f + (float)random.NextDouble() * 2f)) + new Vector3(-side.z, 0f, side.x) * ((float)random.NextDouble() * 5f - 2.5f);
                        float floor = BasinRevision4Layout.CaveFloorHeight(local.x, local.z);
                        if (!float.IsFinite(floor)) continue;
                        float length = .14f + (float)random.NextDouble() * .32f;
                        // Sinks each fragment by a quarter of its length into the floor.
                        local.y = floor - length * .25f;
                        fragments.Add(Matrix4x4.TRS(Revision4BasinOrigin + local, Quaternion.Euler(0f, k * 137, 0f), new Vector3(length, length * .45f, length)) * _showcaseDebrisNative);
                    }
                };
            }
            // The clutter batch is centred on the path's middle station.
            yield return () => _revision4BasinCaveClutter.Add(_showcaseDebris, _showcaseMaterials[6], 0, fragments, Revision4BasinOrigin + V(path[path.Length / 2]));
        }

        /// <summary>
        /// Lifts a rock so it forms a roof slab above the cave floor at a fixed height.
        /// </summary>
        private void Revision4PlaceCaveSlab(string source, Vector3 floor, float requested, float yaw)
        {
            // Vertical size at scale 1; the requested span is capped so the scaled height stays
            // within 6.8.
            float width = _scenery.LandscapeBounds(source, 1f).size.y;
            float scale = Math.Min(requested, 6.8f / Math.Max(.1f, width));
            float height = width * scale;
            // For example, unit height 2 and request 8 give scale 3.4, height 6.8 and bottom
            // min(7.8, 6.4) = 6.4. The flat callback then sets the base 7.0 above the floor.
            float bottom = Math.Min(7.8f, 13.2f - height);
            _scenery.PlaceLandscape(_root.transform, source, Revision4BasinOrigin + floor, scale, yaw, Vector3.up, false, .6f, (_, _) => Revision4BasinOrigin.y + floor.y + bottom + .6f, false, false, null, false, 0f);
            _revision4BasinObjects++;
        }
        /// <summary>
        /// Places eight props around the chamber at fixed radii and angles, skipping points without
        /// a finite floor. At run time it also skips missing prefabs, strips colliders and records
        /// each placed node.
        /// </summary>
        private IEnumerable<Action> Revision4BasinChamberScenery()
        {
            Vector3 c = V(BasinRevision4Layout.Districts[5].Center);
            string[] runes = { "troll_totempole", "spool_small", "kitchen_sink", "tallpinestump_log", "vinebush", "octopus", "bucket_full", "Rock_8" };
            float[] runeRadii = { 11.2f, 12.2f, 13.0f, 11.8f, 12.7f, 11.0f, 12.2f, 12.8f };
            float[] runeYaws = { 17f, 45f, 79f, 112f, 151f, 188f, 224f, 259f };
            for (int i = 0; i < runes.Length; i++)
            {
                float a = runeYaws[i] * Mathf.Deg2Rad;
                Vector3 p = c + new Vector3(Mathf.Cos(a) * runeRadii[i], 0f, Mathf.Sin(a) * runeRadii[i]);
                float floor = BasinRevision4Layout.CaveFloorHeight(p.x, p.z);
                if (!float.IsFinite(floor)) continue;
                yield return () =>
                {
                    // i is the shared loop variable, so this step reads the right index only if it
                    // runs before the iterator moves on.
                    var prefab = PrefabManager.Instance.GetPrefab(runes[i]);
                    if (prefab == null) return;
                    // The effect sits 0.55 above the floor at the prop position, indexed by i out
                    // of eight.
                    Revision4BasinEffect(p + new Vector3(0f, floor + .55f, 0f), c, of: runes.Length, mode: 3, id: i);
                    var rune = UnityEngine.Object.Instantiate(prefab, Revision4BasinOrigin + p + new Vector3(0f, floor, 0f), Quaternion.Euler(0f, runeYaws[i], 0f), _root.transform);
                    rune.name = "BasinPreviewRune_" + runes[i]; _revision4RuneNodes.Add(rune);
                    foreach (var collider in rune.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.Destroy(collider);
                    _revision4BasinObjects++;
                };
            }
        }
        #region Revision4 geometry algorithms
        /// <summary>
        /// Flattens the layout's side vector for one station. Its length scales the profile width.
        /// </summary>
        private static Vector3 Revision4BasinCaveSide(RealmPoint[] path, int i)
        {
            var pair = BasinRevision4Layout.CaveSide(path, i);
            return new Vector3(pair.X, 0f, pair.Z);
        }
        /// <summary>
        /// Returns station 0..16 of the cave cross-section as (sideways, up). The outer shell is
        /// 2.8 wider, and its end stations drop 2 below floor.
        /// </summary>
        private static Vector2 Revision4CaveProfile(int index, float run, bool outer)
        {
            float offset = outer ? 2.8f : 0f;
            if (index == 0) return new Vector2(-8.6f - offset, outer ? -2f : 0f);
            if (index == 16) return new Vector2(8.6f + offset, outer ? -2f : 0f);
            // Stations 1 to 15 sweep an arch from angle 0 to π. For example, station 8 is the
            // crown at about 9 high; station 1 springs at about -7.6 sideways and 2.5 high.
            float angle = (index - 1f) / 14f * Mathf.PI;
            float halfWidth = 7.6f + Mathf.Sin(run * .07f) * .45f + offset;
            float side = -Mathf.Cos(angle) * halfWidth;
            float height = 2.5f + Mathf.Sin(angle) * (6.5f + Mathf.Sin(run * .041f) * .8f + offset);
            // The ripple is multiplied by sin(angle), so it vanishes at both springings and peaks
            // at the crown.
            height += Mathf.Sin(angle * 5f + run * .1f) * Mathf.Sin(angle) * .27f;
            return new Vector2(side, height);
        }

        /// <summary>A smooth, closed 17-station pass per certified cave path.</summary>
        private void Revision4BasinCaveTube(Vector3 a, Vector3 b, Vector3 sideA, Vector3 sideB, float from, float to, bool mouthSegment)
        {
            Vector3 Point(Vector3 center, Vector3 side, int index, float run, bool outer)
            {
                Vector2 profile = Revision4CaveProfile(index, run, outer);
                // Profile x is divided by 8.6, so the side vector gives the displacement at the
                // 8.6 floor edge.
                return center + side * (profile.x / 8.6f) + Vector3.up * profile.y;
            }
            Vector2 UV(Vector3 point) { return new Vector2(point.x, point.z) / 14f; }
            var builder = new BasinMeshBuilder();
            Vector3 chamber = V(BasinRevision4Layout.Districts[5].Center);
            Vector3 mid = (a + b) * .5f;
            // Near the chamber only strip 16→0, the flat floor, is built, leaving the walls open
            // where the tube meets the chamber.
            bool attachedToChamber = new Vector2(mid.x - chamber.x, mid.z - chamber.z).magnitude < 21f;
            for (int i = 0; i < 17; i++)
            {
                int j = (i + 1) % 17;
                if (attachedToChamber && i != 16) continue;
                // u follows path length every 18 units and v steps 0.12 per station. The floor
                // strip uses world-planar UVs instead.
                Vector2 uvA = new Vector2(from / 18f, i * .12f), uvB = new Vector2(to / 18f, i * .12f), uvC = new Vector2(to / 18f, (i + 1) * .12f), uvD = new Vector2(from / 18f, (i + 1) * .12f);
                if (i == 16)
                {
                    uvA = UV(Point(a, sideA, i, from, false)); uvB = UV(Point(b, sideB, i, to, false)); uvC = UV(Point(b, sideB, j, to, false)); uvD = UV(Point(a, sideA, j, from, false));
                }
                builder.Quad(Point(a, sideA, i, from, false), Point(b, sideB, i, to, false), Point(b, sideB, j, to, false), Point(a, sideA, j, from, false), uvA, uvB, uvC, uvD, true);
                // The outer shell has reversed winding so it faces outward.
                builder.Quad(Point(a, sideA, j, from, true), Point(b, sideB, j, to, true), Point(b, sideB, i, to, true), Point(a, sideA, i, from, true), uvD, uvC, uvB, uvA, true);
                // Caps the gap between inner and outer shells at the tube's start.
                if (mouthSegment) builder.Quad(Point(a, sideA, i, from, false), Point(a, sideA, j, from, false), Point(a, sideA, j, from, true), Point(a, sideA, i, from, true), uvA, uvD, uvC, uvB, true);
            }
            if (mouthSegment)
            {
                Vector3 heading = b - a; heading.y = 0f; heading.Normalize();
                // lower and upper are the two floor-edge stations (0 and 16). The apron runs 3
                // units back from them down to terrain height.
                Vector3 lower = a - sideA, upper = a + sideA;
                Vector3 floorOuter = lower - heading * 3f, roofOuter = upper - heading * 3f;
                floorOuter.y = Revision4BasinHeight(floorOuter.x, floorOuter.z); roofOuter.y = Revision4BasinHeight(roofOuter.x, roofOuter.z);
                builder.Quad(floorOuter, lower, upper, roofOuter, Vector2.zero, Vector2.up, Vector2.one, Vector2.right, true);
            }
            ObjectMesh("continuous arched cave", builder.Build("Basin organic cave shell"), _showcaseMaterials[6], true);
        }

        /// <summary>
        /// Yields a portal step (trigger, signs, fences, flanking stone pieces) and then a caution
        /// plaque facing back out of the cave.
        /// </summary>
        private IEnumerable<Action> Revision4BasinCavePortal(Vector3 mouth, Vector3 direction, int id)
        {
            yield return () =>
            {
                Vector3 side = new Vector3(-direction.z, 0f, direction.x);
                Vector3 center = mouth + direction * .18f;
                // The trigger is 13 wide, 10.2 high and 0.36 deep, set 0.18 inside the mouth and
                // facing along the route.
                Revision4BasinTrigger($"BasinCave{id}", center, new Vector3(13f, 10.2f, .36f), Quaternion.LookRotation(direction, Vector3.up), RealmPointKind.Return, "Follow the cave to its fertile heart");
                float sideTurn = Mathf.Atan2(side.x, side.z) * Mathf.Rad2Deg;
                // Sign offsets are in world axes, not along the mouth's side vector.
                Revision4BasinWarning(center + new Vector3(-1.9f, 1.05f, 0f), "Cave route: fertile heart");
                Revision4BasinWarning(center + new Vector3(1.9f, 1.05f, 0f), "Cave route: fertile heart");
                Revision4BasinWarning(center + new Vector3(-.72f, 1.25f, -.04f), "Cave route: fertile heart", sideTurn);
                Revision4BasinWarning(center + new Vector3(.72f, 1.25f, -.04f), "Cave route: fertile heart", sideTurn);
                Revision4PlaceBasinPiece("fence_wood", center.x - side.x * 1.6f, center.y + 1f, center.z - side.z * 1.6f, sideTurn);
                Revision4PlaceBasinPiece("fence_wood", center.x + side.x * 1.6f, center.y + 1f, center.z + side.z * 1.6f, sideTurn);
                // Stone pieces stand 9.5 to either side, 1.8 inside the mouth.
                Revision4PlaceBasinPiece("stone_wall_1x1", mouth.x + direction.x * 1.8f - side.x * 9.5f, mouth.y + 1f, mouth.z + direction.z * 1.8f - side.z * 9.5f, sideTurn);
                Revision4PlaceBasinPiece("stone_wall_1x1", mouth.x + direction.x * 1.8f + side.x * 9.5f, mouth.y + 1f, mouth.z + direction.z * 1.8f + side.z * 9.5f, sideTurn);
                Revision4BasinPlaque(center + new Vector3(-2.7f, 1.55f, .08f), "WARNING");
                Revision4BasinPlaque(center + new Vector3(2.7f, 1.55f, .08f), "WARNING");
            };
            yield return () => Revision4BasinPlaque(mouth + direction * 2.15f, "CAUTION — RUNOFF INTO UNSPRING WELL", Quaternion.LookRotation(-direction));
        }

        /// <summary>
        /// Builds the chamber as 64 sectors around district 5. Each sector has a floor wedge, a
        /// ceiling wedge rising from a rim at 7 to an apex at 11, and a wall only where no tunnel
        /// arrives.
        /// </summary>
        private void Revision4BasinCaveChamber()
        {
            // The radius wobbles between 21 and 25 around 23.
            float R(float t) { return 23f + Mathf.Sin(t * 3f) * 1.2f + Mathf.Cos(t * 5f) * .8f; }
            // Sits 0.04 lower than the district centre.
            Vector3 c = V(BasinRevision4Layout.Districts[5].Center); c.y -= .04f;
            var b = new BasinMeshBuilder();
            for (int i = 0; i < 64; i++)
            {
                float a0 = i * Mathf.PI * 2f / 64f, a1 = (i + 1) * Mathf.PI * 2f / 64f;
                Vector3 p0 = c + new Vector3(Mathf.Cos(a0) * R(a0), 0f, Mathf.Sin(a0) * R(a0));
                Vector3 p1 = c + new Vector3(Mathf.Cos(a1) * R(a1), 0f, Mathf.Sin(a1) * R(a1));
                b.Triangle(c, p0, p1, Vector2.zero, new Vector2(p0.x, p0.z) / 18f, new Vector2(p1.x, p1.z) / 18f, true);
                Vector3 roof = c + Vector3.up * 11f, t0 = p0 + Vector3.up * 7f, t1 = p1 + Vector3.up * 7f;
                // Winding is reversed from the floor so the ceiling faces down.
                b.Triangle(roof, t1, t0, new Vector2(.5f, .5f), new Vector2(p1.x, p1.z) / 18f, new Vector2(p0.x, p0.z) / 18f, true);
                Vector3 mid = (p0 + p1) * .5f;
                // Walls are left out where a cave path lies within 10 of the sector midpoint,
                // opening the chamber to the tunnels.
                if (BasinRevision4Layout.CaveDistance(mid.x, mid.z, out float d) > 10f) b.Quad(p0, p1, t1, t0, Vector2.zero, Vector2.right, new Vector2(1f, .6f), new Vector2(0f, .6f), true);
            }
            ObjectMesh("irregular connected cave chamber", b.Build("Basin arched chamber"), _showcaseMaterials[6], true);
        }
        #endregion
    }
}
