/*
 * Controls the quest Balrog and its player-image mirrors on the server. It does this by reading
 * marker keys stored on each actor's ZDO and by gating the game's AI, targeting, damage and health
 * writes through Harmony patches. Static predicates sort a ZDO into current-phase actor, original,
 * player mirror, legacy mirror or warded original. The agent tick and the patches then use these
 * answers to decide whether the attached director runs the actor, freezes it or lets vanilla code
 * proceed. The component holds the director link and the native death hook. When the director is
 * missing, it reports the death itself.
 */
using System;
using System.Reflection;
using Beyond.Plugin.Runtime;
using HarmonyLib;
using UnityEngine;

namespace Beyond.Plugin.World
{
    internal sealed class QuestBalrogControl : MonoBehaviour
    {
        /// <summary>
        /// Assigned from outside this class. While it is null, TryDrive halts the agent,
        /// AllowsTarget refuses every player and NativeDied reports the death directly. OnDestroy
        /// clears it.
        /// </summary>
        internal QuestBalrogDirector Director;
        /// <summary>
        /// Cached in Awake so NativeDied can read the dying body without looking it up again.
        /// </summary>
        private Character _body;

        private void Awake()
        {
            QuestBalrogArmour.Prepare();
            _body = GetComponent<Character>();
            // Unsubscribed in OnDestroy, so the death hook does not outlive the component.
            if (_body != null) _body.m_onDeath += NativeDied;
        }

        private void OnDestroy()
        {
            if (_body != null) _body.m_onDeath -= NativeDied;
            Director = null;
        }

        /// <summary>
        /// First gate for every check below. The prefab must be a Balrog creature or the
        /// player-mirror prefab, and the quest key must be non-empty. A missing key reads as the
        /// empty default, which means untagged.
        /// </summary>
        internal static bool Tagged(ZDO data)
        {
            return (BalrogCreatures.IsPrefab(data.GetPrefab())
                    || data.GetPrefab()
                        == "Beyond_QuestPlayerMirror".GetStableHashCode())
                && data.GetString("mellarel.beyond.quest.balrog",
                    "").Length > 0;
        }

        /// <summary>
        /// Rift checkpoint actors are accepted outright. Everything else must match the current
        /// rules revision through PhaseActor.
        /// </summary>
        private static bool CurrentPhaseActor(ZDO data)
        {
            if (QuestBalrogDirector.RiftCheckpointTagged(data)) return true;
            return PhaseActor(data, "last-ember-balrog-3-player-images");
        }

        /// <summary>
        /// Every condition must hold. The run id must parse as a 32-digit "N" GUID and equal the
        /// general run key, the slot must be 0 to 3, and the 64-character rift hash must equal the
        /// quest key. Example: slot 4, or a hash of 63 characters, rejects the actor.
        /// </summary>
        private static bool PhaseActor(ZDO data, string revision)
        {
            return data != null && data.IsValid() && Tagged(data)
                && data.GetString("mellarel.beyond.quest.balrog.rules", "")
                    == revision
                && Guid.TryParseExact(data.GetString(
                    "mellarel.beyond.rift.run", ""), "N", out _)
                && data.GetString("mellarel.beyond.rift.run", "")
                    == data.GetString("mellarel.beyond.run", "")
                && data.GetInt("mellarel.beyond.rift.slot", -1) >= 0
                && data.GetInt("mellarel.beyond.rift.slot", -1) < 4
                && data.GetString("mellarel.beyond.rift.hash", "").Length
                    == 64
                && data.GetString("mellarel.beyond.rift.hash", "")
                    == data.GetString("mellarel.beyond.quest.balrog", "");
        }
        /// <summary>
        /// A mirror is either a current player image or the frozen revision-2 mirror.
        /// </summary>
        internal static bool IsMirror(ZDO data)
        {
            return IsPlayerMirror(data) || LegacyMirror(data);
        }

        /// <summary>
        /// Checkpoint actors are excluded before CurrentPhaseActor, which would otherwise accept
        /// them. The remaining test wants the non-image actor 0 on a Balrog prefab, with a phase
        /// count of exactly 2 and an XP pool of exactly 100000.
        /// </summary>
        internal static bool SharedXpOriginal(ZDO data)
        {
            if (QuestBalrogDirector.RiftCheckpointTagged(data))
                return false;
            return CurrentPhaseActor(data)
                && BalrogCreatures.IsPrefab(data.GetPrefab())
                && data.GetInt("mellarel.beyond.rift.actor", -1) == 0
                && !data.GetBool("mellarel.beyond.quest.balrog.image",
                    false)
                && data.GetInt("mellarel.beyond.quest.balrog.phase-count",
                       1) == 2
                && data.GetInt("mellarel.beyond.quest.balrog.xp-pool",
                       0) == 100000;
        }

        /// <summary>
        /// A checkpoint actor on the mirror prefab needs nothing more. Otherwise the actor index
        /// has an upper bound of 16, doubled when phase-count is 2. Example: index 20 passes with
        /// phase-count 2 and fails with phase-count 1. Source character and parent user must be
        /// non-zero, and parent id must be positive.
        /// </summary>
        private static bool IsPlayerMirror(ZDO data)
        {
            if (QuestBalrogDirector.RiftCheckpointTagged(data)
                && data.GetPrefab()
                    == "Beyond_QuestPlayerMirror".GetStableHashCode())
                return true;
            return CurrentPhaseActor(data)
                && data.GetPrefab()
                    == "Beyond_QuestPlayerMirror".GetStableHashCode()
                && data.GetInt("mellarel.beyond.rift.actor", -1) >= 1
                && data.GetInt("mellarel.beyond.rift.actor", -1)
                    <= 16 * (data.GetInt(
                        "mellarel.beyond.quest.balrog.phase-count",
                        1) == 2 ? 2 : 1)
                && data.GetLong(
                    "mellarel.beyond.quest.balrog.source-character",
                    0L) != 0L
                && data.GetBool("mellarel.beyond.quest.balrog.image",
                    false)
                && data.GetLong(
                    "mellarel.beyond.quest.balrog.parent-user",
                    0L) != 0L
                && data.GetLong(
                    "mellarel.beyond.quest.balrog.parent-id",
                    0L) > 0L;
        }

        /// <summary>
        /// Unlike current images, this mirror uses a Balrog prefab at actor index 1 and is checked
        /// against the older rules revision.
        /// </summary>
        private static bool LegacyMirror(ZDO data)
        {
            // Preserve the exact unengaged revision-2 mirror as an inert checkpoint-compatibility fixture.
            return PhaseActor(data, "last-ember-balrog-2-mirror-phase")
                && BalrogCreatures.IsPrefab(data.GetPrefab())
                && data.GetInt("mellarel.beyond.rift.actor", -1) == 1
                && data.GetBool("mellarel.beyond.quest.balrog.image",
                    false)
                && data.GetLong("mellarel.beyond.quest.balrog.parent-user",
                       0L) != 0L
                && data.GetLong("mellarel.beyond.quest.balrog.parent-id",
                       0L) > 0L;
        }
        /// <summary>
        /// &amp;&amp; binds tighter than ||, so this reads as checkpoint original OR (current-phase
        /// actor AND actor index 0).
        /// </summary>
        private static bool Original(ZDO data)
        {
            return QuestBalrogDirector.RiftCheckpointOriginal(data)
                || CurrentPhaseActor(data)
                && data.GetInt("mellarel.beyond.rift.actor", -1) == 0;
        }

        /// <summary>
        /// Only a non-image original in stage 2 with the ward flag set counts as warded.
        /// FinalHealth and the damage patches use this answer.
        /// </summary>
        internal static bool Warded(ZDO data)
        {
            return Original(data)
                && !data.GetBool("mellarel.beyond.quest.balrog.image",
                    false)
                && data.GetInt("mellarel.beyond.quest.balrog.stage", 0)
                    == 2
                && data.GetBool("mellarel.beyond.quest.balrog.ward",
                    false);
        }

        /// <summary>
        /// True for a living, non-image original that is either not yet broken or still warded. A
        /// broken, unwarded original or one at zero health returns false.
        /// </summary>
        internal static bool PrematureAward(ZDO data, float health)
        {
            return health > 0f && Original(data)
                && !data.GetBool(
                    "mellarel.beyond.quest.balrog.image", false)
                && (!data.GetBool(
                        "mellarel.beyond.quest.balrog.broken", false)
                    || data.GetBool(
                        "mellarel.beyond.quest.balrog.ward", false));
        }

        // Balrog agents call this on their logic tick (server-owned). Returns true if the quest
        // fully drove this agent (so the agent's own organic behaviour must be skipped).
        internal static bool TryDrive(BalrogAgent agent, float dt)
        {
            // Untagged agents return false, so their own behaviour runs unchanged.
            if (!Tagged(agent.Data)) return false;
            var c = agent.GetComponent<QuestBalrogControl>();
            // A missing director, a director that rejects this actor, or a non-server peer all
            // stop the agent and return true. A tagged agent therefore never falls back to its
            // organic behaviour here. `!= true` also covers a null ZNet instance.
            if (c?.Director == null || !c.Director.MatchesCombatActor(agent.Data)
                || ZNet.instance?.IsServer() != true)
            {
                agent.QuestStop();
                return true;
            }
            return c.Director.Drive(agent, dt);
        }

        internal static bool AllowsTarget(BalrogAgent agent, Player player)
        {
            // Untagged agents may target anyone. For tagged agents, a null control or director
            // makes the comparison `null == true`, which is false, so the target is refused.
            return !Tagged(agent.Data)
                || agent.GetComponent<QuestBalrogControl>()?.Director
                    ?.AllowsTarget(agent, player) == true;
        }

        /// <summary>
        /// Reacts only on the owning peer, for a tagged actor in stage 2, once health is at or
        /// below zero and the actor is not warded.
        /// </summary>
        private void NativeDied()
        {
            var b = _body;
            if (b == null) return;
            var v = b.GetComponent<ZNetView>();
            if (v == null || !v.IsValid() || !v.IsOwner()
                || !Tagged(v.GetZDO())
                || v.GetZDO().GetInt(
                        "mellarel.beyond.quest.balrog.stage", 0) != 2
                || b.GetHealth() > 0f || Warded(v.GetZDO())) return;

            try
            {
                // The director handles the death when present. Otherwise the ZDO is marked with
                // the native-death flag, which PublishedOriginal and Proven later treat as
                // disqualifying, and the death goes straight to the rift walk.
                if (Director != null) Director.NativeDeath(b);
                else
                {
                    v.GetZDO().Set(
                        "mellarel.beyond.quest.balrog.native-death",
                        true);
                    BeyondPlugin.Instance?.RiftWalk?.ReportActorDeath(
                        v.GetZDO());
                }
            }
            catch (Exception ex)
            {
                // Failures are logged rather than thrown, so the death event itself still
                // completes.
                Debug.LogWarning(
                    "Beyond: exact quest Balrog death reporting was " +
                    "unavailable: " +
                    ex.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Handles bodies that carry the control but no BalrogAgent, such as player images. Balrog
        /// agents are driven through TryDrive instead.
        /// </summary>
        [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
        private static class ImageAi
        {
            /// <summary>
            /// Read and cleared by reflection on every tick this patch acts on.
            /// </summary>
            private static readonly FieldInfo Target =
                AccessTools.Field(typeof(MonsterAI),
                    "m_targetCreature");

            private static bool Prefix(MonsterAI __instance,
                ref bool __result)
            {
                var control =
                    __instance.GetComponent<QuestBalrogControl>();
                if (control == null
                    || __instance.GetComponent<BalrogAgent>()
                        != null) return true;
                var view = __instance.GetComponent<ZNetView>();
                // An image runs vanilla AI only on the server that owns it, and only while the
                // director lets it act.
                if (view != null && view.IsValid()
                    && view.IsOwner()
                    && ZNet.instance?.IsServer() == true
                    && control.Director?.MirrorCanAct(
                        view.GetZDO()) == true)
                {
                    // Keep the equipped owner as a candidate after its first setup and reject other
                    // images, ordinary players and any retired participant every tick.
                    QuestPlayerMirrorAppearance.EnsureCombatWeapon(
                        __instance.GetComponent<Humanoid>());
                    var target =
                        Target.GetValue(__instance) as Character;
                    // After vanilla AI has picked a target on an earlier tick, any non-player
                    // target or any player the director rejects is cleared, and the original
                    // UpdateAI still runs.
                    if (target != null
                        && (!(target is Player player)
                            || !control.Director.AllowsMirrorTarget(
                                    view.GetZDO(), player)))
                        Target.SetValue(__instance, null);
                    return true;
                }

                // In every other case the image stands still with no target. UpdateAI is skipped
                // and reports true.
                __instance.StopMoving();
                Target.SetValue(__instance, null);
                __result = true;
                return false;
            }
        }

        [HarmonyPatch(typeof(BaseAI), "IsEnemy",
            typeof(Character), typeof(Character))]
        private static class ImageTargets
        {
            /// <summary>
            /// Recognises an image by its group string together with the appearance component, so a
            /// body with only one of them counts as unrelated.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(Character a, Character b,
                ref bool __result)
            {
                // Preserve every unrelated answer. This gate runs after other postfixes and never fails open
                // for an image.
                var imageA =
                    a == null || a.m_group
                        != "mellarel.beyond.quest.player-mirror"
                    ? null
                    : a.GetComponent<
                        QuestPlayerMirrorAppearance>();
                var imageB =
                    b == null || b.m_group
                        != "mellarel.beyond.quest.player-mirror"
                    ? null
                    : b.GetComponent<
                        QuestPlayerMirrorAppearance>();
                if (imageA == null && imageB == null) return;

                // When both sides are images, `other` is also an image, not a Player, so the
                // answer is false.
                var image = imageA != null ? a : b;
                Character other = imageA != null ? b : a;
                if (image == null)
                {
                    __result = false;
                    return;
                }

                var imageView = image.GetComponent<ZNetView>();
                // The only hostile answer is a Player facing an image whose view is valid,
                // approved by the rift walk. A missing rift walk yields false.
                __result = other is Player player && imageView != null
                    && imageView.IsValid()
                    && (BeyondPlugin.Instance?.RiftWalk?.CanFightQuestImage(
                        imageView.GetZDO(), player) == true);
            }
        }

        /// <summary>
        /// Returning false drops the damage RPC. Reading it as `|| (stage == 2 &amp;&amp;
        /// !Warded)`, a tagged actor takes damage only in stage 2 while unwarded.
        /// </summary>
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static class StagingDamage
        {
            private static bool Prefix(Character __instance)
            {
                var v = __instance.GetComponent<ZNetView>();
                return v == null || !v.IsValid() || !Tagged(v.GetZDO())
                    || v.GetZDO().GetInt(
                            "mellarel.beyond.quest.balrog.stage", 0)
                        == 2 && !Warded(v.GetZDO());
            }
        }

        /// <summary>
        /// Applies the same stage and ward gate to ApplyDamage.
        /// </summary>
        [HarmonyPatch(typeof(Character), "ApplyDamage")]
        private static class WardDamage
        {
            private static bool Prefix(Character __instance)
            {
                var v = __instance.GetComponent<ZNetView>();
                return v == null || !v.IsValid() || !Tagged(v.GetZDO())
                    || v.GetZDO().GetInt(
                            "mellarel.beyond.quest.balrog.stage", 0)
                        == 2 && !Warded(v.GetZDO());
            }
        }

        [HarmonyPatch(typeof(Character), "SetHealth", typeof(float))]
        private static class FinalHealth
        {
            /// <summary>
            /// Runs last and respects an earlier prefix that cancelled the write through
            /// __runOriginal. Non-finite values pass through untouched.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            private static void Prefix(Character __instance,
                ref float health, bool __runOriginal)
            {
                if (!__runOriginal || !float.IsFinite(health)) return;
                var view = __instance.GetComponent<ZNetView>();
                // Mirrors, non-owners and actors outside stage 2 are left alone.
                if (view == null || !view.IsValid()
                    || !view.IsOwner()
                    || !Tagged(view.GetZDO())
                    || view.GetZDO().GetInt(
                            "mellarel.beyond.quest.balrog.stage",
                            0) != 2
                    || IsMirror(view.GetZDO())) return;

                // While warded, every lowering final write is fully inert rather than merely capped.
                float current = __instance.GetHealth();
                // Raising writes, equal writes and writes to a body already at zero pass through.
                // Example: current 500 and a new value of 400 continue below, while a new value of
                // 600 returns here.
                if (current <= 0f || health >= current) return;
                if (Warded(view.GetZDO()))
                {
                    health = current;
                    return;
                }
                // Actors outside the current phase, such as the legacy mirror, keep their lowered
                // value.
                if (!CurrentPhaseActor(view.GetZDO())) return;
                var director = __instance
                    .GetComponent<QuestBalrogControl>()?.Director;
                // The director may adjust health by ref and accept it. A missing director or a
                // refusal pins health at its current value, so the write changes nothing.
                if (director == null
                    || !director.ConstrainHealth(__instance,
                        ref health))
                    health = current;
            }
        }
    }
}
