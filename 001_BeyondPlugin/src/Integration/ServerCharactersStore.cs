/*
 * Persists character recovery checkpoints as JSON files in a server ("s") or client ("c")
 * namespace under the data root, keyed by a SHA-256 profile digest. Every mutation goes through
 * WriteCore, which takes the process-wide Gate and a per-file lease, re-reads the current file,
 * and publishes only a verified transition. Publishing writes a temporary sibling and then moves
 * or replaces it, so the previous primary becomes ".bak". Read later uses that pair to check that
 * the primary is a legal successor of its predecessor. The same lease-then-publish pattern also
 * guards the installation authority, the per-character directory receipts and the write-once
 * original snapshots.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Beyond.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Beyond.Plugin.Integration
{
    /// <summary>Stores one opaque server character record under an inseparable authenticated profile identity.</summary>
    static class ServerCharactersStore
    {
        /// <summary>
        /// In-process lock taken around every lease and publish sequence. The ".lck" lease opened
        /// with FileShare.None is what excludes other processes.
        /// </summary>
        static readonly object Gate = new object();
        /// <summary>
        /// Upper bound on the decoded Before and Result byte arrays, and on native originals.
        /// </summary>
        internal const int MaximumProfileBytes = 16 * 1024 * 1024;
        /// <summary>
        /// Bound on a whole serialized checkpoint document, checked both when reading from disk and
        /// before publishing.
        /// </summary>
        const int MaximumDocumentBytes = 46 * 1024 * 1024;

        /// <summary>
        /// In-memory form of one checkpoint file. Validate ties Before to the pending token's
        /// prepared digest and Result to the pending or committed result digest.
        /// </summary>
        internal sealed class Entry
        {
            internal ServerCharacterCheckpointState State;
            /// <summary>
            /// Sticky marker: once set on a pending checkpoint, Transition refuses any successor
            /// that clears it.
            /// </summary>
            internal bool CallbackFailed;
            internal byte[] Before = Array.Empty<byte>();
            internal byte[] Result = Array.Empty<byte>();
            internal string NativeName = "";
        }

        /// <summary>
        /// Root of all files kept here: "s" and "c" checkpoints, "a" directory receipts, "o" and
        /// "e" originals, and the authority file.
        /// </summary>
        static string Folder => Path.Combine(BeyondDataPaths.Root, "data", "sc");
        /// <summary>
        /// Returns the SHA-256 digest as 64 lowercase hex characters, the form used for file keys
        /// and for comparisons with checkpoint digests.
        /// </summary>
        internal static string Hash(byte[] bytes)
        {
            using (var hash = SHA256.Create()) return BitConverter.ToString(hash.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
        }
        internal static string ProfileHash(string authenticatedAccount, string name)
        {
            // The NUL separator is forbidden in both parts, so the joined text cannot come from
            // two different account/name pairs. Names are lowercased before hashing, so "Alice"
            // and "alice" share one profile.
            if (string.IsNullOrEmpty(authenticatedAccount) || authenticatedAccount.Length > 160 || authenticatedAccount.IndexOf('\0') >= 0 || name == null || name.Length == 0 || name.Length > 128 || name.IndexOf('\0') >= 0) throw new InvalidDataException("Server character identity exceeds its supported bound.");
            return Hash(Encoding.UTF8.GetBytes(authenticatedAccount + "\0" + name.ToLowerInvariant()));
        }
        /// <summary>
        /// Maps a profile digest to its checkpoint path. A client path is salted with the
        /// installation authority, so different authorities never share a client file.
        /// </summary>
        static string PathFor(string profileHash, bool client, string authority = "")
        {
            if (!ServerCharacterCheckpointState.Digest(profileHash)) throw new InvalidDataException("Invalid server character recovery identity.");
            if (client && !ServerCharacterCheckpointState.GuidIdentity(authority)) throw new InvalidDataException("Invalid server character recovery authority.");
            string key = client ? Hash(Encoding.UTF8.GetBytes(authority + "\0" + profileHash)) : profileHash;
            string path = Path.Combine(Folder, client ? "c" : "s", key + ".json");
            // The primary, its ".bak" predecessor and its ".lck" lease are all checked here,
            // before any of them is touched.
            CheckPath(path);
            CheckPath(path + ".bak");
            CheckPath(path + ".lck");
            return path;
        }
        static void CheckPath(string path)
        {
            RecoveryFilePaths.Validate(path);
            StoragePathGuard.RejectLinks(path);
        }
        /// <summary>
        /// Returns this installation's authority identity, creating it on first use. The caller
        /// gets the same value on every later call.
        /// </summary>
        internal static string Authority()
        {
            string path = Path.Combine(Folder, "authority");
            CheckPath(path);
            lock (Gate)
            {
                using (Lease(path))
                {
                    if (File.Exists(path))
                    {
                        // One exact identity per installation; never rotate a genesis or corrupt receipt.
                        if (new FileInfo(path).Length != 32) throw new InvalidDataException("Unsupported server character authority; original retained.");
                        string value = File.ReadAllText(path, Encoding.ASCII);
                        if (!ServerCharacterCheckpointState.GuidIdentity(value)) throw new InvalidDataException("Corrupt server character authority; original retained.");
                        return value;
                    }
                    // A ".bak" without its primary means a publication stopped midway. Generating
                    // a new identity here could orphan client files salted with the old one.
                    if (File.Exists(path + ".bak")) throw new InvalidDataException("Interrupted server character authority publication; originals retained.");
                    string created = Guid.NewGuid().ToString("N");
                    // Published without replace, so the move into place fails rather than
                    // overwriting an authority that appeared concurrently.
                    Publish(path, Encoding.ASCII.GetBytes(created), false);
                    return created;
                }
            }
        }
        /// <summary>
        /// Returns null only when neither the primary nor ".bak" exists. Otherwise it returns the
        /// verified primary or throws, leaving the files untouched.
        /// </summary>
        internal static Entry Read(string profileHash, bool client = false, string authority = "")
        {
            string path = PathFor(profileHash, client, authority);
            if (!File.Exists(path))
            {
                // A verified predecessor without its current checkpoint cannot prove which
                // character ownership was complete; retain it and withhold the session.
                if (File.Exists(path + ".bak")) throw new InvalidDataException("Missing current server character recovery checkpoint; original retained.");
                return null;
            }
            Entry value = ReadPath(path);
            // The stored identity must match the path it was found under, so a file copied into
            // another profile's slot is rejected.
            if (value.State.Identity.ProfileHash != profileHash || (client && value.State.Identity.Authority != authority)) throw new InvalidDataException("Foreign server character recovery identity; original retained.");
            if (File.Exists(path + ".bak"))
            {
                Entry previous = ReadPath(path + ".bak");
                // The predecessor is accepted if it is identical, or a legal Transition step. For
                // client files, an adoption of a server snapshot is also accepted. These are the
                // same rules WriteCore applied before publishing.
                if (!Same(previous, value) && !Transition(previous, value) && (!client || !ClientSynchronization(previous, value))) throw new InvalidDataException("Server character checkpoint disagrees with its retained predecessor; originals retained.");
            }
            return value;
        }
        /// <summary>
        /// Parses one checkpoint file strictly and returns a validated Entry, throwing on any
        /// deviation from the written shape.
        /// </summary>
        static Entry ReadPath(string path)
        {
            CheckPath(path);
            long byteCount = new FileInfo(path).Length;
            // An empty file is rejected here too, so a zero-length primary is never treated as "no
            // checkpoint".
            if (byteCount <= 0 || byteCount > MaximumDocumentBytes) throw new InvalidDataException("Server character recovery checkpoint exceeds its bound.");
            // The UTF-8 decoder is built to throw on invalid byte sequences, and MaxDepth 12 caps
            // nesting depth.
            using (var stream = new StreamReader(path, new UTF8Encoding(false, true)))
            using (var reader = new JsonTextReader(stream) { MaxDepth = 12, DateParseHandling = DateParseHandling.None })
            {
                JObject value = JObject.Load(reader, new JsonLoadSettings { DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error });
                // reader.Read() returning true means content follows the root object. The count of
                // 11 matches exactly the properties WriteCore writes, so extra or missing fields
                // fail.
                if (reader.Read() || value["schema"]?.Type != JTokenType.Integer || value.Value<int?>("schema") != 1 || value.Count != 11) throw new InvalidDataException("Unsupported server character recovery checkpoint; original retained.");
                var identity = new ServerCharacterCheckpointIdentity(String(value, "authority"), String(value, "profile"), Integer(value, "character"));
                Entry entry = new Entry
                {
                    State = ServerCharacterCheckpointState.Restore(identity, String(value, "session"), Record(value["committed"]), Record(value["pending"])),
                    NativeName = String(value, "name"),
                    Before = Bytes(value, "before"),
                    Result = Bytes(value, "result"),
                    CallbackFailed = value["callbackFailed"]?.Type == JTokenType.Boolean && value.Value<bool>("callbackFailed")
                };
                // The initializer treats a missing marker as false, so this separate check is what
                // rejects a document whose marker is absent or not a boolean.
                if (value["callbackFailed"]?.Type != JTokenType.Boolean) throw new InvalidDataException("Invalid server character recovery failure marker.");
                Validate(entry);
                return entry;
            }
        }
        /// <summary>
        /// Publishes a checkpoint. When expected is given, it must equal what is currently on disk,
        /// which gives compare-and-swap semantics.
        /// </summary>
        internal static void Write(Entry entry, bool client = false, Entry expected = null)
        {
            WriteCore(entry, client, expected, false);
        }

        /// <summary>Adopt an authenticated committed server snapshot into the separately namespaced
        /// client view. Unlike <see cref="Write(Entry,bool,Entry)"/>, this legitimately removes a
        /// local ambiguous fence when the reconnecting server has itself recovered/committed.</summary>
        internal static void SynchronizeClient(Entry authoritative, Entry expected)
        {
            WriteCore(authoritative, true, expected, true);
        }

        /// <summary>
        /// Shared body of Write and SynchronizeClient. Synchronize chooses ClientSynchronization
        /// instead of Transition as the admission rule.
        /// </summary>
        private static void WriteCore(Entry entry, bool client, Entry expected, bool synchronize)
        {
            // Freeze validates and copies the byte arrays, so a caller mutating its arrays during
            // the write cannot change what is published or compared.
            entry = Freeze(entry);
            if (expected != null) expected = Freeze(expected);
            ServerCharacterCheckpointState checkpoint = entry.State;
            string path = PathFor(checkpoint.Identity.ProfileHash, client, checkpoint.Identity.Authority);
            // A synchronization source must be fully committed, with no pending record and no
            // callback failure.
            if (synchronize && (checkpoint.Pending != null || entry.CallbackFailed)) throw new InvalidDataException("Only an authenticated committed server snapshot may synchronize a client.");
            lock (Gate)
            {
                using (Lease(path))
                {
                    // Runs under the lease, so the predecessor check is not raced by another
                    // process between read and publish.
                    Entry current = Read(checkpoint.Identity.ProfileHash, client, checkpoint.Identity.Authority);
                    // Re-publishing an identical entry is a no-op even if expected is stale, which
                    // makes retries idempotent.
                    if (current != null && Same(current, entry)) return;
                    // With no file on disk, expected must be null. With a file, expected must be
                    // given and equal the file.
                    if (current == null ? expected != null : (expected == null || !Same(current, expected))) throw new InvalidDataException("Server character checkpoint changed before publication; originals retained.");

                    // A client may miss an already committed server record. Server authority, however,
                    // may never be replayed from an empty or stale high-water mark: accepting a fresh
                    // sequence then would let an old same-before/previous result roll back a committed edit.
                    if (current == null && !client && (checkpoint.CommittedSequence > 1 || checkpoint.Pending?.Token.Sequence > 1) || current != null && !(synchronize ? ClientSynchronization(current, entry) : Transition(current, entry))) throw new InvalidDataException("Stale or conflicting server character checkpoint cannot replace retained authority.");
                    var root = new JObject
                    {
                        ["schema"] = 1,
                        ["authority"] = checkpoint.Identity.Authority,
                        ["profile"] = checkpoint.Identity.ProfileHash,
                        ["character"] = checkpoint.Identity.Character,
                        ["session"] = checkpoint.Session,
                        ["name"] = entry.NativeName,
                        ["committed"] = JsonRecord(checkpoint.Committed),
                        ["pending"] = JsonRecord(checkpoint.Pending),
                        ["before"] = Convert.ToBase64String(entry.Before),
                        ["result"] = Convert.ToBase64String(entry.Result),
                        ["callbackFailed"] = entry.CallbackFailed
                    };
                    byte[] bytes = Encoding.UTF8.GetBytes(root.ToString(Newtonsoft.Json.Formatting.None));
                    if (bytes.Length > MaximumDocumentBytes) throw new InvalidDataException("Server character recovery checkpoint exceeds its bound.");
                    // With replace set, File.Replace moves the old primary to ".bak". That makes
                    // the admitted predecessor the one Read will check against afterwards.
                    Publish(path, bytes, true);
                    // Reads back through the full Read path, which re-checks bounds, identity and
                    // the primary/".bak" relation against the bytes just written.
                    Entry recovered = Read(checkpoint.Identity.ProfileHash, client, checkpoint.Identity.Authority);
                    if (recovered == null || !Same(recovered, entry)) throw new IOException("Server character recovery checkpoint verification failed; originals retained.");
                }
            }
        }
        /// <summary>
        /// Enforces the invariants tying Before and Result bytes to the checkpoint records. Any
        /// violation throws.
        /// </summary>
        static void Validate(Entry entry)
        {
            if (entry == null || entry.State == null || !entry.State.Identity.Valid || entry.NativeName == null || entry.NativeName.Length < 1 || entry.NativeName.Length > 128 || entry.NativeName.IndexOf('\0') >= 0 || entry.Before == null || entry.Result == null || entry.Before.Length > MaximumProfileBytes || entry.Result.Length > MaximumProfileBytes) throw new InvalidDataException("Invalid server character recovery snapshot; originals retained.");
            ServerCharacterCheckpointRecord pending = entry.State.Pending;
            ServerCharacterCheckpointRecord committed = entry.State.Committed;
            // With a pending record, Before must hash to the prepared digest. Result must hash to
            // the result digest if one is staged, and must be empty if none is. With no pending
            // record, Before must be empty and Result must hash to the committed digest.
            // CallbackFailed is allowed only while something is pending.
            if (pending != null && (entry.Before.Length == 0 || Hash(entry.Before) != pending.Token.PreparedDigest || (pending.ResultDigest.Length > 0 && (entry.Result.Length == 0 || Hash(entry.Result) != pending.ResultDigest))) ||
                (pending == null && (committed == null || entry.Before.Length != 0 || entry.Result.Length == 0 ||
                                      Hash(entry.Result) != committed.ResultDigest)) ||
                (pending?.ResultDigest.Length == 0 && entry.Result.Length != 0) ||
                (entry.CallbackFailed && pending == null))
                throw new InvalidDataException("Mismatched server character snapshot and recovery fence; originals retained.");
        }
        /// <summary>
        /// Copies only the arrays. State is shared by reference with the caller's entry.
        /// </summary>
        static Entry Freeze(Entry entry)
        {
            Validate(entry);
            var copy = new Entry
            {
                State = entry.State,
                NativeName = entry.NativeName,
                CallbackFailed = entry.CallbackFailed,
                Before = (byte[])entry.Before.Clone(),
                Result = (byte[])entry.Result.Clone()
            };
            Validate(copy);
            return copy;
        }
        /// <summary>
        /// Compares records by token match, phase and result digest. Two nulls are equal; a null
        /// and a non-null are not.
        /// </summary>
        static bool SameRecord(ServerCharacterCheckpointRecord first, ServerCharacterCheckpointRecord second)
        {
            return first != null
                ? second != null && first.Token.Matches(second.Token) && first.Phase == second.Phase && first.ResultDigest == second.ResultDigest
                : second == null;
        }
        static bool SameState(ServerCharacterCheckpointState first, ServerCharacterCheckpointState second)
        {
            return first.Identity.Matches(second.Identity) && first.Session == second.Session &&
                   SameRecord(first.Committed, second.Committed) && SameRecord(first.Pending, second.Pending);
        }
        /// <summary>
        /// Full equality, including the raw bytes, as used for idempotence and read-back checks.
        /// </summary>
        static bool Same(Entry first, Entry second)
        {
            return SameState(first.State, second.State) && first.NativeName == second.NativeName &&
                   first.CallbackFailed == second.CallbackFailed && first.Before.SequenceEqual(second.Before) && first.Result.SequenceEqual(second.Result);
        }

        /// <summary>Allows only one monotonically newer same-session transition. Serialization
        /// cannot erase a committed predecessor or weaken an unresolved side-effect fence.</summary>
        static bool Transition(Entry previous, Entry next)
        {
            ServerCharacterCheckpointState previousState = previous.State;
            ServerCharacterCheckpointState nextState = next.State;
            // Identity and native name can never change through any transition.
            if (!previousState.Identity.Matches(nextState.Identity) || previous.NativeName != next.NativeName) return false;
            // A session change may carry nothing else: records, marker and bytes must all be
            // unchanged.
            if (previousState.Session != nextState.Session)
            {
                // A restart after verification cannot prove every save completed. Preserve the
                // committed predecessor and atomically expose an inspectable ambiguous fence.
                return SameRecord(previousState.Committed, nextState.Committed) &&
                       SameRecord(previousState.Pending, nextState.Pending) &&
                       previous.CallbackFailed == next.CallbackFailed &&
                       previous.Before.SequenceEqual(next.Before) && previous.Result.SequenceEqual(next.Result);
            }
            if (SameState(previousState, nextState))
                // A callback proof can discover its own write failure without a native save or
                // restart. Stage only this atomic marker transition; never rewrite labels or bytes.
                return previousState.Pending != null && !previous.CallbackFailed && next.CallbackFailed &&
                       previous.Before.SequenceEqual(next.Before) && previous.Result.SequenceEqual(next.Result);

            // From a committed-only state, the only legal step is preparing a new pending token.
            // The staged state computed by Prepare must equal next exactly, and no result bytes or
            // failure marker may appear yet.
            if (previousState.Pending == null)
            {
                if (nextState.Pending == null || next.CallbackFailed || next.Result.Length != 0) return false;
                return previousState.Prepare(nextState.Identity, nextState.Session, nextState.Pending.Token,
                    out ServerCharacterCheckpointState staged) == ServerCharacterCheckpointDecision.Changed && SameState(staged, nextState);
            }
            // Once set, a callback failure can never be cleared by a same-session successor.
            if (previous.CallbackFailed && !next.CallbackFailed) return false;
            // The committed record may change only in the step that removes the pending record.
            if (!SameRecord(previousState.Committed, nextState.Committed) && nextState.Pending != null) return false;
            if (nextState.Pending != null)
            {
                // While a pending record remains, its preimage bytes are fixed.
                if (!previous.Before.SequenceEqual(next.Before)) return false;
                // Crash between verified world save and its result marker: adopt only the verified
                // result. Otherwise make the unresolved side effect inspectable without mutation.
                if (previousState.StageResult(nextState.Identity, nextState.Session, nextState.Pending.Token, nextState.Pending.ResultDigest, out ServerCharacterCheckpointState staged) == ServerCharacterCheckpointDecision.Changed)
                {
                    if (SameState(staged, nextState))
                        return true;
                    if (staged.MarkAmbiguous(nextState.Identity, nextState.Session, nextState.Pending.Token, out ServerCharacterCheckpointState markedPending) == ServerCharacterCheckpointDecision.Changed &&
                        SameState(markedPending, nextState))
                        return true;
                }
                // Fallback: bytes unchanged and the pending record only marked ambiguous.
                return previous.Result.SequenceEqual(next.Result) &&
                       previousState.MarkAmbiguous(nextState.Identity, nextState.Session, nextState.Pending.Token, out ServerCharacterCheckpointState marked) == ServerCharacterCheckpointDecision.Changed &&
                       SameState(marked, nextState);
            }
            // Committing requires that the result bytes were already staged under the pending
            // record, so commit cannot introduce new bytes.
            if (previous.CallbackFailed || nextState.Committed == null || !previous.Result.SequenceEqual(next.Result)) return false;
            return previousState.CommitResult(nextState.Identity, nextState.Session, nextState.Committed.Token,
                nextState.Committed.ResultDigest, out ServerCharacterCheckpointState committed) == ServerCharacterCheckpointDecision.Changed && SameState(committed, nextState);
        }

        // Client-side adoption of an authenticated high-water mark. It must prove the same local
        // fence/result first and still reject preimage or identity substitution at a higher token.
        static bool ClientSynchronization(Entry previous, Entry next)
        {
            var before = previous.State;
            var after = next.State;
            if (!before.Identity.Matches(after.Identity) || previous.NativeName != next.NativeName ||
                after.Pending != null || after.Committed == null || next.CallbackFailed || after.CommittedSequence < before.CommittedSequence)
                return false;
            // Without a local pending record, a higher sequence is accepted, and an equal record
            // is accepted only with identical result bytes. With a local pending record, the
            // incoming commit must finish that exact token with the staged result digest and
            // bytes, and no local callback failure.
            return before.Pending == null
                ? after.CommittedSequence > before.CommittedSequence || SameRecord(before.Committed, after.Committed) && previous.Result.SequenceEqual(next.Result)
                : !previous.CallbackFailed && after.Committed.Token.Matches(before.Pending.Token) && before.Pending.ResultDigest.Length != 0 &&
                  before.Pending.ResultDigest == after.Committed.ResultDigest && previous.Result.SequenceEqual(next.Result);
        }

        /// <summary>Returns the stable per-character recovery directory. A public numeric id is
        /// never used as an identity: a new local predecessor can otherwise acquire an old id and
        /// inherit its committed world history. Stability also means a directory disagreement is
        /// retained as ambiguous instead of being split into a new namespace.</summary>
        internal static string CharacterFolder(string fullKey)
        {
            // fullKey must be a digest, so it cannot carry path separators into the receipt name.
            if (!ServerCharacterCheckpointState.Digest(fullKey)) throw new InvalidDataException("Invalid server character recovery authority.");
            string map = Path.Combine(Folder, "a", fullKey + ".json");
            CheckPath(map);
            CheckPath(map + ".bak");
            lock (Gate)
            {
                using (Lease(map))
                {
                    // An existing receipt must parse for this key, and its ".bak" twin must be
                    // byte-identical, before the mapped directory is verified.
                    if (File.Exists(map))
                    {
                        byte[] bytes = MappingBytes(map);
                        string alias = Mapping(bytes, fullKey);
                        // An unreadable/stale secondary cannot establish identity or disprove a
                        // newer receipt. Never replace the immutable pair observed above.
                        if (!File.Exists(map + ".bak") || !MappingBytes(map + ".bak").SequenceEqual(bytes)) throw new InvalidDataException("Server character directory identity lost its immutable counterpart; originals retained.");
                        return VerifyCharacterFolder(fullKey, alias, bytes);
                    }
                    // A ".bak" alone means an allocation stopped after its backup receipt, so no
                    // second directory is created.
                    if (File.Exists(map + ".bak")) throw new InvalidDataException("Server character directory identity is missing; retained mapping needs recovery.");

                    string parent = Path.Combine(BeyondDataPaths.Root, "s");
                    CheckPath(parent);
                    Directory.CreateDirectory(parent);
                    CheckPath(parent);
                    // Retries only when the random name already exists. After four collisions it
                    // throws instead of reusing a directory.
                    for (int attempt = 0; attempt < 4; attempt++)
                    {
                        string alias = Guid.NewGuid().ToString("N");
                        string path = Path.Combine(parent, alias);
                        CheckPath(path);
                        if (Directory.Exists(path) || File.Exists(path)) continue;
                        Directory.CreateDirectory(path);
                        CheckPath(path);
                        byte[] bytes = Encoding.UTF8.GetBytes(new JObject
                        {
                            ["schema"] = 1, ["key"] = fullKey, ["alias"] = alias
                        }.ToString(Newtonsoft.Json.Formatting.None));
                        // The directory receipt is a canonical primary/backup pair; its name is
                        // random and never the character id.
                        Publish(Path.Combine(path, "scope.json"), bytes, false);
                        Publish(map + ".bak", bytes, false);
                        Publish(map, bytes, false);
                        return VerifyCharacterFolder(fullKey, alias, bytes);
                    }
                    throw new IOException("Server character recovery directory allocation could not reserve a unique identity; originals retained.");
                }
            }
        }
        /// <summary>
        /// Checks that the directory exists and holds a scope.json byte-identical to the receipt,
        /// and that the receipt maps this key to this alias.
        /// </summary>
        static string VerifyCharacterFolder(string fullKey, string alias, byte[] manifest)
        {
            string result = Path.Combine(BeyondDataPaths.Root, "s", alias);
            CheckPath(result);
            if (!Directory.Exists(result)) throw new InvalidDataException("Server character recovery directory is missing; identity receipts retained.");
            string scope = Path.Combine(result, "scope.json");
            CheckPath(scope);
            if (!File.Exists(scope) || !MappingBytes(scope).SequenceEqual(manifest) || Mapping(manifest, fullKey) != alias) throw new InvalidDataException("Conflicting server character recovery directory identity; existing property retained.");
            return result;
        }
        static byte[] MappingBytes(string path)
        {
            CheckPath(path);
            // Receipts are bounded to 1–512 bytes before being read into memory.
            if (new FileInfo(path).Length < 1 || new FileInfo(path).Length > 512) throw new InvalidDataException("Unsupported server character directory receipt; original retained.");
            return File.ReadAllBytes(path);
        }
        /// <summary>
        /// Strictly parses a receipt: exactly schema 1, the expected key, and a GUID-formatted
        /// alias. Trailing content is rejected.
        /// </summary>
        static string Mapping(byte[] bytes, string fullKey)
        {
            using (var stream = new StringReader(new UTF8Encoding(false, true).GetString(bytes)))
            using (var reader = new JsonTextReader(stream) { MaxDepth = 4, DateParseHandling = DateParseHandling.None })
            {
                JObject value = JObject.Load(reader, new JsonLoadSettings { DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error });
                if (reader.Read() || value.Count != 3 || value["schema"]?.Type != JTokenType.Integer || value.Value<int>("schema") != 1 ||
                    value["key"]?.Type != JTokenType.String || value.Value<string>("key") != fullKey ||
                    value["alias"]?.Type != JTokenType.String || !ServerCharacterCheckpointState.GuidIdentity(value.Value<string>("alias")))
                    throw new InvalidDataException("Conflicting server character directory receipt; originals retained.");
                return value.Value<string>("alias");
            }
        }
        /// <summary>
        /// Writes a record as exactly five fields. Record below rejects any other count, so the two
        /// must change together.
        /// </summary>
        static JToken JsonRecord(ServerCharacterCheckpointRecord record)
        {
            return record == null ? JValue.CreateNull() : new JObject
            {
                ["operation"] = record.Token.Operation,
                ["sequence"] = record.Token.Sequence,
                ["before"] = record.Token.PreparedDigest,
                ["phase"] = (int)record.Phase,
                ["result"] = record.ResultDigest
            };
        }
        static ServerCharacterCheckpointRecord Record(JToken token)
        {
            // An explicit JSON null means no record. A missing property gives a null token, which
            // falls through to the throw below.
            if (token != null && token.Type == JTokenType.Null) return null;
            var value = token as JObject;
            if (value == null || value.Count != 5) throw new InvalidDataException("Invalid server character checkpoint record.");
            long phase = Integer(value, "phase");
            // Only phase values 0 through 3 are accepted before the cast to
            // ServerCharacterCheckpointPhase.
            if (phase < 0 || phase > 3) throw new InvalidDataException("Unknown server character checkpoint phase.");
            return new ServerCharacterCheckpointRecord(new ServerCharacterCheckpointToken(String(value, "operation"), Integer(value, "sequence"), String(value, "before")), (ServerCharacterCheckpointPhase)phase, String(value, "result"));
        }
        static string String(JObject value, string key)
        {
            if (value[key]?.Type != JTokenType.String) throw new InvalidDataException("Invalid server character checkpoint text: " + key);
            return value.Value<string>(key);
        }
        /// <summary>
        /// Requires a JSON integer token, so floats and numeric strings are rejected rather than
        /// converted.
        /// </summary>
        static long Integer(JObject value, string key)
        {
            if (value[key]?.Type != JTokenType.Integer) throw new InvalidDataException("Invalid server character checkpoint number: " + key);
            return value.Value<long>(key);
        }
        static byte[] Bytes(JObject value, string key)
        {
            string text = String(value, key);
            // Reject oversize before decoding untrusted recovery data.
            if (text.Length > ((MaximumProfileBytes + 2) / 3) * 4) throw new InvalidDataException("Server character profile exceeds its byte bound.");
            byte[] result = Convert.FromBase64String(text);
            // Re-encoding must reproduce the exact text, so whitespace, missing padding and other
            // non-canonical spellings are rejected.
            if (result.Length > MaximumProfileBytes || Convert.ToBase64String(result) != text) throw new InvalidDataException("Noncanonical server character profile.");
            return result;
        }

        /// <summary>Immutable pre-Beyond world copy, parallel to the owned recovery namespace.
        /// It provides the exact uninstall/downgrade restore goal without letting the client
        /// re-install an (unsafe) database blob over a playable native character.</summary>
        internal static void PreserveOriginal(string profileHash, string authority, long nativeCharacter, byte[] bytes, bool client = false)
        {
            // Stored in the "o" family with suffix ".native", bounded by MaximumProfileBytes.
            PreserveOpaque(profileHash, authority, nativeCharacter, bytes, client, "o", ".native", MaximumProfileBytes);
        }

        /// <summary>Retain the exact authenticated signed character envelope which existed at the
        /// pre-Beyond admission boundary. It is opaque evidence, published in the same separate and
        /// bounded recovery namespace as native bytes so predecessor rollback can verify identity.</summary>
        internal static void PreserveEmergency(string profileHash, string authority, long nativeCharacter, byte[] signedEnvelope, bool client = false)
        {
            // Stored in the "e" family with suffix ".signed", with its own size bound.
            PreserveOpaque(profileHash, authority, nativeCharacter, signedEnvelope, client, "e", ".signed",
                16781312);
        }
        /// <summary>
        /// Write-once store for an opaque byte snapshot. The first publication is permanent, and
        /// later calls either match it exactly or throw.
        /// </summary>
        static void PreserveOpaque(string profileHash, string authority, long nativeCharacter, byte[] bytes, bool client, string family, string suffix, int maximum)
        {
            // A native character id of zero is refused, and so are empty or oversize payloads.
            if (!ServerCharacterCheckpointState.Digest(profileHash) || !ServerCharacterCheckpointState.GuidIdentity(authority) || nativeCharacter == 0 || bytes == null || bytes.Length == 0 || bytes.Length > maximum) throw new InvalidDataException("Invalid original server character snapshot; no migration was published.");
            // Copied so later caller changes cannot affect the comparison or the bytes written.
            bytes = (byte[])bytes.Clone();
            // The key binds authority, profile, native id in invariant-culture digits, and the
            // client/server side. Each combination gets its own file.
            string key = Hash(Encoding.UTF8.GetBytes(authority + "\0" + profileHash + "\0" + nativeCharacter.ToString(System.Globalization.CultureInfo.InvariantCulture) + (client ? "\0c" : "\0s")));
            string path = Path.Combine(Folder, family, key + suffix);
            CheckPath(path);
            CheckPath(path + ".bak");
            lock (Gate)
            {
                using (Lease(path))
                {
                    if (File.Exists(path))
                    {
                        // Never overwrite, rotate, or delete the first native migration source; a
                        // later identical install remains idempotent and a split peer is ambiguous.
                        if (new FileInfo(path).Length > maximum || !File.ReadAllBytes(path).SequenceEqual(bytes)) throw new InvalidDataException("Conflicting original server character snapshot; both migration and current property must be retained.");
                        return;
                    }
                    if (File.Exists(path + ".bak")) throw new InvalidDataException("Interrupted original server character snapshot; retained evidence needs recovery.");
                    Publish(path, bytes, false);
                }
            }
        }
        /// <summary>
        /// Opens the ".lck" sentinel exclusively, creating the parent directory first. The caller
        /// must dispose the stream to release the lease.
        /// </summary>
        static FileStream Lease(string path)
        {
            string parent = Path.GetDirectoryName(path);
            CheckPath(parent);
            Directory.CreateDirectory(parent);
            CheckPath(parent);
            string sentinel = path + ".lck";
            CheckPath(sentinel);
            // A second opener, in this or another process, fails while this handle is held. The
            // lease does not wait.
            return new FileStream(sentinel, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        /// <summary>
        /// Writes bytes to a fresh temporary sibling, then moves it into place. With replace set
        /// and a primary present, File.Replace keeps the old primary as ".bak".
        /// </summary>
        static void Publish(string path, byte[] bytes, bool replace)
        {
            CheckPath(path);
            CheckPath(path + ".bak");
            string parent = Path.GetDirectoryName(path);
            CheckPath(parent);
            Directory.CreateDirectory(parent);
            CheckPath(parent);
            string temporary = RecoveryFilePaths.TemporarySibling(path);
            CheckPath(temporary);
            // FileMode.CreateNew fails if the temporary name already exists rather than reusing
            // it.
            using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                output.Write(bytes, 0, bytes.Length);
                // Flush(true) asks the OS to flush to disk before the rename exposes the file.
                output.Flush(true);
            }
            CheckPath(path);
            CheckPath(temporary);
            if (replace && File.Exists(path)) File.Replace(temporary, path, path + ".bak");
            else File.Move(temporary, path);
            // Re-reads the published file and compares it byte for byte. A mismatch throws but
            // leaves the files in place.
            if (!File.ReadAllBytes(path).SequenceEqual(bytes)) throw new IOException("Server character recovery publication failed exact verification.");
        }
    }
}
