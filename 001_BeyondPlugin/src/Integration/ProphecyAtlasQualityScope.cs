/*
 * Narrows native loot rolling for Prophecy rewards. Open checks the reward context and pushes a
 * per-thread request through a disposable lease. The Generate prefix claims that request for one
 * matching item roll, and while that roll runs the WeightOf postfix boosts focused affix weights
 * and the PickTier prefix may replace tier selection. Request state lives in thread-static fields,
 * so a lease and the roll it targets must run on the same thread, and leases must be disposed in
 * reverse order of opening. Validate resolves the three patched methods and checks the native tier
 * multiplier field before any reward is prepared.
 */
namespace Beyond.Plugin.Integration;

using System;
using System.Linq;
using System.Reflection;
using Beyond.Core;
using HarmonyLib;
using PassiveTree;
using PassiveTree.Loot;
using UnityEngine;
using Random = System.Random;

/// <summary>
/// Ordinary gear affix weighting plus one-shot quality promotion.
/// </summary>
internal static class ProphecyAtlasQualityScope
{
    /// <summary>
    /// Request made available by the innermost open lease; a lease opened with null hides any outer
    /// request until it is disposed.
    /// </summary>
    [ThreadStatic] private static Request _request;
    /// <summary>
    /// Request claimed by the Generate call now running; read by the weight and tier patches and
    /// cleared outside that call.
    /// </summary>
    [ThreadStatic] private static Request _generating;

    internal static void Validate()
    {
        // The checks run once; the flag is set only after every check has returned without
        // throwing.
        if (_validated) return;
        Pov6Compatibility.Require("Prophecy personal tree quality");
        GenerateMethod(); WeightMethod(); TierMethod();
        // The tier prefix reads BestTierMult directly, so it must be a float declared on
        // LootRoller itself.
        if (typeof(LootRoller).GetField("BestTierMult", BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly)?.FieldType != typeof(float))
            throw new MissingFieldException("Unsupported native ordinary tier multiplier.");
        _validated = true;
    }
    internal static IDisposable Open(LootDrops.Context context, LootDrops.Reward reward, Random rng, ProphecyAtlasRewards.Snapshot snapshot, int rank = 0, string lens = "clear")
    {
        // Any mismatch throws rather than returning an empty lease, so tree quality cannot be
        // applied outside a local-player Prophecy boss reward whose event id starts with
        // "prophecy:".
        if (context.Gate != Player.m_localPlayer || context.Creature != "BeyondProphecy" || context.Source != "boss" || context.Boss ||
            context.NoGear || context.Corrupted || context.Monolith || !(context.EventId ?? "").StartsWith("prophecy:", StringComparison.Ordinal))
            throw new InvalidOperationException("Tree quality requires an exact fresh Prophecy materialization context.");
        AtlasEffects effects = snapshot.Allocation.Effects;
        // Only non-unique magic or rare gear or jewels qualify; rift promotion further needs gear
        // that is not also a jewel.
        bool eligible = !reward.Unique && (reward.Gear || reward.Jewel) &&
            (reward.Rarity is ItemRarity.Magic or ItemRarity.Rare);
        bool rift = eligible && reward.Gear && !reward.Jewel && ProphecyRiftQualityRules.Enabled(rank, lens, false);
        // With no rift promotion and both quality stats at zero or below, the lease carries null
        // and every patch falls through to native behaviour.
        Request request = eligible && (rift || effects[AtlasStat.PropheciesQuality] > 0 || effects[AtlasStat.PropheciesOverTierZeroQuality] > 0) ?
            new Request(context, reward, rng, snapshot.Allocation, rift) : null;
        return new Lease(request);
    }
    private static bool _validated;
    private static MethodInfo GenerateMethod() => Pov6Compatibility.StaticMethod(typeof(LootRoller), "Generate", typeof(bool), typeof(ItemDrop.ItemData), typeof(int), typeof(ItemRarity), typeof(float), typeof(Random), typeof(string), typeof(string).MakeByRefType());
    private static MethodInfo WeightMethod() => Pov6Compatibility.StaticMethod(typeof(LootRoller), "WeightOf", typeof(float), typeof(LootCatalog.AffixDef));
    private static MethodInfo TierMethod() => Pov6Compatibility.StaticMethod(typeof(LootRoller), "PickTier", typeof(LootCatalog.TierDef), typeof(LootCatalog.AffixDef), typeof(int), typeof(float), typeof(Random));

    private sealed class Request
    {
        internal readonly LootDrops.Context Context;
        internal readonly LootDrops.Reward Reward;
        internal readonly Random Rng;
        internal readonly AtlasSnapshot Atlas;
        internal readonly bool RiftPromotion;
        internal bool Claimed;
        internal Request(LootDrops.Context context, LootDrops.Reward reward, Random rng, AtlasSnapshot atlas, bool rift) { Context = context; Reward = reward; Rng = rng; Atlas = atlas; RiftPromotion = rift; }
    }
    private sealed class Lease : IDisposable
    {
        private readonly Request _previous;
        internal Lease(Request next) { _previous = _request; _request = next; }
        public void Dispose() => _request = _previous;
    }
    [HarmonyPatch]
    private static class NativeGenerate
    {
        private static MethodBase TargetMethod() => ProphecyAtlasQualityScope.GenerateMethod();
        private static void Prefix(ItemDrop.ItemData __0, int __1, ItemRarity __2, Random __4, string __5, out Request __state)
        {
            // The outer claim is saved in __state and cleared, so a nested Generate never inherits
            // it.
            __state = _generating; _generating = null;
            Request request = _request;
            // Claiming needs the same Random instance and a stack-one, uncheated item of the
            // reward prefab. The item must not be the prefab's own template data or have a gear
            // envelope, and level, rarity and source must match; anything else leaves the roll
            // native.
            if (request == null || request.Claimed || !ReferenceEquals(__4, request.Rng) || __0?.m_dropPrefab == null || __0.m_dropPrefab != request.Reward.Prefab ||
                ReferenceEquals(__0, request.Reward.Prefab.GetComponent<ItemDrop>()?.m_itemData) || __0.m_cheated || __0.m_stack != 1 || GearEnvelope.Has(__0) ||
                __1 != request.Context.Level || __2 != request.Reward.Rarity || __5 != request.Context.Source) return;
            // Claimed makes the request one-shot: a later Generate under the same lease finds it
            // already taken.
            request.Claimed = true; _generating = request;
        }
        /// <summary>
        /// Runs on success or failure to restore the outer claim, and returns the exception
        /// unchanged so it still propagates.
        /// </summary>
        private static Exception Finalizer(Exception __exception, Request __state) { _generating = __state; return __exception; }
    }
    [HarmonyPatch]
    private static class NativeWeight
    {
        private static MethodBase TargetMethod() => ProphecyAtlasQualityScope.WeightMethod();
        private static void Postfix(LootCatalog.AffixDef __0, ref float __result)
        {
            // Does nothing unless a claimed roll has a positive PropheciesQuality stat.
            AtlasSnapshot s = _generating?.Atlas; if (s == null || __0 == null || s.Effects[AtlasStat.PropheciesQuality] <= 0) return;
            // Only affixes matching the focus by family, stat name or over-subject are boosted;
            // for example, if Fraction yields 0.25, a weight of 8 becomes 10.
            if (ProphecyAtlasLootRules.MatchesFocus(s.Focus, __0.Families, __0.Mods.Select(m => m.Stat.ToString()),
                __0.Mods.Where(m => m.Overs != null).SelectMany(m => m.Overs.Select(subject => subject.ToString())))) __result *= (float)(1.0 + s.Effects.Fraction(AtlasStat.PropheciesQuality));
        }
    }
    [HarmonyPatch]
    private static class NativeTier
    {
        private static MethodBase TargetMethod() => ProphecyAtlasQualityScope.TierMethod();
        private static bool Prefix(LootCatalog.AffixDef __0, int __1, float __2, Random __3, ref LootCatalog.TierDef __result)
        {
            Request request = _generating;
            // Native tier picking runs unless this roll was claimed with the same Random and
            // either rift promotion or a positive over-tier-zero stat applies.
            if (request == null || !ReferenceEquals(__3, request.Rng) ||
                !request.RiftPromotion && request.Atlas.Effects[AtlasStat.PropheciesOverTierZeroQuality] <= 0) return true;
            var candidates = __0.Tiers.FindAll(tier => tier.Allows(__1) && tier.Weight > 0f);
            // When no tier allows the level with a positive weight, null is returned and the
            // native method is skipped.
            if (candidates.Count == 0) { __result = null; return false; }
            // More than 128 tiers, or any non-finite weight, Max, curve input or multiplier,
            // throws instead of picking.
            if (candidates.Count > 128 || candidates.Any(tier => !float.IsFinite(tier.Weight) || !float.IsFinite(tier.Max)) ||
                !float.IsFinite(__2) || !float.IsFinite(LootRoller.BestTierMult))
                throw new InvalidOperationException("Native Prophecy tier weights exceed their inspected shape; preparation retained.");
            // Sorting by absolute Max gives TierWeight an index that runs from the smallest
            // magnitude to the largest.
            candidates.Sort((a, b) => Math.Abs(a.Max).CompareTo(Math.Abs(b.Max)));
            double[] effective = new double[candidates.Count]; double total = 0;
            // Rift promotion passes 0 for both the curve and the over-tier-zero stat instead of
            // the native curve of __2 and the atlas value.
            for (int i = 0; i < candidates.Count; i++)
                total += effective[i] = ProphecyAtlasLootRules.TierWeight(candidates[i].Weight, i, candidates.Count,
                    request.RiftPromotion ? 0f : LootRoller.Curve(__2), LootRoller.BestTierMult,
                    request.RiftPromotion ? 0 : request.Atlas.Effects[AtlasStat.PropheciesOverTierZeroQuality]);
            if (!(total > 0) || double.IsNaN(total) || double.IsInfinity(total))
                throw new InvalidOperationException("Native Prophecy tier weight total is invalid; preparation retained.");
            // One draw is taken from the shared Random, then weights are subtracted until the
            // remainder goes negative. With weights 3 and 1 (total 4), a roll of 3.2 leaves 0.2
            // after the first tier and picks the second.
            double roll = request.Rng.NextDouble() * total;
            for (int i = 0; i < candidates.Count; i++) if ((roll -= effective[i]) < 0) { __result = candidates[i]; return false; }
            // Reached only when rounding keeps the remainder non-negative after every weight; the
            // last, largest-magnitude tier is taken.
            __result = candidates[candidates.Count - 1]; return false;
        }
    }
}
