/*
 * Plain legacy affix holder: definition, optional reference and a raw uint value.
 */
namespace Beyond.Plugin.Integration;

internal sealed class MarketplaceItemsLegacyAffixState
{
    internal string Definition = "";
    internal string? Reference;
    internal uint ValueBits;
}
