using System;
using System.Collections.Generic;
using Beyond.Core;
using Beyond.Plugin.Integration;
using Jotunn.Managers;
using UnityEngine;

namespace Beyond.Plugin.World;

/// <summary>
/// The encounter of the boss floors 1 to 6 (Canyon, Forest, Swamp, Vigil, Cirque, Sanctum): the
/// floor's guards come out in groups of twelve around the route targets, cycling through the
/// floor's guard pattern, and once all of them are out and down the boss rises in its room, with
/// the floor's reinforcement at its side where the floor has one. One spawn per tick, at least
/// 0.4 s apart. Also prepares the creatures these floors (and the later ones) spawn.
/// </summary>
internal sealed class BossFloorEncounter : IFloorEncounter
{
    private const int GroupSize = 12;
    private readonly int _floor;
    private readonly Vector3 _arena;
    private readonly BossFloorDefinition _definition;
    private readonly EncounterActors _actors;
    private readonly EncounterProgress _progress = new(1);
    private readonly List<ZDOID> _guards = new();
    private int _spawned;
    private ZDOID _boss;
    private bool _bossSpawned;
    private bool _reinforced;
    private double _next;
    private string _run = "";

    public BossFloorEncounter(PovAdapter pov, Vector3 arena, int floor, CreaturePower power)
    {
        _floor = floor;
        _arena = arena;
        _definition = BossFloorDefinition.ForFloor(floor);
        _actors = new EncounterActors(pov, arena, floor, power);
    }

    public bool ObjectiveCompleted => _progress.Complete;
    public int LivingCount => _actors.LivingCount;

    // The boss's name is shown once it has risen.
    public string ObjectiveText => _progress.Describe(
        _ => "CLEAR THE FLOOR" + (_bossSpawned ? "\n" + _definition.Boss.Name : ""));

    public void MapTargets(List<VisitMapDot> dots)
    {
        if (_progress.Stopped || ObjectiveCompleted) return;
        EncounterMap.Add(dots, 0, _arena, _run, _definition.Boss, NumberedFloorLayout.BossOffset(_floor),
            _bossSpawned, _boss);
    }

    public bool Tick(string run, int pressure, int enemyLimit, double combatSeconds,
        bool budgetAvailable, EncounterParticipants participants)
    {
        if (_progress.Stopped || ObjectiveCompleted || pressure < 1 || participants.Count == 0) return false;
        // One encounter instance belongs to the first run id it ticks with.
        if (_run.Length > 0 && _run != run) throw new InvalidOperationException("Boss floor reused between runs.");
        _run = run;
        int living = 0;
        foreach (var guard in _guards)
            if (_actors.Alive(guard)) living++;
        // The floor ends when the risen boss's ZDO is gone. Guards still standing then are removed,
        // so the boss's reward stays its own.
        if (_bossSpawned && ZDOMan.instance.GetZDO(_boss) == null)
        {
            foreach (var guard in _guards)
                if (_actors.Alive(guard)) _actors.Destroy(guard);
            _guards.Clear();
            _progress.CompleteStage();
            return false;
        }
        double now = Time.timeAsDouble;
        // Living actors are capped at the smaller of the caller's limit and 50.
        if (!budgetAvailable || now < _next || LivingCount >= Math.Min(enemyLimit, 50)) return false;
        var reinforcement = _definition.Reinforcement;
        if (_bossSpawned && (reinforcement == null || _reinforced)) return false;
        BossCreature creature;
        Vector3 position;
        bool champion = false;
        if (_bossSpawned)
        {
            // The reinforcement joins a few metres from the boss's room centre.
            creature = reinforcement;
            position = NumberedFloorLayout.BossOffset(_floor) + new Vector3(4f, 0f, 4f);
        }
        else if (_spawned < _definition.GuardCount)
        {
            // With sequential waves, a new group waits until the previous one is down.
            if (_definition.SequentialWaves && _spawned > 0 && _spawned % GroupSize == 0 && living > 0) return false;
            creature = _definition.Guards[_spawned % _definition.Guards.Count];
            position = NumberedFloorLayout.GuardPosition(_floor, _spawned, GroupSize);
        }
        else
        {
            if (living > 0) return false;
            creature = _definition.Boss;
            position = NumberedFloorLayout.BossOffset(_floor);
            champion = true;
        }
        // The delay is set before spawning, so a failed spawn also waits 0.4 s.
        _next = now + 0.4;
        if (!_actors.Spawn(run, creature, position, champion, participants, out var spawned)) return false;
        if (champion) { _boss = spawned; _bossSpawned = true; }
        else if (_bossSpawned) _reinforced = true;
        else { _guards.Add(spawned); _spawned++; }
        return true;
    }

    public void Cleanup()
    {
        _progress.Stop();
        _actors.Cleanup();
        _guards.Clear();
    }

    /// <summary>
    /// Prepares every creature of the boss floors 1 to 6 for network spawning; the later floors'
    /// creatures are prepared on demand through Register.
    /// </summary>
    internal static void RegisterPrefabs()
    {
        for (int floor = 1; floor <= 6; floor++)
        {
            var definition = BossFloorDefinition.ForFloor(floor);
            foreach (var guard in definition.Guards) Register(guard);
            Register(definition.Boss);
            if (definition.Reinforcement != null) Register(definition.Reinforcement);
        }
    }

    /// <summary>
    /// Prepares one managed creature as an inactive clone of its native source: the pinnacle body
    /// where one is authored, the basin touches, a sanitised loadout, its name, health and size,
    /// the drops of its native drop source, and the agent that keeps it on its floor. Replays of
    /// the same creature reuse the prepared clone.
    /// </summary>
    internal static void Register(BossCreature creature)
    {
        BalanceCombat.PrepareNumbered(creature);
        var appearance = PinnacleAppearances.ForTarget(creature.Prefab);
        EnemyPrefabRegistry.Prepare(creature.Prefab, creature.Source, clone =>
        {
            // Must run first, while no behaviour of the clone has been touched.
            if (appearance != null) PinnacleBossBodies.Prepare(clone, appearance);
            BasinRealmCreatures.Prepare(clone, creature);
            BasinRealmCreatures.PrepareLoadout(clone, creature);
            BeyondCombatEffects.SanitizeWeapons(clone);
            var character = clone.GetComponent<Character>();
            if (creature.Name != null) character.m_name = creature.Name;
            character.m_health *= creature.Health;
            clone.transform.localScale *= creature.Size;
            if (creature.NativeDropSource != null)
            {
                var source = PrefabManager.Instance.GetPrefab(creature.NativeDropSource)?.GetComponent<CharacterDrop>()
                    ?? throw new InvalidOperationException("Missing native drop source: " + creature.NativeDropSource);
                var drop = clone.GetComponent<CharacterDrop>();
                if (drop != null) drop.m_drops = new(source.m_drops);
            }
            clone.GetComponent<ZNetView>().m_persistent = true;
            if (SharedRealmCreatures.Is(creature.Hash)) clone.AddComponent<SharedRealmEnemyAgent>();
            else clone.AddComponent<BossEnemyAgent>().Floor = creature.Floor;
            clone.AddComponent<BeyondEnemyPursuit>();
        });
    }
}
