/*
 * Decides which player earns credit when a summon (a PoV ballista shot or a minion) damages or
 * kills a Beyond run creature. Validate binds the external kill-credit, minion-tag and ballista
 * helpers to delegates, and Ready gates every lookup on that binding. FinalHit and DamageOwner
 * return a direct player attacker as is; otherwise they go through Resolve, which checks the
 * victim, the summon's recorded builder and both positions against the run. The RPC_Damage patch
 * keeps the current hit in a thread-static slot, so DamageOwner, which receives no HitData, can
 * still use it.
 */
using System;
using System.Reflection;
using Beyond.Core;
using HarmonyLib;
using UnityEngine;

namespace Beyond.Plugin.Integration
{
    internal static class PovSummonCredit
    {
        private static Func<Character,Player> _characterOwner;private static Func<Character,bool> _isMinion;private static Func<HitData,Player> _ballistaOwner;private static Func<HitData,ZDOID> _shotFrom;
        private static Type _ballistaPiece;private static PropertyInfo _builder;
        private static bool _attempted;
        [ThreadStatic] private static DamageContext _damage;
        /// <summary>
        /// _characterOwner is assigned last and acts as the done flag, so a failure partway through
        /// leaves the class not ready. Builder must be a public instance long with a getter, on a
        /// MonoBehaviour component.
        /// </summary>
        internal static void Validate()
        {if(_characterOwner!=null) return;var assembly=Pov6Compatibility.Require("Summon ownership credit",new[]{"ballistas"});
            var credit=assembly.GetType("PassiveTree.KillCredit",true);var tags=assembly.GetType("PassiveTree.CreatureTags",true);var ballista=assembly.GetType("PassiveTree.Ballista",true);var piece=assembly.GetType("PassiveTree.BallistaPiece",true);
            if(!typeof(MonoBehaviour).IsAssignableFrom(piece)){throw new InvalidOperationException("Unsupported native PoV ballista component.");}var builder=piece.GetProperty("Builder",BindingFlags.Public|BindingFlags.Instance|BindingFlags.DeclaredOnly);if(builder==null||builder.PropertyType!=typeof(long)||builder.GetIndexParameters().Length!=0||builder.GetGetMethod()==null||builder.GetGetMethod().IsStatic){throw new MissingMemberException("Unsupported native PoV ballista builder.");}
            var owner=(Func<Character,Player>)Pov6Compatibility.StaticMethod(credit,"Of",typeof(Player),new[]{typeof(Character)}).CreateDelegate(typeof(Func<Character,Player>));var minion=(Func<Character,bool>)Pov6Compatibility.StaticMethod(tags,"Minion",typeof(bool),new[]{typeof(Character)}).CreateDelegate(typeof(Func<Character,bool>));var shotOwner=(Func<HitData,Player>)Pov6Compatibility.StaticMethod(ballista,"BuilderOf",typeof(Player),new[]{typeof(HitData)}).CreateDelegate(typeof(Func<HitData,Player>));var shot=(Func<HitData,ZDOID>)Pov6Compatibility.StaticMethod(ballista,"ShotFrom",typeof(ZDOID),new[]{typeof(HitData)}).CreateDelegate(typeof(Func<HitData,ZDOID>));
            _builder=builder;_ballistaPiece=piece;_isMinion=minion;_ballistaOwner=shotOwner;_shotFrom=shot;_characterOwner=owner;}
        /// <summary>
        /// Validation is attempted at most once. After it fails, or after Resolve clears
        /// _characterOwner, every later call returns false.
        /// </summary>
        private static bool Ready()
        {if(_characterOwner!=null)return true;if(_attempted)return false;_attempted=true;try{Validate();return true;}catch(Exception e){BeyondPlugin.Instance?.LoggerForWorld("PoV summon kill credit is unavailable; native combat remains unchanged: "+e.Message);return false;}}
        internal static Player FinalHit(Character victim,HitData hit){var direct=hit?.GetAttacker() as Player;return direct!=null?direct:Resolve(victim,hit,hit?.GetAttacker());}
        /// <summary>
        /// The recorded hit is used only while RPC_Damage for this same victim is in progress on
        /// this thread; otherwise Resolve gets a null hit and can credit only minions.
        /// </summary>
        internal static Player DamageOwner(Character victim,Character attacker){var direct=attacker as Player;if(direct!=null)return direct;var hit=ReferenceEquals(_damage?.Victim,victim)?_damage.Hit:null;return Resolve(victim,hit,attacker);}
        /// <summary>
        /// The victim must be network-owned here and belong to a Beyond run, through either
        /// RiftCreatures or PovAdapter, with a run id that parses as a 32-digit Guid.
        /// </summary>
        private static Player Resolve(Character victim,HitData hit,Character attacker)
        {if(victim==null)return null;var view=victim.GetComponent<ZNetView>();if(view==null||!view.IsValid()||!view.IsOwner())return null;var zdo=view.GetZDO();bool owned=Beyond.Plugin.World.RiftCreatures.Owned(zdo);
            string run=zdo.GetString("mellarel.beyond.run","");Guid parsed;if(!owned&&!PovAdapter.IsManagedCreature(zdo)||!Guid.TryParseExact(run,"N",out parsed)||!Ready())return null;
            try
            {Player owner=null;Component actor=null;long builder=0;
                // Turret hits are traced back to the firing ballista through its ZDO id, which
                // must still resolve to a live PT_Ballista instance.
                if(hit!=null&&hit.m_hitType==HitData.HitType.Turret)
                {var from=_shotFrom(hit);var shot=from.IsNone()?null:ZNetScene.instance?.FindInstance(from);var shotView=shot==null?null:shot.GetComponent<ZNetView>();if(shotView==null||!shotView.IsValid()||shotView.GetZDO().m_uid!=from||shotView.GetZDO().GetPrefab()!="PT_Ballista".GetStableHashCode())return null;
                    actor=shot.GetComponent(_ballistaPiece);if(actor==null)return null;builder=(long)_builder.GetValue(actor, null);owner=_ballistaOwner(hit);}
                else if(attacker!=null&&_isMinion(attacker)){var minion=attacker.GetComponent<ZNetView>();if(minion==null||!minion.IsValid())return null;builder=minion.GetZDO().GetLong("pt_minion_keeper",0L);owner=_characterOwner(attacker);actor=attacker;}
                // Credit requires the summon's recorded builder or keeper to be the same player
                // the helper returned.
                if(owner==null||actor==null||builder==0||builder!=owner.GetPlayerID())return null;
                // Both the victim and the summon must pass ValidCredit for the run.
                return BeyondSummonVisit.ValidCredit(run,owner,victim.transform.position,owned)&&BeyondSummonVisit.ValidCredit(run,owner,actor.transform.position,owned)?owner:null;
            }catch(Exception e){_characterOwner=null;_attempted=true;BeyondPlugin.Instance?.LoggerForWorld("PoV summon ownership credit stopped safely: "+e.Message);return null;}
        }
        private sealed class DamageContext {internal Character Victim;internal HitData Hit;}
        [HarmonyPatch(typeof(Character),"RPC_Damage")] private static class DamageHit
        {
            /// <summary>
            /// Runs first and saves whatever context was active into __state, so a nested
            /// RPC_Damage cannot lose the outer hit; a new context is set only for owned Rift
            /// creatures.
            /// </summary>
            [HarmonyPriority(Priority.First)] private static void Prefix(Character __instance,HitData hit,out DamageContext __state) {__state=_damage;_damage=null;var view=__instance==null?null:__instance.GetComponent<ZNetView>();
                if(hit!=null&&view!=null&&view.IsValid()&&view.IsOwner()&&Beyond.Plugin.World.RiftCreatures.Owned(view.GetZDO())) {_damage=new DamageContext{Victim=__instance,Hit=hit};}
            }
            /// <summary>
            /// Restores the saved context whether or not the original threw, and passes any
            /// exception on unchanged.
            /// </summary>
            private static Exception Finalizer(DamageContext __state,Exception __exception){_damage=__state;return __exception;}
        }
    }
}
