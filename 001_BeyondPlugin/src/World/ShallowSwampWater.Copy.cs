using System;
using System.Collections.Generic;
using UnityEngine;

namespace Beyond.Plugin.World
{
    /// <summary>A 10 cm marsh water plane: real buoyancy/swim, low drag, same zone water params.</summary>
    internal sealed class ShallowSwampWater : IDisposable
    {
        private readonly Mesh _surface;
        private readonly List<GameObject> _volumes = new List<GameObject>();
        private readonly List<Material> _materials = new List<Material>();

        public ShallowSwampWater()
        {
            // Native WaterVolume transforms m_waterSurface.localScale by the X/Z
            // fill before collision and its own surface renderer. Keep the child's
            // scale neutral and build static world-space geometry once, instead of
            // merely stretching a unit quad independently on each axis.
            var geometry = new CanyonLayout.Builder();
            // The quad is 92 by 200 m, matching the trigger box size below.
            geometry.Quad(new Vector3(-46f, 0f, -100f), new Vector3(-46f, 0f, 100f),
                new Vector3(46f, 0f, 100f), new Vector3(46f, 0f, -100f), false);
            _surface = geometry.Build("Beyond shallow swamp water surface");
            _surface.uv = new Vector2[]
            {
                new Vector2(0f, 0f), new Vector2(0f, 1f),
                new Vector2(1f, 1f), new Vector2(1f, 0f)
            };
            _surface.RecalculateTangents();
        }

        public void Build(Transform parent, Vector3 floor)
        {
            var zone = ZoneSystem.instance.m_zonePrefab.GetComponentInChildren<WaterVolume>(true);
            // Headless has no visual water material to copy, but its zone water's
            // collider and near-zero pressure are the same server authority. A
            // rendering ocean remains rejected rather than replacing its surface.
            if (zone == null || (!ServerPresentation.Headless && (zone.m_waterSurface == null ||
                zone.m_waterSurface.sharedMaterial == null)))
                throw new InvalidOperationException("Beyond cannot resolve the native zone water surface.");
            var root = new GameObject("Beyond shallow swamp water");
            // The root stays inactive until WaterVolume is configured, so its setup runs with
            // final values.
            root.SetActive(false);
            root.transform.SetParent(parent, false);
            root.transform.position = floor + Vector3.up * 0.1f;
            root.layer = zone.gameObject.layer;
            _volumes.Add(root);
            // Copy the native marsh surface: real Swamp suppression, buoyancy and
            // swim behaviour, fills, waves and autocleanup protection.
            var trigger = root.AddComponent<BoxCollider>();
            trigger.isTrigger = true;
            trigger.size = new Vector3(92f, 0.7f, 200f);
            // The trigger is 0.7 m tall and centred 0.35 m down, so it spans from the surface to
            // 0.7 m below it.
            trigger.center = new Vector3(0f, -0.35f, 0f);
            MeshRenderer colliderSurface = null;
            if (!ServerPresentation.Headless)
            {
                var surface = new GameObject("Beyond still water surface");
                surface.transform.SetParent(root.transform, false);
                surface.layer = zone.m_waterSurface.gameObject.layer;
                var filter = surface.AddComponent<MeshFilter>();
                filter.sharedMesh = _surface;
                var renderer = surface.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = zone.m_waterSurface.sharedMaterial;
                // Reading material makes a per-renderer instance, which is kept for destruction in
                // Dispose.
                Material instancedWater = renderer.material;
                _materials.Add(instancedWater);
                instancedWater.name = "Beyond 10cm still marsh water";
                if (instancedWater.HasProperty("_ColorTop"))
                    instancedWater.SetColor("_ColorTop", new Color(0.12f, 0.17f, 0.10f, 0.65f));
                if (instancedWater.HasProperty("_ColorBottomShallow"))
                    instancedWater.SetColor("_ColorBottomShallow", new Color(0.13f, 0.16f, 0.08f, 0.6f));
                // No separate marsh mask is introduced: retuning Valheim's already
                // global water effects would also change the sea and pond water.
                if (instancedWater.HasProperty("_RefractionScale"))
                    instancedWater.SetFloat("_RefractionScale", 0f);
                colliderSurface = renderer;
                if (instancedWater.HasProperty("_NormalPower")) instancedWater.SetFloat("_NormalPower", 0.2f);
                if (instancedWater.HasProperty("_FoamColor")) instancedWater.SetColor("_FoamColor", Color.clear);
            }
            root.AddComponent<BeyondWaterPresentation>();
            var water = root.AddComponent<WaterVolume>();
            // On headless servers the surface stays null, since no renderer is built there.
            water.m_waterSurface = colliderSurface;
            water.m_heightmap = null;   // a perfectly level pond ignores terrain outside the fixture
            water.m_forceDepth = 0.01f;
            water.m_surfaceOffset = 0f;
            water.m_useGlobalWind = false;
            root.SetActive(true);
        }

        public void Dispose()
        {
            foreach (GameObject volume in _volumes) UnityEngine.Object.Destroy(volume);
            foreach (Material material in _materials) UnityEngine.Object.Destroy(material);
            UnityEngine.Object.Destroy(_surface);
            _volumes.Clear();
            _materials.Clear();
        }
    }
}
