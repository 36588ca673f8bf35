namespace Beyond.Core
{
    /// <summary>
    /// Release readiness of account marketplace trading, read fresh on every use. Trading needs the
    /// reviewed catalogue source of the current profile compiled in; recovering earlier proofs needs
    /// a reviewed source for either profile.
    /// </summary>
    public static class MarketplaceAccountReleaseReadiness
    {
        public static bool ReviewedSourceReady =>
            MarketplaceReviewedCatalogueSource.IsApproved(MarketplaceCatalogueProfiles.Current616,
                MarketplaceReviewedCatalogueSource.CurrentApprovedDigest);

        public static bool ProofRecoverySourceReady =>
            ReviewedSourceReady || MarketplaceReviewedCatalogueSource.IsApproved(
                MarketplaceReviewedCatalogueSource.ApprovedDigest);
    }
}
