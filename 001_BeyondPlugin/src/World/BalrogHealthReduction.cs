/*
 * For the local owned player, Direct marks plain slash or blunt enemy hits from Balrog creatures,
 * and Apply lowers health to a value from BalrogHealthReductionRules and then runs the game's
 * death check. Report logs only the first failure.
 */
using System;
using Beyond.Core;
using Beyond.Plugin.Integration;
using HarmonyLib;
using UnityEngine;

namespace Beyond.Plugin.World;

// Owner-only. No other native damage path or malformed hit changes.
internal static class BalrogHealthReduction
{
    /// <summary>
    /// Delegate to Character's parameterless CheckDeath, bound by name on the first Apply and
    /// reused afterwards.
    /// </summary>
    private static Action<Character> _checkDeath;
    private static bool _warned;

    internal static bool Direct(HitData hit)
    {
        if (hit == null || hit.m_hitType != HitData.HitType.EnemyHit) return false;
        var damage = hit.m_damage;
        // Any NaN, infinite or negative slash, blunt or fire value rejects the hit.
        if (!(Finite(damage.m_slash) && Finite(damage.m_blunt) && Finite(damage.m_fire) &&
            damage.m_slash >= 0 && damage.m_blunt >= 0 && damage.m_fire >= 0)) return false;
        // Slash or blunt must be positive and every other type zero; fire may be any finite
        // non-negative amount.
        return (damage.m_slash > 0 || damage.m_blunt > 0) && damage.m_damage == 0 &&
            damage.m_pierce == 0 && damage.m_chop == 0 && damage.m_pickaxe == 0 &&
            damage.m_frost == 0 && damage.m_lightning == 0 && damage.m_poison == 0 &&
            damage.m_spirit == 0 && damage.m_nonPlayer == 0 && BalrogCreatures.Is(hit.GetAttacker());
    }

    internal static void Apply(Character victim, HitData hit, ref HitData lastHit)
    {
        if (victim is not Player player || player != Player.m_localPlayer || player.IsDead() ||
            player.InGodMode() || player.InGhostMode() || player.IsDebugFlying() ||
            player.IsTeleporting() || player.InCutscene() || CinematicsManager.IsPlaying()) return;
        var view = player.GetComponent<ZNetView>();
        // TryRemaining can decline, for example on health values it rejects, and health is then
        // left alone.
        if (view == null || !view.IsValid() || !view.IsOwner() ||
            !BalrogHealthReductionRules.TryRemaining(player.GetHealth(), player.GetMaxHealth(),
                out var remaining)) return;
        var check = _checkDeath ??= AccessTools.MethodDelegate<Action<Character>>(
            AccessTools.Method(typeof(Character), "CheckDeath", Type.EmptyTypes));
        // lastHit is stored before SetHealth and the death check, so a death raised by check
        // refers to this hit.
        lastHit = hit; 
        player.SetHealth(remaining);
        check(player);
    }

    internal static void Report(Exception error)
    {
        if (_warned) return; _warned = true;
        Debug.LogWarning("Beyond Balrog health reduction skipped after a native failure: " +
            error.GetBaseException().Message);
    }
    private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
}
