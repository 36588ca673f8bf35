/*
 * Validates marketplace input: prefab names get a character-level check, and affix shapes, whose
 * numeric fields are carried as raw float bit patterns, get a structural bounds check. A shape
 * copies its subject and gate arrays when built, and Allows then decodes each bit field through
 * Finite before range-testing it, so every check reads frozen data. Failures return false rather
 * than throwing; only the shape constructor throws, on null arrays.
 */
using System;

namespace Beyond.Core
{
    public static class MarketplacePrefabNames
    {
        public static bool Current(string value)
        {
            // Null, empty, longer than 96 characters, or padded with a space at either end are
            // rejected before any per-character work.
            if (string.IsNullOrEmpty(value) || value.Length > 96 || value[0] == ' ' || value[value.Length - 1] == ' ') return false;
            // Set once any ASCII letter or digit appears, so a name made only of separators such
            // as "._-" passes the loop but fails at the return.
            bool letter = false;
            foreach (char ch in value)
            {
                // Only ASCII ranges count; accented or other non-ASCII letters fall through and
                // are rejected.
                bool safe = ch >= 'A' && ch <= 'Z' || ch >= 'a' && ch <= 'z' || ch >= '0' && ch <= '9';
                if (safe) letter = true;
                else if (ch != ' ' && ch != '-' && ch != '_' && ch != '.') return false;
            }
            return letter;
        }
    }

    public sealed class MarketplaceAffixShapeGate
    {
        public int When { get; }
        public int After { get; }
        public int Over { get; }
        public uint ThresholdBits { get; }
        public MarketplaceAffixShapeGate(int when, uint thresholdBits, int after, int over)
        { When = when; ThresholdBits = thresholdBits; After = after; Over = over; }
    }

    public sealed class MarketplaceAffixShape
    {
        public int Source { get; }
        public int From { get; }
        public uint PerBits { get; }
        public uint CountBits { get; }
        public uint CooldownBits { get; }
        public uint CapBits { get; }
        public System.Collections.Generic.IReadOnlyList<int> Subjects { get; }
        public System.Collections.Generic.IReadOnlyList<MarketplaceAffixShapeGate> Gates { get; }
        public MarketplaceAffixShape(int source, int from, uint per, uint count, uint cooldown, uint cap, int[] subjects, MarketplaceAffixShapeGate[] gates)
        {
            Source = source; From = from; PerBits = per; CountBits = count;
            CooldownBits = cooldown; CapBits = cap;
            // Cloning means later edits to the caller's array cannot change an accepted shape.
            Subjects = Array.AsReadOnly((int[])(subjects ?? throw new ArgumentNullException(nameof(subjects))).Clone());
            Gates = Array.AsReadOnly((MarketplaceAffixShapeGate[])(gates ?? throw new ArgumentNullException(nameof(gates))).Clone());
        }
    }

    public static class MarketplaceAffixShape616Policy
    {
        public static bool KnownSubject(int value) =>
            value >= 0 && value <= 256 || value == 280 ||
            value >= 300 && value <= 308 ||
            value >= 310 && value <= 324 ||
            value >= 340 && value <= 348 || value == 350 || value == 351 ||
            value >= 370 && value <= 376 || value == 380 || value == 381;

        public static bool Allows(int modifierStat, MarketplaceAffixShape shape)
        {
            // Repeat count must decode to exactly zero, and a nonzero From needs a per-unit value
            // of at least .0001, so From 3 with PerBits encoding 0f fails.
            if (shape == null || modifierStat < 0 ||
                shape.Source != 0 && (shape.Source < 246 || shape.Source > 248) ||
                shape.From < 0 || shape.From > 51 ||
                !Finite(shape.PerBits, out float perUnit) || perUnit < 0f || perUnit > 1000000f ||
                shape.From != 0 && perUnit < .0001f ||
                !Finite(shape.CountBits, out float repeatCount) || repeatCount != 0f ||
                !Finite(shape.CooldownBits, out float cooldown) || cooldown < 0f || cooldown > 3600f ||
                !Finite(shape.CapBits, out float cap) || cap < 0f || cap > 1000000f ||
                shape.Subjects.Count > 8 || shape.Gates.Count > 8 ||
                MarketplaceModSafety.IsResource(modifierStat) && shape.From != 0)
                return false;
            foreach (int subject in shape.Subjects) if (!KnownSubject(subject)) return false;
            foreach (MarketplaceAffixShapeGate gate in shape.Gates)
            {
                // After accepts 0 to 34 and 40 to 54, leaving 35 to 39 out; the threshold only has
                // to be finite, with no tighter range.
                if (gate == null || gate.When < 0 || gate.When > 68 ||
                    gate.After < 0 || gate.After > 34 && gate.After < 40 ||
                    gate.After > 54 || !KnownSubject(gate.Over) ||
                    !Finite(gate.ThresholdBits, out float threshold)) return false;
            }
            return true;
        }
        private static bool Finite(uint bits, out float value)
        {
            // The unchecked cast keeps the bit pattern, so 0x3F800000 decodes to 1.0f; NaN,
            // infinity and magnitudes above 1e9 all report false.
            value = BitConverter.Int32BitsToSingle(unchecked((int)bits));
            return !float.IsNaN(value) && !float.IsInfinity(value) && Math.Abs(value) <= 1000000000f;
        }
    }
}
