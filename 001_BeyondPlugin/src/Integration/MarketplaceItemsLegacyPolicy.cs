/*
 * Decides whether a marketplace item in legacy form is allowed, using a JSON rule document.
 * ReadRules checks the document's size, syntax and fields and builds read-only Rules made of
 * revisioned Profiles, each holding Bindings. Allows reads those rules and round-trips the item
 * through the codec. It then rejects any item state the rules do not cover, picks the profile
 * whose revision equals the item's unique revision, and requires every legacy affix to match a
 * binding. Under current profiles, later profiles may be stored as index aliases ("bindingsFrom"
 * for rules, "semanticFrom" for definitions) behind an owner-level encoding marker; ShareProfiles
 * writes these aliases, and ReadRules, FamilyBudget and SemanticProfiles resolve them or charge
 * them at expanded size.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Beyond.Plugin.Integration
{
    internal static class MarketplaceItemsLegacyPolicy
    {
        /// <summary>
        /// ReadRules rejects any document whose "kind" field is not exactly this value.
        /// </summary>
        internal const string Policy = "legacy-loot-v1";
        /// <summary>
        /// This is the only accepted value of the owner-level "profileEncoding" marker;
        /// ShareProfiles writes it and ProfileAliases checks it.
        /// </summary>
        internal const string ProfileEncoding = "shared-profile-v1";
        /// <summary>
        /// ReadRules applies this limit to both the character count and the UTF-8 byte count of the
        /// compact JSON.
        /// </summary>
        internal const int MaximumRuleBytes = 512 * 1024;
        /// <summary>
        /// This caps the total binding entries over all profiles of one rule; an aliased array is
        /// counted again for each profile that reuses it.
        /// </summary>
        internal const int MaximumBindings = 4096;
        /// <summary>
        /// This caps the compact size of a family or definition when current profiles are used;
        /// otherwise the limit is 2 MiB.
        /// </summary>
        internal const int MaximumCurrentFamilyBytes = 8 * 1024 * 1024;
        /// <summary>
        /// This caps the size after adding each alias's expansion cost from AliasBytes.
        /// </summary>
        internal const int MaximumExpandedFamilyBytes = 16 * 1024 * 1024;
        /// <summary>
        /// One allowed affix: a definition, an optional reference, an inclusive value range stored
        /// as raw float bits, and the fingerprints that ReadRules keeps consistent.
        /// </summary>
        internal sealed class Binding
        {
            internal string Definition { get; }
            internal string Reference { get; }
            internal uint MinimumBits { get; }
            internal uint MaximumBits { get; }
            internal string DefinitionFingerprint { get; }
            internal string ReferenceFingerprint { get; }
            /// <summary>
            /// ReadRules accepts a true flag only for one jewel prefab id, on a profile without a
            /// revision, with definition "jewel.path-stat" and a non-null reference.
            /// </summary>
            internal bool MarkerlessTrailRecovery { get; }
            internal Binding(string definition, string reference,
                uint minimum, uint maximum, string definitionFingerprint,
                string referenceFingerprint, bool markerlessTrailRecovery = false)
            {
                Definition = definition;
                Reference = reference;
                MinimumBits = minimum;
                MaximumBits = maximum;
                DefinitionFingerprint = definitionFingerprint;
                ReferenceFingerprint = referenceFingerprint;
                MarkerlessTrailRecovery = markerlessTrailRecovery;
            }
            /// <summary>
            /// A markerless-trail binding applies only when the caller reports no jewel balance.
            /// Definition and reference must be equal as strings, and null equals null. The value's
            /// bits must be finite, and its float value must lie within the range, ends included.
            /// For example, with bounds of 1.0 and 2.0, a value of 2.0 matches. Fingerprints are
            /// not compared here.
            /// </summary>
            internal bool Matches(MarketplaceItemsLegacyAffixState value,
                bool missingJewelBalance = true) =>
                (!MarkerlessTrailRecovery || missingJewelBalance) && value.Definition == Definition &&
                   value.Reference == Reference &&
                   MarketplaceItemsCodec.Finite(value.ValueBits, false) &&
                   MarketplaceItemsCodec.Float(value.ValueBits) >=
                       MarketplaceItemsCodec.Float(MinimumBits) &&
                   MarketplaceItemsCodec.Float(value.ValueBits) <=
                       MarketplaceItemsCodec.Float(MaximumBits);
        }
        /// <summary>
        /// A null Revision is the profile for items without a unique revision, because Allows
        /// compares it to the item's revision with ==.
        /// </summary>
        internal sealed class Profile
        {
            internal int? Revision { get; }
            internal Binding[] Bindings { get; }
            internal Profile(int? revision, Binding[] bindings)
            {
                Revision = revision;
                Bindings = bindings;
            }
        }
        /// <summary>
        /// A null Rarity means any rarity except unique or legendary, as Allows applies it.
        /// </summary>
        internal sealed class Rules
        {
            internal string Id { get; }
            internal string Family { get; }
            internal string Rarity { get; }
            internal int MaximumLevel { get; }
            internal bool AllowMissingLevel { get; }
            internal bool AllowJewelBalance { get; }
            internal Profile[] Profiles { get; }
            internal Rules(string id, string family, string rarity,
                int maximumLevel, bool missingLevel, bool jewelBalance,
                Profile[] profiles)
            {
                Id = id; Family = family; Rarity = rarity;
                MaximumLevel = maximumLevel; AllowMissingLevel = missingLevel;
                AllowJewelBalance = jewelBalance; Profiles = profiles;
            }
        }
        // Current profiles treat string values without content as JSON null.
        internal static bool SemanticEquals(JToken approved, JToken fresh,
                                            bool currentProfile = false)
        {
            if (!currentProfile) return JToken.DeepEquals(approved, fresh);
            if (fresh is JValue empty && empty.Type == JTokenType.String &&
                empty.Value == null)
                return approved.Type == JTokenType.Null;
            // The clone leaves the caller's token unchanged, and ToArray takes a snapshot of the
            // matches before Replace changes the tree.
            JToken normalized = fresh.DeepClone();
            if (normalized is JContainer container) {
                foreach (JValue value in container.Descendants()
                             .OfType<JValue>().Where(v =>
                                 v.Type == JTokenType.String && v.Value == null)
                             .ToArray())
                    value.Replace(JValue.CreateNull());
            }
            return JToken.DeepEquals(approved, normalized);
        }
        /// <summary>
        /// Any token that is not a JObject, null included, becomes the codec's Bad exception.
        /// </summary>
        private static JObject Object(JToken token)
        {
            if (token is not JObject value) throw MarketplaceItemsCodec.Bad();
            return value;
        }
        /// <summary>
        /// The token must be a real JSON boolean, so a string such as "true" is rejected.
        /// </summary>
        private static bool Bool(JToken token)
        {
            if (token == null || token.Type != JTokenType.Boolean)
                throw MarketplaceItemsCodec.Bad();
            return (bool)token;
        }
        /// <summary>
        /// Only an explicit JSON null yields null; a missing property (null token) is passed on to
        /// the codec's Text reader.
        /// </summary>
        private static string OptionalText(JToken token, int maximum,
                                           bool id = false)
        {
            return token != null && token.Type == JTokenType.Null
                ? null : MarketplaceItemsCodec.Text(token, maximum, id);
        }
        /// <summary>
        /// An explicit null means no revision; any other token is read by the codec as an integer
        /// with bounds 1 to int.MaxValue.
        /// </summary>
        private static int? Revision(JToken token)
        {
            return token != null && token.Type == JTokenType.Null
                ? (int?)null
                : MarketplaceItemsCodec.Int(token, 1, int.MaxValue);
        }
        /// <summary>
        /// The number is a raw float bit pattern, and it is rejected if the codec's Finite check
        /// fails for it.
        /// </summary>
        private static uint Bits(JToken token)
        {
            uint value = MarketplaceItemsCodec.UInt(token);
            if (!MarketplaceItemsCodec.Finite(value, false))
                throw MarketplaceItemsCodec.Bad();
            return value;
        }
        /// <summary>
        /// The fingerprint is text of at most 64 characters that must also pass the codec's Digest
        /// check.
        /// </summary>
        private static string Digest(JToken token)
        {
            string value = MarketplaceItemsCodec.Text(token, 64, false);
            if (!MarketplaceItemsCodec.Digest(value))
                throw MarketplaceItemsCodec.Bad();
            return value;
        }
        /// <summary>
        /// Rebuilds the rules from validated text rather than trusting the JObject's shape. A size
        /// cap, a syntax check at depth 12, and a strict reparse with no date parsing come before
        /// any field is read.
        /// </summary>
        internal static Rules ReadRules(JObject value, bool currentProfile = false)
        {
            if (value == null) throw MarketplaceItemsCodec.Bad();
            // The limits apply to the compact form, whatever whitespace or layout the caller used.
            string text = value.ToString(Formatting.None);
            if (text.Length > MaximumRuleBytes || MarketplaceItemsCodec.Utf8.GetByteCount(text) > MaximumRuleBytes)
                throw MarketplaceItemsCodec.Bad();
            MarketplaceItemsJsonSyntax.Check(text, 12, 131072);
            using JsonTextReader raw = new JsonTextReader(new StringReader(text))
            { MaxDepth = 12, DateParseHandling = DateParseHandling.None,
              FloatParseHandling = FloatParseHandling.Double };
            JObject checkedValue = Object(JToken.ReadFrom(raw, new JsonLoadSettings
                { DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error }));
            // Any token after the root object makes the document invalid.
            if (raw.Read()) throw MarketplaceItemsCodec.Bad();
            // This runs before the field check so that "profileEncoding" is allowed only after the
            // marker itself has been validated.
            bool profileEncoding = ProfileAliases(checkedValue, currentProfile);
            string[] fields = { "kind", "id", "family", "rarity",
                "maximumLevel", "allowMissingLevel", "allowJewelBalance",
                "profiles" };
            MarketplaceItemsCodec.Fields(checkedValue,
                profileEncoding ? fields.Concat(new[]
                    { "profileEncoding" }).ToArray() : fields);
            if (MarketplaceItemsCodec.Text(checkedValue["kind"], 32, true) != Policy)
                throw MarketplaceItemsCodec.Bad();
            string id = MarketplaceItemsCodec.Text(checkedValue["id"], 96, true);
            string family = MarketplaceItemsCodec.Text(checkedValue["family"], 32, true);
            string rarity = OptionalText(checkedValue["rarity"], 16);
            // The family must be "gear" or "jewel", and the rarity must be absent (null) or one of
            // the five listed names.
            if (!(family is "gear" or "jewel") || rarity != null &&
                rarity is not ("common" or "magic" or "rare" or "unique" or "legendary"))
                throw MarketplaceItemsCodec.Bad();
            // The maximum level must be between 1 and 100000.
            int maximumLevel = MarketplaceItemsCodec.Int(checkedValue["maximumLevel"], 1, 100000);
            bool missing = Bool(checkedValue["allowMissingLevel"]);
            bool balance = Bool(checkedValue["allowJewelBalance"]);
            // A jewel balance may be allowed only for the jewel family.
            if (balance && family != "jewel") throw MarketplaceItemsCodec.Bad();
            // A rule must have between one and eight profiles.
            if (checkedValue["profiles"] is not JArray values || values.Count < 1 ||
                values.Count > 8)
                throw MarketplaceItemsCodec.Bad();
            // Revision values are unique inside one item.
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            List<Profile> profiles = new List<Profile>();
            // bindingCount runs across all profiles; aliasCount must be above zero at the end when
            // the marker is present.
            int bindingCount = 0, aliasCount = 0;
            for (int index = 0; index < values.Count; index++) {
                JObject element = Object(values[index]);
                JArray bindings;
                // An alias may point only at an earlier index (0 to index-1), so the first profile
                // can never be an alias. Its target must hold a real bindings array, so a chain of
                // aliases fails. The revision is still read from the alias element itself.
                if (element.Property("bindingsFrom", StringComparison.Ordinal) != null) {
                    if (!profileEncoding) throw MarketplaceItemsCodec.Bad();
                    MarketplaceItemsCodec.Fields(element, "revision", "bindingsFrom");
                    int source = MarketplaceItemsCodec.Int(element["bindingsFrom"], 0, index - 1);
                    JObject target = Object(values[source]);
                    MarketplaceItemsCodec.Fields(target, "revision", "bindings");
                    bindings = target["bindings"] as JArray ?? throw MarketplaceItemsCodec.Bad();
                    aliasCount++;
                } else {
                    MarketplaceItemsCodec.Fields(element, "revision", "bindings");
                    bindings = element["bindings"] as JArray ?? throw MarketplaceItemsCodec.Bad();
                }
                // A missing revision is keyed as "absent", so two profiles without a revision
                // collide. The binding total is checked right after this profile's count is added.
                int? revision = Revision(element["revision"]);
                if (!seen.Add(revision == null ? "absent" : revision.Value.ToString(CultureInfo.InvariantCulture)) ||
                    (bindingCount += bindings.Count) > MaximumBindings)
                    throw MarketplaceItemsCodec.Bad();
                // These checks hold within one profile only. An identical row may not repeat. Each
                // definition/reference pair must always carry the same pair of fingerprints. Each
                // definition must carry one fingerprint across all its references.
                HashSet<string> seenBindings = new HashSet<string>(StringComparer.Ordinal);
                Dictionary<string, string> targetFingerprints = new Dictionary<string, string>(StringComparer.Ordinal);
                Dictionary<string, string> definitionFingerprints = new Dictionary<string, string>(StringComparer.Ordinal);
                List<Binding> rows = new List<Binding>();
                foreach (JToken entry in bindings) {
                    JObject binding = Object(entry);
                    string[] bindingFields = { "definition", "reference",
                        "minimumBits", "maximumBits",
                        "definitionFingerprint", "referenceFingerprint" };
                    // If the optional flag key is present, it must be true and it is restricted
                    // below.
                    bool markerlessTrail = binding.Property(
                        "markerlessTrailRecovery", StringComparison.Ordinal) != null;
                    MarketplaceItemsCodec.Fields(binding,
                        markerlessTrail
                            ? bindingFields.Concat(new[]
                                { "markerlessTrailRecovery" }).ToArray()
                            : bindingFields);
                    if (markerlessTrail) {
                        if (!Bool(binding["markerlessTrailRecovery"]) ||
                            id != "PT_Jewel_TrailOfTheFirstAntler" ||
                            revision != null || family != "jewel")
                            throw MarketplaceItemsCodec.Bad();
                    }
                    string definition = MarketplaceItemsCodec.Text(binding["definition"], 128, true);
                    string definitionFingerprint = Digest(binding["definitionFingerprint"]);
                    // For example, two rows with definition "x" and fingerprints A and then B are
                    // rejected, even when their references differ.
                    if (definitionFingerprints.TryGetValue(definition, out string previousFingerprint) &&
                        previousFingerprint != definitionFingerprint)
                        throw MarketplaceItemsCodec.Bad();
                    definitionFingerprints[definition] = definitionFingerprint;
                    string reference = OptionalText(binding["reference"], 128);
                    if (markerlessTrail) {
                        if (definition != "jewel.path-stat" || reference == null)
                            throw MarketplaceItemsCodec.Bad();
                    }
                    // An explicit null gives no fingerprint; anything else must be a valid digest.
                    string referenceFingerprint = binding["referenceFingerprint"].Type ==
                        JTokenType.Null ? null : Digest(binding["referenceFingerprint"]);
                    // A reference and its fingerprint must both be present or both be null, and a
                    // present reference may not be empty.
                    if ((reference == null) != (referenceFingerprint == null) || reference?.Length == 0)
                        throw MarketplaceItemsCodec.Bad();
                    uint minimum = Bits(binding["minimumBits"]);
                    uint maximum = Bits(binding["maximumBits"]);
                    // The bounds are compared as floats; equal bounds are allowed and admit a
                    // single value.
                    if (MarketplaceItemsCodec.Float(minimum) >
                        MarketplaceItemsCodec.Float(maximum))
                        throw MarketplaceItemsCodec.Bad();
                    // A null reference joins as an empty string. Empty references are rejected
                    // above, so a null reference and a present one cannot produce the same key.
                    string targetKey = definition + "\0" + reference;
                    string targetValue = definitionFingerprint + "\0" + referenceFingerprint;
                    // && binds tighter than ||, so the row fails if its fingerprints conflict with
                    // an earlier pair or if the exact row (key, bits, flag) repeats.
                    if (targetFingerprints.TryGetValue(targetKey, out string previousTarget) &&
                        previousTarget != targetValue ||
                        !seenBindings.Add(targetKey + "\0" +
                            minimum.ToString(CultureInfo.InvariantCulture) + "\0" +
                            maximum.ToString(CultureInfo.InvariantCulture) + "\0" + markerlessTrail.ToString()))
                        throw MarketplaceItemsCodec.Bad();
                    targetFingerprints[targetKey] = targetValue;
                    rows.Add(new Binding(definition, reference, minimum, maximum,
                        definitionFingerprint, referenceFingerprint,
                        markerlessTrail));
                }
                // An alias profile gets its own new Binding objects built from the target's array,
                // together with its own revision.
                profiles.Add(new Profile(revision, rows.ToArray()));
            }
            // An encoding marker without at least one alias is rejected.
            if (profileEncoding && aliasCount == 0) throw MarketplaceItemsCodec.Bad();

            // The profiles keep document order; the Revision values are unique, so the order does
            // not affect lookup in Allows.
            return new Rules(id, family, rarity, maximumLevel, missing, balance, profiles.ToArray());
        }
        // The encoding marker is accepted only for current profiles and only
        // with the known encoding name.
        private static bool ProfileAliases(JObject value, bool currentProfile)
        {
            // If the marker is absent, the result is false. If it is present without a current
            // profile, or with any other value, the method throws instead of ignoring it.
            bool found = value.Property("profileEncoding",
                StringComparison.Ordinal) != null;
            if (!found) return false;
            if (!currentProfile || MarketplaceItemsCodec.Text(value["profileEncoding"],
                    32, false) != ProfileEncoding)
                throw MarketplaceItemsCodec.Bad();
            return true;
        }
        internal static long FamilyBudget(JObject family, bool currentProfile = false)
        {
            // Aliases are charged at their expanded size, so compression
            // cannot make any case cheaper.
            long total = JsonBytes(family);
            // Without current profiles, only the 2 MiB literal limit applies and aliases are not
            // examined.
            if (total > (currentProfile ? MaximumCurrentFamilyBytes : 2 * 1024 * 1024))
                throw MarketplaceItemsCodec.Bad();
            if (!currentProfile)
                return total;
            // The rules part uses "bindingsFrom" and the definition part uses "semanticFrom"; both
            // are checked by the same loop.
            foreach ((JObject values, string aliasProperty) in new[] {
                 (Object(family["rules"]), "bindingsFrom"),
                 (Object(family["definition"]), "semanticFrom") }) {
                bool alias = ProfileAliases(values, true);
                if (values["profiles"] is not JArray profiles ||
                    profiles.Count < 1 || profiles.Count > 8)
                    throw MarketplaceItemsCodec.Bad();
                for (int index = 0; index < profiles.Count; index++) {
                    JObject element = Object(profiles[index]);
                    if (element.Property(aliasProperty, StringComparison.Ordinal) != null) {
                        if (!alias) throw MarketplaceItemsCodec.Bad();
                        MarketplaceItemsCodec.Fields(element,
                            "revision", aliasProperty);
                        int source = MarketplaceItemsCodec.Int(
                            element[aliasProperty], 0, index - 1);
                        JObject target = Object(profiles[source]);
                        // An alias target must be literal, so every alias resolves in one step.
                        if (target.Property(aliasProperty, StringComparison.Ordinal) != null)
                            throw MarketplaceItemsCodec.Bad();
                        // The budget adds each alias's expansion cost and is checked after every
                        // addition.
                        total += AliasBytes(element, target);
                        if (total > MaximumExpandedFamilyBytes)
                            throw MarketplaceItemsCodec.Bad();
                    }
                }
            }
            return total;
        }
        /// <summary>
        /// This counts UTF-8 bytes of the compact form, so a non-ASCII character counts as more
        /// than one byte.
        /// </summary>
        private static int JsonBytes(JToken value) =>
            MarketplaceItemsCodec.Utf8.GetByteCount(value.ToString(Formatting.None));
        private static long AliasBytes(JObject alias, JObject literal)
        {
            // The extra bytes of expanding the alias into a full copy of its
            // literal that carries the alias's own revision.
            Revision(alias["revision"]); Revision(literal["revision"]);
            // Both revisions are validated first. For example, with a 500-byte literal whose
            // revision is 1, and an alias {"revision":2,"bindingsFrom":0} of 31 bytes, the cost is
            // 500-1+1-31 = 469. A null revision counts as 4 bytes ("null").
            return JsonBytes(literal) - JsonBytes(literal["revision"]) +
                JsonBytes(alias["revision"]) - JsonBytes(alias);
        }
        // A later profile equal to an earlier literal one is replaced by an
        // alias to it.
        internal static void ShareProfiles(JObject owner, JArray values, bool semantic)
        {
            // Definition profiles are aliased with "semanticFrom" and rule profiles with
            // "bindingsFrom".
            string property = semantic ? "semanticFrom" : "bindingsFrom";
            bool changed = false;
            if (values.Count < 1 || values.Count > 8)
                throw MarketplaceItemsCodec.Bad();
            for (int index = 0; index < values.Count; index++) {
                JObject item = Object(values[index]);
                // The input must contain only literal profiles; any existing alias throws.
                if (item.Property(property, StringComparison.Ordinal) != null)
                    throw MarketplaceItemsCodec.Bad();
                // Earlier entries are scanned in order, and the first equal one is used. Entries
                // already replaced are skipped, so every alias points at a literal profile.
                for (int earlier = 0; earlier < index; earlier++) {
                    JObject candidate = Object(values[earlier]);
                    if (candidate.Property(property, StringComparison.Ordinal) != null)
                        continue;
                    // In semantic mode, every property except revision must deep-equal the
                    // candidate's, and the property counts must match, so the candidate has no
                    // extra keys. In the other mode, only the bindings arrays are compared.
                    bool same = semantic ? item.Properties().Where(p =>
                            p.Name != "revision").All(p =>
                            JToken.DeepEquals(p.Value, candidate[p.Name])) &&
                        item.Properties().Count() == candidate.Properties().Count()
                        : JToken.DeepEquals(item["bindings"], candidate["bindings"]);
                    if (!same) continue;
                    // The array is changed in place; the alias keeps a copy of the item's own
                    // revision.
                    values[index] = new JObject { ["revision"] = item["revision"].DeepClone(),
                        [property] = earlier };
                    changed = true;
                    break;
                }
            }
            // Writers that emit no aliases leave the owner unmarked.
            if (changed) owner["profileEncoding"] = ProfileEncoding;
        }
        /// <summary>
        /// Returns one literal profile object per index, resolving each alias to its target. The
        /// budget and alias checks match FamilyBudget, and the method also requires unique
        /// revisions and "definitions" and "references" arrays.
        /// </summary>
        internal static JObject[] SemanticProfiles(JObject definition, bool currentProfile = false)
        {
            bool alias = ProfileAliases(definition, currentProfile);
            long total = JsonBytes(definition);
            if (total > (currentProfile ? MaximumCurrentFamilyBytes : 2 * 1024 * 1024))
                throw MarketplaceItemsCodec.Bad();
            if (definition["profiles"] is not JArray profiles ||
                profiles.Count < 1 || profiles.Count > 8)
                throw MarketplaceItemsCodec.Bad();
            JObject[] values = new JObject[profiles.Count];
            HashSet<int?> seen = new HashSet<int?>();
            int aliasCount = 0;
            for (int index = 0; index < profiles.Count; index++) {
                JObject element = Object(profiles[index]);
                // Uniqueness uses the alias element's own revision, not its target's.
                if (!seen.Add(Revision(element["revision"])))
                    throw MarketplaceItemsCodec.Bad();
                if (element.Property("semanticFrom", StringComparison.Ordinal) != null) {
                    if (!alias) throw MarketplaceItemsCodec.Bad();
                    MarketplaceItemsCodec.Fields(element, "revision", "semanticFrom");
                    int source = MarketplaceItemsCodec.Int(element["semanticFrom"],
                        0, index - 1);
                    JObject target = Object(profiles[source]);
                    if (target.Property("semanticFrom", StringComparison.Ordinal) != null)
                        throw MarketplaceItemsCodec.Bad();
                    // The same target instance is returned, so a resolved entry carries the
                    // target's revision, not the alias's.
                    values[index] = target;
                    aliasCount++;
                    total += AliasBytes(element, target);
                } else {
                    values[index] = element;
                }
                // This is checked after resolution, so an alias satisfies it through its target.
                if (values[index]["definitions"] is not JArray ||
                    values[index]["references"] is not JArray)
                    throw MarketplaceItemsCodec.Bad();
                if (total > MaximumExpandedFamilyBytes)
                    throw MarketplaceItemsCodec.Bad();
            }
            if (alias && aliasCount == 0) throw MarketplaceItemsCodec.Bad();
            return values;
        }
        /// <summary>
        /// Returns true only if the rules parse and the round-tripped item passes every check. The
        /// listed exception types become false; other exceptions propagate.
        /// </summary>
        internal static bool Allows(MarketplaceItemsItem item, JObject rulesJson,
                                    bool enhancementsValidated = false,
                                    bool ascensionValidated = false,
                                    bool currentProfile = false)
        {
            try {
                // Round-trip through the codec so a manually assembled item
                // cannot bypass the decode contract.
                Rules rules = ReadRules(rulesJson, currentProfile);
                MarketplaceItemsItem checkedItem =
                    MarketplaceItemsCodec.Read(MarketplaceItemsCodec.Write(item));
                // The checks below use the round-tripped item, never the caller's object.
                MarketplaceItemsState state = checkedItem.State;
                // The item must be a single, born, gear-free item of the rule's prefab and family.
                // When the rule names a rarity, the item's rarity may be absent or must equal it.
                // At most 128 affixes are allowed. The level must be null or between 1 and
                // MaximumLevel, and null only if allowed. A jewel balance must be between 1 and
                // 32, and only if allowed. For example, MaximumLevel 80 with level 81 or level 0
                // gives false. Enhancements and ascension pass only when the caller says it
                // validated them.
                if (checkedItem.Schema != 2 || checkedItem.Prefab != rules.Id ||
                    checkedItem.Stack != 1 || !checkedItem.Born ||
                    checkedItem.Gear != null || state == null ||
                    state.Family != rules.Family ||
                    rules.Rarity != null && checkedItem.Rarity != null &&
                    checkedItem.Rarity != rules.Rarity ||
                    rules.Rarity == null && checkedItem.Rarity is
                        ("unique" or "legendary") ||
                    state.LegacyAffixes == null || state.LegacyAffixes.Length > 128 ||
                    state.UniqueLevel is < 1 ||
                    state.UniqueLevel > rules.MaximumLevel ||
                    state.UniqueLevel == null && !rules.AllowMissingLevel ||
                    state.JewelBalance != null &&
                    (!rules.AllowJewelBalance || state.JewelBalance is < 1 or > 32) ||
                    state.Corruption is not (null or { Marked: true, Implicit: null, Overwrite: false }) ||
                    state.Gem != null || state.Scroll != null ||
                    state.SigilVersion != null || state.DefenceProfile != null ||
                    !enhancementsValidated && state.Enhancements != null ||
                    state.CraftMarks != null ||
                    state.Sockets != null || state.Influences != null ||
                    state.SealedAffix != null ||
                    !ascensionValidated && state.Ascension != null ||
                    state.Enchant != null)
                    return false;
                // ReadRules keeps revisions unique, so at most one profile matches; a null
                // UniqueRevision selects the profile without a revision.
                Profile profile = rules.Profiles.SingleOrDefault(candidate =>
                    candidate.Revision == state.UniqueRevision);
                if (profile == null) return false;
                // Each affix needs at least one matching binding, and one binding may serve
                // several affixes. An empty affix array passes.
                foreach (MarketplaceItemsLegacyAffixState actual in state.LegacyAffixes)
                    if (actual == null || !profile.Bindings.Any(binding =>
                            binding.Matches(actual, state.JewelBalance == null)))
                        return false;
                return true;
            } catch (Exception ex) when (ex is InvalidOperationException or
                    InvalidDataException or IOException or JsonException or
                    FormatException or OverflowException or ArgumentException) {
                // Any parse, codec or range failure in the listed types rejects the item instead
                // of propagating.
                return false;
            }
        }
    }
}
