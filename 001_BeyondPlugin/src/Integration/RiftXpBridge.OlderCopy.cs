/*
 * Patches three reflected XP methods so that kills of Rift actors award XP scaled by difficulty
 * data stored on the actor. Prefixes on the award and ally-kill methods build a Scope for the
 * killed character in a thread-static slot and keep the previous scope in Harmony state.
 * KillPostfix rescales the kill XP result only while a scope for the same character is active. The
 * shared finalizer restores the saved scope even when the patched method throws. Initialize must
 * succeed first; if it fails it removes its patches and sets UnavailableReason, which RequireReady
 * throws.
 */
using System;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using PassiveTree;

namespace Beyond.Plugin.Integration
{
    /// <summary>Rift kill XP: scales by the actor's HP difficulty, Bloodmist and tablet multiplier.</summary>
    internal static class RiftXpBridge
    {
        private static Harmony _patches;
        private static ManualLogSource _log;
        /// <summary>
        /// Limits the SourcePrefix warning to one per Initialize or Dispose cycle.
        /// </summary>
        private static bool _warned;

        /// <summary>
        /// Each thread has its own slot, so an award on one thread never sees another thread's
        /// scope.
        /// </summary>
        [ThreadStatic] private static Scope _source;

        internal const string Floor15BaselineKey = "mellarel.beyond.rift.xp-floor15";

        internal static bool Ready => _patches != null;
        internal static void RequireReady()
        {
            if (!Ready) throw new InvalidOperationException(UnavailableReason);
        }

        internal static void Initialize(ManualLogSource log)
        {
            HarmonyMethod Method(string name) => new HarmonyMethod(typeof(RiftXpBridge), name, null);
            // Disposing first keeps a repeated Initialize from stacking duplicate patches.
            Dispose();
            _log = log;
            try
            {
                Type src = Pov6Compatibility.Require("Rift difficulty XP", new[] { "progress", "events" }).GetType("PassiveTree.XpSources", true)!;
                MethodInfo award = Pov6Compatibility.XpAward(src);
                MethodInfo ally = Api(src, "AllyKill", typeof(void));
                MethodInfo kill = Api(src, "KillXp", typeof(float));
                _patches = new Harmony("mellarel.beyond.rift-tier-xp");
                var source = Method(nameof(SourceFinalizer));
                // Award and ally kill share one finalizer; KillXp only reads the scope those
                // prefixes set, so its result is scaled only inside one of those calls for that
                // body.
                _patches.Patch(original: award, prefix: Method(nameof(AwardPrefix)), finalizer: source);
                _patches.Patch(original: ally, prefix: Method(nameof(AllyPrefix)), finalizer: source);
                _patches.Patch(original: kill, postfix: Method(nameof(KillPostfix)));
                UnavailableReason = "";
                log.LogInfo("Fresh Rift kill XP weights excess HP difficulty above frozen Floor15/Tier1 by0.2; legacy actors keep their old ratio. Bloodmist x1.5 and native sharing caps remain.");
            }
            catch (Exception ex)
            {
                // Removes any patches already applied before the failure.
                _patches?.UnpatchSelf();
                _patches = null;
                UnavailableReason = "Rift difficulty XP unavailable: " + ex.GetBaseException().Message;
                log.LogWarning(UnavailableReason);
            }
        }

        private static bool AwardPrefix(Character __0, bool __1, out Scope __state)
        {
            // Returning false skips the native award. The outer scope is saved and the slot
            // cleared, and the finalizer still runs and restores it.
            if (SkipQuestAward(__0)) { __state = _source; _source = null; return false; }
            SourcePrefix(__0, out __state);
            return true;
        }
        private static bool AllyPrefix(Character __0, out Scope __state)
        {
            if (SkipQuestAward(__0)) { __state = _source; _source = null; return false; }
            SourcePrefix(__0, out __state);
            return true;
        }

        private static bool SkipQuestAward(Character body)
        {
            // A null body or one without a valid net view is never skipped.
            if (body == null) return false;
            var nv = body.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) return false;
            var zdo = nv.GetZDO();
            return Beyond.Plugin.World.QuestBalrogControl.IsMirror(zdo)
                || Beyond.Plugin.World.QuestBalrogControl.PrematureAward(zdo, body.GetHealth());
        }

        private static void SourcePrefix(Character __0, out Scope __state)
        {
            bool bloodmist = false;
            float tablet = 0f;
            // Always saves and clears the outer scope first, so a stale scope cannot scale this
            // award, and every early return leaves the slot empty.
            __state = _source; _source = null;
            try
            {
                if (!Ready || __0 == null || __0.IsPlayer()) return;
                var nv = __0.GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid() || BeyondPlugin.Instance?.RiftWalk?.TryActorXpContext(nv.GetZDO(), out bloodmist) != true) return;
                var z = nv.GetZDO();
                // Missing values read as 0 and then fail the greater-than-zero tests below.
                float floor15 = z.GetFloat(Floor15BaselineKey, 0f);
                float hp = z.GetFloat("mellarel.beyond.healthScale", 0f);
                // Extended Balrog health allows the technical maximum scale; other actors are
                // capped at 10000.
                float technicalCap = RiftBalrogNativeHealth.Extended(z) ? Beyond.Core.RiftBalrogHealthRules.TechnicalMaximumScale : 10000f;
                float maximum = RiftBloodmistBridge.ScaleMaximum(z, true, technicalCap);
                // !(x > 0f) also rejects NaN. For example, hp 0 or a NaN baseline leaves no scope,
                // so the native XP stands.
                if (!(floor15 > 0f) || floor15 > technicalCap || float.IsInfinity(floor15) || !(hp > 0f) || hp > maximum || float.IsInfinity(hp))
                    return;
                _source = new Scope { Body = __0, HealthDifficulty = hp, Floor15Difficulty = floor15,
                    Bloodmist = bloodmist, BalanceRule = BalanceCombat.Current(z) ? 1 : 0 };
                if (BeyondPlugin.Instance?.RiftWalk?.TryTabletExperienceMultiplier(z, out tablet) == true)
                    _source.TabletMultiplier = tablet;
            }
            catch (Exception ex)
            {
                // Errors are swallowed so the native award still runs.
                if (!_warned) { _warned = true; _log?.LogWarning("Rift XP proof unavailable; native award retained: " + ex.Message); }
            }
        }

        private static void KillPostfix(Character __0, ref float __result)
        {
            var nv = __0 == null ? null : __0.GetComponent<ZNetView>();
            // Quest mirror actors and shared-XP originals always give zero kill XP, with or
            // without a scope.
            if (nv != null && nv.IsValid() && (Beyond.Plugin.World.QuestBalrogControl.IsMirror(nv.GetZDO())
                || Beyond.Plugin.World.QuestBalrogControl.SharedXpOriginal(nv.GetZDO())))
            { __result = 0f; return; }
            Scope source = _source;
            // ReferenceEquals ties the scope to this exact character; if TryScale fails, the
            // native result is kept.
            if (source != null && ReferenceEquals(source.Body, __0)
                && Beyond.Core.RiftXpScaling.TryScale(__result, source.HealthDifficulty, source.Floor15Difficulty, source.Bloodmist, out float scaled, source.BalanceRule))
            {
                float multiplied = scaled * source.TabletMultiplier;
                // For a scaled 50 and tablet 1.5 the result is 75; a non-finite or negative
                // product leaves the native result unscaled.
                if (float.IsFinite(multiplied) && multiplied >= 0f) __result = multiplied;
            }
        }

        private static Exception SourceFinalizer(Scope __state, Exception __exception)
        {
            _source = __state;
            // Returning the received exception lets Harmony rethrow it unchanged; null means the
            // call completed normally.
            return __exception;
        }

        internal static void Dispose()
        {
            _patches?.UnpatchSelf(); _patches = null; _source = null; _log = null; _warned = false;
            UnavailableReason = "Rift difficulty XP has not initialized.";
        }
        internal static string UnavailableReason { get; private set; } = "Rift difficulty XP has not initialized.";

        private sealed class Scope
        {
            internal Character Body;
            internal float HealthDifficulty;
            internal float Floor15Difficulty;
            internal bool Bloodmist;
            internal int BalanceRule;
            internal float TabletMultiplier = 1f;
        }

        private static MethodInfo Api(Type source, string name, Type result)
        {
            // Only a method declared on the type itself, taking exactly one Character, static,
            // with the expected return type is accepted.
            var m = AccessTools.DeclaredMethod(source, name, new[] { typeof(Character) });
            if (m == null || !m.IsStatic || m.ReturnType != result)
                throw new MissingMethodException("Unsupported XpSources." + name + "(Character).");
            return m;
        }
    }
}
