/*
 * Parses, validates and rewrites a bounded JSON prophecy ledger. ReadDocument parses the text
 * strictly, and Read accepts only four exact schema/catalogue pairs, applies per-version size and
 * array limits, and turns the rows into the values passed to ProphecyProgress.Restore. Write first
 * re-reads the original, deep-clones it and overwrites the known fields with schema 4 values. It
 * keeps unrecognised fields on rows it can still match by slot position, recipe id, stream id or
 * packet id, and moves those of dropped recipes and packets into retired archives. It then
 * re-reads its own output, so every write passes the same checks as a load.
 */
using System;
using System.IO;
using System.Linq;
using Beyond.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
namespace Beyond.Plugin.Integration
{
    internal static class ProphecyStateCodec
    {
        /// <summary>
        /// Sizes are checked both as UTF-16 characters and as UTF-8 bytes: schema 1 is held to the
        /// legacy bound, schemas 2 and 3 to the previous bound, and every record to MaximumLength.
        /// </summary>
        internal const int LegacyMaximumLength = 262144;
        internal const int PreviousMaximumLength = 524288;
        internal const int MaximumLength = 655360;
        internal static JObject ReadDocument(string json)
        {
            // Both counts matter: 400000 'é' characters pass the length check but encode to 800000
            // UTF-8 bytes and are rejected.
            if (json == null || json.Length > MaximumLength || System.Text.Encoding.UTF8.GetByteCount(json) > MaximumLength) throw new InvalidDataException("Prophecy record exceeds its native bound; original retained.");
            using var stream = new StringReader(json);
            // Nesting is capped at 20 levels, and dates and floats are not reinterpreted; Number
            // still refuses any non-integer token later.
            using var reader = new JsonTextReader(stream) { MaxDepth = 20, DateParseHandling = DateParseHandling.None, FloatParseHandling = FloatParseHandling.Decimal };
            // Duplicate property names throw instead of letting the last one win.
            var loaded = JObject.Load(reader, new JsonLoadSettings { DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error });
            // JObject.Load stops after the root object, so any further token means trailing
            // content and fails the record.
            if (reader.Read()) throw new InvalidDataException("Trailing prophecy record data; original retained.");
            return loaded;
        }
        internal static ProphecyProgress Read(string json, out JObject original)
        {
            original = ReadDocument(json);
            int schema = Int(original, "schema");
            string catalogue = Text(original, "catalogue");
            // Only exact pairs are accepted: schema 4 with catalogue "beyond-prophecies-3" is
            // rejected by the next check.
            bool legacy = schema == 1 && catalogue == "beyond-prophecies-1";
            bool previous2 = schema == 2 && catalogue == "beyond-prophecies-2";
            bool previous3 = schema == 3 && catalogue == "beyond-prophecies-3";
            if (!legacy && !previous2 && !previous3 && (schema != 4 || catalogue != "beyond-prophecies-4")) throw new InvalidDataException("Unsupported prophecy schema/catalogue pair; original retained.");
            // Older schemas keep tighter bounds: a 600000-byte schema 2 record passes ReadDocument
            // but fails here.
            if (legacy && (json.Length > LegacyMaximumLength || System.Text.Encoding.UTF8.GetByteCount(json) > LegacyMaximumLength)) throw new InvalidDataException("The original prophecy record exceeds its legacy bound; original retained.");
            if ((previous2 || previous3) && (json.Length > PreviousMaximumLength || System.Text.Encoding.UTF8.GetByteCount(json) > PreviousMaximumLength)) throw new InvalidDataException("The previous prophecy record exceeds its historical schema bound; original retained.");
            // A schema 1 record must not carry lifetime, because the legacy Restore overload takes
            // no lifetime value and Write adds the field on promotion.
            if (legacy && original["lifetime"] != null) throw new InvalidDataException("An original prophecy field conflicts with lifetime promotion; original retained.");
            // At most 4 slots are read, each needing string reward and lens fields.
            var slots = Array(original, "slots", 4).Select(token => Object(token, "slot")).Select(row => new ProphecySelection(Text(row, "reward"), Text(row, "lens"))).ToArray();
            // The unlock limit is 5, 12 or 11 for schemas 1 to 3, and the count of lens
            // definitions for schema 4.
            string[] unlocks = Array(original, "unlocks", legacy ? 5 : previous2 ? 12 : previous3 ? 11 : ProphecyLensRules.Definitions.Count).Select(token => String(token, "lens unlock")).ToArray();
            // The recipe limit is 800, 2448 or 2244 for schemas 1 to 3, and
            // ProphecyCatalogue.RecipeLimit for schema 4.
            var rows = Array(original, "recipes", legacy ? 800 : previous2 ? 2448 : previous3 ? 2244 : ProphecyCatalogue.RecipeLimit).Select(token => Object(token, "recipe")).Select(row =>
            {
                return new ProphecyRecipe(Int(row, "slot"), Text(row, "reward"), Text(row, "lens"), Number(row, "progress"), Int(row, "remainder"), Int(row, "charges"), Int(row, "counter"));
            }).ToArray();
            var streams = Array(original, "streams", 128).Select(token => Object(token, "stream")).Select(row => new ProphecyStream(Text(row, "id"), Number(row, "sequence"))).ToArray();
            // The payload Select is deferred, so each payload string is checked only when that
            // sequence is enumerated, and that failure is an InvalidDataException the catch below
            // does not wrap.
            var pending = Array(original, "pending", 32).Select(token => Object(token, "pending packet")).Select(row => new ProphecyPacket(Text(row, "id"), Text(row, "event"), Int(row, "slot"), Text(row, "reward"), Text(row, "lens"), Int(row, "floor"), Int(row, "tier"), Int(row, "charges"), Array(row, "payloads", 32).Select(token => String(token, "native item payload")))).ToArray();
            try
            {
                // Schema 1 uses the overload without lifetime, and every other schema must supply
                // lifetime as an integer.
                return legacy
                    ? ProphecyProgress.Restore(schema, catalogue, Number(original, "revision"), Number(original, "favor"), Int(original, "xpRemainder"), slots, unlocks, rows, streams, pending)
                    : ProphecyProgress.Restore(schema, catalogue, Number(original, "revision"), Number(original, "favor"), Number(original, "lifetime"), Int(original, "xpRemainder"), slots, unlocks, rows, streams, pending);
            }
            catch (Exception error) when (error is ArgumentException or OverflowException)
            {
                // ArgumentException and OverflowException from Restore are rewrapped with the
                // original as the inner exception, and other exception types pass through
                // unchanged.
                throw new InvalidDataException("Unsupported or corrupt prophecy ledger; original retained.", error);
            }
        }
        internal static string Write(ProphecyProgress progress, JObject original)
        {
            // Same as the three-argument overload, with the validated document discarded.
            return Write(progress, original, out _);
        }
        internal static string Write(ProphecyProgress progress, JObject original, out JObject validatedDocument)
        {
            // The original is checked again from its compact text, so a document changed since it
            // was loaded cannot be merged. A null original starts from an empty object.
            if (original != null) Read(original.ToString(Formatting.None), out _);
            // The clone leaves the caller's object untouched and keeps unknown top-level fields.
            JObject document = original == null ? new JObject() : (JObject)original.DeepClone();
            // The output is always promoted to schema 4, whatever version it was read from.
            document["schema"] = 4;
            document["catalogue"] = "beyond-prophecies-4";
            document["revision"] = progress.Revision;
            document["favor"] = progress.FavorUnits;
            document["lifetime"] = progress.LifetimeFavorUnits;
            document["xpRemainder"] = progress.XpRemainder;
            // Slots are matched by position: slot 0 keeps the unknown fields of old slot 0, and
            // slots beyond the old count start empty.
            var oldSlots = Rows(document, "slots");
            document["slots"] = new JArray(progress.Slots.Select((slot, index) =>
            {
                JObject row = index < oldSlots.Length ? Clone(oldSlots[index]) : new JObject();
                row["reward"] = slot.RewardId;
                row["lens"] = slot.LensId;
                return row;
            }));
            document["unlocks"] = new JArray(progress.Unlocks);
            // Old recipes are keyed by catalogue recipe id, and two old rows mapping to the same
            // id make ToDictionary throw ArgumentException.
            var oldRecipes = Rows(document, "recipes").ToDictionary(row => ProphecyCatalogue.RecipeId(Int(row, "slot"), Text(row, "reward"), Text(row, "lens")), StringComparer.Ordinal);
            document["recipes"] = new JArray(progress.Recipes.Select(recipe =>
            {
                // The known fields are overwritten after cloning, so only unrecognised keys of the
                // old row carry over.
                JObject row = oldRecipes.TryGetValue(recipe.Id, out JObject previous) ? Clone(previous) : new JObject();
                row["slot"] = recipe.Slot;
                row["reward"] = recipe.RewardId;
                row["lens"] = recipe.LensId;
                row["progress"] = recipe.ProgressUnits;
                row["remainder"] = recipe.Remainder;
                row["charges"] = recipe.Charges;
                row["counter"] = recipe.Counter;
                return row;
            }));
            var retiredRecipeFields = document["retiredRecipeFields"] as JObject;
            // The archive may be absent or an object, and any other JSON value there stops the
            // write.
            if (document["retiredRecipeFields"] != null && retiredRecipeFields == null) throw new InvalidDataException("Unknown prophecy recipe archive shape; original retained.");
            foreach (var previous in oldRecipes)
            {
                // Old recipes still present were already merged above.
                if (progress.Recipes.Any(recipe => recipe.Id == previous.Key)) continue;
                var extra = Clone(previous.Value);
                // Example: a dropped row holding the seven known fields plus note "x" is archived
                // as {"note":"x"} under its id, and a row with only known fields is not archived.
                foreach (string key in new[] { "slot", "reward", "lens", "progress", "remainder", "charges", "counter" }) extra.Remove(key);
                if (!extra.HasValues) continue;
                retiredRecipeFields ??= new JObject();
                // The same id with identical content is accepted, so writing one state twice does
                // not fail, but differing content stops the write.
                if (retiredRecipeFields[previous.Key] != null && !JToken.DeepEquals(retiredRecipeFields[previous.Key], extra)) throw new InvalidDataException("Conflicting opaque prophecy recipe evidence; original retained.");
                retiredRecipeFields[previous.Key] = extra;
            }
            // The archive is written only if it already existed or gained an entry, so ledgers
            // without extras get no empty object.
            if (retiredRecipeFields != null) document["retiredRecipeFields"] = retiredRecipeFields;
            // Streams are matched by id with ordinal comparison, and duplicate ids make
            // ToDictionary throw.
            var oldStreams = Rows(document, "streams").ToDictionary(row => Text(row, "id"), StringComparer.Ordinal);
            document["streams"] = new JArray(progress.Streams.Select(stream =>
            {
                JObject row = oldStreams.TryGetValue(stream.Id, out JObject previous) ? Clone(previous) : new JObject();
                row["id"] = stream.Id;
                row["sequence"] = stream.Sequence;
                return row;
            }));
            // Packets are matched by id, and their payload list is always replaced as a whole.
            var oldPackets = Rows(document, "pending").ToDictionary(row => Text(row, "id"), StringComparer.Ordinal);
            document["pending"] = new JArray(progress.Pending.Select(packet =>
            {
                JObject row = oldPackets.TryGetValue(packet.PacketId, out JObject previous) ? Clone(previous) : new JObject();
                row["id"] = packet.PacketId;
                row["event"] = packet.EventId;
                row["slot"] = packet.Slot;
                row["reward"] = packet.RewardId;
                row["lens"] = packet.LensId;
                row["floor"] = packet.Floor;
                row["tier"] = packet.RewardTier;
                row["charges"] = packet.Charges;
                row["payloads"] = new JArray(packet.Payloads);
                return row;
            }));
            var retiredPacketFields = document["retiredPacketFields"] as JObject;
            // Packets use the same archive rules as recipes, under their own key.
            if (document["retiredPacketFields"] != null && retiredPacketFields == null) throw new InvalidDataException("Unknown prophecy packet archive shape; original retained.");
            foreach (var previous in oldPackets)
            {
                if (progress.Pending.Any(packet => packet.PacketId == previous.Key)) continue;
                var extra = Clone(previous.Value);
                foreach (string key in new[] { "id", "event", "slot", "reward", "lens", "floor", "tier", "charges", "payloads" }) extra.Remove(key);
                if (!extra.HasValues) continue;
                retiredPacketFields ??= new JObject();
                if (retiredPacketFields[previous.Key] != null && !JToken.DeepEquals(retiredPacketFields[previous.Key], extra)) throw new InvalidDataException("Conflicting opaque prophecy packet evidence; original retained.");
                retiredPacketFields[previous.Key] = extra;
            }
            if (retiredPacketFields != null) document["retiredPacketFields"] = retiredPacketFields;
            string text = document.ToString(Formatting.None);
            // The written text must pass schema 4 limits, and validatedDocument is the parse of
            // exactly the returned text.
            Read(text, out var validated);
            validatedDocument = validated;
            return text;
        }
        private static JObject Clone(JObject row)
        {
            return (JObject)row.DeepClone();
        }
        private static JObject[] Rows(JObject document, string field)
        {
            // A missing or non-array field yields no rows, unlike Array, because Write may start
            // from an empty document.
            if (!(document[field] is JArray rows)) return System.Array.Empty<JObject>();
            return rows.Select(token => Object(token, field)).ToArray();
        }
        private static JObject Object(JToken token, string field)
        {
            // The field name in the message identifies which collection held the non-object
            // element.
            return token as JObject ?? throw new InvalidDataException("Invalid prophecy " + field + "; original retained.");
        }
        private static JArray Array(JObject row, string field, int maximum)
        {
            // A missing field, a non-array value and an array over the maximum are all rejected
            // alike.
            if (!(row[field] is JArray rows) || rows.Count > maximum) throw new InvalidDataException("Invalid prophecy " + field + "; original retained.");
            return rows;
        }
        private static string String(JToken token, string field)
        {
            // Only JSON strings are accepted, and numbers or nulls are not converted to text.
            if (token.Type != JTokenType.String) throw new InvalidDataException("Invalid prophecy " + field + "; original retained.");
            return token.Value<string>();
        }
        private static string Text(JObject row, string field)
        {
            if (row[field] == null || row[field].Type != JTokenType.String) throw new InvalidDataException("Invalid prophecy " + field + "; original retained.");
            return row[field].Value<string>();
        }
        private static long Number(JObject row, string field)
        {
            // Only integer tokens pass, so 1.0 is refused, and integers beyond the long range fail
            // in Value<long> and are rewrapped.
            if (row[field] == null || row[field].Type != JTokenType.Integer) throw new InvalidDataException("Invalid prophecy " + field + "; original retained.");
            try { return row[field].Value<long>(); }
            catch (Exception error) when (error is OverflowException or InvalidCastException) { throw new InvalidDataException("Out-of-range prophecy " + field + "; original retained.", error); }
        }
        private static int Int(JObject row, string field)
        {
            long value = Number(row, field);
            // Values that fit a long but not an int are refused: 3000000000 fails here.
            if (value is < int.MinValue or > int.MaxValue) throw new InvalidDataException("Out-of-range prophecy " + field + "; original retained.");
            return (int)value;
        }
    }
}
