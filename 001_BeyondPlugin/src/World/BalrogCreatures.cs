/*
 * Builds the Balrog creature prefab and recognises its instances. Register clones the Troll prefab
 * through Jotunn and strips or disables inherited behaviours, effects, drops and visuals. It also
 * resets stats, collider and AI, attaches Balrog art, agent and effects, and registers the result
 * with EnemyPrefabRegistry. Is identifies a live Balrog by its BalrogAgent plus its prefab hash.
 * Harmony patches use it to hand AI to BalrogAgent.Drive and to block native attacks and staggers.
 * Status turns readiness into a console message.
 */
using HarmonyLib;
using Jotunn.Managers;
using System;
using UnityEngine;
using Object = UnityEngine.Object;
namespace Beyond.Plugin.World;

/// Authoritative prefab identity of the Balrog.
internal static class BalrogCreatures
{
    internal const string Prefab = "Beyond_Balrog";
    private static bool _ready;
    private static string _failure = "not prepared";
    private static GameObject _template;

    internal static bool IsPrefab(int hash)
    {
        // Compares against the stable hash of the prefab name, which is what a ZDO stores.
        return hash == Prefab.GetStableHashCode();
    }
    internal static bool Is(Character body)
    {
        // A body without BalrogAgent is never a Balrog, whatever its prefab.
        if (!body || !body.GetComponent<BalrogAgent>()) return false;
        ZNetView view = body.GetComponent<ZNetView>();
        // Without a valid network view, the object's prefab name is compared instead of the ZDO
        // prefab hash.
        return (!view || !view.IsValid()) ? Utils.GetPrefabName(body.gameObject) == Prefab
            : IsPrefab(view.GetZDO().GetPrefab());
    }
    /// <summary>
    /// Called by Jotunn during object preparation, before network prefab
    /// registration.
    /// </summary>
    internal static void Register()
    {
        // After a successful build, later calls only re-register the cached template instead of
        // cloning again.
        if (_ready)
        {
            if (!_template) throw new InvalidOperationException("Prepared Balrog template was lost.");
            EnemyPrefabRegistry.Register(_template);
            return;
        }
        // A prefab already registered under this name before the first build is refused rather
        // than reused.
        if (PrefabManager.Instance.GetPrefab(Prefab)) throw new InvalidOperationException(
            "Conflicting or incomplete Balrog prefab.");
        GameObject troll = PrefabManager.Instance.GetPrefab("Troll") ?? throw new InvalidOperationException(
            "Missing Troll locomotion chassis.");
        Material creature = null;
        // Headless servers skip the material search, and creature stays null when passed to
        // BalrogArt.Attach.
        if (!ServerPresentation.Headless)
        {
            // Searches every skinned renderer, including inactive ones, and picks the first
            // material whose supported Custom/Creature shader has all the listed properties.
            foreach (SkinnedMeshRenderer renderer in troll.GetComponentsInChildren<
                SkinnedMeshRenderer>(true))
                foreach (Material candidate in renderer.sharedMaterials)
                    if (candidate && candidate.shader && candidate.shader.isSupported &&
                        candidate.shader.name == "Custom/Creature" &&
                        candidate.HasProperty("_MainTex") && candidate.HasProperty("_Color") &&
                        candidate.HasProperty("_BumpMap") && candidate.HasProperty("_MetallicGlossMap") &&
                        candidate.HasProperty("_UseGlossmap") && candidate.HasProperty("_EmissionMap") &&
                        candidate.HasProperty("_EmissionColor"))
                    {
                        creature = candidate; break;
                    }
            if (!creature) throw new InvalidOperationException(
                "Loaded native creature shader unavailable for Balrog.");
            Debug.Log("Beyond Balrog inspected native donor: " + creature.name +
                "; shader=" + creature.shader.name + "; queue=" + creature.renderQueue +
                "; keywords=" + string.Join(",", creature.shaderKeywords) +
                "; albedo/normal/gloss/emission properties verified.");
        }
        // Jotunn clones Troll under the Balrog name. Any failure from here on is undone in the
        // catch below.
        GameObject root = PrefabManager.Instance.CreateClonedPrefab(Prefab, "Troll") ?? throw new InvalidOperationException(
            "Balrog chassis clone failed.");
        try
        {
        root.transform.localScale = Vector3.one;
        Humanoid body = root.GetComponent<Humanoid>();
        body.m_name = "Balrog"; body.m_group = "mellarel.beyond.balrog";
        body.m_faction = Character.Faction.Demon;
        body.m_health = 10000000f; body.m_boss = true; body.m_bossOrder = 0;
        body.m_bossEvent = ""; body.m_defeatSetGlobalKey = "";
        body.m_dreamCinematic = "";
        body.m_flying = false;
        body.m_deathAnimation = false; body.m_deathAnimationStartDelay = 0f;
        const float creatureSpeed = 3.0985427f;
        // Run, walk and base speed all share one value, so the Balrog moves at one speed.
        body.m_runSpeed = body.m_walkSpeed = body.m_speed = creatureSpeed;
        body.m_runTurnSpeed = body.m_turnSpeed = 210f; body.m_jumpForce = 0f;
        body.m_staggerDamageFactor = .2f; body.m_staggerWhenBlocked = false;
        // Default modifiers drop any resistances inherited from the Troll.
        body.m_damageModifiers = default;
        body.m_defaultItems = body.m_randomWeapon = body.m_randomArmor = body.m_randomShield = Array.Empty<GameObject>();
        body.m_randomSets = Array.Empty<Humanoid.ItemSet>(); body.m_randomItems = Array.Empty<Humanoid.RandomItem>();
        body.m_unarmedWeapon = null;
        // The controller must own the cloned EffectList lifetime; never share Troll's.
        body.m_hitEffects = new EffectList(); body.m_critHitEffects = new EffectList();
        body.m_backstabHitEffects = new EffectList(); body.m_deathEffects = new EffectList();
        body.m_jumpEffects = new EffectList(); body.m_slideEffects = new EffectList();
        body.m_flyingContinuousEffect = new EffectList();
        // Remove inherited species/progression/economic behaviours, not transform children.
        foreach (MonoBehaviour behaviour in root.GetComponentsInChildren<MonoBehaviour>(true))
            if (behaviour is SpawnAbility || behaviour.GetType().Name is "Tameable" or "FootStep" or
                "Procreation" or "Growup" or "SpawnOnDamaged" or "SpawnOnDeath" or "LevelEffects" or
                "CreatureSpawner" or "SpawnArea")
                Object.DestroyImmediate(behaviour);
        // Drops are cleared and disabled so killing the Balrog gives no loot.
        CharacterDrop drop = root.GetComponent<CharacterDrop>(); if (drop) { drop.m_drops.Clear(); drop.SetDropsEnabled(false); }
        // Donor geometry is detached before LODs, animators, audio, particles and lights are
        // disabled, so none of the Troll's presentation runs.
        AuthoredCreatureVisuals.DetachDonorGeometry(root);
        foreach (LODGroup lod in root.GetComponentsInChildren<LODGroup>(true)) lod.enabled = false;
        foreach (Animator animator in root.GetComponentsInChildren<Animator>(true)) animator.enabled = false;
        foreach (AudioSource source in root.GetComponentsInChildren<AudioSource>(true)) { source.playOnAwake = false; source.enabled = false; }
        foreach (ParticleSystem particles in root.GetComponentsInChildren<ParticleSystem>(true)) {
            var main = particles.main; main.playOnAwake = false;
            particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear); }
        foreach (Light light in root.GetComponentsInChildren<Light>(true)) light.enabled = false;
        CapsuleCollider capsule = root.GetComponent<CapsuleCollider>();
        // Direction 1 is the Y axis. A centre of 3.2 with height 6.4 puts the capsule's base at
        // the root and its top at 6.4.
        capsule.direction = 1; capsule.radius = 1.35f; capsule.height = 6.4f; capsule.center = new Vector3(0f, 3.2f, 0f);
        // The eye is reparented to the root, keeping its local position of 6.1 up and 1.1 forward.
        body.m_eye.SetParent(root.transform, false); body.m_eye.localPosition = new Vector3(0f, 6.1f, 1.1f);
        // A persistent ZNetView keeps the Balrog saved with the world.
        root.GetComponent<Rigidbody>().mass = 900f; root.GetComponent<ZNetView>().m_persistent = true;
        MonsterAI ai = root.GetComponent<MonsterAI>();
        ai.m_sleeping = false; ai.m_randomFly = false; ai.m_attackPlayerObjects = false;
        ai.m_consumeItems = new(); ai.m_avoidFire = false; ai.m_afraidOfFire = false;
        ai.m_jumpInterval = 0f; ai.m_hearRange = ai.m_viewRange = 60f; ai.m_viewAngle = 180f;
        ai.m_alertedMessage = ai.m_deathMessage = ai.m_spawnMessage = "";
        ai.m_alertedEffects = new(); ai.m_idleSound = new(); ai.m_wakeupEffects = new(); ai.m_sleepEffects = new();
        // Art is attached before the agent and effects components are added to the clone.
        BalrogArt.Attach(root, creature);
        root.AddComponent<BalrogAgent>();
        root.AddComponent<BalrogEffects>();
        EnemyPrefabRegistry.Register(root);
        // The template and ready flag are set only after every step above has succeeded.
        _template = root;
        _ready = true;
        _failure = "";
        }
        catch (Exception clone)
        {
            // Records the reason for Status, then removes both the Jotunn prefab and the clone
            // before rethrowing.
            _failure = clone.Message;
            PrefabManager.Instance.DestroyPrefab(Prefab);
            if (root) Object.DestroyImmediate(root);
            throw;
        }
    }
    [HarmonyPatch(typeof(MonsterAI), "UpdateAI")] static class AuthoredAi
    {
        private static bool Prefix(MonsterAI __instance, float dt, ref bool __result)
        {
            if (!Is(__instance.GetComponent<Character>())) return true;
            // Skips MonsterAI.UpdateAI for the Balrog and lets BalrogAgent drive it, reporting the
            // update as handled.
            __instance.GetComponent<BalrogAgent>().Drive(dt); __result = true; return false;
        }
    }
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))] static class NoDonorAttack
    {
        private static bool Prefix(Humanoid __instance, ref bool __result)
        {
            // Native attack start always fails for the Balrog.
            if (!Is(__instance)) return true; __result = false; return false;
        }
    }
    [HarmonyPatch(typeof(Character), nameof(Character.CanMove))] static class AuthoredMovement
    {
        private static bool Prefix(Character __instance, ref bool __result)
        {
            if (!Is(__instance)) return true;
            // Movement depends only on being alive with positive health, ignoring the usual
            // movement checks.
            __result = !__instance.IsDead() && __instance.GetHealth() > 0; return false;
        }
    }
    [HarmonyPatch(typeof(Character), nameof(Character.IsStaggering))]
    static class NoDonorStaggerState
    {
        private static void Postfix(Character __instance, ref bool __result)
        {
            // The Balrog never reports itself as staggering.
            if (Is(__instance)) __result = false;
        }
    }
    [HarmonyPatch(typeof(Character), "RPC_Stagger")]
    static class NoDonorStagger
    {
        private static bool Prefix(Character __instance)
        {
            // Interruptions enter BalrogAgent through HitData.Stagger().
            return !Is(__instance);
        }
    }
    internal static string Status()
    {
        GameObject registered = ZNetScene.instance
            ? ZNetScene.instance.GetPrefab(Prefab.GetStableHashCode()) : null;
        // Registered means the network scene holds this exact template object with its
        // BalrogAgent. A prepared template not yet in the scene reports waiting, and a failed
        // build reports the recorded reason.
        return "Balrog development encounter: " + (_ready && registered && registered == _template && registered.GetComponent<BalrogAgent>()
            ? "registered; spawn Beyond_Balrog on copied Local outdoor test ground. No item or progression rewards." : _ready
            ? "asset prepared; waiting for world network registration. Do not spawn yet."
            : "unavailable; " + _failure + ". Do not spawn.");
    }
}
