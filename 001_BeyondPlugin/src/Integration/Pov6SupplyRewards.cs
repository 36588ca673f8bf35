/*
 * Decides which native supply items may be granted for a category or a single prefab, picks one by
 * weight and turns it into an item. Unavailable checks the local player, registration and loot
 * settings, then builds the candidate Pool. Reward and Create repeat that check and rebuild the
 * pool before Select, so Select only sees an empty pool if conditions changed between the two
 * builds. Pool applies PoV's own eligibility rules, partly through non-public static methods that
 * are found by reflection and signature-checked during static initialisation. Create materialises
 * through LootDrops, and ValidateMaterialized rejects any item that differs from the prepared
 * reward.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Beyond.Core;
using HarmonyLib;
using PassiveTree;
using PassiveTree.Gems;
using PassiveTree.Loot;
using PassiveTree.RunicCraft;
using UnityEngine;

namespace Beyond.Plugin.Integration
{
    /// <summary>Native supply candidates, selection and materialization.</summary>
    internal static class Pov6SupplyRewards
    {
        /// <summary>
        /// Resolved during static initialisation. If a method is missing or its signature differs,
        /// Required throws, and first use of this class then fails with a
        /// TypeInitializationException.
        /// </summary>
        private static readonly MethodInfo CurrencyHere = Required(typeof(LootDrops), "CurrencyHere",
            typeof(bool), typeof(LootDrops.Context), typeof(LootCatalog.CurrencyDef));
        private static readonly MethodInfo CurrencyOpen = Required(typeof(LootDrops), "CurrencyOpen",
            typeof(bool), typeof(LootDrops.Context), typeof(LootSystem.Gate), typeof(LootCatalog.CurrencyDef));
        /// <summary>
        /// The third parameter is a by-ref float, so the weight comes back through the argument
        /// array (see Pool).
        /// </summary>
        private static readonly MethodInfo GlyphOpen = Required(typeof(GlyphLoot), "Open",
            typeof(bool), typeof(GlyphDef), typeof(int), typeof(float).MakeByRefType());
        private static readonly MethodInfo ScrollChance = Required(typeof(EnchantLoot), "Chance", typeof(float),
            typeof(LootDrops.Context));

        internal static bool IsCategory(string category)
        {
            return Pov6SupplyDefinitions.IsCategory(category);
        }

        internal static bool Handles(string prefab)
        {
            return Pov6SupplyDefinitions.CategoryForPrefab(prefab).Length > 0;
        }

        internal static string Description(string category)
        {
            // Unknown categories return an empty string rather than throwing.
            switch (category)
            {
                case "alloys":
                    return L.Text("One runic alloy, weighted by its native definition and available at its supply tier.");
                case "glyphs":
                    return L.Text("One glyph from all 16 native definitions; source, progression and configured weights apply.");
                case "uncut_gems":
                    return L.Text("One uncut Trigger, Effect or Support gem; native weights, progression and gem rank apply.");
                case "awakening_chisels":
                    return L.Text("One Awakening Chisel for opening a locked skill-board cell.");
                case "enchantment_scrolls":
                    return L.Text("One initialized themed enchantment scroll that teaches an eligible level you have not learned.");
                default: return "";
            }
        }

        internal static string Unavailable(LootDrops.Context context, string categoryOrPrefab, bool authorizedPurchase = false)
        {
            string category = IsCategory(categoryOrPrefab) ? categoryOrPrefab : Pov6SupplyDefinitions.CategoryForPrefab(categoryOrPrefab);
            if (category.Length == 0) return L.Text("Unknown PoV supply.");
            // A null context or gate, or a gate other than the local player, is refused before
            // anything else is read.
            if (context?.Gate == null || context.Gate != Player.m_localPlayer)
                return L.Text("Wait for the local character.");
            if (ObjectDB.instance == null) return L.Text("Wait for native supply registration.");
            if (LootSystem.Disabled || !LootSystem.Allows(LootSystem.Group.Currency, context.Source))
                return L.Text("PoV currency supplies are disabled for this source.");
            List<Candidate> pool = Pool(context, category, authorizedPurchase);
            if (!IsCategory(categoryOrPrefab)) pool = pool.Where(entry => entry.Id == categoryOrPrefab).ToList();
            // An empty string means available; every caller tests Length rather than comparing the
            // text.
            if (pool.Count > 0) return "";
            if (category == "enchantment_scrolls")
                return L.Text("No unlearned themed scroll is eligible at this progression tier.");
            return L.Text("No supply meets the native source, progression, catalogue weights and filters.");
        }

        internal static LootDrops.Reward Reward(LootDrops.Context context, string category, System.Random rng)
        {
            // authorizedPurchase stays false here, so alloys keep their level and boss-defeat
            // unlock rules.
            string unavailable = Unavailable(context, category);
            if (unavailable.Length > 0) throw new InvalidOperationException(unavailable);
            return Select(Pool(context, category), rng);
        }

        internal static ItemDrop.ItemData Create(LootDrops.Context context, string prefab, System.Random rng)
        {
            // authorizedPurchase is true, so alloys skip the unlock check and boss keys are not
            // read. The pool is built twice (once inside Unavailable and once below), and Select
            // throws if the second build comes back empty.
            string unavailable = Unavailable(context, prefab, true);
            if (unavailable.Length > 0) throw new InvalidOperationException(unavailable);
            string category = Pov6SupplyDefinitions.CategoryForPrefab(prefab);
            LootDrops.Reward reward = Select(Pool(context, category, true)
                .Where(entry => entry.Id == prefab).ToList(), rng);
            List<ItemDrop.ItemData> items = LootDrops.Materialize(context,
                new List<LootDrops.Reward> { reward }, rng);
            // Materialize must return exactly one item for the one reward; any other count throws
            // instead of trying again.
            if (items.Count != 1) throw new InvalidOperationException(
                "Native supply materialization changed its promised count; retain the started intent without reroll.");
            ValidateMaterialized(items[0], reward, context);
            return items[0];
        }

        internal static void ValidateMaterialized(ItemDrop.ItemData item, LootDrops.Reward expected, LootDrops.Context context)
        {
            // The item must come from the expected prefab with a stack of 1. It also must not be
            // the prefab's own ItemData object (a reference comparison), so a fresh instance is
            // required.
            if (item?.m_dropPrefab == null || item.m_dropPrefab != expected.Prefab
                || item.m_stack != 1 || item == expected.Prefab.GetComponent<ItemDrop>()?.m_itemData)
                throw new InvalidOperationException(
                    "Native supply identity/count differs from its prepared reward; no substitute or reroll is authorized.");
            string prefab = item.m_dropPrefab.name;
            // Rewards flagged as gear, jewel or unique are rejected even when the prefab is a
            // handled supply.
            if (!Handles(prefab) || expected.Gear || expected.Jewel || expected.Unique)
                throw new InvalidOperationException("Unsupported native supply result.");
            // An uncut gem's quality must equal the rank derived from the context level.
            if (GemItems.IsUncut(prefab) && item.m_quality != GemItems.RankForLevel(context.Level))
                throw new InvalidOperationException("Native uncut gem rank was not initialized.");
            if (prefab == "PT_EnchantScroll")
            {
                // The scroll's "pt.scroll" value must match the prepared one exactly, start with
                // "theme:" and not already be known to the gate. The item must also have no
                // "pt.scroll.for" key.
                if (expected.Data == null || !expected.Data.TryGetValue("pt.scroll", out string scroll)
                    || item.m_customData == null || !item.m_customData.TryGetValue("pt.scroll", out string actual)
                    || actual != scroll || !scroll.StartsWith("theme:", StringComparison.Ordinal)
                    || EnchantLoot.Known(context.Gate, scroll) || item.m_customData.ContainsKey("pt.scroll.for"))
                    throw new InvalidOperationException(
                        "Native themed scroll payload is missing, changed or already learned.");
            }
        }

        /// <summary>
        /// One weighted option in a pool. Scroll is set only for enchantment scrolls, where several
        /// candidates share the same Id.
        /// </summary>
        private sealed class Candidate
        {
            internal string Id = "";
            internal float Weight;
            internal string Scroll;
        }

        private static List<Candidate> Pool(LootDrops.Context context, string category,
            bool authorizedPurchase = false)
        {
            LootCatalog.Ensure();
            var pool = new List<Candidate>();
            if (category == "alloys")
            {
                // Bitmask of defeated bosses: boss id n sets bit n-1, because subtraction binds
                // tighter than the shift. Defeating bosses 1 and 3 gives 0b101 = 5.
                int defeats = 0;
                if (!authorizedPurchase && context.Gate != null)
                {
                    for (int id = 1; id <= 8; id++)
                        if (context.Gate.HaveUniqueKey(ServerBossProgression.DefeatKey(id))) defeats |= 1 << id - 1;
                }
                foreach (string id in Pov6SupplyDefinitions.AlloyIds)
                {
                    AlloyDef alloy = Defs.Alloy(id);
                    // An alloy needs a positive weight, a prefab that passes Bound, and either an
                    // authorized purchase or an unlock for this level and defeat mask.
                    if (alloy != null && Positive(alloy.Weight)
                        && (authorizedPurchase
                            || Pov6SupplyDefinitions.AlloyRewardUnlocked(id, context.Level, defeats))
                        && Bound(id))
                        pool.Add(new Candidate { Id = id, Weight = alloy.Weight });
                }
            }
            else if (category == "glyphs")
            {
                // A glyph chance that is zero, negative or not finite yields an empty pool for
                // every glyph.
                if (!Positive(GlyphLoot.Chance(context))) return pool;
                int tier = GlyphLoot.Stage(context);
                foreach (string id in Pov6SupplyDefinitions.GlyphIds)
                {
                    GlyphDef glyph = Defs.Glyph(id);
                    if (glyph != null && Bound(id))
                    {
                        // args[2] starts at 0f and receives the weight written back by the
                        // reflected by-ref parameter. The glyph is added only if the call returns
                        // true and that weight is positive.
                        var args = new object[] { glyph, tier, 0f };
                        if (Equals(GlyphOpen.Invoke(null, args), true)
                            && args[2] is float weight && Positive(weight))
                            pool.Add(new Candidate { Id = id, Weight = weight });
                    }
                }
            }
            else if (category == "uncut_gems"
                || category == "awakening_chisels")
            {
                // A non-positive currency multiplier empties the pool for both gems and chisels.
                if (!Positive(LootSystem.CurrencyMultiplier)) return pool;
                foreach (LootCatalog.CurrencyDef item in LootCatalog.Currency)
                {
                    // Currency definitions from other categories are skipped, along with corrupted
                    // ones, non-positive weights, levels outside MinLevel..MaxLevel, and prefabs
                    // that fail Bound.
                    if (Pov6SupplyDefinitions.CategoryForPrefab(item.Id) != category
                        || !Positive(item.Weight) || item.Corrupted
                        || context.Level < item.MinLevel || context.Level > item.MaxLevel
                        || !Bound(item.Id)) continue;
                    // Both reflected checks, one for the source and one for the currency group's
                    // gate, must return exactly true.
                    if (Equals(CurrencyHere.Invoke(null, new object[] { context, item }), true)
                        && Equals(CurrencyOpen.Invoke(null, new object[]
                        {
                            context, LootSystem.GateOf(LootSystem.Group.Currency), item
                        }), true))
                        pool.Add(new Candidate { Id = item.Id, Weight = item.Weight });
                }
            }
            else if (category == "enchantment_scrolls")
            {
                // The scroll prefab must pass Bound, and the reflected chance must be a positive
                // float; otherwise the pool stays empty.
                if (!Bound("PT_EnchantScroll")
                    || !(ScrollChance.Invoke(null, new object[] { context }) is float chance)
                    || !Positive(chance)) return pool;
                int level = EnchantLoot.LevelOf(GlyphLoot.Stage(context));
                foreach (Enchants.Theme theme in Enchants.Themes)
                {
                    // A theme is skipped if the gate's level in it already meets the target level,
                    // or if it has no enchant rows.
                    if (theme == null || Enchants.Level(context.Gate, theme) >= level
                        || !Enchants.Rows.Any(row => row.Theme == theme)) continue;
                    // One candidate per remaining theme, all with weight 1, told apart by the
                    // payload. A theme with id x at level 3 gives "theme:x:3".
                    string scroll = "theme:" + theme.Id + ":" +
                        level.ToString(CultureInfo.InvariantCulture);
                    if (!EnchantLoot.Known(context.Gate, scroll))
                        pool.Add(new Candidate
                        {
                            Id = "PT_EnchantScroll", Weight = 1f, Scroll = scroll
                        });
                }
            }
            // The weight sum is taken in double so it can be compared against float.MaxValue
            // without overflowing.
            if (pool.Count > 256 || pool.Sum(entry => (double)entry.Weight) > float.MaxValue)
                throw new InvalidOperationException("Native supply candidates exceed their inspected bound.");
            // Ordinal ordering by Id, then Scroll, makes the pool order independent of enumeration
            // order, so the same random state picks the same entry.
            return pool.OrderBy(entry => entry.Id, StringComparer.Ordinal)
                .ThenBy(entry => entry.Scroll ?? "", StringComparer.Ordinal).ToList();
        }

        private static LootDrops.Reward Select(List<Candidate> pool, System.Random rng)
        {
            if (pool.Count == 0) throw new InvalidOperationException(
                "Native supply candidates changed after preparation; retain intent without reroll.");
            // Weighted pick. With weights 1 and 3 the total is 4; NextDouble 0.5 gives a target of
            // 2, which is 1 after the first entry and -1 after the second, so the second is
            // chosen.
            double total = pool.Sum(entry => (double)entry.Weight);
            double target = rng.NextDouble() * total;
            // Fallback for when rounding leaves the target slightly above zero after the last
            // subtraction.
            Candidate chosen = pool[pool.Count - 1];
            foreach (Candidate entry in pool)
            {
                target -= entry.Weight;
                if (target <= 0) { chosen = entry; break; }
            }
            var reward = new LootDrops.Reward
            {
                Prefab = ObjectDB.instance.GetItemPrefab(chosen.Id),
                Stack = 1
            };
            // Only scroll candidates carry data, under the same "pt.scroll" key that
            // ValidateMaterialized checks.
            if (chosen.Scroll != null)
                reward.Data = new Dictionary<string, string> { ["pt.scroll"] = chosen.Scroll };
            return reward;
        }

        private static bool Positive(float value)
        {
            // Rejects zero, negative values, NaN and both infinities.
            return value > 0 && !float.IsNaN(value) && !float.IsInfinity(value);
        }

        private static MethodInfo Required(Type type, string name, Type returns, params Type[] arguments)
        {
            // Looks the method up by name and parameter types, then also requires it to be static
            // with exactly the given return type.
            MethodInfo method = AccessTools.Method(type, name, arguments)
                ?? throw new MissingMethodException(type.FullName, name);
            if (!method.IsStatic || method.ReturnType != returns)
                throw new MissingMethodException(type.FullName, name);
            return method;
        }

        internal static bool Bound(string id)
        {
            ItemDrop.ItemData.SharedData shared = ObjectDB.instance.GetItemPrefab(id)?
                .GetComponent<ItemDrop>()?.m_itemData?.m_shared;
            // An id qualifies only if its prefab is registered with shared item data, is not a
            // quest item, has a positive stack size and at least one icon, is not blocked by
            // LootFilter and is not a CurrencyMakers key.
            return shared != null && !shared.m_questItem && shared.m_maxStackSize > 0
                && shared.m_icons != null && shared.m_icons.Length > 0 && !LootFilter.Blocked(id)
                && !LootCatalog.CurrencyMakers.ContainsKey(id);
        }
    }
}
