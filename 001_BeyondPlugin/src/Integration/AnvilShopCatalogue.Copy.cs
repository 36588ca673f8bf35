/*
 * Returns the first shop offer whose stock id and prefab both equal the item, if the item is
 * stockable and the offer is unlocked, quoted and priced above zero. It returns null when there is
 * no trial state.
 */
namespace Beyond.Plugin.Integration;

internal static class AnvilShopCatalogue
{
    internal static ShopOffer? OfferFor(string item, Beyond.Plugin.Runtime.TrialState? state) => state == null
        ? null
        : ShopCatalogue.Offers.FirstOrDefault(offer =>
            offer.StockId == offer.Prefab
            && offer.Prefab == item
            && PassiveTree.RunicCraft.Defs.Stockable(item)
            && ShopCatalogue.UnlockedForCharacter(offer, state.best, state.shopRiftTier, state.LocalBossTier, state.prices, state.LocalBossMask)
            && state.prices.Quoted(offer)
            && state.prices.Get(offer) > 0);
}
