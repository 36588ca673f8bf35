/*
 * Draws pooled impact blooms: a fixed number of hidden mesh slots, each a translucent volume that
 * grows, spins and fades over 0.7 s, plus two shared world-space particle systems for flares and
 * vapor. Burst sets one slot's start time and placement and emits that impact's particles at once.
 * Draw must then be called each frame with the same clock to animate the slots, and Hide switches
 * every slot mesh off. The caller picks the slot index, so a new burst on a busy index restarts
 * that slot.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace Beyond.Plugin.World;

internal sealed class VoidImpactBloom
{
    /// <summary>
    /// Fixed-size pool; an index passed to Burst must be below the count given to the constructor.
    /// </summary>
    private readonly Slot[] _slots;
    private readonly ParticleSystem _flares, _vapor;
    private readonly MaterialPropertyBlock _tint = new();

    internal VoidImpactBloom(Transform parent, int count)
    {
        _slots = new Slot[count];
        for (int i = 0; i < count; i++)
        {
            var go = new GameObject("BeyondImpactVolume" + i);
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = VoidAttackAssets.Bloom;
            var rend = go.AddComponent<MeshRenderer>();
            rend.sharedMaterial = VoidAttackAssets.BloomEnergy;
            rend.shadowCastingMode = ShadowCastingMode.Off;
            rend.receiveShadows = false;
            rend.enabled = false;
            _slots[i] = new Slot { Surface = rend };
        }

        // Flares allow 72 live particles and vapor 24. Emission is off, so only Burst's manual
        // Emit calls produce particles, and emits beyond the cap add nothing.
        _flares = Particles(parent, "BeyondImpactFacingFlares", VoidAttackAssets.Flare, 72, false);
        _vapor = Particles(parent, "BeyondImpactOutwardVapor", VoidModels.Smoke, 24, true);
    }

    private static ParticleSystem Particles(Transform parent, string name, Material material,
        int cap, bool smoke)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.SetActive(false);
        var ps = go.AddComponent<ParticleSystem>();
        var main = ps.main;
        main.playOnAwake = false;
        main.loop = false;
        main.duration = 1f;
        main.maxParticles = cap;
        // World simulation keeps emitted particles where the impact happened even if the parent
        // moves afterwards.
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.startSpeed = 0f;
        var emission = ps.emission; emission.enabled = false;
        var shape = ps.shape; shape.enabled = false;
        var size = ps.sizeOverLifetime;
        size.enabled = true;
        // Size starts at 0.35 and peaks at 0.8 by 18% of lifetime. It then ends at 1.4 for smoke,
        // which billows out, or 0.1 for flares, which shrink away.
        size.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
            new Keyframe(0, .35f), new Keyframe(.18f, .8f), new Keyframe(1, smoke ? 1.4f : .1f)));
        var color = ps.colorOverLifetime; color.enabled = true;
        var g = new Gradient();
        // Alpha fades in over the first 6% of lifetime, is 0.65 at 40%, and reaches zero at the
        // end; the color stays white so each particle's start color sets its tint.
        g.SetKeys(new[] { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) },
            new[] { new GradientAlphaKey(0, 0), new GradientAlphaKey(1, .06f), new GradientAlphaKey(.65f, .4f), new GradientAlphaKey(0, 1) });
        color.color = g;
        var r = go.GetComponent<ParticleSystemRenderer>();
        r.sharedMaterial = material;
        r.renderMode = ParticleSystemRenderMode.Billboard;
        r.alignment = ParticleSystemRenderSpace.View;
        r.shadowCastingMode = ShadowCastingMode.Off;
        r.receiveShadows = false;
        go.SetActive(true);
        return ps;
    }

    internal void Burst(int index, Vector3 point, Vector3 normal, double now, float scale)
    {
        var slot = _slots[index];
        slot.Start = now; slot.Point = point; slot.Scale = scale;
        // A near-zero normal falls back to world up so the rotation below stays defined.
        slot.Normal = normal.sqrMagnitude < .01f ? Vector3.up : normal.normalized;
        var frame = Quaternion.FromToRotation(Vector3.up, slot.Normal);
        // Particle spread is capped at 1.8 while the slot mesh keeps the full scale: for scale 3
        // the particles use 1.8 but the volume grows to 3.
        float burstScale = Mathf.Min(scale, 1.8f);
        _flares.Emit(new ParticleSystem.EmitParams
        {
            position = point + slot.Normal * .28f,
            startSize = 1.6f * burstScale, startLifetime = .18f,
            startColor = new Color(.8f, .38f, 1f, .65f),
            velocity = slot.Normal * .5f
        }, 1);
        // Sixteen directions on the hemisphere around the normal. Each step turns by 2.399963
        // radians and the height cycles through 0.15, 0.34, 0.53, 0.72 and 0.91. The sideways part
        // is scaled by sqrt(1 − h²) so each direction has length 1; for example h = 0.15 gives
        // 0.989.
        for (int j = 0; j < 16; j++)
        {
            float angle = j * 2.399963f;
            float fraction = .15f + (j % 5) * .19f;
            var local = frame * new Vector3(
                Mathf.Cos(angle) * Mathf.Sqrt(1f - fraction * fraction),
                fraction,
                Mathf.Sin(angle) * Mathf.Sqrt(1f - fraction * fraction));
            _flares.Emit(new ParticleSystem.EmitParams
            {
                position = point + local * .18f * burstScale,
                velocity = local * (1.7f + (j % 3) * .55f) * burstScale,
                startSize = (.5f + (j % 4) * .15f) * burstScale,
                startLifetime = .38f + (j % 4) * .09f,
                startColor = new Color(.65f, .22f, 1f, .55f), rotation = j * 47f
            }, 1);
            // Vapor only on even steps, giving eight puffs per burst alongside seventeen flares.
            if (j % 2 != 0) continue;
            _vapor.Emit(new ParticleSystem.EmitParams
            {
                position = point + local * .25f * burstScale,
                velocity = local * .9f * burstScale + Vector3.up * .4f,
                startSize = (.7f + (j % 3) * .2f) * burstScale,
                startLifetime = .65f + (j % 3) * .13f,
                startColor = new Color(.24f, .1f, .36f, .65f),
                rotation = j * 71f
            }, 1);
        }
    }

    internal void Hide()
    {
        // Only the slot meshes are hidden; particles already emitted play out.
        foreach (var slot in _slots) slot.Surface.enabled = false;
    }

    internal void Draw(double now)
    {
        foreach (var slot in _slots)
        {
            // Progress over 0.7 s. Slots that never had a burst start at -100, so they fall
            // outside the window; a slot outside the window is skipped and its renderer is left as
            // it was.
            float t = (float)(now - slot.Start) / .7f;
            if (t < 0 || t >= 1) continue;
            // Ease-out curve: t = 0.5 gives 0.75, so at half time the width is (0.18 + 0.95 ×
            // 0.75) × scale ≈ 0.89 × scale.
            float ease = 1f - (1f - t) * (1f - t);
            float width = (.18f + .95f * ease) * slot.Scale;
            var tr = slot.Surface.transform;
            tr.position = slot.Point + slot.Normal * .08f;
            tr.rotation = Quaternion.FromToRotation(Vector3.up, slot.Normal) * Quaternion.Euler(0f, t * 38f, 0f);
            var scale = new Vector3(width, (.35f + .55f * ease) * slot.Scale, width);
            var parentScale = tr.parent.lossyScale;
            // Dividing by the parent's world scale makes the volume's world size match the
            // computed size however the parent is scaled.
            tr.localScale = new Vector3(scale.x / parentScale.x, scale.y / parentScale.y, scale.z / parentScale.z);
            var tint = new Color(.55f, .24f, .85f, (1f - t) * .3f);
            // The tint is written under both color property names so either one in the material's
            // shader receives it; alpha falls from 0.3 to 0 across the window.
            _tint.SetColor("_TintColor", tint); _tint.SetColor("_Color", tint);
            slot.Surface.SetPropertyBlock(_tint);
            slot.Surface.enabled = true;
        }
    }

    private sealed class Slot
    {
        internal MeshRenderer Surface;
        internal Vector3 Point, Normal;
        internal float Scale;
        internal double Start = -100;
    }
}
