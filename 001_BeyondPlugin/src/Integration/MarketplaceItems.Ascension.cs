/*
 * Plain holder of ascension item data with defaults and no methods; callers read and write its
 * internal fields directly.
 */
namespace Beyond.Plugin.Integration;

internal sealed class MarketplaceItemsAscensionState
{
    internal int Kind = 2;
    internal string Essence = "";
    internal int Biome;
    internal string? Reference;
    /// <summary>
    /// Both arrays are fixed at 11 entries when constructed.
    /// </summary>
    internal uint[] DamageBits = new uint[11];
    internal uint[] DamagePerLevelBits = new uint[11];
    internal uint DurabilityBits;
    internal uint DurabilityPerLevelBits;
    internal uint BlockBits;
    internal uint BlockPerLevelBits;
    internal uint DeflectionBits;
    internal uint DeflectionPerLevelBits;
}
