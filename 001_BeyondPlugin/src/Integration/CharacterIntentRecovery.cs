/*
 * Keeps a small JSON generation record in each character directory. The record notes whether the
 * bank and commerce intent files exist and gives the SHA-256 digest of each, so later checks can
 * tell whether those files were changed, lost or left half-written. Initialize loads which
 * characters must have intents from migration keys, and Problem compares the disk with the record
 * and returns a blocking message. BeforeWrite checks that state and then records the digest of the
 * bytes about to be written. Dismissal runs in two steps: RetireForDismissal writes an empty
 * "retiring" record, and FinalizeDismissal sets it back to "ready" once the intent files are gone.
 * The Required and Passive dictionaries are static and are changed without locking.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Beyond.Plugin.Integration
{
    /// <summary>Preflights and atomically generates character intent evidence.</summary>
    internal static class CharacterIntentRecovery
    {
        /// <summary>
        /// Name of the generation record inside a character directory; the ".tmp" and ".bak"
        /// siblings belong to the same atomic write.
        /// </summary>
        internal const string FileName = "intent-generations.v1.json";
        /// <summary>
        /// Size limit for the record, applied both before parsing in Read and after serializing in
        /// Write.
        /// </summary>
        private const int MaximumBytes = 8192;
        /// <summary>
        /// The only intent files tracked; Read demands exactly this many slots, one per name.
        /// </summary>
        private static readonly string[] Intents = { "bank-intent.json", "commerce-intent.json" };
        /// <summary>
        /// Shared by Read's ToObject and Write's SerializeObject: no type names are written or
        /// honoured, and "$" metadata properties are not treated specially.
        /// </summary>
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            TypeNameHandling = TypeNameHandling.None,
            MetadataPropertyHandling = MetadataPropertyHandling.Ignore,
            MaxDepth = 8,
        };
        /// <summary>
        /// Full character directory path mapped to the intent names that migration keys listed for
        /// it; used only when no record exists yet.
        /// </summary>
        private static readonly Dictionary<string, HashSet<string>> Required = new Dictionary<string, HashSet<string>>(
            StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Last Problem result per full character directory, reused by PassiveBlocked while the
        /// file stamp and fence stay the same.
        /// </summary>
        private static readonly Dictionary<string, PassiveCheck> Passive = new Dictionary<string, PassiveCheck>(
            StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// One cached check: the character and native fence it was made for, the file stamp it saw,
        /// and the message Problem returned ("" for unblocked).
        /// </summary>
        private sealed class PassiveCheck
        {
            internal long Character;
            internal long Fence;
            internal string Stamp = "";
            internal string Problem = "";
        }

        /// <summary>
        /// Accepts exactly "data/characters/&lt;id&gt;/&lt;intent&gt;".
        /// "data/characters/42/bank-intent.json" passes; "042", "+42" and "0" fail because the id
        /// must be nonzero and print back unchanged.
        /// </summary>
        internal static bool CharacterIntentKey(string key)
        {
            string[] parts = key.Split(new[] { '/' }, StringSplitOptions.None);
            return parts.Length == 4
                && parts[0] == "data" && parts[1] == "characters"
                && long.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out long value)
                    && value != 0L && parts[2] == value.ToString(CultureInfo.InvariantCulture)
                && Intents.Contains(parts[3], StringComparer.Ordinal);
        }

        internal static void Initialize(string profileRoot, IEnumerable<string> migrationKeys)
        {
            // The trailing separator keeps a sibling such as "characters2" from matching, and
            // limits the purge below to this profile's character directories.
            string characters = Path.Combine(Path.GetFullPath(profileRoot), "data", "characters") + Path.DirectorySeparatorChar;
            // Entries from earlier calls for this profile are removed, so a repeated Initialize
            // replaces them and leaves other profiles alone.
            foreach (string path in Required.Keys.Where(key => key.StartsWith(characters, StringComparison.OrdinalIgnoreCase)).ToArray())
            {
                Required.Remove(path);
            }
            // Cached passive results for this profile are dropped too, because they may depend on
            // the old Required set.
            foreach (string path in Passive.Keys.Where(key => key.StartsWith(characters, StringComparison.OrdinalIgnoreCase)).ToArray())
            {
                Passive.Remove(path);
            }
            // Keys that are not character intent keys are ignored. Several intents for one
            // character collect into one set, and duplicates collapse.
            foreach (string key in migrationKeys.Where(CharacterIntentKey))
            {
                string[] parts = key.Split('/');
                string path = Path.Combine(characters, parts[2]);
                if (!Required.TryGetValue(path, out HashSet<string> names))
                {
                    Required.Add(path, names = new HashSet<string>(StringComparer.Ordinal));
                }
                names.Add(parts[3]);
            }
        }

        /// <summary>
        /// Exact ordinal match against the record name and its backup and temp siblings.
        /// </summary>
        internal static bool GenerationFile(string relative)
        {
            return relative == FileName || relative == FileName + ".bak" || relative == FileName + ".tmp";
        }

        private static string PathFor(string root)
        {
            return Path.Combine(root, FileName);
        }

        /// <summary>
        /// Takes the owner from the directory's last segment once a trailing separator is trimmed.
        /// With ".../characters/42": character 0 gives 42, 42 gives 42, 7 throws. With ".../misc":
        /// 7 gives 7, but 0 throws because no owner can be found.
        /// </summary>
        private static long Owner(string root, long character)
        {
            string owner = Path.GetFileName(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar));
            bool exact = long.TryParse(owner, NumberStyles.Integer, CultureInfo.InvariantCulture, out long parsed)
                && parsed != 0L && owner == parsed.ToString(CultureInfo.InvariantCulture);
            if (character != 0L)
            {
                if (exact && parsed != character)
                {
                    throw new InvalidDataException("Beyond intent directory belongs to another character.");
                }
                return character;
            }
            if (!exact)
            {
                throw new InvalidDataException("Beyond intent evidence has no exact character owner.");
            }
            return parsed;
        }

        /// <summary>
        /// Base64 of a SHA-256 hash: 32 bytes, which is the length ValidDigest demands.
        /// </summary>
        private static string Digest(byte[] bytes)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return Convert.ToBase64String(sha.ComputeHash(bytes));
            }
        }

        /// <summary>
        /// The default bound of 16 KiB matches the size BeforeWrite accepts. RetireForDismissal
        /// passes 32 MiB when hashing record artifacts.
        /// </summary>
        private static string FileDigest(string path, int bound = 16 * 1024)
        {
            Guard(path);
            // The length is checked before the whole file is read into memory.
            if (new FileInfo(path).Length > bound) throw new InvalidDataException("Beyond intent evidence exceeds its bound; original retained.");
            return Digest(File.ReadAllBytes(path));
        }

        /// <summary>
        /// Both path checks run before any touched path is read, written or hashed.
        /// </summary>
        private static void Guard(string path)
        {
            RecoveryFilePaths.Validate(path);
            StoragePathGuard.RejectLinks(path);
        }

        private sealed class Slot
        {
            /// <summary>
            /// Lowercase field names match the JSON property names that Read checks.
            /// </summary>
            public bool present;
            public string digest = "";
        }

        /// <summary>
        /// Field names are the seven JSON properties Read requires. The phase is "ready" or
        /// "retiring". A dismissedBefore of 0 goes with an empty epoch, and any other value needs a
        /// nonempty "N"-format GUID epoch.
        /// </summary>
        private sealed class State
        {
            public int schema = 1;
            public long character;
            public string generation = "";
            public string phase = "ready";
            public long dismissedBefore;
            public string epoch = "";
            public Dictionary<string, Slot> slots = new Dictionary<string, Slot>(StringComparer.Ordinal);
        }

        /// <summary>
        /// Returns null only when neither the record nor its backup exists. It throws instead of
        /// reading when a temp file remains or a directory sits where a file belongs, so an
        /// interrupted Write is never mistaken for a valid record.
        /// </summary>
        private static State Read(string root, long character)
        {
            string path = PathFor(root);
            Guard(path);
            RecoveryFilePaths.Validate(path + ".tmp");
            RecoveryFilePaths.Validate(path + ".bak");
            if (Directory.Exists(path) || File.Exists(path + ".tmp") || Directory.Exists(path + ".tmp") || Directory.Exists(path + ".bak"))
            {
                throw new InvalidDataException("Interrupted Beyond intent generation is retained.");
            }
            if (!File.Exists(path))
            {
                // The primary is gone but the backup from File.Replace remains, so the record is
                // treated as lost rather than as absent.
                if (File.Exists(path + ".bak")) throw new InvalidDataException("Beyond intent generation primary is missing; original retained.");
                return null;
            }
            if (new FileInfo(path).Length > MaximumBytes) throw new InvalidDataException("Beyond intent generation is oversized; original retained.");
            using (StreamReader stream = File.OpenText(path))
            using (JsonTextReader reader = new JsonTextReader(stream) { MaxDepth = 8, DateParseHandling = DateParseHandling.None })
            {
                // Duplicate property names make loading fail, so the shape checks below judge a
                // single value per property.
                JObject loaded = JObject.Load(reader, new JsonLoadSettings
                {
                    DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error,
                });
                Guid generationValue;
                Guid epochValue;
                // A true reader.Read() means content follows the object. Owner may itself throw
                // when the record and directory disagree, and a missing or non-string generation
                // fails TryParseExact.
                if (reader.Read() || loaded.Count != 7
                    || loaded["schema"] is null || loaded["schema"].Type != JTokenType.Integer || (int)loaded["schema"] != 1
                    || loaded["character"] is null || loaded["character"].Type != JTokenType.Integer
                    || (long)loaded["character"] != Owner(root, character)
                    || loaded["dismissedBefore"] is null || loaded["dismissedBefore"].Type != JTokenType.Integer
                    || (long)loaded["dismissedBefore"] < 0L
                    || !Guid.TryParseExact((string)loaded["generation"], "N", out generationValue)
                    || generationValue == Guid.Empty
                    || ((string)loaded["phase"] != "ready" && (string)loaded["phase"] != "retiring")
                    || loaded["epoch"] is null || loaded["epoch"].Type != JTokenType.String
                    || ((long)loaded["dismissedBefore"] == 0L
                        ? (string)loaded["epoch"] != ""
                        : (!Guid.TryParseExact((string)loaded["epoch"], "N", out epochValue) || epochValue == Guid.Empty))
                    || !(loaded["slots"] is JObject slots) || slots.Count != Intents.Length)
                {
                    throw new InvalidDataException("Unsupported Beyond intent generation; originals retained.");
                }
                // A present slot needs a digest that decodes to 32 bytes, and an absent slot needs
                // an empty digest.
                foreach (string name in Intents)
                {
                    JObject slot = slots[name] as JObject;
                    if (slot == null || slot.Count != 2
                        || slot["present"] == null || slot["present"].Type != JTokenType.Boolean
                        || slot["digest"] == null || slot["digest"].Type != JTokenType.String
                        || ((bool)slot["present"]
                            ? ((string)slot["digest"] == "" || !ValidDigest((string)slot["digest"]))
                            : (string)slot["digest"] != ""))
                    {
                        throw new InvalidDataException("Invalid Beyond intent generation slot; originals retained.");
                    }
                }
                // Runs only after every check passes, so the State fields map one-to-one onto
                // validated properties.
                return loaded.ToObject<State>(JsonSerializer.Create(Settings));
            }
        }

        /// <summary>
        /// Any value that is not valid base64, or that decodes to other than 32 bytes, is rejected.
        /// </summary>
        private static bool ValidDigest(string value)
        {
            try { return Convert.FromBase64String(value).Length == 32; }
            catch (FormatException) { return false; }
        }

        /// <summary>
        /// Returns the record's dismissedBefore, or 0 when there is no record or reading fails with
        /// one of the listed types, so a corrupt record reads as a floor of 0.
        /// </summary>
        internal static long DismissalFloor(string characterRoot, long character = 0L)
        {
            try
            {
                return Read(Path.GetFullPath(characterRoot), character)?.dismissedBefore ?? 0L;
            }
            catch (Exception error) when (error is IOException || error is UnauthorizedAccessException || error is JsonException ||
                                          error is InvalidDataException || error is ArgumentException || error is FormatException ||
                                          error is InvalidCastException || error is OverflowException)
            {
                return 0L;
            }
        }

        /// <summary>
        /// Returns "" when writing may proceed, and otherwise the first blocking message. The order
        /// is: record phase and fence, then leftovers for each intent, then comparison with the
        /// record, or with Required when no record exists.
        /// </summary>
        internal static string Problem(string characterRoot, long nativeDismissedBefore, long character = 0L)
        {
            string root = Path.GetFullPath(characterRoot);
            try
            {
                State state = Read(root, character);
                // A record with dismissedBefore 5 and a native fence of 4 blocks, and so does any
                // "retiring" record whatever the fence.
                if (state != null && (state.phase != "ready" || nativeDismissedBefore < state.dismissedBefore))
                {
                    return "Beyond transaction retirement is waiting for its native dismissal checkpoint.";
                }
                foreach (string name in Intents)
                {
                    string path = Path.Combine(root, name);
                    Guard(path);
                    RecoveryFilePaths.Validate(path + ".tmp");
                    RecoveryFilePaths.Validate(path + ".bak");
                    // A leftover temp file or directory for one intent blocks before any digest is
                    // computed.
                    if (Directory.Exists(path) || File.Exists(path + ".tmp") || Directory.Exists(path + ".tmp") || Directory.Exists(path + ".bak"))
                    {
                        return "Beyond transaction evidence is interrupted; originals are retained.";
                    }
                    bool exists = File.Exists(path);
                    if (state != null)
                    {
                        Slot slot = state.slots[name];
                        // With a record, the file's presence and digest must match its slot, and
                        // an absent file must not have a backup left over.
                        if (exists != slot.present || (exists && FileDigest(path) != slot.digest) || (!exists && File.Exists(path + ".bak")))
                        {
                            return "Beyond transaction evidence is missing or changed; use Settings to dismiss abandoned transactions.";
                        }
                        continue;
                    }
                    // Without a record, an absent file still blocks when a backup remains or
                    // migration listed this intent for this directory.
                    if (!exists && (File.Exists(path + ".bak") ||
                        (Required.TryGetValue(root, out HashSet<string> names) && names.Contains(name))))
                    {
                        return "Migrated Beyond transaction evidence is missing; use Settings to dismiss abandoned transactions.";
                    }
                }
                return "";
            }
            catch (Exception error) when (error is IOException || error is UnauthorizedAccessException || error is JsonException ||
                                          error is InvalidDataException || error is ArgumentException || error is FormatException ||
                                          error is InvalidCastException || error is OverflowException)
            {
                // Only the listed exception types become a message; the base exception's text is
                // added to it.
                return "Beyond transaction recovery is blocked; originals are retained. " + error.GetBaseException().Message;
            }
        }

        /// <summary>
        /// Wraps Problem as a flag: any non-empty message means blocked.
        /// </summary>
        internal static bool Blocked(string characterRoot, long nativeDismissedBefore, long character = 0L)
        {
            return Problem(characterRoot, nativeDismissedBefore, character).Length != 0;
        }

        /// <summary>
        /// Builds a stamp from the attributes, length and last-write ticks of nine paths (the two
        /// intents and the record, each plain, ".bak" and ".tmp"). If the stamp, character and
        /// fence equal the cached ones, the stored answer is reused without hashing.
        /// </summary>
        internal static bool PassiveBlocked(string characterRoot, long nativeDismissedBefore, long character = 0L)
        {
            string root = Path.GetFullPath(characterRoot);
            try
            {
                var stamp = new StringBuilder();
                foreach (string path in Intents.Concat(new[] { FileName }).SelectMany(
                    name => new[] { "", ".bak", ".tmp" }.Select(suffix => Path.Combine(root, name + suffix))))
                {
                    var info = new FileInfo(path);
                    try
                    {
                        FileAttributes attributes = info.Attributes;
                        stamp.Append((int)attributes).Append('/')
                            .Append((attributes & FileAttributes.Directory) == 0 ? info.Length : 0L).Append('/')
                            .Append(info.LastWriteTimeUtc.Ticks).Append(';');
                    }
                    catch (FileNotFoundException) { stamp.Append("missing;"); }
                    catch (DirectoryNotFoundException) { stamp.Append("missing;"); }
                }
                string value = stamp.ToString();
                if (Passive.TryGetValue(root, out PassiveCheck check) && check.Character == character
                    && check.Fence == nativeDismissedBefore && check.Stamp == value)
                {
                    return check.Problem.Length != 0;
                }
                string problem = Problem(root, nativeDismissedBefore, character);
                // The new result replaces any earlier cache entry for this directory.
                Passive[root] = new PassiveCheck
                {
                    Character = character,
                    Fence = nativeDismissedBefore,
                    Stamp = value,
                    Problem = problem,
                };
                return problem.Length != 0;
            }
            catch (Exception)
            {
                return true;
            }
        }

        /// <summary>
        /// Called at the start of every Write, so a cached result never outlives a record change.
        /// </summary>
        private static void Invalidate(string root)
        {
            Passive.Remove(Path.GetFullPath(root));
        }

        /// <summary>
        /// Accepts only a tracked intent name with non-null bytes of at most 16 KiB, and refuses
        /// while Problem reports anything. A fresh generation GUID is issued on each call, and only
        /// the target slot is updated. Because it records the digest of bytes not yet on disk,
        /// Problem reports the file as changed until exactly these bytes are written.
        /// </summary>
        internal static void BeforeWrite(string characterRoot, string name, byte[] bytes, long nativeDismissedBefore,
            long character = 0L)
        {
            if (!Intents.Contains(name, StringComparer.Ordinal) || bytes == null || bytes.Length > 16 * 1024)
            {
                throw new InvalidDataException("Unsupported Beyond intent generation target.");
            }
            string problem = Problem(characterRoot, nativeDismissedBefore, character);
            if (problem.Length != 0) throw new InvalidOperationException(problem);

            State state = Read(characterRoot, character) ?? Fresh(characterRoot, character);
            state.generation = Guid.NewGuid().ToString("N");
            state.slots[name] = new Slot { present = true, digest = Digest(bytes) };
            Write(characterRoot, state);
        }

        /// <summary>
        /// Snapshots both intents as they are now, so a first record matches the disk. Its fence,
        /// epoch and phase keep their defaults of 0, "" and "ready".
        /// </summary>
        private static State Fresh(string root, long character)
        {
            var fresh = new State { character = Owner(root, character), generation = Guid.NewGuid().ToString("N") };
            foreach (string name in Intents)
            {
                string path = Path.Combine(root, name);
                bool exists = File.Exists(path);
                fresh.slots.Add(name, new Slot { present = exists, digest = exists ? FileDigest(path) : "" });
            }
            return fresh;
        }

        /// <summary>
        /// Invalidates the cache, refuses to run while a temp file remains, then writes the temp
        /// file with CreateNew and swaps it in. An existing primary is replaced and kept as ".bak";
        /// otherwise the temp file is simply moved into place.
        /// </summary>
        private static void Write(string root, State state)
        {
            Invalidate(root);
            string path = PathFor(root);
            string temporary = path + ".tmp";
            Guard(path);
            Guard(temporary);
            Guard(path + ".bak");
            if (File.Exists(temporary) || Directory.Exists(temporary)) throw new IOException("Interrupted intent generation retained; explicit dismissal is available.");
            byte[] bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(state, Formatting.None, Settings));
            if (bytes.Length > MaximumBytes) throw new InvalidDataException("Beyond intent generation exceeds its bound.");
            Directory.CreateDirectory(root);
            using (FileStream output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                output.Write(bytes, 0, bytes.Length);
                // Flushing to disk before the swap ensures the renamed file holds the full
                // content.
                output.Flush(true);
            }
            if (File.Exists(path)) File.Replace(temporary, path, path + ".bak");
            else File.Move(temporary, path);
        }

        /// <summary>
        /// True only for a readable record with the same generation, fence and epoch whose slots
        /// are all empty, which is the record RetireForDismissal writes. Any exception gives false.
        /// </summary>
        internal static bool MatchesDismissal(string root, string generation, long dismissedBefore, string epoch,
            long character = 0L)
        {
            try
            {
                State state = Read(root, character);
                return state != null && state.generation == generation && state.dismissedBefore == dismissedBefore &&
                       state.epoch == epoch && state.slots.Values.All(slot => !slot.present && slot.digest == "");
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Checks the GUID arguments and a positive fence, and calls Owner early so a foreign
        /// directory throws before anything changes. Returns at once if this dismissal was already
        /// retired, and otherwise checks that the record, backup and temp file are present exactly
        /// when originals names them, with the same digests.
        /// </summary>
        internal static void RetireForDismissal(string root, string generation, long dismissedBefore, string epoch,
            IReadOnlyDictionary<string, string> originals, long character = 0L)
        {
            if (!Guid.TryParseExact(generation, "N", out Guid generationGuid) || generationGuid == Guid.Empty || dismissedBefore <= 0L ||
                !Guid.TryParseExact(epoch, "N", out Guid epochGuid) || epochGuid == Guid.Empty)
            {
                throw new InvalidDataException("Invalid Beyond intent dismissal generation.");
            }
            long owner = Owner(root, character);
            if (MatchesDismissal(root, generation, dismissedBefore, epoch, character)) return;

            string[] artifacts = { FileName, FileName + ".bak", FileName + ".tmp" };
            foreach (string relative in artifacts)
            {
                string path = Path.Combine(root, relative);
                Guard(path);
                bool present = File.Exists(path);
                if (Directory.Exists(path) ||
                    present != originals.ContainsKey(relative) ||
                    (present && FileDigest(path, 32 * 1024 * 1024) != originals[relative]))
                    throw new IOException("Beyond intent generation changed after dismissal preparation; originals retained.");
            }
            string staged = PathFor(root) + ".tmp";
            // The temp file was just matched against originals. It must go because Write refuses
            // to run while one exists.
            if (File.Exists(staged)) File.Delete(staged);

            // Make the exact detached boundary durable before enumerating and
            // quarantining; a crash between retirement and cleanup remains fenced.
            State inert = new State
            {
                character = owner,
                generation = generation,
                phase = "retiring",
                dismissedBefore = dismissedBefore,
                epoch = epoch,
            };
            // Default slots are absent with empty digests, which is what MatchesDismissal demands.
            foreach (string name in Intents) inert.slots.Add(name, new Slot());
            Write(root, inert);
        }

        /// <summary>
        /// Does nothing unless the retiring record for this dismissal is in place, or when it is
        /// already "ready". It throws while any intent file, backup, temp file or directory
        /// remains. Generation, fence and epoch are kept, so a repeated call later stops at the
        /// phase check.
        /// </summary>
        internal static void FinalizeDismissal(string root, string generation, long dismissedBefore, string epoch,
            long character = 0L)
        {
            if (!MatchesDismissal(root, generation, dismissedBefore, epoch, character)) return;
            State state = Read(root, character);
            if (state.phase == "ready") return;
            foreach (string name in Intents)
            {
                if (new[] { "", ".bak", ".tmp" }.Any(suffix =>
                    File.Exists(Path.Combine(root, name + suffix)) || Directory.Exists(Path.Combine(root, name + suffix))))
                    throw new IOException("Beyond dismissed intent sources are still present; retirement remains blocked.");
            }
            // Back in "ready" with empty slots, Problem stops blocking once the native fence
            // reaches dismissedBefore.
            state.phase = "ready";
            Write(root, state);
        }
    }
}
