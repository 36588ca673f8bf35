/*
 * Rewrites creature loadouts into registered weapon clones whose attacks have their spawn outputs
 * removed. It also builds reduced projectile clones, both for those weapons and for player-image
 * attacks. SanitizeWeapons strips spawning behaviours and passes every loadout slot through
 * Weapon, which clones the item, rebuilds its attacks through SafeAttack and registers the clone
 * in ObjectDB and ZNetScene; ValidateLoadout later rechecks those registrations.
 * PrepareMirrorAttack and MirrorProjectile make a separate family of player-image projectile
 * clones, and FreezeMirrorEffects gives them private EffectList copies whose unsupported entries
 * are disabled. The static Registered set, the pending and source maps and the Active handle lists
 * are shared by all these paths, so the same id is resolved the same way from any caller. A
 * Harmony postfix on Projectile.Setup tags live projectiles of managed creatures with their run,
 * and TrackRunEffect and Cleanup bound and then destroy those network objects.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Beyond.Plugin.Integration;

// Runtime-only boundary for native Valheim combat outputs.
internal static class BeyondCombatEffects
{
    /// <summary>
    /// Reflected object.MemberwiseClone, used for shallow copies of SharedData and EffectData;
    /// reference fields in a copy still point at the source's objects, which is why attacks and
    /// effect lists are assigned fresh objects afterwards instead of being edited in place.
    /// </summary>
    private static readonly MethodInfo Copy = AccessTools.Method(typeof(object), "MemberwiseClone")!;
    /// <summary>
    /// Ids whose creation ran to completion. A prefab found under an id that is not in this set is
    /// treated as incomplete or foreign and causes a throw.
    /// </summary>
    private static readonly HashSet<string> Registered = new(StringComparer.Ordinal);
    /// <summary>
    /// CustomItems created but not yet accepted by ItemManager.AddItem, kept so a later request for
    /// the same id reuses the existing clone instead of constructing a second one.
    /// </summary>
    private static readonly Dictionary<string, CustomItem> PendingWeapons = new(StringComparer.Ordinal);
    /// <summary>
    /// Per run string, the ZDOIDs of tracked projectiles; TrackRunEffect caps each list at 128
    /// entries.
    /// </summary>
    private static readonly Dictionary<string, List<ZDOID>> Active = new(StringComparer.Ordinal);
    /// <summary>
    /// Player-image projectile id mapped to the source prefab it was cloned from; the count also
    /// caps the total number of such clones at 128.
    /// </summary>
    private static readonly Dictionary<string, GameObject> MirrorSources = new(StringComparer.Ordinal);
    /// <summary>
    /// Jotunn's PrefabContainer read by reflection; it is null if the property does not exist, and
    /// MirrorProjectile then refuses to clone anything.
    /// </summary>
    private static readonly PropertyInfo? MirrorPrefabContainer = typeof(PrefabManager).GetProperty(
        "PrefabContainer", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
    /// <summary>
    /// Matched by short type name only; each use also requires the component's assembly to be the
    /// one that defines Character.
    /// </summary>
    private static readonly HashSet<string> MirrorVisualScripts = new(StringComparer.Ordinal)
    {
        "LightFlicker", "LightLod", "ZSFX", "EffectFade", "ParticleLinger",
        "ParticleIntensityScaler", "CamShaker", "RandomAnimation", "Billboard", "LodFadeInOut",
    };
    /// <summary>
    /// Verdict per effect prefab (true means it may stay enabled), holding at most 512 entries
    /// until ClearMirrorEffectValidation.
    /// </summary>
    private static readonly Dictionary<GameObject, bool> MirrorEffects = new();
    private static readonly Dictionary<Type, FieldInfo[]> MirrorEffectFields = new();
    /// <summary>
    /// Set when the verdict cache is full, so the warning is logged once until the cache is
    /// cleared.
    /// </summary>
    private static bool _mirrorEffectSaturated;

    /// <summary>
    /// A null array becomes an empty one, so the result is never null; null elements pass through
    /// Weapon unchanged and stay null.
    /// </summary>
    internal static GameObject[] Weapons(GameObject[]? items) =>
        Array.ConvertAll(items ?? Array.Empty<GameObject>(), Weapon);

    public static void SanitizeWeapons(GameObject creature)
    {
        // Creatures without a Humanoid are left untouched.
        var humanoid = creature.GetComponent<Humanoid>();
        if (humanoid == null) return;
        // Includes inactive children. Components are matched either as SpawnAbility or by short
        // type name, so a type with one of those names from any assembly is destroyed too.
        foreach (var behaviour in creature.GetComponentsInChildren<MonoBehaviour>(true))
            if (behaviour is SpawnAbility
                || behaviour.GetType().Name is "SpawnOnDamaged" or "SpawnOnDeath"
                or "CreatureSpawner" or "SpawnArea" or "Procreation" or "Growup")
                UnityEngine.Object.DestroyImmediate(behaviour);
        // Each loadout array is replaced by a new one, and sets and random items are rebuilt as
        // new objects keeping their names and chances, so the original arrays are never modified.
        humanoid.m_defaultItems = Weapons(humanoid.m_defaultItems);
        humanoid.m_randomWeapon = Weapons(humanoid.m_randomWeapon);
        humanoid.m_randomSets = Array.ConvertAll(humanoid.m_randomSets ?? Array.Empty<Humanoid.ItemSet>(),
            set => new Humanoid.ItemSet { m_name = set.m_name, m_items = Weapons(set.m_items) });
        humanoid.m_randomItems = Array.ConvertAll(humanoid.m_randomItems ?? Array.Empty<Humanoid.RandomItem>(),
            item => new Humanoid.RandomItem { m_prefab = Weapon(item.m_prefab), m_chance = item.m_chance });
        // The unarmed weapon already has an ItemDrop, so Weapon returns either its clone or the
        // same object, and both carry an ItemDrop.
        if (humanoid.m_unarmedWeapon != null)
            humanoid.m_unarmedWeapon = Weapon(humanoid.m_unarmedWeapon.gameObject).GetComponent<ItemDrop>();
    }

    public static void ValidateLoadout(GameObject creature)
    {
        // Throws on the first slot that fails, and also if no slot holds a weapon; a creature
        // without a Humanoid passes without checks.
        var humanoid = creature.GetComponent<Humanoid>();
        if (humanoid == null)
            return;
        var weapons = 0;
        void Check(GameObject? item)
        {
            if (item == null) return;
            var drop = item.GetComponent<ItemDrop>();
            // Slots without an ItemDrop, or whose item is not a weapon, neither count nor get
            // checked.
            if (drop == null || !drop.m_itemData.IsWeapon()) return;
            weapons++;
            // Prefixed weapons must be in Registered and resolve by name in the current ObjectDB
            // to this exact object.
            if (item.name.StartsWith("mellarel.beyond.weapon.", StringComparison.Ordinal))
            {
                EnsureWeaponRegistered(item);
                if (ObjectDB.instance.GetItemPrefab(item.name) != item)
                    throw new InvalidOperationException("Beyond weapon absent from current ObjectDB: " + item.name);
            }
            foreach (var attack in new[] { drop.m_itemData.m_shared.m_attack, drop.m_itemData.m_shared.m_secondaryAttack })
            {
                var projectile = attack.m_attackProjectile;
                // && binds tighter than ||, so only projectiles carrying the projectile or support
                // prefix are checked; null or unprefixed ones are skipped.
                if (projectile == null
                    || !projectile.name.StartsWith("mellarel.beyond.projectile.", StringComparison.Ordinal)
                    && !projectile.name.StartsWith("mellarel.beyond.support.", StringComparison.Ordinal))
                    continue;
                // A missing scene counts as a failure here, unlike EnsureWeaponRegistered, which
                // simply returns when no scene exists.
                if (ZNetScene.instance == null
                    || ZNetScene.instance.GetPrefab(projectile.name.GetStableHashCode()) != projectile)
                    throw new InvalidOperationException("Beyond projectile absent from current scene: " + projectile.name);
            }
        }
        // These loops read the arrays directly; after SanitizeWeapons each of them is non-null.
        foreach (var item in humanoid.m_defaultItems) Check(item);
        foreach (var item in humanoid.m_randomWeapon) Check(item);
        foreach (var set in humanoid.m_randomSets) foreach (var item in set.m_items) Check(item);
        foreach (var item in humanoid.m_randomItems) Check(item.m_prefab);
        if (humanoid.m_unarmedWeapon != null) Check(humanoid.m_unarmedWeapon.gameObject);
        if (weapons == 0)
            throw new InvalidOperationException("Beyond creature has no combat loadout: " + creature.name);
    }

    private static GameObject Weapon(GameObject source)
    {
        // A null source, or one without an ItemDrop, is returned as it is.
        var drop = source?.GetComponent<ItemDrop>();
        if (drop == null) return source!;
        // The id is the fixed prefix plus the source name. For example, source "X" gives
        // "mellarel.beyond.weapon.X".
        var id = "mellarel.beyond.weapon." + source.name;
        // An existing prefab under this id is either complete (it is in Registered and is reused)
        // or pending with this very prefab (the work resumes); any other case throws.
        var existing = PrefabManager.Instance.GetPrefab(id);
        if (existing != null)
        {
            if (Registered.Contains(id))
            {
                EnsureWeaponRegistered(existing);
                return existing;
            }
            if (!PendingWeapons.TryGetValue(id, out var pending) || pending.ItemPrefab != existing)
                throw new InvalidOperationException("Incomplete/conflicting Beyond weapon: " + id);
        }
        if (!PendingWeapons.TryGetValue(id, out var item))
        {
            // The CustomItem is cloned from the prefab named source.name, and the check fails when
            // that name yields no item prefab.
            item = new CustomItem(id, source.name);
            if (item.ItemPrefab == null || item.ItemPrefab.GetComponent<ItemDrop>() == null)
                throw new InvalidOperationException("Missing Beyond weapon clone source: " + source.name);
            PendingWeapons.Add(id, item);
        }
        var target = item.ItemPrefab;
        var targetDrop = target.GetComponent<ItemDrop>();
        // Item data is cloned and then given a MemberwiseClone of SharedData, so the edits below
        // change the copy and not the source item's shared data; m_dropPrefab points at the clone.
        targetDrop.m_itemData = drop.m_itemData.Clone();
        targetDrop.m_itemData.m_dropPrefab = target;
        targetDrop.m_itemData.m_shared =
            (ItemDrop.ItemData.SharedData)Copy.Invoke(drop.m_itemData.m_shared, null)!;
        // SafeAttack receives the source's shared data, not the copy being built.
        targetDrop.m_itemData.m_shared.m_attack =
            SafeAttack(drop.m_itemData.m_shared.m_attack, source.name, drop.m_itemData.m_shared);
        targetDrop.m_itemData.m_shared.m_secondaryAttack =
            SafeAttack(drop.m_itemData.m_shared.m_secondaryAttack, source.name, drop.m_itemData.m_shared);
        targetDrop.m_itemData.m_shared.m_spawnOnHit = null;
        targetDrop.m_itemData.m_shared.m_spawnOnHitTerrain = null;
        // If AddItem fails, the id stays in PendingWeapons and is not added to Registered, so a
        // later call for the same source retries with the same CustomItem.
        if (!ItemManager.Instance.AddItem(item))
            throw new InvalidOperationException("Beyond weapon item registration failed: " + id);
        Registered.Add(id);
        PendingWeapons.Remove(id);
        EnsureWeaponRegistered(target);
        return target;
    }

    private static void EnsureWeaponRegistered(GameObject weapon)
    {
        // Only names with the weapon prefix that are already in Registered are accepted.
        var id = weapon.name;
        if (!id.StartsWith("mellarel.beyond.weapon.", StringComparison.Ordinal) || !Registered.Contains(id))
            throw new InvalidOperationException("Refusing foreign/incomplete Beyond weapon registration: " + id);
        var objectDb = ObjectDB.instance;
        var scene = ZNetScene.instance;
        // With no ObjectDB or scene, nothing is registered and no error is raised.
        if (objectDb == null || scene == null)
            return;
        var hash = id.GetStableHashCode();
        var byDb = objectDb.GetItemPrefab(hash);
        var byScene = scene.GetPrefab(hash);
        // Both lookups use the stable hash of the name; another object already stored under that
        // hash in either place is a conflict.
        if ((byDb != null && byDb != weapon) || (byScene != null && byScene != weapon))
            throw new InvalidOperationException("Conflicting live Beyond weapon registry entry: " + id);
        // ItemManager rejects repeated DB registration. If the DB already owns this row, its scene clone
        // may still be absent because weapons can be requested after spawn setup.
        if (byDb == null)
            ItemManager.Instance.RegisterItemInObjectDB(weapon);
        if (scene.GetPrefab(hash) == null)
            PrefabManager.Instance.RegisterToZNetScene(weapon);
        // Both registries are re-read to confirm that each now resolves the hash to this exact
        // weapon.
        if (objectDb.GetItemPrefab(hash) != weapon || scene.GetPrefab(hash) != weapon)
            throw new InvalidOperationException("Beyond weapon registration did not reach current DB/scene: " + id);
    }

    internal static void ClearMirrorEffectValidation()
    {
        // After this, the next FreezeMirrorEffects call inspects every effect prefab again and may
        // warn about saturation again.
        MirrorEffects.Clear();
        _mirrorEffectSaturated = false;
    }

    // EffectList values are mutable, stale, or scene-local. A supported visual-only effect is therefore
    // cloned and frozen below; unsupported effects are disabled in the new list while its combat parent
    // remains intact.
    internal static void FreezeMirrorEffects(object owner)
    {
        var type = owner.GetType();
        // Exact type comparison, so subclasses of the three owner types are rejected.
        if (type != typeof(Attack) && type != typeof(ItemDrop.ItemData.SharedData) && type != typeof(Projectile))
            throw new InvalidOperationException("Unsupported player-image effect owner.");
        // The public instance fields of type EffectList are found once per owner type and cached.
        if (!MirrorEffectFields.TryGetValue(type, out var fields))
        {
            var found = new List<FieldInfo>();
            foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public))
                if (field.FieldType == typeof(EffectList))
                    found.Add(field);
            fields = found.ToArray();
            MirrorEffectFields.Add(type, fields);
        }
        foreach (var field in fields)
        {
            // Null fields are skipped and stay null.
            if (field.GetValue(owner) is not EffectList source)
                continue;
            // Fields are replaced one at a time, so a throw here leaves the fields already
            // processed on this owner holding their frozen lists.
            if (source.m_effectPrefabs.Length > 32)
                throw new InvalidOperationException("Player-image effect list exceeds its finite bound.");
            // The owner gets a new list of the same length, so it no longer shares the source list
            // with other holders of it.
            var frozen = new EffectList { m_effectPrefabs = new EffectList.EffectData[source.m_effectPrefabs.Length] };
            for (var i = 0; i < frozen.m_effectPrefabs.Length; i++)
            {
                var original = source.m_effectPrefabs[i] ?? throw new InvalidOperationException("Player-image effect list has an invalid entry.");
                // Each entry is shallow-copied, so disabling it below leaves the source entry
                // enabled.
                var data = (EffectList.EffectData)Copy.Invoke(original, null)!;
                frozen.m_effectPrefabs[i] = data;
                var prefab = data.m_prefab;
                // Entries that are disabled or have no prefab are copied unchanged.
                if (!data.m_enabled || prefab == null)
                    continue;
                if (!MirrorEffects.TryGetValue(prefab, out var supported))
                {
                    // Once 512 verdicts are cached, an unseen prefab is disabled without
                    // inspection and is not cached; prefabs already judged keep their verdict.
                    if (MirrorEffects.Count >= 512)
                    {
                        if (!_mirrorEffectSaturated)
                            Debug.LogWarning("Beyond player-image cosmetic cache is full; additional unvalidated effects are omitted, retaining supported weapon combat.");
                        _mirrorEffectSaturated = true;
                        data.m_enabled = false;
                        continue;
                    }
                    // Bound descendants in Unity hierarchy.
                    supported = prefab.GetComponentsInChildren<Transform>(true).Length <= 128;
                    var behaviours = prefab.GetComponentsInChildren<MonoBehaviour>(true);
                    supported &= behaviours.Length <= 64;
                    foreach (var behaviour in behaviours)
                    {
                        // Native networking, timed destruction and visual components are accepted;
                        // arbitrary component capabilities remain unsupported.
                        var isSupported = behaviour != null && behaviour.GetType().Assembly == typeof(Character).Assembly
                            && (behaviour is ZNetView or ZSyncTransform or TimedDestruction
                                || MirrorVisualScripts.Contains(behaviour.GetType().Name));
                        supported &= isSupported;
                    }
                    MirrorEffects.Add(prefab, supported);
                    if (!supported)
                        Debug.LogWarning("Beyond player-image cosmetic effect omitted: " + prefab.name + "; unsupported visual-only hierarchy.");
                }
                if (!supported)
                    data.m_enabled = false;
            }
            // The frozen list is assigned even when every entry in it ended up disabled.
            field.SetValue(owner, frozen);
        }
    }

    internal static Attack PrepareMirrorAttack(Attack source, string weapon, ItemDrop.ItemData.SharedData shared)
    {
        // The clone has its spawn-on-trigger and spawn-on-hit outputs cleared before the
        // projectile is checked.
        var result = source.Clone();
        result.m_spawnOnTrigger = result.m_spawnOnHit = null;
        var projectile = result.m_attackProjectile;
        // The root must hold a component of exactly type Projectile (not a subclass) and a
        // ZNetView, and the whole hierarchy must contain exactly one Projectile.
        if (projectile == null || projectile.GetComponent<Projectile>()?.GetType() != typeof(Projectile)
            || projectile.GetComponent<ZNetView>() == null)
            throw new InvalidOperationException("Player-image weapon lacks a reviewed direct native Projectile: " + weapon);
        if (projectile.GetComponentsInChildren<Projectile>(true).Length != 1)
            throw new InvalidOperationException("Player-image weapon has an unsupported nested projectile: " + weapon);
        result.m_attackProjectile = MirrorProjectile(projectile, false);
        return result;
    }

    private static GameObject MirrorProjectile(GameObject source, bool impact)
    {
        // The impact segment makes a source used both as a shot and as a spawn-on-hit yield two
        // separate clones.
        var id = "mellarel.beyond.projectile.player-image." + (impact ? "impact." : "") + source.name;
        var existing = PrefabManager.Instance.GetPrefab(id);
        GameObject clone;
        if (existing != null)
        {
            // A reused clone must be complete and must have been cloned from this same source
            // object.
            if (!Registered.Contains(id) || !MirrorSources.TryGetValue(id, out var original) || original != source)
                throw new InvalidOperationException("Conflicting player-image projectile source: " + id);
            clone = existing;
        }
        else
        {
            // Limits: fewer than 128 existing player-image clones, at most 128 Transforms, at most
            // 64 MonoBehaviours, a ZNetView on the root, and at most one ZNetView in total (eight
            // for impact clones).
            if (MirrorSources.Count >= 128
                || source.GetComponentsInChildren<Transform>(true).Length > 128
                || source.GetComponentsInChildren<MonoBehaviour>(true).Length > 64
                || source.GetComponent<ZNetView>() == null
                || source.GetComponentsInChildren<ZNetView>(true).Length > (impact ? 8 : 1))
                throw new InvalidOperationException("Player-image projectile exceeds its finite native hierarchy bound.");
            // The clone is created under Jotunn's prefab container; requiring it to be inactive
            // means the clone's scripts stay inactive while they are stripped below.
            if (MirrorPrefabContainer?.PropertyType != typeof(GameObject)
                || MirrorPrefabContainer.GetValue(PrefabManager.Instance) is not GameObject container
                || container.activeInHierarchy)
                throw new InvalidOperationException("Player-image projectile sanitation requires Jotunn's inactive prefab container.");
            clone = PrefabManager.Instance.CreateClonedPrefab(id, source);
            try
            {
                foreach (var behaviour in clone.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    if (behaviour == null)
                        throw new InvalidOperationException("Player-image projectile has a missing native script.");
                    // && binds tighter than ||, so the root-object rule applies only to ZNetView
                    // and ZSyncTransform. Projectile is kept only on shot clones and
                    // TimedDestruction only on impact clones, and everything must come from the
                    // game's assembly. Failing components are destroyed, not rejected.
                    var supported = behaviour.GetType().Assembly == typeof(Character).Assembly
                        && (behaviour is ZNetView or ZSyncTransform && behaviour.gameObject == clone
                            || (behaviour is Projectile && !impact)
                            || (behaviour is TimedDestruction && impact)
                            || MirrorVisualScripts.Contains(behaviour.GetType().Name));
                    if (!supported)
                        UnityEngine.Object.DestroyImmediate(behaviour);
                }
                if (impact)
                {
                    // Impact clones lose every Collider and Rigidbody, so they cannot hit anything
                    // or move physically. They remove themselves after 3 seconds and carry
                    // BeyondMirrorImpact, which Cleanup accepts in place of Projectile.
                    foreach (var collider in clone.GetComponentsInChildren<Collider>(true))
                        UnityEngine.Object.DestroyImmediate(collider);
                    foreach (var body in clone.GetComponentsInChildren<Rigidbody>(true))
                        UnityEngine.Object.DestroyImmediate(body);
                    var timed = clone.GetComponent<TimedDestruction>() ?? clone.AddComponent<TimedDestruction>();
                    timed.m_timeout = 3f;
                    timed.m_triggerOnAwake = true;
                    clone.AddComponent<BeyondMirrorImpact>();
                }
                else
                {
                    // Shot clones keep their Projectile through the strip loop above;
                    // sourceProjectile is read only for its original spawn-on-hit prefab.
                    var childProjectile = clone.GetComponent<Projectile>();
                    var sourceProjectile = source.GetComponent<Projectile>();
                    // Projectile setup also publishes spawn lists, attached roots, delayed hits, AoE,
                    // health mutations, status effects, and item respawn.  None is admitted to the
                    // finite multiplayer Mirror projectile contract.
                    childProjectile.m_randomSpawnOnHit = new List<GameObject>();
                    childProjectile.m_spawnOnTtl = false;
                    childProjectile.m_respawnItemOnHit = false;
                    childProjectile.m_spawnItem = null;
                    childProjectile.m_onHit = null;
                    // For example, a ttl of 60 becomes 30, and a ttl of 0 becomes 0.1.
                    childProjectile.m_ttl = Mathf.Clamp(childProjectile.m_ttl, 0.1f, 30f);
                    childProjectile.m_hitMidFlight = false;
                    childProjectile.m_onlyStopOnTerrain = false;
                    childProjectile.m_bounce = false;
                    childProjectile.m_attachToClosestBone = childProjectile.m_attachToRigidBody = false;
                    childProjectile.m_stayAfterHitDynamic = childProjectile.m_stayAfterHitStatic = false;
                    // For example, an aoe radius of 6 becomes 4.
                    childProjectile.m_aoe = Mathf.Clamp(childProjectile.m_aoe, 0f, 4f);
                    childProjectile.m_aoeMaxHitOnce = true;
                    childProjectile.m_aoeSkipWearNTear = true;
                    childProjectile.m_onlySpawnedProjectilesDealDamage = false;
                    childProjectile.m_projectilesInheritHitData = false;
                    childProjectile.m_projectileReturn = false;
                    childProjectile.m_statusEffect = "";
                    childProjectile.m_healthReturn = childProjectile.m_eitrAdd = childProjectile.m_adrenaline = 0f;
                    childProjectile.m_hitFriendly = childProjectile.m_hitOwner = false;
                    childProjectile.m_noDamageFriendly = true;
                    // The spawn-on-hit prefab becomes an impact clone; impact clones never take
                    // this branch, so this recursion goes at most one level deep.
                    childProjectile.m_spawnOnHit = sourceProjectile.m_spawnOnHit == null ? null
                        : MirrorProjectile(sourceProjectile.m_spawnOnHit, true);
                    childProjectile.m_spawnCount = 1;
                    childProjectile.m_spawnOnHitChance = 1f;
                    FreezeMirrorEffects(childProjectile);
                }
                // Registered and MirrorSources are updated only after the prefab manager returns
                // this exact clone.
                PrefabManager.Instance.AddPrefab(clone);
                if (PrefabManager.Instance.GetPrefab(id) != clone)
                    throw new InvalidOperationException("Player-image projectile registration failed: " + id);
                Registered.Add(id);
                MirrorSources.Add(id, source);
            }
            catch
            {
                // On any failure the partial clone is removed and destroyed, and since the id
                // never entered Registered, it is not treated as complete.
                PrefabManager.Instance.DestroyPrefab(id);
                if (clone != null) UnityEngine.Object.DestroyImmediate(clone);
                throw;
            }
        }
        // New and reused clones alike are checked against ZNetScene by stable hash; the clone is
        // added only when that slot is empty, and any other object in it throws.
        var scenePrefab = ZNetScene.instance.GetPrefab(id.GetStableHashCode());
        if (scenePrefab != null && scenePrefab != clone)
            throw new InvalidOperationException("Player-image projectile scene registration conflicts: " + id);
        if (scenePrefab == null)
            PrefabManager.Instance.RegisterToZNetScene(clone);
        if (ZNetScene.instance.GetPrefab(id.GetStableHashCode()) != clone)
            throw new InvalidOperationException("Player-image projectile scene registration failed: " + id);
        return clone;
    }

    private static Attack SafeAttack(Attack source, string weapon, ItemDrop.ItemData.SharedData shared)
    {
        // Works on a clone, so the caller's Attack keeps its spawn lists.
        var result = source.Clone();
        // Spawned creatures and weapon remnants are never kept.  Preserve only a native projectile hit.
        result.m_spawnOnTrigger = null;
        result.m_spawnOnHit = null;
        var projectile = result.m_attackProjectile;
        // An attack without a projectile is returned with only its spawn lists cleared.
        if (projectile == null)
            return result;
        // A non-null result from BeyondAllySupport.Preserve is used as is and skips the cloning
        // below.
        var supportProjectile = BeyondAllySupport.Preserve(weapon, shared, projectile);
        if (supportProjectile != null)
        {
            result.m_attackProjectile = supportProjectile;
            return result;
        }
        // A projectile prefab without a Projectile component is swapped for the native bow
        // projectile, so the id below then uses that prefab's name.
        if (projectile.GetComponent<Projectile>() == null)
            projectile = DirectProjectile();
        // Ids come from the projectile's name, so all weapons firing the same projectile share one
        // clone.
        var id = "mellarel.beyond.projectile." + projectile.name;
        var existing = PrefabManager.Instance.GetPrefab(id);
        if (existing == null)
        {
            existing = PrefabManager.Instance.CreateClonedPrefab(id, projectile);
            try
            {
                var component = existing.GetComponent<Projectile>();
                component.m_spawnOnHit = null;
                component.m_randomSpawnOnHit = new List<GameObject>();
                // Keep the hit carrier finite.
                component.m_spawnOnTtl = false;
                component.m_ttl = Mathf.Clamp(component.m_ttl, 0.1f, 30f);
                component.m_respawnItemOnHit = false;
                foreach (var item in existing.GetComponentsInChildren<SpawnAbility>(true))
                    UnityEngine.Object.DestroyImmediate(item);
                PrefabManager.Instance.AddPrefab(existing);
                if (PrefabManager.Instance.GetPrefab(id) != existing)
                    throw new InvalidOperationException("Beyond projectile registration failed: " + id);
                // Scene registration happens only while a scene exists; ValidateLoadout later
                // requires the scene to resolve this clone.
                if (ZNetScene.instance != null)
                    PrefabManager.Instance.RegisterToZNetScene(existing);
                Registered.Add(id);
            }
            catch
            {
                // On failure the partial prefab is removed and destroyed, and the id is never
                // added to Registered.
                PrefabManager.Instance.DestroyPrefab(id);
                if (existing != null) UnityEngine.Object.DestroyImmediate(existing);
                throw;
            }
        }
        else if (!Registered.Contains(id))
        {
            throw new InvalidOperationException("Incomplete Beyond projectile: " + id);
        }

        result.m_attackProjectile = existing;
        return result;
    }

    private static GameObject DirectProjectile()
    {
        // The clone source must carry both Projectile and ZNetView; otherwise the weapon cannot be
        // built and the call throws.
        var projectile = PrefabManager.Instance.GetPrefab("bow_projectile");
        if (projectile == null || projectile.GetComponent<Projectile>() == null
            || projectile.GetComponent<ZNetView>() == null)
            throw new InvalidOperationException("Native finite-loadout projectile unavailable or incompatible: bow_projectile (requires Projectile and ZNetView). Beyond admission remains blocked before payment.");
        return projectile;
    }

    // Spawn-on-hit projectile children are runtime combat effects and use the same owner context as
    // their parent. This does not bless arbitrary children or creature spawns.
    [HarmonyPatch(typeof(Projectile), nameof(Projectile.Setup))]
    private static class TagProjectile
    {
        /// <summary>
        /// Runs after every native Projectile.Setup and passes the shooter to TrackRunEffect.
        /// </summary>
        private static void Postfix(Projectile __instance, Character owner) =>
            TrackRunEffect(__instance.gameObject, owner);
    }

    internal static void TrackRunEffect(GameObject effect, Character? owner)
    {
        // Effects from owners without a valid ZNetView, or from creatures PovAdapter does not
        // report as managed, are ignored.
        var ownerView = owner == null ? null : owner.GetComponent<ZNetView>();
        if (ownerView == null || !ownerView.IsValid() || !PovAdapter.IsManagedCreature(ownerView.GetZDO()))
            return;
        var view = effect.GetComponent<ZNetView>();
        // Only networked effects carrying the projectile prefix are tracked.
        if (view == null || !view.IsValid() || !effect.name.StartsWith("mellarel.beyond.projectile.", StringComparison.Ordinal))
            return;
        // An owner without a run value yields an empty string, and its effects are grouped under
        // that empty key.
        var run = ownerView.GetZDO().GetString("mellarel.beyond.run", "");
        view.GetZDO().Set("mellarel.beyond.effectRun", run); // exact schema key
        // Keep only this run's effect handles. Stale IDs are removed before a bounded insertion.
        var stale = new List<string>();
        // Each call walks every run, drops handles whose ZDO no longer exists, and then removes
        // runs left with no handles.
        foreach (var entry in Active)
        {
            entry.Value.RemoveAll(id => ZDOMan.instance.GetZDO(id) == null);
            if (entry.Value.Count == 0)
                stale.Add(entry.Key);
        }
        foreach (var key in stale)
            Active.Remove(key);
        if (!Active.TryGetValue(run, out var ids))
            Active.Add(run, ids = new List<ZDOID>(128));
        // At 128 handles the oldest is evicted: its scene instance is destroyed if it is loaded,
        // and otherwise its ZDO is claimed by this session and destroyed. The 129th projectile of
        // a run therefore removes the first one.
        if (ids.Count >= 128)
        {
            var old = ids[0];
            ids.RemoveAt(0);
            var instance = ZNetScene.instance.FindInstance(old);
            if (instance != null)
                ZNetScene.instance.Destroy(instance);
            else
            {
                var oldZdo = ZDOMan.instance.GetZDO(old);
                if (oldZdo != null)
                {
                    oldZdo.SetOwner(ZDOMan.GetSessionID());
                    ZDOMan.instance.DestroyZDO(oldZdo);
                }
            }
        }
        ids.Add(view.GetZDO().m_uid);
    }

    public static void Cleanup(string run, Vector3 arena)
    {
        // An empty run, or a missing ZDOMan or scene, makes this a no-op.
        if (run.Length == 0 || ZDOMan.instance == null || ZNetScene.instance == null)
            return;
        // Search the exact run arena rather than accumulating an unbounded global ownership set.
        var arenaZone = ZoneSystem.GetZone(arena);
        var distance = new SimulationDistance(2, 0, true);
        var found = new List<ZDO>();
        // Only ZDOs in the sector area around the arena's zone are searched; tagged objects
        // outside it are not found.
        ZDOMan.instance.FindSectorObjects(arenaZone, distance, found, null);
        foreach (var zdo in found)
        {
            if (zdo.GetString("mellarel.beyond.effectRun", "") != run)
                continue;
            // The prefab must resolve and carry Projectile or BeyondMirrorImpact before the name
            // prefix is checked.
            var prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
            if (prefab == null || (prefab.GetComponent<Projectile>() == null
                && prefab.GetComponent<BeyondMirrorImpact>() == null))
                continue;
            // Cleanup is by exact schema key and exact prefix, never display/tag names.
            if (!prefab.name.StartsWith("mellarel.beyond.projectile.", StringComparison.Ordinal))
                continue;
            // This session claims ownership before either destroy path, and the loaded instance is
            // preferred over deleting the bare ZDO.
            zdo.SetOwner(ZDOMan.GetSessionID());
            var attached = ZNetScene.instance.FindInstance(zdo.m_uid);
            if (attached != null)
                ZNetScene.instance.Destroy(attached);
            else
                ZDOMan.instance.DestroyZDO(zdo);
        }
        // The run's handle list is dropped even if some of its objects were outside the searched
        // area.
        Active.Remove(run);
    }

    /// <summary>
    /// Forgets every tracked handle without destroying any object.
    /// </summary>
    public static void Reset() => Active.Clear();
}
