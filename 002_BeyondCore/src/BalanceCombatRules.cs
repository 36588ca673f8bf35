/*
 * Maps dungeon floors 1–20 to eight stages, each with a reference creature name and a spawn
 * distance. It also multiplies creature power when a balance rule is active, capping each value at
 * 100.
 */
namespace Beyond.Core;
using System;
public static class BalanceCombatRules{
 private static readonly string[] References={"Greyling","Greydwarf","Draugr","Wolf","Goblin","Seeker","Charred_Melee","JotunWarrior"};
 /// <summary>
 /// Per-stage near and far bounds. Distance uses their midpoint, so stage 3 gives (1000+9000)/2 =
 /// 5000.
 /// </summary>
 private static readonly float[] Near={0,600,2000,1000,3000,6000,8000,8000},Far={5000,6000,6000,9000,8000,10000,10500,10500};
 public const float HealthMore=1.5f,DamageMore=1.2f;
 public const int GrowthStart=16;
 /// <summary>
 /// Two floors per stage, capped at 7: floor 9 is stage 4, and floors 15–20 are all stage 7. Floors
 /// outside 1–20 throw.
 /// </summary>
 public static int Stage(int floor){if(floor<1||floor>20)throw new ArgumentOutOfRangeException(nameof(floor));return Math.Min(7,(floor-1)/2);}
 public static string Reference(int stage){if(((uint)stage)>=References.Length)throw new ArgumentOutOfRangeException(nameof(stage));return References[stage];}
 public static int EffectiveStage(int floor,int nativeStage){if(nativeStage<0||nativeStage>7)throw new ArgumentOutOfRangeException(nameof(nativeStage));return Math.Max(Stage(floor),nativeStage);}
 public static float Distance(int stage){if(((uint)stage)>=Near.Length)throw new ArgumentOutOfRangeException(nameof(stage));return(Near[stage]+Far[stage])/2f;}
 public static float ChassisRatio(float target,float source){if(!float.IsFinite(target)||target<=0||!float.IsFinite(source)||source<=0)throw new ArgumentOutOfRangeException(nameof(target));float ratio=target/source;if(!float.IsFinite(ratio)||ratio<=0||ratio>10000)throw new ArgumentOutOfRangeException(nameof(source));return ratio;}
 /// <summary>
 /// Rule 0 or floor 0 returns growth untouched. Stage is called only to throw on floors outside
 /// 1–20.
 /// </summary>
 public static CreaturePower Power(CreaturePower growth,int floor,int balanceRule){if(balanceRule==0||floor==0)return growth;Stage(floor);
  // Health and named health scale by 1.5 and damage by 1.2, each capped at 100. Difficulty is
  // carried over unchanged.
  return new(Math.Min(100,growth.Health*HealthMore),Math.Min(100,growth.Damage*DamageMore),Math.Min(100,growth.NamedHealth*HealthMore),balanceRule,growth.Difficulty);
 }
}
