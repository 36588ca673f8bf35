/*
 * Valid checks a stored summon cleanup record. Numbered and Rift then compare a valid record with
 * the current slot and floor, or with the current run and slot, and the rift flag chooses which
 * comparison applies.
 */
using System;

namespace Beyond.Core
{
    // Pure invariants for the complete summon cleanup tuple.
    public static class SummonCleanupRules
    {
        public static bool Valid(int schema, string run, int slot, int floor,
            bool rift, string kind, long character, long nativeOwner)
        {
            // The schema must be 1, and the character must be non-zero and equal nativeOwner. The
            // slot must be 0 to 3 and the floor 0 to 20. A rift record requires floor 20, kind
            // must be one of the two literals, and run must parse as a non-empty "N" GUID.
            if (schema != 1 || character == 0 || character != nativeOwner ||
                slot < 0 || slot >= 4 || floor < 0 || floor > 20 ||
                (rift && floor != 20) ||
                kind != "ballista" && kind != "blade" || !SafeRun(run)) return false;
            return true;
        }

        /// <summary>
        /// A numbered match ignores the run, and a rift match below ignores the floor.
        /// </summary>
        public static bool Numbered(bool valid, bool rift, int recordedSlot, int recordedFloor,
            int slot, int floor)
            => valid && !rift && recordedSlot == slot && recordedFloor == floor;

        public static bool Rift(bool valid, bool rift, string recordedRun, int recordedSlot,
            string run, int slot)
            => valid && rift && recordedSlot == slot &&
                string.Equals(recordedRun, run, StringComparison.Ordinal);

        private static bool SafeRun(string run)
        {
            return Guid.TryParseExact(run, "N", out var parsed) && parsed != Guid.Empty;
        }
    }
}
