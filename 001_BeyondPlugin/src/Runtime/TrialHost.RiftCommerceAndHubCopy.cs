/*
 * Handles private rune-packet purchases at the refuge anvil and a character's whole shared trader
 * refuge visit: admission, travel orders, departures to chained runs and recovery of saved visits.
 * A purchase passes ordered gates before a CommerceOperation is bound to the anvil station,
 * journaled and queued. These gates cover client capability, transaction id, replay of a journaled
 * operation, rate, balance, visit, station, authorization, quote, busy state and history bounds.
 * Visit state lives in each character's journal RecoveryRecord, read through HubRecord, which
 * yields null unless the record is a well-formed shared-hub visit. Departures add a
 * SharedHubTransferRecord that moves from "reserved" to "entered" or "cancelled", and repeated
 * warnings are throttled to one log per ten seconds per distinct message.
 */
using System;
using System.Linq;
using BepInEx.Logging;
using Beyond.Core;
using UnityEngine;

namespace Beyond.Plugin.Runtime;

internal sealed partial class TrialHost : IDisposable
{
    /// <summary>
    /// Returns false only when the request is not a "buyrunechest"; every other path returns true,
    /// meaning the request was answered, replayed or queued. Journal inconsistencies throw instead
    /// of answering.
    /// </summary>
    private bool HandleRunicChestPurchase(Member member, TrialRequest request, Vector3 position, bool alive)
    {
        if (request.kind != "buyrunechest") return false;
        if (!member.RunicChestPurchases)
        {
            RejectPurchase(member, request, "Update Beyond before buying into personal rune stock.");
            return true;
        }
        // The transaction must parse as a non-empty 32-digit "N" Guid, because the same string
        // becomes the commerce operation id that a retried request is later matched against.
        if (!Guid.TryParseExact(request.transaction, "N", out var guid) || guid == Guid.Empty)
        {
            RejectPurchase(member, request, "Private purchase identity is unavailable.");
            return true;
        }

        // A retry of an already journaled transaction is answered from the journal before the rate
        // and balance checks. A resend after a lost reply therefore cannot authorize a second
        // purchase.
        var retained = _journal.Data.commerce.Where(op => op.id == request.transaction).ToArray();
        if (retained.Length != 0)
        {
            // Reuse needs exactly one journaled operation with this id, owned by the same
            // character and of the direct kind; anything else is treated as a conflict.
            if (retained.Length != 1 || retained[0].character != member.Character ||
                !PrivateRunicChestPurchasePolicy.IsDirect(retained[0]))
                throw new InvalidOperationException(
                    "Private purchase ID conflicts with retained commerce evidence.");
            var op = retained[0];
            var binding = RunicChestPurchaseStationBinding.ReadBinding(op);
            var retainedStation = _world.RetainedRunicChestPurchaseStation(binding.user, binding.actor, binding.epoch,
                out _);
            // The replay is honored only when the station saved in the binding is the same ZDO the
            // request names; a missing station also throws.
            var expectedRequestTarget = ZDOMan.instance.GetZDO(new ZDOID(request.targetUser, request.targetId));
            if (retainedStation == null || retainedStation != expectedRequestTarget)
                throw new InvalidOperationException(
                    "The exact saved rune access point is unavailable; no destination was replaced.");
            // MatchRequest receives the offer, tab, amount, run and preparation together with the
            // station, so the retried request is compared with what was originally bound.
            RunicChestPurchaseStationBinding.MatchRequest(binding, op, request.anvilOffer, request.tab,
                request.amount, request.run, request.preparation, retainedStation);
            // Waiting or done operations are sent again, queued ones are reconciled, and any other
            // state ends the purchase.
            if (op.state is "waiting" or "done") SendCommerce(member, op);
            else if (op.state == "queued") ReconcileCommerce(member);
            else EndPurchase(member, op.id);
            return true;
        }

        // LastRequest is updated only after this check passes, so rejected rapid requests do not
        // move the window. Example: accepted at 10.00, a request at 10.02 is rejected (0.02 <
        // 0.03), and one at 10.04 is accepted.
        if (Time.unscaledTime - member.LastRequest < .03f)
        {
            RejectPurchase(member, request,
                "Purchase requested too quickly. No new purchase was authorized.");
            return true;
        }
        member.LastRequest = Time.unscaledTime;
        // The quote carries the bank revision and balance it was built from; any change since then
        // rejects the purchase.
        AcceptCharacter(member, request, false);
        if (request.bankRevision != member.BankRevision ||
            request.characterBalance != member.BankBalance)
        {
            RejectPurchase(member, request,
                "The saved balance changed. Reopen the current purchase quote.");
            return true;
        }

        var record = HubRecord(member);
        string refusal = "";
        // The station is looked up first, but its refusal is reported only after the character and
        // visit checks pass. Readiness categories are checked in this order: character, visit,
        // station, actor, authorization.
        var station = _world.CurrentRunicChestPurchaseStation(out refusal);
        if (!alive || !member.CharacterReady)
        {
            RejectRunicChestReadiness(member, request, "character",
                "Wait for your living character's saved state to be ready.");
            return true;
        }

        // The quote must come from the current, arrived visit: its run and preparation must equal
        // the record's run and hubToken.
        if (record == null || !record.hubArrived || request.run != record.run ||
            request.preparation != record.hubToken)
        {
            RejectRunicChestReadiness(member, request, "visit",
                "This purchase quote belongs to an earlier or unfinished refuge visit. Reopen it after arrival.");
            return true;
        }

        if (station == null)
        {
            RejectRunicChestReadiness(member, request, "station", refusal);
            return true;
        }

        // The quote names the exact station ZDO it was opened against; a replaced access point
        // invalidates the quote.
        if (station.m_uid != new ZDOID(request.targetUser, request.targetId))
        {
            RejectRunicChestReadiness(member, request, "actor",
                "The anvil access point changed while this quote was open. Reopen Runes at the anvil.");
            return true;
        }

        if (!AuthorizePrivateRunicChestPurchasePeer(member.Peer, station))
        {
            RejectRunicChestReadiness(member, request, "authorization",
                "Move close to the private Beyond anvil and reopen Runes after arrival. " +
                "If a saved operation remains unresolved, Settings emergency dismissal is available outdoors.");
            return true;
        }

        // Totals derives the packet quantity and coin amount from the requested amount, the
        // offer's quantity and the quoted price. A false result, like any other failed gate here,
        // rejects with the same message.
        var offer = Integration.ShopCatalogue.ForRequest(request.anvilOffer);
        if (offer == null || request.tab != offer.Tab ||
            !RuneChestShopCatalogue.IsCurrency(offer.StockId) ||
            !Integration.ShopCatalogue.UnlockedForCharacter(offer, member.Best, member.HighestRiftTier,
                member.NativeBossTier, record.hubPrices) || record.hubPrices == null ||
            !record.hubPrices.Quoted(offer) || record.hubPrices.Get(offer) < 1 ||
            !ObjectDB.instance.GetItemPrefab(offer.Prefab) ||
            !PrivateRunicChestPurchasePolicy.Totals(request.amount, offer.Quantity,
                record.hubPrices.Get(offer), out int quantity, out int amount))
        {
            RejectPurchase(member, request, "This exact rune packet is locked or absent from your visit's quote.");
            return true;
        }

        // A false result means AllowDiscoveredPurchase has already answered the request, so it is
        // only reported as handled.
        if (!AllowDiscoveredPurchase(member, request, offer)) return true;
        // Only one saved coin operation per character may be in flight.
        if (member.BankBlocked || CommerceBusy(member.Character) || Bank.Pending(member.Character) != null)
        {
            RejectPurchase(member, request, "Wait for the previous saved coin operation to settle.");
            return true;
        }

        // There are three bounds: 512 in-memory transactions, 512 candidate operations in this
        // run, and 16384 candidate operations for the character. Operations superseded by a reset
        // are not counted.
        if (member.Transactions.Count >= 512 ||
            _journal.Data.commerce.Count(op => op.character == member.Character && !op.resetSuperseded &&
                                               op.run == record.run && PrivateRunicChestPurchasePolicy.IsCandidate(op)) >=
            512 ||
            _journal.Data.commerce.Count(op => op.character == member.Character && !op.resetSuperseded &&
                                               PrivateRunicChestPurchasePolicy.IsCandidate(op)) >=
            16384)
        {
            RejectPurchase(member, request,
                "Private purchase history has reached its safety bound; existing property and receipts are retained.");
            return true;
        }

        // The journal held no operation with this id, so a transaction already known to the member
        // means the two records disagree.
        if (member.Transactions.Contains(request.transaction))
            throw new InvalidOperationException(
                "Private purchase identity has retained visit evidence without its authorization.");

        // The lower of the two progression floors wins. Example: StockFloor 9 and HighestFloor 6
        // give floor 6.
        int floor = Math.Min(ShopAccess.StockFloor(member.Best),
            ServerBossProgression.HighestFloor(member.NativeBossTier));
        var operation = new CommerceOperation
        {
            id = request.transaction, character = member.Character, kind = "purchase",
            world = ZNet.instance.GetWorldUID(),
            source = PrivateRunicChestPurchasePolicy.Source(request.transaction), product = offer.StockId,
            quantity = quantity, amount = amount, floor = floor, run = record.run,
            epoch = member.CharacterEpoch
        };
        // The schema requirement is raised before the binding is written into the operation.
        _journal.RequirePrivateRunicChestPurchaseSchema();
        RunicChestPurchaseStationBinding.Create(operation, station, record.hubToken, offer, request.amount,
            record.hubPrices.Get(offer));
        // The transaction is recorded before queuing, so a reentrant request with this id reaches
        // the check above instead of queuing twice.
        member.Transactions.Add(request.transaction);
        var queued = QueueCommerce(member, "purchase", amount, floor, record.run, operation.source, operation.id,
            offer.Prefab, quantity);
        // The queued operation must equal the bound one; a mismatch throws instead of reconciling
        // a different purchase.
        if (!queued.Matches(operation))
            throw new InvalidOperationException(
                "Private purchase queue differs from its retained binding.");
        ReconcileCommerce(member);
        return true;
    }

    /// <summary>
    /// Always rejects the request, but logs only when the character, category and reason key
    /// changes or ten seconds have passed since the last log. An empty reason is replaced by a
    /// generic wait message.
    /// </summary>
    private void RejectRunicChestReadiness(Member member, TrialRequest request, string category, string reason)
    {
        if (string.IsNullOrEmpty(reason))
            reason = "Preparing personal rune access at the anvil. Try again shortly.";
        var key = member.Character + ":" + category + ":" + reason;
        if (key != _runicChestReadinessWarning ||
            Time.unscaledTime - _runicChestReadinessWarningAt >= 10f)
        {
            _runicChestReadinessWarning = key;
            _runicChestReadinessWarningAt = Time.unscaledTime;
            _log.LogWarning($"Private anvil purchase readiness {category}: {reason}");
        }

        RejectPurchase(member, request, reason);
    }

    /// <summary>
    /// Sends the copy, not the journal operation, with the station re-resolved by
    /// AuthorizeEnvelope; members without the capability get nothing. On success the last wait
    /// message is cleared, so the next failure logs immediately. On failure nothing is sent and the
    /// operation stays journaled, with a throttled warning.
    /// </summary>
    private void SendRunicChestCommerce(Member member, CommerceOperation op, CommerceOperation copy)
    {
        if (!member.RunicChestPurchases) return;
        try
        {
            var binding = RunicChestPurchaseStationBinding.AuthorizeEnvelope(op, _world, out var station);
            _network.Order(member.Peer, new TrialOrder
            {
                kind = op.state == "done" ? "commercedone" : "commerce",
                commerce = copy, world = op.world, run = op.run, preparation = binding.token,
                targetUser = station.m_uid.UserID, targetId = station.m_uid.ID
            });
            _runicChestPurchaseWait = "";
        }
        catch (Exception e)
        {
            string reason = op.id + ": " + e.GetBaseException().Message;
            if (reason != _runicChestPurchaseWait ||
                Time.unscaledTime - _runicChestPurchaseWaitAt >= 10f)
            {
                _runicChestPurchaseWait = reason;
                _runicChestPurchaseWaitAt = Time.unscaledTime;
                _log.LogWarning("Private anvil purchase authorization retained: " + reason);
            }
        }
    }

    /// <summary>
    /// Collects the key of each journaled shared-hub visit that has no trader payment, an issued
    /// award, valid run and token, prices and an outside origin. RetainedHubRecovery can then
    /// recognize these visits by exact key.
    /// </summary>
    private void CaptureRetainedHubRecovery()
    {
        foreach (var record in _journal.Data.recoveries)
            if (record.sharedHub && record.hubPayment.Length == 0 && record.awardIssued &&
                World.SharedTraderHubSpace.ValidRun(record.run) &&
                World.SharedTraderHubSpace.ValidRun(record.hubToken) && record.hubPrices != null &&
                OpeningOutside(record.origin))
            {
                // Past 4096 entries it throws rather than drop a visit.
                if (_retainedHubRecovery.Count >= 4096)
                    throw new InvalidOperationException(
                        "Retained refuge recovery exceeds its supported bound; exact journal preserved.");
                _retainedHubRecovery.Add((record.character, record.run, record.hubToken, record.epoch));
            }
    }

    /// <summary>
    /// A visit without payment counts only if its character, run, token and epoch tuple was
    /// captured. A paid visit must instead match the live direct admission field by field, with
    /// origins closer than 0.01 units (squared distance under 0.0001).
    /// </summary>
    private bool RetainedHubRecovery(Member m, RecoveryRecord r)
    {
        if (r.character != m.Character) return false;
        if (r.hubPayment.Length == 0)
            return _retainedHubRecovery.Contains((r.character, r.run, r.hubToken, r.epoch));
        var live = DirectAdmission(m);
        return live != null && live.Valid && live.state is "issued" or "arrived" &&
               live.character == r.character && live.run == r.run && live.token == r.hubToken &&
               live.payment == r.hubPayment &&
               live.epoch == r.epoch && live.floor == r.floor &&
               (TraderOrigin(live) - r.origin).sqrMagnitude < 0.0001f;
    }

    /// <summary>
    /// True only while the member's valid visit is arrived for this run and the player is alive
    /// inside the refuge space.
    /// </summary>
    internal bool HubArrived(long peer, string run) =>
        _members.TryGetValue(peer, out var member) && HubRecord(member) is { hubArrived: true } record &&
        record.run == run && TryPlayer(peer, out _, out var at, out var alive) && alive &&
        World.SharedTraderHubSpace.Contains(at);

    /// <summary>
    /// Reports whether the refuge must not be reset. This holds for any player object inside it, or
    /// any ready peer whose character ZDO, or reference position when there is no ZDO, is inside.
    /// It also holds for an admitted member still on the way.
    /// </summary>
    private bool HubOccupied()
    {
        foreach (var player in Player.GetAllPlayers())
            if (player != null && World.SharedTraderHubSpace.Contains(player.transform.position)) return true;
        foreach (var peer in ZNet.instance.GetPeers())
        {
            if (!peer.IsReady()) continue;
            var pending = ZDOMan.instance.GetZDO(peer.m_characterID);
            // A joining peer's character may not have a Player object yet, so its ZDO or reference
            // position is checked too.
            var position = pending != null ? pending.GetPosition() : peer.m_refPos;
            if (World.SharedTraderHubSpace.Contains(position)) return true;
        }

        foreach (var member in _members.Values)
        {
            var record = HubRecord(member);
            // Only admitted members (Membership 3) who have neither arrived nor reserved a
            // departure are treated as travelling.
            if (record != null && member.Membership == 3 && record.hubDeparture.Length == 0 &&
                !record.hubArrived)
            {
                var retained = RetainedHubRecovery(member, record);
                // The member must be admissible or retained. Then either a retained visit without
                // an issued travel order holds the refuge with no deadline, or the transfer
                // deadline must not have passed. Example: first travel order at t=100 sets the
                // deadline to 145, and after that the member no longer occupies the refuge.
                if ((_sharedHubReset.AdmissionReady && _world.Pov67IslandResetReady ||
                     member.HubTravelIssued) || retained)
                    if ((retained && !member.HubTravelIssued) ||
                        Time.timeAsDouble <= member.ShopTransferDeadline)
                        return true;
            }
        }

        return false;
    }

    private void TickSharedHubReset()
    {
        try
        {
            // HubOccupied is passed as a delegate, so the reset re-evaluates occupancy on each
            // tick.
            _sharedHubReset.Tick(HubOccupied, ReturnPoint, _world.StoneReady);
            string notice = _sharedHubReset.AdmissionReady ? "" : _sharedHubReset.BlockedReason;
            // A notice this method set earlier is replaced by the new blocked reason or the
            // default stone prompt. The default prompt is replaced when cleanup becomes blocked,
            // and other notices are left alone.
            if (_sharedHubResetNotice.Length > 0 && _notice == _sharedHubResetNotice)
                _notice = notice.Length > 0 ? notice : "Choose Trial at the Beyond stone.";
            else if (notice.Length > 0 && _notice == "Choose Trial at the Beyond stone.") _notice = notice;
            _sharedHubResetNotice = notice;
        }
        catch (Exception e)
        {
            // Failures are logged at most once every ten seconds, and the next tick retries.
            if (Time.unscaledTime >= _nextHubResetWarning)
            {
                _nextHubResetWarning = Time.unscaledTime + 10f;
                _log.LogWarning("Shared refuge cleanup paused; content/evidence retained: " + e.Message);
            }
        }
    }

    /// <summary>
    /// Returns the journal record only if it is a shared-hub visit with valid run and token, floor
    /// 0 to 20, an issued award, quoted prices and an outside origin; otherwise null.
    /// </summary>
    private RecoveryRecord HubRecord(Member m)
    {
        var record = _journal.Find(m.Character);
        return record == null || !record.sharedHub || !World.SharedTraderHubSpace.ValidRun(record.run) ||
               !World.SharedTraderHubSpace.ValidRun(record.hubToken) || record.floor < 0 ||
               record.floor > 20 || !record.awardIssued || record.hubPrices == null ||
               !OpeningOutside(record.origin)
            ? null
            : record;
    }

    /// <summary>
    /// Unlike HubArrived this requires admission (Membership 3) but accepts any run.
    /// </summary>
    internal bool IsHubPeer(long peer) =>
        _members.TryGetValue(peer, out var member) && member.Membership == 3 &&
        HubRecord(member) is { hubArrived: true } &&
        TryPlayer(peer, out _, out var at, out var alive) && alive &&
        World.SharedTraderHubSpace.Contains(at);

    /// <summary>
    /// Yields the visit's origin only for an arrived member inside the refuge, with no pending coin
    /// work and no departure already reserved.
    /// </summary>
    internal bool TryHubLaunchOrigin(long peer, out Vector3 origin)
    {
        origin = default;
        if (!IsHubPeer(peer) || !_members.TryGetValue(peer, out var member) || member.BankBlocked ||
            !member.CharacterReady || CommerceBusy(member.Character) || Bank.Pending(member.Character) != null) return false;
        var record = HubRecord(member);
        if (record.hubDeparture.Length != 0) return false;
        origin = record.origin;
        return true;
    }

    /// <summary>
    /// The call can be repeated: a departure already reserved to this destination returns its
    /// origin again without adding a transfer.
    /// </summary>
    internal bool TryPrepareHubDeparture(long peer, string destinationRun, out Vector3 origin)
    {
        origin = default;
        if (!World.SharedTraderHubSpace.ValidRun(destinationRun) ||
            !_members.TryGetValue(peer, out var member)) return false;
        var existingRecord = HubRecord(member);
        if (existingRecord?.hubDeparture == destinationRun && IsHubPeer(peer) &&
            _journal.Data.hubTransfers.Exists(t => t.character == member.Character &&
                                                   t.destinationRun == destinationRun &&
                                                   t.state == "reserved"))
        {
            origin = existingRecord.origin;
            return true;
        }

    if (!TryHubLaunchOrigin(peer, out origin)) return false;
        var record = HubRecord(member);
        // With 4096 transfers in the journal no new chained departure is reserved.
        if (_journal.Data.hubTransfers.Count >= 4096)
        {
            Tell(peer, L.Wire("Unfinished refuge transfers need recovery before another chained run. Exit safely and contact the host."));
            return false;
        }

        // An earlier transfer to the same destination is reused only if it came from this visit's
        // run and origin (within 0.01 units); no second record is added.
        var existing = _journal.Data.hubTransfers.Find(t => t.character == member.Character &&
                                                             t.destinationRun == destinationRun);
        if (existing != null)
            return existing.sourceRun == record.run && Vector3.Distance(existing.origin, origin) < .01f;
        // The source visit is copied through a JSON round trip with the vector converter, giving a
        // separate object that later edits to the live record do not change.
        _journal.Data.hubTransfers.Add(new SharedHubTransferRecord
        {
            character = member.Character, sourceRun = record.run,
            sourceToken = record.hubToken,
            destinationRun = destinationRun,
            origin = record.origin, floor = record.floor, prices = record.hubPrices,
            source = Newtonsoft.Json.JsonConvert.DeserializeObject<RecoveryRecord>(
                Newtonsoft.Json.JsonConvert.SerializeObject(record, new JournalVectorConverter()),
                new JournalVectorConverter())
        });
        // The record is marked departing before saving, which makes TryHubLaunchOrigin refuse
        // further launches.
        record.hubDeparture = destinationRun;
        _journal.Save();
        return true;
    }

    /// <summary>
    /// Resolves a reserved or cancelled transfer once the living player is outside the refuge.
    /// </summary>
    internal void CompleteHubDeparture(long peer, string destinationRun)
    {
        if (!_members.TryGetValue(peer, out var member)) return;
        var transfer = _journal.Data.hubTransfers.Find(t => t.character == member.Character &&
                                                            t.destinationRun == destinationRun &&
                                                            (t.state is "reserved" or "cancelled"));
        if (transfer == null || !TryPlayer(peer, out _, out var endedAt, out var live) || !live ||
            World.SharedTraderHubSpace.Contains(endedAt)) return;
        // Arriving within 10 units of the saved origin counts as returning home. Any other
        // outside-opening position leaves the transfer untouched, and a cancelled transfer
        // resolves only at home.
        var atOriginal = OpeningOutside(endedAt) && Vector3.Distance(endedAt, transfer.origin) < 10f;
        if (OpeningOutside(endedAt) && !atOriginal) return;
        if (transfer.state == "cancelled" && !atOriginal) return;
        var record = _journal.Find(member.Character);
        if (record != null && record.sharedHub)
        {
            // A shared-hub record must still be the exact visit the transfer was made from.
            if (record.hubDeparture != destinationRun || record.run != transfer.sourceRun ||
                record.hubToken != transfer.sourceToken ||
                Vector3.Distance(record.origin, transfer.origin) > .01f) return;
        }

        // A non-refuge record must belong to the destination run.
        if (record != null && !record.sharedHub && record.run != destinationRun) return;

        // Home means cancelled, anywhere else means entered. Only a still-departing refuge record
        // is then closed in the journal and the membership cleared.
        transfer.state = atOriginal ? "cancelled" : "entered";
        if (record != null && record.sharedHub && record.hubDeparture == destinationRun)
        {
            _journal.Returned(member.Character);
            member.Membership = 0;
            member.SupportToken = "";
        }

        _journal.Save();
        SendState(member);
    }

    /// <summary>
    /// Works only for a living player inside the refuge. The transfer is saved as cancelled once;
    /// state and the resume order are resent on every call.
    /// </summary>
    internal void CancelHubDeparture(long peer, string destinationRun)
    {
        if (!_members.TryGetValue(peer, out var member) ||
            !TryPlayer(peer, out _, out var position, out var alive)) return;
        if (!alive || !World.SharedTraderHubSpace.Contains(position)) return;
        var record = HubRecord(member);
        var transfer = _journal.Data.hubTransfers.Find(t => t.character == member.Character &&
                                                            t.destinationRun == destinationRun &&
                                                            (t.state is "reserved" or "cancelled"));
        if (record == null || record.hubDeparture != destinationRun || transfer == null) return;
        if (transfer.state != "cancelled")
        {
            transfer.state = "cancelled";
            _journal.Save();
        }

        SendState(member);
        SendHubResume(member, record, transfer);
    }

    /// <summary>Returns a cancelled chained transfer to its exact visit through the ordinary
    /// client activation path.</summary>
    private void SendHubResume(Member m, RecoveryRecord r, SharedHubTransferRecord transfer)
    {
        if (transfer.state != "cancelled" || transfer.sourceRun != r.run ||
            transfer.sourceToken != r.hubToken ||
            r.hubDeparture != transfer.destinationRun) return;
        // Resume orders are throttled to one per peer every two seconds.
        if (_nextHubResume.TryGetValue(m.Peer, out var next) && Time.unscaledTime < next) return;
        _nextHubResume[m.Peer] = Time.unscaledTime + 2f;
        _network.Order(m.Peer, new TrialOrder
        {
            kind = "hub_resume", world = ZNet.instance.GetWorldUID(), run = r.run,
            preparation = r.hubToken, transaction = transfer.destinationRun,
            hasReturnPosition = true, returnPosition = r.origin,
            position = World.SharedTraderHubSpace.Arrival
        });
    }

    /// <summary>
    /// True while the member is inside the refuge with no departure recorded and a cancelled
    /// transfer from this exact visit exists.
    /// </summary>
    internal bool HubDepartureCancelled(long peer, string destinationRun) =>
        _members.TryGetValue(peer, out var member) && IsHubPeer(peer) && HubRecord(member) is { hubDeparture.Length: 0 } record &&
        _journal.Data.hubTransfers.Exists(t => t.character == member.Character &&
                                               t.destinationRun == destinationRun &&
                                               t.state == "cancelled" &&
                                               t.sourceRun == record.run &&
                                               t.sourceToken == record.hubToken);

    /// <summary>
    /// Turns the session's award record into a refuge visit. The two admission gates apply only the
    /// first time, and later calls reuse the saved token and prices.
    /// </summary>
    private void BeginSharedHub(Member m, Session session)
    {
        var record = _journal.Find(m.Character);
        if (record == null || record.run != session.Run || !record.awardIssued ||
            !session.Attempt.CanUseShop(m.Character)) return;
        if (!record.sharedHub && !_world.Pov67IslandResetReady)
        {
            Tell(m.Peer, Pov67AdmissionWait);
            return;
        }

        if (!record.sharedHub && !_sharedHubReset.AdmissionReady)
        {
            Tell(m.Peer, L.Wire("The trader refuge is recovering. Try again shortly."));
            return;
        }

        if (!record.sharedHub)
        {
            record.sharedHub = true;
            // A fresh token identifies this visit; quotes and orders must carry it.
            record.hubToken = Guid.NewGuid().ToString("N");
            record.hubArrived = false;
            record.hubPrices = session.Prices;
            record.hubDeparture = "";
            _journal.Save();
        }

        // The reset is marked used on every admission, including repeat calls for an existing
        // visit.
        _sharedHubReset.MarkUsed();

        m.Membership = 3;
        m.SupportToken = "";
        m.HubTravelIssued = false;
        // Admission gives the member 600 seconds to reach the refuge before HubOccupied stops
        // holding it.
        m.ShopTransferDeadline = Time.timeAsDouble + 600;
        _world.RequestSharedHub();
        SendState(m);
        SendSharedHubOrder(m);
    }

    /// <summary>
    /// Early rift tiers use 12 and later tiers use 20, both as the visit floor and as the stock
    /// limit.
    /// </summary>
    internal bool TryGrantRiftHub(long peer, string run, Vector3 rootOrigin, out string reason,
        int riftTier = 1)
    {
        int limit = Core.RiftTierProfile.IsEarly(riftTier) ? 12 : 20;
        return TryGrantGeneratedHub(peer, run, rootOrigin, limit, out reason, limit);
    }

    internal bool TryGrantEndlessHub(long peer, string run, Vector3 rootOrigin, out string reason)
    {
        // A negative reached value means Trial was never completed, so no stock is offered;
        // otherwise the floor is capped at 20.
        if (!RiftAccount(peer, out _, out int reached, out reason)) return false;
        if (reached < 0)
        {
            reason = "Complete Trial once to earn trader stock. You can still continue or escape this landscape test.";
            return false;
        }

        return TryGrantGeneratedHub(peer, run, rootOrigin, Math.Min(reached, 20),
            out reason, 20);
    }

    private bool TryGrantGeneratedHub(long peer, string run, Vector3 rootOrigin, int visitFloor, out string reason,
        int stockLimit = 20)
    {
        // This default reason is returned by every early false exit.
        reason = "Refuge transfer awaits current character/visit recovery.";
        if (!World.SharedTraderHubSpace.ValidRun(run) || !OpeningOutside(rootOrigin) ||
            !_members.TryGetValue(peer, out var member) || !member.CharacterReady ||
            !TryPlayer(peer, out var character, out var position, out var alive) || !alive ||
            character != member.Character || !RiftWalkSpace.Contains(position.x, position.y, position.z) ||
            Owned(member) != null) return false;
        var existing = _journal.Find(character);
        // A journal record for another run blocks admission unless it is a refuge visit already
        // departing to this run, the chained case.
        if (existing != null && existing.run != run &&
            !(existing.sharedHub && existing.hubDeparture == run)) return false;
        // Re-entering the same run's visit restores admission with the saved token and skips the
        // reset gates.
        if (existing != null && existing.sharedHub && existing.run == run)
        {
            member.Membership = 3;
            member.SupportToken = existing.hubToken;
            _world.RequestSharedHub();
            SendState(member);
            SendSharedHubOrder(member);
            reason = "";
            return true;
        }

        if (!_world.Pov67IslandResetReady)
        {
            reason = Pov67AdmissionWait;
            return false;
        }

        if (!_sharedHubReset.AdmissionReady)
        {
            reason = _sharedHubReset.BlockedReason.Length > 0
                ? _sharedHubReset.BlockedReason
                : "The trader refuge is recovering. Try again shortly.";
            return false;
        }

        // A chained departure is resolved first, so the previous visit is closed before Track
        // writes the new record.
        if (existing != null && existing.sharedHub)
            CompleteHubDeparture(peer, run);
        // Only stock limits 8 and 12 need the early-rift schema.
        if (stockLimit is 8 or 12)
            _journal.RequireEarlyRiftTraderSchema();
        _journal.RequireBalanceSchema();
        _journal.RequireNativeBossTraderSchema();
        _journal.Track(character, run, rootOrigin, 0, visitFloor, member.CharacterEpoch);
        var record = _journal.Find(character);
        record.awardIssued = true;
        record.sharedHub = true;
        record.hubRift = true;
        record.hubToken = Guid.NewGuid().ToString("N");
        // Prices are snapshotted per visit, so later settings changes do not alter this visit's
        // quotes.
        record.hubPrices = _settings.SnapshotShop(true);
        record.hubPrices.stockFloorLimit = stockLimit;
        record.hubPrices.earlyTrialRunes = record.hubPrices.EarlyStock;
        _journal.Save();
        _sharedHubReset.MarkUsed();
        member.Membership = 3;
        member.SupportToken = "";
        member.HubTravelIssued = false;
        member.ShopTransferDeadline = Time.timeAsDouble + 600;
        _world.RequestSharedHub();
        SendState(member);
        SendSharedHubOrder(member);
        reason = "";
        return true;
    }

    /// <summary>
    /// Sends a "hub_enter" order only when the current visit, token, epoch, refuge readiness and
    /// trader payment all check out, and not while the member is already inside.
    /// </summary>
    private void SendSharedHubOrder(Member m)
    {
        var record = HubRecord(m);
        if (record == null || record.hubDeparture.Length != 0 || !_world.SharedHubReady ||
            m.SupportToken != record.hubToken) return;
        if (!m.CharacterReady || m.ResetEpoch.Length != 0 ||
            record.epoch.Length > 0 && record.epoch != m.CharacterEpoch) return;
        if (!record.hubArrived && !_sharedHubReset.AdmissionReady &&
            !RetainedHubRecovery(m, record)) return;
        if (!record.hubArrived && !_world.Pov67IslandResetReady && !m.HubTravelIssued &&
            !RetainedHubRecovery(m, record)) return;
        if (!PrepareDirectTraderPayment(m, record)) return;
        if (record.hubArrived && TryPlayer(m.Peer, out _, out var inside, out var alive) && alive &&
            World.SharedTraderHubSpace.Contains(inside)) return;
        // The first order shortens the deadline to 45 seconds; later resends do not extend it.
        // Example: admitted at t=1000 (deadline 1600), first order at t=1010 gives a deadline of
        // 1055.
        if (!m.HubTravelIssued)
        {
            m.HubTravelIssued = true;
            m.ShopTransferDeadline = Time.timeAsDouble + 45;
        }

        _network.Order(m.Peer, new TrialOrder
        {
            kind = "hub_enter", run = record.run, preparation = record.hubToken,
            floor = record.floor, transaction = record.hubPayment,
            position = World.SharedTraderHubSpace.Arrival,
            hasReturnPosition = true, returnPosition = record.origin,
            world = ZNet.instance.GetWorldUID()
        });
    }

}
