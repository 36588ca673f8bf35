/*
 * Checks, through caller-supplied accessors, that a registry entry can be cloned and given a
 * prefab binding or a shared definition without the clone and its source touching each other's
 * state. Clone snapshots the source's metadata, lets the delegates clone and bind, and compares
 * references and ordinal contents before and after each step. It throws a
 * MarketplaceRegistryDonorException with a specific failure code at the first difference.
 * ValidateSharedDefinition builds on Clone: it copies a donor, fits it with the source's shared
 * definition and runs the caller's validation, rechecking all three objects around each step.
 */
using System;
using System.Collections.Generic;

namespace Beyond.Plugin.Integration {
  /// <summary>
  /// Thrown for every failed review; Failure carries the code, the message includes its name, and
  /// handlers for InvalidOperationException also catch it.
  /// </summary>
  internal sealed class MarketplaceRegistryDonorException
      : InvalidOperationException {
    internal MarketplaceRegistryDonorFailure Failure { get; }

    internal MarketplaceRegistryDonorException(
        MarketplaceRegistryDonorFailure failure)
        : base("The registry donor cannot be reviewed (" + failure.ToString() +
              ").") => Failure = failure;
  }

  // Pure object-aliasing review for a prefab-scoped registry override: the
  // clone must own a separate metadata dictionary with unchanged contents,
  // keep the shared definition, and bind only the expected prefab.
  internal static class MarketplaceRegistryDonor {
    // The clone gets its own metadata dictionary; the prefab is bound only
    // once clone and source are verified unchanged, and clone metadata and
    // source metadata never alias.
    internal static TData Clone<TData, TPrefab>(
        TData original, TPrefab expected,
        Func<TData, TData> clone,
        Func<TData, TPrefab?> prefab,
        Action<TData, TPrefab> bind,
        Func<TData, IDictionary<string, string>?> metadata,
        Func<TData, object?> shared)
        where TData : class where TPrefab : class {
      // The source prefab must start unbound or already bound to the expected instance; any other
      // prefab is a conflict.
      if (original == null || expected == null)
        throw Error(MarketplaceRegistryDonorFailure.RegistryUnavailable);
      TPrefab? initialPrefab = prefab(original);
      if (initialPrefab != null && !ReferenceEquals(initialPrefab, expected))
        throw Error(MarketplaceRegistryDonorFailure.PrefabConflict);
      IDictionary<string, string> firstMetadata =
          metadata(original) ?? throw Error(
              MarketplaceRegistryDonorFailure.RegistryUnavailable);
      object originalShared = shared(original) ??
          throw Error(MarketplaceRegistryDonorFailure.RegistryUnavailable);
      // Contents are copied with an ordinal comparer before cloning, so later comparisons catch a
      // clone delegate that edits the source's dictionary in place.
      Dictionary<string, string> originalValues =
          new Dictionary<string, string>(firstMetadata, StringComparer.Ordinal);
      TData copy = clone(original);
      // A clone delegate that returns null or the source object itself counts as aliasing.
      if (copy == null || ReferenceEquals(copy, original))
        throw Error(MarketplaceRegistryDonorFailure.CloneAliased);
      IDictionary<string, string> copyMetadata =
          metadata(copy) ?? throw Error(
              MarketplaceRegistryDonorFailure.CloneChanged);
      if (ReferenceEquals(copyMetadata, firstMetadata))
        throw Error(MarketplaceRegistryDonorFailure.MetadataAliased);
      // Before binding, the copy must mirror the source: the same prefab reference (still unbound
      // if the source was), the same shared object, and equal metadata contents in a separate
      // dictionary.
      if (!ReferenceEquals(prefab(copy), initialPrefab) ||
          !ReferenceEquals(shared(copy), originalShared) ||
          !Same(copyMetadata, originalValues))
        throw Error(MarketplaceRegistryDonorFailure.CloneChanged);
      // The source must still hold the same dictionary instance with the snapshot contents.
      if (!ReferenceEquals(prefab(original), initialPrefab) ||
          !ReferenceEquals(shared(original), originalShared) ||
          !ReferenceEquals(metadata(original), firstMetadata) ||
          !Same(firstMetadata, originalValues))
        throw Error(MarketplaceRegistryDonorFailure.SourceChanged);
      // A source already bound to the expected prefab passes that binding to the copy, so bind
      // runs only for an unbound source. Example: source prefab null, metadata {"k":"v"}; the copy
      // arrives with a new {"k":"v"} and a null prefab, bind sets the prefab, and the final check
      // passes.
      if (initialPrefab == null) bind(copy, expected);
      // This final pass catches a bind delegate that fails to bind, binds the source, or swaps or
      // edits any dictionary or shared object.
      if (!ReferenceEquals(prefab(copy), expected) ||
          !ReferenceEquals(prefab(original), initialPrefab) ||
          !ReferenceEquals(shared(copy), originalShared) ||
          !ReferenceEquals(shared(original), originalShared) ||
          !ReferenceEquals(metadata(copy), copyMetadata) ||
          !ReferenceEquals(metadata(original), firstMetadata) ||
          !Same(copyMetadata, originalValues) ||
          !Same(firstMetadata, originalValues))
        throw Error(MarketplaceRegistryDonorFailure.SourceChanged);
      return copy;
    }

    internal static void ValidateSharedDefinition<TData, TPrefab, TShared>(
        TData donor, TData source, TPrefab expected, bool allowDetachedShared,
        Func<TData, TData> clone,
        Func<TData, TPrefab?> prefab,
        Action<TData, TPrefab> bind,
        Func<TData, IDictionary<string, string>?> metadata,
        Func<TData, TShared?> shared,
        Action<TData, TShared> bindShared,
        Action<TData> validate)
        where TData : class where TPrefab : class where TShared : class {
      // The source must be a different object and must already be bound to the expected prefab.
      if (ReferenceEquals(donor, source) ||
          !ReferenceEquals(prefab(source), expected)) {
        throw Error(MarketplaceRegistryDonorFailure.PrefabConflict);
      }
      TShared donorShared = shared(donor) ??
          throw Error(MarketplaceRegistryDonorFailure.RegistryUnavailable);
      TShared sourceShared = shared(source) ??
          throw Error(MarketplaceRegistryDonorFailure.RegistryUnavailable);
      // If both already share one definition object, the method returns without cloning or
      // validating.
      if (ReferenceEquals(donorShared, sourceShared)) return;
      // Differing definitions fail unless detachment is allowed; otherwise a copy of the donor is
      // fitted with the source's definition and validated, and that copy is never returned.
      if (!allowDetachedShared)
        throw Error(MarketplaceRegistryDonorFailure.SharedDefinitionMismatch);

      IDictionary<string, string> donorData =
          metadata(donor) ?? throw Error(
              MarketplaceRegistryDonorFailure.RegistryUnavailable);
      IDictionary<string, string> sourceData =
          metadata(source) ?? throw Error(
              MarketplaceRegistryDonorFailure.RegistryUnavailable);
      Dictionary<string, string> donorContents =
          new Dictionary<string, string>(donorData, StringComparer.Ordinal);
      Dictionary<string, string> sourceContents =
          new Dictionary<string, string>(sourceData, StringComparer.Ordinal);
      // Clone requires the donor to be unbound or bound to expected; the lambda only widens
      // TShared? to object? to fit Clone's signature.
      TData copy = Clone(donor, expected, clone, prefab, bind, metadata,
          value => shared(value));
      // Clone has already proven this value non-null.
      IDictionary<string, string> copyData = metadata(copy)!;
      if (ReferenceEquals(copy, source) || ReferenceEquals(copyData, sourceData))
        throw Error(MarketplaceRegistryDonorFailure.CloneAliased);

      // After bindShared, all three objects must be bound to expected. Donor and source must keep
      // their definitions while the copy holds the source's, every dictionary instance must be
      // unchanged, and the copy's contents must still equal the donor snapshot.
      void requireStable() {
        if (!ReferenceEquals(prefab(donor), expected) ||
            !ReferenceEquals(prefab(source), expected) ||
            !ReferenceEquals(prefab(copy), expected) ||
            !ReferenceEquals(shared(donor), donorShared) ||
            !ReferenceEquals(shared(source), sourceShared) ||
            !ReferenceEquals(shared(copy), sourceShared) ||
            !ReferenceEquals(metadata(donor), donorData) ||
            !ReferenceEquals(metadata(source), sourceData) ||
            !ReferenceEquals(metadata(copy), copyData) ||
            !Same(donorData, donorContents) ||
            !Same(sourceData, sourceContents) ||
            !Same(copyData, donorContents))
          throw Error(MarketplaceRegistryDonorFailure.SourceChanged);
      }

      bindShared(copy, sourceShared);
      requireStable();
      // Stability is checked on both sides of validate, so a validation delegate that mutates any
      // of the three objects fails as SourceChanged.
      validate(copy);
      requireStable();
    }

    private static bool Same(IDictionary<string, string> actual,
        Dictionary<string, string> expected) {
      // Equal counts, plus every actual key found in the ordinal snapshot with an ordinally equal
      // value, mean identical contents. Example: {a:1} against {a:1,b:2} fails on count, and {a:1}
      // against {a:2} fails on value.
      if (actual.Count != expected.Count) return false;
      foreach (KeyValuePair<string, string> item in actual) {
        if (!expected.TryGetValue(item.Key, out string? value) ||
            !string.Equals(item.Value, value, StringComparison.Ordinal))
          return false;
      }
      return true;
    }

    private static MarketplaceRegistryDonorException Error(
        MarketplaceRegistryDonorFailure failure) =>
        new MarketplaceRegistryDonorException(failure);
  }
}
