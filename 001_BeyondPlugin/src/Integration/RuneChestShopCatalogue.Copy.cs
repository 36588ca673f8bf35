/*
 * Decides whether an item id counts as Rune Chest currency and finds the shop offer that sells it.
 * ItemId maps one product id onto a rune prefab. IsCurrency resolves that prefab, takes a clone of
 * its item data with the drop prefab attached, and asks RuneChest.Currency. OfferFor needs a
 * currency item, then returns the first offer whose stock matches and whose prefab is the stock
 * itself or the mapped rune. That offer must also be unlocked for the character's trial state and
 * have a positive quoted price.
 */
using System.Linq;
using Beyond.Plugin.Runtime;
using Beyond.Plugin.Shop;
using Beyond.Plugin.World;
using PassiveTree;

namespace Beyond.Plugin.Integration
{
    /// <summary>Runtime membership witness for the supplementary Rune Chest rows.</summary>
    internal static class RuneChestShopCatalogue
    {
        internal static string ItemId(string product) =>
            product == "mellarel.beyond.rune-recreation" ? "PT_GreatRuneOfFate" : product;

        internal static bool IsCurrency(string id)
        {
            if (string.IsNullOrEmpty(id) || id.Length > 256 || ObjectDB.instance == null) return false;
            string item = ItemId(id);
            var prefab = ObjectDB.instance.GetItemPrefab(item);
            var held = prefab == null ? null : prefab.GetComponent<ItemDrop>()?.m_itemData;
            // The prefab name must equal the id exactly, rejecting any lookup that returns a
            // differently named prefab.
            if (held == null || prefab.name != item) return false;
            var measured = held.Clone();
            measured.m_dropPrefab = prefab;
            return PassiveTree.RuneChest.Currency(measured);
        }

        internal static ShopOffer OfferFor(string item, TrialState state)
        {
            if (state == null || !IsCurrency(item)) return null;
            return ShopCatalogue.Offers.FirstOrDefault(offer =>
                offer.StockId == item
                && (offer.StockId == offer.Prefab || (offer.StockId == "mellarel.beyond.rune-recreation" && offer.Prefab == "PT_GreatRuneOfFate"))
                && ShopCatalogue.UnlockedForCharacter(offer, state.best, state.shopRiftTier,
                    state.LocalBossTier, state.prices) && state.prices.Quoted(offer)
                && state.prices.Get(offer) > 0);
        }
    }
}
