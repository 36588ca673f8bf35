/*
 * Harmony patches that hold players in a revival state driven by RevivalPlayer and RevivalService.
 * Death checks try to down the local player instead of killing them, and health writes are pinned
 * while the player is dying or held. Damage, input and actions are cancelled for blocked players,
 * and real damage and attack starts are reported back to RevivalService. Two AI patches stop
 * monsters choosing or keeping a managed player as a target.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Beyond.Plugin.Runtime;

namespace Beyond.Plugin.Integration;

internal static class RevivalPlayerPatches
{
    [HarmonyPatch(typeof(Character), "CheckDeath")]
    private static class Fatal
    {
        /// <summary>
        /// Returning true runs the original CheckDeath. It is skipped only for the owned local
        /// player who is not dead and not inside GuardingDeath, and then only if actions are
        /// blocked, or health is at most 0 and TryDown succeeds. Example: health 0 with TryDown
        /// true skips the check, and with TryDown false it runs.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static bool Prefix(Character __instance)
            => __instance is not Player player || player != Player.m_localPlayer
            || player.GetComponent<ZNetView>() is not { } view || !view.IsValid() || !view.IsOwner()
            || RevivalPlayer.GuardingDeath || player.IsDead()
            || (!RevivalPlayer.BlocksActions(player)
            && (player.GetHealth() > 0f || !RevivalService.TryDown(player)));
    }

    [HarmonyPatch(typeof(Character), "SetHealth")]
    private static class Health
    {
        /// <summary>
        /// Applies only to the local player. Dying forces 0, and Holds caps the value at 1, or at
        /// max health if that is lower, so SetHealth(50) while held stores 1.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Prefix(Character __instance, ref float health)
        {
            if (__instance is not Player player || player != Player.m_localPlayer) return;
            if (RevivalPlayer.Dying(player)) health = 0f;
            else if (RevivalPlayer.Holds(player)) health = Mathf.Min(1f, player.GetMaxHealth());
        }
    }

    [HarmonyPatch]
    private static class Damage
    {
        /// <summary>
        /// One prefix guards all three entry points: local, RPC and the final apply step.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(Character), "Damage", new[] { typeof(HitData) });
            yield return AccessTools.Method(typeof(Character), "RPC_Damage", new[] { typeof(long), typeof(HitData) });
            yield return AccessTools.Method(typeof(Character), "ApplyDamage",
                new[] { typeof(HitData), typeof(bool), typeof(bool), typeof(HitData.DamageModifier) });
        }

        [HarmonyPriority(1000)]
        private static bool Prefix(Character __instance, HitData hit)
        {
            if (hit == null) return true;
            var attacker = hit.GetAttacker() as Player;
            bool blocked = attacker is not null && RevivalPlayer.BlocksActions(attacker);
            // A hit without a player attacker is charged to whichever player PovSummonCredit
            // credits, if any.
            if (!blocked && hit.GetAttacker() is not Player)
                blocked = PovSummonCredit.FinalHit(__instance, hit) is { } credited
                    && RevivalPlayer.BlocksActions(credited);
            if (__instance is Player target)
                blocked |= RevivalPlayer.BlocksActions(target)
                    || (RevivalService.IsProtected(target)
                    && !RevivalLinkTransfers.IsPayment(hit));
            if (!blocked) return true;
            // The hit is cleared in place as well as skipping the original, so later prefixes or
            // holders of the same HitData see no damage, status effect or push.
            hit.m_damage = default;
            hit.m_statusEffectHash = 0;
            hit.m_pushForce = 0f;
            return false;
        }
    }

    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    private static class ActualDamage
    {
        /// <summary>
        /// Priority.First is still below the Damage prefix's 1000, so this runs after it. Damage is
        /// reported only under the same unblocked and unprotected-or-payment conditions, and only
        /// above 0.1 total, so a 0.05 hit goes unreported.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static void Prefix(Character __instance, HitData hit)
        {
            if (__instance is Player player && player == Player.m_localPlayer
                && !RevivalPlayer.BlocksActions(player)
                && (!RevivalService.IsProtected(player) || RevivalLinkTransfers.IsPayment(hit))
                && hit is not null && hit.GetTotalDamage() > .1f)
                RevivalService.Damaged(player);
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
    private static class Controls
    {
        /// <summary>
        /// The triple-underscore parameter is Harmony's injection of the private m_autoRun field.
        /// It is cleared along with the autoRun argument, so the stored flag is reset as well.
        /// </summary>
        private static void Prefix(Player __instance, ref Vector3 movedir, ref bool attack,
            ref bool attackHold, ref bool secondaryAttack, ref bool secondaryAttackHold,
            ref bool block, ref bool blockHold, ref bool jump, ref bool crouch, ref bool run,
            ref bool autoRun, ref bool dodge, ref bool ___m_autoRun)
        {
            if (!RevivalPlayer.BlocksActions(__instance)) return;
            movedir = Vector3.zero;
            attack = attackHold = secondaryAttack = secondaryAttackHold = block = blockHold
                = jump = crouch = run = autoRun = dodge = ___m_autoRun = false;
        }
    }

    [HarmonyPatch]
    private static class Actions
    {
        /// <summary>
        /// Eleven player entry points, from attacks and item use to building, guardian powers and
        /// the action queue, share the one prefix below.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(Humanoid), nameof(Humanoid.StartAttack), new[] { typeof(Character), typeof(bool) });
            yield return AccessTools.Method(typeof(Humanoid), nameof(Humanoid.UseItem), new[] { typeof(Inventory), typeof(ItemDrop.ItemData), typeof(bool) });
            yield return AccessTools.Method(typeof(Player), nameof(Player.Interact), new[] { typeof(GameObject), typeof(bool), typeof(bool) });
            yield return AccessTools.Method(typeof(Player), "Dodge", new[] { typeof(Vector3) });
            yield return AccessTools.Method(typeof(Character), nameof(Character.Jump), new[] { typeof(bool) });
            yield return AccessTools.Method(typeof(Character), nameof(Character.ForceJump), new[] { typeof(Vector3), typeof(bool) });
            yield return AccessTools.Method(typeof(Player), "AutoPickup", new[] { typeof(float) });
            yield return AccessTools.Method(typeof(Player), "PlacePiece", new[] { typeof(Piece), typeof(Vector3), typeof(Quaternion), typeof(bool), typeof(bool) });
            yield return AccessTools.Method(typeof(Player), "StartGuardianPower");
            yield return AccessTools.Method(typeof(Player), "ActivateGuardianPower");
            yield return AccessTools.Method(typeof(Player), "UpdateActionQueue", new[] { typeof(float) });
        }

        [HarmonyPriority(900)]
        private static bool Prefix(Character __instance, MethodBase __originalMethod)
        {
            if (__instance is not Player player) return true;
            // Returning false skips the original; non-player characters pass through untouched.
            if (RevivalPlayer.BlocksActions(player)) return false;
            // Attacked is reported on every unblocked StartAttack call, before the original runs
            // and whatever it returns.
            if (__originalMethod.Name == nameof(Humanoid.StartAttack)) RevivalService.Attacked(player);
            return true;
        }
    }

    [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.IsEnemy), new[] { typeof(Character), typeof(Character) })]
    private static class EnemyTarget
    {
        // Forces false when either side is a managed player; a result that is already false stays
        // false.
        private static void Postfix(Character a, Character b, ref bool __result)
        {
            if (!__result || (a is Player attacker && RevivalService.IsManagedTarget(attacker))
                || (b is Player defender && RevivalService.IsManagedTarget(defender))) __result = false;
        }
    }

    [HarmonyPatch(typeof(MonsterAI), "UpdateTarget")]
    private static class ExistingTarget
    {
        /// <summary>
        /// The field is private, so it is set through reflection. Nulling it drops a target that
        /// was already chosen, which EnemyTarget alone does not undo.
        /// </summary>
        private static readonly FieldInfo Target = AccessTools.Field(typeof(MonsterAI), "m_targetCreature");
        private static void Postfix(MonsterAI __instance)
        {
            if (__instance.GetTargetCreature() is Player target && RevivalService.IsManagedTarget(target))
                Target.SetValue(__instance, null);
        }
    }
}
