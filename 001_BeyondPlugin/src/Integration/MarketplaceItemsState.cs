/*
 * Plain mutable holders for an item's state, with defaults set by field initializers.
 * AllowsUniqueGear reads them, requiring Family to be "gear" and most optional parts to be null.
 */
namespace Beyond.Plugin.Integration;

using System;

internal sealed class MarketplaceItemsState {
    /// <summary>
    /// Family starts as "other", so a state is not gear until it is set.
    /// </summary>
    internal string Family = "other"; internal bool Unidentified;
    internal string DefenceProfile; internal int? UniqueRevision, UniqueLevel, JewelBalance, SigilVersion;
    internal MarketplaceItemsLegacyAffixState[] LegacyAffixes;
    internal MarketplaceItemsEnhancements Enhancements;
    internal MarketplaceItemsGemState Gem;
    internal MarketplaceItemsScrollState Scroll;
	    internal MarketplaceItemsCorruptionState Corruption;
	    internal MarketplaceItemsCraftMarksState CraftMarks;
	    internal MarketplaceItemsSocketsState Sockets;
		    internal string[] Influences;
		    internal string SealedAffix;
			    internal MarketplaceItemsAscensionState Ascension;
			    internal MarketplaceItemsEnchantState Enchant;
}
internal sealed class MarketplaceItemsGemState { internal string Iid = ""; internal int Revision = 1; }
internal sealed class MarketplaceItemsScrollState { internal string Kind = "", Id = ""; internal int Tier; internal long? BoundCharacter; }
internal sealed class MarketplaceItemsCorruptionState { internal bool Marked, Overwrite; internal string Implicit; }
internal sealed class MarketplaceItemsCraftMarksState { internal int? Quality, Level, Durability, Durability2; }
/// <summary>
/// Versions starts as an empty array rather than null.
/// </summary>
internal sealed class MarketplaceItemsSocketsState { internal string StoredKinds; internal MarketplaceItemsSigilVersionState[] Versions = Array.Empty<MarketplaceItemsSigilVersionState>(); internal string[] Sigils; }
/// <summary>
/// Each sigil version entry defaults to version 2, with Slot left at 0.
/// </summary>
internal sealed class MarketplaceItemsSigilVersionState { internal int Slot, Version = 2; }
