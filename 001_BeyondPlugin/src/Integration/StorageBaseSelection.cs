using System.IO;

namespace Beyond.Plugin.Integration;

/// <summary>
/// Picks the folder under which Beyond keeps its local data: BEYOND_LOCAL_DATA when it is set,
/// otherwise the user's local application data folder. ProfileDataStore.Location then checks that
/// the result lies outside the BepInEx installation or exported profile.
/// </summary>
internal static class StorageBaseSelection
{
    internal static string Select(string localData, string overrideBase, string bepinexRoot, bool dedicated)
    {
        if (string.IsNullOrWhiteSpace(overrideBase)) return localData;
        // A relative override would resolve against the game's working folder, which may sit
        // inside the installation, so it is refused rather than guessed.
        if (!Path.IsPathFullyQualified(overrideBase))
            throw new IOException("BEYOND_LOCAL_DATA must be an absolute persistent external base"
                + (dedicated ? " on this dedicated server" : "") + "; BepInEx root: " + bepinexRoot);
        return Path.GetFullPath(overrideBase);
    }
}
