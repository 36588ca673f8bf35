/*
 * Moves legacy Beyond files out of a BepInEx installation into a per-installation store under a
 * local application data base, and afterwards reports per-character dismissal fences. Migrate
 * resolves the store through Location, inventories the legacy files, and records each file's key,
 * length and SHA-256 in a JSON receipt that is written before any copy. Each file is copied twice,
 * to its target and under migration-originals, verified, and only then deleted from its source,
 * after which the receipt is marked complete. A later call that finds a complete receipt only
 * checks the store, fills the static RequiredFences map read by RequiredDismissalFence, and
 * initializes CharacterIntentRecovery. A receipt that is still incomplete makes the call resume
 * the copy and delete steps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
namespace Beyond.Plugin.Integration;
internal static class ProfileDataStore
{
    /// <summary>
    /// Path text is compared case-insensitively when the separator is a backslash (Windows) and
    /// exactly otherwise; Within and Validate depend on this.
    /// </summary>
    static readonly StringComparison PathComparison = Path.DirectorySeparatorChar == '\\' ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
    /// <summary>
    /// Receipts are read without type names or metadata properties and with a nesting limit of 16,
    /// so the JSON can only fill the plain Receipt and Entry fields.
    /// </summary>
    static readonly JsonSerializerSettings Json = new() { TypeNameHandling = TypeNameHandling.None, MetadataPropertyHandling = MetadataPropertyHandling.Ignore, MaxDepth = 16 };
    /// <summary>
    /// Maps a canonical store root to character id and fence value; Migrate clears a root's entry
    /// first and refills it only on the completed-receipt path. MaxFiles bounds the receipt entry
    /// count, the inventory size and the directories scanned by Collect.
    /// </summary>
    static readonly Dictionary<string, Dictionary<long, long>> RequiredFences = new(Path.DirectorySeparatorChar == '\\' ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal); const int MaxFiles = 8192;
    /// <summary>
    /// Returns 0 when the store has no fence map (migration not yet confirmed complete in this
    /// process) or when the character has no recorded fence.
    /// </summary>
    internal static long RequiredDismissalFence(string store, long character) { return RequiredFences.TryGetValue(Canonical(store), out Dictionary<long, long>? f) && f.TryGetValue(character, out long own) ? own : 0; }
    /// <summary>
    /// When dedicated is true, the protected directory is the BepInEx root itself; otherwise it is
    /// that root's parent, the exported profile. The store must not lie inside the protected
    /// directory, and the protected directory must not lie inside the store.
    /// </summary>
    public static string Location(string localData, string bepinexRoot, bool dedicated = false)
    {
        string profile = UncheckedLocation(localData, bepinexRoot), root = Canonical(bepinexRoot);
        string owningRoot = dedicated ? root : Directory.GetParent(root)?.FullName ?? throw new IOException("Cannot identify Beyond profile root.");
        if (Within(profile, owningRoot) || Within(owningRoot, profile)) throw new IOException("Beyond local data must be outside the " + (dedicated ? "BepInEx installation" : "exported profile") + ". Data: " + profile + "; protected directory: " + owningRoot + ". Set BEYOND_LOCAL_DATA to a persistent external base if required; preserve existing stores.");
        return profile;
    }
    internal static string UncheckedLocation(string localData, string bepinexRoot)
    {
        // Only an absolute base is accepted, so the store never resolves relative to the current
        // directory.
        if (string.IsNullOrWhiteSpace(localData) || !Path.IsPathFullyQualified(localData)) throw new IOException("Beyond local application data path is unavailable; refusing a profile-relative fallback. Set BEYOND_LOCAL_DATA to an absolute persistent external base.");
        // On Windows the root is upper-cased before hashing, so two spellings of the same root
        // that differ only in case give the same store id.
        string root = Canonical(bepinexRoot), key = Path.DirectorySeparatorChar == '\\' ? root.ToUpperInvariant() : root;
        // The id is 64 lowercase hex characters of the SHA-256 of the UTF-8 root text, one folder
        // per BepInEx root.
        using var sha = System.Security.Cryptography.SHA256.Create(); string id = BitConverter.ToString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(key))).Replace("-", "").ToLowerInvariant();
        return Canonical(Path.Combine(localData, "Beyond", "Valheim", "profiles", id));
    }
    public static string Migrate(string localData, string bepinexRoot, string configRoot, Action<int>? retired = null, Action? beforeWrite = null, bool dedicated = false)
    {
        string bep = Canonical(bepinexRoot), config = Canonical(configRoot);
        // Config must be the BepInEx root or a folder under it; Source later resolves
        // config-backup keys against this folder.
        if (!Within(config, bep)) throw new IOException("Beyond config must belong to this BepInEx root.");
        string root = Location(localData, bep, dedicated);
        if (Within(root, config) || Within(config, root)) throw new IOException("Beyond local data overlaps its config directory; originals retained: " + root + "; config: " + config);
        // Dropping the old fences first means a call that throws leaves RequiredDismissalFence
        // returning 0 for this store rather than stale values.
        RequiredFences.Remove(root); RejectLinks(bep); RejectLinks(config); RejectLinks(root);
        // The receipt path and its .tmp and .bak siblings are checked for links before anything
        // reads or writes them.
        Dictionary<string, string> sources = Inventory(bep, config); string receiptPath = Path.Combine(root, "migration-v1.json"); GuardReceipt(receiptPath);
        Receipt receipt;
        if (File.Exists(receiptPath))
        {
            // Receipts over 4 MiB are refused before being read into memory.
            if (new FileInfo(receiptPath).Length > 4194304L) throw new InvalidDataException("Beyond storage receipt exceeds its bound; retained.");
            receipt = JsonConvert.DeserializeObject<Receipt>(File.ReadAllText(receiptPath), Json) ?? throw new InvalidDataException("Empty Beyond storage receipt; retained.");
            Validate(receipt, bep, root, config);
            if (receipt.complete)
            {
                // After completion every source has been deleted, so any legacy file found now is
                // unexplained and both copies are kept for manual recovery.
                if (sources.Count != 0) throw new InvalidDataException("Legacy Beyond data reappeared after migration. Both stores retained; manual recovery required.");
                Dictionary<long, long> recoveredFences = new();
                // Only critical entries whose target file is gone are examined; a missing
                // non-critical target is tolerated.
                foreach (Entry required in receipt.files) if (Critical(required.key) && !File.Exists(Target(root, required.key)))
                {
                    // A missing critical target is accepted only for character intent keys; any
                    // other missing primary stops startup rather than starting from empty state.
                    if (!Beyond.Plugin.Integration.CharacterIntentRecovery.CharacterIntentKey(required.key)) throw new InvalidDataException("Migrated Beyond primary is missing. Original retained; refusing fresh state.");
                    if (required.length > 16384L || !Matches(Original(root, required.key), required)) throw new InvalidDataException("Migrated Beyond intent original is missing or changed; refusing fresh state.");
                    // The key is split on '/', segment 2 names the character folder and segment 3
                    // is passed as the intent file name; for data/characters/42/bank-intent.json
                    // the folder is data/characters/42 and the id is 42.
                    string[] parts = required.key.Split('/'); string characterDir = Under(root, "data/characters/" + parts[2]);
                    long floor = Beyond.Plugin.Integration.CharacterIntentRecovery.DismissalFloor(characterDir);
                    // If no floor is recorded, dismissal evidence is consulted; any of the listed
                    // read or parse failures leaves the floor at 0 instead of failing the
                    // migration.
                    if (floor == 0) try { Beyond.Plugin.Integration.TransactionDismissalEvidence.ProvesCompletedIntentRetirement(characterDir, parts[3], out floor); } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or InvalidDataException or ArgumentException or FormatException or InvalidCastException or OverflowException) { floor = 0; }
                    long characterId = long.Parse(parts[2], global::System.Globalization.CultureInfo.InvariantCulture);
                    // A character with several missing intent files keeps the largest floor; for
                    // floors 5 and 9 the fence is 9.
                    recoveredFences[characterId] = recoveredFences.TryGetValue(characterId, out long existing) ? Math.Max(existing, floor) : floor;
                }
                // Fences are published only after every missing entry passed its checks, so a
                // throw above publishes nothing.
                RequiredFences[root] = recoveredFences;
                Beyond.Plugin.Integration.CharacterIntentRecovery.Initialize(root, receipt.files.Select(delegate (Entry entry) { return entry.key; }));
                return root;
            }
            Dictionary<string, Entry> expected = receipt.files.ToDictionary<Entry, string>(delegate (Entry e) { return e.key; }, StringComparer.Ordinal);
            // Sources already deleted by the interrupted run are allowed here; each source still
            // present must be listed and match its recorded length and hash.
            foreach (KeyValuePair<string, string> source in sources) if (!expected.TryGetValue(source.Key, out Entry? actual) || !Matches(source.Value, actual)) throw new InvalidDataException("Beyond source changed during interrupted migration; originals retained.");
        }
        else
        {
            // Without a receipt, any leftover .bak, .tmp, data or originals folder means an
            // earlier run wrote data, so a new inventory could overwrite it and is refused.
            if (File.Exists(receiptPath + ".bak") || File.Exists(receiptPath + ".tmp") || Directory.Exists(Path.Combine(root, "data")) || Directory.Exists(Path.Combine(root, "migration-originals"))) throw new InvalidDataException("Beyond storage receipt missing with prior evidence present; refusing a new migration.");
            receipt = new Receipt { profile = bep };
            // Entries are sorted by ordinal key, so the copy and delete order is the same on every
            // run.
            foreach (KeyValuePair<string, string> pair in sources.OrderBy(delegate (KeyValuePair<string, string> p) { return p.Key; }, StringComparer.Ordinal)) receipt.files.Add(new() { key = pair.Key, length = new FileInfo(pair.Value).Length, hash = Hash(pair.Value) });
            // A new receipt is validated too, which rejects keys whose paths are invalid or that
            // collide case-insensitively on Windows.
            Validate(receipt, bep, root, config);
        }
        foreach (Entry entry in receipt.files)
        {
            string source = Source(entry.key, bep, config), target = Target(root, entry.key), preserved = Original(root, entry.key);
            RecoveryFilePaths.TemporarySibling(target); RecoveryFilePaths.TemporarySibling(preserved);
            // An existing target or original must already match the entry; a folder in its place
            // or a differing file is a conflict.
            CheckExisting(target, entry); CheckExisting(preserved, entry);
            // With the source gone, both copies must already match, as they would after an
            // interrupted run that reached deletion.
            if (File.Exists(source)) { if (!Matches(source, entry)) throw new InvalidDataException("Beyond source changed; retained."); }
            else if (!Matches(target, entry) || !Matches(preserved, entry)) throw new InvalidDataException("Interrupted Beyond migration has incomplete evidence; refusing fresh data.");
        }
        beforeWrite?.Invoke();
        // The receipt is saved before any copy, so an interruption leaves a receipt that the next
        // run resumes from, instead of copied data that the no-receipt check would refuse.
        Directory.CreateDirectory(root); WriteReceipt(receiptPath, receipt, beforeWrite);
        // Copies are made only for sources still present; both the preserved original and the
        // working target come from the same source bytes.
        foreach (Entry entry in receipt.files) { string source = Source(entry.key, bep, config); if (File.Exists(source)) { CopyExact(source, Original(root, entry.key), entry, beforeWrite); CopyExact(source, Target(root, entry.key), entry, beforeWrite); } }
        // Every entry is verified again, including those copied in an earlier run, before any
        // source is deleted.
        foreach (Entry entry in receipt.files) if (!Matches(Target(root, entry.key), entry) || !Matches(Original(root, entry.key), entry)) throw new IOException("Beyond migration copies failed verification; sources retained.");
        int removed = 0;
        foreach (Entry entry in receipt.files)
        {
            // The source path is checked for links again just before deletion, because the file
            // system may have changed since the inventory.
            string source = Source(entry.key, bep, config); RejectLinks(source);
            if (File.Exists(source))
            {
                if (!Matches(source, entry)) throw new IOException("Beyond source changed before retirement; retained.");
                // retired receives the running count of deleted sources, 1 for the first deletion,
                // 2 for the second.
                beforeWrite?.Invoke(); File.Delete(source); retired?.Invoke(++removed);
            }
        }
        // A fresh inventory must be empty, which catches legacy files added during the migration;
        // the receipt then stays incomplete.
        if (Inventory(bep, config).Count != 0) throw new IOException("Beyond source inventory changed; migration remains pending.");
        // The complete flag is written last, so a crash before this line resumes the migration
        // rather than treating it as done.
        receipt.complete = true; WriteReceipt(receiptPath, receipt, beforeWrite);
        Beyond.Plugin.Integration.CharacterIntentRecovery.Initialize(root, receipt.files.Select(delegate (Entry entry) { return entry.key; }));
        return root;
    }
    /// <summary>
    /// Builds a map from logical key to real path across three sources: the BepInEx Beyond folder
    /// under data/, the config Beyond folder under legacy-config/, and top-level config backup
    /// files under config-backups/.
    /// </summary>
    private static Dictionary<string, string> Inventory(string bep, string config)
    {
        Dictionary<string, string> files = new(StringComparer.Ordinal);
        Collect(Path.Combine(bep, "Beyond"), "data", files);
        Collect(Path.Combine(config, "Beyond"), "legacy-config", files);
        // The search pattern follows the file system's matching rules, so the name is rechecked
        // with an exact ordinal prefix before it is added.
        if (Directory.Exists(config)) foreach (string file in Directory.GetFiles(config, "mellarel.beyond.cfg.*")) if (Path.GetFileName(file).StartsWith("mellarel.beyond.cfg.", StringComparison.Ordinal)) Add("config-backups/" + Path.GetFileName(file), file, files);
        return files;
    }
    private static void Validate(Receipt receipt, string bep, string root, string config)
    {
        // The receipt must have schema 1, belong to this BepInEx root and list at most MaxFiles
        // entries.
        if (receipt.schema != 1 || !string.Equals(receipt.profile, bep, PathComparison) || receipt.files == null || receipt.files.Count > MaxFiles) throw new InvalidDataException("Unsupported Beyond storage receipt; original retained.");
        HashSet<string> seen = new(Path.DirectorySeparatorChar == '\\' ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
        // Each hash must be 64 hex characters, and keys must be unique under the platform's path
        // comparison; mapping each key through Source, Target and Original rejects keys that
        // resolve to no valid path.
        foreach (Entry entry in receipt.files) { if (entry == null || entry.key == null || entry.key.Length > 4096 || !seen.Add(entry.key) || entry.length < 0 || entry.hash == null || entry.hash.Length != 64 || entry.hash.Any(c => !Uri.IsHexDigit(c))) throw new InvalidDataException("Corrupt Beyond storage inventory; original retained."); Source(entry.key, bep, config); Target(root, entry.key); Original(root, entry.key); }
    }
    private static string Source(string key, string bep, string config)
    {
        // The fixed prefix is sliced off, so data/x/state.json resolves to x/state.json under the
        // BepInEx Beyond folder.
        if (key.StartsWith("data/", StringComparison.Ordinal)) return Under(Path.Combine(bep, "Beyond"), key[5..]);
        if (key.StartsWith("legacy-config/", StringComparison.Ordinal)) return Under(Path.Combine(config, "Beyond"), key[14..]);
        // The index check requires exactly one '/', the one after config-backups. For example,
        // config-backups/mellarel.beyond.cfg.old maps to config/mellarel.beyond.cfg.old.
        if (key.StartsWith("config-backups/mellarel.beyond.cfg.", StringComparison.Ordinal) && key.LastIndexOf('/') == 14) return Under(config, key[15..]);
        // Keys with any other prefix are refused, so a receipt can only name the three known
        // source areas.
        throw new InvalidDataException("Unknown Beyond migration source; retained: " + key);
    }
    private static string Target(string root, string key) { return Under(root, key); }
    private static string Original(string root, string key) { return Under(Path.Combine(root, "migration-originals"), key); }
    /// <summary>
    /// Critical keys are under data/ and end in one of five state or intent file names; only these
    /// are checked for a missing target after completion.
    /// </summary>
    private static bool Critical(string key) { return key.StartsWith("data/", StringComparison.Ordinal) && (key.EndsWith("/state.json", StringComparison.Ordinal) || key.EndsWith("/shared-realm.json", StringComparison.Ordinal) || key.EndsWith("/odin-challenge.json", StringComparison.Ordinal) || key.EndsWith("/bank-intent.json", StringComparison.Ordinal) || key.EndsWith("/commerce-intent.json", StringComparison.Ordinal)); }
    /// <summary>
    /// Trailing separators are trimmed so that equal folders compare equal as text.
    /// </summary>
    private static string Canonical(string path) { return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar); }
    /// <summary>
    /// The separator appended to the root keeps /a/bc from counting as inside /a/b.
    /// </summary>
    private static bool Within(string path, string root) { return string.Equals(Canonical(path), Canonical(root), PathComparison) || Canonical(path).StartsWith(Canonical(root) + Path.DirectorySeparatorChar, PathComparison); }
    /// <summary>
    /// Rejects empty, dot, dot-dot and backslash segments and rooted paths, then confirms that the
    /// combined canonical path stays inside root and holds no link.
    /// </summary>
    private static string Under(string root, string relative) { if (string.IsNullOrEmpty(relative) || relative.Contains('\\') || relative.Split('/').Any(p => p.Length == 0 || p == "." || p == "..") || Path.IsPathRooted(relative)) throw new InvalidDataException("Invalid Beyond data relative path."); string path = Canonical(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar))); if (!Within(path, root)) throw new InvalidDataException("Beyond data path escaped its root."); RejectLinks(path); return path; }
    private static void RejectLinks(string path) { StoragePathGuard.RejectLinks(path); }
    private static string Hash(string path) { using FileStream stream = File.OpenRead(path); using var sha = System.Security.Cryptography.SHA256.Create(); return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant(); }
    /// <summary>
    /// A missing file never matches; the length is compared first, so a file of the wrong size is
    /// not hashed.
    /// </summary>
    private static bool Matches(string path, Entry entry) { return File.Exists(path) && new FileInfo(path).Length == entry.length && Hash(path) == entry.hash; }
    /// <summary>
    /// A file that does not exist passes, so copying can proceed; only a folder or a differing file
    /// throws.
    /// </summary>
    private static void CheckExisting(string path, Entry entry) { if (Directory.Exists(path) || (File.Exists(path) && !Matches(path, entry))) throw new InvalidDataException("Conflicting Beyond local data. Both stores retained; manual recovery required."); }
    private static void CopyExact(string source, string target, Entry entry, Action? beforeWrite)
    {
        // A target left by an earlier run is kept if it matches and otherwise throws; it is never
        // overwritten.
        if (File.Exists(target)) { CheckExisting(target, entry); return; }
        string partial = RecoveryFilePaths.TemporarySibling(target); beforeWrite?.Invoke(); Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        // CreateNew makes the open throw if the temporary path already exists, and Flush(true)
        // forces the bytes to disk before they are verified.
        using (FileStream input = new(source, FileMode.Open, FileAccess.Read, FileShare.Read)) using (FileStream output = new(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { input.CopyTo(output); output.Flush(true); }
        if (!Matches(partial, entry)) throw new IOException("Beyond copy differs from its receipt; evidence retained.");
        // The move happens only after verification, so the target path only ever holds a complete,
        // matching copy.
        beforeWrite?.Invoke(); File.Move(partial, target);
    }
    /// <summary>
    /// The receipt is written to .tmp and flushed, then swapped in; an existing receipt is kept as
    /// .bak by File.Replace.
    /// </summary>
    private static void WriteReceipt(string path, Receipt receipt, Action? beforeWrite) { GuardReceipt(path); string tmp = path + ".tmp"; byte[] bytes = System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(receipt, Formatting.Indented, Json)); beforeWrite?.Invoke(); using (FileStream output = new(tmp, FileMode.Create, FileAccess.Write, FileShare.None)) { output.Write(bytes, 0, bytes.Length); output.Flush(true); } beforeWrite?.Invoke(); if (File.Exists(path)) File.Replace(tmp, path, path + ".bak"); else File.Move(tmp, path); }
    private static void GuardReceipt(string path) { foreach (string suffix in new[] { "", ".tmp", ".bak" }) StoragePathGuard.RejectLinks(path + suffix); }
    private static void Collect(string folder, string prefix, Dictionary<string, string> files)
    {
        RejectLinks(folder); if (!Directory.Exists(folder)) return;
        // Uses an explicit stack instead of recursion; each item carries its folder, its logical
        // key prefix and its depth.
        Stack<(string Folder, string Prefix, int Depth)> work = new(); work.Push((folder, prefix, 0));
        int scanned = 0;
        while (work.Count != 0)
        {
            (string parent, string logical, int depth) = work.Pop(); RejectLinks(parent);
            // scanned counts folders, not files, so at most MaxFiles folders and a depth of 32 are
            // walked before the scan fails.
            if (++scanned > MaxFiles || depth > 32) throw new IOException("Beyond migration directories exceed their bound.");
            foreach (FileSystemInfo item in new DirectoryInfo(parent).GetFileSystemInfos())
            {
                // Any reparse point inside a source tree fails the whole inventory rather than
                // being followed or skipped.
                if ((item.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("Linked Beyond data is not migrated automatically.");
                string child = logical + "/" + item.Name;
                if ((item.Attributes & FileAttributes.Directory) != 0) work.Push((item.FullName, child, depth + 1)); else Add(child, item.FullName, files);
            }
        }
    }
    /// <summary>
    /// Keys must be unique, and the map may hold at most MaxFiles entries.
    /// </summary>
    private static void Add(string key, string file, Dictionary<string, string> files) { RejectLinks(file); if (files.Count >= MaxFiles || files.ContainsKey(key)) throw new IOException("Beyond migration inventory exceeds its bound or has duplicate targets."); files.Add(key, file); }
    /// <summary>
    /// Serialized as public fields; schema defaults to 1 and complete stays false until every
    /// source is retired.
    /// </summary>
    internal sealed class Receipt { public int schema = 1; public string profile = ""; public bool complete; public List<Entry> files = new(); }
    /// <summary>
    /// One file's logical key, its byte length, and its SHA-256 as lowercase hex as produced by
    /// Hash.
    /// </summary>
    internal sealed class Entry { public string key = ""; public long length; public string hash = ""; }
}
