/*
 * Builds lightning-weapon rewards from the game's own weapons. Register validates each native
 * base, registers a legacy-named Jotunn copy whose shared data is a separate shallow copy with an
 * adjusted maximum quality, and then replays affixes on every base before marking itself ready.
 * Prepare draws two base indices from the caller's generator and returns fresh instances with
 * affixes applied. Both paths go through Native for validation and construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Beyond.Plugin.World;

internal static class OdinTributeItems
{
  private static bool _affixesReady;
  /// <summary>
  /// Re-evaluated on every read against the current ObjectDB. It needs the finished affix pass,
  /// every native base and the three listed items to resolve.
  /// </summary>
  internal static bool Ready => _affixesReady && ObjectDB.instance != null
    && Enumerable.Range(0, Beyond.Core.OdinTributeIdentity.Count)
      .All(i => ObjectDB.instance.GetItemPrefab(Beyond.Core.OdinTributeIdentity.Native(i)) != null)
    && new[] { "Coins", "PT_EssenceOfLightning", "Thunderstone" }
      .All(i => ObjectDB.instance.GetItemPrefab(i) != null);
  private static readonly HashSet<string> Registered = new(StringComparer.Ordinal);
  /// <summary>
  /// Reflective handle to object.MemberwiseClone. It gives each copy its own SharedData, so quality
  /// edits never reach the native prefab.
  /// </summary>
  private static readonly System.Reflection.MethodInfo Copy =
    AccessTools.Method(typeof(object), "MemberwiseClone");

  internal static void Register()
  {
    // Cleared first so that Ready stays false if any step below throws.
    _affixesReady = false;
    for (int i = 0; i < Beyond.Core.OdinTributeIdentity.Count; i++)
    {
      string native = Beyond.Core.OdinTributeIdentity.Native(i);
      string legacy = Beyond.Core.OdinTributeIdentity.Legacy(i);
      if (Registered.Contains(legacy)) continue;
      // A prefab that already holds the legacy name without having been registered here is treated
      // as a conflict rather than reused.
      if (PrefabManager.Instance.GetPrefab(legacy) != null)
        throw new InvalidOperationException($"Conflicting tribute weapon: {legacy}");
      GameObject prefab = PrefabManager.Instance.GetPrefab(native);
      ItemDrop proof = prefab == null ? null : prefab.GetComponent<ItemDrop>();
      if (proof == null || !proof.m_itemData.IsWeapon() || proof.m_itemData.GetDamage().m_lightning <= 0f)
        throw new InvalidOperationException($"Native lightning tribute base unavailable: {native}");

      var item = new CustomItem(legacy, native);
      var drop = item.ItemPrefab.GetComponent<ItemDrop>();
      drop.m_itemData = proof.m_itemData.Clone();
      drop.m_itemData.m_dropPrefab = item.ItemPrefab;
      drop.m_itemData.m_shared = (ItemDrop.ItemData.SharedData)Copy.Invoke(
        proof.m_itemData.m_shared, null);
      drop.m_itemData.m_shared.m_maxQuality = Beyond.Core.OdinTributeRules.RewardQuality(
        proof.m_itemData.m_shared.m_maxQuality);

      if (!ItemManager.Instance.AddItem(item))
        throw new InvalidOperationException($"Tribute registration failed: {legacy}");
      Registered.Add(legacy);
    }

    // Stats come from one explicit, replayed sequence per base.
    for (int i = 0; i < Beyond.Core.OdinTributeIdentity.Count; i++)
      Beyond.Plugin.Integration.OdinTributeAffixes
        .Apply(Native(PrefabManager.Instance.GetPrefab(Beyond.Core.OdinTributeIdentity.Native(i))), new System.Random(1327 + i));
    // Set only after every base survives its seeded pass. The seed is 1327 plus the index, so base
    // 2 always replays seed 1329.
    _affixesReady = true;
  }

  internal static ItemDrop.ItemData[] Prepare(System.Random rng)
  {
    if (!Ready)
      throw new InvalidOperationException("Allfather tribute catalogue is unavailable; preserving reward evidence.");
    int count = Beyond.Core.OdinTributeIdentity.Count;
    // Draw order matters. First comes from rng.Next(count), then a value below count - 1 goes to
    // SecondIndex along with first. The same rng then feeds the affixes for slot 0 and slot 1, so
    // one seed reproduces the whole pair.
    int first = rng.Next(count), second = Beyond.Core.OdinTributeRules.SecondIndex(first, rng.Next(count - 1), count);
    var tribute = new ItemDrop.ItemData[2];
    int[] choices = { first, second };
    for (int slot = 0; slot < choices.Length; slot++)
    {
      ItemDrop.ItemData item = Native(ObjectDB.instance.GetItemPrefab(Beyond.Core.OdinTributeIdentity.Native(choices[slot])));
      Beyond.Plugin.Integration.OdinTributeAffixes.Apply(item, rng);
      tribute[slot] = item;
    }
    return tribute;
  }

  private static ItemDrop.ItemData Native(GameObject prefab)
  {
    var drop = prefab == null ? null : prefab.GetComponent<ItemDrop>();
    if (drop == null || !Beyond.Core.OdinTributeIdentity.IsNative(prefab.name)
      || !drop.m_itemData.IsWeapon() || drop.m_itemData.GetDamage().m_lightning <= 0f)
      throw new InvalidOperationException("Native lightning tribute base is unavailable.");
    var item = drop.m_itemData.Clone();
    item.m_dropPrefab = prefab;
    item.m_shared = (ItemDrop.ItemData.SharedData)Copy.Invoke(drop.m_itemData.m_shared, null);
    // Custom data is emptied and the stack forced to 1 so that each reward starts as a single
    // fresh item.
    item.m_customData = new Dictionary<string, string>(); item.m_stack = 1;
    item.m_quality = Beyond.Core.OdinTributeRules.RewardQuality(drop.m_itemData.m_shared.m_maxQuality);
    // Assigned after quality, so durability is full for the reward quality.
    item.m_durability = item.GetMaxDurability();
    return item;
  }
}
