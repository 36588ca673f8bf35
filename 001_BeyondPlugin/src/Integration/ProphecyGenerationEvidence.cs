/*
 * Keeps a versioned JSON metadata file beside an owner journal that records world, character,
 * stream identity, generation number and phase, and moves that journal to a new stream through a
 * two-phase transition. Rotate archives the journal, its ".previous" and ".rewrite" sidecars, the
 * prior metadata and the target bytes into a per-transition folder with a SHA-256 manifest, then
 * writes a "pending" state. Resume installs the target and writes "ready". Recover and Read rerun
 * Resume whenever they find "pending", so an interrupted rotation finishes on the next call.
 * Recover, Read and Rotate hold an exclusive lock file throughout. PruneColdArchives walks the
 * committed chain backward, writes prune receipts for old archives and deletes receipted files in
 * bounded batches carried across calls by a RetentionCursor.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Beyond.Plugin.Integration
{
internal static class ProphecyGenerationEvidence
{
    /// <summary>
    /// Appended to the full journal path to name the metadata file; ".previous" and ".lock" are
    /// appended to that name in turn.
    /// </summary>
    internal const string MetadataSuffix = ".generation.v1.json";
    /// <summary>
    /// path + ".generations" is the folder holding one subfolder per transition, plus transient
    /// state staging files written by WriteState.
    /// </summary>
    internal const string ArchiveSuffix = ".generations";
    /// <summary>
    /// 64 MiB cap on journal, target and archived copy sizes, enforced by CopyExact, FileDigest and
    /// the manifest and receipt length checks.
    /// </summary>
    private const long MaximumBytes = 64L * 1024L * 1024L;
    /// <summary>
    /// 16 KiB cap on every JSON document read through ReadJson or TryRetentionSnapshot, and on
    /// before.json and manifest.json digests.
    /// </summary>
    private const int MaximumMetadata = 16 * 1024;
    /// <summary>
    /// Receipt file written into an archive folder; the second pruning phase deletes only folders
    /// that carry one.
    /// </summary>
    private const string PruneName = "prune.v1.json";
    /// <summary>
    /// Suffixes of the journal family, parallel by index to Names: path + ".previous" is archived
    /// as "previous.bin". Index 0 is the journal itself and is the only member that must exist.
    /// </summary>
    private static readonly string[] Family = new[] {
        "", ".previous", ".rewrite" };
    private static readonly string[] Names = new[] {
        "primary", "previous", "rewrite" };
    /// <summary>
    /// No type names are honoured and "$"-metadata properties are ignored, so JSON content cannot
    /// pick the runtime type; nesting is capped at 8 levels.
    /// </summary>
    private static readonly JsonSerializerSettings Settings =
        new JsonSerializerSettings {
            TypeNameHandling = TypeNameHandling.None,
            MetadataPropertyHandling = MetadataPropertyHandling.Ignore,
            MaxDepth = 8 };
    /// <summary>
    /// The only file names a prune receipt may list: the three archived sources and the three files
    /// every transition folder gets.
    /// </summary>
    private static readonly string[] PrunableNames = {
        "primary.bin", "previous.bin", "rewrite.bin",
        "before.json", "target.bin", "manifest.json" };

    // Schema is an exact versioned record. Older or ambiguous metadata remains
    // on disk and refuses the Prophecy save instead of being blessed silently.
    internal sealed class State
    {
        /// <summary>
        /// World and Character are the owner identity; Identity, ParseState and every archive check
        /// reject zero and any mismatch with the caller.
        /// </summary>
        public long World;
        public long Character;
        /// <summary>
        /// 0 until the first rotation; each Rotate sets it to max(current, generationFloor) + 1.
        /// </summary>
        public long Generation;
        /// <summary>
        /// Dismissal fence; callers may pass an equal or higher value but never a lower one than
        /// the stored fence.
        /// </summary>
        public long DismissedBefore;
        public int Schema = 1;
        /// <summary>
        /// A 32-hex-digit GUID in "N" form; Guid.Empty is rejected by ValidStream and ParseState.
        /// </summary>
        public string Stream = "";
        /// <summary>
        /// Either "ready" or "pending"; any other value makes ParseState throw.
        /// </summary>
        public string Phase = "ready";
        /// <summary>
        /// Empty at generation 0, otherwise TransitionId(Generation, Stream), which is also the
        /// archive subfolder name.
        /// </summary>
        public string Transition = "";
    }

    /// <summary>
    /// One archived member of the journal family; when Present is false, Length must be 0 and
    /// Digest empty.
    /// </summary>
    private sealed class Source
    {
        public bool Present;
        public long Length;
        public string Name = "";
        public string Digest = "";
    }

    /// <summary>
    /// Written once as manifest.json. ReadManifest demands exactly 14 properties, so the field set
    /// here and that count must change together.
    /// </summary>
    private sealed class Manifest
    {
        public long World, Character, Generation, PreviousGeneration,
            DismissedBefore, LegacyBoundary, TargetLength;
        public int Schema = 1;
        public string OldStream = "", NewStream = "", Reason = "",
            TargetDigest = "", BeforeDigest = "";
        /// <summary>
        /// Holds one entry per Family index, in the same order, with Names as the entry names.
        /// </summary>
        public Source[] Sources = Array.Empty<Source>();
    }

    /// <summary>
    /// Uses the full path so relative and absolute spellings of one journal share the same
    /// metadata, lock and archive folder, e.g. "data/j" becomes "&lt;current
    /// directory&gt;/data/j.generation.v1.json".
    /// </summary>
    internal static string MetadataPath(string path)
    {
        return Path.GetFullPath(path) + MetadataSuffix;
    }

    // Exactly recover one pending transition; restart is idempotent.
    internal static State Recover(string path, long world, long character)
    {
        // Normalizing first makes the lock, metadata and archive names derive from one absolute
        // path. Returns null when no metadata has been written yet.
        path = Path.GetFullPath(path);
        Identity(world, character);
        // A second opener of the lock file gets an IOException instead of waiting, because Lock
        // opens it with FileShare.None.
        using (Lock(path))
        {
            return RecoverHeld(path, world, character);
        }
    }

    // Current persisted state must match caller-held identity and stream. A
    // conflict never reinitializes over an unknown fence or generation archive.
    internal static State Read(string path, long world, long character,
        string currentStream, long dismissedBefore = 0)
    {
        path = Path.GetFullPath(path);
        Identity(world, character);
        Stream(currentStream);
        // Validated before locking so a negative fence never reaches initialization or the
        // comparison below.
        if (dismissedBefore < 0)
        {
            throw new InvalidDataException(
                "Invalid native Prophecy dismissal fence.");
        }
        using (Lock(path))
        {
            // Any pending transition is finished before the stream or fence is compared.
            State state = RecoverHeld(path, world, character);
            if (state == null)
            {
                // First use: generation-0 metadata is created only when the journal file itself
                // exists.
                Guard(path);
                if (!File.Exists(path))
                {
                    throw new InvalidDataException(
                        "Prophecy generation cannot initialize over a missing owner journal.");
                }
                state = new State {
                    World = world,
                    Character = character,
                    Stream = currentStream,
                    DismissedBefore = dismissedBefore };
                WriteState(path, state);
            }
            // A caller fence above the stored one is accepted but not persisted here. E.g. stored
            // 5: caller 7 returns the state with 5, while caller 3 throws.
            if (state.Stream != currentStream ||
                dismissedBefore < state.DismissedBefore)
            {
                throw new InvalidDataException(
                    "Prophecy stream or native dismissal fence disagrees with its retained generation.");
            }
            return state;
        }
    }

    // Durably retain exact evidence before the target can become authoritative.
    internal static State Rotate(
        string path, long world, long character, string oldStream,
        string newStream, string reason, long legacyBoundary,
        byte[] targetBytes, long dismissedBefore = 0,
        long generationFloor = 0)
    {
        path = Path.GetFullPath(path);
        Identity(world, character);
        Stream(oldStream);
        Stream(newStream);
        // Rejects unknown reasons, negative bounds and an empty or oversized target, and requires
        // the target's last byte to be a newline.
        if (newStream == oldStream ||
            (reason != "legacy" && reason != "dismissal" &&
            reason != "rebase") ||
            legacyBoundary < 0 || dismissedBefore < 0 || generationFloor < 0 ||
            targetBytes == null || targetBytes.Length == 0 ||
            targetBytes.Length > MaximumBytes || targetBytes[
            targetBytes.Length - 1] != (byte)'\n')
        {
            throw new InvalidDataException(
                "Invalid Prophecy generation transition; originals retained.");
        }

        using (Lock(path))
        {
            // Runs under the same lock as the rest of the rotation, so any half-finished earlier
            // transition is completed before this one starts.
            State current = RecoverHeld(path, world, character);
            if (current == null)
            {
                throw new InvalidDataException(
                    "Prophecy generation must be initialized before rotation.");
            }
            // The caller must name the active stream and must not lower the fence, so a rotation
            // prepared from old state cannot replace a newer stream.
            if (current.Stream != oldStream ||
                dismissedBefore < current.DismissedBefore)
            {
                throw new InvalidDataException(
                    "A stale Prophecy generation cannot replace the active stream.");
            }
            // checked throws OverflowException at long.MaxValue. E.g. current 3 and floor 10 give
            // 11, while current 3 and floor 0 give 4.
            long number = checked(Math.Max(current.Generation,
                generationFloor) + 1L);
            // E.g. generation 11 with a stream beginning "0123456789ab..." gives
            // "11-0123456789ab".
            string transition = TransitionId(number, newStream);
            string folder = Path.Combine(path + ArchiveSuffix, transition);
            Guard(folder);
            // An existing folder with this name is never reused or merged into.
            if (File.Exists(folder) || Directory.Exists(folder))
            {
                throw new InvalidDataException(
                    "Prophecy transition archive already exists; original retained.");
            }
            Directory.CreateDirectory(folder);

            Manifest manifest = new Manifest {
                World = world,
                Character = character,
                Generation = number,
                PreviousGeneration = current.Generation,
                DismissedBefore = dismissedBefore,
                OldStream = oldStream,
                NewStream = newStream,
                Reason = reason,
                LegacyBoundary = legacyBoundary,
                TargetDigest = Digest(targetBytes),
                TargetLength = targetBytes.Length,
                Sources = new Source[Family.Length] };
            // Copies each family member into the folder under Names[index] + ".bin"; a directory
            // in any slot, or a missing journal, aborts before the state changes.
            for (int index = 0; index < Family.Length; index++)
            {
                string source = path + Family[index];
                Guard(source);
                if (Directory.Exists(source) ||
                    (index == 0 && !File.Exists(source)))
                {
                    throw new InvalidDataException(
                        "Prophecy source journal is missing or unsupported; originals retained.");
                }
                Source copy = new Source {
                    Name = Names[index], Present = File.Exists(source) };
                if (copy.Present)
                {
                    // The copy is taken first and the source is measured and hashed afterwards, so
                    // a source that changes during the copy gives a mismatch and aborts.
                    CopyExact(source, Path.Combine(
                        folder, Names[index] + ".bin"));
                    copy.Length = new FileInfo(source).Length;
                    copy.Digest = FileDigest(source, MaximumBytes);
                    if (!Matches(Path.Combine(folder, Names[index] + ".bin"),
                        copy.Length, copy.Digest))
                    {
                        throw new InvalidDataException(
                            "Prophecy original changed while being archived; originals retained.");
                    }
                }
                manifest.Sources[index] = copy;
            }
            // This is the current "ready" metadata, since RecoverHeld returned it; its exact bytes
            // become before.json, the predecessor that Resume and InspectCommittedArchive check.
            byte[] metadata = File.ReadAllBytes(MetadataPath(path));
            manifest.BeforeDigest = Digest(metadata);
            // manifest.json is written last and the pending state only after it, so every pending
            // state that is read back has a complete archive behind it.
            WriteNew(Path.Combine(folder, "before.json"), metadata);
            WriteNew(Path.Combine(folder, "target.bin"), targetBytes);
            WriteNew(Path.Combine(folder, "manifest.json"), Encode(manifest));
            State state = new State {
                World = world,
                Character = character,
                Generation = number,
                DismissedBefore = dismissedBefore,
                Stream = newStream,
                Phase = "pending",
                Transition = transition };
            WriteState(path, state);
            // Installs the target at once; a crash from here on is finished by the next Recover,
            // Read or Rotate.
            return Resume(path, state);
        }
    }

    /// <summary>
    /// Caller must already hold Lock. Returns null only when neither the metadata nor its
    /// ".previous" backup exists.
    /// </summary>
    private static State RecoverHeld(string path, long world, long character)
    {
        string metadata = MetadataPath(path);
        Guard(metadata);
        Guard(metadata + ".previous");
        // A directory in either metadata slot is refused rather than replaced.
        if (Directory.Exists(metadata) ||
            Directory.Exists(metadata + ".previous"))
        {
            throw new InvalidDataException(
                "Prophecy generation metadata is not an ordinary file; retained.");
        }
        if (!File.Exists(metadata))
        {
            // WriteState leaves ".previous" only beside an existing primary, so a backup with no
            // primary is treated as inconsistent.
            if (File.Exists(metadata + ".previous"))
            {
                throw new InvalidDataException(
                    "Prophecy generation primary is missing beside recovery evidence.");
            }
            return null;
        }
        State state = ReadState(metadata);
        if (state.World != world || state.Character != character)
        {
            throw new InvalidDataException(
                "Prophecy generation owner changed; originals retained.");
        }
        // Ready states are returned unchanged; only "pending" triggers Resume.
        if (state.Phase != "pending")
        {
            return state;
        }
        return Resume(path, state);
    }

    /// <summary>
    /// Completes a pending transition and is rerunnable: each step first checks whether it already
    /// happened, and "ready" is written only at the end.
    /// </summary>
    private static State Resume(string path, State state)
    {
        string folder = Path.Combine(path + ArchiveSuffix, state.Transition);
        Guard(folder);
        Manifest manifest = ReadManifest(Path.Combine(folder, "manifest.json"));
        // The pending state and the manifest must describe the same generation, stream, owner and
        // fence.
        if (manifest.World != state.World ||
            manifest.Character != state.Character ||
            manifest.Generation != state.Generation ||
            manifest.NewStream != state.Stream ||
            manifest.DismissedBefore != state.DismissedBefore)
        {
            throw new InvalidDataException(
                "Prophecy pending generation conflicts with its transition archive.");
        }
        string target = Path.Combine(folder, "target.bin");
        string before = Path.Combine(folder, "before.json");
        // The staged target, and before.json at its recorded digest, must be unchanged before
        // anything active is touched.
        if (!Matches(target, manifest.TargetLength, manifest.TargetDigest) ||
            !File.Exists(before) ||
            FileDigest(before, MaximumMetadata) != manifest.BeforeDigest)
        {
            throw new InvalidDataException(
                "Prophecy transition bytes changed; no active journal was replaced.");
        }
        // before.json must be the exact ready predecessor: same owner, the manifest's old stream
        // and previous generation, a lower generation and a fence no higher.
        State previous = ReadState(before);
        if (previous.Phase != "ready" || previous.World != state.World ||
            previous.Character != state.Character ||
            previous.Stream != manifest.OldStream ||
            previous.Generation != manifest.PreviousGeneration ||
            previous.Generation >= state.Generation ||
            previous.DismissedBefore > state.DismissedBefore)
        {
            throw new InvalidDataException(
                "Prophecy transition lacks its exact preceding generation.");
        }
        // Each archived source copy must still match its manifest entry.
        foreach (Source source in manifest.Sources)
        {
            if (source.Present &&
                !Matches(Path.Combine(folder, source.Name + ".bin"),
                source.Length, source.Digest))
            {
                throw new InvalidDataException(
                    "Prophecy recovery original changed; active evidence retained.");
            }
        }

        // Temporary names beside the journal: install holds the target copy and displaced receives
        // the old journal from File.Replace.
        string install = path + ".generation-install";
        string displaced = path + ".generation-before";
        Guard(path);
        Guard(install);
        Guard(displaced);
        // True when the journal already equals the target, i.e. an earlier run got past the
        // replace.
        bool complete = Matches(path, manifest.TargetLength,
            manifest.TargetDigest);
        Source primary = manifest.Sources[0];
        // Otherwise the journal must still be byte-identical to the archived primary; any third
        // content stops recovery.
        if (Directory.Exists(path) ||
            (File.Exists(path) && !complete &&
            !Matches(path, primary.Length, primary.Digest)))
        {
            throw new InvalidDataException(
                "Prophecy active journal changed during a pending transition; retained.");
        }
        // Existing sidecars must match their archived copies. Before the target is installed,
        // every archived sidecar must still be present; afterwards they may already be deleted.
        for (int index = 1; index < Family.Length; index++)
        {
            string active = path + Family[index];
            Guard(active);
            Source expected = manifest.Sources[index];
            if (Directory.Exists(active) || (File.Exists(active) &&
                (!expected.Present || !Matches(active, expected.Length,
                expected.Digest))) || (!complete && expected.Present &&
                !File.Exists(active)))
            {
                throw new InvalidDataException(
                    "Prophecy recovery sidecar changed during transition; retained.");
            }
        }
        // Leftover install or displaced files from an interrupted run are accepted only if they
        // hold the target or the original primary.
        if (Directory.Exists(install) || Directory.Exists(displaced) ||
            (File.Exists(install) && !Matches(install, manifest.TargetLength,
            manifest.TargetDigest)) || (File.Exists(displaced) &&
            !Matches(displaced, primary.Length, primary.Digest)))
        {
            throw new InvalidDataException(
                "Unknown Prophecy replacement evidence retained.");
        }

        // An existing verified install file is reused. File.Replace swaps it in and moves the old
        // journal to displaced; File.Move is used when the journal is absent.
        if (!complete)
        {
            if (!File.Exists(install)) CopyExact(target, install);
            if (File.Exists(path)) File.Replace(install, path, displaced);
            else File.Move(install, path);
            if (!Matches(path, manifest.TargetLength,
                manifest.TargetDigest))
            {
                throw new InvalidDataException(
                    "Prophecy replacement did not match its exact target.");
            }
        }
        // With the target in place, the old sidecars are removed; their copies stay in the
        // transition folder.
        for (int index = 1; index < Family.Length; index++)
        {
            string active = path + Family[index];
            if (File.Exists(active)) File.Delete(active);
        }
        if (File.Exists(displaced)) File.Delete(displaced);
        if (File.Exists(install)) File.Delete(install);
        // Written last. A crash before this reruns Resume, which then sees complete as true and
        // only repeats the cleanup.
        state.Phase = "ready";
        WriteState(path, state);
        return state;
    }

    private static State ReadState(string path)
    {
        return ParseState(ReadJson(path));
    }

    /// <summary>
    /// Validates the raw JSON before deserializing: exactly 8 properties, schema 1, nonzero owner,
    /// non-negative generation and fence, a non-empty "N" GUID stream, a known phase and a string
    /// transition.
    /// </summary>
    private static State ParseState(JObject json)
    {
        if (json.Count != 8 || json["Schema"] == null ||
            json["Schema"].Type != JTokenType.Integer ||
            (int)json["Schema"] != 1 ||
            !Integer(json, "World", out long world) || world == 0 ||
            !Integer(json, "Character", out long character) ||
            character == 0 ||
            !Integer(json, "Generation", out long generation) ||
            generation < 0 ||
            !Integer(json, "DismissedBefore", out long dismissed) ||
            dismissed < 0 || json["Stream"] == null ||
            json["Stream"].Type != JTokenType.String ||
            !Guid.TryParseExact((string)json["Stream"], "N", out Guid stream) ||
            stream == Guid.Empty ||
            json["Phase"] == null ||
            json["Phase"].Type != JTokenType.String ||
            ((string)json["Phase"] != "ready" &&
            (string)json["Phase"] != "pending") || json["Transition"] == null ||
            json["Transition"].Type != JTokenType.String)
        {
            throw new InvalidDataException(
                "Unsupported Prophecy generation metadata; retained.");
        }
        string transition = (string)json["Transition"];
        // Generation 0 must be ready with an empty transition; any later generation must carry
        // TransitionId(generation, stream), e.g. 4 with stream "abcdef012345..." needs
        // "4-abcdef012345".
        if (generation == 0 ? transition != "" ||
            (string)json["Phase"] != "ready" :
            transition != TransitionId(generation, (string)json["Stream"]))
        {
            throw new InvalidDataException(
                "Invalid Prophecy generation transition identity.");
        }
        // Deserialization runs only after every field has passed the raw checks above.
        return json.ToObject<State>(
            JsonSerializer.Create(Settings));
    }

    private static Manifest ReadManifest(string path)
    {
        JObject json = ReadJson(path);
        string[] reasons = { "legacy", "dismissal", "rebase" };
        // Requires exactly 14 properties, PreviousGeneration below Generation, TargetLength within
        // 1 to 64 MiB, two distinct valid streams, a known reason, 32-byte digests and exactly
        // three sources.
        if (json.Count != 14 || json["Schema"] == null ||
            json["Schema"].Type != JTokenType.Integer ||
            (int)json["Schema"] != 1 ||
            !Integer(json, "World", out long world) || world == 0 ||
            !Integer(json, "Character", out long character) || character == 0 ||
            !Integer(json, "Generation", out long generation) ||
            generation <= 0 ||
            !Integer(json, "PreviousGeneration", out long previous) ||
            previous < 0 || previous >= generation ||
            !Integer(json, "DismissedBefore", out long dismissed) ||
            dismissed < 0 ||
            !Integer(json, "LegacyBoundary", out long boundary) ||
            boundary < 0 ||
            !Integer(json, "TargetLength", out long length) ||
            length < 1 || length > MaximumBytes ||
            json["OldStream"] == null ||
            json["OldStream"].Type != JTokenType.String ||
            !ValidStream((string)json["OldStream"]) ||
            json["NewStream"] == null ||
            json["NewStream"].Type != JTokenType.String ||
            !ValidStream((string)json["NewStream"]) ||
            (string)json["OldStream"] == (string)json["NewStream"] ||
            json["Reason"] == null ||
            json["Reason"].Type != JTokenType.String ||
            Array.IndexOf(reasons, (string)json["Reason"]) < 0 ||
            json["TargetDigest"] == null ||
            json["TargetDigest"].Type != JTokenType.String ||
            !ValidDigest((string)json["TargetDigest"]) ||
            json["BeforeDigest"] == null ||
            json["BeforeDigest"].Type != JTokenType.String ||
            !ValidDigest((string)json["BeforeDigest"]) ||
            !(json["Sources"] is JArray sources) ||
            sources.Count != Family.Length)
        {
            throw new InvalidDataException(
                "Unsupported Prophecy transition manifest; retained.");
        }
        for (int index = 0; index < Family.Length; index++)
        {
            // Each source must carry its Names entry at its own index. A present source needs a
            // valid digest, an absent one needs Length 0 and an empty digest, and the primary must
            // be present.
            if (!(sources[index] is JObject source) || source.Count != 4 ||
                (string)source["Name"] != Names[index] ||
                source["Present"] == null ||
                source["Present"].Type != JTokenType.Boolean ||
                !Integer(source, "Length", out long sourceLength) ||
                sourceLength < 0 || sourceLength > MaximumBytes ||
                source["Digest"] == null ||
                source["Digest"].Type != JTokenType.String ||
                ((bool)source["Present"] ? !ValidDigest(
                        (string)source["Digest"]) :
                    (sourceLength != 0 || (string)source["Digest"] != "")) ||
                (index == 0 && !(bool)source["Present"]))
            {
                throw new InvalidDataException("Invalid Prophecy source archive manifest.");
            }
        }
        return json.ToObject<Manifest>(
            JsonSerializer.Create(Settings));
    }

    // Deliberately exact acceptance metadata: unknown fields retain evidence.
    private static bool Integer(JObject json, string key, out long value)
    {
        // Fails for non-integer tokens and for integer tokens too large for long, because TryParse
        // rejects their text.
        value = 0;
        return json[key] != null && json[key].Type == JTokenType.Integer &&
            long.TryParse(json[key].ToString(), NumberStyles.Integer,
                CultureInfo.InvariantCulture, out value);
    }

    private static JObject ReadJson(string path)
    {
        Guard(path);
        // Size is checked before opening, so oversized files are never parsed.
        if (!File.Exists(path) || new FileInfo(path).Length >
            MaximumMetadata)
        {
            throw new InvalidDataException(
                "Prophecy generation metadata is missing or oversized.");
        }
        using (StreamReader stream = File.OpenText(path))
        using (JsonTextReader reader = new JsonTextReader(stream))
        {
            reader.MaxDepth = 8;
            // Keeps date-like strings as plain strings so stream and transition values compare
            // exactly as written.
            reader.DateParseHandling = DateParseHandling.None;
            JObject json = JObject.Load(reader,
                new JsonLoadSettings {
                    DuplicatePropertyNameHandling =
                        DuplicatePropertyNameHandling.Error });
            // Any further token after the root object makes the document fail.
            if (reader.Read())
            {
                throw new InvalidDataException(
                    "Trailing Prophecy generation metadata; retained.");
            }
            return json;
        }
    }

    /// <summary>
    /// Serializes every public field, so the exact property counts in ParseState, ReadManifest and
    /// ReadPruneReceipt follow directly from the class shapes.
    /// </summary>
    private static byte[] Encode<T>(T value)
    {
        return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(
            value, Settings));
    }

    private static void WriteState(string path, State state)
    {
        string metadata = MetadataPath(path);
        string folder = path + ArchiveSuffix;
        Guard(metadata);
        Guard(metadata + ".previous");
        Guard(folder);
        // The staging file lives under the journal's own archive folder, so the following Replace
        // or Move stays beside the metadata.
        Directory.CreateDirectory(folder);
        string staging = Path.Combine(folder, "state-" +
            Guid.NewGuid().ToString("N") + ".staging");
        WriteNew(staging, Encode(state));
        // File.Replace keeps the old metadata as ".previous"; the first write has nothing to
        // replace and moves the staging file into place.
        if (File.Exists(metadata))
            File.Replace(staging, metadata, metadata + ".previous");
        else File.Move(staging, metadata);
    }

    private static void CopyExact(string source, string target)
    {
        Guard(source);
        Guard(target);
        // Size is checked before copying; FileMode.CreateNew makes the copy fail rather than
        // overwrite an existing target.
        if (new FileInfo(source).Length > MaximumBytes)
        {
            throw new InvalidDataException(
                "Prophecy journal exceeds its recovery bound; retained.");
        }
        using (FileStream input = new FileStream(source, FileMode.Open,
            FileAccess.Read, FileShare.Read))
        using (FileStream output = new FileStream(target, FileMode.CreateNew,
            FileAccess.Write, FileShare.None, 65536,
            FileOptions.WriteThrough))
        {
            // WriteThrough and Flush(true) push the bytes to the device before the caller computes
            // or compares digests.
            input.CopyTo(output, 1 << 16);
            output.Flush(true);
        }
    }

    /// <summary>
    /// CreateNew means an existing file, such as an earlier receipt or manifest, is never
    /// overwritten.
    /// </summary>
    private static void WriteNew(string path, byte[] bytes)
    {
        Guard(path);
        using (FileStream stream = new FileStream(path, FileMode.CreateNew,
            FileAccess.Write, FileShare.None, 4096,
            FileOptions.WriteThrough))
        {
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush(true);
        }
    }

    private static string Digest(byte[] bytes)
    {
        using (SHA256 sha = SHA256.Create())
        {
            // Base64 of a 32-byte SHA-256 hash, the only form ValidDigest accepts.
            return Convert.ToBase64String(sha.ComputeHash(bytes));
        }
    }

    private static string FileDigest(string path,
        long maximum = MaximumBytes)
    {
        Guard(path);
        // The bound differs by caller: 16 KiB for metadata documents, 64 MiB for journals and
        // targets.
        if (new FileInfo(path).Length > maximum)
        {
            throw new InvalidDataException(
                "Prophecy evidence exceeds its recovery bound; retained.");
        }
        using (FileStream input = File.OpenRead(path))
        using (SHA256 sha = SHA256.Create())
        {
            return Convert.ToBase64String(sha.ComputeHash(input));
        }
    }

    private static bool Matches(string path, long length, string digest)
    {
        Guard(path);
        // Missing files give false, and the length is compared before any hashing.
        return File.Exists(path) && new FileInfo(path).Length == length &&
            FileDigest(path, MaximumBytes) == digest;
    }

    private static bool ValidDigest(string value)
    {
        try
        {
            return value != null && Convert.FromBase64String(value).Length == 32;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    private static bool ValidStream(string value)
    {
        // Accepts only the 32-hex-digit "N" format and rejects Guid.Empty.
        return value != null && Guid.TryParseExact(value, "N", out _) &&
            new Guid(value) != Guid.Empty;
    }

    private static string TransitionId(long generation, string stream)
    {
        // The stream was validated beforehand, so it has 32 characters and Substring(0, 12) cannot
        // fail.
        return generation.ToString(CultureInfo.InvariantCulture) + "-" +
            stream.Substring(0, 12);
    }

    private static void Stream(string stream)
    {
        if (!ValidStream(stream))
            throw new InvalidDataException("Invalid Prophecy stream identity.");
    }

    private static void Identity(long world, long character)
    {
        if (world == 0 || character == 0)
            throw new InvalidDataException(
                "Prophecy generation has no exact world and character owner.");
    }

    private static FileStream Lock(string path)
    {
        Guard(path);
        // Creates the journal's directory so the lock can be opened on first use. The lock file is
        // left in place, and disposing the returned stream releases the lock.
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        string lockPath = MetadataPath(path) + ".lock";
        Guard(lockPath);
        return new FileStream(lockPath, FileMode.OpenOrCreate,
            FileAccess.ReadWrite, FileShare.None);
    }

    private static void Guard(string path)
    {
        // Every path this class opens, creates or deletes goes through
        // StoragePathGuard.RejectLinks first.
        StoragePathGuard.RejectLinks(path);
    }

    // One bounded work unit of retention. Malformed, unknown, active, or simply
    // useful evidence is preserved.
    internal static RetentionResult PruneColdArchives(
        string path, long world, long character, RetentionCursor cursor,
        int maximumDirectories = 8, int maximumFiles = 8)
    {
        // Budgets outside 1..64 are rejected for either limit.
        if (cursor == null)
            throw new ArgumentNullException(nameof(cursor));
        if (maximumDirectories < 1 || maximumDirectories > 64 ||
            maximumFiles < 1 || maximumFiles > 64)
            throw new ArgumentOutOfRangeException(nameof(maximumDirectories));
        path = Path.GetFullPath(path);
        Identity(world, character);
        RetentionResult result = new RetentionResult();
        // A finished or disposed cursor makes every later call return Complete with no work done.
        if (cursor.Complete)
        {
            result.Complete = true;
            return result;
        }
        // The cursor is bound to the first journal path it saw and refuses any other.
        if (cursor.Path != "" && cursor.Path != path)
            throw new InvalidOperationException(
                "A retention cursor belongs to one owner journal.");

        try
        {
            // A pending transition defers the whole call without touching anything; a later call
            // can retry.
            if (!TryRetentionSnapshot(path, world, character, out State ready))
            {
                result.Deferred++;
                return result;
            }
            // The first successful call pins the ready state this pass protects. Generation 0 has
            // no archives, so the pass ends at once.
            if (cursor.Initial == null)
            {
                cursor.Path = path;
                cursor.Initial = ready;
                cursor.Next = ready;
                if (ready.Generation == 0)
                {
                    cursor.Dispose();
                    result.Complete = true;
                    return result;
                }
            }
            // If the metadata went back, or changed within the same generation, the pass stops and
            // deletes nothing.
            if (!ForwardOf(ready, cursor.Initial))
            {
                result.Preserved++;
                cursor.Dispose();
                result.Complete = true;
                return result;
            }

            string folder = path + ArchiveSuffix;
            Guard(folder);
            // Discovery walks back from the pinned state through each archive's before.json,
            // spending the same directory budget as deletion. E.g. pinned 5 with predecessor 4
            // sets Previous to 4, so 5 and 4 stay and 3, 2 and 1 get receipts.
            while (!cursor.Discovered && result.Examined < maximumDirectories)
            {
                State expected = cursor.Next;
                if (expected.Generation == 0)
                {
                    cursor.Discovered = true;
                    break;
                }
                string candidate = Path.Combine(folder, expected.Transition);
                Guard(candidate);
                result.Examined++;
                // A missing archive ends the chain, for example one already pruned by an earlier
                // pass.
                if (!Directory.Exists(candidate))
                {
                    cursor.Discovered = true;
                    break;
                }
                string receiptPath = Path.Combine(candidate, PruneName);
                Guard(receiptPath);
                PruneReceipt receipt;
                if (File.Exists(receiptPath))
                {
                    // A receipt left by an earlier pass must match this archive's state and still
                    // be eligible; a receipt on the pinned or previous archive is refused.
                    receipt = ReadPruneReceipt(receiptPath);
                    if (!SameState(receipt.Ready, expected) ||
                        !Eligible(receipt, cursor))
                        throw new InvalidDataException(
                            "A current or conflicting Prophecy archive has pruning evidence; retained.");
                    VerifyReceiptFiles(candidate, receipt);
                }
                else
                {
                    receipt = InspectCommittedArchive(candidate, expected);
                    // The pinned generation's archive is always inspected first, so Previous is
                    // set before Eligible is consulted for any older archive.
                    if (expected.Generation == cursor.Initial.Generation)
                        cursor.Previous = receipt.Before.Generation;
                    if (Eligible(receipt, cursor))
                        WriteNew(receiptPath, Encode(receipt));
                }
                cursor.Next = receipt.Before;
            }
            // Discovery unfinished: return and continue from cursor.Next on the next call.
            if (!cursor.Discovered)
                return result;

            // The directory enumerator is created once and kept in the cursor, so later calls
            // continue where this one stopped.
            cursor.Entries = cursor.Entries ?? Directory.EnumerateDirectories(
                folder).GetEnumerator();
            while (result.Examined < maximumDirectories &&
                result.PrunedFiles < maximumFiles)
            {
                string directory;
                // A folder left half-deleted by an earlier call is finished before the enumerator
                // advances.
                if (cursor.Pending != "")
                {
                    directory = cursor.Pending;
                }
                else
                {
                    if (!cursor.Entries.MoveNext())
                    {
                        cursor.Dispose();
                        result.Complete = true;
                        break;
                    }
                    directory = cursor.Entries.Current;
                }
                result.Examined++;
                try
                {
                    Guard(directory);
                    if ((File.GetAttributes(directory) &
                        FileAttributes.ReparsePoint) != 0)
                        throw new IOException("Linked Prophecy archive retained.");
                    string receiptPath = Path.Combine(directory, PruneName);
                    Guard(receiptPath);
                    // Folders without a receipt, including the current and previous archives, are
                    // counted as preserved and skipped.
                    if (!File.Exists(receiptPath))
                    {
                        result.Preserved++;
                        cursor.Pending = "";
                        continue;
                    }
                    PruneReceipt receipt = ReadPruneReceipt(receiptPath);
                    // The receipt must match this owner, still be eligible under this cursor, and
                    // name the folder it sits in.
                    if (receipt.World != world ||
                        receipt.Character != character ||
                        !Eligible(receipt, cursor) ||
                        Path.GetFileName(directory) != receipt.Transition)
                        throw new InvalidDataException(
                            "Unknown or useful Prophecy pruning evidence retained.");
                    VerifyReceiptFiles(directory, receipt);

                    // A directory is not a metadata lock. Revalidate immediately
                    // before deleting a payload and abandon the receipt on change.
                    if (!TryRetentionSnapshot(path, world, character, out State current))
                    {
                        result.Deferred++;
                        cursor.Pending = directory;
                        break;
                    }
                    if (!ForwardOf(current, cursor.Initial))
                    {
                        result.Preserved++;
                        cursor.Dispose();
                        result.Complete = true;
                        break;
                    }
                    // Deletes only files listed in the receipt that still exist, stopping at the
                    // file budget.
                    foreach (RetentionFile file in receipt.Files)
                    {
                        string target = Path.Combine(directory, file.Name);
                        Guard(target);
                        if (File.Exists(target))
                        {
                            if (result.PrunedFiles >= maximumFiles) break;
                            File.Delete(target);
                            result.PrunedFiles++;
                        }
                    }
                    bool anyRemain = false;
                    foreach (RetentionFile file in receipt.Files)
                        if (File.Exists(Path.Combine(directory, file.Name)))
                        {
                            anyRemain = true;
                            break;
                        }
                    // Files left over or the budget used up: the folder stays pending and resumes
                    // on the next call.
                    if (anyRemain || result.PrunedFiles >= maximumFiles)
                    {
                        cursor.Pending = directory;
                        break;
                    }
                    // Contents are checked once more so that nothing unlisted appeared. The
                    // receipt goes last, and the non-recursive Directory.Delete fails if anything
                    // else remains.
                    VerifyReceiptFiles(directory, receipt);
                    Guard(receiptPath);
                    File.Delete(receiptPath);
                    result.PrunedFiles++;
                    Guard(directory);
                    Directory.Delete(directory, false);
                    result.PrunedArchives++;
                    cursor.Pending = "";
                }
                catch (Exception exception) when (
                    RetentionFailure(exception))
                {
                    result.Preserved++;
                    cursor.Pending = "";
                }
            }
        }
        catch (Exception exception) when (RetentionFailure(exception))
        {
            result.Preserved++;
            cursor.Dispose();
            result.Complete = true;
        }
        return result;
    }

    /// <summary>
    /// An archive can be pruned only after Previous is known, when it is older than the pinned
    /// generation and is not the predecessor's archive.
    /// </summary>
    private static bool Eligible(PruneReceipt receipt, RetentionCursor cursor)
    {
        return cursor.Initial != null && cursor.Previous >= 0 &&
            receipt.Generation < cursor.Initial.Generation &&
            !(receipt.Generation == cursor.Previous);
    }

    /// <summary>
    /// A later generation is always forward; the same generation counts only as the identical ready
    /// state. E.g. pinned 5: 6 passes, but 5 with a different fence fails.
    /// </summary>
    private static bool ForwardOf(State state, State initial)
    {
        return state.Generation > initial.Generation ||
            (state.Generation == initial.Generation &&
            SameState(state, initial));
    }

    /// <summary>
    /// Both sides must be "ready"; a pending state never equals anything.
    /// </summary>
    private static bool SameState(State left, State right)
    {
        return left.World == right.World && left.Character == right.Character &&
            left.Generation == right.Generation &&
            left.Stream == right.Stream && left.Transition == right.Transition &&
            left.DismissedBefore == right.DismissedBefore &&
            left.Phase == "ready" && right.Phase == "ready";
    }

    /// <summary>
    /// Reads the metadata without taking the lock file, with wide sharing. Returns false for
    /// "pending" and throws when the metadata is missing, malformed or owned by someone else; those
    /// exceptions are caught by the callers' RetentionFailure filters.
    /// </summary>
    private static bool TryRetentionSnapshot(string path, long world,
        long character, out State state)
    {
        state = new State();
        string metadata = MetadataPath(path);
        Guard(metadata);
        using (FileStream input = new FileStream(metadata, FileMode.Open,
            FileAccess.Read, FileShare.Read | FileShare.Write |
            FileShare.Delete))
        {
            if (input.Length > MaximumMetadata)
                throw new InvalidDataException("Oversized Prophecy authority retained.");
            using (StreamReader stream = new StreamReader(input, Encoding.UTF8,
                true))
            using (JsonTextReader reader = new JsonTextReader(stream))
            {
                reader.MaxDepth = 8;
                reader.DateParseHandling = DateParseHandling.None;
                JObject json = JObject.Load(reader,
                    new JsonLoadSettings {
                        DuplicatePropertyNameHandling =
                            DuplicatePropertyNameHandling.Error });
                if (reader.Read())
                    throw new InvalidDataException("Trailing Prophecy authority retained.");
                state = ParseState(json);
                if (state.World != world || state.Character != character)
                    throw new InvalidDataException(
                        "Prophecy retention owner changed.");
                return state.Phase == "ready";
            }
        }
    }

    /// <summary>
    /// Builds a receipt for one archive only after proving it is the committed transition into the
    /// given ready state, with the exact predecessor that before.json and the manifest recorded.
    /// </summary>
    private static PruneReceipt InspectCommittedArchive(
        string folder, State ready)
    {
        Guard(folder);
        string manifestPath = Path.Combine(folder, "manifest.json");
        Manifest manifest = ReadManifest(manifestPath);
        if (manifest.World != ready.World ||
            manifest.Character != ready.Character ||
            manifest.Generation != ready.Generation ||
            manifest.NewStream != ready.Stream ||
            manifest.DismissedBefore != ready.DismissedBefore ||
            Path.GetFileName(folder) != ready.Transition)
            throw new InvalidDataException(
                "Uncommitted Prophecy archive retained.");
        string beforePath = Path.Combine(folder, "before.json");
        State before = ReadState(beforePath);
        if (before.Phase != "ready" || before.World != ready.World ||
            before.Character != ready.Character ||
            before.Generation != manifest.PreviousGeneration ||
            before.Stream != manifest.OldStream ||
            before.DismissedBefore > ready.DismissedBefore ||
            FileDigest(beforePath, MaximumMetadata) != manifest.BeforeDigest)
            throw new InvalidDataException(
                "Prophecy archive has no exact committed predecessor; retained.");

        // The primary is always present, so the list holds 4 to 6 files, matching the count
        // ReadPruneReceipt accepts.
        List<RetentionFile> files = new List<RetentionFile>();
        foreach (Source source in manifest.Sources)
            if (source.Present)
                files.Add(new RetentionFile {
                    Name = source.Name + ".bin", Length = source.Length,
                    Digest = source.Digest });
        files.Add(new RetentionFile { Name = "before.json",
            Length = new FileInfo(beforePath).Length,
            Digest = manifest.BeforeDigest });
        files.Add(new RetentionFile { Name = "target.bin",
            Length = manifest.TargetLength, Digest = manifest.TargetDigest });
        files.Add(new RetentionFile { Name = "manifest.json",
            Length = new FileInfo(manifestPath).Length,
            Digest = FileDigest(manifestPath, MaximumMetadata) });
        PruneReceipt receipt = new PruneReceipt {
            World = ready.World, Character = ready.Character,
            Generation = ready.Generation, Transition = ready.Transition,
            Ready = ready, Before = before, Files = files.ToArray() };
        // Before any receipt exists, every listed file must be present and unchanged, and no other
        // entry, not even a receipt, may exist.
        VerifyReceiptFiles(folder, receipt, false);
        return receipt;
    }

    private static PruneReceipt ReadPruneReceipt(string path)
    {
        JObject json = ReadJson(path);
        // A receipt has exactly 8 properties and 4 to 6 file entries; the nested Ready and Before
        // states each go through ParseState.
        if (json.Count != 8 || json["Schema"] == null ||
            json["Schema"].Type != JTokenType.Integer ||
            (int)json["Schema"] != 1 ||
            !Integer(json, "World", out long world) || world == 0 ||
            !Integer(json, "Character", out long character) || character == 0 ||
            !Integer(json, "Generation", out long generation) || generation <= 0 ||
            json["Transition"] == null ||
            json["Transition"].Type != JTokenType.String ||
            !(json["Ready"] is JObject readyJson) ||
            !(json["Before"] is JObject beforeJson) ||
            !(json["Files"] is JArray files) || files.Count < 4 ||
            files.Count > 6)
            throw new InvalidDataException(
                "Unsupported Prophecy pruning receipt retained.");
        State ready = ParseState(readyJson);
        State before = ParseState(beforeJson);
        // Ready must be the archive's own ready state, and Before a strictly older ready state
        // with a fence no higher.
        if (ready.World != world || ready.Character != character ||
            ready.Generation != generation || ready.Phase != "ready" ||
            (string)json["Transition"] != ready.Transition ||
            before.World != world || before.Character != character ||
            before.Phase != "ready" || before.Generation >= generation ||
            before.DismissedBefore > ready.DismissedBefore)
            throw new InvalidDataException(
                "Invalid Prophecy pruning owner or committed state; retained.");

        HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (JToken item in files)
        {
            // Each entry needs a known, unique name, a length within bounds (16 KiB for the two
            // JSON files), and a valid digest.
            if (!(item is JObject entry) || entry.Count != 3 ||
                entry["Name"] == null || entry["Name"].Type != JTokenType.String ||
                !AllowedPruneName((string)entry["Name"]) ||
                !seen.Add((string)entry["Name"]) ||
                !Integer(entry, "Length", out long length) || length < 0 ||
                length > MaximumBytes || entry["Digest"] == null ||
                entry["Digest"].Type != JTokenType.String ||
                !ValidDigest((string)entry["Digest"]) ||
                ((string)entry["Name"] == "before.json" ||
                (string)entry["Name"] == "manifest.json") &&
                length > MaximumMetadata)
                throw new InvalidDataException(
                    "Unknown Prophecy pruning file retained.");
        }
        // Receipts lacking any of the four files every transition writes are rejected.
        string[] required = { "primary.bin", "before.json",
            "target.bin", "manifest.json" };
        foreach (string name in required)
            if (!seen.Contains(name))
                throw new InvalidDataException(
                    "Incomplete Prophecy pruning receipt retained.");
        return json.ToObject<PruneReceipt>(
            JsonSerializer.Create(Settings));
    }

    // Receiptless inspection is advisory, but an unknown regular child still blocks.
    private static void VerifyReceiptFiles(string folder,
        PruneReceipt receipt, bool receiptExists = true)
    {
        Guard(folder);
        // Any subdirectory, reparse point or unlisted file blocks pruning; the receipt file itself
        // is allowed only when receiptExists is true.
        foreach (string child in Directory.EnumerateFileSystemEntries(folder))
        {
            Guard(child);
            FileAttributes attributes = File.GetAttributes(child);
            string name = Path.GetFileName(child);
            if ((attributes & (FileAttributes.Directory |
                FileAttributes.ReparsePoint)) != 0 ||
                ((!receiptExists || name != PruneName) &&
                Array.FindIndex(receipt.Files, value =>
                    value.Name == name) < 0))
                throw new InvalidDataException(
                    "Unknown Prophecy archive content retained.");
        }
        foreach (RetentionFile file in receipt.Files)
        {
            string target = Path.Combine(folder, file.Name);
            Guard(target);
            // Once a receipt exists, already-deleted files are skipped so that an interrupted
            // deletion can resume; every file that remains must still match.
            if (receiptExists && !File.Exists(target))
                continue;
            if (!Matches(target, file.Length, file.Digest))
                throw new InvalidDataException(
                    "Changed Prophecy archive bytes retained.");
        }
    }

    private static bool AllowedPruneName(string name)
    {
        return name != null && Array.IndexOf(PrunableNames, name) >= 0;
    }

    /// <summary>
    /// Only these exception types become "preserved" outcomes; anything else propagates to the
    /// caller.
    /// </summary>
    private static bool RetentionFailure(Exception error)
    {
        return error is IOException || error is InvalidDataException ||
            error is UnauthorizedAccessException || error is JsonException ||
            error is System.Security.SecurityException;
    }

    /// <summary>
    /// Carries pruning progress between calls. The caller reuses one instance until Complete is
    /// true, and Dispose releases the directory enumerator and marks it complete.
    /// </summary>
    internal sealed class RetentionCursor : IDisposable
    {
        public bool Complete { get; internal set; }
        public void Dispose()
        {
            Entries?.Dispose();
            Entries = null;
            Complete = true;
        }
        /// <summary>
        /// Empty until the first successful snapshot binds it to one journal.
        /// </summary>
        internal string Path = "";
        internal State Initial;
        /// <summary>
        /// Stays -1 until the pinned archive has been inspected; Eligible refuses every archive
        /// while it is negative.
        /// </summary>
        internal long Previous = -1;
        /// <summary>
        /// Next archive to inspect during discovery, moved back one predecessor per step.
        /// </summary>
        internal State Next;
        /// <summary>
        /// Folder whose deletion was interrupted by a budget or a deferral; empty when none is
        /// pending.
        /// </summary>
        internal string Pending = "";
        internal bool Discovered;
        internal IEnumerator<string> Entries;
    }

    /// <summary>
    /// Per-call counts. Examined covers both the discovery and deletion phases, and PrunedFiles
    /// includes deleted receipts.
    /// </summary>
    internal sealed class RetentionResult
    {
        public int Examined;
        public int PrunedArchives;
        public int PrunedFiles;
        public int Preserved;
        public int Deferred;
        public bool Complete;
    }

    private sealed class RetentionFile
    {
        public string Name = "", Digest = "";
        public long Length;
    }

    /// <summary>
    /// Serialized as prune.v1.json with exactly the 8 properties ReadPruneReceipt requires.
    /// </summary>
    private sealed class PruneReceipt
    {
        public long World, Character, Generation;
        public int Schema = 1;
        public string Transition = "";
        public State Ready = new State();
        public State Before = new State();
        public RetentionFile[] Files = Array.Empty<RetentionFile>();
    }
}
}
