/*
 * Connects Beyond's enemy spawning to the PoV plugin's creature rarity and difficulty systems
 * through reflection and Harmony patches. The constructor resolves and checks the reflected types,
 * methods, enum names and exclusion predicates up front, so a mismatched host fails at load
 * instead of mid-run. Preflight checks compare the modifier ids each floor, quest or rift tier
 * needs against the host's turn-off lists. ConfigureSpawn then stamps ZDO keys, assigns rarity and
 * modifiers through ApplyModifiers and verifies the result. The nested patches read those same ZDO
 * keys to widen difficulty eligibility, replace or scale health and damage factors, and keep PoV
 * from resyncing assigned modifiers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Beyond.Core;
using Beyond.Plugin.World;
using Valheiman.Api;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using ZNetViewRef = ZNetView;

namespace Beyond.Plugin.Integration
{
    internal sealed class PovAdapter
    {
        /// <summary>
        /// Written to the ZDO by ApplyModifiers and read back by PreserveTrialModifiers, where a
        /// stored value of 0..5 on a managed creature stops PoV's Sync from running.
        /// </summary>
        private const string ModifierCountKey = "mellarel.beyond.modifierCount";
        /// <summary>
        /// Set by ConfigureSpawn when the resolved eligibility is stars-only;
        /// RiftDifficultyEligibility reads it to force difficulty eligibility for managed
        /// creatures.
        /// </summary>
        internal const string StarsOnlyKey = "mellarel.beyond.starsOnly";
        /// <summary>
        /// Lazily filled by ExclusionReader, one slot for the normal list and one for the boss
        /// list; static because ModifierBlock and the other static preflights use them without an
        /// instance.
        /// </summary>
        private static MethodInfo _normalSilenced;
        private static MethodInfo _bossSilenced;
        /// <summary>
        /// Resolved once in the constructor with exact parameter types (Character plus the PoV
        /// enum), so a signature change throws at construction.
        /// </summary>
        private readonly MethodInfo _raritySet;
        private readonly MethodInfo _modsSet;
        private readonly PropertyInfo _working;
        private readonly Type _rarityType;
        private readonly Type _modifierType;

        public PovAdapter()
        {
            // Compatibility and spawn-health checks run before any reflection, so their failures
            // surface first.
            Pov6Compatibility.Require(
                "Beyond creature/content integration",
                new[] { "creatures", "items.details" });
            PovSpawnHealth.Validate();
            SurvivorRestoration.Validate();
            // PluginInfos is a dictionary, so this indexer throws if the plugin with that GUID is
            // not loaded.
            var assembly = Chainloader.PluginInfos["treextr.pathofvalheiman"].Instance.GetType().Assembly;
            var creature = RequiredType(assembly, "PassiveTree.CreatureRarity");
            var mods = RequiredType(assembly, "PassiveTree.RarityMods");
            _rarityType = RequiredType(assembly, "PassiveTree.ItemRarity");
            _modifierType = RequiredType(assembly, "PassiveTree.RarityMods+Mod");
            _raritySet = RequiredMethod(creature, "Set", typeof(Character), _rarityType);
            _modsSet = RequiredMethod(mods, "Set", typeof(Character), _modifierType);
            _working = creature.GetProperty("Working", BindingFlags.Static | BindingFlags.Public)
                ?? throw new MissingMemberException("CreatureRarity.Working");
            // Enum.Parse throws for unknown names and its results are discarded. These loops only
            // prove that every rarity name used by ApplyModifiers and every required modifier id
            // exist in the host enums. The ids checked are those for five modifiers, both with and
            // without regeneration suppression.
            foreach (var name in new[] { "Common", "Magic", "Rare", "Unique" })
            {
                Enum.Parse(_rarityType, name);
            }
            Enum.Parse(_modifierType, "None");
            foreach (var id in EnemyModifierRequirements.RequiredIds(5, false).Concat(EnemyModifierRequirements.RequiredIds(5, true)).Distinct())
            {
                Enum.Parse(_modifierType, id, true);
            }
            // Warms both predicate caches and validates their signatures at construction rather
            // than at the first preflight.
            ExclusionReader(false);
            ExclusionReader(true);
        }

        /// <summary>
        /// Returns PoV's Silenced(string) predicate from BossStars for native bosses or from
        /// RarityMods otherwise, caching it per list. The assembly comes from the compile-time
        /// reference to CreatureRarity, not from the Chainloader lookup.
        /// </summary>
        private static MethodInfo ExclusionReader(bool boss)
        {
            var cached = boss ? _bossSilenced : _normalSilenced;
            if (cached is not null)
            {
                return cached;
            }
            var assembly = typeof(PassiveTree.CreatureRarity).Assembly;
            var type = RequiredType(assembly, boss ? "PassiveTree.BossStars" : "PassiveTree.RarityMods");
            var method = type.GetMethod(
                    "Silenced",
                    BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Public,
                    null,
                    new[] { typeof(string) },
                    null)
                ?? throw new MissingMethodException(type.FullName, "Silenced(string)");
            // The result of Invoke is cast straight to bool in ModifierBlock, so a non-bool or
            // open generic predicate is rejected here.
            if (method.ReturnType != typeof(bool) || method.ContainsGenericParameters)
            {
                throw new InvalidOperationException($"Unsupported PoV modifier-exclusion predicate: {type.FullName}");
            }
            if (boss)
            {
                _bossSilenced = method;
            }
            else
            {
                _normalSilenced = method;
            }
            return method;
        }

        /// <summary>
        /// Returns an empty string when nothing blocks the spawn, otherwise a user-facing message.
        /// The message names the missing ids and which host list (bosses or ordinary) to edit.
        /// </summary>
        private static string ModifierBlock(int count, bool noRegen, bool nativeBoss)
        {
            // With rarity not working no modifiers are applied, so nothing can be blocked.
            if (!PassiveTree.CreatureRarity.Working)
            {
                return "";
            }
            var reader = ExclusionReader(nativeBoss);
            var missing = EnemyModifierRequirements.Missing(
                count,
                noRegen,
                true,
                id => (bool)(reader.Invoke(null, new object[] { id })
                    ?? throw new InvalidOperationException("PoV exclusion reader returned no result.")));
            return missing.Length == 0
                ? ""
                : $"Host PoV disables required Beyond modifiers: {string.Join(", ", missing)}. "
                + $"Remove these IDs from '{(nativeBoss ? "Modifiers turned off on bosses" : "Modifiers turned off")}' before opening.";
        }

        /// <summary>
        /// Floor 0 checks a flat three ordinary modifiers. Other floors check every candidate
        /// creature that carries modifiers and stop at the first failure, whose message is left in
        /// reason. Floors above 6 take candidates from the expansion list; lower floors use the
        /// guards, boss and optional reinforcement.
        /// </summary>
        internal bool ModifiersAllowFloor(int floor, out string reason)
        {
            reason = "";
            if (!Enabled)
            {
                return true;
            }
            if (floor == 0)
            {
                reason = ModifierBlock(3, false, false);
                return reason.Length == 0;
            }
            // Catalogue bosses may be configured well above their historical
            // nightmare counts. Continue to validate every deterministic guard
            // and later quest-boss candidate rather than returning their floor
            // requirement as that floor's sole authored maximum.
            IEnumerable<Beyond.Plugin.World.BossCreature> candidates = floor > 6
                ? ExpansionEncounters.Creatures.Where(candidate => candidate.Floor == floor)
                : BossFloorDefinition.ForFloor(floor).Guards
                    .Concat(new[] { BossFloorDefinition.ForFloor(floor).Boss })
                    .Concat(BossFloorDefinition.ForFloor(floor).Reinforcement is { } reinforcement
                        ? new[] { reinforcement } : Array.Empty<Beyond.Plugin.World.BossCreature>());
            // Distinct drops a creature that appears more than once, for example as both guard and
            // boss, so it is validated once.
            foreach (var candidate in candidates.Distinct())
            {
                if (candidate.Modifiers == 0)
                {
                    continue;
                }
                var prefab = PrefabManager.Instance.GetPrefab(candidate.Prefab)?.GetComponent<Character>();
                // The candidate's prefab may not be registered yet; this reports a retryable
                // refusal instead of guessing its boss flag or flying state.
                if (prefab == null)
                {
                    reason = "This floor's enemy support is still preparing. Retry shortly.";
                    return false;
                }
                // A named candidate is passed to the policy as a boss, and flying comes from the
                // prefab. The resulting noRegen choice changes which required ids ModifierBlock
                // looks for.
                var noRegen = DungeonRegenerationPolicy.Suppress(true, floor,
                    !string.IsNullOrWhiteSpace(candidate.Name), prefab.m_flying);
                // prefab.IsBoss() selects the boss turn-off list, so a native boss is checked
                // against a different host setting than an ordinary enemy.
                reason = ModifierBlock(candidate.Modifiers, noRegen, prefab.IsBoss());
                if (reason.Length > 0)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Cave troll health is validated first and may throw; after that the ambush needs two
        /// ordinary modifiers with regeneration allowed.
        /// </summary>
        internal static bool ModifiersAllowQuestAmbush(out string reason)
        {
            PovSpawnHealth.ValidateCaveTroll();
            reason = ModifierBlock(2, false, false);
            return reason.Length == 0;
        }

        /// <summary>
        /// Preflight for opening a quest preview: the cave troll health check, and for quests 1
        /// and 2 the same modifier rule as the quest ambush.
        /// </summary>
        internal static bool QuestOpeningReady(int questPreview, out string reason) =>
            QuestOpeningPreflight.Allows(questPreview, PovSpawnHealth.ValidateCaveTroll,
                () => ModifierBlock(2, false, false), out reason);

        /// <summary>
        /// Takes the highest modifier count per group across every pack allowed at this tier.
        /// Members whose regeneration the policy suppresses form one group; all others form the
        /// second group. Example: allowed minions with 2 and 3 modifiers and a regen-suppressed
        /// boss with 4 give commons=3 and bosses=4. Both groups are checked against the ordinary
        /// (non-boss) list, the second with noRegen set.
        /// </summary>
        internal static bool ModifiersAllowRift(int tier, out string reason)
        {
            reason = "";
            if (!PassiveTree.CreatureRarity.Working)
            {
                return true;
            }
            var commons = 0;
            var bosses = 0;
            foreach (var pack in RiftEncounterCatalogue.Packs.Where(pack => RiftBossTierRules.Allows(pack, tier)))
            {
                foreach (var member in pack.Formation)
                {
                    var profile = RiftBossTierRules.Profile(member, tier);
                    if (!DungeonRegenerationPolicy.Suppress(true, RiftTierProgression.LootFloor(tier),
                        member.Role == RiftEncounterMemberRole.Boss, RiftEncounterCatalogue.ById[member.CreatureId].Flying))
                    {
                        commons = Math.Max(commons, profile.ModifierCount);
                    }
                    else
                    {
                        bosses = Math.Max(bosses, profile.ModifierCount);
                    }
                }
            }
            // The second check runs only when the first passed, so reason holds the first failure.
            reason = ModifierBlock(commons, false, false);
            if (reason.Length == 0)
            {
                reason = ModifierBlock(bosses, true, false);
            }
            return reason.Length == 0;
        }

        /// <summary>
        /// Reads CreatureRarity.Working through reflection; a null value counts as disabled.
        /// </summary>
        public bool Enabled => (bool)(_working.GetValue(null) ?? false);
        internal static bool DifficultyEnabled => PassiveTree.EnemyDifficulty.SystemOn;
        /// <summary>
        /// Starting depends only on the difficulty system; rarity may be off, in which case spawns
        /// get zero modifiers.
        /// </summary>
        public bool CanStart => DifficultyEnabled;

        /// <summary>
        /// Order matters. Guard checks run first, then eligibility, ZDO stamps, balance, a
        /// fresh-spawn token, modifiers and level. Every failure after BeginNew cancels the token
        /// and rethrows, so a half-configured spawn is never completed.
        /// </summary>
        public void ConfigureSpawn(Character creature, int nativeLevel, int count,
            CreaturePower power, int floor = 0, bool initializeRiftHealth = false,
            bool riftBoss = false, bool earlyRift = false, bool questBalrogBirth = false)
        {
            if (!CanStart)
            {
                throw new InvalidOperationException("Enable PathOfValheiman's difficulty system before opening Beyond.");
            }
            var zdo = creature.GetComponent<ZNetViewRef>().GetZDO();
            // A starless early-rift spawn is accepted only as a fresh rift health initialization
            // on the tier-0 loot floor for this balance rule. The rift definition must also be
            // allowed as an early minion.
            if (earlyRift
                && (!initializeRiftHealth || floor != RiftTierProgression.LootFloor(0, power.BalanceRule)
                    || !RiftCreatures.TryDefinition(zdo, out var earlyCreature)
                    || !RiftTierProfile.AllowsEarlyMember(new RiftEncounterPackMember(
                        earlyCreature.Id, RiftEncounterMemberRole.Minion, 0, -1, 0, 0))))
            {
                throw new InvalidOperationException("Starless spawning requires an exact supported fresh early Rift actor.");
            }
            // The quest Balrog birth must be a fresh rift boss under balance rule 1 on the tier-10
            // loot floor. Its quest director must also allow fresh configuration; a missing
            // component or director compares unequal to true and throws.
            if (questBalrogBirth && (earlyRift || !initializeRiftHealth
                || !riftBoss || power.BalanceRule != 1
                || floor != RiftTierProgression.LootFloor(10, 1)
                || creature.GetComponent<QuestBalrogControl>()?.Director?.AllowsFreshConfiguration(creature) != true))
            {
                throw new InvalidOperationException("Starless Balrog spawning requires its exact authored fresh quest allocation.");
            }
            var eligibility = questBalrogBirth
                ? EnemyModifierPolicy.ResolveQuestBalrog(nativeLevel, count, Enabled)
                : EnemyModifierPolicy.Resolve(nativeLevel, count, Enabled, earlyRift);
            // The policy may replace both the requested level and the modifier count, and
            // everything below uses the replaced values.
            nativeLevel = eligibility.NativeLevel; count = eligibility.Modifiers;
            if (eligibility.StarsOnly)
            {
                zdo.Set(StarsOnlyKey, true);
            }
            // The floor is stored before balancing. FloorPowerFactor.Postfix and the validation
            // message read it back.
            zdo.Set("mellarel.beyond.floor", floor);
            // PoV reads one random ZDO-persistent level for each client
            // object. Keep that native value fixed for the whole expedition;
            // Beyond's larger displayed band is deterministic from the floor.
            zdo.Set("pt_level", FloorCatalog.LootLevel(floor));
            zdo.Set("pt_level_native", FloorCatalog.LootLevel(floor));
            // BalanceCombat.Configure may return adjusted power. The stored health and damage
            // scales come from that returned value and are multiplied in by
            // FloorPowerFactor.Postfix.
            power = BalanceCombat.Configure(creature, power, floor,
                initializeRiftHealth, earlyRift, nativeLevel); BeyondDifficulty.Stamp(zdo, power.Difficulty);
            zdo.Set("mellarel.beyond.healthScale", power.Health);
            zdo.Set("mellarel.beyond.damageScale", power.Damage);
            // BeginNew may return null, so the calls below are null-conditional. The rift path
            // treats null as a failure.
            var freshSpawn = FreshSpawnHealth.BeginNew(creature);
            try
            {
                if (initializeRiftHealth && (freshSpawn == null || !RiftCreatures.Owned(zdo)))
                {
                    throw new InvalidOperationException("Rift health initialization requires a fresh owned birth.");
                }
                var isRiftCreature = RiftCreatures.TryDefinition(zdo, out var currentRift);
                var definition = isRiftCreature ? null : BossFloorDefinition.CreatureFor(zdo.GetPrefab());
                // Because && binds tighter than ||, a floor definition counts only when it matches
                // this floor and is not a shared-realm prefab. Rift creatures count as bosses only
                // through riftBoss; others count through a non-blank definition name.
                var regenNoise = DungeonRegenerationPolicy.Suppress(
                    isRiftCreature || RiftCarrierWing.OwnedChild(zdo) || definition is not null
                        && definition.Floor == floor && !SharedRealmCreatures.Is(zdo.GetPrefab()),
                    floor, isRiftCreature ? riftBoss : !string.IsNullOrWhiteSpace(definition?.Name),
                    creature.m_flying || isRiftCreature && currentRift.Flying);
                zdo.Set("mellarel.beyond.regen.suppressed", regenNoise);
                // Modifiers are applied before the level. The level is then read back so that a
                // change during modifier assignment aborts the spawn.
                ApplyModifiers(creature, count, regenNoise);
                creature.SetLevel(nativeLevel);
                if (creature.GetLevel() != nativeLevel)
                {
                    throw new InvalidOperationException("Beyond spawn level was changed after protected assignment.");
                }
                var initializeNativeMaximum = FreshSpawnHealthRules.CanInitializeMaximum(
                    freshSpawn != null, RiftCreatures.Owned(zdo), initializeRiftHealth,
                    floor, BossFloorDefinition.CreatureFor(zdo.GetPrefab())?.Floor ?? 0, false);
                // Stars-only spawns always complete with maximum initialization, even when the
                // fresh-spawn rules would not allow it.
                freshSpawn?.CompleteConfiguration(initializeNativeMaximum || eligibility.StarsOnly);
            }
            catch
            {
                freshSpawn?.Cancel();
                throw;
            }
        }

        /// <summary>
        /// Maps the count to a PoV rarity: 0 is Common, 1 is Magic, 5 is Unique and 2 to 4 are
        /// Rare. The count's required ids are joined as a flags string, e.g. three ids become "a,
        /// b, c" and parse case-insensitively into one enum value. The outcome is verified against
        /// the public creature API.
        /// </summary>
        private void ApplyModifiers(Character creature, int count, bool noRegen = false)
        {
            if (count is < 0 or > 5)
            {
                throw new ArgumentOutOfRangeException(nameof(count));
            }
            // A zero below can only be the immediately following no-rarity
            // branch. Any nonzero request is impossible with NoRarity on.
            if (!Enabled && count != 0)
            {
                throw new InvalidOperationException("PathOfValheiman creature rarity changed during spawn assignment.");
            }
            var view = creature.GetComponent<ZNetViewRef>();
            // Only run-tagged managed creatures and the void, Odin and Balrog creatures may be
            // configured; anything else throws before the ZDO is touched.
            if (view == null || !view.IsValid()
                || (!IsManagedCreature(view.GetZDO()) && !VoidCreatures.Is(creature)
                    && !OdinCreatures.Is(creature) && !BalrogCreatures.Is(creature)))
            {
                throw new InvalidOperationException("Only run-tagged Beyond enemies may receive Beyond modifiers.");
            }
            // The count is stored before PoV is asked to set rarity, so the stored value exists
            // even if a later step throws.
            view.GetZDO().Set(ModifierCountKey, count);
            var rarityName = count switch
            {
                5 => "Unique",
                1 => "Magic",
                0 => "Common",
                _ => "Rare"
            };
            var expectedRarity = Enum.Parse(_rarityType, rarityName);
            var required = EnemyModifierRequirements.RequiredIds(count, noRegen);
            var modifiers = count == 0 ? "None" : string.Join(", ", required);
            var acceptedRarity = _raritySet.Invoke(null, new[] { creature, expectedRarity });
            // The reflected Set returns a boxed value; anything other than true is treated as a
            // refusal.
            if (!Equals(acceptedRarity, true))
            {
                throw new InvalidOperationException("Target mod rejected creature rarity assignment.");
            }
            _modsSet.Invoke(null, new[] { creature, Enum.Parse(_modifierType, modifiers, true) });
            // When rarity is off only count 0 gets here. The ZDO must then hold no PoV modifiers
            // and a stored "pt.crar" of exactly 0, with -1 meaning absent.
            if (!Enabled && (PassiveTree.RarityMods.Read(view.GetZDO()) != PassiveTree.RarityMods.Mod.None
                    || view.GetZDO().GetInt("pt.crar", -1) != 0))
            {
                throw new InvalidOperationException("Rarity-off spawn retained stored PathOfValheiman modifiers or rarity.");
            }
            var actual = Valheiman.Api.Creatures.ModifiersOf(creature).ToArray();
            var rarity = Valheiman.Api.Creatures.RarityOf(creature).ToString();
            // Verifies the rarity name and exactly count distinct ids, with the first count
            // required ids all present. Any mismatch throws a diagnostic naming the prefab, run,
            // floor, host settings and both id lists.
            if (!Equals(rarity, expectedRarity.ToString())
                || actual.Length != count || actual.Distinct(StringComparer.Ordinal).Count() != count
                || !required.Take(count).All(expected => actual.Contains(expected)))
            {
                throw new InvalidOperationException(
                    $"Spawn validation failed: expected {count} distinct Beyond modifiers "
                    + $"[prefab={view.GetZDO().GetPrefab()}, actor={creature.name}, "
                    + $"run={(view.GetZDO().GetString("mellarel.beyond.run", ""))}, floor={view.GetZDO().GetInt("mellarel.beyond.floor", 0)}, "
                    + $"nativeBoss={creature.IsBoss()}, rarityEnabled={Enabled}, expectedRarity={expectedRarity}, "
                    + $"actualRarity={rarity}, expectedIds={string.Join(",", required)}, actualIds={string.Join(",", actual)}, "
                    + $"storedFlags={PassiveTree.RarityMods.Read(view.GetZDO())}]. Check host PoV "
                    + $"'{(creature.IsBoss() ? "Modifiers turned off on bosses" : "Modifiers turned off")}' "
                    + "and change settings between runs.");
            }
        }

        /// <summary>
        /// A void test creature with rarity off only gets the stored zero count; PoV's setters are
        /// not called.
        /// </summary>
        internal void ConfigureVoidTest(Character creature)
        {
            // Void tests travel outside a marked run. Ask PoV to
            // configure creature rarity when rarity is enabled; otherwise
            // impose the authoritative empty modifier set directly.
            if (Enabled)
            {
                ApplyModifiers(creature, 0);
                return;
            }
            creature.GetComponent<ZNetViewRef>().GetZDO().Set(ModifierCountKey, 0);
        }

        /// <summary>
        /// Creatures using foreign levels get 1 + 0.5 per level above 1, so level 3 gives 2. Others
        /// use PoV's boss or rarity damage factor. NaN or infinity falls back to 1, and the result
        /// is clamped to 0.01..100.
        /// </summary>
        internal static float VoidLevelDamage(Character creature)
        {
            var level = creature.GetLevel();
            var factor = StarLevelCompatibility.ForeignLevelsFor(creature) ? 1f + .5f * Math.Max(0, level - 1)
                  : creature.IsBoss() ? PassiveTree.BossStars.DamageFactor(level)
                  : PassiveTree.RarityRoll.DamageFactor(level);
            return !float.IsNaN(factor) && !float.IsInfinity(factor)
                ? Mathf.Clamp(factor, .01f, 100f) : 1f;
        }

        /// <summary>
        /// A creature needs a non-empty run tag. Beyond that it must be rift-owned, one of the four
        /// trial prefabs (compared by stable hash) or a boss-floor managed prefab.
        /// </summary>
        internal static bool IsManagedCreature(ZDO zdo)
        {
            if (zdo.GetString("mellarel.beyond.run", "").Length == 0)
            {
                return false;
            }
            if (RiftCreatures.Owned(zdo))
            {
                return true;
            }
            var prefab = zdo.GetPrefab();
            return prefab == "mellarel.beyond.trial_troll".GetStableHashCode()
                || prefab == "mellarel.beyond.trial_greydwarf".GetStableHashCode()
                || prefab == "mellarel.beyond.trial_bear".GetStableHashCode()
                || prefab == "mellarel.beyond.trial_goblin".GetStableHashCode()
                || BossFloorDefinition.IsManagedPrefab(prefab);
        }

        /// <summary>
        /// Throws instead of returning null, so callers can chain GetComponent safely.
        /// </summary>
        public static GameObject Item(string prefab) =>
            ObjectDB.instance.GetItemPrefab(prefab)
            ?? throw new InvalidOperationException($"Missing item: {prefab}");

        public static int Coins(Player player) => CoinInventory.Count(player);

        /// <summary>
        /// Delivers at most one native stack per call and returns the amount actually added, which
        /// may be less than requested. Example: with a maximum stack of 999, an amount of 1500
        /// delivers 999 and returns 999. Zero returns 0 without touching the inventory; negative
        /// values and values above one million throw.
        /// </summary>
        public static int GiveCoins(Player player, int amount, string transaction)
        {
            if (amount == 0)
            {
                return 0;
            }
            if (amount is <= 0 or > 1_000_000)
            {
                throw new ArgumentOutOfRangeException(nameof(amount));
            }
            var item = Item("Coins").GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = Item("Coins");
            item.m_stack = Math.Min(amount, item.m_shared.m_maxStackSize);
            var packetValue = item.m_stack;
            if (packetValue <= 0)
            {
                throw new InvalidOperationException("Native coin packet capacity is unavailable.");
            }
            // The coin item is tagged with its origin before the credit check, so a refused
            // delivery still carries its record.
            BeyondItemOrigin.Created(item, "bank", transaction);
            var before = Coins(player);
            if (!CoinStackRules.CanCredit(before, item.m_stack))
            {
                throw new InvalidOperationException("Coin delivery exceeds the supported native inventory total; evidence is retained.");
            }
            player.GetInventory().AddItem(item);
            // The before/after difference is taken in long. A negative gain or one larger than the
            // packet throws, so a doubtful delivery is never reported as a specific amount.
            var added = (long)Coins(player) - before;
            if (added < 0 || added > packetValue)
            {
                throw new InvalidOperationException("Native coin delivery result is ambiguous; do not replay it.");
            }
            return (int)added;
        }

        /// <summary>
        /// Passing true makes GetType throw for a missing type instead of returning null.
        /// </summary>
        private static Type RequiredType(Assembly assembly, string name) =>
            assembly.GetType(name, true);

        /// <summary>
        /// Only public static methods with exactly these parameter types match.
        /// </summary>
        private static MethodInfo RequiredMethod(Type type, string name, params Type[] parameters) =>
            type.GetMethod(name, BindingFlags.Public | BindingFlags.Static, null, parameters, null)
            ?? throw new MissingMethodException(type.FullName, name);


        /// <summary>
        /// Postfix on PoV's EnemyDifficulty.Eligible. It forces true for rift-owned creatures and
        /// for stars-only managed creatures, and never turns a true result into false.
        /// </summary>
        [HarmonyPatch]
        private static class RiftDifficultyEligibility
        {
            private static MethodBase TargetMethod() =>
                AccessTools.Method(typeof(PassiveTree.EnemyDifficulty), "Eligible", new[] { typeof(Character) })
                ?? throw new MissingMethodException("PoV EnemyDifficulty.Eligible(Character)");

            private static void Postfix(Character c, ref bool __result)
            {
                var view = c == null ? null : c.GetComponent<ZNetViewRef>();
                if (view != null && view.IsValid()
                    && (RiftCreatures.Owned(view.GetZDO())
                        || view.GetZDO().GetBool(global::Beyond.Plugin.Integration.PovAdapter.StarsOnlyKey, false)
                            && global::Beyond.Plugin.Integration.PovAdapter.IsManagedCreature(view.GetZDO())))
                {
                    __result = true;
                }
            }
        }

        /// <summary>
        /// Patches PoV's EnemyDifficulty.Desired(Character, bool), where the flag selects health
        /// over damage. TargetMethod also caches the rarity health delegate and the two global
        /// counter fields the prefix needs. The prefix replaces the result for Beyond creatures
        /// without current balance. The postfix then multiplies in the stored ZDO scales.
        /// </summary>
        [HarmonyPatch]
        private static class FloorPowerFactor
        {
            private static Func<Character, float> _rarityHealth;
            private static ConfigEntry<float> _globalHealth;
            private static ConfigEntry<float> _globalDamage;
            private static FieldInfo HealthField;
            private static FieldInfo DamageField;

            private static MethodBase TargetMethod()
            {
                var assembly = Chainloader.PluginInfos["treextr.pathofvalheiman"].Instance.GetType().Assembly;
                var desired = RequiredType(assembly, "PassiveTree.EnemyDifficulty")
                    .GetMethod("Desired", BindingFlags.NonPublic | BindingFlags.Static, null,
                        new[] { typeof(Character), typeof(bool) }, null);
                if (desired is null || desired.ReturnType != typeof(float))
                {
                    throw new MissingMethodException("EnemyDifficulty.Desired(Character,bool)");
                }
                _rarityHealth = (Func<Character, float>)Delegate.CreateDelegate(typeof(Func<Character, float>),
                    RequiredMethod(RequiredType(assembly, "PassiveTree.RarityRoll"), "HealthFactor", typeof(Character)));
                var counter = RequiredType(assembly, "PassiveTree.EnemyDifficulty");
                HealthField = counter.GetField("GlobalDefense")
                    ?? throw new MissingFieldException("EnemyDifficulty.GlobalDefense");
                DamageField = counter.GetField("GlobalOffense")
                    ?? throw new MissingFieldException("EnemyDifficulty.GlobalOffense");
                return desired;
            }

            /// <summary>
            /// Returning true lets PoV compute normally; returning false uses the value set here.
            /// Creatures outside Beyond always fall through unchanged.
            /// </summary>
            private static bool Prefix(Character c, bool hp, ref float __result)
            {
                var view = c == null ? null : c.GetComponent<ZNetViewRef>();
                if (view == null || !view.IsValid()
                    || (!IsManagedCreature(view.GetZDO()) && !VoidCreatures.Is(c)
                        && !OdinCreatures.Is(c) && !BalrogCreatures.Is(c)))
                {
                    return true;
                }
                // Balrog damage is pinned to 1 before any other rule.
                if (!hp && BalrogCreatures.Is(c))
                {
                    __result = 1f;
                    return false;
                }
                // With current balance, PoV's own computation is kept and only the postfix scales
                // apply.
                if (BalanceCombat.Current(view.GetZDO()))
                {
                    return true;
                }
                if (!hp && !IsManagedCreature(view.GetZDO()) && (VoidCreatures.Is(c) || BalrogCreatures.Is(c)))
                {
                    // These bosses do not receive rarity health, but their
                    // ordinary global damage counter must remain live.
                    return true;
                }
                // PathOfValheiman stores both global factors as
                // ConfigEntry<float>. Do not collapse either branch to 1:
                // health is the global health counter times rarity,
                // while ordinary creature damage is only the global counter.
                _globalHealth ??= (ConfigEntry<float>)HealthField.GetValue(null);
                _globalDamage ??= (ConfigEntry<float>)DamageField.GetValue(null);
                var globalFactor = hp ? _globalHealth?.Value ?? 1f : _globalDamage?.Value ?? 1f;
                // Example: a global health counter of 1.5 and a rarity health of 2 give 3 for
                // health, while damage stays 1.5.
                __result = globalFactor * (hp ? _rarityHealth(c) : 1f);
                return false;
            }

            /// <summary>
            /// Harmony runs this postfix even when the prefix skipped the original. A quest cave
            /// troll health factor replaces the result outright. Otherwise a managed creature's
            /// stored scale is applied only when finite, valid and under the ceiling. The ceiling
            /// is 10,000 for rift or current-balance creatures, 100,000 for shared-realm creatures
            /// and 100 otherwise. An out-of-range scale is skipped, not clamped.
            /// </summary>
            private static void Postfix(Character c, bool hp, ref float __result)
            {
                var view = c == null ? null : c.GetComponent<ZNetViewRef>();
                if (view == null || !view.IsValid())
                {
                    return;
                }
                var zdo = view.GetZDO();
                if (hp && QuestCaveTrollHealth.TryFactor(c, zdo, out var questHealth))
                {
                    __result = questHealth;
                    return;
                }
                if (!IsManagedCreature(zdo))
                {
                    return;
                }
                var scale = zdo.GetFloat(hp ? "mellarel.beyond.healthScale" : "mellarel.beyond.damageScale", 1f);
                var riftCreature = RiftCreatures.Owned(zdo);
                var maximum = riftCreature || BalanceCombat.Current(zdo) ? 10_000f
                    : SharedRealmCreatures.Owned(zdo) ? 100_000f : 100f;
                // A mirrored quest Balrog under that exact rule string may scale health up to one
                // million.
                if (hp && riftCreature && QuestBalrogControl.IsMirror(zdo)
                    && zdo.GetString("mellarel.beyond.quest.balrog.rules", "") == "last-ember-balrog-3-player-images")
                {
                    maximum = 1_000_000f;
                }
                if (hp && RiftBalrogNativeHealth.Extended(zdo))
                {
                    maximum = RiftBalrogHealthRules.TechnicalMaximumScale;
                }
                maximum = RiftBloodmistBridge.ScaleMaximum(zdo, hp, maximum);
                // Current-balance and rift health scales need only be positive; every other scale
                // must be at least 0.01.
                var valid = BalanceCombat.Current(zdo)
                    ? scale > 0f
                    : riftCreature && hp ? scale > 0f : scale >= .01f;
                if (!float.IsNaN(scale) && !float.IsInfinity(scale) && valid
                    && scale <= maximum)
                {
                    __result *= scale;
                }
                if (hp)
                {
                    // Compose once with the run contract's health value.
                    __result *= BeyondDifficulty.Health(zdo);
                }
                // The canyon king on floor 1 deals half damage outside rift and current-balance
                // play.
                if (!hp && !riftCreature && !BalanceCombat.Current(zdo) && zdo.GetInt("mellarel.beyond.floor", 0) == 1
                    && zdo.GetPrefab() == "mellarel.beyond.canyon_king".GetStableHashCode())
                {
                    __result *= .5f;
                }
            }
        }

        /// <summary>
        /// Prefix on PoV's RarityRoll.Sync; returning false skips the sync so assigned modifiers
        /// stay as set.
        /// </summary>
        [HarmonyPatch]
        private static class PreserveTrialModifiers
        {
            private static MethodBase TargetMethod() =>
                RequiredMethod(RequiredType(
                    Chainloader.PluginInfos["treextr.pathofvalheiman"].Instance.GetType().Assembly,
                    "PassiveTree.RarityRoll"), "Sync", typeof(Character));

            private static bool Prefix(Character c)
            {
                if (c == null)
                {
                    return true;
                }
                // Void, Conclave, Odin and Balrog creatures never resync, whether or not a count
                // is stored.
                if (VoidCreatures.Is(c) || ConclaveFaction.Is(c)
                    || OdinCreatures.Is(c) || BalrogCreatures.Is(c))
                {
                    return false;
                }
                var view = c.GetComponent<ZNetViewRef>();
                if (view == null || !view.IsValid())
                {
                    return true;
                }
                var zdo = view.GetZDO();
                var count = zdo.GetInt(ModifierCountKey, -1);
                // Sync runs unless the creature is managed and holds a stored count of 0..5; a
                // missing or out-of-range value lets PoV resync.
                return count < 0 || count > 5 || !IsManagedCreature(zdo);
            }
        }
    }
}
