/*
 * Builds the basin's scenery as deferred work: each enumerator yields Action closures that a
 * caller runs one at a time, and each action places rocks, mesh shells, instanced clutter or
 * lights offset by Revision3BasinOrigin. The caves are made by sweeping a 17-point arched
 * cross-section between path points, plus a round chamber at the center of district 5. Perimeter
 * rocks and tube walls are left out near that center. Several closures share captured lists,
 * random generators and flags, so their actions must run in the order they were yielded. The
 * shared counter _revision3BasinObjects grows as the actions run.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Beyond.Plugin.World
{
    internal sealed partial class SharedRealmWorld
    {
        /// <summary>
        /// Walks the polyline and places up to 28 evenly spaced stations. For each station outside
        /// the chamber it yields two stacked rock walls, a roof slab and a scatter of floor
        /// fragments. A last action then registers every fragment as one clutter batch. The
        /// fragments list and the random generator are shared by all the closures.
        /// </summary>
        private IEnumerable<Action> Revision3BasinRockPerimeter(Beyond.Core.RealmPoint[] path)
        {
            var length = 0f;
            for (var index = 1; index < path.Length; index++) length += Vector3.Distance(V(path[index - 1]), V(path[index]));
            // Spacing is at least 6. A path of length 280 gives 10, so the 28 stations span the
            // whole path. A path of length 100 gives 6 rather than about 3.57, so stations run out
            // at the path end after roughly 17.
            var interval = Math.Max(6f, length / 28f);
            var next = 0f;
            var run = 0f;
            var section = 0;
            var fragments = new List<Matrix4x4>();
            // The seed comes from the first point's truncated X and Z, so a given path always
            // produces the same fragment layout.
            var random = new System.Random((int)path[0].X * 137 + (int)path[0].Z * 317);
            for (var index = 1; index < path.Length; index++)
            {
                var start = V(path[index - 1]);
                var end = V(path[index]);
                var delta = end - start;
                var segment = delta.magnitude;
                // next is the station's distance along the whole path and run is the distance at
                // the start of this segment. The loop places every station that falls inside this
                // segment, until 28 have been placed in total.
                while (next <= run + segment && section < 28)
                {
                    // This is the station's position within the segment. For example, run 12,
                    // segment 8 and next 18 give 0.75.
                    var fraction = Mathf.Clamp01((next - run) / segment);
                    var center = Vector3.Lerp(start, end, fraction);
                    // The counters advance before the district test, so a station skipped near the
                    // chamber still uses one of the 28 slots.
                    next += interval;
                    section++;
                    var district = V(Beyond.Core.BasinRevision3Layout.Districts[5].Center);
                    if (new Vector2(center.x - district.x, center.z - district.z).magnitude < 22f) continue;
                    // side is the horizontal perpendicular to the segment. yaw is the segment
                    // heading in degrees, measured from +Z because Atan2 is called with (x, z).
                    var side = Vector3.Cross(Vector3.up, delta).normalized;
                    var yaw = Mathf.Atan2(delta.x, delta.z) * Mathf.Rad2Deg;
                    foreach (var sign in new[] {-1, 1})
                    {
                        // The walls sit 8.6 units to either side of the center line, the same
                        // half-width as the floor ends of Revision3CaveProfile. The two sides are
                        // turned 11 degrees in opposite directions.
                        var anchor = center + side * sign * 8.6f;
                        var rotation = yaw + sign * 11f;
                        yield return () =>
                        {
                            var height = _scenery.LandscapeBounds("Rock_4", 10.5f).size.y;
                            // Layer count is ceil(5.7 / max(1, 0.72·height)), clamped to 1..3. A
                            // rock height of 4 gives ceil(5.7 / 2.88) = 2 layers. A height of 1
                            // gives ceil(5.7) = 6, which is clamped to 3.
                            var layers = Math.Min(3, Math.Max(1, (int)Math.Ceiling(5.7f / Math.Max(1f, height * .72f))));
                            for (var row = 0; row < layers; row++)
                            {
                                // Each row turns a further 17 degrees and rises 72% of the rock
                                // height above the wall height that CaveDistance returns.
                                // Coordinates are converted back to basin-local before that
                                // lookup.
                                _scenery.PlaceLandscape(_root.transform, "Rock_4", Revision3BasinOrigin + anchor, 10.5f,
                                    rotation + row * 17, Vector3.up, false, .65f, (x, z) => { Beyond.Core.BasinRevision3Layout.CaveDistance(x - Revision3BasinOrigin.x, z - Revision3BasinOrigin.z, out var wall); return Revision3BasinOrigin.y + wall + row * height * .72f; }, false);
                            }
                            _revision3BasinObjects += layers;
                        };
                    }
                    // The roof slab is centered over the station and lifted 5.8 units. Its yaw
                    // alternates between +5 and −7 degrees with station parity.
                    var ceiling = center;
                    var roofYaw = yaw + (section % 2 == 0 ? 5f : -7f);
                    yield return () =>
                    {
                        _scenery.PlaceLandscape(_root.transform, _revision3BasinSlabRock, Revision3BasinOrigin + ceiling,
                            14f, roofYaw, Vector3.up, false, .6f,
                            (x, z) => Revision3BasinOrigin.y + ceiling.y + 5.8f);
                        _revision3BasinObjects++;
                    };
                    var pocket = center;
                    yield return () =>
                    {
                        // There are 20 attempts per station. They alternate sides, sit 4.5 to 6.5
                        // units off the center line and fall within ±2.5 units along the segment.
                        // The shared random generator makes the result depend on the order the
                        // actions run.
                        for (var item = 0; item < 20; item++)
                        {
                            var offset = (item % 2 == 0 ? -1f : 1f) * (4.5f + (float)random.NextDouble() * 2f);
                            var forward = (float)random.NextDouble() * 5f - 2.5f;
                            var point = pocket + side * offset + delta.normalized * forward;
                            var floor = Beyond.Core.BasinRevision3Layout.CaveFloorHeight(point.x, point.z);
                            // Points where the cave floor height is not finite are dropped, so
                            // fragments land only on the cave floor.
                            if (!float.IsFinite(floor)) continue;
                            var size = .14f + (float)random.NextDouble() * .32f;
                            // Each fragment is sunk by a quarter of its size so it sits partly
                            // embedded.
                            point.y = floor - size * .25f;
                            // The flattened scale (height 0.45) is multiplied on the left of
                            // _showcaseDebrisNative, so the debris mesh's own native transform is
                            // applied first. Yaw steps by 137 degrees per item.
                            fragments.Add(Matrix4x4.TRS(Revision3BasinOrigin + point, Quaternion.Euler(0f, item * 137, 0f), new Vector3(size, size * .45f, size)) * _showcaseDebrisNative);
                        }
                    };
                }
                run += segment;
            }
            // The fragments list fills only as the pocket actions run, so this action must run
            // after all of them. The batch is anchored at the middle path point.
            yield return () => _revision3BasinCaveClutter.Add(_showcaseDebris, _showcaseMaterials[6], 0, fragments,
                Revision3BasinOrigin + V(path[path.Length / 2]));
        }
        /// <summary>
        /// Turns the (x, z) pair from CaveSide into a flat vector with zero height.
        /// </summary>
        private static Vector3 Revision3BasinCaveSide(Beyond.Core.RealmPoint[] path, int i)
        {
            var item = Beyond.Core.BasinRevision3Layout.CaveSide(path, i);
            return new Vector3(item.Item1, 0, item.Item2);
        }
        /// <summary>
        /// Returns the lateral and vertical offsets for ring index 0..16. Indices 0 and 16 are the
        /// floor ends at ±8.6. Indices 1 to 15 sweep an arch from angle 0 to π that springs at
        /// height 2.5. run adds a slow wobble along the tunnel. The outer shell is pushed 2.8 units
        /// wider and taller, and its floor ends drop 2 units.
        /// </summary>
        private static Vector2 Revision3CaveProfile(int index, float run, bool outer)
        {
            var push = outer ? 2.8f : 0f;
            if (index == 0) return new Vector2(-8.6f - push, outer ? -2f : 0f);
            if (index == 16) return new Vector2(8.6f + push, outer ? -2f : 0f);
            var angle = (index - 1) / 14f * Mathf.PI;
            // For example, index 8 at run 0 gives angle π/2, half-width 7.6, x 0 and y = 2.5 + 6.5
            // + 0.27 = 9.27, which is the crown.
            var half = 7.6f + Mathf.Sin(run * .07f) * .45f + push;
            var x = -Mathf.Cos(angle) * half;
            var y = 2.5f + Mathf.Sin(angle) * (6.5f + Mathf.Sin(run * .041f) * .8f + push);
            y += Mathf.Sin(angle * 5f + run * .1f) * Mathf.Sin(angle) * .27f;
            return new Vector2(x, y);
        }
        /// <summary>
        /// Sweeps the profile from cross-section a (side vector sideA, distance from) to b. Point
        /// scales the profile x by the side vector divided by 8.6, so the length of the side vector
        /// sets the floor half-width. Each ring edge gets an inner quad and an outer quad with
        /// reversed winding. Mouth segments also wall off the ring at a and add an apron down to
        /// the terrain.
        /// </summary>
        private void Revision3BasinCaveTube(Vector3 a, Vector3 b, Vector3 sideA, Vector3 sideB, float from, float to, bool mouthSegment)
        {
            Vector3 Point(Vector3 center, Vector3 side, int index, float run, bool outer)
            { var p = Revision3CaveProfile(index, run, outer); return center + side * (p.x / 8.6f) + Vector3.up * p.y; }
            Vector2 UV(Vector3 point) => new Vector2(point.x, point.z) / 14f;
            var mesh = new BasinMeshBuilder();
            var district = V(Beyond.Core.BasinRevision3Layout.Districts[5].Center);
            var middle = (a + b) * .5f;
            var inDistrict = new Vector2(middle.x - district.x, middle.z - district.z).magnitude < 21f;
            // next wraps from 16 to 0, so edge 16 joins the two floor ends and closes the ring
            // across the floor.
            for (var side = 0; side < 17; side++)
            {
                var next = (side + 1) % 17;
                // Within 21 units of the district 5 center, only the floor edge is built, which
                // leaves the tube open into the chamber.
                if (inDistrict && side != 16) continue;
                // Wall UVs run along the cave distance divided by 18, with v rising 0.12 for each
                // ring index.
                var fromUV = new Vector2(from / 18f, side * .12f);
                var toUV = new Vector2(to / 18f, side * .12f);
                var backToUV = new Vector2(to / 18f, (side + 1) * .12f);
                var backFromUV = new Vector2(from / 18f, (side + 1) * .12f);
                // The floor quad uses planar XZ/14 UVs instead, so its texture follows world
                // position rather than the tube.
                if (side == 16)
                {
                    fromUV = UV(Point(a, sideA, side, from, false));
                    toUV = UV(Point(b, sideB, side, to, false));
                    backToUV = UV(Point(b, sideB, next, to, false));
                    backFromUV = UV(Point(a, sideA, next, from, false));
                }
                mesh.Quad(Point(a, sideA, side, from, false), Point(b, sideB, side, to, false),
                    Point(b, sideB, next, to, false), Point(a, sideA, next, from, false), fromUV, toUV, backToUV, backFromUV);
                mesh.Quad(Point(a, sideA, next, from, true), Point(b, sideB, next, to, true),
                    Point(b, sideB, side, to, true), Point(a, sideA, side, from, true), backFromUV, backToUV, toUV, fromUV);
                if (mouthSegment)
                    mesh.Quad(Point(a, sideA, side, from, false), Point(a, sideA, next, from, false),
                        Point(a, sideA, next, from, true), Point(a, sideA, side, from, true), fromUV, backFromUV, backToUV, toUV);
            }
            if (mouthSegment)
            {
                // The apron runs from the floor ends at a to points 3 units further out, away from
                // b. Those far points take the terrain height, so the floor ramps out to the
                // ground.
                var outward = b - a; outward.y = 0; outward.Normalize();
                var left = a - sideA; var right = a + sideA;
                var farLeft = left - outward * 3f; var farRight = right - outward * 3f;
                farLeft.y = Revision3BasinHeight(farLeft.x, farLeft.z);
                farRight.y = Revision3BasinHeight(farRight.x, farRight.z);
                mesh.Quad(farLeft, left, right, farRight, Vector2.zero, Vector2.up, Vector2.one, Vector2.right);
            }
            ObjectMesh("continuous arched cave", mesh.Build("Basin organic cave shell"), _showcaseMaterials[6], true);
        }
        /// <summary>
        /// Builds the chamber: a floor disc of 64 wedges whose radius wobbles between about 21 and
        /// 25, and a cone roof from a rim 7 units up to an apex 11 units up. Wall quads are added
        /// only where CaveDistance at the edge midpoint exceeds 10.
        /// </summary>
        private void Revision3BasinCaveChamber()
        {
            float R(float t) => 23f + Mathf.Sin(t * 3f) * 1.2f + Mathf.Cos(t * 5f) * .8f;
            var center = V(Beyond.Core.BasinRevision3Layout.Districts[5].Center);
            center.y -= .04f;
            var mesh = new BasinMeshBuilder();
            for (var index = 0; index < 64; index++)
            {
                var angle = index * Mathf.PI * 2f / 64f;
                var next = (index + 1) * Mathf.PI * 2f / 64f;
                var a = center + new Vector3(Mathf.Cos(angle) * R(angle), 0f, Mathf.Sin(angle) * R(angle));
                var b = center + new Vector3(Mathf.Cos(next) * R(next), 0f, Mathf.Sin(next) * R(next));
                mesh.Triangle(center, a, b, Vector2.zero, new Vector2(a.x, a.z) / 18f, new Vector2(b.x, b.z) / 18f);
                var top = center + Vector3.up * 11f;
                var up = a + Vector3.up * 7f;
                var down = b + Vector3.up * 7f;
                // The roof triangle's winding is reversed relative to the floor triangle, so its
                // face points the opposite way.
                mesh.Triangle(top, down, up, new Vector2(.5f, .5f), new Vector2(b.x, b.z) / 18f, new Vector2(a.x, a.z) / 18f);
                var midpoint = (a + b) * .5f;
                var wall = Beyond.Core.BasinRevision3Layout.CaveDistance(midpoint.x, midpoint.z, out _);
                if (wall > 10f) mesh.Quad(a, b, down, up, Vector2.zero, Vector2.right, new Vector2(1f, .6f), new Vector2(0f, .6f));
            }
            ObjectMesh("irregular connected cave chamber", mesh.Build("Basin arched chamber"), _showcaseMaterials[6], true);
        }
        /// <summary>
        /// The first action loads the debris mesh. The next six each choose up to three instanced
        /// grass prototypes for one family, and the rest cover 8×8 cells from −208 to 200 (52×52 =
        /// 2704 cells). The cell actions read _showcaseGrass and _showcaseDebrisMaterials, so they
        /// depend on the family actions having run first.
        /// </summary>
        private IEnumerable<Action> Revision3BasinCover()
        {
            yield return () => _scenery.LandscapeDebris(out _showcaseDebris, out _, out _showcaseDebrisNative);
            for (var family = 0; family < 6; family++)
            {
                // Each closure gets its own copy of the family, because the for loop variable is
                // shared across iterations.
                var id = family;
                yield return () =>
                {
                    _showcaseGrass[id] = new List<ClutterSystem.Clutter>();
                    var source = id switch { 0 => Heightmap.Biome.BlackForest, 1 => Heightmap.Biome.Swamp, 2 => Heightmap.Biome.Plains, 4 => Heightmap.Biome.Mountain, 5 => Heightmap.Biome.AshLands, _ => Heightmap.Biome.None };
                    foreach (var candidate in ClutterSystem.instance.m_clutter)
                    {
                        if (id == 4 || !candidate.m_enabled || !candidate.m_instanced || (candidate.m_biome & source) == 0 || candidate.m_prefab == null) continue;
                        var renderer = candidate.m_prefab.GetComponent<InstanceRenderer>();
                        // Prototypes without a mesh or material are skipped. The shader-support
                        // check is bypassed on a Null graphics device, because && binds tighter
                        // than ||.
                        if (renderer?.m_mesh == null || renderer.m_material == null || SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null && !renderer.m_material.shader.isSupported) continue;
                        if (id == 1 && candidate.m_prefab.name.IndexOf("reed", StringComparison.OrdinalIgnoreCase) >= 0)
                            _showcaseGrass[id].Insert(0, candidate);
                        else if (_showcaseGrass[id].Count < 3) _showcaseGrass[id].Add(candidate);
                        if (_showcaseGrass[id].Count > 3) _showcaseGrass[id].RemoveAt(3);
                        // The name of every candidate that passed the filters is appended,
                        // including family 1 candidates that were later trimmed.
                        _revision3BasinEvidence.Append(candidate.m_prefab.name).Append(':').Append(renderer.m_mesh.name).Append('|');
                        if (id != 1 && _showcaseGrass[id].Count == 3) break;
                    }
                    // The litter material is copied from _showcaseMaterials[id * 2], so that array
                    // is read up to index 10.
                    var debrisMaterial = new Material(_showcaseMaterials[id * 2]) { name = "Beyond basin litter " + id, enableInstancing = true };
                    _showcaseDebrisMaterials[id] = debrisMaterial;
                    _materials.Add(debrisMaterial);
                };
            }
            for (var x = -208; x < 208; x += 8)
                for (var z = -208; z < 208; z += 8)
                {
                    var xx = x; var zz = z;
                    yield return () => Revision3BasinCoverCell(xx, zz);
                }
        }
        /// <summary>
        /// Fills one 8×8 cell whose corner is at local (x, z). The cell center (x+4, z+4) drives
        /// the bounds, family, setting and density lookups. The seed depends only on the cell, so
        /// each cell is rebuilt identically.
        /// </summary>
        private void Revision3BasinCoverCell(int x, int z)
        {
            if (!Beyond.Core.BasinRevision3Layout.InsideTravelBounds(x + 4, 0, z + 4)) return;
            var random = new System.Random(38671 + x * 137 + z * 317);
            var family = Beyond.Core.BasinRevision3Layout.Family(x + 4, z + 4);
            var species = _showcaseGrass[family];
            var groups = new List<Matrix4x4>[species.Count];
            for (var i = 0; i < groups.Length; i++) groups[i] = new List<Matrix4x4>();
            var debris = new List<Matrix4x4>();
            var count = Beyond.Core.BasinRevision3Layout.Composition[Beyond.Core.BasinRevision3Layout.Setting(x + 4, z + 4)].Item4;
            var density = Beyond.Core.BasinRevision3Layout.Density(x + 4, z + 4);
            for (var index = 0; index < count; index++)
            {
                var px = x + (float)random.NextDouble() * 8f;
                var pz = z + (float)random.NextDouble() * 8f;
                // A sample is rejected if it is reserved (margin −0.7), in an opening, more than
                // 0.1 below water, or steeper than normal.y 0.64, which is about 50 degrees.
                if (_revision3BasinSurface.Reserved(px, pz, -.7f) || _revision3BasinSurface.Opening(px, pz)) continue;
                var height = Revision3BasinHeight(px, pz);
                if (height < _revision3BasinSurface.Water(px, pz) - .1f) continue;
                var normal = Revision3BasinNormal(px, pz);
                if (normal.y < .64f) continue;
                var rotation = Quaternion.FromToRotation(Vector3.up, normal) * Quaternion.Euler(0f, (float)random.NextDouble() * 360f, 0f);
                // Debris goes on every third sample, or on every sample for families 2 to 5.
                // Family 3 gets larger litter, and every 19th sample becomes a piece of 0.4 to
                // 0.8.
                if (index % 3 == 0 || family is 2 or 3 or 4 or 5)
                {
                    var litter = .07f + (float)random.NextDouble() * (family == 3 ? .25f : .17f);
                    if (family == 3 && index % 19 == 0) litter = .4f + (float)random.NextDouble() * .4f;
                    debris.Add(Matrix4x4.TRS(Revision3BasinOrigin + new Vector3(px, height - litter * .25f, pz), rotation, new Vector3(litter, litter * .55f, litter)) * _showcaseDebrisNative);
                }
                // A grass sample survives with probability equal to the density. Family 2 keeps
                // only every 9th index.
                if (species.Count == 0 || random.NextDouble() > density) continue;
                if (family == 2 && index % 9 != 0 || family == 4 && index % 5 != 0) continue;
                // The species is picked by index modulo the count, not at random.
                var item = index % species.Count; var clutter = species[item];
                var renderer = clutter.m_prefab.GetComponent<InstanceRenderer>();
                var scale = Mathf.Lerp(clutter.m_scaleMin, clutter.m_scaleMax, (float)random.NextDouble());
                // Grass is sunk 0.035 units. Its scale combines the renderer's scale vector with a
                // random value between the clutter's minimum and maximum.
                groups[item].Add(Matrix4x4.TRS(Revision3BasinOrigin + new Vector3(px, height - .035f, pz), rotation, renderer.m_scale * scale));
            }
            // The marker is the cell center on the terrain and anchors every batch of this cell.
            // Batches are added even when empty.
            var marker = Revision3BasinOrigin + new Vector3(x + 4, Revision3BasinHeight(x + 4, z + 4), z + 4);
            _clutter.Add(_showcaseDebris, _showcaseDebrisMaterials[family], 0, debris, marker);
            for (var item = 0; item < groups.Length; item++)
            {
                var renderer = species[item].m_prefab.GetComponent<InstanceRenderer>();
                _clutter.Add(renderer.m_mesh, ShowcaseClutterMaterial(renderer.m_material, family), 0, groups[item], marker);
            }
        }
        /// <summary>
        /// A fixed seed and fixed pocket centers make the layout identical on every build. All
        /// random draws happen while enumerating, not inside the actions, so placement does not
        /// depend on when the actions run. It places rock clusters, glowing clusters with one light
        /// per pocket, and log groups.
        /// </summary>
        private IEnumerable<Action> Revision3BasinFocalScenery()
        {
            var random = new System.Random(771203);
            Vector2 pocket;
            foreach (var center in new Vector2[] { new Vector2(-153f, 4f), new Vector2(-164f, 43f), new Vector2(-118f, -91f), new Vector2(-88f, 145f), new Vector2(177f, -43f) })
            {
                pocket = center;
                for (var index = 0; index < 12; index++)
                {
                    var x = pocket.x + (float)random.NextDouble() * 18f - 9f;
                    var z = pocket.y + (float)random.NextDouble() * 14f - 7f;
                    // The first three items of each rock pocket are large, 5 to 9 units long. The
                    // rest are 0.6 to 3.1.
                    var length = index < 3 ? 5f + (float)random.NextDouble() * 4f : .6f + (float)random.NextDouble() * 2.5f;
                    var yaw = (float)random.NextDouble() * 360f;
                    // Only the pocket at (−88, 145) has y above 100, so only it uses recipe 4's
                    // rock.
                    var prefab = pocket.y > 100f ? _showcaseRecipes[4].Rock : _showcaseRecipes[2].Rock;
                    yield return () => Revision3BasinNatural(prefab, x, z, length, yaw, false, false, length * .38f);
                }
            }
            foreach (var center in new Vector2[] { new Vector2(30f, -133f), new Vector2(73f, -151f), new Vector2(93f, -113f) })
            {
                pocket = center;
                // lit is shared by the nine closures of one pocket. The first placement that
                // succeeds adds a light, and failed placements leave the light available.
                var lit = false;
                for (var index = 0; index < 9; index++)
                {
                    // Each item drifts 0.9 in x and 0.4 in z per index, so a pocket forms a rough
                    // diagonal line.
                    var x = pocket.x + index * .9f + (float)random.NextDouble() * 2f - 1f;
                    var z = pocket.y + index * .4f + (float)random.NextDouble() * 3f - 1.5f;
                    var beam = index is 2 or 5;
                    var length = beam ? 4f + (float)random.NextDouble() * 2f : 1f + (float)random.NextDouble() * 1.8f;
                    var yaw = (float)random.NextDouble() * 360f;
                    yield return () =>
                    {
                        if (!Revision3BasinNatural(_showcaseRecipes[3].Glow, x, z, length, yaw, false, false, length * .3f, true,
                            new Color(.85f, .38f, .16f))) return;
                        if (lit) return;
                        lit = true;
                        _plantLights.Add(Revision3BasinOrigin + new Vector3(x, Revision3BasinHeight(x, z) + 1f, z), new Color(.85f, .38f, .16f));
                    };
                }
            }
            foreach (var center in new Vector2[] { new Vector2(95f, 90f), new Vector2(132f, 62f), new Vector2(111f, 25f) })
            {
                pocket = center;
                for (var index = 0; index < 5; index++)
                {
                    var x = pocket.x + (float)random.NextDouble() * 12f - 6f;
                    var z = pocket.y + (float)random.NextDouble() * 12f - 6f;
                    var length = 3f + (float)random.NextDouble() * 4f;
                    var yaw = (float)random.NextDouble() * 360f;
                    yield return () => Revision3BasinNatural(_showcaseRecipes[0].Log, x, z, length, yaw, false, true, .25f);
                }
            }
        }
        /// <summary>
        /// The pixels must be exactly size·size·4 bytes, one RGBA32 mip level. For size 256 that is
        /// 262144 bytes. Apply(true, true) builds the mipmaps and then frees the CPU copy. Negative
        /// families get clamped wrapping.
        /// </summary>
        private Material Revision3BasinGroundMaterial(int family, bool path, byte[] pixels, int size = 256)
        {
            if (pixels == null || pixels.Length != size * size * 4) throw new ArgumentException("Basin albedo must contain exactly one RGBA32 base mip.", nameof(pixels));
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, true) { name = "Beyond original subdued terrain " + family + (path ? " path" : "") };
            texture.wrapMode = family < 0 ? TextureWrapMode.Clamp : TextureWrapMode.Repeat;
            texture.filterMode = FilterMode.Trilinear;
            texture.anisoLevel = 4;
            _textures.Add(texture);
            texture.SetPixelData(pixels, 0, 0);
            texture.Apply(true, true);
            // The flat normal texture is created once in linear space and reused by every ground
            // material.
            if (_revision3BasinFlatNormal == null)
            {
                _revision3BasinFlatNormal = new Texture2D(1, 1, TextureFormat.RGBA32, false, true) { name = "Beyond flat compatible normal" };
                _revision3BasinFlatNormal.SetPixel(0, 0, new Color(.5019608f, .5019608f, 1f, .5019608f));
                _revision3BasinFlatNormal.Apply(false, true);
                _textures.Add(_revision3BasinFlatNormal);
            }

            var material = _scenery.ForestGroundMaterial(path);
            material.name = "Beyond subdued " + family + (path ? " path" : " ground");
            material.mainTexture = texture;
            material.mainTextureScale = Vector2.one;
            material.mainTextureOffset = Vector2.zero;
            if (material.HasProperty("_Color")) material.color = Color.white;
            // In every texture slot, normal and bump maps are swapped for the flat normal and moss
            // slots take the albedo. All tiling is reset to 1.
            foreach (var property in material.GetTexturePropertyNames())
            {
                if (property.IndexOf("normal", StringComparison.OrdinalIgnoreCase) >= 0 || property.IndexOf("bump", StringComparison.OrdinalIgnoreCase) >= 0)
                    material.SetTexture(property, _revision3BasinFlatNormal);
                else if (property.IndexOf("moss", StringComparison.OrdinalIgnoreCase) >= 0)
                    material.SetTexture(property, texture);
                material.SetTextureScale(property, Vector2.one);
            }
            if (material.HasProperty("_MossColor")) material.SetColor("_MossColor", Color.white);
            // Moss blending, bump strength, gloss and metalness are zeroed wherever the shader has
            // those properties.
            foreach (var floatProperty in new[] { "_MossAlpha", "_MossBlend", "_BumpScale", "_Glossiness", "_Metallic" })
                if (material.HasProperty(floatProperty)) material.SetFloat(floatProperty, 0f);
            if (family == 4) material.EnableKeyword("_ADDSNOW_ON");
            return material;
        }
        /// <summary>
        /// Fills cells from −200 to 192 (50×50 = 2500 cells), then the distant woods, then a rock,
        /// a glow and a light along each cave path.
        /// </summary>
        private IEnumerable<Action> Revision3BasinVegetation()
        {
            for (var x = -200; x < 200; x += 8)
                for (var z = -200; z < 200; z += 8)
                {
                    var xx = x; var zz = z;
                    yield return () => Revision3BasinSceneryCell(xx, zz);
                }
            foreach (var action in Revision3BasinDistantWoods()) yield return action;
            var caves = Beyond.Core.BasinRevision3Layout.Caves;
            for (var path = 0; path < caves.Length; path++)
                for (var index = 2; index < caves[path].Length; index += 5)
                {
                    var point = (V(caves[path][index - 1]) + V(caves[path][index])) * .5f;
                    yield return () =>
                    {
                        // The rock sits 4 units along local +X. It is placed only if the cave
                        // floor is finite at its center and at 8 points on a 1.6-unit ring around
                        // it. Its yaw, point.x·17, is deterministic.
                        var rock = Revision3BasinOrigin + point + new Vector3(4f, 0f, 0f);
                        if (!float.IsFinite(Revision3CaveFloor(rock.x, rock.z))) return;
                        for (var step = 0; step < 8; step++)
                        {
                            var angle = step * Mathf.PI * .25f;
                            if (!float.IsFinite(Revision3CaveFloor(rock.x + Mathf.Cos(angle) * 1.6f, rock.z + Mathf.Sin(angle) * 1.6f))) return;
                        }
                        _scenery.PlaceLandscape(_root.transform, "Rock_3", rock, 3.1f, point.x * 17f, Vector3.up, false, .65f, Revision3CaveFloor);
                        _scenery.PlaceLandscape(_root.transform, _showcaseRecipes[3].Glow, rock, 2.4f, point.x * 17f,
                            Vector3.up, false, .38f, Revision3CaveFloor, true, false, new Color(.27f, .43f, .52f));
                        // The light is placed 1 unit above the cave floor. The counter counts the
                        // rock and the glow as two objects.
                        rock.y = Revision3CaveFloor(rock.x, rock.z); _plantLights.Add(rock + Vector3.up, new Color(.4f, .57f, .64f));
                        _revision3BasinObjects += 2;
                    };
                }
        }
    }
}
