/*
 * Runs a networked boss creature's combat on the peer that owns its network object and poses its
 * animation on every peer. Drive is given a frame delta. It picks a hostile player target and then
 * closes in, backs away or prepares an attack. A prepared turn plan has to pass sight and ground
 * checks before Commit writes the clip, origin, facing, aim and start tick into the shared ZDO.
 * While a clip is set, Combat is stepped from the previous attack age to the current one, and an
 * event bitmask plus a hit-receipt string in the ZDO keep each timed hit to a single landing.
 * LateUpdate poses from the same ZDO keys, so non-owners need only the synced data.
 */
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Beyond.Core;
using Beyond.Plugin.Integration;
using Beyond.Plugin.Runtime;

namespace Beyond.Plugin.World;

internal sealed class BalrogAgent : MonoBehaviour
{
    /// <summary>
    /// Every ZDO key this agent reads or writes starts with this prefix; the constant is internal
    /// so the same key names can be built outside this class.
    /// </summary>
    internal const string Key = "mellarel.beyond.balrog.";
    /// <summary>
    /// Resolved once from layer names and shared by every ground probe, line-of-sight test and
    /// capsule cast in this class.
    /// </summary>
    private static readonly int SolidLayers = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "blocker", "vehicle");
    /// <summary>
    /// Binds BaseAI's MoveTo(float, Vector3, float, bool) overload as an open-instance delegate, so
    /// the BaseAI to move is passed as the first argument on each call.
    /// </summary>
    private static readonly MoveCall Navigate = AccessTools.MethodDelegate<MoveCall>(AccessTools.Method(typeof(BaseAI), "MoveTo", new[] { typeof(float), typeof(Vector3), typeof(float), typeof(bool) }));
    /// <summary>
    /// Escape headings in degrees around the up axis, measured from straight away from the target;
    /// MakeSpace takes the first clear one, so straight back is tried first and wide angles last.
    /// </summary>
    private static readonly float[] SpacingAngles = { 0f, 45f, -45f, 80f, -80f };
    private readonly BalrogTurnPreparation _turn = new();
    private readonly BalrogNovaFallback _novaFallback = new();
    private Character _target;
    private MonsterAI _ai;
    private ZNetView _view;
    private BalrogAnimation _animation;
    private CapsuleCollider _capsule;
    /// <summary>
    /// Target whose hostility and visibility FinishTurn re-checks each frame while a prepared turn
    /// waits to commit.
    /// </summary>
    private Character _turnTarget;
    internal Character Body;
    private bool _started;
    /// <summary>
    /// _wasOwner, _owner and _revision cache the ownership stamp last seen by Drive; any difference
    /// from the ZDO triggers a full reset there.
    /// </summary>
    private bool _wasOwner;
    private long _owner;
    private ushort _revision;
    /// <summary>
    /// Sequence number of the attack this instance committed; Live requires the ZDO sequence to
    /// still equal it, so a newer commit stops an older attack's hits.
    /// </summary>
    private int _sequence;
    /// <summary>
    /// Attack age at the previous Combat call; each timed event fires when the step from this value
    /// to the current age crosses its time.
    /// </summary>
    private float _previous;
    /// <summary>
    /// Walk-clip phase in seconds, wrapped to the clip length in LateUpdate and published to the
    /// ZDO for other peers.
    /// </summary>
    private float _gait;
    private double _search;
    private double _phaseAt;
    private Vector3 _lastPosition;
    /// <summary>
    /// _spacing marks an ongoing back-away episode; _spacingGoal is only meaningful while
    /// _hasSpacingGoal is set, and _spacingAt is the next replanning time.
    /// </summary>
    private bool _spacing;
    private bool _hasSpacingGoal;
    private double _spacingAt;
    private Vector3 _spacingGoal;

    /// <summary>
    /// Matches MoveTo with its instance as the first parameter, which the open-instance binding
    /// above requires.
    /// </summary>
    private delegate bool MoveCall(BaseAI ai, float dt, Vector3 point, float distance, bool run);

    /// <summary>
    /// Floor points of a smash: Start is the body's floor, Target the aim's floor, Contact the
    /// sword-base floor and End the far end of the forward strip. Close, Blade and Forward say
    /// which of the legs between them take part.
    /// </summary>
    internal readonly struct SmashFootprint
    {
        internal readonly Vector3 Start;
        internal readonly Vector3 Target;
        internal readonly Vector3 Contact;
        internal readonly Vector3 End;
        internal readonly bool Close;
        internal readonly bool Blade;
        internal readonly bool Forward;

        internal SmashFootprint(Vector3 start, Vector3 target, Vector3 contact, Vector3 end, bool close, bool blade, bool forward)
        {
            Start = start;
            Target = target;
            Contact = contact;
            End = end;
            Close = close;
            Blade = blade;
            Forward = forward;
        }
    }

    /// <summary>
    /// Uses network time when ZNet exists, otherwise local Unity time; every tick value stored in
    /// the ZDO is on this clock, so peers compare against the same time base.
    /// </summary>
    internal static double Now => ZNet.instance == null ? Time.timeAsDouble : ZNet.instance.GetTime().Ticks / (double)TimeSpan.TicksPerSecond;
    /// <summary>
    /// With 10,000,000 ticks per second, Ticks(2.5) gives 25,000,000, and Seconds converts that
    /// back to 2.5.
    /// </summary>
    internal static long Ticks(double seconds) => (long)(seconds * TimeSpan.TicksPerSecond);
    internal static double Seconds(long ticks) => ticks / (double)TimeSpan.TicksPerSecond;
    internal static int SolidMask => SolidLayers;
    internal bool Valid => _started && _view != null && _view.IsValid();
    internal ZDO Data => _view.GetZDO();
    internal string Clip => Data.GetString(Key + "move");
    private float FrozenAttackRate => QuestBalrogDirector.RiftAttackRate(Data);
    /// <summary>
    /// Real seconds since the committed start tick are mapped to clip time by the combat rules and
    /// then scaled by the attack rate stored in the ZDO.
    /// </summary>
    internal float AttackAge => BalrogCombatRules.AttackTime(Clip, (float)(Now - Seconds(Data.GetLong(Key + "start")))) * FrozenAttackRate;
    /// <summary>
    /// Both ages are converted back to real seconds at the stored rate before the rules decide
    /// whether the step from before to age is acceptable while the attack is Live.
    /// </summary>
    private bool Timely(float before, float age) => BalrogCombatRules.Timely(Live, BalrogCombatRules.RealTime(Clip, before) / FrozenAttackRate, BalrogCombatRules.RealTime(Clip, age) / FrozenAttackRate);
    /// <summary>
    /// Commit sets this only for FireBreath; any other clip reads the 1.68 default.
    /// </summary>
    internal float FieldContactAge => Data.GetFloat(Key + "fieldDue", 1.68f);
    internal Vector3 Origin => Data.GetVec3(Key + "origin", transform.position);
    internal Vector3 Aim => Data.GetVec3(Key + "aim", transform.position + transform.forward * 12f);
    internal Quaternion Facing => Quaternion.LookRotation(Data.GetVec3(Key + "direction", transform.forward));
    internal bool Dead => Body == null || Body.IsDead() || Body.GetHealth() <= 0f;
    /// <summary>
    /// The owner and revision stamps are written by Commit and Cancel. After an ownership handoff
    /// they mismatch until the new owner's Cancel in Drive rewrites them, so the new owner holds no
    /// authority until then.
    /// </summary>
    internal bool Authority => Valid && _view.IsOwner() && Data.GetLong(Key + "owner") == Data.GetOwner() && Data.GetInt(Key + "revision") == Data.OwnerRevision;
    /// <summary>
    /// Same stamp check as Authority but without requiring local ownership, so any peer can ask
    /// whether the published attack belongs to the current owner.
    /// </summary>
    internal bool CurrentAttack => Valid && !Dead && !Body.IsStaggering() && Clip.Length > 0 && Data.GetLong(Key + "owner") == Data.GetOwner() && Data.GetInt(Key + "revision") == Data.OwnerRevision;
    /// <summary>
    /// On top of Authority, the sequence match means a newer commit, a stagger, death or a cleared
    /// clip stops any attack loop mid-iteration.
    /// </summary>
    private bool Live => Authority && !Dead && !Body.IsStaggering() && Data.GetInt(Key + "sequence") == _sequence && Clip.Length > 0;

    /// <summary>
    /// Caches sibling components and applies the despawn and event settings on every peer. The
    /// first owner to run this writes the one-time ZDO setup; later owners see the initialized flag
    /// and skip it.
    /// </summary>
    private void Start()
    {
        Body = GetComponent<Character>();
        _view = GetComponent<ZNetView>();
        _ai = GetComponent<MonsterAI>();
        _animation = GetComponent<BalrogAnimation>();
        _capsule = GetComponent<CapsuleCollider>();
        _started = true;
        _lastPosition = transform.position;
        _ai.SetDespawnInDay(false);
        _ai.SetEventCreature(false);
        if (!Valid || !_view.IsOwner()) return;
        if (!Data.GetBool(Key + "initialized"))
        {
            Data.Set(Key + "initialized", true);
            Data.Set(Key + "home", transform.position);
            // Holds back the first attack for 2 seconds after spawn.
            Data.Set(Key + "cooldown", Ticks(Now + 2d));
            Data.Set("pt.loot.event", true);
            new PovAdapter().ConfigureVoidTest(Body);
        }
    }

    /// <summary>
    /// Order matters: validity, ownership, death, quest override, stagger, target search, the
    /// running attack, a pending turn, then the choice between closing, spacing and attacking. Each
    /// early return skips everything after it for this frame.
    /// </summary>
    internal void Drive(float dt)
    {
        if (!Valid)
        {
            _novaFallback.Reset();
            return;
        }
        if (!_view.IsOwner())
        {
            // The ray state is transient owner intent.  A planned commit still waits for
            // the authority's sight and footprint checks; a stale owner must not keep one.
            _wasOwner = false;
            _turn.Clear();
            _turnTarget = null;
            _novaFallback.Reset();
            return;
        }
        double now = Now;
        var data = Data;
        // On taking ownership, or when the owner or revision changes, the target is forgotten and
        // Cancel restamps owner and revision with a 2 second cooldown, which makes Authority true
        // again.
        if (!_wasOwner || _owner != data.GetOwner() || _revision != data.OwnerRevision)
        {
            _wasOwner = true;
            _owner = data.GetOwner();
            _revision = data.OwnerRevision;
            _target = null;
            _search = 0;
            _novaFallback.Reset();
            Cancel(now, 2);
        }
        if (Dead)
        {
            _novaFallback.Reset();
            Cancel(now, 0);
            _ai.StopMoving();
            // The death tick is written once; later frames keep the first value.
            if (data.GetLong(Key + "death") == 0) data.Set(Key + "death", Ticks(now));
            return;
        }
        // While quest control drives the creature, none of the normal targeting or attacks run.
        if (QuestBalrogControl.TryDrive(this, dt))
        {
            _novaFallback.Reset();
            return;
        }
        if (Body.IsStaggering())
        {
            _novaFallback.Reset();
            // A stagger cancels any attack and imposes a 1 second cooldown.
            Cancel(now, 1);
            _ai.StopMoving();
            return;
        }
        // Retargets every 0.25 seconds, or at once when the current target stops being hostile.
        if (now >= _search || _target != null && !Hostile(_target))
        {
            _search = now + 0.25;
            // Squared distance, so only players closer than 70 m can be chosen; among sensed
            // hostile players the nearest wins.
            float best = 70f * 70f;
            _target = null;
            var provoker = BalrogAggro.Provoker(Body);
            if (provoker != null && BalrogCombatRules.PreferProvoker((provoker.transform.position - transform.position).sqrMagnitude, Hostile(provoker), _ai.CanSenseTarget(provoker), _ai.CanSeeTarget(provoker)))
            {
                _target = provoker;
            }
            else foreach (Player player in Player.GetAllPlayers())
            {
                if (!Hostile(player)) continue;
                float distance = (player.transform.position - transform.position).sqrMagnitude;
                if (distance >= best || !_ai.CanSenseTarget(player)) continue;
                _target = player;
                best = distance;
            }
        }
        // Runs every frame before any branch so the fallback's timer sees hostility and authority
        // even while an attack plays.
        ObserveNovaFallback(now);
        if (Clip.Length > 0)
        {
            _ai.StopMoving();
            Body.SetLookDir(data.GetVec3(Key + "direction", transform.forward));
            float age = AttackAge;
            float duration = BalrogCombatRules.Duration(Clip);
            // 0.1225 is 0.35 squared, so moving more than 0.35 m from the committed origin
            // cancels; a dot product under 0.995 cancels a turn of about 5.7 degrees or more.
            if ((transform.position - Origin).sqrMagnitude > 0.1225f || Vector3.Dot(transform.forward, Facing * Vector3.forward) < 0.995f)
            {
                Cancel(now, 1);
            }
            else if (!Timely(_previous, age))
            {
                Cancel(now, 1);
            }
            else
            {
                // The age passed to Combat is clamped to the clip duration so end-of-clip events
                // process at most once, while _previous keeps the raw age.
                Combat(_previous, Mathf.Min(age, duration));
                _previous = age;
                if (age >= duration)
                {
                    // The recovery is the real-time length of 0.8 clip seconds at the stored rate;
                    // with a rate of 2, for example, it is half that clip span.
                    Cancel(now, BalrogCombatRules.RealTime(Clip, 0.8f) / FrozenAttackRate);
                }
            }
            return;
        }
        // A prepared turn keeps retrying its commit each frame; if it leaves no clip set, the nova
        // fallback gets a chance.
        if (_turn.Active != null)
        {
            FinishTurn(now);
            if (Clip.Length == 0) TryNovaFallback(now);
            return;
        }
        if (!Hostile(_target))
        {
            _spacing = false;
            _hasSpacingGoal = false;
            _ai.StopMoving();
            SetWalking(false);
            return;
        }
        _ai.Alert();
        Vector3 toward = _target.transform.position - transform.position;
        toward.y = 0f;
        float range = toward.magnitude;
        // An empty candidate means the rules offer no attack for this range and sequence.
        string candidate = BalrogCombatRules.Select(range, data.GetInt(Key + "sequence"));
        bool ready = now >= Seconds(data.GetLong(Key + "cooldown"));
        bool sight = _ai.CanSeeTarget(_target);
        if (BalrogCombatRules.CommitClose(range, ready, sight))
        {
            _spacing = false;
            _hasSpacingGoal = false;
            _ai.StopMoving();
            SetWalking(false);
            Begin(candidate, _target, now);
            if (Clip.Length == 0) TryNovaFallback(now);
        }
        else if (BalrogCombatRules.ShouldSpace(range, _spacing))
        {
            // While backing away, a ready nova fallback first lets an ordinary attack start if one
            // is possible, then tries the nova; only if neither sets a clip does spacing continue.
            if (NovaFallbackReady(now, range, ready, sight))
            {
                if (candidate.Length > 0 && ready && sight) Begin(candidate, _target, now);
                if (Clip.Length > 0 || TryNovaFallback(now)) return;
            }
            // A new spacing episode discards the old goal and forces MakeSpace to replan at once.
            if (!_spacing)
            {
                _hasSpacingGoal = false;
                _spacingAt = 0;
            }
            _spacing = true;
            // With no clear escape heading, the creature stands still and faces the target.
            if (!MakeSpace(dt, toward, range, now))
            {
                _ai.StopMoving();
                SetWalking(false);
                if (toward.sqrMagnitude > 0.001f) Body.SetLookDir(toward);
            }
        }
        else
        {
            _spacing = false;
            _hasSpacingGoal = false;
            if (candidate.Length > 0 && ready && sight)
            {
                Begin(candidate, _target, now);
                if (Clip.Length == 0) TryNovaFallback(now);
                return;
            }
            if (TryNovaFallback(now)) return;
            Body.SetLookDir(toward);
            // && binds tighter than ||. It chases when the target is beyond 8 m with no attack
            // available, or unseen and beyond 2.2 m; it stops 10 m short when the target is seen
            // and 2.2 m short when not.
            if (range > 8f && candidate.Length == 0 || !sight && range > 2.2f)
            {
                Navigate(_ai, dt, _target.transform.position, sight ? 10f : 2.2f, false);
                SetWalking(true);
            }
            else
            {
                _ai.StopMoving();
                SetWalking(false);
            }
        }
    }

    private void ObserveNovaFallback(double now)
    {
        // A warded state counts as not hostile for the fallback timer.
        bool hostile = Hostile(_target) && !QuestBalrogControl.Warded(Data);
        _novaFallback.Observe(now, Authority, hostile);
    }

    private bool NovaFallbackReady(double now, float range, bool ready, bool sight)
    {
        return _novaFallback.Ready(range, ready, sight, now, Seconds(Data.GetLong(Key + "novaAt")), Authority, Clip.Length > 0);
    }

    /// <summary>
    /// Abandons any pending turn and movement and commits FireNova in place, with origin and aim
    /// both at the current position. It returns whether the clip was actually set, because Commit
    /// is a no-op without authority or while dead or staggering.
    /// </summary>
    private bool TryNovaFallback(double now)
    {
        if (!Hostile(_target) || QuestBalrogControl.Warded(Data) || Clip.Length > 0) return false;
        Vector3 toward = _target.transform.position - transform.position;
        toward.y = 0;
        if (!NovaFallbackReady(now, toward.magnitude, now >= Seconds(Data.GetLong(Key + "cooldown")), _ai.CanSeeTarget(_target))) return false;
        _turn.Clear();
        _turnTarget = null;
        _spacing = false;
        _hasSpacingGoal = false;
        _ai.StopMoving();
        SetWalking(false);
        Commit("FireNova", transform.position, transform.forward, transform.position, false, now);
        // A snapshot or rollback may reject the owner release before animation maps it.
        return Clip == "FireNova";
    }

    /// <summary>
    /// Replans at most every 0.3 seconds and otherwise keeps walking to the stored goal. It returns
    /// false when no heading passed, so the caller stands still.
    /// </summary>
    private bool MakeSpace(float dt, Vector3 toward, float range, double now)
    {
        if (now >= _spacingAt)
        {
            _spacingAt = now + 0.3;
            _hasSpacingGoal = false;
            // When standing on the target, it backs away from its own facing instead.
            Vector3 away = range > 0.001f ? -toward / range : -transform.forward;
            away.y = 0;
            if (away.sqrMagnitude < 0.001f) away = Vector3.back;
            away.Normalize();
            // Capsule end-sphere centers in world space, used to sweep the body along each
            // candidate heading.
            float half = Mathf.Max(0f, _capsule.height * 0.5f - _capsule.radius);
            Vector3 bottom = transform.TransformPoint(_capsule.center - Vector3.up * half);
            Vector3 top = transform.TransformPoint(_capsule.center + Vector3.up * half);
            foreach (float degrees in SpacingAngles)
            {
                Vector3 direction = Quaternion.AngleAxis(degrees, Vector3.up) * away;
                float intoGoal = Vector3.Dot(away, direction);
                float reach = 5.45f;
                // Step length along this heading that ends 5.45 m from the target, solving
                // |away·range + d·direction| = reach. For example, range 3 and 0 degrees gives -3
                // + 5.45 = 2.45 m.
                float distance = -range * intoGoal + Mathf.Sqrt(Mathf.Max(0f, reach * reach - range * range * (1f - intoGoal * intoGoal)));
                // A heading is rejected when its step is under 0.05 m (already far enough that
                // way), when its end has no walkable floor or differs by more than 1 m in height,
                // or when the body capsule, at 90% radius with a 0.1 m minimum, hits solid along
                // the way.
                if (distance < 0.05f || !TryGround(transform.position + direction * distance, out Vector3 point) || Mathf.Abs(point.y - transform.position.y) > 1f || Physics.CapsuleCast(bottom, top, Mathf.Max(0.1f, _capsule.radius * 0.9f), direction, out _, distance, SolidMask, QueryTriggerInteraction.Ignore)) continue;
                _spacingGoal = point;
                _hasSpacingGoal = true;
                break;
            }
        }
        if (!_hasSpacingGoal) return false;
        Navigate(_ai, dt, _spacingGoal, 0.2f, false);
        SetWalking(true);
        return true;
    }

    /// <summary>
    /// Writes only on a change; gait and gaitAt are published with it so other peers extrapolate
    /// the walk phase from the moment of the switch.
    /// </summary>
    private void SetWalking(bool walking)
    {
        if (Data.GetBool(Key + "walking") == walking) return;
        Data.Set(Key + "walking", walking);
        Data.Set(Key + "gaitAt", Ticks(Now));
        Data.Set(Key + "gait", _gait);
    }

    /// <summary>
    /// With authority it cancels without adding cooldown; otherwise it only drops the local turn
    /// state, since it cannot restamp the ZDO.
    /// </summary>
    internal void QuestStop()
    {
        _novaFallback.Reset();
        if (Authority) Cancel(Now, 0);
        else
        {
            _turn.Clear();
            _turnTarget = null;
        }
        _ai.StopMoving();
        SetWalking(false);
    }

    /// <summary>
    /// Quest-driven walking abandons any pending turn and arrives within 0.35 m of the point.
    /// </summary>
    internal void QuestMove(float dt, Vector3 point)
    {
        _novaFallback.Reset();
        _turn.Clear();
        _turnTarget = null;
        Vector3 toward = point - transform.position;
        toward.y = 0;
        if (toward.sqrMagnitude > 0.001f) Body.SetLookDir(toward);
        Navigate(_ai, dt, point, 0.35f, false);
        SetWalking(true);
    }

    /// <summary>
    /// Runs on every peer and reads only synced keys. An active clip is posed at its attack age;
    /// otherwise the pose is walk or idle.
    /// </summary>
    private void LateUpdate()
    {
        if (!Valid || _animation == null) return;
        string move = Clip;
        if (move.Length > 0 && !Dead)
        {
            _animation.SetPose(move, Mathf.Max(0, AttackAge), false);
            _lastPosition = transform.position;
            return;
        }
        bool walking = Data.GetBool(Key + "walking") && !Dead;
        if (walking)
        {
            if (_view.IsOwner())
            {
                Vector3 travel = transform.position - _lastPosition;
                travel.y = 0;
                float length = _animation.Length("Walk");
                // The owner advances the phase by the flat distance moved this frame (capped at
                // 0.5 m), with WalkDistance covering one full clip length, and wraps it. If
                // WalkDistance is 2 and the clip is 1 s, moving 0.1 m adds 0.05 s.
                _gait = (_gait + Mathf.Min(travel.magnitude, 0.5f) / _animation.WalkDistance * length) % length;
                if (Now >= _phaseAt)
                {
                    // The phase is published every 0.15 seconds instead of each frame to limit ZDO
                    // writes.
                    _phaseAt = Now + 0.15;
                    Data.Set(Key + "gait", _gait);
                    Data.Set(Key + "gaitAt", Ticks(Now));
                }
            }
            else
            {
                // Non-owners extrapolate from the last published phase by a fixed speed factor,
                // using at most 0.2 seconds of elapsed time, so a stale publish cannot run the
                // phase far ahead.
                float at = (float)Math.Min(0.2, Math.Max(0, Now - Seconds(Data.GetLong(Key + "gaitAt"))));
                _gait = (Data.GetFloat(Key + "gait") + at * 3.0985427f / _animation.WalkDistance * _animation.Length("Walk")) % _animation.Length("Walk");
            }
            _animation.SetPose("Walk", _gait, true);
        }
        else _animation.SetPose("Idle", (float)(Now % _animation.Length("Idle")), true);
        _lastPosition = transform.position;
    }

    /// <summary>
    /// Only living players count, and only when they are not teleporting, ghosted or debug-flying,
    /// are allowed by quest control and have a valid network view; the faction check comes last.
    /// </summary>
    private bool Hostile(Character target)
    {
        if (target == null || target is not Player player || player.IsDead() || player.GetHealth() <= 0f || player.IsTeleporting() || player.InGhostMode() || player.IsDebugFlying()) return false;
        if (!QuestBalrogControl.AllowsTarget(this, player)) return false;
        var view = player.GetComponent<ZNetView>();
        return view != null && view.IsValid() && BaseAI.IsEnemy(Body, target);
    }

    /// <summary>
    /// Returns silently if a turn is already prepared or no groundable aim is found. Otherwise it
    /// starts a turn plan and immediately tries to commit it.
    /// </summary>
    private void Begin(string clip, Character target, double now)
    {
        if (_turn.Active != null) return;
        _ai.StopMoving();
        SetWalking(false);
        Vector3 targetPosition = target.transform.position;
        Vector3 velocity = target.GetVelocity();
        Vector3 toward = targetPosition - transform.position;
        toward.y = 0;
        Vector3 mouth = transform.position + transform.rotation * _animation.SampleAnchor("FireBreath", 1.55f, "Mouth");
        // The target counts as grounded only when its position and velocity are finite, its
        // vertical speed is at most 3, and it stands within 0.6 m of a walkable floor.
        bool targetGrounded = Finite(targetPosition) && Finite(velocity) && Mathf.Abs(velocity.y) <= 3f && TryGround(targetPosition, out Vector3 groundedTarget) && Mathf.Abs(groundedTarget.y - targetPosition.y) <= 0.6f;
        var prediction = BalrogCombatRules.PredictAim(
            clip,
            new System.Numerics.Vector3(transform.position.x, transform.position.y, transform.position.z),
            new System.Numerics.Vector3(mouth.x, mouth.y, mouth.z),
            new System.Numerics.Vector3(targetPosition.x, targetPosition.y, targetPosition.z),
            new System.Numerics.Vector3(velocity.x / FrozenAttackRate, velocity.y / FrozenAttackRate, velocity.z / FrozenAttackRate),
            targetGrounded);
        // Line of sight starts at the mouth for breath, at a low body point for a smash within 4.5
        // m, and at the body center otherwise.
        Vector3 sightTarget = clip == "FireBreath" ? mouth
            : clip == "SwordSmash" && toward.magnitude < 4.5f ? transform.position + Vector3.up * 0.3f
            : Body.GetCenterPoint();
        Vector3 predicted = new(prediction.X, prediction.Y, prediction.Z);
        // If the predicted point fails the ground and sight checks, the target's current position
        // is tried before giving up.
        if (!TryPredictionGround(targetPosition, predicted, sightTarget, out Vector3 aim)
            && !TryPredictionGround(targetPosition, targetPosition, sightTarget, out aim)) return;
        Vector3 from = aim - transform.position;
        from.y = 0;
        if (from.sqrMagnitude < 0.001f) from = transform.forward;
        // For the whip, the heading is turned by the right fork's local yaw, so the fork rather
        // than the body's forward lands on the aim.
        if (clip == "WhipLash")
        {
            Vector3 fork = _animation.SampleAnchor(clip, 2.4916668f, "WhipForkR");
            fork.y = 0;
            if (fork.sqrMagnitude > 0.01f) from = Quaternion.AngleAxis(-Mathf.Atan2(fork.x, fork.z) * Mathf.Rad2Deg, Vector3.up) * from;
        }
        // 20.25 is 4.5 squared, matching the close-smash distance used for the sight origin above.
        bool closeSweep = clip == "SwordSmash" && toward.sqrMagnitude < 20.25f;
        if (!_turn.TryBegin(clip, new System.Numerics.Vector3(transform.position.x, transform.position.y, transform.position.z), new System.Numerics.Vector3(aim.x, aim.y, aim.z), new System.Numerics.Vector3(from.x, from.y, from.z), closeSweep, Data.GetInt(Key + "sequence"), now)) return;
        _turnTarget = target;
        FinishTurn(now);
    }

    /// <summary>
    /// Re-checks the prepared plan each frame. The target must still be hostile and visible, and
    /// the aim must ground back onto itself within 0.05 m with a clear line from the sight origin.
    /// </summary>
    private void FinishTurn(double now)
    {
        var plan = _turn.Active;
        if (plan == null) return;
        _ai.StopMoving();
        SetWalking(false);
        Vector3 origin = new(plan.Origin.X, plan.Origin.Y, plan.Origin.Z);
        Vector3 aim = new(plan.Aim.X, plan.Aim.Y, plan.Aim.Z);
        Vector3 mouth = plan.Clip == "FireBreath" ? transform.position + transform.rotation * _animation.SampleAnchor(plan.Clip, 1.55f, "Mouth") : plan.CloseSmash ? transform.position + Vector3.up * 0.3f : Body.GetCenterPoint();
        bool still = Hostile(_turnTarget) && _ai.CanSeeTarget(_turnTarget) && TryPredictionGround(aim, aim, mouth, out Vector3 grounded) && Vector3.Distance(grounded, aim) <= 0.05f;
        // TryCommit either keeps the plan active, which means it is still waiting, or clears it,
        // which means it was rejected; the failure branch below tells these apart.
        if (!_turn.TryCommit(now, new System.Numerics.Vector3(transform.position.x, transform.position.y, transform.position.z), new System.Numerics.Vector3(transform.forward.x, transform.forward.y, transform.forward.z), Data.GetInt(Key + "sequence"), still, out _))
        {
            // Keep the prepared owner heading updated while waiting for safety.
            // Any hard sight/footprint/player-state rejection ends the wrapper.
            if (_turn.Active != null) Body.SetLookDir(new Vector3(plan.Direction.X, plan.Direction.Y, plan.Direction.Z));
            else Cancel(now, 0.25);
            return;
        }
        _turnTarget = null;
        // Commits with the body's current forward, so the published facing is the one the turn
        // actually reached.
        Commit(plan.Clip, origin, transform.forward, aim, plan.CloseSmash, now);
    }

    /// <summary>
    /// Does nothing without authority or while dead or staggering. It stamps owner and revision,
    /// stores the geometry, resets the per-attack receipts, and bumps the sequence so any older
    /// attack stops being Live.
    /// </summary>
    private void Commit(string clip, Vector3 origin, Vector3 direction, Vector3 aim, bool closeSmash, double now)
    {
        if (!Authority || Dead || Body.IsStaggering()) return;
        var data = Data;
        data.Set(Key + "owner", data.GetOwner());
        data.Set(Key + "revision", (int)data.OwnerRevision);
        data.Set(Key + "origin", origin);
        data.Set(Key + "direction", direction);
        data.Set(Key + "aim", aim);
        data.Set(Key + "closeSmash", closeSmash);
        // A nova blocks the nova fallback for 14 seconds.
        if (clip == "FireNova") data.Set(Key + "novaAt", Ticks(now + 14d));
        if (clip == "FireBreath")
        {
            Vector3 mouth = transform.position + transform.rotation * _animation.SampleAnchor(clip, 1.55f, "Mouth");
            // Breath reaches the aim at 24 m/s from clip time 1.55, never before 1.68. For
            // example, a 12 m reach gives 1.55 + 0.5 = 2.05.
            data.Set(Key + "fieldDue", Mathf.Max(1.68f, 1.55f + Vector3.Distance(mouth, aim) / 24f));
        }
        data.Set(Key + "start", Ticks(now));
        // Event bits, hit receipts and impact and field times start empty for each new attack.
        data.Set(Key + "events", 0);
        data.Set(Key + "hits", "");
        data.Set(Key + "impactAt", 0L);
        data.Set(Key + "fieldAt", 0L);
        data.Set(Key + "sequence", data.GetInt(Key + "sequence") + 1);
        _sequence = data.GetInt(Key + "sequence");
        _previous = 0;
        data.Set(Key + "move", clip);
        _novaFallback.OrdinaryStarted(now, clip);
        Body.SetLookDir(direction);
    }

    /// <summary>
    /// Walks from the current floor toward the prediction in four quarter steps. Each step needs
    /// walkable ground within 1 m of the previous step's height and a clear line at 0.4 m above the
    /// floor. The final floor must then be visible from the sight point at 0.25 m up.
    /// </summary>
    private static bool TryPredictionGround(Vector3 current, Vector3 prediction, Vector3 sight, out Vector3 aim)
    {
        aim = default;
        if (!Finite(current) || !Finite(prediction) || !Finite(sight) || !TryGround(current, out Vector3 floor)) return false;
        // A prediction within 1 cm of the current position skips the walk and needs only the floor
        // and sight checks.
        if ((prediction - current).sqrMagnitude > 0.0001f)
        {
            for (int i = 1; i <= 4; i++)
            {
                Vector3 sample = Vector3.Lerp(current, prediction, i * 0.25f);
                if (!TryGround(sample, out Vector3 step) || Mathf.Abs(step.y - floor.y) > 1f || Physics.Linecast(floor + Vector3.up * 0.4f, step + Vector3.up * 0.4f, SolidMask, QueryTriggerInteraction.Ignore)) return false;
                floor = step;
            }
        }
        if (Physics.Linecast(sight, floor + Vector3.up * 0.25f, SolidMask, QueryTriggerInteraction.Ignore)) return false;
        aim = floor;
        return true;
    }

    private static bool Finite(Vector3 point) => !float.IsNaN(point.x) && !float.IsInfinity(point.x) && !float.IsNaN(point.y) && !float.IsInfinity(point.y) && !float.IsNaN(point.z) && !float.IsInfinity(point.z);

    /// <summary>
    /// A recovery of 0 leaves the cooldown unchanged. Owner and revision are restamped, so
    /// Authority holds afterwards for the current owner.
    /// </summary>
    private void Cancel(double now, double recovery)
    {
        _turn.Clear();
        _turnTarget = null;
        var data = Data;
        if (Clip.Length > 0) data.Set(Key + "move", "");
        data.Set(Key + "walking", false);
        data.Set(Key + "owner", data.GetOwner());
        data.Set(Key + "revision", (int)data.OwnerRevision);
        if (recovery > 0) data.Set(Key + "cooldown", Ticks(now + recovery));
        data.Set(Key + "fieldAt", 0L);
        _spacing = false;
        _hasSpacingGoal = false;
    }

    /// <summary>
    /// Built from the committed origin and facing, not the live transform, so hit shapes follow the
    /// pose frozen at commit.
    /// </summary>
    internal Vector3 Anchor(string clip, float time, string name) => Origin + Facing * _animation.SampleAnchor(clip, time, name);

    /// <summary>
    /// A bit is claimed as soon as the age reaches its time, even if the timing check then fails,
    /// so a late crossing is consumed rather than retried on a later frame.
    /// </summary>
    private bool Event(int bit, float before, float age, float at)
    {
        // A receipt of 32 or more cannot be stored in the current 32-bit
        // bitmask. Its impact, VFX, and damage simply do not occur.
        if (bit is < 0 or >= 32) return false;
        int events = Data.GetInt(Key + "events");
        if ((events & (1 << bit)) != 0 || age < at) return false;
        Data.Set(Key + "events", events | 1 << bit);
        // Missed authority frames either reject the whole attack or finish it
        // here; a late tick is never replayed as though it were accurate.
        return Timely(before, age) && before < at && age >= at;
    }

    /// <summary>
    /// Dispatches timed hits by clip. The one-shot hits use event bit 0; the sweep relies on
    /// per-slot receipts, since Deliver rejects a repeat of a slot and victim within one attack.
    /// </summary>
    private void Combat(float before, float age)
    {
        string clip = Clip;
        if (clip == "FireNova" && Event(0, before, age, 2f))
        {
            Impact(Origin);
            Nova();
        }
        int ticks;
        if (clip == "SwordSweep" && age >= 1.4f && before <= 2.1f)
        {
            // The swept span is sampled at 120 per clip second, clamped to 1 through 24 steps. A
            // 0.05 s step gives 6 steps, so 7 samples with i from 0 to 6.
            ticks = Mathf.Clamp(Mathf.CeilToInt((age - before) * 120f), 1, 24);
            for (int i = 0; i <= ticks && Live; i++)
            {
                float time = Mathf.Lerp(before, age, i / (float)ticks);
                if (time < 1.4f || time > 2.1f) continue;
                Segment(0, Anchor(clip, time, "SwordBase"), Anchor(clip, time, "SwordTip"), 0.55f, 750f, 0, 225f);
            }
        }
        // The footprint check runs only after the bit is claimed, so a failed footprint forfeits
        // the smash hit for this attack.
        if (clip == "SwordSmash" && Event(0, before, age, 1.78f) && TrySmashFootprint(out SmashFootprint footprint))
        {
            Impact(footprint.Contact);
            // Publish the already-validated furthest floor point.
            Data.Set(Key + "stripEnd", footprint.End);
            if (footprint.Close)
            {
                // A close smash runs from the body's floor to the target and, when the blade is
                // grounded, on to the contact point. The forward strip's support is checked from
                // the body's floor when close, otherwise from the contact.
                SmashSegment(footprint.Start, footprint.Target, footprint.Start);
                if (footprint.Blade) SmashSegment(footprint.Target, footprint.Contact, footprint.Start);
            }
            if (footprint.Forward) SmashSegment(footprint.Contact, footprint.End, footprint.Close ? footprint.Start : footprint.Contact);
        }
        if (clip == "WhipLash" && Event(0, before, age, 2.4916668f))
        {
            Vector3 fork = Anchor(clip, 2.4916668f, "WhipForkR");
            // The whip lands only if the fork is within 1.5 m of the floor and the floor is
            // visible from the body center.
            if (TryGround(fork, out Vector3 floor) && Mathf.Abs(fork.y - floor.y) < 1.5f && !Physics.Linecast(Body.GetCenterPoint(), floor + Vector3.up * 0.2f, SolidMask, QueryTriggerInteraction.Ignore))
            {
                Impact(floor);
                Area(0, floor, 8f, 2000f, 0, 600f);
            }
        }
        if (clip == "FireBreath")
        {
            float contactAge = FieldContactAge;
            if (Event(0, before, age, contactAge))
            {
                Vector3 mouth = Anchor(clip, contactAge, "Mouth");
                if (TryGround(Aim, out Vector3 grounded))
                {
                    bool groundedField = true;
                    // If something blocks the line from mouth to aim, the field moves to the hit
                    // point, but only when that surface faces mostly upward.
                    if (Physics.Linecast(mouth, grounded, out RaycastHit mouthHit, SolidMask, QueryTriggerInteraction.Ignore))
                    {
                        grounded = mouthHit.point;
                        groundedField = mouthHit.normal.y >= 0.6f;
                    }
                    if (groundedField)
                    {
                        Data.Set(Key + "field", grounded);
                        Data.Set(Key + "fieldAt", Ticks(Now));
                        Impact(grounded);
                    }
                }
            }
            for (int tick = 0; tick < 10 && Live; tick++)
            {
                if (Event(BalrogCombatRules.BreathEventBit(tick), before, age, BalrogCombatRules.BreathTick(tick)))
                {
                    Vector3 mouth = Anchor(clip, age, "Mouth");
                    Vector3 breathEnd = Data.GetLong(Key + "fieldAt") > 0L ? Data.GetVec3(Key + "field", Aim) : Aim;
                    // Each bead has travelled 24 m/s since clip time 1.55; before then the
                    // travelled distance is 0 and BreathSegment does nothing.
                    BreathSegment(BalrogCombatRules.BreathSlot(tick), mouth, breathEnd, Mathf.Max(0f, age - 1.55f) * 24f);
                }
            }
            for (int field = 0; field < 10 && Live; field++)
            {
                // Ground-field ticks scheduled after 5.6 seconds are skipped, and none land before
                // the contact event has set fieldAt.
                if (BalrogCombatRules.GroundTick(field, contactAge) <= 5.6f && Event(BalrogCombatRules.GroundEventBit(field), before, age, BalrogCombatRules.GroundTick(field, contactAge)) && Data.GetLong(Key + "fieldAt") > 0L) Area(BalrogCombatRules.BreathSlot(field), Data.GetVec3(Key + "field", Aim), 10f, 0, 0, 150f);
            }
        }
    }

    /// <summary>
    /// The rules decide whether the smash can be planned. A close smash then needs the origin's
    /// floor, while a far smash needs the sword grounded and a valid forward strip.
    /// </summary>
    internal bool TrySmashFootprint(out SmashFootprint footprint)
    {
        footprint = default;
        Vector3 legFloor = Anchor("SwordSmash", 1.78f, "SwordBase");
        Vector3 bladeFloor = Anchor("SwordSmash", 1.78f, "SwordTip");
        var planned = BalrogCombatRules.TrySmashFootprint(new(Origin.x, Origin.y, Origin.z), new(Aim.x, Aim.y, Aim.z), new(legFloor.x, legFloor.y, legFloor.z), new(bladeFloor.x, bladeFloor.y, bladeFloor.z), out BalrogCombatRules.SmashFootprint rule, Data.GetBool(Key + "closeSmash"));
        if (!planned) return false;

        // Both anchors must find floor, and at least one of them must lie within 1.5 m of it,
        // since Min takes the smaller gap.
        bool pairGrounded = TryGround(legFloor, out Vector3 legGround) && TryGround(bladeFloor, out Vector3 bladeGround) && Mathf.Min(Mathf.Abs(legFloor.y - legGround.y), Mathf.Abs(bladeFloor.y - bladeGround.y)) < 1.5f;
        Vector3 start = legGround, target = legGround, end = legGround;
        if (rule.Close)
        {
            if (!TryGround(Origin, out start)) return false;
            if (!TryGround(Aim, out target)) target = start;
            // When the sword is not grounded in a close smash, the contact collapses onto the
            // target floor.
            if (!pairGrounded) legGround = target;
        }
        else if (!pairGrounded) return false;

        bool forward = false;
        if (pairGrounded)
        {
            Vector3 reach = bladeFloor - legFloor;
            reach.y = 0;
            reach.Normalize();
            forward = BalrogCombatRules.TrySmashForwardEnd(
                new(legGround.x, legGround.y, legGround.z),
                new(reach.x, reach.y, reach.z),
                SmashForwardSupport,
                out System.Numerics.Vector3 forwardEnd);
            end = new(forwardEnd.X, forwardEnd.Y, forwardEnd.Z);
        }
        if (!rule.Close && !forward) return false;
        footprint = new SmashFootprint(start, target, legGround, end, rule.Close, pairGrounded, forward);
        return true;
    }

    /// <summary>
    /// Callback for the forward strip walk. It returns the candidate's floor, or null when there is
    /// no walkable floor or solid blocks the line from the previous point at 0.3 m height.
    /// </summary>
    private static System.Numerics.Vector3? SmashForwardSupport(System.Numerics.Vector3 previous, System.Numerics.Vector3 candidate)
    {
        Vector3 before = new(previous.X, previous.Y, previous.Z);
        if (!TryGround(new(candidate.X, candidate.Y, candidate.Z), out Vector3 floor)
            || Physics.Linecast(before + Vector3.up * 0.3f,
                floor + Vector3.up * 0.3f,
                SolidMask, QueryTriggerInteraction.Ignore)) return null;
        return new System.Nullable<System.Numerics.Vector3>(new(floor.x, floor.y, floor.z));
    }

    internal static bool SmashPointSupported(Vector3 source, Vector3 legStart, Vector3 candidate, out Vector3 ground)
    {
        // The candidate must sit within 0.35 m of walkable floor and be reachable from the source
        // at 0.3 m height.
        if (!TryGround(candidate, out ground) || Mathf.Abs(ground.y - candidate.y) > 0.35f || Physics.Linecast(source + Vector3.up * 0.3f, ground + Vector3.up * 0.3f, SolidMask, QueryTriggerInteraction.Ignore)) return false;
        // It must also be reachable from the leg start, unless the leg start coincides with the
        // source.
        return (source - legStart).sqrMagnitude < 0.000001f || !Physics.Linecast(legStart + Vector3.up * 0.3f, ground + Vector3.up * 0.3f, SolidMask, QueryTriggerInteraction.Ignore);
    }

    /// <summary>
    /// Shortens the leg at the first obstacle found at 0.3 m height and returns that point at floor
    /// level.
    /// </summary>
    internal static Vector3 SmashLegEnd(Vector3 start, Vector3 end)
    {
        return !Physics.Linecast(start + Vector3.up * 0.3f, end + Vector3.up * 0.3f, out RaycastHit hit, SolidMask, QueryTriggerInteraction.Ignore)
            ? end : hit.point - Vector3.up * 0.3f;
    }

    /// <summary>
    /// Smash legs are capsules of radius 1.881 dealing blunt and fire damage, with each candidate
    /// point checked for floor support.
    /// </summary>
    private void SmashSegment(Vector3 start, Vector3 end, Vector3 supportSource) => Segment(0, start + Vector3.up * 0.3f, SmashLegEnd(start, end) + Vector3.up * 0.3f, 1.881f, 0, 1500f, 450f, supportSource);

    /// <summary>
    /// Publishes the impact point and time for other code to read.
    /// </summary>
    private void Impact(Vector3 point)
    {
        Data.Set(Key + "impact", point);
        Data.Set(Key + "impactAt", Ticks(Now));
    }

    /// <summary>
    /// The bead ends at its travelled distance or at a nearer occluder. Its hit radius comes from
    /// the rules, using how far along the full mouth-to-target range the nearest segment point
    /// lies.
    /// </summary>
    private void BreathSegment(int slot, Vector3 start, Vector3 intendedEnd, float travelled)
    {
        if (!Live || travelled <= 0) return;
        float fullRange = Vector3.Distance(start, intendedEnd);
        Vector3 end = Vector3.MoveTowards(start, intendedEnd, travelled);
        // A nearer occluder ends this breath bead as well as its damage query.
        if (Physics.Linecast(start, end, out RaycastHit blocked, SolidMask, QueryTriggerInteraction.Ignore)) end = blocked.point;
        Vector3 axis = end - start;
        float denominator = axis.sqrMagnitude;
        foreach (Player player in Player.GetAllPlayers())
        {
            if (!Live) return;
            if (!Hostile(player)) continue;
            // Projection parameter of the player's center onto the segment, clamped to 0..1; a
            // degenerate segment uses the start point.
            float coneFast = denominator < 0.00001f ? 0 : Mathf.Clamp01(Vector3.Dot(player.GetCenterPoint() - start, axis) / denominator);
            Vector3 center = start + axis * coneFast;
            var collider = player.GetComponent<Collider>();
            if (collider == null) continue;
            Vector3 point = collider.ClosestPoint(center);
            float radius = BalrogCombatRules.BreathRadius(Vector3.Distance(start, center), fullRange);
            if ((point - center).sqrMagnitude > radius * radius) continue;
            Deliver(slot, player, point, start, 0, 0, 150f);
        }
    }

    /// <summary>
    /// Clips the segment at the first solid hit, then tests each hostile player's collider point
    /// nearest the segment against the radius.
    /// </summary>
    private void Segment(int slot, Vector3 start, Vector3 end, float radius, float slash, float blunt, float fire, Vector3? supportSource = null)
    {
        if (!Live) return;
        if (Physics.Linecast(start, end, out RaycastHit hit, SolidMask, QueryTriggerInteraction.Ignore)) end = hit.point;
        Vector3 axis = end - start;
        float denominator = axis.sqrMagnitude;
        foreach (Player player in Player.GetAllPlayers())
        {
            if (!Live) return;
            if (!Hostile(player)) continue;
            float fast = denominator < 0.00001f ? 0 : Mathf.Clamp01(Vector3.Dot(player.GetCenterPoint() - start, axis) / denominator);
            var collider = player.GetComponent<Collider>();
            if (collider == null) continue;
            Vector3 center = start + axis * fast;
            Vector3 point = collider.ClosestPoint(center);
            Vector3 offset = point - center;
            if (offset.sqrMagnitude > radius * radius) continue;
            // For smash legs the hit point, dropped to floor level, must also pass the support
            // check; the out value only overwrites offset and is not used again.
            if (supportSource != null && !SmashPointSupported(supportSource.Value, start - Vector3.up * 0.3f, new Vector3(point.x, center.y - 0.3f, point.z), out offset)) continue;
            Deliver(slot, player, point, start, slash, blunt, fire);
        }
    }

    /// <summary>
    /// Samples each player's collider 0.15 m above the center, and Deliver traces its line of sight
    /// from 0.2 m up.
    /// </summary>
    private void Area(int slot, Vector3 center, float radius, float slash, float blunt, float fire)
    {
        foreach (Player player in Player.GetAllPlayers())
        {
            if (!Live) return;
            if (!Hostile(player)) continue;
            var collider = player.GetComponent<Collider>();
            if (collider == null) continue;
            Vector3 point = collider.ClosestPoint(center + Vector3.up * 0.15f);
            Vector3 offset = point - center;
            if (!BalrogCombatRules.InImpactSphere(new(offset.x, offset.y, offset.z), radius)) continue;
            Deliver(slot, player, point, center + Vector3.up * 0.2f, slash, blunt, fire);
        }
    }

    /// <summary>
    /// Each player's collider is sampled at their own height above the origin, clamped to 0..8 m.
    /// The source shares the hit point's height, so the cover trace runs horizontally.
    /// </summary>
    private void Nova()
    {
        foreach (Player player in Player.GetAllPlayers())
        {
            if (!Live) return;
            if (!Hostile(player)) continue;
            var collider = player.GetComponent<Collider>();
            if (collider == null) continue;
            Vector3 height = Origin + Vector3.up * Mathf.Clamp(player.GetCenterPoint().y - Origin.y, 0f, 8f);
            Vector3 point = collider.ClosestPoint(height);
            Vector3 offset = point - Origin;
            if (!BalrogNovaRules.Contains(new(offset.x, offset.y, offset.z))) continue;
            Vector3 source = new(Origin.x, point.y, Origin.z);
            Deliver(0, player, point, source, 0, 0, 975f);
        }
    }

    /// <summary>
    /// Returns 0 for an edge that is not finite, not 0..8 m up or not 12 m out horizontally. An
    /// unblocked edge gives the full 12, and a blocked one the hit distance minus 0.6, never below
    /// 0.
    /// </summary>
    internal float NovaCoverDistance(Vector3 edge)
    {
        float horizontal = new Vector2(edge.x, edge.z).magnitude;
        if (!Finite(edge) || edge.y < 0 || edge.y > 8f || Mathf.Abs(horizontal - 12f) > 0.001f) return 0;
        Vector3 from = Origin + Vector3.up * edge.y;
        Vector3 to = Origin + edge;
        if (!Physics.Linecast(from, to, out RaycastHit hit, SolidMask, QueryTriggerInteraction.Ignore)) return 12f;
        return Mathf.Max(0f, hit.distance - 0.6f);
    }

    /// <summary>
    /// Needs a clear line from the source to the hit point. The receipt key combines slot and
    /// victim, so each victim takes at most one hit per slot per attack, and once the rules refuse
    /// more receipt length no further hits land.
    /// </summary>
    private void Deliver(int slot, Character victim, Vector3 point, Vector3 from, float slash, float blunt, float fire)
    {
        if (!Live || Physics.Linecast(from, point, SolidMask, QueryTriggerInteraction.Ignore)) return;
        string id = "|" + slot + ":" + victim.GetZDOID() + "|";
        string hits = Data.GetString(Key + "hits");
        if (hits.Contains(id) || !BalrogCombatRules.CanAddReceipt(hits.Length, id.Length)) return;
        Data.Set(Key + "hits", hits + id);
        bool nova = Clip == "FireNova";
        Vector3 push = victim.GetCenterPoint() - from;
        // A nova pushes horizontally; a player standing exactly on the origin is pushed along the
        // committed facing.
        if (nova) { push.y = 0; if (push.sqrMagnitude < 0.000001f) push = Facing * Vector3.forward; }
        HitData hit = new()
        {
            m_point = point, m_dir = push.normalized,
            m_blockable = true,
            m_dodgeable = BalrogCombatRules.RollDodgeable(Clip),
            m_pushForce = nova ? 4f : 12f,
            m_hitType = HitData.HitType.EnemyHit
        };
        if (nova) hit.m_toolTier = -734;
        hit.m_damage.m_slash = slash;
        hit.m_damage.m_blunt = blunt;
        hit.m_damage.m_fire = fire;
        // The mirror state halves all damage.
        if (QuestBalrogControl.IsMirror(Data)) hit.m_damage.Modify(0.5f);
        hit.SetAttacker(Body);
        victim.Damage(hit);
    }

    /// <summary>
    /// Casts down from 3 m above the point over 12 m, so floors from 3 m above to 9 m below are
    /// found. Surfaces steeper than about 53 degrees (normal.y below 0.6) count as no ground, and
    /// the result is lifted 0.025 m.
    /// </summary>
    internal static bool TryGround(Vector3 point, out Vector3 grounded)
    {
        grounded = default;
        if (!Physics.Raycast(point + Vector3.up * 3f, Vector3.down, out RaycastHit hit, 12f, SolidMask, QueryTriggerInteraction.Ignore) || hit.normal.y < 0.6f) return false;
        grounded = hit.point + Vector3.up * 0.025f;
        return true;
    }
}
