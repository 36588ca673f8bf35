/*
 * Prepares offer descriptions for display by wrapping them into rows that fit a measured width,
 * and builds a short preview from them. TryLines escapes the text, joins a plain row with a
 * following roll row when they fit on one line, and cuts longer rows at the last space that still
 * fits. TryPreview groups each row with a following roll row, lays each group out with TryLines,
 * and stops at a character or row cap. Any measuring failure turns into a false result instead of
 * an exception.
 */
using System;
using System.Collections.Generic;

namespace Beyond.Plugin.Integration;

internal static class MarketplaceRollLayout
{
    /// <summary>
    /// Limits: 65536 description characters, 4096 measure calls per TryLines call, and 1024
    /// characters per measured candidate.
    /// </summary>
    internal const int MaximumCharacters = 65536, MaximumMeasurements = 4096, MaximumCandidate = 1024;

    internal static bool TryLines(
        string description,
        IReadOnlyList<string> rollPrefixes,
        Func<string, float> measure,
        float width,
        out IReadOnlyList<string> result)
    {
        result = Array.Empty<string>();
        // At most four prefixes, each non-empty, at most 128 characters and without '\n'. Width
        // must be finite and between 1 and 960.
        if (measure == null || rollPrefixes == null || rollPrefixes.Count > 4 ||
            !float.IsFinite(width) || width < 1f || width > 960f ||
            !MarketplacePovHoverText.Literal(description, MaximumCharacters, true, out var source))
        {
            return false;
        }
        foreach (var prefix in rollPrefixes)
        {
            if (string.IsNullOrEmpty(prefix) || prefix.Length > 128 || prefix.IndexOf('\n') >= 0)
            {
                return false;
            }
        }
        var measurements = 0;
        bool Roll(string line)
        {
            foreach (var prefix in rollPrefixes)
            {
                if (line.StartsWith(prefix, StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }
        bool Fits(string value)
        {
            // The counter caps measure calls so one description cannot trigger unbounded
            // measuring; going over throws and is caught as false.
            if (unchecked(++measurements) > MaximumMeasurements)
            {
                throw new InvalidOperationException();
            }
            var used = measure.Invoke(value);
            if (!float.IsFinite(used) || used < 0f)
            {
                throw new InvalidOperationException();
            }
            return used <= width;
        }
        try
        {
            var rows = source.Split('\n');
            var output = new List<string>();
            for (var row = 0; row < rows.Length; row++)
            {
                var line = rows[row];
                // A plain row is pulled up onto the same line only when the next row is a roll row
                // and the pair, with one space, is at most 1024 characters.
                if (line.Length > 0 && !Roll(line) && row + 1 < rows.Length && Roll(rows[row + 1]) &&
                    line.Length + rows[row + 1].Length + 1 <= MaximumCandidate)
                {
                    var joined = line + " " + rows[row + 1];
                    if (Fits(joined))
                    {
                        line = joined;
                        row++;
                    }
                }
                if (line.Length == 0)
                {
                    output.Add("");
                    continue;
                }
                for (var offset = 0; offset < line.Length;)
                {
                    var count = Math.Min(MaximumCandidate, line.Length - offset);
                    // The first candidate is the rest of the row, capped at 1024 characters.
                    var accepted = count;
                    if (!Fits(line.Substring(offset, count)))
                    {
                        // Binary search finds the longest prefix that fits. If not even one
                        // character fits, high ends at 0 and the layout fails.
                        var low = 1;
                        var high = count;
                        while (low <= high)
                        {
                            var middle = low + (high - low) / 2;
                            if (Fits(line.Substring(offset, middle)))
                            {
                                accepted = middle;
                                low = middle + 1;
                            }
                            else
                            {
                                high = middle - 1;
                            }
                        }
                        if (high < 1)
                        {
                            throw new InvalidOperationException();
                        }
                        accepted = high;
                    }
                    if (offset + accepted < line.Length)
                    {
                        // The cut moves back to the last space inside the chunk and keeps the
                        // space on the current row. With a width of 100 and 10 per character,
                        // "aaaa bbbbbbbbbb" gives "aaaa " and then "bbbbbbbbbb".
                        var space = line.LastIndexOf(' ', offset + accepted - 1, accepted);
                        if (space > offset)
                        {
                            accepted = space - offset + 1;
                        }
                    }
                    // The final chunk is measured again because the shorter cut must itself fit.
                    if (!Fits(line.Substring(offset, accepted)))
                    {
                        throw new InvalidOperationException();
                    }
                    output.Add(line.Substring(offset, accepted));
                    offset += accepted;
                }
            }
            result = output.AsReadOnly();
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Produces at most 16 laid-out rows and roughly 600 source characters. more is set when
    /// content was left out.
    /// </summary>
    internal static bool TryPreview(
        string description,
        IReadOnlyList<string> prefixes,
        Func<string, float> measure,
        float width,
        out string preview,
        out bool more)
    {
        preview = ""; more = false;
        if (prefixes == null || prefixes.Count > 4)
        {
            return false;
        }
        foreach (var prefix in prefixes)
        {
            if (string.IsNullOrEmpty(prefix) || prefix.Length > 128 || prefix.IndexOf('\n') >= 0)
            {
                return false;
            }
        }
        if (!MarketplacePovHoverText.Literal(description, MaximumCharacters, true, out var source))
        {
            return false;
        }
        var rows = source.Split('\n');
        var output = new List<string>();
        var length = 0;
        for (var row = 0; row < rows.Length; row++)
        {
            var block = rows[row];
            // Only one following row is pulled in, and only when it starts with a prefix, so a
            // roll row stays with the row above it.
            if (row + 1 < rows.Length)
            {
                foreach (var prefix in prefixes)
                {
                    if (rows[row + 1].StartsWith(prefix, StringComparison.Ordinal))
                    {
                        block += "\n" + rows[row = row + 1];
                        break;
                    }
                }
            }
            // Counts a joining newline between blocks. With 590 characters already used, a
            // 10-character block makes 601 and stops the preview.
            if (length + block.Length + (output.Count > 0 ? 1 : 0) > 600)
            {
                more = true;
                break;
            }
            // Each block gets its own TryLines call and therefore its own budget of 4096
            // measurements. A block that fails to lay out fails the whole preview.
            if (!TryLines(block, prefixes, measure, width, out var lines))
            {
                return false;
            }
            // A block that would go past 16 rows is left out entirely rather than cut partway.
            if (output.Count + lines.Count > 16)
            {
                more = true;
                break;
            }
            output.AddRange(lines);
            length += block.Length + 1;
        }
        preview = string.Join("\n", output);
        return true;
    }
}
