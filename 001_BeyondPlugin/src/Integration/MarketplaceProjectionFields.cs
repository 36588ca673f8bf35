/*
 * Converts "fields" maps in a projection JSON tree between two forms. The flat form is keyed
 * "Type::field", each entry an object holding declaringType, field, value and an optional
 * statusDefinition. The grouped form is {encoding, types}, with values nested by type and then
 * field as one- or two-element arrays. Visit copies the tree recursively and converts a map only
 * where its parent has string type and module members; Compact allows only flat to grouped, Expand
 * only the reverse. ReadMap parses raw JSON strictly and converts one map, and every path enforces
 * node, depth, size, order and text limits, throwing InvalidDataException tagged with a code that
 * FailureCode reads back.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Beyond.Plugin.Integration
{
    internal static class MarketplaceProjectionFields
    {
        /// <summary>
        /// Counters filled while compacting: Maps counts grouped maps produced, and Fields counts
        /// the entries placed in them.
        /// </summary>
        internal sealed class Statistics
        {
            internal int Maps;
            internal int Fields;
        }
        /// <summary>
        /// Built to throw on invalid UTF-16, so an unpaired surrogate in ReadMap input raises an
        /// encoder exception during byte counting rather than being replaced.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);

        internal const string Encoding = "known-fields-grouped-v1";
        private const int MaximumFields = 512;
        private const int MaximumGroups = 128;
        private const int MaximumNodes = 65536;
        private const int MaximumDepth = 64;
        /// <summary>
        /// Applied to ReadMap input twice, once as a character count and once as a UTF-8 byte
        /// count.
        /// </summary>
        private const int MaximumBytes = 16 * 1024 * 1024;

        internal static JObject CompactCaptureDonor(
            JObject source,
            out Statistics statistics)
        {
            // A donor must carry a boolean projectionComplete. When it is false, the donor is
            // returned as an unconverted deep copy with zero statistics.
            if (source == null || source["projectionComplete"]?.Type != JTokenType.Boolean)
                throw Bad();
            if (!(bool)source["projectionComplete"])
            {
                statistics = new Statistics();
                return (JObject)source.DeepClone();
            }
            return (JObject)Compact(source, out statistics);
        }

        internal static JToken Compact(JToken source, out Statistics statistics)
        {
            statistics = new Statistics();
            int nodes = 0;
            // Each call starts its own node counter.
            JToken result = Visit(source, false, statistics, ref nodes, 0);
            // The result is checked again because grouping adds levels (types, type, field,
            // array), so the output can exceed limits that the input walk passed.
            CheckBounds(result);
            return result;
        }
        internal static JToken Expand(JToken source)
        {
            int nodes = 0;
            JToken result = Visit(source, true, new Statistics(), ref nodes, 0);
            CheckBounds(result);
            return result;
        }
        internal static JObject ReadMap(string json, bool compact)
        {
            if (json == null || json.Length > MaximumBytes ||
                Utf8.GetByteCount(json) > MaximumBytes)
                throw Bad();

            // A syntax pre-check with depth 64 and a limit of 2,000,000 runs before the parser
            // builds any tree.
            MarketplaceItemsJsonSyntax.Check(
                json, MaximumDepth, 2_000_000);
            using (JsonTextReader reader = new JsonTextReader(new StringReader(json))
            { MaxDepth = MaximumDepth, DateParseHandling = DateParseHandling.None,
              FloatParseHandling = FloatParseHandling.Decimal })
            {
                // Duplicate property names are an error rather than last-wins, and a successful
                // reader.Read() after the object means trailing content, which is rejected.
                JObject source = JToken.ReadFrom(reader, new JsonLoadSettings {
                    DuplicatePropertyNameHandling =
                        DuplicatePropertyNameHandling.Error }) as JObject;
                if (source == null || reader.Read())
                    throw Bad();
                CheckBounds(source);
                // The flag describes the input. True means the JSON is in grouped form and is
                // expanded; false means it is flat and is grouped, with the statistics discarded.
                JObject result = compact
                    ? ExpandMap(source)
                    : CompactMap(source, new Statistics());
                CheckBounds(result);
                return result;
            }
        }

        private static JToken Visit(JToken token, bool expand,
            Statistics statistics, ref int nodes, int depth)
        {
            // A missing child throws ValueKind. JSON null arrives as a Null-typed token and is
            // accepted by the switch below.
            if (token == null)
                throw Bad("ValueKind");
            if (++nodes > MaximumNodes)
                throw Bad("NodeLimit");
            if (depth > MaximumDepth)
                throw Bad("DepthLimit");
            if (token is JObject obj)
            {
                JObject result = new JObject();
                foreach (JProperty p in obj.Properties())
                {
                    JToken value = p.Value;
                    // A fields object is a candidate for conversion only when its sibling type and
                    // module members are both strings; otherwise it is copied like any other
                    // object.
                    if (p.Name == "fields" && value is JObject fields &&
                        obj["type"]?.Type == JTokenType.String &&
                        obj["module"]?.Type == JTokenType.String)
                    {
                        bool grouped = HasGroupedEnvelope(fields);
                        bool known = IsKnownFields(fields);
                        // A grouped map is expanded and then visited again in expand mode, so
                        // grouped maps nested in its values are expanded too. Meeting a grouped
                        // map while compacting throws FieldDirection.
                        if (grouped)
                        {
                            if (!expand)
                                throw Bad("FieldDirection");
                            result.Add(p.Name, Visit(
                                ExpandMap(fields), true, statistics,
                                ref nodes, depth + 1));
                            continue;
                        }
                        // A flat map is visited first so that nested maps compact too, and is then
                        // grouped; meeting one while expanding throws FieldDirection. A map that
                        // is neither kind, such as an empty object, is copied unchanged.
                        if (known)
                        {
                            if (expand)
                                throw Bad("FieldDirection");
                            result.Add(p.Name, CompactMap(
                                (JObject)Visit(fields, false,
                                    statistics, ref nodes, depth + 1),
                                statistics));
                            continue;
                        }
                    }
                    result.Add(p.Name, Visit(value, expand, statistics,
                        ref nodes, depth + 1));
                }
                return result;
            }
            if (token is JArray items)
            {
                JArray result = new JArray();
                foreach (JToken child in items)
                    result.Add(Visit(child, expand, statistics,
                        ref nodes, depth + 1));
                return result;
            }
            // Only plain scalar kinds are copied; any other token type throws Shape.
            switch (token.Type)
            {
                case JTokenType.String:
                case JTokenType.Integer:
                case JTokenType.Float:
                case JTokenType.Boolean:
                case JTokenType.Null:
                    return token.DeepClone();
                default:
                    throw Bad();
            }
        }
        private static bool HasGroupedEnvelope(JObject fields)
        {
            // Either key alone marks the map as grouped, and ExpandMap then rejects it unless the
            // whole envelope is valid.
            return fields.Property("encoding", StringComparison.Ordinal) != null ||
                fields.Property("types", StringComparison.Ordinal) != null;
        }
        private static bool IsKnownFields(JObject fields)
        {
            bool any = false, borrowed = false;
            foreach (JProperty p in fields.Properties())
            {
                // An entry counts as flat when its name contains "::" or its value object has
                // declaringType or field. A map that mixes flat and other entries throws
                // MixedFieldMap.
                bool known = p.Name.Contains("::") ||
                    p.Value is JObject value &&
                    (value.Property("declaringType",
                        StringComparison.Ordinal) != null ||
                     value.Property("field",
                        StringComparison.Ordinal) != null);
                any |= known;
                borrowed |= !known;
            }
            if (any && borrowed)
                throw Bad("MixedFieldMap");
            return any;
        }
        private static JObject CompactMap(JObject fields, Statistics statistics)
        {
            // Entries must already be unique and sorted by type then field, as Ordered enforces,
            // so the grouped output keeps that order and passes ExpandMap's own order check.
            if (fields.Count > MaximumFields)
                throw Bad("FieldCount");
            JObject groups = new JObject();
            string priorType = null, priorName = null;
            foreach (JProperty p in fields.Properties())
            {
                if (!(p.Value is JObject value))
                    throw Bad();
                // Only these keys are allowed, and value plus both names are required, giving
                // three or four members. For example, {declaringType:"A", field:"b", value:1}
                // under key "A::b" becomes types.A.b = [1].
                Keys((JObject)value, "declaringType", "field", "value",
                    "statusDefinition");
                int count = value.Count;
                if (count < 3 || count > 4 || value["value"] == null)
                    throw Bad();
                string type = Name(value["declaringType"]);
                string field = Name(value["field"]);
                // The key must equal the rebuilt type and field joined by "::", otherwise
                // FieldIdentity is thrown.
                if (p.Name != type + "::" + field)
                    throw Bad("FieldIdentity");
                Ordered(type, field, ref priorType, ref priorName);
                // A type seen for the first time opens a new group; at most 128 groups are
                // allowed.
                if (!(groups[type] is JObject names))
                {
                    if (groups.Count >= MaximumGroups)
                        throw Bad();
                    names = new JObject();
                    groups.Add(type, names);
                }
                // The value always goes first in the array and statusDefinition, when present,
                // second; ExpandMap reads them back by position.
                JArray values = new JArray(value["value"].DeepClone());
                if (value.Property("statusDefinition",
                    StringComparison.Ordinal) != null)
                    values.Add(value["statusDefinition"].DeepClone());
                names.Add(field, values);
                statistics.Fields++;
            }
            statistics.Maps++;
            return new JObject { ["encoding"] = Encoding, ["types"] = groups };
        }
        private static JObject ExpandMap(JObject compact)
        {
            Keys(compact, "encoding", "types");
            // The envelope must be exactly encoding plus types, with the encoding string equal to
            // the constant.
            if (compact.Count != 2 ||
                (string)compact["encoding"] != Encoding ||
                !(compact["types"] is JObject groups) ||
                groups.Count > MaximumGroups)
                throw Bad();
            JObject fields = new JObject();
            string priorType = null, priorName = null;
            foreach (JProperty group in groups.Properties())
            {
                // Wrapping the group name in a JValue reuses Name's text checks for type and field
                // names in the grouped form.
                string type = Name(new JValue(group.Name));
                if (!(group.Value is JObject names) || names.Count == 0 ||
                    names.Count > MaximumFields)
                    throw Bad();
                foreach (JProperty field in names.Properties())
                {
                    string name = Name(new JValue(field.Name));
                    Ordered(type, name, ref priorType, ref priorName);
                    // Checking the running count caps the total across all groups at 512, not just
                    // each group.
                    if (fields.Count >= MaximumFields ||
                        !(field.Value is JArray values) ||
                        values.Count < 1 || values.Count > 2)
                        throw Bad();
                    JObject compactValue = new JObject {
                        ["declaringType"] = type,
                        ["field"] = name,
                        ["value"] = values[0].DeepClone()
                    };
                    if (values.Count == 2)
                        compactValue.Add("statusDefinition", values[1].DeepClone());
                    fields.Add(type + "::" + name, compactValue);
                }
            }
            return fields;
        }
        private static void Keys(JObject value, params string[] names)
        {
            // Only rejects unexpected keys; callers check that the required keys are present.
            if (value.Properties().Any(property => !names.Contains(
                property.Name, StringComparer.Ordinal)))
                throw Bad("Shape");
        }

        /// <summary>
        /// Recounts a finished tree on its own, since the output of a conversion can be deeper or
        /// larger than its input.
        /// </summary>
        private static void CheckBounds(JToken token)
        {
            int nodes = 0;
            void Walk(JToken value, int depth)
            {
                if (++nodes > MaximumNodes) throw Bad("NodeLimit");
                if (depth > MaximumDepth) throw Bad("DepthLimit");
                if (value is JObject obj)
                {
                    foreach (JProperty p in obj.Properties())
                        Walk(p.Value, depth + 1);
                    return;
                }
                if (value is JArray array)
                {
                    foreach (JToken child in array)
                        Walk(child, depth + 1);
                    return;
                }
                switch (value.Type)
                {
                    case JTokenType.String:
                    case JTokenType.Integer:
                    case JTokenType.Float:
                    case JTokenType.Boolean:
                    case JTokenType.Null:
                        return;
                    default:
                        throw Bad("Shape");
                }
            }
            Walk(token, 0);
        }

        private static string Name(JToken token)
        {
            // A non-string token throws Shape; only problems with the text itself throw FieldText.
            if (token?.Type != JTokenType.String)
                throw Bad();
            string value = (string)token ?? throw Bad();
            // A name must be 1 to 4096 characters long and contain no "::" and no control,
            // surrogate or format characters.
            if (value.Length < 1 || value.Length > 4096 ||
                value.Contains("::") || value.Any(c => char.IsControl(c) ||
                char.IsSurrogate(c) || char.GetUnicodeCategory(c) ==
                UnicodeCategory.Format))
                throw Bad("FieldText");
            return value;
        }
        private static void Ordered(string type, string name,
            ref string priorType, ref string priorName)
        {
            // The first pair always passes. After that, type must not decrease, and within one
            // type the name must strictly increase by ordinal comparison. For example, ("A","b")
            // then ("A","a") throws FieldOrder, while ("A","b") then ("B","a") passes.
            int order = priorType == null
                ? 1 : StringComparer.Ordinal.Compare(type, priorType);
            if (order < 0 || order == 0 && StringComparer.Ordinal.Compare(
                name, priorName) <= 0)
                throw Bad("FieldOrder");
            priorType = type;
            priorName = name;
        }
        /// <summary>
        /// Reads the code attached by Bad. Only the listed codes are returned; anything else,
        /// including exceptions raised elsewhere, gives null.
        /// </summary>
        internal static string FailureCode(Exception error)
        {
            string code = error.Data[
                "MarketplaceProjectionCode"] as string;
            return code is "Shape" or "ValueKind" or "NodeLimit" or
                "DepthLimit" or "FieldCount" or "FieldOrder" or
                "FieldDirection" or "MixedFieldMap" or "FieldIdentity"
                or "FieldText" ? code : null;
        }

        /// <summary>
        /// Stores the code in Exception.Data under the key FailureCode reads; the default code is
        /// Shape.
        /// </summary>
        private static InvalidDataException Bad(string code = "Shape") =>
            new InvalidDataException(
                "The reviewed field projection has an unsupported or " +
                "ambiguous shape.") {
                    Data = { ["MarketplaceProjectionCode"] = code }
                };

    }
}
