/*
 * Drives the floor's stages in order, using EncounterProgress to track how many stages are done.
 * Each Tick counts living guards and may time out stranded ones. It then checks whether the
 * current stage is won and, if not, spawns at most one guard or champion, at least 0.4 s apart.
 * The first Tick binds the encounter to a run id. MapTargets lists the champions of the current
 * and later stages. Cleanup stops progress, after which Tick and MapTargets do nothing.
 */
using Beyond.Core;
using Beyond.Plugin.Integration;
using UnityEngine;

namespace Beyond.Plugin.World
{
    /// <summary>One real Beyond-owned encounter flow across its bespoke stages.</summary>
    internal sealed class ScriptedFloorEncounter : IFloorEncounter
    {
        private readonly int _floor;
        private readonly EncounterStage[] _stages;
        private readonly Vector3 _arena;
        private readonly EncounterActors _actors;
        private readonly System.Collections.Generic.List<ZDOID> _guards =
            new System.Collections.Generic.List<ZDOID>();
        private readonly System.Collections.Generic.Dictionary<ZDOID, StrandedGuardTimeout> _idle =
            new System.Collections.Generic.Dictionary<ZDOID, StrandedGuardTimeout>();
        /// <summary>
        /// Because Stage equals the number of completed stages, it indexes the current stage and
        /// advances only through CompleteStage.
        /// </summary>
        private int Stage { get { return _progress.CompletedStages; } }
        private int _spawned;
        private readonly EncounterProgress _progress;
        private ZDOID _champion;
        private bool _championSpawned;
        /// <summary>
        /// Earliest Time.timeAsDouble for the next spawn. It is set 0.4 s after each spawn attempt
        /// and 3 s after a stage completes.
        /// </summary>
        private double _next;
        private string _run = "";

        public ScriptedFloorEncounter(PovAdapter pov, Vector3 arena, int floor, CreaturePower power)
        {
            _arena = arena;
            _floor = floor;
            _stages = ExpansionEncounters.ForFloor(floor);
            _progress = new EncounterProgress(_stages.Length);
            _actors = new EncounterActors(pov, arena, floor, power);
        }

        public bool ObjectiveCompleted { get { return _progress.Complete; } }

        public void MapTargets(System.Collections.Generic.List<VisitMapDot> dots)
        {
            if (_progress.Stopped) return;
            // Starting at the current stage drops cleared stages from the map.
            for (int s = Stage; s < _stages.Length; s++)
            {
                BossCreature champion = _stages[s].Champion;
                // Every champion stays discoverable while its guards remain alive. The
                // client preserves permanently discovered icons even after they leave
                // view; unsynchronised guard ZDOs exist only with the local server.
                if (champion != null)
                    EncounterMap.Add(dots, s, _arena, _run, champion,
                        NumberedFloorLayout.AtGround(_floor,
                            ExpansionFloorLayout.Group(_floor, s)),
                        s == Stage && _championSpawned, _champion);
            }
        }

        public string ObjectiveText
        {
            get
            {
                // The champion's name is added only once the current champion has spawned.
                return _progress.Describe(delegate(int stage)
                {
                    return _stages[stage].Objective +
                        (_championSpawned ? "\n" + _stages[stage].Champion.Name : "");
                });
            }
        }

        public int LivingCount { get { return _actors.LivingCount; } }

        public bool Tick(string run, int pressure, int enemyLimit, double combatSeconds,
            bool budgetAvailable, EncounterParticipants participants)
        {
            // Returns true only when a creature actually spawned on this tick.
            if (_progress.Stopped || ObjectiveCompleted || pressure < 1 || participants.Count == 0)
                return false;
            if (_run.Length > 0 && _run != run)
                throw new System.InvalidOperationException("Encounter reused between runs.");
            _run = run;
            EncounterStage stage = _stages[Stage];
            int living = 0;
            foreach (ZDOID guard in _guards)
                if (_actors.Alive(guard)) living++;
            // The straggler check runs only once every guard has spawned and three or fewer are
            // alive. For example, with GuardCount 12, all 12 spawned and 3 alive, it runs.
            if (_spawned >= stage.GuardCount && living <= 3)
                RecoverStragglers(participants);
            // A stage without a champion ends when all its guards have spawned and died. A stage
            // with one ends when the spawned champion's ZDO no longer exists.
            bool championDefeated = stage.Champion == null
                ? _spawned >= stage.GuardCount && living == 0
                : _championSpawned && ZDOMan.instance.GetZDO(_champion) == null;
            if (championDefeated)
            {
                // The champion's reward belongs to its stage alone. Remove any guard
                // that became stranded after the last living encounter tick instead
                // of letting vanilla's post-clear summon bonus include that guard.
                foreach (ZDOID guardId in _guards)
                    if (_actors.Alive(guardId)) _actors.Destroy(guardId);
                _progress.CompleteStage();
                _spawned = 0;
                _championSpawned = false;
                _guards.Clear();
                _idle.Clear();
                // Sets a 3-second pause before the next stage begins spawning.
                _next = Time.timeAsDouble + 3.0;
                return false;
            }
            double now = Time.timeAsDouble;
            // Caps the live limit at 50, so an enemyLimit of 80 still allows only 50 living
            // actors.
            int liveLimit = System.Math.Min(enemyLimit, 50);
            if (!budgetAvailable || now < _next || LivingCount >= liveLimit)
                return false;
            // Without ClearBeforeChampion, the champion spawns on the first eligible tick, ahead
            // of the guards. With it, the champion waits until every guard has spawned and died.
            bool spawnChampion = stage.Champion != null && !_championSpawned &&
                (!stage.ClearBeforeChampion || (_spawned >= stage.GuardCount && living == 0));
            if (!spawnChampion && _spawned >= stage.GuardCount) return false;
            BossCreature creature = spawnChampion
                ? stage.Champion
                : stage.Guards[_spawned % stage.Guards.Length];
            Vector3 target = spawnChampion
                ? ExpansionFloorLayout.Group(_floor, Stage) + Vector3.up * 1.5f
                : ExpansionFloorLayout.Guard(
                    _floor, Stage * 12 + _spawned,
                    12);
            // Set before Spawn, so a failed spawn also waits 0.4 s and does not count toward
            // _spawned.
            _next = now + 0.4;
            ZDOID spawned;
            if (!_actors.Spawn(run, creature, target, spawnChampion, participants, out spawned))
                return false;
            if (spawnChampion)
            {
                _champion = spawned;
                _championSpawned = true;
            }
            else
            {
                _guards.Add(spawned);
                _spawned++;
                // The new arrival deliberately postpones the previous guard timer:
                // someone has just meaningfully contested that separate cluster.
                _idle.Clear();
            }
            return true;
        }

        /// <summary>
        /// Reads the current position and health of each living guard. A timer is fed only while a
        /// participant is within 130 of the arena, and the guard counts as idle when no participant
        /// is within 30 of it. A guard is destroyed once its StrandedGuardTimeout reports true.
        /// </summary>
        private void RecoverStragglers(EncounterParticipants participants)
        {
            // Any local server participant -- including observer/debug spectators
            // -- may be legitimately fighting far from a large encounter arena.
            bool arenaOccupied = participants.Near(
                _arena, 130f, float.PositiveInfinity, false);
            // When nobody is near the arena, every timer is dropped, so each starts fresh when
            // someone returns.
            if (!arenaOccupied) { _idle.Clear(); return; }
            foreach (ZDOID guard in _guards)
            {
                // Dead guards lose their timers so the dictionary does not keep stale entries.
                if (!_actors.Alive(guard)) { _idle.Remove(guard); continue; }
                ZDO zdo = ZDOMan.instance.GetZDO(guard);
                bool idle = !participants.Near(
                    zdo.GetPosition(),
                    30f, float.PositiveInfinity, false);
                StrandedGuardTimeout timeout;
                if (!_idle.TryGetValue(guard, out timeout))
                    _idle.Add(guard, timeout = new StrandedGuardTimeout());
                if (timeout.Observe(Time.timeAsDouble,
                        zdo.GetFloat(ZDOVars.s_health, 0f), idle))
                    _actors.Destroy(guard);
            }
        }

        public void Cleanup()
        {
            _progress.Stop();
            _actors.Cleanup();
            _guards.Clear();
            _idle.Clear();
        }
    }
}
