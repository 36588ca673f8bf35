/*
 * Combines two recovery evidence values, one legacy and one account. Either being Pending makes
 * the discovery pending, and either being Blocked makes it blocked; the two flags are independent,
 * so both can be true at once.
 */
namespace Beyond.Plugin.Integration
{
    internal readonly struct MarketplaceRecoveryDiscovery
    {
        internal readonly MarketplaceRecoveryEvidence Legacy;
        internal readonly MarketplaceRecoveryEvidence Account;
        internal bool Pending => Legacy == MarketplaceRecoveryEvidence.Pending ||
            Account == MarketplaceRecoveryEvidence.Pending;
        internal bool Blocked => Legacy == MarketplaceRecoveryEvidence.Blocked ||
            Account == MarketplaceRecoveryEvidence.Blocked;
        internal MarketplaceRecoveryDiscovery(
            MarketplaceRecoveryEvidence legacy,
            MarketplaceRecoveryEvidence account)
        {
            Legacy = legacy;
            Account = account;
        }
    }
}
