/*
 * Builds JSON descriptions of a game item's shared data and attacks, looks up reviewed item rows,
 * and describes Unity objects an item refers to. DonorProjection takes one of two paths. The flat
 * path lists fields one by one, and AttackProjection and Effects throw on shapes they cannot
 * describe. The extended path gathers grouped sections, tracks whether each one finished, and can
 * compact the result and prove that the compact form expands back to identical text.
 * ReviewedBrewKind and ReferenceDisplayName read the shared _typedRows table after their gating
 * calls. ResidentDependency classifies an object, checks whether it resolves by name to the same
 * instance in ObjectDB or ZNetScene, and keeps the record only if the resident-reference policy
 * accepts it.
 */
using BepInEx;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using UnityEngine;

namespace Beyond.Plugin.Integration
{
    internal static partial class MarketplaceItems
    {
        /// <summary>
        /// Returns either the flat field list or, when extended is set, a grouped graph with a
        /// projectionComplete flag. compactFields only matters on the extended path. There it adds
        /// policy labels, compacts the graph, verifies the result and reports sizes through
        /// captureBytes. residentReferences picks the policy label and, together with
        /// compactFields, the resident flag passed to each section.
        /// </summary>
        private static JObject DonorProjection(
            ItemDrop.ItemData item,
            bool extended = false,
            bool compactFields = false,
            Action<int, int, int, int> captureBytes = null,
            bool residentReferences = true)
        {
            var s = item.m_shared;
            if (extended) {
                // The nested projections get the resident flag only when both compactFields and
                // residentReferences are true. The out value seeds the running completeness flag
                // that every later section folds into.
                var known = KnownSharedDataProjection(
                    s, out var projectionComplete, compactFields,
                    compactFields && residentReferences);
                JToken runtimeDefinitions;
                // Each section is caught on its own. An unsupported section stores its message in
                // place and clears projectionComplete, and the other sections are still produced.
                // Only InvalidOperationException is caught here, so any other exception leaves the
                // method.
                try {
                    runtimeDefinitions = TypedRuntimeDefinitions(item, compactFields);
                }
                catch (InvalidOperationException unsupported) {
                    runtimeDefinitions = new JObject {
                        ["unsupported"] = unsupported.Message
                    };
                    projectionComplete = false;
                }
                JToken summonDefinition;
                bool summonComplete;
                try {
                    summonDefinition = TypedSummonDefinition(
                        item, out summonComplete, compactFields,
                        compactFields && residentReferences);
                    // The flag is combined with &=, so one incomplete section keeps the whole
                    // projection marked incomplete even if later sections finish.
                    projectionComplete &= summonComplete;
                }
                catch (InvalidOperationException unsupported) {
                    summonDefinition = new JObject {
                        ["unsupported"] = unsupported.Message
                    };
                    projectionComplete = false;
                }
                JToken equipmentDefinitions;
                bool equipmentComplete;
                try {
                    equipmentDefinitions = TypedEquipmentDefinitions(
                        item, out equipmentComplete, compactFields,
                        compactFields && residentReferences);
                    projectionComplete &= equipmentComplete;
                }
                catch (InvalidOperationException unsupported) {
                    equipmentDefinitions = new JObject {
                        ["unsupported"] = unsupported.Message
                    };
                    projectionComplete = false;
                }
                // The module version id of the assembly that defines ItemDrop ties the graph to
                // that exact game build. The "N" format writes it as 32 hex digits with no
                // hyphens.
                var complete = new JObject {
                    ["nativeAssemblyMvid"] = typeof(ItemDrop)
                        .Assembly.ManifestModule.ModuleVersionId.ToString("N"),
                    ["projectionComplete"] = projectionComplete,
                    ["sharedData"] = known,
                    ["runtimeDefinitions"] = runtimeDefinitions,
                    ["summonDefinition"] = summonDefinition,
                    ["equipmentDefinitions"] = equipmentDefinitions
                };
                // Without compactFields the graph is returned as built. It gets no policy labels
                // and no round-trip check, and captureBytes is never called.
                if (!compactFields) return complete;
                // AddFirst prepends, so after both calls the object starts with
                // donorProjectionPolicy, then projectionEncoding, then nativeAssemblyMvid. The
                // labels are part of expectedText, so the round trip must reproduce them as well.
                complete.AddFirst(new JProperty(
                    "projectionEncoding", "known-fields-grouped-v1"));
                complete.AddFirst(new JProperty("donorProjectionPolicy", residentReferences
                    ? "pov616-resident-dependencies-v1"
                    : "pov616-scoped-donor-v1"));
                // The text is taken after the labels are added and before compaction, without
                // indentation. It serves as the reference for the check below and for the first
                // byte count.
                var expectedText = complete.ToString(Newtonsoft.Json.Formatting.None);
                var compact = MarketplaceProjectionFields.CompactCaptureDonor(
                    complete, out var savings);
                // This is an exact string comparison, so both key order and every value must
                // survive compaction. The check runs only when projectionComplete is true; an
                // incomplete graph is still compacted and returned without this check.
                if (projectionComplete && MarketplaceProjectionFields.Expand(compact)
                    .ToString(Newtonsoft.Json.Formatting.None) != expectedText)
                    throw new InvalidOperationException(
                        "The compact review graph did not preserve its exact field semantics.");
                // The callback receives, in order, the UTF-8 byte size of the full text, the UTF-8
                // byte size of the compact text, and then the two counts from savings. A null
                // callback is skipped.
                captureBytes?.Invoke(
                    MarketplaceItemsCodec.Utf8.GetByteCount(expectedText),
                    MarketplaceItemsCodec.Utf8.GetByteCount(
                        compact.ToString(Newtonsoft.Json.Formatting.None)),
                    savings.Maps,
                    savings.Fields);
                return compact;
            }
            // Flat path: every float field goes through F, and its key ends in Bits. Enums are
            // written as ints. The attack projections are called with extended false, so an item
            // whose primary or secondary attack is null, or uses projectiles, spawns or bow draw,
            // makes this path throw.
            return new JObject {
                ["nativeAssemblyMvid"] = typeof(ItemDrop)
                    .Assembly.ManifestModule.ModuleVersionId.ToString("N"),
                ["name"] = s.m_name,
                ["type"] = (int)s.m_itemType,
                ["skill"] = (int)s.m_skillType,
                ["animationState"] = (int)s.m_animationState,
                ["maxQuality"] = s.m_maxQuality,
                ["variants"] = s.m_variants,
                ["maxStack"] = s.m_maxStackSize,
                ["questItem"] = s.m_questItem,
                ["teleportable"] = s.m_teleportable,
                ["weightBits"] = F(s.m_weight),
                ["scaleWeightBits"] = F(s.m_scaleWeightByQuality),
                ["scaleQualityBits"] = F(s.m_scaleByQuality),
                ["value"] = s.m_value,
                ["equipDurationBits"] = F(s.m_equipDuration),
                ["toolTier"] = s.m_toolTier,
                ["damages"] = Damage(s.m_damages),
                ["damagesPerLevel"] = Damage(s.m_damagesPerLevel),
                ["attackForceBits"] = F(s.m_attackForce),
                ["backstabBits"] = F(s.m_backstabBonus),
                ["dodgeable"] = s.m_dodgeable,
                ["blockable"] = s.m_blockable,
                ["tamedOnly"] = s.m_tamedOnly,
                ["alwaysRotate"] = s.m_alwaysRotate,
                ["attackStatusEffectChanceBits"] = F(s.m_attackStatusEffectChance),
                ["ammoType"] = s.m_ammoType,
                ["hitVariant"] = s.m_hitVariant,
                ["useDurability"] = s.m_useDurability,
                ["destroyBroken"] = s.m_destroyBroken,
                ["canBeRepaired"] = s.m_canBeReparied,
                ["maxDurabilityBits"] = F(s.m_maxDurability),
                ["durabilityPerLevelBits"] = F(s.m_durabilityPerLevel),
                ["useDrainBits"] = F(s.m_useDurabilityDrain),
                ["drainBits"] = F(s.m_durabilityDrain),
                ["blockPowerBits"] = F(s.m_blockPower),
                ["blockPowerPerLevelBits"] = F(s.m_blockPowerPerLevel),
                ["deflectionBits"] = F(s.m_deflectionForce),
                ["deflectionPerLevelBits"] = F(s.m_deflectionForcePerLevel),
                ["timedBlockBits"] = F(s.m_timedBlockBonus),
                ["perfectBlockStaminaBits"] = F(s.m_perfectBlockStaminaRegen),
                ["buildBlockCharges"] = s.m_buildBlockCharges,
                ["maxBlockCharges"] = s.m_maxBlockCharges,
                ["blockChargeDecayBits"] = F(s.m_blockChargeDecayTime),
                ["blockChargeDecayMultBits"] = F(s.m_blockChargeBlockingDecayMult),
                ["maxAdrenalineBits"] = F(s.m_maxAdrenaline),
                ["blockAdrenalineBits"] = F(s.m_blockAdrenaline),
                ["perfectBlockAdrenalineBits"] = F(s.m_perfectBlockAdrenaline),
                ["eitrRegenBits"] = F(s.m_eitrRegenModifier),
                ["movementBits"] = F(s.m_movementModifier),
                ["homeStaminaBits"] = F(s.m_homeItemsStaminaModifier),
                ["heatResistanceBits"] = F(s.m_heatResistanceModifier),
                ["jumpStaminaBits"] = F(s.m_jumpStaminaModifier),
                ["attackStaminaBits"] = F(s.m_attackStaminaModifier),
                ["blockStaminaBits"] = F(s.m_blockStaminaModifier),
                ["dodgeStaminaBits"] = F(s.m_dodgeStaminaModifier),
                ["swimStaminaBits"] = F(s.m_swimStaminaModifier),
                ["sneakStaminaBits"] = F(s.m_sneakStaminaModifier),
                ["runStaminaBits"] = F(s.m_runStaminaModifier),
                ["iceSkates"] = s.m_iceSkates,
                ["iceShoes"] = s.m_iceShoes,
                ["armorBits"] = F(s.m_armor),
                ["armorPerLevelBits"] = F(s.m_armorPerLevel),
                ["damageModifiers"] = new JArray(s.m_damageModifiers.Select(d =>
                    new JObject { ["type"] = (int)d.m_type, ["modifier"] = (int)d.m_modifier })),
                ["primary"] = AttackProjection(s.m_attack, extended),
                ["secondary"] = AttackProjection(s.m_secondaryAttack, extended),
                ["referencedBehavior"] = extended ? LocalBehaviorProjection(s) : null,
                ["effects"] = new JArray(
                    Effects(s.m_hitEffect), Effects(s.m_hitTerrainEffect),
                    Effects(s.m_blockEffect), Effects(s.m_startEffect),
                    Effects(s.m_holdStartEffect), Effects(s.m_equipEffect),
                    Effects(s.m_unequipEffect), Effects(s.m_triggerEffect),
                    Effects(s.m_trailStartEffect), Effects(s.m_buildEffect),
                    Effects(s.m_destroyEffect), Effects(s.m_blockChargeEffects))
            };
        }

        /// <summary>
        /// Describes one attack. A null attack becomes JSON null on the extended path and throws
        /// Bad() otherwise. The flat path refuses attacks that use a projectile, either spawn
        /// reference or bow draw. The extended path describes those references through
        /// LocalReferenceProjection instead.
        /// </summary>
        private static JToken AttackProjection(Attack a, bool extended = false)
        {
            if (a == null) {
                if (extended) return JValue.CreateNull();
                throw MarketplaceItemsCodec.Bad();
            }
            // Any one of these four features is enough to reject the attack. The first three are
            // object references the flat form cannot describe.
            if (!extended && (a.m_attackProjectile != null
                || a.m_spawnOnTrigger != null
                || a.m_spawnOnHit != null
                || a.m_bowDraw))
                throw new InvalidOperationException(
                    "SwordIron has unsupported attack behavior.");
            // On the flat path the three reference keys are still written, as JSON null, so both
            // modes produce the same key set.
            return new JObject {
                ["projectile"] = extended
                    ? LocalReferenceProjection(a.m_attackProjectile) : JValue.CreateNull(),
                ["spawnOnTrigger"] = extended
                    ? LocalReferenceProjection(a.m_spawnOnTrigger) : JValue.CreateNull(),
                ["spawnOnHit"] = extended
                    ? LocalReferenceProjection(a.m_spawnOnHit) : JValue.CreateNull(),
                ["bowDraw"] = a.m_bowDraw,
                ["type"] = (int)a.m_attackType,
                ["animation"] = a.m_attackAnimation,
                ["chargeAnimation"] = a.m_chargeAnimationBool,
                ["randomAnimations"] = a.m_attackRandomAnimations,
                ["chainLevels"] = a.m_attackChainLevels,
                ["looping"] = a.m_loopingAttack,
                ["consumeItem"] = a.m_consumeItem,
                ["hitTerrain"] = a.m_hitTerrain,
                ["hitFriendly"] = a.m_hitFriendly,
                ["homeItem"] = a.m_isHomeItem,
                ["staminaBits"] = F(a.m_attackStamina),
                ["adrenalineBits"] = F(a.m_attackAdrenaline),
                ["useAdrenalineBits"] = F(a.m_attackUseAdrenaline),
                ["eitrBits"] = F(a.m_attackEitr),
                ["healthBits"] = F(a.m_attackHealth),
                ["healthPercentageBits"] = F(a.m_attackHealthPercentage),
                ["healthLowBlock"] = a.m_attackHealthLowBlockUse,
                ["healthReturnBits"] = F(a.m_attackHealthReturnHit),
                ["eitrAddBits"] = F(a.m_attackEitrAdd),
                ["killsSelf"] = a.m_attackKillsSelf,
                ["speedBits"] = F(a.m_speedFactor),
                ["rotationSpeedBits"] = F(a.m_speedFactorRotation),
                ["startNoiseBits"] = F(a.m_attackStartNoise),
                ["hitNoiseBits"] = F(a.m_attackHitNoise),
                ["damageMultBits"] = F(a.m_damageMultiplier),
                ["damageMissingHpBits"] = F(a.m_damageMultiplierPerMissingHP),
                ["damageMissingTotalHealthBits"] = F(a.m_damageMultiplierByTotalHealthMissing),
                ["staminaReturnBits"] = F(a.m_staminaReturnPerMissingHP),
                ["forceBits"] = F(a.m_forceMultiplier),
                ["staggerBits"] = F(a.m_staggerMultiplier),
                ["recoilBits"] = F(a.m_recoilPushback),
                ["selfDamage"] = a.m_selfDamage,
                ["originJoint"] = a.m_attackOriginJoint,
                ["rangeBits"] = F(a.m_attackRange),
                ["heightBits"] = F(a.m_attackHeight),
                ["heightChar1Bits"] = F(a.m_attackHeightChar1),
                ["heightChar2Bits"] = F(a.m_attackHeightChar2),
                ["offsetBits"] = F(a.m_attackOffset),
                ["toggleFlying"] = a.m_toggleFlying,
                ["attach"] = a.m_attach,
                ["cantUseInDungeon"] = a.m_cantUseInDungeon,
                ["requiresReload"] = a.m_requiresReload,
                ["reloadAnimation"] = a.m_reloadAnimation,
                ["reloadTimeBits"] = F(a.m_reloadTime),
                ["blockReloadBits"] = F(a.m_blockReloadTime),
                ["reloadStaminaBits"] = F(a.m_reloadStaminaDrain),
                ["reloadEitrBits"] = F(a.m_reloadEitrDrain),
                ["angleBits"] = F(a.m_attackAngle),
                ["rayWidthBits"] = F(a.m_attackRayWidth),
                ["rayWidthExtraBits"] = F(a.m_attackRayWidthCharExtra),
                ["maxYAngleBits"] = F(a.m_maxYAngle),
                ["lowerDamagePerHit"] = a.m_lowerDamagePerHit,
                ["hitPointType"] = (int)a.m_hitPointtype,
                ["throughWalls"] = a.m_hitThroughWalls,
                ["multiHit"] = a.m_multiHit,
                ["pickaxeSpecial"] = a.m_pickaxeSpecial,
                ["lastChainDamageBits"] = F(a.m_lastChainDamageMultiplier),
                ["resetChainOn"] = (int)a.m_resetChainIfHit,
                ["raiseSkillBits"] = F(a.m_raiseSkillAmount),
                ["skillHitType"] = (int)a.m_skillHitType,
                ["specialSkill"] = (int)a.m_specialHitSkill,
                ["specialHitType"] = (int)a.m_specialHitType,
                ["spawnOnHitChanceBits"] = F(a.m_spawnOnHitChance),
                ["harvest"] = a.m_harvest,
                ["harvestRadiusBits"] = F(a.m_harvestRadius),
                ["harvestRadiusMaxBits"] = F(a.m_harvestRadiusMaxLevel),
                ["snowShovel"] = a.m_snowShovel,
                ["snowStrong"] = a.m_snowShovelStrong,
                ["snowRadiusBits"] = F(a.m_snowShovelRadius),
                ["snowStrengthBits"] = F(a.m_snowShovelStrength),
                ["effects"] = new JArray(
                    Effects(a.m_hitEffect), Effects(a.m_hitTerrainEffect),
                    Effects(a.m_startEffect),
                    Effects(a.m_triggerEffect), Effects(a.m_trailStartEffect),
                    Effects(a.m_burstEffect))
            };
        }

        /// <summary>
        /// Throws Bad() when the list is null, its prefab array is null, the array has more than 64
        /// entries, or any entry is null. The JArray constructor enumerates the Select right away,
        /// so a null entry throws inside this call and not later.
        /// </summary>
        private static JArray Effects(EffectList list)
        {
            if (list?.m_effectPrefabs == null || list.m_effectPrefabs.Length > 64)
                throw MarketplaceItemsCodec.Bad();
            return new JArray(list.m_effectPrefabs.Select(e => {
                if (e == null) throw MarketplaceItemsCodec.Bad();
                // An entry with no prefab is written with an empty prefab name rather than
                // rejected, so entries are told apart by their other fields.
                return new JObject {
                    ["prefab"] = e.m_prefab == null ? "" : e.m_prefab.name,
                    ["enabled"] = e.m_enabled,
                    ["variant"] = e.m_variant,
                    ["attach"] = e.m_attach,
                    ["follow"] = e.m_follow,
                    ["inheritRotation"] = e.m_inheritParentRotation,
                    ["inheritScale"] = e.m_inheritParentScale,
                    ["multiplyScale"] = e.m_multiplyParentVisualScale,
                    ["randomRotation"] = e.m_randomRotation,
                    ["scale"] = e.m_scale,
                    ["child"] = e.m_childTransform
                };
            }));
        }

        /// <summary>
        /// Admission runs first, so any item it rejects never reaches the row lookup.
        /// </summary>
        internal static string ReviewedBrewKind(MarketplaceItemsItem item)
        {
            Admission(item);
            // Schema 1 items always yield null. For other schemas the null-conditional chain gives
            // null when semantic, enhancementRules or brewKind is missing. The row itself is read
            // by indexing _typedRows with the prefab.
            return item.Schema == 1 ? null : (string)_typedRows[item.Prefab]
                ["semantic"]?["enhancementRules"]?["brewKind"];
        }

        /// <summary>
        /// Only sigil-family rows from the typed table can be named this way. The method must pass
        /// NativeThread first, and any other id throws.
        /// </summary>
        internal static string ReferenceDisplayName(string id)
        {
            NativeThread();
            // Each failure throws the same message: the table is not ready, not loaded, has no row
            // for the id, or the row's family is not "sigil".
            if (!TypedReady || _typedRows == null
                || !_typedRows.TryGetValue(id, out var row)
                || (string)row["family"] != "sigil")
                throw new InvalidOperationException(
                    "This item reference has no approved local description.");
            // TypedLiveRow runs against the item's donor before the name is read, and its return
            // value is not used. If it throws, no name is returned.
            TypedLiveRow(id, TypedDonor(id));
            // The display name is read through the codec's Text helper with the arguments 96 and
            // false, not taken straight from the row.
            var text = MarketplaceItemsCodec.Text(
                row["displayName"], 96, false);
            // The unlocalized text is used when there is no Localization instance or when Localize
            // returns null.
            return Localization.instance?.Localize(text) ?? text;
        }

        /// <summary>
        /// Builds an identity record for an object the donor depends on. The record holds its kind,
        /// type, module, name and how it binds to a game registry. It is returned only if the
        /// resident-reference policy accepts the full tuple; otherwise the context is marked
        /// incomplete.
        /// </summary>
        private static JToken ResidentDependency(
            UnityEngine.Object value, KnownProjectionContext context)
        {
            // The order of checks matters because ItemDrop is itself a Component. An ItemDrop
            // gives "item-component", another component such as a Transform gives "component", and
            // an object that is neither a GameObject, status effect nor component gives "asset".
            var kind = value is GameObject ? "prefab"
                : value is StatusEffect ? "status-effect"
                : value is ItemDrop ? "item-component" : value is Component ? "component"
                : "asset";
            var name = KnownText(value.name, context);
            var type = KnownText(value.GetType().FullName, context);
            // The module id comes from the runtime type of the object, so two types that share a
            // name but come from different modules produce different records.
            var module = value.GetType().Module.ModuleVersionId.ToString("N");
            // The default is donor-owned with a null key, and it stays that way when no registry
            // lookup returns this exact instance.
            var binding = "donor-owned";
            string bindingKey = null;
            if (value is GameObject || value is Component component) {
                // A component is checked through the GameObject it sits on, because the prefab
                // registries hold GameObjects.
                var gameObject = value as GameObject ?? ((Component)value).gameObject;
                // ReferenceEquals requires the registry to return this exact instance, not just an
                // object with the same name. ObjectDB is tried first, so an item prefab that is
                // also in ZNetScene gets "objectdb-item". The lookups use the name returned by
                // KnownText.
                if (ObjectDB.instance != null
                    && ReferenceEquals(
                        ObjectDB.instance.GetItemPrefab(name), gameObject)) {
                    binding = "objectdb-item";
                    bindingKey = name;
                }
                else if (ZNetScene.instance != null
                    && ReferenceEquals(ZNetScene.instance.GetPrefab(
                        name.GetStableHashCode()), gameObject)) {
                    binding = "znetscene-prefab";
                    bindingKey = name;
                }
            }
            else if (value is StatusEffect status && ObjectDB.instance != null
                && ReferenceEquals(ObjectDB.instance.GetStatusEffect(
                    name.GetStableHashCode()), status)) {
                binding = "objectdb-status";
                bindingKey = name;
            }
            // When the policy rejects the tuple, the method returns KnownIncomplete's result
            // instead of throwing, so the caller's projection continues but is marked incomplete.
            if (!Beyond.Core.MarketplaceResidentReferencePolicy.Valid(
                "pov616-resident-dependencies-v1", "buyer_local_dependency",
                kind, type, module, name, binding, bindingKey))
                return KnownIncomplete(
                    context, "resident_dependency_identity_unsupported");
            // The context is charged only for accepted records, just before the record is built.
            KnownCharge(context, 256);
            // localBehaviorVerified is always false in this record, so a buyer-local dependency
            // never claims its behavior was checked here.
            return new JObject {
                ["scope"] = "pov616-resident-dependencies-v1",
                ["role"] = "buyer_local_dependency",
                ["kind"] = kind,
                ["type"] = type,
                ["module"] = module,
                ["name"] = name,
                ["binding"] = new JObject {
                    ["kind"] = binding,
                    ["key"] = bindingKey == null ? JValue.CreateNull() : new JValue(bindingKey)
                },
                ["localBehaviorVerified"] = false
            };
        }
    }
}
