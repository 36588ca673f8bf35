/*
 * Sorts the member fields of two game data types, item shared data and attacks, against a fixed
 * allow-list. For a field with a given name and exact type name, it says whether the field is
 * plain data, a gameplay reference or an appearance reference. The private table Fields is the one
 * source for this: Field looks up a single member, Ordered lists a type's members in a stable
 * order with their type names and routes, and Complete checks that a caller's member list matches
 * the table for that type exactly. Shape maps a type name to a coarse value category. NativeVisual
 * and Prefab give yes/no answers about strings. Nothing writes to Fields after initialization, so
 * calls need no particular order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Beyond.Core
{
    /// <summary>
    /// Every member is static, and the lookup table is built once by the type initializer. Keys
    /// take the form "DeclaringType::fieldName". Nested type names use '/' between levels, such as
    /// "ItemDrop/ItemData/SharedData", and generic names carry a backtick arity, such as
    /// "System.Collections.Generic.List`1&lt;...&gt;". Callers must spell declaring types and field
    /// types exactly this way, because every comparison in the class is ordinal and case-sensitive.
    /// </summary>
    public static class MarketplaceDonorScopePolicy
    {
        /// <summary>
        /// Unsupported is never stored in Fields. Only Field returns it, for a name or type that is
        /// not in the table. AppearanceUnverified is the plug-in's name for Appearance.
        /// </summary>
        public enum Route { Value, Gameplay, Appearance, Unsupported, AppearanceUnverified = Appearance }
        /// <summary>
        /// This is a const, so its value is copied into any assembly compiled against it. Code in
        /// another assembly sees a change only after that assembly is rebuilt. No method in this
        /// class reads it.
        /// </summary>
        public const string Id = "quadano-scoped-donor-v1";
        /// <summary>
        /// This fixed 64-character hexadecimal constant is not computed or checked anywhere in this
        /// class. Adding, removing or rerouting entries in Fields leaves it unchanged. Like Id, it
        /// is a const, so other assemblies keep the value they were compiled with.
        /// </summary>
        public const string FieldContract = "33d2d9b8a0e831577c3df5cfc43bcaedf56c80002ccd4a6ba6a4aca1cf77ab74";
        /// <summary>
        /// Each value pairs the field's exact type name, stored under the tuple name Shape, with
        /// its Route. This stored string is the full type name such as "System.Single", not the
        /// short category that the Shape method returns. Field and Complete compare it with ==, so
        /// a caller must pass the same spelling. In this table, entries typed EffectList,
        /// UnityEngine.Material or UnityEngine.Sprite[] route to Appearance. Entries holding
        /// Attack, StatusEffect, PieceTable, ItemDrop or UnityEngine.GameObject route to Gameplay.
        /// The remaining types, including AnimationCurve, lists and enums, route to Value. Only the
        /// prefixes "ItemDrop/ItemData/SharedData::" and "Attack::" occur as keys.
        /// </summary>
        private static readonly Dictionary<string, (string Shape, Route Route)> Fields =
            new(StringComparer.Ordinal)
            {
                ["ItemDrop/ItemData/SharedData::m_aiAttackInterval"] = ("System.Single", Route.Value),
                ["ItemDrop/ItemData/SharedData::m_aiAttackMaxAngle"] = ("System.Single", Route.Value),
                ["ItemDrop/ItemData/SharedData::m_aiAttackRange"] = ("System.Single", Route.Value),
                ["ItemDrop/ItemData/SharedData::m_aiAttackRangeMin"] = ("System.Single", Route.Value),
                ["ItemDrop/ItemData/SharedData::m_aiInDungeonOnly"] = ("System.Boolean", Route.Value),
                ["ItemDrop/ItemData/SharedData::m_aiInMistOnly"] = ("System.Boolean", Route.Value),
                ["ItemDrop/ItemData/SharedData::m_aiInvertAngleCheck"] = ("System.Boolean", Route.Value),
                ["ItemDrop/ItemData/SharedData::m_aiMaxHealthPercentage"] = ("System.Single", Route.Value),
                ["ItemDrop/ItemData/SharedData::m_aiMinHealthPercentage"] = ("System.Single", Route.Value),
                ["ItemDrop/ItemData/SharedData::m_aiPrioritized"] = ("System.Boolean", Route.Value),
                ["ItemDrop/ItemData/SharedData::m_aiPrioritizedIfAngleCheckValid"] = ("System.Boolean", Route.Value),
                ["ItemDrop/ItemData/SharedData::m_aiTargetType"] = ("ItemDrop/ItemData/AiTarget", Route.Value),
                ["ItemDrop/ItemData/SharedData::m_aiWhenFlying"] = ("System.Boolean", Route.Value),
                ["ItemDrop/ItemData/SharedData::m_aiWhenFlyingAltitudeMax"] = ("System.Single", Route.Value),
                ["ItemDrop/ItemData/SharedData::m_aiWhenFlyingAltitudeMin"] = ("System.Single", Route.Value),
                ["ItemDrop/ItemData/SharedData::m_aiWhenSwiming"] = ("System.Boolean", Route.Value),
                ["ItemDrop/ItemData/SharedData::m_aiWhenWalking"] = ("System.Boolean", Route.Value),
                ["ItemDrop/ItemData/SharedData::m_alwaysRotate"] = ("System.Boolean", Route.Value),
                ["ItemDrop/ItemData/SharedData::m_ammoType"] = ("System.String", Route.Value),
                ["ItemDrop/ItemData/SharedData::m_animationState"] = ("ItemDrop/ItemData/AnimationState", Route.Value),
                ["ItemDrop/ItemData/SharedData::m_appendToolTip"] = ("ItemDrop", Route.Gameplay),
                ["ItemDrop/ItemData/SharedData::m_armor"] = ("System.Single", Route.Value),
                ["ItemDrop/ItemData/SharedData::m_armorMaterial"] = ("UnityEngine.Material", Route.Appearance),
                ["ItemDrop/ItemData/SharedData::m_armorPerLevel"] = ("System.Single", Route.Value),
                ["ItemDrop/ItemData/SharedData::m_attachOverride"] = ("ItemDrop/ItemData/ItemType", Route.Value),
                ["ItemDrop/ItemData/SharedData::m_attack"] = ("Attack", Route.Gameplay),
                ["ItemDrop/ItemData/SharedData::m_attackForce"] = ("System.Single", Route.Value),
                ["ItemDrop/ItemData/SharedData::m_attackStaminaModifier"] = ("System.Single", Route.Value),
                ["ItemDrop/ItemData/SharedData::m_attackStatusEffect"] = ("StatusEffect", Route.Gameplay),
                ["ItemDrop/ItemData/SharedData::m_attackStatusEffectChance"] = ("System.Single", Route.Value),
                ["ItemDrop/ItemData/SharedData::m_autoStack"] = ("System.Boolean", Route.Value),
                ["ItemDrop/ItemData/SharedData::m_backstabBonus"] = ("System.Single", Route.Value),
                ["ItemDrop/ItemData/SharedData::m_blockable"] = ("System.Boolean", Route.Value),
                ["ItemDrop/ItemData/SharedData::m_blockAdrenaline"] = ("System.Single", Route.Value),
                ["ItemDrop/ItemData/SharedData::m_blockChargeBlockingDecayMult"] = ("System.Single", Route.Value),
                ["ItemDrop/ItemData/SharedData::m_blockChargeDecayTime"] = ("System.Single", Route.Value),
                ["ItemDrop/ItemData/SharedData::m_blockChargeEffects"] = ("EffectList", Route.Appearance),
                ["ItemDrop/ItemData/SharedData::m_blockEffect"] = ("EffectList", Route.Appearance),
                ["ItemDrop/ItemData/SharedData::m_blockPower"] = ("System.Single", Route.Value),
                ["ItemDrop/ItemData/SharedData::m_blockPowerPerLevel"] = ("System.Single", Route.Value),
                ["ItemDrop/ItemData/SharedData::m_blockStaminaModifier"] = ("System.Single", Route.Value),
                ["ItemDrop/ItemData/SharedData::m_breakChance"] = ("System.Single", Route.Value),
                ["ItemDrop/ItemData/SharedData::m_breakReturnIngreientsAmount"] = ("System.Single", Route.Value),
                ["ItemDrop/ItemData/SharedData::m_buildBlockCharges"] = ("System.Boolean", Route.Value),
                ["ItemDrop/ItemData/SharedData::m_buildEffect"] = ("EffectList", Route.Appearance),
                ["ItemDrop/ItemData/SharedData::m_buildPieces"] = ("PieceTable", Route.Gameplay),
                ["ItemDrop/ItemData/SharedData::m_canBeReparied"] = ("System.Boolean", Route.Value),
                ["ItemDrop/ItemData/SharedData::m_centerCamera"] = ("System.Boolean", Route.Value),
                ["ItemDrop/ItemData/SharedData::m_consumeStatusEffect"] = ("StatusEffect", Route.Gameplay),
                ["ItemDrop/ItemData/SharedData::m_damageModifiers"] = ("System.Collections.Generic.List`1<HitData/DamageModPair>", Route.Value),
                ["ItemDrop/ItemData/SharedData::m_damages"] = ("HitData/DamageTypes", Route.Value),
                ["ItemDrop/ItemData/SharedData::m_damagesPerLevel"] = ("HitData/DamageTypes", Route.Value),
                ["ItemDrop/ItemData/SharedData::m_deflectionForce"] = ("System.Single", Route.Value),
                ["ItemDrop/ItemData/SharedData::m_deflectionForcePerLevel"] = ("System.Single", Route.Value),
                ["ItemDrop/ItemData/SharedData::m_description"] = ("System.String", Route.Value),
                ["ItemDrop/ItemData/SharedData::m_destroyBroken"] = ("System.Boolean", Route.Value),
                ["ItemDrop/ItemData/SharedData::m_destroyEffect"] = ("EffectList", Route.Appearance),
                ["ItemDrop/ItemData/SharedData::m_dlc"] = ("System.String", Route.Value),
                ["ItemDrop/ItemData/SharedData::m_dodgeable"] = ("System.Boolean", Route.Value),
                ["ItemDrop/ItemData/SharedData::m_dodgeStaminaModifier"] = ("System.Single", Route.Value),
                ["ItemDrop/ItemData/SharedData::m_durabilityDrain"] = ("System.Single", Route.Value),
                ["ItemDrop/ItemData/SharedData::m_durabilityPerLevel"] = ("System.Single", Route.Value),
                ["ItemDrop/ItemData/SharedData::m_eitrRegenModifier"] = ("System.Single", Route.Value),
                ["ItemDrop/ItemData/SharedData::m_equipDuration"] = ("System.Single", Route.Value),
                ["ItemDrop/ItemData/SharedData::m_equipEffect"] = ("EffectList", Route.Appearance),
                ["ItemDrop/ItemData/SharedData::m_equipStatusEffect"] = ("StatusEffect", Route.Gameplay),
                ["ItemDrop/ItemData/SharedData::m_food"] = ("System.Single", Route.Value),
                ["ItemDrop/ItemData/SharedData::m_foodBurnTime"] = ("System.Single", Route.Value),
                ["ItemDrop/ItemData/SharedData::m_foodEatAnimTime"] = ("System.Single", Route.Value),
                ["ItemDrop/ItemData/SharedData::m_foodEitr"] = ("System.Single", Route.Value),
                ["ItemDrop/ItemData/SharedData::m_foodRegen"] = ("System.Single", Route.Value),
                ["ItemDrop/ItemData/SharedData::m_foodStamina"] = ("System.Single", Route.Value),
                ["ItemDrop/ItemData/SharedData::m_fullAdrenalineSE"] = ("StatusEffect", Route.Gameplay),
                ["ItemDrop/ItemData/SharedData::m_heatResistanceModifier"] = ("System.Single", Route.Value),
                ["ItemDrop/ItemData/SharedData::m_helmetBeardSettings"] = ("System.Collections.Generic.List`1<ItemDrop/ItemData/HelmetHairSettings>", Route.Value),
                ["ItemDrop/ItemData/SharedData::m_helmetHairSettings"] = ("System.Collections.Generic.List`1<ItemDrop/ItemData/HelmetHairSettings>", Route.Value),
                ["ItemDrop/ItemData/SharedData::m_helmetHideBeard"] = ("ItemDrop/ItemData/HelmetHairType", Route.Value),
                ["ItemDrop/ItemData/SharedData::m_helmetHideHair"] = ("ItemDrop/ItemData/HelmetHairType", Route.Value),
                ["ItemDrop/ItemData/SharedData::m_hitEffect"] = ("EffectList", Route.Appearance),
                ["ItemDrop/ItemData/SharedData::m_hitTerrainEffect"] = ("EffectList", Route.Appearance),
                ["ItemDrop/ItemData/SharedData::m_hitVariant"] = ("System.Int16", Route.Value),
                ["ItemDrop/ItemData/SharedData::m_holdStartEffect"] = ("EffectList", Route.Appearance),
                ["ItemDrop/ItemData/SharedData::m_homeItemsStaminaModifier"] = ("System.Single", Route.Value),
                ["ItemDrop/ItemData/SharedData::m_hoverOffset"] = ("System.Single", Route.Value),
                ["ItemDrop/ItemData/SharedData::m_iceShoes"] = ("System.Boolean", Route.Value),
                ["ItemDrop/ItemData/SharedData::m_iceSkates"] = ("System.Boolean", Route.Value),
                ["ItemDrop/ItemData/SharedData::m_icons"] = ("UnityEngine.Sprite[]", Route.Appearance),
                ["ItemDrop/ItemData/SharedData::m_isDrink"] = ("System.Boolean", Route.Value),
                ["ItemDrop/ItemData/SharedData::m_itemStandOffsets"] = ("System.Collections.Generic.List`1<ItemStand/OrientationSettings>", Route.Value),
                ["ItemDrop/ItemData/SharedData::m_itemType"] = ("ItemDrop/ItemData/ItemType", Route.Value),
                ["ItemDrop/ItemData/SharedData::m_jumpStaminaModifier"] = ("System.Single", Route.Value),
                ["ItemDrop/ItemData/SharedData::m_maxAdrenaline"] = ("System.Single", Route.Value),
                ["ItemDrop/ItemData/SharedData::m_maxBlockCharges"] = ("System.Int32", Route.Value),
                ["ItemDrop/ItemData/SharedData::m_maxDurability"] = ("System.Single", Route.Value),
                ["ItemDrop/ItemData/SharedData::m_maxQuality"] = ("System.Int32", Route.Value),
                ["ItemDrop/ItemData/SharedData::m_maxStackSize"] = ("System.Int32", Route.Value),
                ["ItemDrop/ItemData/SharedData::m_movementModifier"] = ("System.Single", Route.Value),
                ["ItemDrop/ItemData/SharedData::m_name"] = ("System.String", Route.Value),
                ["ItemDrop/ItemData/SharedData::m_perfectBlockAdrenaline"] = ("System.Single", Route.Value),
                ["ItemDrop/ItemData/SharedData::m_perfectBlockStaminaRegen"] = ("System.Single", Route.Value),
                ["ItemDrop/ItemData/SharedData::m_perfectBlockStatusEffect"] = ("StatusEffect", Route.Gameplay),
                ["ItemDrop/ItemData/SharedData::m_placementDurabilityMax"] = ("System.Single", Route.Value),
                ["ItemDrop/ItemData/SharedData::m_placementDurabilitySkill"] = ("Skills/SkillType", Route.Value),
                ["ItemDrop/ItemData/SharedData::m_projectileToolTip"] = ("System.Boolean", Route.Value),
                ["ItemDrop/ItemData/SharedData::m_questItem"] = ("System.Boolean", Route.Value),
                ["ItemDrop/ItemData/SharedData::m_runStaminaModifier"] = ("System.Single", Route.Value),
                ["ItemDrop/ItemData/SharedData::m_scaleByQuality"] = ("System.Single", Route.Value),
                ["ItemDrop/ItemData/SharedData::m_scaleWeightByQuality"] = ("System.Single", Route.Value),
                ["ItemDrop/ItemData/SharedData::m_secondaryAttack"] = ("Attack", Route.Gameplay),
                ["ItemDrop/ItemData/SharedData::m_setName"] = ("System.String", Route.Value),
                ["ItemDrop/ItemData/SharedData::m_setSize"] = ("System.Int32", Route.Value),
                ["ItemDrop/ItemData/SharedData::m_setStatusEffect"] = ("StatusEffect", Route.Gameplay),
                ["ItemDrop/ItemData/SharedData::m_skillType"] = ("Skills/SkillType", Route.Value),
                ["ItemDrop/ItemData/SharedData::m_sneakStaminaModifier"] = ("System.Single", Route.Value),
                ["ItemDrop/ItemData/SharedData::m_spawnOnHit"] = ("UnityEngine.GameObject", Route.Gameplay),
                ["ItemDrop/ItemData/SharedData::m_spawnOnHitTerrain"] = ("UnityEngine.GameObject", Route.Gameplay),
                ["ItemDrop/ItemData/SharedData::m_startEffect"] = ("EffectList", Route.Appearance),
                ["ItemDrop/ItemData/SharedData::m_subtitle"] = ("System.String", Route.Value),
                ["ItemDrop/ItemData/SharedData::m_successUpgradeSteps"] = ("System.Int32", Route.Value),
                ["ItemDrop/ItemData/SharedData::m_swimStaminaModifier"] = ("System.Single", Route.Value),
                ["ItemDrop/ItemData/SharedData::m_tamedOnly"] = ("System.Boolean", Route.Value),
                ["ItemDrop/ItemData/SharedData::m_teleportable"] = ("System.Boolean", Route.Value),
                ["ItemDrop/ItemData/SharedData::m_timedBlockBonus"] = ("System.Single", Route.Value),
                ["ItemDrop/ItemData/SharedData::m_toolTier"] = ("System.Int32", Route.Value),
                ["ItemDrop/ItemData/SharedData::m_trailStartEffect"] = ("EffectList", Route.Appearance),
                ["ItemDrop/ItemData/SharedData::m_triggerEffect"] = ("EffectList", Route.Appearance),
                ["ItemDrop/ItemData/SharedData::m_trophyPos"] = ("UnityEngine.Vector2Int", Route.Value),
                ["ItemDrop/ItemData/SharedData::m_unequipEffect"] = ("EffectList", Route.Appearance),
                ["ItemDrop/ItemData/SharedData::m_upgradeChance"] = ("System.Single", Route.Value),
                ["ItemDrop/ItemData/SharedData::m_useDurability"] = ("System.Boolean", Route.Value),
                ["ItemDrop/ItemData/SharedData::m_useDurabilityDrain"] = ("System.Single", Route.Value),
                ["ItemDrop/ItemData/SharedData::m_value"] = ("System.Int32", Route.Value),
                ["ItemDrop/ItemData/SharedData::m_variants"] = ("System.Int32", Route.Value),
                ["ItemDrop/ItemData/SharedData::m_weight"] = ("System.Single", Route.Value),
                ["Attack::m_attach"] = ("System.Boolean", Route.Value),
                ["Attack::m_attackAdrenaline"] = ("System.Single", Route.Value),
                ["Attack::m_attackAngle"] = ("System.Single", Route.Value),
                ["Attack::m_attackAnimation"] = ("System.String", Route.Value),
                ["Attack::m_attackChainLevels"] = ("System.Int32", Route.Value),
                ["Attack::m_attackEitr"] = ("System.Single", Route.Value),
                ["Attack::m_attackEitrAdd"] = ("System.Single", Route.Value),
                ["Attack::m_attackHealth"] = ("System.Single", Route.Value),
                ["Attack::m_attackHealthLowBlockUse"] = ("System.Boolean", Route.Value),
                ["Attack::m_attackHealthPercentage"] = ("System.Single", Route.Value),
                ["Attack::m_attackHealthReturnHit"] = ("System.Single", Route.Value),
                ["Attack::m_attackHeight"] = ("System.Single", Route.Value),
                ["Attack::m_attackHeightChar1"] = ("System.Single", Route.Value),
                ["Attack::m_attackHeightChar2"] = ("System.Single", Route.Value),
                ["Attack::m_attackHitNoise"] = ("System.Single", Route.Value),
                ["Attack::m_attackKillsSelf"] = ("System.Boolean", Route.Value),
                ["Attack::m_attackOffset"] = ("System.Single", Route.Value),
                ["Attack::m_attackOriginJoint"] = ("System.String", Route.Value),
                ["Attack::m_attackProjectile"] = ("UnityEngine.GameObject", Route.Gameplay),
                ["Attack::m_attackRandomAnimations"] = ("System.Int32", Route.Value),
                ["Attack::m_attackRange"] = ("System.Single", Route.Value),
                ["Attack::m_attackRayWidth"] = ("System.Single", Route.Value),
                ["Attack::m_attackRayWidthCharExtra"] = ("System.Single", Route.Value),
                ["Attack::m_attackStamina"] = ("System.Single", Route.Value),
                ["Attack::m_attackStartNoise"] = ("System.Single", Route.Value),
                ["Attack::m_attackType"] = ("Attack/AttackType", Route.Value),
                ["Attack::m_attackUseAdrenaline"] = ("System.Single", Route.Value),
                ["Attack::m_blockReloadTime"] = ("System.Single", Route.Value),
                ["Attack::m_bowDraw"] = ("System.Boolean", Route.Value),
                ["Attack::m_burstEffect"] = ("EffectList", Route.Appearance),
                ["Attack::m_burstInterval"] = ("System.Single", Route.Value),
                ["Attack::m_cantUseInDungeon"] = ("System.Boolean", Route.Value),
                ["Attack::m_chargeAnimationBool"] = ("System.String", Route.Value),
                ["Attack::m_circularProjectileLaunch"] = ("System.Boolean", Route.Value),
                ["Attack::m_consumeItem"] = ("System.Boolean", Route.Value),
                ["Attack::m_damageMultiplier"] = ("System.Single", Route.Value),
                ["Attack::m_damageMultiplierByTotalHealthMissing"] = ("System.Single", Route.Value),
                ["Attack::m_damageMultiplierPerMissingHP"] = ("System.Single", Route.Value),
                ["Attack::m_destroyPreviousProjectile"] = ("System.Boolean", Route.Value),
                ["Attack::m_distributeProjectilesAroundCircle"] = ("System.Boolean", Route.Value),
                ["Attack::m_drawAnimationState"] = ("System.String", Route.Value),
                ["Attack::m_drawDurationMin"] = ("System.Single", Route.Value),
                ["Attack::m_drawEitrDrain"] = ("System.Single", Route.Value),
                ["Attack::m_drawStaminaDrain"] = ("System.Single", Route.Value),
                ["Attack::m_drawVelocityCurve"] = ("UnityEngine.AnimationCurve", Route.Value),
                ["Attack::m_forceMultiplier"] = ("System.Single", Route.Value),
                ["Attack::m_harvest"] = ("System.Boolean", Route.Value),
                ["Attack::m_harvestRadius"] = ("System.Single", Route.Value),
                ["Attack::m_harvestRadiusMaxLevel"] = ("System.Single", Route.Value),
                ["Attack::m_hitEffect"] = ("EffectList", Route.Appearance),
                ["Attack::m_hitFriendly"] = ("System.Boolean", Route.Value),
                ["Attack::m_hitPointtype"] = ("Attack/HitPointType", Route.Value),
                ["Attack::m_hitTerrain"] = ("System.Boolean", Route.Value),
                ["Attack::m_hitTerrainEffect"] = ("EffectList", Route.Appearance),
                ["Attack::m_hitThroughWalls"] = ("System.Boolean", Route.Value),
                ["Attack::m_isHomeItem"] = ("System.Boolean", Route.Value),
                ["Attack::m_lastChainDamageMultiplier"] = ("System.Single", Route.Value),
                ["Attack::m_launchAngle"] = ("System.Single", Route.Value),
                ["Attack::m_loopingAttack"] = ("System.Boolean", Route.Value),
                ["Attack::m_lowerDamagePerHit"] = ("System.Boolean", Route.Value),
                ["Attack::m_maxYAngle"] = ("System.Single", Route.Value),
                ["Attack::m_multiHit"] = ("System.Boolean", Route.Value),
                ["Attack::m_perBurstResourceUsage"] = ("System.Boolean", Route.Value),
                ["Attack::m_pickaxeSpecial"] = ("System.Boolean", Route.Value),
                ["Attack::m_projectileAccuracy"] = ("System.Single", Route.Value),
                ["Attack::m_projectileAccuracyMin"] = ("System.Single", Route.Value),
                ["Attack::m_projectileBursts"] = ("System.Int32", Route.Value),
                ["Attack::m_projectiles"] = ("System.Int32", Route.Value),
                ["Attack::m_projectileVel"] = ("System.Single", Route.Value),
                ["Attack::m_projectileVelMin"] = ("System.Single", Route.Value),
                ["Attack::m_raiseSkillAmount"] = ("System.Single", Route.Value),
                ["Attack::m_randomVelocity"] = ("System.Boolean", Route.Value),
                ["Attack::m_recoilPushback"] = ("System.Single", Route.Value),
                ["Attack::m_reloadAnimation"] = ("System.String", Route.Value),
                ["Attack::m_reloadEitrDrain"] = ("System.Single", Route.Value),
                ["Attack::m_reloadStaminaDrain"] = ("System.Single", Route.Value),
                ["Attack::m_reloadTime"] = ("System.Single", Route.Value),
                ["Attack::m_requiresReload"] = ("System.Boolean", Route.Value),
                ["Attack::m_resetChainIfHit"] = ("DestructibleType", Route.Value),
                ["Attack::m_selfDamage"] = ("System.Int32", Route.Value),
                ["Attack::m_skillAccuracy"] = ("System.Boolean", Route.Value),
                ["Attack::m_skillHitType"] = ("DestructibleType", Route.Value),
                ["Attack::m_snowShovel"] = ("System.Boolean", Route.Value),
                ["Attack::m_snowShovelRadius"] = ("System.Single", Route.Value),
                ["Attack::m_snowShovelStrength"] = ("System.Single", Route.Value),
                ["Attack::m_snowShovelStrong"] = ("System.Boolean", Route.Value),
                ["Attack::m_spawnOnHit"] = ("UnityEngine.GameObject", Route.Gameplay),
                ["Attack::m_spawnOnHitChance"] = ("System.Single", Route.Value),
                ["Attack::m_spawnOnTrigger"] = ("UnityEngine.GameObject", Route.Gameplay),
                ["Attack::m_specialHitSkill"] = ("Skills/SkillType", Route.Value),
                ["Attack::m_specialHitType"] = ("DestructibleType", Route.Value),
                ["Attack::m_speedFactor"] = ("System.Single", Route.Value),
                ["Attack::m_speedFactorRotation"] = ("System.Single", Route.Value),
                ["Attack::m_staggerMultiplier"] = ("System.Single", Route.Value),
                ["Attack::m_staminaReturnPerMissingHP"] = ("System.Single", Route.Value),
                ["Attack::m_startEffect"] = ("EffectList", Route.Appearance),
                ["Attack::m_toggleFlying"] = ("System.Boolean", Route.Value),
                ["Attack::m_trailStartEffect"] = ("EffectList", Route.Appearance),
                ["Attack::m_triggerEffect"] = ("EffectList", Route.Appearance),
                ["Attack::m_useCharacterFacing"] = ("System.Boolean", Route.Value),
                ["Attack::m_useCharacterFacingYAim"] = ("System.Boolean", Route.Value),
            };

        /// <summary>
        /// Matches the whole string against seven exact type names, ordinal and case-sensitive, so
        /// "zsfx" or a namespace-qualified name returns false. A null argument matches no constant
        /// pattern and also returns false without throwing.
        /// </summary>
        public static bool NativeVisual(string exactType) => exactType is
            "EffectFade" or "Billboard" or "CamShaker" or "LightFlicker" or "ZSFX" or "RandomMovement" or "ParticleIntensityScaler";
        /// <summary>
        /// Passes the string straight to MarketplacePrefabNames.Current and returns its result
        /// unchanged. This class adds no checking of its own.
        /// </summary>
        public static bool Prefab(string value) => MarketplacePrefabNames.Current(value);
        /// <summary>
        /// Keeps the keys that begin with declaringType followed by "::". A bare prefix such as
        /// "ItemDrop" matches nothing here, because "ItemDrop::" is not the start of any key. The
        /// results are sorted ordinally, since dictionary enumeration order is not guaranteed.
        /// Under that sort, uppercase letters come before lowercase, so "m_blockAdrenaline"
        /// precedes "m_blockable". The slice skips declaringType.Length + 2 characters to drop the
        /// type name and the "::" separator. For "Attack::m_attach" that is 6 + 2 = 8 characters,
        /// which leaves "m_attach". An unknown type yields an empty array. The middle tuple element
        /// is the stored type name, not a category.
        /// </summary>
        public static (string field, string shape, Route route)[] Ordered(string declaringType) =>
            Fields.Where(p => p.Key.StartsWith(declaringType + "::", StringComparison.Ordinal))
                  .OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => (p.Key[(declaringType.Length + 2)..], p.Value.Shape, p.Value.Route)).ToArray();
        /// <summary>
        /// Maps a full type name to a category string, checking the arms from top to bottom.
        /// "System.Single" becomes "floatBits", and the other scalar names map to their own words.
        /// The guarded arm catches any name ending in "[]" or starting with the List`1 prefix, so
        /// "UnityEngine.Sprite[]" and
        /// "System.Collections.Generic.List`1&lt;HitData/DamageModPair&gt;" both give "array". The
        /// named reference types give "object". Everything else falls to "integer", including
        /// "System.Int32", "System.Int16", enums such as "Skills/SkillType", and any name this
        /// switch does not know. fieldType must not be null, because the guard calls EndsWith and
        /// StartsWith on it.
        /// </summary>
        public static string Shape(string fieldType) => fieldType switch
        {
            "System.Boolean" => "boolean",
            "System.Single" => "floatBits",
            "System.String" => "string",
            "UnityEngine.Vector2Int" => "vector2int",
            _ when fieldType.EndsWith("[]", StringComparison.Ordinal) || fieldType.StartsWith("System.Collections.Generic.List`1<", StringComparison.Ordinal) => "array",
            "Attack" or "StatusEffect" or "PieceTable" or "EffectList" or "ItemDrop" or "UnityEngine.GameObject" or "UnityEngine.Material" or "HitData/DamageTypes" or "UnityEngine.AnimationCurve" => "object",
            _ => "integer",
        };
        /// <summary>
        /// Builds the key "declaringType::name" and returns the stored route only when the key
        /// exists and the caller's fieldType equals the stored type name exactly. For example,
        /// ("Attack", "m_attackRange", "System.Single") gives Value. The same field passed with
        /// "System.Double" gives Unsupported, and so does an unknown name. A null declaringType
        /// turns the key into "::name", and a null fieldType never equals a stored name, so both
        /// give Unsupported rather than throwing.
        /// </summary>
        public static Route Field(string declaringType, string name, string fieldType) =>
            Fields.TryGetValue(declaringType + "::" + name, out var v) && v.Shape == fieldType ? v.Route : Route.Unsupported;
        /// <summary>
        /// Checks three conditions in order, and &amp;&amp; stops at the first that fails. First,
        /// the caller's list must be exactly as long as the table's entry count for that type.
        /// Second, no name may repeat. Third, every (Name, Shape) pair must pass Field, where Shape
        /// is the full type name, not the Shape() category. Together, equal count, distinct names
        /// and every name found mean the list covers the table's set for that type one to one. An
        /// empty list for a type with no table entries returns true, because 0 == 0 and All over an
        /// empty sequence is true.
        /// </summary>
        public static bool Complete(string declaringType, IReadOnlyList<(string Name, string Shape)> fields) =>
            fields.Count == Fields.Count(p => p.Key.StartsWith(declaringType + "::", StringComparison.Ordinal)) &&
            fields.Select(p => p.Name).Distinct(StringComparer.Ordinal).Count() == fields.Count &&
            fields.All(p => Field(declaringType, p.Name, p.Shape) != Route.Unsupported);
    }
}
