/*
 * Builds the shared texture, materials and meshes for void attack visuals from an embedded painted
 * atlas, and destroys them on request. Prepare decodes the atlas, derives five materials from void
 * model bases, and builds six meshes from generated geometry. Materials and meshes point at atlas
 * quadrants or at the whole atlas. The static fields stay null until Prepare runs. Each created
 * object is recorded in Assets for Dispose.
 */
using System.Collections.Generic;
using System.Linq;
using Beyond.Core;
using UnityEngine;

namespace Beyond.Plugin.World;

internal static class VoidAttackAssets
{
    /// <summary>
    /// Every texture, material and mesh created here, for Dispose.
    /// </summary>
    private static readonly List<Object> Assets = [];
    internal static Mesh Bolt = null, BoltCore = null, Seed = null, SeedCore = null, Impact = null, Bloom = null;
    internal static Material Stone = null, Energy = null, Slash = null, Flare = null, BloomEnergy = null;

    internal static void Prepare()
    {
        using var stream =
            typeof(VoidAttackAssets).Assembly.GetManifestResourceStream("Beyond.VoidEffects.Atlas.png") ??
            throw new System.InvalidOperationException("Missing painted void attack atlas.");
        using var memory = new System.IO.MemoryStream();
        stream.CopyTo(memory);
        // The starting size is a placeholder, since LoadImage replaces size and format with those
        // of the decoded image.
        var atlas = new Texture2D(2, 2, TextureFormat.RGBA32, true)
        {
            name = "Beyond painted void attack atlas",
            wrapMode = TextureWrapMode.Clamp,
            filterMode = FilterMode.Bilinear,
            anisoLevel = 2
        };
        // Copies the basis material and samples one atlas quadrant, with scale 0.5 and the offset
        // choosing the quadrant. It whitens tint colors and mirrors the quadrant onto the emission
        // map when the shader has one.
        Material Material(string name, Material basis, Vector2 offset, bool additive)
        {
            var material = new Material(basis)
            {
                name = name, mainTexture = atlas, mainTextureScale = new Vector2(.5f, .5f), mainTextureOffset = offset
            };
            foreach (var property in new[] { "_Color", "_TintColor" })
                if (material.HasProperty(property)) material.SetColor(property, Color.white);
            if (material.HasProperty("_EmissionMap"))
            {
                material.SetTexture("_EmissionMap", atlas); material.SetTextureScale("_EmissionMap",
                    new Vector2(.5f, .5f)); material.SetTextureOffset("_EmissionMap", offset);
            }
            if (material.HasProperty("_EmissionColor"))
                material.SetColor("_EmissionColor", additive ? Color.white : new Color(.6f, .3f, 1) * 1.2f);
            // Additive setup uses blend SrcAlpha with One, no depth writes and no culling, where
            // the shader exposes those properties.
            if (additive)
            {
                if (material.HasProperty("_SrcBlend")) material.SetInt("_SrcBlend", 5);
                if (material.HasProperty("_DstBlend")) material.SetInt("_DstBlend", 1);
                if (material.HasProperty("_ZWrite")) material.SetInt("_ZWrite", 0);
                if (material.HasProperty("_Cull")) material.SetInt("_Cull", 0);
            }
            Assets.Add(material);
            return material;
        }
        // The last argument makes the texture unreadable from the CPU after upload.
        if (!ImageConversion.LoadImage(atlas, memory.ToArray(), true))
            throw new System.InvalidOperationException("Invalid painted void attack atlas.");
        Assets.Add(atlas);
        Stone = Material("Beyond fractured painted obsidian", VoidModels.Materials[0], new Vector2(0, .5f), false);
        Energy = Material("Beyond curling void heart", VoidModels.Materials[2], new Vector2(.5f, .5f), false);
        Slash = Material("Beyond painted cutting wake", VoidModels.Warning, Vector2.zero, true);
        Flare = Material("Beyond painted impact corona", VoidModels.Warning, new Vector2(.5f, 0), true);
        BloomEnergy = Material("Beyond volumetric fractured energy", VoidModels.Warning, new Vector2(.5f, .5f), true);
        // Stone and Energy then sample the whole atlas, undoing the quadrant scale and offset,
        // emission map included.
        foreach (var material in new[] { Stone, Energy })
        {
            material.mainTextureScale = Vector2.one; material.mainTextureOffset = Vector2.zero;
            if (material.HasProperty("_EmissionMap"))
            {
                material.SetTextureScale("_EmissionMap", Vector2.one);
                material.SetTextureOffset("_EmissionMap", Vector2.zero);
            }
        }
        // Stone's emission is set below the factory's violet tint.
        if (Stone.HasProperty("_EmissionColor")) Stone.SetColor("_EmissionColor", new Color(.3f, .15f, .5f));
        // Bolt and seed meshes remap their UVs into quadrants; impact and bloom keep their
        // generated UVs.
        Bolt = Mesh("Beyond curved split bolt", VoidAttackGeometry.Shell(false), new Vector2(0, .5f));
        BoltCore = Mesh("Beyond bolt heart", VoidAttackGeometry.Core(false), new Vector2(.5f, .5f));
        Seed = Mesh("Beyond fractured brood husk", VoidAttackGeometry.Shell(true), new Vector2(0, .5f));
        SeedCore = Mesh("Beyond brood heart", VoidAttackGeometry.Core(true), new Vector2(.5f, .5f));
        Impact = Mesh("Beyond impact flare dome", VoidAttackGeometry.Impact());
        Bloom = Mesh("Beyond rising fractured impact bloom", VoidAttackGeometry.ImpactBloom());
        UnityEngine.Debug.Log(
            $"Beyond void attack art: painted {atlas.width}x{atlas.height} atlas; split bolt " +
            $"{Bolt.triangles.Length / 3} triangles, brood husk {Seed.triangles.Length / 3}; " +
            "shared textured wakes/contact domes.");
    }

    /// <summary>
    /// Positions are three floats and UVs two floats per vertex, so there are vertices.Length / 3
    /// vertices. With tile (0, 0.5), UV (1, 1) becomes (0.5, 1), inside the upper-left quadrant.
    /// </summary>
    private static Mesh Mesh(string name, (float[] vertices, int[] triangles, float[] uv) data, Vector2? tile = null)
    {
        var vertices = new Vector3[data.vertices.Length / 3];
        var uv = new Vector2[vertices.Length];
        var colors = new Color[vertices.Length];
        for (var i = 0; i < vertices.Length; i++)
        {
            vertices[i] = new Vector3(data.vertices[i * 3], data.vertices[i * 3 + 1], data.vertices[i * 3 + 2]);
            uv[i] = new Vector2(data.uv[i * 2], data.uv[i * 2 + 1]); colors[i] = Color.white;
        }
        if (tile.HasValue)
            for (var i = 0; i < uv.Length; i++) uv[i] = uv[i] * .5f + tile.Value;
        var mesh = new Mesh
        {
            name = name, vertices = vertices, triangles = data.triangles, uv = uv, colors = colors
        };
        // Normals are computed before tangents, which depend on normals and UVs, and bounds come
        // from the final vertices.
        mesh.RecalculateNormals(); mesh.RecalculateTangents(); mesh.RecalculateBounds(); Assets.Add(mesh);
        return mesh;
    }

    internal static void Dispose()
    {
        // Destroys each recorded asset and empties the list.
        foreach (var asset in Assets) if (asset != null) Object.Destroy(asset);
        Assets.Clear();
    }
}
