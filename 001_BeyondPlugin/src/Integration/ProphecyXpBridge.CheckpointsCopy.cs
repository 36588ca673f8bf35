/*
 * Rebuilds the Prophecy XP credit ledgers from append-only checkpoint records, keeps them current
 * during play, and runs a throttled cleanup of old archives. ReplayCheckpoint applies host-side
 * record kinds to a HostLedger (births, proofs, per-character credit streams, issuance keys,
 * publisher baselines and publications). ReplayOwnerCheckpoint applies owner-side kinds to an
 * OwnerLedger. Both throw InvalidDataException when a record breaks a bound or an ordering rule,
 * and return false for kinds they do not handle. At runtime PublishOwner, PersistBirth and
 * RetireRiftBirth append a record before changing memory. Each ArchiveRetentionTick call harvests
 * one finished prune task, then starts at most one due job.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Beyond.Core;
using Beyond.Plugin.Runtime;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Entities;

namespace Beyond.Plugin.Integration;

internal static partial class ProphecyXpBridge
{
    /// <summary>
    /// The job whose prune task is in flight. It is set together with _archiveRetentionTask and
    /// cleared with it, so at most one prune runs at a time.
    /// </summary>
    private static ArchiveRetentionWork? _archiveRetentionWork;
    private static Task<ProphecyGenerationEvidence.RetentionResult>? _archiveRetentionTask;

    private const string BirthKey = "mellarel.beyond.prophecy.birth";
    private const string TokenStart = " [BeyondXP:";
    private static Harmony? _patches;
    private static ManualLogSource? _log;
    /// <summary>
    /// Starts by rejecting every credit, so nothing is accepted until this delegate is replaced.
    /// </summary>
    private static Func<ProphecyCredit, bool> _accept = _ => false;
    private static bool _ready;
    /// <summary>
    /// ThreadStatic fields start as null on each thread, and a value set on one thread is invisible
    /// to the others.
    /// </summary>
    [ThreadStatic] private static SourceScope? _source;
    [ThreadStatic] private static ReceiveScope? _receiving;
    [ThreadStatic] private static XpCapture? _capture;
    private static Player? _preparedDismissalOwner;
    private static long _preparedDismissalFloor;

    private const string Channel = "mellarel.beyond.prophecy.credit.v3";
    private const int Window = 32;
    private static ZRoutedRpc? _registered;
    private static long _protocolWorld = -1L;
    private static HostLedger? _hostEvidence;
    private static OwnerLedger? _ownerEvidence;
    private static long _incomingBase = 1L;
    private static double _nextProtocol;
    private static int _deliveryCursor;

    /// <summary>
    /// Missing ledgers count as zero through the null-conditional operators, so this string can be
    /// built before any evidence is loaded.
    /// </summary>
    internal static string QueueDiagnostics()
        => "Live Beyond XP queues: owner=" + (_ownerEvidence?.Publications.Count ?? 0) +
            ", proofs=" + (_hostEvidence?.Proofs.Count ?? 0) + ", pendingProofs=" +
            (_hostEvidence?.Pending.Count ?? 0) + ", creditEvents=" +
            (_hostEvidence?.PendingCreditsByEvent.Count ?? 0) + ", births=" + Births.Count +
            ", incoming=" + Incoming.Count + ", archiveJobs=" +
            ArchiveRetentionJobs.Count + ".";

    /// <summary>
    /// Keeps one job per owner file path. A request for a path that already has a job never adds a
    /// second entry; it can only raise that job's target generation.
    /// </summary>
    private static void ScheduleArchiveRetention(Header identity)
    {
        string path = OwnerPath(identity.World, identity.Character);
        if (ArchiveRetentionJobs.TryGetValue(path, out ArchiveRetentionWork active))
        {
            // A newer generation sets Repeat, so the tick starts a fresh pass after the current
            // one finishes. An equal or older generation is ignored.
            if (identity.Generation > active.Generation)
            {
                active.Generation = identity.Generation;
                active.Repeat = true;
            }
            return;
        }

        // At most 16 paths are tracked. A request beyond that is dropped, not queued, and has to
        // be scheduled again later.
        if (ArchiveRetentionJobs.Count >= 16)
        {
            return;
        }
        ArchiveRetentionWork work = new()
        {
            Path = path,
            World = identity.World,
            Character = identity.Character,
            Generation = identity.Generation
        };
        ArchiveRetentionJobs.Add(path, work);
        ArchiveRetentionQueue.Enqueue(work);
    }

    /// <summary>
    /// Works in two phases within one call: it first collects a finished task's result and requeues
    /// or retires its job, then falls through to start the next job whose Next time has passed.
    /// </summary>
    private static void ArchiveRetentionTick()
    {
        var now = UnityEngine.Time.unscaledTimeAsDouble;
        if (_archiveRetentionTask != null)
        {
            // A running task ends the call, which is what keeps prune passes from overlapping.
            if (!_archiveRetentionTask.IsCompleted)
            {
                return;
            }
            Task<ProphecyGenerationEvidence.RetentionResult> task =
                _archiveRetentionTask;
            ArchiveRetentionWork? done = _archiveRetentionWork;
            // Both slots are cleared before GetResult, so a task that faulted does not leave the
            // slot occupied and block later jobs.
            _archiveRetentionTask = null;
            _archiveRetentionWork = null;
            try
            {
                ProphecyGenerationEvidence.RetentionResult result =
                    task.GetAwaiter().GetResult();
                // Counters add up across the partial runs of one pass. One job can take many task
                // runs, each resuming from the same Cursor.
                done!.Files += result.PrunedFiles;
                done.Archives += result.PrunedArchives;
                done.Preserved += result.Preserved;
                // A complete pass frees its cursor. The job is then either restarted for a newer
                // generation or forgotten.
                if (result.Complete)
                {
                    done.Cursor.Dispose();
                    // The summary is logged only when a pass pruned or preserved something, so
                    // empty passes stay silent.
                    if (done.Files > 0 || done.Preserved > 0)
                    {
                        _log?.LogInfo("Beyond obsolete XP archive cleanup: files=" +
                            done.Files + ", archives=" + done.Archives + ", unknown/protected=" +
                            done.Preserved + ". Current and preceding committed recovery remain.");
                    }
                    // A generation arrived mid-pass. The job stays in ArchiveRetentionJobs with a
                    // new cursor and zeroed counters, and it becomes due again one second from
                    // now.
                    if (done.Repeat)
                    {
                        done.Cursor =
                            new ProphecyGenerationEvidence.RetentionCursor();
                        done.Repeat = false;
                        done.Files = done.Archives = done.Preserved = 0;
                        done.Next = now + 1d;
                        ArchiveRetentionQueue.Enqueue(done);
                    }
                    else
                    {
                        // Removing the path lets a later ScheduleArchiveRetention create a new job
                        // for it.
                        ArchiveRetentionJobs.Remove(done.Path);
                    }
                }
                else
                {
                    // An unfinished pass resumes almost immediately (0.25 s). If anything was
                    // deferred, it waits 30 s instead. Example: Deferred 3 sets Next to now plus
                    // 30.
                    done!.Next = now + (result.Deferred > 0 ?
                        30d : 0.25);
                    ArchiveRetentionQueue.Enqueue(done);
                }
            }
            catch (Exception exception)
            {
                // A failed run drops the job entirely and leaves its files in place. Only a new
                // schedule call brings the job back.
                done!.Cursor.Dispose();
                ArchiveRetentionJobs.Remove(done.Path);
                _log?.LogWarning("Beyond optional old XP archive cleanup paused; remaining files retained: " +
                    exception.Message);
            }
        }

        // The count is taken before the loop, so each queued job is looked at no more than once
        // per call. Jobs that are not due rotate to the back, which keeps their relative order and
        // ends the loop even if none are due.
        int attempts = ArchiveRetentionQueue.Count;
        while (attempts-- > 0)
        {
            ArchiveRetentionWork work = ArchiveRetentionQueue.Dequeue();
            if (now < work.Next)
            {
                ArchiveRetentionQueue.Enqueue(work);
                continue;
            }
            _archiveRetentionWork = work;
            // The job's Cursor is passed in and kept after the run, so the next run for this job
            // continues where this one stopped.
            _archiveRetentionTask = Task.Run(() =>
                ProphecyGenerationEvidence.PruneColdArchives(work.Path, work.World,
                    work.Character, work.Cursor, 8, 8));
            // Only one job starts per call, even when several are due.
            return;
        }
    }

    /// <summary>
    /// A missing plugin instance or runtime makes the result false.
    /// </summary>
    private static bool ActiveRun(string run)
        => BeyondPlugin.Instance?.Runtime?.ActiveRun(run) == true;

    /// <summary>
    /// ack is an absolute sequence number. Credits at the front of the queue up to it are dropped,
    /// and each one lowers its event's pending count. Example: Ack 10 with queued credits 11, 12
    /// and 13, given ack 12, gives count 2, removes 11 and 12, and sets Ack to 12.
    /// </summary>
    private static void AdvanceCreditAck(HostLedger host, StreamState stream, long ack)
    {
        // checked turns a gap too large for int into an OverflowException instead of a wrapped
        // count.
        int count = checked((int)(ack - stream.Ack));
        // An ack that moves backwards, or past the credits actually queued, is rejected before
        // anything is removed.
        if (count < 0 || count > stream.Credits.Count)
        {
            throw new InvalidDataException("Invalid prophecy credit checkpoint.");
        }
        for (int i = 0; i < count; i++)
        {
            TrackPendingCredit(host, stream.Credits[i].EventId, -1);
        }
        stream.Credits.RemoveRange(0, count);
        stream.Ack = ack;
    }

    /// <summary>
    /// Records depend on earlier ones, so replay order matters: host-v2 sets NextProof before
    /// proof-v2 orders are checked, stream-v2 must come before that character's pending-credit, a
    /// publisher record before its publications, and birth-v2 before its birth-done. Unknown kinds
    /// return false.
    /// </summary>
    private static bool ReplayCheckpoint(HostLedger host, ProphecyEvidence.Record record)
    {
        switch (record.Kind)
        {
            case "host-v2":
            {
                HostCheckpoint value = Read<HostCheckpoint>(record, "host-v2");
                // host-v2 is only valid on a schema 2 ledger, and it sets the upper bound for
                // proof orders replayed after it.
                if (host.Identity.Schema != 2 || value.NextProof < 0)
                {
                    throw new InvalidDataException("Invalid prophecy host checkpoint.");
                }
                host.NextProof = value.NextProof;
                return true;
            }
            case "birth-v2":
            {
                BirthCheckpoint value = Read<BirthCheckpoint>(record, "birth-v2");
                // The event id must decode to this world, and its run, user and id must match the
                // record. Floor must be 1 through 20, the prefab non-zero, and the event new.
                // Because && binds tighter than ||, the early Rift clause applies only when
                // EarlyRift is set. It then needs the host policy, the Rift flag and the floor
                // from LootFloor(0).
                if (!DecodeEvent(value.Event, out long world, out string run, out ZDOID id) ||
                    world != host.Identity.World || run != value.Run || value.User != id.UserID ||
                    value.Id != id.ID || value.Prefab == 0 || value.Floor < 1 || value.Floor > 20 ||
                    Births.ContainsKey(value.Event) || value.EarlyRift &&
                    (!host.EarlyRiftPolicy || !value.Rift || value.Floor !=
                    RiftTierProfile.LootFloor(0)))
                {
                    throw new InvalidDataException("Invalid prophecy live birth checkpoint.");
                }
                Births.Add(value.Event, new Birth
                {
                    Event = value.Event,
                    Run = run,
                    Id = id,
                    Prefab = value.Prefab,
                    Floor = value.Floor,
                    Named = value.Named,
                    Authority = value.Authority,
                    Rift = value.Rift,
                    EarlyRift = value.EarlyRift
                });
                return true;
            }
            case "birth-done":
            {
                Done value = Read<Done>(record, "birth-done");
                // A retirement is rejected when no birth exists for the event, or when a proof is
                // already bound to it. Retiring also removes that event's host observation index.
                if (!Births.Remove(value.EventId) || host.Proofs.ContainsKey(value.EventId))
                {
                    throw new InvalidDataException("Unbound prophecy live actor retirement.");
                }
                RemoveHostObservations(host, value.EventId);
                return true;
            }
            case "proof-v2":
            {
                ProofCheckpoint value = Read<ProofCheckpoint>(record, "proof-v2");
                ValidateProof(value.Proof);
                ValidateEarlyRiftProof(host, value.Proof);
                // Order must lie in [0, NextProof) and be unused in ProofOrder. Finished must be
                // non-null, hold no duplicates, and contain only the proof's own characters; the
                // null check comes first so Distinct never sees null. Example: NextProof 5 accepts
                // orders 0 to 4.
                if (host.Identity.Schema != 2 || value.Order < 0 || value.Order >= host.NextProof ||
                    value.Finished == null || value.Finished.Distinct().Count() != value.Finished.Length ||
                    value.Finished.Any(c => !value.Proof.Characters.Contains(c)) ||
                    host.Proofs.ContainsKey(value.Proof.EventId) ||
                    host.ProofOrder.Any(p => p.Order == value.Order))
                {
                    throw new InvalidDataException("Invalid prophecy pending proof checkpoint.");
                }
                HostProof proof = new()
                {
                    Proof = value.Proof,
                    Order = value.Order,
                    Legacy = value.Legacy,
                    ClearSatisfied = value.ClearSatisfied
                };
                foreach (long character in value.Finished)
                {
                    proof.Finished.Add(character);
                }
                // The proof goes into both the event map for lookup and ProofOrder, which keeps
                // the ordered list.
                host.Proofs.Add(value.Proof.EventId, proof);
                host.ProofOrder.Add(proof);
                return true;
            }
            case "stream-v2":
            {
                CreditCheckpoint value = Read<CreditCheckpoint>(record, "stream-v2");
                // The stream id must equal epoch, colon, character in invariant culture. Example:
                // epoch "e1" and character 42 give "e1:42". Up to 32768 sequences may be
                // outstanding. TryAdd sits last in the condition, so the stream is stored only
                // when every earlier check passed, and a second frontier for the same character is
                // rejected.
                if (host.Identity.Schema != 2 || value.Character == 0 || value.Ack < 0 ||
                    value.Last < value.Ack || value.Last - value.Ack > 32768L ||
                    value.Stream != host.Identity.Epoch + ":" +
                    value.Character.ToString(CultureInfo.InvariantCulture) ||
                    !host.Streams.TryAdd(value.Character, new StreamState
                    {
                        Id = value.Stream,
                        Ack = value.Ack,
                        Last = value.Last
                    }))
                {
                    throw new InvalidDataException("Invalid prophecy stream frontier.");
                }
                return true;
            }
            case "pending-credit":
            {
                ProphecyCredit value = Read<ProphecyCredit>(record, "pending-credit");
                ValidateCredit(value);
                // A credit may not change the early Rift source frozen in an existing proof for
                // its event.
                if (host.Proofs.TryGetValue(value.EventId, out HostProof? existingProof) &&
                    existingProof.Proof.EarlyRift != value.EarlyRift)
                {
                    throw new InvalidDataException("Pending Prophecy credit changed its frozen early Rift source.");
                }
                // An early Rift credit also needs the host policy and an early Rift proof already
                // replayed for the event.
                if (value.EarlyRift && (!host.EarlyRiftPolicy ||
                    !host.Proofs.TryGetValue(value.EventId, out HostProof? proof) ||
                    !proof.Proof.EarlyRift))
                {
                    throw new InvalidDataException("Pending early Rift credit lacks its frozen source policy.");
                }
                // Credits must replay contiguously. The next sequence is Ack plus the credits
                // already queued plus one, and it must not exceed Last. Example: Ack 5 with 2
                // queued credits requires sequence 8.
                if (!host.Streams.TryGetValue(value.Character, out StreamState? stream) ||
                    value.Stream != stream.Id || value.Sequence != stream.Ack + stream.Credits.Count + 1 ||
                    value.Sequence > stream.Last)
                {
                    throw new InvalidDataException("Invalid pending prophecy authorization checkpoint.");
                }
                stream.Credits.Add(value);
                TrackPendingCredit(host, value.EventId, 1);
                return true;
            }
            case "issued-v2":
            {
                Done value = Read<Done>(record, "issued-v2");
                // HashSet.Add returns false for a key already present, so replaying the same event
                // and character pair twice throws. Character 0 is also rejected.
                if (value.Character == 0 || !host.Issued.Add(IssueKey(value.EventId, value.Character)))
                {
                    throw new InvalidDataException("Duplicate prophecy issuance checkpoint.");
                }
                return true;
            }
            // Both publisher record versions deserialize into the same checkpoint type, using the
            // record's own kind.
            case "publisher-v2":
            case "publisher-v3":
                RestorePublisher(host,
                    Read<PublicationCheckpoint>(record, record.Kind));
                return true;
            case "publisher-reset":
                ApplyPublisherReset(host,
                    Read<PublisherReset>(record, "publisher-reset"), false);
                return true;
            case "retired-batch":
                ApplyRetirement(host, Read<RetirementBatch>(record, "retired-batch"));
                return true;
            case "run-retired":
                ApplyRunRetirement(host, Read<Done>(record, "run-retired").EventId);
                return true;
            case "publication":
            {
                ProphecyPublication publication = Read<ProphecyPublication>(record, "publication");
                ValidatePublication(publication);
                // The publication needs its character's publisher stream with a matching id. Its
                // sequence must fall inside the frontier window, not already be done, and not
                // already be pending. Accepted entries are queued for delivery in replay order.
                if (!host.Publications.TryGetValue(publication.Character, out PublicationStream? stream) ||
                    publication.Stream != stream.Id ||
                    !stream.Frontier.InWindow(publication.Sequence) ||
                    stream.Frontier.Done(publication.Sequence) ||
                    !stream.Pending.TryAdd(publication.Sequence, publication))
                {
                    throw new InvalidDataException("Invalid prophecy publication checkpoint.");
                }
                host.PendingPublications.Enqueue((publication.Character, publication.Sequence));
                return true;
            }
            case "published":
            {
                Done value = Read<Done>(record, "published");
                // A completion must match a pending publication. It then removes that publication
                // and marks the sequence done on the frontier.
                if (!host.Publications.TryGetValue(value.Character, out PublicationStream? stream) ||
                    !stream.Pending.Remove(value.Sequence))
                {
                    throw new InvalidDataException("Unbound prophecy publication completion.");
                }
                stream.Frontier.Complete(value.Sequence);
                return true;
            }
            default:
                return false;
        }
    }

    /// <summary>
    /// A publisher baseline is created once per character. A later record for the same character
    /// can only fill in LegacyLast where it is still -1. Every other field must match exactly.
    /// </summary>
    private static void RestorePublisher(HostLedger host,
        PublicationCheckpoint checkpoint)
    {
        // The stream id must parse as a 32-digit "N" format GUID. LegacyLast may be -1 but not
        // lower, and AbandonBefore may not exceed DismissedBefore.
        if (checkpoint.Character == 0 ||
            !Guid.TryParseExact(checkpoint.Stream, "N", out _) ||
            checkpoint.LegacyLast < -1L || checkpoint.Completed == null ||
            checkpoint.Generation < 0 || checkpoint.DismissedBefore < 0 ||
            checkpoint.AbandonBefore < 0 ||
            checkpoint.AbandonBefore > checkpoint.DismissedBefore)
        {
            throw new InvalidDataException("Invalid prophecy publisher identity.");
        }
        if (host.Publications.TryGetValue(checkpoint.Character, out PublicationStream? stream))
        {
            // The update is rejected when the stored LegacyLast is already set or the incoming one
            // is -1. Example: a stored -1 with an incoming 7 becomes 7 when Ack, generation,
            // cutoffs and the completed set all agree.
            if (stream.Id != checkpoint.Stream || stream.LegacyLast != -1L ||
                checkpoint.LegacyLast < 0 || stream.Frontier.Ack != checkpoint.Ack ||
                stream.Generation != checkpoint.Generation ||
                stream.DismissedBefore != checkpoint.DismissedBefore ||
                stream.AbandonBefore != checkpoint.AbandonBefore ||
                !stream.Frontier.Completed.SequenceEqual(checkpoint.Completed))
            {
                throw new InvalidDataException("Conflicting prophecy publisher baseline.");
            }
            stream.LegacyLast = checkpoint.LegacyLast;
            return;
        }
        // No more than 128 publisher streams are kept. Going over throws instead of evicting one.
        if (host.Publications.Count >= 128)
        {
            throw new InvalidDataException("Prophecy publisher capacity reached; pending evidence retained.");
        }
        host.Publications.Add(checkpoint.Character, new PublicationStream
        {
            Id = checkpoint.Stream,
            LegacyLast = checkpoint.LegacyLast,
            Generation = checkpoint.Generation,
            DismissedBefore = checkpoint.DismissedBefore,
            AbandonBefore = checkpoint.AbandonBefore,
            Frontier = new ProphecySequenceFrontier(checkpoint.Ack, checkpoint.Completed)
        });
    }

    /// <summary>
    /// Applies the owner's own publication log. The frontier record sets Ack, Last and LegacyLast.
    /// Publications must come after Ack, and completions remove the acknowledged prefix.
    /// </summary>
    private static bool ReplayOwnerCheckpoint(OwnerLedger owner, ProphecyEvidence.Record record)
    {
        switch (record.Kind)
        {
            case "owner-v2":
            case "owner-v3":
            {
                    OwnerCheckpoint checkpoint = Read<OwnerCheckpoint>(record, record.Kind);
                    // Ack must not exceed Last, and LegacyLast must lie between 0 and Last.
                    // LegacyLast is not compared with Ack.
                    if (owner.Identity.Schema != 2 || checkpoint.Ack < 0 ||
                        checkpoint.Last < checkpoint.Ack || checkpoint.LegacyLast < 0 ||
                        checkpoint.LegacyLast > checkpoint.Last)
                    {
                        throw new InvalidDataException("Invalid prophecy owner frontier.");
                    }
                    owner.Ack = checkpoint.Ack;
                    owner.Last = checkpoint.Last;
                    owner.LegacyLast = checkpoint.LegacyLast;
                    return true;
            }
            case "publication":
            {
                ProphecyPublication publication = Read<ProphecyPublication>(record, "publication");
                ValidatePublication(publication);
                // A publication must belong to this owner's epoch and character and be newer than
                // Ack. The owner keeps at most 65536 pending entries, and sequence numbers must be
                // unique.
                if (owner.Identity.Schema != 2 || publication.Stream != owner.Identity.Epoch ||
                    publication.Character != owner.Identity.Character ||
                    publication.Sequence <= owner.Ack || owner.Publications.Count >= 65536 ||
                    !owner.Publications.TryAdd(publication.Sequence, publication))
                {
                    throw new InvalidDataException("Invalid prophecy owner publication.");
                }
                // Max keeps Last at the highest sequence seen, even when records replay out of
                // order.
                owner.Last = Math.Max(owner.Last, publication.Sequence);
                IndexOwner(owner, publication);
                return true;
            }
            case "published":
            {
                Done value = Read<Done>(record, "published");
                // The acknowledged sequence must fall within (Ack, Last]. Example: Ack 3 and Last
                // 9 accept 4 through 9.
                if (value.Sequence <= owner.Ack || value.Sequence > owner.Last)
                {
                    throw new InvalidDataException("Invalid prophecy owner acknowledgement.");
                }
                RemoveOwnerPrefix(owner, value.Sequence);
                return true;
            }
            default:
                return false;
        }
    }

    /// <summary>
    /// Exactly one of the three payloads may be set, and the when guards require it to be the one
    /// Kind names. Example: Kind "observed" with only Death set matches no case and throws as an
    /// unknown kind.
    /// </summary>
    private static void ValidatePublication(ProphecyPublication publication)
    {
        if (publication == null || !Guid.TryParseExact(publication.Stream, "N", out _) ||
            publication.Character == 0 || publication.Sequence < 1L ||
            (publication.Observation != null ? 1 : 0) + (publication.Completion != null ? 1 : 0) +
            (publication.Death != null ? 1 : 0) != 1)
        {
            throw new InvalidDataException("Invalid prophecy publication identity.");
        }
        switch (publication.Kind)
        {
            case "observed" when publication.Observation != null:
                ValidateObservation(publication.Observation);
                if (publication.Observation.Character != publication.Character)
                {
                    throw new InvalidDataException("Foreign prophecy observation publication.");
                }
                return;
            case "manifest" when publication.Completion != null:
                ValidateSource(publication.Completion);
                return;
            case "death" when publication.Death != null:
            {
                ProphecyPacket packet = publication.Death;
                // A death packet must belong to the current world and the publishing character,
                // and have a non-zero source and prefab. Its run and actor must match the values
                // decoded from its event id; the world decoded from the id is not compared.
                if (packet.World != CurrentWorld || packet.Character != publication.Character ||
                    packet.Source == 0 ||
                    !DecodeEvent(packet.EventId, out _, out string? run, out ZDOID actor) ||
                    packet.Run != run || packet.ActorUser != actor.UserID ||
                    packet.ActorId != actor.ID || packet.Prefab == 0)
                {
                    throw new InvalidDataException("Invalid prophecy death publication.");
                }
                return;
            }
            default:
                throw new InvalidDataException("Unknown prophecy publication kind.");
        }
    }

    /// <summary>
    /// Depends on ValidatePublication having ensured that exactly one payload is set, which is why
    /// Death is read without a null check.
    /// </summary>
    private static string PublicationEvent(ProphecyPublication publication)
        => publication.Observation?.EventId ?? publication.Completion?.EventId ??
            publication.Death!.EventId;

    /// <summary>
    /// Adds a secondary index by identity: observations by observation key, completions by event
    /// plus source, and deaths by event id. A second entry with the same identity throws.
    /// </summary>
    private static void IndexOwner(OwnerLedger owner, ProphecyPublication publication)
    {
        bool added;
        switch (publication.Kind)
        {
            case "observed":
                added = owner.Observations.TryAdd(ObservationKey(publication.Observation!),
                    publication.Observation!);
                break;
            case "manifest":
                added = owner.Sources.TryAdd(SourceKey(publication.Completion!.EventId,
                    publication.Completion.Source), publication.Completion);
                break;
            case "death":
                added = owner.Deaths.TryAdd(publication.Death!.EventId, publication.Death);
                break;
            default:
                added = false;
                break;
        }
        if (!added)
        {
            throw new InvalidDataException("Duplicate prophecy owner pending identity.");
        }
    }

    /// <summary>
    /// Stamps the owner's character, epoch and next sequence onto the publication and validates it.
    /// With persist on, it appends to the file before any memory changes, so a failed append leaves
    /// the ledger untouched.
    /// </summary>
    private static void PublishOwner(OwnerLedger owner, ProphecyPublication publication,
        bool persist = true)
    {
        // Last at long.MaxValue would overflow the +1 below, so the ledger stops accepting at that
        // point, just as it does at the entry cap.
        if (owner.Last == long.MaxValue || owner.Publications.Count >= 65536)
        {
            throw new InvalidDataException(
                "Prophecy pending submissions reached their bound; exact evidence retained.");
        }
        publication.Character = owner.Identity.Character;
        publication.Stream = owner.Identity.Epoch;
        publication.Sequence = owner.Last + 1;
        ValidatePublication(publication);
        if (persist)
        {
            owner.File.Append("publication", publication);
        }
        owner.Last = publication.Sequence;
        owner.Publications.Add(publication.Sequence, publication);
        IndexOwner(owner, publication);
        owner.Dirty = true;
    }

    /// <summary>
    /// TakeWhile stops at the first key above acknowledged, and ToArray snapshots those entries so
    /// they can be removed while looping. Each removal also drops its secondary index entry. For
    /// completions, it clears that actor's terminal and manifest tracking.
    /// </summary>
    private static void RemoveOwnerPrefix(OwnerLedger owner, long acknowledged)
    {
        foreach (KeyValuePair<long, ProphecyPublication> kvp in
            owner.Publications.TakeWhile(p => p.Key <= acknowledged).ToArray())
        {
            ProphecyPublication publication = kvp.Value;
            if (publication.Observation != null)
            {
                owner.Observations.Remove(ObservationKey(publication.Observation));
            }
            if (publication.Completion != null)
            {
                owner.Sources.Remove(SourceKey(publication.Completion.EventId,
                    publication.Completion.Source));
            }
            if (publication.Death != null)
            {
                owner.Deaths.Remove(publication.Death.EventId);
            }
            owner.Publications.Remove(kvp.Key);
            if (publication.Completion != null &&
                DecodeEvent(publication.Completion.EventId, out _, out _, out ZDOID actor))
            {
                TerminalActors.Remove(actor);
                RequestedTerminalActors.Remove(actor);
                AwaitingManifest.Remove(publication.Completion.EventId);
            }
        }
        // Ack moves to the acknowledged value even if no entry was removed.
        owner.Ack = acknowledged;
        owner.Dirty = true;
    }

    /// <summary>
    /// Converts owner state without a schema 2 frontier into publications. Pending items not yet
    /// joined are snapshotted, every index is cleared, and the items are republished without being
    /// persisted, marked Legacy.
    /// </summary>
    private static void MigrateOwner(OwnerLedger owner)
    {
        ProphecyObservation[] observations = owner.Observations
            .Where(p => !owner.Joined.Contains(p.Key)).Select(p => p.Value).ToArray();
        ProphecySourceCompletion[] sources = owner.Sources.Values.ToArray();
        ProphecyPacket[] deaths = owner.Deaths
            .Where(p => !owner.DeathJoined.Contains(p.Key)).Select(p => p.Value).ToArray();
        owner.Observations.Clear();
        owner.Sources.Clear();
        owner.Deaths.Clear();
        owner.Joined.Clear();
        owner.DeathJoined.Clear();
        // Only a missing state or generation 0 may be converted. A non-zero generation throws.
        if (owner.GenerationState != null && owner.GenerationState.Generation != 0)
        {
            throw new InvalidDataException("A legacy Prophecy owner cannot replace a newer generation.");
        }
        owner.Identity.Schema = 2;
        // The epoch reuses the generation's stream when one exists. Otherwise a new "N" format
        // GUID becomes the epoch.
        owner.Identity.Epoch = owner.GenerationState?.Stream ?? Guid.NewGuid().ToString("N");
        // Observations, then sources, then deaths take consecutive sequences. Example: with Last
        // 0, two observations and one source become 1, 2 and 3.
        foreach (ProphecyObservation observation in observations)
        {
            PublishOwner(owner, new ProphecyPublication
            {
                Kind = "observed",
                Observation = observation,
                Legacy = true
            }, false);
        }
        foreach (ProphecySourceCompletion source in sources)
        {
            PublishOwner(owner, new ProphecyPublication
            {
                Kind = "manifest",
                Completion = source,
                Legacy = true
            }, false);
        }
        foreach (ProphecyPacket death in deaths)
        {
            PublishOwner(owner, new ProphecyPublication
            {
                Kind = "death",
                Death = death,
                Legacy = true
            }, false);
        }
        // LegacyLast marks the last converted sequence. In the example above it becomes 3.
        owner.LegacyLast = owner.Last;
    }

    /// <summary>
    /// Captures a publisher stream in the same fields that RestorePublisher checks, including a
    /// snapshot of the frontier's completed set.
    /// </summary>
    private static PublicationCheckpoint PublisherCheckpoint(long character,
        PublicationStream stream)
        => new()
        {
            Character = character,
            Stream = stream.Id,
            Ack = stream.Frontier.Ack,
            Completed = stream.Frontier.Snapshot(),
            LegacyLast = stream.LegacyLast,
            Generation = stream.Generation,
            DismissedBefore = stream.DismissedBefore,
            AbandonBefore = stream.AbandonBefore
        };

    /// <summary>
    /// Groups observation keys per event with ordinal comparison, so every observation of one event
    /// can be dropped at once.
    /// </summary>
    private static void IndexHostObservation(HostLedger host, ProphecyObservation observation)
    {
        if (!host.ObservedByEvent.TryGetValue(observation.EventId, out HashSet<string>? keys))
        {
            host.ObservedByEvent.Add(observation.EventId,
                keys = new HashSet<string>(StringComparer.Ordinal));
        }
        keys.Add(ObservationKey(observation));
    }

    /// <summary>
    /// An event with no indexed observations is a no-op.
    /// </summary>
    private static void RemoveHostObservations(HostLedger host, string eventId)
    {
        if (!host.ObservedByEvent.TryGetValue(eventId, out HashSet<string>? keys))
        {
            return;
        }
        foreach (string key in keys)
        {
            host.Observations.Remove(key);
        }
        host.ObservedByEvent.Remove(eventId);
    }

    /// <summary>
    /// Applies the same early Rift fence that replay of birth-v2 enforces, so a written record
    /// cannot later fail that check. The record is only appended here; adding the birth to Births
    /// is left to the caller.
    /// </summary>
    private static void PersistBirth(HostLedger host, Birth birth)
    {
        if (birth.EarlyRift && (!host.EarlyRiftPolicy || !birth.Rift ||
            birth.Floor != RiftTierProfile.LootFloor(0)))
        {
            throw new InvalidDataException("Early Rift birth lacks its durable Prophecy policy fence.");
        }
        host.File.Append("birth-v2", new BirthCheckpoint
        {
            Event = birth.Event,
            Run = birth.Run,
            User = birth.Id.UserID,
            Id = birth.Id.ID,
            Authority = birth.Authority,
            Prefab = birth.Prefab,
            Floor = birth.Floor,
            Named = birth.Named,
            Rift = birth.Rift,
            EarlyRift = birth.EarlyRift
        });
        host.Dirty = true;
    }

    internal static void RetireRiftBirth(string run, ZDOID actor)
    {
        // Runs only on the server, once the bridge is ready and the host ledger is loaded.
        if (!_ready || _hostEvidence == null || ZNet.instance?.IsServer() != true)
        {
            return;
        }
        string key = EventId(CurrentWorld, run, actor);
        // Only Rift births recorded for the same run are retired. Any other key returns quietly.
        if (!Births.TryGetValue(key, out Birth? birth) || !birth.Rift || birth.Run != run)
        {
            return;
        }
        // A birth whose event already has a proof is kept, because replaying birth-done against it
        // would throw.
        if (_hostEvidence.Proofs.ContainsKey(key))
        {
            return;
        }
        try
        {
            // The record is appended before memory changes. If the append throws, the birth and
            // its observations stay in memory and the error goes to Fault.
            _hostEvidence.File.Append("birth-done", new Done { EventId = key });
            Births.Remove(key);
            RemoveHostObservations(_hostEvidence, key);
            _hostEvidence.Dirty = true;
        }
        catch (Exception exception)
        {
            Fault(exception);
        }
    }
}
