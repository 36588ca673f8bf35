/*
 * Decides whether a marketplace item may be recreated as a native game item by checking it against
 * the approved catalogue row for its prefab, and returns the local donor ItemData when it passes.
 * TypedAdmission first calls TypedPinned to guard the runtime, then TypedLiveRow to confirm the
 * local donor still fingerprints like the approved row. It then checks scalar limits, modifiers,
 * markers, implicits, enhancements, ascension, TypedState's per-policy state rules, and finally
 * each affix through TypedRollAllowed. All of these read the shared static catalogue fields
 * (_typedRows, _typedDefinitions, _typedProfile, _typedManifest). Any failure throws, so a caller
 * gets either a donor or an exception and never a partial result.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using Beyond.Core;
using Jotunn.Managers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PassiveTree;
using PassiveTree.Loot;
using UnityEngine;
using Valheiman.Api;

namespace Beyond.Plugin.Integration;

internal static partial class MarketplaceItems
{
    /// <summary>
    /// Must pass before any typed admission. It throws unless the typed catalogue is ready, the
    /// call runs on the approved thread, the loaded assemblies are the pinned ones, and the
    /// required compatibility features and profile are present.
    /// </summary>
    private static void TypedPinned()
    {
        NativeThread();
        // The game module's version id is formatted with "N" (32 hex digits, no dashes) so it can
        // be compared as a plain string with the stored value.
        if (!TypedReady || Thread.CurrentThread.ManagedThreadId != _approvedThread || typeof(GearEnvelope).Assembly != _typedAssembly || typeof(ItemDrop).Assembly.ManifestModule.ModuleVersionId.ToString("N") != _typedGameMvid)
            throw new InvalidOperationException("Native marketplace transfer awaits this game and PoV build's reviewed catalogue.");
        Pov6Compatibility.Require("Marketplace typed items", "items.details", "affixes.catalog");
        RequireTypedProfile(_typedProfile);
    }

    /// <summary>
    /// Rebuilds a row from the live local donor with no affixes and fingerprints it. It returns the
    /// approved row, not the rebuilt one, so callers always read catalogue values; the rebuild only
    /// proves the local game data still matches.
    /// </summary>
    private static JObject TypedLiveRow(string id, ItemDrop.ItemData donor)
    {
        if (!_typedRows.TryGetValue(id, out JObject row))
            throw new InvalidOperationException("This item has no reviewed native donor.");
        string family = TypedFamily(id, donor) ?? throw new InvalidOperationException("The local native item family is unavailable.");
        // Only the legacy-loot-v1 policy feeds its family definition into the rebuild; every other
        // policy passes null here.
        JToken itemDefinition = (string)row["statePolicy"] == "legacy-loot-v1" ? row["semantic"]?["familyDefinition"] : null;
        JObject live = TypedRow(id, donor, family, Array.Empty<LootCatalog.AffixDef>(), itemDefinition, false, null, _typedProfile.GroupedFields,
            null, row["semantic"]?["ascension"] as JObject, (string)row["semantic"]?["donor"]?["donorProjectionPolicy"] == "pov616-resident-dependencies-v1", null);
        // The approved affix list is copied into the rebuilt row so the fingerprint covers the
        // same affix ids. A mismatch can then come only from donor or family-derived fields.
        live["affixIds"] = row["affixIds"].DeepClone();
        live["fingerprint"] = MarketplaceItemsTypedFreshPolicy.Fingerprint(live);
        if ((string)live["fingerprint"] != (string)row["fingerprint"])
            throw new InvalidOperationException("This item's local donor or relevant family definitions differ from the approved catalogue.");
        return row;
    }

    /// <summary>
    /// The order matters: environment guard, envelope fields, live row match, scalar limits, state
    /// policy, then per-affix rolls. Later steps index row fields that the earlier steps have
    /// already matched to this prefab.
    /// </summary>
    private static ItemDrop.ItemData TypedAdmission(MarketplaceItemsItem item)
    {
        TypedPinned();
        // The prefab check depends on the profile: Current616 uses the donor scope policy and
        // other profiles use the codec's id check. The schema, adapter, versions and catalogue id
        // must all equal the pinned values.
        if ((_typedProfile != MarketplaceCatalogueProfiles.Current616
                ? !MarketplaceItemsCodec.Id(item.Prefab, 96)
                : !MarketplaceDonorScopePolicy.Prefab(item.Prefab))
            || item.Schema != 2 || item.Adapter != _typedProfile.Adapter || item.PovVersion != _typedProfile.PovVersion
            || item.NativeVersion != 110 || item.Catalogue != _typedApproved
            || item.State == null || item.Fingerprint == null)
            throw MarketplaceItemsCodec.Bad();
        ItemDrop.ItemData donor = TypedDonor(item.Prefab);
        JObject row = TypedLiveRow(item.Prefab, donor);
        // A fixed rarity only conflicts when the item also carries a rarity; a null item rarity is
        // accepted. Math.Max(1, variants) lets a row with 0 variants still admit variant 0. A row
        // with 3 variants admits only 0 to 2.
        if (item.Fingerprint != (string)row["fingerprint"] || item.State.Family != (string)row["family"] || (string)row["fixedRarity"] is string fixedRarity && item.Rarity != null && item.Rarity != fixedRarity
            || item.Stack < 1 || item.Stack > (int)row["maxStack"] || item.Quality < 1 || item.Quality > 1000
            || item.Variant < 0 || item.Variant >= Math.Max(1, (int)row["variants"])
            || item.WorldLevel < 0 || item.WorldLevel > 255 || !MarketplaceItemsCodec.SaveableDurability(item.DurabilityBits))
            throw new InvalidOperationException("The item is outside this donor's reviewed scalar limits.");
        string policy = (string)row["statePolicy"];
        if (policy == "unsupported")
            throw new InvalidOperationException("This PoV family needs an additional typed transfer policy; its item is preserved.");
        if (item.State.Family is "treasure-map" or "hall-map")
            throw new InvalidOperationException("World-bound maps cannot be transferred by cloning an inventory snapshot.");
        // Every modifier of every affix is added to one accumulator. The first addition it refuses
        // rejects the whole item.
        MarketplaceModSafety.Accumulator modifiers = new();
        foreach (MarketplaceItemsAffix affix in item.Gear?.Affixes ?? Array.Empty<MarketplaceItemsAffix>())
            foreach (MarketplaceItemsModifier modi in affix.Modifiers)
                if (!modifiers.TryAdd(modi.Stat, modi.ValueBits))
                    throw new InvalidOperationException("This item's stored work-count modifiers exceed the marketplace's safe transfer limits.");
        bool bornRelevant = (bool)row["bornRelevant"], bornCorrupted = (bool)row["bornCorrupted"];
        // When the row marks pickup as relevant, the item must be Born. When it does not, a Born
        // item is still accepted if it is unidentified or the row marks it born-corrupted.
        if (bornRelevant && !item.Born || !bornRelevant && item.Born && !item.State.Unidentified && !bornCorrupted)
            throw new InvalidOperationException("The item's pickup markers are not settled for exact transfer.");
        if (item.Potential != null && !MarketplacePov615Policy.CanPreservePotential(_typedProfile == MarketplaceCatalogueProfiles.Current616, item.Potential.Spent, item.Potential.BaseMaximum))
            throw new InvalidOperationException("This item's stored crafting potential is outside the supported transfer limits.");
        if (!MarketplaceItemsCodec.MatchesPortableBaseValues(item.BaseValues, (bool)row["requiresBaseRolls"]))
            throw new InvalidOperationException("This item's stored base damage rolls are incomplete or invalid.");
        // A stored evasion coefficient is only allowed on the Current616 profile, for rows whose
        // semantic evasionWear is true, and when its bits are finite and not the one excluded
        // pattern.
        if (item.BaseValues.EvasionCoefficientBits.HasValue && (_typedProfile != MarketplaceCatalogueProfiles.Current616
                || (bool?)row["semantic"]?["evasionWear"] != true
                || item.BaseValues.EvasionCoefficientBits.Value == 0x80000000u
                || !MarketplaceItemsCodec.Finite(item.BaseValues.EvasionCoefficientBits.Value, true)))
            throw new InvalidOperationException("This item's stored evasion roll is not supported for this item.");
        string implicitPolicy = (string)row["implicitPolicy"];
        if (implicitPolicy == "registered-v2" && _typedProfile != MarketplaceCatalogueProfiles.Current616)
            throw MarketplaceItemsCodec.Bad();
        // With implicit policy "none" the item must have no implicits. The registered policies
        // defer to TypedImplicitAllowed. Any other policy needs exactly one implicit with
        // ImplicitId and a value from 8 to 12 inclusive.
        if (implicitPolicy == "none"
                ? item.Implicits.Length != 0
                : implicitPolicy is "registered-v1" or "registered-v2"
                    ? !TypedImplicitAllowed((JArray)row["semantic"]["implicits"], item.Implicits, item.State.Corruption?.Overwrite == true, implicitPolicy == "registered-v2")
                    : item.Implicits.Length != 1 || item.Implicits[0].Definition != ImplicitId ||
                      item.Implicits[0].Value < 8 || item.Implicits[0].Value > 12)
            throw MarketplaceItemsCodec.Bad();
        // True only when the row has enhancement rules and the item carries enhancements.
        // TypedState then lets those enhancements count as base state.
        bool enhancementsValidated = TypedEnhancements(item, row);
        bool ascensionValidated = false;
        // Ascension is validated only on the Current616 profile. On other profiles it reaches
        // TypedState unvalidated, where the base-state path rejects any ascension.
        if (item.State.Ascension != null && _typedProfile == MarketplaceCatalogueProfiles.Current616)
        {
            if (!AllowsCurrentAscension(item, row, _typedManifest))
                throw new InvalidOperationException("This item's ascension inputs do not match the reviewed current policy.");
            ascensionValidated = true;
        }
        // State is checked before affixes, so legacy items return without any per-affix checks.
        TypedState(item, row, policy, bornCorrupted, enhancementsValidated, ascensionValidated);
        if (policy == "legacy-loot-v1") return donor;
        string rarity = (string)row["fixedRarity"] ?? item.Rarity ?? "common";
        // Non-gear policies must carry no gear block and no potential, and their rarity must be
        // absent or "common".
        if (policy is not "gear-v2" and not "jewel-gear-v1" and not "gear-state-v1" and not "unique-gear-v1")
        {
            if (item.Gear != null || item.Potential != null || item.Rarity != null && item.Rarity != "common") throw MarketplaceItemsCodec.Bad();
            return donor;
        }
        if (policy == "unique-gear-v1")
        {
            // Unique gear gets a definition-equality check on every used affix. Tier, roll and
            // capacity rules are left to AllowsUniqueGear.
            GuardTypedUsedDefinitions(item);
            if (row["semantic"]?["familyDefinition"]?["rules"] is not JObject uniqueRules
                || !MarketplaceItemsSpecialPolicy.AllowsUniqueGear(item, uniqueRules, _typedDefinitions, true, enhancementsValidated, _typedProfile == MarketplaceCatalogueProfiles.Current616 && TypedShapes616Allowed(item), ascensionValidated))
                throw new InvalidOperationException("The unique item does not match its reviewed typed definition.");
            return donor;
        }
        if (rarity is "unique" or "legendary")
            throw new InvalidOperationException("Unique and legendary generation rules require their own typed reviewed policy.");
        // groups holds one key per affix group; an affix without a group uses its own id, so the
        // same ungrouped affix cannot appear twice.
        int prefixes = 0, suffixes = 0; HashSet<string> groups = new(StringComparer.Ordinal);
        foreach (MarketplaceItemsAffix affix in item.Gear?.Affixes ?? Array.Empty<MarketplaceItemsAffix>())
        {
            // An affix must be approved globally in _typedDefinitions and also listed in this
            // row's affixIds.
            if (!_typedDefinitions.TryGetValue(affix.Definition, out JObject definitionToken) || row["affixIds"] is not JArray approved ||
                !approved.Any(v => (string)v == affix.Definition))
                throw new InvalidOperationException("This affix is not reviewed for the selected item family.");
            LootCatalog.AffixDef def = LootCatalog.Find(affix.Definition);
            bool enchant = false;
            // TryAffixRole sets enchant before the later terms read it, because || evaluates left
            // to right. Enchant affixes skip the item-level roll-on check.
            if (def is null || !MarketplacePov615Policy.TryAffixRole(_typedProfile == MarketplaceCatalogueProfiles.Current616, def.Generation, def.Enchant,
                    item.State.Enchant?.Definition == def.Id, out enchant) ||
                    TypedDefinition(def).ToString(Formatting.None) != definitionToken.ToString(Formatting.None) ||
                def.Rev != affix.Revision || (int)def.Place != affix.Place || (int)def.Target != affix.Target ||
                !groups.Add(string.IsNullOrEmpty(def.Group) ? def.Id : def.Group) || (!enchant && !AffixCatalog.CanRollOn(def.Id, donor, item.Gear.ItemLevel)))
                throw new InvalidOperationException("An item's relevant native affix definition differs from its approved row.");
            // SingleOrDefault throws if two tiers share the id, and returns null when none
            // matches; the null case is rejected on the next line.
            LootCatalog.TierDef tier = def.Tiers.SingleOrDefault(t => t.Id == affix.Tier);
            // Enchant affixes skip the tier preservation and item-level range checks, but the
            // modifier count must still equal the template count.
            if (tier is null || (!enchant && (!MarketplacePov615Policy.CanPreserveTier(tier.Id, tier.Special, TierNames.Reserved(tier.Id), def.Weight, tier.Weight) ||
                    item.Gear.ItemLevel < tier.MinLevel || item.Gear.ItemLevel > tier.MaxLevel)) ||
                affix.Modifiers.Length != def.Mods.Count)
                throw MarketplaceItemsCodec.Bad();
            for (int j = 0; j < def.Mods.Count; j++)
            {
                MarketplaceItemsModifier actual = affix.Modifiers[j];
                LootCatalog.ModTemplate template = def.Mods[j];
                if (template.HasShape && (definitionToken["mods"]?[j] is not JObject shape || !TypedShape616Allowed(shape)))
                    throw new InvalidOperationException("This conditional affix has an unsupported shape or resource-amplification path.");
                // Stat, form and subject list must match the template exactly. The roll itself is
                // not checked for enchants, or for non-sealed affixes on an item whose corruption
                // implicit is "affixes".
                if (actual.Stat == (int)template.Stat && actual.Form == (int)template.Form && actual.Subjects.SequenceEqual((template.Overs ?? Array.Empty<Subject>()).Select(v => (int)v)) &&
                    (enchant || item.State.Corruption?.Implicit == "affixes" && item.State.SealedAffix != affix.Definition ||
                    TypedRollAllowed(tier, template.Scale, !def.Scaled || def.Target == LootCatalog.Target.Expedition
                        ? 1f
                        : MarketplaceItemsCodec.Float((uint)row["slotMultiplierBits"]), actual)))
                    continue;
                throw new InvalidOperationException("An affix does not preserve a reviewed native roll.");
            }
            // Place 0 counts as a prefix; every other place counts as a suffix.
            if (affix.Place == 0) prefixes++; else suffixes++;
        }
        JObject capacities = (JObject)_typedManifest["capacities"];
        // Common items must have no affixes. Other rarities need a gear block, at least one affix,
        // and counts within the manifest limits keyed by rarity plus "Prefix" or "Suffix".
        if (rarity == "common" ? prefixes + suffixes != 0 : item.Gear == null || prefixes + suffixes == 0 ||
            prefixes > (int)capacities[rarity + "Prefix"] || suffixes > (int)capacities[rarity + "Suffix"])
            throw MarketplaceItemsCodec.Bad();
        return donor;
    }

    /// <summary>
    /// Walks the tier's grid values Min + Step*i for i = 0 to Steps(tier) and accepts the first one
    /// whose float bits equal the stored rolled bits, and whose value times scale equals the stored
    /// value bits. The comparison is bitwise, not approximate.
    /// </summary>
    private static bool TypedRollAllowed(LootCatalog.TierDef tier, float scale, float multiplier, MarketplaceItemsModifier actual)
    {
        for (int steps = Steps(tier), i = 0; i <= steps; i++)
        {
            float value = tier.Min + tier.Step * i;
            if (multiplier != 1f)
            {
                // Scaled values are rounded to a multiple of the step, or of 1 when the step is
                // not positive. Mathf.Round sends halfway cases to the even multiple, e.g. exact
                // 2.5 with step 1 gives 2.
                float exact = value * multiplier, magnitude = tier.Step > 0f ? tier.Step : 1f;
                value = Mathf.Round(exact / magnitude) * magnitude;
                // A nonzero result that rounds below one step is pushed out to one step with the
                // same sign. Min 1, Step 1, multiplier 0.4: exact 0.4 rounds to 0 and becomes 1.
                if (Mathf.Abs(value) < magnitude && Mathf.Abs(exact) > 0f) value = Mathf.Sign(exact) * magnitude;
            }
            if (MarketplaceItemsCodec.Bits(value) == actual.RolledBits && MarketplaceItemsCodec.Bits(value * scale) == actual.ValueBits)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Only confirms that each used affix's live serialized definition still equals its approved
    /// one. Roles, tiers and rolls are not checked here.
    /// </summary>
    private static void GuardTypedUsedDefinitions(MarketplaceItemsItem item)
    {
        foreach (MarketplaceItemsAffix affix in item.Gear?.Affixes ?? Array.Empty<MarketplaceItemsAffix>())
        {
            LootCatalog.AffixDef definition = LootCatalog.Find(affix.Definition);
            if (definition is null || !_typedDefinitions.TryGetValue(affix.Definition, out JObject approved)
                || TypedDefinition(definition).ToString(Formatting.None) != approved.ToString(Formatting.None))
                throw new InvalidOperationException("A used native affix differs from its reviewed definition.");
        }
    }

    /// <summary>
    /// Dispatches on the row's state policy. The legacy, unique and gear-state policies delegate to
    /// rule objects from the row; the remaining policies share a base-state check and then apply
    /// their own family rules.
    /// </summary>
    private static void TypedState(MarketplaceItemsItem item, JObject row, string policy, bool bornCorrupted, bool enhancementsValidated = false, bool ascensionValidated = false)
    {
        MarketplaceItemsState s = item.State;
        if (policy == "legacy-loot-v1")
        {
            if (row["semantic"]?["familyDefinition"]?["rules"] is not JObject legacyRules)
                throw new InvalidOperationException("This legacy item has no reviewed typed rules.");
            GuardTypedLegacyBindings(item, legacyRules, enhancementsValidated, ascensionValidated);
            return;
        }
        if (policy == "unique-gear-v1")
        {
            if (row["semantic"]?["familyDefinition"]?["stateRules"] is not JObject uniqueState
                || row["semantic"]?["tags"] is not JArray uniqueTags
                || !MarketplaceItemsGearStatePolicy.Allows(item, uniqueState, uniqueTags.Select(v => (string)v), _typedRows, out string[] uniqueUsed, "gear",
                    enhancementsValidated, ascensionValidated))
                throw new InvalidOperationException("The unique item's common state requires the matching reviewed gear policy.");
            // Every prefab the gear policy reports as used must itself pass TypedLiveRow. An
            // unknown or drifted prefab throws.
            foreach (string used in uniqueUsed) TypedLiveRow(used, TypedDonor(used));
            foreach (string influence in s.Influences ?? Array.Empty<string>())
                if (PassiveTree.Influences.Find(influence) is null)
                    throw new InvalidOperationException("A used local influence definition is unavailable.");
            return;
        }
        if (policy is "gear-state-v1" or "jewel-gear-v1")
        {
            // The gear-state policies reject any defence profile. The jewel policy is checked with
            // kind "jewel" and the others with "gear".
            if (s.DefenceProfile != null
                || row["semantic"]?["familyDefinition"]?["rules"] is not JObject gearRules
                || row["semantic"]?["tags"] is not JArray tags
                || !MarketplaceItemsGearStatePolicy.Allows(item, gearRules, tags.Select(v => (string)v), _typedRows, out string[] usedGear, policy == "jewel-gear-v1" ? "jewel" : "gear",
                    enhancementsValidated, ascensionValidated))
                throw new InvalidOperationException("This gear state does not match its reviewed typed policy.");
            foreach (string used in usedGear) TypedLiveRow(used, TypedDonor(used));
            foreach (string influence in s.Influences ?? Array.Empty<string>())
                if (PassiveTree.Influences.Find(influence) is null)
                    throw new InvalidOperationException("A used local influence definition is unavailable.");
            return;
        }
        // Base state means no extended metadata at all. Enhancements are the one exception,
        // allowed only when TypedEnhancements validated them.
        bool baseState = (s.Enhancements == null || enhancementsValidated) && s.CraftMarks == null && s.Sockets == null && s.Influences == null && s.SealedAffix == null &&
            s.Ascension == null && s.Enchant == null && s.DefenceProfile == null && !s.UniqueRevision.HasValue && !s.UniqueLevel.HasValue &&
            !s.JewelBalance.HasValue && s.LegacyAffixes == null;
        // Corruption is either absent or the born-corrupted shape: marked, with no implicit and no
        // overwrite.
        bool corruptedShape = s.Corruption == null || bornCorrupted && s.Corruption.Marked && s.Corruption.Implicit == null && !s.Corruption.Overwrite;
        // A sigil version is only allowed on the sigil family. Sigil prefabs in
        // LegacyCompensatingSigils must have exactly version 2.
        if (!baseState || !corruptedShape || s.SigilVersion.HasValue && s.Family != "sigil" || s.Family == "sigil" && LegacyCompensatingSigils.Contains(item.Prefab, StringComparer.Ordinal) && s.SigilVersion != 2)
            throw new InvalidOperationException("This native metadata combination needs an additional reviewed typed policy.");
        if (policy == "gear-v2")
        {
            if (s.Family != "gear" || s.Gem != null || s.Scroll != null || s.SigilVersion.HasValue || s.Corruption != null)
                throw MarketplaceItemsCodec.Bad();
        }
        else if (policy == "gem-v1")
        {
            if (s.Family != "gem" || s.Gem == null || s.Scroll != null || s.Unidentified || s.Corruption != null || s.SigilVersion.HasValue
                || item.Stack != 1 || item.Quality > 5)
                throw MarketplaceItemsCodec.Bad();
        }
        else if (policy == "scroll-v1")
        {
            if (s.Family != "scroll" || s.Scroll == null || s.Gem != null || s.Unidentified || s.Corruption != null || s.SigilVersion.HasValue)
                throw MarketplaceItemsCodec.Bad();
            MarketplaceItemsScrollState scroll = s.Scroll;
            if (scroll.BoundCharacter.HasValue)
                throw new InvalidOperationException("Character-bound scrolls cannot be listed or transferred.");
            // A scroll must match one of three prefab, kind and id combinations. The T0 form
            // requires an approved enchant definition that has a tier with id "T0".
            if (!(item.Prefab == "PT_EnchantScroll" && scroll.Kind == "theme" && EnchantThemes.Contains(scroll.Id, StringComparer.Ordinal))
                && !(item.Prefab == "PT_EnchantScrollBoss" && scroll.Kind == "boss" && EnchantBosses.Contains(scroll.Id, StringComparer.Ordinal))
                && !(item.Prefab == "PT_EnchantScrollExalted" && scroll.Kind == "t0" && _typedDefinitions.TryGetValue(scroll.Id, out JObject t0Def)
                    && (bool)t0Def["enchant"] && (t0Def["tiers"] as JArray)?.Any(t => (string)t["id"] == "T0") == true))
                throw MarketplaceItemsCodec.Bad();
        }
        else if (policy == "plain-v2")
        {
            if (s.Gem != null || s.Scroll != null || s.Unidentified) throw MarketplaceItemsCodec.Bad();
        }
        else throw MarketplaceItemsCodec.Bad();
    }

    /// <summary>
    /// Returns false when there is nothing to validate. It throws when enhancements exist but the
    /// row has no rules for them; otherwise it lets MarketplaceItemsEnhancementPolicy decide.
    /// </summary>
    private static bool TypedEnhancements(MarketplaceItemsItem item, JObject row)
    {
        MarketplaceItemsEnhancements e = item.State.Enhancements;
        if (row["semantic"]?["enhancementRules"] is not JObject rules)
        {
            if (e == null) return false;
            throw new InvalidOperationException("This item's persistent enhancements need a reviewed typed policy.");
        }
        Dictionary<string, int> lookPrefabs = new(StringComparer.Ordinal);
        // A visible look prefab is offered to the policy only if it is a gear row without the
        // unsupported policy. It must first pass TypedLiveRow, and its variant count is passed
        // along.
        if (e?.Look is { Hidden: false, Prefab: { } lookPrefab }
            && _typedRows.TryGetValue(lookPrefab, out JObject lookRow)
            && (string)lookRow["family"] == "gear" && (string)lookRow["statePolicy"] != "unsupported")
        {
            TypedLiveRow(lookPrefab, TypedDonor(lookPrefab));
            lookPrefabs.Add(lookPrefab, (int)lookRow["variants"]);
        }
        if (!MarketplaceItemsEnhancementPolicy.Allows(item, rules, lookPrefabs))
            throw new InvalidOperationException("The item's known persistent enhancements do not match its reviewed donor meaning.");
        // With rules present and no enhancements, Allows still runs, but the result is false so
        // TypedState applies its usual null requirement.
        return e != null;
    }
}
