using System;

namespace Beyond.Core {
    /// <summary>Fixed candidate geometry for native-capsule slot selection. Leaders receive a routable outward ring;
    /// ordinary slots retain their original compact ring. Native live-body checks remain authoritative.</summary>
    public static class RiftBirthPlacement {
        public const int LeaderCandidates = 32;
        public const int OrdinaryCandidates = 8;

        /// <summary>
        /// Required actors always go first. A named actor goes first only when its radius is at
        /// least 2.5.
        /// </summary>
        public static bool LeaderFirst(bool required, bool named, float radius) {
            return required || named && radius >= 2.5f;
        }

        public static int CandidateCount(bool leader) { return leader ? LeaderCandidates : OrdinaryCandidates; }

        /// <summary>Candidates remain centred while capsule radius changes.</summary>
        public static (float x, float z) Alternate(bool leader, int index, float x, float z, float radius, float clearRadius) {
            if (index < 0 || float.IsNaN(radius) || float.IsInfinity(radius) || radius <= 0f || float.IsNaN(clearRadius) || float.IsInfinity(clearRadius) || clearRadius < 0f) throw new ArgumentOutOfRangeException(nameof(radius));
            // Leaders get four bands of eight slots each, 32 in all. Indexes wrap around the
            // candidate count, so indexes past the count repeat earlier positions.
            int slot = index % CandidateCount(leader), band = leader ? slot / OrdinaryCandidates : 0;
            // Extra rings are reserved for leaders.
            float innerGap = Math.Min(8f, Math.Max(2.5f, radius + 0.75f));
            // Outer leader rings reach toward the clear radius with a 0.75 margin, capped at 18,
            // and never fall inside the inner gap.
            float outerGap = leader ? Math.Max(innerGap, Math.Min(18f, clearRadius - radius - 0.75f)) : innerGap;
            // Bands are spread evenly. With inner 3 and outer 12, bands 0 to 3 sit at 3, 6, 9 and
            // 12.
            float gap = innerGap + (outerGap - innerGap) * band / 3f;
            // Odd bands are turned half a step, 22.5 degrees, so their points sit between the
            // points of the neighbouring rings.
            double angle = (slot % OrdinaryCandidates + (band % 2 == 1 ? 0.5 : 0)) * Math.PI / 4.0;
            return (x + (float)Math.Cos(angle) * gap, z + (float)Math.Sin(angle) * gap);
        }

        /// <summary>Capacity left for Elite/Boss arrivals. The reserve is the larger of already-held required
        /// spawns and offered required arrivals minus currently living required actors; no slot is reopened after death.
        /// A living required actor fills exactly one remaining potential role.</summary>
        public static int UpcomingRequiredReserve(int potentialRequiredCount, int pendingRequired, int livingRequired) {
            // At most two required roles are modelled.
            if (potentialRequiredCount < 1 || potentialRequiredCount > 2) throw new ArgumentOutOfRangeException(nameof(potentialRequiredCount));
            if (pendingRequired < 0 || pendingRequired > potentialRequiredCount) throw new ArgumentOutOfRangeException(nameof(pendingRequired));
            // Living plus pending can never exceed the potential count.
            if (livingRequired < 0 || livingRequired > potentialRequiredCount - pendingRequired) throw new ArgumentOutOfRangeException(nameof(livingRequired));
            // Example: with potential 2, pending 0 and living 1, one slot is still held back. A
            // death never lowers living below what was already counted.
            return Math.Max(pendingRequired, potentialRequiredCount - livingRequired);
        }

        public static bool PopulationAllows(int living, int limit, bool required, int reservedForRequired) {
            if (living < 0 || limit < 1 || reservedForRequired < 0 || reservedForRequired > limit) throw new ArgumentOutOfRangeException(nameof(living));
            // Required arrivals may use the whole limit. Others must leave the reserved slots
            // free.
            return living < limit && (required || living < limit - reservedForRequired);
        }
    }
}
