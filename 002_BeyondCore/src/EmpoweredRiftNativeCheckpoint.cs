/*
 * Tracks one empowered rift item through a fixed lifecycle and persists it. The phases run Unused,
 * Prepared, EntryObserved, PendingNativeCheckpoint, then Committed with an Acknowledged flag;
 * Abandoned is reachable only from Unused or Prepared. Every step method checks the caller's
 * binding and snapshot digest against the stored snapshot. It then returns Changed with a new
 * instance in next, or Duplicate or Rejected with next left as this, so instances never mutate.
 * EmpoweredRiftNativeCheckpoint carries the evidence for the commit step. Capture and TryRestore
 * round-trip the state through EmpoweredRiftEntryData, guarded by ContentHash.
 */
namespace Beyond.Core;

using System;

public readonly struct EmpoweredRiftNativeCheckpoint(EmpoweredRiftBinding binding, string snapshotDigest, string resultDigest,
    long sequence, string checkpointDigest)
{
    public EmpoweredRiftBinding Binding { get; } = binding;
    public string SnapshotDigest { get; } = snapshotDigest;
    public string ResultDigest { get; } = resultDigest;
    public long Sequence { get; } = sequence;
    public string CheckpointDigest { get; } = checkpointDigest;
    /// <summary>
    /// Requires a valid binding, three strings passing RecreationCommit.Digest and a positive
    /// sequence. The entry additionally requires the result digest to match its staged one.
    /// </summary>
    public bool Valid => Binding.Valid && RecreationCommit.Digest(SnapshotDigest) && RecreationCommit.Digest(ResultDigest)
        && Sequence > 0 && RecreationCommit.Digest(CheckpointDigest);
}

/// <summary>
/// This is the serialized form: digest holds the entry's ContentHash, and schema must stay 1 for
/// TryRestore to accept it. Zero and empty values mark steps not yet reached.
/// </summary>
public sealed class EmpoweredRiftEntryData
{
    public int schema = 1;
    public EmpoweredRiftSnapshotData snapshot;
    public EmpoweredRiftPhase phase;
    public long firstEntrant, checkpointSequence;
    public string resultDigest = "", checkpointDigest = "", digest = "";
    public bool acknowledged;
}

// Composes evidence: unique accepted entry -> exact durable result -> native
// checkpoint.
public sealed class EmpoweredRiftEntry
{
    /// <summary>
    /// ContentHash covers a tag, the snapshot hash and every field in a fixed order. Changing that
    /// order or the tag changes every hash and makes previously saved data fail TryRestore.
    /// </summary>
    private EmpoweredRiftEntry(EmpoweredRiftSnapshot snapshot, EmpoweredRiftPhase phase,
        long firstEntrant = 0, string resultDigest = "", long checkpointSequence = 0,
        string checkpointDigest = "", bool acknowledged = false)
    {
        Snapshot = snapshot; Phase = phase; FirstEntrant = firstEntrant; ResultDigest = resultDigest;
        CheckpointSequence = checkpointSequence; CheckpointDigest = checkpointDigest; Acknowledged = acknowledged;
        ContentHash = RiftDigest.Compute(w => { w.Write("beyond-empowered-rift-entry-1"); w.Write(snapshot.ContentHash); w.Write((int)phase); w.Write(firstEntrant); w.Write(resultDigest); w.Write(checkpointSequence); w.Write(checkpointDigest); w.Write(acknowledged); });
    }

    public EmpoweredRiftSnapshot Snapshot { get; }
    public EmpoweredRiftPhase Phase { get; }
    public long FirstEntrant { get; }
    public string ResultDigest { get; }
    public long CheckpointSequence { get; }
    public string CheckpointDigest { get; }
    public bool Acknowledged { get; }
    public string ContentHash { get; }
    /// <summary>
    /// The item counts as reserved from preparation until the native checkpoint commits. Only
    /// EntryObserved still needs consumption staged.
    /// </summary>
    public bool ItemReserved => Phase is EmpoweredRiftPhase.Prepared or EmpoweredRiftPhase.EntryObserved or EmpoweredRiftPhase.PendingNativeCheckpoint;
    public bool NeedsConsumption => Phase == EmpoweredRiftPhase.EntryObserved;
    public bool Completed => Phase == EmpoweredRiftPhase.Committed && Acknowledged;

    public static EmpoweredRiftEntry Create(EmpoweredRiftSnapshot snapshot)
        => new(snapshot ?? throw new ArgumentNullException(nameof(snapshot)), EmpoweredRiftPhase.Unused);

    public EmpoweredRiftDecision Prepare(EmpoweredRiftBinding binding, string snapshotDigest, out EmpoweredRiftEntry next)
    {
        next = this;
        // An abandoned entry cannot be prepared again. Any phase past Unused answers Duplicate, so
        // repeated calls are harmless.
        if (!Bound(binding, snapshotDigest) || Phase == EmpoweredRiftPhase.Abandoned) return EmpoweredRiftDecision.Rejected;
        if (Phase != EmpoweredRiftPhase.Unused) return EmpoweredRiftDecision.Duplicate;
        next = new(Snapshot, EmpoweredRiftPhase.Prepared); return EmpoweredRiftDecision.Changed;
    }

    public EmpoweredRiftDecision ObserveAcceptedEntry(EmpoweredRiftBinding binding, string snapshotDigest,
        long entrant, out EmpoweredRiftEntry next)
    {
        next = this;
        // Entrant 0 means none and is refused. A second observation returns Duplicate even for a
        // different entrant, so FirstEntrant keeps the first accepted one.
        if (!Bound(binding, snapshotDigest) || entrant == 0 || Phase is EmpoweredRiftPhase.Unused or EmpoweredRiftPhase.Abandoned)
            return EmpoweredRiftDecision.Rejected;
        if (Phase != EmpoweredRiftPhase.Prepared) return EmpoweredRiftDecision.Duplicate;
        next = new(Snapshot, EmpoweredRiftPhase.EntryObserved, entrant);
        return EmpoweredRiftDecision.Changed;
    }

    public EmpoweredRiftDecision StageConsumption(EmpoweredRiftBinding binding, string snapshotDigest,
        string resultDigest, out EmpoweredRiftEntry next)
    {
        next = this;
        if (!Bound(binding, snapshotDigest) || !RecreationCommit.Digest(resultDigest)) return EmpoweredRiftDecision.Rejected;
        // Once a result is staged, a retry with the same digest is Duplicate and any other digest
        // is Rejected, so the staged result cannot be swapped.
        if (Phase is EmpoweredRiftPhase.PendingNativeCheckpoint or EmpoweredRiftPhase.Committed)
        {
            return ResultDigest == resultDigest ? EmpoweredRiftDecision.Duplicate : EmpoweredRiftDecision.Rejected;
        }
        if (Phase != EmpoweredRiftPhase.EntryObserved) return EmpoweredRiftDecision.Rejected;
        next = new(Snapshot, EmpoweredRiftPhase.PendingNativeCheckpoint, FirstEntrant, resultDigest);
        return EmpoweredRiftDecision.Changed;
    }

    public EmpoweredRiftDecision CommitNativeCheckpoint(EmpoweredRiftNativeCheckpoint checkpoint, out EmpoweredRiftEntry next)
    {
        next = this;
        // The checkpoint must carry the staged result digest. Before staging, ResultDigest is
        // empty, so earlier phases fail here. A committed entry accepts only the identical
        // sequence and digest again.
        if (!checkpoint.Valid || !Bound(checkpoint.Binding, checkpoint.SnapshotDigest) || checkpoint.ResultDigest != ResultDigest)
            return EmpoweredRiftDecision.Rejected;
        if (Phase == EmpoweredRiftPhase.Committed)
        {
            return checkpoint.Sequence == CheckpointSequence && checkpoint.CheckpointDigest == CheckpointDigest
                ? EmpoweredRiftDecision.Duplicate : EmpoweredRiftDecision.Rejected;
        }
        if (Phase != EmpoweredRiftPhase.PendingNativeCheckpoint) return EmpoweredRiftDecision.Rejected;
        next = new(Snapshot, EmpoweredRiftPhase.Committed, FirstEntrant, ResultDigest, checkpoint.Sequence, checkpoint.CheckpointDigest);
        return EmpoweredRiftDecision.Changed;
    }

    public EmpoweredRiftDecision Acknowledge(EmpoweredRiftBinding binding, string snapshotDigest, string checkpointDigest, out EmpoweredRiftEntry next)
    {
        next = this;
        // Only a committed entry can be acknowledged, and only with its own checkpoint digest.
        if (!Bound(binding, snapshotDigest) || Phase != EmpoweredRiftPhase.Committed || checkpointDigest != CheckpointDigest)
            return EmpoweredRiftDecision.Rejected;
        if (Acknowledged) return EmpoweredRiftDecision.Duplicate;
        next = new(Snapshot, Phase, FirstEntrant, ResultDigest, CheckpointSequence, CheckpointDigest, acknowledged: true);
        return EmpoweredRiftDecision.Changed;
    }

    public EmpoweredRiftDecision AbandonUnused(EmpoweredRiftBinding binding, string snapshotDigest, out EmpoweredRiftEntry next)
    {
        next = this;
        if (!Bound(binding, snapshotDigest)) return EmpoweredRiftDecision.Rejected;
        if (Phase == EmpoweredRiftPhase.Abandoned) return EmpoweredRiftDecision.Duplicate;
        // From EntryObserved onward the entry is past the point of abandoning, so this is refused.
        if (Phase is not (EmpoweredRiftPhase.Unused or EmpoweredRiftPhase.Prepared)) return EmpoweredRiftDecision.Rejected;
        next = new(Snapshot, EmpoweredRiftPhase.Abandoned);
        return EmpoweredRiftDecision.Changed;
    }

    public EmpoweredRiftEntryData Capture() => new()
    {
        snapshot = Snapshot.Capture(), phase = Phase, firstEntrant = FirstEntrant,
        resultDigest = ResultDigest, checkpointSequence = CheckpointSequence,
        checkpointDigest = CheckpointDigest, acknowledged = Acknowledged, digest = ContentHash,
    };

    public static bool TryRestore(EmpoweredRiftEntryData data, out EmpoweredRiftEntry entry, out string reason)
    {
        entry = null;
        if (data == null || data.schema != 1 || !Enum.IsDefined(typeof(EmpoweredRiftPhase), data.phase)
            || !RecreationCommit.Digest(data.digest))
        {
            reason = "Unsupported Empowered Rift entry evidence; original retained."; return false;
        }
        if (!EmpoweredRiftSnapshot.TryRestore(data.snapshot, out var snapshot, out reason)) return false;
        // Field presence must fit the phase. firstEntrant is nonzero exactly from EntryObserved
        // on. resultDigest is well-formed in PendingNativeCheckpoint and Committed, and empty
        // otherwise. A positive sequence and a checkpoint digest appear only when Committed, and
        // so does acknowledged. For example, Prepared with firstEntrant 7 counts as conflicting.
        bool pending = data.phase is EmpoweredRiftPhase.PendingNativeCheckpoint or EmpoweredRiftPhase.Committed;
        bool result = data.phase is EmpoweredRiftPhase.PendingNativeCheckpoint or EmpoweredRiftPhase.Committed;
        bool committed = data.phase == EmpoweredRiftPhase.Committed;
        // Pending restores the accepted entrant and exact result so only the
        // deterministic native checkpoint remains.
        if (((data.phase == EmpoweredRiftPhase.EntryObserved || pending) != (data.firstEntrant != 0))
            || (result ? !RecreationCommit.Digest(data.resultDigest) : data.resultDigest != "")
            || (committed ? data.checkpointSequence <= 0 || !RecreationCommit.Digest(data.checkpointDigest)
                : data.checkpointSequence != 0 || data.checkpointDigest != "")
            || (data.acknowledged && !committed))
        {
            reason = "Conflicting Empowered Rift entry evidence; original retained."; return false;
        }
        // Rebuilding recomputes ContentHash, so an edited field that still passes the checks above
        // is caught by the digest comparison.
        var restored = new EmpoweredRiftEntry(snapshot, data.phase, data.firstEntrant, data.resultDigest,
            data.checkpointSequence, data.checkpointDigest, data.acknowledged);
        if (restored.ContentHash != data.digest) { reason = "Empowered Rift entry digest does not match; original retained."; return false; }
        entry = restored; return true;
    }

    /// <summary>
    /// Matches fails unless both bindings are valid. The snapshot digest must equal this snapshot's
    /// hash exactly.
    /// </summary>
    private bool Bound(EmpoweredRiftBinding binding, string snapshotDigest)
        => Snapshot.Binding.Matches(binding) && Snapshot.ContentHash == snapshotDigest;
}
