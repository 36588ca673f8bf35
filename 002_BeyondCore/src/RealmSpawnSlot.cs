/*
 * Tracks one realm spawn slot through string phases. Begin moves an empty, reset or cooled-down
 * slot to intent and bumps generation. Attach records the native id and makes the slot alive,
 * DeathProcessed marks it dying, and Removed starts cooling until due. Quarantine can force any
 * phase to quarantined, and Valid checks that the fields agree with the phase.
 */
using System;
namespace Beyond.Core;
public sealed class RealmSpawnSlot{public int slot;public int generation;public string phase="empty";public string run="";public long user;public long authority;public uint id;public double due;public bool deathProcessed;public string diagnostic="";public bool helpersTriggered;public int reinforcementMask;public int skeletonWaveMask;public int parentGeneration;public int bankBounty;public int auricCallMask;
public bool Eligible(double clock)=>phase is "empty" or "reset" || phase=="cooling" && clock>=due;
public bool RequiresHiddenRespawn=>phase=="cooling";
/// <summary>
/// Keeps generation and run, so a used slot returns as reset and an unused one as empty; clearing
/// the other fields is what Valid demands of reset.
/// </summary>
public void RearmAfterSessionReset(){phase=generation==0?"empty":"reset";user=0;authority=0;id=0;due=0;deathProcessed=false;diagnostic="";helpersTriggered=false;reinforcementMask=0;skeletonWaveMask=0;parentGeneration=0;bankBounty=0;auricCallMask=0;}
/// <summary>
/// Eligibility is checked before the clock; each call issues a new run GUID and clears attachment
/// state, leaving intent with id 0 as Valid requires.
/// </summary>
public void Begin(double clock){if(!Eligible(clock)||generation==int.MaxValue)throw new InvalidOperationException("Realm slot is not eligible.");if(double.IsNaN(clock)||double.IsInfinity(clock)||clock<0)throw new ArgumentOutOfRangeException(nameof(clock));generation++;phase="intent";run=Guid.NewGuid().ToString("N");user=0;authority=0;id=0;deathProcessed=false;diagnostic="";helpersTriggered=false;reinforcementMask=0;skeletonWaveMask=0;bankBounty=0;auricCallMask=0;}
public void Attach(long owner,uint nativeId){if(phase!="intent"||nativeId==0)throw new InvalidOperationException("Invalid realm spawn attachment.");user=owner;id=nativeId;phase="alive";}
/// <summary>
/// Ignored outside alive or dying; repeated calls leave the slot dying.
/// </summary>
public void DeathProcessed(){if(phase is not "alive" and not "dying")return;phase="dying";deathProcessed=true;}
/// <summary>
/// A removal without recorded death quarantines instead of throwing. With clock 100 and delay 30,
/// due becomes 130; preserveDue keeps an already positive due.
/// </summary>
public void Removed(double clock,int delay,bool preserveDue=false){if(phase!="dying"||!deathProcessed){Quarantine("Native record disappeared without completed death evidence.");return;}if(delay<1||double.IsNaN(clock)||double.IsInfinity(clock)||clock<0)throw new ArgumentOutOfRangeException(nameof(clock));phase="cooling";if(!preserveDue||due<=0)due=clock+delay;}
public void Quarantine(string reason){phase="quarantined";diagnostic=reason;}
public bool Valid(int maximumSlots=8,bool allowSkeletonWaves=false){
if(slot<0||slot>=maximumSlots||generation<0||parentGeneration<0||bankBounty is <0 or >10000||auricCallMask is <0 or >3||reinforcementMask is <0 or >3||skeletonWaveMask<0||skeletonWaveMask>(allowSkeletonWaves?511:0)||diagnostic is null||diagnostic.Length>500)return false;
// An unused slot has an empty run and is empty or quarantined; once begun, run must be a 32-digit
// hex GUID.
if(generation==0?run!=""||phase is not ("empty" or "quarantined"):!Guid.TryParseExact(run,"N",out _))return false;
if(phase is not ("empty" or "reset" or "intent" or "alive" or "dying" or "cooling" or "quarantined")||double.IsNaN(due)||double.IsInfinity(due)||due<0)return false;
if(phase is "alive" or "dying" or "cooling" && id==0)return false;
if(phase=="empty"&&(generation!=0||id!=0||user!=0||deathProcessed))return false;
if(phase=="intent"&&id!=0)return false;
if(phase=="cooling"&&!deathProcessed)return false;
return phase!="reset"||generation>0&&id==0&&user==0&&authority==0&&due==0&&!deathProcessed&&!helpersTriggered&&reinforcementMask==0&&skeletonWaveMask==0&&parentGeneration==0&&auricCallMask==0;}
}
