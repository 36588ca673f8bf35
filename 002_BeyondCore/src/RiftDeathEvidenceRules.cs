/*
 * Pure checks combining health, recorded-death flags and owner ids; AcceptAuthority can fall back
 * to the owner kept by RememberAuthority when the live owner is absent or zero.
 */
namespace Beyond.Core
{
    /// <summary>
    /// Decides whether a reported death is backed by native health, a recorded death,
    /// or the remembered owner of the live object.
    /// </summary>
    public static class RiftDeathEvidenceRules
    {
        public static bool NativeProof(float health, bool recorded)
        {
            // A recorded death alone is proof; otherwise only finite health at or below zero
            // counts.
            return recorded || (!float.IsNaN(health) && !float.IsInfinity(health) && health <= 0f);
        }

        public static bool Capture(bool owned, bool owner, float health, bool recorded)
        {
            // Only unrecorded deaths shown by health alone, on owned objects held by this owner,
            // are captured.
            return owned && owner && !recorded && NativeProof(health, false);
        }

        public static long RememberAuthority(long previous, long observed)
        {
            // A zero observation keeps the previous owner.
            return observed != 0 ? observed : previous;
        }

        public static bool AcceptAuthority(
            bool exact,
            bool nativePresent,
            long nativeOwner,
            long rememberedOwner,
            long peer,
            bool nativeDeathProof,
            bool reportedDeathProof)
        {
            // With no native object, only the remembered owner with reported proof is accepted; a
            // native owner of zero defers to the remembered one only with native proof.
            if (!exact || peer == 0) return false;
            if (!nativePresent) return rememberedOwner == peer && reportedDeathProof;
            return nativeOwner == peer || (nativeOwner == 0 && rememberedOwner == peer && nativeDeathProof);
        }
    }
}
