/*
 * Decides when a rift counts as complete and measures how far each room lies from room 0.
 * RoomDistances builds an undirected adjacency list from the links and runs a breadth-first search
 * from room 0.
 */
namespace Beyond.Core;

/// <summary>
/// The shared completion rule and room-distance computation for a rift plan.
/// </summary>
public static class RiftObjectiveRules
{
    public const string Revision =
        "astral-rifts-objective-2-three-elites-or-boss";

    /// <summary>
    /// A rift is complete after three elites or one boss are defeated.
    /// </summary>
    public const int EliteKills = 3;

    public const int BossKills = 1;

    public const int MinimumBossRoomDistance = 3;

    /// <summary>
    /// Either threshold is enough on its own, so 3 elites with 0 bosses, or 0 elites with 1 boss,
    /// both return true.
    /// </summary>
    public static bool Complete(int elitesDefeated, int bossesDefeated) =>
        elitesDefeated >= EliteKills || bossesDefeated >= BossKills;

    public static int[] RoomDistances(RiftPlan plan)
    {
        if (plan is null)
            throw new ArgumentNullException(nameof(plan));
        return RoomDistances(plan.Rooms.Count, plan.Links);
    }

    /// <summary>
    /// Expects a count above zero and every link endpoint within 0 to count-1.
    /// </summary>
    internal static int[] RoomDistances(int count, IEnumerable<RiftLink> links)
    {
        var adjacency = new List<int>[count];
        var distances = new int[count];
        for (var index = 0; index < count; index++)
        {
            adjacency[index] = new List<int>();
            // A room with no path from room 0 keeps -1.
            distances[index] = -1;
        }

        foreach (var link in links)
        {
            adjacency[link.A].Add(link.B);
            adjacency[link.B].Add(link.A);
        }

        distances[0] = 0;
        var frontier = new Queue<int>();
        frontier.Enqueue(0);
        while (frontier.Count > 0)
        {
            var current = frontier.Dequeue();
            foreach (var next in adjacency[current])
            {
                // Breadth-first order makes the first visit the shortest; links 0-1, 1-2 and 0-2
                // give 0, 1, 1.
                if (distances[next] >= 0)
                    continue;
                distances[next] = distances[current] + 1;
                frontier.Enqueue(next);
            }
        }
        return distances;
    }
}
