/*
 * Runs the hunt objective for one numbered floor. Each target has a named champion that spawns
 * only when participants come near that target's group position, and once it is up, guards follow,
 * at most min(4, GuardCount) per target. Tick drives the encounter: it binds to one run, counts a
 * champion as defeated when its ZDO disappears, and spawns at most one actor per call, no more
 * often than every 0.4 seconds and under a living cap. HuntProgress holds the spawned, defeated
 * and stopped state that MapTargets and ObjectiveText read, and Cleanup stops it before removing
 * the actors.
 */
using System;
using System.Collections.Generic;
using Beyond.Core;
using Beyond.Plugin.Integration;
using UnityEngine;

namespace Beyond.Plugin.World;

internal sealed class HuntFloorEncounter : IFloorEncounter
{
    private readonly EncounterActors _actors;
    private readonly EncounterStage[] _targets;
    private readonly HuntProgress _progress;
    /// <summary>
    /// _champions and _guards are indexed like _targets. They hold each champion's ZDO id and the
    /// number of guards spawned for that target so far.
    /// </summary>
    private readonly ZDOID[] _champions;
    private readonly int[] _guards;
    private readonly int _floor;
    private readonly Vector3 _arena;
    private double _next;
    private int _cursor;
    private string _run = "";
    public bool ObjectiveCompleted => _progress.Complete;
    public int LivingCount => _actors.LivingCount;

    public HuntFloorEncounter(PovAdapter pov, Vector3 arena, int floor,
        CreaturePower power)
    {
        _floor = floor;
        _arena = arena;
        _targets = ExpansionEncounters.ForFloor(floor);
        // Every target must name a champion, because the map dots, the objective text and the
        // spawning all use it.
        foreach (var target in _targets)
            if (target.Champion == null)
                throw new InvalidOperationException("Hunt territory has no named target.");
        _progress = new HuntProgress(_targets.Length);
        _champions = new ZDOID[_targets.Length];
        _guards = new int[_targets.Length];
        _actors = new EncounterActors(pov, arena, floor, power);
    }

    public void MapTargets(List<VisitMapDot> dots)
    {
        // Once Cleanup has stopped the progress, no dots are added. Defeated targets are skipped.
        if (_progress.Stopped) return;
        for (int i = 0; i < _targets.Length; i++)
            if (!_progress.IsDefeated(i))
                EncounterMap.Add(dots, i, _arena, _run, _targets[i].Champion,
                    NumberedFloorLayout.AtGround(_floor,
                        ExpansionFloorLayout.Group(_floor, i)),
                    _progress.IsSpawned(i), _champions[i]);
    }

    public string ObjectiveText => _progress.Describe(i => _targets[i].Champion.Name);

    public bool Tick(string run, int pressure, int enemyLimit, double combatSeconds,
        bool budgetAvailable, EncounterParticipants participants)
    {
        if (_progress.Stopped || ObjectiveCompleted || pressure < 1 ||
            participants.Count == 0) return false;
        // The first Tick binds the encounter to a run id, and any other id after that throws.
        if (_run.Length > 0 && _run != run)
            throw new InvalidOperationException("Hunt reused between runs.");
        _run = run;
        // A spawned champion whose ZDO can no longer be found is recorded as defeated.
        for (int i = 0; i < _targets.Length; i++)
            if (_progress.IsSpawned(i) && !_progress.IsDefeated(i) &&
                ZDOMan.instance?.GetZDO(_champions[i]) == null)
                _progress.Defeat(i);
        if (ObjectiveCompleted || !budgetAvailable ||
            Time.timeAsDouble < _next || LivingCount >= Math.Min(50, enemyLimit))
            return false;
        _next = Time.timeAsDouble + 0.4;
        for (int n = 0; n < _targets.Length; n++)
        {
            // The scan starts at _cursor and wraps, and _cursor moves past whichever target last
            // spawned something. With three targets and _cursor at 2, the order is 2, 0, 1, so the
            // targets take turns.
            int i = (_cursor + n) % _targets.Length;
            if (!_progress.IsDefeated(i) && Near(i, participants) &&
                !_progress.IsSpawned(i) &&
                _actors.Spawn(run, _targets[i].Champion,
                    ExpansionFloorLayout.Group(_floor, i) + Vector3.up * 1.5f, true,
                    participants, out var champion))
            {
                _champions[i] = champion;
                _progress.Spawn(i);
                _cursor = (i + 1) % _targets.Length;
                return true;
            }
        }
        // Living slots are held back for champions that have not spawned yet. With a cap of 30 and
        // two unspawned champions, guards spawn only while fewer than 28 actors are alive.
        int reserved = 0;
        for (int i = 0; i < _targets.Length; i++)
            if (!_progress.IsSpawned(i)) reserved++;
        if (LivingCount >= Math.Min(50, enemyLimit) - reserved) return false;
        for (int n = 0; n < _targets.Length; n++)
        {
            int i = (_cursor + n) % _targets.Length;
            var target = _targets[i];
            if (_progress.IsSpawned(i) && !_progress.IsDefeated(i) && Near(i, participants) &&
                _guards[i] < Math.Min(4, target.GuardCount) &&
                target.Guards.Length > 0 &&
                !(ZDOMan.instance?.GetZDO(_champions[i])?.GetFloat(ZDOVars.s_health, 0f) is <= 0f))
            {
                // Guard prefabs are used in rotation by spawn count. With two prefabs, guards 0,
                // 1, 2 and 3 use prefab 0, 1, 0 and 1.
                var prefab = target.Guards[_guards[i] % target.Guards.Length];
                if (_actors.Spawn(run, prefab,
                        ExpansionFloorLayout.Guard(_floor, i * 12 + _guards[i], 12),
                        false, participants, out _))
                {
                    _guards[i]++;
                    _cursor = (i + 1) % _targets.Length;
                    return true;
                }
            }
        }
        return false;
    }

    private bool Near(int target, EncounterParticipants participants)
    {
        var point = _arena + NumberedFloorLayout.AtGround(_floor,
            ExpansionFloorLayout.Group(_floor, target));
        return participants.Near(point, 40f, 30f, false);
    }

    public void Cleanup()
    {
        // The progress is stopped before the actors are removed, so later Tick and MapTargets
        // calls return early.
        _progress.Stop();
        _actors.Cleanup();
    }
}
