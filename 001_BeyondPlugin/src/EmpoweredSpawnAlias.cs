/*
 * Harmony patches on the game console that let spawn accept three Beyond item aliases. Each
 * RunAction prefix checks whether the command is spawn with its alias as the first argument. Only
 * when the command is valid in the context and Achievements.IsCheatedAtAll is true does it parse
 * an amount and run the matching dedicated Beyond command in place of the normal spawn. Every
 * other input returns true, so the game's own handling runs unchanged. Each GetTabOptions postfix
 * adds one alias to spawn's completion list when it is not already there.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using HarmonyLib;
using static Terminal;
using Beyond.Core;

namespace Beyond.Plugin
{
    internal static class EmpoweredSpawnAlias
    {
        /// <summary>
        /// Compared case-insensitively, both in the prefix and in the completion duplicate check.
        /// </summary>
        internal const string Alias = "beyond_rift_tablet";
        [HarmonyPatch(typeof(ConsoleCommand), nameof(ConsoleCommand.RunAction))]
        private static class Spawn
        {
            private static bool Prefix(ConsoleCommand __instance, ConsoleEventArgs args)
            {
                // args[0] is the command word, so a Length below 2 means no item name was typed,
                // and the input is left to the game.
                if (args.Length < 2 || !string.Equals(__instance.Command, "spawn", StringComparison.OrdinalIgnoreCase) || !string.Equals(args[1], Alias, StringComparison.OrdinalIgnoreCase)) return true;
                // When the command isn't valid in this context or cheats aren't confirmed,
                // returning true lets the original spawn handle the name.
                if (!__instance.IsValid(args.Context) || !Achievements.IsCheatedAtAll()) return true;
                // The amount is read from argument index 2 by MirrorSpawnRules, the same rules the
                // Mirroring alias uses. When they reject it, the usage text is shown and returning
                // false skips the game's spawn.
                if (!MirrorSpawnRules.TryAmount(args.Args, 2, out var amount))
                {
                    args.Context.AddString("spawn beyond_rift_tablet [amount]. Amount: 1..100 (default 1); no other arguments. Local host with devcommands and confirmed cheats; use copied test saves.");
                    return false;
                }
                // The invariant culture writes the number as plain digits whatever the local
                // culture is.
                args.Context.TryRunCommand("beyond_rift_tablet " + amount.ToString(CultureInfo.InvariantCulture), silentFail: false);
                // Returning false stops the original RunAction, so the alias never reaches the
                // game's own spawn lookup.
                return false;
            }
        }
        [HarmonyPatch(typeof(ConsoleCommand), nameof(ConsoleCommand.GetTabOptions))]
        private static class Completion
        {
            private static void Postfix(ConsoleCommand __instance, ref List<string> __result)
            {
                if (!string.Equals(__instance.Command, "spawn", StringComparison.OrdinalIgnoreCase)) return;
                // Builds a copy rather than adding to __result in place, so the list returned by
                // the original is not modified. A null result becomes a new list.
                var options = __result == null ? new List<string>() : new List<string>(__result);
                if (!options.Exists(value => string.Equals(value, Alias, StringComparison.OrdinalIgnoreCase))) options.Add(Alias);
                __result = options;
            }
        }
    }

    internal static class MirroringSpawnAlias
    {
        [HarmonyPatch(typeof(ConsoleCommand), nameof(ConsoleCommand.RunAction))]
        private static class Spawn
        {
            private static bool Prefix(ConsoleCommand __instance, ConsoleEventArgs args)
            {
                // MirrorSpawnRules.Matches decides which command and name pairs count as this
                // alias. Everything after that follows the same flow as the rift tablet alias.
                if (args.Length < 2 || !MirrorSpawnRules.Matches(__instance.Command, args[1])) return true;
                if (!__instance.IsValid(args.Context) || !Achievements.IsCheatedAtAll()) return true;
                if (!MirrorSpawnRules.TryAmount(args.Args, 2, out var amount))
                {
                    args.Context.AddString("spawn Beyond_RuneOfMirroring [amount] or beyond_mirroring [amount]. Amount: 1..100 (default 1); no other arguments. Local host with devcommands and confirmed cheats; use copied test saves.");
                    return false;
                }
                args.Context.TryRunCommand("beyond_mirroring " + amount.ToString(CultureInfo.InvariantCulture), silentFail: false);
                return false;
            }
        }
        [HarmonyPatch(typeof(ConsoleCommand), nameof(ConsoleCommand.GetTabOptions))]
        private static class Completion
        {
            private static void Postfix(ConsoleCommand __instance, ref List<string> __result)
            {
                if (!string.Equals(__instance.Command, "spawn", StringComparison.OrdinalIgnoreCase)) return;
                var options = __result == null ? new List<string>() : new List<string>(__result);
                if (!options.Exists(value => string.Equals(value, "Beyond_RuneOfMirroring", StringComparison.OrdinalIgnoreCase))) options.Add("Beyond_RuneOfMirroring");
                __result = options;
            }
        }
    }

    internal static class RecreationSpawnAlias
    {
        [HarmonyPatch(typeof(ConsoleCommand), nameof(ConsoleCommand.RunAction))]
        private static class Spawn
        {
            private static bool Prefix(ConsoleCommand __instance, ConsoleEventArgs args)
            {
                // Same flow as the Mirroring alias, with RecreationSpawnRules supplying both the
                // match and the amount parsing, and beyond_recreation as the target command.
                if (args.Length < 2 || !RecreationSpawnRules.Matches(__instance.Command, args[1])) return true;
                if (!__instance.IsValid(args.Context) || !Achievements.IsCheatedAtAll()) return true;
                if (!RecreationSpawnRules.TryAmount(args.Args, 2, out var amount))
                {
                    args.Context.AddString("spawn Beyond_RuneOfRecreation [amount] or beyond_recreation [amount]. Amount: 1..100 (default 1); no other arguments. Local host with devcommands and confirmed cheats; use copied test saves.");
                    return false;
                }
                args.Context.TryRunCommand("beyond_recreation " + amount.ToString(CultureInfo.InvariantCulture), silentFail: false);
                return false;
            }
        }
        [HarmonyPatch(typeof(ConsoleCommand), nameof(ConsoleCommand.GetTabOptions))]
        private static class Completion
        {
            private static void Postfix(ConsoleCommand __instance, ref List<string> __result)
            {
                if (!string.Equals(__instance.Command, "spawn", StringComparison.OrdinalIgnoreCase)) return;
                var options = __result == null ? new List<string>() : new List<string>(__result);
                if (!options.Exists(value => string.Equals(value, "Beyond_RuneOfRecreation", StringComparison.OrdinalIgnoreCase))) options.Add("Beyond_RuneOfRecreation");
                __result = options;
            }
        }
    }
}
