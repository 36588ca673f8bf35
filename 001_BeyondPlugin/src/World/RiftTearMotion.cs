/*
 * Animates a rift portal built from layered mesh sheets, a light and a particle system. Initialize
 * hands over all of these, and Update does nothing until it has run. Update throttles itself and
 * picks a near or far detail level from the local player's distance. It then rewrites each sheet's
 * texture offset and tint through one reused MaterialPropertyBlock via Flow. Empowered styles
 * bring their own tint, pulse curve, light colour and phase. SetLod and OnDisable switch the
 * near-only sheets and the sparks on and off only when the level changes.
 */
using Beyond.Core;
using UnityEngine;

namespace Beyond.Plugin.World;

// Animates a spinning Tear without creating Materials, making a per-frame
// material copy, or allocating. Nine MeshRenderer sheets share one property
// block, while the spark source is preallocated.
internal sealed class RiftTearMotion : MonoBehaviour
{
    /// <summary>
    /// Only _backing is never passed to Flow; Update uses its isVisible to decide whether any other
    /// sheet is animated.
    /// </summary>
    private MeshRenderer _backing, _near, _deep, _haze, _edge, _wisps, _splinters, _arcs, _spill;
    private Light _light; private ParticleSystem _particles;
    private readonly MaterialPropertyBlock _properties = new MaterialPropertyBlock();
    /// <summary>
    /// Spark anchor points for the two sides; each array needs more than four entries for the index
    /// in Update to stay in range.
    /// </summary>
    private Vector3[] _left, _right;
    /// <summary>
    /// _next is the unscaled time of the next animation tick, _spark the time of the next spark,
    /// and _phase a per-instance time offset in radians.
    /// </summary>
    private float _next, _spark, _phase;
    /// <summary>
    /// _lod starts at -1 so the first SetLod call always applies, whatever level is chosen.
    /// </summary>
    private int _emitted, _lod = -1;
    private Color _tint = new Color(0.5f, 0.5f, 0.5f, .5f);
    private EmpoweredPortalKind? _kind;

    internal void Initialize(MeshRenderer backing, MeshRenderer near, MeshRenderer deep, MeshRenderer haze,
        MeshRenderer edge, MeshRenderer wisps, MeshRenderer splinters, MeshRenderer arcs, MeshRenderer spill,
        Light light, ParticleSystem particles, Vector3[] left, Vector3[] right,
        RiftPortalStyle style = RiftPortalStyle.Tear)
    {
        _backing = backing;
        _near = near;
        _deep = deep;
        _haze = haze;
        _edge = edge;
        _wisps = wisps;
        _splinters = splinters;
        _arcs = arcs;
        _spill = spill;
        _light = light;
        _particles = particles; _left = left; _right = right;
        // Each duplicate breathes at its own rate and travels on a different
        // diagonal vein, avoiding the rigid "same picture sliding" effect.
        _phase = Mathf.Repeat(GetInstanceID() * .137f, Mathf.PI * 2f);
        _kind = EmpoweredPortalAssets.Kind(style);
        if (_kind is { } kind)
        {
            // Empowered kinds take the phase from the parent's instance ID instead, so motions
            // attached under the same parent pulse in step; this needs a parent transform.
            _phase = Mathf.Repeat(transform.parent.GetInstanceID() * .137f, Mathf.PI * 2f);
            _tint = kind == EmpoweredPortalKind.Fortune
                ? new Color(.66f, .58f, .88f, .58f) : new Color(1.9f, .247f, .304f, .62f);
            var (r, g, b) = EmpoweredPortalArt.Tint(kind);
            _light.color = new Color(r, g, b);
            // These static blocks give every sheet its scale and tint at once, since Update may
            // skip the first frames while throttled or not visible.
            Flow(_near, 0, 0, 1, 1, 1);
            Flow(_deep, 0, 0, .78f, 1.3f, .86f);
            Flow(_haze, 0, 0, 1.12f, 1, 1);
            Flow(_edge, 0, 0, 1.48f, 1, 1);
            Flow(_wisps, 0, 0, 1.05f, 1, 1);
            Flow(_splinters, 0, 0, .78f, 1, 1);
            Flow(_spill, 0, 0, .78f, 1, 1);
        }
    }

    private void Update()
    {
        // The throttle check comes first, so between ticks no distance or visibility work is done.
        if (Time.unscaledTime < _next || _backing == null || _light == null) return;
        // 784 is 28 squared, so the far level applies beyond 28 units, or when there is no local
        // player.
        int lod = Player.m_localPlayer == null ||
            (Player.m_localPlayer.transform.position - transform.position).sqrMagnitude > 784f ? 1 : 0;
        // Near ticks every 0.05 s (20 per second), far ones every 0.125 s (8 per second).
        _next = Time.unscaledTime + (lod == 0 ? .05f : .125f); SetLod(lod);
        // The light only shines when the backing is on screen and at the near level.
        bool visible = _backing.isVisible; _light.enabled = visible && lod == 0; if (!visible) return;
        float t = Time.unscaledTime + _phase;
        // The default pulse stays between 0.74 and 1.0, a slow swell with a faster shimmer on top.
        float p = .87f + .09f * Mathf.Sin(t * 1.9f) + .04f * Mathf.Sin(t * 7.3f);
        if (_kind is { } kind) p = EmpoweredPortalArt.Pulse(kind, t);
        // Empowered pulses are capped at 1.08, so the light never exceeds 1.62; the default peaks
        // at 1.5.
        _light.intensity = 1.5f * (_kind is null ? p : Mathf.Min(1.08f, p));
        // Give the cold fracture a pulsing white core, independently from the Tear's violet.
        if (_kind is not null) Flow(_spill, 0, 0, p * .78f, 1, 1);
        Flow(_near, t * .017f, -t * .024f, p * .88f, 1, 1);    // opposite, imperceptible veins
        Flow(_haze, t * .037f, 0, p * 1.12f, 1, 1);           // lateral pearl current
        Flow(_edge, -t * .074f, 0, p * 1.48f, 1, 1);          // slow-breathing edge plasma
        if (lod == 0)
        {
            Flow(_deep, -t * .011f, t * .031f, p * .78f, 1.3f, .86f);  // amethyst shadow
            Flow(_wisps, t * .055f, 0, p * 1.05f, 1, 1);               // chartreuse streamers
            Flow(_splinters, -t * .022f, 0, p * .78f, 1, 1);           // dense vein return
            // Each arc flash repeats every 6.8 s for the default style and every 3.7 s for
            // empowered ones.
            float cycle = Mathf.Repeat(t, _kind is null ? 6.8f : 3.7f);
            // A triangle peaking at cycle 0.17 with half-width 0.14: at cycle 0.24, 1 - 0.07/0.14
            // = 0.5, giving a flash of 0.41. Outside 0.03 to 0.31 it is zero.
            float flash = Mathf.Clamp01(1 - Mathf.Abs(cycle - .17f) / .14f) * .82f;
            // The arc sheet is only enabled during a flash, so it costs nothing the rest of the
            // cycle.
            _arcs.enabled = flash > .01f; if (_arcs.enabled) Flow(_arcs, -t * .23f, 0, flash, 1, 1);
            _deep.transform.localPosition = new Vector3(.012f * Mathf.Sin(t * .7f), .018f * Mathf.Sin(t * .53f), 0);
            _splinters.transform.localRotation = Quaternion.Euler(0, Mathf.Sin(t * .7f) * 3f, Mathf.Sin(t * .4f) * 1.2f);
            if (Time.unscaledTime >= _spark)
            {
                _spark = Time.unscaledTime + .08f;
                // The counter wraps at 65536, which is divisible by 4, so left/right and the sign
                // pattern keep alternating across the wrap.
                int i = _emitted; _emitted = (_emitted + 1) & 65535;
                bool left = i % 2 == 0; var side = left ? _left : _right;
                // The index runs from 2 to Length - 3, skipping both ends. With Length 10 and i =
                // 3: 33 % 6 = 3, so point 5.
                Vector3 at = side[2 + (i * 11 % (side.Length - 4))];
                // Sparks cross every horizontal vein (local Z), not just one edge.
                float s = i % 4 < 2 ? -1f : 1f;
                bool blue = _kind is EmpoweredPortalKind.Defense or EmpoweredPortalKind.Combat;
                Color gold = blue ? new Color(1, .13f, .16f, .88f) : new Color(.75f, .42f, 1, .88f);
                var emit = new ParticleSystem.EmitParams {
                    position = at + new Vector3(0, 0, s * .045f),
                    velocity = new Vector3(left ? -.1f : .1f, .15f, s * .06f),
                    startColor = gold, startSize = .025f + .012f * (i % 3), startLifetime = 1.4f, randomSeed = (uint)(i + 1)
                }; _particles.Emit(emit, 1);
            }
        }
    }

    private void SetLod(int lod)
    {
        // Returning on an unchanged level keeps Play and Stop from being called every tick.
        if (lod == _lod) return; _lod = lod; bool near = lod == 0;
        _deep.enabled = near;
        _wisps.enabled = near;
        _splinters.enabled = near;
        _spill.enabled = near; _arcs.enabled = false;
        // At the far level, emitting stops and existing sparks are cleared at once.
        if (near) _particles.Play(false); else _particles.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
    }

    private void Flow(MeshRenderer renderer, float x, float y, float brightness, float width, float height)
    {
        // The block is shared by all sheets, so it is cleared before each use to stop one sheet's
        // values leaking into the next.
        _properties.Clear();
        // In _MainTex_ST, xy is the tiling scale and zw the offset; Repeat keeps the offset in 0
        // to 1 however large t grows.
        _properties.SetVector("_MainTex_ST", new Vector4(width, height, Mathf.Repeat(x, 1f), Mathf.Repeat(y, 1f)));
        _properties.SetColor("_TintColor", _tint * brightness);
        renderer.SetPropertyBlock(_properties);
    }

    /// <summary>
    /// Resetting _lod forces the next Update after re-enabling to re-apply sheet states and restart
    /// the particles.
    /// </summary>
    private void OnDisable() { if (_light != null) _light.enabled = false; if (_particles != null) _particles.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear); _lod = -1; }
}
