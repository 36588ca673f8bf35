/*
 * Guards each character's bank and commerce intent files with a small JSON generation record that
 * stores, per intent, whether the file exists and the SHA-256 of its bytes. BeforeWrite refuses
 * while Problem reports a blocker, then records the digest of the bytes about to be written.
 * Problem compares the disk against that record, against the migration list built by Initialize
 * and against the native dismissal checkpoint. PassiveBlocked caches Problem per root under a
 * file-attribute stamp, and Write clears that cache. Dismissal runs in order: RetireForDismissal
 * writes a retiring record with empty slots, then FinalizeDismissal returns it to ready once no
 * intent source remains.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Beyond.Plugin.Integration;

internal static class CharacterIntentRecovery
{
    /// <summary>
    /// Write also creates ".tmp" and ".bak" siblings of this record, which GenerationFile
    /// recognizes.
    /// </summary>
    internal const string FileName = "intent-generations.v1.json";
    /// <summary>
    /// Bound on the serialized record, checked both when reading and when writing.
    /// </summary>
    private const int MaximumBytes = 8192;
    private static readonly string[] Intents = { "bank-intent.json", "commerce-intent.json" };
    /// <summary>
    /// Type names and metadata are ignored and nesting is capped at 8, for both serializing and
    /// binding State.
    /// </summary>
    private static readonly JsonSerializerSettings Settings = new() { TypeNameHandling = TypeNameHandling.None, MetadataPropertyHandling = MetadataPropertyHandling.Ignore, MaxDepth = 8 };
    /// <summary>
    /// Maps a full character root to the intent names found in migration keys; with no record, an
    /// absent intent listed here counts as lost evidence.
    /// </summary>
    private static readonly Dictionary<string, HashSet<string>> Required = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Problem's result for one root, with the dismissal checkpoint and file stamp it was computed
    /// under.
    /// </summary>
    private sealed class PassiveCheck { internal long Fence; internal string Stamp = ""; internal string Problem = ""; }
    private static readonly Dictionary<string, PassiveCheck> Passive = new(StringComparer.OrdinalIgnoreCase);
    internal static bool CharacterIntentKey(string key)
    {
        // Example: "data/characters/42/bank-intent.json" passes; "042" or "+42" fails because the
        // id must print back to the same text, and id 0 fails.
        string[] parts = key.Split('/');
        return parts.Length == 4 && parts[0] == "data" && parts[1] == "characters" && long.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out long id) && id != 0 && parts[2] == id.ToString(CultureInfo.InvariantCulture) && Intents.Contains(parts[3], StringComparer.Ordinal);
    }

    internal static void Initialize(string profileRoot, IEnumerable<string> migrationKeys)
    {
        // The trailing separator keeps the prefix match below from catching a sibling folder such
        // as "characters2".
        string characters = Path.Combine(Path.GetFullPath(profileRoot), "data", "characters") + Path.DirectorySeparatorChar;
        // Only this profile's entries are dropped, so a second Initialize replaces its migration
        // set rather than adding to it.
        foreach (string owner in Required.Keys.Where(path => path.StartsWith(characters, StringComparison.OrdinalIgnoreCase)).ToArray()) Required.Remove(owner);
        foreach (string owner in Passive.Keys.Where(path => path.StartsWith(characters, StringComparison.OrdinalIgnoreCase)).ToArray()) Passive.Remove(owner);
        foreach (string key in migrationKeys.Where(CharacterIntentKey))
        {
            string[] parts = key.Split('/');
            // Example: profile "/p" with key "data/characters/42/bank-intent.json" gives root
            // "/p/data/characters/42" holding "bank-intent.json".
            string root = Path.Combine(characters, parts[2]);
            if (!Required.TryGetValue(root, out HashSet<string> intents)) Required.Add(root, intents = new HashSet<string>(StringComparer.Ordinal));
            intents.Add(parts[3]);
        }
    }

    internal static bool GenerationFile(string relative) => relative == FileName || relative == FileName + ".bak" || relative == FileName + ".tmp";

    private static string PathFor(string root) => Path.Combine(root, FileName);

    /// <summary>
    /// Example: "/p/data/characters/42/" trims to "42" and gives 42; a non-numeric folder or 0
    /// throws.
    /// </summary>
    private static long Owner(string root)
    {
        if (!long.TryParse(Path.GetFileName(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)), NumberStyles.Integer, CultureInfo.InvariantCulture, out long character) || character == 0)
            throw new InvalidDataException("Beyond intent evidence has no exact character owner.");
        return character;
    }

    private sealed class Slot
    {
        public bool present;
        public string digest = "";
    }

    /// <summary>
    /// The seven fields are the JSON property names that Read counts, so renaming one breaks
    /// existing records.
    /// </summary>
    private sealed class State
    {
        public int schema = 1;
        public long character;
        public string generation = "";
        /// <summary>
        /// Either "ready" or "retiring"; Problem blocks while it is "retiring".
        /// </summary>
        public string phase = "ready";
        /// <summary>
        /// Zero means no dismissal yet, and Read then requires epoch to be "".
        /// </summary>
        public long dismissedBefore;
        public string epoch = "";
        public Dictionary<string, Slot> slots = new(StringComparer.Ordinal);
    }

    private static string Digest(byte[] bytes)
    {
        using System.Security.Cryptography.SHA256 hash = System.Security.Cryptography.SHA256.Create();
        // The Base64 text decodes to 32 bytes, which ValidDigest checks.
        return Convert.ToBase64String(hash.ComputeHash(bytes));
    }

    /// <summary>
    /// The 16 KiB default matches BeforeWrite's limit; RetireForDismissal passes 32 MiB.
    /// </summary>
    private static string FileDigest(string path, int bound = 16 * 1024)
    {
        Guard(path);
        if (new FileInfo(path).Length > bound) throw new InvalidDataException("Beyond intent evidence exceeds its bound; original retained.");
        return Digest(File.ReadAllBytes(path));
    }

    private static void Guard(string path) => StoragePathGuard.RejectLinks(path);

    private static State Read(string root)
    {
        string path = PathFor(root);
        Guard(path);
        // Any leftover directory or temp is treated as an interrupted write and throws rather than
        // reading as a fresh state.
        if (Directory.Exists(path) || File.Exists(path + ".tmp") || Directory.Exists(path + ".tmp") || Directory.Exists(path + ".bak")) throw new InvalidDataException("Interrupted Beyond intent generation is retained.");
        // Null only when neither the primary nor ".bak" exists; a ".bak" without its primary
        // throws.
        if (!File.Exists(path)) return File.Exists(path + ".bak") ? throw new InvalidDataException("Beyond intent generation primary is missing; original retained.") : null;
        if (new FileInfo(path).Length > MaximumBytes) throw new InvalidDataException("Beyond intent generation is oversized; original retained.");
        using StreamReader reader = File.OpenText(path);
        using JsonTextReader json = new(reader) { MaxDepth = 8, DateParseHandling = DateParseHandling.None };
        // Duplicate property names throw instead of letting the last one win.
        JObject parsed = JObject.Load(json, new JsonLoadSettings { DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error });
        // json.Read() returning true means content follows the object; a count of 7 requires
        // exactly State's fields.
        if (json.Read() || parsed.Count != 7 ||
            parsed["schema"]?.Type != JTokenType.Integer || (int?)parsed["schema"] != 1 ||
            parsed["character"]?.Type != JTokenType.Integer || (long)parsed["character"] != Owner(root) ||
            parsed["dismissedBefore"]?.Type != JTokenType.Integer || (long)parsed["dismissedBefore"] < 0L ||
            !Guid.TryParseExact((string)parsed["generation"], "N", out Guid generation) || generation == Guid.Empty) throw new InvalidDataException("Unsupported Beyond intent generation; originals retained.");
        string phase = (string)parsed["phase"];
        if (phase != "ready" && phase != "retiring" ||
            parsed["epoch"]?.Type != JTokenType.String ||
            ((long)parsed["dismissedBefore"] == 0 ? ((string)parsed["epoch"] != "") : (!Guid.TryParseExact((string)parsed["epoch"], "N", out Guid epoch) || epoch == Guid.Empty)) ||
            !(parsed["slots"] is JObject slots) || slots.Count != Intents.Length) throw new InvalidDataException("Unsupported Beyond intent generation; originals retained.");
        foreach (string intent in Intents)
        {
            // Each slot has only present and digest: a present file needs a 32-byte digest, an
            // absent one needs "".
            if (!(slots[intent] is JObject slot) || slot.Count != 2 ||
                slot["present"]?.Type != JTokenType.Boolean || slot["digest"]?.Type != JTokenType.String ||
                ((bool)slot["present"] ? !ValidDigest((string)slot["digest"]) : (string)slot["digest"] != "")) throw new InvalidDataException("Invalid Beyond intent generation slot; originals retained.");
        }
        // Binding to State happens only after every check above has passed.
        return parsed.ToObject<State>(JsonSerializer.Create(Settings));
    }

    private static bool ValidDigest(string value)
    {
        try { return Convert.FromBase64String(value).Length == 32; }
        catch (FormatException) { return false; }
    }

    internal static long DismissalFloor(string characterRoot)
    {
        // Gives 0 both when no record exists and when it cannot be read for any listed reason.
        try { return Read(Path.GetFullPath(characterRoot))?.dismissedBefore ?? 0L; }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or InvalidDataException or ArgumentException or FormatException or InvalidCastException or OverflowException) { return 0L; }
    }

    /// <summary>
    /// Returns "" when writes may proceed, otherwise a message naming the blocker.
    /// </summary>
    internal static string Problem(string characterRoot, long nativeDismissedBefore)
    {
        string root = Path.GetFullPath(characterRoot);
        try
        {
            State state = Read(root);
            if (state != null)
            {
                // Example: a record with dismissedBefore 10 and a native checkpoint of 9 blocks
                // until the native side reaches 10.
                if (state.phase != "ready" || nativeDismissedBefore < state.dismissedBefore)
                    return "Beyond transaction retirement is waiting for its native dismissal checkpoint.";
            }
            foreach (string intent in Intents)
            {
                string path = Path.Combine(root, intent);
                Guard(path);
                if (Directory.Exists(path) || File.Exists(path + ".tmp") || Directory.Exists(path + ".tmp") || Directory.Exists(path + ".bak")) return "Beyond transaction evidence is interrupted; originals are retained.";
                bool present = File.Exists(path);
                if (state != null)
                {
                    Slot slot = state.slots[intent];
                    // Passes only when presence matches, a present file's digest matches, and an
                    // absent file has no ".bak".
                    if (present == slot.present && (!present || FileDigest(path) == slot.digest) && (present || !File.Exists(path + ".bak"))) continue;
                    return "Beyond transaction evidence is missing or changed; use Settings to dismiss abandoned transactions.";
                }
                // With no record, a present file is accepted as is; an absent one blocks only when
                // its ".bak" remains or migration said it existed.
                if (!present)
                {
                    if (File.Exists(path + ".bak") || (Required.TryGetValue(root, out HashSet<string> intents) && intents.Contains(intent)))
                        return "Migrated Beyond transaction evidence is missing; use Settings to dismiss abandoned transactions.";
                }
            }
            return "";
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or InvalidDataException or ArgumentException or FormatException or InvalidCastException or OverflowException)
        { return "Beyond transaction recovery is blocked; originals are retained. " + exception.GetBaseException().Message; }
    }

    internal static bool Blocked(string characterRoot, long nativeDismissedBefore) => Problem(characterRoot, nativeDismissedBefore).Length != 0;

    internal static bool PassiveBlocked(string characterRoot, long nativeDismissedBefore)
    {
        string root = Path.GetFullPath(characterRoot);
        try
        {
            StringBuilder stamp = new StringBuilder();
            // Stamps nine paths: both intents and the record, each in plain, ".bak" and ".tmp"
            // form.
            foreach (string name in Intents.Concat(new[] { FileName }))
                foreach (string suffix in new[] { "", ".bak", ".tmp" })
                {
                    FileInfo info = new FileInfo(Path.Combine(root, name + suffix));
                    try
                    {
                        FileAttributes attributes = info.Attributes;
                        // Length is read only for non-directories, since a directory has no file
                        // length.
                        stamp.Append((int)attributes).Append('/').Append((attributes & FileAttributes.Directory) == 0 ? info.Length : 0L).Append('/').Append(info.LastWriteTimeUtc.Ticks).Append(';');
                    }
                    catch (FileNotFoundException) { stamp.Append("missing;"); }
                    catch (DirectoryNotFoundException) { stamp.Append("missing;"); }
                }
            string key = stamp.ToString();
            // A hit needs the same checkpoint and an identical stamp; any change in attributes,
            // size or write time recomputes.
            if (Passive.TryGetValue(root, out PassiveCheck cached) && cached.Fence == nativeDismissedBefore && cached.Stamp == key) return cached.Problem.Length != 0;
            string problem = Problem(root, nativeDismissedBefore);
            Passive[root] = new PassiveCheck { Fence = nativeDismissedBefore, Stamp = key, Problem = problem };
            return problem.Length != 0;
        }
        catch (Exception) { return true; }
    }

    /// <summary>
    /// Uses the full path, matching the keys PassiveBlocked stores.
    /// </summary>
    private static void Invalidate(string root) => Passive.Remove(Path.GetFullPath(root));

    internal static void BeforeWrite(string characterRoot, string name, byte[] bytes, long nativeDismissedBefore)
    {
        // The 16 KiB limit matches FileDigest's default bound, so the written file can later be
        // digested.
        if (!Intents.Contains(name, StringComparer.Ordinal) || bytes == null || bytes.Length > 16 * 1024) throw new InvalidDataException("Unsupported Beyond intent generation target.");
        string blocker = Problem(characterRoot, nativeDismissedBefore); if (blocker.Length != 0) throw new InvalidOperationException(blocker);
        // With no record, Fresh first snapshots the current files so the other intent's slot still
        // matches the disk.
        State state = Read(characterRoot) ?? Fresh(characterRoot);
        state.generation = Guid.NewGuid().ToString("N");
        // The record now describes the incoming bytes, so Problem reports changed evidence until
        // the file on disk holds exactly these bytes.
        state.slots[name] = new Slot { present = true, digest = Digest(bytes) };
        Write(characterRoot, state);
    }

    private static State Fresh(string root)
    {
        // Phase "ready", dismissedBefore 0 and epoch "" come from State's defaults.
        State state = new() { character = Owner(root), generation = Guid.NewGuid().ToString("N") };
        foreach (string intent in Intents)
        {
            string path = Path.Combine(root, intent);
            bool present = File.Exists(path);
            state.slots.Add(intent, new Slot { present = present, digest = present ? FileDigest(path) : "" });
        }
        return state;
    }

    private static void Write(string root, State state)
    {
        // The cache is cleared first, so even a failed write forces a recheck.
        Invalidate(root);
        string path = PathFor(root), temp = path + ".tmp";
        Guard(path); Guard(temp); Guard(path + ".bak");
        // A leftover temp from an earlier stopped write is kept and reported rather than
        // overwritten.
        if (File.Exists(temp) || Directory.Exists(temp)) throw new IOException("Interrupted intent generation retained; explicit dismissal is available.");
        byte[] bytes = System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(state, Formatting.None, Settings));
        if (bytes.Length > MaximumBytes) throw new InvalidDataException("Beyond intent generation exceeds its bound.");
        Directory.CreateDirectory(root);
        // CreateNew fails if the temp appears meanwhile; Flush(true) pushes the bytes to disk
        // before the swap.
        using (FileStream output = new(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { output.Write(bytes, 0, bytes.Length); output.Flush(true); }
        // Replace keeps the previous record as ".bak"; the first write is a plain rename.
        if (File.Exists(path)) File.Replace(temp, path, path + ".bak"); else File.Move(temp, path);
    }

    internal static bool MatchesDismissal(string root, string generation, long dismissedBefore, string epoch)
    {
        try
        {
            State state = Read(root);
            // True only for the shape RetireForDismissal writes: these dismissal values with every
            // slot absent and digest empty. Errors give false.
            return state != null && state.generation == generation && state.dismissedBefore == dismissedBefore &&
                   state.epoch == epoch && state.slots.Values.All(slot => !slot.present && slot.digest == "");
        }
        catch (Exception) { return false; }
    }

    internal static void RetireForDismissal(string root, string generation, long dismissedBefore, string epoch, IReadOnlyDictionary<string, string> originals)
    {
        if (!Guid.TryParseExact(generation, "N", out Guid parsed) || parsed == Guid.Empty || dismissedBefore <= 0 ||
            !Guid.TryParseExact(epoch, "N", out Guid epochParsed) || epochParsed == Guid.Empty) throw new InvalidDataException("Invalid Beyond intent dismissal generation.");
        // Repeating a retirement that is already complete does nothing.
        if (MatchesDismissal(root, generation, dismissedBefore, epoch)) return;
        foreach (string name in new[] { FileName, FileName + ".bak", FileName + ".tmp" })
        {
            string path = Path.Combine(root, name);
            Guard(path);
            bool present = File.Exists(path);
            // originals maps file names to digests; each of the three record files must exist
            // exactly when it has a key and must match that digest.
            if (Directory.Exists(path) || present != originals.ContainsKey(name) || (present && FileDigest(path, 32 * 1024 * 1024) != originals[name]))
                throw new IOException("Beyond intent generation changed after dismissal preparation; originals retained.");
        }
        // Deleted because Write refuses an existing temp; its digest was already checked against
        // originals above.
        string temp = PathFor(root) + ".tmp"; if (File.Exists(temp)) File.Delete(temp);
        // Both slots are absent, so Problem blocks writes until FinalizeDismissal runs.
        State state = new() { character = Owner(root), generation = generation, phase = "retiring", dismissedBefore = dismissedBefore, epoch = epoch };
        foreach (string intent in Intents) state.slots.Add(intent, new Slot());
        Write(root, state);
    }

    internal static void FinalizeDismissal(string root, string generation, long dismissedBefore, string epoch)
    {
        // Returns silently unless this dismissal's record is in place.
        if (!MatchesDismissal(root, generation, dismissedBefore, epoch)) return;
        State state = Read(root);
        // Already finalized.
        if (state.phase == "ready") return;
        foreach (string name in Intents)
        {
            // Any plain, ".bak" or ".tmp" intent file or directory left behind keeps retirement in
            // place.
            if (new[] { "", ".bak", ".tmp" }.Any(suffix => File.Exists(Path.Combine(root, name + suffix)) || Directory.Exists(Path.Combine(root, name + suffix))))
                throw new IOException("Beyond dismissed intent sources are still present; retirement remains blocked.");
        }
        // Generation, checkpoint and epoch are kept, so MatchesDismissal still matches and Problem
        // now waits only on the native checkpoint.
        state.phase = "ready";
        Write(root, state);
    }
}
