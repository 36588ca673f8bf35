/*
 * Makes a host-owned quest NPC look and fight like a captured player, and patches the game so the
 * NPC keeps that frozen look and stays within limits. On the owning side, Capture and
 * CaptureWeapon read a player's appearance and combat values. Apply then validates them into a
 * prepared Snapshot, writes it to the NPC's ZDO and sets the ready flag, which every patch and
 * helper checks through Exact and Ready. Other clients rebuild the snapshot from that ZDO when
 * visuals are set up. Attachments are cloned through a sanitising hook, renderers are tinted over
 * several LateUpdate passes, and attacks are limited to one trigger each. All entry points that
 * touch Unity objects expect the main thread.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx;
using Beyond.Core;
using HarmonyLib;
using UnityEngine;

namespace Beyond.Plugin.World
{
    internal sealed class QuestPlayerMirrorAppearance : MonoBehaviour
    {
        /// <summary>
        /// Set by the AttachItem transpiler only when it finds exactly one Instantiate call to
        /// reroute; Snapshot preparation reads it to choose whether hand-slot items may carry
        /// unsupported scripts that InstantiateAttachment would strip.
        /// </summary>
        private static bool _safeAttachmentHook;
        /// <summary>
        /// Makes EnsureCombatWeapon build the NPC weapon at most once per component; later calls
        /// only re-equip _npcWeapon.
        /// </summary>
        private bool _weaponAttempted;
        private ItemDrop.ItemData _npcWeapon;
        /// <summary>
        /// ZDO flag that Apply sets after writing a full snapshot; Ready requires it, so patches
        /// ignore mirrors that are not yet dressed.
        /// </summary>
        private const string ReadyKey = "mellarel.beyond.quest.player-image.look-ready";
        /// <summary>
        /// Caps on name length and on the hierarchy nodes, scripts and renderers a cloned
        /// attachment or tinted body may have; going over any cap throws and the visual is dropped
        /// or left untinted.
        /// </summary>
        private const int MaximumName = 128;
        private const int MaximumNodes = 256;
        private const int MaximumScripts = 64;
        private const int MaximumRenderers = 64;
        /// <summary>
        /// Prepared snapshot for this NPC, set by Apply on the host or rebuilt from the ZDO by
        /// ReadFrozen; null until one of them succeeds.
        /// </summary>
        private Snapshot _snapshot;
        private MaterialPropertyBlock _tint;
        /// <summary>
        /// _tintPass counts finished tint passes (three in all), _nextTint is the unscaled time of
        /// the next pass, and _tintPending stays true until the last pass or a failure.
        /// </summary>
        private int _tintPass;
        private double _nextTint;
        private bool _tintPending;
        /// <summary>
        /// Limits Warn to one warning per component.
        /// </summary>
        private bool _warned;

        // Native character scripts that mirror attachments may keep; all others are removed.
        private static readonly HashSet<string> NativeVisualScripts = new HashSet<string>(StringComparer.Ordinal)
            { "ItemStyle", "LightFlicker", "EffectFade", "ParticleLinger", "ZSFX", "Tail", "Billboard", "RandomAnimation", "LodFadeInOut", "PlayerClothWindShelter",
                "MeleeWeaponTrail", "ParticleIntensityScaler" };
        /// <summary>
        /// Blocks a mirror's attack start unless CombatAllowed approves its current weapon;
        /// humanoids that fail Exact run the game's code unchanged.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), "StartAttack", new Type[] { typeof(Character), typeof(bool) })]
        private static class ExactWeaponAttack
        {
            private static bool Prefix(Humanoid __instance, ref bool __result)
            {
                if (!Exact(__instance, out ZDO data, out ZNetView __))
                {
                    return true;
                }
                if (CombatAllowed(__instance, __instance.GetCurrentWeapon()))
                {
                    return true;
                }
                // Returning false skips the original method, so the false written to __result is
                // what callers see.
                __result = false;
                return false;
            }
        }

        /// <summary>
        /// Per-Attack marker recording that the attack's trigger has already run once.
        /// </summary>
        private sealed class Release { internal bool Fired; }

        /// <summary>
        /// Lets each Attack of a mirror trigger at most once, and stops looping attacks right after
        /// that single trigger.
        /// </summary>
        [HarmonyPatch(typeof(Attack), "OnAttackTrigger")]
        private static class FiniteNativeRelease
        {
            private static bool Prefix(Attack __instance, Humanoid ___m_character, out bool __state)
            {
                // __state tells the postfix whether this call was the first allowed trigger; it
                // stays false on every path that skips or ignores the trigger.
                __state = false;
                if (!Exact(___m_character, out ZDO _, out ZNetView __))
                {
                    return true;
                }
                // A finished attack or one that is no longer allowed is skipped without recording
                // a trigger.
                if (!CombatAllowed(___m_character, __instance.GetWeapon()) || __instance.IsDone())
                {
                    return false;
                }
                // The weak table ties the marker to the Attack instance, so each new Attack gets a
                // fresh Release and the entry goes away with the Attack.
                QuestPlayerMirrorAppearance.Release release = Releases.GetValue(__instance, _ => new QuestPlayerMirrorAppearance.Release());
                if (release.Fired)
                {
                    return false;
                }
                release.Fired = true;
                __state = true;
                return true;
            }

            private static void Postfix(Attack __instance, bool __state)
            {
                // Runs only after the single allowed trigger; a looping attack would otherwise
                // keep triggering, and Stop ends it so the next loop finds no repeat.
                if (__state && __instance.m_loopingAttack)
                {
                    __instance.Stop();
                }
            }
        }

        /// <summary>
        /// Destroys the shared hidden staging object so that the next InstantiateAttachment call
        /// creates a new one.
        /// </summary>
        internal static void ClearWorld()
        {
            if (_attachmentStaging != null)
            {
                UnityEngine.Object.Destroy(_attachmentStaging);
            }
            _attachmentStaging = null;
        }

        private static GameObject _attachmentStaging;
        /// <summary>
        /// Replaces the game's Instantiate call inside VisEquipment.AttachItem (see the
        /// transpiler). Mirrors get a clone whose non-visual scripts, colliders and rigidbodies are
        /// removed before the clone is ever active. Any failure returns an empty inactive object,
        /// so attaching still completes with nothing shown.
        /// </summary>
        private static GameObject InstantiateAttachment(GameObject original, VisEquipment equipment)
        {
            // Every other humanoid gets the same plain Instantiate the game would have done.
            if (!Exact(equipment.GetComponent<Humanoid>(), out ZDO _, out ZNetView _))
            {
                return UnityEngine.Object.Instantiate(original);
            }

            MainThread();
            // The staging parent is inactive and survives scene loads, so clones made under it
            // stay inactive and their scripts do not start before they are stripped.
            if (_attachmentStaging == null)
            {
                _attachmentStaging = new GameObject("Beyond mirror attachment staging");
                _attachmentStaging.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_attachmentStaging);
            }

            GameObject clone = null;
            try
            {
                Transform[] retainedNodes = original.GetComponentsInChildren<Transform>(true);
                MonoBehaviour[] sourceScripts = original.GetComponentsInChildren<MonoBehaviour>(true);
                // Bounds are checked on the source before cloning, so an oversized prefab is never
                // copied.
                if (retainedNodes.Length > MaximumNodes || sourceScripts.Length > MaximumScripts ||
                    original.GetComponentsInChildren<Renderer>(true).Length > MaximumRenderers)
                {
                    throw new InvalidOperationException("Mirror attachment exceeds its finite visual bounds.");
                }

                clone = UnityEngine.Object.Instantiate(original, _attachmentStaging.transform, false);
                // Deactivating the clone itself keeps it inactive after it is moved out from under
                // the inactive staging parent.
                clone.SetActive(false);
                int scripts = 0;
                foreach (MonoBehaviour script in clone.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    // A null component here is a script whose class cannot be loaded; the whole
                    // attachment is rejected rather than partly kept.
                    if (script == null)
                    {
                        throw new InvalidOperationException("Mirror attachment contains a missing script.");
                    }
                    if (!VisualScript(script.GetType()))
                    {
                        // DestroyImmediate removes the script at once, before any later
                        // activation, instead of at the end of the frame; the count is used only
                        // for the log line.
                        UnityEngine.Object.DestroyImmediate(script);
                        scripts++;
                    }
                }

                foreach (Collider collider in clone.GetComponentsInChildren<Collider>(true))
                {
                    UnityEngine.Object.DestroyImmediate(collider);
                }
                foreach (Rigidbody body in clone.GetComponentsInChildren<Rigidbody>(true))
                {
                    UnityEngine.Object.DestroyImmediate(body);
                }
                // Detached to the scene root with local transform kept; the caller receives an
                // inactive clone with no parent.
                clone.transform.SetParent(null, false);

                if (scripts > 0)
                {
                    Debug.Log("Beyond player-image attachment retained: " + original.name +
                        "; unsupported scripts removed before activation=" + scripts + ".");
                }
                return clone;
            }
            catch (Exception error)
            {
                if (clone != null)
                {
                    UnityEngine.Object.DestroyImmediate(clone);
                }
                // Warns through the mirror's own component, so repeated failures on one NPC log
                // once.
                equipment.GetComponent<QuestPlayerMirrorAppearance>()?.Warn(error);
                GameObject empty = new GameObject("Unavailable mirror attachment");
                empty.SetActive(false);
                return empty;
            }
        }

        private static readonly ConditionalWeakTable<Attack, Release> Releases =
            new ConditionalWeakTable<Attack, Release>();

        /// <summary>
        /// Gives a ready, locally owned mirror its own weapon built from the captured prefab hash,
        /// build and damage. The first call does all the work and records the attempt; later calls
        /// only put _npcWeapon back in hand if something else was equipped. Failures log once and
        /// leave the NPC's default sword as it was.
        /// </summary>
        internal static void EnsureCombatWeapon(Humanoid body)
        {
            if (body == null || !Exact(body, out ZDO data, out ZNetView view) ||
                !view.IsOwner() || !Ready(data))
            {
                return;
            }

            QuestPlayerMirrorAppearance appearance = body.GetComponent<QuestPlayerMirrorAppearance>();
            // Reached on every later call; if the first attempt failed, _npcWeapon is null and
            // nothing more is tried.
            if (appearance._weaponAttempted)
            {
                if (appearance._npcWeapon != null &&
                    body.GetCurrentWeapon() != appearance._npcWeapon)
                {
                    body.EquipItem(appearance._npcWeapon, false);
                }
                return;
            }

            appearance._weaponAttempted = true;
            int hash = data.GetInt("mellarel.beyond.quest.player-image.weapon", 0);
            // Without the captured flag, the hash (default 0) is not used at all.
            if (!data.GetBool("mellarel.beyond.quest.player-image.weapon.captured", false))
            {
                Debug.LogWarning("Beyond player-image combat disabled: no authenticated owning-player weapon snapshot. No substitute melee attack.");
                return;
            }

            if (!QuestPlayerMirrorWeapons.TryFresh(hash, out ItemDrop.ItemData independent, out string detail))
            {
                Debug.LogWarning("Beyond player-image combat disabled: captured prefab hash=" + hash + "; " + detail + ". No substitute melee attack.");
                return;
            }

            Inventory inventory = body.GetInventory();
            try
            {
                // Order matters: ApplyCapturedBuild may raise the projectile count, and
                // AddCapturedDamage then uses that count as detonations. For example, 1 projectile
                // plus 2 extra gives 3, and the captured damage is then combined across 3.
                ApplyCapturedBuild(independent, data);
                AddCapturedDamage(independent, data);
                System.Collections.Generic.List<ItemDrop.ItemData> start = inventory.GetAllItems();
                // The NPC's inventory must hold exactly one item, the native sword; anything else
                // is treated as an unexpected state and combat stays disabled.
                if (start.Count != 1 || start[0].m_dropPrefab == null || start[0].m_dropPrefab.name != "SwordIron")
                {
                    throw new InvalidOperationException("the image's fresh default weapon is not its single native sword");
                }

                ItemDrop.ItemData startup = start[0];
                // The default sword is removed only after the new weapon has been both added and
                // equipped. A failed add leaves the inventory unchanged, and a failed equip
                // removes the new weapon again, so the sword remains in both cases.
                if (!inventory.AddItem(independent))
                {
                    throw new InvalidOperationException("native NPC inventory rejected its independent weapon");
                }
                if (!body.EquipItem(independent, false))
                {
                    inventory.RemoveItem(independent);
                    throw new InvalidOperationException("native NPC weapon could not be equipped");
                }
                inventory.RemoveItem(startup);
                appearance._npcWeapon = independent;
                Debug.Log("Beyond player-image combat: independent " +
                    independent.m_dropPrefab.name +
                    "; typed base damage per projectile/hit=" + independent.m_shared.m_damages.GetTotalDamage() +
                    "; projectiles per cast=" + (independent.m_shared.m_attack.m_attackType == Attack.AttackType.Projectile
                        ? independent.m_shared.m_attack.m_projectiles : 0) +
                    "; native animation=" + independent.m_shared.m_attack.m_attackAnimation +
                    "; no resource/ammo costs; native release/cover/defences; quest baseline plus 50% captured player damage before native difficulty.");
            }
            catch (Exception error)
            {
                Debug.LogWarning("Beyond player-image combat disabled: " + error.GetBaseException().Message + "; no substitute melee attack.");
            }
        }

        /// <summary>
        /// True only on the server for the owning, living, ready mirror whose weapon
        /// QuestPlayerMirrorWeapons reports as private and whose QuestBalrogControl director allows
        /// it to act; a missing control or director yields false.
        /// </summary>
        private static bool CombatAllowed(Humanoid body, ItemDrop.ItemData weapon)
        {
            if (!Exact(body, out ZDO data, out ZNetView view) || !view.IsOwner())
            {
                return false;
            }

            return ZNet.instance?.IsServer() == true && body.GetHealth() > 0f && !body.IsDead() &&
                Ready(data) && QuestPlayerMirrorWeapons.IsPrivate(weapon) &&
                body.GetComponent<QuestBalrogControl>()?.Director?.MirrorCanAct(data) == true;
        }

        /// <summary>
        /// Appearance ZDO keys in the fixed slot order used by Snapshot: index 0 left hand, 1 right
        /// hand, then chest, legs, helmet, shoulder, beard, hair, utility, left back, right back
        /// and trinket (11).
        /// </summary>
        private static readonly int[] ItemKeys = { ZDOVars.s_leftItem, ZDOVars.s_rightItem,
            ZDOVars.s_chestItem, ZDOVars.s_legItem, ZDOVars.s_helmetItem, ZDOVars.s_shoulderItem,
            ZDOVars.s_beardItem, ZDOVars.s_hairItem, ZDOVars.s_utilityItem,
            ZDOVars.s_leftBackItem, ZDOVars.s_rightBackItem, ZDOVars.s_trinketItem };
        /// <summary>
        /// Variant and quality keys; SetVisual reads them by index, so this order must stay in step
        /// with the SetLeftItem, SetRightItem, SetShoulderItem and back-item calls.
        /// </summary>
        private static readonly int[] DetailKeys = { ZDOVars.s_leftItemVariant,
            ZDOVars.s_shoulderItemVariant, ZDOVars.s_leftBackItemVariant,
            ZDOVars.s_rightItemQuality, ZDOVars.s_rightBackItemQuality,
            ZDOVars.s_shoulderItemQuality, ZDOVars.s_leftItemQuality,
            ZDOVars.s_leftBackItemQuality };

        /// <summary>
        /// Host-only snapshot of a loaded player's look, taken from that player's own ZDO. Passing
        /// weapon 0 makes the snapshot record no captured weapon, damage or build; WithWeapon adds
        /// those later.
        /// </summary>
        internal static Snapshot Capture(Player source)
        {
            MainThread();
            if (ZNet.instance?.IsServer() != true || source == null || source.GetPlayerID() == 0L)
            {
                throw new InvalidOperationException("Only the current host may snapshot a loaded quest participant.");
            }
            ZNetView view = source.GetComponent<ZNetView>();
            VisEquipment equipment = source.GetComponent<VisEquipment>();
            if (view == null || !view.IsValid() || equipment == null || !equipment.m_isPlayer ||
                ZNetScene.instance == null || ZNetScene.instance.FindInstance(view.GetZDO().m_uid) != source.gameObject)
            {
                throw new InvalidOperationException("The quest participant's native appearance is not loaded.");
            }
            return new Snapshot(view.GetZDO(), source.GetPlayerName(), equipment.m_models.Length, 0);
        }

        /// <summary>
        /// Runs on the local player's client and returns the prefab hash with packed damage and
        /// build arrays. Unarmed is reported as hash 0.
        /// </summary>
        internal static System.ValueTuple<int, float[], float[]> CaptureWeapon(Player source)
        {
            MainThread();
            ZNetView ownerView = source == null ? null : source.GetComponent<ZNetView>();
            // Only the local player that owns its own live, registered view may capture; any other
            // caller throws.
            if (source == null || source != Player.m_localPlayer || source.GetPlayerID() == 0L ||
                ownerView == null || !ownerView.IsValid() || !ownerView.IsOwner() || ZNetScene.instance == null ||
                ZNetScene.instance.FindInstance(ownerView.GetZDO().m_uid) != source.gameObject)
            {
                throw new InvalidOperationException("Only the exact local native owner may capture a player-image weapon.");
            }
            ItemDrop.ItemData weapon = source.GetCurrentWeapon();
            if (weapon == null)
            {
                weapon = source.m_unarmedWeapon?.m_itemData;
            }
            if (weapon == null)
            {
                throw new InvalidOperationException("The local player's native combat weapon is unavailable.");
            }

            bool unarmed = weapon == source.m_unarmedWeapon?.m_itemData;
            GameObject prefab = weapon.m_dropPrefab;
            if (!unarmed && prefab == null)
            {
                throw new InvalidOperationException("The equipped weapon has no native prefab identity; no unarmed substitute was used.");
            }

            string captured = unarmed ? "unarmed" : prefab.name;
            // The hash is the stable hash of the prefab name, the same form ValidateItem compares
            // prefab names against.
            int hash = unarmed ? 0 : captured.GetStableHashCode();
            Debug.Log("Beyond player-image owner captured weapon: player=" + source.GetPlayerID() +
                "; prefab=" + captured + "; hash=" + hash + ".");
            return (hash, CaptureDamage(source, weapon), CaptureBuild(weapon));
        }

        // Damage is a private by-value authority snapshot; the long-lived NPC never borrows
        // or separately samples the player's mutable inventory, skills, or native context.
        private static float[] CaptureDamage(Player player, ItemDrop.ItemData weapon)
        {
            // Requires the stats integration first; the bonus lookups below depend on it.
            Beyond.Plugin.Integration.Pov6Compatibility.Require("Quest player image damage",
                new string[] { "stats" });
            HitData.DamageTypes damage = weapon.GetDamage();
            // Weapons that use ammo add the damage of the equipped ammo if it matches and is still
            // in the inventory, otherwise of the first matching ammo found; with none, only the
            // weapon's own damage counts.
            if (!string.IsNullOrEmpty(weapon.m_shared.m_ammoType))
            {
                Inventory inventory = player.GetInventory();
                ItemDrop.ItemData ammo = player.GetAmmoItem();
                if (ammo == null || !inventory.ContainsItem(ammo) ||
                    ammo.m_shared.m_ammoType != weapon.m_shared.m_ammoType)
                {
                    ammo = inventory.GetAmmoItem(weapon.m_shared.m_ammoType, null);
                }
                if (ammo != null)
                {
                    damage.Add(ammo.GetDamage());
                }
            }
            // Percent bonuses are fractions added to 1. For example, 0.25 general plus 0.10 for
            // the weapon skill gives a multiplier of 1.35, so a packed value of 40 becomes 54.
            // Bonuses below -1 clamp the multiplier to 0.
            float bonus = Valheiman.Api.Stats.Get("DamagePct") +
                Valheiman.Api.Stats.Get("Dmg_" + weapon.m_shared.m_skillType);
            if (!float.IsFinite(bonus))
            {
                throw new InvalidOperationException("The player's quest mirror damage bonuses must be finite.");
            }
            double multiplier = Math.Max(0.0, 1.0 + bonus);
            float[] packed = MirrorSnapshot.Pack(damage);
            for (int i = 0; i < packed.Length; i++)
            {
                double scaled = packed[i] * multiplier;
                // Every scaled entry must be finite, non-negative, no larger than float.MaxValue,
                // and either zero or at least float.Epsilon; otherwise the capture throws instead
                // of storing a rounded value.
                if (!double.IsFinite(scaled) || scaled < 0.0 || scaled > float.MaxValue ||
                    (scaled > 0.0 && scaled < float.Epsilon))
                {
                    throw new InvalidOperationException("The player's quest mirror damage cannot be represented safely.");
                }
                packed[i] = (float)scaled;
            }
            if (!QuestMirrorCombatRules.ValidDamage(packed))
            {
                throw new InvalidOperationException("The player's quest mirror weapon has no finite positive combat damage.");
            }
            return packed;
        }

        /// <summary>
        /// Packs four build values: attack speed factor, whole extra projectiles, crit chance and
        /// crit damage. For example, speed bonuses of 0.3 give 1.3, within the 0.25–2 range. 2.7
        /// extra projectiles floors to 2 (at most 11). A crit chance of 1.4 clamps to 1, and crit
        /// damage is 0.5 plus its bonuses, never below 0.
        /// </summary>
        private static float[] CaptureBuild(ItemDrop.ItemData weapon)
        {
            string skill = weapon.m_shared.m_skillType.ToString();
            Skills.SkillType type = weapon.m_shared.m_skillType;
            bool magic = type == Skills.SkillType.ElementalMagic || type == Skills.SkillType.BloodMagic;
            Attack.AttackType attackType = weapon.m_shared.m_attack.m_attackType;
            bool melee = attackType == Attack.AttackType.Horizontal || attackType == Attack.AttackType.Vertical ||
                attackType == Attack.AttackType.Area;
            // Magic skills add the cast-speed bonus, melee attack types add the melee-speed bonus,
            // and all other types add only the general and per-skill speed bonuses.
            float speed = Valheiman.Api.Stats.Get("AttackSpeedPct") + Valheiman.Api.Stats.Get("Spd_" + skill) +
                (magic
                    ? Valheiman.Api.Stats.Get("CastSpeedPct")
                    : melee ? Valheiman.Api.Stats.Get("MeleeAttackSpeedPct") : 0f);
            float extra = Valheiman.Api.Stats.Get("ExtraProjectiles");
            float crit = Valheiman.Api.Stats.Get("CritChance") + Valheiman.Api.Stats.Get("CritChance_" + skill);
            float damage = 0.5f + Valheiman.Api.Stats.Get("CritDamagePct") + Valheiman.Api.Stats.Get("CritDamage_" + skill);
            if (!float.IsFinite(speed) || !float.IsFinite(extra) || !float.IsFinite(crit) || !float.IsFinite(damage))
            {
                throw new InvalidOperationException("The player's quest mirror build must be finite.");
            }
            float[] result = { Mathf.Clamp(1f + speed, 0.25f, 2f), Mathf.Clamp(Mathf.Floor(extra), 0f, 11f),
                Mathf.Clamp01(crit), Mathf.Max(0f, damage) };
            if (!QuestMirrorCombatRules.ValidBuild(result))
            {
                throw new InvalidOperationException("Invalid quest mirror build.");
            }
            return result;
        }

        /// <summary>
        /// Returns null when no build was stored. Otherwise reads four values, with missing ones as
        /// NaN, and rejects the set unless ValidBuild accepts it.
        /// </summary>
        private static float[] ReadBuild(ZDO data)
        {
            if (!data.GetBool("mellarel.beyond.quest.player-image.weapon.build.captured", false))
            {
                return null;
            }
            float[] build = new float[4];
            for (int i = 0; i < build.Length; i++)
            {
                build[i] = data.GetFloat("mellarel.beyond.quest.player-image.weapon.build" + i, float.NaN);
            }
            if (!QuestMirrorCombatRules.ValidBuild(build))
            {
                throw new InvalidOperationException("Invalid frozen quest mirror build.");
            }
            return build;
        }

        private static void ApplyCapturedBuild(ItemDrop.ItemData item, ZDO data)
        {
            float[] build = ReadBuild(data);
            if (build == null)
            {
                return;
            }
            // Dividing by the speed factor shortens the AI attack interval, never below 0.75 s.
            // For example, 2.0 s at factor 1.3 becomes about 1.54 s.
            item.m_shared.m_aiAttackInterval = Mathf.Max(0.75f, item.m_shared.m_aiAttackInterval / build[0]);
            Attack attack = item.m_shared.m_attack;
            if (attack.m_attackType != Attack.AttackType.Projectile)
            {
                return;
            }
            int old = attack.m_projectiles;
            // Adds the whole extra projectiles up to a total of 12. It then scales every damage
            // type by old/new count, so 1 projectile growing to 3 multiplies each hit by 1/3 and
            // keeps the total per cast about the same.
            int count = Math.Min(12, old + (int)build[1]);
            item.m_shared.m_damages.Modify((float)old / count);
            attack.m_projectiles = count;
        }

        /// <summary>
        /// Same pattern as ReadBuild for the nine packed damage values: null when none were stored,
        /// an exception when the stored set fails ValidDamage.
        /// </summary>
        private static float[] ReadDamage(ZDO data)
        {
            if (!data.GetBool("mellarel.beyond.quest.player-image.weapon.damage.captured", false))
            {
                return null;
            }
            float[] damage = new float[9];
            for (int i = 0; i < damage.Length; i++)
            {
                damage[i] = data.GetFloat("mellarel.beyond.quest.player-image.weapon.damage" + i, float.NaN);
            }
            if (!QuestMirrorCombatRules.ValidDamage(damage))
            {
                throw new InvalidOperationException("Invalid frozen quest mirror damage.");
            }
            return damage;
        }

        private static void AddCapturedDamage(ItemDrop.ItemData item, ZDO data)
        {
            // Older already-started NPCs lack these fields and retain their native prefab baseline.
            float[] captured = ReadDamage(data);
            if (captured == null)
            {
                return;
            }
            Attack attack = item.m_shared.m_attack;
            // Detonations is the projectile count for projectile attacks and 1 for all others;
            // Combine takes it along with the ZDO damage scale, which reads as NaN when absent.
            int detonations = attack.m_attackType == Attack.AttackType.Projectile
                ? attack.m_projectiles : 1;
            float[] result = QuestMirrorCombatRules.Combine(
                MirrorSnapshot.Pack(item.m_shared.m_damages), captured,
                data.GetFloat("mellarel.beyond.damageScale", float.NaN), detonations);
            // Result indices map back in the order damage, blunt, slash, pierce, fire, frost,
            // lightning, poison, spirit.
            item.m_shared.m_damages = new HitData.DamageTypes
            {
                m_damage = result[0], m_blunt = result[1], m_slash = result[2], m_pierce = result[3],
                m_fire = result[4], m_frost = result[5], m_lightning = result[6],
                m_poison = result[7], m_spirit = result[8]
            };
        }

        /// <summary>
        /// Host-side entry point that dresses a mirror with a snapshot. It validates the NPC,
        /// prepares the snapshot, writes it to the visuals and ZDO, then sets the ready flag and
        /// starts tinting. The flag is set only after SetVisual succeeds, so a throw leaves the
        /// mirror not ready.
        /// </summary>
        internal static void Apply(Humanoid mirror, Snapshot snapshot)
        {
            MainThread();
            if (ZNet.instance?.IsServer() != true ||
                snapshot == null || !Exact(mirror, out ZDO data, out ZNetView view) || !view.IsOwner())
            {
                throw new InvalidOperationException("Mirror appearance requires its exact host-owned quest NPC.");
            }

            QuestPlayerMirrorAppearance appearance = mirror.GetComponent<QuestPlayerMirrorAppearance>();
            VisEquipment equipment = mirror.GetComponent<VisEquipment>();
            // The mirror must use the player-style visual rig yet have no Player component, so the
            // player setters apply to an NPC.
            if (appearance == null || equipment == null || !equipment.m_isPlayer ||
                equipment.m_playerComponent != null || mirror is Player)
            {
                throw new InvalidOperationException("The quest mirror is not an isolated native humanoid visual.");
            }
            if (snapshot.ModelIndex >= equipment.m_models.Length)
            {
                throw new InvalidOperationException("The quest mirror lacks the captured native body model.");
            }

            // Prepare validates every cosmetic slot once and returns a copy, so the caller's
            // snapshot is not changed.
            Snapshot prepared = snapshot.Prepare();
            appearance._snapshot = prepared;
            prepared.SetVisual(equipment, data);
            data.Set(ReadyKey, true);
            appearance.ScheduleTint();
        }

        internal static bool Ready(ZDO data)
        {
            return data != null && data.IsValid() && QuestBalrogControl.IsMirror(data)
                && data.GetBool(ReadyKey, false);
        }

        /// <summary>
        /// Recognises a quest mirror by all of these: not a Player, in the mirror group, carrying
        /// this component, and owning a valid ZDO that QuestBalrogControl marks as a mirror. On any
        /// failure both outputs are null.
        /// </summary>
        private static bool Exact(Humanoid body, out ZDO data, out ZNetView view)
        {
            data = null;
            view = null;
            if (body == null || body is Player || body.m_group != "mellarel.beyond.quest.player-mirror" ||
                body.GetComponent<QuestPlayerMirrorAppearance>() == null)
            {
                return false;
            }
            ZNetView candidate = body.GetComponent<ZNetView>();
            if (candidate == null || !candidate.IsValid() || !QuestBalrogControl.IsMirror(candidate.GetZDO()))
            {
                return false;
            }
            data = candidate.GetZDO();
            view = candidate;
            return true;
        }

        private static void MainThread()
        {
            // A missing threading helper is treated the same as a call from another thread.
            if (ThreadingHelper.Instance == null || ThreadingHelper.Instance.InvokeRequired)
            {
                throw new InvalidOperationException("Mirror appearance requires the native Unity main thread.");
            }
        }

        /// <summary>
        /// Accepts 1 to 128 characters with at least one non-space and no control characters;
        /// anything else throws.
        /// </summary>
        private static string ValidateName(string name)
        {
            if (string.IsNullOrWhiteSpace(name) || name.Length > MaximumName)
            {
                throw new InvalidOperationException("Mirror appearance contains an unsupported player name.");
            }
            foreach (char value in name)
            {
                if (char.IsControl(value))
                {
                    throw new InvalidOperationException("Mirror appearance contains an invalid player name.");
                }
            }
            return name;
        }

        /// <summary>
        /// Each colour channel must be finite and within 0 to 1.
        /// </summary>
        private static bool ColorValid(Vector3 value)
        {
            return float.IsFinite(value.x) && float.IsFinite(value.y) && float.IsFinite(value.z) &&
                value.x >= 0f && value.x <= 1f && value.y >= 0f && value.y <= 1f &&
                value.z >= 0f && value.z <= 1f;
        }

        /// <summary>
        /// Checks that a captured item hash resolves to an item prefab whose name hashes back to
        /// it. It then walks only the children named "attach" or starting with "attach_", counting
        /// nodes and scripts. Unless sanitize is set, any script outside VisualScript's list
        /// rejects the item.
        /// </summary>
        private static void ValidateItem(int hash, bool sanitize)
        {
            GameObject root = ObjectDB.instance == null ? null : ObjectDB.instance.GetItemPrefab(hash);
            if (root == null || root.name.GetStableHashCode() != hash || root.GetComponent<ItemDrop>() == null)
            {
                throw new InvalidOperationException("A captured mirror equipment visual is unavailable.");
            }
            // An early bound on direct children, so a very wide root fails before anything is
            // pushed.
            if (root.transform.childCount > MaximumNodes)
            {
                throw new InvalidOperationException("Captured mirror equipment exceeds the visual hierarchy bound.");
            }
            int nodes = 0;
            int scripts = 0;
            Stack<Transform> pending = new Stack<Transform>();
            for (int index = 0; index < root.transform.childCount; index++)
            {
                Transform child = root.transform.GetChild(index);
                if (child.name == "attach" || child.name.StartsWith("attach_", StringComparison.Ordinal))
                {
                    pending.Push(child);
                }
            }

            while (pending.Count > 0)
            {
                Transform item = pending.Pop();
                // The second test also counts nodes still queued and the children about to be
                // pushed. For example, with 250 nodes visited and 3 pending, an item with 4
                // children fails because 3 + 4 exceeds 256 − 250.
                if (++nodes > MaximumNodes || pending.Count + item.childCount > MaximumNodes - nodes)
                {
                    throw new InvalidOperationException("Captured mirror equipment exceeds the visual hierarchy bound.");
                }
                foreach (MonoBehaviour script in item.GetComponents<MonoBehaviour>())
                {
                    if (script == null)
                    {
                        throw new InvalidOperationException("Captured mirror equipment contains a missing visual script.");
                    }
                    // Scripts are counted across the whole walk, whether or not sanitize allows
                    // them.
                    if (++scripts > MaximumScripts || (!VisualScript(script.GetType()) && !sanitize))
                    {
                        throw new InvalidOperationException("Captured mirror equipment contains an unsupported attached script: " + script.GetType().FullName);
                    }
                }
                for (int child = 0; child < item.childCount; child++)
                {
                    pending.Push(item.GetChild(child));
                }
            }
        }

        /// <summary>
        /// A script counts as visual if it comes from the game's own assembly with a name in
        /// NativeVisualScripts, or is one of four cloth and collider types matched by exact
        /// namespace, assembly name and type name.
        /// </summary>
        private static bool VisualScript(Type type)
        {
            return (type.Assembly == typeof(Character).Assembly && NativeVisualScripts.Contains(type.Name)) ||
                (type.Namespace == "MagicaCloth2" && type.Assembly.GetName().Name == "MagicaClothV2" &&
                    (type.Name == "MagicaCloth" || type.Name == "MagicaSphereCollider" ||
                        type.Name == "MagicaCapsuleCollider" || type.Name == "MagicaPlaneCollider"));
        }

        /// <summary>
        /// Restores the snapshot from the NPC's own ZDO when the mirror is ready but has no
        /// snapshot yet, as on a client that only receives the synced data. Passing no weapon makes
        /// the constructor read the weapon, damage and build fields back from the ZDO.
        /// </summary>
        private bool ReadFrozen(Humanoid body, ZDO data)
        {
            if (_snapshot != null)
            {
                return true;
            }
            if (!Ready(data))
            {
                return false;
            }
            VisEquipment equipment = body.GetComponent<VisEquipment>();
            // Needs the same isolated player-style rig that Apply requires; otherwise nothing is
            // restored.
            if (equipment == null || !equipment.m_isPlayer || equipment.m_playerComponent != null)
            {
                return false;
            }
            _snapshot = new Snapshot(data, data.GetString(ZDOVars.s_playerName, ""), equipment.m_models.Length).Prepare();
            ScheduleTint();
            return true;
        }

        /// <summary>
        /// Restarts the three-pass tint; the first pass runs 0.15 s of unscaled time later.
        /// </summary>
        private void ScheduleTint()
        {
            _tintPass = 0;
            _tintPending = true;
            _nextTint = Time.unscaledTimeAsDouble + 0.15;
        }

        /// <summary>
        /// Applies the blue mirror tint through a property block, so shared materials stay
        /// unchanged. Passes run at 0.15 s after scheduling and then every 0.5 s, three in all,
        /// each over the renderers present at that time. Headless servers skip tinting.
        /// </summary>
        private void LateUpdate()
        {
            if (ServerPresentation.Headless || !_tintPending || Time.unscaledTimeAsDouble < _nextTint)
            {
                return;
            }
            // Stays pending while the mirror is not ready, so tinting resumes once the ready flag
            // arrives.
            if (!Exact(GetComponent<Humanoid>(), out ZDO data, out ZNetView _) || !Ready(data))
            {
                return;
            }
            try
            {
                Renderer[] renderers = GetComponentsInChildren<Renderer>(true);
                if (renderers.Length > MaximumRenderers)
                {
                    throw new InvalidOperationException("Mirror appearance exceeds its renderer bound.");
                }
                if (_tint == null)
                {
                    _tint = new MaterialPropertyBlock();
                }
                foreach (Renderer renderer in renderers)
                {
                    if (renderer is MeshRenderer || renderer is SkinnedMeshRenderer)
                    {
                        // Reading the existing block first keeps other properties set on the
                        // renderer; only the three colours are overwritten.
                        renderer.GetPropertyBlock(_tint);
                        _tint.SetColor("_Color", new Color(0.4f, 0.8f, 1f, 1f));
                        _tint.SetColor("_SkinColor", new Color(0.28f, 0.65f, 0.9f, 1f));
                        _tint.SetColor("_EmissionColor", new Color(0.035f, 0.14f, 0.25f, 1f));
                        renderer.SetPropertyBlock(_tint);
                    }
                }
                if (++_tintPass >= 3)
                {
                    _tintPending = false;
                }
                else
                {
                    _nextTint = Time.unscaledTimeAsDouble + 0.5;
                }
            }
            catch (Exception error)
            {
                // Any failure ends tinting for this schedule; the next ScheduleTint call starts
                // again.
                _tintPending = false;
                Warn(error);
            }
        }

        private void Warn(Exception error)
        {
            if (_warned)
            {
                return;
            }
            _warned = true;
            Debug.LogWarning("Beyond: exact quest player-image appearance was unavailable: " + error.GetBaseException().Message);
        }

        /// <summary>
        /// Reroutes the one native Instantiate call in AttachItem through InstantiateAttachment, so
        /// mirror attachments are stripped before activation.
        /// </summary>
        [HarmonyPatch(typeof(VisEquipment), "AttachItem", new Type[] {
            typeof(int), typeof(int), typeof(Transform), typeof(bool), typeof(bool), typeof(int) })]
        private static class SanitizeBeforeActivation
        {
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                List<CodeInstruction> code = new List<CodeInstruction>(instructions);
                int call = -1;
                int calls = 0;
                for (int index = 0; index < code.Count; index++)
                {
                    // Only plain calls to the generic Instantiate taking a single GameObject are
                    // counted.
                    if (code[index].opcode != OpCodes.Call)
                    {
                        continue;
                    }
                    MethodInfo method = code[index].operand as MethodInfo;
                    if (method != null && method.DeclaringType == typeof(UnityEngine.Object) &&
                        method.Name == "Instantiate" && method.IsGenericMethod &&
                        method.GetGenericArguments().Length == 1 &&
                        method.GetGenericArguments()[0] == typeof(GameObject) &&
                        method.GetParameters().Length == 1 &&
                        method.GetParameters()[0].ParameterType == typeof(GameObject))
                    {
                        call = index;
                        calls++;
                    }
                }
                // With zero or several matching calls the method is left unchanged and the flag
                // stays false, so hand-slot items with unsupported scripts are omitted rather than
                // stripped.
                if (calls != 1)
                {
                    _safeAttachmentHook = false;
                    Debug.LogWarning("Beyond: native mirror attachment hook unavailable; unsupported cosmetics remain omitted.");
                    return code;
                }
                // The copy keeps the original call's labels and exception blocks, so jumps that
                // landed on the call now land on the inserted ldarg_0. That pushes the
                // VisEquipment after the prefab already on the stack, matching
                // InstantiateAttachment(original, equipment).
                CodeInstruction owner = new CodeInstruction(code[call]) { opcode = OpCodes.Ldarg_0, operand = null };
                code[call] = new CodeInstruction(OpCodes.Call,
                    AccessTools.Method(typeof(QuestPlayerMirrorAppearance), nameof(InstantiateAttachment)));
                code.Insert(call, owner);
                _safeAttachmentHook = true;
                return code;
            }
        }

        /// <summary>
        /// Keeps a mirror's captured look whenever the game sets up its visuals: the prefix
        /// restores a snapshot from the ZDO if needed, and the postfix re-applies it on the owner.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.SetupVisEquipment))]
        private static class PreserveFrozenLook
        {
            private static void Prefix(Humanoid __instance)
            {
                if (!Exact(__instance, out ZDO data, out _))
                {
                    return;
                }
                QuestPlayerMirrorAppearance appearance = __instance.GetComponent<QuestPlayerMirrorAppearance>();
                try
                {
                    // Failures are only warned about so the native setup still runs.
                    appearance.ReadFrozen(__instance, data);
                }
                catch (Exception error)
                {
                    appearance.Warn(error);
                }
            }

            private static void Postfix(Humanoid __instance, VisEquipment visEq, bool isRagdoll)
            {
                // Ragdolls, other visual components, non-mirrors and non-owners are left to the
                // game.
                if (isRagdoll || visEq == null || visEq != __instance.GetComponent<VisEquipment>() ||
                    !Exact(__instance, out ZDO data, out ZNetView view) || !view.IsOwner())
                {
                    return;
                }
                QuestPlayerMirrorAppearance appearance = __instance.GetComponent<QuestPlayerMirrorAppearance>();
                if (appearance._snapshot == null || !Ready(data))
                {
                    return;
                }
                try
                {
                    // Re-applying after the native setup replaces whatever that setup chose with
                    // the frozen look and rewrites the ZDO to match.
                    appearance._snapshot.SetVisual(visEq, data);
                    appearance.ScheduleTint();
                }
                catch (Exception error)
                {
                    appearance.Warn(error);
                }
            }
        }

        /// <summary>
        /// Ready mirrors show as the captured player's mirror image in light blue.
        /// </summary>
        [HarmonyPatch(typeof(Character), nameof(Character.GetHoverName))]
        private static class MirrorName
        {
            private static void Postfix(Character __instance, ref string __result)
            {
                if (!(__instance is Humanoid body) || !Exact(body, out ZDO data, out ZNetView _) || !Ready(data))
                {
                    return;
                }
                // Angle brackets are replaced with look-alike characters, so the name cannot open
                // or close rich-text tags inside the coloured label.
                string owner = data.GetString(ZDOVars.s_playerName, "")
                    .Replace("<", "‹").Replace(">", "›");
                __result = "<color=#78C7FF>" + L.Format("{0}'s Mirror Image", owner) + "</color>";
            }
        }

        /// <summary>
        /// Frozen appearance plus optional weapon data. Instances are built by the ZDO-reading
        /// constructor, made prepared by Prepare (which checks every cosmetic slot), and given
        /// weapon data by WithWeapon. SetVisual accepts prepared instances only; arrays are cloned
        /// between instances so none share mutable state.
        /// </summary>
        internal sealed class Snapshot
        {
            internal string DisplayName { get; }
            internal int ModelIndex { get { return _model; } }
            private readonly int[] _items;
            private readonly int[] _details;
            private readonly int _model;
            private readonly int _weapon;
            private readonly bool _weaponCaptured;
            private readonly float[] _damage;
            private readonly float[] _build;
            private readonly Vector3 _skin;
            private readonly Vector3 _hair;
            private readonly bool _prepared;

            /// <summary>
            /// When weapon is given, that value is used and the weapon is marked not captured with
            /// no damage or build. When it is null, all four values come from the ZDO, so a
            /// Snapshot read back from a mirror keeps its combat data.
            /// </summary>
            internal Snapshot(ZDO source, string name, int models, int? weapon = null)
            {
                DisplayName = ValidateName(name);
                _weapon = weapon ?? source.GetInt("mellarel.beyond.quest.player-image.weapon", 0);
                _weaponCaptured = weapon == null && source.GetBool("mellarel.beyond.quest.player-image.weapon.captured", false);
                _damage = weapon == null ? ReadDamage(source) : null;
                _build = weapon == null ? ReadBuild(source) : null;
                _model = source.GetInt(ZDOVars.s_modelIndex, 0);
                // Requires 1 to 8 body models and a stored model index inside that range; for
                // example, index 2 with only 2 models throws.
                if (models < 1 || models > 8 || _model < 0 || _model >= models)
                {
                    throw new InvalidOperationException("Mirror appearance uses an unsupported native body model.");
                }
                _skin = source.GetVec3(ZDOVars.s_skinColor, Vector3.one);
                _hair = source.GetVec3(ZDOVars.s_hairColor, Vector3.one);
                if (!ColorValid(_skin) || !ColorValid(_hair))
                {
                    throw new InvalidOperationException("Mirror appearance contains unsupported native colors.");
                }

                _items = new int[ItemKeys.Length];
                _details = new int[DetailKeys.Length];
                for (int index = 0; index < _items.Length; index++)
                {
                    _items[index] = source.GetInt(ItemKeys[index], 0);
                }
                for (int index = 0; index < _details.Length; index++)
                {
                    int value = source.GetInt(DetailKeys[index], 0);
                    // Variants and qualities must fit in a byte (0–255).
                    if (value < 0 || value > byte.MaxValue)
                    {
                        throw new InvalidOperationException("Mirror appearance contains an unsupported equipment variant or quality.");
                    }
                    _details[index] = value;
                }
            }

            /// <summary>
            /// Preparing copy: clones all data, then validates each non-empty cosmetic slot and
            /// clears any that fail. The result is always marked prepared.
            /// </summary>
            private Snapshot(Snapshot source)
            {
                DisplayName = source.DisplayName;
                _model = source._model;
                _weapon = source._weapon;
                _weaponCaptured = source._weaponCaptured;
                _skin = source._skin;
                _hair = source._hair;
                _damage = source._damage == null ? null : (float[])source._damage.Clone();
                _build = source._build == null ? null : (float[])source._build.Clone();
                _items = (int[])source._items.Clone();
                _details = (int[])source._details.Clone();
                _prepared = true;

                Dictionary<(int, bool), bool> results = new Dictionary<(int, bool), bool>();
                int omitted = 0;
                for (int index = 0; index < _items.Length; index++)
                {
                    if (_items[index] == 0)
                    {
                        continue;
                    }
                    (int, bool) key = (_items[index], index <= 1 && _safeAttachmentHook);
                    if (!results.TryGetValue(key, out bool safe))
                    {
                        try
                        {
                            ValidateItem(_items[index], key.Item2);
                            safe = true;
                        }
                        catch (InvalidOperationException error)
                        {
                            safe = false;
                            Debug.LogWarning("Beyond: player-image cosmetic omitted: hash=" + _items[index] +
                                "; slot=" + index + "; " + error.Message);
                        }
                        results.Add(key, safe);
                    }
                    if (!safe)
                    {
                        // A cleared slot becomes 0, which SetVisual passes on as no item.
                        _items[index] = 0;
                        omitted++;
                    }
                }
                if (omitted > 0)
                {
                    Debug.LogWarning("Beyond: player-image appearance omitted " + omitted +
                        " unavailable or unsupported cosmetic slots; native NPC combat equipment and the player's inventory are unchanged.");
                }
            }

            /// <summary>
            /// Replaces the weapon hash, damage and build with validated clones and marks the
            /// weapon captured; the appearance and prepared state are copied from source.
            /// </summary>
            private Snapshot(Snapshot source, int weapon, float[] damage, float[] build)
            {
                if (!QuestMirrorCombatRules.ValidDamage(damage))
                {
                    throw new InvalidOperationException("Invalid owning-player quest damage.");
                }
                _damage = (float[])damage.Clone();
                if (!QuestMirrorCombatRules.ValidBuild(build))
                {
                    throw new InvalidOperationException("Invalid owning-player quest build.");
                }
                _build = (float[])build.Clone();
                DisplayName = source.DisplayName;
                _model = source._model;
                _weapon = weapon;
                _weaponCaptured = true;
                _skin = source._skin;
                _hair = source._hair;
                _items = (int[])source._items.Clone();
                _details = (int[])source._details.Clone();
                _prepared = source._prepared;
            }

            internal Snapshot WithWeapon(int hash, float[] damage, float[] build)
            {
                return new Snapshot(this, hash, damage, build);
            }

            internal Snapshot Prepare()
            {
                return _prepared ? this : new Snapshot(this);
            }

            /// <summary>
            /// Mirrors every field into the target ZDO so other clients and ReadFrozen can rebuild
            /// the same snapshot. The captured flags for damage and build are set only when those
            /// arrays exist.
            /// </summary>
            private void Write(ZDO target)
            {
                target.Set(ZDOVars.s_modelIndex, _model);
                target.Set(ZDOVars.s_skinColor, _skin);
                target.Set(ZDOVars.s_hairColor, _hair);
                for (int index = 0; index < _items.Length; index++)
                {
                    target.Set(ItemKeys[index], _items[index]);
                }
                for (int index = 0; index < _details.Length; index++)
                {
                    target.Set(DetailKeys[index], _details[index]);
                }
                target.Set(ZDOVars.s_playerName, DisplayName);
                target.Set("mellarel.beyond.quest.player-image.weapon", _weapon);
                target.Set("mellarel.beyond.quest.player-image.weapon.captured", _weaponCaptured);
                if (_damage != null)
                {
                    for (int index = 0; index < _damage.Length; index++)
                    {
                        target.Set("mellarel.beyond.quest.player-image.weapon.damage" + index, _damage[index]);
                    }
                    target.Set("mellarel.beyond.quest.player-image.weapon.damage.captured", true);
                }
                if (_build != null)
                {
                    for (int index = 0; index < _build.Length; index++)
                    {
                        target.Set("mellarel.beyond.quest.player-image.weapon.build" + index, _build[index]);
                    }
                    target.Set("mellarel.beyond.quest.player-image.weapon.build.captured", true);
                }
            }

            /// <summary>
            /// Applies the look through the native setters in the slot order of ItemKeys and
            /// DetailKeys, then writes the same data to the ZDO. The trinket is set by prefab name,
            /// so a hash that no longer resolves throws before anything is written.
            /// </summary>
            internal void SetVisual(VisEquipment equipment, ZDO target)
            {
                if (!_prepared)
                {
                    throw new InvalidOperationException("Mirror appearance has not completed its queued visual validation.");
                }
                equipment.SetModel(_model);
                equipment.SetSkinColor(_skin);
                equipment.SetHairColor(_hair);
                equipment.SetLeftItem(_items[0], _details[0], _details[6]);
                equipment.SetRightItem(_items[1], _details[3]);
                equipment.SetChestItem(_items[2]);
                equipment.SetLegItem(_items[3]);
                equipment.SetHelmetItem(_items[4]);
                equipment.SetShoulderItem(_items[5], _details[1], _details[5]);
                equipment.SetBeardItem(_items[6]);
                equipment.SetHairItem(_items[7]);
                equipment.SetUtilityItem(_items[8]);
                equipment.SetLeftBackItem(_items[9], _details[2], _details[7]);
                equipment.SetRightBackItem(_items[10], _details[4]);
                // An empty trinket slot passes an empty name to the setter.
                GameObject trinket = _items[11] == 0 ? null : ObjectDB.instance.GetItemPrefab(_items[11]);
                if (_items[11] != 0 && trinket == null)
                {
                    throw new InvalidOperationException("Mirror trinket visual is no longer available.");
                }
                equipment.SetTrinketItem(trinket == null ? "" : trinket.name);
                Write(target);
            }
        }
    }
}
