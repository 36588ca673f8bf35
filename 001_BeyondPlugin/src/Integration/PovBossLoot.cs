/*
 * Harmony patches on the loot library's LootDrops.Roll, LootDrops.Materialize,
 * LootDrops.FirstUniqueBoost and ItemCorruption.Corrupt retarget loot contexts for rift actors and
 * Beyond floor creatures, then reshape the results. The Roll prefix rewrites the creature, biome,
 * level, boss and source fields and records a RollState. The Roll postfix sends rift rolls to
 * RiftLootBridge and otherwise normalizes summit jewels and numbered floor uniques. The Roll
 * finalizer puts back the creature name and the thread-static scope. The Materialize prefix sets
 * thread-static flags that the Corrupt prefix and the Materialize postfix read, so guaranteed
 * rewards stay uncorrupted at stack 1, and its finalizer restores the outer values so nested calls
 * keep their own state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using Beyond.Core;
using Beyond.Plugin.World;
using HarmonyLib;
using Newtonsoft.Json;
using PassiveTree;
using PassiveTree.Loot;
using UnityEngine;
using Random = System.Random;

namespace Beyond.Plugin.Integration;

/// <summary>Adapts PoV loot rolls for Beyond floor creatures and rift actors, keeping guaranteed summit and numbered unique rewards.</summary>
internal static class PovBossLoot
{
    /// <summary>
    /// Key into Player.m_customData whose string value is handed to AtlasStateCodec when the
    /// unique-drop chance level is computed.
    /// </summary>
    private const string AtlasKey = "mellarel.beyond.atlas.v1";

    /// <summary>
    /// True while a Beyond-adjusted Roll runs on this thread; the FirstUniqueBoost patch reads it.
    /// Each Roll saves and restores it, so a nested roll cannot leak its value to the outer one.
    /// </summary>
    [ThreadStatic] private static bool _beyondRoll;
    internal static bool MaterializingBeyond => _materializingBeyond;
    [ThreadStatic] private static bool _materializingBeyond;
    [ThreadStatic] private static bool _materializingSummit;
    /// <summary>
    /// Promises allowed for the Materialize call in progress: null outside any call, and an empty
    /// array for rift contexts or kills without promises.
    /// </summary>
    [ThreadStatic] private static IReadOnlyList<FloorUniqueReward> _materializingNumbered;
    /// <summary>
    /// Throws InvalidOperationException if either summit jewel prefab is missing from ObjectDB, so
    /// the problem appears here and not while a drop is being built.
    /// </summary>
    internal static void ValidateSummitRewards()
    {
        RequireJewel("PT_Jewel_HeartOfFallenRunes");
        RequireJewel("PT_Jewel_WhisperOfNiflheim");
    }

    internal static void ValidateUnique(string id)
    {
        RequireJewel(id);
    }

    /// <summary>
    /// Returns the floor-unique rewards that this kill may still drop, and never returns null. The
    /// event id must read "kill:&lt;user&gt;:&lt;id&gt;": for example "kill:123:45" looks up
    /// ZDOID(123, 45). That ZDO must exist, carry the prefab's stable hash and pass OwnedKill. Each
    /// promise must then pass both progression and the library's table check. Any failed step
    /// returns an empty array.
    /// </summary>
    private static IReadOnlyList<FloorUniqueReward> NumberedPromises(string prefab, LootDrops.Context ctx)
    {
        IReadOnlyList<FloorUniqueReward> promises = FloorUniqueRewards.ForTarget(prefab);
        if (promises.Count == 0 || LootSystem.Disabled || ctx.EventId?.StartsWith("kill:", StringComparison.Ordinal) != true) return Array.Empty<FloorUniqueReward>();

        string[] parts = ctx.EventId.Substring(5).Split(':');
        // NumberStyles.None rejects a sign or whitespace in the id part, while the user part
        // accepts NumberStyles.Integer.
        if (parts.Length != 2 || !long.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out long user)
            || !uint.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out uint id)) return Array.Empty<FloorUniqueReward>();
        ZDO zdo = ZDOMan.instance?.GetZDO(new ZDOID(user, id));
        BossCreature boss = BossFloorDefinition.CreatureFor(prefab);
        if (zdo == null || zdo.GetPrefab() != prefab.GetStableHashCode()
            || !FloorUniqueRewards.OwnedKill(PovAdapter.IsManagedCreature(zdo) && !string.IsNullOrWhiteSpace(boss?.Name), zdo.GetInt(ZDOVars.s_cheated) == 2, zdo.GetString("mellarel.beyond.run"), ctx.EventId)) return Array.Empty<FloorUniqueReward>();
        // TableAllows is non-public and is called by reflection; its boxed bool result is compared
        // with object.Equals, so only a true result keeps the promise.
        return promises.Where(r => BossLootProgression.Allows(ctx, r.Item, boss!.Floor)
            && object.Equals(TableAllows.Invoke(null, new object[] { ctx, r.Item }), true)).ToArray();
    }

    /// <summary>
    /// Used as the factory for guaranteed rewards, so a missing jewel or one without an ItemDrop
    /// makes the Roll postfix throw.
    /// </summary>
    private static GameObject RequireJewel(string id)
    {
        GameObject prefab = ObjectDB.instance?.GetItemPrefab(id);
        if (prefab == null || prefab.GetComponent<ItemDrop>() == null)
            throw new InvalidOperationException("Required summit jewel is unavailable: " + id);
        return prefab;
    }

    /// <summary>
    /// The atlas chance level counts only when the local player is the loot gate and has no pending
    /// checkpoint. If the listed exceptions occur while reading it, the level stays 0, and
    /// EffectiveChance then combines only the roll quantity with that level.
    /// </summary>
    private static double NumberedChance(LootDrops.Context context)
    {
        int chanceLevel = 0;
        Player player = Player.m_localPlayer;
        if (player != null && context.Gate == player && !AtlasCharacterSave.PendingCheckpointFor(player))
        {
            try
            {
                player.m_customData.TryGetValue(AtlasKey, out string atlasKey);
                chanceLevel = AtlasStateCodec.RewardUniqueChance(atlasKey, AtlasRespecIntent.Blocked(player));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException or ArgumentException or OverflowException) { }
        }
        return FloorUniqueRewards.EffectiveChance(context.Quantity, chanceLevel);
    }

    /// <summary>
    /// These static readonly fields initialize in textual order, so Context must come before the
    /// RequiredField calls that read it. A missing type, field or method makes the first use of
    /// this class throw a type-initialization error.
    /// </summary>
    private static readonly Type Drops = RequiredType("PassiveTree.Loot.LootDrops");
    private static readonly Type Context = RequiredType("PassiveTree.Loot.LootDrops+Context");
    private static readonly FieldInfo Creature = RequiredField("Creature");
    private static readonly FieldInfo Event = RequiredField("EventId");
    private static readonly FieldInfo Biome = RequiredField("Biome");
    /// <summary>
    /// Level, Corrupted and Boss must have exactly the given value types; every other field must be
    /// exactly string.
    /// </summary>
    private static readonly FieldInfo Level = RequiredField("Level", typeof(int));
    private static readonly FieldInfo Corrupted = RequiredField("Corrupted", typeof(bool));
    private static readonly FieldInfo Boss = RequiredField("Boss", typeof(bool));
    private static readonly FieldInfo Source = RequiredField("Source");
    private static readonly MethodInfo TableAllows = Drops.GetMethod("TableAllows", BindingFlags.NonPublic | BindingFlags.Static, null, new[] { Context, typeof(string) }, null) ?? throw new MissingMethodException("LootDrops.TableAllows");

    /// <summary>
    /// Carried by Harmony from the Roll prefix to its postfix and finalizer. PreviousScope and
    /// Equipment are undone in the finalizer. PreviousCreature plus Changed put back the real
    /// prefab. OwnedNamed and NumberedChance switch on unique handling, and a non-null Rift sends
    /// the postfix to the bridge.
    /// </summary>
    private struct RollState
    {
        public bool PreviousScope;
        public EquipmentLootScope.Lease Equipment;
        public string PreviousCreature;
        public bool Changed, OwnedNamed;
        public double NumberedChance;
        public RiftLootBridge.Profile Rift;
    }

    [HarmonyPatch]
    private static class SpecificTables
    {
        private static MethodBase TargetMethod() => Drops.GetMethod("Roll", BindingFlags.Public | BindingFlags.Static, null, new[] { Context, typeof(Random) }, null) ?? throw new MissingMethodException(Drops.FullName, "Roll");

        /// <summary>
        /// _beyondRoll is cleared before the context is classified, so a plain roll nested inside a
        /// Beyond roll does not inherit the flag. Rift contexts take precedence and return early.
        /// Otherwise only trial-prefixed or defined creatures with a kill event id are rewritten.
        /// </summary>
        private static void Prefix(object ctx, out RollState __state)
        {
            __state = default;
            __state.PreviousScope = _beyondRoll;
            // A lease is opened for every roll, Beyond or not; AuthorizeContext may later raise
            // its floor, and the finalizer always disposes it.
            __state.Equipment = EquipmentLootScope.Context(0);
            _beyondRoll = false;
            string original = Creature.GetValue(ctx) as string;
            if (RiftLootBridge.TryContext((LootDrops.Context)ctx, out RiftLootBridge.Profile riftProfile))
            {
                EquipmentLootScope.AuthorizeContext(riftProfile.LootFloor);
                __state.PreviousCreature = original;
                __state.Changed = true;
                __state.Rift = riftProfile;
                Creature.SetValue(ctx, riftProfile.Actor.LootAlias ?? riftProfile.Actor.SourcePrefab);
                Biome.SetValue(ctx, FloorCatalog.Biome(riftProfile.LootFloor));
                Level.SetValue(ctx, FloorCatalog.LootLevel(riftProfile.LootFloor));
                Boss.SetValue(ctx, riftProfile.Actor.Named);
                Source.SetValue(ctx, riftProfile.Actor.Named ? "boss" : "elite");
                _beyondRoll = true;
                return;
            }
            string alias = BossFloorDefinition.LootAliasFor(original);
            BossCreature definition = BossFloorDefinition.CreatureFor(original);
            if ((original is not null && original.StartsWith("mellarel.beyond.trial_", StringComparison.Ordinal) || definition is not null) && Event.GetValue(ctx) is string eventId && eventId.StartsWith("kill:", StringComparison.Ordinal))
            {
                // Only creatures with a non-blank defined name that pass the ZDO ownership check
                // get numbered uniques and an equipment floor.
                __state.OwnedNamed = !string.IsNullOrWhiteSpace(definition?.Name) && OwnedNamedKill(original, eventId, out _);
                if (__state.OwnedNamed)
                {
                    EquipmentLootScope.AuthorizeContext(BossFloorDefinition.FloorForPrefab(original));
                    __state.NumberedChance = NumberedChance((LootDrops.Context)ctx);
                }
                int floor = BossFloorDefinition.FloorForPrefab(original);
                Biome.SetValue(ctx, FloorCatalog.Biome(floor));
                Level.SetValue(ctx, FloorCatalog.LootLevel(floor));
                Corrupted.SetValue(ctx, definition?.Corrupted == true);
                // The boss flag and "boss" source are forced only for defined floors 7 and above
                // that also have a loot alias.
                if (definition?.Floor >= 7 && alias is not null) { Boss.SetValue(ctx, true); Source.SetValue(ctx, "boss"); }
                // The real prefab is recorded even when no alias swaps the creature, because the
                // postfix looks up summit and numbered rewards by it.
                __state.PreviousCreature = original;
                if (alias is not null) Creature.SetValue(ctx, alias);
                __state.Changed = true;
                _beyondRoll = true;
            }
        }

        /// <summary>
        /// Harmony runs this after the postfix and whether or not Roll threw. The creature restore
        /// sits in a try so that the scope and the lease are still reset if SetValue fails. The
        /// exception is returned unchanged, so it propagates.
        /// </summary>
        private static Exception Finalizer(Exception __exception, object ctx, RollState __state)
        {
            try
            {
                if (__state.Changed) Creature.SetValue(ctx, __state.PreviousCreature);
            }
            finally
            {
                _beyondRoll = __state.PreviousScope;
                __state.Equipment.Dispose();
            }
            return __exception;
        }

        private static void Postfix(object ctx, Random rng, RollState __state, List<LootDrops.Reward> __result)
        {
            LootDrops.Context profile = (LootDrops.Context)ctx;
            if (!__state.Changed) return;
            // Rift rolls skip all summit, numbered and jewel filtering below; the bridge alone
            // shapes them.
            if (__state.Rift is not null) { RiftLootBridge.Roll(profile, __result, rng, __state.Rift); return; }
            if (BasinSummitRewards.IsKill(__state.PreviousCreature, profile.EventId) && !LootSystem.Disabled && LootSystem.Allows(LootSystem.Group.Loot, profile.Source))
            {
                BasinSummitRewards.Normalize(__result, r => r.Prefab?.name,
                    id => new LootDrops.Reward { Prefab = RequireJewel(id), Stack = 1, Unique = true, Rarity = ItemRarity.Legendary });
            }
            if (__state.OwnedNamed)
            {
                var assigned = FloorUniqueRewards.ForTarget(__state.PreviousCreature);
                // Every assigned unique that rolled naturally is removed first, so only Normalize,
                // using rng and the stored chance, decides whether it drops.
                __result.RemoveAll(r => r?.Prefab != null && assigned.Any(a => a.Item == r.Prefab.name));
                FloorUniqueRewards.Normalize(__result, NumberedPromises(__state.PreviousCreature!, profile),
                    r => r.Prefab?.name,
                    id => new LootDrops.Reward { Prefab = RequireJewel(id), Stack = 1, Unique = true, Rarity = ItemRarity.Legendary },
                    rng.NextDouble, __state.NumberedChance);
                int floor = BossFloorDefinition.FloorForPrefab(__state.PreviousCreature);
                // Floors outside 1–20 skip the progression filter on the remaining rewards.
                if (floor is >= 1 and <= 20) __result.RemoveAll(r => r?.Prefab != null && !BossLootProgression.Allows(profile, r.Prefab.name, floor));
            }
            // Reached only by changed non-rift rolls, because rift rolls returned earlier.
            __result.RemoveAll(reward => reward?.Prefab?.name == "PT_Jewel_WombOfCorruption");
        }
    }

    /// <summary>
    /// Holds the outer thread-static values so the finalizer can restore them after nested or
    /// failing Materialize calls.
    /// </summary>
    private struct MaterializeState { public bool Beyond, Summit; public IReadOnlyList<FloorUniqueReward> Numbered; public RiftLootBridge.Profile Rift; }

    [HarmonyPatch]
    private static class MaterializeProfile
    {
        private static MethodBase TargetMethod() => AccessTools.Method(Drops, "Materialize") ?? throw new MissingMethodException("LootDrops.Materialize");
        /// <summary>
        /// Numbered promises are recomputed from the context here, because RollState does not
        /// outlive the Roll call.
        /// </summary>
        private static void Prefix(object ctx, out MaterializeState __state)
        {
            __state = new MaterializeState { Beyond = _materializingBeyond, Summit = _materializingSummit, Numbered = _materializingNumbered };
            if (RiftLootBridge.TryContext((LootDrops.Context)ctx, out RiftLootBridge.Profile riftProfile)) __state.Rift = riftProfile;
            string creature = Creature.GetValue(ctx) as string;
             _materializingBeyond = __state.Rift is not null || BossFloorDefinition.CreatureFor(creature) is not null
                || (creature?.StartsWith("mellarel.beyond.trial_", StringComparison.Ordinal) ?? false);
            _materializingSummit = BasinSummitRewards.IsKill(creature, Event.GetValue(ctx) as string);
            _materializingNumbered = __state.Rift is not null ? Array.Empty<FloorUniqueReward>() : NumberedPromises(creature, (LootDrops.Context)ctx);
        }
        /// <summary>
        /// This runs before the finalizer, so the thread-static flags still describe this call.
        /// </summary>
        private static void Postfix(object ctx, Random rng, MaterializeState __state, List<ItemDrop.ItemData> __result)
        {
            if (__state.Rift is not null) { RiftLootBridge.Materialized((LootDrops.Context)ctx, __result, rng, __state.Rift); return; }
            if (_materializingBeyond)
                foreach (ItemDrop.ItemData material in __result) RiftItemLevels.ApplyLowerSource(material);
            if (_materializingSummit) BasinSummitRewards.TrimDuplicates(__result, it => it.m_dropPrefab?.name);
            if (_materializingNumbered is not null) FloorUniqueRewards.TrimDuplicates(__result, _materializingNumbered, it => it.m_dropPrefab?.name);
            // Guaranteed summit jewels and numbered uniques are forced to a stack of 1, whatever
            // amount the roll produced.
            foreach (ItemDrop.ItemData item in __result)
                if ((_materializingSummit && BasinSummitRewards.Guaranteed(item.m_dropPrefab?.name)) || _materializingNumbered?.Any(r => r.Item == item.m_dropPrefab?.name) == true) item.m_stack = 1;
        }
        /// <summary>
        /// Restores the outer call's flags even when Materialize throws, so later corruption checks
        /// on this thread are not affected.
        /// </summary>
        private static Exception Finalizer(MaterializeState __state, Exception __exception)
        {
            _materializingBeyond = __state.Beyond;
            _materializingSummit = __state.Summit;
            _materializingNumbered = __state.Numbered;
            return __exception;
        }
    }

    [HarmonyPatch]
    private static class PreserveGuaranteedPair
    {
        private static MethodBase TargetMethod() => AccessTools.Method(typeof(ItemCorruption), "Corrupt", new[] { typeof(ItemDrop.ItemData), typeof(Random), typeof(bool) })
            ?? throw new MissingMethodException("ItemCorruption.Corrupt");
        /// <summary>
        /// Skips the original Corrupt and reports Kept for guaranteed summit jewels during a summit
        /// materialize, or for any numbered unique. Because the flags are set only inside
        /// Materialize, corruption elsewhere runs unchanged.
        /// </summary>
        private static bool Prefix(ItemDrop.ItemData it, ref ItemCorruption.Outcome __result)
        {
            if ((!_materializingSummit || !BasinSummitRewards.Guaranteed(it?.m_dropPrefab?.name))
                && _materializingNumbered?.Any(r => r.Item == it?.m_dropPrefab?.name) != true) return true;
            __result = ItemCorruption.Outcome.Kept;
            return false;
        }
    }

    [HarmonyPatch]
    private static class PreserveWorldBossFirstDropBonus
    {
        private static MethodBase TargetMethod() => Drops.GetMethod("FirstUniqueBoost", BindingFlags.Public | BindingFlags.Static, null, new[] { RequiredType("PassiveTree.Loot.LootCatalog+TableDef"), typeof(Player) }, null) ?? throw new MissingMethodException(Drops.FullName, "FirstUniqueBoost");
        /// <summary>
        /// During a Beyond roll the boost is forced to 1 and the original method is skipped; other
        /// rolls keep the library's value.
        /// </summary>
        private static bool Prefix(ref float __result)
        {
            if (!_beyondRoll) return true;
            __result = 1f;
            return false;
        }
    }

    /// <summary>
    /// Resolves types from the assembly of the registered PoV plugin instance. This throws if the
    /// plugin is not in Chainloader.PluginInfos or the type is absent.
    /// </summary>
    private static Type RequiredType(string name) => Chainloader.PluginInfos[BeyondPlugin.PathOfValheimanGuid].Instance.GetType().Assembly.GetType(name, true)!;

    /// <summary>
    /// Context.GetField with default binding finds public fields only; the type must match exactly,
    /// and subclasses are rejected.
    /// </summary>
    private static FieldInfo RequiredField(string name, Type? type = null)
    {
        FieldInfo? field = Context.GetField(name);
        if (field is null) throw new MissingFieldException(Context.FullName, name);
        if (field.FieldType != (type ?? typeof(string))) throw new InvalidOperationException("Unsupported PoV loot context: " + name);
        return field;
    }

    /// <summary>
    /// Uses the same "kill:&lt;user&gt;:&lt;id&gt;" parsing as NumberedPromises, and also requires
    /// the run value to parse as a 32-digit Guid in "N" format. cheated is set only when the ZDO
    /// exists.
    /// </summary>
    private static bool OwnedNamedKill(string prefab, string eventId, out bool cheated)
    {
        cheated = false;
        string[] parts = eventId.Substring(5).Split(':');
        if (parts.Length != 2 || !long.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out long user)
            || !uint.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out uint id)) return false;
        ZDO zdo = ZDOMan.instance?.GetZDO(new ZDOID(user, id));
        if (zdo is not null) cheated = zdo.GetInt(ZDOVars.s_cheated) == 2;
        return zdo is not null && zdo.GetPrefab() == prefab.GetStableHashCode() && PovAdapter.IsManagedCreature(zdo)
            && Guid.TryParseExact(zdo.GetString("mellarel.beyond.run"), "N", out _);
    }
}
