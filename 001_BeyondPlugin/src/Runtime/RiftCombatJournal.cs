/*
 * Records one Rift run, or one room of an expedition, as an append-only JSON-lines journal. It
 * also reads such journals back to prove that they ended and to drive their retirement. Each line
 * holds exactly a consecutive sequence, a kind and an evidence object, and every line is flushed
 * to disk before the in-memory publication trackers see it. The constructor checks identity, picks
 * a schema, binds the trackers and writes the "created" record; Append adds events; CloseRun (main
 * run) or RetireCompleted (room) writes the terminal record. The static readers repeat the same
 * line checks and trackers, and hand validated fences to CompletedRecordRetirementFiles.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Beyond.Plugin.Integration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Beyond.Core;

namespace Beyond.Plugin.Runtime
{
    /// <summary>
    /// One instance owns one journal file from exclusive creation until Dispose; a room instance
    /// must also be settled before RetireCompleted can start its retirement.
    /// </summary>
    internal sealed class RiftCombatJournal : IDisposable
    {
        /// <summary>
        /// Set in the constructor to 2 or 3 without the uber Balrog and to 4, 5 or 6 with it;
        /// schema 6 is presented to the older trackers as 5 through LegacyTrackerSchema.
        /// </summary>
        private readonly int _schema = 2;
        /// <summary>
        /// The only writer of the journal, opened with CreateNew and write-through.
        /// </summary>
        private readonly FileStream _stream;
        /// <summary>
        /// Acquired after the created record is written and released by Dispose; CompletedRunFamily
        /// declines any path that LiveJournalPaths still reports as open.
        /// </summary>
        private IDisposable? _livePath;
        private readonly string _directory, _path;
        /// <summary>
        /// The journal id and file name stem; for a room journal it must equal
        /// RoomJournalId(_expedition, _logicalRoom).
        /// </summary>
        private readonly string _run;
        /// <summary>
        /// Empty for the main run journal; a GUID in "N" form for a room journal.
        /// </summary>
        private readonly string _expedition;
        /// <summary>
        /// Defaults to -1 for the main run, where it is neither checked nor used for identity.
        /// </summary>
        private readonly long _world, _logicalRoom;
        /// <summary>
        /// _closed is set once the stream is gone, _settled once a terminal record is written, and
        /// _retired once RetireCompleted has finished or deferred, after which it returns at once.
        /// </summary>
        private bool _closed, _settled, _retired;
        /// <summary>
        /// Pre-incremented in Append, so the first record is 1; the readers reject any gap or
        /// repeat.
        /// </summary>
        private long _sequence;
        /// <summary>
        /// These four trackers are fed by Append; if any reports Unresolved, retirement is held
        /// back.
        /// </summary>
        private readonly RecreationDropPublications _recreation = new();
        private readonly EmpoweredTabletChestPublications _chests = new();
        private readonly EmpoweredUberBossPublications _uber = new();
        private readonly RiftBalrogJewelPublications _balrogJewels = new();
        /// <summary>
        /// Shared by writing and by building created evidence, so vectors serialize the same way in
        /// both paths.
        /// </summary>
        private static readonly JsonSerializerSettings Serialization = new() { Converters = { new JournalVectorConverter() } };
        internal bool SupportsRecreationDrops => _schema >= 2;
        /// <summary>
        /// Mirrors the guard at the top of Append, letting callers check instead of catching.
        /// </summary>
        internal bool CanAppend => !_closed && !_settled;
        /// <summary>
        /// Throws InvalidDataException on a bad identity or an inconsistent uber Balrog contract,
        /// and IOException if the journal file already exists.
        /// </summary>
        internal RiftCombatJournal(string run, int slot, RiftPlan plan, RiftEncounterPlan encounters, long opener,
            string expedition = "", long logicalRoom = -1L)
        {
            // The run id must be a 32-hex-digit "N" GUID; a non-empty expedition also needs a
            // decodable logical room and a run id derived from both, so a room journal cannot be
            // filed under a foreign id.
            if (!Guid.TryParseExact(run, "N", out _) ||
                (expedition.Length != 0 && (!Guid.TryParseExact(expedition, "N", out _) ||
                    !EndlessRiftStreamPlanner.TryDecode(logicalRoom, out _, out _) ||
                    RoomJournalId(expedition, logicalRoom) != run)))
                throw new InvalidDataException("Invalid exact Rift journal identity.");
            _world = ZNet.instance.GetWorldUID();
            _run = run; _expedition = expedition; _logicalRoom = logicalRoom;
            // For example, a room holding "uber_balrog" whose tablet has a mirror phase count of 2
            // gets schema 5, a checkpoint rule gives 6, and a room without that creature and
            // without an empowered tablet gets 2.
            _schema = encounters.Actors.Any(actor => actor.Creature.Id == "uber_balrog")
                ? (EmpoweredUberBossRules.IsCheckpointRule(plan.Request.Empowered) ? 6 :
                    EmpoweredUberBossRules.MirrorPhaseCount(plan.Request.Empowered) switch {
                        1 => 4,
                        2 => 5,
                        _ => throw new InvalidDataException("Uber boss room lacks its exact phase contract.")
                    })
                : (plan.Request.Empowered == null ? 2 : 3);
            // Uber rooms bind their tracker to the frozen encounter and tablet hashes; a missing
            // tablet throws before any file is created.
            if (_schema >= 4)
                _uber.Bind(LegacyTrackerSchema(_schema), _expedition, _logicalRoom, encounters.ContentHash,
                    plan.Request.Empowered?.ContentHash ?? throw new InvalidDataException("Uber boss room lacks its frozen Tablet."));
            // Single requires exactly one named, required "uber_balrog" actor and throws
            // otherwise; its slot is what the schema-6 reader later demands as "balrogActor".
            if (_schema == 6)
                _balrogJewels.Bind(_schema, _expedition, _logicalRoom, slot, plan.ContentHash, encounters.ContentHash,
                    plan.Request.Empowered.ContentHash, plan.Request.Rank,
                    encounters.Actors.Single(actor => actor.Creature.Id == "uber_balrog" && actor.Named && actor.Required).Slot);
            // Journals are kept per world in a "rift-combat" directory; both checks below run
            // before the file exists.
            _directory = Path.Combine(BeyondDataPaths.World(_world), "rift-combat");
            Directory.CreateDirectory(_directory);
            RiftJournalRetirementScope.RequireFresh(_directory, _world, run, expedition);
            _path = Path.Combine(_directory, run + ".jsonl");
            CompletedRecordRetirementFiles.Guard(_path);
            // CreateNew fails if a journal with this id already exists, and FileShare.Read lets
            // NoEntryClosed read the file while it is still being written.
            _stream = new(_path, FileMode.CreateNew, FileAccess.Write, FileShare.Read, 4096, FileOptions.WriteThrough);
            try
            {
                // Field names here are the ones the readers check: schema, world and run for
                // identity, and the rule revisions for ValidateCombatRule.
                var created = new {
                    schema = _schema,
                    world = _world,
                    run,
                    slot,
                    planContent = plan.ContentHash,
                    encounterContent = encounters.ContentHash,
                    opener,
                    rank = plan.Request.Rank,
                    ev = plan.Request.RewardRule,
                    balanceRule = plan.Request.BalanceRule,
                    entryRule = plan.Request.EntryRule,
                    rosterRule = plan.Request.RosterRule,
                    sharedRewardRule = plan.Request.SharedRewardRule,
                    earlyLootRule = plan.Request.EarlyLootRule,
                    combatRule = plan.Request.CombatRule,
                    layout = plan.Request.Atlas.Nodes,
                    focus = plan.Request.Atlas.Focus.ToString(),
                    seed = plan.Request.LayoutSeed
                };
                // The extra fields are added only when needed, so journals without uber rooms or
                // non-zero item-level and tablet-drop rules keep the plain created shape.
                if (_schema >= 4 || plan.Request.ItemLevelRule != 0 || plan.Request.TabletDropRule != 0)
                {
                    // Converting through a serializer built from the shared settings keeps vector
                    // fields identical to what Append would emit.
                    var evidence = JObject.FromObject(created, JsonSerializer.Create(Serialization));
                    // "snapshot" feeds BindUber and BindBalrogJewels on rereading, and
                    // "balrogActor" feeds BindBalrogJewels.
                    if (_schema >= 4) evidence["snapshot"] = plan.Request.Empowered!.ContentHash;
                    if (_schema == 6) evidence["balrogActor"] = encounters.Actors
                        .Single(actor => actor.Creature.Id == "uber_balrog" && actor.Named && actor.Required).Slot;
                    if (plan.Request.ItemLevelRule != 0) evidence["itemLevelRule"] = plan.Request.ItemLevelRule;
                    if (plan.Request.TabletDropRule != 0) evidence["tabletDropRule"] = plan.Request.TabletDropRule;
                    Append("created", evidence);
                }
                else Append("created", created);
                // Registered only after the created record is durable, so an open path always has
                // a valid first line.
                _livePath = LiveJournalPaths.Acquire(_path);
            }
            catch { _closed = true; try { _stream.Dispose(); } catch {} throw; }
        }
        /// <summary>
        /// Throws once the journal is closed or settled; records are written, flushed to disk, and
        /// only then passed to the trackers by their kind prefix.
        /// </summary>
        internal void Append(string kind, object evidence)
        {
            if (_closed || _settled) throw new InvalidOperationException("A settled Rift room journal cannot receive new effects.");
            // Single-line JSON keeps each record on exactly one line for the line-based readers.
            string line = JsonConvert.SerializeObject(new { sequence = ++_sequence, kind, evidence }, Formatting.None, Serialization);
            // This matches the 32,000-character line limit the readers enforce, so a written line
            // can always be read back.
            if (line.Length > 32_000)
                throw new InvalidDataException("Rift combat event exceeds its bound.");
            // The trailing newline lets the readers tell a complete tail from an interrupted write
            // by checking that the last byte is 10.
            byte[] bytes = Encoding.UTF8.GetBytes(line + "\n");
            _stream.Write(bytes, 0, bytes.Length);
            // Flush(true) asks the OS to push the bytes to disk before the trackers record the
            // effect.
            _stream.Flush(true);
            if (kind.StartsWith("recreation-rune-", StringComparison.Ordinal))
                TrackRecreation(_recreation, kind, JObject.FromObject(evidence), LegacyTrackerSchema(_schema));
            // Chest, uber and jewel trackers get the evidence reparsed from the written line, so
            // they see the same tokens a later reader will see.
            if (kind.StartsWith("tablet-chest-", StringComparison.Ordinal))
                _chests.Track(kind, (JObject)JObject.Parse(line)["evidence"]!, LegacyTrackerSchema(_schema),
                    _expedition.Length == 0 ? _run : _expedition);
            if (kind.StartsWith("uber-balrog-", StringComparison.Ordinal))
                _uber.Track(kind, (JObject)JObject.Parse(line)["evidence"]!);
            // In schema 6 the jewel tracker also takes "death" events; in other schemas only its
            // own prefix reaches it.
            if ((kind == "death" && _schema == 6) || kind.StartsWith("balrog-jewels-", StringComparison.Ordinal))
                _balrogJewels.Track(kind, (JObject)JObject.Parse(line)["evidence"]!, _schema);
        }
        /// <summary>
        /// Safe to call more than once; the finally sets _closed and releases the live registration
        /// even if disposing the stream throws.
        /// </summary>
        public void Dispose()
        {
            if (_closed) return;
            try { _stream.Dispose(); }
            finally { _closed = true; _livePath?.Dispose(); _livePath = null; }
        }
        /// <summary>
        /// Writes the main run's "run-closed" fence; it throws for room journals and does nothing
        /// once settled.
        /// </summary>
        internal void CloseRun(string payment, bool everEntered, bool noEntryClosed)
        {
            if (_expedition.Length != 0) throw new InvalidOperationException("A room journal cannot close the main Rift run.");
            if (_settled) return;
            // The fence is checked with the same rule the readers use, so a fence they would
            // reject is never written; for example, everEntered and noEntryClosed both true fails.
            var fence = RunFence(_world, _run, payment, everEntered, noEntryClosed);
            if (!ValidRunFence(fence, _world, _run))
                throw new InvalidDataException("Invalid exact Rift fee closure.");
            Append("run-closed", fence);
            // Settling before Dispose makes later Append calls fail and later CloseRun calls
            // return early.
            _settled = true; Dispose();
        }
        /// <summary>
        /// Builds exactly seven properties, which ValidRunFence counts.
        /// </summary>
        private static JObject RunFence(long world, string run, string payment, bool entered, bool noEntry) =>
            new() {
                ["schema"] = 1,
                ["world"] = world,
                ["run"] = run,
                ["terminal"] = "run-closed",
                ["payment"] = payment,
                ["everEntered"] = entered,
                ["noEntryClosed"] = noEntry
            };
        /// <summary>
        /// Payment must be an "N" GUID, or an empty string only when the run was neither entered
        /// nor closed for no entry; an extra property such as "financial" fails the count of seven.
        /// </summary>
        private static bool ValidRunFence(JObject fence, long world, string run) =>
            fence.Count == 7 && fence.Value<int?>("schema") == 1 &&
            fence.Value<long?>("world") == world && fence.Value<string>("run") == run &&
            fence.Value<string>("terminal") == "run-closed" &&
            fence["everEntered"]?.Type == JTokenType.Boolean &&
            fence["noEntryClosed"]?.Type == JTokenType.Boolean &&
            !(fence.Value<bool>("everEntered") && fence.Value<bool>("noEntryClosed")) &&
            fence["payment"]?.Type == JTokenType.String &&
            (Guid.TryParseExact(fence.Value<string>("payment"), "N", out _) ||
                (fence.Value<string>("payment") == "" && !fence.Value<bool>("everEntered") && !fence.Value<bool>("noEntryClosed")));
        /// <summary>
        /// Static scan state: the directory last scanned and the position in it, kept between calls
        /// so each call handles at most one scoped manifest.
        /// </summary>
        private static string _scanDirectory = "";
        private static IEnumerator<string>? _scopedFiles;
        /// <summary>
        /// Returns a "rift-run" candidate only for a closed, non-live run journal at its exact
        /// canonical path; malformed journals throw from ReadClosedRunFence rather than returning
        /// null.
        /// </summary>
        internal static CompletedRecordRetirementFiles.Candidate? CompletedRunFamily(string path)
        {
            long world = ZNet.instance.GetWorldUID();
            string directory = Path.Combine(BeyondDataPaths.World(world), "rift-combat");
            string name = Path.GetFileNameWithoutExtension(path);
            // The full-path comparison rejects relative tricks and other directories, so only
            // "<world>/rift-combat/<guid>.jsonl" qualifies.
            if (!Guid.TryParseExact(name, "N", out _) ||
                Path.GetFullPath(path) != Path.GetFullPath(Path.Combine(directory, name + ".jsonl")) ||
                !File.Exists(path)) return null;
            if (LiveJournalPaths.IsOpen(path)) return null;
            CompletedRecordRetirementFiles.Guard(path);
            var fence = ReadClosedRunFence(path, world, name);
            if (fence is null) return null;
            return new("rift-run", name, fence, new[] { path });
        }
        /// <summary>
        /// Returns true when one retirement finished, trying the next scoped manifest first and
        /// then the unscoped one.
        /// </summary>
        internal static bool ResumeCompleted(Func<CompletedRecordRetirementFiles.Candidate, bool> settledRun)
        {
            long world = ZNet.instance.GetWorldUID();
            string directory = Path.Combine(BeyondDataPaths.World(world), "rift-combat");
            if (ResumeOneScopedRetirement(directory, world, settledRun)) return true;
            return ResumeTerminalRetirement(directory, world, settledRun).Length != 0;
        }
        /// <summary>
        /// Advances the shared enumerator by one file per call, so repeated calls walk all
        /// "completed-retirement-*" manifests in turn.
        /// </summary>
        private static bool ResumeOneScopedRetirement(string directory, long world,
            Func<CompletedRecordRetirementFiles.Candidate, bool> settledRun)
        {
            // A new directory, such as after the world changes, drops the old enumerator so
            // scanning restarts there.
            if (_scanDirectory != directory)
            {
                _scopedFiles?.Dispose();
                _scopedFiles = null;
                _scanDirectory = directory;
            }
            if (!Directory.Exists(directory)) return false;
            _scopedFiles ??= Directory.EnumerateFiles(directory, "completed-retirement-*",
                SearchOption.TopDirectoryOnly).GetEnumerator();
            // At the end the enumerator is disposed and cleared, so the next call starts a fresh
            // enumeration and sees files added meanwhile.
            if (!_scopedFiles.MoveNext())
            {
                _scopedFiles.Dispose();
                _scopedFiles = null;
                return false;
            }
            // A name that yields no scope still uses up this call and returns false.
            string? scope = CompletedRecordRetirementFiles.ScopeFromManifestName(
                Path.GetFileName(_scopedFiles.Current));
            return scope != null && ResumeTerminalRetirement(directory, world, settledRun, scope).Length != 0;
        }
        /// <summary>
        /// Retires a closed main run journal with the financial operations from the callback; it
        /// returns true only when this run's retirement commits now.
        /// </summary>
        internal static bool RetireClosedRun(string run,
            Func<CompletedRecordRetirementFiles.Candidate, JArray?> financialSnapshot,
            Func<CompletedRecordRetirementFiles.Candidate, bool> settledRun)
        {
            if (!Guid.TryParseExact(run, "N", out _)) return false;
            long world = ZNet.instance.GetWorldUID();
            string directory = Path.Combine(BeyondDataPaths.World(world), "rift-combat");
            // A pending legacy (unscoped) retirement for this run is finished before anything
            // else.
            if (RiftJournalRetirementScope.LegacyPendingId(directory, world) == run)
                return ResumeTerminalRetirement(directory, world, settledRun) == run;
            // A scoped retirement already under way for this run is resumed instead of being
            // started again.
            if (ResumeTerminalRetirement(directory, world, settledRun, run) == run) return true;
            // If one is pending but could not finish, false is returned so a new one is not begun
            // over it.
            if (CompletedRecordRetirementFiles.Pending(directory, run)) return false;
            var candidate = CompletedRunFamily(Path.Combine(directory, run + ".jsonl"));
            if (candidate is null) return false;
            // A null snapshot means the financial side is not ready; nothing is written.
            var financial = financialSnapshot(candidate);
            if (financial is null) return false;
            // At most 128 operations, each a JSON object; the resume check repeats this bound.
            if (financial.Count > 128 ||
                financial.Any(operation => operation is not JObject))
                throw new InvalidDataException("Rift closed financial checkpoint exceeds its bound; exact originals retained.");
            // Adding "financial" makes the fence eight properties, which ResumeTerminalRetirement
            // expects for "rift-run" and strips before revalidating.
            candidate.Fence["financial"] = financial.DeepClone();
            CompletedRecordRetirementFiles.Begin(directory, candidate, run);
            return ResumeTerminalRetirement(directory, world, settledRun, run) == run;
        }
        /// <summary>
        /// Settles a room journal and retires it; a room whose publications are still unresolved is
        /// settled but kept, and it is flagged retired so later calls do nothing.
        /// </summary>
        internal void RetireCompleted()
        {
            if (_retired) return;
            if (_expedition.Length == 0)
                throw new InvalidOperationException("Main Rift entry/refund evidence cannot retire as a completed room.");
            // Exactly six properties; the "rift-room" check in ResumeTerminalRetirement counts
            // them and ValidateTerminalRoom compares them token by token.
            var evidence = new JObject {
                ["schema"] = 1,
                ["world"] = _world,
                ["run"] = _run,
                ["expedition"] = _expedition,
                ["logicalRoom"] = _logicalRoom,
                ["terminal"] = "actor-state-settled"
            };
            // The "room-settled" record is written only once, so a repeated call after a failed
            // retirement does not append again.
            if (!_settled)
            {
                Append("room-settled", evidence);
                _settled = true; Dispose();
            }
            if (_recreation.Unresolved || _chests.Unresolved || _uber.Unresolved || _balrogJewels.Unresolved)
            {
                _retired = true;
                return;
            }
            // A legacy retirement for this room must finish here; if it cannot, IOException keeps
            // the source.
            if (RiftJournalRetirementScope.LegacyPendingId(_directory, _world) == _run)
            {
                if (ResumeTerminalRetirement(_directory, _world) != _run)
                    throw new IOException("Existing Rift room retirement is still pending; retained.");
                _retired = true;
                return;
            }
            // A scoped retirement left pending by an earlier attempt is completed instead of being
            // restarted.
            if (ResumeTerminalRetirement(_directory, _world, scope: _run) == _run)
            {
                _retired = true;
                return;
            }
            var candidate = new CompletedRecordRetirementFiles.Candidate("rift-room", _run, evidence, new[] { _path });
            CompletedRecordRetirementFiles.Begin(_directory, candidate, _run);
            // Begin then resume must commit this exact room id, or IOException is thrown and
            // _retired stays false so the call can be repeated.
            if (ResumeTerminalRetirement(_directory, _world, scope: _run) != _run)
                throw new IOException("Rift room retirement did not commit its exact source.");
            _retired = true;
        }
        private static string RoomJournalId(string run, long room) =>
            RiftJournalRetirementScope.RoomJournalId(run, room);
        /// <summary>
        /// Returns the id of the candidate it retired, or "" when nothing was pending or the
        /// callback declined; unrecognized evidence throws.
        /// </summary>
        private static string ResumeTerminalRetirement(string directory, long world,
            Func<CompletedRecordRetirementFiles.Candidate, bool>? settledRun = null, string? scope = null)
        {
            // Nothing is pending when there is no pending marker and no ".bak" file or directory
            // for this scope's manifest name.
            string evidenceName = CompletedRecordRetirementFiles.ScopedManifestName(scope);
            if (!CompletedRecordRetirementFiles.Pending(directory, scope) &&
                !File.Exists(Path.Combine(directory, evidenceName + ".bak")) &&
                !Directory.Exists(Path.Combine(directory, evidenceName + ".bak"))) return "";
            string retired = "";
            bool recognized = false;
            // The callback approves a candidate only after rechecking it against the journal on
            // disk; recognized records whether any candidate was understood at all.
            if (!CompletedRecordRetirementFiles.Resume(directory, candidate => {
                var fence = candidate.Fence;
                if (candidate.Kind == "rift-run")
                {
                    // A run fence must have the seven closure properties plus "financial", with at
                    // most 128 object operations.
                    if (!Guid.TryParseExact(candidate.Id, "N", out _) || fence.Count != 8 ||
                        fence["financial"] is not JArray financial ||
                        financial.Count > 128 ||
                        financial.Any(operation => operation is not JObject))
                        return false;
                    // Validation runs on a copy without "financial", so the stored fence keeps its
                    // snapshot.
                    var closure = (JObject)fence.DeepClone();
                    closure.Remove("financial");
                    if (!ValidRunFence(closure, world, candidate.Id)) return false;
                    string original = Path.Combine(directory, candidate.Id + ".jsonl");
                    if (!CompletedRecordRetirementFiles.ExactPaths(candidate, new[] { original })) return false;
                    // While the original still exists, its own "run-closed" record must equal the
                    // stored closure exactly.
                    if (File.Exists(original) && !JToken.DeepEquals(closure, ReadClosedRunFence(original, world, candidate.Id)))
                        return false;
                    recognized = true;
                    // Recognized but not retired unless settledRun returns true; with no callback,
                    // as from RetireCompleted, run candidates are never approved.
                    if (settledRun?.Invoke(candidate) != true) return false;
                    retired = candidate.Id;
                    return true;
                }
                // A room fence must match RetireCompleted's six fields, with the run id derived
                // from expedition and logical room.
                if (candidate.Kind != "rift-room" || fence.Count != 6 || fence.Value<int?>("schema") != 1 ||
                    fence.Value<long?>("world") != world || fence.Value<string>("run") != candidate.Id ||
                    !Guid.TryParseExact(candidate.Id, "N", out _) ||
                    fence.Value<string>("expedition") is not { } completedExpedition ||
                    !Guid.TryParseExact(completedExpedition, "N", out _) ||
                    fence.Value<long?>("logicalRoom") is not { } completedRoom ||
                    !EndlessRiftStreamPlanner.TryDecode(completedRoom, out _, out _) ||
                    RoomJournalId(completedExpedition, completedRoom) != candidate.Id ||
                    fence.Value<string>("terminal") != "actor-state-settled") return false;
                string path = Path.Combine(directory, candidate.Id + ".jsonl");
                if (!CompletedRecordRetirementFiles.ExactPaths(candidate, new[] { path })) return false;
                // A missing source means the move already happened, so only an existing file is
                // validated; ValidateTerminalRoom throws instead of returning false.
                if (File.Exists(path))
                    ValidateTerminalRoom(path, world, candidate.Id, completedExpedition, completedRoom, fence);
                recognized = true;
                retired = candidate.Id;
                return true;
            }, scope) && !recognized) throw new InvalidDataException("Unrecognized Rift journal retirement evidence retained.");
            return retired;
        }
        /// <summary>
        /// Returns the "run-closed" evidence only for a complete, closed main run journal with
        /// every publication resolved; it returns null when the run is unfinished and throws on
        /// malformed data.
        /// </summary>
        private static JObject? ReadClosedRunFence(string path, long world, string run)
        {
            // 16,777,216 bytes, checked before any line is read.
            const long MaximumRunJournalBytes = 16_777_216L;
            if (new FileInfo(path).Length > MaximumRunJournalBytes)
                throw new InvalidDataException("Closed Rift run journal exceeds its bound; retained.");
            long sequence = 0;
            bool created = false, continuous = false, entered = false;
            bool gateClosed = false;
            string? payment = null;
            JObject? fence = null;
            var publications = new RecreationDropPublications();
            var chests = new EmpoweredTabletChestPublications();
            var uber = new EmpoweredUberBossPublications();
            var balrogJewels = new RiftBalrogJewelPublications();
            int schema = 0;
            using var stream = File.OpenRead(path);
            using var reader = new StreamReader(stream, Encoding.UTF8);
            while (reader.ReadLine() is { } line)
            {
                // gateClosed makes "run-closed" the final record; any line after it, an empty line
                // or an overlong line throws.
                if (gateClosed || line.Length == 0 || line.Length > 32_000)
                    throw new InvalidDataException("Closed Rift journal has trailing or oversized data.");
                using var text = new StringReader(line);
                // A depth limit, no date conversion and an error on duplicate names keep each
                // record's tokens exactly as written.
                using var json = new JsonTextReader(text) { MaxDepth = 16, DateParseHandling = DateParseHandling.None };
                var record = JObject.Load(json, new() { DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error });
                // json.Read() returning true means content follows the object; records need
                // exactly three properties and a sequence of 1, 2, 3 and so on.
                if (json.Read() || record.Count != 3 || record.Value<long?>("sequence") != ++sequence ||
                    record["evidence"] is not JObject evidence)
                    throw new InvalidDataException("Closed Rift journal sequence is invalid; retained.");
                string kind = record.Value<string>("kind") ?? "";
                // The first record fixes the schema and binds the jewel tracker before any event
                // is tracked.
                if (sequence == 1)
                {
                    ValidateCombatRule(evidence);
                    schema = evidence.Value<int?>("schema") ?? 0;
                    BindBalrogJewels(balrogJewels, schema, evidence, run, -1L);
                }
                // Every record, including the first, is offered to all four trackers, which the
                // later Unresolved checks depend on.
                TrackRecreation(publications, kind, evidence, LegacyTrackerSchema(schema));
                chests.Track(kind, evidence, LegacyTrackerSchema(schema), run);
                uber.Track(kind, evidence);
                balrogJewels.Track(kind, evidence, schema);
                // Only the first record may be "created" and must match this world and run id; a
                // later one throws.
                if (sequence == 1)
                    created = kind == "created" && schema is >= 1 and <= 6 &&
                        evidence.Value<long?>("world") == world && evidence.Value<string>("run") == run;
                else if (kind == "created") throw new InvalidDataException("Duplicate Rift journal creation evidence retained.");
                // A "continuous-room" record marks a room journal, which this reader never accepts
                // as a closed run.
                if (kind == "continuous-room") continuous = true;
                if (kind == "entered") entered = true;
                // Every "no-entry-closed" record must carry the same GUID payment.
                if (kind == "no-entry-closed")
                {
                    string decoded = evidence.Value<string>("payment") ?? "";
                    if (!Guid.TryParseExact(decoded, "N", out _) || (payment != null && payment != decoded))
                        throw new InvalidDataException("Conflicting no-entry Rift payment closure retained.");
                    payment = decoded;
                }
                // The closing fence must agree with what the journal showed: everEntered with any
                // "entered" record, and noEntryClosed and payment with any no-entry closure.
                if (kind == "run-closed")
                {
                    if (!ValidRunFence(evidence, world, run) ||
                        evidence.Value<bool>("everEntered") != entered ||
                        evidence.Value<bool>("noEntryClosed") != (payment != null) ||
                        (payment != null && evidence.Value<string>("payment") != payment))
                        throw new InvalidDataException("Conflicting Rift run closure retained.");
                    gateClosed = true;
                    fence = evidence;
                }
            }
            // A last byte other than newline means a write was cut off.
            if (stream.Length > 0)
            {
                stream.Position = stream.Length - 1;
                if (stream.ReadByte() != 10)
                    throw new InvalidDataException("Interrupted closed Rift run tail retained.");
            }
            return created && gateClosed && !continuous &&
                !publications.Unresolved && !chests.Unresolved && !uber.Unresolved && !balrogJewels.Unresolved
                ? fence : null;
        }
        /// <summary>
        /// Throws unless the room journal is complete, consistent with its stored fence and free of
        /// unresolved publications; it returns nothing.
        /// </summary>
        private static void ValidateTerminalRoom(string path, long world, string run,
            string expedition, long room, JObject fence)
        {
            if (new FileInfo(path).Length > 16_777_216L)
                throw new InvalidDataException("Completed Rift room journal exceeds its bound; retained.");
            long sequence = 0;
            bool created = false, identity = false, terminal = false;
            var publications = new RecreationDropPublications();
            var chests = new EmpoweredTabletChestPublications();
            var uber = new EmpoweredUberBossPublications();
            var balrogJewels = new RiftBalrogJewelPublications();
            int schema = 0;
            using var stream = File.OpenRead(path);
            using var reader = new StreamReader(stream, Encoding.UTF8);
            while (reader.ReadLine() is { } line)
            {
                // "room-settled" must be the last record.
                if (terminal || line.Length == 0 || line.Length > 32_000)
                    throw new InvalidDataException("Completed Rift room journal has trailing or oversized data.");
                using var text = new StringReader(line);
                using var json = new JsonTextReader(text) { MaxDepth = 16, DateParseHandling = DateParseHandling.None };
                var record = JObject.Load(json, new() { DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error });
                if (json.Read() || record.Count != 3 || record.Value<long?>("sequence") != ++sequence ||
                    record["evidence"] is not JObject evidence)
                    throw new InvalidDataException("Completed Rift room sequence is invalid; retained.");
                string kind = record.Value<string>("kind") ?? "";
                if (sequence == 1)
                {
                    ValidateCombatRule(evidence);
                    schema = evidence.Value<int?>("schema") ?? 0;
                    // Room journals also bind the uber tracker, using the expedition and room as
                    // identity.
                    BindUber(uber, schema, evidence, expedition, room);
                    BindBalrogJewels(balrogJewels, schema, evidence, expedition, room);
                }
                TrackRecreation(publications, kind, evidence, LegacyTrackerSchema(schema));
                chests.Track(kind, evidence, LegacyTrackerSchema(schema), expedition);
                uber.Track(kind, evidence);
                balrogJewels.Track(kind, evidence, schema);
                if (sequence == 1)
                    created = kind == "created" && schema is >= 1 and <= 6 &&
                        evidence.Value<long?>("world") == world && evidence.Value<string>("run") == run;
                // Exactly one "continuous-room" record must name this expedition and logical room.
                if (kind == "continuous-room")
                {
                    if (identity || evidence.Value<string>("expedition") != expedition ||
                        evidence.Value<long?>("logicalRoom") != room)
                        throw new InvalidDataException("Completed Rift room lost its exact expedition identity.");
                    identity = true;
                }
                if (kind == "room-settled")
                {
                    // The terminal record must equal the retirement fence token for token.
                    if (!JToken.DeepEquals(evidence, fence))
                        throw new InvalidDataException("Conflicting Rift room terminal proof retained.");
                    terminal = true;
                }
            }
            // The message reports each missing proof flag so a retained journal can be diagnosed.
            if (!created || !identity || !terminal || publications.Unresolved || chests.Unresolved || uber.Unresolved || balrogJewels.Unresolved)
                throw new InvalidDataException("Rift room " + run + " terminal proof incomplete: created=" + created +
                    ", identity=" + identity + ", terminal=" + terminal + ", pending physical publication=" +
                    (publications.Unresolved || chests.Unresolved || uber.Unresolved || balrogJewels.Unresolved) + "; retained.");
            // The file cannot be empty here, because created must be true to reach this point.
            stream.Position = stream.Length - 1;
            if (stream.ReadByte() != 10)
                throw new InvalidDataException("Interrupted Rift room tail retained.");
        }
        /// <summary>
        /// Ignores kinds without the "recreation-rune-" prefix and throws on any malformed or
        /// unknown rune event.
        /// </summary>
        private static void TrackRecreation(RecreationDropPublications publications, string kind, JObject evidence,
            int journalSchema)
        {
            if (!kind.StartsWith("recreation-rune-", StringComparison.Ordinal)) return;
            // Only tracker schemas 2 to 5 are accepted, which schema 6 also reaches through
            // LegacyTrackerSchema, and rune evidence needs schema 1 and an identity.
            if (journalSchema is < 2 or > 5 ||
                evidence.Value<int?>("schema") != 1 ||
                evidence.Value<string>("identity") is not { } identity)
                throw new InvalidDataException("Unsupported Rune of Recreation publication evidence retained.");
            switch (kind)
            {
                case "recreation-rune-started": publications.Started(identity); break;
                case "recreation-rune-intent":
                    publications.Intent(identity, evidence.Value<string>("hash") ?? ""); break;
                case "recreation-rune-published":
                    // A publication needs non-null, non-zero "user" and "id" values.
                    if (evidence.Value<long?>("user") is null or 0 || evidence.Value<uint?>("id") is null or 0)
                        throw new InvalidDataException("Rune of Recreation publication lacks exact native network evidence.");
                    publications.Published(identity, evidence.Value<string>("intended") ?? "",
                        evidence.Value<string>("actual") ?? ""); break;
                case "recreation-rune-failed-before-publication": publications.FailedBeforePublication(identity); break;
                default: throw new InvalidDataException("Unsupported Rune of Recreation publication event retained.");
            }
        }
        /// <summary>
        /// Checks the created record: schema must be an integer from 1 to 6, and each optional rule
        /// revision an integer within int range that its rule set accepts.
        /// </summary>
        private static void ValidateCombatRule(JObject evidence)
        {
            if (evidence["schema"]?.Type != JTokenType.Integer || evidence.Value<long?>("schema") is not (>= 1 and <= 6))
                throw new InvalidDataException("Unsupported or malformed Rift journal schema; exact journal retained.");
            if (evidence["itemLevelRule"] is { } itemLevelRule &&
                (itemLevelRule.Type != JTokenType.Integer || itemLevelRule is not JValue { Value: long revision } ||
                revision is < 0 or > int.MaxValue || !RiftItemLevelRules.ValidRevision((int)revision)))
                throw new InvalidDataException("Unsupported or malformed frozen Rift item-level rule; exact journal retained.");
            if (evidence["tabletDropRule"] is { } tabletDropRule &&
                (tabletDropRule.Type != JTokenType.Integer || tabletDropRule is not JValue { Value: long tabletRevision } ||
                tabletRevision is < 0 or > int.MaxValue || !EmpoweredTabletDropRules.ValidRevision((int)tabletRevision)))
                throw new InvalidDataException("Unsupported or malformed frozen Rift tablet-drop rule; exact journal retained.");
            if (evidence["combatRule"] is not { } token) return;
            if (token.Type != JTokenType.Integer || token is not JValue { Value: long value } ||
                value is < 0 or > int.MaxValue || !RiftCombatRules.ValidRevision((int)value))
                throw new InvalidDataException("Unsupported or malformed frozen Rift combat rule; exact journal retained.");
        }
        /// <summary>
        /// Reports whether a run journal proves a no-entry closure for this payment, with no entry
        /// and no unresolved publication; invalid ids or a missing file give false, while
        /// corruption throws.
        /// </summary>
        internal static bool NoEntryClosed(string run, string payment)
        {
            if (!Guid.TryParseExact(run, "N", out _) || !Guid.TryParseExact(payment, "N", out _)) return false;
            string path = Path.Combine(BeyondDataPaths.World(ZNet.instance.GetWorldUID()), "rift-combat", run + ".jsonl");
            if (!File.Exists(path)) return false;
            if (new FileInfo(path).Length > 16_777_216L)
                throw new InvalidDataException("Rift journal exceeds its bound; retained without refund inference.");
            bool created = false, closure = false, entered = false;
            long sequence = 0;
            int schema = 0;
            var publications = new RecreationDropPublications();
            var chests = new EmpoweredTabletChestPublications();
            var uber = new EmpoweredUberBossPublications();
            var balrogJewels = new RiftBalrogJewelPublications();
            // FileShare.ReadWrite lets this read a journal that a live instance still has open for
            // writing.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var reader = new StreamReader(stream, Encoding.UTF8);
            while (reader.ReadLine() is { } line)
            {
                if (line.Length == 0 || line.Length > 32_000)
                    throw new InvalidDataException("Rift journal is truncated or oversized; retained.");
                using var text = new StringReader(line);
                using var json = new JsonTextReader(text) { MaxDepth = 16, DateParseHandling = DateParseHandling.None };
                var record = JObject.Load(json, new() { DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error });
                if (json.Read() || record.Value<long?>("sequence") != ++sequence || record["evidence"] is not JObject evidence)
                    throw new InvalidDataException("Rift journal sequence is invalid; retained.");
                string kind = record.Value<string>("kind") ?? "";
                if (sequence == 1)
                {
                    ValidateCombatRule(evidence);
                    schema = evidence.Value<int?>("schema") ?? 0;
                    BindBalrogJewels(balrogJewels, schema, evidence, run, -1L);
                }
                TrackRecreation(publications, kind, evidence, LegacyTrackerSchema(schema));
                chests.Track(kind, evidence, LegacyTrackerSchema(schema), run);
                uber.Track(kind, evidence);
                balrogJewels.Track(kind, evidence, schema);
                if (sequence == 1)
                    created = kind == "created" && schema is >= 1 and <= 6 &&
                        evidence.Value<long?>("world") == ZNet.instance.GetWorldUID() && evidence.Value<string>("run") == run;
                if (kind == "entered") entered = true;
                // Only a closure carrying this exact payment counts; others are ignored.
                if (kind == "no-entry-closed" && evidence.Value<string>("payment") == payment) closure = true;
            }
            return created && closure && !entered && !publications.Unresolved && !chests.Unresolved && !uber.Unresolved && !balrogJewels.Unresolved;
        }
        /// <summary>
        /// Uber tracking starts only for schemas 4 to 6, and both hashes must be strings in the
        /// created record.
        /// </summary>
        private static void BindUber(EmpoweredUberBossPublications publications, int schema, JObject evidence,
            string expedition, long room)
        {
            if (schema is >= 4 and <= 6)
            {
                if (evidence["encounterContent"]?.Type != JTokenType.String || evidence["snapshot"]?.Type != JTokenType.String)
                    throw new InvalidDataException("Uber room creation lacks exact frozen image authority; journal retained.");
                publications.Bind(LegacyTrackerSchema(schema), expedition, room, evidence.Value<string>("encounterContent"),
                    evidence.Value<string>("snapshot"));
            }
        }
        /// <summary>
        /// Schema 6 behaves like 5 for the older trackers, which accept nothing above 5.
        /// </summary>
        private static int LegacyTrackerSchema(int schema) => schema == 6 ? 5 : schema;
        /// <summary>
        /// Schema 6 only: slot, rank and balrogActor must be integers and the three hashes strings
        /// before binding, mirroring what the constructor wrote.
        /// </summary>
        private static void BindBalrogJewels(RiftBalrogJewelPublications publications, int schema, JObject evidence,
            string expedition, long room)
        {
            if (schema != 6) return;
            foreach (string name in new[] { "slot", "rank", "balrogActor" })
                if (evidence[name]?.Type != JTokenType.Integer)
                    throw new InvalidDataException("Balrog jewel room lacks its exact original actor identity; journal retained.");
            foreach (string name in new[] { "planContent", "encounterContent", "snapshot" })
                if (evidence[name]?.Type != JTokenType.String)
                    throw new InvalidDataException("Balrog jewel room lacks its exact frozen reward authority; journal retained.");
            publications.Bind(schema, expedition, room, evidence.Value<int>("slot"), evidence.Value<string>("planContent"),
                evidence.Value<string>("encounterContent"), evidence.Value<string>("snapshot"), evidence.Value<int>("rank"),
                evidence.Value<int>("balrogActor"));
        }
    }
}
