/*
 * Finds and removes networked objects that trial runs leave behind once those runs are no longer
 * live, on the server only and a little per call. On the first server tick it reads ZDOMan's
 * sector lists and portal-object lists by reflection. It then walks them as one sequence of lists
 * within a per-call budget and queues whatever Orphan accepts. Queued objects are destroyed in
 * batches only between lists and rechecked until they are gone. Tick returns true once the walk
 * has ended and the queue is empty.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using Beyond.Plugin.Integration;
using HarmonyLib;
using UnityEngine;

namespace Beyond.Plugin.World;

internal sealed class TrialEnemyRecovery
{
    /// <summary>
    /// Both fields are resolved once, and a missing one throws during type initialization, so an
    /// unexpected ZDOMan layout fails before any scan.
    /// </summary>
    private static readonly FieldInfo Sectors = AccessTools.Field(typeof(ZDOMan), "m_objectsBySector")
        ?? throw new MissingFieldException("ZDOMan.m_objectsBySector");
    private static readonly FieldInfo Portals = AccessTools.Field(typeof(ZDOMan), "m_portalObjects")
        ?? throw new MissingFieldException("ZDOMan.m_portalObjects");
    private readonly Func<string, bool> _isLiveRun;
    /// <summary>
    /// Holds the portal dictionary's list values as they were on the first server tick.
    /// </summary>
    private readonly List<List<ZDO>> _portals = new();
    /// <summary>
    /// Ids awaiting destruction; each is re-enqueued after a destroy attempt until it no longer
    /// resolves or no longer counts as orphaned.
    /// </summary>
    private readonly Queue<ZDOID> _destroying = new();
    private List<ZDO>[] _sectors;
    /// <summary>
    /// _sector counts the sector lists first and the portal lists after them; _item is the position
    /// inside the current list.
    /// </summary>
    private int _sector;
    private int _item;
    private bool _finished;

    public TrialEnemyRecovery(Func<string, bool> isLiveRun) => _isLiveRun = isLiveRun;

    public bool Tick()
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null) return false;
        if (_sectors == null)
        {
            _sectors = Sectors.GetValue(ZDOMan.instance) as List<ZDO>[]
                ?? throw new InvalidOperationException("Unsupported native ZDO sector storage.");
            if (Portals.GetValue(ZDOMan.instance) is System.Collections.IDictionary portals)
                foreach (var value in portals.Values)
                    if (value is List<ZDO> list)
                        _portals.Add(list);
        }
        // Destruction runs only while _item is 0, that is between lists, so no partly walked list
        // is held during it; at most 16 ids are handled per call.
        if (_destroying.Count > 0 && _item == 0)
        {
            for (var i = Math.Min(16, _destroying.Count); i-- > 0;)
            {
                var id = _destroying.Dequeue();
                var zdo = ZDOMan.instance.GetZDO(id);
                if (zdo != null && Orphan(zdo))
                {
                    zdo.SetOwner(ZDOMan.GetSessionID());
                    var instance = ZNetScene.instance.FindInstance(id);
                    if (instance != null) ZNetScene.instance.Destroy(instance);
                    else ZDOMan.instance.DestroyZDO(zdo);
                    // The id is kept queued so a later batch confirms removal; GetZDO returning
                    // null or Orphan returning false drops it.
                    _destroying.Enqueue(id);
                }
            }
            return false;
        }
        if (_finished) return true;
        var began = Stopwatch.GetTimestamp();
        var visited = 0;
        var scanned = 0;
        // The per-call budget is 1024 objects, 4096 lists, or Frequency / 500 timestamp ticks,
        // which is 2 ms.
        while (visited < 1024 && scanned < 4096 &&
            Stopwatch.GetTimestamp() - began < Stopwatch.Frequency / 500)
        {
            // With 10000 sector lists and 3 portal lists, _sector 10003 ends the walk; if destroys
            // are still pending, later calls drain them before true is returned.
            if (_sector >= _sectors.Length + _portals.Count) { _finished = true; _item = 0; return _destroying.Count == 0; }
            var list = _sector < _sectors.Length ? _sectors[_sector] : _portals[_sector - _sectors.Length];
            // Ending a list while destroys are pending returns at once, so the next call takes the
            // destruction branch.
            if (list == null || _item >= list.Count) { _sector++; _item = 0; scanned++; if (_destroying.Count > 0) return false; continue; }
            var zdo = list[_item++]; visited++;
            if (Orphan(zdo)) _destroying.Enqueue(zdo.m_uid);
        }
        return false;
    }

    /// <summary>
    /// The first matching category decides the result, and a shared realm creature with a non-empty
    /// realm value is always kept, whatever its run.
    /// </summary>
    private bool Orphan(ZDO zdo)
    {
        if (zdo == null || !zdo.IsValid()) return false;
        if (QuestRescueNpc.Owned(zdo))
            return !_isLiveRun(zdo.GetString("mellarel.beyond.run", ""));
        if (RiftCarrierWing.IsGroup(zdo))
            return !_isLiveRun(zdo.GetString("mellarel.beyond.rift.run", ""));
        if (SharedRealmCreatures.Is(zdo.GetPrefab()) && zdo.GetString("mellarel.beyond.realm", "").Length > 0) return false;
        if (PovAdapter.IsManagedCreature(zdo))
            return !_isLiveRun(zdo.GetString("mellarel.beyond.run", ""));
        // Other objects count only if they carry a non-live effect run id, their loaded prefab has
        // the plugin projectile prefix, and that prefab has a Projectile component.
        var run = zdo.GetString("mellarel.beyond.effectRun", "");
        if (run.Length == 0 || _isLiveRun(run)) return false;
        var prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
        return prefab != null && prefab.name.StartsWith("mellarel.beyond.projectile.", StringComparison.Ordinal) &&
            prefab.GetComponent<Projectile>() != null;
    }
}
