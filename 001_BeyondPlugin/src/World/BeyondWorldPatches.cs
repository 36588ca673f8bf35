/*
 * Harmony patches that let the client atmosphere override environment choices and that change
 * regeneration, death effects and targeting only for creatures tied to a run id or a rift.
 * Ownership checks recur throughout: a valid, locally owned ZNetView, a run GUID stored in the ZDO
 * and parsed in "N" format, rift ownership through RiftCreatures, or a boss floor definition.
 * BeyondEnemyAttention decides which target an owned creature should hold. BeyondEnemyPursuit is
 * attached as a component to mark a creature as in scope, and it multiplies sight and chase
 * thresholds tenfold toward eligible players. Each transpiler counts the instructions it will
 * rewrite and throws on an unexpected count, so patching stops rather than injecting into a method
 * body of unknown shape.
 */
using Beyond.Plugin.Runtime;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using Beyond.Plugin.Integration;
using Beyond.Core;
using System.Linq;
using UnityEngine;

namespace Beyond.Plugin.World;

[HarmonyPatch(typeof(EnvMan), nameof(EnvMan.GetEnvironmentOverride))]
internal static class BeyondEnvironmentPatch
{
    /// <summary>
    /// Runs after the native lookup, so whatever the game chose is kept unless the local client's
    /// atmosphere supplies a non-null override; with no plugin, runtime or client the chain yields
    /// null and nothing changes.
    /// </summary>
    private static void Postfix(ref string __result)
    {
        var local = BeyondPlugin.Instance?.Runtime?.Client;
        var value = local?.Atmosphere.EnvironmentOverride;
        if (value != null) __result = value;
    }
}

[HarmonyPatch(typeof(EnvMan), nameof(EnvMan.SetEnv))]
internal static class BeyondRiftEnvironmentApplyPatch
{
    /// <summary>
    /// Swaps the environment being applied before the native body runs; a null result from the
    /// atmosphere leaves the requested environment in place.
    /// </summary>
    private static void Prefix(EnvMan __instance, ref EnvSetup env)
    {
        var local = BeyondPlugin.Instance?.Runtime?.Client;
        var owned = local?.Atmosphere.NativeRiftEnvironment(__instance);
        if (owned != null) env = owned;
    }
}

[HarmonyPatch(typeof(BaseAI), nameof(BaseAI.UpdateRegeneration), new[] { typeof(float) })]
internal static class BeyondBossRegeneration
{
    internal const string Key = "mellarel.beyond.regen.suppressed";
    // Returning true lets native regeneration run; returning false skips it. Only the ZDO owner
    // decides, so non-owners always fall through to native behaviour.
    private static bool Prefix(BaseAI __instance)
    {
        var view = __instance.GetComponent<ZNetView>();
        if (view == null || !view.IsValid() || !view.IsOwner()) return true;
        var zdo = view.GetZDO();
        var rift = RiftCreatures.Owned(zdo);
        var creature = rift ? null : BossFloorDefinition.CreatureFor(zdo.GetPrefab());
        // A creature that is not rift-owned is handled only if it has a boss floor definition with
        // Floor 1 to 20, is not a shared-realm prefab and carries a parseable run GUID. For
        // example, a floor-25 creature or one with an empty run string regenerates normally.
        if (!rift && (creature == null || creature.Floor is <1 or >20 || SharedRealmCreatures.Is(zdo.GetPrefab())
            || !Guid.TryParseExact(zdo.GetString("mellarel.beyond.run", ""), "N", out _))) return true;
        // For handled creatures, regeneration is skipped exactly while the suppression flag under
        // Key is true on the ZDO; an unset flag reads as false, so regeneration continues.
        return !zdo.GetBool(Key, false);
    }
}

[HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
internal static class BeyondDeathRemnants
{
    /// <summary>
    /// Validates a cloned template before use and throws on any mismatch instead of activating with
    /// an unexpected death-effect chain. Only templates cloned from TrollFrost are checked; all
    /// other sources return at once.
    /// </summary>
    internal static void Prepare(GameObject clone, string source)
    {
        if (source != "TrollFrost") return;
        if (clone.activeInHierarchy || !clone.name.StartsWith("mellarel.beyond.", StringComparison.Ordinal))
            throw new InvalidOperationException("Frost-troll death isolation requires an inactive Beyond template: " + clone.name);
        var removals = (clone.GetComponent<Character>() ?? throw new InvalidOperationException(
                "Frost-troll template lacks its native character: " + clone.name))
            .m_deathEffects?.m_effectPrefabs?.Where(effect => effect.m_prefab != null
                && effect.m_prefab.name == "TrollFrost_Dead").ToArray() ?? Array.Empty<EffectList.EffectData>();
        // The chain must be exactly one TrollFrost_Dead effect whose Destructible spawns
        // TrollFrost_Frac. Zero matches, two matches or a different spawn all throw. A null effect
        // list becomes an empty array, which then fails the count check.
        if (removals.Length != 1 || removals[0].m_prefab.GetComponent<Destructible>()?.m_spawnWhenDestroyed?.name
            != "TrollFrost_Frac")
            throw new InvalidOperationException("Unsupported TrollFrost resource-body chain; refusing activation: " + clone.name);
    }

    [HarmonyPriority(Priority.VeryHigh)]
    private static void Prefix(Character __instance, out EffectList __state)
    {
        __state = null;
        var view = __instance.GetComponent<ZNetView>();
        if (view == null || !view.IsValid() || !view.IsOwner()) return;
        var zdo = view.GetZDO();
        if (zdo == null) return;
        // Rift creatures are matched by their rift definition's source prefab. Others need a
        // parseable run GUID and a boss floor definition whose source is TrollFrost.
        var owned = RiftCreatures.TryDefinition(zdo, out var rift)
            ? rift.SourcePrefab == "TrollFrost"
            : Guid.TryParseExact(zdo.GetString("mellarel.beyond.run", ""), "N", out _)
              && BossFloorDefinition.CreatureFor(zdo.GetPrefab())?.Source == "TrollFrost";
        if (!owned) return;
        __state = __instance.m_deathEffects;
        // Replace only this instance's effect list, leaving every native prefab and ordinary
        // troll definition untouched.
        __instance.m_deathEffects = new EffectList { m_effectPrefabs = (__state.m_effectPrefabs ?? Array.Empty<EffectList.EffectData>()).Where(effect =>
            effect.m_prefab == null || effect.m_prefab.name != "TrollFrost_Dead").ToArray() };
    }

    /// <summary>
    /// Harmony runs finalizers even when OnDeath throws, so the instance always gets its original
    /// effect list back. Returning __exception unchanged rethrows any error and returns null when
    /// none occurred.
    /// </summary>
    private static Exception Finalizer(Character __instance, EffectList __state, Exception __exception)
    {
        if (__state != null && __instance != null) __instance.m_deathEffects = __state;
        return __exception;
    }
}

/// <summary>
/// Chooses and enforces the target that an owned creature holds, combining an optional external
/// provoker lookup with the pursuit eligibility rules.
/// </summary>
internal static class BeyondEnemyAttention
{
    /// <summary>
    /// Bound once when the type initialises; null means the integration is unavailable, and
    /// Provoker then returns null every time.
    /// </summary>
    private static Func<Character, Character> _provoker = Bind();

    /// <summary>
    /// Resolves the static ProvokerOf(Character) method by reflection and wraps it in a delegate;
    /// any failure is logged as a world warning and yields null instead of propagating.
    /// </summary>
    private static Func<Character, Character> Bind()
    {
        try
        {
            var owner = Pov6Compatibility.Require("Dungeon taunts", "stats");
            var type = owner.GetType("PassiveTree.Provoke", true)!;
            var method = Pov6Compatibility.StaticMethod(type, "ProvokerOf", typeof(Character), typeof(Character));
            return (Func<Character, Character>)Delegate.CreateDelegate(typeof(Func<Character, Character>), method);
        }
        catch (Exception error)
        {
            BeyondPlugin.Instance?.WarnForWorld(
                "PoV dungeon taunt integration unavailable; ordinary targeting retained: " + error.Message);
            return null;
        }
    }

    /// <summary>
    /// Private MonsterAI fields, written directly so the target can be forced without going through
    /// native target selection.
    /// </summary>
    private static readonly System.Reflection.FieldInfo Target =
        AccessTools.Field(typeof(MonsterAI), "m_targetCreature");
    private static readonly System.Reflection.FieldInfo StaticTarget =
        AccessTools.Field(typeof(MonsterAI), "m_targetStatic");

    [HarmonyPatch]
    private static class NativeTarget
    {
        private static System.Reflection.MethodBase TargetMethod()
        {
            return AccessTools.DeclaredMethod(typeof(MonsterAI), nameof(MonsterAI.UpdateTarget),
                new[] { typeof(Humanoid), typeof(float), typeof(bool).MakeByRefType(), typeof(bool).MakeByRefType() })
                ?? throw new MissingMethodException("MonsterAI.UpdateTarget dungeon taunt contract");
        }

        [HarmonyPriority(Priority.VeryHigh)]
        private static void Prefix(MonsterAI __instance, out Character __state)
        {
            var source = __instance.GetComponent<Character>();
            __state = Owned(source) && source.InAttack() ? __instance.GetTargetCreature() : null;
        }

        [HarmonyPriority(Priority.Last)]
        private static void Postfix(MonsterAI __instance, Character __state, ref bool canHearTarget, ref bool canSeeTarget)
        {
            var source = __instance.GetComponent<Character>();
            if (!Owned(source)) return;
            if (__instance.GetTargetCreature() is Player ordinaryTarget
                && !BeyondEnemyPursuit.Eligible(source, ordinaryTarget))
            {
                Target.SetValue(__instance, null);
                canHearTarget = canSeeTarget = false;
            }
            // During an attack the recorded target wins; otherwise the provoker, if any, is
            // imposed. A null or ineligible choice returns and leaves the native result.
            var target = source.InAttack() ? __state : Provoker(source);
            if (!BeyondEnemyPursuit.Eligible(source, target) || !BaseAI.IsEnemy(source, target)) return;
            var changed = __instance.GetTargetCreature() != target;
            Target.SetValue(__instance, target);
            // Sense flags and the have-target ZDO flag are recomputed only on an actual switch, so
            // holding the same target costs no extra checks.
            if (changed)
            {
                canHearTarget = __instance.CanHearTarget(target);
                canSeeTarget = __instance.CanSeeTarget(target);
                source.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_haveTargetHash, true);
            }
            // Outside an attack, clearing the static target and alerting makes the creature pursue
            // the creature target immediately.
            if (!source.InAttack())
            {
                StaticTarget.SetValue(__instance, null);
                __instance.Alert();
            }
        }
    }

    /// <summary>
    /// True only for a living, scoped creature with a non-empty run GUID. Rift-owned creatures
    /// qualify at once. Others must be managed, not shared-realm, and either carry a
    /// TrialEnemyAgent or a BossEnemyAgent whose floor equals its definition's floor within 1 to
    /// 20; because &amp;&amp; binds tighter than ||, a trial agent alone suffices.
    /// </summary>
    internal static bool Owned(Character source)
    {
        if (source == null || source.IsDead() || source.GetHealth() <= 0f || !BeyondEnemyPursuit.Scoped(source)) return false;
        var zdo = source.GetComponent<ZNetView>().GetZDO();
        if (!Guid.TryParseExact(zdo.GetString("mellarel.beyond.run", ""), "N", out var run) || run == Guid.Empty) return false;
        if (RiftCreatures.Owned(zdo)) return true;
        if (!PovAdapter.IsManagedCreature(zdo) || SharedRealmCreatures.Is(zdo.GetPrefab())) return false;
        return source.GetComponent<TrialEnemyAgent>() != null
            || source.GetComponent<BossEnemyAgent>() is { } boss
               && BossFloorDefinition.CreatureFor(zdo.GetPrefab()) is { } creature
               && boss.Floor == creature.Floor && boss.Floor is >=1 and <=20;
    }

    /// <summary>
    /// Returns a player only when the provoker names one who is eligible and hostile; otherwise
    /// null.
    /// </summary>
    internal static Player Provoker(Character source)
    {
        if (!Owned(source) || _provoker == null) return null;
        Character target;
        try { target = _provoker(source); }
        catch (Exception error)
        {
            // Clearing the delegate after the first exception makes later calls short-circuit, so
            // the warning is logged once.
            _provoker = null;
            BeyondPlugin.Instance?.WarnForWorld(
                "PoV dungeon taunt reader failed; ordinary targeting retained: " + error.Message);
            return null;
        }
        return target is Player player && BeyondEnemyPursuit.Eligible(source, player)
            && BaseAI.IsEnemy(source, player) ? player : null;
    }

    /// <summary>
    /// A creature counts as committed while owned and either mid-attack, or a void or conclave
    /// agent whose attack integer in the ZDO is non-zero.
    /// </summary>
    internal static bool Committed(Character source) =>
        Owned(source) && (source.InAttack()
                          || source.GetComponent<VoidCreatureAgent>() != null
                             && source.GetComponent<ZNetView>().GetZDO().GetInt("mellarel.beyond.void.attack", 0) != 0
                          || source.GetComponent<ConclaveAgent>() != null
                             && source.GetComponent<ZNetView>().GetZDO().GetInt("mellarel.beyond.conclave.attack", 0) != 0);

    /// <summary>
    /// True when an owned creature is engaging an eligible enemy target and is named: rift actors
    /// through their loot profile's Named flag, others through a non-blank boss definition name.
    /// </summary>
    internal static bool NamedEngagement(MonsterAI ai)
    {
        var creature = ai.GetComponent<Character>();
        if (!Owned(creature) || !BeyondEnemyPursuit.Eligible(creature, ai.GetTargetCreature())
            || !BaseAI.IsEnemy(creature, ai.GetTargetCreature())) return false;
        var zdo = creature.GetComponent<ZNetView>().GetZDO();
        return RiftCreatures.Owned(zdo)
            ? RiftLootBridge.TryProfile(zdo, out var rift) && rift.Actor.Named
            : !string.IsNullOrWhiteSpace(BossFloorDefinition.CreatureFor(zdo.GetPrefab())?.Name);
    }
}

/// <summary>
/// Component whose presence marks a creature as in scope for pursuit changes; the static helpers
/// and patches below read it.
/// </summary>
internal sealed class BeyondEnemyPursuit : MonoBehaviour
{
    private static readonly AccessTools.FieldRef<MonsterAI, float> SinceAttacking =
        AccessTools.FieldRefAccess<MonsterAI, float>("m_timeSinceAttacking");
    private static readonly AccessTools.FieldRef<BaseAI, float> SinceHurt =
        AccessTools.FieldRefAccess<BaseAI, float>("m_timeSinceHurt");
    private ZNetView _view;

    internal bool Applies
    {
        // The view is cached on first use. Rift and conclave agents apply only while rift-owned,
        // and trial or boss agents only with a parseable run GUID; any other combination, or a
        // non-owner, does not apply.
        get
        {
            if (_view == null) _view = GetComponent<ZNetView>();
            if (_view == null || !_view.IsValid() || !_view.IsOwner()) return false;
            var zdo = _view.GetZDO();
            if (GetComponent<RiftEnemyAgent>() != null || GetComponent<ConclaveAgent>() != null)
                return RiftCreatures.Owned(zdo);
            return (GetComponent<TrialEnemyAgent>() != null || GetComponent<BossEnemyAgent>() != null)
                && Guid.TryParseExact(zdo.GetString("mellarel.beyond.run", ""), "N", out _);
        }
    }

    [HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.UpdateAI))]
    private static class NativeNamedRetreat
    {
        [HarmonyPriority(Priority.Last)]
        private static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(
            System.Collections.Generic.IEnumerable<CodeInstruction> input)
        {
            var flee = AccessTools.Field(typeof(MonsterAI), "m_fleeIfHurtWhenTargetCantBeReached")
                ?? throw new System.MissingFieldException("MonsterAI.m_fleeIfHurtWhenTargetCantBeReached");
            var contract = AccessTools.DeclaredMethod(typeof(BeyondEnemyPursuit), nameof(AllowUnreachableFlee));
            var code = new System.Collections.Generic.List<CodeInstruction>(input);
            var uses = 0;
            foreach (var instruction in code)
                if (instruction.opcode == OpCodes.Ldfld && flee.Equals(instruction.operand)) uses++;
            // Anything other than exactly one bool read is rejected, so the hook never lands in an
            // unexpected place.
            if (flee.FieldType != typeof(bool) || uses != 1 || contract == null)
                throw new System.InvalidOperationException(
                    "Unsupported native named-target retreat hook; expected one boolean field read, found " + uses + ".");
            var result = new System.Collections.Generic.List<CodeInstruction>(code.Count + 2);
            foreach (var instruction in code)
            {
                result.Add(instruction);
                if (instruction.opcode == OpCodes.Ldfld && flee.Equals(instruction.operand))
                {
                    result.Add(new CodeInstruction(OpCodes.Ldarg_0));
                    result.Add(new CodeInstruction(OpCodes.Call, contract));
                }
            }
            return result;
        }
    }

    internal static bool Scoped(Character source)
    {
        var scope = source.GetComponent<BeyondEnemyPursuit>();
        return scope != null && scope.Applies;
    }

    /// <summary>
    /// Only living, targetable players who are not teleporting, ghosting, debug-flying or managed
    /// by revival qualify, and only when the source is locally owned.
    /// </summary>
    internal static bool Eligible(Character source, Character target)
    {
        if (source == null || target == null || target is not Player player || player.IsDead()
            || player.GetHealth() <= 0f || player.m_aiSkipTarget || RevivalService.IsManagedTarget(player)
            || player.IsTeleporting() || player.InGhostMode() || player.IsDebugFlying()) return false;
        var view = source.GetComponent<ZNetView>();
        if (view == null || !view.IsValid() || !view.IsOwner()) return false;
        var zdo = view.GetZDO();
        // The slot must lie within 0 to 3; a missing slot reads -1 and is rejected.
        if (RiftCreatures.Owned(zdo))
        {
            // Managed rift actors may acquire a target anywhere across the whole rift volume.
            var point = player.transform.position;
            var slot = zdo.GetInt("mellarel.beyond.rift.slot", -1);
            return slot >= 0 && slot < 4
                && RiftWalkSpace.Contains(slot, point.x, point.y, point.z);
        }
        if (!Scoped(source)) return false;
        if (source.GetComponent<BossEnemyAgent>() != null)
        {
            // Boss targets are bounded by a box around the stored arena point, or the creature's
            // own position when none is stored: |x| < 50, |z| < 105, and y between -10 and 40.
            var offset = player.transform.position - zdo.GetVec3("mellarel.beyond.arena", source.transform.position);
            return System.Math.Abs(offset.x) < 50f && Math.Abs(offset.z) < 105f && offset.y > -10f
                && offset.y < 40f;
        }
        var delta = player.transform.position - source.transform.position;
        // Trial enemies use a cylinder around themselves: 11236 is 106 squared, so a player 100 m
        // away horizontally and 20 m above passes, while one 110 m away does not. Scoped creatures
        // that are neither boss nor trial are never eligible.
        return source.GetComponent<TrialEnemyAgent>() != null
            && System.Math.Abs(delta.y) < 25f && delta.x * delta.x + delta.z * delta.z < 11236f;
    }

    /// <summary>
    /// Eligibility must hold first; the squared distance then goes to EnemyPursuitRules.Retain
    /// together with the acquisition range.
    /// </summary>
    internal static bool Retain(Character source, Character target, float acquisitionRange) =>
        Eligible(source, target) && EnemyPursuitRules.Retain(true,
            (target.transform.position - source.transform.position).sqrMagnitude, acquisitionRange);

    /// <summary>
    /// Fleeing stays as native decides unless it would flee with a target after more than 30 s
    /// without attacking and under 20 s since being hurt. In that case a named engagement
    /// suppresses the flee; for example, 45 s and 5 s against a named boss returns false.
    /// </summary>
    private static bool AllowUnreachableFlee(bool native, MonsterAI ai)
    {
        if (!native || ai.GetTargetCreature() == null || SinceAttacking(ai) <= 30f || SinceHurt(ai) >= 20f) return native;
        return !BeyondEnemyAttention.NamedEngagement(ai);
    }

    /// <summary>
    /// Called from inside the sight checks with the native view range. It is multiplied by 10, so
    /// 30 becomes 300, only when the checked character is the monster's current target and is
    /// eligible.
    /// </summary>
    private static float TrackingView(float value, BaseAI ai, Character target)
    {
        if (ai is not MonsterAI monster || monster.GetTargetCreature() != target) return value;
        var attention = ai.GetComponent<BeyondEnemyPursuit>();
        if (attention == null || !attention.Applies) return value;
        var creature = ai.GetComponent<Character>();
        return creature != null && Eligible(creature, target) ? value * 10f : value;
    }

    /// <summary>
    /// Multiplies a pursuit threshold by 10 for an applicable creature whose current target is
    /// eligible; otherwise it returns the value unchanged.
    /// </summary>
    internal static float Scale(float value, MonsterAI ai)
    {
        var scope = ai.GetComponent<BeyondEnemyPursuit>();
        if (scope == null || !scope.Applies) return value;
        var creature = ai.GetComponent<Character>();
        if (creature == null || !Eligible(creature, ai.GetTargetCreature())) return value;
        return value * 10f;
    }

    [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.CanSenseTarget), new[] { typeof(Character), typeof(bool) })]
    private static class NativeRiftAcquisition
    {
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(BaseAI __instance, Character target, ref bool __result)
        {
            // Only acts when native sensing succeeded for a character other than the current
            // target, so a held target is never dropped here.
            if (!__result || target == null || __instance is not MonsterAI ai || ai.GetTargetCreature() == target)
                return;
            // Plain rift enemies only; void and conclave agents keep native acquisition.
            if (ai.GetComponent<RiftEnemyAgent>() == null || ai.GetComponent<VoidCreatureAgent>() != null
                                                          || ai.GetComponent<ConclaveAgent>() != null)
                return;
            var attention = ai.GetComponent<BeyondEnemyPursuit>();
            if (attention == null || !attention.Applies) return;
            var creature = ai.GetComponent<Character>();
            // The native true is replaced by the rift acquisition rule, fed eligibility and
            // squared distance, so this can only turn acquisition off.
            __result = creature != null && EnemyPursuitRules.CanAcquireRiftTarget(
                Eligible(creature, target), (target.transform.position - creature.transform.position).sqrMagnitude, true);
        }

    }

    [HarmonyPatch]
    private static class NativeSelectedTargetSight
    {
        private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            var claim = AccessTools.DeclaredMethod(typeof(BaseAI), nameof(BaseAI.CanSeeTarget),
                new[] { typeof(Character) })
                ?? throw new System.MissingMethodException("BaseAI.CanSeeTarget(Character)");
            var sense = AccessTools.DeclaredMethod(typeof(BaseAI), nameof(BaseAI.CanSenseTarget),
                new[] { typeof(Character), typeof(bool) })
                ?? throw new System.MissingMethodException("BaseAI.CanSenseTarget(Character,bool)");
            if (claim.IsStatic || sense.IsStatic
                || claim.ReturnType != typeof(bool) || sense.ReturnType != typeof(bool))
                throw new System.InvalidOperationException("Unsupported native enemy sensing signatures.");
            return new System.Reflection.MethodBase[] { claim, sense };
        }

        [HarmonyPriority(Priority.Last)]
        private static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(
            System.Collections.Generic.IEnumerable<CodeInstruction> input, System.Reflection.MethodBase original)
        {
            var viewRange = AccessTools.Field(typeof(BaseAI), "m_viewRange")
                ?? throw new System.MissingFieldException("BaseAI.m_viewRange");
            if (viewRange.FieldType != typeof(float)) throw new System.InvalidOperationException("Unsupported native enemy view-range field.");
            var tracking = AccessTools.DeclaredMethod(typeof(BeyondEnemyPursuit), nameof(TrackingView),
                new[] { typeof(float), typeof(BaseAI), typeof(Character) })
                ?? throw new System.MissingMethodException("BeyondEnemyPursuit.TrackingView");
            var code = new System.Collections.Generic.List<CodeInstruction>(input);
            var uses = 0;
            foreach (var instruction in code)
                if (instruction.opcode == OpCodes.Ldfld && viewRange.Equals(instruction.operand)) uses++;
            if (uses != 1) throw new System.InvalidOperationException("Unsupported native selected-target sight hook: " + original.Name + ", expected one view-range read, found " + uses + ".");
            var result = new System.Collections.Generic.List<CodeInstruction>(code.Count + 3);
            foreach (var instruction in code)
            {
                result.Add(instruction);
                if (instruction.opcode == OpCodes.Ldfld && viewRange.Equals(instruction.operand))
                {
                    result.Add(new CodeInstruction(OpCodes.Ldarg_0));
                    result.Add(new CodeInstruction(OpCodes.Ldarg_1));
                    result.Add(new CodeInstruction(OpCodes.Call, tracking));
                }
            }
            return result;
        }
    }

    [HarmonyPatch]
    private static class NativeTargetPatience
    {
        /// <summary>
        /// The same UpdateTarget overload as NativeTarget; a void return is required so the
        /// method's shape matches what the transpiler expects.
        /// </summary>
        private static System.Reflection.MethodBase TargetMethod()
        {
            var method = AccessTools.DeclaredMethod(typeof(MonsterAI), nameof(MonsterAI.UpdateTarget),
                new[] { typeof(Humanoid), typeof(float), typeof(bool).MakeByRefType(),
                    typeof(bool).MakeByRefType() });
            if (method == null)
                throw new System.MissingMethodException("MonsterAI.UpdateTarget(Humanoid,float,out bool,out bool)");
            if (method.ReturnType != typeof(void))
                throw new System.InvalidOperationException("Unsupported native enemy target-update signature.");
            return method;
        }

        [HarmonyPriority(Priority.Last)]
        private static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(
            System.Collections.Generic.IEnumerable<CodeInstruction> input)
        {
            var chase = AccessTools.Field(typeof(MonsterAI), "m_maxChaseDistance")
                ?? throw new System.MissingFieldException("MonsterAI.m_maxChaseDistance");
            if (chase.FieldType != typeof(float))
                throw new System.InvalidOperationException("Unsupported native enemy chase-distance field.");
            var scale = AccessTools.DeclaredMethod(typeof(BeyondEnemyPursuit), nameof(Scale),
                new[] { typeof(float), typeof(MonsterAI) })
                ?? throw new System.MissingMethodException("BeyondEnemyPursuit.Scale");
            var code = new System.Collections.Generic.List<CodeInstruction>(input);
            var layers = 0;
            var capped = 0;
            var field = 0;
            foreach (var instruction in code)
            {
                if (instruction.opcode == OpCodes.Ldc_R4 && instruction.operand is float value)
                {
                    if (value == 30f) layers++;
                    if (value == 60f) capped++;
                }
                if (instruction.opcode == OpCodes.Ldfld && chase.Equals(instruction.operand)) field++;
            }
            // Any other count means the native method changed shape, so patching throws instead of
            // scaling the wrong constants.
            if (layers != 1 || capped != 1 || field != 2)
                throw new System.InvalidOperationException("Unsupported native enemy pursuit thresholds: expected1/1/2, found "
                    + layers + "/" + capped + "/" + field + ".");
            var result = new System.Collections.Generic.List<CodeInstruction>(code.Count + 8);
            foreach (var instruction in code)
            {
                result.Add(instruction);
                var threshold = instruction.opcode == OpCodes.Ldc_R4 && instruction.operand is float native
                    && (native == 30f || native == 60f);
                if (threshold || instruction.opcode == OpCodes.Ldfld && chase.Equals(instruction.operand))
                {
                    result.Add(new CodeInstruction(OpCodes.Ldarg_0));
                    result.Add(new CodeInstruction(OpCodes.Call, scale));
                }
            }
            return result;
        }
    }
}
