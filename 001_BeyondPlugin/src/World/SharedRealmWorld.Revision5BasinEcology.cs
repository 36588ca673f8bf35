/*
 * Dresses the shared basin with its natural scenery, all driven by fixed random seeds so every run
 * places the same things. Cover cells fill instance lists for grass, debris and reeds and hand
 * them to the clutter batcher. Several iterators yield deferred actions for trees, landmarks,
 * focal rocks, logs, cave cairns and glowing light pockets, and the caller runs them later. The
 * palette actions fill the oak, root, tor and ice fields that later closures read, so those
 * actions must run first or the recipe fallbacks are used. Alongside this, the file builds ground
 * materials from raw RGBA albedo and small set-pieces for each place kind.
 */
using System;
using System.Collections.Generic;
using Beyond.Core;
using Jotunn;
using Jotunn.Managers;
using ItemDrop = global::ItemDrop;
using Mathf = UnityEngine.Mathf;
using Random = System.Random;
using Steamworks;
using UnityEngine;
using UnityEngine.UI;
namespace Beyond.Plugin.World;

internal sealed partial class SharedRealmWorld : IDisposable
{
        /// <summary>
        /// Builds the instanced cover for one 8 by 8 cell whose corner is (x, z). All bounds,
        /// family, setting and density lookups use the cell centre (x + 4, z + 4), while each
        /// sample is drawn anywhere inside the cell.
        /// </summary>
        private void Revision5BasinCoverCell(int x, int z)
    {
        // Cells whose centre lies outside the travel bounds get no cover at all, not even reeds.
        if (!BasinRevision5Layout.InsideTravelBounds(x + 4, 0, z + 4)) return;

        // The seed mixes the coordinates with 137 and 317, so each cell always regrows the same
        // cover. Reeds keep drawing from this same sequence after the main loop, so changing the
        // sample count or any draw above moves every reed.
        var random = new Random(38671 + x * 137 + z * 317);
        int family = BasinRevision5Layout.Family(x + 4, z + 4);
        // This assumes _showcaseGrass holds one list per family. An empty list disables grass but
        // still allows debris.
        List<ClutterSystem.Clutter> grassSources = _showcaseGrass[family];
        var grass = new List<Matrix4x4>[grassSources.Count];
        for (int c = 0; c < grass.Length; c++) grass[c] = new List<Matrix4x4>();
        var debris = new List<Matrix4x4>();
        // Item4 of the setting's composition tuple is the number of candidate points tried. It is
        // not the number placed, because rejected points are simply skipped.
        int count = BasinRevision5Layout.Composition[BasinRevision5Layout.Setting(x + 4, z + 4)].Item4;
        float density = BasinRevision5Layout.Density(x + 4, z + 4);
        for (int i = 0; i < count; i++)
        {
            // The two draws give a point inside the cell, for example x = 16 with a draw of 0.5
            // gives px = 20.
            float px = x + (float)random.NextDouble() * 8f;
            float pz = z + (float)random.NextDouble() * 8f;
            // The negative margin passed to Reserved is kept the same as other cover callers.
            // Openings stay bare as well.
            if (_revision5BasinSurface.Reserved(px, pz, -0.7f) || _revision5BasinSurface.Opening(px, pz)) continue;
            float localHeight = Revision5BasinHeight(px, pz);
            // Points more than 0.1 below the water surface are skipped. Where Water reports
            // negative infinity the comparison is false, so nothing is rejected.
            if (localHeight < _revision5BasinSurface.Water(px, pz) - 0.1f) continue;
            var normal = Revision5BasinNormal(px, pz);
            // A normal y below 0.64 is a slope steeper than about 50 degrees, which stays bare.
            if (normal.y < 0.64f) continue;
            // Each instance is tilted to lie on the ground and then given a random yaw.
            var rotation = Quaternion.FromToRotation(Vector3.up, normal) * Quaternion.Euler(0f, (float)random.NextDouble() * 360f, 0f);
            // Families 2 to 5 put debris at every sample; other families only at every third one
            // (i = 0, 3, 6 ...).
            if (i % 3 == 0 || family is 2 or 3 or 4 or 5)
            {
                float width = 0.07f + (float)random.NextDouble() * (family == 3 ? 0.25f : 0.17f);
                // On family 3, samples 0, 19, 38 ... become larger stones 0.4 to 0.8 wide instead
                // of 0.07 to 0.32.
                if (family == 3 && i % 19 == 0) width = 0.4f + (float)random.NextDouble() * 0.4f;
                // Debris is sunk by a quarter of its width and flattened to 0.55 height.
                // _showcaseDebrisNative multiplies on the right, so the mesh's own transform is
                // applied before this placement.
                debris.Add(Matrix4x4.TRS(Revision5BasinOrigin + new Vector3(px, localHeight - width * 0.25f, pz), rotation,
                    new Vector3(width, width * 0.55f, width)) * _showcaseDebrisNative);
            }
            // The density draw happens only when grass sources exist, because of short-circuiting.
            // This keeps the random sequence of a grassless family different from that of a grassy
            // one.
            if (grassSources.Count == 0 || random.NextDouble() > density) continue;
            // Family 2 keeps only every ninth sample for grass, and the next line keeps only every
            // fifth for family 4, after the density draw.
            if (family == 2 && i % 9 != 0) continue;
            if (family == 4 && i % 5 != 0) continue;
            // Sources are cycled by sample index, so with three sources sample 7 goes to list 1.
            int clutterIndex = i % grassSources.Count;
            var clutter = grassSources[clutterIndex];
            var renderer = clutter.m_prefab!.GetComponent<InstanceRenderer>();
            float scale = Mathf.Lerp(clutter.m_scaleMin, clutter.m_scaleMax, (float)random.NextDouble());
            // Grass is sunk 0.035 so blade bases do not float on uneven ground.
            grass[clutterIndex].Add(Matrix4x4.TRS(Revision5BasinOrigin + new Vector3(px, localHeight - 0.035f, pz), rotation, renderer.m_scale * scale));
        }
        // The owner groups clutter by its local grid coordinate, not one promoted
        // preset for the whole basin. Record that family-specific ownership here.
        var cell = Revision5BasinOrigin + new Vector3(x + 4, Revision5BasinHeight(x + 4, z + 4), z + 4);
        // Debris and each grass list are registered at the cell centre position with its terrain
        // height. Empty lists are passed along as they are.
        _clutter.Add(_showcaseDebris, _showcaseDebrisMaterials[family], 0, debris, cell);
        for (int c = 0; c < grass.Length; c++)
        {
            var clutter = grassSources[c];
            var renderer = clutter.m_prefab!.GetComponent<InstanceRenderer>();
            _clutter.Add(renderer.m_mesh!, ShowcaseClutterMaterial(renderer.m_material, family), 0, grass[c], cell);
        }
        // Reeds are only attempted when the cell centre lies within 12 of the shore.
        if (_revision5BasinReeds is not null && _revision5BasinSurface.ShoreDistance(x + 4, z + 4) < 12f)
        {
            var reeds = new List<Matrix4x4>();
            var renderer = _revision5BasinReeds.m_prefab!.GetComponent<InstanceRenderer>();
            for (int i = 0; i < 48; i++)
            {
                float px = x + (float)random.NextDouble() * 8f, pz = z + (float)random.NextDouble() * 8f;
                float localHeight = Revision5BasinHeight(px, pz), water = _revision5BasinSurface.Water(px, pz);
                // Negative infinity from Water would make the band below meaningless, so it is
                // replaced with -4.
                if (float.IsNegativeInfinity(water)) water = -4f;
                // A reed needs to be within 4.5 of the shore and between 0.35 below and 2.4 above
                // the water level. For example, with water at 10, heights from 9.65 to 12.4 pass.
                if (_revision5BasinSurface.ShoreDistance(px, pz) > 4.5f || localHeight < water - 0.35f || localHeight > water + 2.4f) continue;
                if (_revision5BasinSurface.Reserved(px, pz, -0.5f) || _revision5BasinSurface.Opening(px, pz)) continue;
                if (Revision5BasinNormal(px, pz).y < 0.72f) continue;
                // The prefab's scale range is widened by a further 1.05 to 1.35 factor.
                var scale = Mathf.Lerp(_revision5BasinReeds.m_scaleMin, _revision5BasinReeds.m_scaleMax, (float)random.NextDouble()) *
                    (1.05f + (float)random.NextDouble() * 0.3f);
                reeds.Add(Matrix4x4.TRS(Revision5BasinOrigin + new Vector3(px, localHeight - 0.1f, pz), Quaternion.Euler(0f, (float)random.NextDouble() * 360f, 0f),
                    renderer.m_scale * scale));
            }
            // Reeds always use the family 1 clutter material, whatever the cell's family.
            _clutter.Add(renderer.m_mesh!, ShowcaseClutterMaterial(renderer.m_material, 1), 0, reeds, cell);
        }
    }

    /// <summary>
    /// Yields one action per ecology asset. Each action records the prefab name when
    /// TryEcologyAsset succeeds, or an empty string when it fails, which later code reads as use
    /// the recipe instead.
    /// </summary>
    private IEnumerable<Action> Revision5BasinEcologyPalette()
    {
        foreach (var asset in new[] { ("oak", "Oak1", true), ("root", "HugeRoot1", false), ("tor", "HeathRockPillar", false), ("ice", "ice_rock1", false) })
        {
            yield return () =>
            {
                // Item3 is the flag passed through to TryEcologyAsset; only the oak entry sets it.
                string retained = _scenery.TryEcologyAsset(asset.Item2, asset.Item3, out string detail) ? asset.Item2 : "";
                switch (asset.Item1) { case "oak": _revision5BasinOak = retained; break; case "root": _revision5BasinAncientRoot = retained; break; case "tor": _revision5BasinTor = retained; break; case "ice": _revision5BasinIce = retained; break; }
                // Every attempt, successful or not, appends a "ecology:key:name|" record to the
                // evidence builder. A failed one ends in an empty name.
                _revision5BasinEvidence.Append("ecology:").Append(asset.Item1).Append(':').Append(retained).Append('|');
                BeyondPlugin.Instance?.LoggerForWorld("Basin ecology palette " + asset.Item1 + ": " +
                    (retained.Length > 0 ? retained : "retained native recipe (" + detail + ")"));
            };
        }
    }

    /// <summary>
    /// Yields deferred placements for tree groves and for large roots, tors and ice around fixed
    /// pockets, then a final summary log. Positions and sizes are drawn while iterating, and the
    /// terrain checks and placement wait until each action runs.
    /// </summary>
    private IEnumerable<Action> Revision5BasinEcologyGroups()
    {
        // One shared generator for both loops, so reordering or resizing a pocket list shifts
        // every later draw.
        var rng = new Random(541907);
        foreach (var pocket in new[] { (-36f, 36f, 4), (-3f, 37f, 4), (35f, 43f, 4), (65f, 25f, 0), (88f, -7f, 0), (84f, -46f, 0), (56f, -83f, 0), (-12f, -84f, 0), (-52f, -31f, 1), (-30f, 0f, 1), (57f, -9f, 1), (-73f, -49f, 1) })
        for (int i = 0; i < 18; i++)
        {
            // Each tree lands on a ring 5 to 18 from the pocket centre, in any direction.
            float angle = (float)rng.NextDouble() * Mathf.PI * 2f, distance = 5f + (float)rng.NextDouble() * 13f;
            float x = pocket.Item1 + Mathf.Cos(angle) * distance, z = pocket.Item2 + Mathf.Sin(angle) * distance;
            float yaw = (float)rng.NextDouble() * 360f;
            int family = pocket.Item3, index = i;
            // Family 1 pockets get the taller size range of 18 to 31; the others get 13 to 22.
            float height = family == 1 ? 18f + (float)rng.NextDouble() * 13f : 13f + (float)rng.NextDouble() * 9f;
            yield return () =>
            {
                // Family 1 groves are dropped when more than 16 from the shore. This check happens
                // when the action runs, so counts reflect only accepted trees.
                if (family == 1 && _revision5BasinSurface.ShoreDistance(x, z) > 16f) return;
                var recipe = _showcaseRecipes[family];
                // Indexes 0, 3, 6 ... use the recipe's other tree, giving six of the eighteen per
                // pocket.
                var retained = index % 3 == 0 ? recipe.OtherTree : recipe.Tree;
                // The last argument is set only for family 4 trees standing above height 38. The
                // counter rises only when Revision5BasinNatural reports a placement.
                if (Revision5BasinNatural(retained, x, z, height, yaw, true, false, 0.45f, false, null, family == 4 && Revision5BasinHeight(x, z) > 38f))
                    _revision5BasinEcologyTrees++;
            };
        }
        // Eight landmark pockets of seven items each; the third tuple field picks the family.
        foreach (var pocket in new[] { (-155f, 49f, 2), (-148f, -53f, 2), (-109f, -16f, 2), (-46f, 145f, 4), (48f, 150f, 4), (-53f, -23f, 1), (51f, -5f, 1), (-74f, -50f, 1) })
        for (int i = 0; i < 7; i++)
        {
            float x = pocket.Item1 + (float)rng.NextDouble() * 22f - 11f, z = pocket.Item2 + (float)rng.NextDouble() * 20f - 10f;
            float yaw = (float)rng.NextDouble() * 360f;
            int family = pocket.Item3;
            // Family 1 items are 5 to 9. Elsewhere the first two per pocket are large (10 to 15)
            // and the remaining five are small (2 to 6).
            float height = family == 1 ? 5f + (float)rng.NextDouble() * 4f : i < 2 ? 10f + (float)rng.NextDouble() * 5f : 2f + (float)rng.NextDouble() * 4f;
            yield return () =>
            {
                // Each uses the palette asset if one was found, falling back to the recipe's log
                // or rock otherwise. Families other than 1 and 4 all take the tor or family 2
                // rock.
                var retained = family == 1 ? (_revision5BasinAncientRoot.Length > 0 ? _revision5BasinAncientRoot : _showcaseRecipes[1].Log) :
                    family == 4 ? (_revision5BasinIce.Length > 0 ? _revision5BasinIce : _showcaseRecipes[4].Rock) :
                    (_revision5BasinTor.Length > 0 ? _revision5BasinTor : _showcaseRecipes[2].Rock);
                if (Revision5BasinNatural(retained, x, z, height, yaw, false, false, height * (family == 1 ? 0.22f : 0.25f), false, null, family == 4))
                    _revision5BasinEcologyLandmarks++;
            };
        }
        // This action is yielded last, so it logs the counts after every group action before it
        // has run.
        yield return () => BeyondPlugin.Instance?.LoggerForWorld("Basin authored ecology additions: trees=" +
            _revision5BasinEcologyTrees + ", large roots/tors/ice=" + _revision5BasinEcologyLandmarks + "; rejected candidates remain omitted.");
    }

    /// <summary>
    /// Yields rock clusters and family 0 logs around fixed focal pockets. Results of
    /// Revision5BasinNatural are ignored here and nothing is counted.
    /// </summary>
    private IEnumerable<Action> Revision5BasinFocalScenery()
    {
        var rng = new Random(771203);
        foreach (var pocket in new[] { new UnityEngine.Vector2(-153f, 4f), new UnityEngine.Vector2(-164f, 43f), new UnityEngine.Vector2(-118f, -91f), new UnityEngine.Vector2(-88f, 145f), new UnityEngine.Vector2(177f, -43f) })
        for (int i = 0; i < 12; i++)
        {
            float x = pocket.x + (float)rng.NextDouble() * 18f - 9f, z = pocket.y + (float)rng.NextDouble() * 14f - 7f;
            // The first three rocks in a pocket are large (5 to 9), and the other nine are
            // scattered small stones (0.6 to 3.1).
            float size = i < 3 ? 5f + (float)rng.NextDouble() * 4f : 0.6f + (float)rng.NextDouble() * 2.5f;
            float yaw = (float)rng.NextDouble() * 360f;
            // Only the pocket at z = 145 lies above 100, so it alone takes family 4 rock.
            string prefab = pocket.y > 100f ? _showcaseRecipes[4].Rock : _showcaseRecipes[2].Rock;
            yield return () => Revision5BasinNatural(prefab, x, z, size, yaw, false, false, size * 0.38f);
        }
        foreach (var pocket in new[] { new UnityEngine.Vector2(95f, 90f), new UnityEngine.Vector2(132f, 62f), new UnityEngine.Vector2(111f, 25f) })
        for (int i = 0; i < 5; i++)
        {
            // Logs spread within 6 of each pocket centre and are 3 to 7 long.
            float x = pocket.x + (float)rng.NextDouble() * 12f - 6f, z = pocket.y + (float)rng.NextDouble() * 12f - 6f;
            float length = 3f + (float)rng.NextDouble() * 4f;
            float yaw = (float)rng.NextDouble() * 360f;
            yield return () => Revision5BasinNatural(_showcaseRecipes[0].Log, x, z, length, yaw, false, true, 0.25f);
        }
    }

    /// <summary>
    /// Builds a ground material from exactly one base mip of RGBA32 pixels, for example 256 × 256 ×
    /// 4 = 262144 bytes. It puts that texture in every moss slot and a shared flat texture in every
    /// normal or bump slot, and neutralises the moss, gloss and metal values.
    /// </summary>
    private Material Revision5BasinGroundMaterial(int family, bool path, byte[] pixels, int size = 256)
    {
        // Any other length is rejected before a texture is created, so nothing is added to
        // _textures.
        if (pixels is null || pixels.Length != size * size * 4)
            throw new ArgumentException("Basin albedo must contain exactly one RGBA32 base mip.", nameof(pixels));
        // A negative family clamps the texture at its edges; any other family tiles it.
        var texture = new Texture2D(size, size, TextureFormat.RGBA32, true)
        {
            name = "Beyond original subdued terrain " + family + (path ? " path" : ""),
            wrapMode = family < 0 ? TextureWrapMode.Clamp : TextureWrapMode.Repeat,
            filterMode = FilterMode.Bilinear, anisoLevel = 4
        };
        _textures.Add(texture);
        texture.SetPixelData(pixels, 0);
        // The mip chain is built from the base level. The CPU copy is then released, so the pixels
        // cannot be read back from this texture later.
        texture.Apply(updateMipmaps: true, makeNoLongerReadable: true);
        // The flat normal is created only once and shared by every ground material this method
        // makes.
        if (_revision5BasinFlatNormal == null)
        {
            _revision5BasinFlatNormal = new Texture2D(1, 1, TextureFormat.RGBA32, false, true)
            {
                name = "Beyond flat compatible normal"
            };
            // Each channel value is 128/255, the byte midpoint. With blue at 1, the encoded normal
            // points straight out whether a shader reads RGB or the alpha and green packing.
            _revision5BasinFlatNormal.SetPixel(0, 0, new Color(0.5019608f, 0.5019608f, 1f, 0.5019608f));
            _revision5BasinFlatNormal.Apply(false, true);
            _textures.Add(_revision5BasinFlatNormal);
        }
        var material = _scenery.ForestGroundMaterial(path);
        material.name = "Beyond subdued " + family + (path ? " path" : " ground");
        material.mainTexture = texture;
        material.mainTextureScale = Vector2.one;
        material.mainTextureOffset = Vector2.zero;
        if (material.HasProperty("_Color")) material.color = Color.white;
        // Slots with normal or bump in their name get the flat texture and moss slots get the
        // albedo, so any moss layer blends into the same colour.
        foreach (string property in material.GetTexturePropertyNames())
            if (property.IndexOf("normal", StringComparison.OrdinalIgnoreCase) >= 0 ||
                property.IndexOf("bump", StringComparison.OrdinalIgnoreCase) >= 0)
                material.SetTexture(property, _revision5BasinFlatNormal);
            else if (property.IndexOf("moss", StringComparison.OrdinalIgnoreCase) >= 0)
                material.SetTexture(property, texture);
        // Native terrain may expose the compositing texture beneath a property
        // whose name does not contain the word that Unity reports. Scale every
        // retained property as well, so no undiscovered baked detail map is
        // stretched by its native atlas proportions.
        foreach (string property in material.GetTexturePropertyNames())
            material.SetTextureScale(property, Vector2.one);
        // A white moss tint and zero moss, bump, gloss and metal values leave the albedo as the
        // only visible detail.
        if (material.HasProperty("_MossColor")) material.SetColor("_MossColor", Color.white);
        foreach (string property in new[] { "_MossAlpha", "_MossBlend", "_BumpScale", "_Glossiness", "_Metallic" })
            if (material.HasProperty(property)) material.SetFloat(property, 0f);
        // The snow system searches for this exact generated material keyword.
        // Setting it keeps highest-family high alpine ground interactive even
        // though no native wintersnowtrail or normal texture is borrowed.
        if (family == 4) material.EnableKeyword("_ADDSNOW_ON");
        return material;
    }

    /// <summary>
    /// Describes a place's set-piece from local offsets, one fixed recipe per kind and a ring of
    /// grass for any other kind. The helpers and _scenery.Run are used in call order, and grass
    /// seeds are multiples of p.Id so nearby places differ.
    /// </summary>
    private void Revision5DescribeBasinPlace(BasinRevision5Place p)
    {
        if (p.Kind == BasinPlaceKind.GraveCairn)
        {
            Stone(-3f, 5f, 3, 1, 0f);
            foreach (int edge in new[] { -1, 1 })
            {
                Pole("wood_pole2", edge * 2, -0.36f, 5f, 0f);
                Pole("wood_pole", edge * 2, 1.64f, 5f, 0f);
            }
            // Branches are handed to _scenery.Run rather than called directly. The two grave
            // branches differ only in their flag.
            _scenery.Run(() => Revision5DescribeGraveBranch(false));
            _scenery.Run(() => Revision5DescribeGraveBranch(true));
            Grass(4.8f, 3f, 1.2f, p.Id * 31, false);
            Grass(-4.8f, 3f, 1.8f, p.Id * 41, false);
            return;
        }
        if (p.Kind == BasinPlaceKind.ReturnSeat)
        {
            Stone(-3f, 1f, 2, 2, 90f);
            Stone(1f, 4f, 2, 1, 0f);
            Grass(-3.5f, 2.5f, 1.5f, p.Id * 31, false);
            Grass(3.5f, -2f, 2f, p.Id * 43, false);
            Fire(0f, -4f, -0.04f);
            return;
        }
        if (p.Kind == BasinPlaceKind.Observation)
        {
            Stone(-4f, -3f, 2, 1, 90f);
            Stone(3f, 2f, 2, 1, 90f);
            Grass(-3f, 2f, 1.4f, p.Id * 29, false);
            Grass(2f, -3f, 1.1f, p.Id * 37, false);
            Fire(0f, -3.8f, -0.06f);
            return;
        }
        if (p.Kind == BasinPlaceKind.VigilOuter)
        {
            foreach (int edge in new[] { -1, 1 })
            {
                Fire(edge, 0f, 0f);
                // Even and odd ids get slightly different clump sizes (3.1 or 2.6) at both
                // flanking fires.
                Grass(edge * 2, 2.4f, p.Id % 2 == 0 ? 3.1f : 2.6f, edge * 19, true);
            }
            Stone(-3f, 3.5f, 3, 1, 0f);
            Grass(0f, 3f, 3.6f, p.Id * 47, false);
            foreach (int edge in new[] { -1, 1 })
            {
                Pole("wood_pole2", edge, -0.35f, -2f, 0f);
                Pole("wood_pole", edge, 1.65f, -2f, 0f);
            }
            _scenery.Run(Revision5DescribeVigilOuterBranch);
            return;
        }
        if (p.Kind == BasinPlaceKind.LongLoop)
        {
            Stone(-3f, 3f, 3, 2, 0f);
            Stone(-3f, -1f, 2, 1, 90f);
            for (int i = 0; i < 4; i++)
                Grass(-2f + i * 1.3f, -1f + (i % 2) * 1.8f, 1.3f + (i % 3) * 0.6f, p.Id * 37 + i * 71, false);
            Pole("wood_pole2", 3f, -0.36f, 2f, 0f);
            Pole("wood_pole2", 3f, -0.36f, 0f, 0f);
            _scenery.Run(Revision5DescribeLongLoopBranch);
            return;
        }
        if (p.Kind == BasinPlaceKind.SurvivalRing)
        {
            // Nine slots are spaced 40 degrees apart on a circle. Slots 0 and 4 are left out, so
            // the ring has two gaps.
            foreach (int slot in new[] { 1, 2, 3, 5, 6, 7, 8 })
            {
                float a = slot * Mathf.PI * 2f / 9f;
                // Slot 1 sits at 40 degrees, roughly (2.14, 1.80) at radius 2.8, with yaw 50. The
                // yaw falls by 40 for each slot, keeping each wall in step with its place on the
                // ring.
                Pole("stone_wall_2x1", Mathf.Cos(a) * 2.8f, -0.36f, Mathf.Sin(a) * 2.8f, 90 - slot * 40);
            }
            Fire(-1f, 0f, -0.1f);
            Fire(1f, 0f, -0.1f);
            Stone(-3f, 3.4f, 3, 1, 0f);
            Grass(3f, 2f, 1.2f, p.Id * 13, false);
            return;
        }
        if (p.Kind == BasinPlaceKind.Devotion)
        {
            foreach (int x in new[] { -1, 1 })
                foreach (int z in new[] { -1, 1 })
                    Fire(x, z, 0f);
            Stone(-3f, 3f, 3, 2, 0f);
            Grass(-3f, -2f, 2.8f, 21f, true);
            Grass(3f, -2f, 1.6f, 57f, true);
            Fire(0f, -3.5f, -0.1f);
            Grass(3f, 2f, 1.1f, p.Id * 39, false);
            return;
        }
        // Any kind not handled above gets seven clumps at alternating radii of 3.6 and 2.4. With
        // id 2, clump 1 sits at 49 + 14 = 63 degrees with size 1.4.
        for (int i = 0; i < 7; i++)
        {
            float angle = (i * 49 + p.Id * 7) * Mathf.Deg2Rad;
            float radius = i % 2 == 0 ? 3.6f : 2.4f;
            Grass(Mathf.Cos(angle) * radius, Mathf.Sin(angle) * radius,
                0.9f + (i % 3) * 0.5f, i * 57 + p.Id * 19, false);
        }
        Stone(-2f, 3.8f, 2, 1, 0f);
        Pole("wood_pole2", -2f, -0.35f, -2f, 0f);
        Grass(1f, -1f, 2.5f, 41f, false);
    }

    /// <summary>
    /// Yields every vegetation action in a fixed order: 50 × 50 = 2500 scenery cells covering -200
    /// to 192, then distant woods, then ecology groups, then cave cairns.
    /// </summary>
    private IEnumerable<Action> Revision5BasinVegetation()
    {
        for (int x = -200; x < 200; x += 8)
            for (int z = -200; z < 200; z += 8)
            {
                // The loop values are copied so each closure keeps its own cell instead of the
                // final loop value.
                int xx = x, zz = z;
                yield return () => Revision5BasinSceneryCell(xx, zz);
            }
        foreach (var clusterAction in Revision5BasinDistantWoods())
            yield return clusterAction;
        foreach (var ecologyAction in Revision5BasinEcologyGroups())
            yield return ecologyAction;

        // Along each cave path, a cairn is considered at segments 2, 7, 12 ..., each placed at the
        // midpoint between a point and the one before it.
        foreach (var path in BasinRevision5Layout.Caves)
            for (int i = 2; i < path.Length; i += 5)
            {
                int index = i;
                Vector3 at = (V(path[i - 1]) + V(path[i])) * 0.5f;
                yield return () =>
                {
                    var tangent = BasinRevision5Layout.CaveSide(path, index);
                    // The cairn is pushed 2.8 out from the path to the side that CaveSide returns,
                    // and that side is worked out only when the action runs.
                    Vector3 outward = new Vector3(tangent.Item1, 0f, tangent.Item2).normalized * 2.8f;
                    Vector3 cairn = Revision5BasinOrigin + at + outward;
                    // The cairn is skipped if the terrain height is not finite at its centre or at
                    // any of eight points 1.6 away, so cairns are never half over missing ground.
                    if (!float.IsFinite(TerrainHeight(cairn.x, cairn.z))) return;
                    for (int point = 0; point < 8; point++)
                    {
                        float angle = point * Mathf.PI * 0.25f;
                        if (!float.IsFinite(TerrainHeight(cairn.x + Mathf.Cos(angle) * 1.6f,
                            cairn.z + Mathf.Sin(angle) * 1.6f))) return;
                    }
                    // The yaw comes from at.x × 17, so it is fixed for each cairn without using
                    // any random generator.
                    _scenery.PlaceLandscape(_root.transform, "Rock_3", cairn, 2f, at.x * 17f, Vector3.up, false, 0.65f,
                        TerrainHeight, false, false, null, false, 0f);
                    _scenery.PlaceLandscape(_root.transform, _showcaseRecipes[3].Glow, cairn,
                        1.4f, at.x * 17f, Vector3.up, false, 0.38f, TerrainHeight, true, false,
                        new Color(0.27f, 0.43f, 0.52f), false, 0f);
                    // The light is set one unit above the terrain height under the cairn, and the
                    // object count rises by two for the rock and the glow.
                    cairn.y = TerrainHeight(cairn.x, cairn.z);
                    _plantLights.Add(cairn + Vector3.up, new Color(0.4f, 0.57f, 0.64f));
                    _revision5BasinObjects += 2;
                };
            }
    }

    /// <summary>
    /// Places at most one tree, a set of bushes, one rock, one log and one glow light for the 8 by
    /// 8 cell at (x, z). Most of these share a single anchor point.
    /// </summary>
    private void Revision5BasinSceneryCell(int x, int z)
    {
        // This seed differs from the cover cell's, so scenery and cover in the same cell are not
        // drawn from matching sequences. Draws happen only under some conditions, such as the oak
        // roll, so changing one condition shifts the rest of the cell.
        var random = new Random(96217 + x * 137 + z * 317);
        // The anchor stays 1 to 7 inside the cell, so the ±2 rock and log offsets usually stay
        // within it.
        float px = x + 1 + (float)random.NextDouble() * 6f;
        float pz = z + 1 + (float)random.NextDouble() * 6f;
        if (!BasinRevision5Layout.InsideTravelBounds(px, 0f, pz)) return;
        int setting = BasinRevision5Layout.Setting(px, pz);
        // Family comes from the surface here, while setting and density come from the layout at
        // the same point.
        int family = _revision5BasinSurface.Family(px, pz);
        ShowcaseRecipe recipe = _showcaseRecipes[family];
        var plan = BasinRevision5Layout.Composition[setting];
        float density = BasinRevision5Layout.Density(px, pz);
        {
            float localHeight = Revision5BasinHeight(px, pz);
            // The cell is skipped when the anchor is under water or less than 0.3 above it.
            // Negative infinity from Water never triggers this.
            if (localHeight < _revision5BasinSurface.Water(px, pz) + 0.3f) return;
            bool snowShoulder = BasinRevision5Planting.SnowShoulder(px, pz, localHeight);
            // On a snow shoulder, the tree and rock choices switch to family 4 recipes, while
            // bushes, logs and glow keep the cell's own recipe.
            ShowcaseRecipe stone = _showcaseRecipes[snowShoulder ? 4 : family];
            float yaw = (float)random.NextDouble() * 360f;
            // Snow shoulders, family 1 and family 0 raise the tree chance to at least 0.78, 0.6
            // and 0.82. The chance is then multiplied by density, so 0.82 at density 0.5 gives
            // 0.41.
            float treeChance = snowShoulder ? Math.Max(0.78f, plan.Item1)
                : family == 1 ? Math.Max(0.6f, plan.Item1)
                : family == 0 ? Math.Max(0.82f, plan.Item1) : plan.Item1;
            // Family 4 cells grow trees only on snow shoulders.
            if (stone.Tree.Length > 0 && (family != 4 || snowShoulder) &&
                random.NextDouble() < treeChance * density)
            {
                // The size range is 9 to 16 for family 4, 5 to 8 for family 2 and 14 to 26
                // otherwise, then scaled by plan.Item2.
                float residualRadius = family == 4 ? 9f + (float)random.NextDouble() * 7f
                    : family == 2 ? 5f + (float)random.NextDouble() * 3f : 14f + (float)random.NextDouble() * 12f;
                residualRadius *= plan.Item2;
                string tree = random.NextDouble() < 0.35 ? stone.OtherTree : stone.Tree;
                // Family 0 off the shoulder swaps in the retained oak 12 percent of the time, but
                // only if the palette found one.
                if (!snowShoulder && family == 0 && _revision5BasinOak.Length > 0 && random.NextDouble() < 0.12)
                    tree = _revision5BasinOak;
                Revision5BasinNatural(tree, px, pz, residualRadius, yaw, true, false, 0.38f,
                    false, null, snowShoulder && (localHeight > 43f || family == 4));
            }
            // Family 4 never gets bushes. Otherwise plan.Item3 candidates are placed anywhere in
            // the cell, each passing a density roll and a 0.6 reserved margin.
            for (int i = 0, bushCount = family == 4 ? 0 : plan.Item3; i < bushCount; i++)
            {
                float bx = x + (float)random.NextDouble() * 8f, bz = z + (float)random.NextDouble() * 8f;
                if (random.NextDouble() > density ||
                    _revision5BasinSurface.Reserved(bx, bz, 0.6f)) continue;
                float bush = family == 2 ? 0.35f + (float)random.NextDouble() * 0.5f
                    : family == 0 ? 0.65f + (float)random.NextDouble() * 1.2f
                    : 0.5f + (float)random.NextDouble();
                Revision5BasinNatural(recipe.Shrub, bx, bz, bush, yaw + i * 69, false, false, 0.1f);
            }
            // The rock goes at (+2, -2) from the anchor, with probability density × plan.Item5.
            if (random.NextDouble() < density * plan.Item5 &&
                !_revision5BasinSurface.Reserved(px + 2f, pz - 2f, 1.5f))
            {
                // One rock in eight or so is large (3 to 6); the rest are 0.7 to 2.1.
                float scale = random.NextDouble() < 0.12 ? 3f + (float)random.NextDouble() * 3f : 0.7f + (float)random.NextDouble() * 1.4f;
                Revision5BasinNatural(
                    random.NextDouble() < 0.4 ? stone.OtherRock : stone.Rock, px + 2f, pz - 2f, scale, yaw,
                    false, false, scale * 0.3f, false, null, snowShoulder);
            }
            // The log goes at (-2, +2), never on family 4, and only when the recipe has a log.
            if (family != 4 && recipe.Log.Length > 0 && random.NextDouble() < plan.Item6 * density)
                Revision5BasinNatural(recipe.Log, px - 2f, pz + 2f, 3f + (float)random.NextDouble() * 3f, yaw,
                    false, true, 0.22f);
            // Glow pockets need family 0, 1 or 5, a setting not divisible by 3 and a cell on the
            // 40 grid, which gives 100 candidates. They stop at 36, and because of
            // short-circuiting Revision5BasinNatural is called only after the other checks pass.
            if ((family is 0 or 1 or 5) && setting % 3 != 0 && x % 40 == 0 && z % 40 == 0 &&
                _revision5BasinLightPockets < 36 &&
                !_revision5BasinSurface.Reserved(px, pz, 1f) &&
                Revision5BasinNatural(recipe.Glow, px, pz, 1.3f, yaw, false, false, 0.1f, true, recipe.Light))
            {
                // The light is counted only when the glow placement succeeds, and it sits one unit
                // above the anchor's height.
                _plantLights.Add(Revision5BasinOrigin + new Vector3(px, Revision5BasinHeight(px, pz) + 1f, pz), recipe.Light);
                _revision5BasinLightPockets++;
            }
        }
    }
}
