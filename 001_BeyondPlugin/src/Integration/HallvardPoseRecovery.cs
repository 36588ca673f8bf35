/*
 * Decides whether the host may seat the market trader again from a recorded source pose. It
 * returns an empty string when this is allowed and otherwise the first reason for refusal. Blocker
 * checks host authority first, then the pose through SourceProblem, then pending or in-flight
 * work, and last whether another connected peer owns the trader.
 */
using System;
using Beyond.Core;

namespace Beyond.Plugin.Integration;

internal static class HallvardPoseRecovery
{
    internal static string SourceProblem(
        float dx, float dy, float dz, float rotationNorm)
    {
        // The rotation norm must be within 0.01 of 1, so 1.008 passes and 0.98 fails. An empty
        // result means the pose is usable.
        return IslandServiceCensus.WithinRecoveryBounds(dx, dy, dz)
               && float.IsFinite(rotationNorm)
               && Math.Abs(rotationNorm - 1f) <= 0.01f
            ? ""
            : "the market trader source pose is outside supported finite recovery bounds";
    }

    internal static bool PlayerNearSource(float dx, float dy, float dz)
    {
        // The squares are summed in double so that large float offsets cannot overflow. The radius
        // is 8, so (4,4,4) gives 48 and counts as near, while (5,5,5) gives 75 and does not. Any
        // non-finite coordinate counts as near.
        return !float.IsFinite(dx) || !float.IsFinite(dy) || !float.IsFinite(dz)
               || (double)dx * dx + (double)dy * dy + (double)dz * dz < 8d * 8d;
    }

    internal static string Blocker(
        bool host, float dx, float dy, float dz, float rotationNorm,
        bool pendingTrade, bool inFlight, bool awaitingReply,
        bool nativeInUse, bool recoveryLease, bool connectedOwner,
        bool playerNearSource)
    {
        if (!host) return "only the authoritative host can seat the market trader";
        var problem = SourceProblem(dx, dy, dz, rotationNorm);
        if (problem.Length > 0) return problem;
        if (pendingTrade) return "the market trader has an unfinished authorized trade";
        if (inFlight) return "a native island transaction is in flight";
        if (awaitingReply) return "an island transaction reply is still awaited";
        if (nativeInUse) return "the native market trader is in use";
        if (recoveryLease) return "the market trader recovery lease is active";
        // These two checks apply only while an owner is connected. Neither check refuses a trader
        // whose owner is gone.
        if (connectedOwner && ShopFootprint.Contains(dx, dy, dz))
            return "another connected peer owns the supported market trader";
        if (connectedOwner && playerNearSource)
            return "a player is close to the displaced market trader or has an unknown position";
        return "";
    }
}
