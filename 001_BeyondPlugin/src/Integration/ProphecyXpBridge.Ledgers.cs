/*
 * Rebuilds in-memory prophecy credit state from append-only evidence files: one host ledger per
 * world and one owner ledger per world and character. Each constructor either writes a fresh
 * header with a new random epoch, or reads record 0 as the header, checks it, and replays every
 * later record in file order. Any record that conflicts with state built from earlier records
 * throws InvalidDataException, so a bad file stops loading instead of being silently trimmed.
 * After host replay, queues of unfinished proofs, clears and shrines are rebuilt from the replayed
 * collections, and owner replay checks that publications run contiguously from Ack to Last. Schema
 * 1 files are upgraded to schema 2 and rewritten through compaction.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Beyond.Core;
using Beyond.Plugin.Runtime;
using ProphecyPacket = Beyond.Plugin.Runtime.ProphecyPacket;

namespace Beyond.Plugin.Integration;

internal static partial class ProphecyXpBridge
{
    private sealed partial class HostLedger : IDisposable
    {
        /// <summary>
        /// Death proofs in the order they were replayed; each one's Order comes from the NextProof
        /// counter, and clear barriers compare against that Order.
        /// </summary>
        internal readonly List<HostProof> ProofOrder = new List<HostProof>();
        /// <summary>
        /// Filled only after replay: proofs where fewer characters have finished (by credit or
        /// skip) than the proof lists.
        /// </summary>
        internal readonly Queue<HostProof> Pending = new Queue<HostProof>();
        /// <summary>
        /// Keyed by event id with ordinal comparison; replay refuses a duplicate id or a 32768th
        /// entry.
        /// </summary>
        internal readonly Dictionary<string, HostProof> Proofs = new Dictionary<string, HostProof>(StringComparer.Ordinal);
        internal readonly Dictionary<string, ProphecySourceCompletion> Sources = new Dictionary<string, ProphecySourceCompletion>(StringComparer.Ordinal);
        internal readonly Dictionary<string, ProphecyObservation> Observations = new Dictionary<string, ProphecyObservation>(StringComparer.Ordinal);
        internal readonly Dictionary<string, HashSet<string>> ObservedByEvent = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        /// <summary>
        /// One stream per character, created on demand by Stream() and capped at 128 entries.
        /// </summary>
        internal readonly Dictionary<long, StreamState> Streams = new Dictionary<long, StreamState>();
        /// <summary>
        /// Replay adds 1 for each credit record through TrackPendingCredit.
        /// </summary>
        internal readonly Dictionary<string, int> PendingCreditsByEvent = new Dictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// Clear fences in replay order; the first match by event id is used when checking clear
        /// credits.
        /// </summary>
        internal readonly List<ClearFence> Clears = new List<ClearFence>();
        /// <summary>
        /// Clears where at least one listed character has no issued credit key yet.
        /// </summary>
        internal readonly Queue<ClearFence> PendingClears = new Queue<ClearFence>();
        internal readonly Dictionary<string, ShrineFence> Shrines = new Dictionary<string, ShrineFence>(StringComparer.Ordinal);
        internal readonly Queue<ShrineFence> PendingShrines = new Queue<ShrineFence>();
        /// <summary>
        /// Every shrine event id is queued here after replay, whether issued or not.
        /// </summary>
        internal readonly Queue<string> ShrineRetirement = new Queue<string>();
        /// <summary>
        /// One IssueKey per (event, character) credit; a failed Add is how a second credit for the
        /// same pair is rejected.
        /// </summary>
        internal readonly HashSet<string> Issued = new HashSet<string>(StringComparer.Ordinal);
        internal readonly Dictionary<long, PublicationStream> Publications = new Dictionary<long, PublicationStream>();
        internal readonly Queue<(long Character, long Sequence)> PendingPublications = new Queue<(long Character, long Sequence)>();
        internal long MaintenanceRevision = -1L;

        internal HostLedger(long world)
        {
            // Loading the file fills File.Records, which the rest of the constructor reads and
            // then clears.
            File = new ProphecyEvidence(Path.Combine(BeyondDataPaths.World(world), "prophecy-credit.v1.jsonl"), true);
            if (File.Records.Count == 0)
            {
                // The epoch is an N-format GUID and prefixes every stream id, so credits carrying
                // another file's stream ids fail the stream check during replay.
                Identity = new Header { Schema = 2, World = world, Epoch = Guid.NewGuid().ToString("N") };
                File.Append("header", Identity);
                return;
            }
            Identity = Read<Header>(File.Records[0], "header");
            // A host header must carry Character 0, a schema of 1 or 2, this world, and a
            // parseable N-format epoch.
            if (Identity.Schema < 1 || Identity.Schema > 2 || Identity.World != world || Identity.Character != 0L || !Guid.TryParseExact(Identity.Epoch, "N", out _))
                throw new InvalidDataException("Unsupported prophecy host identity; original retained.");
            // Order matters: each record is checked against the state left by the records before
            // it, e.g. a credit can only cite a death proof replayed earlier.
            foreach (var record in File.Records.Skip(1)) Replay(record);
            var legacy = Identity.Schema == 1;
            if (legacy)
            {
                // Proofs read from a schema 1 file are flagged before the identity is raised to
                // schema 2.
                foreach (var proof in ProofOrder) proof.Legacy = true;
                Identity.Schema = 2;
            }
            foreach (var stream in Streams.Values)
                if (stream.Credits.Count != stream.Last - stream.Ack) throw new InvalidDataException("Noncontiguous pending prophecy stream retained.");
            foreach (var proof in ProofOrder)
                if (proof.Finished.Count < proof.Proof.Characters.Length) Pending.Enqueue(proof);
            foreach (var clear in Clears)
                if (clear.Characters.Any(c => !Issued.Contains(IssueKey(clear.EventId, c)))) PendingClears.Enqueue(clear);
            foreach (var shrine in Shrines.Values)
                if (!Issued.Contains(IssueKey(shrine.EventId, shrine.Character))) PendingShrines.Enqueue(shrine);
            foreach (var eventId in Shrines.Keys) ShrineRetirement.Enqueue(eventId);
            // The raw records are dropped once replayed; the collections above now hold the state.
            File.Records.Clear();
            if (legacy)
            {
                // A legacy file is marked dirty and compacted right away so it is rewritten under
                // schema 2.
                Dirty = true;
                CompactHost(this);
            }
        }

        /// <summary>
        /// Returns the character's stream, creating it on first use with the id "epoch:character"
        /// (invariant digits, e.g. character 42 gives epoch + ":42"); at 128 streams it throws
        /// rather than evicting one.
        /// </summary>
        internal StreamState Stream(long character)
        {
            if (Streams.TryGetValue(character, out var stream)) return stream;
            if (Streams.Count >= 128) throw new InvalidOperationException("Prophecy host stream capacity reached; no character evidence was pruned.");
            stream = new StreamState { Id = Identity.Epoch + ":" + character.ToString(CultureInfo.InvariantCulture) };
            Streams.Add(character, stream);
            return stream;
        }

        private void Replay(ProphecyEvidence.Record r)
        {
            // Records consumed by the checkpoint handler skip the kind switch.
            if (ReplayCheckpoint(this, r)) return;
            switch (r.Kind)
            {
                case "half-favor-v1":
                {
                    var marker = Read<ProphecyHalfFavorPolicyMarker>(r, "half-favor-v1");
                    // Each policy marker may appear only once and must be valid; a second copy
                    // throws.
                    if (HalfFavorPolicy || !marker.Valid) throw new InvalidDataException("Unsupported halved Favor policy; originals retained.");
                    HalfFavorPolicy = true;
                    return;
                }
                case "paid-rift-v1":
                {
                    var marker = Read<ProphecyPaidRiftPolicyMarker>(r, "paid-rift-v1");
                    if (PaidRiftPolicy || !marker.Valid) throw new InvalidDataException("Unsupported paid Rift Favor policy; originals retained.");
                    PaidRiftPolicy = true;
                    return;
                }
                case "early-rift-v1":
                {
                    var marker = Read<EarlyRiftPolicyMarker>(r, "early-rift-v1");
                    if (EarlyRiftPolicy || marker.Schema != 5 || marker.Policy != "early-rift-favor-only-v1") throw new InvalidDataException("Unsupported early Rift Prophecy policy; originals retained.");
                    EarlyRiftPolicy = true;
                    return;
                }
                // Rate markers form a chain: v3 needs v2, v4 needs v2 and v3, v5 needs v2 to v4,
                // and v6 needs v2 to v5, each once with its fixed schema and policy, so e.g.
                // rate-v4 before rate-v3 throws.
                case "rate-v2":
                {
                    var marker = Read<RateMarker>(r, "rate-v2");
                    if (RateV2 || marker.Schema != 2 || marker.XpPerFavor != 1000) throw new InvalidDataException("Unsupported prophecy rate transition; original evidence retained.");
                    RateV2 = true;
                    return;
                }
                case "rate-v3":
                {
                    var marker = Read<EarlyRateMarker>(r, "rate-v3");
                    if (!RateV2 || RateV3 || marker.Schema != 3 || marker.Policy != "numbered-pairs-v1") throw new InvalidDataException("Unsupported prophecy early-floor rate transition; original evidence retained.");
                    RateV3 = true;
                    return;
                }
                case "rate-v4":
                {
                    var marker = Read<TenfoldRateMarker>(r, "rate-v4");
                    if (!RateV2 || !RateV3 || RateV4 || marker.Schema != 4 || marker.Policy != "tenfold-v1") throw new InvalidDataException("Unsupported prophecy tenfold rate transition; original evidence retained.");
                    RateV4 = true;
                    return;
                }
                case "rate-v5":
                {
                    var marker = Read<EndgameRateMarker>(r, "rate-v5");
                    if (!RateV2 || !RateV3 || !RateV4 || RateV5 || marker.Schema != 6 || marker.Policy != "floor14-thousand-v1") throw new InvalidDataException("Unsupported prophecy endgame rate transition; original evidence retained.");
                    RateV5 = true;
                    return;
                }
                case "rate-v6":
                {
                    var marker = Read<NormalizedRateMarker>(r, "rate-v6");
                    if (!RateV2 || !RateV3 || !RateV4 || !RateV5 || RateV6 || marker.Schema != 7 || marker.Policy != "numbered-2500-v1") throw new InvalidDataException("Unsupported numbered-floor Favor conversion; originals retained.");
                    RateV6 = true;
                    return;
                }
                case "death":
                {
                    var proof = Read<ProphecyDeathProof>(r, "death");
                    ValidateProof(proof);
                    ValidateEarlyRiftProof(this, proof);
                    // Rejects a repeated event id, or a new proof once 32768 are held.
                    if (Proofs.ContainsKey(proof.EventId) || Proofs.Count >= 32768) throw new InvalidDataException("Duplicate or excessive prophecy death evidence retained.");
                    // Taking Order from NextProof ties this proof to the frontiers that clear and
                    // shrine records are checked against.
                    var hostProof = new HostProof { Proof = proof, Order = NextProof++ };
                    Proofs.Add(proof.EventId, hostProof);
                    ProofOrder.Add(hostProof);
                    return;
                }
                case "source":
                {
                    var source = Read<ProphecySourceCompletion>(r, "source");
                    ValidateSource(source);
                    if (!Sources.TryAdd(SourceKey(source.EventId, source.Source), source)) throw new InvalidDataException("Duplicate prophecy source proof retained.");
                    return;
                }
                case "observed":
                {
                    var observation = Read<ProphecyObservation>(r, "observed");
                    ValidateObservation(observation);
                    if (!Observations.TryAdd(ObservationKey(observation), observation)) throw new InvalidDataException("Duplicate prophecy XP proof retained.");
                    IndexHostObservation(this, observation);
                    return;
                }
                case "credit":
                {
                    var credit = Read<ProphecyCredit>(r, "credit");
                    ValidateCredit(credit);
                    ValidatePaidRiftCredit(this, credit);
                    // Policy flags reflect only the markers replayed so far, so an early Rift
                    // credit must come after its marker in the file.
                    if (credit.EarlyRift && !EarlyRiftPolicy) throw new InvalidDataException("Early Rift credit lacks its policy fence.");
                    // The credit's stored rate must agree with the policy state at this point in
                    // the file, including its early, paid and half-Favor flags.
                    if (!ProphecyFavorConversion.ValidJournalRate(credit.XpPerFavor, credit.Floor, credit.RewardTier, credit.EarlyRift, RatePolicy(this), false, credit.PaidRift, credit.HalfFavor))
                        throw new InvalidDataException("A prophecy credit conflicts with its retained early-floor rate policy.");
                    // Credits come in three kinds, checked against shrine fences, clear fences, or
                    // death proofs.
                    if (credit.Shrine)
                    {
                        // A shrine credit must match its fence on run, character, floor, rank and
                        // epoch, and the fence must pass ShrineReady.
                        if (!Shrines.TryGetValue(credit.EventId, out var shrine) || shrine.Run != credit.Run || shrine.Character != credit.Character || shrine.Floor != credit.Floor || shrine.Rank != credit.RewardTier || shrine.Epoch != credit.Epoch || !ShrineReady(this, shrine))
                            throw new InvalidDataException("A prophecy shrine authorization lacks its exact activating character evidence.");
                    }
                    else if (credit.Clear)
                    {
                        var fence = Clears.FirstOrDefault(c => c.EventId == credit.EventId);
                        // The epoch must be the one the fence records for this character, not the
                        // ledger epoch.
                        if (fence == null || fence.Run != credit.Run || fence.Floor != credit.Floor || fence.Rank != credit.RewardTier || !fence.Characters.Contains(credit.Character) || credit.Epoch != EpochFor(fence.Characters, fence.CharacterEpochs, credit.Character))
                            throw new InvalidDataException("A prophecy clear authorization lacks its exact immutable entitlement.");
                        // Since && binds tighter than ||, the first test rejects only a rank 0
                        // clear with no required proofs; otherwise each required proof must exist
                        // and be finished for this character if it lists them, as must every
                        // earlier same-run proof before the fence's Before.
                        if (fence.Rank == 0 && fence.Required.Length == 0
                            || fence.Required.Any(id => !Proofs.TryGetValue(id, out var required) || required.Proof.Characters.Contains(credit.Character) && !required.Finished.Contains(credit.Character))
                            || ProofOrder.Any(p => p.Order < fence.Before && p.Proof.Run == fence.Run && p.Proof.Characters.Contains(credit.Character) && !p.Finished.Contains(credit.Character)))
                            throw new InvalidDataException("A prophecy clear precedes its exact final-kill barrier.");
                    }
                    else
                    {
                        // A death credit must copy every field of its proof, must not be waiting
                        // on a shrine, and its ActualXp must equal the joined amount exactly.
                        if (!Proofs.TryGetValue(credit.EventId, out var death) || !death.Proof.Characters.Contains(credit.Character) || death.Proof.Run != credit.Run || death.Proof.ActorUser != credit.ActorUser || death.Proof.ActorId != credit.ActorId || death.Proof.Floor != credit.Floor || death.Proof.RewardTier != credit.RewardTier || death.Proof.Named != credit.Named || death.Proof.Boss != credit.Boss || death.Proof.EarlyRift != credit.EarlyRift || death.Proof.PaidRift != credit.PaidRift || death.Proof.HalfFavor != credit.HalfFavor || WaitsForShrine(this, death, credit.Character) || credit.Epoch != EpochFor(death.Proof.Characters, death.Proof.CharacterEpochs, credit.Character) || !JoinedAmount(this, death.Proof, credit.Character, out var amount) || amount != credit.ActualXp)
                            throw new InvalidDataException("A prophecy authorization conflicts with its exact native XP/death proof.");
                    }
                    var stream = Stream(credit.Character);
                    // Sequences must step by one, e.g. with Last 5 only 6 is accepted, and the
                    // (event, character) pair may be issued only once.
                    if (credit.Stream != stream.Id || credit.Sequence != stream.Last + 1L || !Issued.Add(IssueKey(credit.EventId, credit.Character)))
                        throw new InvalidDataException("Prophecy stream order conflicts with retained evidence.");
                    stream.Credits.Add(credit);
                    TrackPendingCredit(this, credit.EventId, 1);
                    stream.Last = credit.Sequence;
                    // The character counts as finished only when the credit's event id names a
                    // death proof.
                    if (Proofs.TryGetValue(credit.EventId, out var finished)) finished.Finished.Add(credit.Character);
                    return;
                }
                case "skip":
                {
                    var done = Read<Done>(r, "skip");
                    // A skip marks a listed character with a joined amount of exactly 0 as
                    // finished; the character must not already be finished.
                    if (!Proofs.TryGetValue(done.EventId, out var proof) || !proof.Proof.Characters.Contains(done.Character) || WaitsForShrine(this, proof, done.Character) || !JoinedAmount(this, proof.Proof, done.Character, out var amount) || amount != 0d || !proof.Finished.Add(done.Character))
                        throw new InvalidDataException("Invalid prophecy native nonrecipient evidence retained.");
                    return;
                }
                case "clear":
                {
                    var clear = Read<ClearFence>(r, "clear");
                    ValidateClear(clear);
                    // Before may not exceed the proofs replayed so far, so a clear can only cover
                    // proofs already read.
                    if (clear.Before > NextProof || Clears.Any(c => c.EventId == clear.EventId)) throw new InvalidDataException("Invalid prophecy clear barrier retained.");
                    Clears.Add(clear);
                    return;
                }
                case "shrine":
                case "shrine-v2":
                {
                    var shrine = Read<ShrineFence>(r, r.Kind);
                    // The older shrine kind carries no frontier, so Before is forced to -1 before
                    // validation.
                    if (r.Kind == "shrine") shrine.Before = -1;
                    ValidateShrine(shrine);
                    if (!ProphecyShrineOrder.ValidFrontier(r.Kind, shrine.Before, NextProof)) throw new InvalidDataException("Invalid prophecy shrine proof frontier retained.");
                    // Rank 0 shrines from schema 1 files start pending until a matching
                    // shrine-done record appears.
                    if (Identity.Schema == 1 && shrine.Rank == 0) shrine.JournalPending = true;
                    if (Shrines.Count >= 32768 || !Shrines.TryAdd(shrine.EventId, shrine)) throw new InvalidDataException("Duplicate or excessive prophecy shrine evidence retained.");
                    return;
                }
                case "shrine-done":
                {
                    var done = Read<Done>(r, "shrine-done");
                    // A shrine-done record clears the pending flag once, and only for a rank 0
                    // shrine that is still pending.
                    if (!Shrines.TryGetValue(done.EventId, out var shrine) || !shrine.JournalPending || shrine.Rank != 0) throw new InvalidDataException("Unbound numbered shrine journal checkpoint.");
                    shrine.JournalPending = false;
                    return;
                }
                case "ack":
                {
                    var done = Read<Done>(r, "ack");
                    var stream = Stream(done.Character);
                    // Acks must land in (Ack, Last], e.g. Ack 2 and Last 5 accept only 3, 4 or 5.
                    if (done.Sequence <= stream.Ack || done.Sequence > stream.Last) throw new InvalidDataException("Invalid prophecy durable acknowledgement retained.");
                    AdvanceCreditAck(this, stream, done.Sequence);
                    return;
                }
                default:
                    // An unrecognised kind stops the load rather than dropping the record.
                    throw new InvalidDataException("Unknown prophecy host evidence; no record was discarded.");
            }
        }

        public void Dispose() { File.Dispose(); }
    }

    private sealed class OwnerLedger : IDisposable
    {
        internal ProphecyEvidence File;
        internal readonly ProphecyGenerationEvidence.State GenerationState;
        internal readonly Header Identity;
        /// <summary>
        /// Last and Ack bound the publication sequences that must be present after replay.
        /// </summary>
        internal long Last;
        internal long Ack;
        internal long LegacyLast;
        internal bool Dirty;
        internal double QuietSince;
        internal double NextMaintenance;
        internal bool MaintenancePaused;
        internal readonly Dictionary<string, ProphecyObservation> Observations = new Dictionary<string, ProphecyObservation>(StringComparer.Ordinal);
        internal readonly Dictionary<string, ProphecySourceCompletion> Sources = new Dictionary<string, ProphecySourceCompletion>(StringComparer.Ordinal);
        internal readonly HashSet<string> Joined = new HashSet<string>(StringComparer.Ordinal);
        internal readonly Dictionary<string, ProphecyPacket> Deaths = new Dictionary<string, ProphecyPacket>(StringComparer.Ordinal);
        internal readonly HashSet<string> DeathJoined = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Sorted so the frontier check below walks sequences in ascending order.
        /// </summary>
        internal readonly SortedDictionary<long, ProphecyPublication> Publications = new SortedDictionary<long, ProphecyPublication>();
        internal long MaintenanceRevision = -1L;

        internal OwnerLedger(long world, long character)
        {
            var path = OwnerPath(world, character);
            // Generation state is recovered from the same path before the evidence file is opened.
            GenerationState = ProphecyGenerationEvidence.Recover(path, world, character);
            File = new ProphecyEvidence(path, true);
            if (File.Records.Count == 0)
            {
                Identity = new Header { Schema = 2, World = world, Character = character, Epoch = Guid.NewGuid().ToString("N") };
                File.Append("header", Identity);
                // A new owner's header is flushed at once, before generation state is initialised
                // as new.
                File.FlushPending();
                InitializeOwnerGeneration(this, true);
                return;
            }
            Identity = Read<Header>(File.Records[0], "header");
            // Schema 1 headers must have an empty epoch, while schema 2 needs an N-format GUID;
            // world and character must both match.
            if (Identity.Schema < 1 || Identity.Schema > 2 || Identity.World != world || Identity.Character != character || (Identity.Schema == 1 ? Identity.Epoch != "" : !Guid.TryParseExact(Identity.Epoch, "N", out _)))
                throw new InvalidDataException("Prophecy observation identity changed; original retained.");
            foreach (var record in File.Records.Skip(1))
            {
                // Records consumed by the owner checkpoint handler are not treated as evidence
                // kinds.
                if (ReplayOwnerCheckpoint(this, record)) continue;
                if (record.Kind == "observed")
                {
                    var observation = Read<ProphecyObservation>(record, "observed");
                    ValidateObservation(observation);
                    // An observation must belong to this ledger's character and may appear only
                    // once.
                    if (observation.Character != character || !Observations.TryAdd(ObservationKey(observation), observation))
                        throw new InvalidDataException("Conflicting prophecy owner XP evidence retained.");
                }
                else if (record.Kind == "source")
                {
                    var source = Read<ProphecySourceCompletion>(record, "source");
                    ValidateSource(source);
                    if (!Sources.TryAdd(SourceKey(source.EventId, source.Source), source))
                        throw new InvalidDataException("Conflicting prophecy source manifest retained.");
                }
                else if (record.Kind == "joined")
                {
                    var done = Read<Done>(record, "joined");
                    // A joined receipt must name an observation already replayed, and only once.
                    var key = ObservationKey(done.EventId, character, done.Source);
                    if (!Observations.ContainsKey(key) || !Joined.Add(key))
                        throw new InvalidDataException("Unbound prophecy submission receipt retained.");
                }
                else if (record.Kind == "death-notice")
                {
                    var packet = Read<ProphecyPacket>(record, "death-notice");
                    // A death notice must match this world and character, have a nonzero Source
                    // and a valid event id, and not repeat.
                    if (packet.World != world || packet.Character != character || packet.Source == 0L || !ValidEvent(packet.EventId) || !Deaths.TryAdd(packet.EventId, packet))
                        throw new InvalidDataException("Invalid retained numbered death notice.");
                }
                else if (record.Kind == "death-joined")
                {
                    var done = Read<Done>(record, "death-joined");
                    // Each death notice may be acknowledged once, and only after it appears.
                    if (!Deaths.ContainsKey(done.EventId) || !DeathJoined.Add(done.EventId))
                        throw new InvalidDataException("Unbound numbered death acknowledgement retained.");
                }
                else
                {
                    throw new InvalidDataException("Unknown prophecy owner evidence retained.");
                }
            }
            File.Records.Clear();
            var legacy = Identity.Schema == 1;
            // Migration runs before the frontier check, so the check sees migrated state.
            if (legacy) MigrateOwner(this);
            var expected = Ack;
            // Publications must be exactly Ack+1, Ack+2 and so on, e.g. Ack 4 with keys 5, 6, 7
            // passes while keys 5, 7 fail; the MaxValue test keeps ++expected from overflowing.
            foreach (var sequence in Publications.Keys)
                if (expected == long.MaxValue || sequence != ++expected)
                    throw new InvalidDataException("A prophecy owner publication is missing; original retained.");
            // The last contiguous sequence must reach Last exactly; with no publications, Last
            // must equal Ack.
            if (expected != Last) throw new InvalidDataException("The prophecy owner frontier exceeds its pending records; original retained.");
            if (legacy)
            {
                Dirty = true;
                CompactOwner(this);
            }
            // Generation state is initialised as existing only after any legacy compaction.
            InitializeOwnerGeneration(this, false);
        }

        public void Dispose() { File.Dispose(); }
    }

    private sealed class PublisherReset
    {
        public long Character;
        public long Generation;
        public long DismissedBefore;
        public long AbandonBefore;
        public string PreviousStream = "";
        public string Stream = "";
        public string CharacterEpoch = "";
    }

    /// <summary>
    /// Shrine credits are matched against these fields one by one; Before stays -1 for records of
    /// the older shrine kind.
    /// </summary>
    private sealed class ShrineFence
    {
        public long Character;
        public int Floor;
        public int Rank;
        public bool JournalPending;
        public string EventId = "";
        public string Run = "";
        public string Epoch = "";
        public int Before = -1;
    }
}
