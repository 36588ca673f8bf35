/*
 * Keeps per-character owner journals and a host journal of Prophecy XP evidence consistent across
 * dismissals and generation rotations, and retires finished host evidence in bounded batches.
 * Server-side clears enter through ConfirmClear, which deduplicates and sorts character ids before
 * QueueClear. Any exception there or in Tick goes to Fault, which clears _ready so later
 * ConfirmClear and Tick calls return early. Owner ledgers are checked against
 * ProphecyGenerationEvidence and rotated to a new epoch and generation when the native dismissal
 * floor advances, when legacy state exists, or on a fresh rebase. PrepareQueueDismissal must run
 * before a native dismissal commits: it releases owner evidence and checks every owner journal in
 * the character directory.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection.Emit;
using System.Text;
using BepInEx.Logging;
using Beyond.Plugin.Runtime;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace Beyond.Plugin.Integration;

/// <summary>Monotonic native XP evidence bridge for Prophecy and Favor progress.</summary>
internal static partial class ProphecyXpBridge
{
    internal static void ConfirmClear(
        string eventId,
        string run,
        int floor,
        int rank,
        IEnumerable<long> characters)
    {
        // Only the server proceeds, and only while ready; a null ZNet.instance gives null, which
        // is not true, so it returns.
        if (!_ready || ZNet.instance?.IsServer() != true) return;
        // Floors outside 1 to 20 are dropped silently; floor 0 or 21 queues nothing.
        if (floor is < 1 or > 20) return;
        try
        {
            // Distinct and OrderBy give a canonical character list, so {7, 3, 7} becomes [3, 7].
            // Enumeration happens inside the try, so a throwing sequence also reaches Fault.
            QueueClear(eventId, run, floor, rank, characters.Distinct().OrderBy(c => c).ToArray());
        }
        catch (Exception error)
        {
            // A failure disables the bridge instead of propagating to the game caller.
            Fault(error);
        }
    }

    /// <summary>
    /// Clearing _ready gates ConfirmClear and Tick until something sets it again. The reason is
    /// kept in _unavailable and logged as a warning if a log exists.
    /// </summary>
    private static void Fault(Exception error)
    {
        _ready = false;
        _unavailable = "Prophecy evidence needs recovery: " + error.Message;
        _log?.LogWarning(_unavailable + " Native XP, items and existing Beyond gameplay are unchanged.");
    }

    internal static void Tick()
    {
        if (!_ready) return;
        // Errors from the protocol step also disable the bridge through Fault.
        try { ProtocolTick(); }
        catch (Exception error) { Fault(error); }
    }

    internal static void Dispose()
    {
        // _ready is cleared first so any later Tick or ConfirmClear returns early while Harmony
        // patches and protocol state are torn down.
        _ready = false;
        _patches?.UnpatchSelf();
        _patches = null;
        ProtocolDispose();
        Births.Clear();
        _source = null;
        _receiving = null;
        _capture = null;
        _accept = null;
    }

    /// <summary>
    /// Returns the floor captured by PrepareQueueDismissal only for that same Player reference; any
    /// other player, or none prepared, gives 0.
    /// </summary>
    internal static long QueueDismissalFloor(Player player) =>
        player == _preparedDismissalOwner ? _preparedDismissalFloor : 0;

    /// <summary>
    /// One journal per world inside the character directory; world 42 gives
    /// "prophecy-xp-42.v1.jsonl". Invariant formatting keeps the digits locale-independent, and
    /// PrepareQueueDismissal parses this exact pattern back.
    /// </summary>
    private static string OwnerPath(long world, long character) =>
        Path.Combine(BeyondDataPaths.Character(character),
            "prophecy-xp-" + world.ToString(CultureInfo.InvariantCulture) + ".v1.jsonl");

    /// <summary>
    /// The native dismissal floor is read only when the id belongs to the local player; every other
    /// character gets 0.
    /// </summary>
    private static long NativeDismissal(long character) =>
        Player.m_localPlayer is var local && local != null && local.GetPlayerID() == character
            ? CharacterSave.Get(local).dismissedBefore : 0;

    private static void InitializeOwnerGeneration(
        OwnerLedger owner, bool fresh = false)
    {
        var path = OwnerPath(owner.Identity.World, owner.Identity.Character);
        // Identity invariants: Generation, DismissedBefore and AbandonBefore are non-negative,
        // AbandonBefore is at most DismissedBefore, and a nonzero generation needs its metadata
        // file. Any violation throws without touching files.
        if (owner.Identity.Generation < 0 || owner.Identity.DismissedBefore < 0 ||
            owner.Identity.AbandonBefore < 0 ||
            owner.Identity.AbandonBefore > owner.Identity.DismissedBefore ||
            (owner.Identity.Generation > 0 &&
             !File.Exists(ProphecyGenerationEvidence.MetadataPath(path))))
            throw new InvalidDataException(
                "Prophecy owner generation authority is missing or invalid; originals retained.");
        var native = NativeDismissal(owner.Identity.Character);
        var state = ProphecyGenerationEvidence.Read(path, owner.Identity.World,
            owner.Identity.Character, owner.Identity.Epoch, native);
        // Generation must match the evidence exactly; DismissedBefore must match only for
        // generation above 0, and a generation-0 identity adopts the evidence value on the next
        // line.
        if (owner.Identity.Generation != state.Generation ||
            (owner.Identity.Generation > 0 &&
             owner.Identity.DismissedBefore != state.DismissedBefore))
            throw new InvalidDataException(
                "Prophecy owner journal disagrees with its generation evidence.");
        owner.Identity.DismissedBefore = state.DismissedBefore;
        // At most one rotation, by priority: native floor past the recorded one discards every
        // publication; legacy state keeps them; a fresh ledger with native above 0 rebases.
        // Example: native 5, recorded 3 gives a "dismissal" rotation with discardAll true.
        if (native > state.DismissedBefore)
            RotateOwner(owner, "dismissal", true);
        else if (owner.LegacyLast > 0) RotateOwner(owner, "legacy", false);
        else if (fresh && native > 0)
        {
            owner.Identity.AbandonBefore = native;
            RotateOwner(owner, "rebase", false);
        }
        // Retention is scheduled whether or not a rotation happened.
        ScheduleArchiveRetention(owner.Identity);
    }
    /// <summary>
    /// Record order is header, an owner-v3 checkpoint whose Last is the publication count, then one
    /// record per publication; RotateOwner expects exactly publications plus two records.
    /// </summary>
    private static IEnumerable<ProphecyEvidence.Record> GenerationTarget(
        Header identity, ProphecyPublication[] publications)
    {
        yield return ProphecyEvidence.Entry("header", identity);
        yield return ProphecyEvidence.Entry("owner-v3", new OwnerCheckpoint
        { Last = publications.Length });
        foreach (var item in publications)
            yield return ProphecyEvidence.Entry("publication", item);
    }

    /// <summary>
    /// Builds the replacement journal in a temporary file, verifies it, reads its bytes, hands them
    /// to ProphecyGenerationEvidence.Rotate, then reopens the journal and rebuilds the in-memory
    /// ledger from the replacements.
    /// </summary>
    private static void RotateOwner(OwnerLedger owner, string reason, bool discardAll, long generationFloor = 0)
    {
        var path = OwnerPath(owner.Identity.World, owner.Identity.Character);
        var native = NativeDismissal(owner.Identity.Character);
        // The current generation comes from the evidence on disk, not from owner.Identity.
        var current = ProphecyGenerationEvidence.Read(path, owner.Identity.World,
            owner.Identity.Character, owner.Identity.Epoch, native);
        // Every rotation gets a new epoch, which Rebase stamps onto the kept publications.
        var epoch = Guid.NewGuid().ToString("N");
        var replacements = ProphecyPublicationPartition.Rebase(owner.Publications.Values,
            owner.Identity.Epoch, epoch, owner.LegacyLast, discardAll);
        // Generation is max(evidence generation, generationFloor) plus one, checked for overflow;
        // evidence 3 with floor 5 gives 6. AbandonBefore moves to the native floor only when
        // everything is discarded.
        var next = new Header
        {
            Schema = 2, World = owner.Identity.World, Character = owner.Identity.Character,
            Epoch = epoch,
            Generation = checked(Math.Max(current.Generation, generationFloor) + 1), DismissedBefore = native,
            AbandonBefore = discardAll ? native : owner.Identity.AbandonBefore
        };
        // A unique temporary name per call, so concurrent or leftover targets never collide.
        var targetPath = Path.Combine(BeyondDataPaths.Character(next.Character),
            "xp-target-" + Guid.NewGuid().ToString("N"));
        byte[] bytes;
        try
        {
            using (var target = new ProphecyEvidence(targetPath, false))
                target.Checkpoint(GenerationTarget(next, replacements));
            // Reopening re-reads what was written; a short read means the checkpoint was
            // incomplete and the rotation stops before the real journal is touched.
            using (var inspected = new ProphecyEvidence(targetPath, false))
                if (inspected.Records.Count != replacements.Length + 2)
                    throw new InvalidDataException("Incomplete Prophecy generation target.");
            bytes = File.ReadAllBytes(targetPath);
        }
        finally
        {
            // The temporary file and its ".previous" sibling are removed on success and failure
            // alike.
            if (File.Exists(targetPath)) File.Delete(targetPath);
            if (File.Exists(targetPath + ".previous")) File.Delete(targetPath + ".previous");
        }
        // The open journal is disposed before Rotate receives the path and the new bytes.
        owner.File.Dispose();
        var state = ProphecyGenerationEvidence.Rotate(path, next.World, next.Character,
            owner.Identity.Epoch, epoch, reason, owner.LegacyLast, bytes, native, generationFloor);
        owner.File = new ProphecyEvidence(path, true);
        // Records are cleared because the ledger is rebuilt from the replacements below.
        owner.File.Records.Clear();
        owner.Identity.Epoch = epoch; owner.Identity.Generation = state.Generation;
        owner.Identity.DismissedBefore = state.DismissedBefore;
        owner.Identity.AbandonBefore = next.AbandonBefore;
        // Ack and LegacyLast reset to 0 and Last equals the replacement count, matching the
        // owner-v3 checkpoint just written.
        owner.Ack = owner.LegacyLast = 0;
        owner.Last = replacements.Length;
        owner.Publications.Clear();
        owner.Observations.Clear();
        owner.Sources.Clear();
        owner.Deaths.Clear();
        owner.Joined.Clear();
        owner.DeathJoined.Clear();
        // Indexes are rebuilt only from the kept publications, so observations, sources and deaths
        // from the previous epoch are gone.
        foreach (var item in replacements)
        {
            owner.Publications.Add(item.Sequence, item);
            IndexOwner(owner, item);
        }
        // The journal on disk already matches this state, so nothing is pending.
        owner.Dirty = false;
        ScheduleArchiveRetention(owner.Identity);
        _log?.LogInfo(
            "Beyond Prophecy queue generation " + state.Generation.ToString(CultureInfo.InvariantCulture) +
            " ready (" + reason + "); fresh submissions retained=" +
            replacements.Length.ToString(CultureInfo.InvariantCulture) +
            ". Previous evidence is inactive; no historical Favor was inferred or replayed.");
    }

    /// <summary>Protects every owner lane before any native Prophecy dismissal file is committed.</summary>
    internal static void PrepareQueueDismissal(Player player)
    {
        // Only the local player may prepare a dismissal; anything else throws.
        if (player != Player.m_localPlayer) throw new InvalidOperationException("Invalid Prophecy dismissal owner.");
        var character = player.GetPlayerID();
        var native = CharacterSave.Get(player).dismissedBefore;
        // These fields are set before the scan, so they stay set even if a later journal check
        // throws.
        _preparedDismissalOwner = player;
        _preparedDismissalFloor = native;
        // Owner evidence is closed and released before any journal is inspected.
        _ownerEvidence?.Dispose();
        _ownerEvidence = null;
        var directory = BeyondDataPaths.Character(character);
        // With no character directory, the prepared floor is just the native value.
        if (!Directory.Exists(directory)) return;
        const string prefix = "prophecy-xp-", suffix = ".v1.jsonl";
        foreach (var path in Directory.EnumerateFiles(directory, prefix + "*" + suffix,
                     SearchOption.TopDirectoryOnly))
        {
            var name = Path.GetFileName(path);
            // The key is the text between prefix and suffix, e.g. "42" from
            // "prophecy-xp-42.v1.jsonl".
            var key = name.Substring(prefix.Length, name.Length - prefix.Length - suffix.Length);
            // The key must parse, be nonzero and round-trip exactly, so "042" or "+42" is rejected
            // because it does not print back as "42".
            if (!long.TryParse(key, NumberStyles.Integer, CultureInfo.InvariantCulture, out var world) ||
                world == 0 || key != world.ToString(CultureInfo.InvariantCulture))
                throw new InvalidDataException("Unknown Prophecy owner journal; original retained.");
            // Recover may return null; the code below treats that as no recovered stream,
            // generation or floor.
            var recovered = ProphecyGenerationEvidence.Recover(path, world, character);
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            using var reader = new StreamReader(stream);
            var header = new StringBuilder(512);
            // Reads characters up to the first newline as the header line, throwing at 16384
            // characters instead of truncating.
            for (int current; (current = reader.Read()) >= 0 && current != '\n';)
            {
                if (header.Length >= 16384)
                    throw new InvalidDataException("Prophecy owner header exceeds its recovery bound.");
                header.Append((char)current);
            }
            var record = header.ToString();
            if (record.Length == 0) throw new InvalidDataException("Empty Prophecy owner journal.");
            // The header line is parsed as a generic record, then its "header" payload as a
            // Header; a null parse throws.
            var meta = Read<Header>(ProtocolJson.Read<ProphecyEvidence.Record>(record)
                ?? throw new InvalidDataException("Invalid Prophecy owner header."), "header");
            // The header must name this world and character, use schema 1 or 2, have a
            // non-negative generation, and have metadata when the generation is nonzero.
            if (meta.World != world || meta.Character != character ||
                meta.Schema is not (1 or 2) || meta.Generation < 0 ||
                (meta.Generation > 0 &&
                 !File.Exists(ProphecyGenerationEvidence.MetadataPath(path))))
                throw new InvalidDataException("Prophecy dismissal journal identity is unsupported; original retained.");
            var epoch = meta.Epoch;
            // A schema 1 journal must have an empty epoch, generation 0 and no recovered
            // generation; its epoch then comes from the recovered stream or a new Guid.
            if (meta.Schema == 1)
            {
                if (meta.Epoch != "" || meta.Generation != 0 || (recovered?.Generation ?? 0) > 0)
                    throw new InvalidDataException("Invalid legacy Prophecy dismissal baseline.");
                epoch = recovered?.Stream ?? Guid.NewGuid().ToString("N");
            }
            // The check floor is the larger of native and recovered values, e.g. native 4 and
            // recovered 6 gives 6.
            var floor = Math.Max(native, recovered?.DismissedBefore ?? 0);
            var state = ProphecyGenerationEvidence.Read(
                path, world, character, epoch, floor);
            // As in InitializeOwnerGeneration, generation must match, and DismissedBefore must
            // match once the generation is above 0.
            if (state.Generation != meta.Generation ||
                (meta.Generation > 0 && state.DismissedBefore != meta.DismissedBefore))
                throw new InvalidDataException(
                    "Prophecy dismissal journal disagrees with retained generation authority.");
            // The prepared floor only rises across journals; native 4 and one journal at 9 leave
            // 9.
            _preparedDismissalFloor = Math.Max(_preparedDismissalFloor, state.DismissedBefore);
        }
    }

    private static void FlushProtocolEvidence()
    {
        _ownerEvidence?.File.FlushPending();
        _hostEvidence?.File.FlushPending();
    }

    /// <summary>
    /// The checkpoint tag is owner-v3 once a generation exists and owner-v2 before that.
    /// </summary>
    private static IEnumerable<ProphecyEvidence.Record> OwnerRecords(OwnerLedger owner)
    {
        yield return ProphecyEvidence.Entry("header", owner.Identity);
        yield return ProphecyEvidence.Entry(owner.Identity.Generation > 0 ? "owner-v3" : "owner-v2", new OwnerCheckpoint
        { Ack = owner.Ack, Last = owner.Last, LegacyLast = owner.LegacyLast });
        foreach (var item in owner.Publications.Values)
            yield return ProphecyEvidence.Entry("publication", item);
    }

    /// <summary>
    /// Writes a full host snapshot: header, checkpoint, enabled rate and policy markers, the static
    /// Births table, proof order, sources, observations, clears, shrines, credit streams with
    /// pending credits, issued markers and publishers with pending publications.
    /// </summary>
    private static IEnumerable<ProphecyEvidence.Record> HostRecords(HostLedger host)
    {
        yield return ProphecyEvidence.Entry("header", host.Identity);
        yield return ProphecyEvidence.Entry("host-v2", new HostCheckpoint { NextProof = host.NextProof });
        if (host.RateV2) yield return ProphecyEvidence.Entry("rate-v2", new RateMarker());
        if (host.RateV3) yield return ProphecyEvidence.Entry("rate-v3", new EarlyRateMarker());
        if (host.RateV4) yield return ProphecyEvidence.Entry("rate-v4", new TenfoldRateMarker());
        if (host.RateV5) yield return ProphecyEvidence.Entry("rate-v5", new EndgameRateMarker());
        if (host.EarlyRiftPolicy) yield return ProphecyEvidence.Entry("early-rift-v1", new EarlyRiftPolicyMarker());
        foreach (var birth in Births.Values)
            yield return ProphecyEvidence.Entry("birth-v2", new BirthCheckpoint
            { Event = birth.Event, Run = birth.Run, User = birth.Id.UserID, Id = birth.Id.ID,
              Authority = birth.Authority, Prefab = birth.Prefab, Floor = birth.Floor, Named = birth.Named,
              Rift = birth.Rift, EarlyRift = birth.EarlyRift });
        foreach (var proof in host.ProofOrder)
            yield return ProphecyEvidence.Entry("proof-v2",
                new ProofCheckpoint { Proof = proof.Proof, Order = proof.Order, Finished = proof.Finished.ToArray(),
                    Legacy = proof.Legacy, ClearSatisfied = proof.ClearSatisfied });
        foreach (var source in host.Sources.Values)
            yield return ProphecyEvidence.Entry("source", source);
        foreach (var observation in host.Observations.Values)
            yield return ProphecyEvidence.Entry("observed", observation);
        foreach (var clear in host.Clears)
            yield return ProphecyEvidence.Entry("clear", clear);
        foreach (var shrine in host.Shrines.Values)
            yield return ProphecyEvidence.Entry("shrine", shrine);
        foreach (var stream in host.Streams)
        {
            yield return ProphecyEvidence.Entry("stream-v2",
                new CreditCheckpoint { Character = stream.Key, Stream = stream.Value.Id,
                    Ack = stream.Value.Ack, Last = stream.Value.Last });
            foreach (var credit in stream.Value.Credits)
                yield return ProphecyEvidence.Entry("pending-credit", credit);
        }
        // Issued markers are written only for keys tied to a retained proof, clear or shrine;
        // issued keys without one are not carried into the snapshot.
        foreach (var proof in host.Proofs.Values)
            foreach (var character in proof.Proof.Characters)
                if (host.Issued.Contains(IssueKey(proof.Proof.EventId, character)))
                    yield return ProphecyEvidence.Entry("issued-v2", new Done { EventId = proof.Proof.EventId, Character = character });
        foreach (var clear in host.Clears)
            foreach (var character in clear.Characters)
                if (host.Issued.Contains(IssueKey(clear.EventId, character)))
                    yield return ProphecyEvidence.Entry("issued-v2", new Done { EventId = clear.EventId, Character = character });
        foreach (var shrine in host.Shrines.Values)
            if (host.Issued.Contains(IssueKey(shrine.EventId, shrine.Character)))
                yield return ProphecyEvidence.Entry("issued-v2", new Done { EventId = shrine.EventId, Character = shrine.Character });
        foreach (var publisher in host.Publications)
        {
            yield return ProphecyEvidence.Entry("publisher-v3", PublisherCheckpoint(publisher.Key, publisher.Value));
            foreach (var item in publisher.Value.Pending.Values)
                yield return ProphecyEvidence.Entry("publication", item);
        }
    }
    /// <summary>
    /// Any pending checkpoint is cancelled before a full rewrite from memory, after which the
    /// ledger is clean.
    /// </summary>
    private static void CompactOwner(OwnerLedger owner)
    {
        owner.File.CancelCheckpoint();
        owner.File.Checkpoint(OwnerRecords(owner));
        owner.Dirty = false;
    }
    private static void CompactHost(HostLedger host)
    {
        host.File.CancelCheckpoint();
        host.File.Checkpoint(HostRecords(host));
        host.Dirty = false;
        // A full rewrite leaves nothing to reclaim, so the counter ApplyRetirement raises restarts
        // at 0.
        host.Reclaimable = 0;
    }
    private static bool HasUnacknowledged(HostLedger host, string id) =>
        host.PendingCreditsByEvent.ContainsKey(id);

    /// <summary>
    /// Keeps a per-event count of unacknowledged credits; a count that would go negative throws,
    /// and zero removes the key so HasUnacknowledged returns false. Count 1 with change -1 removes
    /// the entry.
    /// </summary>
    private static void TrackPendingCredit(HostLedger host, string id, int change)
    {
        host.PendingCreditsByEvent.TryGetValue(id, out var count);
        count += change;
        if (count < 0) throw new InvalidDataException("Prophecy pending credit index disagrees with its stream.");
        if (count == 0) host.PendingCreditsByEvent.Remove(id);
        else host.PendingCreditsByEvent[id] = count;
    }

    /// <summary>
    /// Collects the inputs and defers the decision to ProphecyRetirementPolicy; a named, non-rift,
    /// fully finished and acknowledged proof can also count as clear when a clear for the same run
    /// has every character issued.
    /// </summary>
    private static bool CanRetire(HostLedger host, HostProof proof)
    {
        var finished = proof.Finished.Count == proof.Proof.Characters.Length;
        var unacknowledged = HasUnacknowledged(host, proof.Proof.EventId);
        var nonRift = proof.Proof.Named && proof.Proof.RewardTier == 0 && !proof.Proof.EarlyRift;
        var clear = proof.ClearSatisfied;
        if (finished && !unacknowledged && nonRift && !clear)
            foreach (var fence in host.Clears)
                if (fence.Run == proof.Proof.Run && fence.Characters.All(c => host.Issued.Contains(IssueKey(fence.EventId, c))))
                { clear = true; break; }
        return ProphecyRetirementPolicy.CanRetire(proof.Proof.Characters.Length,
            proof.Finished.Count, unacknowledged, nonRift, clear);
    }
    /// <summary>
    /// Scans round-robin with persistent cursors: up to Window proofs examined and 16 retired, up
    /// to 8 clears examined and 4 retired, up to 8 shrine queue entries and 4 retired.
    /// </summary>
    private static void RetireCompleted(HostLedger host)
    {
        List<string> proofs = null, clears = null, shrines = null;
        var count = Math.Min(Window, host.ProofOrder.Count);
        for (var i = 0; i < count; i++)
        {
            // The cursor wraps to 0 when it passes the end, including after entries were removed.
            if (host.RetirementCursor >= host.ProofOrder.Count) host.RetirementCursor = 0;
            var proof = host.ProofOrder[host.RetirementCursor++];
            if ((proofs?.Count ?? 0) < 16 && CanRetire(host, proof)) (proofs ??= new List<string>(16)).Add(proof.Proof.EventId);
        }
        count = Math.Min(8, host.Clears.Count);
        for (var i = 0; i < count; i++)
        {
            if (host.ClearRetirementCursor >= host.Clears.Count) host.ClearRetirementCursor = 0;
            var clear = host.Clears[host.ClearRetirementCursor++];
            if (clears?.Count == 4) break;
            // A clear retires only when every character is issued, no credit is pending and no
            // retained proof shares its run.
            if (clear.Characters.All(c => host.Issued.Contains(IssueKey(clear.EventId, c))) &&
                !HasUnacknowledged(host, clear.EventId) && host.ProofOrder.All(p => p.Proof.Run != clear.Run))
                (clears ??= new List<string>(4)).Add(clear.EventId);
        }
        count = Math.Min(8, host.ShrineRetirement.Count);
        for (var i = 0; i < count; i++)
        {
            if (shrines?.Count == 4) break;
            var id = host.ShrineRetirement.Dequeue();
            // Ids no longer in Shrines are dropped from the queue.
            if (!host.Shrines.TryGetValue(id, out var fence)) continue;
            if (!fence.JournalPending && host.Issued.Contains(IssueKey(fence.EventId, fence.Character)) &&
                !HasUnacknowledged(host, fence.EventId)) (shrines ??= new List<string>(4)).Add(fence.EventId);
            else host.ShrineRetirement.Enqueue(id);
        }
        // With nothing eligible, no record is appended.
        if (proofs == null && clears == null && shrines == null) return;
        var batch = new RetirementBatch { Proofs = proofs?.ToArray() ?? Array.Empty<string>(),
            Clears = clears?.ToArray() ?? Array.Empty<string>(), Shrines = shrines?.ToArray() ?? Array.Empty<string>() };
        // The batch is journaled before ApplyRetirement changes memory, and ApplyRetirement checks
        // every id again.
        host.File.Append("retired-batch", batch);
        ApplyRetirement(host, batch);
    }

    private static void ApplyRetirement(HostLedger host, RetirementBatch batch)
    {
        // Null lists or lists above the bounds RetireCompleted uses (16, 4, 4) are rejected.
        if (batch.Proofs == null || batch.Clears == null || batch.Shrines == null ||
            batch.Proofs.Length > 16 || batch.Clears.Length > 4 || batch.Shrines.Length > 4)
            throw new InvalidDataException("Invalid bounded Prophecy retirement; evidence retained.");
        // A pending checkpoint is cancelled because the state it captured is about to change.
        host.File.CancelCheckpoint();
        foreach (var id in batch.Proofs)
        {
            // A proof that is missing or no longer retirable throws, leaving earlier removals in
            // this batch applied.
            if (!host.Proofs.TryGetValue(id, out var proof) || !CanRetire(host, proof))
                throw new InvalidDataException("Unbound Prophecy proof retirement."); host.Proofs.Remove(id); host.ProofOrder.Remove(proof);
            Births.Remove(id);
            TerminalActors.Remove(new ZDOID(proof.Proof.ActorUser, proof.Proof.ActorId));
            foreach (var c in proof.Proof.Characters) host.Issued.Remove(IssueKey(id, c));
            foreach (var source in proof.Proof.Sources) host.Sources.Remove(SourceKey(id, source));
            // Each retired proof adds 4 reclaimable records, each clear or shrine adds 2, and
            // CompactHost resets the count.
            RemoveHostObservations(host, id); host.Reclaimable += 4;
        }
        foreach (var id in batch.Clears)
        {
            var clear = host.Clears.FirstOrDefault(c => c.EventId == id);
            if (clear == null || HasUnacknowledged(host, id) || clear.Characters.Any(
                c => !host.Issued.Contains(IssueKey(id, c))) || host.ProofOrder.Any(p => p.Proof.Run == clear.Run))
                throw new InvalidDataException("Unbound Prophecy clear retirement."); host.Clears.Remove(clear);
            foreach (var c in clear.Characters) host.Issued.Remove(IssueKey(id, c));
            host.Reclaimable += 2;
        }
        foreach (var id in batch.Shrines)
        {
            if (!host.Shrines.TryGetValue(id, out var shrine) || shrine.JournalPending ||
                !host.Issued.Contains(IssueKey(id, shrine.Character)) || HasUnacknowledged(host, id))
                throw new InvalidDataException("Unbound Prophecy shrine retirement.");
            host.Shrines.Remove(id); host.Issued.Remove(IssueKey(id, shrine.Character)); host.Reclaimable += 2;
        }
        host.Dirty = true;
    }
    /// <summary>
    /// The run id must be a 32-digit "N" Guid; every proof of that run is marked clear-satisfied,
    /// and births of that run without a retained proof are forgotten.
    /// </summary>
    private static void ApplyRunRetirement(HostLedger host, string run)
    {
        if (!Guid.TryParseExact(run, "N", out _)) throw new InvalidDataException("Invalid Prophecy run retirement.");
        host.File.CancelCheckpoint();
        foreach (var proof in host.ProofOrder)
            if (proof.Proof.Run == run) proof.ClearSatisfied = true;
        // ToArray snapshots the matches so Births can be modified during the loop.
        foreach (var birth in Births.Values.Where(b => b.Run == run && !host.Proofs.ContainsKey(b.Event)).ToArray())
            Births.Remove(birth.Event);
        host.Dirty = true;
    }
}
