using System;
using System.Collections.Generic;
using System.Diagnostics;
using Beyond.Core;
using Beyond.Plugin.Runtime;
using UnityEngine;

namespace Beyond.Plugin.World
{
    /// <summary>Bounded cleanup for stale/restored content in the permanent refuge.</summary>
    internal sealed class SharedTraderHubReset
    {
        private int _sector;
        private bool _clean;
        private bool _rescan;
        private bool _occupiedAtLastTick;
        private int _lastUnknownPrefab;
        private Vector3 _lastUnknownPosition;
        internal string DiagnosticStatus
        {
            get
            {
                return "clean=" + _clean + "; admission=" + AdmissionReady +
                    "; occupied=" + _occupiedAtLastTick +
                    "; sector=" + _sector + "/9; secondPass=" + _rescan +
                    "; pending=" + _pending.Count + "; destroying=" + _destroying.Count +
                    "; lastUnknownPrefab=" + _lastUnknownPrefab +
                    "; lastUnknownPosition=" + _lastUnknownPosition +
                    "; blocked=" + EntryDiagnosticText.Clean(BlockedReason);
            }
        }
        internal bool Clean { get { return _clean; } }
        internal bool AdmissionReady { get; private set; }
        internal void MarkUsed() { _clean = false; }
        /// <summary>
        /// The queued set keeps each id in the pending queue at most once.
        /// </summary>
        private void Enqueue(ZDOID id) { if (_queued.Add(id)) _pending.Enqueue(id); }

        internal bool Tick(Func<bool> occupied, Vector3 fallback, bool fallbackReady = true)
        {
            BlockedReason = "";
            _occupiedAtLastTick = occupied();
            string pov;
            if (Integration.Pov6IslandServices.RecoveryBlocksCleanup(out pov))
            {
                // A terminal POV ruin/path retains its row so restart can retry
                // without offline edits; latch occupancy so exit admission waits
                // for that retry instead of claiming a clean hub.
                BlockedReason = pov;
                _clean = false;
                _sector = 0;
                _rescan = false;
                return false;
            }
            // Any occupancy restarts the full nine-sector scan, since new drops may appear while
            // someone is present.
            if (_occupiedAtLastTick)
            {
                // New garbage may have spawned while someone stood here.
                _clean = false;
                _sector = 0;
                _rescan = false;
                return false;
            }
            if (_clean) return true;
            AdmissionReady = false;
            // One of the 3 by 3 zones around the hub centre is scanned per tick; sector 4 is the
            // centre zone.
            if (_sector < 9)
            {
                Vector2s origin = ZoneSystem.GetZone(SharedTraderHubSpace.Center);
                Vector2s sector = new Vector2s(
                    (short)(origin.x + _sector % 3 - 1),
                    (short)(origin.y + _sector / 3 - 1));
                List<ZDO> found = new List<ZDO>();
                // Zero distance times still asks every ZDO owner for persisted
                // objects. A nonzero range would make an unloaded contraption or
                // archived grave load through this same "unobserved" scan.
                ZDOMan.instance.FindSectorObjects(sector,
                    new SimulationDistance(0, 0, false), found, null);
                _sector++;
                foreach (ZDO zdo in found)
                    if (zdo != null && SharedTraderHubSpace.Contains(zdo.GetPosition()))
                    {
                        int observedKind = ContentKind(zdo);
                        if (observedKind < 0)
                        {
                            _lastUnknownPrefab = zdo.GetPrefab();
                            _lastUnknownPosition = zdo.GetPosition();
                        }
                        if (observedKind != 0) Enqueue(zdo.m_uid);
                    }
                return false;
            }
            long start = Stopwatch.GetTimestamp();
            // At most 8 items per tick, and the loop also stops after about 0.5 ms.
            for (int count = 0; count < 8 &&
                _pending.Count > 0; count++)
            {
                // Destructive work is a brief explicit edit, not a persistent user title.
                if (occupied()) return false;
                ZDOID id = _pending.Dequeue();
                _queued.Remove(id);
                ZDO zdo = ZDOMan.instance.GetZDO(id);
                if (zdo == null || !zdo.IsValid() || !SharedTraderHubSpace.Contains(zdo.GetPosition()))
                { _destroying.Remove(id); continue; }
                int kind = ContentKind(zdo);
                if (kind < 0)
                {
                    // Unknown prefabs are evidence, not garbage: keep the hub blocked.
                    _lastUnknownPrefab = zdo.GetPrefab();
                    _lastUnknownPosition = zdo.GetPosition();
                    BlockedReason = "Unresolved refuge content needs recovery review.";
                    // Unknown content is requeued, so the pending queue never empties and the hub
                    // is never marked clean while it remains.
                    Enqueue(id);
                    continue;
                }
                if (kind == 2)
                {
                    // Graves are the one hub loss path. Move the whole tombstone to a
                    // fully owned/confirmed landmark rather than retrying while occupied.
                    if (!TrialFloorReset.TryMoveGrave(zdo, fallback, fallbackReady))
                    {
                        BlockedReason = "A refuge grave needs a confirmed return landmark.";
                        Enqueue(id);
                    }
                    else if (SharedTraderHubSpace.Contains(zdo.GetPosition()))
                    {
                        BlockedReason = "A refuge grave's safe relocation remains unresolved.";
                        Enqueue(id);
                    }
                }
                else if (kind == 1 || kind == 3)
                {
                    // Loose drops and summon residue are removed, never containers or structures.
                    if (_destroying.Add(id))
                    {
                        zdo.SetOwner(ZDOMan.GetSessionID());
                        GameObject instance = ZNetScene.instance.FindInstance(id);
                        if (instance != null) ZNetScene.instance.Destroy(instance);
                        else ZDOMan.instance.DestroyZDO(zdo);
                    }
                    Enqueue(id);
                }
                if ((Stopwatch.GetTimestamp() - start) * 1000.0 / Stopwatch.Frequency >= 0.5) break;
            }
            if (_pending.Count > 0) return false;
            // A drained queue triggers one more full scan; only a second empty pass marks the hub
            // clean.
            if (!_rescan)
            {
                _rescan = true;
                _sector = 0;
                return false;
            }
            _clean = true;
            AdmissionReady = true;
            _rescan = false;
            _sector = 0;
            _lastUnknownPrefab = 0;
            _lastUnknownPosition = Vector3.zero;
            return true;
        }

        private int ContentKind(ZDO zdo)
        {
            // Prefab kinds: -1 unknown, 0 keep, 1 loose drop, 2 grave, 3 summon residue.
            int kind = Kind(zdo.GetPrefab());
            if (kind != 0) return kind;
            // The hub reservation is deliberately not creature-catalogue-owned.
            // Its own verified marker identifies a residue it just admitted as a
            // summon contraption without exposing an arbitrary boss to validation.
            return Integration.PovSummonCleanup.InHub(zdo)
                ? 3
                : 0;
        }

        private int Kind(int hash)
        {
            int kind;
            if (_kinds.TryGetValue(hash, out kind)) return kind;
            GameObject prefab = ZNetScene.instance.GetPrefab(hash);
            // Unknown prefabs are not cached, so they are looked up again on later calls.
            if (prefab == null) return -1;
            // Graves must not look like junk: they own connected inventory.
            kind = prefab.GetComponent<TombStone>() != null
                ? 2
                : prefab.GetComponent<ItemDrop>() != null && prefab.GetComponent<Container>() == null
                    ? 1 : 0;
            _kinds.Add(hash, kind);
            return kind;
        }

        private readonly Queue<ZDOID> _pending = new Queue<ZDOID>();
        private readonly HashSet<ZDOID> _queued = new HashSet<ZDOID>();
        private readonly HashSet<ZDOID> _destroying = new HashSet<ZDOID>();
        private readonly Dictionary<int, int> _kinds = new Dictionary<int, int>();
        internal string BlockedReason { get; private set; } = "";
    }
}
