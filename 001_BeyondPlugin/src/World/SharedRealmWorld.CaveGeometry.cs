/*
 * Builds parts of a shared world: it clips lake-patch triangles for several basin layouts into a
 * mesh, prepares the Auric materials and height lookups, and generates the scenery and ground
 * cover for a five-section showcase landscape. The showcase generators return lazy sequences of
 * Action steps instead of placing objects themselves. The caller has to run each step in the order
 * it is yielded, because later steps read fields filled by earlier ones: recipes, debris meshes,
 * debris materials and grass lists. All showcase placement is relative to LegacyPreviewOrigin and
 * goes under _root. Materials created here are added to _materials, and placed objects raise the
 * _preview* counters.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Beyond.Core;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Beyond.Plugin.World
{
    internal sealed partial class SharedRealmWorld : IDisposable
    {
        /// <summary>
        /// Fixed world anchors, one per layout. Every anchor sits at y = 6000, and local layout
        /// coordinates are offset from these points.
        /// </summary>
        public static readonly Vector3 Origin = new Vector3(-6500f, 6000f, -6500f);
        public static readonly Vector3 PreviewOrigin = new Vector3(6000f, 6000f, -4500f);
        public static readonly Vector3 Revision5BasinOrigin = new Vector3(2500f, 6000f, -4500f);
        public static readonly Vector3 Revision4BasinOrigin = new Vector3(2500f, 6000f, -8200f);
        public static readonly Vector3 Revision3BasinOrigin = new Vector3(-1000f, 6000f, -8200f);
        public static readonly Vector3 Revision2BasinOrigin = new Vector3(-3000f, 6000f, -8200f);
        public static readonly Vector3 LegacyBasinOrigin = new Vector3(-5000f, 6000f, -8200f);
        public static readonly Vector3 LegacyPreviewOrigin = new Vector3(-5000f, 6000f, -6500f);
        /// <summary>
        /// Oscillates around 23 with a combined amplitude of at most 2, so the result stays within
        /// 21 to 25. At t = 0 it gives 23 + 0 + 0.8 = 23.8.
        /// </summary>
        internal static float SwayHeight(float t) => 23f + Mathf.Sin(t * 3f) * 1.2f + Mathf.Cos(t * 5f) * .8f;
        /// <summary>
        /// Clips a triangle to the region where Revision2ClipDistance is zero or more, then
        /// fan-triangulates the kept polygon into d.mesh and grows d.bounds. Clipping one triangle
        /// against one boundary leaves 0, 3 or 4 vertices, so at most two triangles are emitted.
        /// </summary>
        void ClipRevision2Triangle(Vector3 a, Vector3 b, Vector3 c, ref LakePatchContext d)
        {
            var v = new List<Vector3> { a, b, c };
            var o = new List<Vector3>(4);
            for (int i = 0; i < 3; i++)
            {
                var one = v[i];
                var two = v[(i + 1) % 3];
                var da = Revision2ClipDistance(one, ref d);
                var db = Revision2ClipDistance(two, ref d);
                // The start vertex of the edge is kept only when it is inside.
                if (da >= 0) o.Add(one);
                // The edge crosses the boundary when its two ends have different signs. The
                // crossing point is found by linear interpolation: for da = 2 and db = -6, t = 2 /
                // 8 = 0.25 along the edge.
                if ((da >= 0) != (db >= 0)) o.Add(Vector3.Lerp(one, two, da / (da - db)));
            }
            // Fewer than three kept vertices means the triangle lies fully outside, so nothing is
            // emitted and the bounds stay unchanged.
            if (o.Count < 3) return;
            // Fans out from the first kept vertex. A 4-vertex polygon gives the triangles (0,1,2)
            // and (0,2,3).
            for (int i = 1; i < o.Count - 1; i++) d.mesh.Triangle(o[0], o[i], o[i + 1], Revision2Uv(o[0]), Revision2Uv(o[i]), Revision2Uv(o[i + 1]), false);
            // d.any marks whether the bounds hold a point yet. The first kept point seeds a
            // zero-size box, and later points only encapsulate.
            foreach (var p in o)
                if (!d.any) { d.bounds = new Bounds(p, Vector3.zero); d.any = true; } else d.bounds.Encapsulate(p);
        }
        /// <summary>
        /// Takes the smaller of two tests, so a point counts as inside only when both pass: the
        /// basin height is at or below -4, and the lake mask is at least .09. For example, height
        /// -10 gives 6 and mask .15 gives .96, so the result is .96 (inside). Mask .05 gives -.64
        /// (outside).
        /// </summary>
        float Revision2ClipDistance(Vector3 p, ref LakePatchContext r) => Math.Min(-4f - Revision2BasinHeight(p.x, p.z), (BasinRevision2Layout.LakeMask(p.x, p.z) - .09f) * 16f);
        /// <summary>
        /// Planar UV taken from world x and z. The texture repeats every 25 units, so x = 50 maps
        /// to u = 2.
        /// </summary>
        internal static Vector2 Revision2Uv(Vector3 p) => new Vector2(p.x, p.z) * .04f;
        /// <summary>
        /// Converts world x and z into layout-local coordinates by subtracting the basin origin,
        /// then lifts the local floor height back by the origin's y.
        /// </summary>
        internal static float Revision3CaveFloor(float x, float z) => Revision3BasinOrigin.y + BasinRevision3Layout.CaveFloorHeight(x - Revision3BasinOrigin.x, z - Revision3BasinOrigin.z);
        /// <summary>
        /// Same clip and fan as the Revision2 version, but it tests against Revision3ClipDistance
        /// and uses Revision3Uv.
        /// </summary>
        void ClipRevision3Triangle(Vector3 a, Vector3 b, Vector3 c, ref LakePatchContext d)
        {
            var v = new List<Vector3> { a, b, c };
            var o = new List<Vector3>(4);
            for (int i = 0; i < 3; i++)
            {
                var one = v[i];
                var two = v[(i + 1) % 3];
                var da = Revision3ClipDistance(one, ref d);
                var db = Revision3ClipDistance(two, ref d);
                if (da >= 0) o.Add(one);
                if ((da >= 0) != (db >= 0)) o.Add(Vector3.Lerp(one, two, da / (da - db)));
            }
            if (o.Count < 3) return;
            for (int i = 1; i < o.Count - 1; i++) d.mesh.Triangle(o[0], o[i], o[i + 1], Revision3Uv(o[0]), Revision3Uv(o[i]), Revision3Uv(o[i + 1]), false);
            foreach (var p in o)
                if (!d.any) { d.bounds = new Bounds(p, Vector3.zero); d.any = true; } else d.bounds.Encapsulate(p);
        }
        /// <summary>
        /// Inside only when the Revision3 basin height is at or below -4 and the Revision3 lake
        /// mask is at least .09.
        /// </summary>
        float Revision3ClipDistance(Vector3 p, ref LakePatchContext r) => Math.Min(-4f - Revision3BasinHeight(p.x, p.z), (BasinRevision3Layout.LakeMask(p.x, p.z) - .09f) * 16f);
        internal static Vector2 Revision3Uv(Vector3 p) => new Vector2(p.x, p.z) * .04f;
        internal static float Revision4CaveFloor(float x, float z) => Revision4BasinOrigin.y + BasinRevision4Layout.CaveFloorHeight(x - Revision4BasinOrigin.x, z - Revision4BasinOrigin.z);
        /// <summary>
        /// Same clip and fan, using the Revision4 distance and UV.
        /// </summary>
        void ClipRevision4Triangle(Vector3 a, Vector3 b, Vector3 c, ref LakePatchContext d)
        {
            var v = new List<Vector3> { a, b, c };
            var o = new List<Vector3>(4);
            for (int i = 0; i < 3; i++)
            {
                var one = v[i];
                var two = v[(i + 1) % 3];
                var da = Revision4ClipDistance(one, ref d);
                var db = Revision4ClipDistance(two, ref d);
                if (da >= 0) o.Add(one);
                if ((da >= 0) != (db >= 0)) o.Add(Vector3.Lerp(one, two, da / (da - db)));
            }
            if (o.Count < 3) return;
            for (int i = 1; i < o.Count - 1; i++) d.mesh.Triangle(o[0], o[i], o[i + 1], Revision4Uv(o[0]), Revision4Uv(o[i]), Revision4Uv(o[i + 1]), false);
            foreach (var p in o)
                if (!d.any) { d.bounds = new Bounds(p, Vector3.zero); d.any = true; } else d.bounds.Encapsulate(p);
        }
        /// <summary>
        /// Inside only when the Revision4 basin height is at or below -4 and the Revision4 lake
        /// mask is at least .09.
        /// </summary>
        float Revision4ClipDistance(Vector3 p, ref LakePatchContext r) => Math.Min(-4f - Revision4BasinHeight(p.x, p.z), (BasinRevision4Layout.LakeMask(p.x, p.z) - .09f) * 16f);
        internal static Vector2 Revision4Uv(Vector3 p) => new Vector2(p.x, p.z) * .04f;
        internal static float Revision5CaveFloor(float x, float z) => Revision5BasinOrigin.y + BasinRevision5Layout.CaveFloorHeight(x - Revision5BasinOrigin.x, z - Revision5BasinOrigin.z);
        /// <summary>
        /// Same clip and fan, using the Revision5 distance and UV.
        /// </summary>
        void ClipRevision5Triangle(Vector3 a, Vector3 b, Vector3 c, ref LakePatchContext d)
        {
            var v = new List<Vector3> { a, b, c };
            var o = new List<Vector3>(4);
            for (int i = 0; i < 3; i++)
            {
                var one = v[i];
                var two = v[(i + 1) % 3];
                var da = Revision5ClipDistance(one, ref d);
                var db = Revision5ClipDistance(two, ref d);
                if (da >= 0) o.Add(one);
                if ((da >= 0) != (db >= 0)) o.Add(Vector3.Lerp(one, two, da / (da - db)));
            }
            if (o.Count < 3) return;
            for (int i = 1; i < o.Count - 1; i++) d.mesh.Triangle(o[0], o[i], o[i + 1], Revision5Uv(o[0]), Revision5Uv(o[i]), Revision5Uv(o[i + 1]), false);
            foreach (var p in o)
                if (!d.any) { d.bounds = new Bounds(p, Vector3.zero); d.any = true; } else d.bounds.Encapsulate(p);
        }
        /// <summary>
        /// Inside only when the Revision5 basin height is at or below -4 and the Revision5 lake
        /// mask is at least .09.
        /// </summary>
        float Revision5ClipDistance(Vector3 p, ref LakePatchContext r) => Math.Min(-4f - Revision5BasinHeight(p.x, p.z), (BasinRevision5Layout.LakeMask(p.x, p.z) - .09f) * 16f);
        internal static Vector2 Revision5Uv(Vector3 p) => new Vector2(p.x, p.z) * .04f;
        /// <summary>
        /// Builds the Auric surface materials, but only after the scene check passes. A failed
        /// check throws with the reported error before any material is made.
        /// </summary>
        void PrepareAuricMaterials()
        {
            _basinStage = "Preparing Auric Enclave materials…";
            if (!ConclavePrefabs.CheckScene(out var conclaveError)) throw new InvalidOperationException(conclaveError);
            _auricGold = Ground(new Color(.35f, .24f, .09f), new Color(.64f, .48f, .2f), "Auric weathered gold");
            _auricIvory = Ground(new Color(.54f, .53f, .44f), new Color(.8f, .77f, .65f), "Auric ivory stone");
            _auricBlue = Ground(new Color(.025f, .07f, .13f), new Color(.07f, .15f, .28f), "Auric recessed blue");
            _auricEarth = Ground(new Color(.29f, .23f, .15f), new Color(.43f, .35f, .24f), "Auric rocky earth");
            // The crystal is a copy of the ivory material, recoloured. It is created here rather
            // than through Ground, and is added to _materials at the end of this method.
            _auricCrystal = new Material(_auricIvory) { name = "Auric crystal" };
            _auricCrystal.color = new Color(.15f, .64f, .84f);
            // Emission is enabled only when the copied shader exposes _EmissionColor.
            if (_auricCrystal.HasProperty("_EmissionColor"))
            {
                _auricCrystal.EnableKeyword("_EMISSION");
                _auricCrystal.SetColor("_EmissionColor", new Color(.06f, .42f, .6f));
            }
            _materials.Add(_auricCrystal);
        }
        /// <summary>
        /// Same local-to-world height conversion as the cave-floor helpers, here anchored at
        /// PreviewOrigin.
        /// </summary>
        float AuricHeight(float x, float z) => PreviewOrigin.y + _auricSurface.Height(x - PreviewOrigin.x, z - PreviewOrigin.z);
        /// <summary>
        /// Physics.SyncTransforms pushes pending transform changes to the physics scene, so
        /// raycasts and overlaps that follow see the placed enclave.
        /// </summary>
        void FinishAuricEnclave() { _basinEvidence.Append("auric1:27:8:bounty|continuous-backing2|fitted-architecture2|"); Physics.SyncTransforms(); }
        /// <summary>
        /// A basin cell counts as closed wherever the surface reports no opening.
        /// </summary>
        bool BasinClosed(float xx, float zz) => !_basinSurface.Opening(xx, zz);
        /// <summary>
        /// CaveProfile's x component is divided by 8.6 before scaling the side vector. A profile of
        /// (17.2, 3) gives center + side * 2 + up * 3.
        /// </summary>
        internal static Vector3 CaveWallPoint(Vector3 center, Vector3 side, int index, float run, bool outer)
        {
            var profile = CaveProfile(index, run, outer);
            return center + side * (profile.x / 8.6f) + Vector3.up * profile.y;
        }
        /// <summary>
        /// Sections 1 to 5 are centred at z = 128, 256 … 640. The enumerator reads _showcaseRecipes
        /// only after it is resumed past the first step, and each loop body declares its own
        /// locals, so every lambda captures the values of its own iteration.
        /// </summary>
        IEnumerable<Action> ShowcaseScenery()
        {
            yield return PrepareShowcaseRecipes;
            for (int section = 1; section < 6; section++)
            {
                int center = section * 128;
                // A fixed seed per section makes the layout repeat exactly between runs. Every
                // condition below draws from this generator, and the short-circuited tests change
                // how many draws are made, so reordering or adding a draw shifts everything placed
                // after it.
                var random = new System.Random(96217 + section * 1379);
                var recipe = _showcaseRecipes[section];
                // Sampling uses the larger of the two recipes' tree counts, so both the current
                // and the previous recipe can reach their own density.
                int attempts = Math.Max(recipe.Trees, _showcaseRecipes[section - 1].Trees);
                for (int i = 0; i < attempts; i++)
                {
                    float x = (float)random.NextDouble() * 118f - 59f;
                    float z = center - 60 + (float)random.NextDouble() * 120f;
                    // Transition(z) serves as the probability of using this section's recipe
                    // rather than the previous one, which blends the trees across the section
                    // border.
                    var pick = random.NextDouble() < LandscapePreviewLayout.Transition(z) ? recipe : _showcaseRecipes[section - 1];
                    // Accepting with probability Trees / attempts keeps each recipe near its own
                    // count. With 40 attempts, a recipe with 20 trees passes this test about half
                    // the time.
                    if (pick.Trees == 0 || pick.Tree.Length == 0 || random.NextDouble() > (float)pick.Trees / Math.Max(1, attempts)
                        || PreviewReserved(x, z, 2f) || PreviewDensity(x, z) < random.NextDouble() * .8) continue;
                    // The recipe in slot 2 gets short trees of 4 to 9 units. All other recipes get
                    // 14 to 27 units.
                    float height = ReferenceEquals(pick, _showcaseRecipes[2]) ? 4f + (float)random.NextDouble() * 5f : 14f + (float)random.NextDouble() * 13f;
                    float yaw = (float)random.NextDouble() * 360f;
                    // Every third attempt uses the alternate tree prefab.
                    string prefab = i % 3 == 0 ? pick.OtherTree : pick.Tree;
                    yield return () => { PreviewNatural(prefab, x, z, height, yaw, false, .55f, false); _previewTrees++; };
                }
                for (int i = 0; i < recipe.Shrubs; i++)
                {
                    float x = (float)random.NextDouble() * 122f - 61f;
                    float z = center - 61 + (float)random.NextDouble() * 122f;
                    if (PreviewReserved(x, z, .35f) || PreviewDensity(x, z) < random.NextDouble() * .75) continue;
                    float length = .5f + (float)random.NextDouble() * 1.5f;
                    float yaw = (float)random.NextDouble() * 360f;
                    yield return () => { PreviewNatural(recipe.Shrub, x, z, length, yaw, false, .12f, false); _previewShrubs++; };
                }
                // 210 rock attempts per section are placed on nine rings. Consecutive rings step
                // by the golden angle, 2.39996 radians, and each section adds .43 radians of
                // rotation. The ring x radius grows by 3 per ring, the z spread stays at 42, and
                // each point is jittered.
                for (int i = 0; i < 210; i++)
                {
                    int ring = i % 9;
                    float angle = ring * 2.39996f + section * .43f;
                    float x = Mathf.Cos(angle) * (22 + ring * 3) + (float)random.NextDouble() * 20f - 10f;
                    float z = center + Mathf.Sin(angle) * 42f + (float)random.NextDouble() * 19f - 9.5f;
                    // Every eleventh rock is a large one of 5 to 10 units. Its reserve radius
                    // scales with its length, while small rocks reserve a fixed 1.
                    bool large = i % 11 == 0;
                    float length = large ? 5f + (float)random.NextDouble() * 5f : .6f + (float)random.NextDouble() * 2.2f;
                    // Rocks are also kept inside the section's 122-unit square around its centre.
                    if (PreviewReserved(x, z, large ? length * .48f : 1f) || Math.Abs(x) > 61f || Math.Abs(z - center) > 61f) continue;
                    string prefab = i % 3 == 0 ? recipe.OtherRock : recipe.Rock;
                    float yaw = (float)random.NextDouble() * 360f;
                    yield return () => { PreviewNatural(prefab, x, z, length, yaw, false, length * (large ? .38f : .48f), false); _previewRocks++; };
                }
                // Deadwood is placed only when the recipe has a log prefab. Section 1 tries 85
                // times, section 5 tries 64 times, and the others try 32 times.
                if (recipe.Log.Length > 0)
                    for (int i = 0; i < (section == 1 ? 85 : section == 5 ? 64 : 32); i++)
                    {
                        float x = (float)random.NextDouble() * 112f - 56f;
                        float z = center - 53 + (float)random.NextDouble() * 106f;
                        // Two of every three are fallen logs of 3 to 8 units; the rest are stumps.
                        bool fallen = i % 3 != 0;
                        float length = fallen ? 3f + (float)random.NextDouble() * 5f : 1f + (float)random.NextDouble() * 1.5f;
                        if (PreviewReserved(x, z, fallen ? length * .5f : 1f) || PreviewDensity(x, z) < .35f) continue;
                        string prefab = fallen ? recipe.Log : recipe.Stump;
                        float yaw = (float)random.NextDouble() * 360f;
                        yield return () => { PreviewNatural(prefab, x, z, length, yaw, fallen, .3f, false); _previewDeadwood++; };
                    }
                // Seven light spots run along the path, 15 units apart from center - 48, and
                // alternate 7 units to its left and right.
                for (int i = 0; i < 7; i++)
                {
                    float z = center - 48 + i * 15;
                    float x = LandscapePreviewLayout.PathX(z) + (i % 2 == 0 ? -7 : 7);
                    var color = recipe.Light;
                    // Section 2, and every third spot elsewhere, gets a torch instead of glowing
                    // plants.
                    if (section == 2 || i % 3 == 0)
                    {
                        yield return () => ShowcaseTorch(x, z);
                        continue;
                    }
                    for (int j = 0; j < 5; j++)
                    {
                        float xx = x + (float)random.NextDouble() * 3f - 1.5f;
                        float zz = z + (float)random.NextDouble() * 3f - 1.5f;
                        float length = section == 3 || section == 5 ? 1.8f + (float)random.NextDouble() * 2f : .65f + (float)random.NextDouble() * .65f;
                        float yaw = (float)random.NextDouble() * 360f;
                        yield return () =>
                        {
                            // The height callback receives world coordinates and converts them
                            // back to preview-local coordinates before sampling the collision
                            // height.
                            _scenery.PlaceLandscape(_root.transform, recipe.Glow, LegacyPreviewOrigin + new Vector3(xx, 0f, zz), length, yaw, Vector3.up, false, length * .3f,
                                (px, pz) => LegacyPreviewOrigin.y + PreviewCollisionHeight(px - LegacyPreviewOrigin.x, pz - LegacyPreviewOrigin.z), true, section == 4, color, false, 0f);
                            _previewPlants++;
                        };
                    }
                    // One light per plant cluster, placed 1.2 units above the ground at the
                    // cluster's centre.
                    yield return () => _plantLights.Add(LegacyPreviewOrigin + new Vector3(x, PreviewCollisionHeight(x, z) + 1.2f, z), color);
                }
            }
            foreach (var step in ShowcaseVaults()) yield return step;
        }
        /// <summary>
        /// The torch is sunk .1 below the surface. Its light sits 1.7 above that base and is always
        /// warm orange.
        /// </summary>
        void ShowcaseTorch(float x, float z)
        {
            var position = LegacyPreviewOrigin + new Vector3(x, PreviewCollisionHeight(x, z) - .1f, z);
            _scenery.Place(_root.transform, "piece_groundtorch", position, new Vector3(1f, 2f, 1f), 0f, true, false, false, false, true);
            _plantLights.Add(position + Vector3.up * 1.7f, new Color(1f, .64f, .25f));
        }
        /// <summary>
        /// Ten pairs of large rocks flank the path from z = 340 in steps of 9, each 17 units to a
        /// side and sunk 5 below ground. Every even step adds a roof rock 12 above the path, which
        /// gives five covered spans.
        /// </summary>
        IEnumerable<Action> ShowcaseVaults()
        {
            for (int i = 0; i < 10; i++)
            {
                float z = 340 + i * 9;
                float x = LandscapePreviewLayout.PathX(z);
                float h = PreviewCollisionHeight(x, z);
                foreach (int side in new[] { -1, 1 })
                {
                    float xx = x + side * 17;
                    float yaw = i * 37 + side * 29;
                    yield return () => _scenery.Place(_root.transform, "Rock_7", LegacyPreviewOrigin + new Vector3(xx, h - 5f, z), new Vector3(18f, 27f, 17f), yaw, false, false, false, false, false);
                }
                if (i % 2 == 0)
                    yield return () => _scenery.Place(_root.transform, "Rock_7", LegacyPreviewOrigin + new Vector3(x, h + 12f, z), new Vector3(39f, 13f, 18f), i * 51, false, false, false, false, false);
            }
            // Two small ruins, at z = 374 and z = 650, are each set 13 units off the path.
            foreach (float center in new[] { 374f, 650f })
            {
                float x = LandscapePreviewLayout.PathX(center) - 13f;
                // Three rows of six wall pieces run from centre - 5 to centre + 5 in steps of 2.
                // Each row sits one unit above the last.
                for (int row = 0; row < 3; row++)
                    for (int i = 0; i < 6; i++)
                    {
                        float z = center - 5f + i * 2;
                        float y = PreviewCollisionHeight(x - 4f, z) - .25f + row;
                        yield return () => _scenery.PlaceNative(_root.transform, "stone_wall_2x1", LegacyPreviewOrigin + new Vector3(x - 4f, y, z), 90f);
                    }
                // Both ends of each ruin get a pair of pillars 8 apart. The two arches face each
                // other, one at yaw 0 and the other at yaw 180.
                foreach (float z in new[] { center - 5f, center + 5f })
                {
                    float y = PreviewCollisionHeight(x, z) - .25f;
                    yield return () => _scenery.PlaceNative(_root.transform, "stone_pillar", LegacyPreviewOrigin + new Vector3(x - 4f, y, z), 0f);
                    yield return () => _scenery.PlaceNative(_root.transform, "stone_pillar", LegacyPreviewOrigin + new Vector3(x + 4f, y, z), 0f);
                    yield return () => _scenery.PlaceNative(_root.transform, "stone_arch", LegacyPreviewOrigin + new Vector3(x - 3f, y + 2f, z), 0f);
                    yield return () => _scenery.PlaceNative(_root.transform, "stone_arch", LegacyPreviewOrigin + new Vector3(x + 3f, y + 2f, z), 180f);
                }
            }
        }
        /// <summary>
        /// Produces setup steps first and patch steps after them. The patches read _showcaseDebris,
        /// _showcaseDebrisNative, _showcaseDebrisMaterials and _showcaseGrass, which are filled
        /// only when the earlier steps run.
        /// </summary>
        IEnumerable<Action> ShowcaseGroundCover()
        {
            yield return () =>
            {
                // The debris material from LandscapeDebris is discarded; each section gets its own
                // copy below. Grass slot 0 reuses the preview grass.
                _scenery.LandscapeDebris(out _showcaseDebris, out Material _, out _showcaseDebrisNative);
                _showcaseGrass[0] = _previewGrass;
            };
            for (int section = 1; section < 6; section++)
            {
                int id = section;
                yield return () =>
                {
                    // Copies the even-indexed showcase material of the section, with instancing
                    // enabled.
                    var debris = new Material(_showcaseMaterials[id * 2]) { name = "Beyond small ground debris " + id, enableInstancing = true };
                    _showcaseDebrisMaterials[id] = debris;
                    _materials.Add(debris);
                    // Section 3 maps to Biome.None, which is zero, so the bitwise test below
                    // matches no clutter and that section gets no grass.
                    var biome = id switch
                    {
                        1 => Heightmap.Biome.Swamp,
                        2 => Heightmap.Biome.Plains,
                        4 => Heightmap.Biome.Mountain,
                        5 => Heightmap.Biome.AshLands,
                        _ => Heightmap.Biome.None
                    };
                    var grass = new List<ClutterSystem.Clutter>();
                    _showcaseGrass[id] = grass;
                    foreach (var clutter in ClutterSystem.instance.m_clutter)
                    {
                        // Only enabled, instanced clutter of the section's biome is kept, and only
                        // when it has a prefab.
                        if (!clutter.m_enabled || !clutter.m_instanced || (clutter.m_biome & biome) == 0 || clutter.m_prefab == null) continue;
                        var renderer = clutter.m_prefab.GetComponent<InstanceRenderer>();
                        if (renderer?.m_mesh == null || renderer.m_material == null) continue;
                        // The shader support check is skipped on a null graphics device, so
                        // clutter is still collected when no rendering device exists.
                        if (SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null && !renderer.m_material.shader.isSupported) continue;
                        grass.Add(clutter);
                        _showcaseEvidence.Append(clutter.m_prefab.name).Append(':').Append(renderer.m_mesh.name).Append('|');
                        // At most three clutter kinds are kept per section.
                        if (grass.Count == 3) break;
                    }
                    // Section 1 falls back to the preview grass when its biome yields nothing.
                    if (id == 1 && grass.Count == 0) grass.AddRange(_previewGrass);
                };
            }
            // The area is split into 8 × 8 patches covering x from -64 to 64 and z from 64 to 704.
            // That gives 16 columns by 80 rows, 1280 patch steps in all.
            for (int x = -64; x < 64; x += 8)
                for (int z = 64; z < 704; z += 8)
                {
                    int xx = x, zz = z;
                    yield return () => ShowcaseClutterPatch(xx, zz);
                }
        }
        /// <summary>
        /// Caches one material per pair of source material and section. A new pair beyond the first
        /// 30 throws, which caps the number of copies made here.
        /// </summary>
        Material ShowcaseClutterMaterial(Material source, int section)
        {
            var key = (source, section);
            if (_showcaseClutterMaterials.TryGetValue(key, out var material)) return material;
            // Only misses count toward the budget, because hits return earlier.
            if (_showcaseClutterMaterials.Count >= 30) throw new InvalidOperationException("Showcase clutter material budget exceeded.");
            material = new Material(source) { name = "Beyond local biome ground cover " + section, enableInstancing = true };
            if (material.HasProperty("_FadeDistanceMin")) material.SetFloat("_FadeDistanceMin", 40f);
            if (material.HasProperty("_FadeDistanceMax")) material.SetFloat("_FadeDistanceMax", 65f);
            // Mountain section 4 turns on the snow keyword.
            if (section == 4) material.EnableKeyword("_ADDSNOW_ON");
            _showcaseClutterMaterials.Add(key, material);
            _materials.Add(material);
            return material;
        }
        /// <summary>
        /// Fills one 8 × 8 patch with instanced debris, and then with grass from the patch's
        /// section and the section before it. All of it is submitted to _clutter as batches centred
        /// on the patch.
        /// </summary>
        void ShowcaseClutterPatch(int x, int z)
        {
            // The section is taken at the patch's middle row, z + 4.
            int section = LandscapePreviewLayout.Section(z + 4f);
            // The seed comes from the patch coordinates, so each patch comes out the same on every
            // run.
            var random = new System.Random(38671 + x * 137 + z * 317);
            int count = section switch { 1 => 90, 2 => 110, 3 => 190, 4 => 115, _ => 180 };
            var debris = new List<Matrix4x4>(count);
            for (int i = 0; i < count; i++)
            {
                float px = x + (float)random.NextDouble() * 8f;
                float pz = z + (float)random.NextDouble() * 8f;
                if (PreviewReserved(px, pz, -.7f)) continue;
                float height = PreviewCollisionHeight(px, pz);
                float scale = .12f + (float)random.NextDouble() * .5f;
                if (section == 1 && height < 1.5f) continue;
                var rotation = Quaternion.FromToRotation(Vector3.up, PreviewNormal(px, pz)) * Quaternion.Euler(0f, (float)random.NextDouble() * 360f, 0f);
                // Debris is tilted to the surface normal, spun about a random yaw, flattened to
                // .55 of its height, sunk by a fifth of its scale and then multiplied by the
                // native debris transform.
                debris.Add(Matrix4x4.TRS(LegacyPreviewOrigin + new Vector3(px, height - scale * .2f, pz), rotation, new Vector3(scale, scale * .55f, scale)) * _showcaseDebrisNative);
            }
            var center = LegacyPreviewOrigin + new Vector3(x + 4, PreviewHeight(x + 4, z + 4), z + 4);
            _clutter.Add(_showcaseDebris, _showcaseDebrisMaterials[section], 0, debris, center);
            // Covers the previous section and this one, so grass blends across borders. Section 1
            // also draws from slot 0.
            for (int n = Math.Max(0, section - 1); n <= section; n++)
            {
                var grass = _showcaseGrass[n];
                if (grass.Count == 0) continue;
                // Grass tries per slot. Slot 3 gets none.
                int tries = n switch { 0 => 210, 1 => 210, 2 => 24, 4 => 36, 5 => 90, _ => 0 };
                var placed = new List<Matrix4x4>[grass.Count];
                for (int k = 0; k < placed.Length; k++) placed[k] = new List<Matrix4x4>();
                for (int i = 0; i < tries; i++)
                {
                    float px = x + (float)random.NextDouble() * 8f;
                    float pz = z + (float)random.NextDouble() * 8f;
                    // A candidate counts only where the surface itself belongs to slot n, which
                    // keeps each section's grass on its own ground.
                    if (LandscapePreviewLayout.SurfaceSection(px, pz) != n || PreviewReserved(px, pz, -.2f) || PreviewDensity(px, pz) < random.NextDouble() * .7f) continue;
                    float height = PreviewCollisionHeight(px, pz);
                    if (n == 1 && height < 1.5f) continue;
                    var normal = PreviewNormal(px, pz);
                    // Rejects slopes whose normal has a y component below .7, which is steeper
                    // than about 45.6 degrees.
                    if (normal.y < .7f) continue;
                    // Cycles through the kinds by attempt index rather than by random choice.
                    int kind = i % grass.Count;
                    var clutter = grass[kind];
                    var renderer = clutter.m_prefab.GetComponent<InstanceRenderer>();
                    float size = Mathf.Lerp(clutter.m_scaleMin, clutter.m_scaleMax, (float)random.NextDouble());
                    var rotation = Quaternion.FromToRotation(Vector3.up, normal) * Quaternion.Euler(0f, (float)random.NextDouble() * 360f, 0f);
                    placed[kind].Add(Matrix4x4.TRS(LegacyPreviewOrigin + new Vector3(px, height - .025f, pz), rotation, renderer.m_scale * size));
                }
                // One batch per clutter kind is submitted even when no instance was placed for
                // that kind.
                for (int k = 0; k < placed.Length; k++)
                {
                    var renderer = grass[k].m_prefab.GetComponent<InstanceRenderer>();
                    _clutter.Add(renderer.m_mesh, ShowcaseClutterMaterial(renderer.m_material, n), 0, placed[k], center);
                }
            }
        }
    }
}
