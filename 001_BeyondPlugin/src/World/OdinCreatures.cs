/*
 * Builds one flying creature prefab for each Core.OdinActor value. Each starts as a clone of the
 * Troll, loses the donor's behaviours, drops and effects, and gains Odin components and a motion
 * rig taken from a native model. Register first loads the motion data and registers the bleed, the
 * reward chest and, where possible, the tribute items. It then builds each actor's prefab and
 * undoes every clone from the current call if any step throws. The Harmony patches find Odin
 * creatures by their OdinAgent component and hand their AI to OdinAgent.Drive. The owning peer
 * keeps stagger and last-hit times as ticks in the creature's ZDO, so every peer reads the same
 * values. Status counts the actor prefabs that ZNetScene holds with both OdinAgent and OdinMotion.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace Beyond.Plugin.World;

internal static class OdinCreatures
{
    /// <summary>
    /// Holds the prefab names already built in this process, so a repeated Register skips them
    /// instead of failing the conflict check below.
    /// </summary>
    private static readonly HashSet<string> Registered = new(StringComparer.Ordinal);
    internal static bool Is(Character character) => character != null && character.GetComponent<OdinAgent>() != null;

    internal static void Register()
    {
        OdinMotion.Load();
        OdinBleed.Register();
        OdinRewardChest.Register();
        // A tribute catalogue failure is only logged. By contrast, any failure in the actor loop
        // below is undone and rethrown.
        try { OdinTributeItems.Register(); }
        catch (Exception ex) { BeyondPlugin.Instance?.LoggerForWorld(
            "Allfather tribute catalogue unavailable; fresh entrances wait, existing save identities retained: " + ex.Message); }
        var created = new List<GameObject>();
        // If any actor fails, the catch destroys every clone made in this call, including ones for
        // earlier actors, and rethrows.
        try
        {
            foreach (Core.OdinActor actor in Enum.GetValues(typeof(Core.OdinActor)))
            {
                var prefab = Core.OdinCombatRules.Prefab(actor);
                if (Registered.Contains(prefab)) continue;
                // A prefab with this name that this class did not build is a clash, so
                // registration stops instead of overwriting it.
                if (PrefabManager.Instance.GetPrefab(prefab) != null)
                    throw new InvalidOperationException("Conflicting Odin prefab: " + prefab);
                var modelName = actor == Core.OdinActor.Raven ? "Hugin"
                    : actor == Core.OdinActor.Valkyrie ? "Valkyrie" : "odin";
                var model = PrefabManager.Instance.GetPrefab(modelName);
                // When PrefabManager does not know the model, this searches loaded Odin, Raven or
                // Valkyrie components for a game object with exactly that name.
                if (model == null)
                    foreach (var candidate in actor == Core.OdinActor.Allfather ? (Component[])Resources.FindObjectsOfTypeAll<Odin>()
                        : actor == Core.OdinActor.Raven ? (Component[])Resources.FindObjectsOfTypeAll<Raven>()
                        : (Component[])Resources.FindObjectsOfTypeAll<Valkyrie>())
                        if (candidate.gameObject.name == modelName) { model = candidate.gameObject; break; }
                if (model == null) throw new InvalidOperationException("Native model not loaded: " + modelName);
                // The Humanoid, CapsuleCollider, Rigidbody, MonsterAI and ZNetView below are
                // fetched without null checks, so the Troll donor has to provide them.
                var clone = PrefabManager.Instance.CreateClonedPrefab(prefab, "Troll")
                    ?? throw new InvalidOperationException("No Troll combat chassis for " + prefab);
                // Recorded at once so the catch can remove this clone if any later step throws.
                created.Add(clone);
                clone.transform.localScale = Vector3.one;
                var body = clone.GetComponent<Humanoid>();
                body.m_name = actor == Core.OdinActor.Raven ? "Odin's Raven"
                    : actor == Core.OdinActor.Valkyrie ? "Sigrún" : "Allfather";
                body.m_health = Core.OdinCombatRules.Health(actor);
                body.m_faction = Character.Faction.Demon;
                // Only the Allfather is a boss. The cleared event, defeat key and cinematic keep
                // the donor's boss hooks from carrying over.
                body.m_boss = actor == Core.OdinActor.Allfather;
                body.m_bossOrder = 0;
                body.m_bossEvent = "";
                body.m_defeatSetGlobalKey = "";
                body.m_dreamCinematic = "";
                body.m_flying = true;
                body.m_deathAnimation = true;
                body.m_deathAnimationStartDelay = 0f;
                // Ground movement is zeroed, so the creatures move only by flying: 2 for the
                // Allfather and 18 for the others.
                body.m_speed = 0f; body.m_walkSpeed = 0f; body.m_runSpeed = 0f; body.m_jumpForce = 0f;
                body.m_flySlowSpeed = body.m_flyFastSpeed = actor == Core.OdinActor.Allfather ? 2f : 18f;
                body.m_flyTurnSpeed = 240f; body.m_acceleration = 0.8f; body.m_turnSpeed = 180f;
                body.m_runTurnSpeed = 180f;
                body.m_staggerDamageFactor = actor == Core.OdinActor.Allfather ? 0.1f : 0.25f;
                body.m_damageModifiers = default;
                body.m_defaultItems = Array.Empty<GameObject>();
                body.m_randomWeapon = Array.Empty<GameObject>();
                body.m_randomArmor = Array.Empty<GameObject>();
                body.m_randomShield = Array.Empty<GameObject>();
                body.m_randomItems = Array.Empty<Humanoid.RandomItem>();
                body.m_randomSets = Array.Empty<Humanoid.ItemSet>();
                body.m_unarmedWeapon = null;
                // Fresh empty EffectLists replace the donor's, so none of the Troll's hit, death
                // or movement effects play.
                body.m_hitEffects = new EffectList();
                body.m_critHitEffects = new EffectList();
                body.m_backstabHitEffects = new EffectList();
                body.m_deathEffects = new EffectList();
                body.m_jumpEffects = new EffectList();
                body.m_slideEffects = new EffectList();
                body.m_flyingContinuousEffect = new EffectList();
                // Removes donor behaviours found by type name, including spawn abilities, taming,
                // footsteps, breeding, growth, spawn-on-damage or death, level visuals and
                // spawners.
                foreach (var behaviour in clone.GetComponentsInChildren<MonoBehaviour>(true))
                    if (behaviour is SpawnAbility || behaviour.GetType().Name is "Tameable" or
                        "FootStep" or "Procreation" or "Growup" or "SpawnOnDamaged" or "SpawnOnDeath" or
                        "LevelEffects" or "CreatureSpawner" or "SpawnArea") UnityEngine.Object.DestroyImmediate(behaviour);
                var drop = clone.GetComponent<CharacterDrop>(); if (drop != null) drop.m_drops.Clear();
                // Direction 1 is the Y axis, so the capsule stands upright. Its radius and height
                // then differ per actor, and only the Allfather's is raised 1.5 above the root.
                var capsule = clone.GetComponent<CapsuleCollider>(); capsule.direction = 1;
                capsule.radius = actor == Core.OdinActor.Allfather ? .62f : actor == Core.OdinActor.Raven ? .45f : .85f;
                capsule.height = actor == Core.OdinActor.Allfather ? 3f : actor == Core.OdinActor.Raven ? 1f : 2f;
                capsule.center = actor == Core.OdinActor.Allfather ? Vector3.up * 1.5f : Vector3.zero;
                // Moves the donor eye onto the clone root so the heights set next are measured
                // from the creature's origin.
                body.m_eye.SetParent(clone.transform, false);
                body.m_eye.localPosition = actor == Core.OdinActor.Allfather ? Vector3.up * 2.6f : Vector3.up * .3f;
                var rigidbody = clone.GetComponent<Rigidbody>();
                rigidbody.mass = actor == Core.OdinActor.Allfather ? 400f : actor == Core.OdinActor.Raven ? 30f : 100f;
                // Gravity is off because these bodies fly. Interpolation is enabled only for the
                // lighter Raven and Valkyrie.
                rigidbody.useGravity = false;
                if (actor != Core.OdinActor.Allfather) rigidbody.interpolation = RigidbodyInterpolation.Interpolate;
                var ai = clone.GetComponent<MonsterAI>();
                ai.m_sleeping = false; ai.m_randomFly = false; ai.m_attackPlayerObjects = false;
                ai.m_consumeItems = new List<ItemDrop>(); ai.m_avoidFire = false; ai.m_afraidOfFire = false;
                ai.m_jumpInterval = 0f; ai.m_spawnMessage = ""; ai.m_deathMessage = ""; ai.m_alertedMessage = "";
                ai.m_alertedEffects = new EffectList(); ai.m_idleSound = new EffectList();
                ai.m_wakeupEffects = new EffectList(); ai.m_sleepEffects = new EffectList();
                // Persistent, so the creature's ZDO is kept with the world.
                clone.GetComponent<ZNetView>().m_persistent = true;
                clone.AddComponent<OdinAgent>().Actor = actor;
                // Only the Allfather gets defenses, the Thor pass and presence. The motion rig,
                // effects and sound are added for every actor.
                if (actor == Core.OdinActor.Allfather)
                {
                    clone.AddComponent<OdinDefenses>();
                    clone.AddComponent<OdinThorPass>();
                    clone.AddComponent<OdinPresence>();
                }
                OdinMotion.Build(clone, model, actor); clone.AddComponent<OdinEffects>(); clone.AddComponent<OdinSound>();
                EnemyPrefabRegistry.Register(clone);
                // A name is marked as registered only after every step for it has succeeded.
                Registered.Add(prefab);
            }
        }
        catch { foreach (var clone in created) { Registered.Remove(clone.name); PrefabManager.Instance.DestroyPrefab(clone.name); if (clone != null) UnityEngine.Object.DestroyImmediate(clone); } throw; }
    }

    [HarmonyPatch(typeof(MonsterAI), "UpdateAI")] private static class Ai
    {
        private static bool Prefix(MonsterAI __instance, float dt, ref bool __result)
        {
            // For Odin creatures the original UpdateAI is skipped and OdinAgent.Drive runs
            // instead, with the call reported as successful.
            var agent = __instance.GetComponent<OdinAgent>(); if (agent == null) return true;
            agent.Drive(dt); __result = true; return false;
        }
    }
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))] private static class DonorAttack
    {
        /// <summary>
        /// Odin creatures never start the donor's attacks, and StartAttack reports failure.
        /// </summary>
        private static bool Prefix(Humanoid __instance, ref bool __result) { if (!OdinCreatures.Is(__instance)) return true; __result = false; return false; }
    }
    [HarmonyPatch(typeof(Character), nameof(Character.CanMove))] private static class Movement
    {
        /// <summary>
        /// Replaces the base check outright: an Odin creature can move whenever it is alive, has
        /// health and is not staggering.
        /// </summary>
        private static bool Prefix(Character __instance, ref bool __result) { if (!OdinCreatures.Is(__instance)) return true; __result = !__instance.IsDead() && __instance.GetHealth() > 0f && !__instance.IsStaggering(); return false; }
    }
    [HarmonyPatch(typeof(Character), "RPC_Stagger")] private static class Stagger
    {
        /// <summary>
        /// The base stagger never runs for Odin creatures. Only the owning peer writes a stagger,
        /// and only once the previous one has ended, so repeated staggers do not lengthen it.
        /// </summary>
        private static bool Prefix(Character __instance)
        {
            var agent = __instance.GetComponent<OdinAgent>(); if (agent == null) return true;
            var view = __instance.GetComponent<ZNetView>(); if (!view.IsValid() || !view.IsOwner() || __instance.IsDead()) return false;
            var zdo = view.GetZDO(); var now = OdinAgent.Now;
            if (zdo.GetLong("mellarel.beyond.odin.stagger", 0L) <= OdinAgent.Ticks(now)) {
                zdo.Set("mellarel.beyond.odin.staggerStart", OdinAgent.Ticks(now));
                // The stagger lasts 0.8 s for the Allfather, 2.8 s for the Raven and 3.2 s
                // otherwise. A Raven staggered at 100 stores 102.8, and a second RPC at 101
                // changes nothing.
                zdo.Set("mellarel.beyond.odin.stagger", OdinAgent.Ticks(now + (agent.Actor == Core.OdinActor.Allfather ? 0.8
                    : agent.Actor == Core.OdinActor.Raven ? 2.8 : 3.2)));
            }
            return false;
        }
    }
    [HarmonyPatch(typeof(Character), nameof(Character.IsStaggering))] private static class StaggerState
    {
        /// <summary>
        /// The result is read from the ZDO end time rather than local state, so non-owners agree
        /// with the owner.
        /// </summary>
        private static void Postfix(Character __instance, ref bool __result) { if (!OdinCreatures.Is(__instance)) return; var view = __instance.GetComponent<ZNetView>(); __result = view.IsValid() && view.GetZDO().GetLong("mellarel.beyond.odin.stagger", 0L) > OdinAgent.Ticks(OdinAgent.Now); }
    }
    [HarmonyPatch(typeof(Character), "RPC_Damage")] private static class HitReaction
    {
        /// <summary>
        /// -1 marks a non-Odin target, which the Postfix then skips.
        /// </summary>
        private static void Prefix(Character __instance, out float __state) { __state = OdinCreatures.Is(__instance) ? __instance.GetHealth() : -1f; }
        private static void Postfix(Character __instance, float __state)
        {
            // Reacts only to damage that lowered health and left the creature alive.
            if (__state < 0f || __instance.GetHealth() <= 0f || __instance.GetHealth() >= __state) return;
            var view = __instance.GetComponent<ZNetView>(); if (!view.IsValid() || !view.IsOwner()) return;
            var zdo = view.GetZDO(); var now = OdinAgent.Now;
            // Records at most one hit reaction per 1.7 s. Hits at 10, 11 and 12 record 10 and 12,
            // because 11 is only 1 s after the last record.
            if (now - OdinAgent.Seconds(zdo.GetLong("mellarel.beyond.odin.hit", 0L)) > 1.7)
                zdo.Set("mellarel.beyond.odin.hit", OdinAgent.Ticks(now));
        }
    }
    internal static string Status()
    {
        var total = 0;
        // Distinct makes enum members that share a value count once.
        foreach (Core.OdinActor actor in Enum.GetValues(typeof(Core.OdinActor)).Cast<Core.OdinActor>().Distinct())
        {
            var prefab = ZNetScene.instance == null ? null : ZNetScene.instance.GetPrefab(Core.OdinCombatRules.Prefab(actor).GetStableHashCode());
            if (prefab != null && prefab.GetComponent<OdinAgent>() != null && prefab.GetComponent<OdinMotion>() != null) ++total;
        }
        // This reports readiness only. It reads ZNetScene and registers nothing, and gives 0
        // counts when no scene exists yet.
        var chest = ZNetScene.instance != null && ZNetScene.instance.GetPrefab("Beyond_AllfatherChest".GetStableHashCode()) != null;
        return "Odin development registry: " + total + "/3. Spawn names: Beyond_Odin, Beyond_OdinRaven, Beyond_OdinValkyrie. Allfather reward chest: " + (chest ? "ready" : "unavailable") + "; lightning tribute catalogue: " + (OdinTributeItems.Ready ? "7/7 ready" : "unavailable") + ". Minions lootless; Allfather concedes at 10% HP. No floor assignment.";
    }
}
