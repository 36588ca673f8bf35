/*
 * Supporting types for catalogue capture: two reference-identity comparers, a projection context
 * that tracks visual references and visited objects by identity, a holder for ascension damage and
 * growth arrays, and the legacy context's cached builders. Definition and Reference validate their
 * input through the codec, build typed JSON, memoise it, and stamp it with one lazily computed
 * tunables fingerprint.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using PassiveTree;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Beyond.Core;
using MarketplaceCodec = Beyond.Plugin.Integration.MarketplaceItemsCodec;

namespace Beyond.Plugin.Integration
{
    internal static partial class MarketplaceItems
    {
        /// <summary>
        /// The constructor stores the given arrays as they are, without copying them.
        /// </summary>
        private sealed class LocalAscensionDamage
        {
            internal readonly float[] Damage;
            internal readonly float[] Growth;

            internal LocalAscensionDamage(float[] damage, float[] growth)
            {
                Damage = damage;
                Growth = growth;
            }
        }

        /// <summary>
        /// RuntimeHelpers.GetHashCode ignores any overridden Equals or GetHashCode, so two distinct
        /// rows that compare equal are still treated as different keys.
        /// </summary>
        private sealed class AscensionRowIdentity : IEqualityComparer<object>
        {
            internal static readonly AscensionRowIdentity Instance = new AscensionRowIdentity();

            bool IEqualityComparer<object>.Equals(object left, object right) => ReferenceEquals(left, right);
            int IEqualityComparer<object>.GetHashCode(object value) => RuntimeHelpers.GetHashCode(value);
        }

        /// <summary>
        /// Known equipment-projection context: tracks visual references and visited objects
        /// by identity.
        /// </summary>
        private sealed class KnownProjectionContext
        {
            /// <summary>JSON byte ceiling of the context.</summary>
            internal const int MaximumBytes = 262144;
            internal bool Stopped;
            internal bool Scoped;
            internal bool ResidentReferences;
            /// <summary>
            /// Complete starts true.
            /// </summary>
            internal bool Complete = true;
            internal int Nodes;
            internal int EstimatedBytes;
            internal readonly Dictionary<GameObject, int> VisualReferences = new Dictionary<GameObject, int>();
            /// <summary>
            /// Visited objects are keyed by reference identity, so distinct objects that compare
            /// equal get separate entries.
            /// </summary>
            internal readonly Dictionary<object, int> Objects = new Dictionary<object, int>(KnownReferenceComparer.Instance);
            internal readonly HashSet<string> UnverifiedContext = new HashSet<string>(StringComparer.Ordinal);
        }

        private sealed class KnownReferenceComparer : IEqualityComparer<object>
        {
            internal static readonly KnownReferenceComparer Instance = new();
            public bool Equals(object left, object right) => ReferenceEquals(left, right);
            public int GetHashCode(object value) => RuntimeHelpers.GetHashCode(value);
        }

        private sealed partial class LegacyProjectionContext
        {
            private string _tunables;

            /// <summary>
            /// The fingerprint is computed on first use and then reused, so every Definition and
            /// Reference result from this context carries the same value.
            /// </summary>
            private string TunablesHash => _tunables ??= LegacyHash(LegacyTunables());

            /// <summary>
            /// A cached id returns the same JObject instance, so callers share it. This throws if
            /// the id is unknown, fails the codec check, resolves to a different id, or has more
            /// than 64 tiers.
            /// </summary>
            internal JObject Definition(string id)
            {
                if (_definitions.TryGetValue(id, out var known)) return known;
                var def = LootAffixes.Find(id);
                if (def == null || !MarketplaceCodec.Id(def.Id, 128) || def.Id != id || (def.Tiers?.Length ?? 0) > 64) throw MarketplaceCodec.Bad();
                // The authored tier list is captured typed and byte-exact. A missing list is
                // retained as an explicit null; a missing tier entry is refused.
                var value = new JObject
                {
                    ["id"] = id,
                    ["place"] = (int)def.Place,
                    ["text"] = LegacyString(def.Text, 4096),
                    ["weight"] = def.Weight,
                    ["whole"] = def.Whole,
                    ["nodeRef"] = def.NodeRef,
                    ["themeRef"] = def.ThemeRef,
                    ["modRef"] = def.ModRef,
                    ["pathRef"] = def.PathRef,
                    ["smallNodes"] = def.SmallNodes,
                    ["shown"] = TypedImplicitDelegate(def.Shown, false),
                    ["tunablesFingerprint"] = TunablesHash,
                    ["provider"] = LegacyDefinitionProvider(def),
                    ["tiers"] = def.Tiers == null ? (JToken)JValue.CreateNull()
                        : new JArray(def.Tiers.Select(t => t == null ? throw MarketplaceCodec.Bad()
                            : new JObject
                            {
                                ["minimumBits"] = LegacyBits(t.Min),
                                ["maximumBits"] = LegacyBits(t.Max),
                                ["weight"] = t.Weight,
                            })),
                };
                // An entry is cached only after the whole object is built. A throw, such as from a
                // null tier, caches nothing, so a retry fails the same way.
                _definitions.Add(id, value);
                return value;
            }

            /// <summary>
            /// The NUL separator keeps keys apart: ("a","bc") gives "a\0bc" and ("ab","c") gives
            /// "ab\0c". The reference flags are tested in the order node, theme, path, mod, and the
            /// first one set decides.
            /// </summary>
            internal JObject Reference(LootAffixes.Def def, string reference)
            {
                if (def == null || !MarketplaceCodec.Plain(reference, 128) || reference.Length == 0) throw MarketplaceCodec.Bad();
                var key = def.Id + "\0" + reference;
                if (_references.TryGetValue(key, out var known)) return known;
                JObject value;
                if (def.NodeRef)
                {
                    if (!Tree.Nodes.TryGetValue(reference, out var node) || node.Id != reference) throw MarketplaceCodec.Bad();
                    value = new JObject { ["kind"] = "node", ["node"] = LegacyNode(node) };
                }
                else if (def.ThemeRef)
                {
                    // A theme resolves to every node whose Category equals the reference, sorted
                    // ordinally by id. It must match between 1 and 1024 nodes.
                    var nodes = Tree.Nodes.Values.Where(n => n.Category == reference).OrderBy(n => n.Id, StringComparer.Ordinal).ToArray();
                    if (nodes.Length == 0 || nodes.Length > 1024) throw MarketplaceCodec.Bad();
                    value = new JObject
                    {
                        ["kind"] = "theme", ["id"] = reference,
                        ["nodes"] = new JArray(nodes.Select(LegacyNode)),
                    };
                }
                else if (def.PathRef)
                {
                    // An exact path key is tried first. If none matches and the reference names a
                    // node, the path whose Sector equals that node's Branch is used, and
                    // originNode is filled only in that case.
                    var path = TreePaths.All.SingleOrDefault(p => p.Key == reference);
                    Node origin = null;
                    path ??= Tree.Nodes.TryGetValue(reference, out origin) ? TreePaths.All.SingleOrDefault(p => p.Sector == origin.Branch) : null;
                    if (path == null) throw MarketplaceCodec.Bad();
                    value = new JObject
                    {
                        ["kind"] = "path", ["key"] = path.Key, ["name"] = LegacyString(path.Name, 2048),
                        ["attribute"] = LegacyString(path.Attr, 128), ["sector"] = (int)path.Sector,
                        ["originNode"] = origin == null ? null : LegacyNode(origin),
                    };
                }
                else if (def.ModRef)
                {
                    value = LegacyModReference(reference);
                }
                else
                {
                    throw new InvalidOperationException("A legacy row has an unreviewed reference interpretation.");
                }
                value["tunablesFingerprint"] = TunablesHash;
                // The size limit applies to the compact text after the fingerprint is added. An
                // oversized reference is refused and not cached.
                if (MarketplaceCodec.Utf8.GetByteCount(value.ToString(Formatting.None)) > MaximumCaptureBytes) throw MarketplaceCodec.Bad();
                _references.Add(key, value);
                return value;
            }
        }
    }
}
