/*
 * Turns a stored socket-kind string and an optional sigil list into numbered preview rows, or
 * returns false for malformed input. The kind string is a prefix of up to four 'c', 'd' or 'r'
 * characters followed only by 'p' characters, at most 32 of them. visibleCount selects how many
 * rows appear, and sigils attach to rows by position.
 */
namespace Beyond.Plugin.Integration;

using System;
using System.Collections.Generic;

internal static class MarketplaceItemsSocketPreview {
    /// <summary>
    /// 36 equals the four prefix kinds plus 32 'p' sockets.
    /// </summary>
    internal const int MaximumSockets = 36;
    internal const int MaximumSigilId = 128;
    internal const int MaximumStoredContents = 4643;

    internal static bool TryRead(string storedKinds, IReadOnlyList<string> contents,
        int? visibleCount, out Row[] rows) {
        rows = Array.Empty<Row>();
        storedKinds ??= "";
        if (storedKinds.Length > MaximumSockets || contents is { Count: > MaximumSockets } ||
            visibleCount is < 0 or > MaximumSockets)
            return false;
        string canonical = storedKinds;
        // A lone digit is shorthand for that many 'r' kinds, so "3" becomes "rrr", with no 'p'
        // sockets.
        if (canonical.Length == 1 && canonical[0] is >= '0' and <= '4')
            canonical = new string('r', canonical[0] - '0');
        int prefix = 0;
        while (prefix < canonical.Length && canonical[prefix] != 'p') {
            if (canonical[prefix] is not ('c' or 'd' or 'r')) return false;
            prefix++;
        }
        if (prefix > 4 || canonical.Length - prefix > 32) return false;
        for (int index = prefix; index < canonical.Length; index++)
            if (canonical[index] != 'p') return false;
        int displayed = visibleCount ?? canonical.Length;
        int storedLength = canonical.Length - prefix;
        // The row count must lie between the number of 'p' characters and the full string length.
        // For "cdpp" with visibleCount 3: prefix is 2, storedLength 2 and emptyCount 1, giving
        // rows 1 'c', 2 'p' and 3 'p'.
        if (displayed > canonical.Length || displayed < storedLength || contents != null && contents.Count > displayed)
            return false;
        int emptyCount = displayed - storedLength;
        if (emptyCount > prefix) return false;
        var result = new Row[displayed];
        for (int index = 0; index < displayed; index++) {
            string sigil = contents != null && index < contents.Count ? contents[index] : null;
            if (sigil != null && !Identifier(sigil)) return false;
            result[index] = new(index + 1, index < emptyCount ? canonical[index] : 'p', sigil);
        }
        rows = result;
        return true;
    }
    /// <summary>
    /// Any kind other than 'c' or 'd', including 'p', maps to "runic".
    /// </summary>
    internal static string ApiKind(char kind) => kind switch { 'c' => "corrupted", 'd' => "divine", _ => "runic" };
    private static bool Identifier(string value) {
        if (value.Length is < 1 or > MaximumSigilId) return false;
        foreach (char character in value)
            if (character is not ((>= 'a' and <= 'z') or (>= 'A' and <= 'Z') or
                    (>= '0' and <= '9') or '-' or '.' or '_'))
                return false;
        return true;
    }
    internal sealed class Row {
        internal int Index { get; }
        internal char Kind { get; }
        internal string Sigil { get; }
        internal Row(int index, char kind, string sigil) { Index = index; Kind = kind; Sigil = sigil; }
    }
}
