/*
 * Keeps one world's tablet operations in memory, keyed by run, and mirrors them to a single JSON
 * record with a .bak sibling. The constructor checks the record's raw shape and loads it. It then
 * downgrades phases that cannot outlive a restart and saves if it changed any. Put and Remove each
 * build a complete candidate dictionary and persist it through Save before replacing the in-memory
 * map, so a failed write leaves that map unchanged. Phase changes follow Transition, and no more
 * than 64 runs are held.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Beyond.Core;
using Beyond.Plugin.Integration;
using Newtonsoft.Json.Linq;

namespace Beyond.Plugin.Runtime
{
    /// <summary>Finite host-side authority for world tablets; never a command counter.</summary>
    internal sealed class EmpoweredTabletStore
    {
        private sealed class State
        {
            public int schema = 1;
            public EmpoweredTabletOperation[] operations = Array.Empty<EmpoweredTabletOperation>();
        }

        private readonly string _path;
        private readonly long _world;
        /// <summary>
        /// Keyed by the run of each operation's frozen binding, compared ordinally, so run ids that
        /// differ only in case are separate entries.
        /// </summary>
        private readonly Dictionary<string, EmpoweredTabletOperation> _operations = new Dictionary<string, EmpoweredTabletOperation>(StringComparer.Ordinal);

        internal IEnumerable<EmpoweredTabletOperation> Operations => _operations.Values.Select(x => x.Copy(x.phase, null)).ToArray();

        internal EmpoweredTabletStore(long world)
        {
            _world = world;
            _path = Path.Combine(BeyondDataPaths.World(world), "tbl.json");
            ValidateBudget(_path);
            StoragePathGuard.RejectLinks(_path);
            if (!File.Exists(_path))
            {
                // A missing primary with a leftover .bak, or a directory sitting at the primary's
                // path, counts as recovery evidence rather than a fresh world. Throwing stops the
                // store from starting empty and later saving over it.
                if (File.Exists(_path + ".bak") || Directory.Exists(_path)) throw new InvalidDataException("Tablet primary is missing but recovery evidence remains; originals retained.");
                return;
            }
            FileInfo recoveryBudget = new FileInfo(_path);
            // The size cap is checked on the file before it is read; Save applies the same 512 KiB
            // cap to the payload it writes.
            if (recoveryBudget.Length > 512L * 1024L) throw new InvalidDataException("Tablet recovery exceeds its bound; original retained.");
            string text = File.ReadAllText(_path, Encoding.UTF8);
            JObject shape = JObject.Parse(text, new Newtonsoft.Json.Linq.JsonLoadSettings { DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error });
            // The raw shape is checked before deserializing: exactly the two properties schema and
            // operations, schema an integer equal to 1, and no more than 64 operations, matching
            // the cap Put enforces.
            if (shape.Count != 2 || shape["schema"]?.Type != JTokenType.Integer || shape.Value<int>("schema") != 1 || shape["operations"] is not JArray operationsJson || operationsJson.Count > 64) throw new InvalidDataException("Unsupported tablet recovery; original retained.");
            foreach (JToken token in operationsJson)
            {
                if (token is not JObject operationJson) throw new InvalidDataException("Invalid tablet recovery operation.");
                EmpoweredTabletOperation.ValidateJson(operationJson);
            }
            State state = ProtocolJson.Read<State>(text) ?? throw new InvalidDataException("Missing tablet recovery.");
            foreach (EmpoweredTabletOperation operation in state.operations)
            {
                EmpoweredRiftSnapshot frozen = operation.Frozen();
                // Every loaded operation must belong to this store's world and have a distinct
                // run; a second operation for the same run stops loading instead of quietly
                // replacing the first.
                if (frozen.Binding.World != world || _operations.ContainsKey(frozen.Binding.Run)) throw new InvalidDataException("Conflicting tablet recovery; originals retained.");
                _operations.Add(frozen.Binding.Run, operation);
            }
            bool repaired = false;
            foreach (string key in _operations.Keys.ToArray())
            {
                // Host restart cannot prove whether a future tablet strike hit before
                // the original process stopped. Outcome is deliberately unknown.
                if (_operations[key].phase == EmpoweredTabletPhase.Offered || _operations[key].phase == EmpoweredTabletPhase.Reserved) { _operations[key] = _operations[key].Copy(EmpoweredTabletPhase.Unused, null); repaired = true; continue; }
                // A live visitor's only permission to complete a tablet use dies
                // with the process. Absence cannot prove that no strike landed, so
                // archive the portal until explicit honest recovery.
                if (_operations[key].phase == EmpoweredTabletPhase.Travel) { _operations[key] = _operations[key].Copy(EmpoweredTabletPhase.Abandoned, null); repaired = true; }
            }
            if (repaired) Save(_operations);
        }

        internal static void ValidateBudget(string path)
        {
            // Checks the primary, its .bak and a fixed sibling name in the same directory through
            // RecoveryFilePaths.Validate; Save repeats this before every write.
            RecoveryFilePaths.Validate(path);
            RecoveryFilePaths.Validate(path + ".bak");
            RecoveryFilePaths.Validate(Path.Combine(Path.GetDirectoryName(path), "12345678.123"));
        }

        internal bool TryGet(string run, out EmpoweredTabletOperation operation)
        {
            if (_operations.TryGetValue(run, out EmpoweredTabletOperation found)) { operation = found.Copy(found.phase, null); return true; }
            operation = null;
            return false;
        }

        internal void Put(EmpoweredTabletOperation operation)
        {
            EmpoweredRiftSnapshot frozen = operation.Frozen();
            if (frozen.Binding.World != _world) throw new InvalidDataException("Tablet operation belongs to a different world; originals retained.");
            if (_operations.TryGetValue(frozen.Binding.Run, out EmpoweredTabletOperation existing))
            {
                // An existing run may only advance: sequence, slot and frozen content hash must
                // stay equal, and Transition must allow the phase change. Transition also accepts
                // an unchanged phase, so an identical Put is accepted and rewritten.
                if (existing.sequence != operation.sequence || existing.slot != operation.slot || existing.Frozen().ContentHash != frozen.ContentHash || !Transition(existing.phase, operation.phase)) throw new InvalidDataException("Tablet reservation cannot be rebound or regress; original retained.");
            }
            // A future offer is authority to deduct before the backend admits the
            // reservation. A new run therefore cannot usefully begin any later.
            else if (operation.phase != EmpoweredTabletPhase.Offered && operation.phase != EmpoweredTabletPhase.Abandoned) throw new InvalidDataException("A new tablet authority must begin before admission.");
            // The 64-run cap applies only to new runs, so updating one of 64 stored runs still
            // succeeds; runs leave the store only through Remove once settled.
            if (!_operations.ContainsKey(frozen.Binding.Run) && _operations.Count >= 64) throw new InvalidOperationException("Finish an earlier tablet reservation on this host first.");
            Dictionary<string, EmpoweredTabletOperation> next = new Dictionary<string, EmpoweredTabletOperation>(_operations, StringComparer.Ordinal)
            {
                [frozen.Binding.Run] = operation.Copy(operation.phase, null)
            };
            // Save runs on the candidate first; if it throws, _operations still holds the previous
            // map.
            Save(next);
            _operations.Clear();
            foreach (KeyValuePair<string, EmpoweredTabletOperation> kvp in next) _operations.Add(kvp.Key, kvp.Value);
        }

        internal void Remove(string run)
        {
            if (!_operations.ContainsKey(run)) return;
            // Normal retirement may only discard a truly settled audit entry.
            // Administrative recovery can still remove a corrupt operation.
            if (_operations[run].phase != EmpoweredTabletPhase.SettledConsumed && _operations[run].phase != EmpoweredTabletPhase.SettledReleased) throw new InvalidDataException("Unresolved tablet authority cannot be retired.");
            Dictionary<string, EmpoweredTabletOperation> next = new Dictionary<string, EmpoweredTabletOperation>(_operations, StringComparer.Ordinal);
            next.Remove(run);
            Save(next);
            _operations.Remove(run);
        }

        /// <summary>
        /// Allowed phase moves, with an unchanged phase always accepted. For example, Offered may
        /// go to Reserved or Unused but not straight to Travel, and Abandoned may only go to
        /// Entered. Both settled phases and any unknown phase fall to false.
        /// </summary>
        private static bool Transition(string prior, string next) => prior == next || prior switch
        {
            EmpoweredTabletPhase.Offered => next is EmpoweredTabletPhase.Reserved or EmpoweredTabletPhase.Unused,
            EmpoweredTabletPhase.Reserved => next is EmpoweredTabletPhase.Travel or EmpoweredTabletPhase.Entered or EmpoweredTabletPhase.Unused,
            EmpoweredTabletPhase.Travel => next is EmpoweredTabletPhase.Entered or EmpoweredTabletPhase.Unused or EmpoweredTabletPhase.Abandoned,
            EmpoweredTabletPhase.Abandoned => next == EmpoweredTabletPhase.Entered,
            EmpoweredTabletPhase.Entered => next == EmpoweredTabletPhase.SettledConsumed,
            EmpoweredTabletPhase.Unused => next == EmpoweredTabletPhase.SettledReleased,
            _ => false
        };

        private void Save(Dictionary<string, EmpoweredTabletOperation> next)
        {
            ValidateBudget(_path);
            StoragePathGuard.RejectLinks(_path);
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            // Always prepare a complete bounded candidate. Never replace the
            // record until that candidate fits the aggregate's recovery budget.
            byte[] payload = Encoding.UTF8.GetBytes(ProtocolJson.Write(new State
            {
                operations = next.Values.OrderBy(x => x.snapshot.run, StringComparer.Ordinal).ToArray()
            }));
            // The size check happens before any file is created, so an oversize candidate leaves
            // the primary and backup as they were.
            if (payload.Length > 512L * 1024L) throw new InvalidDataException("Tablet recovery exceeds its bound; originals retained.");
            string temporary = RecoveryFilePaths.TemporarySibling(_path);
            StoragePathGuard.RejectLinks(temporary);
            // CreateNew fails if the temporary name already exists, and Flush(true) asks the OS to
            // push the bytes to disk before the swap.
            using (FileStream candidate = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { candidate.Write(payload, 0, payload.Length); candidate.Flush(true); }
            StoragePathGuard.RejectLinks(_path);
            StoragePathGuard.RejectLinks(_path + ".bak");
            // With a primary present, File.Replace puts the candidate in place and moves the old
            // primary to .bak; on the first save there is no primary, so the candidate is simply
            // moved.
            if (File.Exists(_path)) File.Replace(temporary, _path, _path + ".bak");
            else File.Move(temporary, _path);
        }
    }
}
