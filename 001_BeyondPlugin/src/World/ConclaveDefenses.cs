/*
 * Harmony prefix on Character.RPC_Damage that scales a hit's damage before the original method
 * applies it. It does nothing if an earlier prefix cancelled the original, if the target isn't a
 * living Conclave member that can take damage, or if this peer does not own the network object.
 */
using HarmonyLib;
using UnityEngine;

namespace Beyond.Plugin.World
{
    /// <summary>
    /// Applies Conclave defensive responses to incoming damage on the owning peer:
    /// a frontal damage reduction, and the Aegis shield, which absorbs damage and
    /// records its impact and break data on the ZDO.
    /// </summary>
    internal static class ConclaveDefenses
    {
        [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
        private static class Absorb
        {
            /// <summary>
            /// Priority.Last makes __runOriginal reflect every earlier prefix that cancelled the
            /// hit.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            private static void Prefix(Character __instance, HitData hit, bool __runOriginal)
            {
                if (!__runOriginal || hit == null || !ConclaveFaction.Is(__instance) || __instance.IsDead() || __instance.GetHealth() <= 0f ||
                    __instance.IsDebugFlying() || __instance.IsTeleporting() || __instance.InCutscene() || CinematicsManager.IsPlaying()) return;
                var netView = __instance.GetComponent<ZNetView>();
                // Only the owner writes the ZDO. A dodgeable hit during dodge invincibility is
                // left alone.
                if (!netView.IsValid() || !netView.IsOwner() || hit.m_dodgeable && __instance.IsDodgeInvincible()) return;
                // A hit whose attacker is recorded but can no longer be found is ignored.
                if (hit.HaveAttacker() && hit.GetAttacker() == null) return;
                var zdo = netView.GetZDO();
                var agent = __instance.GetComponent<ConclaveAgent>();
                var kind = agent.Kind;
                var total = hit.GetTotalDamage();
                if (total <= 0f) return;
                var factor = 1f;
                // A dot product above .5 means the hit came from within about 60 degrees of where
                // the Frontguard faces, and such a hit keeps 65% of its damage.
                if (kind == Beyond.Core.ConclaveKind.Frontguard && Vector3.Dot(__instance.transform.forward, -hit.m_dir.normalized) > .5f) factor *= .65f;
                if (kind == Beyond.Core.ConclaveKind.Aegis)
                {
                    var shield = zdo.GetFloat("mellarel.beyond.conclave.shield", 0f);
                    if (shield > 0f)
                    {
                        // A kind has only one value, so factor is still 1 here. A total of 100
                        // against a shield of 30 absorbs 30 and leaves shield 0 and factor 0.7;
                        // against a shield of 150 it absorbs 100 and leaves shield 50 and factor
                        // 0.
                        var absorbed = Mathf.Min(shield, total * factor);
                        zdo.Set("mellarel.beyond.conclave.shield", shield - absorbed);
                        factor = Mathf.Max(0f, factor - absorbed / total);
                        zdo.Set("mellarel.beyond.conclave.shieldHitPoint", hit.m_point);
                        zdo.Set("mellarel.beyond.conclave.shieldHitTime", ConclaveAgent.Ticks(ConclaveAgent.Now));
                        // The counter changes on every absorbed hit, so readers can tell hits
                        // apart even when their time values are equal.
                        zdo.Set("mellarel.beyond.conclave.shieldHitSeq", zdo.GetInt("mellarel.beyond.conclave.shieldHitSeq", 0) + 1);
                        // The shield is used up when it held no more than the absorbed amount. The
                        // break time is then stored, and ConclaveAgent.Cancel is called with the
                        // current time and 0.7.
                        if (shield <= absorbed)
                        {
                            zdo.Set("mellarel.beyond.conclave.shieldBreak", ConclaveAgent.Ticks(ConclaveAgent.Now));
                            ConclaveAgent.Cancel(zdo, ConclaveAgent.Now, .7f);
                        }
                    }
                }
                // Scales every damage type of the hit by factor before the original RPC_Damage
                // applies it.
                hit.m_damage.Modify(factor);
            }
        }
    }
}
