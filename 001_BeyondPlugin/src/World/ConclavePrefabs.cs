/*
 * Builds the Conclave creature prefabs from the roster and reports whether they are ready.
 * Register first reads the JotunWarrior reference humanoid to fix a damage baseline (ComboDamage),
 * a health baseline (ArchonLegacyHealth) and, outside headless servers, a creature material. It
 * then clones a Goblin prefab once per ConclaveRoster definition. Each clone has its inherited
 * gear, effects, spawning and visual components removed or switched off, its stats, collider and
 * AI retuned, and Conclave components added before it is registered. _ready and _failure are
 * shared with CheckScene, which reports the outcome. IsPrefab and Definition map stable name
 * hashes back to roster entries.
 */
using System.Collections.Generic;
using UnityEngine;
using Valheiman.Api;
using Jotunn.Managers;
using Beyond.Core;
namespace Beyond.Plugin.World;
internal static class ConclavePrefabs
{
    /// <summary>
    /// Set only after every roster prefab and the army registration succeed, so a failed Register
    /// leaves it false and can be retried.
    /// </summary>
    static bool _ready;
    /// <summary>
    /// Holds the last message passed to RecordFailure. Register clears it at the start of each
    /// attempt, and CheckScene shows it only while _ready is false.
    /// </summary>
    static string _failure = "";
    internal static float ComboDamage { get; private set; }
    internal static float ArchonLegacyHealth { get; private set; }
    /// <summary>
    /// Does a linear scan of the roster, comparing the given hash with the stable hash of each
    /// definition's prefab name.
    /// </summary>
    internal static bool IsPrefab(int hash)
    { foreach (var c in ConclaveRoster.All) if (hash == c.Prefab.GetStableHashCode()) return true; return false; }
    /// <summary>
    /// Uses the same scan as IsPrefab but returns the first matching definition, or null when no
    /// entry's prefab name hashes to the value.
    /// </summary>
    internal static ConclaveDefinition Definition(int hash)
    { foreach (var c in ConclaveRoster.All) if (hash == c.Prefab.GetStableHashCode()) return c; return null; }
    internal static void RecordFailure(System.Exception error)
        { _failure = error.Message; }
    /// <summary>
    /// Returns the highest total damage among all items in the reference loadout. Every item is
    /// logged before the checks run, so the diagnostics exist even when it throws.
    /// </summary>
    static float ReferenceDamage(Humanoid reference)
    {
        // seen removes duplicates, so a prefab that appears in several loadout lists is scored and
        // logged only once.
        var seen = new HashSet<GameObject>(); var counts = new List<string>();
        var weapons = new List<string>(); float damage = 0f; string selected = "none";
        void Add(GameObject prefab, string source, bool unarmed = false)
        {
            if (!prefab || seen.Contains(prefab)) return;
            var drop = prefab.GetComponent<ItemDrop>();
            // Items must carry shared item data, and they must be weapons unless they are the
            // unarmed weapon, which is accepted either way.
            if (!drop || drop.m_itemData?.m_shared == null || (!unarmed && !drop.m_itemData.IsWeapon())) return;
            seen.Add(prefab); float total = drop.m_itemData.m_shared.m_damages.GetTotalDamage();
            weapons.Add($"{source}:{prefab.name}={total}");
            // Keeps a running maximum of finite totals. For example, totals of 60, NaN and 95
            // select 95 with the source of that item.
            if (total > damage && !float.IsNaN(total) && !float.IsInfinity(total)) { damage = total; selected = $"{source}:{prefab.name}"; }
        }
        void List(GameObject[] items, string source)
        {
            // Records each list's length for the log line, counting a null list as 0.
            counts.Add($"{source}={(items == null ? 0 : items.Length)}");
            if (items != null) foreach (var item in items) Add(item, source);
        }
        List(reference.m_defaultItems, "default"); List(reference.m_randomWeapon, "randomWeapon");
        List(reference.m_randomArmor, "randomArmor"); List(reference.m_randomShield, "randomShield");
        counts.Add($"sets={reference.m_randomSets?.Length ?? 0}");
        if (reference.m_randomSets != null) foreach (var set in reference.m_randomSets) if (set != null) List(set.m_items, "set/" + set.m_name);
        counts.Add($"randomItems={reference.m_randomItems?.Length ?? 0}");
        if (reference.m_randomItems != null) foreach (var random in reference.m_randomItems) if (random != null) Add(random.m_prefab, "randomItem");
        counts.Add($"unarmed={(reference.m_unarmedWeapon ? 1 : 0)}");
        if (reference.m_unarmedWeapon) Add(reference.m_unarmedWeapon.gameObject, "unarmed", true);
        Debug.Log($"Beyond Conclave reference JotunWarrior: HP={reference.m_health}; {string.Join(", ", counts)}; weapons=[{string.Join(", ", weapons)}]; selected={selected} raw={damage}");
        // Health must be positive and finite because Register scales both ArchonLegacyHealth and
        // each clone's base health from it.
        if (reference.m_health <= 0f || float.IsNaN(reference.m_health) || float.IsInfinity(reference.m_health)) throw new System.InvalidOperationException($"JotunWarrior base health is not finite/positive: {reference.m_health}. See Conclave reference diagnostics.");
        // Throws if no candidate had a positive finite total, since damage starts at 0 and only
        // grows from there.
        if (damage <= 0f) throw new System.InvalidOperationException("JotunWarrior full combat loadout has no finite positive raw weapon damage. See Conclave reference diagnostics.");
        return damage;
    }
    internal static void Register()
    {
        // A second call after success does nothing, so prefabs are not cloned twice.
        if (_ready) return;
        _failure = "";
        if (!Pov.Has("creatures") || !Pov.AtLeast(1, 0))
            throw new System.InvalidOperationException("Conclave requires the inspected PoV creatures API.");
        var reference = PrefabManager.Instance.GetPrefab("JotunWarrior")
            ?? throw new System.InvalidOperationException("Missing current Deep North JotunWarrior reference.");
        var humanoid = reference.GetComponent<Humanoid>()
            ?? throw new System.InvalidOperationException("Deep North reference is not a Humanoid.");
        float reference_damage = ReferenceDamage(humanoid);
        // Example: a best weapon total of 80 gives ComboDamage 40.
        ComboDamage = reference_damage * 0.5f;
        // The reference health × 1.25 × the WarlordArchon roster Health value. For example, 1000 ×
        // 1.25 × 2 = 2500.
        ArchonLegacyHealth = humanoid.m_health * 1.25f * ConclaveRoster.For(ConclaveKind.WarlordArchon).Health;
        Material reference_material = null;
        // Headless servers skip the material search, so ConclaveArt.Prepare receives null there.
        if (!ServerPresentation.Headless)
        {
            foreach (var renderer in reference.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                foreach (var material in renderer.sharedMaterials)
                {
                    if (material == null) continue;
                    Debug.Log("Beyond Conclave creature material: " + material.name + " shader=" + (material.shader != null ? material.shader.name : "missing") + " normal=" + material.HasProperty("_BumpMap") + " metallic=" + material.HasProperty("_MetallicGlossMap") + " emission=" + material.HasProperty("_EmissionMap"));
                    // Takes the first material whose shader exposes normal, metallic and emission
                    // maps. All candidates are still logged.
                    if (reference_material == null && material.shader != null && material.HasProperty("_BumpMap") && material.HasProperty("_MetallicGlossMap") && material.HasProperty("_EmissionMap"))
                        reference_material = material;
                }
            if (reference_material == null) throw new System.InvalidOperationException("Missing loaded native creature material.");
        }
        ConclaveArt.Prepare(reference_material);
        ConclaveAudioBus.Warm();
        foreach (var definition in ConclaveRoster.All)
        {
            var obj = PrefabManager.Instance.CreateClonedPrefab(definition.Prefab, "Goblin")
                ?? throw new System.InvalidOperationException("Missing native locomotion chassis.");
            // Any exception during setup destroys this clone and its registered prefab, then
            // rethrows, leaving _ready false.
            try {
            var h = obj.GetComponent<Humanoid>(); h.m_name = "Conclave " + definition.Kind;
            h.m_group = "mellarel.beyond.conclave"; h.m_faction = (Character.Faction)16985;
            h.m_health = ConclaveCombatRules.BaseHealth(definition.Kind, humanoid.m_health);
            // After the rules-based base health is computed, WarlordArchon's value is further
            // scaled to 13.5%.
            if (definition.Kind == ConclaveKind.WarlordArchon) h.m_health *= 0.135f;
            h.m_boss = false; h.m_bossOrder = 0; h.m_bossEvent = ""; h.m_defeatSetGlobalKey = "";
            h.m_dreamCinematic = ""; h.m_flying = definition.Flying; h.m_deathAnimation = true;
            h.m_deathAnimationStartDelay = 0f; h.m_walkSpeed = definition.Walk; h.m_speed = definition.Walk;
            h.m_runSpeed = definition.Run; h.m_flySlowSpeed = definition.Kind == ConclaveKind.StormRevenant ? 4f : definition.Walk;
            h.m_flyFastSpeed = definition.Run; h.m_flyTurnSpeed = definition.Role == ConclaveRole.Artillery ? 120 : 360;
            h.m_turnSpeed = definition.Role == ConclaveRole.Artillery ? 180 : 360;
            h.m_runTurnSpeed = definition.Role == ConclaveRole.Artillery ? 240 : 540;
            h.m_jumpForce = 0f; h.m_staggerDamageFactor = 0.3f; h.m_staggerWhenBlocked = true;
            // Clears the damage modifiers and the inherited item lists below, so the chassis
            // brings no resistances or Goblin gear of its own.
            h.m_damageModifiers = default;
            h.m_defaultItems = System.Array.Empty<GameObject>(); h.m_randomWeapon = System.Array.Empty<GameObject>();
            h.m_randomArmor = System.Array.Empty<GameObject>(); h.m_randomShield = System.Array.Empty<GameObject>();
            h.m_randomSets = System.Array.Empty<Humanoid.ItemSet>(); h.m_randomItems = System.Array.Empty<Humanoid.RandomItem>();
            h.m_unarmedWeapon = null;
            // New empty effect lists replace the chassis's hit, death, movement and flight
            // effects.
            h.m_hitEffects = new EffectList(); h.m_critHitEffects = new EffectList(); h.m_backstabHitEffects = new EffectList();
            h.m_deathEffects = new EffectList(); h.m_jumpEffects = new EffectList(); h.m_slideEffects = new EffectList();
            h.m_flyingContinuousEffect = new EffectList();
            // Removes taming, breeding, growth, footstep, spawning and level-effect behaviours.
            // SpawnAbility is matched by type; the others are matched by type name.
            foreach (var behaviour in obj.GetComponentsInChildren<MonoBehaviour>(true))
                if (behaviour is SpawnAbility || behaviour.GetType().Name is "Tameable" or "FootStep" or "Procreation"
                    or "Growup" or "SpawnOnDamaged" or "SpawnOnDeath" or "LevelEffects"
                    or "CreatureSpawner" or "SpawnArea")
                    Object.DestroyImmediate(behaviour);
            var drops = obj.GetComponent<CharacterDrop>(); drops.m_drops.Clear(); drops.SetDropsEnabled(false);
            AuthoredCreatureVisuals.DetachDonorGeometry(obj);
            foreach (var group in obj.GetComponentsInChildren<LODGroup>(true)) group.enabled = false;
            foreach (var animator in obj.GetComponentsInChildren<Animator>(true)) animator.enabled = false;
            // Audio sources and particles are turned off and will not play on awake, so leftovers
            // from the chassis stay silent and invisible.
            foreach (var source in obj.GetComponentsInChildren<AudioSource>(true)) { source.playOnAwake = false; source.enabled = false; }
            foreach (var particle in obj.GetComponentsInChildren<ParticleSystem>(true))
                { var main = particle.main; main.playOnAwake = false; particle.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear); }
            foreach (var light in obj.GetComponentsInChildren<Light>(true)) light.enabled = false;
            obj.transform.localScale = Vector3.one * definition.Scale;
            var art = ConclaveArt.For(definition.Kind); var capsule = obj.GetComponent<CapsuleCollider>();
            // Upright (Y axis) capsule with the radius capped at 1.25 and the height at least the
            // diameter. Example: Radius 1.5 and Height 2 give radius 1.25, height 2.5 and centre y
            // 1.25.
            capsule.direction = 1; capsule.radius = Mathf.Min(definition.Radius, 1.25f);
            capsule.height = Mathf.Max(capsule.radius * 2f, definition.Height);
            capsule.center = new Vector3(0f, capsule.height * 0.5f, 0f);
            if (definition.Flying)
            {
                // Flying kinds instead use a Z-axis capsule sized and centred from the authored
                // art bounds, with a per-kind radius.
                capsule.direction = 2; capsule.radius = definition.Kind == ConclaveKind.ConduitIdol ? 1.15f : definition.Kind == ConclaveKind.StormRevenant ? 0.18f : 0.38f;
                capsule.height = Mathf.Max(capsule.radius * 2f, art.Bounds.size.z * 0.8f); capsule.center = art.Bounds.center;
            }
            // The eye is moved under the root at 80% of the definition height and slightly
            // forward, so sight checks follow the new size.
            h.m_eye.SetParent(obj.transform, false); h.m_eye.localPosition = new Vector3(0f, definition.Height * 0.8f, 0.12f);
            // Mass is 800 for Artillery, 250 for Shielded and 90 for all other roles.
            obj.GetComponent<Rigidbody>().mass = definition.Role == ConclaveRole.Artillery ? 800 : (definition.Role == ConclaveRole.Shielded ? 250 : 90);
            // Persistent network views keep spawned instances saved with the world.
            var net = obj.GetComponent<ZNetView>(); net.m_persistent = true;
            var ai = obj.GetComponent<MonsterAI>(); ai.m_sleeping = false; ai.m_randomFly = false;
            ai.m_attackPlayerObjects = false; ai.m_consumeItems = new List<ItemDrop>(); ai.m_avoidFire = false;
            // Hearing range copies view range: 100 for StormRevenant and 55 otherwise.
            ai.m_afraidOfFire = false; ai.m_jumpInterval = 0f; ai.m_viewRange = definition.Kind is ConclaveKind.StormRevenant ? 100 : 55; ai.m_hearRange = ai.m_viewRange;
            ai.m_viewAngle = 120f; ai.m_spawnMessage = ""; ai.m_deathMessage = ""; ai.m_alertedMessage = "";
            ai.m_alertedEffects = new EffectList(); ai.m_idleSound = new EffectList(); ai.m_wakeupEffects = new EffectList(); ai.m_sleepEffects = new EffectList();
            var agent = obj.AddComponent<ConclaveAgent>(); agent.Kind = definition.Kind;
            var limbs = ConclaveArt.Attach(obj, definition, false);
            // For these two kinds, adds extra colliders on chosen limbs: the "core" limb for
            // ConduitIdol, and the "lower." and "foot." limbs for SiegeColossus. art.Names is
            // indexed in step with the returned limbs.
            if (definition.Kind is ConclaveKind.SiegeColossus or ConclaveKind.ConduitIdol)
                for (int l = 0; l < limbs.Length; l++)
                    if (definition.Kind == ConclaveKind.ConduitIdol ? art.Names[l] == "core" : art.Names[l].StartsWith("lower.", System.StringComparison.Ordinal) || art.Names[l].StartsWith("foot.", System.StringComparison.Ordinal))
                    { var shared = new GameObject("Authored shared health hit area"); shared.layer = obj.layer; shared.transform.SetParent(limbs[l], false); shared.transform.localPosition = art.Centers[l];
                        // Foot limbs get a flat box. Other matched limbs get a sphere, 0.65 on
                        // ConduitIdol and 0.45 otherwise.
                        if (art.Names[l].StartsWith("foot.", System.StringComparison.Ordinal)) shared.AddComponent<BoxCollider>().size = new Vector3(0.6f, 0.22f, 0.6f);
                        else shared.AddComponent<SphereCollider>().radius = definition.Kind == ConclaveKind.ConduitIdol ? 0.65f : 0.45f; }
            obj.AddComponent<ConclaveImpacts>(); obj.AddComponent<ConclavePresentation>(); obj.AddComponent<ConclaveAudio>();
            EnemyPrefabRegistry.Register(obj);
            } catch { PrefabManager.Instance.DestroyPrefab(definition.Prefab); if (obj != null) Object.DestroyImmediate(obj); throw; }
        }
        // Runs only after every roster prefab has registered without throwing.
        ConclaveArmy.Register();
        _ready = true;
        Debug.Log($"Beyond Conclave12 originals prepared; JotunWarrior HP={humanoid.m_health}, raw weapon={reference_damage}, base combo={ComboDamage}; shader={(!ServerPresentation.Headless ? reference_material?.shader?.name ?? "missing" : "headless collision/motion")}. Native full-pack acceptance pending.");
    }
    internal static bool CheckScene(out string message)
    {
        // Counts a definition only when the scene's hash lookup returns the very prefab object
        // that PrefabManager holds.
        int registered = 0;
        foreach (var definition in ConclaveRoster.All)
        {
            var prefab = PrefabManager.Instance.GetPrefab(definition.Prefab);
            if (prefab && ZNetScene.instance && ZNetScene.instance.GetPrefab(definition.Prefab.GetStableHashCode()) == prefab) registered++;
        }
        message = "Conclave registry: " + registered + "/12; " + (_ready ? "developer roster, native acceptance pending." : "incomplete; do not spawn.");
        if (!_ready && _failure.Length > 0) message += " Registration failed: " + _failure + " Restart after updating the test build.";
        // Ready means Register completed and all 12 expected prefabs resolve in the scene. A
        // partial count returns false even when _ready is true.
        return _ready && registered == 12;
    }
}
