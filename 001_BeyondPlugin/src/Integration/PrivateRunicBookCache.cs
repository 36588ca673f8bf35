/*
 * Builds a per-name stock book from a list of chest material batches, adding up the counts of
 * batches whose material resolves to the same name. When the incoming batches equal the stored
 * snapshot element by element, Read returns the previous book without rebuilding it. Previews from
 * the caller's factory are kept per (id, item) pair and carried between reads, so only unseen
 * pairs call the factory. Clear drops the book and snapshot so the next Read rebuilds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Beyond.Core;
using Beyond.Plugin.Runtime;
using BepInEx.Logging;
using BepInEx.Bootstrap;
using Jotunn.Managers;
using UnityEngine;

namespace Beyond.Plugin.Integration
{
    internal sealed class PrivateRunicBookCache<T> where T : class
    {
        /// <summary>
        /// Pairs missing from the latest read are dropped, because Read replaces this map with only
        /// the pairs it saw.
        /// </summary>
        private Dictionary<(string Id, string Item), (string Name, T Preview)> _previews = new Dictionary<(string Id, string Item), (string Name, T Preview)>();
        private (string Id, string Item, long Count)[] _snapshot;
        private Dictionary<string, Stock> _book;

        internal sealed class Stock
        {
            internal long Count;
            internal readonly T Preview;

            internal Stock(long count, T preview)
            {
                Count = count;
                Preview = preview;
            }
        }

        internal Dictionary<string, Stock> Read(
            IReadOnlyList<PrivateRunicChestState.Batch> batches,
            Func<PrivateRunicChestState.Batch, (string Name, T Preview)> create)
        {
            // Matching needs the same length and the same id, item and count at every index, so a
            // reordered list alone forces a rebuild.
            if (Matches(batches))
            {
                return _book;
            }

            // Rejected before any state changes, so the previous book and snapshot survive.
            if (batches.Count > 1024)
            {
                throw new InvalidDataException("Personal runic chest property is unsupported; original retained.");
            }

            var snapshot = new (string Id, string Item, long Count)[batches.Count];
            var materialsById = new Dictionary<(string, string), (string Name, T Preview)>();
            var book = new Dictionary<string, Stock>(StringComparer.Ordinal);
            for (var index = 0; index < batches.Count; index++)
            {
                var batch = batches[index];
                // Any bad batch throws mid-loop, and since the fields are assigned only after the
                // loop, the earlier cache stays intact.
                if (batch == null || string.IsNullOrEmpty(batch.id) || string.IsNullOrEmpty(batch.item) || batch.count <= 0L)
                {
                    throw new InvalidDataException("Personal runic chest material batch is unsupported; original retained.");
                }

                var identity = (batch.id, batch.item);
                if (!materialsById.TryGetValue(identity, out var material))
                {
                    if (!_previews.TryGetValue(identity, out material))
                    {
                        material = create(batch);
                    }
                    materialsById.Add(identity, material);
                }
                // Different pairs that resolve to the same Name merge: counts 5 and 7 give one
                // Stock of 12 that keeps the first pair's Preview.
                if (book.TryGetValue(material.Name, out var stock))
                {
                    // A total beyond long.MaxValue throws OverflowException instead of wrapping.
                    stock.Count = checked(stock.Count + batch.count);
                }
                else
                {
                    book.Add(material.Name, new Stock(batch.count, material.Preview));
                }
                snapshot[index] = (batch.id, batch.item, batch.count);
            }

            // Assigned together after the loop so that snapshot, previews and book always describe
            // the same batch list.
            _snapshot = snapshot;
            _previews = materialsById;
            return _book = book;
        }

        private bool Matches(IReadOnlyList<PrivateRunicChestState.Batch> batches)
        {
            if (_book == null || _snapshot == null || _snapshot.Length != batches.Count)
            {
                return false;
            }

            for (var index = 0; index < batches.Count; index++)
            {
                var batch = batches[index];
                var expected = _snapshot[index];
                if (batch == null || batch.id != expected.Id || batch.item != expected.Item || batch.count != expected.Count)
                {
                    return false;
                }
            }
            return true;
        }

        internal void Clear()
        {
            _snapshot = null;
            _book = null;
            // Cleared rather than nulled, because Read calls TryGetValue on it unconditionally.
            _previews.Clear();
        }
    }
}
