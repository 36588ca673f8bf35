/*
 * Applies client replies to journaled coin operations and periodically retires finished host
 * records. HandleCommerce finds the operation by transaction id and character and moves it between
 * waiting, done, declined and queued, undoing in-memory changes when a durable save throws.
 * TickCompletedRecords runs at most once a second once the initial floors are clean. Each pass
 * removes a few finished key openings, commerce rows, bank transfers, hub transfers and trader
 * admissions, and saves only if a list count changed. Closed-run checks decide what may go, and
 * closed rift combat journals are retired one file per tick against a snapshot of that run's
 * commerce rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Beyond.Core;
using BepInEx.Logging;
using Beyond.Plugin.Integration;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Beyond.Plugin.Runtime
{
    internal sealed partial class TrialHost : IDisposable
    {
        /// <summary>
        /// Returns false only for request kinds other than the two commerce kinds. True means the
        /// request was consumed, even when it was ignored.
        /// </summary>
        bool HandleCommerce(Member member, TrialRequest request)
        {
            if (request.kind != "commerceresult" && request.kind != "commerceconfirmed") return false;
            // Both id and character must match, so a transaction id sent for another character
            // finds nothing and is dropped.
            var op = _journal.Data.commerce.Find(o => o.id == request.transaction && o.character == member.Character);
            if (op == null || op.resetSuperseded) return true;
            if (request.kind == "commerceconfirmed")
            {
                // A confirmation counts only after the operation reached done. Earlier
                // confirmations are ignored.
                if (op.state != "done") return true;
                // The old flags are kept so that, if AcceptCharacter or the durable save throws,
                // memory is put back before rethrowing.
                bool wasConfirmed = op.confirmed;
                op.confirmed = true;
                // Only a coin-paid opening in the opened state for this transaction is touched.
                // Its receiptConfirmed flag is one of the conditions TickCompletedRecords needs
                // before it removes an opened key opening.
                var opening = _journal.Data.keyOpenings.Find(r => r.coinPayment && r.transaction == op.id && r.state == "opened");
                bool wasReceipt = opening != null && opening.receiptConfirmed;
                if (opening != null) opening.receiptConfirmed = true;
                try { AcceptCharacter(member, request, false); _journal.Save(true); }
                catch
                {
                    op.confirmed = wasConfirmed;
                    if (opening != null) opening.receiptConfirmed = wasReceipt;
                    throw;
                }
                // These steps run only after the save succeeded. Trimming can shrink the commerce
                // list, so the journal is saved again.
                BeyondPlugin.Instance?.RiftWalk?.CommerceConfirmed(op);
                member.Transactions.Remove(op.id);
                TrimCommerce(member.Character);
                _journal.Save(true);
                SendState(member);
                ReconcileCommerce(member);
                return true;
            }
            // A repeated result for a finished operation just resends its state, so duplicates do
            // not apply twice.
            if (op.state == "done") { SendCommerce(member, op); return true; }
            // Results apply only to waiting operations, and only when the client reports its
            // character ready and its bank not blocked.
            if (op.state != "waiting" || !request.characterReady || request.bankBlocked) return true;
            // When an epoch-bound operation no longer accepts the member's current epoch, it is
            // declined and marked superseded. From then on, the early return above ignores every
            // request for it.
            if (request.result == "reset" && op.EpochBound)
            {
                AcceptCharacter(member, request, false);
                var account = new CharacterAccount { epoch = member.CharacterEpoch, fullReset = member.FullReset };
                if (member.CharacterReady && !op.AcceptsEpoch(account))
                {
                    op.state = "declined";
                    op.resetSuperseded = true;
                    _journal.Save(false);
                    _log.LogInfo("Character reset superseded old reward/statistic; exact evidence retained: " + op.id);
                    ReconcileCommerce(member);
                }
                return true;
            }
            // A stale result leaves the journal unchanged and only tells the peer.
            if (request.result == "stale")
            {
                Tell(member.Peer, L.Wire("Coin authorization is stale. Evidence retained; no automatic charge or credit. Host recovery is required."));
                return true;
            }
            if (request.result == "declined")
            {
                // The declined state is saved before any undo runs.
                op.state = "declined";
                _journal.Save(false);
                AcceptCharacter(member, request, false);
                // Entry payments undo what they paid for, chosen by source prefix: a hub trader
                // admission, a rift entry, or else a coin key opening.
                if (op.kind == "entry")
                {
                    if (op.source.StartsWith("hub:entry:", StringComparison.Ordinal))
                    {
                        var admission = _journal.Data.traderAdmissions.Find(a => a.payment == op.id);
                        if (admission != null) CancelDirectTrader(member, admission);
                    }
                    else if (op.source.StartsWith("rift:", StringComparison.Ordinal)) BeyondPlugin.Instance?.RiftWalk?.PaymentDeclined(op);
                    else CancelCoinOpening(op.id, "The portal was not opened. No coins were charged.");
                }
                else if (op.IsCredit || op.IsStatistic)
                {
                    // Credits and statistics go back to queued with revision and before-balance
                    // reset to zero. Refunds keep their bank and carried split, while other kinds
                    // have it zeroed.
                    op.state = "queued";
                    op.revision = 0;
                    op.beforeBalance = 0;
                    if (op.kind != "refund") { op.bankPart = 0; op.carriedPart = 0; }
                    _journal.Save(false);
                }
                TrimCommerce(member.Character);
                _journal.Save(false);
                SendState(member);
                if (op.kind == "purchase") EndPurchase(member, op.id, "");
                return true;
            }
            // Done is accepted only on an exact match: the balance must equal AfterBalance and the
            // bank revision must be one past op.revision. For example, with revision 4 only
            // bankRevision 5 is accepted; anything else leaves the operation waiting.
            if (request.result != "done" || request.characterBalance != op.AfterBalance || request.bankRevision != op.revision + 1) return true;
            string previous = op.state;
            op.state = "done";
            // Done is saved durably before any side effect. If the save throws, the old state is
            // restored.
            try { _journal.Save(true); }
            catch { op.state = previous; throw; }
            AcceptCharacter(member, request, false);
            // Completion uses the same source prefixes as the decline path.
            if (op.kind == "entry")
            {
                if (op.source.StartsWith("hub:entry:", StringComparison.Ordinal)) CompleteTraderPayment(member, op);
                else if (op.source.StartsWith("rift:", StringComparison.Ordinal)) BeyondPlugin.Instance?.RiftWalk?.PaymentCompleted(member.Peer, op);
                else FinishCoinOpening(member, op);
            }
            SendState(member);
            SendCommerce(member, op);
            return true;
        }
        void TickCompletedRecords()
        {
            // Runs on unscaled time, throttled to one pass per second.
            if (!_initialFloorsClean || Time.unscaledTime < _nextCompletedRecords) return;
            _nextCompletedRecords = Time.unscaledTime + 1f;
            try
            {
                // These counts are compared at the end to decide whether a save is needed.
                int clears = _journal.Data.clearRewards.Count, openings = _journal.Data.keyOpenings.Count;
                int commerce = _journal.Data.commerce.Count, transfers = _journal.Data.characterBankTransfers.Count;
                int admissions = _journal.Data.traderAdmissions.Count, hubTransfers = _journal.Data.hubTransfers.Count;
                TrimClearRewards();
                // A coin-paid opening is retired only when nothing still uses it. It must not be
                // the live opening, and no session, recovery or clear reward may refer to it. It
                // must be settled, or opened with the receipt confirmed and, if watched, entered.
                // No commerce row for the transaction, or a refund sourced from it, may still be
                // unresolved. Resolved means done and confirmed, or declined. At most four go per
                // pass, and the array copy allows removal while iterating.
                foreach (var opening in Array.FindAll(_journal.Data.keyOpenings.ToArray(), r => r.coinPayment
                    && _opening?.transaction != r.transaction && !_sessions.Values.Any(s => s.Run == r.run)
                    && !_journal.Data.recoveries.Any(s => s.run == r.run) && !_journal.Data.clearRewards.Any(c => c.payment == r.transaction)
                    && (r.state == "settled" || (r.state == "opened" && r.receiptConfirmed
                        && (!r.watchUnused || r.entered))) && !_journal.Data.commerce.Exists(o =>
                        (o.id == r.transaction || (o.kind == "refund" && o.source == r.transaction))
                        && !((o.state == "done" && o.confirmed) || o.state == "declined"))).Take(4))
                    _journal.Data.keyOpenings.Remove(opening);
                // One character is trimmed per pass in rotation. Masking with int.MaxValue keeps
                // the index non-negative after the counter overflows. For example, counter 7 with
                // 3 characters picks index 1.
                var characters = Array.ConvertAll(_journal.Data.commerce.Select(o => o.character).Distinct().ToArray(), x => x);
                if (characters.Length > 0) TrimCommerce(characters[(_completedCharacter++ & int.MaxValue) % characters.Length]);
                // Up to four characters with settled, confirmed bank transfers are trimmed each
                // pass.
                string[] transferCharacters = _journal.Data.characterBankTransfers.Where(t => t.state == "settled" && t.confirmed)
                    .Select(t => t.character).Distinct().Take(4).ToArray();
                for (int i = 0; i < transferCharacters.Length; i++) Bank.Trim(transferCharacters[i]);
                TrimCompletedHubRecords();
                if (clears != _journal.Data.clearRewards.Count || openings != _journal.Data.keyOpenings.Count || commerce != _journal.Data.commerce.Count
                    || transfers != _journal.Data.characterBankTransfers.Count || admissions != _journal.Data.traderAdmissions.Count
                    || hubTransfers != _journal.Data.hubTransfers.Count)
                    _journal.Save(true);
                // File retirement runs on every pass, even when no record was removed.
                RetireCompletedHostFiles();
                RetireClosedRiftJournal();
            }
            catch (Exception error) { WarnCompletedRecords(error); }
        }
        void WarnCompletedRecords(Exception error)
        {
            // Warnings are limited to one per 30 seconds. Errors in between are not logged.
            if (Time.unscaledTime < _nextCompletedWarning) return;
            _nextCompletedWarning = Time.unscaledTime + 30f;
            _log.LogWarning("Completed Beyond host record retirement paused; unresolved evidence retained: " + error.GetBaseException().Message);
        }
        /// <summary>
        /// A run is closed only when nothing refers to it. That means no session, active rift run
        /// or live opening; no recovery by run or hub departure; no key opening; and no member with
        /// a membership whose journal entry or owned run is this run.
        /// </summary>
        bool ClosedHubRun(string run)
        {
            if (!_sessions.Values.Any(s => s.Run == run) && BeyondPlugin.Instance?.RiftWalk?.ActiveRun(run) != true
                && _opening?.run != run
                && !_journal.Data.recoveries.Any(r => r.run == run || r.hubDeparture == run)
                && !_journal.Data.keyOpenings.Exists(r => r.run == run)
                && !_members.Values.Any(m => m.Membership != MembershipState.None && (_journal.Find(m.Character)?.run == run || Owned(m)?.Run == run)))
                return true;
            return false;
        }
        bool ClosedRift(string run)
        {
            // Adds to ClosedHubRun: the rift walk service must be present with no pending results,
            // and no hub transfer may touch the run. Without the service this is always false.
            if (ClosedHubRun(run) && BeyondPlugin.Instance?.RiftWalk is RiftWalkService walk && !walk.HasPendingResults(run)
                && !_journal.Data.hubTransfers.Exists(t => t.sourceRun == run || t.destinationRun == run)) return true;
            return false;
        }
        JArray ClosedRiftFinancialSnapshot(Beyond.Plugin.Integration.CompletedRecordRetirementFiles.Candidate candidate)
        {
            // Returning null refuses retirement. Otherwise the run's commerce rows are serialized
            // as they stand.
            if (!ClosedRift(candidate.Id)) return null;
            var operations = _journal.Data.commerce.Where(o => o.run == candidate.Id).ToArray();
            if (!ClosedRiftFunding(candidate, operations)) return null;
            return JArray.FromObject(operations);
        }
        static bool ClosedRiftFunding(Beyond.Plugin.Integration.CompletedRecordRetirementFiles.Candidate candidate, CommerceOperation[] operations)
        {
            string payment = candidate.Fence.Value<string>("payment") ?? "";
            // Every row must be valid, belong to this run and world, and be resolved, and ids must
            // be unique. Any failure refuses.
            if (operations.Any(o => !o.Valid || o.run != candidate.Id || o.world != ZNet.instance.GetWorldUID()
                || !((o.state == "done" && o.confirmed) || o.state == "declined")) ||
                operations.Select(o => o.id).Distinct().Count() != operations.Length) return false;
            var entry = operations.SingleOrDefault(o => o.id == payment);
            // With no fence payment, there must be no entry or refund rows at all.
            if (payment.Length == 0) return entry == null && !operations.Any(o => o.kind == "entry" || o.kind == "refund");
            // The paid entry must be a floor-20 entry whose source names this rift run.
            if (entry == null || entry.kind != "entry" || entry.floor != 20 || entry.source != "rift:entry:" + candidate.Id) return false;
            var refunds = operations.Where(o => o.kind == "refund").ToArray();
            // If the run was ever entered, the entry must be done and confirmed with no refund. If
            // the entry was declined, no refund is allowed. Otherwise the fence must say
            // noEntryClosed and there must be exactly one confirmed refund that mirrors the
            // entry's character, amount and split.
            if (candidate.Fence.Value<bool>("everEntered")) return entry.state == "done" && entry.confirmed && refunds.Length == 0;
            if (entry.state == "declined") return refunds.Length == 0;
            return candidate.Fence.Value<bool>("noEntryClosed") && refunds.Length == 1 && refunds[0].source == "rift:refund:" + candidate.Id
                && refunds[0].state == "done" && refunds[0].confirmed && refunds[0].floor == 20
                && refunds[0].character == entry.character && refunds[0].amount == entry.amount
                && refunds[0].bankPart == entry.bankPart && refunds[0].carriedPart == entry.carriedPart;
        }
        bool AuthorizeClosedRiftJournal(Beyond.Plugin.Integration.CompletedRecordRetirementFiles.Candidate candidate)
        {
            // Closure and funding are checked again against the saved financial array, not the
            // live rows.
            if (!ClosedRift(candidate.Id) || !(candidate.Fence["financial"] is JArray saved)) return false;
            var savedOperations = saved.ToObject<CommerceOperation[]>();
            if (savedOperations == null || !ClosedRiftFunding(candidate, savedOperations)) return false;
            var operations = _journal.Data.commerce.Where(o => o.run == candidate.Id).ToArray();
            // Every live row must equal a saved row in identity, state and confirmation. Any
            // change since the snapshot blocks retirement.
            if (operations.Any(o => !savedOperations.Any(s => s.Matches(o) && s.state == o.state && s.confirmed == o.confirmed)))
                return false;
            if (operations.Length > 0)
            {
                // Rows are removed before the durable save. If the save fails they are re-added at
                // the end of the list and the error is rethrown.
                foreach (var operation in operations) _journal.Data.commerce.Remove(operation);
                try { _journal.Save(true); }
                catch { _journal.Data.commerce.AddRange(operations); throw; }
            }
            return true;
        }
        void RetireClosedRiftJournal()
        {
            // First, any retirement already in progress is resumed. If that reports done, this
            // tick stops. A failure is logged and scanning continues.
            try { if (RiftCombatJournal.ResumeCompleted(AuthorizeClosedRiftJournal)) return; }
            catch (Exception error) { WarnCompletedRecords(error); }
            string directory = System.IO.Path.Combine(BeyondDataPaths.World(ZNet.instance.GetWorldUID()), "rift-combat");
            if (!System.IO.Directory.Exists(directory)) return;
            // The enumerator is kept across ticks so each tick inspects one file. It is cleared
            // when exhausted, so the next tick starts the scan over.
            _closedRiftFiles ??= System.IO.Directory.EnumerateFiles(directory, "*.jsonl", System.IO.SearchOption.TopDirectoryOnly).GetEnumerator();
            if (!_closedRiftFiles.MoveNext()) { _closedRiftFiles.Dispose(); _closedRiftFiles = null; return; }
            string text = System.IO.Path.GetFileNameWithoutExtension(_closedRiftFiles.Current);
            // Only file names in 32-hex-digit Guid form that name a closed rift are retired.
            if (Guid.TryParseExact(text, "N", out _) && ClosedRift(text))
                RiftCombatJournal.RetireClosedRun(text, ClosedRiftFinancialSnapshot, AuthorizeClosedRiftJournal);
        }
        void TrimCompletedHubRecords()
        {
            // A hub transfer is removed once it is entered or cancelled, both runs are closed, no
            // member still holds its source token, and the character has no unresolved commerce on
            // either run. At most four go per call, and saving is left to the caller's count
            // check.
            foreach (SharedHubTransferRecord transfer in _journal.Data.hubTransfers.Where(t =>
                (t.state == "entered" || t.state == "cancelled")
                && ClosedHubRun(t.sourceRun) && ClosedHubRun(t.destinationRun)
                && !_members.Values.Any(m => m.Character == t.character && m.Membership != MembershipState.None && m.SupportToken == t.sourceToken)
                && !_journal.Data.commerce.Exists(o => o.character == t.character && (o.run == t.sourceRun || o.run == t.destinationRun)
                    && !((o.state == "done" && o.confirmed) || o.state == "declined"))).Take(4).ToArray())
                _journal.Data.hubTransfers.Remove(transfer);
            // A candidate admission is valid, arrived or cancelled, on a closed run with no hub
            // transfers, and has no member still holding its token. At most four are examined per
            // call.
            foreach (TraderVisitAdmission admission in _journal.Data.traderAdmissions.Where(a => a.Valid && (a.state == "arrived" || a.state == "cancelled")
                && ClosedHubRun(a.run) && !_journal.Data.hubTransfers.Exists(t => t.sourceRun == a.run || t.destinationRun == a.run)
                && !_members.Values.Any(m => m.Character == a.character && m.Membership != MembershipState.None && m.SupportToken == a.token)).Take(4).ToArray())
            {
                CommerceOperation[] rows = _journal.Data.commerce.Where(o => o.run == admission.run && o.character == admission.character).ToArray();
                // An admission is skipped while any commerce row for its run and character is
                // unresolved.
                if (rows.Any(o => !((o.state == "done" && o.confirmed) || o.state == "declined"))) continue;
                CommerceOperation entry = rows.SingleOrDefault(o => o.id == admission.payment);
                // A present entry must match the admission exactly; a mismatch keeps everything.
                if (entry != null && (!entry.Valid || entry.world != ZNet.instance.GetWorldUID() || entry.kind != "entry"
                    || entry.source != admission.EntrySource || entry.floor != admission.floor
                    || entry.amount != admission.amount || entry.epoch != admission.epoch)) continue;
                CommerceOperation[] refunds = rows.Where(o => o.source == admission.RefundSource).ToArray();
                if (refunds.Length > 1) continue;
                // An arrived admission needs a done, confirmed entry and no refund.
                if (admission.state == "arrived")
                {
                    if (entry == null || entry.state != "done" || !entry.confirmed || refunds.Length != 0) continue;
                }
                else
                {
                    // A cancelled admission with a done entry needs exactly one done, confirmed
                    // refund mirroring it. Otherwise the entry must be absent or declined, with no
                    // refunds.
                    if (entry != null && entry.state == "done")
                    {
                        CommerceOperation refund = refunds.SingleOrDefault();
                        if (!entry.confirmed || refund == null || refund.state != "done" || !refund.confirmed
                            || !refund.Valid || refund.kind != "refund" || refund.world != entry.world || refund.floor != entry.floor
                            || refund.amount != entry.amount || refund.bankPart != entry.bankPart || refund.carriedPart != entry.carriedPart) continue;
                    }
                    else if ((entry != null && entry.state != "declined") || refunds.Length != 0) continue;
                }
                // The admission, its entry and its refunds are removed together.
                _journal.Data.traderAdmissions.Remove(admission);
                if (entry != null) _journal.Data.commerce.Remove(entry);
                foreach (CommerceOperation refund in refunds) _journal.Data.commerce.Remove(refund);
            }
        }
        bool ClosedClearFence(JObject fence)
        {
            // The clear is closed when it is valid, no session or recovery remains for its run,
            // and every surviving recipient has a completion for the same character and epoch at
            // or above the cleared floor. Recipients who did not survive are not checked.
            var clear = fence.ToObject<ClearRewardRecord>();
            if (clear?.Valid == true && !_sessions.Values.Any(s => s.Run == clear.run) && !_journal.Data.recoveries.Any(r => r.run == clear.run)
                && clear.recipients.Where(r => r.survivor).All(r => _journal.Data.completions.Any(c =>
                    c.character == r.character && c.epoch == r.epoch && c.highest >= clear.floor))) return true;
            return false;
        }
        /// <summary>
        /// A purchase counts as closed when it is done and confirmed in this world, and its run has
        /// no session, active rift run, recovery or hub transfer left for this character.
        /// </summary>
        bool ClosedPurchase(CommerceOperation op) => op.world == ZNet.instance.GetWorldUID() && op.Valid && op.state == "done" && op.confirmed
            && !_sessions.Values.Any(s => s.Run == op.run) && !(BeyondPlugin.Instance?.RiftWalk?.ActiveRun(op.run) == true)
            && !_journal.Data.recoveries.Any(r => r.run == op.run && r.character == op.character)
            && !_journal.Data.hubTransfers.Exists(t => t.character == op.character && (t.sourceRun == op.run || t.destinationRun == op.run));
    }
}
