/*
 * Keeps one owned copy for each original object, matched by reference, and passes every copy to
 * the release callback when the cache is disposed. Copies enter the cache only through a Batch.
 * BeginTemplate opens a batch and refuses to nest one. Resolve reuses a cached or pending copy, or
 * creates a new one with the factory. Commit moves pending copies into the cache and then runs the
 * publish callback. Disposing a batch that was never committed releases the copies it made and
 * always clears the building flag, so a later batch can begin.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Beyond.Plugin.World;

internal sealed class SceneryMaterialCache<T> : IDisposable where T : class
{
    /// <summary>
    /// Compares by reference and uses the runtime object hash, so an overridden Equals or
    /// GetHashCode on T never merges two distinct originals into one entry.
    /// </summary>
    private sealed class Identity : IEqualityComparer<T>
    {
        internal static readonly Identity Instance = new();
        public bool Equals(T left, T right) => ReferenceEquals(left, right);
        public int GetHashCode(T value) => RuntimeHelpers.GetHashCode(value);
    }
    /// <summary>
    /// Holds only committed pairs of original and copy; a batch's own pending copies live in its
    /// _pending map until Commit.
    /// </summary>
    private readonly Dictionary<T, T> _copies = new(Identity.Instance);
    private readonly Action<T> _release;
    private bool _building, _disposed;
    internal int Count => _copies.Count;

    internal SceneryMaterialCache(Action<T> release) => _release = release;

    internal Batch BeginTemplate()
    {
        if (_disposed) throw new ObjectDisposedException(nameof(SceneryMaterialCache<T>));
        if (_building) throw new InvalidOperationException("Nested scenery material preparation.");
        _building = true;
        return new Batch(this);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Takes a snapshot and clears the map before releasing, so the cache is already empty if a
        // release throws, and a second Dispose returns early.
        var copies = new List<T>(_copies.Values);
        _copies.Clear();
        Release(copies);
    }

    /// <summary>
    /// Releases every copy even when some of them throw, then reports all the failures together in
    /// one AggregateException.
    /// </summary>
    private void Release(IEnumerable<T> copies)
    {
        List<Exception> failures = null;
        foreach (var copy in copies)
        {
            try { _release(copy); } catch (Exception exception) { (failures ??= new()).Add(exception); }
        }
        if (failures is not null)
            throw new AggregateException("Beyond scenery material release failed; all owned copies were attempted.", failures);
    }

    internal sealed class Batch : IDisposable
    {
        private readonly SceneryMaterialCache<T> _owner;
        private readonly HashSet<T> _seen = new(Identity.Instance);
        private readonly Dictionary<T, T> _pending = new(Identity.Instance);
        private bool _registered, _committed, _finished;

        internal int DistinctCount => _seen.Count;
        internal int NewCount => _pending.Count;

        internal Batch(SceneryMaterialCache<T> owner) => _owner = owner;

        /// <summary>
        /// An original counts toward the 128-per-batch limit before any lookup, so even already
        /// cached originals use up slots. New copies are capped at 8192 across the cache and the
        /// pending map: with 8190 cached and 2 pending, the next unseen original throws. The
        /// factory must return a new non-null object.
        /// </summary>
        internal T Resolve(T original, Func<T, T> create)
        {
            RequireOpen();
            if (original is null) throw new ArgumentNullException(nameof(original));
            _seen.Add(original);
            if (_seen.Count > 128) throw new SceneryMaterialLimitException();
            if (_pending.TryGetValue(original, out var pending)) return pending;
            if (_owner._copies.TryGetValue(original, out var existing)) return existing;
            if (_owner.Count + _pending.Count >= 8192) throw new SceneryMaterialLimitException();
            var copy = create(original);
            if (copy is null || ReferenceEquals(copy, original))
                throw new InvalidOperationException("Scenery material factory did not create an owned copy.");
            _pending.Add(original, copy);
            return copy;
        }

        /// <summary>
        /// Pending copies are registered before publishTemplate runs, and _registered records this,
        /// so Dispose can unregister and release them if publication throws or disposes the cache.
        /// </summary>
        internal void Commit(Action publishTemplate)
        {
            RequireOpen();
            foreach (var pair in _pending) _owner._copies.Add(pair.Key, pair.Value);
            _registered = true;
            publishTemplate();
            if (_owner._disposed)
                throw new InvalidOperationException("Scenery material cache was disposed during template publication.");
            _committed = true;
        }

        private void RequireOpen()
        {
            if (_finished || _committed || _owner._disposed)
                throw new InvalidOperationException("Scenery material batch is no longer open.");
        }

        public void Dispose()
        {
            if (_finished) return;
            _finished = true;
            try
            {
                if (!_committed)
                {
                    // A copy that was registered but is no longer mapped to itself has already
                    // been released by the cache's Dispose, so it is skipped. Copies that were
                    // never registered are always released.
                    var failed = new List<T>(_pending.Count);
                    foreach (var pair in _pending)
                    {
                        var removed = _owner._copies.TryGetValue(pair.Key, out var copy) &&
                            ReferenceEquals(copy, pair.Value);
                        if (removed) _owner._copies.Remove(pair.Key);
                        if (!_registered || removed) failed.Add(pair.Value);
                    }
                    _owner.Release(failed);
                }
            }
            finally
            {
                // Runs even when release throws, so the cache can still open a new batch.
                _pending.Clear();
                _seen.Clear();
                _owner._building = false;
            }
        }
    }
}
