/*
 * Harmony prefix that takes over LootDrops.CurrencyReward for Rift kills, so that Rift sigil rules
 * decide which currency may drop. Catalog currencies are filtered by weight, sigil rules,
 * corruption, placement and gate. Rift sigils missing from the catalog are added as synthetic
 * sigil entries. One entry is then picked by weight through RiftCurrencySelection and turned into
 * a reward by the reflected CurrencyOf helper. If the context is not an eligible Rift profile, the
 * original method runs. Validate and FilterFresh apply the same sigil definitions to registration
 * checks and to rewards that were already rolled.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Beyond.Core;
using HarmonyLib;

namespace Beyond.Plugin.Integration
{
    [HarmonyPatch]
    internal static class RiftSigilDrops
    {
        /// <summary>
        /// Private LootDrops helpers are bound once as typed delegates during static
        /// initialization. A missing helper or a wrong return type throws from Required, so the
        /// class fails to initialize instead of failing midway through a roll.
        /// </summary>
        private static readonly Func<PassiveTree.Loot.LootDrops.Context,
            PassiveTree.Loot.LootCatalog.CurrencyDef, bool> CurrencyHere =
            (Func<PassiveTree.Loot.LootDrops.Context,
                PassiveTree.Loot.LootCatalog.CurrencyDef, bool>)Required(
                "CurrencyHere", typeof(bool), typeof(PassiveTree.Loot.LootDrops.Context),
                typeof(PassiveTree.Loot.LootCatalog.CurrencyDef))
                .CreateDelegate(typeof(Func<PassiveTree.Loot.LootDrops.Context,
                    PassiveTree.Loot.LootCatalog.CurrencyDef, bool>));
        private static readonly Func<PassiveTree.Loot.LootDrops.Context,
            PassiveTree.Loot.LootSystem.Gate, PassiveTree.Loot.LootCatalog.CurrencyDef, bool> CurrencyOpen =
            (Func<PassiveTree.Loot.LootDrops.Context,
                PassiveTree.Loot.LootSystem.Gate, PassiveTree.Loot.LootCatalog.CurrencyDef, bool>)Required(
                "CurrencyOpen", typeof(bool), typeof(PassiveTree.Loot.LootDrops.Context),
                typeof(PassiveTree.Loot.LootSystem.Gate),
                typeof(PassiveTree.Loot.LootCatalog.CurrencyDef))
                .CreateDelegate(typeof(Func<PassiveTree.Loot.LootDrops.Context,
                    PassiveTree.Loot.LootSystem.Gate,
                    PassiveTree.Loot.LootCatalog.CurrencyDef, bool>));
        private static readonly Func<PassiveTree.Loot.LootDrops.Context,
            PassiveTree.Loot.LootCatalog.CurrencyDef, Random,
            PassiveTree.Loot.LootDrops.Reward> CurrencyOf =
            (Func<PassiveTree.Loot.LootDrops.Context,
                PassiveTree.Loot.LootCatalog.CurrencyDef, Random,
                PassiveTree.Loot.LootDrops.Reward>)Required(
                "CurrencyOf", typeof(PassiveTree.Loot.LootDrops.Reward),
                typeof(PassiveTree.Loot.LootDrops.Context),
                typeof(PassiveTree.Loot.LootCatalog.CurrencyDef),
                typeof(Random))
                .CreateDelegate(typeof(Func<PassiveTree.Loot.LootDrops.Context,
                    PassiveTree.Loot.LootCatalog.CurrencyDef, Random,
                    PassiveTree.Loot.LootDrops.Reward>));

        /// <summary>
        /// Matches by exact parameter types on LootDrops and also checks the return type, so an
        /// overload with the same parameters but a different result is rejected.
        /// </summary>
        private static MethodInfo Required(string name, Type result, params Type[] args)
        {
            MethodInfo method = AccessTools.Method(typeof(PassiveTree.Loot.LootDrops), name, args, null);
            if (method == null || method.ReturnType != result)
                throw new MissingMethodException("Unsupported PoV sigil currency helper: " + name);
            return method;
        }

        /// <summary>
        /// Harmony patches the CurrencyReward(Context, Random) overload selected here.
        /// </summary>
        private static MethodBase TargetMethod()
            => Required("CurrencyReward", typeof(PassiveTree.Loot.LootDrops.Reward),
                typeof(PassiveTree.Loot.LootDrops.Context), typeof(Random));

        /// <summary>
        /// For each Rift sigil the check requires: a Primal rune with the same id, an ItemDrop
        /// prefab in ObjectDB, a boss sigil known to the loot library, and a rune recipe that lists
        /// the sigil's essence. Whether the recipe lists corrupted azurite dust must also equal the
        /// sigil's Corrupted flag. The first sigil that fails throws; an empty rule list passes.
        /// </summary>
        internal static void Validate()
        {
            foreach (RiftSigilRules.Definition sigil in RiftSigilRules.All)
            {
                PassiveTree.Runes.Kind rune = PassiveTree.Runes.All.Find(row => row.Id == sigil.Id &&
                    row.Cat == PassiveTree.Runes.RuneCat.Primal);
                if (rune != null)
                {
                    // If ObjectDB is not ready, server is null and the sigil is reported as
                    // unsupported.
                    ItemDrop server = ObjectDB.instance?.GetItemPrefab(sigil.Id)?.GetComponent<ItemDrop>();
                    if (server != null && PassiveTree.Loot.BossSigils.Known(sigil.Id) &&
                        RecipeContains(rune.Recipe, sigil.Essence) &&
                        RecipeContains(rune.Recipe, "PT_CorruptedAzuriteDust") == sigil.Corrupted)
                        continue;
                }
                throw new InvalidOperationException(
                    "Unsupported native Rift sigil registration or socket recipe: " + sigil.Id);
            }
        }

        /// <summary>
        /// The recipe is split on commas, and each entry must start with the id plus a colon.
        /// "PT_X:2,PT_Y:1" matches PT_X, but "PT_XL:1" does not match PT_X. A null recipe becomes
        /// one empty entry and returns false.
        /// </summary>
        private static bool RecipeContains(string recipe, string id)
        {
            foreach (string requirement in (recipe ?? "").Split(','))
                if (requirement.StartsWith(id + ":", StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>
        /// Returning true lets the original CurrencyReward run. Returning false replaces it with
        /// __result, which may be null.
        /// </summary>
        private static bool Prefix(PassiveTree.Loot.LootDrops.Context ctx, Random rng,
                                   ref PassiveTree.Loot.LootDrops.Reward __result)
        {
            RiftLootBridge.Profile profile;
            // The original runs for anything other than a named, uncheated Rift actor with a gate,
            // or when loot is disabled or currency is not allowed for this source.
            if (!RiftLootBridge.TryContext(ctx, out profile) || !profile.Actor.Named || profile.Cheated ||
                ctx.Gate == null || PassiveTree.Loot.LootSystem.Disabled ||
                !PassiveTree.Loot.LootSystem.Allows(
                    PassiveTree.Loot.LootSystem.Group.Currency, ctx.Source)) return true;
            // In tier 0, currency is handled here only when the early-loot rule is expanded for
            // the plan's balance and early-loot settings.
            if (profile.Tier == 0 && !RiftEarlyLootRules.IsExpanded(
                    profile.Tier, profile.Plan.Request.BalanceRule, profile.Plan.Request.EarlyLootRule))
                return true;

            // The catalog is loaded before its Currency list is read. Boss tier and bloodmist
            // state are computed once and captured by the local functions below.
            PassiveTree.Loot.LootCatalog.Ensure();
            int bossTier = AuthorizedBossTier(ctx, profile);
            bool bloodmist = ActiveDeath(ctx, profile);
            PassiveTree.Loot.LootSystem.Gate gate =
                PassiveTree.Loot.LootSystem.GateOf(PassiveTree.Loot.LootSystem.Group.Currency);
            bool Allowed(RiftSigilRules.Definition sigil)
                => RiftSigilRules.Allows(sigil, profile.Actor.Named, profile.Cheated,
                    profile.Tier, bossTier, bloodmist);
            bool Open(PassiveTree.Loot.LootCatalog.CurrencyDef entry)
                => CurrencyOpen(ctx, gate, entry);

            var eligible = new List<PassiveTree.Loot.LootCatalog.CurrencyDef>();
            RiftSigilRules.Definition sigil;
            foreach (PassiveTree.Loot.LootCatalog.CurrencyDef entry in PassiveTree.Loot.LootCatalog.Currency)
            {
                // `&&` binds tighter than `||`, so a catalog entry is skipped for a non-positive,
                // NaN or infinite weight, or when it is a known Rift sigil whose rules reject this
                // kill.
                if (entry.Weight <= 0 || float.IsNaN(entry.Weight) || float.IsInfinity(entry.Weight) ||
                    RiftSigilRules.TryFind(entry.Id, out sigil) && !Allowed(sigil)) continue;
                // A corrupted entry drops only in a corrupted context, except for a corrupted Rift
                // sigil during an active bloodmist death.
                if (entry.Corrupted && !ctx.Corrupted &&
                    !(RiftSigilRules.TryFind(entry.Id, out sigil) && sigil.Corrupted && bloodmist))
                    continue;
                if (CurrencyHere(ctx, entry) && Open(entry)) eligible.Add(entry);
            }

            // Rift sigils already in the catalog were handled above. The others are skipped when
            // the loot filter blocks them, or when boss progression disallows the sigil or its
            // essence.
            foreach (RiftSigilRules.Definition entry in RiftSigilRules.All)
            {
                if (!Allowed(entry) || PassiveTree.Loot.LootCatalog.Currency.Exists(row => row.Id == entry.Id) ||
                    PassiveTree.LootFilter.Blocked(entry.Id) ||
                    !BossLootProgression.Allows(ctx, entry.Id, profile.BossLootFloor) ||
                    !BossLootProgression.Allows(ctx, entry.Essence, profile.BossLootFloor)) continue;
                // A non-boss sigil (BossTier 0) becomes tier 3 with minimum level 19. A boss sigil
                // keeps its boss tier with no level floor, so BossTier 5 gives Tier 5 and MinLevel
                // 0.
                var currency = new PassiveTree.Loot.LootCatalog.CurrencyDef
                {
                    Id = entry.Id, Family = "sigils", Tier = entry.BossTier == 0 ? 3 : entry.BossTier,
                    MinLevel = entry.BossTier == 0 ? 19 : 0, Weight = entry.Weight,
                    StackMin = 1, StackMax = 1, Corrupted = entry.Corrupted
                };
                // A synthetic sigil also needs an enabled crafting recipe that consumes its
                // essence.
                if (ctx.Level >= currency.MinLevel && Open(currency) && EnabledRecipe(entry))
                    eligible.Add(currency);
            }

            // Weighted entries keep the same order as eligible, so the selected index maps
            // straight back to its CurrencyDef.
            var weighted = new List<RiftCurrencySelection.Entry>(eligible.Count);
            foreach (PassiveTree.Loot.LootCatalog.CurrencyDef currency in eligible)
                weighted.Add(new RiftCurrencySelection.Entry(
                    currency.Family, currency.Tier, currency.Weight));
            // A negative choice means nothing was picked and the result is null. The original
            // method is skipped either way.
            int choice = RiftCurrencySelection.Select(weighted,
                PassiveTree.Loot.LootRoller.Curve(ctx.Rarity), rng);
            __result = choice < 0 ? null : CurrencyOf(ctx, eligible[choice], rng);
            return false;
        }

        /// <summary>
        /// Removes already-rolled rewards whose prefab is a sigil, unless it is a Rift sigil that
        /// its rules allow for this kill. A Primal rune that is not a Rift sigil is always removed;
        /// null rewards and prefabs are kept.
        /// </summary>
        internal static void FilterFresh(PassiveTree.Loot.LootDrops.Context ctx,
            List<PassiveTree.Loot.LootDrops.Reward> rewards, RiftLootBridge.Profile profile)
        {
            int bossTier = AuthorizedBossTier(ctx, profile);
            bool bloodmist = ActiveDeath(ctx, profile);
            rewards.RemoveAll(reward => reward?.Prefab != null && IsSigil(reward.Prefab.name) &&
                (!RiftSigilRules.TryFind(reward.Prefab.name, out var sigil) ||
                 !RiftSigilRules.Allows(sigil, profile.Actor.Named, profile.Cheated,
                    profile.Tier, bossTier, bloodmist)));
        }

        private static bool IsSigil(string id)
            => RiftSigilRules.TryFind(id, out _) ||
               PassiveTree.Runes.All.Exists(kind => kind.Id == id &&
                   kind.Cat == PassiveTree.Runes.RuneCat.Primal);

        /// <summary>
        /// Takes the highest tier from 1 to 8 whose defeat key the gate holds, then caps it at the
        /// tier required by the profile's boss loot floor. Keys for tiers 1 to 3 with a required
        /// tier of 2 give 2. Without a gate the result is 0.
        /// </summary>
        private static int AuthorizedBossTier(PassiveTree.Loot.LootDrops.Context ctx,
                                              RiftLootBridge.Profile profile)
        {
            int cleared = 0;
            if (ctx.Gate != null)
                for (int tier = 1; tier <= 8; tier++)
                    if (ctx.Gate.HaveUniqueKey(ServerBossProgression.DefeatKey(tier))) cleared = tier;
            return Math.Min(cleared, ServerBossProgression.RequiredTier(profile.BossLootFloor));
        }

        /// <summary>
        /// True only when a kill actor is resolved and the bloodmist bridge reports an active death
        /// for it in the plan's atlas.
        /// </summary>
        private static bool ActiveDeath(PassiveTree.Loot.LootDrops.Context ctx,
                                        RiftLootBridge.Profile profile)
            => RiftLootBridge.TryKillActor(ctx, out ZDO actor) &&
               RiftBloodmistBridge.TryActiveDeath(actor, profile.Plan.Request.Atlas);

        /// <summary>
        /// Scans ObjectDB recipes for an enabled one producing the sigil with a positive-amount
        /// essence requirement. Without ObjectDB the result is false.
        /// </summary>
        private static bool EnabledRecipe(RiftSigilRules.Definition sigil)
        {
            if (ObjectDB.instance == null) return false;
            foreach (Recipe recipe in ObjectDB.instance.m_recipes)
            {
                if (recipe == null || !recipe.m_enabled || recipe.m_item == null ||
                    recipe.m_item.gameObject.name != sigil.Id || recipe.m_resources == null) continue;
                foreach (Piece.Requirement requirement in recipe.m_resources)
                    if (requirement?.m_resItem != null && requirement.m_amount > 0 &&
                        requirement.m_resItem.gameObject.name == sigil.Essence) return true;
            }
            return false;
        }
    }
}
