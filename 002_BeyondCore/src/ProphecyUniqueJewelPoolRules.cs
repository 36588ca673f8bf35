namespace Beyond.Core;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>One registered jewel seen while gathering the prophecy unique pool.</summary>
public readonly struct ProphecyUniqueJewelCandidate(string id, bool unique, bool ready, bool blocked)
{
    public string Id { get; } = id;
    /// <summary>The jewel has unique rarity.</summary>
    public bool Unique { get; } = unique;
    /// <summary>Its item data and native unique reward binding are ready.</summary>
    public bool Ready { get; } = ready;
    /// <summary>The loot filter blocks it.</summary>
    public bool Blocked { get; } = blocked;
}

public static class ProphecyUniqueJewelPoolRules
{
    /// <summary>
    /// Ids of the unique, ready and unblocked jewels, each once, in ordinal order so the pool does
    /// not depend on registration order. Womb of Corruption is left out, as in
    /// GenericUniquePoolRules.
    /// </summary>
    public static IReadOnlyList<string> Select(IEnumerable<ProphecyUniqueJewelCandidate> candidates)
    {
        if (candidates == null) throw new ArgumentNullException(nameof(candidates));
        var ids = new SortedSet<string>(StringComparer.Ordinal);
        foreach (var candidate in candidates)
        {
            if (!candidate.Unique || !candidate.Ready || candidate.Blocked || string.IsNullOrEmpty(candidate.Id) ||
                candidate.Id == "PT_Jewel_WombOfCorruption") continue;
            ids.Add(candidate.Id);
        }
        return ids.ToArray();
    }

    /// <summary>One id from the pool, each with the same chance.</summary>
    public static string Choose(IReadOnlyList<string> pool, Random random)
    {
        if (pool == null || pool.Count == 0) throw new ArgumentException("The jewel pool is empty.", nameof(pool));
        if (random == null) throw new ArgumentNullException(nameof(random));
        return pool[random.Next(pool.Count)];
    }
}
