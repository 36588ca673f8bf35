using System;

namespace Beyond.Core;

/// <summary>Pure timing and geometry for the warning-only Basin encounter.</summary>
public static class BasinSerpentRules
{
    public const float WarningSeconds=1.5f;
    public const float CastInterval=5f;
    public const float MinimumRange=5f;
    public const float MarkerWidth=.07f;

    // Lift the strike above the water line; when there is no water, use
    // head + 0.6 and mark + 0.35.
    public static float MuzzleHeight(float head,float water)=>Math.Max(head+.6f,float.IsFinite(water)?water+1.2f:head+.6f);
    public static float AimHeight(float mark,float water)=>Math.Max(mark+.35f,float.IsFinite(water)?water+.45f:mark+.35f);
}
