/*
 * Returns the player that the passive-tree plugin has designated as a Balrog's provoker, or null
 * so that callers keep their ordinary targeting. On the first Balrog query, and only then, it
 * tries to bind that plugin's static ProvokerOf method. It binds the method only if the plugin's
 * assembly file has the SHA-256 hash recorded for the installed plugin version. Any setup failure
 * logs a warning and leaves the reader null. An exception thrown later by the reader disables it
 * for the rest of the session.
 */
namespace Beyond.Plugin.World;

using System;
using System.IO;
using System.Security.Cryptography;
using BepInEx.Bootstrap;
using Beyond.Plugin.Integration;

/// <summary>
/// Matches a selectable exact Path of Valheiman ProvokerOf product.
/// Other PoV releases fall back to ordinary target acquisition.
/// </summary>
internal static class BalrogAggro
{
    static bool _attempted;
    static Func<Character, Character> _read;

    internal static Player Provoker(Character source)
    {
        if (!BalrogCreatures.Is(source)) return null;
        if (!_attempted)
        {
            // The flag is set before the attempt, so a failed setup is not retried on later calls.
            _attempted = true;
            try
            {
                var stats = Pov6Compatibility.Require("Balrog passive-tree aggro", "stats");
                var plugin = Chainloader.PluginInfos[BeyondPlugin.PathOfValheimanGuid];
                string hash = PovBinaryCompatibility.AssemblyHash(plugin.Metadata.Version.ToString());
                if (hash.Length == 0)
                    throw new InvalidOperationException("Requires an inspected Path of Valheiman build.");
                using (var file = File.OpenRead(stats.Location))
                using (var sha = SHA256.Create())
                {
                    // BitConverter produces uppercase hex with dashes, and the dashes are stripped
                    // here, so the ordinal comparison below matches only a recorded hash written
                    // in the same uppercase form.
                    string actual = BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "");
                    if (actual != hash)
                        throw new NotSupportedException("The PoV binary differs from its inspected aggro reader.");
                }
                var query = stats.GetType("PassiveTree.Provoke", true);
                var method = Pov6Compatibility.StaticMethod(
                    query, "ProvokerOf", typeof(Character), typeof(Character));
                _read = (Func<Character, Character>)Delegate.CreateDelegate(
                    typeof(Func<Character, Character>), method);
            }
            catch (Exception error)
            {
                BeyondPlugin.Instance?.WarnForWorld(
                    "Balrog passive-tree aggro unavailable; ordinary targeting retained: " +
                    error.GetBaseException().Message);
            }
        }
        if (_read == null) return null;
        // A provoker that is not a Player comes back as null, just as when there is no provoker.
        try { return _read(source) as Player; }
        catch (Exception error)
        {
            // Clearing the delegate means every later call returns null without retrying.
            _read = null;
            BeyondPlugin.Instance?.WarnForWorld(
                "Balrog passive-tree aggro reader stopped; ordinary targeting retained: " +
                error.GetBaseException().Message);
            return null;
        }
    }
}
