/*
 * Builds the Void Blob creature prefab by cloning the game's native Blob through Jotunn, and keeps
 * its behaviour in step with VoidBlobAgent through Harmony patches. Register first obtains an
 * animation-only spirit-damage weapon from PulseWeapon, which copies the donor's animated attack
 * item and strips what it spawns, costs or plays. Register then clones the Blob, removes spawning,
 * drop and breeding components, silences effects, resizes it and reconfigures its AI. On any
 * failure it unregisters and destroys the clone. The nested patches let the agent veto or follow
 * attack starts, freeze AI updates, and suppress the donor's death, jump and root-motion animation
 * events. TintMembrane's generated textures and materials are tracked in Assets for Dispose.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;

namespace Beyond.Plugin.World;

internal static class VoidBlob
{
    private const string WeaponName = "mellarel.beyond.weapon.VoidBlobPulse";
    /// <summary>
    /// Holds the textures and materials that TintMembrane creates, so that Dispose can destroy
    /// them.
    /// </summary>
    private static readonly List<Object> Assets = new List<Object>();
    /// <summary>
    /// Reflection handle to object.MemberwiseClone, used to make a shallow copy of the donor's
    /// SharedData.
    /// </summary>
    private static readonly MethodInfo Copy = AccessTools.Method(typeof(object), "MemberwiseClone");
    internal static readonly Color SpiritGlow = new Color(.55f, .06f, 1);
    /// <summary>
    /// Set only after the weapon registers successfully. A later Register can then reuse it instead
    /// of failing the name-conflict check.
    /// </summary>
    private static bool _weaponReady;

    internal static GameObject Register()
    {
        if (PrefabManager.Instance.GetPrefab("Beyond_VoidBlob") != null)
        {
            throw new System.InvalidOperationException("Conflicting Void Blob prefab.");
        }

        GameObject donor = PrefabManager.Instance.GetPrefab("Blob") ?? throw new System.InvalidOperationException("Missing native Blob.");
        Humanoid nativeHumanoid = donor.GetComponent<Humanoid>() ?? throw new System.InvalidOperationException("Native Blob is not Humanoid.");
        // The weapon is built before cloning, so a missing or unusable donor attack throws before
        // any creature prefab exists.
        ItemDrop weapon = PulseWeapon(nativeHumanoid);
        GameObject clone = PrefabManager.Instance.CreateClonedPrefab("Beyond_VoidBlob", donor);
        try
        {
            // Everything below on the root is set in local units, so collider and eye sizes end up
            // about 0.516 times as large in the world.
            clone.transform.localScale = Vector3.one * .5159053f;
            Humanoid humanoid = clone.GetComponent<Humanoid>();
            humanoid.m_name = "Void Blob"; humanoid.m_health = 400; humanoid.m_faction = Character.Faction.Demon;
            humanoid.m_boss = false; humanoid.m_bossEvent = ""; humanoid.m_defeatSetGlobalKey = ""; humanoid.m_dreamCinematic = "";
            humanoid.m_damageModifiers = new HitData.DamageModifiers(); humanoid.m_staggerDamageFactor = .25f;
            // Default and unarmed slots both point at the pulse weapon, and every random equipment
            // list is emptied, so the clone never equips anything else.
            humanoid.m_defaultItems = new[] { weapon.gameObject }; humanoid.m_unarmedWeapon = weapon;
            humanoid.m_randomWeapon = System.Array.Empty<GameObject>(); humanoid.m_randomArmor = System.Array.Empty<GameObject>();
            humanoid.m_randomShield = System.Array.Empty<GameObject>(); humanoid.m_randomItems = System.Array.Empty<Humanoid.RandomItem>();
            humanoid.m_randomSets = System.Array.Empty<Humanoid.ItemSet>();
            humanoid.m_hitEffects = new EffectList(); humanoid.m_critHitEffects = new EffectList(); humanoid.m_backstabHitEffects = new EffectList();
            humanoid.m_deathEffects = new EffectList(); humanoid.m_jumpEffects = new EffectList(); humanoid.m_slideEffects = new EffectList();
            humanoid.m_flyingContinuousEffect = new EffectList();

            foreach (MonoBehaviour behaviour in clone.GetComponentsInChildren<MonoBehaviour>(true))
            {
                // Types that this code cannot name directly are matched by their runtime type
                // name.
                bool remove = behaviour is CharacterDrop || behaviour is SpawnAbility || behaviour is Aoe ||
                    behaviour.GetType().Name is "SpawnOnDeath" or "LevelEffects" or "SpawnOnDamaged" or "SpawnArea" or
                    "CreatureSpawner" or "Procreation" or "Growup" or "Tameable" or "FootStep";
                // DestroyImmediate removes the components at once. Destroy would defer removal,
                // leaving them on the prefab when it is registered below.
                if (remove) Object.DestroyImmediate(behaviour);
            }
            foreach (ParticleSystem effect in clone.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule main = effect.main; main.playOnAwake = false; effect.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            }
            foreach (AudioSource source in clone.GetComponentsInChildren<AudioSource>(true))
            {
                source.playOnAwake = false; source.enabled = false;
            }
            foreach (Light light in clone.GetComponentsInChildren<Light>(true))
            {
                // Lights keep the violet tint but start disabled.
                light.color = SpiritGlow; light.enabled = false;
            }

            humanoid.m_deathAnimation = true; humanoid.m_deathAnimationStartDelay = 0;
            humanoid.m_speed = 2; humanoid.m_walkSpeed = 1.2f; humanoid.m_runSpeed = 2.5f;
            CapsuleCollider body = clone.GetComponent<CapsuleCollider>();
            // Direction 0 lays the capsule along the local X axis. A centre height equal to the
            // radius puts the capsule's lowest point at the root.
            body.direction = 0; body.radius = .7753361f; body.height = 2.7524428f; body.center = new Vector3(0, .7753361f, 0);
            humanoid.m_eye.SetParent(clone.transform, false); humanoid.m_eye.localPosition = Vector3.up * 1.2017709f;
            // A headless server passes no material.
            VoidRevisionArt.Attach(clone, "voidblob", ServerPresentation.Headless ? null : VoidModels.Materials[0], keepAnimator: true);
            MonsterAI ai = clone.GetComponent<MonsterAI>();
            ai.m_sleeping = false; ai.m_randomFly = false; ai.m_attackPlayerObjects = false; ai.m_jumpInterval = 0;
            // The 3.6 s minimum attack interval matches the pulse weapon's m_aiAttackInterval set
            // in PulseWeapon.
            ai.m_consumeItems = new List<ItemDrop>(); ai.m_avoidFire = false; ai.m_afraidOfFire = false; ai.m_minAttackInterval = 3.6f;
            ai.m_alertedEffects = new EffectList(); ai.m_idleSound = new EffectList(); ai.m_wakeupEffects = new EffectList(); ai.m_sleepEffects = new EffectList();
            ai.m_spawnMessage = ""; ai.m_deathMessage = ""; ai.m_alertedMessage = "";
            // Persistent ZNetViews keep their ZDO saved with the world.
            clone.GetComponent<ZNetView>().m_persistent = true;
            clone.AddComponent<VoidBlobAgent>();
            clone.AddComponent<VoidBlobEffects>();
            CustomPrefab clonePrefab = new CustomPrefab(clone, false);
            if (!clonePrefab.IsValid()) throw new System.InvalidOperationException("Invalid Void Blob clone.");
            PrefabManager.Instance.AddPrefab(clonePrefab);
            Debug.Log("Beyond Void Blob: original soft skin/clips, grounded native movement and retained attack controller; " +
                "Spirit-only durable pulse, no poison/offspring/drops.");
            return clone;
        }
        catch
        {
            // Undoes the partial registration and the clone, then rethrows so the caller sees the
            // original error.
            PrefabManager.Instance.DestroyPrefab("Beyond_VoidBlob");
            if (clone != null) Object.DestroyImmediate(clone);
            throw;
        }
    }

    private static ItemDrop PulseWeapon(Humanoid source)
    {
        if (_weaponReady)
        {
            return PrefabManager.Instance.GetPrefab(WeaponName).GetComponent<ItemDrop>();
        }

        if (PrefabManager.Instance.GetPrefab(WeaponName) != null)
        {
            throw new System.InvalidOperationException("Conflicting Void Blob weapon.");
        }

        // Candidates are searched in order: default items, random weapons, then the unarmed
        // weapon. The first item with a non-empty attack animation becomes the donor.
        var candidates = new List<GameObject>();
        candidates.AddRange(source.m_defaultItems);
        candidates.AddRange(source.m_randomWeapon);
        if (source.m_unarmedWeapon != null)
        {
            candidates.Add(source.m_unarmedWeapon.gameObject);
        }

        ItemDrop donor = null;
        foreach (GameObject item in candidates)
        {
            ItemDrop drop = item == null ? null : item.GetComponent<ItemDrop>();
            if (drop != null && !string.IsNullOrEmpty(drop.m_itemData.m_shared.m_attack.m_attackAnimation))
            {
                donor = drop;
                break;
            }
        }
        if (donor == null)
        {
            throw new System.InvalidOperationException("Native Blob has no animated attack to clone.");
        }

        CustomItem weapon = new CustomItem(WeaponName, donor.gameObject.name);
        ItemDrop drop2 = weapon.ItemPrefab.GetComponent<ItemDrop>();
        // The cloned ItemData gets its own shallow copy of SharedData, so the edits below change
        // only the new weapon. Reference fields still point at donor objects until reassigned,
        // which is why effect lists are replaced rather than edited.
        drop2.m_itemData = donor.m_itemData.Clone();
        drop2.m_itemData.m_dropPrefab = weapon.ItemPrefab;
        drop2.m_itemData.m_shared = (ItemDrop.ItemData.SharedData)Copy.Invoke(donor.m_itemData.m_shared, null);
        ItemDrop.ItemData.SharedData data = drop2.m_itemData.m_shared;
        data.m_name = "Void Blob pulse";
        // Damage is 40 spirit only, with no growth per level.
        data.m_damages = new HitData.DamageTypes { m_spirit = 40 };
        data.m_damagesPerLevel = new HitData.DamageTypes();
        data.m_attackStatusEffect = null; data.m_attackStatusEffectChance = 0;
        data.m_consumeStatusEffect = null; data.m_spawnOnHit = null; data.m_spawnOnHitTerrain = null;
        data.m_startEffect = new EffectList(); data.m_triggerEffect = new EffectList(); data.m_hitEffect = new EffectList();
        data.m_trailStartEffect = new EffectList();
        // The AI may use the pulse from 0 to 2.7 m at any facing angle, at most every 3.6 s.
        data.m_aiAttackInterval = 3.6f; data.m_aiAttackRange = 2.7f; data.m_aiAttackRangeMin = 0; data.m_aiAttackMaxAngle = 180;
        // Both attacks keep the donor's animation but lose their effect on the world, as set in
        // AnimationOnly.
        data.m_attack = AnimationOnly(data.m_attack); data.m_secondaryAttack = AnimationOnly(data.m_secondaryAttack);
        if (!ItemManager.Instance.AddItem(weapon))
        {
            throw new System.InvalidOperationException("Void Blob animation weapon registration failed.");
        }

        _weaponReady = true;
        return drop2;
    }

    /// <summary>
    /// Returns a clone of the attack that keeps its animation and timing fields but has no attack
    /// type, projectile, spawns, terrain or friendly hits, effects, stamina, eitr or item use, and
    /// does not loop.
    /// </summary>
    private static Attack AnimationOnly(Attack source)
    {
        Attack clone = source.Clone();
        clone.m_attackType = Attack.AttackType.None;
        clone.m_attackProjectile = null;
        clone.m_spawnOnTrigger = null;
        clone.m_spawnOnHit = null;
        clone.m_hitTerrain = false;
        clone.m_hitFriendly = false;
        clone.m_startEffect = new EffectList();
        clone.m_triggerEffect = new EffectList();
        clone.m_hitEffect = new EffectList();
        clone.m_trailStartEffect = new EffectList();
        clone.m_attackStamina = 0;
        clone.m_attackEitr = 0;
        clone.m_consumeItem = false;
        clone.m_loopingAttack = false;
        return clone;
    }

    private static void TintMembrane(GameObject clone)
    {
        // Creates a 128×128 repeating texture with mipmaps. Apply(true, true) builds the mipmaps
        // and frees the CPU copy. The texture is recorded in Assets for Dispose.
        Texture2D Texture(string name, Color[] pixels)
        {
            Texture2D texture = new Texture2D(128, 128, TextureFormat.RGBA32, true) { name = name };
            texture.filterMode = FilterMode.Bilinear; texture.wrapMode = TextureWrapMode.Repeat;
            texture.SetPixels(pixels); texture.Apply(true, true); Assets.Add(texture); return texture;
        }

        // 16384 entries are 128 × 128 pixels, indexed y × 128 + x.
        var body = new Color[16384]; var emission = new Color[16384];
        for (int y = 0; y < 128; y++)
        {
            for (int x = 0; x < 128; x++)
            {
                float u = x / 128f, v = y / 128f;
                float mottle = Mathf.PerlinNoise(u * 5 + 7, v * 5 + 3), grain = Mathf.PerlinNoise(u * 31 + 13, v * 31 + 9);
                // Cracks follow diagonal bands where the bent sine is close to zero. Multiplying
                // by 18 keeps only values under 1/18, and squaring sharpens the fade. For example,
                // a sine of 0.02 gives (1 − 0.36)² ≈ 0.41.
                float crack = Mathf.Pow(Mathf.Clamp01(1 - Mathf.Abs(Mathf.Sin((u * 3 + v * 2 + mottle * .55f) * Mathf.PI)) * 18), 2);
                // Low-frequency mottle blends dark to mid violet. High-frequency grain scales
                // brightness between 0.8 and 1.15.
                body[y * 128 + x] = Color.Lerp(new Color(.045f, .018f, .075f), new Color(.24f, .10f, .34f), mottle) * (.8f + grain * .35f);
                emission[y * 128 + x] = new Color(.6f, .01f, 1) * crack * .7f;
            }
        }

        Texture2D bodyTexture = Texture("Beyond void membrane", body);
        Texture2D fissures = Texture("Beyond membrane spirit fissures", emission);
        // One violet material per distinct source material, so renderers that shared a material
        // still share its replacement.
        var cache = new Dictionary<Material, Material>();
        foreach (Renderer renderer in clone.GetComponentsInChildren<Renderer>(true))
        {
            // Particle, trail and line renderers keep their own materials.
            if (renderer is ParticleSystemRenderer || renderer is TrailRenderer || renderer is LineRenderer) continue;
            Material[] materials = renderer.sharedMaterials;
            for (int slot = 0; slot < materials.Length; slot++)
            {
                Material source = materials[slot];
                if (source == null) continue;
                if (!cache.TryGetValue(source, out Material violet))
                {
                    violet = new Material(source) { name = "Beyond void Blob " + source.name, mainTexture = bodyTexture,
                        mainTextureScale = Vector2.one, mainTextureOffset = Vector2.zero };
                    var touched = new List<string>();
                    for (int p = 0; p < violet.shader.GetPropertyCount(); p++)
                    {
                        if (violet.shader.GetPropertyType(p) != UnityEngine.Rendering.ShaderPropertyType.Color) continue;
                        string name = violet.shader.GetPropertyName(p);
                        Color color = violet.GetColor(name);
                        bool emissive = name.IndexOf("emiss", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                            name.IndexOf("rim", System.StringComparison.OrdinalIgnoreCase) >= 0;
                        float brightness = Mathf.Clamp(color.maxColorComponent, .30f, .85f);
                        // Colour properties named like emission or rim get one fixed deep violet.
                        // Others get violet scaled by their original brightest channel clamped to
                        // 0.30–0.85, so white becomes about (.26, .047, .39). The original alpha
                        // is kept.
                        Color result = emissive ? new Color(.18f, .008f, .35f) : new Color(.31f, .055f, .46f) * brightness;
                        result.a = color.a; violet.SetColor(name, result); touched.Add(name);
                    }

                    if (violet.HasProperty("_EmissionMap"))
                    {
                        violet.SetTexture("_EmissionMap", fissures);
                        violet.EnableKeyword("_EMISSION");
                    }

                    if (violet.HasProperty("_EmissionColor")) violet.SetColor("_EmissionColor", new Color(.6f, .01f, 1) * 1.5f);
                    if (violet.HasProperty("_Glossiness")) violet.SetFloat("_Glossiness", .62f);
                    Assets.Add(violet); cache.Add(source, violet);
                    Debug.Log("Beyond Void Blob membrane shader '" + violet.shader.name + "'; violet colors=" +
                        string.Join(",", touched) + "; emission map=" + violet.HasProperty("_EmissionMap") +
                        ". Native appearance requires testing.");
                }

                materials[slot] = violet;
            }
            renderer.sharedMaterials = materials;
        }
    }

    internal static bool CheckWeapon()
    {
        // True only when the weapon was registered and ObjectDB resolves the same prefab object
        // under its name as PrefabManager does.
        return _weaponReady && ObjectDB.instance != null &&
            ObjectDB.instance.GetItemPrefab(WeaponName) == PrefabManager.Instance.GetPrefab(WeaponName);
    }

    internal static void Dispose()
    {
        foreach (Object asset in Assets)
        {
            if (asset != null) Object.Destroy(asset);
        }

        Assets.Clear();
    }

    [HarmonyPatch(typeof(Humanoid), "StartAttack")]
    private static class StartPulse
    {
        /// <summary>
        /// Returning false skips the native StartAttack and reports failure whenever a Void Blob's
        /// agent refuses to start. Creatures without the agent are not affected.
        /// </summary>
        private static bool Prefix(Humanoid __instance, ref bool __result)
        {
            VoidBlobAgent agent = __instance.GetComponent<VoidBlobAgent>();
            if (agent == null || agent.CanStart())
            {
                return true;
            }

            __result = false;
            return false;
        }

        /// <summary>
        /// Begin is called only after a successful start. When the prefix skipped the original, the
        /// result here is false.
        /// </summary>
        private static void Postfix(Humanoid __instance, bool __result)
        {
            if (__result)
            {
                __instance.GetComponent<VoidBlobAgent>()?.Begin();
            }
        }
    }

    [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
    private static class HoldPulse
    {
        /// <summary>
        /// While the agent holds movement, the native AI update is skipped and reported as handled.
        /// </summary>
        private static bool Prefix(MonsterAI __instance, ref bool __result)
        {
            VoidBlobAgent agent = __instance.GetComponent<VoidBlobAgent>();
            if (agent == null || !agent.HoldMovement())
            {
                return true;
            }

            __result = true;
            return false;
        }
    }

    [HarmonyPatch(typeof(CharacterAnimEvent), "Die")]
    private static class AuthoredDeath
    {
        private static bool Prefix(CharacterAnimEvent __instance)
        {
            // Returns false, skipping the handler, for any object under a Void Blob. The two
            // patches below use the same test for the donor's jump and root-motion events.
            return __instance.GetComponentInParent<VoidBlobAgent>() == null;
        }
    }

    [HarmonyPatch(typeof(CharacterAnimEvent), "Jump")]
    private static class GroundedMotion
    {
        private static bool Prefix(CharacterAnimEvent __instance)
        {
            return __instance.GetComponentInParent<VoidBlobAgent>() == null;
        }
    }

    [HarmonyPatch(typeof(CharacterAnimEvent), "OnAnimatorMove")]
    private static class NoDonorRootMotion
    {
        private static bool Prefix(CharacterAnimEvent __instance)
        {
            return __instance.GetComponentInParent<VoidBlobAgent>() == null;
        }
    }
}
