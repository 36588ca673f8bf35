/*
 * Runs a survival encounter by spawning Trial creatures on a ring around the arena while Tick is
 * called, and tracking their ZDO ids so LivingCount and Cleanup can find them. RegisterPrefab must
 * run first: it checks the reflected MonsterAI field TrialEnemyAgent relies on and prepares each
 * clone with persistence, the agent and a pursuit component. Tick paces spawns by TrialSpawnRules,
 * tags each ZDO with the run id and hands the creature to the adapter; Cleanup destroys tracked
 * creatures tagged with the last run and resets the spawn sequence.
 */
using System.Linq;
using Beyond.Core;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace Beyond.Plugin.World;

internal sealed class TrialEnemyDirector : IFloorEncounter
{
    /// <summary>
    /// ZDO key holding the run id; Cleanup skips any tracked creature whose value differs from
    /// _run.
    /// </summary>
    private const string RunProperty = "mellarel.beyond.run";

    private readonly Beyond.Plugin.Integration.PovAdapter _pov;
    private readonly CreaturePower _power;
    private readonly Vector3 _arena;
    private readonly System.Collections.Generic.List<ZDOID> _spawned = new();
    private double _next;
    /// <summary>
    /// Counts spawns in this run; it drives both the ring angle and the creature choice.
    /// </summary>
    private int _spawnIndex;
    private string _run = "";
    private static readonly (string prefab, string source)[] Prefabs =
    {
        ("mellarel.beyond.trial_greydwarf", "Greydwarf"),
        ("mellarel.beyond.trial_troll", "Troll"),
        ("mellarel.beyond.trial_bear", "Bjorn"),
        ("mellarel.beyond.trial_goblin", "Goblin")
    };

    internal static System.Collections.Generic.IEnumerable<string> PrefabNames =>
        Prefabs.Select(definition => definition.prefab);

    public TrialEnemyDirector(
        Beyond.Plugin.Integration.PovAdapter pov,
        Vector3 arena,
        CreaturePower power)
    {
        _pov = pov;
        _arena = arena;
        _power = power;
    }

    public bool ObjectiveCompleted => false;
    public string ObjectiveText => "SURVIVE";
    public int LivingCount
    {
        get
        {
            if (ZDOMan.instance == null)
            {
                return 0;
            }

            // Drops ids whose ZDO is gone, so the GetZDO below never returns null; health defaults
            // to 1, so a creature with no stored health counts as alive.
            _spawned.RemoveAll(id => ZDOMan.instance.GetZDO(id) == null);
            return _spawned.Count(id => ZDOMan.instance.GetZDO(id).GetFloat(ZDOVars.s_health, 1f) > 0f);
        }
    }

    public static void RegisterPrefab()
    {
        if (AccessTools.Field(typeof(MonsterAI), "m_targetCreature") == null)
        {
            throw new System.MissingFieldException("MonsterAI.m_targetCreature");
        }

        foreach ((string prefab, string source) in Prefabs)
        {
            RegisterSource(prefab, source);
        }
        BossFloorEncounter.RegisterPrefabs();
    }

    internal static void RegisterSource(string name, string source)
    {
        // Only the exact name and source pairs in Prefabs are accepted.
        if (!Prefabs.Any(definition => definition.prefab == name && definition.source == source))
        {
            throw new System.InvalidOperationException(
                "Unknown authored Trial creature source: " + name);
        }

        EnemyPrefabRegistry.Prepare(name, source, clone =>
        {
            clone.GetComponent<ZNetView>().m_persistent = true;
            clone.AddComponent<TrialEnemyAgent>();
            clone.AddComponent<BeyondEnemyPursuit>();
        });
    }

    public bool Tick(string run, int pressure, int enemyLimit, double combatSeconds,
        bool budgetAvailable, EncounterParticipants participants)
    {
        double now = Time.timeAsDouble;
        // Spawns nothing while pressure is below 1, before the scheduled time, or with no
        // participants.
        if (pressure < 1 || now < _next || participants.Count == 0)
        {
            return false;
        }

        _run = run;
        int living = LivingCount;
        double interval = TrialSpawnRules.Interval(combatSeconds);
        // Caps living creatures at 50 whatever enemyLimit says; a blocked spawn still pushes the
        // schedule one interval ahead.
        if (!budgetAvailable || living >= System.Math.Min(
                enemyLimit, 50))
        {
            _next = now + interval;
            return false;
        }

        // More than 0.25 s late restarts the schedule from now; otherwise it advances from the
        // previous slot. With _next 10.0 and interval 2: now 10.1 gives 12.0, now 10.5 gives 12.5.
        _next = now - _next > 0.25 ? now + interval : _next + interval;
        // Steps 137.5° per spawn so creatures spread around the 43 m ring: spawns 0, 1 and 2 land
        // at 0°, 137.5° and 275°.
        float angle = _spawnIndex++ * 137.5f * Mathf.Deg2Rad;
        Vector3 point = _arena + new Vector3(Mathf.Cos(angle) * 43f, 1.5f, Mathf.Sin(angle) * 43f);
        string prefab = TrialSpawnRules.CreatureAt(_spawnIndex - 1) switch
        {
            TrialCreature.Bear => "mellarel.beyond.trial_bear",
            TrialCreature.Troll => "mellarel.beyond.trial_troll",
            _ => "mellarel.beyond.trial_greydwarf"
        };
        GameObject prefabRoot = PrefabManager.Instance.GetPrefab(prefab) ??
            throw new System.InvalidOperationException("Trial enemy prefab registration failed: " + prefab);
        GameObject instance = Object.Instantiate(prefabRoot, point, Quaternion.identity);
        Character character = instance.GetComponent<Character>();
        // If tagging or configuration throws, the new creature is destroyed before the exception
        // propagates.
        try
        {
            ZDO zdo = instance.GetComponent<ZNetView>().GetZDO();
            zdo.Set(RunProperty, run);
            _spawned.Add(zdo.m_uid);
            _pov.ConfigureSpawn(
                character,
                2,
                TrialSpawnRules.ModifierCount(combatSeconds, _spawnIndex - 1),
                _power,
                0,
                false,
                false,
                false,
                false);
            return true;
        }
        catch
        {
            if (ZNetScene.instance != null)
            {
                DestroyOwned(instance);
            }
            throw;
        }
    }

    public void Cleanup()
    {
        ZDOMan? manager = ZDOMan.instance;
        // Stops early once the ZDO manager is gone; the list is still cleared below.
        foreach (ZDOID id in _spawned)
        {
            if (manager == null)
            {
                break;
            }

            ZDO? zdo = manager.GetZDO(id);
            if (zdo == null || zdo.GetString(RunProperty, "") != _run)
            {
                continue;
            }

            // A loaded creature is destroyed through its instance, with drops disabled.
            GameObject? instance = ZNetScene.instance?.FindInstance(id);
            if (instance != null)
            {
                DestroyOwned(instance);
                continue;
            }

            // An unloaded creature has no instance: take ownership and
            // destroy its ZDO directly.
            zdo.SetOwner(ZDOMan.GetSessionID());
            manager.DestroyZDO(zdo);
        }

        _spawned.Clear();
        // Resets pacing and the spawn sequence so the next run starts at angle 0 with no delay.
        _next = 0;
        _spawnIndex = 0;
        _run = "";
    }

    private static void DestroyOwned(GameObject instance)
    {
        // Drops are disabled first so cleared creatures leave no loot.
        CharacterDrop? drop = instance.GetComponent<CharacterDrop>();
        if (drop != null)
        {
            drop.SetDropsEnabled(false);
        }

        ZNetView netView = instance.GetComponent<ZNetView>();
        if (netView == null || !netView.IsValid())
        {
            return;
        }

        // Takes ownership before asking the scene to destroy the instance.
        netView.ClaimOwnership();
        ZNetScene.instance.Destroy(instance);
    }

    public void MapTargets(System.Collections.Generic.List<VisitMapDot> dots)
    {
    }
}
