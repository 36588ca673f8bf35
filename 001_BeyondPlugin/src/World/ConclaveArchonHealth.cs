/*
 * Decides whether a Conclave Archon uses shield layout 1 or 2 and seeds its shield from its
 * health. A Harmony prefix on Character.Awake picks the layout from stored ZDO data before the
 * original runs, and a postfix writes that choice to the ZDO for the owner. While the prefix's
 * flag is up, the SetupMaxHealth patch skips the original. Complete reports whether shield setup
 * is finished.
 */
using System.Reflection;
using Beyond.Core;
using Beyond.Plugin.Integration;
using HarmonyLib;
using PassiveTree;

namespace Beyond.Plugin.World;

internal static class ConclaveArchonHealth
{
    internal const string LayoutKey = "mellarel.beyond.conclave.shieldLayout";
    /// <summary>
    /// Complete only checks this getter's result for null, so it waits while no difficulty profile
    /// is current.
    /// </summary>
    private static readonly MethodInfo Profile = AccessTools.PropertyGetter(typeof(EnemyDifficulty), "Current");

    /// <summary>
    /// Returns false while setup must wait or the layout is not 1 or 2. Returns true once the
    /// shieldInitialized flag is set.
    /// </summary>
    internal static bool Complete(Character body, ZDO zdo)
    {
        int layout = zdo.GetInt(LayoutKey);
        if (layout != 1 && layout != 2) return false;
        if (zdo.GetBool("mellarel.beyond.conclave.shieldInitialized")) return true;
        // Rift-owned layout 2 spawns wait until FreshSpawnHealth stops settling, so the shield is
        // not based on an interim health value.
        if (layout == 2 && RiftCreatures.Owned(zdo) && FreshSpawnHealth.IsSettling(zdo)) return false;
        // Layout 1 stores no shield values. Only the flag is set.
        if (layout == 1)
        {
            zdo.Set("mellarel.beyond.conclave.shieldInitialized", true);
            return true;
        }
        float max = body.GetMaxHealth();
        if (float.IsNaN(max) || float.IsInfinity(max) || max <= 0f ||
            max > BeyondDifficulty.Maximum(zdo, 1e8f) || Profile.Invoke(null, null) == null)
            return false;
        // Max health is read and checked again after Ensure, so the shield is based on the value
        // Ensure leaves.
        EnemyDifficulty.Ensure(body);
        max = body.GetMaxHealth();
        if (float.IsNaN(max) || float.IsInfinity(max) || max <= 0f || max > BeyondDifficulty.Maximum(zdo, 1e8f))
            return false;
        // A stored shield or a recorded break means setup already happened. Writing again would
        // refill the shield.
        if (zdo.GetFloat("mellarel.beyond.conclave.shield", out _) || zdo.GetLong("mellarel.beyond.conclave.shieldBreak") != 0)
        {
            zdo.Set("mellarel.beyond.conclave.shieldInitialized", true);
            return true;
        }
        float shield = ConclaveShieldRules.InitialShield(layout, max);
        zdo.Set("mellarel.beyond.conclave.shieldMax", shield);
        zdo.Set("mellarel.beyond.conclave.shield", shield);
        zdo.Set("mellarel.beyond.conclave.shieldInitialized", true);
        return true;
    }

    [HarmonyPatch(typeof(Character), "Awake")]
    private static class LayoutBeforeHealth
    {
        private static void Prefix(Character __instance)
        {
            var agent = __instance.GetComponent<ConclaveAgent>();
            if (agent == null || agent.Kind != ConclaveKind.Archon) return;
            var zdo = __instance.GetComponent<ZNetView>().GetZDO();
            // Before the view has its ZDO, the pending init ZDO is used only when its prefab hash
            // matches the Archon prefab.
            if (zdo == null && ZNetView.m_useInitZDO && ZNetView.m_initZDO != null &&
                ZNetView.m_initZDO.GetPrefab() == ConclaveRoster.For(ConclaveKind.Archon).Prefab.GetStableHashCode())
                zdo = ZNetView.m_initZDO;
            // Saved health marks a loaded Archon. That value also drives the flag that skips
            // SetupMaxHealth.
            bool max = zdo != null && (zdo.GetFloat(ZDOVars.s_maxHealth, out _) || zdo.GetFloat(ZDOVars.s_health, out _));
            bool initialized = zdo != null &&
                (zdo.GetBool("mellarel.beyond.conclave.initialized") ||
                 zdo.GetBool("mellarel.beyond.conclave.shieldInitialized") ||
                 zdo.GetFloat("mellarel.beyond.conclave.shield", out _) ||
                 zdo.GetLong("mellarel.beyond.conclave.shieldBreak") != 0);
            agent.ShieldLayout = ConclaveShieldRules.Layout(
                zdo?.GetInt(LayoutKey) ?? 0, ZNetView.m_useInitZDO, max, initialized);
            agent.PreserveInitialMax = max;
            // This is set in the prefix, so the original Awake already sees the legacy base
            // health.
            if (agent.ShieldLayout != 2)
                __instance.m_health = ConclavePrefabs.ArchonLegacyHealth;
        }

        private static void Postfix(Character __instance)
        {
            var agent = __instance.GetComponent<ConclaveAgent>();
            if (agent == null || agent.Kind != ConclaveKind.Archon) return;
            // The flag lasts only through Awake, so later SetupMaxHealth calls run normally.
            agent.PreserveInitialMax = false;
            var view = __instance.GetComponent<ZNetView>();
            // Only the owner writes, and only when no layout is stored, so an existing choice is
            // never overwritten.
            if (view.IsValid() && view.IsOwner() && view.GetZDO().GetInt(LayoutKey) == 0)
                view.GetZDO().Set(LayoutKey, agent.ShieldLayout);
        }
    }

    [HarmonyPatch(typeof(Character), "SetupMaxHealth")]
    private static class PreserveLoadedMaximum
    {
        private static bool Prefix(Character __instance)
        {
            var agent = __instance.GetComponent<ConclaveAgent>();
            // Returning false skips the original SetupMaxHealth. That happens only for an Archon
            // whose flag is set.
            return agent == null || agent.Kind != ConclaveKind.Archon || !agent.PreserveInitialMax;
        }
    }
}
