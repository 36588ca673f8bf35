using System;
using System.Collections.Generic;

namespace Beyond.Core
{
    public static class RiftLeaderRules
    {
        /// <param name="current">Persisted leader to preserve while valid.</param>
        /// <param name="eligible">Online players with their Rift EP. Lowest EP leads; the lower peer id breaks ties.</param>
        public static long Select(long current, IReadOnlyList<(long peer, int ep)> eligible)
        {
            if (eligible == null) throw new ArgumentNullException(nameof(eligible));
            long leader = 0;
            int leastEp = int.MaxValue;
            foreach (var candidate in eligible)
            {
                // Candidates are validated as they are read, so an invalid entry after the current
                // leader is never checked.
                if (candidate.peer == 0 || candidate.ep is < 0 or >= 16)
                {
                    throw new ArgumentException("Invalid Rift leader candidate.", nameof(eligible));
                }
                // The current leader keeps leadership whenever still eligible, regardless of EP.
                if (current != 0 && candidate.peer == current) return current;
                // Lowest EP wins; on equal EP the lower peer id wins. An empty list returns 0.
                if (candidate.ep < leastEp || (candidate.ep == leastEp && (leader == 0 || candidate.peer < leader)))
                {
                    leader = candidate.peer;
                    leastEp = candidate.ep;
                }
            }
            return leader;
        }
    }
}
