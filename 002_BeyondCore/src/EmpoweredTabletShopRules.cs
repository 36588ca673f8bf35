using System;
using System.Globalization;

namespace Beyond.Core;

/// <summary>Pure retail-shop classification, tier mapping and purchase policy.</summary>
public static class EmpoweredTabletShopRules {
  public const string StockId = "mellarel.beyond.empowered-tablet";
  public const string CarrierId = "DragonEgg";
  public const int DefaultPrice = 1000;
  public const int MaximumTier = 10;
  const string TierPrefix = StockId + ".t";

  /// <summary>The stable dynamic stock ID for an exact purchasable tier.</summary>
  public static string TierStockId(int tier) {
    if (tier is < 1 or > MaximumTier) {
      throw new ArgumentOutOfRangeException(nameof(tier));
    }
    // Invariant culture keeps the digits culture-independent, so tier 3 always yields the prefix
    // followed by "3".
    return TierPrefix + tier.ToString(CultureInfo.InvariantCulture);
  }

  /// <summary>Accepts both the retired fixed ID and every exact tier ID.</summary>
  public static bool TryTier(string? stockId, out int tier) {
    tier = 0;
    // The fixed ID with no tier suffix is read as the top tier.
    if (stockId == StockId) {
      tier = MaximumTier;
      return true;
    }
    if (stockId is null || !stockId.StartsWith(TierPrefix, StringComparison.Ordinal)) {
      return false;
    }
    string suffix = stockId[TierPrefix.Length..];
    // NumberStyles.None rejects signs and spaces, and the round-trip comparison rejects leading
    // zeros, so ".t03" fails while ".t3" passes.
    if (!int.TryParse(suffix, NumberStyles.None, CultureInfo.InvariantCulture, out int parsed) ||
        parsed is < 1 or > MaximumTier || suffix != parsed.ToString(CultureInfo.InvariantCulture)) {
      return false;
    }
    tier = parsed;
    return true;
  }

  public static bool IsTablet(string? stockId) => TryTier(stockId, out _);

  /// <summary>Unlocks Tablet T once the highest Rift tier reaches T, capped at T10.</summary>
  public static bool Unlocked(int tabletTier, int highestRiftTier) {
    // A Rift tier above the cap still unlocks only up to T10; tier 0 or 11 is never unlocked.
    return tabletTier is >= 1 and <= MaximumTier &&
      tabletTier <= Math.Min(MaximumTier, highestRiftTier);
  }

  /// <summary>The current tier-scaled fixed retail price.</summary>
  public static int Price(int tier, int balanceRule,
      int entryRule = 1) {
    if (tier is < 1 or > MaximumTier) {
      throw new ArgumentOutOfRangeException(nameof(tier));
    }
    // The tier check runs first, so the price rule only ever sees tiers 1 to 10.
    return EntryPriceRules.RiftCoins(tier, balanceRule, entryRule);
  }

  public static bool Unlocked(bool personalBalrogDefeated) => personalBalrogDefeated;
}
