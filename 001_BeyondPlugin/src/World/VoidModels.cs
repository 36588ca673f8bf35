/*
 * Builds the shared void visuals once per session: three opaque materials, a warning glow, smoke
 * and sparks materials, generated textures and five meshes, all derived from materials already
 * loaded in the game. Prepare takes the first chassis prefab it is given and reads that prefab's
 * opaque material and some particle materials from named prefabs, falling back to any loaded
 * legacy particle material. Build prepares on demand, silences a prefab's existing visuals and
 * attaches the new art. Every object created here is tracked so Dispose can destroy it and let
 * Prepare run again.
 */
using System;
using System.Collections.Generic;
using Beyond.Core;
using Jotunn.Managers;
using UnityEngine;

namespace Beyond.Plugin.World;

internal static class VoidModels
{
    private static readonly Dictionary<string, Mesh> Shapes = new();
    /// <summary>
    /// Owns every material, texture and mesh created here; materials borrowed from loaded prefabs
    /// are never added, so Dispose leaves them alone.
    /// </summary>
    private static readonly List<UnityEngine.Object> Assets = new();
    private static bool _prepared;
    /// <summary>
    /// Index 0 and 1 are plain tinted stone, index 2 is the emissive rune variant; the array stays
    /// empty on a headless server and after Dispose.
    /// </summary>
    internal static Material[] Materials = Array.Empty<Material>();
    internal static Material Warning;
    internal static Material Smoke;
    internal static Material Glow;

    /// <summary>
    /// Throws KeyNotFoundException for an unknown name, before Prepare has run, or on a headless
    /// server, where no meshes are built.
    /// </summary>
    internal static Mesh Shape(string name) { return Shapes[name]; }

    internal static void Prepare(GameObject chassis)
    {
        if (_prepared) return;
        // A headless server only marks itself prepared, so Materials and Shapes stay empty and
        // callers must check Headless before indexing them.
        if (ServerPresentation.Headless)
        {
            _prepared = true;
            return;
        }
        // Throws before anything is created or tracked when the chassis has no usable opaque
        // material.
        Material opaque = OpaqueMaterial(chassis);
        Character sourceForEffects = chassis.GetComponent<Character>();
        Material native = NativeParticle("fx_DvergerMage_Mistile_die", "Additive");
        Material nativeSmoke = NativeParticle("staff_skeleton_projectile", "Alpha Blended");
        // The fallback scan keeps the first usable material whose shader name matches exactly, and
        // only fills a slot that is still null.
        if (native == null || nativeSmoke == null)
        {
            foreach (Material material in Resources.FindObjectsOfTypeAll<Material>())
            {
                if (!Usable(material)) continue;
                else if (material.shader.name == "Legacy Shaders/Particles/Additive" && native == null) native = material;
                else if (material.shader.name == "Legacy Shaders/Particles/Alpha Blended" && nativeSmoke == null) nativeSmoke = material;
                if (native != null && nativeSmoke != null) break;
            }
        }
        // Tries the chassis hit, death and critical-hit effect lists in that order; the first
        // non-null material wins.
        if (native == null) native = EffectMaterial(sourceForEffects.m_hitEffects) ?? EffectMaterial(sourceForEffects.m_deathEffects) ?? EffectMaterial(sourceForEffects.m_critHitEffects);
        // Smoke borrows the glow material if nothing better was found; if both are null, the
        // copies below fall back to the opaque material.
        if (nativeSmoke == null) nativeSmoke = native;
        Texture2D texture = Texture(false);
        Texture2D emission = Texture(true);
        Materials = new Material[3];
        Color[] colors = { new(0.44f, 0.4f, 0.5f), new(0.63f, 0.55f, 0.7f), new(0.55f, 0.18f, 0.95f) };
        for (int index = 0; index < 3; index++)
        {
            Material m = new(opaque) { name = "Beyond.Void." + index };
            Tint(m, colors[index]);
            // The copy inherits the chassis material's keywords and maps, so these steps force
            // plain opaque rendering: One/Zero blending, depth writes, and renderQueue -1, which
            // returns to the shader's own queue.
            foreach (string keyword in new[] { "_NORMALMAP", "_METALLICGLOSSMAP", "_ALPHATEST_ON", "_ALPHABLEND_ON", "_ALPHAPREMULTIPLY_ON" }) m.DisableKeyword(keyword);
            if (m.HasProperty("_BumpMap")) m.SetTexture("_BumpMap", null);
            if (m.HasProperty("_MetallicGlossMap")) m.SetTexture("_MetallicGlossMap", null);
            if (m.HasProperty("_Mode")) m.SetFloat("_Mode", 0f);
            if (m.HasProperty("_SrcBlend")) m.SetInt("_SrcBlend", 1);
            if (m.HasProperty("_DstBlend")) m.SetInt("_DstBlend", 0);
            if (m.HasProperty("_ZWrite")) m.SetInt("_ZWrite", 1);
            m.renderQueue = -1;
            m.SetOverrideTag("RenderType", "Opaque");
            m.mainTexture = index == 2 ? emission : texture;
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", index == 2 ? 0.12f : 0.32f);
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", index == 2 ? 0.55f : 0.24f);
            if (m.HasProperty("_BumpScale")) m.SetFloat("_BumpScale", 0f);
            // Base materials get only a faint violet self-light so they stay visible in darkness;
            // index 2 gets a bright violet scaled by 1.7.
            if (m.HasProperty("_EmissionColor")) { m.EnableKeyword("_EMISSION"); m.SetColor("_EmissionColor", index == 2 ? new Color(0.55f, 0.12f, 1f) * 1.7f : new Color(0.025f, 0.017f, 0.045f)); }
            if (m.HasProperty("_EmissionMap")) m.SetTexture("_EmissionMap", index == 2 ? emission : texture);
            Materials[index] = m;
            Assets.Add(m);
        }
        Warning = new Material(native ?? opaque) { name = "Beyond.Void.Warning" };
        Tint(Warning, Color.white);
        Warning.mainTexture = Texture2D.whiteTexture;
        // Warning is drawn alpha-blended in the transparent queue no matter which source material
        // it copied.
        Transparent(Warning);
        if (Warning.HasProperty("_EmissionColor")) { Warning.EnableKeyword("_EMISSION"); Warning.SetColor("_EmissionColor", new Color(0.65f, 0.2f, 1f) * 2f); }
        Assets.Add(Warning);
        Smoke = new Material(nativeSmoke ?? opaque) { name = "Beyond dark rift smoke" };
        Tint(Smoke, Color.white);
        Transparent(Smoke);
        // Smoke alpha is a squared radial falloff times Perlin noise. At pixel (0,0), dx = dy =
        // -1, so fade = clamp(1 - 1 - 1) = 0 and the corner is invisible. Near the centre, at
        // (15,15), dx = dy ≈ -0.03 and fade ≈ 0.998, so alpha ≈ spot, roughly between 0.55 and 1.
        Texture2D smokeTexture = new(32, 32, TextureFormat.RGBA32, false) { name = "Beyond original smoke wisp", filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
        Color[] pixels = new Color[32 * 32];
        for (int y = 0; y < 32; y++)
            for (int x = 0; x < 32; x++)
            {
                float dx = (x - 15.5f) / 15.5f;
                float dy = (y - 15.5f) / 15.5f;
                float fade = Mathf.Clamp01(1f - dx * dx - dy * dy);
                float spot = 0.55f + 0.45f * Mathf.PerlinNoise(x / 6f + 13f, y / 7f + 5f);
                pixels[y * 32 + x] = new Color(1f, 1f, 1f, fade * fade * spot);
            }
        smokeTexture.SetPixels(pixels);
        // Uploads without mipmaps and drops the CPU copy, so the pixels can no longer be read
        // back.
        smokeTexture.Apply(false, true);
        Assets.Add(smokeTexture);
        Smoke.mainTexture = smokeTexture;
        // Glow copies Warning's transparent, emissive setup but draws with the soft smoke texture
        // instead of the white one.
        Glow = new Material(Warning) { name = "Beyond soft violet sparks", mainTexture = smokeTexture };
        Tint(Glow, Color.white);
        Assets.Add(Glow); Assets.Add(Smoke);
        foreach (string shape in new[] { "plate", "crystal", "blade", "spike", "shell" })
        {
            (float[] vertices, int[] triangles, float[] uvs) = VoidModelBlueprint.Geometry(shape);
            Vector3[] points = new Vector3[vertices.Length / 3]; Vector2[] coordinates = new Vector2[points.Length];
            for (int index = 0; index < points.Length; index++)
            {
                points[index] = new Vector3(vertices[index * 3], vertices[index * 3 + 1], vertices[index * 3 + 2]);
                coordinates[index] = new Vector2(uvs[index * 2], uvs[index * 2 + 1]);
            }
            Mesh mesh = new() { name = "Beyond.Void." + shape, vertices = points, triangles = triangles, uv = coordinates };
            // Normals must exist before tangents are computed, because tangent calculation uses
            // them.
            mesh.RecalculateNormals(); mesh.RecalculateTangents(); mesh.RecalculateBounds();
            Shapes.Add(shape, mesh); Assets.Add(mesh);
        }
        // The dependent assets are prepared only after the materials and meshes exist. _prepared
        // is set only here, so an exception anywhere above leaves it false and the next call tries
        // again.
        VoidAttackAssets.Prepare();
        VoidSound.Prepare();
        _prepared = true;
        Debug.Log("Beyond void materials: native opaque '" + opaque.name + "' / shader '" + opaque.shader.name + "'; native glow " + (native == null ? "chassis fallback" : "'" + native.name + "' / '" + native.shader.name + "'") + "; native smoke " + (nativeSmoke == null ? "chassis fallback" : "'" + nativeSmoke.name + "' / '" + nativeSmoke.shader.name + "'") + ". Native appearance requires testing.");
    }

    private static bool Usable(Material material)
    {
        // Rejects Unity's error shader and any shader without a main texture, because every
        // material copied here is textured through mainTexture.
        return material != null && material.shader != null && material.shader.name != "Hidden/InternalErrorShader" && material.HasProperty("_MainTex");
    }

    private static Material OpaqueMaterial(GameObject source)
    {
        // Inactive children are searched too; the first qualifying material in hierarchy order is
        // returned shared, not copied.
        foreach (Renderer renderer in source.GetComponentsInChildren<Renderer>(true))
        {
            if (renderer is ParticleSystemRenderer or TrailRenderer or LineRenderer) continue;
            foreach (Material material in renderer.sharedMaterials)
            {
                // Queues below 2450, Unity's alpha-test queue, cover ordinary opaque geometry.
                if (Usable(material) && material.renderQueue < 2450) return material;
            }
        }
        throw new InvalidOperationException("No loaded opaque chassis material on " + source.name + "; cannot build Beyond void models.");
    }

    private static Material EffectMaterial(EffectList effects)
    {
        // Returns null for a missing list or prefab array, and also when no particle renderer
        // carries a usable material.
        if (effects?.m_effectPrefabs == null) return null;
        foreach (EffectList.EffectData data in effects.m_effectPrefabs)
        {
            if (data.m_prefab == null) continue;
            foreach (ParticleSystemRenderer renderer in data.m_prefab.GetComponentsInChildren<ParticleSystemRenderer>(true))
                foreach (Material material in renderer.sharedMaterials)
                    if (Usable(material)) return material;
        }
        return null;
    }

    /// <summary>
    /// Returns null if the prefab is not registered; the shader name is matched case-insensitively
    /// as a substring, so "Additive" also matches a longer legacy shader name.
    /// </summary>
    private static Material NativeParticle(string prefabName, string shaderPart)
    {
        GameObject prefab = PrefabManager.Instance.GetPrefab(prefabName);
        if (prefab == null) return null;
        foreach (ParticleSystemRenderer renderer in prefab.GetComponentsInChildren<ParticleSystemRenderer>(true))
            foreach (Material material in renderer.sharedMaterials)
                if (Usable(material) && material.shader.name.IndexOf(shaderPart, StringComparison.OrdinalIgnoreCase) >= 0) return material;
        return null;
    }

    private static void Tint(Material material, Color color)
    {
        // Standard-style shaders tint through _Color and legacy particle shaders through
        // _TintColor, so both are set when present.
        if (material.HasProperty("_Color")) material.SetColor("_Color", color);
        if (material.HasProperty("_TintColor")) material.SetColor("_TintColor", color);
    }

    private static void Transparent(Material material)
    {
        // Switches to alpha blending without depth writes; _Cull 0 draws both faces, and queue
        // 3000 is Unity's transparent queue.
        if (material.HasProperty("_Mode")) material.SetFloat("_Mode", 2f);
        if (material.HasProperty("_SrcBlend")) material.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
        if (material.HasProperty("_DstBlend")) material.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
        if (material.HasProperty("_ZWrite")) material.SetInt("_ZWrite", 0);
        if (material.HasProperty("_Cull")) material.SetInt("_Cull", 0);
        material.DisableKeyword("_ALPHATEST_ON");
        material.DisableKeyword("_ALPHAPREMULTIPLY_ON");
        material.EnableKeyword("_ALPHABLEND_ON");
        material.SetOverrideTag("RenderType", "Transparent");
        material.renderQueue = 3000;
    }

    private static Texture2D Texture(bool emission)
    {
        byte[] payload = VoidTextureArt.Create(emission);
        // RGBA32 needs 4 bytes per pixel, so the payload must be exactly 128 × 128 × 4 = 65536
        // bytes.
        if (payload.Length != 128 * 128 * 4) throw new InvalidOperationException("Void RGBA32 base texture payload has the wrong size: " + payload.Length);
        Texture2D texture = new(128, 128, TextureFormat.RGBA32, true) { name = emission ? "Beyond etched violet runes" : "Beyond weathered obsidian", filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Repeat };
        // The texture is tracked before it is filled, so Dispose can still destroy it if the
        // upload throws.
        Assets.Add(texture);
        // Writes mip level 0, then Apply generates the remaining mipmaps and releases the readable
        // copy.
        texture.SetPixelData(payload, 0); texture.Apply(true, true);
        return texture;
    }

    internal static void Build(GameObject prefab, VoidKind kind)
    {
        // The first prefab ever built acts as the chassis, supplying the opaque material every
        // later build reuses.
        Prepare(prefab);
        // Every renderer, LOD group, animator, sound, particle system and light on the prefab,
        // inactive children included, is switched off so only the attached art shows.
        foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true)) renderer.enabled = false;
        foreach (LODGroup group in prefab.GetComponentsInChildren<LODGroup>(true)) group.enabled = false;
        foreach (Animator animator in prefab.GetComponentsInChildren<Animator>(true)) animator.enabled = false;
        foreach (AudioSource audio in prefab.GetComponentsInChildren<AudioSource>(true)) { audio.playOnAwake = false; audio.enabled = false; }
        foreach (ParticleSystem particles in prefab.GetComponentsInChildren<ParticleSystem>(true)) { var main = particles.main; main.playOnAwake = false; particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear); }
        foreach (Light light in prefab.GetComponentsInChildren<Light>(true)) light.enabled = false;
        // A headless server passes null instead of a material because Materials is still empty
        // there.
        VoidRevisionArt.Attach(prefab, VoidRevisionArt.Subject(kind), ServerPresentation.Headless ? null : Materials[0], false);
    }
    /// <summary>
    /// Reads the first three elements as x, y and z; any further elements are ignored.
    /// </summary>
    internal static Vector3 V(float[] vector) { return new Vector3(vector[0], vector[1], vector[2]); }

    internal static void Dispose()
    {
        // Dependent systems are released first, then the tracked assets; Unity's Destroy removes
        // them at the end of the frame.
        VoidAttackAssets.Dispose();
        VoidBlob.Dispose();
        AuthoredVoidSkin.Dispose();
        VoidRevisionArt.Dispose();
        foreach (UnityEngine.Object asset in Assets) if (asset != null) UnityEngine.Object.Destroy(asset);
        // Resetting _prepared lets a later Build or Prepare rebuild everything from a new chassis.
        Assets.Clear(); Shapes.Clear(); Materials = Array.Empty<Material>(); _prepared = false; VoidSound.Dispose();
    }
}
