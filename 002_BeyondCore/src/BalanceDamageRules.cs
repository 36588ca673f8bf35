/*
 * Decides whether balanced damage applies to a hit, then halves rift damage and soft-caps anything
 * above 500 so it approaches 1500.
 */
namespace Beyond.Core;
using System;
/// <summary>Exact runtime predicates and damage formula.</summary>
public static class BalanceDamageRules{
 public const float RiftMultiplier=.5f,Knee=500,Ceiling=1500;
 /// <summary>
 /// run must parse as a 32-hex-digit GUID with no hyphens.
 /// </summary>
 public static bool Applies(bool owningPlayer,bool managed,bool tamed,bool rift,int floor,string run,bool selfHit)=>owningPlayer&&managed&&!tamed&&!selfHit&&Guid.TryParseExact(run,"N",out _)&&(rift||(floor>=1&&floor<=20));
 /// <summary>
 /// Past the knee, damage grows hyperbolically: a scaled value of 1500 has 1000 over the knee and
 /// returns 500+1000·1000/2000 = 1000. Non-finite or non-positive input is returned unchanged.
 /// </summary>
 public static float Damage(float incoming,bool rift){if(!float.IsFinite(incoming)||incoming<=0)return incoming;double scaled=incoming*(rift?RiftMultiplier:1);if(scaled<=Knee)return(float)scaled;double over=scaled-Knee,span=Ceiling-Knee;return(float)(Knee+span*over/(span+over));}
}
