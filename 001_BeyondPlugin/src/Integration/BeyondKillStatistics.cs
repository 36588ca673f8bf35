/*
 * Before a creature dies, reports the kill of a managed, named boss-floor creature on floor 15 or
 * higher to the runtime, and only on the ZDO's owner. The credited player comes from
 * PovSummonCredit.FinalHit on the last hit; without one, nothing is reported. The request carries
 * the ZDO id, the killer's id and the run string.
 */
using Beyond.Plugin.Runtime;
using HarmonyLib;
using UnityEngine;

namespace Beyond.Plugin.Integration;

[HarmonyPatch(typeof(Character), "OnDeath")]
internal static class BeyondKillStatistics
{
    private static void Prefix(Character __instance, HitData ___m_lastHit)
    {
        var view = __instance.GetComponent<ZNetView>();
        if (view == null || !view.IsValid() || !view.IsOwner() ||
            !PovAdapter.IsManagedCreature(view.GetZDO()))
            return;
        var creature = Beyond.Plugin.World.BossFloorDefinition.CreatureFor(view.GetZDO().GetPrefab());
        if (creature == null || creature.Floor < 15 || string.IsNullOrWhiteSpace(creature.Name)) return;
        var player = PovSummonCredit.FinalHit(__instance, ___m_lastHit);
        if (player == null) return;
        var id = view.GetZDO().m_uid;
        BeyondPlugin.Instance?.Runtime?.ReportBossDeath(new Beyond.Plugin.Runtime.TrialRequest
        {
            kind = "bossdeath", targetUser = id.UserID, targetId = id.ID,
            killer = player.GetPlayerID(),
            run = view.GetZDO().GetString("mellarel.beyond.run", "")
        });
    }
}
