/*
 * Replaces the single GetBodyArmor call in PoV's EnemyHealthText.UpdateHuds.Postfix with a call
 * returning 0, using a Harmony transpiler. Install runs once. Inspect checks the plugin version, a
 * SHA-256 of the whole assembly and a SHA-256 of the method IL before anything is patched. For
 * 6.0.14 the checks run but nothing is patched. Any failure is logged once through Warn, and an
 * applied patch is removed.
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

/// <summary>Experiment-locked removal of PoV's redundant enemy armour text; bar, level and combat data remain native.</summary>
internal static class PovEnemyHealthNumbers
{
    private const string PriorBodyHash = "7EC2CBD346E7B992A4D9BB4CA26680413014E8B19FCF386C8E4487B0FE100A56";
    // SHA256 of PoV 6.0.15 EnemyHealthText+UpdateHuds IL.
    private const string CurrentBodyHash = "929B767CD32672FA76CED1D81E91C71D4EDEE42FB4380760751E9D3900CF139F";
    /// <summary>
    /// _attempted makes Install one-shot even after a failure; _warned limits the log to a single
    /// warning.
    /// </summary>
    private static bool _attempted, _warned;

    internal static void Install(Harmony harmony)
    {
        if (_attempted) return;
        _attempted = true;
        MethodInfo? target = null, transpiler = null;
        try
        {
            target = Inspect();
            if (target is null) return;
            transpiler = AccessTools.Method(typeof(PovEnemyHealthNumbers), nameof(Transpiler))
                ?? throw new MissingMethodException("The optional health-display adapter is unavailable.");
            harmony.Patch(target, transpiler: new HarmonyMethod(transpiler));
        }
        catch (Exception ex)
        {
            string reason = ex.GetBaseException().Message;
            // Both handles are set only if the failure came from Patch itself, so only then is
            // there a hook to remove.
            if (target is not null && transpiler is not null)
            {
                try { harmony.Unpatch(target, transpiler); }
                catch (Exception cleanup) { reason += " Scoped hook cleanup: " + cleanup.GetBaseException().Message; }
            }
            Warn(reason);
        }
    }

    private static MethodInfo? Inspect()
    {
        Assembly pov = Pov6Compatibility.Require("Enemy health-number presentation", new[] { "hud" });
        string version = Chainloader.PluginInfos[BeyondPlugin.PathOfValheimanGuid].Metadata.Version.ToString();
        bool current = version == "6.0.15" || version == "6.0.16";
        // Versions 6.0.15 and 6.0.16 share one body hash; 6.0.14 is checked against the prior
        // hash, and any other version throws.
        if (!current && version != "6.0.14") throw new InvalidOperationException("Only inspected PoV health formatters are supported.");
        using (FileStream stream = File.OpenRead(pov.Location))
        using (SHA256 sha = SHA256.Create())
        {
            // The whole-assembly digest is compared with the value PovBinaryCompatibility gives
            // for this version.
            if (Hash(sha.ComputeHash(stream)) != PovBinaryCompatibility.AssemblyHash(version)) throw new InvalidOperationException("The PoV assembly differs from its inspected build.");
        }
        Type updater = pov.GetType("PassiveTree.UI.EnemyHealthText+UpdateHuds", false) ?? throw new MissingMemberException("PoV EnemyHealthText.UpdateHuds is unavailable.");
        MethodInfo method = Pov6Compatibility.StaticMethod(updater, "Postfix", typeof(void), typeof(EnemyHud));
        byte[] body = method.GetMethodBody()?.GetILAsByteArray() ?? throw new MissingMethodException("PoV's health formatter has no readable body.");
        using (SHA256 sha = SHA256.Create())
            if (Hash(sha.ComputeHash(body)) != (current ? CurrentBodyHash : PriorBodyHash)) throw new InvalidOperationException("The PoV health formatter differs from its inspected body.");
        // A null result for 6.0.14 makes Install return without patching or warning.
        return current ? method : null;
    }

    /// <summary>
    /// BitConverter gives "AB-CD"; removing the dashes yields uppercase "ABCD", the form the
    /// constants are written in.
    /// </summary>
    private static string Hash(byte[] digest) => BitConverter.ToString(digest).Replace("-", "");
    private static void Warn(string reason)
    {
        if (_warned) return;
        _warned = true;
        Debug.LogWarning("Beyond: enemy armour-label hiding skipped; PoV's health display and combat defences remain unchanged. " + reason);
    }

    /// <summary>
    /// Taking a Character lets this static call consume the same stack value that the instance call
    /// GetBodyArmor consumed.
    /// </summary>
    private static float HiddenArmour(Character _) => 0f;

    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        List<CodeInstruction> code = new(instructions);
        MethodInfo armour = AccessTools.Method(typeof(Character), nameof(Character.GetBodyArmor), Type.EmptyTypes);
        MethodInfo hidden = AccessTools.Method(typeof(PovEnemyHealthNumbers), nameof(HiddenArmour), new[] { typeof(Character) });
        if (armour is null || hidden is null) { Warn("The reviewed display call signatures are unavailable."); return code; }
        int replacement = -1, calls = 0;
        // Zero matching calls or more than one leaves the IL unchanged with a warning.
        for (int i = 0; i < code.Count; i++) if (code[i].Calls(armour)) { replacement = i; calls++; }
        if (calls != 1) { Warn("The formatter's single armour call is no longer available."); return code; }
        // The copy constructor keeps the original instruction's labels and exception blocks; the
        // opcode becomes call because the replacement is static.
        code[replacement] = new CodeInstruction(code[replacement]) { opcode = OpCodes.Call, operand = hidden };
        return code;
    }
}
