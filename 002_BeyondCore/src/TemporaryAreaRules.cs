using System.Collections.Generic;

namespace Beyond.Core {
    /// <summary>Decides placement restrictions and quest retention for temporary areas.</summary>
    public static class TemporaryAreaRules {
        /// <summary>Placement is restricted only for a local player that is confined or has the player or target inside.</summary>
        public static bool RestrictsPlacement(bool localPlayer, bool confined, bool playerInside, bool targetInside) {
            return localPlayer && (confined || playerInside || targetInside);
        }

        /// <summary>Retention needs inventoried history, no pending inventory or untracked occupancy, and one to four
        /// startup jobs that are all identified quest blockers.</summary>
        public static bool CanContainQuestRetention(bool blocked, bool historyInventoried, bool inventoryPending, bool untrackedOccupancy,
                                                    int startupJobs, int identifiedQuestBlockers) {
            // The job count must be 1 to 4 and match the identified blockers exactly; zero jobs
            // never qualifies.
            return !blocked && historyInventoried && !inventoryPending && !untrackedOccupancy
                && startupJobs > 0 && startupJobs <= 4 && startupJobs == identifiedQuestBlockers;
        }

        /// <summary>Counts distinct live and retained slots; any slot outside 0 to 3 counts as all four taken.</summary>
        public static int CountReservations(IEnumerable<int> liveSlots, IEnumerable<int> retainedSlots) {
            // Each slot 0 to 3 owns one mask bit, so duplicates across both lists count once.
            int mask = 0, count = 0;
            // An out-of-range slot short-circuits to 4, which reads as full.
            if (!Accumulate(liveSlots, ref mask, ref count)) return 4;
            if (!Accumulate(retainedSlots, ref mask, ref count)) return 4;
            return count;
        }

        static bool Accumulate(IEnumerable<int> slots, ref int mask, ref int count) {
            foreach (int slot in slots) {
                if (slot < 0 || slot >= 4) return false;
                int bit = 1 << slot;
                if ((mask & bit) == 0) {
                    mask |= bit;
                    count++;
                }
            }
            return true;
        }
    }
}
