/*
 * Builds the basin's scenery as sequences of deferred actions: instanced ground cover and debris
 * in 8 m cells, a fixed set of focal rocks, glows and logs, per-cell trees, shrubs and rocks, a
 * ring of distant instanced woods, and water meshes for the lake, the river and its two ends. Each
 * iterator yields closures rather than doing work itself, and some closures depend on earlier
 * ones, so they must run in yielded order. In Revision2BasinCover, the first seven actions fill
 * _showcaseDebris, _showcaseGrass and _showcaseDebrisMaterials, which every later cover cell
 * reads. Likewise, the first distant-woods action creates the component that the later woods
 * actions add to. Revision2BasinNatural is the shared gate for single objects: it checks
 * reservations, openings, water and terrain relief before calling _scenery.PlaceLandscape, and it
 * counts placed and rejected objects. Revision2BasinGroundMaterial separately builds one terrain
 * material from a raw RGBA32 image.
 */
using System;
using System.Collections.Generic;
using Beyond.Core;
using UnityEngine;
using Clutter = ClutterSystem.Clutter;

namespace Beyond.Plugin.World;

internal sealed partial class SharedRealmWorld : IDisposable
{
    private IEnumerable<Action> Revision2BasinCover()
    {
        // This runs first because the debris mesh and its native transform, written to fields
        // here, are used by every cover cell.
        yield return () => _scenery.LandscapeDebris(out _showcaseDebris, out _, out _showcaseDebrisNative);
        // Six families, indexed 0–5, each get one action that picks up to three instanced clutter
        // types and builds a debris material. All six finish before any cell action runs.
        for (int family = 0; family < 6; family++)
        {
            // The loop variable is copied so each closure keeps its own family index.
            int id = family;
            yield return () =>
            {
                _showcaseGrass[id] = [];
                // Family 3 maps to None, whose mask is zero, so the biome test below rejects every
                // clutter and its grass list stays empty. Family 4 is rejected by its own id test.
                Heightmap.Biome biome = id switch
                {
                    0 => Heightmap.Biome.BlackForest,
                    1 => Heightmap.Biome.Swamp,
                    2 => Heightmap.Biome.Plains,
                    4 => Heightmap.Biome.Mountain,
                    5 => Heightmap.Biome.AshLands,
                    _ => Heightmap.Biome.None
                };
                foreach (Clutter clutter in ClutterSystem.instance.m_clutter)
                {
                    if (id == 4 || !clutter.m_enabled || !clutter.m_instanced || (clutter.m_biome & biome) == 0 || clutter.m_prefab == null)
                        continue;
                    InstanceRenderer renderer = clutter.m_prefab.GetComponent<InstanceRenderer>();
                    // When a graphics device exists, clutter whose shader the device cannot run is
                    // skipped. When no device exists, the shader check is not made.
                    if (renderer?.m_mesh == null || renderer.m_material == null ||
                        (SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null && !renderer.m_material.shader.isSupported))
                        continue;
                    // For the swamp family, reed prefabs are inserted at the front, so they
                    // outrank the first non-reed picks. Other clutter is appended only while fewer
                    // than three are held.
                    if (id == 1 && clutter.m_prefab.name.IndexOf("reed", StringComparison.OrdinalIgnoreCase) >= 0)
                        _showcaseGrass[id].Insert(0, clutter);
                    else if (_showcaseGrass[id].Count < 3)
                        _showcaseGrass[id].Add(clutter);
                    // A front insert can push the list to four entries, so this trims it back to
                    // three. For example, with three non-reed entries, a reed goes to index 0 and
                    // the old third entry is dropped.
                    if (_showcaseGrass[id].Count > 3)
                        _showcaseGrass[id].RemoveAt(3);
                    // The evidence string records every clutter that passed the filters, including
                    // swamp clutter that was scanned but not kept.
                    _revision2BasinEvidence.Append(clutter.m_prefab.name).Append(':').Append(renderer.m_mesh.name).Append('|');
                    // Other families stop at three picks. The swamp family scans the whole list so
                    // that later reeds can still displace earlier entries.
                    if (id != 1 && _showcaseGrass[id].Count == 3)
                        break;
                }
                // Each family copies the material at index id*2, so _showcaseMaterials must hold
                // at least eleven entries (index 10 is used for family 5).
                var material = new Material(_showcaseMaterials[id * 2])
                {
                    name = "Beyond basin litter " + id,
                    enableInstancing = true
                };
                _showcaseDebrisMaterials[id] = material;
                _materials.Add(material);
            };
        }
        // The cover grid runs from -208 to 200 in 8 m steps, giving 52 × 52 = 2704 cell actions.
        // These are yielded after the six family actions they depend on.
        for (int x = -208; x < 208; x += 8)
            for (int z = -208; z < 208; z += 8)
            {
                int xx = x;
                int zz = z;
                yield return () => Revision2BasinCoverCell(xx, zz);
            }
    }

    /// <summary>
    /// Scatters debris and grass instances inside one 8 m cell, then hands each batch to _clutter
    /// anchored at the cell centre.
    /// </summary>
    private void Revision2BasinCoverCell(int x, int z)
    {
        // All layout queries use the cell centre (x+4, z+4). Cells whose centre lies outside the
        // travel bounds produce nothing.
        if (!BasinRevision2Layout.InsideTravelBounds(x + 4f, 0f, z + 4f)) return;
        // The seed depends only on the cell coordinates, so the cell looks the same on every
        // build. For example, cell (0,0) is seeded 38671 and cell (8,0) is seeded 39767.
        var random = new System.Random(38671 + x * 137 + z * 317);
        int family = BasinRevision2Layout.Family(x + 4f, z + 4f);
        List<Clutter> grass = _showcaseGrass[family];
        // There is one instance list per kept grass type, so each type is drawn as its own batch.
        // Family 3 has no types, so no grass is produced for it.
        var perSpecies = new List<Matrix4x4>[grass.Count];
        for (int i = 0; i < perSpecies.Length; i++) perSpecies[i] = [];
        var debris = new List<Matrix4x4>();
        // The attempt count comes from the setting's composition. Each attempt draws a point and
        // is then filtered.
        int attempts = BasinRevision2Layout.Composition[BasinRevision2Layout.Setting(x + 4f, z + 4f)].Grass;
        float density = BasinRevision2Layout.Density(x + 4f, z + 4f);
        for (int i = 0; i < attempts; i++)
        {
            float px = x + (float)random.NextDouble() * 8f;
            float pz = z + (float)random.NextDouble() * 8f;
            // Points are dropped when they are reserved, inside an opening, or more than 0.1 below
            // the local water level.
            if (_revision2BasinSurface.Reserved(px, pz, -0.7f) || _revision2BasinSurface.Opening(px, pz)) continue;
            if (Revision2BasinHeight(px, pz) < _revision2BasinSurface.Water(px, pz) - 0.1f) continue;
            Vector3 normal = Revision2BasinNormal(px, pz);
            // A normal with y below 0.64 means a slope steeper than about 50°, so the point is
            // skipped.
            if (normal.y < 0.64f) continue;
            // The rotation tilts the instance onto the terrain normal and then adds a random spin
            // about its own up axis.
            Quaternion align = Quaternion.FromToRotation(Vector3.up, normal) * Quaternion.Euler(0, (float)random.NextDouble() * 360f, 0);
            // Debris is placed on every third attempt for families 0 and 1, and on every attempt
            // for families 2–5.
            if (i % 3 == 0 || family is >= 2 and <= 5)
            {
                // Debris size is 0.07–0.24, or 0.07–0.32 for family 3. The piece is sunk a quarter
                // of its size and flattened to 0.55 in height. Multiplying by
                // _showcaseDebrisNative on the right applies the mesh's own transform before the
                // placement.
                float height = 0.07f + (float)random.NextDouble() * (family == 3 ? 0.25f : 0.17f);
                debris.Add(Matrix4x4.TRS(Revision2BasinOrigin + new Vector3(px, Revision2BasinHeight(px, pz) - height * 0.25f, pz),
                    align, new Vector3(height, height * 0.55f, height)) * _showcaseDebrisNative);
            }
            // Grass is kept with probability equal to density. Family 2 additionally keeps only
            // every ninth attempt, and family 4 only every fifth.
            if (grass.Count == 0 || random.NextDouble() > density || family == 2 && i % 9 != 0 || family == 4 && i % 5 != 0) continue;
            // Variants are chosen round-robin by attempt index, so three types share attempts 0,
            // 1, 2, 0, 1, 2, and so on.
            int variant = i % grass.Count;
            Clutter clutter = grass[variant];
            InstanceRenderer renderer = clutter.m_prefab.GetComponent<InstanceRenderer>();
            float scale = Mathf.Lerp(clutter.m_scaleMin, clutter.m_scaleMax, (float)random.NextDouble());
            // The clutter's random scale multiplies the renderer's own scale vector. The base is
            // sunk 0.035 so blades do not float at the surface.
            perSpecies[variant].Add(Matrix4x4.TRS(Revision2BasinOrigin + new Vector3(px, Revision2BasinHeight(px, pz) - 0.035f, pz),
                align, renderer.m_scale * scale));
        }
        // All batches for the cell share one origin at the cell centre on the terrain. Empty
        // instance lists are still passed to _clutter.
        Vector3 origin = Revision2BasinOrigin + new Vector3(x + 4f, Revision2BasinHeight(x + 4f, z + 4f), z + 4f);
        _clutter.Add(_showcaseDebris, _showcaseDebrisMaterials[family], 0, debris, origin);
        for (int i = 0; i < perSpecies.Length; i++)
        {
            InstanceRenderer renderer = grass[i].m_prefab.GetComponent<InstanceRenderer>();
            _clutter.Add(renderer.m_mesh, ShowcaseClutterMaterial(renderer.m_material, family), 0, perSpecies[i], origin);
        }
    }

    /// <summary>
    /// Places hand-chosen clusters of rocks, glows and logs. Every random value is drawn while
    /// enumerating, outside the closures, so the fixed seed gives the same layout whether or not
    /// each placement succeeds.
    /// </summary>
    private IEnumerable<Action> Revision2BasinFocalScenery()
    {
        var random = new System.Random(771203);
        // There are five rock pockets of twelve rocks each. The first three rocks in a pocket are
        // large (5–9 m), and the rest are 0.6–3.1 m, jittered up to ±9 m in x and ±7 m in z.
        foreach (Vector2 pocket in new[] { new Vector2(-153f, 4f), new Vector2(-164f, 43f), new Vector2(-118f, -91f), new Vector2(-88f, 145f), new Vector2(177f, -43f) })
            for (int i = 0; i < 12; i++)
            {
                float x = pocket.x + (float)random.NextDouble() * 18f - 9f;
                float z = pocket.y + (float)random.NextDouble() * 14f - 7f;
                float length = i < 3 ? 5f + (float)random.NextDouble() * 4f : 0.6f + (float)random.NextDouble() * 2.5f;
                float yaw = (float)random.NextDouble() * 360f;
                // Only the pocket at z 145 has y above 100, so it uses recipe 4's rock. The other
                // pockets use recipe 2's rock.
                string prefab = pocket.y > 100f ? _showcaseRecipes[4].Rock : _showcaseRecipes[2].Rock;
                yield return () => Revision2BasinNatural(prefab, x, z, length, yaw, false, false, length * 0.38f);
            }
        foreach (Vector2 pocket in new[] { new Vector2(30f, -133f), new Vector2(73f, -151f), new Vector2(93f, -113f) })
        {
            // All nine closures of one pocket share this flag, so at most one light is added per
            // pocket: the one from the first glow that places successfully.
            bool lit = false;
            for (int i = 0; i < 9; i++)
            {
                // The glows step along a line, 0.9 m in x and 0.4 m in z per piece, with jitter.
                // Pieces 2 and 5 are larger, at 4–6 m.
                float x = pocket.x + i * 0.9f + (float)random.NextDouble() * 2f - 1f;
                float z = pocket.y + i * 0.4f + (float)random.NextDouble() * 3f - 1.5f;
                float length = i is 2 or 5 ? 4f + (float)random.NextDouble() * 2f : 1f + (float)random.NextDouble() * 1.8f;
                float yaw = (float)random.NextDouble() * 360f;
                yield return () =>
                {
                    // Placement is attempted before the flag is tested, so glows after the first
                    // still place, but they add no further light.
                    if (!Revision2BasinNatural(_showcaseRecipes[3].Glow, x, z,
                        length, yaw, false, false, length * 0.3f, true, new Color(0.85f, 0.38f, 0.16f)) || lit)
                        return;
                    lit = true;
                    _plantLights.Add(Revision2BasinOrigin + new Vector3(x, Revision2BasinHeight(x, z) + 1f, z),
                        new Color(0.85f, 0.38f, 0.16f));
                };
            }
        }
        // There are three pockets of five fallen logs (3–7 m) from recipe 0, placed with fallen
        // set and a fixed burial of 0.25.
        foreach (Vector2 pocket in new[] { new Vector2(95f, 90f), new Vector2(132f, 62f), new Vector2(111f, 25f) })
            for (int i = 0; i < 5; i++)
            {
                float x = pocket.x + (float)random.NextDouble() * 12f - 6f;
                float z = pocket.y + (float)random.NextDouble() * 12f - 6f;
                float length = 3f + (float)random.NextDouble() * 4f;
                float yaw = (float)random.NextDouble() * 360f;
                yield return () => Revision2BasinNatural(_showcaseRecipes[0].Log, x, z, length, yaw, false, true, 0.25f);
            }
    }

    /// <summary>
    /// Builds one terrain material from a single 256×256 RGBA32 base image. Mips are generated from
    /// that image, and a shared flat normal map is created on first use.
    /// </summary>
    private Material Revision2BasinGroundMaterial(int family, bool path, byte[] pixels)
    {
        // The check requires exactly 262144 bytes, which is one mip level. Any other length, or
        // null, throws before any texture is created.
        if (pixels == null || pixels.Length != 256 * 256 * 4)
            throw new ArgumentException("Basin albedo must contain exactly one RGBA32 base mip.", nameof(pixels));
        var albedo = new Texture2D(256, 256, TextureFormat.RGBA32, true)
        {
            name = "Beyond original subdued terrain " + family + (path ? " path" : ""),
            wrapMode = TextureWrapMode.Repeat,
            filterMode = FilterMode.Trilinear,
            anisoLevel = 4
        };
        _textures.Add(albedo);
        // Apply(true, true) rebuilds the mip chain from level 0 and then drops the CPU copy of the
        // pixels.
        albedo.SetPixelData(pixels, 0); albedo.Apply(true, true);
        // The flat normal is created once, stored in a field, and reused by every ground material.
        // Its 128/255 channels encode an unperturbed tangent-space normal in a linear texture.
        if (_revision2BasinFlatNormal == null)
        {
            _revision2BasinFlatNormal = new Texture2D(1, 1, TextureFormat.RGBA32, false, true) { name = "Beyond flat compatible normal" };
            _revision2BasinFlatNormal.SetPixel(0, 0, new Color(0.5019608f, 0.5019608f, 1f, 0.5019608f));
            _revision2BasinFlatNormal.Apply(false, true);
            _textures.Add(_revision2BasinFlatNormal);
        }
        Material material = _scenery.ForestGroundMaterial(path); material.name = "Beyond subdued " + family + (path ? " path" : " ground");
        // The three inputs are deliberately the same diffuse image: no host detail
        // gets a second opportunity to recolor, tile out of phase, or reintroduce a
        // procedural relief cue. Normals are flat and recessive properties are zero.
        material.mainTexture = albedo; material.mainTextureScale = Vector2.one; material.mainTextureOffset = Vector2.zero;
        if (material.HasProperty("_Color")) material.color = Color.white;
        // Slot names are matched by substring without regard to case. Normal and bump slots get
        // the flat map, moss slots reuse the albedo, and every slot's tiling is reset to one.
        foreach (string slot in material.GetTexturePropertyNames())
        {
            if (slot.IndexOf("normal", StringComparison.OrdinalIgnoreCase) >= 0 || slot.IndexOf("bump", StringComparison.OrdinalIgnoreCase) >= 0) material.SetTexture(slot, _revision2BasinFlatNormal);
            else if (slot.IndexOf("moss", StringComparison.OrdinalIgnoreCase) >= 0) material.SetTexture(slot, albedo);
            material.SetTextureScale(slot, Vector2.one);
        }
        if (material.HasProperty("_MossColor")) material.SetColor("_MossColor", Color.white);
        foreach (string property in new[] { "_MossAlpha", "_MossBlend", "_BumpScale", "_Glossiness", "_Metallic" })
            if (material.HasProperty(property)) material.SetFloat(property, 0f);
        // Only family 4 turns on the snow shader keyword.
        if (family == 4) material.EnableKeyword("_ADDSNOW_ON");
        return material;
    }

    /// <summary>
    /// Yields 2500 scenery cells (-200 to 192 in 8 m steps), then the distant-woods actions, then
    /// one blue glow and light for every fifth segment along each cave path.
    /// </summary>
    private IEnumerable<Action> Revision2BasinVegetation()
    {
        for (int x = -200; x < 200; x += 8)
            for (int z = -200; z < 200; z += 8)
            {
                int xx = x;
                int zz = z;
                yield return () => Revision2BasinSceneryCell(xx, zz);
            }
        foreach (Action action in Revision2BasinDistantWoods()) yield return action;
        RealmPoint[][] paths = BasinRevision2Layout.Caves;
        for (int p = 0; p < paths.Length; p++)
        {
            RealmPoint[] path = paths[p];
            for (int i = 2; i < path.Length; i += 5)
            {
                // Each glow sits at the midpoint of points i-1 and i, for i = 2, 7, 12, and so on.
                Vector3 point = (V(path[i - 1]) + V(path[i])) * 0.5f;
                yield return () =>
                {
                    Vector3 position = Revision2BasinOrigin + point + new Vector3(4f, 0.1f, 0f);
                    // The height callback returns the fixed position.y, so this piece is placed at
                    // the path height plus 0.1 rather than on sampled terrain. Its yaw is derived
                    // from point.x.
                    _scenery.PlaceLandscape(_root.transform, _showcaseRecipes[3].Glow,
                        position, 2.4f, point.x * 17f, Vector3.up, false, 0.3f, (_, _) => position.y,
                        true, false, new Color(0.3f, 0.65f, 1f));
                    _plantLights.Add(position + Vector3.up, new Color(0.3f, 0.65f, 1f));
                    _revision2BasinObjects++;
                };
            }
        }
    }

    /// <summary>
    /// Places at most one tree, several shrubs, one rock, one log and possibly one glow pocket in
    /// an 8 m cell. It consumes one seeded random stream in a fixed order, so reordering the draws
    /// changes every later choice in the cell.
    /// </summary>
    private void Revision2BasinSceneryCell(int x, int z)
    {
        var random = new System.Random(96217 + x * 137 + z * 317);
        // The anchor point lies 1–7 m into the cell, keeping it at least 1 m from the cell edges.
        float px = x + 1 + (float)random.NextDouble() * 6f;
        float pz = z + 1 + (float)random.NextDouble() * 6f;
        if (!BasinRevision2Layout.InsideTravelBounds(px, 0f, pz)) return;
        int setting = BasinRevision2Layout.Setting(px, pz);
        // The family here comes from the surface query, whereas the cover cells use the layout's
        // Family.
        int family = _revision2BasinSurface.Family(px, pz);
        ShowcaseRecipe recipe = _showcaseRecipes[family];
        var item = BasinRevision2Layout.Composition[setting];
        float density = BasinRevision2Layout.Density(px, pz);
        float height = Revision2BasinHeight(px, pz);
        if (height < _revision2BasinSurface.Water(px, pz) + 0.3f) return;
        float yaw = (float)random.NextDouble() * 360f;
        // Family 4 trees are allowed only below height 65 and with pz under 145. The chance of a
        // tree is the setting's tree weight times density.
        if (recipe.Tree.Length > 0 && (family != 4 || height < 65f && pz < 145f)
            && random.NextDouble() < item.Tree * density)
        {
            // Tree length is 9–16 m for family 4, 5–8 m for family 2 and 14–26 m otherwise, all
            // times TreeScale. For example, 20 × 0.8 gives 16 m.
            float length = (family == 4 ? 9f + (float)random.NextDouble() * 7f : family == 2 ? 5f + (float)random.NextDouble() * 3f : 14f + (float)random.NextDouble() * 12f) * item.TreeScale;
            string selectedTree = random.NextDouble() < 0.35 ? recipe.OtherTree : recipe.Tree;
            Revision2BasinNatural(selectedTree, px, pz, length, yaw, true, false, 0.35f);
        }
        // Family 4 gets no undergrowth. Each shrub is drawn anywhere in the cell, and its yaw
        // advances 69° per shrub.
        for (int i = 0; i < (family == 4 ? 0 : item.Undergrowth); i++)
        {
            float x2 = x + (float)random.NextDouble() * 8f;
            float z2 = z + (float)random.NextDouble() * 8f;
            if (random.NextDouble() > density || _revision2BasinSurface.Reserved(x2, z2, 0.6f)) continue;
            float length = family == 2 ? 0.35f + (float)random.NextDouble() * 0.5f : family == 0 ? 0.65f + (float)random.NextDouble() * 1.2f : 0.5f + (float)random.NextDouble();
            Revision2BasinNatural(recipe.Shrub, x2, z2, length, yaw + i * 69f, false, false, 0.1f);
        }
        // The rock is offset to (+2, −2) from the anchor. There is a 12% chance of a large 3–6 m
        // rock, and a 40% chance of the other rock prefab.
        if (random.NextDouble() < density * item.Rock && !_revision2BasinSurface.Reserved(px + 2f, pz - 2f, 1.5f))
        {
            float length = random.NextDouble() < 0.12 ? 3f + (float)random.NextDouble() * 3f : 0.7f + (float)random.NextDouble() * 1.4f;
            Revision2BasinNatural(random.NextDouble() < 0.4 ? recipe.OtherRock : recipe.Rock, px + 2f, pz - 2f, length, yaw, false, false, length * 0.3f);
        }
        if (family != 4 && recipe.Log.Length > 0 && random.NextDouble() < item.FallenLog * density)
            Revision2BasinNatural(recipe.Log, px - 2f, pz + 2f, 3f + (float)random.NextDouble() * 3f, yaw, false, true, 0.22f);
        // The glow is attempted only at cells whose x and z are multiples of 40, only while fewer
        // than 36 pockets exist, and last in the condition, so a light is added only when the glow
        // actually placed.
        if ((family is 0 or 1 or 5)
            && setting % 3 != 0 && x % 40 == 0 && z % 40 == 0
            && _revision2BasinLightPockets < 36 && !_revision2BasinSurface.Reserved(px, pz, 1f)
            && Revision2BasinNatural(recipe.Glow, px, pz, 1.3f, yaw, false, false, 0.1f, true, recipe.Light))
        {
            _plantLights.Add(Revision2BasinOrigin + new Vector3(px, Revision2BasinHeight(px, pz) + 1f, pz), recipe.Light);
            _revision2BasinLightPockets++;
        }
    }

    /// <summary>
    /// Checks a candidate against reservations, openings, water and terrain relief. On success it
    /// places the prefab and returns true; on failure it counts a rejection and returns false.
    /// </summary>
    private bool Revision2BasinNatural(string prefab, float x, float z, float length, float yaw, bool tree, bool fallen,
        float burial, bool luminous = false, Color? color = null)
    {
        // The clearance radius is at least 2 m for trees (0.2 × length above that), half the
        // length for fallen logs, and at most 2 m for other objects. For example, a 20 m tree
        // needs 4 m.
        float reserve = tree ? Math.Max(2f, length * 0.2f) : fallen ? length * 0.5f : Math.Min(2f, length * 0.4f);
        if (_revision2BasinSurface.Reserved(x, z, reserve) || _revision2BasinSurface.Opening(x, z)
            || Revision2BasinHeight(x, z) < _revision2BasinSurface.Water(x, z) + 0.3f)
        { _revision2BasinRejected++; return false; }
        Bounds bounds = _scenery.LandscapeBounds(prefab, length);
        // The probe radius comes from the prefab's scaled bounds, except for logs, which use half
        // their length.
        float safetyRadius = tree ? Math.Max(bounds.extents.x, bounds.extents.z) : fallen ? length * 0.5f : Math.Max(bounds.extents.x, bounds.extents.z);
        float lowest = Revision2BasinHeight(x, z), highest = lowest;
        // The probes are two rings of 12 samples at 30° spacing, at half and at the full safety
        // radius. Any sample in an opening or a reserved spot rejects the placement.
        for (int ring = 1; ring <= 2; ring++) for (int sample = 0; sample < 12; sample++)
        {
            float angle = sample * Mathf.PI / 6f, r = safetyRadius * ring * 0.5f;
            float sx = x + Mathf.Cos(angle) * r, sz = z + Mathf.Sin(angle) * r;
            if (_revision2BasinSurface.Opening(sx, sz) || _revision2BasinSurface.Reserved(sx, sz, 0.1f))
            { _revision2BasinRejected++; return false; }
            float h = Revision2BasinHeight(sx, sz); lowest = Math.Min(lowest, h); highest = Math.Max(highest, h);
            // Trees also reject a sample within 0.55 of water, or one that rises more than
            // max(1.5, 0.16 × length) above the centre.
            if (tree && h < _revision2BasinSurface.Water(sx, sz) + 0.55f) { _revision2BasinRejected++; return false; }
            if (tree && h > Revision2BasinHeight(x, z) + Math.Max(1.5f, length * 0.16f)) { _revision2BasinRejected++; return false; }
        }
        // The allowed height spread is 0.15 × length for trees (3 m for a 20 m tree), 1.3 m for
        // logs, and max(0.8, 0.5 × length) for everything else.
        if (tree && highest - lowest > length * 0.15f || fallen && highest - lowest > 1.3f
            || !tree && !fallen && highest - lowest > Math.Max(0.8f, length * 0.5f))
        { _revision2BasinRejected++; return false; }
        // Only fallen logs tilt to the terrain normal. The height callback converts world
        // coordinates back to basin-local ones before sampling, then adds the origin's height.
        _scenery.PlaceLandscape(_root.transform, prefab, Revision2BasinOrigin + new Vector3(x, 0f, z), length, yaw,
            fallen ? Revision2BasinNormal(x, z) : Vector3.up, fallen, burial,
            (px, pz) => Revision2BasinOrigin.y + Revision2BasinHeight(px - Revision2BasinOrigin.x, pz - Revision2BasinOrigin.z),
            luminous, BasinRevision2Layout.Family(x, z) == 4, color,
            tree);
        _revision2BasinObjects++;
        return true;
    }

    /// <summary>
    /// Fills a 1280 m square outside the central ±224 m with instanced trees. Each 48 m cell is one
    /// batch whose parts are drawn from a shared component.
    /// </summary>
    private IEnumerable<Action> Revision2BasinDistantWoods()
    {
        // This action must run before the cell actions, because they add to the component it
        // creates.
        yield return () =>
        {
            // Preserve whole generic trees rather than disconnecting individual surface pieces;
            // one 48 m cull batch keeps the skyline distinct without placing trees in the 640 m map.
            _revision2BasinDistant = _root.AddComponent<PreviewClutter>();
            _revision2BasinDistant.MaxDistance = 1200f;
            _revision2BasinDistant.RespectVegetationQuality = false;
        };
        // The grid runs from -640 to 592 in 48 m steps, 27 values per axis. Cells whose corner has
        // both |x| and |z| under 224 are skipped.
        for (int x = -640; x < 640; x += 48)
            for (int z = -640; z < 640; z += 48)
            {
                if (Math.Abs(x) < 224 && Math.Abs(z) < 224) continue;
                int xx = x;
                int zz = z;
                yield return () =>
                {
                    var random = new System.Random(xx * 137 + zz * 317 + 283);
                    int family = BasinRevision2Layout.VisualFamily(xx + 24f, zz + 24f);
                    // Families 2, 3 and 4, and any recipe without a tree, leave the cell empty.
                    if (family is 2 or 3 or 4) return;
                    ShowcaseRecipe recipe = _showcaseRecipes[family];
                    if (recipe.Tree.Length == 0) return;
                    // The tree is split once per cell into mesh parts at a 14 m size. Each part is
                    // then instanced for every tree in the cell.
                    _scenery.LandscapeInstances(recipe.Tree, 14f, out var parts);
                    var trees = new List<Matrix4x4>();
                    for (int i = 0; i < 9; i++)
                    {
                        float px = xx + (float)random.NextDouble() * 48f, pz = zz + (float)random.NextDouble() * 48f;
                        // Up to nine trees are placed per cell. Points above visual height 105
                        // with pz over 160 are skipped, and each tree is sunk 0.8 and scaled
                        // 0.85–1.25.
                        if (BasinRevision2Layout.VisualHeight(px, pz) > 105f && pz > 160f) continue;
                        Vector3 position = Revision2BasinOrigin + new Vector3(px, BasinRevision2Layout.VisualHeight(px, pz) - 0.8f, pz);
                        trees.Add(Matrix4x4.TRS(
                            position,
                            Quaternion.Euler(0f, (float)random.NextDouble() * 360f, 0f),
                            Vector3.one * (0.85f + (float)random.NextDouble() * 0.4f)));
                    }
                    foreach (NativeScenery.LandscapePart part in parts)
                    {
                        var instances = new List<Matrix4x4>();
                        // Each instance combines the tree's placement with the part's own
                        // transform, so the parts stay assembled as one whole tree.
                        foreach (Matrix4x4 tree in trees) instances.Add(tree * part.Transform);
                        _revision2BasinDistant.Add(part.Mesh, part.Material, part.Submesh, instances, Revision2BasinOrigin + new Vector3(xx + 24f, BasinRevision2Layout.VisualHeight(xx + 24f, zz + 24f), zz + 24f));
                    }
                };
            }
        yield return () => _revision2BasinDistant.MaxDistance = 1200f;
    }

    /// <summary>
    /// Yields 56 lake patches of 16 m (x from -48 to 64, z from -80 to 16), then one quad per river
    /// segment, then rounded caps at the start and end of the river.
    /// </summary>
    private IEnumerable<Action> Revision2BasinWater()
    {
        for (int x = -48; x < 80; x += 16)
            for (int z = -80; z < 32; z += 16)
            {
                int xx = x;
                int zz = z;
                yield return () => Revision2BasinLakePatch(xx, zz);
            }
        RealmPoint[] river = BasinRevision2Layout.CurvedRiver;
        for (int p = 1; p < river.Length; p++)
        {
            int index = p;
            yield return () => Revision2BasinRiverPatch(river, index);
        }
        yield return () => Revision2BasinRiverCap(river, true);
        yield return () => Revision2BasinRiverCap(river, false);
    }

    /// <summary>
    /// Finds how far from river point p, along the unit direction side, the terrain rises to the
    /// water level. It uses a 7-step bisection between 0 and the half-width plus 13 m.
    /// </summary>
    private Vector3 Revision2RiverBank(Vector3 p, Vector3 side)
    {
        float width = BasinRevision2Layout.RiverHalfWidth(p.x, p.z);
        float low = 0f;
        float high = width + 13f;
        // Search outside the declared channel so a cusp cannot become an island. The declared
        // surface must be lower than the shared water plane; the same bank runs over both lips.
        for (int step = 0; step < 7; step++)
        {
            float middle = (low + high) * 0.5f;
            Vector3 candidate = p + side * middle;
            // Points lower than p.y + 0.03 are treated as still wet, so the search moves outward.
            // Seven halvings shrink the range by 128 times; for a half-width of 5 m, the 18 m
            // range narrows to about 0.14 m.
            if (Revision2BasinHeight(candidate.x, candidate.z) < p.y + 0.03f) low = middle;
            else high = middle;
        }
        return p + side * ((low + high) * 0.5f);
    }

    /// <summary>
    /// Returns the horizontal unit perpendicular to the river at point i, using the neighbours on
    /// either side (clamped at the ends). Cross(up, d) equals (d.z, 0, −d.x).
    /// </summary>
    private static Vector3 Revision2RiverSide(RealmPoint[] points, int i)
    {
        Vector3 previous = V(points[Math.Max(0, i - 1)]), next = V(points[Math.Min(points.Length - 1, i + 1)]);
        return Vector3.Cross(Vector3.up, next - previous).normalized;
    }

    /// <summary>
    /// Builds one water quad between river points i-1 and i, with each corner pushed out to the
    /// terrain bank on its side.
    /// </summary>
    private void Revision2BasinRiverPatch(RealmPoint[] river, int i)
    {
        Vector3 a = V(river[i - 1]), b = V(river[i]);
        Vector3 sa = Revision2RiverSide(river, i - 1), sb = Revision2RiverSide(river, i);
        Vector3 a0 = Revision2RiverBank(a, -sa), a1 = Revision2RiverBank(a, sa), b0 = Revision2RiverBank(b, -sb), b1 = Revision2RiverBank(b, sb);

        // A quad gives uniform fluid UVs for every curved span. All four boundary vertices sit
        // at a shared below-water contour, so no cell can be left as a transparent mesh gap.
        var mesh = new BasinMeshBuilder();
        // U runs from 0 on the negative side to 1 on the positive side. V advances 0.12 per
        // segment, so the flow texture continues across segment joins.
        mesh.Quad(a0, b0, b1, a1, new Vector2(0f, (i - 1) * 0.12f), new Vector2(0f, i * 0.12f), new Vector2(1f, i * 0.12f), new Vector2(1f, (i - 1) * 0.12f));
        var bounds = new Bounds(a0, Vector3.zero);
        bounds.Encapsulate(b0); bounds.Encapsulate(a1); bounds.Encapsulate(b1);
        Revision2CreateBasinWater("curved stream " + i, mesh.Build("bank-matched curved river"), bounds);
    }

    /// <summary>
    /// Closes one river end with a half-disc fan that faces away from the river. Each rim vertex is
    /// found by the same bank search as the river quads.
    /// </summary>
    private void Revision2BasinRiverCap(RealmPoint[] river, bool start)
    {
        int end = start ? 0 : river.Length - 1;
        Vector3 center = V(river[end]);
        // The forward direction points outward: from point 1 to point 0 at the start, and from the
        // second-to-last point to the last at the end.
        Vector3 forward = start ? V(river[0]) - V(river[1]) : V(river[end]) - V(river[end - 1]);
        forward.y = 0f; forward.Normalize();
        Vector3 side = Vector3.Cross(Vector3.up, forward);
        const int segments = 18;
        var mesh = new BasinMeshBuilder();
        var bounds = new Bounds(center, Vector3.zero);
        for (int i = 0; i < segments; i++)
        {
            // The 18 wedges sweep from −90° to +90° around forward, 10° each.
            float first = -Mathf.PI * 0.5f + i * Mathf.PI / segments;
            float second = -Mathf.PI * 0.5f + (i + 1) * Mathf.PI / segments;
            Vector3 a = Revision2RiverBank(center, forward * Mathf.Cos(first) + side * Mathf.Sin(first));
            Vector3 b = Revision2RiverBank(center, forward * Mathf.Cos(second) + side * Mathf.Sin(second));
            // Rim UVs are planar from world x and z at 0.04, which is one repeat per 25 m.
            mesh.Triangle(center, a, b, Vector2.zero, new Vector2(a.x, a.z) * 0.04f, new Vector2(b.x, b.z) * 0.04f, true);
            bounds.Encapsulate(a); bounds.Encapsulate(b);
        }
        Revision2CreateBasinWater("rounded stream head/tail", mesh.Build("rounded bank-matched pool"), bounds);
    }

    /// <summary>
    /// Covers one 16 m square with 1 m cells at height −4, two triangles each, clips every triangle
    /// against the shore, and creates water only when some part survives.
    /// </summary>
    private void Revision2BasinLakePatch(int x, int z)
    {
        var mesh = new BasinMeshBuilder();
        var bounds = default(Bounds);
        bool any = false;
        // Clips one triangle against the shore into mesh, widening bounds by what it keeps.
        void AddLakeTriangle(Vector3 p, Vector3 q, Vector3 r)
        {
            // The clip state is passed by ref and then copied back, so the any flag and bounds
            // accumulate across all 512 triangles.
            var context = new LakePatchContext { owner = this, mesh = mesh, any = any, bounds = bounds };
            ClipRevision2Triangle(p, q, r, ref context);
            any = context.any; bounds = context.bounds;
        }
        for (int xx = x; xx < x + 16; xx++)
            for (int zz = z; zz < z + 16; zz++)
            {
                float water = -4f;
                Vector3 a = new Vector3(xx, water, zz), b = new Vector3(xx, water, zz + 1), c = new Vector3(xx + 1, water, zz), d = new Vector3(xx + 1, water, zz + 1);
                AddLakeTriangle(a, b, c); AddLakeTriangle(c, b, d);
            }
        if (any) Revision2CreateBasinWater("contour lake " + x + " " + z, mesh.Build("terrain-clipped lake shore"), bounds);
    }

}
