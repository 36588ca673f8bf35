/*
 * Checks and records the one-time birth evidence of the island anchor. Census and OnlyBirthFields
 * validate the observed state. StoreAbsent confirms that receipt storage is missing or holds only
 * the empty legacy, epochs, pov67 chain. WriteOnce then writes the receipt and verifies the stored
 * bytes. Each path is validated and link-checked before use, and a leftover .tmp or .bak sibling
 * halts progress.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Beyond.Plugin.Integration;

internal static class IslandAnchorBirthEvidence
{
    /// <summary>
    /// Passes only for epoch 67 with exactly one found entry, a complete census and no unbound
    /// gambler.
    /// </summary>
    internal static bool Census(int epoch, int found, bool complete, bool unboundGambler)
    {
        return epoch == 67 && found == 1 && complete && !unboundGambler;
    }

    /// <summary>
    /// The fields must be three distinct integers that include schema, epoch and level, one vector
    /// equal to origin, one string equal to service, and nothing else. For schema 1, epoch 67 and
    /// level 5, the integers 1, 67, 5 pass, while 1, 67, 67 fail.
    /// </summary>
    internal static bool OnlyBirthFields(
        IEnumerable<int> integers, IEnumerable<int> vectors,
        IEnumerable<int> strings, int otherFields,
        int schema, int epoch, int level, int origin, int service)
    {
        var numbers = integers.ToArray();
        var origins = vectors.ToArray();
        var names = strings.ToArray();
        return otherFields == 0
               && numbers.Length == 3
               && numbers.Distinct().Count() == 3
               && numbers.Contains(schema)
               && numbers.Contains(epoch)
               && numbers.Contains(level)
               && origins.Length == 1
               && origins[0] == origin
               && names.Length == 1
               && names[0] == service;
    }

    /// <summary>
    /// Walks legacy, legacy/epochs and legacy/epochs/pov67 in order. A missing or empty level
    /// returns true, and the walk continues only when a level's sole entry is the next path. Any
    /// other entry, any entry inside pov67, or a .tmp or .bak sibling returns false. A
    /// non-directory throws.
    /// </summary>
    internal static bool StoreAbsent(string legacy)
    {
        var paths = new[]
        {
            legacy,
            Path.Combine(legacy, "epochs"),
            Path.Combine(legacy, "epochs", "pov67")
        };
        for (var index = 0; index < paths.Length; index++)
        {
            var path = paths[index];
            foreach (var suffix in new[] { "", ".tmp", ".bak" })
            {
                RecoveryFilePaths.Validate(path + suffix);
                StoragePathGuard.RejectLinks(path + suffix);
                if (suffix.Length > 0 && Exists(path + suffix)) return false;
            }
            FileAttributes attributes;
            try { attributes = File.GetAttributes(path); }
            catch (FileNotFoundException) { return true; }
            catch (DirectoryNotFoundException) { return true; }
            if ((attributes & FileAttributes.Directory) == 0)
                throw new IOException(
                    "Island receipt storage is not a directory; existing evidence retained: " + path);
            using var entries = Directory.EnumerateFileSystemEntries(path).GetEnumerator();
            if (!entries.MoveNext()) return true;
            var only = entries.Current;
            // GetFullPath makes both sides absolute. The comparison ignores case where the
            // separator is a backslash and is ordinal elsewhere.
            if (index == paths.Length - 1
                || !string.Equals(Path.GetFullPath(only),
                    Path.GetFullPath(paths[index + 1]),
                    Path.DirectorySeparatorChar == '\\'
                        ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal)
                || entries.MoveNext())
                return false;
        }
        return false;
    }

    private static bool Exists(string path)
    {
        try
        {
            File.GetAttributes(path);
            return true;
        }
        catch (FileNotFoundException) { return false; }
        catch (DirectoryNotFoundException) { return false; }
    }

    /// <summary>
    /// Any remaining .tmp or .bak sibling stops the write before anything is created.
    /// </summary>
    internal static void WriteOnce(string path, string json)
    {
        foreach (var suffix in new[] { "", ".tmp", ".bak" })
        {
            RecoveryFilePaths.Validate(path + suffix);
            StoragePathGuard.RejectLinks(path + suffix);
            if (suffix.Length > 0 && Exists(path + suffix))
                throw new IOException(
                    "Interrupted island anchor evidence retained: " + path + suffix);
        }
        // Strict UTF-8 throws on invalid text instead of substituting characters, and no byte
        // order mark is written. The encoded size must be from 1 byte to 512 KiB.
        var bytes = new System.Text.UTF8Encoding(false, true).GetBytes(json);
        var size = bytes.Length;
        if (size is < 1 or > 512 * 1024)
            throw new InvalidDataException(
                "Island anchor receipt exceeds its supported bound.");
        // A new receipt is written to a temporary sibling created with CreateNew and flushed to
        // disk. Only then is it moved to the final name.
        if (!Exists(path))
        {
            var temporary = RecoveryFilePaths.TemporarySibling(path);
            StoragePathGuard.RejectLinks(temporary);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            using (var output = new FileStream(temporary, FileMode.CreateNew,
                       FileAccess.Write, FileShare.None))
            {
                output.Write(bytes, 0, bytes.Length);
                output.Flush(true);
            }
            File.Move(temporary, path);
        }
        // Whether the file was just written or already present, it must match the bytes exactly. A
        // repeat call with the same json succeeds, and a differing receipt throws.
        using var stored = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stored.Length != bytes.Length)
            throw new IOException(
                "Island anchor receipt differs from its exact creation; original retained: " + path);
        for (var index = 0; index < bytes.Length; index++)
        {
            if (stored.ReadByte() != bytes[index])
                throw new IOException(
                    "Island anchor receipt differs from its exact creation; original retained: " + path);
        }
        // An extra byte beyond the expected length means the file grew after the length check.
        if (stored.ReadByte() != -1)
            throw new IOException(
                "Island anchor receipt changed during verification; original retained: " + path);
    }

}
