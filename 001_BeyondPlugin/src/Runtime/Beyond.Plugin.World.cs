/*
 * Runs the host side of Beyond trial instances and retires finished host record files. Tick gates
 * on world support and startup enemy discovery. It then checks each tracked member's return,
 * boundary and death state, and advances every session's floor attempt in a rotating order.
 * RetireCompletedHostFiles does at most one unit of work per call: it resumes a pending
 * retirement, or starts one for a closed direct purchase, or inspects a single clear-reward file.
 * The closure checks require that no live session, active rift run, recovery record or hub
 * transfer still refers to the run. ReleaseIfEmpty frees a session only after a chain of gates
 * that each retry on a later tick.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Beyond.Plugin.Runtime
{
    internal sealed partial class TrialHost : System.IDisposable
    {
        /// <summary>
        /// Treats a clear fence as closed when it parses as a valid record and no session or
        /// recovery still uses its run. Every survivor recipient must also have a completion for
        /// the same character and epoch whose highest floor is at least the cleared floor.
        /// Non-survivors are not checked, so a fence with no survivors passes that last test
        /// trivially.
        /// </summary>
        private bool ClosedClearFence(Newtonsoft.Json.Linq.JObject fence)
        {
            var clear = fence.ToObject<ClearRewardRecord>();
            return clear?.Valid == true && !_sessions.Values.Any(s => s.Run == clear.run) &&
                !_journal.Data.recoveries.Any(r => r.run == clear.run) &&
                clear.recipients.Where(r => r.survivor).All(r => _journal.Data.completions.Any(c =>
                    c.character == r.character && c.epoch == r.epoch && c.highest >= clear.floor));
        }

        /// <summary>
        /// A purchase is closed only when it belongs to this world, is valid, done and confirmed,
        /// and nothing still refers to its run. That means no session, no active rift run, no
        /// recovery for the same run and character, and no hub transfer for the character with the
        /// run as source or destination. A missing plugin instance or RiftWalk makes the `!= true`
        /// test pass.
        /// </summary>
        private bool ClosedPurchase(Beyond.Core.CommerceOperation op)
        {
            return op.world == ZNet.instance.GetWorldUID() && op.Valid && op.state == "done" &&
                op.confirmed && !_sessions.Values.Any(s => s.Run == op.run) &&
                BeyondPlugin.Instance?.RiftWalk?.ActiveRun(op.run) != true &&
                !_journal.Data.recoveries.Any(r => r.run == op.run && r.character == op.character) &&
                !_journal.Data.hubTransfers.Any(t => t.character == op.character &&
                    (t.sourceRun == op.run || t.destinationRun == op.run));
        }

        /// <summary>
        /// Authorizes a retirement resumed from its checkpoint: a numbered clear still needs its
        /// closed fence for the same run; a purchase still needs its closed journal operation and
        /// the exact completed family that operation wrote.
        /// </summary>
        private bool ClosedPurchase(Integration.CompletedRecordRetirementFiles.Candidate candidate)
        {
            // The fence's own run must equal the candidate id, so a fence copied from another run
            // cannot authorize this retirement.
            if (candidate.Kind == "numbered-clear")
                return candidate.Fence != null && candidate.Fence.Value<string>("run") == candidate.Id &&
                    ClosedClearFence(candidate.Fence);
            // Any other kind is looked up by id in the journal; an id with no operation yields
            // false.
            var op = _journal.Data.commerce.FirstOrDefault(o => o.id == candidate.Id);
            // Runic-chest direct purchases are matched against the runic-chest family; every other
            // operation is checked against the anvil family.
            return op != null && ClosedPurchase(op) && (Integration.PrivateRunicChestPurchasePolicy.IsDirect(op)
                ? Integration.RunicChestPurchaseStationBinding.MatchesCompletedFamily(candidate, op)
                : Integration.AnvilPurchaseStationBinding.MatchesCompletedFamily(candidate, op));
        }

        /// <summary>
        /// Does one bounded step per call, in priority order: pending retirement, then a closed
        /// direct purchase, then one clear-reward file.
        /// </summary>
        private void RetireCompletedHostFiles()
        {
            string directory = Integration.BeyondDataPaths.World(ZNet.instance.GetWorldUID());
            // An interrupted retirement is finished before any new one begins, so only one
            // retirement checkpoint exists per world directory at a time.
            if (Integration.CompletedRecordRetirementFiles.Pending(directory))
            {
                Integration.CompletedRecordRetirementFiles.Resume(directory, ClosedPurchase);
                return;
            }
            // Takes the first direct anvil or runic-chest purchase that passes the closure check.
            var op = _journal.Data.commerce.FirstOrDefault(o => (Integration.PrivateAnvilPurchasePolicy.IsDirect(o) ||
                Integration.PrivateRunicChestPurchasePolicy.IsDirect(o)) && ClosedPurchase(o));
            if (op != null)
            {
                var family = Integration.PrivateRunicChestPurchasePolicy.IsDirect(op)
                    ? Integration.RunicChestPurchaseStationBinding.CompletedFamily(op)
                    : Integration.AnvilPurchaseStationBinding.CompletedFamily(op);
                // Begin records the family as a checkpoint, and Resume then acts on it using the
                // candidate overload of ClosedPurchase as the authorizer.
                Integration.CompletedRecordRetirementFiles.Begin(directory, family);
                Integration.CompletedRecordRetirementFiles.Resume(directory, ClosedPurchase);
                return;
            }
            var folder = System.IO.Path.Combine(directory, "clear-rewards");
            if (!System.IO.Directory.Exists(folder)) return;
            // The enumerator is kept across calls, so each call inspects only the next file rather
            // than scanning the whole folder.
            if (_completedClearFiles == null)
                _completedClearFiles = System.IO.Directory
                    .EnumerateFiles(folder, "*.json", System.IO.SearchOption.TopDirectoryOnly)
                    .GetEnumerator();
            // At the end of the listing the enumerator is disposed and cleared, and the next call
            // starts a fresh enumeration.
            if (!_completedClearFiles.MoveNext())
            {
                _completedClearFiles.Dispose();
                _completedClearFiles = null;
                return;
            }
            var path = _completedClearFiles.Current;
            // The file name must be a 32-digit "N" GUID and the file at most 1048576 bytes.
            // Otherwise the file is skipped, and the next call moves on to the following file.
            if (!Guid.TryParseExact(System.IO.Path.GetFileNameWithoutExtension(path), "N", out _) ||
                new System.IO.FileInfo(path).Length > 1048576) return;
            // The using declarations keep the stream and reader open until the method returns,
            // unless the stream is closed explicitly before Begin.
            using var stream = System.IO.File.OpenText(path);
            // Date parsing is off so date-like strings stay strings, and nesting deeper than 24
            // levels fails to load.
            using var reader = new Newtonsoft.Json.JsonTextReader(stream)
            { MaxDepth = 24, DateParseHandling = Newtonsoft.Json.DateParseHandling.None };
            // Duplicate property names throw during load instead of the last value silently
            // winning; this method does not catch that exception.
            var document = Newtonsoft.Json.Linq.JObject.Load(reader,
                new Newtonsoft.Json.Linq.JsonLoadSettings
                { DuplicatePropertyNameHandling = Newtonsoft.Json.Linq.DuplicatePropertyNameHandling.Error });
            // A successful further Read means content follows the object, so the file is rejected.
            // The object must have exactly five top-level properties, schema 1, this world's id, a
            // closed clear fence and a credits array.
            if (reader.Read() || document.Count != 5 ||
                document.Value<int?>("schema") != 1 ||
                document.Value<long?>("world") != ZNet.instance.GetWorldUID() ||
                !(document["clear"] is Newtonsoft.Json.Linq.JObject fence) || !ClosedClearFence(fence) ||
                !(document["credits"] is Newtonsoft.Json.Linq.JArray costs)) return;
            // ClosedClearFence already required a valid record, so clear is non-null here.
            var clear = fence.ToObject<ClearRewardRecord>();
            // The file name must be the run id, and there must be one credit per recipient with
            // positive coins. For example, recipients paid 40, 0 and 25 need exactly two credits.
            if (System.IO.Path.GetFileNameWithoutExtension(path) != clear.run ||
                costs.Count != clear.recipients.Count(r => r.Coins > 0)) return;
            var operations = costs.ToObject<Beyond.Core.CommerceOperation[]>();
            // Credit ids must be distinct. Each paid recipient needs a done, confirmed credit for
            // this world, run, floor, character and epoch, with the exact amount and source equal
            // to its own id. The kind is "entry" on numbered floors (floor > 0) and "shop" on
            // floor 0.
            if (operations == null ||
                operations.Select(o => o.id).Distinct().Count() != operations.Length ||
                !clear.recipients.Where(r => r.Coins > 0).All(r => operations.Any(o =>
                    o.Valid && o.world == ZNet.instance.GetWorldUID() && o.run == clear.run &&
                    o.state == "done" && o.confirmed && o.amount == r.Coins && o.source == o.id &&
                    o.character == r.character && o.floor == clear.floor && o.epoch == r.epoch &&
                    o.kind == (clear.floor > 0 ? "entry" : "shop")))) return;
            // Numbered floors also carry the paid entry: it must be the clear's payment id, paid
            // by the payer at the clear's floor for exactly the fee, done and confirmed.
            if (clear.floor > 0)
            {
                var entry = document["entry"]?.ToObject<Beyond.Core.CommerceOperation>();
                if (entry?.Valid != true || entry.id != clear.payment || entry.world != ZNet.instance.GetWorldUID() ||
                    entry.character != clear.payer || entry.floor != clear.floor || entry.kind != "entry" ||
                    entry.source != entry.id || entry.amount != clear.fee || entry.state != "done" || !entry.confirmed)
                    return;
            }
            // The candidate's kind, id and fence match what the candidate overload of
            // ClosedPurchase checks when Resume authorizes it.
            var candidate = new Integration.CompletedRecordRetirementFiles.Candidate(
                "numbered-clear", clear.run, fence, new[] { path });
            // Releases the read handle before the path is handed to the retirement checkpoint; the
            // using declarations would otherwise hold it until the method returns.
            stream.Close();
            Integration.CompletedRecordRetirementFiles.Begin(directory, candidate);
            Integration.CompletedRecordRetirementFiles.Resume(directory, ClosedPurchase);
        }

        private string _anvilPurchaseWait = "";
        private float _anvilPurchaseWaitAt = -10f;
        private string _anvilReadinessWarning = "";
        private float _anvilReadinessWarningAt = -10f;
        private readonly PluginShutdown _shutdown = new PluginShutdown();
        private readonly Beyond.Plugin.World.TrialFloorReset _floorReset = new Beyond.Plugin.World.TrialFloorReset();
        private readonly Beyond.Core.DungeonDirectory _directory = new Beyond.Core.DungeonDirectory();
        /// <summary>
        /// Live sessions keyed by run id; Find parses the run string in "N" form to look one up.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<System.Guid, TrialHost.Session> _sessions = new System.Collections.Generic.Dictionary<System.Guid, TrialHost.Session>();
        /// <summary>
        /// Tracked members keyed by peer id, the key Tick removes them by.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<long, TrialHost.Member> _members = new System.Collections.Generic.Dictionary<long, TrialHost.Member>();
        /// <summary>
        /// First segment of Status; it is reset to this text when startup reaches Ready and when a
        /// session is released.
        /// </summary>
        private string _notice = "Choose Trial at the Beyond stone.";
        private int _pov6IslandContextEpoch = -1;
        private string _pov6IslandLastWarning = "";
        private string _pov67LastWait = "";
        private readonly System.Collections.Generic.HashSet<string> _rejectedRiftCommerce = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
        private readonly System.Collections.Generic.Dictionary<string, bool> _riftRefundEvidence = new System.Collections.Generic.Dictionary<string, bool>();
        private string _runicChestPurchaseWait = "";
        private float _runicChestPurchaseWaitAt = -10f;
        private string _runicChestReadinessWarning = "";
        private float _runicChestReadinessWarningAt = -10f;
        private readonly Beyond.Plugin.World.SharedTraderHubReset _sharedHubReset = new Beyond.Plugin.World.SharedTraderHubReset();
        private readonly System.Collections.Generic.HashSet<(string, string, string, string)> _retainedHubRecovery = new System.Collections.Generic.HashSet<(string, string, string, string)>();
        private readonly System.Collections.Generic.Dictionary<long, float> _nextHubResume = new System.Collections.Generic.Dictionary<long, float>();
        private string _sharedHubResetNotice = "";
        private string _startupDetail = "";
        private readonly Beyond.Core.StoneLease _stoneLease = new Beyond.Core.StoneLease(15d);
        private readonly System.Collections.Generic.HashSet<string> _dismissalSavePending = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
        /// <summary>
        /// ZNet.instance must already exist, since the world id is read here. The journal is loaded
        /// and its performance schema required before gate recovery, trader admissions and hub
        /// recovery capture read from it.
        /// </summary>
        public TrialHost(BeyondSettings settings, TrialNetwork network, Beyond.Plugin.World.TrialWorld world,
            Beyond.Plugin.Integration.PovAdapter pov, BepInEx.Logging.ManualLogSource log)
        {
            _settings = settings; _network = network; _world = world; _pov = pov; _log = log;
            // Each trace line is logged together with the current island diagnostic details, timed
            // on the unscaled clock.
            _islandTrace = new IslandPreparationTrace(text => { _log.LogInfo(text + "\n" + IslandDiagnosticDetails); }, () => UnityEngine.Time.unscaledTimeAsDouble);
            _journal = new TrialJournal(ZNet.instance.GetWorldUID());
            _journal.RequirePerformanceSchema();
            _log.LogInfo($"Beyond startup: external world journal loaded; saved placement={_journal.Data.placed}.");
            InitializeGateRecovery();
            InitializeTraderAdmissions();
            CaptureRetainedHubRecovery();
            // Enemy recovery treats a run as still active if a session exists for it or the rift
            // walk reports it active.
            _recovery = new Beyond.Plugin.World.TrialEnemyRecovery(run => Find(run) != null || (BeyondPlugin.Instance?.RiftWalk?.ActiveRun(run) ?? false));
        }
        public string StartBlockReason { get; set; } = "";
        public float RetryStartsAfter { get; set; }
        /// <summary>
        /// Counts live sessions plus one more while an instance is being prepared or opened.
        /// </summary>
        internal int ActiveInstanceCount { get { return _sessions.Count + (_preparing == null && _opening == null ? 0 : 1); } }
        internal bool HasOpeningOrPreparing { get { return _preparing != null || _opening != null || Admission != null; } }
        public string Status
        {
            get
            {
                return _notice + " | instances " + _sessions.Count + "/" + _settings.MaxInstances.Value +
                    " | living enemies " + _sessions.Values.Sum(s => s.Enemies.LivingCount) + (_world.Ready ? " | Stone: " + _world.Stone.ToString("F1") : "");
            }
        }
        /// <summary>
        /// The admitting session is the first one whose entrance portal is open.
        /// </summary>
        private TrialHost.Session Admission { get { return _sessions.Values.FirstOrDefault(s => s.Attempt.EntrancePortalOpen); } }
        private TrialHost.Session Find(string run)
        {
            // A malformed run string returns null instead of throwing.
            Guid id;
            return Guid.TryParseExact(run, "N", out id) && _sessions.TryGetValue(id, out TrialHost.Session session) ? session : null;
        }
        private TrialHost.Session Owned(TrialHost.Member member)
        {
            // Resolves the member's character to its owned instance through the directory. The
            // result is null if the directory has none or the session has already been removed.
            Beyond.Core.DungeonInstance owner = _directory.FindForPlayer(member.Character);
            return owner != null && _sessions.TryGetValue(owner.RunId, out TrialHost.Session session) ? session : null;
        }

        public void Tick()
        {
            // Once shutdown has started, Tick does nothing.
            if (_shutdown.Started) return;
            if (!_world.Ready && !EnsureWorldSupport()) {
                _islandTrace.Record("world support", "Waiting for Beyond world support before island maintenance.", true);
                return;
            }
            TickStone();
            _recovery.Tick();
            // Until owned-enemy discovery finishes, only stone upkeep, recovery and state sends
            // run, so no member or session work happens before interrupted runs are known.
            if (!_recovery.ScanComplete) {
                _islandTrace.Record("startup recovery", "Discovering retained owned enemies before new admission.", true);
                StartupStage(Beyond.Core.HostStartupStage.EnemyRecovery, "Bounded owned-enemy discovery is pending.");
                _notice = "Preparing Beyond: checking interrupted runs. Retry shortly.";
                SendStatesIfDue();
                return;
            }
            _floorReset.Tick();
            TickLandmark();
            TickSharedHubReset();
            TickPov6Island();
            TickCompletedRecords();
            TickFloorRecovery();
            // The first tick after discovery completes moves startup to Ready and restores the
            // default notice.
            if (_startupStage != Beyond.Core.HostStartupStage.Ready) {
                _notice = "Choose Trial at the Beyond stone.";
                StartupStage(Beyond.Core.HostStartupStage.Ready, "Owned-enemy discovery completed; retained footprints recover independently. Each new visit still requires its own clean support.");
            }

            // Iterates a copy because members can be removed inside the loop.
            foreach (TrialHost.Member member in _members.Values.ToArray())
            {
                // A member whose player cannot be found, or whose character changed, loses its
                // directory claim and is dropped.
                if (!TryPlayer(member.Peer, out string character, out UnityEngine.Vector3 position, out bool alive) || character != member.Character) { _directory.ReleasePlayer(member.Character); _members.Remove(member.Peer); continue; }
                AnnounceReady(member);
                if (member.Membership != 2 && member.Membership != 5) member.ArenaBoundary.Reset();
                // Members handled by the hub logic skip all trial checks this tick.
                if (TickHubMember(member, position, alive)) continue;
                TrialHost.Session owner = Owned(member);
                if (owner == null || owner.Floor == 0) member.ArenaBoundary.Reset();
                // A membership-4 member counts as returned after standing within 10 units of the
                // recovery origin for 3 seconds. At least 5 seconds must also have passed since
                // the return started. For example, arriving at t=2 after a start at t=0 finishes
                // at t=5, not t=5 from arrival plus 3.
                if (member.Membership == 4 && alive)
                {
                    RecoveryRecord recovery = _journal.Find(character);
                    if (recovery != null && UnityEngine.Vector3.Distance(position, recovery.origin) < 10f)
                    {
                        // While the local host player is still teleporting, the observation timer
                        // is reset so a mid-teleport position does not count.
                        if (member.Peer == ZNet.GetUID() && ((Character)Player.m_localPlayer).IsTeleporting())
                            member.ReturnObserved = -1f;
                        else
                        {
                            if (member.ReturnObserved < 0f) member.ReturnObserved = UnityEngine.Time.unscaledTime;
                            if (UnityEngine.Time.unscaledTime - member.ReturnObserved >= 3f && UnityEngine.Time.unscaledTime - member.ReturnStarted >= 5f)
                                FinishReturn(member);
                        }
                        continue;
                    }
                    // Leaving the origin radius restarts the 3-second observation.
                    member.ReturnObserved = -1f;
                }
                if (owner == null) continue;
                if (member.Membership == 1 && !alive) Eliminate(member, owner);
                else if ((member.Membership == 2 || member.Membership == 5))
                {
                    bool inside = _world.IsArena(position, owner.Slot, owner.Floor);
                    // Floor 0 uses plain arena containment. Numbered floors use the member's
                    // boundary tracker, which also takes the run, support token and current time
                    // into account.
                    bool outside = owner.Floor == 0 ? !inside :
                        member.ArenaBoundary.ShouldReturn(owner.Run, owner.SupportToken, owner.Slot, owner.Floor,
                            member.Membership, inside, UnityEngine.Time.unscaledTimeAsDouble);
                    if (!alive)
                    {
                        // The revival service may delay a native death; only when it declines is
                        // the member eliminated.
                        if (!RevivalService.DelayNativeDeath(owner.Run, long.Parse(member.Character, System.Globalization.CultureInfo.InvariantCulture))) Eliminate(member, owner);
                    }
                    else if (outside)
                    {
                        // On numbered floors a member allowed a boundary return is sent back
                        // instead of being eliminated.
                        if (owner.Floor > 0 && member.BoundaryReturn) SendBoundaryReturn(member, owner);
                        else Eliminate(member, owner);
                    }
                }
                else if (member.Membership == 3 && (!alive || (UnityEngine.Time.timeAsDouble > member.ShopTransferDeadline &&
                    !_world.IsShop(position, owner.Slot, owner.Floor)))) Eliminate(member, owner);
            }

            TrialHost.Session[] spawnSessions = _sessions.Values.OrderBy(s => s.Slot).ToArray();
            bool firstReady = false;
            // Starts each tick at a rotating index so no session always goes first. For example, 3
            // sessions with cursor 4 start at index 1 and set the cursor to 2.
            int firstSpawn = spawnSessions.Length == 0 ? 0 : _spawnCursor % spawnSessions.Length;
            _spawnCursor = spawnSessions.Length == 0 ? 0 : (firstSpawn + 1) % spawnSessions.Length;
            for (int offset = 0; offset < spawnSessions.Length; offset++)
            {
                TrialHost.Session session = spawnSessions[(offset + firstSpawn) % spawnSessions.Length];
                // Each session has its own try block, so a failure aborts only that instance.
                try {
                    Beyond.Core.FloorAttempt attempt = session.Attempt;
                    RefreshParticipants(session);
                    ObservePaidEntry(session);
                    // In the Creatures phase with no fighters the attempt is frozen. This skips
                    // advancing, spawning and ReleaseIfEmpty for the session.
                    if (attempt.Phase == Beyond.Core.FloorPhase.Creatures && !RevivalService.HasFighters(session.Run))
                        continue;
                    attempt.Advance(UnityEngine.Time.timeAsDouble);
                    TickEntryShrine(session);
                    if (attempt.Phase == Beyond.Core.FloorPhase.Creatures && session.Enemies.ObjectiveCompleted)
                        attempt.CompleteBoss();
                    // During Creatures or Immediate, any member still at membership 1 is
                    // eliminated.
                    if (attempt.Phase == Beyond.Core.FloorPhase.Creatures || attempt.Phase == Beyond.Core.FloorPhase.Immediate)
                        foreach (TrialHost.Member member in Members(session).Where(m => m.Membership == 1).ToArray()) Eliminate(member, session);
                    if (attempt.Phase == Beyond.Core.FloorPhase.Immediate)
                    {
                        if (Members(session).Any(m => IsParticipant(m) || m.Membership == 4))
                            Abort(session, "Trial ended. Returning participants.");
                        else
                            CleanupEnemies(session);
                    }
                    else if (attempt.Phase == Beyond.Core.FloorPhase.Creatures && session.Enemies.Tick(
                        session.Run, attempt.EnemyPressureStage, session.EnemyLimit, attempt.Rules.SurvivalSeconds - attempt.SurvivalSecondsRemaining,
                        !firstReady, session.Participants))
                        firstReady = true;
                    else if (attempt.Phase == Beyond.Core.FloorPhase.Successful && !session.SuccessIssued &&
                        UnityEngine.Time.timeAsDouble >= session.NextSuccessRetry)
                    {
                        // A failed success checkpoint is retried no sooner than 3 seconds of game
                        // time later; SuccessIssued stays unset until it succeeds.
                        try { Succeed(session); }
                        catch (System.Exception error) {
                            session.NextSuccessRetry = UnityEngine.Time.timeAsDouble + 3;
                            _log.LogError("Clear checkpoint will retry; this party remains safe. " + error);
                        }
                    }
                    ReleaseIfEmpty(session);
                } catch (System.Exception error) {
                    _log.LogError("Beyond instance " + session.Run + " failed; other instances continue. " + error);
                    Abort(session, "Beyond stopped this instance after an integration error. Returning participants.");
                    TryReleaseIfEmpty(session);
                }
            }
            SendStatesIfDue();
        }
        private void RefreshParticipants(TrialHost.Session session)
        {
            // Participants are rebuilt from scratch each tick. A character mismatch is passed as a
            // flag rather than skipping the member, and members whose player cannot be found are
            // left out.
            session.Participants.Clear();
            foreach (TrialHost.Member member in Members(session))
                if (TryPlayer(member.Peer, out string character, out UnityEngine.Vector3 position, out bool alive))
                    session.Participants.Consider(member.Membership, character == member.Character, alive,
                        _world.IsArena(position, session.Slot, session.Floor), position,
                        RevivalService.Fighter(session.Run, long.Parse(member.Character, System.Globalization.CultureInfo.InvariantCulture)));
        }

        private void SendStatesIfDue()
        {
            // Member state is broadcast at most every 0.5 seconds of unscaled time.
            if (UnityEngine.Time.unscaledTime < _nextState) return;
            _nextState = UnityEngine.Time.unscaledTime + 0.5f;
            foreach (TrialHost.Member member in _members.Values.ToArray()) SendState(member);
        }
        /// <summary>
        /// Resolves ownership for every tracked member on each call.
        /// </summary>
        private System.Collections.Generic.IEnumerable<TrialHost.Member> Members(TrialHost.Session session) { return _members.Values.Where(m => Owned(m) == session); }
        private bool CleanupEnemies(TrialHost.Session session)
        {
            // Once recovery has completed this returns true immediately; failures are retried no
            // more often than every 3 unscaled seconds.
            if (session.Recovery.Complete) return true;
            if (UnityEngine.Time.unscaledTime < session.NextCleanupRetry) return false;
            session.CleanupStarted = true;
            bool cleaned = session.Recovery.TryCleanup(new System.Action(session.Enemies.Cleanup),
                () => Beyond.Plugin.Integration.BeyondCombatEffects.Cleanup(session.Run, _world.ArenaAt(session.Slot, session.Floor)),
                (string step, System.Exception error) => _log.LogWarning("Beyond instance " + session.Run + " " + step +
                    " cleanup will retry; participant returns continue: " + error));
            if (!cleaned) session.NextCleanupRetry = UnityEngine.Time.unscaledTime + 3f;
            return cleaned;
        }
        /// <summary>
        /// Fixed offset from the stone where returning players are placed.
        /// </summary>
        private UnityEngine.Vector3 ReturnPoint { get { return _world.Stone + new UnityEngine.Vector3(-3f, 1f, 0f); } }
        /// <summary>
        /// Checks three position sources, loaded Player objects, tracked members, and ready peers'
        /// ZDO positions or reference positions. Any one inside the floor's arena or shop keeps the
        /// floor occupied.
        /// </summary>
        private bool FloorHasPlayer(int slot, int floor)
        {
            bool Inside(UnityEngine.Vector3 point) => _world.IsArena(point, slot, floor) || _world.IsShop(point, slot, floor);
            foreach (Player player in Player.GetAllPlayers())
                if (player != null && Inside(player.transform.position)) return true;
            foreach (TrialHost.Member member in _members.Values)
                if (TryPlayer(member.Peer, out string _, out UnityEngine.Vector3 position, out bool _) && Inside(position)) return true;
            if (ZNet.instance != null && ZDOMan.instance != null)
            {
                foreach (ZNetPeer peer in ZNet.instance.GetPeers())
                {
                    if (!peer.IsReady()) continue;
                    ZDO zdo = ZDOMan.instance.GetZDO(peer.m_characterID);
                    if (Inside(zdo != null ? zdo.GetPosition() : peer.m_refPos)) return true;
                }
            }
            return false;
        }
        private static bool IsParticipant(TrialHost.Member member)
        {
            // Membership 4 is excluded here; the Immediate-phase abort check tests it separately.
            return member.Membership == 1 || member.Membership == 2 || member.Membership == 3 || member.Membership == 5;
        }
        private void ReleaseIfEmpty(TrialHost.Session session)
        {
            // Release is considered only with no directory members and a Successful, Immediate or
            // Recovery phase.
            if (session.Instance.MemberCount != 0 ||
                (session.Attempt.Phase != Beyond.Core.FloorPhase.Successful &&
                 session.Attempt.Phase != Beyond.Core.FloorPhase.Immediate &&
                 session.Attempt.Phase != Beyond.Core.FloorPhase.Recovery)) return;
            // Each later gate returns early and is retried on a later tick. The order is
            // occupancy, refund, enemy cleanup, floor reset, footprint availability, then
            // directory release.
            if (FloorHasPlayer(session.Slot, session.Floor)) return;
            RefundWhollyUnusedOpening(session);
            if (!CleanupEnemies(session)) return;
            if (!_floorReset.Prepare(session.Slot, session.Floor, _world.ArenaAt(session.Slot, session.Floor),
                _world.ShopAt(session.Slot, session.Floor), ReturnPoint, _world.StoneReady, session.Run)) return;
            if (!FootprintAvailable(session.Slot, session.Floor)) return;
            if (!_directory.TryRelease(session.Instance.RunId)) return;
            // The session is removed only after the directory release succeeds, so a failed
            // release leaves it to retry on a later tick.
            _sessions.Remove(session.Instance.RunId);
            Beyond.Plugin.Integration.ProphecyXpBridge.RetireRun(session.Run);
            RetireNumberedShrineRun(session.Run);
            Beyond.Plugin.Integration.RiftShrineBuffs.Release(session.Run);
            _world.ReleaseLayout(session.Slot, session.Floor);
            _notice = "Choose Trial at the Beyond stone.";
        }
    }
}
