/*
 * Rewrites the item level stored in the JSON gear envelope of a single, freshly rolled equipment
 * item, and leaves the item unchanged unless every check passes. Both entry points choose a target
 * level, one from the Rift request's rule and one from RiftItemLevelRules.LowerSource, and pass it
 * to the private ApplyFresh. That method decodes the envelope, proves it round-trips exactly,
 * checks each affix against the levels, validates a mutated clone and only then writes the live
 * item. Each refusal is reported through a throttled warning.
 */
using System;
using System.Collections.Generic;
using Beyond.Core;
using PassiveTree;
using PassiveTree.Loot;
using UnityEngine;

namespace Beyond.Plugin.Integration;

/// <summary>Applies the Rift item-level rule to one fresh equipment item before the executor publishes it.</summary>
internal static class RiftItemLevels
{
    const string EnvelopeKey = "pt.gear";
    /// <summary>
    /// Realtime deadline before which further warnings are dropped.
    /// </summary>
    static float _nextWarning;

    internal static void ApplyFresh(ItemDrop.ItemData item, RiftRequest request)
    {
        // Rule 0 does nothing, and rank 0 needs rule 2 or higher; from rule 2 on, affixes only
        // have to fit the native level, not the target.
        if (request.ItemLevelRule == 0 || request.Rank == 0 && request.ItemLevelRule < 2) return;
        ApplyFresh(item, level => RiftItemLevelRules.Apply(request, level), request.ItemLevelRule >= 2);
    }

    internal static void ApplyLowerSource(ItemDrop.ItemData item) => ApplyFresh(item, RiftItemLevelRules.LowerSource, true);

    static void ApplyFresh(ItemDrop.ItemData item, Func<int, int> selectLevel, bool exactBase)
    {
        // Skips stacks, tablet items and the ItemData instance owned by the drop prefab itself.
        if (item?.m_dropPrefab == null || item.m_shared == null || item.m_stack != 1 || EmpoweredTabletItem.Is(item) || item ==
            item.m_dropPrefab.GetComponent<ItemDrop>()?.m_itemData) return;

        string? originalJson = null;
        bool envelopeMutated = false;
        try
        {
            // Commons, Rares and Sparks are the levelled bases; special jewels and uniques are skipped.
            var rarity = Rarity.Of(item);
            if (rarity is not (ItemRarity.Common or ItemRarity.Rare or ItemRarity.Spark) || !Rarity.CanHave(item) ||
                Rarity.Capped(item, rarity) != rarity || Jewels.IsSpecial(item) || UniqueGear.Is(item) ||
                LootAffixes.HasUnique(item.m_dropPrefab.name)) return;
            // PoV keeps the rolled equipment state in one custom-data envelope.
            if (item.m_customData == null || !item.m_customData.TryGetValue(EnvelopeKey, out originalJson) || originalJson.Length > 32 * 1024)
            {
                Warn("missing or oversized native equipment envelope"); return;
            }
            var original = GearEnvelope.Decode(originalJson);
            // The decoded envelope must re-encode to the identical string, carry an N-format GUID
            // and a level from 0 to 100000, hold at most 16 affixes and contain exactly the single
            // known extension entry.
            if (original == null || original.Encode() != originalJson || !Guid.TryParseExact(original.Guid, "N", out _) ||
                original.ItemLevel is < 0 or > 100000 || original.Affixes.Count > 16 ||
                original.Extensions.Length != 2 || original.Extensions[0] != "tiers8" || original.Extensions[1] != null)
            {
                Warn("unsupported native equipment envelope"); return;
            }
            // Preserve unknown/corrupt extensions through the no-op path, but prove this exact one is a no-op too.
            var roundTrip = new GearEnvelope { Guid = original.Guid, Origin = original.Origin, ItemLevel = original.ItemLevel };
            roundTrip.Affixes.AddRange(original.Affixes);
            if (roundTrip.Encode() != originalJson) { Warn("unrecognized native equipment extensions"); return; }

            int target = selectLevel(original.ItemLevel);
            // A rule that returns the same level leaves the item untouched.
            if (target == original.ItemLevel) return;
            var tags = ItemTags.Of(item);
            foreach (var affix in original.Affixes)
            {
                // Each affix needs one to eight mods, all known and with finite values.
                if (affix == null || LootRoller.Stale(affix) || affix.Mods.Count is < 1 or > 8 ||
                    affix.Mods.Exists(mod => !mod.Known || !float.IsFinite(mod.Value) || !float.IsFinite(mod.Rolled)))
                {
                    Warn("unsupported native equipment affix"); return;
                }
                var affixDefinition = affix.Definition;
                var definition = affixDefinition?.Tier(affix.Tier);
                // Special or non-generating affixes cannot appear on a fresh drop, so such items are left unchanged.
                if (affixDefinition == null || definition == null || definition.Special || !affixDefinition.Generation ||
                    !affixDefinition.UsableOn(tags) || !affixDefinition.Fits(tags, original.ItemLevel) || (!exactBase && !affixDefinition.Fits(tags, target)))
                {
                    Warn("native equipment affix compatibility differs"); return;
                }
            }

            int nativeLevel = original.ItemLevel;
            original.ItemLevel = target;
            string mutatedJson = original.Encode();
            // Clone, display, rarity and affix-pool readers must all observe the same target before the live item mutates.
            var candidate = item.Clone();
            // The clone gets its own dictionary copy, so the live item's custom data stays
            // unchanged while it is validated.
            candidate.m_customData = new Dictionary<string, string>(item.m_customData, StringComparer.Ordinal) { [EnvelopeKey] = mutatedJson };
            ItemAffixes.Invalidate(candidate);
            var readback = GearEnvelope.Of(candidate);
            if (readback == null || readback.Encode() != mutatedJson || readback.ItemLevel != target || Rarity.Of(candidate) != rarity)
            {
                Warn("native crafting-base readback differs"); return;
            }
            // Restoring the native level on the readback must reproduce the original JSON exactly,
            // proving that only ItemLevel changed.
            readback.ItemLevel = nativeLevel;
            if (readback.Encode() != originalJson)
            {
                Warn("native crafting-base readback changed unrelated property"); return;
            }
            // From this point the live item is changed, which tells the catch block to restore
            // originalJson.
            item.m_customData[EnvelopeKey] = mutatedJson; envelopeMutated = true;
            ItemAffixes.Invalidate(item);
        }
        catch (Exception exception)
        {
            // Restore the original envelope if the live item was already mutated.
            if (envelopeMutated && originalJson != null)
            {
                item.m_customData[EnvelopeKey] = originalJson;
                // Invalidation errors during restore are swallowed so the warning below still
                // runs.
                try { ItemAffixes.Invalidate(item); } catch { }
            }
            Warn(exception.Message);
        }
    }

    static void Warn(string reason)
    {
        // At most one warning every 10 seconds of real time; warnings in between are dropped.
        if (Time.realtimeSinceStartup < _nextWarning) return;
        _nextWarning = Time.realtimeSinceStartup + 10f;
        try { BeyondPlugin.Instance?.LoggerForWorld("Beyond fresh crafting base kept its native item level: " + reason); } catch { }
    }
}
