using System;

namespace Beyond.Core {
    /// <summary>Combat-time spawn rules for the Trial arena.</summary>
    public static class TrialSpawnRules {
        public const int HardEnemyLimit = 50;
        /// <summary>Interval from 90 combat seconds on.</summary>
        public const double MinimumInterval = 0.1;
        public const int MaximumModifiers = 5;
        public const int TrialMaximumModifiers = 3;

        /// <summary>Five Greydwarves first, then cycles of 20 with a Bear tenth and a Troll twentieth.</summary>
        public static TrialCreature CreatureAt(int spawnIndex) {
            if (spawnIndex < 0) throw new ArgumentOutOfRangeException(nameof(spawnIndex));
            if (spawnIndex < 5) return TrialCreature.Greydwarf;
            // After the first five, offset 9 of each 20 is a Bear and offset 19 a Troll, for
            // example index 14 is a Bear and 24 a Troll.
            switch ((spawnIndex - 5) % 20) {
                case 19: return TrialCreature.Troll;
                case 9: return TrialCreature.Bear;
                default: return TrialCreature.Greydwarf;
            }
        }

        /// <summary>Falls exponentially from 10 seconds to 0.1 seconds at 90 combat seconds and stays there.</summary>
        public static double Interval(double combatSeconds) {
            ValidateTime(combatSeconds);
            // 10 divided by 100 to the power of t/90 gives 10 s at 0, 1 s at 45 and 0.1 s from 90
            // on.
            return Math.Max(MinimumInterval, 10 / Math.Pow(100, Math.Min(combatSeconds, 90) / 90));
        }

        /// <summary>One modifier before 50 seconds, two before 85, then three.</summary>
        public static int ModifierCeiling(double combatSeconds) {
            ValidateTime(combatSeconds);
            return combatSeconds >= 85 ? TrialMaximumModifiers : combatSeconds >= 50 ? TrialMaximumModifiers - 1 : 1;
        }

        /// <summary>Cycles from one up to the current ceiling.</summary>
        public static int ModifierCount(double combatSeconds, int spawnIndex) {
            if (spawnIndex < 0) throw new ArgumentOutOfRangeException(nameof(spawnIndex));
            // The ceiling is always at least 1, so the modulo never divides by zero.
            return 1 + spawnIndex % ModifierCeiling(combatSeconds);
        }

        static void ValidateTime(double combatSeconds) {
            if (double.IsNaN(combatSeconds) || double.IsInfinity(combatSeconds) || combatSeconds < 0) throw new ArgumentOutOfRangeException(nameof(combatSeconds));
        }
    }
}
