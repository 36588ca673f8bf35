/*
 * Tracks one Bloodmist shrine: which checkpoints have been resolved and whether the shrine has
 * been activated. Evidence is written through caller callbacks. Resolve and Activate both refuse
 * once the ledger is closed, active or failed. A throwing callback sets EvidenceFailed for good
 * and rethrows, so no later call succeeds.
 */
using System;

namespace Beyond.Core {
    /// <summary>
    /// Ordered publication ledger for a Bloodmist shrine. EvidenceFailed is terminal.
    /// </summary>
    public sealed class RiftBloodmistLedger {
        public long ResolvedThrough { get; private set; } = -1;
        public bool Active { get; private set; }
        public bool Closed { get; private set; }
        public bool EvidenceFailed { get; private set; }

        public bool Resolve(long checkpoint, System.Action writeEvidence) {
            // Accepts only 9, 19, 29 and so on.
            if (checkpoint < 9 || checkpoint % 10 != 9) throw new ArgumentOutOfRangeException(nameof(checkpoint));
            if (writeEvidence == null) throw new ArgumentNullException(nameof(writeEvidence));
            if (Closed || Active || EvidenceFailed || checkpoint <= ResolvedThrough) return false;
            // This is recorded before the writer runs, so a checkpoint that failed its evidence
            // still counts as consumed.
            ResolvedThrough = checkpoint;
            try { writeEvidence(); return true; }
            catch { EvidenceFailed = true; throw; }
        }

        public bool Activate(System.Action writeEvidence) {
            if (writeEvidence == null) throw new ArgumentNullException(nameof(writeEvidence));
            if (Closed || Active || EvidenceFailed) return false;
            // Active is set only after the writer returns.
            try { writeEvidence(); Active = true; return true; }
            catch { EvidenceFailed = true; throw; }
        }

        public void Close() { Closed = true; }
    }
}
