using Beyond.Core;
using UnityEngine;

namespace Beyond.Plugin.Runtime
{
    // Shared framing + zoom for both visit-map surfaces (the mini-map overlay and
    // the full /map browser) so the two can't drift.
    internal static class VisitMapControls
    {
        // User-tunable, as a fraction of the default (100 %).
        internal static float SizeScale =>
            (BeyondPlugin.Instance?.Settings.MinimapSize.Value ?? 100) / 100f;
        /// <summary>
        /// Falls back to 100 (fully opaque) when the plugin instance isn't available yet.
        /// </summary>
        internal static float Opacity =>
            (BeyondPlugin.Instance?.Settings.MinimapOpacity.Value ?? 100) / 100f;

        // Zoom of the visit-map viewport. Restore the compact span from the saved setting right before
        // adjusting, so a changed setting is picked up.
        internal static void Zoom(VisitMapZoom zoom, bool large)
        {
            BeyondSettings s = BeyondPlugin.Instance?.Settings;
            if (s != null)
            {
                zoom.RestoreCompactSpan(s.MinimapVisibleSpan.Value);
            }

            // Captured after the restore so only this frame's input counts as a change.
            float beforeSpan = zoom.CompactSpan;

            bool zoomIn = ZInput.GetButtonDown("MapZoomIn");      // keyboard +/-
            bool zoomOut = ZInput.GetButtonDown("MapZoomOut");
            float scroll = 0f;

            if (large)
            {
                // The large map browser: mouse wheel and joystick +/-.
                if (!ZInput.IsGamepadActive())
                {
                    // Wheel delta is capped to ±0.05 per frame and then doubled, so one fast flick
                    // moves the span by at most 0.1.
                    scroll = Mathf.Clamp(ZInput.GetMouseScrollWheel(), -0.05f, 0.05f) * 2f;
                }

                // Joystick zoom scales with real frame time, so its rate doesn't depend on frame
                // rate or on a paused or slowed timescale; a 0.2 s hitch still counts as 0.05 s.
                float step = Mathf.Clamp(Time.unscaledDeltaTime, 0f, 0.05f) * 2f;
                // Opposite sign to the wheel: holding zoom-in reduces scroll.
                if (ZInput.GetButton("JoyMapZoomIn"))  { scroll -= step; }
                if (ZInput.GetButton("JoyMapZoomOut")) { scroll += step; }
            }
            else if (ZInput.GetButton("JoyAltKeys"))
            {
                // The compact mini-map: joystick zoom while JoyAltKeys is held.
                zoomIn |= ZInput.GetButtonDown("JoyMiniMapZoomIn");
                zoomOut |= ZInput.GetButtonDown("JoyMiniMapZoomOut");
            }

            zoom.Adjust(large, zoomIn, zoomOut, scroll);

            // Only the compact mini-map's zoom persists (its own MinimapVisibleSpan control). The large /map
            // zoom isn't saved.
            if (!large && s != null && zoom.CompactSpan != beforeSpan)
            {
                s.MinimapVisibleSpan.Value = zoom.CompactSpan;
            }
        }
    }
}
