/*
 * Runs a host-side boss encounter: one Balrog actor and per-player image actors, each recognised
 * by identity keys stamped on its network record. In quest mode the host polls Prepare until the
 * actor is born in stage 0 at the bridge start; Tick calls Trigger when a player nears the bridge,
 * and Drive walks the actor into stage 2 combat. AttachRiftCheckpoint instead binds an existing
 * actor, which ActivateRiftCheckpoint moves straight to stage 2. In combat ConstrainHealth opens
 * image phases, TickMirror readies one image per call, image deaths lower the ward, and a proven
 * death marks defeat. Fail only records state; Retire removes actors step by step.
 */
using System;
using System.Collections.Generic;
using Beyond.Core;
using Beyond.Plugin.Integration;
using Beyond.Plugin.World;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Beyond.Plugin.Runtime
{
    internal sealed partial class QuestBalrogDirector : IDisposable
    {
        /// <summary>
        /// Record keys stamped on the original and on every image. QuestKey holds the encounter's
        /// content hash, and the identity checks compare it again later.
        /// </summary>
        internal const string QuestKey = "mellarel.beyond.quest.balrog";
        /// <summary>
        /// Stage values used in this class: 0 staged and waiting, 1 walking the bridge, 2 in
        /// combat, and 3 for an image that is born but not yet ready.
        /// </summary>
        internal const string StageKey = "mellarel.beyond.quest.balrog.stage";
        /// <summary>
        /// Set to true on a record once the host has seen that actor's actual native death. The
        /// liveness checks then treat the record as dead, not as alive.
        /// </summary>
        internal const string NativeDeathKey = "mellarel.beyond.quest.balrog.native-death";
        private readonly string _run;
        private readonly int _slot;
        /// <summary>
        /// Managed thread id captured in the constructor. MainThread compares against it, so host
        /// work must run on the thread that built the director.
        /// </summary>
        private readonly int _thread;
        /// <summary>
        /// World UID captured at construction. Current stops being true if a different world is
        /// loaded, which turns every gated entry point into a no-op.
        /// </summary>
        private readonly long _world;
        private readonly RiftNativeScene _scene;
        private readonly QuestBalrogPlan _plan;
        private readonly CreaturePower _t10;
        private readonly CreaturePower _floor15;
        private readonly Action<string> _log;
        /// <summary>
        /// Supplies the live fighter roster. It is read three times: at the party health commit in
        /// Trigger, at each image phase freeze in ConstrainHealth, and at defeat in MarkDefeated.
        /// </summary>
        private readonly Func<IReadOnlyList<(long Peer, Vector3 Position)>> _currentFighters;
        private readonly Action<long, string> _requestMirrorWeapon;
        private readonly PovAdapter _pov = new PovAdapter();
        /// <summary>
        /// Peers present at the last Tick. It gates targeting and walking, and Fail, Retire and
        /// Dispose clear it so the actors stop acting at once.
        /// </summary>
        private readonly HashSet<long> _eligible = new HashSet<long>();
        /// <summary>
        /// Filled once in MarkDefeated with the fighters present at defeat, up to 16 of them. It
        /// stays empty if that snapshot fails.
        /// </summary>
        private readonly HashSet<long> _victoryEligible = new HashSet<long>();
        /// <summary>
        /// Shared buffer for the capsule overlap tests. Callers read only whether the hit count is
        /// zero, so eight slots are enough.
        /// </summary>
        private readonly Collider[] _hits = new Collider[8];
        private GameObject _instance;
        /// <summary>
        /// Network id of the original. It stays default until Birth or AttachRiftCheckpoint sets
        /// it, and lookups treat default as "no actor".
        /// </summary>
        private ZDOID _id;
        /// <summary>
        /// Current and previous owner of the original. ReportDeath accepts either one, so a death
        /// sent by the owner just before a handoff still counts.
        /// </summary>
        private long _authority;
        private long _previousAuthority;
        private bool _combatStarted;
        private IReadOnlyList<long> _healthParticipants;
        private bool _healthCommitAttempted;
        /// <summary>
        /// True only inside Trigger's commit block. AllowsPartyHealthCommit requires it, so the
        /// party health commit is admitted only during that window.
        /// </summary>
        private bool _healthCommitting;
        private bool _allocated;
        private bool _retiring;
        private bool _disposed;
        /// <summary>
        /// Drive's next target index into WalkZ. It starts at 1, so WalkZ[0] is never used as a
        /// walking target.
        /// </summary>
        private int _waypoint = 1;
        /// <summary>
        /// Closest horizontal distance to the current waypoint, paired with _lastProgressAt for
        /// Drive's 30-second stall check. Both reset on waypoint arrival and on rebinding.
        /// </summary>
        private float _bestDistance = float.MaxValue;
        private double _lastProgressAt;
        /// <summary>
        /// Grace deadline for a missing or dead original without death proof. Zero means no
        /// deadline is running.
        /// </summary>
        private double _missingUntil;
        private bool _prepared;
        private bool _stopped;
        /// <summary>
        /// Progress counters for Prepare's steps. _warm counts bridge waypoints poked and _probe
        /// counts clearance probes taken. The timestamps that follow throttle the warm-up and
        /// Drive's clearance checks.
        /// </summary>
        private int _warm;
        private int _probe;
        private double _nextWarm;
        private double _nextCheck;
        /// <summary>
        /// True for a character only after defeat, and only if that character was in the roster
        /// snapshot taken at defeat.
        /// </summary>
        internal bool EarnedVictory(long character) => Defeated && _victoryEligible.Contains(character);
        /// <summary>
        /// Shares the XP pool by the character's rank among the victory-eligible ids, counted in
        /// ascending order. For example, with eligible {5, 9, 12}, character 9 has lower = 1 and
        /// gets XpShare(3, 1). A non-eligible character gets 0.
        /// </summary>
        internal int VictoryXp(long character)
        {
            if (!EarnedVictory(character)) return 0;
            int lower = 0;
            foreach (var candidate in _victoryEligible) if (candidate < character) lower++;
            return QuestBalrogRewards.XpShare(_victoryEligible.Count, lower);
        }
        /// <summary>
        /// Admits the party health commit only for the loaded original while Trigger's commit
        /// window is open. Before that point the actor must be prepared and not started, owned
        /// here, still in stage 0, and accepted by CanCommitParty.
        /// </summary>
        internal bool AllowsPartyHealthCommit(Character body)
        {
            MainThread();
            if (!Current || _stopped || Failed || _retiring || !_prepared || Started ||
                !_healthCommitting || _healthParticipants == null || body == null ||
                (object)body.gameObject != (object)_instance) return false;
            var view = body.GetComponent<ZNetView>();
            return view != null && view.IsValid() && view.IsOwner() && MatchesActor(view.GetZDO()) &&
                view.GetZDO().GetInt(StageKey, -1) == 0 &&
                QuestBalrogLoadedHealth.CanCommitParty(body);
        }
        internal bool Started { get; private set; }
        internal bool Failed { get; private set; }
        internal bool Defeated { get; private set; }
        /// <summary>
        /// A checkpoint's encounter hash replaces the plan's hash, so every identity stamp and
        /// comparison uses the checkpoint value in that mode.
        /// </summary>
        internal string ContentHash => _rift?.Hash ?? _plan.ContentHash;
        internal bool PreparationReady => _prepared && !Failed;
        /// <summary>
        /// Reports the first unfinished Prepare step, in the same order Prepare performs them, with
        /// a counter where one exists. It returns an empty string once preparation is complete.
        /// Failure is checked first, so a failed director never shows progress.
        /// </summary>
        internal string PreparationStatus
        {
            get
            {
                if (Failed) return L.Text("The mine encounter could not be prepared. Return and begin a new expedition.");
                if (_prepared) return "";
                if (!RiftCreatures.QuestBalrogReady) return L.Text("Preparing the Balrog and its images.");
                if (_warm < QuestBalrogPlan.WalkZ.Count)
                    return L.Format("Warming the Balrog's bridge route ({0}/{1}).",
                        _warm, QuestBalrogPlan.WalkZ.Count);
                // Probes are numbered 0 to 25, which makes 26 in all, and the display total
                // matches that count.
                if (_probe <= 25) return L.Format("Checking bridge clearance ({0}/{1}).", _probe, 26);
                if (_mirrorPrepared == 0) return L.Text("Checking the Balrog's native bridge path.");
                if (_mirrorPrepared < _mirrorPoints.Length)
                    return L.Format("Preparing image positions ({0}/{1}).",
                        _mirrorPrepared, _mirrorPoints.Length);
                return L.Text("Preparing the Balrog.");
            }
        }
        internal QuestBalrogDirector(string run, int slot, string layoutHash, RiftNativeScene scene,
            CreaturePower t10, CreaturePower floor15, Func<IReadOnlyList<(long Peer, Vector3 Position)>> currentFighters,
            Action<string> log = null, Action<long, string> requestMirrorWeapon = null)
        {
            // Run must be a 32-hex-digit GUID in "N" format and slot must be 0 to 3. Both power
            // profiles must have balance rule 1 and a finite health in (0, 10000].
            if (!Guid.TryParseExact(run, "N", out _) || slot < 0 || slot >= 4 ||
                t10.BalanceRule != 1 || floor15.BalanceRule != 1 ||
                !PowerValid(t10) || !PowerValid(floor15))
                throw new ArgumentException("Quest Balrog requires exact host/run and current T10 combat profiles.");
            // Only a loaded server world may build a director. Its world UID is kept for the
            // Current check.
            if (ZNet.instance?.GetWorld() == null || !ZNet.instance.IsServer())
                throw new InvalidOperationException("Only the current host prepares the quest Balrog.");
            _run = run;
            _slot = slot;
            _scene = scene;
            _plan = new QuestBalrogPlan(layoutHash);
            _t10 = t10;
            _floor15 = floor15;
            _log = log;
            // The fighter roster is mandatory because Trigger, ConstrainHealth and MarkDefeated
            // all call it. The log and weapon callbacks are optional and are invoked with ?. so
            // they may be null.
            _currentFighters = currentFighters ?? throw new ArgumentNullException(nameof(currentFighters));
            _requestMirrorWeapon = requestMirrorWeapon;
            _world = ZNet.instance.GetWorldUID();
            _thread = System.Threading.Thread.CurrentThread.ManagedThreadId;
        }

        private static bool PowerValid(CreaturePower power)
            => float.IsFinite(power.Health) && power.Health > 0f && power.Health <= 10000f;
        /// <summary>
        /// Gate used by nearly every entry point. It requires that the director is not disposed,
        /// that the same server world is still loaded, and that the scene and record manager both
        /// exist.
        /// </summary>
        private bool Current => !_disposed && ZNet.instance?.GetWorld() != null && ZNet.instance.IsServer() &&
            ZNet.instance.GetWorldUID() == _world && ZNetScene.instance != null && ZDOMan.instance != null;
        private void MainThread()
        {
            if (System.Threading.Thread.CurrentThread.ManagedThreadId != _thread)
                throw new InvalidOperationException("Balrog native work requires the host main thread.");
        }
        /// <summary>
        /// Bridge point on room 0's centre line (x = 0, height 0) at distance z. Walk waypoints,
        /// probes and the trigger all use it.
        /// </summary>
        private Vector3 Point(float z) => _scene.ActorPoint(0, 0f, 0f, z);
        internal bool AllowsFreshConfiguration(Character body)
            => AllowsFreshConfiguration(body, false);
        internal bool AllowsFreshHealthPublication(Character body)
            => AllowsFreshConfiguration(body, true);
        /// <summary>
        /// Health target published for a freshly staged body. An image gets the shared per-image
        /// target; the original gets the remembered checkpoint maximum, or otherwise the value
        /// BeyondDifficulty.Maximum gives for the record. It throws unless the strict publication
        /// check passes.
        /// </summary>
        internal float FreshHealthMaximum(Character body)
        {
            if (!AllowsFreshHealthPublication(body))
                throw new InvalidOperationException("Quest health target requires its exact untouched staged birth.");
            ZDO data = body.GetComponent<ZNetView>().GetZDO();
            if (!MatchesActor(data)) return _imageTargetHealth;
            if (_rift != null) return _rift.OriginalMaximum;
            return BeyondDifficulty.Maximum(data, 20000000f);
        }
        /// <summary>
        /// Shared admission check with two modes. Configuration mode needs birth health not yet
        /// handled, no pending fresh health, and full health. Publication mode needs birth health
        /// handled, still settling, and no native death. Both modes need level 1, the rules string,
        /// no rift death, and finite positive health no higher than the maximum.
        /// </summary>
        private bool AllowsFreshConfiguration(Character body, bool pendingHealth)
        {
            MainThread();
            if (!Current || _stopped || Failed || _retiring || body == null || body.IsPlayer() || body.IsDead()) return false;
            var view = body.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || !view.IsOwner()) return false;
            var data = view.GetZDO();
            float maximum = body.GetMaxHealth();
            float health = body.GetHealth();
            if ((pendingHealth
                    ? !data.GetBool("mellarel.beyond.birthHealthHandled") ||
                      !FreshSpawnHealth.IsSettling(data)
                    : data.GetBool("mellarel.beyond.birthHealthHandled") ||
                      data.GetBool("mellarel.beyond.freshHealthPending")) ||
                data.GetBool("mellarel.beyond.rift.death") ||
                pendingHealth && data.GetBool(NativeDeathKey) ||
                data.GetString(MirrorRulesKey, "") != "last-ember-balrog-3-player-images" ||
                body.GetLevel() != 1 || data.GetInt(ZDOVars.s_level, 1) != 1 ||
                !float.IsFinite(maximum) || maximum <= 0f ||
                !float.IsFinite(health) || health <= 0f || health > maximum ||
                !pendingHealth && health != maximum) return false;
            // The original qualifies only before preparation and start, as the same loaded object,
            // in stage 0, and not flagged as an image.
            if (MatchesActor(data))
                return !_prepared && !Started && (object)body.gameObject == (object)_instance &&
                    data.GetInt(StageKey, -1) == 0 && !data.GetBool(MirrorKey);
            // An image qualifies only while stage 3 is recorded on it. Together with Ready being
            // false, that confines reconfiguration to images that have not yet been declared
            // ready.
            if (!MatchesMirror(data) || data.GetInt(StageKey, -1) != 3) return false;
            // The stored actor slot maps back to a 1-based image index; subtracting 1 gives the
            // list position. MatchesMirror has already confirmed the index is in range.
            var image = _images[ImageIndex(data.GetInt("mellarel.beyond.rift.actor", -1)) - 1];
            return !image.Ready && !image.Retiring && (object)body.gameObject == (object)image.Instance &&
                _mirrorPhase.Shielded;
        }

        /// <summary>
        /// Incremental preparation: each call does at most one step and returns false until the
        /// actor exists, so the host polls it. The steps run in order: bridge warm-up, 26 clearance
        /// probes, a path proof, image points, then birth. A probe without support throws instead
        /// of retrying.
        /// </summary>
        internal bool Prepare()
        {
            MainThread();
            if (!Current || _stopped || Failed || !_scene.Ready || Pathfinding.instance == null) return false;
            if (!_pov.CanStart) throw new InvalidOperationException("Enable Path of Valheiman difficulty before preparing the Balrog.");
            // Wave enemies may be created by another route while the prefab
            // catalogue is closed, so the frozen visual is checked without
            // assuming native creation order.
            QuestBalrogArmour.Prepare();
            // Use the existing native wave creature factory and its shared
            // loading window.  No wave, score, reward, or completion callback is
            // involved in the quest encounter.
            if (!RiftCreatures.PrepareQuestBalrogStep()) return false;
            // The shared creature step above still runs on every call, even after preparation has
            // finished.
            if (_prepared) return true;
            var prefab = EnemyPrefabRegistry.Require("Beyond_Balrog");
            // Path agent type of the Balrog prefab, used both for the area warm-up and for the
            // HavePath proof.
            var agent = ((BaseAI)prefab.GetComponent<MonsterAI>()).m_pathAgentType;
            // One waypoint is poked per call, and at most once every 0.05 s of unscaled time, so N
            // waypoints take at least N calls.
            if (_warm < QuestBalrogPlan.WalkZ.Count)
            {
                if (Time.unscaledTimeAsDouble < _nextWarm) return false;
                PokeArea(Pathfinding.instance, Point(QuestBalrogPlan.WalkZ[_warm]), agent);
                _warm++;
                _nextWarm = Time.unscaledTimeAsDouble + 0.05;
                return false;
            }
            if (_probe <= 25)
            {
                // Probes walk back from z = 76 in 1-unit steps: probe 0 checks z = 76 and probe 25
                // checks z = 51. Each step must pass both the plan's support table and the
                // physical capsule test.
                float z = 76f - _probe;
                if (!QuestBalrogPlan.Supported(0f, z) ||
                    !SupportedBody(Point(z), out _))
                    throw new InvalidOperationException("The Balrog's complete bridge capsule lacks native floor/headroom at z=" + z + ".");
                _probe++;
                return false;
            }
            // The completed warm-up plus this zero-movement path proof is the
            // admission gate.  A missing path suppresses admission and never
            // teleports, repeats an old attempt, or interrupts other creatures.
            if (!Pathfinding.instance.HavePath(Point(76f), Point(51f), agent))
                return false;
            if (!PrepareMirrorPoints(agent)) return false;

            // _allocated is set before Birth, so a throwing Birth is not retried. Failed is
            // recorded and the exception goes on to the caller.
            if (!_allocated)
            {
                if (!SupportedBody(Point(76f), out var start)) return false;
                _allocated = true;
                try { Birth(prefab, start); } catch { Failed = true; throw; }
            }
            _prepared = true;
            return true;
        }
        /// <summary>
        /// Instantiates the quest's single Balrog at the bridge start and stamps the identity
        /// MatchesActor reads back, in stage 0 with its ward down and its two-phase image rules and
        /// shared XP pool. It is bound to this director before its fresh quest configuration
        /// (native level 1, no modifiers, T10 power) and its health publication.
        /// </summary>
        private void Birth(GameObject prefab, Vector3 start)
        {
            // Spawns at the grounded start point with room 0's rotation, so the actor faces along
            // the bridge.
            _instance = UnityEngine.Object.Instantiate(prefab, start, _scene.RoomRotation(0));
            var view = _instance.GetComponent<ZNetView>();
            // A spawn without a valid network record cannot be tracked, so it is destroyed at once
            // and the failure is thrown.
            if (view == null || !view.IsValid())
            {
                UnityEngine.Object.Destroy(_instance);
                _instance = null;
                throw new InvalidOperationException("Quest Balrog allocation has no native network record.");
            }
            var data = view.GetZDO();
            // The record id and first owner become the identity baseline that ResolveOriginal,
            // ReportDeath and Retire compare against.
            _id = data.m_uid;
            _authority = data.GetOwner();
            data.Set("mellarel.beyond.run", _run);
            data.Set("mellarel.beyond.rift.run", _run);
            // OriginalActor is 0 here, because _rift is null in quest mode; IsExactActor also
            // requires slot 0.
            data.Set("mellarel.beyond.rift.actor", OriginalActor);
            data.Set("mellarel.beyond.rift.slot", _slot);
            data.Set("mellarel.beyond.rift.hash", ContentHash);
            data.Set(QuestKey, ContentHash);
            data.Set(StageKey, 0);
            data.Set(MirrorRulesKey, "last-ember-balrog-3-player-images");
            data.Set(WardKey, false);
            data.Set(MirrorBrokenKey, false);
            data.Set(MirrorKey, false);
            data.Set(PhaseCountKey, QuestBalrogRewards.MirrorPhases);
            data.Set(RewardPoolKey, QuestBalrogRewards.XpPool);
            data.Set(RiftXpBridge.Floor15BaselineKey, _floor15.Health);
            data.Set("mellarel.beyond.home", start);
            data.Set("mellarel.beyond.balrog.initialized", true);
            data.Set("mellarel.beyond.balrog.home", start);
            data.Set("mellarel.beyond.balrog.cooldown", BalrogAgent.Ticks(BalrogAgent.Now + 2d));
            QuestBalrogLoadedHealth.MarkFreshPartyBudget(data);
            var control = _instance.GetComponent<QuestBalrogControl>() ??
                throw new InvalidOperationException("Native Balrog phase control is not prepared.");
            // The phase control is bound to this director before spawn configuration runs on the
            // body.
            control.Director = this;
            var body = _instance.GetComponent<Character>();
            _pov.ConfigureSpawn(body, 1, 0, _t10, RiftTierProgression.LootFloor(10, 1),
                initializeRiftHealth: true, riftBoss: true, earlyRift: false, questBalrogBirth: true);
            PovSpawnHealth.InitializeQuestBalrog(body, HealthLayoutHash);
            _log?.Invoke("Quest Balrog allocated: run=" + _run + ", id=" + _id + ", maximum=" + body.GetMaxHealth() +
                "; stage 0 at the bridge start, shield down.");
        }

        /// <summary>
        /// Re-reads the original just before admission. It returns true only for an untouched,
        /// persistent, living stage-0 actor with no death flags. Any other state, including one
        /// already started, counts as failure, so a false result here is final.
        /// </summary>
        internal bool VerifyPreparedAdmission()
        {
            MainThread();
            if (!Current || _stopped || !PreparationReady) return false;
            var data = _id == default ? null : ZDOMan.instance.GetZDO(_id);
            // Reads current health, falls back to maximum health, and otherwise uses NaN so the
            // finiteness test rejects the record.
            float health = data == null ? float.NaN : data.GetFloat(ZDOVars.s_health,
                data.GetFloat(ZDOVars.s_maxHealth, float.NaN));
            if (!Started && !Defeated && !_retiring && data != null && MatchesActor(data) &&
                data.Persistent && data.GetInt(StageKey, -1) == 0 && float.IsFinite(health) &&
                health > 0f && !data.GetBool("mellarel.beyond.rift.death") &&
                !data.GetBool(NativeDeathKey)) return true;
            Fail("staged actor changed before admission");
            return false;
        }
        /// <summary>
        /// Balrog-sized body: radius 1.35 and height 6.4.
        /// </summary>
        private bool SupportedBody(Vector3 requested, out Vector3 point)
            => SupportedBody(requested, 1.35f, 6.4f, out point);
        // Mirrors retain their prefab's ordinary body radius.
        private bool SupportedBody(Vector3 requested, float radius, float height, out Vector3 point)
        {
            point = default;
            int layers = LayerMask.GetMask(
                "static_solid");
            for (int i = 0; i < 9; i++)
            {
                float angle = (i - 1) * Mathf.PI / 4f;
                Vector3 offset = i == 0 ? Vector3.zero :
                    new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius;
                if (!Physics.Raycast(requested + offset + Vector3.up * 1.5f, Vector3.down,
                        out RaycastHit hit, 3f, layers, QueryTriggerInteraction.Ignore) ||
                    Mathf.Abs(hit.point.y - requested.y) > 0.4f || hit.normal.y < 0.8f) return false;
                if (i == 0) point = hit.point + Vector3.up * 0.08f;
            }
            // The body capsule must overlap nothing solid. For the Balrog its sphere centres sit
            // 1.38 and 5.05 above the point, so with radius 1.35 it spans from 0.03 to 6.4.
            return Physics.OverlapCapsuleNonAlloc(point + Vector3.up * (radius + 0.03f),
                point + Vector3.up * (height - radius), radius, _hits, layers, QueryTriggerInteraction.Ignore) == 0;
        }
        /// <summary>
        /// Commits party health once and starts the walk. The attempt flag is set before the try,
        /// so a failed commit is never retried. Started and stage 1 are set only after a successful
        /// commit; on an exception the director fails and the stage stays 0.
        /// </summary>
        internal void Trigger()
        {
            MainThread();
            if (!_prepared || !Current || _stopped || Failed || Defeated || Started) return;
            if (!ResolveOriginal(out var view)) return;
            if (_healthCommitAttempted) return;
            _healthCommitAttempted = true;
            try
            {
                var participants = new List<long>();
                foreach (var fighter in _currentFighters()) participants.Add(fighter.Peer);
                // The participant list is frozen here so the health maximum cannot change as
                // fighters come and go later.
                _healthParticipants = QuestBalrogPlan.FreezeParticipants(participants);
                _healthCommitting = true;
                PovSpawnHealth.CommitQuestBalrogParty(_instance.GetComponent<Character>(),
                    _healthParticipants.Count);
                _log?.Invoke("Quest Balrog party health committed: run=" + _run +
                    "; participants=" + _healthParticipants.Count +
                    "; maximum=" + QuestBalrogPlan.PartyMaximumHealth(_healthParticipants.Count) +
                    "; frozen before bridge approach.");
            }
            catch (Exception exception)
            {
                Fail("party health commit unavailable: " + exception.GetBaseException().Message);
                return;
            }
            finally { _healthCommitting = false; }
            Started = true;
            _lastProgressAt = Time.unscaledTimeAsDouble;
            view.GetZDO().Set(StageKey, 1);
        }

        /// <summary>
        /// Per-frame host step. It rebuilds the eligible peers, resolves the original, and takes
        /// ownership if another peer holds it, skipping the rest of this tick. It then retires
        /// finished images, triggers when any player is within 9 units (81 squared) of the z = 27
        /// bridge point, and runs one image step.
        /// </summary>
        internal void Tick(IReadOnlyList<(long Peer, Vector3 Position)> players)
        {
            MainThread();
            if (!Current || _stopped || Failed || Defeated || !_prepared) return;
            _eligible.Clear();
            foreach (var player in players) _eligible.Add(player.Peer);
            if (!ResolveOriginal(out var view)) return;
            if (!view.IsOwner()) { view.ClaimOwnership(); return; }
            RetireCompletedRiftImages();
            if (!Started)
                foreach (var player in players)
                    if ((player.Position - _scene.ActorPoint(0, 0f, 0f, 27f)).sqrMagnitude <= 81f)
                    { Trigger(); break; }
            TickMirror();
        }

        /// <summary>
        /// Returns the loaded original's view only when the record exists, keeps its identity, is
        /// alive and is in the expected stage. The expected stage is 0 before start, 1 while
        /// walking and 2 in combat. A missing or dead record starts the 5-second grace period; an
        /// identity or stage mismatch fails immediately.
        /// </summary>
        private bool ResolveOriginal(out ZNetView view)
        {
            view = null;
            var data = _id == default ? null : ZDOMan.instance.GetZDO(_id);
            if (data == null) { AwaitNativeDeathProof(); return false; }
            if (!MatchesActor(data) || !data.Persistent) { Fail("allocated actor identity changed"); return false; }
            ObserveAuthority(data);
            float health = data.GetFloat(ZDOVars.s_health, data.GetFloat(ZDOVars.s_maxHealth, float.NaN));
            if (!float.IsFinite(health) || health <= 0f || data.GetBool("mellarel.beyond.rift.death") || data.GetBool(NativeDeathKey))
            { AwaitNativeDeathProof(); return false; }
            int stage = data.GetInt(StageKey, -1);
            if (stage != (Started ? (_combatStarted ? 2 : 1) : 0))
            { Fail("allocated actor stage changed"); return false; }
            _missingUntil = 0d;
            var candidate = ZNetScene.instance.FindInstance(_id);
            // The record is present but its object is unloaded. The reference is dropped without
            // failing, and a later tick rebinds it.
            if (candidate == null) { _instance = null; return false; }
            var candidateView = candidate.GetComponent<ZNetView>();
            var control = candidate.GetComponent<QuestBalrogControl>();
            if (candidateView == null || !candidateView.IsValid() || candidateView.GetZDO().m_uid != _id ||
                !MatchesActor(candidateView.GetZDO()) || control == null || (control.Director != null && control.Director != this))
            { Fail("loaded actor does not match its reserved record"); return false; }
            // A reloaded object or a detached control is rebound to the same record. The stall
            // timer restarts so time spent unloaded is not counted as lost progress.
            if (!ReferenceEquals(_instance, candidate) || !ReferenceEquals(control.Director, this))
            {
                _instance = candidate;
                control.Director = this;
                _lastProgressAt = Time.unscaledTimeAsDouble;
                _bestDistance = float.MaxValue;
                _log?.Invoke("Quest Balrog native component rebound: run=" + _run + ", id=" + _id +
                    ", stage=" + stage + "; same persistent actor, no replacement or death credit.");
            }
            view = candidateView;
            return true;
        }

        /// <summary>
        /// The original may target only players seen at the last Tick, and only once its record is
        /// in combat stage 2.
        /// </summary>
        internal bool AllowsTarget(BalrogAgent agent, Player player)
            => Current && !_stopped && !Failed && !Defeated && Started &&
               _eligible.Contains(player.GetPlayerID()) && MatchesCombatActor(agent.Data) &&
               agent.Data.GetInt(StageKey, 0) == 2;

        // Returns true when this director owns the unchanged native BaseAI tick.
        internal bool Drive(BalrogAgent agent, float dt)
        {
            // Returning true means this director has handled the tick, here by stopping the agent,
            // whenever the director is inactive, the actor does not match, or this peer lacks
            // authority.
            if (!Current || _stopped || Failed || Defeated || !MatchesCombatActor(agent.Data) || !agent.Authority)
            { agent.QuestStop(); return true; }
            int stage = agent.Data.GetInt(StageKey, 0);
            // In combat the native AI runs unchanged.
            if (stage == 2) return false;
            // Outside the walk, or with no eligible players present, the agent stands still
            // instead of walking.
            if (stage != 1 || _eligible.Count == 0)
            { agent.QuestStop(); return true; }
            var target = Point(QuestBalrogPlan.WalkZ[_waypoint]);
            var toward = target - agent.transform.position;
            toward.y = 0f;
            float distance = toward.magnitude;
            // Arrival is within 0.55 horizontal units. Reaching the last waypoint ends the walk
            // and switches the record to combat stage 2; any other arrival resets the progress
            // tracking for the next waypoint.
            if (distance < 0.55f)
            {
                if (++_waypoint == QuestBalrogPlan.WalkZ.Count)
                {
                    agent.QuestStop();
                    _combatStarted = true;
                    agent.Data.Set(StageKey, 2);
                    return true;
                }
                _bestDistance = float.MaxValue;
                _lastProgressAt = Time.unscaledTimeAsDouble;
                return true;
            }
            // Progress must beat the best distance by more than 0.15. For example, with best 4.0 a
            // distance of 3.9 is not progress but 3.8 is. If 30 s pass without progress, the
            // director fails.
            if (distance < _bestDistance - 0.15f) { _bestDistance = distance; _lastProgressAt = Time.unscaledTimeAsDouble; }
            if (Time.unscaledTimeAsDouble - _lastProgressAt > 30d)
            {
                Fail("native bridge walk stopped making progress");
                agent.QuestStop();
                return true;
            }
            // Re-checks the Balrog's ground and headroom at most every 0.25 s while walking.
            if (Time.unscaledTimeAsDouble >= _nextCheck)
            {
                _nextCheck = Time.unscaledTimeAsDouble + 0.25;
                if (!SupportedBody(agent.transform.position, out _))
                {
                    Fail("native bridge body lost supported clearance");
                    agent.QuestStop();
                    return true;
                }
            }
            agent.QuestMove(dt, target);
            return true;
        }

        /// <summary>
        /// Static identity check for a record without a director. It requires the Balrog prefab, a
        /// matching run and slot, actor slot 0 and RiftCreatures ownership. The stored quest hash
        /// may be any of the plan's three hashes, and the rift hash must equal it. An invalid
        /// layout hash returns false instead of throwing.
        /// </summary>
        internal static bool IsExactActor(ZDO actor, string run, int slot, string layoutHash)
        {
            if (actor == null || !actor.IsValid() || !Guid.TryParseExact(run, "N", out _) || slot < 0 || slot >= 4 ||
                actor.GetPrefab() != "Beyond_Balrog".GetStableHashCode() ||
                actor.GetString("mellarel.beyond.run", "") != run || actor.GetString("mellarel.beyond.rift.run", "") != run ||
                actor.GetInt("mellarel.beyond.rift.actor", -1) != 0 || actor.GetInt("mellarel.beyond.rift.slot", -1) != slot ||
                !RiftCreatures.Owned(actor)) return false;
            QuestBalrogPlan plan;
            try { plan = new QuestBalrogPlan(layoutHash); }
            catch (ArgumentException) { return false; }
            string hash = actor.GetString(QuestKey, "");
            if (hash != plan.ContentHash && hash != plan.PreviousMirrorContentHash && hash != plan.LegacyContentHash) return false;
            return actor.GetString("mellarel.beyond.rift.hash", "") == hash;
        }
        /// <summary>
        /// Instance identity check: it is false before allocation and once retirement has begun.
        /// The phase count is compared only in checkpoint mode.
        /// </summary>
        internal bool MatchesActor(ZDO actor) => _allocated && !_retiring && actor != null && actor.IsValid() && actor.m_uid == _id &&
            actor.GetPrefab() == "Beyond_Balrog".GetStableHashCode() && actor.GetString("mellarel.beyond.run", "") == _run &&
            actor.GetString("mellarel.beyond.rift.run", "") == _run &&
            actor.GetInt("mellarel.beyond.rift.actor", -1) == OriginalActor &&
            actor.GetInt("mellarel.beyond.rift.slot", -1) == _slot && actor.GetString(QuestKey, "") == ContentHash &&
            actor.GetString("mellarel.beyond.rift.hash", "") == ContentHash &&
            (_rift == null || actor.GetInt(PhaseCountKey, 0) == _rift.Phases);

        // Runs from Character.OnDeath before native hold/drop cleanup.  Mirror
        // deaths are reported by their own singleton route, never as originals.
        internal void NativeDeath(Character body)
        {
            MainThread();
            // Image deaths come first and go to their own handler, which applies its own gates
            // before any of the original's gates here.
            var mirrorView = body.GetComponent<ZNetView>();
            if (mirrorView != null && mirrorView.IsValid() && MatchesMirror(mirrorView.GetZDO()))
            {
                NativeMirrorDeath(body);
                return;
            }
            if (!Current || _stopped || Failed || Defeated || !Started) return;
            var view = body.GetComponent<ZNetView>();
            // The original's death counts only after every image phase is complete, in stage 2, on
            // the owned loaded object, with health at or below zero.
            if (view == null || !view.IsValid() || !view.IsOwner() || !_mirrorPhase.Complete ||
                !MatchesActor(view.GetZDO()) ||
                view.GetZDO().GetInt(StageKey, 0) != 2 || body.GetHealth() > 0f ||
                !ReferenceEquals(body.gameObject, _instance)) return;
            ObserveAuthority(view.GetZDO());
            // The death key is written before MarkDefeated so the record itself shows the native
            // death proof.
            view.GetZDO().Set(NativeDeathKey, true);
            MarkDefeated();
            _log?.Invoke("Quest Balrog actual native death: run=" + _run + ", id=" + _id +
                "; forge may unlock for eligible living participants.");
            BeyondPlugin.Instance?.RiftWalk?.ReportActorDeath(view.GetZDO());
        }
        /// <summary>
        /// Confirms a death report for the exact original only after defeat has been recorded.
        /// </summary>
        internal bool ReportDeath(ZDO actor) => Defeated && MatchesActor(actor);
        /// <summary>
        /// Keeps only one previous owner; a further change replaces it.
        /// </summary>
        private void ObserveAuthority(ZDO actor)
        {
            long owner = actor.GetOwner();
            if (owner == _authority) return;
            _previousAuthority = _authority;
            _authority = owner;
        }
        /// <summary>
        /// The first call starts a 5-second deadline, and later calls fail once it has passed.
        /// ResolveOriginal resets the deadline to zero whenever the record looks healthy again.
        /// </summary>
        private void AwaitNativeDeathProof()
        {
            if (_missingUntil == 0d) _missingUntil = Time.unscaledTimeAsDouble + 5d;
            if (Time.unscaledTimeAsDouble >= _missingUntil)
                Fail("allocated actor disappeared without authenticated native death");
        }
        /// <summary>
        /// Remote death report. Indices 1 to 32 go to the image path; in checkpoint mode ImageIndex
        /// maps slots 1001 to 1032 into that range.
        /// </summary>
        internal bool ReportDeath(long peer, int actor, long user, uint serial, bool nativeDeathProof)
        {
            MainThread();
            int mirrorIndex = ImageIndex(actor);
            if (mirrorIndex >= 1 && mirrorIndex <= 32)
                return ReportMirrorDeath(peer, mirrorIndex, user, serial, nativeDeathProof);
            // The original is accepted only with native proof, after combat started and all phases
            // completed, and only when both parts of the id match.
            if (!Current || _stopped || Failed || !Started || !_combatStarted || !_allocated || _retiring ||
                !nativeDeathProof || !_mirrorPhase.Complete || actor != OriginalActor || user != _id.UserID || serial != _id.ID) return false;
            var view = ZDOMan.instance.GetZDO(_id);
            // If the record is already gone, the identity check is skipped and the last observed
            // owners are used. For example, a report from peer A still counts after ownership
            // moved from A to B.
            if (view != null)
            {
                if (!MatchesActor(view)) return false;
                ObserveAuthority(view);
            }
            if (peer != _authority && peer != _previousAuthority) return false;
            MarkDefeated();
            return true;
        }
        /// <summary>
        /// Idempotent. It snapshots the fighters present at this moment, skipping peer 0 and
        /// stopping at 16. If the roster call throws, the set is cleared, so nobody earns victory
        /// while the defeat still stands.
        /// </summary>
        private void MarkDefeated()
        {
            if (Defeated) return;
            Defeated = true;
            try
            {
                foreach (var fighter in _currentFighters())
                    if (fighter.Peer != 0 && _victoryEligible.Count < 16)
                        _victoryEligible.Add(fighter.Peer);
            }
            catch (Exception exception)
            {
                _victoryEligible.Clear();
                _log?.Invoke("Quest Balrog personal victory proof unavailable: " +
                    exception.GetBaseException().Message);
            }
        }
        /// <summary>
        /// Only records failure and clears eligibility, so targeting and walking stop. No actor is
        /// destroyed here.
        /// </summary>
        private void Fail(string reason)
        {
            Failed = true;
            _eligible.Clear();
            _log?.Invoke("Quest Balrog stopped without victory: run=" + _run + ", reason=" + reason +
                "; exact actor and belongings retained.");
        }

        /// <summary>
        /// Stepwise cleanup meant to be called repeatedly. It returns true only when nothing is
        /// left to remove. Images go first, one per call. A dead original is kept while its object
        /// is loaded or lacks the rift death flag. Otherwise it is taken over, drops are disabled,
        /// it is destroyed, and false is returned, so the next call confirms it is gone.
        /// </summary>
        internal bool Retire()
        {
            MainThread();
            _stopped = true;
            _eligible.Clear();
            if (!Current) return false;
            if (!RetireMirror()) return false;
            if (!_allocated || _id == default) return true;
            var data = ZDOMan.instance.GetZDO(_id);
            if (data == null) return true;
            // A record whose identity no longer matches is kept and reported by throwing, not
            // removed.
            if (!IsExactActor(data, _run, _slot, HealthLayoutHash))
                throw new InvalidOperationException("Balrog cleanup identity changed; retained.");
            var instance = ZNetScene.instance.FindInstance(_id);
            if (data.GetFloat(ZDOVars.s_health, 1f) <= 0f &&
                (instance != null || !data.GetBool("mellarel.beyond.rift.death"))) return false;
            // Once _retiring is set, MatchesActor rejects the original, so no further combat logic
            // accepts it.
            _retiring = true;
            data.SetOwner(ZDOMan.GetSessionID());
            if (instance != null)
            {
                var drop = instance.GetComponent<CharacterDrop>();
                if (drop != null) drop.SetDropsEnabled(false);
                ZNetScene.instance.Destroy(instance);
            }
            else ZDOMan.instance.DestroyZDO(data);
            return false;
        }

        /// <summary>
        /// Detaches the director from the loaded original and images so their controls stop calling
        /// back. Nothing is destroyed.
        /// </summary>
        public void Dispose()
        {
            _disposed = true;
            _stopped = true;
            _eligible.Clear();
            if (_instance != null) _instance.GetComponent<QuestBalrogControl>().Director = null;
            DetachMirror();
        }

        internal const string RiftCheckpointKey = "mellarel.beyond.rift.uber-balrog";
        internal const string RiftMaximumKey = "mellarel.beyond.rift.uber-balrog.maximum";
        internal const string RiftTierKey = "mellarel.beyond.rift.uber-balrog.tier";
        private const string RiftSnapshotKey = "mellarel.beyond.rift.uber-balrog.snapshot";
        private const string RiftLayoutKey = "mellarel.beyond.rift.uber-balrog.layout";
        private const string RiftParentSlotKey = "mellarel.beyond.rift.uber-balrog.parent-slot";
        /// <summary>
        /// Checkpoint images use slots 1000 plus their index, so images 1 to 32 carry slots 1001 to
        /// 1032. ImageSlot and ImageIndex convert between the two, and both are identity mappings
        /// in quest mode.
        /// </summary>
        internal const int RiftImageSlotBase = 1000;
        /// <summary>
        /// Null in quest mode. When set, the director runs a Rift checkpoint encounter.
        /// </summary>
        private CheckpointContext _rift;

        internal bool IsRiftCheckpoint => _rift != null;
        internal float RiftReferenceMaximum => _rift?.ReferenceMaximum ?? 0f;
        private string HealthLayoutHash => _rift?.Layout.ContentHash ?? _plan.LayoutHash;
        /// <summary>
        /// Actor slot of the original: 0 in quest mode, or the planned encounter slot at a
        /// checkpoint.
        /// </summary>
        private int OriginalActor => _rift?.Actor ?? 0;
        private int ImageSlot(int index) => _rift == null
            ? index : RiftImageSlotBase + index;
        private int ImageIndex(int slot) => _rift == null
            ? slot : slot - RiftImageSlotBase;
        private string ImageIdentity(int index, long source) => EmpoweredUberBossRules.ImageIdentity(
            _run, ContentHash, _id.UserID, _id.ID, index, source);
        /// <summary>
        /// Journals a checkpoint event; it does nothing in quest mode. The payload gains a schema
        /// number (2 for two-phase encounters, 1 otherwise), the phase if missing, and the run,
        /// room, hashes, actor and boss id. A journal failure fails the director and rethrows, so
        /// the caller's later steps do not run.
        /// </summary>
        private void RiftEvent(string kind, object detail)
        {
            if (_rift == null) return;
            var payload = JObject.FromObject(detail);
            payload.Add("schema", _rift.Phases > 1 ? 2 : 1);
            if (_rift.Phases > 1 && !payload.ContainsKey("phase"))
                payload.Add("phase", _mirrorPhase.Phase);
            payload.Add("run", _run);
            payload.Add("room", _rift.Room);
            payload.Add("encounters", ContentHash);
            payload.Add("snapshot", _rift.Layout.Request.Empowered.ContentHash);
            payload.Add("actor", OriginalActor);
            payload.Add("bossUser", _id.UserID);
            payload.Add("bossId", _id.ID);
            try { _rift.Journal(kind, payload); }
            catch (Exception exception)
            {
                Fail("Rift phase journal unavailable: " + exception.GetBaseException().Message);
                throw;
            }
        }
        /// <summary>
        /// Describes one image for the journal: index, slot, source and identity, the phase in
        /// two-phase mode, the id once it is born, and optional native death or absence flags.
        /// </summary>
        private void RiftImageEvent(string kind, Image image, int index,
            bool nativeDeath = false, bool nativeAbsent = false)
        {
            if (_rift == null) return;
            var fields = new JObject
            {
                ["index"] = index,
                ["slot"] = ImageSlot(index),
                ["source"] = image.Source,
                ["identity"] = ImageIdentity(index, image.Source)
            };
            if (_rift.Phases > 1) fields.Add("phase", image.Phase);
            if (image.Id != default)
            {
                fields.Add("user", image.Id.UserID);
                fields.Add("id", (long)image.Id.ID);
            }
            if (nativeDeath) fields.Add("nativeDeath", true);
            if (nativeAbsent) fields.Add("nativeAbsent", true);
            RiftEvent(kind, fields);
        }
        /// <summary>
        /// Counts images whose record still exists with health above zero. A record without a
        /// health value counts as alive.
        /// </summary>
        internal int RiftLivingCount
        {
            get
            {
                int living = 0;
                foreach (var image in _images)
                    if (image.Id != default && ZDOMan.instance?.GetZDO(image.Id) is { } data &&
                        data.GetFloat(ZDOVars.s_health, 1f) > 0f) living++;
                return living;
            }
        }
        /// <summary>
        /// Image capacity to hold back. It is 16 before the first phase begins and between a broken
        /// non-final phase and the next one. Otherwise it is the current phase's images not yet
        /// allocated, and 0 once the checkpoint has ended.
        /// </summary>
        internal int RiftReservedImages
        {
            get
            {
                if (_rift == null || _stopped || Defeated || Failed) return 0;
                if (!_mirrorPhase.Begun || (_mirrorPhase.Broken && !_mirrorPhase.Complete))
                    return 16;
                return Math.Max(0, _mirrorPhase.Count - AllocatedImages);
            }
        }
        internal int RiftImageBirths
        {
            get
            {
                int births = 0;
                foreach (var image in _images) if (image.Id != default) births++;
                return births;
            }
        }
        internal void AllowRiftImageBirth(bool allowed)
        {
            if (_rift != null) _rift.BirthAllowed = allowed;
        }
        /// <summary>
        /// Counts allocated images in the current phase only, which are the last Count rows of the
        /// list. For example, with 7 rows and a phase of 3, indices 5 to 7 are checked.
        /// </summary>
        private int AllocatedImages
        {
            get
            {
                int allocated = 0;
                for (int index = _images.Count - _mirrorPhase.Count + 1;
                     index <= _images.Count; index++)
                    if (_mirrorPhase.IsAllocated(index)) allocated++;
                return allocated;
            }
        }
        /// <summary>
        /// True when every image ever born has been journaled as retired and its record is gone. An
        /// empty list is true.
        /// </summary>
        private bool RiftPriorImagesRetired
        {
            get
            {
                foreach (var image in _images)
                {
                    if (image.Id == default || !image.JournalRetired || ZDOMan.instance?.GetZDO(image.Id) != null)
                        return false;
                }
                return true;
            }
        }
        /// <summary>
        /// In a two-phase checkpoint, after a phase breaks, this removes that phase's images one
        /// per tick. When they are all gone it clears the deadline and lowers any ward raised while
        /// waiting. Otherwise a 12-second window runs before the director fails.
        /// </summary>
        private void RetireCompletedRiftImages()
        {
            if (_rift == null || _rift.Phases < 2 || !_mirrorPhase.Broken) return;
            RetireMirror();
            if (RiftPriorImagesRetired)
            {
                _rift.CleanupUntil = 0d;
                if (_rift.WaitingRetirement)
                {
                    var data = ZDOMan.instance.GetZDO(_id);
                    if (data == null || !MatchesActor(data))
                    { Fail("original missing after image retirement"); return; }
                    data.Set(WardKey, false);
                    _rift.WaitingRetirement = false;
                }
                return;
            }
            if (_rift.CleanupUntil == 0d) _rift.CleanupUntil = Time.unscaledTimeAsDouble + 12d;
            if (Time.unscaledTimeAsDouble >= _rift.CleanupUntil)
                Fail("completed Rift image retirement exceeded its bounded native cleanup window");
        }
        internal bool RiftChildrenSettled
        {
            get
            {
                if (_rift == null) return true;
                foreach (var image in _images)
                {
                    if (image.Id == default) continue;
                    var data = ZDOMan.instance?.GetZDO(image.Id);
                    // A destroyed native object is absent from both instance
                    // and ZDO lookup.
                    if (data != null) return false;
                }
                return true;
            }
        }
        /// <summary>
        /// Static check for checkpoint tags. Kind 1 needs checkpoint 9. Kind 2 needs tier 11 or 12
        /// and a checkpoint from 9 up to the bound that ends in 9, so 19 passes and 20 fails. Any
        /// other kind is rejected.
        /// </summary>
        internal static bool RiftCheckpointTagged(ZDO data)
        {
            if (data == null || !data.IsValid()) return false;
            int kind = data.GetInt(RiftCheckpointKey);
            long checkpoint = data.GetLong("mellarel.beyond.rift.checkpoint", -1L);
            if (kind == 1 ? checkpoint != 9L
                : kind == 2 ? (data.GetInt(RiftTierKey) is < 11 or > 12 ||
                    checkpoint < 9L ||
                    checkpoint > 2305843009213693950L ||
                    checkpoint % 10L != 9L)
                : true) return false;
            // The run ids must agree, all three hashes must be well-formed digests with the quest
            // hash equal to the rift hash, the slot must be 0 to 3, the epoch positive, and the
            // logical room must decode to this checkpoint on branch 0 or 1.
            if (!Guid.TryParseExact(data.GetString("mellarel.beyond.rift.run", ""), "N", out _) ||
                data.GetString("mellarel.beyond.rift.run", "") != data.GetString("mellarel.beyond.run", "") ||
                !RecreationCommit.Digest(data.GetString(RiftSnapshotKey, "")) ||
                !RecreationCommit.Digest(data.GetString(RiftLayoutKey, "")) ||
                !RecreationCommit.Digest(data.GetString("mellarel.beyond.rift.hash", "")) ||
                data.GetString("mellarel.beyond.rift.hash", "") != data.GetString(QuestKey, "") ||
                data.GetString(MirrorRulesKey, "") != "last-ember-balrog-3-player-images" ||
                data.GetInt("mellarel.beyond.rift.slot", -1) < 0 ||
                data.GetInt("mellarel.beyond.rift.slot", -1) >= 4 ||
                data.GetLong("mellarel.beyond.rift.selection-epoch", 0L) <= 0L ||
                !EndlessRiftStreamPlanner.TryDecode(data.GetLong("mellarel.beyond.rift.logical-room", -1L),
                    out long logical, out int branch) || logical != checkpoint ||
                branch is < 0 or > 1) return false;
            int parentSlot = data.GetInt(RiftParentSlotKey, -1);
            int actor = data.GetInt("mellarel.beyond.rift.actor", -1);
            int phases = data.GetInt(PhaseCountKey, 0);
            // Kind 2 demands exactly two phases.
            if (parentSlot < 0 || parentSlot >= RiftImageSlotBase || phases < 0 || phases > 2 ||
                kind == 2 && phases != 2) return false;
            // The original's actor slot must equal its parent slot. An image must carry a slot
            // above 1000 within 16 per phase; for example, two phases allow up to 1032. It also
            // needs a source character and parent id.
            if (data.GetPrefab() == "Beyond_Balrog".GetStableHashCode())
                return actor == parentSlot && !data.GetBool(MirrorKey);
            return data.GetPrefab() == "Beyond_QuestPlayerMirror".GetStableHashCode() &&
                actor > RiftImageSlotBase && actor <= RiftImageSlotBase + 16 * Math.Max(1, phases) &&
                data.GetBool(MirrorKey) && data.GetLong(SourceCharacterKey, 0L) != 0L &&
                data.GetLong(ParentUserKey, 0L) != 0L &&
                data.GetLong(ParentSerialKey, 0L) > 0L;
        }
        internal static bool RiftCheckpointOriginal(ZDO data)
            => RiftCheckpointTagged(data) && data.GetPrefab() == "Beyond_Balrog".GetStableHashCode();
        internal static bool RiftCheckpointLayout(ZDO data, string layout)
            => RiftCheckpointTagged(data) && data.GetString(RiftLayoutKey, "") == layout;
        /// <summary>
        /// Attack rate for a tagged checkpoint original, clamped to [1, 4]; it is 1 for any other
        /// record.
        /// </summary>
        internal static float RiftAttackRate(ZDO data)
            => RiftCheckpointOriginal(data)
                ? Mathf.Clamp(data.GetFloat("mellarel.beyond.rift.uber-balrog.attack-rate", 1f), 1f, 4f) : 1f;
        /// <summary>
        /// Writes the tags that RiftCheckpointTagged reads back. The kind is 2 with the tier for an
        /// empowered checkpoint rule, and 1 otherwise.
        /// </summary>
        private void StampCheckpoint(ZDO data, bool image)
        {
            var context = _rift ?? throw new InvalidOperationException("Rift Balrog context is unavailable.");
            data.Set(RiftSnapshotKey, context.Layout.Request.Empowered.ContentHash);
            data.Set(RiftLayoutKey, context.Layout.ContentHash);
            data.Set(RiftParentSlotKey, context.Actor);
            data.Set("mellarel.beyond.rift.logical-room", context.Room);
            data.Set("mellarel.beyond.rift.checkpoint", context.Checkpoint);
            data.Set("mellarel.beyond.rift.selection-epoch", context.Epoch);
            data.Set(PhaseCountKey, context.Phases);
            bool empowered = EmpoweredUberBossRules.IsCheckpointRule(context.Layout.Request.Empowered);
            if (empowered) data.Set(RiftTierKey, context.Layout.Request.Rank);
            data.Set(RiftCheckpointKey, empowered ? 2 : 1);
        }
        /// <summary>
        /// Checkpoint entry in place of Prepare and Birth. It validates the frozen encounter,
        /// builds a director through the ordinary constructor so the host and thread checks apply,
        /// and binds the already born owned actor. It stamps the identity and checkpoint keys and
        /// fills 16 image points from the pads.
        /// </summary>
        internal static QuestBalrogDirector AttachRiftCheckpoint(string run, int slot, RiftPlan layout,
            string encounters, long room, long checkpoint, long epoch, RiftEncounterActor actor,
            RiftNativeScene scene, Character body,
            IReadOnlyList<RiftBattlePad> imagePads,
            CreaturePower baseline, CreaturePower floor15,
            Func<IReadOnlyList<(long Peer, Vector3 Position)>> fighters, Action<long, string> requestWeapon,
            Action<string, object> journal, Func<int> living, Action<string> log, float referenceMaximum = 0f)
        {
            if (!EmpoweredUberBossRules.ReplacesCheckpoint(layout.Request.Empowered, checkpoint)
                || !RecreationCommit.Digest(encounters) ||
                !EndlessRiftStreamPlanner.TryDecode(room, out long logicalRoom, out int branchRoom) ||
                logicalRoom != checkpoint || branchRoom is < 0 or > 1 ||
                actor.Creature.Id != EmpoweredUberBossRules.Creature.Id || !actor.Named || !actor.Required ||
                epoch <= 0L || imagePads.Count != 16 || layout.Request.Empowered?.Binding.Run != run)
                throw new InvalidOperationException("Balrog checkpoint differs from its frozen Uber encounter.");
            int phases = EmpoweredUberBossRules.MirrorPhaseCount(layout.Request.Empowered);
            if (phases is < 1 or > 2) throw new InvalidOperationException("Unsupported frozen Balrog phase count.");
            // Under the checkpoint rule the reference maximum must be finite, positive and at most
            // MaximumActual; otherwise it must be exactly 0.
            if (EmpoweredUberBossRules.IsCheckpointRule(layout.Request.Empowered)
                ? !float.IsFinite(referenceMaximum) || referenceMaximum <= 0f ||
                    referenceMaximum > RiftBalrogHealthRules.MaximumActual
                : referenceMaximum != 0f)
                throw new InvalidOperationException("Balrog absolute health target differs from its frozen checkpoint rule.");
            var director = new QuestBalrogDirector(run, slot, layout.ContentHash, scene, baseline, floor15,
                fighters, log, requestWeapon);
            // The phase tracker is rebuilt with the frozen phase count in place of the quest
            // default of two phases.
            director._mirrorPhase = new QuestBalrogMirrorPhase(phases);
            director._rift = new CheckpointContext
            {
                Layout = layout,
                Hash = encounters,
                Room = room,
                Checkpoint = checkpoint,
                Epoch = epoch,
                Actor = actor.Slot,
                Phases = phases,
                Journal = journal,
                Living = living,
                ReferenceMaximum = referenceMaximum
            };
            director._instance = body.gameObject;
            var view = body.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || !view.IsOwner() || body.GetComponent<BalrogAgent>() == null ||
                view.GetZDO().GetString("mellarel.beyond.rift.hash", "") != encounters ||
                view.GetZDO().GetInt("mellarel.beyond.rift.actor", -1) != actor.Slot)
                throw new InvalidOperationException("Balrog checkpoint requires its original planned native birth.");
            var data = view.GetZDO();
            director._id = data.m_uid;
            director._authority = data.GetOwner();
            director._allocated = true;
            data.Set(QuestKey, encounters);
            data.Set(StageKey, 0);
            data.Set(MirrorRulesKey, "last-ember-balrog-3-player-images");
            data.Set(WardKey, false);
            data.Set(MirrorBrokenKey, false);
            data.Set(MirrorKey, false);
            director.StampCheckpoint(data, false);
            data.Set("mellarel.beyond.balrog.initialized", true);
            data.Set("mellarel.beyond.balrog.home", body.transform.position);
            data.Set("mellarel.beyond.balrog.cooldown", BalrogAgent.Ticks(BalrogAgent.Now + 2d));
            data.Set("mellarel.beyond.rift.uber-balrog.attack-rate",
                EmpoweredTabletCombat.Factor(layout, EmpoweredTabletStat.RateCap));
            for (int index = 0; index < imagePads.Count; index++)
            {
                var pad = imagePads[index];
                director._rift.ImagePoints[index] = scene.ActorPoint(actor.RoomIndex, pad.X, pad.Height, pad.Z);
            }
            // With every pad point marked prepared, PrepareMirrorPoints returns true immediately.
            // The unsorted order matches pad order until a phase start sorts it.
            director._mirrorPrepared = imagePads.Count;
            director._mirrorOrder = new int[imagePads.Count];
            director._mirrorPoints = new Vector3[imagePads.Count];
            for (int index = 0; index < imagePads.Count; index++)
            {
                director._mirrorOrder[index] = index;
                director._mirrorPoints[index] = director._rift.ImagePoints[index];
            }
            var control = body.GetComponent<QuestBalrogControl>() ??
                throw new InvalidOperationException("Native Balrog phase control is not prepared.");
            control.Director = director;
            return director;
        }
        /// <summary>
        /// One-time jump straight to combat stage 2, skipping Trigger and the bridge walk. A repeat
        /// call, or a call in quest mode, throws.
        /// </summary>
        internal void ActivateRiftCheckpoint()
        {
            if (_rift == null || _prepared || _instance == null)
                throw new InvalidOperationException("Rift Balrog activation cannot repeat.");
            _prepared = true;
            Started = true;
            _combatStarted = true;
            _instance.GetComponent<ZNetView>().GetZDO().Set(StageKey, 2);
        }
        /// <summary>
        /// Records the published maximum once, within the extended or difficulty limit. It must
        /// equal the reference maximum when one is set, and any earlier remembered value. Repeating
        /// the same value is accepted.
        /// </summary>
        internal void RememberRiftMaximum(float maximum)
        {
            if (_rift == null) return;
            var data = _instance.GetComponent<ZNetView>().GetZDO();
            float limit = RiftBalrogNativeHealth.Extended(data)
                ? RiftBalrogHealthRules.MaximumActual
                : BeyondDifficulty.Maximum(data, 100000000f);
            if (!float.IsFinite(maximum) || maximum <= 0f || maximum > limit ||
                (_rift.ReferenceMaximum > 0f && _rift.ReferenceMaximum != maximum) ||
                (_rift.OriginalMaximum != 0f && _rift.OriginalMaximum != maximum))
                throw new InvalidOperationException("Rift Balrog native maximum changed during publication.");
            _rift.OriginalMaximum = maximum;
            _instance.GetComponent<ZNetView>().GetZDO().Set(RiftMaximumKey, maximum);
        }
        /// <summary>
        /// True if any living image's recorded position satisfies the footprint test.
        /// </summary>
        internal bool TryRiftPopulationIn(Func<Vector3, bool> footprint)
        {
            foreach (var image in _images)
                if (image.Id != default && ZDOMan.instance?.GetZDO(image.Id) is { } data &&
                    data.GetFloat(ZDOVars.s_health, 1f) > 0f &&
                    footprint(data.GetPosition())) return true;
            return false;
        }
        /// <summary>
        /// Lazily yields each living image's id and position, whether its object is loaded, and
        /// whether it is retiring. An image whose tags no longer match throws during enumeration.
        /// </summary>
        internal IEnumerable<(ZDOID Id, Vector3 Position, bool Instance, bool Retiring, bool TerminalNative)>
            RiftPopulationSamples()
        {
            foreach (var image in _images)
            {
                if (image.Id == default || ZDOMan.instance?.GetZDO(image.Id) is not { } data ||
                    data.GetFloat(ZDOVars.s_health, 1f) <= 0f) continue;
                if (!RiftCheckpointTagged(data) || data.GetString("mellarel.beyond.rift.run", "") != _run ||
                    data.GetString("mellarel.beyond.rift.hash", "") != ContentHash ||
                    data.GetInt(PhaseCountKey, 0) != _rift.Phases)
                    throw new InvalidOperationException("A finite Balrog image changed its native population identity.");
                yield return (image.Id, data.GetPosition(),
                    ZNetScene.instance?.FindInstance(image.Id) != null, image.Retiring, false);
            }
        }

        /// <summary>
        /// Stops the director and retires images, one per call. The retired event is journaled
        /// once, after the last image is gone, and only if the current phase had images.
        /// </summary>
        internal bool RetireRiftChildren()
        {
            if (_rift == null) return true;
            _stopped = true;
            _eligible.Clear();
            bool complete = RetireMirror();
            if (complete && !_rift.Retired && _mirrorPhase.Count > 0)
            {
                RiftEvent("uber-balrog-retired", new { count = _mirrorPhase.Count });
                _rift.Retired = true;
            }
            return complete;
        }

        internal const string WardKey = "mellarel.beyond.quest.balrog.ward";
        internal const string MirrorKey = "mellarel.beyond.quest.balrog.image";
        internal const string MirrorRulesKey = "mellarel.beyond.quest.balrog.rules";
        internal const string ParentUserKey = "mellarel.beyond.quest.balrog.parent-user";
        internal const string ParentSerialKey = "mellarel.beyond.quest.balrog.parent-id";
        internal const string MirrorBrokenKey = "mellarel.beyond.quest.balrog.broken";
        internal const string SourceCharacterKey = "mellarel.beyond.quest.balrog.source-character";
        internal const string PhaseCountKey = "mellarel.beyond.quest.balrog.phase-count";
        internal const string RewardPoolKey = "mellarel.beyond.quest.balrog.xp-pool";

        /// <summary>
        /// The quest default has two phases. AttachRiftCheckpoint replaces this tracker.
        /// </summary>
        private QuestBalrogMirrorPhase _mirrorPhase = new QuestBalrogMirrorPhase(2);
        /// <summary>
        /// Grounded image spawn points and a search order over them. The order is sorted
        /// nearest-first to the original at each phase start.
        /// </summary>
        private Vector3[] _mirrorPoints = new Vector3[QuestBalrogPlan.MirrorPoints.Count];
        private int[] _mirrorOrder = new int[QuestBalrogPlan.MirrorPoints.Count];
        private int _mirrorPrepared;
        /// <summary>
        /// Round-robin counter that picks which image TickMirror handles on each call.
        /// </summary>
        private int _imageCursor;
        private double _mirrorWarmAt;
        /// <summary>
        /// Health target for the current phase's images: a quarter of the original's maximum at
        /// phase start.
        /// </summary>
        private float _imageTargetHealth;
        /// <summary>
        /// Rows for every image in every phase, appended in order. Image index n is list position n
        /// - 1.
        /// </summary>
        private readonly List<Image> _images = new List<Image>(32);

        /// <summary>
        /// Host state for one player image. It holds its captured look, weapon request, record id
        /// and owners, readiness, and deadlines. WeaponNonce is random per row, so a weapon reply
        /// is matched to exactly one row.
        /// </summary>
        private sealed class Image
        {
            internal readonly long Source;
            internal readonly int Phase;
            internal QuestPlayerMirrorAppearance.Snapshot Look;
            internal readonly string WeaponNonce = Guid.NewGuid().ToString("N");
            internal bool WeaponReady;
            internal double NextWeaponRequest;
            internal GameObject Instance;
            internal ZDOID Id;
            internal long Authority;
            internal long PreviousAuthority;
            internal bool Ready;
            internal bool Retiring;
            internal bool JournalRetired;
            internal int Candidate;
            internal double Deadline;
            internal double MissingUntil;

            internal Image(long source, QuestPlayerMirrorAppearance.Snapshot look, int phase)
            {
                Source = source;
                Look = look;
                Phase = phase;
            }
        }

        /// <summary>
        /// Grounds one image point per call, throttled to every 0.05 s, and warms its area for the
        /// image prefab's agent. It returns true once all points are done. A point without support
        /// throws.
        /// </summary>
        private bool PrepareMirrorPoints(Pathfinding.AgentType unusedTemplateAgent)
        {
            if (_mirrorPrepared == _mirrorPoints.Length) return true;
            if (Time.unscaledTimeAsDouble < _mirrorWarmAt) return false;
            var point = QuestBalrogPlan.MirrorPoints[_mirrorPrepared];
            var actual = _rift == null ? _scene.ActorPoint(0, point.Item1, 0f, point.Item2)
                : _rift.ImagePoints[_mirrorPrepared];
            // Ordinary mirrors use their own Player collider, not Balrog's.
            if (!SupportedBody(actual, 0.5f, 2f, out var grounded))
                throw new InvalidOperationException("Player image lacks full bridge support at " + point + ".");
            _mirrorPoints[_mirrorPrepared] = grounded;
            _mirrorOrder[_mirrorPrepared] = _mirrorPrepared;
            _mirrorPrepared++;
            var prefab = EnemyPrefabRegistry.Require("Beyond_QuestPlayerMirror");
            var agent = ((BaseAI)prefab.GetComponent<MonsterAI>()).m_pathAgentType;
            PokeArea(Pathfinding.instance, grounded, agent);
            _mirrorWarmAt = Time.unscaledTimeAsDouble + 0.05;
            return false;
        }

        // BaseAI calls this after its unchanged damage/poison/difficulty work.
        // The host constrains, not repeats, damage; current-or-later effects are
        // not deleted by this final clamp.
        internal bool ConstrainHealth(Character body, ref float requested)
        {
            // Applies only to the original in combat stage 2 while its fresh health is not
            // settling. A false return leaves the requested value untouched.
            if (!Current || _stopped || Failed || Defeated || !Started || !_combatStarted ||
                !ReferenceEquals(body.gameObject, _instance)) return false;
            var view = body.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || !view.IsOwner() ||
                !MatchesActor(view.GetZDO()) || view.GetZDO().GetInt(StageKey, 0) != 2 ||
                FreshSpawnHealth.IsSettling(view.GetZDO())) return false;
            // A two-phase checkpoint between phases, with old images still present, holds the
            // original at a third of its maximum. For example, max 9000, health 5000 and requested
            // 2500 give a floor of 3000, raise the ward and mark waiting, and requested becomes
            // 3000. A request of 4000 passes through unchanged.
            if (_rift != null && _rift.Phases > 1 && _mirrorPhase.Broken &&
                !_mirrorPhase.Complete && !RiftPriorImagesRetired)
            {
                float shieldFloor = body.GetMaxHealth() / 3f;
                if (requested <= shieldFloor)
                {
                    _rift.WaitingRetirement = true;
                    view.GetZDO().Set(WardKey, true);
                }
                // The outer Math.Min also keeps the result from rising above current health.
                requested = Math.Min(body.GetHealth(), Math.Max(requested, shieldFloor));
                return true;
            }
            // When the phase tracker accepts the damage without opening a phase, the call is done.
            // Otherwise a new phase starts: the ward goes up and the living roster is frozen.
            if (!_mirrorPhase.ConstrainHealth(body.GetHealth(), body.GetMaxHealth(), ref requested)) return true;
            view.GetZDO().Set(WardKey, true);
            // Any failure while freezing or capturing fails the director. The method still returns
            // true because the requested value has already been constrained.
            try
            {
                var participants = new List<long>();
                foreach (var fighter in _currentFighters()) participants.Add(fighter.Peer);
                if (!_mirrorPhase.FreezeRoster(participants))
                    throw new InvalidOperationException("No valid bounded living player roster.");
                if (_rift?.Phases > 1)
                    RiftEvent("uber-balrog-phase", new
                    {
                        sources = _mirrorPhase.SourceCharacters,
                        images = _images.Count
                    });
                else RiftEvent("uber-balrog-phase", new
                {
                    sources = _mirrorPhase.SourceCharacters
                });
                // Each image gets a quarter of the original's maximum, so a 40000 maximum gives
                // 10000 per image.
                _imageTargetHealth = body.GetMaxHealth() * 0.25f;
                foreach (long source in _mirrorPhase.SourceCharacters)
                {
                    Player found = null;
                    // Each source must match exactly one living player. No match, a dead player or
                    // two matches with the same id all abort the roster.
                    foreach (var player in Player.GetAllPlayers())
                    {
                        if (player.GetPlayerID() != source) continue;
                        if (found != null) throw new InvalidOperationException("Ambiguous player appearance.");
                        found = player;
                    }
                    if (found == null || found.IsDead() || found.GetHealth() <= 0f)
                        throw new InvalidOperationException("Player vanished at image capture.");
                    _images.Add(new Image(source,
                        QuestPlayerMirrorAppearance.Capture(found), _mirrorPhase.Phase));
                }
                foreach (var image in _images)
                    if (!image.WeaponReady) RequestMirrorWeapon(image);
                var origin = body.transform.position;
                // Sorts spawn points nearest to the original first, so TickMirror tries closer
                // positions before farther ones.
                Array.Sort(_mirrorOrder, (a, b) =>
                    (_mirrorPoints[a] - origin).sqrMagnitude.CompareTo(
                        (_mirrorPoints[b] - origin).sqrMagnitude));
                _log?.Invoke("Quest Balrog mirror phase " + _mirrorPhase.Phase + ": run=" + _run +
                    "; frozen player images=" + _mirrorPhase.Count + "; per-image HP x0.25; original shielded.");
            }
            catch (Exception exception) { Fail("player image roster unavailable: " + exception.GetBaseException().Message); }
            return true;
        }
        /// <summary>
        /// Asks the source player's peer for its weapon and allows a retry 1 s later.
        /// </summary>
        private void RequestMirrorWeapon(Image row)
        {
            row.NextWeaponRequest = Time.unscaledTimeAsDouble + 1d;
            _requestMirrorWeapon?.Invoke(row.Source, row.WeaponNonce);
        }
        /// <summary>
        /// Accepts a weapon reply that matches a row's source and nonce. A duplicate after success
        /// returns true. A reply after the image is born returns false, because the look has
        /// already been applied.
        /// </summary>
        internal bool AcceptMirrorWeapon(long source, string nonce, int weapon,
            float[] damage, float[] build)
        {
            MainThread();
            if (!Current || _stopped || Failed || Defeated || !Shielded ||
                !QuestMirrorCombatRules.ValidDamage(damage) ||
                !QuestMirrorCombatRules.ValidBuild(build)) return false;
            foreach (var row in _images)
            {
                if (row.Source != source || row.WeaponNonce != nonce) continue;
                if (row.WeaponReady) return true;
                if (row.Id != default) return false;
                row.Look = row.Look.WithWeapon(weapon, damage, build);
                row.WeaponReady = true;
                _log?.Invoke("Quest player image weapon captured: run=" + _run +
                    "; source=" + source + "; hash=" + weapon + "; exact owning-peer reply.");
                return true;
            }
            return false;
        }

        /// <summary>
        /// Confirms a record is the current director's allocated, non-retiring image. The index,
        /// id, run, slot, hash, source, parent id and, at a checkpoint, the phase count must all
        /// match.
        /// </summary>
        private bool MatchesMirror(ZDO data)
        {
            if (data == null || !data.IsValid() || !QuestBalrogControl.IsMirror(data)) return false;
            int image = ImageIndex(data.GetInt("mellarel.beyond.rift.actor", -1));
            if (image < 1 || image > _images.Count || !_mirrorPhase.IsAllocated(image)) return false;
            var row = _images[image - 1];
            if (row.Retiring) return false;
            return data.m_uid == row.Id && data.GetString("mellarel.beyond.rift.run", "") == _run &&
                data.GetInt("mellarel.beyond.rift.slot", -1) == _slot && data.GetString(QuestKey, "") == ContentHash &&
                data.GetLong(SourceCharacterKey, 0L) == row.Source &&
                data.GetLong(ParentUserKey, 0L) == _id.UserID &&
                data.GetLong(ParentSerialKey, 0L) == _id.ID &&
                (_rift == null || data.GetInt(PhaseCountKey, 0) == _rift.Phases);
        }
        internal bool AllowsMirrorTarget(ZDO data, Player player)
            => MirrorCanAct(data) && _eligible.Contains(player.GetPlayerID());
        /// <summary>
        /// An image acts only in combat stage 2 while at least one eligible player is present.
        /// </summary>
        internal bool MirrorCanAct(ZDO data)
            => Current && !_stopped && !Failed && !Defeated && Started && MatchesMirror(data) &&
               data.GetInt(StageKey, 0) == 2 && _eligible.Count > 0;

        /// <summary>
        /// Handles one image per call in round robin. For example, with 3 images the cursor visits
        /// images 1, 2, 3, then 1 again. Unallocated images work toward birth; allocated ones are
        /// checked and readied.
        /// </summary>
        private void TickMirror()
        {
            if (!_mirrorPhase.Shielded || !Current || _stopped || Failed || Defeated || _images.Count == 0) return;
            double now = Time.unscaledTimeAsDouble;
            int image = (_imageCursor++ % _images.Count) + 1;
            var row = _images[image - 1];
            if (_mirrorPhase.IsDead(image)) return;
            if (!_mirrorPhase.IsAllocated(image))
            {
                // A checkpoint image waits for permission to be born and, further down, for the
                // living population to drop below 100.
                if (_rift != null && !_rift.BirthAllowed) return;
                // A 12-second deadline starts on the first look. It covers the weapon reply,
                // finding a spot and, after birth, readiness.
                if (row.Deadline == 0d) row.Deadline = now + 12d;
                if (now >= row.Deadline)
                {
                    Fail(row.WeaponReady
                        ? "no supported native route for player image " + image
                        : "owning-player weapon reply unavailable for image " + image);
                    return;
                }
                if (!row.WeaponReady)
                {
                    if (now >= row.NextWeaponRequest) RequestMirrorWeapon(row);
                    return;
                }
                if (_rift != null && _rift.Living() >= 100) return;
                var original = _instance?.GetComponent<Character>();
                if (original == null || original.GetHealth() <= 0f)
                {
                    Fail("original vanished during image preparation");
                    return;
                }
                // Each try uses the row's next candidate in sorted order. Points within 2.2 units
                // (4.84 squared) of the original are skipped, as are points lacking player-sized
                // support.
                var start = _mirrorPoints[_mirrorOrder[row.Candidate++ % _mirrorOrder.Length]];
                if ((start - original.transform.position).sqrMagnitude < 4.84f ||
                    !SupportedBody(start, 0.5f, 2f, out var grounded))
                    return;
                var chest = grounded + Vector3.up * 0.53f;
                var head = grounded + Vector3.up * 1.5f;
                if (ImageBodyMask == 0)
                {
                    Fail("native image collision layers unavailable");
                    return;
                }
                // The capsule from 0.53 to 1.5 above the ground, with radius 0.7, must be free of
                // characters before spawning.
                if (Physics.OverlapCapsuleNonAlloc(chest, head, 0.7f, _hits,
                    ImageBodyMask, QueryTriggerInteraction.Ignore) > 0) return;
                var imageAgent = ((BaseAI)EnemyPrefabRegistry.Require("Beyond_QuestPlayerMirror")
                    .GetComponent<MonsterAI>()).m_pathAgentType;
                PokeArea(Pathfinding.instance, grounded, imageAgent);
                if (!Pathfinding.instance.HavePath(grounded, original.transform.position, imageAgent)) return;
                // The image is reserved only after every physical and path check has passed, so a
                // skipped attempt reserves nothing.
                if (!_mirrorPhase.ReserveImage(image)) return;
                try { BirthMirror(row, image, grounded); }
                catch (Exception exception) { Fail("player image allocation failed: " + exception.GetBaseException().Message); }
                return;
            }
            var data = ZDOMan.instance.GetZDO(row.Id);
            if (data == null)
            {
                // A vanished record, or a dead one without proof, gets 5 seconds before the
                // director fails.
                if (row.MissingUntil == 0d) row.MissingUntil = now + 5d;
                if (now >= row.MissingUntil) Fail("player image disappeared without native death " + image);
                return;
            }
            if (!MatchesMirror(data) || !data.Persistent) { Fail("allocated player image identity changed"); return; }
            ObserveMirrorAuthority(row, data);
            float health = data.GetFloat(ZDOVars.s_health, data.GetFloat(ZDOVars.s_maxHealth, float.NaN));
            if (!float.IsFinite(health) || health <= 0f || data.GetBool("mellarel.beyond.rift.death") || data.GetBool(NativeDeathKey))
            {
                if (row.MissingUntil == 0d) row.MissingUntil = now + 5d;
                if (now >= row.MissingUntil) Fail("player image lacks authenticated native death " + image);
                return;
            }
            row.MissingUntil = 0d;
            var candidate = ZNetScene.instance.FindInstance(row.Id);
            if (candidate == null) { row.Instance = null; return; }
            var candidateView = candidate.GetComponent<ZNetView>();
            var candidateControl = candidate.GetComponent<QuestBalrogControl>();
            // A loaded image must match its record and expect stage 2 if ready, or 3 if not; any
            // mismatch fails.
            if (candidateView == null || !candidateView.IsValid() || candidateView.GetZDO().m_uid != row.Id ||
                !MatchesMirror(candidateView.GetZDO()) || candidateControl == null || (candidateControl.Director != null && candidateControl.Director != this) ||
                data.GetInt(StageKey, -1) != (row.Ready ? 2 : 3))
            { Fail("loaded player image does not match its reserved record"); return; }
            row.Instance = candidate;
            candidateControl.Director = this;
            // A race that loses ownership simply gets another host-only try.
            if (!candidateView.IsOwner()) { candidateView.ClaimOwnership(); return; }
            if (!row.Ready)
            {
                var body = row.Instance.GetComponent<Character>();
                float target = _imageTargetHealth;
                // An image becomes ready when its health has settled, its appearance is applied,
                // its maximum is within 0.1% (at least 1) of the target, and it is at full health
                // within 1. For example, a target of 10000 allows a maximum from 9990 to 10010.
                if (!FreshSpawnHealth.IsSettling(candidateView.GetZDO()) &&
                    QuestPlayerMirrorAppearance.Ready(candidateView.GetZDO()) &&
                    body.GetHealth() > 0f && Math.Abs(body.GetMaxHealth() - target) <= Math.Max(1f, target * 0.001f) &&
                    Math.Abs(body.GetHealth() - body.GetMaxHealth()) <= 1f)
                {
                    row.Ready = true;
                    candidateView.GetZDO().Set(StageKey, 2);
                }
                else if (now >= row.Deadline) Fail("player image native health/appearance initialization failed " + image);
            }
        }
        /// <summary>
        /// Instantiates one reserved player image facing the original and stamps the identity
        /// MatchesMirror reads back, in stage 3 (shielded, not yet ready). A Rift checkpoint image
        /// also carries the checkpoint tags and its parent's frozen combat tier. The image takes
        /// its captured appearance, then its fresh quest configuration and the per-image health
        /// target; TickMirror marks it ready once that has settled.
        /// </summary>
        private void BirthMirror(Image row, int image, Vector3 grounded)
        {
            // The original is re-read before birth, so an image is never tied to a changed or
            // missing parent.
            var original = ZDOMan.instance.GetZDO(_id);
            if (original == null || !MatchesActor(original))
                throw new InvalidOperationException("Player image birth lost its exact original.");
            var prefab = EnemyPrefabRegistry.Require("Beyond_QuestPlayerMirror");
            var facing = original.GetPosition() - grounded;
            facing.y = 0f;
            // When the spawn point coincides with the original, the room rotation replaces the
            // zero-length facing.
            var rotation = facing.sqrMagnitude > 0.0001f ? Quaternion.LookRotation(facing) : _scene.RoomRotation(0);
            var instance = UnityEngine.Object.Instantiate(prefab, grounded, rotation);
            var view = instance.GetComponent<ZNetView>();
            if (view == null || !view.IsValid())
            {
                UnityEngine.Object.Destroy(instance);
                throw new InvalidOperationException("Player image allocation has no native network record.");
            }
            var data = view.GetZDO();
            // The row takes the new id and first owner at once. From the next call TickMirror
            // treats the image as allocated.
            row.Id = data.m_uid;
            row.Instance = instance;
            row.Authority = data.GetOwner();
            data.Set("mellarel.beyond.run", _run);
            data.Set("mellarel.beyond.rift.run", _run);
            data.Set("mellarel.beyond.rift.actor", ImageSlot(image));
            data.Set("mellarel.beyond.rift.slot", _slot);
            data.Set("mellarel.beyond.rift.hash", ContentHash);
            data.Set(QuestKey, ContentHash);
            data.Set(StageKey, 3);
            data.Set(MirrorRulesKey, "last-ember-balrog-3-player-images");
            data.Set(MirrorKey, true);
            data.Set(SourceCharacterKey, row.Source);
            data.Set(ParentUserKey, _id.UserID);
            data.Set(ParentSerialKey, (long)_id.ID);
            data.Set(PhaseCountKey, _rift?.Phases ?? QuestBalrogRewards.MirrorPhases);
            data.Set("mellarel.beyond.home", grounded);
            if (_rift != null)
            {
                StampCheckpoint(data, true);
                RiftCombatModifiers.InheritImageBirth(original, data);
            }
            var control = instance.GetComponent<QuestBalrogControl>() ??
                throw new InvalidOperationException("Player image phase control is not prepared.");
            control.Director = this;
            QuestPlayerMirrorAppearance.Apply(instance.GetComponent<Humanoid>(), row.Look);
            var body = instance.GetComponent<Character>();
            _pov.ConfigureSpawn(body, 1, 0, _t10, RiftTierProgression.LootFloor(10, 1),
                initializeRiftHealth: true, riftBoss: true, earlyRift: false, questBalrogBirth: true);
            PovSpawnHealth.InitializeQuestBalrog(body, HealthLayoutHash);
            RiftImageEvent("uber-balrog-image-born", row, image);
            _log?.Invoke("Quest player image born: run=" + _run + "; image=" + image + "; source=" + row.Source +
                "; target HP=" + _imageTargetHealth + ".");
        }
        /// <summary>
        /// Same single-step ownership history as ObserveAuthority, but kept per image row.
        /// </summary>
        private static void ObserveMirrorAuthority(Image row, ZDO data)
        {
            long owner = data.GetOwner();
            if (owner == row.Authority) return;
            row.PreviousAuthority = row.Authority;
            row.Authority = owner;
        }
        // Only actual native Character.OnDeath on an active image ends the mirror.
        private void NativeMirrorDeath(Character body)
        {
            var view = body.GetComponent<ZNetView>();
            if (!Current || _stopped || Failed || Defeated || !Started || view == null || !view.IsValid() ||
                !view.IsOwner() || !MatchesMirror(view.GetZDO()) || body.GetHealth() > 0f) return;
            // The gates above confirm that the index maps to an allocated row.
            int image = ImageIndex(view.GetZDO().GetInt("mellarel.beyond.rift.actor", -1));
            var row = _images[image - 1];
            // Only a ready image whose loaded object is the row's own instance counts.
            if (!row.Ready || !ReferenceEquals(body.gameObject, row.Instance)) return;
            ObserveMirrorAuthority(row, view.GetZDO());
            view.GetZDO().Set(NativeDeathKey, true);
            ImageDied(image);
            BeyondPlugin.Instance?.RiftWalk?.ReportActorDeath(view.GetZDO());
        }
        /// <summary>
        /// Remote image death report. It needs actual death, a ready non-retiring row with a
        /// matching id, and a peer that is the row's current or previous owner.
        /// </summary>
        private bool ReportMirrorDeath(long peer, int index, long user, uint serial, bool actualDeath)
        {
            if (!Current || _stopped || Failed || Defeated || !Started || !_combatStarted || index < 1 || index > _images.Count ||
                !_mirrorPhase.IsAllocated(index) || !actualDeath) return false;
            var row = _images[index - 1];
            if (!row.Ready || row.Retiring || user != row.Id.UserID || serial != row.Id.ID) return false;
            var view = ZDOMan.instance.GetZDO(row.Id);
            if (view != null)
            {
                if (!MatchesMirror(view)) return false;
                ObserveMirrorAuthority(row, view);
            }
            if (peer != row.Authority && peer != row.PreviousAuthority) return false;
            ImageDied(index);
            return true;
        }
        /// <summary>
        /// Records an image death once; a declined repeat returns quietly. When the phase breaks,
        /// the original must still be alive in stage 2. The host then takes ownership, journals the
        /// break, lowers the ward, and sets the broken key only after the final phase.
        /// </summary>
        private void ImageDied(int index)
        {
            if (!_mirrorPhase.NativeImageDied(index, true, true)) return;
            RiftImageEvent("uber-balrog-image-dead", _images[index - 1],
                index, nativeDeath: true);
            if (!_mirrorPhase.Broken) return;
            var original = ZDOMan.instance.GetZDO(_id);
            float health = original == null ? float.NaN : original.GetFloat(ZDOVars.s_health, original.GetFloat(ZDOVars.s_maxHealth, float.NaN));
            if (original == null || !MatchesActor(original) || !original.Persistent ||
                original.GetInt(StageKey, -1) != 2 || !float.IsFinite(health) || health <= 0f)
            { Fail("original missing when last player image died"); return; }
            // Owner observation runs before and after the takeover, so both the old and new owner
            // are remembered for later reports.
            ObserveAuthority(original);
            original.SetOwner(ZDOMan.GetSessionID());
            ObserveAuthority(original);
            if (original.GetOwner() != ZDOMan.GetSessionID())
            { Fail("original ownership unavailable when last image died"); return; }
            RiftEvent("uber-balrog-broken", new { count = _mirrorPhase.Count });
            original.Set(WardKey, false);
            original.Set(MirrorBrokenKey, _mirrorPhase.Complete);
            _log?.Invoke("Quest Balrog all exact player images died: run=" + _run +
                "; shield broken, forge remains sealed.");
        }

        /// <summary>
        /// Removes at most one image per call and returns false after each removal. It returns true
        /// once every born image's record is gone, journaling each absence once. An image whose
        /// identity changed throws and is kept. A dead record still loaded, or lacking the rift
        /// death flag, is waited on unless the checkpoint phase records it as dead.
        /// </summary>
        private bool RetireMirror()
        {
            for (int index = 0; index < _images.Count; index++)
            {
                var row = _images[index];
                if (row.Id == default) continue;
                var data = ZDOMan.instance.GetZDO(row.Id);
                if (data == null)
                {
                    if (_rift != null && !row.JournalRetired)
                    {
                        RiftImageEvent("uber-balrog-image-retired", row, index + 1, nativeAbsent: true);
                        row.JournalRetired = true;
                    }
                    continue;
                }
                if (data.m_uid != row.Id || !QuestBalrogControl.IsMirror(data) ||
                    data.GetString("mellarel.beyond.rift.run", "") != _run ||
                    data.GetInt("mellarel.beyond.rift.actor", -1) != ImageSlot(index + 1) ||
                    data.GetString(QuestKey, "") != ContentHash ||
                    data.GetInt("mellarel.beyond.rift.slot", -1) != _slot ||
                    data.GetLong(SourceCharacterKey, 0L) != row.Source ||
                    data.GetLong(ParentUserKey, 0L) != _id.UserID ||
                    data.GetLong(ParentSerialKey, 0L) != (long)_id.ID)
                    throw new InvalidOperationException("Player image cleanup identity changed; retained.");
                var instance = ZNetScene.instance.FindInstance(row.Id);
                if (data.GetFloat(ZDOVars.s_health, 1f) <= 0f &&
                    (instance != null || !data.GetBool("mellarel.beyond.rift.death")) &&
                    // A checkpoint image therefore leaves only after its host
                    // has journaled its authentic native death.
                    (_rift == null || !_mirrorPhase.IsDead(index + 1))) return false;
                row.Retiring = true;
                data.SetOwner(ZDOMan.GetSessionID());
                if (instance != null)
                {
                    var drop = instance.GetComponent<CharacterDrop>();
                    if (drop != null) drop.SetDropsEnabled(false);
                    ZNetScene.instance.Destroy(instance);
                }
                else ZDOMan.instance.DestroyZDO(data);
                return false;
            }
            return true;
        }
        private void DetachMirror()
        {
            foreach (var row in _images)
                if (row.Instance != null)
                    row.Instance.GetComponent<QuestBalrogControl>().Director = null;
        }
        /// <summary>
        /// Shielded while the phase tracker says so and the director has neither failed nor
        /// stopped.
        /// </summary>
        internal bool Shielded => _mirrorPhase.Shielded && !Failed && !_stopped;
        internal bool MatchesCombatActor(ZDO data) => MatchesActor(data) || MatchesMirror(data);
        /// <summary>
        /// Delegate bound by name through AccessTools to Pathfinding's PokeArea, used to warm
        /// navigation around a point.
        /// </summary>
        private static readonly PokeCall PokeArea = AccessTools.MethodDelegate<PokeCall>(
            AccessTools.Method(typeof(Pathfinding), "PokeArea"));
        private delegate void PokeCall(Pathfinding navigation, Vector3 point, Pathfinding.AgentType agent);
        /// <summary>
        /// Character collision layers for the image spawn test. It is zero when none of these
        /// layers exist, and TickMirror fails in that case.
        /// </summary>
        private static readonly int ImageBodyMask = LayerMask.GetMask(
            "character", "character_net", "character_noenv", "character_ghost");

        /// <summary>
        /// Frozen checkpoint data: the layout, hash, room, checkpoint, epoch, actor slot and phase
        /// count, the journal and living-count callbacks, the health maximums, 16 image points, and
        /// progress flags. BirthAllowed starts false, so images wait until AllowRiftImageBirth
        /// opens it.
        /// </summary>
        private sealed class CheckpointContext
        {
            internal RiftPlan Layout;
            internal string Hash = "";
            internal long Room;
            internal long Checkpoint;
            internal long Epoch;
            internal int Actor;
            internal int Phases;
            internal Action<string, object> Journal;
            internal Func<int> Living;
            internal float OriginalMaximum;
            internal float ReferenceMaximum;
            internal readonly Vector3[] ImagePoints = new Vector3[16];
            internal bool Retired;
            internal bool BirthAllowed;
            internal bool WaitingRetirement;
            internal double CleanupUntil;
        }
    }
}
