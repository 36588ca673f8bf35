/*
 * Keeps a server-side journal of numbered shrine credits and defines the types that make up the
 * host ledger. TryBindNumberedShrine records a shrine once per world and identity: it appends it
 * to the ledger file and queues it both for issuing and for retirement. JoinShrines later turns
 * queued shrines into credits through Issue, a few per call. AcknowledgeNumberedShrine writes the
 * matching completion record. HostLedger rebuilds all of this state from its journal when
 * constructed, so binds, issues and acknowledgements survive a restart. The small sealed classes
 * are journal or checkpoint record shapes and per-scope runtime state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Beyond.Plugin.Runtime;
using HarmonyLib;
using UnityEngine;

namespace Beyond.Plugin.Integration;
internal static partial class ProphecyXpBridge
{
    /// <summary>
    /// Binding is idempotent: a repeated call with matching values returns true and the stored
    /// epoch. It returns false only when the bridge is not ready, this is not the server, or a new
    /// binding's epoch is not a 32-digit hyphen-free GUID. Any mismatch with an existing binding
    /// throws.
    /// </summary>
    internal static bool TryBindNumberedShrine(string identity, string run, int floor, long character, string epoch, out string boundEpoch) {
        boundEpoch = "";
        if (!_ready || ZNet.instance?.IsServer() != true) return false;
        var host = Host();
        // The world number is part of the key, so identity "abc" in world 7 becomes "shrine:7:abc"
        // and never collides with the same identity in another world.
        var id = "shrine:" + CurrentWorld.ToString(CultureInfo.InvariantCulture) + ":" + identity;
        if (host.Shrines.TryGetValue(id, out var existing)) {
            // Rank must be zero because new fences are created with the default Rank. An empty
            // epoch accepts whatever epoch is already stored.
            if (existing.Run != run || existing.Floor != floor || existing.Rank != 0 || existing.Character != character ||
                epoch.Length != 0 && epoch != existing.Epoch)
                throw new InvalidDataException("Numbered shrine consumption conflicts with exact host authorization.");
            boundEpoch = existing.Epoch;
            return true;
        }
        if (!Guid.TryParseExact(epoch, "N", out _)) return false;
        var shrine = new ShrineFence { EventId = id, Run = run, Floor = floor, Character = character, Epoch = epoch, JournalPending = true };
        ValidateShrine(shrine);
        // Caps are 32768 known shrines and 256 awaiting issue. Reaching either throws instead of
        // dropping or overwriting evidence.
        if (host.Shrines.Count >= 32768 || host.PendingShrines.Count >= 256)
            throw new InvalidDataException("Pending shrine evidence reached its bound; exact consumption retained.");
        // The journal append comes before the in-memory inserts, so if Append throws, memory still
        // matches the file.
        host.File.Append("shrine", shrine);
        host.Shrines.Add(id, shrine);
        host.PendingShrines.Enqueue(shrine);
        host.ShrineRetirement.Enqueue(id);
        host.Dirty = true;
        boundEpoch = epoch;
        return true;
    }
    /// <summary>
    /// Does nothing for an unknown shrine or one already acknowledged, so the "shrine-done" record
    /// is written at most once per binding in this session.
    /// </summary>
    internal static void AcknowledgeNumberedShrine(string identity) {
        if (!_ready || ZNet.instance?.IsServer() != true) return;
        var host = Host();
        var id = "shrine:" + CurrentWorld.ToString(CultureInfo.InvariantCulture) + ":" + identity;
        if (!host.Shrines.TryGetValue(id, out var shrine) || !shrine.JournalPending) return;
        host.File.Append("shrine-done", new Done { EventId = id });
        shrine.JournalPending = false;
        host.Dirty = true;
    }
    /// <summary>
    /// Looks up a declared instance method with exactly these parameter types, public or not. It
    /// throws MissingMethodException unless the type comes from the given game assembly and the
    /// method exists, is non-static and returns void.
    /// </summary>
    static MethodInfo RequireInstanceVoid(Type type, string name, Type[] parameters, Assembly game) {
        var method = type.GetMethod(name, BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public,
            null, parameters, null);
        if (type.Assembly != game || method == null || method.IsStatic || method.ReturnType != typeof(void))
            throw new MissingMethodException(type.FullName, name);
        return method;
    }
    static readonly Queue<ArchiveRetentionWork> ArchiveRetentionQueue = new();
    /// <summary>
    /// Retention jobs are keyed case-insensitively, so two keys differing only in letter case share
    /// one job.
    /// </summary>
    static readonly Dictionary<string, ArchiveRetentionWork> ArchiveRetentionJobs =
        new(StringComparer.OrdinalIgnoreCase);
    sealed class ArchiveRetentionWork { internal long World; internal long Character; internal long Generation;
        internal bool Repeat; internal double Next; internal int Files; internal int Archives; internal int Preserved;
        internal string Path=""; internal ProphecyGenerationEvidence.RetentionCursor Cursor=new(); }
    static string _unavailable = "Prophecy XP integration has not initialized.";
    static readonly Dictionary<string, Birth> Births = new(StringComparer.Ordinal);
    static readonly HashSet<ZDOID> TerminalActors = new();
    static readonly HashSet<ZDOID> RequestedTerminalActors = new();
    static readonly Queue<(long World, ProphecyPacket Packet)> Inbox = new();
    static readonly ProphecyOutbox Outbox = new(512);
    static readonly Queue<ProphecyPacket> NativeDeaths = new();
    /// <summary>
    /// A SortedDictionary, so enumeration visits credits in ascending key order.
    /// </summary>
    static readonly SortedDictionary<long, ProphecyCredit> Incoming = new();
    static readonly HashSet<long> AcceptedCredits = new();
    static readonly Dictionary<long, (double Time, int Used)> ReceiveRates = new();
    static readonly Dictionary<string, (long World, long Generation)> AwaitingManifest =
        new(StringComparer.Ordinal);
    static string _incomingStream = "";
    sealed class PublicationStream {
        internal string Id="";
        internal long Generation;
        internal long LegacyLast=-1;
        internal long DismissedBefore;
        internal long AbandonBefore;
        internal ProphecySequenceFrontier Frontier=new(0,null);
        internal readonly SortedDictionary<long,ProphecyPublication> Pending=new();
    }
    /// <summary>
    /// Issues at most four pending shrines per call. Each one is peeked, issued and only then
    /// dequeued, so if Issue throws, that shrine stays at the head and is retried on the next call.
    /// The fence's Rank travels as the credit's RewardTier.
    /// </summary>
    static void JoinShrines(){var host=Host();int count=Math.Min(4,
        host.PendingShrines.Count);for(int i=0;i<count;i++){var shrine=host.PendingShrines.Peek();
        Issue(new ProphecyCredit{EventId=shrine.EventId,Run=shrine.Run,World=CurrentWorld,Character=shrine.Character,
        Epoch=shrine.Epoch,Floor=shrine.Floor,RewardTier=shrine.Rank,Shrine=true});host.PendingShrines.Dequeue();}}
    sealed class HostCheckpoint { public int NextProof; }
    /// <summary>
    /// Serializable form of HostProof, with the Finished set flattened to an array.
    /// </summary>
    sealed class ProofCheckpoint { public ProphecyDeathProof Proof; public int Order; public bool Legacy;
        public bool ClearSatisfied; public long[] Finished = Array.Empty<long>(); }
    sealed class CreditCheckpoint { public long Character; public long Ack; public long Last; public string Stream=""; }
    sealed class PublicationCheckpoint { public long Character; public long Ack; public long Generation;
        public long DismissedBefore; public long AbandonBefore; public long LegacyLast=-1; public string Stream="";
        public long[] Completed = Array.Empty<long>(); }
    sealed class OwnerCheckpoint { public long Ack; public long Last; public long LegacyLast; }
    sealed class Birth { public ZDOID Id; public int Prefab; public int Floor; public bool Named; public bool Rift; public bool EarlyRift;
        public long Authority; public string Event=""; public string Run=""; }
    sealed class BirthCheckpoint { public long User; public long Authority; public uint Id; public int Prefab;
        public int Floor; public bool Named; public bool Rift; public bool EarlyRift; public string Event=""; public string Run=""; }
    /// <summary>
    /// Previous links each scope to the one it replaced, forming a stack of nested scopes.
    /// </summary>
    sealed class SourceScope {
        internal SourceScope Previous; internal Vector3 Position; internal long Peer;
        internal bool Broadcast; internal bool LocalDone; internal string Event=""; internal string Run=""; internal string Name="";
    }
    sealed class ReceiveScope {
        internal ReceiveScope Previous;internal long Peer;internal bool Captured;
        internal string Event="";internal string Run="";
    }
    sealed class XpCapture{
        internal XpCapture Previous;internal long Source;
        internal double Amount;internal bool SawAmount;
        internal string Event="";internal string Run="";
    }
    /// <summary>
    /// A proof stays queued in Pending while Finished holds fewer characters than the proof lists.
    /// </summary>
    sealed class HostProof {
        internal ProphecyDeathProof Proof; internal int Order; internal bool Legacy; internal bool ClearSatisfied;
        internal readonly HashSet<long> Finished = new();
    }
    sealed class StreamState {
        internal long Ack; internal long Last; internal string Id = "";
        internal readonly List<ProphecyCredit> Credits = new();
    }
    sealed partial class HostLedger : IDisposable {
        internal readonly ProphecyEvidence File; internal readonly Header Identity;
        internal readonly List<HostProof> ProofOrder = new();
        internal readonly Queue<HostProof> Pending = new();
        internal readonly Dictionary<string, HostProof> Proofs = new(StringComparer.Ordinal);
        internal readonly Dictionary<string, ProphecySourceCompletion> Sources = new(StringComparer.Ordinal);
        internal readonly Dictionary<string, ProphecyObservation> Observations = new(StringComparer.Ordinal);
        internal readonly Dictionary<string, HashSet<string>> ObservedByEvent = new(StringComparer.Ordinal);
        internal readonly Dictionary<long, StreamState> Streams = new();
        internal readonly Dictionary<string, int> PendingCreditsByEvent = new(StringComparer.Ordinal);
        internal readonly List<ClearFence> Clears = new();
        internal readonly Queue<ClearFence> PendingClears = new();
        internal readonly Dictionary<string, ShrineFence> Shrines = new(StringComparer.Ordinal);
        internal readonly Queue<ShrineFence> PendingShrines = new();
        internal readonly Queue<string> ShrineRetirement = new();
        internal readonly HashSet<string> Issued = new(StringComparer.Ordinal);
        internal readonly Dictionary<long,PublicationStream> Publications=new();
        internal readonly Queue<(long Creator,long Sequence)> PendingPublications=new();
        internal long MaintenanceRevision=-1;
        internal int NextProof;
        internal bool Dirty;
        internal bool RateV2;
        internal bool RateV3;
        internal bool RateV4;
        internal bool RateV5;
        internal bool EarlyRiftPolicy;
        internal int RetirementCursor;
        internal int ClearRetirementCursor;
        internal int Reclaimable;
        internal double QuietSince;
        internal double NextMaintenance;
        internal bool MaintenancePaused;

        internal HostLedger(long world) {
            File = new ProphecyEvidence(Path.Combine(BeyondDataPaths.World(world), "prophecy-credit.v1.jsonl"), true);
            // An empty file starts a fresh ledger: a schema 2 header with a new random epoch
            // becomes the first record.
            if (File.Records.Count == 0) {
                Identity = new Header { Schema = 2, World = world, Epoch = Guid.NewGuid().ToString("N") };
                File.Append("header", Identity);
                return;
            }
            // The first record must be the header. Its epoch also prefixes every stream id created
            // later.
            Identity = Read<Header>(File.Records[0], "header");
            // A host header must name this world, carry Character 0 and hold a 32-digit GUID
            // epoch. Anything else throws and leaves the file untouched.
            if (Identity.Schema is not (1 or 2) || Identity.World != world ||
                Identity.Character != 0 || !Guid.TryParseExact(Identity.Epoch, "N", out _))
                throw new InvalidDataException("Unsupported prophecy host identity; original retained.");
            // Every record after the header is replayed in file order to rebuild the collections.
            foreach (var record in File.Records.Skip(1)) Replay(record);
            var migrating = Identity.Schema == 1;
            // Proofs written under schema 1 are marked Legacy before the header is raised to
            // schema 2.
            if (migrating) { foreach (var proof in ProofOrder) proof.Legacy = true; Identity.Schema = 2; }
            // Pending credits must fill the gap between acknowledged and last exactly. For
            // example, Ack 5 and Last 8 require three credits, and any other count throws.
            foreach (var stream in Streams.Values)
                if (stream.Credits.Count != stream.Last-stream.Ack)
                    throw new InvalidDataException("Noncontiguous pending prophecy stream retained.");
            // Pending queues are rebuilt from replayed state instead of being stored. A clear or
            // shrine counts as done only once its issue key for every character appears in Issued.
            foreach (var proof in ProofOrder) if (proof.Finished.Count < proof.Proof.Characters.Length) Pending.Enqueue(proof);
            foreach (var clear in Clears)
                if (clear.Characters.Any(character=>!Issued.Contains(IssueKey(clear.EventId,character))))
                    PendingClears.Enqueue(clear);
            foreach (var shrine in Shrines.Values) if (!Issued.Contains(IssueKey(shrine.EventId,shrine.Character))) PendingShrines.Enqueue(shrine);
            // Every known shrine id is queued for retirement, including ones already issued.
            foreach (var id in Shrines.Keys) ShrineRetirement.Enqueue(id);
            // Raw records are dropped after replay, leaving the collections as the only in-memory
            // copy.
            File.Records.Clear();
            // A migrated ledger is marked dirty and compacted at once, so the upgraded schema 2
            // form is written out.
            if (migrating) { Dirty=true; CompactHost(this); }
        }
        /// <summary>
        /// Returns the character's stream, creating it if needed. The cap is 128 streams and
        /// nothing is evicted to make room. The stream id is the host epoch, a colon and the
        /// character number, e.g. epoch "e" and character 42 give "e:42".
        /// </summary>
        internal StreamState Stream(long character) {
            if (Streams.TryGetValue(character, out var stream)) return stream;
            if (Streams.Count >= 128) throw new InvalidOperationException("Prophecy host stream capacity reached; no character evidence was pruned.");
            stream = new StreamState { Id = Identity.Epoch + ":" + character.ToString(CultureInfo.InvariantCulture) };
            Streams.Add(character, stream);
            return stream;
        }
    }
    sealed class RetirementBatch { public string[] Proofs = Array.Empty<string>();
        public string[] Clears = Array.Empty<string>(); public string[] Shrines = Array.Empty<string>(); }
    /// <summary>
    /// The same header shape serves the host ledger, where Character must be 0, and other journals
    /// that use the generation and cutoff fields.
    /// </summary>
    sealed class Header { public int Schema = 1; public long World; public long Character; public string Epoch = "";
        public long Generation; public long DismissedBefore; public long AbandonBefore; }
    sealed class Done { public long Character; public string EventId = ""; public long Source; public long Sequence; }
    /// <summary>
    /// Each rate or policy marker pairs a distinct schema number with a fixed policy value written
    /// to the journal.
    /// </summary>
    sealed class RateMarker { public int Schema = 2; public int XpPerFavor = 1000; }
    sealed class EarlyRateMarker { public int Schema = 3; public string Policy = "numbered-pairs-v1"; }
    sealed class TenfoldRateMarker { public int Schema = 4; public string Policy = "tenfold-v1"; }
    sealed class EarlyRiftPolicyMarker { public int Schema = 5; public string Policy = "early-rift-favor-only-v1"; }
    sealed class EndgameRateMarker { public int Schema = 6; public string Policy = "floor14-thousand-v1"; }
    sealed class ClearFence { public string EventId = ""; public string Run = "";
        public long[] Characters = Array.Empty<long>(); public string[] CharacterEpochs = Array.Empty<string>();
        public string[] Required = Array.Empty<string>(); public int Floor; public int Rank; public int Before; }
    /// <summary>
    /// JournalPending stays true from binding until AcknowledgeNumberedShrine writes the
    /// "shrine-done" record.
    /// </summary>
    sealed class ShrineFence { public string EventId = ""; public string Run = ""; public int Floor; public long Character;
        public string Epoch = ""; public int Rank; public bool JournalPending; }
}
