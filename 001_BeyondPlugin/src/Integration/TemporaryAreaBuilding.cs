/*
 * Decides whether the local player may not build, from confinement and whether the player or an
 * optional target point lies in a special area. Null and non-local players are never restricted.
 */
using System; using Beyond.Core; using Beyond.Plugin.World; using Jotunn.Managers; using UnityEngine;
namespace Beyond.Plugin.Integration;
internal static class TemporaryAreaBuilding
{
    /// <summary>
    /// A missing plugin or runtime counts as outside.
    /// </summary>
    static bool Inside(Vector3 point) => SharedTraderHubSpace.Contains(point) || RiftWalkSpace.Contains(point.x,point.y,point.z) ||
        (BeyondPlugin.Instance?.Runtime?.IsBeyondBuildingPosition(point) ?? false);
    internal static bool Restricted(Player player,Vector3? target=null)
    {
        if (player == null || player != Player.m_localPlayer) return false;
        return TemporaryAreaRules.RestrictsPlacement(true,BeyondPlugin.Instance?.Runtime?.Client?.IsConfined(player) ?? false,
            Inside(player.transform.position),target.HasValue && Inside(target.Value));
    }
}
