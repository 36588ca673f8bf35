/*
 * Keeps an append-only ledger of kind-tagged JSON records, one per line, and compacts it by
 * writing a replacement file that is swapped in with File.Replace. The constructor loads and
 * validates the file, including any sealed checkpoint block at its head, then opens an append
 * stream. Append adds lines and flushes them to disk either at once or later through FlushPending.
 * BeginCheckpoint and StepCheckpoint build the replacement as .rewrite in bounded steps, seal it
 * with a SHA-256 of its lines, and keep the old file as .previous. Any append cancels a checkpoint
 * in progress, and a revision counter lets a step notice changes since it began.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using Beyond.Plugin.Runtime;

namespace Beyond.Plugin.Integration {
    internal sealed class ProphecyEvidence : IDisposable {
        private FileStream _writer;
        private readonly string _path;
        private readonly bool _coalesceAppends;
        /// <summary>
        /// Lines in the file, including checkpoint open and seal lines, unlike Records.
        /// </summary>
        private int _records;
        /// <summary>
        /// Increments on each append and each completed checkpoint; a checkpoint job records it at
        /// start and is dropped if it changes.
        /// </summary>
        private long _revision;
        /// <summary>
        /// Line count and byte length as of load or the last completed checkpoint, the base for
        /// AppendedRecordCount and AppendedBytes.
        /// </summary>
        private long _checkpointLength;
        private long _length;
        /// <summary>
        /// Bytes written since the last disk flush; only nonzero between calls when appends are
        /// coalesced.
        /// </summary>
        private long _pendingFlushBytes;
        private bool _pendingFlush;
        private int _checkpointRecords;
        internal bool IsCheckpointing => _checkpoint is not null;
        internal bool PendingFlush => _pendingFlush;
        private CheckpointJob? _checkpoint;
        internal long Revision => _revision;
        internal int RecordCount => _records;
        internal long Length => _length;
        internal int CheckpointRecordCount => _checkpointRecords;
        internal long CheckpointLength => _checkpointLength;
        internal int AppendedRecordCount => Math.Max(0, _records - _checkpointRecords);
        internal long AppendedBytes => Math.Max(0L, Length - _checkpointLength);
        /// <summary>
        /// Records loaded from disk, without the checkpoint open and seal lines; appends do not add
        /// to it.
        /// </summary>
        internal readonly List<Record> Records = new List<Record>();
        /// <summary>
        /// Shared by load, append and checkpoint, alongside the per-line limits of 131072 lines,
        /// 16384 characters per line, 16-character kinds and 14000-character payloads.
        /// </summary>
        private const long MaximumBytes = 64L * 1024 * 1024;
        private const int CheckpointBufferBytes = 65536;

        internal ProphecyEvidence(string path, bool coalesceAppends = false) {
            _path = path;
            _coalesceAppends = coalesceAppends;
            // Each path is checked against links before any file is touched.
            Guard(path);
            Guard(path + ".previous");
            Guard(path + ".rewrite");
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // A missing or empty primary next to a .previous or .rewrite entry means an
            // interrupted replacement, so no fresh ledger is started over it.
            if (!File.Exists(path) || new FileInfo(path).Length == 0) {
                if (File.Exists(path + ".previous") ||
                    File.Exists(path + ".rewrite") ||
                    Directory.Exists(path + ".previous") ||
                    Directory.Exists(path + ".rewrite")) {
                    throw new InvalidDataException("The prophecy primary is missing beside recovery evidence; no fresh ledger was created.");
                }
            }

            if (File.Exists(path)) {
                if (new FileInfo(path).Length > MaximumBytes) {
                    throw new InvalidDataException("Prophecy evidence reached its recovery bound; original retained.");
                }

                using FileStream input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                using var reader = new StreamReader(input);
                string? line;
                string? init = null;
                SHA256? pending = null;
                int pendingCount = 0;
                bool opened = false;
                while ((line = reader.ReadLine()) != null) {
                    // _records counts every line before parsing, so after a successful load it
                    // equals the file's line count.
                    if (line.Length == 0 || line.Length > 16384 || ++_records > 131072) {
                        throw new InvalidDataException("Prophecy evidence is truncated or exceeds its bound; retained.");
                    }

                    Record? record = ProtocolJson.Read<Record>(line);
                    if (record is null || record.Kind is null || record.Kind.Length > 16 || record.Json is null || record.Json.Length > 14000) {
                        throw new InvalidDataException("Invalid prophecy evidence; original retained.");
                    }

                    // The first line is kept raw because a checkpoint block hashes it together
                    // with the open line that must follow it.
                    if (_records == 1) {
                        init = line;
                    }
                    if (record.Kind == "checkpoint-open") {
                        if (_records != 2 || opened || record.Json != "2") {
                            throw new InvalidDataException("Invalid prophecy checkpoint boundary.");
                        }

                        pending = SHA256.Create();
                        HashLine(pending, init!);
                        HashLine(pending, line);
                        pendingCount = 2;
                        opened = true;
                    }
                    else if (record.Kind == "checkpoint-seal") {
                        CheckpointSeal? seal = ProtocolJson.Read<CheckpointSeal>(record.Json);
                        if (pending is null || seal is null) {
                            throw new InvalidDataException("Unbound prophecy checkpoint seal.");
                        }

                        pending.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
                        if (seal.Count != pendingCount || seal.Hash != BitConverter.ToString(pending.Hash).Replace("-", "")) {
                            throw new InvalidDataException("Prophecy checkpoint bytes changed or are incomplete; original retained.");
                        }

                        pending.Dispose();
                        pending = null;
                    }
                    else {
                        // Lines after the seal are ordinary appends and are not hashed.
                        if (pending is not null) {
                            HashLine(pending, line);
                            pendingCount++;
                        }
                        Records.Add(record);
                    }
                }

                // An open block without a seal means the rewrite stopped partway, so loading
                // fails.
                if (pending is not null) {
                    pending.Dispose();
                    throw new InvalidDataException("Interrupted prophecy checkpoint retained; manual recovery required.");
                }
                // The file must end in a newline, so a partly written last line is rejected rather
                // than parsed.
                if (input.Length > 0) {
                    input.Position = input.Length - 1;
                    if (input.ReadByte() != '\n') {
                        throw new InvalidDataException("Interrupted prophecy evidence tail retained; manual recovery required.");
                    }
                }
            }

            // The loaded state becomes the checkpoint baseline for the appended counters.
            _writer = OpenWriter();
            _checkpointRecords = _records;
            _checkpointLength = _length = _writer.Length;
        }

        /// <summary>
        /// Any checkpoint in progress is discarded first, because its replacement would lack this
        /// line. Bounds are checked before writing, so a refused record leaves the file unchanged.
        /// Counters advance after the write and, without coalescing, after the disk flush.
        /// </summary>
        internal void Append<T>(string kind, T evidence) {
            long started = BeyondPerformance.Begin(PerformanceBucket.EvidenceAppend);
            int bytes = 0;
            try {
                CancelCheckpoint();
                string json = ProtocolJson.Write(evidence);
                string line = ProtocolJson.Write(new Record { Kind = kind, Json = json });
                // The byte bound adds 1 for the newline written after the line.
                if (line.Length > 16384 || kind is null || kind.Length > 16 || json is null || json.Length > 14000 || _records >= 131072 || _length + System.Text.Encoding.UTF8.GetByteCount(line) + 1 > MaximumBytes) {
                    throw new InvalidDataException("Prophecy evidence reached its recovery bound; no receipt was discarded.");
                }

                byte[] data = System.Text.Encoding.UTF8.GetBytes(line + "\n");
                bytes = data.Length;
                _writer.Write(data, 0, data.Length);
                _length += bytes;
                _pendingFlush = true;
                _pendingFlushBytes += bytes;
                // Without coalescing every append is on disk before returning; with it, the caller
                // decides when FlushPending runs.
                if (!_coalesceAppends) {
                    FlushPending();
                }
                _records++;
                _revision++;
                BeyondPerformance.EvidenceKind(kind);
            }
            finally {
                BeyondPerformance.End(PerformanceBucket.EvidenceAppend, started, 1, bytes);
            }
        }

        /// <summary>
        /// Flushes to the device with Flush(true). The flag and byte count clear only after that
        /// succeeds, so a failed flush is tried again on the next call.
        /// </summary>
        internal void FlushPending() {
            if (!_pendingFlush) {
                return;
            }

            long started = BeyondPerformance.Begin(PerformanceBucket.EvidenceFlush);
            long bytes = _pendingFlushBytes;
            try {
                _writer.Flush(true);
                _pendingFlush = false;
                _pendingFlushBytes = 0;
            }
            finally {
                BeyondPerformance.End(PerformanceBucket.EvidenceFlush, started, 0, bytes);
            }
        }

        /// <summary>
        /// Coalescing ledgers use a 64 KiB buffer without write-through; others use 4 KiB with
        /// write-through, so each write goes straight to the device.
        /// </summary>
        private FileStream OpenWriter() {
            return new FileStream(
                _path,
                FileMode.Append,
                FileAccess.Write,
                FileShare.Read,
                _coalesceAppends ? CheckpointBufferBytes : 4096,
                _coalesceAppends ? FileOptions.None : FileOptions.WriteThrough);
        }

        internal static Record Entry<T>(string kind, T evidence) {
            return new Record { Kind = kind, Json = ProtocolJson.Write(evidence) };
        }

        /// <summary>
        /// Hashes the line plus its newline as UTF-8, the same bytes WriteCheckpoint hashes, so a
        /// loaded file can be checked against its seal.
        /// </summary>
        private static void HashLine(HashAlgorithm hash, string line) {
            byte[] data = System.Text.Encoding.UTF8.GetBytes(line + "\n");
            hash.TransformBlock(data, 0, data.Length, data, 0);
        }

        /// <summary>
        /// Runs a whole checkpoint in this call, 1024 records per step with no time limit.
        /// </summary>
        internal void Checkpoint(IEnumerable<Record> records) {
            BeginCheckpoint(records);
            while (!StepCheckpoint(1024, double.MaxValue)) {
            }
        }

        /// <summary>
        /// Starts a replacement holding the given records, which are enumerated only as steps run.
        /// Pending appends are flushed first. A leftover .rewrite file or directory stops the call,
        /// since it may hold an earlier sealed replacement.
        /// </summary>
        internal void BeginCheckpoint(IEnumerable<Record> records) {
            if (records is null) {
                throw new ArgumentNullException(nameof(records));
            }
            if (_checkpoint is not null) {
                throw new InvalidOperationException("A prophecy checkpoint is already being constructed.");
            }
            FlushPending();

            string replacement = _path + ".rewrite";
            Guard(_path);
            Guard(replacement);
            Guard(_path + ".previous");
            if (File.Exists(replacement) || Directory.Exists(replacement)) {
                throw new InvalidDataException("Interrupted prophecy checkpoint retained beside its primary; review is required before replacing it.");
            }

            // CreateNew fails if the file appeared since the check. The creation time is recorded
            // so cancellation can confirm it deletes only this job's file.
            var output = new FileStream(replacement, FileMode.CreateNew, FileAccess.Write, FileShare.None, CheckpointBufferBytes);
            try {
                _checkpoint = new CheckpointJob(output, records.GetEnumerator(), _revision, File.GetCreationTimeUtc(replacement));
            }
            catch {
                output.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Writes up to maxRecords lines or until maxMilliseconds have passed, whichever comes
        /// first, and returns true only when the replacement is sealed and swapped in. At least one
        /// line is written per call because the time check follows the write. False also means no
        /// job exists or the job was dropped after a revision change.
        /// </summary>
        internal bool StepCheckpoint(int maxRecords, double maxMilliseconds) {
            if (maxRecords < 1) {
                throw new ArgumentOutOfRangeException(nameof(maxRecords));
            }
            if (!(maxMilliseconds > 0) || double.IsNaN(maxMilliseconds)) {
                throw new ArgumentOutOfRangeException(nameof(maxMilliseconds));
            }

            CheckpointJob? job = _checkpoint;
            if (job is null) {
                return false;
            }

            long started = BeyondPerformance.Begin(PerformanceBucket.EvidenceCheckpoint);
            long timestamp = Stopwatch.GetTimestamp();
            int records = 0;
            long before = job.Length;
            try {
                if (job.Revision != _revision) {
                    CancelCheckpoint();
                    return false;
                }

                while (records < maxRecords && !job.Sealed) {
                    // The open line goes right after the first record, giving the layout the
                    // constructor accepts.
                    if (job.OpenPending) {
                        WriteCheckpoint(job, new Record { Kind = "checkpoint-open", Json = "2" });
                        job.OpenPending = false;
                    }
                    else if (job.Source.MoveNext()) {
                        WriteCheckpoint(job, job.Source.Current);
                        if (job.Count == 1) {
                            job.OpenPending = true;
                        }
                    }
                    else {
                        // Only an empty source leaves fewer than two lines here; a single record
                        // still gets its open line.
                        if (job.Count < 2) {
                            throw new InvalidDataException("Empty prophecy checkpoint refused.");
                        }

                        // The seal covers every line before it and is not hashed itself; its Count
                        // is the number of those lines.
                        job.Seal.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
                        WriteCheckpoint(job, Entry("checkpoint-seal", new CheckpointSeal {
                            Count = job.Count,
                            Hash = BitConverter.ToString(job.Seal.Hash).Replace("-", "")
                        }), false);
                        job.Sealed = true;
                    }

                    records++;
                    if ((Stopwatch.GetTimestamp() - timestamp) * 1000.0 / Stopwatch.Frequency >= maxMilliseconds) {
                        break;
                    }
                }

                if (!job.Sealed) {
                    return false;
                }

                // The replacement is forced to disk before the swap, and the append stream is
                // closed so File.Replace can take the primary.
                long flushStarted = BeyondPerformance.Begin(PerformanceBucket.EvidenceFlush);
                try {
                    job.Output.Flush(true);
                }
                finally {
                    BeyondPerformance.End(PerformanceBucket.EvidenceFlush, flushStarted, 0, job.Length);
                }
                job.Dispose();
                Guard(_path);
                Guard(_path + ".rewrite");
                Guard(_path + ".previous");

                _writer.Dispose();
                try {
                    // The old primary moves to .previous and the replacement takes its place; the
                    // writer reopens even if this throws. The counters then describe the new file,
                    // and the revision increment marks the change.
                    File.Replace(_path + ".rewrite", _path, _path + ".previous");
                    _records = _checkpointRecords = job.Count;
                    _checkpointLength = _length = job.Length;
                    _revision++;
                }
                finally {
                    _writer = OpenWriter();
                }
                _checkpoint = null;
                return true;
            }
            catch {
                if (!job.Sealed) {
                    try {
                        CancelCheckpoint();
                    }
                    catch (IOException) {
                    }
                }
                _checkpoint = null;
                job.Dispose();
                throw;
            }
            finally {
                BeyondPerformance.End(PerformanceBucket.EvidenceCheckpoint, started, records, job.Length - before);
            }
        }

        /// <summary>
        /// Writes one line to the replacement under the same bounds as Append, hashing it unless it
        /// is the seal.
        /// </summary>
        private static void WriteCheckpoint(CheckpointJob job, Record record, bool hashing = true) {
            if (record is null || record.Kind is null || record.Json is null) {
                throw new InvalidDataException("Invalid prophecy checkpoint record; primary retained.");
            }

            string line = ProtocolJson.Write(record);
            byte[] data = System.Text.Encoding.UTF8.GetBytes(line + "\n");
            if (line.Length > 16384 || record.Kind.Length > 16 || record.Json.Length > 14000 || job.Count >= 131072 || job.Length + data.Length > MaximumBytes) {
                throw new InvalidDataException("Prophecy pending checkpoint exceeds its bound; primary retained.");
            }
            if (hashing) {
                job.Seal.TransformBlock(data, 0, data.Length, data, 0);
            }
            job.Output.Write(data, 0, data.Length);
            job.Count++;
            job.Length += data.Length;
        }

        /// <summary>
        /// Drops the running job and deletes its .rewrite file only if that file still has the
        /// creation time and length the job produced; otherwise it throws and leaves the file in
        /// place.
        /// </summary>
        internal void CancelCheckpoint() {
            CheckpointJob? job = _checkpoint;
            if (job is null) {
                return;
            }

            // The job is cleared before the file checks, so a throw still leaves no checkpoint
            // running.
            _checkpoint = null;
            string replacement = _path + ".rewrite";
            job.Dispose();
            Guard(replacement);
            if (!File.Exists(replacement) || Directory.Exists(replacement) ||
                File.GetCreationTimeUtc(replacement) != job.Created || new FileInfo(replacement).Length != job.Length) {
                throw new IOException("Prophecy checkpoint cancellation found changed recovery evidence; retained.");
            }
            File.Delete(replacement);
        }

        private static void Guard(string path) => StoragePathGuard.RejectLinks(path);

        /// <summary>
        /// Each step runs even if the one before throws: cancel, flush, then close the writer.
        /// </summary>
        public void Dispose() {
            try {
                CancelCheckpoint();
            } finally {
                try {
                    FlushPending();
                } finally {
                    _writer.Dispose();
                }
            }
        }
        /// <summary>
        /// One ledger line: a short kind and its payload serialized as a JSON string.
        /// </summary>
        internal sealed class Record {
            public string Kind = "";
            public string Json = "";
        }
        /// <summary>
        /// Seal payload: the number of hashed lines and their SHA-256 as uppercase hex without
        /// separators.
        /// </summary>
        private sealed class CheckpointSeal {
            public int Count;
            public string Hash = "";
        }
        /// <summary>
        /// One replacement in progress: Count and Length track lines and bytes written, OpenPending
        /// asks for the open line next, and Sealed marks the last line written. Dispose can be
        /// repeated and releases the enumerator, stream and hash even if one of them throws.
        /// </summary>
        private sealed class CheckpointJob : IDisposable {
            internal readonly FileStream Output;
            internal readonly IEnumerator<Record> Source;
            internal readonly SHA256 Seal;
            internal readonly long Revision;
            internal readonly DateTime Created;
            internal int Count;
            internal long Length;
            internal bool OpenPending;
            internal bool Sealed;
            private bool _disposed;

            internal CheckpointJob(FileStream output, IEnumerator<Record> source, long revision, DateTime created) {
                Output = output;
                Source = source;
                Revision = revision;
                Created = created;
                Seal = SHA256.Create();
            }

            public void Dispose() {
                if (_disposed) {
                    return;
                }
                _disposed = true;
                try {
                    Source.Dispose();
                }
                finally {
                    try {
                        Output.Dispose();
                    }
                    finally {
                        Seal.Dispose();
                    }
                }
            }
        }
    }
}
