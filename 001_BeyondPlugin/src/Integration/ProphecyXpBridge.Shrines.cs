/*
 * Keeps the host's evidence for shrine rewards and publisher resets in a file-backed ledger, and
 * clears per-session protocol state. A shrine confirmation is validated, appended to the ledger
 * file, stored in host.Shrines, and queued in both PendingShrines and ShrineRetirement.
 * JoinShrines later hands each queued shrine to Issue as a credit, once no unfinished death proof
 * for the same recipient comes before it. A publisher reset replaces a character's publication
 * stream and drops that character's pending publications. When the abandonment fence moves
 * forward, it also marks older-epoch proofs, clears and shrines as finished or issued. Static
 * queues and dictionaries hold inbound packets, births and incoming credits; ProtocolDispose and
 * DismissalCheckpointed reset them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Beyond.Core;
using Beyond.Plugin.Runtime;
using Newtonsoft.Json;
using UnityEngine;
using ProphecyPacket = Beyond.Plugin.Runtime.ProphecyPacket;

namespace Beyond.Plugin.Integration;

internal static partial class ProphecyXpBridge
{
    /// <summary>
    /// One retention work item, held both in ArchiveRetentionQueue and, keyed by string, in
    /// ArchiveRetentionJobs.
    /// </summary>
    private sealed class ArchiveRetentionWork
    {
        internal long World, Character, Generation;
        internal bool Repeat;
        internal double Next;
        internal int Files, Archives, Preserved;
        internal string Path = "";
        internal ProphecyGenerationEvidence.RetentionCursor Cursor = new();
    }

    private static readonly Queue<ArchiveRetentionWork> ArchiveRetentionQueue = new();
    /// <summary>
    /// Keys compare case-insensitively, so two keys that differ only in letter case refer to the
    /// same job.
    /// </summary>
    private static readonly Dictionary<string, ArchiveRetentionWork> ArchiveRetentionJobs = new(StringComparer.OrdinalIgnoreCase);
    private static string _unavailable = "Prophecy XP integration has not initialized.";
    /// <summary>
    /// Cancels the outbox first, then clears every static protocol collection and cursor before the
    /// two ledgers are disposed.
    /// </summary>
    private static void ProtocolDispose()
    {
        Outbox.Cancel();
        // The ledgers are copied to locals before the fields are nulled, so disposal still reaches
        // them while the static fields stop pointing at disposed objects.
        HostLedger? host = _hostEvidence; OwnerLedger? owner = _ownerEvidence;
        _hostEvidence = null; _ownerEvidence = null; _protocolWorld = 0;
        _registered = null; _nextProtocol = 0; _deliveryCursor = 0;
        ReceiveRates.Clear(); AwaitingManifest.Clear(); TerminalActors.Clear(); RequestedTerminalActors.Clear(); Inbox.Clear();
        NativeDeaths.Clear(); Incoming.Clear(); AcceptedCredits.Clear(); _incomingBase = 0; _incomingStream = ""; Births.Clear();
        CleanupSequence.Run(() => host?.Dispose(), () => owner?.Dispose());
    }

    /// <summary>
    /// Only the local player's dismissal matters. It drops the owner ledger and all incoming-credit
    /// state, then removes queued credit packets addressed to this character.
    /// </summary>
    internal static void DismissalCheckpointed(Player player)
    {
        if (player != Player.m_localPlayer) return;
        _ownerEvidence?.Dispose(); _ownerEvidence = null; Incoming.Clear();
        AcceptedCredits.Clear(); _incomingBase = 0; _incomingStream = "";
        AwaitingManifest.Clear();
        (long, ProphecyPacket)[] rows = Inbox.Where(row => row.Item2.Kind != "credit" ||
            row.Item2.Credit?.Character != player.GetPlayerID()).ToArray();
        // The inbox is rebuilt from the filtered snapshot, so surviving packets keep their
        // original order.
        Inbox.Clear(); foreach ((long, ProphecyPacket) row in rows) Inbox.Enqueue(row);
        // Owner() is called again only while a world is current.
        if (CurrentWorld != 0) Owner();
    }
    private sealed class PublicationStream
    {
        internal string Id = "";
        /// <summary>
        /// A new stream defaults LegacyLast to -1, while streams created by ApplyPublisherReset
        /// start at 0.
        /// </summary>
        internal long LegacyLast = -1, Generation, DismissedBefore, AbandonBefore;
        internal ProphecySequenceFrontier Frontier = new(0, null);
        internal readonly SortedDictionary<long, ProphecyPublication> Pending = new();
    }
    /// <summary>
    /// Returns false for a stale reset and true when the reset is current or has been applied. It
    /// throws on malformed input or on a fence that moves backward. The persist flag chooses
    /// between appending a "publisher-reset" record and cancelling the file checkpoint.
    /// </summary>
    private static bool ApplyPublisherReset(
        HostLedger host, PublisherReset? reset, bool persist)
    {
        // AbandonBefore must lie in [0, DismissedBefore], and the epoch must be a 32-digit hex
        // GUID with no dashes.
        if (reset == null || reset.Character == 0 || reset.AbandonBefore < 0 ||
            reset.AbandonBefore > reset.DismissedBefore ||
            !Guid.TryParseExact(reset.CharacterEpoch, "N", out _))
            throw new InvalidDataException("Invalid Prophecy publisher reset owner.");
        bool exists = host.Publications.TryGetValue(reset.Character, out PublicationStream? previous);
        // A character with no stream is passed to the fence as generation 0, an empty id and
        // DismissedBefore 0.
        ProphecyPublisherTransition evidence = ProphecyPublisherFence.Evaluate(exists,
            previous?.Generation ?? 0, previous?.Id ?? "",
            previous?.DismissedBefore ?? 0, reset.Generation, reset.PreviousStream,
            reset.Stream, reset.DismissedBefore);
        if (evidence == ProphecyPublisherTransition.Stale) return false;
        // With no previous stream, the lifted less-than comparison is false. When a previous
        // stream exists, a smaller AbandonBefore throws, for example 3 after 5. A Current
        // transition must also repeat AbandonBefore exactly.
        if (reset.AbandonBefore < previous?.AbandonBefore ||
            evidence == ProphecyPublisherTransition.Current &&
            reset.AbandonBefore != previous?.AbandonBefore)
            throw new InvalidDataException(
                "Prophecy publisher abandonment fence changed; originals retained.");
        if (evidence == ProphecyPublisherTransition.Current) return true;
        // The 128-stream cap applies only to characters without a stream, so existing publishers
        // can still reset at capacity.
        if (!exists && host.Publications.Count >= 128)
            throw new InvalidDataException("Prophecy publisher capacity reached; pending evidence retained.");
        if (persist) host.File.Append("publisher-reset", reset);
        else host.File.CancelCheckpoint();
        // Rotating exactly Count entries removes this character's pending publications and leaves
        // the others in their previous order.
        int count = host.PendingPublications.Count;
        for (int i = 0; i < count; i++)
        {
            var (character, generation) = host.PendingPublications.Dequeue();
            if (character != reset.Character) host.PendingPublications.Enqueue((character, generation));
        }
        host.Publications[reset.Character] = new PublicationStream { Id = reset.Stream,
            LegacyLast = 0, Generation = reset.Generation, DismissedBefore = reset.DismissedBefore,
            AbandonBefore = reset.AbandonBefore };
        // Absent a previous stream the old fence counts as 0, so retirement runs only for a
        // positive AbandonBefore.
        if (reset.AbandonBefore > (previous?.AbandonBefore ?? 0))
            RetireAbandonedEntitlements(host, reset);
        host.Dirty = true;
        return true;
    }
    /// <summary>
    /// Retires every entitlement for the character whose recorded epoch differs from the reset's
    /// epoch. Matching proofs get the character added to Finished, and matching clears and shrines
    /// get an issue key added to Issued. Leading credits in the character's stream are then
    /// acknowledged up to the first credit that carries the new epoch.
    /// </summary>
    private static void RetireAbandonedEntitlements(HostLedger host, PublisherReset reset)
    {
        foreach (var proof in host.ProofOrder)
            if (Array.IndexOf(proof.Proof.Characters, reset.Character) >= 0 &&
                EpochFor(proof.Proof.Characters, proof.Proof.CharacterEpochs, reset.Character) != reset.CharacterEpoch)
                proof.Finished.Add(reset.Character);
        foreach (var clear in host.Clears)
            if (Array.IndexOf(clear.Characters, reset.Character) >= 0 &&
                EpochFor(clear.Characters, clear.CharacterEpochs, reset.Character) != reset.CharacterEpoch)
                host.Issued.Add(IssueKey(clear.EventId, reset.Character));
        foreach (var shrine in host.Shrines.Values)
            if (shrine.Character == reset.Character && shrine.Epoch != reset.CharacterEpoch)
                host.Issued.Add(IssueKey(shrine.EventId, reset.Character));
        if (!host.Streams.TryGetValue(reset.Character, out StreamState? stream)) return;
        int index = 0;
        while (index < stream.Credits.Count && stream.Credits[index].Epoch != reset.CharacterEpoch) index++;
        // Nothing is acknowledged if the first credit already carries the new epoch or the list is
        // empty.
        if (index == 0) return;
        long last = stream.Credits[index - 1].Sequence;
        AdvanceCreditAck(host, stream, last);
    }
    /// <summary>
    /// An id qualifies only as "shrine:&lt;current world&gt;:" followed by a dashless GUID; for
    /// world 42 the prefix is "shrine:42:".
    /// </summary>
    private static bool ShrineEvent(string eventId)
    {
        // Invariant culture keeps the world number's digits independent of the machine locale.
        string prefix = $"shrine:{CurrentWorld.ToString(CultureInfo.InvariantCulture)}:";
        return eventId.StartsWith(prefix, StringComparison.Ordinal) &&
               Guid.TryParseExact(eventId[prefix.Length..], "N", out _);
    }
    /// <summary>
    /// Rank must be 0 to 10. A ranked shrine's floor must equal LootFloor(rank). Rank 0 marks a
    /// numbered shrine, whose floor must be enabled by NumberedShrineRules. Before may be -1 but
    /// nothing lower.
    /// </summary>
    private static void ValidateShrine(ShrineFence shrine)
    {
        if (shrine.EventId == null || !ShrineEvent(shrine.EventId) ||
            !Guid.TryParseExact(shrine.Run, "N", out _) || shrine.Character == 0 ||
            shrine.Rank is < 0 or > 10 ||
            shrine.Floor !=
                (shrine.Rank == 0 ? shrine.Floor :
                    RiftTierProgression.LootFloor(shrine.Rank)) ||
            shrine.Rank == 0 && !NumberedShrineRules.Enabled(shrine.Floor) ||
            !Guid.TryParseExact(shrine.Epoch, "N", out _) || shrine.Before is < -1)
            throw new InvalidDataException("Invalid prophecy shrine proof; original evidence retained.");
    }
    /// <summary>
    /// The ranked path derives the floor from the rank.
    /// </summary>
    internal static void ConfirmShrine(string identity, string run, int rank, long character)
        => ConfirmShrineAt(identity, run, RiftTierProgression.LootFloor(rank), rank, character);
    /// <summary>
    /// Numbered shrines carry rank 0 and an explicit floor.
    /// </summary>
    internal static void ConfirmNumberedShrine(string identity, string run, int floor, long character)
        => ConfirmShrineAt(identity, run, floor, 0, character);
    /// <summary>
    /// Runs only on a ready server. Any failure, including validation, is passed to Fault instead
    /// of being thrown to the caller.
    /// </summary>
    private static void ConfirmShrineAt(
        string identity, string run, int floor, int rank, long character)
    {
        if (!_ready || ZNet.instance?.IsServer() != true) return;
        try
        {
            DrainNumberedDeaths(run);
            HostLedger host = Host();
            // The identity must be a dashless GUID, or ValidateShrine rejects the event id.
            string eventId = $"shrine:{CurrentWorld.ToString(CultureInfo.InvariantCulture)}:{identity}";
            ShrineFence candidate = new()
            {
                EventId = eventId, Run = run, Character = character, Rank = rank,
                Floor = floor,
                Epoch = CaptureEpochs([character])[0],
                JournalPending = rank == 0,
                Before = host.NextProof
            };
            ValidateShrine(candidate);
            // Repeating a confirmation with identical fields is a no-op, while any differing field
            // throws. This check runs before the active-run test, so a retained receipt still
            // matches after its run ends.
            if (host.Shrines.TryGetValue(eventId, out ShrineFence? existing))
            {
                if (existing.Run != run || existing.Character != character || existing.Floor != floor ||
                    existing.Rank != rank || existing.Epoch != candidate.Epoch)
                    throw new InvalidDataException("Prophecy shrine interactor conflicts with retained evidence.");
                return;
            }
            if (!ActiveRun(run)) return;
            // At 32768 stored shrines or 256 pending ones the confirmation is refused rather than
            // pruning older evidence.
            if (host.Shrines.Count >= 32768 || host.PendingShrines.Count >= 256)
                throw new InvalidDataException("Prophecy shrine evidence is full; no old receipt was pruned.");
            // The record is appended before the in-memory add, so a failed append leaves the maps
            // and queues untouched.
            host.File.Append("shrine-v2", candidate);
            host.Shrines.Add(eventId, candidate);
            host.PendingShrines.Enqueue(candidate);
            host.ShrineRetirement.Enqueue(eventId);
            host.Dirty = true;
        }
        catch (Exception e) { Fault(e); }
    }
    /// <summary>
    /// Unlike ConfirmShrineAt, this method lets exceptions reach the caller. It returns true with
    /// the bound epoch when the shrine is already bound or newly bound, and false when not ready,
    /// not the server, or given a non-GUID epoch.
    /// </summary>
    internal static bool TryBindNumberedShrine(
        string identity, string run, int floor, long character, string epoch,
        out string boundEpoch, bool liveActivation = false)
    {
        boundEpoch = "";
        if (!_ready || ZNet.instance?.IsServer() != true) return false;
        HostLedger host = Host();
        string eventId = $"shrine:{CurrentWorld.ToString(CultureInfo.InvariantCulture)}:{identity}";
        if (host.Shrines.TryGetValue(eventId, out ShrineFence? existing))
        {
            // An empty epoch accepts whatever epoch was already bound; a non-empty epoch must
            // match exactly.
            if (existing.Run != run || existing.Floor != floor || existing.Rank != 0 ||
                existing.Character != character || epoch.Length > 0 &&
                epoch != existing.Epoch)
                throw new InvalidDataException(
                    "Numbered shrine consumption conflicts with exact host authorization.");
            // Pending file writes are flushed before the existing binding is reported.
            FlushShrineSource(host);
            boundEpoch = existing.Epoch;
            return true;
        }
        if (!Guid.TryParseExact(epoch, "N", out _)) return false;
        // A live activation needs an active run and takes Before from the current proof order;
        // otherwise Before keeps the ShrineFence default.
        if (liveActivation)
        {
            if (!ActiveRun(run)) return false;
            DrainNumberedDeaths(run);
        }
        ShrineFence candidate = new()
        {
            EventId = eventId, Run = run, Floor = floor, Character = character,
            Epoch = epoch, JournalPending = true
        };
        if (liveActivation) candidate.Before = host.NextProof;
        ValidateShrine(candidate);
        if (host.Shrines.Count >= 32768 || host.PendingShrines.Count >= 256)
            throw new InvalidDataException(
                "Pending shrine evidence reached its bound; exact consumption retained.");
        // The record kind depends on Before, and the flush follows the append. If the flush
        // throws, the shrine is never added or queued in memory.
        host.File.Append(ProphecyShrineOrder.RecordKind(candidate.Before), candidate);
        FlushShrineSource(host);
        host.Shrines.Add(eventId, candidate);
        host.PendingShrines.Enqueue(candidate);
        host.ShrineRetirement.Enqueue(eventId);
        host.Dirty = true;
        boundEpoch = epoch;
        return true;
    }
    /// <summary>
    /// Reports the failure through Fault and rethrows, so callers cannot proceed as if the write
    /// succeeded.
    /// </summary>
    private static void FlushShrineSource(HostLedger host)
    {
        try { host.File.FlushPending(); }
        catch (Exception error) { Fault(error); throw; }
    }
    /// <summary>
    /// Appends "shrine-done" only for a known shrine that is still journal-pending, so repeated
    /// calls write one record at most.
    /// </summary>
    internal static void AcknowledgeNumberedShrine(string identity)
    {
        if (!_ready || ZNet.instance?.IsServer() != true) return;
        HostLedger host = Host();
        string eventId = $"shrine:{CurrentWorld.ToString(CultureInfo.InvariantCulture)}:{identity}";
        if (!host.Shrines.TryGetValue(eventId, out ShrineFence? candidate) ||
            !candidate.JournalPending) return;
        host.File.Append("shrine-done", new Done { EventId = eventId });
        candidate.JournalPending = false;
        host.Dirty = true;
    }
    private static void JoinShrines()
    {
        HostLedger host = Host();
        // At most four shrines are examined per call. The count is fixed at the start, so each of
        // those entries is looked at once even as not-ready ones rotate.
        int ready = Math.Min(4, host.PendingShrines.Count);
        for (int i = 0; i < ready; i++)
        {
            ShrineFence shrine = host.PendingShrines.Peek();
            if (!ShrineReady(host, shrine))
            {
                // A shrine that is not ready moves to the back; for example [A, B, C] becomes [B,
                // C, A] when A must wait.
                host.PendingShrines.Dequeue(); host.PendingShrines.Enqueue(shrine);
                continue;
            }
            Issue(new ProphecyCredit { EventId = shrine.EventId, Run = shrine.Run,
                World = CurrentWorld, Character = shrine.Character, Epoch = shrine.Epoch,
                Floor = shrine.Floor, RewardTier = shrine.Rank, Shrine = true });
            host.PendingShrines.Dequeue();
        }
    }
    /// <summary>
    /// True when the proof lists the shrine's character and ProphecyShrineOrder judges run and
    /// epoch to belong to the same recipient.
    /// </summary>
    private static bool SameShrineRecipient(ShrineFence shrine, HostProof proof)
        => proof.Proof.Characters.Contains(shrine.Character) &&
            ProphecyShrineOrder.SameRecipient(shrine.Before, shrine.Run, shrine.Character,
                shrine.Epoch, proof.Proof.Run, shrine.Character,
                EpochFor(proof.Proof.Characters, proof.Proof.CharacterEpochs, shrine.Character));
    /// <summary>
    /// A shrine waits while a same-recipient proof that it precedes has not yet finished the
    /// shrine's character.
    /// </summary>
    private static bool ShrineReady(HostLedger host, ShrineFence shrine)
        => !host.ProofOrder.Any(proof => SameShrineRecipient(shrine, proof) &&
            ProphecyShrineOrder.Precedes(shrine.Before, proof.Order) &&
            !proof.Finished.Contains(shrine.Character));
    /// <summary>
    /// Whether some shrine for this character, still unissued or issued, blocks the given proof
    /// according to ProphecyShrineOrder.
    /// </summary>
    private static bool WaitsForShrine(HostLedger host, HostProof proof, long character)
        => host.Shrines.Values.Any(shrine => shrine.Character == character &&
            SameShrineRecipient(shrine, proof) && ProphecyShrineOrder.BlocksProof(
            shrine.Before, proof.Order, host.Issued.Contains(IssueKey(shrine.EventId, character))));
    /// <summary>
    /// Whether any shrine still needs this proof retained, judged from order and issue state.
    /// </summary>
    private static bool ShrineNeedsProof(HostLedger host, HostProof proof)
        => host.Shrines.Values.Any(shrine => SameShrineRecipient(shrine, proof) &&
            ProphecyShrineOrder.RetainsProof(shrine.Before, proof.Order,
                host.Issued.Contains(IssueKey(shrine.EventId, shrine.Character))));
    private sealed class SourceScope
    {
        /// <summary>
        /// Each scope links to the one it replaced, forming a stack of nested scopes.
        /// </summary>
        internal SourceScope? Previous;
        internal Vector3 Position;
        internal long Peer;
        internal bool Broadcast, LocalDone;
        internal string Event = "", Run = "";
        internal string Name = "";
    }
    private sealed class ReceiveScope
    {
        internal ReceiveScope? Previous;
        internal long Peer;
        internal bool Captured;
        internal string Event = "", Run = "";
    }
    private sealed class XpCapture
    {
        internal XpCapture? Previous;
        internal long Source;
        internal double Amount;
        internal bool SawAmount;
        internal string Event = "", Run = "";
    }
    private sealed class RetirementBatch
    {
        public string[] Proofs = [], Clears = [], Shrines = [];
    }
    private sealed class Header
    {
        /// <summary>
        /// Schema starts at 1 for the ledger identity header.
        /// </summary>
        public int Schema = 1;
        public long World, Character, Generation, DismissedBefore, AbandonBefore;
        public string Epoch = "";
    }
    private sealed class Done
    {
        public string EventId = "";
        public long Character, Source, Sequence;
    }
    /// <summary>
    /// The rate-marker classes each carry a distinct schema number from 2 to 7, and each policy
    /// marker names its policy string.
    /// </summary>
    private sealed class RateMarker { public int Schema = 2, XpPerFavor = 1000; }
    private sealed class EarlyRateMarker { public int Schema = 3; public string Policy = "numbered-pairs-v1"; }
    private sealed class TenfoldRateMarker { public int Schema = 4; public string Policy = "tenfold-v1"; }
    private sealed class EarlyRiftPolicyMarker { public int Schema = 5; public string Policy = "early-rift-favor-only-v1"; }
    private sealed class EndgameRateMarker { public int Schema = 6; public string Policy = "floor14-thousand-v1"; }
    private sealed class NormalizedRateMarker { public int Schema = 7;
        public string Policy = "numbered-2500-v1"; }
    private sealed class ClearFence
    {
        public int Floor, Rank, Before;
        public string EventId = "", Run = "";
        public long[] Characters = [];
        public string[] CharacterEpochs = [], Required = [];
    }
    private sealed class HostProof
    {
        internal ProphecyDeathProof Proof = null!;
        /// <summary>
        /// Characters for whom this proof is complete; both publisher-reset retirement and
        /// ShrineReady read it.
        /// </summary>
        internal readonly HashSet<long> Finished = [];
        internal int Order;
        internal bool Legacy, ClearSatisfied;
    }
    private sealed class StreamState
    {
        internal string Id = "";
        internal long Ack, Last;
        internal readonly List<ProphecyCredit> Credits = [];
    }
    private sealed partial class HostLedger : IDisposable
    {
        internal readonly ProphecyEvidence File;
        internal readonly Header Identity;
        /// <summary>
        /// NextProof supplies Before for new shrine fences, placing each shrine within the proof
        /// order.
        /// </summary>
        internal int NextProof, RetirementCursor, ClearRetirementCursor;
        internal int Reclaimable;
        internal bool Dirty, RateV2, RateV3, RateV4, RateV5, RateV6, PaidRiftPolicy;
        internal bool HalfFavorPolicy;
        internal bool EarlyRiftPolicy;
        internal double QuietSince, NextMaintenance;
        internal bool MaintenancePaused;
    }
    private sealed class HostCheckpoint { public int NextProof; }
    private sealed class ProofCheckpoint
    {
        public ProphecyDeathProof Proof = null!;
        public long[] Finished = [];
        public int Order;
        public bool Legacy, ClearSatisfied;
    }
    private sealed class CreditCheckpoint { public long Character, Ack, Last; public string Stream = ""; }
    private sealed class PublicationCheckpoint
    {
        public long Character, Ack, Generation, DismissedBefore, AbandonBefore;
        public long LegacyLast = -1;
        public string Stream = "";
        public long[] Completed = [];
    }
    private sealed class OwnerCheckpoint { public long Ack, Last, LegacyLast; }
    private sealed class BirthCheckpoint
    {
        public long User, Authority;
        public uint Id;
        public int Prefab, Floor;
        public bool Named, Rift, EarlyRift;
        /// <summary>
        /// The converter attribute covers both fields in this declaration, PaidRift and HalfFavor.
        /// </summary>
        [JsonConverter(typeof(ProphecyPaidRiftFlagConverter))]
        public bool PaidRift, HalfFavor;
        public string Event = "", Run = "";
    }
    private sealed class Birth
    {
        internal ZDOID Id;
        internal long Authority;
        internal string Event = "", Run = "";
        internal int Prefab, Floor;
        internal bool Named, Rift;
        internal bool EarlyRift;
        internal bool PaidRift;
        internal bool HalfFavor;
    }
    /// <summary>
    /// Births are keyed with ordinal comparison, so keys that differ only in case stay separate.
    /// </summary>
    private static readonly Dictionary<string, Birth> Births = new(StringComparer.Ordinal);
    private static readonly HashSet<ZDOID> TerminalActors = [];
    private static readonly HashSet<ZDOID> RequestedTerminalActors = [];
    private static readonly Queue<(long, ProphecyPacket)> Inbox = new();
    private static readonly ProphecyOutbox Outbox = new(512);
    private static readonly Queue<ProphecyPacket> NativeDeaths = new();
    /// <summary>
    /// Incoming credits are sorted by their long key.
    /// </summary>
    private static readonly SortedDictionary<long, ProphecyCredit> Incoming = new();
    private static readonly HashSet<long> AcceptedCredits = [];
    /// <summary>
    /// For each key, the start time and count of a receive window.
    /// </summary>
    private static readonly Dictionary<long, (double Start, int Count)> ReceiveRates = new();
    /// <summary>
    /// Maps a key to the character and source whose manifest is awaited; DismissalCheckpointed and
    /// ProtocolDispose empty it.
    /// </summary>
    private static readonly Dictionary<string, (long Character, long Source)> AwaitingManifest = new(StringComparer.Ordinal);
    private static string _incomingStream = "";
}
