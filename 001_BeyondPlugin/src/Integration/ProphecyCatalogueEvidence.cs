/*
 * Stores an original prophecy JSON text under the character folder as a content-addressed,
 * write-once file. Identical bytes return the same path. Copies that conflict, exceed the size
 * bound or were left from an interrupted write are refused.
 */
namespace Beyond.Plugin.Integration;

using System.IO;
using System.Security.Cryptography;
using System.Text;

internal static class ProphecyCatalogueEvidence
{
    /// <summary>
    /// Callers that give no purpose are filed as legacy-six.
    /// </summary>
    internal static string Preserve(string characterFolder, string raw) => Preserve(characterFolder, raw, "legacy-six");
    internal static string Preserve(string characterFolder, string raw, string purpose)
    {
        if (purpose != "legacy-six" && purpose != "schema-v1" && purpose != "schema-v2" && purpose != "schema-v3") throw new System.ArgumentException("Unknown prophecy original kind.", nameof(purpose));
        byte[] data = Encoding.UTF8.GetBytes(raw);
        // Schema v2 and v3 allow 512 KiB and the others 256 KiB; empty text is rejected at any
        // purpose.
        int limit = purpose is "schema-v2" or "schema-v3" ? 512 * 1024 : 256 * 1024;
        if (data.Length == 0 || data.Length > limit) throw new InvalidDataException("Pre-expansion prophecy original exceeds its bound; native data retained.");
        // The schema purposes share one folder and legacy-six uses another; the purpose prefix in
        // the name keeps files distinct.
        string folder = Path.Combine(characterFolder, "prophecies", purpose is "schema-v1" or "schema-v2" or "schema-v3" ? "schema-originals" : "catalogue-originals");
        Directory.CreateDirectory(folder);
        if ((File.GetAttributes(folder) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Linked prophecy original folder refused.");
        using SHA256 sha = SHA256.Create();
        // The name is the purpose plus the lowercase hex hash, so equal bytes always map to the
        // same file.
        string hash = System.BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        string path = Path.Combine(folder, purpose + "-" + hash + ".json");
        if (File.Exists(path))
        {
            // An existing file must match byte for byte, so a repeated call simply returns the
            // existing path.
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0 || new FileInfo(path).Length != data.Length || !Equal(File.ReadAllBytes(path), data)) throw new InvalidDataException("Conflicting prophecy original retained; no new selection saved.");
            return path;
        }
        string temporary = path + ".tmp";
        // A leftover temporary file means an earlier write stopped midway; it is reported rather
        // than overwritten.
        if (File.Exists(temporary)) throw new IOException("Interrupted prophecy original retained; review recovery before selecting a new category.");
        using (FileStream stream = new(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            stream.Write(data, 0, data.Length);
            // Flush(true) pushes the bytes to disk before the rename publishes them under the
            // final name.
            stream.Flush(true);
        }
        File.Move(temporary, path);
        return path;
    }
    private static bool Equal(byte[] first, byte[] second)
    {
        if (first.Length != second.Length) return false;
        for (int index = 0; index < first.Length; ++index) if (first[index] != second[index]) return false;
        return true;
    }
}
