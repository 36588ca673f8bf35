using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using Beyond.Plugin.Integration;
using Beyond.Plugin.Runtime;

namespace Beyond.Plugin.World;

// Removes leftover visitor loot/graves from the shared trader zone, but only while
// no player is there. Native structures are intentionally preserved.
internal sealed class SharedTraderHubReset
{
    private readonly Queue<ZDOID> _pending = new();
    private readonly HashSet<ZDOID> _queued = new();
    private readonly HashSet<ZDOID> _destroying = new();
    private readonly Dictionary<int, int> _kinds = new();
    private readonly List<string> _preservedStructures = new();
    private int _sector;
    private bool _clean, _rescan;
    // Each field has one writer on the main thread. Private plugin diagnostics may
    // read this bounded snapshot, but cleanup, redelivery, and recovery decisions stay here.
    internal string DiagnosticStatus =>
        "clean=" + _clean + "; admission=" + AdmissionReady + "; occupied=" + _occupiedAtLastTick +
        "; sector=" + _sector + "/9; secondPass=" + _rescan + "; pending=" + _pending.Count +
        "; destroying=" + _destroying.Count + "; lastUnknownPrefab=" + _lastUnknownPrefab +
        "; lastUnknownPosition=" + _lastUnknownPosition + "; blocked=" +
        EntryDiagnosticText.Clean(BlockedReason) + "; preservedStructures(last scan, up to 8)=[" +
        string.Join(" | ", _preservedStructures) + "]";

    internal bool Clean => _clean;
    internal void MarkUsed() => _clean = false;
    private void Enqueue(ZDOID id) { if (_queued.Add(id)) _pending.Enqueue(id); }
    // Only a zone that has passed two complete scans may admit a client.
    internal string BlockedReason { get; private set; } = "";
    internal bool AdmissionReady { get; private set; }
    private bool _occupiedAtLastTick;
    private int _lastUnknownPrefab;
    private Vector3 _lastUnknownPosition;
    /// <summary>
    /// Returns true only while the zone is clean. Scans the 3x3 zones around the center one per
    /// tick, then drains the queue, then scans a second time before admitting anyone.
    /// </summary>
    internal bool Tick(Func<bool> occupied, Vector3 fallback, bool fallbackReady = true)
    {
        BlockedReason = "";
        _occupiedAtLastTick = occupied();
        if (Pov6IslandServices.RecoveryBlocksCleanup(out var recoveryBlocked))
        {
            BlockedReason = recoveryBlocked;
            _clean = false;
            _sector = 0;
            _rescan = false;
            return false;
        }
        // Any occupant restarts the whole process, since players may drop new loot mid-scan.
        if (_occupiedAtLastTick) { _clean = false; _sector = 0; _rescan = false; return false; }
        if (_clean) return true;
        AdmissionReady = false;
        if (_sector < 9)
        {
            if (_sector == 0) _preservedStructures.Clear();
            var core = ZoneSystem.GetZone(SharedTraderHubSpace.Center);
            // Sector 0 to 8 maps to zone offsets -1..1, so sector 5 is (+1, 0).
            var zone = new Vector2s((short)(core.x + _sector % 3 - 1), (short)(core.y + _sector / 3 - 1));
            var found = new List<ZDO>();
            ZDOMan.instance.FindSectorObjects(zone, new SimulationDistance(0, 0), found, null);
            _sector++;
            foreach (var z in found)
                // Point objects have no volumetric intersection: the deadzone and safe
                // ring padding may both harmlessly examine the same point.
                if (z != null && SharedTraderHubSpace.Contains(z.GetPosition()))
                {
                    int kind = ContentKind(z);
                    // Up to 8 preserved native structures are recorded for diagnostics only; they
                    // are never queued.
                    if (kind == 0 && _preservedStructures.Count < 8)
                    {
                        var prefab = ZNetScene.instance.GetPrefab(z.GetPrefab());
                        if (prefab != null && (prefab.GetComponent<Piece>() != null ||
                            prefab.GetComponent<Container>() != null || prefab.GetComponent<CraftingStation>() != null))
                            _preservedStructures.Add("native=" + z.m_uid + "; prefab=" +
                                EntryDiagnosticText.Clean(prefab.name) + "; prefabHash=" +
                                z.GetPrefab() + "; position=" + z.GetPosition().ToString("F2"));
                    }
                    // A shared transient must outlive its only live instance, including a handoff.
                    // Requeue visitor content until ordinary ZNet/ZDO liveness proves its
                    // floor container has no active volatile state; graves still move.
                    if (kind < 0) { _lastUnknownPrefab = z.GetPrefab(); _lastUnknownPosition = z.GetPosition(); }
                    if (kind != 0) Enqueue(z.m_uid);
                }
            return false;
        }
        var stopwatch = Stopwatch.StartNew();
        // Handles at most 8 items per tick and stops early once 0.5 ms have passed.
        for (int inspected = 0; inspected < 8 && _pending.Count > 0; inspected++)
        {
            if (occupied()) return false;
            var id = _pending.Dequeue(); _queued.Remove(id);
            var z = ZDOMan.instance.GetZDO(id);
            // A missing object or one outside the space needs no further work.
            if (z == null || !z.IsValid() || !SharedTraderHubSpace.Contains(z.GetPosition())) { _destroying.Remove(id); continue; }
            int content = ContentKind(z);
            if (content < 0)
            {
                _lastUnknownPrefab = z.GetPrefab(); _lastUnknownPosition = z.GetPosition();
                BlockedReason = "Unresolved refuge content needs recovery review.";
                Enqueue(id);
                continue;
            }
            if (content == 2)
            {
                if (!TrialFloorReset.TryMoveGrave(z, fallback, fallbackReady))
                {
                    BlockedReason = "A refuge grave needs a confirmed return landmark.";
                    Enqueue(id);
                }
                // Native containerless tombstones still have physics. Placing one inside
                // the support barrier is not enough; the complete vessel must be outside.
                else if (SharedTraderHubSpace.Contains(z.GetPosition()))
                {
                    BlockedReason = "A refuge grave's safe relocation remains unresolved.";
                    Enqueue(id);
                }
            }
            else if (content == 1 || content == 3)
            {
                // ZNet.Destroy ignores guarded ZDOs. Claim transient content first,
                // but never relocate native or persistent floor possessions.
                if (_destroying.Add(id))
                {
                    z.SetOwner(ZDOMan.GetSessionID());
                    var instance = ZNetScene.instance.FindInstance(id);
                    if (instance != null) ZNetScene.instance.Destroy(instance);
                    else ZDOMan.instance.DestroyZDO(z);
                }
                // Destroyed items are queued again until their ZDO is gone, which confirms the
                // destroy took effect.
                Enqueue(id);
            }
            if (stopwatch.Elapsed.TotalMilliseconds >= 0.5) break;
        }
        if (_pending.Count > 0) return false;
        // A second full scan catches content that appeared during the first pass.
        if (!_rescan) { _rescan = true; _sector = 0; return false; }
        _clean = true; AdmissionReady = true; _rescan = false; _sector = 0;
        _lastUnknownPrefab = 0; _lastUnknownPosition = default;
        return true;
    }
    /// <summary>
    /// Kinds: -1 unknown prefab, 0 preserved, 1 loose item, 2 grave, 3 summon in the hub.
    /// </summary>
    private int ContentKind(ZDO zdo)
    {
        int kind = Kind(zdo.GetPrefab());
        return kind == 0 && PovSummonCleanup.InHub(zdo) ? 3 : kind;
    }
    private int Kind(int hash)
    {
        if (_kinds.TryGetValue(hash, out var cached)) return cached;
        var prefab = ZNetScene.instance.GetPrefab(hash);
        // Unknown prefabs are not cached, so they are looked up again once a prefab can be found.
        if (prefab == null) return -1;
        int kind = prefab.GetComponent<TombStone>() != null ? 2 :
            (prefab.GetComponent<ItemDrop>() != null && prefab.GetComponent<Container>() == null) ? 1 : 0;
        _kinds.Add(hash, kind);
        return kind;
    }
}
