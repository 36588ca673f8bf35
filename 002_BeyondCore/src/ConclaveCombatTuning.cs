using System;
using System.Numerics;

namespace Beyond.Core
{
    // Shared, engine-neutral tuning for the Conclave encounter.
    public static class ConclaveCombatTuning
    {
        public const float StormRadius=4.4F;
        public const float RingRelease=1F, RingTrigger=1.2F, RingLife=2.8F;
        public const float ChildIdleReturn=8F, ChildReturnTimeout=20F;
        public const float ChildLeash=96F, ChildAttackReach=7F;
        public const float ZealotRate=1.5F, ZealotFrequency=.8F;
        public const float ShadeRange=25F, ShadeCooldown=4F;
        public const float HealRadius=18F,HealInterval=.25F,HealFraction=.05F;
        public const int HealTargets=3;
        /// <summary>
        /// Extra time needed when an animation authored for speed .92 plays at ZealotRate. Example:
        /// authored 1.5 gives about 1.630 - 1.0 = 0.630.
        /// </summary>
        public static float ComboRecovery(float authored)
        { return Math.Max(0,authored/.92F-authored/ZealotRate); }
        /// <summary>
        /// Zero unless both are finite and the target is beyond bolt reach; otherwise the distance
        /// past 60% of reach, capped at ShadeRange.
        /// </summary>
        public static float ShadeDistance(float distance,float boltReach)
        { return !Finite(distance) || !Finite(boltReach) || !(distance>boltReach) ? 0 :
                Math.Min(ShadeRange,Math.Max(0,distance-boltReach*.6F)); }
        // Smoothstep progress starting at 0.096s and lasting 1.344s.
        public static float ShadeProgress(float time)
        { float p=Math.Max(0,Math.Min(1,(time-.096F)/1.3440001F)); return p*p*(3F-2F*p); }
        // Heals 5% of the maximum per second for elapsed times of at most 0.5s,
        // never beyond the maximum.
        public static float HealAmount(float health,float maximum,float elapsed=.25F)
        { return !Finite(health) || !Finite(maximum) || !Finite(elapsed) || !(elapsed>0) || !(elapsed<=.5F) ||
                !(health>0) || !(maximum>health) ? 0 : Math.Min(maximum-health,maximum*HealFraction*elapsed); }
        /// <summary>
        /// Fires once now reaches due, provided time did not run backwards or jump more than 0.5s.
        /// A NaN before makes the comparison false.
        /// </summary>
        public static bool HealTick(double before,double now,double due)
        { return !double.IsNaN(now) && !double.IsInfinity(now) && now>=before && now-before<=.5 && now>=due; }
        private static bool Finite(float v) { return !float.IsNaN(v) && !float.IsInfinity(v); }

        // Leads a target by its velocity over at most one second of flight, with
        // the lead offset capped at eight metres.
        public static Vector3 Lead(Vector3 point,Vector3 velocity,float flight)
        {
            if(!Finite(point) || !Finite(velocity) || float.IsNaN(flight) || float.IsInfinity(flight) || flight<=0)
                return point;
            // Example: velocity (10,0,0) over 2s flight is capped to one second, giving 10m, then
            // scaled to 8m.
            Vector3 lead=velocity*Math.Min(flight,1F);
            float speed=lead.Length();
            if(speed>8F) lead*=8F/speed;
            return point+lead;
        }
        /// <summary>
        /// Grows linearly from ZealotFrequency to ZealotFrequency + RingLife over RingLife seconds
        /// and then holds, about 0.8 to 3.6.
        /// </summary>
        public static float RingRadius(float age)
        { return ZealotFrequency+RingLife*Math.Max(0,Math.Min(1,age/RingLife)); }

        // A child returns when it is beyond the leash, or idle too long while not pursuing.
        public static bool ReturnChild(bool pursuing,float idleAge,float parentDistance)
        { return parentDistance>ChildLeash || (!pursuing && idleAge>=ChildIdleReturn); }
        private static bool Finite(Vector3 v) { return !float.IsNaN(v.X) && !float.IsNaN(v.Y) && !float.IsNaN(v.Z) &&
                !float.IsInfinity(v.X) && !float.IsInfinity(v.Y) && !float.IsInfinity(v.Z); }
    }
}
