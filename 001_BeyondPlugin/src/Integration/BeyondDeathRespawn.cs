/*
 * Patches the game's respawn so that, after a death, a player is brought back to the Beyond
 * client's return point when one resolves, and tells the client once the new player exists.
 */
using HarmonyLib;
using UnityEngine;
using Beyond.Core;
using Beyond.Plugin.Runtime;

namespace Beyond.Plugin.Integration
{
    internal static class BeyondDeathRespawn
    {
        /// <summary>Routes a respawn after death to the Beyond return point when one is resolved.</summary>
        [HarmonyPatch(typeof(Game), nameof(Game.FindSpawnPoint))]
        private static class SpawnPoint
        {
            private static bool Prefix(ref Vector3 point, ref bool usedLogoutPoint, float dt,
                ref bool __result, bool ___m_respawnAfterDeath, ref float ___m_respawnWait, Game __instance)
            {
                var client = BeyondPlugin.Instance?.Runtime?.Client;
                // Returns true, leaving the normal search untouched, when this is not a death
                // respawn or no return point is resolved.
                if (!___m_respawnAfterDeath || client?.TryDeathReturn(out var returnPoint) != true) return true;

                // Accumulates the load wait across calls. __result stays false, meaning no spawn
                // point yet, until the wait exceeds m_respawnLoadDuration, the area is ready and
                // its ground height is known.
                ___m_respawnWait += dt;
                point = returnPoint;
                usedLogoutPoint = true;
                __result = false;
                // Moves the network reference position to the return point so that area can become
                // ready.
                ZNet.instance.SetReferencePosition(returnPoint);
                if (___m_respawnWait > __instance.m_respawnLoadDuration && ZNetScene.instance.IsAreaReady(returnPoint) && ZoneSystem.instance.GetGroundHeight(returnPoint, out var height))
                {
                    // Lifts the point onto the ground plus 0.25: a return point at y 10 over
                    // ground at 12 spawns at 12.25.
                    point.y = Mathf.Max(point.y, height) + 0.25f;
                    __result = true;
                }
                // Returning false skips the original search on every call, including the calls
                // that are still waiting.
                return false;
            }
        }

        [HarmonyPatch(typeof(Game), nameof(Game.SpawnPlayer))]
        private static class Spawned
        {
            private static void Postfix(Player __result)
            {
                // Lets the client react to the newly spawned player. A null result is ignored.
                if (__result != null) BeyondPlugin.Instance?.Runtime?.Client?.DeathSpawned(__result);
            }
        }
    }
}
