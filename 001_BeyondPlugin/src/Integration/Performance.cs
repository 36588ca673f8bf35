/*
 * Times named game-thread work while a capture runs, attributes frame hitches to the heaviest
 * measured work, and writes text summaries. Callers bracket work with Begin and End, which do
 * nothing unless capture is running and the call is on the thread recorded by Initialize or Start.
 * Frame is called once per frame and feeds PerformanceCapture.ObserveFrame, which turns per-frame
 * bucket totals into slow-frame records before clearing them. Start creates a fresh
 * PerformanceCapture. Frame stops the capture after 120 seconds and logs a summary every 30
 * seconds, while Stop, Status and Mark return text for commands.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Threading;

namespace Beyond.Plugin.Integration
{
    /// <summary>Game-thread only; no lock is needed and no gameplay value is changed.</summary>
    internal static class BeyondPerformance
    {
        /// <summary>
        /// Callbacks supplied by Initialize; each invocation is wrapped so an exception from a
        /// callback does not reach the caller.
        /// </summary>
        private static Action<string> _log;
        private static Func<string> _context;
        private static Func<int> _frame;
        private static PerformanceCapture _capture;
        /// <summary>
        /// Stopwatch timestamps of the next 30-second summary and the next one-second heap sample.
        /// </summary>
        private static long _nextReport;
        private static long _nextHeap;
        /// <summary>
        /// Timestamp at which capture stopped, used by Status so elapsed time stays frozen
        /// afterwards.
        /// </summary>
        private static long _stopped;
        private static int _thread;
        /// <summary>
        /// Tells the next ObserveFrame that output work happened, so the gap carrying that cost is
        /// labelled diagnostic-output instead of gameplay.
        /// </summary>
        private static bool _reportFrame;
        private static volatile bool _enabled;
        internal static bool Enabled => _enabled;
        /// <summary>
        /// Timing calls from any other thread, and all calls while stopped, become no-ops.
        /// </summary>
        internal static bool IsCaptureThread => Enabled && Thread.CurrentThread.ManagedThreadId == _thread;

        internal static void Initialize(Action<string> log, Func<string> context = null, Func<int> frame = null)
        {
            _log = log;
            _context = context;
            _frame = frame;
            // The calling thread becomes the only one whose work is measured.
            _thread = Thread.CurrentThread.ManagedThreadId;
        }

        /// <summary>
        /// Zero means not measured, so End and EndCheckpoint ignore a pair that began while capture
        /// was off or on another thread.
        /// </summary>
        internal static long Begin(PerformanceBucket bucket) => IsCaptureThread ? Stopwatch.GetTimestamp() : 0;

        internal static void End(PerformanceBucket bucket, long started, int items = 0, long bytes = 0)
        {
            if (!IsCaptureThread || started == 0) return;
            // Clamped so a negative difference is recorded as zero.
            _capture.Record(bucket, Math.Max(0, Stopwatch.GetTimestamp() - started), items, bytes);
        }

        internal static void EndCheckpoint(long started, CheckpointReason reason)
        {
            if (!IsCaptureThread || started == 0) return;
            long ticks = Math.Max(0, Stopwatch.GetTimestamp() - started);
            // Counted once in the CharacterCheckpoint bucket and again under its reason, which
            // also feeds slow-frame attribution.
            _capture.Record(PerformanceBucket.CharacterCheckpoint, ticks, 1);
            _capture.RecordCheckpoint(reason, ticks);
        }

        internal static CheckpointReason CheckpointSource(string source)
        {
            if (source == null) return CheckpointReason.Other;
            // SourceFile needs a separator or the start of the string before the name, so
            // src/AtlasCharacterSave.cs fails this test (the preceding character is r) and matches
            // AtlasSave on the next line.
            if (SourceFile(source, "CharacterSave.cs")) return CheckpointReason.CharacterSave;
            if (SourceFile(source, "AtlasCharacterSave.cs") || SourceFile(source, "AtlasRespecIntent.cs")) return CheckpointReason.AtlasSave;
            if (SourceFile(source, "ProphecyService.cs") || SourceFile(source, "ProphecyDiscardRecovery.cs")) return CheckpointReason.ProphecySave;
            if (SourceFile(source, "RiftPointAward.cs")) return CheckpointReason.RiftPointAward;
            if (SourceFile(source, "BeyondEquipmentRepair.cs")) return CheckpointReason.EquipmentRepair;
            if (SourceFile(source, "RiftVisitMarker.cs") || SourceFile(source, "VisitChainMarker.cs")
                || SourceFile(source, "SharedRealmService.cs") || SourceFile(source, "TrialClient.cs") || SourceFile(source, "TrialClient.SharedHub.cs")) return CheckpointReason.TravelSave;
            return CheckpointReason.Other;
        }

        /// <summary>
        /// Matches a whole file name at the end of a path separated by a forward or back slash,
        /// compared ordinally.
        /// </summary>
        private static bool SourceFile(string source, string name)
            => source.EndsWith(name, StringComparison.Ordinal)
                && (source.Length == name.Length || source[source.Length - name.Length - 1] == '/' || source[source.Length - name.Length - 1] == '\\');

        internal static void EvidenceKind(string kind)
        {
            if (IsCaptureThread) _capture.EvidenceKind(kind);
        }

        internal static void Frame(bool loading, bool paused, bool focused)
        {
            if (!IsCaptureThread) return;
            long now = Stopwatch.GetTimestamp();
            // Heap is passed as -1 so ObserveFrame keeps the separately sampled value.
            _capture.ObserveFrame(now, GC.CollectionCount(0), GC.CollectionCount(1), GC.CollectionCount(2), -1,
                loading, paused, focused, _reportFrame, ReadFrame());
            // Cleared after one use so only the frame right after output work carries the flag.
            _reportFrame = false;
            // Auto-stop: at 10,000,000 ticks per second the limit is 1,200,000,000 ticks after
            // Started.
            if (now - _capture.Started >= Stopwatch.Frequency * 120)
            {
                _enabled = false;
                _stopped = now;
                // The final summary is logged here because no later Frame call will write one.
                Write(_capture.Summary(now, "automatic stop at 120s"));
                return;
            }
            if (now >= _nextHeap)
            {
                _nextHeap = now + Stopwatch.Frequency;
                // The heap read is itself timed, so a slow GetTotalMemory shows up in the
                // HeapSample bucket.
                long heap = Begin(PerformanceBucket.HeapSample);
                // An exception from the heap read disables capture instead of propagating into the
                // frame loop.
                try { _capture.SampleHeap(GC.GetTotalMemory(false)); }
                catch (Exception) { _enabled = false; _stopped = Stopwatch.GetTimestamp(); }
                finally { End(PerformanceBucket.HeapSample, heap); }
            }
            // Enabled is checked again because the heap sample may have just disabled capture.
            if (Enabled && now >= _nextReport)
            {
                _nextReport = now + Stopwatch.Frequency * 30;
                // The frame that follows this summary is labelled as carrying diagnostic output.
                _reportFrame = true;
                Write(_capture.Summary(now, "30s summary"));
            }
        }

        internal static string Start()
        {
            // Falls back to the current thread when Initialize never ran.
            if (_thread == 0) _thread = Thread.CurrentThread.ManagedThreadId;
            if (Thread.CurrentThread.ManagedThreadId != _thread) return "Beyond performance commands require the gameplay thread.";
            if (Enabled) return "Beyond performance capture is already running. " + Status();
            DateTime utc = DateTime.UtcNow;
            long now = Stopwatch.GetTimestamp();
            int frame = ReadFrame();
            // A new capture replaces any previous one, so every counter starts at zero; the GC
            // counts are the baseline for per-frame deltas.
            _capture = new PerformanceCapture(now, Stopwatch.Frequency, GC.CollectionCount(0), GC.CollectionCount(1), GC.CollectionCount(2), utc, frame);
            _nextReport = now + Stopwatch.Frequency * 30;
            // The heap is sampled on the first Frame after start.
            _nextHeap = now;
            _stopped = 0;
            // Labels the first observed frame, whose gap includes the start call, as
            // diagnostic-output.
            _reportFrame = true;
            _enabled = true;
            return "Beyond performance capture started for at most 120 seconds. startUtc="
                + utc.ToString("O", CultureInfo.InvariantCulture)
                + " startFrame=" + frame.ToString(CultureInfo.InvariantCulture)
                + ". Summaries every 30 seconds; mark labels the next sample. Loading, pause, focus loss and diagnostic-output gaps are labelled separately. No save or inventory changes.";
        }

        internal static string Stop()
        {
            if (_thread != 0 && Thread.CurrentThread.ManagedThreadId != _thread)
                return "Beyond performance commands require the gameplay thread.";
            if (_capture == null) return "Beyond performance capture has not been started.";
            // After an automatic stop, Stop returns the frozen status rather than a second stop
            // summary.
            if (!Enabled) return Status();
            _enabled = false;
            _stopped = Stopwatch.GetTimestamp();
            // The summary ends at _stopped, matching what Status reports for this capture
            // afterwards.
            return WithContext(_capture.Summary(_stopped, "stopped by owner"));
        }

        internal static string Status()
        {
            if (_thread != 0 && Thread.CurrentThread.ManagedThreadId != _thread)
                return "Beyond performance commands require the gameplay thread.";
            if (_capture == null) return "Beyond performance capture is off. Use beyond_perf start for a bounded 120-second capture.";
            // A status request while running produces output, so the next frame is labelled too.
            if (Enabled) _reportFrame = true;
            // While stopped, elapsed time ends at _stopped; while running it runs to the current
            // timestamp.
            return WithContext(_capture.Summary(Enabled ? Stopwatch.GetTimestamp() : _stopped, Enabled ? "running" : "stopped"));
        }

        internal static string Mark()
        {
            if (!IsCaptureThread) return "Start beyond_perf on the gameplay thread before marking a capture.";
            // Mark numbers start at 1, and every later slow sample records the latest number.
            int value = _capture.Mark();
            _reportFrame = true;
            // Example: 45,000,000 ticks after Started at 10,000,000 ticks per second prints
            // 4.500s.
            return "Beyond performance mark " + value.ToString(CultureInfo.InvariantCulture)
                + " at " + (((double)(Stopwatch.GetTimestamp() - _capture.Started) / Stopwatch.Frequency).ToString("0.000", CultureInfo.InvariantCulture)) + "s; subsequent slow samples carry this mark.";
        }

        private static void Write(string text)
        {
            // An exception from the log callback stops capture rather than reaching the caller.
            try { _log?.Invoke(WithContext(text)); }
            catch (Exception) { _enabled = false; _stopped = Stopwatch.GetTimestamp(); }
        }

        private static int ReadFrame()
        {
            // -1 stands for an unknown frame number, both when no callback was given and when it
            // throws.
            try { return _frame?.Invoke() ?? -1; }
            catch (Exception) { return -1; }
        }

        private static string WithContext(string text)
        {
            try
            {
                // Context is appended after a newline; an empty or throwing context returns the
                // text unchanged.
                string context = _context?.Invoke() ?? "";
                return context.Length == 0 ? text : text + "\n" + context;
            }
            catch (Exception) { return text; }
        }
    }

    /// <summary>
    /// Counters for one capture: cumulative per-bucket metrics, per-frame scratch arrays cleared by
    /// each ObserveFrame, checkpoint-reason metrics, evidence-kind counts and a ring of the latest
    /// slow frames.
    /// </summary>
    internal sealed class PerformanceCapture
    {
        /// <summary>
        /// Ring size for slow frames; past it the oldest entries are overwritten while SlowFrames
        /// keeps counting.
        /// </summary>
        internal const int SlowCapacity = 128;
        private struct Metric { internal long Calls, Ticks, Maximum, Items, Bytes; }
        /// <summary>
        /// One frame whose gap reached 120 ms, with the heaviest buckets measured since the
        /// previous frame and the context bits of both frames.
        /// </summary>
        private struct SlowFrame
        {
            internal long At, Gap;
            internal int Gc0, Gc1, Gc2, Context, Mark, Bucket, InnerBucket, AggregateBucket, FrameFrom, FrameTo, CheckpointSource;
            internal long CallTicks, InnerTicks, AggregateTicks, AggregateCalls, UpdateTicks, LateUpdateTicks, CheckpointTicks;
        }

        private readonly long _frequency;
        private readonly DateTime _utc;
        private readonly int _startFrame;
        /// <summary>
        /// Buckets are indexed by enum value into arrays of 46, so Record ignores any
        /// PerformanceBucket value of 46 or more.
        /// </summary>
        private readonly Metric[] _metrics = new Metric[46];
        /// <summary>
        /// Per-frame scratch: largest single call, total ticks and call count per bucket since the
        /// last ObserveFrame.
        /// </summary>
        private readonly long[] _frameMaximum = new long[46];
        private readonly long[] _frameTotal = new long[46];
        private readonly long[] _frameCalls = new long[46];
        private readonly Metric[] _checkpointReasons = new Metric[7];
        private readonly long[] _evidenceKinds = new long[9];
        private readonly SlowFrame[] _slow = new SlowFrame[SlowCapacity];
        private long _previous, _maximumGap, _heap;
        private bool _hasPrevious;
        /// <summary>
        /// _previousFrame stays -1 until a frame is observed, and Summary prints it as lastFrame.
        /// </summary>
        private int _gc0, _gc1, _gc2, _previousContext, _previousFrame = -1, _slowCursor;
        /// <summary>
        /// _checkpointSource is -1 when no checkpoint ran in the current frame.
        /// </summary>
        private int _mark, _checkpointSource = -1;
        private long _checkpointTicks;

        internal long Started { get; }
        internal long Frames { get; private set; }
        internal long GameplayFrames { get; private set; }
        internal long SlowFrames { get; private set; }
        internal long GameplaySlowFrames { get; private set; }
        internal long GcSlowFrames { get; private set; }
        /// <summary>
        /// Ring entries in use: equal to SlowFrames until that reaches 128, then 128.
        /// </summary>
        internal int RetainedSlowFrames => (int)Math.Min(SlowFrames, SlowCapacity);

        internal PerformanceCapture(long started, long frequency, int gc0, int gc1, int gc2, DateTime utc = default(DateTime), int startFrame = -1)
        {
            // A zero or negative frequency would make every tick-to-time conversion divide by zero
            // or flip sign.
            if (frequency <= 0) throw new ArgumentOutOfRangeException(nameof(frequency));
            Started = started;
            _frequency = frequency;
            _gc0 = gc0;
            _gc1 = gc1;
            _gc2 = gc2;
            _utc = utc;
            _startFrame = startFrame;
        }

        internal void Record(PerformanceBucket bucket, long ticks, int items = 0, long bytes = 0)
        {
            int index = (int)bucket;
            // Unknown buckets and negative durations are dropped without an exception.
            if (index < 0 || index >= _metrics.Length || ticks < 0) return;
            ref Metric metric = ref _metrics[index];
            metric.Calls++;
            metric.Ticks += ticks;
            metric.Maximum = Math.Max(metric.Maximum, ticks);
            // Negative item or byte counts add nothing.
            metric.Items += Math.Max(0, items);
            metric.Bytes += Math.Max(0, bytes);
            // The same ticks also feed the per-frame scratch used to attribute a slow frame.
            _frameMaximum[index] = Math.Max(_frameMaximum[index], ticks);
            _frameTotal[index] += ticks;
            _frameCalls[index]++;
        }

        internal void SampleHeap(long heap)
        {
            // Negative values keep the previous sample.
            if (heap >= 0) _heap = heap;
        }

        internal void RecordCheckpoint(CheckpointReason reason, long ticks)
        {
            int index = (int)reason;
            if (index < 0 || index >= _checkpointReasons.Length || ticks < 0) return;
            ref Metric metric = ref _checkpointReasons[index];
            metric.Calls++;
            metric.Ticks += ticks;
            metric.Maximum = Math.Max(metric.Maximum, ticks);
            // Only the longest checkpoint in the current frame is kept; on a tie the earlier
            // reason stays.
            if (ticks > _checkpointTicks)
            {
                _checkpointSource = index;
                _checkpointTicks = ticks;
            }
        }

        internal void EvidenceKind(string kind)
        {
            int index;
            // Indexes follow the order Summary prints: birth, death, observation, publication,
            // ack, credit, clear, shrine, other; unrecognised or null kinds count as other.
            switch (kind)
            {
                case "birth-v2":
                case "birth-done": index = 0; break;
                case "death": index = 1; break;
                case "observed": index = 2; break;
                case "publication": index = 3; break;
                case "published":
                case "ack":
                case "publisher-v2": index = 4; break;
                case "credit":
                case "skip": index = 5; break;
                case "clear": index = 6; break;
                case "shrine": index = 7; break;
                default: index = 8; break;
            }
            _evidenceKinds[index]++;
        }

        internal int Mark() => ++_mark;

        internal void ObserveFrame(long now, int gc0, int gc1, int gc2, long heap, bool loading, bool paused, bool focused, bool diagnosticOutput, int frame = -1)
        {
            // Bit flags: 1 loading, 2 paused, 4 not focused, 8 diagnostic output; for example a
            // paused, unfocused frame gives 6.
            int context = (loading ? 1 : 0) | (paused ? 2 : 0) | (focused ? 0 : 4) | (diagnosticOutput ? 8 : 0);
            // Deltas are clamped, so a counter that went backwards yields zero collections.
            int delta0 = Math.Max(0, gc0 - _gc0), delta1 = Math.Max(0, gc1 - _gc1), delta2 = Math.Max(0, gc2 - _gc2);
            _gc0 = gc0;
            _gc1 = gc1;
            _gc2 = gc2;
            if (heap >= 0) _heap = heap;
            // The first frame only sets the baseline, and a timestamp earlier than the previous
            // one is not counted as a frame.
            if (_hasPrevious && now >= _previous)
            {
                long gap = now - _previous;
                // A gap spans two frames, so it counts as gameplay only when neither end was
                // loading, paused, unfocused or producing output.
                int combinedContext = context | _previousContext;
                Frames++;
                if (combinedContext == 0) GameplayFrames++;
                _maximumGap = Math.Max(_maximumGap, gap);
                // Example: at 10,000,000 ticks per second a 1,300,000-tick gap is 130 ms and is
                // recorded, while 1,100,000 ticks is 110 ms and only counts toward Frames.
                if (gap * 1000.0 / _frequency >= 120)
                {
                    int worstCall = -1, worstInner = -1, worstAggregate = -1;
                    long worstCallTicks = 0, worstInnerTicks = 0, worstAggregateTicks = 0;
                    for (int i = 0; i < _frameMaximum.Length; i++)
                    {
                        // The two update buckets are left out of the worst-call choice and stored
                        // separately as UpdateTicks and LateUpdateTicks.
                        if (i == (int)PerformanceBucket.BeyondUpdate || i == (int)PerformanceBucket.BeyondLateUpdate) continue;
                        if (_frameMaximum[i] > worstCallTicks) { worstCall = i; worstCallTicks = _frameMaximum[i]; }
                        // The inner choice skips buckets that Enclosing lists, so it names the
                        // largest bucket outside that list.
                        if (!Enclosing((PerformanceBucket)i) && _frameMaximum[i] > worstInnerTicks) { worstInner = i; worstInnerTicks = _frameMaximum[i]; }
                        // The aggregate choice uses total ticks across all calls in the frame, so
                        // many small calls can outweigh one large call.
                        if (_frameTotal[i] > worstAggregateTicks) { worstAggregate = i; worstAggregateTicks = _frameTotal[i]; }
                    }
                    _slow[_slowCursor] = new SlowFrame { At = now - Started, Gap = gap, Gc0 = delta0, Gc1 = delta1, Gc2 = delta2, Context = combinedContext, Mark = _mark,
                        Bucket = worstCall, CallTicks = worstCallTicks, InnerBucket = worstInner, InnerTicks = worstInnerTicks,
                        AggregateBucket = worstAggregate, AggregateTicks = worstAggregateTicks, AggregateCalls = worstAggregate < 0 ? 0 : _frameCalls[worstAggregate],
                        UpdateTicks = _frameTotal[(int)PerformanceBucket.BeyondUpdate], LateUpdateTicks = _frameTotal[(int)PerformanceBucket.BeyondLateUpdate],
                        FrameFrom = _previousFrame, FrameTo = frame, CheckpointSource = _checkpointSource, CheckpointTicks = _checkpointTicks };
                    // Wraps at 128: cursor 127 advances to 0, and the next sample overwrites the
                    // oldest.
                    _slowCursor = (_slowCursor + 1) % SlowCapacity;
                    SlowFrames++;
                    if (combinedContext == 0) GameplaySlowFrames++;
                    // A collection of any generation during the gap marks the frame; this shows
                    // overlap, not GC time.
                    if (delta0 + delta1 + delta2 > 0) GcSlowFrames++;
                }
            }
            _previous = now;
            _previousContext = context;
            _previousFrame = frame;
            _hasPrevious = true;
            // Scratch is cleared on every call, including the first and skipped ones, so timings
            // never carry into the next frame.
            Array.Clear(_frameMaximum, 0, _frameMaximum.Length);
            Array.Clear(_frameTotal, 0, _frameTotal.Length);
            Array.Clear(_frameCalls, 0, _frameCalls.Length);
            _checkpointSource = -1;
            _checkpointTicks = 0;
        }

        internal string Summary(long now, string reason)
        {
            StringBuilder text = new StringBuilder(2048);
            text.Append("Beyond performance ").Append(reason)
                .Append("; elapsed=").Append(Seconds(Math.Max(0, now - Started))).Append("s")
                .Append(" frames=").Append(Frames).Append(" gameplay=").Append(GameplayFrames)
                .Append(" slow>=120ms=").Append(SlowFrames)
                .Append(" gameplaySlow=").Append(GameplaySlowFrames)
                .Append(" slowWithCollection=").Append(GcSlowFrames)
                .Append(" maxGap=").Append(Ms(_maximumGap)).Append("ms")
                .Append(" sampledHeap=").Append((_heap / 1048576.0).ToString("0.0", CultureInfo.InvariantCulture)).Append("MiB")
                .Append(" marks=").Append(_mark)
                .Append(". Collection overlap is correlation, not GC duration; frame gaps include engine/other mods. Nested timings overlap.");
            // default(DateTime) is the constructor's default, so an unset start time prints as
            // unknown.
            text.Append(" startUtc=").Append(_utc == default(DateTime) ? "unknown" : _utc.ToString("O", CultureInfo.InvariantCulture)).Append(" startFrame=").Append(_startFrame).Append(" lastFrame=").Append(_previousFrame);
            for (int i = 0; i < _metrics.Length; i++)
            {
                Metric metric = _metrics[i];
                // Buckets that were never recorded are omitted.
                if (metric.Calls == 0) continue;
                text.Append("\n  ").Append((PerformanceBucket)i)
                    .Append(" calls=").Append(metric.Calls)
                    .Append(" total=").Append(Ms(metric.Ticks)).Append("ms")
                    .Append(" max=").Append(Ms(metric.Maximum)).Append("ms")
                    .Append(" items=").Append(metric.Items)
                    .Append(" bytes=").Append(metric.Bytes);
            }
            for (int i = 0; i < _checkpointReasons.Length; i++)
            {
                Metric metric = _checkpointReasons[i];
                if (metric.Calls == 0) continue;
                text.Append("\n  checkpointSource ").Append((CheckpointReason)i)
                    .Append(" calls=").Append(metric.Calls)
                    .Append(" total=").Append(Ms(metric.Ticks)).Append("ms")
                    .Append(" max=").Append(Ms(metric.Maximum)).Append("ms");
            }
            text.Append("\n  evidenceAppendKinds birth/death/observation/publication/ack/credit/clear/shrine/other=");
            for (int i = 0; i < _evidenceKinds.Length; i++)
            {
                if (i > 0) text.Append('/');
                text.Append(_evidenceKinds[i]);
            }
            int retained = RetainedSlowFrames;
            // At most the 8 newest retained samples are printed, oldest first.
            int shown = Math.Min(8, retained);
            text.Append("\n  latest slow samples ").Append(shown).Append('/').Append(retained)
                .Append(" retained (capacity ").Append(SlowCapacity).Append("):");
            for (int k = shown; k > 0; k--)
            {
                // Walks back from the cursor: with cursor 3 and k = 8 the index is (3 - 8 + 128) %
                // 128 = 123, then 124 and on up to 2.
                SlowFrame slow = _slow[(_slowCursor - k + SlowCapacity) % SlowCapacity];
                text.Append("\n    at=").Append(Seconds(slow.At))
                    .Append("s mark=").Append(slow.Mark)
                    .Append(" gap=").Append(Ms(slow.Gap))
                    .Append("ms GC=").Append(slow.Gc0).Append('/').Append(slow.Gc1).Append('/').Append(slow.Gc2)
                    .Append(" context=").Append(slow.Context == 0 ? "gameplay" : Context(slow.Context))
                    .Append(" largestPriorCall=").Append(slow.Bucket < 0 ? "unmeasured" : ((PerformanceBucket)slow.Bucket).ToString()).Append(':').Append(Ms(slow.CallTicks)).Append("ms");
                // The inner call is printed only when it differs from the largest call.
                if (slow.InnerBucket >= 0 && slow.InnerBucket != slow.Bucket)
                    text.Append(" innerPriorCall=").Append((PerformanceBucket)slow.InnerBucket).Append(':').Append(Ms(slow.InnerTicks)).Append("ms");
                text.Append(" largestPriorAggregate=").Append(slow.AggregateBucket < 0 ? "unmeasured" : ((PerformanceBucket)slow.AggregateBucket).ToString()).Append(':').Append(Ms(slow.AggregateTicks)).Append("ms/").Append(slow.AggregateCalls).Append("calls")
                    .Append(" beyondUpdate=").Append(Ms(slow.UpdateTicks)).Append("ms")
                    .Append(" beyondLateUpdate=").Append(Ms(slow.LateUpdateTicks)).Append("ms")
                    .Append(" frames=").Append(slow.FrameFrom).Append("->").Append(slow.FrameTo);
                // The sample's wall-clock time is the start UTC plus At converted to seconds.
                if (_utc != default(DateTime)) text.Append(" utc=").Append(_utc.AddSeconds((double)slow.At / _frequency).ToString("O", CultureInfo.InvariantCulture));
                if (slow.CheckpointSource >= 0) text.Append(" checkpointSource=").Append((CheckpointReason)slow.CheckpointSource).Append(':').Append(Ms(slow.CheckpointTicks)).Append("ms");
            }
            return text.ToString();
        }

        /// <summary>
        /// Ticks to milliseconds: 15,000 ticks at 10,000,000 per second prints 1.500.
        /// </summary>
        private string Ms(double ticks) => (ticks * 1000.0 / _frequency).ToString("0.000", CultureInfo.InvariantCulture);
        private string Seconds(long ticks) => ((double)ticks / _frequency).ToString("0.000", CultureInfo.InvariantCulture);

        /// <summary>
        /// Listed buckets count as enclosing other timed work and are excluded from the inner
        /// worst-call choice.
        /// </summary>
        private static bool Enclosing(PerformanceBucket bucket)
        {
            switch (bucket)
            {
                case PerformanceBucket.Runtime: case PerformanceBucket.Rifts: case PerformanceBucket.Prophecy: case PerformanceBucket.Preparation:
                case PerformanceBucket.RetirementAnvil: case PerformanceBucket.RetirementAtlas: case PerformanceBucket.RetirementGift: case PerformanceBucket.RetirementIsland:
                case PerformanceBucket.RetirementSupply: case PerformanceBucket.CharacterCheckpoint: case PerformanceBucket.RetirementPending: case PerformanceBucket.XpProtocol:
                case PerformanceBucket.SaveObservers: case PerformanceBucket.LocalServices: case PerformanceBucket.RegistryPreparation: case PerformanceBucket.Presentation:
                case PerformanceBucket.NativeSceneUpdate: case PerformanceBucket.NativeProjectileStep: case PerformanceBucket.NativeAttackTrigger:
                case PerformanceBucket.NativeAttackUpdate: case PerformanceBucket.NativeInventoryUpdate: case PerformanceBucket.NativeGameSave:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Turns context bits into a pipe-terminated list; for example 6 becomes paused|unfocused|.
        /// </summary>
        private static string Context(int flags)
        {
            return ((flags & 1) != 0 ? "loading|" : "") + ((flags & 2) != 0 ? "paused|" : "")
                + ((flags & 4) != 0 ? "unfocused|" : "") + ((flags & 8) != 0 ? "diagnostic-output|" : "");
        }
    }
}
