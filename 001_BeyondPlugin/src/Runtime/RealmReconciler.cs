/*
 * Reads every native ZDO in small time-limited batches to find realm-owned creatures, then checks
 * each saved journal slot against what it found before setting Ready. Tick is called again and
 * again. On its first call it uses reflection to grab the manager's sector arrays and portal
 * lists, and later calls continue from a cursor kept between calls. Every valid object it reads is
 * also passed to the loot budget. When the cursor runs past the last list, Finish sorts out each
 * slot, quarantines any that conflict, saves the journal and releases the gathered state.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using Beyond.Core;
using Beyond.Plugin.World;
using HarmonyLib;

namespace Beyond.Plugin.Runtime;

internal sealed class RealmReconciler
{
    private static readonly FieldInfo Sectors = AccessTools.Field(typeof(ZDOMan), "m_objectsBySector");
    private static readonly FieldInfo Portals = AccessTools.Field(typeof(ZDOMan), "m_portalObjects");
    private readonly SharedRealmJournal _journal;
    private readonly int _delay;
    private readonly RealmLootBudget _loot;
    private List<ZDO>[] _sectors;
    private readonly List<List<ZDO>> _lists = new();
    /// <summary>
    /// This is the cursor kept between Tick calls. _sector counts through the sector arrays first
    /// and then carries on into _lists, and _item is the position inside the current list.
    /// </summary>
    private int _sector, _item;
    /// <summary>
    /// Holds the candidate records for slots 0 to 7, up to three per slot, since two or more
    /// already make a slot ambiguous.
    /// </summary>
    private readonly Dictionary<int, List<ZDO>> _found = new();
    /// <summary>
    /// Stops an object from being counted twice when it appears in both a sector list and a portal
    /// list.
    /// </summary>
    private readonly HashSet<ZDOID> _seen = new();

    public bool Ready { get; private set; }
    public bool AmbiguousSurvivors { get; private set; }

    public RealmReconciler(SharedRealmJournal journal, int delay, RealmLootBudget loot)
    {
        _journal = journal;
        _delay = delay;
        _loot = loot;
    }

    public void Tick()
    {
        if (Ready || ZDOMan.instance == null)
            return;
        if (_sectors == null)
        {
            // If the field is missing or has an unexpected type, this throws rather than scanning
            // nothing. Scanning nothing would make every live slot look like its record had
            // vanished.
            _sectors = Sectors?.GetValue(ZDOMan.instance) as List<ZDO>[] ??
                throw new System.InvalidOperationException("Unsupported realm ZDO storage.");
            if (Portals?.GetValue(ZDOMan.instance) is System.Collections.IDictionary portals)
                foreach (var value in portals.Values)
                    if (value is List<ZDO> list)
                        _lists.Add(list);
        }
        var budget = 1024;
        var lists = 0;
        var watch = Stopwatch.GetTimestamp();
        var limit = Stopwatch.Frequency / 1000;
        // Each call stops after 1024 objects, 1024 list advances, or about one millisecond
        // (Frequency/1000 timestamp ticks), whichever comes first.
        while (budget > 0 && lists < 1024 && Stopwatch.GetTimestamp() - watch < limit)
        {
            // For example, with 10 sectors and 2 portal lists, _sector 11 reads _lists[1] and
            // _sector 12 finishes.
            if (_sector >= _sectors.Length + _lists.Count)
            {
                Finish();
                return;
            }
            var current = _sector < _sectors.Length ? _sectors[_sector] :
                _lists[_sector - _sectors.Length];
            if (current == null || _item >= current.Count)
            {
                _sector++;
                _item = 0;
                lists++;
                continue;
            }
            var zdo = current[_item++];
            budget--;
            if (zdo == null || !zdo.IsValid())
                continue;
            // The loot budget sees every valid object, including ones this reconciler does not
            // own.
            _loot.Observe(zdo);
            if (!SharedRealmCreatures.Owned(zdo) || !_seen.Add(zdo.m_uid))
                continue;
            var slot = zdo.GetInt("mellarel.beyond.realmSlot", -1);
            if (slot < 0 || slot > 7)
                continue;
            if (!_found.TryGetValue(slot, out var list))
                _found[slot] = list = new List<ZDO>();
            if (list.Count < 3)
                list.Add(zdo);
        }
    }

    private void Finish()
    {
        foreach (var slot in _journal.Data.slots)
        {
            _found.TryGetValue(slot.slot, out var list);
            // Two or more candidates cannot be told apart, so the slot is quarantined and none of
            // them is picked.
            if (list?.Count > 1)
            {
                AmbiguousSurvivors = true;
                slot.Quarantine("Multiple native records occupy this realm slot; originals retained.");
                continue;
            }
            var zdo = list?.Count == 1 ? list[0] : null;
            if (zdo == null)
            {
                // With no record found, only a dying slot whose death was already processed counts
                // as removed. Alive, dying and intent slots are quarantined, because a missing
                // record alone does not prove a kill.
                if (slot.phase == "dying" && slot.deathProcessed)
                    slot.Removed(_journal.Data.runningSeconds, _delay);
                else if (slot.phase is "alive" or "dying" or "intent")
                    slot.Quarantine("Saved native record is missing; cannot infer a completed kill.");
                continue;
            }
            if (zdo.GetInt("mellarel.beyond.realmGeneration", -1) != slot.generation)
            {
                AmbiguousSurvivors = true;
                slot.Quarantine("Realm spawn generation conflicts with native evidence.");
                continue;
            }
            // An intent slot is first attached to the found record's id, and only then goes
            // through the phase and identity check below.
            if (slot.phase == "intent")
                slot.Attach(zdo.m_uid.UserID, zdo.m_uid.ID);
            if (slot.phase is not ("alive" or "dying") || zdo.m_uid != new ZDOID(slot.user, slot.id))
            {
                AmbiguousSurvivors = true;
                slot.Quarantine("Native survivor conflicts with the saved cooldown/identity.");
                continue;
            }
            if (zdo.GetString("mellarel.beyond.run", "") != slot.run)
            {
                AmbiguousSurvivors = true;
                slot.Quarantine("Native reward identity conflicts with the saved generation.");
                continue;
            }
            slot.authority = zdo.GetOwner();
            // The death counts as processed only when the death marker is set and the health
            // (default 1) is zero or less.
            if (zdo.GetBool("mellarel.beyond.realmDeathDone") && zdo.GetFloat(ZDOVars.s_health, 1) <= 0)
                slot.DeathProcessed();
        }
        _journal.Save();
        // Because _sectors is released after Ready is set, every later Tick returns straight away.
        Ready = true;
        _found.Clear();
        _seen.Clear();
        _lists.Clear();
        _sectors = null;
    }
}
