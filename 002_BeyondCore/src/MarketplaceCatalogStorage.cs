/*
 * Holds marketplace rules that need no game data: the equipment-type catalogue and its
 * affix-capable subset, search-text normalization, caps on resource stat values, the fresh-prefab
 * test, and the tier, affix-role, potential and slot-weight policies. Each is a static check or
 * table, except the Accumulator, which keeps one item's running total. The Accumulator stops
 * accepting stats after its first refusal. Stat values arrive as raw single-precision bits, and
 * TryAdd runs every Allows rule before applying its own total cap.
 */
using System;
using System.Collections.Generic;

namespace Beyond.Core
{
    /// <summary>
    /// Id is the key that Known and AffixCapable compare ordinally. Name is display text and can
    /// differ between lists, as it does for "other".
    /// </summary>
    public sealed class MarketplaceEquipmentType
    {
        public string Id { get; }
        public string Name { get; }
        internal MarketplaceEquipmentType(string id, string name) { Id = id; Name = name; }
    }

    public static class MarketplaceEquipmentTypes
    {
        /// <summary>
        /// This order is also the order of the affix-capable list, which is built by walking this
        /// one.
        /// </summary>
        public static IReadOnlyList<MarketplaceEquipmentType> Definitions { get; } =
            System.Array.AsReadOnly(new[] {
                new MarketplaceEquipmentType("arming_swords", "One-handed swords"),
                new MarketplaceEquipmentType("greatswords", "Two-handed swords"),
                new MarketplaceEquipmentType("daggers", "Daggers"),
                new MarketplaceEquipmentType("dual_knives", "Paired knives"),
                new MarketplaceEquipmentType("hand_axes", "One-handed axes"),
                new MarketplaceEquipmentType("battleaxes", "Two-handed axes"),
                new MarketplaceEquipmentType("dual_axes", "Paired axes"),
                new MarketplaceEquipmentType("dual_swords", "Paired swords"),
                new MarketplaceEquipmentType("hand_clubs", "One-handed clubs"),
                new MarketplaceEquipmentType("sledgehammers", "Two-handed clubs"),
                new MarketplaceEquipmentType("polearms", "Polearms"),
                new MarketplaceEquipmentType("spears", "Spears"),
                new MarketplaceEquipmentType("fist_weapons", "Fist weapons"),
                new MarketplaceEquipmentType("bows_only", "Bows"),
                new MarketplaceEquipmentType("crossbows", "Crossbows"),
                new MarketplaceEquipmentType("elemental_staves", "Elemental staves"),
                new MarketplaceEquipmentType("blood_staves", "Blood & summoning staves"),
                new MarketplaceEquipmentType("sceptres", "Sceptres"),
                new MarketplaceEquipmentType("pickaxes", "Pickaxes"),
                new MarketplaceEquipmentType("bombs", "Bombs"),
                new MarketplaceEquipmentType("traps", "Traps"),
                new MarketplaceEquipmentType("torches", "Torches"),
                new MarketplaceEquipmentType("bucklers", "Bucklers"),
                new MarketplaceEquipmentType("round_shields", "Round shields"),
                new MarketplaceEquipmentType("tower_shields", "Tower shields"),
                new MarketplaceEquipmentType("helmets", "Helmets"),
                new MarketplaceEquipmentType("chest_armour", "Chest armour"),
                new MarketplaceEquipmentType("leg_armour", "Leg armour"),
                new MarketplaceEquipmentType("capes", "Capes"),
                new MarketplaceEquipmentType("trinkets", "Amulets and trinkets"),
                new MarketplaceEquipmentType("rings", "Rings"),
                new MarketplaceEquipmentType("belts", "Belts"),
                new MarketplaceEquipmentType("quivers", "Quivers"),
                new MarketplaceEquipmentType("utility", "Utility equipment"),
                new MarketplaceEquipmentType("gems", "Skill gems"),
                new MarketplaceEquipmentType("uncut_gems", "Uncut skill gems"),
                new MarketplaceEquipmentType("jewels", "Jewels"),
                new MarketplaceEquipmentType("runes", "Runes"),
                new MarketplaceEquipmentType("sigils", "Sigils"),
                new MarketplaceEquipmentType("alloys", "Runic alloys"),
                new MarketplaceEquipmentType("glyphs", "Runic glyphs"),
                new MarketplaceEquipmentType("awakening_chisels", "Awakening chisels"),
                new MarketplaceEquipmentType("enchantment_scrolls", "Enchantment scrolls"),
                new MarketplaceEquipmentType("treasure_maps", "Treasure maps"),
                new MarketplaceEquipmentType("hall_rooms", "Hall rooms"),
                new MarketplaceEquipmentType("hall_maps", "Hall maps"),
                new MarketplaceEquipmentType("essences", "Essences"),
                new MarketplaceEquipmentType("currency", "Other crafting currency"),
                new MarketplaceEquipmentType("materials", "Materials"),
                new MarketplaceEquipmentType("consumables", "Consumables"),
                new MarketplaceEquipmentType("other", "Other items")});

        /// <summary>
        /// Must stay declared after Definitions. Static initializers run in text order, and this
        /// list is built by walking Definitions, which would otherwise still be null.
        /// </summary>
        public static IReadOnlyList<MarketplaceEquipmentType> AffixCapableDefinitions { get; } =
            BuildAffixCapableDefinitions();

        /// <summary>
        /// Keeps the listed ids in Definitions order, not switch order. Ids that the switch omits,
        /// such as gems, runes or currency, are dropped. The "other" entry is replaced by a new
        /// instance named "Other equipment", so it is not the object held in Definitions.
        /// </summary>
        static IReadOnlyList<MarketplaceEquipmentType> BuildAffixCapableDefinitions()
        {
            var result = new List<MarketplaceEquipmentType>();
            foreach (var type in Definitions)
            {
                switch (type.Id)
                {
                    case "arming_swords":
                    case "sledgehammers":
                    case "round_shields":
                    case "tower_shields":
                    case "greatswords":
                    case "dual_knives":
                    case "dual_swords":
                    case "daggers":
                    case "torches":
                    case "helmets":
                    case "quivers":
                    case "utility":
                    case "hand_axes":
                    case "dual_axes":
                    case "bows_only":
                    case "crossbows":
                    case "battleaxes":
                    case "hand_clubs":
                    case "leg_armour":
                    case "polearms":
                    case "sceptres":
                    case "pickaxes":
                    case "bucklers":
                    case "trinkets":
                    case "spears":
                    case "jewels":
                    case "fist_weapons":
                    case "blood_staves":
                    case "chest_armour":
                    case "elemental_staves":
                    case "bombs":
                    case "traps":
                    case "capes":
                    case "rings":
                    case "belts":
                    case "other":
                        result.Add(type.Id == "other"
                            ? new MarketplaceEquipmentType("other", "Other equipment")
                            : type);
                        break;
                }
            }

            return Array.AsReadOnly(result.ToArray());
        }

        /// <summary>
        /// Linear, ordinal, case-sensitive scan; null and unknown ids give false. Example: "rings"
        /// is true, while "runes" is known but false.
        /// </summary>
        public static bool AffixCapable(string id)
        {
            foreach (var type in AffixCapableDefinitions)
                if (string.Equals(type.Id, id, StringComparison.Ordinal)) return true;
            return false;
        }

        public static bool Known(string id)
        {
            foreach (var type in Definitions)
                if (string.Equals(type.Id, id, StringComparison.Ordinal)) return true;
            return false;
        }
    }

    public static class MarketplaceSearchText
    {
        /// <summary>
        /// Every rejection throws this same message.
        /// </summary>
        static ArgumentException Invalid()
        {
            return new ArgumentException("Unsupported marketplace search text.");
        }

        /// <summary>
        /// Lower-cases, removes combining diacritics, collapses every non-
        /// alphanumeric character run into one space, then recomposes. Throws on
        /// surrogates, format characters and non-whitespace control characters.
        /// </summary>
        public static string Normalize(string value, int maximum)
        {
            // The length is checked on the raw input in UTF-16 units, before decomposition. An
            // empty string passes and returns empty, while a maximum below 1 always throws.
            if (value == null || maximum < 1 || value.Length > maximum)
                throw Invalid();

            // The whole input is checked before any output is built. Every surrogate unit is
            // refused, so every character outside the Basic Multilingual Plane is refused too.
            // Whitespace controls such as tab and newline pass and later act as separators.
            foreach (var unit in value)
            {
                if (char.IsSurrogate(unit)
                    || char.GetUnicodeCategory(unit)
                        == System.Globalization.UnicodeCategory.Format
                    || (char.IsControl(unit) && !char.IsWhiteSpace(unit)))
                    throw Invalid();
            }

            var builder = new System.Text.StringBuilder();
            bool gap = false;
            var decomposed = value.Normalize(
                System.Text.NormalizationForm.FormD);
            foreach (var raw in decomposed)
            {
                // A dropped mark leaves gap untouched, so an accented letter does not split its
                // word.
                if (char.GetUnicodeCategory(raw)
                    == System.Globalization.UnicodeCategory.NonSpacingMark)
                    continue;
                // Example: "Café—Noir!" loses its accent and writes "cafe". The dash sets gap,
                // then "N" emits a space and "n". The final "!" sets gap, but it is never flushed,
                // so the result is "cafe noir". Leading separators add nothing because the builder
                // is still empty.
                if (char.IsLetterOrDigit(raw))
                {
                    if (gap && builder.Length > 0) builder.Append(' ');
                    builder.Append(char.ToLowerInvariant(raw));
                    gap = false;
                }
                else gap = true;
            }
            return builder.ToString().Normalize(
                System.Text.NormalizationForm.FormC);
        }
    }

    public static class MarketplaceModSafety
    {
        /// <summary>
        /// The first two caps apply to single values in Allows; MaximumItemContribution caps the
        /// Accumulator's sum.
        /// </summary>
        public const float MaximumCountValue = 64f;
        public const float MaximumOverflowChance = 8f;
        public const double MaximumItemContribution = 64d;

        /// <summary>
        /// Ids here get the MaximumCountValue cap in Allows.
        /// </summary>
        static bool Count(int stat)
        {
            switch (stat)
            {
                case 64:
                case 65:
                case 66:
                case 383:
                case 384:
                case 387:
                case 474:
                case 498:
                case 565:
                case 750:
                case 784:
                case 1204:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Ids here get the lower MaximumOverflowChance cap, and Allows tests this set first.
        /// </summary>
        static bool OverflowChance(int stat)
        {
            switch (stat)
            {
                case 154:
                case 182:
                case 184:
                case 190:
                case 525:
                case 536:
                case 573:
                case 593:
                case 606:
                case 607:
                case 608:
                case 629:
                case 965:
                case 966:
                case 967:
                case 968:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Only stats in these two sets add to the Accumulator total.
        /// </summary>
        public static bool IsResource(int stat)
            => Count(stat) || OverflowChance(stat);

        /// <summary>
        /// The bits are reinterpreted, not converted. For example, 0x42800000 is 64.0f and passes a
        /// count stat, while 0x42820000 is 65.0f and fails. Negative ids, NaN, infinities and
        /// magnitudes above 1e9 are refused for any stat. Other ids accept any value in range, and
        /// negative values always pass the caps.
        /// </summary>
        public static bool Allows(int stat, uint valueBits)
        {
            float value = BitConverter.Int32BitsToSingle((int)valueBits);
            if (stat < 0 || float.IsNaN(value) || float.IsInfinity(value)
                || Math.Abs(value) > 1000000000f) return false;
            if (OverflowChance(stat)) return value <= MaximumOverflowChance;
            return !Count(stat) || value <= MaximumCountValue;
        }

        /// <summary>
        /// IsValid never returns to true, so one instance serves one sequence of stats.
        /// </summary>
        public sealed class Accumulator
        {
            public double PositiveContribution { get; private set; }
            public bool IsValid { get; private set; } = true;

            public bool TryAdd(int stat, uint valueBits)
            {
                // After one refusal, every later call returns false without looking at its stat.
                if (!IsValid) return false;
                if (!Allows(stat, valueBits))
                {
                    IsValid = false;
                    return false;
                }
                float value = BitConverter.Int32BitsToSingle((int)valueBits);
                // Non-resource stats, and resource values that are zero or negative, pass without
                // changing the total, so a negative never offsets an earlier positive.
                if (!IsResource(stat) || value <= 0f) return true;
                // The value is compared with the remaining headroom, so an exact total of 64 is
                // allowed. Adding 40 then 24 passes, but 40 then 30 fails because 30 exceeds 24.
                // The item then becomes invalid, and the total stays at 40.
                if (value > MaximumItemContribution - PositiveContribution)
                {
                    IsValid = false;
                    return false;
                }
                PositiveContribution += value;
                return true;
            }
        }
    }

    public static class MarketplaceTradableRootPolicy
    {
        public const string CombatWeaponPrefix = "mellarel.beyond.weapon.";

        /// <summary>
        /// Null and empty prefabs are not fresh. The prefix test is ordinal and case-sensitive.
        /// </summary>
        public static bool FreshPrefab(string prefab)
            => !string.IsNullOrEmpty(prefab)
                && !prefab.StartsWith(CombatWeaponPrefix, StringComparison.Ordinal);
    }

    public static class MarketplacePov615Policy
    {
        public const int MaximumAffixDefinitions = 4096;
        /// <summary>
        /// Exact, case-sensitive match, so "t1" counts as ordinary.
        /// </summary>
        public static bool ReservedOrdinaryTier(string id)
            => id == "T1" || id == "T2" || id == "T3";

        /// <summary>
        /// The definition weight must be positive. A reserved id then needs the reserved flag set
        /// and may have zero tier weight, while any other id needs the flag clear and a positive
        /// tier weight. Example: "T2" with reserved true and tier weight 0 is preserved, but "T4"
        /// with the same inputs is not.
        /// </summary>
        public static bool CanPreserveTier(string id, bool special,
                                           bool reserved,
                                           float definitionWeight,
                                           float tierWeight)
        {
            if (string.IsNullOrEmpty(id) || special
                || !Weight(definitionWeight) || definitionWeight <= 0f
                || !Weight(tierWeight)) return false;
            return ReservedOrdinaryTier(id) ? reserved : !reserved && tierWeight > 0f;
        }

        /// <summary>
        /// Stricter than CanPreserveTier: reserved ids and tiers flagged reserved are never
        /// generated, whatever their weights.
        /// </summary>
        public static bool CanGenerateTier(string id, bool special,
                                           bool reserved,
                                           float definitionWeight,
                                           float tierWeight)
            => !string.IsNullOrEmpty(id) && !special && !reserved
                && !ReservedOrdinaryTier(id)
                && Weight(definitionWeight) && definitionWeight > 0f
                && Weight(tierWeight) && tierWeight > 0f;

        /// <summary>
        /// Without current616, every enchantable affix is enchanted and valid only if the stamp
        /// matches. With current616, enchanted also needs a matching stamp. Example: current616
        /// with an enchantable affix and a mismatched stamp sets enchanted false and returns
        /// generation. Current616 with a non-enchantable affix and a matching stamp returns false.
        /// </summary>
        public static bool TryAffixRole(bool current616, bool generation,
                                        bool enchantable,
                                        bool matchingEnchantStamp,
                                        out bool enchanted)
        {
            enchanted = enchantable && (!current616 || matchingEnchantStamp);
            return enchanted ? matchingEnchantStamp
                             : generation && (!current616 || !matchingEnchantStamp);
        }

        /// <summary>
        /// Spent must be 0 to 10,000,000 and the base maximum 1 to 1,000,000. Outside current616,
        /// the base maximum must be exactly 65.
        /// </summary>
        public static bool CanPreservePotential(bool current616, int spent,
                                                int baseMaximum)
            => spent >= 0 && spent <= 10000000 && baseMaximum >= 1
                && baseMaximum <= 1000000 && (current616 || baseMaximum == 65);

        /// <summary>
        /// A missing or empty profile is multiplier 1.
        /// </summary>
        public static float SlotMultiplier(
            System.Collections.Generic.IEnumerable<string> tags)
        {
            // A null profile returns 1 without validation, and an empty sequence also falls
            // through to 1.
            if (tags == null) return 1f;
            var lookup =
                new System.Collections.Generic.HashSet<string>(
                    System.StringComparer.Ordinal);
            int count = 0;
            foreach (var tag in tags)
            {
                // Every tag is validated before any lookup, so a 257th tag, a null tag or a tag
                // over 128 characters throws. Duplicates count toward the limit but collapse in
                // the set.
                if (++count > 256 || tag == null || tag.Length > 128)
                    throw new System.ArgumentException(
                        "Unsupported marketplace item tags.", "tags");
                lookup.Add(tag);
            }
            // The first match wins in this order, so {"ring", "slot.chest"} gives 0.5. Within
            // weapons, "paired" beats "two_handed", so {"weapon", "paired", "two_handed"} gives 1.
            if (lookup.Contains("ring")) return 0.5f;
            if (lookup.Contains("belt")) return 0.7f;
            if (lookup.Contains("slot.chest")) return 1.5f;
            if (lookup.Contains("slot.legs")) return 0.7f;
            if (lookup.Contains("shield.tower")) return 1.5f;
            if (lookup.Contains("shield.buckler")) return 0.8f;
            if (lookup.Contains("weapon"))
            {
                if (lookup.Contains("paired")) return 1f;
                if (lookup.Contains("two_handed")) return 1.5f;
                if (lookup.Contains("one_handed")) return 0.7f;
            }
            return 1f;
        }

        /// <summary>
        /// Zero passes here, so callers add their own positivity tests.
        /// </summary>
        static bool Weight(float value)
            => !float.IsNaN(value) && !float.IsInfinity(value)
                && value >= 0f && value <= 1000000000f;
    }
}
