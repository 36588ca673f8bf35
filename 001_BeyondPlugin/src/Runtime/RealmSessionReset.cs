/*
 * Clears a shared realm over many frames, spending about one millisecond per Tick. It scans every
 * ZDOMan sector list and then every portal-object list, and queues each record that Classify does
 * not keep. Queued records are destroyed, or moved if they are graves. Scanning resumes only once
 * the queue is empty. A full pass that finds nothing sets Ready. Any other pass starts a fresh
 * scan. All work is skipped while any player stands inside SharedRealmWorld.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using Beyond.Core;
using Beyond.Plugin.World;
using HarmonyLib;
using UnityEngine;
using Debug = UnityEngine.Debug;
using Random = UnityEngine.Random;

namespace Beyond.Plugin.Runtime
{
    internal sealed class RealmSessionReset
    {
        /// <summary>
        /// Private ZDOMan storage, read through reflection. Sectors must hold a List&lt;ZDO&gt;[]
        /// or the first scan throws.
        /// </summary>
        private static readonly FieldInfo Sectors = AccessTools.Field(typeof(ZDOMan), "m_objectsBySector");
        private static readonly FieldInfo Portals = AccessTools.Field(typeof(ZDOMan), "m_portalObjects");
        /// <summary>
        /// Lists taken from the portal dictionary's values. They are scanned after all sector
        /// lists, as if appended to them.
        /// </summary>
        private readonly List<List<ZDO>> _outside = new List<List<ZDO>>();
        private readonly Queue<ZDOID> _pending = new Queue<ZDOID>();
        /// <summary>
        /// IDs whose destroy has already been issued. They stay queued until GetZDO returns null,
        /// so Actors counts each one once.
        /// </summary>
        private readonly HashSet<ZDOID> _destroying = new HashSet<ZDOID>();
        /// <summary>
        /// Container and grave flags, cached by prefab hash so each prefab is looked up once.
        /// </summary>
        private readonly Dictionary<int, (bool Container, bool Grave)> _kinds =
            new Dictionary<int, (bool, bool)>();
        private List<ZDO>[] _sectors;
        /// <summary>
        /// _sector indexes the sector lists first and then _outside. _item is the position inside
        /// the current list. _found counts records queued in the current pass.
        /// </summary>
        private int _sector, _item, _found, _blockedGraves;
        private bool _scanFinished;
        private bool _recordsMoved;
        public bool Ready { get; private set; }
        public string Status { get; private set; } = "Recovering retired realm…";
        public int Actors { get; private set; }
        public int Graves { get; private set; }

        public void Tick(Vector3 returnPoint, bool fallbackReady)
        {
            if (Ready || ZDOMan.instance == null) return;
            // One player inside the realm pauses the whole reset, including the queue.
            foreach (var player in Player.GetAllPlayers())
            {
                if (player != null && SharedRealmWorld.Contains(player.transform.position))
                {
                    Status = "Waiting for earlier visitors to return safely before realm retirement…";
                    return;
                }
            }
            Status = _blockedGraves > 0
                ? "Legacy graves preserved; waiting for a confirmed return landmark."
                : "Retiring shared realm · actors " + Actors + " · graves saved " + Graves;
            // Stopwatch.Frequency / 1000 is the number of ticks in one millisecond. It limits both
            // the queue loop and the scan loop.
            var spend = Stopwatch.GetTimestamp();
            if (_pending.Count > 0)
            {
                // Handles at most 16 queued records per call, and fewer if the millisecond runs
                // out.
                for (var seconds = 0;
                    seconds < 16 && _pending.Count > 0
                    && Stopwatch.GetTimestamp() - spend < Stopwatch.Frequency / 1000L;
                    seconds++)
                {
                    var id = _pending.Dequeue();
                    var z = ZDOMan.instance.GetZDO(id);
                    // The record is gone. Any pending destroy is done, so the ID is dropped and
                    // not requeued.
                    if (z == null) { _destroying.Remove(id); continue; }
                    var action = Classify(z);
                    // A record can change class between scan and handling. Kept records leave the
                    // queue.
                    if (action == RealmResetAction.Keep) { _destroying.Remove(id); continue; }
                    if (action == RealmResetAction.MoveGrave)
                    {
                        // A failed move is counted and not requeued. The next full pass finds the
                        // grave again and retries it.
                        if (TrialFloorReset.TryMoveGrave(z, returnPoint, fallbackReady))
                        {
                            Graves++;
                            _recordsMoved = true;
                        }
                        else
                        {
                            _blockedGraves++;
                            Status = "Legacy graves preserved; waiting for a confirmed return landmark.";
                        }
                        continue;
                    }
                    // Add returns false when the destroy was already issued. Then the record is
                    // only requeued, and Actors is not counted again.
                    if (_destroying.Add(id))
                    {
                        z.SetOwner(ZDOMan.GetSessionID());
                        var go = ZNetScene.instance.FindInstance(id);
                        if (go != null) ZNetScene.instance.Destroy(go);
                        else ZDOMan.instance.DestroyZDO(z);
                        Actors++;
                        _recordsMoved = true;
                    }
                    // Requeued until GetZDO stops finding it, which confirms the removal.
                    _pending.Enqueue(id);
                }
                // Scanning waits until every queued record has been settled.
                if (_pending.Count > 0) return;
                // Moves and destroys change the lists. The current list is therefore read again
                // from its start.
                if (_recordsMoved)
                {
                    _item = 0;
                    _recordsMoved = false;
                }
            }
            // A pass that found nothing ends the reset. Otherwise the scan restarts from sector 0.
            // For example, a pass with 3 finds needs at least one more pass that finds 0.
            if (_scanFinished)
            {
                if (_found == 0)
                {
                    Ready = true;
                    Status = "Legacy realm recovery complete";
                    _outside.Clear();
                    _sectors = null;
                    return;
                }
                _sector = _item = _found = 0;
                _blockedGraves = 0;
                _scanFinished = false;
            }
            if (_sectors == null)
            {
                _sectors = Sectors.GetValue(ZDOMan.instance) as List<ZDO>[]
                    ?? throw new InvalidOperationException("Unsupported realm reset storage.");
                if (Portals.GetValue(ZDOMan.instance) is System.Collections.IDictionary boundaries)
                    foreach (var value in boundaries.Values)
                        if (value is List<ZDO> objects) _outside.Add(objects);
            }
            var visited = 0;
            var sectors = 0;
            // Stops after 1024 records, 1024 list changes, 64 queued IDs or one millisecond,
            // whichever comes first.
            while (visited < 1024 && sectors < 1024 && _pending.Count < 64 && Stopwatch.GetTimestamp() - spend < Stopwatch.Frequency / 1000L)
            {
                // For example, with 10 sectors and 2 portal lists, indices 10 and 11 read
                // _outside[0] and _outside[1], and 12 ends the pass.
                if (_sector >= _sectors.Length + _outside.Count)
                {
                    _scanFinished = true;
                    return;
                }
                var sectorList = _sector < _sectors.Length ? _sectors[_sector] : _outside[_sector - _sectors.Length];
                if (sectorList == null || _item >= sectorList.Count)
                {
                    _sector++;
                    _item = 0;
                    sectors++;
                    continue;
                }
                var z = sectorList[_item++];
                visited++;
                if (z == null || !z.IsValid() || Classify(z) == RealmResetAction.Keep) continue;
                _pending.Enqueue(z.m_uid);
                _found++;
            }
        }

        /// <summary>
        /// Records that are neither realm-owned nor inside the realm are kept. Every other record
        /// gets its action from RealmResetRules, using cached container and grave flags.
        /// </summary>
        private RealmResetAction Classify(ZDO z)
        {
            var owned = SharedRealmCreatures.Owned(z)
                || ConclaveArmy.RealmRecord(z, ZNet.instance.GetWorldUID());
            var inPocket = SharedRealmWorld.Contains(z.GetPosition());
            if (!owned && !inPocket) return RealmResetAction.Keep;
            if (!_kinds.TryGetValue(z.GetPrefab(), out var kind))
            {
                var prefab = ZNetScene.instance.GetPrefab(z.GetPrefab());
                kind = (prefab?.GetComponent<Container>() != null,
                    prefab?.GetComponent<TombStone>() != null);
                _kinds[z.GetPrefab()] = kind;
            }
            return RealmResetRules.RetirementAction(owned, inPocket, kind.Container, kind.Grave);
        }
    }
}
