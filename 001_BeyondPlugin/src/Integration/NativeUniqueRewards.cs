/*
 * Decides whether unique rewards can be generated and whether an existing item holds a complete,
 * consistent unique roll, and rerolls gear affix values. ReadyForGeneric and GearReady check a
 * prefab against its definition before generation. Initialized and GearInitialized check an item's
 * stored envelope against its definition. LuckyGear edits only items that pass GearInitialized,
 * keeping a new roll only when ProphecyLuckyRules.Dominates it over the current values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Beyond.Core;
using PassiveTree;
using PassiveTree.Loot;
using UnityEngine;

namespace Beyond.Plugin.Integration;

internal static class NativeUniqueRewards
{
    /// <summary>
    /// Requires a non-quest prefab that has a unique entry, is not yet rolled and has no envelope.
    /// Gear definitions then go to GearReady, named uniques need 1 to 64 lines, and the rest fall
    /// to the custom format check.
    /// </summary>
    internal static bool ReadyForGeneric(string id)
    {
        var item = ObjectDB.instance?.GetItemPrefab(id)?.GetComponent<ItemDrop>()?.m_itemData;
        if (item?.m_shared == null || item.m_shared.m_questItem || !LootAffixes.HasUnique(id)
            || LootAffixes.Rolled_(item) || GearEnvelope.Has(item)) return false;
        if (UniqueGear.Find(id) != null) return GearReady(id);
        var definition = UniqueItems.Find(id);
        if (definition == null) return NativeCustomUniqueFormat.Ready(id);
        return definition.Lines.Count > 0 && definition.Lines.Count <= 64;
    }

    internal static bool GearReady(string id)
    {
        var definition = UniqueGear.Find(id);
        // Limits: 1 to 16 rows, revision and level at least 1, nothing pending. Each row's affix
        // needs 1 to 8 finite-scale mods and a tier that passes Range.
        if (definition == null || !definition.Loot || !string.IsNullOrEmpty(definition.Pending)
            || definition.Rows.Count == 0 || definition.Rows.Count > 16 || definition.Rev < 1
            || definition.Level < 1) return false;
        var item = ObjectDB.instance?.GetItemPrefab(id)?.GetComponent<ItemDrop>()?.m_itemData;
        if (item?.m_shared == null || !Rarity.CanHave(item) || GearEnvelope.Has(item)) return false;
        foreach (var row in definition.Rows)
        {
            var affix = LootCatalog.Find(row.Affix);
            if (affix == null || affix.Mods.Count == 0 || affix.Mods.Count > 8 || !Range(affix.Tier(definition.TierId))) return false;
            foreach (var mod in affix.Mods) if (!float.IsFinite(mod.Scale)) return false;
        }
        return true;
    }

    internal static bool Initialized(ItemDrop.ItemData item)
    {
        if (item?.m_dropPrefab == null || item.m_stack != 1 || Rarity.Of(item) != ItemRarity.Unique) return false;
        var definition = UniqueGear.Of(item);
        if (definition != null) return GearInitialized(item, definition, GearEnvelope.Of(item));
        var named = UniqueItems.FindFor(item);
        var rolled = LootAffixes.Of(item);
        if (named == null) return NativeCustomUniqueFormat.Initialized(item);
        return named != null && !UniqueItems.OldRevision(item) && LootAffixes.Rolled_(item)
            && rolled.Count > 0 && rolled.Count <= 16 && !UniqueItems.Stale(named, rolled);
    }

    private static bool GearInitialized(ItemDrop.ItemData item, UniqueGear.Def definition, GearEnvelope envelope)
    {
        var corrupted = ItemCorruption.Is(item);
        // Corrupted items may hold fewer affixes than rows and skip the tier bounds below;
        // otherwise counts must match. The origin string ties the envelope to the definition's key
        // and revision.
        if (!GearReady(definition.Id) || envelope == null || envelope.Origin != Origin(definition)
            || envelope.Affixes.Count == 0 || envelope.Affixes.Count > definition.Rows.Count
            || !corrupted && envelope.Affixes.Count != definition.Rows.Count
            || envelope.ItemLevel < definition.Level) return false;
        var row = 0;
        for (var i = 0; i < envelope.Affixes.Count; ++i)
        {
            var actual = envelope.Affixes[i];
            while (row < definition.Rows.Count && definition.Rows[row].Affix != actual.Def) ++row;
            if (row == definition.Rows.Count) return false;
            var expected = LootCatalog.Find(definition.Rows[row++].Affix);
            var tier = expected?.Tier(definition.TierId);
            if (expected == null || tier == null || actual.Def != expected.Id || actual.Tier != definition.TierId
                || actual.Rev != expected.Rev || actual.Place != expected.Place || actual.Target != expected.Target
                || actual.Mods.Count != expected.Mods.Count) return false;
            for (var m = 0; m < actual.Mods.Count; ++m)
            {
                var mod = actual.Mods[m];
                var form = expected.Mods[m];
                // Value must equal rolled times scale within 0.0001; the same tolerance widens the
                // tier bounds on rolled.
                if (!mod.Known || mod.Stat != (int)form.Stat || mod.Form != (int)form.Form
                    || !mod.Overs.SequenceEqual((form.Overs ?? Array.Empty<Subject>()).Select(subject => (int)subject))
                    || !float.IsFinite(mod.Rolled)
                    || !corrupted && (mod.Rolled < tier.Min - 0.0001f || mod.Rolled > tier.Max + 0.0001f)
                    || !float.IsFinite(mod.Value)
                    || Math.Abs(mod.Value - mod.Rolled * form.Scale) > 0.0001f) return false;
            }
        }
        return true;
    }

    internal static void LuckyGear(ItemDrop.ItemData item, System.Random rng, int candidates)
    {
        // Needs 2 to 4 candidates and an item whose data differs from the prefab's own item data,
        // so that template is not edited; corrupted items are skipped.
        if (candidates <= 1 || candidates > 4 || item?.m_dropPrefab == null || item.m_customData == null
            || item == item.m_dropPrefab.GetComponent<ItemDrop>()?.m_itemData
            || ItemCorruption.Is(item)) return;
        var definition = UniqueGear.Of(item);
        var envelope = GearEnvelope.Of(item);
        if (definition == null || !GearInitialized(item, definition, envelope)) return;
        var decoded = GearEnvelope.Decode(envelope.Encode());
        if (decoded == null) return;
        var stale = false;
        for (var index = 0; index < decoded.Affixes.Count; ++index)
        {
            var row = decoded.Affixes[index];
            var affix = LootCatalog.Find(row.Def);
            var tier = affix.Tier(row.Tier);
            var best = Values(row);
            // Affixes with any stat of direction 0 are left as rolled.
            if (best.Any(value => ProphecyLuckyRules.Direction(value.Stat) == 0)) continue;
            // With Min 10, Max 20 and Step 2.5 this gives 4, so rolls land on 10, 12.5, 15, 17.5
            // or 20; the 0.0001 absorbs a quotient just under a whole number.
            var steps = Mathf.Max(0, Mathf.FloorToInt((tier.Max - tier.Min) / tier.Step + 0.0001f));
            // candidates counts the existing roll, so candidates minus one new rolls are drawn.
            // Each accepted roll becomes the bar for later ones, and all mods of an affix share
            // one rolled value, scaled per mod.
            for (var attempt = 1; attempt < candidates; ++attempt)
            {
                var rolled = tier.Min + tier.Step * rng.Next(0, steps + 1);
                var candidate = affix.Mods.Select(mod => new ProphecyLuckyValue(
                    mod.Stat.ToString(), rolled * mod.Scale)).ToArray();
                if (!ProphecyLuckyRules.Dominates(best, candidate)) continue;
                for (var mod = 0; mod < row.Mods.Count; ++mod)
                {
                    row.Mods[mod].Rolled = rolled;
                    row.Mods[mod].Value = rolled * affix.Mods[mod].Scale;
                }
                best = candidate;
                stale = true;
            }
        }
        if (!stale) return;
        // The data is written into a new dictionary rather than the one the item held; cached
        // affixes are then invalidated.
        item.m_customData = new Dictionary<string, string>(item.m_customData, StringComparer.Ordinal);
        decoded.Write(item);
        ItemAffixes.Invalidate(item);
    }

    private static ProphecyLuckyValue[] Values(GearEnvelope.Affix row)
    {
        return row.Mods.Select(mod => new ProphecyLuckyValue(
            ((Stat)mod.Stat).ToString(), mod.Value)).ToArray();
    }

    private static string Origin(UniqueGear.Def definition)
    {
        return "unique:" + definition.Key + "@" + definition.Rev.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Also caps the span at 1,000,000 steps, which keeps the step count in LuckyGear within int
    /// range.
    /// </summary>
    private static bool Range(LootCatalog.TierDef tier)
    {
        return tier != null && float.IsFinite(tier.Min) && float.IsFinite(tier.Max)
            && tier.Max >= tier.Min && tier.Step > 0f && float.IsFinite(tier.Step)
            && double.IsFinite((double)tier.Max - tier.Min) && ((double)tier.Max - tier.Min) / tier.Step <= 1000000d;
    }
}
