/*
 * Maps a provenance record onto at most five flat string metadata entries and back. ReadKnown
 * parses the recognized entries, and Append adds them to a caller's dictionary. Both methods pass
 * the record through the JSON codec's Write and Read, so the codec's Validate rules also govern
 * metadata. Bounds limits the entry count, key and value lengths, and total UTF-8 size of every
 * dictionary these methods accept or produce.
 */
namespace Beyond.Plugin.Integration;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

internal static class MarketplaceItemsProvenanceMetadata {
    private static readonly string[] Keys = ["pt.work.origin", "pt.work.made", "pt.work.made.id",
        "pt.work.portal", "pt.work.wind-used"];

    internal static bool Recognizes(string key) => Keys.Contains(key, StringComparer.Ordinal);
    private static void Bounds(Dictionary<string, string> data) {
        // A key that matches a recognized key only when case is ignored, such as "PT.work.origin",
        // is rejected. The byte total counts both keys and values. An encoder failure is turned
        // into the codec's Bad error.
        if (data == null || data.Count > 128) throw MarketplaceItemsCodec.Bad();
        int bytes = 0;
        try {
            foreach (KeyValuePair<string, string> entry in data) {
                if (entry.Key == null || entry.Value == null || entry.Key.Length > 128 || entry.Value.Length > 32768 ||
                    (!Recognizes(entry.Key) && Keys.Contains(entry.Key, StringComparer.OrdinalIgnoreCase)))
                    throw MarketplaceItemsCodec.Bad();
                bytes += MarketplaceItemsCodec.Utf8.GetByteCount(entry.Key) + MarketplaceItemsCodec.Utf8.GetByteCount(entry.Value);
                if (bytes > 65536) throw MarketplaceItemsCodec.Bad();
            }
        } catch (EncoderFallbackException) {
            throw MarketplaceItemsCodec.Bad();
        }
    }
    /// <summary>
    /// Accepts only the canonical decimal form, because the parsed number must print back to the
    /// same text, so "007" and "+5" fail. With positive set, the value must be above zero;
    /// otherwise only zero is refused.
    /// </summary>
    private static long Integer(string value, bool positive) {
        if (value.Length > 20 || !long.TryParse(value, NumberStyles.AllowLeadingSign,
                CultureInfo.InvariantCulture, out long result) || (positive ? result <= 0 : result == 0) ||
            result.ToString(CultureInfo.InvariantCulture) != value)
            throw MarketplaceItemsCodec.Bad();
        return result;
    }
    internal static MarketplaceItemsProvenance ReadKnown(Dictionary<string, string> data) {
        Bounds(data);
        // The copy uses ordinal comparison, so lookups match Recognizes exactly whatever comparer
        // the caller's dictionary uses.
        Dictionary<string, string> values = new(data, StringComparer.Ordinal);
        // Returns null, not an empty record, when none of the five keys is present.
        if (!values.Keys.Any(Recognizes))
            return null;
        MarketplaceItemsProvenance result = new();
        if (values.TryGetValue("pt.work.origin", out string origin)) {
            // The origin is kind:owner or kind:owner:batch. The limit of 58 is 4 characters for
            // the kind, 20 for a signed long owner, 32 for the batch and 2 colons.
            if (origin == null || origin.Length > 58)
                throw MarketplaceItemsCodec.Bad();
            string[] parts = origin.Split(':');
            if (parts.Length is not (2 or 3))
                throw MarketplaceItemsCodec.Bad();
            result.Origin = new MarketplaceItemsOrigin { Kind = parts[0], Owner = Integer(parts[1], false),
                Batch = parts.Length == 3 ? parts[2] : null };
        }
        if (values.TryGetValue("pt.work.made", out string crafted))
            result.CraftedAt = crafted ?? throw MarketplaceItemsCodec.Bad();
        if (values.TryGetValue("pt.work.made.id", out string craftedId))
            result.CraftedId = craftedId ?? throw MarketplaceItemsCodec.Bad();
        if (values.TryGetValue("pt.work.portal", out string portal))
            result.PortalSerial = Integer(portal ?? throw MarketplaceItemsCodec.Bad(), true);
        if (values.TryGetValue("pt.work.wind-used", out string wind)) {
            // Append writes this key only as "1" when wind is used, so any other text is an error.
            if (wind != "1")
                throw MarketplaceItemsCodec.Bad();
            result.WindUsed = true;
        }
        // Write runs the codec's Validate, so a bad kind, batch, timestamp or serial throws here.
        return MarketplaceItemsProvenanceCodec.Read(MarketplaceItemsProvenanceCodec.Write(result));
    }
    internal static void Append(MarketplaceItemsProvenance value, Dictionary<string, string> result) {
        if (result == null)
            throw MarketplaceItemsCodec.Bad();
        if (value == null)
            return;
        // The round trip makes an invalid record throw before result is touched.
        MarketplaceItemsProvenance safe = MarketplaceItemsProvenanceCodec.Read(
            MarketplaceItemsProvenanceCodec.Write(value));
        Dictionary<string, string> additions = new(StringComparer.Ordinal);
        if (safe.Origin != null) {
            MarketplaceItemsOrigin origin = safe.Origin;
            additions.Add("pt.work.origin", origin.Kind + ":" + origin.Owner.ToString(CultureInfo.InvariantCulture) +
                (origin.Batch == null ? "" : ":" + origin.Batch));
        }
        if (safe.CraftedAt != null) additions.Add("pt.work.made", safe.CraftedAt);
        if (safe.CraftedId != null) additions.Add("pt.work.made.id", safe.CraftedId);
        if (safe.PortalSerial.HasValue) additions.Add("pt.work.portal",
            safe.PortalSerial.Value.ToString(CultureInfo.InvariantCulture));
        if (safe.WindUsed) additions.Add("pt.work.wind-used", "1");
        if (result.Count + additions.Count > 128)
            throw MarketplaceItemsCodec.Bad();
        // Refuses a dictionary that already carries provenance, so existing entries are never
        // replaced.
        if (result.Keys.Any(Recognizes) || additions.Keys.Any(result.ContainsKey))
            throw new InvalidOperationException("Existing provenance metadata cannot be overwritten.");
        // Limits are checked on a copy, and result changes only after Bounds passes. On any
        // failure result stays exactly as it was.
        Dictionary<string, string> test = new(result, StringComparer.Ordinal);
        foreach (KeyValuePair<string, string> addition in additions)
            test.Add(addition.Key, addition.Value);
        Bounds(test);
        foreach (KeyValuePair<string, string> addition in additions)
            result.Add(addition.Key, addition.Value);
    }
}
