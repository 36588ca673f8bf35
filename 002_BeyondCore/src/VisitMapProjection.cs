/*
 * Turns world x/z into panel offsets around a focus point. The compact map follows the avatar with
 * a camera-heading rotation, and the overview is north-up and fitted to the layout. Follow and
 * Overview fix the scale, focus and rotation. Project then applies them, and the caller adds the
 * panel centre. Overview delegates focus clamping to VisitMapZoom.OverviewFocus.
 */
namespace Beyond.Core;

using System;

/// <summary>Whole-turn local projection: the avatar remains at the panel centre while its map heading rotates.</summary>
public readonly struct VisitMapProjection
{
    public const float LocalSpan = 120;
    public readonly float Scale;
    public readonly float Rotation;
    /// <summary>
    /// The focus point, with cosine and sine cached once per projection so Project does no
    /// trigonometry.
    /// </summary>
    private readonly float _x, _z, _cos, _sin;

    private VisitMapProjection(float x, float z, float scale, float heading)
    {
        _x = x;
        _z = z;
        Scale = scale;
        Rotation = heading;
        double radians = heading * Math.PI / 180;
        _cos = (float)Math.Cos(radians);
        _sin = (float)Math.Sin(radians);
    }

    /// <summary>
    /// Scale is pixels per world unit. Example: a 240-wide panel at span 120 gives 2.
    /// </summary>
    public static VisitMapProjection Follow(float x, float z, float cameraHeading, float width, float span = LocalSpan)
    {
        if (!float.IsFinite(span) || span <= 0) throw new ArgumentOutOfRangeException(nameof(span));
        return new(x, z, width / span, cameraHeading);
    }

    /// <summary>
    /// atan2(x, z) makes forward +Z read 0° and +X read 90°. A non-finite or near-zero forward
    /// vector keeps the previous heading.
    /// </summary>
    public static float CameraHeading(float forwardX, float forwardZ, float previous)
    {
        if (float.IsNaN(forwardX) || float.IsNaN(forwardZ) || float.IsInfinity(forwardX) || float.IsInfinity(forwardZ) ||
            forwardX * forwardX + forwardZ * forwardZ < 0.000001f) return previous;
        return (float)(Math.Atan2(forwardX, forwardZ) * 180 / Math.PI);
    }

    /// <summary>Avatar-relative player glyph; north therefore turns without moving the centre marker.</summary>
    public float PlayerRotation(float characterHeading) => Rotation - characterHeading;

    /// <summary>The complete north-up rectangle used only by the expanded overview.</summary>
    public static VisitMapProjection Overview(VisitMapLayout layout, float width, float height) =>
        Overview(layout, width, height, (layout.MinX + layout.MaxX) * .5f, (layout.MinZ + layout.MaxZ) * .5f, 1);

    /// <summary>Scaling until a complete side is visible; a smaller side is centred.</summary>
    public static VisitMapProjection Overview(VisitMapLayout layout, float width, float height,
        float playerX, float playerZ, float magnification)
    {
        if (!float.IsFinite(width) || width <= 0) throw new ArgumentOutOfRangeException(nameof(width));
        if (!float.IsFinite(height) || height <= 0) throw new ArgumentOutOfRangeException(nameof(height));
        if (!float.IsFinite(magnification) || magnification is < 1 or > 4) throw new ArgumentOutOfRangeException(nameof(magnification));
        // Fit scale times magnification. Dividing the panel size by this scale gives the visible
        // world extent handed to the focus clamp.
        float scale = Math.Min(width / (layout.MaxX - layout.MinX), height / (layout.MaxZ - layout.MinZ)) * magnification;
        var focus = VisitMapZoom.OverviewFocus(layout.MinX, layout.MinZ, layout.MaxX, layout.MaxZ,
            playerX, playerZ, width / scale, height / scale);
        // Heading 0 keeps the overview unrotated.
        return new(focus.X, focus.Z, scale, 0);
    }

    public (float X, float Y) Project(float x, float z)
    {
        // Results are relative to the focus. Example: at heading 90°, dx = 1 and dz = 0 give X = 0
        // and Y = Scale.
        float dx = x - _x, dz = z - _z;
        return ((_cos * dx - _sin * dz) * Scale, (_sin * dx + _cos * dz) * Scale);
    }
}
