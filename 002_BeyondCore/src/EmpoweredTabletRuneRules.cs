using System;

namespace Beyond.Core;

/// <summary>Coordinates only the two magic runes' native target contracts.</summary>
public static class EmpoweredTabletRuneRules {
  /// <summary>Sanitizes the one-to-two row range at the transaction boundary.</summary>
  public static int FreshMagicCount(int nativeCount) {
    // Any native count below one becomes one and any above two becomes two, so 0 gives 1 and 5
    // gives 2.
    return Math.Clamp(nativeCount, 1, 2);
  }

  /// <summary>The native result count for one exact operation and row count.</summary>
  public static int ResultCount(EmpoweredTabletMagicOperation operation, int nativeCount) {
    int sanitizedNativeCount = FreshMagicCount(nativeCount);
    return operation switch {
      EmpoweredTabletMagicOperation.Enhance => 1,
      EmpoweredTabletMagicOperation.Reforge => sanitizedNativeCount,
      _ => throw new ArgumentOutOfRangeException(nameof(operation)),
    };
  }

  /// <summary>Validates the exact one-row Enhancement and unchanged-count Reforge output.</summary>
  public static bool ValidMagicResult(EmpoweredTabletMagicOperation operation, int expectedCount,
      EmpoweredRiftModifierData[] rows) {
    // Only rows whose id is a known tablet modifier count toward the expected number; the sole
    // extra row allowed is the tier intrinsic with a cleared corruption flag.
    if ((operation != EmpoweredTabletMagicOperation.Enhance &&
        operation != EmpoweredTabletMagicOperation.Reforge) || rows is null ||
        expectedCount != ResultCount(operation, expectedCount) || Array.FindAll(rows,
          row => row is not null && row.id is not null &&
            EmpoweredTabletRules.ById.ContainsKey(row.id)).Length != expectedCount ||
        !Array.TrueForAll(rows, row => row is not null && row.id is not null &&
          (EmpoweredTabletRules.ById.ContainsKey(row.id) ||
            row.id == EmpoweredTabletTierRules.IntrinsicId && row.values is { Length: 2 } &&
              row.values[1] == 0))) {
      return false;
    }

    string? reason;
    // The out reason is discarded; callers only receive the pass or fail result.
    return EmpoweredTabletRules.TryValidateModifiers(rows, 2, out reason);
  }
}
