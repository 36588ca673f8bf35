/*
 * Stamps Beyond summons made through the PoV passive tree (ballistas and forge blades) with a
 * versioned record of the local player's current summon visit, and dismisses tracked blades once
 * that visit changes. The Supported check runs once and gates everything else. It also resolves
 * the reflected methods that the Harmony patches target, so the patches and Tick do nothing when
 * it fails. Ballistas are stamped from the placement postfix. Blades enter the static Blades map
 * either from the animate postfix or from Tick's scan of slots not yet admitted. Tick then
 * compares each tracked blade with the player's live visit and dismisses it when they no longer
 * match; scene teardown empties the map.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Beyond.Core;
using HarmonyLib;
using UnityEngine;
namespace Beyond.Plugin.Integration
{
    /// <summary>
    /// Every stamp key shares this prefix, so Stamp, HasEvidence and Valid all read and write one
    /// consistent set of ZDO keys.
    /// </summary>
    internal static class PovSummonCleanup{private const string Prefix="mellarel.beyond.summon.";
        private const string Version=Prefix+"version",
            Run=Prefix+"run",
            Slot=Prefix+"slot",
            Floor=Prefix+"floor",
            Rift=Prefix+"rift",
            Kind=Prefix+"kind",
            CharacterKey=Prefix+"character";
        /// <summary>
        /// Blades is keyed by forge slot index and holds at most one tracked blade per slot;
        /// _nextError throttles Report, and the three MethodInfo fields are filled by Supported.
        /// </summary>
        private static float _nextError;private static bool _checked,_supported;private static readonly Dictionary<int,TrackedBlade> Blades=new Dictionary<int,TrackedBlade>();private static MethodInfo _animateDelay,_placed,_animate;
        /// <summary>
        /// The result is cached after the first call, and _checked is set before the checks run, so
        /// a failed probe is never retried; any Require call that throws lands in the catch and
        /// leaves _supported false.
        /// </summary>
        internal static bool Supported{get{if(_checked) return _supported;
                    _checked=true;
                    try{
                        Pov6Compatibility.Require("PoV summon cleanup",new[]{"ascendancies"});
                        // Slots must be a public static readonly array declared on ForgeHost
                        // itself, while the Slot fields checked below must be public, non-static
                        // and writable.
                        RequireField(typeof(PassiveTree.ForgeHost),"Slots",typeof(PassiveTree.ForgeHost.Slot[]),true,true);
                        RequireField(typeof(PassiveTree.ForgeHost.Slot),"Item",typeof(ItemDrop.ItemData),false,false);
                        RequireField(typeof(PassiveTree.ForgeHost.Slot),"Blade",typeof(Character),false,false);
                        RequireField(typeof(PassiveTree.ForgeHost.Slot),"Id",typeof(ZDOID),false,false);
                        RequireField(typeof(PassiveTree.ForgeHost.Slot),"Index",typeof(int),false,false);
                        RequireField(typeof(PassiveTree.ForgeHost.Slot),"ReadyAt",typeof(float),false,false);
                        RequireProperty(typeof(PassiveTree.ForgeHost.Slot),"Alive",typeof(bool));
                        RequireProperty(typeof(PassiveTree.ForgeHost.Blade),"Keeper",typeof(long));
                        RequireProperty(typeof(PassiveTree.ForgeHost.Blade),"SlotIndex",typeof(int));
                        RequireProperty(typeof(PassiveTree.BallistaPiece),"Builder",typeof(long));
                        // The three resolved methods are kept for the patch TargetMethod hooks and
                        // for Tick's delay lookup; Dismiss and Mirror are only checked to exist
                        // with these exact signatures.
                        _placed=Pov6Compatibility.StaticMethod(typeof(PassiveTree.Ballista),"RaisePlaced",typeof(void),new[]{typeof(PassiveTree.BallistaPiece),typeof(Player)});
                        _animate=Pov6Compatibility.StaticMethod(typeof(PassiveTree.ForgeHost),"Animate",typeof(bool),new[]{typeof(Player),typeof(PassiveTree.ForgeHost.Slot)});
                        _animateDelay=Pov6Compatibility.StaticMethod(typeof(PassiveTree.ForgeHost),"T",typeof(float),new[]{typeof(string)});
                        Pov6Compatibility.StaticMethod(typeof(PassiveTree.ForgeHost),"Dismiss",typeof(void),new[]{typeof(PassiveTree.ForgeHost.Slot),typeof(PassiveTree.ForgeMasterFx.Cue?)});
                        Pov6Compatibility.StaticMethod(typeof(PassiveTree.ForgeHost),"Mirror",typeof(void),new[]{typeof(PassiveTree.ForgeHost.Slot)});
                        // A Slot that exposes a public instance field named LastH or LastK is
                        // rejected as an unsupported shape, even when every check above passed.
                        if(typeof(PassiveTree.ForgeHost.Slot).GetField("LastH",BindingFlags.Instance|BindingFlags.Public)!=null||typeof(PassiveTree.ForgeHost.Slot).GetField("LastK",BindingFlags.Instance|BindingFlags.Public)!=null) throw new InvalidOperationException("Unsupported Living Steel dismissal durability contract.");
                        _supported=true;
                    }catch(Exception e){BeyondPlugin.Instance?.LoggerForWorld("PoV summon support is unavailable; existing Beyond gameplay remains enabled: "+e.Message);
                    }
                    return _supported;
                }}
        /// <summary>
        /// Matches only members declared on the owner type itself and requires the exact field
        /// type, staticness and readonly flag; any mismatch throws for Supported to catch.
        /// </summary>
        private static void RequireField(Type owner,string name,Type expected,bool isStatic,bool readOnly)
        {
            var field=owner.GetField(name,BindingFlags.Public|BindingFlags.DeclaredOnly|(isStatic?BindingFlags.Static:BindingFlags.Instance));
            if(field==null||field.FieldType!=expected||field.IsStatic!=isStatic||field.IsInitOnly!=readOnly) throw new MissingFieldException("Unsupported PoV summon field: "+owner.FullName+"."+name);
        }
        /// <summary>
        /// Requires a public, non-indexed instance property of exactly the expected type with a
        /// parameterless instance getter; no setter is checked.
        /// </summary>
        private static void RequireProperty(Type owner,string name,Type expected)
        {
            var p=owner.GetProperty(name,BindingFlags.Public|BindingFlags.Instance|BindingFlags.DeclaredOnly);
            var m=p?.GetGetMethod();
            if(p==null||p.PropertyType!=expected||p.GetIndexParameters().Length!=0||m==null||m.IsStatic||m.GetParameters().Length!=0) throw new MissingMemberException("Unsupported PoV summon property: "+owner.FullName+"."+name);
        }
        /// <summary>
        /// Reads the stamp with the same defaults HasEvidence treats as unstamped (empty run, -1
        /// slot and floor, false rift) and leaves the decision to SummonCleanupRules; an actor that
        /// fails Valid is passed in as invalid rather than rejected here.
        /// </summary>
        internal static bool Numbered(ZDO zdo,int slot,int floor){return SummonCleanupRules.Numbered(Valid(zdo),zdo.GetBool(Rift,false),zdo.GetInt(PovSummonCleanup.Slot,-1),zdo.GetInt(Floor,-1),slot,floor);}
        internal static bool InRift(ZDO zdo,string run,int slot){return SummonCleanupRules.Rift(Valid(zdo),zdo.GetBool(Rift,false),zdo.GetString(Run,""),zdo.GetInt(PovSummonCleanup.Slot,-1),run,slot);}
        /// <summary>
        /// Any actor with a valid stamp counts, with no comparison of run, slot or floor.
        /// </summary>
        internal static bool InHub(ZDO zdo){return Valid(zdo);}
        /// <summary>
        /// Rejects cheaply before reading the rest of the stamp: unsupported, null or invalid ZDO,
        /// or a version other than 1. Ownership is read from the creator key for ballistas and from
        /// pt_minion_keeper for blades, so the rules can compare it with the stamped character.
        /// </summary>
        private static bool Valid(ZDO zdo)
        {
            if(!Supported||zdo==null||!zdo.IsValid()||zdo.GetInt(Version,0)!=1) return false;
            var kind=zdo.GetString(Kind,"");
            if(!ExactActor(zdo,kind)) return false;
            long owner=kind=="ballista"?zdo.GetLong(ZDOVars.s_creator,0L):zdo.GetLong("pt_minion_keeper",0L);
            return SummonCleanupRules.Valid(zdo.GetInt(Version,0),zdo.GetString(Run,""),zdo.GetInt(Slot,-1),zdo.GetInt(Floor,-1),zdo.GetBool(Rift,false),kind,zdo.GetLong(CharacterKey,0L),owner);
        }
        /// <summary>
        /// Confirms the ZDO really is the kind it claims to be. The prefab hash must equal the
        /// stable hash of the expected name, the scene's registered prefab must carry that name and
        /// the kind's components, and a blade's pt_fg_slot must index into ForgeHost.Slots. An
        /// unknown kind maps to an empty name and fails at once.
        /// </summary>
        private static bool ExactActor(ZDO zdo,string kind)
        {
            var name=kind=="ballista"?"PT_Ballista":kind=="blade"?"PT_ForgeBlade":"";
            if(name.Length==0||zdo.GetPrefab()!=name.GetStableHashCode()) return false;
            var o=ZNetScene.instance?.GetPrefab(zdo.GetPrefab());
            if(o==null||o.name!=name||(kind=="ballista"?o.GetComponent<PassiveTree.BallistaPiece>()==null||o.GetComponent<Piece>()==null:o.GetComponent<PassiveTree.ForgeHost.Blade>()==null||o.GetComponent<Character>()==null)) return false;
            if(kind=="blade"&&(zdo.GetInt("pt_fg_slot",-1)<0||zdo.GetInt("pt_fg_slot",-1)>=PassiveTree.ForgeHost.Slots.Length)) return false;
            return true;
        }
        /// <summary>
        /// Writes a stamp only on an unstamped actor that the local player owns on the network,
        /// inside the player's current visit; requirePlacementReach adds a 12 m limit (144 is that
        /// distance squared). Version is written last, and the whole stamp is then rechecked with
        /// Valid before tracking starts.
        /// </summary>
        private static bool Stamp(Player player,ZNetView view,string kind,out TrackedBlade tracked,bool requirePlacementReach=true)
        {
            tracked=null;string run;int slot,floor;bool rift;
            if(player==null||player!=Player.m_localPlayer||view==null||!view.IsValid()||!view.IsOwner()||ZNet.instance==null||ZNetScene.instance==null
                ||!BeyondSummonVisit.TryLocal(player,out run,out slot,out floor,out rift)) return false;
            // Because && binds tighter than ||, the ContainsLocal check applies even when
            // placement reach is not required.
            if(requirePlacementReach&&(view.transform.position-player.transform.position).sqrMagnitude>144f
                ||!BeyondSummonVisit.ContainsLocal(player,view.transform.position)) return false;
            var zdo=view.GetZDO();
            if(zdo==null||!zdo.IsValid()||!ExactActor(zdo,kind)) return false;
            long character=player.GetPlayerID();
            long owner=kind=="ballista"?zdo.GetLong(ZDOVars.s_creator,0L):zdo.GetLong("pt_minion_keeper",0L);
            // Any actor already carrying a stamp key is refused, so an existing stamp is never
            // overwritten.
            if(!SummonCleanupRules.Valid(1,run,slot,floor,rift,kind,character,owner)||HasEvidence(zdo)) return false;
            zdo.Set(Run,run);zdo.Set(PovSummonCleanup.Slot,slot);zdo.Set(Floor,floor);zdo.Set(Rift,rift);zdo.Set(Kind,kind);zdo.Set(CharacterKey,character);zdo.Set(Version,1);
            if(!Valid(zdo)) return false;
            tracked=Track(player,zdo,run,slot,floor,rift);return true;
        }
        /// <summary>
        /// Any stamp key that differs from its default counts, so a partial stamp is also treated
        /// as evidence.
        /// </summary>
        private static bool HasEvidence(ZDO zdo)
        {return zdo.GetInt(Version,0)!=0||zdo.GetString(Run,"").Length!=0||zdo.GetString(Kind,"").Length!=0||zdo.GetLong(CharacterKey,0L)!=0
                ||zdo.GetInt(Slot,-1)!=-1||zdo.GetInt(Floor,-1)!=-1||zdo.GetBool(Rift,false);}
        /// <summary>
        /// Snapshots the network, scene and world id along with the stamp, so Tick can drop the
        /// entry when the session behind it changes.
        /// </summary>
        private static TrackedBlade Track(Player player,ZDO zdo,string run,int slot,int floor,bool rift)
        {
            return new TrackedBlade{Owner=player,Network=ZNet.instance,Scene=ZNetScene.instance,World=ZNet.instance.GetWorldUID(),
                Character=player.GetPlayerID(),Run=run,Slot=slot,Floor=floor,Rift=rift,Id=zdo.m_uid};
        }
        /// <summary>
        /// Tracks a blade only when its slot is alive, sits at its own index in ForgeHost.Slots,
        /// and holds an item found by reference in the local player's inventory. The blade's
        /// keeper, slot index, owned view and ZDO id must also agree with the slot. An already
        /// stamped blade must match the current visit field by field; an unstamped one is stamped
        /// without the reach limit.
        /// </summary>
        private static void AdmitNativeBlade(Player player,PassiveTree.ForgeHost.Slot slot)
        {
            string run;int index,floor;bool rift;
            if(player==null||player!=Player.m_localPlayer||slot==null||!slot.Alive||slot.Item==null||slot.Index<0
                ||slot.Index>=PassiveTree.ForgeHost.Slots.Length||!ReferenceEquals(PassiveTree.ForgeHost.Slots[slot.Index],slot)
                ||!BeyondSummonVisit.TryLocal(player,out run,out index,out floor,out rift)) return;
            var inventory=player.GetInventory();
            if(inventory==null) return;
            bool owned=false;foreach(var item in inventory.GetAllItems()) if(ReferenceEquals(item,slot.Item)){owned=true;break;}
            if(!owned) return;
            var owner=slot.Blade.GetComponent<PassiveTree.ForgeHost.Blade>();var view=slot.Blade.GetComponent<ZNetView>();
            if(owner==null||owner.Keeper!=player.GetPlayerID()||owner.SlotIndex!=slot.Index||view==null||!view.IsValid()||!view.IsOwner()||view.GetZDO().m_uid!=slot.Id
                ||!BeyondSummonVisit.ContainsLocal(player,view.transform.position)) return;
            var zdo=view.GetZDO();
            if(!ExactActor(zdo,"blade")) return;
            TrackedBlade tracked;
            if(HasEvidence(zdo))
            {
                if(!Valid(zdo)||zdo.GetString(Kind,"")!="blade"||zdo.GetString(Run,"")!=run||zdo.GetInt(Slot,-1)!=index||zdo.GetInt(Floor,-1)!=floor
                    ||zdo.GetBool(Rift,false)!=rift||zdo.GetLong(CharacterKey,0L)!=player.GetPlayerID()) return;
                tracked=Track(player,zdo,run,index,floor,rift);
            }
            else if(!Stamp(player,view,"blade",out tracked,false)||tracked==null) return;
            // Keeping the item reference lets Tick notice when the slot is refilled with a
            // different item; any existing entry for this index is replaced.
            tracked.Item=slot.Item;Blades[slot.Index]=tracked;
        }
        /// <summary>
        /// Slots with no entry get an admission attempt on every tick, and any exception in the
        /// pass goes to the throttled Report.
        /// </summary>
        internal static void Tick(){if(!Supported) return;try{for(int i=0;i<PassiveTree.ForgeHost.Slots.Length;i++){TrackedBlade t;if(!Blades.TryGetValue(i,out t)){AdmitNativeBlade(Player.m_localPlayer,PassiveTree.ForgeHost.Slots[i]);continue;}
            // A change of local player, network, scene, world id or player id drops the entry
            // without dismissing the blade.
            if(t.Owner==null||t.Owner!=Player.m_localPlayer||t.Network!=ZNet.instance||t.Scene!=ZNetScene.instance||ZNet.instance==null||t.World!=ZNet.instance.GetWorldUID()||t.Character!=t.Owner.GetPlayerID()){Blades.Remove(i);continue;}
            var slot=PassiveTree.ForgeHost.Slots[i];string run;int index,floor;bool rift;
            if(slot.Id!=t.Id||!ReferenceEquals(slot.Item,t.Item)||!slot.Alive){Blades.Remove(i);continue;}
            // While the player's live visit still matches the stamped run, slot, floor and rift,
            // the blade stays.
            if(BeyondSummonVisit.TryLocal(t.Owner,out run,out index,out floor,out rift)&&run==t.Run&&index==t.Slot&&floor==t.Floor&&rift==t.Rift) continue;
            // If the ZDO no longer passes these checks, the entry is kept and retried on the next
            // tick instead of being dismissed.
            var view=slot.Blade.GetComponent<ZNetView>();if(view==null||!view.IsValid()||view.GetZDO().m_uid!=t.Id||!Valid(view.GetZDO())||view.GetZDO().GetLong(CharacterKey,0L)!=t.Character) continue;
            // ReadyAt is only ever pushed later. With ReadyAt 10, time 20 and a delay of 3 it
            // becomes 23, while a negative, NaN or infinite delay leaves it unchanged.
            PassiveTree.ForgeHost.Dismiss(slot,null);var delay=(float)_animateDelay.Invoke(null,new object[]{"forge.animate-delay"});if(float.IsFinite(delay)&&delay>=0f)slot.ReadyAt=Mathf.Max(slot.ReadyAt,Time.time+delay);Blades.Remove(i);}}catch(Exception e){Report(e);}}
        /// <summary>
        /// Resetting _nextError lets the first error after a clear be logged at once.
        /// </summary>
        internal static void Clear(){Blades.Clear();_nextError=0;}
        /// <summary>
        /// Logs at most once per 30 seconds of unscaled time and drops errors inside that window;
        /// an error logged at 5 s blocks further logging until 35 s.
        /// </summary>
        private static void Report(Exception error){if(Time.unscaledTime<_nextError)return;_nextError=Time.unscaledTime+30;BeyondPlugin.Instance?.LoggerForWorld("PoV summon cleanup retained unresolved actor evidence: "+error.Message);}
        /// <summary>
        /// Owner through Character identify the session a blade was admitted in; Item and Id
        /// identify the slot contents at that moment.
        /// </summary>
        private sealed class TrackedBlade{internal Player Owner;internal ZNet Network;internal ZNetScene Scene;internal long World,Character;internal string Run="";internal int Slot,Floor;internal bool Rift;internal ItemDrop.ItemData Item;internal ZDOID Id;}
        /// <summary>
        /// Prepare returning Supported skips the patch entirely when the shape check failed, which
        /// also ensures _placed is set before TargetMethod runs. The postfix stamps only when the
        /// placed piece's builder and its Piece creator both equal the placing player. Any other
        /// outcome inside a visit is reported, and the ballista itself is not touched.
        /// </summary>
        [HarmonyPatch] private static class PlacedBallista{private static bool Prepare(){return Supported;}private static MethodBase TargetMethod(){return _placed;}private static void Postfix(PassiveTree.BallistaPiece __0,Player __1){try{
                        string run;int slot,floor;bool rift;if(__1==null||!BeyondSummonVisit.TryLocal(__1,out run,out slot,out floor,out rift)) return;
                        if(__0!=null&&__0.Builder==__1.GetPlayerID()&&__0.GetComponent<Piece>()?.GetCreator()==__1.GetPlayerID()){
                                TrackedBlade ignored;if(Stamp(__1,__0.GetComponent<ZNetView>(),"ballista",out ignored,true))return;}
                        Report(new InvalidOperationException("A newly placed Beyond ballista lacks exact summon evidence; native actor retained for review."));
                }catch(Exception e){Report(e);}}}
        [HarmonyPatch] private static class AnimatedBlade{private static bool Prepare(){return Supported;}private static MethodBase TargetMethod(){return _animate;}
            /// <summary>
            /// When the local player's visit blocks creation, the original Animate is skipped and
            /// reports false; if the check throws, the original runs.
            /// </summary>
            private static bool Prefix(Player __0,ref bool __result)
            {try{if(__0!=null&&__0==Player.m_localPlayer&&BeyondSummonVisit.BlockCreation(__0)){__result=false;return false;}return true;}catch(Exception e){Report(e);return true;}}
            /// <summary>
            /// A blocked or failed Animate returns false, so admission only follows a successful
            /// one.
            /// </summary>
            private static void Postfix(Player __0,PassiveTree.ForgeHost.Slot __1,bool __result){if(!__result)return;try{AdmitNativeBlade(__0,__1);}catch(Exception e){Report(e);}}}
        /// <summary>
        /// Emptying Blades on scene teardown keeps tracked player, scene and slot references from
        /// outliving the scene.
        /// </summary>
        [HarmonyPatch(typeof(ZNetScene),"OnDestroy")] private static class SceneEnd{private static void Prefix(){Clear();}}
    }
}
