/*
 * Tests whether a point lies in a 42 by 42 horizontal square around the origin, with height -8 to
 * 24 and all edges inclusive.
 */
using System;

namespace Beyond.Core
{
    public static class ShopFootprint
    {
        public const float HalfExtent = 21f;
        public const float MinHeight = -8f;
        public const float MaxHeight = 24f;

        public static bool Contains(float x, float y, float z)
            => Math.Abs(x) <= HalfExtent && Math.Abs(z) <= HalfExtent && y >= MinHeight && y <= MaxHeight;
    }
}
