/*
 * Recognises the Balrog proximity nova from three tests: an enemy hit with the marker tool tier,
 * damage that BalrogBreathArmourRules accepts as pure fire, and an attacker that BalrogCreatures
 * accepts.
 */
using Beyond.Core;
using Beyond.Plugin.Integration;

namespace Beyond.Plugin.World;

internal static class BalrogNovaAttack
{
    // Proximity nova marked with tool tier -734.
    internal static bool Is(HitData hit)
    {
        if (hit == null || hit.m_hitType != HitData.HitType.EnemyHit || hit.m_toolTier != -734)
            return false;
        var damage = hit.m_damage;
        return BalrogBreathArmourRules.PureFire(damage.m_fire, damage.m_damage, damage.m_blunt,
            damage.m_slash, damage.m_pierce, damage.m_chop, damage.m_pickaxe, damage.m_frost,
            damage.m_lightning, damage.m_poison, damage.m_spirit, damage.m_nonPlayer) &&
            BalrogCreatures.Is(hit.GetAttacker());
    }
}
