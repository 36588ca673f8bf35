/*
 * Adjusts the PoV plugin's loot rolls for Beyond creatures by patching its LootDrops and
 * ItemCorruption methods with Harmony, reaching PoV's private context type and fields by
 * reflection. The Roll prefix retargets the context to a rift profile or a boss-floor creature.
 * The Roll postfix then normalizes summit and numbered floor-unique rewards, and the finalizer
 * puts the creature name back. Materialize sets thread-static flags that the corruption and
 * first-drop-boost patches read while it runs, and its finalizer restores the previous values.
 * Each prefix saves the prior thread-static state, so nested calls unwind to the outer values.
 */
using System;
using System.Globalization;
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using PassiveTree;
using PassiveTree.Loot;

namespace Beyond.Plugin.Integration;

internal static class PovBossLoot
{
    /// <summary>
    /// Per-thread flags: _beyondRoll is true only between a retargeted Roll prefix and its
    /// finalizer, and the materializing flags are set only between Materialize's prefix and
    /// finalizer; each patch saves and restores the outer value, so a nested call on the same
    /// thread leaves the enclosing one intact.
    /// </summary>
    [ThreadStatic] static bool _beyondRoll, _materializingBeyond, _materializingSummit;
    /// <summary>
    /// Floor-unique promises found eligible for the Materialize call now running on this thread;
    /// read by the corruption patch and the Materialize postfix.
    /// </summary>
    [ThreadStatic] static System.Collections.Generic.IReadOnlyList<Core.FloorUniqueReward> _materializingNumbered;
    internal static bool MaterializingBeyond => _materializingBeyond;

    /// <summary>
    /// Static initializers run in textual order, so Drops and Context must stay above every
    /// RequiredField call; any lookup failing here surfaces as a TypeInitializationException on the
    /// class's first use.
    /// </summary>
    private static readonly Type Drops =
        RequiredType("PassiveTree.Loot.LootDrops");

    private static readonly Type Context =
        RequiredType("PassiveTree.Loot.LootDrops+Context");

    /// <summary>
    /// RequiredField expects string fields by default; Level, Corrupted and Boss pass int or bool
    /// explicitly.
    /// </summary>
    private static readonly System.Reflection.FieldInfo Creature =
        RequiredField("Creature");

    private static readonly System.Reflection.FieldInfo Event =
        RequiredField("EventId");

    private static readonly System.Reflection.FieldInfo Biome =
        RequiredField("Biome");

    private static readonly System.Reflection.FieldInfo Level =
        RequiredField("Level", typeof(int));

    private static readonly System.Reflection.FieldInfo Corrupted =
        RequiredField("Corrupted", typeof(bool));

    private static readonly System.Reflection.FieldInfo Boss =
        RequiredField("Boss", typeof(bool));

    private static readonly System.Reflection.FieldInfo Source =
        RequiredField("Source");

    /// <summary>
    /// Private static TableAllows(Context, string), looked up with an exact parameter list;
    /// NumberedPromises invokes it per promised item, and only a boxed true counts as allowed.
    /// </summary>
    private static readonly System.Reflection.MethodInfo TableAllows =
        Drops.GetMethod(
                "TableAllows",
                System.Reflection.BindingFlags.NonPublic |
                    System.Reflection.BindingFlags.Static,
                null,
                new[] { Context, typeof(string) },
                null)
            ?? throw new MissingMethodException(
                "LootDrops.TableAllows");

    /// <summary>
    /// Throws InvalidOperationException unless both summit jewels are registered in ObjectDB with
    /// an ItemDrop, the same check the reward factories in the Roll postfix run through
    /// RequireJewel.
    /// </summary>
    internal static void ValidateSummitRewards()
    {
        RequireJewel("PT_Jewel_HeartOfFallenRunes");
        RequireJewel("PT_Jewel_WhisperOfNiflheim");
    }

    internal static void ValidateUnique(string id) => RequireJewel(id);

    /// <summary>
    /// Returns the floor-unique promises for prefab that this kill may pay out, or an empty array
    /// when there are none, loot is disabled or the kill cannot be shown to be owned.
    /// </summary>
    private static System.Collections.Generic.IReadOnlyList<Core.FloorUniqueReward>
        NumberedPromises(
            string? prefab,
            LootDrops.Context ctx)
    {
        var promises = Core.FloorUniqueRewards.ForTarget(prefab);
        // EventId must look like kill:<user>:<id>; anything else, including null, yields no
        // promises.
        if (promises.Count == 0 ||
            LootSystem.Disabled ||
            ctx.EventId == null ||
            !ctx.EventId.StartsWith("kill:", StringComparison.Ordinal))
        {
            return Array.Empty<Core.FloorUniqueReward>();
        }
        // Drop the five-character kill: prefix and split the rest, so kill:123:45 gives user 123
        // and id 45; NumberStyles.None rejects signs and whitespace on the id, while the user part
        // may carry a sign.
        var ids = ctx.EventId[5..].Split(':');
        if (ids.Length != 2 ||
            !long.TryParse(ids[0], NumberStyles.Integer,
                CultureInfo.InvariantCulture, out var user) ||
            !uint.TryParse(ids[1], NumberStyles.None,
                CultureInfo.InvariantCulture, out var id))
        {
            return Array.Empty<Core.FloorUniqueReward>();
        }
        // The ZDO named by the event must still exist and carry prefab's stable hash, so an event
        // id pointing at a different object is refused.
        var zdo = ZDOMan.instance?.GetZDO(new ZDOID(user, id));
        var target = Plugin.World.BossFloorDefinition.CreatureFor(prefab);
        // OwnedKill receives whether the ZDO is a managed creature whose floor target has a name,
        // whether its cheated value is 2, its stored run string and the event id.
        if (zdo == null ||
            zdo.GetPrefab()
                != StringExtensionMethods.GetStableHashCode(prefab) ||
            !Core.FloorUniqueRewards.OwnedKill(
                PovAdapter.IsManagedCreature(zdo) &&
                    !string.IsNullOrWhiteSpace(target?.Name),
                zdo.GetInt(ZDOVars.s_cheated, 0) == 2,
                zdo.GetString("mellarel.beyond.run", ""),
                ctx.EventId))
        {
            return Array.Empty<Core.FloorUniqueReward>();
        }
        // Each promise must pass both the floor progression check for the target's floor and PoV's
        // own TableAllows for the item; ToArray snapshots the result.
        return promises.Where(r =>
            BossLootProgression.Allows(ctx, r.Item, target.Floor) &&
            TableAllows.Invoke(null, new object[] { ctx, r.Item }) is true)
            .ToArray();
    }

    /// <summary>
    /// Throws if ObjectDB is absent, the id is unknown or the prefab lacks ItemDrop; inside the
    /// Roll postfix such a throw reaches the finalizer, which restores state and rethrows.
    /// </summary>
    private static UnityEngine.GameObject RequireJewel(string id)
    {
        var prefab = ObjectDB.instance?.GetItemPrefab(id);
        if (prefab == null || prefab.GetComponent<ItemDrop>() == null)
            throw new InvalidOperationException(
                "Required summit jewel is unavailable: " + id);
        return prefab;
    }

    /// <summary>
    /// Resolves a type from the assembly of the loaded PoV plugin instance; GetType with
    /// throwOnError true throws instead of returning null, and a missing plugin key throws from the
    /// dictionary indexer.
    /// </summary>
    private static Type RequiredType(string name)
    {
        return Chainloader.PluginInfos["treextr.pathofvalheiman"].Instance.GetType()
            .Assembly.GetType(name, true)!;
    }

    /// <summary>
    /// Finds a public field on Context and requires its type to equal the given type exactly, or
    /// string when none is given; any other type throws.
    /// </summary>
    private static System.Reflection.FieldInfo RequiredField(
        string name,
        Type? type = null)
    {
        var result = Context.GetField(name) ??
            throw new MissingFieldException(Context.FullName, name);
        if (result.FieldType != (type ?? typeof(string)))
            throw new InvalidOperationException(
                "Unsupported PoV loot context: " + name);
        return result;
    }

    /// <summary>
    /// True when eventId's kill target is a live managed creature with prefab's hash and a run
    /// string that parses as a 32-digit N-format Guid. Expects the caller to have checked the kill:
    /// prefix; cheated reports a cheated value of 2 and stays false when the ZDO is missing.
    /// </summary>
    private static bool OwnedNamedKill(
        string prefab,
        string eventId,
        out bool cheated)
    {
        cheated = false;
        var ids = eventId[5..].Split(':');
        if (ids.Length != 2 ||
            !long.TryParse(ids[0], NumberStyles.Integer,
                CultureInfo.InvariantCulture, out var user) ||
            !uint.TryParse(ids[1], NumberStyles.None,
                CultureInfo.InvariantCulture, out var id))
        {
            return false;
        }
        var zdo = ZDOMan.instance?.GetZDO(new ZDOID(user, id));
        if (zdo != null)
            cheated = zdo.GetInt(ZDOVars.s_cheated, 0) == 2;
        return zdo != null &&
            zdo.GetPrefab() ==
                StringExtensionMethods.GetStableHashCode(prefab) &&
            PovAdapter.IsManagedCreature(zdo) &&
            Guid.TryParseExact(
                zdo.GetString("mellarel.beyond.run", ""),
                "N",
                out _);
    }

    /// <summary>
    /// Passed by Harmony from Roll's prefix to its postfix and finalizer: the outer _beyondRoll
    /// value, the equipment lease to dispose, the creature name to put back, and which path the
    /// prefix took.
    /// </summary>
    private struct RollState
    {
        public bool PreviousScope;
        public EquipmentLootScope.Lease Equipment;
        public string? PreviousCreature;
        public bool Changed;
        public bool OwnedNamed;
        public RiftLootBridge.Profile? Rift;
    }

    /// <summary>
    /// Outer values of the three materializing fields, restored by Materialize's finalizer, plus
    /// the rift profile when the context is a rift.
    /// </summary>
    private struct MaterializeState
    {
        public bool Beyond, Summit;
        public System.Collections.Generic.IReadOnlyList<Core.FloorUniqueReward>?
            Numbered;
        public RiftLootBridge.Profile? Rift;
    }

    [HarmonyPatch]
    private static class SpecificTables
    {
        private static System.Reflection.MethodBase TargetMethod()
        {
            return Drops.GetMethod(
                    "Roll",
                    System.Reflection.BindingFlags.Public |
                        System.Reflection.BindingFlags.Static,
                    null,
                    new[] { Context, typeof(Random) },
                    null)
                ?? throw new MissingMethodException(
                    Drops.FullName, "Roll");
        }

        /// <summary>
        /// Leases an equipment scope and clears _beyondRoll before choosing a path, so a roll that
        /// is neither rift nor Beyond runs with the flag off even when nested inside one.
        /// </summary>
        private static void Prefix(
            object ctx,
            out RollState __state)
        {
            __state = new RollState
            {
                PreviousScope = _beyondRoll,
                Equipment = EquipmentLootScope.Context(0)
            };
            _beyondRoll = false;
            var prefab = Creature.GetValue(ctx) as string;
            // Rift path: retarget the context to the actor's loot alias or source prefab, take
            // biome and level from the rift's loot floor, and mark named actors as boss and others
            // as elite.
            if (RiftLootBridge.TryContext(
                (LootDrops.Context)ctx,
                out var rift))
            {
                EquipmentLootScope.AuthorizeContext(rift.LootFloor);
                __state.PreviousCreature = prefab;
                __state.Changed = true;
                __state.Rift = rift;
                Creature.SetValue(
                    ctx,
                    rift.Actor.LootAlias ?? rift.Actor.SourcePrefab);
                Biome.SetValue(
                    ctx,
                    Core.FloorCatalog.Biome(rift.LootFloor));
                Level.SetValue(
                    ctx,
                    Core.FloorCatalog.LootLevel(rift.LootFloor));
                Boss.SetValue(ctx, rift.Actor.Named);
                Source.SetValue(
                    ctx,
                    rift.Actor.Named ? "boss" : "elite");
                _beyondRoll = true;
                return;
            }
            var loot = Plugin.World.BossFloorDefinition.LootAliasFor(prefab);
            var creature = Plugin.World.BossFloorDefinition.CreatureFor(prefab);
            // Continue only for a trial_-prefixed prefab or one with a floor creature, and only
            // for a kill: event id; a null prefab counts as non-trial here.
            if ((!prefab?.StartsWith("mellarel.beyond.trial_", StringComparison.Ordinal) != false &&
                    creature is null) ||
                Event.GetValue(ctx) is not string id ||
                !id.StartsWith("kill:", StringComparison.Ordinal))
            {
                return;
            }
            // Only named floor creatures with an owned kill authorize equipment loot for their
            // floor and get the numbered-reward pass in the postfix.
            __state.OwnedNamed = !string.IsNullOrWhiteSpace(creature?.Name) &&
                OwnedNamedKill(prefab!, id, out _);
            if (__state.OwnedNamed)
                EquipmentLootScope.AuthorizeContext(
                    Plugin.World.BossFloorDefinition.FloorForPrefab(prefab));
            var floor = Plugin.World.BossFloorDefinition.FloorForPrefab(
                prefab);
            // Biome, level and corruption are rewritten for every accepted kill, but boss status
            // only when the creature's floor is at least 7 and it has a loot alias: floor 7 with
            // an alias becomes a boss roll, while floor 6 keeps PoV's values.
            Biome.SetValue(ctx, Core.FloorCatalog.Biome(floor));
            Level.SetValue(ctx, Core.FloorCatalog.LootLevel(floor));
            Corrupted.SetValue(ctx, creature?.Corrupted ?? false);
            if (creature?.Floor >= 7 &&
                loot != null)
            {
                Boss.SetValue(ctx, true);
                Source.SetValue(ctx, "boss");
            }
            // The original name is saved before the alias is written so the finalizer can restore
            // it; Changed is set even when no alias exists.
            __state.PreviousCreature = prefab;
            if (loot != null) Creature.SetValue(ctx, loot);
            __state.Changed = true;
            _beyondRoll = true;
        }

        /// <summary>
        /// Harmony runs this after the postfix, even when Roll or a patch throws: it restores the
        /// creature name, then in the finally block the outer _beyondRoll and the lease, and
        /// returns the exception so it still propagates.
        /// </summary>
        private static Exception? Finalizer(
            Exception? __exception,
            object ctx,
            RollState __state)
        {
            try
            {
                if (__state.Changed)
                    Creature.SetValue(ctx, __state.PreviousCreature);
            }
            finally
            {
                _beyondRoll = __state.PreviousScope;
                __state.Equipment.Dispose();
            }
            return __exception;
        }

        private static void Postfix(
            object ctx,
            Random rng,
            RollState __state,
            System.Collections.Generic.List<LootDrops.Reward> __result)
        {
            var profile = (LootDrops.Context)ctx;
            // Unchanged contexts are left to PoV, and rift rolls are delegated whole to
            // RiftLootBridge.
            if (!__state.Changed) return;
            if (__state.Rift != null)
            {
                RiftLootBridge.Roll(profile, __result, rng, __state.Rift);
                return;
            }
            // Summit jewels are normalized only for a summit kill of the original creature, with
            // loot enabled and a source allowed to drop uniques.
            if (Core.BasinSummitRewards.IsKill(
                    __state.PreviousCreature,
                    profile.EventId) &&
                !LootSystem.Disabled &&
                LootSystem.Allows(LootSystem.Group.Unique, profile.Source))
            {
                Core.BasinSummitRewards.Normalize(
                    __result,
                    r => r.Prefab?.name,
                    id => new LootDrops.Reward
                    {
                        Prefab = RequireJewel(id),
                        Stack = 1,
                        Unique = true,
                        Rarity = ItemRarity.Legendary
                    });
            }
            if (__state.OwnedNamed)
            {
                // Every item assigned to this target is stripped first; Normalize then adds back
                // the eligible numbered promises, drawing randomness from rng.
                var assigned = Core.FloorUniqueRewards.ForTarget(
                    __state.PreviousCreature);
                __result.RemoveAll(r => r?.Prefab != null &&
                    assigned.Any(a => a.Item == r.Prefab.name));
                Core.FloorUniqueRewards.Normalize(
                    __result,
                    NumberedPromises(__state.PreviousCreature, profile),
                    r => r.Prefab?.name,
                    id => new LootDrops.Reward
                    {
                        Prefab = RequireJewel(id),
                        Stack = 1,
                        Unique = true,
                        Rarity = ItemRarity.Legendary
                    },
                    rng.NextDouble);
                var floor = Plugin.World.BossFloorDefinition.FloorForPrefab(
                    __state.PreviousCreature);
                // For floors 1 to 20, every remaining reward must also pass progression for that
                // floor; a floor outside that range skips this filter.
                if (floor >= 1 &&
                    floor <= 20)
                {
                    __result.RemoveAll(r => r?.Prefab != null &&
                        !BossLootProgression.Allows(
                            profile,
                            r.Prefab.name,
                            floor));
                }
            }
            // This jewel is removed from every changed non-rift roll, since rift rolls return
            // earlier.
            __result.RemoveAll(reward =>
                reward?.Prefab?.name == "PT_Jewel_WombOfCorruption");
        }
    }

    [HarmonyPatch]
    private static class PreserveGuaranteedPair
    {
        private static System.Reflection.MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(ItemCorruption), "Corrupt",
                 [typeof(ItemDrop.ItemData), typeof(Random), typeof(bool)])
                ?? throw new MissingMethodException(
                    "ItemCorruption.Corrupt");
        }

        /// <summary>
        /// Returning false skips the original Corrupt and reports NoChange, so guaranteed summit
        /// jewels and promised floor uniques leave Materialize uncorrupted; other items fall
        /// through to PoV.
        /// </summary>
        private static bool Prefix(ItemDrop.ItemData it,
            ref ItemCorruption.Outcome __result)
        {
            if (_materializingSummit &&
                Core.BasinSummitRewards.Guaranteed(
                    it?.m_dropPrefab?.name))
            {
                __result = ItemCorruption.Outcome.NoChange;
                return false;
            }
            if (_materializingNumbered?.Any(r =>
                    r.Item == it?.m_dropPrefab?.name) == true)
            {
                __result = ItemCorruption.Outcome.NoChange;
                return false;
            }
            return true;
        }
    }

    [HarmonyPatch]
    private static class PreserveWorldBossFirstDropBonus
    {
        private static System.Reflection.MethodBase TargetMethod()
        {
            return Drops.GetMethod(
                    "FirstUniqueBoost",
                    System.Reflection.BindingFlags.Public |
                        System.Reflection.BindingFlags.Static,
                    null,
                    new[]
                    {
                        RequiredType("PassiveTree.Loot.LootCatalog+TableDef"),
                        typeof(Player)
                    },
                    null)
                ?? throw new MissingMethodException(
                    Drops.FullName,
                    "FirstUniqueBoost");
        }

        /// <summary>
        /// Forces 1 only while a retargeted Roll is running on this thread; outside that scope PoV
        /// computes the value.
        /// </summary>
        private static bool Prefix(ref float __result)
        {
            if (!_beyondRoll) return true;
            __result = 1f;
            return false;
        }
    }

    [HarmonyPatch]
    private static class MaterializeProfile
    {
        private static System.Reflection.MethodBase TargetMethod()
        {
            return AccessTools.Method(Drops, "Materialize")
                ?? throw new MissingMethodException(
                    "LootDrops.Materialize");
        }

        /// <summary>
        /// Looks up the rift profile before the flags are set, because a rift context counts as
        /// Beyond and gets an empty promise list, so the numbered checks match nothing.
        /// </summary>
        private static void Prefix(object ctx, out MaterializeState __state)
        {
            __state = new MaterializeState
            {
                Beyond = _materializingBeyond,
                Summit = _materializingSummit,
                Numbered = _materializingNumbered
            };
            if (RiftLootBridge.TryContext(
                (LootDrops.Context)ctx,
                out var rift))
            {
                __state.Rift = rift;
            }
            var prefab = Creature.GetValue(ctx) as string;
            _materializingBeyond = __state.Rift != null ||
                Plugin.World.BossFloorDefinition.CreatureFor(prefab) != null ||
                prefab?.StartsWith("mellarel.beyond.trial_", StringComparison.Ordinal) == true;
            _materializingSummit = Core.BasinSummitRewards.IsKill(
                prefab,
                Event.GetValue(ctx) as string);
            _materializingNumbered = __state.Rift != null
                ? Array.Empty<Core.FloorUniqueReward>()
                : NumberedPromises(
                    prefab,
                    (LootDrops.Context)ctx);
        }

        private static void Postfix(
            object ctx,
            Random rng,
            MaterializeState __state,
            System.Collections.Generic.List<ItemDrop.ItemData> __result)
        {
            if (__state.Rift != null)
            {
                RiftLootBridge.Materialized(
                    (LootDrops.Context)ctx,
                    __result,
                    rng,
                    __state.Rift);
                return;
            }
            // Trims duplicate summit jewels and duplicate promised uniques from the materialized
            // items.
            if (_materializingSummit)
                Core.BasinSummitRewards.TrimDuplicates(
                    __result, it => it.m_dropPrefab?.name);
            if (_materializingNumbered != null)
                Core.FloorUniqueRewards.TrimDuplicates(
                    __result,
                    _materializingNumbered,
                    it => it.m_dropPrefab?.name);
            // Since && binds tighter than ||, an item is forced to a stack of 1 when it is a
            // guaranteed summit jewel during a summit kill, or when it matches any numbered
            // promise.
            foreach (var item in __result)
                if (_materializingSummit &&
                         Core.BasinSummitRewards.Guaranteed(
                             item.m_dropPrefab?.name) ||
                         _materializingNumbered?.Any(r =>
                             r.Item == item.m_dropPrefab?.name) == true)
                    item.m_stack = 1;
        }

        /// <summary>
        /// Restores the outer flags even when Materialize throws, and returns the exception so it
        /// is rethrown.
        /// </summary>
        private static Exception? Finalizer(
            MaterializeState __state,
            Exception? __exception)
        {
            _materializingBeyond = __state.Beyond;
            _materializingSummit = __state.Summit;
            _materializingNumbered = __state.Numbered;
            return __exception;
        }
    }
}
