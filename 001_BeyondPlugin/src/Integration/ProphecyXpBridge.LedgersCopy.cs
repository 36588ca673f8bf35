/*
 * Rebuilds in-memory prophecy XP state by replaying append-only evidence records, and throws
 * InvalidDataException on any record that contradicts what was already replayed rather than
 * skipping it. OwnerLedger's constructor opens or creates one owner's file. A new file gets a
 * header; otherwise it checks the header, replays each record into its maps, and checks that
 * pending publications form an unbroken run from Ack to Last. HostLedger.Replay handles one host
 * record at a time, and order matters: policy and rate markers, proofs, clears and shrines must
 * come before the credits that are checked against them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using Beyond.Core;
using Beyond.Plugin.Runtime;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Beyond.Plugin.Integration;

internal static partial class ProphecyXpBridge
{
    /// <summary>
    /// Binding for a shrine credit: replaying a credit requires every field here except
    /// JournalPending to match that credit exactly.
    /// </summary>
    private sealed class ShrineFence
    {
        public string EventId = "";
        public string Run = "";
        public long Character;
        public int Floor;
        public int Rank;
        public string Epoch = "";
        /// <summary>
        /// Set only for rank-0 shrines replayed under a schema-1 host header, and cleared by a
        /// later "shrine-done" record for the same event.
        /// </summary>
        public bool JournalPending;
    }

    private sealed class PublisherReset
    {
        public string PreviousStream = "";
        public string Stream = "";
        public long Character;
        public long Generation;
        public string CharacterEpoch = "";
        public long DismissedBefore;
        public long AbandonBefore;
    }

    private sealed class OwnerLedger : IDisposable
    {
        /// <summary>
        /// Evidence file for this owner; its Records hold the raw log only during construction and
        /// are cleared once replay has moved them into the maps below.
        /// </summary>
        internal ProphecyEvidence File;
        internal readonly ProphecyGenerationEvidence.State GenerationState;
        internal readonly Header Identity;
        /// <summary>
        /// Keyed by ObservationKey; every observation in an owner file must belong to the ledger's
        /// own character.
        /// </summary>
        internal readonly Dictionary<string, ProphecyObservation> Observations =
            new(StringComparer.Ordinal);
        internal readonly Dictionary<string, ProphecySourceCompletion> Sources =
            new(StringComparer.Ordinal);
        /// <summary>
        /// Observation keys that have a "joined" receipt; always a subset of the keys in
        /// Observations.
        /// </summary>
        internal readonly HashSet<string> Joined = new(StringComparer.Ordinal);
        /// <summary>
        /// Numbered death notices keyed by EventId; DeathJoined holds the event ids acknowledged
        /// among them.
        /// </summary>
        internal readonly Dictionary<string, ProphecyPacket> Deaths =
            new(StringComparer.Ordinal);
        internal readonly HashSet<string> DeathJoined = new(StringComparer.Ordinal);
        /// <summary>
        /// Sorted by sequence so the constructor can check that the keys run without gaps from Ack
        /// + 1 to Last.
        /// </summary>
        internal readonly SortedDictionary<long, ProphecyPublication> Publications = new();
        internal long Last;
        internal long Ack;
        internal long LegacyLast;
        /// <summary>
        /// Starts at -1.
        /// </summary>
        internal long MaintenanceRevision = -1L;
        internal bool Dirty;
        internal double QuietSince;
        internal double NextMaintenance;
        internal bool MaintenancePaused;
        /// <summary>
        /// Recovers generation state from the path before opening the evidence file, so both
        /// describe the same owner path.
        /// </summary>
        internal OwnerLedger(long world, long character)
        {
            string path = OwnerPath(world, character);
            GenerationState = ProphecyGenerationEvidence.Recover(path, world, character);
            File = new ProphecyEvidence(path, true);
            // An empty file is treated as a new ledger: it gets a schema-2 header with a fresh
            // epoch, flushed at once so the header is the first durable record.
            if (File.Records.Count == 0)
            {
                Identity = new Header
                {
                    Schema = 2,
                    World = world,
                    Character = character,
                    Epoch = Guid.NewGuid().ToString("N"),
                };
                File.Append("header", Identity);
                File.FlushPending();
                InitializeOwnerGeneration(this, true);
                return;
            }
            // Record 0 is always the header; any other kind there fails inside Read.
            Identity = Read<Header>(File.Records[0], "header");
            // Schema 1 headers must carry an empty epoch, while schema 2 needs a 32-hex-digit GUID
            // in "N" form; world or character mismatches also throw.
            if ((Identity.Schema is < 1 or > 2) ||
                Identity.World != world ||
                Identity.Character != character ||
                (Identity.Schema == 1
                    ? Identity.Epoch != ""
                    : !Guid.TryParseExact(Identity.Epoch, "N", out _)))
                throw new InvalidDataException(
                    "Prophecy observation identity changed; original retained.");
            foreach (ProphecyEvidence.Record r in File.Records.Skip(1))
            {
                // Checkpoint records are consumed first; only records it does not handle fall
                // through to the kind checks below.
                if (ReplayOwnerCheckpoint(this, r)) continue;
                if (r.Kind == "observed")
                {
                    ProphecyObservation ob = Read<ProphecyObservation>(r, "observed");
                    ValidateObservation(ob);
                    // A duplicate key throws, as does an observation for another character, so
                    // each key is recorded only once.
                    if (ob.Character != character ||
                        !Observations.TryAdd(ObservationKey(ob), ob))
                        throw new InvalidDataException(
                            "Conflicting prophecy owner XP evidence retained.");
                    continue;
                }
                if (r.Kind == "source")
                {
                    ProphecySourceCompletion source =
                        Read<ProphecySourceCompletion>(r, "source");
                    ValidateSource(source);
                    if (!Sources.TryAdd(SourceKey(source.EventId, source.Source),
                        source))
                        throw new InvalidDataException(
                            "Conflicting prophecy source manifest retained.");
                    continue;
                }
                if (r.Kind == "joined")
                {
                    Done joined = Read<Done>(r, "joined");
                    // The key uses the ledger's character, not one read from the record, so
                    // receipts can only bind to this owner's observations.
                    string key = ObservationKey(
                        joined.EventId, character, joined.Source);
                    // A receipt must follow its observation and appear at most once.
                    if (!Observations.ContainsKey(key) || !Joined.Add(key))
                        throw new InvalidDataException(
                            "Unbound prophecy submission receipt retained.");
                    continue;
                }
                if (r.Kind == "death-notice")
                {
                    ProphecyPacket packet =
                        Read<ProphecyPacket>(r, "death-notice");
                    // A notice must match this world and character, have a nonzero source and a
                    // valid event id, and be the only notice for that event.
                    if (
                        packet.World != world ||
                        packet.Character != character ||
                        packet.Source == 0 ||
                        !ValidEvent(packet.EventId) ||
                        !Deaths.TryAdd(packet.EventId, packet))
                        throw new InvalidDataException(
                            "Invalid retained numbered death notice.");
                    continue;
                }
                if (r.Kind == "death-joined")
                {
                    Done joined = Read<Done>(r, "death-joined");
                    // An acknowledgement needs an earlier notice for the same event and may appear
                    // only once.
                    if (!Deaths.ContainsKey(joined.EventId) ||
                        !DeathJoined.Add(joined.EventId))
                        throw new InvalidDataException(
                            "Unbound numbered death acknowledgement retained.");
                    continue;
                }
                throw new InvalidDataException(
                    "Unknown prophecy owner evidence retained.");
            }
            // Clearing here drops the raw records now that their state lives in the maps.
            File.Records.Clear();
            bool wasSchemaOne = Identity.Schema == 1;
            // Migration of schema-1 state runs before the sequence checks so those checks see
            // migrated values.
            if (wasSchemaOne) MigrateOwner(this);
            // Each publication key must be exactly one more than the last: with Ack 4 and keys 5,
            // 6, 7, expected ends at 7; keys 5, 7 throw at 7.
            long expected = Ack;
            foreach (long sequence in Publications.Keys)
            {
                // Testing for long.MaxValue first keeps ++expected from overflowing.
                if (expected == long.MaxValue || sequence != ++expected)
                    throw new InvalidDataException(
                        "A prophecy owner publication is missing; original retained.");
            }
            // With no publications this requires Last == Ack; otherwise the last key must be Last.
            if (expected != Last)
                throw new InvalidDataException(
                    "The prophecy owner frontier exceeds its pending records; original retained.");
            // A migrated schema-1 ledger is marked dirty and compacted only after all checks above
            // pass.
            if (wasSchemaOne)
            {
                Dirty = true;
                CompactOwner(this);
            }
            InitializeOwnerGeneration(this, false);
        }
        public void Dispose() => File.Dispose();
    }

    private sealed partial class HostLedger : IDisposable
    {
        public void Dispose() => File.Dispose();

        /// <summary>
        /// Applies one host record to ledger state; callers must pass records in file order because
        /// later kinds check flags and maps set by earlier ones.
        /// </summary>
        private void Replay(ProphecyEvidence.Record r)
        {
            if (ReplayCheckpoint(this, r)) return;
            if (r.Kind == "early-rift-v1")
            {
                EarlyRiftPolicyMarker marker = Read<EarlyRiftPolicyMarker>(
                    r, "early-rift-v1");
                // Each marker may appear once, and only with its exact schema and policy string.
                if (EarlyRiftPolicy || marker.Schema != 5 ||
                    marker.Policy != "early-rift-favor-only-v1")
                    throw new InvalidDataException(
                        "Unsupported early Rift Prophecy policy; originals retained.");
                EarlyRiftPolicy = true;
                return;
            }
            if (r.Kind == "rate-v2")
            {
                RateMarker marker = Read<RateMarker>(r, "rate-v2");
                // Rate markers form a chain: v2 needs nothing, v3 needs v2, v4 needs v2 and v3, v5
                // needs all three.
                if (RateV2 || marker.Schema != 2 || marker.XpPerFavor != 1_000)
                    throw new InvalidDataException(
                        "Unsupported prophecy rate transition; original evidence retained.");
                RateV2 = true;
                return;
            }
            if (r.Kind == "rate-v3")
            {
                EarlyRateMarker marker = Read<EarlyRateMarker>(r, "rate-v3");
                if (!RateV2 || RateV3 || marker.Schema != 3 ||
                    marker.Policy != "numbered-pairs-v1")
                    throw new InvalidDataException(
                        "Unsupported prophecy early-floor rate transition; original evidence retained.");
                RateV3 = true;
                return;
            }
            if (r.Kind == "rate-v4")
            {
                TenfoldRateMarker marker = Read<TenfoldRateMarker>(r, "rate-v4");
                if (!RateV2 || !RateV3 || RateV4 || marker.Schema != 4 ||
                    marker.Policy != "tenfold-v1")
                    throw new InvalidDataException(
                        "Unsupported prophecy tenfold rate transition; original evidence retained.");
                RateV4 = true;
                return;
            }
            if (r.Kind == "rate-v5")
            {
                // The v5 marker carries schema 6, not 5.
                EndgameRateMarker marker = Read<EndgameRateMarker>(r, "rate-v5");
                if (!RateV2 || !RateV3 || !RateV4 || RateV5 ||
                    marker.Schema != 6 ||
                    marker.Policy != "floor14-thousand-v1")
                    throw new InvalidDataException(
                        "Unsupported prophecy endgame rate transition; original evidence retained.");
                RateV5 = true;
                return;
            }
            if (r.Kind == "death")
            {
                ProphecyDeathProof proof = Read<ProphecyDeathProof>(r, "death");
                ValidateProof(proof);
                ValidateEarlyRiftProof(this, proof);
                // Duplicate event ids throw, and replay stops at 32768 proofs.
                if (Proofs.ContainsKey(proof.EventId) || Proofs.Count >= 32768)
                    throw new InvalidDataException(
                        "Duplicate or excessive prophecy death evidence retained.");
                // Order numbers come from NextProof in replay order; clear barriers compare their
                // Before value against them.
                HostProof host = new() { Proof = proof, Order = NextProof++ };
                Proofs.Add(proof.EventId, host);
                ProofOrder.Add(host);
                return;
            }
            if (r.Kind == "source")
            {
                ProphecySourceCompletion source = Read<ProphecySourceCompletion>(r, "source");
                ValidateSource(source);
                if (!Sources.TryAdd(SourceKey(source.EventId, source.Source), source))
                    throw new InvalidDataException(
                        "Duplicate prophecy source proof retained.");
                return;
            }
            if (r.Kind == "observed")
            {
                ProphecyObservation ob = Read<ProphecyObservation>(r, "observed");
                ValidateObservation(ob);
                if (!Observations.TryAdd(ObservationKey(ob), ob))
                    throw new InvalidDataException(
                        "Duplicate prophecy XP proof retained.");
                IndexHostObservation(this, ob);
                return;
            }
            if (r.Kind == "credit")
            {
                ProphecyCredit credit = Read<ProphecyCredit>(r, "credit");
                ValidateCredit(credit);
                // Each rate and policy used by a credit must have had its marker replayed earlier
                // in the file.
                if (credit.EarlyRift && !EarlyRiftPolicy)
                    throw new InvalidDataException(
                        "Early Rift credit lacks its policy fence.");
                if (credit.XpPerFavor == 1_000 && !RateV2)
                    throw new InvalidDataException(
                        "A prophecy credit lacks its retained rate transition.");
                // Before v3 only rates 0, 100 and 1000 are allowed. From v3 on the rate must equal
                // the catalogue value: FavorXpRate once v5 is set, otherwise FavorXpRateForPolicy
                // with the v4 flag.
                if ((credit.XpPerFavor is not (0 or 100 or 1_000) &&
                     !RateV3) ||
                    (RateV3 &&
                    credit.XpPerFavor != (RateV5
                        ? ProphecyCatalogue.FavorXpRate(
                            credit.Floor, credit.RewardTier)
                        : ProphecyCatalogue.FavorXpRateForPolicy(
                            credit.Floor, credit.RewardTier, RateV4))))
                    throw new InvalidDataException(
                        "A prophecy credit conflicts with its retained early-floor rate policy.");
                // A credit is checked in one of three ways: against a shrine fence, against a
                // clear fence, or against a kill proof plus joined XP.
                if (credit.Shrine)
                {
                    if (!Shrines.TryGetValue(credit.EventId, out ShrineFence fence) ||
                        fence.Run != credit.Run ||
                        fence.Character != credit.Character ||
                        fence.Floor != credit.Floor ||
                        fence.Rank != credit.RewardTier ||
                        fence.Epoch != credit.Epoch)
                        throw new InvalidDataException(
                            "A prophecy shrine authorization lacks its exact activating character evidence.");
                }
                else if (credit.Clear)
                {
                    // Clears is searched for the first fence with this event id; clear replay
                    // keeps event ids unique, so at most one can match.
                    ClearFence clearSource = Clears.FirstOrDefault(
                        c => c.EventId == credit.EventId);
                    if (clearSource == null ||
                        clearSource.Run != credit.Run ||
                        clearSource.Floor != credit.Floor ||
                        clearSource.Rank != credit.RewardTier ||
                        !clearSource.Characters.Contains(credit.Character) ||
                        credit.Epoch != EpochFor(
                            clearSource.Characters,
                            clearSource.CharacterEpochs,
                            credit.Character))
                        throw new InvalidDataException(
                            "A prophecy clear authorization lacks its exact immutable entitlement.");
                    // A rank-0 clear with no required proofs is rejected. Each required proof must
                    // exist and be finished for the character if it includes them. Any earlier
                    // proof in the same run (Order below Before) that includes the character must
                    // also be finished.
                    if ((clearSource.Rank == 0 && clearSource.Required.Length == 0) ||
                        clearSource.Required.Any(id =>
                            !Proofs.TryGetValue(id, out HostProof required) ||
                            (required.Proof.Characters.Contains(credit.Character) &&
                             !required.Finished.Contains(credit.Character))) ||
                        ProofOrder.Any(p =>
                            p.Order < clearSource.Before &&
                            p.Proof.Run == clearSource.Run &&
                            p.Proof.Characters.Contains(credit.Character) &&
                            !p.Finished.Contains(credit.Character)))
                        throw new InvalidDataException(
                            "A prophecy clear precedes its exact final-kill barrier.");
                }
                else
                {
                    // Every identity field of the death proof must match the credit, and the
                    // joined native XP must equal ActualXp exactly as a double.
                    if (!Proofs.TryGetValue(credit.EventId, out HostProof proof) ||
                        !proof.Proof.Characters.Contains(credit.Character) ||
                        proof.Proof.Run != credit.Run ||
                        proof.Proof.ActorUser != credit.ActorUser ||
                        proof.Proof.ActorId != credit.ActorId ||
                        proof.Proof.Floor != credit.Floor ||
                        proof.Proof.RewardTier != credit.RewardTier ||
                        proof.Proof.Named != credit.Named ||
                        proof.Proof.Boss != credit.Boss ||
                        proof.Proof.EarlyRift != credit.EarlyRift ||
                        credit.Epoch != EpochFor(
                            proof.Proof.Characters,
                            proof.Proof.CharacterEpochs,
                            credit.Character) ||
                        !JoinedAmount(
                            this,
                            proof.Proof,
                            credit.Character,
                            out double joined) ||
                        joined != credit.ActualXp)
                        throw new InvalidDataException(
                            "A prophecy authorization conflicts with its exact native XP/death proof.");
                }
                // Each character's stream accepts only the next sequence: with stream.Last 9 the
                // credit must be 10. Issued also stops a second credit for the same event and
                // character.
                StreamState stream = Stream(credit.Character);
                if (credit.Stream != stream.Id ||
                    credit.Sequence != stream.Last + 1 ||
                    !Issued.Add(IssueKey(credit.EventId, credit.Character)))
                    throw new InvalidDataException(
                        "Prophecy stream order conflicts with retained evidence.");
                stream.Credits.Add(credit);
                // The credit counts as pending until an "ack" record covers its sequence.
                TrackPendingCredit(this, credit.EventId, 1);
                stream.Last = credit.Sequence;
                // Marking the proof finished for this character lets later clear barriers and skip
                // records see that the character was credited.
                if (Proofs.TryGetValue(credit.EventId, out HostProof finished))
                    finished.Finished.Add(credit.Character);
                return;
            }
            if (r.Kind == "skip")
            {
                Done skipped = Read<Done>(r, "skip");
                // A skip records a character who was in the proof but joined exactly zero XP.
                // Finished.Add returns false if the character is already finished, so a repeat
                // skip or a skip after a credit throws.
                if (!Proofs.TryGetValue(skipped.EventId, out HostProof proof) ||
                    !proof.Proof.Characters.Contains(skipped.Character) ||
                    !JoinedAmount(this, proof.Proof, skipped.Character,
                        out double exact) ||
                    exact != 0 ||
                    !proof.Finished.Add(skipped.Character))
                    throw new InvalidDataException(
                        "Invalid prophecy native nonrecipient evidence retained.");
                return;
            }
            if (r.Kind == "clear")
            {
                ClearFence clear = Read<ClearFence>(r, "clear");
                ValidateClear(clear);
                // Before may not exceed NextProof, so a barrier never covers proofs that have not
                // been replayed yet.
                if (clear.Before > NextProof ||
                    Clears.Any(c => c.EventId == clear.EventId))
                    throw new InvalidDataException(
                        "Invalid prophecy clear barrier retained.");
                Clears.Add(clear);
                return;
            }
            if (r.Kind == "shrine")
            {
                ShrineFence fence = Read<ShrineFence>(r, "shrine");
                ValidateShrine(fence);
                // Checks the host header's schema, not the shrine's own data.
                if (Identity.Schema == 1 && fence.Rank == 0)
                    fence.JournalPending = true;
                if (Shrines.Count >= 32768 ||
                    !Shrines.TryAdd(fence.EventId, fence))
                    throw new InvalidDataException(
                        "Duplicate or excessive prophecy shrine evidence retained.");
                return;
            }
            if (r.Kind == "shrine-done")
            {
                Done done = Read<Done>(r, "shrine-done");
                // Only a rank-0 shrine still pending its journal entry can take this checkpoint,
                // so a second one throws.
                if (!Shrines.TryGetValue(done.EventId, out ShrineFence fence) ||
                    !fence.JournalPending || fence.Rank != 0)
                    throw new InvalidDataException(
                        "Unbound numbered shrine journal checkpoint.");
                fence.JournalPending = false;
                return;
            }
            if (r.Kind == "ack")
            {
                Done ack = Read<Done>(r, "ack");
                StreamState stream = Stream(ack.Character);
                // The new ack must fall in (stream.Ack, stream.Last]: with Ack 3 and Last 7,
                // values 4 to 7 are accepted.
                if (ack.Sequence <= stream.Ack || ack.Sequence > stream.Last)
                    throw new InvalidDataException(
                        "Invalid prophecy durable acknowledgement retained.");
                AdvanceCreditAck(this, stream, ack.Sequence);
                return;
            }
            // Unknown kinds throw, so no record type is silently dropped during replay.
            throw new InvalidDataException(
                "Unknown prophecy host evidence; no record was discarded.");
        }
    }
}
