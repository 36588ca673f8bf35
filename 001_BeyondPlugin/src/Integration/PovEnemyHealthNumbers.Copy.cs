/*
 * Optionally hides the armour value in PoV's enemy health display by rewriting one call in its
 * UpdateHuds postfix with a Harmony transpiler. Install runs once; Inspect accepts only listed PoV
 * versions whose assembly and formatter IL hash to the inspected values, and returns the method
 * only for the current versions. Any failure is caught, the scoped patch is removed and a single
 * warning is logged, leaving PoV's display unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace Beyond.Plugin.Integration;

internal static class PovEnemyHealthNumbers
{
    // SHA-256 of the inspected static formatter's IL body.
    private const string PriorBodyHash =
        "7EC2CBD346E7B992A4D9BB4CA26680413014E8B19FCF386C8E4487B0FE100A56";
    /// <summary>
    /// Inspect compares the prior hash for 6.0.14 and this one for 6.0.15 and 6.0.16; both use the
    /// uppercase hex form that Hash produces.
    /// </summary>
    private const string CurrentBodyHash =
        "929B767CD32672FA76CED1D81E91C71D4EDEE42FB4380760751E9D3900CF139F";
    /// <summary>
    /// _attempted makes Install run at most once; _warned limits logging to one warning.
    /// </summary>
    private static bool _attempted, _warned;

    internal static void Install(Harmony harmony)
    {
        if (_attempted) return;
        _attempted = true;
        MethodInfo? target = null;
        MethodInfo? transpiler = null;
        try
        {
            target = Inspect();
            if (target == null) return;
            transpiler = AccessTools.Method(
                    typeof(PovEnemyHealthNumbers),
                    nameof(Transpiler))
                ?? throw new MissingMethodException(
                    "The optional health-display adapter is unavailable.");
            harmony.Patch(target, transpiler: new HarmonyMethod(transpiler));
        }
        catch (Exception error)
        {
            var reason = error.GetBaseException().Message;
            // Unpatches only when both methods were resolved, so a failure inside harmony.Patch
            // removes just this transpiler; cleanup errors are appended to the warning.
            if (target != null && transpiler != null)
            {
                try { harmony.Unpatch(target, transpiler); }
                catch (Exception cleanup)
                {
                    reason += " Scoped hook cleanup: " +
                        cleanup.GetBaseException().Message;
                }
            }
            Warn(reason);
        }
    }

    private static MethodInfo? Inspect()
    {
        var assembly = Pov6Compatibility.Require(
            "Enemy health-number presentation",
            "hud");
        var version = Chainloader.PluginInfos["treextr.pathofvalheiman"]
            .Metadata.Version.ToString();
        // Version 6.0.14 passes every check but returns null, so it is validated and never
        // patched.
        var current = version == "6.0.15" || version == "6.0.16";
        if (!current && version != "6.0.14")
            throw new InvalidOperationException(
                "Only inspected PoV health formatters are supported.");
        // The whole assembly file must hash to the value PovBinaryCompatibility records for this
        // version.
        using (var stream = File.OpenRead(assembly.Location))
        using (var sha = SHA256.Create())
        {
            if (Hash(sha.ComputeHash(stream)) !=
                    PovBinaryCompatibility.AssemblyHash(version))
                throw new InvalidOperationException(
                    "The PoV assembly differs from its inspected build.");
        }
        var method = Pov6Compatibility.StaticMethod(
            assembly.GetType(
                    "PassiveTree.UI.EnemyHealthText+UpdateHuds",
                    false)
                ?? throw new MissingMemberException(
                    "PoV EnemyHealthText.UpdateHuds is unavailable."),
            "Postfix",
            typeof(void),
            typeof(EnemyHud));
        var body = method.GetMethodBody()?.GetILAsByteArray()
            ?? throw new MissingMethodException(
                "PoV's health formatter has no readable body.");
        using (var sha = SHA256.Create())
            if (Hash(sha.ComputeHash(body)) !=
                    (current ? CurrentBodyHash : PriorBodyHash))
                throw new InvalidOperationException(
                    "The PoV health formatter differs from its inspected body.");
        return !current ? null : method;
    }

    private static string Hash(byte[] digest)
    {
        // BitConverter gives uppercase hex pairs joined by dashes; removing the dashes matches the
        // constant format.
        return BitConverter.ToString(digest).Replace("-", "");
    }

    private static void Warn(string reason)
    {
        if (_warned) return;
        _warned = true;
        Debug.LogWarning(
            "Beyond: enemy armour-label hiding skipped; PoV's health display " +
            "and combat defences remain unchanged. " + reason);
    }

    /// <summary>
    /// Takes the Character that GetBodyArmor would have been called on and returns 0 for every
    /// character.
    /// </summary>
    private static float HiddenArmour(Character _) => 0f;

    private static IEnumerable<CodeInstruction> Transpiler(
        IEnumerable<CodeInstruction> instructions)
    {
        var result = new List<CodeInstruction>(instructions);
        var original = AccessTools.Method(typeof(Character), nameof(Character.GetBodyArmor), Type.EmptyTypes);
        var replacement = AccessTools.Method(
            typeof(PovEnemyHealthNumbers),
            nameof(HiddenArmour),
            new[] { typeof(Character) });
        if (original == null || replacement == null)
        {
            Warn("The reviewed display call signatures are unavailable.");
            return result;
        }
        // Counts every call to GetBodyArmor; the patch goes ahead only when there is exactly one,
        // and otherwise the instructions come back unchanged with a warning.
        var index = -1;
        var calls = 0;
        for (var i = 0; i < result.Count; i++)
        {
            if (result[i].Calls(original))
            {
                index = i;
                calls++;
            }
        }
        if (calls != 1)
        {
            Warn("The formatter's single armour call is no longer available.");
            return result;
        }
        // Copying the instruction keeps its labels and blocks; a static call with one Character
        // parameter consumes the receiver the instance call used, so the stack stays balanced.
        result[index] = new CodeInstruction(result[index])
        {
            opcode = OpCodes.Call,
            operand = replacement
        };
        return result;
    }
}
