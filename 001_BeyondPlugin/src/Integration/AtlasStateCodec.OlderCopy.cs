/*
 * Converts the Atlas progress record between JSON text and AtlasProgress. Read parses within size,
 * depth and duplicate-key limits, checks each field's JSON type, and hands the values to
 * AtlasProgress.TryRestore; any rejection throws InvalidDataException. Write edits a deep copy of
 * the parsed original and reads its own output back through Read, so the text it returns parses.
 */
using System;
using System.IO;
using System.Linq;
using Beyond.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Beyond.Plugin.Integration;

// Keep unknown Atlas fields when the record is rewritten. A malformed, oversized,
// number-cast, or semantically invalid value is retained untouched, rather than
// silently forfeiting the character's strategy.
internal static class AtlasStateCodec
{
    /// <summary>
    /// Bound in characters, checked on read and again on the text Write produces.
    /// </summary>
    internal const int MaximumLength = 32768;

    internal static AtlasProgress Read(string json, out JObject original)
    {
        if (json.Length > MaximumLength)
            throw new InvalidDataException("Atlas record exceeds its bound; original retained.");
        using StringReader text = new(json);
        using JsonTextReader reader = new(text) { MaxDepth = 16, DateParseHandling = DateParseHandling.None,
            FloatParseHandling = FloatParseHandling.Double };
        original = JObject.Load(reader, new JsonLoadSettings { DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error });
        if (reader.Read()) throw new InvalidDataException("Trailing Atlas data; original retained.");
        JObject document = original;
        // Number and Text demand the exact JSON token type, so "5" or 5.0 is rejected rather than
        // converted.
        long Number(string field)
        {
            if (document[field]?.Type != JTokenType.Integer) throw new InvalidDataException($"Invalid Atlas {field}; original retained.");
            return document[field].Value<long>();
        }
        string Text(string field)
        {
            if (document[field]?.Type != JTokenType.String) throw new InvalidDataException($"Invalid Atlas {field}; original retained.");
            return document[field].Value<string>();
        }
        // The nodes array may hold at most 120 strings, each at most 48 characters.
        if (document["nodes"] is not JArray nodes || nodes.Count > 120
            || nodes.Any(node => node.Type != JTokenType.String || node.Value<string>().Length > 48))
            throw new InvalidDataException("Invalid Atlas allocation; original retained.");
        // Checked casts turn values outside int range into OverflowException instead of wrapping.
        int schema = checked((int)Number("schema"));
        // Schema 1 records may lack the empowered and corrupted bonuses, which then count as 0;
        // later schemas must include them.
        int Bonus(string field) => schema == 1 && document[field] == null ? 0 : checked((int)Number(field));
        string focus = Text("focus");
        // The round-trip comparison rejects text that parses but is not the exact member name,
        // such as numeric text.
        if (!Enum.TryParse(focus, false, out AtlasAffixFocus allocationFocus) || allocationFocus.ToString() != focus)
            throw new InvalidDataException("Unknown Atlas focus; original retained.");
        if (!AtlasProgress.TryRestore(schema, Text("catalogue"), checked((int)Number("earned")),
            checked((int)Number("developerGranted")), Bonus("empoweredEarned"), Bonus("corruptedEarned"), Number("revision"),
            nodes.Values<string>(), allocationFocus, out AtlasProgress progress, out string error))
            throw new InvalidDataException(error);
        return progress;
    }

    internal static string Write(AtlasProgress progress, JObject original)
    {
        // A deep copy keeps unknown fields and leaves the caller's original unchanged, and the
        // schema is always written as 3.
        JObject document = original == null ? new JObject() : (JObject)original.DeepClone();
        document["schema"] = 3;
        document["catalogue"] = progress.CatalogueRevision;
        document["earned"] = progress.Earned;
        document["developerGranted"] = progress.DeveloperGranted;
        document["empoweredEarned"] = progress.EmpoweredEarned;
        document["corruptedEarned"] = progress.CorruptedEarned;
        document["revision"] = progress.Revision;
        document["focus"] = progress.Allocation.Focus.ToString();
        document["nodes"] = new JArray(progress.Allocation.Nodes);
        string json = document.ToString(Formatting.None);
        if (json.Length > MaximumLength) throw new InvalidDataException("Atlas record exceeds its bound; original retained.");
        // Reading the output back makes Write throw on anything Read would reject.
        Read(json, out _);
        return json;
    }
}
