namespace Beyond.Core;

using System;

/// <summary>Deterministic full-map bounds and the proportional reference-height canvas transform.</summary>
public readonly struct VisitMapOverviewSize
{
    public readonly float CanvasScale;
    public readonly float Width;
    public readonly float Height;

    public VisitMapOverviewSize(int pixelWidth, int pixelHeight)
    {
        if (pixelWidth <= 0) throw new ArgumentOutOfRangeException(nameof(pixelWidth));
        if (pixelHeight <= 0) throw new ArgumentOutOfRangeException(nameof(pixelHeight));
        // Everything is laid out on a 1080-high reference canvas; for example, at 2160 px high,
        // CanvasScale is 2.
        CanvasScale = pixelHeight / 1080f;
        Width = pixelWidth / CanvasScale * .93f;   // the overlay occupies at most 93% of the width
        // The fixed height is 93% of 1080.
        Height = 1004.4f;
    }
}
