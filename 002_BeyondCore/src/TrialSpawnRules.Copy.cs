/*
 * Sets the trial's spawn pacing from elapsed combat seconds and a running spawn index: which
 * creature comes next, how long to wait, and how many modifiers it carries. Time is checked for
 * NaN, infinity and negatives before use.
 */
using System;

namespace Beyond.Core
{
    public static class TrialSpawnRules
    {
        public const int HardEnemyLimit = 50;
        public const double MinimumInterval = 0.1;
        public const int MaximumModifiers = 5;
        public const int TrialMaximumModifiers = 3;
        public static TrialCreature CreatureAt(int spawnIndex)
        {
            if (spawnIndex < 0) throw new ArgumentOutOfRangeException(nameof(spawnIndex));
            // The first five spawns are Greydwarfs. After that, a 20-spawn cycle places a Bear at
            // index 14 (cycle 9) and a Troll at index 24 (cycle 19).
            if (spawnIndex < 5) return TrialCreature.Greydwarf;
            int cycle = (spawnIndex - 5) % 20;
            return cycle == 19 ? TrialCreature.Troll
                : cycle == 9 ? TrialCreature.Bear : TrialCreature.Greydwarf;
        }

        public static double Interval(double combatSeconds)
        {
            ValidateTime(combatSeconds);
            // The wait shrinks from 10 s at 0 s to 1 s at 45 s, reaching 0.1 s at 90 s and staying
            // there afterward.
            return Math.Max(MinimumInterval,
                10.0 / Math.Pow(100.0, Math.Min(combatSeconds, 90.0) / 90.0));
        }

        public static int ModifierCeiling(double combatSeconds)
        {
            ValidateTime(combatSeconds);
            return combatSeconds < 50 ? 1 : combatSeconds < 85 ? 2 : TrialMaximumModifiers;
        }

        public static int ModifierCount(double combatSeconds, int spawnIndex)
        {
            if (spawnIndex < 0) throw new ArgumentOutOfRangeException(nameof(spawnIndex));
            // Counts cycle from 1 to the ceiling. At 60 s the ceiling is 2, so indices 0, 1 and 2
            // get 1, 2 and 1 modifiers.
            return 1 + spawnIndex % ModifierCeiling(combatSeconds);
        }

        static void ValidateTime(double combatSeconds)
        {
            if (double.IsNaN(combatSeconds) || double.IsInfinity(combatSeconds) || combatSeconds < 0)
                throw new ArgumentOutOfRangeException(nameof(combatSeconds));
        }
    }
}
