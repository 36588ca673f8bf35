/*
 * Replaces a price still at the old 25000 default with 5000, but only while the shop revision is
 * below 3; any other price passes through unchanged.
 */
namespace Beyond.Core;

public static class ChiselShopRules
{
    public const int DefaultPrice = 5000;
    public const int PreviousDefaultPrice = 25000;
    public const int PriceMigrationRevision = 3;

    public static int MigrateDefaultPrice(int configuredPrice, int shopRevision)
        => shopRevision >= PriceMigrationRevision || configuredPrice != PreviousDefaultPrice
            ? configuredPrice
            : DefaultPrice;
}
