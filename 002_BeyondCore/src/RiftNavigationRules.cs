using System;

namespace Beyond.Core
{
    /// <summary>
    /// Deterministic navigation facts for Rifts generated before the linked
    /// interior was committed to its high backdrop.  A gap-only ascent is a
    /// committed +-512m construction of 14,000m.  Keep this arithmetic in its
    /// standalone assembly so GameServer and build tasks can execute it without
    /// Valheim's managed assemblies.
    /// </summary>
    public static class RiftNavigationRules
    {
        /// <summary>Rift-local ceiling, allowing the player's head above 14,000m</summary>
        public const float Ceiling = 14512.0f;
        /// <summary>Native WorldGenerator tile dimension</summary>
        public const int TileDomain = 1024;

        /// <summary>Whether a requested vertical is in the mutually exclusive committed construction</summary>
        public static bool AtRiftHeight(float y)
        {
            // Heights within 512m of 14000 count as Rift height, so 13488 and 14512 are both in
            // range; NaN and infinities are always rejected.
            return float.IsFinite(y) && Math.Abs(y - 14000.0f)
                <= 512.0f;
        }

        /// <summary>Private statically loaded tile domain</summary>
        public static int TileAgent(int native, float y, bool loaded)
        {
            // Only native keys 1..1023 are shifted up by one domain, so 5 becomes 1029; zero,
            // negatives and keys of 1024 or more pass through unchanged.
            return loaded && AtRiftHeight(y) && native > 0 && native < TileDomain
                ? native + TileDomain
                : native;
        }

        /// <summary>Whether an integer agent denotes a strictly high Rift tile</summary>
        public static bool IsRiftAgent(int key)
        {
            // Exclusive bounds mirror the shift above: 1025..2047 are Rift keys, so 1024 and 2048
            // stay native.
            return key > TileDomain && key < 2 * TileDomain;
        }

        /// <summary>Native tile denoted by a high Rift key</summary>
        public static int NativeAgent(int key)
        {
            // Undoes the shift from TileAgent, so 1029 maps back to 5 and non-Rift keys come back
            // unchanged.
            return IsRiftAgent(key) ? key - TileDomain : key;
        }

        /// <summary>Actual centre of a high Rift tile agent, otherwise the requested vertical</summary>
        public static float TileCentre(float native, int key)
        {
            // Rift keys always report the fixed 14000 centre, whatever native height was passed
            // in.
            return IsRiftAgent(key)
                ? 14000.0f
                : native;
        }

        /// <summary>Vertical extent reaching above the Rift height when requested</summary>
        public static float Extent(float native, float centerY, bool loaded)
        {
            // Doubling the distance to the ceiling lets a box centred at 14000 reach 14512; at
            // centre 14000 that is max(native, 1024).
            return loaded && AtRiftHeight(centerY) ? Math.Max(native, 2.0f * Math.Abs(Ceiling - centerY)) : native;
        }

        /// <summary>Static collider ceiling at the Rift height</summary>
        public static float RayTop(float native, bool loaded)
        {
            // Only raises the ray top; a native top already above the ceiling is kept.
            return loaded ? Math.Max(native, Ceiling) : native;
        }
    }
}
