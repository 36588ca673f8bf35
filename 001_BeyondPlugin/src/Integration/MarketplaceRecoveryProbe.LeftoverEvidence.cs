/*
 * Sorts leftover marketplace ledger evidence found at startup into Ready, Pending or Blocked,
 * separately for the item ledger and the account ledger. Inspect packs the caller's identity,
 * folder and raw receipt text into one Inputs value, runs the item check and then the account
 * check, and pairs their outcomes. Each check first uses Siblings to require that the folder holds
 * only that ledger's known files. It then parses the persisted receipt and the files, blocks on
 * any scope that differs from the caller's identity, and blocks again when the pieces disagree
 * with one another. Exceptions of the types listed in Expected become Blocked, and any other
 * exception propagates.
 */
using System;
using System.IO;
using Newtonsoft.Json;

namespace Beyond.Plugin.Integration;

/// <summary>
/// Startup may learn only permanent leftover evidence. It never mints receipts
/// and performs no recovery actions.
/// </summary>
internal static class MarketplaceRecoveryProbe
{
    /// <summary>
    /// Read-only bundle for one probe call, passed by in reference to Same, Inspect and
    /// InspectAccount.
    /// </summary>
    private readonly struct Inputs
    {
        public readonly string Folder;
        /// <summary>
        /// Persisted item receipt text. Null means there is no receipt, and every check that
        /// depends on it is skipped.
        /// </summary>
        public readonly string? LegacyRaw;
        /// <summary>
        /// Persisted account ledger text. It is parsed as a fence first, then as a rejected fence,
        /// then as a full receipt.
        /// </summary>
        public readonly string? AccountRaw;
        /// <summary>
        /// The Same overloads compare only Origin, SteamId, Character and Authority of this scope.
        /// </summary>
        public readonly MarketplaceLedgerScope Identity;

        public Inputs(
            MarketplaceLedgerScope identity,
            string folder,
            string? legacyRaw,
            string? accountRaw)
        {
            Identity = identity;
            Folder = folder;
            LegacyRaw = legacyRaw;
            AccountRaw = accountRaw;
        }
    }

    /// <summary>Reads only regular, non-linked files.</summary>
    internal static MarketplaceRecoveryDiscovery Inspect(
        string folder,
        string? legacyRaw,
        string? accountRaw,
        string origin,
        string steam,
        long character,
        string authority)
    {
        var inputs = new Inputs(new MarketplaceLedgerScope(
            origin,
            new string('a', 32),
            steam,
            character,
            authority), folder, legacyRaw, accountRaw);
        // The two ledgers are inspected independently, so a Blocked item outcome does not skip the
        // account check.
        var legacy = Inspect(inputs);
        var account = InspectAccount(inputs);
        return new MarketplaceRecoveryDiscovery(legacy, account);
    }

    /// <summary>
    /// Returns false when the first path's folder is missing and also when it is empty. Returns
    /// true when it holds entries that are all among the given paths. An unknown, linked or
    /// directory entry throws InvalidDataException, which callers turn into Blocked. Example: given
    /// three paths and a folder holding only the intent and result files, count ends at 2 and the
    /// result is true.
    /// </summary>
    private static bool Siblings(params string[] paths)
    {
        foreach (var path in paths) Check(path);
        var folder = Path.GetDirectoryName(paths[0])!;
        Check(folder);
        try
        {
            // A missing folder raises FileNotFound or DirectoryNotFound, and this is read as no
            // evidence rather than an error.
            if ((File.GetAttributes(folder) &
                FileAttributes.Directory) == 0) throw new
                InvalidDataException("Marketplace evidence path is not a directory.");
        }
        catch (FileNotFoundException) { return false; }
        catch (DirectoryNotFoundException) { return false; }
        var count = 0;
        foreach (var item in Directory.EnumerateFileSystemEntries(folder))
        {
            // Enumerated entries are built from the folder string, so they match the list only if
            // the callers' paths use that same form.
            if (++count > paths.Length || Array.IndexOf(paths, item) < 0)
                throw new InvalidDataException(
                    "Unknown marketplace evidence is retained.");
            Check(item);
            if ((File.GetAttributes(item) & FileAttributes.Directory) != 0)
                throw new InvalidDataException(
                    "Marketplace evidence is not a file.");
        }
        return count != 0;
    }

    /// <summary>
    /// Check returns nothing, so each of these validations can reject a path only by throwing. The
    /// Windows legacy rules run first, and only on backslash systems.
    /// </summary>
    private static void Check(string path)
    {
        if (Path.DirectorySeparatorChar == '\\')
            RecoveryFilePaths.ValidateLegacyWindows(path);
        RecoveryFilePaths.Validate(path);
        StoragePathGuard.RejectLinks(path);
    }

    /// <summary>
    /// Exception types that count as unreadable or inconsistent evidence. Any other type escapes
    /// the probe.
    /// </summary>
    private static bool Expected(Exception error) =>
        error is IOException or InvalidDataException or
            UnauthorizedAccessException or ArgumentException or
            InvalidOperationException or JsonException or OverflowException or
            System.Security.SecurityException;

    private static bool Same(MarketplaceLedgerScope scope, in Inputs inputs) =>
        scope.Origin == inputs.Identity.Origin &&
        scope.SteamId == inputs.Identity.SteamId &&
        scope.Character == inputs.Identity.Character &&
        scope.Authority == inputs.Identity.Authority;

    /// <summary>
    /// Unlike the item scope, the account scope compares Authority against the normalized form of
    /// the caller's value.
    /// </summary>
    private static bool Same(MarketplaceAccountScope scope, in Inputs inputs) =>
        scope.Origin == inputs.Identity.Origin &&
        scope.SteamId == inputs.Identity.SteamId &&
        scope.Character == inputs.Identity.Character &&
        scope.Authority == MarketplaceAccountScope.NormalizeAuthority(
            inputs.Identity.Authority);

    private static MarketplaceRecoveryEvidence Inspect(in Inputs inputs)
    {
        try
        {
            // files is true when any of the intent, result or item files remains.
            var files = Siblings(
                MarketplaceLedgerFiles.IntentPath(inputs.Folder),
                MarketplaceLedgerFiles.ResultPath(inputs.Folder),
                MarketplaceLedgerFiles.ItemPath(inputs.Folder));
            MarketplaceLedgerReceipt? legacy = inputs.LegacyRaw == null ? null :
                MarketplaceLedgerCodec.ReadReceipt(inputs.LegacyRaw);
            // A receipt for another identity, or one without proof, blocks.
            if (legacy != null && (!Same(legacy.Intent.Scope, inputs) || legacy.Proof == null))
                return MarketplaceRecoveryEvidence.Blocked;
            var intent = MarketplaceLedgerFiles.ReadIntent(inputs.Folder);
            var result = MarketplaceLedgerFiles.ReadResult(inputs.Folder);
            var pending = MarketplaceLedgerFiles.ReadPendingItemIntent(
                inputs.Folder);
            if ((intent != null && !Same(intent.Scope, inputs)) ||
                (result != null && !Same(result.Intent.Scope, inputs)) ||
                (pending != null && !Same(pending.Scope, inputs)))
                return MarketplaceRecoveryEvidence.Blocked;
            // Blocks when a result file lacks a proven receipt with a matching intent and an equal
            // checkpoint hash. It also blocks when the intent file or the pending item intent
            // differs from the receipt's intent, unless the receipt is acknowledged and the newer
            // sequence is past its frontier. A pending item intent that disagrees with the intent
            // file blocks too. Example: an acknowledged receipt with frontier 5 accepts a
            // different intent at sequence 6 but blocks at sequence 5.
            if (result != null && (legacy?.Proof == null ||
                !result.Intent.Matches(legacy.Intent) ||
                result.Proof?.CheckpointHash != legacy.Proof.CheckpointHash) ||
                (legacy != null && intent != null &&
                !intent.Matches(legacy.Intent) &&
                (!legacy.Acknowledged || intent.Sequence <= legacy.Frontier)) ||
                (pending != null && intent != null &&
                !pending.Matches(intent) || pending != null && legacy != null &&
                !pending.Matches(legacy.Intent) &&
                (!legacy.Acknowledged || pending.Sequence <=
                 legacy.Frontier)))
                return MarketplaceRecoveryEvidence.Blocked;
            // An item file with no pending intent, intent or receipt to explain it blocks.
            if (MarketplaceLedgerFiles.HasItem(inputs.Folder) && pending == null &&
                intent == null && legacy == null)
                return MarketplaceRecoveryEvidence.Blocked;
            // Example: no files and no receipt gives Ready; an unacknowledged receipt alone gives
            // Pending.
            return files || (legacy != null && !legacy.Acknowledged) ?
                MarketplaceRecoveryEvidence.Pending : MarketplaceRecoveryEvidence.Ready;
        }
        catch (Exception error) when (Expected(error))
        {
            return MarketplaceRecoveryEvidence.Blocked;
        }
    }
    /// <summary>
    /// Account ledger check. The raw text can act as a fence, a rejected fence or a full receipt,
    /// and each form sets which of the leftover files can be explained.
    /// </summary>
    private static MarketplaceRecoveryEvidence InspectAccount(in Inputs inputs)
    {
        try
        {
            var files = Siblings(
                MarketplaceAccountLedgerFiles.IntentPath(inputs.Folder),
                MarketplaceAccountLedgerFiles.BindingPath(inputs.Folder),
                MarketplaceAccountLedgerFiles.ResultPath(inputs.Folder),
                MarketplaceAccountLedgerFiles.CompletionPath(inputs.Folder));
            // Set only when the raw text is a full receipt, and it forces Pending at the end.
            var recorded = false;
            MarketplaceAccountReceipt? legacyAccounts = null;
            MarketplaceAccountFence? accountFence = null;
            MarketplaceAccountRejectedFence? rejectedAccountFence = null;
            if (inputs.AccountRaw != null)
            {
                if (MarketplaceAccountLedgerCodec.TryReadFence(
                    inputs.AccountRaw, out var fence)) {
                    accountFence = fence;
                    if (!Same(fence.Scope, inputs))
                        return MarketplaceRecoveryEvidence.Blocked;
                } else if (MarketplaceAccountLedgerCodec.TryReadRejected(
                    inputs.AccountRaw, out var rejected)) {
                    rejectedAccountFence = rejected;
                    if (!Same(rejected.Scope, inputs))
                        return MarketplaceRecoveryEvidence.Blocked;
                }
                else
                {
                    // Text that is neither fence form falls through to here, and an Expected
                    // exception from parsing yields Blocked.
                    legacyAccounts = MarketplaceAccountLedgerCodec.ReadReceipt(
                        inputs.AccountRaw);
                    // A full receipt must carry both a proof and a binding.
                    if (!Same(legacyAccounts.Intent.Scope, inputs) ||
                        legacyAccounts.Proof == null ||
                        legacyAccounts.Binding == null)
                        return MarketplaceRecoveryEvidence.Blocked;
                    recorded = true;
                }
            }
            var accountIntent = MarketplaceAccountLedgerFiles.ReadIntent(
                inputs.Folder);
            var accountBinding = MarketplaceAccountLedgerFiles.ReadBinding(
                inputs.Folder);
            var accountResult = MarketplaceAccountLedgerFiles.ReadResult(
                inputs.Folder);
            var accountCompletion = MarketplaceAccountLedgerFiles.ReadCompletion(
                inputs.Folder);
            // A completion file needs matching scope and some account text. It must also pair with
            // the receipt or the fence, or be covered by the raw text.
            if (accountCompletion != null && (!Same(
                accountCompletion.Receipt.Intent.Scope, inputs) ||
                inputs.AccountRaw == null || !accountCompletion.Pairs(
                    legacyAccounts) && !accountCompletion.Pairs(accountFence) &&
                !accountCompletion.CoveredBy(inputs.AccountRaw)))
                return MarketplaceRecoveryEvidence.Blocked;
            if ((accountIntent != null &&
                !Same(accountIntent.Scope, inputs)) ||
                (accountResult != null &&
                !Same(accountResult.Intent.Scope, inputs)))
                return MarketplaceRecoveryEvidence.Blocked;
            if (accountFence != null)
            {
                // When any leftover file carries the fence's operation, the outcome is decided
                // here. It is Blocked if any present file disagrees with the fence, and Pending
                // otherwise.
                if (accountIntent?.OperationId == accountFence.OperationId ||
                    accountBinding?.OperationId == accountFence.OperationId ||
                    accountResult?.Intent.OperationId == accountFence.OperationId)
                    return (accountIntent != null &&
                        !accountFence.Matches(accountIntent)) ||
                        (accountBinding != null &&
                        !accountFence.Matches(accountBinding)) ||
                        (accountResult != null &&
                        !accountFence.Matches(accountResult)) ?
                        MarketplaceRecoveryEvidence.Blocked :
                        MarketplaceRecoveryEvidence.Pending;
            }
            if (rejectedAccountFence != null)
            {
                // A rejected fence for the intent's operation accepts only a matching intent with
                // no binding and no result.
                if (accountIntent?.OperationId == rejectedAccountFence.OperationId)
                    return rejectedAccountFence.Matches(accountIntent) &&
                        accountBinding == null && accountResult == null ?
                        MarketplaceRecoveryEvidence.Pending :
                        MarketplaceRecoveryEvidence.Blocked;
            }

            // A binding needs an intent with the same operation. A result must be unacknowledged
            // and not retired, and must be backed by a proven receipt whose intent and checkpoint
            // hash match.
            if ((accountBinding != null && (accountIntent == null ||
                accountBinding.OperationId != accountIntent.OperationId)) ||
                (accountResult != null && (accountResult.ServiceAcknowledged ||
                    accountResult.Retired || legacyAccounts?.Proof == null ||
                    !accountResult.Intent.Matches(legacyAccounts.Intent) ||
                    accountResult.Proof?.CheckpointHash !=
                        legacyAccounts.Proof.CheckpointHash)))
                return MarketplaceRecoveryEvidence.Blocked;
            // A legacy result receipt mapping to a newer account intent means
            // authority may already be acknowledged.
            if (legacyAccounts != null && !legacyAccounts.Retired &&
                accountIntent != null && !legacyAccounts.Intent.Matches(
                accountIntent))
                return MarketplaceRecoveryEvidence.Blocked;
            // For the same operation, a receipt without a binding also blocks, because the
            // null-conditional comparison is then not true.
            if (legacyAccounts != null && accountBinding != null &&
                legacyAccounts.Intent.OperationId ==
                    accountBinding.OperationId &&
                legacyAccounts.Binding?.Matches(accountBinding) != true)
                return MarketplaceRecoveryEvidence.Blocked;
            // The intent must pass the replay floor derived from the receipt and the fences,
            // unless it matches the receipt's own intent.
            if (accountIntent != null && !MarketplaceAccountReplay.Allows(
                MarketplaceAccountReplay.Floor(legacyAccounts, accountFence,
                    rejectedAccountFence), accountIntent,
                accountBinding) && legacyAccounts?.Intent.Matches(
                    accountIntent) != true)
                return MarketplaceRecoveryEvidence.Blocked;

            return files || recorded ?
                MarketplaceRecoveryEvidence.Pending :
                MarketplaceRecoveryEvidence.Ready;
        }
        catch (Exception error) when (Expected(error))
        {
            return MarketplaceRecoveryEvidence.Blocked;
        }
    }
}
