/*
 * Gives the quest Balrog a fixed base armour and keeps its quest fight in order. A Harmony postfix
 * on the external armour lookup replaces the base value for the published original. A component on
 * each tagged body routes AI driving, targeting, damage and death through its director. Roles are
 * read from networked ZDO fields (rules revision, run id, slot, hash, actor index), so any peer
 * holding the object data can evaluate them. Damage and lowered health are blocked unless the
 * encounter is at stage 2 with the ward down.
 */
using BepInEx;
using BepInEx.Bootstrap;
using Beyond.Core;
using Beyond.Plugin.Integration;
using Beyond.Plugin.Runtime;
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;

namespace Beyond.Plugin.World;

internal static class QuestBalrogArmour
{
    internal const float BaseArmour = 50f;
    /// <summary>
    /// Set before any work, so a skipped or failed patch is never attempted again in this process.
    /// </summary>
    private static bool _attempted;

    internal static void Prepare()
    {
        if (_attempted) return;
        _attempted = true;
        MethodInfo? target = null; MethodInfo? handler = null;
        var harmony = new Harmony("mellarel.beyond");
        try
        {
            // `&&` binds tighter than `||`, so a missing plugin or any version other than the two
            // accepted ones returns early with no hook installed.
            if (!Chainloader.PluginInfos.TryGetValue("treextr.pathofvalheiman", out var pov) || pov.Metadata.Version.ToString() != "6.0.15" && pov.Metadata.Version.ToString() != "6.0.16")
            {
                Debug.LogWarning("Beyond quest Balrog armour: authored 50 base armour requires inspected PoV 6.0.15 or 6.0.16. This build's existing defences are retained; quest admission is unchanged.");
                return;
            }
            // A validation failure here throws into the catch before Patch runs, so no hook is
            // left behind.
            PovSpawnHealth.ValidateCaveTroll();
            // GetType is called with throwOnError true, so a missing type raises rather than
            // yielding null.
            target = Pov6Compatibility.StaticMethod(Pov6Compatibility.Require("Quest Balrog base armour", "creatures", "difficulty").GetType("PassiveTree.CreatureArmour", true), "Of", typeof(float), typeof(Character))!;
            handler = AccessTools.DeclaredMethod(typeof(QuestBalrogArmour), nameof(Base)) ?? throw new MissingMethodException("Quest Balrog armour callback is unavailable.");
            // As a postfix, Base runs after the native Of and can overwrite its returned armour.
            harmony.Patch(target, postfix: new HarmonyMethod(handler));
            Debug.Log("Beyond quest Balrog armour prepared: exact published quest original only; base50 before native global defence, physical mitigation and armour break.");
        }
        catch (Exception exception)
        {
            // Both are non-null only once resolution succeeded, i.e. the failure came from Patch
            // itself. Only then is an unpatch tried, and a cleanup failure is logged rather than
            // rethrown.
            if (target != null && handler != null) try { harmony.Unpatch(target, handler); } catch (Exception cleanup) { Debug.LogWarning("Beyond quest Balrog armour hook cleanup: " + cleanup.GetBaseException().Message); }
            Debug.LogWarning("Beyond quest Balrog armour unavailable: " + exception.GetBaseException().Message + " Existing defences retained; no runtime retry.");
        }
    }
    /// <summary>
    /// Harmony binds `c` and `__result` by parameter name. Characters other than the published
    /// original keep the native result untouched.
    /// </summary>
    private static void Base(Character c, ref float __result)
    {
        if (QuestBalrogLoadedHealth.PublishedOriginal(c)) __result = BaseArmour;
    }
}

internal sealed class QuestBalrogControl : MonoBehaviour
{
    /// <summary>
    /// May be null. NativeDied then records the death directly on the ZDO instead of through a
    /// director.
    /// </summary>
    internal QuestBalrogDirector? Director;
    private Character? _body;
    /// <summary>
    /// Awake subscribes to m_onDeath, and OnDestroy removes the same handler so a destroyed body
    /// does not keep a callback.
    /// </summary>
    private void Awake() { QuestBalrogArmour.Prepare(); _body = GetComponent<Character>(); if (_body != null) _body.m_onDeath += NativeDied; }
    private void OnDestroy() { if (_body != null) _body.m_onDeath -= NativeDied; Director = null; }
    /// <summary>
    /// Requires a Balrog prefab or the player-mirror prefab, plus a non-empty quest tag. Either
    /// condition alone is not enough.
    /// </summary>
    internal static bool Tagged(ZDO data) => (BalrogCreatures.IsPrefab(data.GetPrefab()) || data.GetPrefab() == "Beyond_QuestPlayerMirror".GetStableHashCode()) && data.GetString("mellarel.beyond.quest.balrog").Length > 0;
    private static bool CurrentPhaseActor(ZDO data) => QuestBalrogDirector.RiftCheckpointTagged(data) || PhaseActor(data, "last-ember-balrog-3-player-images");
    /// <summary>
    /// An actor belongs to a phase only when all of these hold: the rules revision matches; the
    /// rift run parses as a 32-hex-digit "N" Guid and equals the run field; the slot is 0 to 3; and
    /// the 64-character rift hash equals the quest tag.
    /// </summary>
    private static bool PhaseActor(ZDO data, string revision) => data is not null && data.IsValid() && Tagged(data) && data.GetString("mellarel.beyond.quest.balrog.rules") == revision
           && Guid.TryParseExact(data.GetString("mellarel.beyond.rift.run"), "N", out _) && data.GetString("mellarel.beyond.rift.run") == data.GetString("mellarel.beyond.run")
           && data.GetInt("mellarel.beyond.rift.slot", -1) is >= 0 and < 4 && data.GetString("mellarel.beyond.rift.hash").Length == 64 && data.GetString("mellarel.beyond.rift.hash") == data.GetString("mellarel.beyond.quest.balrog");
    internal static bool IsMirror(ZDO data) => IsPlayerMirror(data) || LegacyMirror(data);
    /// <summary>
    /// Only the non-checkpoint actor 0 that is not an image, in a two-phase fight with an xp pool
    /// of exactly 100000, qualifies.
    /// </summary>
    internal static bool SharedXpOriginal(ZDO data) => !QuestBalrogDirector.RiftCheckpointTagged(data) && CurrentPhaseActor(data) && BalrogCreatures.IsPrefab(data.GetPrefab())
           && data.GetInt("mellarel.beyond.rift.actor", -1) == 0 && !data.GetBool("mellarel.beyond.quest.balrog.image")
           && data.GetInt("mellarel.beyond.quest.balrog.phase-count", 1) == 2 && data.GetInt("mellarel.beyond.quest.balrog.xp-pool") == 100000;
    /// <summary>
    /// A checkpoint-tagged mirror prefab qualifies with no further fields. Otherwise the actor
    /// index is capped at 16 per phase: with phase-count 2 actor 20 passes, with one phase it
    /// fails.
    /// </summary>
    private static bool IsPlayerMirror(ZDO data) => ((QuestBalrogDirector.RiftCheckpointTagged(data) && data.GetPrefab() == "Beyond_QuestPlayerMirror".GetStableHashCode())
        || (CurrentPhaseActor(data) && data.GetPrefab() == "Beyond_QuestPlayerMirror".GetStableHashCode()
            && data.GetInt("mellarel.beyond.rift.actor", -1) >= 1
            && data.GetInt("mellarel.beyond.rift.actor", -1) <= 16 * (data.GetInt("mellarel.beyond.quest.balrog.phase-count", 1) == 2 ? 2 : 1)
            && data.GetLong("mellarel.beyond.quest.balrog.source-character") != 0 && data.GetBool("mellarel.beyond.quest.balrog.image")
            && data.GetLong("mellarel.beyond.quest.balrog.parent-user") != 0 && data.GetLong("mellarel.beyond.quest.balrog.parent-id") > 0));
    /// <summary>
    /// Mirrors under the older rules revision used a Balrog prefab at actor index 1.
    /// </summary>
    private static bool LegacyMirror(ZDO data) => PhaseActor(data, "last-ember-balrog-2-mirror-phase") && BalrogCreatures.IsPrefab(data.GetPrefab()) && data.GetInt("mellarel.beyond.rift.actor", -1) == 1 && data.GetBool("mellarel.beyond.quest.balrog.image") && data.GetLong("mellarel.beyond.quest.balrog.parent-user") != 0 && data.GetLong("mellarel.beyond.quest.balrog.parent-id") > 0;
    private static bool Original(ZDO data) => QuestBalrogDirector.RiftCheckpointOriginal(data) || (CurrentPhaseActor(data) && data.GetInt("mellarel.beyond.rift.actor", -1) == 0);
    internal static bool Warded(ZDO data) => Original(data) && !data.GetBool("mellarel.beyond.quest.balrog.image") && data.GetInt("mellarel.beyond.quest.balrog.stage") == 2 && data.GetBool("mellarel.beyond.quest.balrog.ward");
    /// <summary>
    /// True while the original is alive and either not yet broken or still warded.
    /// </summary>
    internal static bool PrematureAward(ZDO data, float health) => health > 0 && Original(data) && !data.GetBool("mellarel.beyond.quest.balrog.image") && (!data.GetBool("mellarel.beyond.quest.balrog.broken") || data.GetBool("mellarel.beyond.quest.balrog.ward"));
    /// <summary>
    /// Returns false for untagged agents so the caller keeps its normal logic. A tagged agent
    /// without a matching director, or not on the server, is stopped and reported as handled.
    /// </summary>
    internal static bool TryDrive(BalrogAgent agent, float dt)
    {
        if (!Tagged(agent.Data)) return false;
        var c = agent.GetComponent<QuestBalrogControl>();
        if (c?.Director == null || !c.Director.MatchesCombatActor(agent.Data) || ZNet.instance?.IsServer() != true) { agent.QuestStop(); return true; }
        return c.Director.Drive(agent, dt);
    }
    /// <summary>
    /// Untagged agents may target anyone. A tagged agent with no director may target no one.
    /// </summary>
    internal static bool AllowsTarget(BalrogAgent agent, Player player) => !Tagged(agent.Data) || (agent.GetComponent<QuestBalrogControl>()?.Director?.AllowsTarget(agent, player) ?? false);
    private void NativeDied()
    {
        var body = _body; if (body == null) return; var view = body.GetComponent<ZNetView>();
        // Only the owner acts, and only for a stage-2 body whose health is at or below zero and
        // whose ward is down.
        if (view == null || !view.IsValid() || !view.IsOwner() || !Tagged(view.GetZDO()) || view.GetZDO().GetInt("mellarel.beyond.quest.balrog.stage") != 2 || body.GetHealth() > 0 || Warded(view.GetZDO())) return;
        // Reporting failures are logged so they do not escape the death event.
        try { if (Director != null) Director.NativeDeath(body); else { view.GetZDO().Set("mellarel.beyond.quest.balrog.native-death", true); BeyondPlugin.Instance?.RiftWalk?.ReportActorDeath(view.GetZDO()); } }
        catch (Exception exception) { Debug.LogWarning("Beyond: exact quest Balrog death reporting was unavailable: " + exception.GetBaseException().Message); }
    }
    [HarmonyPatch(typeof(MonsterAI), "UpdateAI")] private static class ImageAi { private static readonly FieldInfo Target = AccessTools.Field(typeof(MonsterAI), "m_targetCreature");
        private static bool Prefix(MonsterAI __instance, ref bool __result)
        {
            // Only non-BalrogAgent bodies carrying this control, such as mirrors, are handled.
            // Balrog agents go through TryDrive instead.
            var owner = __instance.GetComponent<QuestBalrogControl>(); if (owner == null || __instance.GetComponent<BalrogAgent>() != null) return true;
            var view = __instance.GetComponent<ZNetView>();
            if (view != null && view.IsValid() && view.IsOwner() && ZNet.instance?.IsServer() == true)
            {
                if (owner.Director?.MirrorCanAct(view.GetZDO()) == true)
                {
                    QuestPlayerMirrorAppearance.EnsureCombatWeapon(__instance.GetComponent<Humanoid>());
                    // Drops any current target that is not a player the director allows, then lets
                    // native UpdateAI run.
                    if (Target.GetValue(__instance) is Character current && (current is not Player player || !owner.Director.AllowsMirrorTarget(view.GetZDO(), player))) Target.SetValue(__instance, null);
                    return true;
                }
            }
            // In every other case (non-owner, client, or the director refuses), the AI is frozen.
            // The original is skipped and reported as updated.
            __instance.StopMoving(); Target.SetValue(__instance, null); __result = true; return false;
        } }
    [HarmonyPatch(typeof(BaseAI), "IsEnemy", new[] { typeof(Character), typeof(Character) })] private static class ImageTargets {
        // Runs last so its verdict overrides other postfixes on IsEnemy.
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(Character a, Character b, ref bool __result)
        {
            var one = a != null && a.m_group == "mellarel.beyond.quest.player-mirror" ? a.GetComponent<QuestPlayerMirrorAppearance>() : null;
            var two = b != null && b.m_group == "mellarel.beyond.quest.player-mirror" ? b.GetComponent<QuestPlayerMirrorAppearance>() : null;
            if (one == null && two == null) return;
            // Whichever side is the mirror becomes `c`, and the other side is the candidate enemy.
            Character? c = one != null ? a : b; Character? player = one != null ? b : a;
            if (c == null) { __result = false; return; }
            var view = c.GetComponent<ZNetView>();
            // Hostility holds only against a Player that RiftWalk lets fight this image. A mirror
            // paired with anything else is never an enemy.
            __result = player is Player p && view != null && view.IsValid() && BeyondPlugin.Instance?.RiftWalk?.CanFightQuestImage(view.GetZDO(), p) == true;
        } }
    /// <summary>
    /// Returning false skips RPC_Damage. Tagged bodies take damage only at stage 2 with the ward
    /// down.
    /// </summary>
    [HarmonyPatch(typeof(Character), "RPC_Damage")] private static class StagingDamage { private static bool Prefix(Character __instance) { var v = __instance.GetComponent<ZNetView>(); return v == null || !v.IsValid() || !Tagged(v.GetZDO()) || (v.GetZDO().GetInt("mellarel.beyond.quest.balrog.stage") == 2 && !Warded(v.GetZDO())); } }
    /// <summary>
    /// Same gate applied to ApplyDamage.
    /// </summary>
    [HarmonyPatch(typeof(Character), "ApplyDamage")] private static class WardDamage { private static bool Prefix(Character __instance) { var v = __instance.GetComponent<ZNetView>(); return v == null || !v.IsValid() || !Tagged(v.GetZDO()) || (v.GetZDO().GetInt("mellarel.beyond.quest.balrog.stage") == 2 && !Warded(v.GetZDO())); } }
    [HarmonyPatch(typeof(Character), nameof(Character.SetHealth), typeof(float))] private static class FinalHealth {
        [HarmonyPriority(Priority.Last)]
        private static void Prefix(Character __instance, ref float health, bool __runOriginal)
        {
            // Does nothing if another prefix already cancelled SetHealth, or if the requested
            // health is NaN or infinite.
            if (!__runOriginal || !float.IsFinite(health)) return;
            var v = __instance.GetComponent<ZNetView>();
            // Mirrors, non-owners and bodies outside stage 2 are left alone.
            if (v == null || !v.IsValid() || !v.IsOwner() || !Tagged(v.GetZDO()) || v.GetZDO().GetInt("mellarel.beyond.quest.balrog.stage") != 2 || IsMirror(v.GetZDO())) return;
            float current = __instance.GetHealth();
            // Only a decrease on a living body is constrained; healing passes through.
            if (current <= 0 || health >= current) return;
            if (Warded(v.GetZDO())) { health = current; return; }
            if (!CurrentPhaseActor(v.GetZDO())) return;
            // The director may lower `health` by ref. With no director, or when ConstrainHealth
            // returns false, health stays put: current 1000 and requested 400 leaves 1000.
            if (__instance.GetComponent<QuestBalrogControl>()?.Director is not { } director || !director.ConstrainHealth(__instance, ref health)) health = current;
        } }
}
