/*
 * Runs a staged fight on one floor. Each stage spawns its guards up to a set count and may add a
 * champion. Tick drives the whole encounter: it binds the encounter to one run, checks whether the
 * stage is done, removes guards that players have left behind, and spawns one creature per call at
 * a paced rate. The stage index is read from EncounterProgress, which MapTargets and ObjectiveText
 * also read. After Cleanup stops the progress, Tick and MapTargets do nothing.
 */
using System;
using System.Collections.Generic;
using Beyond.Core;
using Beyond.Plugin.Integration;
using UnityEngine;
using static Beyond.Plugin.World.EncounterMap;

namespace Beyond.Plugin.World;

internal sealed class ScriptedFloorEncounter : IFloorEncounter
{
    private readonly int _floor;
    private readonly EncounterStage[] _stages;
    private readonly Vector3 _arena;
    private readonly EncounterActors _actors;
    private readonly EncounterProgress _progress;
    /// <summary>
    /// The current stage is the number of completed stages, so it advances only through
    /// CompleteStage.
    /// </summary>
    private int Stage => _progress.CompletedStages;
    /// <summary>
    /// Stays empty until the first Tick, which binds the encounter to that run id; any other run id
    /// later throws.
    /// </summary>
    private string _run = "";
    private readonly List<ZDOID> _guards = new();
    private int _spawned;
    /// <summary>
    /// Timeout watchers for guards that players may have abandoned; they are cleared whenever a
    /// guard spawns, the stage ends or no player is near the arena.
    /// </summary>
    private readonly Dictionary<ZDOID, StrandedGuardTimeout> _idle = new();
    private ZDOID _champion;
    private bool _championSpawned;
    private double _next;

    public ScriptedFloorEncounter(PovAdapter pov, Vector3 arena, int floor, CreaturePower power)
    {
        _arena = arena;
        _floor = floor;
        _stages = ExpansionEncounters.ForFloor(floor);
        _progress = new(_stages.Length);
        _actors = new(pov, arena, floor, power);
    }

    public bool ObjectiveCompleted => _progress.Complete;

    public void MapTargets(List<VisitMapDot> dots)
    {
        if (_progress.Stopped) return;
        // Marks the champions of the current and all later stages; only the current stage's
        // champion can be flagged as spawned.
        for (int index = Stage; index < _stages.Length; index++)
        {
            var champion = _stages[index].Champion;
            if (champion is not null)
                Add(dots, index, _arena, _run, champion,
                    NumberedFloorLayout.AtGround(_floor, ExpansionFloorLayout.Group(_floor, index)),
                    index == Stage && _championSpawned, _champion);
        }
    }

    public string ObjectiveText => _progress.Describe(
        stage => _stages[stage].Objective + (_championSpawned ? "\n" + _stages[stage].Champion.Name : ""));

    public int LivingCount => _actors.LivingCount;

    public bool Tick(string run, int pressure, int enemyLimit, double combatSeconds, bool budgetAvailable,
        EncounterParticipants participants)
    {
        // A server can keep its public Valheim world alive after Beyond stops; never
        // resume spawning or shared world cleanup into that dead session.
        if (_progress.Stopped) return false;
        if (ObjectiveCompleted || pressure < 1 || participants.Count == 0) return false;
        if (_run.Length > 0 && _run != run) throw new InvalidOperationException("Encounter reused between runs.");
        _run = run;
        var stage = _stages[Stage];
        int living = 0;
        foreach (var guard in _guards)
            if (_actors.Alive(guard)) living++;
        // Straggler removal starts only after every guard of the stage has spawned and no more
        // than three are still alive.
        if (_spawned >= stage.GuardCount && living <= 3) RecoverStragglers(participants);
        // A stage without a champion ends when all of its guards have spawned and died. A stage
        // with a champion ends once the champion's ZDO is gone, whether or not guards remain.
        if (stage.Champion == null ? _spawned >= stage.GuardCount && living == 0 :
            _championSpawned && ZDOMan.instance.GetZDO(_champion) == null)
        {
            // Leftover guards are destroyed, and the next stage waits 3 seconds before it spawns
            // anything.
            foreach (var guard in _guards) if (_actors.Alive(guard)) _actors.Destroy(guard);
            _progress.CompleteStage();
            _spawned = 0; _championSpawned = false; _guards.Clear();
            _idle.Clear();
            _next = Time.timeAsDouble + 3.0;
            return false;
        }
        double now = Time.timeAsDouble;
        // The live cap is the smaller of enemyLimit and 50: with an enemyLimit of 80, spawning
        // stops at 50 living creatures.
        if (!budgetAvailable || now < _next || LivingCount >= Math.Min(enemyLimit, 50)) return false;

        // With ClearBeforeChampion set, the champion waits until every guard has spawned and died;
        // otherwise it may spawn first.
        bool spawnChampion = stage.Champion != null && !_championSpawned &&
            (!stage.ClearBeforeChampion || (_spawned >= stage.GuardCount && living == 0));
        if (!spawnChampion && _spawned >= stage.GuardCount) return false;
        // Guard types repeat in turn: with three types, the fifth guard (_spawned 4) uses
        // Guards[1]. Its layout slot is Stage*12+_spawned, so guard 5 of stage 2 takes slot 29.
        var creature = spawnChampion ? stage.Champion : stage.Guards[_spawned % stage.Guards.Length];
        var position = spawnChampion
            ? ExpansionFloorLayout.Group(_floor, Stage) + Vector3.up * 1.5f
            : ExpansionFloorLayout.Guard(_floor, Stage * 12 + _spawned, 12);
        // The 0.4 s pacing is set before the spawn attempt, so a failed spawn also waits before
        // the next try.
        _next = now + 0.4;
        if (!_actors.Spawn(run, creature, position, spawnChampion, participants, out var spawned)) return false;
        if (spawnChampion) { _champion = spawned; _championSpawned = true; }
        else { _guards.Add(spawned); _spawned++; _idle.Clear(); }
        return true;
    }

    /// <summary>
    /// Acts only while a participant is within 130 m of the arena. Each living guard with no
    /// participant within 30 m is timed against its health, and it is destroyed when its watcher
    /// reports a timeout.
    /// </summary>
    private void RecoverStragglers(EncounterParticipants participants)
    {
        // Never cross into another live arena if this floor cannot currently use the
        // more generous respawn threshold. Its stale guards cannot touch those players.
        if (!participants.Near(_arena, 130f, float.PositiveInfinity))
        {
            _idle.Clear();
            return;
        }
        foreach (var guard in _guards)
        {
            if (!_actors.Alive(guard)) { _idle.Remove(guard); continue; }
            var zdo = ZDOMan.instance.GetZDO(guard);
            bool idle = !participants.Near(zdo.GetPosition(), 30f, float.PositiveInfinity);
            if (!_idle.TryGetValue(guard, out var watch)) _idle.Add(guard, watch = new());
            if (watch.Observe(Time.timeAsDouble, zdo.GetFloat(ZDOVars.s_health, 0f), idle))
                _actors.Destroy(guard);
        }
    }

    public void Cleanup()
    {
        // Stopping the progress first makes every later Tick and MapTargets call return at once.
        _progress.Stop();
        _actors.Cleanup();
        _guards.Clear();
        _idle.Clear();
    }
}
