/*
 * Publish writes a proof of the quest Balrog's full native health, with its layout, level, maximum
 * and ZDO uid, setting the revision key last. The party path first flags a fresh actor with
 * MarkFreshPartyBudget, which switches its budget base to 20,000,000. PublishPartyCommit then
 * rewrites the proved maximum and records the participant count. Proven and PublishedOriginal
 * re-check the stored proof against live ZDO and body values, and Exact ties it to the run, slot
 * and plan hash. During Character.Awake, a proven body is parked in thread-static fields so the
 * SetupMaxHealth prefix can skip the recompute. A finalizer then restores whatever was parked
 * before.
 */
using System;
using Beyond.Core;
using Beyond.Plugin.Integration;
using Beyond.Plugin.Runtime;
using HarmonyLib;
using UnityEngine;

namespace Beyond.Plugin.World
{
    // Publishes and verifies the quest Balrog's native health budget. A loaded actor whose stored budget is
    // proven keeps its maximum instead of having it recomputed; every other entity is left to Valheim.
    internal static class QuestBalrogLoadedHealth
    {
        private const string RevisionKey =
            "mellarel.beyond.quest.balrog.healthPublished";
        private const string LayoutKey =
            "mellarel.beyond.quest.balrog.healthLayout";
        private const string LevelKey =
            "mellarel.beyond.quest.balrog.healthLevel";
        private const string MaximumKey =
            "mellarel.beyond.quest.balrog.healthMaximum";
        private const string UserKey =
            "mellarel.beyond.quest.balrog.healthUser";
        private const string SerialKey =
            "mellarel.beyond.quest.balrog.healthSerial";
        /// <summary>
        /// Publish writes this value, and every reader requires it. A zero revision key means no
        /// proof has been published.
        /// </summary>
        private const int Revision = 1;
        /// <summary>
        /// 0 means the fixed 25,000,000 budget. 1 means the party budget, whose count key stays 0
        /// until PublishPartyCommit runs.
        /// </summary>
        private const string PartyRevisionKey =
            "mellarel.beyond.quest.balrog.party-health";
        private const string PartyCountKey =
            "mellarel.beyond.quest.balrog.party-count";

        /// <summary>
        /// A single-entry cache of the last plan built. Exact replaces it whenever a different
        /// layout hash is asked for.
        /// </summary>
        private static QuestBalrogPlan _plan;
        /// <summary>
        /// Set by the Awake prefix and read by the SetupMaxHealth prefix. Being per-thread, they
        /// cannot see bodies awoken on other threads.
        /// </summary>
        [ThreadStatic] private static Character _loadedBody;
        [ThreadStatic] private static ZDO _loadedNative;

        /// <summary>
        /// The expected value is published × multiplier, where the multiplier is 1 except for
        /// checkpoint originals. Exact equality passes. Otherwise only a scaled checkpoint maximum
        /// (multiplier above 1) with all values finite and positive may differ. For positive
        /// floats, consecutive bit patterns are consecutive values, so the gap is counted in float
        /// steps. The long cast keeps the subtraction from overflowing. Example: bit patterns 5
        /// apart fail, and 4 apart pass.
        /// </summary>
        private static bool PublishedMaximum(ZDO native, float published,
            float maximum)
        {
            bool checkpoint =
                QuestBalrogDirector.RiftCheckpointOriginal(native);
            float multiplier = checkpoint
                ? RiftBloodmistBridge
                    .PublishedCheckpointHealthMultiplier(native) : 1f;
            float expected = published * multiplier;
            if (maximum == expected) return true;
            // A scaled checkpoint maximum may differ from the product by at most four float steps.
            return checkpoint && multiplier > 1f
                && float.IsFinite(published) && published > 0f
                && float.IsFinite(expected) && expected > 0f
                && float.IsFinite(maximum) && maximum > 0f
                && Math.Abs(
                        (long)BitConverter.SingleToInt32Bits(maximum)
                        - BitConverter.SingleToInt32Bits(expected))
                    <= 4;
        }

        /// <summary>
        /// Must run before Publish, because Publish sets RevisionKey and this throws once either
        /// key is non-zero.
        /// </summary>
        internal static void MarkFreshPartyBudget(ZDO native)
        {
            // An actor with either of these keys is already publishing a budget; fail closed.
            if (native.GetInt(RevisionKey, 0) != 0
                || native.GetInt(PartyRevisionKey, 0) != 0)
                throw new System.InvalidOperationException(
                    "Quest party budget requires a newly allocated actor.");
            native.Set(PartyRevisionKey, 1);
        }

        // Verifies the original's published maximum.
        private static bool OriginalMaximum(ZDO native, float maximum)
        {
            // A checkpoint original is checked against its stored uber-balrog maximum through
            // PublishedMaximum. The party keys are ignored for it.
            if (QuestBalrogDirector.RiftCheckpointOriginal(native))
                return PublishedMaximum(native,
                    native.GetFloat(
                        "mellarel.beyond.rift.uber-balrog.maximum", 0f),
                    maximum);
            // Each base is scaled through BeyondDifficulty.Maximum. Revision 0 uses 25,000,000.
            // Revision 1 uses 20,000,000 while the count is 0, and the plan's party figure for 1
            // to 16 participants. Example: revision 1 with a count of 17, or revision 2, fails.
            int revision = native.GetInt(PartyRevisionKey, 0);
            int participants = native.GetInt(PartyCountKey, 0);
            if (revision == 0) return maximum == BeyondDifficulty.Maximum(
                native, 25000000f);
            if (revision != 1) return false;
            if (participants == 0) return maximum == BeyondDifficulty.Maximum(
                native, 20000000f);
            return participants >= 1 && participants <= 16
                && maximum == BeyondDifficulty.Maximum(native,
                    QuestBalrogPlan.PartyMaximumHealth(participants));
        }

        /// <summary>
        /// PublishedOriginal has already shown the view is present and valid. The remaining checks
        /// require an uncommitted party budget in stage 0 with the body exactly at the 20,000,000
        /// base.
        /// </summary>
        internal static bool CanCommitParty(Character body)
        {
            if (!PublishedOriginal(body)) return false;
            var view = body.GetComponent<ZNetView>();
            var native = view.GetZDO();
            float expected = BeyondDifficulty.Maximum(native,
                20000000f);
            return ZNet.instance?.IsServer() == true && view.IsOwner()
                && native.GetInt(PartyRevisionKey, 0) == 1
                && native.GetInt(PartyCountKey, 0) == 0
                && native.GetInt("mellarel.beyond.quest.balrog.stage", -1) == 0
                && body.GetHealth() == expected
                && body.GetMaxHealth() == expected;
        }

        /// <summary>
        /// The guard needs the body and ZDO health already at the party maximum while MaximumKey
        /// still holds the 20,000,000 base. The caller must therefore set health before calling,
        /// and this rewrite moves the proof to match. Baseline must lie in (0, 10000]. Any drift
        /// throws and writes nothing.
        /// </summary>
        internal static void PublishPartyCommit(Character body,
            ZDO native, int participants, float factor, float baseline)
        {
            float maximum = BeyondDifficulty.Maximum(native,
                QuestBalrogPlan.PartyMaximumHealth(participants));
            var view = body.GetComponent<ZNetView>();
            var director = body
                .GetComponent<QuestBalrogControl>()?.Director;
            if (ZNet.instance?.IsServer() != true || view == null
                || !view.IsValid() || !view.IsOwner()
                || view.GetZDO() != native
                || director?.MatchesActor(native) != true
                || body.IsDead()
                || native.GetInt(PartyRevisionKey, 0) != 1
                || native.GetInt(PartyCountKey, 0) != 0
                || native.GetInt(RevisionKey, 0) != Revision
                || native.GetLong(UserKey, 0L) != native.m_uid.UserID
                || native.GetLong(SerialKey, 0L)
                    != (long)(ulong)native.m_uid.ID
                || native.GetFloat(MaximumKey, 0f) != BeyondDifficulty
                    .Maximum(native, 20000000f)
                || !native.GetBool("mellarel.beyond.birthHealthHandled",
                    false)
                || native.GetBool("mellarel.beyond.freshHealthPending",
                    false)
                || native.GetBool("mellarel.beyond.rift.death", false)
                || native.GetBool(
                    "mellarel.beyond.quest.balrog.native-death", false)
                || native.GetInt("mellarel.beyond.quest.balrog.stage",
                    -1) != 0
                || body.GetLevel() != 1
                || native.GetInt(ZDOVars.s_level, 1)
                    != 1
                || !Exact(native, native.GetString(LayoutKey, ""))
                || body.GetHealth() != maximum
                || body.GetMaxHealth() != maximum
                || native.GetFloat(ZDOVars.s_maxHealth, 0f) != maximum
                || native.GetFloat(ZDOVars.s_health, maximum) != maximum
                || !float.IsFinite(factor) || factor <= 0f
                || native.GetFloat("PT_EnemyHealthFactor", 0f) != factor
                || !float.IsFinite(baseline) || baseline <= 0f
                || baseline > 10000f)
                throw new InvalidOperationException(
                    "Quest party health publication changed before " +
                    "commit.");
            // Once PartyCountKey is non-zero, OriginalMaximum expects the party maximum, and
            // CanCommitParty and this method both refuse a second commit.
            native.Set("mellarel.beyond.rift.xp-floor15", baseline);
            native.Set(MaximumKey, maximum);
            native.Set(PartyCountKey, participants);
        }

        internal static void Publish(Character body, ZDO native,
            string layout, float maximum, float factor)
        {
            var view = body.GetComponent<ZNetView>();
            var director = body
                .GetComponent<QuestBalrogControl>()?.Director;
            // The guard throws unless this is a fresh, full-health, level-1 write. That means the
            // server owns the view, nothing has been published yet, the birth write is handled and
            // not pending, and the body and ZDO maxima and health all equal `maximum` within
            // SupportedMaximum. Stage must be 3 for mirrors and 0 otherwise.
            if (ZNet.instance?.IsServer() != true || view == null
                || !view.IsValid() || !view.IsOwner()
                || body.IsPlayer() || body.IsDead()
                || view.GetZDO() != native
                || director?.MatchesCombatActor(native) != true
                || native.GetInt(RevisionKey, 0)
                    != 0
                || !native.GetBool("mellarel.beyond.birthHealthHandled",
                    false)
                || native.GetBool("mellarel.beyond.freshHealthPending",
                    false)
                || !Exact(native, layout)
                || !float.IsFinite(maximum) || maximum <= 0f
                || maximum > SupportedMaximum(native)
                || body.GetMaxHealth() != maximum
                || body.GetHealth() != maximum
                || native.GetFloat(ZDOVars.s_maxHealth, 0f) != maximum
                || native.GetFloat(ZDOVars.s_health, maximum)
                    != maximum
                || !float.IsFinite(factor) || factor <= 0f
                || native.GetFloat("PT_EnemyHealthFactor", 0f) != factor
                || body.GetLevel() != 1
                || native.GetInt(ZDOVars.s_level, 1)
                    != body.GetLevel()
                || native.GetInt("mellarel.beyond.quest.balrog.stage",
                    -1) != (QuestBalrogControl.IsMirror(native)
                        ? 3
                        : 0))
                throw new InvalidOperationException(
                    "Quest Balrog loaded-health proof requires its " +
                    "verified completed fresh native write.");
            // The revision marker is written after the values it vouches for.
            native.Set(LayoutKey, layout);
            native.Set(LevelKey, body.GetLevel());
            native.Set(MaximumKey, maximum);
            // Storing the uid binds the proof to this ZDO. A ZDO with another uid that carries the
            // same keys fails every reader's uid check.
            native.Set(UserKey, native.m_uid.UserID);
            native.Set(SerialKey, (long)native.m_uid.ID);
            native.Set(RevisionKey, Revision);
        }

        /// <summary>
        /// Runs the shared run, slot and rules checks first. Checkpoint layouts are then accepted
        /// outright. Any other layout must rebuild to a plan whose content hash matches both hash
        /// keys, on a mirror or on the non-image actor 0 of the Balrog prefab.
        /// </summary>
        private static bool Exact(ZDO native, string layout)
        {
            if (native == null || !native.IsValid()
                || !ValidLayout(layout)
                || !RiftCreatures.Owned(native)
                || !Guid.TryParseExact(native.GetString(
                        "mellarel.beyond.rift.run", ""),
                    "N", out _)
                || native.GetString(
                        "mellarel.beyond.rift.run", "")
                    != native.GetString("mellarel.beyond.run", "")
                || native.GetInt("mellarel.beyond.rift.slot", -1)
                    < 0
                || native.GetInt("mellarel.beyond.rift.slot", -1)
                    >= 4
                || native.GetString(
                        "mellarel.beyond.quest.balrog.rules", "")
                    != "last-ember-balrog-3-player-images")
                return false;
            if (QuestBalrogDirector.RiftCheckpointLayout(native,
                    layout)) return true;

            var plan = _plan;
            if (plan == null || plan.LayoutHash != layout)
                _plan = plan = new QuestBalrogPlan(layout);
            return native.GetString(
                       "mellarel.beyond.rift.hash", "")
                == plan.ContentHash
                && native.GetString(
                       "mellarel.beyond.quest.balrog", "")
                == plan.ContentHash
                && (QuestBalrogControl
                        .IsMirror(native)
                    || (native.GetPrefab()
                            == "Beyond_Balrog".GetStableHashCode()
                        && native.GetInt(
                               "mellarel.beyond.rift.actor", -1)
                            == 0
                        && !native.GetBool(
                            "mellarel.beyond.quest.balrog.image",
                            false)));
        }

        /// <summary>
        /// Exactly 64 lowercase hexadecimal characters. Example: any uppercase A to F character
        /// rejects the layout.
        /// </summary>
        private static bool ValidLayout(string value)
        {
            if (value.Length != 64) return false;
            foreach (char c in value)
                if ((c < '0' || c > '9') && (c < 'a' || c > 'f'))
                    return false;
            return true;
        }

        /// <summary>
        /// The ceiling is the scaled 100,000,000 base unless the actor uses the extended native
        /// health rules.
        /// </summary>
        private static float SupportedMaximum(ZDO native)
        {
            if (!RiftBalrogNativeHealth.Extended(native))
                return BeyondDifficulty.Maximum(
                    native, 100000000f);
            return RiftBalrogHealthRules.MaximumActual;
        }

        /// <summary>
        /// Accepts mirrors as well as originals, because Exact does. A missing health value
        /// defaults to the stored maximum, and a missing maximum reads as 0 and fails.
        /// </summary>
        private static bool Proven(Character body, ZNetView view,
            ZDO native)
        {
            float maximum = native.GetFloat(ZDOVars.s_maxHealth, 0f);
            float health = native.GetFloat(ZDOVars.s_health, maximum);
            float factor = native.GetFloat("PT_EnemyHealthFactor", 0f);
            return !body.IsPlayer() && view.IsValid() && view.IsOwner()
                && view.GetZDO() == native
                && native.GetInt(RevisionKey, 0) == Revision
                && native.GetLong(UserKey, 0L)
                    == native.m_uid.UserID
                && native.GetLong(SerialKey, 0L)
                    == (long)(ulong)native.m_uid.ID
                && native.GetBool("mellarel.beyond.birthHealthHandled",
                    false)
                && !native.GetBool("mellarel.beyond.freshHealthPending",
                    false)
                && !native.GetBool("mellarel.beyond.rift.death", false)
                && !native.GetBool(
                    "mellarel.beyond.quest.balrog.native-death", false)
                && native.GetInt(LevelKey, 0)
                    == native.GetInt(ZDOVars.s_level, 1)
                && native.GetInt(LevelKey, 0) == 1
                && float.IsFinite(maximum) && maximum > 0f
                && maximum <= SupportedMaximum(native)
                && PublishedMaximum(native,
                    native.GetFloat(MaximumKey, 0f), maximum)
                && float.IsFinite(health) && health > 0f
                && health <= maximum && float.IsFinite(factor)
                && factor > 0f
                && Exact(native, native.GetString(LayoutKey, ""));
        }

        /// <summary>
        /// Stricter than Proven, and limited to originals. It also requires stage 0 to 2 and
        /// OriginalMaximum's budget, and the live body health must equal the stored value exactly.
        /// </summary>
        internal static bool PublishedOriginal(Character body)
        {
            if (body == null || body.IsPlayer()
                || body.GetComponent<QuestBalrogControl>() == null)
                return false;
            var view = body.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return false;
            var native = view.GetZDO();
            // The NaN default makes a missing maximum fail the finiteness and equality checks
            // below.
            float maximum = native.GetFloat(ZDOVars.s_maxHealth, float.NaN);
            float health = native.GetFloat(ZDOVars.s_health, maximum);
            float factor = native.GetFloat("PT_EnemyHealthFactor", 0f);
            float loaded = body.GetHealth();
            int stage = native.GetInt("mellarel.beyond.quest.balrog.stage", -1);
            if (native.GetInt(RevisionKey, 0) == Revision
                && native.GetLong(UserKey, 0L)
                    == native.m_uid.UserID
                && native.GetLong(SerialKey, 0L)
                    == (long)(ulong)native.m_uid.ID
                && (native.GetInt("mellarel.beyond.rift.actor", -1)
                        == 0
                    || QuestBalrogDirector
                        .RiftCheckpointOriginal(native))
                && (native.GetPrefab()
                    == "Beyond_Balrog".GetStableHashCode())
                && !native.GetBool("mellarel.beyond.quest.balrog.image",
                    false)
                && native.GetBool("mellarel.beyond.birthHealthHandled",
                    false)
                && !native.GetBool("mellarel.beyond.freshHealthPending",
                    false)
                && !native.GetBool("mellarel.beyond.rift.death", false)
                && !native.GetBool(
                    "mellarel.beyond.quest.balrog.native-death", false)
                && stage >= 0 && stage <= 2
                && native.GetInt(LevelKey, 0) == 1
                && native.GetInt(ZDOVars.s_level, 1) == 1
                && body.GetLevel() == 1
                && PublishedMaximum(native,
                    native.GetFloat(MaximumKey, 0f), maximum)
                && OriginalMaximum(native, maximum)
                && float.IsFinite(health) && health > 0f
                && health <= maximum
                && float.IsFinite(loaded) && loaded == health
                && body.GetMaxHealth() == maximum
                && float.IsFinite(factor) && factor > 0f)
            {
                return Exact(native, native.GetString(LayoutKey, ""));
            }
            return false;
        }

        /// <summary>
        /// Holds the parked pair from before a nested Awake so the finalizer can put it back.
        /// </summary>
        private readonly struct Scope
        {
            internal readonly Character Body;
            internal readonly ZDO Native;
            internal Scope(Character body, ZDO native)
            {
                Body = body;
                Native = native;
            }
        }

        [HarmonyPatch(typeof(Character), "Awake")]
        private static class LoadedAwake
        {
            private static void Prefix(Character __instance,
                bool __runOriginal,
                out Scope __state)
            {
                // The previous pair is saved and cleared first, so a body whose proof fails, or an
                // Awake another prefix skipped, never inherits an outer body's entry.
                __state = new Scope(_loadedBody, _loadedNative);
                _loadedBody = null;
                _loadedNative = null;
                if (!__runOriginal) return;
                var view = __instance.GetComponent<ZNetView>();
                if (view == null || !view.IsValid()) return;
                var native = view.GetZDO();
                if (native == null
                    || !Proven(__instance, view, native)) return;
                _loadedBody = __instance;
                _loadedNative = native;
            }

            /// <summary>
            /// Restores the saved pair whether Awake succeeded or threw. Returning __exception
            /// unchanged lets any error still propagate.
            /// </summary>
            private static Exception Finalizer(Exception __exception,
                Scope __state)
            {
                _loadedBody = __state.Body;
                _loadedNative = __state.Native;
                return __exception;
            }
        }

        [HarmonyPatch(typeof(Character), "SetupMaxHealth")]
        private static class PreserveLoadedMaximum
        {
            private static bool Prefix(Character __instance)
            {
                // The original runs unless this exact body was parked. It is skipped only when the
                // proof still holds and the body's level equals the proved level, which is 1.
                if (_loadedBody != __instance
                    || _loadedNative == null) return true;
                var view =
                    __instance.GetComponent<ZNetView>();
                return view == null
                    || !Proven(__instance, view, _loadedNative)
                    || __instance.GetLevel()
                        != _loadedNative.GetInt(LevelKey, 0);
            }
        }
    }
}
