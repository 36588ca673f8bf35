/*
 * Loads Unity prefabs and materials through soft references and exposes the work as a sequence of
 * small actions that the caller runs one at a time. It then hands out the loaded assets by name.
 * LoadSteps registers a slot for each new name and yields steps that start loads. It then yields
 * wait steps until each load callback marks its slot done, and a final step records the asset in a
 * lookup dictionary. Status, Resolve and ResolveMaterial read those dictionaries. Dispose releases
 * every leased reference and clears the bookkeeping, after which start, wait and record steps
 * throw ObjectDisposedException.
 */
using System;
using System.Collections.Generic;

using UnityEngine;

using Beyond.Core;

namespace Beyond.Plugin.World
{
    internal sealed class RiftNativeAssetLease : IDisposable
    {
        private readonly OwnedResourceCleanup _disposal = new OwnedResourceCleanup();
        /// <summary>
        /// True once cleanup has begun, so a lease cannot be reused after Dispose.
        /// </summary>
        private bool _disposed => _disposal.Started;

        /// <summary>
        /// Load state for one asset; Done is written by the load callback and polled by the wait
        /// step.
        /// </summary>
        private sealed class Slot<T> where T : UnityEngine.Object
        {
            internal SoftReferenceableAssets.SoftReference<T> Reference;
            internal volatile bool Done;
            internal SoftReferenceableAssets.LoadResult Result;
            internal bool Leased;
            /// <summary>
            /// Real time since startup after which waiting throws TimeoutException.
            /// </summary>
            internal float Deadline;
            internal string Name = "";
        }

        private readonly IReadOnlyDictionary<string, string> _prefabIds;
        private readonly IReadOnlyDictionary<string, string> _materialIds;

        private readonly List<Slot<GameObject>> _slots = new List<Slot<GameObject>>();
        private readonly List<Slot<Material>> _materialSlots = new List<Slot<Material>>();
        /// <summary>
        /// Names that already have a slot, so repeated LoadSteps calls add no duplicate slots.
        /// </summary>
        private readonly HashSet<string> _requested = new HashSet<string>(StringComparer.Ordinal);
        private readonly HashSet<string> _requestedMaterials = new HashSet<string>(StringComparer.Ordinal);
        private readonly Dictionary<string, GameObject> _loaded = new Dictionary<string, GameObject>(StringComparer.Ordinal);
        private readonly Dictionary<string, Material> _loadedMaterials = new Dictionary<string, Material>(StringComparer.Ordinal);
        /// <summary>
        /// Name of the slot whose load began most recently; emptied when an asset is recorded and
        /// shown by Status.
        /// </summary>
        private string _waiting = "";

        internal RiftNativeAssetLease(
            IReadOnlyDictionary<string, string> prefabIds = null,
            IReadOnlyDictionary<string, string> materialIds = null)
        {
            // Null arguments fall back to the default id tables.
            _prefabIds = prefabIds ?? RiftNativeAssets.Ids;
            _materialIds = materialIds ?? RiftNativeAssets.MaterialIds;
        }

        /// <summary>
        /// For example, 3 recorded assets out of 5 slots while loading "x" gives "3 / 5 native
        /// dungeon sources; loading x".
        /// </summary>
        internal string Status => _loaded.Count + _loadedMaterials.Count + " / " +
            (_slots.Count + _materialSlots.Count) + " native dungeon sources" +
            (_waiting.Length > 0 ? "; loading " + _waiting : "");
        /// <summary>
        /// Returns null until that asset's record step has run.
        /// </summary>
        internal GameObject Resolve(string name) => _loaded.TryGetValue(name, out var value) ? value : null;
        internal Material ResolveMaterial(string name) => _loadedMaterials.TryGetValue(name, out var value) ? value : null;

        /// <summary>
        /// As an iterator, this does nothing, not even the disposed check, until the first
        /// MoveNext. Materials are started and awaited first. Prefabs are then started four at a
        /// time, and each group is awaited before the next group starts.
        /// </summary>
        internal IEnumerable<Action> LoadSteps(IEnumerable<string> required)
        {
            if (_disposed) throw new ObjectDisposedException(nameof(RiftNativeAssetLease));
            foreach (var name in required)
            {
                if (_requested.Contains(name)) continue;
                // A name missing from the table or with an unparsable id throws, leaving slots for
                // earlier names registered but not started.
                if (!_prefabIds.TryGetValue(name, out var raw) ||
                    !SoftReferenceableAssets.AssetID.TryParse(raw, out var id))
                    throw new InvalidOperationException("Invalid Rift native asset identity: " + name);
                _slots.Add(new Slot<GameObject>
                {
                    Name = name,
                    Reference = new SoftReferenceableAssets.SoftReference<GameObject>(id)
                });
                _requested.Add(name);
            }
            // Every material in the table is loaded, whatever the required names are.
            foreach (var pair in _materialIds)
            {
                // In headless mode no material slots are registered.
                if (ServerPresentation.Headless) break;
                if (_requestedMaterials.Contains(pair.Key)) continue;
                if (!SoftReferenceableAssets.AssetID.TryParse(pair.Value, out var id))
                    throw new InvalidOperationException("Invalid Rift native material identity: " + pair.Key);
                _materialSlots.Add(new Slot<Material>
                {
                    Name = pair.Key,
                    Reference = new SoftReferenceableAssets.SoftReference<Material>(id)
                });
                _requestedMaterials.Add(pair.Key);
            }
            foreach (var slot in _materialSlots)
                if (!slot.Leased) yield return () => BeginLoad(slot);
            foreach (var slot in _materialSlots)
                foreach (var step in LoadSlotSteps(slot, _loadedMaterials)) yield return step;
            // For example, 10 prefab slots form the groups 0–3, 4–7 and 8–9.
            for (var first = 0; first < _slots.Count; first += 4)
            {
                var end = Math.Min(first + 4, _slots.Count);
                for (var i = first; i < end; i++)
                {
                    var slot = _slots[i];
                    // A leased slot is already loading or loaded, so no start step is yielded for
                    // it; the loop-local slot gives each action its own target.
                    if (!slot.Leased) yield return () => BeginLoad(slot);
                }
                for (var i = first; i < end; i++)
                    foreach (var step in LoadSlotSteps(_slots[i], _loaded)) yield return step;
            }
        }

        private void BeginLoad<T>(Slot<T> slot) where T : UnityEngine.Object
        {
            if (_disposed) throw new ObjectDisposedException(nameof(RiftNativeAssetLease));
            if (slot.Leased) return;
            // Set before the validity check so that Status names a source that fails.
            _waiting = slot.Name;
            if (!slot.Reference.IsValid)
                throw new InvalidOperationException("Required native dungeon source unavailable: " + slot.Name);
            slot.Leased = true;
            // The 45-second limit is measured in real time, not scaled game time.
            slot.Deadline = Time.realtimeSinceStartup + 45f;
            // The callback sets Done only after storing Result, so a poll that sees Done also sees
            // the result.
            slot.Reference.LoadAsync((_, result) => { slot.Result = result; slot.Done = true; });
        }

        private IEnumerable<Action> LoadSlotSteps<T>(
            Slot<T> slot,
            Dictionary<string, T> loaded)
            where T : UnityEngine.Object
        {
            if (loaded.ContainsKey(slot.Name)) yield break;
            // Starts the load here if no earlier step has started it.
            if (!slot.Leased) yield return () => BeginLoad(slot);
            Action wait = () =>
            {
                if (_disposed) throw new ObjectDisposedException(nameof(RiftNativeAssetLease));
                if (Time.realtimeSinceStartup > slot.Deadline)
                    throw new TimeoutException("Native dungeon asset loading timed out: " + slot.Name);
            };
            while (!slot.Done) yield return wait;
            yield return () =>
            {
                if (_disposed) throw new ObjectDisposedException(nameof(RiftNativeAssetLease));
                // Either a non-Success result or a null asset counts as failure.
                if (slot.Result != SoftReferenceableAssets.LoadResult.Success || slot.Reference.Asset == null)
                    throw new InvalidOperationException("Native dungeon source failed: " + slot.Name);
                loaded[slot.Name] = slot.Reference.Asset;
                _waiting = "";
            };
        }

        /// <summary>
        /// Only leased slots are released, and Leased is cleared before Release, so a slot is never
        /// released twice.
        /// </summary>
        public void Dispose() => _disposal.Run(
            () => OwnedResourceCleanup.ReleaseAll(_slots, slot =>
            {
                if (!slot.Leased) return;
                slot.Leased = false;
                slot.Reference.Release();
            }),
            () => OwnedResourceCleanup.ReleaseAll(_materialSlots, slot =>
            {
                if (!slot.Leased) return;
                slot.Leased = false;
                slot.Reference.Release();
            }),
            () =>
            {
                // Once these are cleared, Resolve and ResolveMaterial return null.
                _loaded.Clear();
                _loadedMaterials.Clear();
                _requested.Clear();
                _requestedMaterials.Clear();
                _waiting = "";
            });
    }
}
