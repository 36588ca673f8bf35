/*
 * Keeps a durable JSON journal of up to four Rift slots whose contents must be emptied, and on the
 * server replays that cleanup at startup before new entries are allowed. The constructor loads and
 * validates the journal and puts every retained run into reset. If a "clean" folder exists, it
 * also opens a cursor over the saved clean receipts. Tick passes a small time budget to
 * RiftRecoveryWorkPump, which calls TickRecovery repeatedly: it first counts the receipts
 * (ReadNextInventory, which may skip replay when a saved-world token matches), then works through
 * reset jobs slot by slot, and only when none is pending replays one receipt at a time
 * (ReadNextArchive). Each job scans its footprint sectors in repeated passes until a pass finds
 * nothing to move or remove; Complete then writes a receipt and drops the journal record. Any
 * exception goes to Block, which stops all further work until a new instance is made.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using BepInEx.Logging;
using Beyond.Core;
using Beyond.Plugin.Integration;
using Newtonsoft.Json;
using UnityEngine;

namespace Beyond.Plugin.World
{
    /// <summary>Server-only crash-safe cleanup for re-entrant Rift places.</summary>
    internal sealed class RiftWalkReset : IDisposable
    {
        /// <summary>
        /// Size cap in bytes (4 × 1024 × 1024) for the journal and for each receipt. It is checked
        /// on the file length before reading and again on the exact serialized text in Save.
        /// </summary>
        private const int MaximumBytes = 4194304;
        /// <summary>
        /// Upper bound on the ZDO records one sector lookup may return; a larger list throws and
        /// blocks, so the scan never walks an unbounded list.
        /// </summary>
        private const int MaximumSectorRecords = 16384;
        private readonly ManualLogSource _log;
        /// <summary>
        /// Bound once to TickRecovery so every Tick hands the pump the same delegate instance.
        /// </summary>
        private readonly Func<double, bool> _recoveryStep;
        /// <summary>
        /// World UID captured at construction. WorldAvailable compares the live UID against it, so
        /// all work pauses if another world is loaded.
        /// </summary>
        private long _world;
        /// <summary>
        /// Set only by Block and never cleared; public calls, readiness and TickRecovery all return
        /// early or report false once it is set.
        /// </summary>
        private bool _blocked;
        /// <summary>
        /// Slot (0–3) where the next round-robin job search begins in TickRecovery.
        /// </summary>
        private int _cursor;
        private IEnumerator<string> _archiveFiles;
        /// <summary>
        /// True while saved receipts still need native replay; cleared when replay ends or the
        /// saved-clean token matches.
        /// </summary>
        private bool _archivesPending;
        /// <summary>
        /// True while the first, counting pass over receipts is running; while it holds,
        /// TickRecovery does nothing else.
        /// </summary>
        private bool _inventoryPending;
        private IDisposable _saveProof;
        /// <summary>
        /// Set once every receipt has been counted into _historyDigest; SaveProofToken returns null
        /// until then.
        /// </summary>
        private bool _historyInventoried;
        /// <summary>
        /// Set when the loaded save token matches the counted history, which skips replay but keeps
        /// the occupancy wait in StartupReady.
        /// </summary>
        private bool _savedCleanVerified;
        /// <summary>
        /// Sticky flag: any player seen in any Rift slot before readiness was reported. It disables
        /// the save-proof token for the rest of this instance.
        /// </summary>
        private bool _startupOccupied;
        /// <summary>
        /// Sticky flag set after readiness when a player is found in a slot that has no journal
        /// record; it also disables the save-proof token.
        /// </summary>
        private bool _untrackedOccupancy;
        /// <summary>
        /// Weighted progress units for startup: two units per sector for each retained run and each
        /// counted receipt.
        /// </summary>
        private long _startupTotalBudget;
        /// <summary>
        /// Portion of _startupTotalBudget that comes from receipts; replay must add up to exactly
        /// this value.
        /// </summary>
        private long _inventoryArchiveBudget;
        /// <summary>
        /// Units added so far by replayed receipts; compared against _inventoryArchiveBudget both
        /// during and at the end of replay.
        /// </summary>
        private long _loadedArchiveBudget;
        /// <summary>
        /// Number of receipts found by the counting pass.
        /// </summary>
        private long _inventoryArchiveChecks;
        private long _startupCompletedChecks;
        private long _startupScanPasses;
        private double _startupLastAdvance;
        private int _startupActiveRuns;
        private int _startupArchiveChecks;
        private bool _startupReported;
        /// <summary>
        /// Live jobs keyed by run id (ordinal). It holds normal runs, retained startup runs and
        /// replayed receipts, and an entry is removed when its job completes.
        /// </summary>
        private readonly Dictionary<string, Job> _jobs = new Dictionary<string, Job>(StringComparer.Ordinal);
        /// <summary>
        /// Cache from prefab hash to the kind code computed by Kind.
        /// </summary>
        private readonly Dictionary<int, int> _kinds = new Dictionary<int, int>();
        /// <summary>
        /// Run ids whose startup check has not finished; StartupReady needs this set to be empty.
        /// </summary>
        private readonly HashSet<string> _startup = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Receipt paths written by Complete while replay is still pending. ReadNextArchive skips
        /// them because they were not counted, so they would break the digest and budget match.
        /// </summary>
        private readonly HashSet<string> _newArchives = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Per slot, the run id that last completed there in this process. It is memory only: set
        /// by Complete and cleared when Track reserves the slot again.
        /// </summary>
        private readonly string[] _clean = new string[4];
        private Journal _data = new Journal();
        private string _path = "";
        private string _folder = "";
        private readonly RiftRecoveryProgress _progress = new RiftRecoveryProgress();
        /// <summary>
        /// Digest of receipt file names and bytes, filled by the counting pass and by every receipt
        /// written later; it feeds the save-proof token.
        /// </summary>
        private readonly RiftRecoveryHistoryDigest _historyDigest = new RiftRecoveryHistoryDigest();
        /// <summary>
        /// Digest of the receipts actually replayed; at the end of replay it must equal
        /// _inventoryDigest.
        /// </summary>
        private readonly RiftRecoveryHistoryDigest _replayedDigest = new RiftRecoveryHistoryDigest();
        /// <summary>
        /// Snapshot of _historyDigest taken when counting ends, before any new receipt is added.
        /// </summary>
        private string _inventoryDigest = "";
        private readonly long _startupStarted = Stopwatch.GetTimestamp();

        /// <summary>
        /// Ready when nothing is blocked, every startup check is done, replay has finished and the
        /// world is live. If the saved-clean shortcut was taken, any player still standing in a
        /// Rift also holds readiness until it has been reported once. For example, a matched token
        /// with a player in slot 2 stays not-ready until that player leaves.
        /// </summary>
        public bool StartupReady =>
            !_blocked && _startup.Count == 0 && !_archivesPending && WorldAvailable() && (!_savedCleanVerified || _startupReported || !RiftAreaOccupied());

        public string Status { get; private set; } = "Preparing Rift recovery…";

        /// <summary>
        /// Any failure during loading is caught at the end of this constructor and turned into a
        /// permanent Block rather than thrown to the caller.
        /// </summary>
        public RiftWalkReset(ManualLogSource log)
        {
            _log = log;
            _recoveryStep = TickRecovery;
            try
            {
                // Only a host that owns the ZDO store and the scene can run the cleanup.
                if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null || ZNetScene.instance == null)
                    throw new InvalidOperationException("Rift reset requires a loaded host world.");
                _world = ZNet.instance.GetWorldUID();
                _folder = Path.Combine(BeyondDataPaths.World(_world), "rift-walk");
                // Checks the folder path against the path budget before any file under it is
                // touched.
                RiftResetPathBudget.Validate(_folder);
                _path = Path.Combine(_folder, "active-v1.json");
                // Refuses a journal path that resolves through a link, as StoragePathGuard
                // decides.
                RejectLinks(_path);
                if (Directory.Exists(_path)) throw new InvalidDataException("Rift journal path is a directory; original retained.");
                // Leftover write files mean an earlier Save or DurableNew stopped part way
                // through; the code refuses to guess which copy is current.
                if (Directory.Exists(_folder) && (HasInterruptedWrite(_folder, "active-v1.json.write-*") || HasInterruptedWrite(_folder, ".r-*.tmp")))
                    throw new InvalidDataException("Interrupted Rift journal write retained; manual recovery required.");
                if (File.Exists(_path))
                {
                    // The length is checked before ReadAllText so an oversized file is never
                    // loaded into memory.
                    if (new FileInfo(_path).Length > MaximumBytes) throw new InvalidDataException("Rift journal exceeds its size bound.");
                    // A JSON literal null deserializes to null and is treated as a corrupt
                    // journal.
                    _data = JsonConvert.DeserializeObject<Journal>(File.ReadAllText(_path, Encoding.UTF8), Json) ?? throw new InvalidDataException("Empty Rift journal.");
                    Validate(_data);
                }
                else
                {
                    // A missing journal next to history, clean receipts or backup files means it
                    // was lost. Starting empty would forget slots that still need cleaning, so
                    // loading stops.
                    if (Directory.Exists(Path.Combine(_folder, "history")) || Directory.Exists(Path.Combine(_folder, "clean")) ||
                        File.Exists(_path + ".bak") || File.Exists(_path + ".tmp"))
                        throw new InvalidDataException("Rift primary is missing with retained recovery evidence; refusing fresh state.");
                    _data = new Journal { world = _world };
                }
                bool migrated = false;
                // Each retained run becomes a startup job and counts toward the startup budget. An
                // "active" run is switched to "reset", because nobody can still be mid-run after a
                // restart.
                foreach (Record record in _data.runs)
                {
                    Job job = new Job(record, false, true);
                    _startup.Add(record.run);
                    _jobs.Add(record.run, job);
                    // Overflow in the checked sum throws and blocks instead of wrapping.
                    _startupTotalBudget = checked(_startupTotalBudget + job.ProgressBudget);
                    if (record.phase != "reset")
                    {
                        record.phase = "reset";
                        migrated = true;
                    }
                }
                // All phase changes are written in a single Save.
                if (migrated) Save();
                string folder = Path.Combine(_folder, "clean");
                RejectLinks(folder);
                if (Directory.Exists(folder))
                {
                    // When receipts exist, counting runs first and progress starts only after it.
                    _archiveFiles = Directory.EnumerateFiles(folder, "*.json", SearchOption.TopDirectoryOnly).GetEnumerator();
                    _archivesPending = _inventoryPending = true;
                }
                _startupActiveRuns = _startup.Count;
                // Without a clean folder there is no history to count, so the digest is complete
                // at once and progress starts now.
                _historyInventoried = !_inventoryPending;
                // The registered provider is asked for SaveProofToken; the handle is released in
                // Dispose.
                _saveProof = RiftRecoverySaveProof.RegisterProvider(SaveProofToken);
                if (!_inventoryPending) BeginProgress();
                Status = _inventoryPending ? "Reading saved Rift recovery checks before cleanup. Estimating the full workload…" :
                    _startup.Count == 0 ? "Rift recovery ready" : OverallStatus("Preparing interrupted Rift cleanup");
                _log.LogInfo("Rift startup recovery started before new entry: retained active runs=" + _startupActiveRuns + "; historical footprints pending=" + _archivesPending + ". Inventories and graves remain protected.");
                _log.LogInfo("Rift saved-clean shortcut: audited native snapshot support=" + RiftRecoverySaveProof.Supported + "; loaded token present=" + (RiftRecoverySaveProof.LoadedToken(_world) != null) + ". Missing proof retains full recovery.");
                // With no retained runs and no receipts, readiness is reached and reported here
                // straight away.
                ReportStartupReady();
            }
            catch (Exception error) { Block("Rift recovery unavailable; original evidence retained", error); }
        }

        public void Dispose()
        {
            // Unregisters the save-proof provider and releases the receipt cursor; the journal on
            // disk is left as it is.
            _saveProof?.Dispose();
            _saveProof = null;
            _archiveFiles?.Dispose();
            _archiveFiles = null;
            _jobs.Clear();
            _kinds.Clear();
        }

        /// <summary>Durably journal a new occupancy before reserving its supported action budget.</summary>
        public void Track(string run, int slot, RiftWalkRectangle[] footprint, Vector3 returnPoint, bool preserveItems = false)
        {
            // Throws with the current Status text as the message until startup recovery is ready.
            RequireReady();
            // Checks the run id characters, the footprint for this slot, and that the return point
            // is a valid outdoor anchor.
            if (!SafeRun(run) || !RiftWalkContent.TryValidateFootprint(footprint, slot, out _, preserveItems) ||
                !new PortalAnchor(returnPoint.x, returnPoint.y, returnPoint.z, 0).Valid) throw new InvalidOperationException("Invalid Rift cleanup identity, footprint or outdoor return point.");
            // The footprint is deep-copied so later changes to the caller's array cannot alter the
            // journaled record.
            Record record = new Record { run = run, slot = slot, footprint = Clone(footprint), preserveItems = preserveItems,
                returnX = returnPoint.x, returnY = returnPoint.y, returnZ = returnPoint.z,
                created = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture) };
            // A run id recorded as the last completion in any slot cannot start again. Only the
            // latest completion per slot is held in memory, and only since this instance started.
            for (int index = 0; index < _clean.Length; index++) if (_clean[index] == run)
                    throw new InvalidOperationException("A completed Rift run identity cannot be reused.");
            // A repeat call for an "active" run with an identical slot, footprint, return point
            // and preserve flag returns without change; any other match on run id conflicts.
            foreach (Record existing in _data.runs)
            {
                if (existing.run == run)
                {
                    if (existing.phase == "active" && Same(existing, record)) return;
                    throw new InvalidOperationException("Rift identity conflicts with retained recovery evidence.");
                }
                // A different run in the same slot is refused until that slot's record is removed
                // by Complete.
                if (existing.slot == slot) throw new InvalidOperationException("Rift slot still requires empty-reset completion.");
            }
            if (_data.runs.Count >= 4) throw new InvalidOperationException("All Rift cleanup slots are reserved.");
            Job job = new Job(record);
            _data.runs.Add(record);
            // The job is registered and the slot's completed marker cleared only after the journal
            // has been written. A failed write blocks all recovery and rethrows to the caller.
            try { Save(); _jobs.Add(run, job); _clean[slot] = null; }
            catch (Exception error) { Block("Cannot checkpoint Rift entry; objects and evidence retained", error); throw; }
        }

        /// <summary>Request reset only after durable identity and return point exist.</summary>
        public void RequestReset(string run)
        {
            // Unknown runs and runs already in reset are ignored, so repeated calls do nothing.
            if (_blocked || !_jobs.TryGetValue(run, out Job job) || job.Record.phase == "reset") return;
            if (!WorldAvailable()) return;
            // TickRecovery only picks jobs in the "reset" phase, so the scan starts after this
            // write.
            job.Record.phase = "reset";
            try { Save(); }
            catch (Exception error) { Block("Cannot checkpoint Rift reset; objects and evidence retained", error); }
        }

        /// <summary>
        /// Only for live, non-startup jobs once readiness has been reported; QuestDiscardRules
        /// decides from the preserve flag, the discard flag and the reset phase.
        /// </summary>
        public bool CanResumeQuest(string run) =>
            !_blocked && WorldAvailable() && _startupReported && _jobs.TryGetValue(run, out Job job) && !job.Startup && !job.ArchiveReplay &&
            QuestDiscardRules.CanResume(job.Record.preserveItems, job.Record.discardLooseItems, job.Record.phase == "reset");
        /// <summary>
        /// A non-empty PropertyBlocker means the last scan stopped on content it had to keep.
        /// </summary>
        public bool HasRetainedQuestProperty(string run) => CanResumeQuest(run) && _jobs.TryGetValue(run, out Job job) && job.PropertyBlocker.Length > 0;
        /// <summary>Exact inputs for the shared keep-or-lose consent affordance; no native objects are exposed.</summary>
        internal QuestPropertyChoice[] RetainedQuestChoices()
        {
            // Lists every reset job that preserves items and has not opted to discard them.
            // Checking is true while no blocker has been recorded yet.
            List<QuestPropertyChoice> choices = new List<QuestPropertyChoice>();
            if (_blocked || !WorldAvailable()) return choices.ToArray();
            foreach (Job job in _jobs.Values)
                if (!job.ArchiveReplay && job.Record.preserveItems && !job.Record.discardLooseItems && job.Record.phase == "reset")
                    choices.Add(new QuestPropertyChoice(job.Record.run, job.Record.slot, job.ChoiceToken, job.ChoiceHash, job.PropertyBlocker.Length == 0));
            return choices.ToArray();
        }
        /// <summary>Elect forfeiture of loose personal property so reset can resume without changing the quest.</summary>
        public bool DismissQuestItems(string run, bool legacyHost = false)
        {
            // A legacy host skips the CanResumeQuest gate but still needs the discard rules to
            // allow it and nobody physically inside the footprint.
            if (_blocked || !WorldAvailable() || !_jobs.TryGetValue(run, out Job job) || job.ArchiveReplay ||
                !QuestDiscardRules.CanResume(job.Record.preserveItems, job.Record.discardLooseItems, job.Record.phase == "reset") ||
                (!legacyHost && !CanResumeQuest(run)) || PhysicalPlayer(job.Record.footprint)) return false;
            job.Record.discardLooseItems = true;
            // On success the blocker and its one-second hold are cleared so the next tick rescans.
            // If the write fails, the in-memory flag is reverted and the error rethrown without
            // blocking.
            try { Save(); job.PropertyBlocker = ""; job.NextPropertyCheck = 0; return true; }
            catch { job.Record.discardLooseItems = false; throw; }
        }
        public bool ResumeQuest(string run)
        {
            if (!CanResumeQuest(run)) return false;
            Record record = _jobs[run].Record;
            // Going back to "active" replaces the job, which drops its sector position, pass count
            // and queues; a later reset starts scanning from the first sector.
            record.phase = "active";
            try { Save(); _jobs[run] = new Job(record); return true; }
            catch (Exception error) { Block("Cannot checkpoint quest retrieval; original support retained", error); return false; }
        }
        /// <summary>True only for an explicitly completed empty-reset marker.</summary>
        public bool Clean(string run)
        {
            // False while the run still has a job. True only if the run is the last completion
            // held for some slot in this process, so runs completed before a restart report false.
            if (_blocked || !WorldAvailable() || _jobs.ContainsKey(run)) return false;
            for (int index = 0; index < _clean.Length; index++) if (_clean[index] != null && _clean[index] == run) return true;
            return false;
        }
        /// <summary>True only when startup recovery owns no slot or reserved occupancy for this Rift.</summary>
        public bool SlotClean(int slot)
        {
            // A slot is free only after startup readiness and when no journal record, active or
            // resetting, names it.
            if (!StartupReady || slot < 0 || slot >= 4) return false;
            foreach (Record record in _data.runs) if (record.slot == slot) return false;
            return true;
        }

        /// <summary>
        /// The pump budget is capped at one millisecond, and time spent on the occupancy checks
        /// below is taken out of it. For example, a request of 5 ms gives 1 ms; if the checks took
        /// 0.3 ms, the pump gets 0.7 ms.
        /// </summary>
        public void Tick(double preparationBudgetMilliseconds = 1)
        {
            long preparationStarted = Stopwatch.GetTimestamp();
            double pumpBudget = Math.Min(1, preparationBudgetMilliseconds);
            if (WorldAvailable())
            {
                // Before readiness, any occupied slot counts; afterwards only slots without a
                // journal record count. Both flags stay set once raised.
                if (!_startupReported) _startupOccupied |= RiftAreaOccupied();
                else _untrackedOccupancy |= RiftAreaOccupied(true);
            }
            RiftRecoveryWorkPump.Run(Math.Max(0, pumpBudget - ((double)(Stopwatch.GetTimestamp() - preparationStarted) * 1000 / Stopwatch.Frequency)), _recoveryStep, RecoveryClock);
            // After a saved-clean match, this message shows while occupancy is what holds
            // readiness back.
            if (_savedCleanVerified && !_startupReported && RiftAreaOccupied())
                Status = "Saved Rift cleanup verified. Waiting for recovering players to leave the Rift before new entry.";
            ReportStartupReady();
        }

        /// <summary>Native-save proof is unavailable unless opening has no reserved retained or untracked Rift state.</summary>
        private string SaveProofToken()
        {
            // A token is offered only when nothing is blocked or retained, counting has finished,
            // occupancy was never latched and no player is in a Rift right now.
            if (_blocked || !_historyInventoried || _startupOccupied || _untrackedOccupancy || !StartupReady || _jobs.Count != 0 ||
                _data.runs.Count != 0 || RiftAreaOccupied()) return null;
            // The token binds the world, the journal sequence, and the count and digest of receipt
            // history.
            return RiftRecoveryCheckpoint.CreateToken(_world, _data.sequence, _historyDigest.Count, _historyDigest.Digest);
        }
        /// <summary>Server-authoritative Rift occupancy by in-world players and fully ready connected peers.</summary>
        private bool RiftAreaOccupied(bool untrackedOnly = false)
        {
            // With untrackedOnly set, a point inside a slot that has a journal record does not
            // count; only slots without a record report occupancy.
            bool InsideAny(Vector3 point)
            {
                for (int slot = 0; slot < 4; slot++) if (RiftWalkSpace.Contains(slot, point.x, point.y, point.z))
                    {
                        if (!untrackedOnly) return true;
                        bool tracked = false;
                        foreach (Record record in _data.runs) if (record.slot == slot) { tracked = true; break; }
                        if (!tracked) return true;
                    }
                return false;
            }
            // Checks local player objects and every ready peer. A peer's position comes from its
            // character ZDO, or from its reference position when that ZDO is missing.
            foreach (Player player in Player.GetAllPlayers()) if (player != null && InsideAny(player.transform.position)) return true;
            foreach (ZNetPeer peer in ZNet.instance.GetPeers()) if (peer.IsReady())
                {
                    ZDO body = ZDOMan.instance.GetZDO(peer.m_characterID);
                    if (InsideAny(body != null ? body.GetPosition() : peer.m_refPos)) return true;
                }
            return false;
        }

        private void ReportStartupReady()
        {
            // Runs once: it finishes the progress bar, sets the ready status and logs the startup
            // totals.
            if (_startupReported || !StartupReady) return;
            _progress.Finish(StartupElapsed);
            _startupReported = true;
            Status = "Rift recovery 100% overall · ready";
            _log.LogInfo(FormattableString.Invariant($"Rift startup recovery ready: elapsed {StartupElapsed:0.000}s; active runs {_startupActiveRuns}; historical footprint checks {_startupArchiveChecks}; completed checks {_startupCompletedChecks}; scan passes {_startupScanPasses}. New Rift opening may proceed after its separate support and payment readiness."));
        }

        /// <summary>
        /// Seconds since this instance was constructed.
        /// </summary>
        private double StartupElapsed => (double)(Stopwatch.GetTimestamp() - _startupStarted) / Stopwatch.Frequency;
        private void BeginProgress()
        {
            // Marks the start time so the stall check in OverallStatus has a baseline.
            _startupLastAdvance = StartupElapsed;
            _progress.Begin(_startupTotalBudget, _startupLastAdvance);
        }

        /// <summary>
        /// The first matching case picks the estimate text: waiting, verifying, all units done, no
        /// progress for 15 seconds, then the progress model's estimate.
        /// </summary>
        private string OverallStatus(string phase, bool waiting = false, bool verifying = false)
        {
            string estimate;
            if (waiting) estimate = "Time estimate paused while waiting.";
            else if (verifying) estimate = "Verifying cleanup; time estimate is waiting for this check to finish.";
            else if (_progress.CompletedUnits == _progress.TotalUnits) estimate = "Finalizing the last recovery checks.";
            else if (StartupElapsed - _startupLastAdvance >= 15) estimate = "Waiting for the next confirmed cleanup step; time estimate paused.";
            else
            {
                double? seconds = _progress.EstimatedRemainingSeconds(StartupElapsed);
                if (!seconds.HasValue) estimate = "Estimating time remaining…";
                else
                {
                    // Rounds up to at least one second. For example, 59.2 becomes 60, which
                    // TimeSpan shows as "1 min 0 sec"; 3725 shows as "1 hr 2 min".
                    seconds = Math.Max(1, Math.Ceiling(seconds.Value));
                    if (seconds >= 86400) estimate = "Estimated remaining: about a day or more.";
                    else
                    {
                        TimeSpan span = TimeSpan.FromSeconds(seconds.Value);
                        string formatted = span.TotalHours >= 1 ? ((int)span.TotalHours).ToString(CultureInfo.InvariantCulture) + " hr " + span.Minutes + " min" :
                            span.TotalMinutes >= 1 ? ((int)span.TotalMinutes).ToString(CultureInfo.InvariantCulture) + " min " + span.Seconds + " sec" : span.Seconds + " sec";
                        estimate = "Estimated remaining: about " + formatted + ".";
                    }
                }
            }
            // A null percentage, before progress has begun, is shown as 0.
            return "Rift recovery " + (_progress.Percent ?? 0) + "% overall · " + phase + "\n" + estimate;
        }

        private string CheckStatus(Job job)
        {
            // Normal resets show the sector position, e.g. sector 3 of 8 gives 3×100/8 = 37%.
            // Startup jobs show their area and pass, and count as verifying once credit has
            // reached one unit short of the budget.
            if (!job.Startup) return "Cleaning a previous Rift (" + Math.Min(100, job.Sector * 100 / Math.Max(1, job.Sectors.Count)) + "%). Inventories and graves are protected.";
            string where = job.ArchiveReplay ? "saved area " + _startupArchiveChecks + "/" + _inventoryArchiveChecks : "interrupted Rift area " + (job.Record.slot + 1);
            string what = job.Pass == 1 ? "scan pass 1" : "verification pass " + job.Pass;
            return OverallStatus("Checking " + where + " · " + what, false, job.ProgressCredit >= job.ProgressBudget - 1);
        }

        private void CreditScannedSector(Job job)
        {
            if (!job.Startup) return;
            // Credit is capped at budget − 1, so the last unit only arrives in
            // CreditCompletedCheck. For 4 sectors the budget is 8; scans 1–7 add credit, and later
            // verification scans add none.
            job.ScannedSectors = checked(job.ScannedSectors + 1);
            long credit = Math.Min(job.ProgressBudget - 1, job.ScannedSectors);
            // Progress is only reported when the credit actually grows, so the stall timer resets
            // only on real advance.
            if (credit > job.ProgressCredit)
            {
                _startupLastAdvance = StartupElapsed;
                _progress.Advance(credit - job.ProgressCredit, _startupLastAdvance);
            }
            job.ProgressCredit = credit;
        }

        private void CreditCompletedCheck(Job job)
        {
            if (!job.Startup) return;
            _startupLastAdvance = StartupElapsed;
            // Adds whatever credit is still missing, so each finished job adds exactly its budget
            // in total.
            _progress.Advance(job.ProgressBudget - job.ProgressCredit, _startupLastAdvance);
            job.ProgressCredit = job.ProgressBudget;
            _startupCompletedChecks = checked(_startupCompletedChecks + 1);
            _startupScanPasses = checked(_startupScanPasses + job.Pass);
            _log.LogInfo("Rift startup check finished: " + (job.ArchiveReplay ? "historical" : "interrupted") + " run=" + job.Record.run + "; sector footprint=" + job.Sectors.Count + "; passes=" + job.Pass + "; loose items=" + job.Removed + "; graves preserved=" + job.SavedGraves + ".");
        }

        private bool TickRecovery(double remainingMilliseconds)
        {
            long started = Stopwatch.GetTimestamp();
            // Waits rather than fails when the world is unloaded or replaced; a blocked instance
            // never resumes.
            if (_blocked || !WorldAvailable()) return false;
            if (_inventoryPending)
            {
                // One receipt is counted per call.
                try { ReadNextInventory(); }
                catch (Exception error) { Block("Rift recovery inventory unavailable; original evidence retained", error); }
                return false; // Completion boundary; startup work is also visibly time-sliced.
            }
            Job job = null;
            // Looks at up to four slots starting at _cursor, moving the cursor each time, so the
            // next call starts after the slot just served and reset jobs take turns.
            for (int offset = 0; offset < 4; offset++)
            {
                int slot = _cursor;
                _cursor = (_cursor + 1) % 4;
                foreach (Job candidate in _jobs.Values)
                    if (candidate.Record.slot == slot && candidate.Record.phase == "reset") { job = candidate; break; }
                if (job != null) break;
            }
            if (job == null)
            {
                // Receipt replay only begins when no reset job is waiting, and one receipt becomes
                // a job per call.
                if (_archivesPending)
                {
                    try { ReadNextArchive(); }
                    catch (Exception error) { Block("Rift archive recovery unavailable; original evidence retained", error); }
                    return false; // Completion boundary; each archive may inventory hundreds of sectors.
                }
                return false;
            }
            try
            {
                // Nothing in an occupied footprint is touched; the job waits without losing its
                // place.
                if (PhysicalPlayer(job.Record.footprint))
                {
                    Status = job.Startup ? OverallStatus("Waiting for players to leave area " + (job.Record.slot + 1), true) :
                        "Waiting for players to leave Rift " + job.Record.slot + " before reset…";
                    return false;
                }
                // After RetainProperty, rescans are held off for one second while its message
                // stays shown.
                if (Time.realtimeSinceStartup < job.NextPropertyCheck)
                {
                    Status = job.PropertyBlocker;
                    return false;
                }
                Status = CheckStatus(job);
                // At most 32 steps per call, also stopped when the pump's remaining milliseconds
                // run out.
                for (int batch = 0; batch < 32 && (Stopwatch.GetTimestamp() - started) * 1000d / Stopwatch.Frequency < remainingMilliseconds; batch++)
                {
                    // Queued graves and items are handled before scanning moves on; a false result
                    // from ProcessOne ends this call.
                    if (job.Graves.Count > 0 || job.Items.Count > 0)
                    {
                        if (ProcessOne(job)) continue;
                        return false;
                    }
                    if (job.Sector >= job.Sectors.Count)
                    {
                        // A pass that queued nothing finishes the job. Otherwise a new
                        // verification pass starts from the first sector. For example, pass 1
                        // finds 5 items and removes them, pass 2 finds 0, and the job completes
                        // with Pass = 2.
                        if (job.Found == 0) { Complete(job); return false; }
                        job.Pass++;
                        job.Sector = 0;
                        job.Item = 0;
                        job.Found = 0;
                        job.Loaded = false;
                        job.Nearby.Clear();
                        Status = CheckStatus(job);
                        return false;
                    }
                    // Each sector's records are loaded once and then walked one record per step. A
                    // sector load returns true, as the other sector-advance step does, while waits
                    // and end-of-pass return false.
                    if (!job.Loaded)
                    {
                        job.Nearby.Clear();
                        ZDOMan.instance.FindSectorObjects(job.Sectors[job.Sector], new SimulationDistance(0, 0, true), job.Nearby, null);
                        if (job.Nearby.Count > MaximumSectorRecords) throw new InvalidDataException("Rift sector exceeds bounded reset scan; records retained.");
                        job.Item = 0;
                        job.Loaded = true;
                        if (job.Nearby.Count == 0) AdvanceSector(job);
                        return true;
                    }
                    if (job.Item >= job.Nearby.Count) { AdvanceSector(job); return true; }
                    ZDO data = job.Nearby[job.Item++];
                    // Records that are invalid or lie outside the footprint's boxes are skipped
                    // even when they are in a scanned sector.
                    if (data != null && data.IsValid() && Inside(job.Record.footprint, data.GetPosition()))
                    {
                        int kind = Kind(data.GetPrefab());
                        // Classify returns 0 to keep, 1 to remove, 2 for a grave and a negative
                        // code for unknown content; code 3 is set below for tagged NPCs and
                        // summons.
                        int removal = RiftResetContentRules.Classify(kind, data.GetPrefab() == "Beyond_RiftSupplyChest".GetStableHashCode());
                        // The index steps back so the open chest is checked again on the next
                        // call.
                        if (removal == 1 && ContainerInUse(data)) { job.Item--; Status = "Close the Rift chest before reset can continue."; return false; }
                        // A rescue NPC tagged with this run and slot is removed like a summon.
                        if (removal == 0 && QuestRescueNpc.Owned(data) && data.GetString("mellarel.beyond.run", "") == job.Record.run &&
                            data.GetInt("mellarel.beyond.rift.slot", -1) == job.Record.slot) removal = 3;
                        // Loose items kept for a quest stop the scan at this record until the
                        // owner retrieves them or opts to discard.
                        if (kind == 1 && QuestDiscardRules.PreserveLooseItems(job.Record.preserveItems, job.Record.discardLooseItems, job.ArchiveReplay))
                        { job.Item--; RetainProperty(job, "Quest belongings remain; recover loose items before this area can reset."); return false; }
                        if (removal == 0 && PovSummonCleanup.InRift(data, job.Record.run, job.Record.slot)) removal = 3;
                        if (removal != 0)
                        {
                            // Stepping back keeps the scan on this record, so later sectors are
                            // not removed while unknown content stays.
                            if (removal < 0) { job.Item--; RetainProperty(job, "Unknown native content remains for recovery."); return false; } // Native referenced-table hazard; never scan remaining sectors.
                            // Graves go to their own queue, which ProcessOne empties before items.
                            if (removal == 2) job.Graves.Enqueue(data.m_uid);
                            else job.Items.Enqueue(data.m_uid);
                            job.Found++;
                        }
                    }
                }
            }
            catch (Exception error) { Block("Rift reset paused; objects and evidence retained", error); }
            return false;
        }

        private void AdvanceSector(Job job)
        {
            // Moves to the next sector, credits startup progress and clears the cached records so
            // the next step loads afresh.
            job.Sector++;
            CreditScannedSector(job);
            job.Loaded = false;
            job.Nearby.Clear();
            Status = CheckStatus(job);
        }

        /// <summary>
        /// Handles one queued ZDO. It returns true when the batch may continue, and false after a
        /// wait, after a requeue, or while a destroy is still unconfirmed.
        /// </summary>
        private bool ProcessOne(Job job)
        {
            Queue<ZDOID> queue = job.Graves.Count > 0 ? job.Graves : job.Items;
            ZDOID uid = queue.Dequeue();
            ZDO data = ZDOMan.instance.GetZDO(uid);
            // A record that has vanished or moved out of the footprint is dropped, along with any
            // pending destroy mark.
            if (data == null || !data.IsValid()) { job.Destroying.Remove(uid); return true; }
            if (!Inside(job.Record.footprint, data.GetPosition())) { job.Destroying.Remove(uid); return true; }
            int kind = Kind(data.GetPrefab());
            // It is classified again because its state may have changed since it was queued.
            int content = RiftResetContentRules.Classify(kind, data.GetPrefab() == "Beyond_RiftSupplyChest".GetStableHashCode());
            // Requeued at the back; the status asks the player to close the chest.
            if (content == 1 && ContainerInUse(data)) { queue.Enqueue(uid); Status = "Close the Rift chest before reset can continue."; return false; }
            if (content == 0 && QuestRescueNpc.Owned(data) && data.GetString("mellarel.beyond.run", "") == job.Record.run &&
                data.GetInt("mellarel.beyond.rift.slot", -1) == job.Record.slot) content = 3;
            if (kind == 1 && QuestDiscardRules.PreserveLooseItems(job.Record.preserveItems, job.Record.discardLooseItems, job.ArchiveReplay))
            { queue.Enqueue(uid); RetainProperty(job, "Quest belongings remain; recover loose items before this area can reset."); return false; }
            if (content == 0 && PovSummonCleanup.InRift(data, job.Record.run, job.Record.slot)) content = 3;
            if (content < 0)
            {
                queue.Enqueue(uid);
                // Native shared table tracking can crash on a blind DestroyZDO; never guess or continue removing records.
                RetainProperty(job, "Unknown native content remains for recovery.");
                return false;
            }
            if (content == 2)
            {
                // The grave's destination must be a valid anchor before anything moves.
                Vector3 destination = BeyondTombstonePatch.ReturnDestination(data, job.Record.ReturnPoint);
                if (!new PortalAnchor(destination.x, destination.y, destination.z, 0).Valid)
                    throw new InvalidDataException("Rift grave return destination is invalid; grave retained.");
                TrialFloorReset.MoveGrave(data, job.Record.ReturnPoint);
                GameObject moved = ZNetScene.instance.FindInstance(uid);
                // The move only counts if both the ZDO and any live instance are within 0.1 m (a
                // squared distance of 0.01) of the destination; otherwise the job blocks.
                if ((data.GetPosition() - destination).sqrMagnitude > 0.01f ||
                    (moved != null && (moved.transform.position - destination).sqrMagnitude > 0.01f))
                    throw new InvalidOperationException("Rift grave relocation could not be verified; slot retained.");
                job.SavedGraves++;
                return true;
            }
            switch (content)
            {
                case 1:
                case 3:
                    // Destroying records destroys already issued, so a record seen again is
                    // requeued without a second destroy.
                    if (job.Destroying.Add(uid))
                    {
                        // Takes ownership before removing: a live instance is destroyed through
                        // the scene, otherwise the ZDO is destroyed directly.
                        data.SetOwner(ZDOMan.GetSessionID());
                        GameObject remote = ZNetScene.instance.FindInstance(uid);
                        if (remote != null) ZNetScene.instance.Destroy(remote); else ZDOMan.instance.DestroyZDO(data);
                        if (content == 3) job.RemovedSummons++; else job.Removed++;
                        // If the record is gone at once it counts as done; otherwise it is
                        // requeued and a later pass sees it missing and clears the mark.
                        ZDO recreated = ZDOMan.instance.GetZDO(uid);
                        if (recreated == null || !recreated.IsValid()) { job.Destroying.Remove(uid); return true; }
                    }
                    job.Items.Enqueue(uid);
                    return false; // Wait for native/remote ZDO removal confirmation.
                default:
                    // Content that is now classed as kept is dropped from the queue without
                    // removal.
                    job.Destroying.Remove(uid);
                    return true;
            }
        }

        private void RetainProperty(Job job, string reason)
        {
            // Stores the blocker message and holds rescans off for one second of real time.
            job.PropertyBlocker = reason + " Rift " + job.Record.slot + " and its support are retained.";
            job.NextPropertyCheck = Time.realtimeSinceStartup + 1;
            Status = job.PropertyBlocker;
        }

        private void Complete(Job job)
        {
            // A replayed receipt only clears its startup entry: no new receipt, no journal write
            // and no slot marker.
            if (job.ArchiveReplay)
            {
                CreditCompletedCheck(job);
                _startup.Remove(job.Record.run);
                _jobs.Remove(job.Record.run);
                Status = OverallStatus("Finished " + _startupCompletedChecks + "/" + (_startupActiveRuns + _inventoryArchiveChecks) + " saved checks");
                return;
            }
            string folder = Path.Combine(_folder, "clean");
            RejectLinks(folder);
            Directory.CreateDirectory(folder);
            // Each receipt gets a unique name from the run id plus a new GUID, and CreateNew never
            // overwrites an existing file.
            string path = Path.Combine(folder, job.Record.run + "-" + Guid.NewGuid().ToString("N") + ".json");
            // The stored record copies the journal fields except discardLooseItems, which is
            // omitted and reads back as false.
            string text = JsonConvert.SerializeObject(new CleanReceipt { schema = 1, world = _world, phase = "clean",
                completed = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture), record = new Record
                { run = job.Record.run, slot = job.Record.slot, footprint = Clone(job.Record.footprint), returnX = job.Record.returnX,
                    returnY = job.Record.returnY, returnZ = job.Record.returnZ, phase = job.Record.phase, created = job.Record.created,
                    preserveItems = job.Record.preserveItems },
                items = job.Removed, graves = job.SavedGraves }, Formatting.Indented, Json);
            // The receipt is written before the journal record is removed, so a crash in between
            // leaves both the receipt and the record on disk.
            DurableNew(path, text);
            _historyDigest.Add(Path.GetFileName(path), Encoding.UTF8.GetBytes(text));
            // A receipt written during replay was not counted, so its path is recorded for
            // ReadNextArchive to skip.
            if (_archivesPending) _newArchives.Add(path); // Confirmation of work started after startup.
            _data.runs.Remove(job.Record);
            Save();
            CreditCompletedCheck(job);
            // Recording the run as completed lets Clean report it and stops Track from reusing
            // that id.
            _clean[job.Record.slot] = job.Record.run;
            _startup.Remove(job.Record.run);
            _jobs.Remove(job.Record.run);
            Status = job.Startup ? OverallStatus("Finished " + _startupCompletedChecks + "/" + (_startupActiveRuns + _inventoryArchiveChecks) + " saved checks") : "Rift " + job.Record.slot + " reset complete";
            _log.LogInfo("Rift empty reset complete · run " + job.Record.run + " · slot " + job.Record.slot + " · loose items " + job.Removed + " · tagged PoV summons " + job.RemovedSummons + " · graves preserved " + job.SavedGraves);
        }

        private CleanReceipt ReadArchive(string path, out byte[] exactBytes)
        {
            // The size is checked on the file and again on the bytes actually read, so a file that
            // grows between the two checks is caught.
            RejectLinks(path);
            if (new FileInfo(path).Length > MaximumBytes) throw new InvalidDataException("Rift archive exceeds its size bound.");
            exactBytes = File.ReadAllBytes(path);
            if (exactBytes.Length > MaximumBytes) throw new InvalidDataException("Rift archive exceeds its size bound.");
            // The reader honours a byte-order mark; the raw bytes are returned separately for the
            // digest.
            using (StreamReader reader = new StreamReader(new MemoryStream(exactBytes, false), Encoding.UTF8, true))
            {
                CleanReceipt receipt = JsonConvert.DeserializeObject<CleanReceipt>(reader.ReadToEnd(), Json) ?? throw new InvalidDataException("Empty retained Rift archive.");
                if (receipt.schema != 1 || receipt.world != _world || receipt.phase != "clean" || receipt.completed == null ||
                    receipt.completed.Length > 64 || !DateTime.TryParse(receipt.completed, CultureInfo.InvariantCulture,
                        DateTimeStyles.RoundtripKind, out _) || receipt.items < 0 || receipt.graves < 0)
                    throw new InvalidDataException("Unsupported or invalid Rift archive; retained.");
                // The record is checked through a one-record journal, so it must meet every
                // journal rule, including phase and slot.
                Validate(new Journal { world = _world, runs = new List<Record> { receipt.record } });
                return receipt;
            }
        }

        /// <summary>Count the historical digest and native work one bounded archive read at a time.</summary>
        private void ReadNextInventory()
        {
            // A missing cursor here means Block or Dispose already released it.
            if (_archiveFiles == null) throw new InvalidDataException("Rift recovery inventory cursor is unavailable; retained.");
            if (!_archiveFiles.MoveNext())
            {
                _archiveFiles.Dispose();
                _archiveFiles = null;
                _historyInventoried = true;
                // The digest is frozen before any replay or new receipt can change _historyDigest.
                _inventoryDigest = _historyDigest.Digest;
                string expected = RiftRecoveryCheckpoint.CreateToken(_world, _data.sequence, _historyDigest.Count, _inventoryDigest);
                string loaded = RiftRecoverySaveProof.LoadedToken(_world);
                // CanSkip is given the loaded token, the expected token, whether a loaded token
                // exists, whether any run is retained, and whether any Rift has been occupied.
                if (RiftRecoveryCheckpoint.CanSkip(loaded, expected, loaded != null,
                        _startup.Count != 0 || _data.runs.Count != 0, _startupOccupied || RiftAreaOccupied()))
                {
                    _savedCleanVerified = true;
                    _archivesPending = _inventoryPending = false;
                    // On a match, replay is skipped: the progress budget drops to zero and
                    // readiness waits only on occupancy.
                    _startupTotalBudget = 0;
                    BeginProgress();
                    Status = "Saved Rift cleanup verified; no historical native scans needed.";
                    _log.LogInfo("Rift saved-clean proof matched loaded native world: historical checks=" + _historyDigest.Count + "; native sector replay skipped; occupancy/return safeguards retained.");
                    return;
                }
                string folder = Path.Combine(_folder, "clean");
                RejectLinks(folder);
                // With no match, the folder is listed again for replay, and the full counted
                // budget starts the progress bar.
                _archiveFiles = Directory.EnumerateFiles(folder, "*.json", SearchOption.TopDirectoryOnly).GetEnumerator();
                BeginProgress();
                _inventoryPending = false;
                Status = OverallStatus("Preparing " + (_startupActiveRuns + _inventoryArchiveChecks) + " saved checks");
                _log.LogInfo("Rift startup recovery inventory counted: active runs=" + _startupActiveRuns + "; historical checks=" + _inventoryArchiveChecks + "; weighted sector units=" + _startupTotalBudget + ". Exact historical return points and original receipts are retained.");
                return;
            }
            string current = _archiveFiles.Current;
            CleanReceipt receipt = ReadArchive(current, out byte[] archiveBytes);
            _historyDigest.Add(Path.GetFileName(current), archiveBytes);
            // Each receipt adds two units per sector, the same amount a replay job's
            // ProgressBudget will claim.
            long work = 2L * CaptureSectors(receipt.record.footprint).Count;
            _startupTotalBudget = checked(_startupTotalBudget + work);
            _inventoryArchiveBudget = checked(_inventoryArchiveBudget + work);
            _inventoryArchiveChecks = checked(_inventoryArchiveChecks + 1);
            Status = "Reading saved Rift recovery checks (" + (_startupActiveRuns + _inventoryArchiveChecks) + " found). Estimating the full workload…";
        }

        /// <summary>Replay one inventory-bounded archive so configured history cannot queue unbounded work.</summary>
        private void ReadNextArchive()
        {
            Status = OverallStatus("Preparing the next saved area check");
            if (_archiveFiles == null) throw new InvalidDataException("Rift archive cursor is unavailable; retained.");
            // Up to five entries per call, but the loop stops at the first replayed receipt; only
            // skipped new receipts let it continue. For example, three new receipts followed by an
            // old one are all handled in one call.
            for (int read = 0; read < 5; read++)
            {
                if (!_archiveFiles.MoveNext())
                {
                    // At the end, the replayed count, budget and digest must match the counted
                    // ones exactly; any difference means the folder changed and recovery blocks.
                    if (_startupArchiveChecks != _inventoryArchiveChecks || _loadedArchiveBudget != _inventoryArchiveBudget ||
                        _replayedDigest.Digest != _inventoryDigest) throw new InvalidDataException("Rift recovery history changed after its workload was counted; evidence retained.");
                    _archiveFiles.Dispose();
                    _archiveFiles = null;
                    _archivesPending = false;
                    _newArchives.Clear();
                    Status = OverallStatus("Finalizing recovery readiness");
                    return;
                }
                string current = _archiveFiles.Current;
                if (_newArchives.Contains(current)) continue; // Active journal at startup; no reclaimed slot may resurrect it.
                CleanReceipt receipt = ReadArchive(current, out byte[] archiveBytes);
                _replayedDigest.Add(Path.GetFileName(current), archiveBytes);
                // A replayed receipt always scans as a reset, whatever phase it stored.
                receipt.record.phase = "reset";
                Job job = new Job(receipt.record, true);
                long projected = checked(_loadedArchiveBudget + job.ProgressBudget);
                // A receipt beyond the counted number, or one that would exceed the counted
                // budget, stops replay before its job is added.
                if (_startupArchiveChecks >= _inventoryArchiveChecks || projected > _inventoryArchiveBudget)
                    throw new InvalidDataException("Rift recovery history grew after its workload was counted; evidence retained.");
                _jobs.Add(receipt.record.run, job);
                _startup.Add(receipt.record.run);
                _startupArchiveChecks++;
                _loadedArchiveBudget = projected;
                Status = CheckStatus(job);
                break; // One reset job; still yield to main-thread work between checks.
            }
        }

        private static bool ContainerInUse(ZDO data)
        {
            // Only a live instance can report that it is in use; a record with no instance is
            // treated as closed.
            GameObject remote = ZNetScene.instance.FindInstance(data.m_uid);
            Container container = remote == null ? null : remote.GetComponent<Container>();
            return container != null && container.IsInUse();
        }

        private int Kind(int prefab)
        {
            // Kind codes: 2 for a tombstone, 4 for a container, 1 for an item drop, 0 for anything
            // else, and −1 for a prefab unknown to the scene, which is not cached.
            if (_kinds.TryGetValue(prefab, out int existing)) return existing;
            GameObject template = ZNetScene.instance.GetPrefab(prefab);
            if (template == null) return -1;
            int kind = template.GetComponent<TombStone>() != null ? 2 : template.GetComponent<Container>() != null ? 4 : template.GetComponent<ItemDrop>() != null ? 1 : 0;
            // The cache holds at most 4096 prefabs; going beyond that blocks.
            if (_kinds.Count >= 4096) throw new InvalidDataException("Rift reset prefab cache exceeds its bound.");
            _kinds.Add(prefab, kind);
            return kind;
        }

        private static bool PhysicalPlayer(RiftWalkRectangle[] footprint)
        {
            // Same player and peer position sources as RiftAreaOccupied, but tested against one
            // footprint only.
            foreach (Player player in Player.GetAllPlayers()) if (player != null && Inside(footprint, player.transform.position)) return true;
            foreach (ZNetPeer peer in ZNet.instance.GetPeers()) if (peer.IsReady())
                {
                    ZDO body = ZDOMan.instance.GetZDO(peer.m_characterID);
                    if (Inside(footprint, body != null ? body.GetPosition() : peer.m_refPos)) return true;
                }
            return false;
        }

        private static bool Inside(RiftWalkRectangle[] footprint, Vector3 point)
        {
            // NaN or infinite positions are always treated as outside.
            if (float.IsNaN(point.x) || float.IsNaN(point.y) || float.IsNaN(point.z) || float.IsInfinity(point.x) ||
                float.IsInfinity(point.y) || float.IsInfinity(point.z)) return false;
            foreach (RiftWalkRectangle rectangle in footprint)
            {
                // Each rectangle is an axis-aligned box: centre x/z with half extents, and an
                // inclusive y range.
                if (Math.Abs(point.x - rectangle.x) <= rectangle.halfX && Math.Abs(point.z - rectangle.z) <= rectangle.halfZ &&
                    point.y >= rectangle.minY && point.y <= rectangle.maxY) return true;
            }
            return false;
        }

        private static List<Vector2s> CaptureSectors(RiftWalkRectangle[] footprint)
        {
            List<Vector2s> sectors = new List<Vector2s>();
            // Converts footprint coordinates to zone sectors through ZoneSystem, narrowing them to
            // short.
            foreach ((int X, int Z) in RiftWalkContent.CaptureRecoverySectors(footprint, (x, z) =>
                { Vector2s sector = ZoneSystem.GetZone(new Vector3(x, 0, z)); return ((short)sector.x, (short)sector.y); }))
                sectors.Add(new Vector2s((short)X, (short)Z));
            return sectors;
        }

        private void Validate(Journal data)
        {
            // Accepts schema 1 for this world only, a non-negative sequence and at most four
            // records.
            if (data.schema != 1 || data.world != _world || data.sequence < 0 || data.runs == null || data.runs.Count > 4)
                throw new InvalidDataException("Unsupported or corrupt Rift journal; original retained.");
            HashSet<string> runs = new HashSet<string>(StringComparer.Ordinal);
            HashSet<int> slots = new HashSet<int>();
            foreach (Record record in data.runs)
            {
                // Each record needs a unique run id and slot, a valid footprint and return anchor,
                // a consistent pair of discard flags, a phase of "active" or "reset", and a
                // round-trip timestamp of at most 64 characters.
                if (record == null || !SafeRun(record.run) || !runs.Add(record.run) || !slots.Add(record.slot) ||
                    !RiftWalkContent.TryValidateFootprint(record.footprint, record.slot, out _, record.preserveItems) ||
                    !QuestDiscardRules.ValidRecord(record.preserveItems, record.discardLooseItems, record.phase == "reset") ||
                    !new PortalAnchor(record.returnX, record.returnY, record.returnZ, 0).Valid ||
                    (record.phase != "active" && record.phase != "reset") || record.created == null || record.created.Length > 64 ||
                    !DateTime.TryParse(record.created, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out _))
                    throw new InvalidDataException("Invalid Rift recovery record; original retained.");
            }
        }

        private void Save()
        {
            // Validates the folder and the in-memory state before anything is written.
            RiftResetPathBudget.Validate(_folder);
            Validate(_data);
            if (_data.sequence == long.MaxValue) throw new InvalidDataException("Rift journal sequence exhausted; evidence retained.");
            // Each successful save carries a new sequence number, which the save-proof token
            // includes.
            _data.sequence++;
            string text = JsonConvert.SerializeObject(_data, Formatting.Indented, Json);
            // Re-validate the exact bounded payload readers will deserialize.
            if (Encoding.UTF8.GetByteCount(text) > MaximumBytes)
                throw new InvalidDataException("Rift journal exceeds its size bound.");
            // Round-tripping the text proves that what readers load passes the same validation.
            Validate(JsonConvert.DeserializeObject<Journal>(text, Json) ?? throw new InvalidDataException("Rift journal serialization lost state."));
            RejectLinks(_path);
            Directory.CreateDirectory(_folder);
            string temporary = RiftResetPathBudget.Temporary(_folder);
            // The new text is written and flushed to a fresh temporary file before it replaces the
            // journal.
            DurableNew(temporary, text);
            if (File.Exists(_path))
            {
                string history = Path.Combine(_folder, "history");
                RejectLinks(history);
                Directory.CreateDirectory(history);
                // File.Replace swaps the new journal in and moves the previous one into history
                // under a GUID name; the first save uses Move instead.
                File.Replace(temporary, _path, Path.Combine(history, Guid.NewGuid().ToString("N") + ".json"));
            }
            else File.Move(temporary, _path);
            // Reads the file back and compares it to the written text; any difference throws.
            if (!string.Equals(File.ReadAllText(_path, Encoding.UTF8), text, StringComparison.Ordinal))
                throw new IOException("Rift journal readback differs; originals retained.");
        }
        private static void DurableNew(string path, string text)
        {
            RecoveryFilePaths.Validate(path);
            RejectLinks(path);
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            // CreateNew fails if the file already exists; Flush(true) asks the OS to flush the
            // bytes to disk before the stream closes.
            using (FileStream stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            { stream.Write(bytes, 0, bytes.Length); stream.Flush(true); }
        }

        private static void RejectLinks(string path) => StoragePathGuard.RejectLinks(path);
        private static bool HasInterruptedWrite(string folder, string pattern)
        {
            // Only checks whether at least one matching file exists.
            using (IEnumerator<string> files = Directory.EnumerateFiles(folder, pattern, SearchOption.TopDirectoryOnly).GetEnumerator())
                return files.MoveNext();
        }
        private bool WorldAvailable() => ZNet.instance != null && ZNet.instance.IsServer() && ZNet.instance.GetWorldUID() == _world && ZDOMan.instance != null && ZNetScene.instance != null;
        private void RequireReady() { if (!StartupReady) throw new InvalidOperationException(Status); }
        /// <summary>
        /// Blocking is permanent for this instance: it releases the receipt cursor, shows the error
        /// and logs the full exception.
        /// </summary>
        private void Block(string message, Exception error) { _blocked = true; Status = message + ": " + error.Message; _archiveFiles?.Dispose(); _archiveFiles = null; _log.LogError(Status + Environment.NewLine + error); }

        private static bool SafeRun(string run)
        {
            // 1–96 ASCII letters, digits, '-' or '_'; this keeps the id usable inside receipt file
            // names without path separators.
            if (run == null || run.Length < 1 || run.Length > 96) return false;
            foreach (char value in run) if ((value < 'a' || value > 'z') && (value < 'A' || value > 'Z') && (value < '0' || value > '9') && value != '-' && value != '_') return false;
            return true;
        }

        private static RiftWalkRectangle[] Clone(RiftWalkRectangle[] input)
        {
            RiftWalkRectangle[] result = new RiftWalkRectangle[input.Length];
            for (int index = 0; index < result.Length; index++)
            {
                RiftWalkRectangle value = input[index];
                result[index] = new RiftWalkRectangle { x = value.x, z = value.z, halfX = value.halfX, halfZ = value.halfZ, minY = value.minY, maxY = value.maxY };
            }
            return result;
        }

        private static bool Same(Record left, Record right)
        {
            // Compares slot, preserve flag, return point and each rectangle with exact float
            // equality; run, phase, created and the discard flag are not compared.
            if (left.preserveItems != right.preserveItems ||
                left.slot != right.slot || left.returnX != right.returnX || left.returnY != right.returnY || left.returnZ != right.returnZ ||
                left.footprint.Length != right.footprint.Length) return false;
            for (int index = 0; index < left.footprint.Length; index++)
            {
                RiftWalkRectangle a = left.footprint[index];
                RiftWalkRectangle b = right.footprint[index];
                if (a.x != b.x || a.z != b.z || a.halfX != b.halfX || a.halfZ != b.halfZ || a.minY != b.minY || a.maxY != b.maxY) return false;
            }
            return true;
        }

        /// <summary>
        /// No type names or metadata are honoured, unknown members fail, collections replace their
        /// defaults instead of appending, and nesting stops at depth 16.
        /// </summary>
        private static readonly JsonSerializerSettings Json = new JsonSerializerSettings { TypeNameHandling = Newtonsoft.Json.TypeNameHandling.None,
            MetadataPropertyHandling = MetadataPropertyHandling.Ignore, MissingMemberHandling = MissingMemberHandling.Error,
            ObjectCreationHandling = ObjectCreationHandling.Replace, MaxDepth = 16, FloatParseHandling = Newtonsoft.Json.FloatParseHandling.Double };
        /// <summary>
        /// Milliseconds from the high-resolution timestamp, passed to the pump as its clock.
        /// </summary>
        private static readonly Func<double> RecoveryClock = () => Stopwatch.GetTimestamp() * 1000d / Stopwatch.Frequency;

        /// <summary>
        /// Checking is true while no blocker is recorded; Token and Hash come from the job.
        /// </summary>
        internal readonly struct QuestPropertyChoice
        {
            internal readonly string Run, Token, Hash;
            internal readonly int Slot;
            internal readonly bool Checking;
            internal QuestPropertyChoice(string run, int slot, string token, string hash, bool checking)
            {
                Run = run; Slot = slot; Token = token; Hash = hash; Checking = checking;
            }
        }

        /// <summary>
        /// Opt-in serialization: Required.Always fields must be present in the JSON, and the two
        /// flags are left out when false.
        /// </summary>
        [JsonObject(MemberSerialization.OptIn)]
        private sealed class Record
        {
            [JsonProperty(Required = Required.Always)] public string run = "";
            [JsonProperty(Required = Required.Always)] public int slot;
            [JsonProperty(Required = Required.Always)] public float returnX, returnY, returnZ;
            [JsonProperty(Required = Required.Always)] public RiftWalkRectangle[] footprint = Array.Empty<RiftWalkRectangle>();
            [JsonProperty(Required = Required.Always)] public string phase = "active";
            [JsonProperty(Required = Required.Always)] public string created = "";
            [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)] public bool preserveItems;
            [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)] public bool discardLooseItems;
            public Vector3 ReturnPoint => new Vector3(returnX, returnY, returnZ);
        }

        /// <summary>
        /// On-disk journal: schema, owning world, save sequence and up to four records.
        /// </summary>
        [JsonObject(MemberSerialization.OptIn)]
        private sealed class Journal
        {
            [JsonProperty(Required = Required.Always)] public int schema = 1;
            [JsonProperty(Required = Required.Always)] public long world;
            [JsonProperty(Required = Required.Always)] public long sequence;
            [JsonProperty(Required = Required.Always)] public List<Record> runs = new List<Record>();
        }

        /// <summary>
        /// Completion receipt stored under clean/ and replayed at later startups.
        /// </summary>
        [JsonObject(MemberSerialization.OptIn)]
        private sealed class CleanReceipt
        {
            [JsonProperty(Required = Required.Always)] public int schema = 1;
            [JsonProperty(Required = Required.Always)] public long world;
            [JsonProperty(Required = Required.Always)] public string phase = "clean";
            [JsonProperty(Required = Required.Always)] public string completed = "";
            [JsonProperty(Required = Required.Always)] public Record record = new Record();
            [JsonProperty(Required = Required.Always)] public int items, graves;
        }

        /// <summary>
        /// In-memory scan state for one run. Sector and Item form the scan cursor, Found counts
        /// what the current pass queued, and Pass starts at 1.
        /// </summary>
        private sealed class Job
        {
            public readonly Record Record;
            public readonly List<Vector2s> Sectors;
            public readonly string ChoiceHash;
            public int Sector, Item, Found, Removed, RemovedSummons, SavedGraves, Pass = 1;
            public long ScannedSectors, ProgressCredit;
            /// <summary>
            /// Records of the current sector; Loaded says whether they have been read.
            /// </summary>
            public readonly List<ZDO> Nearby = new List<ZDO>();
            public readonly Queue<ZDOID> Graves = new Queue<ZDOID>();
            public readonly Queue<ZDOID> Items = new Queue<ZDOID>();
            /// <summary>
            /// UIDs whose destroy has been issued but not yet confirmed missing.
            /// </summary>
            public readonly HashSet<ZDOID> Destroying = new HashSet<ZDOID>();
            public bool Loaded;
            public float NextPropertyCheck;
            public string PropertyBlocker = "";
            public readonly string ChoiceToken = Guid.NewGuid().ToString("N"); // Memory-only consent; restart naturally cancels it.
            public readonly bool ArchiveReplay, Startup;
            /// <summary>Each footprint is scanned twice, and each recovery sector has a fixed credited CPU cost.</summary>
            public long ProgressBudget => 2L * Sectors.Count;
            /// <summary>
            /// Replay jobs are always startup jobs. Sectors are fixed from the footprint at
            /// construction, and ChoiceHash is the lowercase hex SHA-256 of "run|slot|created".
            /// </summary>
            public Job(Record record, bool archiveReplay = false, bool startup = false)
            {
                Record = record;
                ArchiveReplay = archiveReplay;
                Startup = startup || archiveReplay;
                Sectors = CaptureSectors(record.footprint);
                using (SHA256 hash = SHA256.Create())
                    ChoiceHash = BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(record.run + "|" + record.slot + "|" + record.created))).Replace("-", "").ToLowerInvariant();
            }
        }
    }
}
