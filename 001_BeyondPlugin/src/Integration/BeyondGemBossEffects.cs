/*
 * Makes selected gem effects in another plugin's assembly treat certain managed creatures as
 * bosses. TargetMethods resolves the on-hit postfix, the on-death prefix, the node Run method and
 * one Curses.Cast overload through Pov6Compatibility, and throws when a required type is missing.
 * The Transpiler rewrites the single Character.IsBoss call in each of these methods to call
 * IsEffectBoss. IsEffectBoss keeps native bosses and adds named rift actors and named floor
 * creatures of a valid run. Any mismatch in signatures or call counts throws, so patching stops
 * instead of applying to an unexpected shape.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using Beyond.Plugin.World;
using HarmonyLib;
using UnityEngine;

namespace Beyond.Plugin.Integration;

[HarmonyPatch]
internal static class BeyondGemBossEffects
{
    private static IEnumerable<MethodBase> TargetMethods()
    {
        var assembly = Pov6Compatibility.Require("Authored boss gem effects", "gems");
        yield return Pov6Compatibility.StaticMethod(
            assembly.GetType("PassiveTree.Gems.GemRuntime+OnHit", true),
            "Postfix",
            typeof(void), typeof(Character), typeof(HitData));
        yield return Pov6Compatibility.StaticMethod(
            assembly.GetType("PassiveTree.Gems.GemRuntime+OnDeath", true),
            "Prefix", typeof(void), typeof(Character));
        yield return Pov6Compatibility.StaticMethod(
            assembly.GetType("PassiveTree.Gems.GemRuntime", true), "Run",
            typeof(void), assembly.GetType("PassiveTree.Gems.Node", true),
            assembly.GetType("PassiveTree.Gems.GemEvent", true), typeof(Player));
        var curses = assembly.GetType("PassiveTree.Gems.Curses", true);
        var castParameters = new[]
        {
            typeof(Player), typeof(Character),
            assembly.GetType("PassiveTree.Gems.GemInstance", true),
            assembly.GetType("PassiveTree.Gems.SupportMods", true),
            assembly.GetType("PassiveTree.Gems.Curses+Mode", true),
            typeof(float)
        };
        // The Cast form with a trailing StatSet parameter is preferred when it exists; otherwise
        // the six-parameter form is patched.
        var attributedCastParameters = castParameters
            .Concat(new[] { assembly.GetType("PassiveTree.StatSet", true) })
            .ToArray();
        if (AccessTools.DeclaredMethod(curses, "Cast", attributedCastParameters) != null)
        {
            var attributed = Pov6Compatibility.StaticMethod(
                curses, "Cast", typeof(void), attributedCastParameters);
            var attributes = attributed.GetParameters()[6];
            // Only an optional seventh parameter with a null default is accepted; any other shape
            // aborts patching.
            if (!attributes.IsOptional || attributes.DefaultValue != null)
            {
                throw new MissingMethodException(
                    "Unsupported PoV Curses.Cast own attributes contract.");
            }
            // yield break stops here, so only one Cast overload is ever patched.
            yield return attributed;
            yield break;
        }
        yield return Pov6Compatibility.StaticMethod(
            curses, "Cast", typeof(void), castParameters);
    }

    /// <summary>
    /// Last priority, so it runs after other transpilers and sees their output.
    /// </summary>
    [HarmonyPriority(Priority.Last)]
    private static IEnumerable<CodeInstruction> Transpiler(
        IEnumerable<CodeInstruction> instructions, MethodBase original)
    {
        var code = instructions.ToList();
        var nativeBossProperty = AccessTools.DeclaredMethod(
            typeof(Character), "IsBoss", Type.EmptyTypes);
        var effectBoss = AccessTools.DeclaredMethod(
            typeof(BeyondGemBossEffects), nameof(IsEffectBoss));
        if (nativeBossProperty == null || nativeBossProperty.IsStatic ||
            nativeBossProperty.ReturnType != typeof(bool) || effectBoss == null)
        {
            throw new MissingMethodException(
                "Unsupported native Character.IsBoss effect contract.");
        }
        var sites = 0;
        foreach (var instruction in code)
        {
            if (instruction.Calls(nativeBossProperty))
            {
                // Swaps the instance call for a static one. The Character already on the stack
                // becomes IsEffectBoss's argument, so the stack shape is unchanged.
                instruction.opcode = OpCodes.Call;
                instruction.operand = effectBoss;
                sites++;
            }
        }
        // Exactly one site per method is required; zero or several sites means the target's body
        // is not the expected shape.
        if (sites != 1)
        {
            throw new InvalidOperationException(
                $"Unsupported PoV boss-effect call site: {original.DeclaringType?.FullName}.{original.Name}, " +
                $"expected 1 IsBoss call, found {sites}.");
        }
        return code;
    }

    private static bool IsEffectBoss(Character body)
    {
        if (body == null) return false;
        if (body.IsBoss()) return true;
        var view = body.GetComponent<ZNetView>();
        if (view == null || !view.IsValid()) return false;
        var zdo = view.GetZDO();
        // Rift-owned creatures count only when their loot profile marks the actor as named.
        if (RiftCreatures.Owned(zdo))
            return RiftLootBridge.TryProfile(zdo, out var profile) && profile.Actor.Named;
        var creature = BossFloorDefinition.CreatureFor(zdo.GetPrefab());
        // Any other creature needs a named boss-floor definition on floors 1 to 20, must not be a
        // shared-realm creature, must be managed, and must carry a non-empty run GUID in the
        // 32-digit "N" format.
        return creature != null && !SharedRealmCreatures.Is(zdo.GetPrefab()) &&
            creature.Floor >= 1 && creature.Floor <= 20 &&
            !string.IsNullOrWhiteSpace(creature.Name) &&
            PovAdapter.IsManagedCreature(zdo) &&
            System.Guid.TryParseExact(
                zdo.GetString("mellarel.beyond.run", ""), "N", out var run) &&
            run != System.Guid.Empty;
    }
}
