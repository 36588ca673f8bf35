/*
 * Clears the stored equipment target from a character's private anvil state, but only when that is
 * unambiguous. It refuses if a receipt is pending, if no target exists, or if the target does not
 * decode to exactly one item.
 */
using System;
using System.IO;

namespace Beyond.Plugin.Integration
{
    internal static class PrivateAnvilRecoveryPlan
    {
        internal static PrivateBeyondAnvilState Discard(string raw, long owner)
        {
            PrivateBeyondAnvilState state = PrivateBeyondAnvilState.Read(raw, owner);
            if (state.PendingReceipt) throw new InvalidOperationException("Finish or dismiss the unfinished transaction before discarding stored equipment.");
            if (state.target.Length == 0) throw new InvalidDataException("The stored equipment changed. Reopen the anvil recovery dialog.");
            // The base64 target is decoded and inspected without loading it into any inventory.
            PrivateTargetDiagnostic.Snapshot snapshot = PrivateTargetDiagnostic.Read(Convert.FromBase64String(state.target));
            if (snapshot == null || snapshot.Count != 1) throw new InvalidDataException("Only one supported stored equipment target can be discarded. Keep the original and send the log for help.");
            // Only the returned copy has its target cleared, so the caller must persist it for the
            // discard to take effect.
            state.target = "";
            return state;
        }
    }
}
