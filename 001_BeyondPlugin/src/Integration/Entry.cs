/*
 * Holds a deserialized snapshot of shop prices, decides which offers it can quote and at what
 * price, and tracks which shop items the local player has discovered. ShopPrices.Get runs Quoted,
 * which runs SupportsOffer and then checks that the offer's tablet, trophy, boss or extended index
 * falls inside the matching array; an unquoted offer yields 0. ShopDiscovery keeps a revision
 * counter that changes when the local player's known items change, and Known, Allows and Stamp
 * test the player's known materials to filter offers and mark trial requests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Beyond.Core;
using Jotunn.Managers;
using Newtonsoft.Json;
using UnityEngine;

namespace Beyond.Plugin.Integration;

/// <summary>
/// Unknown JSON properties are collected in extra instead of being dropped, so they are written
/// back out when the snapshot is serialized again.
/// </summary>
[Serializable]
internal sealed class ShopPrices
{
    /// <summary>
    /// Only 8, 12 and 20 pass ValidStockLimit; 8 and 12 turn on the early-stock filtering in
    /// SupportsOffer.
    /// </summary>
    public int stockFloorLimit = 20;
    /// <summary>
    /// When this is 1, StockTab reads each offer's BalancedTab instead of its Tab.
    /// </summary>
    public int balanceStockRevision;
    /// <summary>
    /// Indexed by ShopOffer.PriceIndex; Contains rejects indices at or past its length and the
    /// ambiguous tail of a 226-entry array.
    /// </summary>
    public int[] extended = Array.Empty<int>();
    public int[] bossPrices = Array.Empty<int>();
    public int[] trophyPrices = Array.Empty<int>();
    public int[] tabletPrices = Array.Empty<int>();
    internal const int EarlyRiftJournalSchema = 8;
    /// <summary>
    /// Passes ValidStockLimit only together with early stock, and lets tab-0 simple runes and
    /// PT_RunicPunch through the early filter.
    /// </summary>
    public bool earlyTrialRunes;
    [JsonExtensionData]
    public Dictionary<string, Newtonsoft.Json.Linq.JToken> extra = new();

    /// <summary>
    /// Per-product base prices, read through Get(ShopProduct) for offers whose PriceIndex is
    /// negative.
    /// </summary>
    public int tin;
    public int copper;
    public int bronze;
    public int iron;
    public int surtlingCore;
    public int coreWood;
    public int fineWood;
    public int ancientBark;
    public int guck;
    public int silver;
    public int obsidian;
    public int crystal;
    public int simpleRunePacket;
    public int azurite;
    public int divineAzurite;
    public int corruptedAzurite;

    internal int StockTab(ShopOffer offer) =>
      balanceStockRevision == 1 ?
        offer.BalancedTab : offer.Tab;

    [JsonIgnore]
    internal bool ValidStockLimit =>
      stockFloorLimit is 8 or 12 or 20 &&
      (!earlyTrialRunes || EarlyStock);

    [JsonIgnore]
    internal bool EarlyStock => stockFloorLimit is 8 or 12;

    /// <summary>
    /// Takes the smallest of the configured limit, the ShopAccess floor for best, and the highest
    /// floor for bossTier; for example limit 12, access 15 and boss 10 gives 10.
    /// </summary>
    internal int StockFloor(int best, int bossTier) =>
      Math.Min(stockFloorLimit,
        Math.Min(ShopAccess.StockFloor(best),
          ServerBossProgression.HighestFloor(bossTier)));

    internal bool SupportsOffer(ShopOffer offer)
    {
      // A tablet offer needs all ten tablet prices and a price index equal to its tier minus one,
      // so tier 3 must use index 2.
      if (offer.Product == ShopProduct.Tablet)
        return HasTabletPrices && offer.TabletTier is >= 1 and <= 10 &&
          offer.TabletPriceIndex == offer.TabletTier - 1;
      // The empowered-tablet stock entry is refused whenever a full set of tablet prices is
      // present.
      if (offer.StockId == "mellarel.beyond.empowered-tablet" &&
        HasTabletPrices)
        return false;
      // Trophies pass at any stock limit. Without early stock everything else passes too; with it,
      // only the early rune exception or a non-rune, non-azurite, non-PT_ offer within the floor
      // limit and the legacy extended range gets through.
      return offer.Product == ShopProduct.Trophy || !EarlyStock ||
        (earlyTrialRunes && offer.Tab == 0 &&
          (offer.Product == ShopProduct.SimpleRune || offer.Prefab == "PT_RunicPunch")) ||
        StockTab(offer) <= stockFloorLimit &&
          offer.Product != ShopProduct.SimpleRune &&
          offer.Category != ShopCategory.Runes &&
          offer.Category != ShopCategory.Azurite &&
          (offer.PriceIndex < 0 || offer.PriceIndex < ShopQuoteRules.LegacyExtendedCount) &&
          !offer.Prefab.StartsWith("PT_", StringComparison.Ordinal);
    }

    /// <summary>
    /// Each dust price must lie in 0..1000000; unlike the array prices, zero is accepted here.
    /// </summary>
    [JsonIgnore]
    public bool ValidDust =>
      azurite is >= 0 and <= 1000000 && divineAzurite is >= 0 and
        <= 1000000 && corruptedAzurite is >= 0 and <= 1000000;

    [JsonIgnore]
    internal bool HasTabletPrices => tabletPrices != null && tabletPrices.Length == 10;

    /// <summary>
    /// An empty array means no tablet prices; otherwise there must be exactly ten, each in
    /// 1..1000000.
    /// </summary>
    [JsonIgnore]
    public bool ValidTablets =>
      tabletPrices != null && (tabletPrices.Length == 0 || HasTabletPrices &&
        tabletPrices.All(value => value is >= 1 and <= 1000000));

    [JsonIgnore]
    public bool ValidTrophies =>
      trophyPrices != null && (trophyPrices.Length == 0 ||
        trophyPrices.Length == TrophyShopRules.All.Count &&
        trophyPrices.All(value => value is >= 1 and <= 1000000));

    /// <summary>
    /// Accepts either eight prices or one price per NativeBossTrader packet.
    /// </summary>
    [JsonIgnore]
    public bool ValidBoss =>
      bossPrices != null && (bossPrices.Length == 0 ||
        (bossPrices.Length == 8 || bossPrices.Length == NativeBossTrader.Packets.Count) &&
        bossPrices.All(value => value is >= 1 and <= 1000000));

    /// <summary>
    /// Checks the offer's indices in the same priority as Get: tablet, then trophy, then boss, then
    /// extended. An offer with every index negative counts as quoted and is priced from the
    /// per-product fields.
    /// </summary>
    internal bool Quoted(ShopOffer offer) =>
      SupportsOffer(offer) && (offer.TabletPriceIndex >= 0 ?
        tabletPrices != null && offer.TabletPriceIndex < tabletPrices.Length :
          offer.TrophyPriceIndex >= 0 ? trophyPrices != null &&
            offer.TrophyPriceIndex < trophyPrices.Length :
            offer.BossPriceIndex >= 0 ? bossPrices != null &&
              offer.BossPriceIndex < bossPrices.Length :
                offer.PriceIndex < 0 ||
                  extended != null &&
                  ShopQuoteRules.Contains(offer.PriceIndex, extended.Length));

    public int Get(ShopOffer offer)
    {
      if (!Quoted(offer))
        return 0;
      if (offer.TabletPriceIndex >= 0)
        return tabletPrices[offer.TabletPriceIndex];
      if (offer.TrophyPriceIndex >= 0)
        return trophyPrices[offer.TrophyPriceIndex];
      if (offer.BossPriceIndex >= 0)
        return bossPrices[offer.BossPriceIndex];
      // Extended prices are used as stored. Otherwise tin, copper and bronze scale by Quantity, so
      // copper 5 with quantity 10 gives 50. checked makes an overflow throw instead of wrapping.
      int total = offer.PriceIndex >= 0 ?
        (offer.PriceIndex < extended.Length ? extended[offer.PriceIndex] :
          throw new InvalidOperationException(
            "Incomplete shop price snapshot.")) : checked(Get(offer.Product) *
            ((offer.Product is ShopProduct.Tin or ShopProduct.Copper or
              ShopProduct.Bronze) ? offer.Quantity : 1));
      // Rounds up: a total of 50 with divisor 3 gives (50+2)/3 = 17. Tablet, trophy and boss
      // prices return earlier and are never divided.
      return checked(total + offer.UnitPriceDivisor - 1) /
        offer.UnitPriceDivisor;
    }

    /// <summary>
    /// Any product not listed here throws ArgumentOutOfRangeException.
    /// </summary>
    public int Get(ShopProduct product) => product switch
    {
      ShopProduct.Tin => tin,
      ShopProduct.Copper => copper,
      ShopProduct.Bronze => bronze,
      ShopProduct.Iron => iron,
      ShopProduct.SurtlingCore => surtlingCore,
      ShopProduct.CoreWood => coreWood,
      ShopProduct.FineWood => fineWood,
      ShopProduct.AncientBark => ancientBark,
      ShopProduct.Guck => guck,
      ShopProduct.Silver => silver,
      ShopProduct.Obsidian => obsidian,
      ShopProduct.Crystal => crystal,
      ShopProduct.SimpleRune => simpleRunePacket,
      ShopProduct.Azurite => azurite,
      ShopProduct.DivineAzurite => divineAzurite,
      ShopProduct.CorruptedAzurite => corruptedAzurite,
      _ => throw new ArgumentOutOfRangeException(nameof(product))
    };
}

internal static class ShopDiscovery
{
    /// <summary>
    /// Incremented on each discovery change for the local player, so a stored copy that no longer
    /// matches shows that known items have changed.
    /// </summary>
    internal static int Revision { get; private set; }
    internal static void Invalidate(Player player)
    {
      // Changes to any other player leave the revision untouched.
      if (player == Player.m_localPlayer)
        ++Revision;
    }

    /// <summary>
    /// Requires a player with a nonzero ID. Tablets always count as known, and three stock IDs test
    /// named materials. Any other offer whose StockId differs from its Prefab is unknown; the rest
    /// look up the prefab's item name in ObjectDB, and a missing or empty name counts as unknown.
    /// </summary>
    internal static bool Known(Player player, ShopOffer offer) =>
      player != null && player.GetPlayerID() != 0L &&
        (offer.TabletTier > 0 ? true : offer.StockId ==
          "mellarel.beyond.rune-recreation" ?
            player.IsKnownMaterial("Rune of Recreation") : offer.StockId ==
            "mellarel.beyond.rune-mirroring" ?
              L.KnownTranslation("Rune of Mirroring", player.IsKnownMaterial) :
              offer.StockId == "mellarel.beyond.empowered-tablet" ?
                L.KnownTranslation("Empowered Rift", player.IsKnownMaterial) :
                offer.StockId != offer.Prefab ? false :
                ObjectDB.instance?.GetItemPrefab(offer.Prefab)?
                  .GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_name is
                  { Length: > 0 } known
                    && player.IsKnownMaterial(known));

    /// <summary>
    /// With onlySellDiscoveredItems off, every offer passes; with it on, the local player must know
    /// the offer.
    /// </summary>
    internal static bool Allows(Runtime.TrialState state, ShopOffer offer) =>
      !state.onlySellDiscoveredItems || Known(Player.m_localPlayer, offer);

    internal static void Stamp(Runtime.TrialRequest request)
    {
      // Clears the known item before the lookup, so a request with a missing or unknown offer
      // carries an empty value and not a stale one.
      request.shopDiscovery = 1;
      request.knownShopItem = "";
      // Anvil and rune-chest purchases find their offer through anvilOffer; every other kind looks
      // up the kind string itself.
      var offer = ShopCatalogue.ForRequest(request.kind is "buyanvil" or "buyrunechest" ?
        request.anvilOffer : request.kind);
      if (request.characterReady && offer != null && Known(Player.m_localPlayer, offer))
        request.knownShopItem = offer.StockId;
    }
}
