/*
 * Decides, from plain values alone, whether a hub launch, an issued travel or a return may go
 * ahead, and captures the facts a return may carry. The hub checks share MatchesHubVisit, which
 * needs hub membership, a shared hub, native phase "hub", and host run and token that are
 * non-empty N-format GUIDs equal to the native ones. Each capture method returns either a fully
 * checked ReturnOnly or null.
 */
using System;

namespace Beyond.Plugin.Runtime
{
    /// <summary>Pure, engine-free acceptance of only the verified current hub visit.</summary>
    internal static class HubReturnContext
    {
        internal sealed class ReturnOnly
        {
            internal readonly long World, Character, RecoveryFloor;
            internal readonly int Membership;
            internal readonly string Run, Token, Epoch;
            internal ReturnOnly(long world, long character, long recoveryFloor, int membership, string run, string token, string epoch)
            { World = world; Character = character; RecoveryFloor = recoveryFloor; Membership = membership; Run = run; Token = token; Epoch = epoch; }
            /// <summary>
            /// Compares world, character, recovery floor and epoch only; run, token and membership
            /// are not consulted. Epoch defaults to the empty string, so a capture made with an
            /// epoch fails unless the same epoch is passed.
            /// </summary>
            internal bool Current(long world, long character, long recoveryFloor, string epoch = "") => World == world && Character == character && RecoveryFloor == recoveryFloor && Epoch == epoch;
        }

        internal static bool CanLaunchFromHub(int membership, bool sharedHub, bool arrived, string hostRun, string hostToken, string nativePhase, string nativeRun, string nativeToken)
        {
            return arrived && MatchesHubVisit(membership, sharedHub, hostRun, hostToken, nativePhase, nativeRun, nativeToken);
        }

        internal static bool CanContinueIssuedTravel(int membership, bool sharedHub, string hostRun, string hostToken, string nativePhase, string nativeRun, string nativeToken, float originDistanceSquared)
        {
            return MatchesHubVisit(membership, sharedHub, hostRun, hostToken, nativePhase, nativeRun, nativeToken)
                && !float.IsNaN(originDistanceSquared) && !float.IsInfinity(originDistanceSquared)
                && originDistanceSquared >= 0 && originDistanceSquared <= .0001f;
        }

        private static bool MatchesHubVisit(int membership, bool sharedHub, string hostRun, string hostToken, string nativePhase, string nativeRun, string nativeToken)
        {
            return membership == (int)MembershipState.Hub
                && sharedHub
                && nativePhase == "hub"
                && Guid.TryParseExact(hostRun, "N", out Guid a) && a != Guid.Empty
                && Guid.TryParseExact(hostToken, "N", out Guid b) && b != Guid.Empty
                && string.Equals(hostRun, nativeRun, StringComparison.Ordinal)
                && string.Equals(hostToken, nativeToken, StringComparison.Ordinal);
        }

        /// <summary>Canonical return-only scope; no accepted Rift floor is reachable without explicit admission.</summary>
        internal static ReturnOnly CaptureDismissalReturn(long world, long character, long recoveryFloor, string run, string token, string epoch)
        {
            // All three identifiers must be non-empty N-format GUIDs and world and character
            // non-zero; the result records hub membership whatever the caller's state.
            bool valid = world != 0 && character != 0 && recoveryFloor >= 0
                && Guid.TryParseExact(run, "N", out Guid runGuid) && runGuid != Guid.Empty
                && Guid.TryParseExact(token, "N", out Guid tokenGuid) && tokenGuid != Guid.Empty
                && Guid.TryParseExact(epoch, "N", out Guid epochGuid) && epochGuid != Guid.Empty;
            return valid ? new ReturnOnly(world, character, recoveryFloor, (int)MembershipState.Hub, run, token, epoch) : null;
        }

        /// <summary>Captures only native Rift facts after a native hub rejection.</summary>
        internal static ReturnOnly CaptureRejected(long world, long character, long currentWorld, long currentCharacter, long hostFloor, long nativeFloor, int membership, bool sharedHub, string run, string token, string epoch = "")
        {
            // The native floor must be strictly above the host floor: host 3 with native 5 is
            // captured with RecoveryFloor 5, while native 3 returns null. A shared hub, or
            // membership other than Inactive or ReturnRift, also returns null.
            bool invalid = world != currentWorld || character == 0 || character != currentCharacter || hostFloor < 0 || nativeFloor <= hostFloor || sharedHub || (membership != (int)MembershipState.Inactive && membership != (int)MembershipState.ReturnRift);
            // An inactive rejection must never ratify a coerced hub. A return
            // recovery row may report that observed hub, but no state transport
            // follows except through the founding native portal's return-only state.
            if (!invalid && membership == (int)MembershipState.ReturnRift && (!Guid.TryParseExact(run, "N", out _) || !Guid.TryParseExact(token, "N", out _))) invalid = true;
            return invalid ? null : new ReturnOnly(world, character, nativeFloor, membership, run, token, epoch);
        }

        internal static bool CanUseMarkerFallback(int membership, string hostRun, string markerRun)
            => membership == (int)MembershipState.Inactive || (membership == (int)MembershipState.ReturnRift && string.Equals(hostRun, markerRun, StringComparison.Ordinal));

        /// <summary>A chained, origin-owned return may continue while the
        /// original host process finishes its retained transition.</summary>
        internal static bool CanContinueReturn(int membership, string hostRun, string hostToken, string nativeRun, string nativeToken)
            => CanUseMarkerFallback(membership, hostRun, nativeRun) && (membership == (int)MembershipState.Inactive || (Guid.TryParseExact(hostToken, "N", out _) && string.Equals(hostToken, nativeToken, StringComparison.Ordinal)));

        internal static bool Matches(string hostRun, string markerRun, bool chainedSource, float originDistanceSquared)
            => !float.IsNaN(originDistanceSquared) && !float.IsInfinity(originDistanceSquared) && originDistanceSquared >= 0 && originDistanceSquared <= .0001f
                && (chainedSource || string.Equals(hostRun, markerRun, StringComparison.Ordinal));
    }
}
