/*
 * Retires a completed record family (a bounded set of files and at most two directories under a
 * storage root) through a checkpoint that survives crashes. A compact JSON manifest records each
 * file's root-relative path and SHA-256 digest. Deletion removes only files whose current content
 * still matches, then empty directories, then the manifest itself. Begin followed by Resume is the
 * general path, optionally scoped by a canonical GUID in the manifest name. Gift records can
 * instead go PrepareGift (stage file) to PublishGift (rename to manifest) to LoadGift and repeated
 * StepGift calls, while DiscardGiftStage and PruneGiftStages clear orphaned stage files.
 * Unexpected shapes such as stray .tmp or .bak sidecars, changed content or unknown directory
 * entries throw before the affected item is deleted, and the StageCursors dictionary is the only
 * static state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Beyond.Plugin.Integration;

internal static class CompletedRecordRetirementFiles
{
    /// <summary>
    /// Describes one record family to retire: Files and Directories hold absolute paths, and Fence
    /// is an opaque JSON object carried into the manifest. The constructor snapshots both sequences
    /// into arrays, so later changes to the caller's collections do not reach the candidate.
    /// </summary>
    internal sealed class Candidate
    {
        internal readonly string Kind;
        internal readonly string Id;
        internal readonly JObject Fence;
        internal readonly string[] Files;
        internal readonly string[] Directories;

        internal Candidate(
            string kind,
            string id,
            JObject fence,
            IEnumerable<string> files,
            IEnumerable<string> directories = null)
        {
            Kind = kind;
            Id = id;
            Fence = fence;
            Files = files.ToArray();
            // A null directories argument becomes an empty array, so Directories is not null and
            // the bound checks can read its Length directly.
            Directories = (directories == null ? Array.Empty<string>() : directories.ToArray()) ?? Array.Empty<string>();
        }
    }

    /// <summary>
    /// Upper bound on files per family, enforced both when writing a manifest and when reading one
    /// back.
    /// </summary>
    private const int MaximumFiles = 32;
    /// <summary>
    /// Per-file size limit of 16 MiB for digesting; larger files throw before any bytes are hashed.
    /// </summary>
    private const int MaximumBytes = 16 * 1024 * 1024;
    private const string ManifestName = "completed-retirement.json";
    private const string StageFolder = "retire-stage";
    /// <summary>
    /// Older stage folder; only pruning and discard still look here, using the 103-character legacy
    /// name format checked in StageName.
    /// </summary>
    private const string LegacyStageFolder = "completed-retirement-staging";
    /// <summary>
    /// 22 characters of compact nonce (16 bytes), a hyphen, 43 characters of compact SHA-256 digest
    /// (32 bytes) and the six-character ".stage" extension: 72 in all.
    /// </summary>
    private const int StageNameLength = 22 + 1 + 43 + 6;
    /// <summary>
    /// Longest full stage path accepted; RequireStagePath rejects anything longer.
    /// </summary>
    private const int MaximumNativePathLength = 259;
    /// <summary>
    /// Open directory enumerators kept between PruneGiftStages calls so each call resumes where the
    /// previous one stopped; keyed by full folder path, case-insensitively, and capped at 16
    /// entries.
    /// </summary>
    private static readonly Dictionary<string, IEnumerator<string>>
        StageCursors = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Maps a scope to its manifest file name: null gives the shared unscoped name, and any other
    /// value must be the lowercase 32-digit N form of a non-empty GUID. The round trip through
    /// ToString("N") gives each scope exactly one file name: an uppercase spelling parses but fails
    /// the comparison and throws.
    /// </summary>
    internal static string ScopedManifestName(string scope)
    {
        if (scope == null)
        {
            return ManifestName;
        }

        return Guid.TryParseExact(scope, "N", out Guid value) &&
               value != Guid.Empty &&
               value.ToString("N") == scope
            ? "completed-retirement-" + scope + ".json"
            : throw new InvalidDataException(
                "Retirement checkpoint scope is not an exact canonical identity; evidence retained.");
    }

    /// <summary>
    /// Inverse of ScopedManifestName that also accepts the .tmp and .bak sidecars, returning the
    /// scope or null. After a sidecar suffix is stripped, the core must be exactly 58 characters
    /// (21-character prefix, 32 hex digits, ".json"). The final comparison rebuilds each allowed
    /// name, so only canonical spellings match. The unscoped manifest lacks the hyphenated prefix
    /// and yields null.
    /// </summary>
    internal static string ScopeFromManifestName(string name)
    {
        const string prefix = "completed-retirement-";
        if (!name.StartsWith(prefix, StringComparison.Ordinal))
        {
            return null;
        }

        string core = name.EndsWith(".tmp", StringComparison.Ordinal) ||
                      name.EndsWith(".bak", StringComparison.Ordinal)
            ? name[..^4]
            : name;
        if (core.Length != prefix.Length + 32 + ".json".Length ||
            !core.EndsWith(".json", StringComparison.Ordinal))
        {
            return null;
        }

        string scope = core.Substring(prefix.Length, 32);
        return Guid.TryParseExact(scope, "N", out Guid value) &&
               value != Guid.Empty &&
               value.ToString("N") == scope &&
               (name == ScopedManifestName(scope) ||
                name == ScopedManifestName(scope) + ".tmp" ||
                name == ScopedManifestName(scope) + ".bak")
            ? scope
            : null;
    }

    /// <summary>
    /// Reports an unfinished checkpoint for the scope when the manifest or its .tmp exists as a
    /// file or directory. A .bak is not counted here; callers that refuse on one check it
    /// separately.
    /// </summary>
    internal static bool Pending(string root, string scope = null)
    {
        string manifest = Path.Combine(root, ScopedManifestName(scope));
        return File.Exists(manifest) ||
               Directory.Exists(manifest) ||
               File.Exists(manifest + ".tmp") ||
               Directory.Exists(manifest + ".tmp");
    }

    /// <summary>
    /// Writes the checkpoint that authorizes deleting the candidate; deletion itself happens only
    /// in Resume. The content is built and validated first, then written to .tmp and flushed to
    /// disk before the rename. A crash therefore leaves either a complete .tmp or a complete
    /// manifest, and Resume accepts both.
    /// </summary>
    internal static void Begin(
        string root,
        Candidate candidate,
        string scope = null)
    {
        string manifest = Path.Combine(
            root,
            ScopedManifestName(scope));
        // Validation runs before the root is created, so a rejected candidate leaves no new
        // directory behind.
        byte[] bytes = ManifestBytes(
            root,
            candidate,
            FileDigest,
            scope);
        Directory.CreateDirectory(root);
        Guard(root);
        // CreateNew makes an existing .tmp fail the open instead of being overwritten.
        using (var stream = new FileStream(
            manifest + ".tmp",
            FileMode.CreateNew,
            FileAccess.Write,
            FileShare.None))
        {
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush(true);
        }

        File.Move(manifest + ".tmp", manifest);
        // Reads the renamed file back and compares byte for byte; a mismatch throws with the
        // manifest left in place for Resume to judge.
        if (!File.ReadAllBytes(manifest).SequenceEqual(bytes))
        {
            throw new IOException("Retirement checkpoint readback differs.");
        }
    }

    /// <summary>
    /// Builds the compact UTF-8 manifest for a candidate after checking it can be retired: no
    /// pending checkpoint or .bak, 1 to 32 distinct files, at most two directories, no stray
    /// sidecars or unknown directory entries, and every file present as a regular file. The digest
    /// function is passed in so Begin hashes with FileDigest and PrepareGift with the cancellable
    /// SharedDigest; both yield the same uppercase hex form.
    /// </summary>
    private static byte[] ManifestBytes(
        string root,
        Candidate candidate,
        Func<string, string> digest,
        string scope = null)
    {
        Guard(root);
        string manifest = Path.Combine(
            root,
            ScopedManifestName(scope));
        // A scoped checkpoint must belong to the record it is named after, so the scope has to
        // equal the candidate id.
        if (scope != null && candidate.Id != scope)
        {
            throw new InvalidDataException(
                "Retirement candidate differs from its checkpoint scope; evidence retained.");
        }

        if (Pending(root, scope) || File.Exists(manifest + ".bak") ||
            Directory.Exists(manifest + ".bak"))
        {
            throw new IOException("An unfinished record retirement is retained.");
        }

        // Duplicate detection ignores case, so "A.json" and "a.json" count as one path and the
        // family is rejected.
        if (candidate.Files.Length < 1 ||
            candidate.Files.Length > MaximumFiles ||
            candidate.Directories.Length > 2 ||
            candidate.Files.Distinct(StringComparer.OrdinalIgnoreCase).Count() !=
            candidate.Files.Length)
        {
            throw new InvalidDataException(
                "Completed record family exceeds its retirement bound.");
        }

        var files = new JArray();
        CheckDirectories(candidate);
        foreach (string absolute in candidate.Files)
        {
            // Stored paths are relative to the root with forward slashes; Resolve re-checks that
            // they stay inside the root when they are loaded.
            string relative = Relative(root, absolute);
            Guard(absolute);
            CheckSiblings(absolute, candidate.Files);
            if (!File.Exists(absolute) || Directory.Exists(absolute))
            {
                throw new IOException(
                    "Completed record changed before retirement.");
            }

            // Each file entry has exactly two properties; Resume and ParseGift reject entries with
            // any other count.
            files.Add(new JObject
            {
                ["path"] = relative,
                ["digest"] = digest(absolute)
            });
        }

        // Exactly six top-level properties, because both readers require Count == 6 and reject a
        // manifest with any other number.
        var document = new JObject
        {
            ["schema"] = 1,
            ["kind"] = candidate.Kind,
            ["id"] = candidate.Id,
            ["fence"] = (JToken)candidate.Fence.DeepClone(),
            ["files"] = files,
            ["directories"] = new JArray(
                candidate.Directories.Select(path => Relative(root, path)))
        };
        byte[] bytes = Encoding.UTF8.GetBytes(document.ToString(Formatting.None));
        // 16 KiB is also the read limit in Resume and ReadSmall, so a larger manifest could not be
        // loaded again.
        if (bytes.Length > 16 * 1024)
        {
            throw new InvalidDataException(
                "Retirement checkpoint exceeds its bound.");
        }

        return bytes;
    }

    /// <summary>
    /// Finishes a checkpoint left by Begin or by a crash. It loads the manifest, or its .tmp when
    /// only that exists, re-validates everything and asks authorize before touching anything.
    /// Returns false when there is no checkpoint or authorization is declined, and true once all
    /// files, then directories, then the manifest are gone. Files already missing are skipped, so a
    /// repeated call after an interrupted run continues from where it stopped.
    /// </summary>
    internal static bool Resume(
        string root,
        Func<Candidate, bool> authorize,
        string scope = null)
    {
        string manifest = Path.Combine(
            root,
            ScopedManifestName(scope));
        string temp = manifest + ".tmp";
        Guard(root);
        Guard(manifest);
        Guard(temp);
        if (Directory.Exists(manifest) ||
            Directory.Exists(temp))
        {
            throw new IOException(
                "Retirement checkpoint path is a directory; retained.");
        }

        // Both a manifest and a .tmp, or any .bak, is an ambiguous state, so this throws rather
        // than picking one.
        if (File.Exists(manifest + ".bak") ||
            Directory.Exists(manifest + ".bak") ||
            (File.Exists(manifest) && File.Exists(temp)))
        {
            throw new IOException(
                "Conflicting retirement checkpoints retained.");
        }
        // The manifest wins over .tmp; when neither exists this yields the .tmp path, which then
        // fails the existence check below.
        string source = File.Exists(manifest)
            ? manifest
            : temp;
        if (!File.Exists(source))
        {
            return false;
        }

        // Size is checked before parsing, so an oversized file is not read into memory.
        if (new FileInfo(source).Length > 16 * 1024)
        {
            throw new InvalidDataException(
                "Retirement checkpoint is oversized.");
        }

        JObject document;
        using (var file = File.OpenText(source))
        using (var reader = new JsonTextReader(file))
        {
            // The depth limit and the rejection of duplicate properties make parsing strict.
            // DateParseHandling.None keeps date-like strings as String tokens, so the type checks
            // below still accept them.
            reader.MaxDepth = 12;
            reader.DateParseHandling = DateParseHandling.None;
            document = JObject.Load(
                reader,
                new JsonLoadSettings
                {
                    DuplicatePropertyNameHandling =
                        DuplicatePropertyNameHandling.Error
                });
            // Any token after the root object counts as trailing data and is rejected.
            if (reader.Read())
            {
                throw new InvalidDataException(
                    "Retirement checkpoint has trailing data.");
            }
        }

        // Mirrors the shape ManifestBytes writes: six properties, schema 1, string kind and id, an
        // object fence, 1 to 32 files and at most two directories.
        if (document.Count != 6 ||
            document["schema"]?.Type != JTokenType.Integer ||
            (int)document["schema"] != 1 ||
            document["kind"]?.Type != JTokenType.String ||
            document["id"]?.Type != JTokenType.String ||
            document["fence"] is not JObject fence ||
            document["files"] is not JArray files ||
            files.Count < 1 ||
            files.Count > MaximumFiles ||
            !(document["directories"] is JArray directoriesSource) ||
            directoriesSource.Count > 2)
        {
            throw new InvalidDataException(
                "Retirement checkpoint is unsupported.");
        }
        if (scope != null && (string)document["id"] != scope)
        {
            throw new InvalidDataException(
                "Retirement candidate differs from its checkpoint scope; evidence retained.");
        }

        var absoluteFiles = new List<string>();
        foreach (JToken entry in files)
        {
            // Digests must be 64 hex characters; they are later compared ordinally with FileDigest
            // output, which is uppercase.
            if (entry is not JObject item ||
                item.Count != 2 ||
                item["path"]?.Type != JTokenType.String ||
                item["digest"]?.Type != JTokenType.String ||
                item.Value<string>("digest") is not { Length: 64 } digest ||
                digest.Any(c => !Uri.IsHexDigit(c)))
            {
                throw new InvalidDataException(
                    "Retirement file proof is unsupported.");
            }

            // Resolve rejects rooted paths, empty, "." or ".." segments and anything outside the
            // root before the path is used.
            string absolute = Resolve(root, (string)item["path"]);
            absoluteFiles.Add(absolute);
            if (Directory.Exists(absolute))
            {
                throw new IOException(
                    "Retirement file became a directory; retained.");
            }

            // Every surviving file is checked here before any deletion starts, so a changed file
            // stops the run with nothing removed in this pass.
            if (File.Exists(absolute) &&
                FileDigest(absolute) != digest)
            {
                throw new IOException(
                    "Retirement source changed; exact evidence retained.");
            }
        }

        if (absoluteFiles.Distinct(StringComparer.OrdinalIgnoreCase).Count() !=
                absoluteFiles.Count ||
            directoriesSource.Any(item => item.Type != JTokenType.String))
        {
            throw new InvalidDataException(
                "Duplicate retirement files or invalid directory proof.");
        }

        // The candidate is rebuilt from the manifest alone, so authorize and the checks below see
        // exactly what will be deleted.
        var candidate = new Candidate(
            (string)document["kind"],
            (string)document["id"],
            fence,
            absoluteFiles,
            directoriesSource.Values<string>()
                .Select(path => Resolve(root, path)));
        foreach (string absolute in absoluteFiles)
        {
            CheckSiblings(absolute, absoluteFiles);
        }

        CheckDirectories(candidate);
        if (!authorize(candidate))
        {
            return false;
        }

        // The .tmp is promoted only after authorization, so a declined run leaves the checkpoint
        // as it was found.
        if (source == temp)
        {
            File.Move(temp, manifest);
        }

        // Each file is hashed again just before deletion. files[i] lines up with absoluteFiles[i]
        // because both were filled in the same loop.
        for (int i = 0; i < absoluteFiles.Count; i++)
        {
            string absolute = absoluteFiles[i];
            Guard(absolute);
            if (File.Exists(absolute))
            {
                if (FileDigest(absolute) !=
                    (string)files[i]["digest"])
                {
                    throw new IOException(
                        "Retirement source changed before removal; retained.");
                }

                File.Delete(absolute);
            }
        }

        // Directories are removed non-recursively and only when empty, after all files. Any entry
        // left, known or not, throws and keeps the manifest.
        foreach (string directory in candidate.Directories)
        {
            Guard(directory);
            if (File.Exists(directory))
            {
                throw new IOException(
                    "Retirement directory became a file; retained.");
            }

            if (Directory.Exists(directory))
            {
                if (Directory.EnumerateFileSystemEntries(directory).Any())
                {
                    throw new IOException(
                        "Unknown files in completed record directory retained.");
                }

                Directory.Delete(directory, false);
            }
        }

        // The manifest is deleted last, so a crash before this line leaves a checkpoint that
        // Resume can pick up again.
        File.Delete(manifest);
        return true;
    }

    /// <summary>
    /// True when the candidate lists exactly the given files and directories, ignoring order.
    /// Comparison is ordinal and case-sensitive, repeated paths must repeat equally on both sides,
    /// and a null directories argument means none.
    /// </summary>
    internal static bool ExactPaths(
        Candidate candidate,
        IEnumerable<string> files,
        IEnumerable<string> directories = null)
    {
        return candidate.Files
                   .OrderBy(path => path, StringComparer.Ordinal)
                   .SequenceEqual(
                       files.OrderBy(
                           path => path,
                           StringComparer.Ordinal)) &&
               candidate.Directories
                   .OrderBy(path => path, StringComparer.Ordinal)
                   .SequenceEqual(
                       (directories ?? Array.Empty<string>())
                       .OrderBy(
                           path => path,
                           StringComparer.Ordinal));
    }

    /// <summary>
    /// True when neither path.tmp nor path.bak exists as a file or directory.
    /// </summary>
    internal static bool NoSidecars(string path)
    {
        return !File.Exists(path + ".tmp") &&
               !Directory.Exists(path + ".tmp") &&
               !File.Exists(path + ".bak") &&
               !Directory.Exists(path + ".bak");
    }

    /// <summary>
    /// Throws if a record file has a .tmp sidecar of either kind, a .bak directory, or a .bak file
    /// that is not itself part of the family. Listing "x.json.bak" beside "x.json" lets that backup
    /// be retired with it; the match is ordinal and case-sensitive.
    /// </summary>
    private static void CheckSiblings(
        string path,
        IEnumerable<string> known)
    {
        if (File.Exists(path + ".tmp") ||
            Directory.Exists(path + ".tmp") ||
            Directory.Exists(path + ".bak") ||
            (File.Exists(path + ".bak") &&
             !known.Contains(
                 path + ".bak",
                 StringComparer.Ordinal)))
        {
            throw new IOException(
                "Unknown or interrupted completed record sidecar retained.");
        }
    }

    /// <summary>
    /// Each listed directory must not be a file. If it exists, it may contain only paths listed in
    /// the candidate, compared ordinally with the full paths the enumeration returns. A missing
    /// directory passes.
    /// </summary>
    private static void CheckDirectories(Candidate candidate)
    {
        foreach (string directory in candidate.Directories)
        {
            Guard(directory);
            if (File.Exists(directory))
            {
                throw new IOException(
                    "Retirement directory became a file; retained.");
            }

            if (Directory.Exists(directory) &&
                Directory.EnumerateFileSystemEntries(directory).Any(path =>
                    !candidate.Files.Contains(path, StringComparer.Ordinal) &&
                    !candidate.Directories.Contains(
                        path,
                        StringComparer.Ordinal)))
            {
                throw new IOException(
                    "Unknown completed record directory contents retained.");
            }
        }
    }

    /// <summary>
    /// Wrapper through which this class applies StoragePathGuard.RejectLinks to every path it
    /// checks.
    /// </summary>
    internal static void Guard(string path)
    {
        StoragePathGuard.RejectLinks(path);
    }

    /// <summary>
    /// Hashes a whole file with SHA-256 and returns 64 uppercase hex digits; files over 16 MiB
    /// throw before any read.
    /// </summary>
    private static string FileDigest(string path)
    {
        Guard(path);
        if (new FileInfo(path).Length > MaximumBytes)
        {
            throw new InvalidDataException(
                "Completed record is oversized; retained.");
        }

        using var file = File.OpenRead(path);
        using var sha = SHA256.Create();
        return BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "");
    }

    /// <summary>
    /// Converts an absolute path to a root-relative one with forward slashes, validated by Resolve.
    /// For root C:\store and path C:\store\gifts\a.json the result is "gifts/a.json". A path
    /// outside the root produces a ".." segment and throws.
    /// </summary>
    private static string Relative(string root, string path)
    {
        string relative = Path.GetRelativePath(
            Path.GetFullPath(root),
            Path.GetFullPath(path));
        Resolve(root, relative);
        return relative.Replace('\\', '/');
    }

    /// <summary>
    /// Turns a stored relative path into a full path under root. The segment checks reject "", "."
    /// and ".." whether they are separated by / or \. The case-insensitive prefix test includes a
    /// trailing separator, so a sibling such as "store2" does not pass for root "store".
    /// </summary>
    private static string Resolve(string root, string relative)
    {
        if (string.IsNullOrEmpty(relative) ||
            Path.IsPathRooted(relative) ||
            relative.Split('/', '\\').Any(part =>
                part is "" or "." or ".."))
        {
            throw new InvalidDataException(
                "Retirement path escapes its character store.");
        }

        string full = Path.GetFullPath(Path.Combine(root, relative));
        string prefix = Path.GetFullPath(root).TrimEnd(
            Path.DirectorySeparatorChar,
            Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!full.StartsWith(
            prefix,
            StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(
                "Retirement path escaped its character store.");
        }

        Guard(full);
        return full;
    }

    /// <summary>
    /// Independent copy: the fence is deep-cloned and the constructor copies the path arrays, so
    /// changes to the copy do not reach the original.
    /// </summary>
    internal static Candidate Copy(Candidate value)
    {
        return new Candidate(
            value.Kind,
            value.Id,
            (JObject)value.Fence.DeepClone(),
            value.Files,
            value.Directories);
    }

    /// <summary>
    /// The name pairs a compact 16-byte nonce with the compact digest of the manifest bytes, so
    /// StageName can later prove that a file's content matches its name.
    /// </summary>
    internal static string GenerateStagePath(
        string root,
        Guid nonce,
        byte[] bytes)
    {
        return RequireStagePath(Path.Combine(
            Path.GetFullPath(root),
            StageFolder,
            Compact(nonce.ToByteArray()) + "-" +
            CompactDigest(bytes) + ".stage"));
    }

    /// <summary>
    /// Throws when the path exceeds 259 characters; the message reports the actual length.
    /// </summary>
    private static string RequireStagePath(string path)
    {
        return path.Length <= MaximumNativePathLength
            ? path
            : throw new InvalidDataException(
                "Optional gift cleanup staging path is " + path.Length +
                " characters (limit " + MaximumNativePathLength +
                "). Shorten the external Beyond local-data root before retrying; exact source records retained.");
    }

    /// <summary>
    /// First step of the staged gift path. It validates the candidate like Begin, writes the
    /// manifest bytes to a uniquely named file under retire-stage, reads them back and parses them
    /// into a GiftPlan. Nothing is deleted and no checkpoint exists yet: PublishGift turns the
    /// stage into the manifest, and DiscardGiftStage drops it. On failure, the stage file this call
    /// created is removed before the exception is rethrown.
    /// </summary>
    internal static GiftPlan PrepareGift(
        string root,
        Candidate candidate,
        CancellationToken cancellation = default)
    {
        if (candidate.Kind != "gift")
        {
            throw new InvalidDataException(
                "Only completed gifts use staged retirement.");
        }

        root = Path.GetFullPath(root);
        // Checks the longest possible stage path up front with a 72-character placeholder name, so
        // an overlong root fails before any hashing or writing.
        RequireStagePath(Path.Combine(root, StageFolder, new string('x', StageNameLength)));
        // One 64 KiB buffer is reused for hashing every file in the family.
        var buffer = new byte[64 * 1024];
        byte[] bytes = ManifestBytes(
            root,
            candidate,
            path => SharedDigest(path, buffer, cancellation));
        string source = GenerateStagePath(
            root,
            Guid.NewGuid(),
            bytes);
        string stageDirectory = Path.Combine(root, StageFolder);
        Guard(stageDirectory);
        Directory.CreateDirectory(stageDirectory);
        cancellation.ThrowIfCancellationRequested();
        // Set only after CreateNew succeeds, so the catch block deletes only a file this call
        // created.
        bool created = false;
        try
        {
            using (var stream = new FileStream(
                source,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.Read))
            {
                created = true;
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush(true);
            }

            if (!ReadSmall(source, cancellation).SequenceEqual(bytes))
            {
                throw new IOException(
                    "Staged retirement readback differs; retained.");
            }
            cancellation.ThrowIfCancellationRequested();
            // Parsing the written bytes gives the plan the same content that LoadGift would
            // reconstruct from disk.
            return ParseGift(root, source, bytes);
        }
        catch
        {
            if (created)
            {
                Guard(source);
                if (File.Exists(source))
                {
                    File.Delete(source);
                }
            }

            throw;
        }
    }

    /// <summary>
    /// Commits a prepared stage by renaming it to the unscoped manifest. First it re-checks paths,
    /// asks authorize, and confirms that every file still exists and the stage bytes are unchanged.
    /// When authorize declines it returns false and leaves the stage in place. After success,
    /// plan.Source names the manifest, which StepGift compares against.
    /// </summary>
    internal static bool PublishGift(
        GiftPlan plan,
        Func<Candidate, bool> authorize)
    {
        // Only a stage directly in this root's retire-stage folder can be published; legacy stage
        // folders are not accepted here.
        if (Path.GetDirectoryName(plan.Source) !=
            Path.Combine(plan.Root, StageFolder))
        {
            throw new InvalidDataException(
                "Unbound retirement stage retained.");
        }
        CheckGiftPaths(plan.Candidate);
        if (!authorize(plan.Candidate))
        {
            return false;
        }
        // No deletion has happened before publication, so a missing file means the family changed
        // since preparation.
        foreach (string file in plan.Candidate.Files)
        {
            if (!File.Exists(file))
            {
                throw new IOException(
                    "Uncommitted retirement source disappeared; staged evidence retained.");
            }
        }
        string manifest = Path.Combine(plan.Root, ManifestName);
        // Gift checkpoints use the unscoped manifest name, so any pending checkpoint or .bak
        // blocks publication.
        if (Pending(plan.Root) || File.Exists(manifest + ".bak") ||
            Directory.Exists(manifest + ".bak"))
        {
            throw new IOException(
                "A retirement checkpoint already exists; staged evidence retained.");
        }
        Guard(manifest);
        Guard(plan.Source);
        if (!ReadSmall(plan.Source).SequenceEqual(plan.Bytes))
        {
            throw new IOException(
                "Staged retirement changed; retained.");
        }
        File.Move(plan.Source, manifest);
        plan.Source = manifest;
        return true;
    }

    /// <summary>
    /// True when the unscoped checkpoint exists and its kind is "gift". Conflicting checkpoints, an
    /// oversized file or malformed JSON throw instead of returning false.
    /// </summary>
    internal static bool PendingGift(string root)
    {
        string source = PendingSource(root);
        return source != null &&
               ReadDocument(ReadSmall(source))
                   .Value<string>("kind") == "gift";
    }

    /// <summary>
    /// Rebuilds a GiftPlan from the pending checkpoint and checks that every file still present
    /// hashes to its recorded digest. Missing files are accepted, since an earlier StepGift may
    /// already have removed them.
    /// </summary>
    internal static GiftPlan LoadGift(
        string root,
        CancellationToken cancellation = default)
    {
        root = Path.GetFullPath(root);
        string source = PendingSource(root) ??
            throw new IOException(
                "Retirement checkpoint disappeared; remaining evidence retained.");
        GiftPlan plan = ParseGift(root, source, ReadSmall(source, cancellation));
        var buffer = new byte[64 * 1024];
        for (int i = 0; i < plan.Candidate.Files.Length; i++)
        {
            string file = plan.Candidate.Files[i];
            if (File.Exists(file) &&
                SharedDigest(file, buffer, cancellation) != plan.Digests[i])
            {
                throw new IOException(
                    "Retirement source changed; exact evidence retained.");
            }
        }

        CheckGiftPaths(plan.Candidate);
        cancellation.ThrowIfCancellationRequested();
        return plan;
    }

    /// <summary>
    /// Makes at most one change per call, so the caller can stop between steps: promote the .tmp,
    /// delete the first remaining file, remove the first remaining directory, or finally delete the
    /// manifest. Each call re-reads the checkpoint and requires it at plan.Source with identical
    /// bytes. Two files and one directory starting from a .tmp take five calls: four return
    /// Progress and the last returns Complete.
    /// </summary>
    internal static GiftStep StepGift(
        GiftPlan plan,
        Func<Candidate, bool> authorize)
    {
        string source = PendingSource(plan.Root) ??
            throw new IOException(
                "Retirement authority disappeared; remaining evidence retained.");
        if (source != plan.Source || !ReadSmall(source).SequenceEqual(plan.Bytes))
        {
            throw new IOException(
                "Retirement checkpoint changed; exact evidence retained.");
        }
        CheckGiftPaths(plan.Candidate);
        // Declining returns Retained with nothing changed, and the checkpoint stays for a later
        // attempt.
        if (!authorize(plan.Candidate))
        {
            return GiftStep.Retained;
        }
        string manifest = Path.Combine(plan.Root, ManifestName);
        if (source != manifest)
        {
            File.Move(source, manifest);
            plan.Source = manifest;
            return GiftStep.Progress;
        }
        for (int i = 0; i < plan.Candidate.Files.Length; i++)
        {
            string file = plan.Candidate.Files[i];
            if (File.Exists(file))
            {
                // Rehashed right before deletion, so content that changed since LoadGift is not
                // removed.
                if (FileDigest(file) != plan.Digests[i])
                {
                    throw new IOException(
                        "Retirement source changed before removal; retained.");
                }

                File.Delete(file);
                return GiftStep.Progress;
            }
        }

        foreach (string directory in plan.Candidate.Directories)
        {
            Guard(directory);
            // All files are gone by this point, so a directory must be empty; anything left in it
            // throws.
            if (Directory.Exists(directory))
            {
                if (Directory.EnumerateFileSystemEntries(directory).Any())
                {
                    throw new IOException(
                        "Unknown completed gift contents retained.");
                }

                Directory.Delete(directory, false);
                return GiftStep.Progress;
            }
        }

        File.Delete(manifest);
        return GiftStep.Complete;
    }

    /// <summary>
    /// Drops an unpublished stage. After PublishGift or a StepGift promotion, plan.Source is the
    /// manifest, which TryDiscardStage ignores because it is not in a stage folder.
    /// </summary>
    internal static void DiscardGiftStage(GiftPlan plan)
    {
        TryDiscardStage(plan.Root, plan.Source, plan.Bytes);
    }

    /// <summary>
    /// Removes orphaned stage files in small batches, examining at most eight per call across
    /// retire-stage and then the legacy folder. Cached enumerators let the next call continue where
    /// this one stopped. Returns false when the batch is used up or an enumeration fails, and true
    /// only when both folders were walked to the end without errors.
    /// </summary>
    internal static bool PruneGiftStages(
        string root,
        CancellationToken cancellation = default)
    {
        root = Path.GetFullPath(root);
        int proven = 0;
        bool complete = true;
        foreach (string folder in new[] { StageFolder, LegacyStageFolder })
        {
            string directory = Path.Combine(root, folder);
            Guard(directory);
            // A vanished folder invalidates any cached enumerator for it, so that enumerator is
            // disposed and dropped.
            if (!Directory.Exists(directory))
            {
                if (StageCursors.TryGetValue(
                        directory,
                        out IEnumerator<string> removed))
                {
                    removed.Dispose();
                    StageCursors.Remove(directory);
                }
                continue;
            }

            if (!StageCursors.TryGetValue(
                    directory,
                    out IEnumerator<string> cursor))
            {
                // Evicts whichever entry the dictionary yields first, to keep the cache at 16
                // enumerators.
                if (StageCursors.Count >= 16)
                {
                    var obsolete = StageCursors.First();
                    obsolete.Value.Dispose();
                    StageCursors.Remove(obsolete.Key);
                }
                StageCursors.Add(
                    directory,
                    cursor = Directory.EnumerateFiles(
                        directory,
                        "*.stage",
                        SearchOption.TopDirectoryOnly).GetEnumerator());
            }

            while (proven < 8)
            {
                bool next;
                try
                {
                    next = cursor.MoveNext();
                }
                catch (Exception exception) when (
                    exception is IOException or
                    UnauthorizedAccessException or
                    System.Security.SecurityException)
                {
                    // An enumeration failure discards the cursor, so the next call starts that
                    // folder afresh, and marks this pass incomplete.
                    cursor.Dispose();
                    StageCursors.Remove(directory);
                    complete = false;
                    break;
                }

                if (!next)
                {
                    cursor.Dispose();
                    StageCursors.Remove(directory);
                    break;
                }

                string source = cursor.Current;
                // Counts every file seen, including ones that turn out invalid, so unusable stage
                // files also consume the batch.
                proven++;
                cancellation.ThrowIfCancellationRequested();
                try
                {
                    byte[] bytes = ReadSmall(source, cancellation);
                    // Files whose name does not match the digest of their content are skipped and
                    // left in place.
                    if (!StageName(source, bytes))
                    {
                        continue;
                    }
                    // Only a stage that parses as a valid gift manifest with paths inside the root
                    // is discarded; otherwise ParseGift throws and the catch below keeps the file.
                    ParseGift(root, source, bytes);
                    TryDiscardStage(root, source, bytes);
                }
                catch (Exception exception) when (
                    exception is IOException or
                    InvalidDataException or
                    UnauthorizedAccessException or
                    JsonException or
                    System.Security.SecurityException)
                {
                    // Invalid completed evidence remains for later review.
                }
            }

            // A full batch ends the call early, leaving the current cursor cached for the next
            // call.
            if (proven == 8)
            {
                return false;
            }
        }

        return complete;
    }

    /// <summary>
    /// Deletes a stage file only if it sits directly in one of the two stage folders, its name
    /// matches its content, and it still holds exactly the given bytes. IO, access and format
    /// errors are swallowed, so the file simply stays.
    /// </summary>
    private static void TryDiscardStage(
        string root,
        string source,
        byte[] bytes)
    {
        string directory = Path.GetDirectoryName(source);
        // && binds tighter than ||: the method returns when the file is outside both folders, or
        // when its name fails StageName.
        if (directory != Path.Combine(root, StageFolder) &&
            directory != Path.Combine(root, LegacyStageFolder) ||
            !StageName(source, bytes))
        {
            return;
        }

        try
        {
            Guard(source);
            if (File.Exists(source) &&
                ReadSmall(source).SequenceEqual(bytes))
            {
                File.Delete(source);
            }
        }
        catch (Exception exception) when (
            exception is IOException or
            InvalidDataException or
            UnauthorizedAccessException or
            System.Security.SecurityException)
        {
        }
    }

    /// <summary>
    /// Checks that a stage file's name is bound to its content. In retire-stage the name is a
    /// 22-character compact nonce, a hyphen and the compact SHA-256 of the bytes. In the legacy
    /// folder it is a 32-character GUID, a hyphen and the 64-digit uppercase hex SHA-256, 103
    /// characters in all.
    /// </summary>
    private static bool StageName(string path, byte[] bytes)
    {
        string name = Path.GetFileName(path);
        if (Path.GetFileName(Path.GetDirectoryName(path)) ==
            StageFolder)
        {
            return name.Length == StageNameLength &&
                   ValidCompactNonce(name.Substring(0, 22)) &&
                   name[22] == '-' &&
                   name.Substring(23) == CompactDigest(bytes) + ".stage";
        }
        return Path.GetFileName(Path.GetDirectoryName(path)) ==
                   LegacyStageFolder &&
               name.Length ==
                   32 + 1 + 64 + ".stage".Length &&
               Guid.TryParseExact(
                   name.Substring(0, 32),
                   "N",
                   out _) &&
               name[32] == '-' &&
               name.Substring(33) == BytesDigest(bytes) + ".stage";
    }

    /// <summary>
    /// Reverses Compact and accepts only a value that decodes to 16 bytes and re-encodes to the
    /// same text. The 22 characters plus "==" make a 24-character Base64 string, and the round trip
    /// rejects spellings whose last character carries stray low bits.
    /// </summary>
    private static bool ValidCompactNonce(string value)
    {
        try
        {
            byte[] payload = Convert.FromBase64String(
                value.Replace('-', '+').Replace('_', '/') + "==");
            return payload.Length == 16 && Compact(payload) == value;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// URL-safe Base64 without padding: 16 bytes give 22 characters and a 32-byte SHA-256 gives 43.
    /// </summary>
    private static string Compact(byte[] bytes)
    {
        return Convert.ToBase64String(bytes)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
    }

    private static string CompactDigest(byte[] bytes)
    {
        using var sha = SHA256.Create();
        return Compact(sha.ComputeHash(bytes));
    }

    /// <summary>
    /// Locates the unscoped checkpoint, preferring the manifest over its .tmp and returning null
    /// when neither exists. Directories in those places, any .bak, or both files at once throw.
    /// </summary>
    private static string PendingSource(string root)
    {
        string manifest = Path.Combine(root, ManifestName);
        string temp = manifest + ".tmp";
        Guard(root);
        Guard(manifest);
        Guard(temp);
        Guard(manifest + ".bak");
        if (Directory.Exists(manifest) ||
            Directory.Exists(temp) ||
            File.Exists(manifest + ".bak") ||
            Directory.Exists(manifest + ".bak") ||
            (File.Exists(manifest) && File.Exists(temp)))
        {
            throw new IOException(
                "Conflicting retirement checkpoints retained.");
        }

        return File.Exists(manifest)
            ? manifest
            : File.Exists(temp) ? temp : null;
    }

    /// <summary>
    /// Validates manifest bytes as a gift checkpoint and builds a GiftPlan with absolute paths and
    /// digests in file order. It checks shape and path containment only; whether files on disk
    /// still match is left to LoadGift and StepGift.
    /// </summary>
    private static GiftPlan ParseGift(
        string root,
        string source,
        byte[] bytes)
    {
        JObject document = ReadDocument(bytes);
        if (document.Count != 6 ||
            document["schema"]?.Type != JTokenType.Integer ||
            ((int?)document["schema"] ?? 0) != 1 ||
            document.Value<string>("kind") != "gift" ||
            document["id"]?.Type != JTokenType.String ||
            !(document["fence"] is JObject fence) ||
            !(document["files"] is JArray files) ||
            files.Count < 1 ||
            files.Count > MaximumFiles ||
            !(document["directories"] is JArray directories) ||
            directories.Count > 2 ||
            directories.Any(value => value.Type != JTokenType.String))
        {
            throw new InvalidDataException(
                "Unsupported staged gift retirement retained.");
        }

        var paths = new List<string>();
        var digests = new List<string>();
        foreach (JToken value in files)
        {
            if (!(value is JObject file) ||
                file.Count != 2 ||
                file["path"]?.Type != JTokenType.String ||
                file["digest"]?.Type != JTokenType.String ||
                file.Value<string>("digest") is not { Length: 64 } digest ||
                digest.Any(entry => !Uri.IsHexDigit(entry)))
            {
                throw new InvalidDataException(
                    "Unsupported staged gift file retained.");
            }

            paths.Add(Resolve(root, (string)file["path"]));
            digests.Add(digest);
        }

        // Case-insensitive, like ManifestBytes, so two spellings of one path are refused.
        if (paths.Distinct(StringComparer.OrdinalIgnoreCase).Count() !=
            paths.Count)
        {
            throw new InvalidDataException(
                "Duplicate staged gift files retained.");
        }

        var candidate = new Candidate(
            "gift",
            (string)document["id"],
            fence,
            paths,
            directories.Values<string>().Select(value => Resolve(root, value)));
        return new GiftPlan(
            root,
            source,
            bytes,
            candidate,
            digests.ToArray());
    }

    /// <summary>
    /// Structural checks shared by the gift steps: no file path may be a directory, there are no
    /// stray sidecars, and directory contents stay within the family. Missing files pass, because
    /// deletion removes them one by one.
    /// </summary>
    private static void CheckGiftPaths(Candidate candidate)
    {
        foreach (string file in candidate.Files)
        {
            Guard(file);
            if (Directory.Exists(file))
            {
                throw new IOException(
                    "Retirement file became a directory; retained.");
            }

            CheckSiblings(file, candidate.Files);
        }

        CheckDirectories(candidate);
    }

    /// <summary>
    /// Parses manifest bytes as strictly as Resume does: UTF-8 with byte-order-mark detection,
    /// depth limit 12, no date conversion, duplicate properties rejected and no trailing tokens.
    /// </summary>
    private static JObject ReadDocument(byte[] bytes)
    {
        using var memory = new MemoryStream(bytes);
        using var file = new StreamReader(
            memory,
            Encoding.UTF8,
            true);
        using var reader = new JsonTextReader(file)
        {
            MaxDepth = 12,
            DateParseHandling = DateParseHandling.None
        };
        var document = JObject.Load(
            reader,
            new JsonLoadSettings
            {
                DuplicatePropertyNameHandling =
                    DuplicatePropertyNameHandling.Error
            });
        if (reader.Read())
        {
            throw new InvalidDataException(
                "Retirement checkpoint has trailing data.");
        }

        return document;
    }

    /// <summary>
    /// Reads a checkpoint or stage file of at most 16 KiB in full. The sharing flags let the open
    /// succeed while other handles read, write or delete. A read returning 0 before the buffer
    /// fills, or a length change after reading, means the file changed, and the method throws.
    /// </summary>
    private static byte[] ReadSmall(
        string path,
        CancellationToken cancellation = default)
    {
        Guard(path);
        using var file = new FileStream(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read |
                FileShare.Delete |
                FileShare.Write);
        if (file.Length > 16 * 1024)
        {
            throw new InvalidDataException(
                "Retirement checkpoint is oversized.");
        }

        // The cast stays in range because the length was just limited to 16384.
        var bytes = new byte[(int)file.Length];
        int count = 0;
        while (count < bytes.Length)
        {
            cancellation.ThrowIfCancellationRequested();
            int read = file.Read(bytes, count, bytes.Length - count);
            if (read == 0)
            {
                throw new IOException(
                    "Retirement checkpoint changed during read.");
            }

            count += read;
        }

        if (file.Length != bytes.Length)
        {
            throw new IOException(
                "Retirement checkpoint changed during read.");
        }

        return bytes;
    }

    /// <summary>
    /// Cancellable streaming SHA-256 that uses the caller's buffer and returns the same uppercase
    /// hex form as FileDigest, so digests from either compare equal. The length is fixed when the
    /// file opens, and reading past it or ending short throws, so a file that grows or shrinks
    /// while being hashed is refused. A 16 MiB file takes 256 reads with a 64 KiB buffer.
    /// </summary>
    private static string SharedDigest(
        string path,
        byte[] buffer,
        CancellationToken cancellation)
    {
        Guard(path);
        using var file = new FileStream(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read |
                FileShare.Delete |
                FileShare.Write);
        long length = file.Length;
        if (length > MaximumBytes)
        {
            throw new InvalidDataException(
                "Completed record is oversized; retained.");
        }

        using var sha = SHA256.Create();
        long total = 0;
        int read;
        while ((read = file.Read(buffer, 0, buffer.Length)) > 0)
        {
            cancellation.ThrowIfCancellationRequested();
            total += read;
            if (total > length)
            {
                throw new IOException(
                    "Retirement source grew during preparation.");
            }

            sha.TransformBlock(buffer, 0, read, buffer, 0);
        }

        if (total != length || file.Length != length)
        {
            throw new IOException(
                "Retirement source changed during preparation.");
        }

        sha.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
        return BitConverter.ToString(sha.Hash).Replace("-", "");
    }

    /// <summary>
    /// Uppercase hex SHA-256 of in-memory bytes, used only for legacy stage names.
    /// </summary>
    private static string BytesDigest(byte[] bytes)
    {
        using var sha = SHA256.Create();
        return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "");
    }

    /// <summary>
    /// Outcome of one StepGift call: Retained means authorize declined and nothing changed,
    /// Progress means one change was made and the caller should call again, and Complete means the
    /// manifest was deleted.
    /// </summary>
    internal enum GiftStep
    {
        Retained,
        Progress,
        Complete
    }

    /// <summary>
    /// State carried between the gift steps: the full root, the candidate, the exact manifest
    /// bytes, and the recorded digests in the same order as Candidate.Files.
    /// </summary>
    internal sealed class GiftPlan
    {
        internal readonly string Root;
        internal readonly Candidate Candidate;
        internal readonly byte[] Bytes;
        internal readonly string[] Digests;
        /// <summary>
        /// The only mutable field: it names the stage file or the .tmp until PublishGift or
        /// StepGift renames it, and the manifest afterwards.
        /// </summary>
        internal string Source;

        internal GiftPlan(
            string root,
            string source,
            byte[] bytes,
            Candidate candidate,
            string[] digests)
        {
            Root = root;
            Source = source;
            Bytes = bytes;
            Candidate = candidate;
            Digests = digests;
        }
    }
}
