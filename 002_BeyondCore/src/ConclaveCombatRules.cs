using System;
using System.Numerics;

namespace Beyond.Core
{
    // Combat rules shared by authority and presentation.
    public static class ConclaveCombatRules
    {
        public const string ZealotPrefab = "Beyond_ConclaveZealot";
        public const int RankAboveNorth = 15;
        public const float HealthRatio = 1.25F;
        public const float ComboDamageRatio = .5F;
        public const float WalkSpeed = .98F, RunSpeed = 3.22F;
        // NaN/zero is a caller error, never a valid zero-health actor.
        public static float BaseHealth(ConclaveKind kind, float reference)
        {
            if(float.IsNaN(reference) || float.IsInfinity(reference) || reference<=0) throw new ArgumentOutOfRangeException("reference");
            // Throws for an unknown kind only as far as ConclaveRoster.For does.
            float h=reference*HealthRatio*ConclaveRoster.For(kind).Health;
            // Sentry health never falls below 10000.
            return kind==ConclaveKind.Sentry ? Math.Max(10000F,h) : h;
        }

        // Attacks cover a front arc of 25 degrees to either side: dot >= cos(25deg).
        public static bool Facing(float dot) { return !float.IsNaN(dot) && !float.IsInfinity(dot) && dot>=.9063078F; }
        // Overhead (1) lasts 2.2s and combo (2) 1.2s; other attacks have no sweep.
        public static float Duration(int attack)
        { switch(attack) { case 2: return 1.2F; case 1: return 2.2F; default: return 0; } }
        // A sweep belongs to one authority and one monotonic interval: time cannot
        // run backwards, frame gaps above 0.2s are rejected, and the attack must
        // still be running.
        public static bool CanSweep(bool sameAuthority,float before,float now,int attack)
        { return sameAuthority && !float.IsNaN(before) && !float.IsInfinity(before) && !float.IsNaN(now)
                && !float.IsInfinity(now) && before>=0 && now>=before && now-before<=.2F
                && Duration(attack)>0 && now<=Duration(attack); }
        /// <summary>
        /// Hit windows as fractions of the attack duration. Overhead stroke 0 hits at 23-43% and
        /// stroke 1 at 59-79%; combo stroke 0 at 67.5-79%. Any other attack returns false, after a
        /// division by zero that yields a non-finite p.
        /// </summary>
        public static bool Active(int attack,int stroke,float time)
        { float p=time/Duration(attack);
          if(attack==1)
          { if(stroke!=0) return stroke==1 && p>=.59F &&
                p<=.79F;
            return p>=.23F && p<=.43F; }
          return attack==2 && stroke==0 && p>=.675F && p<=.79F; }
    }
}
