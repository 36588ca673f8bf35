/*
 * Validates, records and retires Prophecy XP evidence kept in the host and owner ledgers, and
 * drives incremental compaction of their evidence files. Each Validate method throws
 * InvalidDataException on any out-of-range or mismatched field instead of correcting it.
 * ConfirmDeath appends a proof to the host file before adding it to memory. The Apply*Retirement
 * methods cancel any running checkpoint, remove retired entries and add to Reclaimable.
 * CheckpointSlices then uses Reclaimable, Dirty and the file revision to decide when to start or
 * advance a checkpoint.
 */
#nullable disable

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Beyond.Core;
using Beyond.Plugin.Runtime;
using BepInEx.Logging;
using UnityEngine;

namespace Beyond.Plugin.Integration;

internal static partial class ProphecyXpBridge
{
    /// <summary>
    /// Retires a bounded batch of at most 16 proofs, 4 clears and 4 shrines. Reclaimable grows by 4
    /// per proof and 2 per clear or shrine, so 3 proofs and 1 clear add 14, which later feeds
    /// ShouldCheckpoint.
    /// </summary>
    static void ApplyRetirement(HostLedger host, RetirementBatch batch)
    {
        // Null or oversized arrays reject the whole batch before anything is cancelled or removed.
        if (batch.Proofs is null || batch.Clears is null || batch.Shrines is null ||
            batch.Proofs.Length > 16 ||
            batch.Clears.Length > 4 ||
            batch.Shrines.Length > 4)
            throw new InvalidDataException("Invalid bounded Prophecy retirement; evidence retained.");
        // Cancelled before any mutation, so a checkpoint begun from the earlier record set does
        // not finish over a ledger that no longer matches it.
        host.File.CancelCheckpoint();
        foreach (var id in batch.Proofs)
        {
            // Every proof id must be present and pass CanRetire, otherwise the batch stops with an
            // exception.
            if (!host.Proofs.TryGetValue(id, out var record) || !CanRetire(host, record))
                throw new InvalidDataException("Unbound Prophecy proof retirement.");
            host.Proofs.Remove(id);
            host.ProofOrder.Remove(record);
            Births.Remove(id);
            // Terminal actors are keyed by the ZDOID rebuilt from the proof's actor user and id.
            TerminalActors.Remove(new ZDOID(record.Proof.ActorUser, record.Proof.ActorId));
            // Drops every issue key and source key the proof created, using the same formats as
            // IssueKey and SourceKey.
            foreach (var character in record.Proof.Characters) host.Issued.Remove(IssueKey(id, character));
            foreach (var source in record.Proof.Sources) host.Sources.Remove(SourceKey(id, source));
            RemoveHostObservations(host, id);
            host.Reclaimable += 4;
        }
        foreach (var id in batch.Clears)
        {
            // Clears are held in a list, so lookup is a linear search by EventId.
            var clear = host.Clears.FirstOrDefault(c => c.EventId == id);
            // A clear is retirable only when nothing is unacknowledged, every character has an
            // issue key and no proof of the same run remains. Proofs are removed first above, so
            // one batch may retire a run's proofs and its clear together.
            if (clear is null || HasUnacknowledged(host, id) ||
                clear.Characters.Any(c => !host.Issued.Contains(IssueKey(id, c))) ||
                host.ProofOrder.Any(p => p.Proof.Run == clear.Run))
                throw new InvalidDataException("Unbound Prophecy clear retirement.");
            host.Clears.Remove(clear);
            foreach (var character in clear.Characters) host.Issued.Remove(IssueKey(id, character));
            host.Reclaimable += 2;
        }
        foreach (var id in batch.Shrines)
        {
            // A shrine fence must exist, have no pending journal entry, hold its character's issue
            // key and have nothing unacknowledged.
            if (!host.Shrines.TryGetValue(id, out var fence) || fence.JournalPending ||
                !host.Issued.Contains(IssueKey(id, fence.Character)) || HasUnacknowledged(host, id))
                throw new InvalidDataException("Unbound Prophecy shrine retirement.");
            host.Shrines.Remove(id);
            host.Issued.Remove(IssueKey(id, fence.Character));
            host.Reclaimable += 2;
        }
        // Marks the ledger for the next checkpoint decision in CheckpointSlices.
        host.Dirty = true;
    }

    /// <summary>
    /// Marks every proof of a run as clear-satisfied and forgets births of that run that never
    /// produced a proof. The run must be a 32-digit hex GUID ("N" format).
    /// </summary>
    static void ApplyRunRetirement(HostLedger host, string run)
    {
        if (!Guid.TryParseExact(run, "N", out _)) throw new InvalidDataException("Invalid Prophecy run retirement.");
        host.File.CancelCheckpoint();
        foreach (var record in host.ProofOrder) if (record.Proof.Run == run) record.ClearSatisfied = true;
        // ToArray materializes the matches first, because removing from Births while enumerating
        // its Values would throw.
        foreach (var birth in Births.Values.Where(b => b.Run == run && !host.Proofs.ContainsKey(b.Event)).ToArray())
            Births.Remove(birth.Event);
        host.Dirty = true;
    }

    static void CheckpointSlices()
    {
        ArchiveRetentionTick();
        // Maintenance is operational scheduling, not durable game time. Using one clock reading
        // for both records keeps their elapsed accounting consistent.
        var now = Time.unscaledTimeAsDouble;
        if (_ownerEvidence is { } owner)
        {
            // A changed file revision means new appends happened, so the quiet timer restarts from
            // this reading.
            if (owner.MaintenanceRevision != owner.File.Revision)
            {
                // Any durable evidence append renews the write-quiet interval before opportunistic
                // compaction may begin.
                owner.MaintenanceRevision = owner.File.Revision;
                owner.QuietSince = now;
            }
            try
            {
                // A checkpoint starts only when the ledger is unpaused, idle, dirty and past
                // NextMaintenance, and either 0.5 s have passed since the last append or at least
                // 8388608 bytes (8 MiB) are appended. For example, an append at t=10.0 blocks a
                // start at 10.3 but allows one at 10.5. The owner passes 0 reclaimable to the
                // policy.
                if (!owner.MaintenancePaused && !owner.File.IsCheckpointing && owner.Dirty &&
                    now >= owner.NextMaintenance && (now - owner.QuietSince >= 0.5 ||
                    owner.File.AppendedBytes >= 8388608L) &&
                    ProphecyMaintenancePolicy.ShouldCheckpoint(owner.File.AppendedRecordCount, owner.File.AppendedBytes, 0))
                {
                    owner.File.BeginCheckpoint(OwnerRecords(owner));
                    // Spaces checkpoint starts at least 2 seconds apart.
                    owner.NextMaintenance = now + 2d;
                }
                if (owner.File.IsCheckpointing)
                {
                    var compact = BeyondPerformance.Begin(PerformanceBucket.OwnerCompact);
                    // Each call advances the checkpoint by one bounded step. Dirty is cleared only
                    // when StepCheckpoint returns true.
                    try { if (owner.File.StepCheckpoint(64, 0.5)) owner.Dirty = false; }
                    finally { BeyondPerformance.End(PerformanceBucket.OwnerCompact, compact); }
                }
            }
            catch (Exception error)
            {
                // Any failure pauses compaction for this ledger only, while appends continue.
                owner.MaintenancePaused = true;
                _log?.LogWarning("Beyond optional owner XP compaction paused; primary and interrupted evidence retained, durable event appends remain active: " + error.Message);
            }
        }
        if (_hostEvidence is { } host)
        {
            // Same quiet-interval renewal as the owner ledger.
            if (host.MaintenanceRevision != host.File.Revision) { host.MaintenanceRevision = host.File.Revision; host.QuietSince = now; }
            try
            {
                if (!host.MaintenancePaused && !host.File.IsCheckpointing && host.Dirty && now >= host.NextMaintenance &&
                    (now - host.QuietSince >= 0.5 || host.File.AppendedBytes >= 8388608L))
                {
                    // Unlike the owner, the host passes Reclaimable so that retired entries count
                    // toward starting a checkpoint.
                    if (ProphecyMaintenancePolicy.ShouldCheckpoint(host.File.AppendedRecordCount, host.File.AppendedBytes, host.Reclaimable))
                    { host.File.BeginCheckpoint(HostRecords(host)); host.NextMaintenance = now + 2d; }
                }
                if (host.File.IsCheckpointing)
                {
                    var compact = BeyondPerformance.Begin(PerformanceBucket.HostCompact);
                    // A finished host checkpoint also resets the retirement count it compacted.
                    try { if (host.File.StepCheckpoint(64, 0.5)) { host.Dirty = false; host.Reclaimable = 0; } }
                    finally { BeyondPerformance.End(PerformanceBucket.HostCompact, compact); }
                }
            }
            catch (Exception error)
            {
                // Pauses only host compaction, leaving the owner ledger's maintenance unaffected.
                host.MaintenancePaused = true;
                _log?.LogWarning("Beyond optional host XP compaction paused; primary and interrupted evidence retained, durable event appends remain active: " + error.Message);
            }
        }
    }

    /// <summary>
    /// Rejects a record whose kind differs from the expected one, then deserializes its JSON. A
    /// null result throws instead of returning null.
    /// </summary>
    static T Read<T>(ProphecyEvidence.Record r, string kind) where T : class
    {
        if (r.Kind != kind) throw new InvalidDataException("Missing prophecy evidence header.");
        return ProtocolJson.Read<T>(r.Json) ?? throw new InvalidDataException("Missing prophecy " + kind + " evidence.");
    }

    /// <summary>
    /// Keys use invariant-culture numbers so they are identical under any locale. Event "e" with
    /// source 7 gives "e/7", and observation key "e/7/3" appends character 3.
    /// </summary>
    static string SourceKey(string id, long source)
        => id + "/" + source.ToString(CultureInfo.InvariantCulture);
    static string ObservationKey(string id, long character, long source)
        => SourceKey(id, source) + "/" + character.ToString(CultureInfo.InvariantCulture);
    static string ObservationKey(ProphecyObservation o)
        => ObservationKey(o.EventId, o.Character, o.Source);
    /// <summary>
    /// Has the same "id/number" shape as SourceKey but is stored in a separate set (Issued), so the
    /// two never collide.
    /// </summary>
    static string IssueKey(string id, long character)
        => id + "/" + character.ToString(CultureInfo.InvariantCulture);

    static bool ValidEpochs(long[] characters, string[] epochs)
    {
        // A null array rejects the record, while an empty one is accepted as a proof without
        // per-character epochs.
        if (epochs is null) return false; // no host outcome is authorized without character identity
        if (epochs.Length == 0) return true; // legacy always-upgrade proof and its public XP events remain untouched
        // Otherwise there must be exactly one valid "N"-format GUID per character, in the same
        // order.
        return epochs.Length == characters.Length && epochs.All(epoch => Guid.TryParseExact(epoch, "N", out _));
    }

    /// <summary>
    /// Returns "" for an epoch-less record. The character must appear in the array, since an index
    /// of -1 would throw IndexOutOfRangeException.
    /// </summary>
    static string EpochFor(long[] characters, string[] epochs, long character)
        => epochs.Length == 0 ? "" : epochs[Array.IndexOf(characters, character)];

    /// <summary>
    /// All-or-nothing: if the runtime is missing or any character lacks an epoch, the method throws
    /// instead of returning a partial array.
    /// </summary>
    static string[] CaptureEpochs(long[] characters)
    {
        var epochs = new string[characters.Length];
        var runtime = BeyondPlugin.Instance?.Runtime;
        for (var i = 0; i < characters.Length; i++)
            if (runtime is null || !runtime.TryCharacterEpoch(characters[i], out epochs[i]))
                throw new InvalidOperationException("Wait for character progress before confirming prophecy rewards.");
        return epochs;
    }

    static void ValidateSource(ProphecySourceCompletion s)
    {
        // The event id must decode to the current world, the completion's World must match it and
        // Source must be nonzero.
        if (!DecodeEvent(s.EventId, out var world, out _, out _) || world != CurrentWorld || s.World != world || s.Source == 0)
            throw new InvalidDataException("Invalid prophecy source completion retained.");
    }

    static void ValidateObservation(ProphecyObservation o)
    {
        // Adds a run match, a nonzero character and a ValidXp amount to the source checks.
        if (!DecodeEvent(o.EventId, out var world, out var run, out _) || world != CurrentWorld ||
            o.World != world || o.Run != run || o.Character == 0 || o.Source == 0 || !ValidXp(o.ActualXp))
            throw new InvalidDataException("Invalid prophecy XP observation retained.");
    }

    /// <summary>
    /// The marker is appended once per ledger. The flag is set only after Append returns, so a
    /// failed append leaves it false and the next call retries.
    /// </summary>
    static void RequireEarlyRiftPolicy(HostLedger host)
    {
        if (host.EarlyRiftPolicy) return;
        host.File.Append("early-rift-v1", new EarlyRiftPolicyMarker());
        host.EarlyRiftPolicy = true; host.Dirty = true;
    }

    static void RequirePaidRiftPolicy(HostLedger host)
    {
        if (host.PaidRiftPolicy) return;
        host.File.Append("paid-rift-v1", ProphecyPaidRiftPolicyMarker.Create());
        host.PaidRiftPolicy = true; host.Dirty = true;
    }

    static void RequireHalfFavorPolicy(HostLedger host)
    {
        if (host.HalfFavorPolicy) return;
        host.File.Append("half-favor-v1", ProphecyHalfFavorPolicyMarker.Create());
        host.HalfFavorPolicy = true; host.Dirty = true;
    }

    /// <summary>
    /// Checks that a proof's Rift flags match the birth frozen for its event. Each flag needs its
    /// host policy marker plus a birth with the same run and actor.
    /// </summary>
    static void ValidateEarlyRiftProof(HostLedger host, ProphecyDeathProof proof)
    {
        if (Births.TryGetValue(proof.EventId, out var birth) && birth.EarlyRift != proof.EarlyRift)
            throw new InvalidDataException("Prophecy proof changed its frozen early Rift source.");
        if (proof.EarlyRift && (!host.EarlyRiftPolicy || birth is null || !birth.Rift || !birth.EarlyRift ||
            birth.Run != proof.Run || birth.Floor != proof.Floor ||
            birth.Id.UserID != proof.ActorUser || birth.Id.ID != proof.ActorId))
            throw new InvalidDataException("Early Rift Prophecy proof lacks its exact policy/birth authority.");
        // && binds tighter than ||, so this reads as (birth exists and PaidRift differs) or
        // (PaidRift and any authority check fails). A paid proof needs a non-early Rift birth.
        if (birth is not null && birth.PaidRift != proof.PaidRift || proof.PaidRift &&
            (!host.PaidRiftPolicy || birth is null || !birth.Rift || !birth.PaidRift || birth.EarlyRift ||
             birth.Run != proof.Run || birth.Id.UserID != proof.ActorUser || birth.Id.ID != proof.ActorId))
            throw new InvalidDataException("Paid Rift Prophecy proof lacks its exact frozen policy/birth authority.");
        // Halved Favor needs a birth that is not paid and where Rift equals EarlyRift, so it is
        // either outside a Rift or an early Rift, and its EarlyRift must equal the proof's.
        if (birth is not null && birth.HalfFavor != proof.HalfFavor || proof.HalfFavor &&
            (!host.HalfFavorPolicy || birth is null || !birth.HalfFavor || birth.PaidRift ||
             birth.Rift != birth.EarlyRift || birth.EarlyRift != proof.EarlyRift ||
             birth.Run != proof.Run || birth.Id.UserID != proof.ActorUser || birth.Id.ID != proof.ActorId))
            throw new InvalidDataException("Halved Favor proof lacks its exact frozen policy/birth authority.");
    }

    /// <summary>
    /// Floor must be 1–20 and tier 0–10, and a boss must be named. Early Rift fixes the floor to
    /// LootFloor(0) and the tier to 0. Paid needs tier above 0, and half favor needs tier 0 without
    /// paid. There may be up to 16 distinct nonzero characters, possibly none. Sources must number
    /// 1 to Window, be distinct and nonzero, and be paired one-to-one with SourceCharacters, whose
    /// entries may be 0.
    /// </summary>
    static void ValidateProof(ProphecyDeathProof p)
    {
        if (!DecodeEvent(p.EventId, out var world, out var run, out var id) || world != CurrentWorld || p.World != world || p.Run != run ||
            p.ActorUser != id.UserID || p.ActorId != id.ID || p.Floor is < 1 or > 20 || p.RewardTier is < 0 or > 10 ||
            (p.Boss && !p.Named) ||
            (p.EarlyRift && (p.Floor != RiftTierProfile.LootFloor(0) || p.RewardTier != 0)) ||
            (p.PaidRift && (p.EarlyRift || p.RewardTier == 0)) || (p.HalfFavor && (p.PaidRift || p.RewardTier != 0)) ||
             p.Characters is null || p.Characters.Length > 16 || p.Characters.Any(c => c == 0) ||
             p.Characters.Distinct().Count() != p.Characters.Length ||
             !ValidEpochs(p.Characters, p.CharacterEpochs) || p.Sources is null || p.SourceCharacters is null ||
             p.Sources.Length == 0 || p.Sources.Length > Window ||
             p.SourceCharacters.Length != p.Sources.Length ||
             p.Sources.Any(s => s == 0) || p.Sources.Distinct().Count() != p.Sources.Length)
            throw new InvalidDataException("Invalid exact prophecy death proof retained.");
    }

    static void ValidatePaidRiftCredit(HostLedger host, ProphecyCredit credit)
    {
        // A missing record passes a null proof to the match check rather than failing here.
        host.Proofs.TryGetValue(credit.EventId, out var record);
        if (!credit.MatchesPaidRiftProof(host.PaidRiftPolicy, record?.Proof, host.HalfFavorPolicy))
            throw new InvalidDataException("Favor authorization changed its exact frozen proof.");
    }

    static void ValidateClear(ClearFence c)
    {
        // A clear id must start with "clear:" and be at most 160 characters. Required lists at
        // most 128 distinct event ids, each decoding to the current world and this clear's run.
        if (string.IsNullOrEmpty(c.EventId) || c.EventId.Length > 160 ||
            !c.EventId.StartsWith("clear:", StringComparison.Ordinal) ||
            !Guid.TryParseExact(c.Run, "N", out _) || c.Floor is < 1 or > 20 ||
            c.Rank is < 0 or > 10 || c.Before < 0 || c.Characters is null || c.Characters.Length > 16 ||
            c.Characters.Any(id => id == 0) || c.Characters.Distinct().Count() != c.Characters.Length ||
            !ValidEpochs(c.Characters, c.CharacterEpochs) || c.Required is null || c.Required.Length > 128 ||
            c.Required.Any(id => !DecodeEvent(id, out var world, out var run, out _) || world != CurrentWorld || run != c.Run) ||
            c.Required.Distinct(StringComparer.Ordinal).Count() != c.Required.Length)
            throw new InvalidDataException("Invalid prophecy clear barrier retained.");
    }

    static void ValidateCredit(ProphecyCredit c)
    {
        // Accepts three credit shapes. Shrine and clear credits carry zero XP, no actor and the
        // matching id form. Any other credit must decode to its own world, run and actor with
        // positive XP. An XpPerFavor of 0 skips the conversion check, while paid Rift credits
        // require exactly 50. Epoch may be empty or an "N" GUID.
        if (c is null || string.IsNullOrEmpty(c.EventId) || c.EventId.Length > 160 ||
            string.IsNullOrEmpty(c.Stream) || c.Stream.Length > 80 || c.Sequence < 1 || c.Character == 0 ||
            c.World != CurrentWorld || !Guid.TryParseExact(c.Run, "N", out _) ||
            c.Floor is < 1 or > 20 || c.RewardTier is < 0 or > 10 ||
            !ValidXp(c.ActualXp) ||
            c.EarlyRift && (c.Floor != RiftTierProfile.LootFloor(0) || c.RewardTier != 0 ||
                c.Clear || c.Shrine) ||
            c.PaidRift && (c.EarlyRift || c.RewardTier == 0 || c.Clear || c.Shrine || c.XpPerFavor != 50) ||
            c.HalfFavor && (c.PaidRift || c.RewardTier != 0 || c.Clear || c.Shrine) ||
            c.XpPerFavor != 0 && !ProphecyFavorConversion.ValidForSource(
                c.XpPerFavor, c.Floor, c.RewardTier, c.EarlyRift, c.PaidRift, c.HalfFavor) ||
            c.Epoch is null || c.Epoch.Length != 0 && !Guid.TryParseExact(c.Epoch, "N", out _) ||
            c.Boss && !c.Named ||
            (c.Shrine
                ? c.Clear || c.ActualXp != 0 || c.Named || c.Boss || c.ActorUser != 0 ||
                    c.ActorId != ZDOID.None.ID || c.Floor == 0 || !ShrineEvent(c.EventId)
                : c.Clear
                    ? c.ActualXp != 0 || c.Named || c.Boss || c.ActorUser != 0 ||
                        c.ActorId != ZDOID.None.ID || !c.EventId.StartsWith("clear:", StringComparison.Ordinal)
                    : !DecodeEvent(c.EventId, out var world, out var run, out var id) ||
                        world != c.World || run != c.Run ||
            id.UserID != c.ActorUser || id.ID != c.ActorId || c.ActualXp <= 0))
            throw new InvalidDataException("Invalid prophecy stream credit retained.");
    }

    /// <summary>
    /// Returns _incomingBase only when this exact credit instance is held in Incoming at its
    /// sequence for the local character and stream, and the base is below that sequence. Otherwise
    /// it returns 0. For example, base 5 with held sequence 7 gives 5.
    /// </summary>
    internal static long AcceptedPrefix(ProphecyCredit credit)
    {
        var player = Player.m_localPlayer;
        return _ready && player != null && ZNet.instance != null && credit.World == CurrentWorld &&
            _protocolWorld == credit.World && credit.Character == player.GetPlayerID() &&
            credit.Stream == _incomingStream && _incomingBase >= 0 && _incomingBase < credit.Sequence &&
            Incoming.TryGetValue(credit.Sequence, out var held) && ReferenceEquals(held, credit)
                ? _incomingBase : 0;
    }

    /// <summary>
    /// Pending host proofs, clears or publications, or owner publications, take priority. Incoming
    /// credits or pending shrines come next, and otherwise the status is empty.
    /// </summary>
    static string ProtocolStatus
        => (_hostEvidence?.Pending.Count ?? 0) > 0 || (_hostEvidence?.PendingClears.Count ?? 0) > 0 ||
            (_hostEvidence?.PendingPublications.Count ?? 0) > 0 || (_ownerEvidence?.Publications.Count ?? 0) > 0
                ? "Waiting for combat XP confirmation."
                : Incoming.Count > 0 || (_hostEvidence?.PendingShrines.Count ?? 0) > 0
                    ? "Saving prophecy progress." : "";

    /// <summary>
    /// The local peer always succeeds, with character 0 when no player exists. A remote peer must
    /// be ready, but still succeeds with 0 if its character ZDO is not found.
    /// </summary>
    static bool Peer(long peer, out long character)
    {
        character = 0;
        if (peer == global::ZNet.GetUID())
        {
            character = Player.m_localPlayer == null ? 0 : Player.m_localPlayer.GetPlayerID();
            return true;
        }
        var candidate = global::ZNet.instance.GetPeer(peer);
        if (candidate is null || !candidate.IsReady()) return false;
        var player = ZDOMan.instance?.GetZDO(candidate.m_characterID);
        character = player?.GetLong(ZDOVars.s_playerID, 0L) ?? 0;
        return true;
    }

    /// <summary>
    /// Yields the local uid first, then only ready remote peers.
    /// </summary>
    static IEnumerable<long> Peers()
    {
        yield return global::ZNet.GetUID();
        foreach (var other in global::ZNet.instance.GetPeers())
            if (other.IsReady()) yield return other.m_uid;
    }

    /// <summary>
    /// Is the local uid on a server, the server peer's uid on a client, or 0 when there is no
    /// server peer.
    /// </summary>
    static long Server => global::ZNet.instance.IsServer()
        ? global::ZNet.GetUID()
        : global::ZNet.instance.GetServerPeer()?.m_uid ?? 0L;

    /// <summary>
    /// Returns null without a player, a player id or a world. The ledger is kept while world and
    /// character match, and otherwise the old one is disposed before a new one replaces it.
    /// </summary>
    static OwnerLedger Owner()
    {
        var player = Player.m_localPlayer;
        if (player == null || player.GetPlayerID() == 0 || CurrentWorld == 0) return null;
        if (_ownerEvidence?.Identity.World == CurrentWorld && _ownerEvidence.Identity.Character == player.GetPlayerID())
            return _ownerEvidence;
        _ownerEvidence?.Dispose();
        return _ownerEvidence = new OwnerLedger(CurrentWorld, player.GetPlayerID());
    }

    static HostLedger Host()
    {
        // Created once from the CurrentWorld at first use, then returned unchanged.
        _hostEvidence ??= new HostLedger(CurrentWorld);
        return _hostEvidence;
    }

    /// <summary>
    /// Records the local character's XP for one event and source, publishing it instead of
    /// inserting it directly.
    /// </summary>
    static void StoreObservation(string id, string run, long source, double amount)
    {
        if (Owner() is not { } owner) return;
        var o = new ProphecyObservation { EventId = id, Run = run, World = CurrentWorld,
            Character = owner.Identity.Character, Source = source, ActualXp = amount };
        ValidateObservation(o);
        var key = ObservationKey(o);
        if (owner.Observations.TryGetValue(key, out var existing))
        {
            // A zero amount never conflicts with an already-stored observation.
            if (amount == 0) return;
            if (existing.ActualXp != amount)
                throw new InvalidDataException("Conflicting native XP observations retained without choosing an amount.");
            return;
        }
        // Capacity is checked only for new keys, so repeats of stored observations still succeed
        // at the limit.
        if (owner.Observations.Count >= 32768)
            throw new InvalidDataException("Native prophecy observation capacity reached; original evidence retained.");
        PublishOwner(owner, new ProphecyPublication { Kind = "observed", Observation = o }, true);
    }

    static void StoreSource(ProphecySourceCompletion completion)
    {
        if (Owner() is not { } owner) return;
        ValidateSource(completion);
        var key = SourceKey(completion.EventId, completion.Source);
        if (owner.Sources.TryGetValue(key, out var existing))
        {
            // A repeat with both flags false is ignored. Any other repeat must carry the same
            // flags as the stored completion.
            if (!completion.LocalDone && !completion.Broadcast) return;
            if (existing.LocalDone != completion.LocalDone || existing.Broadcast != completion.Broadcast)
                throw new InvalidDataException("Conflicting native XP source completion retained.");
            return;
        }
        if (owner.Sources.Count >= 32768)
            throw new InvalidDataException("Prophecy source manifest capacity reached; evidence retained.");
        PublishOwner(owner, new ProphecyPublication { Kind = "manifest", Completion = completion }, true);
    }

    /// <summary>
    /// Builds an unsaved proof from the frozen birth. Peers are sorted and characters are
    /// deduplicated and sorted, so {5,3,5} becomes {3,5}. PaidRift and HalfFavor are copied from
    /// the birth, and CaptureEpochs may throw before any proof exists.
    /// </summary>
    static ProphecyDeathProof NewProof(string run, ZDOID id, int floor, int tier, bool named, bool boss, long[] characters, bool earlyRift = false)
    {
        var eventId = EventId(CurrentWorld, run, id);
        Births.TryGetValue(eventId, out var birth);
        if (earlyRift && (birth is null || !birth.Rift || !birth.EarlyRift || birth.Run != run || birth.Id != id))
            throw new InvalidDataException("Early Rift Prophecy proof lacks its exact frozen Rift birth.");
        var peers = Peers().OrderBy(static p => p).ToArray();
        var party = characters.Distinct().OrderBy(static c => c).ToArray();
        return new ProphecyDeathProof { EventId = eventId, Run = run, World = CurrentWorld,
            ActorUser = id.UserID, ActorId = id.ID, Floor = floor, RewardTier = tier, Named = named, Boss = boss, EarlyRift = earlyRift, PaidRift = birth?.PaidRift == true, HalfFavor = birth?.HalfFavor == true,
            Characters = party, CharacterEpochs = CaptureEpochs(party), Sources = peers,
            SourceCharacters = peers.Select(p => Peer(p, out var c) ? c : 0).ToArray() };
    }

    static void ConfirmDeath(ProphecyDeathProof proof)
    {
        ValidateProof(proof);
        var host = Host();
        // Also makes repeated confirmation idempotent.
        if (host.Proofs.ContainsKey(proof.EventId)) return; // exact retry cannot replace recorded XP
        // Deaths without a known birth or outside an active run are dropped silently rather than
        // rejected.
        if (!Births.ContainsKey(proof.EventId) || !ActiveRun(proof.Run)) return;
        ValidateEarlyRiftProof(host, proof);
        if (host.Proofs.Count >= 32768 || host.Pending.Count >= 1024)
            throw new InvalidDataException("Prophecy death evidence capacity reached; originals retained.");
        // NextProof is post-incremented below, so int.MaxValue would overflow the order.
        if (host.NextProof == int.MaxValue) throw new InvalidDataException("Prophecy proof order reached its bound; pending evidence retained.");
        // The file append comes first, so a failing append leaves the in-memory ledger unchanged.
        host.File.Append("death", proof);
        var record = new HostProof { Proof = proof, Order = host.NextProof++ };
        host.Proofs.Add(proof.EventId, record); host.ProofOrder.Add(record); host.Dirty = true;
        // A proof with an empty party is kept but never queued for pending work.
        if (proof.Characters.Length > 0) host.Pending.Enqueue(record);
    }

    static void DrainNumberedDeaths(string run)
    {
        // The count is read before the loop, so each queue is rotated exactly once. Matching items
        // are handled, and the rest are re-enqueued in their original order without being
        // revisited.
        var count = NativeDeaths.Count;
        for (var index = 0; index < count; index++)
        {
            var packet = NativeDeaths.Dequeue();
            if (packet.Run == run) AcceptNumberedDeath(global::ZNet.GetUID(), packet);
            else NativeDeaths.Enqueue(packet);
        }
        count = Inbox.Count;
        for (var index = 0; index < count; index++)
        {
            var item = Inbox.Dequeue();
            // ownerhello messages are dispatched regardless of run, while deaths and death
            // publications must belong to this run and world.
            if (item.Item2.World == CurrentWorld &&
                (item.Item2.Kind == "ownerhello" ||
                item.Item2.Kind == "death" && item.Item2.Run == run ||
                item.Item2.Kind == "publish" && item.Item2.Publication?.Kind == "death" && item.Item2.Publication.Death?.Run == run))
                Dispatch(item.Item1, item.Item2);
            else
                Inbox.Enqueue(item);
        }
        // Drains the host's published deaths for the same run once both queues have been rotated.
        DrainPublishedNumberedDeaths(Host(), run);
    }
}
