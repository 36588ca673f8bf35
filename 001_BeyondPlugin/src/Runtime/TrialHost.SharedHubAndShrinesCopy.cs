/*
 * Runs a member's stay in the shared trader refuge, its purchases, the entry shrine of each trial
 * floor, startup and landmark staging, and boss-kill credit. Hub requests and ticks check the
 * member's hub record against the request and the member's position, then persist changes through
 * `_journal` before sending state. Purchases pass ordered gates and end in `QueueCommerce`
 * followed by `ReconcileCommerce`. Entry shrines are journaled as offered before their collider
 * activates and as consumed before the buff is projected. `EnsureWorldSupport` derives anchors
 * from the StartTemple location and saves them before building, restoring the old values if the
 * save fails.
 */
using BepInEx.Logging;
using Beyond.Core;
using Beyond.Plugin.Integration;
using Beyond.Plugin.World;
using System;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace Beyond.Plugin.Runtime;

internal sealed partial class TrialHost : IDisposable
{
    /// <summary>
    /// Returns true when the request is consumed here and false to let later handlers see it. Any
    /// kind starting with "hub_" is always consumed, even when it is ignored. Other kinds fall
    /// through unless the member has a hub record, Membership 3 and no pending departure.
    /// </summary>
    private bool HandleSharedHub(Member m, TrialRequest request,
        Vector3 p, bool alive)
    {
        var record = HubRecord(m);
        if (request.kind.StartsWith("hub_", StringComparison.Ordinal))
        {
            // A hub_ message from another run or an older hub token is swallowed without effect,
            // so stale client messages cannot change the current visit.
            if (record == null || m.Membership != 3 ||
                request.run != record.run ||
                request.preparation != record.hubToken) return true;
            if (request.kind == "hub_resumed" && alive &&
                SharedTraderHubSpace.Contains(p))
            {
                // The resume only applies if a cancelled transfer matches this character, the
                // requested destination and this record's run and token, and the record still
                // points at that same departure. Otherwise the request is consumed unchanged.
                var cancelled = _journal.Data.hubTransfers.Find(x =>
                    x.character == m.Character &&
                    x.destinationRun == request.transaction &&
                    x.state == "cancelled" &&
                    x.sourceRun == record.run &&
                    x.sourceToken == record.hubToken);
                if (cancelled != null && record.hubDeparture == request.transaction)
                {
                    record.hubDeparture = "";
                    record.hubArrived = true;
                    _journal.Save();
                    SendState(m);
                }
                return true;
            }
            // Re-issues the shared hub order only while no departure is pending and the world
            // reports the hub ready. The support token becomes the hub token first.
            if (request.kind == "hub_ready" && alive &&
                record.hubDeparture.Length == 0 && _world.SharedHubReady)
            {
                m.SupportToken = record.hubToken;
                SendSharedHubOrder(m);
            }
            else if (request.kind == "hub_arrived" && alive &&
                _world.SharedHubReady && SharedTraderHubSpace.Contains(p) &&
                record.hubDeparture.Length == 0)
            {
                // A repeated arrival only resends state, so duplicate hub_arrived messages leave
                // the record and directory untouched.
                if (record.hubArrived)
                {
                    SendState(m);
                    return true;
                }
                // With a recorded hub payment, arrival needs the direct admission to exist and its
                // Arrive to return true. A null admission or a false result leaves the record
                // unarrived and swallows the request.
                if (record.hubPayment.Length > 0 && DirectAdmission(m)?.Arrive() != true) return true;
                record.hubArrived = true;
                // The arrived flag is saved before the player is released from the directory and
                // the membership and token are set, so the persisted record leads the in-memory
                // changes.
                _journal.Save(true);
                _directory.ReleasePlayer(m.Character);
                m.Membership = 3;
                m.SupportToken = record.hubToken;
                SendState(m);
            }
            else if (request.kind == "hub_failed") Return(m);
            return true;
        }
        // From here only hub members with no pending departure are handled; anything else goes
        // back to the caller with false.
        if (record == null || m.Membership != 3 || record.hubDeparture.Length != 0)
            return false;
        if (request.kind is "exit" or "died")
        {
            // Exit or death returns the member only when dead or still inside the refuge space. An
            // alive member outside is consumed without returning.
            if (!alive || SharedTraderHubSpace.Contains(p)) Return(m);
            return true;
        }
        // A kind that names no shop offer is not a purchase and falls through to other handlers.
        var offer = ShopCatalogue.ForRequest(request.kind);
        if (offer == null) return false;
        // AcceptCharacter runs before the gates below that read CharacterReady and the Balrog
        // flag.
        AcceptCharacter(m, request);
        if (m.CharacterReady && offer.StockId ==
            "mellarel.beyond.empowered-tablet" && !m.BalrogQuestDefeated)
        {
            RejectPurchase(m, request, "Defeat Balrog to unlock.");
            return true;
        }
        // A commerce record with this transaction id for this character marks a retry, which skips
        // the snapshot check below.
        bool existing = _journal.Data.commerce.Any(o =>
            o.id == request.transaction && o.character == m.Character);
        // Only a current request snapshot may authorize a
        // new Start. Its debit then reads live balances in
        // canonical order, so disagreement cannot abort one
        // side and commit the other.
        if (!existing && (request.bankRevision != m.BankRevision ||
            request.characterBalance != m.BankBalance))
        {
            RejectPurchase(m, request,
                "The saved balance changed. Reopen the current purchase quote.");
            return true;
        }
        // Each location and entitlement gate must hold. Among them, the member must be within 8
        // units of the trader, the same radius HubBankAllowed uses, and a price below 1 counts as
        // not for sale.
        if (!m.CharacterReady || !alive || !record.hubArrived ||
            request.run != record.run || request.tab != offer.Tab ||
            !ShopCatalogue.UnlockedForCharacter(offer,
                m.Best, m.HighestRiftTier,
                m.NativeBossTier, record.hubPrices, m.NativeBossMask,
                m.BalrogQuestDefeated) ||
            record.hubPrices.Get(offer) < 1 ||
            !SharedTraderHubSpace.Contains(p) ||
            Vector3.Distance(p, SharedTraderHubSpace.Trader) > 8f ||
            ObjectDB.instance.GetItemPrefab(offer.Prefab) == null)
        {
            RejectPurchase(m, request,
                "Purchase is outside this earned refuge visit or its stock entitlement.");
            return true;
        }
        // AllowDiscoveredPurchase sends its own rejection when it returns false.
        if (!AllowDiscoveredPurchase(m, request, offer)) return true;
        // Rejects while the bank is blocked, another commerce operation for this character is
        // busy, or a bank operation is pending. This keeps a single coin operation per character
        // in flight.
        if (!m.CharacterReady || m.BankBlocked || CommerceBusy(m.Character) ||
            Bank.Pending(m.Character) != null)
        {
            RejectPurchase(m, request,
                "Wait for the previous character coin operation to settle.");
            return true;
        }
        // An amount of 0 counts as one batch. A transaction that is not a 32-hex-digit "N" GUID,
        // or a batch that Totals refuses, is dropped without any rejection message.
        int n = request.amount == 0 ? 1 : request.amount;
        if (!Guid.TryParseExact(request.transaction, "N", out _) ||
            !PurchaseBatchRules.Totals(n,
                offer.Quantity, record.hubPrices.Get(offer),
                out int units, out int debit))
            return true;
        // At most 512 transactions per member per visit. A transaction already in the set bypasses
        // the cap, so a retry still reaches the duplicate path below.
        if (m.Transactions.Count >= 512 && !m.Transactions.Contains(request.transaction))
        {
            RejectPurchase(m, request,
                "This refuge visit's purchase limit is reached.");
            return true;
        }
        // Add returns false for a repeated transaction. A waiting or done purchase is resent to
        // the client; any other state ends the purchase instead of queuing a second debit.
        if (!m.Transactions.Add(request.transaction))
        {
            var active = _journal.Data.commerce.Find(op =>
                op.character == m.Character && op.source == request.transaction &&
                op.kind == "purchase");
            if (active?.state is "waiting" or "done") SendCommerce(m, active);
            else EndPurchase(m, request.transaction);
            return true;
        }
        // The transaction serves as both id and source. Empowered and Catalyst products pass 0
        // where other products pass the StockFloor derived from the member's best and native boss
        // tier. Reconciling right away lets the queued debit start in this call.
        QueueCommerce(m, "purchase", debit,
            offer.Product is ShopProduct.Empowered or ShopProduct.Catalyst
                ? 0 : record.hubPrices.StockFloor(m.Best, m.NativeBossTier),
            record.run, request.transaction, request.transaction,
            offer.StockId, units);
        ReconcileCommerce(m);
        return true;
    }
    /// <summary>
    /// Allows bank use only for an alive, arrived hub member with no departure pending, in the same
    /// run, inside the refuge and within 8 units of the trader.
    /// </summary>
    private bool HubBankAllowed(Member m, TrialRequest request, Vector3 p,
        bool alive)
    {
        var record = HubRecord(m);
        return alive && m.Membership == 3 && record != null &&
            record.hubArrived && record.hubDeparture.Length == 0 &&
            request.run == record.run && SharedTraderHubSpace.Contains(p) &&
            Vector3.Distance(p, SharedTraderHubSpace.Trader) <= 8f;
    }
    /// <summary>
    /// Returns false for non-hub members so the caller can tick them another way. A pending
    /// departure completes when the member stands outside within 10 units of the transfer origin.
    /// Inside the refuge, a reserved transfer is cancelled when its destination run exists neither
    /// here nor in RiftWalk, and a cancelled one triggers a resume.
    /// </summary>
    private bool TickHubMember(Member m, Vector3 p, bool alive)
    {
        var record = HubRecord(m);
        if (record == null || m.Membership != 3) return false;
        if (TickDirectTrader(m, record, p, alive)) return true;
        if (record.hubDeparture.Length != 0)
        {
            var transfer = _journal.Data.hubTransfers.Find(t =>
                t.character == m.Character && t.destinationRun == record.hubDeparture);
            // Without a matching transfer the member stays as is and the tick reports it handled.
            if (transfer == null) return true;
            if (!alive) { Return(m); return true; }
            if (OpeningOutside(p) && Vector3.Distance(p, transfer.origin) < 10f)
                CompleteHubDeparture(m.Peer, transfer.destinationRun);
            else if (SharedTraderHubSpace.Contains(p))
            {
                if (transfer.state == "reserved" && Find(transfer.destinationRun) == null &&
                    BeyondPlugin.Instance?.RiftWalk?.ActiveRun(transfer.destinationRun) != true)
                    CancelHubDeparture(m.Peer, transfer.destinationRun);
                if (transfer.state == "cancelled") SendHubResume(m, record, transfer);
            }
            return true;
        }
        // The shared hub is requested on every tick of a member who is not departing.
        _world.RequestSharedHub();
        bool retainedRecovery = RetainedHubRecovery(m, record);
        // While a retained recovery stays unarrived and no travel is issued, the deadline is
        // pushed to 45 seconds ahead on each tick. For example, at time 100 it becomes 145.
        if (alive && !record.hubArrived && !m.HubTravelIssued &&
            retainedRecovery)
            m.ShopTransferDeadline = Time.timeAsDouble + 45d;
        // The 600-second deadline is likewise renewed on every tick while the reset barrier is
        // closed, so the timeout below cannot fire during the wait.
        if (alive && !record.hubArrived && !m.HubTravelIssued &&
            (!_sharedHubReset.AdmissionReady ||
             !_world.Pov67IslandResetReady) &&
            !retainedRecovery)
        {
            // Keep the rebuild barrier until the main thread has measured
            // this retained member. Peers added later must not receive state
            // from the still-current floor view. Once the barrier is ready a
            // missing same-transaction retained hub is a new arrival.
            m.ShopTransferDeadline = Time.timeAsDouble + 600d;
            return true;
        }
        // A reexpired recovery may measure a legacy visitor already inside
        // the refuge while the reset barrier is still closed. Rejecting such
        // an unarrived attempt strands its settlement before completion. If
        // already inside, complete the single same-attempt arrival instead
        // of waiting for the next local floor transition; an outside member
        // still times out normally.
        if (!alive || Time.timeAsDouble > m.ShopTransferDeadline &&
            !SharedTraderHubSpace.Contains(p))
        {
            Return(m);
            return true;
        }
        // A post-transfer rebuild is deliberately floor-independent. The
        // durable arrival token, not client floor movement, forms the barrier.
        // An older hub session or retained member can also legitimately have
        // no native player baseline at this point. The shared refuge is the
        // authority: same-attempt retained arrival is then an earned resume.
        if (!record.hubArrived) SendSharedHubOrder(m);
        return true;
    }
    /// <summary>
    /// Members with Membership 4 receive only the run and hub token. Members with Membership 3
    /// receive the full refuge projection. Anyone else leaves the state unchanged.
    /// </summary>
    private void SharedHubState(Member m, TrialState state)
    {
        var record = HubRecord(m);
        if (record == null) return;
        if (m.Membership == 4)
        {
            state.run = record.run;
            state.hubToken = record.hubToken;
            return;
        }
        if (m.Membership != 3) return;
        state.sharedHub = true;
        // The client sees the member as arrived only while no departure is pending.
        state.hubArrived = record.hubArrived && record.hubDeparture.Length == 0;
        state.hubToken = record.hubToken;
        state.run = record.run;
        state.completedFloor = record.floor;
        // The refuge is reported as a cleared floor, with the hub token doubling as the support
        // token.
        state.phase = (int)FloorPhase.Cleared;
        state.supportToken = record.hubToken;
        state.prices = record.hubPrices;
        // Keep the visible status compact enough that measured long
        // deployment paths cannot add another native header line and
        // reintroduce the shop/prompt overlap through this detail.
        state.objective = "Shared trader refuge";
        // Messages are picked in priority order: pending island reset, then trader errors or a
        // blocked trace, then traders still preparing. Otherwise the default objective stays.
        if (state.hubArrived && !_world.Pov67IslandResetReady)
            state.objective = L.Wire("Island update pending. Leave through the refuge exit to finish rebuilding.");
        else if (state.hubArrived && (_world.Pov6IslandServicesError.Length != 0 || _islandTrace.Stage == "blocked"))
            state.objective = _world.Pov6IslandServicesAnyReady
                ? L.Wire("Some traders are unavailable. Other services remain available.")
                : L.Wire("Traders unavailable. See the host log.");
        else if (state.hubArrived && !_world.Pov6IslandServicesReady)
            state.objective = L.Wire("Preparing traders…");
        // The island prompt can carry a longer "source is outside" finding.
        // Keep the island objective within one native header when a message
        // outside local FormatUtils glyph-class matching is active.
        state.objective = L.BoundWire(state.objective, 160);
        // The entry counts as pending while the admission is preparing or paying. Payment fields
        // are set only for the admission's current payment.
        var admission = DirectAdmission(m);
        if (admission != null)
        {
            state.hubPayment = admission.payment;
            state.hubEntryPending = admission.state is
                "preparing" or "paying";
            if (admission.IsCurrentPayment)
            {
                state.paymentPending = true;
                state.paymentTransaction = admission.payment;
            }
        }
    }
    /// <summary>
    /// Purchases with a tablet tier above 0 skip the discovery rule. An already recorded purchase
    /// with this id also passes, so retries of accepted purchases are not rejected after settings
    /// change. The message depends on whether the client reported shopDiscovery as 1.
    /// </summary>
    private bool AllowDiscoveredPurchase(Member member,
        TrialRequest request, ShopOffer offer)
    {
        if (offer.TabletTier > 0) return true;
        bool existing = _journal.Data.commerce.Any(op =>
            op.character == member.Character && op.id == request.transaction &&
            op.kind == "purchase");
        if (existing || ShopDiscoveryRules.Allows(
            _settings.OnlySellDiscoveredItems.Value,
            request.shopDiscovery, offer.StockId, request.knownShopItem))
            return true;
        RejectPurchase(member, request, request.shopDiscovery != 1
            ? L.Wire("Update Beyond before purchasing: this host only sells items your character has previously obtained.")
            : L.Wire("Obtain this item with this character before buying it here."));
        return false;
    }
    /// <summary>
    /// Created on first use and keyed by the world UID.
    /// </summary>
    private NumberedShrineJournal EntryShrineJournal =>
        _entryShrineJournal ??=
            new NumberedShrineJournal(ZNet.instance.GetWorldUID());
    /// <summary>
    /// Does nothing on floors where numbered shrines are disabled. It throws instead of skipping
    /// when the buffs, shrine point or collider are not ready, so the caller cannot proceed without
    /// the guaranteed shrine.
    /// </summary>
    private void FreezeEntryShrine(Session session)
    {
        if (!NumberedShrineRules.Enabled(session.Floor)) return;
        if (!RiftShrineBuffs.Ready ||
            !_world.TryEntryShrinePoint(session.Slot, session.Floor,
                out Vector3 position) ||
            _world.EntryShrineCollider(session.Slot, session.Floor) == null)
            throw new InvalidOperationException(
                "The guaranteed entry shrine is not ready.");
        // The kind is drawn from the first four bytes of a fresh random GUID together with the
        // floor. This GUID is separate from the offer id below.
        byte[] identity = Guid.NewGuid().ToByteArray();
        var offer = new RiftShrineOfferState
        {
            id = Guid.NewGuid().ToString("N"),
            room = session.Floor,
            descriptor = session.Run,
            kind = (int)NumberedShrineRules.Kind(
                BitConverter.ToUInt32(identity, 0), session.Floor),
            position = position
        };
        session.Shrine = new EntryShrine { Offer = offer };
        // Freeze the authored kind and identities before the public offer can
        // exist. This append precedes activation, so a retry repeats this same
        // record rather than drawing another kind for the occupied trial key.
        EntryShrineJournal.Append("offered", ShrineReceipt(session));
        _world.EntryShrineCollider(session.Slot, session.Floor).SetActive(true);
    }
    /// <summary>
    /// Builds the fields shared by the offered and consumed journal entries. The consumed path adds
    /// the character, expiry, epoch and recipients.
    /// </summary>
    private static NumberedShrineJournal.Receipt ShrineReceipt(
        Session session) => new()
    {
        world = ZNet.instance.GetWorldUID(),
        run = session.Run,
        floor = session.Floor,
        slot = session.Slot,
        id = session.Shrine.Offer.id,
        kind = session.Shrine.Offer.kind,
        position = session.Shrine.Offer.position
    };
    /// <summary>
    /// Only "shrineuse" is handled here. Any failed check consumes the request silently. The
    /// squared distance of 16 allows the requester to be at most 4 units from the offer position.
    /// </summary>
    private bool HandleEntryShrine(Member member, TrialRequest request,
        Vector3 position, bool alive)
    {
        if (request.kind != "shrineuse") return false;
        var session = Owned(member);
        var shrine = session?.Shrine;
        if (session == null || shrine == null || shrine.Failed ||
            !alive || !RiftShrineBuffs.Ready ||
            !MatchesSupport(session, request) ||
            request.shrine != shrine.Offer.id ||
            !EntryShrineMember(session, member) ||
            (position - shrine.Offer.position).sqrMagnitude > 16f) return true;
        // An already consumed shrine only resends state, so a repeated use request grants nothing.
        if (shrine.Consumption.Consumed)
        {
            SendState(member);
            return true;
        }
        try
        {
            // Characters are parsed as invariant decimal longs. A parse exception lands in the
            // catch below and marks the shrine failed.
            long character = long.Parse(member.Character,
                CultureInfo.InvariantCulture);
            // Entitled characters are deduplicated and sorted ascending. For example, members 22,
            // 11 and 22 give [11, 22]. The requester must be among them.
            long[] entitled = Members(session)
                .Where(m => EntryShrineMember(session, m))
                .Select(m => long.Parse(m.Character,
                    CultureInfo.InvariantCulture))
                .Distinct().OrderBy(c => c).ToArray();
            if (!entitled.Contains(character)) return true;
            // The callback appends the consumed receipt during TryConsume. A grant is applied only
            // when TryConsume succeeds and yields a non-null grant.
            if (shrine.Consumption.TryConsume(shrine.Offer.id,
                (RiftShrineKind)shrine.Offer.kind, entitled,
                ZNet.instance.GetTimeSeconds(), grant =>
                {
                    var receipt = ShrineReceipt(session);
                    receipt.character = character;
                    receipt.expires = grant.Expires;
                    receipt.epoch = member.CharacterEpoch;
                    receipt.recipients = grant.Recipients.ToArray();
                    EntryShrineJournal.Append("consumed", receipt);
                }, out RiftShrineGrant grant) && grant != null)
            {
                // The durable tombstone precedes this projection, the one-floor
                // effect, and client acknowledgement, so a
                // host crash may confirm without creating an unauthorized
                // duplicate effect. Settle identity credits exactly once when
                // the canonical effect/tombstone first becomes visible.
                EntryShrineJournal.RecordCredit(grant.Id);
                // The buff gets its own copy of the recipient list, which TickEntryShrine may
                // later narrow.
                shrine.Buff = new RiftShrineBuffState
                {
                    id = grant.Id,
                    kind = (int)grant.Kind,
                    expires = grant.Expires,
                    recipients = grant.Recipients.ToArray()
                };
                _world.EntryShrineCollider(session.Slot,
                    session.Floor)?.SetActive(false);
                // Each Revision increment marks a change that EntryShrineSnapshot reports to
                // clients. TickEntryShrine then syncs the new buff before every member is sent
                // state.
                shrine.Revision++;
                TickEntryShrine(session);
                foreach (var recipient in Members(session).ToArray())
                    SendState(recipient);
            }
        }
        catch (Exception error)
        {
            // Crashed before the durable tombstone: the Consumption object is
            // unfinished and another proven choice may still succeed. Crashed
            // inside the tombstone...projection window: external evidence
            // contains the exact identities, collectively replaying/crediting
            // zero or once. Never reroll the already occupied slot.
            shrine.Failed = true;
            // A failed shrine bumps the revision and hides its collider, and the snapshot then
            // shows neither the offer nor the buff.
            shrine.Revision++;
            _world.EntryShrineCollider(session.Slot,
                session.Floor)?.SetActive(false);
            _log.LogError("Numbered shrine stopped; exact external evidence " +
                "retained without reroll/replay: " + error);
        }
        return true;
    }
    /// <summary>
    /// The null-conditional avoids creating a journal just to close a run.
    /// </summary>
    private void RetireNumberedShrineRun(string run) =>
        _entryShrineJournal?.CloseRun(run);
    /// <summary>
    /// A member qualifies only if they are character-ready, on the session's support token, with no
    /// reset epoch and Membership 2 or 5. They must also own this session and have a live player
    /// whose identity matches and who stands inside the shrine arena.
    /// </summary>
    private bool EntryShrineMember(Session s, Member member)
    {
        // Only the roster validated by AcceptCharacter is
        // entitled. A peer is never entitled merely because an unmanaged
        // native player entity happens to stand in this map.
        bool live = member.CharacterReady &&
            member.SupportToken == s.SupportToken &&
            member.ResetEpoch.Length == 0 &&
            member.Membership is 2 or 5;
        return live && Owned(member) == s &&
            TryPlayer(member.Peer, out string character, out Vector3 p,
                out bool on) && character == member.Character && on &&
            ShrineContains(s.Run, p);
    }
    /// <summary>
    /// Holds only for a non-failed shrine on an enabled floor, in the Entering through Cleared
    /// phases, with the layout ready and the point inside that slot's arena.
    /// </summary>
    internal bool ShrineContains(string run, Vector3 point)
    {
        var session = Find(run);
        return session?.Shrine is { Failed: false } &&
            NumberedShrineRules.Enabled(session.Floor) &&
            session.Attempt.Phase is FloorPhase.Entering or FloorPhase.Active or
                FloorPhase.Clearing or FloorPhase.Cleared && _world.LayoutReady(session.Slot,
                    session.Floor) && _world.IsArena(point, session.Slot,
                    session.Floor);
    }
    /// <summary>
    /// The long id is compared as an invariant decimal string against each member's Character.
    /// </summary>
    internal bool ShrineRecipient(string run, long character)
    {
        var session = Find(run);
        // The exact authoritative member must satisfy the entitlement gates.
        // A matching character token left in an old native arena is
        // not resurrected as a grant holder or projection recipient.
        return session != null && Members(session).Any(m =>
            m.Character == character.ToString(CultureInfo.InvariantCulture) &&
            EntryShrineMember(session, m));
    }
    /// <summary>
    /// Recipients who no longer qualify are removed. For example, recipients [11, 22] with 22 gone
    /// become [11] and the revision rises by one. An empty list drops the buff.
    /// </summary>
    private void TickEntryShrine(Session s)
    {
        if (s.Shrine == null) return;
        var shrine = s.Shrine;
        if (shrine.Buff != null)
        {
            long[] recipients = shrine.Buff.recipients.Where(c => ShrineRecipient(s.Run, c)).ToArray();
            if (recipients.Length != shrine.Buff.recipients.Length)
            {
                shrine.Buff = recipients.Length == 0 ? null : new RiftShrineBuffState
                {
                    id = shrine.Buff.id,
                    kind = shrine.Buff.kind,
                    expires = shrine.Buff.expires,
                    recipients = recipients
                };
                shrine.Revision++;
            }
        }
        // Expiry uses ZNet time seconds, the same clock passed to TryConsume when the grant was
        // made.
        if (shrine.Buff != null && ZNet.instance.GetTimeSeconds() >= shrine.Buff.expires)
        {
            shrine.Buff = null;
            shrine.Revision++;
        }
        // Sync runs every tick, so a failed shrine or a phase outside Entering to Cleared pushes
        // an empty buff list.
        bool activeShrine = !shrine.Failed && s.Attempt.Phase is FloorPhase.Entering or
            FloorPhase.Active or FloorPhase.Clearing or FloorPhase.Cleared;
        RiftShrineBuffs.Sync(s.Run, activeShrine && shrine.Buff != null
            ? new[] { shrine.Buff } : Array.Empty<RiftShrineBuffState>());
    }
    /// <summary>
    /// Returns null without a shrine. The offer appears only while the shrine is active and
    /// unconsumed, and the buff only while active.
    /// </summary>
    private RiftShrineState EntryShrineSnapshot(Session s)
    {
        if (s?.Shrine == null) return null;
        var shrine = s.Shrine;
        bool active = !shrine.Failed && s.Attempt.Phase is FloorPhase.Entering or
            FloorPhase.Active or FloorPhase.Clearing or FloorPhase.Cleared;
        return new RiftShrineState
        {
            revision = shrine.Revision,
            offers = active && !shrine.Consumption.Consumed
                ? new[] { shrine.Offer } : Array.Empty<RiftShrineOfferState>(),
            buffs = active && shrine.Buff != null
                ? new[] { shrine.Buff } : Array.Empty<RiftShrineBuffState>()
        };
    }
    /// <summary>
    /// Logs on every stage change, but a repeated stage logs at most once per 30 seconds. For
    /// example, with the same stage at 10 and 25 seconds, only 10 logs and the next log can come at
    /// 40.
    /// </summary>
    private void StartupStage(HostStartupStage stage, string detail)
    {
        bool first = _startupStage != stage;
        _startupStage = stage;
        _startupDetail = detail;
        if (!first && Time.unscaledTime < _nextStartupLog) return;
        _nextStartupLog = Time.unscaledTime + 30f;
        _log.LogInfo($"Beyond startup {stage}: {detail}");
    }
    /// <summary>
    /// The peer is told the stage on every call. Only the host log line is limited to once per 10
    /// seconds.
    /// </summary>
    private void RequestWaiting(long peer, HostStartupStage stage, string reason)
    {
        _network.Startup(peer, stage);
        if (Time.unscaledTime < _nextRequestLog) return;
        _nextRequestLog = Time.unscaledTime + 10f;
        _log.LogInfo($"Beyond initial request deferred: {reason}. No admission or payment authorized.");
    }
    /// <summary>
    /// The error flag resets on each call. Success needs the zone loaded and a heightmap at the
    /// point after the poke. MethodInfo.Invoke wraps thrown errors, so the inner exception is
    /// logged, and a failure holds off placement for 30 seconds.
    /// </summary>
    private bool PreparePlacementTerrain(Vector3 point)
    {
        _placementNativeError = false;
        var zones = ZoneSystem.instance;
        if (zones == null) return false;
        if (PokeZone == null || PokeZone.ReturnType != typeof(bool))
        {
            _placementNativeError = true;
            LandmarkStage(HostStartupStage.Blocked,
                "Native PokeLocalZone(Vector2s):bool is unavailable; landmark placement remains blocked.");
            return false;
        }
        try
        {
            PokeZone.Invoke(zones, new object[] { ZoneSystem.GetZone(point) });
            return zones.IsZoneLoaded(point) && Heightmap.FindHeightmap(point) != null;
        }
        catch (Exception error)
        {
            _nextPlacement = Time.unscaledTime + 30f;
            _placementNativeError = true;
            LandmarkStage(HostStartupStage.Blocked,
                "Native zone preparation failed: " +
                (error.InnerException ?? error));
            return false;
        }
    }
    /// <summary>
    /// Throttled like StartupStage, but only the stage is kept; the detail goes to the log alone.
    /// </summary>
    private void LandmarkStage(HostStartupStage stage, string detail)
    {
        bool first = _landmarkStage != stage;
        _landmarkStage = stage;
        if (!first && Time.unscaledTime < _nextLandmarkLog) return;
        _nextLandmarkLog = Time.unscaledTime + 30f;
        _log.LogInfo($"Beyond optional landmark {stage}: {detail} Portable startup is independent.");
    }
    /// <summary>
    /// Retries at most every 2 seconds, and stops for good once persistence is blocked. For
    /// example, StartTemple at (100, 30, -200) gives the arena (100, 4200, -200), the shop (100,
    /// 4050, -200) and the stone at the temple.
    /// </summary>
    private bool EnsureWorldSupport()
    {
        if (_world.Ready) return true;
        if (_supportPersistenceBlocked || Time.unscaledTime < _nextPlacement)
            return false;
        _nextPlacement = Time.unscaledTime + 2f;
        var record = _journal.Data;
        // A zero arena is treated as unset.
        if (record.arena == Vector3.zero)
        {
            // Any saved record, even without an arena, counts as existing data and goes to
            // MayInitialize.
            bool existing = _journal.ExistingOnLoad || record.stone != Vector3.zero ||
                record.shop != Vector3.zero || record.extra.Count > 0 ||
                record.recoveries.Count > 0 || record.completions.Count > 0 ||
                record.commerce.Count > 0 || record.clearRewards.Count > 0 ||
                record.traderAdmissions.Count > 0 || record.hubTransfers.Count > 0 ||
                record.legacyShop != Vector3.zero || record.keyOpenings.Count > 0 ||
                record.bankAccounts.Count > 0 || record.bankTransfers.Count > 0 ||
                record.characterBankAccounts.Count > 0 || record.characterBankTransfers.Count > 0 ||
                record.legacyProgressChecked.Count > 0;
            if (!WorldSupportAnchors.MayInitialize(record.placed, false, existing))
            {
                StartupStage(HostStartupStage.Blocked,
                    "Saved visits/placement have no support anchor; originals retained for recovery.");
                return false;
            }
            if (ZoneSystem.instance == null || !ZoneSystem.instance.GetLocationIcon("StartTemple", out Vector3 start))
            {
                StartupStage(HostStartupStage.ReservingPlacement, "StartTemple location is not available.");
                return false;
            }
            var previous = record.stone;
            var previousShop = record.shop;
            record.arena = new Vector3(start.x, 4200f, start.z);
            record.shop = record.arena + new Vector3(0f, -150f, 0f);
            record.stone = start;
            try { _journal.Save(true); }
            catch
            {
                // Restores the in-memory anchors to their pre-save values and blocks further
                // attempts, then rethrows to the caller.
                record.arena = Vector3.zero; record.stone = previous; record.shop = previousShop;
                _supportPersistenceBlocked = true;
                StartupStage(HostStartupStage.Blocked, "Support anchor checkpoint failed; originals retained. Restart after reviewing host evidence.");
                throw;
            }
        }
        if (!WorldSupportAnchors.Valid(record.arena.x, record.arena.y, record.arena.z))
        {
            StartupStage(HostStartupStage.Blocked,
                "Unsupported saved support coordinates; originals retained.");
            return false;
        }
        if (!FiniteSupport(record.shop) || !FiniteSupport(record.legacyShop) ||
            !new PortalAnchor(record.stone.x, record.stone.y, record.stone.z, 0f).Valid)
        {
            StartupStage(HostStartupStage.Blocked,
                "Invalid saved shop/landmark coordinates; originals retained.");
            return false;
        }
        var deterministicShop = record.arena + new Vector3(0f, -150f, 0f);
        // A shop more than 1 unit from the derived point is moved. For example, (100, 4000, -200)
        // against (100, 4050, -200) is 50 units off, so the old point becomes legacyShop.
        if (Vector3.Distance(record.shop, deterministicShop) > 1f)
        {
            var oldShop = record.shop;
            var oldLegacyShop = record.legacyShop;
            // A valid measured shop window may be an older floor placement.
            // Retain it for completed-tranche execution and select the
            // current deterministic visit location so recovery/ACL decisions
            // do not target legacy contents.
            record.legacyShop = oldShop;
            record.shop = deterministicShop;
            try { _journal.Save(true); }
            catch
            {
                // A failed save restores both shop fields and blocks further persistence before
                // rethrowing.
                record.shop = oldShop; record.legacyShop = oldLegacyShop;
                _supportPersistenceBlocked = true; throw;
            }
        }
        StartupStage(HostStartupStage.BuildingCoreFloor,
            "Constructing saved logical support independently of the optional landmark.");
        try { _world.Build(record.stone, record.arena, record.shop, record.legacyShop, record.placed); }
        catch (Exception error)
        {
            // A build failure holds off the next attempt for 30 seconds and still rethrows.
            _nextPlacement = Time.unscaledTime + 30f;
            StartupStage(HostStartupStage.Blocked,
                "Static support failed: " + error.GetType().Name + ": " + error.Message);
            throw;
        }
        return true;
    }
    /// <summary>
    /// Rejects NaN or infinite parts and requires |x| and |z| up to 32768 and |y| up to 6000.
    /// Vector3.zero passes, so an unset legacy shop is accepted.
    /// </summary>
    private static bool FiniteSupport(Vector3 p) =>
        !float.IsNaN(p.x) && !float.IsInfinity(p.x) && !float.IsNaN(p.y) &&
        !float.IsInfinity(p.y) && !float.IsNaN(p.z) && !float.IsInfinity(p.z) &&
        Math.Abs(p.x) <= 32768f && Math.Abs(p.z) <= 32768f &&
        Math.Abs(p.y) <= 6000f;
    /// <summary>
    /// Shares _nextPlacement with EnsureWorldSupport, so a failure in either delays both. Errors
    /// hold off retries for 30 seconds.
    /// </summary>
    private void TickLandmark()
    {
        if (_world.StoneReady || _landmarkPersistenceBlocked ||
            Time.unscaledTime < _nextPlacement) return;
        try
        {
            if (_journal.Data.placed) _world.ConfirmStone(_journal.Data.stone);
            else TryPlace();
        }
        catch (Exception error)
        {
            _nextPlacement = Time.unscaledTime + 30f;
            LandmarkStage(HostStartupStage.Blocked,
                "Placement paused: " + error);
        }
    }
    /// <summary>
    /// Checks in order and returns the first reason that applies. The last line is reached only
    /// when the character ZDO exists.
    /// </summary>
    private static string PlayerWaitReason(long peer)
    {
        if (peer == ZNet.GetUID())
            return Player.m_localPlayer == null
                ? "local player not loaded"
                : "local character identity unavailable";
        var native = ZNet.instance.GetPeer(peer);
        if (native == null) return "peer disconnected";
        if (!native.IsReady()) return "peer not ready";
        if (ZDOMan.instance == null) return "character record service unavailable";
        var ids = native.m_characterID;
        if (ZDOMan.instance.GetZDO(ids) == null) return "character ZDO unavailable";
        return "character ZDO has no player identity";
    }
    /// <summary>
    /// Credits a kill only from floor 15 upward, when the sender owns the ZDO, the ZDO carries this
    /// run's tag and is a managed creature, and its creature definition belongs to the current
    /// floor. The id joins the run and the ZDO uid, so the same boss always yields the same id.
    /// </summary>
    public void RecordBossDeath(long sender, TrialRequest request)
    {
        var session = Find(request.run);
        var zdo = ZDOMan.instance?.GetZDO(
            new ZDOID(request.targetUser, request.targetId));
        if (session == null || session.Floor < 15 || zdo == null ||
            zdo.GetOwner() != sender ||
            zdo.GetString("mellarel.beyond.run") != session.Run ||
            !PovAdapter.IsManagedCreature(zdo)) return;
        var creature = BossFloorDefinition.CreatureFor(zdo.GetPrefab());
        if (creature == null || creature.Floor != session.Floor ||
            string.IsNullOrWhiteSpace(creature.Name)) return;
        string character = request.killer.ToString(CultureInfo.InvariantCulture);
        // Only the killer's own member with Membership 2 or 5 is credited. A killer outside the
        // session's members queues nothing.
        var member = Members(session).FirstOrDefault(m =>
            m.Character == character && m.Membership is 2 or 5);
        if (member == null) return;
        QueueCommerce(member, "bosskill", 0, session.Floor, session.Run,
            session.Run +
                ":" + zdo.m_uid.ToString(), "", "", 0);
    }
    /// <summary>
    /// Null when no opening is pending.
    /// </summary>
    private KeyOpeningRecord _opening => _pendingOpening?.Record;
}
