/*
 * Keeps the local player in a downed state and manages the physics around them. Enter cancels the
 * player's attack, actions, crouch and controls, drops health to at most 1 and starts a sit emote.
 * Tick runs repeatedly: it re-zeroes controls and releases the hold if ownership, life or the
 * world session changes. Every quarter second it also turns off collisions between downed players
 * and nearby characters, remembering each pair in Ignored so that Release can turn them back on.
 * Revive and Die both call Release first, then heal with a short protection window or force death.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Beyond.Plugin.Runtime;
namespace Beyond.Plugin.Integration
{
    internal static class RevivalPlayer
    {
        /// <summary>
        /// Handles to non-public game members are resolved once and called through Invoke, because
        /// the player's own API does not expose them.
        /// </summary>
        private static readonly MethodInfo CheckDeath=AccessTools.Method(typeof(Character),"CheckDeath",System.Type.EmptyTypes);
        private static readonly MethodInfo StopEmote=AccessTools.Method(typeof(Player),"StopEmote",System.Type.EmptyTypes);
        private static readonly MethodInfo ClearActions=AccessTools.Method(typeof(Player),"ClearActionQueue",System.Type.EmptyTypes);
        private static readonly MethodInfo Crouch=AccessTools.Method(typeof(Player),"SetCrouch",new[]{typeof(bool)});
        private static readonly FieldInfo CurrentAttack=AccessTools.Field(typeof(Humanoid),"m_currentAttack");
        /// <summary>
        /// _world and _worldId record the session at Enter, so Tick can detect a reconnect or a
        /// world switch that keeps the same player object.
        /// </summary>
        private static Player _player; private static ZNet _world; private static long _worldId; private static bool _pose; private static Player _dying;
        private static double _nextCollisions; private static readonly List<CollisionPair> Ignored=new();
        /// <summary>
        /// ProtectionUntil is an unscaled-time deadline, and zero means no protection.
        /// </summary>
        internal static bool Holding=>_player!=null; internal static bool GuardingDeath=>_dying!=null; internal static double ProtectionUntil {get;set;}
        /// <summary>
        /// BlocksActions covers both the player held here and any player RevivalService reports as
        /// downed.
        /// </summary>
        internal static bool Holds(Player player)=>player!=null && _player==player; internal static bool BlocksActions(Player player)=>player!=null && (Holds(player)||RevivalService.IsDowned(player));
        internal static bool Dying(Player player)=>player!=null && player==_dying;
        /// <summary>
        /// Every entry point checks Owner, so only the client that owns the local player's ZNetView
        /// changes it.
        /// </summary>
        private static bool Owner(Player player)=>player!=null && player==Player.m_localPlayer && player.GetComponent<ZNetView>() is {} view && view.IsValid() && view.IsOwner();
        internal static void Enter(Player player)
        {
            if(!Owner(player)||player.IsDead()||ZNet.instance==null||ZNet.instance.GetWorld() is null) return;
            // Entering again for the same player does nothing, while a different player first gets
            // the previous hold released, including restored collisions.
            if(_player==player) return; Release();
            _player=player; _world=ZNet.instance; _worldId=_world==null?0:_world.GetWorldUID(); ProtectionUntil=0;
            player.AttachStop(); player.StopDoodadControl(); (CurrentAttack.GetValue(player) as Attack)?.Stop(); CurrentAttack.SetValue(player,null); ClearActions.Invoke(player,null); Crouch.Invoke(player,new object[]{false});
            // Health becomes min(1, max): a max of 0.5 gives 0.5, otherwise 1.
            player.SetControls(Vector3.zero,false,false,false,false,false,false,false,false,false,false,false); player.StopMovementXZ(); player.SetHealth(Mathf.Min(1f,player.GetMaxHealth()));
            // _pose records whether the emote started, and Tick keeps retrying while it is false.
            _pose=player.StartEmote("sit",false); _nextCollisions=0;
        }
        internal static void Revive(Player player,bool checkpoint)
        {
            // Release runs in both branches, and only a living owned player is healed.
            if(!Owner(player)||player.IsDead()){Release();return;} Release();
            float maxHealth=player.GetMaxHealth();
            // Heals to 30% of max, clamped to at least min(1, max): max 200 gives 60, and max 2
            // gives 0.6, raised to 1. A non-finite or non-positive max leaves health as it is.
            if(float.IsFinite(maxHealth)&&maxHealth>0f) player.SetHealth(Mathf.Clamp(maxHealth*0.30f,Mathf.Min(1f,maxHealth),maxHealth));
            // This is set after Release because Release resets ProtectionUntil to zero.
            ProtectionUntil=Time.unscaledTimeAsDouble+3d;
        }
        internal static void Die(Player player)
        {
            // _dying is set before the forced death, so Dying and GuardingDeath are true while
            // CheckDeath runs, and finally clears it even if Invoke throws.
            if(!Owner(player)||player.IsDead()){Release();return;} _dying=player;
            try{Release();player.SetHealth(0);CheckDeath.Invoke(player,null);}finally{_dying=null;}
        }
        internal static void Release()
        {
            // Fields are copied and cleared before the player is touched, so any call made during
            // cleanup sees nothing held.
            Player player=_player; bool pose=_pose; _player=null; _world=null; _worldId=0; _pose=false; ProtectionUntil=0; RestoreCollisions();
            if(player!=null&&Owner(player))
            {
                player.SetControls(Vector3.zero,false,false,false,false,false,false,false,false,false,false,false);
                // The emote is stopped only when this class started it and the synced emote is
                // still "sit", so an emote the player chose afterwards is left alone.
                if(pose&&player.GetComponent<ZNetView>().GetZDO().GetString(ZDOVars.s_emote,"")=="sit") StopEmote.Invoke(player,null);
            }
        }
        internal static void Tick()
        {
            if(_player!=null)
            {
                if(!Owner(_player)||_player.IsDead()||ZNet.instance!=_world||_world==null||_world.GetWorld()==null||_world.GetWorldUID()!=_worldId) Release();
                else { _player.SetControls(Vector3.zero,false,false,false,false,false,false,false,false,false,false,false); _player.StopMovementXZ(); if(!_pose) _pose=_player.StartEmote("sit",false); }
            }
            // The collision pass runs even when nothing is held, so pairs for targets managed
            // elsewhere are still refreshed or restored.
            if(Time.unscaledTimeAsDouble<_nextCollisions) return; _nextCollisions=Time.unscaledTimeAsDouble+0.25d; UpdateCollisions();
        }
        private static bool DownedCollider(Collider collider)=>collider!=null && collider.GetComponent<Player>() is {} player && (player==_player || RevivalService.IsManagedTarget(player));
        private static void UpdateCollisions()
        {
            // The loop walks backwards so RemoveAt skips nothing. A pair is kept while both
            // colliders exist, one side is still downed and they are within 20 m (400 = 20²).
            // Otherwise collision is turned back on and the pair is dropped.
            for(int i=Ignored.Count-1;i>=0;i--){CollisionPair pair=Ignored[i];if(pair.A!=null&&pair.B!=null&&(DownedCollider(pair.A)||DownedCollider(pair.B))&&(pair.A.transform.position-pair.B.transform.position).sqrMagnitude<=400f)continue;if(pair.A!=null&&pair.B!=null)Physics.IgnoreCollision(pair.A,pair.B,false);Ignored.RemoveAt(i);}
            List<Character> characters=Character.GetAllCharacters();
            // For each downed player's enabled capsule, collision is turned off against every
            // other enabled capsule within 20 m. Pairs already ignored are skipped and not
            // recorded, so they are never turned back on here. Adding stops once 4096 pairs are
            // held.
            foreach(Character character in characters) if(character is Player player&&(player==_player||RevivalService.IsManagedTarget(player))&&character.GetComponent<CapsuleCollider>() is Collider first&&first!=null&&first.enabled)
                foreach(Character other in characters) if(other!=null&&other!=character&&((character.transform.position-other.transform.position).sqrMagnitude<=400f)&&other.GetComponent<CapsuleCollider>() is Collider second&&second!=null&&second.enabled&&!Physics.GetIgnoreCollision(first,second)){if(Ignored.Count>=4096)return;Physics.IgnoreCollision(first,second,true);Ignored.Add(new CollisionPair(){A=first,B=second});}
        }
        private static void RestoreCollisions(){foreach(CollisionPair pair in Ignored)if(pair.A!=null&&pair.B!=null)Physics.IgnoreCollision(pair.A,pair.B,false);Ignored.Clear();}
        private sealed class CollisionPair {internal Collider A,B;}
    }
}
