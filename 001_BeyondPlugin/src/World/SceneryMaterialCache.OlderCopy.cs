/*
 * Keeps owned copies of template objects, keyed by object identity, and adds new copies only
 * through one open Batch at a time. Resolve hands back a copy already staged in the batch, then
 * one already in the cache, and otherwise makes a new copy with the caller's factory and stages
 * it. Commit moves the staged copies into the cache and then runs the publish callback. Disposing
 * an uncommitted batch passes its staged copies to the release callback. Disposing the cache
 * releases every cached copy.
 */
using System;
using System.Collections.Generic;

namespace Beyond.Plugin.World
{
    /// <summary>Preregistered template catalogue with RAII per-build overlays.</summary>
    internal sealed class SceneryMaterialCache<T> : IDisposable where T : class
    {
        /// <summary>
        /// Compares by reference and uses RuntimeHelpers.GetHashCode, which ignores any overridden
        /// Equals or GetHashCode. Two distinct templates that are equal in value therefore get
        /// separate copies.
        /// </summary>
        private sealed class Identity : IEqualityComparer<T>
        {
            internal static readonly Identity Instance = new Identity();
            public bool Equals(T left, T right) { return ReferenceEquals(left, right); }
            public int GetHashCode(T value)
            { return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(value); }
        }

        private readonly Dictionary<T, T> _copies = new Dictionary<T, T>(Identity.Instance);
        private readonly Action<T> _release;
        /// <summary>
        /// Set by BeginTemplate and cleared only in Batch.Dispose, so a batch must be disposed
        /// before another can begin, even after Commit.
        /// </summary>
        private bool _building;
        private bool _disposed;
        internal int Count { get { return _copies.Count; } }
        internal SceneryMaterialCache(Action<T> release) { _release = release; }

        internal Batch BeginTemplate()
        {
            if (_disposed) throw new ObjectDisposedException("SceneryMaterialCache");
            if (_building) throw new InvalidOperationException("Nested scenery material preparation.");
            _building = true;
            return new Batch(this);
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            foreach (T copy in _copies.Values) _release(copy);
            _copies.Clear();
        }

        internal sealed class Batch : IDisposable
        {
            private readonly SceneryMaterialCache<T> _owner;
            private readonly HashSet<T> _seen = new HashSet<T>(Identity.Instance);
            private readonly Dictionary<T, T> _pending = new Dictionary<T, T>(Identity.Instance);
            private bool _committed;
            private bool _finished;
            internal int DistinctCount { get { return _seen.Count; } }
            internal int NewCount { get { return _pending.Count; } }
            internal Batch(SceneryMaterialCache<T> owner) { _owner = owner; }

            internal T Resolve(T original, Func<T, T> create)
            {
                RequireOpen();
                if (original == null) throw new ArgumentNullException("original");
                _seen.Add(original);
                // Duplicates do not grow _seen. A batch may touch 128 distinct originals, and the
                // 129th distinct one throws.
                if (_seen.Count > 128) throw new SceneryMaterialLimitException();
                T pending;
                if (_pending.TryGetValue(original, out pending)) return pending;
                T committed;
                if (_owner._copies.TryGetValue(original, out committed)) return committed;
                // Checked before the factory runs, so cached plus staged copies never exceed 8192.
                // With 8190 cached and 2 staged, the next new original throws.
                if (_owner.Count + _pending.Count >= 8192)
                    throw new SceneryMaterialLimitException();
                T copy = create(original);
                // The release callback will later be applied to the copy, so the factory must
                // return a new object and never the template itself.
                if (copy == null || ReferenceEquals(copy, original))
                    throw new InvalidOperationException("Scenery material factory did not create an owned copy.");
                _pending.Add(original, copy);
                return copy;
            }

            /// <summary>
            /// Copies enter the cache before publishTemplate runs. If that callback throws,
            /// _committed stays false, and Dispose removes those same entries and releases them.
            /// </summary>
            internal void Commit(Action publishTemplate)
            {
                RequireOpen();
                foreach (KeyValuePair<T, T> pair in _pending)
                    _owner._copies.Add(pair.Key, pair.Value);
                publishTemplate();
                _committed = true;
            }

            private void RequireOpen()
            {
                // After Commit or Dispose, or once the cache is disposed, both Resolve and Commit
                // throw, so a batch commits at most once.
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
                        foreach (KeyValuePair<T, T> pair in _pending)
                        {
                            T committed;
                            // Earlier probe attempts may reuse this batch copy; never
                            // destroy a value that now belongs to the durable catalogue.
                            if (_owner._copies.TryGetValue(pair.Key, out committed) &&
                                ReferenceEquals(committed, pair.Value))
                                _owner._copies.Remove(pair.Key);
                            _owner._release(pair.Value);
                        }
                    }
                }
                finally
                {
                    // Runs in finally, so the single-batch flag is reset even when a release
                    // callback throws.
                    _pending.Clear();
                    _seen.Clear();
                    _owner._building = false;
                }
            }
        }
    }
}
