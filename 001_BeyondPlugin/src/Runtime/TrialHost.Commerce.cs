/*
 * Turns a cleared trial session into durable financial evidence: a frozen reward snapshot with one
 * reward credit per paid recipient, plus award marks on survivors' recovery records. It also
 * retires completed clear, Rift and ordinary commerce rows, and decides which superseded
 * operations are still referenced. Finally it queues new commerce intents and sends them to
 * clients. Every path works on the shared `_journal.Data` lists. Changes are made in memory and
 * then persisted with `_journal.Save(true)`; where a save can fail after mutation, the earlier
 * values are restored and the exception is rethrown. `QueueCommerce` saves an operation before
 * `SendCommerce` can expose it to the client.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Beyond.Core;
using BepInEx.Logging;
using HarmonyLib;
using Splatform;
using UnityEngine;

namespace Beyond.Plugin.Runtime;

internal sealed partial class TrialHost : IDisposable
{
    /// <summary>
    /// Returns the run's clear snapshot, creating it at most once, and makes its credits durable.
    /// Calling it again with the same evidence finds matching credits and awards, so nothing new is
    /// added. Any disagreement with stored evidence throws before the journal is touched.
    /// </summary>
    private ClearRewardRecord FreezeClearRewards(Session session, Member[] survivors)
    {
        // The session cache is checked before the journal, so a snapshot already journaled for
        // this run is reused rather than recomputed, for example after a restart.
        var result = session.ClearRewards ?? _journal.Data.clearRewards.Find(r => r.run == session.Run);
        if (result is null)
        {
            var fee = 0; var transaction = "";
            // A floor of 0 carries no entry fee, so `fee` stays 0 and the snapshot's `payment`
            // stays empty.
            if (session.Floor > 0)
            {
                var openings = _journal.Data.keyOpenings.Where(r => r.coinPayment && r.state == "opened" && r.run == session.Run &&
                                                                      r.character == session.Opener && r.floor == session.Floor).ToArray();
                // Both zero and several matching openings throw, because the fee must come from
                // exactly one paid, opened key for this run, opener and floor.
                if (openings.Length != 1)
                    throw new InvalidOperationException("Clear has no unique evidenced paid opening; reward retained without guessing its fee.");
                var charge = _journal.Data.commerce.Find(o => o.id == openings[0].transaction);
                // An entry charge must be its own source and its bank and carried parts must add
                // up exactly, for example 30 + 20 for an amount of 50.
                if (charge is null || !charge.Valid || charge.kind != "entry" || charge.state != "done" ||
                    charge.source != charge.id || charge.character != session.Opener || charge.floor != session.Floor ||
                    charge.bankPart + charge.carriedPart != charge.amount)
                    throw new InvalidOperationException("Clear entry payment is ambiguous; reward retained without inferred reimbursement.");
                // Only declined refunds are ignored; any other refund row for this charge blocks
                // the clear.
                if (_journal.Data.commerce.Any(o => o.kind == "refund" && o.source == charge.id && o.state != "declined"))
                    throw new InvalidOperationException("Clear entry already has refund evidence; no second reimbursement is authorized.");
                fee = charge.amount; transaction = charge.id;
            }
            var pool = session.Attempt.Rules.CoinPool;
            var boardRule = session.Attempt.Rules.BalanceRule; var sharedRule = session.Attempt.Rules.SharedRewardRule;
            var names = survivors.Select(m => m.Character);
            // A positive shared rule wins over the balance rule. Shared rule 2 with balance rule 1
            // uses `SharedClearRewards` and schema 3. Both rules 0 use `ClearRewardPlan` and
            // schema 1. Shared 0 with a nonzero balance rule uses `Numbered` and schema 2.
            var plan = sharedRule > 0
                ? SharedClearRewards.Create(pool, fee, session.Opener, names, sharedRule)
                : boardRule == 0
                    ? ClearRewardPlan.Create(pool, fee, session.Opener, names)
                    : BalanceEconomyRules.Numbered(
                        pool, fee, session.Opener, names);
            // Plan shares may name characters outside `survivors`. Such a share gets `survivor`
            // false and an empty epoch, because `FirstOrDefault` returns null for it.
            var survivorIds = new HashSet<string>(survivors.Select(m => m.Character), StringComparer.Ordinal);
            result = new ClearRewardRecord
            {
                schema = sharedRule > 0 ? 3 : boardRule == 0 ? 1 : 2, sharedRewardRule = sharedRule, balanceRule = boardRule, run = session.Run, floor = session.Floor, payer = session.Opener,
                payment = transaction,
                gross = plan.GrossCoins, fee = plan.PaidFee,
                recipients = plan.Shares.Select(s => new ClearRewardRecipient
                {
                    character = s.Character, feeReturn = s.FeeReturn, survivorShare = s.SurvivorShare, survivor = survivorIds.Contains(s.Character),
                    epoch = survivors.FirstOrDefault(m => m.Character == s.Character)?.CharacterEpoch ?? "",
                    transaction = ClearRewardPlan.TransactionId(session.Run, s.Character)
                }).ToList()
            };
            // Caching on the session makes later calls in this session reuse the same entitlement
            // even if the journal save below fails.
            session.ClearRewards = result;
        }
        // Validity is checked for reused snapshots as well as newly built ones.
        if (!result.Valid)
            throw new InvalidOperationException("Invalid clear entitlement snapshot; evidence retained.");
        // True only when the journal holds no snapshot for this run; only then may missing credits
        // be created.
        bool createResult = !_journal.Data.clearRewards.Any(r => r.run == result.run);
        var credits = new List<CommerceOperation>();
        // Recipients with zero coins never get a credit row, and they are skipped by both the
        // matching and the creation below.
        foreach (var recipient in result.recipients.Where(r => r.Coins > 0))
        {
            // Matching on either the transaction id or the character, kind and clear source also
            // catches a stray reward for this clear stored under a different id.
            var matches = _journal.Data.commerce
                .Where(o => o.id == recipient.transaction || (o.character == recipient.character && o.kind == "reward" && o.source == "clear:" + result.run))
                .ToArray();
            // More than one match, or a single match that differs in any field
            // `MatchesClearReward` checks, throws before anything is added.
            if (matches.Length > 1 || matches.Length == 1 && !MatchesClearReward(matches[0], result, recipient))
                throw new InvalidOperationException("Clear credit conflicts with existing evidence; no credit was replaced.");
            if (matches.Length == 0)
            {
                // The entitlement was newly frozen above and has not yet become active. Missing credit evidence
                // therefore cannot contradict a previous hub return, while an existing result alone is still
                // malformed even when credit rows are absent.
                if (!createResult)
                    throw new InvalidOperationException("A frozen clear credit is missing; evidence retained without recreating a receipt.");
                // The credit takes the current world UID and the recipient's frozen epoch, so
                // `MatchesClearReward` will accept it later in this world.
                var credit = new CommerceOperation
                {
                    id = recipient.transaction, character = recipient.character, kind = "reward", amount = recipient.Coins,
                    run = result.run, floor = result.floor, source = "clear:" + result.run, world = ZNet.instance.GetWorldUID(),
                    epoch = recipient.epoch
                };
                if (!credit.Valid) throw new InvalidOperationException("Invalid shared clear credit.");
                credits.Add(credit);
            }
        }
        // Each tuple keeps the recovery's previous award flag, amount and shared flag so the catch
        // block can restore them.
        var recoveries = new List<(RecoveryRecord Recovery, bool OldAward, int OldCoins, bool OldShared)>();
        foreach (var recipient in result.recipients.Where(r => r.survivor))
        {
            var recovery = _journal.Find(recipient.character);
            // Recoveries belonging to another run or character epoch are left alone.
            if (recovery is null || recovery.run != result.run || recovery.epoch != recipient.epoch) continue;
            // An award already issued is accepted only if it came from a shared clear with the
            // same coin amount, so a repeated call changes nothing.
            if (recovery.awardIssued && (!recovery.sharedClear || recovery.award != recipient.Coins))
                throw new InvalidOperationException("Clear survivor award conflicts with previous evidence; no credit was replaced.");
            recoveries.Add((recovery, recovery.awardIssued, recovery.award, recovery.sharedClear));
        }
        // Journal lists change only after every check above has passed, so any earlier throw
        // leaves the journal untouched.
        if (createResult) _journal.Data.clearRewards.Add(result);
        _journal.Data.commerce.AddRange(credits);
        foreach (var change in recoveries)
        {
            // Each collected recovery was found through one of this snapshot's survivor
            // recipients, so its recipient entry is looked up by character.
            var credit = result.recipients.Find(r => r.character == change.Recovery.character)!;
            change.Recovery.awardIssued = true;
            change.Recovery.award = credit.Coins;
            change.Recovery.sharedClear = true;
        }
        // Every credit is one exact balance-authoritative material transaction. The source family is a
        // mandatory rule-2 journal contract, and a shared clear is the native absolute splitter rule 3,
        // so schema migration must precede the first reward evidence, not merely the global coin setting.
        try
        {
            // Schema requirements are applied inside the try, so a failure there also rolls back
            // the in-memory additions.
            if (result.sharedRewardRule > 0) _journal.RequireSharedRewardSchema(result.sharedRewardRule);
            if (result.balanceRule > 0) _journal.RequireBalanceSchema();
            _journal.Save(true);
        }
        catch
        {
            // The rollback undoes credits, the new snapshot and the recovery marks before
            // rethrowing. The session cache keeps the snapshot for a retry.
            foreach (var credit in credits) _journal.Data.commerce.Remove(credit);
            if (createResult) _journal.Data.clearRewards.Remove(result);
            foreach (var change in recoveries)
            {
                change.Recovery.awardIssued = change.OldAward;
                change.Recovery.award = change.OldCoins;
                change.Recovery.sharedClear = change.OldShared;
            }
            throw;
        }
        // The XP bridge is told only after the journal save succeeded, and only for floors above
        // 0. Survivor character ids are parsed as invariant-culture long values.
        if (result.floor > 0)
            Integration.ProphecyXpBridge.ConfirmClear(
                result.run, result.run, result.floor, 0,
                result.recipients.Where(r => r.survivor).Select(r => long.Parse(r.character, CultureInfo.InvariantCulture)));
        return result;
    }

    /// <summary>
    /// Compares every identifying field, including the current world UID and the recipient's coin
    /// amount. It does not look at `state` or `confirmed`; callers test those themselves when they
    /// need them.
    /// </summary>
    private static bool MatchesClearReward(CommerceOperation op, ClearRewardRecord result, ClearRewardRecipient recipient) =>
        op.Valid && op.id == recipient.transaction && op.character == recipient.character && op.kind == "reward" &&
        op.world == ZNet.instance.GetWorldUID() && op.run == result.run && op.floor == result.floor &&
        op.source == "clear:" + result.run && op.amount == recipient.Coins;

    /// <summary>
    /// True when the operation is the payment or any credit of a journaled clear, or the
    /// transaction of an opened paid key. `TrimCommerce` keeps such rows.
    /// </summary>
    private bool RetainClearCommerce(CommerceOperation operation) =>
        _journal.Data.clearRewards.Any(r => r.payment == operation.id || r.recipients.Any(recipient => recipient.transaction == operation.id)) ||
        _journal.Data.keyOpenings.Any(k => k.coinPayment && k.state == "opened" && k.transaction == operation.id);

    /// <summary>
    /// Brings a member's completion record and client progress up to the highest floor the member
    /// survived, taking only clears with the member's current epoch into account.
    /// </summary>
    private void ReconcileClearProgress(Member member)
    {
        if (!member.CharacterReady) return;
        // `DefaultIfEmpty(-1)` yields -1 when there are no such clears. Clears at floors 2 and 5
        // give 5, and with a stored highest of 3 the completion is raised to 5.
        var floor = _journal.Data.clearRewards.Where(r => r.recipients.Any(recipient =>
            recipient.survivor && recipient.character == member.Character && recipient.epoch == member.CharacterEpoch))
            .Select(r => r.floor).DefaultIfEmpty(-1).Max();
        if (floor < 0) return;
        var highest = _journal.Data.completions.Find(c => c.character == member.Character);
        if (highest is null || highest.epoch != member.CharacterEpoch || highest.highest < floor)
            _journal.Complete(member.Character, floor, member.CharacterEpoch);
        // Progress is sent only when the floor beats the member's current best, so repeated calls
        // stay quiet.
        if (floor > member.Best) SendProgress(member, floor);
    }

    /// <summary>
    /// Retires at most four snapshots per call. A snapshot qualifies only if no session or recovery
    /// uses its run, every survivor has a completion at or above its floor, and every paid
    /// recipient's credit is done and confirmed. It removes them in memory and does not save.
    /// </summary>
    private void TrimClearRewards()
    {
        foreach (var result in _journal.Data.clearRewards.Where(r =>
            !_sessions.Values.Any(s => s.Run == r.run) && !_journal.Data.recoveries.Any(recovery => recovery.run == r.run) &&
            r.recipients.Where(recipient => recipient.survivor).All(recipient =>
                _journal.Data.completions.Any(c => c.character == recipient.character && c.epoch == recipient.epoch && c.highest >= r.floor)) &&
            r.recipients.All(recipient => recipient.Coins == 0 || _journal.Data.commerce.Any(o =>
                o.id == recipient.transaction && o.state == "done" && o.confirmed)))
            .ToArray().Take(4))
        {
            // A failed validation throws out of the loop, so snapshots removed earlier in the same
            // call stay removed.
            ValidateCompletedClear(result);
            _journal.Data.clearRewards.Remove(result);
        }
    }

    /// <summary>
    /// Throws `InvalidDataException` unless the entry payment and every paid credit still match the
    /// snapshot and every credit is done and confirmed.
    /// </summary>
    private void ValidateCompletedClear(ClearRewardRecord result)
    {
        if (!result.Valid)
            throw new InvalidDataException("Invalid clear result cannot retire its financial evidence.");
        // A floor-0 clear has no entry payment to check.
        var payment = result.floor == 0 ? null : _journal.Data.commerce.Find(o => o.id == result.payment);
        if (result.floor > 0 && (payment is null || !payment.Valid || payment.kind != "entry" || payment.state != "done" ||
            payment.world != ZNet.instance.GetWorldUID() || payment.character != result.payer || payment.floor != result.floor ||
            payment.amount != result.fee || payment.source != payment.id))
            throw new InvalidDataException("Clear entry evidence is unavailable; its result and receipts remain active.");
        var credits = new List<CommerceOperation>();
        foreach (var recipient in result.recipients.Where(r => r.Coins > 0))
        {
            var operation = _journal.Data.commerce.Find(o => o.id == recipient.transaction);
            if (operation is null || !MatchesClearReward(operation, result, recipient) || operation.state != "done" || !operation.confirmed)
                throw new InvalidDataException("Clear credit evidence is incomplete; its result and receipts remain active.");
            credits.Add(operation);
        }
    }

    /// <summary>
    /// Removes a completed Rift outcome's reward rows and, for schema 1, its gold payment. It
    /// returns false when the Rift walk does not confirm completion, which includes a missing
    /// plugin or walk, or when any present row disagrees with the outcome. Share rows that are
    /// missing are skipped.
    /// </summary>
    internal bool RetireCompletedRiftCommerce(RiftOutcome outcome)
    {
        var walk = BeyondPlugin.Instance?.RiftWalk?.CompletedOutcome(outcome);
        if (walk != true) return false;
        var remove = new List<CommerceOperation>();
        foreach (var share in outcome.shares.Where(s => s.coins > 0))
        {
            var operation = _journal.Data.commerce.Find(o => o.id == share.transaction);
            if (operation is null) continue;
            // A row that is the same object `AbandonedRiftReward` returns for this transaction is
            // exempt from the done and confirmed test.
            var abandoned = operation == AbandonedRiftReward(share.transaction, false);
            if (!operation.Valid || (!abandoned && (operation.state != "done" || !operation.confirmed)) ||
                operation.character != share.character.ToString(CultureInfo.InvariantCulture) ||
                operation.world != outcome.world || operation.run != outcome.run || operation.amount != share.coins ||
                operation.kind != "reward" || operation.source != (outcome.schema is 3 or 4 ? "rift:boss:" + outcome.eventId : "rift:clear:" + outcome.run) ||
                operation.epoch != share.epoch) return false;
            remove.Add(operation);
        }
        if (outcome.schema == 1)
        {
            var payment = _journal.Data.commerce.Find(o => o.source == "rift:reward:" + outcome.run);
            if (payment is not null && (!payment.Valid || payment.state != "done" || !payment.confirmed ||
                payment.world != outcome.world || payment.run != outcome.run || payment.amount != outcome.gold ||
                payment.character != outcome.opener.ToString(CultureInfo.InvariantCulture))) return false;
            if (payment is not null) remove.Add(payment);
        }
        // Nothing to remove counts as success and skips the save.
        if (remove.Count == 0) return true;
        foreach (var operation in remove) _journal.Data.commerce.Remove(operation);
        try { _journal.Save(true); }
        catch { _journal.Data.commerce.AddRange(remove); throw; }
        return true;
    }

    private bool CommerceBusy(string character) =>
        CommerceReconciliation.IsBusy(_journal.Data.commerce, character);

    /// <summary>
    /// Tells the client that the purchase with this transaction has ended, with an optional
    /// message.
    /// </summary>
    private void EndPurchase(Member member, string id, string message = "")
    {
        _network.Order(member.Peer, new() { kind = "purchaseend", transaction = id, message = message });
    }

    /// <summary>
    /// The message is always shown. `purchaseend` is sent only when the transaction parses as a
    /// 32-digit `N`-format GUID, so a malformed id gets no end order.
    /// </summary>
    private void RejectPurchase(Member member, TrialRequest request, string message)
    {
        Tell(member.Peer, message);
        if (Guid.TryParseExact(request.transaction, "N", out _))
            EndPurchase(member, request.transaction, message);
    }

    /// <summary>
    /// Delegates retirement, passing the journal schema, this character's bank account, the
    /// pending-dismissal flag, the reference test below and a save callback.
    /// </summary>
    private void RetireCompletedSupersededCommerce(string character)
    {
        SupersededCommerceRetirement.Retire(
            _journal.Data.commerce, character, ZNet.instance.GetWorldUID(), _journal.Data.schema,
            // Account epochs are journal-wide. A retained completed operation that predates its member's
            // reset must still keep the pending recording backup authorized for a safe retry after restart.
            _journal.Data.characterBankAccounts.Find(account => account.character == character),
            _dismissalSavePending.Contains(character), SupersededCommerceReferenced,
            () => _journal.Save(true));
    }

    private void TrimCommerce(string character)
    {
        TrimClearRewards();
        // At most four done and confirmed operations of the listed sources are removed per call; a Rift's entry
        // and refund stay as its run's receipts, which the closed run's retirement removes. A journaled clear's
        // payment or credit stays, and so do trader payments, which the admission retirement removes with their admission.
        foreach (var operation in _journal.Data.commerce.Where(o => o.character == character && !RetainClearCommerce(o) &&
                 o.state == "done" && o.confirmed && (new[] { "trial:", "slot:", "arena:", "dismiss:", "fortune:", "runechest:",
                     "anvil:", "rift:riftkey:", "auricbounty:", "rift:boss:", "rift:clear:", "auric:" }.Any(p => o.source.StartsWith(p, StringComparison.Ordinal))))
                 .ToArray().Take(4))
        {
            // An `auric:` row is removed only when the realm confirms its bounty retirement. A
            // false or missing realm keeps it, but it still uses one of the four slots taken
            // above.
            if (operation.source.StartsWith("auric:", StringComparison.Ordinal) &&
                BeyondPlugin.Instance?.Runtime?.Realm?.RetireCompletedBounty(operation) != true) continue;
            _journal.Data.commerce.Remove(operation);
        }
    }

    /// <summary>
    /// True when any live hub state or journal record still points at this operation's character,
    /// run or id, which keeps superseded operations from being retired.
    /// </summary>
    private bool SupersededCommerceReferenced(CommerceOperation operation)
    {
        var character = operation.character; var run = operation.run; var id = operation.id;
        if (_preparing?.Character == character || _pendingOpening?.Record.character == character ||
            _pendingOpening?.Record.transaction == id || _pendingOpening?.Record.run == run ||
            _members.Values.Any(member => member.Character == character &&
                (member.Membership != MembershipState.None || member.ResetEpoch.Length != 0 ||
                 member.ResetFromEpoch.Length != 0 || member.Transactions.Contains(id))) ||
            // No current hub run is admissible while its character account epoch is reset. The open-run
            // registry must therefore be authoritative for forgotten Release rather than merely visible runs.
            !ClosedHubRun(run))
            return true;

        return _journal.Data.clearRewards.Any(clear => clear.run == run || clear.payment == id ||
                   clear.recipients.Any(recipient => recipient.transaction == id)) ||
               _journal.Data.keyOpenings.Any(opening => opening.run == run || opening.transaction == id) ||
               _journal.Data.recoveries.Any(recovery => recovery.character == character || recovery.run == run ||
                   recovery.hubDeparture == run || recovery.hubPayment == id) ||
               _journal.Data.traderAdmissions.Any(admission => admission.run == run || admission.payment == id) ||
               _journal.Data.hubTransfers.Any(transfer => transfer.sourceRun == run || transfer.destinationRun == run ||
                   transfer.source?.run == run || transfer.source?.hubPayment == id) ||
               _journal.Data.commerce.Any(other => !ReferenceEquals(other, operation) &&
                   (other.id == id || other.source == id ||
                    (other.run == run && (other.state != "done" || !other.confirmed) && other.state != "declined")));
    }

    /// <summary>
    /// Idempotent per character, kind and source: an existing row is returned unchanged even if the
    /// amount or product differ. Otherwise a row is built, validated, added and saved before it is
    /// returned, so the intent is durable before `SendCommerce` can expose it.
    /// </summary>
    private CommerceOperation QueueCommerce(Member member, string kind, int amount, int floor, string run, string source,
        string id = "", string product = "", int quantity = 0, int bankPart = 0, int carriedPart = 0,
        string? rewardEpoch = null)
    {
        var existing = _journal.Data.commerce.FirstOrDefault(o => o.character == member.Character && o.kind == kind && o.source == source);
        if (existing is not null) return existing;
        // Durably select the offline fulfilment rule before exposing a payment intent. Private chests
        // apply on their original floor after a crash even when that floor changes a material price.
        if (source.StartsWith("runechest:", StringComparison.Ordinal)) _journal.RequirePrivateRunicChestPurchaseSchema();
        if (source.StartsWith("anvil:", StringComparison.Ordinal)) _journal.RequirePrivateAnvilPurchaseSchema();
        // A floor-altar key is an inseparable Ashlands purchase of the current two-table source.
        // Its rewrote table must never bill its normal price in place and strand the returned
        // entrance. The ordinary private-chest/Anvil migrations remain source-local.
        if (kind == "purchase" && NativeBossTrader.IsPrefab(product))
            _journal.RequireNativeBossTraderSchema();
        var op = new CommerceOperation
        {
            id = id.Length == 0 ? Guid.NewGuid().ToString("N") : id,
            character = member.Character, kind = kind, amount = amount, floor = floor, run = run, source = source,
            product = product, quantity = quantity, bankPart = bankPart, carriedPart = carriedPart,
            world = ZNet.instance.GetWorldUID(), epoch = rewardEpoch ?? member.CharacterEpoch
        };
        if (!op.Valid) throw new InvalidOperationException("Invalid commerce authorization.");
        _journal.Data.commerce.Add(op);
        _journal.Save(true);
        return op;
    }

    /// <summary>
    /// Sends a waiting or done operation to the member's peer. It returns silently for superseded
    /// rows, members who are not ready, reset or awaiting a dismissal save, and any other state.
    /// </summary>
    private void SendCommerce(Member member, CommerceOperation op)
    {
        if (op.resetSuperseded || !member.CharacterReady || _dismissalSavePending.Contains(member.Character)) return;
        if (member.ResetEpoch.Length != 0 || !member.CharacterReady || _dismissalSavePending.Contains(member.Character)) return;
        if (op.state is not "waiting" and not "done") return;
        var walk = BeyondPlugin.Instance?.RiftWalk;
        // Rift boss rewards that are not chest or anvil candidates are held back when no Rift walk
        // exists or the walk chooses to defer them.
        if (!Integration.PrivateRunicChestPurchasePolicy.IsCandidate(op) && !Integration.PrivateAnvilPurchasePolicy.IsCandidate(op) && op.kind == "reward" && op.source.StartsWith("rift:boss:", StringComparison.Ordinal) &&
            (walk is null || walk.DeferClearCommerce(op))) return;
        // Saving before sending makes the journal durable ahead of anything the client may act on.
        _journal.Save(true);
        var envelope = op.CopyForEnvelope();
        // The envelope always travels as waiting. Only the order kind, `commercedone` versus
        // `commerce`, tells the client the operation is already done.
        envelope.state = "waiting";
        // No recovery leg awaits a bank verdict. A confirmed one-session slot must reach a stock exact
        // purchase before that slot's eight-second dismissal, while ordinary journal material buys a
        // durable recipe instead. Old clients and anonymous bank accounts retain the verified normal path.
        if (Integration.PrivateRunicChestPurchasePolicy.IsCandidate(op))
        { SendRunicChestCommerce(member, op, envelope); return; }
        if (Integration.PrivateAnvilPurchasePolicy.IsCandidate(op))
        { SendAnvilCommerce(member, op, envelope); return; }
        RiftClearGrant? clear = null;
        // A Rift clear grant is attached when the walk provides one; otherwise `riftClear` stays
        // null.
        walk?.TryClearGrant(envelope, out clear);
        _network.Order(member.Peer, new() { kind = op.state == "done" ? "commercedone" : "commerce", commerce = envelope, riftClear = clear });
    }
}
