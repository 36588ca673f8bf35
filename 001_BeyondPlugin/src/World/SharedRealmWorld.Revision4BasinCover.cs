/*
 * Builds the basin's scenery as deferred work: each iterator yields System.Action closures that a
 * caller runs later, one small job at a time. Revision4BasinCover runs first a debris setup
 * action, then six per-family actions that fill _showcaseGrass and _showcaseDebrisMaterials, then
 * per-cell actions that read those arrays, so its actions must run in yield order. Trees, shrubs,
 * rocks, logs and place props go through Revision4BasinNatural, which rejects spots on reserved,
 * opening, wet or uneven ground and updates the rejected and placed counters. Glow points add
 * entries to _plantLights alongside the placed objects.
 */
using System.Collections;
using System.Collections.Generic;
using Beyond.Core;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Beyond.Plugin.World
{
    internal sealed partial class SharedRealmWorld : System.IDisposable
    {
        /// <summary>
        /// Yields one debris action, six family actions (ids 0 to 5), then a 52 by 52 grid of cell
        /// actions covering -208 to 208 in steps of 8. Cell actions index _showcaseGrass and
        /// _showcaseDebrisMaterials, so every family action must have run before any cell action.
        /// </summary>
        private IEnumerable<System.Action> Revision4BasinCover()
        {
            // Fetches the debris mesh and its native transform; the material output is discarded
            // because each family gets its own debris material below.
            yield return () => _scenery.LandscapeDebris(out _showcaseDebris, out Material _, out _showcaseDebrisNative);
            for (int family = 0; family < 6; family++)
            {
                // The for variable is shared across iterations, so it is copied before the closure
                // captures it; without the copy every action would see family == 6.
                int id = family;
                yield return () =>
                {
                    _showcaseGrass[id] = new List<ClutterSystem.Clutter>();
                    // Family 3 maps to Biome.None, and masking with None always gives None, so
                    // family 3 never collects clutter; family 4 is skipped by the id check below.
                    // Both end with empty lists, and their cells get debris only.
                    Heightmap.Biome biome = id switch
                    {
                        0 => Heightmap.Biome.BlackForest,
                        1 => Heightmap.Biome.Swamp,
                        2 => Heightmap.Biome.Plains,
                        4 => Heightmap.Biome.Mountain,
                        5 => Heightmap.Biome.AshLands,
                        _ => Heightmap.Biome.None
                    };
                    foreach (ClutterSystem.Clutter clutter in ClutterSystem.instance.m_clutter)
                    {
                        // Only enabled, instanced clutter with a prefab whose biome mask overlaps
                        // the family's biome is considered.
                        if (id == 4 || !clutter.m_enabled || !clutter.m_instanced || (clutter.m_biome & biome) == Heightmap.Biome.None
                            || clutter.m_prefab == null)
                        {
                            continue;
                        }
                        InstanceRenderer renderer = clutter.m_prefab.GetComponent<InstanceRenderer>();
                        // Needs a mesh and material; the shader support check is skipped when
                        // there is no graphics device, so headless runs still collect candidates.
                        if (renderer?.m_mesh == null || renderer.m_material == null
                            || !(SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null || renderer.m_material.shader.isSupported))
                        {
                            continue;
                        }
                        // Swamp reeds go to the front and other entries are appended only while
                        // fewer than three are held. Example: [a, b, c] plus reed r gives [r, a,
                        // b, c], trimmed to [r, a, b].
                        if (id == 1 && clutter.m_prefab.name.IndexOf("reed", System.StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            _showcaseGrass[id].Insert(0, clutter);
                        }
                        else if (_showcaseGrass[id].Count < 3)
                        {
                            _showcaseGrass[id].Add(clutter);
                        }
                        // Caps the list at three after a front insert pushed it to four.
                        if (_showcaseGrass[id].Count > 3)
                        {
                            _showcaseGrass[id].RemoveAt(3);
                        }
                        // Every candidate that passed the filters is logged as prefab:mesh|,
                        // including ones not kept in the list.
                        _revision4BasinEvidence.Append(clutter.m_prefab.name).Append(':').Append(renderer.m_mesh.name).Append('|');
                        // Non-swamp families stop at the first three matches; swamp keeps scanning
                        // so later reeds can still displace plain grass.
                        if (id != 1 && _showcaseGrass[id].Count == 3)
                        {
                            break;
                        }
                    }
                    // The debris material copies _showcaseMaterials[id * 2], so that array needs
                    // at least 11 entries for id 5; instancing is enabled because debris is drawn
                    // as instanced batches.
                    Material debrisMaterial = new Material(_showcaseMaterials[id * 2]) { name = "Beyond basin litter " + id, enableInstancing = true };
                    _showcaseDebrisMaterials[id] = debrisMaterial;
                    _materials.Add(debrisMaterial);
                };
            }
            for (int x = -208; x < 208; x += 8)
            {
                for (int z = -208; z < 208; z += 8)
                {
                    // Copies of the loop variables for the closure, for the same reason as id
                    // above.
                    int xx = x, zz = z;
                    yield return () => Revision4BasinCoverCell(xx, zz);
                }
            }
        }

        /// <summary>
        /// Fills one 8 by 8 cell with instanced debris and grass matrices. It uses the family lists
        /// and materials from Revision4BasinCover and hands the batches to _clutter keyed to the
        /// cell centre.
        /// </summary>
        private void Revision4BasinCoverCell(int x, int z)
        {
            // The cell is tested by its centre (x + 4, z + 4); cells whose centre is outside
            // travel bounds get nothing.
            if (!BasinRevision4Layout.InsideTravelBounds(x + 4f, 0f, z + 4f))
            {
                return;
            }
            // Seeded from the cell coordinates, so a cell produces the same layout on every build.
            // Example: x = -208, z = 0 gives seed 38671 - 28496 = 10175.
            System.Random random = new System.Random(38671 + x * 137 + z * 317);
            int family = BasinRevision4Layout.Family(x + 4f, z + 4f);
            List<ClutterSystem.Clutter> clutters = _showcaseGrass[family];
            // One matrix list per selected clutter, index-aligned with clutters so the batches at
            // the end match meshes.
            List<Matrix4x4>[] plants = new List<Matrix4x4>[clutters.Count];
            for (int i = 0; i < plants.Length; i++)
            {
                plants[i] = new List<Matrix4x4>();
            }
            List<Matrix4x4> debris = new List<Matrix4x4>();
            // Item4 of the setting's composition is the number of scatter attempts, not a count of
            // placed items; rejected attempts place nothing.
            int target = BasinRevision4Layout.Composition[BasinRevision4Layout.Setting(x + 4f, z + 4f)].Item4;
            float pocket = BasinRevision4Layout.Density(x + 4f, z + 4f);
            for (int attempt = 0; attempt < target; attempt++)
            {
                // Uniform random point inside the cell's 8 by 8 square.
                float cellX = x + (float)random.NextDouble() * 8f;
                float cellZ = z + (float)random.NextDouble() * 8f;
                if (_revision4BasinSurface.Reserved(cellX, cellZ, -0.7f) || _revision4BasinSurface.Opening(cellX, cellZ))
                {
                    continue;
                }
                float localHeight = Revision4BasinHeight(cellX, cellZ);
                // Points may sit up to 0.1 below the water level before being skipped.
                if (localHeight < _revision4BasinSurface.Water(cellX, cellZ) - 0.1f)
                {
                    continue;
                }
                Vector3 localNormal = Revision4BasinNormal(cellX, cellZ);
                // Rejects ground steeper than roughly 50 degrees (normal y below 0.64).
                if (localNormal.y < 0.64f)
                {
                    continue;
                }
                // Tilts the item onto the ground normal, then applies a random spin around its own
                // up axis.
                Quaternion rotation = Quaternion.FromToRotation(Vector3.up, localNormal)
                    * Quaternion.Euler(0f, (float)random.NextDouble() * 360f, 0f);
                // Families 2 to 5 get debris on every accepted attempt; families 0 and 1 only on
                // every third attempt.
                if ((family == 2 || family == 3 || family == 4 || family == 5) || attempt % 3 == 0)
                {
                    // Size runs 0.07 to 0.24, or 0.07 to 0.32 for family 3; every 19th family 3
                    // attempt, attempt 0 included, becomes a larger 0.4 to 0.8 stone.
                    float size = 0.07f + (float)random.NextDouble() * (family == 3 ? 0.25f : 0.17f);
                    if (family == 3 && attempt % 19 == 0)
                    {
                        size = 0.4f + (float)random.NextDouble() * 0.4f;
                    }
                    // Sinks each piece by a quarter of its size and flattens it to 0.55 height;
                    // the native transform is multiplied on the right, so it applies in mesh space
                    // first.
                    debris.Add(Matrix4x4.TRS(Revision4BasinOrigin + new Vector3(cellX, localHeight - size * 0.25f, cellZ),
                        rotation, new Vector3(size, size * 0.55f, size)) * _showcaseDebrisNative);
                }
                // Plants need a non-empty list and a draw under the pocket density; family 2
                // plants only on every ninth attempt and family 4 on every fifth, though family
                // 4's list is empty.
                if (clutters.Count == 0 || random.NextDouble() > pocket || (family == 2 && attempt % 9 != 0)
                    || (family == 4 && attempt % 5 != 0))
                {
                    continue;
                }
                // Round-robin by attempt index, so with three clutters attempts 0, 3, 6 use the
                // first one.
                int plant = attempt % clutters.Count;
                ClutterSystem.Clutter cover = clutters[plant];
                InstanceRenderer renderer = cover.m_prefab.GetComponent<InstanceRenderer>();
                // Scale is drawn between the clutter's own minimum and maximum, then applied over
                // the renderer's base scale.
                float plantScale = Mathf.Lerp(cover.m_scaleMin, cover.m_scaleMax, (float)random.NextDouble());
                plants[plant].Add(Matrix4x4.TRS(Revision4BasinOrigin + new Vector3(cellX, localHeight - 0.035f, cellZ),
                    rotation, renderer.m_scale * plantScale));
            }
            // All batches of the cell share its centre on the ground as visual origin.
            Vector3 visualOrigin = Revision4BasinOrigin + new Vector3(x + 4f, Revision4BasinHeight(x + 4f, z + 4f), z + 4f);
            // The debris batch is added even when no matrices were produced.
            _clutter.Add(_showcaseDebris, _showcaseDebrisMaterials[family], 0, debris, visualOrigin);
            for (int i = 0; i < plants.Length; i++)
            {
                InstanceRenderer renderer = clutters[i].m_prefab.GetComponent<InstanceRenderer>();
                _clutter.Add(renderer.m_mesh, ShowcaseClutterMaterial(renderer.m_material, family), 0, plants[i], visualOrigin);
            }
        }

        /// <summary>
        /// Places hand-picked rock outcrops and log piles. The single seeded generator is drawn in
        /// the iterator body, not inside the actions, so positions depend only on enumeration order
        /// and not on when the actions run.
        /// </summary>
        private IEnumerable<System.Action> Revision4BasinFocalScenery()
        {
            System.Random random = new System.Random(771203);
            // Five rock pockets with twelve exposures each, jittered by up to 9 units in x and 7
            // in z.
            foreach (Vector2 pocket in new[] { new Vector2(-153f, 4f), new Vector2(-164f, 43f), new Vector2(-118f, -91f), new Vector2(-88f, 145f), new Vector2(177f, -43f) })
            {
                for (int exposure = 0; exposure < 12; exposure++)
                {
                    float x = pocket.x + (float)random.NextDouble() * 18f - 9f;
                    float z = pocket.y + (float)random.NextDouble() * 14f - 7f;
                    // The first three exposures per pocket are large (5 to 9 long); the rest are
                    // 0.6 to 3.1.
                    float length = exposure < 3 ? 5f + (float)random.NextDouble() * 4f : 0.6f + (float)random.NextDouble() * 2.5f;
                    float yaw = (float)random.NextDouble() * 360f;
                    // Only the pocket at z 145 exceeds 100, so it alone uses recipe 4 rock; the
                    // others use recipe 2.
                    string prefab = pocket.y > 100f ? _showcaseRecipes[4].Rock : _showcaseRecipes[2].Rock;
                    // Buries each rock by 38% of its length; placement can still be refused by
                    // Revision4BasinNatural.
                    yield return () => Revision4BasinNatural(prefab, x, z, length, yaw, false, false, length * 0.38f);
                }
            }
            // Three log clusters of five fallen logs, 3 to 7 long, within 6 units of each centre.
            foreach (Vector2 pocket in new[] { new Vector2(95f, 90f), new Vector2(132f, 62f), new Vector2(111f, 25f) })
            {
                for (int repeat = 0; repeat < 5; repeat++)
                {
                    float x = pocket.x + (float)random.NextDouble() * 12f - 6f;
                    float z = pocket.y + (float)random.NextDouble() * 12f - 6f;
                    float length = 3f + (float)random.NextDouble() * 4f;
                    float yaw = (float)random.NextDouble() * 360f;
                    yield return () => Revision4BasinNatural(_showcaseRecipes[0].Log, x, z, length, yaw, false, true, 0.25f);
                }
            }
        }

        /// <summary>
        /// Builds a ground material from a raw RGBA32 buffer, which must hold exactly size * size *
        /// 4 bytes (262144 for the default 256). Negative families get clamped wrapping, others
        /// repeat.
        /// </summary>
        private Material Revision4BasinGroundMaterial(int family, bool path, byte[] pixels, int size = 256)
        {
            if (pixels == null || pixels.Length != size * size * 4)
            {
                throw new System.ArgumentException("Basin albedo must contain exactly one RGBA32 base mip.", nameof(pixels));
            }
            Texture2D albedo = new Texture2D(size, size, TextureFormat.RGBA32, true) { name = "Beyond original subdued terrain " + family + (path ? " path" : ""), wrapMode = family < 0 ? TextureWrapMode.Clamp : TextureWrapMode.Repeat, filterMode = FilterMode.Trilinear, anisoLevel = 4 };
            _textures.Add(albedo);
            // Only mip 0 is uploaded; Apply(true, true) generates the remaining mips and drops the
            // CPU-side copy, so the pixels cannot be read back afterwards.
            albedo.SetPixelData(pixels, 0);
            albedo.Apply(true, true);
            // One flat normal texture is created lazily and shared by every ground material this
            // method builds; it is created as linear data, as normal maps require.
            if (_revision4BasinFlatNormal == null)
            {
                _revision4BasinFlatNormal = new Texture2D(1, 1, TextureFormat.RGBA32, false, true)
                {
                    name = "Beyond flat compatible normal"
                };
                _revision4BasinFlatNormal.SetPixel(0, 0, new Color(0.5019608f, 0.5019608f, 1f, 0.5019608f));
                _revision4BasinFlatNormal.Apply(false, true);
                _textures.Add(_revision4BasinFlatNormal);
            }
            // Starts from the forest ground material and then overrides texture, tint and surface
            // detail so only the supplied albedo shows.
            Material material = _scenery.ForestGroundMaterial(path);
            material.name = "Beyond subdued " + family + (path ? " path" : " ground");
            material.mainTexture = albedo;
            material.mainTextureScale = Vector2.one;
            material.mainTextureOffset = Vector2.zero;
            if (material.HasProperty("_Color"))
            {
                material.color = Color.white;
            }
            // Every normal or bump slot gets the flat normal and every moss slot gets the albedo,
            // so no original detail texture remains; all texture scales are reset to one.
            foreach (string property in material.GetTexturePropertyNames())
            {
                if (property.IndexOf("normal", System.StringComparison.OrdinalIgnoreCase) >= 0
                    || property.IndexOf("bump", System.StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    material.SetTexture(property, _revision4BasinFlatNormal);
                }
                else if (property.IndexOf("moss", System.StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    material.SetTexture(property, albedo);
                }
                material.SetTextureScale(property, Vector2.one);
            }
            if (material.HasProperty("_MossColor"))
            {
                material.SetColor("_MossColor", Color.white);
            }
            // Zeroes moss, bump, gloss and metal strengths where the shader has them, leaving a
            // matte, unmossed surface.
            foreach (string float_ in new[] { "_MossAlpha", "_MossBlend", "_BumpScale", "_Glossiness", "_Metallic" })
            {
                if (material.HasProperty(float_))
                {
                    material.SetFloat(float_, 0f);
                }
            }
            // Family 4 turns on the shader's snow keyword.
            if (family == 4)
            {
                material.EnableKeyword("_ADDSNOW_ON");
            }
            return material;
        }

        /// <summary>
        /// Dresses one layout place with props chosen by its kind; every offset is in the place's
        /// frame, rotated by its yaw around the floor point c.
        /// </summary>
        private void Revision4DescribeBasinPlace(BasinRevision4Place p)
        {
            Vector3 c = Revision4BasinOrigin + V(p.Floor);
            Quaternion turn = Quaternion.Euler(0, p.Yaw, 0);
            // Lays a grid of floor planks: across columns 1.6 apart centred on the axis, steps 2
            // apart along forward, rising by 0.55 * rising per step. Example: steps 3, rising 5
            // puts planks at heights -2.75, 0 and 2.75.
            void Plank(float forward, float rising, int steps, int across, float yaw)
            {
                for (int u = 0; u < across; u++)
                {
                    Vector3 at = c + turn * new Vector3((u - (across - 1) / 2f) * 1.6f, 0, forward);
                    for (int v = 0; v < steps; v++)
                    {
                        _scenery.PlaceLandscape(_root.transform, "wood_floor_2x1", at + turn * new Vector3(0, rising * (v - (steps - 1) / 2f) * 0.55f, (v - (steps - 1) / 2f) * 2f), 2f, p.Yaw + yaw, Vector3.up, false, 0.11f, Terrain, true, true);
                    }
                }
            }
            void Place(string prefab, float side, float height, float forward, float yaw)
            {
                _scenery.PlaceLandscape(_root.transform, prefab, c + turn * new Vector3(side, height, forward), 2.7f, p.Yaw + yaw, Vector3.up, false, 0.18f, Terrain, true, true);
            }
            // Converts the rotated point back to basin-local coordinates because
            // Revision4BasinNatural adds the origin again; the log can still be rejected there.
            void Log(float side, float forward, float length, float phase, bool glow)
            {
                Vector3 at = c + turn * new Vector3(side, 0f, forward);
                Revision4BasinNatural(_showcaseRecipes[0].Log, at.x - Revision4BasinOrigin.x, at.z - Revision4BasinOrigin.z, length, p.Yaw + phase * 23f, false, true, 0.22f, glow, p.Light);
            }
            // Kinds are matched in order; any kind not listed falls to the final branch.
            if (p.Kind == BasinPlaceKind.EntryWatch)
            {
                Plank(-3f, 5f, 3, 1, 0);
                for (int side = -1; side <= 1; side += 2)
                {
                    Place("wood_pole2", side * 2f, -0.36f, 5f, 0);
                    Place("wood_pole", side * 2f, 1.64f, 5f, 0);
                }
                // The landing place is turned 180 degrees from the place's yaw.
                _scenery.Run(() => _scenery.PlaceLandscape(_root.transform, "karve_landingplace", c + turn * new Vector3(0, 0.2f, 4.8f), 3.2f, p.Yaw + 180, Vector3.up, false, 0.05f, Terrain, true, false, null, false, 0.08f));
                _scenery.Run(() => _scenery.PlaceLandscape(_root.transform, "Tab_jute", c + turn * new Vector3(-0.8f, 1.1f, 3f), 0.7f, p.Yaw, Vector3.up, false, 0.1f, Terrain, true, false));
                Log(4.8f, 3f, 1.2f, p.Id * 31, false);
                Log(-4.8f, 3f, 1.8f, p.Id * 41, false);
            }
            else if (p.Kind == BasinPlaceKind.RuinStairs)
            {
                Plank(-3f, 1f, 2, 2, 90);
                Plank(1f, 4f, 2, 1, 0);
                Log(-3.5f, 2.5f, 1.5f, p.Id * 31, false);
                Log(3.5f, -2f, 2f, p.Id * 43, false);
                AddBrazier(0f, -4f, -0.04f);
            }
            else if (p.Kind == BasinPlaceKind.LowFire)
            {
                Plank(-4f, -3f, 2, 1, 90);
                Plank(3f, 2f, 2, 1, 90);
                Log(-3f, 2f, 1.4f, p.Id * 29, false);
                Log(2f, -3f, 1.1f, p.Id * 37, false);
                AddBrazier(0f, -3.8f, -0.06f);
            }
            else if (p.Kind == BasinPlaceKind.FrameAnchor)
            {
                // Two glowing logs and two stone piles flank the axis at side ±1, then a gate of
                // poles frames a portal two units back.
                for (int side = -1; side <= 1; side += 2)
                {
                    AddBrazier(side, 0f, 0f);
                    Log(side * 2, 2.4f, p.Id % 2 == 0 ? 3.1f : 2.6f, side * 19, true);
                }
                Plank(-3f, 3.5f, 3, 1, 0);
                Log(0, 3f, 3.6f, p.Id * 47, false);
                for (int side = -1; side <= 1; side += 2)
                {
                    Place("wood_pole2", side, -0.35f, -2f, 0);
                    Place("wood_pole", side, 1.65f, -2f, 0);
                }
                _scenery.Run(() => _scenery.PlaceLandscape(_root.transform, "portal_wood", c + turn * new Vector3(0, 0.55f, -2f), 0.85f, p.Yaw, Vector3.up, false, 0.08f, Terrain, true, true));
            }
            else if (p.Kind == BasinPlaceKind.ThresholdTable)
            {
                Plank(-3f, 3f, 3, 2, 0);
                Plank(-3f, -1f, 2, 1, 90);
                for (int i = 0; i < 4; i++)
                {
                    Log(-2f + i * 1.3f, -1f + i % 2 * 1.8f, 1.3f + i % 3 * 0.6f, p.Id * 37 + i * 71, false);
                }
                Place("wood_pole2", 3f, -0.36f, 2f, 0);
                Place("wood_pole2", 3f, -0.36f, 0f, 0);
            }
            else if (p.Kind == BasinPlaceKind.Overlook)
            {
                // Nine slots 40 degrees apart on a 2.8 radius; slots 0 and 4 are skipped, leaving
                // seven wall pieces with two gaps.
                for (int i = 0; i < 9; i++)
                {
                    if (i == 0 || i == 4) continue;
                    float a = i * Mathf.PI * 2 / 9;
                    Place("stone_wall_2x1", Mathf.Cos(a) * 2.8f, -0.36f, Mathf.Sin(a) * 2.8f, 90 - i * 40);
                }
                AddBrazier(-1f, 0f, -0.1f);
                AddBrazier(1f, 0f, -0.1f);
                Plank(-3f, 3.4f, 3, 1, 0);
                Log(3f, 2f, 1.2f, p.Id * 13, false);
            }
            else if (p.Kind == BasinPlaceKind.Gateway)
            {
                // Four stone piles at the corners (±1, ±1) of the place.
                foreach (int side in new[] { -1, 1 })
                {
                    foreach (int rank in new[] { -1, 1 })
                    {
                        AddBrazier(side, rank, 0f);
                    }
                }
                Plank(-3f, 3f, 3, 2, 0);
                Log(-3f, -2f, 2.8f, 21, true);
                Log(3f, -2f, 1.6f, 57, true);
                AddBrazier(0f, -3.5f, -0.1f);
                Log(3f, 2f, 1.1f, p.Id * 39, false);
            }
            else
            {
                // Seven logs scattered at 49 degree steps offset by the place id, alternating
                // between radius 3.6 and 2.4.
                for (int i = 0; i < 7; i++)
                {
                    float a = (i * 49 + p.Id * 7) * Mathf.Deg2Rad;
                    float radius = i % 2 == 0 ? 3.6f : 2.4f;
                    Log(Mathf.Cos(a) * radius, Mathf.Sin(a) * radius, 0.9f + i % 3 * 0.5f, i * 57 + p.Id * 19, false);
                }
                Plank(-2f, 3.8f, 2, 1, 0);
                Place("wood_pole2", -2f, -0.35f, -2f, 0);
                Log(1f, -1f, 2.5f, 41, false);
            }

            // Declared after its callers, which local functions allow. The light is added one unit
            // above the requested point in the place's colour, whatever the prop placement does.
            void AddBrazier(float side, float forward, float sink)
            {
                Vector3 at = c + turn * new Vector3(side, sink, forward);
                _scenery.Run(() => _scenery.PlaceLandscape(_root.transform, "stone_pickable_pile", at, 0.62f, p.Yaw, Vector3.up, false, 0.22f, Terrain, true, true));
                _plantLights.Add(at + Vector3.up, p.Light);
            }
        }

        /// <summary>
        /// Yields a 50 by 50 grid of scenery cells over -200 to 200, then the distant woods
        /// actions, then cave-side glow rocks along each cave route.
        /// </summary>
        private IEnumerable<System.Action> Revision4BasinVegetation()
        {
            for (int x = -200; x < 200; x += 8)
            {
                for (int z = -200; z < 200; z += 8)
                {
                    int xx = x, zz = z;
                    yield return () => Revision4BasinSceneryCell(xx, zz);
                }
            }
            foreach (System.Action action in Revision4BasinDistantWoods()) yield return action;
            RealmPoint[][] routes = BasinRevision4Layout.Caves;
            for (int caveIndex = 0; caveIndex < routes.Length; caveIndex++)
            {
                RealmPoint[] path = routes[caveIndex];
                // Starts at segment 2 and takes every fifth segment, using the midpoint between
                // that point and the one before it.
                for (int segment = 2; segment < path.Length; segment += 5)
                {
                    int index = segment;
                    // The midpoint is computed while enumerating; the side offset and height
                    // checks wait until the action runs.
                    Vector3 point = (V(path[segment - 1]) + V(path[segment])) * 0.5f;
                    yield return () =>
                    {
                        (float sideX, float sideZ) = BasinRevision4Layout.CaveSide(path, index);
                        // Moves the rock 2.8 units along the cave's side direction at this
                        // segment.
                        Vector3 side = new Vector3(sideX, 0f, sideZ).normalized * 2.8f;
                        Vector3 rock = Revision4BasinOrigin + point + side;
                        // Skips the spot if the height is undefined at the centre or at any of
                        // eight points 1.6 away at 45 degree steps, so rocks are not placed over
                        // gaps in the heightfield.
                        if (!float.IsFinite(HeightAt(rock.x, rock.z)))
                        {
                            return;
                        }
                        for (int ring = 0; ring < 8; ring++)
                        {
                            float angle = ring * Mathf.PI / 4f;
                            if (!float.IsFinite(HeightAt(rock.x + Mathf.Cos(angle) * 1.6f, rock.z + Mathf.Sin(angle) * 1.6f)))
                            {
                                return;
                            }
                        }
                        // Yaw derives from the point's x, so the rock faces the same way on every
                        // build.
                        _scenery.PlaceLandscape(_root.transform, "Rock_3", rock, 2f, point.x * 17f, Vector3.up, false, 0.65f, HeightAt);
                        _scenery.PlaceLandscape(_root.transform, _showcaseRecipes[3].Glow, rock, 1.4f, point.x * 17f, Vector3.up, false, 0.38f, HeightAt, true, false, new Color(0.27f, 0.43f, 0.52f));
                        // The light is lifted to ground height first, then one unit above it.
                        rock.y = HeightAt(rock.x, rock.z);
                        _plantLights.Add(rock + Vector3.up, new Color(0.4f, 0.57f, 0.64f));
                        // Counts the rock and its glow as two placed objects.
                        _revision4BasinObjects += 2;
                    };
                }
            }
        }

        /// <summary>
        /// Fills one 8 by 8 cell with at most one tree, Item3 shrub tries, one rock, one log and
        /// possibly a glow light, all seeded by the cell coordinates. The anchor point stays within
        /// 1 unit of the cell edges.
        /// </summary>
        private void Revision4BasinSceneryCell(int x, int z)
        {
            System.Random random = new System.Random(96217 + x * 137 + z * 317);
            float wx = x + 1 + (float)random.NextDouble() * 6f, wz = z + 1 + (float)random.NextDouble() * 6f;
            if (!BasinRevision4Layout.InsideTravelBounds(wx, 0f, wz)) return;
            int setting = BasinRevision4Layout.Setting(wx, wz);
            int family = _revision4BasinSurface.Family(wx, wz);
            ShowcaseRecipe recipe = _showcaseRecipes[family];
            var composition = BasinRevision4Layout.Composition[setting];
            float pocketDensity = BasinRevision4Layout.Density(wx, wz);
            float localGround = Revision4BasinHeight(wx, wz);
            // Needs 0.3 of clearance above water, the same margin Revision4BasinNatural checks.
            if (localGround < _revision4BasinSurface.Water(wx, wz) + 0.3f) return;
            // On a snow shoulder, trees and rocks come from recipe 4 regardless of the surface
            // family.
            bool snowShoulder = BasinRevision4Planting.SnowShoulder(wx, wz, localGround);
            ShowcaseRecipe treeRecipe = _showcaseRecipes[snowShoulder ? 4 : family];
            float yaw = (float)random.NextDouble() * 360f;
            // Tree chance is Item1 times pocket density, raised to at least 0.55 on snow. Example:
            // Item1 0.4, density 0.5 gives 0.2, or 0.275 on snow. Family 4 grows trees only on a
            // snow shoulder.
            if (treeRecipe.Tree.Length > 0 && (family != 4 || snowShoulder)
                && random.NextDouble() < (snowShoulder ? Mathf.Max(0.55f, composition.Item1) : composition.Item1) * pocketDensity)
            {
                // Sizes: family 4 from 9 to 16, family 2 from 5 to 8, others 14 to 26, then scaled
                // by Item2.
                float size = family == 4 ? 9f + (float)random.NextDouble() * 7f
                    : family == 2 ? 5f + (float)random.NextDouble() * 3f : 14f + (float)random.NextDouble() * 12f;
                size *= composition.Item2;
                string prefab = random.NextDouble() < 0.35 ? treeRecipe.OtherTree : treeRecipe.Tree;
                Revision4BasinNatural(prefab, wx, wz, size, yaw, true, false, 0.35f, false, null, snowShoulder);
            }
            // Family 4 gets no shrubs; shrub points are drawn across the whole cell, not the inner
            // square.
            for (int i = 0; i < (family == 4 ? 0 : composition.Item3); i++)
            {
                float shrubX = x + (float)random.NextDouble() * 8f, shrubZ = z + (float)random.NextDouble() * 8f;
                if (random.NextDouble() > pocketDensity || _revision4BasinSurface.Reserved(shrubX, shrubZ, 0.6f)) continue;
                float shrubSize = family == 0 ? 0.65f + (float)random.NextDouble() * 1.2f : family == 2 ? 0.35f + (float)random.NextDouble() * 0.5f : 0.5f + (float)random.NextDouble();
                Revision4BasinNatural(recipe.Shrub, shrubX, shrubZ, shrubSize, yaw + i * 69, false, false, 0.1f);
            }
            // The rock sits 2 units off the anchor; 12% are large (3 to 6), the rest 0.7 to 2.1,
            // and 40% use the alternate rock.
            if (random.NextDouble() < pocketDensity * composition.Item5 && !_revision4BasinSurface.Reserved(wx + 2, wz - 2, 1.5f))
            {
                float rockSize = random.NextDouble() < 0.12 ? 3f + (float)random.NextDouble() * 3f : 0.7f + (float)random.NextDouble() * 1.4f;
                string rock = random.NextDouble() < 0.4 ? (snowShoulder ? treeRecipe.OtherRock : recipe.OtherRock) : (snowShoulder ? treeRecipe.Rock : recipe.Rock);
                Revision4BasinNatural(rock, wx + 2, wz - 2, rockSize, yaw, false, false, rockSize * 0.3f, false, null, snowShoulder);
            }
            // The log is placed on the opposite diagonal from the rock, and never in family 4.
            if (family != 4 && recipe.Log.Length > 0 && random.NextDouble() < composition.Item6 * pocketDensity)
            {
                Revision4BasinNatural(recipe.Log, wx - 2, wz + 2, 3f + (float)random.NextDouble() * 3f, yaw, false, true, 0.22f);
            }
            // Light pockets need families 0, 1 or 5, a setting not divisible by 3 and a cell on
            // the 40-unit lattice, with at most 36 in total. Short-circuiting means the glow is
            // placed only when the earlier checks pass, and the light is added only if that
            // placement succeeds.
            if ((family == 0 || family == 1 || family == 5) && setting % 3 != 0 && x % 40 == 0 && z % 40 == 0
                && _revision4BasinLightPockets < 36 && !_revision4BasinSurface.Reserved(wx, wz, 1f)
                && Revision4BasinNatural(recipe.Glow, wx, wz, 1.3f, yaw, false, false, 0.1f, true, recipe.Light))
            {
                _plantLights.Add(Revision4BasinOrigin + new Vector3(wx, Revision4BasinHeight(wx, wz) + 1f, wz), recipe.Light);
                _revision4BasinLightPockets++;
            }
        }

        /// <summary>
        /// Shared placement gate; it returns false, counting a rejection, when the footprint is
        /// unsuitable, otherwise it places the prefab and counts it.
        /// </summary>
        private bool Revision4BasinNatural(string prefab, float x, float z, float length, float yaw, bool tree, bool fallen, float burial, bool luminous = false, Color? color = null, bool snowTree = false)
        {
            // Clearance radius: trees max(2, 0.2L), fallen logs 0.5L, others min(2, 0.4L).
            // Example: a 20-unit tree needs 4, a 1-unit rock 0.4.
            float collision = tree ? Mathf.Max(2f, length * 0.2f) : fallen ? length * 0.5f : Mathf.Min(2f, length * 0.4f);
            if (_revision4BasinSurface.Reserved(x, z, collision) || _revision4BasinSurface.Opening(x, z)
                || Revision4BasinHeight(x, z) < _revision4BasinSurface.Water(x, z) + 0.3f) { _revision4BasinRejected++; return false; }
            Bounds bounds = _scenery.LandscapeBounds(prefab, length);
            // Trees and standing items use the prefab's horizontal bounds; fallen items use half
            // their length.
            float extent = tree ? Mathf.Max(bounds.extents.x, bounds.extents.z) : fallen ? length * 0.5f : Mathf.Max(bounds.extents.x, bounds.extents.z);
            float minimum = Revision4BasinHeight(x, z), maximum = minimum;
            // Converts world coordinates back to basin-local ones for the height lookup, then adds
            // the origin's height; PlaceLandscape uses it to seat the object.
            System.Func<float, float, float> resolve = (px, pz) => Revision4BasinOrigin.y + Revision4BasinHeight(px - Revision4BasinOrigin.x, pz - Revision4BasinOrigin.z);
            // Samples two rings of twelve points 30 degrees apart, at half and at full extent.
            for (int pass = 1; pass <= 2; pass++)
            {
                for (int column = 0; column < 12; column++)
                {
                    float angle = column * Mathf.PI / 6f;
                    float distance = extent * pass * 0.5f;
                    float sampleX = x + Mathf.Cos(angle) * distance, sampleZ = z + Mathf.Sin(angle) * distance;
                    if (_revision4BasinSurface.Opening(sampleX, sampleZ) || _revision4BasinSurface.Reserved(sampleX, sampleZ, 0.1f))
                    { _revision4BasinRejected++; return false; }
                    float localGround = Revision4BasinHeight(sampleX, sampleZ);
                    minimum = Mathf.Min(minimum, localGround); maximum = Mathf.Max(maximum, localGround);
                    // Trees also need every sample 0.55 above water, and no sample may rise more
                    // than max(1.5, 0.16L) above the centre.
                    if (tree && localGround < _revision4BasinSurface.Water(sampleX, sampleZ) + 0.55f)
                    { _revision4BasinRejected++; return false; }
                    if (tree && localGround > Revision4BasinHeight(x, z) + Mathf.Max(1.5f, length * 0.16f))
                    { _revision4BasinRejected++; return false; }
                }
            }
            // && binds tighter than ||, so this reads as three separate height-span limits: trees
            // 0.15L (3 for L = 20), fallen items 1.3, others max(0.8, 0.5L).
            if (tree && maximum - minimum > length * 0.15f || fallen && maximum - minimum > 1.3f
                || !tree && !fallen && maximum - minimum > Mathf.Max(0.8f, length * 0.5f))
            { _revision4BasinRejected++; return false; }
            // Fallen items follow the ground normal while others stand upright; snow applies to
            // snow trees and to anything in family 4.
            GameObject placed = _scenery.PlaceLandscape(_root.transform, prefab, Revision4BasinOrigin + new Vector3(x, 0, z), length, yaw, fallen ? Revision4BasinNormal(x, z) : Vector3.up, fallen, burial, resolve, luminous, snowTree || BasinRevision4Layout.Family(x, z) == 4, color, tree);
            if (tree && (snowTree || BasinRevision4Layout.Family(x, z) == 4))
            {
                _scenery.ApplySnowCrown(placed, false);
            }
            _revision4BasinObjects++;
            return true;
        }
    }
}
