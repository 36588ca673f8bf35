/*
 * Validates the maximum health given to a freshly spawned entity and the gates around it.
 * ScaledMaximum turns a raw maximum and a factor into a range-checked float. The boolean
 * predicates are independent, and callers combine them: CanArm, CanInitializeMaximum,
 * MaximumSettled and LivingHealth. CanFinish requires an age within MaximumAge.
 */
using System;
namespace Beyond.Core
{
 public static class FreshSpawnHealthRules
 {
  public const double MaximumAge=5d;
  public static float ScaledMaximum(float rawMaximum,float factor,BeyondDifficultyPreset difficulty=BeyondDifficultyPreset.Normal,bool extendedRiftBalrog=false)
  {
   // The product is taken in double so it cannot overflow before the limit check. The limit is 1e8
   // times the difficulty's health factor, or RiftBalrogHealthRules.MaximumActual when
   // extendedRiftBalrog is set. For example, 1000 × 1.5 gives 1500, which is accepted when it is
   // under that limit.
   double value=(double)rawMaximum*factor,budget=1e8*BeyondDifficultyRules.Health(difficulty),limit=extendedRiftBalrog?RiftBalrogHealthRules.MaximumActual:budget;
   if(!float.IsFinite(rawMaximum)||rawMaximum<=0f||!float.IsFinite(factor)||factor<=0f||!double.IsFinite(value)||value<=0d||value>limit) throw new ArgumentOutOfRangeException(nameof(rawMaximum));
   // A tiny positive double can round to zero as a float, so the cast result is checked again.
   float maximum=(float)value; if(maximum<=0f) throw new ArgumentOutOfRangeException(nameof(rawMaximum)); return maximum;
  }
  public static bool CanArm(bool owner,bool managed,bool handled,string run,int floor)=>owner&&managed&&!handled&&floor>=0&&floor<=20&&Guid.TryParseExact(run,"N",out _);
  /// <summary>
  /// Rift-owned spawns need only the request flag. Other spawns need a floor from 1 to 20 equal to
  /// the authored floor, or, in a stars-only trial, both floors at 0.
  /// </summary>
  public static bool CanInitializeMaximum(bool freshBirth,bool riftOwned,bool riftRequested,int floor,int authoredFloor,bool starsOnlyTrial=false)=>freshBirth&&(riftOwned?riftRequested:(floor>=1&&floor<=20&&authoredFloor==floor)||(starsOnlyTrial&&floor==0&&authoredFloor==0));
  public static bool LivingHealth(float current,float maximum)=>float.IsFinite(current)&&current>0f&&float.IsFinite(maximum)&&maximum>0f;
  /// <summary>
  /// The frame must be strictly past both the birth frame and the frame the maximum was set.
  /// </summary>
  public static bool MaximumSettled(int frame,int bornFrame,int maximumFrame)=>frame>bornFrame&&frame>maximumFrame;
  public static bool CanFinish(bool armed,bool owner,bool untouched,bool exact,double age)=>armed&&owner&&untouched&&exact&&double.IsFinite(age)&&age>=0d&&age<=MaximumAge;
 }
}
