/*
 * Supplies the timing and steering math for mobs that switch between an airborne window and a
 * grounded low hold. Advance is a pure step: callers store the returned Due and Hold and pass them
 * back on the next call, with zero meaning unset, and Reachable can supply its reachable flag.
 * Approach turns an offset into a bounded steering step.
 */
using System;
using System.Numerics;

namespace Beyond.Core
{
    /// <summary>
    /// Small shared clocks and movement primitives for native, client-local Astral Rifts
    /// mobs. Epoch-relative, retargetable, deferred grounding and bounded no-emergence.
    /// </summary>
    public static class RiftFlightWindow
    {
        public const float Clearance = 1.5f;
        public const float MaximumClearance = 2f;
        public const double AirSeconds = 12d;
        public const double LowSeconds = 8d;

        public static bool Reachable(float clearance, float horizontalDistance) =>
            Finite(clearance) && Finite(horizontalDistance) &&
            clearance >= 0.1f &&
            clearance <= MaximumClearance &&
            horizontalDistance >= 0f && horizontalDistance <= 0.5f;

        /// <summary>
        /// Example with reachable true: now 0, due 0 gives (12, 0, air); now 12 gives (12, 20,
        /// grounded); now 20 gives (32, 0, air). Losing reachability during a hold clears the hold,
        /// so the 8 second hold restarts once reach returns.
        /// </summary>
        public static (double Due, double Hold, bool Grounded) Advance(
            double now, double due, double hold, bool reachable, bool forceGrounded = false)
        {
            if (double.IsNaN(now) || double.IsInfinity(now) || now < 0 ||
                double.IsNaN(due) || double.IsInfinity(due) || due < 0 ||
                double.IsNaN(hold) || double.IsInfinity(hold) || hold < 0)
                throw new ArgumentOutOfRangeException(nameof(now));
            if (forceGrounded) return (due, 0d, true);
            if (due == 0d) return (now + AirSeconds, 0d, false);
            if (hold == 0d && now < due) return (due, 0d, false); // retarget preserves clock
            if (!reachable) return (due, 0d, true);
            if (hold == 0d) return (due, now + LowSeconds, true);
            return now >= hold ? (now + AirSeconds, 0d, false) : (due, hold, true);
        }

        /// <summary>Bounded stationary approach: no route, shoving, room mutation or emergence.</summary>
        public static Vector3 Approach(Vector3 delta, float speed, float dt)
        {
            if (!Finite(delta.X) || !Finite(delta.Y) || !Finite(delta.Z) ||
                !Finite(speed) || !Finite(dt) || speed <= 0f || dt <= 0f) return Vector3.Zero;
            float distance = delta.Length();
            if (!Finite(distance) || distance < 1e-3f) return Vector3.Zero;
            // The result has length at most 1 and drops below 1 once distance is under speed times
            // dt, with dt floored at 0.25: distance 0.5, speed 4 and dt 0.5 give 0.25.
            float scale = Math.Min(1f, distance / speed / Math.Max(.25f, dt));
            return delta / distance * scale;
        }

        static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    }
}
