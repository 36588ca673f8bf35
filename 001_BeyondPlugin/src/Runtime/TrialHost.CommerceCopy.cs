/*
 * Freezes, pays out and retires the coin rewards of a trial clear, and drives the per-character
 * commerce queue kept in the journal. FreezeClearRewards builds or reloads one ClearRewardRecord
 * per run and queues a reward operation for each paid recipient. It also marks survivor recovery
 * awards, then saves everything in one step and undoes the in-memory changes if that save fails.
 * ReconcileCommerce is the per-member entry point: it brings clear progress and refunds up to date
 * and declines authorizations from a superseded epoch. It then resends the selected operation, or
 * authorizes it against the bank account and sends it. The trim and retire methods remove settled
 * evidence only after its linked operations are done and confirmed, and the trim methods take at
 * most four records per call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Beyond.Core;
using BepInEx.Logging;
using Beyond.Plugin.Integration;
using Steamworks;

namespace Beyond.Plugin.Runtime;

internal sealed partial class TrialHost : IDisposable
{
    /// <summary>
    /// Returns the run's entitlement snapshot, reusing the one on the session or in the journal, so
    /// a repeated call does not pay twice. A new plan is computed from the rules and the given
    /// survivors only when neither exists. Whenever the entry payment, existing credits or earlier
    /// awards disagree with the snapshot, it throws instead of guessing.
    /// </summary>
    private ClearRewardRecord FreezeClearRewards(Session session, Member[] survivors)
    {
        ClearRewardRecord? result = session.ClearRewards ?? _journal.Data.clearRewards.Find(r => r.run == session.Run);
        if (result == null)
        {
            int fee = 0;
            string feePayment = "";
            if (session.Floor > 0)
            {
                // A floor above zero means the opener paid an entry fee. Exactly one opened,
                // coin-paid key opening for this run, opener and floor must identify it, so zero
                // matches or two matches both stop the clear.
                KeyOpeningRecord[] openings = _journal.Data.keyOpenings.Where(r =>
                    r.coinPayment && r.state == "opened" && r.run == session.Run &&
                    r.character == session.Opener && r.floor == session.Floor).ToArray();
                if (openings.Length != 1)
                {
                    throw new InvalidOperationException("Clear has no unique evidenced paid opening; reward retained without guessing its fee.");
                }
                CommerceOperation? charge = _journal.Data.commerce.Find(
                    o => o.id == openings[0].transaction);
                // The charge must be a completed entry that is its own source and belongs to the
                // same opener and floor. Its bank and carried parts must also add up, e.g. 30 + 20
                // for an amount of 50; anything else leaves the fee unknown.
                if (charge == null || !charge.Valid || charge.kind != "entry" || charge.state != "done" ||
                    charge.source != charge.id || charge.character != session.Opener || charge.floor != session.Floor ||
                    charge.bankPart + charge.carriedPart != charge.amount)
                {
                    throw new InvalidOperationException("Clear entry payment is ambiguous; reward retained without inferred reimbursement.");
                }
                // Any refund sourced from this charge that was not declined means the fee was
                // already returned, so the clear does not return it again.
                if (_journal.Data.commerce.Any(o => o.kind == "refund" && o.source == charge.id && o.state != "declined"))
                {
                    throw new InvalidOperationException("Clear entry already has refund evidence; no second reimbursement is authorized.");
                }
                fee = charge.amount;
                feePayment = charge.id;
            }

            int balanceRule = session.Attempt.Rules.BalanceRule;
            int sharedRule = session.Attempt.Rules.SharedRewardRule;
            IEnumerable<string> recipientIds = survivors.Select(m => m.Character);
            // A positive shared rule wins. Otherwise balance rule 0 picks the plain plan and any
            // other balance rule picks the numbered one, e.g. sharedRule 0 and balanceRule 2 gives
            // BalanceEconomyRules.Numbered and schema 2 below. On floor 0 the fee stays 0 and the
            // payment stays empty.
            ClearRewardPlan plan = sharedRule > 0
                ? SharedClearRewards.Create(session.Attempt.Rules.CoinPool, fee, session.Opener,
                    recipientIds, sharedRule)
                : balanceRule == 0
                    ? ClearRewardPlan.Create(session.Attempt.Rules.CoinPool, fee, session.Opener, recipientIds)
                    : BalanceEconomyRules.Numbered(session.Attempt.Rules.CoinPool, fee, session.Opener, recipientIds);
            HashSet<string> survivorIds = new(survivors.Select(m => m.Character), StringComparer.Ordinal);
            // A planned recipient missing from the survivors gets survivor false and an empty
            // epoch. Each transaction id is derived from the run and the character by
            // ClearRewardPlan.TransactionId.
            result = new ClearRewardRecord
            {
                schema = sharedRule > 0 ? 3 : balanceRule == 0 ? 1 : 2,
                sharedRewardRule = sharedRule,
                balanceRule = balanceRule,
                run = session.Run,
                floor = session.Floor,
                payer = session.Opener,
                payment = feePayment,
                gross = plan.GrossCoins,
                fee = plan.PaidFee,
                recipients = plan.Shares.Select(s => new ClearRewardRecipient
                {
                    character = s.Character,
                    feeReturn = s.FeeReturn,
                    survivorShare = s.SurvivorShare,
                    survivor = survivorIds.Contains(s.Character),
                    epoch = survivors.FirstOrDefault(m => m.Character == s.Character)?.CharacterEpoch ?? "",
                    transaction = ClearRewardPlan.TransactionId(session.Run, s.Character),
                }).ToList()
            };
            // Caching the snapshot on the session lets a retry after a failed save reuse it
            // instead of recomputing the plan.
            session.ClearRewards = result;
        }
        if (!result.Valid)
        {
            throw new InvalidOperationException("Invalid clear entitlement snapshot; evidence retained.");
        }

        // True only when no snapshot for this run is in the journal yet, which means this call is
        // the one that records it.
        bool createdSnapshot = !_journal.Data.clearRewards.Any(r => r.run == result.run);
        List<CommerceOperation> requests = [];
        foreach (ClearRewardRecipient recipient in result.recipients.Where(r => r.Coins > 0))
        {
            CommerceOperation[] existing = _journal.Data.commerce.Where(o =>
                o.id == recipient.transaction ||
                (o.character == recipient.character && o.kind == "reward" && o.source == "clear:" + result.run))
                .ToArray();
            // Existing credits are found by transaction id or by the same character's clear-reward
            // source. More than one hit, or a single hit that differs in any field checked by
            // MatchesClearReward, is a conflict, and nothing is overwritten.
            if (existing.Length > 1 || existing.Length == 1 && !MatchesClearReward(existing[0], result, recipient))
            {
                throw new InvalidOperationException("Clear credit conflicts with existing evidence; no credit was replaced.");
            }
            if (existing.Length == 1)
            {
                continue;
            }
            // A snapshot already journaled without its credit is treated as inconsistent, and no
            // new receipt is created for it.
            if (!createdSnapshot)
            {
                throw new InvalidOperationException("A frozen clear credit is missing; evidence retained without recreating a receipt.");
            }
            CommerceOperation request = new()
            {
                id = recipient.transaction,
                character = recipient.character,
                kind = "reward",
                amount = recipient.Coins,
                run = result.run,
                floor = result.floor,
                source = "clear:" + result.run,
                world = ZNet.instance.GetWorldUID(),
                epoch = recipient.epoch
            };
            if (!request.Valid)
            {
                throw new InvalidOperationException("Invalid shared clear credit.");
            }
            requests.Add(request);
        }

        // Each tuple keeps a survivor's recovery fields from before the change, so the catch below
        // can restore them.
        List<(RecoveryRecord Record, bool Awarded, int Coins, bool Shared)> challengeChanges = [];
        foreach (ClearRewardRecipient recipient in result.recipients.Where(r => r.survivor))
        {
            RecoveryRecord? record = _journal.Find(recipient.character);
            // Only a recovery record from this run with the same character epoch is updated; other
            // survivors are skipped without error.
            if (record == null || record.run != result.run || record.epoch != recipient.epoch)
            {
                continue;
            }
            if (record.awardIssued)
            {
                // An award already issued is accepted only if it came from a shared clear with the
                // same coin amount, which makes a retry harmless.
                if (!record.sharedClear || record.award != recipient.Coins)
                {
                    throw new InvalidOperationException("Clear survivor award conflicts with previous evidence; no credit was replaced.");
                }
            }
            challengeChanges.Add((record, record.awardIssued, record.award, record.sharedClear));
        }

        // Journal mutations start only after every check above has passed, so a throw before this
        // point leaves the journal untouched.
        if (createdSnapshot)
        {
            _journal.Data.clearRewards.Add(result);
        }
        _journal.Data.commerce.AddRange(requests);
        foreach ((RecoveryRecord record, _, _, _) in challengeChanges)
        {
            ClearRewardRecipient recipient = result.recipients.Find(r => r.character == record.character)!;
            record.awardIssued = true;
            record.award = recipient.Coins;
            record.sharedClear = true;
        }
        // The schema requirements and the durable save act as one step. If any of them throws, the
        // added snapshot and requests are removed, each recovery record is restored, and the
        // exception is rethrown.
        try
        {
            if (result.sharedRewardRule > 0)
            {
                _journal.RequireSharedRewardSchema(result.sharedRewardRule);
            }
            if (result.balanceRule > 0)
            {
                _journal.RequireBalanceSchema();
            }
            _journal.Save(true);
        }
        catch
        {
            foreach (CommerceOperation request in requests)
            {
                _journal.Data.commerce.Remove(request);
            }
            if (createdSnapshot)
            {
                _journal.Data.clearRewards.Remove(result);
            }
            foreach ((RecoveryRecord record, bool awarded, int coins, bool shared) in challengeChanges)
            {
                record.awardIssued = awarded;
                record.award = coins;
                record.sharedClear = shared;
            }
            throw;
        }
        // Progress is confirmed only for paid floors, passing each survivor's character string
        // parsed as a long with the invariant culture.
        if (result.floor > 0)
        {
            ProphecyXpBridge.ConfirmClear(result.run, result.run, result.floor, 0,
                result.recipients.Where(r => r.survivor).Select(r => long.Parse(r.character,
                    System.Globalization.CultureInfo.InvariantCulture)));
        }
        return result;
    }

    /// <summary>
    /// True only when the operation is valid and matches the recipient's expected credit in id,
    /// character, kind, current world, run, floor, source and amount. State and confirmation are
    /// checked separately by callers that need them.
    /// </summary>
    private static bool MatchesClearReward(
        CommerceOperation op,
        ClearRewardRecord result,
        ClearRewardRecipient recipient) =>
        op.Valid && op.id == recipient.transaction && op.character == recipient.character &&
        op.kind == "reward" && op.world == ZNet.instance.GetWorldUID() &&
        op.run == result.run && op.floor == result.floor &&
        op.source == "clear:" + result.run && op.amount == recipient.Coins;

    /// <summary>
    /// Reports whether any remaining clear snapshot still refers to the operation, either as its
    /// entry payment or as a recipient's credit.
    /// </summary>
    private bool RetainClearCommerce(CommerceOperation operation) =>
        _journal.Data.clearRewards.Any(r => r.payment == operation.id ||
            r.recipients.Any(recipient => recipient.transaction == operation.id));

    /// <summary>
    /// Finds the highest floor among snapshots that list this member as a survivor in the current
    /// epoch. For example, floors 3 and 5 give 5, while no match gives -1 through DefaultIfEmpty,
    /// so nothing happens.
    /// </summary>
    private void ReconcileClearProgress(Member member)
    {
        if (!member.CharacterReady)
        {
            return;
        }
        int floor = _journal.Data.clearRewards.Where(r =>
            r.recipients.Any(recipient => recipient.survivor &&
                recipient.character == member.Character && recipient.epoch == member.CharacterEpoch))
            .Select(r => r.floor).DefaultIfEmpty(-1).Max();
        if (floor < 0)
        {
            return;
        }
        // Complete is called only when the record is missing, belongs to another epoch or is below
        // the floor; a higher value in the same epoch is left alone.
        CompletionRecord? completion = _journal.Data.completions.Find(c => c.character == member.Character);
        if (completion == null || completion.epoch != member.CharacterEpoch || completion.highest < floor)
        {
            _journal.Complete(member.Character, floor, member.CharacterEpoch);
        }
        // Progress is sent to the member only when the floor beats their recorded best.
        if (floor > member.Best)
        {
            SendProgress(member, floor);
        }
    }

    /// <summary>
    /// A snapshot is retired only when no session or recovery refers to its run and every survivor
    /// has a same-epoch completion at least as high as its floor. Every paid recipient's credit
    /// must also be done and confirmed. At most four snapshots are taken per call.
    /// </summary>
    private void TrimClearRewards()
    {
        foreach (ClearRewardRecord result in _journal.Data.clearRewards.ToArray().Where(r =>
            !_sessions.Values.Any(s => s.Run == r.run) &&
            !_journal.Data.recoveries.Any(recovery => recovery.run == r.run) &&
            r.recipients.Where(recipient => recipient.survivor).All(recipient =>
                _journal.Data.completions.Any(c => c.character == recipient.character &&
                    c.epoch == recipient.epoch && c.highest >= r.floor)) &&
            r.recipients.All(recipient => recipient.Coins == 0 || _journal.Data.commerce.Any(o => o.id ==
                recipient.transaction && o.state == "done" && o.confirmed))).Take(4))
        {
            // Validation throws before removal on inconsistent evidence, which keeps that snapshot
            // and also stops the remaining candidates of this call.
            ValidateCompletedClear(result);
            _journal.Data.clearRewards.Remove(result);
        }
    }

    /// <summary>
    /// Rechecks a snapshot before it is discarded. For a paid floor, the entry payment must match
    /// the payer, floor, fee and current world, and each paid credit must match and be done and
    /// confirmed. It either returns normally or throws InvalidDataException.
    /// </summary>
    private void ValidateCompletedClear(ClearRewardRecord result)
    {
        if (!result.Valid)
        {
            throw new InvalidDataException("Invalid clear result cannot retire its financial evidence.");
        }
        CommerceOperation? payment = result.floor == 0 ? null : _journal.Data.commerce.Find(o => o.id == result.payment);
        if (result.floor > 0 && (payment == null || !payment.Valid || payment.kind != "entry" ||
            payment.state != "done" || payment.world != ZNet.instance.GetWorldUID() ||
            payment.character != result.payer || payment.floor != result.floor ||
            payment.amount != result.fee || payment.source != payment.id))
        {
            throw new InvalidDataException("Clear entry evidence is unavailable; its result and receipts remain active.");
        }
        List<CommerceOperation> rewards = [];
        foreach (ClearRewardRecipient recipient in result.recipients.Where(r => r.Coins > 0))
        {
            CommerceOperation? reward = _journal.Data.commerce.Find(o => o.id == recipient.transaction);
            if (reward == null || !MatchesClearReward(reward, result, recipient) ||
                reward.state != "done" || !reward.confirmed)
            {
                throw new InvalidDataException("Clear credit evidence is incomplete; its result and receipts remain active.");
            }
            rewards.Add(reward);
        }
    }

    /// <summary>
    /// Removes a rift outcome's reward operations only after RiftWalk reports the outcome
    /// completed. Rewards not found are skipped, and any present reward that fails the checks
    /// returns false with no change. It returns true when there is nothing to remove or the removal
    /// was saved.
    /// </summary>
    internal bool RetireCompletedRiftCommerce(RiftOutcome outcome)
    {
        if (BeyondPlugin.Instance?.RiftWalk?.CompletedOutcome(outcome) != true)
        {
            return false;
        }
        List<CommerceOperation> remove = [];
        foreach (RiftRewardShare share in outcome.shares.Where(s => s.coins > 0))
        {
            CommerceOperation? reward = _journal.Data.commerce.Find(o => o.id == share.transaction);
            if (reward == null)
            {
                continue;
            }
            // Schemas 3 and 4 tie the reward source to the boss event id, while other schemas use
            // the run's clear source; the share's epoch must match too.
            bool valid = reward.Valid && reward.state == "done" && reward.confirmed &&
                reward.character == share.character.ToString(System.Globalization.CultureInfo.InvariantCulture) &&
                reward.world == outcome.world && reward.run == outcome.run &&
                reward.amount == share.coins && reward.kind == "reward" &&
                reward.source == (outcome.schema is 3 or 4
                    ? "rift:boss:" + outcome.eventId : "rift:clear:" + outcome.run) && reward.epoch == share.epoch;
            if (!valid)
            {
                return false;
            }
            remove.Add(reward);
        }
        // Schema 1 outcomes may also carry one hold operation for the opener's gold. It must be
        // settled and match the outcome before it is removed with the rewards.
        if (outcome.schema == 1)
        {
            CommerceOperation? hold = _journal.Data.commerce.Find(o => o.source == "rift:reward:" + outcome.run);
            if (hold != null && (!hold.Valid || hold.state != "done" || !hold.confirmed || hold.world != outcome.world ||
                hold.run != outcome.run || hold.amount != outcome.gold ||
                hold.character != outcome.opener.ToString(System.Globalization.CultureInfo.InvariantCulture)))
            {
                return false;
            }
            if (hold != null)
            {
                remove.Add(hold);
            }
        }
        if (remove.Count == 0)
        {
            return true;
        }
        // Removal happens in memory first. If the save throws, the operations are appended back at
        // the end of the list and the exception is rethrown.
        foreach (CommerceOperation operation in remove)
        {
            _journal.Data.commerce.Remove(operation);
        }
        try
        {
            _journal.Save(true);
        }
        catch
        {
            _journal.Data.commerce.AddRange(remove);
            throw;
        }
        return true;
    }
    private bool CommerceBusy(string character) => CommerceReconciliation.IsBusy(_journal.Data.commerce, character);
    private void EndPurchase(Member member, string id, string message = "") =>
        _network.Order(member.Peer, new TrialOrder { kind = "purchaseend", transaction = id, message = message });
    /// <summary>
    /// The player always hears the message. The purchase-end order is sent only when the request's
    /// transaction parses as an N-format Guid.
    /// </summary>
    private void RejectPurchase(Member member, TrialRequest request, string message)
    {
        Tell(member.Peer, message);
        if (Guid.TryParseExact(request.transaction, "N", out _))
        {
            EndPurchase(member, request.transaction, message);
        }
    }
    /// <summary>
    /// Settles clear snapshots first, then removes up to four done and confirmed operations of this
    /// character whose source has one of the listed prefixes. A plain rift source qualifies only
    /// for entries and refunds.
    /// </summary>
    private void TrimCommerce(string character)
    {
        TrimClearRewards();
        foreach (CommerceOperation op in _journal.Data.commerce.ToArray().Where(o =>
            o.character == character && o.state == "done" && o.confirmed &&
            (o.source.StartsWith("trial:", StringComparison.Ordinal) || o.source.StartsWith("slot:", StringComparison.Ordinal) ||
             o.source.StartsWith("arena:", StringComparison.Ordinal) || o.source.StartsWith("dismiss:", StringComparison.Ordinal) ||
             o.source.StartsWith("fortune:", StringComparison.Ordinal) || o.source.StartsWith("runechest:", StringComparison.Ordinal) ||
             o.source.StartsWith("anvil:", StringComparison.Ordinal) || o.source.StartsWith("rift:riftkey:", StringComparison.Ordinal) ||
             o.source.StartsWith("auricbounty:", StringComparison.Ordinal) ||
             o.source.StartsWith("rift:boss:", StringComparison.Ordinal) ||
             o.source.StartsWith("rift:clear:", StringComparison.Ordinal) ||
             (o.source.StartsWith("rift:", StringComparison.Ordinal) && (o.kind == "entry" || o.kind == "refund")) ||
             o.source.StartsWith("auric:", StringComparison.Ordinal))).Take(4))
        {
            // An auric operation is removed only after the realm confirms its bounty is retired. A
            // skipped one still uses one of the four slots, because Take runs before the loop.
            if (op.source.StartsWith("auric:", StringComparison.Ordinal) &&
                BeyondPlugin.Instance?.Runtime?.Realm?.RetireCompletedBounty(op) != true)
            {
                continue;
            }
            _journal.Data.commerce.Remove(op);
        }
    }
    /// <summary>
    /// Idempotent per character, kind and source: an existing match is returned as it is, without
    /// comparing amount or id, so each separate authorization needs a distinct source. A new
    /// operation gets a fresh N-format Guid when no id is given, and the reward epoch, when passed,
    /// overrides the member's current one.
    /// </summary>
    private CommerceOperation QueueCommerce(Member member, string kind, int amount, int floor, string run, string source,
        string id = "", string product = "", int quantity = 0, int bankPart = 0, int carriedPart = 0,
        string? rewardEpoch = null)
    {
        CommerceOperation? existing = _journal.Data.commerce.FirstOrDefault(o => o.character == member.Character &&
            o.kind == kind && o.source == source);
        if (existing != null)
        {
            return existing;
        }
        // Schema requirements are raised before the operation is created, so a failing requirement
        // adds nothing to the journal.
        if (source.StartsWith("runechest:", StringComparison.Ordinal))
        {
            _journal.RequirePrivateRunicChestPurchaseSchema();
        }
        if (source.StartsWith("anvil:", StringComparison.Ordinal))
        {
            _journal.RequirePrivateAnvilPurchaseSchema();
        }
        if (kind == "purchase" && NativeBossTrader.IsPrefab(product))
        {
            _journal.RequireNativeBossTraderSchema();
        }
        CommerceOperation operation = new()
        {
            id = id.Length == 0 ? Guid.NewGuid().ToString("N") : id,
            character = member.Character,
            kind = kind,
            amount = amount,
            floor = floor,
            run = run,
            source = source,
            product = product,
            quantity = quantity,
            bankPart = bankPart,
            carriedPart = carriedPart,
            world = ZNet.instance.GetWorldUID(),
            epoch = rewardEpoch ?? member.CharacterEpoch
        };
        if (!operation.Valid)
        {
            throw new InvalidOperationException("Invalid commerce authorization.");
        }
        _journal.Data.commerce.Add(operation);
        // The new authorization is saved durably before it is returned, so anything later sent
        // from it refers to journaled evidence.
        _journal.Save(true);
        return operation;
    }
    /// <summary>
    /// Sends nothing for superseded operations, for characters that are not ready, have a pending
    /// dismissal save or a pending reset epoch, or for states other than waiting and done.
    /// </summary>
    private void SendCommerce(Member member, CommerceOperation op)
    {
        if (op.resetSuperseded || !member.CharacterReady || _dismissalSavePending.Contains(member.Character))
        {
            return;
        }
        if (member.ResetEpoch.Length != 0 || !member.CharacterReady ||
            _dismissalSavePending.Contains(member.Character) || op.state is not ("waiting" or "done"))
        {
            return;
        }
        RiftWalkService? rift = BeyondPlugin.Instance?.RiftWalk;
        bool privateRunicChest = PrivateRunicChestPurchasePolicy.IsCandidate(op);
        bool privateAnvil = PrivateAnvilPurchasePolicy.IsCandidate(op);
        // Boss-rift rewards that are not private chest or anvil purchases are held back while
        // RiftWalk is missing or chooses to defer them.
        if (!privateRunicChest && !privateAnvil && op.kind == "reward" && op.source.StartsWith("rift:boss:", StringComparison.Ordinal) &&
            (rift == null || rift.DeferClearCommerce(op)))
        {
            return;
        }
        // The journal is saved before sending. The peer receives a copy marked waiting, and the
        // order kind tells it whether the stored operation is already done.
        _journal.Save(true);
        CommerceOperation outbound = op.CopyForEnvelope();
        outbound.state = "waiting";
        if (privateRunicChest)
        {
            SendRunicChestCommerce(member, op, outbound);
            return;
        }
        if (privateAnvil)
        {
            SendAnvilCommerce(member, op, outbound);
            return;
        }
        RiftClearGrant? clearGrant = null;
        // The grant stays null unless RiftWalk supplies one for this operation.
        rift?.TryClearGrant(outbound, out clearGrant);
        _network.Order(member.Peer, new TrialOrder
        {
            kind = op.state == "done" ? "commercedone" : "commerce",
            commerce = outbound,
            riftClear = clearGrant
        });
    }
    /// <summary>
    /// Runs the member's reconcile steps in order, then handles at most one operation, the one
    /// chosen by CommerceReconciliation.Select.
    /// </summary>
    private void ReconcileCommerce(Member member)
    {
        if (member.ResetEpoch.Length != 0 || !member.CharacterReady || _dismissalSavePending.Contains(member.Character))
        {
            return;
        }
        ReconcileClearProgress(member);
        ReconcileRiftRefund(member);
        ReconcileTraderRefund(member);
        if (member.CharacterReady)
        {
            CharacterAccount current = new()
            {
                epoch = member.CharacterEpoch,
                fullReset = member.FullReset
            };
            bool changed = false;
            // Queued or waiting epoch-bound operations that the current epoch and reset state no
            // longer accept are declined and flagged as superseded. They are kept as evidence
            // rather than removed.
            foreach (CommerceOperation op in _journal.Data.commerce.Where(o =>
                o.character == member.Character && !o.resetSuperseded && o.EpochBound &&
                o.state is "queued" or "waiting" && !o.AcceptsEpoch(current)))
            {
                op.state = "declined";
                op.resetSuperseded = true;
                changed = true;
                _log.LogInfo("Character reset superseded the old reward/statistic authorization; exact evidence retained: " +
                    op.id);
            }
            if (changed)
            {
                _journal.Save(false);
            }
        }
        CommerceOperation? selected = CommerceReconciliation.Select(_journal.Data.commerce, member.Character);
        // A done or waiting operation is only resent; bank authorization is not repeated for it.
        if (selected != null && selected.state is "done" or "waiting")
        {
            SendCommerce(member, selected);
            return;
        }
        // New authorization waits while the bank is blocked or already holds a pending entry for
        // this character.
        if (!member.CharacterReady || member.BankBlocked || Bank.Pending(member.Character) != null)
        {
            return;
        }
        CommerceOperation? operation = selected;
        if (operation == null)
        {
            return;
        }
        // An entry that no longer belongs to a current key opening, trader payment or rift payment
        // is declined instead of charging the account.
        if (operation.kind == "entry" && !IsCurrentOpening(operation.id) &&
            !IsCurrentTraderPayment(operation.id) &&
            BeyondPlugin.Instance?.RiftWalk?.IsCurrentPayment(operation.id) != true)
        {
            operation.state = "declined";
            _journal.Save(false);
            return;
        }
        CharacterAccount account = new()
        {
            balance = member.BankBalance,
            revision = member.BankRevision,
            epoch = member.CharacterEpoch,
            fullReset = member.FullReset,
            HighestRiftTier = member.HighestRiftTier
        };
        // Authorize checks the operation against a snapshot of balance, revision, epoch, reset
        // flag and highest rift tier. On refusal nothing is saved or sent, and the player is told
        // the reward is retained.
        if (!operation.Authorize(account))
        {
            Tell(member.Peer, L.Wire("Bank reward is retained until account space/recovery is available."));
            return;
        }
        // After a successful authorization the change is saved before the account state and the
        // operation go out to the member.
        _journal.Save(true);
        SendState(member);
        SendCommerce(member, operation);
    }
}
