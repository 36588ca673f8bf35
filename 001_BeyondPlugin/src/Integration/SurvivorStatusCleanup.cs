/*
 * Removes every harmful status from an active list and a pending queue, matching entries by
 * reference, and calls the stop action on each one removed. Both passes loop over snapshots so the
 * live lists can shrink mid-loop. A hash leaves the shared set only once no remaining active
 * status carries it, and a hash of 0 is never touched.
 */
namespace Beyond.Plugin.Integration;
internal static class SurvivorStatusCleanup
{
    internal static void Clear<T>(System.Collections.Generic.List<T> active,
        System.Collections.Generic.List<T> pending, System.Collections.Generic.HashSet<int> hashes,
        System.Func<T, bool> harmful, System.Func<T, int> cachedHash, System.Action<T> stop)
        where T : class
    {
        foreach (var status in active.ToArray()) if (status != null)
        {
            // The snapshot can hold entries already gone from the live list, so the live index is
            // looked up again and stale entries are skipped.
            var index = Index(active, status);
            if (index < 0 || !harmful(status)) continue;
            var hash = cachedHash(status);
            // Removing from active before Release stops the status from counting as a holder of
            // its own hash.
            active.RemoveAt(index);
            Release(status, hash);
        }
        // Harmful statuses still queued in pending are removed and stopped the same way.
        foreach (var status in pending.ToArray()) if (status != null)
        {
            if (Index(pending, status) < 0 || !harmful(status)) continue;
            Release(status, cachedHash(status));
        }

        void Release(T status, int hash)
        {
            for (var row = pending.Count; row > 0; row--) if (ReferenceEquals(pending[row - 1], status)) pending.RemoveAt(row - 1);
            if (hash != 0)
            {
                var retained = false;
                foreach (var other in active) if (other != null && cachedHash(other) == hash) { retained = true; break; }
                if (!retained) hashes.Remove(hash);
            }
            stop(status);
        }
    }
    private static int Index<T>(System.Collections.Generic.List<T> values, T value) where T : class
    {
        for (var index = 0; index < values.Count; index++) if (ReferenceEquals(values[index], value)) return index;
        return -1;
    }
}
