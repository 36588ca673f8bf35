/*
 * Scans a donor JSON tree for objects that carry a string "unsupported" member and turns each into
 * a Cause. A Cause holds a sanitized reason code, the nearest string type, the top-level section
 * it sits under, and up to three declaringType.field steps. Read walks the tree with an explicit
 * stack, drops duplicates by Key, keeps at most 16 causes, and stops with a budget cause past
 * 65536 nodes or depth 64. It sorts graph_ reasons first, and Code and Plain sanitize all text
 * before it reaches Key or Description.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Beyond.Plugin.Integration
{
    internal static class MarketplaceProjectionDiagnostics
    {
        internal sealed class Cause
        {
            internal string Reason { get; }
            internal string Type { get; }
            internal string Source { get; }
            internal string FieldPath { get; }
            /// <summary>
            /// Key leaves out Source and FieldPath, so two causes that differ only there count as
            /// duplicates in Read.
            /// </summary>
            internal string Key => "Cause/" + Reason + "/" + Type;
            /// <summary>
            /// Empty type and field parts are omitted, and the joined text is sanitized again and
            /// cut to 256 characters.
            /// </summary>
            internal string Description => Plain(Reason + "; source=" +
                Source + (Type.Length == 0 ? "" : "; type=" + Type) +
                (FieldPath.Length == 0 ? "" : "; fields=" + FieldPath), 256);
            internal Cause(string reason, string type, string source,
                string fields)
            {
                Reason = Code(reason);
                Type = Plain(type, 96);
                Source = Plain(source, 32);
                FieldPath = Plain(fields, 96);
            }
        }

        internal static Cause[] Read(JToken donor)
        {
            if (donor == null)
                return Array.Empty<Cause>();
            List<Cause> result = new List<Cause>();
            HashSet<string> seen = new HashSet<string>(
                StringComparer.Ordinal);
            void Add(Cause cause)
            {
                // The first cause with a given key wins. A key is marked seen even after 16 causes
                // are held, so later causes are discarded either way.
                if (seen.Add(cause.Key) && result.Count < 16)
                    result.Add(cause);
            }
            Stack<(JToken Value, int Depth)> stack =
                new Stack<(JToken, int)>();
            stack.Push((donor, 0));
            int visited = 0;
            while (stack.Count > 0)
            {
                var current = stack.Pop();
                // Exceeding 65536 popped tokens or depth 64 adds one budget cause and abandons the
                // rest of the walk, returning what was gathered so far.
                if (++visited > 65536 || current.Depth > 64)
                {
                    Add(new Cause("diagnostic_budget_limit", "",
                        "diagnostic", ""));
                    break;
                }
                if (current.Value is JObject view)
                {
                    if (view["unsupported"]?.Type == JTokenType.String)
                    {
                        string source = "donor", type = "";
                        List<string> path = new List<string>();
                        // Climbs from the flagged object upward; stopping at donor.Parent means
                        // the donor itself is included in the climb.
                        for (JToken node = view;
                             node != null && node != donor.Parent;
                             node = node.Parent)
                        {
                            if (node is JObject owner)
                            {
                                // Because the climb goes upward, the type taken is that of the
                                // nearest enclosing object with a string type, starting with the
                                // flagged object itself.
                                if (type.Length == 0 &&
                                    owner["type"]?.Type ==
                                        JTokenType.String)
                                    type = (string)owner["type"];
                                // Steps are collected innermost first and capped at three, so with
                                // deeper nesting the outermost steps are the ones left out.
                                if (owner["declaringType"]?.Type ==
                                        JTokenType.String &&
                                    owner["field"]?.Type ==
                                        JTokenType.String &&
                                    path.Count < 3)
                                    path.Add((string)owner[
                                        "declaringType"] + "." +
                                        (string)owner["field"]);
                            }
                            // Only a property sitting directly on the donor with one of these four
                            // names sets source; otherwise it stays "donor".
                            if (node is JProperty owned &&
                                ReferenceEquals(owned.Parent, donor) &&
                                owned.Name is "sharedData" or
                                    "runtimeDefinitions" or
                                    "summonDefinition" or
                                    "equipmentDefinitions")
                                source = owned.Name;
                        }
                        // Reversed so the path reads from outer to inner.
                        path.Reverse();
                        Add(new Cause((string)view["unsupported"],
                            type, source, string.Join(" > ", path)));
                    }
                    // Properties and items are pushed in reverse so they pop in document order,
                    // which ties first-wins deduplication to document order.
                    foreach (JProperty property in
                        view.Properties().Reverse())
                        stack.Push((property.Value, current.Depth + 1));
                }
                else if (current.Value is JArray list)
                {
                    for (int i = list.Count - 1; i >= 0; i--)
                        stack.Push((list[i], current.Depth + 1));
                }
            }
            // Reasons starting with graph_ sort before all others, then everything is ordered by
            // Key ordinally.
            return result
                .OrderBy(cause => cause.Reason.StartsWith(
                    "graph_", StringComparison.Ordinal) ? 0 : 1)
                .ThenBy(cause => cause.Key, StringComparer.Ordinal)
                .ToArray();
        }
        private static string Code(string text)
        {
            int length = text.Length;
            // A reason that is empty, longer than 96 characters, or contains anything but
            // lowercase ASCII letters, digits and underscore collapses to
            // "unsupported_native_projection". For example, "Bad-Code" becomes that fallback.
            return length < 1 || length > 96 || !text.All(c =>
                c >= 'a' && c <= 'z' || c >= '0' && c <= '9' ||
                c == '_') ? "unsupported_native_projection" : text;
        }
        /// <summary>
        /// Drops control, surrogate and format characters and angle brackets, then keeps only the
        /// first maximum characters that remain.
        /// </summary>
        private static string Plain(string text, int maximum) =>
            new string(text.Where(c => !char.IsControl(c) &&
                !char.IsSurrogate(c) && c != '<' && c != '>' &&
                char.GetUnicodeCategory(c) !=
                    System.Globalization.UnicodeCategory.Format)
                .Take(maximum).ToArray());
    }
}
