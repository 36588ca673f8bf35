/*
 * Runs a hostile creature's combat and movement on whichever peer owns its network object. All
 * attack state lives in the object's ZDO under keys prefixed by Key, so a peer that takes over
 * ownership can continue an attack already in progress. Start seeds the home position and the
 * first cooldown. Update handles removal when the parent is gone or dead, and the delayed death.
 * Drive runs target search, approach, attack choice and the per-tick attack steps. Begin records
 * an attack's origin, direction, aim, sequence and start time, Step applies hits from those
 * values, and End stores the next cooldown; the boss kind also spawns linked adds through
 * TrySummon.
 */
using System;
using System.Reflection;
using BepInEx;
using Beyond.Core;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace Beyond.Plugin.World;

internal sealed class VoidCreatureAgent : MonoBehaviour {
    /// <summary>
    /// Prefix shared by every ZDO key this component reads or writes; child creatures use the same
    /// prefix for their parent link.
    /// </summary>
    internal const string Key = "mellarel.beyond.void.";
    public VoidKind Kind;
    private Character _body;
    private MonsterAI _ai;
    private ZNetView _view;
    private Character _target;
    /// <summary>
    /// Network time, in seconds, when the next target search is allowed; searches run at most every
    /// 0.5 s.
    /// </summary>
    private double _nextSearch;
    /// <summary>
    /// Last attack sequence number that Step has seen; a mismatch with the ZDO "seq" tells Step
    /// that a new attack has started.
    /// </summary>
    private int _localSequence = -1;
    private bool _started, _finishingDeath;
    /// <summary>
    /// Attack age at the previous Step, so each tick can process only the interval since then (for
    /// example, a ring edge or a projectile segment).
    /// </summary>
    private float _lastStepAge;
    /// <summary>
    /// Tracks ownership across ticks so that local state is rebuilt exactly once when this peer
    /// gains ownership.
    /// </summary>
    private bool _wasOwner;
    private VoidBrood _brood;
    /// <summary>
    /// Swept contact sampler for the dash attack; it is reset whenever ownership is lost or a new
    /// attack begins.
    /// </summary>
    private readonly VoidPounceContact _pounceContact = new();

    internal delegate bool MoveCall(BaseAI ai, float dt, Vector3 point, float distance, bool run);
    /// <summary>
    /// Delegate bound to the non-public BaseAI.MoveTo(float, Vector3, float, bool) through
    /// Harmony's AccessTools; it returns whether the point was reached.
    /// </summary>
    internal static readonly MoveCall Move = AccessTools.MethodDelegate<MoveCall>(AccessTools.Method(typeof(BaseAI), "MoveTo", new[] { typeof(float), typeof(Vector3), typeof(float), typeof(bool) }));
    /// <summary>
    /// Reflected MonsterAI target field, written after each search so the AI's own target matches
    /// the one chosen here.
    /// </summary>
    private static readonly FieldInfo Target = AccessTools.Field(typeof(MonsterAI), "m_targetCreature");
    /// <summary>
    /// Seconds from the network clock (TimeSpan ticks / 10^7) when ZNet exists; otherwise Unity's
    /// time.
    /// </summary>
    internal static double Now => ZNet.instance == null ? Time.timeAsDouble : ZNet.instance.GetTime().Ticks / 10_000_000.0;
    /// <summary>
    /// Inverse of the conversion in Now: Ticks(1.5) = 15,000,000; ZDO times are stored as these
    /// longs.
    /// </summary>
    internal static long Ticks(double seconds) => (long)(seconds * 10_000_000);
    /// <summary>
    /// Layers that block movement, line of sight, projectiles and spawn placement in every physics
    /// query below.
    /// </summary>
    internal static int SolidMask => LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");

    /// <summary>
    /// Caches sibling components, then lets only the owner seed persistent ZDO state, guarded by
    /// the "initialized" flag so that it happens once per object.
    /// </summary>
    private void Start() {
        _body = GetComponent<Character>();
        _ai = GetComponent<MonsterAI>();
        _view = GetComponent<ZNetView>();
        _brood = GetComponent<VoidBrood>();
        _ai.SetDespawnInDay(false);
        _ai.SetEventCreature(false);
        _started = true;
        if (_view.IsValid() && _view.IsOwner()) {
            ZDO zdo = _view.GetZDO();
            bool rift = RiftCreatures.TryDefinition(zdo, out var definition);
            if (!zdo.GetBool(Key + "initialized")) {
                zdo.Set(Key + "home", transform.position);
                zdo.Set(Key + "initialized", true);
                if (!rift) {
                    zdo.Set(Key + "developer", true);
                    zdo.Set("pt.loot.event", true);
                }
                // The first attack can start no sooner than 1.5 s after spawn.
                zdo.Set(Key + "cooldown", Ticks(Now + 1.5));
            }
            if (!rift) new Integration.PovAdapter().ConfigureVoidTest(_body);
        }
    }

    /// <summary>
    /// Owner-only housekeeping. The creature is destroyed when its parent link points to a missing
    /// ZDO, or to the boss prefab whose health is 0 or less. A dead creature finishes its death
    /// only after a fixed delay.
    /// </summary>
    private void Update() {
        if (!_started || !_view.IsValid()) return;
        // Non-owners clear the ownership flag so that Drive rebuilds local state if ownership
        // returns later.
        if (!_view.IsOwner()) { _wasOwner = false; _pounceContact.Reset(); return; }
        ZDOID parentId = _view.GetZDO().GetZDOID(Key + "parent");
        if (parentId != ZDOID.None) {
            ZDO parent = ZDOMan.instance.GetZDO(parentId);
            if (parent == null || parent.GetPrefab() == VoidCreatureRules.Prefab(VoidKind.Boss).GetStableHashCode() && parent.GetFloat(ZDOVars.s_health, 1f) <= 0f) {
                ZNetScene.instance.Destroy(gameObject);
                return;
            }
        }
        if (_body.GetHealth() > 0f && !_body.IsDead()) return;
        ZDO zdo = _view.GetZDO();
        double now = Now;
        // Death time is written once; clearing attack and summon counters stops any new attack or
        // spawn during the delay.
        if (zdo.GetLong(Key + "death") == 0) {
            zdo.Set(Key + "death", Ticks(now));
            zdo.Set(Key + "attack", 0);
            zdo.Set(Key + "pending", 0);
            zdo.Set(Key + "remaining", 0);
        }
        // OnDeath fires once, 2.4 s after death for a Stalker or 2.8 s for other kinds, measured
        // on the network clock so that an ownership change does not restart the delay.
        if (!_finishingDeath && now - zdo.GetLong(Key + "death") / 10_000_000.0 >= (Kind == VoidKind.Stalker ? 2.4 : 2.8)) {
            _finishingDeath = true;
            _body.OnDeath();
        }
    }

    /// <summary>
    /// Per-tick brain, with dt supplied by its caller. It runs in a fixed order: ownership checks,
    /// target search, target filtering, stagger handling, continuation of the active attack, return
    /// home when idle, boss thresholds and summons, brood shot, hollow retreat, then choosing,
    /// facing and beginning a new attack or approaching.
    /// </summary>
    internal void Drive(float dt) {
        if (!_started || !_view.IsValid()) return;
        if (!_view.IsOwner()) { _wasOwner = false; _pounceContact.Reset(); return; }
        ZDO zdo = _view.GetZDO();
        // Base speed is restored every tick because MoveCommittedLine overwrites m_speed during
        // dashes and swipes.
        _body.m_speed = Kind == VoidKind.Stalker ? 5.85f : 2.2f;
        if (_body.IsDead() || _body.GetHealth() <= 0f) {
            _ai.StopMoving();
            return;
        }
        double now = Now;
        // On gaining ownership, local state is resynced from the ZDO. Taking _localSequence from
        // "seq" and _lastStepAge from the stored start time lets an ongoing attack continue
        // without replaying its earlier part.
        if (!_wasOwner) { _pounceContact.Reset(); _wasOwner = true; _target = null; _nextSearch = 0; _localSequence = zdo.GetInt(Key + "seq"); _lastStepAge = (float)(now - StartTime(zdo)); }
        // Search is skipped while attention code reports the creature as committed, which keeps
        // the current target.
        if (now >= _nextSearch && !BeyondEnemyAttention.Committed(_body)) {
            _nextSearch = now + 0.5;
            bool rift = RiftCreatures.Owned(zdo);
            Player forced = BeyondEnemyAttention.Provoker(_body);
            // A rift creature first adopts the player that MonsterAI already selected, if pursuit
            // rules allow that player.
            if (rift && _target == null && _ai.GetTargetCreature() is Player selected && BeyondEnemyPursuit.Eligible(_body, selected)) _target = selected;
            if (!BeyondEnemyPursuit.Retain(_body, _target, 65f)) _target = null;
            // best starts as the squared search radius (22 m for rift, 65 m otherwise) and shrinks
            // to each accepted candidate's distance, so the nearest qualifying hostile wins.
            float radius = rift ? 22f : 65f, best = radius * radius;
            foreach (Character candidate in Character.GetAllCharacters()) {
                if (candidate == null) continue;
                float distance = (candidate.transform.position - transform.position).sqrMagnitude;
                if (distance >= best || !VoidCombat.IsHostile(_body, candidate)) continue;
                // Rift creatures defer to the shared rift acquisition rule using sense. Others
                // accept anything within 18 m, or anything visible within the radius.
                if (rift ? EnemyPursuitRules.CanAcquireRiftTarget(true, distance, _ai.CanSenseTarget(candidate)) : distance < 18f * 18f || _ai.CanSeeTarget(candidate)) { _target = candidate; best = distance; }
            }
            // A provoking player overrides the distance choice.
            if (forced != null) _target = forced;
            Target.SetValue(_ai, _target);
        }
        // Keeps the target only if it is still hostile and, when attention is owned, a player
        // target is still eligible; otherwise the target is dropped.
        if (VoidCombat.IsHostile(_body, _target) && (!BeyondEnemyAttention.Owned(_body) || _target is not Player attended || BeyondEnemyPursuit.Eligible(_body, attended))) {
        } else _target = null;
        if (_target != null && !_ai.IsAlerted()) _ai.Alert();
        VoidAttack active = (VoidAttack)zdo.GetInt(Key + "attack");
        float age = (float)(now - StartTime(zdo));
        // A HollowShower past its windup keeps stepping even while staggered or without a target.
        bool earlyStraightCharge = active == VoidAttack.HollowShower && age >= VoidCreatureRules.Windup(active);
        if (_body.IsStaggering()) {
            if (earlyStraightCharge) {
                _ai.StopMoving();
                if (age >= VoidCreatureRules.Duration(active)) { End(zdo, now + VoidCombatRevision.Cooldown(Kind, active, 0)); return; }
                Step(active, zdo, age, Mathf.Clamp(dt, 0f, .12f));
                _lastStepAge = age;
                return;
            }
            // Stagger cancels any other attack and starts a 0.7 s cooldown.
            if (active != VoidAttack.Idle) End(zdo, now + .7);
            _ai.StopMoving();
            return;
        }
        if (active != VoidAttack.Idle) {
            // After 1.65 s into a HollowShower, a Hollow keeps moving to adjust range instead of
            // holding still.
            bool bossApproach = Kind == VoidKind.Hollow && active == VoidAttack.HollowShower && age is >= 1.65f;
            // A Stalker dash keeps its movement while its charge window is live.
            bool playerCharge = Kind == VoidKind.Stalker && active == VoidAttack.DashPath && VoidStalkerChargeRules.MovementLive(age);
            if (!bossApproach) {
                if (!playerCharge) _ai.StopMoving();
                _body.SetLookDir(zdo.GetVec3(Key + "direction", transform.forward));
            }
            // Losing the target cancels the attack with a 1 s cooldown and clears pending summons.
            if (_target == null && !earlyStraightCharge) {
                _ai.StopMoving();
                End(zdo, now + 1);
                zdo.Set(Key + "pending", 0);
                zdo.Set(Key + "remaining", 0);
                return;
            }
            if (age >= VoidCreatureRules.Duration(active)) {
                // Cooldown after a finished attack depends on kind, attack and the health phase.
                End(zdo, now + VoidCombatRevision.Cooldown(Kind, active, VoidCreatureRules.Phase(_body.GetHealthPercentage())));
                return;
            }
            if (bossApproach && _target == null) _ai.StopMoving();
            if (bossApproach && _target != null) {
                float distance = Vector3.Distance(transform.position, _target.transform.position);
                // Keeps the target between 6 m and 16 m: backs off 3 m when closer, closes to 14 m
                // when farther.
                if (distance < 6) {
                    Vector3 back = transform.position - _target.transform.position;
                    back.y = 0;
                    Move.Invoke(_ai, dt, transform.position + back.normalized * 3, 0, false);
                } else if (distance > 16) Move.Invoke(_ai, dt, _target.transform.position, 14, false);
                else _ai.StopMoving();
            }
            // Negative age, which can occur when the start time is ahead of this peer's clock,
            // skips stepping. dt is capped at 0.12 s so that a long frame cannot leap through a
            // window.
            if (age >= 0) {
                Step(active, zdo, age, Mathf.Clamp(dt, 0, .12f));
                _lastStepAge = age;
            }
            return;
        }
        // Idle with no target: summon counters are cleared and the creature walks home, stopping
        // within 2 m (squared distance 4).
        if (_target == null) {
            zdo.Set(Key + "pending", 0);
            zdo.Set(Key + "remaining", 0);
            Vector3 home = zdo.GetVec3(Key + "home", transform.position);
            if ((home - transform.position).sqrMagnitude > 4) Move.Invoke(_ai, dt, home, 1, false); else _ai.StopMoving();
            return;
        }
        if (Kind == VoidKind.Boss) {
            // NewThresholds returns crossed health-threshold bits not yet stored. They are OR-ed
            // into "thresholds" so each threshold queues a summon once.
            int newlyCrossed = VoidCreatureRules.NewThresholds(_body.GetHealthPercentage(), zdo.GetInt(Key + "thresholds"));
            if (newlyCrossed != 0) { zdo.Set(Key + "thresholds", zdo.GetInt(Key + "thresholds") | newlyCrossed); zdo.Set(Key + "pending", 1); }
            TrySummon(zdo, now);
        }
        float distanceToTarget = Vector3.Distance(transform.position, _target.transform.position);
        bool due = now >= zdo.GetLong(Key + "cooldown") / 10_000_000.0;
        // A ready brood shot takes priority over other attacks when the target is seen within 24
        // m.
        if (due && _brood != null && distanceToTarget <= 24 && _ai.CanSeeTarget(_target) && _brood.CanCast(now)) {
            if (FaceFor(VoidAttack.BroodShot, _target)) Begin(VoidAttack.BroodShot, zdo, _target, now);
            return;
        }
        if (Kind == VoidKind.Hollow) {
            double retreathAt = zdo.GetLong(Key + "retreat") / 10_000_000.0;
            // The retreat window opens at most once every 10 s when the target is within 4 m, and
            // lasts 1.2 s.
            if (distanceToTarget < 4 && now > retreathAt + 10) { retreathAt = now; zdo.Set(Key + "retreat", Ticks(retreathAt)); }
            if (distanceToTarget < 4 && now - retreathAt < 1.2) {
                Vector3 away = (transform.position - _target.transform.position).normalized;
                Move.Invoke(_ai, dt, transform.position + away * 3, 0, false);
                return;
            }
        }
        VoidAttack attack = Choose(zdo, distanceToTarget);
        // Only one Stalker nearby may dash at a time; the others fall back to a claw attack.
        if (due && attack == VoidAttack.DashPath && !PounceSlot(now)) attack = VoidAttack.ClawArc;
        bool straightCharge = Kind == VoidKind.Stalker && attack == VoidAttack.DashPath;
        // engage is the ideal attack range: 6 m for the boss, 9 m for a Stalker charge, and
        // per-attack otherwise.
        float engage = Kind == VoidKind.Boss ? 6 : straightCharge ? 9 : VoidLocomotion.EngageDistance(attack);
        bool bossMustApproach = Kind == VoidKind.Boss && VoidLocomotion.BossMustApproach(distanceToTarget);
        bool ready = Kind == VoidKind.Boss ? distanceToTarget <= 6.5f : straightCharge ? VoidStalkerChargeRules.CanEngage(distanceToTarget) : VoidLocomotion.CanEngage(attack, distanceToTarget);
        // An attack starts only when the cooldown has passed, the target is visible, the range is
        // right, and facing allows it. Otherwise the creature still spends this tick turning and
        // returns.
        if (!bossMustApproach && due && _ai.CanSeeTarget(_target) && ready) {
            if (straightCharge ? FaceForCharge(_target, dt) : FaceFor(attack, _target)) Begin(attack, zdo, _target, now);
            return;
        }
        // The approach stops inside engage and holds a bit closer. For the boss with engage 6 that
        // is stop at 5.1 m and approach to 4.5 m; for a charge with engage 9 it is 8.55 m and 8.1
        // m. The creature runs only beyond 8 m and never as a Hollow.
        float enterRange = engage * (Kind == VoidKind.Boss ? .85f : .95f);
        float hold = engage * (Kind == VoidKind.Boss ? .75f : .9f);
        if (distanceToTarget > enterRange) Move.Invoke(_ai, dt, _target.transform.position, hold, distanceToTarget > 8 && Kind != VoidKind.Hollow);
        else { _ai.StopMoving(); _body.SetLookDir(_target.transform.position - transform.position); }
    }

    /// <summary>
    /// Uses the ZDO sequence (incremented by each Begin) to alternate or cycle attacks. For the
    /// boss, queued volleys and summons come first; then, within 9 m, n % 5 picks from five attacks
    /// (for example n = 7 gives ScatterVolley).
    /// </summary>
    private VoidAttack Choose(ZDO zdo, float distance) {
        int n = zdo.GetInt(Key + "seq");
        if (Kind == VoidKind.Stalker) return distance <= 4.6f ? VoidAttack.ClawArc : VoidAttack.DashPath;
        if (Kind == VoidKind.Hollow) return (n & 1) != 0 ? VoidAttack.Relay : VoidAttack.HollowShower;
        if (zdo.GetInt(Key + "remaining") > 0) return VoidAttack.Volley;
        // A summon is chosen only when one is pending, none remain to spawn, no add is alive, and
        // fewer than 6 have been summoned in total.
        if (zdo.GetInt(Key + "pending") > 0 && zdo.GetInt(Key + "remaining") == 0 && LivingAdds(zdo) == 0 && zdo.GetInt(Key + "summoned") < 6) return VoidAttack.ImplantSummon;
        if (distance > 9) return (n & 1) != 0 ? VoidAttack.ScatterVolley : VoidAttack.Swipe;
        return (n % 5) switch { 0 => VoidAttack.Volley, 1 => VoidAttack.BladeRead, 2 => VoidAttack.ScatterVolley, 3 => VoidAttack.MineBurst, _ => VoidAttack.Swipe };
    }

    /// <summary>
    /// Turns toward the target while standing and reports whether the facing before this turn is
    /// close enough for the attack. A target at the same horizontal spot counts as faced.
    /// </summary>
    private bool FaceFor(VoidAttack attack, Character target) {
        Vector3 toTarget = target.transform.position - transform.position;
        toTarget.y = 0;
        if (toTarget.sqrMagnitude < .0001f) return true;
        Vector3 current = transform.forward;
        current.y = 0;
        _ai.StopMoving();
        _body.SetLookDir(toTarget.normalized);
        return VoidCombatRevision.FacingAllows(attack, Vector3.Dot(current.normalized, toTarget.normalized));
    }

    /// <summary>
    /// Same check for the Stalker charge, but the creature runs toward the target while turning
    /// instead of stopping.
    /// </summary>
    private bool FaceForCharge(Character target, float dt) {
        Vector3 toTarget = target.transform.position - transform.position;
        toTarget.y = 0;
        if (toTarget.sqrMagnitude < .0001f) return true;
        Vector3 current = transform.forward;
        current.y = 0;
        Move.Invoke(_ai, dt, target.transform.position, 0, true);
        _body.SetLookDir(toTarget.normalized);
        return VoidStalkerChargeRules.FacingAllows(Vector3.Dot(current.normalized, toTarget.normalized));
    }

    /// <summary>
    /// Returns false if any other living Stalker agent within 15 m is still in the windup or active
    /// part of its own DashPath, read from that Stalker's ZDO.
    /// </summary>
    private bool PounceSlot(double now) {
        foreach (Character other in Character.GetAllCharacters()) {
            if (other == _body || other == null || other.IsDead() || (other.transform.position - transform.position).sqrMagnitude > 15 * 15) continue;
            if (other.GetComponent<VoidCreatureAgent>() is not { Kind: VoidKind.Stalker }) continue;
            ZNetView view = other.GetComponent<ZNetView>();
            if (!view.IsValid()) continue;
            ZDO zdo = view.GetZDO();
            if (zdo.GetInt(Key + "attack") == (int)VoidAttack.DashPath && now - StartTime(zdo) < VoidCreatureRules.Windup(VoidAttack.DashPath) + VoidCreatureRules.Active(VoidAttack.DashPath)) return false;
        }
        return true;
    }

    private static double StartTime(ZDO zdo) => zdo.GetLong(Key + "start") / 10_000_000.0;

    /// <summary>
    /// Starts an attack by writing everything Step and observers need to the ZDO. It resets the hit
    /// list and event bits, and increments "seq" so that Step detects the new attack.
    /// </summary>
    private void Begin(VoidAttack attack, ZDO zdo, Character target, double now) {
        Vector3 toTarget = target.transform.position - transform.position;
        toTarget.y = 0;
        // A target closer than 0.1 m horizontally gives no usable direction, so the current
        // forward is kept.
        Vector3 forward = toTarget.sqrMagnitude < .01f ? transform.forward : toTarget.normalized;
        Vector3 origin = transform.position;
        zdo.Set(Key + "origin", origin);
        zdo.Set(Key + "direction", forward);
        zdo.Set(Key + "aim", target.transform.position);
        zdo.Set(Key + "hits", "");
        zdo.Set(Key + "events", 0);
        zdo.Set(Key + "seq", zdo.GetInt(Key + "seq") + 1);
        zdo.Set(Key + "start", Ticks(now));
        zdo.Set(Key + "attack", (int)attack);
        _lastStepAge = 0;
        _pounceContact.Reset();
        System.Numerics.Vector3 contactStart = default, contactEnd = default;
        // Seeds the dash contact sampler at age 0 from a point 0.8 m above the origin.
        if (attack == VoidAttack.DashPath) _pounceContact.Sample(zdo.GetInt(Key + "seq"), 0, ContactPoint(origin), out contactStart, out contactEnd);
        _body.SetLookDir(forward);
        if (Kind != VoidKind.Stalker || attack != VoidAttack.DashPath) _ai.StopMoving();
        if (attack == VoidAttack.HollowShower) {
            zdo.Set(Key + "shardDone", 0);
            // The shard muzzle is an emitter offset rotated into the attack's facing and added to
            // the origin.
            Vector3 muzzle = origin + Quaternion.LookRotation(forward) * VoidRevisionArt.EmitterLocal("hollowcantor", "Spirit_Bolts", VoidCreatureRules.Windup(attack), "handR", new Vector3(0, -.1f, .16f));
            zdo.Set(Key + "shotOrigin", muzzle);
            Vector3 centerAim = target.GetCenterPoint() - muzzle;
            Vector3 centerDirection = centerAim.normalized;
            for (int i = 0; i < 3; i++) {
                // Three shards fan at -12°, 0° and +12° around the aim at the target's center.
                // Each end point lies 44 m out, and the impact time is cleared per shard.
                Vector3 direction = Quaternion.Euler(0, (i - 1) * 12, 0) * centerDirection;
                zdo.Set(Key + "end" + i, muzzle + direction * 44);
                zdo.Set(Key + "impactTime" + i, 0L);
            }
        } else if (attack == VoidAttack.ScatterVolley) {
            for (int i = 0; i < 3; i++) {
                // Three bolts fan at -24°, 0° and +24°, travelling 16 m at 0.4 m height and
                // clipped by walls.
                Vector3 direction = Quaternion.Euler(0, (i - 1) * 24, 0) * forward;
                zdo.Set(Key + "end" + i, Clip(origin + Vector3.up * .4f, origin + direction * 16 + Vector3.up * .4f, .2f));
            }
        } else if (attack == VoidAttack.Swipe || attack == VoidAttack.DashPath) {
            // A swipe always reaches 10 m; a dash reaches the target distance clamped to 3–8 m.
            // The path is clipped at body height with the body radius, then lowered back to ground
            // level.
            float reach = attack == VoidAttack.Swipe ? 10 : Mathf.Clamp(Vector3.Distance(origin, target.transform.position), 3, 8);
            zdo.Set(Key + "end0", Clip(origin + Vector3.up * .9f, origin + forward * reach + Vector3.up * .9f, _body.GetRadius() + .1f) - Vector3.up * .9f);
        }
    }
    /// <summary>
    /// Sphere-casts from start toward end and returns the point 0.15 m before the first solid hit,
    /// not behind start. It returns end when there is no hit or the motion is under about 0.03 m.
    /// </summary>
    internal static Vector3 Clip(Vector3 start, Vector3 end, float radius) {
        Vector3 motion = end - start;
        return motion.sqrMagnitude > .001f && Physics.SphereCast(start, radius, motion.normalized, out RaycastHit hit, motion.magnitude, SolidMask, QueryTriggerInteraction.Ignore) ? start + motion.normalized * Mathf.Max(0, hit.distance - .15f) : end;
    }
    /// <summary>
    /// Ends the attack: stores it as "previous", returns to Idle (0) and stores the next allowed
    /// start time in ticks.
    /// </summary>
    private static void End(ZDO zdo, double cooldown) { zdo.Set(Key + "previous", zdo.GetInt(Key + "attack")); zdo.Set(Key + "attack", 0); zdo.Set(Key + "cooldown", Ticks(cooldown)); }

    /// <summary>
    /// Advances one attack tick. One-shot effects are guarded by bit 1 of "events", and per-victim
    /// repeats by the "hits" string. Sweeping attacks test only the part travelled between
    /// _lastStepAge and age.
    /// </summary>
    private void Step(VoidAttack attack, ZDO zdo, float age, float dt) {
        int n = zdo.GetInt(Key + "seq");
        // When a new sequence is first seen, the previous age is set one dt back so the first tick
        // covers one frame.
        if (_localSequence != n) { _localSequence = n; _lastStepAge = age - dt; }
        float windup = VoidCreatureRules.Windup(attack), active = VoidCreatureRules.Active(attack);
        bool window = VoidCreatureRules.IsWindowLive(age, attack);
        Vector3 oldFrameStart = transform.position, oldFrameEnd = transform.position;
        if (attack == VoidAttack.DashPath) {
            // During the dash windup, a Stalker already slides along the committed line at 9.75.
            if (Kind == VoidKind.Stalker && age >= 0 && age < windup) MoveCommittedLine(zdo, 9.75f);
            System.Numerics.Vector3 oldStart = default, oldEnd = default;
            // The dash tests contact against the segment the sampler returns for this tick;
            // without one, nothing is done.
            if (!_pounceContact.Sample(n, age, ContactPoint(transform.position), out oldStart, out oldEnd)) return;
            oldFrameStart = UnityPoint(oldStart);
            oldFrameEnd = UnityPoint(oldEnd);
        } else if (!window) return;
        Vector3 origin = zdo.GetVec3(Key + "origin", transform.position);
        Vector3 direction = zdo.GetVec3(Key + "direction", transform.forward);
        if (attack == VoidAttack.BroodShot) {
            if ((zdo.GetInt(Key + "events") & 1) == 0) {
                zdo.Set(Key + "events", 1);
                // The brood launch happens only on the tick that crosses the windup. A tick
                // resuming later in the window just marks the event.
                if (_lastStepAge < windup) _brood?.Launch(zdo.GetVec3(Key + "aim", origin), Now);
            }
            return;
        }
        if (attack == VoidAttack.ImplantSummon) {
            if ((zdo.GetInt(Key + "events") & 1) == 0) {
                zdo.Set(Key + "events", 1);
                zdo.Set(Key + "pending", 0);
                // Queues up to 3 spawns without exceeding 6 in total; with 4 already summoned, 2
                // are queued, starting 0.3 s later.
                zdo.Set(Key + "remaining", Math.Min(3, 6 - zdo.GetInt(Key + "summoned")));
                zdo.Set(Key + "nextSpawn", Ticks(Now + .3));
            }
            return;
        }
        if ((attack == VoidAttack.Swipe || attack == VoidAttack.DashPath) && window) {
            Vector3 target = zdo.GetVec3(Key + "end0", origin);
            // Speed is set so the path to end0 is covered in the active window; a 10 m swipe with
            // an active of 0.5 s would move at 20.
            float speed = Vector3.Distance(origin, target) / active;
            MoveCommittedLine(zdo, speed);
        }
        if (attack is VoidAttack.Volley or VoidAttack.BladeRead or VoidAttack.ClawArc) {
            float perform = windup + VoidCreatureRules.StrikeDelay(attack);
            // These strikes hit once, on the first tick at or after windup plus strike delay. If
            // that tick comes more than 0.16 s late and the previous tick had already passed it,
            // the strike is skipped.
            if (age < perform || (zdo.GetInt(Key + "events") & 1) != 0 || age > perform + .16f && _lastStepAge >= perform) return;
            zdo.Set(Key + "events", 1);
        }
        // Both values are measured from the end of the windup; prior is clamped to the active
        // span.
        float elapsed = age - windup, prior = Mathf.Clamp(_lastStepAge - windup, 0, active);
        if (attack == VoidAttack.HollowShower) {
            StepShards(zdo, origin, prior, elapsed);
            return;
        }
        // Coarse distance prefilter around the origin before the per-attack shape tests.
        float reach = Kind == VoidKind.Hollow ? 47 : 32;
        foreach (Character victim in Character.GetAllCharacters()) {
            if (victim == null || (victim.transform.position - origin).sqrMagnitude > reach * reach || !VoidCombat.IsHostile(_body, victim)) continue;
            // Each victim is hit at most once per attack via "|id|" tokens. Past 4096 characters,
            // no further victims are added.
            string id = "|" + victim.GetZDOID() + "|";
            string hits = zdo.GetString(Key + "hits");
            if (hits.Contains(id) || hits.Length > 4096) continue;
            Vector3 p = victim.GetCenterPoint();
            bool hit = false;
            Vector3 source = origin + Vector3.up;
            if (attack is VoidAttack.Volley or VoidAttack.BladeRead or VoidAttack.ClawArc) {
                Vector3 toVictim = victim.transform.position - transform.position;
                toVictim.y = 0;
                // Cone test from the current position: claw reaches 4.2 m within 75°, the others 7
                // m within 100°. The height tolerance is 5 m for the boss and 2.5 m otherwise.
                hit = Mathf.Abs(p.y - transform.position.y) < (Kind == VoidKind.Boss ? 5 : 2.5f) && toVictim.magnitude < (attack == VoidAttack.ClawArc ? 4.2f : 7) && Vector3.Angle(direction, toVictim) < (attack == VoidAttack.ClawArc ? 75 : 100);
                source = transform.position + Vector3.up;
            } else if (attack == VoidAttack.MineBurst) {
                Vector3 from = victim.transform.position - origin;
                from.y = 0;
                float distance = from.magnitude;
                // A ring expands from 3 m to 17 m over the active span. Victims between last
                // tick's edge and this tick's edge (±0.5 m) are hit, so each radius is swept once.
                float closeEdge = Mathf.Lerp(3, 17, prior / active);
                float farEdge = Mathf.Lerp(3, 17, elapsed / active);
                hit = distance >= Mathf.Max(3, closeEdge - .5f) && distance <= farEdge + .5f && Mathf.Abs(p.y - origin.y) < 4;
            } else if (attack == VoidAttack.Relay) {
                Vector3 detonation = zdo.GetVec3(Key + "aim", origin);
                Vector3 delta = victim.transform.position - detonation;
                delta.y = 0;
                // Explodes at the stored aim point with a 3 m horizontal radius and 3 m vertical
                // tolerance.
                hit = delta.sqrMagnitude < 9 && Mathf.Abs(p.y - detonation.y) < 3;
                source = detonation + Vector3.up * .4f;
            } else if (attack == VoidAttack.ScatterVolley) {
                for (int i = 0; i < 3 && !hit; i++) {
                    Vector3 start = origin + Vector3.up * .4f, end = zdo.GetVec3(Key + "end" + i, start);
                    float total = Vector3.Distance(start, end), speed = 20f;
                    // Bolts move at 20 m/s, so a 16 m path takes 0.8 s. This tick's segment is
                    // tested with a 1.05 m radius, and testing continues up to 0.12 s past
                    // arrival.
                    Vector3 prev = Vector3.MoveTowards(start, end, prior * speed), now = Vector3.MoveTowards(start, end, elapsed * speed);
                    if (elapsed * speed <= total + speed * .12f) { hit = SegmentDistance(victim.transform.position + Vector3.up * .4f, prev, now) < 1.05f && Mathf.Abs(p.y - prev.y) < 4; source = prev; }
                }
            } else if (attack == VoidAttack.DashPath) {
                // The contact source is the point on this tick's dash segment nearest the victim.
                // The range is measured to the victim's collider surface when the collider is
                // active.
                source = UnityPoint(VoidPounceContact.ClosestPoint(NumericPoint(p), NumericPoint(oldFrameStart), NumericPoint(oldFrameEnd)));
                Collider col = victim.GetCollider();
                Vector3 point = col != null && col.enabled && col.gameObject.activeInHierarchy ? col.ClosestPoint(source) : p;
                hit = (point - source).sqrMagnitude < 2.2f * 2.2f;
            } else if (attack == VoidAttack.Swipe) { source = transform.position + Vector3.up * .8f; hit = Vector3.Distance(p, source) < 2.8f; }
            // Any solid between source and victim center blocks the hit.
            if (!hit || Physics.Linecast(source, p, SolidMask, QueryTriggerInteraction.Ignore)) continue;
            zdo.Set(Key + "hits", hits + id);
            Damage(victim, attack, source);
        }
    }

    /// <summary>
    /// Steers straight toward end0 on the ground plane, stopping once within about 0.39 m.
    /// </summary>
    private void MoveCommittedLine(ZDO zdo, float speed) {
        Vector3 target = zdo.GetVec3(Key + "end0", transform.position);
        Vector3 motion = target - transform.position;
        motion.y = 0;
        _body.SetWalk(false);
        _body.SetRun(false);
        _body.SetMoveDir(motion.sqrMagnitude > .15f ? motion.normalized : Vector3.zero);
        _body.m_speed = speed;
    }

    /// <summary>
    /// Moves each of the three shards from prior to elapsed at 12 m/s and finds the nearest wall or
    /// hostile along that step. The first impact is recorded for visuals and the shard is marked
    /// done; a 44 m shard finishes after about 3.7 s.
    /// </summary>
    private void StepShards(ZDO zdo, Vector3 origin, float prior, float elapsed) {
        Vector3 start = zdo.GetVec3(Key + "shotOrigin", origin + Vector3.up * 1.85f);
        int done = zdo.GetInt(Key + "shardDone");
        const float emitterSpeed = 12f;
        for (int i = 0; i < 3; i++) {
            int bit = 1 << i;
            if ((done & bit) != 0) continue;
            Vector3 target = zdo.GetVec3(Key + "end" + i, start);
            Vector3 previous = Vector3.MoveTowards(start, target, prior * emitterSpeed);
            Vector3 current = Vector3.MoveTowards(start, target, elapsed * emitterSpeed);
            Vector3 step = current - previous;
            float stepDistance = step.magnitude;
            if (stepDistance < .001f) continue;
            Vector3 direction = step / stepDistance;
            Vector3 hit = current, normal = -direction;
            float distance = stepDistance;
            bool found = false;
            Character victim = null;
            // A wall hit shortens the step so that only characters before the wall can be struck.
            if (Physics.SphereCast(previous, .18f, direction, out RaycastHit wall, stepDistance, SolidMask, QueryTriggerInteraction.Ignore)) {
                distance = wall.distance; hit = wall.point; normal = wall.normal; found = true;
            }
            foreach (Character candidate in Character.GetAllCharacters()) {
                if (!VoidCombat.IsHostile(_body, candidate)) continue;
                // Ray-sphere intersection against the target radius plus 0.35 m. With relative =
                // start - center, entry = -projection - √(projection² - remainder), or 0 if the
                // step starts inside.
                Vector3 relative = previous - candidate.GetCenterPoint();
                float radius = candidate.GetRadius() + .35f;
                float projection = Vector3.Dot(relative, direction);
                float remainder = relative.sqrMagnitude - radius * radius;
                float discriminant = projection * projection - remainder;
                if (discriminant < 0) continue;
                float entry = remainder <= 0 ? 0 : -projection - Mathf.Sqrt(discriminant);
                // Only entries within the remaining distance count, and each accepted entry
                // shortens distance, so the nearest character wins. An exact tie with a wall goes
                // to the wall.
                if (entry < 0 || entry > distance || found && entry == distance) continue;
                Vector3 point = previous + direction * entry;
                if (Physics.Linecast(point, candidate.GetCenterPoint(), SolidMask, QueryTriggerInteraction.Ignore)) continue;
                distance = entry;
                normal = (point - candidate.GetCenterPoint()).normalized;
                if (normal.sqrMagnitude < .01f) normal = -direction;
                // Impact point is placed on the shard's 0.18 m sphere surface, away from the
                // character.
                hit = point - normal * .18f;
                victim = candidate;
                found = true;
            }
            if (!found) {
                // A shard that reached its end without hitting anything is retired.
                if (elapsed * emitterSpeed >= Vector3.Distance(start, target)) { done |= bit; zdo.Set(Key + "shardDone", done); }
                continue;
            }
            zdo.Set(Key + "impact" + i, hit);
            zdo.Set(Key + "impactNormal" + i, normal);
            zdo.Set(Key + "impactTime" + i, Ticks(Now));
            done |= bit;
            zdo.Set(Key + "shardDone", done);
            if (victim == null) continue;
            string id = "|" + victim.GetZDOID() + "|";
            string hits = zdo.GetString(Key + "hits");
            if (hits.Contains(id) || hits.Length > 4096) continue;
            zdo.Set(Key + "hits", hits + id);
            Damage(victim, VoidAttack.HollowShower, previous);
        }
    }

    /// <summary>
    /// Distance from point to segment a–b. The projection is clamped to the segment, and the 0.001
    /// floor avoids dividing by zero when a equals b.
    /// </summary>
    internal static float SegmentDistance(Vector3 point, Vector3 a, Vector3 b) {
        Vector3 line = b - a;
        return Vector3.Distance(point, a + line * Mathf.Clamp01(Vector3.Dot(point - a, line) / Mathf.Max(.001f, line.sqrMagnitude)));
    }

    private static System.Numerics.Vector3 NumericPoint(Vector3 point) => new(point.x, point.y, point.z);

    private static Vector3 UnityPoint(System.Numerics.Vector3 point) => new(point.X, point.Y, point.Z);

    /// <summary>
    /// Contact samples are taken 0.8 m above the root, matching swipe source height.
    /// </summary>
    private static System.Numerics.Vector3 ContactPoint(Vector3 root) => NumericPoint(root + Vector3.up * .8f);

    /// <summary>
    /// Base attack damage is scaled by the creature's level factor. The spirit share goes to
    /// spirit, and the remainder becomes pierce (dash, shards), slash (blades, claws, swipe) or
    /// blunt (the rest).
    /// </summary>
    private void Damage(Character victim, VoidAttack attack, Vector3 source) {
        float amount = VoidCreatureRules.Damage(attack) * Integration.PovAdapter.VoidLevelDamage(_body);
        float spirit = amount * VoidCreatureRules.SpiritShare(attack);
        HitData hit = new() {
            m_point = victim.GetCenterPoint(),
            m_dir = (victim.transform.position - source).normalized,
            m_ranged = attack == VoidAttack.HollowShower,
            m_blockable = true, m_dodgeable = true,
            m_pushForce = Kind == VoidKind.Boss ? 9 : 4,
            m_hitType = HitData.HitType.EnemyHit
        };
        hit.m_damage.m_spirit = spirit;
        if (attack is VoidAttack.DashPath or VoidAttack.HollowShower) hit.m_damage.m_pierce = amount - spirit;
        else if (attack is VoidAttack.Volley or VoidAttack.BladeRead or VoidAttack.Swipe or VoidAttack.ClawArc) hit.m_damage.m_slash = amount - spirit;
        else hit.m_damage.m_blunt = amount - spirit;
        hit.SetAttacker(_body);
        victim.Damage(hit);
    }

    /// <summary>
    /// Counts add slots whose ZDO still exists, is a known creature prefab, links back to this boss
    /// as parent, and has health above 0.
    /// </summary>
    private static int LivingAdds(ZDO boss) {
        int count = 0;
        for (int i = 0; i < 3; i++) {
            ZDO add = ZDOMan.instance.GetZDO(boss.GetZDOID(Key + "add" + i));
            if (add != null && VoidCreatures.IsPrefab(add.GetPrefab()) && add.GetZDOID(Key + "parent") == boss.m_uid && add.GetFloat(ZDOVars.s_health, 1f) > 0f) count++;
        }
        return count;
    }

    /// <summary>
    /// Spawns at most one add per call, at 0.65 s intervals, while summons remain, a slot is free,
    /// fewer than 3 are alive and fewer than 6 have been made.
    /// </summary>
    private void TrySummon(ZDO zdo, double now) {
        if (zdo.GetInt(Key + "remaining") <= 0 || now < zdo.GetLong(Key + "nextSpawn") / 10_000_000.0 || zdo.GetInt(Key + "summoned") >= 6) return;
        zdo.Set(Key + "nextSpawn", Ticks(now + .65));
        int slot = -1;
        // A slot is free when its stored id no longer resolves to a ZDO.
        for (int i = 0; i < 3; i++) if (ZDOMan.instance.GetZDO(zdo.GetZDOID(Key + "add" + i)) == null) { slot = i; break; }
        if (slot < 0 || LivingAdds(zdo) >= 3) return;
        int index = zdo.GetInt(Key + "summoned");
        // Spawn spots are 8 m out at index × 137.5°: index 0 is straight ahead, index 1 is at
        // 137.5°, index 2 at 275°.
        Vector3 candidate = transform.position + Quaternion.Euler(0, index * 137.5f, 0) * Vector3.forward * 8;
        // Needs ground within 12 m below a point 6 m above the spot; otherwise the spawn is
        // retried on a later call.
        if (!Physics.Raycast(candidate + Vector3.up * 6, Vector3.down, out RaycastHit ground, 12, SolidMask, QueryTriggerInteraction.Ignore)) return;
        candidate = ground.point + Vector3.up * .2f;
        GameObject prefab = PrefabManager.Instance.GetPrefab(VoidBlobRules.SummonPrefab(index));
        // A missing prefab cancels the rest of this batch.
        if (prefab == null) { zdo.Set(Key + "remaining", 0); return; }
        CapsuleCollider collider = prefab.GetComponent<CapsuleCollider>();
        float scale = prefab.transform.localScale.x;
        float radius = collider.radius * scale;
        float innerHalf = Mathf.Max(0, collider.height * scale * .5f - radius);
        Vector3 center = candidate + collider.center * scale;
        Vector3 axis = collider.direction == 0 ? Vector3.right : collider.direction == 2 ? Vector3.forward : Vector3.up;
        // Rebuilds the prefab's capsule at the spawn point and skips the spot if it overlaps
        // solids.
        if (Physics.CheckCapsule(center - axis * innerHalf, center + axis * innerHalf, radius, SolidMask, QueryTriggerInteraction.Ignore)) return;
        // No spawn within 3 m of any living character.
        foreach (Character player in Character.GetAllCharacters()) if (player != null && !player.IsDead() && (player.transform.position - candidate).sqrMagnitude < 9) return;
        // Counters advance before instantiation, so a spawned add is never counted twice.
        zdo.Set(Key + "summoned", index + 1);
        zdo.Set(Key + "remaining", zdo.GetInt(Key + "remaining") - 1);
        ZNetView child = Instantiate(prefab, candidate, Quaternion.identity).GetComponent<ZNetView>();
        ZDO childZdo = child.GetZDO();
        // Two-way link: the child's Update removes it when this boss dies, and LivingAdds checks
        // the back-reference.
        childZdo.Set(Key + "parent", zdo.m_uid);
        zdo.Set(Key + "add" + slot, childZdo.m_uid);
        if (childZdo.GetPrefab() == "Beyond_VoidBlob".GetStableHashCode()) VoidBlobAgent.ConfigureSibling(childZdo, 6, now);
    }
}
