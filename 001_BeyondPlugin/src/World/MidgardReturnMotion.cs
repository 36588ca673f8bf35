/*
 * Pulses a frame renderer's tint and a paired light, rechecking at most every 0.05 seconds of
 * unscaled time. The light is switched off while the frame is not rendered. Until Initialize
 * supplies both objects, Update only advances its timer.
 */
using System;
using UnityEngine;

namespace Beyond.Plugin.World
{
    internal sealed partial class SharedRealmWorld
    {
    }

    internal sealed class MidgardReturnMotion : MonoBehaviour
    {
        internal static readonly Color FrameColor = new Color(0.78f, 0.48f, 0.12f, 0.32f);
        private readonly MaterialPropertyBlock _properties = new MaterialPropertyBlock();
        private MeshRenderer _frame;
        private Light _light;
        private float _next;

        internal void Initialize(MeshRenderer frame, Light light)
        {
            _frame = frame;
            _light = light;
        }

        private void Update()
        {
            if (Time.unscaledTime < _next)
            {
                return;
            }
            // Throttle: work runs at most once per 0.05 s, ignoring timeScale, so it continues
            // while the game is paused.
            _next = Time.unscaledTime + 0.05f;
            if (_frame == null || _light == null)
            {
                return;
            }
            bool visible = _frame.isVisible;
            _light.enabled = visible;
            if (!visible)
            {
                return;
            }
            // beat swings between 0.955 and 1.045 over a period of about 7.85 s.
            float beat = 1f + 0.045f * Mathf.Sin(Time.unscaledTime * 0.8f);
            _light.intensity = 1.05f * beat;
            // Multiplying a Color scales alpha too, so at the peak alpha becomes 0.32 × 1.045 ≈
            // 0.334.
            _properties.SetColor("_TintColor", FrameColor * beat);
            _frame.SetPropertyBlock(_properties);
        }
    }
}
