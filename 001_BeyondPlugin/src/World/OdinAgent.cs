/*
 * Runs the combat, entrance, hidden pursuit, companion summoning and surrender of a networked boss
 * actor (Father) and its summoned Raven and Valkyrie companions, as a component on the creature.
 * Shared state lives in the object's ZDO under fields prefixed with Key: the ZNetView owner writes
 * it, and every peer reads it to pick clips, place effects and time events. Update runs the
 * entrance and yield presentation on every peer, then handles challenge results, companion expiry
 * and death on the owner. Drive is called from outside each frame and runs target search, move
 * selection, timed hit events and hover following. Host-only RPCs, registered in Start, feed
 * challenge outcomes, companion dismissals, recall holds and camera views into the same ZDO
 * fields, and two Harmony prefixes block incoming damage while the boss is entering or yielding.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Beyond.Core;
using Beyond.Plugin.Integration;
using Beyond.Plugin.Runtime;

namespace Beyond.Plugin.World
{
    internal sealed class OdinAgent : MonoBehaviour
    {
        /// <summary>
        /// Prefix for every ZDO field this class reads or writes, and shared by the RPC names
        /// below, so a field named "move" is stored under Key + "move" and cannot clash with the
        /// game's own ZDO fields.
        /// </summary>
        internal const string Key = "mellarel.beyond.odin.";
        /// <summary>
        /// Role of this instance; almost every method branches on whether it is Father (the boss)
        /// or one of the companion actors.
        /// </summary>
        public OdinActor Actor = OdinActor.Father;
        internal Character Body;
        private MonsterAI _ai;
        private ZNetView _view;
        private Character _target;
        /// <summary>
        /// Set at the end of the component lookups in Start; Valid stays false until then, so
        /// Update and Drive do nothing before the cached components exist.
        /// </summary>
        private bool _started;
        /// <summary>
        /// Tracks whether this peer owned the object on the previous Drive tick, so DriveCombat can
        /// reset local fields that a former owner would have kept.
        /// </summary>
        private bool _wasOwner;
        private bool _finishedDeath;
        /// <summary>
        /// Move age seen on the previous combat tick; together with the current age it defines the
        /// time window in which a timed event may fire exactly once.
        /// </summary>
        private float _previousAge;
        /// <summary>
        /// Network time at which the next target search may run; zero forces a search on the next
        /// tick.
        /// </summary>
        private double _search;
        /// <summary>
        /// Scratch buffer for OverlapSphereNonAlloc, so at most 256 colliders per structure-damage
        /// query are considered and any beyond that are dropped.
        /// </summary>
        private readonly Collider[] _environmentColliders = new Collider[256];
        /// <summary>
        /// Per-move keys of the form "shot:instanceId" that keep the same structure from being
        /// queued twice for one shot.
        /// </summary>
        private readonly HashSet<string> _environmentSeen = new HashSet<string>();
        /// <summary>
        /// Structure damage waiting for delivery; each entry remembers the move sequence it was
        /// queued under and expires two seconds after queueing, so stale hits from an earlier move
        /// are dropped.
        /// </summary>
        private readonly Queue<(Component target, Vector3 point, float damage, int shot, int sequence, double expire)> _environmentHits
            = new Queue<(Component target, Vector3 point, float damage, int shot, int sequence, double expire)>();
        internal const string ChallengeAckRpc = "mellarel.beyond.odin.challenge-ack";
        internal const string ChallengeFailureRpc = "mellarel.beyond.odin.challenge-failure";
        /// <summary>
        /// Earliest time another odin_result report may be sent; it limits reports to two per
        /// second until the host acknowledges.
        /// </summary>
        private double _resultReport;
        private const string CompanionDeathRpc = "mellarel.beyond.odin.companion-death";
        internal const string CompanionDismissedRpc = "mellarel.beyond.odin.companion-dismissed";
        /// <summary>
        /// Throttles the owner's direct polling of child ZDOs to every half second.
        /// </summary>
        private double _companionPoll;
        /// <summary>
        /// Throttles a dead companion's death report to its parent to every half second.
        /// </summary>
        private double _deathReport;
        /// <summary>
        /// One-shot latches: the farewell line, the yield freeze, the unconfirmed-reward warning
        /// and the collider hiding each happen once per instance.
        /// </summary>
        private bool _farewellShown, _yieldPhysics, _endingWarned, _yieldColliders;
        /// <summary>
        /// Running counter over candidate chest positions; each failed placement attempt advances
        /// it to the next site.
        /// </summary>
        private int _rewardSite;
        private double _rewardPoll;
        private bool _introWarned;
        /// <summary>
        /// Local time at which a thunderstorm environment was first seen without a break; -1 while
        /// no storm is present.
        /// </summary>
        private double _settledStorm = -1;
        /// <summary>
        /// Entrance freeze bookkeeping: whether the capsule was hidden and the rigidbody frozen,
        /// and the gravity and constraints (next line) to restore afterwards.
        /// </summary>
        private bool _introColliderHidden, _introFrozen, _introGravity;
        private RigidbodyConstraints _introConstraints;
        /// <summary>
        /// Hover hold saves the rigidbody constraints once before locking horizontal drift, so they
        /// can be restored when travel or a snap starts.
        /// </summary>
        private bool _hoverHeld;
        private RigidbodyConstraints _hoverConstraints;
        /// <summary>
        /// Arrival line latch, plus the poll throttle and offset counter used by PrepareArrival's
        /// placement search.
        /// </summary>
        private bool _arrivalSpoken;
        private double _arrivalPoll;
        private int _arrivalSite;
        /// <summary>
        /// Placement helper reused for arrival, hidden pursuit, recall and hover height; Start sets
        /// Ignore to this creature's Character.
        /// </summary>
        private readonly OdinPlacement _pursuitPlacement = new OdinPlacement();
        internal const string PursuitViewRpc = "mellarel.beyond.odin.pursuit-view";
        internal const string RecallHoldRpc = "mellarel.beyond.odin.recall-hold";
        internal const string RecallCommitRpc = "mellarel.beyond.odin.recall-commit";
        /// <summary>
        /// Last known camera of the challenger, filled from the local camera or from
        /// PursuitViewRpc; _viewObserved is the time of that sample and is checked with
        /// OdinPursuitRules.Fresh before any hidden jump.
        /// </summary>
        private Vector3 _viewOrigin, _viewForward;
        private float _viewFov, _viewAspect;
        private double _viewObserved;
        /// <summary>
        /// _pursuitPoll throttles offset probing to every 0.1 s; _pursuitRetry sets a 2 s back-off
        /// after all 108 pursuit offsets fail.
        /// </summary>
        private double _pursuitPoll, _pursuitRetry;
        private int _pursuitSite;
        /// <summary>
        /// Number of structure hits queued for the current move; QueueEnvironment stops adding at
        /// 64.
        /// </summary>
        private int _environmentQueued;
        private Vector3 _glideDirection;
        /// <summary>
        /// Glide direction chosen at most every 0.1 s; _chaseSync throttles the Raven charge's
        /// writes of aim and direction to the ZDO.
        /// </summary>
        private double _glidePoll, _chaseSync;
        /// <summary>
        /// Cached hover height under _groundPoint, refreshed every 0.1 s or after 0.25 m of
        /// horizontal travel.
        /// </summary>
        private double _groundPoll;
        private Vector3 _groundPoint;
        private float _groundHeight;
        private bool _groundKnown;
        /// <summary>
        /// Network time in seconds when ZNet exists, so all peers time moves from the same clock;
        /// Unity time is the fallback before the network is up.
        /// </summary>
        internal static double Now => ZNet.instance == null ? Time.timeAsDouble
            : ZNet.instance.GetTime().Ticks / (double)TimeSpan.TicksPerSecond;
        /// <summary>
        /// ZDO timestamps are stored as TimeSpan ticks, 10,000,000 per second, so Ticks(2.5) is
        /// 25,000,000 and Seconds converts back; a missing field reads as 0 and converts to time
        /// zero.
        /// </summary>
        internal static long Ticks(double seconds) => (long)(seconds * TimeSpan.TicksPerSecond);
        internal static double Seconds(long ticks) => ticks / (double)TimeSpan.TicksPerSecond;
        /// <summary>
        /// Layers treated as solid for line of sight, casts, ground probes and structure queries.
        /// </summary>
        internal static int SolidMask => LayerMask.GetMask("Default", "static_solid", "Default_small",
            "piece", "terrain", "blocker", "vehicle");
        /// <summary>
        /// Guards every member that touches Data; false before Start finishes or once the network
        /// view is invalid.
        /// </summary>
        internal bool Valid => _started && _view != null && _view.IsValid();
        internal ZDO Data => _view.GetZDO();
        /// <summary>
        /// Current move, stored as an int so non-owners can choose the matching clip; Begin writes
        /// it and End or death writes 0 to clear it.
        /// </summary>
        internal OdinMove Move => (OdinMove)Data.GetInt(Key + "move");
        /// <summary>
        /// Seconds since Begin wrote the start tick; this is both the clip time and the clock that
        /// Step's event times are measured against.
        /// </summary>
        internal float Age => (float)(Now - Seconds(Data.GetLong(Key + "start")));
        /// <summary>
        /// -1 until Update records a death tick, which is why Motion tests DeathAge &gt;= 0 to
        /// detect a defeat.
        /// </summary>
        internal float DeathAge => Data.GetLong(Key + "death") == 0
            ? -1 : (float)(Now - Seconds(Data.GetLong(Key + "death")));
        /// <summary>
        /// The move origin and facing are frozen at Begin, so Local maps move-space offsets to the
        /// same world point on every peer; Local((0,0,1)) is one metre ahead of the origin along
        /// the stored direction.
        /// </summary>
        internal Vector3 Origin => Data.GetVec3(Key + "origin", transform.position);
        internal Quaternion Facing => Quaternion.LookRotation(Data.GetVec3(Key + "direction", transform.forward));
        internal Vector3 Point(string field) => Data.GetVec3(Key + field, transform.position);
        internal Vector3 Local(Vector3 point) => Origin + Facing * point;
        /// <summary>
        /// Fixed spawn offsets in move space: slot 0 sits left and behind, slot 1 right, higher and
        /// further behind, and any other slot right and slightly ahead.
        /// </summary>
        internal Vector3 SummonPoint(int slot) => Local(slot == 0
            ? new Vector3(-2.05f, 1.72f, -1.05f) : slot == 1
            ? new Vector3(2.65f, 3.05f, -1.65f) : new Vector3(2.05f, 1.72f, 0.65f));
        /// <summary>
        /// Registration with OdinWeather pairs with Forget in OnDestroy so the weather tracker only
        /// holds live agents.
        /// </summary>
        private void Awake()
        {
            OdinWeather.Track(this);
        }
        private void OnDestroy()
        {
            OdinWeather.Forget(this);
        }

        /// <summary>
        /// Caches components, registers RPCs when the network view is valid, then, on the owner
        /// only, either surrenders at once or performs first-time initialisation.
        /// </summary>
        private void Start()
        {
            Body = GetComponent<Character>();
            _ai = GetComponent<MonsterAI>();
            _view = GetComponent<ZNetView>();
            _started = true;
            _pursuitPlacement.Ignore = Body;
            // Keeps the creature from despawning in daylight and from being handled as an event
            // creature.
            _ai.SetDespawnInDay(false);
            _ai.SetEventCreature(false);
            if (!_view.IsValid())
            {
                return;
            }
            // Registered on every peer with a valid view, because RPCs are delivered to whichever
            // peer owns the object at the time.
            RegisterCompanionReceipt();
            RegisterChallenge();
            RegisterPursuit();
            NameSummon();
            Entrance();
            if (!_view.IsOwner())
            {
                return;
            }
            ObserveChallenge();
            // Covers an object loaded while already yielding, or one whose health already meets
            // the yield rule, so the surrender resumes instead of the fight.
            if (Actor == OdinActor.Father && (Yielding || OdinEndingRules.ShouldYield(
                Body.GetMaxHealth(), Body.GetHealth(), Body.GetHealth())))
            {
                BeginYield();
                FinishTrial();
                return;
            }
            // Runs once per object: records home, delays the first attack by two seconds and sets
            // the loot flag; the initialized field stops a reload or owner change from repeating
            // this.
            if (!Data.GetBool(Key + "initialized"))
            {
                Data.Set(Key + "initialized", true);
                Data.Set(Key + "home", transform.position);
                Data.Set(Key + "cooldown", Ticks(Now + 2));
                Data.Set("pt.loot.event", true);
            }
            // Applies PovAdapter's void setup to the body and lets optional OdinDefenses
            // initialise on the owner.
            new PovAdapter().ConfigureVoidTest(Body);
            GetComponent<OdinDefenses>()?.Initialize();
        }

        /// <summary>
        /// The presentation calls before the ownership check run on every peer; everything after it
        /// only on the owner.
        /// </summary>
        private void Update()
        {
            if (!Valid)
            {
                return;
            }
            NameSummon();
            Entrance();
            PresentYield();
            PresentArrival();
            if (!_view.IsOwner())
            {
                return;
            }
            // Checked before the yield test so that a dead challenger can start a failure yield in
            // the same frame.
            ObserveChallenge();
            if (Actor == OdinActor.Father && (Yielding || OdinEndingRules.ShouldYield(
                Body.GetMaxHealth(), Body.GetHealth(), Body.GetHealth())))
            {
                BeginYield();
                FinishTrial();
                return;
            }
            // Only summoned companions carry a parent ZDOID; the Father skips this lifetime block.
            ZDOID parentId = Data.GetZDOID(Key + "parent");
            if (parentId != ZDOID.None)
            {
                ZDO parent = ZDOMan.instance.GetZDO(parentId);
                int parentPrefab = StringExtensionMethods.GetStableHashCode(OdinCombatRules.Prefab(OdinActor.Father));
                // While the parent Father is loaded, alive and not yielding, the expiry is pushed
                // back to ten minutes whenever less than nine remain; for example an expiry at Now
                // + 539 s becomes Now + 600 s.
                if (parent != null && parent.GetPrefab() == parentPrefab && parent.GetLong(Key + "yield") == 0
                    && ParentHealth(parent) > 0 && Data.GetLong(Key + "expires") < Ticks(Now + 540))
                {
                    Data.Set(Key + "expires", Ticks(Now + 600));
                }
                // && binds tighter than ||: the companion is destroyed when its expiry has passed,
                // or when a loaded Father parent is yielding or has no health left; an unloaded
                // parent only ends it through expiry.
                if (Data.GetLong(Key + "expires") > 0 && Now >= Seconds(Data.GetLong(Key + "expires"))
                    || parent != null && parent.GetPrefab() == parentPrefab
                    && (parent.GetLong(Key + "yield") > 0 || parent.GetFloat(ZDOVars.s_health, 1) <= 0))
                {
                    ZNetScene.instance.Destroy(gameObject);
                    return;
                }
            }
            // Only dead bodies continue below; living ones are done for this frame.
            if (Body.GetHealth() > 0 && !Body.IsDead())
            {
                return;
            }
            // The death tick is written once, so DeathAge keeps counting from the first frame of
            // death; clearing the move stops any attack clip.
            if (Data.GetLong(Key + "death") == 0)
            {
                Data.Set(Key + "death", Ticks(Now));
                Data.Set(Key + "move", 0);
            }
            // A dead companion keeps reporting to its parent every half second; the Father has no
            // parent and returns at once.
            ReportCompanionDeath();
            // Companions fall out of the air when they die; the Father keeps its flight settings.
            if (Actor != OdinActor.Father)
            {
                Body.m_flying = false;
                GetComponent<Rigidbody>().useGravity = true;
            }
            _ai.StopMoving();
            // The Father's death lasts 2.5 s and companions use the length of their defeat clip;
            // Body.OnDeath runs once after that, guarded by _finishedDeath.
            float duration = Actor == OdinActor.Father ? 2.5f
                : OdinMotion.Get(Actor, OdinCombatRules.Actor(Actor) + "_defeat").Duration;
            if (!_finishedDeath && DeathAge >= duration)
            {
                _finishedDeath = true;
                Body.OnDeath();
            }
        }
        /// <summary>
        /// Renames a summoned companion only when its stored slot is 0 to 2 and that slot's actor
        /// matches this actor, so a mismatched or missing slot keeps the prefab name.
        /// </summary>
        private void NameSummon()
        {
            if (Actor == OdinActor.Father || Data.GetZDOID(Key + "parent") == ZDOID.None)
            {
                return;
            }
            int slot = Data.GetInt(Key + "slot", -1);
            if (slot >= 0 && slot < 3 && OdinCombatRules.SummonActor(slot) == Actor)
            {
                Body.m_name = OdinCombatRules.SummonName(slot);
            }
        }

        /// <summary>
        /// Chooses the clip and its time by priority: yielding, death, stagger, hit reaction,
        /// active move, then idle. For example, a Raven hit 0.5 s ago returns its hit clip at time
        /// 0.5, and after 1.2 s the window closes and the next case applies.
        /// </summary>
        internal string Motion(out float time)
        {
            time = 0;
            if (Yielding)
            {
                time = 0;
                return "lightning";
            }
            if (DeathAge >= 0)
            {
                time = DeathAge;
                return Actor == OdinActor.Father ? "lightning"
                    : OdinCombatRules.Actor(Actor) + "_defeat";
            }
            float staggerAge = (float)(Now - Seconds(Data.GetLong(Key + "staggerStart")));
            if (Actor != OdinActor.Father && Data.GetLong(Key + "stagger") > Ticks(Now))
            {
                time = staggerAge;
                return OdinCombatRules.Actor(Actor) + "_stagger";
            }
            float hit = (float)(Now - Seconds(Data.GetLong(Key + "hit")));
            if (Actor != OdinActor.Father && hit >= 0 && hit < (Actor == OdinActor.Raven ? 1.2f : 1.6f))
            {
                time = hit;
                return OdinCombatRules.Actor(Actor) + "_hit";
            }
            if (Move != OdinMove.Idle)
            {
                // The Raven charge uses a phase-based pose instead of the raw move age; other
                // moves play from their age, clamped at zero.
                time = moveIsCharge() ? RavenChargePose() : Mathf.Max(0, Age);
                return OdinCombatRules.Clip(Actor, Move);
            }
            if (Actor != OdinActor.Father)
            {
                // Companion idle loops on a 4 s cycle taken from network time, so every peer shows
                // the same frame.
                time = (float)(Now % 4);
            }
            return OdinCombatRules.Clip(Actor, OdinMove.Idle);
        }

        /// <summary>
        /// Combat runs first so that FollowGround's hover and height correction sees the final
        /// state of the tick.
        /// </summary>
        internal void Drive(float dt)
        {
            DriveCombat(dt);
            FollowGround(dt);
        }
        /// <summary>
        /// Owner-only combat step. The guards run in order (ownership, death, surrender or
        /// entrance, recall hold, pursuit, parent state, stagger), and any of them ends the tick
        /// before target search or a new move can start.
        /// </summary>
        private void DriveCombat(float dt)
        {
            if (!Valid)
            {
                return;
            }
            if (!_view.IsOwner())
            {
                _wasOwner = false;
                return;
            }
            // On gaining ownership, the local target and search timer start fresh, and the
            // previous age is taken from the current move age so an event already in progress does
            // not fire twice.
            if (!_wasOwner)
            {
                _wasOwner = true;
                _previousAge = Age;
                _target = null;
                _search = 0;
            }
            if (Body.IsDead() || Body.GetHealth() <= 0)
            {
                _ai.StopMoving();
                return;
            }
            ObserveChallenge();
            // No action, not even queued structure damage, during surrender or the entrance.
            if (Yielding || Untouchable)
            {
                _ai.StopMoving();
                return;
            }
            // Queued structure damage is delivered before the hold and pursuit checks so it still
            // lands while the Father waits or glides.
            DeliverEnvironment();
            // A host-sent recall hold keeps an idle Father in place until the stored hold time
            // passes.
            if (Actor == OdinActor.Father && Move == OdinMove.Idle
                && Now < Seconds(Data.GetLong(Key + "recallHold")))
            {
                StopGliding();
                _ai.StopMoving();
                return;
            }
            // True when the Father glided or teleported this tick; no attack starts in that case.
            if (Pursue())
            {
                return;
            }

            // A companion whose parent is missing, yielding or no longer a live Father stays
            // still.
            ZDOID parentId = Data.GetZDOID(Key + "parent");
            if (parentId != ZDOID.None)
            {
                ZDO parent = ZDOMan.instance.GetZDO(parentId);
                if (parent == null || parent.GetLong(Key + "yield") > 0
                    || !OdinCombatRules.LiveParent(StringExtensionMethods.GetStableHashCode(
                        OdinCombatRules.Prefab(OdinActor.Father)), parent.GetPrefab(), ParentHealth(parent)))
                {
                    _ai.StopMoving();
                    return;
                }
            }
            // While staggering, or within the 1.2 s (Raven) or 1.6 s (other companions) hit
            // window, the move is cleared and the cooldown set 0.7 s ahead, so each hit keeps
            // postponing the next attack.
            if (Body.IsStaggering() || (Actor != OdinActor.Father
                && Now - Seconds(Data.GetLong(Key + "hit")) < (Actor == OdinActor.Raven ? 1.2 : 1.6)))
            {
                End(Now + 0.7);
                _ai.StopMoving();
                return;
            }
            ObserveCompanions();
            // A Raven only runs RavenCharge; a talons or volley move on a Raven is cleared with a
            // 0.6 s cooldown.
            if (Actor == OdinActor.Raven && Move is OdinMove.RavenTalons or OdinMove.RavenVolley)
            {
                End(Now + 0.6);
                return;
            }

            // Every half second, picks the nearest visible hostile within 45 m (compared squared,
            // 2025), and a Raven only considers players.
            if (Now >= _search)
            {
                _search = Now + 0.5;
                _target = null;
                float best = 45 * 45;
                foreach (Character candidate in Character.GetAllCharacters())
                {
                    if (Hostile(candidate) && (Actor != OdinActor.Raven || candidate is Player))
                    {
                        float gap = (candidate.transform.position - transform.position).sqrMagnitude;
                        if (gap < best && _ai.CanSeeTarget(candidate))
                        {
                            best = gap;
                            _target = candidate;
                        }
                    }
                }
                // A challenge-bound Father overrides the nearest target with the challenger when
                // that player's character is loaded, hostile and within 30 m.
                if (Actor == OdinActor.Father
                    && ChallengeBound
                    && TryChallenger(out ZDO challenger))
                {
                    GameObject challengerInstance = ZNetScene.instance.FindInstance(challenger.m_uid);
                    Character challengerCharacter = challengerInstance == null ? null
                        : challengerInstance.GetComponent<Character>();
                    if (Hostile(challengerCharacter)
                        && (challengerCharacter.transform.position - transform.position).sqrMagnitude <= 30 * 30)
                    {
                        _target = challengerCharacter;
                    }
                }
            }
            // Checked every tick because the target can die, teleport or go ghost between
            // searches.
            if (!Hostile(_target))
            {
                _target = null;
            }
            if (_target != null && !_ai.IsAlerted())
            {
                _ai.Alert();
            }

            // During a move the body stays still and faces the stored direction; once the age
            // reaches the move's duration it ends with a 0.2 s cooldown for the Father and 1.2 s
            // for companions.
            if (Move != OdinMove.Idle)
            {
                float age = Age;
                _ai.StopMoving();
                Body.SetLookDir(Data.GetVec3(Key + "direction", transform.forward), 0);
                if (age >= OdinCombatRules.Duration(Actor, Move))
                {
                    End(Now + (Actor == OdinActor.Father ? 0.2 : 1.2));
                    return;
                }
                if (age >= 0)
                {
                    if (moveIsCharge())
                    {
                        DriveRavenCharge(age, dt);
                    }
                    else
                    {
                        Step(age);
                        if (Actor != OdinActor.Father)
                        {
                            FlyClip(age, dt);
                        }
                    }
                    // Stored after events were evaluated, so the next tick's window starts where
                    // this one ended.
                    _previousAge = age;
                }
                return;
            }

            // Idle: companions hover 4 m behind their own facing and 3.4 m (Raven) or 4.5 m above
            // the target, a summoned Raven in slot 2 offset 2.5 m right and other summoned Ravens
            // 2.5 m left; with no target they return home.
            _ai.StopMoving();
            if (Actor != OdinActor.Father)
            {
                float side = Actor == OdinActor.Raven && parentId != ZDOID.None
                    ? (Data.GetInt(Key + "slot", 0) == 2 ? 2.5f : -2.5f) : 0;
                Vector3 goal = _target != null
                    ? _target.transform.position + Vector3.up * (Actor == OdinActor.Raven ? 3.4f : 4.5f)
                        - transform.forward * 4 + transform.right * side
                    : Data.GetVec3(Key + "home", transform.position);
                Fly(goal, dt);
            }
            // Attacks start only after the stored cooldown and when the target is within 30 m.
            if (_target == null || Now < Seconds(Data.GetLong(Key + "cooldown")))
            {
                return;
            }
            float distance = Vector3.Distance(transform.position, _target.transform.position);
            int sequence = Data.GetInt(Key + "sequence", 0);
            if (distance > 30)
            {
                return;
            }
            // The Father calls companions once three moves have run and a slot is pending;
            // otherwise, within Radius(6) every third move (sequence % 3 == 2) is Shockwave, and
            // the rest alternate Peircing on even and ValkyrieVolley on odd. For sequence 4 at
            // long range that gives Peircing. A Raven always charges, and other companions
            // alternate volley and talons.
            OdinMove chosen = Actor == OdinActor.Father
                ? sequence >= 3 && PendingCompanions() != 0 ? OdinMove.Calling
                  : distance < OdinCombatRules.Radius(6)
                    && sequence % 3 == 2
                  ? OdinMove.Shockwave
                  : (sequence % 2 == 0 ? OdinMove.Peircing : OdinMove.ValkyrieVolley)
                : (Actor == OdinActor.Raven
                    ? OdinMove.RavenCharge
                    : (sequence % 2 == 0 ? OdinMove.RavenVolley : OdinMove.RavenTalons));
            Begin(chosen, _target, dt);
        }

        /// <summary>
        /// Rejects null, self, dead or zero-health characters, ones flagged to skip, other Odin
        /// creatures and players who are teleporting, ghosting or debug flying, then requires a
        /// valid network view and the game's enemy test.
        /// </summary>
        private bool Hostile(Character candidate)
        {
            if (candidate == null || candidate == Body || candidate.IsDead()
                || candidate.GetHealth() <= 0 || candidate.m_aiSkipTarget || OdinCreatures.Is(candidate)
                || (candidate is Player player && (player.IsTeleporting() || player.InGhostMode() || player.IsDebugFlying())))
            {
                return false;
            }
            ZNetView view = candidate.GetComponent<ZNetView>();
            return view != null && view.IsValid() && BaseAI.IsEnemy(Body, candidate);
        }

        /// <summary>
        /// Casts from 4 m above down 16 m, so surfaces up to 12 m below are found; the hit is
        /// lifted 2.5 cm, and with no hit the point is returned unchanged.
        /// </summary>
        private static Vector3 Ground(Vector3 point)
        {
            if (Physics.Raycast(point + Vector3.up * 4, Vector3.down, out RaycastHit hit, 16,
                    SolidMask, QueryTriggerInteraction.Ignore))
            {
                return hit.point + Vector3.up * 0.025f;
            }
            return point;
        }

        /// <summary>
        /// Writes a new move into the ZDO so every peer can replay it; a companion that is not yet
        /// at the clip's start point flies there instead and returns without writing, so Begin
        /// retries next tick.
        /// </summary>
        private void Begin(OdinMove move, Character target, float dt)
        {
            Vector3 flat = target.transform.position - transform.position;
            flat.y = 0;
            if (flat.sqrMagnitude < 0.001f)
            {
                flat = transform.forward;
            }
            flat.Normalize();
            Quaternion facing = Quaternion.LookRotation(flat);
            // The charge aims at the target's centre, every other move at the ground under the
            // target.
            Vector3 aim = move == OdinMove.RavenCharge ? target.GetCenterPoint()
                : Ground(target.transform.position);
            Vector3 origin = transform.position;
            // For companion clips the origin is set 2.6 m back from the aim along the facing; if
            // the clip's first centre point is more than 0.75 m from the body, the move waits
            // while the companion flies there.
            if (Actor != OdinActor.Father && move != OdinMove.RavenCharge)
            {
                OdinMotion.Clip clip = OdinMotion.Get(Actor, OdinCombatRules.Clip(Actor, move));
                origin = aim - facing * new Vector3(0, 0.025f, 2.6f);
                Vector3 anchor = origin + facing * clip.Center(0);
                Vector3 entryError = anchor - transform.position;
                if (entryError.sqrMagnitude > 0.75f * 0.75f)
                {
                    Fly(anchor, dt);
                    return;
                }
            }
            // Clears the per-move event bits, hit ledger and structure queue so dedupe from the
            // previous move cannot suppress this one.
            Data.Set(Key + "origin", origin);
            Data.Set(Key + "direction", flat);
            Data.Set(Key + "aim", aim);
            Data.Set(Key + "start", Ticks(Now));
            Data.Set(Key + "events", 0);
            Data.Set(Key + "hits", "");
            Data.Set(Key + "environmentHits", "");
            ResetEnvironment();

            // The sequence count drives move selection and also invalidates structure hits queued
            // under earlier moves.
            Data.Set(Key + "sequence", Data.GetInt(Key + "sequence", 0) + 1);
            Data.Set(Key + "move", (int)move);
            if (Actor == OdinActor.Father)
            {
                Data.Set(Key + "fighting", true);
            }
            // The is pattern covers all three moves, so only the Father's damaging moves can stamp
            // challengeAttack, and only against the bound challenger's body along a clear attack
            // line.
            bool insulterMove = Actor == OdinActor.Father && move is OdinMove.Peircing
                or OdinMove.ValkyrieVolley or OdinMove.Shockwave;
            if (insulterMove && ChallengeBound && target.GetZDOID() == Data.GetZDOID(Key + "insulterBody")
                && OdinPlacement.AttackLine(transform.position, target.transform.position))
            {
                Data.Set(Key + "challengeAttack", Ticks(Now));
            }
            // Records which slots were pending when Calling began, so GateActive restricts summons
            // to those slots.
            if (move == OdinMove.Calling)
            {
                Data.Set(Key + "pendingSummons", PendingCompanions());
            }
            // The charge stores its target ZDOID and starts at phase 0 with the phase clock set to
            // now.
            if (move == OdinMove.RavenCharge)
            {
                Data.Set(Key + "chargeTarget", target.GetZDOID());
                Data.Set(Key + "chargePhase", 0);
                Data.Set(Key + "chargePhaseAt", Ticks(Now));
            }
            // Three grounded target points spread along the facing's right axis: shot 0 at -7.5 m,
            // shot 1 on the aim and shot 2 at +7.5 m; impact times are cleared so peers show no
            // stale impacts.
            for (int shot = 0; shot < 3; shot++)
            {
                Vector3 offset = facing * new Vector3((shot - 1) * 7.5f, 0, 0);
                Data.Set(Key + "target" + shot, Ground(aim + offset));
                Data.Set(Key + "impactTime" + shot, (long)0);
            }
            _previousAge = 0;
            Body.SetLookDir(flat, 0);
            _ai.StopMoving();
        }

        /// <summary>
        /// The cooldown is an absolute network time, and the move is written only when it is not
        /// already Idle.
        /// </summary>
        private void End(double cooldown)
        {
            if (Move != OdinMove.Idle)
            {
                Data.Set(Key + "move", 0);
            }
            Data.Set(Key + "cooldown", Ticks(cooldown));
        }

        /// <summary>
        /// Steers by move direction: stops within 0.2 m, and stops if a sphere slightly wider than
        /// the body would hit solid within the distance reachable this frame at 18 m/s (at least
        /// 0.1 m). Otherwise the input is 2.5 times the offset divided by m_flySlowSpeed, clamped
        /// to 1; with speed 5 and 1 m to go it is 0.5.
        /// </summary>
        private void Fly(Vector3 goal, float dt)
        {
            Vector3 delta = goal - transform.position;
            if (delta.sqrMagnitude < 0.2f * 0.2f)
            {
                Body.SetMoveDir(Vector3.zero);
                return;
            }
            float allowed = Mathf.Min(delta.magnitude, Mathf.Max(0.1f, 18 * dt));
            if (Physics.SphereCast(transform.position, Body.GetRadius() + 0.1f, delta.normalized, out _,
                    allowed, SolidMask, QueryTriggerInteraction.Ignore))
            {
                Body.SetMoveDir(Vector3.zero);
                return;
            }
            Body.SetMoveDir(Vector3.ClampMagnitude(delta * 2.5f / Body.m_flySlowSpeed, 1));
        }

        /// <summary>
        /// Keeps a companion on the clip's centre path, replayed in move space from the stored
        /// origin and facing.
        /// </summary>
        private void FlyClip(float age, float dt)
        {
            Fly(Local(OdinMotion.Get(Actor, OdinCombatRules.Clip(Actor, Move)).Center(age)), dt);
        }

        /// <summary>
        /// One-shot event gate: once age reaches at, the event bit is set whatever happens, and the
        /// result is true only when OdinCombatRules.Crossed accepts the window from the previous
        /// age to now, so each event is evaluated at most once per move.
        /// </summary>
        private bool Consume(int index, float at, float age)
        {
            int bit = 1 << index;
            int events = Data.GetInt(Key + "events", 0);
            if ((events & bit) != 0 || age < at)
            {
                return false;
            }
            Data.Set(Key + "events", events | bit);
            return OdinCombatRules.Crossed(_previousAge, age, at);
        }

        /// <summary>
        /// Fires the timed effects of the current move; each block reads Move once and relies on
        /// event bits or age windows to avoid repeats.
        /// </summary>
        private void Step(float age)
        {
            OdinMove move = Move;
            // Peircing strikes at 1.94 s: a line from 25 m above the aim finds the first solid
            // surface, damages characters within 1.35 (scaled) and queues 10000 structure damage
            // within 8 m.
            if (move == OdinMove.Peircing && Consume(0, 1.30f + 0.64f, age))
            {
                Vector3 top = Point("aim");
                Vector3 aim = top;
                if (Physics.Linecast(top + Vector3.up * 25, aim, out RaycastHit hit, SolidMask,
                        QueryTriggerInteraction.Ignore))
                {
                    aim = hit.point;
                }
                Impact(aim, 1.35f, move, 0);
                QueueEnvironment(aim, 8, 10000, 0);
            }
            // Shockwave: the ring radius grows from 0.32 to 4.42 before Radius scaling between
            // 1.72 s and 2.67 s, so at 2.195 s the fraction is 0.5 and the unscaled radius 2.37.
            // Ticks that jump more than 0.2 s are skipped, and the inner edge trails by
            // Radius(1.1), giving a band.
            if (move == OdinMove.Shockwave && age >= 1.72f && age < 2.67f)
            {
                float radius = OdinCombatRules.Radius(0.32f + 4.1f
                    * Mathf.Clamp01((age - 1.72f) / 0.95f));
                if (age - _previousAge <= 0.2f)
                {
                    float shockInner = Mathf.Max(0,
                        radius - OdinCombatRules.Radius(1.1f));
                    HitArea(Origin, radius, move, 0, true, shockInner);
                    QueueEnvironment(Origin, radius, 4000, 0, shockInner, true);
                }
            }
            // Each volley bolt flies 0.36 s from its source to its target; the segment covered
            // since the last tick is traced and the bolt stops at the first solid, otherwise it
            // lands on its target when the flight ends.
            if (move == OdinMove.ValkyrieVolley)
            {
                for (int shot = 0; shot < 3; shot++)
                {
                    float release = OdinCombatRules.Release(shot);
                    Vector3 source = Local(new Vector3((shot - 1) * 0.8f, shot == 1 ? 2.78f : 2.45f,
                        shot == 1 ? 0.05f : 0.2f));
                    if (age > release && _previousAge < release + 0.36f && _previousAge < age
                        && age - _previousAge <= 0.2f && (Data.GetInt(Key + "events", 0) & 1 << shot) == 0)
                    {
                        // Example: release at 1.0 s, previous age 1.09 and age 1.18 trace the bolt
                        // from 25 % to 50 % of its path.
                        Vector3 traceStart = Vector3.Lerp(source, Point("target" + shot),
                            Mathf.Clamp01((_previousAge - release) / 0.36f));
                        Vector3 traceEnd = Vector3.Lerp(source, Point("target" + shot),
                            Mathf.Clamp01((age - release) / 0.36f));
                        if (Contact(traceStart, traceEnd, out Vector3 intercept))
                        {
                            // Setting the bit here makes the later Consume for this shot return
                            // false, so a bolt that struck cover does not also land on its target.
                            Data.Set(Key + "events", Data.GetInt(Key + "events", 0) | 1 << shot);
                            Impact(intercept, 1.05f, move, shot);
                            continue;
                        }
                    }
                    if (Consume(shot, release + 0.36f, age))
                    {
                        Impact(Point("target" + shot), 1.05f, move, shot);
                    }
                }
            }
            // Summons fire at each slot's scheduled time, but only for slots marked pending when
            // Calling began.
            if (move == OdinMove.Calling)
            {
                for (int shot = 0; shot < 3; shot++)
                {
                    if (GateActive(shot) && Consume(shot, OdinCombatRules.SummonAt(shot), age))
                    {
                        Summon(OdinCombatRules.SummonActor(shot), shot);
                    }
                }
            }
            // The volley lands at the ground under the clip's contact point, and only if that
            // ground lies within 1.2 m vertically of the contact point.
            if (move == OdinMove.RavenVolley)
            {
                if (Consume(0, Actor == OdinActor.Raven ? 1.95f : 2.10f, age))
                {
                    Vector3 top = GetComponent<OdinMotion>().Contact();
                    Vector3 aim = Ground(top);
                    if (Mathf.Abs(top.y - aim.y) < 1.2f)
                    {
                        Impact(aim, Actor == OdinActor.Raven ? 1.5f : 2.8f, move, 0);
                    }
                }
            }
            // Talon strikes fire 0.4 s after each release time, and only with a clear line from
            // the body centre to just above the stored aim.
            if (move == OdinMove.RavenTalons)
            {
                float[] strikes = Actor == OdinActor.Raven
                    ? RavenReleases
                    : ValkyrieReleases;
                for (int strike = 0; strike < strikes.Length; strike++)
                {
                    if (Consume(strike, strikes[strike] + 0.4f, age))
                    {
                        Vector3 top = Body.GetCenterPoint();
                        Vector3 target = Point("aim");
                        if (!Physics.Linecast(top, target + Vector3.up * 0.1f, SolidMask,
                            QueryTriggerInteraction.Ignore))
                        {
                            Impact(target, Actor == OdinActor.Raven ? 0.8f : 2.4f, move, strike);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Returns the first solid hit on the segment; with no hit, point stays at the end of the
        /// segment and the result is false.
        /// </summary>
        private bool Contact(Vector3 a, Vector3 b, out Vector3 point)
        {
            point = b;
            if (Physics.Linecast(a, b, out RaycastHit hit, SolidMask, QueryTriggerInteraction.Ignore))
            {
                point = hit.point;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Stores the impact point and time per shot so other peers can show it, then damages
        /// characters; only the Father's volley also queues structure damage, 6000 within 5 m.
        /// </summary>
        private void Impact(Vector3 point, float radius, OdinMove move, int shot)
        {
            Data.Set(Key + "impact" + shot, point);
            Data.Set(Key + "impactTime" + shot, Ticks(Now));
            HitArea(point, OdinCombatRules.Radius(radius), move, shot);
            if (Actor == OdinActor.Father && move == OdinMove.ValkyrieVolley)
            {
                QueueEnvironment(point, 5, 6000, shot);
            }
        }

        /// <summary>
        /// Damages each hostile within the radius plus its own radius, outside the inner edge minus
        /// its radius, and with a clear line from the impact. The ZDO "hits" string keeps one
        /// "|shot:zdoid|" entry per hit, so a character takes at most one hit per shot per move,
        /// and no new hits are added once it exceeds 4096 characters.
        /// </summary>
        private void HitArea(Vector3 point, float radius, OdinMove move, int shot,
            bool horizontal = false, float inner = 0)
        {
            string seen = Data.GetString(Key + "hits", "");
            foreach (Character candidate in Character.GetAllCharacters())
            {
                if (!Hostile(candidate))
                {
                    continue;
                }
                Vector3 victim = candidate.GetCenterPoint();
                Vector3 offset = victim - point;
                // The volley uses its own blast shape test and then ignores height; other
                // horizontal hits need the centre within 2.5 m vertically.
                if (move == OdinMove.ValkyrieVolley)
                {
                    float horizontalDistance = new Vector2(offset.x, offset.z).magnitude;
                    if (!OdinCombatRules.InVolleyBlast(horizontalDistance, offset.y, candidate.GetRadius()))
                    {
                        continue;
                    }
                    offset.y = 0;
                }
                else if (horizontal)
                {
                    if (Mathf.Abs(offset.y) > 2.5f)
                    {
                        continue;
                    }
                    offset.y = 0;
                }
                float distance = offset.magnitude;
                string key = "|" + shot + ":" + candidate.GetZDOID() + "|";
                if (distance <= radius + candidate.GetRadius()
                    && distance >= inner - candidate.GetRadius()
                    && !seen.Contains(key) && seen.Length <= 4096 && !Physics.Linecast(point + Vector3.up * 0.2f,
                        victim, SolidMask, QueryTriggerInteraction.Ignore))
                {
                    seen += key;
                    Data.Set(Key + "hits", seen);
                    // Base damage is scaled by the body's void level from PovAdapter.
                    float damage = OdinCombatRules.Damage(Actor, move) * PovAdapter.VoidLevelDamage(Body);
                    HitData hit = new HitData
                    {
                        m_point = victim,
                        m_dir = (victim - point + Facing * Vector3.forward * 0.1f).normalized,
                        m_blockable = true,
                        m_dodgeable = true,
                        m_pushForce = Actor == OdinActor.Father ? 12 : 5,
                        m_hitType = HitData.HitType.EnemyHit
                    };
                    // Peircing ignores the base damage and deals fixed 1000 lightning and 200
                    // pierce, scaled by level; volley is all lightning, Valkyrie moves are 75 %
                    // slash, and other hits split 35 % lightning and 65 % blunt.
                    if (move == OdinMove.Peircing)
                    {
                        float level = PovAdapter.VoidLevelDamage(Body);
                        hit.m_damage.m_lightning = 1000 * level;
                        hit.m_damage.m_pierce = 200 * level;
                    }
                    else if (move == OdinMove.ValkyrieVolley)
                    {
                        hit.m_damage.m_lightning = damage;
                    }
                    else if (Actor == OdinActor.Valkyrie)
                    {
                        hit.m_damage.m_slash = damage * 0.75f;
                    }
                    else
                    {
                        hit.m_damage.m_lightning = damage * 0.35f;
                        hit.m_damage.m_blunt = damage * 0.65f;
                    }
                    hit.SetAttacker(Body);
                    candidate.Damage(hit);
                }
            }
        }

        /// <summary>
        /// The first summon for a slot consumes its bit in "summons"; a slot whose bit is already
        /// set is a replacement and needs ReplacementReady. A blocked spawn delays a replacement by
        /// 30 s but still consumes a first summon.
        /// </summary>
        private void Summon(OdinActor actor, int slot)
        {
            bool replacement = (Data.GetInt(Key + "summons", 0) & (1 << slot)) != 0;
            if (replacement && !ReplacementReady(slot))
            {
                return;
            }
            GameObject prefab = EnemyPrefabRegistry.Require(OdinCombatRules.Prefab(actor));
            Vector3 point = SummonPoint(slot);
            if (Physics.CheckSphere(point, actor == OdinActor.Raven ? 0.6f : 1.1f, SolidMask,
                QueryTriggerInteraction.Ignore))
            {
                if (replacement)
                {
                    Data.Set(Key + "blockedUntil" + slot, Ticks(Now + 30));
                }
                else if (OdinCombatRules.TryConsumeSummon(Data.GetInt(Key + "summons", 0), slot,
                    out int summonState))
                {
                    Data.Set(Key + "summons", summonState);
                }
                BeyondPlugin.Instance?.LoggerForWorld(
                    "Allfather summon slot " + slot + " blocked by solid cover.");
                return;
            }
            // A replacement records the previous child and its defeat time, increments the slot
            // generation and clears the child and defeat fields before spawning.
            ZDOID PreviousId = ZDOID.None;
            long previousDeath = 0;
            if (replacement)
            {
                PreviousId = Data.GetZDOID(Key + "child" + slot);
                previousDeath = Data.GetLong(Key + "defeatedAt" + slot, 0);
                Data.Set(Key + "priorChild" + slot, PreviousId);
                Data.Set(Key + "priorDeath" + slot, previousDeath);
                Data.Set(Key + "generation" + slot,
                    Data.GetLong(Key + "generation" + slot, 0) + 1L);
                Data.Set(Key + "child" + slot, ZDOID.None);
                Data.Set(Key + "defeatedAt" + slot, (long)0);
            }
            else
            {
                int retainedSummons = Data.GetInt(Key + "summons", 0);
                if (!OdinCombatRules.TryConsumeSummon(retainedSummons, slot, out int nextSummons))
                {
                    return;
                }
                Data.Set(Key + "summons", nextSummons);
            }
            // The child is instantiated facing the move's stored direction; if this peer does not
            // own a valid child, the slot stays consumed.
            ZNetView child = UnityEngine.Object.Instantiate(prefab, point, Facing).GetComponent<ZNetView>();
            if (!child.IsValid() || !child.IsOwner())
            {
                BeyondPlugin.Instance?.LoggerForWorld(
                    "Odin summon unresolved; its consumed slot will not retry.");
                return;
            }
            ZDO created = child.GetZDO();
            // These fields bind the child to this parent, slot and generation;
            // ReceiveCompanionDeath and the dismissal handler check them before accepting any
            // report.
            created.Set(Key + "parent", Data.m_uid);
            created.Set(Key + "birth", Ticks(Now));
            created.Set(Key + "expires", Ticks(Now + 600));
            created.Set(Key + "slot"  , slot);
            created.Set(Key + "generation",
                Data.GetLong(Key + "generation" + slot, 0));
            Data.Set(Key + "child" + slot, created.m_uid);
        }
        /// <summary>
        /// Challenge state: a non-empty challenge string binds the Father to one run; Descending
        /// covers the first 3 s after arrival, and Untouchable joins it with the storm wait to
        /// block actions and damage.
        /// </summary>
        internal bool Failed => Valid && Data.GetBool(Key + "failed");
        internal bool ChallengeBound => Valid && Data.GetString(Key + "challenge").Length > 0;
        internal float ArrivalAge => Valid && Data.GetLong(Key + "arrival") > 0
            ? (float)(Now - Seconds(Data.GetLong(Key + "arrival"))) : 0;
        internal bool Descending => ChallengeBound && !AwaitingStorm && !Yielding && ArrivalAge < 3;
        internal bool Untouchable => AwaitingStorm || Descending;

        /// <summary>
        /// Accepts only the host: on the server the sender must be this peer's own UID, on a client
        /// the server peer's UID.
        /// </summary>
        private static bool FromHost(long sender)
        {
            return ZNet.instance != null && (ZNet.instance.IsServer()
                ? sender == ZNet.GetUID() : ZNet.instance.GetServerPeer()?.m_uid == sender);
        }
        /// <summary>
        /// The acknowledgement is stored only while yielding and for the same run, which stops
        /// result reports; a failure for the current run starts the failure yield.
        /// </summary>
        private void RegisterChallenge()
        {
            _view.Register<string>(ChallengeAckRpc, (sender, run) =>
            {
                if (_view.IsOwner() && FromHost(sender) && run == Data.GetString(Key + "challenge")
                    && Yielding)
                {
                    Data.Set(Key + "challengeAck", true);
                }
            });
            _view.Register<string>(ChallengeFailureRpc, (sender, run) =>
            {
                if (_view.IsOwner() && FromHost(sender) && ChallengeBound
                    && run == Data.GetString(Key + "challenge") && !Yielding)
                {
                    BeginFailure();
                }
            });
        }
        /// <summary>
        /// The stored body must still belong to the recorded player ID and be marked dead or have
        /// no health left; a missing body does not count as dead.
        /// </summary>
        private bool InsulterDead()
        {
            if (!ChallengeBound)
            {
                return false;
            }
            ZDO challenger = ZDOMan.instance.GetZDO(Data.GetZDOID(Key + "insulterBody"));
            return challenger != null && challenger.GetLong(ZDOVars.s_playerID)
                == Data.GetLong(Key + "insulter")
                && (challenger.GetBool(ZDOVars.s_dead) || challenger.GetFloat(ZDOVars.s_health, 1) <= 0);
        }
        /// <summary>
        /// Owner-only upkeep for a challenge-bound Father: starts a failure when the challenger
        /// died, then reports the result every half second while yielding until the host
        /// acknowledges.
        /// </summary>
        private void ObserveChallenge()
        {
            if (Actor != OdinActor.Father || !_view.IsOwner() || !ChallengeBound)
            {
                return;
            }
            Data.SetDistant(true);
            if (!Yielding && InsulterDead())
            {
                BeginFailure();
            }
            if (!Yielding || Data.GetBool(Key + "challengeAck") || Now < _resultReport)
            {
                return;
            }
            _resultReport = Now + 0.5;
            BeyondPlugin.Instance?.Runtime?.ReportOdinResult(new TrialRequest
            {
                kind = "odin_result",
                run = Data.GetString(Key + "challenge"),
                targetUser = Data.m_uid.UserID,
                targetId = Data.m_uid.ID
            });
        }
        /// <summary>
        /// Marks the run as failed before yielding, so BeginYield picks the short pause and the
        /// taunting farewell.
        /// </summary>
        private void BeginFailure()
        {
            if (Yielding || !Valid || !_view.IsOwner() || Actor != OdinActor.Father)
            {
                return;
            }
            Data.Set(Key + "failed", true);
            BeginYield();
        }
        /// <summary>
        /// A ZDO with no stored health is read as having its max health.
        /// </summary>
        private static float ParentHealth(ZDO parent)
        {
            return parent.GetFloat(ZDOVars.s_health, parent.GetFloat(ZDOVars.s_maxHealth));
        }
        /// <summary>
        /// Dismissal notices from the host are accepted only for the current run, a slot from 0 to
        /// 2, the slot's current child and generation, and a positive time no more than 1 s in the
        /// future; packages over 256 bytes are dropped.
        /// </summary>
        private void RegisterCompanionReceipt()
        {
            _view.Register<ZDOID, int, long>(CompanionDeathRpc, ReceiveCompanionDeath);
            _view.Register<ZPackage>(CompanionDismissedRpc, (sender, package) =>
            {
                if (!_view.IsOwner() || Actor != OdinActor.Father || Yielding
                    || Body.IsDead() || !FromHost(sender) || package.Size() > 256)
                {
                    return;
                }
                string run = package.ReadString();
                ZDOID child = package.ReadZDOID();
                int slot = package.ReadInt();
                long generation = package.ReadLong();
                long dismissedAt = package.ReadLong();
                if (!ChallengeBound || run != Data.GetString(Key + "challenge") || slot < 0 || slot >= 3
                    || child == ZDOID.None
                    || Data.GetZDOID(Key + "child" + slot) != child
                    || Data.GetLong(Key + "generation" + slot) != generation
                    || dismissedAt <= 0L
                    || dismissedAt > Ticks(Now + 1.0))
                {
                    return;
                }
                if (Data.GetZDOID(Key + "dismissedChild" + slot) == child
                    && Data.GetLong(Key + "dismissedAt" + slot) > 0L)
                {
                    return; // exact retransmission is idempotent
                }
                Data.Set(Key + "dismissedChild" + slot, child);
                Data.Set(Key + "dismissedGeneration" + slot,
                    generation);
                Data.Set(Key + "dismissedAt" + slot, dismissedAt);
            });
        }
        /// <summary>
        /// Shared by the death RPC and local polling: the child must be owned by the sender, be
        /// this slot's current child, point back to this parent, have the slot's prefab and
        /// generation, and be dead with a death time no more than 1 s ahead.
        /// </summary>
        private void ReceiveCompanionDeath(long sender, ZDOID child, int slot,
            long generation)
        {
            if (Actor != OdinActor.Father || !_view.IsOwner() || Body.IsDead()
                || Body.GetHealth() <= 0 || slot < 0 || slot >= 3)
            {
                return;
            }
            ZDO created = ZDOMan.instance.GetZDO(child);
            if (created == null || created.GetOwner() != sender
                || Data.GetZDOID(Key + "child" + slot) != child
                || created.GetZDOID(Key + "parent") != Data.m_uid
                || created.GetInt(Key + "slot", -1) != slot
                || created.GetPrefab() != StringExtensionMethods.GetStableHashCode(
                    OdinCombatRules.Prefab(OdinCombatRules.SummonActor(slot)))
                || created.GetLong(Key + "generation") != generation
                || Data.GetLong(Key + "generation" + slot) != generation
                || created.GetFloat(ZDOVars.s_health, 1) > 0)
            {
                return;
            }
            long death = created.GetLong(Key + "death", 0);
            if (death <= 0 || death > Ticks(Now + 1.0))
            {
                return;
            }
            if (Data.GetZDOID(Key + "defeatedChild" + slot) == child
                && Data.GetLong(Key + "defeatedAt" + slot) > 0)
            {
                return; // repeated owner receipt refreshes nothing
            }
            Data.Set(Key + "defeatedChild" + slot, child);
            Data.Set(Key + "defeatedGeneration" + slot,
                generation);
            Data.Set(Key + "defeatedAt" + slot, death);
        }

        /// <summary>
        /// A dead companion finds its parent's instance, if loaded on this peer, and sends child
        /// ID, slot and generation; the parent ignores repeats.
        /// </summary>
        private void ReportCompanionDeath()
        {
            ZDOID parent = Data.GetZDOID(Key + "parent");
            if (parent == ZDOID.None || Now < _deathReport)
            {
                return;
            }
            _deathReport = Now + 0.5;
            GameObject owner = ZNetScene.instance.FindInstance(parent);
            if (owner == null)
            {
                return;
            }
            ZNetView view = owner.GetComponent<ZNetView>();
            if (view == null || !view.IsValid())
            {
                return;
            }
            view.InvokeRPC(CompanionDeathRpc, Data.m_uid,
                Data.GetInt(Key + "slot", -1),
                Data.GetLong(Key + "generation"));
        }

        /// <summary>
        /// The parent also reads its children's ZDOs directly every half second, passing the
        /// child's owner as sender so the ownership check accepts it; this records defeats even
        /// when no RPC arrives.
        /// </summary>
        private void ObserveCompanions()
        {
            if (Actor != OdinActor.Father || Now < _companionPoll)
            {
                return;
            }
            _companionPoll = Now + 0.5;
            for (int slot = 0; slot < 3; slot++)
            {
                ZDOID childId = Data.GetZDOID(Key + "child" + slot);
                if (childId == ZDOID.None)
                {
                    continue;
                }
                ZDO child = ZDOMan.instance.GetZDO(childId);
                if (child != null)
                {
                    ReceiveCompanionDeath(child.GetOwner(), childId, slot,
                        Data.GetLong(Key + "generation" + slot));
                }
            }
        }
        /// <summary>
        /// A slot waiting out a blocked spawn is never ready; otherwise either the dismissal rule
        /// or the defeat rule can allow a replacement, each given the generation, the living state
        /// and the event time.
        /// </summary>
        private bool ReplacementReady(int slot)
        {
            bool defeated = Data.GetZDOID(Key + "child" + slot) != ZDOID.None
                && Data.GetZDOID(Key + "defeatedChild" + slot)
                    == Data.GetZDOID(Key + "child" + slot);
            bool dismissed = Data.GetZDOID(Key + "child" + slot) != ZDOID.None
                && Data.GetZDOID(Key + "dismissedChild" + slot)
                    == Data.GetZDOID(Key + "child" + slot);
            bool dismissReady = OdinCompanionRules.CanReplace(Data.GetLong(Key + "generation" + slot),
                    Data.GetLong(Key + "dismissedGeneration" + slot),
                    !Body.IsDead() && Body.GetHealth() > 0, dismissed, Now,
                    Seconds(Data.GetLong(Key + "dismissedAt" + slot)));
            if (Now < Seconds(Data.GetLong(Key + "blockedUntil" + slot)))
            {
                return false;
            }
            return dismissReady || OdinCombatRules.CanReplaceCompanion(
                Data.GetLong(Key + "generation" + slot),
                Data.GetLong(Key + "defeatedGeneration" + slot),
                !Body.IsDead() && Body.GetHealth() > 0, defeated, Now,
                Seconds(Data.GetLong(Key + "defeatedAt" + slot)));
        }
        /// <summary>
        /// Bits in "summons" mark slots already used; any value outside 0 to 7 counts as nothing
        /// pending. A slot is pending when unused or when its replacement is ready, so with bits 5
        /// (slots 0 and 2 used) slot 1 is always pending.
        /// </summary>
        private int PendingCompanions()
        {
            int bits = Data.GetInt(Key + "summons");
            if (bits < 0 || (bits & ~7) != 0)
            {
                return 0;
            }
            int pending = 0;
            for (int slot = 0; slot < 3; slot++)
            {
                if ((bits & (1 << slot)) == 0 || ReplacementReady(slot))
                {
                    pending |= 1 << slot;
                }
            }
            return pending;
        }
        /// <summary>
        /// With no stored mask the default 7 opens every slot.
        /// </summary>
        internal bool GateActive(int slot) => Move == OdinMove.Calling
            && (Data.GetInt(Key + "pendingSummons", 7) & (1 << slot)) != 0;

        internal bool Yielding => Valid && Actor == OdinActor.Father
            && Data.GetLong(Key + "yield") > 0;
        internal float YieldAge => Yielding
            ? (float)(Now - Seconds(Data.GetLong(Key + "yield"))) : -1;
        /// <summary>
        /// The pause before ascending is stored per yield and read through OdinEndingRules; the
        /// departure comes 9 s after it.
        /// </summary>
        internal float AscendAt => Valid ? OdinEndingRules.ReadPause(
            Data.GetFloat(Key + "yieldPause", 4f)) : 4f;
        internal float DepartureAt => AscendAt + 9;
        internal Vector3 TrialOrigin => Data.GetVec3(Key + "yieldOrigin", transform.position);

        /// <summary>
        /// Owner-only. The first call records the outcome, a 4 s pause on failure or 10 s on
        /// success, the origin and start time, and clears combat state; every call then applies the
        /// physics freeze.
        /// </summary>
        internal void BeginYield()
        {
            if (!Valid || Actor != OdinActor.Father || !_view.IsOwner())
            {
                return;
            }
            if (!Yielding)
            {
                OdinChallengeOutcome failed = OdinChallengeRules.Resolve(
                    OdinChallengeOutcome.None, InsulterDead(), true);
                if (failed == OdinChallengeOutcome.InsulterDied)
                {
                    Data.Set(Key + "failed", true);
                }
                Data.Set(Key + "yieldPause", Data.GetBool(Key + "failed")
                    ? 4f
                    : 10f);
                Data.Set(Key + "yieldOrigin", transform.position);
                Data.Set(Key + "yield", Ticks(Now));
                Data.Set(Key + "fighting", false);
                Data.Set(Key + "move", 0);
                // All event bits set, so no pending timed effect of the interrupted move can fire.
                Data.Set(Key + "events", int.MaxValue);
                Data.Set(Key + "stagger", (long)0);
                Data.Set(Key + "hit", (long)0);
            }
            FreezeYield();
        }
        /// <summary>
        /// Runs once per instance: stops movement and locks the rigidbody in place without gravity.
        /// </summary>
        private void FreezeYield()
        {
            if (_yieldPhysics)
            {
                return;
            }
            _yieldPhysics = true;
            _ai.StopMoving();
            Body.SetMoveDir(Vector3.zero);
            Rigidbody body = GetComponent<Rigidbody>();
            body.linearVelocity = Vector3.zero;
            body.angularVelocity = Vector3.zero;
            body.useGravity = false;
            body.constraints = RigidbodyConstraints.FreezeAll;
            HideYieldColliders();
        }
        /// <summary>
        /// Disables every collider on the object and its children for the rest of this instance's
        /// life.
        /// </summary>
        private void HideYieldColliders()
        {
            if (_yieldColliders)
            {
                return;
            }
            _yieldColliders = true;
            foreach (Collider collider in GetComponentsInChildren<Collider>())
            {
                collider.enabled = false;
            }
        }
        /// <summary>
        /// Runs on every peer: hides colliders, freezes physics on the owner, and shows one
        /// farewell to a local player within 70 m of the trial origin, lasting until the farewell
        /// time (at least 1 s).
        /// </summary>
        private void PresentYield()
        {
            if (!Yielding)
            {
                return;
            }
            HideYieldColliders();
            if (_view.IsOwner())
            {
                FreezeYield();
            }
            // A failed trial says its line until the ascent; a successful one until departure.
            float farewellAfter = Failed ? AscendAt : DepartureAt;
            if (_farewellShown || YieldAge >= farewellAfter || Player.m_localPlayer == null
                || (Player.m_localPlayer.transform.position - TrialOrigin).sqrMagnitude > 70 * 70
                || Chat.instance == null)
            {
                return;
            }
            _farewellShown = true;
            BeyondPlugin.Instance?.Runtime?.KeepOdinDialogue(farewellAfter - YieldAge);
            GameObject beardTip = Failed ? null
                : GetComponent<OdinMotion>()?.SpeechAnchor;
            Chat.instance.SetNpcText(beardTip ?? gameObject,
                Vector3.up * 2.8f, 70, Mathf.Max(1, farewellAfter - YieldAge),
                L.Text("Allfather"),
                (Failed ? L.Text("Ha! Such bold words, and such a poor showing. "
                    + "Learn to fight before you insult a god!") : L.Text("Ha! Well "
                    + "fought, mortal! A worthy challenge is a rare delight. "
                    + "You have earned my favour.")), false);
        }
        /// <summary>
        /// Owner-only, every half second after the ascent: a failed trial is destroyed after
        /// departure once acknowledged, and a successful one first places a reward chest and waits
        /// for it to confirm before leaving.
        /// </summary>
        private void FinishTrial()
        {
            if (!Yielding || YieldAge < AscendAt || Now < _rewardPoll)
            {
                return;
            }
            _rewardPoll = Now + 0.5;
            if (Failed)
            {
                if (YieldAge >= DepartureAt && (!ChallengeBound
                    || Data.GetBool(Key + "challengeAck")))
                {
                    ZNetScene.instance.Destroy(gameObject);
                }
                return;
            }
            ZDOID chestId = Data.GetZDOID(Key + "rewardChest");
            if (chestId == ZDOID.None && !Data.GetBool(Key + "rewardAllocated"))
            {
                // Tries nine sites around the trial origin, plus nine around the tribute fallback
                // when bound: ring 0 is the centre and rings 1 to 8 sit 4 m out at 45° steps.
                // _rewardSite 10 gives slot 10, ring 1, the fallback centre and an offset of about
                // (2.83, 0, 2.83).
                int slots = ChallengeBound ? 18 : 9;
                int slot = _rewardSite++ % slots;
                int ring = slot % 9;
                float angle = ring * Mathf.PI * 0.25f;
                Vector3 centre = slot < 9 ? TrialOrigin
                    : Data.GetVec3(Key + "tributeFallback", TrialOrigin);
                Vector3 entryOffset = ring == 0 ? Vector3.zero
                    : new Vector3(Mathf.Cos(angle) * 4, 0, Mathf.Sin(angle) * 4);
                if (!OdinRewardChest.TryPosition(centre + entryOffset,
                    transform.rotation, out Vector3 safe))
                {
                    if (YieldAge >= DepartureAt && !_endingWarned)
                    {
                        _endingWarned = true;
                        BeyondPlugin.Instance?.LoggerForWorld("Allfather reward needs a supported chest footprint. Retaining its receipt and checking nearby support without allocating a chest.");
                    }
                    // With no supported footprint the chest is not allocated and the next poll
                    // tries the next site.
                    return;
                }
                GameObject chestPrefab = OdinRewardChest.Require();
                // Set before spawning, so any later failure never leads to a second chest.
                Data.Set(Key + "rewardAllocated", true);
                GameObject created = UnityEngine.Object.Instantiate(chestPrefab, safe,
                    transform.rotation);
                OdinRewardChest reward = created.GetComponent<OdinRewardChest>();
                if (!reward.Assign(Data.m_uid))
                {
                    return;
                }
                chestId = created.GetComponent<ZNetView>().GetZDO().m_uid;
                Data.Set(Key + "rewardChest", chestId);
                reward.Fill();
            }
            ZDO chest = chestId == ZDOID.None ? null : ZDOMan.instance.GetZDO(chestId);
            // Confirmation needs the chest prefab, a back reference to this Father and the chest's
            // own ready flag.
            bool confirmed = chest != null
                && chest.GetPrefab() == StringExtensionMethods.GetStableHashCode("Beyond_AllfatherChest")
                && chest.GetZDOID(Key + "rewardFor") == Data.m_uid
                && chest.GetBool(Key + "rewardReady");
            // The Father leaves only with a confirmed chest, after departure time, and once a
            // bound run has been acknowledged.
            if (confirmed && YieldAge >= DepartureAt && (!ChallengeBound
                || Data.GetBool(Key + "challengeAck")))
            {
                ZNetScene.instance.Destroy(gameObject);
                return;
            }
            if (!confirmed && YieldAge >= DepartureAt && !_endingWarned)
            {
                _endingWarned = true;
                BeyondPlugin.Instance?.LoggerForWorld("Allfather reward is not confirmed. Retaining the surrendered boss receipt; no duplicate chest or refill will be attempted.");
            }
        }
        /// <summary>
        /// Idle float of 0.02 on a 12 s sine; at Now % 12 = 3 it is sin(π/2) × 0.02 = 0.02.
        /// </summary>
        internal float HoverBob => Actor != OdinActor.Father || Untouchable || Yielding
            ? 0 : Mathf.Sin((float)(Now % 12) * Mathf.PI / 6f) * 0.02f;

        /// <summary>
        /// Places a bound Father near the challenger: up to six offsets per 0.1 s poll, rotated by
        /// the challenger's rotation, each needing a boss footprint and a clear attack line. The
        /// first success moves rigidbody, transform and ZDO together and pushes the sync; after 192
        /// tries the counter wraps.
        /// </summary>
        private bool PrepareArrival()
        {
            if (!ChallengeBound)
            {
                return true;
            }
            if (!TryChallenger(out ZDO challenger) || Now < _arrivalPoll)
            {
                return false;
            }
            _arrivalPoll = Now + 0.1;
            float right = 0, behind = 0, height = 0;
            for (int attempt = 0; attempt < 6 && _arrivalSite < 192; attempt++)
            {
                OdinPlacementRules.BossOffset(_arrivalSite++, out right, out behind,
                    out height);
                Vector3 target = challenger.GetPosition();
                Vector3 candidate = target + challenger.GetRotation() * new Vector3(right, 0, behind);
                if (!_pursuitPlacement.TryBoss(candidate, out Vector3 spawn)
                    || !OdinPlacement.AttackLine(spawn, target))
                {
                    continue;
                }
                Vector3 facing = target - spawn;
                facing.y = 0;
                Quaternion rotation = Quaternion.LookRotation(facing.normalized);
                Rigidbody body = GetComponent<Rigidbody>();
                body.linearVelocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;
                body.position = spawn;
                body.rotation = rotation;
                transform.SetPositionAndRotation(spawn, rotation);
                Data.SetPosition(spawn);
                Data.SetRotation(rotation);
                Data.Set(Key + "origin", spawn);
                Data.Set(Key + "home", spawn);
                Data.Set(Key + "direction", facing.normalized);
                Data.Set(Key + "hovering", true);
                Data.Set(Key + "levitation", 2);
                GetComponent<ZSyncTransform>()?.SyncNow();
                return true;
            }
            if (_arrivalSite >= 192)
            {
                _arrivalSite = 0;
            }
            return false;
        }
        /// <summary>
        /// Speaks the arrival line once, within 10 s of arrival, to a local player within 70 m.
        /// </summary>
        private void PresentArrival()
        {
            if (Actor != OdinActor.Father || _arrivalSpoken || AwaitingStorm || Yielding
                || Untouchable)
            {
                return;
            }
            if (Now - Seconds(Data.GetLong(Key + "arrival")) > 10)
            {
                _arrivalSpoken = true;
                return;
            }
            if (Chat.instance == null || Player.m_localPlayer == null
                || (Player.m_localPlayer.transform.position - transform.position).sqrMagnitude > 70 * 70)
            {
                return;
            }
            Chat.instance.SetNpcText(gameObject, Vector3.up * 2.8f, 70, 5,
                L.Text("Allfather"), L.Text("You shall pay for your heresy."), false);
            BeyondPlugin.Instance?.Runtime?.KeepOdinDialogue(5);
            _arrivalSpoken = true;
        }

        internal bool AwaitingStorm => Actor == OdinActor.Father && (!Valid
            || Data.GetLong(Key + "arrival") == 0) && !Yielding;
        /// <summary>
        /// The owner decides when the Father arrives; then every peer applies the entrance freeze
        /// or the hover physics that follow from the shared fields.
        /// </summary>
        private void Entrance()
        {
            if (Actor != OdinActor.Father || !Valid || Yielding)
            {
                return;
            }
            if (!_view.IsOwner())
            {
                _settledStorm = -1;
            }
            if (_view.IsOwner() && Data.GetLong(Key + "arrival") == 0)
            {
                // A Father that already fought gets an arrival time 10 s in the past, so it skips
                // the storm wait and descent.
                if (Data.GetInt(Key + "sequence", 0) > 0 || Data.GetBool(Key + "fighting"))
                {
                    Data.Set(Key + "arrival", Ticks(Now - 10));
                }
                else
                {
                    if (Data.GetLong(Key + "stormPrelude") == 0)
                    {
                        Data.Set(Key + "stormPrelude", Ticks(Now));
                    }
                    double prelude = Now - Seconds(Data.GetLong(Key + "stormPrelude"));
                    // True when no graphics device is present; passed to StormReady.
                    bool mobile = SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null;
                    bool storm = EnvMan.instance != null
                        && EnvMan.instance.GetCurrentEnvironment()?.m_name == "ThunderStorm";
                    // Storm time counts only while the current environment stays ThunderStorm; any
                    // other environment resets it.
                    if (storm)
                    {
                        if (_settledStorm < 0)
                        {
                            _settledStorm = Now;
                        }
                    }
                    else
                    {
                        _settledStorm = -1;
                    }
                    // Someone counts as nearby when the challenger stands on loaded terrain or any
                    // living player is within 90 m.
                    bool nearby = ChallengeBound
                        && TryChallenger(out ZDO challenger)
                        && Heightmap.FindHeightmap(challenger.GetPosition()) != null;
                    foreach (Player player in Player.GetAllPlayers())
                    {
                        if (!player.IsDead() && (player.transform.position - transform.position).sqrMagnitude < 90 * 90)
                        {
                            nearby = true;
                            break;
                        }
                    }
                    // Arrival needs someone nearby, the tribute catalogue ready, the storm rule
                    // satisfied and a placement found; the cooldown after it is 4.2 s when bound
                    // and 1.2 s otherwise.
                    if (nearby && OdinTributeItems.Ready
                        && OdinTributeRules.StormReady(prelude, _settledStorm < 0 ? 0
                            : Now - _settledStorm, mobile) && PrepareArrival())
                    {
                        Data.Set(Key + "arrival", Ticks(Now));
                        Data.Set(Key + "fighting", true);
                        Data.Set(Key + "cooldown", Ticks(Now + (ChallengeBound ? 4.2 : 1.2)));
                    }
                    else if (prelude > 45 && !_introWarned)
                    {
                        _introWarned = true;
                        BeyondPlugin.Instance?.LoggerForWorld("Allfather is waiting for a nearby player and a ready tribute catalogue; storm establishment is capped at25 seconds and foreign environment overrides retain priority.");
                    }
                }
            }

            CapsuleCollider door = GetComponent<CapsuleCollider>();
            Rigidbody rb = GetComponent<Rigidbody>();
            // Counts as a boss only after arrival.
            Body.m_boss = !AwaitingStorm;
            // While untouchable the rigidbody's constraints and gravity are saved once and then
            // frozen, and the capsule collider is disabled; both are restored when the entrance
            // ends.
            if (Untouchable)
            {
                if (!_introFrozen)
                {
                    _introFrozen = true;
                    _introConstraints = rb.constraints;
                    _introGravity = rb.useGravity;
                    rb.linearVelocity = Vector3.zero;
                    rb.angularVelocity = Vector3.zero;
                    rb.useGravity = false;
                    rb.constraints = RigidbodyConstraints.FreezeAll;
                }
                if (door != null && door.enabled)
                {
                    door.enabled = false;
                    _introColliderHidden = true;
                }
                if (_view.IsOwner())
                {
                    _ai.StopMoving();
                    Body.SetMoveDir(Vector3.zero);
                }
                return;
            }
            if (_introColliderHidden)
            {
                if (door != null)
                {
                    door.enabled = true;
                }
                _introColliderHidden = false;
            }
            if (_introFrozen)
            {
                rb.constraints = _introConstraints;
                rb.useGravity = _introGravity;
                _introFrozen = false;
            }
            if (_view.IsOwner())
            {
                Data.Set(Key + "hovering", true);
                Data.Set(Key + "levitation", 2);
            }
            bool hovering = Data.GetBool(Key + "hovering");
            Body.m_flying = hovering;
            rb.useGravity = !hovering;
            // While hovering and not travelling, X and Z are frozen and Y is freed, so height
            // correction works without horizontal drift; travelling restores the saved
            // constraints.
            if (hovering && !Data.GetBool(Key + "travelling"))
            {
                if (!_hoverHeld)
                {
                    _hoverHeld = true;
                    _hoverConstraints = rb.constraints;
                }
                rb.constraints = (_hoverConstraints & ~RigidbodyConstraints.FreezePositionY)
                    | RigidbodyConstraints.FreezePositionX | RigidbodyConstraints.FreezePositionZ;
            }
            else if (_hoverHeld)
            {
                rb.constraints = _hoverConstraints;
                _hoverHeld = false;
            }
        }
        private void ResetEnvironment()
        {
            _environmentHits.Clear();
            _environmentSeen.Clear();
            _environmentQueued = 0;
        }
        /// <summary>
        /// Excludes characters, traders, priests, tombstones, containers (above or below), item
        /// drops, and interactables that are not part of a building piece or wear object.
        /// </summary>
        private static bool ProtectedEnvironment(Component target)
        {
            return target.GetComponentInParent<Character>() != null
                || target.GetComponentInParent<Trader>() != null
                || target.GetComponentInParent<OdinPriest>() != null
                || target.GetComponentInParent<TombStone>() != null
                || target.GetComponentInParent<Container>() != null
                || target.GetComponentInChildren<Container>() != null
                || target.GetComponentInParent<ItemDrop>() != null
                || ((target.GetComponentInParent<Interactable>() as Component) is { } interactable
                    && interactable.GetComponentInParent<Piece>() == null
                    && interactable.GetComponentInParent<WearNTear>() == null);
        }
        /// <summary>
        /// Finds destructibles in range and aims at the nearest point: primitive and convex
        /// colliders use ClosestPoint, others a ray toward the bounds centre, falling back to the
        /// closest point on the bounds.
        /// </summary>
        private void QueueEnvironment(Vector3 point, float radius, float damage,
            int shot = 0, float inner = 0, bool horizontal = false)
        {
            int count = Physics.OverlapSphereNonAlloc(point, radius, _environmentColliders,
                SolidMask, QueryTriggerInteraction.Ignore);
            for (int index = 0; index < count && _environmentQueued < 64; index++)
            {
                Collider collider = _environmentColliders[index];
                Component target = collider.GetComponentInParent<IDestructible>() as Component;
                if (target == null || ProtectedEnvironment(target))
                {
                    continue;
                }
                Vector3 source = point + Vector3.up * 0.1f;
                Vector3 victim = collider is BoxCollider or SphereCollider or CapsuleCollider
                    || (collider is MeshCollider mesh && mesh.convex)
                    ? collider.ClosestPoint(source)
                    : (collider.Raycast(new Ray(source, (collider.bounds.center - source).normalized),
                        out RaycastHit centreHit, (collider.bounds.center - source).magnitude + 1)
                        ? centreHit.point : collider.ClosestPointOnBounds(source));
                Vector3 delta = victim - point;
                // Horizontal queries skip targets more than 3.5 m above or below, then measure the
                // ring distance on the ground plane.
                if (horizontal)
                {
                    if (Mathf.Abs(delta.y) > 3.5f)
                    {
                        continue;
                    }
                    delta.y = 0;
                }
                if (delta.sqrMagnitude > radius * radius || delta.sqrMagnitude < inner * inner)
                {
                    continue;
                }
                // Require an unobstructed route to the queued target, not merely
                // the closest point on arbitrary geometry behind a barrier.
                if (Physics.Linecast(point + Vector3.up * 0.25f, victim, out RaycastHit hit,
                        SolidMask, QueryTriggerInteraction.Ignore)
                    && hit.collider.GetComponentInParent<IDestructible>() != (target as IDestructible))
                {
                    continue;
                }
                // One entry per shot and structure instance, up to 64 per move.
                string key = shot + ":" + target.GetInstanceID();
                if (_environmentSeen.Add(key))
                {
                    _environmentHits.Enqueue((target, victim, damage, shot,
                        Data.GetInt(Key + "sequence", 0), Now + 2.0));
                    _environmentQueued++;
                }
            }
        }

        /// <summary>
        /// Owner-only Father delivery of at most six queued hits per tick. Entries from another
        /// sequence, expired ones and now-protected ones are dropped; a ZDO ledger keyed by shot,
        /// ZDOID and component type stops repeats even after a re-queue, and stops new hits above
        /// 4096 characters.
        /// </summary>
        private void DeliverEnvironment()
        {
            if (Actor != OdinActor.Father || _environmentHits.Count == 0)
            {
                return;
            }
            if (!_view.IsOwner() || Yielding || Untouchable)
            {
                _environmentHits.Clear();
                return;
            }
            for (int hits = 0; hits < 6 && _environmentHits.Count > 0; hits++)
            {
                var pending = _environmentHits.Dequeue();
                if (pending.target == null || pending.sequence != Data.GetInt(Key + "sequence", 0)
                    || Now > pending.expire || ProtectedEnvironment(pending.target)
                    || pending.target is not IDestructible damageable)
                {
                    continue;
                }
                ZNetView view = pending.target.GetComponentInParent<ZNetView>();
                if (view == null || !view.IsValid())
                {
                    continue;
                }
                string key = "|" + pending.shot + ":" + view.GetZDO().m_uid + ":"
                    + pending.target.GetType().Name + "|";
                string deliveries = Data.GetString(Key + "environmentHits", "");
                if (deliveries.Length > 4096 || deliveries.Contains(key))
                {
                    continue;
                }
                Data.Set(Key + "environmentHits", deliveries + key);
                // Equal blunt, chop and pickaxe damage at tool tier 4, driven downward.
                HitData hit = new HitData
                {
                    m_point = pending.point,
                    m_dir = Vector3.down,
                    m_toolTier = 4,
                    m_ranged = true,
                    m_hitType = HitData.HitType.EnemyHit
                };
                hit.m_damage.m_blunt = pending.damage;
                hit.m_damage.m_chop = pending.damage;
                hit.m_damage.m_pickaxe = pending.damage;
                hit.SetAttacker(Body);
                damageable.Damage(hit);
            }
        }
        /// <summary>
        /// Father-only hover controller: horizontal input is doubled and clamped to 1.5, then
        /// halved, so an input of 1 ends as 0.75. Height comes from a hover probe refreshed every
        /// 0.1 s or 0.25 m, and vertical speed is zeroed if a capsule cast finds solid in that
        /// direction.
        /// </summary>
        private void FollowGround(float dt)
        {
            if (!Valid || !_view.IsOwner() || Actor != OdinActor.Father || Yielding
                || Untouchable || Body.IsDead() || Body.GetHealth() <= 0)
            {
                return;
            }
            Body.m_flying = true;
            Body.m_flySlowSpeed = Body.m_flyFastSpeed = 2;
            GetComponent<Rigidbody>().useGravity = false;
            Vector3 move = Body.GetMoveDir() * 2;
            move.y = 0;
            move = Vector3.ClampMagnitude(move, 1.5f);
            Vector3 moved = transform.position - _groundPoint;
            moved.y = 0;
            if (Now >= _groundPoll || moved.sqrMagnitude > 0.25f * 0.25f)
            {
                _groundPoll = Now + 0.1;
                _groundPoint = transform.position;
                _groundKnown = _pursuitPlacement.TryHoverHeight(transform.position, out _groundHeight);
            }
            // An unknown height or a missing, non-positive or over-0.2 s frame time stops movement
            // instead of guessing.
            if (!_groundKnown || !float.IsFinite(dt) || dt <= 0 || dt > 0.2f)
            {
                Body.SetMoveDir(Vector3.zero);
                return;
            }
            float vertical = Actor == OdinActor.Father
                ? OdinPursuitRules.VerticalSpeed(_groundHeight - transform.position.y) : 0;
            if (vertical != 0)
            {
                Vector3 direction = vertical > 0 ? Vector3.up : Vector3.down;
                float travel = Mathf.Abs(vertical) * dt + 0.02f;
                if (Physics.CapsuleCast(transform.position + Vector3.up * 0.75f,
                    transform.position + Vector3.up * 2.35f, 0.7f, direction, travel, SolidMask,
                    QueryTriggerInteraction.Ignore))
                {
                    vertical = 0;
                }
            }
            move.y = vertical;
            Body.SetMoveDir(move * 0.5f);
        }

        /// <summary>
        /// The stored challenger body must still belong to the recorded player ID and be alive with
        /// health.
        /// </summary>
        private bool TryChallenger(out ZDO player)
        {
            player = ZDOMan.instance.GetZDO(Data.GetZDOID(Key + "insulterBody"));
            return player != null && player.GetLong(ZDOVars.s_playerID)
                == Data.GetLong(Key + "insulter") && !player.GetBool(ZDOVars.s_dead)
                && player.GetFloat(ZDOVars.s_health, 1) > 0;
        }

        /// <summary>
        /// Glides a bound, idle Father toward a living challenger when the glide rule allows, after
        /// first trying a hidden jump. Every 0.1 s it tries straight ahead, two diagonals, then
        /// both sides, taking the first whose 0.6 m probe has hover support within 0.45 m of the
        /// current height and no capsule hit.
        /// </summary>
        private bool Pursue()
        {
            if (Actor != OdinActor.Father || !ChallengeBound || Move != OdinMove.Idle || Yielding || Untouchable)
            {
                return false;
            }
            if (!TryChallenger(out ZDO player))
            {
                StopGliding();
                return false;
            }
            Vector3 playerPosition = player.GetPosition();
            float distance = Vector3.Distance(playerPosition, transform.position);
            if (!OdinPursuitRules.ShouldGlide(distance, Data.GetBool(Key + "travelling")))
            {
                StopGliding();
                return false;
            }
            if (TryHiddenPursuit())
            {
                StopGliding();
                return true;
            }
            _ai.StopMoving();
            Data.Set(Key + "hovering", true);
            Data.Set(Key + "travelling", true);
            Data.Set(Key + "levitation", 2);
            Body.m_flying = true;
            Rigidbody body = GetComponent<Rigidbody>();
            body.useGravity = false;
            // Travel releases the hover hold so the body can move horizontally.
            if (_hoverHeld)
            {
                body.constraints = _hoverConstraints;
                _hoverHeld = false;
            }
            Body.m_flySlowSpeed = Body.m_flyFastSpeed = 2;

            if (Now >= _glidePoll)
            {
                _glidePoll = Now + 0.1;
                _glideDirection = Vector3.zero;
                Vector3 raw = playerPosition - transform.position;
                Vector3 forward = new Vector3(raw.x, 0, raw.z);
                forward.Normalize();
                if (_pursuitPlacement.TryHoverHeight(transform.position, out float currentHeight))
                {
                    Vector3 side = Vector3.Cross(Vector3.up, forward);
                    Vector3[] candidates = { forward, forward + side * 0.6f,
                        forward - side * 0.6f, side, -side };
                    foreach (Vector3 rawDirection in candidates)
                    {
                        Vector3 candidate = rawDirection.normalized;
                        Vector3 probe = transform.position + candidate * 0.6f;
                        bool supported = _pursuitPlacement.TryHoverHeight(probe,
                            out float probeHeight);
                        if (!supported || Mathf.Abs(probeHeight - currentHeight) > 0.45f
                            || Physics.CapsuleCast(transform.position + Vector3.up * 0.75f,
                                transform.position + Vector3.up * 2.35f, 0.74f,
                                candidate, 0.6f, SolidMask,
                                QueryTriggerInteraction.Ignore))
                        {
                            continue;
                        }
                        _glideDirection = candidate;
                        break;
                    }
                }
            }
            Body.SetMoveDir(_glideDirection * (OdinPursuitRules.GlideSpeed(distance) * 0.5f));
            Vector3 face = playerPosition - transform.position;
            face.y = 0;
            if (face.sqrMagnitude > 0.1f * 0.1f)
            {
                Body.SetLookDir(face.normalized, 0);
            }
            return true;
        }

        /// <summary>
        /// Acts only when travelling; leaves at least 0.6 s of cooldown, keeping any later one
        /// already set.
        /// </summary>
        private void StopGliding()
        {
            if (!Data.GetBool(Key + "travelling"))
            {
                return;
            }
            Data.Set(Key + "travelling", false);
            Data.Set(Key + "cooldown", Math.Max(Data.GetLong(Key + "cooldown"), Ticks(Now + 0.6)));
            _glideDirection = Vector3.zero;
            Body.SetMoveDir(Vector3.zero);
            Body.m_flySlowSpeed = Body.m_flyFastSpeed = 2;
            GetComponent<Rigidbody>().linearVelocity = Vector3.zero;
        }
        /// <summary>
        /// Host RPCs for the anti-stall recall and the challenger's camera; each checks sender,
        /// ownership, run and a 256-byte size limit before reading.
        /// </summary>
        private void RegisterPursuit()
        {
            _view.Register<ZPackage>(RecallHoldRpc, (sender, package) =>
            {
                if (!FromHost(sender) || !_view.IsOwner() || !ChallengeBound || Yielding
                    || package.Size() > 256)
                {
                    return;
                }
                string run = package.ReadString(), nonce = package.ReadString();
                double until = package.ReadDouble();
                // The nonce must be a 32-digit Guid in "N" form. A zero time cancels a hold only
                // for the matching nonce; otherwise the time must be later than now and no more
                // than 16 s ahead.
                if (run != Data.GetString(Key + "challenge") ||
                    !Guid.TryParseExact(nonce, "N", out _) || !double.IsFinite(until))
                {
                    return;
                }
                if (until == 0)
                {
                    if (nonce == Data.GetString(Key + "recallNonce"))
                    {
                        Data.Set(Key + "recallHold", (long)0);
                    }
                    return;
                }
                if (until <= Now || until > Now + 15 + 1)
                {
                    return;
                }
                Data.Set(Key + "recallNonce", nonce);
                Data.Set(Key + "recallHold", Ticks(until));
            });
            _view.Register<ZPackage>(RecallCommitRpc, (sender, package) =>
            {
                if (!FromHost(sender) || !_view.IsOwner() || !ChallengeBound || Yielding
                    || Untouchable || Body.IsDead() || Move != OdinMove.Idle
                    || package.Size() > 256)
                {
                    return;
                }
                string run = package.ReadString(), nonce = package.ReadString();
                Vector3 target = package.ReadVector3();
                double sentAt = package.ReadDouble();
                // A commit must match the held nonce before the hold runs out, carry a fresh
                // proof, give a finite target at a landing distance from the challenger and, on
                // terrain, have footing within 0.4 m and a clear attack line.
                if (run != Data.GetString(Key + "challenge") ||
                    nonce != Data.GetString(Key + "recallNonce") || Now >= Seconds(
                        Data.GetLong(Key + "recallHold"))
                    || !OdinPursuitRules.FreshProof(Now, sentAt)
                    || !OdinPlacement.Finite(target) || !TryChallenger(out ZDO challenger)
                    || !OdinPursuitRules.Landing(Vector3.Distance(target,
                        challenger.GetPosition())))
                {
                    return;
                }
                if (Heightmap.FindHeightmap(target) != null)
                {
                    if (!_pursuitPlacement.TryBoss(target, out Vector3 supported)
                        || Mathf.Abs(supported.y - target.y) > 0.4f
                        || !OdinPlacement.AttackLine(target, challenger.GetPosition()))
                    {
                        return;
                    }
                }
                // The pose is written to the ZDO, applied locally and sent at once.
                WritePursuit(Data, target, challenger.GetPosition(), nonce);
                SnapPursuit();
                ZDOMan.instance.ForceSendZDO(Data.m_uid);
                BeyondPlugin.Instance?.LoggerForWorld(
                    "Allfather anti-stall recall committed by current owner; same actor "
                    + Data.m_uid + ".");
            });
            _view.Register<ZPackage>(PursuitViewRpc, (sender, package) =>
            {
                if (!FromHost(sender) || !_view.IsOwner() || !ChallengeBound || Yielding
                    || package.Size() > 256)
                {
                    return;
                }
                string run = package.ReadString();
                double sentAt = package.ReadDouble();
                Vector3 origin = package.ReadVector3();
                Vector3 forward = package.ReadVector3();
                float fov = package.ReadSingle(), aspect = package.ReadSingle();
                // The camera sample is kept only if fresh, finite, forward close to unit length
                // (squared length 0.9 to 1.1) and within the camera rule.
                if (run != Data.GetString(Key + "challenge")
                    || !OdinPursuitRules.Fresh(Now, sentAt) || !OdinPlacement.Finite(origin)
                    || !OdinPlacement.Finite(forward)
                    || forward.sqrMagnitude < 0.9f || forward.sqrMagnitude > 1.1f
                    || !OdinPursuitRules.Camera(fov, aspect))
                {
                    return;
                }
                _viewObserved = sentAt;
                _viewOrigin = origin;
                _viewForward = forward.normalized;
                _viewFov = fov;
                _viewAspect = aspect;
            });
        }

        /// <summary>
        /// Tests the point 1.55 m above the ground, about eye height, against the view cone.
        /// </summary>
        internal static bool OutsideView(Vector3 point, Vector3 origin, Vector3 forward,
            float fov, float aspect)
        {
            Vector3 to = point + Vector3.up * 1.55f - origin;
            return OdinPursuitRules.Unseen(to.magnitude, Vector3.Dot(to.normalized, forward),
                fov, aspect);
        }

        /// <summary>
        /// Hidden means outside the view cone or, on terrain, every one of six samples blocked by
        /// solid more than 0.9 m short of it: feet (0.25 m), head (2.9 m) and chest (1.55 m) at
        /// ±1.4 m and ±0.7 m sideways. A sample closer than 3 m, or no terrain, counts as visible.
        /// </summary>
        internal static bool HiddenFromView(Vector3 point, Vector3 origin, Vector3 forward,
            float fov, float aspect)
        {
            if (OutsideView(point, origin, forward, fov, aspect))
            {
                return true;
            }
            if (Heightmap.FindHeightmap(point) == null)
            {
                return false;
            }
            Vector3 widthAxis = Vector3.Cross(Vector3.up, point - origin);
            Vector3 right = widthAxis.normalized * 1.4f;
            for (int sample = 0; sample < 6; sample++)
            {
                Vector3 aim = point + Vector3.up * (sample == 0 ? 0.25f
                    : sample == 1 ? 2.9f : 1.55f) + (sample == 2 ? right
                    : sample == 3 ? -right : sample == 4 ? right * 0.5f
                    : sample == 5 ? -right * 0.5f : Vector3.zero) - origin;
                float distance = aim.magnitude;
                if (distance < 3 || !Physics.Raycast(origin, aim.normalized, out RaycastHit hit,
                    distance - 0.9f, SolidMask, QueryTriggerInteraction.Ignore))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Writes a teleport pose to any ZDO: blocks another hidden jump for 6 s, sets a 2.25 s
        /// (recall) or 1.25 s cooldown, keeps the prior position in teleportFrom and zeroes
        /// velocities. A recall also clears the hold and the move and sets every event bit.
        /// </summary>
        internal static void WritePursuit(ZDO data, Vector3 position, Vector3 target,
            string recall = "")
        {
            Vector3 face = target - position;
            face.y = 0;
            if (face.sqrMagnitude < 0.001f)
            {
                face = Vector3.forward;
            }
            face.Normalize();
            data.Set(Key + "pursuitUntil", Ticks(Now + 6));
            data.Set(Key + "cooldown", Ticks(Now + (recall.Length > 0
                ? 2.25 : 1.25)));
            data.Set(Key + "hovering", true);
            data.Set(Key + "travelling", false);
            data.Set(Key + "levitation", 2);
            data.Set(Key + "origin", position);
            data.Set(Key + "home", position);
            data.Set(Key + "direction", face);
            data.Set(Key + "teleportFrom", data.GetPosition());
            data.Set(Key + "teleportAt", Ticks(Now));
            if (recall.Length > 0)
            {
                data.Set(Key + "recallCommitted", recall);
                data.Set(Key + "recallAt", Ticks(Now));
                data.Set(Key + "recallHold", (long)0);
                data.Set(Key + "move", 0);
                data.Set(Key + "events", int.MaxValue);
            }
            data.Set(ZDOVars.s_bodyVelHash, Vector3.zero);
            data.Set(ZDOVars.s_bodyAVelHash, Vector3.zero);
            data.Set(ZDOVars.s_velHash, Vector3.zero);
            data.SetPosition(position);
            data.SetRotation(Quaternion.LookRotation(face));
        }

        /// <summary>
        /// Applies the ZDO pose to rigidbody and transform on the owner, leaving only X and Z
        /// rotation frozen, and resets local search, glide, ground and structure-queue state.
        /// </summary>
        internal void SnapPursuit()
        {
            if (!Valid || !_view.IsOwner())
            {
                return;
            }
            _ai.StopMoving();
            Body.SetMoveDir(Vector3.zero);
            Body.m_flying = true;
            Rigidbody body = GetComponent<Rigidbody>();
            body.linearVelocity = Vector3.zero;
            body.angularVelocity = Vector3.zero;
            body.constraints = RigidbodyConstraints.FreezeRotationX | RigidbodyConstraints.FreezeRotationZ;
            body.useGravity = false;
            _hoverHeld = false;
            body.position = Data.GetPosition();
            body.rotation = Data.GetRotation();
            transform.SetPositionAndRotation(body.position, body.rotation);
            GetComponent<ZSyncTransform>()?.SyncNow();
            _target = null;
            _search = 0;
            _pursuitSite = 0;
            _glideDirection = Vector3.zero;
            _groundPoll = 0;
            ResetEnvironment();
        }

        /// <summary>
        /// Teleports the Father near the challenger only when it is at least 32 m away, the camera
        /// is within 32 m of the challenger, the view sample is fresh and the Father is hidden. It
        /// then tests up to six offsets per 0.1 s, and after 108 it backs off for 2 s.
        /// </summary>
        private bool TryHiddenPursuit()
        {
            if (Actor != OdinActor.Father || !ChallengeBound || Move != OdinMove.Idle
                || Yielding || Untouchable)
            {
                return false;
            }
            Player localPlayer = Player.m_localPlayer;
            // When the local player is the challenger, the live camera replaces any host-sent
            // view.
            Camera viewer = localPlayer != null && localPlayer.GetZDOID()
                == Data.GetZDOID(Key + "insulterBody") && GameCamera.instance != null
                ? GameCamera.instance.GetComponent<Camera>() : null;
            if (viewer != null && viewer.isActiveAndEnabled)
            {
                _viewObserved = Now;
                _viewOrigin = viewer.transform.position;
                _viewForward = viewer.transform.forward;
                _viewFov = viewer.fieldOfView;
                _viewAspect = viewer.aspect;
            }
            if (Now < Seconds(Data.GetLong(Key + "pursuitUntil")) || Now < _pursuitRetry
                || !OdinPursuitRules.Fresh(Now, _viewObserved))
            {
                return false;
            }
            ZDO player = ZDOMan.instance.GetZDO(Data.GetZDOID(Key + "insulterBody"));
            if (player == null || player.GetLong(ZDOVars.s_playerID)
                != Data.GetLong(Key + "insulter") || player.GetBool(ZDOVars.s_dead)
                || player.GetFloat(ZDOVars.s_health, 1) <= 0)
            {
                return false;
            }
            Vector3 target = player.GetPosition();
            if ((target - transform.position).sqrMagnitude < 32 * 32
                || (_viewOrigin - target).sqrMagnitude > 32 * 32
                || !HiddenFromView(transform.position, _viewOrigin, _viewForward,
                    _viewFov, _viewAspect))
            {
                return false;
            }

            if (Now < _pursuitPoll)
            {
                return false;
            }
            _pursuitPoll = Now + 0.1;
            float right = 0, behind = 0, height = 0;
            for (int attempt = 0; attempt < 6 && _pursuitSite < 108; attempt++)
            {
                OdinPursuitRules.Offset(_pursuitSite++, out right, out behind,
                    out height);
                Vector3 candidate = target + new Vector3(right, 0, behind);
                if (!_pursuitPlacement.TryBoss(candidate, out Vector3 spawn)
                    || !HiddenFromView(spawn, _viewOrigin, _viewForward,
                        _viewFov, _viewAspect))
                {
                    continue;
                }
                if (!OdinPursuitRules.Fresh(Now, _viewObserved))
                {
                    return false;
                }
                // For a local challenger both the current and the new spot are checked again
                // against the live camera; a missing camera cancels the jump.
                if (localPlayer != null && localPlayer.GetZDOID() == player.m_uid
                    && (viewer == null
                    || !HiddenFromView(transform.position, viewer.transform.position,
                        viewer.transform.forward, viewer.fieldOfView, viewer.aspect)
                    || !HiddenFromView(spawn, viewer.transform.position, viewer.transform.forward,
                        viewer.fieldOfView, viewer.aspect)))
                {
                    return false;
                }
                // The new spot also needs a clear line from 2.6 m above it to 1 m above the
                // challenger.
                if (Physics.Linecast(spawn + Vector3.up * 2.6f,
                    target + Vector3.up * 1, SolidMask, QueryTriggerInteraction.Ignore))
                {
                    continue;
                }
                WritePursuit(Data, spawn, target);
                SnapPursuit();
                BeyondPlugin.Instance?.LoggerForWorld("Allfather hidden pursuit: off-camera or fully occluded; same actor " + Data.m_uid + ".");
                return true;
            }
            if (_pursuitSite >= 108)
            {
                _pursuitSite = 0;
                _pursuitRetry = Now + 2;
            }
            return false;
        }

        /// <summary>
        /// Talon release times for the Raven and other companions; Step fires each 0.4 s after its
        /// value.
        /// </summary>
        private static readonly float[] RavenReleases = { 1.72f, 1.82f, 2.35f, 2.45f, 2.55f };
        private static readonly float[] ValkyrieReleases = { 1.80f, 2.60f };
        internal int ChargePhase => Data.GetInt(Key + "chargePhase", 0);
        internal float ChargeAge => (float)(Now - Seconds(Data.GetLong(Key + "chargePhaseAt")));

        /// <summary>
        /// Only a Raven runs the phase-driven charge; a Valkyrie with that move would use the clip
        /// path.
        /// </summary>
        private bool moveIsCharge() => Actor == OdinActor.Raven && Move == OdinMove.RavenCharge;
        private void ChargeStage(int phase)
        {
            Data.Set(Key + "chargePhase", phase);
            Data.Set(Key + "chargePhaseAt", Ticks(Now));
        }
        /// <summary>
        /// Only a hostile player found by the stored ZDOID counts; anything else ends the charge.
        /// </summary>
        private Character ChargeTarget()
        {
            GameObject instance = ZNetScene.instance.FindInstance(
                Data.GetZDOID(Key + "chargeTarget"));
            Character target = instance == null ? null : instance.GetComponent<Character>();
            return target is Player && Hostile(target) ? target : null;
        }
        private bool TalonsReach(Character target, out Vector3 top)
        {
            top = GetComponent<OdinMotion>().Contact();
            Vector3 point = target.GetCenterPoint();
            return OdinCombatRules.RavenCanHit(Vector3.Distance(point, top),
                target.GetRadius(), Physics.Linecast(top, point, SolidMask,
                QueryTriggerInteraction.Ignore));
        }
        /// <summary>
        /// The strike's bit is set before any check, so a follow-up that misses its window or reach
        /// is lost. The previous move age is shifted by the gap between move start and phase start,
        /// so the crossing test runs in phase time.
        /// </summary>
        private void RavenStrike(Character target, int strike)
        {
            int bit = 1 << strike;
            if ((Data.GetInt(Key + "events", 0) & bit) != 0)
            {
                return;
            }
            Data.Set(Key + "events", Data.GetInt(Key + "events", 0) | bit);
            if (strike > 0 && !OdinCombatRules.Crossed(_previousAge
                    - (float)(Seconds(Data.GetLong(Key + "chargePhaseAt"))
                        - Seconds(Data.GetLong(Key + "start"))),
                ChargeAge, OdinCombatRules.RavenFollowupAt(strike)))
            {
                return;
            }
            if (!TalonsReach(target, out Vector3 top))
            {
                return;
            }
            float amount = OdinCombatRules.RavenStrikeDamage(strike)
                * PovAdapter.VoidLevelDamage(Body);
            HitData hit = new HitData
            {
                m_point = top,
                m_dir = (target.GetCenterPoint() - Body.GetCenterPoint()).normalized,
                m_blockable = true,
                m_dodgeable = true,
                m_pushForce = 5,
                m_hitType = HitData.HitType.EnemyHit
            };
            hit.m_damage.m_lightning = amount * 0.35f;
            hit.m_damage.m_blunt = amount * 0.65f;
            hit.SetAttacker(Body);
            Data.Set(Key + "impact" + strike, top);
            Data.Set(Key + "impactTime" + strike, Ticks(Now));
            target.Damage(hit);
        }
        /// <summary>
        /// Raven charge: rise for 0.85 s, close in and strike once reachable after 0.55 s (giving
        /// up at 2.4 s), two follow-ups over 1.5 s, then retreat 4.5 m up and 5 m back for 1.4 s
        /// before a 1.2 s cooldown. Losing the target jumps to the retreat.
        /// </summary>
        private void DriveRavenCharge(float age, float dt)
        {
            Character target = ChargeTarget();
            int phase = ChargePhase;
            float phaseAge = ChargeAge;
            Vector3 targetPoint = target != null ? target.GetCenterPoint() : Point("aim");
            Vector3 direction = targetPoint - transform.position;
            direction.y = 0;
            if (direction.sqrMagnitude < 0.01f)
            {
                direction = transform.forward;
            }
            direction.Normalize();
            Body.SetLookDir(direction, 0);
            // Aim and direction go to the ZDO at most every 0.1 s so peers can follow the charge.
            if (Now >= _chaseSync)
            {
                _chaseSync = Now + 0.1;
                Data.Set(Key + "aim", targetPoint);
                Data.Set(Key + "direction", direction);
            }
            if (target == null && phase < 3)
            {
                ChargeStage(3); phase = 3; phaseAge = 0;
            }
            if (phase == 0)
            {
                Fly(Origin + Vector3.up * 0.3f, dt);
                if (phaseAge >= 0.85f)
                {
                    ChargeStage(1);
                    return;
                }
            }
            else if (phase == 1)
            {
                Fly(targetPoint + Vector3.up * 0.85f - direction * 0.15f, dt);
                if (target != null && phaseAge >= 0.55f && TalonsReach(target, out _))
                {
                    ChargeStage(2);
                    RavenStrike(target, 0);
                    return;
                }
                if (phaseAge >= 2.4f)
                {
                    ChargeStage(3);
                    return;
                }
            }
            else if (phase == 2)
            {
                Fly(targetPoint + Vector3.up * 0.85f - direction * 0.15f, dt);
                if (target != null)
                {
                    for (int strike = 1; strike <= 2; strike++)
                    {
                        if (phaseAge >= OdinCombatRules.RavenFollowupAt(strike))
                        {
                            RavenStrike(target, strike);
                        }
                    }
                }
                if (phaseAge >= 1.5f)
                {
                    ChargeStage(3);
                    return;
                }
            }
            else
            {
                Fly(targetPoint + Vector3.up * 4.5f - direction * 5f, dt);
                if (phaseAge >= 1.4f)
                {
                    End(Now + 1.2);
                }
            }
        }
        /// <summary>
        /// Maps the charge phase to clip time. Phase 0 runs 0 to 1.30 over 0.85 s, phase 1 1.30 to
        /// 1.95 over 0.65 s, phase 2 plays 0.18 s forward and then loops 1.72 to 2.23 every 0.55 s,
        /// and phase 3 runs 2.30 to 4.80 over 1.4 s. At phase 2 age 0.5 the result is about 2.08.
        /// </summary>
        private float RavenChargePose() => ChargePhase switch
        {
            0 => Mathf.Lerp(0f, 1.30f, Mathf.Clamp01(ChargeAge / 0.85f)),
            1 => Mathf.Lerp(1.30f, 1.95f, Mathf.Clamp01(ChargeAge / 0.65f)),
            2 => ChargeAge < 0.18f ? 1.95f + ChargeAge
                : Mathf.Lerp(1.72f, 2.23f,
                    Mathf.Clamp01(Mathf.Repeat(ChargeAge - 0.18f, 0.55f) / 0.45f)),
            _ => Mathf.Lerp(2.30f, 4.80f, Mathf.Clamp01(ChargeAge / 1.4f))
        };
        /// <summary>
        /// A Harmony prefix that returns false skips the original method, so damage RPCs to an
        /// agent are discarded during the storm wait and the descent; First priority runs it before
        /// other prefixes.
        /// </summary>
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static class EntranceDamage
        {
            [HarmonyPriority(Priority.First)]
            private static bool Prefix(Character __instance)
            {
                OdinAgent odin = __instance.GetComponent<OdinAgent>();
                return odin == null || !odin.Untouchable;
            }
        }
        /// <summary>
        /// Also discards damage while the Father is yielding; characters without this component
        /// pass through.
        /// </summary>
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static class ConcededDamage
        {
            [HarmonyPriority(Priority.First)]
            private static bool Prefix(Character __instance)
            {
                return __instance.GetComponent<OdinAgent>()?.Yielding != true;
            }
        }
    }
}
