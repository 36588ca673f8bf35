/*
 * Finds a portal spot beside the player. Find tries eight points 3.5 m out, 45° apart, starting
 * 90° right of the player's facing. It snaps each point to the ground, skips any that fail height,
 * range or caller filters, and returns the first one Clear accepts, with a yaw facing back at the
 * player. Clear requires a valid anchor above water level plus 0.2 m, and a flat static floor
 * within 0.25 m. It also requires empty space: a box for quest portals, a capsule otherwise.
 */
using System;
using HarmonyLib;
using UnityEngine;
using Jotunn.Extensions;
using Beyond.Core;
namespace Beyond.Plugin.World {
    internal static class PortalPlacement {
        internal static Beyond.Core.PortalAnchor Anchor(Vector3 point, float yaw) { return new Beyond.Core.PortalAnchor(point.x, point.y, point.z, yaw); }
        static readonly int Ground = LayerMask.GetMask("terrain", "piece", "static_solid", "Default");
        /// <summary>
        /// Adds characters to the ground layers, so free-space checks also reject spots occupied by
        /// players or creatures.
        /// </summary>
        static readonly int Solid = Ground | LayerMask.GetMask("character", "character_net");
        public static bool Clear(Vector3 point, bool quest = false) {
            if (!Anchor(point, 0f).Valid || ZoneSystem.instance == null || point.y <= ZoneSystem.instance.m_waterLevel + .2f) return false;
            // normal.y must be at least 0.82, allowing slopes up to about 35°. A hit on a
            // rigidbody is refused as moving ground.
            RaycastHit hit; if (!Physics.Raycast(point + Vector3.up, Vector3.down, out hit, 2f, Ground, QueryTriggerInteraction.Ignore) || hit.rigidbody != null || hit.normal.y < .82f || Mathf.Abs(hit.point.y - point.y) > .25f) return false;
            // Quest box spans 0.2 to 3.5 m above the point and is 2.72 m wide on both horizontal
            // axes.
            if (quest) return !Physics.CheckBox(point + Vector3.up * 1.85f, new Vector3(1.36f,1.65f,1.36f), Quaternion.identity, Solid, QueryTriggerInteraction.Ignore);
            // Capsule of radius 1 between 1.2 and 2.6 m up, so it covers 0.2 to 3.6 m above the
            // point.
            return !Physics.CheckCapsule(point + Vector3.up * 1.2f, point + Vector3.up * 2.6f, 1f, Solid, QueryTriggerInteraction.Ignore);
        }
        public static bool Find(Player player, out Vector3 point, out float yaw, Func<Vector3,bool> allowed = null, bool quest = false) {
            point = default(Vector3); yaw = 0f; Vector3 origin = player.transform.position;
            // The player must stand on static ground no more than 1.5 m below their feet, since
            // the ray starts 0.5 m up and runs 2 m.
            RaycastHit floor; if (!Anchor(origin, 0f).Valid || !Physics.Raycast(origin + Vector3.up * .5f, Vector3.down, out floor, 2f, Ground, QueryTriggerInteraction.Ignore) || floor.rigidbody != null) return false;
            for (int k = 0; k < 8; k++) {
                // Facing yaw 0 with k = 0 gives 90°, so the candidate is (3.5, 0, 0) from the
                // player; each later k rotates a further 45°.
                float angle = (player.transform.eulerAngles.y + 90f + k * 45) * Mathf.Deg2Rad; Vector3 candidate = origin + new Vector3(Mathf.Sin(angle),0,Mathf.Cos(angle)) * 3.5f;
                RaycastHit hit; if (!Physics.Raycast(candidate + Vector3.up * 3f, Vector3.down, out hit, 6f, Ground, QueryTriggerInteraction.Ignore)) continue;
                // Lifted 0.05 m above the hit. Points more than 1.25 m above or below the player,
                // or not near the player within 6, are skipped.
                candidate.y = hit.point.y + .05f; if (Mathf.Abs(candidate.y - origin.y) > 1.25f || !Anchor(candidate, 0f).Near(origin.x,origin.y,origin.z,6f) || allowed != null && !allowed(candidate) || !Clear(candidate, quest)) continue;
                // Atan2 of the offset from candidate to player turns the portal to face the
                // player.
                point = candidate; yaw = Mathf.Atan2(origin.x - point.x, origin.z - point.z) * Mathf.Rad2Deg; return true;
            }
            return false;
        }
    }
}
