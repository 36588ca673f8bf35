/*
 * Runs a client-side snowfall particle effect that follows a given point. Update is the only
 * driver: on the first active call it calls Build, on every active call it moves the emitter, and
 * on inactive calls it clears and hides an existing emitter. Dispose destroys the GameObject,
 * material and texture created here and nulls every field, so a later active Update builds them
 * all again.
 */
using UnityEngine;

namespace Beyond.Plugin.World;

// One diegetic shell per client. ParticleSystems are local-only and never cross ZNet.
internal sealed class BeyondSnow : System.IDisposable
{
    GameObject _root;
    ParticleSystem _particles;
    Material _material;
    Texture2D _texture;

    /// <summary>
    /// Call this every frame. While inactive nothing is built, and an emitter that already exists
    /// is cleared so it cannot resume with stale flakes.
    /// </summary>
    public void Update(bool active, Vector3 center)
    {
        if (!active)
        {
            if (_root != null) { _particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear); _root.SetActive(false); }
            return;
        }
        if (_root == null) Build();
        // The emitter box sits 14 units above center. At the downward velocity of 2.6, a flake
        // falls about 23 units over its 9-second life and ends about 9 units below center.
        _root.transform.position = center + Vector3.up * 14f;
        if (!_root.activeSelf)
        {
            _root.SetActive(true);
            // This prewarms six seconds, about 288 flakes at 48 per second, so the box is already
            // full when it reappears instead of filling from empty.
            _particles.Simulate(6f, true, true);
            _particles.Play(true);
        }
    }

    void Build()
    {
        _root = new GameObject("Beyond local northern snowfall");
        // The object is deactivated before components are added, so the particle system does not
        // wake before the settings below are applied.
        _root.SetActive(false);
        _particles = _root.AddComponent<ParticleSystem>();
        var main = _particles.main;
        // At 48 flakes per second and a 9-second lifetime, about 432 flakes exist at once, which
        // stays under the 512 cap.
        main.loop = true; main.playOnAwake = false; main.maxParticles = 512; main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.startLifetime = 9f; main.startSpeed = 0f; main.startSize = new(.06f, .17f);
        main.startColor = new Color(.9f, .96f, 1f, .85f); main.gravityModifier = 0f;
        var emission = _particles.emission; emission.rateOverTime = 48f;
        var radius = _particles.shape; radius.shapeType = ParticleSystemShapeType.Box; radius.scale = new(42f, 1f, 42f);
        var motion = _particles.velocityOverLifetime; motion.enabled = true;
        motion.space = ParticleSystemSimulationSpace.World; motion.x = new(.2f); motion.y = new(-2.6f); motion.z = new(.1f);
        Shader shader = Shader.Find("Particles/Standard Unlit") ?? Shader.Find("Legacy Shaders/Particles/Alpha Blended") ?? Shader.Find("Sprites/Default")
            ?? throw new System.InvalidOperationException("No local snowfall shader.");
        _texture = new(16, 16, TextureFormat.RGBA32, false) { name = "Beyond soft snowflake" };
        var px = new Color[256];
        for (int y = 0; y < 16; ++y) for (int x = 0; x < 16; ++x) {
            // Alpha is the square of the clamped closeness to the middle. A pixel beside the
            // middle gets about 0.82, and corner pixels lie beyond radius 1 and get 0.
            float r = Mathf.Clamp01(1f - new Vector2((x - 7.5f) / 7.5f, (y - 7.5f) / 7.5f).magnitude); px[y * 16 + x] = new(1, 1, 1, r * r);
        }
        _texture.SetPixels(px); _texture.Apply(false, true);
        _material = new(shader) { name = "Beyond owned snowfall", mainTexture = _texture, renderQueue = 3000 };
        _material.SetInt("_ZWrite", 0);
        if (_material.HasProperty("_Mode")) _material.SetFloat("_Mode", 2f);
        if (_material.HasProperty("_SrcBlend")) _material.SetInt("_SrcBlend", 5);
        if (_material.HasProperty("_DstBlend")) _material.SetInt("_DstBlend", 10);
        _material.EnableKeyword("_ALPHABLEND_ON");
        var renderer = _root.GetComponent<ParticleSystemRenderer>();
        renderer.sharedMaterial = _material; renderer.renderMode = ParticleSystemRenderMode.Billboard; renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
    }
    public void Dispose()
    {
        if (_root != null) Object.Destroy(_root);
        if (_material != null) Object.Destroy(_material);
        if (_texture != null) Object.Destroy(_texture);
        _root = null; _particles = null; _material = null; _texture = null;
    }
}
