/*
 * Builds reward weapons from native lightning weapons and hands out random pairs of them. Register
 * adds one custom item per tribute index under its legacy name. Each is a copy of the native base
 * with its own shared data and a reward-capped max quality. Register then runs the affix pass that
 * Ready waits on. Prepare needs Ready, draws two indices from the caller's rng, and returns fresh
 * single-stack copies of the native prefabs with affixes rolled from that same rng.
 */
using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using Beyond.Plugin.Integration;
namespace Beyond.Plugin.World {
    internal static class OdinTributeItems {
        /// <summary>
        /// Legacy names already added, compared ordinally, so a later Register call skips them
        /// instead of adding the same custom item twice.
        /// </summary>
        static readonly HashSet<string> Registered = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Reflection handle to object.MemberwiseClone, used to give every copy its own SharedData
        /// object, so writing m_maxQuality on a copy does not write into the object read from the
        /// native item.
        /// </summary>
        static readonly MethodInfo Copy = AccessTools.Method(typeof(object), "MemberwiseClone");
        /// <summary>
        /// Set false at the start of Register and true only after the affix pass finishes, so an
        /// exception part-way leaves Ready false.
        /// </summary>
        static bool _affixesReady;
        /// <summary>
        /// True only when the affix pass has finished, ObjectDB exists, and ObjectDB resolves every
        /// native tribute base plus the three named items.
        /// </summary>
        internal static bool Ready { get { if (!_affixesReady || ObjectDB.instance == null) return false; for (int i = 0; i < Beyond.Core.OdinTributeIdentity.Count; i++) if (ObjectDB.instance.GetItemPrefab(Beyond.Core.OdinTributeIdentity.Native(i)) == null) return false; foreach (string name in new[] { "Coins", "PT_EssenceOfLightning", "Thunderstone" }) if (ObjectDB.instance.GetItemPrefab(name) == null) return false; return true; } }
        internal static void Register() {
            _affixesReady = false;
            // For each index not yet registered, throws if another prefab already owns the legacy
            // name. It also throws if the native base is not a weapon with lightning damage above
            // zero. AddItem returning false throws too, so the legacy name is recorded only after
            // a successful add.
            for (int i = 0; i < Beyond.Core.OdinTributeIdentity.Count; i++) { string legacy = Beyond.Core.OdinTributeIdentity.Legacy(i); string name = Beyond.Core.OdinTributeIdentity.Native(i); if (Registered.Contains(legacy)) continue; if (PrefabManager.Instance.GetPrefab(legacy) != null) throw new InvalidOperationException("Conflicting tribute weapon: " + legacy); var baseObj = PrefabManager.Instance.GetPrefab(name); var itemObj = baseObj == null ? null : baseObj.GetComponent<ItemDrop>(); if (itemObj == null || !itemObj.m_itemData.IsWeapon() || itemObj.m_itemData.GetDamage().m_lightning <= 0f) throw new InvalidOperationException("Native lightning tribute base unavailable: " + name); CustomItem item = new CustomItem(legacy, name); ItemDrop rewardDrop = item.ItemPrefab.GetComponent<ItemDrop>(); rewardDrop.m_itemData = itemObj.m_itemData.Clone(); rewardDrop.m_itemData.m_dropPrefab = item.ItemPrefab; rewardDrop.m_itemData.m_shared = (ItemDrop.ItemData.SharedData)Copy.Invoke(itemObj.m_itemData.m_shared, null); rewardDrop.m_itemData.m_shared.m_maxQuality = Beyond.Core.OdinTributeRules.RewardQuality(itemObj.m_itemData.m_shared.m_maxQuality); bool added = ItemManager.Instance.AddItem(item); if (!added) throw new InvalidOperationException("Tribute registration failed: " + legacy); Registered.Add(legacy); }
            // Passes each native prefab through Native's checks and OdinTributeAffixes.Apply with
            // a fixed seed per index: index 0 uses 1327, index 1 uses 1328.
            for (int i = 0; i < Beyond.Core.OdinTributeIdentity.Count; i++) OdinTributeAffixes.Apply(Native(PrefabManager.Instance.GetPrefab(Beyond.Core.OdinTributeIdentity.Native(i))), new System.Random(1327 + i));
            _affixesReady = true;
        }
        internal static ItemDrop.ItemData[] Prepare(System.Random rng) {
            // Throws rather than returning an empty array when the catalogue is not Ready.
            if (!Ready) throw new InvalidOperationException("Allfather tribute catalogue is unavailable; preserving reward evidence.");
            int a = Beyond.Core.OdinTributeIdentity.Count;
            // Both index draws happen before any affix roll, so one seed yields one pair. first is
            // drawn from 0..a-1 and the second draw from 0..a-2, which SecondIndex maps to the
            // second pick. With a = 4, first might be 2 and the second draw 0, 1 or 2.
            int first = rng.Next(a), second = Beyond.Core.OdinTributeRules.SecondIndex(first, rng.Next(a - 1), a);
            ItemDrop.ItemData[] result = new ItemDrop.ItemData[2]; int[] selected = { first, second };
            // Each pick is rolled in order from the shared rng, so the second item's affixes
            // depend on how many draws the first consumed.
            for (int k = 0; k < selected.Length; k++) { ItemDrop.ItemData data = Native(ObjectDB.instance.GetItemPrefab(Beyond.Core.OdinTributeIdentity.Native(selected[k]))); OdinTributeAffixes.Apply(data, rng); result[k] = data; }
            return result;
        }
        /// <summary>
        /// Validates the prefab by its native-name rule, weapon type and positive lightning damage,
        /// all with one error message. It returns a copy with separate SharedData, empty custom
        /// data, a stack of 1 and quality RewardQuality(maxQuality). Durability is set last, from
        /// the copy's own maximum once its quality is in place.
        /// </summary>
        static ItemDrop.ItemData Native(GameObject prefab) {
            if (prefab == null) throw new InvalidOperationException("Native lightning tribute base is unavailable.");
            var drop = prefab.GetComponent<ItemDrop>(); if (drop == null || !Beyond.Core.OdinTributeIdentity.IsNative(prefab.name) || !drop.m_itemData.IsWeapon() || drop.m_itemData.GetDamage().m_lightning <= 0f) throw new InvalidOperationException("Native lightning tribute base is unavailable.");
            var result = drop.m_itemData.Clone(); result.m_dropPrefab = prefab; result.m_shared = (ItemDrop.ItemData.SharedData)Copy.Invoke(drop.m_itemData.m_shared, null); result.m_customData = new Dictionary<string, string>(); result.m_stack = 1; result.m_quality = Beyond.Core.OdinTributeRules.RewardQuality(drop.m_itemData.m_shared.m_maxQuality); result.m_durability = result.GetMaxDurability(); return result;
        }
    }
}
