/*
 * Fixes where each numbered floor's entry shrine stands and which kind it is. EntryAnchor offsets
 * the first room of the floor route by constants, and Kind hashes a versioned label together with
 * a seed to choose the kind. Both give the same answer for the same seed and floor, and both throw
 * for floors outside 1 to 20.
 */
using System;
using System.Globalization;

namespace Beyond.Core
{
    /// <summary>Deterministic entry shrine placement and kind for every numbered floor.</summary>
    public static class NumberedShrineRules
    {
        /// <summary>
        /// Part of the label hashed in Kind, so changing this value reshuffles every floor's shrine
        /// kind.
        /// </summary>
        public const string Revision = "numbered-entry-shrines-1";
        public const double EntryOffsetX = 4.5;
        public const double EntryOffsetZ = -2;
        public const double ApproachOffsetZ = 1.1;
        public const double EntryReserveRadius = 8;

        public static bool Enabled(int floor) => floor >= 1 && floor <= 20;

        public static (double x, double z) EntryAnchor(int floor)
        {
            ValidateFloor(floor);
            var room = FloorRoute.For(floor).Rooms[0];
            // Example: a first room at (10, 20) gives an anchor at (14.5, 18).
            return (room.X + EntryOffsetX, room.Z + EntryOffsetZ);
        }


        public static RiftShrineKind Kind(uint seed, int floor)
        {
            ValidateFloor(floor);
            // FNV-1a over the label's characters gives each floor a distinct base state before the
            // seed is mixed in.
            uint state = 2166136261;
            var label = Revision + "/kind/floor/" + floor.ToString(CultureInfo.InvariantCulture);
            for (var index = 0; index < label.Length; index++)
            {
                state = (state ^ label[index]) * 16777619;
            }

            state ^= seed;
            // Xorshift maps zero to zero, so a zero state is replaced by a fixed nonzero one.
            if (state == 0)
            {
                state = 0x9E3779B9;
            }

            // Two rounds of 32-bit xorshift (13, 17, 5) spread the seed bits through the state.
            state ^= state << 13;
            state ^= state >> 17;
            state ^= state << 5;
            state ^= state << 13;
            state ^= state >> 17;
            state ^= state << 5;
            // Multiply-shift range reduction maps the 32-bit state evenly onto 0 to 9, since
            // state*10 is below 10*2^32.
            return (RiftShrineKind)(state * 10UL >> 32);
        }
        private static void ValidateFloor(int floor)
        {
            if (!Enabled(floor))
            {
                throw new ArgumentOutOfRangeException(nameof(floor));
            }
        }
    }

    public readonly struct SitePoint
    {
        public SitePoint(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }
    }

    /// <summary>
    /// Immutable description of one placed piece. Build's wall framing uses Point as the position,
    /// leaves End at its default and sets Foundation.
    /// </summary>
    public sealed class SitePart
    {
        public SitePart(SitePartKind kind, string prefab, SitePoint point, SitePoint end, double yaw, double width, double height, double depth, bool foundation = false)
        {
            Kind = kind;
            Prefab = prefab;
            Point = point;
            End = end;
            Yaw = yaw;
            Width = width;
            Height = height;
            Depth = depth;
            Foundation = foundation;
        }

        public SitePartKind Kind { get; }
        public string Prefab { get; }
        public SitePoint Point { get; }
        public SitePoint End { get; }
        public double Yaw { get; }
        public double Width { get; }
        public double Height { get; }
        public double Depth { get; }
        public bool Foundation { get; }
    }
}
