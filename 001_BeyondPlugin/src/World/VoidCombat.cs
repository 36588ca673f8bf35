/*
 * Decides which characters the void creatures may strike and holds the faction value they share.
 */
using Jotunn.Managers;
using UnityEngine;
using Beyond.Core;
namespace Beyond.Plugin.World;

internal static class VoidCombat {
  internal const Character.Faction Faction = Character.Faction.Demon;
  internal static bool IsHostile(Character source, Character target) {
    // Rejects other void creatures, dead bodies and skipped targets, then teleporting, ghost or
    // flying players and bodies without a valid network view, before asking BaseAI.
    if (source == null || target == null || target == source || VoidCreatures.Is(target) || target.IsDead() || target.GetHealth() <= 0f || target.m_aiSkipTarget) return false;
    if (target is Player player && (player.IsTeleporting() || player.InGhostMode() || player.IsDebugFlying())) return false;
    var view = target.GetComponent<ZNetView>(); return view != null && view.IsValid() && BaseAI.IsEnemy(source, target);
  }
}
