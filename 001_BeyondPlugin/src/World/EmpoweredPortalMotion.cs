/*
 * Animates the two fracture renderers from unscaled time plus a per-instance phase, so it runs the
 * same while the game is paused. Each pass scrolls the texture horizontally and pulses the tint
 * through one reused MaterialPropertyBlock. Update runs the animation every 0.05 s within 28 units
 * of the local player, and every 0.125 s when farther away or when there is no local player. It
 * skips the work while neither renderer is visible.
 */
using Beyond.Core;
using UnityEngine;

namespace Beyond.Plugin.World;
/// <summary>Generates the sinusoid locally at 50ms/125ms freshness; no network state exists.</summary>
internal sealed class EmpoweredPortalMotion : MonoBehaviour {
    private MeshRenderer _halo, _core;
    private EmpoweredPortalKind _kind;
    private float _next, _phase;
    private readonly MaterialPropertyBlock _properties = new();

    internal void Initialize(MeshRenderer halo, MeshRenderer core, EmpoweredPortalKind kind, int identity) {
        _halo = halo; _core = core; _kind = kind;
        // The identity is wrapped into [0, 2π). For example, identity 10 gives a phase of 1.37.
        _phase = Mathf.Repeat(identity * 0.137f, Mathf.PI * 2f);
        Apply(Time.unscaledTime + _phase);
    }

    private void Update() {
        if (Time.unscaledTime < _next || _core == null) return;
        float distance = Player.m_localPlayer != null
            ? (Player.m_localPlayer.transform.position - transform.position).sqrMagnitude : float.PositiveInfinity;
        // Compares squared distances, 28² = 784, which avoids a square root.
        _next = Time.unscaledTime + (distance <= 28f * 28f ? 0.05f : 0.125f);
        // _next has already moved forward, so an invisible portal is checked again at the same
        // cadence.
        if (!_core.isVisible && !_halo.isVisible) return;
        Apply(Time.unscaledTime + _phase);
    }

    private void Apply(float t) {
        float pulse = EmpoweredPortalArt.Pulse(_kind, t);
        var tint = EmpoweredPortalArt.Tint(_kind);
        // The halo scrolls forward slowly. The core scrolls backward faster and is lightened
        // toward white by lift.
        Flow(_halo, t * 0.046f, new Color(tint.R, tint.G, tint.B, 0.48f) * pulse);
        float lift = _kind == EmpoweredPortalKind.Empowered ? 0.65f : 0.35f;
        Flow(_core, -t * 0.11f, new Color(
            Mathf.Lerp(tint.R, 1f, lift), Mathf.Lerp(tint.G, 1f, lift), Mathf.Lerp(tint.B, 1f, lift),
            0.85f) * pulse);
    }

    private void Flow(MeshRenderer renderer, float flow, Color tint) {
        // Cleared first so the one block can carry each renderer's values. In _MainTex_ST, xy is
        // the scale and zw the offset, and only the x offset is wrapped into [0, 1).
        _properties.Clear();
        _properties.SetVector("_MainTex_ST", new Vector4(1f, 1f, Mathf.Repeat(flow, 1f), 0f));
        _properties.SetColor("_TintColor", tint);
        renderer.SetPropertyBlock(_properties);
    }
}
