/*
 * Computes the compact map panel's size from the screen's pixel size, the GUI scales, the wanted
 * map size and the chrome height. It first takes a usable area in GUI units, then a fit scale,
 * then the map side, and last a final scale. Everything runs in the constructor, so a value that
 * exists has passed validation.
 */
namespace Beyond.Core;

using System;

/// <summary>Pure compact map bounds; malformed inputs throw so callers preserve their last valid chrome.</summary>
public readonly struct VisitMapCompactSize
{
    public readonly float Map;
    public readonly float Width;
    public readonly float Height;
    public readonly float Scale;

    public VisitMapCompactSize(int pixelWidth, int pixelHeight, float guiScaleX, float guiScaleY,
        float desiredMap, float chromeHeight, float personalScale = 1)
    {
        // Any non-positive or non-finite input throws, and the exception always names pixelWidth.
        if (pixelWidth <= 0 || pixelHeight <= 0 || !float.IsFinite(guiScaleX) || guiScaleX <= 0 ||
            !float.IsFinite(guiScaleY) || guiScaleY <= 0 || !float.IsFinite(desiredMap) || desiredMap <= 0 ||
            !float.IsFinite(chromeHeight) || chromeHeight <= 0 || !float.IsFinite(personalScale) || personalScale <= 0)
            throw new ArgumentOutOfRangeException(nameof(pixelWidth));
        // Example: 1920 px at GUI scale 2 gives min(768, 1824) / 2 = 384 units.
        float availableWidth = Math.Max(1, Math.Min(pixelWidth * .4f, pixelWidth - 48 * guiScaleX) / guiScaleX);
        float availableHeight = Math.Max(1, Math.Min(pixelHeight * .82f, pixelHeight - 72 * guiScaleY) / guiScaleY);
        // The 44 and 16 are minimum footprints used to shrink the scale when the area is tiny.
        Scale = Math.Min(1, Math.Min(availableWidth / 44, availableHeight / (chromeHeight + 16)));
        // The map is clamped to what fits after the 28-unit side chrome and the chrome height, but
        // never goes below 16.
        Map = Math.Max(16, Math.Min(desiredMap, Math.Min(availableWidth / Scale - 28, availableHeight / Scale - chromeHeight)));
        // The final scale also brings the 16-unit floor back inside the available area.
        Width = Map + 28; Height = Map + chromeHeight; Scale = Math.Min(Scale * personalScale, Math.Min(availableWidth / Width, availableHeight / Height));
    }
}
