/*
 * Converts Atlas progress between its JSON record and AtlasProgress and refuses anything it cannot
 * validate exactly. ReadDocument bounds the text and parses it strictly. Read checks the JSON type
 * of each known field and passes the values to AtlasProgress.TryRestore. Write serialises progress
 * back as schema 3 and carries over the unknown fields of the original document.
 * PrepareAllocationReset rebuilds a stored record with no nodes and a revision raised by one.
 * Write reads its own output back through Read before returning it, so it only returns text that
 * Read accepts.
 */
using System;
using System.IO;
using System.Linq;
using Beyond.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Beyond.Plugin.Integration
{
    internal static class AtlasStateCodec
    {
        /// <summary>
        /// Limit on the record's length in UTF-16 characters, checked on input in ReadDocument and
        /// on output in Write.
        /// </summary>
        internal const int MaximumLength = 32768;

        /// <summary>
        /// Returns the unique-reward percentage from the allocation's effects. It returns 0 when
        /// there is no record, a change is pending, the record needs a topology rebuild, or reading
        /// throws one of the listed exception types. Any other exception still propagates.
        /// </summary>
        internal static int RewardUniqueChance(string json, bool pending)
        {
            if (json == null || pending)
            {
                return 0;
            }

            try
            {
                var progress = Read(json, out _);
                return progress.RequiresTopologyRebuild
                    ? 0
                    : progress.Allocation.Effects[AtlasStat.UniqueRewardChancePercent];
            }
            catch (Exception error) when (
                error is JsonException
                || error is InvalidDataException
                || error is OverflowException
                || error is ArgumentException
                || error is InvalidOperationException
                || error is InvalidCastException
                || error is FormatException)
            {
                return 0;
            }
        }

        /// <summary>
        /// Returns the restored progress and exposes the parsed document through original, so
        /// callers can keep fields this method does not interpret. Every failure is thrown as an
        /// exception and no partial result is returned.
        /// </summary>
        internal static AtlasProgress Read(string json, out JObject original)
        {
            original = ReadDocument(json);
            var document = original;
            // Each reader requires the exact token type, so the string "5" or the float 5.0 is
            // rejected rather than converted.
            long Number(string field)
            {
                var value = document[field];
                if (value == null || value.Type != JTokenType.Integer)
                {
                    throw new InvalidDataException($"Invalid Atlas {field}; original retained.");
                }

                return value.Value<long>();
            }

            string Text(string field)
            {
                var value = document[field];
                if (value == null || value.Type != JTokenType.String)
                {
                    throw new InvalidDataException($"Invalid Atlas {field}; original retained.");
                }

                return value.Value<string>();
            }

            // The nodes field must be an array of at most 120 strings, each at most 48 characters
            // long. A missing or non-array field fails the same way.
            var nodes = original["nodes"] as JArray;
            if (nodes == null || nodes.Count > 120 || nodes.Any(node =>
                node.Type != JTokenType.String || node.Value<string>().Length > 48))
            {
                throw new InvalidDataException("Invalid Atlas allocation; original retained.");
            }

            int schema;

            // Bonus counters may be missing only in schema 1 records, where they read as 0. For
            // this to work, schema is assigned before the TryRestore arguments call Bonus.
            int Bonus(string field)
            {
                if (schema == 1 && document[field] == null)
                {
                    return 0;
                }

                return checked((int)Number(field));
            }
            var focusText = Text("focus");
            // Enum.TryParse also accepts numeric text such as "1" and comma-joined names.
            // Requiring the parsed value to print back as the same text allows only one exact
            // member name.
            if (!Enum.TryParse(focusText, false, out AtlasAffixFocus focus) || focus.ToString() != focusText)
            {
                throw new InvalidDataException("Unknown Atlas focus; original retained.");
            }

            // The checked cast throws OverflowException when the 64-bit value does not fit in an
            // int, instead of truncating it.
            schema = checked((int)Number("schema"));
            if (!AtlasProgress.TryRestore(
                schema,
                Text("catalogue"),
                checked((int)Number("earned")),
                checked((int)Number("developerGranted")),
                Bonus("empoweredEarned"),
                Bonus("corruptedEarned"),
                Number("revision"),
                nodes.Values<string>(),
                focus,
                out var restored,
                out var reason))
            {
                throw new InvalidDataException(reason);
            }

            return restored;
        }

        /// <summary>
        /// The parse fails on nesting deeper than 16 and on a repeated property name. Date-like
        /// strings stay strings and floats become decimal.
        /// </summary>
        private static JObject ReadDocument(string json)
        {
            if (json.Length > MaximumLength)
            {
                throw new InvalidDataException("Atlas record exceeds its bound; original retained.");
            }

            using (var text = new StringReader(json))
            using (var reader = new JsonTextReader(text)
            {
                MaxDepth = 16,
                DateParseHandling = DateParseHandling.None,
                FloatParseHandling = FloatParseHandling.Decimal
            })
            {
                var document = JObject.Load(reader, new JsonLoadSettings
                {
                    DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error,
                });
                // A further successful Read after JObject.Load means more content follows the
                // object, for example two objects back to back.
                if (reader.Read())
                {
                    throw new InvalidDataException("Trailing Atlas data; original retained.");
                }

                return document;
            }
        }

        /// <summary>
        /// With no stored record, it starts from fresh progress. Otherwise it validates the
        /// counters under the stored schema, then restores them again as schema 3 with the revision
        /// raised by one.
        /// </summary>
        internal static string PrepareAllocationReset(string json, out AtlasProgress target)
        {
            if (json == null)
            {
                target = AtlasProgress.Create().WithReset();
                return Write(target, null);
            }

            var original = ReadDocument(json);
            var document = original;
            long Number(string field)
            {
                var value = document[field];
                if (value == null || value.Type != JTokenType.Integer)
                {
                    throw new InvalidDataException($"Invalid Atlas {field}; original retained.");
                }

                return value.Value<long>();
            }

            string Text(string field)
            {
                var value = document[field];
                if (value == null || value.Type != JTokenType.String)
                {
                    throw new InvalidDataException($"Invalid Atlas {field}; original retained.");
                }

                return value.Value<string>();
            }

            int schema;
            int Bonus(string field)
            {
                if (schema == 1 && document[field] == null)
                {
                    return 0;
                }

                return checked((int)Number(field));
            }
            // The stored catalogue is only checked for shape, because both restores below replace
            // it with beyond-atlas-7. The stored nodes are never read and become an empty list.
            var catalogue = Text("catalogue");
            if (string.IsNullOrWhiteSpace(catalogue) || catalogue.Length > 128)
            {
                throw new InvalidDataException("Invalid Atlas catalogue; no reset applied.");
            }

            var focusText = Text("focus");
            if (!Enum.TryParse(focusText, false, out AtlasAffixFocus focus) || focus.ToString() != focusText)
            {
                throw new InvalidDataException("Unknown Atlas focus; original retained.");
            }

            schema = checked((int)Number("schema"));
            if (!AtlasProgress.TryRestore(
                schema,
                "beyond-atlas-7",
                checked((int)Number("earned")),
                checked((int)Number("developerGranted")),
                Bonus("empoweredEarned"),
                Bonus("corruptedEarned"),
                Number("revision"),
                Array.Empty<string>(),
                focus,
                out var legacy,
                out var reason))
            {
                throw new InvalidDataException(reason);
            }

            // For example, a stored revision of 41 gives a target revision of 42, and
            // long.MaxValue overflows and throws.
            if (!AtlasProgress.TryRestore(
                3,
                "beyond-atlas-7",
                legacy.Earned,
                legacy.DeveloperGranted,
                legacy.EmpoweredEarned,
                legacy.CorruptedEarned,
                checked(legacy.Revision + 1),
                Array.Empty<string>(),
                focus,
                out target,
                out reason))
            {
                throw new InvalidDataException(reason);
            }

            return Write(target, original);
        }

        /// <summary>
        /// Sets the known fields on a deep copy of original, so the caller's document is left
        /// unchanged, and always writes schema 3.
        /// </summary>
        internal static string Write(AtlasProgress progress, JObject original)
        {
            var document = original == null ? new JObject() : (JObject)original.DeepClone();
            document["schema"] = 3;
            document["catalogue"] = progress.CatalogueRevision;
            document["earned"] = progress.Earned;
            document["developerGranted"] = progress.DeveloperGranted;
            document["empoweredEarned"] = progress.EmpoweredEarned;
            document["corruptedEarned"] = progress.CorruptedEarned;
            document["revision"] = progress.Revision;
            document["focus"] = progress.Allocation.Focus.ToString();
            document["nodes"] = new JArray(progress.Allocation.Nodes);
            var text = document.ToString(Formatting.None);
            if (text.Length > MaximumLength)
            {
                throw new InvalidDataException("Atlas record exceeds its bound; original retained.");
            }

            Read(text, out _);
            return text;
        }
    }
}
