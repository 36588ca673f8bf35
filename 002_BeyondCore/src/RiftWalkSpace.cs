/*
 * Fixes four reserved boxes high above the world and tests points against them. Origins sit at
 * Altitude, with X of ±2048 chosen by slot parity and Z of ±2048 chosen by slot < 2. That places
 * slot 0 at (-2048, -2048), 1 at (2048, -2048), 2 at (-2048, 2048) and 3 at (2048, 2048).
 */
using System;

namespace Beyond.Core
{
    /// <summary>Reserved server space for frozen Rift walk geometry.</summary>
    public static class RiftWalkSpace
    {
        public const int Capacity = 4;
        public const float Altitude = 14000f;
        public const float HalfExtent = 928f;
        public const float MinimumHeight = -32f;
        public const float MaximumHeight = 80f;

        public static (float X, float Y, float Z) Origin(int slot)
        {
            if (slot < 0 || slot >= Capacity) throw new ArgumentOutOfRangeException(nameof(slot));
            return (slot % 2 == 0 ? -2048f : 2048f, Altitude,
                slot < 2 ? -2048f : 2048f);
        }

        /// <summary>
        /// NaN fails explicitly and infinities fail the distance tests; all edges are inclusive.
        /// Origin throws for a slot out of range.
        /// </summary>
        public static bool Contains(int slot, float x, float y, float z)
        {
            (float X, float Y, float Z) origin = Origin(slot);
            return !float.IsNaN(x) && !float.IsNaN(y) && !float.IsNaN(z) &&
                   Math.Abs(x - origin.X) <= HalfExtent && Math.Abs(z - origin.Z) <= HalfExtent &&
                   y >= origin.Y + MinimumHeight && y <= origin.Y + MaximumHeight;
        }

        public static bool Contains(float x, float y, float z)
        {
            for (int slot = 0; slot < Capacity; slot++)
                if (Contains(slot, x, y, z)) return true;
            return false;
        }

        /// <summary>
        /// The slot is range-checked before Contains, so Origin never throws here; yaw must be
        /// finite and within ±360.
        /// </summary>
        public static bool ValidAnchor(int slot, float x, float y, float z, float yaw = 0) =>
            slot >= 0 && slot < Capacity && !float.IsNaN(yaw) && !float.IsInfinity(yaw) &&
            Math.Abs(yaw) <= 360f && Contains(slot, x, y, z);
    }
}
