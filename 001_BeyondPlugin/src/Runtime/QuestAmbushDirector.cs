/*
 * Prepares and runs one host's quest ambush in the mine, entirely on the thread that built it and
 * only while the same server world stays loaded. Prepare is called again and again: each call
 * checks one role's enemy source and gathers route points for its path agent type, then the later
 * calls issue one pathfinding area request at a time, spaced 0.05 seconds apart. After Trigger,
 * each Tick visits the 43 slots from a rotating cursor and creates at most one actor: TryPosition
 * accepts a place and Birth stamps the network record that IsExactActor and MatchesActor read
 * back. Retire stops the encounter and destroys remaining actors a few per call.
 */
using Beyond.Core;
using Beyond.Plugin.Integration;
using Beyond.Plugin.World;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using UnityEngine;

namespace Beyond.Plugin.Runtime;

/// <summary>Prepared, exact-identity combat for one host's quest mine.</summary>
internal sealed class QuestAmbushDirector : IDisposable
{
    /// <summary>
    /// Birth stores the plan's content hash under this key, and IsExactActor accepts a record only
    /// when this value equals its stored rift hash.
    /// </summary>
    internal const string QuestKey = "mellarel.beyond.quest.ambush";
    /// <summary>
    /// Prepare checks one role per call, in this order, and PreparationStatus reports progress
    /// against these six entries.
    /// </summary>
    private static readonly QuestAmbushRole[] Roles =
    [
        QuestAmbushRole.EntryDefender,
        QuestAmbushRole.InvestigationDefender,
        QuestAmbushRole.CameraDefender,
        QuestAmbushRole.TimerArcher,
        QuestAmbushRole.FinaleDefender,
        QuestAmbushRole.FinaleSentry
    ];
    /// <summary>
    /// Placement offsets tried in turn for each actor: the authored point, then 1.25 units along
    /// +x, -x, +z and -z; each failed TryPosition moves that actor to the next offset and wraps
    /// after five.
    /// </summary>
    private static readonly Vector2[] Alternatives =
        [Vector2.zero, new(1.25f, 0), new(-1.25f, 0), new(0, 1.25f), new(0, -1.25f)];
    /// <summary>
    /// Bound once, when the type is first used, to Pathfinding's PokeArea method by name through
    /// Harmony's AccessTools, so Prepare can call it with the Pathfinding instance as its first
    /// argument.
    /// </summary>
    private static readonly PokeAreaCall PokeArea = AccessTools.MethodDelegate<PokeAreaCall>(
        AccessTools.Method(typeof(Pathfinding), "PokeArea"));
    /// <summary>
    /// Runtime state for one slot: Birth sets Id, Tick sets Allocated once a place is accepted,
    /// Retire sets Retiring, and Candidate indexes Alternatives.
    /// </summary>
    private sealed class Actor(int index)
    {
        internal int Index { get; } = index;
        internal ZDOID Id;
        internal bool Allocated, Retiring;
        internal int Candidate;
    }
    private readonly PovAdapter _pov = new();
    private readonly string _run;
    private readonly int _slot;
    private readonly int _thread;
    private readonly long _world;
    private readonly RiftNativeScene _scene;
    private readonly CreaturePower _t10, _floor15;
    private readonly QuestAmbushPlan _plan;
    private readonly Action<string> _log;
    /// <summary>
    /// Slot i is paired with QuestAmbushPlan.Actors[i] in Tick, so both are read with the same
    /// index.
    /// </summary>
    private readonly Actor[] _actors = new Actor[43];
    /// <summary>
    /// Buffer for the non-allocating overlap test; only whether the hit count is above zero is
    /// used.
    /// </summary>
    private readonly Collider[] _hits = new Collider[4];
    /// <summary>
    /// Route points paired with a path agent type, filled while sources are checked and then
    /// consumed in order by _warm.
    /// </summary>
    private readonly List<(Vector3 Point, Pathfinding.AgentType Agent)> _navigation = [];
    private readonly HashSet<Pathfinding.AgentType> _agents = [];
    /// <summary>
    /// _source counts checked roles, _warm counts issued navigation requests, and _cursor is the
    /// next slot Tick visits.
    /// </summary>
    private int _source, _warm, _cursor;
    private bool _prepared, _stopped, _disposed;
    /// <summary>
    /// All times are in unscaled seconds from Time.unscaledTimeAsDouble.
    /// </summary>
    private double _triggeredAt, _nextBirth, _nextWarm, _nextWait;
    internal bool Started { get; private set; }
    internal bool Failed { get; private set; }
    internal string ContentHash => _plan.ContentHash;
    internal bool PreparationReady => _prepared && !Failed;
    /// <summary>
    /// While sources are checked the status shows the role count: after three roles it reads 3/6;
    /// afterwards it shows requests issued against gathered route points.
    /// </summary>
    internal string PreparationStatus => Failed || _stopped || _disposed
        ? L.Wire("Encounter preparation stopped.")
        : _prepared
        ? L.Wire("Encounter preparation ready.")
        : _source < Roles.Length
        ? L.Wire("Checking encounter sources: {0}/{1}", _source, Roles.Length)
        : L.Wire("Navigation requests issued: {0}/{1}", _warm, _navigation.Count);

    /// <summary>
    /// The run must parse as a 32-digit "N" format Guid and slot must be 0 to 3; both profiles need
    /// BalanceRule 1 and valid power, or an ArgumentException is thrown before any state is kept.
    /// </summary>
    internal QuestAmbushDirector(string run, int slot, string layoutHash, RiftNativeScene scene,
        CreaturePower t10, CreaturePower floor15, Action<string> log = null)
    {
        if (!Guid.TryParseExact(run, "N", out _) || slot is < 0 or >= 4)
            throw new ArgumentException("Quest ambush requires an exact run and slot.");
        if (t10.BalanceRule != 1 || floor15.BalanceRule != 1 || !PowerValid(t10) || !PowerValid(floor15))
            throw new ArgumentException("Quest ambush requires the current explicit T10 and Floor15 combat profiles.");
        _run = run;
        _slot = slot;
        _plan = new QuestAmbushPlan(layoutHash);
        _scene = scene;
        _t10 = t10;
        _floor15 = floor15;
        _log = log;
        // The constructing thread and the world UID read below are what MainThread and Current
        // later compare against.
        _thread = Thread.CurrentThread.ManagedThreadId;
        if (ZNet.instance?.GetWorld() == null || !ZNet.instance.IsServer())
            throw new InvalidOperationException("Only the current host prepares quest combat.");
        _world = ZNet.instance.GetWorldUID();
        for (var i = 0; i < _actors.Length; i++) _actors[i] = new(i);
    }

    /// <summary>
    /// Health and damage must each be finite, above zero and at most 10000: 10000 passes, while
    /// 10000.5, 0 or NaN fail.
    /// </summary>
    private static bool PowerValid(CreaturePower power)
        => float.IsFinite(power.Health) && power.Health > 0 && power.Health <= 10000f
        && float.IsFinite(power.Damage) && power.Damage > 0 && power.Damage <= 10000f;
    /// <summary>
    /// Becomes false after Dispose, off the server, after a different world loads, or once the
    /// scene or record managers are gone; every public step checks it, so a replaced world is never
    /// touched.
    /// </summary>
    private bool Current => !_disposed
        && ZNet.instance?.GetWorld() != null && ZNet.instance.IsServer()
        && ZNet.instance.GetWorldUID() == _world
        && ZNetScene.instance != null && ZDOMan.instance != null;

    private void MainThread()
    {
        if (Thread.CurrentThread.ManagedThreadId != _thread)
            throw new InvalidOperationException("Quest native work requires its host main thread.");
    }

    /// <summary>Exact native preparation: finite sources first, then paced navigation requests.</summary>
    internal bool Prepare()
    {
        MainThread();
        // Returns false without progress when the world, scene or pathfinding is not ready, so
        // callers simply call again later.
        if (!Current || _stopped || Failed || !_scene.Ready || Pathfinding.instance == null) return false;
        if (!_pov.CanStart) throw new InvalidOperationException(
            "Enable Path of Valheiman's difficulty system before entering this quest mine.");
        // This readiness check runs before the prepared shortcut, so even a finished preparation
        // reports false while it fails.
        if (!RiftCreatures.PrepareQuestStep()) return false;
        if (_prepared) return true;
        var roles = Roles;
        if (_source < roles.Length)
        {
            // The first plan definition whose role matches is used for this role.
            var authored = roles[_source];
            var actor = new QuestAmbushActor();
            foreach (var definition in QuestAmbushPlan.Actors)
                if (definition.Role == authored) { actor = definition; break; }
            var prefab = EnemyPrefabRegistry.Require(actor.Prefab);
            var character = prefab.GetComponent<Character>();
            var ai = prefab.GetComponent<MonsterAI>();
            // A source needs Character, MonsterAI, RiftEnemyAgent and RiftKillCredit plus finite
            // positive health, otherwise preparation throws rather than waits.
            if (character == null || ai == null || prefab.GetComponent<RiftEnemyAgent>() == null
                || prefab.GetComponent<RiftKillCredit>() == null || !float.IsFinite(character.m_health) || character.m_health <= 0)
                throw new InvalidOperationException("Quest native combat source is incomplete: " + actor.Prefab);
            var body = RiftCreatures.MeasureBody(prefab);
            // A 0.01 tolerance applies: an authored radius of 0.6 accepts a measured 0.61 but
            // rejects 0.62.
            if (body.Radius > actor.Radius + 0.01f || body.Height > actor.Height + 0.01f)
                throw new InvalidOperationException("Quest native body exceeds its authored supported reserve: " + actor.Prefab);
            BeyondCombatEffects.ValidateLoadout(prefab);
            // Only the first role with a given agent type adds the route; later roles sharing that
            // type add no duplicate requests.
            if (_agents.Add(ai.m_pathAgentType))
                foreach (var (xOffset, zOffset) in QuestLandscapeLayout.For(1).Route)
                    _navigation.Add((_scene.ActorPoint(0, xOffset, 0, zOffset), ai.m_pathAgentType));
            // One role per call spreads the prefab checks across frames; false means more work
            // remains.
            _source++;
            return false;
        }
        if (_warm < _navigation.Count)
        {
            // Requests are paced at one per 0.05 seconds, so forty route points take at least
            // about two seconds.
            if (Time.unscaledTimeAsDouble < _nextWarm) return false;
            var request = _navigation[_warm++];
            PokeArea(Pathfinding.instance, request.Point, request.Agent);
            _nextWarm = Time.unscaledTimeAsDouble + 0.05;
            return false;
        }
        // From here on the shortcut above returns true on every call whose earlier checks pass.
        _prepared = true;
        return true;
    }

    internal void Trigger()
    {
        MainThread();
        // Repeated calls after the start, or after a stop or failure, do nothing.
        if (Started || _stopped || Failed || !Current) return;
        if (!_prepared) throw new InvalidOperationException("Quest ambush was triggered before its native preparation.");
        Started = true;
        _triggeredAt = Time.unscaledTimeAsDouble;
        // The first birth waits at least two seconds after the trigger.
        _nextBirth = _triggeredAt + 2;
        _log?.Invoke("Quest ambush started: run=" + _run + ", tier=10, finite=" + QuestAmbushPlan.Actors.Count
            + ", normal native level=2, modifiers=0.");
    }

    /// <summary>One owned, bounded native sound at the given position. No sound is invented or global.</summary>
    internal static void PlayArrivalCue(Vector3 position)
    {
        GameObject cue = null;
        try
        {
            // Nothing plays on a headless server or before the quest creatures are ready.
            if (ServerPresentation.Headless || !RiftCreatures.QuestReady) return;
            var prefab = EnemyPrefabRegistry.Require("mellarel.beyond.rift.native_fuling_brute");
            var alerted = prefab.GetComponent<MonsterAI>().m_alertedEffects?.m_effectPrefabs;
            if (alerted == null) return;
            // The first alerted effect with a usable first clip of at most 15 seconds wins, and
            // exactly one cue object is made.
            foreach (var effect in alerted)
            {
                if (effect.m_prefab == null) continue;
                var audio = effect.m_prefab.GetComponentInChildren<ZSFX>(true)?.m_audioClips;
                if (audio == null || audio.Length == 0) continue;
                var clip = audio[0];
                if (clip == null || !float.IsFinite(clip.length) || clip.length <= 0 || clip.length > 15) continue;
                var source = effect.m_prefab.GetComponentInChildren<AudioSource>(true);
                cue = new GameObject("Quest incoming war cry");
                cue.transform.position = position;
                var player = cue.AddComponent<AudioSource>();
                player.playOnAwake = false;
                player.loop = false;
                player.spatialBlend = 1;
                player.rolloffMode = AudioRolloffMode.Linear;
                player.minDistance = 12;
                player.maxDistance = 120;
                // Volume and mixer group are copied from the effect's own AudioSource when it has
                // one, else full volume clamped to 0..1 is used.
                player.volume = Mathf.Clamp01(source ? source.volume : 1);
                if (source) player.outputAudioMixerGroup = source.outputAudioMixerGroup;
                player.PlayOneShot(clip);
                // The cue object removes itself half a second after its clip ends.
                UnityEngine.Object.Destroy(cue, clip.length + 0.5f);
                return;
            }
        }
        catch (Exception error)
        {
            // A partly built cue is removed, and the failure is only logged, not rethrown.
            if (cue) UnityEngine.Object.Destroy(cue);
            BeyondPlugin.Instance?.LoggerForWorld(
                "Quest native warning audio was unavailable: " + error.GetBaseException().Message);
        }
    }

    internal void Tick(IReadOnlyList<(long Id, Vector3 Position)> players)
    {
        MainThread();
        // Without any player in the list nothing is placed, since placement measures distance to
        // players.
        if (!Current || !_scene.Ready || !Started || _stopped || Failed || players.Count == 0) return;
        // Gates births: two seconds after Trigger, then 0.6 seconds after each birth.
        if (Time.unscaledTimeAsDouble < _nextBirth) return;
        var startedTicks = Stopwatch.GetTimestamp();
        var rejected = 0;
        // At most one full pass over the slots, starting after where the last tick stopped so
        // every slot gets its turn.
        for (var visited = 0; visited < _actors.Length; visited++)
        {
            var index = _cursor;
            _cursor = (_cursor + 1) % _actors.Length;
            var actor = _actors[index];
            var definition = QuestAmbushPlan.Actors[index];
            // Slots already allocated, or whose authored delay since the trigger has not passed,
            // cost nothing.
            if (actor.Allocated || Time.unscaledTimeAsDouble < _triggeredAt + definition.Delay) continue;
            // The third due slot, or two milliseconds of work, ends the tick, so at most two
            // placements are tried; the cursor has already moved past that slot, so the next tick
            // resumes after it.
            if (rejected++ == 2
                || (Stopwatch.GetTimestamp() - startedTicks) * 1000.0 / Stopwatch.Frequency >= 2.0) return;
            var prefab = EnemyPrefabRegistry.Require(definition.Prefab);
            if (!TryPosition(actor, definition, prefab, players, out var point)) continue;
            // Allocated is set before Birth, so a throwing Birth is never retried; Failed then
            // blocks all later ticks and the error is rethrown.
            actor.Allocated = true;
            _nextBirth = Time.unscaledTimeAsDouble + .6;
            try { Birth(actor, definition, prefab, point); }
            catch (Exception error)
            {
                Failed = true;
                _log?.Invoke("Quest ambush birth stopped; exact native actors and property retained: "
                    + error.GetBaseException().Message);
                throw;
            }
            // At most one actor is born per tick.
            return;
        }
    }

    /// <summary>
    /// Instantiates one allocated ambush actor and stamps the identity IsExactActor reads back,
    /// then gives it the tier-10 quest profile: native level 2, no modifiers, the T10 power scaled
    /// by its role, and the Floor15 XP baseline. Actor 0 is the stationary brute, whose fixed
    /// health budget is stamped before configuration and published after it; every other actor
    /// publishes its quest guard health.
    /// </summary>
    private void Birth(Actor actor, QuestAmbushActor definition, GameObject prefab, Vector3 point)
    {
        // Every actor faces the rotation of room 0.
        var instance = UnityEngine.Object.Instantiate(prefab, point, _scene.RoomRotation(0));
        var view = instance.GetComponent<ZNetView>();
        // A body without a valid network record is removed at once, so no local-only actor remains.
        if (view == null || !view.IsValid())
        {
            UnityEngine.Object.Destroy(instance);
            throw new InvalidOperationException("Quest ambush allocation has no native network record.");
        }
        var native = view.GetZDO();
        // This record id is what MatchesActor and Retire compare against.
        actor.Id = native.m_uid;
        native.Set("mellarel.beyond.run", _run);
        native.Set("mellarel.beyond.rift.run", _run);
        native.Set("mellarel.beyond.rift.actor", actor.Index);
        native.Set("mellarel.beyond.rift.hash", _plan.ContentHash);
        native.Set("mellarel.beyond.rift.slot", _slot);
        native.Set(QuestKey, _plan.ContentHash);
        native.Set("mellarel.beyond.home", point);
        native.Set(RiftXpBridge.Floor15BaselineKey, _floor15.Health);
        var body = instance.GetComponent<Character>();
        var ai = instance.GetComponent<MonsterAI>();
        ai.SetDespawnInDay(false);
        ai.SetEventCreature(false);
        // Actor 0 is the stationary brute of the mine; every other actor is an ordinary guard.
        var brute = actor.Index == 0;
        if (brute) QuestCaveTrollHealth.Stamp(body, native, _slot, _run, _plan.LayoutHash, 1);
        // Example: with T10 health 1000 and a HealthFactor of 1.5 the actor gets 1500 health,
        // named health is scaled by the same factor, and damage uses DamageFactor instead.
        _pov.ConfigureSpawn(body, 2, 0, new CreaturePower(_t10.Health * definition.HealthFactor,
                _t10.Damage * definition.DamageFactor, _t10.NamedHealth * definition.HealthFactor,
                _t10.BalanceRule, _t10.Difficulty),
            RiftTierProgression.LootFloor(10, 1), initializeRiftHealth: true, riftBoss: brute);
        if (brute) QuestCaveTrollHealth.Initialize(body);
        else PovSpawnHealth.InitializeQuestGuard(body, _run, _slot, _plan.LayoutHash, 1);
        _log?.Invoke("Quest ambush actor born: run=" + _run + ", actor=" + actor.Index + ", role=" + definition.Role
            + ", native=" + actor.Id + ", maximum=" + body.GetMaxHealth() + ".");
    }

    /// <summary>Validates the full normal route and immediate native support/headroom/player reserve.</summary>
    private bool TryPosition(Actor actor, QuestAmbushActor definition, GameObject prefab,
        IReadOnlyList<(long Id, Vector3 Position)> players, out Vector3 point)
    {
        point = default;
        var body = RiftCreatures.MeasureBody(prefab);
        // The larger of the measured and authored body sizes is reserved.
        var radius = Math.Max(body.Radius, definition.Radius);
        var height = Math.Max(body.Height, definition.Height);
        var offset = Alternatives[actor.Candidate];
        actor.Candidate = (actor.Candidate + 1) % Alternatives.Length;
        var x = definition.X + offset.x;
        var z = definition.Z + offset.y;
        if (!QuestAmbushPlan.Supported(x, z, radius)) return Waiting("unsupported authored reserve");
        var ground = _scene.ActorPoint(0, x, 0, z);
        var layers = LayerMask.GetMask("static_solid");
        // The static floor must be hit from 1.5 units above within 3 units, lie within 0.65 of the
        // expected height, and have a normal with y of at least 0.8, about 37 degrees of slope at
        // most.
        if (!Physics.Raycast(ground + Vector3.up * 1.5f, Vector3.down, out var floor, 3, layers, QueryTriggerInteraction.Ignore)
            || Math.Abs(floor.point.y - ground.y) > .65f || floor.normal.y < .8f) return Waiting("native floor support");
        // The body starts 0.08 above the floor hit.
        point = floor.point + Vector3.up * .08f;
        // Example: radius 0.5 and height 2 give half 0.5, so the capsule's sphere centres sit at
        // 0.55 and 1.5, testing from 0.05 to 2.0 above the point.
        var half = Math.Min(radius, height * .49f);
        if (Physics.OverlapCapsuleNonAlloc(point + Vector3.up * (half + .05f), point + Vector3.up * Math.Max(half, height - half),
            half, _hits, layers, QueryTriggerInteraction.Ignore) > 0) return Waiting("native body/headroom clearance");
        foreach (var player in players)
            if ((player.Position - point).sqrMagnitude < (8 + radius) * (8 + radius)) return Waiting("player safety distance");
        // A living character blocks when it is vertically within the body height and horizontally
        // closer than both radii plus 0.5.
        foreach (var character in Character.GetAllCharacters())
            if (character != null && !character.IsDead() && Math.Abs(character.transform.position.y - point.y) < height
                && new Vector2(character.transform.position.x - point.x, character.transform.position.z - point.z)
                    .sqrMagnitude < (radius + character.GetRadius() + .5f) * (radius + character.GetRadius() + .5f))
                return Waiting("occupied native body reserve");
        if (Pathfinding.instance == null) return Waiting("native navigation unavailable");
        var agent = prefab.GetComponent<MonsterAI>().m_pathAgentType;
        var checks = 0;
        foreach (var (xOffset, zOffset) in QuestLandscapeLayout.For(1).Route)
        {
            var target = _scene.ActorPoint(0, xOffset, 0, zOffset);
            float distance = (target - point).sqrMagnitude;
            // Only route points between 4 and 35 units away (squared 16 and 1225) with a level
            // static floor are tested.
            if (distance < 16 || distance > 1225
                || !Physics.Raycast(target + Vector3.up * 1.5f, Vector3.down, out var hit, 3, layers, QueryTriggerInteraction.Ignore)
                || hit.normal.y < .8f) continue;
            // At most two path queries run; the first found path accepts the place.
            if (checks++ == 2) break;
            if (Pathfinding.instance.HavePath(point, hit.point + Vector3.up * .08f, agent)) return true;
        }
        return Waiting("full native route warming or blocked");
    }

    /// <summary>
    /// Logs at most once per 30 seconds whatever the reason, and always returns false so callers
    /// can return it directly.
    /// </summary>
    private bool Waiting(string reason)
    {
        if (Time.unscaledTimeAsDouble >= _nextWait)
        {
            _nextWait = Time.unscaledTimeAsDouble + 30;
            _log?.Invoke("Quest ambush placement waits: run=" + _run + ", reason=" + reason
                + "; authored support and player clearance retained.");
        }
        return false;
    }

    /// <summary>Exact current host identity; no ordinary runtime record or predicted actor qualifies.</summary>
    internal static bool IsExactActor(ZDO actor, string run, int slot, string layoutHash)
    {
        // The run and slot must be well formed and both run keys and the slot key must match the
        // record, which must also pass RiftCreatures.Owned.
        if (actor == null || !actor.IsValid() || !Guid.TryParseExact(run, "N", out _) || slot is < 0 or >= 4
            || actor.GetString("mellarel.beyond.run", "") != run
            || actor.GetString("mellarel.beyond.rift.run", "") != run
            || actor.GetInt("mellarel.beyond.rift.slot", -1) != slot
            || !RiftCreatures.Owned(actor)) return false;
        var index = actor.GetInt("mellarel.beyond.rift.actor", -1);
        if (index < 0 || index >= QuestAmbushPlan.Actors.Count) return false;
        QuestAmbushPlan plan;
        // An invalid layout hash makes the plan constructor throw, which is read as no match.
        try { plan = new QuestAmbushPlan(layoutHash); }
        catch (ArgumentException) { return false; }
        var fact = actor.GetString("mellarel.beyond.rift.hash", "");
        var definition = new QuestAmbushActor();
        try
        {
            // The stored hash must yield this index's definition, the record's prefab must be that
            // definition's prefab hash, and the quest key must hold the same hash.
            return plan.TryActor(fact, index, out definition)
                && actor.GetPrefab() == definition.Prefab.GetStableHashCode()
                && actor.GetString(QuestKey, "") == fact;
        }
        catch (ArgumentException) { return false; }
    }
    internal bool MatchesActor(ZDO actor)
    {
        // Beyond the stamps, the slot must be allocated, not retiring and hold this exact record
        // id, so a record carrying the same stamps under another id fails.
        if (!Started || !IsExactActor(actor, _run, _slot, _plan.LayoutHash)) return false;
        var index = actor.GetInt("mellarel.beyond.rift.actor", -1);
        var expected = _actors[index];
        return expected.Allocated && !expected.Retiring && expected.Id == actor.m_uid;
    }

    /// <summary>Native destruction of remaining expected actors, at most two per call; true once none remain.</summary>
    internal bool Retire()
    {
        MainThread();
        // Stopping is set first, even when the world is no longer current, so later Trigger, Tick
        // and Prepare calls do nothing.
        _stopped = true;
        if (!Current) return false;
        var remainingCascades = 2;
        var retained = false;
        foreach (var expected in _actors)
        {
            // Unallocated slots and slots without a record id are skipped.
            if (!expected.Allocated || expected.Id == default) continue;
            var authored = ZDOMan.instance.GetZDO(expected.Id);
            // A record that no longer exists counts as retired.
            if (authored == null) continue;
            // A slot whose record now carries another index or identity throws instead of
            // destroying it.
            if (authored.GetInt("mellarel.beyond.rift.actor", -1) != expected.Index
                || !IsExactActor(authored, _run, _slot, _plan.LayoutHash))
                throw new InvalidOperationException("Quest actor identity changed; native record and property retained.");
            retained = true;
            var instance = ZNetScene.instance.FindInstance(expected.Id);
            // A record at zero health is left alone while its body is loaded, or when it lacks the
            // death flag; it still counts as retained, so Retire keeps returning false while it
            // exists.
            if (authored.GetFloat(ZDOVars.s_health, 1) <= 0
                && (instance != null || !authored.GetBool("mellarel.beyond.rift.death", false)))
                continue;
            // Only two destructions per call; the rest wait for later calls.
            if (remainingCascades-- <= 0) continue;
            expected.Retiring = true;
            // This session claims ownership of the record before destroying it.
            authored.SetOwner(ZDOMan.GetSessionID());
            if (instance)
            {
                var drop = instance.GetComponent<CharacterDrop>();
                // Drops are disabled so the destroyed body leaves no loot.
                if (drop) drop.SetDropsEnabled(false);
                ZNetScene.instance.Destroy(instance);
            }
            else ZDOMan.instance.DestroyZDO(authored);
        }
        // True only when no allocated slot still has a record.
        return !retained;
    }

    public void Dispose()
    {
        // Current is false from now on, so every later native step returns early; no actor is
        // destroyed here, only by Retire.
        _disposed = true;
        _stopped = true;
        _navigation.Clear();
        _agents.Clear();
    }

    /// <summary>
    /// The first parameter receives the Pathfinding instance the bound method runs on.
    /// </summary>
    private delegate void PokeAreaCall(Pathfinding navigation, Vector3 point, Pathfinding.AgentType agent);
}
