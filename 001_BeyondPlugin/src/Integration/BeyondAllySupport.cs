/*
 * Keeps two native enemy support spells listed in Spells on friendly-only targets within one
 * Beyond encounter, and applies their status effects without native damage handling. Preserve
 * checks a matching attack's area prefab and returns a clone with prop and terrain hits off,
 * registered with Jotunn and the live net scene. Harmony patches then narrow Aoe.ShouldHit,
 * intercept Character.RPC_Damage to add or refresh the effect, and strip the shaman shield from
 * dead enemies. Owned, Source and SameEncounter share the ZDO run, floor and rift-slot checks.
 */
using System;
using System.Collections.Generic;
using Beyond.Plugin.World;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace Beyond.Plugin.Integration {
    static class BeyondAllySupport {
        /// <summary>
        /// Hash is the status name's stable hash, matched against HitData.m_statusEffectHash.
        /// Example: aoe "shaman_heal_aoe" gives Clone "mellarel.beyond.support.shaman_heal_aoe",
        /// plus instance names with "(Clone)", the suffix Unity adds to instantiated copies.
        /// </summary>
        sealed class Spell {
            public readonly string Weapon,Aoe,Status,Caster,Clone,NativeInstance,CloneInstance;
            public readonly int Hash;
            public Spell(string weapon,string aoe,string status,string caster) {
                Weapon=weapon;Aoe=aoe;Status=status;Caster=caster;Hash=status.GetStableHashCode();
                Clone="mellarel.beyond.support."+aoe;NativeInstance=aoe+"(Clone)";CloneInstance=Clone+"(Clone)";
            }
        }
        static readonly Spell[] Spells={new Spell("GoblinShaman_attack_protect","GoblinShaman_protect_aoe",
                "GoblinShaman_shield","GoblinShaman"),new Spell("Greydwarf_shaman_heal","shaman_heal_aoe",
                "SE_Greydwarf_shaman_heal","Greydwarf_Shaman")};
        static readonly AccessTools.FieldRef<Aoe,Character> Owner=AccessTools.FieldRefAccess<Aoe,Character>("m_owner");
        /// <summary>
        /// Clone names created in this process; an existing prefab under a clone name missing here
        /// is treated as a conflict.
        /// </summary>
        static readonly HashSet<string> Registered=new HashSet<string>(StringComparer.Ordinal);
        static readonly int ShamanShield="GoblinShaman_shield".GetStableHashCode();
        static float _nextDeathShieldWarning;

        /// <summary>
        /// Returns null when no Spells entry matches the weapon and shot. A matching native spell
        /// must still have no damage, force or per-level damage, carry the expected status, hit
        /// only friendly characters, and not chain, spawn or launch; any difference throws instead
        /// of cloning.
        /// </summary>
        internal static GameObject Preserve(string weapon,ItemDrop.ItemData.SharedData shared,GameObject shot) {
            foreach(Spell spell in Spells) {
                if(weapon!=spell.Weapon||shot.name!=spell.Aoe) continue;
                Aoe aoe=shot.GetComponent<Aoe>();
                if(aoe==null||shared.m_damages.GetTotalDamage()!=0||shared.m_attackForce!=0||shared.m_attackStatusEffect==null||shared.m_attackStatusEffect.name!=spell.Status||
                        aoe.m_damage.GetTotalDamage()!=0||aoe.m_damagePerLevel.GetTotalDamage()!=0||shared.m_damagesPerLevel.GetTotalDamage()!=0||
                        !aoe.m_hitFriendly||aoe.m_hitEnemy||!aoe.m_hitCharacters||!aoe.m_useAttackSettings||aoe.m_chainObj!=null||aoe.m_spawnOnHitTerrain!=null||aoe.m_multiSpawnMax!=0||aoe.m_damageSelf!=0||aoe.m_launchCharacters||shot.GetComponent<SpawnAbility>()!=null)
                    throw new InvalidOperationException("Native support spell differs from audited contract: "+weapon);
                GameObject prefab=PrefabManager.Instance.GetPrefab(spell.Clone);
                if(prefab==null) {
                    // The readback afterwards throws if PrefabManager holds something else under
                    // the clone name.
                    prefab=PrefabManager.Instance.CreateClonedPrefab(spell.Clone,shot);
                    Aoe clone=prefab.GetComponent<Aoe>();clone.m_hitProps=false;clone.m_hitTerrain=false;
                    PrefabManager.Instance.AddPrefab(prefab);
                    if(PrefabManager.Instance.GetPrefab(spell.Clone)!=prefab) throw new InvalidOperationException("Beyond support registration failed: "+spell.Clone);
                    Registered.Add(spell.Clone);
                } else if(!Registered.Contains(spell.Clone)||prefab.GetComponent<Aoe>()==null)
                    throw new InvalidOperationException("Conflicting/incomplete Beyond support prefab: "+spell.Clone);
                // With a net scene present, the clone must resolve by its name hash to this same
                // object, registering it when absent.
                if(ZNetScene.instance!=null) {
                    GameObject live=ZNetScene.instance.GetPrefab(spell.Clone.GetStableHashCode());
                    if(live!=null&&live!=prefab) throw new InvalidOperationException("Conflicting live Beyond support prefab: "+spell.Clone);
                    if(live==null) PrefabManager.Instance.RegisterToZNetScene(prefab);
                    if(ZNetScene.instance.GetPrefab(spell.Clone.GetStableHashCode())!=prefab)
                        throw new InvalidOperationException("Beyond support absent from current scene: "+spell.Clone);
                }
                return prefab;
            }
            return null;
        }
        /// <summary>
        /// Requires a non-player with a valid net view and a run id in 32-digit hex Guid form. Rift
        /// creatures pass; shared-realm prefabs fail; bosses pass only when their floor (1 to 20)
        /// equals the stored floor, e.g. a floor 5 boss with no stored floor reads -1 and fails. z
        /// is set even when false is returned.
        /// </summary>
        static bool Owned(Character character,out ZDO z) {
            z=null;
            if(character==null||character.IsPlayer()) return false;
            ZNetView view=character.GetComponent<ZNetView>();
            if(view==null||!view.IsValid()) return false;
            z=view.GetZDO();
            if(!Guid.TryParseExact(z.GetString("mellarel.beyond.run",""),"N",out _)) return false;
            if(RiftCreatures.Owned(z)) return true;
            if(SharedRealmCreatures.Is(z.GetPrefab())) return false;
            BossCreature boss=BossFloorDefinition.CreatureFor(z.GetPrefab());
            return boss!=null&&boss.Floor>=1&&boss.Floor<=20&&
                boss.Floor==z.GetInt("mellarel.beyond.floor",-1);
        }
        /// <summary>
        /// Rift definition first, then boss definition; the empty fallback matches no caster.
        /// </summary>
        static string Source(ZDO z) {
            Core.RiftEncounterCreature rift;
            return RiftCreatures.TryDefinition(z,out rift)?rift.SourcePrefab:BossFloorDefinition.CreatureFor(z.GetPrefab())?.Source??"";
        }
        static bool SameEncounter(Character caster,Character target) {
            if(caster==null||caster.IsDead()||caster.GetHealth()<=0f||target==null||target.IsDead()||target.GetHealth()<=0f) return false;
            ZDO a,b;
            if(!Owned(caster,out a)||!Owned(target,out b)) return false;
            // Run ids, floors, rift flags and slots (-1 when unset) of both creatures go to
            // Core.AllySupportRules for the comparison.
            return Core.AllySupportRules.SameEncounter(a.GetString("mellarel.beyond.run",""),b.GetString("mellarel.beyond.run",""),a.GetInt("mellarel.beyond.floor",-1),b.GetInt("mellarel.beyond.floor",-1),RiftCreatures.Owned(a),RiftCreatures.Owned(b),a.GetInt("mellarel.beyond.rift.slot",-1),b.GetInt("mellarel.beyond.rift.slot",-1));
        }
        /// <summary>
        /// Acts only on the machine owning the dead enemy's ZDO. Exceptions are swallowed so death
        /// continues, with the warning logged at most once per 30 seconds of unscaled time.
        /// </summary>
        static void EndDeadShield(Character body) {
            try {
                ZDO z;
                if(Owned(body,out z)&&z.IsOwner()&&(body.IsDead()||body.GetHealth()<=0f))
                    body.GetSEMan().RemoveStatusEffect(ShamanShield,true);
            } catch(Exception ex) {
                if(Time.unscaledTime<_nextDeathShieldWarning) return;
                _nextDeathShieldWarning=Time.unscaledTime+30f;
                global::Beyond.Plugin.BeyondPlugin.Instance?.LoggerForWorld("Dead Beyond enemy shield cleanup failed; native death continues: "+ex.GetType().Name);
            }
        }

        [HarmonyPatch(typeof(Aoe),"ShouldHit")]
        static class Targets {
            /// <summary>
            /// Only turns true into false. Areas owned by non-Beyond creatures keep the native
            /// answer; otherwise a target is hit only if the owner's source is the spell's caster
            /// and both are alive in the same encounter.
            /// </summary>
            static void Postfix(Aoe __instance,Collider collider,ref bool __result) {
                if(!__result) return;
                foreach(BeyondAllySupport.Spell spell in BeyondAllySupport.Spells) {
                    string name=__instance.name;
                    if(name!=spell.Aoe&&name!=spell.NativeInstance&&name!=spell.Clone&&name!=spell.CloneInstance) continue;
                    Character owner=BeyondAllySupport.Owner(__instance);
                    ZDO z;
                    if(!BeyondAllySupport.Owned(owner,out z)) return;
                    GameObject target=Projectile.FindHitObject(collider);
                    __result=BeyondAllySupport.Source(z)==spell.Caster&&BeyondAllySupport.SameEncounter(owner,target==null?null:target.GetComponent<Character>());
                    return;
                }
            }
        }
        /// <summary>Applies already filtered support effects on the enemy owner without creating an attacker hazard.</summary>
        [HarmonyPatch(typeof(Character),"RPC_Damage")]
        static class Apply {
            [HarmonyPriority(900)]
            static bool Prefix(Character __instance,HitData hit) {
                if(hit==null) return true;
                BeyondAllySupport.Spell spell=null;
                foreach(BeyondAllySupport.Spell candidate in BeyondAllySupport.Spells)
                    if(candidate.Hash==hit.m_statusEffectHash) { spell=candidate; break; }
                if(spell==null) return true;
                Character attacker=hit.GetAttacker();
                ZDO az;
                if(!BeyondAllySupport.Owned(attacker,out az)||BeyondAllySupport.Source(az)!=spell.Caster) return true;
                if(hit.GetTotalDamage()!=0f||hit.m_pushForce!=0f||!BeyondAllySupport.SameEncounter(attacker,__instance)||!__instance.IsOwner()) return false;
                SEMan manager=__instance.GetSEMan();
                StatusEffect effect=manager.GetStatusEffect(spell.Hash);
                // Repeat casts reset the running effect's timer and level.
                if(effect==null) effect=manager.AddStatusEffect(spell.Hash,false,hit.m_itemLevel,hit.m_skillLevel,hit.m_variant);
                else { effect.ResetTime(); effect.SetLevel(hit.m_itemLevel,hit.m_skillLevel); }
                if(effect==null) return false;
                effect.SetAttacker(attacker);
                // Absorb is rebuilt from the ObjectDB template scaled by attacker max health
                // against the caster prefab's base health, with world and skill bonuses zeroed,
                // then SetLevel reruns on these values; without the prefab or template the shield
                // stays as added.
                if(effect is SE_Shield shield) {
                    GameObject prefab=PrefabManager.Instance.GetPrefab(spell.Caster);
                    Character basis=prefab==null?null:prefab.GetComponent<Character>();
                    SE_Shield template=ObjectDB.instance.GetStatusEffect(spell.Hash) as SE_Shield;
                    if(basis!=null&&template!=null) {
                        shield.m_absorbDamage=template.m_absorbDamage*Beyond.Core.AllySupportRules.ShieldScale(attacker.GetMaxHealth(),basis.m_health);
                        shield.m_absorbDamageWorldLevel=0f;
                        shield.m_absorbDamagePerSkillLevel=0f;
                        shield.SetLevel(hit.m_itemLevel,hit.m_skillLevel);
                    }
                }
                return false;
            }
        }
        /// <summary>Runs after native damage handling and before native effect cleanup/death animation.</summary>
        [HarmonyPatch(typeof(Character),"CheckDeath")]
        static class DeathStarted {
            /// <summary>
            /// Last among CheckDeath postfixes.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            static void Postfix(Character __instance) {
                if(__instance!=null&&!__instance.IsPlayer()&&__instance.IsDead()) BeyondAllySupport.EndDeadShield(__instance);
            }
        }
        /// <summary>Stops visible shield feedback for deaths that bypass CheckDeath.</summary>
        [HarmonyPatch(typeof(Character),"OnDeath")]
        static class ImmediateDeath {
            [HarmonyPriority(Priority.Last)]
            static void Prefix(Character __instance) {
                // OnDeath can come without CheckDeath; EndDeadShield still requires death or zero
                // health.
                if(__instance!=null&&!__instance.IsPlayer()) BeyondAllySupport.EndDeadShield(__instance);
            }
        }
    }
}
