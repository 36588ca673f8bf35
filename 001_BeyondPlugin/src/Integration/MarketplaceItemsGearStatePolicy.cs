/*
 * Decides whether a marketplace item's gear or jewel state fits a "gear-state-v1" rules object, a
 * set of donor tags and a table of sigil rows, and reports the sigils it accepted. Allows first
 * checks the shape of the rules and then rejects state fields this policy does not admit. Next it
 * checks corruption, craft marks and influences, and checks sealed and enchanted affixes against
 * the item's gear affixes. Last it walks the socket layout and each socketed sigil's row. Any of
 * the listed parse, data or argument exceptions raised along the way becomes a false result.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Beyond.Plugin.Integration
{
    internal static class MarketplaceItemsGearStatePolicy
    {
        internal const string Policy = "gear-state-v1";

        // Sigils that may only sit in a slot recorded as version 2.
        internal static readonly string[] CompensatingSigils = new[]
        {
            "PT_SigilFirstStorm",
            "PT_SigilAshenCrown",
            "PT_SigilMistHive",
            "PT_SigilLastFlame",
            "PT_SigilCrimsonBrood",
            "PT_SigilOathDevourer",
            "PT_SigilFrostWing"
        };

        /// <summary>
        /// A missing value passes and a present one must lie in 1..maximum, so Positive(null, 1000)
        /// is true while Positive(0, 1000) and Positive(1001, 1000) are false.
        /// </summary>
        private static bool Positive(int? value, int maximum) => !value.HasValue ||
            value.Value >= 1 &&
            value.Value <= maximum;

        /// <summary>
        /// Returns true only when every check passes, and usedSigils stays empty on every false
        /// result. Enhancements and Ascension are tolerated only when the caller says through the
        /// two flags that it has already validated them.
        /// </summary>
        internal static bool Allows(
            MarketplaceItemsItem item,
            JObject rules,
            IEnumerable<string> donorTags,
            IReadOnlyDictionary<string, JObject> rows,
            out string[] usedSigils,
            string expectedFamily = "gear",
            bool enhancementsValidated = false,
            bool ascensionValidated = false)
        {
            usedSigils = Array.Empty<string>();
            try
            {
                MarketplaceItemsCodec.Fields(rules, "kind", "canSockets", "influences", "corruption");
                // The rules must name this policy, carry a boolean canSockets, list at most 32
                // influences and hold a corruption object.
                if ((string)rules["kind"] != Policy || rules["canSockets"]?.Type != JTokenType.Boolean ||
                    rules["influences"] is not JArray influenceValues || influenceValues.Count > 32 ||
                    rules["corruption"] is not JObject corruption)
                    return false;
                MarketplaceItemsCodec.Fields(corruption, "qualityBits", "affixesBits", "sigilsBits");
                if (!MarketplaceItemsCodec.Finite(MarketplaceItemsCodec.UInt(corruption["qualityBits"]), false) ||
                    !MarketplaceItemsCodec.Finite(MarketplaceItemsCodec.UInt(corruption["affixesBits"]), false) ||
                    !MarketplaceItemsCodec.Finite(MarketplaceItemsCodec.UInt(corruption["sigilsBits"]), false))
                    return false;
                string[] influenceIds = influenceValues.Select(v => MarketplaceItemsCodec.Text(v, 128, true))
                    .ToArray();
                // Duplicate influence ids reject the whole rule set, whatever the item holds.
                if (influenceIds.Distinct(StringComparer.Ordinal).Count() != influenceIds.Length)
                    return false;

                MarketplaceItemsState state = item.State;
                // Because && binds tighter than ||, the first clause requires expectedFamily to be
                // "gear" or "jewel". The state must then match that family and leave the gem,
                // scroll, sigil version, unique, jewel balance and legacy fields empty.
                if (expectedFamily != "gear" &&
                    expectedFamily != "jewel" || state == null || state.Family != expectedFamily ||
                    state.Gem != null || state.Scroll != null || state.SigilVersion.HasValue ||
                    !enhancementsValidated && state.Enhancements != null ||
                    !ascensionValidated && state.Ascension != null ||
                    state.UniqueRevision.HasValue || state.UniqueLevel.HasValue ||
                    state.JewelBalance.HasValue || state.LegacyAffixes != null)
                    return false;

                MarketplaceItemsCorruptionState visible = state.Corruption;
                // Visible corruption must be marked, an overwrite needs an implicit, and any
                // implicit must be one of the four listed kinds.
                if (visible != null && (
                    !visible.Marked || visible.Overwrite && visible.Implicit == null ||
                    visible.Implicit is not null and not "quality" and not "socket" and not "affixes" and not "sigils"))
                    return false;

                MarketplaceItemsCraftMarksState marks = state.CraftMarks;
                // A craft-marks object is rejected if any value is out of range, and also if all
                // four values are null.
                if (marks != null && (
                    !Positive(marks.Quality, 1000) || !Positive(marks.Level, 1000) ||
                    !Positive(marks.Durability, 1000000) || !Positive(marks.Durability2, 1000000) ||
                    marks.Quality == null && marks.Level == null && marks.Durability == null &&
                    marks.Durability2 == null))
                    return false;
                if (state.Influences != null && state.Influences.Any(
                    v => !influenceIds.Contains(v, StringComparer.Ordinal)))
                    return false;
                // A sealed affix must match exactly one gear affix, and with no gear the count is
                // 0, so the state fails.
                if (state.SealedAffix != null && (item.Gear?.Affixes.Count(
                    a => a.Definition == state.SealedAffix) ?? 0) != 1)
                    return false;
                MarketplaceItemsEnchantState enchant = state.Enchant;
                if (enchant != null)
                {
                    MarketplaceItemsAffix[] enchanted = item.Gear?.Affixes
                        .Where(a => a.Definition == enchant.Definition)
                        .ToArray();
                    // An enchant tier that is null or empty accepts any tier on the single
                    // enchanted affix.
                    if (enchanted == null || enchanted.Length != 1 ||
                        (enchant.Tier != null && enchant.Tier.Length != 0 &&
                         enchant.Tier != enchanted[0].Tier))
                        return false;
                }
                // Without sockets nothing is left to check, and usedSigils stays empty.
                if (state.Sockets == null)
                    return true;
                if (!(bool)rules["canSockets"] || state.Sockets.StoredKinds == null)
                    return false;

                // There are three positions by default and four when the visible implicit is
                // "socket".
                int positionCount = 3 + (visible?.Implicit == "socket" ? 1 : 0);
                string stored = state.Sockets.StoredKinds;
                // A lone digit from 0 to 4 is shorthand for that many 'r' slots, so "2" becomes
                // "rr" and "0" becomes an empty layout.
                if (stored.Length == 1 && stored[0] is >= '0' and <= '4')
                    stored = new string('r', stored[0] - '0');
                int prefixCount = stored.IndexOf('p');
                int cap = prefixCount < 0 ? stored.Length : prefixCount;
                // Everything before the first 'p' is a position and must be 'c', 'd' or 'r', with
                // at most positionCount of them; the tail must be all 'p' and at most 32 long. For
                // example, "crpp" with three positions gives cap 2 and passes.
                if (cap > positionCount ||
                    stored.Take(cap).Any(c => c is not 'c' and not 'd' and not 'r') ||
                    stored.Skip(cap).Any(c => c != 'p') || stored.Length - cap > 32)
                    return false;
                string[] sigils = state.Sockets.Sigils ?? Array.Empty<string>();
                // Sigils map to stored slot characters by index, so there cannot be more sigils
                // than slots.
                if (sigils.Length > stored.Length)
                    return false;

                HashSet<string> validDonorTags = new HashSet<string>(donorTags, StringComparer.Ordinal);
                HashSet<string> compensating = new HashSet<string>(StringComparer.Ordinal);
                int boss = 0;
                for (int index = 0; index < sigils.Length; index++)
                {
                    string id = sigils[index];
                    // Null entries are skipped but still use up their index.
                    if (id == null)
                        continue;
                    if (!rows.TryGetValue(id, out JObject row) ||
                        (string)row["family"] != "sigil" ||
                        row["semantic"]?["familyDefinition"] is not JObject semantic)
                        return false;
                    MarketplaceItemsCodec.Fields(semantic, "kind", "id", "blight", "tags", "boss", "lines");
                    if ((string)semantic["kind"] != "sigil-v1" || (string)semantic["id"] != id ||
                        semantic["blight"]?.Type != JTokenType.Boolean ||
                        semantic["boss"]?.Type != JTokenType.Boolean ||
                        semantic["tags"] is not JArray itemTags || itemTags.Count > 32 ||
                        semantic["lines"] is not JArray lines || lines.Count > 90 ||
                        lines.Any(v => v is not JObject))
                        return false;
                    string[] signTags = itemTags.Select(v => MarketplaceItemsCodec.Text(v, 128, true))
                        .ToArray();
                    // A tagged sigil needs at least one tag among the donor tags, and its blight
                    // flag must equal whether its slot is 'c'. Only boss sigils advance the
                    // counter, so a second boss sigil fails.
                    if (signTags.Length != 0 && !signTags.Any(validDonorTags.Contains) ||
                        (bool)semantic["blight"] != (stored[index] == 'c') ||
                        (bool)semantic["boss"] && ++boss > 1)
                        return false;
                    // Sigils in the listed set also need a version entry for this same slot with
                    // version 2.
                    if (CompensatingSigils.Contains(id, StringComparer.Ordinal) &&
                        !state.Sockets.Versions.Any(v => v.Slot == index && v.Version == 2))
                        return false;
                    // Every accepted sigil id is added here, not only the listed ones, and repeats
                    // across slots collapse into one entry.
                    compensating.Add(id);
                }

                // Ordinal sorting makes the output independent of slot order.
                usedSigils = compensating.OrderBy(v => v, StringComparer.Ordinal).ToArray();
                return true;
            }
            catch (Exception exception) when (
                exception is InvalidOperationException or InvalidDataException or
                IOException or JsonException or FormatException or OverflowException or ArgumentException)
            {
                usedSigils = Array.Empty<string>();
                return false;
            }
        }
    }
}
