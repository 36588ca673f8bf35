using System;
using System.Collections.Generic;

namespace Beyond.Core
{
    /// <summary>
    /// The exact persistent objective predicate.
    /// </summary>
    public static class RiftObjectiveRules
    {
        /// <summary>Objective semantic revision</summary>
        public const string Revision = "astral-rifts-objective-2-three-elites-or-boss";
        /// <summary>Three confirmed elite kills complete the objective</summary>
        public const int EliteKills = 3;
        /// <summary>One confirmed boss kill completes the objective</summary>
        public const int BossKills = 1;
        /// <summary>Minimum hops from the entrance to the boss room</summary>
        public const int MinimumBossRoomDistance = 3;

        /// <summary>Whether authoritative confirmed counts complete the Rift</summary>
        public static bool Complete(int elitesDefeated, int bossesDefeated)
        {
            // Either condition alone completes the Rift, so one boss kill finishes it even with no
            // elites.
            return elitesDefeated >= EliteKills || bossesDefeated >= BossKills;
        }

        /// <summary>Deterministic selected-plan room distances from the origin</summary>
        public static int[] RoomDistances(RiftPlan plan)
        {
            // Room 0 is taken as the origin, so the plan must hold at least one room.
            if (plan == null) throw new ArgumentNullException(nameof(plan));
            return RoomDistances(plan.Rooms.Count, plan.Links);
        }

        /// <summary>
        /// Breadth-first search over undirected links gives hop counts from room 0; rooms that
        /// cannot be reached stay at -1.
        /// </summary>
        internal static int[] RoomDistances(int count, IEnumerable<RiftLink> links)
        {
            // Link endpoints must lie in 0..count-1, or indexing throws; with a count of zero,
            // setting room 0 below also throws.
            var adjacency = new List<int>[count];
            var distances = new int[count];
            for (int i = 0; i < count; i++) {
                adjacency[i] = new List<int>();
                distances[i] = -1;
            }
            foreach (var link in links) {
                // Each link is added in both directions, so links are undirected and a duplicate
                // link only adds a repeated neighbour.
                adjacency[link.A].Add(link.B);
                adjacency[link.B].Add(link.A);
            }
            distances[0] = 0;
            var pending = new Queue<int>();
            pending.Enqueue(0);
            while (pending.Count > 0) {
                int current = pending.Dequeue();
                foreach (int neighbour in adjacency[current])
                    if (distances[neighbour] < 0) {
                        distances[neighbour] = distances[current] + 1;
                        pending.Enqueue(neighbour);
                    }
            }
            return distances;
        }
    }
}
