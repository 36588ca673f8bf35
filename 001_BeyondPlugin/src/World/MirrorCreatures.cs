/*
 * Builds and runs the mirror enemy. Register strips a clone of the native player rig down to a
 * networked Humanoid, gives it MonsterAI settings copied from the Skeleton prefab, and adds a
 * MirrorAgent. Item and CopyAttack make detached copies of equipment and attacks with costs, side
 * effects and scaling removed, and ValidateWeapon rejects weapons a mirror cannot reproduce.
 * Harmony patches hand AI updates, appearance and projectile aim to the agent. Mirror projectiles
 * carry their shooter in their ZDO, and target checks read that so shots land only while the
 * shooter lives and the target is eligible.
 */
using System;
using Beyond.Core;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Beyond.Plugin.World;

internal static class MirrorCreatures
{
    /// <summary>
    /// Key prefixes every ZDO key written here, namely "shot" and "actor" on projectiles.
    /// </summary>
    internal const string Prefab = "Beyond_PlayerReflection"; internal const string Key = "mellarel.beyond.mirror.";
    internal static bool IsPrefab(int hash) => hash == Prefab.GetStableHashCode();
    /// <summary>
    /// Needs a MirrorAgent, a valid network view and a ZDO with this prefab's hash; a null or
    /// unsynced body gives false.
    /// </summary>
    internal static bool Is(Character? body) => body != null && body.GetComponent<MirrorAgent>() != null && body.GetComponent<ZNetView>() is { } view && view.IsValid() && IsPrefab(view.GetZDO().GetPrefab());
    /// <summary>
    /// Used by Item to shallow-copy shared item data.
    /// </summary>
    private static readonly System.Reflection.MethodInfo Memberwise = AccessTools.Method(typeof(object), "MemberwiseClone")!;
    // Native Player is only a real-time complete-equipment rig. Stateful components
    // would unlock controls (PlayerController), footsteps (FootStep) or cloth shelter.
    internal static void Register() => EnemyPrefabRegistry.Prepare(Prefab, "Player", clone =>
    {
        // GetFields with Public|Instance also returns inherited Character fields. Their values are
        // read before the Player component is destroyed and are then written onto the new
        // Humanoid, so it keeps the rig's setup.
        Player source = clone.GetComponent<Player>() ?? throw new InvalidOperationException("Native Player rig is unavailable.");
        var fields = typeof(Humanoid).GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
        var values = new object?[fields.Length]; for (int i = 0; i < fields.Length; i++) values[i] = fields[i].GetValue(source);
        foreach (MonoBehaviour component in clone.GetComponents<MonoBehaviour>())
            if (component is not (ZNetView or ZSyncTransform or ZSyncAnimation or VisEquipment)) Object.DestroyImmediate(component);
        Humanoid npc = clone.AddComponent<Humanoid>();
        for (int i = 0; i < fields.Length; i++) fields[i].SetValue(npc, values[i]);
        MonsterAI navigation = PrefabManager.Instance.GetPrefab("Skeleton")?.GetComponent<MonsterAI>() ?? throw new InvalidOperationException("Native NPC navigation is unavailable.");
        // MonsterAI.UpdateAI is the native navigation, climbing, jump, stuck and
        // water loop. Reproducing a subset here caused endless jump probing.
        MonsterAI ai = clone.AddComponent<MonsterAI>();
        foreach (var field in typeof(MonsterAI).GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public)) field.SetValue(ai, field.GetValue(navigation));
        // The skeleton's copied behaviour loses sleep, hunting, flight, fire avoidance, messages,
        // effects, idle sound and consumables.
        ai.m_sleeping = false; ai.m_enableHuntPlayer = ai.m_attackPlayerObjects = ai.m_randomFly = ai.m_afraidOfFire = ai.m_avoidFire = false;
        ai.m_deathMessage = ai.m_alertedMessage = ai.m_spawnMessage = ""; ai.m_alertedEffects = new(); ai.m_wakeupEffects = new(); ai.m_sleepEffects = new(); ai.m_idleSound = new(); ai.m_consumeItems = [];
        npc.m_name = "Reflection"; npc.m_group = Prefab; npc.m_faction = Character.Faction.Demon; npc.m_health = 1000f;
        npc.m_boss = false; npc.m_bossEvent = npc.m_defeatSetGlobalKey = npc.m_dreamCinematic = "";
        // Default and random equipment lists are emptied, so the body brings no items of its own.
        npc.m_defaultItems = npc.m_randomWeapon = npc.m_randomShield = npc.m_randomArmor = []; npc.m_randomSets = []; npc.m_randomItems = [];
        npc.m_unarmedWeapon = null; npc.m_deathEffects = new(); npc.m_deathAnimation = true; npc.m_damageModifiers = new();
        npc.m_staggerDamageFactor = 0.15f; npc.m_speed = npc.m_walkSpeed = 2f; npc.m_runSpeed = 5f; npc.m_turnSpeed = npc.m_runTurnSpeed = 180f;
        VisEquipment visual = clone.GetComponent<VisEquipment>(); visual.m_playerComponent = null; visual.m_isPlayer = true; visual.m_randomModelIndex = false;
        // A non-persistent view keeps the mirror out of the saved world.
        clone.GetComponent<ZNetView>().m_persistent = false;
        // Remove every known stateful rig once more after all native components are present.
        foreach (MonoBehaviour component in clone.GetComponentsInChildren<MonoBehaviour>(true))
        {
            // Matching by type name also reaches child objects and inactive components, which the
            // root-only pass above skipped.
            string name = component.GetType().Name;
            if (name == "PlayerClothWindShelter" || name == "PlayerController" || name == "FootStep") Object.DestroyImmediate(component);
        }
        clone.AddComponent<MirrorAgent>();
    });

    /// <summary>
    /// A weapon passes only if MirrorSnapshot counts it as a combat weapon, it does not loop, and
    /// it attacks horizontally, vertically, by projectile or by area. Projectile attacks also need
    /// a projectile prefab or an ammo type, and any projectile prefab must have a Projectile
    /// component. Each failure throws with the item name.
    /// </summary>
    internal static void ValidateWeapon(ItemDrop.ItemData item)
    {
        Attack attack = item.m_shared.m_attack;
        bool supported = MirrorSnapshot.CombatWeapon(item) && !attack.m_loopingAttack && attack.m_attackType is Attack.AttackType.Horizontal or Attack.AttackType.Vertical or Attack.AttackType.Projectile or Attack.AttackType.Area;
        if (!supported || (attack.m_attackType == Attack.AttackType.Projectile && attack.m_attackProjectile == null && string.IsNullOrEmpty(item.m_shared.m_ammoType)))
            throw new InvalidOperationException("This weapon has no supported direct mirror attack: " + item.m_shared.m_name + ". Summon, healing and continuous abilities are not copied.");
        if (attack.m_attackProjectile != null && attack.m_attackProjectile.GetComponent<Projectile>() == null)
            throw new InvalidOperationException("This weapon uses a specialised projectile that mirrors cannot safely copy: " + item.m_shared.m_name);
    }

    internal static ItemDrop.ItemData Item(string name, int quality, int variant)
    {
        GameObject? prefab = PrefabManager.Instance.GetPrefab(name);
        ItemDrop.ItemData? source = prefab?.GetComponent<ItemDrop>()?.m_itemData;
        if (source == null) throw new InvalidOperationException("Mirror equipment is not registered: " + name);
        ItemDrop.ItemData item = source.Clone();
        // ObjectDB clones must not mutate shared prefab shared-data.
        item.m_shared = (ItemDrop.ItemData.SharedData)Memberwise.Invoke(source.m_shared, null)!;
        // The copy gets its own empty, ordinal custom data.
        item.m_customData = new(StringComparer.Ordinal);
        item.m_quality = quality; item.m_variant = variant; item.m_stack = 1;
        // Status effects, on-hit spawns and durability are removed, armour is zeroed and per-level
        // damage is reset, so the copy defends nothing and triggers nothing extra.
        item.m_shared.m_equipStatusEffect = item.m_shared.m_setStatusEffect = item.m_shared.m_attackStatusEffect = null;
        item.m_shared.m_spawnOnHit = item.m_shared.m_spawnOnHitTerrain = null;
        item.m_shared.m_useDurability = false;
        item.m_shared.m_armor = item.m_shared.m_armorPerLevel = 0f;
        item.m_shared.m_damagesPerLevel = new();
        return item;
    }

    /// <summary>Keeps the copied projectile while removing disruptive on-hit effects.</summary>
    internal static Attack CopyAttack(Attack source)
    {
        // Costs, adrenaline, health return, self-kill, item use, terrain and friendly hits,
        // spawns, reload and draw are all cleared, and multipliers are set back to 1.
        Attack attack = source.Clone();
        attack.m_attackStamina = attack.m_attackEitr = attack.m_attackHealth = attack.m_attackHealthPercentage = 0f;
        attack.m_attackUseAdrenaline = attack.m_attackHealthReturnHit = attack.m_attackEitrAdd = 0f;
        attack.m_attackKillsSelf = attack.m_consumeItem = attack.m_hitTerrain = attack.m_hitFriendly = false;
        attack.m_spawnOnHit = attack.m_spawnOnTrigger = null;
        attack.m_requiresReload = attack.m_bowDraw = attack.m_loopingAttack = false;
        attack.m_damageMultiplier = attack.m_lastChainDamageMultiplier = 1f;
        // Native chain animations are named 0, 1, 2... while m_attackChainLevels
        // is zero for one-animation weapons. Add Animator's suffix only for a
        // real chain.
        if (attack.m_attackChainLevels > 1) { attack.m_attackAnimation += "0"; attack.m_attackRandomAnimations = 0; }
        attack.m_attackChainLevels = 0;
        attack.m_damageMultiplierPerMissingHP = attack.m_damageMultiplierByTotalHealthMissing = 0f;
        attack.m_selfDamage = 0;
        attack.m_projectiles = 1; attack.m_projectileBursts = 1; attack.m_hitThroughWalls = false;
        attack.m_harvest = attack.m_snowShovel = attack.m_attach = false;
        return attack;
    }

    /// <summary>
    /// True only when the projectile's valid ZDO carries the shot flag set by the Setup postfix.
    /// </summary>
    internal static bool MirrorShot(Projectile projectile)
    {
        ZNetView? view = projectile.GetComponent<ZNetView>();
        return view != null && view.IsValid() && view.GetZDO().GetBool(Key + "shot");
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
    private static class RememberWeapon
    {
        private static void Postfix(Humanoid __instance, ItemDrop.ItemData item, bool __result)
        { if (__result && __instance is Player player) MirrorSnapshot.Remember(player, item); }
    }

    [HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.UpdateAI))]
    private static class Drive
    {
        /// <summary>
        /// For a body with a MirrorAgent, native UpdateAI is skipped and the agent drives itself
        /// with the frame delta, reporting true. Every other MonsterAI runs unchanged.
        /// </summary>
        private static bool Prefix(MonsterAI __instance, float dt, ref bool __result)
        {
            MirrorAgent? agent = __instance.GetComponent<MirrorAgent>(); if (agent == null) return true;
            agent.Drive(dt); __result = true; return false;
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.SetupVisEquipment))]
    private static class Appearance
    { private static void Postfix(Humanoid __instance, VisEquipment visEq) { __instance.GetComponent<MirrorAgent>()?.Appearance(visEq); } }

    [HarmonyPatch(typeof(Projectile), nameof(Projectile.Setup))]
    private static class Projectiles
    {
        /// <summary>
        /// Before Setup, a mirror shot drops its spawned-only damage rule and all spawns, and hits
        /// each area target only once.
        /// </summary>
        private static void Prefix(Projectile __instance, Character owner)
        {
            if (!Is(owner)) return;
            __instance.m_onlySpawnedProjectilesDealDamage = false;
            __instance.m_spawnItem = null; __instance.m_spawnOnHit = null;
            __instance.m_respawnItemOnHit = __instance.m_spawnOnTtl = false;
            // A replicated beam/flame projectile must not keep damaging placed
            // objects every physics frame after its first damage check.
            __instance.m_aoeMaxHitOnce = true;
            __instance.m_randomSpawnOnHit = [];
        }

        private static void Postfix(Projectile __instance, Character owner)
        {
            if (!Is(owner)) return;
            // The spawn fields are cleared again now that Setup has run. A ttl of 20 becomes 8,
            // and one of 0 becomes 0.1. The ZDO stores the shot flag and the shooter's id for
            // later target checks, and the agent tracks the projectile.
            __instance.m_spawnItem = null; __instance.m_spawnOnHit = null;
            __instance.m_respawnItemOnHit = __instance.m_spawnOnTtl = false;
            __instance.m_randomSpawnOnHit = [];
            __instance.m_ttl = Mathf.Clamp(__instance.m_ttl, .1f, 8f);
            ZNetView view = __instance.GetComponent<ZNetView>();
            if (view != null && view.IsValid()) { view.GetZDO().Set(Key + "shot", true); view.GetZDO().Set(Key + "actor", owner.GetZDOID()); }
            owner.GetComponent<MirrorAgent>().Track(__instance);
        }
    }

    [HarmonyPatch(typeof(Projectile), nameof(Projectile.IsValidTarget))]
    private static class ProjectileTargets
    {
        /// <summary>
        /// Only narrows targets that were already accepted, and only for tagged shots. The shooter
        /// comes from the stored actor id, and the hit stands only if that ZDO is a mirror with
        /// health above zero, a live loaded body exists and MirrorEncounter.Eligible agrees. The
        /// player is taken from the target or its parent and may be null.
        /// </summary>
        private static void Postfix(Projectile __instance, IDestructible destr, ref bool __result)
        {
            if (!__result || !MirrorShot(__instance)) return;
            ZNetView view = __instance.GetComponent<ZNetView>();
            ZDO? zdo = ZDOMan.instance.GetZDO(view.GetZDO().GetZDOID(Key + "actor"));
            Player? player = destr as Player ?? (destr as Component)?.GetComponentInParent<Player>();
            MirrorAgent? shooter = zdo == null ? null : ZNetScene.instance.FindInstance(zdo.m_uid)?.GetComponent<MirrorAgent>();
            Character? body = shooter == null ? null : shooter.GetComponent<Character>();
            __result = zdo != null && IsPrefab(zdo.GetPrefab()) && zdo.GetFloat(ZDOVars.s_health) > 0
                && body != null && !body.IsDead() && body.GetHealth() > 0 && MirrorEncounter.Eligible(player, zdo);
        }
    }

    // Preserve only the copied committed aim; the spawn offsets stay native.
    [HarmonyPatch(typeof(Attack), nameof(Attack.GetProjectileSpawnPoint))]
    private static class CommittedProjectileAim
    { private static void Postfix(Humanoid ___m_character, ref Vector3 aimDir) { MirrorAgent? agent = ___m_character?.GetComponent<MirrorAgent>(); if (agent != null) aimDir = agent.CommittedAim; } }
}
