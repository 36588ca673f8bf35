/*
 * Lists the checks a floor's content must pass, as deferred actions for the caller to run.
 * Creatures come from the base floor definitions below floor 7 and from the expansion stages from
 * floor 7 on. Each creature is registered and its prefab required. Shop offers unlocked on this
 * floor or earlier are then checked, and so are the floor's unique rewards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Beyond.Plugin.Integration;

namespace Beyond.Plugin.World;

internal static class FloorContentReadiness
{
    /// <summary>
    /// The method is an iterator, so nothing runs, not even the floor lookups, until the sequence
    /// is enumerated. A floor above 20 throws from ExpansionEncounters at that point.
    /// </summary>
    public static IEnumerable<Action> Steps(int floor)
    {
        if (floor == 0)
        {
            foreach (string name in TrialEnemyDirector.PrefabNames) yield return () => EnemyPrefabRegistry.Require(name);
        }
        // Floor 0 has no creatures. The other floors below 7 add the boss, and the reinforcement
        // when there is one, to the guards.
        IEnumerable<BossCreature> creatures = floor < 7 ? floor == 0
            ? Array.Empty<BossCreature>()
            : BossFloorDefinition.ForFloor(floor).Guards
                .Concat(new[] { BossFloorDefinition.ForFloor(floor).Boss })
                .Concat(BossFloorDefinition.ForFloor(floor).Reinforcement == null
                    ? Array.Empty<BossCreature>() : new[] { BossFloorDefinition.ForFloor(floor).Reinforcement })
            : ExpansionEncounters.ForFloor(floor).SelectMany(s => s.Guards.Concat(s.Champion == null ? Array.Empty<BossCreature>() : new[] { s.Champion })).Distinct();
        foreach (BossCreature creature in creatures)
            yield return () =>
            {
                BossFloorEncounter.Register(creature);
                EnemyPrefabRegistry.Require(creature.Prefab);
                if (floor >= 7) BeyondCombatEffects.ValidateLoadout(Jotunn.Managers.PrefabManager.Instance.GetPrefab(creature.Prefab));
            };
        foreach (ShopOffer offer in ShopCatalogue.Offers)
            if (offer.Tab <= floor)
                yield return () =>
                {
                    ItemDrop drop = ObjectDB.instance.GetItemPrefab(offer.Prefab)?.GetComponent<ItemDrop>();
                    // A missing optional item is skipped. A missing required item throws, and so
                    // does a quantity outside 1 to 100.
                    if (drop == null && offer.OptionalPrefab) return;
                    if (drop == null || drop.m_itemData.m_shared.m_maxStackSize < 1 || offer.Quantity < 1 || offer.Quantity > 100)
                        throw new InvalidOperationException("Shop item unavailable or packet too large: " + offer.Prefab);
                    if (offer.StockId == "mellarel.beyond.rune-recreation")
                    {
                        RecreationRune.Register();
                        RecreationRune.RequireReady();
                    }
                    if (offer.StockId == "mellarel.beyond.rune-mirroring")
                    {
                        MirrorRune.Register();
                        MirrorRune.RequireReady();
                    }
                    if (offer.StockId == "mellarel.beyond.empowered-tablet")
                    {
                        EmpoweredTabletItem.Register();
                        if (!EmpoweredTabletItem.Ready) throw new InvalidOperationException(EmpoweredTabletItem.Failure);
                    }
                };
        foreach (Beyond.Core.FloorUniqueReward reward in Beyond.Core.FloorUniqueRewards.ForFloor(floor))
            yield return () => PovBossLoot.ValidateUnique(reward.Item);
    }
}
