/*
 * Copies an Atlas progress record's exact UTF-8 bytes into an evidence folder under the character
 * folder before a migration, together with a compact JSON summary. Each entry point checks the
 * character id, parses the record with AtlasStateCodec and applies its own preconditions. It then
 * names the folder from the first 12 hex characters of the record's SHA-256 hash. WriteExact never
 * overwrites: an existing file must match byte for byte or the call throws, so repeating a call
 * with the same input succeeds, while different bytes at the same path are rejected.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Beyond.Core;

namespace Beyond.Plugin.Integration;

// This is deliberately an exact byte-for-byte envelope: no Atlas mapping is replayed and no
// Focus preference is inferred here.
internal static class AtlasTopologyEvidence
{
    /// <summary>
    /// No byte-order mark, and invalid input such as a lone surrogate throws. Hashes and written
    /// files are therefore exactly the string's UTF-8 form, and a malformed string fails rather
    /// than being silently replaced.
    /// </summary>
    private static readonly UTF8Encoding ExactUtf8 = new(false, true);

    /// <summary>
    /// Handles a record that still needs a topology rebuild, with no target record. The summary
    /// takes the catalogue name from the raw JSON ("" when absent) and the focus from the parsed
    /// allocation.
    /// </summary>
    internal static string PreserveExpandedOriginal(string characterFolder, long character, string original)
    {
        // A non-positive id is rejected before any parsing or disk write.
        if(character <= 0) throw new InvalidDataException("Invalid Atlas character authority; original retained.");
        AtlasProgress source = AtlasStateCodec.Read(original, out JObject sourceRoot);
        string sourceCatalogue = sourceRoot.Value<string>("catalogue") ?? "";
        if(!source.RequiresTopologyRebuild) throw new InvalidDataException("Atlas evidence requires an exact previous catalogue; original retained.");
        byte[] sourceBytes = ExactUtf8.GetBytes(original);
        string sourceHash = Hash(sourceBytes);
        // The SHA-256 hex string has 64 characters and only the first 12 name the folder, so the
        // same original always maps to the same folder.
        string folder = Path.Combine(characterFolder, "atlas-catalogue-7", sourceHash.Substring(0, 12));
        // Every file name this folder may hold is validated first, so a failing check throws
        // before the directory exists.
        ValidateFolder(folder); Directory.CreateDirectory(folder);
        // The original is written before the summary, so evidence.json is only present after
        // original.json was written and verified.
        WriteExact(Path.Combine(folder, "original.json"), sourceBytes);
        var summary = new { format = 1, character, originalCatalogue = sourceCatalogue, targetCatalogue = "beyond-atlas-7",
            revision = source.Revision, earned = source.Earned, developerGranted = source.DeveloperGranted, focus = source.Allocation.Focus.ToString(),
            originalHash = sourceHash, originalBytes = sourceBytes.Length };
        byte[] summaryBytes = ExactUtf8.GetBytes(JsonConvert.SerializeObject(summary, Formatting.None));
        WriteExact(Path.Combine(folder, "evidence.json"), summaryBytes); return folder;
    }

    /// <summary>
    /// Accepts only a schema-one record that does not need a topology rebuild; the target catalogue
    /// recorded is the record's own current catalogue revision.
    /// </summary>
    internal static string PreserveSchemaOriginal(string characterFolder, long character, string original)
    {
        if(character <= 0) throw new InvalidDataException("Invalid Atlas character authority; original retained.");
        AtlasProgress source = AtlasStateCodec.Read(original, out JObject sourceRoot);
        if(sourceRoot.Value<int>("schema") != 1 || source.RequiresTopologyRebuild)
            throw new InvalidDataException("Atlas schema evidence requires an exact current schema-one record; original retained.");
        byte[] sourceBytes = ExactUtf8.GetBytes(original); string sourceHash = Hash(sourceBytes);
        string folder = Path.Combine(characterFolder, "atlas-schema-2", sourceHash.Substring(0, 12));
        ValidateFolder(folder); Directory.CreateDirectory(folder);
        WriteExact(Path.Combine(folder, "original.json"), sourceBytes);
        var summary = new { format = 1, character, schema = 1, targetSchema = 2, targetCatalogue = source.CatalogueRevision,
            revision = source.Revision, earned = source.Earned, developerGranted = source.DeveloperGranted,
            originalHash = sourceHash, originalBytes = sourceBytes.Length };
        byte[] bytes = ExactUtf8.GetBytes(JsonConvert.SerializeObject(summary, Formatting.None));
        WriteExact(Path.Combine(folder, "evidence.json"), bytes); return folder;
    }

    /// <summary>
    /// Accepts schema 1 or 2 with no check of the rebuild flag; the summary also records the
    /// empowered and corrupted earned counts.
    /// </summary>
    internal static string PreserveCumulativeOriginal(string characterFolder, long character, string original)
    {
        if(character <= 0) throw new InvalidDataException("Invalid Atlas character authority; original retained.");
        AtlasProgress source = AtlasStateCodec.Read(original, out JObject sourceRoot);
        int schema = sourceRoot.Value<int>("schema");
        if(schema is not 1 and not 2) throw new InvalidDataException("Cumulative Atlas evidence requires an exact schema-one/two record; original retained.");
        byte[] sourceBytes = ExactUtf8.GetBytes(original); string sourceHash = Hash(sourceBytes);
        string folder = Path.Combine(characterFolder, "atlas-schema-3", sourceHash.Substring(0, 12));
        ValidateFolder(folder); Directory.CreateDirectory(folder);
        WriteExact(Path.Combine(folder, "original.json"), sourceBytes);
        var summary = new { format = 1, character, schema, targetSchema = 3, targetCatalogue = source.CatalogueRevision,
            revision = source.Revision, earned = source.Earned, developerGranted = source.DeveloperGranted,
            empoweredEarned = source.EmpoweredEarned, corruptedEarned = source.CorruptedEarned,
            originalHash = sourceHash, originalBytes = sourceBytes.Length };
        byte[] bytes = ExactUtf8.GetBytes(JsonConvert.SerializeObject(summary, Formatting.None));
        WriteExact(Path.Combine(folder, "evidence.json"), bytes); return folder;
    }

    /// <summary>
    /// Preserves an original and target pair, but only when the target is a full legacy-point
    /// return of the original.
    /// </summary>
    internal static string Preserve(string characterFolder, long character, string original, string target)
    {
        if(character <= 0) throw new InvalidDataException("Invalid Atlas character authority; original retained.");
        AtlasProgress source = AtlasStateCodec.Read(original, out JObject sourceRoot);
        AtlasProgress sink = AtlasStateCodec.Read(target, out JObject sinkRoot);
        // The target must no longer need a rebuild, must have zero spent points, and must keep
        // focus and all earned and granted counts. Its revision must be exactly one higher: source
        // 4 requires target 5, and checked makes an overflow throw instead of wrapping.
        if(!source.RequiresTopologyRebuild || sink.RequiresTopologyRebuild || sink.Allocation.Spent != 0 ||
           source.Allocation.Focus != sink.Allocation.Focus || source.Earned != sink.Earned ||
           source.EmpoweredEarned != sink.EmpoweredEarned || source.CorruptedEarned != sink.CorruptedEarned ||
           source.DeveloperGranted != sink.DeveloperGranted || sink.Revision != checked(source.Revision + 1))
            throw new InvalidDataException("Atlas topology evidence does not describe an exact full legacy-point return; originals retained.");
        // Removing the fields that may differ, or were compared above, leaves DeepEquals to
        // require every other field to be identical in both parsed roots.
        foreach(string field in new[] { "schema", "catalogue", "earned", "developerGranted", "empoweredEarned", "corruptedEarned", "revision", "focus", "nodes" }) { sourceRoot.Remove(field); sinkRoot.Remove(field); }
        if(!JToken.DeepEquals(sourceRoot, sinkRoot)) throw new InvalidDataException("Atlas legacy-point return changed unknown character fields; originals retained.");
        byte[] sourceBytes = ExactUtf8.GetBytes(original), sinkBytes = ExactUtf8.GetBytes(target);
        string sourceHash = Hash(sourceBytes), sinkHash = Hash(sinkBytes);
        // Both hash prefixes name the folder, so a different target for the same original gets its
        // own folder.
        string folder = Path.Combine(characterFolder, "atlas-topology", sourceHash.Substring(0, 12) + "-" + sinkHash.Substring(0, 12));
        ValidateFolder(folder); Directory.CreateDirectory(folder);
        WriteExact(Path.Combine(folder, "original.json"), sourceBytes); WriteExact(Path.Combine(folder, "target.json"), sinkBytes);
        var summary = new { format = 1, character, originalCatalogue = source.CatalogueRevision, targetCatalogue = sink.CatalogueRevision,
            originalRevision = source.Revision, targetRevision = sink.Revision, earned = source.Earned, developerGranted = source.DeveloperGranted,
            originalHash = sourceHash, targetHash = sinkHash, originalBytes = sourceBytes.Length, targetBytes = sinkBytes.Length };
        byte[] summaryBytes = ExactUtf8.GetBytes(JsonConvert.SerializeObject(summary, Formatting.None));
        WriteExact(Path.Combine(folder, "evidence.json"), summaryBytes);
        return folder;
    }

    /// <summary>
    /// Returns uppercase hex with the dashes removed, 64 characters for SHA-256.
    /// </summary>
    private static string Hash(byte[] bytes) { using SHA256 sha = SHA256.Create(); return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", ""); }
    /// <summary>
    /// Writes to a sibling file, flushes it to disk and moves it into place, so the final path
    /// never holds partial content.
    /// </summary>
    private static void WriteExact(string path, byte[] bytes)
    {
        RecoveryFilePaths.Validate(path);
        if(File.Exists(path)) { Verify(path, bytes); return; }
        string temporary = RecoveryFilePaths.TemporarySibling(path);
        // CreateNew fails if the sibling already exists. Flush(true) pushes the bytes to disk
        // before the rename.
        using(FileStream destination = new(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { destination.Write(bytes, 0, bytes.Length); destination.Flush(true); }
        try { File.Move(temporary, path); }
        catch(IOException) when(File.Exists(path)) { Verify(path, bytes); }
        // Confirms the renamed file's content on disk.
        Verify(path, bytes);
    }
    private static void ValidateFolder(string folder)
    {
        RecoveryFilePaths.Validate(Path.Combine(folder, "original.json"));
        RecoveryFilePaths.Validate(Path.Combine(folder, "evidence.json"));
        RecoveryFilePaths.Validate(Path.Combine(folder, "target.json"));
        RecoveryFilePaths.Validate(Path.Combine(folder, "xxxxxxxx.xxx"));
    }
    private static void Verify(string path, byte[] expected)
    {
        static InvalidDataException Conflict() => new("Conflicting Atlas topology evidence; all originals retained. Manual recovery is required.");
        using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The length check rejects a size mismatch without reading. The final ReadByte must reach
        // end of file, which catches content beyond the expected length.
        if(stream.Length != expected.Length) throw Conflict();
        for(int i = 0; i < expected.Length; i++) if(stream.ReadByte() != expected[i]) throw Conflict();
        if(stream.ReadByte() != -1) throw Conflict();
    }
}
