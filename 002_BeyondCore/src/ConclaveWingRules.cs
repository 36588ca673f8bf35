/*
 * Times a replacement: Schedule returns 0 without a deficit or a valid time, keeps an existing
 * positive due time, and otherwise sets one 5 seconds out (now 12 gives 17). CanReplace needs that
 * time reached, so 0 means unscheduled.
 */
namespace Beyond.Core
{
    public static class ConclaveWingRules
    {
        public const double ReplacementSeconds = 5;
        public const double DockSeconds = 5;

        public static double Schedule(double now, double due, bool deficit, bool recovered)
        {
            if (!Finite(now) || now < 0 || !deficit) return 0;
            return recovered || !Finite(due) || due <= 0 ? now + ReplacementSeconds : due;
        }

        public static bool CanReplace(bool liveParent, bool freeReservation, double now, double due)
        {
            return liveParent && freeReservation && Finite(now) && Finite(due) && due > 0 && now >= due;
        }

        static bool Finite(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }
    }
}
