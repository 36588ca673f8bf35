using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace Beyond.Plugin;

/// <summary>
/// Refuses Beyond storage paths that pass through a symbolic link, junction or other reparse
/// point, so a swapped folder can never redirect Beyond's reads and writes. Used by every store in
/// the plug-in (Integration, Runtime and World), hence the plug-in's root namespace.
/// </summary>
internal static class StoragePathGuard
{
    private static readonly StringComparison PathComparison =
        Path.DirectorySeparatorChar == '\\' ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
    private static readonly List<string> Roots = new List<string>();

    /// <summary>True when the game runs under Wine or Proton; set by Configure.</summary>
    internal static bool Wine { get; private set; }

    /// <summary>The Wine version reported by Wine itself, or empty.</summary>
    internal static string WineVersion { get; private set; } = "";

    /// <summary>
    /// Records the roots that bound the link check: the selected storage base, the BepInEx root,
    /// the run's data folder and the config folder. The run's data must sit under the storage base;
    /// with requireConfigOutside the config folder must not overlap the run's data.
    /// </summary>
    internal static void Configure(string storageBase, string bepinexRoot, string runSource,
        string configRoot = null, bool requireConfigOutside = false)
    {
        Clear();
        string selected = Canonical(storageBase), bepinex = Canonical(bepinexRoot), run = Canonical(runSource);
        string config = string.IsNullOrEmpty(configRoot) ? null : Canonical(configRoot);
        if (!Within(run, selected))
            throw new IOException("Beyond run data must stay under its storage base; originals retained: " + run);
        if (requireConfigOutside && config != null && (Within(config, run) || Within(run, config)))
            throw new IOException("Beyond config must stay outside Beyond local data; originals retained: " + config);
        DetectWine();
        Roots.Add(selected);
        Roots.Add(bepinex);
        Roots.Add(run);
        if (config != null) Roots.Add(config);
        foreach (string root in Roots) RejectLinks(root);
    }

    /// <summary>Forgets the configured roots, as after a failed start.</summary>
    internal static void Clear()
    {
        Roots.Clear();
        Wine = false;
        WineVersion = "";
    }

    /// <summary>
    /// Throws when the path itself, or any existing folder between it and the configured root that
    /// holds it, is a link. Paths that do not exist yet pass; their existing parents are still
    /// checked.
    /// </summary>
    internal static void RejectLinks(string path)
    {
        if (string.IsNullOrEmpty(path)) throw new IOException("Empty Beyond storage path.");
        string full = Canonical(path);
        string stop = null;
        foreach (string root in Roots)
            if (Within(full, root) && (stop == null || root.Length > stop.Length)) stop = root;
        for (string current = full; current != null; current = Path.GetDirectoryName(current))
        {
            if (IsLink(current))
                throw new IOException("Beyond storage path passes through a link; originals retained: " + current);
            // Without a configured root only the path itself is checked.
            if (stop == null || string.Equals(current, stop, PathComparison)) break;
        }
    }

    private static bool IsLink(string path)
    {
        var info = new FileInfo(path);
        if (info.LinkTarget != null) return true;
        if (!info.Exists && !Directory.Exists(path)) return false;
        return (info.Attributes & FileAttributes.ReparsePoint) != 0;
    }

    private static string Canonical(string path)
        => Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

    private static bool Within(string path, string root)
        => string.Equals(path, root, PathComparison) || path.StartsWith(root + Path.DirectorySeparatorChar, PathComparison);

    [DllImport("ntdll.dll", EntryPoint = "wine_get_version", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr wine_get_version();

    private static void DetectWine()
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) return;
        try
        {
            IntPtr version = wine_get_version();
            Wine = true;
            WineVersion = version == IntPtr.Zero ? "" : Marshal.PtrToStringAnsi(version) ?? "";
        }
        catch (DllNotFoundException) { }
        catch (EntryPointNotFoundException) { }
    }
}
