/*
 * Prepares Prophecy tree effects for a reward item and applies them. Capture first validates the
 * quality patches, refuses while tree changes are unsaved or blocked, and freezes the character's
 * allocation and revision into a Snapshot. Later calls read evidence, unique chance and quality
 * from that Snapshot. Apply resolves a candidate count from lens luck and tree chances, passes it
 * to the lucky-quality roll, then may raise the item's quality through Potential.
 */
namespace Beyond.Plugin.Integration;

using System;
using System.Collections.Generic;
using Beyond.Core;
using HarmonyLib;
using PassiveTree;
using PassiveTree.Loot;
using UnityEngine;
using Random = System.Random;

internal static class ProphecyAtlasRewards
{
    /// <summary>
    /// Holds the allocation and revision as they were at capture, so later tree edits do not change
    /// a reward already being prepared.
    /// </summary>
    internal sealed class Snapshot { internal readonly AtlasSnapshot Allocation; internal readonly long Revision; internal Snapshot(AtlasProgress progress) { Allocation = progress.Allocation; Revision = progress.Revision; } }
    internal static Snapshot Capture(Player player, string category)
    {
        ProphecyAtlasQualityScope.Validate(); AtlasProgress progress = AtlasCharacterSave.Get(player);
        // Each refusal throws before any snapshot exists.
        if (player != Player.m_localPlayer || AtlasCharacterSave.CheckpointRequired || AtlasRespecIntent.Blocked(player))
            throw new InvalidOperationException("Finish saving Beyond tree changes before preparing a Prophecy reward; charges remain banked.");
        // Legacy topology blocks only quality categories; other categories still capture.
        if (progress.RequiresTopologyRebuild && ProphecyAtlasLootRules.QualityCategory(category))
            throw new InvalidOperationException("Return the legacy Beyond tree points before preparing new Prophecy quality; charges remain banked.");
        return new Snapshot(progress);
    }
    internal static Newtonsoft.Json.Linq.JObject Evidence(Snapshot snapshot) => ProphecyAtlasEvidence.Create(snapshot.Allocation, snapshot.Revision);
    internal static int UniqueChance(Snapshot snapshot) => snapshot.Allocation.Effects[AtlasStat.PropheciesUniqueChance];
    internal static void Apply(ItemDrop.ItemData item, string category, string lens, Random rng, Snapshot snapshot, int rank = 0)
    {
        if (!ProphecyAtlasLootRules.QualityCategory(category)) return;
        bool unique = Rarity.Of(item) == ItemRarity.Unique;
        int candidates = 1;
        int luckyChance = ProphecyLensRules.LuckyChancePercent(lens);
        // Next(100) yields 0 to 99, so a lucky chance of 25 passes on 25 of the 100 values.
        if (luckyChance > 0 && rng.Next(100) < luckyChance) candidates = ProphecyLensRules.LuckyCandidates(lens);
        var effects = snapshot.Allocation.Effects;
        int extraChance = unique && !item.m_cheated ? effects[AtlasStat.PropheciesMorphChance] : 0;
        // Cheated items pass 1 as the reroll chance and never get the morph chance. When there is
        // no morph chance, 9999 is passed and no draw is taken from rng.
        int resolved = ProphecyAtlasLootRules.Candidates(candidates, item.m_cheated ? 1 : effects[AtlasStat.PropheciesIlvlRerollChance],
            extraChance, extraChance > 0 ? rng.Next(10000) : 9999, unique);
        // The rift rank reaches the roll only for non-jewels when rift quality is enabled;
        // otherwise 0 is passed.
        ProphecyRewardQuality.ApplyLucky(item, rng, resolved, !Jewels.Is(item) && ProphecyRiftQualityRules.Enabled(rank, lens, false) ? rank : 0);
        if (!item.m_cheated) Potential(item, rng, effects);
    }
    private static void Potential(ItemDrop.ItemData item, Random rng, AtlasEffects effects)
    {
        int minimum = effects[AtlasStat.PropheciesPotentialQuality], maximum = effects[AtlasStat.PropheciesPotentialMaxRerollChance];
        // Items are left untouched when both stats are zero, or when the item is template data,
        // stacked, a jewel or rune currency, has a max quality of 1 or below, or has no upgrade
        // recipe.
        if ((minimum == 0 && maximum == 0) || item?.m_dropPrefab == null || item.m_shared == null || item.m_stack != 1 ||
            ReferenceEquals(item, item.m_dropPrefab.GetComponent<ItemDrop>()?.m_itemData) || Jewels.Is(item) || Runes.IsCurrency(item) ||
            item.m_shared.m_maxQuality <= 1 || !Upgradeable(item)) return;
        // A draw is taken only when maximum is not a whole multiple of 10000; otherwise 9999 is
        // passed.
        if (!RiftPotentialRules.TryBonusQuality(item.m_quality, minimum, maximum, maximum % 10000 > 0 ? rng.Next(10000) : 9999, out int quality))
            throw new InvalidOperationException("Prophecy Potential exceeds native quality representation; preparation retained without reroll.");
        if (quality == item.m_quality) return;
        // The clone has its own copy of custom data, so the new quality's maximum durability can
        // be read without touching the item.
        ItemDrop.ItemData persisted = item.Clone();
        persisted.m_customData = new Dictionary<string, string>(item.m_customData ?? new(), StringComparer.Ordinal);
        persisted.m_quality = quality;
        float oldMaximum = item.GetMaxDurability();
        float newMaximum = persisted.GetMaxDurability();
        if (!float.IsFinite(oldMaximum) || oldMaximum <= 0 || !float.IsFinite(newMaximum) || newMaximum <= 0 || !float.IsFinite(item.m_durability))
            throw new InvalidOperationException("Prophecy Potential native durability is unsupported; preparation retained without substitution.");
        item.m_quality = quality;
        // Durability keeps its fraction of the maximum: 50 of 100 becomes 75 when the new maximum
        // is 150, and Clamp01 caps the fraction at one.
        item.m_durability = Mathf.Clamp01(item.m_durability / oldMaximum) * newMaximum;
        // Cached affix data is invalidated after the quality change.
        ItemAffixes.Invalidate(item);
    }
    private static bool Upgradeable(ItemDrop.ItemData item)
    {
        // With ObjectDB not loaded no recipe can be checked, so the item counts as not
        // upgradeable.
        if (ObjectDB.instance == null) return false;
        // An item counts as upgradeable when any enabled recipe for its prefab has an upgrade-only
        // requirement with a non-null item.
        foreach (Recipe recipe in ObjectDB.instance.m_recipes)
            if (recipe?.m_item != null && recipe.m_item.gameObject == item.m_dropPrefab && recipe.m_enabled && recipe.m_resources != null)
                foreach (Piece.Requirement requirement in recipe.m_resources)
                    if (requirement != null && requirement.m_upgraderResource && requirement.m_resItem != null) return true;
        return false;
    }
}
