/*
 * Holds several separate quest rules: a reinforcement counter that must be armed before it hands
 * out indices in strict order, and a planner that keeps a base maximum on first restoration and
 * lowers it by a tenth on each repeat. It also holds a strict parser and writer for a
 * colon-separated record of three numbers, and a generator of sample points along and beside a
 * landscape route. The counter asks QuestRescuePlan whether an index qualifies, and the record
 * reuses the restoration minimum as its lower bound.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Beyond.Core
{
    public sealed class QuestRescueReinforcements
    {
        /// <summary>
        /// Starts at 25 and advances by one only on a successful Reserve, so reaching 37 takes
        /// twelve reservations in order.
        /// </summary>
        public int NextIndex { get; private set; } = 25;
        public bool Armed { get; private set; }

        public bool Complete => NextIndex == 37;

        /// <summary>
        /// Arming succeeds once; a second call returns false even when both conditions still hold,
        /// and Reserve refuses every index until arming has succeeded.
        /// </summary>
        public bool Arm(bool initialGuardsActuallyCleared, bool nativeCaptiveReleased)
        {
            if (Armed || !initialGuardsActuallyCleared || !nativeCaptiveReleased)
            {
                return false;
            }

            Armed = true;
            return true;
        }

        public bool Reserve(int index)
        {
            if (!Armed || Complete || index != NextIndex)
            {
                return false;
            }

            // The index is consumed only if QuestRescuePlan accepts it; otherwise NextIndex stays
            // where it is, and every other index keeps failing the equality check above.
            if (!QuestRescuePlan.IsReinforcement(index))
            {
                return false;
            }

            NextIndex++;
            return true;
        }

    }

    public static class QuestRestorationRules
    {
        public const string MarkerKey = "beyond.restored";
        public const string MarkerValue = "1";
        public const int MinimumBaseMaximum = 1;

        public static bool TryPlan(int baseMaximum, string marker, out int resultBaseMaximum, out bool repeated)
        {
            resultBaseMaximum = baseMaximum;
            repeated = false;
            // Fails for a base maximum below 1 or for any marker other than null or "1", leaving
            // resultBaseMaximum equal to the input.
            if (baseMaximum < MinimumBaseMaximum || marker is not null && marker != MarkerValue)
            {
                return false;
            }

            // A null marker means a first restoration, which keeps the base maximum unchanged and
            // succeeds.
            repeated = marker == MarkerValue;
            if (!repeated)
            {
                return true;
            }
            // A repeat at the minimum cannot shrink any further, so it is refused.
            if (baseMaximum == MinimumBaseMaximum)
            {
                return false;
            }
            // Long arithmetic keeps baseMaximum * 9 from overflowing, and truncation rounds down:
            // 10 becomes 9 and 5 becomes 4. Any value of 2 or more therefore ends up strictly
            // smaller, for example 2 becomes 1.
            resultBaseMaximum = Math.Max(MinimumBaseMaximum, (int)(baseMaximum * 9L / 10L));
            return resultBaseMaximum < baseMaximum;
        }
    }

    public readonly struct NativeForgingPotentialRecord
    {
        private NativeForgingPotentialRecord(int schema, int value, int baseMaximum)
        {
            Schema = schema;
            Value = value;
            BaseMaximum = baseMaximum;
        }

        public int Schema { get; }
        public int Value { get; }
        public int BaseMaximum { get; }

        public static bool TryRead(string raw, out NativeForgingPotentialRecord record)
        {
            record = default;
            // Null input or input longer than 64 characters yields no parts and so fails the count
            // check.
            string[] parts = raw is null || raw.Length > 64 ? Array.Empty<string>() : raw.Split(':');
            // NumberStyles.None rejects signs and whitespace, so all three numbers are
            // non-negative. Schema 1 also caps the value at the base maximum. The round-trip
            // comparison rejects non-canonical text, so "1:05:10" parses but fails because it
            // differs from "1:5:10".
            if (parts.Length != 3
                || !int.TryParse(
                    parts[0],
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out int schema)
                || !int.TryParse(
                    parts[1],
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out int value)
                || !int.TryParse(
                    parts[2],
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out int baseMaximum)
                || baseMaximum < QuestRestorationRules.MinimumBaseMaximum
                || schema is not 1 and not 2
                || schema == 1 && value > baseMaximum
                || raw != schema.ToString(CultureInfo.InvariantCulture) + ":"
                        + value.ToString(CultureInfo.InvariantCulture) + ":"
                        + baseMaximum.ToString(CultureInfo.InvariantCulture))
            {
                return false;
            }

            record = new NativeForgingPotentialRecord(schema, value, baseMaximum);
            return true;
        }

        public static string Full(int baseMaximum)
        {
            if (baseMaximum < QuestRestorationRules.MinimumBaseMaximum)
            {
                throw new ArgumentOutOfRangeException(nameof(baseMaximum));
            }
            // Writes a schema 2 record with value 0, which TryRead accepts because the value cap
            // applies only to schema 1; for example, 40 gives "2:0:40".
            return "2:0:" + baseMaximum.ToString(CultureInfo.InvariantCulture);
        }
    }

    public static class QuestRouteSupport
    {
        public const float Radius = 0.4f;
        public const float Lower = 0.65f;
        public const float Upper = 1.7f;
        public const float EdgeOffset = 1.4f;

        /// <summary>
        /// For each segment, yields ceiling(length) + 1 evenly spaced points, ends included. At
        /// each point it yields the centre and two points shifted EdgeOffset to either side along
        /// the unit perpendicular. A segment of length 2.5 gives 3 steps, 4 points and 12 probes. A
        /// vertex shared by two segments is yielded twice.
        /// </summary>
        public static IEnumerable<(float X, float Z)> Probes(QuestLandscapeLayout landscape)
        {
            for (int segment = 1; segment < landscape.Route.Count; segment++)
            {
                var (fromX, fromZ) = landscape.Route[segment - 1];
                var (toX, toZ) = landscape.Route[segment];
                float dx = toX - fromX;
                float dz = toZ - fromZ;
                float length = MathF.Sqrt(dx * dx + dz * dz);
                // Skips segments of near-zero length, which would otherwise divide by zero when
                // normalising the perpendicular.
                if (length < 0.001f)
                {
                    continue;
                }

                int steps = (int)MathF.Ceiling(length);
                for (int step = 0; step <= steps; step++)
                {
                    for (int edge = -1; edge <= 1; edge++)
                    {
                        float fraction = step / (float)steps;
                        yield return (
                            fromX + dx * fraction + dz / length * edge * EdgeOffset,
                            fromZ + dz * fraction - dx / length * edge * EdgeOffset);
                    }
                }
            }
        }

    }
}
