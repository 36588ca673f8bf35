/*
 * Enforces a 260-character full-path limit on recovery files, but only on Windows under the Mono
 * runtime. It builds fresh sibling and snapshot paths that are checked the same way before they
 * are returned.
 */
using System;
using System.IO;

namespace Beyond.Plugin.Integration;

internal static class RecoveryFilePaths
{
    private static readonly bool LegacyWindows =
        Path.DirectorySeparatorChar == '\\' && Type.GetType("Mono.Runtime") is not null;

    internal static void Validate(string path)
    {
        if (LegacyWindows) ValidateLegacyWindows(path);
    }

    /// <summary>Platform-independent core.</summary>
    internal static void ValidateLegacyWindows(string path)
    {
        if (Path.GetFullPath(path).Length >= 260)
            throw new PathTooLongException("Beyond recovery path exceeds the supported Windows limit; existing evidence is retained.");
    }

    /// <summary>Unique, checked sibling for an atomic replacement of an existing record.</summary>
    internal static string TemporarySibling(string path)
    {
        Validate(path);
        // The random name is placed beside the original so a later replacement stays within one
        // directory, and it is validated separately because its length differs.
        string value = Path.Combine(Path.GetDirectoryName(path) ?? throw new IOException("Recovery evidence needs a parent directory."),
            Path.GetRandomFileName());
        Validate(value);
        return value;
    }

    internal static string Snapshot(string folder, string family)
    {
        // Only the rift and realm families are accepted; each call yields a new name of the form
        // family-<32 hex digits>.json.
        if (family != "rift" && family != "realm") throw new ArgumentException("Unsupported recovery snapshot family.");
        string value = Path.Combine(folder, family + "-" + Guid.NewGuid().ToString("N") + ".json");
        Validate(value);
        return value;
    }
}
