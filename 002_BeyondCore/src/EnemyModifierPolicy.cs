/*
 * Turns a native level, a modifier count and a rarity flag into an enemy profile, and throws on
 * values outside the accepted ranges. When rarity is not allowed, the profile is stars-only.
 */
namespace Beyond.Core;
using System; public readonly struct EnemyModifierProfile(int nativeLevel,int modifiers,bool starsOnly){public int NativeLevel{get;}=nativeLevel;public int Modifiers{get;}=modifiers;public bool StarsOnly{get;}=starsOnly;}
public static class EnemyModifierPolicy
{public static EnemyModifierProfile ResolveQuestBalrog(int nativeLevel,int modifierCount,bool rarityAllowed)=>nativeLevel!=1?throw new ArgumentOutOfRangeException(nameof(nativeLevel)):modifierCount!=0?throw new ArgumentOutOfRangeException(nameof(modifierCount)):new EnemyModifierProfile(nativeLevel,modifierCount,!rarityAllowed);
 public static EnemyModifierProfile Resolve(int nativeLevel,int modifierCount,bool rarityAllowed,bool earlyRift=false){
 // Any violation here is reported against nativeLevel, even when only modifierCount is wrong.
 if(earlyRift)return nativeLevel!=1||modifierCount!=0?throw new ArgumentOutOfRangeException(nameof(nativeLevel)):new(1,0,!rarityAllowed);
 // Without rarity, each modifier becomes one level, capped at 51, and the modifiers drop to zero:
 // level 49 with 3 modifiers gives level 51, no modifiers, stars only.
 if(nativeLevel<2||nativeLevel>51)throw new ArgumentOutOfRangeException(nameof(nativeLevel)); if(modifierCount<0||modifierCount>5)throw new ArgumentOutOfRangeException(nameof(modifierCount)); if(!rarityAllowed)return new(Math.Min(51,nativeLevel+modifierCount),0,true); return new(nativeLevel,modifierCount,false);}}
