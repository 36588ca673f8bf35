/*
 * Screen-layout math for optional HUD boxes, using an 8-unit margin and a 12-unit gap. HudBox
 * holds validated rectangles and overlap tests. TryPinnedStack shrinks a map, and a box below it,
 * to fit the height left on screen. TryPlaceReadable shrinks a box in 10% steps and passes each
 * size to TryPlace, which picks the candidate position nearest the preferred spot that clears the
 * obstacles. The Try methods signal an unplaceable layout by returning false.
 */
namespace Beyond.Core;

using System;
using System.Collections.Generic;

/// <summary>Axis-aligned geometry for optional HUDs in top-left screen coordinates.</summary>
public readonly struct HudBox
{
    /// <summary>
    /// Right and Bottom are derived, so a box is fully described by its top-left corner and size.
    /// </summary>
    public readonly float Left, Top, Width, Height;
    public float Right => Left + Width;
    public float Bottom => Top + Height;

    /// <summary>
    /// All values must be finite and the size positive; any violation throws, reported against
    /// width.
    /// </summary>
    public HudBox(float left, float top, float width, float height)
    {
        if (!float.IsFinite(left) || !float.IsFinite(top) || !float.IsFinite(width) ||
            !float.IsFinite(height) || width <= 0 || height <= 0) throw new ArgumentOutOfRangeException(nameof(width));
        Left = left; Top = top; Width = width; Height = height;
    }
    /// <summary>
    /// The gap widens the test on both axes. With gap 12 and vertical overlap, a box ending at x
    /// 100 intersects one starting at 111 but not one starting at 112.
    /// </summary>
    public bool Intersects(HudBox other, float gap = 0) =>
        Left < other.Right + gap && Right + gap > other.Left &&
        Top < other.Bottom + gap && Bottom + gap > other.Top;
}

public static class HudPlacement
{
    public const float Gap = 12;
    public const float Margin = 8;
    public const int MaximumObstacles = 12;

    /// <summary>Places the map anchored to its preferred top-right position, with the modifier box
    /// directly below its bottom edge. The map and text shrink only as needed.</summary>
    public static bool TryPinnedStack(float screenWidth, float screenHeight, HudBox preferredMap,
        float modifierWidth, float modifierHeight, float minimumTextScale,
        out HudBox map, out HudBox? modifiers, out float mapScale, out float textScale)
    {
        // Outputs are preset, so a false return leaves the preferred map, no modifiers and scales
        // of 1.
        map = preferredMap; modifiers = null; mapScale = textScale = 1;
        // The preferred map must already sit inside the left, top and right margins; only its
        // height is fitted to the screen.
        if (!float.IsFinite(screenWidth) || !float.IsFinite(screenHeight) ||
            !float.IsFinite(modifierWidth) || !float.IsFinite(modifierHeight) ||
            modifierWidth < 0 || modifierHeight < 0 ||
            !float.IsFinite(minimumTextScale) || minimumTextScale <= 0 || minimumTextScale > 1 ||
            preferredMap.Left < Margin || preferredMap.Top < Margin || preferredMap.Right > screenWidth - Margin) return false;
        // space is the height from the map's top to the bottom margin, shared by the map, the gap
        // and the modifier box.
        var space = screenHeight - Margin - preferredMap.Top;
        var hasModifiers = modifierWidth > 0 && modifierHeight > 0;
        if (hasModifiers)
        {
            // Text scale is first sized to fit under a full-height map, clamped to [minimum, 1],
            // and the map takes what remains. With space 500, map height 300, modifier height 250
            // and minimum 0.5, textScale = 188 / 250 = 0.752 and mapScale = (500 - 12 - 188) / 300
            // = 1.
            textScale = Math.Min(1, Math.Max(minimumTextScale, (space - preferredMap.Height - Gap) / modifierHeight));
            mapScale = Math.Min(1, (space - Gap - (modifierHeight * textScale)) / preferredMap.Height);
            // Width can shrink the text further. The map was already sized for the taller text, so
            // this only leaves spare room below.
            textScale = Math.Min(textScale, (screenWidth - (Margin * 2)) / modifierWidth);
            if (textScale < minimumTextScale) return false;
        }
        else mapScale = Math.Min(1, space / preferredMap.Height);
        // Without modifiers the map takes the whole space. A map whose top is at or below the
        // bottom margin gets a non-positive scale and fails here.
        if (mapScale <= 0 || !float.IsFinite(mapScale)) return false;
        // The map shrinks toward its top-right corner, keeping Right and Top fixed. The modifiers
        // align to the map's right edge, one gap below it.
        map = new HudBox(preferredMap.Right - (preferredMap.Width * mapScale), preferredMap.Top,
            preferredMap.Width * mapScale, preferredMap.Height * mapScale);
        if (hasModifiers) modifiers = new HudBox(map.Right - (modifierWidth * textScale), map.Bottom + Gap,
            modifierWidth * textScale, modifierHeight * textScale);
        return true;
    }

    /// <summary>Places the box only at or below and left of its preferred position.</summary>
    public static bool TryPlaceDownOrLeft(float screenWidth, float screenHeight, HudBox preferred,
        IReadOnlyList<HudBox> obstacles, out HudBox placed) =>
        TryPlace(screenWidth, screenHeight, preferred, obstacles, out placed,
            downOrLeftOnly: true);

    /// <summary>Shrinks the box around its top-right corner in steps down to
    /// <paramref name="minimumScale"/> until it can be placed.</summary>
    public static bool TryPlaceReadable(float screenWidth, float screenHeight, HudBox preferred,
        IReadOnlyList<HudBox> obstacles, float minimumScale, out HudBox placed, out float scale)
    {
        placed = default; scale = 1;
        if (!float.IsFinite(minimumScale) || minimumScale <= 0 || minimumScale > 1) return false;
        // At most eleven sizes are tried, ending at minimumScale. With a minimum of 0.75 the
        // scales are 1, 0.9, 0.8 and then 0.75, after which the loop breaks.
        for (var step = 0; step <= 10; step++)
        {
            scale = Math.Max(minimumScale, 1 - (step * .1f));
            // Each candidate keeps the preferred top-right corner before the search moves it.
            var candidate = new HudBox(preferred.Right - (preferred.Width * scale), preferred.Top,
                preferred.Width * scale, preferred.Height * scale);
            if (TryPlace(screenWidth, screenHeight, candidate, obstacles, out placed)) return true;
            if (scale <= minimumScale) break;
        }
        return false;
    }

    /// <summary>Chooses the legal position nearest <paramref name="preferred"/> that keeps clear of
    /// every obstacle.</summary>
    public static bool TryPlace(float screenWidth, float screenHeight, HudBox preferred,
        IReadOnlyList<HudBox> obstacles, out HudBox placed) =>
        TryPlace(screenWidth, screenHeight, preferred, obstacles, out placed, downOrLeftOnly: false);

    static bool TryPlace(float screenWidth, float screenHeight, HudBox preferred,
        IReadOnlyList<HudBox> obstacles, out HudBox placed, bool downOrLeftOnly)
    {
        placed = default;
        // More than twelve obstacles fails outright. This keeps the grid at most 27 by 27
        // positions, each tested against every obstacle.
        if (!float.IsFinite(screenWidth) || !float.IsFinite(screenHeight) ||
            screenWidth <= 0 || screenHeight <= 0 || obstacles.Count > MaximumObstacles) return false;
        var maxX = screenWidth - Margin - preferred.Width;
        var maxY = screenHeight - Margin - preferred.Height;
        // Index 0 is the preferred edge, 1 the margin and 2 the far limit. Indices 3, 5, … place
        // the box just before obstacles 0, 1, …, and indices 4, 6, … place it just after them,
        // with the gap included.
        float Coordinate(int index, bool horizontal)
        {
            if (index == 0) return horizontal ? preferred.Left : preferred.Top;
            if (index == 1) return Margin;
            if (index == 2) return horizontal ? maxX : maxY;
            var preferredEdge = (index - 3) % 2 != 0;
            var box = obstacles[(index - 3) / 2];
            if (!horizontal) return preferredEdge ? box.Bottom + Gap : box.Top - preferred.Height - Gap;
            return preferredEdge ? box.Right + Gap : box.Left - preferred.Width - Gap;
        }
        // A box wider or taller than the screen minus both margins cannot fit anywhere.
        if (maxX < Margin || maxY < Margin) return false;
        var best = float.MaxValue;
        var candidateCount = 3 + (obstacles.Count * 2);
        for (var yIndex = 0; yIndex < candidateCount; yIndex++)
        {
            for (var xIndex = 0; xIndex < candidateCount; xIndex++)
            {
                // yIndex supplies the x candidate and xIndex the y candidate. Both loops cover
                // every index, so every pair is still tried, and both coordinates are clamped into
                // the margins.
                var x = Math.Max(Margin, Math.Min(maxX, Coordinate(yIndex, true)));
                var y = Math.Max(Margin, Math.Min(maxY, Coordinate(xIndex, false)));
                // Down-or-left mode rejects positions to the right of or above the preferred spot,
                // allowing 0.01 of slack.
                if (downOrLeftOnly && (x > preferred.Left + .01f || y < preferred.Top - .01f)) continue;
                var dx = x - preferred.Left;
                var dy = y - preferred.Top;
                var distance = (dx * dx) + (dy * dy);
                // Squared distance avoids a square root. Skipping candidates that are no closer
                // keeps the first of equally near positions and saves the obstacle test.
                if (distance >= best) continue;
                var candidate = new HudBox(x, y, preferred.Width, preferred.Height);
                var legal = true;
                for (var index = 0; index < obstacles.Count; index++)
                    if (candidate.Intersects(obstacles[index], Gap)) { legal = false; break; }
                if (legal) { best = distance; placed = candidate; }
            }
        }
        // best stays at MaxValue only when no legal candidate was found.
        return best < float.MaxValue;
    }
}
