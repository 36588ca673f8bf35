/*
 * Returns the first catalogue offer for an item whose stock id and prefab both equal it, provided
 * the item is stockable, the offer is unlocked for the state's tiers, and it has a quoted price
 * above zero; a null state gives null.
 */
using System.Linq;

namespace Beyond.Plugin.Integration;

internal static class AnvilShopCatalogue
{
    internal static ShopOffer OfferFor(string item, Beyond.Plugin.Runtime.TrialState state) =>
        state == null ? null : ShopCatalogue.Offers.FirstOrDefault(offer =>
                offer.StockId == offer.Prefab && offer.Prefab == item &&
            PassiveTree.RunicCraft.Defs.Stockable(item) &&
            ShopCatalogue.UnlockedForCharacter(offer, state.best, state.shopRiftTier, state.LocalBossTier, state.prices, state.LocalBossMask, false) &&
            state.prices.Quoted(offer) &&
            state.prices.Get(offer) > 0);
}
