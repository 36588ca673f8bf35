/*
 * Restricts placement of the ballista build piece inside temporarily restricted building areas.
 * Two Harmony patches on Player share one rule, Allowed, which needs three things: the piece must
 * be the registered ballista prefab, the required integrations must have resolved, and the
 * position must lie inside the local summon visit. The placement prefix refuses the build outright
 * when the rule fails. The ghost postfix marks the preview invalid so the player sees the same
 * verdict before trying. Capability checks run once and are cached in static flags.
 */
using System;
using Beyond.Core;
using HarmonyLib;
using UnityEngine;

namespace Beyond.Plugin.Integration {
    internal static class PovBallistaPlacement {
        /// <summary>
        /// Matches by reference: the Piece passed in must be the very component on the prefab
        /// registered under the stable hash of the name, and that prefab must also carry a
        /// BallistaPiece, so a differently named or renamed prefab never qualifies.
        /// </summary>
        internal static bool Exact(Piece piece) {
            if (piece == null || ZNetScene.instance == null) return false;
            int hash = ("PT_Ballista").GetStableHashCode();
            GameObject prefab = ZNetScene.instance.GetPrefab(hash);
            return prefab != null && prefab.name == "PT_Ballista" &&
                prefab.GetComponent<Piece>() == piece &&
                prefab.GetComponent<PassiveTree.BallistaPiece>() != null;
        }
        /// <summary>
        /// The two "Checked" flags make each capability probe run at most once per process; a
        /// failed probe stays failed and is logged only once.
        /// </summary>
        private static bool _creditChecked;
        private static bool _creditReady;
        private static bool _ghostChecked;
        private static Action<Player, bool> _setGhostValid;
        /// <summary>
        /// Binds the player's non-public ghost-validity setter to a typed delegate, so the
        /// per-frame postfix calls it directly instead of going through reflection.
        /// </summary>
        private static bool GhostSetterReady() {
            if (_ghostChecked) return _setGhostValid != null;
            _ghostChecked = true;
            try {
                var method = AccessTools.DeclaredMethod(typeof(Player),
                    "SetPlacementGhostValid", new[] { typeof(bool) });
                // A static, overloaded or value-returning signature would not fit Action<Player,
                // bool>, so it is rejected and reported through the catch below.
                if (method == null || method.IsStatic || method.ReturnType != typeof(void))
                    throw new MissingMethodException(
                        "Unsupported native placement ghost contract.");
                _setGhostValid = (Action<Player, bool>)method.CreateDelegate(
                    typeof(Action<Player, bool>));
            } catch (Exception error) {
                BeyondPlugin.Instance?.LoggerForWorld(
                    "Beyond placement preview cannot mark the ghost invalid: " +
                    error.Message);
            }
            return _setGhostValid != null;
        }
        /// <summary>
        /// Ghost support and cleanup support are checked on every call before the cached credit
        /// result is used; if either is missing, Validate is never attempted.
        /// </summary>
        private static bool Ready() {
            if (!PovSummonCleanup.Supported || !GhostSetterReady()) return false;
            if (_creditChecked) return _creditReady;
            _creditChecked = true;
            try { PovSummonCredit.Validate(); _creditReady = true; } catch (Exception error) {
                BeyondPlugin.Instance?.LoggerForWorld(
                    "PoV ballista placement remains restricted because " +
                    "summon credit is unsupported: " + error.Message);
            }
            return _creditReady;
        }
        internal static bool Allowed(Player player, Piece piece, Vector3 position) {
            return Exact(piece) && Ready() &&
                BeyondSummonVisit.ContainsLocal(player, position);
        }
        [HarmonyPatch(typeof(Player), "TryPlacePiece")]
        private static class TryPlace {
            private static bool Prefix(Player __instance,
                Piece piece, GameObject ___m_placementGhost, ref bool __result) {
                // The ghost's position stands in for the build spot; with no ghost, the
                // restriction check gets null and Allowed is never reached.
                Vector3? position = ___m_placementGhost == null ?
                    (Vector3?)null : ___m_placementGhost.transform.position;
                if (!TemporaryAreaBuilding.Restricted(__instance, position))
                    return true;
                if (position.HasValue && Allowed(__instance, piece, position.Value))
                    return true;
                // Setting __result to false and returning false skips the original method, so the
                // placement reports failure and nothing is built.
                __result = false; return false;
            }
        }
        [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
        private static class Ghost {
            /// <summary>
            /// Runs after other postfixes so this Invalid status is the final one for the frame;
            /// the setter call also keeps the ghost's visual state in step with that status.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(Player __instance,
                GameObject ___m_placementGhost,
                ref Player.PlacementStatus ___m_placementStatus) {
                if (___m_placementGhost == null || !TemporaryAreaBuilding.Restricted(
                    __instance, ___m_placementGhost.transform.position)) return;
                if (!Allowed(__instance, __instance.GetSelectedPiece(),
                    ___m_placementGhost.transform.position)) {
                    ___m_placementStatus = Player.PlacementStatus.Invalid;
                    if (GhostSetterReady()) _setGhostValid(__instance, false);
                }
            }
        }
    }
}
