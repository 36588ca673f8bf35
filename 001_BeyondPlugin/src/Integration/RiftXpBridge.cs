/*
 * Rescales creature kill XP for Rift actors by patching the XpSources award, ally-kill and KillXp
 * methods with Harmony. The award and ally prefixes capture the dying body's difficulty values
 * from its ZDO into a Scope held in the thread-static _source. The KillXp postfix uses that scope
 * to replace the native result while it is set, and the finalizers then restore whichever scope
 * was active before, so nested or failing calls do not leak it. Initialize must succeed before any
 * rescaling happens; if it fails, nothing stays patched and RequireReady throws the stored reason.
 */
using System;
using System.Reflection;
using Beyond.Core;
using Beyond.Plugin.World;
using BepInEx.Logging;
using HarmonyLib;

namespace Beyond.Plugin.Integration
{
    internal static class RiftXpBridge
    {
        /// <summary>
        /// ZDO float keys holding each actor's frozen difficulty data. The pack and neutral-HP
        /// values are mandatory for actors on the budget rule.
        /// </summary>
        internal const string Floor15BaselineKey = "mellarel.beyond.rift.xp-floor15";
        internal const string PackMultiplierKey = "mellarel.beyond.rift.xp-pack";
        internal const string NeutralHealthKey = "mellarel.beyond.rift.xp-neutral-hp";
        private static Harmony _patches;
        private static ManualLogSource _log;
        private static bool _warned;
        /// <summary>
        /// Per-thread, so awards handled on different threads never see each other's scope.
        /// </summary>
        [ThreadStatic] private static Scope _source;

        internal static bool Ready { get { return _patches != null; } }
        internal static string UnavailableReason { get; private set; } =
            "Rift difficulty XP has not initialized.";
        internal static void RequireReady() { if (!Ready) throw new InvalidOperationException(UnavailableReason); }

        internal static void Initialize(ManualLogSource log)
        {
            // Dispose runs first, so initializing again never stacks a second set of patches.
            Dispose(); _log = log;
            try
            {
                var api = Pov6Compatibility.Require("Rift difficulty XP", "progress", "events");
                Type sources = api.GetType("PassiveTree.XpSources", true);
                MethodInfo award = Pov6Compatibility.XpAward(sources);
                // Times rejects methods that are not static, lack a single Character parameter, or
                // return a different type.
                MethodInfo ally = Times(sources, "AllyKill", typeof(void));
                MethodInfo kill = Times(sources, "KillXp", typeof(float));
                _patches = new Harmony("mellarel.beyond.rift-tier-xp");
                _patches.Patch(award, H(nameof(AwardPrefix)), null, null, H(nameof(SourceFinalizer)));
                _patches.Patch(ally, H(nameof(AllyPrefix)), null, null, H(nameof(SourceFinalizer)));
                _patches.Patch(kill, null, H(nameof(KillPostfix)));
                UnavailableReason = "";
                log.LogInfo("Fresh rule7 Rift XP normalizes formation budgets and grows" +
                            "10%per tier; additional HP difficulty weights0.2. " +
                            "Legacy awards, Bloodmist x1.5 and native sharing caps remain.");
            }
            catch (Exception ex)
            {
                // Any failure, including one after some patches were applied, removes them all and
                // leaves Ready false.
                _patches?.UnpatchSelf(); _patches = null;
                UnavailableReason = "Rift difficulty XP unavailable: " +
                                    ex.GetBaseException().Message;
                log.LogWarning(UnavailableReason);
            }
        }

        private static bool AwardPrefix(Character __0, bool __1, out Scope __state)
        {
            // Quest mirrors and premature awards skip the native award entirely. The outer scope
            // is still saved and _source cleared, so the finalizer restores it and KillXp cannot
            // use a stale scope.
            if (SkipQuestAward(__0)) { __state = _source; _source = null; return false; }
            SourcePrefix(__0, out __state); return true;
        }

        private static bool AllyPrefix(Character __0, out Scope __state)
        {
            if (SkipQuestAward(__0)) { __state = _source; _source = null; return false; }
            SourcePrefix(__0, out __state); return true;
        }

        private static bool SkipQuestAward(Character body)
        {
            if (body == null) return false;
            var view = body.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return false;
            return QuestBalrogControl.IsMirror(view.GetZDO()) ||
                   QuestBalrogControl.PrematureAward(view.GetZDO(), body.GetHealth());
        }

        private static void SourcePrefix(Character __0, out Scope __state)
        {
            bool bloodmist = false;
            float multiplier = 0f;
            // The outer scope is saved and _source cleared first, so every early return leaves the
            // native award unscaled.
            __state = _source; _source = null;
            try
            {
                if (!Ready || __0 == null || __0.IsPlayer()) return;
                var view = __0.GetComponent<ZNetView>();
                if (view == null || !view.IsValid() ||
                    !(BeyondPlugin.Instance?.RiftWalk?.TryActorXpContext(
                        view.GetZDO(), out bloodmist) ?? false)) return;
                ZDO zdo = view.GetZDO();
                float baseline = zdo.GetFloat(Floor15BaselineKey, 0f);
                float health = zdo.GetFloat("mellarel.beyond.healthScale", 0f);
                // Upper bounds for the stored scales are 10000 unless the Balrog's native health
                // is extended; the Bloodmist bridge then sets the health ceiling.
                float floorMaximum = RiftBalrogNativeHealth.Extended(zdo)
                    ? RiftBalrogHealthRules.TechnicalMaximumScale : 10000f;
                float maximum = RiftBloodmistBridge.ScaleMaximum(zdo, true, floorMaximum);
                // The check is written as a negated conjunction so NaN, zero and negative values
                // also fail, since every comparison with NaN is false.
                if (!(baseline > 0f && baseline <= floorMaximum && !float.IsInfinity(baseline) &&
                      health > 0f && health <= maximum && !float.IsInfinity(health))) return;
                // Tier 0 selects the plain TryScale path in KillPostfix; only actors passing the
                // pack-rule test below get a budget tier.
                float pack = 1f, neutral = 1f; int tier = 0;
                int rule = BalanceCombat.Current(zdo) ? 1 : 0;
                if (!RiftCarrierWing.OwnedChild(zdo) &&
                    RiftLootBridge.TryProfile(zdo, out RiftLootBridge.Profile profile) &&
                    RiftPackXpRules.Applies(profile.Tier, profile.Plan.Request.CombatRule))
                {
                    // A budget-rule actor missing its frozen factors throws. The throw comes
                    // before _source is assigned, so the catch logs and the native XP stands.
                    float formation = zdo.GetFloat(PackMultiplierKey, 0f);
                    if (!(formation > 0f && float.IsFinite(formation)))
                        throw new InvalidOperationException(
                            "The fresh Rift actor lost its frozen formation XP factor.");
                    pack = formation;
                    neutral = zdo.GetFloat(NeutralHealthKey, 0f);
                    if (!(neutral > 0f && float.IsFinite(neutral)))
                        throw new InvalidOperationException(
                            "The fresh Rift actor lost its frozen neutral HP curve.");
                    tier = profile.Tier;
                }
                _source = new Scope { Body = __0, HealthDifficulty = health,
                    Floor15Difficulty = baseline, Bloodmist = bloodmist, BalanceRule = rule,
                    PackMultiplier = pack, NeutralHealth = neutral,
                    BudgetTier = tier };
                // The tablet multiplier is optional and stays at 1 when unavailable.
                if (BeyondPlugin.Instance?.RiftWalk?.TryTabletExperienceMultiplier(
                    zdo, out multiplier) ?? false)
                    _source.TabletMultiplier = multiplier;
            }
            catch (Exception ex)
            {
                // Warns at most once per Initialize; Dispose resets the flag.
                if (!_warned) { _warned = true;
                    _log?.LogWarning("Rift XP proof unavailable; native award retained: " + ex.Message); }
            }
        }

        private static void KillPostfix(Character __0, ref float __result)
        {
            var view = __0 == null ? null : __0.GetComponent<ZNetView>();
            if (view != null && view.IsValid())
            {
                // Mirror and shared-XP-original bodies yield zero kill XP whether or not a scope
                // exists.
                if (QuestBalrogControl.IsMirror(view.GetZDO()) ||
                    QuestBalrogControl.SharedXpOriginal(view.GetZDO()))
                {
                    __result = 0f;
                    return;
                }
            }
            Scope s = _source;
            // The scope must belong to this very body, so XP computed for any other character
            // keeps its native value.
            if (s == null || s.Body != __0) return;
            // If scaling reports failure, the native value stays. Otherwise the budget is
            // multiplied by the tablet factor, so budget 40 with tablet 1.5 gives 60, and is
            // applied only if finite and non-negative.
            if (!(s.BudgetTier > 0
                ? RiftXpScaling.TryScaleBudget(__result, s.PackMultiplier,
                    s.HealthDifficulty, s.Floor15Difficulty, s.NeutralHealth,
                    s.BudgetTier, s.Bloodmist, out float budget)
                : RiftXpScaling.TryScale(__result, s.HealthDifficulty,
                    s.Floor15Difficulty, s.Bloodmist, out budget, s.BalanceRule))) return;
            float scaled = budget * s.TabletMultiplier;
            if (float.IsFinite(scaled) && scaled >= 0f) __result = scaled;
        }

        private static Exception SourceFinalizer(Scope __state, Exception __exception)
        {
            // Returning __exception unchanged lets any exception from the original continue after
            // _source is restored.
            _source = __state; return __exception;
        }

        internal static void Dispose()
        {
            _patches?.UnpatchSelf(); _patches = null; _source = null;
            _log = null; _warned = false;
            UnavailableReason = "Rift difficulty XP has not initialized.";
        }

        private static MethodInfo Times(Type source, string name, Type result)
        {
            MethodInfo m = HarmonyLib.AccessTools.DeclaredMethod(source, name, new[] { typeof(Character) });
            if (m == null || !m.IsStatic || m.ReturnType != result)
                throw new MissingMethodException("Unsupported XpSources." + name + "(Character).");
            return m;
        }

        private static HarmonyMethod H(string name)
        {
            // Harmony binds the patch parameters __0, __state, __result and __exception by their
            // special names.
            return new HarmonyMethod(typeof(RiftXpBridge), name);
        }

        /// <summary>
        /// Multipliers default to 1, so a scope without pack, neutral-health or tablet data leaves
        /// those factors neutral.
        /// </summary>
        private sealed class Scope { internal Character Body; internal float HealthDifficulty;
            internal float Floor15Difficulty; internal bool Bloodmist; internal int BalanceRule;
            internal int BudgetTier; internal float TabletMultiplier = 1f; internal float PackMultiplier = 1f;
            internal float NeutralHealth = 1f; }
    }
}
