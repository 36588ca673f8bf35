/*
 * Decides whether an item matches a unique-gear rule set and the affix definitions it names.
 * ReadUniqueGearRules parses and checks the rule JSON. AllowsUniqueGear compares a codec
 * round-tripped copy of the item with those rules, then checks every affix and modifier against
 * its definition. The validated flags let callers that checked some state elsewhere allow that
 * state here. The listed data exceptions are turned into false rather than thrown.
 */
namespace Beyond.Plugin.Integration;

using Beyond.Core;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

internal static class MarketplaceItemsSpecialPolicy {
    internal const string UniqueGearPolicy = "unique-gear-v1";

    internal static UniqueGearRules ReadUniqueGearRules(JObject json, bool current = false) {
        JObject r = MarketplaceItemsCodec.Object(json.ToString(Newtonsoft.Json.Formatting.None));
        MarketplaceItemsCodec.Fields(r, "kind", "id", "key", "revision", "level", "defence", "rows");
        if (MarketplaceItemsCodec.Text(r["kind"], 32, true) != UniqueGearPolicy)
            throw MarketplaceItemsCodec.Bad();
        string id = MarketplaceItemsCodec.Text(r["id"], 96, false);
        string key = MarketplaceItemsCodec.Text(r["key"], 30, true);
        // current selects the id rule: MarketplacePrefabNames.Current when it is set,
        // MarketplaceItemsCodec.Id otherwise.
        if (!(current ? MarketplacePrefabNames.Current(id) : MarketplaceItemsCodec.Id(id, 96)))
            throw MarketplaceItemsCodec.Bad();
        int revision = MarketplaceItemsCodec.Int(r["revision"], 1, int.MaxValue);
        int level = MarketplaceItemsCodec.Int(r["level"], 1, 100000);
        string defence = r["defence"].Type == JTokenType.Null ? null : MarketplaceItemsCodec.Text(r["defence"], 64, true);
        // Allows at most 16 rows and refuses duplicates, because each row is matched to the affix
        // at the same position.
        if (r["rows"] is not JArray rows || rows.Count > 16)
            throw MarketplaceItemsCodec.Bad();
        string[] identifiers = rows.Select(value => MarketplaceItemsCodec.Text(value, 128, true)).ToArray();
        if (identifiers.Distinct(StringComparer.Ordinal).Count() != identifiers.Length)
            throw MarketplaceItemsCodec.Bad();
        return new(id, key, revision, level, defence, identifiers);
    }

    internal static bool AllowsUniqueGear(MarketplaceItemsItem item, JObject rulesJson,
        IReadOnlyDictionary<string, JObject> definitions, bool commonStateValidated = false,
        bool enhancementsValidated = false, bool shapesValidated = false,
        bool ascensionValidated = false) {
        try {
            // current is true only when the item's profile equals Current616, which selects the id
            // rule in ReadUniqueGearRules.
            bool current = Beyond.Core.MarketplaceCatalogueProfiles.ForItem(item.Adapter,
                item.PovVersion, item.NativeVersion) ==
                Beyond.Core.MarketplaceCatalogueProfiles.Current616;
            UniqueGearRules rules = ReadUniqueGearRules(rulesJson, current);
            // Checks run on a Write/Read copy, so they see the codec's re-read form.
            MarketplaceItemsItem copy = MarketplaceItemsCodec.Read(
                MarketplaceItemsCodec.Write(item));
            MarketplaceItemsState state = copy.State;
            MarketplaceItemsGear gear = copy.Gear;
            // The origin must spell out the rule key and revision; for example, key "K" at
            // revision 3 gives "unique:K@3". Optional state marked as validated by a flag is
            // allowed; every other listed state part must be null.
            if (copy.Schema != 2 || copy.Prefab != rules.Id || copy.Stack != 1 || !copy.Born ||
                copy.Rarity is not (null or "unique") || state is not { Family: "gear" } ||
                gear is not { ItemLevel: var itemLevel } || itemLevel != rules.Level ||
                gear.Origin != "unique:" + rules.Key + "@" + rules.Revision.ToString(CultureInfo.InvariantCulture) ||
                gear.Affixes.Length != rules.Rows.Length || state.DefenceProfile != rules.Defence ||
                state.UniqueRevision != null || state.UniqueLevel != null || state.JewelBalance != null ||
                state.LegacyAffixes != null || state.Gem != null || state.Scroll != null || state.SigilVersion != null ||
                (!ascensionValidated && state.Ascension != null) ||
                (!enhancementsValidated && state.Enhancements != null) ||
                (!commonStateValidated && (state.Corruption != null || state.CraftMarks != null || state.Sockets != null ||
				    state.Influences != null || state.SealedAffix != null || state.Enchant != null)))
                return false;
            for (int index = 0; index < rules.Rows.Length; index++) {
                MarketplaceItemsAffix actual = gear.Affixes[index];
                // Each affix must match its rule row in order, carry tier "U-" plus the key, and
                // agree with its definition's id, revision, place and target. The number of
                // modifiers must equal the definition's 1 to 8 mods.
                if (actual.Definition != rules.Rows[index] ||
				    actual.Tier != "U-" + rules.Key ||
				    !definitions.TryGetValue(actual.Definition, out JObject definition) ||
				    MarketplaceItemsCodec.Text(definition["id"], 128, true) != actual.Definition ||
				    actual.Revision != MarketplaceItemsCodec.Int(definition["revision"], 0, int.MaxValue) ||
				    actual.Place != MarketplaceItemsCodec.Int(definition["place"], 0, 1) ||
				    actual.Target != MarketplaceItemsCodec.Int(definition["target"], 0, 2) ||
				    definition["mods"] is not JArray mods || mods.Count is < 1 or > 8 || actual.Modifiers.Length != mods.Count ||
				    definition["tiers"] is not JArray tiers || tiers.Count > 64)
                    return false;
                // Exactly one tier entry may carry the affix's tier id; none or more than one
                // fails.
                JObject[] selected = tiers.OfType<JObject>().Where(t => (string)t["id"] == actual.Tier).ToArray();
                if (selected.Length != 1) return false;
                uint minimum = MarketplaceItemsCodec.UInt(selected[0]["minBits"]);
                uint maximum = MarketplaceItemsCodec.UInt(selected[0]["maxBits"]);
                if (!MarketplaceItemsCodec.Finite(minimum, false) || !MarketplaceItemsCodec.Finite(maximum, false) ||
                    MarketplaceItemsCodec.Float(minimum) > MarketplaceItemsCodec.Float(maximum))
                    return false;
                // When the common state is validated and the corruption implicit is "affixes",
                // every affix except the sealed one skips the roll-range and value-scale checks
                // below.
                bool corruptedImplicit = commonStateValidated &&
	                    state.Corruption?.Implicit == "affixes" && state.SealedAffix != actual.Definition;
                // The first modifier's roll is shared, so every modifier must hold the same
                // RolledBits.
                uint first = actual.Modifiers[0].RolledBits;
                float firstValue = MarketplaceItemsCodec.Float(first);
                if (!MarketplaceItemsCodec.Finite(first, false) ||
                    (!corruptedImplicit && (firstValue < MarketplaceItemsCodec.Float(minimum) ||
                    firstValue > MarketplaceItemsCodec.Float(maximum))))
                    return false;
                for (int modifierIndex = 0; modifierIndex < mods.Count; modifierIndex++) {
                    if (mods[modifierIndex] is not JObject expected)
                        return false;
                    MarketplaceItemsCodec.Fields(expected, "stat", "form", "subjects", "scaleBits", "hasShape", "shape");
                    // A shape is accepted only when the caller has validated shapes. Without a
                    // shape, the shape field must be JSON null.
                    if (expected["hasShape"]?.Type != JTokenType.Boolean ||
                        ((bool)expected["hasShape"] ? (!shapesValidated || expected["shape"] is not JObject) :
                            expected["shape"].Type != JTokenType.Null) || expected["subjects"] is not JArray subjects ||
                        subjects.Count > 8)
                        return false;
                    MarketplaceItemsModifier actualMod = actual.Modifiers[modifierIndex];
                    uint scale = MarketplaceItemsCodec.UInt(expected["scaleBits"]);
                    // Unless the affix is a corrupted implicit, the stored value must equal the
                    // shared roll times the definition's scale. For example, a roll of 0.5 with
                    // scale 20 must store the bits of 10.
                    if (!MarketplaceItemsCodec.Finite(scale, false) ||
                        actualMod.Stat != MarketplaceItemsCodec.Int(expected["stat"], 0, int.MaxValue) ||
                        actualMod.Form != MarketplaceItemsCodec.Int(expected["form"], 0, int.MaxValue) ||
                        actualMod.RolledBits != first ||
                        !MarketplaceItemsCodec.Finite(actualMod.ValueBits, false) ||
                        !actualMod.Subjects.SequenceEqual(subjects.Select(s => MarketplaceItemsCodec.Int(s, 0, int.MaxValue))) ||
                        (!corruptedImplicit && actualMod.ValueBits !=
                            MarketplaceItemsCodec.Bits(firstValue * MarketplaceItemsCodec.Float(scale))))
                        return false;
                }
            }
            return true;
        } catch (Exception exception) when (exception is InvalidOperationException or InvalidDataException or IOException or
            Newtonsoft.Json.JsonException or FormatException or OverflowException or ArgumentException) {
            // Only the listed exception types reach this point and become false; any other
            // exception propagates.
            return false;
        }
    }
    /// <summary>
    /// Holds the parsed rules unchanged. The order of Rows is the required order of the affixes.
    /// </summary>
    internal sealed class UniqueGearRules {
        internal string Id { get; }
        internal string Key { get; }
        internal int Revision { get; }
        internal int Level { get; }
        internal string Defence { get; }
        internal string[] Rows { get; }
        internal UniqueGearRules(string id, string key, int revision, int level, string defence, string[] rows) {
            Id = id; Key = key; Revision = revision; Level = level; Defence = defence; Rows = rows;
        }
    }
}
