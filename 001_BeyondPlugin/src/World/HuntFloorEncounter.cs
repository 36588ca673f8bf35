/*
 * Runs a hunt floor in which each stage from ExpansionEncounters.ForFloor has a named champion,
 * spawned when participants come near its group position and then given guards. Tick makes at most
 * one spawn per 0.4 seconds. It first counts spawned champions whose ZDO has gone as defeated,
 * then tries champions, then guards. A cursor makes the stages take turns. HuntProgress holds
 * per-stage spawned and defeated state, and the run id ties the instance to a single run.
 */
using Beyond.Core;
using System.Collections.Generic;
using System;
using UnityEngine;
namespace Beyond.Plugin.World
{
    internal sealed class HuntFloorEncounter : IFloorEncounter
    {
        private readonly EncounterActors _actors;
        private readonly EncounterStage[] _targets; private readonly HuntProgress _progress;
        /// <summary>
        /// Both arrays are indexed like _targets; _guards counts the guards spawned so far for each
        /// stage.
        /// </summary>
        private readonly ZDOID[] _champions; private readonly int[] _guards;
        private readonly int _floor; private readonly Vector3 _arena;
        /// <summary>
        /// _cursor is the stage where the next round-robin search starts; _run stays empty until
        /// the first Tick.
        /// </summary>
        private double _next; private int _cursor; private string _run = "";
        public HuntFloorEncounter(Beyond.Plugin.Integration.PovAdapter pov, Vector3 arena, int floor, CreaturePower power)
        {
            _floor = floor; _arena = arena; _targets = ExpansionEncounters.ForFloor(floor);
            // Every stage must have a champion, because defeat and map markers are tracked per
            // champion.
            foreach (var s in _targets) if (s.Champion == null) throw new InvalidOperationException("Hunt territory has no named target.");
            _progress = new HuntProgress(_targets.Length); _champions = new ZDOID[_targets.Length]; _guards = new int[_targets.Length];
            _actors = new EncounterActors(pov, arena, floor, power);
        }
        public bool ObjectiveCompleted => _progress.Complete;
        public void MapTargets(System.Collections.Generic.List<VisitMapDot> dots)
        {
            if (_progress.Stopped) return;
            // Marks only stages not yet defeated, and shows whether each champion has spawned.
            for (int i = 0; i < _targets.Length; i++) if (!_progress.IsDefeated(i))
                EncounterMap.Add(dots, i, _arena, _run, _targets[i].Champion, NumberedFloorLayout.AtGround(_floor, ExpansionFloorLayout.Group(_floor,i)),
                    _progress.IsSpawned(i), _champions[i]);
        }
        public int LivingCount => _actors.LivingCount;
        public string ObjectiveText => _progress.Describe(i => _targets[i].Champion.Name);
        public bool Tick(string run, int pressure, int enemyLimit, double combatSeconds, bool budgetAvailable, EncounterParticipants participants)
        {
            if (_progress.Stopped || ObjectiveCompleted || pressure < 1 || participants.Count == 0) return false;
            // The first Tick binds the run id; a later Tick with a different run throws.
            if (_run.Length > 0 && _run != run) throw new InvalidOperationException("Hunt reused between runs.");
            _run = run;
            // A spawned champion is counted as defeated once its ZDO no longer exists, whatever
            // removed it.
            for (int i = 0; i < _targets.Length; i++) if (_progress.IsSpawned(i) && !_progress.IsDefeated(i) && ZDOMan.instance.GetZDO(_champions[i]) == null) _progress.Defeat(i);
            // Living enemies are capped at the smaller of 50 and enemyLimit.
            if (ObjectiveCompleted || !budgetAvailable || Time.timeAsDouble < _next || LivingCount >= Math.Min(50, enemyLimit)) return false;
            _next = Time.timeAsDouble + 0.4;
            for (int offset = 0; offset < _targets.Length; offset++)
            {
                // Starting from _cursor and wrapping with modulo visits every stage once,
                // beginning after the last stage that spawned.
                int i = (_cursor + offset) % _targets.Length;
                if (!_progress.IsDefeated(i) && Near(i, participants) && !_progress.IsSpawned(i) && _actors.Spawn(run, _targets[i].Champion,
                    ExpansionFloorLayout.Group(_floor,i) + Vector3.up * 1.5f, true, participants, out ZDOID id))
                { _champions[i] = id; _progress.Spawn(i); _cursor = (i + 1) % _targets.Length; return true; }
            }
            // Slots are kept free for champions not yet spawned: with a cap of 20 and two
            // unspawned champions, guards spawn only while fewer than 18 enemies are alive.
            int blocked = 0; for (int i = 0; i < _targets.Length; i++) if (!_progress.IsSpawned(i)) blocked++;
            if (LivingCount >= Math.Min(50, enemyLimit) - blocked) return false;
            for (int offset = 0; offset < _targets.Length; offset++)
            {
                int i = (_cursor + offset) % _targets.Length; var s = _targets[i];
                // Each stage gets at most the smaller of 4 and its GuardCount guards, and only
                // while its champion is alive and participants are near.
                if (_progress.IsSpawned(i) && !_progress.IsDefeated(i) && Near(i, participants) && _guards[i] < Math.Min(4, s.GuardCount) && s.Guards.Length != 0)
                {
                    var target = ZDOMan.instance.GetZDO(_champions[i]);
                    // A champion at zero health gets no more guards; a missing ZDO does not block
                    // a guard spawn here.
                    if (target != null && target.GetFloat(ZDOVars.s_health, 0f) <= 0f) continue;
                    // Guard types repeat in order as the count grows, so with two types the
                    // sequence is 0, 1, 0, 1.
                    var guard = s.Guards[_guards[i] % s.Guards.Length];
                    if (_actors.Spawn(run, guard, ExpansionFloorLayout.Guard(_floor,i*12+_guards[i],12), false, participants, out ZDOID id))
                    { _guards[i]++; _cursor = (i + 1) % _targets.Length; return true; }
                }
            }
            return false;
        }
        private bool Near(int target, EncounterParticipants participants)
        {
            var center = _arena + NumberedFloorLayout.AtGround(_floor, ExpansionFloorLayout.Group(_floor, target));
            return participants.Near(center, 40f, 30f, false);
        }
        /// <summary>
        /// Stopping progress makes MapTargets and Tick return early before the actors are cleaned
        /// up.
        /// </summary>
        public void Cleanup() { _progress.Stop(); _actors.Cleanup(); }
    }
}
