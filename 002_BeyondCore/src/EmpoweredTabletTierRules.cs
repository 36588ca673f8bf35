/*
 * Encodes a Tablet's Rift tier as one intrinsic row holding the values [tier, corruption flag],
 * and reads that row back from a frozen snapshot. Valid sets the tier bounds for both writing and
 * reading. TryRead also folds a separate Uber row into the corruption flag. CorruptedTier raises a
 * corrupted tier by one or two steps.
 */
using System;
using System.Linq;

namespace Beyond.Core;

/// <summary>Shop-selected normal fresh tier with mirrored corruption above T10.</summary>
public static class EmpoweredTabletTierRules {
  public const string IntrinsicId = "tablet.rift-tier";
  public const string MetadataKey = "mellarel.beyond.tablet.tier";
  public const int MinimumTier = 1;
  public const int LegacyTier = 10;
  public const int MaximumFreshTier = 10;
  public const int MaximumTier = 12;

  public static bool Valid(int tier, bool corrupted) {
    // Fresh tiers run from 1 to 10 and corrupted tiers may reach 12, so tier 11 is valid only when
    // corrupted is true.
    return tier >= MinimumTier && tier <= (corrupted ? MaximumTier : MaximumFreshTier);
  }

  public static EmpoweredRiftModifierData Intrinsic(int tier, bool corrupted) {
    if (!Valid(tier, corrupted)) {
      throw new ArgumentOutOfRangeException(nameof(tier));
    }
    return new EmpoweredRiftModifierData {
      id = IntrinsicId,
      tier = 1,
      values = [tier, corrupted ? 1 : 0],
    };
  }

  /// <summary>Decodes the exact allow-listed tier marker and optional Uber corruption.</summary>
  public static bool TryRead(EmpoweredRiftSnapshot? snapshot, out int tier, out bool corrupted,
      out string reason) {
    // These defaults stand when no tier row exists: an unmarked snapshot reads as tier 10
    // uncorrupted, and a snapshot with only an Uber row reads as tier 10 corrupted.
    tier = LegacyTier;
    corrupted = false;
    if (snapshot is null) {
      reason = "A frozen Tablet baseline is required.";
      return false;
    }
    bool sawIntrinsic = false, sawUber = false;
    foreach (var row in snapshot.Modifiers) {
      if (row.Id == IntrinsicId) {
        // A second tier row, a tier other than 1, a value count other than two, a flag other than
        // 0 or 1, or an out-of-range tier rejects the whole snapshot.
        if (sawIntrinsic || row.Tier != 1 || row.Values.Count != 2 ||
            row.Values[1] is not (0 or 1) || !Valid(row.Values[0], row.Values[1] == 1)) {
          reason = "Unsupported Empowered Rift Tablet tier intrinsic.";
          return false;
        }
        sawIntrinsic = true;
        tier = row.Values[0];
        corrupted = row.Values[1] == 1;
        continue;
      }
      if (row.Id != "tablet.uber") {
        continue;
      }
      if (sawUber || row.Tier != 1 || row.Values.Count != 1 || row.Values[0] != 1) {
        reason = "Unsupported Uber Rift Tablet intrinsic.";
        return false;
      }
      sawUber = true;
    }
    // When an Uber row is present, an explicit tier row must carry the corruption flag itself;
    // without a tier row, the Uber row alone sets corrupted.
    if (sawUber && sawIntrinsic && !corrupted) {
      reason = "Uber Rift Tablet tier requires its native corruption flag.";
      return false;
    }
    corrupted |= sawUber;
    reason = "";
    return true;
  }

  public static bool MatchesTier(EmpoweredRiftSnapshot? snapshot, int tier) {
    return tier >= MinimumTier && TryRead(snapshot, out int actual, out _, out _) && tier == actual;
  }

  /// <summary>Exact bounded mirrored snapshot and tier-drop ceilings.</summary>
  public static int CorruptedTier(int tier, int gain) {
    if (!Valid(tier, true) || gain is < 1 or > 2) {
      throw new ArgumentOutOfRangeException();
    }
    // The result is capped at 12, so tier 11 with gain 2 gives 12, not 13.
    return Math.Min(MaximumTier, tier + gain);
  }
}
