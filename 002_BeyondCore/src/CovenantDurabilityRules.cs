/*
 * Returns current lowered to requested but never below 1, so 50 and .4 give 1; non-finite input,
 * or current at or below 1, leaves current unchanged.
 */
using System;

namespace Beyond.Core
{
    public static class CovenantDurabilityRules
    {
        public const string Prefab = "PT_Unique_ForgedBody";

        public static float Spend(float current, float requested)
        {
            if (!float.IsFinite(current) || !float.IsFinite(requested) || current <= 1) return current;
            return Math.Min(current, Math.Max(1, requested));
        }
    }
}
