/*
 * Copies a character's transaction evidence files into a dismissal folder, retires the originals
 * and later checks the completed archives at startup. Prepare copies each allowed file to a
 * numbered copy, checks SHA-256 digests and writes plan.json once, last. Complete rereads that
 * plan and rechecks every copy and original. For schema 2 it passes generation files to
 * CharacterIntentRecovery, deletes the other originals and records the plan digest in done.json.
 * ProvesCompletedIntentRetirement scans completed folders under transaction-dismissals to show
 * that a named intent was retired. Prepare must run before Complete for a folder, and Complete can
 * be rerun after a crash.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Beyond.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Beyond.Plugin.Integration
{
    /// <summary>
    /// Every failure throws rather than returning, so a caller sees an exception and the originals
    /// are left in place.
    /// </summary>
    internal static class TransactionDismissalEvidence
    {
        /// <summary>
        /// Key in the originals and targets maps whose value is the native character account JSON;
        /// its presence in targets makes Prepare write a schema 2 plan.
        /// </summary>
        private const string AccountKey = "mellarel.beyond.character.v1";
        /// <summary>
        /// Per-file byte limit, enforced by ReadBounded and pre-checked by ReadDocument.
        /// </summary>
        private const long MaxFileBytes = 33554432L;
        /// <summary>
        /// Limit on bytes copied in one Prepare call and on bytes read across one whole startup
        /// scan.
        /// </summary>
        private const long MaxCopiedBytes = 268435456L;
        /// <summary>
        /// Caps entries in one plan and also the file entries counted across all startup folders
        /// together.
        /// </summary>
        private const int MaxInputFiles = 16384;
        /// <summary>
        /// Most history entries one startup scan will visit before it throws.
        /// </summary>
        private const int MaxStartupFolders = 256;
        private const int MaxOriginalTargets = 4096;
        private const int MaxOriginalNameLength = 512;
        private const int MaxRelativePathLength = 4096;
        private const int MaxIntentBytes = 16384;

        /// <summary>
        /// No type names and ignored metadata properties mean plan and target JSON bind only to the
        /// declared types, at most 16 levels deep.
        /// </summary>
        private static readonly JsonSerializerSettings Settings = new()
        { TypeNameHandling = TypeNameHandling.None, MetadataPropertyHandling = MetadataPropertyHandling.Ignore, MaxDepth = 16 };
        /// <summary>
        /// path is relative to the character root, digest is a Base64 SHA-256 and copy is
        /// "files/N.bin" relative to the folder. Startup reads these lowercase names straight from
        /// the JSON, so renaming a field breaks it.
        /// </summary>
        private sealed class Entry { public string path = "", digest = "", copy = ""; }
        private sealed class Plan
        {
            /// <summary>
            /// intentGeneration stays empty for schema 1; schema 2 sets it to a GUID in "N" format.
            /// Startup expects a schema 2 plan to have exactly these five properties.
            /// </summary>
            public int schema = 1; public string intentGeneration = "";
            public List<Entry> files = new(); public Dictionary<string, string>
                originals = new(); public Dictionary<string, string> targets = new();
        }

        /// <summary>
        /// Digests are compared as strings everywhere, and the plan's digest string is the whole
        /// content of done.json.
        /// </summary>
        private static string Digest(byte[] bytes) {
            using var sha = System.Security.Cryptography.SHA256.Create();
            return Convert.ToBase64String(sha.ComputeHash(bytes));
        }
        /// <summary>
        /// Returns the full path only if it lies strictly below root, compared case-insensitively;
        /// root itself fails because a separator is appended. For example, root C:\s and path
        /// C:\s\..\x resolve to C:\x and throw. It then walks up to root, rejecting any existing
        /// component that is a reparse point.
        /// </summary>
        private static string Inside(string root, string path)
        {
            root = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
            var full = Path.GetFullPath(path);
            if (!full.StartsWith(root + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Dismissal evidence escaped its character store.");
            // The root is checked before the break, but folders above root are not.
            for (var cursor = full; cursor is not null;
                cursor = Path.GetDirectoryName(cursor))
            {
                if ((File.Exists(cursor) || Directory.Exists(cursor)) &&
                    (File.GetAttributes(cursor) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("Linked dismissal evidence refused; originals retained.");
                if (string.Equals(cursor, root, StringComparison.OrdinalIgnoreCase)) break;
            }
            return full;
        }
        /// <summary>
        /// Reads a whole file of at most MaxFileBytes. It throws if the file shrinks (a zero read
        /// before the buffer fills) or grows (a byte left after it). FileShare.Read refuses writers
        /// that try to open the file while the stream is open.
        /// </summary>
        private static byte[] ReadBounded(string path)
        {
            using var stream = new FileStream(path, FileMode.Open,
                FileAccess.Read, FileShare.Read);
            if (stream.Length > MaxFileBytes)
                throw new IOException("Dismissal evidence file exceeds its safe copy bound.");
            // The length is already at most MaxFileBytes, so the checked cast cannot overflow.
            var bytes = new byte[checked((int)stream.Length)];
            var offset = 0;
            while (offset < bytes.Length)
            {
                var read = stream.Read(bytes, offset, bytes.Length - offset);
                if (read == 0)
                    throw new IOException("Dismissal evidence changed during its bounded read; retained.");
                offset += read;
            }
            if (stream.ReadByte() != -1)
                throw new IOException("Dismissal evidence grew during its bounded read; retained.");
            return bytes;
        }

        /// <summary>
        /// Takes a root-relative path and normalises it to forward slashes. It rejects a leading
        /// slash and any empty, "." or ".." segment, such as "prc//a" or "prc/../x". It accepts
        /// only the listed names, or those names plus ".bak" or ".tmp", and anything under the
        /// listed folders. Matching is ordinal, so case counts here, unlike in Inside.
        /// </summary>
        private static bool Allowed(string relative)
        {
            var clean = relative.Replace('\\', '/');
            if (clean.StartsWith("/", StringComparison.Ordinal) ||
                clean.Split('/').Any(part => part is "" or "." or ".."))
                return false;
            foreach (var name in new[] { "bank-intent.json", "commerce-intent.json",
                "commerce-completed-credit.json", "commerce-intent-resolved.json",
                "completed-retirement.json", "intent-generations.v1.json" })
                if (clean == name || clean == name + ".bak" || clean == name + ".tmp") return true;
            return new[] { "atlas-respec/", "recreation/", "runic-chest-purchases/", "prc/", "anvil-purchases/",
                "commerce-supplies/", "pva/", "pov6-island/", "prophecies/" }
                .Any(prefix => clean.StartsWith(prefix, StringComparison.Ordinal));
        }
        internal static string TemporaryPath(string path) => RecoveryFilePaths.TemporarySibling(path);
        /// <summary>
        /// Creates path with the strict UTF-8 bytes of json only if it is absent, writing a
        /// temporary sibling and then moving it. In every case it then compares the file to the
        /// document. A rerun with the same content succeeds, and differing content throws.
        /// </summary>
        internal static void WriteOnce(string path, string json)
        {
            var document = new UTF8Encoding(false, true).GetBytes(json);
            var temporary = TemporaryPath(path);
            StoragePathGuard.RejectLinks(path);
            StoragePathGuard.RejectLinks(temporary);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            if (!File.Exists(path))
            {
                // CreateNew throws if the temporary file already exists, and Flush(true) pushes
                // the bytes to disk before the move.
                using (var stream = new FileStream(temporary, FileMode.CreateNew,
                    FileAccess.Write, FileShare.None))
                { stream.Write(document, 0, document.Length); stream.Flush(true); }
                // This Move does not overwrite, so it throws if path appeared after the Exists
                // check.
                File.Move(temporary, path);
            }
            if (!File.ReadAllBytes(path).SequenceEqual(document))
                throw new IOException("Conflicting dismissal backup retained.");
        }
        /// <summary>
        /// Requires originals and targets to have the same key set and folder to lie inside root.
        /// Each source file is copied to folder/files/N.bin, where N is its index in plan.files.
        /// </summary>
        internal static void Prepare(string root, string folder, IEnumerable<string> paths,
            Dictionary<string, string> originals, Dictionary<string, string> targets)
        {
            folder = Inside(root, folder);
            if (originals.Count != targets.Count ||
                originals.Keys.Any(key => !targets.ContainsKey(key)))
                throw new InvalidDataException("Incomplete dismissal native evidence.");
            var plan = new Plan { originals = originals, targets = targets };
            // A native account target marks the dismissal as schema 2 and gives it a fresh intent
            // generation.
            if (targets.ContainsKey(AccountKey))
            { plan.schema = 2; plan.intentGeneration = Guid.NewGuid().ToString("N"); }
            long total = 0;
            // Paths differing only in case collapse into one entry.
            foreach (var path in paths.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                var full = Inside(root, path);
                // Skips the root and its separator. For example, root C:\s\7 and full path
                // C:\s\7\prc\a.json give prc\a.json.
                var relative = full[(Path.GetFullPath(root).TrimEnd(
                    Path.DirectorySeparatorChar).Length + 1)..];
                if (!Allowed(relative))
                    throw new InvalidDataException("Dismissal may retire only exact owned transaction evidence.");
                // Sources inside the dismissal folder are refused. Checking the count before
                // adding allows at most MaxInputFiles entries.
                if (full.StartsWith(folder + Path.DirectorySeparatorChar,
                    StringComparison.OrdinalIgnoreCase) || plan.files.Count >= MaxInputFiles)
                    throw new InvalidDataException("Invalid dismissal file inventory.");
                var bytes = ReadBounded(full);
                total += bytes.Length;
                if (total > MaxCopiedBytes)
                    throw new IOException("Dismissal history exceeds its safe copy bound.");
                // The suffix uses forward slashes because Complete and startup compare copy names
                // as exactly this string.
                var suffix = "files/" + plan.files.Count.ToString(CultureInfo.InvariantCulture) + ".bin";
                var destination = Inside(folder, Path.Combine(folder, suffix));
                Directory.CreateDirectory(Path.GetDirectoryName(destination));
                // CreateNew makes a second Prepare into a folder that already has copies fail
                // instead of overwriting them.
                using (var stream = new FileStream(destination, FileMode.CreateNew,
                    FileAccess.Write, FileShare.None))
                { stream.Write(bytes, 0, bytes.Length); stream.Flush(true); }
                var digest = Digest(bytes);
                // Rereads both the copy and the source, so a change to either after the first read
                // is detected before the entry is recorded.
                if (Digest(ReadBounded(destination)) != digest ||
                    Digest(ReadBounded(full)) != digest)
                    throw new IOException("Dismissal input changed while copying; originals retained.");
                plan.files.Add(new Entry { path = relative, digest = digest, copy = suffix });
            }
            // Written after every copy, so a folder without plan.json is an unfinished Prepare;
            // Complete then throws when it reads the plan.
            WriteOnce(Path.Combine(folder, "plan.json"), JsonConvert.SerializeObject(plan,
                Formatting.None, Settings));
        }
        /// <summary>
        /// Also the resume path after a crash: each step either finds its work already done or
        /// repeats it unchanged.
        /// </summary>
        internal static void Complete(string root, string folder)
        {
            folder = Inside(root, folder);
            // The digest is taken from the exact stored bytes, and that string is what done.json
            // must hold.
            var planBytes = ReadBounded(Inside(folder, Path.Combine(folder, "plan.json")));
            var planDigest = Digest(planBytes);
            var donePath = Inside(folder, Path.Combine(folder, "done.json"));
            var plan = JsonConvert.DeserializeObject<Plan>(
                System.Text.Encoding.UTF8.GetString(planBytes), Settings);
            // Schema 1 plans may not list generation files, because only the schema 2 path passes
            // them to CharacterIntentRecovery.
            if (plan is null || plan.schema is not (1 or 2) || plan.files is null ||
                plan.files.Count > MaxInputFiles ||
                plan.files.Any(file => file is null || file.path is null || file.copy is null || file.digest is null) ||
                plan.files.Select(file => file!.path).Distinct(StringComparer.OrdinalIgnoreCase).Count() != plan.files.Count ||
                (plan.schema == 1 && plan.files.Any(file => CharacterIntentRecovery.GenerationFile(file.path))))
                throw new InvalidDataException("Unsupported dismissal plan retained.");
            long dismissedBefore = 0; var epoch = "";
            if (plan.schema == 2)
            {
                // The generation must be a non-empty GUID in "N" format, and the account target
                // JSON may be at most 16384 characters.
                if (!Guid.TryParseExact(plan.intentGeneration, "N", out var generation) ||
                    generation == Guid.Empty || plan.targets is null ||
                    !plan.targets.TryGetValue(AccountKey,
                        out var targetJson) || targetJson is null || targetJson.Length > 16384)
                    throw new InvalidDataException("Dismissal lacks its exact intent generation/native target.");
                var target = JsonConvert.DeserializeObject<CharacterAccount>(targetJson, Settings);
                // The folder name must equal dismissedBefore, a hyphen and the epoch, for example
                // 42 and "ab" give "42-ab". This ties the folder to its account target.
                if (target is null || !target.Valid || target.schema != 3 ||
                    target.dismissedBefore <= 0 || Path.GetFileName(folder) !=
                        target.dismissedBefore.ToString(CultureInfo.InvariantCulture) +
                        "-" + target.epoch)
                    throw new InvalidDataException("Dismissal intent generation differs from its native target.");
                dismissedBefore = target.dismissedBefore; epoch = target.epoch;
            }
            // Already completed: the stored digest must match, and for schema 2 only finalisation
            // is repeated.
            if (File.Exists(donePath))
            {
                if (File.ReadAllText(donePath) != planDigest)
                    throw new IOException("Conflicting dismissal completion retained.");
                if (plan.schema == 2)
                    CharacterIntentRecovery.FinalizeDismissal(root, plan.intentGeneration,
                        dismissedBefore, epoch);
                return;
            }
            // A prior crash may leave matching native retirement without a
            // completion record; generation files are then not compared
            // against their originals. Other files can still conflict.
            var alreadyRetired = plan.schema == 2 && CharacterIntentRecovery.MatchesDismissal(
                root, plan.intentGeneration, dismissedBefore, epoch);
            // Checks every entry before anything is deleted, so a bad entry stops the run with all
            // originals in place.
            foreach (var file in plan.files)
            {
                // IndexOf finds this entry by reference, so its copy must be named after its own
                // position.
                if (!Allowed(file.path) || file.copy != "files/" +
                    plan.files.IndexOf(file).ToString(CultureInfo.InvariantCulture) + ".bin")
                    throw new InvalidDataException("Invalid dismissal retirement path retained.");
                var original = Inside(root, Path.Combine(root, file.path));
                var preserved = Inside(folder, Path.Combine(folder, file.copy));
                // An original may already be gone after an earlier partial run but must not be a
                // directory. Any original still present must match its digest, except generation
                // files once retirement already matches.
                if (Directory.Exists(original) || Digest(ReadBounded(preserved)) != file.digest ||
                    ((!alreadyRetired || !CharacterIntentRecovery.GenerationFile(file.path)) &&
                        File.Exists(original) && Digest(ReadBounded(original)) != file.digest))
                    throw new IOException("Dismissal evidence changed; conflicting originals retained.");
            }
            // Generation files are passed as a path-to-digest map instead of being deleted here.
            if (plan.schema == 2)
                CharacterIntentRecovery.RetireForDismissal(root, plan.intentGeneration,
                    dismissedBefore, epoch,
                    plan.files.Where(file => CharacterIntentRecovery.GenerationFile(file.path))
                        .ToDictionary(file => file.path, file => file.digest, StringComparer.Ordinal));
            // Originals already missing are skipped, so a rerun after partial deletion carries on.
            // Each one is rehashed just before deletion.
            foreach (var file in plan.files)
            {
                if (plan.schema == 2 && CharacterIntentRecovery.GenerationFile(file.path))
                    continue;
                var original = Inside(root, Path.Combine(root, file.path));
                if (File.Exists(original))
                {
                    if (Digest(ReadBounded(original)) != file.digest)
                        throw new IOException("Dismissal evidence changed before retirement.");
                    File.Delete(original);
                }
            }
            // done.json is written before finalisation. After a crash between the two, the branch
            // for an existing done.json runs finalisation again.
            WriteOnce(donePath, planDigest);
            if (plan.schema == 2)
                CharacterIntentRecovery.FinalizeDismissal(root, plan.intentGeneration,
                    dismissedBefore, epoch);
        }

        /// <summary>
        /// Returns true only if a completed archive preserved exactly the named bank or commerce
        /// intent for this character. requiredFence gets the largest dismissedBefore among those
        /// archives.
        /// </summary>
        internal static bool ProvesCompletedIntentRetirement(string root, string name,
            out long requiredFence)
        {
            requiredFence = 0;
            if (name is not ("bank-intent.json" or "commerce-intent.json"))
                return false;
            root = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
            // The root's last segment must be a canonical non-zero id; "0042" fails because it
            // formats back as "42".
            var characterText = Path.GetFileName(root);
            if (!long.TryParse(characterText, NumberStyles.Integer,
                CultureInfo.InvariantCulture, out var character) || character == 0 ||
                character.ToString(CultureInfo.InvariantCulture) != characterText)
                return false;
            var history = Inside(root, Path.Combine(root, "transaction-dismissals"));
            if (!Directory.Exists(history))
                return false;
            // These counters run across all folders, so the bounds apply to the whole scan, not to
            // each folder.
            int folders = 0, total = 0; long aggregate = 0;
            var targetedExactHistory = false;
            foreach (var entry in Directory.EnumerateFileSystemEntries(history))
            {
                // Any entry that is not a directory throws rather than being skipped.
                var folder = Inside(root, entry);
                if (++folders > MaxStartupFolders ||
                    !Directory.Exists(folder))
                    throw new InvalidDataException("Dismissal startup archive exceeds its bound or is not a directory; retained.");
                var donePath = Inside(folder, Path.Combine(folder, "done.json"));
                // Folders without done.json are unfinished dismissals and prove nothing.
                if (!File.Exists(donePath))
                    continue;
                var planPath = Inside(folder, Path.Combine(folder, "plan.json"));
                var plan = ReadDocument(planPath, ref aggregate);
                // done.json must hold exactly the UTF-8 bytes of the plan's digest, which is what
                // Complete writes.
                if (!ReadDocument(donePath, ref aggregate).SequenceEqual(System.Text.Encoding.UTF8.GetBytes(Digest(plan))))
                    throw new InvalidDataException("Dismissal completion does not match its exact plan; retained.");
                // The plan is checked as raw JSON, with duplicate keys rejected, so that unknown
                // or mistyped properties fail instead of binding loosely.
                var object_ = Document(plan);
                if (object_["schema"] is not JToken { Type: JTokenType.Integer } raw ||
                    (int)raw is not (1 or 2) ||
                    (int)raw == 1 && object_.Count != 4 ||
                    (int)raw == 2 && (object_.Count != 5 ||
                        object_["intentGeneration"] is not JToken { Type: JTokenType.String } generation ||
                        !Guid.TryParseExact((string)generation!, "N", out var parsedGeneration) ||
                        parsedGeneration == Guid.Empty) ||
                    object_["files"] is not JArray files || files.Count > MaxInputFiles ||
                    object_["originals"] is not JObject originals ||
                    object_["targets"] is not JObject targets)
                    throw new InvalidDataException("Unsupported dismissal startup plan retained.");
                if (originals.Count > MaxOriginalTargets ||
                    originals.Count != targets.Count ||
                    originals.Properties().Any(property =>
                        property.Name.Length > MaxOriginalNameLength || targets.Property(property.Name, StringComparison.Ordinal) is null ||
                        property.Value.Type is not (JTokenType.String or JTokenType.Null)) ||
                    targets.Properties().Any(property =>
                        property.Value.Type is not (JTokenType.String or JTokenType.Null)))
                    throw new InvalidDataException("Unsupported dismissal startup plan retained.");
                // Both the original and the target must carry the account JSON as strings.
                if (originals[AccountKey] is not JToken { Type: JTokenType.String } originalAccount ||
                    targets[AccountKey] is not JToken { Type: JTokenType.String } targetAccount)
                    throw new InvalidDataException("Dismissal native account fence is absent; retained.");
                var before = Account((string)originalAccount!);
                var after = Account((string)targetAccount!);
                // Checks the account fence. The folder name must match the target, the target
                // schema must be 3, and dismissedBefore must equal the target revision and exceed
                // the original revision. The epoch must change, legacy progress must be off and
                // the reset full, and the progress fields must be unchanged. For example, original
                // revision 41 and target revision and dismissedBefore 42 pass.
                if (Path.GetFileName(folder) !=
                    after.dismissedBefore.ToString(CultureInfo.InvariantCulture) + "-" + after.epoch ||
                    after.schema != 3 || after.dismissedBefore <= before.revision ||
                    after.dismissedBefore != after.revision || after.epoch == before.epoch ||
                    after.allowLegacyProgress || !after.fullReset ||
                    after.balance != before.balance || after.highest != before.highest ||
                    after.HighestRiftTier != before.HighestRiftTier ||
                    after.deaths != before.deaths || after.bossKills != before.bossKills ||
                    after.trackingSince != before.trackingSince)
                    throw new InvalidDataException("Dismissal archive does not match its native account fence; retained.");
                // Duplicate paths within one plan are rejected, ignoring case.
                var paths = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
                for (var index = 0; index < files.Count; ++index)
                {
                    if (++total > MaxInputFiles || files[index] is not JObject file ||
                        file.Count != 3 || file["path"] is not JToken { Type: JTokenType.String } path ||
                        file["copy"] is not JToken { Type: JTokenType.String } copy ||
                        file["digest"] is not JToken { Type: JTokenType.String } digest)
                        throw new InvalidDataException("Dismissal startup file inventory is invalid or exceeds its bound; retained.");
                    var relative = (string)path!; var preserved = (string)copy!; var expected = (string)digest!;
                    if (relative.Length > MaxRelativePathLength || !Allowed(relative) || !paths.Add(relative) ||
                        preserved != "files/" + index.ToString(CultureInfo.InvariantCulture) + ".bin")
                        throw new InvalidDataException("Dismissal startup file path is invalid; retained.");
                    // The result is unused; the call only throws for a path that escapes root or
                    // passes through a link.
                    Inside(root, Path.Combine(root, relative));
                    var bytes = ReadDocument(Inside(folder, Path.Combine(folder, preserved)), ref aggregate);
                    if (Digest(bytes) != expected)
                        throw new InvalidDataException("Dismissal preserved copy changed; retained.");
                    // Other files are only digest-checked; only the named intent is parsed
                    // further.
                    if (relative != name) continue;
                    // Parse only after digest equality, so malformed or
                    // oversized evidence fails shut.
                    if (bytes.Length > MaxIntentBytes)
                        throw new InvalidDataException("Dismissal intent exceeds its native bound; retained.");
                    // A bank intent names its owner as an integer id, a commerce intent as text
                    // equal to the root folder name.
                    var owner = Document(bytes)["character"];
                    if (!(name == "bank-intent.json"
                        ? owner is JToken { Type: JTokenType.Integer } id && (long)id == character
                        : owner is JToken { Type: JTokenType.String } text && (string)text! == characterText))
                        throw new InvalidDataException("Dismissal intent belongs to another character; retained.");
                    targetedExactHistory = true;
                    requiredFence = Math.Max(requiredFence, after.dismissedBefore);
                }
            }
            return targetedExactHistory;
        }
        /// <summary>
        /// Parses strict UTF-8 into one JSON object, at most 16 levels deep, with dates left as
        /// strings and duplicate keys rejected.
        /// </summary>
        private static JObject Document(byte[] bytes)
        {
            using var text = new StringReader(new UTF8Encoding(false, true).GetString(bytes));
            using var reader = new JsonTextReader(text)
            { MaxDepth = 16, DateParseHandling = DateParseHandling.None };
            var value = JObject.Load(reader, new JsonLoadSettings
            { DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error });
            // At the end of input Read returns false, so any further token makes the document
            // invalid.
            if (reader.Read())
                throw new InvalidDataException("Dismissal evidence has trailing content; retained.");
            return value;
        }
        private static CharacterAccount Account(string json)
        {
            var account = Document(System.Text.Encoding.UTF8.GetBytes(json)).ToObject<CharacterAccount>();
            if (account is null || !account.Valid)
                throw new InvalidDataException("Dismissal native account evidence is invalid; retained.");
            return account;
        }
        /// <summary>
        /// Checks the size before reading and again on the bytes actually read, since the file can
        /// change in between. aggregate accumulates across calls through the ref parameter.
        /// </summary>
        private static byte[] ReadDocument(string path, ref long aggregate)
        {
            var length = new FileInfo(path).Length;
            if (length > MaxFileBytes || aggregate + length > MaxCopiedBytes)
                throw new InvalidDataException("Dismissal startup evidence exceeds its read bound; retained.");
            var bytes = ReadBounded(path);
            if ((aggregate += bytes.Length) > MaxCopiedBytes)
                throw new InvalidDataException("Dismissal startup evidence exceeds its read bound; retained.");
            return bytes;
        }
    }
}
