/*
 * Keeps a per-character bank: account balances and a journal of transfers, held in the caller's
 * two lists and changed in place. The constructor rejects any journal that breaks the ledger's
 * rules. A transfer starts as "waiting" through TryAuthorize, which debits a withdrawal at once.
 * Settle then finishes it, crediting a deposit or refunding the unmoved part of a withdrawal, and
 * advances the account revision. Synchronize and Dismiss overwrite account state from outside.
 * Trim drops finished records. BankReceipt reads the "done:"/"settled:" receipt text that gives
 * the moved amount.
 */
using System;
using System.Collections.Generic;
using System.Linq;

#nullable enable

namespace Beyond.Core {
  /// <summary>
  /// Pure persistent banking contract. An authorized transfer settles at most once.
  /// Public responses contain only whole coins.
  /// </summary>
  public sealed class BankLedger {
    /// <summary>
    /// Upper bound on any balance; every credit path checks headroom against it before adding.
    /// </summary>
    public const int MaximumBalance = 1000000000; // whole coins
    private readonly List<BankAccount> _accounts;
    private readonly List<BankTransfer> _transfers;

    /// <summary>
    /// Takes ownership of both lists without copying, so later mutations are visible to the caller.
    /// Validation enforces these rules: unique character names and transaction ids, 32-hex-digit
    /// "N" GUID ids, only the four supported amounts, and a waiting transfer that has moved nothing
    /// and is unconfirmed. It also allows at most one waiting transfer per character and requires
    /// every transfer to have an account.
    /// </summary>
    public BankLedger(List<BankAccount> accounts, List<BankTransfer> transfers) {
      _accounts = accounts ?? throw new ArgumentNullException(nameof(accounts));
      _transfers = transfers ?? throw new ArgumentNullException(nameof(transfers));
      if (accounts.Any(a => a == null || string.IsNullOrEmpty(a.character) || a.balance < 0 || a.balance > MaximumBalance ||
                            a.revision < 0 || a.revision == long.MaxValue ||
                            a.dismissedBefore < 0 || a.dismissedBefore > a.revision) ||
          accounts.Select(a => a.character).Distinct(StringComparer.Ordinal).Count() != accounts.Count ||
          transfers.Any(t => t == null || string.IsNullOrEmpty(t.character) ||
                             !Guid.TryParseExact(t.transaction, "N", out _) || (t.kind != "deposit" && t.kind != "withdraw") ||
                             !SupportedAmount(t.amount) || t.revision < 0 || t.revision == long.MaxValue || t.beforeBalance < 0 || t.beforeBalance > MaximumBalance ||
                             (t.state != "waiting" && t.state != "settled") || t.moved < 0 || t.moved > t.amount ||
                             (t.kind == "deposit" && t.moved != 0 && t.moved != t.amount) ||
                             (t.state == "waiting" && (t.moved != 0 || t.confirmed)) ||
                             accounts.All(a => a.character != t.character)) ||
          transfers.Select(t => t.transaction).Distinct(StringComparer.Ordinal).Count() != transfers.Count ||
          transfers.Where(t => t.state == "waiting").GroupBy(t => t.character, StringComparer.Ordinal)
                   .Any(g => g.Count() > 1))
        throw new ArgumentException("Invalid bank ledger; preserve the original journal.");
      // Every waiting transfer must still have room to settle in full against its account.
      foreach (var transfer in transfers.Where(t => t.state == "waiting")) {
        // Example: a balance of 999,999,500 with a waiting 1000 transfer fails, because settling
        // could push the balance past MaximumBalance.
        if (accounts.All(a => a.character != transfer.character) || Balance(transfer.character) > MaximumBalance - transfer.amount)
          throw new ArgumentException("Invalid bank reservation headroom.");
      }
    }

    /// <summary>
    /// Unknown characters read as 0 for balance, revision and dismissal mark, with no account
    /// created.
    /// </summary>
    public int Balance(string character) => _accounts.Find(a => a.character == character)?.balance ?? 0;
    public long Revision(string character) => _accounts.Find(a => a.character == character)?.revision ?? 0;
    public long DismissedBefore(string character) => _accounts.Find(a => a.character == character)?.dismissedBefore ?? 0;

    /// <summary>
    /// The new dismissal mark must be strictly greater than the current one, which is 0 for an
    /// unknown character, so the first accepted value is 1. The revision must also be at least that
    /// mark.
    /// </summary>
    public bool Dismiss(string character, int balance, long revision, long dismissedBefore) {
      if (string.IsNullOrEmpty(character) || balance < 0 || balance > MaximumBalance || dismissedBefore <= DismissedBefore(character) ||
          revision < dismissedBefore || revision == long.MaxValue) return false;
      // Drops every transfer of the character, including a waiting one, so an authorized
      // withdrawal is not refunded; the given balance replaces the account state outright.
      _transfers.RemoveAll(t => t.character == character);
      var account = _accounts.Find(a => a.character == character);
      if (account == null) _accounts.Add(account = new BankAccount { character = character });
      account.balance = balance;
      account.revision = revision;
      account.dismissedBefore = dismissedBefore;
      return true;
    }

    public BankTransfer? Pending(string character) => _transfers.Find(t => t.character == character && t.state == "waiting");
    public BankTransfer? Find(string character, string transaction) => _transfers.Find(t => t.character == character && t.transaction == transaction);
    public static bool SupportedAmount(int amount) => amount == 100 || amount == 500 || amount == 1000 || amount == 2000;

    /// <summary>
    /// Refused while a transfer is waiting, so an outside balance cannot overwrite a pending debit.
    /// </summary>
    public bool Synchronize(string character, int balance, long revision) {
      if (string.IsNullOrEmpty(character) || balance < 0 || balance > MaximumBalance || revision < 0 || revision == long.MaxValue || Pending(character) != null) return false;
      var account = _accounts.Find(a => a.character == character);
      // Only an older revision is rejected; an equal revision may overwrite the balance again.
      if (account != null && revision < account.revision) return false;
      if (account == null) _accounts.Add(account = new BankAccount { character = character });
      account.balance = balance;
      account.revision = revision;
      return true;
    }

    /// <summary>Authorize a single per-request amount. The idempotent request key replays without a
    /// second debit.</summary>
    public bool TryAuthorize(string character, string transaction, string kind, int amount,
                             out BankTransfer? transfer, out string reason) {
      transfer = null;
      reason = "Invalid bank request.";
      if (string.IsNullOrEmpty(character) || !Guid.TryParseExact(transaction, "N", out _) ||
          (kind != "deposit" && kind != "withdraw") || !SupportedAmount(amount)) return false;
      // The lookup spans all characters; a known id replays only with identical character, kind
      // and amount, and any mismatch fails with the generic reason.
      var prior = _transfers.Find(t => t.transaction == transaction);
      if (prior != null) {
        if (prior.character != character || prior.kind != kind || prior.amount != amount) return false;
        transfer = prior; reason = ""; return true;
      }
      if (Pending(character) != null) {
        reason = "Finish the pending bank transfer first."; return false;
      }
      var account = _accounts.Find(a => a.character == character);
      int before = account?.balance ?? 0;
      // Settle sets revision to the transfer's revision plus one, and the constructor rejects
      // long.MaxValue, so this keeps that step in range.
      if (account != null && account.revision >= long.MaxValue - 1L) {
        reason = "Bank revision limit reached; preserve the account for recovery."; return false;
      }
      if (kind == "withdraw" && before < amount) { reason = "Not enough coins in your bank."; return false; }
      // Example: a balance of 999,999,500 cannot take a 1000 deposit. A deposit leaves the balance
      // untouched until Settle.
      if (kind == "deposit" && before > MaximumBalance - amount) { reason = "Bank balance limit reached."; return false; }
      if (account == null) _accounts.Add(account = new BankAccount { character = character });
      // A withdrawal is reserved up front; Settle refunds whatever the receipt says did not move.
      if (kind == "withdraw") account.balance -= amount;
      transfer = new BankTransfer {
        character = character, transaction = transaction, kind = kind, amount = amount,
        beforeBalance = before, revision = account.revision
      };
      _transfers.Add(transfer);
      reason = "";
      return true;
    }

    /// <summary>
    /// The moved amount must fit the transfer: at most the amount, and for deposits either 0 or all
    /// of it.
    /// </summary>
    public bool Settle(BankTransfer transfer, int moved) {
      if (!_transfers.Contains(transfer) || moved < 0 || moved > transfer.amount ||
          (transfer.kind == "deposit" && moved != 0 && moved != transfer.amount)) return false;
      // Replaying an already settled transfer succeeds only with the same moved amount and changes
      // nothing.
      if (transfer.state == "settled") return transfer.moved == moved;
      var account = _accounts.Find(a => a.character == transfer.character)
        ?? throw new InvalidOperationException("Missing bank account.");
      // Example: a 500 withdrawal with 300 moved refunds 200, so a balance of 1000 is 500 after
      // authorizing and 700 after settling.
      int delta = transfer.kind == "deposit" ? moved : transfer.amount - moved;
      // If the credit would exceed the limit, the transfer stays waiting and the account is
      // unchanged.
      if (account.balance > MaximumBalance - delta) return false;
      account.balance += delta;
      transfer.moved = moved;
      transfer.state = "settled";
      // Derived from the revision captured at authorization, not from the account's current
      // revision.
      account.revision = transfer.revision + 1;
      return true;
    }

    /// <summary>Drop settled, confirmed records of a character.</summary>
    public void Trim(string character) {
      // Copies to an array first because removing while enumerating the live list would throw.
      foreach (var old in _transfers.Where(t => t.character == character && t.state == "settled" && t.confirmed).ToArray())
        _transfers.Remove(old);
    }
  }

  /// <summary>Pure receipt parsing.</summary>
  public static class BankReceipt {
    /// <summary>Parse a receipt payload, accepting only bounded nonnegative moved amounts.</summary>
    public static bool TryResult(string receipt, out int moved) {
      // Example: "settled:500" gives payload "500"; any other prefix gives null and fails.
      string? payload = receipt.StartsWith("done:", StringComparison.Ordinal) ? receipt.Substring(5) :
        receipt.StartsWith("settled:", StringComparison.Ordinal) ? receipt.Substring(8) : null;
      moved = 0;
      // NumberStyles.None rejects signs, spaces and separators, so "-5" or " 5" fail, as do values
      // above 2000.
      return payload != null && int.TryParse(payload, System.Globalization.NumberStyles.None,
              System.Globalization.CultureInfo.InvariantCulture, out moved) && moved >= 0 && moved <= 2000;
    }

    /// <summary>A deposit moves either nothing or the exact amount. A withdrawal may move any part
    /// of the amount, including zero.</summary>
    public static bool ResolvesIntent(string receipt, string kind, int amount) =>
      (kind == "deposit" || kind == "withdraw") && BankLedger.SupportedAmount(amount) && TryResult(receipt, out int moved) &&
      moved <= amount && (kind == "withdraw" || moved == 0 || moved == amount);
  }
}
