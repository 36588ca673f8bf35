/*
 * Places a HUD panel either beside a map rectangle or below it, clear of up to eight other HUD
 * rectangles. TryRegion fixes the panel's left edge and width first, then moves its top down past
 * any obstacle it would touch. Finally it stretches the height to the next obstacle or to the
 * bottom reserve.
 */
using System;
using System.Collections.Generic;

namespace Beyond.Core
{
    public readonly struct EmpoweredHudRect
    {
        public readonly float Left, Top, Width, Height;
        public EmpoweredHudRect(float left, float top, float width, float height)
        {
            Left = left; Top = top; Width = width; Height = height;
        }
        public float Right => Left + Width;
        public float Bottom => Top + Height;
        /// <summary>
        /// Right and Bottom are checked as well, since a sum of finite values can overflow to
        /// infinity.
        /// </summary>
        public bool Valid => float.IsFinite(Left) && float.IsFinite(Top) && float.IsFinite(Width) &&
            float.IsFinite(Height) && float.IsFinite(Right) && float.IsFinite(Bottom) && Width > 0 && Height > 0;
        /// <summary>
        /// Widens the test by gap on each side; the strict comparisons mean rectangles exactly gap
        /// apart don't overlap, and invalid ones never do.
        /// </summary>
        public bool Overlaps(EmpoweredHudRect other, float gap = 0)
        {
            return Valid && other.Valid && Left < other.Right + gap && Right > other.Left - gap &&
                Top < other.Bottom + gap && Bottom > other.Top - gap;
        }
    }

    public static class EmpoweredHudLayout
    {
        public const float Margin = 12, Gap = 12, BottomReserve = 90, PreferredWidth = 360,
            BesideMaximumWidth = 640, MinimumWidth = 240;
        public const int PreferredFont = 16, MinimumFont = 14, MaximumObstacles = 8;

        public static bool TryRegion(float width, float height, EmpoweredHudRect map,
            float reservedRight, IReadOnlyList<EmpoweredHudRect> obstacles, bool beside,
            out EmpoweredHudRect region, float requiredHeight = 0)
        {
            region = default(EmpoweredHudRect);
            if (!finite(width) || width <= 0 || !finite(height) || height <= 0 || !map.Valid ||
                !finite(reservedRight) || reservedRight < 0 || !finite(requiredHeight) ||
                requiredHeight < 0 || obstacles == null || obstacles.Count > MaximumObstacles) return false;
            foreach (var hud in obstacles) if (!hud.Valid) return false;

            const float m = Margin;
            // Example with a 1920-wide screen and the map's left edge at 1500. Beside gives limit
            // 1488, left 848, width 640 and top 12. Below gives left 1500, width 360 and top at
            // the map's bottom plus 12.
            var limit = beside ? map.Left - Gap : width - reservedRight;
            limit = Math.Min(limit, width - m);
            float maximum = beside ? BesideMaximumWidth : PreferredWidth;
            float left = beside ? Math.Max(m, limit - maximum) : Math.Max(m, Math.Min(map.Left, limit - MinimumWidth));
            float fitted = Math.Min(maximum, limit - left);
            float y = beside ? m : map.Bottom + Gap;
            float bottomLimit = height - BottomReserve;
            if (fitted < MinimumWidth) return false;
            float required = Math.Max(28, requiredHeight);
            // Each colliding pass pushes y below the lowest overlapping obstacle, which cannot
            // collide again. Count + 1 passes let every obstacle force one move and still leave a
            // final clear check.
            for (int pass = 0; pass <= obstacles.Count; pass++)
            {
                if (y + required > bottomLimit) return false;
                var moved = y;
                foreach (var hud in obstacles)
                {
                    if (left < hud.Right + Gap && left + fitted > hud.Left - Gap &&
                        y < hud.Bottom + Gap && y + required > hud.Top - Gap)
                        moved = Math.Max(moved, hud.Bottom + Gap);
                }
                if (moved > y)
                {
                    y = moved;
                    continue;
                }
                // The panel takes all the height down to the nearest obstacle below y in its
                // column, or to 90 above the screen bottom, so it can be taller than required.
                var bottom = bottomLimit;
                foreach (var hud in obstacles)
                    if (left < hud.Right + Gap && left + fitted > hud.Left - Gap && hud.Top - Gap >= y)
                        bottom = Math.Min(bottom, hud.Top - Gap);
                region = new EmpoweredHudRect(left, y, fitted, bottom - y);
                // Gap minus .01 leaves slack, so a panel the loop placed exactly Gap away still
                // passes.
                if (region.Left < m || region.Right > width - m || region.Top < m ||
                    region.Bottom > height - m || region.Overlaps(map, Gap - .01f)) return false;
                foreach (var hud in obstacles)
                    if (region.Overlaps(hud, Gap - .01f)) return false;
                return true;
            }
            return false;
        }

        static bool finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
