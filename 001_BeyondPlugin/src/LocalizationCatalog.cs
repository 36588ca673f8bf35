/*
 * Holds English UI strings keyed by a hash of their text, adds per-language translations read from
 * flat JSON, and renders text for a language with English as the fallback. The constructor builds
 * a reverse map from English text to key. Read parses and bounds a file, and Add keeps only
 * entries whose placeholders, $ tokens and tags match their English source. Text and Format look
 * up and fill in a translation. Wire packs a catalogued message and its arguments into a prefixed
 * Base64 JSON array, which Resolve later renders in the language it is given.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Beyond.Plugin;

// Bounded UI catalogue. Writers use English placeholders; visible text is a state-time function.
internal sealed class LocalizationCatalog {
    /// <summary>
    /// Limits used by Read and Compatible: file size in UTF-8 bytes, entries per file, and
    /// characters per translated value.
    /// </summary>
    internal const int MaxFileBytes = 2 * 1024 * 1024, MaxEntries = 8192, MaxText = 8192;
    internal const string WirePrefix = "~beyond-loc1:";
    /// <summary>
    /// NativeTokens matches $-style identifiers and Tags matches anything between angle brackets;
    /// Compatible compares both between source and translation.
    /// </summary>
    private static readonly Regex NativeTokens = new(@"\$[A-Za-z_][A-Za-z_0-9]*", RegexOptions.CultureInvariant);
    private static readonly Regex Tags = new(@"<[^>]*>", RegexOptions.CultureInvariant);
    /// <summary>
    /// An argument that is itself a catalogued message: Format translates it, and Wire encodes it
    /// as a nested array when it can.
    /// </summary>
    internal sealed class Argument(string english, object[] values) {
        internal readonly string English = english; internal readonly object[] Values = values;
    }
    private readonly Dictionary<string, string> _english;
    private readonly Dictionary<string, string> _sourceKeys = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Dictionary<string, string>> _languages = new(StringComparer.OrdinalIgnoreCase);
    internal LocalizationCatalog(Dictionary<string, string> english) {
        _english = english;
        // Every key must equal Key(its text), so two keys can never share a text and _sourceKeys
        // is an exact inverse of _english.
        foreach (var entry in english) { if (entry.Key != Key(entry.Value)) throw new InvalidDataException("English localization key does not match its source."); _sourceKeys[entry.Value] = entry.Key; }
    }
    internal static string Key(string english) {
        using var hash = SHA256.Create();
        var bytes = hash.ComputeHash(Encoding.UTF8.GetBytes(english));
        var key = new StringBuilder("beyond_");
        // The key is "beyond_" plus the first 8 SHA-256 bytes of the UTF-8 text as lowercase hex,
        // 23 characters in all, so it does not depend on culture or run.
        for (var i = 0; i < 8; i++) key.Append(bytes[i].ToString("x2", CultureInfo.InvariantCulture));
        return key.ToString();
    }
    /// <summary>
    /// True when any loaded language has a translation of this text that the predicate accepts;
    /// text that is not catalogued gives false.
    /// </summary>
    internal bool KnownTranslation(string english, Func<string, bool> known) {
        if (!_sourceKeys.TryGetValue(english, out var key)) return false;
        foreach (var language in _languages.Values) if (language.TryGetValue(key, out var value) && known(value)) return true;
        return false;
    }
    internal static Dictionary<string, string> Read(string json) {
        if (Encoding.UTF8.GetByteCount(json) > MaxFileBytes) throw new InvalidDataException("Translation file exceeds 2 MiB.");
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        // MaxDepth 2 rejects nested objects or arrays, and DateParseHandling.None keeps date-like
        // values as plain strings.
        using var reader = new JsonTextReader(new StringReader(json)) { MaxDepth = 2, DateParseHandling = DateParseHandling.None };
        if (!reader.Read() || reader.TokenType != JsonToken.StartObject) throw new InvalidDataException("Expected a flat JSON object.");
        while (reader.Read() && reader.TokenType != JsonToken.EndObject) {
            // The count check runs before the add, so at most MaxEntries entries are kept.
            if (reader.TokenType != JsonToken.PropertyName || result.Count >= MaxEntries) throw new InvalidDataException("Invalid translation entry or too many entries.");
            var key = (string)reader.Value!;
            if (key.Length > 128 || result.ContainsKey(key)) throw new InvalidDataException("Duplicate or oversized translation key.");
            if (!reader.Read() || reader.TokenType != JsonToken.String) throw new InvalidDataException("Translation values must be strings.");
            var value = (string)reader.Value!;
            if (value.Length > MaxText || value.IndexOf('\0') >= 0) throw new InvalidDataException("Translation value exceeds its text bound.");
            result.Add(key, value);
        }
        // The loop also exits when input ends, leaving a token other than EndObject; a further
        // successful Read means content after the object.
        if (reader.TokenType != JsonToken.EndObject || reader.Read()) throw new InvalidDataException("Incomplete JSON or trailing content.");
        return result;
    }
    internal int Add(string language, Dictionary<string, string> entries, Action<string>? warn = null) {
        if (!ValidLanguage(language)) throw new InvalidDataException("Invalid Valheim language filename.");
        // The language table is created even if every entry is then ignored, and accepted entries
        // overwrite earlier ones for the same key, so files can be layered.
        if (!_languages.TryGetValue(language, out var current)) _languages[language] = current = new Dictionary<string, string>(StringComparer.Ordinal);
        var accepted = 0; var ignored = 0;
        foreach (var entry in entries) {
            // Keys must be existing hash keys of English sources; unknown keys and incompatible
            // values are counted, not thrown.
            if (!_english.TryGetValue(entry.Key, out var source) || !Compatible(source, entry.Value)) { ignored++; continue; }
            current[entry.Key] = entry.Value; accepted++;
        }
        if (ignored > 0) warn?.Invoke(language + ": skipped " + ignored + " unknown or invalid translation entries; existing/English text retained.");
        return accepted;
    }
    /// <summary>
    /// Accepts 1 to 64 ASCII letters, digits, underscores, hyphens or spaces; "" is never a
    /// language, so Format with language "" yields English.
    /// </summary>
    internal static bool ValidLanguage(string language) => language.Length is > 0 and <= 64 && language.All(c => c is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9' or '_' or '-' or ' ');
    /// <summary>
    /// Maps shown text back to English: known English is returned as is, otherwise the first equal
    /// translation in this language wins, and null means no match.
    /// </summary>
    internal string? Source(string displayed, string language) {
        if (_sourceKeys.ContainsKey(displayed)) return displayed;
        if (_languages.TryGetValue(language, out var values)) foreach (var value in values) if (value.Value == displayed && _english.TryGetValue(value.Key, out var source)) return source;
        return null;
    }
    internal string Text(string english, string language) {
        if (english is null) return "";
        if (_sourceKeys.TryGetValue(english, out var key) && _languages.TryGetValue(language, out var values) && values.TryGetValue(key, out var text)) return text;
        return english;
    }
    internal string Format(string english, string language, params object[] args) {
        var converted = args;
        // Nested Argument values are first formatted in the same language, recursively, before the
        // outer template uses them.
        if (args.Any(a => a is Argument)) converted = args.Select(arg => arg is Argument inner ? (object)Format(inner.English, language, inner.Values) : arg).ToArray();
        // If the translated template fails with these arguments, the English template is tried,
        // and if that also fails the raw English text is returned.
        try { return string.Format(CultureInfo.CurrentCulture, Text(english, language), converted); }
        catch (FormatException) {
            try { return string.Format(CultureInfo.CurrentCulture, english, converted); }
            catch (FormatException) { return english; }
        }
    }
    internal string Wire(string english, params object[] args) {
        // Text that is not catalogued, or that has more than 16 arguments, is sent as formatted
        // English instead of a wire payload.
        if (!_sourceKeys.TryGetValue(english, out var key) || args.Length > 16) return Format(english, "", args);
        var wire = WirePrefix + Convert.ToBase64String(Encoding.UTF8.GetBytes(Fields(key, args, 0).ToString(Formatting.None)));
        // The 4096-character cap is the same one Resolve enforces.
        return wire.Length <= 4096 ? wire : Format(english, "", args);
    }
    /// <summary>
    /// Builds [key, arg...]. Catalogued nested Arguments become nested arrays up to depth 2; deeper
    /// or uncatalogued ones become formatted English. Primitives keep their JSON type, null becomes
    /// "", and other objects become current-culture strings.
    /// </summary>
    private JArray Fields(string key, object[] args, int depth) {
        var result = new JArray(key);
        foreach (var value in args.Take(16)) {
            if (value is Argument nested && depth < 2 && _sourceKeys.TryGetValue(nested.English, out var nestedKey)) result.Add(Fields(nestedKey, nested.Values, depth + 1));
            else if (value is Argument nested2) result.Add(Format(nested2.English, "", nested2.Values));
            else if (value is null) result.Add("");
            else if (value is string or bool or byte or short or int or long or float or double or decimal) result.Add(JToken.FromObject(value));
            else result.Add(Convert.ToString(value, CultureInfo.CurrentCulture) ?? "");
        }
        return result;
    }
    internal string Resolve(string text, string language) {
        if (text is null) return "";
        // Text without the prefix counts as plain English and is translated directly.
        if (!text.StartsWith(WirePrefix, StringComparison.Ordinal)) return Text(text, language);
        if (text.Length > 4096) return "Beyond notification unavailable.";
        try {
            // Base64, UTF-8 and JSON errors all end in the fixed unavailable message, and MaxDepth
            // 4 bounds the nesting of the decoded array.
            using var reader = new JsonTextReader(new StringReader(Encoding.UTF8.GetString(Convert.FromBase64String(text.Substring(WirePrefix.Length)))))
                { MaxDepth = 4, DateParseHandling = DateParseHandling.None };
            var fields = JArray.Load(reader);
            // Another token after the array counts as trailing content and is refused.
            return reader.Read() ? "Beyond notification unavailable." : ResolveFields(fields, language, 0);
        } catch (Exception e) when (e is JsonException or FormatException or ArgumentException) { return "Beyond notification unavailable."; }
    }
    private string ResolveFields(JArray fields, string language, int depth) {
        // A record needs a first field that is a known English key and 0 to 16 arguments; deeper
        // nesting or an unknown key throws FormatException, which Resolve catches.
        if (depth > 2 || fields.Count is < 1 or > 17 || fields[0].Type != JTokenType.String || !_english.TryGetValue((string)fields[0]!, out var source)) throw new FormatException("Unknown notification template.");
        var args = new object[fields.Count - 1];
        for (var i = 1; i < fields.Count; i++) {
            if (fields[i] is JArray nested) args[i - 1] = ResolveFields(nested, language, depth + 1);
            else if (fields[i] is JValue value && value.Type is JTokenType.Null or JTokenType.Integer or JTokenType.Float or JTokenType.String or JTokenType.Boolean) args[i - 1] = value.Value ?? "";
            else throw new FormatException("Invalid notification argument.");
        }
        // Arguments are rendered in the language passed to Resolve, so the same wire text can
        // appear in any loaded language.
        return Format(source, language, args);
    }
    /// <summary>
    /// Example: source "Hit {0} for {1:N0}" accepts "{1:N0} by {0}", because the sorted placeholder
    /// lists match, but rejects "{1} by {0}", because the format detail differs.
    /// </summary>
    internal static bool Compatible(string source, string translated) {
        if (string.IsNullOrWhiteSpace(translated) && !string.IsNullOrWhiteSpace(source)) return false;
        if (translated.Length > MaxText || translated.IndexOf('\0') >= 0) return false;
        if (!Placeholders(source, out var sourcePlaceholders) || !Placeholders(translated, out var translatedPlaceholders) || !sourcePlaceholders.SequenceEqual(translatedPlaceholders)) return false;
        // $ tokens must match as sorted multisets, so they may be reordered; tags, checked next,
        // must keep their order.
        if (!Tokens(NativeTokens, source).SequenceEqual(Tokens(NativeTokens, translated))) return false;
        return Tags.Matches(source).Cast<Match>().Select(m => m.Value).SequenceEqual(Tags.Matches(translated).Cast<Match>().Select(m => m.Value));
    }
    private static string[] Tokens(Regex pattern, string value) => pattern.Matches(value).Cast<Match>().Select(m => m.Value).OrderBy(t => t, StringComparer.Ordinal).ToArray();
    private static bool Placeholders(string text, out string[] result) {
        var values = new List<string>(); result = Array.Empty<string>();
        for (var i = 0; i < text.Length; i++) {
            var c = text[i]; if (c is not ('{' or '}')) continue;
            // Doubled braces are literal and skipped, while a lone closing brace makes the text
            // malformed.
            if (i + 1 < text.Length && text[i + 1] == c) { i++; continue; } if (c == '}') return false;
            var close = text.IndexOf('}', i + 1); if (close < 0) return false;
            var details = text.Substring(i + 1, close - i - 1); var comma = details.IndexOfAny(new[] { ',', ':' });
            // The index must be plain digits with no sign or spaces and at most 31, and no "{" may
            // appear inside the placeholder.
            if (!int.TryParse(comma < 0 ? details : details.Substring(0, comma), NumberStyles.None, CultureInfo.InvariantCulture, out var index) || index > 31 || details.IndexOf('{') >= 0) return false;
            values.Add(details); i = close;
        }
        result = values.OrderBy(t => t, StringComparer.Ordinal).ToArray(); return true;
    }
}
