/*
 * Enumerates every file path a recovery folder can hold, each at its longest possible name, so
 * RecoveryFilePaths.Validate can check the folder before files are written; Temporary builds and
 * checks one real temporary path of the same shape.
 */
using System.Collections.Generic;
using System.IO;

namespace Beyond.Plugin.Integration
{
    internal static class RiftResetPathBudget
    {
        internal static IEnumerable<string> Candidates(string folder)
        {
            var primary = Path.Combine(folder, "active-v1.json");
            yield return primary;
            yield return primary + ".tmp";
            yield return primary + ".bak";
            // Has the same length as a name from Temporary, because Guid "N" format gives 32 hex
            // digits.
            yield return Path.Combine(folder,
                ".r-" + new string('f', 32) + ".tmp");
            yield return Path.Combine(folder, "history",
                new string('f', 32) + ".json");
            // Two 32-character parts joined by '-' make this the longest name listed.
            yield return Path.Combine(folder, "clean",
                new string('f', 32) + "-" + new string('f', 32) + ".json");
        }

        internal static void Validate(string folder)
        {
            foreach (var path in Candidates(folder))
                RecoveryFilePaths.Validate(path);
        }

        internal static string Temporary(string folder)
        {
            var path = Path.Combine(folder, ".r-" + System.Guid.NewGuid().ToString("N") + ".tmp");
            RecoveryFilePaths.Validate(path);
            return path;
        }
    }
}
