/*
 * Decides whether an inventory item may be rerolled and, if it may, builds a separate replacement
 * item with freshly generated properties for the caller to apply. CanRecreate first refuses items
 * while any loot-roller craft setting is active. It also refuses stackable, quest,
 * prefab-template, currency, rune, unidentified, equipped, sealed, enchanted and unsafely
 * corrupted items. It then checks by rarity: uniques need a ready native format and at least one
 * variable line, while magic and rare items need a valid gear envelope with affixes. TryCreate
 * repeats that check, rolls a clone, validates the result and returns the clone with only its roll
 * key replaced.
 */
using System;
using System.Collections.Generic;
using Jotunn.Extensions;
using PassiveTree;
using PassiveTree.Loot;
using UnityEngine;
namespace Beyond.Plugin.Integration {
    // Builds, but never applies, a replacement item with freshly rolled
    // properties and the original's item level, rarity and identity. Sealed,
    // enchanted, equipped or unsafely corrupted items are refused with a reason.
    internal static class RecreationItemFactory {
        /// <summary>
        /// Found by reflection and null if UniqueItems has no non-public static RefPool(string); in
        /// that case Variable skips the reference-pool test.
        /// </summary>
        static readonly System.Reflection.MethodInfo ReferencePool = typeof(UniqueItems).GetMethod(
            "RefPool", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static, null,
            new[] { typeof(string) }, null);
        internal static bool CanRecreate(ItemDrop.ItemData target, out string reason) {
            // Default reason for the silent refusals below; each accepting path clears it to an
            // empty string.
            reason = "Select an identified item with native rollable properties.";
            try {
                if (LootSystem.Disabled) { reason = "The native loot system is disabled."; return false; }
                // Any of these static roller settings away from its neutral value is treated as a
                // craft in progress.
                if (LootRoller.RareBias != 0f || LootRoller.MaxRoll != 0f || LootRoller.WeightMult != null || LootRoller.BestTierMult != 1f || LootRoller.Lucky) {
                    reason = "Finish the current craft before recreating an item."; return false; }
                // The prefab's own ItemDrop is fetched so that the shared template item held by
                // the prefab can be refused below.
                var prefab = target?.m_dropPrefab == null ? null : target.m_dropPrefab.GetComponent<ItemDrop>();
                // Only a single, non-stackable, non-quest item owned separately from its prefab
                // qualifies; these refusals keep the default reason.
                if (target?.m_dropPrefab == null || target.m_shared == null || target.m_customData == null ||
                    target.m_stack != 1 || target.m_shared.m_maxStackSize != 1 || target.m_shared.m_questItem ||
                    target == prefab?.m_itemData || Runes.IsCurrency(target) || RecreationRune.Is(target) || Identify.Unidentified(target)) return false;
                if (target.m_equipped) { reason = "Unequip the item before recreating it."; return false; }
                if (target.m_customData.ContainsKey("pt.sealed")) { reason = "A sealed property cannot be recreated."; return false; }
                if (target.m_customData.ContainsKey("pt.enchant")) { reason = "Remove the enchantment before recreating this item."; return false; }
                // A corrupted item passes only when it was born corrupted and carries no
                // pt.corrupt.imp key.
                if (ItemCorruption.Is(target) && (!ItemCorruption.BornCorrupted(target) || target.m_customData.ContainsKey("pt.corrupt.imp"))) {
                    reason = "This corrupted item cannot be recreated safely."; return false; }
                var rarity = Rarity.Of(target);
                if (rarity == ItemRarity.Unique) {
                    if (!NativeUniqueRewards.ReadyForGeneric(target.m_dropPrefab.name) || !NativeUniqueRewards.Initialized(target)) {
                        reason = "This unique's native format is unavailable or outdated."; return false; }
                    if (!HeartFormat(target)) { reason = "This Heart has unsupported theme data; its original roll was kept."; return false; }
                    GearEnvelope unusedEnvelope;
                    // A unique's envelope is validated only when one exists; a bad envelope keeps
                    // the default reason.
                    if (GearEnvelope.Has(target) && !ValidEnvelope(target, out unusedEnvelope)) return false;
                    if (!UniqueHasOutcome(target)) { reason = "This unique has no variable properties to recreate."; return false; }
                    reason = ""; return true;
                }
                // Magic and rare items must be allowed a rarity, must not be special jewels, and
                // need a valid envelope with at least one affix; other rarities fall through to
                // false.
                if ((rarity == ItemRarity.Magic || rarity == ItemRarity.Rare) && Rarity.CanHave(target) && !Jewels.IsSpecial(target)) {
                    GearEnvelope request;
                    if (!ValidEnvelope(target, out request) || request.Affixes.Count == 0) return false;
                    reason = "";
                    return true;
                }
            } catch (Exception) { reason = "This item's native format cannot be recreated safely."; }
            return false;
        }
        /// <summary>
        /// Calls CanRecreate first, so a refusal returns that method's reason unchanged.
        /// </summary>
        internal static bool TryCreate(ItemDrop.ItemData target, out ItemDrop.ItemData replacement, out string reason) {
            replacement = null;
            if (!CanRecreate(target, out reason)) return false;
            try {
                // Checked again right before rolling, since the craft settings are static and may
                // have changed since the selection check.
                if (LootRoller.RareBias != 0f || LootRoller.MaxRoll != 0f || LootRoller.WeightMult != null || LootRoller.BestTierMult != 1f || LootRoller.Lucky) {
                    reason = "Finish the current craft before recreating an item."; return false; }
                var clone = target.Clone();
                // Detach the dictionary before removing the key so the source item is not mutated.
                clone.m_customData = new Dictionary<string, string>(target.m_customData, StringComparer.Ordinal);
                // Items with a gear envelope keep their roll under pt.gear and others under
                // pt.loot; that key is removed from the clone so the generator writes a fresh one.
                bool unique = GearEnvelope.Has(target);
                string key = unique ? "pt.gear" : "pt.loot";
                clone.m_customData.Remove(key);
                bool unusedUnique = Rarity.Of(target) == ItemRarity.Unique;
                string summary;
                // Uniques are rolled by EnsureRolled, and other rarities by Generate using the
                // original envelope's item level and origin, zero bias and a Random seeded from a
                // new Guid's hash.
                bool generated = unusedUnique ? LootAffixes.EnsureRolled(clone, false) :
                    LootRoller.Generate(clone, GearEnvelope.Of(target).ItemLevel, Rarity.Of(target), 0f,
                        new System.Random(Guid.NewGuid().GetHashCode()), GearEnvelope.Of(target).Origin, out summary);
                // The roll counts only if generation succeeded, the rarity is unchanged and the
                // roll key now holds a non-empty value.
                if (!generated || Rarity.Of(clone) != Rarity.Of(target) || !clone.m_customData.TryGetValue(key, out var value) || string.IsNullOrEmpty(value)) {
                    reason = "The native item generator could not create a valid replacement."; return false; }
                if (unusedUnique && (!NativeUniqueRewards.Initialized(clone) || !HeartFormat(clone))) { reason = "The newly generated unique did not pass native validation."; return false; }
                // For uniques, every other custom data entry on the clone must equal the target's;
                // any difference means the generator changed more than the roll, and the item is
                // refused.
                if (unusedUnique) {
                    foreach (var row in clone.m_customData) {
                        if (row.Key == key) continue;
                        string original;
                        if (!target.m_customData.TryGetValue(row.Key, out original) || original != row.Value) {
                            reason = "This unique needs its native item-format update before recreation."; return false; }
                    }
                }
                // The new envelope is validated, then merged: the original is round-tripped
                // through Encode and Decode so its item level and other fields stay, and only the
                // Guid and affixes come from the new roll.
                if (unique) {
                    GearEnvelope traits;
                    if (!ValidEnvelope(clone, out traits)) { reason = "The newly generated properties could not be validated."; return false; }
                    // Keep the original envelope; take only the new GUID and affixes.
                    var applied = GearEnvelope.Decode(GearEnvelope.Of(target).Encode());
                    applied.Guid = traits.Guid;
                    applied.Affixes.Clear();
                    applied.Affixes.AddRange(traits.Affixes);
                    value = applied.Encode();
                }
                // Starts again from a copy of the target's data and overwrites only the roll key,
                // so any other entries the generator left on the clone are dropped.
                clone.m_customData = new Dictionary<string, string>(target.m_customData, StringComparer.Ordinal) { [key] = value };
                // Cached affix data on the clone is invalidated so it is read from the new roll.
                ItemAffixes.Invalidate(clone);
                replacement = clone;
                reason = "";
                return true;
            } catch (Exception) {
                reason = "Recreation failed safely; the item and rune were preserved.";
                return false;
            }
        }
        /// <summary>
        /// Bounds: item level 0 to 100000, at most 16 affixes, and a stored pt.gear string of at
        /// most 65536 characters that must match a fresh encoding exactly.
        /// </summary>
        static bool ValidEnvelope(ItemDrop.ItemData item, out GearEnvelope envelope) {
            envelope = GearEnvelope.Of(item);
            string encoded;
            if (envelope == null || envelope.ItemLevel < 0 || envelope.ItemLevel > 100000 || envelope.Affixes.Count > 16 ||
                !item.m_customData.TryGetValue("pt.gear", out encoded) || encoded.Length > 65536 ||
                !string.Equals(envelope.Encode(), encoded, StringComparison.Ordinal)) return false;
            // Every affix needs a definition, must not be stale, must have 1 to 8 mods, and each
            // mod must be known with finite value and roll.
            foreach (var affix in envelope.Affixes) {
                if (affix == null || affix.Definition == null || LootRoller.Stale(affix) || affix.Mods.Count == 0 || affix.Mods.Count > 8) return false;
                foreach (var mod in affix.Mods) if (!mod.Known || !float.IsFinite(mod.Value) || !float.IsFinite(mod.Rolled)) return false;
            }
            return true;
        }
        /// <summary>
        /// Sources are tried in order: custom rows are variable when their catalog tier range has
        /// Max above Min, native lines go through Variable, and anything else depends on whether
        /// its prefab's custom format is ready.
        /// </summary>
        static bool UniqueHasOutcome(ItemDrop.ItemData item) {
            var custom = UniqueGear.Of(item);
            if (custom != null) {
                foreach (var row in custom.Rows) {
                    var range = LootCatalog.Find(row.Affix)?.Tier(custom.TierId);
                    if (range != null && range.Max > range.Min) return true;
                }
                return false;
            }
            var native = UniqueItems.FindFor(item);
            if (native != null) { foreach (var line in native.Lines) if (Variable(line, 0)) return true; return false; }
            return NativeCustomUniqueFormat.Ready(item.m_dropPrefab.name);
        }
        /// <summary>
        /// Recursion through OneOf children stops past depth 8 and returns false there.
        /// </summary>
        static bool Variable(UniqueItems.Line line, int depth) {
            if (depth > 8 || line == null) return false;
            // A reference pool counts as variable only with 2 to 4096 entries.
            if (!string.IsNullOrEmpty(line.Ref) && ReferencePool?.ReturnType == typeof(List<string>)) {
                var pool = ReferencePool.Invoke(null, new object[] { line.Ref }) as List<string>;
                if (pool != null && pool.Count > 1 && pool.Count <= 4096) return true;
            }
            // Several OneOf or Pool choices, or a range wider than a single point, make the line
            // variable; for example Min 3 and Max 5 returns true.
            if (line.OneOf.Count > 1 || line.Pool.Count > 1 ||
                line.HasRange && line.Max > line.Min) return true;
            foreach (var choice in line.Pool) if (choice.Max > choice.Min) return true;
            foreach (var child in line.OneOf) if (Variable(child, depth + 1)) return true;
            // A line with its own fixed range stops here; only range-less lines fall back to the
            // tiers of their affix definition.
            if (line.HasRange) return false;
            var def = LootAffixes.Find(line.Affix);
            foreach (var tier in (def?.Tiers ?? System.Linq.Enumerable.Empty<LootAffixes.Tier>())) if (tier.Max > tier.Min) return true;
            return false;
        }
        // The Heart must hold exactly three theme properties drawn from the known themes.
        static bool HeartFormat(ItemDrop.ItemData item) {
            // Only the Heart prefab is checked; every other item passes.
            if (item.m_dropPrefab.name != "PT_Jewel_HeartOfFallenRunes") return true;
            var stored = LootAffixes.Of(item);
            if (stored.Count != 3) return false;
            var themes = FallenRunes.Themes();
            // Fewer than two known themes is treated as unusable theme data.
            if (themes.Count < 2) return false;
            // Each stored mod must be the jewel-theme property with value 0 and a reference naming
            // a known theme.
            foreach (var mod in stored) if (mod.Id != LootAffixes.JewelTheme.Id || mod.Value != 0f || !themes.Contains(mod.Ref)) return false;
            return true;
        }
    }
}
