/*
 * Picks prophecy boss-reward uniques and rerolls affix values on prophecy loot so that only better
 * rolls are kept. The work goes through native loot methods that are looked up by reflection and
 * checked for their exact signatures. Every public entry first calls Ready, which requires the XP
 * bridge and then validates those signatures once. Unique selection first applies strict context
 * gates, then narrows the native pool to loaded, single-stack, category-matching items, and then
 * draws a weighted entry. Lucky rolls send ordinary affixed gear, plain uniques and unique gear
 * down separate reroll paths, and write item data back only when at least one value improved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Beyond.Core;
using PassiveTree;
using PassiveTree.Loot;
using UnityEngine;

namespace Beyond.Plugin.Integration {
  internal static class ProphecyRewardQuality {
    /// <summary>
    /// These are native methods bound by reflection: the unique-pool builder, the weighted entry
    /// picker, and the unique value rounder. They are invoked with exact argument arrays matching
    /// the signatures checked in Validate.
    /// </summary>
    static MethodInfo _uniquePool, _entry, _uniqueRound;
    /// <summary>
    /// Set only after every signature check passes, so a failed check throws again on each later
    /// call instead of being cached.
    /// </summary>
    static bool _validated;

    internal static void Validate() {
      if (_validated) return;
      _uniquePool = Method(typeof(LootDrops), "UniquePool", typeof(List<LootCatalog.EntryDef>), typeof(LootDrops.Context));
      _entry = Method(typeof(LootDrops), "Entry", typeof(LootDrops.Reward), typeof(List<LootCatalog.EntryDef>), typeof(System.Random), typeof(bool), typeof(float));
      _uniqueRound = Method(typeof(UniqueItems), "Round", typeof(float), typeof(float), typeof(float));
      // The next three methods are only checked here, not stored; the code below calls them
      // directly, and this confirms their shapes match what it expects.
      Method(typeof(LootRoller), "Rematerialize", typeof(GearEnvelope.Affix), typeof(LootCatalog.AffixDef), typeof(LootCatalog.TierDef), typeof(ItemTags), typeof(System.Random));
      Method(typeof(UniqueItems), "TryRange", typeof(bool), typeof(UniqueItems.Def), typeof(LootAffixes.Rolled), typeof(float).MakeByRefType(), typeof(float).MakeByRefType());
      Method(typeof(UniqueItems), "Stale", typeof(bool), typeof(UniqueItems.Def), typeof(List<LootAffixes.Rolled>));
      _validated = true;
    }

    /// <summary>
    /// Returns null on any failed gate, failed chance roll or empty pool, so a null result means no
    /// unique rather than an error.
    /// </summary>
    internal static LootDrops.Reward TryUnique(LootDrops.Context context, string category, string lens, System.Random rng, Func<ItemDrop.ItemData, GameObject, bool> categoryMatch, int atlasUniqueBasisPoints = 0) {
      Ready();
      int multiplier = ProphecyLensRules.UniqueMultiplier(lens);
      if (multiplier <= 0 || !UniqueAllowed(context, category)) return null;
      double chance = ProphecyAtlasLootRules.UniqueChance(
        LootCatalog.UniqueChance,
        ProphecyLensRules.TierBias(lens),
        multiplier,
        atlasUniqueBasisPoints,
        ProphecyUniqueRules.IsGuaranteed(category));
      // NextDouble is in [0,1), so with a chance of 0.05 a draw of 0.03 continues and 0.07 stops;
      // a chance of 1 or more always continues.
      if (rng.NextDouble() >= chance) return null;
      var pool = EligibleUniquePool(context, categoryMatch);
      if (pool.Count == 0) return null;
      // The native picker gets the catalog weight floor here, while GuaranteedUnique passes 0
      // instead.
      return (LootDrops.Reward)_entry.Invoke(null, new object[] { pool, rng, true, LootCatalog.UniqueWeightFloor });
    }

    internal static bool HasEligibleUnique(LootDrops.Context context, string category, Func<ItemDrop.ItemData, GameObject, bool> categoryMatch) {
      Ready();
      return UniqueAllowed(context, category) && EligibleUniquePool(context, categoryMatch).Count != 0;
    }

    internal static LootDrops.Reward GuaranteedUnique(LootDrops.Context context, string category, System.Random rng, Func<ItemDrop.ItemData, GameObject, bool> categoryMatch) {
      Ready();
      if (!ProphecyUniqueRules.IsGuaranteed(category)) {
        throw new ArgumentException("Only a dedicated unique prophecy may bypass the native unique chance.", "category");
      }
      // Category eligibility is checked first, so a non-guaranteed category throws even in
      // contexts where no unique could drop.
      if (!UniqueAllowed(context, category)) return null;
      var pool = EligibleUniquePool(context, categoryMatch);
      if (pool.Count == 0) return null;
      // The weight floor is 0 here, so entries are drawn by their own weights only.
      var reward = (LootDrops.Reward)_entry.Invoke(null, new object[] { pool, rng, true, 0f });
      if (reward == null) return null;
      var item = reward.Prefab?.GetComponent<ItemDrop>()?.m_itemData;
      // The picked reward must be a single, non-gear, non-jewel unique whose item still passes the
      // caller's category test, which confirms the native pick stayed within the filtered pool.
      if (!reward.Unique || reward.Gear || reward.Jewel || reward.Rarity != ItemRarity.Unique || reward.Stack != 1 || item == null ||
          !categoryMatch(item, reward.Prefab)) {
        throw new InvalidOperationException("Native guaranteed unique selection differs from its eligible pool; exact evidence retained.");
      }
      return reward;
    }

    static bool UniqueAllowed(LootDrops.Context context, string category) {
      // Every condition must hold: a boss source that is not corrupted, not a monolith and not
      // flagged no-gear, gated to the local player, the prophecy creature, an event id starting
      // with "prophecy:" (a null id fails), and loot uniques enabled for that source.
      if (category == "runes" || category == "sigils" || Pov6SupplyDefinitions.IsCategory(category) || context.Source != "boss" || context.NoGear || context.Corrupted || context.Monolith || context.Gate == null ||
          context.Gate != Player.m_localPlayer || context.Creature != "BeyondProphecy" ||
          !(context.EventId ?? "").StartsWith("prophecy:", StringComparison.Ordinal) || LootSystem.Disabled ||
          !LootSystem.Allows(LootSystem.Group.Uniques, context.Source)) return false;
      // The catalog is ensured before reading the base unique chance; a zero, negative, NaN or
      // infinite chance disables uniques.
      LootCatalog.Ensure();
      double chance = LootCatalog.UniqueChance;
      return chance > 0 && double.IsFinite(chance);
    }

    static List<LootCatalog.EntryDef> EligibleUniquePool(LootDrops.Context context,
      Func<ItemDrop.ItemData, GameObject, bool> categoryMatch) {
      var pool = (List<LootCatalog.EntryDef>)_uniquePool.Invoke(null, new object[] { context });
      // More than 4096 candidates throws rather than filtering a larger pool.
      if (pool.Count > 4096) {
        throw new InvalidOperationException("Native prophecy unique candidates exceed their inspected bound.");
      }
      // Only ids that generic discovery reports are kept, compared ordinally.
      var loaded = new HashSet<string>(GenericUniquePool.Discover().Select(entry => entry.Id), StringComparer.Ordinal);
      var eligible = new List<LootCatalog.EntryDef>();
      foreach (var entry in pool) {
        // Entries are dropped for a non-positive or non-finite weight, a level outside
        // MinLevel..MaxLevel, the wrong biome or creature, a stack size other than exactly 1, or a
        // filter block.
        if (entry == null || entry.Weight <= 0 || !float.IsFinite(entry.Weight) ||
            context.Level < entry.MinLevel || context.Level > entry.MaxLevel ||
            !entry.From(context.Biome, context.Creature, false, false) ||
            entry.StackMin != 1 || entry.StackMax != 1 || LootFilter.Blocked(entry.Id)) continue;
        bool unique = LootAffixes.HasUnique(entry.Id);
        Jewels.Kind jewel = Jewels.Find(entry.Id);
        bool validJewel = jewel != null && jewel.Rarity == ItemRarity.Unique;
        // An entry counts as unique either through a unique affix definition or through a jewel
        // kind of unique rarity.
        if (!unique && !validJewel) continue;
        if (!loaded.Contains(entry.Id) || !BossLootProgression.Allows(context, entry.Id)) continue;
        var prefab = ObjectDB.instance?.GetItemPrefab(entry.Id);
        var item = prefab?.GetComponent<ItemDrop>()?.m_itemData;
        // The prefab must resolve to a non-quest item with icons, a max stack of 1 and a passing
        // category test.
        if (item?.m_shared == null || item.m_shared.m_questItem || item.m_shared.m_icons == null ||
            item.m_shared.m_icons.Length == 0 || item.m_shared.m_maxStackSize != 1 || !categoryMatch(item, prefab)) continue;
        // Entries backed by unique gear are kept only when that gear reports ready; all other
        // uniques pass.
        if (UniqueGear.Find(entry.Id) == null || NativeUniqueRewards.GearReady(entry.Id)) eligible.Add(entry);
      }
      if (eligible.Count == 0) return eligible;
      // Weights are summed both as a double and as a float: two weights of 3e38 give 6e38, which
      // exceeds float.MaxValue and throws, so the native float-based picker never gets an
      // overflowing total.
      double total = eligible.Sum(entry => entry.Weight);
      float floorWeight = LootCatalog.UniqueWeightFloor;
      float weightSum = 0f;
      foreach (var entry in eligible) weightSum += entry.Weight;
      if (total <= 0 || total > float.MaxValue || !float.IsFinite(weightSum) ||
          !float.IsFinite(floorWeight) || floorWeight < 0f) {
        throw new InvalidOperationException("Native prophecy unique weights are invalid.");
      }
      return eligible;
    }

    internal static void ApplyLucky(ItemDrop.ItemData item, string lens, System.Random rng) {
      int chance = ProphecyLensRules.LuckyChancePercent(lens);
      // Next(100) yields 0..99, so a 25 percent chance succeeds on draws 0 through 24.
      if (chance <= 0 || rng.Next(100) >= chance) return;
      // The lens candidate count is clamped to 1..3 before use; 1 means no reroll.
      ApplyLucky(item, rng, Math.Min(3, Math.Max(1, ProphecyLensRules.LuckyCandidates(lens))), 0);
    }

    internal static void ApplyLucky(ItemDrop.ItemData item, System.Random rng, int candidates, int riftRank = 0) {
      Ready();
      // Counts outside 1..4 are caller errors and throw; a count of 1 returns on the next line,
      // because only candidates beyond the first are rerolled.
      if (candidates < 1 || candidates > 4) throw new ArgumentOutOfRangeException("candidates");
      // An item that is the prefab's own item data instance is a template rather than a dropped
      // copy, so it is skipped, as are corrupted items and items without custom data.
      if (candidates <= 1 || item == null || item.m_dropPrefab == null || item.m_customData == null ||
          ReferenceEquals(item, item.m_dropPrefab.GetComponent<ItemDrop>()?.m_itemData) || ItemCorruption.Is(item)) return;
      if (UniqueGear.Is(item)) {
        NativeUniqueRewards.LuckyGear(item, rng, candidates);
        return;
      }
      var envelope = GearEnvelope.Of(item);
      // The gear path works on an envelope rebuilt from its encoded form, and that envelope is
      // written back only if an affix improved; unique-rarity items without an envelope use the
      // line-based path.
      if (envelope != null) LuckyGear(item, GearEnvelope.Decode(envelope.Encode()), rng, candidates, riftRank);
      else if (Rarity.Of(item) == ItemRarity.Unique) LuckyUnique(item, rng, candidates);
    }

    static void LuckyGear(ItemDrop.ItemData item, GearEnvelope envelope, System.Random rng, int candidates, int riftRank) {
      // Envelopes with more than 16 affixes are left unchanged.
      if (envelope.Affixes.Count > 16) return;
      var tags = ItemTags.Of(item);
      bool changed = false;
      for (int index = 0; index < envelope.Affixes.Count; index++) {
        var affix = envelope.Affixes[index];
        var definition = LootCatalog.Find(affix.Def);
        var tier = definition?.Tier(affix.Tier);
        int tierNumber = tier == null ? 0 : TierNames.Number(tier.Id);
        bool riftTier = tier != null && riftRank >= 4 && !tier.Special && tierNumber >= 1 && tierNumber <= 3 && RiftAffixTierRules.Allows(
          riftRank, TierNames.Number(tier.Id), tier.Special, tier.MinLevel, tier.MaxLevel, envelope.ItemLevel);
        if (definition == null || tier == null || definition.Rev != affix.Rev ||
            definition.Place != affix.Place || definition.Target != affix.Target ||
            !definition.Generation || definition.Weight <= 0 || !float.IsFinite(definition.Weight) || !definition.Fits(tags, envelope.ItemLevel)) continue;
        if (!riftTier && (!tier.Allows(envelope.ItemLevel) || tier.Weight <= 0)) continue;
        // These checks require a finite tier range and step and a step count of at most one
        // million; for example, Min 0, Max 100 and Step 0.5 gives 200 steps. The affix must also
        // have 1 to 8 known mods, matching the definition's count.
        if (!float.IsFinite(tier.Weight) || tier.Step <= 0 || !float.IsFinite(tier.Step) ||
            !float.IsFinite(tier.Min) || !float.IsFinite(tier.Max) || tier.Max < tier.Min ||
            (double)(tier.Max - tier.Min) / tier.Step > 1000000.0 || affix.Mods.Count == 0 ||
            affix.Mods.Count > 8 || affix.Mods.Count != definition.Mods.Count ||
            affix.Mods.Any(mod => !mod.Known)) {
          continue;
        }
        var original = Values(affix);
        // Any stat without a better direction makes dominance undecidable, so the whole affix is
        // skipped.
        if (original.Any(value => ProphecyLuckyRules.Direction(value.Stat) == 0)) continue;
        // Each reroll is compared with the best value so far, not with the first roll, so
        // improvements chain across attempts.
        for (int attempt = 1; attempt < candidates; attempt++) {
          var candidate = LootRoller.Rematerialize(definition, tier, tags, rng);
          if (!SameIdentity(affix, candidate)) continue;
          var values = Values(candidate);
          if (!ProphecyLuckyRules.Dominates(original, values)) continue;
          affix = candidate;
          original = values;
          envelope.Affixes[index] = affix;
          changed = true;
        }
      }
      if (!changed) return;
      // The custom data is copied into a new dictionary before writing, so any other holder of the
      // old dictionary does not see the change.
      item.m_customData = new Dictionary<string, string>(item.m_customData, StringComparer.Ordinal);
      envelope.Write(item);
      ItemAffixes.Invalidate(item);
    }

    static ProphecyLuckyValue[] Values(GearEnvelope.Affix affix) =>
      affix.Mods.Select(mod => new ProphecyLuckyValue(((Stat)mod.Stat).ToString(), mod.Value)).ToArray();

    /// <summary>
    /// A candidate keeps the original's identity only if its definition, revision, tier, placement,
    /// target and per-mod stat, form and overrides all match, and its values are known and finite.
    /// </summary>
    static bool SameIdentity(GearEnvelope.Affix original, GearEnvelope.Affix candidate) {
      if (candidate == null || original.Def != candidate.Def || original.Rev != candidate.Rev ||
          original.Tier != candidate.Tier || original.Place != candidate.Place ||
          original.Target != candidate.Target || original.Mods.Count != candidate.Mods.Count) return false;
      for (int index = 0; index < original.Mods.Count; index++) {
        var old = original.Mods[index];
        var replacement = candidate.Mods[index];
        if (!replacement.Known || old.Stat != replacement.Stat || old.Form != replacement.Form ||
            !old.Overs.SequenceEqual(replacement.Overs) || !float.IsFinite(replacement.Value) ||
            !float.IsFinite(replacement.Rolled)) return false;
      }
      return true;
    }

    static void LuckyUnique(ItemDrop.ItemData item, System.Random rng, int candidates) {
      var definition = UniqueItems.FindFor(item);
      var rows = LootAffixes.Of(item);
      // Items with an unknown definition, more than 64 lines, 0 or more than 16 rows, or an old,
      // legacy or stale revision are skipped entirely.
      if (definition == null || definition.Lines.Count > 64 || rows.Count == 0 || rows.Count > 16 ||
          UniqueItems.OldRevision(item) || LootAffixes.Legacy(item) || UniqueItems.Stale(definition, rows)) return;
      bool changed = false;
      foreach (var row in rows) {
        var affix = row.Def;
        if (affix == null || !affix.ModRef || affix.NodeRef || affix.ThemeRef || affix.PathRef ||
            string.IsNullOrEmpty(row.Ref)) continue;
        // Only pure mod references are handled; their Ref must split into exactly three parts with
        // a defined Stat and Form and a stat that has a direction.
        var parts = row.Ref.Split('|');
        if (parts.Length != 3 || !Enum.TryParse(parts[0], out Stat stat) || !Enum.IsDefined(typeof(Stat), stat) ||
            !Enum.TryParse(parts[1], out Form form) || !Enum.IsDefined(typeof(Form), form) ||
            ProphecyLuckyRules.Direction(stat.ToString()) == 0) continue;
        var line = LineFor(definition, row);
        if (line == null || line.Weight <= 0 || !float.IsFinite(line.Weight) || line.Pool.Count > 1024) continue;
        var entry = line.Pool.Find(candidate => candidate.Ref == row.Ref);
        bool pool = line.Pool.Count != 0;
        // A pooled line needs a matching positive-weight pool entry, and a poolless line needs its
        // own range and no fixed Ref; the bounds then come from the entry or the line.
        if ((pool && (entry == null || entry.Weight <= 0 || !float.IsFinite(entry.Weight))) ||
            (!pool && (!line.HasRange || !string.IsNullOrEmpty(line.Ref)))) continue;
        float low = pool ? entry.Min : line.Min;
        float high = pool ? entry.Max : line.Max;
        if (!float.IsFinite(low) || !float.IsFinite(high) || !float.IsFinite(high - low) ||
            high <= low || !float.IsFinite(row.Value) || row.Value < low || row.Value > high ||
            !UniqueItems.TryRange(definition, row, out var proofLow, out var proofHigh) || proofLow != low || proofHigh != high) continue;
        for (int attempt = 1; attempt < candidates; attempt++) {
          float sample = low + (float)rng.NextDouble() * (high - low);
          float candidate = pool
            ? (float)_uniqueRound.Invoke(null, new object[] { sample, high })
            : affix.Whole ? Math.Min(high, Mathf.Floor(low + (float)rng.NextDouble() * (high + 0.999f - low))) : Mathf.Round(sample * 100f) / 100f;
          if (!float.IsFinite(candidate) || candidate < low || candidate > high ||
              !ProphecyLuckyRules.Dominates(
                new[] { new ProphecyLuckyValue(stat.ToString(), row.Value) },
                new[] { new ProphecyLuckyValue(stat.ToString(), candidate) })) continue;
          // row.Value now holds the best value so far, so the next attempt must beat it.
          row.Value = candidate;
          changed = true;
        }
      }
      if (!changed) return;
      item.m_customData = new Dictionary<string, string>(item.m_customData, StringComparer.Ordinal);
      item.m_customData["pt.loot"] = LootAffixes.Encode(rows);
      ItemAffixes.Invalidate(item);
    }

    static UniqueItems.Line LineFor(UniqueItems.Def definition, LootAffixes.Rolled row) {
      foreach (var declared in definition.Lines) {
        // An alternative list longer than 64 ends the whole search with null.
        if (declared.OneOf.Count > 64) return null;
        // A line without alternatives is matched as itself; otherwise each alternative is tried,
        // and the first one whose affix id matches and whose pool is empty or contains the row's
        // Ref wins.
        foreach (var candidate in declared.OneOf.Count == 0 ? new[] { declared } : declared.OneOf.ToArray()) {
          if (candidate.Affix == row.Id &&
              (candidate.Pool.Count == 0 || candidate.Pool.Exists(entry => entry.Ref == row.Ref))) return candidate;
        }
      }
      return null;
    }

    static void Ready() {
      // The bridge check runs on every call, before the one-time signature validation.
      if (!ProphecyXpBridge.Ready) throw new InvalidOperationException(ProphecyXpBridge.UnavailableReason);
      Validate();
    }

    static MethodInfo Method(Type type, string name, Type result, params Type[] arguments) {
      // The lookup requires the exact argument types and includes non-public static methods; the
      // declaring-type check rejects a method inherited from a base type, and the return type must
      // match exactly.
      var method = type.GetMethod(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null, arguments, null);
      if (method == null || method.DeclaringType != type || method.ReturnType != result) {
        throw new MissingMethodException("Unsupported inspected prophecy quality signature: " + type.FullName + "." + name);
      }
      return method;
    }
  }
}
