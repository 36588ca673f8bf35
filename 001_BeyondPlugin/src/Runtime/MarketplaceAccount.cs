/*
 * Exposes release gates as read-only flags; the account gate forwards two readiness values from
 * MarketplaceAccountReleaseReadiness, while the native gate is fixed closed.
 */
using Beyond.Core;

namespace Beyond.Plugin.Runtime
{
    internal static class MarketplaceAccountBridgeReleaseGate
    {
        internal static bool Ready
        {
            get { return MarketplaceAccountReleaseReadiness.ReviewedSourceReady; }
        }

        internal static bool RecoveryReady
        {
            get { return MarketplaceAccountReleaseReadiness.ProofRecoverySourceReady; }
        }
    }

    internal static class MarketplaceNativeBridgeReleaseGate
    {
        internal static bool Ready
        {
            // Constant false, so this gate reports not ready whatever other readiness state holds.
            get { return false; }
        }
    }
}
