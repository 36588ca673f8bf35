/*
 * Runs the host side of three things: rift reward commerce, private rune-chest purchases at the
 * anvil, and the shared trader refuge visit. The rift helpers pick operations from the journal's
 * commerce list by id, run or reconciliation, and resend or recover them. The purchase handler
 * checks a client request against the member's saved refuge record, balance, anvil station and
 * price snapshot. It then binds the new operation to that station, queues it and reconciles. The
 * refuge methods create or reuse a character's recovery record, reserve departures as snapshot
 * transfer records, and complete or cancel them from where the live player stands. All of them
 * share the member table and the journal.
 */
using Beyond.Core;
using Beyond.Plugin.Integration;
using Beyond.Plugin.World;
using Newtonsoft.Json;
using System.Linq;
using UnityEngine;
using System;

namespace Beyond.Plugin.Runtime
{
    internal sealed partial class TrialHost : IDisposable
    {
        internal CommerceOperation FindRiftCommerce(string run, string kind)
        {
            // Only operations whose source starts with "rift:" count. When none match on run and
            // kind, the result is null.
            return _journal.Data.commerce.FirstOrDefault(o => o.run == run && o.kind == kind && o.source.StartsWith("rift:", StringComparison.Ordinal));
        }
        internal CommerceOperation AbandonedRiftReward(string transaction, bool durable = false)
        {
            // The operation's character string must parse as a peer id. That id is used to look up
            // the current character epoch that the abandonment rule judges against.
            CommerceOperation op = _journal.Data.commerce.Find(o => o.id == transaction);
            long peer;
            string epoch;
            // Any failed step returns null, including a dismissal save still pending for the
            // character. The journal is then left unsaved even when durable is set.
            if (op == null || !long.TryParse(op.character, out peer) || !TryCharacterEpoch(peer, out epoch) || _dismissalSavePending.Contains(op.character) || !RiftRewardRecoveryRules.AbandonedGold(op, epoch)) return null;
            // The durable save happens only after the operation has qualified, so a rejected
            // lookup never forces a write.
            if (durable) _journal.Save(true);
            return op;
        }

        internal CommerceOperation WaitingRiftClearCommerce(long peer)
        {
            Member m;
            // A member who is mid-reset, not yet ready, or waiting on a dismissal save gets
            // nothing, so no reward is offered against half-settled character state.
            if (!_members.TryGetValue(peer, out m) || !m.CharacterReady || m.ResetEpoch.Length != 0 || _dismissalSavePending.Contains(m.Character)) return null;
            // Reconciliation picks one operation for the character. It qualifies only if it is a
            // still-waiting boss reward for this world and the member's current epoch.
            CommerceOperation op = CommerceReconciliation.Select(_journal.Data.commerce, m.Character);
            if (op == null || op.state != "waiting" || op.kind != "reward" || !op.Valid
                || op.resetSuperseded || op.world != ZNet.instance.GetWorldUID() || op.epoch != m.CharacterEpoch
                || !op.source.StartsWith("rift:boss:", StringComparison.Ordinal)) return null;
            return op;
        }
        internal void RetryRiftClearRemainder(long peer, string transaction)
        {
            Member m;
            if (!_members.TryGetValue(peer, out m) || !m.CharacterReady || m.ResetEpoch.Length != 0) return;
            // Matching on both id and owning character keeps one peer from resending another
            // character's receipt by guessing its transaction id.
            CommerceOperation op = _journal.Data.commerce.Find(
                o => o.id == transaction && o.character == m.Character);
            // Only a completed, confirmed boss reward is resent. Any other state is ignored
            // silently.
            if (op != null && op.state == "done" && op.confirmed && op.kind == "reward"
                && op.source.StartsWith("rift:boss:", StringComparison.Ordinal)) SendCommerce(m, op);
        }

        // A private rune-chest purchase is host-quoted and idempotent by ID.
        private bool HandleRunicChestPurchase(Member member, TrialRequest request, Vector3 position, bool alive)
        {
            // False means the request is not a rune-chest purchase. Every path after this returns
            // true or throws, so the caller treats the request as consumed.
            if (request.kind != "buyrunechest") return false;
            if (!member.RunicChestPurchases)
            {
                RejectPurchase(member, request, "Update Beyond before buying into personal rune stock.");
                return true;
            }
            Guid parsed;
            // The transaction must be a 32-digit hex GUID ("N" format) and not all zero. It is the
            // idempotency key for the whole purchase.
            if (!Guid.TryParseExact(request.transaction, "N", out parsed) || parsed == Guid.Empty)
            {
                RejectPurchase(member, request, "Private purchase identity is unavailable.");
                return true;
            }
            // A retained operation with this id means the request is a retry. Retries skip the
            // rate limit, balance and quote checks below, and are answered from the saved
            // operation.
            CommerceOperation[] retained = _journal.Data.commerce.Where(
                op => op.id == request.transaction).ToArray();
            if (retained.Length != 0)
            {
                // An id shared by several operations, owned by another character, or not a direct
                // rune purchase is treated as corrupt evidence. The method throws instead of
                // guessing which one applies.
                if (retained.Length != 1 || retained[0].character != member.Character
                    || !PrivateRunicChestPurchasePolicy.IsDirect(retained[0]))
                    throw new InvalidOperationException("Private purchase ID conflicts with retained commerce evidence.");
                CommerceOperation existing = retained[0];
                // Any unpublished stock queue is recovered first, so the binding read next
                // reflects the persisted state.
                RecoverRunicChestQueue(existing);
                RunicChestPurchaseStationBinding.Binding expected =
                    RunicChestPurchaseStationBinding.ReadBinding(existing);
                string error;
                ZDO live = _world.RetainedRunicChestPurchaseStation(
                    expected.user, expected.actor, expected.epoch, out error);
                // The retried request must name the exact ZDO the saved binding resolves to. A
                // moved or replaced station throws instead of delivering to a different
                // destination.
                ZDO requested = ZDOMan.instance.GetZDO(new ZDOID(
                    request.targetUser, request.targetId));
                if (live == null || live != requested)
                    throw new InvalidOperationException(
                        "The exact saved rune access point is unavailable; no destination was replaced.");
                // This checks that offer, tab, amount, run and preparation match what was bound
                // when the purchase was created.
                RunicChestPurchaseStationBinding.MatchRequest(
                    expected, existing, request.anvilOffer, request.tab,
                    request.amount, request.run, request.preparation, live);
                string state = existing.state;
                // Waiting or done operations are resent, and queued ones go back through
                // reconciliation. Any other state ends the purchase with an empty message.
                if (state == "waiting" || state == "done") SendCommerce(member, existing);
                else if (existing.state == "queued") ReconcileCommerce(member);
                else EndPurchase(member, existing.id, "");
                return true;
            }
            // New purchases closer than 0.03 seconds apart are rejected. LastRequest moves only
            // when a request passes, so a burst of rejects does not keep pushing the window
            // forward.
            if (Time.unscaledTime - member.LastRequest < 0.03f)
            {
                RejectPurchase(member, request, "Purchase requested too quickly. No new purchase was authorized.");
                return true;
            }
            member.LastRequest = Time.unscaledTime;
            AcceptCharacter(member, request, false);
            // The client quotes the revision and balance it saw. Any mismatch after
            // AcceptCharacter means the quote is stale, for example revision 7 quoted while the
            // host holds 8.
            if (request.bankRevision != member.BankRevision || request.characterBalance != member.BankBalance)
            {
                RejectPurchase(member, request, "The saved balance changed. Reopen the current purchase quote.");
                return true;
            }
            var record = HubRecord(member);
            string accessError = "";
            // The station is looked up before the readiness checks. Its error text is used only
            // when no station is found.
            ZDO station = _world.CurrentRunicChestPurchaseStation(out accessError);
            if (!alive || !member.CharacterReady)
            {
                RejectRunicChestReadiness(
                    member, request, "character",
                    "Wait for your living character's saved state to be ready.");
                return true;
            }
            // The visit record must show arrival, and the request must carry this visit's run and
            // hub token, so a quote from an earlier refuge visit cannot buy.
            if (record == null || !record.hubArrived || request.run != record.run
                || request.preparation != record.hubToken)
            {
                RejectRunicChestReadiness(
                    member, request, "visit",
                    "This purchase quote belongs to an earlier or unfinished refuge visit. Reopen it after arrival.");
                return true;
            }
            if (station == null) { RejectRunicChestReadiness(member, request, "station", accessError); return true; }
            // The station the client targeted must be the current station by ZDOID, not just any
            // anvil.
            if (station.m_uid != new ZDOID(request.targetUser, request.targetId))
            {
                RejectRunicChestReadiness(
                    member, request, "actor",
                    "The anvil access point changed while this quote was open. Reopen Runes at the anvil.");
                return true;
            }
            if (!AuthorizePrivateRunicChestPurchasePeer(member.Peer, station))
            {
                RejectRunicChestReadiness(
                    member, request, "authorization",
                    "Move close to the private Beyond anvil and reopen Runes after arrival. If a saved operation remains unresolved, Settings emergency dismissal is available outdoors.");
                return true;
            }
            ShopOffer offer = ShopCatalogue.ForRequest(request.anvilOffer);
            // Totals combines the requested amount, the offer's pack quantity and the visit's
            // quoted unit price into the quantity and cost to charge. A price below 1, a missing
            // prefab or a failed total rejects the request.
            if (offer == null || request.tab != offer.Tab
                || !RuneChestShopCatalogue.IsCurrency(offer.StockId)
                || !ShopCatalogue.UnlockedForCharacter(offer, member.Best,
                    member.HighestRiftTier, member.NativeBossTier,
                    record.hubPrices, member.NativeBossMask,
                    member.BalrogQuestDefeated)
                || record.hubPrices == null || !record.hubPrices.Quoted(offer)
                || record.hubPrices.Get(offer) < 1
                || ObjectDB.instance.GetItemPrefab(offer.Prefab) == null
                || !PrivateRunicChestPurchasePolicy.Totals(
                    request.amount, offer.Quantity, record.hubPrices.Get(offer),
                    out int quantity, out int cost))
            {
                RejectPurchase(member, request, "This exact rune packet is locked or absent from your visit's quote.");
                return true;
            }
            // A false result ends handling here with no further reply sent from this method.
            if (!AllowDiscoveredPurchase(member, request, offer)) return true;
            // Only one coin operation per character may be in flight, which keeps the balance
            // check above meaningful.
            if (member.BankBlocked || CommerceBusy(member.Character)
                || Bank.Pending(member.Character) != null)
            {
                RejectPurchase(member, request, "Wait for the previous saved coin operation to settle.");
                return true;
            }
            // There are three caps: 512 ids on the member, 512 live candidate purchases in this
            // run, and 16384 across all runs for the character. Superseded operations do not
            // count.
            if (member.Transactions.Count >= 512
                || _journal.Data.commerce.Count(op => op.character ==
                    member.Character && !op.resetSuperseded && op.run == record.run
                    && PrivateRunicChestPurchasePolicy.IsCandidate(op)) >= 512
                || _journal.Data.commerce.Count(op =>
                    op.character == member.Character && !op.resetSuperseded
                    && PrivateRunicChestPurchasePolicy.IsCandidate(op)) >= 16384)
            {
                RejectPurchase(member, request,
                    "Private purchase history has reached its safety bound; existing property and receipts are retained.");
                return true;
            }
            // At this point no journal operation holds the id. If the member still lists it, the
            // authorization and the evidence disagree, and the method throws.
            if (member.Transactions.Contains(request.transaction))
                throw new InvalidOperationException(
                    "Private purchase identity has retained visit evidence without its authorization.");
            // The stock floor is the lower of the floor from the member's best result and the
            // highest floor reached by native bosses.
            int floor = Math.Min(ShopAccess.StockFloor(member.Best), Beyond.Core.ServerBossProgression.HighestFloor(member.NativeBossTier));
            var purchase = new CommerceOperation
            {
                id = request.transaction, character = member.Character, kind = "purchase",
                world = ZNet.instance.GetWorldUID(),
                source = PrivateRunicChestPurchasePolicy.Source(request.transaction), product = offer.StockId,
                quantity = quantity, amount = cost, floor = floor,
                run = record.run, epoch = member.CharacterEpoch
            };
            // The journal schema must support private purchases before the station binding is
            // written into the operation.
            _journal.RequirePrivateRunicChestPurchaseSchema();
            RunicChestPurchaseStationBinding.Create(
                purchase, station, record.hubToken, offer, request.amount,
                record.hubPrices.Get(offer));
            // The id is recorded on the member before queueing. The conflict check above relies on
            // this on later requests.
            member.Transactions.Add(request.transaction);
            CommerceOperation queued = QueueCommerce(
                member, "purchase", cost, floor, record.run, purchase.source,
                purchase.id, purchase.product, quantity, 0, 0, null);
            // The queued operation must equal the bound one field for field. Otherwise the binding
            // would describe a purchase other than the one that will settle.
            if (!queued.Matches(purchase))
                throw new InvalidOperationException("Private purchase queue differs from its retained binding.");
            ReconcileCommerce(member);
            return true;
        }

        private void RejectRunicChestReadiness(
            Member member, TrialRequest request, string category, string reason)
        {
            // An empty reason, as the station lookup can give, is replaced with a generic wait
            // message.
            if (string.IsNullOrEmpty(reason))
                reason = "Preparing personal rune access at the anvil. Try again shortly.";
            // The key joins character, category and reason. The same key logs at most once every
            // 10 seconds: a repeat 3 seconds later is silent, but a new reason logs at once. The
            // client is rejected every time.
            string key = member.Character + ":" + category + ":" + reason;
            if (key != _runicChestReadinessWarning
                || Time.unscaledTime - _runicChestReadinessWarningAt >= 10)
            {
                _runicChestReadinessWarning = key;
                _runicChestReadinessWarningAt = Time.unscaledTime;
                _log.LogWarning("Private anvil purchase readiness " + category + ": " + reason);
            }
            RejectPurchase(member, request, reason);
        }

        private void SendRunicChestCommerce(Member member, CommerceOperation op, CommerceOperation copy)
        {
            // Members without rune-chest purchase support get no envelope at all.
            if (!member.RunicChestPurchases) return;
            try
            {
                // When recovery publishes a stock queue, the caller's copy predates it. A fresh
                // envelope copy in state "waiting" replaces it.
                if (RecoverRunicChestQueue(op))
                {
                    copy = op.CopyForEnvelope();
                    copy.state = "waiting";
                }
                RunicChestPurchaseStationBinding.Binding binding =
                    RunicChestPurchaseStationBinding.AuthorizeEnvelope(op, _world, out ZDO station);
                _network.Order(member.Peer, new TrialOrder
                {
                    kind = op.state == "done" ? "commercedone" : "commerce", commerce = copy,
                    world = op.world, run = op.run,
                    preparation = binding.token,
                    targetUser = station.m_uid.UserID, targetId = station.m_uid.ID
                });
                // A successful send clears the last wait detail, so the next failure logs
                // immediately.
                _runicChestPurchaseWait = "";
            }
            catch (Exception e)
            {
                // On failure nothing is sent and the operation stays in the journal. Warnings
                // repeat only for a new detail or after 10 seconds.
                string detail = op.id + ": " + e.GetBaseException().Message;
                if (detail != _runicChestPurchaseWait
                    || Time.unscaledTime - _runicChestPurchaseWaitAt >= 10)
                {
                    _runicChestPurchaseWait = detail;
                    _runicChestPurchaseWaitAt = Time.unscaledTime;
                    _log.LogWarning("Private rune purchase authorization retained: " + detail);
                }
            }
        }

        private bool RecoverRunicChestQueue(CommerceOperation operation)
        {
            if (!RunicChestPurchaseStationBinding.TryRecoverCarrierQueue(
                operation, out CommerceOperation queue)) return false;
            // Publishing gets a callback that saves the journal, so the recovered queue is
            // persisted as part of publishing.
            RunicChestPurchaseQueueRecovery.Publish(operation, queue, () => _journal.Save(true));
            _log.LogInfo("Recovered exact unpublished rune purchase stock identity: " + operation.id);
            return true;
        }
        private void CaptureRetainedHubRecovery()
        {
            // This collects unpaid refuge visits that already had their award issued and that have
            // valid run and token ids, a price snapshot and an outside origin. RetainedHubRecovery
            // later checks this set for visits without a payment.
            foreach (RecoveryRecord r in _journal.Data.recoveries)
            {
                if (r.sharedHub && r.hubPayment.Length == 0 && r.awardIssued
                    && SharedTraderHubSpace.ValidRun(r.run)
                    && SharedTraderHubSpace.ValidRun(r.hubToken)
                    && r.hubPrices != null && OpeningOutside(r.origin))
                {
                    // Once 4096 entries are held, the next qualifying record makes the method
                    // throw instead of silently dropping it.
                    if (_retainedHubRecovery.Count >= 4096)
                        throw new InvalidOperationException(
                            "Retained refuge recovery exceeds its supported bound; exact journal preserved.");
                    _retainedHubRecovery.Add(
                        (r.character, r.run, r.hubToken, r.epoch));
                }
            }
        }
        private bool RetainedHubRecovery(Member m, RecoveryRecord r)
        {
            if (r.character != m.Character) return false;
            // With no payment, presence is granted only by the set captured from the journal, not
            // by any ticket.
            if (r.hubPayment.Length == 0)
                return _retainedHubRecovery.Contains((r.character, r.run, r.hubToken, r.epoch));
            // Only a current, signed admission for the same character, run,
            // epoch, nonce and returned origin can turn that ticket back into presence.
            TraderVisitAdmission ticket = DirectAdmission(m);
            bool current = ticket != null && ticket.Valid && ticket.state is "issued" or "arrived";
            if (current && ticket.character == r.character && ticket.run == r.run
                && ticket.token == r.hubToken && ticket.payment == r.hubPayment
                && ticket.epoch == r.epoch && ticket.floor == r.floor)
                return (TraderOrigin(ticket) - r.origin).sqrMagnitude < 0.0001f;
            return false;
        }

        internal bool HubArrived(long peer, string run)
        {
            Vector3 position; bool alive;
            // This requires the arrived record for this run and a live player standing inside the
            // hub space. A dead player or one outside the hub returns false.
            return _members.TryGetValue(peer, out Member m)
                && HubRecord(m) is RecoveryRecord record
                && record.run == run && record.hubArrived
                && TryPlayer(peer, out _, out position, out alive) && alive
                && SharedTraderHubSpace.Contains(position);
        }
        private bool HubOccupied()
        {
            // Local Player objects are checked first, then each ready peer's character ZDO
            // position, falling back to the peer's reference position.
            foreach (Player player in Player.GetAllPlayers())
                if (player != null && SharedTraderHubSpace.Contains(player.transform.position))
                    return true;
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                if (!peer.IsReady()) continue;
                Vector3 p = ZDOMan.instance.GetZDO(peer.m_characterID)?.GetPosition()
                    ?? peer.m_refPos;
                if (SharedTraderHubSpace.Contains(p)) return true;
            }
            // A saved arrival ticket owns the hub until its own timeout or
            // return. This covers disconnect/load stages without fabricating
            // a Player or changing content while a real hold timer is running.
            foreach (Member m in _members.Values)
            {
                RecoveryRecord r = HubRecord(m);
                // Only refuge members whose record has no departure and no arrival count here,
                // meaning those still on their way in.
                if (r != null && m.Membership == 3
                    && r.hubDeparture.Length == 0
                    && !r.hubArrived)
                {
                    bool ticket = RetainedHubRecovery(m, r);
                    // When the world is not fully ready, a member without issued travel or a
                    // retained ticket is skipped.
                    if ((!(_sharedHubReset.AdmissionReady && _world.Pov67IslandResetReady) && !m.HubTravelIssued) && !ticket) continue;
                    // A retained ticket without issued travel always holds the hub. Otherwise the
                    // hub stays held until ShopTransferDeadline, so a member whose travel was
                    // issued and whose deadline has passed no longer holds it.
                    if (ticket && !m.HubTravelIssued
                        || Time.timeAsDouble <= m.ShopTransferDeadline) return true;
                }
            }
            return false;
        }
        private void TickSharedHubReset()
        {
            try
            {
                // The reset component gets the occupancy check as a delegate, so it can query
                // occupancy when it needs to.
                _sharedHubReset.Tick(HubOccupied, ReturnPoint, _world.StoneReady);
                string reason = _sharedHubReset.AdmissionReady
                    ? "" : _sharedHubReset.BlockedReason;
                // A notice this method set earlier is replaced with the new block reason, or with
                // the stone prompt once cleared. A stone prompt is overridden by a new block
                // reason. Other notices are left alone.
                if (_sharedHubResetNotice.Length > 0 && _notice == _sharedHubResetNotice)
                    _notice = reason.Length > 0
                        ? reason : "Choose Trial at the Beyond stone.";
                else if (reason.Length > 0 && _notice == "Choose Trial at the Beyond stone.")
                    _notice = reason;
                _sharedHubResetNotice = reason;
            }
            catch (Exception e)
            {
                // Failures leave content in place and log at most once every 10 seconds.
                if (Time.unscaledTime >= _nextHubResetWarning)
                {
                    _nextHubResetWarning = Time.unscaledTime + 10f;
                    _log.LogWarning("Shared refuge cleanup paused; content/evidence retained: " + e.Message);
                }
            }
        }

        private RecoveryRecord HubRecord(Member m)
        {
            RecoveryRecord record = _journal.Find(m.Character);
            // Records count as refuge visits only if shared, with valid run and token, floor 0 to
            // 20, award issued, prices snapped and an outside origin. Any other record yields
            // null.
            if (record == null || !record.sharedHub
                || !SharedTraderHubSpace.ValidRun(record.run)
                || !SharedTraderHubSpace.ValidRun(record.hubToken)
                || record.floor < 0 || record.floor > 20
                || !record.awardIssued || record.hubPrices == null
                || !OpeningOutside(record.origin)) return null;
            return record;
        }

        internal bool IsHubPeer(long peer)
        {
            Vector3 position; bool alive;
            // Besides arrival, the member must have membership 3 and a living player inside the
            // hub space.
            return _members.TryGetValue(peer, out Member m) && m.Membership == 3
                && HubRecord(m)?.hubArrived == true
                && TryPlayer(peer, out _, out position, out alive) && alive
                && SharedTraderHubSpace.Contains(position);
        }

        // Depart must use durable host state, never mutable client-claimed travel.
        internal bool TryHubLaunchOrigin(long peer, out Vector3 origin)
        {
            // The live peer may not be busy with bank or commerce work. The origin comes from the
            // saved record and is refused once a departure is marked.
            origin = default;
            if (!IsHubPeer(peer) || !_members.TryGetValue(peer, out Member m)
                || m.BankBlocked || !m.CharacterReady || CommerceBusy(m.Character)
                || Bank.Pending(m.Character) != null) return false;
            // The record is non-null here because IsHubPeer has already required an arrived
            // HubRecord.
            RecoveryRecord record = HubRecord(m);
            if (record.hubDeparture.Length != 0) return false;
            origin = record.origin;
            return true;
        }
        internal bool TryPrepareHubDeparture(
            long peer, string destinationRun, out Vector3 origin)
        {
            origin = default;
            if (!SharedTraderHubSpace.ValidRun(destinationRun)
                || !_members.TryGetValue(peer, out Member m)) return false;
            RecoveryRecord current = HubRecord(m);
            // A repeat call for a departure already reserved to the same destination succeeds with
            // the saved origin and changes nothing.
            if (current?.hubDeparture == destinationRun && IsHubPeer(peer)
                && _journal.Data.hubTransfers.Exists(t => t.character == m.Character
                    && t.destinationRun == destinationRun && t.state == "reserved"))
            {
                origin = current.origin;
                return true;
            }
            if (!TryHubLaunchOrigin(peer, out origin)) return false;
            RecoveryRecord source = HubRecord(m);
            // At 4096 stored transfers, no new chained departure is reserved.
            if (_journal.Data.hubTransfers.Count >= 4096)
            {
                Tell(peer, L.Wire("Unfinished refuge transfers need recovery before another chained run. Exit safely and contact the host."));
                return false;
            }
            SharedHubTransferRecord existing = _journal.Data.hubTransfers.Find(
                t => t.character == m.Character && t.destinationRun == destinationRun);
            // A transfer to this destination already exists in another state. It is accepted only
            // if it came from the same source run and an origin within 0.01 units, and it is not
            // modified.
            if (existing != null) return existing.sourceRun == source.run
                && Vector3.Distance(existing.origin, origin) < 0.01f;
            // The JSON round trip stores an independent copy of the source record, so later edits
            // to the live record do not alter the transfer snapshot.
            _journal.Data.hubTransfers.Add(new SharedHubTransferRecord
            {
                character = m.Character, sourceRun = source.run,
                sourceToken = source.hubToken, destinationRun = destinationRun,
                origin = source.origin, floor = source.floor,
                prices = source.hubPrices,
                source = JsonConvert.DeserializeObject<RecoveryRecord>(
                    JsonConvert.SerializeObject(source, new JournalVectorConverter()),
                    new JournalVectorConverter())
            });
            // Marking hubDeparture makes later launch-origin checks refuse, until the departure
            // completes or is cancelled.
            source.hubDeparture = destinationRun;
            _journal.Save(false);
            return true;
        }
        internal void CompleteHubDeparture(long peer, string destinationRun)
        {
            if (!_members.TryGetValue(peer, out Member m)) return;
            SharedHubTransferRecord transfer = _journal.Data.hubTransfers.Find(
                x => x.character == m.Character && x.destinationRun == destinationRun
                    && (x.state == "reserved" || x.state == "cancelled"));
            // Completion needs a living player outside the hub space. Otherwise the transfer stays
            // as it is.
            if (transfer == null || !TryPlayer(peer, out _, out Vector3 live, out bool alive)
                || !alive || SharedTraderHubSpace.Contains(live)) return;
            // Standing outside the opening within 10 units of the saved origin counts as a return
            // to the refuge. Standing outside the opening farther away leaves everything
            // unchanged.
            bool refugeReturn = OpeningOutside(live)
                && Vector3.Distance(live, transfer.origin) < 10f;
            if (OpeningOutside(live) && !refugeReturn) return;
            // A cancelled transfer can only be closed by such a return, never turned into an
            // entry.
            if (transfer.state == "cancelled" && !refugeReturn) return;
            RecoveryRecord record = _journal.Find(m.Character);
            // The refuge ticket is the authority. A stale returned transfer
            // must not close, erase or mutate a newer active run.
            if (record != null && record.sharedHub)
            {
                if (record.hubDeparture != destinationRun || record.run != transfer.sourceRun
                    || record.hubToken != transfer.sourceToken
                    || Vector3.Distance(record.origin, transfer.origin) > 0.01f) return;
            }
            // A non-refuge record must already belong to the destination run before the transfer
            // is marked.
            if (record != null && !record.sharedHub && record.run != destinationRun) return;
            transfer.state = refugeReturn ? "cancelled" : "entered";
            // The refuge record is released only while it still points at this destination.
            // Membership and support token are then cleared with it.
            if (record?.sharedHub == true && record.hubDeparture == destinationRun)
            {
                _journal.Returned(m.Character);
                m.Membership = 0; m.SupportToken = "";
            }
            _journal.Save(false);
            SendState(m);
        }
        internal void CancelHubDeparture(long peer, string destinationRun)
        {
            // Cancelling is only possible from inside the hub with a living player.
            if (!_members.TryGetValue(peer, out Member m)
                || !TryPlayer(peer, out _, out Vector3 p, out bool alive)
                || !alive || !SharedTraderHubSpace.Contains(p)) return;
            RecoveryRecord r = HubRecord(m);
            SharedHubTransferRecord t = _journal.Data.hubTransfers.Find(x =>
                x.character == m.Character
                && x.destinationRun == destinationRun
                && (x.state == "reserved" || x.state == "cancelled"));
            if (r == null || r.hubDeparture != destinationRun || t == null) return;
            // The journal is saved only when the state actually changes. State and resume are sent
            // on repeats too.
            if (t.state != "cancelled") { t.state = "cancelled"; _journal.Save(false); }
            SendState(m);
            SendHubResume(m, r, t);
        }
        private void SendHubResume(Member m, RecoveryRecord r, SharedHubTransferRecord transfer)
        {
            // The transfer must be cancelled and match the current refuge run, token and
            // departure, or no resume is sent.
            if (transfer.state != "cancelled" || transfer.sourceRun != r.run
                || transfer.sourceToken != r.hubToken
                || r.hubDeparture != transfer.destinationRun) return;
            // Resume orders go out at most once every 2 seconds per peer.
            if (_nextHubResume.TryGetValue(m.Peer, out float earliest)
                && Time.unscaledTime < earliest) return;
            _nextHubResume[m.Peer] = Time.unscaledTime + 2f;
            // The order carries the destination run in its transaction field, the saved origin as
            // the return position, and the hub arrival point.
            _network.Order(m.Peer, new TrialOrder
            {
                kind = "hub_resume", world = ZNet.instance.GetWorldUID(),
                run = r.run, preparation = r.hubToken,
                transaction = transfer.destinationRun,
                hasReturnPosition = true, returnPosition = r.origin,
                position = SharedTraderHubSpace.Arrival
            });
        }
        internal bool HubDepartureCancelled(long peer, string destinationRun)
        {
            // True only when no departure is pending on the record and a cancelled transfer from
            // this same run and token exists.
            if (!_members.TryGetValue(peer, out Member m) || !IsHubPeer(peer)
                || HubRecord(m) is not RecoveryRecord r || r.hubDeparture.Length != 0)
                return false;
            return _journal.Data.hubTransfers.Exists(t => t.character == m.Character
                && t.destinationRun == destinationRun && t.state == "cancelled"
                && t.sourceRun == r.run && t.sourceToken == r.hubToken);
        }

        private void BeginSharedHub(Member m, Session session)
        {
            RecoveryRecord ledgerRecord = _journal.Find(m.Character);
            // The ledger record must be for this session's run with its award issued, and the
            // attempt must allow shop use.
            if (ledgerRecord == null || ledgerRecord.run != session.Run
                || !ledgerRecord.awardIssued || !session.Attempt.CanUseShop(m.Character)) return;
            // A new visit must also observe the durable island generation and clean home.
            if (!ledgerRecord.sharedHub && !_world.Pov67IslandResetReady)
            {
                Tell(m.Peer, Pov67AdmissionWait);
                return;
            }
            if (!ledgerRecord.sharedHub && !_sharedHubReset.AdmissionReady)
            {
                Tell(m.Peer, L.Wire("The trader refuge is recovering. Try again shortly."));
                return;
            }
            // The token, prices and departure are set once per visit. Re-entering keeps the
            // original token and price snapshot.
            if (!ledgerRecord.sharedHub)
            {
                ledgerRecord.sharedHub = true;
                ledgerRecord.hubToken = Guid.NewGuid().ToString("N");
                ledgerRecord.hubArrived = false;
                ledgerRecord.hubPrices = session.Prices;
                ledgerRecord.hubDeparture = "";
                _journal.Save(false);
            }
            _sharedHubReset.MarkUsed();
            m.Membership = 3; m.SupportToken = ""; m.HubTravelIssued = false;
            // The member has 600 seconds of transfer time. HubOccupied treats the hub as held
            // until then.
            m.ShopTransferDeadline = Time.timeAsDouble + 600;
            _world.RequestSharedHub();
            SendState(m);
            SendSharedHubOrder(m);
        }
        internal bool TryGrantRiftHub(long peer, string run, Vector3 rootOrigin,
            out string reason, int riftTier = 1)
        {
            // When IsEarly reports true for the tier, both the visit floor and the stock limit are
            // 12. Otherwise both are 20.
            return TryGrantGeneratedHub(
                peer, run, rootOrigin, RiftTierProfile.IsEarly(riftTier) ? 12 : 20,
                out reason, RiftTierProfile.IsEarly(riftTier) ? 12 : 20);
        }
        internal bool TryGrantEndlessHub(long peer, string run, Vector3 rootOrigin, out string reason)
        {
            if (!RiftAccount(peer, out string character, out int entitledRift, out reason)) return false;
            // Product admission is checked against the durable entitlement,
            // not whether the current locked shop happens to expose it.
            if (entitledRift < 0)
            {
                reason = "Complete Trial once to earn trader stock. You can still continue or escape this landscape test.";
                return false;
            }
            return TryGrantGeneratedHub(
                peer, run, rootOrigin, Math.Min(entitledRift, 20),
                out reason);
        }
        private bool TryGrantGeneratedHub(long peer, string run, Vector3 rootOrigin,
            int visitFloor, out string reason, int stockLimit = 20)
        {
            // This default reason covers every early false return below that does not set its own
            // reason.
            reason = "Refuge transfer awaits current character/visit recovery.";
            // The run id and outside origin must be valid, and the live, ready character must
            // stand in rift space with no owned session.
            if (!SharedTraderHubSpace.ValidRun(run) || !OpeningOutside(rootOrigin)
                || !_members.TryGetValue(peer, out Member m) || !m.CharacterReady
                || !TryPlayer(peer, out string character, out Vector3 p, out bool alive)
                || !alive || character != m.Character || !RiftWalkSpace.Contains(p.x, p.y, p.z)
                || Owned(m) != null) return false;
            RecoveryRecord existing = _journal.Find(character);
            // A record for another run blocks the grant, unless it is a refuge record already
            // departing toward this run.
            if (existing != null && existing.run != run
                && (!existing.sharedHub || existing.hubDeparture != run)) return false;
            // Re-granting the same run rejoins the existing visit, using its saved token as the
            // support token, and skips the readiness checks.
            if (existing != null && existing.sharedHub && existing.run == run)
            {
                m.Membership = 3; m.SupportToken = existing.hubToken;
                _world.RequestSharedHub(); SendState(m); SendSharedHubOrder(m);
                reason = ""; return true;
            }
            if (!_world.Pov67IslandResetReady) { reason = Pov67AdmissionWait; return false; }
            if (!_sharedHubReset.AdmissionReady)
            {
                reason = _sharedHubReset.BlockedReason.Length > 0
                    ? _sharedHubReset.BlockedReason : "The trader refuge is recovering. Try again shortly.";
                return false;
            }
            // A refuge record departing toward this run is completed before the new record is
            // tracked.
            if (existing != null && existing.sharedHub)
                CompleteHubDeparture(peer, run);
            // Early rift stock limits of 8 or 12 require the early trader schema. Balance and
            // native boss schemas are always required.
            if (stockLimit == 8 || stockLimit == 12)
                _journal.RequireEarlyRiftTraderSchema();
            _journal.RequireBalanceSchema();
            _journal.RequireNativeBossTraderSchema();
            _journal.Track(character, run, rootOrigin, 0, visitFloor, m.CharacterEpoch);
            RecoveryRecord record = _journal.Find(character);
            record.awardIssued = true; record.sharedHub = true; record.hubRift = true;
            record.hubToken = Guid.NewGuid().ToString("N");
            // The record gets a fresh token and a shop snapshot capped at the stock limit. The
            // early rune setting is copied from that snapshot.
            record.hubPrices = _settings.SnapshotShop(true);
            record.hubPrices.stockFloorLimit = stockLimit;
            record.hubPrices.earlyTrialRunes = record.hubPrices.EarlyStock;
            _journal.Save(false); _sharedHubReset.MarkUsed();
            // Membership, travel flag and the 600-second deadline are reset the same way
            // BeginSharedHub sets them, but with an empty support token.
            m.Membership = 3; m.SupportToken = ""; m.HubTravelIssued = false;
            m.ShopTransferDeadline = Time.timeAsDouble + 600;
            _world.RequestSharedHub(); SendState(m); SendSharedHubOrder(m);
            reason = ""; return true;
        }
    }
}
