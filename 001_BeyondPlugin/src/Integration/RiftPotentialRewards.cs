/*
 * Raises the quality of reward items from named or elite Rift encounters and from tablet chests,
 * using atlas and empowered-tablet bonuses. Both entry points build a flat level bonus and a
 * chance in basis points, then ApplyFresh rolls each item from a deterministic seed of run or
 * identity, content hash, slot, lane, list index and prefab name. Items are changed in place and
 * marked in Applied so a second pass over the same objects leaves them alone, and Eligible limits
 * upgrades to items with an upgrade recipe.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Beyond.Core;
using UnityEngine;

namespace Beyond.Plugin.Integration;

internal static class RiftPotentialRewards
{
  /// <summary>
  /// A weak table, so marking an item does not keep it alive; the empty Prepared value is just a
  /// marker.
  /// </summary>
  private static readonly ConditionalWeakTable<ItemDrop.ItemData, Prepared> Applied = new();
  private static ObjectDB _database;
  /// <summary>
  /// -1 makes the first Eligible call build the recipe index.
  /// </summary>
  private static int _recipeCount = -1;
  private static readonly Dictionary<GameObject, List<Recipe>> Recipes = new();
  private static float _nextWarning;

  internal static void Apply(List<ItemDrop.ItemData> items, RiftPlan plan, RiftEncounterPlan encounters, RiftEncounterActor actor, string run, string lane, bool cheated, ISet<ItemDrop.ItemData> protectedItems = null)
  {
    // Cheated runs and ordinary actors get no bonus.
    if (cheated || !actor.Named && !actor.Elite)
      return;
    int flat = RiftPotentialRules.FlatLevels(plan.Request.Atlas);
    int chance = RiftPotentialRules.ChanceBasisPoints(plan.Request.Atlas);
    flat += EmpoweredTabletRules.Aggregate(plan.Request.Empowered, EmpoweredTabletStat.ItemRarity);
    // The roll includes the item's list index, so reordering items changes the outcome.
    ApplyFresh(items, flat, chance, (index, item) => RiftPotentialRules.RollBasisPoints(run, encounters.ContentHash, actor.Slot, lane, index, item.m_dropPrefab.name), protectedItems);
  }

  internal static void ApplyTabletChest(List<ItemDrop.ItemData> items, RiftPlan plan, string identity, ISet<ItemDrop.ItemData> protectedItems = null)
  {
    int flat = RiftPotentialRules.FlatLevels(plan.Request.Atlas) + EmpoweredTabletRules.Aggregate(plan.Request.Empowered, EmpoweredTabletStat.ItemRarity);
    int chance = RiftPotentialRules.ChanceBasisPoints(plan.Request.Atlas);
    ApplyFresh(items, flat, chance, (index, item) => RiftPotentialRules.RollBasisPoints(identity, plan.ContentHash, 0, "tablet-chest", index, item.m_dropPrefab.name), protectedItems);
  }

  private static void ApplyFresh(List<ItemDrop.ItemData> items, int flat, int chance, System.Func<int, ItemDrop.ItemData, int> rollFor, ISet<ItemDrop.ItemData> protectedItems)
  {
    // Nothing to add when both bonuses are zero.
    if (flat == 0 && chance == 0)
      return;
    for (int index = 0; index < items.Count; ++index)
    {
      ItemDrop.ItemData item = items[index];
      // Protected items, stacks other than one, already marked items and ineligible items are
      // skipped.
      if (protectedItems != null && protectedItems.Contains(item) || item == null || (Object) item.m_dropPrefab == (Object) null || item.m_stack != 1 || Applied.TryGetValue(item, out _) || !Eligible(item))
        continue;
      int roll = rollFor(index, item);
      // When the target quality cannot be represented the item is left as is and unmarked.
      if (!RiftPotentialRules.TryBonusQuality(item.m_quality, flat, chance, roll, out int target))
      {
        Warn("Potential bonus exceeds native quality representation; exact original reward retained.");
      }
      else
      {
        // A roll with no increase still marks the item so it is not rolled again.
        if (target == item.m_quality)
        {
          Applied.Add(item, new Prepared());
          continue;
        }
        // The clone, with its own copy of the custom data, only reads the maximum durability at
        // the new quality without touching the real item.
        ItemDrop.ItemData candidate = item.Clone();
        candidate.m_customData = new Dictionary<string, string>(item.m_customData ?? new Dictionary<string, string>(), System.StringComparer.Ordinal);
        candidate.m_quality = target;
        float originalMaximum = item.GetMaxDurability();
        float candidateMaximum = candidate.GetMaxDurability();
        if (!float.IsFinite(originalMaximum) || originalMaximum <= 0f || !float.IsFinite(candidateMaximum) || candidateMaximum <= 0f || !float.IsFinite(item.m_durability))
        {
          Warn("Potential native durability is unsupported; exact original reward retained.");
          // Not marked, so a later call can try again.
          continue;
        }
        // Durability keeps its fraction: 50 of a 100 maximum, with a 150 maximum at the new
        // quality, gives 75; Clamp01 caps overfull items at full.
        float durability = Mathf.Clamp01(item.m_durability / originalMaximum) * candidateMaximum;
        Applied.Add(item, new Prepared());
        item.m_quality = target;
        item.m_durability = durability;
        // Affix data depends on quality, so its cache is invalidated.
        PassiveTree.ItemAffixes.Invalidate(item);
      }
    }
  }

  private static bool Eligible(ItemDrop.ItemData item)
  {
    if (item.m_shared.m_maxQuality <= 1 || (Object) ObjectDB.instance == (Object) null)
      return false;
    ObjectDB instance = ObjectDB.instance;
    // The index is rebuilt when ObjectDB is replaced or its recipe count changes.
    if ((Object) _database != (Object) instance || _recipeCount != instance.m_recipes.Count)
    {
      Recipes.Clear();
      _database = instance;
      _recipeCount = instance.m_recipes.Count;
      foreach (Recipe recipe in instance.m_recipes)
      {
        if (!((Object) (object) recipe?.m_item == (Object) null))
        {
          GameObject key = ((Component) recipe.m_item).gameObject;
          if (!Recipes.TryGetValue(key, out List<Recipe> list))
            Recipes.Add(key, list = new List<Recipe>());
          list.Add(recipe);
        }
      }
    }
    if (!Recipes.TryGetValue(item.m_dropPrefab, out List<Recipe> matching))
      return false;
    foreach (Recipe recipe in matching)
    {
      if (recipe.m_enabled && !((Object) recipe.m_item == (Object) null) && !((Object) ((Component) recipe.m_item).gameObject != (Object) item.m_dropPrefab) && recipe.m_resources != null)
      {
        foreach (Piece.Requirement resource in recipe.m_resources)
        {
          // An item qualifies when an enabled recipe for its prefab lists an upgrade resource with
          // an item.
          if (resource != null && resource.m_upgraderResource && (Object) resource.m_resItem != (Object) null)
            return true;
        }
      }
    }
    return false;
  }

  private static void Warn(string message)
  {
    // At most one warning every 10 seconds of unscaled time.
    if (Time.unscaledTime < _nextWarning)
      return;
    _nextWarning = Time.unscaledTime + 10f;
    BeyondPlugin.Instance?.LoggerForWorld(message);
  }

  private sealed class Prepared
  {
  }
}
