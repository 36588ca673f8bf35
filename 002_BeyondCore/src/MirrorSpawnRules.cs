/*
 * Recognises a spawn command for the mirror rune alias regardless of case and parses an optional
 * amount.
 */
using System;
using System.Collections.Generic;

namespace Beyond.Core;

public static class MirrorSpawnRules
{
    public const string Alias = "Beyond_RuneOfMirroring";
    public const int MaximumAmount = 100;

    public static bool Matches(string command, string? item) =>
        string.Equals(command, "spawn", StringComparison.OrdinalIgnoreCase) &&
        string.Equals(item, Alias, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// At most one argument may follow start, and none means 1. Only digits are accepted, with no
    /// sign or spaces, in the range 1 to 100: "007" parses as 7, while "+7" fails.
    /// </summary>
    public static bool TryAmount(IReadOnlyList<string> args, int start, out int amount)
    {
        amount = 0;
        if (start < 0 || start > args.Count || args.Count - start > 1)
            return false;
        if (start == args.Count)
        {
            amount = 1;
            return true;
        }
        return int.TryParse(args[start], System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out amount) &&
            amount >= 1 && amount <= MaximumAmount;
    }
}
