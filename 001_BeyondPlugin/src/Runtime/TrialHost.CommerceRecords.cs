/*
 * Reconciles each character's coin commerce operations in the host journal with the results and
 * confirmations its client reports, and periodically retires finished records. ReconcileCommerce
 * picks the next operation for a ready character, declines epoch-bound work that a character reset
 * made obsolete, authorizes against a bank snapshot and sends it. HandleCommerce applies the
 * client's answer and saves the journal, restoring in-memory fields when a save throws.
 * TickCompletedRecords runs at most once a second, rotating through characters and removing small
 * batches of settled openings, transfers, admissions and commerce. Closed rift combat journals are
 * retired only when ClosedRiftFunding shows the run's entry and refund operations settled
 * consistently.
 */
using Beyond.Core;
using Beyond.Plugin.Integration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Beyond.Plugin.Runtime;

internal sealed partial class TrialHost
{
    /// <summary>
    /// Drives one character's commerce forward by one step; HandleCommerce calls it again after
    /// each confirmation, so operations are sent and settled one at a time.
    /// </summary>
    private void ReconcileCommerce(Member member)
    {
        // Nothing is done while a reset epoch is pending, the character isn't ready, or a
        // dismissal save for this character is still outstanding.
        if (member.ResetEpoch.Length > 0 || !member.CharacterReady ||
            _dismissalSavePending.Contains(member.Character))
            return;
        ReconcileClearProgress(member);
        ReconcileRiftRefund(member);
        ReconcileTraderRefund(member);
        // Local predicate handed to RiftClearCommerceOrder.Select; only rift boss rewards can be
        // deferred, and without a rift walk service they are held back rather than sent.
        bool RiftCommerceDeferred(CommerceOperation operation)
        {
            if (operation.kind != "reward" ||
                !operation.source.StartsWith("rift:boss:", StringComparison.Ordinal))
                return false;
            RiftWalkService walk = BeyondPlugin.Instance?.RiftWalk;
            return walk == null || walk.DeferClearCommerce(operation);
        }
        if (member.CharacterReady)
        {
            CharacterAccount current = new()
            { epoch = member.CharacterEpoch, fullReset = member.FullReset };
            bool changed = false;
            // Queued or waiting operations whose epoch the current character no longer accepts are
            // declined and flagged as superseded but kept in the journal; the query is
            // materialized before the loop changes their state.
            foreach (CommerceOperation reset in _journal.Data.commerce.Where(o =>
                        o.character == member.Character && !o.resetSuperseded &&
                        o.EpochBound && o.state is "queued" or "waiting" &&
                        !o.AcceptsEpoch(current)).ToArray())
            {
                reset.state = "declined";
                reset.resetSuperseded = true;
                changed = true;
                _log.LogInfo("Character reset superseded the old reward/statistic authorization; exact evidence retained: " +
                    reset.id);
            }
            if (changed) _journal.Save(false);
        }
        CommerceOperation selected = RiftClearCommerceOrder.Select(
            _journal.Data.commerce, member.Character, RiftCommerceDeferred);
        // An operation that is already waiting or done is resent as it stands, with no new bank
        // checks or authorization.
        if (selected is { state: "done" or "waiting" })
        {
            SendCommerce(member, selected);
            return;
        }
        // New authorization needs a ready character, an unblocked bank and no pending bank
        // transfer for that character.
        if (!member.CharacterReady || member.BankBlocked ||
            Bank.Pending(member.Character) != null || selected == null)
            return;
        // An entry payment whose key opening, trader payment and rift payment are all no longer
        // current is declined instead of being charged.
        if (selected.kind == "entry" &&
            !IsCurrentOpening(selected.id) &&
            !IsCurrentTraderPayment(selected.id) &&
            BeyondPlugin.Instance?.RiftWalk?.IsCurrentPayment(selected.id) != true)
        {
            selected.state = "declined";
            _journal.Save(false);
            return;
        }
        // Authorization is checked against this snapshot of balance, revision, epoch and reset
        // state taken from the member.
        CharacterAccount account = new()
        {
            balance = member.BankBalance,
            revision = member.BankRevision,
            epoch = member.CharacterEpoch,
            fullReset = member.FullReset,
            HighestRiftTier = member.HighestRiftTier
        };
        // On failure the operation stays as it is and is tried again on a later reconcile.
        if (!selected.Authorize(account))
        {
            Tell(member.Peer, L.Wire("Bank reward is retained until account space/recovery is available."));
            return;
        }
        // The authorized state is saved before the client is told, so the journal already holds it
        // when a result comes back.
        _journal.Save(true);
        SendState(member);
        SendCommerce(member, selected);
    }

    /// <summary>
    /// Returns false only for request kinds it does not handle; true means the request was
    /// consumed, even when it was ignored. The lookup matches only operations of the member's own
    /// character.
    /// </summary>
    private bool HandleCommerce(Member member, TrialRequest request)
    {
        if (request.kind is not "commerceresult" and not "commerceconfirmed") return false;
        CommerceOperation operation = _journal.Data.commerce.Find(o =>
            o.id == request.transaction && o.character == member.Character);
        if (operation == null || operation.resetSuperseded) return true;
        if (request.kind == "commerceconfirmed")
        {
            // A confirmation counts only for an operation already marked done.
            if (operation.state != "done") return true;
            // Previous flag values are kept so memory can be put back in step with the journal if
            // AcceptCharacter or the save throws.
            bool confirmed = operation.confirmed;
            operation.confirmed = true;
            KeyOpeningRecord opening = _journal.Data.keyOpenings.Find(r =>
                r.coinPayment && r.transaction == operation.id && r.state == "opened");
            bool receiptConfirmed = opening?.receiptConfirmed ?? false;
            if (opening != null) opening.receiptConfirmed = true;
            try
            {
                AcceptCharacter(member, request, false);
                _journal.Save(true);
            }
            catch
            {
                operation.confirmed = confirmed;
                if (opening != null) opening.receiptConfirmed = receiptConfirmed;
                throw;
            }
            // After the confirmation is saved, the rift walk is notified, the transaction is
            // dropped from the member, old records are trimmed, and reconciling moves on to the
            // next operation.
            BeyondPlugin.Instance?.RiftWalk?.CommerceConfirmed(operation);
            member.Transactions.Remove(operation.id);
            TrimCommerce(member.Character);
            _journal.Save(true);
            SendState(member);
            ReconcileCommerce(member);
            return true;
        }
        // A repeated result for a finished operation just resends the finished operation.
        if (operation.state == "done")
        {
            SendCommerce(member, operation);
            return true;
        }
        // Results apply only to waiting operations, and only when the client reports a ready
        // character and an unblocked bank.
        if (operation.state != "waiting" || !request.characterReady || request.bankBlocked)
            return true;
        // After a reset, the operation is declined only when the new epoch no longer accepts it;
        // otherwise it stays waiting.
        if (request.result == "reset" && operation.EpochBound)
        {
            AcceptCharacter(member, request, false);
            CharacterAccount account = new()
            { epoch = member.CharacterEpoch,
              fullReset = member.FullReset };
            if (member.CharacterReady && !operation.AcceptsEpoch(account))
            {
                operation.state = "declined";
                operation.resetSuperseded = true;
                _journal.Save(false);
                _log.LogInfo("Character reset superseded old reward/statistic; exact evidence retained: " +
                    operation.id);
                ReconcileCommerce(member);
            }
            return true;
        }
        // A stale result changes nothing; the operation stays waiting and the player is told.
        if (request.result == "stale")
        {
            Tell(member.Peer, L.Wire("Coin authorization is stale. Evidence retained; no automatic charge or credit. Host recovery is required."));
            return true;
        }
        // A decline is saved first; entry payments then undo what they were paying for, chosen by
        // source prefix: hub trader visit, rift, or otherwise a coin portal opening.
        if (request.result == "declined")
        {
            operation.state = "declined";
            _journal.Save(false);
            AcceptCharacter(member, request, false);
            if (operation.kind == "entry")
            {
                if (operation.source.StartsWith("hub:entry:", StringComparison.Ordinal))
                {
                    TraderVisitAdmission declined = _journal.Data.traderAdmissions.Find(a =>
                        a.payment == operation.id);
                    if (declined != null) CancelDirectTrader(member, declined);
                }
                else if (operation.source.StartsWith("rift:", StringComparison.Ordinal))
                    BeyondPlugin.Instance?.RiftWalk?.PaymentDeclined(operation);
                else
                    CancelCoinOpening(operation.id,
                        "The portal was not opened. No coins were charged.");
            }
            else if (operation.IsCredit || operation.IsStatistic)
            {
                // Credits and statistics go back to the queue with revision and before-balance
                // cleared so they are authorized again from a fresh snapshot; refunds keep their
                // bank and carried split.
                operation.state = "queued";
                operation.revision = 0;
                operation.beforeBalance = 0;
                if (operation.kind != "refund")
                {
                    operation.bankPart = 0;
                    operation.carriedPart = 0;
                }
                _journal.Save(false);
            }
            TrimCommerce(member.Character);
            _journal.Save(false);
            SendState(member);
            if (operation.kind == "purchase") EndPurchase(member, operation.id, "");
            return true;
        }
        // Completion is accepted only when the reported balance equals AfterBalance and the bank
        // revision is exactly one past the authorized one, e.g. authorized at 7, the client must
        // report 8; anything else leaves the operation waiting.
        if (request.result != "done" ||
            request.characterBalance != operation.AfterBalance ||
            request.bankRevision != operation.revision + 1) return true;
        // The done state is saved before any side effect and rolled back in memory if the save
        // throws.
        string wasState = operation.state;
        operation.state = "done";
        try
        {
            _journal.Save(true);
        }
        catch
        {
            operation.state = wasState;
            throw;
        }
        AcceptCharacter(member, request, false);
        // A completed entry payment finishes whatever it paid for, routed by the same source
        // prefixes as a decline.
        if (operation.kind == "entry")
        {
            if (operation.source.StartsWith("hub:entry:", StringComparison.Ordinal))
                CompleteTraderPayment(member, operation);
            else if (operation.source.StartsWith("rift:", StringComparison.Ordinal))
                BeyondPlugin.Instance?.RiftWalk?.PaymentCompleted(member.Peer, operation);
            else
                FinishCoinOpening(member, operation);
        }
        SendState(member);
        SendCommerce(member, operation);
        return true;
    }

    /// <summary>
    /// Waits until the initial floor checks are queued, then runs at most once per second of
    /// unscaled time.
    /// </summary>
    private void TickCompletedRecords()
    {
        if (!_initialFloorChecksQueued ||
            UnityEngine.Time.unscaledTime < _nextCompletedRecords) return;
        _nextCompletedRecords = UnityEngine.Time.unscaledTime + 1;
        try
        {
            string[] characters = _journal.Data.commerce.Select(o => o.character)
                .Distinct().ToArray();
            // Round-robin over characters that have commerce; the mask clears the sign bit once
            // the counter wraps, e.g. three characters and counter 4 give index 1.
            string character = characters.Length == 0
                ? ""
                : characters[(_completedCharacter++ & int.MaxValue) % characters.Length];
            if (character.Length > 0) RetireCompletedSupersededCommerce(character);
            // Counts are captured so a single save happens only if something was removed.
            int clearRewards = _journal.Data.clearRewards.Count;
            int openings = _journal.Data.keyOpenings.Count;
            int commerce = _journal.Data.commerce.Count;
            int bankTransfers = _journal.Data.characterBankTransfers.Count;
            int traderAdmissions = _journal.Data.traderAdmissions.Count;
            int hubTransfers = _journal.Data.hubTransfers.Count;
            TrimClearRewards();
            // A coin-paid opening is dropped only when it isn't the current opening, no session,
            // recovery or clear reward refers to it, it is settled or opened with a confirmed
            // receipt (and entered if watched), and no payment or refund for it is still
            // unsettled; at most four per tick.
            foreach (KeyOpeningRecord record in _journal.Data.keyOpenings.Where(r =>
                r.coinPayment && _opening?.transaction != r.transaction &&
                !_sessions.Values.Any(s => s.Run == r.run) &&
                !_journal.Data.recoveries.Any(s => s.run == r.run) &&
                !_journal.Data.clearRewards.Any(c => c.payment == r.transaction) &&
                (r.state == "settled" ||
                    (r.state == "opened" && r.receiptConfirmed &&
                     (!r.watchUnused || r.entered))) &&
                !_journal.Data.commerce.Any(o =>
                    (o.id == r.transaction ||
                     (o.kind == "refund" && o.source == r.transaction)) &&
                    (o.state != "done" || !o.confirmed) && o.state != "declined")).Take(4).ToArray())
                _journal.Data.keyOpenings.Remove(record);
            if (character.Length > 0) TrimCommerce(character);
            // Bank trimming runs for at most four characters that have settled and confirmed
            // transfers.
            foreach (string account in _journal.Data.characterBankTransfers
                .Where(t => t.state == "settled" && t.confirmed).Select(t => t.character)
                .Distinct().Take(4).ToArray()) Bank.Trim(account);
            TrimCompletedHubRecords();
            if (clearRewards != _journal.Data.clearRewards.Count ||
                openings != _journal.Data.keyOpenings.Count ||
                commerce != _journal.Data.commerce.Count ||
                bankTransfers != _journal.Data.characterBankTransfers.Count ||
                traderAdmissions != _journal.Data.traderAdmissions.Count ||
                hubTransfers != _journal.Data.hubTransfers.Count) _journal.Save(true);
            // File retirement runs after the journal save, so removals reach the journal before
            // any files are touched.
            RetireCompletedHostFiles();
            RetireClosedRiftJournal();
        }
        catch (Exception error)
        {
            // Any failure pauses this tick only; the next tick retries from the same records.
            WarnCompletedRecords(error);
        }
    }

    /// <summary>
    /// Warnings are limited to one every 30 seconds of unscaled time.
    /// </summary>
    private void WarnCompletedRecords(Exception error)
    {
        if (Time.unscaledTime < _nextCompletedWarning) return;
        _nextCompletedWarning = Time.unscaledTime + 30;
        _log.LogWarning("Completed Beyond host record retirement paused; unresolved evidence retained: " +
            error.GetBaseException().Message);
    }

    /// <summary>
    /// A run counts as closed only when no session, active rift walk, current opening, recovery,
    /// key opening or non-spectator member still refers to it.
    /// </summary>
    private bool ClosedHubRun(string run)
    {
        if (!_sessions.Values.Any(s => s.Run == run) &&
            BeyondPlugin.Instance?.RiftWalk?.ActiveRun(run) != true &&
            _opening?.run != run &&
            !_journal.Data.recoveries.Any(r => r.run == run || r.hubDeparture == run) &&
            !_journal.Data.keyOpenings.Any(r => r.run == run) &&
            !_members.Values.Any(m => m.Membership != Role.Spectator &&
                (_journal.Find(m.Character)?.run == run || Owned(m)?.Run == run)))
            return true;
        return false;
    }

    /// <summary>
    /// A rift is also required to report no pending results; a missing rift walk service yields
    /// null, not false, so the run is not treated as closed.
    /// </summary>
    private bool ClosedRift(string run)
    {
        if (ClosedHubRun(run) &&
            BeyondPlugin.Instance?.RiftWalk?.HasPendingResults(run) == false &&
            !_journal.Data.hubTransfers.Any(t => t.sourceRun == run || t.destinationRun == run))
            return true;
        return false;
    }

    /// <summary>
    /// Returns the run's commerce operations as JSON only when the rift is closed and its funding
    /// checks out; otherwise null.
    /// </summary>
    private JArray ClosedRiftFinancialSnapshot(
        CompletedRecordRetirementFiles.Candidate candidate)
    {
        if (!ClosedRift(candidate.Id)) return null;
        CommerceOperation[] operations = _journal.Data.commerce
            .Where(o => o.run == candidate.Id).ToArray();
        return ClosedRiftFunding(candidate, operations)
            ? JArray.FromObject(operations)
            : null;
    }

    /// <summary>
    /// Funding is consistent only if every operation is valid, belongs to this run and world, is
    /// settled (done and confirmed) or declined, and has a unique id.
    /// </summary>
    private static bool ClosedRiftFunding(
        CompletedRecordRetirementFiles.Candidate candidate,
        CommerceOperation[] operations)
    {
        string payment = candidate.Fence.Value<string>("payment") ?? "";
        if (operations.Any(o => !o.Valid || o.run != candidate.Id ||
                o.world != ZNet.instance.GetWorldUID() ||
                (o.state != "done" || !o.confirmed) && o.state != "declined") ||
            operations.Select(o => o.id).Distinct().Count() != operations.Length)
            return false;
        CommerceOperation entry = operations.SingleOrDefault(o => o.id == payment);
        // With no payment in the fence, no entry or refund may exist and no operation may carry an
        // empty id.
        if (payment.Length == 0)
            return entry == null
                ? !operations.Any(o => o.kind is "entry" or "refund")
                : false;
        if (entry?.kind != "entry" || entry.floor != 20 ||
            entry.source != "rift:entry:" + candidate.Id) return false;
        CommerceOperation[] refunds = operations.Where(o => o.kind == "refund").ToArray();
        // If the run was ever entered, the entry must be settled with no refund; if it was
        // declined, there must be no refund; otherwise the fence must record a closing without
        // entry and exactly one settled refund that mirrors the entry's character, amount and
        // split.
        return candidate.Fence.Value<bool>("everEntered")
            ? entry.state == "done" && entry.confirmed && refunds.Length == 0
            : entry.state == "declined"
                ? refunds.Length == 0
                : candidate.Fence.Value<bool>("noEntryClosed") && refunds.Length == 1 &&
                  refunds[0].source == "rift:refund:" + candidate.Id &&
                  refunds[0].state == "done" && refunds[0].confirmed &&
                  refunds[0].floor == 20 && refunds[0].character == entry.character &&
                  refunds[0].amount == entry.amount && refunds[0].bankPart == entry.bankPart &&
                  refunds[0].carriedPart == entry.carriedPart;
    }

    /// <summary>
    /// Approves retirement only when the fence's saved financial snapshot still passes the funding
    /// check and every live operation of the run matches a snapshot entry with the same state and
    /// confirmation.
    /// </summary>
    private bool AuthorizeClosedRiftJournal(
        CompletedRecordRetirementFiles.Candidate candidate)
    {
        if (!ClosedRift(candidate.Id) ||
            candidate.Fence["financial"] is not JArray saved) return false;
        CommerceOperation[] financial = saved.ToObject<CommerceOperation[]>();
        if (financial == null || !ClosedRiftFunding(candidate, financial))
            return false;
        CommerceOperation[] current = _journal.Data.commerce
            .Where(o => o.run == candidate.Id).ToArray();
        if (current.Any(o => !financial.Any(s => s.Matches(o) &&
                s.state == o.state && s.confirmed == o.confirmed))) return false;
        // Matching operations are removed and saved; if the save throws they are added back so
        // memory matches the journal.
        if (current.Length > 0)
        {
            foreach (CommerceOperation operation in current)
                _journal.Data.commerce.Remove(operation);
            try
            {
                _journal.Save(true);
            }
            catch
            {
                _journal.Data.commerce.AddRange(current);
                throw;
            }
        }
        return true;
    }

    private void RetireClosedRiftJournal()
    {
        try
        {
            // A retirement already in progress is resumed first; when it reports true, nothing
            // more happens this tick.
            if (RiftCombatJournal.ResumeCompleted(AuthorizeClosedRiftJournal)) return;
        }
        catch (Exception error)
        {
            WarnCompletedRecords(error);
        }
        string directory = Path.Combine(
            BeyondDataPaths.World(ZNet.instance.GetWorldUID()), "rift-combat");
        if (!Directory.Exists(directory)) return;
        // Files are walked lazily, one per call, with the enumerator kept across ticks; when it
        // runs out it is disposed and cleared so the next call starts a fresh pass.
        _closedRiftFiles ??= Directory.EnumerateFiles(directory, "*.jsonl").GetEnumerator();
        if (!_closedRiftFiles.MoveNext())
        {
            _closedRiftFiles.Dispose();
            _closedRiftFiles = null;
            return;
        }
        string run = Path.GetFileNameWithoutExtension(_closedRiftFiles.Current);
        // Only file names that parse as a GUID in the 32-digit "N" format and belong to a closed
        // rift are offered for retirement.
        if (Guid.TryParseExact(run, "N", out _) && ClosedRift(run))
            RiftCombatJournal.RetireClosedRun(run, ClosedRiftFinancialSnapshot,
                AuthorizeClosedRiftJournal);
    }

    private void TrimCompletedHubRecords()
    {
        // Entered or cancelled hub transfers go once both runs are closed, no non-spectator member
        // still holds the source token, and the character has no unsettled commerce on either run;
        // at most four per call.
        foreach (SharedHubTransferRecord transfer in _journal.Data.hubTransfers.Where(t =>
                t.state is "entered" or "cancelled" && ClosedHubRun(t.sourceRun) &&
                    ClosedHubRun(t.destinationRun) &&
                    !_members.Values.Any(m => m.Character == t.character &&
                        m.Membership != Role.Spectator &&
                        m.SupportToken == t.sourceToken) &&
                    !_journal.Data.commerce.Any(o => o.character == t.character &&
                        (o.run == t.sourceRun || o.run == t.destinationRun) &&
                        (o.state != "done" || !o.confirmed) &&
                        o.state != "declined")).Take(4).ToArray())
        {
            _journal.Data.hubTransfers.Remove(transfer);
        }
        // Trader admissions are picked in batches of four; each is then checked against its
        // payment and refund before removal.
        foreach (TraderVisitAdmission admission in _journal.Data.traderAdmissions.Where(a =>
                a.Valid && a.state is "arrived" or "cancelled" && ClosedHubRun(a.run) &&
                !_journal.Data.hubTransfers.Any(t =>
                    t.sourceRun == a.run || t.destinationRun == a.run) &&
                !_members.Values.Any(m => m.Character == a.character &&
                    m.Membership != Role.Spectator && m.SupportToken == a.token)).Take(4)
                .ToArray())
        {
            CommerceOperation[] operations = _journal.Data.commerce.Where(o =>
                o.run == admission.run && o.character == admission.character).ToArray();
            if (operations.Any(o => (o.state != "done" || !o.confirmed) &&
                    o.state != "declined")) continue;
            CommerceOperation entry = operations.SingleOrDefault(o =>
                    o.id == admission.payment);
            // An existing entry payment must match the admission's world, source, floor, amount
            // and epoch exactly, or the admission is kept.
            if (entry != null && (!entry.Valid || entry.world != ZNet.instance.GetWorldUID() ||
                    entry.kind != "entry" || entry.source != admission.EntrySource ||
                    entry.floor != admission.floor || entry.amount != admission.amount ||
                    entry.epoch != admission.epoch)) continue;
            CommerceOperation[] refunds = operations.Where(o =>
                o.source == admission.RefundSource).ToArray();
            if (refunds.Length > 1) continue;
            // Arrived needs a settled entry and no refund; cancelled with a done entry needs it
            // confirmed plus one settled refund mirroring it; otherwise the entry must be absent
            // or declined with no refund.
            if (admission.state == "arrived"
                    ? entry is not { state: "done", confirmed: true } ||
                      refunds.Length != 0
                    : entry?.state == "done"
                        ? !entry.confirmed ||
                          refunds.SingleOrDefault() is not { state: "done", confirmed: true } refunded ||
                          !refunded.Valid || refunded.kind != "refund" ||
                          refunded.world != entry.world || refunded.floor != entry.floor ||
                          refunded.amount != entry.amount ||
                          refunded.bankPart != entry.bankPart ||
                          refunded.carriedPart != entry.carriedPart
                        : entry != null && entry.state != "declined" || refunds.Length != 0) continue;
            // The admission goes together with its entry and refunds; the caller saves once it
            // sees the counts change.
            _journal.Data.traderAdmissions.Remove(admission);
            if (entry != null) _journal.Data.commerce.Remove(entry);
            foreach (CommerceOperation refund in refunds)
                _journal.Data.commerce.Remove(refund);
        }
    }
}
