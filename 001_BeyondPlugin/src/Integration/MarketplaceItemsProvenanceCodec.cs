/*
 * Converts provenance records to and from a fixed JSON shape, applying the same rules in both
 * directions. Read checks each field, builds the record and then runs Validate. Write runs
 * Validate first and then emits all five keys, using JSON null for absent values, so Read accepts
 * whatever Write produces. Every violation throws the exception from MarketplaceItemsCodec.Bad
 * rather than returning a partial record.
 */
namespace Beyond.Plugin.Integration;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Globalization;

internal static class MarketplaceItemsProvenanceCodec {
    /// <summary>
    /// A record is empty when it is null, or when every field is unset and WindUsed is false.
    /// Validate rejects an empty record, so one can never be read or written.
    /// </summary>
    internal static bool HasAny(MarketplaceItemsProvenance value) =>
        value != null && (value.Origin != null || value.CraftedAt != null || value.CraftedId != null ||
                          value.PortalSerial.HasValue || value.WindUsed);

    /// <summary>
    /// True only for a token that is present and holds JSON null. A missing key gives a null token
    /// and returns false, so callers can tell a missing key from an explicit null.
    /// </summary>
    private static bool Null(JToken value) => value is not null && value.Type == JTokenType.Null;
    private static string Text(JToken value, int maximum) =>
        Null(value) ? null : MarketplaceItemsCodec.Text(value, maximum, false);
    /// <summary>
    /// Accepts only an integer token that fits in a long. A missing key, a string such as "5", a
    /// float, or an integer outside the long range all throw.
    /// </summary>
    private static long Long(JToken value) {
        if (value == null || value.Type != JTokenType.Integer || !long.TryParse(
                value.ToString(Formatting.None), NumberStyles.AllowLeadingSign,
                CultureInfo.InvariantCulture, out long result))
            throw MarketplaceItemsCodec.Bad();
        return result;
    }
    /// <summary>
    /// Requires exactly 32 lowercase hex digits, with at least one digit other than '0'. Uppercase
    /// letters, dashes, or a string made only of '0' characters return false.
    /// </summary>
    internal static bool GuidN(string value) {
        if (value == null || value.Length != 32) return false;
        bool nonzero = false;
        foreach (char character in value) {
            if (character is not ((>= '0' and <= '9') or (>= 'a' and <= 'f'))) return false;
            nonzero |= character != '0';
        }
        return nonzero;
    }
    /// <summary>
    /// Checks a JSON-number grammar by hand before parsing: an optional minus, an integer part
    /// without leading zeros, an optional fraction and an optional exponent, each needing at least
    /// one digit, with nothing left over. The value must also be finite and within ±1e12. For
    /// example, "01" stops after the '0' with index 1 against length 2, so it fails.
    /// </summary>
    internal static bool NumericTime(string value) {
        if (value == null || value.Length == 0 || value.Length > 48) return false;
        int index = 0;
        if (value[index] == '-' && ++index == value.Length) return false;
        if (value[index] == '0') index++;
        else if (value[index] is >= '1' and <= '9') while (index < value.Length && value[index] is >= '0' and <= '9') index++;
        else return false;
        if (index < value.Length && value[index] == '.') {
            int fraction = ++index;
            while (index < value.Length && value[index] is >= '0' and <= '9') index++;
            if (index == fraction) return false;
        }
        if (index < value.Length && value[index] is 'e' or 'E') {
            index++;
            if (index < value.Length && value[index] is '+' or '-') index++;
            int exponent = index;
            while (index < value.Length && value[index] is >= '0' and <= '9') index++;
            if (index == exponent) return false;
        }
        return index == value.Length && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture,
            out double time) && !double.IsNaN(time) && !double.IsInfinity(time) && Math.Abs(time) <= 1000000000000.0;
    }
    private static void Validate(MarketplaceItemsProvenance value) {
        if (!HasAny(value) || value.CraftedAt != null && !NumericTime(value.CraftedAt) ||
            value.CraftedId != null && !GuidN(value.CraftedId) || value.PortalSerial.HasValue && value.PortalSerial.Value <= 0)
            throw MarketplaceItemsCodec.Bad();
        if (value.Origin != null) {
            MarketplaceItemsOrigin origin = value.Origin;
            // A "mine" origin must have no batch, while a "brew" origin needs a GuidN batch. An
            // owner of 0 is rejected for both kinds.
            if (origin.Owner == 0 || origin.Kind is not ("mine" or "brew") ||
                (origin.Kind == "mine" ? origin.Batch != null : !GuidN(origin.Batch)))
                throw MarketplaceItemsCodec.Bad();
        }
    }
    internal static MarketplaceItemsProvenance Read(JObject json) {
        if (json == null) throw MarketplaceItemsCodec.Bad();
        JObject r = MarketplaceItemsCodec.Object(json.ToString(Formatting.None));
        MarketplaceItemsCodec.Fields(r, "origin", "craftedAt", "craftedId", "portalSerial", "windUsed");
        MarketplaceItemsProvenance result = new() { CraftedAt = Text(r["craftedAt"], 48), CraftedId = Text(r["craftedId"], 32),
            PortalSerial = Null(r["portalSerial"]) ? null : Long(r["portalSerial"]), WindUsed = r["windUsed"]?.Type == JTokenType.Boolean ? (bool)r["windUsed"] : throw MarketplaceItemsCodec.Bad() };
        if (!Null(r["origin"])) {
            // A missing origin key also lands here, because a null token is not a JObject. Only an
            // explicit JSON null skips the origin.
            if (r["origin"] is not JObject o)
                throw MarketplaceItemsCodec.Bad();
            MarketplaceItemsCodec.Fields(o, "kind", "owner", "batch");
            result.Origin = new MarketplaceItemsOrigin { Kind = MarketplaceItemsCodec.Text(o["kind"], 4, false),
                Owner = Long(o["owner"]), Batch = Text(o["batch"], 32) };
        }
        Validate(result);
        return result;
    }
    internal static JObject Write(MarketplaceItemsProvenance value) {
        Validate(value);
        JObject result = new() {
            ["origin"] = value.Origin == null ? JValue.CreateNull() : new JObject {
                ["kind"] = value.Origin.Kind, ["owner"] = value.Origin.Owner, ["batch"] = value.Origin.Batch == null ? JValue.CreateNull() : new JValue(value.Origin.Batch) },
            ["craftedAt"] = value.CraftedAt == null ? JValue.CreateNull() : new JValue(value.CraftedAt),
            ["craftedId"] = value.CraftedId == null ? JValue.CreateNull() : new JValue(value.CraftedId),
            ["portalSerial"] = value.PortalSerial.HasValue ? new JValue(value.PortalSerial.Value) : JValue.CreateNull(),
            ["windUsed"] = value.WindUsed };
        return result;
    }
}
