/*
 * Holds four independent helpers that share no state: a kind classifier, an order-independent
 * digest over named byte payloads, a workload progress tracker with a remaining-time estimate, and
 * a time-boxed step pump. The digest adds each entry's SHA-256 into a 256-bit running sum, so the
 * insertion order does not change the result. The progress tracker must be driven in the order
 * Begin, then Advance, then Finish, with timestamps that never move backwards. The pump runs
 * caller-supplied steps until a step limit, a clock budget or the step itself stops it.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Beyond.Core
{
    public static class RiftResetContentRules
    {
        /// <summary>
        /// Kind 2 wins over the flag, so (2, true) gives 2. An exact supply prefab or kind 4 gives
        /// 1, so (3, true) and (4, false) both give 1. Any other kind passes through unchanged, so
        /// (3, false) gives 3.
        /// </summary>
        public static int Classify(int nativeKind, bool exactSupplyPrefab)
        {
            return nativeKind == 2
                ? 2
                : exactSupplyPrefab || nativeKind == 4
                    ? 1
                    : nativeKind;
        }
    }
    public sealed class RiftRecoveryHistoryDigest
    {
        /// <summary>
        /// The "/entry" and "/set" suffixes appended to this prefix keep the per-entry encoding and
        /// the final digest encoding from colliding.
        /// </summary>
        public const string Revision = "rift-recovery-history-v1";
        public const int MaximumFileNameBytes = 256;
        public const int MaximumFileBytes = 4 * 1024 * 1024;
        /// <summary>
        /// The encoder writes no byte-order mark and throws on invalid data, so a name with an
        /// unpaired surrogate is rejected instead of being silently replaced.
        /// </summary>
        private static readonly Encoding Utf8 = new UTF8Encoding(false, true);
        /// <summary>
        /// Big-endian accumulator holding the sum of all entry hashes modulo 2^256. Because
        /// addition commutes, order is irrelevant, but adding a duplicate entry adds its hash
        /// twice.
        /// </summary>
        private readonly byte[] _sum = new byte[32];
        public long Count { get; private set; }
        /// <summary>
        /// Recomputed on every read from the current Count and sum; including Count separates sets
        /// whose hash sums happen to coincide.
        /// </summary>
        public string Digest => RiftDigest.Compute(writer =>
        {
            writer.Write(Revision + "/set");
            writer.Write(Count);
            writer.Write(_sum);
        });
        public void Add(string fileName, byte[] exactBytes)
        {
            ValidateFileName(fileName);
            if (exactBytes == null) throw new ArgumentNullException(nameof(exactBytes));
            if (exactBytes.Length > MaximumFileBytes) throw new ArgumentOutOfRangeException(nameof(exactBytes));
            // Computed with overflow checking before the sum is touched, so an overflow throws
            // while the state is still unchanged.
            var next = checked(Count + 1);
            byte[] metadata;
            using (var stream = new MemoryStream())
            {
                // leaveOpen is true so the stream stays usable for ToArray after the writer is
                // disposed and flushed. Write(string) length-prefixes the name, so the name and
                // the following integer cannot run together.
                using (var writer = new BinaryWriter(stream, Utf8, true))
                {
                    writer.Write(Revision + "/entry");
                    writer.Write(fileName); writer.Write(exactBytes.Length);
                }
                metadata = stream.ToArray();
            }
            using (var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            {
                hash.AppendData(metadata); hash.AppendData(exactBytes);
                byte[] value = hash.GetHashAndReset();
                int carry = 0;
                // Adds byte by byte from the least significant end, carrying upward, and drops the
                // final carry. For example, 0xF0 + 0x20 stores 0x10 and carries 1 into the next
                // byte.
                for (int i = _sum.Length - 1; i >= 0; --i)
                {
                    int unsigned = _sum[i] + value[i] + carry; _sum[i] = (byte)unsigned; carry = unsigned >> 8;
                }
                // Count advances only after validation and hashing have succeeded.
                Count = next;
            }
        }
        private static void ValidateFileName(string fileName)
        {
            if (fileName == null) throw new ArgumentNullException(nameof(fileName));
            // The character-length check is a cheap first bound. The UTF-8 byte check at the end
            // still rejects names such as 100 three-byte characters, which make 300 bytes.
            if (fileName.Length == 0 || fileName.Length > MaximumFileNameBytes || fileName == "." || fileName == ".." || fileName[fileName.Length - 1] == ' ' || fileName[fileName.Length - 1] == '.')
                throw new ArgumentException("A bounded receipt basename is required.", nameof(fileName));
            foreach (char c in fileName)
                if (char.IsControl(c) || "<>:\"/\\|?*".IndexOf(c) >= 0) throw new ArgumentException("Receipt identity cannot contain a path or invalid filename character.", nameof(fileName));
            if (Utf8.GetByteCount(fileName) > MaximumFileNameBytes) throw new ArgumentException("Receipt basename exceeds its UTF-8 byte bound.", nameof(fileName));
        }
    }

    public sealed class RiftRecoveryProgress
    {
        public const double MinimumEstimateSeconds = 5, StaleEstimateSeconds = 15;
        /// <summary>
        /// _lastTimestamp enforces non-decreasing time on every call; _lastAdvancedAt moves only on
        /// positive progress and drives the staleness cutoff.
        /// </summary>
        double _startedAt, _lastTimestamp, _lastAdvancedAt;
        public bool Started { get; private set; }
        public bool Finished { get; private set; }
        public long CompletedUnits { get; private set; }
        public long TotalUnits { get; private set; }
        /// <summary>
        /// Null before Begin and 100 only after Finish; otherwise the floor percentage is capped at
        /// 99, so 999 of 1000 shows 99. Decimal arithmetic avoids overflowing long when multiplying
        /// by 100.
        /// </summary>
        public int? Percent => Started ? Finished ? 100 : TotalUnits == 0 ? 0 : Math.Min(99, (int)((decimal)CompletedUnits * 100m / TotalUnits)) : (int?)null;
        public void Begin(long totalUnits, double now)
        {
            ValidateTime(now);
            if (Started) throw new InvalidOperationException("Recovery progress already has a frozen workload.");
            if (totalUnits < 0) throw new ArgumentOutOfRangeException(nameof(totalUnits));
            // A zero workload is accepted, and Finish can then follow immediately.
            TotalUnits = totalUnits; _startedAt = _lastTimestamp = _lastAdvancedAt = now; Started = true;
        }
        public void Advance(long delta, double now)
        {
            RequireStarted(); ValidateTime(now);
            if (Finished) throw new InvalidOperationException("Completed recovery progress cannot advance again.");
            if (delta < 0) throw new ArgumentOutOfRangeException(nameof(delta));
            long next = checked(CompletedUnits + delta);
            if (next > TotalUnits) throw new ArgumentOutOfRangeException(nameof(delta), "Recovery credit exceeds its frozen workload.");
            // A zero delta refreshes the timestamp but not _lastAdvancedAt, so zero-progress calls
            // still let the estimate go stale.
            CompletedUnits = next; _lastTimestamp = now; if (delta > 0) _lastAdvancedAt = now;
        }
        public void Finish(double now)
        {
            RequireStarted(); ValidateTime(now);
            if (CompletedUnits != TotalUnits) throw new InvalidOperationException("Recovery cannot finish with uncredited work remaining.");
            Finished = true; _lastTimestamp = now;
        }
        public double? EstimatedRemainingSeconds(double now)
        {
            ValidateTime(now);
            if (!Started) return null;
            if (Finished) return 0;
            // No estimate below 1% done: with 1000 units, 9 done gives 900 < 1000 and returns
            // null, while 10 done proceeds.
            if (TotalUnits == 0 || CompletedUnits == 0 || CompletedUnits == TotalUnits || (decimal)CompletedUnits * 100m < TotalUnits) return null;
            double elapsed = now - _startedAt;
            // Requires at least 5 s since Begin and a positive advance within the last 15 s.
            if (elapsed < MinimumEstimateSeconds || now - _lastAdvancedAt >= StaleEstimateSeconds) return null;
            // Average rate since Begin; for example, 200 of 1000 units after 10 s gives 20 per
            // second and 800 / 20 = 40 s remaining.
            double rate = CompletedUnits / elapsed; double estimate = (TotalUnits - CompletedUnits) / rate;
            return double.IsFinite(estimate) && estimate >= 0 ? estimate : (double?)null;
        }
        void RequireStarted() { if (!Started) throw new InvalidOperationException("Recovery progress has no counted workload."); }
        /// <summary>
        /// The backward-time check applies only after Begin; EstimatedRemainingSeconds validates
        /// the time but does not update _lastTimestamp.
        /// </summary>
        void ValidateTime(double now) { if (!double.IsFinite(now) || now < 0 || (Started && now < _lastTimestamp)) throw new ArgumentOutOfRangeException(nameof(now)); }
    }

    public static class RiftRecoveryWorkPump
    {
        public const int MaximumSteps = 16;
        public const double MaximumMilliseconds = 1.0;

        /// <summary>
        /// Returns the number of steps invoked, including a step that returned false; exceptions
        /// from the step or the clock propagate.
        /// </summary>
        public static int Run(double budgetMilliseconds, Func<double, bool> step, Func<double> clockMilliseconds)
        {
            if (step == null) throw new ArgumentNullException(nameof(step));
            if (clockMilliseconds == null) throw new ArgumentNullException(nameof(clockMilliseconds));
            if (double.IsNaN(budgetMilliseconds) || double.IsInfinity(budgetMilliseconds) || budgetMilliseconds < 0)
                throw new ArgumentOutOfRangeException(nameof(budgetMilliseconds));
            // Caps the budget at 1 ms whatever the caller passes in.
            double effective = Math.Min(MaximumMilliseconds, budgetMilliseconds);
            if (effective == 0) return 0;
            double start = clockMilliseconds();
            double previous = start;
            if (double.IsNaN(start) || double.IsInfinity(start)) return 0;
            int executed = 0;
            while (executed < MaximumSteps)
            {
                double now = clockMilliseconds();
                // A non-finite or backwards clock reading ends the run instead of inflating the
                // allowance.
                if (double.IsNaN(now) || double.IsInfinity(now) || now < previous) break;
                previous = now;
                // The step receives the remaining budget. With clock readings 0, 0, 0.3, 0.7 and
                // 1.0, the allowances are 1, 0.7 and 0.3, and the run then stops with 3 steps
                // executed.
                double allowance = effective - (now - start);
                if (allowance <= 0) break;
                ++executed;
                if (!step(allowance)) break;
            }
            return executed;
        }
    }
}
