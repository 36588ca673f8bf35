namespace Beyond.Core;

using System;

/// <summary>
/// Per-expansion zoom: compact spans 60–480 m, the overview 1–4× about the
/// player, each a persistent screen magnifier over rendered terrain.
/// </summary>
public sealed class VisitMapZoom
{
    public const float MinimumCompactSpan = 60, DefaultCompactSpan = 120, MaximumCompactSpan = 480;
    public const float MinimumOverviewMultiplier = 1, MaximumOverviewMultiplier = 4;
    public void RestoreCompactSpan(float span) =>
        CompactSpan = float.IsFinite(span) ? Math.Clamp(span, MinimumCompactSpan, MaximumCompactSpan) : DefaultCompactSpan;

    /// <summary>A discrete key or smoothed wheel gesture; zoom x = compact span ÷ x.</summary>
    public void Adjust(bool overview, bool zoomIn, bool zoomOut, float continuous = 0)
    {
        if (!float.IsFinite(continuous)) throw new ArgumentOutOfRangeException(nameof(continuous));
        // Each key press moves the factor by .5; for example, zoomIn alone gives .5, which halves
        // the span or doubles the multiplier. The factor is held in .1 to 10 so it stays positive.
        float factor = Math.Clamp(1 - continuous - (zoomIn ? .5f : 0) + (zoomOut ? .5f : 0), .1f, 10f);
        if (overview) OverviewMultiplier = Math.Clamp(OverviewMultiplier / factor, MinimumOverviewMultiplier, MaximumOverviewMultiplier);
        else CompactSpan = Math.Clamp(CompactSpan * factor, MinimumCompactSpan, MaximumCompactSpan);
    }
    /// <summary>Keep the player at the visible centre, clamping only at a map edge.</summary>
    public static (float X, float Z) OverviewFocus(float minX, float minZ, float maxX, float maxZ,
        float playerX, float playerZ, float visibleWidth, float visibleHeight)
    {
        if (!float.IsFinite(minX) || !float.IsFinite(minZ) || !float.IsFinite(maxX) || !float.IsFinite(maxZ) ||
            !float.IsFinite(playerX) || !float.IsFinite(playerZ) || !float.IsFinite(visibleWidth) ||
            !float.IsFinite(visibleHeight) || minX >= maxX || minZ >= maxZ || visibleWidth <= 0 || visibleHeight <= 0)
            throw new ArgumentOutOfRangeException(nameof(visibleWidth));
        return (Axis(minX, maxX, playerX, visibleWidth), Axis(minZ, maxZ, playerZ, visibleHeight));
    }

    private static float Axis(float minimum, float maximum, float player, float span) =>
        span < maximum - minimum ? Math.Clamp(player, minimum + span * .5f, maximum - span * .5f) : (minimum + maximum) * .5f;

    public float CompactSpan { get; private set; } = VisitMapZoom.DefaultCompactSpan;
    public float OverviewMultiplier { get; private set; } = 1;
}
