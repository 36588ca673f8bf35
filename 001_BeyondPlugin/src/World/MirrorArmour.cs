/*
 * Hooks the character damage RPC so that mirror and breath rules apply inside it. A first-priority
 * prefix opens a BalrogBreathArmour scope for the incoming hit. The finalizer completes that scope
 * and always closes it, even when the body throws. The transpiler adds an Accept call after the
 * PvP-ignore check, routes fire-damage and armour calls through BreathFire and NativeArmour, and
 * calls AfterArmour before the poison damage is read. It counts every rewrite and refuses to
 * install unless the body matches exactly.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;

namespace Beyond.Plugin.World;

[HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
internal static class MirrorArmour
{
    /// <summary>
    /// Bound to the unpatched AddFireDamage when the transpiler runs; BreathFire falls back to it,
    /// so it is set before any patched body can call BreathFire.
    /// </summary>
    private static Action<Character, float, short>? _nativeFire;
    [HarmonyPrefix][HarmonyPriority(Priority.First)][HarmonyBefore("treextr.pathofvalheiman")]
    private static void Prefix(Character __instance, HitData __1, out BalrogBreathArmour.Scope __state)
        => __state = BalrogBreathArmour.Enter(__instance, __1);
    /// <summary>
    /// Complete runs only if the body finished without an exception and the scope was entered, and
    /// its own errors go to Report. Returning the incoming exception leaves the outcome unchanged:
    /// null finishes normally and anything else is rethrown.
    /// </summary>
    [HarmonyFinalizer]
    private static Exception? Finalizer(Exception? __exception, Character __instance, HitData __1, ref HitData ___m_lastHit, BalrogBreathArmour.Scope __state)
    {
        try { if (__exception == null && __state.Entered) BalrogBreathArmour.Complete(__instance, __1, ref ___m_lastHit); }
        catch (Exception error) { BalrogHealthReduction.Report(error); }
        finally { BalrogBreathArmour.Exit(__state); }
        return __exception;
    }
    /// <summary>
    /// Stands in for HitData.ApplyArmor after the transpiler appends the victim to the hit and
    /// armour already on the stack. Mirror creatures and bypassing hits skip armour here, and other
    /// hits use EffectiveArmour's value.
    /// </summary>
    private static void NativeArmour(HitData hit, float armour, Character victim)
    { if (!MirrorCreatures.Is(victim) && !BalrogBreathArmour.Bypasses(hit)) hit.ApplyArmor(BalrogArmourBreak.EffectiveArmour(victim, armour)); }
    /// <summary>
    /// Stands in for AddFireDamage(fire, variant) with the hit appended. Breath burn is tried first
    /// and ordinary burn second, and native fire damage runs only when neither accepts it.
    /// </summary>
    private static void BreathFire(Character victim, float fire, short variant, HitData hit)
    {
        if (BalrogBreathArmour.Burns(victim, hit) && BalrogBreathBurn.TryAdd(victim, fire, variant)) return;
        if (BalrogBreathArmour.OrdinaryBurns(victim, hit) && BalrogFireBurn.TryAdd(victim, fire, variant)) return;
        _nativeFire!(victim, fire, variant);
    }
    private static void AfterArmour(Character victim, HitData hit)
    { MirrorAgent.Armour(victim, hit); QuestMirrorDamageSafety.Limit(victim, hit); }
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var code = new List<CodeInstruction>(instructions);
        var apply = AccessTools.Method(typeof(HitData), nameof(HitData.ApplyArmor), [typeof(float)]);
        var damage = AccessTools.Field(typeof(HitData), nameof(HitData.m_damage));
        var damageTypes = AccessTools.Field(typeof(HitData.DamageTypes), nameof(HitData.DamageTypes.m_poison));
        var fire = AccessTools.Method(typeof(Character), nameof(Character.AddFireDamage), [typeof(float), typeof(short)]);
        _nativeFire = AccessTools.MethodDelegate<Action<Character, float, short>>(fire);
        int defences = 0, finalises = 0, accepted = 0, burns = 0;
        var ignorePvp = AccessTools.Field(typeof(HitData), nameof(HitData.m_ignorePVP));
        // The PvP-ignore test branches over an early ret to ldloc.0. Moving that label onto the
        // inserted Ldarg_0 makes the branch enter Accept(this, hit), so Accept runs on the path
        // that continues past the check.
        for (int i = 0; i + 3 < code.Count; i++)
            if (code[i].LoadsField(ignorePvp) && code[i + 1].opcode.FlowControl == FlowControl.Cond_Branch && code[i + 2].opcode == OpCodes.Ret && code[i + 3].opcode == OpCodes.Ldloc_0)
            {
                var accept = new CodeInstruction(OpCodes.Ldarg_0);
                accept.MoveLabelsFrom(code[i + 3]);
                code.InsertRange(i + 3, [
                    accept,
                    new(OpCodes.Ldarg_2),
                    new(OpCodes.Call, AccessTools.Method(typeof(BalrogBreathArmour), nameof(BalrogBreathArmour.Accept)))
                ]);
                i += 3; accepted++;
            }
        for (int i = 0; i < code.Count; i++)
            if (code[i].Calls(fire))
            {
                // Inserting in front of an instruction that opens or closes a try region would
                // shift the region, so that layout aborts the patch.
                if (code[i].blocks.Count != 0) throw new InvalidOperationException("Unsupported Balrog burn exception boundary.");
                var dispatch = new CodeInstruction(OpCodes.Ldarg_2);
                // Jumps to the old call now land on the pushed hit, and i++ leaves i on the
                // original call, which is then retargeted.
                dispatch.MoveLabelsFrom(code[i]); code.Insert(i++, dispatch);
                code[i].opcode = OpCodes.Call; code[i].operand = AccessTools.Method(typeof(MirrorArmour), nameof(BreathFire)); burns++;
            }
            else if (code[i].Calls(apply))
            {
                var load = new CodeInstruction(OpCodes.Ldarg_0);
                load.MoveLabelsFrom(code[i]); code.Insert(i++, load);
                code[i].opcode = OpCodes.Call; code[i].operand = AccessTools.Method(typeof(MirrorArmour), nameof(NativeArmour));
                defences++;
            }
        // Matches hit.m_damage loaded by address and then its poison field read, and places
        // AfterArmour(this, hit) in front of that load.
        for (int i = 0; i + 2 < code.Count; i++)
            if (code[i].opcode == OpCodes.Ldarg_2 && code[i + 1].LoadsField(damage, true) && code[i + 2].LoadsField(damageTypes))
            {
                if (code[i].blocks.Count != 0) throw new InvalidOperationException("Unsupported mirror armour exception boundary.");
                var me = new CodeInstruction(OpCodes.Ldarg_0);
                me.MoveLabelsFrom(code[i]);
                code.InsertRange(i, [me, new(OpCodes.Ldarg_2), new(OpCodes.Call, AccessTools.Method(typeof(MirrorArmour), nameof(AfterArmour)))]);
                i += 3; finalises++;
            }
        // Expected: two ApplyArmor calls, one fire call, one poison read and one PvP check. Any
        // other count throws, so Harmony does not install a partial rewrite.
        if (defences != 2 || finalises != 1 || accepted != 1 || burns != 1) throw new InvalidOperationException("Unsupported native mirror armour boundary; reflection defence not installed.");
        return code;
    }
}

[HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
internal static class MirrorRuneShield
{
    /// <summary>
    /// Inserts MirrorAgent.AbsorbShield(this, hit) into ApplyDamage at the one spot after an early
    /// return where total damage is computed and IsPlayer is asked. Branches that reached that spot
    /// reach the shield call first. No match, several matches or a try boundary there abort the
    /// patch.
    /// </summary>
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var code = new List<CodeInstruction>(instructions);
        var getDamage = AccessTools.Method(typeof(HitData), nameof(HitData.GetTotalDamage), Type.EmptyTypes);
        var isPlayer = AccessTools.Method(typeof(Character), nameof(Character.IsPlayer), Type.EmptyTypes);
        int after = -1, count = 0;
        for (int i = 1; i + 4 < code.Count; i++)
            if (code[i - 1].opcode == OpCodes.Ret && code[i].opcode == OpCodes.Ldarg_1 && code[i + 1].Calls(getDamage)
                && code[i + 2].opcode == OpCodes.Stloc_0 && code[i + 3].opcode == OpCodes.Ldarg_0 && code[i + 4].Calls(isPlayer))
            { after = i; count++; }
        if (count != 1 || code[after].blocks.Count != 0) throw new InvalidOperationException("Unsupported native mirror shield boundary; reflection shield not installed.");
        var load = new CodeInstruction(OpCodes.Ldarg_0);
        load.MoveLabelsFrom(code[after]);
        code.InsertRange(after,
        [
            load,
            new(OpCodes.Ldarg_1),
            new(OpCodes.Call, AccessTools.Method(typeof(MirrorAgent), nameof(MirrorAgent.AbsorbShield)))
        ]);
        return code;
    }
}
