namespace Beyond.Core;

/// <summary>
/// How rift regions behave at their own altitude: the height band, the
/// offset tile keys that mark a tile as the rift's own, and the adjusted
/// centre, extent and ray top of loaded rift tiles.
/// </summary>
public static class RiftNavigationRules
{
    /// <summary>
    /// The ceiling height of the rift band.
    /// </summary>
    public const float Ceiling = 14512.0f;

    /// <summary>
    /// The range of ordinary tile keys, and the offset a rift tile's key
    /// carries above its ordinary key.
    /// </summary>
    public const int TileDomain = 1024;

    /// <summary>Whether a height lies within the rift band.</summary>
    public static bool AtRiftHeight(float y) =>
        float.IsFinite(y) && Math.Abs(y - 14000.0f) <= 512.0f;

    /// <summary>
    /// The key for a tile: offset into the rift range when the tile is loaded
    /// at rift height and its key is an ordinary one, otherwise unchanged.
    /// </summary>
    public static int TileAgent(int native, float y, bool loaded) =>
        !loaded || !AtRiftHeight(y) || native <= 0 || native >= TileDomain
            ? native
            : native + TileDomain;

    /// <summary>Whether a key is the rift's own mask of an ordinary tile key.</summary>
    public static bool IsRiftAgent(int key) =>
        key > TileDomain && key < 2 * TileDomain;

    /// <summary>The ordinary key a key belongs to.</summary>
    public static int NativeAgent(int key) =>
        IsRiftAgent(key) ? key - TileDomain : key;

    /// <summary>
    /// A tile's centre height: the rift ground height for rift keys,
    /// otherwise the native value.
    /// </summary>
    public static float TileCentre(float native, int key) =>
        IsRiftAgent(key) ? 14000.0f : native;

    /// <summary>
    /// A loaded tile's height extent, widened to reach the ceiling when its
    /// centre lies in the rift band. Unloaded, or away from the rift band, the
    /// native figure passes through unchanged.
    /// </summary>
    public static float Extent(float native, float centerY, bool loaded) =>
        !loaded || !AtRiftHeight(centerY)
            ? native
            : Math.Max(native, 2.0f * Math.Abs(Ceiling - centerY));

    /// <summary>
    /// The ray top for a loaded region: the native top when that is higher,
    /// but at least the ceiling. An unloaded key keeps the native top.
    /// </summary>
    public static float RayTop(float native, bool loaded) =>
        loaded ? Math.Max(native, Ceiling) : native;
}
