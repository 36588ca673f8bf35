/*
 * Clones a registry data object through caller-supplied accessors and throws a typed failure
 * whenever the clone or the source drifts. Clone requires a distinct copy with its own metadata
 * dictionary but the same prefab, shared object and metadata contents. It binds the expected
 * prefab when the source had none, and rechecks both objects after each step.
 * ValidateSharedDefinition accepts a donor that shares the very same shared object with the
 * source. Otherwise, when detached sharing is allowed, it clones the donor and attaches the
 * source's shared object to the copy. It then runs the caller's validation, with checks before and
 * after.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Beyond.Plugin.Integration;

/// <summary>
/// Reason carried by MarketplaceRegistryDonorException. Every value is raised by at least one check
/// below.
/// </summary>
internal enum MarketplaceRegistryDonorFailure
{
    RegistryUnavailable,

    CloneAliased,

    MetadataAliased,

    PrefabConflict,

    SharedDefinitionMismatch,

    SourceChanged,

    CloneChanged
}

/// <summary>
/// Derives from InvalidOperationException, so handlers for that type also catch it. The reason is
/// exposed through Failure and in the message.
/// </summary>
internal sealed class MarketplaceRegistryDonorException : InvalidOperationException
{
    internal MarketplaceRegistryDonorFailure Failure { get; }

    internal MarketplaceRegistryDonorException(MarketplaceRegistryDonorFailure failure)
        : base($"The registry donor cannot be reviewed ({failure}).")
    {
        Failure = failure;
    }
}

internal static class MarketplaceRegistryDonor
{
    /// <summary>
    /// Ordinal comparison of contents: with equal counts and each actual key found with an equal
    /// value, the two maps hold the same pairs.
    /// </summary>
    private static bool Same(IDictionary<string,string> actual,Dictionary<string,string>expected)
    {
        if(actual.Count!=expected.Count)return false;
        foreach(var pair in actual)if(!expected.TryGetValue(pair.Key,out var value)||!string.Equals(pair.Value,value,StringComparison.Ordinal))return false;
        return true;
    }

    private static MarketplaceRegistryDonorException Error(MarketplaceRegistryDonorFailure failure) => new(failure);

    /// <summary>
    /// Returns the clone with the expected prefab bound. It throws when the source prefab is
    /// neither null nor expected, or when any accessor reports a change.
    /// </summary>
    internal static TData Clone<TData,TPrefab>(TData? original, TPrefab? expected,
        Func<TData,TData> clone, Func<TData,TPrefab?> prefab,
        Action<TData,TPrefab> bind,
        Func<TData,IDictionary<string,string>?> metadata,
        Func<TData,object?> shared)
        where TData:class where TPrefab:class
    {
        if (original == null || expected == null)
            throw Error(MarketplaceRegistryDonorFailure.RegistryUnavailable);
        var originalPrefab = prefab(original);
        if (originalPrefab != null && originalPrefab != expected)
            throw Error(MarketplaceRegistryDonorFailure.PrefabConflict);

        // These are reference snapshots, and the contents copied next let in-place edits to the
        // source metadata be detected.
        var metadataSnapshot = metadata(original) ??
            throw Error(MarketplaceRegistryDonorFailure.RegistryUnavailable);
        var sharedSnapshot = shared(original) ??
            throw Error(MarketplaceRegistryDonorFailure.RegistryUnavailable);
        var metadataContents = new Dictionary<string,string>(
            metadataSnapshot, StringComparer.Ordinal);

        var catalogue = clone(original);
        if (catalogue == null || catalogue == original)
            throw Error(MarketplaceRegistryDonorFailure.CloneAliased);
        var copiedMetadata = metadata(catalogue) ??
            throw Error(MarketplaceRegistryDonorFailure.CloneChanged);
        // The clone must own a new metadata dictionary instead of sharing the source's instance.
        if (copiedMetadata == metadataSnapshot)
            throw Error(MarketplaceRegistryDonorFailure.MetadataAliased);
        if (prefab(catalogue) != originalPrefab ||
            shared(catalogue) != sharedSnapshot ||
            !Same(copiedMetadata, metadataContents))
            throw Error(MarketplaceRegistryDonorFailure.CloneChanged);
        if (prefab(original) != originalPrefab ||
            shared(original) != sharedSnapshot ||
            metadata(original) != metadataSnapshot ||
            !Same(metadataSnapshot, metadataContents))
            throw Error(MarketplaceRegistryDonorFailure.SourceChanged);

        // When the source already had a prefab, it equals expected because of the check above, so
        // no bind is needed.
        if (originalPrefab == null)
            bind(catalogue, expected);
        // After bind, only the clone's prefab may have changed. Every other accessor must still
        // return the snapshotted references and contents.
        if (prefab(catalogue) != expected || prefab(original) != originalPrefab ||
            shared(catalogue) != sharedSnapshot || shared(original) != sharedSnapshot ||
            metadata(catalogue) != copiedMetadata || metadata(original) != metadataSnapshot ||
            !Same(copiedMetadata, metadataContents) || !Same(metadataSnapshot, metadataContents))
            throw Error(MarketplaceRegistryDonorFailure.SourceChanged);
        return catalogue;
    }

    internal static void ValidateSharedDefinition<TData,TPrefab,TShared>(
        TData donor, TData source, TPrefab expected, bool allowDetachedShared,
        Func<TData,TData> clone, Func<TData,TPrefab?> prefab,
        Action<TData,TPrefab> bind,
        Func<TData,IDictionary<string,string>?> metadata,
        Func<TData,TShared?> shared,
        Action<TData,TShared> bindShared,
        Action<TData> validate)
        where TData:class where TPrefab:class where TShared:class
    {
        if (donor == source || prefab(source) != expected)
            throw Error(MarketplaceRegistryDonorFailure.PrefabConflict);
        var donorShared = shared(donor) ??
            throw Error(MarketplaceRegistryDonorFailure.RegistryUnavailable);
        var sourceShared = shared(source) ??
            throw Error(MarketplaceRegistryDonorFailure.RegistryUnavailable);

        // The same shared instance needs no clone and no validation.
        if (ReferenceEquals(donorShared, sourceShared))
            return;
        if (!allowDetachedShared)
            throw Error(MarketplaceRegistryDonorFailure.SharedDefinitionMismatch);

        var donorData = metadata(donor) ??
            throw Error(MarketplaceRegistryDonorFailure.RegistryUnavailable);
        var sourceData = metadata(source) ??
            throw Error(MarketplaceRegistryDonorFailure.RegistryUnavailable);
        var donorContents = new Dictionary<string,string>(donorData, StringComparer.Ordinal);
        var sourceContents = new Dictionary<string,string>(sourceData, StringComparer.Ordinal);
        // The lambda adapts the TShared accessor to the object-typed one Clone takes.
        var copy = Clone(donor, expected, clone, prefab, bind, metadata,
            value => shared(value));
        var copyData = metadata(copy)!;
        if (copy == source || ReferenceEquals(copyData, sourceData))
            throw Error(MarketplaceRegistryDonorFailure.CloneAliased);

        // check runs after the shared bind and again after validate, so validation cannot alter
        // the donor, the source or the copy unnoticed.
        bindShared(copy, sourceShared);
        check();
        validate(copy);
        check();

        // The copy's metadata is compared with the donor's contents, since that is what it was
        // cloned from.
        void check()
        {
            if (prefab(donor) != expected || prefab(source) != expected ||
                prefab(copy) != expected ||
                shared(donor) != donorShared || shared(source) != sourceShared ||
                shared(copy) != sourceShared ||
                metadata(donor) != donorData || metadata(source) != sourceData ||
                metadata(copy) != copyData || !Same(donorData, donorContents) ||
                !Same(sourceData, sourceContents) || !Same(copyData, donorContents))
                throw Error(MarketplaceRegistryDonorFailure.SourceChanged);
        }
    }
}
