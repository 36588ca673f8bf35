/*
 * Applies an Empowered Rift tablet's stat bonuses to combat. It installs Harmony hooks on game
 * methods and stamps each fresh Rift actor's ZDO with stored stat values. Install registers the
 * runes and builds a list of hooks, then applies them through HookInstallation.Run, recording the
 * outcome in Ready and Failure. ConfigureBirth writes the stats, extra stars and star damage once
 * per actor, then marks the ZDO with a rule flag and the current rift hash as its scope. Hook
 * callbacks act only on actors that pass Body or Exact, and they read stats clamped by Read. Stat
 * values are basis points, where 10000 means 100 percent.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;
namespace Beyond.Plugin.Integration{[SuppressMessage("Design","CA1031")]
internal static class EmpoweredTabletCombat{private const string Key="mellarel.beyond.tablet.combat.";private const string Existing="mellarel.beyond.rift.combat.";private enum HookKind{Prefix,Postfix,Finalizer}
internal static string Failure{get;private set;}="Empowered Rift combat is still preparing.";internal static bool Ready{get;private set;}
internal static int Value(Beyond.Core.RiftPlan plan,Beyond.Core.EmpoweredTabletStat stat)=>Beyond.Core.EmpoweredTabletRules.Aggregate(plan?.Request.Empowered,stat);
/// <summary>
/// Turns basis points into a multiplier: a Value of 2500 gives 1.25.
/// </summary>
internal static float Factor(Beyond.Core.RiftPlan plan,Beyond.Core.EmpoweredTabletStat stat)=>1+Value(plan,stat)/10000f;
/// <summary>
/// Scales baseChance by (10000 + bonus) / 10000 in long arithmetic, treating a negative base as 0
/// and capping the result at 10000. For example, base 3000 with bonus 5000 gives 3000 × 15000 /
/// 10000 = 4500.
/// </summary>
internal static int Chance(Beyond.Core.RiftPlan plan,Beyond.Core.EmpoweredTabletStat stat,int baseChance)=>(int)Math.Min(10000L,Math.Max(0,baseChance)*(10000L+Value(plan,stat))/10000L);
/// <summary>
/// Ready is cleared first so any throw leaves it false. Rune registration must succeed before any
/// hook is collected, and a rune failure is rethrown with its own Failure text.
/// </summary>
internal static void Install(HarmonyLib.Harmony harmony){Ready=false;try{EmpoweredTabletRunes.Register();if(!EmpoweredTabletRunes.Ready)throw new InvalidOperationException(EmpoweredTabletRunes.Failure);var hooks=new List<(MethodInfo target,MethodInfo callback,HookKind kind,int priority)>();
// Resolves the callback on this class by name; Method throws if either the target or the callback
// is absent, which aborts the install before anything is patched.
void Add(MethodInfo target,string callback,HookKind kind,int priority=400)=>hooks.Add((target,Method(typeof(EmpoweredTabletCombat),callback,null),kind,priority));
Add(Method(typeof(SEMan),"ApplyStatusEffectSpeedMods",typeof(float).MakeByRefType(),typeof(Vector3)),"Speed",HookKind.Postfix);
foreach(string name in new[]{"ModifyHealthRegen","ModifyStaminaRegen","ModifyEitrRegen"})Add(Method(typeof(SEMan),name,typeof(float).MakeByRefType()),"Recovery",HookKind.Postfix);
// The prefix runs at priority 1000 and the postfix at 0, so the attack-rate change wraps around
// other patches of the same method.
var animation=Method(typeof(CharacterAnimEvent),"CustomFixedUpdate",typeof(float));Add(animation,"AnimationBefore",HookKind.Prefix,1000);Add(animation,"AnimationAfter",HookKind.Postfix,0);
// A finalizer restores the projectile count even when FireProjectileBurst throws.
var burst=Method(typeof(Attack),"FireProjectileBurst");Add(burst,"BurstBefore",HookKind.Prefix);Add(burst,"BurstAfter",HookKind.Finalizer);
Add(Method(typeof(Character),"RPC_Damage",typeof(long),typeof(HitData)),"Incoming",HookKind.Prefix,840);
Add(Method(typeof(Beyond.Plugin.World.ConclaveAgent),"Age",typeof(ZDO),typeof(string),typeof(double)),"ConclaveAge",HookKind.Postfix);
Add(Method(typeof(Beyond.Plugin.World.ConclaveAgent),"Cancel",typeof(ZDO),typeof(double),typeof(float)),"ConclaveRecovery",HookKind.Prefix);
// Run receives an apply delegate and an undo delegate; the undo removes only this class's
// callback. On any exception, Ready stays false, Failure carries the base message, and a warning
// is logged.
HookInstallation.Run(hooks,hook=>{var hm=new HarmonyLib.HarmonyMethod(hook.callback){priority=hook.priority};switch(hook.kind){case HookKind.Prefix:harmony.Patch(hook.target,prefix:hm);break;case HookKind.Postfix:harmony.Patch(hook.target,postfix:hm);break;default:harmony.Patch(hook.target,finalizer:hm);break;}},hook=>harmony.Unpatch(hook.target,hook.callback));Ready=true;Failure=string.Empty;}catch(Exception e){Ready=false;Failure="Empowered Rift combat is unavailable: "+e.GetBaseException().Message;UnityEngine.Debug.LogWarning("Beyond Empowered Rift combat unavailable; new Tablet admissions are blocked. "+e);}}
/// <summary>
/// DeclaredMethod searches only methods declared on owner itself, not inherited ones.
/// </summary>
static MethodInfo Method(Type owner,string name,params Type[] args)=>HarmonyLib.AccessTools.DeclaredMethod(owner,name,args)??throw new MissingMethodException(owner.FullName,name);
internal static int ConfigureBirth(Character body,Beyond.Core.RiftPlan plan,long ordinal,int actor,bool boss,int level,bool inherited=false,bool starless=false){
 // Plans with no Empowered request pass the level through even when the hooks are not ready.
 // Otherwise the body must be valid, locally owned, managed by the Rift and untamed.
 if(plan.Request.Empowered is null)return level;if(!Ready)throw new InvalidOperationException(Failure);var view=((Component)body).GetComponent<ZNetView>();if(view==null||!view.IsValid()||!view.IsOwner()||!Managed(view.GetZDO())||body.IsTamed())throw new InvalidOperationException("Tablet combat requires an exact fresh Rift actor.");var z=view.GetZDO();
 // The rule flag blocks a second configuration, which would add the star damage twice.
 if(z.GetInt(Key+"rule",0)!=0)throw new InvalidOperationException("Tablet actor configuration cannot be repeated.");
 foreach(var stat in Stored)z.Set(Key+((int)stat),Value(plan,stat));
 // ownTier removes existing stars from the level, floored at 1. For example, level 4 with 2 stored
 // stars gives tier 2, and stars are capped at 49, keeping the level at most 51. Star damage is
 // added to any existing value with overflow checking.
 if(!inherited){uint seed=plan.IsEndless?plan.EndlessSeed:plan.Request.LayoutSeed;int baseStars=Beyond.Core.AtlasRiftModifiers.For(plan.Request.Atlas,plan.Request.CombatRule).ExtraStarChance,ownStars=z.GetInt(Existing+"stars",0),ownTier=Math.Max(1,level-ownStars);if(starless&&!Plugin.Runtime.QuestBalrogDirector.RiftCheckpointOriginal(z))throw new InvalidOperationException("Starless Tablet combat requires its exact fresh Uber boss.");int stars=starless?0:Math.Min(51-ownTier,Beyond.Core.RiftCombatRules.ExtraStarCount(checked(baseStars+Value(plan,Beyond.Core.EmpoweredTabletStat.EliteChanceBonus)),seed,ordinal,actor));level=ownTier+stars;z.Set(Existing+"stars",stars);foreach(var item in new[]{(3,Beyond.Core.EmpoweredTabletStat.Star3DamageBonus),(4,Beyond.Core.EmpoweredTabletStat.Star4DamageBonus),(5,Beyond.Core.EmpoweredTabletStat.Star5DamageBonus)})z.Set(Existing+"damage."+item.Item1,checked(z.GetInt(Existing+"damage."+item.Item1,0)+Value(plan,item.Item2)));}
 // The rule flag is written last, so an earlier throw leaves the actor unmarked.
 z.Set(Key+"scope",z.GetString("mellarel.beyond.rift.hash",""));z.Set(Key+"rule",1);return level;}
/// <summary>
/// The suffix bonus adds modifiers, capped at 5 in total.
/// </summary>
internal static int ModifierCount(Beyond.Core.RiftPlan plan,int original)=>Math.Min(5,checked(original+Value(plan,Beyond.Core.EmpoweredTabletStat.SuffixBonus)));
static bool Managed(ZDO z)=>Plugin.World.RiftCreatures.Owned(z)||Plugin.World.RiftCarrierWing.OwnedChild(z);
/// <summary>
/// The actor counts only while its stored scope still matches the ZDO's current rift hash.
/// </summary>
static bool Exact(ZDO? z)=>Ready&&z!=null&&Managed(z)&&z.GetInt(Key+"rule",0)==1&&z.GetString(Key+"scope","")==z.GetString("mellarel.beyond.rift.hash","");
/// <summary>
/// Clamps to the range 0 to Cap(stat), so a negative or oversized stored value cannot invert or
/// exceed a bonus.
/// </summary>
static int Read(ZDO z,Beyond.Core.EmpoweredTabletStat stat)=>Math.Clamp(z.GetInt(Key+((int)stat),0),0,Beyond.Core.EmpoweredTabletRules.Cap(stat));
static bool Body(Character? body,out ZDO? z){z=null;if(body==null||body.IsPlayer()||body.IsTamed())return false;var view=((Component)body).GetComponent<ZNetView>();if(view==null||!view.IsValid()||!Exact(view.GetZDO()))return false;z=view.GetZDO();return true;}
/// <summary>
/// These are the stats ConfigureBirth copies onto actors. The regen stats are not among them;
/// Recovery reads those from the local player's snapshot instead.
/// </summary>
static readonly Beyond.Core.EmpoweredTabletStat[] Stored={Beyond.Core.EmpoweredTabletStat.MoveSpeed,Beyond.Core.EmpoweredTabletStat.AttackRate,Beyond.Core.EmpoweredTabletStat.IncomingDamage,Beyond.Core.EmpoweredTabletStat.Penetration,Beyond.Core.EmpoweredTabletStat.VolleySize};
static void Speed(Character ___m_character,ref float __0){if(!float.IsFinite(__0)||!Body(___m_character,out var z))return;__0*=1+Read(z!,Beyond.Core.EmpoweredTabletStat.MoveSpeed)/10000f;}
/// <summary>
/// Runs only for the local player with a tablet snapshot, and chooses the stat from the patched
/// method's name. Regen shrinks, floored at zero: 2500 gives ×0.75, and 12000 gives 0.
/// </summary>
static void Recovery(Character ___m_character,MethodBase __originalMethod,ref float __0){Beyond.Core.EmpoweredRiftSnapshot snapshot=default;if(!Ready||___m_character!=Player.m_localPlayer||!float.IsFinite(__0)||BeyondPlugin.Instance?.RiftWalk?.TryTabletRecovery(out snapshot)!=true)return;Beyond.Core.EmpoweredTabletStat stat=__originalMethod.Name=="ModifyHealthRegen"?Beyond.Core.EmpoweredTabletStat.HealthRegen:__originalMethod.Name=="ModifyStaminaRegen"?Beyond.Core.EmpoweredTabletStat.StaminaRegen:Beyond.Core.EmpoweredTabletStat.EitrRegen;__0*=Math.Max(0,1-Beyond.Core.EmpoweredTabletRules.Aggregate(snapshot,stat)/10000f);}
/// <summary>
/// The previous multiplication is undone only while the animator speed still equals what
/// AnimationAfter set, so a speed changed by other code since then is kept. The marker is then
/// cleared.
/// </summary>
static readonly ConditionalWeakTable<Animator,Animation> Animations=new();static void AnimationBefore(Character ___m_character,Animator ___m_animator){if(___m_animator==null||!Body(___m_character,out var z)||!Animations.TryGetValue(___m_animator,out var marker))return;if(marker.Applied>0&&Math.Abs(___m_animator.speed-marker.Applied)<0.00001f){Body(___m_character,out var current);___m_animator.speed/=1+Read(current!,Beyond.Core.EmpoweredTabletStat.AttackRate)/10000f;}marker.Applied=0;}
/// <summary>
/// Applies only during an attack at a speed of at least 0.01. The applied speed is stored in a weak
/// table keyed by the animator, so entries vanish with the animator.
/// </summary>
static void AnimationAfter(Character ___m_character,Animator ___m_animator){if(___m_animator==null||!Body(___m_character,out var z)||!___m_character.InAttack()||___m_animator.speed<0.01f)return;___m_animator.speed*=1+Read(z!,Beyond.Core.EmpoweredTabletStat.AttackRate)/10000f;Animations.GetValue(___m_animator,_=>new()).Applied=___m_animator.speed;}
static readonly HarmonyLib.AccessTools.FieldRef<Attack,Humanoid> AttackCharacter=HarmonyLib.AccessTools.FieldRefAccess<Attack,Humanoid>("m_character");
/// <summary>
/// Acts only for the owning peer on projectile attacks. It saves the original count and raises it
/// by extra, capped at 32 but never lowered: 3 with +40 gives 32, and 40 with +5 stays 40.
/// </summary>
static void BurstBefore(Attack __instance,out int? __state){__state=null;if(!Body(AttackCharacter(__instance),out var z)||!AttackCharacter(__instance).GetComponent<ZNetView>().IsOwner()||!PassiveTree.ProjectileMods.IsProjectileAttack(__instance))return;int extra=Read(z!,Beyond.Core.EmpoweredTabletStat.VolleySize);if(extra==0)return;__state=__instance.m_projectiles;__instance.m_projectiles=Math.Max(__instance.m_projectiles,Math.Min(32,__instance.m_projectiles+extra));}
/// <summary>
/// Returns the exception unchanged, so any failure still propagates after the count is restored.
/// </summary>
static Exception? BurstAfter(Attack __instance,int? __state,Exception? __exception){if(__state!=null)__instance.m_projectiles=__state.Value;return __exception;}
/// <summary>
/// Records which victim a cloned hit was already reduced for.
/// </summary>
sealed class Packet{public int Victim;}
sealed class Animation{public float Applied;}
internal static int CapturePenetration(ZDO? actor)=>Exact(actor)?Read(actor!,Beyond.Core.EmpoweredTabletStat.Penetration):0;
/// <summary>
/// Enemy hits only. A penetration value frozen on the hit takes precedence; otherwise the
/// attacker's live stat is read. Physical and elemental resistances drop by value / 10000, so 1500
/// removes 0.15.
/// </summary>
internal static void ApplyPenetration(HitData? hit,HitData.DamageType type,ref float resistance){if(!Ready||hit==null||!float.IsFinite(resistance)||hit.m_hitType!=HitData.HitType.EnemyHit)return;int value;if(!RiftCombatModifiers.TryFrozenTabletPenetration(hit,out value)){if(!Body(hit.GetAttacker(),out var z))return;value=Read(z!,Beyond.Core.EmpoweredTabletStat.Penetration);}
 bool physical=type is HitData.DamageType.Blunt or HitData.DamageType.Slash or HitData.DamageType.Pierce;
 bool elemental=type is HitData.DamageType.Fire or HitData.DamageType.Frost or HitData.DamageType.Lightning or HitData.DamageType.Poison or HitData.DamageType.Spirit;
 if(physical||elemental)resistance-=value/10000f;}
/// <summary>
/// Skips edge-of-world hits, self hits and hits already reduced for this victim. The hit is cloned
/// so the caller's original is not altered, and Rift and shrine data are copied onto the clone. The
/// factor is floored at 0.1, so a reduction of 9500 leaves 10 percent.
/// </summary>
static void Incoming(Character __instance,ref HitData __1){if(__1==null||!Body(__instance,out var z)||!__instance.GetComponent<ZNetView>().IsOwner()||__1.m_hitType==HitData.HitType.EdgeOfWorld||__1.m_hitType==HitData.HitType.Self||Hits.TryGetValue(__1,out var packet)&&packet.Victim==__instance.GetInstanceID())return;int reduction=Read(z!,Beyond.Core.EmpoweredTabletStat.IncomingDamage);if(reduction==0)return;var original=__1;RiftCombatModifiers.InheritPacket(original,__1=__1.Clone());RiftShrineBuffs.InheritPacket(original,__1);float factor=Math.Max(0.1f,1-reduction/10000f);var d=__1.m_damage;d.m_blunt*=factor;d.m_slash*=factor;d.m_pierce*=factor;d.m_fire*=factor;d.m_frost*=factor;d.m_lightning*=factor;d.m_poison*=factor;d.m_spirit*=factor;d.m_damage*=factor;__1.m_damage=d;Hits.Add(__1,new(){Victim=__instance.GetInstanceID()});RiftShrineBuffs.SharePacket(__instance,__1);}
/// <summary>
/// Only the "start" age is scaled; an attack rate of 2000 makes it ×1.2.
/// </summary>
static readonly ConditionalWeakTable<HitData,Packet> Hits=new();static void ConclaveAge(ZDO z,string key,ref float __result){if(key=="start"&&Exact(z))__result*=1+Read(z,Beyond.Core.EmpoweredTabletStat.AttackRate)/10000f;}
/// <summary>
/// Cooldown divides by the same factor, so 2000 turns 6 into 5.
/// </summary>
static void ConclaveRecovery(ZDO z,ref float cooldown){if(Exact(z))cooldown/=1+Read(z,Beyond.Core.EmpoweredTabletStat.AttackRate)/10000f;}}}
