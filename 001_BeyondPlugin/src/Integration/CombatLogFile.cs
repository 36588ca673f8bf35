/*
 * Records snapshots queued from the game thread as versioned one-line JSON. A background task
 * serializes each record with the session ID and the running dropped count, then appends it across
 * four fixed slot files, c0 to c3, each capped at the byte limit. Slots only move forward; once
 * the last is full, the worker records a failure message and stops consuming. From then on, every
 * queued or newly added snapshot is counted as dropped.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Beyond.Plugin.Integration
{
    /// <summary>Appends one-line records across a fixed set of size-capped files.</summary>
    internal sealed class CombatLogFile : IDisposable
    {
        internal const int Slots = 4;
        internal const int MaximumBytes = 4 * 1024 * 1024;
        internal const int MaximumLineBytes = 16 * 1024;
        private static readonly Encoding Utf8 = new UTF8Encoding(false);
        private readonly string _folder; private readonly int _limit;
        private FileStream _stream; private int _slot;
        /// <summary>
        /// All four slot paths are validated up front, so a bad folder fails at construction rather
        /// than mid-capture.
        /// </summary>
        internal CombatLogFile(string folder, int limit = MaximumBytes)
        {
            _folder = Path.GetFullPath(folder); _limit = limit;
            if (limit < Slots || limit > MaximumBytes) throw new ArgumentOutOfRangeException("limit");
            for (int i = 0; i < Slots; i++) ValidatePath(Path.Combine(_folder, "c" + i + ".jsonl"));
        }
        /// <summary>
        /// Paths of 260 characters or more are rejected, and link checks are applied to each slot.
        /// </summary>
        internal static void ValidatePath(string path)
        {
            string full = Path.GetFullPath(path);
            // FileStream/native Windows paths are bounded before extended
            // path support; an overlong combat slot must be startup-visible.
            if (full.Length >= 260)
                throw new PathTooLongException(
                    "Beyond combat logging needs a path shorter than 260 characters: " + full);
            StoragePathGuard.RejectLinks(full);
        }
        internal bool Append(string json)
        {
            if (json.IndexOfAny(new[] { '\r', '\n' }) >= 0) throw new InvalidDataException("Combat log records must occupy one line.");
            byte[] line = Utf8.GetBytes(json + "\n");
            // An oversized line returns false without opening or touching any file.
            if (line.Length > MaximumLineBytes || line.Length + 1 > _limit) return false;
            while (_slot < Slots)
            {
                // When an existing partial file does not end in a newline, one is added so a torn
                // last record cannot merge with the next one.
                if (_stream == null)
                {
                    string path = Path.Combine(_folder, "c" + _slot + ".jsonl");
                    ValidatePath(path); Directory.CreateDirectory(_folder);
                    _stream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
                    _stream.Seek(0, SeekOrigin.End);
                    if (_stream.Length > 0 && _stream.Length < _limit)
                    {
                        _stream.Seek(-1, SeekOrigin.End);
                        if (_stream.ReadByte() != '\n') _stream.WriteByte((byte)'\n');
                    }
                }
                // If the line does not fit, the slot is closed and the next is tried; after the
                // fourth slot, Append always returns false.
                if (_stream.Length + line.Length <= _limit) { _stream.Write(line, 0, line.Length); return true; }
                _stream.Dispose(); _stream = null; _slot++;
            }
            return false;
        }
        internal void Flush() { if (_stream != null) _stream.Flush(); }
        public void Dispose() { if (_stream != null) _stream.Dispose(); _stream = null; }
    }

    /// <summary>Game-thread producer, background writer.</summary>
    internal sealed class CombatLogWorker : IDisposable
    {
        /// <summary>
        /// Bounded to 256 items; Add never blocks the game thread and counts any overflow as
        /// dropped.
        /// </summary>
        private readonly BlockingCollection<object> _queue = new BlockingCollection<object>(256);
        private readonly string _folder; private long _dropped; private volatile string _failure;
        private readonly string _session = Guid.NewGuid().ToString("N");
        internal long Dropped { get { return System.Threading.Interlocked.Read(ref _dropped); } }
        internal string Failure { get { return _failure; } }
        internal CombatLogWorker(string folder) { _folder = folder; Task.Run(new Action(Run)); }
        internal void Add(object snapshot)
        {
            // Snapshots are dropped after a failure, after Dispose, or when the queue is full.
            if (_failure != null || _queue.IsAddingCompleted || !_queue.TryAdd(snapshot)) System.Threading.Interlocked.Increment(ref _dropped);
        }
        private void Run()
        {
            try
            {
                using (var file = new CombatLogFile(_folder))
                {
                    // Flushes every 64 records or each second of activity; an idle one-second wait
                    // also triggers a flush.
                    var timer = Stopwatch.StartNew(); int n = 0;
                    while (!_queue.IsCompleted)
                    {
                        object item;
                        if (_queue.TryTake(out item, 1000))
                        {
                            string json = JsonConvert.SerializeObject(new { version = 1, session = _session, dropped = Dropped, record = item });
                            if (!file.Append(json))
                            {
                                // Breaking out lets the finally block drain the rest of the queue
                                // into the dropped count.
                                _failure = "Combat capture is full or a record exceeded its size limit. Move/delete only the diagnostic c0-c3.jsonl files to capture again: " + _folder;
                                break;
                            }
                            if (++n >= 64 || timer.ElapsedMilliseconds >= 1000) { file.Flush(); n = 0; timer.Restart(); }
                        }
                        else file.Flush();
                    }
                }
            }
            catch (Exception ex) { _failure = "Combat logging stopped; gameplay is unaffected: " + ex.Message; }
            finally { object ignored; while (_queue.TryTake(out ignored)) System.Threading.Interlocked.Increment(ref _dropped); }
        }
        /// <summary>
        /// Only stops new additions; Run writes what is already queued, then closes its file, and
        /// Dispose does not wait for that.
        /// </summary>
        public void Dispose() { _queue.CompleteAdding(); }
    }
}
