/*
 * Reduces candidates to one entry per id and sorts the result by ordinal id, so the output order
 * does not depend on input order. A candidate is dropped if it is not ready, has no id, has a
 * non-positive or non-finite weight, or carries the one excluded id.
 */
namespace Beyond.Core;

using System;
using System.Collections.Generic;
using System.Linq;

public readonly struct GenericUniqueCandidate(string id, float weight, bool ready)
{
    public string Id { get; } = id;
    public float Weight { get; } = weight;
    public bool Ready { get; } = ready;
}

public static class GenericUniquePoolRules
{
    public static IReadOnlyList<GenericUniqueCandidate> Select(IEnumerable<GenericUniqueCandidate> candidates)
    {
        var ready = new Dictionary<string, GenericUniqueCandidate>(StringComparer.Ordinal);
        foreach (var candidate in candidates)
        {
            if (!candidate.Ready || string.IsNullOrEmpty(candidate.Id) || candidate.Id == "PT_Jewel_WombOfCorruption" ||
                candidate.Weight <= 0 || float.IsNaN(candidate.Weight) || float.IsInfinity(candidate.Weight)) continue;
            // On equal weights the first candidate seen is kept, because only a strictly larger
            // weight replaces it.
            if (!ready.TryGetValue(candidate.Id, out var existing) || existing.Weight < candidate.Weight) ready[candidate.Id] = candidate;
        }
        return ready.Values.OrderBy(candidate => candidate.Id, StringComparer.Ordinal).ToArray();
    }
}
