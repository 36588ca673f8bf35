/*
 * Makes owner teardown run at most once. Owned collections are emptied before their items are
 * released, and release failures are gathered into one AggregateException.
 */
using Beyond.Core;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Beyond.Plugin.World;

/// <summary>Idempotent adapter from shared teardown primitives to Unity resources.</summary>
internal sealed class OwnedResourceCleanup
{
    internal bool Started { get; private set; }
    internal void Run(params Action[] releases)
    {
        // Started is set before the sequence runs, so a second call is a no-op even if the first
        // threw.
        if (Started) return;
        Started = true;
        CleanupSequence.Run(releases);
    }

    internal static void ReleaseAll<T>(ICollection<T> owned, Action<T> release)
    {
        // Snapshot-then-clear leaves the collection empty even when releases fail, and lets
        // callbacks modify it without breaking iteration.
        var snapshot = new List<T>(owned);
        owned.Clear();
        ReleaseDetached(snapshot, release);
    }
    internal static void ReleaseValues<TKey, TValue>(IDictionary<TKey, TValue> owned, Action<TValue> release)
    {
        var snapshot = new List<TValue>(owned.Values);
        owned.Clear();
        ReleaseDetached(snapshot, release);
    }
    private static void ReleaseDetached<T>(IEnumerable<T> owned, Action<T> release)
    {
        List<Exception>? failures = null;
        foreach (var item in owned)
        {
            try { release(item); }
            catch (Exception exception) { (failures ??= []).Add(exception); }
        }
        // Every item is attempted before any failure is raised.
        if (failures != null) throw new AggregateException("Owned resource cleanup failed; all independent releases were attempted.", failures);
    }
    internal static void FinishRetirement(Action retire, Func<bool> unreferenced, Action dispose)
    {
        // Dispose is called only if `unreferenced` returns true after `retire`.
        CleanupSequence.Run(retire, () => { if (unreferenced()) dispose(); });
    }
}
