namespace Beyond.Core;

/// <summary>Raises navigation extent and ray top inside the basin bounds once ready.</summary>
public static class BasinNavigationRules
{
    public static bool Applies(float x, float z, bool ready) =>
        ready && float.IsFinite(x) && float.IsFinite(z) &&
        x is >= -592 and <= 288 && System.Math.Abs(z) <= 288;

    /// <summary>
    /// Values are only ever raised, never lowered.
    /// </summary>
    public static float Extent(float native, float x, float z, bool ready) =>
        !Applies(x, z, ready) ? native : System.Math.Max(native, 8000);

    public static float RayTop(float native, float x, float z, bool ready) =>
        !Applies(x, z, ready) ? native : System.Math.Max(native, 6500);
}
