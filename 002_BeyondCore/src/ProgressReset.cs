/*
 * Decides whether progress credit tied to an epoch can be granted, and explains why a reset is
 * currently refused. Decide prefers the live epoch when one exists and otherwise falls back to the
 * journal epoch. It returns Wait whenever the expected epoch is not a GUID without dashes.
 */
using System;

namespace Beyond.Core;

public static class ProgressCreditRules
{
    public const int AllfatherFloor = 14;
    public static ProgressCreditDecision Decide(string expectedEpoch, string liveEpoch, string journalEpoch)
    {
        if (!Guid.TryParseExact(expectedEpoch, "N", out _)) return ProgressCreditDecision.Wait;
        if (liveEpoch.Length > 0)
        {
            if (!Guid.TryParseExact(liveEpoch, "N", out _)) return ProgressCreditDecision.Wait;
            // With a valid live epoch, a match grants the credit and any other value marks it
            // obsolete rather than leaving it pending.
            return liveEpoch == expectedEpoch ? ProgressCreditDecision.Grant : ProgressCreditDecision.Obsolete;
        }
        // A stopped host has no current token.
        return journalEpoch.Length == 0 || journalEpoch == expectedEpoch ? ProgressCreditDecision.Grant : ProgressCreditDecision.Wait;
    }

    public static bool PendingVictory(string result, string epoch, bool recorded) => result == "victory" && !recorded && Guid.TryParseExact(epoch, "N", out _);
}

public static class ProgressResetAccess
{
    /// <summary>
    /// Checks run in a fixed order and only the first blocking reason is returned, so a player sees
    /// one message at a time; an empty string means the reset may proceed.
    /// </summary>
    public static string Reason(bool ready, bool alive, bool outdoors, bool visiting, bool travelling, bool preparing, bool pendingCoins)
    {
        if (!ready) return "Waiting for your character and host to finish loading or saving.";
        if (!alive) return "Return to your living character before resetting Beyond.";
        if (visiting) return "Finish your Beyond visit or recovery before resetting.";
        if (travelling) return "Finish travelling before resetting Beyond.";
        if (!outdoors) return "Move to safe outdoor ground before resetting Beyond.";
        if (preparing) return "Finish or cancel your portal opening before resetting.";
        if (pendingCoins) return "Finish pending coin, reward or recovery operations first.";
        return "";
    }
}
