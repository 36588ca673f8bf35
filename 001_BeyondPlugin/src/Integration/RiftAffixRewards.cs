/*
 * Upgrades the affix tiers of freshly dropped Magic or Rare gear in place by rewriting the item's
 * "pt.gear" envelope. Three entry points apply their own gates and pass Promote a rank, atlas
 * effects, an optional lens and a tablet tier boost. Promote redraws each affix among its current
 * tier and lower-numbered eligible tiers, rematerializes the pick, and keeps it only if the stat
 * values are no worse. The new envelope is written to a clone and read back before the live item
 * changes, and a weak table marks items that finished so they are not processed again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Beyond.Core;
using PassiveTree;
using PassiveTree.Loot;
using UnityEngine;

namespace Beyond.Plugin.Integration;

internal static class RiftAffixRewards
{
    /// <summary>
    /// Keyed weakly on the item instance, so a marker goes away with the item; presence means an
    /// earlier call finished, changed or not, while failed attempts are never added.
    /// </summary>
    private static readonly ConditionalWeakTable<ItemDrop.ItemData, Prepared> Applied = new();
    /// <summary>
    /// Realtime-since-startup value before which failure warnings are suppressed; see the catch
    /// block.
    /// </summary>
    private static float _nextWarning;
    private sealed class Prepared {}

    /// <summary>
    /// Rift drops qualify only from uncheated profiles with a valid positive tier and a named or
    /// elite actor; the aggregated black-core tablet stat becomes the boost for the two lowest
    /// eligible tiers.
    /// </summary>
    internal static void Apply(ItemDrop.ItemData item, System.Random rng, RiftLootBridge.Profile profile, bool bestFirst = false)
    {
        if (profile.Cheated || profile.Tier <= 0 || !RiftTierProfile.IsValidTier(profile.Tier) ||
            (!profile.Actor.Named && !profile.Actor.Elite))
            return;
        Promote(item, rng, profile.Tier, profile.Effects, bestFirst, null,
            EmpoweredTabletRules.Aggregate(profile.Plan.Request.Empowered, EmpoweredTabletStat.BlackCoreTier));
    }

    /// <summary>
    /// Tablet chests skip the actor gate and use the request rank as the rank.
    /// </summary>
    internal static void ApplyTabletChest(ItemDrop.ItemData item, System.Random rng, RiftPlan plan)
        => Promote(item, rng, plan.Request.Rank, plan.Request.Atlas.Effects, false, null,
            EmpoweredTabletRules.Aggregate(plan.Request.Empowered, EmpoweredTabletStat.BlackCoreTier));

    /// <summary>
    /// Prophecy rewards pass the lens, so every tier weight is also scaled by the lens multiplier,
    /// with no tablet boost.
    /// </summary>
    internal static void ApplyProphecy(ItemDrop.ItemData item, System.Random rng, int rank, string lens, AtlasEffects effects)
    {
        if (!ProphecyRiftQualityRules.Enabled(rank, lens, false)) return;
        Promote(item, rng, rank, effects, false, lens);
    }

    private static void Promote(ItemDrop.ItemData item, System.Random rng, int rank, AtlasEffects effects,
        bool bestFirst, string lens, int tabletTierWeight = 0)
    {
        // Rejects missing data, stacks, cheated items, already marked items and the prefab's own
        // template ItemData, so shared template data is never rewritten.
        if (item?.m_dropPrefab == null || item.m_shared == null || item.m_stack != 1 || item.m_cheated ||
            Applied.TryGetValue(item, out _) ||
            ReferenceEquals(item, item.m_dropPrefab.GetComponent<ItemDrop>()?.m_itemData)) return;
        string original = null;
        bool mutated = false;
        try
        {
            ItemRarity original_rarity = Rarity.Of(item);
            // Only Magic or Rare items whose capped rarity equals their rarity, that are not
            // jewels and carry "pt.gear"; original keeps that text for rollback.
            if (original_rarity is not (ItemRarity.Magic or ItemRarity.Rare) || !Rarity.CanHave(item) ||
                Rarity.Capped(item, original_rarity) != original_rarity || Jewels.Is(item) ||
                !(item.m_customData?.TryGetValue("pt.gear", out original) ?? false)) return;
            if (original.Length > 65536) throw new InvalidOperationException("Oversized equipment envelope.");
            GearEnvelope envelope = GearEnvelope.Decode(original);
            // The decoded envelope must re-encode to exactly the stored text, or writing it back
            // could change data the decoder does not round-trip.
            if (envelope == null || envelope.Encode() != original || envelope.ItemLevel < 0 ||
                envelope.ItemLevel > 100000 || envelope.Affixes.Count is < 1 or > 6)
                throw new InvalidOperationException("Unsupported native equipment envelope.");
            ItemTags tags = ItemTags.Of(item);
            int selectionLevel = RiftAffixTierRules.SelectionLevel(rank, envelope.ItemLevel);
            bool changed = false;
            for (int index = 0; index < envelope.Affixes.Count; index++)
            {
                GearEnvelope.Affix affix = envelope.Affixes[index];
                if (affix == null || LootRoller.Stale(affix))
                    throw new InvalidOperationException("Unresolved native affix.");
                LootCatalog.AffixDef definition = LootCatalog.Find(affix.Def);
                int current = TierNames.Number(affix.Tier);
                // Affixes with a tier number outside 1..8 or below the rank's top tier, or with a
                // non-generating, unweighted or unfitting definition, are left as they are.
                if (current is < 1 or > 8 || current < RiftAffixTierRules.TopTier(rank) || definition == null ||
                    !definition.Generation || !Single.IsFinite(definition.Weight) || definition.Weight <= 0 ||
                    !definition.Fits(tags, envelope.ItemLevel) || !definition.UsableOn(tags)) continue;
                if (definition.Tiers.Count > 128)
                    throw new InvalidOperationException("Unbounded native tier list.");
                // Tiers numbered below 4 stay eligible even at zero catalog weight; from 4 upward
                // they need a positive weight.
                var eligible = new List<LootCatalog.TierDef>();
                double anchor = 0;
                foreach (LootCatalog.TierDef tier in definition.Tiers)
                    if (Valid(tier) && RiftAffixTierRules.Allows(rank, TierNames.Number(tier.Id), tier.Special,
                        tier.MinLevel, tier.MaxLevel, selectionLevel) && (TierNames.Number(tier.Id) < 4 || tier.Weight > 0))
                        eligible.Add(tier);
                // After sorting by tier number, the weight of the first eligible tier numbered 4
                // or more becomes the anchor for the weight rule; affixes without such a tier are
                // skipped.
                eligible.Sort((a, b) => TierNames.Number(a.Id).CompareTo(TierNames.Number(b.Id)));
                foreach (LootCatalog.TierDef tier in eligible)
                    if (TierNames.Number(tier.Id) >= 4)
                    {
                        anchor = tier.Weight;
                        break;
                    }
                if (anchor <= 0 || eligible.Count == 0) continue;
                LootCatalog.TierDef exact = definition.Tier(affix.Tier);
                // The current tier must exist, be valid and not special, since it is always the
                // first choice and the fallback pick.
                if (exact == null || !Valid(exact) || exact.Special) continue;
                var choices = new List<LootCatalog.TierDef>();
                var weights = new List<double>();
                double total = 0;
                void Consider(LootCatalog.TierDef tier)
                {
                    int index = eligible.IndexOf(tier);
                    // The two lowest-numbered eligible tiers count as the corrupted base; that
                    // flag goes to the weight rule and the lens multiplier and enables the tablet
                    // boost.
                    bool corruptedBase = index is >= 0 and < 2;
                    double weight = RiftAffixTierRules.Weight(rank, TierNames.Number(tier.Id),
                        tier.Weight, anchor, effects[AtlasStat.HighTierWeight], corruptedBase);
                    // A boost of 2500 scales the weight by 1.25, and 0 leaves it unchanged.
                    if (corruptedBase) weight *= 1d + tabletTierWeight / 10000d;
                    if (lens != null) weight *= ProphecyRiftQualityRules.TierMultiplier(lens, corruptedBase);
                    // Non-positive weights drop the tier from the draw, while a non-finite running
                    // total aborts the whole promotion.
                    if (weight <= 0) return;
                    total += weight;
                    if (!Double.IsFinite(total)) throw new InvalidOperationException("Invalid tier weight total.");
                    choices.Add(tier);
                    weights.Add(weight);
                }
                // Only the current tier and eligible tiers with a lower number compete, so the
                // pick never moves to a higher number.
                Consider(exact);
                foreach (LootCatalog.TierDef tier in eligible)
                    if (TierNames.Number(tier.Id) < current) Consider(tier);
                if (choices.Count == 0 || total <= 0) continue;
                LootCatalog.TierDef selected = exact;
                // With bestFirst, the first affix deterministically takes the lowest-numbered
                // choice, and every other affix uses the weighted draw.
                if (bestFirst && index == 0)
                {
                    foreach (LootCatalog.TierDef candidate in choices)
                        if (TierNames.Number(candidate.Id) < TierNames.Number(selected.Id)) selected = candidate;
                }
                else
                {
                    // Walks cumulative weights: with weights 6, 3, 1 and a draw of 7.5,
                    // subtracting 6 leaves 1.5 and subtracting 3 goes negative, so the second
                    // choice wins; if rounding never goes negative, the current tier stays.
                    double draw = rng.NextDouble() * total;
                    for (int i = 0; i < choices.Count; i++)
                        if ((draw -= weights[i]) < 0)
                        {
                            selected = choices[i];
                            break;
                        }
                }
                if (selected.Id == affix.Tier) continue;
                // The item level rises to the chosen tier's minimum when that is higher, and the
                // definition must still fit at that level.
                int requiredLevel = Math.Max(envelope.ItemLevel, selected.MinLevel);
                if (!definition.Fits(tags, requiredLevel)) continue;
                GearEnvelope.Affix promoted = LootRoller.Rematerialize(definition, selected, tags, rng);
                if (promoted == null || promoted.Mods.Count is < 1 or > 8 || LootRoller.Stale(promoted) ||
                    promoted.Mods.Exists(mod => !mod.Known || !Single.IsFinite(mod.Value) ||
                        !Single.IsFinite(mod.Rolled)))
                    throw new InvalidOperationException("Invalid native high-tier materialization.");
                // A promotion that changes the affix's shape or lowers its values is discarded,
                // and the old affix is kept.
                if (!NoWorse(affix, promoted)) continue;
                envelope.Affixes[index] = promoted;
                // Later affixes see this raised level in their Fits checks, while selectionLevel
                // stays based on the original level.
                envelope.ItemLevel = requiredLevel;
                changed = true;
            }
            // Unchanged items are still marked so they are not evaluated again.
            if (!changed) { Applied.Add(item, new Prepared()); return; }
            // Raising the level for one affix can make an earlier affix stop fitting, so all
            // affixes are rechecked before anything is written.
            foreach (GearEnvelope.Affix affix in envelope.Affixes)
                if (LootCatalog.Find(affix.Def)?.Fits(tags, envelope.ItemLevel) != true)
                    throw new InvalidOperationException("A native affix does not fit the promoted item level.");
            string encoded = envelope.Encode();
            // The candidate goes into a clone with its own dictionary copy, so a failed readback
            // leaves the real item untouched.
            ItemDrop.ItemData validated = item.Clone();
            validated.m_customData = new Dictionary<string, string>(item.m_customData, StringComparer.Ordinal)
            { ["pt.gear"] = encoded };
            ItemAffixes.Invalidate(validated);
            GearEnvelope check = GearEnvelope.Of(validated);
            if (check == null || check.Encode() != encoded || check.Affixes.Count != envelope.Affixes.Count ||
                Rarity.Of(validated) != original_rarity || check.Affixes.Exists(LootRoller.Stale))
                throw new InvalidOperationException("Native high-tier readback differs.");
            // Only now is the live item written; mutated tells the catch block to restore original
            // if invalidation or marking throws.
            item.m_customData["pt.gear"] = encoded;
            mutated = true;
            ItemAffixes.Invalidate(item);
            Applied.Add(item, new Prepared());
        }
        catch (Exception error)
        {
            if (mutated && original != null)
            {
                item.m_customData["pt.gear"] = original;
                try { ItemAffixes.Invalidate(item); } catch {}
            }
            // Warnings are limited to one per 10 seconds of real time; the item stays unmarked, so
            // a later call may try again.
            if (Time.realtimeSinceStartup >= _nextWarning)
            {
                _nextWarning = Time.realtimeSinceStartup + 10f;
                BeyondPlugin.Instance?.LoggerForWorld("Rift affix promotion kept the original fresh reward: " + error.Message);
            }
        }
    }

    /// <summary>
    /// A tier is usable only with finite bounds, a max not below its min, a finite positive step
    /// and a finite non-negative weight.
    /// </summary>
    private static bool Valid(LootCatalog.TierDef tier) => tier != null && Single.IsFinite(tier.Min) &&
        Single.IsFinite(tier.Max) && tier.Max >= tier.Min && Single.IsFinite(tier.Step) && tier.Step > 0 &&
        Single.IsFinite(tier.Weight) && tier.Weight >= 0;

    /// <summary>
    /// True only when definition, revision, placement, target and mod count match, every old mod is
    /// known and keeps its stat, form and overrides with finite rolls, and NumericNoWorse accepts
    /// the values paired by stat name.
    /// </summary>
    private static bool NoWorse(GearEnvelope.Affix before, GearEnvelope.Affix after)
    {
        if (before.Def != after.Def || before.Rev != after.Rev || before.Place != after.Place ||
            before.Target != after.Target || before.Mods.Count != after.Mods.Count) return false;
        for (int index = 0; index < before.Mods.Count; index++)
        {
            GearEnvelope.RawMod left = before.Mods[index], right = after.Mods[index];
            if (!left.Known || !Single.IsFinite(left.Rolled) || left.Stat != right.Stat || left.Form != right.Form ||
                !left.Overs.SequenceEqual(right.Overs) || !Single.IsFinite(right.Rolled)) return false;
        }
        return RiftAffixTierRules.NumericNoWorse(before.Mods.Select(mod => new ProphecyLuckyValue(((Stat)mod.Stat).ToString(), mod.Value)).ToArray(),
            after.Mods.Select(mod => new ProphecyLuckyValue(((Stat)mod.Stat).ToString(), mod.Value)).ToArray());
    }
}
