/*
 * Records creature deaths and terminal actors as evidence for Prophecy XP, confirms rift deaths
 * and clears on the server, and manages each character's owner journal. The journal is checked
 * against its generation evidence and rotated to a fresh epoch after a native dismissal, legacy
 * data or a rebase. Owner and host ledgers are compacted by rewriting them as checkpoint record
 * streams. Any caught exception goes through Fault, which clears _ready, so Tick and every guarded
 * entry point then return without doing work. RetireCompleted scans small windows of proofs,
 * clears and shrines on each call, then journals one retirement batch and applies it.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Beyond.Core;
using Beyond.Plugin.Runtime;
using Beyond.Plugin.World;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Beyond.Plugin.Integration;

internal static partial class ProphecyXpBridge
{
    /// <summary>
    /// As a Harmony prefix this receives the dying Character as __instance. A death is queued only
    /// when all of these hold: the creature is not a player, its health is at or below zero, and
    /// this peer owns its valid ZDO. The ZDO must also not be rift-owned, must not have s_cheated
    /// equal to 2, and must have a stored birth key equal to the event id rebuilt from world, run
    /// and ZDO id.
    /// </summary>
    private static void NativeDeathPrefix(Character __instance)
    {
        if (!_ready || __instance == null || __instance.IsPlayer() || __instance.GetHealth() > 0F) return;
        try
        {
            var view = __instance.GetComponent<ZNetView>();
            // Returning for peers that don't own the ZDO keeps them from queuing the same death.
            if (view == null || !view.IsValid() || !view.IsOwner()) return;
            var zdo = view.GetZDO();
            if (RiftCreatures.Owned(zdo) || zdo.GetInt(ZDOVars.s_cheated, 0) == 2) return;
            var run = zdo.GetString("mellarel.beyond.run");
            var id = EventId(CurrentWorld, run, zdo.m_uid);
            // A birth key that differs from the recomputed id means the creature was not
            // registered under this world and run, so no death is queued for it.
            if (zdo.GetString(BirthKey) != id) return;
            QueueNumberedDeath(new()
            {
                Kind = "death", World = CurrentWorld, EventId = id, Run = run,
                ActorUser = zdo.m_uid.UserID, ActorId = zdo.m_uid.ID, Prefab = zdo.GetPrefab(),
            });
        }
        catch (Exception error) { Fault(error); }
    }

    /// <summary>
    /// Sets __state to tell the postfix whether to record __0. It is false when the bridge is not
    /// ready, no world is set, or the actor is already recorded. It is true at once when the ZDO is
    /// missing or the actor was explicitly requested. Otherwise the run must parse as an "N" Guid,
    /// the ZDO must be a managed creature, and its birth key must match.
    /// </summary>
    private static void NativeTerminalPrefix(ZDOID __0, out bool __state)
    {
        __state = false;
        if (!_ready || CurrentWorld == 0 || TerminalActors.Contains(__0)) return;
        var zdo = ZDOMan.instance?.GetZDO(__0);
        if (zdo == null || RequestedTerminalActors.Contains(__0)) { __state = true; return; }
        var run = zdo.GetString("mellarel.beyond.run");
        __state = Guid.TryParseExact(run, "N", out _) && PovAdapter.IsManagedCreature(zdo)
                  && zdo.GetString(BirthKey) == EventId(CurrentWorld, run, __0);
    }

    private static void NativeTerminalPostfix(ZDOID __0, bool __state)
    {
        // The guards are checked again because a Fault or a world change can happen between the
        // prefix and the postfix.
        if (!__state || !_ready || CurrentWorld == 0 || TerminalActors.Contains(__0)) return;
        // The set is capped at 65536 ids. At that size the bridge faults instead of dropping the
        // actor silently.
        if (TerminalActors.Count >= 65536)
            Fault(new InvalidOperationException("Native terminal-proof capacity reached; no negative source proof was guessed."));
        else TerminalActors.Add(__0);
    }

    /// <summary>
    /// Runs on the server only. The loot floor comes from the rank, only the survivors' character
    /// ids are kept (positions are dropped), and the final flag is true only for rank 0.
    /// </summary>
    internal static void ConfirmRiftDeath(string run, ZDOID id, int rank, bool named, bool boss,
        IReadOnlyList<(long Character, Vector3 Position)> survivors)
    {
        if (!_ready || ZNet.instance?.IsServer() != true) return;
        try
        {
            ConfirmDeath(NewProof(run, id, RiftTierProgression.LootFloor(rank),
                rank, named, boss, survivors.Select(p => p.Character).ToArray(), rank == 0));
        }
        catch (Exception error) { Fault(error); }
    }

    /// <summary>
    /// Runs on the server only. Floors outside 1–20 are ignored without a fault. Characters are
    /// deduplicated and sorted, so {7, 3, 7} becomes [3, 7], giving the same order whatever the
    /// input order.
    /// </summary>
    internal static void ConfirmClear(string eventId, string run, int floor, int rank, IEnumerable<long> characters)
    {
        if (!_ready || ZNet.instance?.IsServer() != true || floor is < 1 or > 20) return;
        try { QueueClear(eventId, run, floor, rank, characters.Distinct().OrderBy(c => c).ToArray()); }
        catch (Exception error) { Fault(error); }
    }

    /// <summary>
    /// Switches the whole bridge off and keeps the reason in _unavailable. Nothing here resets
    /// _ready again.
    /// </summary>
    private static void Fault(Exception error)
    {
        _ready = false;
        _unavailable = "Prophecy evidence needs recovery: " + error.Message;
        _log?.LogWarning($"{_unavailable} Native XP, items and existing Beyond gameplay are unchanged.");
    }

    internal static void Tick()
    {
        if (!_ready) return;
        try { ProtocolTick(); } catch (Exception error) { Fault(error); }
    }

    /// <summary>
    /// _ready is cleared before unpatching, so any hook that still runs returns at its first guard.
    /// </summary>
    internal static void Dispose()
    {
        _ready = false;
        _patches?.UnpatchSelf();
        _patches = null;
        ProtocolDispose();
        Births.Clear(); _source = null; _receiving = null; _capture = null; _accept = null;
    }

    /// <summary>
    /// Returns the prepared floor only for the exact Player object given to PrepareQueueDismissal.
    /// Any other player gets 0.
    /// </summary>
    internal static long QueueDismissalFloor(Player player) =>
        player == _preparedDismissalOwner ? _preparedDismissalFloor : 0;

    /// <summary>
    /// The world id is formatted with the invariant culture, so world -42 gives
    /// "prophecy-xp--42.v1.jsonl". PrepareQueueDismissal parses this name back.
    /// </summary>
    private static string OwnerPath(long world, long character) =>
        Path.Combine(BeyondDataPaths.Character(character), $"prophecy-xp-{world.ToString(CultureInfo.InvariantCulture)}.v1.jsonl");

    /// <summary>
    /// Only the local player's save can be read. For any other character id, or when there is no
    /// local player, the result is 0.
    /// </summary>
    private static long NativeDismissal(long character) =>
        Player.m_localPlayer is var player && player != null && player.GetPlayerID() == character
            ? CharacterSave.Get(player).dismissedBefore : 0;

    /// <summary>
    /// First checks the identity: generation and both floors must not be negative, AbandonBefore
    /// must not exceed DismissedBefore, and a non-zero generation needs its metadata file. Then at
    /// most one rotation runs. A newer native dismissal discards everything. Otherwise legacy
    /// publications cause a rebase that keeps them. Otherwise a fresh journal with a native
    /// dismissal sets the abandon floor to it and rebases.
    /// </summary>
    private static void InitializeOwnerGeneration(OwnerLedger owner, bool fresh = false)
    {
        var path = OwnerPath(owner.Identity.World, owner.Identity.Character);
        if (owner.Identity.Generation < 0 || owner.Identity.DismissedBefore < 0 ||
            owner.Identity.AbandonBefore < 0 || owner.Identity.AbandonBefore > owner.Identity.DismissedBefore ||
            (owner.Identity.Generation != 0 && !File.Exists(ProphecyGenerationEvidence.MetadataPath(path))))
            throw new InvalidDataException("Prophecy owner generation authority is missing or invalid; originals retained.");
        var native = NativeDismissal(owner.Identity.Character);
        var state = ProphecyGenerationEvidence.Read(path, owner.Identity.World, owner.Identity.Character,
            owner.Identity.Epoch, native);
        // Because && binds tighter than ||, DismissedBefore is compared only once the generation
        // is above 0.
        if (owner.Identity.Generation != state.Generation ||
            owner.Identity.Generation > 0 && owner.Identity.DismissedBefore != state.DismissedBefore)
            throw new InvalidDataException("Prophecy owner journal disagrees with its generation evidence.");
        owner.Identity.DismissedBefore = state.DismissedBefore;
        // For example, a native save value of 12 against evidence of 10 triggers a "dismissal"
        // rotation that discards all publications.
        if (native > state.DismissedBefore) RotateOwner(owner, "dismissal", discardAll: true);
        else if (owner.LegacyLast > 0) RotateOwner(owner, "legacy", false);
        else if (fresh && native > 0)
        {
            owner.Identity.AbandonBefore = native;
            RotateOwner(owner, "rebase", false);
        }
        ScheduleArchiveRetention(owner.Identity);
    }

    /// <summary>
    /// Yields the header, a checkpoint whose Last equals the publication count, then every
    /// publication. That is publications.Length + 2 records, the count RotateOwner checks.
    /// </summary>
    private static IEnumerable<ProphecyEvidence.Record> GenerationTarget(Header identity, ProphecyPublication[] publications)
    {
        yield return ProphecyEvidence.Entry("header", identity);
        yield return ProphecyEvidence.Entry("owner-v3", new OwnerCheckpoint { Last = publications.Length });
        foreach (var publication in publications)
            yield return ProphecyEvidence.Entry("publication", publication);
    }

    /// <summary>
    /// The new generation is max(current, generationFloor) + 1, so current 3 with floor 5 gives 6.
    /// Each rotation gets a new epoch Guid, and publications are rebased from the old epoch to it.
    /// When discarding all, AbandonBefore moves up to the dismissal value.
    /// </summary>
    private static void RotateOwner(OwnerLedger owner, string reason, bool discardAll, long generationFloor = 0)
    {
        var path = OwnerPath(owner.Identity.World, owner.Identity.Character);
        var dismissed = NativeDismissal(owner.Identity.Character);
        var current = ProphecyGenerationEvidence.Read(path, owner.Identity.World, owner.Identity.Character,
            owner.Identity.Epoch, dismissed);
        var epoch = Guid.NewGuid().ToString("N");
        var publications = ProphecyPublicationPartition.Rebase(owner.Publications.Values, owner.Identity.Epoch, epoch,
            owner.LegacyLast, discardAll);
        var header = new Header
        {
            Schema = 2, World = owner.Identity.World, Character = owner.Identity.Character, Epoch = epoch,
            Generation = Math.Max(current.Generation, generationFloor) + 1, DismissedBefore = dismissed,
            AbandonBefore = discardAll ? dismissed : owner.Identity.AbandonBefore,
        };
        var directory = BeyondDataPaths.Character(header.Character);
        var staging = Path.Combine(directory, "xp-target-" + Guid.NewGuid().ToString("N"));
        byte[] target;
        // The target is written to a staging file, reopened and record-counted, then read as
        // bytes. The finally block deletes the staging file and its ".previous" sibling whether or
        // not the check passed.
        try
        {
            using (var prepared = new ProphecyEvidence(staging, false))
                prepared.Checkpoint(GenerationTarget(header, publications));
            using (var reopened = new ProphecyEvidence(staging, false))
                if (reopened.Records.Count != publications.Length + 2) throw new InvalidDataException("Incomplete Prophecy generation target.");
            target = File.ReadAllBytes(staging);
        }
        finally
        {
            if (File.Exists(staging)) File.Delete(staging);
            if (File.Exists(staging + ".previous")) File.Delete(staging + ".previous");
        }
        // The live journal is disposed only after the target bytes have been checked. Rotate then
        // gets both epochs and the prepared content.
        owner.File.Dispose();
        var state = ProphecyGenerationEvidence.Rotate(path, header.World, header.Character,
            owner.Identity.Epoch, epoch, reason, owner.LegacyLast, target, dismissed, generationFloor);
        owner.File = new ProphecyEvidence(path);
        // The reopened file's loaded records are cleared, and the ledger below is rebuilt from the
        // rebased publications instead.
        owner.File.Records.Clear();
        owner.Identity.Epoch = epoch;
        owner.Identity.Generation = state.Generation;
        owner.Identity.DismissedBefore = state.DismissedBefore;
        owner.Identity.AbandonBefore = header.AbandonBefore;
        // Counters restart: Ack and LegacyLast are 0, and Last equals the number of carried
        // publications. Every index is cleared and then refilled by IndexOwner.
        owner.Ack = owner.LegacyLast = 0; owner.Last = publications.Length; owner.Publications.Clear();
        owner.Observations.Clear(); owner.Sources.Clear(); owner.Deaths.Clear();
        owner.Joined.Clear(); owner.DeathJoined.Clear();
        foreach (var publication in publications)
        {
            owner.Publications.Add(publication.Sequence, publication);
            IndexOwner(owner, publication);
        }
        // The rotated file already holds this header and these publications, so the ledger starts
        // out clean.
        owner.Dirty = false;
        ScheduleArchiveRetention(owner.Identity);
        _log?.LogInfo("Beyond Prophecy queue generation " + state.Generation.ToString(CultureInfo.InvariantCulture) +
            $" ready ({reason}); fresh submissions retained={publications.Length}. Previous evidence is inactive; " +
            "no historical Favor was inferred or replayed.");
    }

    /// <summary>
    /// Accepts only the local player. The floor starts at the save's dismissedBefore and rises to
    /// the highest DismissedBefore found in any of this character's journals. The open owner
    /// evidence is disposed first, so none of these files is held open.
    /// </summary>
    internal static void PrepareQueueDismissal(Player player)
    {
        if (player != Player.m_localPlayer)
            throw new InvalidOperationException("Invalid Prophecy dismissal owner.");
        var character = player.GetPlayerID();
        var native = CharacterSave.Get(player).dismissedBefore;
        _preparedDismissalOwner = player;
        _preparedDismissalFloor = native;
        _ownerEvidence?.Dispose(); _ownerEvidence = null;
        var directory = BeyondDataPaths.Character(character);
        if (!Directory.Exists(directory)) return;
        const string prefix = "prophecy-xp-", suffix = ".v1.jsonl";
        foreach (var path in Directory.EnumerateFiles(directory, prefix + "*" + suffix, SearchOption.TopDirectoryOnly))
        {
            var fileName = Path.GetFileName(path);
            var token = fileName.Substring(prefix.Length, fileName.Length - prefix.Length - suffix.Length);
            // The world token must round-trip exactly. "007" parses to 7, but "7" is not "007", so
            // it throws. Zero is rejected as well.
            if (!long.TryParse(token, NumberStyles.Integer, CultureInfo.InvariantCulture, out var world) || world == 0 ||
                token != world.ToString(CultureInfo.InvariantCulture))
                throw new InvalidDataException("Unknown Prophecy owner journal; original retained.");
            // Recovery runs before the header is read, so the generation authority is settled
            // first.
            var generation = ProphecyGenerationEvidence.Recover(path, world, character);
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var reader = new StreamReader(stream))
            {
                // Reads only the first line, one char at a time, and throws past 16384 chars, so a
                // journal with no newline is never loaded whole.
                var line = new System.Text.StringBuilder(512); int next;
                while ((next = reader.Read()) >= 0 && next != '\n')
                {
                    if (line.Length >= 16384)
                        throw new InvalidDataException("Prophecy owner header exceeds its recovery bound.");
                    line.Append((char)next);
                }
                var text = line.ToString();
                if (text.Length == 0) throw new InvalidDataException("Empty Prophecy owner journal.");
                var header = Read<Header>(ProtocolJson.Read<ProphecyEvidence.Record>(text) ?? throw new InvalidDataException("Invalid Prophecy owner header."), "header");
                if (header.World != world || header.Character != character ||
                    header.Schema is not (1 or 2) || header.Generation < 0 ||
                    header.Generation != 0 && !File.Exists(ProphecyGenerationEvidence.MetadataPath(path)))
                    throw new InvalidDataException("Prophecy dismissal journal identity is unsupported; original retained.");
                var epoch = header.Epoch;
                // A schema-1 journal must have an empty epoch, generation 0 and no recovered
                // generation above 0. Its epoch is taken from the recovered stream, or a new Guid
                // when there is none.
                if (header.Schema == 1)
                {
                    if (header.Epoch != "" || header.Generation != 0 || generation is { Generation: > 0 })
                        throw new InvalidDataException("Invalid legacy Prophecy dismissal baseline.");
                    epoch = generation?.Stream ?? Guid.NewGuid().ToString("N");
                }
                // For example, a save value of 5 and a recovered value of 9 read the evidence with
                // floor 9.
                var dismissedBefore = Math.Max(native, generation?.DismissedBefore ?? 0);
                var state = ProphecyGenerationEvidence.Read(path, world, character, epoch, dismissedBefore);
                if (state.Generation != header.Generation ||
                    header.Generation > 0 && state.DismissedBefore != header.DismissedBefore)
                    throw new InvalidDataException("Prophecy dismissal journal disagrees with retained generation authority.");
                // Keeps the maximum across all journals, never lowering the floor.
                _preparedDismissalFloor = Math.Max(_preparedDismissalFloor, state.DismissedBefore);
            }
        }
    }

    private static void FlushProtocolEvidence()
    {
        _ownerEvidence?.File.FlushPending(); _hostEvidence?.File.FlushPending();
    }

    private static IEnumerable<ProphecyEvidence.Record> OwnerRecords(OwnerLedger owner)
    {
        yield return ProphecyEvidence.Entry("header", owner.Identity);
        // Generation-0 journals keep the "owner-v2" checkpoint kind, and rotated ones use
        // "owner-v3".
        yield return ProphecyEvidence.Entry(owner.Identity.Generation > 0 ? "owner-v3" : "owner-v2",
            new OwnerCheckpoint { Ack = owner.Ack, Last = owner.Last, LegacyLast = owner.LegacyLast });
        foreach (var publication in owner.Publications.Values)
            yield return ProphecyEvidence.Entry("publication", publication);
    }

    /// <summary>
    /// The order is: header, host checkpoint, only the markers whose flags are set, births, proofs,
    /// sources, observations, clears, shrines, each stream followed by its pending credits, issued
    /// markers, then each publisher followed by its pending publications.
    /// </summary>
    private static IEnumerable<ProphecyEvidence.Record> HostRecords(HostLedger host)
    {
        yield return ProphecyEvidence.Entry("header", host.Identity);
        yield return ProphecyEvidence.Entry("host-v2", new HostCheckpoint { NextProof = host.NextProof });
        if (host.RateV2) yield return ProphecyEvidence.Entry("rate-v2", new RateMarker());
        if (host.RateV3) yield return ProphecyEvidence.Entry("rate-v3", new EarlyRateMarker());
        if (host.RateV4) yield return ProphecyEvidence.Entry("rate-v4", new TenfoldRateMarker());
        if (host.RateV5) yield return ProphecyEvidence.Entry("rate-v5", new EndgameRateMarker());
        if (host.RateV6) yield return ProphecyEvidence.Entry("rate-v6", new NormalizedRateMarker());
        if (host.PaidRiftPolicy) yield return ProphecyEvidence.Entry("paid-rift-v1", ProphecyPaidRiftPolicyMarker.Create());
        if (host.HalfFavorPolicy) yield return ProphecyEvidence.Entry("half-favor-v1", ProphecyHalfFavorPolicyMarker.Create());
        if (host.EarlyRiftPolicy) yield return ProphecyEvidence.Entry("early-rift-v1", new EarlyRiftPolicyMarker());
        foreach (var birth in Births.Values)
            yield return ProphecyEvidence.Entry("birth-v2", new BirthCheckpoint
            { Event = birth.Event, Run = birth.Run, User = birth.Id.UserID, Id = birth.Id.ID,
              Authority = birth.Authority, Prefab = birth.Prefab, Floor = birth.Floor,
              Named = birth.Named, Rift = birth.Rift, EarlyRift = birth.EarlyRift, PaidRift = birth.PaidRift, HalfFavor = birth.HalfFavor });
        foreach (var proof in host.ProofOrder)
            yield return ProphecyEvidence.Entry("proof-v2", new ProofCheckpoint
            { Proof = proof.Proof, Order = proof.Order, Finished = proof.Finished.ToArray(), Legacy = proof.Legacy,
              ClearSatisfied = proof.ClearSatisfied });
        foreach (var source in host.Sources.Values) yield return ProphecyEvidence.Entry("source", source);
        foreach (var observed in host.Observations.Values) yield return ProphecyEvidence.Entry("observed", observed);
        foreach (var clear in host.Clears) yield return ProphecyEvidence.Entry("clear", clear);
        foreach (var shrine in host.Shrines.Values)
            yield return ProphecyEvidence.Entry(ProphecyShrineOrder.RecordKind(shrine.Before), shrine);
        foreach (var stream in host.Streams)
        {
            yield return ProphecyEvidence.Entry("stream-v2", new CreditCheckpoint
            { Character = stream.Key, Stream = stream.Value.Id, Ack = stream.Value.Ack, Last = stream.Value.Last });
            foreach (var credit in stream.Value.Credits)
                yield return ProphecyEvidence.Entry("pending-credit", credit);
        }
        // Issued markers are written only for events a live proof, clear or shrine still refers
        // to. Issued keys for retired events are not written again.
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
            foreach (var publication in publisher.Value.Pending.Values)
                yield return ProphecyEvidence.Entry("publication", publication);
        }
    }

    /// <summary>
    /// Any checkpoint in progress is cancelled before the file is rewritten from the current
    /// in-memory state.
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
        // After a full rewrite, nothing is left to reclaim.
        host.Reclaimable = 0;
    }

    private static bool HasUnacknowledged(HostLedger host, string id)
        => host.PendingCreditsByEvent.ContainsKey(id);

    /// <summary>
    /// Keeps a running total per event id. A total of zero removes the key, which lets
    /// HasUnacknowledged be a plain key lookup; for example +2, -1, -1 ends with the key removed. A
    /// negative total throws before anything is stored.
    /// </summary>
    private static void TrackPendingCredit(HostLedger host, string id, int change)
    {
        host.PendingCreditsByEvent.TryGetValue(id, out var total);
        total += change;
        if (total < 0) throw new InvalidDataException("Prophecy pending credit index disagrees with its stream.");
        if (total == 0) host.PendingCreditsByEvent.Remove(id);
        else host.PendingCreditsByEvent[id] = total;
    }

    /// <summary>
    /// A proof still needed by a shrine never retires. "partition" means named, reward tier 0 and
    /// not an early rift. "cleared" holds when already satisfied, or when every participant is
    /// recorded, no credits are pending, partition holds, and some clear for the same run has every
    /// character issued.
    /// </summary>
    private static bool CanRetire(HostLedger host, HostProof proof)
    {
        if (ShrineNeedsProof(host, proof)) return false;
        var participants = proof.Proof.Characters.Length;
        var recorded = proof.Finished.Count;
        var hasUnacknowledged = HasUnacknowledged(host, proof.Proof.EventId);
        var partition = proof.Proof.Named && proof.Proof.RewardTier == 0 && !proof.Proof.EarlyRift;
        var cleared = proof.ClearSatisfied || participants == recorded && !hasUnacknowledged && partition &&
            host.Clears.Any(clear => clear.Run == proof.Proof.Run &&
            clear.Characters.All(c => host.Issued.Contains(IssueKey(clear.EventId, c))));
        return ProphecyRetirementPolicy.CanRetire(participants, recorded, hasUnacknowledged, partition, cleared);
    }

    /// <summary>
    /// Proofs are scanned round-robin, at most Window per call, with up to 16 retired. Clears are
    /// scanned up to 8, with up to 4 retired, and only once no proof for their run remains in
    /// ProofOrder. Shrines not ready are queued again. A call that finds nothing appends nothing.
    /// </summary>
    private static void RetireCompleted(HostLedger host)
    {
        List<string>? retired = null;
        var proofs = Math.Min(Window, host.ProofOrder.Count);
        for (var i = 0; i < proofs; i++)
        {
            // Wraps the cursor back to the start when the list has shrunk or the end is reached.
            if (host.RetirementCursor >= host.ProofOrder.Count) host.RetirementCursor = 0;
            var proof = host.ProofOrder[host.RetirementCursor++];
            // After 16 are collected, CanRetire is no longer evaluated, but the cursor still moves
            // forward.
            if ((retired?.Count ?? 0) < 16 && CanRetire(host, proof)) (retired ??= new(16)).Add(proof.Proof.EventId);
        }
        List<string>? retiredClears = null;
        var clears = Math.Min(8, host.Clears.Count);
        for (var i = 0; i < clears; i++)
        {
            if (host.ClearRetirementCursor >= host.Clears.Count) host.ClearRetirementCursor = 0;
            var clear = host.Clears[host.ClearRetirementCursor++];
            if (retiredClears?.Count == 4) break;
            if (clear.Characters.All(c => host.Issued.Contains(IssueKey(clear.EventId, c))) &&
                !HasUnacknowledged(host, clear.EventId) && !host.ProofOrder.Any(p => p.Proof.Run == clear.Run))
                (retiredClears ??= new(4)).Add(clear.EventId);
        }
        List<string>? retiredShrines = null;
        var shrines = Math.Min(8, host.ShrineRetirement.Count);
        for (var i = 0; i < shrines; i++)
        {
            if (retiredShrines?.Count == 4) break;
            var key = host.ShrineRetirement.Dequeue();
            // Keys whose shrine no longer exists are dropped from the queue.
            if (!host.Shrines.TryGetValue(key, out var shrine)) continue;
            if (!shrine.JournalPending && host.Issued.Contains(IssueKey(shrine.EventId, shrine.Character)) &&
                !HasUnacknowledged(host, shrine.EventId)) (retiredShrines ??= new(4)).Add(shrine.EventId);
            else host.ShrineRetirement.Enqueue(key);
        }
        if (retired == null && retiredClears == null && retiredShrines == null) return;
        var batch = new RetirementBatch
        {
            Proofs = retired?.ToArray() ?? Array.Empty<string>(),
            Clears = retiredClears?.ToArray() ?? Array.Empty<string>(),
            Shrines = retiredShrines?.ToArray() ?? Array.Empty<string>(),
        };
        // The batch is appended to the journal before it is applied in memory.
        host.File.Append("retired-batch", batch);
        ApplyRetirement(host, batch);
    }
}
