/*
 * Animates a portal at most about 30 times a second. The light is on only while the sky renderer
 * is visible. While it is, light intensity and strand tint follow a pulse from
 * CosmicPortalGeometry, the flow mesh advances with unscaled time, and each strand's texture
 * scrolls through one reused property block.
 */
using Beyond.Core;
using UnityEngine;

namespace Beyond.Plugin.World
{
    internal sealed class CosmicPortalMotion : MonoBehaviour
    {
        readonly MaterialPropertyBlock _block = new();
        MeshRenderer _sky;
        MeshRenderer[] _strands;
        Light _light;
        CosmicFlowMesh _flow;
        float _next;
        float _phase;

        internal void Initialize(
            MeshRenderer sky, MeshRenderer[] strands, Light light, CosmicFlowMesh flow
        )
        {
            _sky = sky;
            _strands = strands;
            _light = light;
            _flow = flow;
            // Wrapped into [0, 2π) so portals with different instance IDs pulse at different
            // offsets.
            _phase = Mathf.Repeat(GetInstanceID() * 0.137f, Mathf.PI * 2f);
        }

        void Update()
        {
            if (Time.time < _next) return;
            _next = Time.time + 1f / 30f;
            if (_sky == null || _light == null) return;
            var visible = _sky.isVisible;
            _light.enabled = visible;
            if (!visible) return;
            var t = Time.time + _phase;
            var pulse = (float)CosmicPortalGeometry.Pulse(t);
            _light.intensity = 1.6f * pulse;
            _flow.Update(Time.unscaledTime);
            for (var i = 0; i < _strands.Length; ++i)
            {
                _block.Clear();
                // Strand i tiles 5 + i times and scrolls 0.045 + 0.012·i per second; for example,
                // strand 2 tiles 7 times and scrolls 0.069 per second.
                _block.SetVector(
                    "_MainTex_ST", new Vector4(5 + i, 1, Mathf.Repeat(t * (0.045f + i * 0.012f) + i * 0.31f, 1))
                );
                _block.SetColor("_TintColor", new Color(0.39f, 0.21f, 0.72f, 0.75f) * pulse);
                _strands[i].SetPropertyBlock(_block);
            }
        }
    }
}
