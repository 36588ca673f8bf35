/*
 * Records a Prophecy discard. ProphecyDiscardPlan derives a deterministic id from the character
 * and the original and target maps. Preserve snapshots the listed local files and directories,
 * together with both maps, under prophecies/discarded/<id>, and Complete later adds a result
 * record. Paths must stay inside the character folder and linked entries are refused. Each
 * evidence file is written once through a flushed temporary file and then checked for exactly the
 * expected bytes, so repeating a step with the same content succeeds while different content
 * throws.
 */
namespace Beyond.Plugin.Integration;

using System.Collections.Generic;
using System.IO;
using System;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

/// <summary>The atomic plan chosen before a native Prophecy Discard changes anything.</summary>
internal sealed class ProphecyDiscardPlan
{
    internal string Id { get; }
    internal Dictionary<string, string> Originals { get; }
    internal Dictionary<string, string> Targets { get; }
    /// <summary>
    /// Non-empty targets mean the plan changes something.
    /// </summary>
    internal bool Changed => Targets.Count != 0;

    internal ProphecyDiscardPlan(long character, Dictionary<string, string> originals, Dictionary<string, string> targets)
    {
        Originals = originals;
        Targets = targets;
        var material = new JObject
        {
            ["policy"] = 1,
            ["character"] = character,
            ["originals"] = JObject.FromObject(originals),
            ["targets"] = JObject.FromObject(targets),
        };
        // The id covers policy, character and both maps in compact JSON, so the same plan always
        // gets the same id and folder.
        Id = ProphecyDiscardPolicy.Digest(material.ToString(Formatting.None));
    }
}

internal static class ProphecyDiscardEvidence
{
    internal static string Preserve(string characterFolder, ProphecyDiscardPlan plan, IEnumerable<string> sources)
    {
        // The id must be 64 lowercase hex characters, which also keeps it a plain folder name.
        if (plan.Id.Length != 64 || plan.Id.Any(c => (c < '0' || c > '9') && (c < 'a' || c > 'f')))
            throw new InvalidDataException("Invalid prophecy discard identity.");
        // The root is normalized without a trailing separator so that Guard's prefix check and
        // Capture's relative paths line up.
        string root = Path.GetFullPath(characterFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        string directory = Path.Combine(root, "prophecies", "discarded", plan.Id);
        Guard(root, directory);
        var entries = new JArray();
        int count = 0;
        long total = 0, limit = 8L * 1024 * 1024, aggregate = 64L * 1024 * 1024;
        void Capture(string path)
        {
            string canonical = Path.GetFullPath(path);
            Guard(root, canonical);
            // Every entry counts toward the limit of 2048, including directories and missing
            // paths.
            if (++count > 2048) throw new IOException("Prophecy discard evidence exceeds its file bound; originals retained.");
            // Paths are stored relative to the root, with forward slashes.
            string relative = canonical.Substring(root.Length + 1).Replace('\\', '/');
            // A directory is recorded before its children; a path that is neither a directory nor
            // a file is recorded as missing.
            if (Directory.Exists(canonical))
            {
                entries.Add(new JObject { ["path"] = relative, ["kind"] = "directory" });
                // Children are visited in ordinal order, so the same tree always gives the same
                // entry list.
                foreach (var child in Directory.EnumerateFileSystemEntries(canonical).OrderBy(value => value, StringComparer.Ordinal)) Capture(child);
            }
            else if (File.Exists(canonical))
            {
                long size = new FileInfo(canonical).Length;
                // Each file may be at most 8 MiB and all files together at most 64 MiB; for
                // example, a 5 MiB file after 60 MiB already read is refused.
                if (size > limit || total + size > aggregate) throw new IOException("Prophecy discard evidence exceeds its byte bound; originals retained.");
                var data = File.ReadAllBytes(canonical);
                total += data.Length;
                // A length that differs from the size checked just before means the file changed
                // during capture.
                if (data.Length != size) throw new IOException("Prophecy evidence changed during capture.");
                entries.Add(new JObject { ["path"] = relative, ["kind"] = "file", ["bytes"] = System.Convert.ToBase64String(data) });
            }
            else entries.Add(new JObject { ["path"] = relative, ["kind"] = "missing" });
        }
        // Sources are deduplicated and sorted, and the whole capture finishes before the evidence
        // folder is created, so a bound failure writes nothing.
        foreach (var source in sources.Distinct(StringComparer.Ordinal).OrderBy(path => path, StringComparer.Ordinal)) Capture(source);
        Directory.CreateDirectory(directory);
        WriteExact(Path.Combine(directory, "native-originals.json"), JsonConvert.SerializeObject(plan.Originals));
        WriteExact(Path.Combine(directory, "native-targets.json"), JsonConvert.SerializeObject(plan.Targets));
        WriteExact(Path.Combine(directory, "local-originals.json"), entries.ToString(Formatting.None));
        return directory;
    }
    /// <summary>
    /// Writing the same id again leaves result.json as it is; a different id throws.
    /// </summary>
    internal static void Complete(string directory, string id)
    {
        WriteExact(Path.Combine(directory, "result.json"), new JObject
        {
            ["schema"] = 1,
            ["id"] = id,
            ["disposition"] = "discarded-without-replay-or-compensation",
        }.ToString(Formatting.None));
    }
    private static void Guard(string root, string path)
    {
        string canonical = Path.GetFullPath(path);
        // Appending the separator stops a sibling folder that shares the root's name prefix from
        // passing; the comparison ignores case.
        if (!canonical.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new IOException("Prophecy evidence path leaves its character store.");
        // Walks from the path up to and including the root, rejecting any existing link along the
        // way.
        for (string current = canonical; current != null && current.Length >= root.Length; current = Path.GetDirectoryName(current))
            if ((Directory.Exists(current) || File.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Linked prophecy discard evidence refused.");
    }
    private static void WriteExact(string path, string value)
    {
        // Strict UTF-8 without a BOM throws on invalid text instead of replacing characters.
        byte[] data = new UTF8Encoding(false, true).GetBytes(value);
        if (!File.Exists(path))
        {
            string directory = Path.GetDirectoryName(path);
            Directory.CreateDirectory(directory);
            bool published = false;
            // Up to 16 temporary slots, t0 to tf, are tried. A slot holding a directory or other
            // bytes is skipped, and one holding the same bytes is flushed and reused.
            for (int attempt = 0; attempt < 16; ++attempt)
            {
                string temporary = Path.Combine(directory, "t" + attempt.ToString("x"));
                if (Directory.Exists(temporary)) continue;
                if (File.Exists(temporary))
                {
                    if ((File.GetAttributes(temporary) & FileAttributes.ReparsePoint) != 0) throw new IOException("Linked prophecy discard temporary evidence refused.");
                    if (!File.ReadAllBytes(temporary).SequenceEqual(data)) continue;
                    using FileStream flush = new(temporary, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
                    flush.Flush(true);
                }
                else
                {
                    using FileStream stream = new(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                    stream.Write(data, 0, data.Length);
                    stream.Flush(true);
                }
                // File.Move publishes the complete file under its final name.
                File.Move(temporary, path);
                published = true;
                break;
            }
            if (!published) throw new IOException("Prophecy discard temporary slots are full; original bytes retained.");
        }
        // Runs whether the file was just written or already existed, so an existing file with
        // other content throws.
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0 || !File.ReadAllBytes(path).SequenceEqual(data))
            throw new IOException("Conflicting prophecy discard evidence retained.");
    }
}
