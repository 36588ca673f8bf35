/*
 * Redirects boss-scroll rewards from the integration's personal-death callback to Beyond's own
 * bosses. TargetMethod locates that nested private callback and confirms every native helper it
 * relies on, so an unexpected build fails while the patch is being applied. The transpiler then
 * swaps three calls in the callback for local wrappers. The wrappers first try TryAlias, which
 * reads the creature's network data to find an authored loot alias. Rift creatures take the alias
 * from their profile, and floor bosses take it from their floor definition. Anything that does not
 * qualify falls back to the original call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using Beyond.Core;
using HarmonyLib;
using PassiveTree.RunicCraft;
using UnityEngine;

namespace Beyond.Plugin.Integration {
    [HarmonyPatch]
    internal static class PovBossEnchantments {
        // Patch only the exact personal-death callback for scroll attempts.
        private static MethodBase TargetMethod() {
            // Throwing on load-by-name (the true argument) and on the identity checks makes a
            // changed callback layout stop the patch instead of rewriting the wrong method.
            Type death = Pov6Compatibility.Require(
                "Authored boss enchantment rewards")
                    .GetType("PassiveTree.RunicCraft.EnchantLoot+Death", true);
            if (death.DeclaringType !=
                typeof(EnchantLoot) || !death.IsNestedPrivate)
                throw new InvalidOperationException(
                    "Unsupported native personal boss-scroll callback identity.");
            // These lookups run only for their validation side effect; the resolved methods are
            // looked up again inside the transpiler.
            Pov6Compatibility.StaticMethod(typeof(Enchants), "HasBossRows",
                typeof(bool), new[] { typeof(string) });
            Pov6Compatibility.StaticMethod(typeof(PassiveTree.CreatureStars),
                "RealBoss", typeof(bool), new[] { typeof(Character) });
            Pov6Compatibility.StaticMethod(typeof(Utils), "GetPrefabName",
                typeof(string), new[] { typeof(UnityEngine.GameObject) });
            return Pov6Compatibility.StaticMethod(death, "Postfix",
                typeof(void), new[] { typeof(CharacterDrop) });
        }

        [HarmonyPriority(Priority.Last)]
        private static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> instructions) {
            var code = instructions.ToList();
            MethodInfo isBoss = AccessTools.DeclaredMethod(typeof(Character), "IsBoss",
                Type.EmptyTypes);
            if (isBoss == null || isBoss.IsStatic || isBoss.ReturnType != typeof(bool))
                throw new MissingMethodException(
                    "Unsupported native Character.IsBoss scroll contract.");
            MethodInfo realBoss = Pov6Compatibility.StaticMethod(
                typeof(PassiveTree.CreatureStars), "RealBoss", typeof(bool),
                new[] { typeof(Character) });
            MethodInfo prefab = Pov6Compatibility.StaticMethod(typeof(Utils),
                "GetPrefabName", typeof(string), new[] { typeof(GameObject) });
            MethodInfo[] calls = { isBoss, realBoss, prefab };
            MethodInfo[] replacements = {
                Pov6Compatibility.StaticMethod(typeof(PovBossEnchantments),
                    nameof(IsScrollBoss), typeof(bool), new[] { typeof(Character) }),
                Pov6Compatibility.StaticMethod(typeof(PovBossEnchantments),
                    nameof(HasScrollSource), typeof(bool), new[] { typeof(Character) }),
                Pov6Compatibility.StaticMethod(typeof(PovBossEnchantments),
                    nameof(ScrollSource), typeof(string), new[] { typeof(GameObject) })
            };
            // Each original call must occur exactly once; zero or several sites mean the callback
            // body differs from the known shape, so the transpiler throws rather than guess which
            // site to change.
            for (int index = 0; index < calls.Length; index++)
                if (code.Count(instruction => instruction.Calls(calls[index])) != 1)
                    throw new InvalidOperationException(
                        "Unsupported native personal boss-scroll call sites: " +
                        calls[index].Name + ".");
            foreach (var instruction in code)
                for (int index = 0; index < calls.Length; index++)
                    if (instruction.Calls(calls[index])) {
                        // IsBoss is an instance method, but the replacement is static and takes
                        // the Character as its first argument. The receiver already on the stack
                        // becomes that argument, so a plain call keeps the stack balanced.
                        instruction.opcode = OpCodes.Call;
                        instruction.operand = replacements[index];
                        // Stops at the first matching target so each instruction is rewritten
                        // once.
                        break;
                    }
            return code;
        }

        /// <summary>
        /// An authored alias makes the body count as a boss even when the game itself would not.
        /// </summary>
        private static bool IsScrollBoss(Character body) {
            string alias; return TryAlias(body, out alias) || body.IsBoss();
        }

        private static bool HasScrollSource(Character body) {
            string alias;
            return TryAlias(body, out alias) || PassiveTree.CreatureStars.RealBoss(body);
        }

        private static string ScrollSource(GameObject actor) {
            string alias;
            // For an aliased creature, the alias replaces the prefab name as the scroll source, so
            // reward rows are looked up under the alias.
            return TryAlias(actor.GetComponent<Character>(), out alias) ? alias :
                Utils.GetPrefabName(actor);
        }

        /// <summary>
        /// Succeeds only when the creature is named, has a numbered identity, and has a non-blank
        /// alias that the rules accept; on every failure the alias stays empty.
        /// </summary>
        private static bool TryAlias(Character body, out string alias) {
            alias = "";
            var view = body == null ? null : body.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return false;
            ZDO owned = view.GetZDO();
            if (owned == null) return false;
            string source; bool named, numbered;
            if (Beyond.Plugin.World.RiftCreatures.Owned(owned)) {
                RiftLootBridge.Profile profile;
                // Rift creatures with no profile, or whose tier counts as early, never use an
                // alias.
                if (!RiftLootBridge.TryProfile(owned, out profile) ||
                    RiftTierProfile.IsEarly(profile.Tier)) return false;
                source = profile.Actor.Creature.LootAlias;
                named = profile.Actor.Named;
                Guid run;
                // The "N" format wants 32 hex digits with no hyphens; a run such as "abc" fails to
                // parse, and the all-zero Guid is also rejected, leaving numbered false.
                numbered = Guid.TryParseExact(profile.Run, "N", out run) &&
                    run != Guid.Empty;
            } else {
                // Shared-realm creatures are excluded before any floor lookup.
                if (Beyond.Plugin.World.SharedRealmCreatures.Is(owned.GetPrefab()))
                    return false;
                var boss = Beyond.Plugin.World.BossFloorDefinition.CreatureFor(
                    owned.GetPrefab());
                if (boss == null) return false;
                source = boss.LootAlias;
                named = !string.IsNullOrWhiteSpace(boss.Name);
                // Missing floor or run values are read as 0 and an empty string; whether that pair
                // still counts as numbered is up to NumberedIdentity.
                numbered = PovAdapter.IsManagedCreature(owned) &&
                    BossEnchantmentRules.NumberedIdentity(boss.Floor,
                        owned.GetInt("mellarel.beyond.floor", 0),
                        owned.GetString("mellarel.beyond.run", ""));
            }
            // The boss-row lookup for the alias is passed into CanUseAlias, so that rule decides
            // whether an alias with no reward rows is still accepted.
            if (!named || !numbered || string.IsNullOrWhiteSpace(source) ||
                !BossEnchantmentRules.CanUseAlias(named, numbered, source,
                    Enchants.HasBossRows(source))) return false;
            alias = source;
            return true;
        }
    }
}
