/*
 * Handles trial requests from clients on the host and moves each member through a run: entry at a
 * gate, arrival in the arena, clear rewards, shop visits and return to the recorded origin.
 * Request checks every message in turn against shutdown, world readiness, player identity and one
 * connection per character. It then passes the message either to a chain of handlers or to the
 * inline state changes keyed on Member.Membership. The recovery journal is the durable state that
 * all paths share: entry records the origin, Succeed marks the award, SendReward and SendShopOrder
 * read it back, and Return and FinishReturn use it and then clear it. Failures in payment-like
 * requests keep their records and pause new starts, while other failures abort the whole session.
 */
namespace Beyond.Plugin.Runtime;

using System;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using Beyond.Core;
using Beyond.Plugin.Integration;
using Beyond.Plugin.World;
using UnityEngine;

internal sealed partial class TrialHost : IDisposable
{
    /// <summary>
    /// Checks run in a fixed order. Difficulty and boss-death reports skip the world-readiness
    /// check and the player lookup. Boss progress skips only the readiness check.
    /// </summary>
    public void Request(long peer, TrialRequest request)
    {
        if (_shutdown.Started) return;
        if (request.kind == "difficulty")
        {
            ChangeDifficulty(peer, request);
            return;
        }
        if (request.kind == "bossdeath")
        {
            RecordBossDeath(peer, request);
            return;
        }
        // Until the world is ready, every request except boss progress gets a waiting reply with
        // the current startup stage. Boss progress goes on so native tiers can be recorded early.
        if (!_world.Ready && request.kind != "bossprogress")
        {
            RequestWaiting(peer, _startupStage, _startupDetail);
            return;
        }
        // A peer whose player cannot be resolved yet (no local player, remote peer not ready, or
        // player id 0) is told why it is waiting, and the request is dropped.
        if (!TryPlayer(peer, out string character, out Vector3 current, out bool alive))
        {
            RequestWaiting(peer, HostStartupStage.CapturingConfiguration, PlayerWaitReason(peer));
            return;
        }
        // The first request from a peer creates its Member. A second peer that brings a character
        // already bound to another member is refused, so each character has at most one live
        // member.
        if (!_members.TryGetValue(peer, out Member? member))
        {
            if (_members.Values.Any(m => m.Character == character))
            {
                Tell(peer, L.Wire("This character already has an active connection."));
                return;
            }
            member = new Member { Peer = peer, Character = character };
            _members.Add(peer, member);
        }
        // If the character resolved for this peer no longer matches its bound member, the request
        // is dropped without a reply, so it never acts on the old member's state.
        if (member.Character != character) return;
        if (request.kind is "hello" or "character")
            member.BoundaryReturn = request.boundaryReturn == 1;
        if (request.kind == "dismissactions")
            { AuthorizeOutdoorDismissal(member, request, current, alive); return; }
        // A hello or character request whose dismissal cutoff is newer than the bank's must pass
        // the dismissal checkpoint first. If it is rejected, the member gets fresh state. If it
        // throws, the character is marked not ready and bank blocked until a retry.
        if (request.kind is "hello" or "character" && request.dismissedBefore > Bank.DismissedBefore(member.Character))
        {
            try { if (!AcceptTransactionDismissal(member, request)) { SendState(member); return; } }
            catch (Exception error) { member.CharacterReady = false; member.BankBlocked = true; _log.LogError("Dismissal host checkpoint must retry: " + error); return; }
        }
        if (request.kind is "hello" or "character" or "buyrunechest")
            member.RunicChestPurchases = PrivateRunicChestPurchasePolicy.AcceptsClient(request.runicChestPurchases);
        if (request.kind is "hello" or "character" or "buyanvil")
            member.AnvilPurchases = PrivateAnvilPurchasePolicy.AcceptsClient(request.anvilPurchases);
        // Boss progress is kept only if it names this world and the same character id, carries a
        // valid tier and mask, and comes at least one unscaled second after the last accepted
        // report. Failing any check drops it without a reply.
        if (request.kind == "bossprogress")
        {
            if (request.bossProgressWorld != ZNet.instance.GetWorldUID()
                || request.bossProgressCharacter.ToString(System.Globalization.CultureInfo.InvariantCulture) != character
                || !ServerBossProgression.ValidTier(request.characterBossTier)
                || !TrophyShopRules.ValidMask(request.characterBossMask)
                || Time.unscaledTime - member.LastBossProgress < 1f) return;
            member.LastBossProgress = Time.unscaledTime;
            member.NativeBossTier = request.characterBossTier;
            member.NativeBossMask = request.characterBossMask;
            member.NativeYagluth = request.characterYagluth; member.BalrogQuestDefeated = request.balrogQuestDefeated;
            // The tiers are stored even before the world is ready, but state is sent only once it
            // is.
            if (_world.Ready) SendState(member);
            return;
        }
        // While a reset is pending (ResetEpoch not empty), every other request is held back until
        // a hello or character request confirms it. The confirmation must report ready, the new
        // epoch, the next bank revision and a full reset. For example, ResetRevision 7 requires
        // bankRevision 8. A matching "resetdeclined" clears both epochs and accepts the character
        // again.
        if (member.ResetEpoch.Length > 0)
        {
            if (request.kind == "resetdeclined" && request.transaction == member.ResetEpoch)
            { member.ResetEpoch = member.ResetFromEpoch = ""; AcceptCharacter(member, request, false); SendState(member); return; }
            if (request.kind is not ("hello" or "character") || !request.characterReady || request.characterEpoch != member.ResetEpoch
                || request.bankRevision != member.ResetRevision + 1L || !request.characterFullReset)
            {
                // A client still reporting the old epoch and the unchanged revision has not
                // applied the reset, so the reset order is sent again. Any other mismatch only
                // refreshes the client's state.
                if (request.kind is "hello" or "character" && request.characterReady
                    && request.characterEpoch == member.ResetFromEpoch && request.bankRevision == member.ResetRevision)
                    _network.Order(member.Peer, new TrialOrder { kind = "characterresetall",
                        characterEpoch = member.ResetFromEpoch, resetEpoch = member.ResetEpoch,
                        resetRevision = member.ResetRevision, world = ZNet.instance.GetWorldUID() });
                SendState(member); return;
            }
            // Once confirmed, the pending reset is cleared and the journal progress for the
            // character is reset before the request goes on.
            member.ResetEpoch = member.ResetFromEpoch = ""; _journal.ResetProgress(member.Character);
        }
        // Start, enter, hub visits and buy requests must be at least 0.03 s apart. Anvil and
        // rune-chest purchases are excluded because they use their own policies. A purchase that
        // comes too fast gets an explicit rejection, and other kinds are dropped. LastRequest
        // moves only when a request is accepted.
        if (request.kind == "start" || request.kind == "enter" || request.kind == "hub_visit" ||
            request.kind.StartsWith("buy", StringComparison.Ordinal) && request.kind != "buyanvil" && request.kind != "buyrunechest")
        {
            if (Time.unscaledTime - member.LastRequest < .03f)
            { if (ShopCatalogue.ForRequest(request.kind) != null) RejectPurchase(member, request, "Purchase requested too quickly. No new purchase was authorized."); return; }
            member.LastRequest = Time.unscaledTime;
        }
        Session? owned = Owned(member);
        // The member's owned session takes priority. Only an enter request may look up a session
        // by its run id.
        Session? session = owned ?? (request.kind == "enter" ? Find(request.run) : null);
        try
        {
            // Apart from hello and character, a request must carry exactly the bank's current
            // dismissal cutoff. Stale requests are ignored.
            if (request.kind is not ("hello" or "character") && request.dismissedBefore != Bank.DismissedBefore(member.Character)) return;
            if (request.kind == "hello")
            {
                // A hello is a full reconcile timed under the HostReconcile bucket. The finally
                // block ends the span even when a step throws.
                long span = BeyondPerformance.Begin(PerformanceBucket.HostReconcile);
                try
                {
                AcceptCharacter(member, request);
                RecoveryRecord? completedRecord = _journal.Find(character);
                // If the journal shows an awarded completion outside the hub rift in the current
                // character epoch, that floor's progress is sent again.
                if (completedRecord is { awardIssued: true, hubRift: false } && completedRecord.epoch == member.CharacterEpoch)
                    SendProgress(member, completedRecord.floor);
                SendState(member);
                AnnounceReady(member);
                ReconcileGatePayments(member);
                ReconcileBank(member);
                ReconcileCommerce(member);
                // After reconciling, a reconnecting member is sent where its state points: the
                // shared hub, a return, the arena order, the shop order (unless already standing
                // in the shop), or the reward.
                if (_journal.Find(character)?.sharedHub == true && member.Membership == 3)
                {
                    SendState(member);
                    SendSharedHubOrder(member);
                }
                else if (_journal.Find(character) != null && (member.Membership == 0 || member.Membership == 4)) Return(member);
                else if (member.Membership == 1 && session != null) SendArenaOrder(member, session);
                else if (member.Membership == 3 && session != null && !_world.IsShop(current, session.Slot, session.Floor)) SendShopOrder(member, session);
                else if (member.Membership == 5 && session != null) SendReward(member, session);
                }
                finally { BeyondPerformance.End(PerformanceBucket.HostReconcile, span); }
            }
            else if (request.kind == "character") { AcceptCharacter(member, request); SendState(member); }
            else if (HandleEntryShrine(member, request, current, alive)) return;
            else if (HandleCommerce(member, request)) return;
            else if (HandleBank(member, request, current, alive)) return;
            else if (HandleRunicChestPurchase(member, request, current, alive)) return;
            else if (HandleAnvilPurchase(member, request, current, alive)) return;
            else if (HandleDirectTrader(member, request, current, alive)) return;
            else if (HandleSharedHub(member, request, current, alive)) return;
            else if (HandlePreparationReply(member, request)) return;
            else if (HandleStone(member, request, current, alive)) return;
            else if (request.kind == "returned")
            {
                // A return completes only in membership 0 or 4, for the journal's run, and within
                // 15 units of the recorded origin. The session is then released if it is empty.
                // With no record and membership 0, only state is sent again.
                RecoveryRecord? record = _journal.Find(character);
                if ((member.Membership == 0 || member.Membership == 4) && record != null && record.run == request.run && Vector3.Distance(current, record.origin) < 15f)
                {
                    FinishReturn(member); if (session != null) ReleaseIfEmpty(session);
                }
                else if (record == null && member.Membership == 0) SendState(member);
            }
            else if (request.kind == "died" && session != null && session.Run == request.run && IsParticipant(member))
            {
                // Character ids are the decimal strings built by TryPlayer, so they are parsed
                // with the invariant culture. If the revival service delays the native death, the
                // member stays in the run.
                long characterId = long.Parse(member.Character, System.Globalization.CultureInfo.InvariantCulture);
                RevivalService.NotifyDeath(session.Run, characterId);
                if (!RevivalService.DelayNativeDeath(session.Run, characterId)) Eliminate(member, session);
            }
            else if (!alive) { }
            else if (session == null || session.Run != request.run) { }
            else if ((request.kind == "supportready" || request.kind == "supportfailed")
                && member.Membership != 0 && MatchesSupport(session, request))
            {
                // A failed floor preparation removes only this member, and the rest of the party
                // continues.
                if (request.kind == "supportfailed")
                {
                    Eliminate(member, session);
                    Tell(peer, L.Wire("Local floor preparation failed. Returning safely; other party members continue."));
                    return;
                }
                // A ready report counts only once the layout is ready. Storing the session token
                // is what lets SendArenaOrder and SendShopOrder pass their token check.
                if (_world.LayoutReady(session.Slot, session.Floor))
                {
                    member.SupportToken = session.SupportToken;
                    if (member.Membership == 1) SendArenaOrder(member, session);
                    else if (member.Membership == 3) SendShopOrder(member, session);
                }
            }
            else if (request.kind == "enter")
            {
                // Entry needs the player within 7 units of the gate. A member that already entered
                // this session just gets its state and arena order again.
                if (!session.Gate.Near(current.x, current.y, current.z, 7f)) return;
                if (member.Membership == 1 && Owned(member) == session) { SendState(member); SendArenaOrder(member, session); return; }
                if (!member.CharacterReady)
                {
                    Tell(peer, L.Wire("Waiting for this character's saved Beyond account.")); return;
                }
                if (!ServerBossProgression.AllowsFloor(member.NativeBossTier, session.Floor, _settings.LockFloorsBehindBossProgression.Value))
                {
                    Tell(peer, ServerBossProgression.LockedReason(member.NativeBossTier, session.Floor, true)); return;
                }
                bool fromDurableHub = IsHubPeer(member.Peer);
                // Outside the durable hub, a member already in a run or holding a journal record
                // cannot enter again, and must be standing outside.
                if (!fromDurableHub && (member.Membership != 0 || _journal.Find(character) != null)) return;
                if (!OpeningOutside(current) && !fromDurableHub) return;
                Vector3 finalOrigin = current;
                double entryNow = Time.timeAsDouble;
                // The reservation uses the earlier of now and the client's press time, so the
                // press time can only move earlier. With now 100.0, pressedAt 99.6 gives 99.6 and
                // 105 gives 100.0. A non-finite press time is refused.
                if (!double.IsFinite(request.pressedAt)
                    || !_directory.TryReserve(session.Instance.RunId, character, entryNow, Math.Min(entryNow, request.pressedAt)))
                {
                    Tell(peer, L.Wire("This gate no longer accepts entry, or the party is full. Open another gate when it closes.")); return;
                }
                // If the hub departure cannot be prepared, the reservation is released so the
                // party slot is not held.
                if (fromDurableHub && !TryPrepareHubDeparture(member.Peer, session.Run, out finalOrigin))
                { _directory.ReleasePlayer(character); return; }
                // Clearing SupportToken means the SendArenaOrder call just below returns early
                // unless session.SupportToken is also empty. The teleport then waits for a
                // supportready that matches.
                member.Membership = 1; member.SupportToken = ""; member.Transactions.Clear();
                // The journal records the origin before any arena order, because SendArenaOrder
                // refuses to send one without a record for this run.
                _journal.Track(character, session.Run, finalOrigin, session.Slot, session.Floor, member.CharacterEpoch);
                SendState(member); SendArenaOrder(member, session);
            }
            else if (request.kind == "arrived" && member.Membership == 1 && MatchesSupport(session, request)
                && member.SupportToken == session.SupportToken && _world.IsArena(current, session.Slot, session.Floor)
                && session.Attempt.ConfirmArrival(character, Time.timeAsDouble))
            {
                // Arrival is accepted only once: the attempt must confirm it. After that the paid
                // entry is observed, membership becomes 2 and any hub departure is completed.
                ObservePaidEntry(session);
                member.Membership = 2;
                CompleteHubDeparture(member.Peer, session.Run);
                SendState(member);
            }
            else if (request.kind == "shop" && member.Membership == 5 && session.Attempt.CanUseShop(character)
                && _world.IsArena(current, session.Slot, session.Floor)
                && Vector3.Distance(current, _world.ShopGateAt(session.Slot, session.Floor)) < 7f)
            {
                // The shop can be opened only after a clear (membership 5), from inside the arena
                // and within 7 units of the shop gate.
                BeginSharedHub(member, session);
            }
            else if (request.kind == "exit" && member.Membership == 3 && _world.IsShop(current, session.Slot, session.Floor)) Return(member);
            else
            {
                // Any other request is treated as a purchase if its kind maps to a catalogue
                // offer. Checks run in order: the offer is on the right tab, the item exists, the
                // player is within 8 units of the trader, then quote, unlock, bank, batch and
                // transaction id.
                ShopOffer? offer = ShopCatalogue.ForRequest(request.kind);
                if (offer is not null && member.Membership == 3 && session.Attempt.CanUseShop(character)
                    && request.tab == offer.Tab && ObjectDB.instance.GetItemPrefab(offer.Prefab) != null
                    && Vector3.Distance(current, _world.TraderAt(session.Slot, session.Floor)) < 8f)
                {
                    // The character snapshot is re-read without persisting it, so the checks below
                    // use the client's latest values.
                    AcceptCharacter(member, request, persist: false);
                    if (member.CharacterReady && offer.StockId == "mellarel.beyond.empowered-tablet" && !member.BalrogQuestDefeated)
                    { RejectPurchase(member, request, "Defeat Balrog to unlock."); return; }
                    // Only a transaction with no commerce record yet must match the current bank
                    // revision and balance. A retry of a recorded operation skips this quote
                    // check.
                    if (!_journal.Data.commerce.Any(o => o.id == request.transaction && o.character == character)
                        && (request.bankRevision != member.BankRevision || request.characterBalance != member.BankBalance))
                    { RejectPurchase(member, request, "The saved balance changed. Reopen the current purchase quote."); return; }
                    if (!member.CharacterReady || !ShopCatalogue.UnlockedForCharacter(offer, member.Best, member.HighestRiftTier, member.NativeBossTier, session.Prices, member.NativeBossMask, member.BalrogQuestDefeated)
                        || session.Prices.Get(offer) < 1)
                    { RejectPurchase(member, request, offer.TabletTier > 0 ? L.Wire("Unlock this Rift tier before buying its tablet.") : "This stock needs more character floor progression."); return; }
                    if (!AllowDiscoveredPurchase(member, request, offer)) return;
                    if (!member.CharacterReady || member.BankBlocked || CommerceBusy(character) || Bank.Pending(character) != null)
                    { RejectPurchase(member, request, "Waiting for the previous coin operation to finish."); return; }
                    // An amount of 0 means one unit. PurchaseBatchRules.Totals turns units, offer
                    // quantity and price into the final units and cost, or refuses the batch.
                    int units = request.amount == 0 ? 1 : request.amount;
                    if (request.run != session.Run || !PurchaseBatchRules.Totals(units, offer.Quantity, session.Prices.Get(offer), out int finalUnits, out int cost))
                    { RejectPurchase(member, request, "Purchase batch is outside this run or its allowed bounds."); return; }
                    // The transaction id must parse as a Guid in "N" format, or the request is
                    // dropped without a reply.
                    if (!Guid.TryParseExact(request.transaction, "N", out _)) return;
                    // Each visit allows at most 512 transactions. The set is cleared on entry and
                    // on return.
                    if (member.Transactions.Count >= 512)
                    { RejectPurchase(member, request, "This visit's purchase limit is reached."); return; }
                    // For a duplicate transaction, the recorded operation is sent again if it is
                    // waiting or done. Otherwise the purchase is ended instead of being queued
                    // twice.
                    if (!member.Transactions.Add(request.transaction))
                    {
                        CommerceOperation? previous = _journal.Data.commerce.Find(o => o.character == character
                            && o.source == request.transaction && o.kind == "purchase");
                        if (previous?.state == "waiting" || previous?.state == "done") SendCommerce(member, previous);
                        else EndPurchase(member, request.transaction);
                        return;
                    }
                    // The floor argument is 0 for the two sentence products. Otherwise it is the
                    // lower of the stock floor for Best and the highest floor the boss tier
                    // allows: StockFloor 6 and HighestFloor 4 give 4. ReconcileCommerce then
                    // processes the queued operation.
                    QueueCommerce(member, "purchase", cost,
                        offer.Product is ShopProduct.FrostSentence or ShopProduct.FlameSentence ? 0 :
                            Math.Min(ShopAccess.StockFloor(member.Best), ServerBossProgression.HighestFloor(member.NativeBossTier)),
                        session.Run, request.transaction, request.transaction, offer.StockId, finalUnits, 0, 0);
                    ReconcileCommerce(member);
                }
                else if (ShopCatalogue.ForRequest(request.kind) != null)
                    RejectPurchase(member, request, "Purchase unavailable here. Reopen the Beyond trader and check the selected floor tab.");
            }
        }
        catch (Exception error)
        {
            // When a payment-like request throws, the records are kept and new starts pause for 3
            // s. The stone lease is freed if this peer holds it, and the member is told. Any other
            // failure is rethrown if there is no session, and otherwise aborts that session.
            if (request.kind == "stone" || request.kind == "renewstone" || request.kind == "closestone" ||
                request.kind == "start" || request.kind == "hub_visit" || request.kind == "hub_cancel" ||
                request.kind == "cancelprepare" || request.kind == "resetallprogress" ||
                request.kind.StartsWith("commerce", StringComparison.Ordinal) ||
                request.kind.StartsWith("buy", StringComparison.Ordinal) ||
                request.kind.StartsWith("bank", StringComparison.Ordinal))
            {
                _log.LogError("Beyond stone/payment operation failed; recovery receipts retained. " + error);
                RetryStartsAfter = Time.unscaledTime + 3f;
                if (_stoneLease.Owner == member.Peer)
                    _stoneLease.Release(member.Peer, _stoneLease.Token);
                Tell(member.Peer, L.Wire("Beyond could not finish this operation. Retry shortly; payment/recovery records are retained."));
                return;
            }
            if (session == null) throw;
            _log.LogError("Beyond request failed in instance " + session.Run + ". " + error);
            Abort(session, "Beyond could not finish this operation. Returning this party safely.");
        }
    }

    /// <summary>
    /// The arena order goes out only when the member's token matches the session, the layout is
    /// ready, and the journal has a record for this run whose origin is outside. The recorded
    /// origin becomes the return position.
    /// </summary>
    private void SendArenaOrder(Member member, Session session)
    {
        if (member.SupportToken != session.SupportToken || !_world.LayoutReady(session.Slot, session.Floor)) return;
        RecoveryRecord? r = _journal.Find(member.Character);
        if (r is null || r.run != session.Run || !OpeningOutside(r.origin)) return;
        _network.Order(member.Peer, new TrialOrder { kind = "arena", run = session.Run, preparation = session.SupportToken,
            position = _world.EntryAt(session.Slot, session.Floor),
            hasReturnPosition = true, returnPosition = r.origin });
    }

    /// <summary>
    /// Survivors are members in membership 2 who still resolve to the same character, are alive or
    /// downed but not eliminated, and are inside the arena.
    /// </summary>
    private void Succeed(Session session)
    {
        CleanupEnemies(session);
        Member[] survivors = Members(session).Where(m => m.Membership == 2 && TryPlayer(m.Peer, out var c, out var p, out var a)
            && (a || RevivalService.IsDowned(session.Run, long.Parse(m.Character, System.Globalization.CultureInfo.InvariantCulture)))
            && !RevivalService.IsEliminated(session.Run, long.Parse(m.Character, System.Globalization.CultureInfo.InvariantCulture))
            && c == m.Character && _world.IsArena(p, session.Slot, session.Floor)).ToArray();
        // If this run already issued rewards without a frozen record, through an issued non-shared
        // award or a reward commerce operation, nothing is frozen. In that case survivors without
        // an award get 0.
        bool legacyAwards = session.ClearRewards == null
            && !_journal.Data.clearRewards.Any(r => r.run == session.Run)
            && (_journal.Data.recoveries.Any(r => r.run == session.Run && r.awardIssued && !r.sharedClear)
                || _journal.Data.commerce.Any(o => o.run == session.Run && o.kind == "reward" && o.source == session.Run));
        ClearRewardRecord? frozenRewards = legacyAwards ? null : FreezeClearRewards(session, survivors);
        foreach (Member member in survivors)
        {
            // Every survivor must have a recovery record and, when rewards are frozen, a survivor
            // entry in the frozen roster. Otherwise the clear throws.
            RecoveryRecord r = _journal.Find(member.Character) ?? throw new InvalidOperationException("Missing survivor recovery record.");
            if (frozenRewards is not null)
            {
                ClearRewardRecipient frozen = frozenRewards.recipients.Find(x => x.character == member.Character && x.survivor)
                    ?? throw new InvalidOperationException("Survivor differs from the frozen clear roster.");
                r.awardIssued = true;
                r.award = frozen.Coins;
                r.sharedClear = true;
            }
            else if (!r.awardIssued) { r.awardIssued = true; r.award = 0; }
            // The floor is completed in the journal for the character's current epoch, and the
            // member moves to membership 5 before its reward is sent.
            _journal.Complete(member.Character, session.Attempt.Rules.Floor, member.CharacterEpoch);
            SendProgress(member, session.Attempt.Rules.Floor);
            member.Membership = 5;
            SendState(member); SendReward(member, session);
        }
        // The payer's connected members are reconciled so the frozen reward operations settle.
        if (frozenRewards is not null)
            foreach (Member payer in _members.Values.Where(m => m.Character == frozenRewards.payer).ToArray())
                ReconcileCommerce(payer);
        session.SuccessIssued = true;
    }

    private void SendReward(Member member, Session session)
    {
        RecoveryRecord? r = _journal.Find(member.Character);
        // Nothing happens unless the journal shows an award issued for this run. A zero award
        // sends nothing.
        if (r is null || !r.awardIssued || r.run != session.Run) return;
        if (r.award > 0)
        {
            // A shared clear must have its reward record, recipient and commerce operation all
            // present and matching. If not, it throws rather than issuing the reward again.
            if (r.sharedClear)
            {
                ClearRewardRecord? record = _journal.Data.clearRewards.Find(x => x.run == session.Run);
                ClearRewardRecipient? recipient = record?.recipients.Find(x => x.character == member.Character);
                CommerceOperation? frozen = recipient is null
                    ? null : _journal.Data.commerce.Find(x => x.id == recipient.transaction);
                if (record is null || recipient is null || frozen is null
                    || !MatchesClearReward(frozen, record, recipient))
                    throw new InvalidOperationException("Shared clear credit is missing or conflicts; evidence retained without reissue.");
            }
            ReconcileCommerce(member);
        }
    }

    private void SendShopOrder(Member member, Session session)
    {
        // A member with a hub record gets the shared hub order instead.
        if (HubRecord(member) != null) { SendSharedHubOrder(member); return; }
        if (member.SupportToken != session.SupportToken || !_world.LayoutReady(session.Slot, session.Floor)) return;
        // No order is sent to a live member already standing in the shop. An awarded record for
        // this run is required. The player is placed 2 units above the shop point, with the award
        // as coins and the run's ":reward" transaction.
        if (TryPlayer(member.Peer, out _, out Vector3 current, out bool alive) && alive && _world.IsShop(current, session.Slot, session.Floor)) return;
        RecoveryRecord? reward = _journal.Find(member.Character);
        if (reward is null || !reward.awardIssued || reward.run != session.Run) return;
        _network.Order(member.Peer, new TrialOrder { kind = "shop", run = session.Run,
            preparation = session.SupportToken,
            transaction = session.Run + ":reward", position = _world.ShopAt(session.Slot, session.Floor) + Vector3.up * 2f,
            coins = reward.award });
    }

    /// <summary>
    /// Clears the member's journal record, frees its directory slot and resets it to membership 0
    /// with an empty transaction set.
    /// </summary>
    private void FinishReturn(Member member)
    {
        _journal.Returned(member.Character);
        _directory.ReleasePlayer(member.Character);
        member.Membership = 0;
        member.Transactions.Clear();
        SendState(member);
    }

    private void Eliminate(Member member, Session session)
    {
        if (!IsParticipant(member)) return;
        RevivalService.NotifyDeath(session.Run, long.Parse(member.Character, System.Globalization.CultureInfo.InvariantCulture));
        // A death charge is queued only for membership 2 or 5 when the player is actually dead.
        // Its id is the run plus ":death".
        if ((member.Membership == 2 || member.Membership == 5) && TryPlayer(member.Peer, out _, out _, out bool stillAlive) && !stillAlive)
        {
            QueueCommerce(member, "death", 0, session.Floor, session.Run, session.Run + ":death", "", "", 0, 0, 0);
        }
        // The member is removed from the attempt before being sent back.
        session.Attempt.TryRemove(member.Character);
        Return(member);
    }

    private void Return(Member member)
    {
        member.ArenaBoundary.Reset();
        RecoveryRecord? record = _journal.Find(member.Character);
        // With no journal record, a player already outside Beyond is simply released to membership
        // 0. A player still inside with no record throws.
        if (record is null)
        {
            if (TryPlayer(member.Peer, out _, out Vector3 currentOutside, out _) && !_world.IsBeyond(currentOutside))
            {
                _directory.ReleasePlayer(member.Character);
                member.Membership = 0; SendState(member); return;
            }
            throw new InvalidOperationException("An inside player has no durable return record.");
        }
        // The return timer is stamped only when the member first enters membership 4, so repeated
        // returns do not restart it.
        if (member.Membership != 4) { member.ReturnStarted = Time.unscaledTime; member.ReturnObserved = -1f; }
        TraderVisitAdmission? request = DirectAdmission(member);
        // A direct trader admission that is still preparing or paying is cancelled, and the
        // journal is force-saved before the refund is reconciled.
        if (request?.state is "preparing" or "paying")
        {
            request.Cancel(); _journal.Save(force: true); ReconcileTraderRefund(member);
        }
        member.Membership = 4;
        SendState(member);
        _network.Order(member.Peer, new TrialOrder { kind = "return", run = record.run, position = record.origin });
    }

    private void Abort(Session session, string reason)
    {
        // The attempt is aborted and enemies are cleared before participants are returned, each
        // with the reason as a notice.
        session.Attempt.Abort(); CleanupEnemies(session);
        foreach (Member member in Members(session).Where(IsParticipant).ToArray())
        {
            Return(member);
            Tell(member.Peer, reason);
        }
    }

    public void Fail(string reason)
    {
        // Loops over a snapshot of the sessions, so emptied sessions can be released during the
        // loop. The reason is kept as the host notice.
        foreach (Session session in _sessions.Values.ToArray())
        {
            Abort(session, reason);
            ReleaseIfEmpty(session);
        }
        _notice = reason;
    }

    /// <summary>
    /// Every notice is bounded to 4096 before it is sent.
    /// </summary>
    private void Tell(long peer, string message)
        => _network.Order(peer, new TrialOrder { kind = "notice", message = L.BoundWire(L.Wire(message), 4096) });

    private void AnnounceReady(Member member)
    {
        // "Ready" is announced once per member, only when new runs are allowed, the initial floors
        // are clean, nothing blocks starts, the retry pause has passed and the pov check can
        // start.
        if (member.ReadyAnnounced || !_initialFloorsClean || !_settings.AllowNewRuns.Value
            || StartBlockReason.Length > 0 || Time.unscaledTime < RetryStartsAfter
            || !_pov.CanStart) return;
        member.ReadyAnnounced = true;
        Tell(member.Peer, L.Wire("Beyond is ready."));
    }

    /// <summary>
    /// For the host's own peer, the player comes from the local Player. For remote peers it comes
    /// from the character's ZDO. A player id of 0 means not yet loaded, and missing health counts
    /// as alive because the default is 1.
    /// </summary>
    private static bool TryPlayer(long peer, out string character, out Vector3 position, out bool alive)
    {
        character = ""; position = Vector3.zero; alive = false;
        Player? local = Player.m_localPlayer;
        if (peer == ZNet.GetUID())
        {
            if (local == null || local.GetPlayerID() == 0L) return false;
            character = local.GetPlayerID().ToString(System.Globalization.CultureInfo.InvariantCulture);
            position = local.transform.position; alive = !local.IsDead(); return true;
        }
        ZNetPeer? remote = ZNet.instance.GetPeer(peer);
        if (remote == null || !remote.IsReady() || ZDOMan.instance == null) return false;
        ZDO? zdo = ZDOMan.instance.GetZDO(remote.m_characterID);
        if (zdo == null) return false;
        long id = zdo.GetLong(ZDOVars.s_playerID, 0L);
        if (id == 0L) return false;
        character = id.ToString(System.Globalization.CultureInfo.InvariantCulture);
        position = zdo.GetPosition();
        alive = zdo.GetFloat(ZDOVars.s_health, 1f) > 0f;
        return true;
    }
}
