/*
 * Fixed layout for the refuge pavilion: seven column base points, six bays that pair columns by
 * index, a placement for each half of each bay's arch, and a lantern list. Arch works out each
 * half from the two column points of its bay, so moving a column moves its arches with it.
 * Lanterns is built once when the type initializes: four standing lanterns around the rest area,
 * then one hanging lantern per column.
 */
using System;
using System.Collections.Generic;

namespace Beyond.Core
{
    /// <summary>
    /// Frozen coordinates for the carried refuge pavilion. Columns are prop base points, and each arch half
    /// sits one inset in from its pillar.
    /// </summary>
    public static class RefugePavilionPlan
    {
        public const float ColumnLength = 4.4f;
        public const float ColumnBurial = 0.16f;
        public const float ArchSeatHeight = 3.2f;
        public const float ArchOriginInset = 0.52f;
        public const float RestCenterX = -8.8f;
        public const float RestCenterZ = -3.5f;
        public const float BenchOffset = 2.1f;

        /// <summary>
        /// Indices 0–4 form the back row at Z 8.2; indices 5 and 6 are the two front corners at Z
        /// 5.2. Bays refers to columns by these positions, so reordering this list changes every
        /// arch.
        /// </summary>
        public static IReadOnlyList<(float X, float Z)> Columns { get; } = Array.AsReadOnly(new (float, float)[]
        {
            (-6f, 8.2f), (-3f, 8.2f), (0f, 8.2f), (3f, 8.2f), (6f, 8.2f),
            (-6f, 5.2f), (6f, 5.2f)
        });

        public static IReadOnlyList<(int Start, int End)> Bays { get; } = Array.AsReadOnly(new (int, int)[]
        {
            (0, 1), (1, 2), (2, 3), (3, 4), (5, 0), (4, 6)
        });

        /// <summary>
        /// Walks the unit vector from the start column toward the end column, placing half 0 one
        /// inset from the start and half 1 one inset from the end. Example, bay 0 from (-6, 8.2) to
        /// (-3, 8.2), half 0: length 3, direction (1, 0), X = -5.48, Z = 8.2 - 0.015 = 8.185, Y =
        /// 3.194, yaw 0.
        /// </summary>
        public static (float X, float Y, float Z, float Yaw) Arch(int bay, int half)
        {
            if (bay < 0 || bay >= Bays.Count) throw new ArgumentOutOfRangeException(nameof(bay));
            if (half < 0 || half > 1) throw new ArgumentOutOfRangeException(nameof(half));
            (int start, int end) = Bays[bay];
            (float startX, float startZ) = Columns[start];
            (float endX, float endZ) = Columns[end];
            float deltaX = endX - startX, deltaZ = endZ - startZ;
            float length = (float)Math.Sqrt(deltaX * deltaX + deltaZ * deltaZ);
            deltaX /= length; deltaZ /= length;
            float along = half == 0 ? ArchOriginInset : length - ArchOriginInset;
            // Small sideways and vertical offsets that alternate by bay parity and by half: an
            // even bay's half 0 moves -0.015 across and -0.006 in height, and an odd bay's half 1
            // moves +0.015 and +0.006.
            float across = (bay % 2 == 0 ? -0.012f : 0.012f) + (half == 0 ? -0.003f : 0.003f);
            float height = (bay % 2 == 0 ? -0.004f : 0.004f) + (half == 0 ? -0.002f : 0.002f);
            return (
                startX + deltaX * along - deltaZ * across,
                ArchSeatHeight + height,
                startZ + deltaZ * along + deltaX * across,
                (float)(-Math.Atan2(deltaZ, deltaX) * 180 / Math.PI) + half * 180);
        }

        public readonly struct Lantern
        {
            public readonly float X;
            public readonly float Z;
            public readonly float BaseY;
            public readonly float CrystalY;
            public readonly float CrystalZ;
            public readonly float Yaw;
            public readonly bool Standing;

            /// <summary>
            /// A standing lantern samples island height on a 5 by 5 grid spaced 0.1 apart (±0.2
            /// around the point) and keeps the lowest value, so its base is not left floating over
            /// a dip. Hanging lanterns ignore terrain and use fixed heights.
            /// </summary>
            internal Lantern(float x, float z, bool standing)
            {
                X = x; Z = z; Standing = standing;
                float support = 0;
                if (standing)
                {
                    support = RefugeGeometry.IslandHeight(x, z);
                    for (int deltaX = -2; deltaX <= 2; deltaX++)
                        for (int deltaZ = -2; deltaZ <= 2; deltaZ++)
                            support = Math.Min(support, RefugeGeometry.IslandHeight(x + deltaX * .1f, z + deltaZ * .1f));
                }
                BaseY = standing ? support - .05f : 2.45f;
                CrystalY = standing ? support + 1.65f : 3.18f;
                CrystalZ = standing ? z : z - .1f;
                Yaw = standing ? 0 : 90;
            }
        }

        /// <summary>
        /// Static initializers run in textual order, so Columns is already set when BuildLanterns
        /// reads it.
        /// </summary>
        public static IReadOnlyList<Lantern> Lanterns { get; } = BuildLanterns();

        private static IReadOnlyList<Lantern> BuildLanterns()
        {
            var result = new List<Lantern>();
            // Example: the four standing lanterns fall at X -11.8 or -5.8 and Z -4.4 or -2.6,
            // giving eleven lanterns in total with the seven column ones.
            foreach (int side in new[] { -1, 1 })
                foreach (int across in new[] { -1, 1 })
                    result.Add(new Lantern(
                        RestCenterX + side * 3f,
                        RestCenterZ + across * 0.9f,
                        true));
            foreach ((float x, float z) in Columns)
                result.Add(new Lantern(x, z - .7f, false));
            return result.AsReadOnly();
        }
    }
}
