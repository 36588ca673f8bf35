/*
 * Converts marketplace item state between a JSON object and MarketplaceItemsState, rejecting
 * anything outside a fixed shape by throwing the exception from MarketplaceItemsCodec.Bad. Read
 * first re-parses its input through MarketplaceItemsCodec.Object and checks the top-level property
 * names. It then parses each field with small helpers that enforce token type and range, and
 * finally applies cross-field rules to each nested section. Every nested section is either an
 * explicit JSON null or an object. Write emits every key, using null for absent parts and adding
 * "enhancements" only when present, then re-parses its output and runs Read on it, so Write can
 * only return JSON that Read accepts.
 */
using System;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Beyond.Plugin.Integration
{
    internal static class MarketplaceItemsStateCodec
    {
        /// <summary>
        /// Allowed values for the top-level "family". Read compares against this list with an
        /// ordinal match, so "Gem" is rejected while "gem" passes. A new family must be added here,
        /// and it must also fit the 32-character limit that Read passes to Id.
        /// </summary>
        static readonly string[] Families =
        {
            "gear",
            "gem",
            "uncut-gem",
            "jewel",
            "rune",
            "sigil",
            "glyph",
            "alloy",
            "ore",
            "chisel",
            "scroll",
            "treasure-map",
            "hall-room",
            "hall-map",
            "currency",
            "material",
            "consumable",
            "other"
        };

        /// <summary>
        /// Allowed "biome" values for an ascension. Read first range-checks biome from 1 to
        /// Biomes.Last() and then requires membership, so 3 passes the range check but fails
        /// membership. The last entry must stay the largest, or valid larger entries would be cut
        /// off by the range check.
        /// </summary>
        static readonly int[] Biomes =
        {
            1, 2, 4, 8, 16, 32, 64, 512
        };

        /// <summary>
        /// Accepts only a JSON object. A C# null, an array or a primitive makes the cast yield
        /// null, which turns into the Bad exception.
        /// </summary>
        static JObject Obj(JToken value)
        {
            return value as JObject ?? throw MarketplaceItemsCodec.Bad();
        }

        /// <summary>
        /// Accepts only an array with at most maximum entries. An empty array passes, while a
        /// missing token or an explicit JSON null is not a JArray and throws. Callers that want an
        /// exact length check it themselves, as Damage does.
        /// </summary>
        static JArray Arr(
            JToken value,
            int maximum)
        {
            var result = value as JArray;

            if (result == null || result.Count > maximum)
                throw MarketplaceItemsCodec.Bad();

            return result;
        }

        /// <summary>
        /// True only for an explicit JSON null token. A missing property arrives here as a C# null
        /// and returns false, so the Optional helpers then pass it on to the strict parser instead
        /// of treating it as absent.
        /// </summary>
        static bool Null(JToken value)
        {
            return value != null &&
               value.Type == JTokenType.Null;
        }

        /// <summary>
        /// Requires a real JSON boolean, so the string "true" or the number 1 both throw.
        /// </summary>
        static bool Bool(JToken value)
        {
            if (
               value == null ||
               value.Type != JTokenType.Boolean)
                throw MarketplaceItemsCodec.Bad();

            return (bool) value;
        }

        /// <summary>
        /// Required identifier: delegates to MarketplaceItemsCodec.Text with the flag set to true.
        /// The length cap is 128 unless a caller narrows it, for example to 32 for family or 8 for
        /// scroll kind.
        /// </summary>
        static string Id(
            JToken value,
            int maximum = 128)
        {
            return MarketplaceItemsCodec.Text(
               value,
               maximum,
               true);
        }

        /// <summary>
        /// An explicit JSON null maps to a C# null. Any other token, including a missing one, must
        /// pass Id.
        /// </summary>
        static string OptionalId(
            JToken value,
            int maximum = 128)
        {
            return Null(value)
                ? null
                : Id(value, maximum);
        }

        /// <summary>
        /// Same null handling as OptionalId, but it calls Text with the flag false, so it may
        /// accept text that Id would refuse.
        /// </summary>
        static string OptionalText(
            JToken value,
            int maximum)
        {
            return Null(value)
                ? null
                : MarketplaceItemsCodec.Text(
                   value,
                   maximum,
                   false);
        }

        /// <summary>
        /// An explicit null gives no value. Otherwise MarketplaceItemsCodec.Int enforces the
        /// inclusive range, which has no upper bound unless maximum is given. For example,
        /// sigilVersion passes 2 and 2, so the only accepted number is 2.
        /// </summary>
        static int? OptionalInt(
            JToken value,
            int minimum,
            int maximum = int.MaxValue)
        {
            return Null(value)
                ? (int?) null
                : MarketplaceItemsCodec.Int(
                   value,
                   minimum,
                   maximum);
        }

        /// <summary>
        /// Reads an optional signed 64-bit integer. The token must be a JSON integer, so 5.0 (a
        /// float token) and "5" (a string) are rejected. Its compact text is parsed with the
        /// invariant culture, allowing only a leading sign: -42 yields -42. An integer too large
        /// for long fails TryParse and throws.
        /// </summary>
        static long? OptionalLong(JToken value)
        {
            if (Null(value))
                return null;

            long parsed;

            if (
               value == null ||
               value.Type != JTokenType.Integer ||
               !long.TryParse(
                  value.ToString(Formatting.None),
                  NumberStyles.AllowLeadingSign,
                  CultureInfo.InvariantCulture,
                  out parsed))
                throw MarketplaceItemsCodec.Bad();

            return parsed;
        }

        /// <summary>
        /// Reads an unsigned value through MarketplaceItemsCodec.UInt. It then rejects it unless
        /// MarketplaceItemsCodec.Finite, called with false, accepts it. The same check guards every
        /// *Bits field and each damage entry.
        /// </summary>
        static uint Bits(JToken value)
        {
            var result =
               MarketplaceItemsCodec.UInt(value);

            if (
               !MarketplaceItemsCodec.Finite(
                  result,
                  false))
                throw MarketplaceItemsCodec.Bad();

            return result;
        }

        /// <summary>
        /// Requires exactly 11 entries. Arr caps the count at 11 and the equality check rejects
        /// shorter arrays, so both 10 and 12 entries throw. Each entry then goes through Bits.
        /// </summary>
        static uint[] Damage(JToken value)
        {
            var result = Arr(value, 11);

            if (result.Count != 11)
                throw MarketplaceItemsCodec.Bad();

            return result
               .Select(v => Bits(v))
               .ToArray();
        }

        /// <summary>
        /// Turns a missing string into an explicit JSON null, so Write always emits the key, which
        /// is what Read's property list expects.
        /// </summary>
        static JToken N(string value)
        {
            return value == null
                ? JValue.CreateNull()
                : new JValue(value);
        }

        /// <summary>
        /// Nullable int counterpart of N, used for the optional integer fields.
        /// </summary>
        static JToken N(int? value)
        {
            return value.HasValue
                ? new JValue(value.Value)
                : JValue.CreateNull();
        }

        /// <summary>
        /// Nullable long counterpart of N, used for scroll.boundCharacter.
        /// </summary>
        static JToken N(long? value)
        {
            return value.HasValue
                ? new JValue(value.Value)
                : JValue.CreateNull();
        }

        /// <summary>
        /// Parses and validates one item state. It throws the Bad exception on the first violation
        /// and returns a fully populated object only when every rule holds. Write also calls this
        /// method on its own output, so any rule added here also restricts what Write may produce.
        /// </summary>
        internal static MarketplaceItemsState Read(
            JObject o)
        {
            if (o == null)
                throw MarketplaceItemsCodec.Bad();

            // Round-trips the input through its compact JSON text and
            // MarketplaceItemsCodec.Object. Every later check therefore sees the result of that
            // parse rather than the caller's token tree.
            o = MarketplaceItemsCodec.Object(
               o.ToString(Formatting.None));

            // Hands MarketplaceItemsCodec.Fields the expected top-level names. The longer list is
            // chosen only when an "enhancements" property exists by ordinal name, making that key
            // optional while the other 17 are passed in both cases.
            MarketplaceItemsCodec.Fields(
               o,
               o.Property(
                  "enhancements",
                  StringComparison.Ordinal) == null
                  ? new[]
                  {
                      "family",
                      "unidentified",
                      "gem",
                      "scroll",
                      "corruption",
                      "craftMarks",
                      "sockets",
                      "influences",
                      "sealedAffix",
                      "ascension",
                      "enchant",
                      "defenceProfile",
                      "uniqueRevision",
                      "uniqueLevel",
                      "jewelBalance",
                      "legacyAffixes",
                      "sigilVersion"
                  }
                  : new[]
                  {
                      "family",
                      "unidentified",
                      "gem",
                      "scroll",
                      "corruption",
                      "craftMarks",
                      "sockets",
                      "influences",
                      "sealedAffix",
                      "ascension",
                      "enchant",
                      "defenceProfile",
                      "uniqueRevision",
                      "uniqueLevel",
                      "jewelBalance",
                      "legacyAffixes",
                      "sigilVersion",
                      "enhancements"
                  });

            // Scalar fields are parsed first. Family is capped at 32 characters, defenceProfile at
            // 64 and sealedAffix at the default 128. uniqueRevision and uniqueLevel must be at
            // least 1, jewelBalance must be 1 to 32, and sigilVersion, when present, must be
            // exactly 2.
            var result = new MarketplaceItemsState
            {
                Family = Id(o["family"], 32),

                Unidentified = Bool(
                   o["unidentified"]),

                SealedAffix = OptionalId(
                   o["sealedAffix"]),

                DefenceProfile = OptionalId(
                   o["defenceProfile"],
                   64),

                UniqueRevision = OptionalInt(
                   o["uniqueRevision"],
                   1),

                UniqueLevel = OptionalInt(
                   o["uniqueLevel"],
                   1),

                JewelBalance = OptionalInt(
                   o["jewelBalance"],
                   1,
                   32),

                SigilVersion = OptionalInt(
                   o["sigilVersion"],
                   2,
                   2)
            };

            // Id only limits the form of family; this check limits it to the Families list.
            if (
               !Families.Contains(
                  result.Family,
                  StringComparer.Ordinal))
                throw MarketplaceItemsCodec.Bad();

            // Each nested section below follows the same pattern: an explicit JSON null leaves the
            // property unset, and anything else must be an object with exactly the listed fields.
            if (!Null(o["gem"]))
            {
                var gem = Obj(o["gem"]);

                MarketplaceItemsCodec.Fields(
                   gem,
                   "iid",
                   "revision");

                // The gem revision must be exactly 1, and Text caps iid at 16 characters.
                result.Gem =
                   new MarketplaceItemsGemState
                   {
                       Iid = MarketplaceItemsCodec.Text(
                         gem["iid"],
                         16,
                         false),

                       Revision = MarketplaceItemsCodec.Int(
                         gem["revision"],
                         1,
                         1)
                   };

                // iid must be exactly 16 lowercase hexadecimal characters. "0123456789abcdef"
                // passes, but any uppercase letter such as 'A' throws, because only 0-9 and a-f
                // are allowed.
                if (
                   result.Gem.Iid.Length != 16 ||
                   result.Gem.Iid.Any(c =>
                      (c < '0' || c > '9') &&
                      (c < 'a' || c > 'f')))
                    throw MarketplaceItemsCodec.Bad();
            }

            if (!Null(o["scroll"]))
            {
                var scroll = Obj(o["scroll"]);

                MarketplaceItemsCodec.Fields(
                   scroll,
                   "kind",
                   "id",
                   "tier",
                   "boundCharacter");

                // Kind is capped at 8 characters and tier at 0 to 5. boundCharacter is an optional
                // JSON integer that must fit in a long.
                result.Scroll =
                   new MarketplaceItemsScrollState
                   {
                       Kind = Id(scroll["kind"], 8),

                       Id = Id(scroll["id"]),

                       Tier = MarketplaceItemsCodec.Int(
                         scroll["tier"],
                         0,
                         5),

                       BoundCharacter =
                         OptionalLong(scroll["boundCharacter"])
                   };

                // A "theme" scroll needs tier 1 to 5. Any other kind must be "boss" or "t0" with
                // tier 0. For example, boss with tier 2 throws, theme with tier 0 throws, and any
                // unknown kind throws whatever its tier.
                if (
                   result.Scroll.Kind == "theme"
                      ? result.Scroll.Tier < 1
                      : (result.Scroll.Kind != "boss" &&
                           result.Scroll.Kind != "t0") ||
                        result.Scroll.Tier != 0)
                    throw MarketplaceItemsCodec.Bad();
            }

            if (!Null(o["corruption"]))
            {
                var corruption = Obj(o["corruption"]);

                MarketplaceItemsCodec.Fields(
                   corruption,
                   "marked",
                   "implicit",
                   "overwrite");

                result.Corruption =
                   new MarketplaceItemsCorruptionState
                   {
                       Marked = Bool(
                         corruption["marked"]),

                       Implicit = OptionalId(
                         corruption["implicit"],
                         16),

                       Overwrite = Bool(
                         corruption["overwrite"])
                   };

                var implicitKind =
                   result.Corruption.Implicit;

                // When an implicit is given, it must be one of the four listed kinds, compared
                // with ordinal string equality.
                if (implicitKind != null &&
                    implicitKind != "quality" &&
                    implicitKind != "socket" &&
                    implicitKind != "affixes" &&
                    implicitKind != "sigils")
                    throw MarketplaceItemsCodec.Bad();

                // Without an implicit, the corruption must be marked and not an overwrite. So
                // marked true with overwrite false is accepted, while marked false, or overwrite
                // true, throws. When an implicit is present, marked and overwrite may take any
                // value.
                if (
                   implicitKind == null &&
                   (result.Corruption.Overwrite ||
                      !result.Corruption.Marked))
                    throw MarketplaceItemsCodec.Bad();
            }

            if (!Null(o["craftMarks"]))
            {
                var marks = Obj(o["craftMarks"]);

                MarketplaceItemsCodec.Fields(
                   marks,
                   "quality",
                   "level",
                   "durability",
                   "durability2");

                // Each craft mark is optional but must be at least 1 when given.
                result.CraftMarks =
                   new MarketplaceItemsCraftMarksState
                   {
                       Quality = OptionalInt(
                         marks["quality"],
                         1),

                       Level = OptionalInt(
                         marks["level"],
                         1),

                       Durability = OptionalInt(
                         marks["durability"],
                         1),

                       Durability2 = OptionalInt(
                         marks["durability2"],
                         1)
                   };

                // An object whose four marks are all null is rejected, so "no craft marks" can
                // only be written as craftMarks: null.
                if (
                   !result.CraftMarks.Quality.HasValue &&
                   !result.CraftMarks.Level.HasValue &&
                   !result.CraftMarks.Durability.HasValue &&
                   !result.CraftMarks.Durability2.HasValue)
                    throw MarketplaceItemsCodec.Bad();
            }

            if (!Null(o["sockets"]))
            {
                var sockets = Obj(o["sockets"]);

                MarketplaceItemsCodec.Fields(
                   sockets,
                   "storedKinds",
                   "sigils",
                   "versions");

                // storedKinds is optional text of up to 36 characters.
                result.Sockets =
                   new MarketplaceItemsSocketsState
                   {
                       StoredKinds = OptionalText(
                         sockets["storedKinds"],
                         36)
                   };

                // Fails only when both forms fail. The value passes as a single digit from 0 to 4,
                // or as a string made only of r, c, d and p. For example, "3" and "rcdp" pass,
                // while "5" and "r3" throw.
                if (
                   result.Sockets.StoredKinds != null &&
                   (result.Sockets.StoredKinds.Length != 1 ||
                      result.Sockets.StoredKinds[0] <
                         '0' ||
                      result.Sockets.StoredKinds[0] > '4') &&
                   result.Sockets.StoredKinds.Any(c =>
                      c != 'r' &&
                      c != 'c' &&
                      c != 'd' &&
                      c != 'p'))
                    throw MarketplaceItemsCodec.Bad();

                // The sigils array is optional, with up to 36 entries. Each entry is either null
                // or an identifier.
                if (!Null(sockets["sigils"]))
                {
                    result.Sockets.Sigils = Arr(
                       sockets["sigils"],
                       36)
                       .Select(v => OptionalId(v))
                       .ToArray();
                }

                // A one-entry array holding only null is rejected, while [null, "x"] or a longer
                // all-null array is not.
                if (
                   result.Sockets.Sigils != null &&
                   result.Sockets.Sigils.Length == 1 &&
                   result.Sockets.Sigils[0] == null)
                    throw MarketplaceItemsCodec.Bad();

                // Unlike sigils, versions is required: Arr rejects an explicit null, so an empty
                // array is the only way to give none. Each entry names a slot from 0 to 35 and a
                // version that must be exactly 2.
                result.Sockets.Versions = Arr(
                   sockets["versions"],
                   36
                ).Select(v =>
                {
                    var version = Obj(v);

                    MarketplaceItemsCodec.Fields(
                       version,
                       "slot",
                       "version");

                    return new MarketplaceItemsSigilVersionState
                    {
                        Slot = MarketplaceItemsCodec.Int(
                         version["slot"],
                         0,
                         35),

                        Version = MarketplaceItemsCodec.Int(
                         version["version"],
                         2,
                         2)
                    };
                }).ToArray();

                // Slot numbers must be unique; [2, 2] throws here.
                if (
                   result.Sockets.Versions
                      .Select(v => v.Slot)
                      .Distinct().Count() !=
                   result.Sockets.Versions.Length)
                    throw MarketplaceItemsCodec.Bad();

                // Slot numbers must also appear in ascending order. Together with the uniqueness
                // check, this makes them strictly increasing: [0, 3, 7] passes, but [3, 0] throws.
                if (!result.Sockets.Versions
                       .Select(v => v.Slot)
                       .SequenceEqual(
                          result.Sockets.Versions
                             .Select(v => v.Slot)
                             .OrderBy(v => v)))
                    throw MarketplaceItemsCodec.Bad();

                // A sockets object with no stored kinds, no sigils array and no versions is
                // rejected; such a state must be written as sockets: null.
                if (
                   result.Sockets.StoredKinds == null &&
                   result.Sockets.Sigils == null &&
                   result.Sockets.Versions.Length == 0)
                    throw MarketplaceItemsCodec.Bad();
            }

            if (!Null(o["influences"]))
            {
                // Up to 8 influence identifiers are allowed. Duplicates are rejected using ordinal
                // comparison, so ["a", "a"] throws while ["a", "A"] passes.
                result.Influences = Arr(
                   o["influences"],
                   8
                ).Select(v => Id(v)).ToArray();

                if (
                   result.Influences
                      .Distinct(StringComparer.Ordinal)
                      .Count() !=
                   result.Influences.Length)
                    throw MarketplaceItemsCodec.Bad();
            }

            if (!Null(o["ascension"]))
            {
                var ascension = Obj(o["ascension"]);

                MarketplaceItemsCodec.Fields(
                   ascension,
                   "kind",
                   "essence",
                   "biome",
                   "reference",
                   "damageBits",
                   "damagePerLevelBits",
                   "durabilityBits",
                   "durabilityPerLevelBits",
                   "blockBits",
                   "blockPerLevelBits",
                   "deflectionBits",
                   "deflectionPerLevelBits");

                // Kind must be 1 or 2, and biome is range-checked from 1 to 512 before the
                // membership test. Both damage arrays must hold exactly 11 entries, and every
                // *Bits value must pass Bits.
                result.Ascension =
                   new MarketplaceItemsAscensionState
                   {
                       Kind = MarketplaceItemsCodec.Int(
                         ascension["kind"],
                         1,
                         2),
                       Essence = Id(ascension["essence"]),
                       Biome = MarketplaceItemsCodec.Int(
                         ascension["biome"],
                         1,
                         Biomes.Last()),
                       Reference = OptionalId(
                         ascension["reference"]),
                       DamageBits = Damage(
                         ascension["damageBits"]),
                       DamagePerLevelBits = Damage(
                         ascension["damagePerLevelBits"]),
                       DurabilityBits = Bits(
                         ascension["durabilityBits"]),
                       DurabilityPerLevelBits = Bits(
                         ascension["durabilityPerLevelBits"]),
                       BlockBits = Bits(
                         ascension["blockBits"]),
                       BlockPerLevelBits = Bits(
                         ascension["blockPerLevelBits"]),
                       DeflectionBits = Bits(
                         ascension["deflectionBits"]),
                       DeflectionPerLevelBits = Bits(
                         ascension["deflectionPerLevelBits"])
                   };

                var value =
                   result.Ascension;

                if (!Biomes.Contains(value.Biome))
                    throw MarketplaceItemsCodec.Bad();

                // A kind 2 ascension carries no stats. Its reference must be null and every damage
                // entry and *Bits value must be 0, while kind 1 has no such restriction.
                if (
                   value.Kind == 2 &&
                   (value.Reference != null ||
                      value.DamageBits.Any(v => v != 0) ||
                      value.DamagePerLevelBits.Any(v => v != 0) ||
                      value.DurabilityBits != 0 ||
                      value.DurabilityPerLevelBits != 0 ||
                      value.BlockBits != 0 ||
                      value.BlockPerLevelBits != 0 ||
                      value.DeflectionBits != 0 ||
                      value.DeflectionPerLevelBits != 0))
                    throw MarketplaceItemsCodec.Bad();
            }

            if (!Null(o["enchant"]))
            {
                var enchant = Obj(o["enchant"]);

                MarketplaceItemsCodec.Fields(
                   enchant,
                   "definition",
                   "tier");

                // The enchant definition is a required identifier. Tier is optional text of up to
                // 32 characters, read with Text's flag false.
                result.Enchant =
                   new MarketplaceItemsEnchantState
                   {
                       Definition = Id(
                         enchant["definition"]),

                       Tier = OptionalText(
                         enchant["tier"],
                         32)
                   };
            }

            if (!Null(o["legacyAffixes"]))
            {
                // Up to 128 legacy affixes are allowed. Each has a definition identifier, a
                // valueBits value checked by Bits, and an optional reference of up to 128
                // characters.
                result.LegacyAffixes = Arr(
                   o["legacyAffixes"],
                   128
                ).Select(v =>
                {
                    var affix = Obj(v);

                    MarketplaceItemsCodec.Fields(
                       affix,
                       "definition",
                       "valueBits",
                       "reference");

                    return new MarketplaceItemsLegacyAffixState
                    {
                        Definition = Id(
                         affix["definition"]),

                        ValueBits = Bits(
                         affix["valueBits"]),

                        Reference = OptionalText(
                         affix["reference"],
                         128)
                    };
                }).ToArray();
            }

            // The property check is required, not redundant. For a missing key, o["enhancements"]
            // is a C# null, and Null returns false for it. Without the check, Obj would throw on
            // an item that simply has no enhancements. Parsing of the section is left to
            // MarketplaceItemsEnhancementCodec.
            if (o.Property(
                   "enhancements",
                   StringComparison.Ordinal) != null &&
                !Null(o["enhancements"]))
            {
                result.Enhancements =
                   MarketplaceItemsEnhancementCodec.Read(
                       Obj(o["enhancements"]));
            }

            return result;
        }

        /// <summary>
        /// Builds the JSON for a state, canonicalises it and validates it with Read before
        /// returning it. It throws the Bad exception on a null state or on any null part that has
        /// no JSON null form.
        /// </summary>
        internal static JObject Write(
            MarketplaceItemsState state)
        {
            if (state == null)
                throw MarketplaceItemsCodec.Bad();

            // Family and unidentified are written as given. An unknown family is caught only by
            // the closing call to Read.
            var result =
               new JObject
               {
                   ["family"] = state.Family,
                   ["unidentified"] = state.Unidentified
               };

            // Absent sections become an explicit JSON null rather than a missing key, because
            // Read's property list expects all 17 base keys to be present.
            result["gem"] = state.Gem == null
                ? (JToken) JValue.CreateNull()
                : new JObject
                {
                    ["iid"] = state.Gem.Iid,
                    ["revision"] = state.Gem.Revision
                };

            result["scroll"] = state.Scroll == null
                ? (JToken) JValue.CreateNull()
                : new JObject
                {
                    ["kind"] = state.Scroll.Kind,
                    ["id"] = state.Scroll.Id,
                    ["tier"] = state.Scroll.Tier,
                    ["boundCharacter"] =
                      N(state.Scroll.BoundCharacter)
                };

            result["corruption"] =
               state.Corruption == null
                ? (JToken) JValue.CreateNull()
                : new JObject
                {
                    ["marked"] =
                      state.Corruption.Marked,

                    ["implicit"] =
                      N(state.Corruption.Implicit),

                    ["overwrite"] =
                      state.Corruption.Overwrite
                };

            result["craftMarks"] =
               state.CraftMarks == null
                ? (JToken) JValue.CreateNull()
                : new JObject
                {
                    ["quality"] =
                      N(state.CraftMarks.Quality),

                    ["level"] =
                      N(state.CraftMarks.Level),

                    ["durability"] =
                      N(state.CraftMarks.Durability),

                    ["durability2"] =
                      N(state.CraftMarks.Durability2)
                };

            // Null sigil entries are written as JSON null. A null Versions array or a null version
            // entry throws instead, because Read requires an array of objects.
            result["sockets"] =
               state.Sockets == null
                ? (JToken) JValue.CreateNull()
                : new JObject
                {
                    ["storedKinds"] =
                      N(state.Sockets.StoredKinds),

                    ["sigils"] =
                      state.Sockets.Sigils == null
                        ? (JToken) JValue.CreateNull()
                        : new JArray(state.Sockets.Sigils.Select(v =>
                            v == null
                                ? JValue.CreateNull()
                                : new JValue(v))),

                    ["versions"] =
                      new JArray(
                         (state.Sockets.Versions ??
                            throw MarketplaceItemsCodec
                               .Bad()).Select(v =>
                         {
                             if (v == null)
                                 throw MarketplaceItemsCodec
                                    .Bad();

                             return new JObject
                             {
                                 ["slot"] =
                                   v.Slot,

                                 ["version"] =
                                   v.Version
                             };
                         }))
                };

            // A null influence entry throws. Uniqueness and the limit of 8 are checked only by the
            // closing call to Read.
            result["influences"] =
              state.Influences == null
                ? (JToken) JValue.CreateNull()
                : new JArray(
                   state.Influences.Select(v =>
                   {
                       if (v == null)
                           throw MarketplaceItemsCodec.Bad();

                       return new JValue(v);
                   }));

            result["sealedAffix"] =
               N(state.SealedAffix);

            // The damage arrays must be non-null here. Their required length of 11 and the kind 2
            // all-zero rule are enforced by the closing call to Read.
            result["ascension"] =
               state.Ascension == null
                ? (JToken) JValue.CreateNull()
                : new JObject
                {
                    ["kind"] =
                      state.Ascension.Kind,

                    ["essence"] =
                      state.Ascension.Essence,

                    ["biome"] =
                      state.Ascension.Biome,

                    ["reference"] =
                      N(state.Ascension.Reference),

                    ["damageBits"] =
                      new JArray(
                         state.Ascension.DamageBits ??
                         throw MarketplaceItemsCodec
                            .Bad()),

                    ["damagePerLevelBits"] =
                      new JArray(
                         state.Ascension
                            .DamagePerLevelBits ??
                         throw MarketplaceItemsCodec
                            .Bad()),

                    ["durabilityBits"] =
                      state.Ascension.DurabilityBits,

                    ["durabilityPerLevelBits"] =
                      state.Ascension
                         .DurabilityPerLevelBits,

                    ["blockBits"] =
                      state.Ascension.BlockBits,

                    ["blockPerLevelBits"] =
                      state.Ascension
                         .BlockPerLevelBits,

                    ["deflectionBits"] =
                      state.Ascension.DeflectionBits,

                    ["deflectionPerLevelBits"] =
                      state.Ascension
                         .DeflectionPerLevelBits
                };

            result["enchant"] =
               state.Enchant == null
                ? (JToken) JValue.CreateNull()
                : new JObject
                {
                    ["definition"] =
                      state.Enchant.Definition,

                    ["tier"] =
                      N(state.Enchant.Tier)
                };

            result["defenceProfile"] =
               N(state.DefenceProfile);

            result["uniqueRevision"] =
               N(state.UniqueRevision);

            result["uniqueLevel"] =
               N(state.UniqueLevel);

            result["jewelBalance"] =
               N(state.JewelBalance);

            // A null affix entry throws. The cap of 128 entries and the value checks are left to
            // Read.
            result["legacyAffixes"] =
               state.LegacyAffixes == null
                ? (JToken) JValue.CreateNull()
                : new JArray(
                   state.LegacyAffixes.Select(v =>
                   {
                       if (v == null)
                           throw MarketplaceItemsCodec.Bad();

                       return new JObject
                       {
                           ["definition"] =
                             v.Definition,

                           ["valueBits"] =
                             v.ValueBits,

                           ["reference"] =
                             N(v.Reference)
                       };
                   }));

            result["sigilVersion"] =
               N(state.SigilVersion);

            // "enhancements" is added only when present, which selects Read's longer property
            // list. Write never emits an explicit null for it, although Read accepts one.
            if (state.Enhancements != null)
            {
                result.Add(
                   "enhancements",
                   MarketplaceItemsEnhancementCodec.Write(
                      state.Enhancements));
            }

            // Re-parses the built object from its compact text through
            // MarketplaceItemsCodec.Object, so the returned value is the result of the same parse
            // that Read applies to its input.
            var canonical = MarketplaceItemsCodec.Object(
               result.ToString(Formatting.None));

            // Validates the output and discards the parsed state. Any rule the state breaks
            // surfaces here as the Bad exception, so the canonical JSON is returned only after
            // Read accepts it.
            Read(canonical);

            return canonical;
        }
    }
}
