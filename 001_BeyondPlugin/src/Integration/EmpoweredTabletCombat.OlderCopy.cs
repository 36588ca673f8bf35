/*
 * Applies empowered plan stat scores to spawned creatures and to the local player through Harmony
 * patches on status-effect, animation, projectile, damage and agent methods. Install patches
 * everything once and sets Ready, or stores the reason in Failure. ConfigureBirth writes the
 * stored scores, extra stars and elemental damage into a creature's ZDO and stamps a rule marker
 * plus scope hash. Most patches read those scores back only while Exact confirms the marker and
 * hash still match. Scores are in units of 1/10,000, so 2,500 means 25%.
 */
namespace Beyond.Plugin.Integration;

using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using Beyond.Core;
using Beyond.Plugin.Runtime;
using Beyond.Plugin.World;
using HarmonyLib;
using UnityEngine;

internal static class EmpoweredTabletCombat
{
    /// <summary>
    /// Tags a cloned hit with the victim's instance ID so Incoming does not reduce the same packet
    /// twice for that victim.
    /// </summary>
    private sealed class Packet
    {
        internal int Victim;
    }

    /// <summary>
    /// Holds the animator speed right after AnimationAfter scaled it, so AnimationBefore can tell
    /// whether anything changed the speed since.
    /// </summary>
    private sealed class Animation
    {
        internal float Applied;
    }

    private const string Key = "mellarel.beyond.tablet.combat.";
    private const string Existing = "mellarel.beyond.rift.combat.";
    /// <summary>
    /// Stats copied onto the creature's ZDO at birth; Read looks these up later by their numeric
    /// key.
    /// </summary>
    private static readonly EmpoweredTabletStat[] Stored =
    [
        EmpoweredTabletStat.PlayerHaste,
        EmpoweredTabletStat.AttackSpeed,
        EmpoweredTabletStat.IncomingDamage,
        EmpoweredTabletStat.Penetration,
        EmpoweredTabletStat.ExtraProjectiles
    ];
    /// <summary>
    /// Weak keys let finished hits and destroyed animators be collected without manual cleanup.
    /// </summary>
    private static readonly ConditionalWeakTable<HitData, Packet> Hits = [];
    private static readonly ConditionalWeakTable<Animator, Animation> Animations = [];
    private static readonly AccessTools.FieldRef<Attack, Humanoid> AttackCharacter =
        AccessTools.FieldRefAccess<Attack, Humanoid>("m_character");
    internal static bool Ready { get; private set; }
    internal static string Failure { get; private set; } =
        "Empowered Rift combat is still preparing.";

    internal static int Value(RiftPlan plan, EmpoweredTabletStat stat) =>
        EmpoweredTabletRules.Aggregate(plan?.Request.Empowered, stat);
    /// <summary>
    /// For example a score of 1,500 gives 1.15.
    /// </summary>
    internal static float Factor(RiftPlan plan, EmpoweredTabletStat stat) =>
        1 + Value(plan, stat) / 10_000f;
    /// <summary>
    /// Negative base chances count as 0, the long math avoids overflow, and the result is capped at
    /// 10,000; base 2,000 with score 5,000 gives 2,000 * 15,000 / 10,000 = 3,000.
    /// </summary>
    internal static int Chance(RiftPlan plan, EmpoweredTabletStat stat, int baseChance) =>
        (int)Math.Min(10_000, Math.Max(0, baseChance) * (10_000L + Value(plan, stat)) / 10_000);

    internal static void Install(Harmony harmony)
    {
        try
        {
            // Rune registration must succeed first; its failure is rethrown so the catch below
            // records it and no patches are applied after it.
            EmpoweredTabletRunes.Register();
            if (!EmpoweredTabletRunes.Ready) throw new InvalidOperationException(
                EmpoweredTabletRunes.Failure);
            harmony.Patch(
                Method(typeof(SEMan), nameof(SEMan.ApplyStatusEffectSpeedMods), typeof(float).MakeByRefType(), typeof(Vector3)),
                prefix: Patch(nameof(Speed))
            );
            foreach (string name in new[]
            {
                nameof(SEMan.ModifyHealthRegen), nameof(SEMan.ModifyStaminaRegen),
                nameof(SEMan.ModifyEitrRegen)
            })
                harmony.Patch(Method(typeof(SEMan), name, typeof(float).MakeByRefType()),
                    prefix: Patch(nameof(Recovery)));
            // The prefix runs at high priority and the postfix at lowest, so the scaling is undone
            // before other code runs this tick and reapplied after it.
            harmony.Patch(
                Method(typeof(CharacterAnimEvent), nameof(CharacterAnimEvent.CustomFixedUpdate), typeof(float)),
                prefix: Patch(nameof(AnimationBefore), 1_000),
                postfix: Patch(nameof(AnimationAfter), 0)
            );
            // A finalizer restores the projectile count even if the burst throws.
            harmony.Patch(
                Method(typeof(Attack), nameof(Attack.FireProjectileBurst)),
                prefix: Patch(nameof(BurstBefore)),
                finalizer: Patch(nameof(BurstAfter))
            );
            harmony.Patch(
                Method(typeof(Character), nameof(Character.RPC_Damage), typeof(long), typeof(HitData)),
                prefix: Patch(nameof(Incoming), 840)
            );
            harmony.Patch(
                Method(typeof(ConclaveAgent), nameof(ConclaveAgent.Age), typeof(ZDO), typeof(string), typeof(double)),
                postfix: Patch(nameof(ConclaveAge))
            );
            harmony.Patch(
                Method(typeof(ConclaveAgent), nameof(ConclaveAgent.Cancel), typeof(ZDO), typeof(double), typeof(float)),
                prefix: Patch(nameof(ConclaveRecovery))
            );
            // Ready becomes true only after every patch above succeeded.
            Ready = true;
            Failure = "";
        }
        catch (Exception ex)
        {
            Ready = false;
            Failure = "Empowered Rift combat is unavailable: " + ex.GetBaseException().Message;
        }
    }

    /// <summary>
    /// Returns the creature's final level; plans without empowered stats return the level unchanged
    /// and write nothing. The caller must own a valid, managed, untamed actor, and a second call
    /// throws because the rule marker is already set.
    /// </summary>
    internal static int ConfigureBirth(Character body, RiftPlan plan, long ordinal, int actor,
        bool boss, int level, bool inherited = false, bool starless = false)
    {
        if (plan.Request.Empowered == null) return level;
        if (!Ready) throw new InvalidOperationException(Failure);
        var view = body.GetComponent<ZNetView>();
        if (view == null || !view.IsValid() || !view.IsOwner() || !Managed(view.GetZDO()) ||
            body.IsTamed()) throw new InvalidOperationException(
            "Tablet combat requires an exact fresh Rift actor.");
        ZDO z = view.GetZDO();
        if (z.GetInt(Key + "rule") != 0) throw new InvalidOperationException(
            "Tablet actor configuration cannot be repeated.");
        foreach (EmpoweredTabletStat stat in Stored)
            z.Set(Key + ((int)stat).ToString(), Value(plan, stat));
        if (!inherited)
        {
            // Endless plans draw stars from the endless seed, others from the layout seed.
            uint world = plan.IsEndless ? plan.EndlessSeed : plan.Request.LayoutSeed;
            int baseChance = AtlasRiftModifiers.For(plan.Request.Atlas,
                plan.Request.CombatRule).ExtraStarChance;
            // Stars from an earlier roll are removed to recover the base level, e.g. level 4 with
            // 2 old stars gives base 2, never below 1.
            int oldStars = z.GetInt(Existing + "stars");
            int baseLevel = Math.Max(1, level - oldStars);
            if (starless && !QuestBalrogDirector.RiftCheckpointOriginal(z))
                throw new InvalidOperationException("Starless Tablet combat requires its exact fresh Uber boss.");
            // Starless actors get no stars; otherwise stars are capped so the level stays at most
            // 51, and an overflowing chance sum throws OverflowException.
            int stars = starless ? 0 : Math.Min(51 - baseLevel, RiftCombatRules.ExtraStarCount(
                checked(baseChance + Value(plan, EmpoweredTabletStat.ExtraStars)),
                world, ordinal, actor));
            level = baseLevel + stars;
            z.Set(Existing + "stars", stars);
            // Elemental scores are added on top of whatever damage values already sit under
            // indices 3, 4 and 5.
            foreach ((int index, EmpoweredTabletStat stat) in new[]
            {
                (3, EmpoweredTabletStat.FireDamage),
                (4, EmpoweredTabletStat.FrostDamage),
                (5, EmpoweredTabletStat.LightningDamage)
            })
            {
                string key = Existing + "damage." + index;
                z.Set(key, checked(z.GetInt(key) + Value(plan, stat)));
            }
        }
        // Stamping the current rift hash lets Exact reject this data once the ZDO's hash changes.
        z.Set(Key + "scope", z.GetString("mellarel.beyond.rift.hash"));
        z.Set(Key + "rule", 1);
        return level;
    }

    /// <summary>
    /// Never more than 5 modifiers.
    /// </summary>
    internal static int ModifierCount(RiftPlan plan, int original) =>
        Math.Min(5, checked(original + Value(plan, EmpoweredTabletStat.ExtraModifier)));

    private static bool Managed(ZDO z) => RiftCreatures.Owned(z) || RiftCarrierWing.OwnedChild(z);

    /// <summary>
    /// Requires Ready, a managed ZDO, a rule marker of exactly 1 and a scope that matches the
    /// current rift hash.
    /// </summary>
    private static bool Exact(ZDO z) => Ready && z != null && Managed(z) &&
        z.GetInt(Key + "rule") == 1 && z.GetString(Key + "scope") ==
        z.GetString("mellarel.beyond.rift.hash");
    /// <summary>
    /// Stored values are clamped to 0 through the stat's cap, so missing keys read as 0.
    /// </summary>
    private static int Read(ZDO z, EmpoweredTabletStat stat) =>
        Math.Clamp(z.GetInt(Key + ((int)stat).ToString()), 0,
            EmpoweredTabletRules.Cap(stat));
    /// <summary>
    /// Succeeds only for non-player, untamed bodies whose ZDO passes Exact; z stays null otherwise.
    /// </summary>
    private static bool Body(Character body, out ZDO z)
    {
        z = null;
        if (body == null || body.IsPlayer() || body.IsTamed()) return false;
        ZNetView view = body.GetComponent<ZNetView>();
        if (view == null || !view.IsValid() || !Exact(view.GetZDO())) return false;
        z = view.GetZDO();
        return true;
    }

    /// <summary>
    /// __0 is the speed passed by reference; non-finite speeds are left alone.
    /// </summary>
    private static void Speed(Character ___m_character, ref float __0)
    {
        if (!Body(___m_character, out ZDO z) || !float.IsFinite(__0)) return;
        __0 *= 1 + Read(z, EmpoweredTabletStat.PlayerHaste) / 10_000f;
    }

    /// <summary>
    /// Only the local player, and only when a tablet recovery snapshot is available; the stat is
    /// chosen from the patched method's name, so health, stamina and eitr each use their own.
    /// </summary>
    private static void Recovery(
        Character ___m_character,
        MethodBase __originalMethod,
        ref float __0)
    {
        if (___m_character != Player.m_localPlayer || !float.IsFinite(__0) ||
            BeyondPlugin.Instance?.RiftWalk?.TryTabletRecovery(out EmpoweredRiftSnapshot e) != true)
            return;
        EmpoweredTabletStat stat = __originalMethod.Name ==
            nameof(SEMan.ModifyHealthRegen)
            ? EmpoweredTabletStat.LifeSteal
            : __originalMethod.Name == nameof(SEMan.ModifyStaminaRegen)
                ? EmpoweredTabletStat.StaminaReduction
                : EmpoweredTabletStat.EitrReduction;
        // The multiplier never drops below 0; a score of 3,000 scales regen by 0.7.
        __0 *= Math.Max(0, 1 - EmpoweredTabletRules.Aggregate(e, stat) / 10_000f);
    }

    private static void AnimationBefore(Character ___m_character, Animator ___m_animator)
    {
        if (___m_animator == null || !Body(___m_character, out ZDO z) ||
            !Animations.TryGetValue(___m_animator, out var state)) return;
        // Divides only when the speed still equals what AnimationAfter set, so a speed the game
        // reset in between is not reduced.
        if (state.Applied > 0 && Math.Abs(___m_animator.speed - state.Applied) < 0.00001f)
        {
            Body(___m_character, out ZDO exact);
            ___m_animator.speed /= 1 + Read(exact,
                EmpoweredTabletStat.AttackSpeed) / 10_000f;
        }
        // Cleared so a stale value cannot trigger a second division.
        state.Applied = 0;
    }

    private static void AnimationAfter(Character ___m_character, Animator ___m_animator)
    {
        // Skips creatures not attacking and near-zero speeds.
        if (___m_animator == null || !Body(___m_character, out ZDO z) ||
            !___m_character.InAttack() || ___m_animator.speed < 0.01f) return;
        ___m_animator.speed *= 1 + Read(z, EmpoweredTabletStat.AttackSpeed) / 10_000f;
        Animations.GetValue(___m_animator, _ => new Animation()).Applied = ___m_animator.speed;
    }
    private static void BurstBefore(Attack __instance, out int? __state)
    {
        __state = null;
        // Only the owner of a projectile attack adds projectiles, and __state stays null when
        // nothing changes.
        if (!Body(AttackCharacter(__instance), out ZDO z) ||
            !AttackCharacter(__instance).GetComponent<ZNetView>().IsOwner() ||
            !PassiveTree.ProjectileMods.IsProjectileAttack(__instance)) return;
        int count = Read(z, EmpoweredTabletStat.ExtraProjectiles);
        if (count == 0) return;
        __state = __instance.m_projectiles;
        // Total is capped at 32, but an existing count above 32 is never lowered.
        __instance.m_projectiles = Math.Max(__instance.m_projectiles, Math.Min(32,
            __instance.m_projectiles + count));
    }

    private static Exception BurstAfter(Attack __instance, int? __state, Exception __exception)
    {
        if (__state != null) __instance.m_projectiles = __state.Value;
        // Returning the caught exception keeps it propagating after the count is restored.
        return __exception;
    }

    private static void Incoming(Character __instance, ref HitData __1)
    {
        // Skips null hits, non-owners, world-edge and self hits, and packets already reduced for
        // this victim.
        if (__1 == null || !Body(__instance, out ZDO z) ||
            !__instance.GetComponent<ZNetView>().IsOwner() ||
            __1.m_hitType is HitData.HitType.EdgeOfWorld or HitData.HitType.Self ||
            (Hits.TryGetValue(__1, out Packet g) && g.Victim == __instance.GetInstanceID())) return;
        int score = Read(z, EmpoweredTabletStat.IncomingDamage);
        if (score == 0) return;
        HitData original = __1;
        // The incoming packet is cloned and receives the other systems' packet state, so the
        // original object is left unchanged.
        __1 = __1.Clone();
        RiftCombatModifiers.InheritPacket(original, __1);
        RiftShrineBuffs.InheritPacket(original, __1);
        // Damage is never cut below 10%: 2,500 gives 0.75, and 9,500 or more gives 0.1.
        float factor = Math.Max(0.1f, 1 - score / 10_000f);
        // The damage values are scaled on a local copy and written back once every field is done.
        HitData.DamageTypes damage = __1.m_damage;
        damage.m_blunt *= factor;
        damage.m_slash *= factor;
        damage.m_pierce *= factor;
        damage.m_fire *= factor;
        damage.m_frost *= factor;
        damage.m_lightning *= factor;
        damage.m_poison *= factor;
        damage.m_spirit *= factor;
        damage.m_damage *= factor;
        __1.m_damage = damage;
        Hits.Add(__1, new Packet { Victim = __instance.GetInstanceID() });
        // Tagged before sharing, so a shared copy that comes back to this victim is skipped.
        RiftShrineBuffs.SharePacket(__instance, __1);
    }

    /// <summary>
    /// Returns 0 unless the ZDO passes Exact.
    /// </summary>
    internal static int CapturePenetration(ZDO actor) =>
        Exact(actor) ? Read(actor, EmpoweredTabletStat.Penetration) : 0;
    /// <summary>
    /// Only enemy hits; a frozen score on the hit wins over reading the attacker's ZDO, and a score
    /// of 1,500 lowers resistance by 0.15 for each listed damage type.
    /// </summary>
    internal static void ApplyPenetration(HitData hit, HitData.DamageType type, ref float resistance)
    {
        if (!Ready || hit == null || !float.IsFinite(resistance) || hit.m_hitType != HitData.HitType.EnemyHit) return;
        int score;
        if (!RiftCombatModifiers.TryFrozenTabletPenetration(hit, out score))
        {
            if (!Body(hit.GetAttacker(), out ZDO attacker)) return;
            score = Read(attacker, EmpoweredTabletStat.Penetration);
        }
        if (type is HitData.DamageType.Blunt or HitData.DamageType.Slash or
            HitData.DamageType.Pierce or
            HitData.DamageType.Fire or HitData.DamageType.Frost or HitData.DamageType.Lightning or
            HitData.DamageType.Poison or HitData.DamageType.Spirit)
            resistance -= score / 10_000f;
    }

    /// <summary>
    /// Only the "start" age grows faster with attack speed, e.g. 2,000 scales it by 1.2.
    /// </summary>
    private static void ConclaveAge(ZDO z, string key, ref float __result)
    {
        if (key == "start" && Exact(z))
            __result *= 1 + Read(z, EmpoweredTabletStat.AttackSpeed) / 10_000f;
    }

    /// <summary>
    /// Cooldowns shrink by the same attack-speed factor.
    /// </summary>
    private static void ConclaveRecovery(ZDO z, ref float cooldown)
    {
        if (Exact(z))
            cooldown /= 1 + Read(z, EmpoweredTabletStat.AttackSpeed) / 10_000f;
    }

    /// <summary>
    /// Throws MissingMethodException when the exact overload is absent, which Install catches.
    /// </summary>
    internal static MethodInfo Method(Type owner, string name, params Type[] args) =>
        AccessTools.DeclaredMethod(owner, name, args) ??
        throw new MissingMethodException(owner.FullName, name);
    /// <summary>
    /// Defaults to priority 400 unless a caller passes another.
    /// </summary>
    internal static HarmonyMethod Patch(string name, int priority = 400) =>
        new(typeof(EmpoweredTabletCombat), name) { priority = priority };
}
