/*
 * Redirects game save data to a separate test directory and then sets Active. The directory comes
 * from a command-line argument or, failing that, from a marker file in the config folder. With
 * neither present, Apply returns without changing the save path. For three named development
 * profiles, the marker's content must name an existing external copy of local saves. Any failed
 * check throws instead of falling back.
 */
using System; using System.IO; using BepInEx; using BepInEx.Logging;
namespace Beyond.Plugin.Integration;
internal static class TestSaveDirectory
{
    public const string Argument = "-beyond-test-savedir", ProfileMarker = "mellarel.beyond.local-test-saves";
    internal static bool Active { get; private set; }
    public static void Apply(ManualLogSource log)
    {
        string[] arguments = Environment.GetCommandLineArgs();
        int index = Array.IndexOf(arguments, Argument);
        string?directory;
        if (index < 0)
        {
            if (!File.Exists(Path.Combine(Paths.ConfigPath,ProfileMarker))) return;
            // Trailing separators are trimmed first because the parent of a path ending in a
            // separator is that same folder. Once they are gone, root is the folder holding
            // BepInEx, and the default directory is Beyond-Test-Saves inside it.
            string root = Directory.GetParent(Paths.BepInExRootPath.TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar))
                ?.FullName ?? throw new InvalidOperationException("Cannot resolve isolated test profile root.");
            directory = Path.Combine(root,"Beyond-Test-Saves");
            string profile = Path.GetFileName(root);
            if (string.Equals(profile,"Chat-Dev",StringComparison.OrdinalIgnoreCase) ||
                string.Equals(profile,"Empowered-Dev",StringComparison.OrdinalIgnoreCase) ||
                string.Equals(profile,"Market-Dev",StringComparison.OrdinalIgnoreCase))
            {
                // Each profile expects its own final folder name. For example, Market-Dev needs a
                // path ending in local/ms, and Chat-Dev one ending in local/chat-test-saves.
                string localName = string.Equals(profile,"Chat-Dev",StringComparison.OrdinalIgnoreCase)?"chat-test-saves":
                    string.Equals(profile,"Market-Dev",StringComparison.OrdinalIgnoreCase)?"ms":"empowered-test-saves";
                string markerPath = Path.Combine(Paths.ConfigPath,ProfileMarker);
                if ((File.GetAttributes(markerPath)&FileAttributes.ReparsePoint)!=0)
                    throw new InvalidOperationException(profile + " save marker must be an ordinary setting file.");
                string configured = File.ReadAllText(markerPath).Trim();
                if (!Path.IsPathRooted(configured))
                    throw new InvalidOperationException(profile + " requires its external copied Local save directory.");
                // Trimming separators keeps GetFileName from returning an empty name. The
                // StartsWith check then rejects any directory inside the profile folder itself.
                directory = Path.GetFullPath(configured).TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar);
                if (!string.Equals(Path.GetFileName(directory),localName,StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(Path.GetFileName(Path.GetDirectoryName(directory)),"local",StringComparison.OrdinalIgnoreCase) ||
                    directory.StartsWith(root + Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase) ||
                    !Directory.Exists(Path.Combine(directory,"characters_local")) ||
                    !Directory.Exists(Path.Combine(directory,"worlds_local")))
                    throw new InvalidOperationException(profile + " copied Local saves must exist in the external local/" + localName + " directory.");
                // Walks from the save directory up to the filesystem root and refuses any linked
                // folder on the way.
                for (string? scan=directory;scan!=null;scan=Directory.GetParent(scan)?.FullName)
                    if ((File.GetAttributes(scan)&FileAttributes.ReparsePoint)!=0)
                        throw new InvalidOperationException(profile + " copied Local saves cannot use a linked directory.");
            }
        }
        else
        {
            // A trailing argument with no value, or a relative path, throws.
            if (index+1>=arguments.Length || !Path.IsPathRooted(arguments[index+1]))
                throw new ArgumentException("Beyond test save directory must be an absolute path.");
            directory = Path.GetFullPath(arguments[index+1]);
        }
        Directory.CreateDirectory(directory);
        Utils.SetSaveDataPath(directory); Active = true;
        log.LogInfo("Beyond explicit LOCAL test save directory: " + directory + ". Keep test saves Local; cloud sources are separate.");
    }
}
