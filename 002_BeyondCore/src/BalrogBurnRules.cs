/*
 * Computes burn damage-over-time budgets and per-tick amounts. The ordinary dose adds new damage
 * to what remains and divides it across whole ticks. The doubled variant stores twice the dose and
 * spreads it with TrySpread, and CappedTick keeps any tick from exceeding the remaining budget.
 * Every routine rejects non-finite or non-positive input by returning false or 0.
 */
namespace Beyond.Core;
using System;
public static class BalrogBurnRules{
 /// <summary>
 /// Tick count is floor(duration/interval), at least 1. With 30 remaining, a dose of 70, duration 5
 /// and interval 1, the budget is 100 and each tick is 20.
 /// </summary>
 public static bool TryOrdinaryDose(float remaining,float dose,float duration,float interval,out float budget,out float perTick){budget=perTick=0;if(!Finite(remaining)||remaining<0||!Finite(dose)||dose<=0||!Finite(duration)||duration<=0||!Finite(interval)||interval<=0)return false;double summed=(double)remaining+dose;if(summed>float.MaxValue)return false;double ticks=Math.Max(1,Math.Floor(duration/interval));budget=(float)summed;perTick=(float)(summed/ticks);return Finite(perTick)&&perTick>0;}
 /// <summary>
 /// Active only while elapsed lies in [0, duration).
 /// </summary>
 public static bool RecoveryActive(float budget,float duration,float elapsed)=>Finite(budget)&&budget>0&&Finite(duration)&&duration>0&&Finite(elapsed)&&elapsed>=0&&elapsed<duration;
 // Remaining budget plus twice the new dose
 // is retained; replacement then re-divides that unchanged amount over the new double duration.
 public static bool TryDose(float remaining,float dose,float doubledDuration,float interval,out float budget,out float perTick){budget=perTick=0;if(!Finite(remaining)||remaining<0||!Finite(dose)||dose<=0||!Finite(doubledDuration)||doubledDuration<=0||!Finite(interval)||interval<=0)return false;double summed=remaining+2d*dose;if(summed>float.MaxValue)return false;budget=(float)summed;return TrySpread(budget,doubledDuration,interval,out perTick);}
 /// <summary>
 /// The budget is divided by twice floor(doubledDuration/(2·interval)). With budget 100, duration
 /// 10 and interval 1 that is 5 ticks, so each tick is 10, and the 10 intervals of the doubled
 /// duration deliver the full 100.
 /// </summary>
 public static bool TrySpread(float budget,float doubledDuration,float interval,out float perTick){perTick=0;if(!Finite(budget)||budget<=0||!Finite(doubledDuration)||doubledDuration<=0||!Finite(interval)||interval<=0)return false;double ticks=Math.Max(1,Math.Floor(doubledDuration/(2d*interval)));perTick=(float)(budget/(2d*ticks));return Finite(perTick)&&perTick>0;}
 /// <summary>
 /// The last tick is cut to whatever is left, so the total dealt never exceeds the budget.
 /// </summary>
 public static float CappedTick(float remaining,float perTick)=>Finite(remaining)&&Finite(perTick)&&remaining>0&&perTick>0?Math.Min(remaining,perTick):0;
 static bool Finite(float value)=>float.IsNaN(value)==false&&float.IsInfinity(value)==false;
}
