/*
 * Decides whether a stored Rift entry payment can be treated as a character's live transaction.
 * ExclusiveTransaction finds the single active operation for a character and requires it to be a
 * waiting Rift entry. Matches then checks that operation against a payment snapshot, the requested
 * world, character, run and amount, and the native account. Both signal refusal by returning empty
 * or false.
 */
namespace Beyond.Core;

using System.Collections.Generic;
using System.Globalization;

public readonly struct HubRiftPaymentSnapshot(long world, long character, string transaction,
    bool pending, int balance, long revision, string epoch, long dismissedBefore)
{
    /// <summary>
    /// The snapshot fields mirror the operation and account fields that Matches compares one by
    /// one.
    /// </summary>
    public readonly long World = world; public readonly long Character = character;
    public readonly long Revision = revision; public readonly long DismissedBefore = dismissedBefore;
    public readonly string Transaction = transaction; public readonly string Epoch = epoch;
    public readonly int Balance = balance;
    public readonly bool Pending = pending;
}

/// <summary>Pure rules for deciding whether a persisted Rift operation may become a live
/// player transaction. They deliberately know nothing about Unity or ES3.</summary>
public static class HubRiftPaymentReadiness
{
    public static string ExclusiveTransaction(IReadOnlyList<CommerceOperation> operations, string character)
    {
        if (operations == null || string.IsNullOrEmpty(character)) return "";
        CommerceOperation target = null;
        foreach (var operation in operations)
        {
            // A null entry voids the whole list rather than being skipped.
            if (operation == null) return "";
            // An operation counts as active while queued or waiting, or when done but unconfirmed,
            // unless a reset superseded it.
            var active= operation.character == character && !operation.resetSuperseded &&
                (operation.state is "queued" or "waiting" || operation.state=="done"&&!operation.confirmed);
            if (!active) continue;
            // Two active operations, or one that is not a waiting Rift entry, yield no
            // transaction. A lone queued entry is active but fails RiftEntry, so it also returns
            // empty.
            if (target != null || !RiftEntry(operation)) return "";
            target = operation;
        }
        return target?.id ?? "";
    }
    public static bool Matches(CommerceOperation operation, HubRiftPaymentSnapshot snapshot,
        long world, long character, string expectedRun, int expectedAmount, CharacterAccount nativeAccount)
    {
        // Balance, revision and epoch must match across snapshot, operation and native account.
        // The operation's revision must not be older than the account's dismissedBefore mark. The
        // character is compared numerically with the snapshot and as an invariant-culture string
        // with the operation.
        if (operation == null || nativeAccount == null || !RiftEntry(operation) ||
            !nativeAccount.Valid || world == 0 || character == 0 ||
            !System.Guid.TryParseExact(expectedRun, "N", out var requestedRun) || requestedRun == System.Guid.Empty ||
            expectedAmount <= 0 || !snapshot.Pending || snapshot.Transaction != operation.id ||
            snapshot.World != world || operation.world != world || snapshot.Character != character ||
            operation.character != character.ToString(CultureInfo.InvariantCulture) ||
            operation.run != expectedRun || operation.amount != expectedAmount || snapshot.Balance != operation.beforeBalance ||
            snapshot.Revision != operation.revision || snapshot.Epoch != operation.epoch ||
            snapshot.Balance != nativeAccount.balance || snapshot.Revision != nativeAccount.revision ||
            snapshot.Epoch != nativeAccount.epoch || snapshot.DismissedBefore != nativeAccount.dismissedBefore ||
            operation.revision < nativeAccount.dismissedBefore) return false;
        return true;
    }

    /// <summary>
    /// The source must be exactly "rift:entry:" followed by the same run string, so run and source
    /// cannot disagree. Floor 20, kind "entry", an empty product and zero quantity are all
    /// required.
    /// </summary>
    static bool RiftEntry(CommerceOperation operation) =>
        operation.Valid && System.Guid.TryParseExact(operation.id, "N", out var transaction) &&
        transaction != System.Guid.Empty && !operation.resetSuperseded && operation.state == "waiting" &&
        !operation.confirmed && operation.kind == "entry" && operation.floor == 20 &&
        System.Guid.TryParseExact(operation.run, "N", out var run) && run != System.Guid.Empty &&
        operation.source == "rift:entry:" + operation.run && operation.product.Length == 0 &&
        operation.quantity == 0;
}
