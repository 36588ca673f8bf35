/*
 * Builds and registers the void creature prefabs by cloning vanilla creatures. Each clone loses
 * its drops, spawners and equipment, gets new stats, collider and AI settings, and then receives
 * the void model and agent components. CheckScene verifies the resulting registry against the live
 * scene. The Ready set is shared state: Register adds a name only after its prefab is fully added,
 * CheckScene relies on it, and a failed Register removes everything built in that call. Harmony
 * patches send AI updates, attacks, boss movement and stagger for characters with a void agent
 * through the plugin's own code, keeping stagger windows on the network object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Beyond.Core;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Beyond.Plugin.World;

internal static class VoidCreatures
{
    /// <summary>
    /// Prefab names that finished registering, compared ordinally. Register skips names already
    /// here, so a repeated call builds only what is missing; the catch block removes names created
    /// during a failed call.
    /// </summary>
    private static readonly HashSet<string> Ready = new(StringComparer.Ordinal);

    /// <summary>
    /// True for a character with either the creature agent or the blob agent; Unity's overloaded
    /// truth test also makes a null or destroyed character false.
    /// </summary>
    internal static bool Is(Character c) => c &&
        (c.GetComponent<VoidCreatureAgent>() || c.GetComponent<VoidBlobAgent>());

    /// <summary>
    /// Compares a prefab hash against the stable hashes of the Boss, Skirmisher and Ranged names
    /// and the blob name, recomputing each on every call.
    /// </summary>
    internal static bool IsPrefab(int hash) => hash == VoidCreatureRules.Prefab(VoidKind.Boss).GetStableHashCode() ||
        hash == VoidCreatureRules.Prefab(VoidKind.Skirmisher).GetStableHashCode() ||
        hash == VoidCreatureRules.Prefab(VoidKind.Ranged).GetStableHashCode() ||
        hash == "Beyond_VoidBlob".GetStableHashCode();

    internal static void Register()
    {
        // Reading a static member forces VoidCreatureAgent's type initialization to have happened
        // by this point, before any prefab is cloned.
        _ = VoidCreatureAgent.Move;
        // Holds only the prefabs built in this call, so the catch block undoes exactly those and
        // leaves prefabs from earlier successful calls in place.
        var created = new List<GameObject>();
        try
        {
            // Model preparation needs the Troll prefab; if it is absent, the throw reaches the
            // rollback before anything has been cloned.
            VoidModels.Prepare(PrefabManager.Instance.GetPrefab("Troll")
                ?? throw new InvalidOperationException("Missing Troll movement chassis."));
            foreach (VoidKind kind in Enum.GetValues(typeof(VoidKind)))
            {
                var name = VoidCreatureRules.Prefab(kind);
                if (Ready.Contains(name)) continue;
                // A prefab with this name that Ready does not know about was not finished by this
                // code, so registration stops instead of cloning over it.
                if (PrefabManager.Instance.GetPrefab(name))
                    throw new InvalidOperationException("Incomplete/conflicting void creature prefab: " + name);

                // Boss clones Troll, Skirmisher clones Wolf, and any other kind clones
                // Fenring_Cultist; the donor supplies the Humanoid, collider, rigidbody, network
                // view and MonsterAI that are retuned below.
                var donorName = kind == VoidKind.Boss ? "Troll" : kind == VoidKind.Skirmisher ? "Wolf" : "Fenring_Cultist";
                if (!PrefabManager.Instance.GetPrefab(donorName))
                    throw new InvalidOperationException("Missing movement chassis: " + donorName);

                var prefab = PrefabManager.Instance.CreateClonedPrefab(name, donorName)
                    ?? throw new InvalidOperationException("Failed to clone void chassis: " + name);
                // Added right after cloning so that a throw anywhere later in this iteration still
                // gets this clone destroyed by the rollback.
                created.Add(prefab);
                prefab.transform.localScale = Vector3.one;
                var humanoid = prefab.GetComponent<Humanoid>()
                    ?? throw new InvalidOperationException("Void chassis is not a Humanoid: " + donorName);

                humanoid.m_name = kind == VoidKind.Boss ? "The Void Eidolon" : kind == VoidKind.Skirmisher ? "Riftstalker" : "Hollow Cantor";
                humanoid.m_health = VoidCreatureRules.Health(kind);
                humanoid.m_faction = Character.Faction.Demon;
                humanoid.m_boss = kind == VoidKind.Boss;
                humanoid.m_bossOrder = 0;
                humanoid.m_bossEvent = "";
                humanoid.m_defeatSetGlobalKey = "";
                humanoid.m_dreamCinematic = "";
                humanoid.m_flying = false;
                humanoid.m_deathAnimation = true;
                humanoid.m_deathAnimationStartDelay = 0f;
                // Walk speed is 60% of speed: 5.85 × 0.6 = 3.51 for the Skirmisher and 2.2 × 0.6 =
                // 1.32 for every other kind.
                humanoid.m_speed = kind == VoidKind.Skirmisher ? 5.85f : 2.2f;
                humanoid.m_walkSpeed = humanoid.m_speed * 0.6f;
                humanoid.m_runSpeed = kind == VoidKind.Skirmisher ? 9.75f : kind == VoidKind.Boss ? 4f : 3.2f;
                humanoid.m_turnSpeed = kind == VoidKind.Boss ? 100 : 220;
                humanoid.m_runTurnSpeed = humanoid.m_turnSpeed;
                humanoid.m_jumpForce = 0f;
                humanoid.m_staggerDamageFactor = kind == VoidKind.Skirmisher ? 0.3f : kind == VoidKind.Boss ? 0.2f : 0.18f;
                humanoid.m_staggerWhenBlocked = kind != VoidKind.Boss;
                // Resistances are reset and every equipment pool and effect list is emptied, so
                // none of the donor's loadout, hit or death effects carry over.
                humanoid.m_damageModifiers = default;
                humanoid.m_defaultItems = Array.Empty<GameObject>();
                humanoid.m_randomWeapon = Array.Empty<GameObject>();
                humanoid.m_randomArmor = Array.Empty<GameObject>();
                humanoid.m_randomShield = Array.Empty<GameObject>();
                humanoid.m_randomSets = Array.Empty<Humanoid.ItemSet>();
                humanoid.m_randomItems = Array.Empty<Humanoid.RandomItem>();
                humanoid.m_unarmedWeapon = null;
                humanoid.m_hitEffects = new EffectList();
                humanoid.m_critHitEffects = new EffectList();
                humanoid.m_backstabHitEffects = new EffectList();
                humanoid.m_deathEffects = new EffectList();
                humanoid.m_jumpEffects = new EffectList();
                humanoid.m_flyingContinuousEffect = new EffectList();
                humanoid.m_slideEffects = new EffectList();

                // Searches inactive children too. Listed scripts are matched by exact type name,
                // CharacterDrop and SpawnAbility by type, and they are removed immediately so
                // later steps in this iteration no longer find them.
                foreach (var behaviour in prefab.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    bool remove = behaviour is CharacterDrop or SpawnAbility ||
                        behaviour.GetType().Name is "Tameable" or "FootStep" or "Procreation" or "Growup" or
                        "SpawnOnDamaged" or "SpawnOnDeath" or "LevelEffects" or "CreatureSpawner" or "SpawnArea";
                    if (remove) UnityEngine.Object.DestroyImmediate(behaviour);
                }

                // Upright capsule (direction 1 is the Y axis) whose center sits at half the
                // height, so its base rests at the pivot: the boss's 4.8 height puts the center at
                // 2.4. The Skirmisher's center is also pushed 0.1 forward.
                var capsule = prefab.GetComponent<CapsuleCollider>();
                capsule.direction = 1;
                capsule.radius = kind == VoidKind.Skirmisher ? 0.46f : kind == VoidKind.Boss ? 0.95f : 0.43f;
                capsule.height = kind == VoidKind.Skirmisher ? 1.3f : kind == VoidKind.Boss ? 4.8f : 2.4f;
                capsule.center = new Vector3(0f, capsule.height * 0.5f, kind == VoidKind.Skirmisher ? 0.1f : 0f);
                // The eye is moved under the root with its local values kept, so the height below
                // is in root space: 1.2, 4.2 or 2.1 depending on kind.
                humanoid.m_eye.SetParent(prefab.transform, false);
                humanoid.m_eye.localPosition = new Vector3(0f,
                    kind == VoidKind.Skirmisher ? 1.2f : kind == VoidKind.Boss ? 4.2f : 2.1f,
                    0.2f);

                var body = prefab.GetComponent<Rigidbody>();
                body.mass = kind == VoidKind.Skirmisher ? 80 : kind == VoidKind.Boss ? 500 : 50;

                var zdo = prefab.GetComponent<ZNetView>();
                zdo.m_persistent = true;

                var ai = prefab.GetComponent<MonsterAI>();
                ai.m_sleeping = false;
                ai.m_randomFly = false;
                // Ranged view range becomes at least 49 but never drops below the donor's own
                // value.
                if (kind == VoidKind.Ranged) ai.m_viewRange = Mathf.Max(ai.m_viewRange, 49f);
                ai.m_attackPlayerObjects = false;
                ai.m_consumeItems = new List<ItemDrop>();
                ai.m_avoidFire = false;
                ai.m_afraidOfFire = false;
                ai.m_spawnMessage = "";
                ai.m_deathMessage = "";
                ai.m_alertedMessage = "";
                ai.m_alertedEffects = new EffectList();
                ai.m_idleSound = new EffectList();
                ai.m_wakeupEffects = new EffectList();
                ai.m_sleepEffects = new EffectList();
                ai.m_jumpInterval = 0f;

                // Only the boss gets VoidBrood, which CheckScene requires before it counts the
                // boss as ready.
                VoidModels.Build(prefab, kind);
                prefab.AddComponent<VoidCreatureAgent>().Kind = kind;
                if (kind == VoidKind.Boss) prefab.AddComponent<VoidBrood>();
                prefab.AddComponent<VoidCreatureEffects>();

                // Ready receives the name only after the prefab is valid and added, so a failure
                // before this point leaves the name unmarked.
                var custom = new CustomPrefab(prefab, false);
                if (!custom.IsValid())
                    throw new InvalidOperationException("Invalid void custom prefab: " + name);
                PrefabManager.Instance.AddPrefab(custom);
                Ready.Add(name);
            }

            // The blob is built by its own registration and is tracked in created and Ready the
            // same way as the creature kinds.
            if (!Ready.Contains("Beyond_VoidBlob"))
            {
                var blob = VoidBlob.Register();
                created.Add(blob);
                Ready.Add("Beyond_VoidBlob");
            }
        }
        catch
        {
            // Rollback drops each of this call's names from Ready, removes them from the prefab
            // registry, and destroys the object if it still exists. If the second kind built in
            // this call fails, the first is removed as well.
            foreach (var prefab in created)
            {
                var name = prefab.name;
                Ready.Remove(name);
                PrefabManager.Instance.DestroyPrefab(name);
                if (prefab) UnityEngine.Object.DestroyImmediate(prefab);
            }
            // Shared model resources are released only when no void prefab remains registered from
            // any call; the original exception is then rethrown.
            if (Ready.Count == 0) VoidModels.Dispose();
            throw;
        }
    }

    /// <summary>
    /// A creature kind counts as ready only if Ready holds its name and the live ZNetScene has a
    /// prefab with the agent under that name's hash, plus VoidBrood for the boss. The blob also
    /// needs its agent and a passing weapon check. Distinct skips enum members that share a value.
    /// With no ZNetScene, every entry is reported missing. The result is true only when four checks
    /// passed.
    /// </summary>
    internal static bool CheckScene(out string message)
    {
        int ready = 0;
        var missing = new List<string>();
        foreach (VoidKind kind in Enum.GetValues(typeof(VoidKind)).Cast<VoidKind>().Distinct())
        {
            var name = VoidCreatureRules.Prefab(kind);
            var prefab = ZNetScene.instance == null ? null : ZNetScene.instance.GetPrefab(name.GetStableHashCode());
            if (Ready.Contains(name) && prefab && prefab.GetComponent<VoidCreatureAgent>() &&
                (kind != VoidKind.Boss || prefab.GetComponent<VoidBrood>())) ready++;
            else missing.Add(name);
        }
        var blobPrefab = ZNetScene.instance == null ? null : ZNetScene.instance.GetPrefab("Beyond_VoidBlob".GetStableHashCode());
        if (Ready.Contains("Beyond_VoidBlob") && blobPrefab && blobPrefab.GetComponent<VoidBlobAgent>() && VoidBlob.CheckWeapon())
            ready++;
        else missing.Add("Beyond_VoidBlob/animation weapon");
        message = "Void spawn registry: " + ready + "/4 ready" +
            (missing.Count == 0 ? " (Beyond_VoidEidolon, Beyond_Riftstalker, Beyond_HollowCantor, Beyond_VoidBlob)."
            : "; missing " + string.Join(", ", missing) + ". Do not use their spawn commands.");
        return ready == 4;
    }

    [HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.UpdateAI))]
    private static class CustomAi
    {
        /// <summary>
        /// For void creatures the original UpdateAI is skipped and the agent drives the creature
        /// for this tick, reporting true; any other MonsterAI runs unchanged.
        /// </summary>
        private static bool Prefix(MonsterAI __instance, float dt, ref bool __result)
        {
            var agent = __instance.GetComponent<VoidCreatureAgent>();
            if (agent == null) return true;
            agent.Drive(dt);
            __result = true; return false;
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
    private static class NoDonorAttacks
    {
        /// <summary>
        /// Donor attacks never start on characters with VoidCreatureAgent; a character with only
        /// the blob agent is not matched here.
        /// </summary>
        private static bool Prefix(Humanoid __instance, ref bool __result)
        {
            if (!__instance.GetComponent<VoidCreatureAgent>()) return true;
            __result = false; return false;
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.CanMove))]
    private static class BossMovementState
    {
        /// <summary>
        /// Only for the boss: it can move while alive, above zero health and not staggering,
        /// replacing the original check. IsStaggering is itself patched below, so the stored
        /// stagger window blocks boss movement.
        /// </summary>
        private static bool Prefix(Character __instance, ref bool __result)
        {
            var agent = __instance.GetComponent<VoidCreatureAgent>();
            if (agent == null || agent.Kind != VoidKind.Boss) return true;
            __result = !__instance.IsDead() && __instance.GetHealth() > 0f && !__instance.IsStaggering();
            return false;
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.RPC_Stagger))]
    private static class CustomStagger
    {
        // Donor stagger is a short horizontal stumble. Void creatures instead carry
        // their type's exact recovery window.
        private static bool Prefix(Character __instance, Vector3 forceDirection)
        {
            // The original stumble is always skipped for void creatures, including on non-owners.
            // Only the owner of a live creature writes a new window, and only after the stored end
            // tick has passed, so hits during a stagger do not extend it. Creatures without the
            // creature agent get 0.8 s.
            if (!VoidCreatures.Is(__instance)) return true;
            var agent = __instance.GetComponent<VoidCreatureAgent>();
            var zdo = __instance.GetComponent<ZNetView>();
            if (zdo.IsValid() && zdo.IsOwner() && !__instance.IsDead() && __instance.GetHealth() > 0f)
            {
                var storage = zdo.GetZDO();
                double now = VoidCreatureAgent.Now;
                if (storage.GetLong("mellarel.beyond.void.stagger", 0L) <= VoidCreatureAgent.Ticks(now))
                {
                    double duration = agent == null ? 0.8 : VoidStaggerRules.Duration(agent.Kind);
                    // Direction is flattened, and a near-zero result falls back to the creature's
                    // backward facing so every stagger has a direction.
                    forceDirection.y = 0;
                    storage.Set("mellarel.beyond.void.staggerStart", VoidCreatureAgent.Ticks(now));
                    storage.Set("mellarel.beyond.void.staggerDirection", forceDirection.sqrMagnitude < .001f ?
                        -__instance.transform.forward : forceDirection.normalized);
                    // End tick = now + duration, for example now + 0.8 s for the blob; the
                    // IsStaggering postfix compares against this value.
                    storage.Set("mellarel.beyond.void.stagger", VoidCreatureAgent.Ticks(now + duration));
                }
            }
            return false;
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.IsStaggering))]
    private static class CustomStaggerState
    {
        /// <summary>
        /// For void creatures the original answer is replaced: staggering while the stored end tick
        /// lies after the current tick. The value is read from the network object, so non-owners
        /// see the window the owner wrote; an invalid view reports false.
        /// </summary>
        private static void Postfix(Character __instance, ref bool __result)
        {
            if (!VoidCreatures.Is(__instance)) return;
            var zdo = __instance.GetComponent<ZNetView>();
            __result = zdo.IsValid() && zdo.GetZDO().GetLong("mellarel.beyond.void.stagger", 0L) > VoidCreatureAgent.Ticks(VoidCreatureAgent.Now);
        }
    }
}
