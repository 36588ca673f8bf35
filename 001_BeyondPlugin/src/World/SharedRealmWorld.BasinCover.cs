/*
 * Builds the basin's cave shell, its rock perimeter and debris, ground cover of debris, grass and
 * reeds, and authored groups of trees, roots, tors, ice and rocks, all offset by PreviewOrigin.
 * Most builders return a lazy sequence of Action steps: random positions are drawn either while
 * the sequence is enumerated or while a step runs, and the placement work happens only when each
 * step is invoked. Steps share instance fields, and later steps read what earlier steps stored.
 * BasinCover's cell steps use the debris mesh, grass lists, reed clutter and litter materials set
 * by its first steps, and BasinEcologyGroups reads the asset names chosen by BasinEcologyPalette.
 */
using BepInEx.Configuration;
using Beyond.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Beyond.Plugin.World
{
    internal sealed partial class SharedRealmWorld : IDisposable
    {
        /// <summary>
        /// Yields steps that stack rocks on both sides of each perimeter section, drop slabs and
        /// scatter debris fragments. The seed comes from the first path point, so a path starting
        /// at (10, 20) gets seed 10*137 + 20*317 = 7710. The random is drawn inside the pocket
        /// steps, so fragment positions depend on the order those steps run in.
        /// </summary>
        private IEnumerable<Action> BasinRockPerimeter(RealmPoint[] path)
        {
            // The pocket steps fill this list, and the final step submits it, so that step has to
            // run after all of them.
            var fragments = new List<Matrix4x4>();
            var random = new System.Random((int)path[0].X * 137 + (int)path[0].Z * 317);
            int pieces;

            foreach (BasinRockSection section in BasinCaveRockPlan.Create(path))
            {
                Vector3 center = V(section.Center), side = new Vector3(section.SideX, 0, section.SideZ);
                Vector3 hub = V(FracturedBasinLayout.Districts[5].Center);
                // Skips sections within 22 units of the district 5 centre, where BasinCaveChamber
                // builds a floor whose radius stays between roughly 21 and 25.
                if (new Vector2(center.x - hub.x, center.z - hub.z).magnitude < 22)
                    continue;

                foreach (int lateral in new[] { -1, 1 })
                {
                    // Lateral -1 moves the stack by LeftOffset against the side vector, and +1
                    // moves it by RightOffset along it. Each stack's yaw also turns by 9 degrees
                    // in the matching direction.
                    var position = center + side * (lateral * (lateral < 0 ? section.LeftOffset : section.RightOffset));
                    string source = section.Style == 1 ? "Rock_3" : "Rock_4";
                    float rotation = section.Yaw + lateral * 9;
                    yield return () =>
                    {
                        // Bounds are measured at the section's span when the step runs, and that
                        // height sets both the row count and the row spacing.
                        float height = _scenery.LandscapeBounds(source, section.Span).size.y;
                        // Rows = ceil(5.7 / max(1, 0.7 * height)), clamped to 1..3. A height of 3
                        // gives ceil(2.71) = 3 rows, a height of 10 gives 1 row, and a height of 1
                        // hits the max(1) floor and is clamped to 3.
                        int rows = Math.Min(3, Math.Max(1, (int)Math.Ceiling(5.7f / Math.Max(1, height * .7f))));
                        for (int row = 0; row < rows; row++)
                        {
                            // Each row turns a further 31 degrees for style 3 or 17 degrees
                            // otherwise. The height callback lifts row n by n * 0.7 * height above
                            // the cave floor reported by CaveDistance, so rows overlap by 30%.
                            _scenery.PlaceLandscape(_root.transform, source, PreviewOrigin + position, section.Span, rotation + row * (section.Style == 3 ? 31 : 17), Vector3.up, false, .8f,
                                (float x, float z) => { FracturedBasinLayout.CaveDistance(x - PreviewOrigin.x, z - PreviewOrigin.z, out float floor); return PreviewOrigin.y + floor + row * height * .7f; });
                        }
                        _basinObjects += rows;
                    };
                }
                // Style 2 gets two slabs, and every other style gets one.
                pieces = section.Style == 2 ? 2 : 1;
                for (int slab = 0; slab < pieces; slab++)
                {
                    // Two slabs sit 2.5 units against and 3 units along the side vector. A single
                    // slab sits 1.4 along the side vector for style 3, or 0.7 against it
                    // otherwise.
                    var slabPosition = center + side * (pieces == 2 ? (slab == 0 ? -2.5f : 3) : section.Style == 3 ? 1.4f : -.7f);
                    float requested = pieces == 2 ? 11.5f : section.Span + 2.6f;
                    float yaw = section.Yaw + (slab == 0 ? 23 : -37);
                    string source = section.Style == 3 ? "Rock_4" : _basinSlabRock;
                    yield return () => PlaceCaveSlab(source, slabPosition, requested, yaw);
                }
                var pocket = center;
                yield return () =>
                {
                    // Twenty fragments alternate sides at 4.5 to 6.5 units out and are jittered up
                    // to 2.5 units along the horizontal perpendicular of the side vector. Points
                    // where the cave floor height is not finite are dropped.
                    for (int i = 0; i < 20; i++)
                    {
                        var p = pocket + side * ((i % 2 == 0 ? -1 : 1) * (4.5f + (float)random.NextDouble() * 2)) +
                            new Vector3(-side.z, 0, side.x) * ((float)random.NextDouble() * 5 - 2.5f);
                        float floor = FracturedBasinLayout.CaveFloorHeight(p.x, p.z);
                        if (!float.IsFinite(floor)) continue;
                        float size = .14f + (float)random.NextDouble() * .32f;
                        p.y = floor - size * .25f;
                        // Each fragment is sunk by a quarter of its size and flattened to 0.45
                        // height. The matrix is right-multiplied by the native debris transform,
                        // which is applied first.
                        fragments.Add(Matrix4x4.TRS(PreviewOrigin + p, Quaternion.Euler(0, i * 137, 0), new Vector3(size, size * .45f, size)) * _showcaseDebrisNative);
                    }
                };
            }
            // All fragments go into one clutter batch anchored at the middle path point.
            yield return () => _basinCaveClutter.Add(_showcaseDebris, _showcaseMaterials[6], 0, fragments, PreviewOrigin + V(path[path.Length / 2]));
        }

        /// <summary>
        /// The factor caps the slab's scaled height at 6.8 units, and max(0.1) prevents division by
        /// zero. For a source 2 high with 11.5 requested, factor = min(11.5, 3.4) = 3.4, bottom =
        /// min(7.8, 13.2 - 6.8) = 6.4, and the slab is placed 7.0 above the given floor point.
        /// </summary>
        private void PlaceCaveSlab(string source, Vector3 floor, float requested, float yaw)
        {
            float height = _scenery.LandscapeBounds(source, 1).size.y;
            float factor = Math.Min(requested, 6.8f / Math.Max(.1f, height));
            float bottom = Math.Min(7.8f, 13.2f - height * factor);
            _scenery.PlaceLandscape(_root.transform, source, PreviewOrigin + floor, factor, yaw, Vector3.up, false, .6f, (_, _) => PreviewOrigin.y + floor.y + bottom + .6f);
            _basinObjects++;
        }
        private static Vector3 BasinCaveSide(RealmPoint[] path, int i)
        {
            var (x, z) = FracturedBasinLayout.CaveSide(path, i);
            return new Vector3(x, 0, z);
        }
        /// <summary>
        /// Returns ring point index 0..16 of the tunnel cross-section as (sideways, up). Indices 0
        /// and 16 are the floor edges at ±8.6, or ±11.4 and 2 lower for the outer shell. Indices
        /// 1..15 trace an arch whose width and height drift slowly with run. At index 8 and run 0
        /// the inner crown is at 2.5 + 6.5 + 0.27 = 9.27, and the outer crown is 2.8 higher.
        /// </summary>
        private static Vector2 CaveProfile(int index, float run, bool outer)
        {
            float o = outer ? 2.8f : 0;
            if (index == 0) return new Vector2(-8.6f - o, outer ? -2 : 0);
            if (index == 16) return new Vector2(8.6f + o, outer ? -2 : 0);
            float angle = (index - 1) / 14f * Mathf.PI;
            float x = 7.6f + Mathf.Sin(run * .07f) * .45f + o;
            float side = -Mathf.Cos(angle) * x;
            float vertical = 2.5f + Mathf.Sin(angle) * (6.5f + Mathf.Sin(run * .041f) * .8f + o);
            vertical += Mathf.Sin(angle * 5 + run * .1f) * Mathf.Sin(angle) * .27f;
            return new Vector2(side, vertical);
        }
        /// <summary>
        /// Builds one tunnel segment from a to b with inner and outer shells, plus a mouth cap and
        /// ground apron when mouthSegment is set. Point divides by 8.6 so that index 0 lands at
        /// center - side and index 16 at center + side.
        /// </summary>
        private void BasinCaveTube(Vector3 a, Vector3 b, Vector3 sideA, Vector3 sideB, float from, float to, bool mouthSegment)
        {
            Vector3 Point(Vector3 center, Vector3 side, int index, float run, bool outer)
            {
                var p = CaveProfile(index, run, outer);
                return center + side * (p.x / 8.6f) + Vector3.up * p.y;
            }
            Vector2 UV(Vector3 p) => new Vector2(p.x, p.z) / 14;
            var builder = new BasinMeshBuilder();
            Vector3 hub = V(FracturedBasinLayout.Districts[5].Center);
            // When both ends lie within 17 units of the chamber hub, only loop 16 is kept. Its n
            // wraps to 0, so that quad is the floor strip between the two floor edges.
            bool intersectsChamber = new Vector2(a.x - hub.x, a.z - hub.z).magnitude < 17 &&
                new Vector2(b.x - hub.x, b.z - hub.z).magnitude < 17;
            for (int i = 0; i < 17; i++)
            {
                int n = (i + 1) % 17;
                if (intersectsChamber && i != 16) continue;
                // Wall UVs run along the tunnel at run/18 and around the ring at 0.12 per index.
                // The floor quad instead uses world XZ/14, so its texture continues across
                // segments.
                var ai = new Vector2(from / 18, i * .12f); var bi = new Vector2(to / 18, i * .12f);
                var bn = new Vector2(to / 18, (i + 1) * .12f); var an = new Vector2(from / 18, (i + 1) * .12f);
                if (i == 16)
                {
                    ai = UV(Point(a, sideA, i, from, false)); bi = UV(Point(b, sideB, i, to, false));
                    bn = UV(Point(b, sideB, n, to, false)); an = UV(Point(a, sideA, n, from, false));
                }
                builder.Quad(Point(a, sideA, i, from, false), Point(b, sideB, i, to, false), Point(b, sideB, n, to, false), Point(a, sideA, n, from, false), ai, bi, bn, an, true);
                // The outer shell lists n before i, reversing the winding relative to the inner
                // shell.
                builder.Quad(Point(a, sideA, n, from, true), Point(b, sideB, n, to, true), Point(b, sideB, i, to, true), Point(a, sideA, i, from, true), an, bn, bi, ai, true);
                // Closes the start ring between the inner and outer shells.
                if (mouthSegment)
                    builder.Quad(Point(a, sideA, i, from, false), Point(a, sideA, n, from, false), Point(a, sideA, n, from, true), Point(a, sideA, i, from, true), ai, an, bn, bi, true);
            }
            if (mouthSegment)
            {
                // The apron runs 12 units out from the mouth, opposite the tunnel direction, with
                // its far edge dropped to terrain height. The near edge is the inner floor corners
                // at a ± sideA.
                Vector3 inward = (b - a); inward.y = 0; inward.Normalize();
                Vector3 lower = a - sideA, upper = a + sideA;
                var outerLower = lower - inward * 12; var outerUpper = upper - inward * 12;
                outerLower.y = BasinHeight(outerLower.x, outerLower.z); outerUpper.y = BasinHeight(outerUpper.x, outerUpper.z);
                builder.Quad(outerLower, lower, upper, outerUpper, Vector2.zero, Vector2.up, Vector2.one, Vector2.right, true);
            }
            ObjectMesh("continuous arched cave", builder.Build("Basin organic cave shell"), _showcaseMaterials[6], true);
        }
        /// <summary>
        /// Builds the chamber as a 160-wedge fan with radius 23 + 1.2 sin 3t + 0.8 cos 5t. The
        /// floor sits 0.04 below the hub, the dome rises to an apex 12 above it over a rim 10.5
        /// high, and a wall joins the rim to the ground.
        /// </summary>
        private void BasinCaveChamber()
        {
            float Radius(float t) => 23f + Mathf.Sin(t * 3) * 1.2f + Mathf.Cos(t * 5) * .8f;
            Vector3 c = V(FracturedBasinLayout.Districts[5].Center);
            c.y -= .04f;
            var builder = new BasinMeshBuilder();
            for (int i = 0; i < 160; i++)
            {
                float a = i * Mathf.PI * 2 / 160, b = (i + 1) * Mathf.PI * 2 / 160;
                var p = c + new Vector3(Mathf.Cos(a) * Radius(a), 0, Mathf.Sin(a) * Radius(a));
                var q = c + new Vector3(Mathf.Cos(b) * Radius(b), 0, Mathf.Sin(b) * Radius(b));
                // The floor is wound c, p, q and the dome apex, tq, tp, so the two surfaces have
                // opposite winding.
                builder.Triangle(c, p, q, Vector2.zero, new Vector2(p.x, p.z) / 18, new Vector2(q.x, q.z) / 18, true);
                Vector3 apex = c + Vector3.up * 12, tp = p + Vector3.up * 10.5f, tq = q + Vector3.up * 10.5f;
                builder.Triangle(apex, tq, tp, new Vector2(.5f, .5f), new Vector2(q.x, q.z) / 18, new Vector2(p.x, p.z) / 18, true);
                Vector3 topPoint = p, topNext = q;
                // The wall bottom is max(floor, ChamberDoorTop). Where the door top is above the
                // floor, the wall starts there and leaves an opening beneath it.
                topPoint.y = Math.Max(c.y, FracturedBasinLayout.ChamberDoorTop(p.x, p.z));
                topNext.y = Math.Max(c.y, FracturedBasinLayout.ChamberDoorTop(q.x, q.z));
                builder.Quad(topPoint, topNext, tq, tp, Vector2.zero, Vector2.right, new Vector2(1, .6f), new Vector2(0, .6f), true);
            }
            ObjectMesh("irregular connected cave chamber", builder.Build("Basin arched chamber"), _showcaseMaterials[6], true);
        }

        /// <summary>
        /// After the debris mesh capture, reed pick and six family setups, yields one step per 8×8
        /// cell over x and z from -208 to 200. That is 52 × 52 = 2704 cell steps.
        /// </summary>
        private IEnumerable<Action> BasinCover()
        {
            yield return () => _scenery.LandscapeDebris(out _showcaseDebris, out _, out _showcaseDebrisNative);
            yield return () =>
            {
                foreach (var clutter in ClutterSystem.instance.m_clutter)
                {
                    if (!clutter.m_enabled || !clutter.m_instanced || !clutter.m_prefab || clutter.m_prefab.name.IndexOf("reed", StringComparison.OrdinalIgnoreCase) < 0)
                        continue;
                    var renderer = clutter.m_prefab.GetComponent<InstanceRenderer>();
                    // On a Null graphics device the shader support check is skipped. Otherwise a
                    // clutter with an unsupported shader is passed over.
                    if (renderer?.m_mesh == null || renderer.m_material == null || (SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null && !renderer.m_material.shader.isSupported))
                        continue;
                    _basinReeds = clutter;
                    _basinEvidence.Append("shore-reeds:").Append(clutter.m_prefab.name).Append('|');
                    break;
                }
                BeyondPlugin.Instance?.LoggerForWorld("Basin shore reeds: " + (_basinReeds?.m_prefab.name ?? "no supported native reed clutter; wetland understorey retained"));
            };
            for (int family = 0; family < 6; family++)
            {
                // The for variable is a single shared variable, so each closure needs its own
                // copy, or every step would see 6.
                int id = family;
                yield return () =>
                {
                    _showcaseGrass[id] = new List<ClutterSystem.Clutter>();
                    // Family 3 maps to None, whose zero mask fails the test at 189, and family 4
                    // is skipped at 188. Both therefore end with empty grass lists.
                    var biome = id switch { 0 => Heightmap.Biome.BlackForest, 1 => Heightmap.Biome.Swamp, 2 => Heightmap.Biome.Plains, 4 => Heightmap.Biome.Mountain, 5 => Heightmap.Biome.AshLands, _ => Heightmap.Biome.None };
                    foreach (var clutter in ClutterSystem.instance.m_clutter)
                    {
                        if (id == 4) continue;
                        if (!clutter.m_enabled || !clutter.m_instanced || (clutter.m_biome & biome) == 0 || !clutter.m_prefab)
                            continue;
                        var r = clutter.m_prefab.GetComponent<InstanceRenderer>();
                        if (r?.m_mesh == null || r.m_material == null || (SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null && !r.m_material.shader.isSupported))
                            continue;
                        // Swamp reeds are inserted at the front, and others are appended only
                        // while fewer than three are held. Trimming keeps at most three entries,
                        // so later reeds push earlier swamp grass out.
                        if (id == 1 && clutter.m_prefab.name.IndexOf("reed", StringComparison.OrdinalIgnoreCase) >= 0)
                            _showcaseGrass[id].Insert(0, clutter);
                        else if (_showcaseGrass[id].Count < 3)
                            _showcaseGrass[id].Add(clutter);
                        if (_showcaseGrass[id].Count > 3) _showcaseGrass[id].RemoveAt(3);
                        _basinEvidence.Append(clutter.m_prefab.name).Append(':').Append(r.m_mesh.name).Append('|');
                        // Other families stop after three matches, while swamp keeps scanning for
                        // reeds. Evidence records every clutter that passes the filter, even one
                        // that was not kept.
                        if (id != 1 && _showcaseGrass[id].Count == 3) break;
                    }
                    // Each family's litter material copies _showcaseMaterials[id * 2], using
                    // indices 0, 2, …, 10, and has instancing enabled.
                    var mat = new Material(_showcaseMaterials[id * 2]) { name = "Beyond basin litter " + id, enableInstancing = true };
                    _showcaseDebrisMaterials[id] = mat;
                    _materials.Add(mat);
                };
            }

            for (int x = -208; x < 208; x += 8)
                for (int z = -208; z < 208; z += 8)
                {
                    int xx = x, zz = z;
                    yield return () => BasinCoverCell(xx, zz);
                }
        }
        /// <summary>
        /// Fills one 8×8 cell, testing and classifying it by its centre (x+4, z+4). The seed is
        /// fixed per cell: cell (-8, 16) gets 38671 - 1096 + 5072 = 42647.
        /// </summary>
        private void BasinCoverCell(int x, int z)
        {
            if (!FracturedBasinLayout.InsideTravelBounds(x + 4, 0, z + 4))
                return;
            var random = new System.Random(38671 + x * 137 + z * 317);
            int family = FracturedBasinLayout.Family(x + 4, z + 4);
            var grass = _showcaseGrass[family];
            var matrices = new List<Matrix4x4>[grass.Count];
            for (int i = 0; i < matrices.Length; i++) matrices[i] = new List<Matrix4x4>();
            var debris = new List<Matrix4x4>();
            // Item4 of the cell's composition sets how many candidate points are tried, and each
            // point may yield both debris and grass.
            int debrisCount = FracturedBasinLayout.Composition[FracturedBasinLayout.Setting(x + 4, z + 4)].Item4;
            float density = FracturedBasinLayout.Density(x + 4, z + 4);
            for (int t = 0; t < debrisCount; t++)
            {
                float px = x + (float)random.NextDouble() * 8, pz = z + (float)random.NextDouble() * 8;
                // A point is rejected if it is reserved, in an opening, more than 0.1 under water,
                // or on a slope steeper than about 50 degrees (normal.y < 0.64).
                if (_basinSurface.Reserved(px, pz, -.7f) || _basinSurface.Opening(px, pz)) continue;
                float h = BasinHeight(px, pz);
                if (h < _basinSurface.Water(px, pz) - .1f) continue;
                var normal = BasinNormal(px, pz);
                if (normal.y < .64f) continue;
                // Tilts to the ground normal, then applies a random yaw. Debris and grass at the
                // same point share this rotation.
                var rotation = Quaternion.FromToRotation(Vector3.up, normal) * Quaternion.Euler(0, (float)random.NextDouble() * 360f, 0);
                bool mountainWithoutCurated = family >= 2 && family <= 5;
                // Families 2 to 5 place debris at every candidate, and families 0 and 1 at every
                // third. Family 3 gets scales from 0.07 to 0.32, and at t = 0, 19, 38, … a boulder
                // from 0.4 to 0.8.
                if (t % 3 == 0 || mountainWithoutCurated)
                {
                    float scale = .07f + (float)random.NextDouble() * (family == 3 ? .25f : .17f);
                    if (family == 3 && t % 19 == 0) scale = .4f + (float)random.NextDouble() * .4f;
                    debris.Add(Matrix4x4.TRS(PreviewOrigin + new Vector3(px, h - scale * .25f, pz), rotation, new Vector3(scale, scale * .55f, scale)) * _showcaseDebrisNative);
                }
                // Grass passes a density roll, and families 2 and 4 then thin it to every ninth or
                // fifth candidate.
                if (grass.Count == 0 || random.NextDouble() > density) continue;
                if (family == 2 && t % 9 != 0) continue;
                if (family == 4 && t % 5 != 0) continue;
                // Candidates cycle through the kept clutters by t, and scale is drawn between the
                // clutter's min and max times the renderer's own scale.
                int i = t % grass.Count;
                var prefab = grass[i].m_prefab.GetComponent<InstanceRenderer>();
                float s = Mathf.Lerp(grass[i].m_scaleMin, grass[i].m_scaleMax, (float)random.NextDouble());
                matrices[i].Add(Matrix4x4.TRS(PreviewOrigin + new Vector3(px, h - .035f, pz), rotation, prefab.m_scale * s));
            }
            Vector3 cell = PreviewOrigin + new Vector3(x + 4, BasinHeight(x + 4, z + 4), z + 4);
            _clutter.Add(_showcaseDebris, _showcaseDebrisMaterials[family], 0, debris, cell);
            for (int i = 0; i < matrices.Length; i++)
            {
                var prefab = grass[i].m_prefab.GetComponent<InstanceRenderer>();
                _clutter.Add(prefab.m_mesh, ShowcaseClutterMaterial(prefab.m_material, family), 0, matrices[i], cell);
            }
            // Reeds are placed only if a reed clutter was found and the cell centre is within 12
            // units of the shore.
            if (_basinReeds == null || _basinSurface.ShoreDistance(x + 4, z + 4) >= 12)
                return;
            var reeds = new List<Matrix4x4>();
            var reedPrefab = _basinReeds.m_prefab.GetComponent<InstanceRenderer>();
            float riverWater = 0;
            for (int t = 0; t < 48; t++)
            {
                float px = x + (float)random.NextDouble() * 8, pz = z + (float)random.NextDouble() * 8;
                float py = BasinHeight(px, pz), water = _basinSurface.Water(px, pz);
                // Where Water reports no surface, the river level is used within half-width + 16
                // of the river. Otherwise a level of -4 is used.
                if (float.IsNegativeInfinity(water))
                    water = FracturedBasinLayout.RiverDistance(px, pz, out riverWater) < FracturedBasinLayout.RiverHalfWidth(px, pz) + 16 ? riverWater : -4;
                // A reed needs to be within 4.5 units of the shore, with ground from 0.35 below to
                // 2.4 above the water, a clear spot and a slope with normal.y ≥ 0.72. Its scale is
                // then enlarged 1.05 to 1.35 times.
                if (_basinSurface.ShoreDistance(px, pz) > 4.5f || py < water - .35f || py > water + 2.4f || _basinSurface.Reserved(px, pz, -.5f) || _basinSurface.Opening(px, pz) || BasinNormal(px, pz).y < .72f)
                    continue;
                float scale = Mathf.Lerp(_basinReeds.m_scaleMin, _basinReeds.m_scaleMax, (float)random.NextDouble()) * (1.05f + (float)random.NextDouble() * .3f);
                reeds.Add(Matrix4x4.TRS(PreviewOrigin + new Vector3(px, py - .1f, pz), Quaternion.Euler(0, (float)random.NextDouble() * 360f, 0), reedPrefab.m_scale * scale));
            }
            _clutter.Add(reedPrefab.m_mesh, ShowcaseClutterMaterial(reedPrefab.m_material, 1), 0, reeds, cell);
        }

        /// <summary>
        /// Each step stores the asset name, or an empty string if it cannot be resolved. Consumers
        /// test Length and fall back to the recipe's own prefab.
        /// </summary>
        private IEnumerable<Action> BasinEcologyPalette()
        {
            foreach (var asset in new[] { ("oak", "Oak1", true), ("root", "HugeRoot1", false), ("tor", "HeathRockPillar", false), ("ice", "ice_rock1", false) })
                yield return () =>
                {
                    string resolved = _scenery.TryEcologyAsset(asset.Item2, asset.Item3, out string detail) ? asset.Item2 : "";
                    switch (asset.Item1) { case "oak": _basinOak = resolved; break; case "root": _basinAncientRoot = resolved; break; case "tor": _basinTor = resolved; break; case "ice": _basinIce = resolved; break; }
                    _basinEvidence.Append("ecology:").Append(asset.Item1).Append(':').Append(resolved).Append('|');
                    BeyondPlugin.Instance?.LoggerForWorld("Basin ecology palette " + asset.Item1 + ": " + (resolved.Length > 0 ? resolved : "retained native recipe (" + detail + ")"));
                };
        }
        /// <summary>
        /// The fixed seed is drawn while the sequence is enumerated, so positions do not depend on
        /// when steps run. There are twelve pockets of 18 trees, each placed 5 to 18 units from the
        /// pocket centre, and eight pockets of 7 landmarks.
        /// </summary>
        private IEnumerable<Action> BasinEcologyGroups()
        {
            var random = new System.Random(541907);
            foreach (var pocket in new[] { (-36f, 36f, 4), (-3f, 37f, 4), (35f, 43f, 4), (65f, 25f, 0), (88f, -7f, 0), (84f, -46f, 0), (56f, -83f, 0), (-12f, -84f, 0), (-52f, -31f, 1), (-30f, 0f, 1), (57f, -9f, 1), (-73f, -49f, 1) })
            {
                for (int i = 0; i < 18; i++)
                {
                    float angle = (float)random.NextDouble() * Mathf.PI * 2, distance = 5 + (float)random.NextDouble() * 13;
                    float x = pocket.Item1 + Mathf.Cos(angle) * distance, z = pocket.Item2 + Mathf.Sin(angle) * distance, yaw = (float)random.NextDouble() * 360;
                    int family = pocket.Item3, index = i;
                    // Swamp trees are 18 to 31 long, and others 13 to 22.
                    float length = family == 1 ? 18 + (float)random.NextDouble() * 13 : 13 + (float)random.NextDouble() * 9;
                    yield return () => {
                        // The shore check runs when the step runs, so a swamp tree more than 16
                        // units from the shore is skipped and not counted.
                        if (family == 1 && _basinSurface.ShoreDistance(x, z) > 16) return;
                        var recipe = _showcaseRecipes[family];
                        // Every third tree (index 0, 3, …) uses OtherTree. The counter increments
                        // only when BasinNatural reports a placement.
                        if (BasinNatural(index % 3 == 0 ? recipe.OtherTree : recipe.Tree, x, z, length, yaw, true, false, .45f, false, null, family == 4 && BasinHeight(x, z) > 38)) _basinEcologyTrees++;
                    };
                }
            }
            foreach (var pocket in new[] { (-155f, 49f, 2), (-148f, -53f, 2), (-109f, -16f, 2), (-46f, 145f, 4), (48f, 150f, 4), (-53f, -23f, 1), (51f, -5f, 1), (-74f, -50f, 1) })
            {
                for (int i = 0; i < 7; i++)
                {
                    float x = pocket.Item1 + (float)random.NextDouble() * 22 - 11, z = pocket.Item2 + (float)random.NextDouble() * 20 - 10, yaw = (float)random.NextDouble() * 360;
                    int family = pocket.Item3;
                    // Swamp landmarks are 5 to 9 long. Elsewhere the first two are 10 to 15 and
                    // the rest 2 to 6.
                    float length = family == 1 ? 5 + (float)random.NextDouble() * 4 : i < 2 ? 10 + (float)random.NextDouble() * 5 : 2 + (float)random.NextDouble() * 4;
                    // Swamp takes the ancient root or the swamp log, family 4 the ice or its rock,
                    // and the rest the tor or the plains rock. Each passes length × 0.22 (swamp)
                    // or 0.25.
                    yield return () => { string a = family == 1 ? _basinAncientRoot.Length > 0 ? _basinAncientRoot : _showcaseRecipes[1].Log : family == 4 ? _basinIce.Length > 0 ? _basinIce : _showcaseRecipes[4].Rock : _basinTor.Length > 0 ? _basinTor : _showcaseRecipes[2].Rock; if (BasinNatural(a, x, z, length, yaw, false, false, length * (family == 1 ? .22f : .25f), false, null, family == 4)) _basinEcologyLandmarks++; };
                }
            }
            yield return () => BeyondPlugin.Instance?.LoggerForWorld("Basin authored ecology additions: trees=" + _basinEcologyTrees + ", large roots/tors/ice=" + _basinEcologyLandmarks + "; rejected candidates remain omitted.");
        }

        /// <summary>
        /// Places sixty rocks around five pockets and fifteen logs around three. Of each rock
        /// group, the first three are 5 to 9 long and the rest 0.6 to 3.1.
        /// </summary>
        private IEnumerable<Action> BasinFocalScenery()
        {
            var random = new System.Random(771203);
            foreach (var pocket in new[] { new Vector2(-153, 4), new Vector2(-164, 43), new Vector2(-118, -91), new Vector2(-88, 145), new Vector2(177, -43) })
                for (int i = 0; i < 12; i++)
                {
                    float x = pocket.x + (float)random.NextDouble() * 18 - 9, z = pocket.y + (float)random.NextDouble() * 14 - 7;
                    float length = i < 3 ? 5 + (float)random.NextDouble() * 4 : .6f + (float)random.NextDouble() * 2.5f, yaw = (float)random.NextDouble() * 360;
                    // Only the pocket at z = 145 takes the family 4 rock. The prefab name is read
                    // during enumeration, not when the step runs.
                    string prefab = pocket.y > 100 ? _showcaseRecipes[4].Rock : _showcaseRecipes[2].Rock;
                    yield return () => BasinNatural(prefab, x, z, length, yaw, false, false, length * .38f, false, null, false);
                }
            foreach (var pocket in new[] { new Vector2(95, 90), new Vector2(132, 62), new Vector2(111, 25) })
                for (int i = 0; i < 5; i++)
                {
                    float x = pocket.x + (float)random.NextDouble() * 12 - 6, z = pocket.y + (float)random.NextDouble() * 12 - 6, length = 3 + (float)random.NextDouble() * 4, yaw = (float)random.NextDouble() * 360;
                    yield return () => BasinNatural(_showcaseRecipes[0].Log, x, z, length, yaw, false, true, .25f, false, null, false);
                }
        }
    }
}
