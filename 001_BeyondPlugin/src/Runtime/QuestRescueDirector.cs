/*
 * Builds and runs a host-side rescue encounter on one thread. Prepare is polled and does at most
 * one step per call: it validates the source prefabs, pokes navigation along the escort route,
 * checks each route segment, births 24 guards and then the captive, rechecks the route, and admits
 * the roster. Only after all of that does it return true. Tick then keeps ownership of the guards
 * and the captive, spots deaths and walks the captive along the route, while TryRelease opens the
 * cage once every initial guard is dead and arms a reinforcement wave. ReportDeath and
 * ObserveDeath accept only records that match this run, slot, hash and allocated id. Fail latches
 * the first error, and Retire and Dispose tear the encounter down.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Beyond.Core;
using Beyond.Plugin.Integration;
using Beyond.Plugin.World;

namespace Beyond.Plugin.Runtime
{
  internal sealed partial class QuestRescueDirector : IDisposable
  {
    /// <summary>
    /// Holds the plan's content hash on every actor this director stamps; IsGuardRecord requires it
    /// to be 64 characters and equal to the rift hash, and MatchesActor requires it to equal this
    /// plan's hash.
    /// </summary>
    internal const string QuestKey = "mellarel.beyond.quest.rescue";
    /// <summary>
    /// A record with this flag set passes NativeDeathProof, and NativePreparationProblem treats it
    /// as not alive even when its health is still positive.
    /// </summary>
    internal const string NativeDeathKey = "mellarel.beyond.quest.rescue.nativeDeath";
    /// <summary>
    /// Seconds between guard births during preparation; 24 births therefore take at least 23 × 0.3
    /// = 6.9 seconds of unscaled time.
    /// </summary>
    private const double PreparationBirthInterval = .3;

    /// <summary>
    /// Prepare's source stage walks this array with _source, and the index just past its end (6)
    /// stands for the captive, so the stage takes seven calls. Only the first plan guard with each
    /// role is measured and validated.
    /// </summary>
    private static readonly QuestAmbushRole[] Roles =
    {
      QuestAmbushRole.Skeleton,
      QuestAmbushRole.Drake,
      QuestAmbushRole.Greyling,
      QuestAmbushRole.Greydwarf,
      QuestAmbushRole.Elite,
      QuestAmbushRole.Troll
    };

    /// <summary>
    /// Plan-space offsets tried in turn when placing a guard; each guard's Candidate cycles 0 to 4
    /// and wraps back to the authored point itself.
    /// </summary>
    private static readonly Vector2[] Alternatives =
    {
      Vector2.zero, new Vector2(1.25f, 0f), new Vector2(-1.25f, 0f),
      new Vector2(0f, 1.25f), new Vector2(0f, -1.25f)
    };
    /// <summary>
    /// Bound once when the class initialises, by looking up the Pathfinding method named PokeArea
    /// through reflection, so non-public visibility does not block the call.
    /// </summary>
    private static readonly PokeAreaCall PokeArea =
      AccessTools.MethodDelegate<PokeAreaCall>(
        AccessTools.Method(typeof(Pathfinding), "PokeArea"));

    /// <summary>
    /// An open-instance shape: the Pathfinding object is passed as the first argument on every
    /// call.
    /// </summary>
    private delegate void PokeAreaCall(Pathfinding navigation, Vector3 point, Pathfinding.AgentType agent);

    /// <summary>
    /// Per-slot state for one quest actor; Index is the actor index stamped on the record and also
    /// its position in _guards.
    /// </summary>
    private sealed class Guard
    {
      internal readonly int Index;
      /// <summary>
      /// Network id of the born actor; it stays default until BirthGuard instantiates it.
      /// </summary>
      internal ZDOID Id;
      /// <summary>
      /// Allocated is set before a birth is attempted, Dead is set only by ObserveDeath or
      /// ReportDeath, and Retiring makes MatchesActor reject the record once Retire has started
      /// removing it.
      /// </summary>
      internal bool Allocated, Dead, Retiring;
      /// <summary>
      /// Next index into Alternatives to try for this slot.
      /// </summary>
      internal int Candidate;
      /// <summary>
      /// Last two distinct owner session ids seen through ObserveAuthority; ReportDeath accepts a
      /// death report only from one of these two peers.
      /// </summary>
      internal long Authority, PreviousAuthority;
      /// <summary>
      /// The AI disabled during preparation, together with its enabled state before it was
      /// disabled; RestorePreparationAI puts that state back and clears the reference.
      /// </summary>
      internal MonsterAI PreparationAI;
      internal bool PreparationAIEnabled;
      internal Guard(int index) => Index = index;
    }

    private readonly PovAdapter _pov = new PovAdapter();
    private readonly string _run;
    private readonly int _slot;
    private readonly int _thread;
    private readonly long _world;
    private readonly RiftNativeScene _scene;
    private readonly QuestRescuePlan _plan;
    private readonly CreaturePower _t10, _floor15;
    private readonly Action<string> _log;
    /// <summary>
    /// One slot for each actor index from 0 to 36, the range IsExactActor accepts; the constructor
    /// fills every slot, so no entry is null.
    /// </summary>
    private readonly Guard[] _guards = new Guard[37];
    private readonly QuestRescueAdmission _admission = new QuestRescueAdmission();
    private readonly QuestRescueReinforcements _reinforcements = new QuestRescueReinforcements();
    /// <summary>
    /// Four-element buffer for capsule overlap queries; only whether the hit count is above zero is
    /// used.
    /// </summary>
    private readonly Collider[] _hits = new Collider[4];
    /// <summary>
    /// Route vertices in world space, each paired with the captive's agent type; filled when the
    /// captive source is validated and cleared by Dispose.
    /// </summary>
    private readonly List<(Vector3 Point, Pathfinding.AgentType Agent)> _navigation = new List<(Vector3, Pathfinding.AgentType)>();
    /// <summary>
    /// _source is the source-stage cursor and _warm counts pokes up to the route length, while
    /// _warmCursor keeps rotating. _route, _waypoint and _birth start where the route stage, the
    /// escort and the guard births begin; route index 0 is never checked as a segment start or used
    /// as an escort target.
    /// </summary>
    private int _source, _route = 1, _warm, _warmCursor, _waypoint = 1, _birth;
    private bool _prepared, _disposed, _stopped, _npcAllocated;
    private bool _finalRouteCheck;
    /// <summary>
    /// Lowest maximum health among ordinary initial guards, kept at infinity until the first one is
    /// born; BirthNpc refuses to run while it is still infinite.
    /// </summary>
    private float _ordinaryMinimumHealth = float.PositiveInfinity;
    /// <summary>
    /// Time gates in unscaled seconds; an action runs only once the current time reaches its gate.
    /// </summary>
    private double _nextWarm, _nextBirth, _nextTick, _nextWait, _nextPath, _nextAmbushBirth;
    /// <summary>
    /// Last logged wait reason. PreparationStatus compares it with exact reason strings, so those
    /// strings must match the ones Prepare, TryGuardPosition and WaitingForPath pass to Waiting.
    /// </summary>
    private string _waitReason = "";
    private int _ordinaryHealthCount;
    private Pathfinding.AgentType _escortAgent;
    private ZDOID _npc;
    /// <summary>
    /// Increases with every CaptureGuardMap snapshot, so a consumer can order the snapshots.
    /// </summary>
    private long _mapSequence;
    private readonly QuestNavigationProgress _navigationProgress = new QuestNavigationProgress();

    internal bool Failed { get; private set; }
    /// <summary>
    /// True only after preparation succeeds without failure and once every initial guard slot is
    /// both allocated and dead; reinforcement slots are ignored.
    /// </summary>
    internal bool Clear
    {
      get
      {
        if (!_prepared || Failed) return false;
        for (int i = 0; i < _guards.Length; ++i)
          if (QuestRescuePlan.IsInitialGuard(i)
              && (!_guards[i].Allocated || !_guards[i].Dead)) return false;
        return true;
      }
    }
    internal bool Rescued { get; private set; }
    internal bool EscortArrived { get; private set; }
    internal bool AutoFinishing { get; private set; }
    internal string Failure { get; private set; } = "";
    internal string ContentHash => _plan.ContentHash;
    internal bool PreparationReady => _prepared && !Failed;
    /// <summary>
    /// Mirrors the stage order of Prepare, so the first unfinished stage supplies the message; for
    /// example, _source 3 reads "3/7", because the captive counts as the seventh source.
    /// </summary>
    internal string PreparationStatus
    {
      get
      {
        if (Failed || _stopped || _disposed) return L.Wire("Encounter preparation stopped.");
        if (_prepared) return L.Wire("Encounter preparation ready.");
        if (_source <= Roles.Length)
          return L.Wire("Checking encounter sources: {0}/{1}",
            _source, Roles.Length + 1);
        if (_warm < _navigation.Count)
          return L.Wire("Navigation requests issued: {0}/{1}",
            _warm, _navigation.Count);
        if (_route < QuestRescuePlan.EscortRoute.Count - 1)
        {
          // Segments run from route index 1 to Count - 2. With 10 route points that is segments 1
          // to 8, shown as "n/8".
          int total = QuestRescuePlan.EscortRoute.Count - 2;
          if (_waitReason == "native exterior escort floor segment " + _route)
            return L.Wire("Waiting for walkable escort ground: segment {0}/{1}",
              _route, total);
          bool waitingForTransition = _waitReason == "native exterior escort path segment " + _route;
          if (_finalRouteCheck)
            return waitingForTransition
              ? L.Wire("Waiting for the final escort path: segment {0}/{1}", _route, total)
              : L.Wire("Rechecking escort path segment {0}/{1}", _route, total);
          return waitingForTransition
            ? L.Wire("Waiting for escort path segment {0}/{1}", _route, total)
            : L.Wire("Checking escort path segment {0}/{1}", _route, total);
        }
        // Guard births run in plan order up to the fixed count of 24 used by Prepare.
        if (_birth < 24)
        {
          if (_waitReason == "native guard route actor " + _birth)
            return L.Wire("Waiting for guard paths: {0}/{1}", _birth, 24);
          if (_waitReason == "native guard floor/body reserve actor " + _birth)
            return L.Wire("Finding safe guard positions: {0}/{1}", _birth, 24);
          return L.Wire("Preparing mine guards: {0}/{1}", _birth, 24);
        }
        if (!_npcAllocated) return L.Wire("Preparing the captive.");
        if (!_finalRouteCheck) return L.Wire("Preparing the final escort route check.");
        if (_admission.NextGuard < 24)
          return L.Wire("Checking prepared guards: {0}/{1}", _admission.NextGuard, 24);
        return L.Wire("Checking the prepared captive.");
      }
    }
    /// <summary>
    /// Null when the host is no longer current, the captive has not been allocated or its record no
    /// longer matches; otherwise it prefers the loaded object's transform over the stored record
    /// position.
    /// </summary>
    internal Vector3? NpcPosition
    {
      get
      {
        if (!Current || !_npcAllocated) return null;
        ZDO z = ZDOMan.instance.GetZDO(_npc);
        if (z == null || !QuestRescueNpc.Matches(z, _run, _slot, _plan.ContentHash)) return null;
        GameObject go = ZNetScene.instance.FindInstance(_npc);
        return go == null ? z.GetPosition() : go.transform.position;
      }
    }

    internal QuestRescueDirector(string run, int slot, string layoutHash,
      RiftNativeScene scene, CreaturePower t10, CreaturePower floor15,
      Action<string> log = null)
    {
      // The run must be a 32-hex-digit GUID in "N" format, and the slot must be from 0 to 3.
      if (!Guid.TryParseExact(run, "N", out _) || slot < 0 || slot >= 4)
        throw new ArgumentException("Quest rescue requires an exact run and slot.");
      // Both profiles must use balance rule 1 and have finite health and damage greater than 0 and
      // no more than 10000.
      if (t10.BalanceRule != 1 || floor15.BalanceRule != 1
          || !PowerValid(t10) || !PowerValid(floor15))
        throw new ArgumentException("Quest rescue requires explicit current T10 and Floor15 profiles.");
      if (ZNet.instance?.GetWorld() == null || !ZNet.instance.IsServer())
        throw new InvalidOperationException("Only the current host prepares a quest rescue.");
      _run = run; _slot = slot; _scene = scene; _plan = new QuestRescuePlan(layoutHash);
      _t10 = t10; _floor15 = floor15; _log = log;
      // The world id lets Current notice that another world has loaded, and the thread id lets
      // MainThread reject calls from other threads.
      _world = ZNet.instance.GetWorldUID();
      _thread = System.Threading.Thread.CurrentThread.ManagedThreadId;
      // Filled up front, so lookups by actor index never hit null.
      for (int i = 0; i < _guards.Length; ++i) _guards[i] = new Guard(i);
    }

    private static bool PowerValid(CreaturePower power) =>
      float.IsFinite(power.Health) && power.Health > 0f && power.Health <= 10000f &&
      float.IsFinite(power.Damage) && power.Damage > 0f && power.Damage <= 10000f;
    private static bool Finite(Vector3 point) =>
      float.IsFinite(point.x) && float.IsFinite(point.y) && float.IsFinite(point.z);
    /// <summary>
    /// False after Dispose, when this process is not the server, or when the loaded world differs
    /// from the one captured at construction.
    /// </summary>
    private bool Current => !_disposed && ZNet.instance?.GetWorld() != null && ZNet.instance.IsServer() &&
      ZNet.instance.GetWorldUID() == _world && ZNetScene.instance != null && ZDOMan.instance != null;
    private void MainThread()
    {
      if (System.Threading.Thread.CurrentThread.ManagedThreadId != _thread)
        throw new InvalidOperationException("Quest rescue native work requires its host main thread.");
    }

    /// <summary>
    /// Returns true only once the whole encounter is prepared; each call does at most one step and
    /// otherwise returns false, so the caller polls it. Exceptions from missing prerequisites or
    /// failed births reach the caller, and a failed birth latches Fail first.
    /// </summary>
    internal bool Prepare()
    {
      MainThread();
      if (!Current || _stopped || Failed || !_scene.Ready ||
          Pathfinding.instance == null)
        return false;
      // Once prepared, later calls return true without checking anything again.
      if (_prepared) return true;
      if (!_pov.CanStart) throw new InvalidOperationException(
        "Enable Path of Valheiman's difficulty system before entering this quest mine.");
      // Both of these are polled conditions, so false here only means try again on a later call.
      if (!RiftCreatures.PrepareQuestStep() || !QuestRescueNpc.Ready) return false;
      if (_source <= Roles.Length)
      {
        GameObject prefab;
        // The captive is the last source.
        if (_source == Roles.Length)
          prefab = EnemyPrefabRegistry.Require("mellarel.beyond.quest.rescued_dverger");
        else
        {
          QuestAmbushActor role = default;
          // The first plan guard with this role supplies the prefab and the authored radius and
          // height that the measured body must fit.
          foreach (var candidate in QuestRescuePlan.Guards)
            if (candidate.Role == Roles[_source]) { role = candidate; break; }
          prefab = EnemyPrefabRegistry.Require(role.Prefab);
          if (prefab.GetComponent<RiftEnemyAgent>() == null ||
              prefab.GetComponent<RiftKillCredit>() == null)
            throw new InvalidOperationException("Quest guard lacks exact native enemy ownership support.");
          RiftBodyBounds measured = RiftCreatures.MeasureBody(prefab);
          // A tolerance of 0.01: with an authored radius of 0.8, a measured radius of up to 0.81
          // passes.
          if (measured.Radius > role.Radius + .01f || measured.Height > role.Height + .01f)
            throw new InvalidOperationException("Quest guard body exceeds its authored reserve.");
          BeyondCombatEffects.ValidateLoadout(prefab);
        }
        Character character = prefab.GetComponent<Character>();
        MonsterAI ai = prefab.GetComponent<MonsterAI>();
        if (character == null || ai == null || !float.IsFinite(character.m_health) || character.m_health <= 0f)
          throw new InvalidOperationException("Quest rescue native source is incomplete.");
        if (_source == Roles.Length)
        {
          // The captive's agent type is used for every route poke, segment check and navmesh
          // probe.
          _escortAgent = ai.m_pathAgentType;
          // The navigation path is the authored route's own vertices.
          foreach (var point in QuestRescuePlan.EscortRoute)
            _navigation.Add((_scene.ActorPoint(0, point.X, 0f, point.Z), _escortAgent));
        }
        // One source per call; the route stage cannot start until _source passes Roles.Length.
        _source++;
        return false;
      }
      // Called on every call from here on, so pokes keep cycling along the route through the later
      // stages.
      WarmNavigation();
      // Segment checks wait until each route point has been poked once; at one poke per 0.1 s, a
      // 12-point route needs about 1.2 s.
      if (_warm < _navigation.Count) return false;

      if (_route < QuestRescuePlan.EscortRoute.Count - 1)
      {
        // Segment attempts are limited to ten a second, and both endpoints are grounded again on
        // each attempt.
        if (Time.unscaledTimeAsDouble < _nextPath) return false;
        _nextPath = Time.unscaledTimeAsDouble + .1;
        var from = QuestRescuePlan.EscortRoute[_route];
        var to = QuestRescuePlan.EscortRoute[_route + 1];
        if (!TryGroundedPoint(from.X, from.Z, out var previous) ||
            !TryGroundedPoint(to.X, to.Z, out var next))
          return Waiting("native exterior escort floor segment " + _route);
        if (!Pathfinding.instance.HavePath(previous, next, _escortAgent))
          return WaitingForPath(previous, next);
        // Progress is reported to _navigationProgress, which NavigationWaitExpired consults before
        // giving up on a segment.
        _navigationProgress.Advanced();
        _route++;
        return false;
      }

      // The birth gate is set after each guard birth, which spaces births by
      // PreparationBirthInterval.
      if (Time.unscaledTimeAsDouble < _nextBirth) return false;
      if (_birth < 24)
      {
        // A failed placement attempt still advances the guard's candidate, so the next call, at
        // most 0.1 s later, tries the next offset.
        if (Time.unscaledTimeAsDouble < _nextPath) return false;
        _nextPath = Time.unscaledTimeAsDouble + .1;
        var definition = QuestRescuePlan.Guards[_birth];
        var guard = _guards[definition.Index];
        GameObject prefab = EnemyPrefabRegistry.Require(definition.Prefab);
        if (!TryGuardPosition(guard, definition, prefab, out Vector3 point))
          return false;
        // The slot is marked allocated before the birth, and _birth advances only if BirthGuard
        // returns. On an exception the encounter is failed and the exception is rethrown to the
        // caller.
        guard.Allocated = true;
        _nextBirth = Time.unscaledTimeAsDouble + PreparationBirthInterval;
        try { BirthGuard(guard, definition, prefab, point); ++_birth; }
        catch (Exception e) { Fail(L.Text("The mine guards could not be prepared."), e); throw; }
        return false;
      }
      if (!_npcAllocated)
      {
        GameObject prefab = EnemyPrefabRegistry.Require("mellarel.beyond.quest.rescued_dverger");
        // The captive uses the fixed cage point (0, 140), with no alternative offsets, and waits
        // until that spot is clear.
        if (!TrySupportedPosition(0f, 140f, prefab, out Vector3 point))
          return Waiting("native captive floor/body reserve");
        _npcAllocated = true;
        try { BirthNpc(prefab, point); }
        catch (Exception e) { Fail(L.Text("The captive could not be prepared."), e); throw; }
        return false;
      }
      // With guards and captive now placed, the route stage runs again from segment 1 with no
      // throttle; PreparationStatus reports this pass as a recheck.
      if (!_finalRouteCheck)
      {
        _finalRouteCheck = true;
        _route = 1;
        _nextPath = 0d;
        _navigationProgress.Advanced();
        return false;
      }
      // Admits one guard per call, in plan order: it claims ownership, then restores the AI that
      // was held during preparation.
      if (_admission.NextGuard < 24)
      {
        Guard guard = _guards[QuestRescuePlan.Guards[_admission.NextGuard].Index];
        bool verified = PreparedGuard(guard, out string guardDetail, claim: true)
          && RestorePreparationAI(guard, requiredNative: true);
        if (!_admission.ProveNextGuard(verified))
        {
          FailPreparation("guard " + guard.Index,
            guardDetail.Length == 0 ? "loaded native AI identity changed" : guardDetail);
          return false;
        }
        return false;
      }
      // Final roster: the first initial guard that fails sets the reported problem, and the
      // captive's detail is reported only when all guards passed.
      bool guardsReady = true;
      string guardProblem = "";
      foreach (Guard guard in _guards)
      {
        if (!QuestRescuePlan.IsInitialGuard(guard.Index)) continue;
        if (!PreparedGuard(guard, out string detail))
        {
          guardsReady = false;
          guardProblem = "guard " + guard.Index + ": " + detail;
          break;
        }
      }
      bool captiveReady = PreparedCaptive(out string captiveDetail);
      if (!_admission.Complete(guardsReady, captiveReady))
      {
        FailPreparation("final roster", guardsReady ? "captive: " + captiveDetail : guardProblem);
        return false;
      }
      _prepared = true;
      return true;
    }

    /// <summary>
    /// Pokes one route point at most every 0.1 s, in rotation. _warm stops at the route length
    /// while the cursor keeps wrapping, so the whole route is poked again on each cycle.
    /// </summary>
    private void WarmNavigation()
    {
      if (_navigation.Count == 0 || Time.unscaledTimeAsDouble < _nextWarm) return;
      var item = _navigation[_warmCursor];
      _warmCursor = (_warmCursor + 1) % _navigation.Count;
      PokeArea(Pathfinding.instance, item.Point, item.Agent);
      // Keep the full route overlapped without emitting every native
      // PokeArea graph write in one frame.
      _warm = Math.Min(_navigation.Count, _warm + 1);
      _nextWarm = Time.unscaledTimeAsDouble + .1;

      // Re-establish only local authority on the exact retained candidate.
      for (int i = 0; i < _guards.Length; ++i)
      {
        if (_guards[i].PreparationAI == null) continue;
        ZNetView view = _guards[i].PreparationAI.GetComponent<ZNetView>();
        ZDO z = view != null && view.IsValid() ? view.GetZDO() : null;
        if (z == null || z.m_uid != _guards[i].Id || !MatchesActor(z)) continue;
        if (z.GetFloat(ZDOVars.s_health, 1f) > 0f && z.GetOwner() != ZDOMan.GetSessionID()) z.SetOwner(ZDOMan.GetSessionID());
      }
    }
    /// <summary>
    /// Casts down 3 units from 1.5 above the plan point onto static geometry. It accepts a hit
    /// within 0.65 of the reference height whose normal has y of at least 0.8 (about 37° of slope
    /// at most), then lifts the point 0.08.
    /// </summary>
    private bool TryGroundedPoint(float x, float z, out Vector3 point)
    {
      point = default;
      Vector3 reference = _scene.ActorPoint(0, x, 0f, z);
      if (!Physics.Raycast(reference + Vector3.up * 1.5f, Vector3.down, out RaycastHit hit, 3f,
          LayerMask.GetMask("static_solid"), QueryTriggerInteraction.Ignore) ||
          Math.Abs(hit.point.y - reference.y) > .65f || hit.normal.y < .8f)
        return false;
      point = hit.point + Vector3.up * .08f;
      return true;
    }
    /// <summary>
    /// Always returns false. It logs the wait, with navmesh probes within 0.5 of each end, at most
    /// once every 30 s for the same reason, and NavigationWaitExpired may fail the encounter first.
    /// </summary>
    private bool WaitingForPath(Vector3 from, Vector3 to)
    {
      if (NavigationWaitExpired(from, to)) return false;
      string reason = "native exterior escort path segment " + _route;
      if (!ShouldLogWait(reason)) return false;
      bool startOnNavmesh = Pathfinding.instance.FindValidPoint(out _, from, .5f, _escortAgent);
      bool endOnNavmesh = Pathfinding.instance.FindValidPoint(out _, to, .5f, _escortAgent);
        return Waiting(reason, FormattableString.Invariant($"agent={_escortAgent}, groundedFrom={from}, groundedTo={to}, nearStartNav={startOnNavmesh}, nearEndNav={endOnNavmesh}, warm={_warm}/{_navigation.Count}, finalCheck={_finalRouteCheck}"));
    }
    /// <summary>
    /// Accepts a point only if the plan supports it for this body radius, the ground is valid, the
    /// body capsule is clear of static geometry, and no player or living character is too close.
    /// </summary>
    private bool TrySupportedPosition(float x, float z, GameObject prefab, out Vector3 point)
    {
      point = default;
      RiftBodyBounds bounds = RiftCreatures.MeasureBody(prefab);
      if (!QuestRescuePlan.Supported(x, z, bounds.Radius)) return false;
      int mask = LayerMask.GetMask("static_solid");
      if (!TryGroundedPoint(x, z, out point)) return false;
      // Use the measured body's capsule, not the authored upper bound.
      float capsuleRadius = Math.Min(bounds.Radius, bounds.Height * .49f);
      if (Physics.OverlapCapsuleNonAlloc(point + Vector3.up * (capsuleRadius + .05f),
          point + Vector3.up * Math.Max(capsuleRadius, bounds.Height - capsuleRadius),
          capsuleRadius, _hits, mask, QueryTriggerInteraction.Ignore) > 0)
        return false;
      // A player nearer than 8 plus the body radius blocks the spot; with radius 0.7, anyone
      // within 8.7 units rejects it.
      foreach (Player player in Player.GetAllPlayers())
        if (player != null && (player.transform.position - point).sqrMagnitude < Mathf.Pow(8f + bounds.Radius, 2f)) return false;
      // Another living character blocks the spot when its height difference is less than the body
      // height and its horizontal distance is less than the sum of both radii plus 0.5.
      foreach (Character other in Character.GetAllCharacters())
        if (other != null && !other.IsDead() &&
            Math.Abs(other.transform.position.y - point.y) < bounds.Height &&
            new Vector2(other.transform.position.x - point.x, other.transform.position.z - point.z).sqrMagnitude <
            Mathf.Pow(bounds.Radius + other.GetRadius() + .5f, 2f))
          return false;
      return true;
    }
    /// <summary>
    /// Tries the current candidate offset, then requires a path from it to one of at most two route
    /// points between 4 and 35 units away (squared 16 and 1225). Because the candidate index
    /// advances before the test, the logged candidate is stepped back by one, modulo 5.
    /// </summary>
    private bool TryGuardPosition(Guard guard, QuestAmbushActor definition, GameObject prefab, out Vector3 point)
    {
      Vector2 offset = Alternatives[guard.Candidate];
      guard.Candidate = (guard.Candidate + 1) % Alternatives.Length;
      if (!TrySupportedPosition(definition.X + offset.x, definition.Z + offset.y, prefab, out point))
        return Waiting("native guard floor/body reserve actor " + guard.Index, "candidate=" + ((guard.Candidate + Alternatives.Length - 1) % Alternatives.Length));
      MonsterAI ai = prefab.GetComponent<MonsterAI>();
      Pathfinding.AgentType agent = ai.m_pathAgentType;
      int routeChecks = 0;
      for (int i = 1; i < QuestRescuePlan.EscortRoute.Count; ++i)
      {
        var target = QuestRescuePlan.EscortRoute[i];
        float distance = (_scene.ActorPoint(0, target.X, 0f, target.Z) - point).sqrMagnitude;
        // Route points that are too near or too far are skipped and do not count toward the two
        // checks.
        if (distance < 16f || distance > 1225f) continue;
        if (routeChecks++ == 2) break;
        if (TryGroundedPoint(target.X, target.Z, out Vector3 groundedTarget) &&
            Pathfinding.instance.HavePath(point, groundedTarget, agent)) return true;
      }
      return Waiting("native guard route actor " + guard.Index,
        "agent=" + agent + ", candidate=" + ((guard.Candidate + Alternatives.Length - 1) % Alternatives.Length));
    }
    /// <summary>
    /// Writes the run, actor index, hash, slot, quest key and home point; IsExactActor,
    /// MatchesActor and IsGuardRecord read these back.
    /// </summary>
    private void Stamp(ZDO z, int index, Vector3 point)
    {
      z.Set("mellarel.beyond.run", _run);
      z.Set("mellarel.beyond.rift.run", _run); z.Set("mellarel.beyond.rift.actor", index);
      z.Set("mellarel.beyond.rift.hash", _plan.ContentHash); z.Set("mellarel.beyond.rift.slot", _slot);
      z.Set(QuestKey, _plan.ContentHash); z.Set("mellarel.beyond.home", point);
    }
    /// <summary>
    /// Uses room 0's rotation. An instance without a valid network record is destroyed before the
    /// throw, so callers never hold an object without a record.
    /// </summary>
    private GameObject Instantiate(GameObject prefab, Vector3 point, out ZDO native)
    {
      GameObject instance = UnityEngine.Object.Instantiate(prefab, point, _scene.RoomRotation(0));
      ZNetView view = instance.GetComponent<ZNetView>();
      if (view == null || !view.IsValid())
      { UnityEngine.Object.Destroy(instance); throw new InvalidOperationException("Quest rescue allocation has no native network record."); }
      native = view.GetZDO();
      return instance;
    }
    /// <summary>
    /// With requiredNative (admission), the guard is verified again and the AI is taken from the
    /// loaded instance; an unloaded guard counts as success and just drops the held reference.
    /// Otherwise (Dispose), the held AI is restored only if its record still matches. The reference
    /// is cleared on every path that reaches the end.
    /// </summary>
    private bool RestorePreparationAI(Guard guard, bool requiredNative = false)
    {
      MonsterAI ai = guard.PreparationAI;
      if (requiredNative)
      {
        // Whole-prepared occupancy is checked inside this same tick before
        // any restoration is allowed.
        if (!Current || !PreparedGuard(guard, out _, claim: true)) return false;
        GameObject loaded = ZNetScene.instance.FindInstance(guard.Id);
        if (loaded == null) { guard.PreparationAI = null; return true; }
        ai = loaded.GetComponent<MonsterAI>();
        if (ai == null) return false;
      }
      if (ai == null) return !requiredNative;
      ZNetView view = ai.GetComponent<ZNetView>();
      ZDO z = view != null && view.IsValid() ? view.GetZDO() : null;
      // The record must also be the one the manager currently holds for this id, not just a record
      // carrying matching stamps.
      bool valid = z != null && z.m_uid == guard.Id && MatchesActor(z) && (ZDOMan.instance?.GetZDO(guard.Id) == z);
      if (valid) ai.enabled = guard.PreparationAIEnabled;
      guard.PreparationAI = null;
      return valid;
    }
    /// <summary>
    /// Rechecks the roster without taking ownership; any mismatch fails the encounter.
    /// </summary>
    internal bool VerifyPreparedAdmission()
    {
      MainThread();
      if (!Current || _stopped || !PreparationReady) return false;
      foreach (Guard guard in _guards)
      {
        if (!QuestRescuePlan.IsInitialGuard(guard.Index)) continue;
        if (!PreparedGuard(guard, out string detail, claim: false))
        { FailPreparation("guard " + guard.Index, detail); return false; }
      }
      if (!PreparedCaptive(out string captiveDetail, claim: false))
      { FailPreparation("captive", captiveDetail); return false; }
      return true;
    }
    /// <summary>
    /// An empty detail means the guard passed. With claim set, authority is observed before and
    /// after taking ownership, so if the owner changes, the old owner moves into PreviousAuthority.
    /// </summary>
    private bool PreparedGuard(Guard guard, out string detail, bool claim = true)
    {
      if (!guard.Allocated || guard.Id == default)
      { detail = "native allocation was not reserved"; return false; }
      ZDO native = ZDOMan.instance.GetZDO(guard.Id);
      detail = NativePreparationProblem(native, native != null && MatchesActor(native));
      if (detail.Length > 0) return false;
      GameObject loaded = ZNetScene.instance.FindInstance(guard.Id);
      // A guard that is loaded must have its quest death callback bound; an unloaded guard skips
      // this check.
      if (loaded != null &&
          !Beyond.Plugin.World.QuestRescueGuardDeath.HasBoundCallback(
            loaded.GetComponent<Character>()))
      { detail = "loaded native guard has no bound quest death callback"; return false; }
      if (claim)
      {
        ObserveAuthority(guard, native);
        native.SetOwner(ZDOMan.GetSessionID());
        ObserveAuthority(guard, native);
      }
      return true;
    }
    private bool PreparedCaptive(out string detail, bool claim = true)
    {
      if (!_npcAllocated || _npc == default)
      { detail = "native allocation was not reserved"; return false; }
      ZDO native = ZDOMan.instance.GetZDO(_npc);
      detail = NativePreparationProblem(native,
        native != null && QuestRescueNpc.Matches(native, _run, _slot, _plan.ContentHash));
      if (detail.Length > 0) return false;
      // Besides identity and liveness, the captive's published health budget must still be in
      // place.
      if (!QuestRescueNpcHealth.Published(native))
      { detail = "native captive health budget publication changed"; return false; }
      if (claim) native.SetOwner(ZDOMan.GetSessionID());
      return true;
    }
    /// <summary>
    /// Returns an empty string when the record is exact, persistent and alive. Health falls back to
    /// max health and then to NaN, so a record with neither value counts as not alive. Problems are
    /// reported in order: identity mismatch, then not persistent, then not alive.
    /// </summary>
    private static string NativePreparationProblem(ZDO native, bool exact)
    {
      if (native == null) return "native record missing";
      if (!native.IsValid()) return "native record invalid";
      float health = native.GetFloat(ZDOVars.s_health, native.GetFloat(ZDOVars.s_maxHealth, float.NaN));
      bool alive = float.IsFinite(health) && health > 0f &&
        !native.GetBool("mellarel.beyond.rift.death", false) &&
        !native.GetBool(NativeDeathKey, false);
      if (exact && native.Persistent && alive) return "";
      string facts = string.Create(System.Globalization.CultureInfo.InvariantCulture,
        $"uid={native.m_uid}, prefab={native.GetPrefab()}, persistent={native.Persistent}, " +
        $"health={health}, actor={native.GetInt("mellarel.beyond.rift.actor", -1)}, " +
        $"slot={native.GetInt("mellarel.beyond.rift.slot", -1)}, run={Bounded(native.GetString("mellarel.beyond.rift.run", ""))}, " +
        $"hash={Bounded(native.GetString("mellarel.beyond.rift.hash", ""))}, questHash={Bounded(native.GetString(QuestKey, ""))}");
      if (!exact) return "native identity mismatch; " + facts;
      if (!native.Persistent) return "native record is not persistent; " + facts;
      return "native actor is not alive; " + facts;
    }
    /// <summary>
    /// Limits logged strings to 64 characters.
    /// </summary>
    private static string Bounded(string text) =>
      text.Length <= 64 ? text : text.Substring(0, 64);
    /// <summary>
    /// Detailed facts go only to the log, while the user sees one fixed message.
    /// </summary>
    private void FailPreparation(string actor, string detail)
    {
      _log?.Invoke("Quest rescue preparation rejected: run=" + _run + ", " + actor + ", " + detail);
      Fail(L.Text("The mine encounter changed during preparation. Begin a new expedition."));
    }
    /// <summary>
    /// Instantiates one allocated guard, stamps its exact identity and gives it the tier-10 quest
    /// profile (native level 2, no modifiers, T10 power scaled by its role, Floor15 XP baseline).
    /// The jailer takes the fixed brute health budget; every other guard publishes its quest guard
    /// health, and each ordinary initial guard adds its maximum to the captive's health budget.
    /// During preparation the guard's AI is held off until admission restores it.
    /// </summary>
    private void BirthGuard(Guard guard, QuestAmbushActor definition, GameObject prefab, Vector3 point)
    {
      GameObject instance = Instantiate(prefab, point, out ZDO native);
      // The id is recorded right away, so if a later step throws, the slot still points at the
      // spawned record.
      guard.Id = native.m_uid;
      Stamp(native, guard.Index, point);
      native.Set(RiftXpBridge.Floor15BaselineKey, _floor15.Health);
      // Records the birth-time owner as the first observed authority.
      ObserveAuthority(guard, native);
      Character body = instance.GetComponent<Character>();
      MonsterAI ai = instance.GetComponent<MonsterAI>();
      ai.SetDespawnInDay(false); ai.SetEventCreature(false);
      bool jailer = QuestRescuePlan.IsJailer(guard.Index);
      if (jailer) QuestCaveTrollHealth.Stamp(body, native, _slot, _run, _plan.LayoutHash, 2);
      _pov.ConfigureSpawn(body, 2, 0, new CreaturePower(_t10.Health * definition.HealthFactor,
          _t10.Damage * definition.DamageFactor, _t10.NamedHealth * definition.HealthFactor,
          _t10.BalanceRule, _t10.Difficulty),
        RiftTierProgression.LootFloor(10, 1), initializeRiftHealth: true, riftBoss: jailer);
      if (jailer) QuestCaveTrollHealth.Initialize(body);
      else PovSpawnHealth.InitializeQuestGuard(body, _run, _slot, _plan.LayoutHash, 2);
      // Only initial guards other than the jailer feed the captive's health budget.
      if (!jailer && QuestRescuePlan.IsInitialGuard(guard.Index))
      {
        _ordinaryHealthCount++;
        _ordinaryMinimumHealth = Math.Min(_ordinaryMinimumHealth, body.GetMaxHealth());
      }
      // Guards born after preparation, such as reinforcements, keep their AI running.
      if (!_prepared)
      {
        // Held still until the prepared roster is admitted; RestorePreparationAI puts the saved
        // state back.
        guard.PreparationAI = ai;
        guard.PreparationAIEnabled = ai.enabled;
        ai.enabled = false;
      }
      _log?.Invoke("Quest rescue guard born: run=" + _run + ", actor=" + guard.Index + ", role=" + definition.Role +
        ", native=" + guard.Id + ", maximum=" + body.GetMaxHealth() + (_prepared ? "; retreat ambush." : "; prepared, AI held."));
    }
    private void BirthNpc(GameObject prefab, Vector3 point)
    {
      // The 23 ordinary guards provide the captive's health budget; one
      // native birth-time fill, never a reload refill.
      if (_ordinaryHealthCount != 23
          || !float.IsFinite(_ordinaryMinimumHealth) || _ordinaryMinimumHealth <= 0f)
        throw new InvalidOperationException("The captive requires the complete ordinary guard health budget first.");
      GameObject npc = Instantiate(prefab, point, out ZDO native);
      _npc = native.m_uid;
      // The captive is stamped with actor index 12 alongside the run, slot and hash.
      Stamp(native, 12, point);
      MonsterAI ai = npc.GetComponent<MonsterAI>();
      ai.SetDespawnInDay(false); ai.SetEventCreature(false);
      Character npcCharacter = npc.GetComponent<Character>();
      float sourceMax = npcCharacter.GetMaxHealth();
      QuestRescueNpcHealth.Initialize(npcCharacter, native, _run, _slot, _plan.LayoutHash,
        _ordinaryMinimumHealth);
      // The escort's death callback fails the encounter; Dispose unbinds it with null.
      npc.GetComponent<QuestRescueEscort>().Bind(() =>
        Fail(L.Text("The captive has died. Return and begin a new expedition.")));
      _log?.Invoke(FormattableString.Invariant(
        $"Quest rescue captive health: run={_run}, native={_npc}, ordinaryCount={_ordinaryHealthCount}, minimumOrdinaryMax={_ordinaryMinimumHealth}, nativeSourceMax={sourceMax}, targetMax={npcCharacter.GetMaxHealth()}, current={npcCharacter.GetHealth()}, level={npcCharacter.GetLevel()}; one native birth fill, no reload refill."));
      _log?.Invoke("Quest rescue captive allocated: run=" + _run + ", native=" + _npc +
        ", prefab=" + native.GetPrefab() + ", persistent=" + native.Persistent + ", exact=" +
        QuestRescueNpc.Matches(native, _run, _slot, _plan.ContentHash) + "; native Dverger, no enemy XP or item reward identity.");
    }
    /// <summary>
    /// A static full identity check for any run, slot and layout. An invalid layout hash is
    /// rejected through the ArgumentException from the plan, and the prefab hash and quest key must
    /// match the indexed definition.
    /// </summary>
    internal static bool IsExactActor(ZDO z, string run, int slot, string layoutHash)
    {
      if (z == null || !z.IsValid() || !Guid.TryParseExact(run, "N", out _) || slot < 0 || slot >= 4 ||
          z.GetString("mellarel.beyond.run", "") != run ||
          z.GetString("mellarel.beyond.rift.run", "") != run ||
          z.GetInt("mellarel.beyond.rift.slot", -1) != slot ||
          !RiftCreatures.Owned(z)) return false;
      int index = z.GetInt("mellarel.beyond.rift.actor", -1);
      if (index < 0 || index >= 37) return false;
      QuestRescuePlan plan;
      try { plan = new QuestRescuePlan(layoutHash); }
      catch (ArgumentException) { return false; }
      string hash = z.GetString("mellarel.beyond.rift.hash", "");
      QuestAmbushActor actor = default;
      return plan.TryGuard(hash, index, out actor) &&
        z.GetPrefab() == actor.Prefab.GetStableHashCode() &&
        z.GetString(QuestKey, "") == hash;
    }

    /// <summary>
    /// IsGuardRecord has already accepted this actor index through TryCurrentGuard. The slot must
    /// also be allocated, not retiring, and hold this exact id, so an older record that reuses the
    /// index is rejected.
    /// </summary>
    internal bool MatchesActor(ZDO z)
    {
      if (!IsGuardRecord(z) || z.GetString("mellarel.beyond.run", "") != _run ||
          z.GetInt("mellarel.beyond.rift.slot", -1) != _slot ||
          z.GetString(QuestKey, "") != _plan.ContentHash) return false;
      Guard guard = _guards[z.GetInt("mellarel.beyond.rift.actor", -1)];
      return guard.Allocated && !guard.Retiring && guard.Id == z.m_uid;
    }
    /// <summary>
    /// Marks a guard dead only when its record matches, carries the death flag and has health of
    /// zero or less; a missing health value defaults to 1 and counts as alive.
    /// </summary>
    internal void ObserveDeath(ZDO z)
    {
      MainThread();
      if (!Current || !MatchesActor(z) || !NativeDeathProof(z) ||
          z.GetFloat(ZDOVars.s_health, 1f) > 0f) return;
      Guard guard = _guards[z.GetInt("mellarel.beyond.rift.actor", -1)];
      ObserveAuthority(guard, z);
      guard.Dead = true;
    }
    /// <summary>
    /// Shifts only on a change: owner A seen twice leaves the state alone, while A then B leaves
    /// Authority B and PreviousAuthority A.
    /// </summary>
    private static void ObserveAuthority(Guard guard, ZDO native)
    {
      long observed = native.GetOwner();
      if (observed == guard.Authority) return;
      // The current and immediately prior authorities are the bounded peers
      // whose ordered final writes may race with Valheim's own load transfer.
      guard.PreviousAuthority = guard.Authority;
      guard.Authority = observed;
    }

    internal static bool NativeDeathProof(ZDO z) => IsGuardRecord(z) && z.GetBool(NativeDeathKey, false);
    /// <summary>
    /// A structural check that does not depend on this director's run or slot: the index must name
    /// a current plan guard, and the prefab and 64-character hash must agree.
    /// </summary>
    internal static bool IsGuardRecord(ZDO z)
    {
      if (z == null || !z.IsValid() || !RiftCreatures.Owned(z)) return false;
      QuestAmbushActor definition = default;
      return QuestRescuePlan.TryCurrentGuard(z.GetInt("mellarel.beyond.rift.actor", -1), out definition) &&
        z.GetPrefab() == definition.Prefab.GetStableHashCode() &&
        z.GetString(QuestKey, "").Length == 64 &&
        z.GetString(QuestKey, "") == z.GetString("mellarel.beyond.rift.hash", "");
    }
    /// <summary>
    /// The id's user and serial must match the slot. While the record is loaded it must match, be
    /// dead and carry the death flag; if it is gone, the report is judged only against the
    /// remembered authorities. Returns true only when the guard is marked dead.
    /// </summary>
    internal bool ReportDeath(long peer, int actor, long user, uint serial, bool nativeDeathProof)
    {
      MainThread();
      if (!Current || _stopped || Failed || !nativeDeathProof || actor < 0 || actor >= _guards.Length) return false;
      Guard guard = _guards[actor];
      if (!guard.Allocated || guard.Retiring || guard.Id.UserID != user || guard.Id.ID != serial) return false;
      ZDO native = ZDOMan.instance.GetZDO(guard.Id);
      if (native != null)
      {
        if (!MatchesActor(native) || native.GetFloat(ZDOVars.s_health, 1f) > 0f || !NativeDeathProof(native))
          return false;
        ObserveAuthority(guard, native);
      }
      if (peer != guard.Authority && peer != guard.PreviousAuthority) return false;
      guard.Dead = true;
      return true;
    }
    internal void Tick(IReadOnlyList<(long Peer, Vector3 Position)> players)
    {
      MainThread();
      if (!Current || !_prepared || _stopped || Failed || !_scene.Ready ||
          Time.unscaledTimeAsDouble < _nextTick) return;
      // Runs at most four times a second.
      _nextTick = Time.unscaledTimeAsDouble + .25;
      // Each live guard is claimed while its health is above zero; observing authority around the
      // claim keeps the prior owner for ReportDeath.
      foreach (Guard guard in _guards)
      {
        if (!guard.Allocated || guard.Dead) continue;
        ZDO native = ZDOMan.instance.GetZDO(guard.Id);
        if (native != null && MatchesActor(native))
        {
          ObserveAuthority(guard, native);
          if (native.GetFloat(ZDOVars.s_health, 1f) > 0f)
            native.SetOwner(ZDOMan.GetSessionID());
          ObserveAuthority(guard, native);
          ObserveDeath(native);
        }
      }
      // A missing or mismatched captive record fails the encounter and logs the preparation facts
      // for the expected id.
      ZDO z = ZDOMan.instance.GetZDO(_npc);
      if (z == null || !QuestRescueNpc.Matches(z, _run, _slot, _plan.ContentHash))
      {
        _log?.Invoke("Quest rescue captive unavailable: run=" + _run + ", expected=" + _npc + ", " + NativePreparationProblem(z, false));
        Fail(L.Text("The captive is missing. Return and begin a new expedition.")); return;
      }
      if (z.GetFloat(ZDOVars.s_health, 1f) <= 0f || z.GetBool("mellarel.beyond.rift.death", false))
      { Fail(L.Text("The captive has died. Return and begin a new expedition.")); return; }
      var instance = ZNetScene.instance.FindInstance(_npc);
      // An unloaded captive is neither moved nor stopped.
      if (instance == null) return;
      var escort = instance.GetComponent<QuestRescueEscort>();
      if (escort == null) { Fail(L.Text("The captive cannot continue. Return and begin a new expedition.")); return; }
      z.SetOwner(ZDOMan.GetSessionID());
      // The escort stays still before release, after arrival, or when no players are given.
      if (!Rescued || EscortArrived || players.Count == 0) { escort.Stop(); return; }
      var character = instance.GetComponent<Character>();
      if (character == null || character.IsDead() || character.GetHealth() <= 0f)
      { Fail(L.Text("The captive has died. Return and begin a new expedition.")); return; }
      TickReinforcements(players);
      if (Failed) return;
      Vector3 actor = character.transform.position;
      bool hasMovingPlayer = false, hasNearActor = false;
      // Only entries with a non-zero peer and a finite position count as players that can move the
      // escort; "near" means within 24 units (squared 576).
      foreach (var player in players)
        if (player.Peer != 0L && Finite(player.Position))
        {
          hasMovingPlayer = true;
          if ((player.Position - actor).sqrMagnitude <= 576f) hasNearActor = true;
        }
      if (!hasMovingPlayer || !Finite(actor)) { escort.Stop(); return; }
      var targetXZ = QuestRescuePlan.EscortRoute[_waypoint];
      if (!TryGroundedPoint(targetXZ.X, targetXZ.Z, out Vector3 target)) { escort.Stop(); return; }
      // The first waypoint needs the captive within 0.45 units, the others within 3.
      float waypointTolerance = _waypoint == 1 ? .45f : 3f;
      if ((actor - target).sqrMagnitude < waypointTolerance * waypointTolerance)
      {
        // Only the exact last waypoint is a physical escape destination.
        if (_waypoint == QuestRescuePlan.EscortRoute.Count - 1)
        {
          if (AutoFinishing) { EscortArrived = true; escort.Stop(); return; }
          foreach (var player in players)
            if (Finite(player.Position) && (player.Position - actor).sqrMagnitude < 64f)
            { EscortArrived = true; escort.Stop(); return; }
        }
        else
        {
          // Advances at most one waypoint per tick and grounds the new target again.
          _waypoint++;
          targetXZ = QuestRescuePlan.EscortRoute[_waypoint];
          if (!TryGroundedPoint(targetXZ.X, targetXZ.Z, out target)) { escort.Stop(); return; }
        }
      }
      // The third-from-last route point marks the final bend. The autonomous finish starts on the
      // second-to-last waypoint when a player is within 24 units and the captive is within 3 units
      // of that bend.
      var source = QuestRescuePlan.EscortRoute[QuestRescuePlan.EscortRoute.Count - 3];
      Vector3 wall = _scene.ActorPoint(0, source.X, 0f, source.Z);
      bool ready = !AutoFinishing && _waypoint == QuestRescuePlan.EscortRoute.Count - 2 &&
        hasNearActor && (actor - wall).sqrMagnitude < 9f;
      if (ready)
      {
        AutoFinishing = true;
        _log?.Invoke("Quest rescue autonomous entrance approach: run=" + _run + ", native=" + _npc +
          "; physical final bend reached; native path and actual arrival still required.");
      }
      var direction = target - actor; direction.y = 0f;
      // The captive moves only when a nearby player is more than 2 units ahead along the travel
      // direction or within 3 units of the target, or when the autonomous finish covers the last
      // two waypoints.
      bool nearNavigationFinish = players.Count == 0 || AutoFinishing &&
        _waypoint >= QuestRescuePlan.EscortRoute.Count - 2;
      foreach (var player in players)
      {
        if (!Finite(player.Position) || (player.Position - actor).sqrMagnitude > 576f) continue;
        if (Vector3.Dot(player.Position - actor, direction.normalized) > 2f ||
            (player.Position - target).sqrMagnitude < 9f)
        { nearNavigationFinish = true; break; }
      }
      // A path for the captive's own agent type must also exist, or the escort stops.
      if (!nearNavigationFinish || Pathfinding.instance == null ||
          !Pathfinding.instance.HavePath(actor, target, instance.GetComponent<MonsterAI>().m_pathAgentType))
      { escort.Stop(); return; }
      // Stopping distance is 0.2 at the first waypoint and 0.8 elsewhere.
      escort.Destination(target, _waypoint == 1 ? .2f : .8f);
    }

    /// <summary>
    /// Succeeds once per run: every initial guard must be dead, the player within 6 units of the
    /// cage and the captive within 4 units of it. It then flags the record as released, makes the
    /// captive targetable by AI and arms the reinforcements.
    /// </summary>
    internal bool TryRelease(Vector3 requestingPlayerPosition, out string reason)
    {
      MainThread();
      reason = "";
      if (!Current || !_prepared || _stopped || Failed)
      { reason = Failure.Length > 0 ? Failure : L.Text("The rescue is not ready."); return false; }
      if (!Clear) { reason = L.Text("Defeat every mine guard before opening the cage."); return false; }
      if (Rescued) { reason = L.Text("Lead the miner back to the entrance portal."); return false; }
      Vector3 cage = _scene.ActorPoint(0, 0f, 0f, 140f);
      if (!Finite(requestingPlayerPosition) || (requestingPlayerPosition - cage).sqrMagnitude > 36f)
      { reason = L.Text("Move closer to the captive's cage."); return false; }
      ZDO z = ZDOMan.instance.GetZDO(_npc);
      var go = ZNetScene.instance.FindInstance(_npc);
      if (z == null || !QuestRescueNpc.Matches(z, _run, _slot, _plan.ContentHash) || go == null ||
          z.GetFloat(ZDOVars.s_health, 1f) <= 0f || (go.transform.position - cage).sqrMagnitude > 16f)
      { reason = L.Text("The captive cannot be released safely."); return false; }
      z.SetOwner(ZDOMan.GetSessionID());
      z.Set("mellarel.beyond.quest.rescue.released", true);
      go.GetComponent<Character>().m_aiSkipTarget = false;
      Rescued = true;
      // One release admission arms the final 12-actor wave for this run.
      if (!_reinforcements.Arm(Clear, true)) throw new InvalidOperationException("The exact rescue ambush could not be armed once.");
      // The first reinforcement birth waits 0.6 s after release.
      _nextAmbushBirth = Time.unscaledTimeAsDouble + .6;
      _log?.Invoke("Quest rescue retreat ambush armed: run=" + _run +
        ", finite=12; entrance-side native births remain paced and player-safe.");
      return true;
    }
    /// <summary>
    /// Births at most one reinforcement every 0.6 s while the escort runs. A placement retry
    /// returns with the gate unchanged, and any exception fails the encounter without being
    /// rethrown.
    /// </summary>
    private void TickReinforcements(IReadOnlyList<(long Peer, Vector3 Position)> players)
    {
      if (!Rescued || !_reinforcements.Armed || _reinforcements.Complete || EscortArrived ||
          players.Count == 0 || Time.unscaledTimeAsDouble < _nextAmbushBirth) return;
      int index;
      QuestAmbushActor definition = default;
      try
      {
        index = _reinforcements.NextIndex;
        if (!QuestRescuePlan.TryCurrentGuard(index, out definition))
          throw new InvalidOperationException("Quest reinforcement definition changed.");
        Guard guard = _guards[index];
        GameObject prefab = EnemyPrefabRegistry.Require(definition.Prefab);
        if (!TryGuardPosition(guard, definition, prefab, out Vector3 point)) return;
        // The slot is reserved with the reinforcement tracker before it is marked allocated and
        // born.
        if (!_reinforcements.Reserve(index)) throw new InvalidOperationException("Quest reinforcement allocation changed.");
        guard.Allocated = true;
        _nextAmbushBirth = Time.unscaledTimeAsDouble + .6;
        BirthGuard(guard, definition, prefab, point);
      }
      catch (Exception e) { Fail(L.Text("The mine ambush could not be prepared."), e); }
    }
    /// <summary>
    /// A new reason logs at once; a repeated reason logs again only after 30 s.
    /// </summary>
    private bool ShouldLogWait(string reason) => reason != _waitReason || Time.unscaledTimeAsDouble >= _nextWait;
    /// <summary>
    /// Always returns false, so Prepare can return its result straight away as "not ready yet".
    /// </summary>
    private bool Waiting(string reason, string details = "")
    {
      if (ShouldLogWait(reason))
      {
        _waitReason = reason; _nextWait = Time.unscaledTimeAsDouble + 30d;
        _log?.Invoke("Quest rescue preparation waits: run=" + _run + ", reason=" + reason + (details.Length == 0 ? "" : "; " + details) + "; native collision and navigation guards retained.");
      }
      return false;
    }
    /// <summary>
    /// The first failure wins and later calls are ignored; the escort is stopped if the captive is
    /// loaded.
    /// </summary>
    private void Fail(string message, Exception error = null)
    {
      if (Failed) return;
      Failed = true; Failure = message;
      _log?.Invoke("Quest rescue stopped: run=" + _run + ", reason=" + message +
        (error == null ? "" : " " + error.GetBaseException().Message));
      if (Current && _npcAllocated)
        ZNetScene.instance.FindInstance(_npc)?.GetComponent<QuestRescueEscort>()?.Stop();
    }
    /// <summary>
    /// Marks the director stopped even when the host is no longer current. Any record whose
    /// identity changed throws. Records that are alive, or unloaded with a death flag, are removed,
    /// two at most per call across guards and captive. Returns true only when no matching record is
    /// found at all, so the caller repeats until then.
    /// </summary>
    internal bool Retire()
    {
      MainThread();
      _stopped = true;
      if (!Current) return false;
      int remaining = 2;
      bool retained = false;
      foreach (Guard guard in _guards)
      {
        if (!guard.Allocated || guard.Id == default) continue;
        ZDO native = ZDOMan.instance.GetZDO(guard.Id);
        if (native == null) continue;
        if (!IsExactActor(native, _run, _slot, _plan.LayoutHash) ||
            native.GetInt("mellarel.beyond.rift.actor", -1) != guard.Index)
          throw new InvalidOperationException("Quest rescue guard identity changed; record retained.");
        retained = true;
        var instance = ZNetScene.instance.FindInstance(guard.Id);
        // The negated comparison also treats NaN health as alive, so such a record is removed.
        if (!(native.GetFloat(ZDOVars.s_health, 1f) <= 0f) ||
            (instance == null && native.GetBool("mellarel.beyond.rift.death", false)))
          { if (remaining-- > 0) { guard.Retiring = true; Remove(native, instance); } }
      }
      if (_npcAllocated && _npc != default)
      {
        ZDO native = ZDOMan.instance.GetZDO(_npc);
        if (native != null)
        {
          if (!QuestRescueNpc.Matches(native, _run, _slot, _plan.ContentHash))
            throw new InvalidOperationException("Quest captive identity changed; record retained.");
          retained = true;
          var instance = ZNetScene.instance.FindInstance(_npc);
          if (native.GetFloat(ZDOVars.s_health, 1f) > 0f ||
              (instance == null && native.GetBool("mellarel.beyond.rift.death", false)))
            { if (remaining-- > 0) Remove(native, instance); }
        }
      }
      return !retained;
    }
    /// <summary>
    /// Takes ownership first. A loaded actor is destroyed through the scene with drops disabled,
    /// and an unloaded one by deleting its record directly.
    /// </summary>
    private static void Remove(ZDO native, GameObject instance)
    {
      native.SetOwner(ZDOMan.GetSessionID());
      if (instance != null)
      {
        // A removed quest actor must not create drops during cleanup.
        CharacterDrop drop = instance.GetComponent<CharacterDrop>();
        if (drop != null) drop.SetDropsEnabled(false);
        ZNetScene.instance.Destroy(instance);
      }
      else ZDOMan.instance.DestroyZDO(native);
    }
    /// <summary>
    /// Restores any AI still held in the non-required mode, unbinds the captive's death callback
    /// and then marks the director disposed.
    /// </summary>
    public void Dispose()
    {
      foreach (Guard guard in _guards) RestorePreparationAI(guard);
      if (Current && _npcAllocated)
      {
        QuestRescueEscort escort = ZNetScene.instance.FindInstance(_npc)
          ?.GetComponent<QuestRescueEscort>();
        if (escort != null) { escort.Bind(null); escort.Stop(); }
      }
      _disposed = true; _stopped = true; _navigation.Clear();
    }
    /// <summary>
    /// remaining counts every allocated guard not yet dead, including retiring or unlisted ones.
    /// Positions are listed only for live, persistent, matching guards inside the scene.
    /// </summary>
    internal QuestGuardMapState CaptureGuardMap()
    {
      MainThread();
      if (!Current || !_prepared || _stopped || Failed) return null;
      int remaining = 0;
      List<QuestGuardMapPoint> guards = new List<QuestGuardMapPoint>(_guards.Length);
      foreach (Guard guard in _guards)
      {
        if (!guard.Allocated || guard.Dead) continue;
        ++remaining;
        if (guard.Retiring) continue;
        ZDO z = ZDOMan.instance.GetZDO(guard.Id);
        if (z == null || !z.Persistent || z.m_uid != guard.Id || !MatchesActor(z)) continue;
        float health = z.GetFloat(ZDOVars.s_health, z.GetFloat(ZDOVars.s_maxHealth, float.NaN));
        if (!float.IsFinite(health) || health <= 0f) continue;
        Vector3 p = z.GetPosition();
        if (!Finite(p) || !_scene.ContainsPosition(p)) continue;
        guards.Add(new QuestGuardMapPoint(){ actor = guard.Index, position = p });
      }
      return new QuestGuardMapState(){ encounter = _plan.ContentHash, sequence = ++_mapSequence,
        remaining = remaining, guards = guards.ToArray() };
    }

    /// <summary>
    /// Uses scaled game time rather than the unscaled clock of the other gates. Once the progress
    /// tracker reports that the current segment has waited too long, it logs the context and fails
    /// the encounter.
    /// </summary>
    private bool NavigationWaitExpired(Vector3 from, Vector3 to)
    {
      double now = Time.timeAsDouble;
      if (!_navigationProgress.Wait(_route, _finalRouteCheck, now)) return false;
      _log?.Invoke(FormattableString.Invariant(
        $"Quest rescue navigation stopped: run={_run}, segment={_route}/{QuestRescuePlan.EscortRoute.Count - 2}, finalCheck={_finalRouteCheck}, agent={_escortAgent}, groundedFrom={from}, groundedTo={to}, nativeWaitSeconds={_navigationProgress.WaitedSeconds:0.000}, nativeClock={now:0.000}, timeScale={Time.timeScale}, warm={_warm}/{_navigation.Count}; full native path remained unavailable; no path bypass, replacement actors or clear credit."));
      Fail(L.Text("The miner's route could not be prepared. Please try this mission again."));
      return true;
    }
  }
}
