/*
 * Prepare strips markup tags and collapses whitespace into single spaces. Terms splits a query,
 * truncated to 100 characters, on whitespace. Matches requires every term to occur somewhere in
 * the prepared text, ignoring case and diacritics under the current culture. Text is prepared once
 * and can then be matched against each query's terms.
 */
using System;
using System.Globalization;
using System.Text;

namespace Beyond.Core
{
    // Display formatting is removed before live filtering, so a typed <color=...>
    // cannot scope matching.
    public static class ShopSearch
    {
        public const int MaximumQueryLength = 100;

        public static string Prepare(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            var builder = new StringBuilder(text.Length);
            // The space is deferred until the next visible character, so leading and trailing
            // whitespace vanish. For example, "  a <br> b " becomes "a b", while "<b>red</b>apple"
            // becomes "redapple".
            bool pendingSeparator = false;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                // When TagEnd fails, the '<' is kept as literal text.
                if (c == '<' && TagEnd(text, i, out int end, out bool separates))
                {
                    if (separates && builder.Length > 0) pendingSeparator = true;
                    // Setting i to the '>' index lets the loop increment continue just past the
                    // tag.
                    i = end;
                    continue;
                }
                // Whitespace runs collapse to a single separating space.
                if (char.IsWhiteSpace(c))
                { if (builder.Length > 0) pendingSeparator = true; continue; }
                if (pendingSeparator) { builder.Append(' '); pendingSeparator = false; }
                builder.Append(c);
            }
            return builder.ToString();
        }

        public static string[] Terms(string query)
        {
            if (string.IsNullOrEmpty(query)) return Array.Empty<string>();
            if (query.Length > MaximumQueryLength) query = query.Substring(0, MaximumQueryLength);
            // An empty separator array splits on whitespace. Truncation can cut the last word
            // short.
            return query.Split(Array.Empty<char>(), StringSplitOptions.RemoveEmptyEntries);
        }

        public static bool Matches(string preparedText, string[] terms)
        {
            // No terms matches anything, even empty text.
            if (terms.Length == 0) return true;
            if (string.IsNullOrEmpty(preparedText)) return false;
            // The current culture decides equivalence, so results can differ between cultures.
            var comparer = CultureInfo.CurrentCulture.CompareInfo;
            foreach (var term in terms)
                if (comparer.IndexOf(preparedText, term,
                    CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) < 0)
                    return false;
            return true;
        }

        // Minimal tag scanner: a valid markup name must immediately follow the
        // opening bracket and the tag must close before any other opening bracket.
        private static bool TagEnd(string text, int start, out int end, out bool separates)
        {
            end = start; separates = false;
            int i = start + 1;
            // An optional '/' allows closing tags. The name must then start with a letter or '#'.
            if (i < text.Length && text[i] == '/') i++;
            if (i >= text.Length || (!char.IsLetter(text[i]) && text[i] != '#')) return false;
            int length = 0;
            // The function captures `length` by reference, so it compares against the final name
            // length counted by the loop below.
            bool Is(string value) => length == value.Length &&
                string.Compare(text, i, value, 0, length, StringComparison.OrdinalIgnoreCase) == 0;
            while (i + length < text.Length && (char.IsLetter(text[i + length]) || text[i + length] == '-')) length++;
            // The tag ends at the first '>' and fails if another '<' or the end of text comes
            // first. For example, "<br/>" has the name "br" and separates, while "<b>" does not.
            for (int j = i; j < text.Length; j++)
            {
                if (text[j] == '<') return false;
                if (text[j] == '>') { end = j; separates = Is("br") || Is("space") || Is("page"); return true; }
            }
            return false;
        }
    }
}
