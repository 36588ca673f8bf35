/*
 * Keeps a durable journal of up to four Rift runs, one per slot, and resets each run's footprint
 * in the host world. A reset scans the footprint's zone sectors, moves graves to the run's return
 * point and destroys loose items and tagged content. On load, every journaled run becomes a
 * startup job; saved clean receipts are then inventoried and either skipped through a matching
 * save proof or replayed as further scans. Tick drives TickRecovery through a time-budgeted pump,
 * and a job completes only after a full pass finds nothing. Journal changes go through Save, and
 * any failure calls Block, which halts all further work.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx.Logging;
using Beyond.Core;
using Beyond.Plugin;
using Beyond.Plugin.Integration;
using Beyond.Plugin.Runtime;
using Newtonsoft.Json;
using UnityEngine;

namespace Beyond.Plugin.World {
  /// <summary>
  /// Owns the journal file, the clean receipts folder and the in-memory jobs built from them.
  /// Public calls such as Track and RequestReset change the journal, and Tick performs the scanning
  /// work.
  /// </summary>
  internal sealed class RiftWalkReset : IDisposable {
    /// <summary>
    /// Byte cap (4 MiB) for the journal and for each clean receipt. It is checked against the
    /// length on disk and against the serialized text.
    /// </summary>
    private const int MaximumBytes = 4194304;
    /// <summary>
    /// Upper bound on records returned for one sector. A larger scan throws, which blocks recovery
    /// instead of continuing with part of the sector.
    /// </summary>
    private const int MaximumSectorRecords = 16384;
    /// <summary>
    /// Values returned by Kind; Kind returns -1 when the prefab is not registered in ZNetScene.
    /// </summary>
    private const int KindOther = 0, KindLooseItem = 1, KindGrave = 2, KindContainer = 4;
    /// <summary>
    /// Outcomes of RiftResetContentRules.Classify. Any value below Retain is handled as unknown
    /// content, which pauses the job instead of removing anything.
    /// </summary>
    private const int Retain = 0, DiscardNative = 1, MoveGrave = 2, DiscardTagged = 3;
    public string Status { get; private set; } = "Preparing Rift recovery…";
    private readonly ManualLogSource _log;
    /// <summary>
    /// Live work keyed by run identity, holding both journaled runs and replayed receipts.
    /// ReservedSlots and TickRecovery read the slot of every entry.
    /// </summary>
    private readonly Dictionary<string, Job> _jobs = new Dictionary<string, Job>(StringComparer.Ordinal);
    private readonly Dictionary<int, int> _kinds = new Dictionary<int, int>();
    /// <summary>
    /// Runs that must finish before StartupReady can become true: every run journaled at load, plus
    /// every receipt replayed during recovery.
    /// </summary>
    private readonly HashSet<string> _startup = new HashSet<string>(StringComparer.Ordinal);
    /// <summary>
    /// Indexed by slot 0–3, holding the last run completed there. Clean and Track read it, and
    /// Track clears the slot when a new run takes it.
    /// </summary>
    private readonly string[] _clean = new string[4];
    private readonly Func<double, bool> _recoveryStep;
    /// <summary>
    /// In-memory journal. Each change is persisted with Save before dependent state such as _jobs
    /// or _clean is updated.
    /// </summary>
    private Journal _data = new Journal();
    private long _world;
    private string _path = "";
    private string _folder = "";
    private bool _blocked;
    /// <summary>
    /// Next slot TickRecovery examines. It rotates through 0–3 so that every slot holding a reset
    /// job gets turns.
    /// </summary>
    private int _cursor;
    /// <summary>
    /// Enumerator over clean receipts. It is used once for the inventory pass and then created
    /// again for the replay pass.
    /// </summary>
    private IEnumerator<string> _archiveFiles;
    /// <summary>
    /// Receipts written by Complete while replay is still pending. ReadNextArchive skips them
    /// because the inventory did not count them.
    /// </summary>
    private readonly HashSet<string> _newArchives = new HashSet<string>(StringComparer.Ordinal);
    private bool _archivesPending;
    private bool _inventoryPending;
    private IDisposable _saveProof;
    private bool _historyInventoried;
    private bool _savedCleanVerified;
    private bool _startupOccupied;
    private bool _untrackedOccupancy;
    private readonly RiftRecoveryProgress _progress = new RiftRecoveryProgress();
    /// <summary>
    /// The history digest covers every receipt counted in the inventory plus every receipt written
    /// since then. The replayed digest covers receipts read during replay and must equal
    /// _inventoryDigest when replay ends.
    /// </summary>
    private readonly RiftRecoveryHistoryDigest _historyDigest = new RiftRecoveryHistoryDigest();
    private readonly RiftRecoveryHistoryDigest _replayedDigest = new RiftRecoveryHistoryDigest();
    /// <summary>
    /// Sum of ProgressBudget over all startup work, in sector units, two per sector of each job.
    /// </summary>
    private long _startupTotalBudget;
    private long _inventoryArchiveBudget;
    private long _loadedArchiveBudget;
    private string _inventoryDigest = "";
    private long _inventoryArchiveChecks;
    private long _startupCompletedChecks;
    private long _startupScanPasses;
    private readonly long _startupStarted = Stopwatch.GetTimestamp();
    private double _startupLastAdvance;
    private int _startupActiveRuns;
    private int _startupArchiveChecks;
    private bool _startupReported;
    /// <summary>
    /// Starts true and turns false on the first Track call. It is passed to CreateProof alongside
    /// each token.
    /// </summary>
    private bool _retainLoadedProof = true;

    /// <summary>
    /// True only when no block, startup job or pending archive remains and the world is the one
    /// loaded at construction. After the saved-clean shortcut, it also waits until no player stands
    /// in any slot area, unless readiness was already reported.
    /// </summary>
    public bool StartupReady => !_blocked && _startup.Count == 0 && !_archivesPending && WorldAvailable() &&
        (!_savedCleanVerified || _startupReported || !RiftAreaOccupied(false));

    public void Dispose() {
      _saveProof?.Dispose();
      _saveProof = null;
      _archiveFiles?.Dispose();
      _archiveFiles = null;
      _jobs.Clear();
      _kinds.Clear();
    }

    /// <summary>
    /// Before startup is ready, counts journaled runs held only by quest loose items awaiting a
    /// player choice. TemporaryAreaRules then decides whether that retention can be contained, and
    /// if not, all four slots count as reserved. Otherwise reservations come from live slots and
    /// the slot of every tracked job.
    /// </summary>
    internal int ReservationCount(IEnumerable<int> liveSlots) {
      if (!StartupReady) {
        int retainedResets = 0;
        foreach (Job job in _jobs.Values) {
          if (job.Startup && !job.ArchiveReplay && job.Record.preserveItems && !job.Record.discardLooseItems &&
              job.Record.phase == "reset" && job.IdentifiedQuestLooseItems &&
              job.PropertyBlocker.Length > 0) retainedResets++;
        }
        if (!TemporaryAreaRules.CanContainQuestRetention(_blocked, _historyInventoried, _inventoryPending,
            !WorldAvailable() || RiftAreaOccupied(true), _startup.Count, retainedResets)) return 4;
      }
      return TemporaryAreaRules.CountReservations(liveSlots, ReservedSlots());
    }

    private IEnumerable<int> ReservedSlots() {
      foreach (Job job in _jobs.Values) yield return job.Record.slot;
    }

    /// <summary>
    /// A summary line, followed by one line for each job currently held by a property blocker, with
    /// the blocker text resolved through L.Resolve.
    /// </summary>
    internal string DiagnosticStatus {
      get {
        StringBuilder value = new StringBuilder("Rift reset: blocked=").Append(_blocked)
            .Append("; historyInventoried=").Append(_historyInventoried)
            .Append("; archivesPending=").Append(_archivesPending)
            .Append("; startupJobs=").Append(_startup.Count)
            .Append("; jobs=").Append(_jobs.Count);
        foreach (Job job in _jobs.Values) {
          if (job.PropertyBlocker.Length == 0) continue;
          value.Append("\nRetained area: run=").Append(job.Record.run)
              .Append("; slot=").Append(job.Record.slot)
              .Append("; archive=").Append(job.ArchiveReplay)
              .Append("; ").Append(job.PropertyObject)
              .Append("; reason=").Append(L.Resolve(job.PropertyBlocker));
        }
        return value.ToString();
      }
    }

    /// <summary>
    /// Requires a server with ZDOMan and ZNetScene loaded. Any setup failure is caught and blocks
    /// the instance instead of throwing, so callers learn the reason from Status.
    /// </summary>
    public RiftWalkReset(ManualLogSource log) {
      _log = log;
      _recoveryStep = TickRecovery;
      try {
        if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null ||
            ZNetScene.instance == null) throw new InvalidOperationException("Rift reset requires a loaded host world.");
        _world = ZNet.instance.GetWorldUID();
        _folder = Path.Combine(BeyondDataPaths.World(_world), "rift-walk");
        RiftResetPathBudget.Validate(_folder);
        _path = Path.Combine(_folder, "active-v1.json");
        RejectLinks(_path);
        if (Directory.Exists(_path)) throw new InvalidDataException("Rift journal path is a directory; original retained.");
        // Leftover temporary writes show that an earlier save stopped part way, so loading refuses
        // to choose which copy is current.
        if (Directory.Exists(_folder) && (HasInterruptedWrite(_folder, "active-v1.json.write-*") ||
            HasInterruptedWrite(_folder, ".r-*.tmp"))) {
          throw new InvalidDataException("Interrupted Rift journal write retained; manual recovery required.");
        }
        if (File.Exists(_path)) {
          if (new FileInfo(_path).Length > MaximumBytes)
            throw new InvalidDataException("Rift journal exceeds its size bound.");
          _data = JsonConvert.DeserializeObject<Journal>(File.ReadAllText(_path, Encoding.UTF8), Json) ?? throw new InvalidDataException("Empty Rift journal.");
          Validate(_data);
        } else {
          // Without a primary journal, a history or clean folder, or a .bak or .tmp file beside
          // it, shows that earlier state existed, so a fresh empty journal is refused.
          if (Directory.Exists(Path.Combine(_folder, "history")) || Directory.Exists(Path.Combine(_folder, "clean")) ||
              File.Exists(_path + ".bak") || File.Exists(_path + ".tmp")) {
            throw new InvalidDataException("Rift primary is missing with retained recovery evidence; refusing fresh state.");
          }
          _data = new Journal { world = _world };
        }
        bool changed = false;
        // Every journaled run becomes a startup job and is forced into the reset phase, so runs
        // left active when the host stopped are cleaned before any new entry. The journal is saved
        // once, and only if some phase changed.
        foreach (Record record in _data.runs) {
          Job job = new Job(record, false, true);
          _startup.Add(record.run);
          _jobs.Add(record.run, job);
          _startupTotalBudget = checked(_startupTotalBudget + job.ProgressBudget);
          if (record.phase != "reset") { record.phase = "reset"; changed = true; }
        }
        if (changed) Save();
        string cleanFolder = Path.Combine(_folder, "clean");
        RejectLinks(cleanFolder);
        // When receipts exist, inventory runs first and progress starts only after it has counted
        // their sectors. Without receipts, progress starts now from the journaled runs alone.
        if (Directory.Exists(cleanFolder)) {
          _archiveFiles = Directory.EnumerateFiles(cleanFolder, "*.json", SearchOption.TopDirectoryOnly).GetEnumerator();
          _inventoryPending = _archivesPending = true;
        }
        _startupActiveRuns = _startup.Count;
        _historyInventoried = !_inventoryPending;
        _saveProof = RiftRecoverySaveProof.RegisterProvider(SaveProofToken);
        if (!_inventoryPending) BeginProgress();
        Status = _inventoryPending ? "Reading saved Rift recovery checks before cleanup. Estimating the full workload…" :
            _startup.Count == 0 ? "Rift recovery ready" : OverallStatus("Preparing interrupted Rift cleanup", false, false);
        _log.LogInfo("Rift startup recovery started before new entry: retained active runs=" + _startupActiveRuns +
            "; historical footprints pending=" + _archivesPending + ". Inventories and graves remain protected.");
        _log.LogInfo("Rift saved-clean shortcut: audited native snapshot support=" + RiftRecoverySaveProof.Supported +
            "; loaded token present=" + (RiftRecoverySaveProof.LoadedToken(_world) != null) + ". Missing proof retains full recovery.");
        // Can report readiness immediately when there are no runs and no receipts.
        ReportStartupReady();
      } catch (Exception e) { Block("Rift recovery unavailable; original evidence retained", e); }
    }

    /// <summary>
    /// Registers a new run in a free slot and checkpoints it before its job exists. Repeating the
    /// call for a still-active run with identical slot, footprint, return point and item flag does
    /// nothing. Any other reuse of a journaled or last-completed identity, or of a slot still in
    /// the journal, throws.
    /// </summary>
    public void Track(string run, int slot, RiftWalkRectangle[] footprint, Vector3 returnPoint,
        bool preserveItems = false) {
      RequireReady();
      string validationMessage;
      if (!SafeRun(run) || !RiftWalkContent.TryValidateFootprint(footprint, slot, out validationMessage, preserveItems) ||
          !new PortalAnchor(returnPoint.x, returnPoint.y, returnPoint.z, 0).Valid)
        throw new InvalidOperationException("Invalid Rift cleanup identity, footprint or outdoor return point.");
      Record record = new Record {
        run = run, slot = slot, footprint = Clone(footprint), preserveItems = preserveItems,
        returnX = returnPoint.x, returnY = returnPoint.y, returnZ = returnPoint.z,
        created = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture)
      };
      foreach (string completed in _clean) if (completed == run) throw new InvalidOperationException("A completed Rift run identity cannot be reused.");
      foreach (Record existing in _data.runs) {
        if (existing.run == run) {
          if (existing.phase == "active" && Same(existing, record)) return;
          throw new InvalidOperationException("Rift identity conflicts with retained recovery evidence.");
        }
        if (existing.slot == slot) throw new InvalidOperationException("Rift slot still requires empty-reset completion.");
      }
      if (_data.runs.Count >= 4) throw new InvalidOperationException("All Rift cleanup slots are reserved.");
      Job job = new Job(record);
      _retainLoadedProof = false;
      _data.runs.Add(record);
      try {
        Save();
        // The job is added only after Save succeeds. Clearing the slot's last completed run makes
        // Clean stop reporting it.
        _jobs.Add(run, job);
        _clean[slot] = null;
      } catch (Exception e) {
        // A failed checkpoint blocks the instance and the exception is rethrown to the caller.
        Block("Cannot checkpoint Rift entry; objects and evidence retained", e);
        throw;
      }
    }

    /// <summary>
    /// Moves an active run into the reset phase, which makes it eligible for scanning in
    /// TickRecovery. Unknown runs, runs already resetting, a blocked instance or an unavailable
    /// world make the call do nothing.
    /// </summary>
    public void RequestReset(string run) {
      if (_blocked || !_jobs.TryGetValue(run, out Job job)) return;
      if (job.Record.phase == "reset") return;
      if (!WorldAvailable()) return;
      job.Record.phase = "reset";
      try { Save(); }
      catch (Exception e) { Block("Cannot checkpoint Rift reset; objects and evidence retained", e); }
    }

    /// <summary>
    /// Only jobs that are neither startup nor replay qualify, and only after readiness was
    /// reported. QuestDiscardRules decides from the two item flags and whether the phase is reset.
    /// </summary>
    public bool CanResumeQuest(string run) =>
        !_blocked && WorldAvailable() && _startupReported && _jobs.TryGetValue(run, out Job job) && !job.Startup && !job.ArchiveReplay &&
        QuestDiscardRules.CanResume(job.Record.preserveItems, job.Record.discardLooseItems, job.Record.phase == "reset");

    public bool HasRetainedQuestProperty(string run) => CanResumeQuest(run) && _jobs.TryGetValue(run, out Job job) && job.PropertyBlocker.Length > 0;

    /// <summary>
    /// Returns one choice per reset-phase run that still preserves loose items, startup jobs
    /// included. Checking is true while no blocker is set. The token changes whenever the Job is
    /// recreated, while the hash depends only on run, slot and creation time.
    /// </summary>
    internal QuestPropertyChoice[] RetainedQuestChoices() {
      List<QuestPropertyChoice> choices = new List<QuestPropertyChoice>();
      if (_blocked || !WorldAvailable()) return choices.ToArray();
      foreach (Job job in _jobs.Values) {
        if (!job.ArchiveReplay && job.Record.preserveItems && !job.Record.discardLooseItems && job.Record.phase == "reset") {
          choices.Add(new QuestPropertyChoice(job.Record.run, job.Record.slot, job.ChoiceToken, job.ChoiceHash,
              job.PropertyBlocker.Length == 0));
        }
      }
      return choices.ToArray();
    }

    /// <summary>
    /// Marks the run's loose items as discardable and clears its blocker; NextPropertyCheck 0 lets
    /// the next tick recheck at once. legacyHost skips only the CanResumeQuest check, not the
    /// discard rules or the refusal while a player stands in the footprint. If Save throws, the
    /// flag is restored and the exception propagates.
    /// </summary>
    public bool DismissQuestItems(string run, bool legacyHost = false) {
      if (_blocked || !WorldAvailable() || !_jobs.TryGetValue(run, out Job job) || job.ArchiveReplay ||
          !QuestDiscardRules.CanResume(job.Record.preserveItems, job.Record.discardLooseItems, job.Record.phase == "reset") ||
          (!legacyHost && !CanResumeQuest(run)) || PhysicalPlayer(job.Record.footprint))
        return false;
      job.Record.discardLooseItems = true;
      try { Save(); job.PropertyBlocker = ""; job.PropertyObject = ""; job.IdentifiedQuestLooseItems = false; job.NextPropertyCheck = 0; return true; }
      catch { job.Record.discardLooseItems = false; throw; }
    }

    /// <summary>
    /// Returns the run to the active phase and replaces its Job with a fresh one, which drops scan
    /// progress, queues and blocker. A failed save blocks the instance.
    /// </summary>
    public bool ResumeQuest(string run) {
      if (!CanResumeQuest(run)) return false;
      Record record = _jobs[run].Record;
      record.phase = "active";
      try { Save(); _jobs[run] = new Job(record); return true; }
      catch (Exception e) { Block("Cannot checkpoint quest retrieval; original support retained", e); return false; }
    }

    /// <summary>
    /// True only for a run that is no longer tracked and is recorded as the last run completed in
    /// some slot.
    /// </summary>
    public bool Clean(string run) {
      if (_blocked || !WorldAvailable() || _jobs.ContainsKey(run)) return false;
      foreach (string completed in _clean) if (completed != null && completed == run) return true;
      return false;
    }

    /// <summary>
    /// A slot is clean only once startup is ready and no journal record uses it.
    /// </summary>
    public bool SlotClean(int slot) {
      if (!StartupReady || slot < 0 || slot >= 4) return false;
      foreach (Record record in _data.runs) if (record.slot == slot) return false;
      return true;
    }

    /// <summary>
    /// Caps the budget at 1 ms whatever the argument, spends part of it on occupancy checks and
    /// gives the rest to the pump. For example, 5 becomes 1, and if the checks take 0.3 ms the pump
    /// gets 0.7 ms. The occupancy flags only ever latch on, and either one suppresses the
    /// save-proof token from then on.
    /// </summary>
    public void Tick(double preparationBudgetMilliseconds = 1) {
      long tickStarted = Stopwatch.GetTimestamp();
      double preparationBudget = Math.Min(1, preparationBudgetMilliseconds);
      if (WorldAvailable()) {
        if (!_startupReported) { _startupOccupied |= RiftAreaOccupied(); }
        else _untrackedOccupancy |= RiftAreaOccupied(true);
      }
      RiftRecoveryWorkPump.Run(Math.Max(0, preparationBudget - (Stopwatch.GetTimestamp() -
          tickStarted) * 1000d / Stopwatch.Frequency), _recoveryStep, RecoveryClock);
      if (_savedCleanVerified && !_startupReported && RiftAreaOccupied()) {
        Status = "Saved Rift cleanup verified. Waiting for recovering players to leave the Rift before new entry.";
      }
      ReportStartupReady();
    }
    /// <summary>
    /// Provider registered in the constructor. It returns null unless recovery is fully idle and no
    /// occupancy has been latched; otherwise the token covers the world, the journal sequence and
    /// the history digest.
    /// </summary>
    private string SaveProofToken() {
      if (_blocked || !_historyInventoried || _startupOccupied || _untrackedOccupancy || !StartupReady || _jobs.Count != 0 ||
          _data.runs.Count != 0 || RiftAreaOccupied()) return null;
      return RiftRecoveryCheckpoint.CreateProof(RiftRecoveryCheckpoint.CreateToken(_world, _data.sequence, _historyDigest.Count,
          _historyDigest.Digest), RiftRecoverySaveProof.LoadedToken(_world), _retainLoadedProof);
    }

    /// <summary>
    /// With untrackedOnly, a position counts only inside a slot area that has no journal record.
    /// Positions come from local players and from each ready peer's character record, falling back
    /// to the peer's reference position when that record is not found.
    /// </summary>
    private bool RiftAreaOccupied(bool untrackedOnly = false) {
      bool InsideAny(Vector3 point) {
        for (int slot = 0; slot < 4; slot++) if (RiftWalkSpace.Contains(slot, point.x, point.y, point.z)) {
          if (!untrackedOnly) return true;
          bool tracked = false;
          foreach (Record record in _data.runs) if (record.slot == slot) tracked = true;
          if (!tracked) return true;
        }
        return false;
      }
      foreach (Player player in Player.GetAllPlayers()) {
        if (player != null && InsideAny(player.transform.position)) return true;
      }
      foreach (ZNetPeer peer in ZNet.instance.GetPeers()) {
        if (!peer.IsReady()) continue;
        ZDO character = ZDOMan.instance.GetZDO(peer.m_characterID);
        if (InsideAny(character != null ? character.GetPosition() : peer.m_refPos)) return true;
      }
      return false;
    }
    /// <summary>
    /// Runs its body once: it finishes the progress tracker and logs the startup totals the first
    /// time StartupReady holds.
    /// </summary>
    private void ReportStartupReady() {
      if (_startupReported || !StartupReady) return;
      _progress.Finish(StartupElapsed);
      _startupReported = true;
      Status = "Rift recovery 100% overall · ready";
      _log.LogInfo(FormattableString.Invariant($"Rift startup recovery ready: elapsed {StartupElapsed:0.000}s; active runs {_startupActiveRuns}; historical footprint checks {_startupArchiveChecks}; completed checks {_startupCompletedChecks}; scan passes {_startupScanPasses}. New Rift opening may proceed after its separate support and payment readiness."));
    }
    private double StartupElapsed => (Stopwatch.GetTimestamp() - _startupStarted) / (double)Stopwatch.Frequency;

    private void BeginProgress() {
      _startupLastAdvance = StartupElapsed;
      _progress.Begin(_startupTotalBudget, _startupLastAdvance);
    }

    /// <summary>
    /// Picks the time line in priority order: waiting, verifying, all units done, no advance for 15
    /// seconds, then the estimate. The estimate is rounded up to whole seconds with a floor of 1.
    /// For example, 3725.2 becomes 3726 and shows as 1 hr 2 min, 75 shows as 1 min 15 sec, and
    /// 86400 or more is reported as about a day.
    /// </summary>
    private string OverallStatus(string phase, bool waiting = false, bool verifying = false) {
      string eta;
      if (waiting) eta = "Time estimate paused while waiting.";
      else if (verifying) eta = "Verifying cleanup; time estimate is waiting for this check to finish.";
      else if (_progress.CompletedUnits == _progress.TotalUnits) eta = "Finalizing the last recovery checks.";
      else if (StartupElapsed - _startupLastAdvance >= 15) eta = "Waiting for the next confirmed cleanup step; time estimate paused.";
      else {
        double? seconds = _progress.EstimatedRemainingSeconds(StartupElapsed);
        if (seconds == null) eta = "Estimating time remaining…";
        else {
          double rounded = Math.Max(1, Math.Ceiling(seconds.Value));
          if (rounded >= 86400) eta = "Estimated remaining: about a day or more.";
          else {
            TimeSpan remaining = TimeSpan.FromSeconds(rounded);
            string text = remaining.TotalHours >= 1 ? ((int)remaining.TotalHours).ToString(CultureInfo.InvariantCulture) + " hr " + remaining.Minutes + " min"
                : remaining.TotalMinutes >= 1 ? ((int)remaining.TotalMinutes).ToString(CultureInfo.InvariantCulture) + " min " + remaining.Seconds + " sec"
                : remaining.Seconds + " sec";
            eta = "Estimated remaining: about " + text + ".";
          }
        }
      }
      return "Rift recovery " + _progress.Percent.GetValueOrDefault() + "% overall · " + phase + "\n" + eta;
    }

    /// <summary>
    /// Jobs started after load show sector progress for the current pass; for example, sector 2 of
    /// 8 gives 25%. Startup jobs show overall progress and count as verifying once their scan
    /// credit reaches its cap of budget minus one.
    /// </summary>
    private string CheckStatus(Job job) {
      if (!job.Startup) return "Cleaning a previous Rift (" + Math.Min(100, job.Sector * 100 / Math.Max(1, job.Sectors.Count)) + "%). Inventories and graves are protected.";
      string label = job.ArchiveReplay ? "saved area " + _startupArchiveChecks + "/" + _inventoryArchiveChecks : "interrupted Rift area " + (job.Record.slot + 1);
      string pass = job.Pass == 1 ? "scan pass 1" : "verification pass " + job.Pass;
      return OverallStatus("Checking " + label + " · " + pass, false, job.ProgressCredit >= job.ProgressBudget - 1);
    }

    /// <summary>
    /// Credits one unit per scanned sector, capped one short of the budget so that only Complete
    /// can fill it. Example: 3 sectors give a budget of 6. Pass 1 credits 3, pass 2 reaches 5 at
    /// its second sector and its third adds nothing, and Complete adds the final 1.
    /// </summary>
    private void CreditScannedSector(Job job) {
      if (!job.Startup) return;
      job.ScannedSectors = checked(job.ScannedSectors + 1);
      long credit = Math.Min(job.ProgressBudget - 1, job.ScannedSectors);
      if (credit > job.ProgressCredit) { _startupLastAdvance = StartupElapsed; _progress.Advance(credit - job.ProgressCredit, _startupLastAdvance); }
      job.ProgressCredit = credit;
    }

    /// <summary>
    /// Tops the job up to its full budget and records its passes for the readiness log line.
    /// </summary>
    private void CreditCompletedCheck(Job job) {
      if (!job.Startup) return;
      _startupLastAdvance = StartupElapsed;
      _progress.Advance(job.ProgressBudget - job.ProgressCredit, _startupLastAdvance);
      job.ProgressCredit = job.ProgressBudget;
      _startupCompletedChecks = checked(_startupCompletedChecks + 1);
      _startupScanPasses = checked(_startupScanPasses + job.Pass);
      _log.LogInfo("Rift startup check finished: " + (job.ArchiveReplay ? "historical" : "interrupted") + " run=" + job.Record.run +
          "; sector footprint=" + job.Sectors.Count + "; passes=" + job.Pass + "; loose items=" + job.Removed +
          "; graves preserved=" + job.SavedGraves + ".");
    }

    /// <summary>
    /// Runs one pump step. While inventory is pending it reads a single receipt. Otherwise it takes
    /// the first slot in rotation that holds a reset-phase job, and replays the next receipt when
    /// there is none. It returns true after loading or finishing a sector or when its step or time
    /// limit is spent, and false when waiting, blocked, completing a job or starting another pass.
    /// </summary>
    private bool TickRecovery(double remainingMilliseconds) {
      long started = Stopwatch.GetTimestamp();
      if (_blocked || !WorldAvailable()) return false;
      if (_inventoryPending) {
        try { ReadNextInventory(); }
        catch (Exception e) { Block("Rift recovery inventory unavailable; original evidence retained", e); }
        return false;
      }
      Job job = null;
      // Example: with the cursor at 2 and jobs in slots 0 and 3, slot 2 is checked first, slot 3
      // is chosen, and the next call starts from slot 0.
      for (int turn = 0; turn < 4; turn++) {
        int slot = _cursor; _cursor = (_cursor + 1) % 4;
        foreach (Job candidate in _jobs.Values) {
          if (candidate.Record.slot == slot && candidate.Record.phase == "reset") { job = candidate; break; }
        }
        if (job != null) break;
      }
      if (job == null) {
        if (_archivesPending) {
          try { ReadNextArchive(); }
          catch (Exception e) { Block("Rift archive recovery unavailable; original evidence retained", e); }
        }
        return false;
      }
      try {
        // No object is touched while any player stands inside the footprint.
        if (PhysicalPlayer(job.Record.footprint)) {
          Status = !job.Startup ? "Waiting for players to leave Rift " + job.Record.slot + " before reset…" :
              OverallStatus("Waiting for players to leave area " + (job.Record.slot + 1), true);
          return false;
        }
        // A retained object is rechecked at most once a second, and until then its blocker remains
        // the Status.
        if (Time.realtimeSinceStartup < job.NextPropertyCheck) {
          Status = job.PropertyBlocker;
          return false;
        }
        Status = CheckStatus(job);
        // At most 32 steps per call, and fewer if the time passed in by the pump runs out first.
        for (int budget = 0; budget < 32 && (Stopwatch.GetTimestamp() - started) * 1000d / Stopwatch.Frequency < remainingMilliseconds; budget++) {
          // Queued graves and items are drained before the scan continues.
          if (job.Graves.Count > 0 || job.Items.Count > 0) { if (ProcessOne(job)) continue; return false; }
          if (job.Sector >= job.Sectors.Count) {
            // A pass that queued nothing completes the job. Otherwise the whole footprint is
            // scanned again, so a job ends only after one full pass finds nothing to move or
            // remove.
            if (job.Found == 0) { Complete(job); return false; }
            job.Pass++; job.Sector = 0; job.Item = 0; job.Found = 0; job.Loaded = false; job.Nearby.Clear(); Status = CheckStatus(job); return false;
          }
          // Loading a sector's records is a whole step by itself, and an empty sector advances at
          // once.
          if (!job.Loaded) {
            job.Nearby.Clear();
            ZDOMan.instance.FindSectorObjects(job.Sectors[job.Sector], new SimulationDistance(0, 0, true), job.Nearby, null);
            if (job.Nearby.Count > MaximumSectorRecords) throw new InvalidDataException("Rift sector exceeds bounded reset scan; records retained.");
            job.Item = 0; job.Loaded = true;
            if (job.Nearby.Count == 0) AdvanceSector(job);
            return true;
          }
          if (job.Item >= job.Nearby.Count) { AdvanceSector(job); return true; }
          // The index moves forward here; each waiting branch below decrements it so the same
          // object is examined again on the next call.
          ZDO data = job.Nearby[job.Item++];
          if (data == null || !data.IsValid() || !Inside(job.Record.footprint, data.GetPosition())) continue;
          int kind = Kind(data.GetPrefab());
          int classification = RiftResetContentRules.Classify(kind, data.GetPrefab() == "Beyond_RiftSupplyChest".GetStableHashCode());
          if (classification == DiscardNative && ContainerInUse(data)) {
            job.Item--; Status = "Close the Rift chest before reset can continue."; return false;
          }
          // A rescue NPC tagged with this run and slot is removed along with the run rather than
          // kept.
          if (classification == Retain && QuestRescueNpc.Owned(data) &&
              data.GetString("mellarel.beyond.run", "") == job.Record.run && data.GetInt("mellarel.beyond.rift.slot", -1) == job.Record.slot) {
            classification = DiscardTagged;
          }
          // While the run still preserves loose items, finding one pauses the whole job behind a
          // quest blocker instead of deleting the item.
          if (kind == KindLooseItem && QuestDiscardRules.PreserveLooseItems(job.Record.preserveItems, job.Record.discardLooseItems, job.ArchiveReplay)) {
            job.Item--; RetainProperty(job, data, L.Wire("Quest belongings remain. Open the quest journal to recover them or dismiss loose items."), true); return false;
          }
          if (classification == Retain &&
              PovSummonCleanup.InRift(data, job.Record.run, job.Record.slot)) classification = DiscardTagged;
          if (classification == Retain) continue;
          if (classification < Retain) { job.Item--; RetainProperty(job, data, "Unknown native content remains for recovery."); return false; }
          // Only ids are queued here; ProcessOne looks each one up again before acting. Found
          // counts objects queued in this pass.
          if (classification == MoveGrave) job.Graves.Enqueue(data.m_uid);
          else job.Items.Enqueue(data.m_uid);
          job.Found++;
        }
      } catch (Exception e) { Block("Rift reset paused; objects and evidence retained", e); return false; }
      return true;
    }

    /// <summary>
    /// Advances to the next sector, credits the scan and forces the next step to load a fresh
    /// record list.
    /// </summary>
    private void AdvanceSector(Job job) {
      job.Sector++;
      CreditScannedSector(job);
      job.Loaded = false;
      job.Nearby.Clear();
      Status = CheckStatus(job);
    }

    /// <summary>
    /// Handles one queued object, taking graves first. The object is looked up and classified again
    /// because it may have moved, changed or vanished since the scan. A missing object, or one now
    /// outside the footprint, counts as done. Returns false when the job must wait for this call.
    /// </summary>
    private bool ProcessOne(Job job) {
      Queue<ZDOID> queue = job.Graves.Count > 0 ? job.Graves : job.Items;
      ZDOID id = queue.Dequeue();
      ZDO data = ZDOMan.instance.GetZDO(id);
      if (data == null || !data.IsValid()) { job.Destroying.Remove(id); return true; }
      if (!Inside(job.Record.footprint, data.GetPosition())) { job.Destroying.Remove(id); return true; }
      int kind = Kind(data.GetPrefab());
      int classification = RiftResetContentRules.Classify(kind, data.GetPrefab() == "Beyond_RiftSupplyChest".GetStableHashCode());
      if (classification == DiscardNative && ContainerInUse(data)) { queue.Enqueue(id); Status = "Close the Rift chest before reset can continue."; return false; }
      if (classification == Retain && QuestRescueNpc.Owned(data) &&
          data.GetString("mellarel.beyond.run", "") == job.Record.run && data.GetInt("mellarel.beyond.rift.slot", -1) == job.Record.slot) {
        classification = DiscardTagged;
      }
      if (kind == KindLooseItem && QuestDiscardRules.PreserveLooseItems(job.Record.preserveItems, job.Record.discardLooseItems, job.ArchiveReplay)) {
        queue.Enqueue(id);
        RetainProperty(job, data, L.Wire("Quest belongings remain. Open the quest journal to recover them or dismiss loose items."), true);
        return false;
      }
      if (classification == Retain &&
          PovSummonCleanup.InRift(data, job.Record.run, job.Record.slot))
        classification = DiscardTagged;
      if (classification < Retain) { queue.Enqueue(id); RetainProperty(job, data, "Unknown native content remains for recovery."); return false; }
      // The grave move is verified on both the record and any live instance to within 0.1 units
      // (squared distance 0.01). A mismatch throws and blocks recovery.
      if (classification == MoveGrave) {
        Vector3 destination = BeyondTombstonePatch.ReturnDestination(data, job.Record.ReturnPoint);
        if (!new PortalAnchor(destination.x, destination.y, destination.z, 0).Valid) throw new InvalidDataException("Rift grave return destination is invalid; grave retained.");
        TrialFloorReset.MoveGrave(data, job.Record.ReturnPoint);
        GameObject moved = ZNetScene.instance.FindInstance(id);
        if ((data.GetPosition() - destination).sqrMagnitude > 0.01f || (moved != null && (moved.transform.position - destination).sqrMagnitude > 0.01f))
          throw new InvalidOperationException("Rift grave relocation could not be verified; slot retained.");
        job.SavedGraves++; return true;
      }
      // Destruction is issued once per id and tracked in Destroying. If the record still exists
      // afterwards, the id goes back on Items, and later dequeues only wait for it to disappear,
      // which happens at the lookup above.
      if (classification == DiscardNative || classification == DiscardTagged) {
        if (!job.Destroying.Contains(id)) {
          job.Destroying.Add(id);
          data.SetOwner(ZDOMan.GetSessionID());
          GameObject instance = ZNetScene.instance.FindInstance(id);
          if (instance != null) ZNetScene.instance.Destroy(instance);
          else ZDOMan.instance.DestroyZDO(data);
          if (classification == DiscardTagged) job.RemovedSummons++;
          else job.Removed++;
          ZDO existing = ZDOMan.instance.GetZDO(id);
          if (existing == null || !existing.IsValid()) { job.Destroying.Remove(id); return true; }
        }
        job.Items.Enqueue(id); return false;
      }
      job.Destroying.Remove(id); return true;
    }

    /// <summary>
    /// Marks the job as held by one object. The warning is logged only when the object or the quest
    /// flag changes, so the once-a-second recheck does not repeat it.
    /// </summary>
    private void RetainProperty(Job job, ZDO data, string reason, bool questLooseItems = false) {
      GameObject entry = ZNetScene.instance.GetPrefab(data.GetPrefab());
      string description = "native=" + data.m_uid + "; prefab=" + EntryDiagnosticText.Clean(entry != null ? entry.name : "unavailable") + "; prefabHash=" + data.GetPrefab() + "; position=" + data.GetPosition().ToString("F2");
      if (job.PropertyObject != description || job.IdentifiedQuestLooseItems != questLooseItems)
        _log.LogWarning("Beyond area reset retained: run=" + job.Record.run + "; slot=" + job.Record.slot + "; archive=" + job.ArchiveReplay + "; " + description + "; reason=" + L.Resolve(reason) + " Transaction dismissal does not remove physical objects; no property was deleted by this refusal.");
      job.PropertyObject = description;
      job.IdentifiedQuestLooseItems = questLooseItems;
      job.PropertyBlocker = reason;
      job.NextPropertyCheck = Time.realtimeSinceStartup + 1;
      Status = job.PropertyBlocker;
    }

    /// <summary>
    /// Replayed receipts only credit progress and leave the job set, writing nothing. For journaled
    /// runs the receipt is written to a new uniquely named file before the record leaves the
    /// journal. The run is therefore held in at least one of the two at every point.
    /// </summary>
    private void Complete(Job job) {
      if (job.ArchiveReplay) {
        CreditCompletedCheck(job);
        _startup.Remove(job.Record.run);
        _jobs.Remove(job.Record.run);
        Status = OverallStatus("Finished " + _startupCompletedChecks + "/" + (_startupActiveRuns + _inventoryArchiveChecks) + " saved checks");
        return;
      }
      string cleanFolder = Path.Combine(_folder, "clean");
      RejectLinks(cleanFolder);
      Directory.CreateDirectory(cleanFolder);
      string archive = Path.Combine(cleanFolder, job.Record.run + "-" + Guid.NewGuid().ToString("N") + ".json");
      string text = JsonConvert.SerializeObject(new CleanReceipt {
        schema = 1, world = _world, phase = "clean", completed = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture),
        record = new Record { run = job.Record.run, slot = job.Record.slot, footprint = Clone(job.Record.footprint), returnX = job.Record.returnX, returnY = job.Record.returnY, returnZ = job.Record.returnZ, phase = job.Record.phase, created = job.Record.created, preserveItems = job.Record.preserveItems },
        items = job.Removed, graves = job.SavedGraves
      }, Formatting.Indented, Json);
      DurableNew(archive, text);
      _historyDigest.Add(Path.GetFileName(archive), Encoding.UTF8.GetBytes(text));
      // A receipt written during replay was not part of the inventory counts, so the replay pass
      // must skip it.
      if (_archivesPending) _newArchives.Add(archive);
      _data.runs.Remove(job.Record);
      Save();
      CreditCompletedCheck(job);
      // The slot's completed run is recorded only after the journal no longer holds the record.
      _clean[job.Record.slot] = job.Record.run;
      _startup.Remove(job.Record.run);
      _jobs.Remove(job.Record.run);
      Status = job.Startup ? OverallStatus("Finished " + _startupCompletedChecks + "/" + (_startupActiveRuns + _inventoryArchiveChecks) + " saved checks") :
          "Rift " + job.Record.slot + " reset complete";
      _log.LogInfo("Rift empty reset complete · run " + job.Record.run + " · slot " + job.Record.slot + " · loose items " + job.Removed + " · tagged PoV summons " + job.RemovedSummons + " · graves preserved " + job.SavedGraves);
    }
    /// <summary>
    /// Checks the size before and after reading, decodes UTF-8 with byte-order-mark detection, then
    /// validates the header and the embedded record by passing Validate a one-run journal. The
    /// returned bytes are exactly what was on disk and feed the digests.
    /// </summary>
    private RiftWalkReset.CleanReceipt ReadArchive(string path, out byte[] exactBytes) {
      RejectLinks(path);
      if (new FileInfo(path).Length > MaximumBytes) throw new InvalidDataException("Rift archive exceeds its size bound.");
      exactBytes = File.ReadAllBytes(path);
      if (exactBytes.Length > MaximumBytes) throw new InvalidDataException("Rift archive exceeds its size bound.");
      using (StreamReader reader = new StreamReader(new MemoryStream(exactBytes, false), Encoding.UTF8, true)) {
        CleanReceipt receipt = JsonConvert.DeserializeObject<CleanReceipt>(reader.ReadToEnd(), Json) ?? throw new InvalidDataException("Empty retained Rift archive.");
        DateTime completed;
        if (receipt.schema != 1 || receipt.world != _world || receipt.phase != "clean" || receipt.completed == null ||
            receipt.completed.Length > 64 || !DateTime.TryParse(receipt.completed, CultureInfo.InvariantCulture,
            DateTimeStyles.RoundtripKind, out completed) || receipt.items < 0 || receipt.graves < 0)
          throw new InvalidDataException("Unsupported or invalid Rift archive; retained.");
        Validate(new Journal { world = _world, runs = new List<Record> { receipt.record } });
        return receipt;
      }
    }

    /// <summary>
    /// Reads one receipt per call, adds its bytes to the history digest and twice its sector count
    /// to the budgets. At the end it builds a token from world, sequence and history and asks
    /// CanSkip whether the loaded proof allows skipping replay, given active work and occupancy. On
    /// a skip, replay is dropped and the budget becomes zero; otherwise the clean folder is
    /// enumerated again for replay.
    /// </summary>
    private void ReadNextInventory() {
      if (_archiveFiles == null) throw new InvalidDataException("Rift recovery inventory cursor is unavailable; retained.");
      if (_archiveFiles.MoveNext()) {
        string file = _archiveFiles.Current;
        RiftWalkReset.CleanReceipt receipt = ReadArchive(file, out byte[] exactBytes);
        _historyDigest.Add(Path.GetFileName(file), exactBytes);
        long cost = 2L * CaptureSectors(receipt.record.footprint).Count;
        _startupTotalBudget = checked(_startupTotalBudget + cost);
        _inventoryArchiveBudget = checked(_inventoryArchiveBudget + cost);
        _inventoryArchiveChecks = checked(_inventoryArchiveChecks + 1);
        Status = "Reading saved Rift recovery checks (" + (_startupActiveRuns + _inventoryArchiveChecks) + " found). Estimating the full workload…";
        return;
      }
      _archiveFiles.Dispose(); _archiveFiles = null;
      _historyInventoried = true;
      _inventoryDigest = _historyDigest.Digest;
      string token = RiftRecoveryCheckpoint.CreateToken(_world, _data.sequence, _historyDigest.Count, _inventoryDigest);
      string loaded = RiftRecoverySaveProof.LoadedToken(_world);
      if (RiftRecoveryCheckpoint.CanSkip(loaded, token, loaded != null,
          _startup.Count != 0 || _data.runs.Count != 0, _startupOccupied || RiftAreaOccupied())) {
        _savedCleanVerified = true;
        _inventoryPending = _archivesPending = false;
        _startupTotalBudget = 0;
        BeginProgress();
        Status = "Saved Rift cleanup verified; no historical native scans needed.";
        _log.LogInfo("Rift saved-clean proof matched loaded native world: historical checks=" + _historyDigest.Count +
            "; native sector replay skipped; occupancy/return safeguards retained.");
        return;
      }
      string cleanFolder = Path.Combine(_folder, "clean"); RejectLinks(cleanFolder);
      // The second CanSkip call reports whether history alone matches, with active work and
      // occupancy both passed as false.
      _log.LogInfo("Rift saved-clean proof requires verification: supported=" + RiftRecoverySaveProof.Supported +
          "; loaded proof=" + (loaded != null) + "; matching history=" +
          RiftRecoveryCheckpoint.CanSkip(loaded, token, loaded != null, false, false) +
          "; active work=" + (_startup.Count != 0 || _data.runs.Count != 0) +
          "; recovering occupancy=" + (_startupOccupied || RiftAreaOccupied()) +
          ". A different profile's history or a newer run requires verification; a mod version alone does not.");
      _archiveFiles = Directory.EnumerateFiles(cleanFolder, "*.json", SearchOption.TopDirectoryOnly).GetEnumerator();
      BeginProgress();
      _inventoryPending = false;
      Status = OverallStatus("Preparing " + (_startupActiveRuns + _inventoryArchiveChecks) + " saved checks");
      _log.LogInfo("Rift startup recovery inventory counted: active runs=" + _startupActiveRuns + "; historical checks=" +
          _inventoryArchiveChecks + "; weighted sector units=" + _startupTotalBudget +
          ". Exact historical return points and original receipts are retained.");
    }

    /// <summary>
    /// Turns at most one receipt per call into a replay job, examining at most five entries. At the
    /// end, the replay's count, budget and digest must equal the inventory's, so any receipt added,
    /// removed or changed in between blocks recovery. Each record is forced into the reset phase
    /// and checked against the inventory limits before it is added.
    /// </summary>
    private void ReadNextArchive() {
      Status = OverallStatus("Preparing the next saved area check");
      if (_archiveFiles == null) throw new InvalidDataException("Rift archive cursor is unavailable; retained.");
      for (int tryCount = 0; tryCount < 5; tryCount++) {
        if (!_archiveFiles.MoveNext()) {
          if (_startupArchiveChecks != _inventoryArchiveChecks || _loadedArchiveBudget != _inventoryArchiveBudget ||
              _replayedDigest.Digest != _inventoryDigest)
            throw new InvalidDataException("Rift recovery history changed after its workload was counted; evidence retained.");
          _archiveFiles.Dispose(); _archiveFiles = null; _archivesPending = false; _newArchives.Clear();
          Status = OverallStatus("Finalizing recovery readiness"); return;
        }
        string file = _archiveFiles.Current;
        if (_newArchives.Contains(file)) continue;
        RiftWalkReset.CleanReceipt receipt = ReadArchive(file, out byte[] exactBytes);
        _replayedDigest.Add(Path.GetFileName(file), exactBytes);
        receipt.record.phase = "reset";
        Job job = new Job(receipt.record, true);
        long replayBudget = checked(_loadedArchiveBudget + job.ProgressBudget);
        if (_startupArchiveChecks >= _inventoryArchiveChecks || replayBudget > _inventoryArchiveBudget)
          throw new InvalidDataException("Rift recovery history grew after its workload was counted; evidence retained.");
        _jobs.Add(receipt.record.run, job);
        _startup.Add(receipt.record.run);
        _startupArchiveChecks++;
        _loadedArchiveBudget = replayBudget;
        Status = CheckStatus(job);
        return;
      }
    }
    /// <summary>
    /// True when a live instance of the record has a Container that reports it is in use. Without a
    /// live instance the answer is false.
    /// </summary>
    private static bool ContainerInUse(ZDO data) {
      GameObject entry = ZNetScene.instance.FindInstance(data.m_uid);
      Container container = entry != null ? entry.GetComponent<Container>() : null;
      return container != null && container.IsInUse();
    }

    /// <summary>
    /// Grave is checked before container and loose item, so a prefab with several components gets
    /// the first match. Unregistered prefabs return -1 and are not cached, and the cache throws
    /// once it holds 4096 prefabs.
    /// </summary>
    private int Kind(int prefab) {
      if (_kinds.TryGetValue(prefab, out int cached)) return cached;
      GameObject entry = ZNetScene.instance.GetPrefab(prefab);
      if (entry == null) return -1;
      int kind = entry.GetComponent<TombStone>() != null ? KindGrave : entry.GetComponent<Container>() != null ? KindContainer :
          entry.GetComponent<ItemDrop>() != null ? KindLooseItem : KindOther;
      if (_kinds.Count >= 4096) throw new InvalidDataException("Rift reset prefab cache exceeds its bound.");
      _kinds.Add(prefab, kind);
      return kind;
    }

    /// <summary>
    /// Same position sources as RiftAreaOccupied, but tested against one run's footprint rather
    /// than the slot areas.
    /// </summary>
    private static bool PhysicalPlayer(RiftWalkRectangle[] footprint) {
      foreach (Player player in Player.GetAllPlayers()) if (player != null && Inside(footprint, player.transform.position)) return true;
      foreach (ZNetPeer peer in ZNet.instance.GetPeers()) {
        if (!peer.IsReady()) continue;
        ZDO character = ZDOMan.instance.GetZDO(peer.m_characterID);
        if (Inside(footprint, character != null ? character.GetPosition() : peer.m_refPos)) return true;
      }
      return false;
    }
    /// <summary>
    /// Non-finite coordinates are never inside. Each rectangle is centred on x and z with half
    /// extents and an inclusive y range. For example, x 100 with halfX 10 admits x from 90 to 110.
    /// </summary>
    private static bool Inside(RiftWalkRectangle[] footprint, Vector3 point) {
      if (float.IsNaN(point.x) || float.IsNaN(point.y) || float.IsNaN(point.z) ||
          float.IsInfinity(point.x) || float.IsInfinity(point.y) || float.IsInfinity(point.z)) return false;
      foreach (RiftWalkRectangle bounds in footprint) {
        if (Mathf.Abs(point.x - bounds.x) <= bounds.halfX && Mathf.Abs(point.z - bounds.z) <= bounds.halfZ &&
            point.y >= bounds.minY && point.y <= bounds.maxY) return true;
      }
      return false;
    }
    /// <summary>
    /// Maps the footprint to zone coordinates through ZoneSystem.GetZone; the list length fixes a
    /// job's budget at two units per sector.
    /// </summary>
    private static List<Vector2s> CaptureSectors(RiftWalkRectangle[] footprint) {
      List<Vector2s> sectors = new List<Vector2s>();
      foreach (ValueTuple<short, short> sector in RiftWalkContent.CaptureRecoverySectors(footprint,
          (float x, float z) => { Vector2s value = ZoneSystem.GetZone(new Vector3(x, 0, z)); return new ValueTuple<short, short>(value.x, value.y); })) {
        sectors.Add(new Vector2s(sector.Item1, sector.Item2));
      }
      return sectors;
    }
    /// <summary>
    /// Shared by load, Save and ReadArchive. Run identities and slots must each be unique within
    /// the journal, and every record must pass the footprint, discard-flag, return-point, phase and
    /// timestamp checks.
    /// </summary>
    private void Validate(Journal data) {
      if (data.schema != 1 || data.world != _world || data.sequence < 0 || data.runs == null || data.runs.Count > 4) throw new InvalidDataException("Unsupported or corrupt Rift journal; original retained.");
      HashSet<string> runs = new HashSet<string>(StringComparer.Ordinal); HashSet<int> slots = new HashSet<int>();
      foreach (Record record in data.runs) {
        string validationMessage;
        if (record == null || !SafeRun(record.run) || !runs.Add(record.run) || !slots.Add(record.slot) ||
            !RiftWalkContent.TryValidateFootprint(record.footprint, record.slot, out validationMessage, record.preserveItems) ||
            !QuestDiscardRules.ValidRecord(record.preserveItems, record.discardLooseItems, record.phase == "reset") ||
            !(new PortalAnchor(record.returnX, record.returnY, record.returnZ, 0).Valid) ||
            !(record.phase == "active" || record.phase == "reset") || record.created == null || record.created.Length > 64 ||
            !DateTime.TryParse(record.created, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out _))
          throw new InvalidDataException("Invalid Rift recovery record; original retained.");
      }
    }
    /// <summary>
    /// Validates, bumps the sequence, serializes, and checks both the size and a full round trip
    /// before touching disk. The text goes to a fresh temporary file first. An existing primary is
    /// then replaced, keeping its previous contents as a uniquely named file in history; otherwise
    /// the temporary file is moved into place. A final readback must match the text exactly.
    /// </summary>
    private void Save() {
      RiftResetPathBudget.Validate(_folder);
      Validate(_data);
      if (_data.sequence == long.MaxValue) throw new InvalidDataException("Rift journal sequence exhausted; evidence retained.");
      _data.sequence++;
      string text = JsonConvert.SerializeObject(_data, Formatting.Indented, Json);
      if (Encoding.UTF8.GetByteCount(text) > MaximumBytes) throw new InvalidDataException("Rift journal exceeds its size bound.");
      Validate(JsonConvert.DeserializeObject<Journal>(text, Json) ?? throw new InvalidDataException("Rift journal serialization lost state."));
      RejectLinks(_path); Directory.CreateDirectory(_folder); string temporary = RiftResetPathBudget.Temporary(_folder);
      DurableNew(temporary, text);
      if (File.Exists(_path)) {
        string folder = Path.Combine(_folder, "history"); RejectLinks(folder); Directory.CreateDirectory(folder);
        File.Replace(temporary, _path, Path.Combine(folder, Guid.NewGuid().ToString("N") + ".json"));
      } else {
        File.Move(temporary, _path);
      }
      if (!string.Equals(File.ReadAllText(_path, Encoding.UTF8), text, StringComparison.Ordinal)) throw new IOException("Rift journal readback differs; originals retained.");
    }

    /// <summary>
    /// CreateNew fails if the file already exists, and Flush(true) asks the operating system to
    /// write the bytes to disk before returning.
    /// </summary>
    private static void DurableNew(string path, string text) {
      RecoveryFilePaths.Validate(path); RejectLinks(path); byte[] bytes = Encoding.UTF8.GetBytes(text);
      using (FileStream stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { stream.Write(bytes, 0, bytes.Length); stream.Flush(true); }
    }

    private static void RejectLinks(string path) { StoragePathGuard.RejectLinks(path); }

    /// <summary>
    /// True as soon as one file in the folder matches the pattern.
    /// </summary>
    private static bool HasInterruptedWrite(string folder, string pattern) {
      using (IEnumerator<string> value = Directory.EnumerateFiles(folder, pattern, SearchOption.TopDirectoryOnly).GetEnumerator())
        return value.MoveNext();
    }

    /// <summary>
    /// Also requires the world UID captured at construction, so a different world loaded later
    /// never counts as available.
    /// </summary>
    private bool WorldAvailable() => ZNet.instance != null && ZNet.instance.IsServer() &&
        ZNet.instance.GetWorldUID() == _world && ZDOMan.instance != null && ZNetScene.instance != null;
    private void RequireReady() { if (!StartupReady) throw new InvalidOperationException(Status); }
    /// <summary>
    /// Nothing in this class clears _blocked once it is set, so every later entry point returns
    /// early or reports not ready.
    /// </summary>
    private void Block(string message, Exception error) { _blocked = true; Status = message + ": " + error.Message; _archiveFiles?.Dispose(); _archiveFiles = null; _log.LogError(Status + Environment.NewLine + error); }
    /// <summary>
    /// One to 96 letters, digits, underscores or hyphens. \z anchors the true end of the string, so
    /// a trailing newline does not match.
    /// </summary>
    private static readonly Regex Safe = new Regex("^[A-Za-z0-9_-]{1,96}\\z", RegexOptions.CultureInvariant);
    private static bool SafeRun(string run) => run != null && Safe.IsMatch(run);
    private static RiftWalkRectangle[] Clone(RiftWalkRectangle[] input) {
      RiftWalkRectangle[] output = new RiftWalkRectangle[input.Length]; for (int i = 0; i < output.Length; i++) output[i] = new RiftWalkRectangle { x = input[i].x, z = input[i].z, halfX = input[i].halfX, halfZ = input[i].halfZ, minY = input[i].minY, maxY = input[i].maxY };
      return output;
    }
    /// <summary>
    /// Compares slot, item flag, return point and every rectangle bound. Run identity, phase and
    /// timestamps are not part of the comparison.
    /// </summary>
    private static bool Same(Record a, Record b) => a.preserveItems == b.preserveItems && a.slot == b.slot && a.returnX == b.returnX && a.returnY == b.returnY && a.returnZ == b.returnZ && a.footprint.Length == b.footprint.Length && SameBounds(a.footprint, b.footprint);
    private static bool SameBounds(RiftWalkRectangle[] a, RiftWalkRectangle[] b) {
      for (int i = 0; i < a.Length; i++) if (a[i].x != b[i].x || a[i].z != b[i].z || a[i].halfX != b[i].halfX || a[i].halfZ != b[i].halfZ || a[i].minY != b[i].minY || a[i].maxY != b[i].maxY) return false;
      return true;
    }
    /// <summary>
    /// No type names or metadata are honoured, unknown properties are an error, collections are
    /// replaced rather than appended to, and nesting is limited to depth 16.
    /// </summary>
    private static readonly JsonSerializerSettings Json = new JsonSerializerSettings {
      TypeNameHandling = TypeNameHandling.None, MetadataPropertyHandling = MetadataPropertyHandling.Ignore,
      MissingMemberHandling = MissingMemberHandling.Error, ObjectCreationHandling = ObjectCreationHandling.Replace,
      MaxDepth = 16, FloatParseHandling = FloatParseHandling.Double
    };
    /// <summary>
    /// Current time in milliseconds, handed to the work pump together with the step function.
    /// </summary>
    private static readonly Func<double> RecoveryClock = () => Stopwatch.GetTimestamp() * 1000d / Stopwatch.Frequency;
    [JsonObject(MemberSerialization.OptIn)] private sealed class Record {
      /// <summary>
      /// The item flags populate their defaults, so records written without them load with false,
      /// while every other field is required.
      /// </summary>
      [JsonProperty(Required = Required.Always)] public int slot; [JsonProperty(Required = Required.Always)] public float returnX; [JsonProperty(Required = Required.Always)] public float returnY; [JsonProperty(Required = Required.Always)] public float returnZ; [JsonProperty(DefaultValueHandling = DefaultValueHandling.Populate)] public bool preserveItems; [JsonProperty(DefaultValueHandling = DefaultValueHandling.Populate)] public bool discardLooseItems;
      public Vector3 ReturnPoint => new Vector3(returnX, returnY, returnZ);
      [JsonProperty(Required = Required.Always)] public string run = "";
      [JsonProperty(Required = Required.Always)] public RiftWalkRectangle[] footprint = Array.Empty<RiftWalkRectangle>();
      [JsonProperty(Required = Required.Always)] public string phase = "active"; [JsonProperty(Required = Required.Always)] public string created = "";
    }
    /// <summary>
    /// Root of the journal file: schema, world, a sequence that Save increments on every write, and
    /// at most four runs.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)] private sealed class Journal { [JsonProperty(Required = Required.Always)] public int schema = 1; [JsonProperty(Required = Required.Always)] public long world; [JsonProperty(Required = Required.Always)] public long sequence; [JsonProperty(Required = Required.Always)] public List<Record> runs = new List<Record>(); }
    /// <summary>
    /// Receipt for one completed run, with counts of removed items and preserved graves;
    /// ReadArchive rejects negative counts.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)] private sealed class CleanReceipt { [JsonProperty(Required = Required.Always)] public int schema = 1; [JsonProperty(Required = Required.Always)] public long world; [JsonProperty(Required = Required.Always)] public string phase = "clean"; [JsonProperty(Required = Required.Always)] public string completed = ""; [JsonProperty(Required = Required.Always)] public Record record = new Record(); [JsonProperty(Required = Required.Always)] public int items; [JsonProperty(Required = Required.Always)] public int graves; }
    /// <summary>
    /// Per-run scan state. Sector and Item point at the current position, Found counts objects
    /// queued this pass, and Pass starts at 1. Destroying holds ids whose destruction was already
    /// issued.
    /// </summary>
    private sealed class Job {
      public readonly Record Record; public readonly List<Vector2s> Sectors; public readonly List<ZDO> Nearby = new List<ZDO>();
      public readonly Queue<ZDOID> Graves = new Queue<ZDOID>(); public readonly Queue<ZDOID> Items = new Queue<ZDOID>(); public readonly HashSet<ZDOID> Destroying = new HashSet<ZDOID>();
      /// <summary>
      /// ProgressBudget is twice the sector count. Startup is true for replayed receipts as well as
      /// for runs journaled at load.
      /// </summary>
      public int Sector, Item, Found, Removed, RemovedSummons, SavedGraves, Pass = 1; public long ScannedSectors, ProgressCredit; public float NextPropertyCheck; public bool Loaded; public string PropertyBlocker = ""; public string PropertyObject = ""; public readonly string ChoiceToken = Guid.NewGuid().ToString("N"); public readonly string ChoiceHash; public bool IdentifiedQuestLooseItems; public long ProgressBudget => 2L * Sectors.Count; public readonly bool ArchiveReplay, Startup;
      public Job(Record record, bool archiveReplay = false, bool startup = false) {
        Record = record; ArchiveReplay = archiveReplay; Startup = startup || archiveReplay;
        Sectors = RiftWalkReset.CaptureSectors(record.footprint);
        // Lower-case hex SHA-256 of run, slot and creation time joined with "|". It is stable for
        // the same record across restarts, unlike ChoiceToken.
        using (System.Security.Cryptography.SHA256 digest = System.Security.Cryptography.SHA256.Create()) ChoiceHash = BitConverter.ToString(digest.ComputeHash(Encoding.UTF8.GetBytes(record.run + "|" + record.slot + "|" + record.created))).Replace("-", "").ToLowerInvariant();
      }
    }
    /// <summary>
    /// Snapshot handed out by RetainedQuestChoices; Checking is true while the job has no property
    /// blocker.
    /// </summary>
    internal readonly struct QuestPropertyChoice {
      internal readonly string Run; internal readonly string Token; internal readonly string Hash; internal readonly int Slot; internal readonly bool Checking;
      internal QuestPropertyChoice(string run, int slot, string token, string hash, bool checking) { Run = run; Slot = slot; Token = token; Hash = hash; Checking = checking; }
    }
  }
}
