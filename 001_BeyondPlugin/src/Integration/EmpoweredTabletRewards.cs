/*
 * Adds extra loot to runs whose plan carries empowered Tablet stats: a chance of a fresh Tablet on
 * a named death, extra rune-currency rolls added to an existing reward list, and a full seeded
 * chest reward set built from native LootDrops helpers reached by reflection. Those helpers are
 * resolved once, by name and exact signature, when the class initializes. Two Harmony patches wrap
 * LootDrops.Roll and LootDrops.Materialize. The prefix raises the context's quantity and rarity
 * from the plan, and the finalizer restores the saved values whether or not the call threw. A
 * per-thread list of raised contexts keeps nested calls from applying the bonus twice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Beyond.Core;
using PassiveTree;
using PassiveTree.Loot;
using UnityEngine;

namespace Beyond.Plugin.Integration
{
    internal static class EmpoweredTabletRewards
    {
        /// <summary>
        /// Earliest unscaled time at which Warn may log again, so repeated failures produce at most
        /// one message every 10 seconds.
        /// </summary>
        private static float _nextWarning;
        /// <summary>
        /// Contexts currently raised on this thread; ThreadStatic gives each thread its own list,
        /// which Begin creates lazily.
        /// </summary>
        [ThreadStatic] private static List<LootDrops.Context> _scoped;
        /// <summary>
        /// These are static initializers, so if any Required call throws, the first use of the
        /// class fails with a TypeInitializationException instead of failing later at Invoke.
        /// </summary>
        private static readonly System.Reflection.MethodInfo CurrencyHere = Required("CurrencyHere", typeof(bool), typeof(LootDrops.Context), typeof(LootCatalog.CurrencyDef));
        private static readonly System.Reflection.MethodInfo CurrencyOpen = Required("CurrencyOpen", typeof(bool), typeof(LootDrops.Context), typeof(LootSystem.Gate), typeof(LootCatalog.CurrencyDef));
        private static readonly System.Reflection.MethodInfo CurrencyOf = Required("CurrencyOf", typeof(LootDrops.Reward), typeof(LootDrops.Context), typeof(LootCatalog.CurrencyDef), typeof(System.Random));
        private static readonly System.Reflection.MethodInfo GearPool = Required("GearPool", typeof(List<GameObject>), typeof(Player));
        private static readonly System.Reflection.MethodInfo GearReward = Required("GearReward", typeof(LootDrops.Reward), typeof(LootDrops.Context), typeof(List<GameObject>), typeof(System.Random));
        private static readonly System.Reflection.MethodInfo JewelReward = Required("JewelReward", typeof(LootDrops.Reward), typeof(LootDrops.Context), typeof(System.Random));
        private static readonly System.Reflection.MethodInfo UniquePool = Required("UniquePool", typeof(List<LootCatalog.EntryDef>), typeof(LootDrops.Context));
        private static readonly System.Reflection.MethodInfo Entry = Required("Entry", typeof(LootDrops.Reward), typeof(List<LootCatalog.EntryDef>), typeof(System.Random), typeof(bool), typeof(float));

        /// <summary>
        /// Rejects instance methods and mismatched return types so that the null-target Invoke
        /// calls and the casts on their results below are valid.
        /// </summary>
        private static System.Reflection.MethodInfo Required(string name, Type result, params Type[] args)
        {
            var method = AccessTools.Method(typeof(LootDrops), name, args);
            if (method == null || !method.IsStatic || method.ReturnType != result) throw new System.MissingMethodException("Unsupported native Tablet reward helper: " + name);
            return method;
        }

        /// <summary>
        /// Requires the dungeon-chest source to have a finite positive Lambda and finite,
        /// non-negative gear, currency and jewel shares with a positive sum; otherwise it throws
        /// before any chest reward is computed.
        /// </summary>
        internal static void Validate()
        {
            LootCatalog.Ensure();
            if (!LootCatalog.Sources.TryGetValue("dungeon-chest", out var source) || !float.IsFinite(source.Lambda) || source.Lambda <= 0f || !float.IsFinite(source.Gear + source.Currency + source.Jewel) || source.Gear < 0f || source.Currency < 0f || source.Jewel < 0f || source.Gear + source.Currency + source.Jewel <= 0f) throw new System.InvalidOperationException("Native dungeon treasure source is unavailable; Tablet rewards cannot be prepared.");
        }

        /// <summary>
        /// Aggregates are in basis points: an aggregate of 2500 gives 1 + 0.25 = 1.25.
        /// </summary>
        internal static float Multiplier(RiftPlan plan, EmpoweredTabletStat stat) => 1f + EmpoweredTabletRules.Aggregate(plan.Request.Empowered, stat) / 10000f;
        internal static float GoldMultiplier(RiftPlan plan) => Multiplier(plan, EmpoweredTabletStat.Gold);
        /// <summary>
        /// Additive rarity; BossRarity counts only when boss is true, so Rarity 1000 plus
        /// BossRarity 500 on a boss gives 0.15.
        /// </summary>
        internal static float RarityBonus(RiftPlan plan, bool boss) => (EmpoweredTabletRules.Aggregate(plan.Request.Empowered, EmpoweredTabletStat.Rarity) + (boss ? EmpoweredTabletRules.Aggregate(plan.Request.Empowered, EmpoweredTabletStat.BossRarity) : 0)) / 10000f;

        /// <summary>
        /// Returns without effect for cheated or unnamed deaths, ineligible tiers, disabled or
        /// zero-rate loot, a currency group that disallows boss, or a list already holding 384
        /// items.
        /// </summary>
        internal static void MaybeAddTablet(List<ItemDrop.ItemData> items, System.Random rng, RiftLootBridge.Profile profile)
        {
            if (profile.Cheated || !profile.Actor.Named || !EmpoweredTabletDropRules.EligibleTier(profile.Tier) || LootSystem.Disabled || LootSystem.DropRate <= 0f || !LootSystem.Allows(LootSystem.Group.Currency, "boss") || items.Count >= 384) return;
            // ChanceBasisPoints of 250 gives 0.025. NextDouble is in [0,1), so a chance of 0 never
            // drops and a chance of 1 or more always does.
            double chance = EmpoweredTabletDropRules.ChanceBasisPoints(profile.Plan.Request, profile.Actor.Named, profile.Cheated) / 10000d;
            if (rng.NextDouble() >= chance) return;
            // Add is the last step, so any failure before it leaves the items list untouched and
            // is only logged through the throttled Warn.
            try
            {
                var item = EmpoweredTabletItem.CreateRolled(EmpoweredTabletDropRules.RollBaseTier(profile.Plan.Request.Rank, rng), rng);
                if (EmpoweredTabletItem.IsUber(item) || ItemCorruption.Is(item)) throw new System.InvalidOperationException("A fresh normal Tablet drop cannot be corrupted.");
                // The item's own cheated flag is saved and written back so origin tagging cannot
                // change it.
                bool cheated = item.m_cheated; BeyondItemOrigin.Created(item, "loot", profile.Run); item.m_cheated = cheated;
                items.Add(item);
            }
            catch (Exception error) { Warn("Fresh Tablet opportunity was unavailable; existing death rewards retained. " + error.GetBaseException().Message); }
        }

        /// <summary>
        /// Expected extra runes = Lambda × quantity × currency share × 0.15625 × currency
        /// multiplier × rune share of pool weight × tablet/10000. For example, 2 × 1 × 0.5 ×
        /// 0.15625 × 1 × 0.2 × 0.5 = 0.015625.
        /// </summary>
        internal static void AddRuneOpportunities(LootDrops.Context context, List<LootDrops.Reward> rewards, System.Random rng, RiftPlan plan, System.Func<string, bool> permitted, int maximum = 384)
        {
            int tablet = EmpoweredTabletRules.Aggregate(plan.Request.Empowered, EmpoweredTabletStat.Runes);
            if (tablet == 0 || LootSystem.Disabled || LootSystem.DropRate <= 0f || !LootSystem.Allows(LootSystem.Group.Currency, context.Source) || !LootCatalog.Sources.TryGetValue(context.Source, out var source)) return;
            // Chest event ids make CurrencyPool drop CurrencyStack runes from the pool.
            bool chest = context.EventId?.StartsWith("tablet-chest:", StringComparison.Ordinal) == true;
            var pool = CurrencyPool(context, permitted, chest);
            // Selection below draws only from this rune subset, while the full pool's weight
            // serves as the denominator of the rune share.
            var common = pool.FindAll(entry => Runes.IsCurrency(ObjectDB.instance.GetItemPrefab(entry.Id).GetComponent<ItemDrop>().m_itemData));
            double currencyWeight = pool.Sum(entry => entry.Weight);
            double runeWeight = common.Sum(entry => entry.Weight);
            // Both sums must be positive: a zero currency weight would divide by zero, and a zero
            // rune weight leaves nothing to select.
            if (currencyWeight <= 0d || runeWeight <= 0d) return;
            double runeOpportunities = source.Currency / Math.Max(0.0001f, source.Gear + source.Currency + source.Jewel);
            double weight = source.Lambda * Math.Max(0f, context.Quantity) * runeOpportunities * 0.125 * 1.25 * Math.Max(0f, LootSystem.CurrencyMultiplier) * (runeWeight / currencyWeight) * tablet / 10000d;
            // The draw is capped at 16, and the loop also stops once the reward list reaches
            // maximum.
            for (int count = Poisson(weight, rng, 16); count > 0 && rewards.Count < maximum; count--)
            {
                var reward = SelectCurrency(context, common, rng);
                if (reward != null) rewards.Add(reward);
            }
        }

        /// <summary>
        /// Builds one chest's items from a seed tied to run, room and index. It throws if RiftWalk
        /// cannot supply the shared context and boss tier.
        /// </summary>
        internal static IReadOnlyList<ItemDrop.ItemData> CreateChestItems(RiftPlan plan, string run, long room, int index, long character)
        {
            LootDrops.Context context = default; int bossTier = 0;
            if (!(BeyondPlugin.Instance?.RiftWalk?.TryTabletChestRewardContext(plan, run, room, index, character, out context, out bossTier) ?? false)) throw new System.InvalidOperationException("Exact shared Tablet treasure authority is unavailable.");
            Validate();
            if (LootSystem.Disabled || LootSystem.DropRate <= 0f) return Array.Empty<ItemDrop.ItemData>();
            string identity = EmpoweredTabletChestRules.Identity(run, room, index);
            // The first 8 hex characters of the identity seed the generator, so the same run, room
            // and index replay the same random sequence.
            var rng = new System.Random(int.Parse(identity.Substring(0, 8), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture));
            var rewards = new List<LootDrops.Reward>();
            // The 0.0001 floor guards the division. With Lambda 4, quantity 1.5 and shares 3/1/1,
            // drops = 6, gear = 3.6 and currency = 1.2.
            var source = LootCatalog.Sources[context.Source]; double total = Math.Max(0.0001f, source.Gear + source.Currency + source.Jewel); double drops = source.Lambda * Math.Max(0f, context.Quantity);
            double gear = drops * source.Gear / total, currency = drops * source.Currency / total;
            var pool = CurrencyPool(context, id => id != "PT_Jewel_WombOfCorruption" && BossLootProgression.AllowsTier(id, bossTier) && !LootFilter.Blocked(id), true);
            if (LootSystem.Allows(LootSystem.Group.Currency, context.Source))
            {
                // Sixteen is both the per-group draw cap and the overall reward cap shared by
                // every group below.
                for (int count = Poisson(currency * 0.125 * 1.25 * Math.Max(0f, LootSystem.CurrencyMultiplier), rng, 16); count > 0 && rewards.Count < 16; count--)
                {
                    var reward = SelectCurrency(context, pool, rng);
                    if (reward != null) rewards.Add(reward);
                }
            }
            // Rune extras run after ordinary currency on the same generator, so they only fill
            // whatever room is left under 16.
            AddRuneOpportunities(context, rewards, rng, plan, id => id != "PT_Jewel_WombOfCorruption" && BossLootProgression.AllowsTier(id, bossTier) && !LootFilter.Blocked(id), 16);
            if (LootSystem.Allows(LootSystem.Group.Unique, context.Source))
            {
                // The local function id is declared further down; C# allows calling a local
                // function before its declaration.
                var uniques = ((List<LootCatalog.EntryDef>)UniquePool.Invoke(null, new object[] { context })).FindAll(entry => id(entry.Id) && NativeUniqueRewards.ReadyForGeneric(entry.Id));
                // Expected uniques = gear × UniqueChance × (1 + rarity curve) × the Unique
                // multiplier; the loop stops early when no eligible unique remains.
                for (int count = Poisson(gear * LootCatalog.UniqueChance * (1 + LootRoller.Curve(context.Rarity)) * Multiplier(plan, EmpoweredTabletStat.Unique), rng, 8); count > 0 && rewards.Count < 16 && uniques.Count > 0; count--)
                {
                    if (Entry.Invoke(null, new object[] { uniques, rng, true, LootCatalog.UniqueWeightFloor }) is LootDrops.Reward reward) rewards.Add(reward);
                }
            }
            if (LootSystem.Allows(LootSystem.Group.Gems, context.Source))
            {
                // Jewels are filtered after rolling, by the rolled prefab's name.
                for (int count = Poisson(drops * source.Jewel / total * Math.Max(0f, LootSystem.GemMultiplier), rng, 16); count > 0 && rewards.Count < 16; count--)
                    if (JewelReward.Invoke(null, new object[] { context, rng }) is LootDrops.Reward reward && reward.Prefab != null && id(reward.Prefab.name)) rewards.Add(reward);
            }

            // Shared permission test: excludes that one jewel id, ids outside the boss tier, and
            // ids blocked by the loot filter.
            bool id(string value) => value != "PT_Jewel_WombOfCorruption" && BossLootProgression.AllowsTier(value, bossTier) && !LootFilter.Blocked(value);
            if (LootSystem.Allows(LootSystem.Group.Gear, context.Source))
            {
                List<GameObject> gearPool;
                // The gear pool is gathered inside an equipment scope whose floor comes from the
                // rank and balance rule, with a null player argument; the scope ends once the pool
                // is built.
                using (EquipmentLootScope.Context(RiftTierProgression.LootFloor(plan.Request.Rank, plan.Request.BalanceRule)))
                    gearPool = ((List<GameObject>)GearPool.Invoke(null, new object[] { null })).FindAll(prefab => prefab != null && id(prefab.name));
                // Number of gear rolls per gear opportunity; its fractional part becomes the
                // chance of one extra roll.
                double each = LootSystem.DropRate * LootRoller.MagicPlusBoost(context.Level, context.Rarity) * 3.5d;
                for (int count = Poisson(gear, rng, 32); count > 0 && rewards.Count < 16 && gearPool.Count > 0; count--)
                {
                    // For each = 2.3 this gives 2 rolls, plus 1 more with probability 0.3. For
                    // each = 5 it gives min(4, 4 + 0) = 4.
                    int limit = Math.Min(4, (int)Math.Floor(Math.Min(4d, each)) + (rng.NextDouble() < each - Math.Floor(each) ? 1 : 0));
                    for (int repeat = 0; repeat < limit && rewards.Count < 16; repeat++)
                        if (GearReward.Invoke(null, new object[] { context, gearPool, rng }) is LootDrops.Reward reward) rewards.Add(reward);
                }
            }
            // This call passes through the MaterializeScope patch below, which can raise rarity
            // but never quantity.
            var items = LootDrops.Materialize(context, rewards, rng);
            // Materialization must not exceed 16 items or introduce any prefab that id rejects.
            if (items.Count > 16 || items.Any(item => item?.m_dropPrefab == null || !id(item.m_dropPrefab.name))) throw new System.InvalidOperationException("Native Tablet treasure materialization changed the permitted publication set.");
            var nativeUnique = new HashSet<ItemDrop.ItemData>();
            // Non-unique items and initialized uniques receive chest affixes; initialized uniques
            // also get a lucky roll with 1 + BossLucky. Uniques that are not initialized are set
            // aside and skip both affixes and origin tagging.
            foreach (var fresh in items)
            {
                RiftItemLevels.ApplyFresh(fresh, plan.Request);
                if (Rarity.Of(fresh) != ItemRarity.Unique || NativeUniqueRewards.Initialized(fresh)) { RiftAffixRewards.ApplyTabletChest(fresh, rng, plan); if (Rarity.Of(fresh) == ItemRarity.Unique && NativeUniqueRewards.Initialized(fresh)) RiftLootBridge.LuckyFresh(fresh, rng, 1 + EmpoweredTabletRules.Aggregate(plan.Request.Empowered, EmpoweredTabletStat.BossLucky)); } else nativeUnique.Add(fresh);
            }
            // Receives the chest identity and the set-aside uniques so that it can treat them
            // separately.
            RiftPotentialRewards.ApplyTabletChest(items, plan, identity, nativeUnique);
            foreach (var fresh in items) if (!nativeUnique.Contains(fresh)) { bool cheated = fresh.m_cheated; BeyondItemOrigin.Created(fresh, "loot", run); fresh.m_cheated = cheated; }
            return items;
        }

        /// <summary>
        /// Skips entries with a bad weight, a level range that excludes the context, corruption not
        /// allowed by the context, invalid stacks, a currency maker, filtered ids, and entries the
        /// native availability or gate checks reject.
        /// </summary>
        private static List<LootCatalog.CurrencyDef> CurrencyPool(LootDrops.Context context, System.Func<string, bool> permitted, bool chest)
        {
            LootCatalog.Ensure(); var ordinary = new List<LootCatalog.CurrencyDef>();
            foreach (var entry in LootCatalog.Currency)
            {
                var data = ObjectDB.instance?.GetItemPrefab(entry.Id)?.GetComponent<ItemDrop>()?.m_itemData;
                if (!float.IsFinite(entry.Weight) || entry.Weight <= 0f || entry.Corrupted && !context.Corrupted || context.Level < entry.MinLevel || context.Level > entry.MaxLevel || data?.m_shared == null || data.m_shared.m_questItem || entry.StackMin < 1 || entry.StackMax < entry.StackMin || entry.StackMax == int.MaxValue || LootCatalog.CurrencyMakers.ContainsKey(entry.Id) || LootFilter.Blocked(entry.Id) || !permitted(entry.Id) || chest && Runes.All.Exists(kind => kind.Id == entry.Id && kind.Cat == Runes.RuneCat.CurrencyStack) || !Equals(CurrencyHere.Invoke(null, new object[] { context, entry }), true) || !Equals(CurrencyOpen.Invoke(null, new object[] { context, LootSystem.GateOf(LootSystem.Group.Currency), entry }), true)) continue;
                ordinary.Add(entry);
            }
            // A pool larger than 2048 entries is treated as an error.
            if (ordinary.Count > 2048) throw new System.InvalidOperationException("Unbounded native Tablet currency pool.");
            return ordinary;
        }
        /// <summary>
        /// Returns null when RiftCurrencySelection yields a negative index; callers skip null
        /// rewards.
        /// </summary>
        private static LootDrops.Reward SelectCurrency(LootDrops.Context context, List<LootCatalog.CurrencyDef> pool, System.Random rng)
        {
            int index = RiftCurrencySelection.Select(pool.Select(entry => new RiftCurrencySelection.Entry(entry.Family, entry.Tier, entry.Weight)).ToArray(), LootRoller.Curve(context.Rarity), rng);
            return index >= 0 ? (LootDrops.Reward)CurrencyOf.Invoke(null, new object[] { context, pool[index], rng }) : null;
        }
        /// <summary>
        /// Uses Knuth's product method. Zero, negative and NaN inputs yield 0, infinity throws, and
        /// a lambda above twice the maximum returns the maximum without sampling.
        /// </summary>
        private static int Poisson(double lambda, System.Random rng, int maximum)
        {
            if (!(lambda > 0d)) return 0; if (!double.IsFinite(lambda)) throw new System.InvalidOperationException("Invalid native Tablet opportunity weight."); if (lambda > maximum * 2) return maximum; double limit = Math.Exp(-lambda), product = 1d; int count = 0;
            // For lambda 1 the limit is about 0.368. Draws of 0.5 then 0.6 give products 0.5 and
            // 0.3, so the loop stops at count 2 and the result is 1.
            do { product *= rng.NextDouble(); count++; } while (product > limit && count <= maximum);
            return Math.Min(maximum, count - 1);
        }
        private static void Warn(string message)
        {
            // Messages arriving within 10 seconds of the last logged one are dropped, not queued.
            if (Time.unscaledTime < _nextWarning) return; _nextWarning = Time.unscaledTime + 10f; BeyondPlugin.Instance?.LoggerForWorld("Tablet rewards: " + message);
        }

        /// <summary>
        /// Always records the original values, but raises them only when the context is not already
        /// scoped, resolves to a non-cheated profile, and has empowered stats.
        /// </summary>
        private static void Begin(LootDrops.Context context, bool quantity, out NativeScope __state)
        {
            __state = new NativeScope { Context = context, Quantity = context.Quantity, Rarity = context.Rarity };
            // The scoped check stops a nested Roll or Materialize on the same context from
            // stacking the bonus.
            if ((_scoped?.Contains(context) ?? false) || !RiftLootBridge.TryContext(context, out var profile) || profile.Cheated || profile.Plan.Request.Empowered == null) return;
            // Quantity is raised only for Roll; Materialize gets the rarity bonus alone.
            float quantityValue = quantity ? context.Quantity * Multiplier(profile.Plan, EmpoweredTabletStat.LootQuantity) : context.Quantity;
            float rarityValue = context.Rarity + RarityBonus(profile.Plan, profile.Actor.Named);
            // Applied stays false here, so End writes nothing back.
            if (!float.IsFinite(quantityValue) || !float.IsFinite(rarityValue)) { Warn("Native quantity/rarity exceeds its finite range; this source retained its original values."); return; }
            (_scoped ??= new List<LootDrops.Context>()).Add(context); __state.Applied = true;
            context.Quantity = quantityValue; context.Rarity = rarityValue;
        }
        /// <summary>
        /// Returning the incoming exception unchanged lets Harmony rethrow it, while the saved
        /// values are still restored first.
        /// </summary>
        private static Exception End(NativeScope __state, Exception __exception)
        {
            if (__state != null && __state.Applied) { __state.Context.Quantity = __state.Quantity; __state.Context.Rarity = __state.Rarity; _scoped?.Remove(__state.Context); } return __exception;
        }
        /// <summary>
        /// Saved originals for one patched call, carried from Prefix to Finalizer through Harmony's
        /// __state.
        /// </summary>
        private sealed class NativeScope { internal LootDrops.Context Context; internal float Quantity, Rarity; internal bool Applied; }

        /// <summary>
        /// Low priority makes this prefix run after prefixes of normal priority.
        /// </summary>
        [HarmonyPatch(typeof(LootDrops), nameof(LootDrops.Roll))]
        private static class RollScope
        {
            [HarmonyPriority(Priority.Low)] private static void Prefix(LootDrops.Context ctx, out NativeScope __state) => Begin(ctx, true, out __state);
            private static Exception Finalizer(NativeScope __state, Exception __exception) => End(__state, __exception);
        }
        /// <summary>
        /// Same scope for Materialize, but with quantity left unchanged.
        /// </summary>
        [HarmonyPatch(typeof(LootDrops), nameof(LootDrops.Materialize))]
        private static class MaterializeScope
        {
            [HarmonyPriority(Priority.Low)] private static void Prefix(LootDrops.Context ctx, out NativeScope __state) => Begin(ctx, false, out __state);
            private static Exception Finalizer(NativeScope __state, Exception __exception) => End(__state, __exception);
        }
    }
}
