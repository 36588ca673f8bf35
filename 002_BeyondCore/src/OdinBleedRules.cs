using System;

namespace Beyond.Core;

/// <summary>Pure bleed rules.</summary>
public static class OdinBleedRules
{
    public const int Ticks = 6;
    public const float DirectFraction = .75f;

    /// <summary>Bleed budget is a third of the direct amount; non-positive or non-finite input schedules nothing.</summary>
    public static float Budget(float directSlash)
        => float.IsNaN(directSlash) || float.IsInfinity(directSlash) || !(directSlash > 0) ? 0 : directSlash / 3f;

    /// <summary>
    /// Reapplying keeps the larger budget instead of stacking them.
    /// </summary>
    public static float Refresh(float remaining, float incoming) => Math.Max(remaining, incoming);
}
