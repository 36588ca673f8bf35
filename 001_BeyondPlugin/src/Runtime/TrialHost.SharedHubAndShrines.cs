/*
 * Runs the shared trader refuge, the numbered entry shrine and host startup placement for the
 * trial host. Each tick, TickHubMember drives a member in Hub membership: it asks the world for
 * the shared hub, gates new admissions on reset readiness and sends hub_enter orders through
 * SendSharedHubOrder. The client's hub_ready, hub_arrived, hub_resumed and hub_failed replies come
 * back through HandleSharedHub, which commits arrival to the journal and validates purchases
 * before queueing them as commerce rows. Entry shrines are journaled as offered when frozen,
 * consumed once through HandleEntryShrine, and pruned or expired in TickEntryShrine.
 * EnsureWorldSupport saves the support anchors to the journal before building the world, and rolls
 * them back if that save fails.
 */
using System;
using System.Globalization;
using System.Linq;
using BepInEx.Logging;
using Beyond.Core;
using Beyond.Plugin.World;
using Beyond.Plugin.Integration;
using UnityEngine;

namespace Beyond.Plugin.Runtime;

internal sealed partial class TrialHost : IDisposable
{
    // The route is admitted only after the exact world has completed its single
    // durable island cleanup. Send one exact order; any disconnect/quit or
    // timeout returns through ordinary durable recovery.
    private void SendSharedHubOrder(Member m)
    {
        RecoveryRecord rec = HubRecord(m);
        // Stops when there is no record, a departure is pending, the world hub is not ready, or
        // the member's support token differs from the record's hub token. HandleSharedHub sets
        // that token on hub_ready just before calling here.
        if (rec == null || rec.hubDeparture.Length != 0 ||
            !_world.SharedHubReady || m.SupportToken != rec.hubToken)
            return;
        // Hub is a shared refuge, not a replacement floor run. The member must
        // already own one accepted epoch for this world, and a new hub order is
        // not issued while a prior epoch reset is unresolved.
        if (!m.CharacterReady || m.ResetEpoch.Length != 0 ||
            (rec.epoch.Length > 0 && rec.epoch != m.CharacterEpoch)) return;
        // The one shared refuge admission retains arrival only per character.
        // POV terminal and transfer bookkeeping do not select another route.
        if (!rec.hubArrived && !_sharedHubReset.AdmissionReady &&
            !RetainedHubRecovery(m, rec)) return;
        // Second gate for members who have not arrived. Once HubTravelIssued is set, the order
        // keeps being re-sent even if the island reset readiness drops afterwards. A member who
        // has never been sent one still needs readiness or retained recovery.
        if (!rec.hubArrived && !_world.Pov67IslandResetReady &&
            !m.HubTravelIssued && !RetainedHubRecovery(m, rec)) return;
        // A false result from the payment preparation ends this call. TickHubMember calls again on
        // later ticks, so the send is retried there.
        if (!PrepareDirectTraderPayment(m, rec)) return;
        // After arrival, nothing is re-sent while the player is present inside the hub space. A
        // fresh order only goes to an arrived member who is absent or outside it.
        if (rec.hubArrived &&
            TryPlayer(m.Peer, out _, out Vector3 p, out bool present) && present &&
            SharedTraderHubSpace.Contains(p)) return;
        // The 45-second deadline is set only when the first order is issued, so re-sends on later
        // ticks do not extend it. TickHubMember returns the member once it passes while they are
        // outside the hub.
        if (!m.HubTravelIssued)
        {
            m.HubTravelIssued = true;
            // A later, entirely new admission must receive the ordinary full
            // delivery window. Do not inherit an expired wait from a prior run.
            m.ShopTransferDeadline = Time.timeAsDouble + 45d;
        }
        // The client echoes run and preparation (the hub token) in its hub_ requests, and
        // HandleSharedHub drops any request whose pair does not match the record.
        _network.Order(m.Peer, new TrialOrder
        {
            kind = "hub_enter",
            run = rec.run,
            preparation = rec.hubToken,
            floor = rec.floor,
            transaction = rec.hubPayment,
            position = SharedTraderHubSpace.Arrival,
            hasReturnPosition = true,
            returnPosition = rec.origin,
            world = ZNet.instance.GetWorldUID()
        });
    }

    /// <summary>
    /// Returns true when the request is consumed here, even if it is ignored or rejected. Every
    /// hub_ request is consumed. Non-hub requests return false, so other handlers can take them,
    /// when the member is not in an open refuge visit or the kind is not a shop offer.
    /// </summary>
    private bool HandleSharedHub(Member m, TrialRequest request, Vector3 p, bool alive)
    {
        RecoveryRecord rec = HubRecord(m);
        // Arrival is independent of journal-safe stock readiness. Ready is only
        // the later packet-sending countersignature for the stable hub issuer.
        if (request.kind.StartsWith("hub_", StringComparison.Ordinal))
        {
            // Stale packets from an earlier visit fail the run or token match and are dropped
            // without a reply.
            if (rec == null || m.Membership != (int)MemberState.Hub ||
                request.run != rec.run || request.preparation != rec.hubToken) return true;
            if (request.kind == "hub_resumed" && alive &&
                SharedTraderHubSpace.Contains(p))
            {
                // A replayed resume answers the current cancellation after the
                // classic client has reestablished its explicit replication
                // owner. Never infer this from world creation or texture
                // loading. It admits only the exact cancellation already
                // recorded for this visit.
                var cancelledResume = _journal.Data.hubTransfers.Find(x =>
                    x.character == m.Character && x.destinationRun == request.transaction &&
                    x.state == "cancelled" && x.sourceRun == rec.run &&
                    x.sourceToken == rec.hubToken);
                // The journal row and the record's current departure must name the same
                // destination run. Clearing hubDeparture reopens the visit, so purchases and
                // HubBankAllowed pass again.
                if (cancelledResume != null && rec.hubDeparture == request.transaction)
                {
                    rec.hubDeparture = "";
                    rec.hubArrived = true;
                    _journal.Save(false);
                    // One additional response to the same client-owned
                    // request. This is not recurring authority: idle peers
                    // receive no polling packets.
                    SendState(m);
                }
                return true;
            }
            // Requires a live member, no pending departure and a ready world hub; any other
            // hub_ready is swallowed by the return true below.
            if (request.kind == "hub_ready" && alive &&
                rec.hubDeparture.Length == 0 && _world.SharedHubReady)
            {
                // World-side journaled cleanup is the only authority for the
                // shared refuge. Ready answers the stable packet-sender after
                // the client has accepted the exact route negotiation.
                m.SupportToken = rec.hubToken;
                // SendSharedHubOrder checks this token at its top, so the assignment must come
                // before the call.
                SendSharedHubOrder(m);
            }
            else if (request.kind == "hub_arrived" && alive &&
                _world.SharedHubReady &&
                SharedTraderHubSpace.Contains(p) &&
                rec.hubDeparture.Length == 0)
            {
                // A duplicate hub_arrived after arrival only re-sends state, with no second
                // journal save or directory release.
                if (rec.hubArrived) { SendState(m); return true; }
                // Stock-backed delivery can transfer control as late as the
                // existing timeout. Commit arrival only while that object has
                // not been destroyed by its no-control safety path.
                if (rec.hubPayment.Length > 0 &&
                    DirectAdmission(m)?.Arrive() != true) return true;
                // Arrival is journaled before the character is released from the directory and the
                // state is sent.
                rec.hubArrived = true;
                _journal.Save(true);
                _directory.ReleasePlayer(m.Character);
                m.Membership = (int)MemberState.Hub;
                m.SupportToken = rec.hubToken;
                SendState(m);
            }
            else if (request.kind == "hub_failed") Return(m);
            return true;
        }
        // Shop, exit and death requests are handled here only while the visit is open, meaning the
        // member is in Hub membership with no departure pending.
        if (rec == null || m.Membership != (int)MemberState.Hub ||
        rec.hubDeparture.Length != 0) return false;
        // An exit or death from outside the hub space by a living player is consumed but ignored.
        if (request.kind == "exit" || request.kind == "died")
        {
            if (!alive || SharedTraderHubSpace.Contains(p)) Return(m);
            return true;
        }
        // Kinds that are not shop offers fall through to other handlers.
        ShopOffer e = ShopCatalogue.ForRequest(request.kind);
        if (e == null) return false;
        AcceptCharacter(m, request, false);
        // This single stock entry stays locked until the character's Balrog quest is marked
        // defeated.
        if (m.CharacterReady && e.StockId == "mellarel.beyond.empowered-tablet" && !m.BalrogQuestDefeated)
        {
            RejectPurchase(m, request, "Defeat Balrog to unlock.");
            return true;
        }
        // The saved balance check applies only to a transaction id not yet in the commerce
        // journal. A retry of an already queued purchase skips it, since the bank may already
        // reflect the first attempt.
        if (!_journal.Data.commerce.Any(o => o.id == request.transaction &&
                                             o.character == m.Character))
        {
            if (request.bankRevision != m.BankRevision ||
                request.characterBalance != m.BankBalance)
            {
                RejectPurchase(m, request,
                    "The saved balance changed. Reopen the current purchase quote.");
                return true;
            }
        }
        // The 8-unit trader distance here matches HubBankAllowed. The price must be at least 1,
        // and the prefab must resolve in ObjectDB.
        if (!m.CharacterReady || !alive || !rec.hubArrived || request.run != rec.run ||
            request.tab != e.Tab ||
            !ShopCatalogue.UnlockedForCharacter(e, m.Best, m.HighestRiftTier,
                m.NativeBossTier, rec.hubPrices, m.NativeBossMask, m.BalrogQuestDefeated) ||
            rec.hubPrices.Get(e) < 1 ||
            !SharedTraderHubSpace.Contains(p) ||
            Vector3.Distance(p, SharedTraderHubSpace.Trader) > 8f ||
            ObjectDB.instance.GetItemPrefab(e.Prefab) == null)
        {
            RejectPurchase(m, request,
                "Purchase is outside this earned refuge visit or its stock entitlement.");
            return true;
        }
        // AllowDiscoveredPurchase sends its own rejection before returning false.
        if (!AllowDiscoveredPurchase(m, request, e)) return true;
        // Only one coin operation per character may be open: a blocked bank, busy commerce or a
        // pending bank entry rejects the purchase.
        if (!m.CharacterReady || m.BankBlocked || CommerceBusy(m.Character) ||
            Bank.Pending(m.Character) != null)
        {
            RejectPurchase(m, request,
                "Wait for the previous character coin operation to settle.");
            return true;
        }
        // An amount of 0 is treated as a single batch. For example, amount 0 with Quantity 5
        // reaches Totals as 1 batch of 5.
        int amount = request.amount == 0 ? 1 : request.amount;
        // A transaction id that is not a 32-digit "N" GUID, or a batch that Totals refuses, is
        // dropped silently without a rejection reply.
        if (!System.Guid.TryParseExact(request.transaction, "N", out _) ||
            !PurchaseBatchRules.Totals(
                amount, e.Quantity, rec.hubPrices.Get(e), out int units, out int hostCost))
            return true;
        // Bombs are visitor-source stock. Reject a prefab/stack mismatch before
        // coins and before a pending commerce row can become unsafe to retry.
        if (e.Category == ShopCategory.Bombs &&
            !m.Transactions.Contains(request.transaction) &&
            !ShopCatalogue.PacketStackCompatible(
                e,
                ObjectDB.instance.GetItemPrefab(e.Prefab)?
                    .GetComponent<ItemDrop>()?.m_itemData.m_shared.m_maxStackSize ?? 0))
        {
            // A prefab without an ItemDrop is passed as stack size 0 to the compatibility check.
            // Reused transaction ids skip this check and go to the duplicate handling below.
            RejectPurchase(m, request,
                L.Wire("This bomb's stack size is incompatible with this build. Nothing was charged."));
            return true;
        }
        // Each member can record at most 512 distinct transaction ids. Retries of an id already
        // recorded still pass.
        if (m.Transactions.Count >= 512 && !m.Transactions.Contains(request.transaction))
        {
            RejectPurchase(m, request,
                "This refuge visit's purchase limit is reached.");
            return true;
        }
        // Add returns false for a repeated id. A waiting or done row is re-sent. Any other state
        // goes through EndPurchase with an empty reason instead of being queued a second time.
        if (!m.Transactions.Add(request.transaction))
        {
            CommerceOperation existing =
                _journal.Data.commerce.Find(op => op.character == m.Character &&
                                                  op.source == request.transaction &&
                                                  op.kind == "purchase");
            if (existing?.state is "waiting" or "done")
                SendCommerce(m, existing);
            // Pending only proves this is the same packet. Resolve or reject
            // before moving its journal row or spending coins.
            else EndPurchase(m, request.transaction, "");
            return true;
        }
        // The transaction id is passed both as the row id, which the balance check above searches,
        // and as its source, which the duplicate lookup searches. Death counter products carry a
        // stock floor of 0.
        QueueCommerce(m, "purchase", hostCost,
            e.Product is ShopProduct.DeathCounter or ShopProduct.DeathCounterRefill
                ? 0
                : rec.hubPrices.StockFloor(m.Best, m.NativeBossTier),
            rec.run, request.transaction, request.transaction,
            e.StockId, units, 0, 0, null);
        // Queueing alone does not move coins. The reconcile step advances the new row.
        ReconcileCommerce(m);
        return true;
    }

    /// <summary>
    /// Banking needs the same open visit as purchases: the member is alive, has arrived, matches
    /// the run, and stands inside the hub within 8 units of the trader.
    /// </summary>
    private bool HubBankAllowed(Member m, TrialRequest request, Vector3 p, bool alive)
    {
        RecoveryRecord rec = HubRecord(m);
        return alive && m.Membership == (int)MemberState.Hub && rec != null &&
            rec.hubArrived && rec.hubDeparture.Length == 0 &&
            request.run == rec.run && SharedTraderHubSpace.Contains(p) &&
            Vector3.Distance(p, SharedTraderHubSpace.Trader) <= 8f;
    }

    // Durable refuge/return coordinator for one member. All room work remains
    // journaled beyond OnDestroy; this tick only owns finite phase deadlines.
    private bool TickHubMember(Member m, Vector3 p, bool alive)
    {
        // Returns false for members not in Hub membership, so the caller can handle them
        // elsewhere. Every other path returns true.
        RecoveryRecord rec = HubRecord(m);
        if (rec == null || m.Membership != (int)MemberState.Hub) return false;
        // The direct trader step can take over the whole tick.
        if (TickDirectTrader(m, rec, p, alive)) return true;
        // A departure is pending, so only completion, cancellation or return is decided below.
        if (rec.hubDeparture.Length != 0)
        {
            var transfer = _journal.Data.hubTransfers.Find(t =>
                t.character == m.Character && t.destinationRun == rec.hubDeparture);
            // Without the journal transfer row, the member waits here untouched.
            if (transfer == null) return true;
            if (!alive)
            {
                Return(m);
                return true;
            }
            // Being outside within 10 units of the transfer origin completes the departure.
            if (OpeningOutside(p) &&
                Vector3.Distance(p, transfer.origin) < 10f)
                CompleteHubDeparture(m.Peer, transfer.destinationRun);
            else if (SharedTraderHubSpace.Contains(p))
            {
                // A reserved transfer with no local session and no active rift walk run is
                // cancelled. The cancelled check below can then resume the same tick.
                if (transfer.state == "reserved" &&
                    Find(transfer.destinationRun) == null &&
                    Plugin.BeyondPlugin.Instance?.RiftWalk?.ActiveRun(transfer.destinationRun) != true)
                    CancelHubDeparture(m.Peer, transfer.destinationRun);
                if (transfer.state == "cancelled")
                    // A current durable cancellation is not enough to restart
                    // a classic client's stale hub loop after a quit/join.
                    // Broadcast the hub only after this connected client has
                    // sent its stable current refuge request. Do not use
                    // arrival to infer mod negotiation, and do not diverge from
                    // the replicated dungeon/refuge world.
                    SendHubResume(m, rec, transfer);
            }
            return true;
        }

        // Requested on every tick while the visit has no pending departure.
        _world.RequestSharedHub();
        bool retained = RetainedHubRecovery(m, rec);
        // While retained recovery holds and no order has been issued, the 45-second deadline is
        // pushed forward every tick.
        if (alive && !rec.hubArrived && !m.HubTravelIssued && retained)
            m.ShopTransferDeadline = Time.timeAsDouble + 45d;
        // Keep one already-sent POV-6 route eligible through its server-side
        // island cleanup. The client replays only state/NACK until the world
        // authority propagates. A new admission remains gated.
        if (alive && !rec.hubArrived && !m.HubTravelIssued &&
            (!_sharedHubReset.AdmissionReady ||
            !_world.Pov67IslandResetReady) && !retained)
        {
            // Another admitted POV can close its own isolated mid-reset world.
            // Wait for journaled cleanup, but leave the single shared-island
            // deadline directly visible so it can expire with its member.
            m.ShopTransferDeadline = Time.timeAsDouble + 600d;
            return true;
        }
        // Dead members return at once. Living members return only when the deadline has passed and
        // they are outside the hub space, so a member inside the hub is never timed out here.
        if (!alive ||
            (Time.timeAsDouble > m.ShopTransferDeadline &&
             !SharedTraderHubSpace.Contains(p)))
            Return(m);
        else if (!rec.hubArrived)
            SendSharedHubOrder(m);
        return true;
    }

    private void SharedHubState(Member m, TrialState state)
    {
        RecoveryRecord rec = HubRecord(m);
        if (rec == null) return;
        // A loading member gets only the run and hub token, so the client can match a later
        // hub_enter.
        if (m.Membership == (int)MemberState.Loading)
        {
            state.run = rec.run;
            state.hubToken = rec.hubToken;
            return;
        }
        if (m.Membership != (int)MemberState.Hub) return;
        state.sharedHub = true;
        // Arrival is reported as false while a departure is pending, even if it was committed
        // earlier.
        state.hubArrived = rec.hubArrived && rec.hubDeparture.Length == 0;
        state.hubToken = rec.hubToken;
        state.run = rec.run;
        state.completedFloor = rec.floor;
        state.phase = (int)FloorPhase.Completed;
        state.supportToken = rec.hubToken;
        state.prices = rec.hubPrices;
        state.objective = "Shared trader refuge";
        // Island cleanup is gated by ownership/eligibility before service.
        if (state.hubArrived && !_world.Pov67IslandResetReady)
            state.objective = L.Wire("Island update pending. Leave through the refuge exit to finish rebuilding.");
        else if (state.hubArrived && !_world.Pov6IslandServicesAvailable &&
                 _world.Pov6IslandServicesUnavailable)
            state.objective = _world.Pov6IslandServicesAnyReady
                ? L.Wire("Some traders are unavailable. Other services remain available.")
                : L.Wire("Traders unavailable. See the host log.");
        else if (state.hubArrived && !_world.Pov6IslandServicesAvailable)
            state.objective = L.Wire("Preparing traders…");
        state.objective = L.BoundWire(state.objective, 160);
        // Payment fields come from the live direct admission. hubEntryPending covers only its
        // preparing and paying states.
        TraderVisitAdmission admission = DirectAdmission(m);
        if (admission != null)
        {
            state.hubPayment = admission.payment;
            state.hubEntryPending = admission.state is "preparing" or "paying";
            // Both Refuge labels use the current durable purchase verbatim.
            if (admission.IsCurrentPayment)
            {
                state.paymentPending = true;
                state.paymentTransaction = admission.payment;
            }
        }
    }

    /// <summary>
    /// Tablet entries are exempt. A purchase already journaled for this transaction is also
    /// allowed, so its retry is not judged again under the discovery setting.
    /// </summary>
    private bool AllowDiscoveredPurchase(Member member, TrialRequest request,
        ShopOffer entry)
    {
        if (entry.TabletTier > 0) return true;
        if (_journal.Data.commerce.Any(op => op.character == member.Character &&
                                             op.id == request.transaction &&
                                             op.kind == "purchase"))
            return true;
        if (ShopDiscoveryRules.Allows(_settings.OnlySellDiscoveredItems.Value,
            request.shopDiscovery, entry.StockId, request.knownShopItem)) return true;
        // Clients whose shopDiscovery is not 1 get the update message instead of the obtain-first
        // message.
        RejectPurchase(member, request, request.shopDiscovery != 1
            ? L.Wire("Update Beyond before purchasing: this host only sells items your character has previously obtained.")
            : L.Wire("Obtain this item with this character before buying it here."));
        return false;
    }

    /// <summary>
    /// Created lazily for the current world UID on first use. RetireNumberedShrineRun reads the
    /// field directly and does nothing before that.
    /// </summary>
    private NumberedShrineJournal EntryShrineJournal =>
        _entryShrineJournal ??= new NumberedShrineJournal(ZNet.instance.GetWorldUID());

    /// <summary>
    /// Throws when buffs, the shrine point or its collider are not ready. The offer id is a fresh
    /// GUID, and the kind is chosen from the first four bytes of another random GUID together with
    /// the floor.
    /// </summary>
    private void FreezeEntryShrine(Session session)
    {
        if (!NumberedShrineRules.Enabled(session.Floor)) return;
        if (!RiftShrineBuffs.Ready || !_world.TryEntryShrinePoint(session.Slot, session.Floor, out Vector3 position) ||
            _world.EntryShrineCollider(session.Slot, session.Floor) == null)
            throw new InvalidOperationException("The guaranteed entry shrine is not ready.");
        var offer = new RiftShrineOfferState
        {
            id = Guid.NewGuid().ToString("N"),
            room = session.Floor,
            descriptor = session.Run,
            kind = (int)NumberedShrineRules.Kind(BitConverter.ToUInt32(Guid.NewGuid().ToByteArray(), 0), session.Floor),
            position = position
        };
        // The offer is journaled as offered before its collider is activated.
        session.Shrine = new EntryShrine { Offer = offer };
        EntryShrineJournal.Append("offered", ShrineReceipt(session));
        _world.EntryShrineCollider(session.Slot, session.Floor).SetActive(true);
    }

    /// <summary>
    /// Receipts repeat the world, run, floor, slot and offer fields. HandleEntryShrine adds the
    /// actor, expiry, epoch and recipients before journaling a consumption.
    /// </summary>
    private static NumberedShrineJournal.Receipt ShrineReceipt(Session session) =>
        new NumberedShrineJournal.Receipt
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
    /// Returns false only for other request kinds. Invalid shrine uses are consumed silently; the
    /// 16 squared-magnitude limit means a 4-unit radius around the offer.
    /// </summary>
    private bool HandleEntryShrine(Member member, TrialRequest request, Vector3 position, bool alive)
    {
        if (request.kind != "shrineuse") return false;
        Session session = Owned(member);
        EntryShrine shrine = session?.Shrine;
        if (session == null || shrine == null || shrine.Failed || !alive ||
            !RiftShrineBuffs.Ready || !MatchesSupport(session, request) ||
            request.shrine != shrine.Offer.id ||
            !EntryShrineMember(session, member) ||
            (position - shrine.Offer.position).sqrMagnitude > 16f) return true;
        // Once the shrine has been consumed, a repeated use only refreshes the sender's state.
        if (shrine.Consumption.Consumed)
        {
            SendState(member);
            return true;
        }
        try
        {
            // Character ids are parsed as invariant longs. A parse failure falls into the catch
            // and stops the shrine. Recipients are distinct and ascending, so eligible characters
            // "7", "3" and "7" give [3, 7].
            long actor = long.Parse(member.Character, CultureInfo.InvariantCulture);
            var recipients = Members(session)
                .Where(m => EntryShrineMember(session, m))
                .Select(m => long.Parse(m.Character, CultureInfo.InvariantCulture))
                .Distinct().OrderBy(c => c).ToArray();
            // The user must itself be an eligible recipient.
            if (!recipients.Contains(actor)) return true;
            // The callback journals the consumed receipt inside TryConsume. Only a successful call
            // that yields an immediate grant records the credit and installs the buff.
            if (shrine.Consumption.TryConsume(shrine.Offer.id,
                    (RiftShrineKind)shrine.Offer.kind, recipients, ZNet.instance.GetTimeSeconds(), grant =>
                    {
                        var receipt = ShrineReceipt(session);
                        receipt.character = actor;
                        receipt.expires = grant.Expires;
                        receipt.epoch = member.CharacterEpoch;
                        receipt.recipients = grant.Recipients.ToArray();
                        EntryShrineJournal.Append("consumed", receipt);
                    }, out RiftShrineGrant immediate) && immediate != null)
            {
                EntryShrineJournal.RecordCredit(immediate.Id);
                shrine.Buff = new RiftShrineBuffState
                {
                    id = immediate.Id,
                    kind = (int)immediate.Kind,
                    expires = immediate.Expires,
                    recipients = immediate.Recipients.ToArray()
                };
                // With the collider disabled, revision bumped and buffs synced, all session
                // members are sent the new state.
                _world.EntryShrineCollider(session.Slot, session.Floor)?.SetActive(false);
                shrine.Revision++;
                TickEntryShrine(session);
                foreach (Member m in Members(session).ToArray()) SendState(m);
            }
        }
        catch (Exception exception)
        {
            // Any failure marks the shrine Failed, which empties its offers and buffs in
            // EntryShrineSnapshot and TickEntryShrine, with no reroll.
            shrine.Failed = true;
            shrine.Revision++;
            _world.EntryShrineCollider(session.Slot, session.Floor)?.SetActive(false);
            _log.LogError("Numbered shrine stopped; exact external evidence retained without reroll/replay: " + exception);
        }
        return true;
    }

    private void RetireNumberedShrineRun(string run) => _entryShrineJournal?.CloseRun(run);

    /// <summary>
    /// An eligible member is character-ready with no pending reset, holds the session's support
    /// token, is Live or Complete, owns this session, and has a present player whose character
    /// matches and who stands inside the arena.
    /// </summary>
    private bool EntryShrineMember(Session s, Member member) =>
        member.CharacterReady && member.SupportToken == s.SupportToken &&
        member.ResetEpoch.Length == 0 &&
        (member.Membership == (int)MemberState.Live || member.Membership == (int)MemberState.Complete) &&
        Owned(member) == s && TryPlayer(member.Peer, out var member_character, out var member_position, out var member_present) &&
        member_character == member.Character && member_present && ShrineContains(s.Run, member_position);

    internal bool ShrineContains(string run, Vector3 point)
    {
        Session s = Find(run);
        // Holds only for a non-failed shrine on an enabled floor, in a preparing, grace, active or
        // completed phase, with the layout ready and the point inside that slot's arena.
        return s?.Shrine is { Failed: false } && NumberedShrineRules.Enabled(s.Floor) &&
               s.Attempt.Phase is FloorPhase.Preparing or FloorPhase.HazardGrace or
                   FloorPhase.Active or FloorPhase.Completed &&
               _world.LayoutReady(s.Slot, s.Floor) &&
               _world.IsArena(point, s.Slot, s.Floor);
    }

    internal bool ShrineRecipient(string run, long character)
    {
        Session s = Find(run);
        // Compares the invariant string of the character id with the member's character string.
        return s != null && Members(s).Any(m => m.Character == character.ToString(CultureInfo.InvariantCulture) &&
            EntryShrineMember(s, m));
    }

    private void TickEntryShrine(Session session)
    {
        if (session.Shrine == null) return;
        EntryShrine shrine = session.Shrine;
        if (shrine.Buff != null)
        {
            // Recipients who stop qualifying are dropped. When none remain the buff is removed,
            // and any change bumps the revision.
            long[] recipients = shrine.Buff.recipients.Where(c => ShrineRecipient(session.Run, c)).ToArray();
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
        // Expiry uses ZNet server time, the same clock passed to TryConsume when the grant was
        // made.
        if (shrine.Buff != null && ZNet.instance.GetTimeSeconds() >= shrine.Buff.expires)
        {
            shrine.Buff = null;
            shrine.Revision++;
        }
        bool available = !shrine.Failed && session.Attempt.Phase is FloorPhase.Preparing or
            FloorPhase.HazardGrace or FloorPhase.Active or FloorPhase.Completed;
        // A failed shrine or an inactive phase syncs an empty buff list for the run.
        RiftShrineBuffs.Sync(session.Run, available && shrine.Buff != null
            ? new[] { shrine.Buff } : Array.Empty<RiftShrineBuffState>());
    }

    private RiftShrineState EntryShrineSnapshot(Session s)
    {
        if (s?.Shrine == null) return null;
        EntryShrine e = s.Shrine;
        bool live = !e.Failed && s.Attempt.Phase is FloorPhase.Preparing or FloorPhase.HazardGrace or
            FloorPhase.Active or FloorPhase.Completed;
        // Offers show only while live and unconsumed; the buff shows only while live.
        return new RiftShrineState
        {
            revision = e.Revision,
            offers = live && !e.Consumption.Consumed ? new[] { e.Offer } : Array.Empty<RiftShrineOfferState>(),
            buffs = live && e.Buff != null ? new[] { e.Buff } : Array.Empty<RiftShrineBuffState>()
        };
    }

    private void StartupStage(HostStartupStage stage, string detail)
    {
        bool changed = _startupStage != stage;
        _startupStage = stage;
        _startupDetail = detail;
        // A new stage logs immediately. A repeated stage logs at most once per 30 unscaled
        // seconds, but its detail is always stored.
        if (!changed && Time.unscaledTime < _nextStartupLog) return;
        _nextStartupLog = Time.unscaledTime + 30f;
        _log.LogInfo("Beyond startup " + stage + ": " + detail);
    }

    private void RequestWaiting(long peer, HostStartupStage stage, string reason)
    {
        // The peer is told the stage on every call. Only the log line is limited, to one per 10
        // unscaled seconds.
        _network.Startup(peer, stage);
        if (Time.unscaledTime < _nextRequestLog) return;
        _nextRequestLog = Time.unscaledTime + 10f;
        _log.LogInfo("Beyond initial request deferred: " + reason + ". No admission or payment authorized.");
    }

    /// <summary>
    /// Returns true only when, after the native poke, the zone is loaded and has a heightmap. A
    /// missing or wrongly typed method marks a native error without a backoff.
    /// </summary>
    private bool PreparePlacementTerrain(Vector3 point)
    {
        _placementNativeError = false;
        ZoneSystem zone = ZoneSystem.instance;
        if (zone == null) return false;
        if (PokeZone == null || PokeZone.ReturnType != typeof(bool))
        {
            _placementNativeError = true;
            LandmarkStage(HostStartupStage.PlacingWorld,
                "Native PokeLocalZone(Vector2s):bool is unavailable; landmark placement remains blocked.");
            return false;
        }
        try {
            // Reflection wraps thrown errors, so the log below prefers the inner exception.
            PokeZone.Invoke(zone, new object[] { ZoneSystem.GetZone(point) });
            return zone.IsZoneLoaded(point) && Heightmap.FindHeightmap(point) != null;
        } catch (Exception exception) {
            // A failed poke pushes the shared _nextPlacement 30 seconds ahead. That delay also
            // holds back EnsureWorldSupport and TickLandmark.
            _nextPlacement = Time.unscaledTime + 30f;
            _placementNativeError = true;
            LandmarkStage(HostStartupStage.PlacingWorld,
                "Native zone preparation failed: " +
                (exception.InnerException ?? exception));
            return false;
        }
    }

    private void LandmarkStage(HostStartupStage stage, string detail)
    {
        // A stage change resets the throttle so the new stage logs at once. Otherwise it logs at
        // most every 30 seconds.
        if (_landmarkStage != stage) { _landmarkStage = stage; _nextLandmarkLog = 0f; }
        if (Time.unscaledTime < _nextLandmarkLog) return;
        _nextLandmarkLog = Time.unscaledTime + 30f;
        _log.LogInfo("Beyond optional landmark " + stage + ": " + detail + " Portable startup is independent.");
    }

    // The saved shop/arena are logical coordinates and are valid independent
    // of the optional landmark. The relocatable portal has separate landmark
    // work below; its confirmation still never owns hub reset eligibility.
    private bool EnsureWorldSupport()
    {
        if (_world.Ready) return true;
        // After a failed anchor save nothing is retried in this session. Otherwise attempts are
        // spaced at least 2 seconds apart.
        if (_supportPersistenceBlocked || Time.unscaledTime < _nextPlacement) return false;
        _nextPlacement = Time.unscaledTime + 2f;
        WorldRecord data = _journal.Data;
        // A zero arena means no support anchor has been saved yet.
        if (data.arena == Vector3.zero)
        {
            // Snapshot/disk/legacy entitlements may exist even when the small
            // current record was invalid or an older portal already confirmed.
            // Never collapse that evidence to a fresh layout.
            bool priorState = _journal.ExistingOnLoad ||
                data.stone != Vector3.zero || data.shop != Vector3.zero ||
                data.extra.Count > 0 || data.recoveries.Count > 0 ||
                data.completions.Count > 0 || data.commerce.Count > 0 ||
                data.clearRewards.Count > 0 || data.traderAdmissions.Count > 0 ||
                data.hubTransfers.Count > 0 || data.legacyShop != Vector3.zero ||
                data.keyOpenings.Count > 0 || data.bankAccounts.Count > 0 ||
                data.bankTransfers.Count > 0 || data.characterBankAccounts.Count > 0 ||
                data.characterBankTransfers.Count > 0 ||
                data.legacyProgressChecked.Count > 0;
            // Any journaled prior state counts as evidence, and the anchor initializer may refuse
            // to create a fresh layout over it.
            if (!WorldSupportAnchors.MayInitialize(data.placed, false, priorState))
            {
                StartupStage(HostStartupStage.PlacingWorld,
                    "Saved visits/placement have no support anchor; originals retained for recovery.");
                return false;
            }
            // Only a fresh anchor consults vanilla StartTemple. This native
            // lookup is never repeated or used by a relocatable landmark.
            if (ZoneSystem.instance == null ||
                !ZoneSystem.instance.GetLocationIcon("StartTemple", out Vector3 anchor))
            {
                StartupStage(HostStartupStage.WaitingForWorld, "StartTemple location is not available.");
                return false;
            }
            Vector3 priorStone = data.stone;
            Vector3 priorShop = data.shop;
            // The arena sits at the temple's x and z at height 4200, with the shop 150 below. An
            // anchor of (100, 30, -200) gives arena (100, 4200, -200) and shop (100, 4050, -200).
            data.arena = new Vector3(anchor.x, 4200f, anchor.z);
            data.shop = data.arena + new Vector3(0f, -150f, 0f);
            // Vanilla StartTemple may be confirmed later as an ordinary optional
            // landmark. This is a distinct semantic from portal readiness.
            data.stone = anchor;
            // If the checkpoint fails, all three coordinates are restored, further attempts are
            // blocked and the exception propagates.
            try { _journal.Save(true); }
            catch {
                data.arena = Vector3.zero; data.stone = priorStone; data.shop = priorShop;
                _supportPersistenceBlocked = true;
                StartupStage(HostStartupStage.PlacingWorld,
                    "Support anchor checkpoint failed; originals retained. Restart after reviewing host evidence.");
                throw;
            }
        }
        if (!WorldSupportAnchors.Valid(data.arena.x, data.arena.y, data.arena.z))
        {
            StartupStage(HostStartupStage.PlacingWorld, "Unsupported saved support coordinates; originals retained.");
            return false;
        }
        if (!FiniteSupport(data.shop) || !FiniteSupport(data.legacyShop) ||
            !new PortalAnchor(data.stone.x, data.stone.y, data.stone.z, 0f).Valid)
        {
            StartupStage(HostStartupStage.PlacingWorld,
                "Invalid saved shop/landmark coordinates; originals retained.");
            return false;
        }
        // A shop more than 1 unit from arena minus 150 moves there, and its old position is kept
        // as legacyShop. A failed save restores both and blocks further attempts.
        Vector3 expectedShop = data.arena + new Vector3(0f, -150f, 0f);
        if (Vector3.Distance(data.shop, expectedShop) > 1f)
        {
            Vector3 priorShop = data.shop;
            Vector3 priorLegacyShop = data.legacyShop;
            // Migrate a record created by an interim, valid but low anchor.
            // The floor remains logical geometry; only the refuge moves.
            data.legacyShop = priorShop;
            data.shop = expectedShop;
            try { _journal.Save(true); }
            catch {
                data.shop = priorShop;
                data.legacyShop = priorLegacyShop;
                _supportPersistenceBlocked = true;
                throw;
            }
        }
        StartupStage(HostStartupStage.BuildingSupport,
            "Constructing saved logical support independently of the optional landmark.");
        // A build failure backs off 30 seconds and rethrows. Success only returns true, and later
        // calls rely on _world.Ready.
        try { _world.Build(data.stone, data.arena, data.shop, data.legacyShop,
            data.placed); }
        catch (Exception exception) {
            _nextPlacement = Time.unscaledTime + 30f;
            StartupStage(HostStartupStage.PlacingWorld, "Static support failed: " +
                exception.GetType().Name + ": " + exception.Message);
            throw;
        }
        return true;
    }

    /// <summary>
    /// Limits are 32768 horizontally and 6000 vertically. A shop at height 4050 passes, and so does
    /// a zero legacyShop.
    /// </summary>
    private static bool FiniteSupport(Vector3 p) =>
        !float.IsNaN(p.x) && !float.IsInfinity(p.x) &&
        !float.IsNaN(p.y) && !float.IsInfinity(p.y) &&
        !float.IsNaN(p.z) && !float.IsInfinity(p.z) &&
        Math.Abs(p.x) <= 32768f && Math.Abs(p.z) <= 32768f && Math.Abs(p.y) <= 6000f;

    // Optional relocatable landmark only. Its confirmation changes displayed
    // PortalReady interaction text and diagnostic status. It is never used as a
    // hub trigger or reset precondition.
    private void TickLandmark()
    {
        // Shares the _nextPlacement backoff with EnsureWorldSupport, so a failure in either one
        // delays both.
        if (_world.StoneReady || _landmarkPersistenceBlocked ||
            Time.unscaledTime < _nextPlacement) return;
        try
        {
            // A record already marked placed only confirms the saved stone and is never placed
            // again.
            if (_journal.Data.placed)
            {
                // Preserve a row interrupted by an earlier restart.
                _world.ConfirmStone(_journal.Data.stone);
                return;
            }
            TryPlace();
        }
        catch (Exception exception)
        {
            _nextPlacement = Time.unscaledTime + 30f;
            LandmarkStage(HostStartupStage.PlacingWorld,
                "Placement paused: " + exception);
        }
    }
}
