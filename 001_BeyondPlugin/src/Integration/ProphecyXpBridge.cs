/*
 * Maintains durable XP-credit ledgers for a host and for a single owning character, and prunes
 * their old archives in the background. Journal records are replayed one at a time into the host
 * ledger (births, proofs, credit streams, issuances, publishers, publications) or the owner ledger
 * (frontier and pending publications), and any record that conflicts with what earlier records
 * built throws InvalidDataException. Owner publications get consecutive sequence numbers, are
 * indexed by event identity, and are dropped as a prefix once acknowledged. Archive pruning keeps
 * one job per owner directory in a dictionary and a queue; ArchiveRetentionTick, called
 * repeatedly, runs at most one prune task at a time and requeues jobs until each pass completes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Beyond.Plugin.Runtime;
using Beyond.Core;
using HarmonyLib;
using UnityEngine;
using ProphecyPacket = Beyond.Plugin.Runtime.ProphecyPacket;

namespace Beyond.Plugin.Integration
// Durable exact-event settlement for PathOfValheiman combat progression.
// Beyond buffers the host's precise XP authorization once and finishes after
// insertion, so a legacy battle report cannot delete the notification first.
{
    internal static partial class ProphecyXpBridge
    {
        /// <summary>
        /// Set together when a prune task starts and cleared together when its result is consumed,
        /// so at most one prune runs at any moment.
        /// </summary>
        private static ArchiveRetentionWork _archiveRetentionWork;
        private static Task<ProphecyGenerationEvidence.RetentionResult>
            _archiveRetentionTask;
        private const string BirthKey = "mellarel.beyond.prophecy.birth";
        private const string TokenStart = " [BeyondXP:";
        private static HarmonyLib.Harmony _patches;
        private static BepInEx.Logging.ManualLogSource _log;
        private static Func<ProphecyCredit, bool> _accept;
        private static bool _ready;
        /// <summary>
        /// ThreadStatic gives each thread its own copy of these three fields, starting as null on
        /// every thread.
        /// </summary>
        [ThreadStatic] private static SourceScope _source;
        [ThreadStatic] private static ReceiveScope _receiving;
        [ThreadStatic] private static XpCapture _capture;
        private static Player _preparedDismissalOwner;
        private static long _preparedDismissalFloor;

        private const string Channel = "mellarel.beyond.prophecy.credit.v3";
        private const int Window = 32;
        private static ZRoutedRpc _registered;
        private static long _protocolWorld;
        private static HostLedger _hostEvidence;
        private static OwnerLedger _ownerEvidence;
        private static long _incomingBase;
        private static double _nextProtocol;
        private static int _deliveryCursor;

        /// <summary>
        /// Null ledgers report zero through ?. and ??, but Births, Incoming and
        /// ArchiveRetentionJobs are read directly and must already exist.
        /// </summary>
        internal static string QueueDiagnostics()
            => "Live Beyond XP queues: owner="
               + (_ownerEvidence?.Publications.Count ?? 0)
               + ", proofs=" + (_hostEvidence?.Proofs.Count ?? 0)
               + ", pendingProofs=" + (_hostEvidence?.Pending.Count ?? 0)
               + ", creditEvents=" + (_hostEvidence?.PendingCreditsByEvent.Count ?? 0)
               + ", births=" + Births.Count + ", incoming=" + Incoming.Count
               + ", archiveJobs=" + ArchiveRetentionJobs.Count + ".";

        /// <summary>
        /// Keeps one job per owner directory. When a job exists, a newer generation only raises its
        /// Generation and sets Repeat so another full pass follows the current one: with an active
        /// job at 3, a request for 5 makes it 5 with Repeat set, while a request for 2 or 3 changes
        /// nothing.
        /// </summary>
        private static void ScheduleArchiveRetention(Header identity)
        {
            string baseDirectory = OwnerPath(identity.World, identity.Character);
            if (ArchiveRetentionJobs.TryGetValue(baseDirectory, out ArchiveRetentionWork active))
            {
                if (identity.Generation > active.Generation)
                {
                    active.Generation = identity.Generation;
                    active.Repeat = true;
                }
                return;
            }

            // At most 16 directories are tracked at once; further requests are dropped until a
            // finished or failed job is removed from ArchiveRetentionJobs.
            if (ArchiveRetentionJobs.Count >= 16) return;
            var work = new ArchiveRetentionWork
            {
                Path = baseDirectory,
                World = identity.World,
                Character = identity.Character,
                Generation = identity.Generation
            };
            // The dictionary deduplicates by path and the queue sets processing order; both must
            // hold the job.
            ArchiveRetentionJobs.Add(baseDirectory, work);
            ArchiveRetentionQueue.Enqueue(work);
        }

        /// <summary>
        /// Unscaled time keeps the retry delays independent of Unity's time scale. A tick first
        /// consumes a finished prune result, then starts at most one new prune.
        /// </summary>
        private static void ArchiveRetentionTick()
        {
            double now = Time.unscaledTimeAsDouble;
            if (_archiveRetentionTask != null)
            {
                // While a prune is still running nothing else happens this tick, including
                // starting other jobs.
                if (!_archiveRetentionTask.IsCompleted) return;
                Task<ProphecyGenerationEvidence.RetentionResult> completed =
                    _archiveRetentionTask;
                ArchiveRetentionWork work = _archiveRetentionWork;
                // The slot is freed before the result is read, so a faulted task cannot block
                // later prunes.
                _archiveRetentionTask = null;
                _archiveRetentionWork = null;
                try
                {
                    // GetAwaiter().GetResult() rethrows the task's own exception rather than an
                    // AggregateException; the catch below handles it.
                    ProphecyGenerationEvidence.RetentionResult result =
                        completed.GetAwaiter().GetResult();
                    // Counts add up across pages so the log line reports the totals for the whole
                    // pass.
                    work.Files += result.PrunedFiles;
                    work.Archives += result.PrunedArchives;
                    work.Preserved += result.Preserved;
                    if (result.Complete)
                    {
                        work.Cursor.Dispose();
                        // Logs only when something was pruned or kept back.
                        if (work.Files > 0 || work.Preserved > 0)
                            _log?.LogInfo("Beyond obsolete XP archive cleanup: files="
                                          + work.Files + ", archives=" + work.Archives
                                          + ", unknown/protected=" + work.Preserved
                                          + ". Current and preceding committed recovery remain.");
                        // A newer generation arrived while this pass was running, so the job
                        // restarts with a fresh cursor and zeroed counts one second later;
                        // otherwise removing the path lets a later schedule create a new job.
                        if (work.Repeat)
                        {
                            work.Cursor = new ProphecyGenerationEvidence.RetentionCursor();
                            work.Repeat = false;
                            work.Files = work.Archives = work.Preserved = 0;
                            work.Next = now + 1d;
                            ArchiveRetentionQueue.Enqueue(work);
                        }
                        else ArchiveRetentionJobs.Remove(work.Path);
                    }
                    else
                    {
                        // Keep the same asynchronous cursor across bounded pages.
                        work.Next = now + (result.Deferred > 0 ? 30d : .25d);
                        // With now at 100, a page that reports deferred items makes the job due at
                        // 130, otherwise at 100.25. The job stays in ArchiveRetentionJobs
                        // meanwhile, so new schedules only raise its generation.
                        ArchiveRetentionQueue.Enqueue(work);
                    }
                }
                catch (Exception exception)
                {
                    // On failure the job is dropped and not requeued; a later
                    // ScheduleArchiveRetention for the same path starts over with a new job.
                    work.Cursor.Dispose();
                    ArchiveRetentionJobs.Remove(work.Path);
                    _log?.LogWarning("Beyond optional old XP archive cleanup paused; "
                                     + "remaining files retained: " + exception.Message);
                }
            }

            // Snapshotting the count makes each queued job get looked at no more than once per
            // tick; jobs not yet due rotate to the back.
            int attempts = ArchiveRetentionQueue.Count;
            while (attempts-- > 0)
            {
                ArchiveRetentionWork work = ArchiveRetentionQueue.Dequeue();
                if (now < work.Next)
                {
                    ArchiveRetentionQueue.Enqueue(work);
                    continue;
                }
                // The first due job starts on the thread pool. The lambda captures the local work,
                // and the return keeps this to a single running task.
                _archiveRetentionWork = work;
                _archiveRetentionTask = Task.Run(() =>
                    ProphecyGenerationEvidence.PruneColdArchives(
                        work.Path, work.World, work.Character, work.Cursor, 8, 8));
                return;
            }
        }

        /// <summary>
        /// False when the plugin instance or its runtime is null.
        /// </summary>
        private static bool ActiveRun(string run)
            => BeyondPlugin.Instance?.Runtime is { } runtime && runtime.ActiveRun(run);

        /// <summary>
        /// Releases credits from the front of the stream's list. With stream.Ack 10, three held
        /// credits and ack 12, two credits are released and their per-event pending counts
        /// decremented, one credit remains, and Ack becomes 12. A gap too large for int throws
        /// OverflowException from the checked cast; a negative gap or one beyond the held count
        /// throws InvalidDataException.
        /// </summary>
        private static void AdvanceCreditAck(HostLedger host, StreamState stream, long ack)
        {
            int released = checked((int)(ack - stream.Ack));
            if (released < 0 || released > stream.Credits.Count)
                throw new System.IO.InvalidDataException("Invalid prophecy credit checkpoint.");
            for (int index = 0; index < released; ++index)
                TrackPendingCredit(host, stream.Credits[index].EventId, -1);
            stream.Credits.RemoveRange(0, released);
            stream.Ack = ack;
        }

        /// <summary>
        /// Applies one journal record to the host ledger and returns false for kinds it does not
        /// know. Records depend on earlier ones: stream-v2 must precede that character's
        /// pending-credit, host-v2 must set NextProof before proof-v2 orders are checked, and a
        /// publisher record must precede its publications.
        /// </summary>
        private static bool ReplayCheckpoint(HostLedger host, ProphecyEvidence.Record record)
        {
            switch (record.Kind)
            {
                case "host-v2":
                    // NextProof is the exclusive upper bound for proof orders restored later.
                    HostCheckpoint checkpoint = Read<HostCheckpoint>(record, "host-v2");
                    if (host.Identity.Schema != 2 || checkpoint.NextProof < 0)
                        throw new System.IO.InvalidDataException("Invalid prophecy host checkpoint.");
                    host.NextProof = checkpoint.NextProof;
                    return true;
                case "birth-v2":
                    BirthCheckpoint birth = Read<BirthCheckpoint>(record, "birth-v2");
                    // The event id must decode to this world and to the checkpoint's run and
                    // actor. Floor must lie in 1..20, and each event may be born only once. An
                    // early Rift birth needs the host policy, the Rift flag and the floor from
                    // LootFloor(0).
                    if (!DecodeEvent(birth.Event, out long birthWorld, out string birthRun,
                            out ZDOID birthActor) || birthWorld != host.Identity.World ||
                        birthRun != birth.Run || birth.User != birthActor.UserID ||
                        birth.Id != birthActor.ID || birth.Prefab == 0 ||
                        birth.Floor is < 1 or > 20 || Births.ContainsKey(birth.Event) ||
                        (birth.EarlyRift &&
                         (!host.EarlyRiftPolicy || !birth.Rift ||
                          birth.Floor != RiftTierProfile.LootFloor(0))))
                        throw new System.IO.InvalidDataException("Invalid prophecy live birth checkpoint.");
                    // Paid Rift births need the host policy, the Rift flag, no early flag and
                    // floor 20.
                    if (birth.PaidRift &&
                        (!host.PaidRiftPolicy || !birth.Rift || birth.EarlyRift ||
                         birth.Floor != 20))
                        throw new System.IO.InvalidDataException(
                            "Paid Rift birth lacks its durable policy fence.");
                    // Halved Favor needs the host policy and no paid flag, and Rift must equal
                    // EarlyRift, so both flags are set or both are clear.
                    if (birth.HalfFavor && (!host.HalfFavorPolicy || birth.PaidRift ||
                                            birth.Rift != birth.EarlyRift))
                        throw new System.IO.InvalidDataException(
                            "Halved Favor birth lacks its durable policy fence.");
                    Births.Add(birth.Event, new Birth
                    {
                        Event = birth.Event, Run = birthRun, Id = birthActor,
                        Prefab = birth.Prefab, Floor = birth.Floor,
                        Named = birth.Named, Authority = birth.Authority,
                        Rift = birth.Rift, EarlyRift = birth.EarlyRift,
                        PaidRift = birth.PaidRift, HalfFavor = birth.HalfFavor
                    });
                    return true;
                case "birth-done":
                    // Retirement must match a known birth that has no outstanding proof; the
                    // event's indexed host observations are dropped with it.
                    Done birthDone = Read<Done>(record, "birth-done");
                    if (!Births.Remove(birthDone.EventId) ||
                        host.Proofs.ContainsKey(birthDone.EventId))
                        throw new System.IO.InvalidDataException("Unbound prophecy live actor retirement.");
                    RemoveHostObservations(host, birthDone.EventId);
                    return true;
                case "proof-v2":
                    ProofCheckpoint proof = Read<ProofCheckpoint>(record, "proof-v2");
                    // Order must lie in [0, NextProof) and be unused, each event may hold one
                    // proof, and Finished must list distinct characters that all appear in the
                    // proof's Characters.
                    ValidateProof(proof.Proof);
                    ValidateEarlyRiftProof(host, proof.Proof);
                    if (host.Identity.Schema != 2 || proof.Order < 0 ||
                        proof.Order >= host.NextProof || proof.Finished == null ||
                        proof.Finished.Distinct().Count() != proof.Finished.Length ||
                        proof.Finished.Any(c => !proof.Proof.Characters.Contains(c)) ||
                        host.Proofs.ContainsKey(proof.Proof.EventId) ||
                        host.ProofOrder.Any(p => p.Order == proof.Order))
                        throw new System.IO.InvalidDataException("Invalid prophecy pending proof checkpoint.");
                    var restored = new HostProof
                    {
                        Proof = proof.Proof,
                        Order = proof.Order,
                        Legacy = proof.Legacy,
                        ClearSatisfied = proof.ClearSatisfied
                    };
                    foreach (long character in proof.Finished) restored.Finished.Add(character);
                    host.Proofs.Add(proof.Proof.EventId, restored);
                    host.ProofOrder.Add(restored);
                    return true;
                case "stream-v2":
                    // The stream id must be the host epoch, a colon and the character in invariant
                    // culture: epoch "e" with character 42 gives "e:42". Last must not be below
                    // Ack and may exceed it by at most 32,768. TryAdd rejects a second frontier
                    // for the same character.
                    CreditCheckpoint stream = Read<CreditCheckpoint>(record, "stream-v2");
                    if (host.Identity.Schema != 2 || stream.Character == 0 ||
                        stream.Ack < 0 || stream.Last < stream.Ack ||
                        stream.Last - stream.Ack > 32_768 ||
                        stream.Stream != host.Identity.Epoch + ":"
                        + stream.Character.ToString(CultureInfo.InvariantCulture) ||
                        !host.Streams.TryAdd(stream.Character, new StreamState
                        {
                            Id = stream.Stream, Ack = stream.Ack, Last = stream.Last
                        }))
                        throw new System.IO.InvalidDataException("Invalid prophecy stream frontier.");
                    return true;
                case "pending-credit":
                    // The conversion rate must be valid under the host's recorded policy, and the
                    // early Rift flag must agree with any proof for the same event. An early
                    // credit also needs the host policy and a proof marked early.
                    var credit = Read<ProphecyCredit>(record, "pending-credit");
                    ValidateCredit(credit);
                    if (!ProphecyFavorConversion.ValidJournalRate(
                            credit.XpPerFavor, credit.Floor, credit.RewardTier,
                            credit.EarlyRift, RatePolicy(host), true, credit.PaidRift,
                            credit.HalfFavor))
                        throw new System.IO.InvalidDataException(
                            "Pending Prophecy credit lacks its frozen conversion policy.");
                    ValidatePaidRiftCredit(host, credit);
                    if (host.Proofs.TryGetValue(credit.EventId, out HostProof paidRiftProof) &&
                        paidRiftProof.Proof.EarlyRift != credit.EarlyRift)
                        throw new System.IO.InvalidDataException(
                            "Pending Prophecy credit changed its frozen early Rift source.");
                    if (credit.EarlyRift)
                    {
                        if (!host.EarlyRiftPolicy ||
                            !host.Proofs.TryGetValue(credit.EventId, out HostProof riftProof) ||
                            !riftProof.Proof.EarlyRift)
                            throw new System.IO.InvalidDataException(
                                "Pending early Rift credit lacks its frozen source policy.");
                    }
                    // Credits must be contiguous: with Ack 5 and two held credits the next
                    // sequence must be 8, and Last must be at least 8.
                    if (!host.Streams.TryGetValue(credit.Character, out StreamState restoredStream) ||
                        credit.Stream != restoredStream.Id ||
                        credit.Sequence != restoredStream.Ack + restoredStream.Credits.Count + 1L ||
                        credit.Sequence > restoredStream.Last)
                        throw new System.IO.InvalidDataException("Invalid pending prophecy authorization checkpoint.");
                    restoredStream.Credits.Add(credit);
                    // Raises the event's pending-credit count; AdvanceCreditAck lowers it when the
                    // credit is acknowledged.
                    TrackPendingCredit(host, credit.EventId, 1);
                    return true;
                case "issued-v2":
                    Done issued = Read<Done>(record, "issued-v2");
                    // Character must be nonzero and each event and character pair may be issued
                    // once.
                    if (issued.Character == 0 ||
                        !host.Issued.Add(IssueKey(issued.EventId, issued.Character)))
                        throw new System.IO.InvalidDataException("Duplicate prophecy issuance checkpoint.");
                    return true;
                case "publisher-v2":
                case "publisher-v3":
                    // Both publisher kinds share one checkpoint shape; passing record.Kind makes
                    // Read check against the record's actual kind.
                    RestorePublisher(host, Read<PublicationCheckpoint>(record, record.Kind));
                    return true;
                case "publisher-reset":
                    ApplyPublisherReset(host, Read<PublisherReset>(record, "publisher-reset"), false);
                    return true;
                case "retired-batch":
                    ApplyRetirement(host, Read<RetirementBatch>(record, "retired-batch"));
                    return true;
                case "run-retired":
                    ApplyRunRetirement(host, Read<Done>(record, "run-retired").EventId);
                    return true;
                case "publication":
                    // The publication must belong to an existing publisher stream, fall inside its
                    // frontier window, and not already be done or pending. It then joins
                    // PendingPublications in replay order.
                    var publication = Read<ProphecyPublication>(record, "publication");
                    ValidatePublication(publication);
                    if (!host.Publications.TryGetValue(publication.Character, out PublicationStream active) ||
                        publication.Stream != active.Id ||
                        !active.Frontier.InWindow(publication.Sequence) ||
                        active.Frontier.Done(publication.Sequence) ||
                        !active.Pending.TryAdd(publication.Sequence, publication))
                        throw new System.IO.InvalidDataException("Invalid prophecy publication checkpoint.");
                    host.PendingPublications.Enqueue((publication.Character,
                        publication.Sequence));
                    return true;
                case "published":
                    // Completion must match a pending publication; its sequence is then marked
                    // done in the frontier.
                    Done published = Read<Done>(record, "published");
                    if (!host.Publications.TryGetValue(published.Character, out PublicationStream pending) ||
                        !pending.Pending.Remove(published.Sequence))
                        throw new System.IO.InvalidDataException("Unbound prophecy publication completion.");
                    pending.Frontier.Complete(published.Sequence);
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// The stream must parse as a GUID in "N" form, and AbandonBefore must not exceed
        /// DismissedBefore. A second record for the same character may only fill in LegacyLast: the
        /// existing stream must still hold -1, the new value must be at least 0, and every other
        /// field must match exactly.
        /// </summary>
        private static void RestorePublisher(HostLedger host, PublicationCheckpoint checkpoint)
        {
            if (checkpoint.Character == 0 ||
                !Guid.TryParseExact(checkpoint.Stream, "N", out _) ||
                checkpoint.LegacyLast < -1 ||
                checkpoint.Completed == null ||
                checkpoint.Generation < 0 ||
                checkpoint.DismissedBefore < 0 ||
                checkpoint.AbandonBefore < 0 ||
                checkpoint.AbandonBefore > checkpoint.DismissedBefore)
                throw new System.IO.InvalidDataException("Invalid prophecy publisher identity.");
            if (host.Publications.TryGetValue(checkpoint.Character, out PublicationStream existing))
            {
                if (existing.Id != checkpoint.Stream || existing.LegacyLast != -1 ||
                    checkpoint.LegacyLast < 0 || existing.Frontier.Ack != checkpoint.Ack ||
                    existing.Generation != checkpoint.Generation ||
                    existing.DismissedBefore != checkpoint.DismissedBefore ||
                    existing.AbandonBefore != checkpoint.AbandonBefore ||
                    !existing.Frontier.Completed.SequenceEqual(checkpoint.Completed))
                    throw new System.IO.InvalidDataException("Conflicting prophecy publisher baseline.");
                existing.LegacyLast = checkpoint.LegacyLast;
                return;
            }
            // A host keeps at most 128 publishers; the next new one throws instead of being added.
            if (host.Publications.Count >= 128)
                throw new System.IO.InvalidDataException("Prophecy publisher capacity reached; pending evidence retained.");
            host.Publications.Add(checkpoint.Character, new PublicationStream
            {
                Id = checkpoint.Stream, LegacyLast = checkpoint.LegacyLast,
                Generation = checkpoint.Generation,
                DismissedBefore = checkpoint.DismissedBefore,
                AbandonBefore = checkpoint.AbandonBefore,
                Frontier = new ProphecySequenceFrontier(
                    checkpoint.Ack, checkpoint.Completed)
            });
        }

        /// <summary>
        /// Owner counterpart of ReplayCheckpoint. The frontier must satisfy 0 ≤ Ack ≤ Last and 0 ≤
        /// LegacyLast ≤ Last.
        /// </summary>
        private static bool ReplayOwnerCheckpoint(OwnerLedger owner, ProphecyEvidence.Record record)
        {
            if (record.Kind is "owner-v2" or "owner-v3")
            {
                OwnerCheckpoint checkpoint = Read<OwnerCheckpoint>(record, record.Kind);
                if (owner.Identity.Schema != 2 || checkpoint.Ack < 0 ||
                    checkpoint.Last < checkpoint.Ack || checkpoint.LegacyLast < 0 ||
                    checkpoint.LegacyLast > checkpoint.Last)
                    throw new System.IO.InvalidDataException("Invalid prophecy owner frontier.");
                owner.Ack = checkpoint.Ack; owner.Last = checkpoint.Last;
                owner.LegacyLast = checkpoint.LegacyLast;
                return true;
            }
            if (record.Kind == "publication")
            {
                var publication = Read<ProphecyPublication>(record, "publication");
                ValidatePublication(publication);
                // A publication must match the owner's epoch and character, lie above Ack and fit
                // under 65,536 pending entries. Last rises to the highest sequence seen, and
                // IndexOwner rejects a second pending entry with the same identity.
                if (owner.Identity.Schema != 2 || publication.Stream != owner.Identity.Epoch ||
                    publication.Character != owner.Identity.Character ||
                    publication.Sequence <= owner.Ack || owner.Publications.Count >= 65_536 ||
                    !owner.Publications.TryAdd(publication.Sequence, publication))
                    throw new System.IO.InvalidDataException("Invalid prophecy owner publication.");
                owner.Last = Math.Max(owner.Last, publication.Sequence);
                IndexOwner(owner, publication);
                return true;
            }
            if (record.Kind == "published")
            {
                // Acknowledges every publication up to Sequence, which must lie in (Ack, Last].
                Done complete = Read<Done>(record, "published");
                if (complete.Sequence <= owner.Ack || complete.Sequence > owner.Last)
                    throw new System.IO.InvalidDataException("Invalid prophecy owner acknowledgement.");
                RemoveOwnerPrefix(owner, complete.Sequence);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Exactly one of Observation, Completion or Death must be set, and Kind must name that
        /// payload. For example, Kind "observed" carrying only a Completion passes the count check,
        /// matches no branch and throws as an unknown kind.
        /// </summary>
        private static void ValidatePublication(ProphecyPublication publication)
        {
            if (publication == null || !Guid.TryParseExact(publication.Stream, "N", out _) ||
                publication.Character == 0 || publication.Sequence < 1 ||
                ((publication.Observation != null ? 1 : 0) + (publication.Completion != null ? 1 : 0)
                 + (publication.Death != null ? 1 : 0)) != 1)
                throw new System.IO.InvalidDataException("Invalid prophecy publication identity.");
            if (publication.Kind == "observed" && publication.Observation != null)
            {
                ValidateObservation(publication.Observation);
                if (publication.Observation.Character != publication.Character)
                    throw new System.IO.InvalidDataException("Foreign prophecy observation publication.");
                return;
            }
            if (publication.Kind == "manifest" && publication.Completion != null)
            {
                ValidateSource(publication.Completion);
                return;
            }
            if (publication.Kind == "death" && publication.Death != null)
            {
                var death = publication.Death;
                // The death must be in the current world, and the run and actor decoded from its
                // event id must equal the packet's own fields.
                if (death.World != CurrentWorld || death.Character != publication.Character ||
                    death.Source == 0 || !DecodeEvent(death.EventId, out _, out string deathRun,
                        out ZDOID deathActor) || death.Run != deathRun ||
                    death.ActorUser != deathActor.UserID || death.ActorId != deathActor.ID ||
                    death.Prefab == 0)
                    throw new System.IO.InvalidDataException("Invalid prophecy death publication.");
                return;
            }
            throw new System.IO.InvalidDataException("Unknown prophecy publication kind.");
        }

        /// <summary>
        /// Depends on a validated publication carrying exactly one payload; falls through to Death
        /// when the other two are null.
        /// </summary>
        private static string PublicationEvent(ProphecyPublication publication)
            => publication.Observation?.EventId ?? publication.Completion?.EventId
               ?? publication.Death.EventId;

        private static void IndexOwner(OwnerLedger owner, ProphecyPublication publication)
        {
            // Each kind has its own index: observations by observation key, completions by event
            // and source, deaths by event id. Any unrecognised kind counts as not added and
            // throws.
            bool added = publication.Kind switch
            {
                "observed" => owner.Observations.TryAdd(ObservationKey(publication.Observation), publication.Observation),
                "manifest" => owner.Sources.TryAdd(SourceKey(publication.Completion.EventId,
                    publication.Completion.Source), publication.Completion),
                "death" => owner.Deaths.TryAdd(publication.Death.EventId, publication.Death),
                _ => false
            };
            if (!added) throw new System.IO.InvalidDataException("Duplicate prophecy owner pending identity.");
        }

        /// <summary>
        /// Overwrites the caller's Character, Stream and Sequence with the owner's identity and the
        /// next number. Validation and the file append run before memory changes, so a failed
        /// append leaves the in-memory ledger untouched. MigrateOwner passes persist false.
        /// </summary>
        private static void PublishOwner(OwnerLedger owner, ProphecyPublication publication, bool persist = true)
        {
            // The long.MaxValue check keeps Last + 1 from overflowing.
            if (owner.Last == long.MaxValue || owner.Publications.Count >= 65_536)
                throw new System.IO.InvalidDataException("Prophecy pending submissions reached their bound; exact evidence retained.");
            publication.Character = owner.Identity.Character;
            publication.Stream = owner.Identity.Epoch;
            publication.Sequence = owner.Last + 1;
            ValidatePublication(publication);
            if (persist) owner.File.Append("publication", publication);
            owner.Last = publication.Sequence;
            owner.Publications.Add(publication.Sequence, publication);
            IndexOwner(owner, publication);
            owner.Dirty = true;
        }

        private static void RemoveOwnerPrefix(OwnerLedger owner, long acknowledged)
        {
            // TakeWhile stops at the first key above acknowledged. ToArray snapshots the entries
            // because the loop removes from the same collection it reads.
            foreach (KeyValuePair<long, ProphecyPublication> item in owner.Publications
                         .TakeWhile(p => p.Key <= acknowledged).ToArray())
            {
                ProphecyPublication publication = item.Value;
                if (publication.Observation != null)
                    owner.Observations.Remove(ObservationKey(publication.Observation));
                if (publication.Completion != null)
                    owner.Sources.Remove(SourceKey(publication.Completion.EventId,
                        publication.Completion.Source));
                if (publication.Death != null) owner.Deaths.Remove(publication.Death.EventId);
                owner.Publications.Remove(item.Key);
                // Acknowledged completions also clear this actor's terminal and manifest tracking.
                if (publication.Completion != null && DecodeEvent(publication.Completion.EventId,
                        out _, out _, out ZDOID actor))
                {
                    TerminalActors.Remove(actor);
                    RequestedTerminalActors.Remove(actor);
                    AwaitingManifest.Remove(publication.Completion.EventId);
                }
            }
            // Ack advances even when no entries were removed.
            owner.Ack = acknowledged;
            owner.Dirty = true;
        }

        /// <summary>
        /// Converts legacy owner state to schema 2. It snapshots observations and deaths not yet
        /// joined plus all sources, clears every index, and takes the epoch from the generation
        /// state or a new GUID. It then republishes observations, sources and deaths in that order
        /// without writing each to file. Starting from Last 0 with two observations and one source,
        /// it assigns sequences 1 to 3 and LegacyLast 3.
        /// </summary>
        private static void MigrateOwner(OwnerLedger owner)
        {
            ProphecyObservation[] observations = owner.Observations
                .Where(p => !owner.Joined.Contains(p.Key)).Select(p => p.Value).ToArray();
            ProphecySourceCompletion[] sources = owner.Sources.Values.ToArray();
            ProphecyPacket[] deaths = owner.Deaths
                .Where(p => !owner.DeathJoined.Contains(p.Key)).Select(p => p.Value).ToArray();
            owner.Observations.Clear(); owner.Sources.Clear(); owner.Deaths.Clear();
            owner.Joined.Clear(); owner.DeathJoined.Clear();
            if (owner.GenerationState is { Generation: not 0 })
                throw new System.IO.InvalidDataException("A legacy Prophecy owner cannot replace a newer generation.");
            owner.Identity.Schema = 2;
            owner.Identity.Epoch = owner.GenerationState?.Stream ?? Guid.NewGuid().ToString("N");
            foreach (ProphecyObservation observation in observations)
                PublishOwner(owner, new ProphecyPublication
                    { Kind = "observed", Observation = observation, Legacy = true }, false);
            foreach (ProphecySourceCompletion completion in sources)
                PublishOwner(owner, new ProphecyPublication
                    { Kind = "manifest", Completion = completion, Legacy = true }, false);
            foreach (ProphecyPacket packet in deaths)
                PublishOwner(owner, new ProphecyPublication
                    { Kind = "death", Death = packet, Legacy = true }, false);
            owner.LegacyLast = owner.Last;
        }

        /// <summary>
        /// Inverse of RestorePublisher: captures the frontier's Ack and completed snapshot together
        /// with the stream's identity and fences.
        /// </summary>
        private static PublicationCheckpoint PublisherCheckpoint(long character, PublicationStream stream)
            => new PublicationCheckpoint
            {
                Character = character, Stream = stream.Id,
                Ack = stream.Frontier.Ack,
                Completed = stream.Frontier.Snapshot(),
                LegacyLast = stream.LegacyLast, Generation = stream.Generation,
                DismissedBefore = stream.DismissedBefore,
                AbandonBefore = stream.AbandonBefore
            };

        /// <summary>
        /// Maps each event id to the set of its observation keys, created on first use and compared
        /// ordinally, so RemoveHostObservations can drop them all at once.
        /// </summary>
        private static void IndexHostObservation(HostLedger host, ProphecyObservation observation)
        {
            if (!host.ObservedByEvent.TryGetValue(observation.EventId, out HashSet<string> observed))
                host.ObservedByEvent.Add(observation.EventId, observed = new HashSet<string>(StringComparer.Ordinal));
            observed.Add(ObservationKey(observation));
        }

        /// <summary>
        /// Does nothing for an event with no indexed observations; otherwise removes each key from
        /// host.Observations, then the index entry.
        /// </summary>
        private static void RemoveHostObservations(HostLedger host, string eventId)
        {
            if (!host.ObservedByEvent.TryGetValue(eventId, out HashSet<string> observed)) return;
            foreach (string key in observed) host.Observations.Remove(key);
            host.ObservedByEvent.Remove(eventId);
        }
    }
}
