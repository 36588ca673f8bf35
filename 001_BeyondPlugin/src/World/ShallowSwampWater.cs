/*
 * Adds shallow marsh water volumes modelled on the zone prefab's native WaterVolume. The
 * constructor builds one 92 by 200 m quad mesh, and every volume shares it. Each Build call adds a
 * trigger box, a surface renderer on machines with graphics, and a WaterVolume with a very small
 * force depth. Dispose destroys every volume, every material instance and the shared mesh.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Beyond.Plugin.World;

internal sealed class ShallowSwampWater : IDisposable
{
    private readonly List<GameObject> _volumes = new();
    private readonly List<Material> _materials = new();
    private readonly Mesh _surface;

    public ShallowSwampWater()
    {
        var builder = new CanyonLayout.Builder();
        // The quad spans x from -46 to 46 and z from -100 to 100, which matches the collider's 92
        // by 200 footprint.
        builder.Quad(new Vector3(-46f, 0f, -100f), new Vector3(-46f, 0f, 100f),
            new Vector3(46f, 0f, 100f), new Vector3(46f, 0f, -100f), false);
        _surface = builder.Build("Beyond shallow swamp water surface");
        // One UV per corner, in the same order as the quad's vertices. Tangents are recalculated
        // afterwards because they depend on the UVs.
        _surface.uv = new[]
        {
            new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(1f, 0f),
        };
        _surface.RecalculateTangents();
    }

    public void Build(Transform parent, Vector3 floor)
    {
        var template = ZoneSystem.instance.m_zonePrefab.GetComponentInChildren<WaterVolume>(true);
        // A headless server needs only the template volume, because it builds no surface renderer.
        if (template == null || (!ServerPresentation.Headless && (template.m_waterSurface == null ||
            template.m_waterSurface.sharedMaterial == null)))
            throw new InvalidOperationException("Beyond cannot resolve the native zone water surface.");
        var volume = new GameObject("Beyond shallow swamp water");
        // The object stays inactive while its components are added, so their Awake runs only once
        // it is activated, after the water fields are set.
        volume.SetActive(false);
        volume.transform.SetParent(parent, false);
        // The surface sits 0.1 m above the floor. The 0.7 m trigger is centred 0.35 m lower, so it
        // spans from the surface down to 0.6 m below it.
        volume.transform.position = floor + Vector3.up * 0.1f;
        volume.layer = template.gameObject.layer;
        _volumes.Add(volume);
        var collider = volume.AddComponent<BoxCollider>();
        collider.isTrigger = true;
        collider.size = new Vector3(92f, 0.7f, 200f);
        collider.center = new Vector3(0f, -0.35f, 0f);

        MeshRenderer surface = null;
        if (!ServerPresentation.Headless)
        {
            var child = new GameObject("Beyond still water surface");
            child.transform.SetParent(volume.transform, false);
            child.layer = template.m_waterSurface.gameObject.layer;
            child.AddComponent<MeshFilter>().sharedMesh = _surface;
            surface = child.AddComponent<MeshRenderer>();
            surface.sharedMaterial = template.m_waterSurface.sharedMaterial;
            // Reading material creates a per-renderer instance, so tinting it leaves the native
            // template material unchanged; the instance is tracked so Dispose can destroy it.
            var material = surface.material;
            _materials.Add(material);
            material.name = "Beyond 10cm still marsh water";
            // Each property is set only when the shader has it, so a shader that lacks one still
            // builds without error.
            if (material.HasProperty("_ColorTop"))
                material.SetColor("_ColorTop", new Color(0.12f, 0.17f, 0.1f, 0.65f));
            if (material.HasProperty("_ColorBottomShallow"))
                material.SetColor("_ColorBottomShallow", new Color(0.13f, 0.16f, 0.08f, 0.6f));
            if (material.HasProperty("_RefractionScale"))
                material.SetFloat("_RefractionScale", 0f);
            if (material.HasProperty("_NormalPower"))
                material.SetFloat("_NormalPower", 0.2f);
            if (material.HasProperty("_FoamColor"))
                material.SetColor("_FoamColor", Color.clear);
        }
        volume.AddComponent<BeyondWaterPresentation>();
        var water = volume.AddComponent<WaterVolume>();
        // On a headless server this stays null, and the volume works without a visible surface.
        water.m_waterSurface = surface;
        water.m_heightmap = null;
        water.m_forceDepth = 0.01f;
        water.m_surfaceOffset = 0f;
        water.m_useGlobalWind = false;
        volume.SetActive(true);
    }

    public void Dispose()
    {
        foreach (var volume in _volumes) UnityEngine.Object.Destroy(volume);
        foreach (var material in _materials) UnityEngine.Object.Destroy(material);
        UnityEngine.Object.Destroy(_surface);
        _volumes.Clear(); _materials.Clear();
    }
}
