/*
 * Clears dropped items and tagged summons and moves graves out of each slot-and-floor area so the
 * area can be reused. Prepare either reports an area clean or leaves a Job holding the ids found
 * there. Tick then works through the jobs round-robin, settling one id per job visit. Work pauses
 * while any player is inside an area and restarts with a fresh capture once they leave.
 * BlockedReason reports the first blocked job.
 */
using System;
using System.Collections.Generic;
using Beyond.Core;
using Beyond.Plugin.Integration;
using UnityEngine;

namespace Beyond.Plugin.World;

internal sealed class TrialFloorReset
{
    /// <summary>
    /// Holds the state of one area: the arena and shop anchors define it, Pending holds ids still
    /// to settle, and Destroying records ids already sent for destruction.
    /// </summary>
    private sealed class Job
    {
        public Vector3 Arena, Shop, ReturnPoint;
        public bool FallbackReady, RescanAfterOccupancy;
        public float NextPropertyCheck;
        public int Floor, Slot;
        public readonly Queue<ZDOID> Pending = new();
        public readonly HashSet<ZDOID> Destroying = new();
        public string BlockedReason = "";
    }
    /// <summary>
    /// Both arrays are indexed by Index(slot, floor); their 84 entries take floor * 4 + slot values
    /// from 0 to 83.
    /// </summary>
    private readonly Job[] _jobs = new Job[7 * 4 * 3];
    /// <summary>
    /// True when the area is known to be free of reset content; MarkUsed clears the flag so the
    /// next Prepare scans again.
    /// </summary>
    private readonly bool[] _clean = new bool[7 * 4 * 3];
    /// <summary>
    /// Caches content kind by prefab hash; unresolved prefabs (-1) are not stored and are looked up
    /// again.
    /// </summary>
    private readonly Dictionary<int, int> _kinds = new();
    private int _cursor;

    public string BlockedReason
    {
        get
        {
            foreach (var job in _jobs) if (job != null && job.BlockedReason.Length > 0) return job.BlockedReason;
            return "";
        }
    }
    /// <summary>
    /// Example: slot 2, floor 5 gives 5 * 4 + 2 = 22.
    /// </summary>
    private static int Index(int slot, int floor) => floor * 4 + slot;

    public void MarkUsed(int slot, int floor) => _clean[Index(slot, floor)] = false;

    public bool Prepare(int slot, int floor, Vector3 arena, Vector3 shop, Vector3 returnPoint, bool fallbackReady = true)
    {
        var index = Index(slot, floor);
        if (_clean[index]) return true;
        // A job in progress is not restarted, and only its return point and fallback flag change;
        // fallback becoming ready clears the stored reason so graves can retry.
        if (_jobs[index] is { } existing)
        {
            var fallback = fallbackReady && !existing.FallbackReady;
            existing.ReturnPoint = returnPoint;
            existing.FallbackReady = fallbackReady;
            if (fallback) existing.BlockedReason = "";
            return false;
        }
        var job = new Job { Arena = arena, Shop = shop, ReturnPoint = returnPoint,
            FallbackReady = fallbackReady, Floor = floor, Slot = slot };
        // With a player present, the job is stored without a capture and scanned later by Tick.
        if (PhysicalPlayer(job))
        {
            job.RescanAfterOccupancy = true;
            job.BlockedReason = "Waiting for players to leave the floor before reset.";
            _jobs[index] = job;
            return false;
        }
        Capture(job);
        // When nothing is found, the area is marked clean and no job is kept.
        if (job.Pending.Count == 0) { _clean[index] = true; return true; }
        _jobs[index] = job;
        return false;
    }

    public void Tick()
    {
        // Each call advances the persistent cursor by up to 32 of the 84 entries.
        const int bundle = 32;
        for (var step = 0; step < bundle; step++)
        {
            var index = _cursor;
            _cursor = (_cursor + 1) % _jobs.Length;
            var job = _jobs[index];
            if (job == null) continue;
            if (PhysicalPlayer(job))
            {
                job.RescanAfterOccupancy = true;
                job.BlockedReason = "Waiting for players to leave the floor before reset.";
                continue;
            }
            // Only the occupancy message is cleared here; other reasons stay until replaced.
            if (job.BlockedReason == "Waiting for players to leave the floor before reset.")
                job.BlockedReason = "";
            // NextPropertyCheck holds a job back for one second after unknown content is found.
            if (Time.realtimeSinceStartup < job.NextPropertyCheck) continue;
            if (job.Pending.Count == 0)
            {
                // Once the queue drains, an area that was occupied is captured again, so content
                // added meanwhile is picked up; that capture ends the call.
                if (job.RescanAfterOccupancy)
                {
                    Capture(job);
                    job.RescanAfterOccupancy = false;
                    return;
                }
                _jobs[index] = null;
                _clean[index] = true;
                continue;
            }
            var id = job.Pending.Dequeue();
            var zdo = ZDOMan.instance.GetZDO(id);
            // Ids that no longer resolve or have left the area are finished, which is how
            // destroyed items leave the queue.
            if (zdo == null) { job.Destroying.Remove(id); continue; }
            if (!InInstance(zdo.GetPosition(), job)) { job.Destroying.Remove(id); continue; }
            var kind = ContentKind(zdo, job);
            if (kind < 0)
            {
                job.BlockedReason = "Unknown floor content is retained for recovery.";
                job.NextPropertyCheck = Time.realtimeSinceStartup + 1f;
                job.Pending.Enqueue(id);
                continue;
            }
            // Graves are moved, not destroyed, and stay queued while no destination is allowed or
            // the destination is still inside the area.
            if (kind == 2)
            {
                if (!TryMoveGrave(zdo, job.ReturnPoint, job.FallbackReady))
                    job.BlockedReason = "An interior grave needs a confirmed return landmark.";
                else if (InInstance(zdo.GetPosition(), job))
                    job.BlockedReason = "An interior grave's safe relocation remains unresolved.";
                else continue;
                job.Pending.Enqueue(id);
                continue;
            }
            if (kind is 1 or 3)
            {
                // Destroying.Add is true only on the first visit, so destruction is issued once
                // and later visits wait for GetZDO to return null.
                if (job.Destroying.Add(id))
                {
                    var instance = ZNetScene.instance.FindInstance(id);
                    zdo.SetOwner(ZDOMan.GetSessionID());
                    if (instance != null) ZNetScene.instance.Destroy(instance);
                    else ZDOMan.instance.DestroyZDO(zdo);
                }
                job.Pending.Enqueue(id);
                continue;
            }
        }
    }

    /// <summary>
    /// Keeps valid objects near the arena's zone that lie inside the area and whose kind is not 0;
    /// unknown prefabs (-1) are kept so Tick blocks on them.
    /// </summary>
    private void Capture(Job job)
    {
        var candidates = new List<ZDO>();
        ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(job.Arena),
            new SimulationDistance(2, 0, true), candidates, null);
        foreach (var zdo in candidates)
        {
            if (zdo != null && zdo.IsValid() && InInstance(zdo.GetPosition(), job) && ContentKind(zdo, job) != 0)
                job.Pending.Enqueue(zdo.m_uid);
        }
    }

    private int ContentKind(ZDO zdo, Job job)
    {
        var kind = Kind(zdo.GetPrefab());
        // Kind 3 marks an object that is otherwise kind 0 but that PovSummonCleanup ties to this
        // slot and floor.
        return kind == 0 && PovSummonCleanup.Numbered(zdo, job.Slot, job.Floor) ? 3 : kind;
    }

    private int Kind(int prefab)
    {
        if (_kinds.TryGetValue(prefab, out var known)) return known;
        var instance = ZNetScene.instance.GetPrefab(prefab);
        if (instance == null)
        {
            return -1;
        }
        // Tombstones are kind 2, item drops that are not also containers are kind 1, and
        // everything else is kind 0.
        var kind = instance.GetComponent<TombStone>() != null ? 2 :
            instance.GetComponent<ItemDrop>() != null && instance.GetComponent<Container>() == null ? 1 : 0;
        _kinds[prefab] = kind;
        return kind;
    }

    private static bool OnFloor(Vector3 position, Vector3 arena, int floor)
    {
        // Heights may differ by up to 40. Floor 0 and below use a 60-unit circle, higher floors a
        // 120 by 230 rectangle; offset x 50, z 40 is outside on floor 0 (4100 > 3600) but inside
        // on floor 1.
        if (Math.Abs(position.y - arena.y) > 40f) return false;
        if (floor <= 0)
            return new Vector2(position.x - arena.x, position.z - arena.z).sqrMagnitude <= 60f * 60f;
        return Math.Abs(position.x - arena.x) <= 60f && Math.Abs(position.z - arena.z) <= 115f;
    }

    private static bool InInstance(Vector3 position, Job job) =>
        OnFloor(position, job.Arena, job.Floor) ||
        ShopFootprint.Contains(
            position.x - job.Shop.x, position.y - job.Shop.y, position.z - job.Shop.z);

    /// <summary>
    /// Checks players loaded here, then each ready peer by its character ZDO position or, without
    /// one, its reference position.
    /// </summary>
    private static bool PhysicalPlayer(Job job)
    {
        foreach (var player in Player.GetAllPlayers())
            if (player != null && InInstance(player.transform.position, job)) return true;
        if (ZNet.instance != null)
        {
            foreach (var peer in ZNet.instance.GetPeers())
            {
                if (!peer.IsReady()) continue;
                var player = ZDOMan.instance.GetZDO(peer.m_characterID);
                if (InInstance(player?.GetPosition() ?? peer.m_refPos, job)) return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Calls TryMoveGrave with fallback allowed and discards the result.
    /// </summary>
    internal static void MoveGrave(ZDO zdo, Vector3 destination) =>
        TryMoveGrave(zdo, destination, true);

    internal static bool TryMoveGrave(ZDO zdo, Vector3 destination, bool fallbackReady = true)
    {
        // A personal return destination replaces the given one; without it, the given destination
        // is used only if fallbackReady.
        if (BeyondTombstonePatch.TryPersonalReturnDestination(zdo, out var chosen))
            destination = chosen;
        else if (!fallbackReady) return false;
        // Ownership is claimed, any loaded instance and its rigidbody are moved with velocity
        // zeroed, and the ZDO position and spawn point are set to match.
        zdo.SetOwner(ZDOMan.GetSessionID());
        var instance = ZNetScene.instance.FindInstance(zdo.m_uid);
        if (instance != null)
        {
            instance.transform.position = destination;
            var body = instance.GetComponent<Rigidbody>();
            if (body != null) { body.position = destination; body.linearVelocity = Vector3.zero; }
        }
        zdo.SetPosition(destination);
        zdo.Set(ZDOVars.s_spawnPoint, destination);
        return true;
    }
}
