/*
 * Builds a hostile humanoid prefab from the native Player prefab, plus a table of rebalanced
 * weapon definitions it can wield. QuestPlayerMirrorWeapons.PrepareStep is called repeatedly. It
 * prepares the unarmed weapon first, then at most one catalogue weapon per call, storing each as a
 * normalized ItemData keyed by stable name hash or recording why it failed.
 * QuestPlayerMirrorCreatures.PrepareStep waits for that table, checks the iron sword against its
 * damage constants, then clones Player, swaps Player for a Humanoid carrying Dverger's MonsterAI
 * values, and checks the body capsule. Both classes remember the scene (and ObjectDB) they
 * prepared against and report Ready only while those instances are still current.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Beyond.Core;
using Beyond.Plugin.Integration;
using Jotunn.Extensions;
using Jotunn.Managers;
using UnityEngine;

namespace Beyond.Plugin.World
{
    /// <summary>
    /// Native player mirror chassis. Removes player, drop, taming, trader and
    /// spawner behaviour from a player clone and rearms it as a hostile humanoid
    /// driven by Dverger monster AI.
    /// </summary>
    internal static class QuestPlayerMirrorCreatures
    {
        internal const string PrefabName = "Beyond_QuestPlayerMirror";
        internal const float BaseHealth = 100f;
        internal const float SwordBaseDamage = 55f;
        internal const float MaximumBodyRadius = .5f;
        internal const float MaximumBodyHeight = 2f;
        /// <summary>
        /// Registered prefab produced by the last successful preparation; it only counts as ready
        /// while the scene still returns this exact object for PrefabName.
        /// </summary>
        private static GameObject _template;
        private static string _status = "not prepared";
        /// <summary>
        /// Scene instance the template was prepared in; a new ZNetScene makes Ready false and
        /// forces a rebuild.
        /// </summary>
        private static ZNetScene _scene;

        /// <summary>
        /// Requires the current scene, the registered prefab being this template and the weapon
        /// table being complete, so a stale template from an earlier scene never reads as ready.
        /// </summary>
        internal static bool Ready => ZNetScene.instance != null && _scene == ZNetScene.instance && _template != null &&
                                      ZNetScene.instance.GetPrefab(PrefabName.GetStableHashCode()) == _template && QuestPlayerMirrorWeapons.Ready;
        internal static string Status => Ready ? "native player mirror ready" : _status;

        /// <summary>
        /// Public instance fields declared directly on Character and Humanoid (DeclaredOnly), so
        /// fields declared on Player itself are not carried over to the replacement Humanoid.
        /// </summary>
        private static readonly FieldInfo[] CharacterFields = SerializedFields(typeof(Character), typeof(Humanoid));
        private static readonly FieldInfo[] AiFields = SerializedFields(typeof(BaseAI), typeof(MonsterAI));

        /// <summary>
        /// Returns false while a prerequisite is still missing, so it can be called again later;
        /// throws when the sword source no longer matches the constants.
        /// </summary>
        internal static bool PrepareStep()
        {
            if (ZNetScene.instance == null) { _status = "waiting for the native scene"; return false; }
            if (Ready) return true;
            // The weapon table must finish first; this advances it by one step and reports not
            // ready.
            if (!QuestPlayerMirrorWeapons.Ready) { QuestPlayerMirrorWeapons.PrepareStep(); return false; }
            var source = PrefabManager.Instance.GetPrefab("Dverger");
            var sourceAi = source == null ? null : source.GetComponent<MonsterAI>();
            var sword = PrefabManager.Instance.GetPrefab("SwordIron");
            if (sourceAi == null || sword == null || PrefabManager.Instance.GetPrefab("Player") == null) { _status = "waiting for native player, Dverger and iron sword sources"; return false; }
            var item = sword.GetComponent<ItemDrop>();
            // The iron sword becomes the only default item, so it must be a melee weapon without a
            // projectile.
            if (item == null || !item.m_itemData.IsWeapon() || item.m_itemData.m_shared.m_attack is null || item.m_itemData.m_shared.m_attack.m_attackProjectile != null)
                throw new InvalidOperationException("The native mirror sword must be a non-projectile weapon.");
            var shared = item.m_itemData.m_shared;
            // Total and slash damage must both equal 55, meaning pure slash. The AI usage rules
            // must let it be used while walking, anywhere, at any health and against enemies, with
            // a positive finite interval and range.
            if (!Mathf.Approximately(shared.m_damages.GetTotalDamage(), SwordBaseDamage) || !Mathf.Approximately(shared.m_damages.m_slash, SwordBaseDamage) ||
                !shared.m_aiWhenWalking || shared.m_aiInDungeonOnly || shared.m_aiInMistOnly || shared.m_aiMinHealthPercentage > 0f ||
                shared.m_aiMaxHealthPercentage < 1f || shared.m_aiTargetType != ItemDrop.ItemData.AiTarget.Enemy ||
                !float.IsFinite(shared.m_aiAttackInterval) || shared.m_aiAttackInterval <= 0f ||
                !float.IsFinite(shared.m_aiAttackRange) || shared.m_aiAttackRange <= 0f)
                throw new InvalidOperationException("The native mirror sword no longer matches its 55-slash walking-melee budget.");
            Pov6Compatibility.Require("Quest player mirror", "creatures.leave-alone");
            global::Valheiman.Api.Creatures.LeaveAlone(PrefabName, "mellarel.beyond");
            try
            {
                // Configure runs on the Player clone; ValidateBody then re-checks the final
                // registered template.
                _template = EnemyPrefabRegistry.Prepare(PrefabName, "Player", clone => Configure(clone, sourceAi, sword));
                ValidateBody(_template);
                var body = RiftCreatures.MeasureBody(_template);
                _scene = ZNetScene.instance;
                _status = "native player mirror ready";
                var damage = item.m_itemData.m_shared.m_damages;
                UnityEngine.Debug.Log($"Beyond quest player mirror: native SwordIron base damage={damage.GetTotalDamage()}; slash={damage.m_slash}; AI interval={item.m_itemData.m_shared.m_aiAttackInterval}; AI range={item.m_itemData.m_shared.m_aiAttackRange}; chassis HP={BaseHealth}; body={body.Radius}x{body.Height}. Run scaling and the per-image mirror health budget are applied separately.");
                return true;
            }
            catch (Exception exception) { _status = exception.GetBaseException().Message; throw; }
        }

        /// <summary>
        /// Order matters. Player's values are captured before Player is destroyed, because they are
        /// lost afterwards, and are then restored onto the new Humanoid.
        /// </summary>
        private static void Configure(GameObject clone, MonsterAI sourceAi, GameObject sword)
        {
            // An inactive template keeps Unity from running Awake on the components added below.
            if (clone.activeInHierarchy) throw new InvalidOperationException("Player mirror sanitation requires an inactive native template.");
            var player = clone.GetComponent<Player>() ?? throw new InvalidOperationException("Native Player chassis is unavailable.");
            var visual = clone.transform.Find("Visual") ?? throw new InvalidOperationException("Native player visual rig is unavailable.");
            var visualWasActive = visual.gameObject.activeSelf;
            // The visual rig is hidden during the component swap and put back to its earlier
            // active state further down.
            visual.gameObject.SetActive(false);
            var playerValues = Capture(CharacterFields, player);
            // DestroyImmediate removes the components at once, unlike Destroy, which defers
            // removal to the end of the frame; the check on the next line relies on that.
            foreach (var controller in clone.GetComponentsInChildren<PlayerController>(true)) UnityEngine.Object.DestroyImmediate(controller);
            UnityEngine.Object.DestroyImmediate(player);
            if (clone.GetComponentsInChildren<Player>(true).Length != 0) throw new InvalidOperationException("A mirror template still contains player behavior.");
            var humanoid = clone.AddComponent<Humanoid>();
            // Restore copies the captured Character/Humanoid-level settings onto the Humanoid,
            // with array fields copied shallowly.
            Restore(CharacterFields, playerValues, humanoid);
            var monster = clone.GetComponent<MonsterAI>() ?? clone.AddComponent<MonsterAI>();
            // Dverger's AI settings are copied field by field. Capture clones the arrays, so the
            // template does not share array instances with the Dverger prefab, though their
            // elements are shared.
            Restore(AiFields, Capture(AiFields, sourceAi), monster);
            humanoid.m_nViewOverride = clone.GetComponent<ZNetView>();
            humanoid.m_name = L.Text("Mirror image"); humanoid.m_group = "mellarel.beyond.quest.player-mirror";
            // Demon faction, 100 HP and no full-health regeneration time.
            humanoid.m_faction = Character.Faction.Demon; humanoid.m_health = BaseHealth; humanoid.m_regenAllHPTime = 0f;
            humanoid.m_boss = false; humanoid.m_bossEvent = ""; humanoid.m_defeatSetGlobalKey = ""; humanoid.m_dreamCinematic = "";
            humanoid.m_aiSkipTarget = false; humanoid.m_aiCannotTargetOthers = false; humanoid.m_flying = false;
            humanoid.m_deathEffects = new EffectList(); humanoid.m_deathAnimation = false;
            // The sword is the sole default item. Random equipment pools and the unarmed fallback
            // are cleared so no other gear can appear.
            humanoid.m_defaultItems = new[] { sword };
            humanoid.m_randomWeapon = humanoid.m_randomArmor = humanoid.m_randomShield = Array.Empty<GameObject>();
            humanoid.m_randomSets = Array.Empty<Humanoid.ItemSet>(); humanoid.m_randomItems = Array.Empty<Humanoid.RandomItem>(); humanoid.m_unarmedWeapon = null;
            // The AI starts awake and hunts players, ignores player-built objects and fire, and
            // does not wander (random move range 0).
            monster.m_sleeping = false; monster.m_enableHuntPlayer = true; monster.m_attackPlayerObjects = false;
            monster.m_aggravatable = false; monster.m_passiveAggresive = false; monster.m_randomFly = false;
            monster.m_randomMoveRange = 0f; monster.m_avoidFire = false; monster.m_afraidOfFire = false;
            monster.m_consumeItems = new List<ItemDrop>(); monster.m_alertedMessage = monster.m_deathMessage = monster.m_spawnMessage = "";
            monster.m_alertedEffects = new EffectList(); monster.m_idleSound = new EffectList(); monster.m_wakeupEffects = new EffectList(); monster.m_sleepEffects = new EffectList();
            // Scans every MonoBehaviour, including inactive children. Drop and spawn-ability
            // components are matched by type; taming, breeding, growth, trading, spawning and talk
            // components are matched by type name.
            foreach (var behaviour in clone.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (behaviour is CharacterDrop || behaviour is SpawnAbility || behaviour.GetType().Name is "Tameable" or "Procreation" or "Growup" or "Trader"
                    or "SpawnOnDeath" or "SpawnOnDamaged" or "CreatureSpawner" or "SpawnArea" or "NpcTalk")
                    UnityEngine.Object.DestroyImmediate(behaviour);
            }
            var visualEquipment = clone.GetComponent<VisEquipment>() ?? throw new InvalidOperationException("Native player equipment rig is unavailable.");
            // The equipment rig keeps the player model path but no longer points at a Player
            // component.
            visualEquipment.m_isPlayer = true; visualEquipment.m_isArmorStand = false; visualEquipment.m_playerComponent = null; visualEquipment.m_randomModelIndex = false;
            visualEquipment.m_nViewOverride = clone.GetComponent<ZNetView>(); clone.GetComponent<ZNetView>().m_persistent = true;
            // Scale is reset so the capsule check below measures native size.
            clone.transform.localScale = Vector3.one; clone.AddComponent<QuestPlayerMirrorAppearance>();
            visual.gameObject.SetActive(visualWasActive);
            // Final isolation check: no Player, PlayerController or drop component, and exactly
            // one Humanoid.
            if (clone.GetComponent<Player>() != null || clone.GetComponent<PlayerController>() != null || clone.GetComponent<CharacterDrop>() != null ||
                clone.GetComponents<Humanoid>().Length != 1) throw new InvalidOperationException("Player mirror isolation is incomplete.");
            ValidateBody(clone);
        }

        /// <summary>
        /// Requires an enabled, non-trigger, Y-axis capsule (direction 1) with a finite center that
        /// fits a box with its origin at the feet, within a 0.0001 tolerance. Radius and horizontal
        /// offset plus radius must stay within .5, and the capsule must span from 0 to 2 in height.
        /// Example: center y=1 with height 2 spans 0..2 and passes; center y=.9 reaches −.1 and
        /// fails.
        /// </summary>
        private static void ValidateBody(GameObject clone)
        {
            var body = RiftCreatures.MeasureBody(clone);
            var capsule = clone.GetComponent<CapsuleCollider>();
            if (!capsule.enabled || capsule.isTrigger || capsule.direction != 1 || !float.IsFinite(capsule.center.x) || !float.IsFinite(capsule.center.y) || !float.IsFinite(capsule.center.z) ||
                body.Radius > MaximumBodyRadius + .0001f || body.Height > MaximumBodyHeight + .0001f ||
                Mathf.Abs(capsule.center.x) + body.Radius > MaximumBodyRadius + .0001f || Mathf.Abs(capsule.center.z) + body.Radius > MaximumBodyRadius + .0001f ||
                capsule.center.y - body.Height * .5f < -.0001f || capsule.center.y + body.Height * .5f > MaximumBodyHeight + .0001f)
                throw new InvalidOperationException("Native mirror capsule exceeds its feet-origin .5m x 2m route reserve.");
        }

        /// <summary>
        /// Skips static, readonly, const, [NonSerialized] and delegate-typed fields, leaving the
        /// plain settings that Capture/Restore can copy between components.
        /// </summary>
        private static FieldInfo[] SerializedFields(params Type[] types)
            => types.SelectMany(type => type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly))
                .Where(field => !field.IsStatic && !field.IsInitOnly && !field.IsLiteral && !field.IsNotSerialized && !typeof(Delegate).IsAssignableFrom(field.FieldType)).ToArray();

        /// <summary>
        /// Array values are cloned shallowly so the target gets its own array; every other value is
        /// copied as-is, which for reference types means shared objects.
        /// </summary>
        private static object[] Capture(FieldInfo[] fields, object source)
            => fields.Select(field => field.GetValue(source) is Array array ? array.Clone() : field.GetValue(source)).ToArray();

        /// <summary>
        /// Values are matched by index, so the array must come from Capture with the same fields
        /// array.
        /// </summary>
        private static void Restore(FieldInfo[] fields, object[] values, object target)
        {
            for (int i = 0; i < fields.Length; i++) fields[i].SetValue(target, values[i]);
        }
    }

    internal static class QuestPlayerMirrorWeapons
    {
        internal const string WeaponKey = "mellarel.beyond.quest.player-image.weapon";
        internal const string CapturedKey = "mellarel.beyond.quest.player-image.weapon.captured";
        internal const string DamageKey = "mellarel.beyond.quest.player-image.weapon.damage";
        internal const string DamageCapturedKey = "mellarel.beyond.quest.player-image.weapon.damage.captured";
        internal const string BuildKey = "mellarel.beyond.quest.player-image.weapon.build";
        internal const string BuildCapturedKey = "mellarel.beyond.quest.player-image.weapon.build.captured";
        /// <summary>
        /// Reflected object.MemberwiseClone, which makes a shallow copy of SharedData. Value fields
        /// become independent, while reference fields such as attacks stay shared; that is why
        /// attacks are cloned separately.
        /// </summary>
        private static readonly System.Reflection.MethodInfo Copy = typeof(object).GetMethod("MemberwiseClone", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!;
        /// <summary>
        /// Prepared definitions keyed by the stable hash of the prefab name; the unarmed weapon
        /// uses key 0.
        /// </summary>
        private static readonly Dictionary<int, ItemDrop.ItemData> Prepared = new();
        /// <summary>
        /// Failure reasons per hash. A hash is stored here or in Prepared, never in both, and is
        /// not retried until a reset.
        /// </summary>
        private static readonly Dictionary<int, string> Unsupported = new();
        /// <summary>
        /// Weak-keyed identity set of items handed out by TryFresh; an entry disappears when its
        /// item is garbage collected.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<ItemDrop.ItemData, object> PrivateItems = new();
        private static readonly object PrivateMarker = new();
        /// <summary>
        /// Snapshot of the catalogue walked by the _next cursor; _unarmed records that the unarmed
        /// weapon was handled.
        /// </summary>
        private static List<GameObject> _sources;
        private static ZNetScene _scene;
        private static ObjectDB _db;
        private static int _next;
        private static bool _unarmed;

        /// <summary>
        /// Complete only when the scene and ObjectDB are unchanged, the cursor has passed every
        /// snapshot entry and the unarmed weapon has been handled.
        /// </summary>
        internal static bool Ready => ZNetScene.instance != null && _scene == ZNetScene.instance && _db == ObjectDB.instance && _sources is not null && _next == _sources.Count && _unarmed;

        internal static bool PrepareStep()
        {
            if (ZNetScene.instance == null || ObjectDB.instance == null) return false;
            // A new scene or ObjectDB discards all prepared data and restarts the walk, after
            // checking that the catalogue size is supported.
            if (_scene != ZNetScene.instance || _db != ObjectDB.instance)
            {
                if (!QuestMirrorCombatRules.CatalogueSupported(ObjectDB.instance.m_items.Count))
                    throw new InvalidOperationException("Player-image item catalogue has " + ObjectDB.instance.m_items.Count + " definitions; supported maximum is " + 65536 + ".");
                _scene = ZNetScene.instance; _db = ObjectDB.instance; _next = 0; _unarmed = false; BeyondCombatEffects.ClearMirrorEffectValidation(); Prepared.Clear(); Unsupported.Clear();
                // Copying the list keeps the cursor stable even if ObjectDB's list changes during
                // the walk.
                _sources = new(ObjectDB.instance.m_items); }
            if (Ready) return true;
            // The unarmed weapon takes a whole call of its own; the catalogue walk starts on the
            // next call.
            if (!_unarmed)
            {
                var humanoid = PrefabManager.Instance.GetPrefab("Player")?.GetComponent<Player>();
                if (humanoid?.m_unarmedWeapon == null) return false;
                Prepare(humanoid.m_unarmedWeapon.gameObject, 0); _unarmed = true; return false;
            }
            // Skips at most 16 non-weapon, icon-less or null entries per call, but returns right
            // after the first weapon it prepares, so each call prepares at most one weapon.
            for (int steps = 0; steps < 16 && _next < _sources.Count; steps++)
            {
                var source = _sources[_next++]; if (source == null) continue;
                var item = source.GetComponent<ItemDrop>();
                if (item == null || !item.m_itemData.IsWeapon() || item.m_itemData.m_shared.m_icons is null || item.m_itemData.m_shared.m_icons.Length == 0) continue;
                // Returns true only when that weapon was the last entry in the snapshot.
                Prepare(source, source.name.GetStableHashCode()); return Ready;
            }
            return Ready;
        }

        /// <summary>
        /// Builds a normalized copy of a weapon definition. Any exception records the reason in
        /// Unsupported and logs a warning instead of adding to Prepared.
        /// </summary>
        private static void Prepare(GameObject prefab, int hash)
        {
            try
            {
                if (Prepared.ContainsKey(hash) || Unsupported.ContainsKey(hash)) return;
                var description = prefab.GetComponent<ItemDrop>() ?? throw new InvalidOperationException("missing native weapon definition");
                var shared = description.m_itemData.m_shared;
                var basePrimary = shared.m_attack ?? throw new InvalidOperationException("missing primary attack");
                if (string.IsNullOrEmpty(basePrimary.m_attackAnimation) || basePrimary.m_attackAnimation.Length > 128)
                    throw new InvalidOperationException("missing or unsupported native attack animation");
                // Projectile and trigger-projectile primaries count as ranged. Otherwise only
                // horizontal, vertical and area swings are accepted.
                bool bow = basePrimary.m_attackType is Attack.AttackType.Projectile or Attack.AttackType.TriggerProjectile;
                if (!bow && basePrimary.m_attackType is not (Attack.AttackType.Horizontal or Attack.AttackType.Vertical or Attack.AttackType.Area))
                    throw new InvalidOperationException("primary attack is a utility/summon rather than a direct combat attack");
                // Works on a cloned item with its own shallow copy of the shared data, forced to
                // quality 1, variant 0, a stack of 1 and world level 0, so the native definition
                // is left untouched.
                var item = description.m_itemData.Clone(); item.m_dropPrefab = prefab;
                item.m_shared = (ItemDrop.ItemData.SharedData)Copy.Invoke(shared, null)!; item.m_quality = 1; item.m_variant = 0; item.m_stack = 1; item.m_worldLevel = 0;
                item.m_customData = new Dictionary<string, string>();
                var data = item.m_shared; var attack = basePrimary.Clone();
                if (bow && !string.IsNullOrEmpty(shared.m_ammoType))
                {
                    // Only arrow and bolt ammo types map to a fixed ammunition prefab. Any other
                    // ammo type leaves the name empty and fails below.
                    string name = shared.m_ammoType == "$ammo_arrows" || shared.m_ammoType == "arrows" ? "ArrowWood" : shared.m_ammoType == "$ammo_bolts" || shared.m_ammoType == "bolts" ? "BoltBone" : "";
                    var ammo = name.Length == 0 ? null : ObjectDB.instance.GetItemPrefab(name)?.GetComponent<ItemDrop>();
                    if (ammo == null || ammo.m_itemData.m_shared.m_ammoType != shared.m_ammoType)
                        throw new InvalidOperationException("no reviewed finite native ammunition for " + shared.m_ammoType);
                    var ammoData = ammo.m_itemData.m_shared; var ammoAttack = ammoData.m_attack;
                    if (ammoAttack?.m_attackProjectile == null) throw new InvalidOperationException("native ammunition lacks its direct projectile");
                    // The ammunition's projectile is used, and its velocity, accuracy and damage
                    // are added on top of the weapon's own values.
                    attack.m_attackProjectile = ammoAttack.m_attackProjectile;
                    attack.m_projectileVel += ammoAttack.m_projectileVel;
                    attack.m_projectileAccuracy += ammoAttack.m_projectileAccuracy;
                    data.m_damages.Add(ammoData.m_damages);
                }
                if (bow)
                {
                    // Ranged attacks are flattened to an instant release at fixed speed and
                    // accuracy (minimum equals base), with exactly one burst per release.
                    attack.m_attackType = Attack.AttackType.Projectile; attack.m_bowDraw = false; attack.m_randomVelocity = false;
                    attack.m_projectileVelMin = attack.m_projectileVel; attack.m_projectileAccuracyMin = attack.m_projectileAccuracy;
                    if (attack.m_attackProjectile == null || !float.IsFinite(attack.m_projectileVel) || attack.m_projectileVel <= 0f)
                        throw new InvalidOperationException("native ranged attack lacks a finite direct projectile or velocity");
                    if (attack.m_projectiles < 1 || attack.m_projectiles > 12)
                        throw new InvalidOperationException("native ranged attack exceeds the per-release projectile bound");
                    attack.m_projectileBursts = 1; attack.m_burstInterval = 0f;
                    attack = BeyondCombatEffects.PrepareMirrorAttack(attack, prefab.name, data);
                }
                else { attack.m_bowDraw = false; attack.m_attackRange = Mathf.Clamp(attack.m_attackRange, .5f, 4f); attack.m_attackRayWidth = Mathf.Clamp(attack.m_attackRayWidth, 0f, 4f); }
                // Tool and non-player damage is zeroed before totalling, so it does not count
                // toward the budget.
                data.m_damages.m_chop = data.m_damages.m_pickaxe = data.m_damages.m_nonPlayer = 0f;
                float baseDamage = data.m_damages.GetTotalDamage();
                if (!float.IsFinite(baseDamage) || baseDamage <= 0f) throw new InvalidOperationException("native weapon has no finite combat damage");
                // Scales every damage type so one release totals 55. For example, a 110-damage
                // sword gets ×0.5. A bow at 50 total (bow plus arrow) firing 2 projectiles gets
                // 55/50/2 = 0.55, so each projectile deals 27.5 and both together deal 55.
                data.m_damages.Modify(QuestPlayerMirrorCreatures.SwordBaseDamage / baseDamage / (bow ? attack.m_projectiles : 1));
                data.m_damagesPerLevel = default; data.m_useDurability = false; data.m_attackStatusEffect = null; data.m_attackStatusEffectChance = 0f; data.m_consumeStatusEffect = null; data.m_spawnOnHit = null;
                data.m_spawnOnHitTerrain = null; data.m_ammoType = ""; data.m_equipStatusEffect = data.m_setStatusEffect = null;
                data.m_aiWhenWalking = true; data.m_aiWhenFlying = false; data.m_aiWhenSwiming = false; data.m_aiInMistOnly = false; data.m_aiInDungeonOnly = false;
                data.m_aiMinHealthPercentage = 0f; data.m_aiMaxHealthPercentage = 1f; data.m_aiTargetType = ItemDrop.ItemData.AiTarget.Enemy;
                // Melee AI range is reach + .5 clamped to 2–4 (reach 1.5 gives 2; reach 3.8 gives
                // 4). Ranged attacks use 25 m, with a minimum distance of at least 2 m.
                data.m_aiAttackInterval = bow ? 2.5f : 2f; data.m_aiAttackRange = bow ? 25f : Mathf.Clamp(attack.m_attackRange + .5f, 2f, 4f);
                data.m_aiAttackRangeMin = bow ? Math.Max(2f, attack.m_attackRange + .5f) : 0f; data.m_aiAttackMaxAngle = bow ? 15 : 30;
                // All resource costs, health-based modifiers, self-harm and skill gain are
                // cleared, so the attack costs nothing and deals only its scaled damage.
                attack.m_attackEitr = attack.m_attackStamina = attack.m_attackHealth = attack.m_attackHealthPercentage = 0f; attack.m_attackHealthLowBlockUse = false; attack.m_selfDamage = 0; attack.m_attackKillsSelf = false; attack.m_attackHealthReturnHit = attack.m_attackEitrAdd = attack.m_staminaReturnPerMissingHP = 0f; attack.m_attackAdrenaline = attack.m_attackUseAdrenaline = 0f;
                attack.m_damageMultiplierPerMissingHP = attack.m_damageMultiplierByTotalHealthMissing = 0f; attack.m_damageMultiplier = 1f; attack.m_lastChainDamageMultiplier = 1f;
                attack.m_consumeItem = false; attack.m_requiresReload = attack.m_perBurstResourceUsage = false;
                attack.m_spawnOnHit = attack.m_spawnOnTrigger = null; attack.m_hitFriendly = attack.m_hitTerrain = attack.m_harvest = attack.m_snowShovel = false; attack.m_attach = attack.m_toggleFlying = false; attack.m_raiseSkillAmount = 0f;
                BeyondCombatEffects.FreezeMirrorEffects(data);
                BeyondCombatEffects.FreezeMirrorEffects(attack);
                // The secondary attack is an independent clone of the normalized primary, so both
                // attacks behave the same.
                data.m_attack = attack; data.m_secondaryAttack = attack.Clone(); Prepared.Add(hash, item);
            }
            catch (Exception exception)
            {
                string reason = exception.GetBaseException().Message; Unsupported[hash] = reason;
                UnityEngine.Debug.LogWarning("Beyond player-image weapon unavailable: " + prefab.name + "; " + reason + "; no substitute melee attack.");
            }
        }

        /// <summary>
        /// True only for items produced by TryFresh, because only that method adds items to
        /// PrivateItems.
        /// </summary>
        internal static bool IsPrivate(ItemDrop.ItemData item) => item is not null && PrivateItems.TryGetValue(item, out _);
        /// <summary>
        /// Gives each caller its own item, shared data and attacks, so edits to one copy do not
        /// leak into the prepared definition. Fails with the stored reason while preparation is
        /// incomplete or the hash was never prepared.
        /// </summary>
        internal static bool TryFresh(int hash, out ItemDrop.ItemData item, out string reason)
        {
            item = null;
            if (!Ready) { reason = "weapon preparation is incomplete"; return false; }
            if (!Prepared.TryGetValue(hash, out var source)) { reason = Unsupported.TryGetValue(hash, out var text) ? text : "captured base weapon is absent from the prepared definitions"; return false; }
            item = source.Clone(); item.m_shared = (ItemDrop.ItemData.SharedData)Copy.Invoke(source.m_shared, null)!;
            item.m_shared.m_attack = source.m_shared.m_attack.Clone(); item.m_shared.m_secondaryAttack = source.m_shared.m_secondaryAttack.Clone(); PrivateItems.Add(item, PrivateMarker); reason = ""; return true;
        }
    }
}
