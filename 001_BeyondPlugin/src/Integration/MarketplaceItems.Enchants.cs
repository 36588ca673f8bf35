/*
 * Plain enchant data holder: a definition string and a nullable tier.
 */
namespace Beyond.Plugin.Integration;

internal sealed class MarketplaceItemsEnchantState
{
    internal string Definition = "";
    internal string? Tier;
}
