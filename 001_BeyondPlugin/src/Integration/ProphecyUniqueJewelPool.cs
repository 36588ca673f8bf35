/*
 * Collects unique jewel candidates and turns one of them into a reward item. Registrations rates
 * each jewel in Jewels.All by unique rarity, by whether its prefab is a non-quest, single-stack
 * item with icons that is ready for generic native rewards, and by the loot filter. Core rules
 * then pick ids from these candidates. Roll rebuilds the pool and picks one id. Materialize passes
 * the resulting reward to RiftBalrogRewards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PassiveTree;
using PassiveTree.Loot;

namespace Beyond.Plugin.Integration;

/// <summary>Every jewel with a native unique reward binding, gathered as
/// candidates for the prophecy unique pool.</summary>
internal static class ProphecyUniqueJewelPool
{
    /// <summary>
    /// Prefabs are looked up only for unique-rarity jewels. A missing ObjectDB, prefab or ItemDrop
    /// leaves item null, so unique and ready stay false. Blocked is false for any jewel that is not
    /// unique.
    /// </summary>
    private static IEnumerable<Core.ProphecyUniqueJewelCandidate> Registrations() =>
        from jewel in Jewels.All
        let simple = jewel.Rarity == ItemRarity.Unique
        let item = !simple ? null : ObjectDB.instance?.GetItemPrefab(jewel.Id)?.GetComponent<ItemDrop>()?.m_itemData
        let unique = item is { m_shared: { m_questItem: false, m_maxStackSize: 1 } shared } &&
            shared.m_icons is { Length: > 0 }
        let ready = unique && NativeUniqueRewards.ReadyForGeneric(jewel.Id)
        select new Core.ProphecyUniqueJewelCandidate(
            jewel.Id, simple, ready, simple && LootFilter.Blocked(jewel.Id));

    internal static IReadOnlyList<string> Discover() =>
        Core.ProphecyUniqueJewelPoolRules.Select(Registrations());

    internal static LootDrops.Reward? Roll(Random rng)
    {
        // The pool is rebuilt on each roll, so it reflects the ObjectDB, readiness and filter
        // state at call time.
        var pool = Discover();
        // An empty pool yields no reward.
        if (pool.Count == 0) return null;
        string id = Core.ProphecyUniqueJewelPoolRules.Choose(pool, rng);
        return new LootDrops.Reward
        {
            Prefab = ObjectDB.instance.GetItemPrefab(id),
            Stack = 1,
            Unique = true,
            Rarity = ItemRarity.Unique,
        };
    }

    // A Womb of Corruption unique is always materialized as corrupted,
    // whatever the incoming context says; all other context values are kept.
    internal static List<ItemDrop.ItemData> Materialize(
        LootDrops.Context context, LootDrops.Reward reward, Random rng)
    {
        // The match is on the prefab's Unity object name. Building a new Context leaves the
        // caller's context object unmodified.
        var rewardContext = ((UnityEngine.Object)reward.Prefab).name == "PT_Jewel_WombOfCorruption"
            ? new LootDrops.Context
            {
                Source = context.Source,
                EventId = context.EventId,
                Creature = context.Creature,
                Gate = context.Gate,
                Pos = context.Pos,
                Biome = context.Biome,
                Level = context.Level,
                Stars = context.Stars,
                Boss = context.Boss,
                Corrupted = true,
                NoGear = context.NoGear,
                Monolith = context.Monolith,
                Quantity = context.Quantity,
                Rarity = context.Rarity,
            }
            : context;
        return RiftBalrogRewards.Materialize(rewardContext, reward, rng);
    }
}
