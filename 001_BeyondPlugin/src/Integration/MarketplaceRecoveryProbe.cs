/*
 * Decides, for one player identity, whether ledger evidence needs migration, must block recovery,
 * or is absent. The evidence is the files in a folder plus two raw records. Inspect builds one
 * scope from the identity and hands it, with the folder, to Primary for the legacy ledger files
 * and to Account for the account ledger files. The two verdicts are computed independently and
 * returned together. Each inspector first uses Siblings to confirm the directory holds only its
 * own expected files. It then parses the raw record and reads the files, cross-checking scope,
 * operation ids and proofs. Any exception type accepted by Expected becomes Blocked instead of
 * escaping.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Beyond.Plugin.Integration {
  // Bounded, read-only presence probe over the legacy and account ledger
  // folders.  It has no side effect, so it is freely re-callable.
  internal static class MarketplaceRecoveryProbe {
    internal static MarketplaceRecoveryDiscovery Inspect(
        string folder, string? legacyRaw, string? accountRaw,
        string origin, string steam, long character, string authority) {
      // Both Scoped overloads compare only Origin, SteamId, Character and Authority, so the second
      // constructor argument plays no part in either verdict.
      MarketplaceLedgerScope identity = new MarketplaceLedgerScope(
          origin, new string('a', 32),
          steam, character, authority);
      // Primary runs before Account but neither reads the other's result, so a Blocked legacy
      // verdict does not stop the account inspection.
      return new MarketplaceRecoveryDiscovery(
          Primary(folder, legacyRaw, identity),
          Account(folder, accountRaw, identity));
    }

    // True when the folder holds at least one entry; every entry is known,
    // safe, and a regular file.
    private static bool Siblings(params string[] paths) {
      // Every expected path is validated before the directory is touched, so a malformed or linked
      // path throws (and becomes Blocked in the callers) even when the directory is absent. The
      // directory comes from the first path, so at least one path must be passed and all must
      // share that parent.
      foreach (string path in paths) Check(path);
      string directory = Path.GetDirectoryName(paths[0])!;
      Check(directory);
      try {
        // A missing directory means no evidence and returns false; a path that exists but is not a
        // directory is treated as corrupt evidence and throws.
        if ((File.GetAttributes(directory) & FileAttributes.Directory) == 0)
          throw new InvalidDataException(
              "Marketplace evidence path is not a directory.");
      } catch (FileNotFoundException) {
        return false;
      } catch (DirectoryNotFoundException) {
        return false;
      }
      int seen = 0;
      foreach (string entry in Directory.EnumerateFileSystemEntries(
          directory)) {
        // Entries are matched by exact string against the expected paths, so those paths must be
        // built the way enumeration reports them. Example: intent and item files in a folder with
        // three expected paths give seen = 2 and true; any stray extra file throws.
        if (++seen > paths.Length || Array.IndexOf(paths, entry) < 0)
          throw new InvalidDataException(
              "Unknown marketplace evidence is retained.");
        Check(entry);
        if ((File.GetAttributes(entry) & FileAttributes.Directory) != 0)
          throw new InvalidDataException(
              "Marketplace evidence is not a file.");
      }
      // An existing but empty directory returns false, the same as a missing one.
      return seen != 0;
    }

    /// <summary>
    /// On Windows-style separators the legacy Windows rules run before the general ones; link
    /// rejection runs last on every platform. Failures surface only as exceptions, for the callers'
    /// filter.
    /// </summary>
    private static void Check(string path) {
      if (Path.DirectorySeparatorChar == '\\')
        RecoveryFilePaths.ValidateLegacyWindows(path);
      RecoveryFilePaths.Validate(path);
      StoragePathGuard.RejectLinks(path);
    }

    /// <summary>
    /// Filter for the two inspectors' catch blocks: these types and their subclasses
    /// (FileNotFoundException through IOException, ArgumentNullException through ArgumentException)
    /// become Blocked, and any other exception propagates out of Inspect.
    /// </summary>
    private static bool Expected(Exception error) =>
        error is IOException || error is InvalidDataException ||
        error is UnauthorizedAccessException ||
        error is ArgumentException || error is InvalidOperationException ||
        error is JsonException || error is OverflowException ||
        error is System.Security.SecurityException;  // RejectLinks

    /// <summary>
    /// Legacy scopes compare Authority verbatim.
    /// </summary>
    private static bool Scoped(
        MarketplaceLedgerScope scope, MarketplaceLedgerScope identity)
        => scope.Origin == identity.Origin &&
            scope.SteamId == identity.SteamId &&
            scope.Character == identity.Character &&
            scope.Authority == identity.Authority;

    /// <summary>
    /// The identity's authority goes through NormalizeAuthority before it is compared with the
    /// account scope's authority; the other three fields compare as they are.
    /// </summary>
    private static bool Scoped(
        MarketplaceAccountScope scope, MarketplaceLedgerScope identity)
        => scope.Origin == identity.Origin &&
            scope.SteamId == identity.SteamId &&
            scope.Character == identity.Character &&
            scope.Authority ==
                MarketplaceAccountScope.NormalizeAuthority(identity.Authority);

    // Legacy-owned primary evidence: any out-of-scope or mismatched intent,
    // result or pending item, or a legacy receipt without proof, is Blocked;
    // remaining files or an unacknowledged legacy receipt count as Migrated.
    private static MarketplaceRecoveryEvidence Primary(
        string folder, string? legacyRaw, MarketplaceLedgerScope identity) {
      // Siblings runs first, so a stray or malformed folder entry blocks before any file is
      // parsed.
      try {
        bool siblings = Siblings(
            MarketplaceLedgerFiles.IntentPath(folder),
            MarketplaceLedgerFiles.ResultPath(folder),
            MarketplaceLedgerFiles.ItemPath(folder));
        // A legacy receipt that parses but lacks proof or belongs to another identity blocks at
        // once; a parse failure that throws one of the expected types is caught as Blocked.
        MarketplaceLedgerReceipt? legacy = legacyRaw == null
            ? null : MarketplaceLedgerCodec.ReadReceipt(legacyRaw);
        if (legacy != null &&
            (!Scoped(legacy.Intent.Scope, identity) || legacy.Proof == null))
          return MarketplaceRecoveryEvidence.Blocked;
        MarketplaceLedgerIntent? intent = MarketplaceLedgerFiles.ReadIntent(folder);
        MarketplaceLedgerReceipt? result =
            MarketplaceLedgerFiles.ReadResult(folder);
        MarketplaceLedgerIntent? pending = MarketplaceLedgerFiles.ReadPendingItemIntent(folder);
        // Each clause alone blocks: any record outside the identity; a result without a proven
        // legacy receipt whose intent and checkpoint hash it repeats; an intent or pending item
        // differing from the legacy intent, unless the receipt is acknowledged and the sequence
        // lies above its frontier; or a pending item differing from the intent. Example:
        // acknowledged legacy with Frontier 5 tolerates a different intent at sequence 6 but
        // blocks one at sequence 5.
        if ((intent != null && !Scoped(intent.Scope, identity)) ||
            (result != null && !Scoped(result.Intent.Scope, identity)) ||
            (pending != null && !Scoped(pending.Scope, identity)) ||
            (result != null && (legacy?.Proof == null ||
                !result.Intent.Matches(legacy.Intent) ||
                result.Proof?.CheckpointHash !=
                    legacy.Proof.CheckpointHash)) ||
            (legacy != null && intent != null && !intent.Matches(legacy.Intent) &&
                (!legacy.Acknowledged || intent.Sequence <= legacy.Frontier)) ||
            (pending != null && intent != null && !pending.Matches(intent)) ||
            (pending != null && legacy != null &&
                !pending.Matches(legacy.Intent) &&
                (!legacy.Acknowledged || pending.Sequence <= legacy.Frontier)))
          return MarketplaceRecoveryEvidence.Blocked;
        // An item file that yields no pending intent, with neither an intent nor a legacy receipt
        // to explain it, blocks.
        if (MarketplaceLedgerFiles.HasItem(folder) &&
            pending == null && intent == null && legacy == null)
          return MarketplaceRecoveryEvidence.Blocked;
        // None only when the folder holds no ledger files and any legacy receipt is already
        // acknowledged; otherwise there is something to migrate.
        return (!siblings && (legacy == null || legacy.Acknowledged))
            ? MarketplaceRecoveryEvidence.None
            : MarketplaceRecoveryEvidence.Migrated;
      } catch (Exception fault) when (Expected(fault)) {
        return MarketplaceRecoveryEvidence.Blocked;
      }
    }

    // Account-owned sibling evidence only, independent of the legacy folder.
    private static MarketplaceRecoveryEvidence Account(string folder,
        string? accountRaw, MarketplaceLedgerScope identity) {
      // Four account files may sit side by side; any other entry throws inside Siblings and
      // becomes Blocked.
      try {
        bool siblings = Siblings(
            MarketplaceAccountLedgerFiles.IntentPath(folder),
            MarketplaceAccountLedgerFiles.BindingPath(folder),
            MarketplaceAccountLedgerFiles.ResultPath(folder),
            MarketplaceAccountLedgerFiles.CompletionPath(folder));
        bool retained = false;
        MarketplaceAccountReceipt? resident = null;
        MarketplaceAccountFence? snapshot = null;
        MarketplaceAccountRejectedFence? rejected = null;
        // The raw account record is tried as a fence, then as a rejected fence, then as a receipt;
        // the first form that parses is used and must belong to the identity. Only a receipt
        // carrying both proof and binding becomes the resident baseline and marks the record as
        // retained evidence.
        if (accountRaw != null) {
          MarketplaceAccountFence? fence;
          if (MarketplaceAccountLedgerCodec.TryReadFence(accountRaw, out fence)) {
            snapshot = fence;
            if (!Scoped(fence!.Scope, identity))
              return MarketplaceRecoveryEvidence.Blocked;
          } else {
            MarketplaceAccountRejectedFence? refused;
            if (MarketplaceAccountLedgerCodec.TryReadRejected(
                accountRaw, out refused)) {
              rejected = refused;
              if (!Scoped(refused!.Scope, identity))
                return MarketplaceRecoveryEvidence.Blocked;
            } else {
              MarketplaceAccountReceipt receipt =
                  MarketplaceAccountLedgerCodec.ReadReceipt(accountRaw);
              if (!Scoped(receipt.Intent.Scope, identity) || receipt.Proof == null ||
                  receipt.Binding == null)
                return MarketplaceRecoveryEvidence.Blocked;
              retained = true;
              resident = receipt;
            }
          }
        }
        MarketplaceAccountIntent? intent =
            MarketplaceAccountLedgerFiles.ReadIntent(folder);
        MarketplaceAccountBinding? binding =
            MarketplaceAccountLedgerFiles.ReadBinding(folder);
        MarketplaceAccountReceipt? result =
            MarketplaceAccountLedgerFiles.ReadResult(folder);
        MarketplaceAccountCompletion? done =
            MarketplaceAccountLedgerFiles.ReadCompletion(folder);
        // A completion for another identity blocks, as does any completion when there is no raw
        // account record at all.
        if (done != null && (!Scoped(done.Receipt.Intent.Scope, identity) ||
            // Only ever alongside its resident baseline, its fence, or an
            // account record that covers it.
            accountRaw == null ||
            (!done.Pairs(resident) && !done.Pairs(snapshot) &&
             !done.CoveredBy(accountRaw))))
          return MarketplaceRecoveryEvidence.Blocked;
        if ((intent != null && !Scoped(intent.Scope, identity)) ||
            (result != null && !Scoped(result.Intent.Scope, identity)))
          return MarketplaceRecoveryEvidence.Blocked;
        // When any present intent, binding or result carries the fence's operation id, the fence
        // alone decides: each present file must match it, and the binding, result and replay rules
        // further down are not applied.
        if (snapshot != null &&
            (intent?.OperationId == snapshot.OperationId ||
             binding?.OperationId == snapshot.OperationId ||
             result?.Intent.OperationId == snapshot.OperationId))
          return (intent != null && !snapshot.Matches(intent)) ||
              (binding != null && !snapshot.Matches(binding)) ||
              (result != null && !snapshot.Matches(result))
              ? MarketplaceRecoveryEvidence.Blocked
              : MarketplaceRecoveryEvidence.Migrated;
        // An intent for the rejected operation is accepted only if it matches the rejection and no
        // binding or result exists.
        if (rejected != null && intent?.OperationId == rejected.OperationId)
          return rejected.Matches(intent) && binding == null && result == null
              ? MarketplaceRecoveryEvidence.Migrated
              : MarketplaceRecoveryEvidence.Blocked;
        // Each clause alone blocks: a binding with no intent of its operation id; a result that is
        // service-acknowledged or retired, or does not repeat the resident receipt's intent and
        // checkpoint hash; a live resident receipt that disagrees with the intent, or with a
        // binding for its own operation; or an intent that the replay floor from resident, fence
        // and rejection forbids and that does not simply repeat the resident intent.
        if ((binding != null && (intent == null ||
                 binding.OperationId != intent.OperationId)) ||
            (result != null && (result.ServiceAcknowledged ||
                result.Retired || resident?.Proof == null ||
                !result.Intent.Matches(resident.Intent) ||
                result.Proof?.CheckpointHash !=
                    resident.Proof.CheckpointHash)) ||
            (resident != null && !resident.Retired && intent != null &&
                !resident.Intent.Matches(intent)) ||
            (resident != null && binding != null &&
                resident.Intent.OperationId == binding.OperationId &&
                resident.Binding?.Matches(binding) != true) ||
            (intent != null && !MarketplaceAccountReplay.Allows(
                MarketplaceAccountReplay.Floor(resident, snapshot, rejected),
                intent, binding) &&
                resident?.Intent.Matches(intent) != true))
          return MarketplaceRecoveryEvidence.Blocked;
        // A fence or rejection record with no files present yields None, because only sibling
        // files or a retained receipt count as migratable.
        return (siblings || retained)
            ? MarketplaceRecoveryEvidence.Migrated
            : MarketplaceRecoveryEvidence.None;
      } catch (Exception fault) when (Expected(fault)) {
        return MarketplaceRecoveryEvidence.Blocked;
      }
    }
  }
}
