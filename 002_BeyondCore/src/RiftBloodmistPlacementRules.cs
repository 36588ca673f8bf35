using System;

namespace Beyond.Core {
    /// <summary>Fixed, finite candidate table for dynamically placed Bloodmist shrines.</summary>
    public static class RiftBloodmistPlacementRules {
        public const int CandidateCount = 48;
        public const int ProbesPerStep = 2;
        public const float ShrineRadius = 1.25f;
        /// <summary>Extra reach for the sampled heart collider.</summary>
        public const float HeartInteractionRadius = 3f;
        /// <summary>Shared ring around every Shrine, the Heart interaction allowance and the capsule.</summary>
        public const float PortalInteractionRadius = 6f;
        /// <summary>Local interaction rings plus sampled Heart/collider/routing allowances.</summary>
        public const float PortalSeparation = 10.75f;
        public const float CentreReserve = 4.5f;

        /// <summary>Three rings of sixteen candidates, snapped to a two-metre grid and kept inside the bounds.
        /// No evidence is written from this function.</summary>
        public static (float x, float z) Candidate(int index, int halfExtent) {
            float Snap(double value) {
                double min = -halfExtent + 1;
                // Coordinates snap to a 2-unit grid that starts one unit inside the lower bound.
                // Rounding takes midpoints away from zero.
                int step = (int)Math.Round((value - min) / 2.0, MidpointRounding.AwayFromZero);
                // The step is clamped so the snapped point never lands on the outer grid lines.
                step = Math.Max(1, Math.Min(halfExtent - 2, step));
                return (float)(min + step * 2.0);
            }
            if (index < 0 || index >= CandidateCount) throw new ArgumentOutOfRangeException(nameof(index));
            // A half extent of at least 8 keeps the clamped step range and the ring radii
            // positive.
            if (halfExtent < 8) throw new ArgumentOutOfRangeException(nameof(halfExtent));
            const double start = -3.0 * Math.PI / 4.0;
            // The sixteen angles start at -135 degrees and go round in 22.5-degree steps.
            double angle = start + (index % 16) * Math.PI / 8.0;
            int ring = index / 16;
            // Example: with half extent 20, the rings sit at 6.4, 9.6 and 12.8 before snapping.
            double radius = (halfExtent - 4) * (ring == 0 ? 0.40 : ring == 1 ? 0.60 : 0.80);
            return (Snap(Math.Cos(angle) * radius), Snap(Math.Sin(angle) * radius));
        }

        public static bool KeepsPortalClear(float x, float z, float portalX, float portalZ) {
            if (!Finite(x) || !Finite(z) || !Finite(portalX) || !Finite(portalZ)) return false;
            // The sums are done in double to avoid float rounding near the separation boundary.
            double dx = x - (double)portalX, dz = z - (double)portalZ;
            return dx * dx + dz * dz >= PortalSeparation * PortalSeparation;
        }

        /// <summary>The shrine must keep clear of the centre and of the cardinal openings.</summary>
        public static bool KeepsRoutesClear(float x, float z, RiftSocket openings, int doorWidth) {
            // Any opening flag other than the four cardinals rejects the point, and so does a
            // width that is not positive.
            if (!Finite(x) || !Finite(z) || doorWidth <= 0 || (openings & ~(RiftSocket.North | RiftSocket.East | RiftSocket.South | RiftSocket.West)) != 0) return false;
            if (x * (double)x + z * (double)z < CentreReserve * CentreReserve) return false;
            // Example: a door width of 4 gives a lane half-width of 2 + 1.25 + 0.75 = 4.
            float lane = doorWidth * 0.5f + ShrineRadius + 0.75f;
            // Only the half facing an open door is blocked. A point on an axis counts for both
            // sides of that axis.
            if (Math.Abs(x) < lane && ((z >= 0 && (openings & RiftSocket.North) != 0) || (z <= 0 && (openings & RiftSocket.South) != 0))) return false;
            if (Math.Abs(z) < lane && ((x >= 0 && (openings & RiftSocket.East) != 0) || (x <= 0 && (openings & RiftSocket.West) != 0))) return false;
            return true;
        }

        private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
    }
}
