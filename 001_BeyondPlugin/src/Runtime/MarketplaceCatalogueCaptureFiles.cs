using System;
using System.IO;
using System.Linq;
using System.Text;

namespace Beyond.Plugin.Integration;

/// <summary>
/// Writes a captured marketplace catalogue and its review context under the Beyond data folder,
/// outside the shared profile. Each file is named by the catalogue's SHA-256 and written once: a
/// repeat with the same content succeeds, different content under the same name is refused.
/// </summary>
internal static class MarketplaceCatalogueCaptureFiles
{
    internal static (string Catalogue, string Environment) Write(string root, string sha256, string json,
        string environmentJson, bool currentCapture)
    {
        if (string.IsNullOrEmpty(root) || sha256 == null || sha256.Length != 64 ||
            !sha256.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f' or >= 'A' and <= 'F') ||
            json == null || environmentJson == null)
            throw new ArgumentException("Invalid marketplace catalogue capture.");
        string folder = Path.Combine(root, "marketplace-catalogue", currentCapture ? "current" : "review");
        Directory.CreateDirectory(folder);
        string name = sha256.ToLowerInvariant();
        string catalogue = Path.Combine(folder, name + ".json");
        string environment = Path.Combine(folder, name + ".environment.json");
        WriteOnce(catalogue, json);
        WriteOnce(environment, environmentJson);
        return (catalogue, environment);
    }

    private static void WriteOnce(string path, string text)
    {
        byte[] bytes = new UTF8Encoding(false, true).GetBytes(text);
        if (!File.Exists(path))
        {
            // The file appears under its final name only once it is complete.
            string temporary = path + ".tmp";
            File.WriteAllBytes(temporary, bytes);
            File.Move(temporary, path);
        }
        if (!File.ReadAllBytes(path).SequenceEqual(bytes))
            throw new IOException("A different catalogue capture already exists under this name.");
    }
}
