/*
 * Handles opening a numbered floor gate from outdoor ground and the coin payments tied to it. A
 * stone request is checked, takes a stone lease, and either starts a floor preparation or leads to
 * a pending coin opening. That opening later either publishes a floor through OpenFloor or is
 * cancelled and refunded. TickStone runs periodically and drops leases and pending openings whose
 * owner has left, died, moved away or run out of time. All paths share the journal's key-opening
 * records, whose state strings move among waiting, paid, opened, cancelled and settled. Dismissal
 * paths settle a character's outdoor actions and force a journal checkpoint.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Beyond.Core;
using Beyond.Plugin.Integration;
using Beyond.Plugin.World;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using Newtonsoft.Json;
using PathOfValheiman;
using PathOfValheiman.Framework;
using SoftReferenceableAssets;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

namespace Beyond.Plugin.Runtime {
internal sealed partial class TrialHost : IDisposable {
        /// <summary>
        /// True only where a portal anchor can be built at p, and p lies neither inside Beyond nor
        /// inside the shared realm.
        /// </summary>
        private bool OpeningOutside(Vector3 p) => PortalPlacement.Anchor(p).Valid && !_world.IsBeyond(p) && !SharedRealmWorld.Contains(p);
        /// <summary>
        /// Widens the outdoor test to include the trader hub space, but only once the shared hub is
        /// ready.
        /// </summary>
        private bool OpeningArea(Vector3 p) => OpeningOutside(p) || (_world.SharedHubReady && SharedTraderHubSpace.Contains(p));
        /// <summary>
        /// Needs p inside the opening area and passing the anchor's Near test, with radius 12,
        /// around the anchor built at origin.
        /// </summary>
        private bool NearOpening(Vector3 p, Vector3 origin) => OpeningArea(p) && PortalPlacement.Anchor(origin).Near(p.x, p.y, p.z, 12f);
        /// <summary>
        /// Any coin-paid opening still waiting or paid is marked cancelled. ReconcileGatePayments
        /// and RefundCancelledEntry later act only on cancelled records.
        /// </summary>
        private void InitializeGateRecovery() {
            bool changed = false;
            foreach (KeyOpeningRecord opening in _journal.Data.keyOpenings) {
                if (opening.coinPayment && (opening.state == "waiting" || opening.state == "paid")) { opening.state = "cancelled"; changed = true; }
            }
            // The journal is saved once, and only if at least one record changed.
            if (changed) _journal.Save();
        }
        private void TickStone() {
            double now = Time.timeAsDouble; _stoneLease.Advance(now);
            // The lease is released, using the lease's own current token, when its owner cannot be
            // resolved, is dead, or has left the opening area.
            if (_stoneLease.Owner != 0L && (!TryPlayer(_stoneLease.Owner, out string sender, out Vector3 position, out bool alive) || !alive || !OpeningArea(position))) _stoneLease.Release(_stoneLease.Owner, _stoneLease.Token);
            TickFloorPreparation();
            PendingCoinOpening opening = _pendingOpening; if (opening == null) return;
            // Invalid when the opening has expired, the payer no longer holds its lease, the payer
            // is missing or dead, or the payer is not near the opening origin.
            bool invalid = opening.State.Expired(now) || !_stoneLease.IsOwner(opening.State.Peer, opening.State.Lease, now)
                || !TryPlayer(opening.State.Peer, out _, out Vector3 playerPosition, out bool playerAlive) || !playerAlive || !NearOpening(playerPosition, opening.Origin);
            // The checks above call other code, so if _pendingOpening was replaced meanwhile, this
            // stale opening is left untouched.
            if (!ReferenceEquals(_pendingOpening, opening)) return;
            if (invalid) {
                // The field is cleared and the cancelled state is saved before the refund and
                // release. RefundCancelledEntry then finds the record already cancelled and may
                // move it on to settled.
                KeyOpeningRecord record = opening.Record; _pendingOpening = null; record.state = "cancelled"; _journal.Save();
                _stoneLease.Release(opening.State.Peer, opening.State.Lease); RefundCancelledEntry(record); ReleaseUnpublishedLayout(opening.State.Slot, record.floor); return;
            }
            // TryRetry limits how often a still-valid opening retries its payment; on a retry the
            // payer's commerce is reconciled.
            if (!opening.State.TryRetry(now)) return;
            if (_members.TryGetValue(opening.State.Peer, out Member member)) ReconcileCommerce(member);
        }
        /// <summary>
        /// Returns false only for request kinds this method does not own. Every handled kind
        /// returns true, even when it is refused with a message.
        /// </summary>
        private bool HandleStone(Member member, TrialRequest request, Vector3 position, bool alive) {
            if (request.kind != "stone" && request.kind != "renewstone" && request.kind != "closestone" && request.kind != "start"
                && request.kind != "resetallprogress") return false;
            double now = Time.timeAsDouble;
            if (request.kind == "closestone") {
                // If the requester owns the current preparation, or the pending coin opening,
                // under this token, the lease is kept and only state is resent. Otherwise the
                // lease is released.
                if ((_preparing?.Peer == member.Peer && _preparing.Character == member.Character && _preparing.Lease == request.stoneToken)
                    || (_pendingOpening?.State.MatchesOwner(member.Peer, member.Character, request.stoneToken) ?? false)) SendState(member);
                else { _stoneLease.Release(member.Peer, request.stoneToken); SendState(member); }
                return true;
            }
            bool member_isInHub = IsHubPeer(member.Peer);
            // Peers outside the hub must have Membership 0, stand on valid outdoor ground and have
            // no journal recovery record. Dead players are refused everywhere.
            if (!alive || (!member_isInHub && (member.Membership != 0 || !OpeningOutside(position) || _journal.Find(member.Character) != null))) {
                Tell(member.Peer, L.Wire("Finish the current visit or recovery, then use Beyond from safe outdoor ground.")); return true;
            }
            // A plain stone request only sends state and orders the client to open its stone view.
            if (request.kind == "stone") { SendState(member); _network.Order(member.Peer, new TrialOrder { kind = "openstone" }); return true; }
            if (request.kind == "renewstone") { _stoneLease.Renew(member.Peer, request.stoneToken, now); return true; }
            // Any coin opening for this character that is not opened or settled counts: waiting,
            // paid or cancelled.
            bool coinBacked = _journal.Data.keyOpenings.Any(r => r.coinPayment && r.character == member.Character
                && r.state != "opened" && r.state != "settled");
            if (request.kind == "resetallprogress") {
                AcceptCharacter(member, request, false);
                if (member_isInHub) { Tell(member.Peer, L.Wire("Leave the refuge before resetting progress from Settings outdoors.")); return true; }
                if (_preparing?.Peer == member.Peer || _opening?.character == member.Character || Admission?.Opener == member.Character) {
                    Tell(member.Peer, L.Wire("Finish or cancel your portal opening/admission before resetting progression.")); return true;
                }
                if (!member.CharacterReady) { Tell(member.Peer, L.Wire("Waiting for this character's saved Beyond account.")); return true; }
                // Reset is refused while any coin, bank, transfer or rift activity is unresolved.
                // It is also refused when BankRevision is within 2 of long.MaxValue.
                if (coinBacked || member.BankBlocked || CommerceBusy(member.Character) || Bank.Pending(member.Character) != null || _journal.Data.characterBankTransfers.Any(t => t.character == member.Character
                        && t.state == "settled" && !t.confirmed) || (BeyondPlugin.Instance?.RiftWalk?.BusyPeer(member.Peer) ?? false)
                        || member.BankRevision >= long.MaxValue - 2) {
                    Tell(member.Peer, L.Wire("Finish pending rewards, coin operations and visits before resetting Beyond.")); return true;
                }
                // The current epoch and revision are captured before a fresh 32-hex-digit reset
                // epoch is issued. The client order carries all three together with the world UID.
                member.ResetFromEpoch = member.CharacterEpoch; member.ResetRevision = member.BankRevision;
                member.ResetEpoch = Guid.NewGuid().ToString("N");
                _network.Order(member.Peer, new TrialOrder { kind = "characterresetall",
                    characterEpoch = member.ResetFromEpoch, resetEpoch = member.ResetEpoch, resetRevision = member.ResetRevision,
                    world = ZNet.instance.GetWorldUID() });
                SendState(member);
                return true;
            }
            int floor = request.floor;
            AcceptCharacter(member, request, false);
            if (member.BankBlocked) { Tell(member.Peer, L.Wire("Resolve the pending coin operation before opening a portal.")); return true; }
            if (_opening != null || _preparing != null) { Tell(member.Peer, L.Wire("Another portal is already preparing or processing payment.")); return true; }
            if (!CanOpen(member, floor)) return true;
            // The client's amount must equal floor times the per-floor price. With a price of 50,
            // floor 3 needs exactly 150 and floor 0 needs 0.
            if (request.amount != floor * _settings.EntryCoinsPerFloor.Value) { Tell(member.Peer, L.Wire("Entry price changed. Review the updated cost and retry.")); SendState(member); return true; }
            // An open coin-backed record blocks only paid floors, so floor 0 stays reachable. The
            // refusal also triggers refunds of this character's cancelled records.
            if (CommerceBusy(member.Character) || Bank.Pending(member.Character) != null || (floor > 0 && coinBacked)) { Tell(member.Peer, L.Wire("A previous coin payment needs recovery. Reconnect or check the host log.")); ReconcileGatePayments(member); return true; }
            // A malformed or already-used transaction id is dropped silently, which keeps a
            // repeated request from creating a second opening.
            if (!Guid.TryParseExact(request.transaction, "N", out Guid _) || _journal.Data.keyOpenings.Any(r => r.transaction == request.transaction))
                return true;
            int slot = SafeFreeSlot();
            if (slot < 0) { Tell(member.Peer, L.Wire("Returning previous visitors before reusing a floor. Retry shortly.")); return true; }
            PortalAnchor gate = PortalPlacement.Anchor(request.gatePosition, request.gateYaw);
            // The client-chosen gate must be ready and pass the anchor's Near test, with radius 6,
            // around the player's position.
            if (!request.gateReady || !gate.Near(position.x, position.y, position.z, 6f)) { Tell(member.Peer, L.Wire("Choose clear, dry ground beside you before opening a portal.")); return true; }
            if (!_stoneLease.TryAcquire(member.Peer, now, out string lease)) { Tell(member.Peer, L.Wire("Another portal opening is in progress.")); return true; }
            // The acquired lease token is written into the request, so the stored preparation
            // carries the same token that closestone and renewstone will later present.
            request.stoneToken = lease; _world.PrepareFreeSlot(slot, floor); _preparing = new PendingPreparation(member, request, slot, now, position); SendState(member); return true;
        }
        /// <summary>
        /// Checks run in a fixed order and the first failing one supplies the reason. An empty
        /// reason means the floor may open.
        /// </summary>
        private bool CanOpen(Member member, int floor) {
            string reason = "";
            if (!member.CharacterReady) reason = "Waiting for this character's saved Beyond account.";
            else if (!_initialFloorsClean) reason = "Beyond is preparing the floors and recovering interrupted runs. Retry shortly.";
            else if (!_settings.AllowNewRuns.Value) reason = "New Beyond runs are disabled in the host config.";
            else if (StartBlockReason.Length > 0) reason = StartBlockReason;
            else if (Time.unscaledTime < RetryStartsAfter) reason = "Beyond is recovering. Retry shortly.";
            else if (!_pov.CanStart) reason = "Enable PathOfValheiman's difficulty system before starting.";
            else if (floor < 0 || floor > 20) reason = "This floor is not available.";
            else if (!_pov.ModifiersAllowFloor(floor, out string modifierReason)) reason = modifierReason;
            else if (!ServerBossProgression.AllowsFloor(member.NativeBossTier, floor, _settings.LockFloorsBehindBossProgression.Value))
                reason = ServerBossProgression.LockedReason(member.NativeBossTier, floor, true);
            else if (!FloorProgression.CanOpen(floor, member.Best, 20)) reason = "Complete the preceding floor before opening this floor.";
            else if (Admission != null) reason = "A gate is already open. Join it or wait for it to close.";
            else if (BeyondPlugin.Instance?.RiftWalk?.HasOpeningOrPreparing ?? false)
                reason = "An Astral Rift entrance is preparing or open. Join it or wait for it to close.";
            else if (_directory.Instances.Count + (BeyondPlugin.Instance?.RiftWalk?.ActiveCount ?? 0) >= _settings.MaxInstances.Value) reason = "All Beyond instances are occupied, preparing or resetting. Wait for a party to return.";
            if (reason.Length == 0) return true;
            // Every refusal is logged with the floor and member, then told to the player.
            LogEntryBlocked("numbered-floor " + floor, member, reason);
            Tell(member.Peer, reason); return false;
        }
        private bool OpenFloor(Member member, int floor, KeyOpeningRecord payment, int slot, PortalAnchor gate) {
            // The opening fails without side effects if the gate is invalid, the slot's layout for
            // this floor is not ready, or the slot has protected support.
            if (!gate.Valid || !_world.LayoutReady(slot, floor) || HasProtectedSupport(slot)) return false;
            _journal.RequireBalanceSchema(); _journal.RequireNativeBossTraderSchema();
            _world.SetEntrance(new Vector3(gate.X, gate.Y, gate.Z), gate.Yaw);
            if (!_directory.TryOpen(_settings.SnapshotFloor(floor), Time.timeAsDouble,
                _settings.MaxInstances.Value, out DungeonInstance created, slot)) return false;
            Session session = null;
            try {
                session = new Session(created, _pov, _world, _settings) { Opener = member.Character, Gate = gate,
                    PaidEntry = floor == 0 ? 0 : payment == null ? -1 : (_journal.Data.commerce.Find(o => o.id == payment.transaction
                        && o.Valid && o.kind == "entry" && o.state == "done" && o.character == member.Character
                        && o.floor == floor && o.source == o.id)?.amount ?? -1) };
                _sessions.Add(created.RunId, session); FreezeEntryShrine(session); _floorReset.MarkUsed(session.Slot, floor);
                // The coin record is linked to the new run and saved as opened only after the
                // session is registered.
                if (payment != null) { payment.state = "opened"; payment.run = session.Run; _journal.Save(); }
            } catch {
                // On failure the record returns to waiting in memory, and the created run is
                // aborted, cleaned up and released before the exception is rethrown.
                if (payment != null) { payment.state = "waiting"; payment.run = ""; }
                created.Attempt.Abort(); session?.Enemies.Cleanup(); _sessions.Remove(created.RunId); _directory.TryRelease(created.RunId); throw;
            }
            // Success clears the pending opening and releases the lease under its current token.
            _pendingOpening = null; _stoneLease.Release(member.Peer, _stoneLease.Token);
            _notice = "A Beyond gate is open.";
            // The member set is copied first, and a failed state send is only logged because the
            // gate is already published.
            foreach (Member changed in _members.Values.ToArray()) try { SendState(changed); }
                catch (Exception ex) { _log.LogWarning("Gate published; snapshot will retry: " + ex.Message); }
            return true;
        }
        private bool IsCurrentOpening(string id) {
            PendingCoinOpening op = _pendingOpening;
            // True only while this id is the pending opening's transaction and its record still
            // waits.
            return op != null && op.State.Transaction == id && op.Record.state == "waiting";
        }
        private void CancelCoinOpening(string id, string reason) {
            KeyOpeningRecord record = _journal.Data.keyOpenings.Find(r => r.coinPayment && r.transaction == id);
            // Unknown, opened or settled records are left alone, so a repeated cancel does
            // nothing.
            if (record == null || record.state == "opened" || record.state == "settled") return;
            record.state = "cancelled"; _journal.Save();
            // The lease and layout are released only when the pending opening belongs to this
            // exact record.
            if (_pendingOpening is PendingCoinOpening op && ReferenceEquals(op.Record, record)) ReleasePayment(op);
            RefundCancelledEntry(record);
            Member member = _members.Values.FirstOrDefault(m => EntryPaymentState.PayerMatches(record.character, m.Character));
            if (member != null) { Tell(member.Peer, reason); SendState(member); }
        }
        private void FinishCoinOpening(Member member, CommerceOperation op) {
            KeyOpeningRecord record = _journal.Data.keyOpenings.Find(r => r.coinPayment && r.transaction == op.id && r.character == member.Character);
            if (record == null || record.state == "opened") return;
            PendingCoinOpening opening = _pendingOpening; double now = Time.timeAsDouble;
            // Every opening condition is checked again when payment completes. The final reference
            // check catches a pending opening replaced by any of the calls before it.
            if (opening != null && ReferenceEquals(record, opening.Record) && record.state == "waiting"
                && opening.State.MatchesPayment(member.Peer, member.Character, op.id, op.floor, now)
                && _stoneLease.IsOwner(member.Peer, opening.State.Lease, now)
                && TryPlayer(member.Peer, out _, out Vector3 p, out bool alive) && alive && NearOpening(p, opening.Origin) && CanOpen(member, record.floor) && ReferenceEquals(_pendingOpening, opening)) {
                // Returning here is the only success path; a false result or an exception falls
                // through to cancellation and refund.
                try { if (OpenFloor(member, record.floor, record, opening.State.Slot, opening.Gate)) return; }
                catch (Exception ex) { _log.LogError("Gate failed before publication; exact-source refund retained. " + ex); }
            }
            CancelCoinOpening(op.id, "The gate could not open. Your payment is being returned to its original sources.");
        }
        private void RefundCancelledEntry(KeyOpeningRecord record) {
            CommerceOperation charge = _journal.Data.commerce.Find(o => o.id == record.transaction && o.kind == "entry");
            // A charge superseded by a dismissal reset is never refunded, and its record is left
            // as it is.
            if (charge != null && charge.resetSuperseded) return;
            // A charge that was never taken (missing, queued or declined) is marked declined and
            // the record settles with no refund.
            if (charge == null || charge.state == "queued" || charge.state == "declined") {
                if (charge != null) charge.state = "declined";
                record.state = "settled"; _journal.Save(); return;
            }
            // Charges in any other unfinished state stay cancelled, so a later
            // ReconcileGatePayments can retry them.
            if (charge.state != "done") return;
            // The payer must be connected to queue the refund; otherwise the record stays
            // cancelled.
            Member member = _members.Values.FirstOrDefault(m => m.Character == record.character); if (member == null) return;
            // The refund reuses the charge's amount, floor, bank part and carried part, and
            // references the charge id as its source.
            QueueCommerce(member, "refund", charge.amount, charge.floor, "", charge.id, "", "", 0, charge.bankPart, charge.carriedPart);
            record.state = "settled"; _journal.Save();
        }
        /// <summary>
        /// Retries the refund for every cancelled coin opening this character still has.
        /// </summary>
        private void ReconcileGatePayments(Member member) { foreach (KeyOpeningRecord record in _journal.Data.keyOpenings.Where(r => r.coinPayment && r.character == member.Character && r.state == "cancelled").ToArray()) RefundCancelledEntry(record); }
        /// <summary>
        /// Does nothing unless this is still the pending opening, so a stale reference cannot
        /// release a newer lease or layout.
        /// </summary>
        private void ReleasePayment(PendingCoinOpening opening) { if (!ReferenceEquals(_pendingOpening, opening)) return; _pendingOpening = null; _stoneLease.Release(opening.State.Peer, opening.State.Lease); ReleaseUnpublishedLayout(opening.State.Slot, opening.Record.floor); }
        internal bool ValidSummonCredit(string run, Player owner, Vector3 victimPosition) {
            Session session = Find(run);
            // Credit is refused for unknown runs, runs in cleanup, or victims outside this run's
            // arena.
            if (session == null || session.CleanupStarted
                || !_world.IsArena(victimPosition, session.Slot, session.Floor)) return false;
            // Player IDs are compared as invariant-culture decimal strings, the same form
            // Member.Character holds.
            string ownerPlayer = owner.GetPlayerID().ToString(CultureInfo.InvariantCulture);
            // The owner must be a member of the run with Membership 2 or 5, resolvable, alive, and
            // standing in the same arena.
            return Members(session).Any(member => member.Character == ownerPlayer
                && member.Membership is 2 or 5
                    && TryPlayer(member.Peer, out string character, out Vector3 position, out bool alive)
                        && character == ownerPlayer && alive && _world.IsArena(position, session.Slot, session.Floor));
        }
        /// <summary>
        /// Unknown peers get 0.
        /// </summary>
        internal long PeerRecoveryFloor(long peer) => _members.TryGetValue(peer, out Member member) ? Bank.DismissedBefore(member.Character) : 0L;
        private void AuthorizeOutdoorDismissal(Member member, TrialRequest request, Vector3 position, bool alive) {
            // Dismissal needs a living player on outdoor ground and a 32-hex-digit transaction id.
            if (!alive || !OpeningOutside(position) || !Guid.TryParseExact(request.transaction, "N", out _)) {
                Tell(member.Peer, L.Wire("Leave Beyond and stand on safe outdoor ground before dismissing actions.")); return;
            }
            _network.Order(member.Peer, new TrialOrder { kind = "dismissready", transaction = request.transaction,
                resetRevision = Math.Max(Bank.Revision(member.Character), member.BankRevision),
                world = ZNet.instance.GetWorldUID() });
        }
        internal bool TryCharacterRecoveryFloor(long character, out long dismissedBefore) {
            string player = character.ToString(CultureInfo.InvariantCulture);
            // dismissedBefore is always filled; the result is true only for a ready member whose
            // dismissal checkpoint is not still pending.
            dismissedBefore = Bank.DismissedBefore(player);
            return _members.Values.Any(member => member.Character == player && member.CharacterReady
                && !_dismissalSavePending.Contains(player));
        }
        private bool AcceptTransactionDismissal(Member member, TrialRequest request) {
            long localFloor = Bank.DismissedBefore(member.Character);
            // The requested floor must lie between the local floor and the request's bank
            // revision. For example, with a local floor of 5, a request of 4 is rejected, and a
            // request of 7 with revision 6 is also rejected.
            if (request.dismissedBefore < localFloor || request.dismissedBefore < 0L
                || request.dismissedBefore > request.bankRevision) {
                member.CharacterReady = false; member.BankBlocked = true; return false;
            }
            if (request.dismissedBefore > localFloor) {
                // Advancing the floor needs a full-reset hello or character request, a valid
                // epoch, a balance between 0 and 1000000000, a revision below long.MaxValue, and a
                // living outdoor player.
                if (request.kind is not "hello" and not "character" || !request.characterReady
                    || !request.characterFullReset || !Guid.TryParseExact(request.characterEpoch, "N", out _)
                    || request.characterBalance is < 0 or > 1000000000
                    || request.bankRevision == long.MaxValue
                    || !TryPlayer(member.Peer, out _, out Vector3 position, out bool alive)
                    || !alive || !OpeningOutside(position)) {
                    member.CharacterReady = false; member.BankBlocked = true; return false;
                }
                // The journal is serialized before any of the changes below, so the preserved copy
                // reflects the state from before the dismissal.
                Beyond.Plugin.Integration.TransactionDismissal.PreserveHost(member.Character,
                    request.dismissedBefore, JsonConvert.SerializeObject(_journal.Data, new JournalVectorConverter()));
                // While this marker is set, TryCharacterRecoveryFloor returns false for the
                // character.
                _dismissalSavePending.Add(member.Character);
                _journal.Data.schema = Math.Max(9, _journal.Data.schema);
                // Every commerce operation for the character is flagged superseded, which makes
                // RefundCancelledEntry skip them.
                foreach (CommerceOperation operation in _journal.Data.commerce)
                    if (operation.character == member.Character) operation.resetSuperseded = true;
                foreach (KeyOpeningRecord opening in _journal.Data.keyOpenings)
                    if (opening.character == member.Character && opening.coinPayment) {
                        // Coin openings are settled as confirmed and unwatched without any refund.
                        opening.state = "settled"; opening.receiptConfirmed = true; opening.watchUnused = false;
                    }
                RetireOutdoorActions(member);
                // If the bank dismissal does not apply, an exception is thrown after the journal
                // changes, and the pending marker remains set.
                if (!Bank.Dismiss(member.Character, request.characterBalance,
                    request.bankRevision, request.dismissedBefore))
                    throw new InvalidOperationException("Beyond dismissal changed before host checkpoint.");
                member.Transactions.Clear();
                member.CharacterReady = false; member.BankRevision = request.bankRevision;
                member.BankBalance = request.characterBalance;
            }
            // A forced save clears the marker, including one left by an earlier call that stopped
            // before reaching this point.
            if (_dismissalSavePending.Contains(member.Character)) {
                _journal.Save(true); _dismissalSavePending.Remove(member.Character);
            }
            return true;
        }
        private void RetireOutdoorActions(Member member) {
            // Preparation and pending payment for this character are dropped without refund.
            if (_preparing?.Character == member.Character) CancelPreparation("Opening dismissed without replay or compensation.");
            if (_pendingOpening?.State.Character == member.Character) {
                // The record is settled before ReleasePayment, so no later tick or cancel sees it
                // as refundable.
                KeyOpeningRecord record = _pendingOpening.Record; record.state = "settled";
                record.receiptConfirmed = true; record.watchUnused = false; ReleasePayment(_pendingOpening);
            }
            _stoneLease.Release(member.Peer, _stoneLease.Token);
            _journal.Data.traderAdmissions.RemoveAll(admission => admission.character == member.Character);
            _journal.Data.hubTransfers.RemoveAll(transfer => transfer.character == member.Character);
            // The character leaves any owned run before the directory releases them.
            Session owned = Owned(member); owned?.Attempt.TryRemove(member.Character);
            _directory.ReleasePlayer(member.Character);
            _journal.Data.recoveries.RemoveAll(record => record.character == member.Character);
            // Membership 0 lets the player pass the outdoor opening checks again.
            member.Membership = 0; member.SupportToken = ""; member.HubTravelIssued = false;
            member.ResetEpoch = member.ResetFromEpoch = ""; member.ArenaBoundary.Reset();
            // Character is parsed as an invariant-culture long here.
            BeyondPlugin.Instance?.RiftWalk?.DismissOutdoorActions(member.Peer, long.Parse(member.Character, CultureInfo.InvariantCulture));
            BeyondPlugin.Instance?.Runtime?.Realm?.DismissOutdoorActions(member.Peer, long.Parse(member.Character, CultureInfo.InvariantCulture));
            if (owned != null) {
                // The run is aborted only when nobody is left in it or on its floor;
                // ReleaseIfEmpty is then tried.
                if (owned.Instance.MemberCount == 0 && !FloorHasPlayer(owned.Slot, owned.Floor)) owned.Attempt.Abort();
                ReleaseIfEmpty(owned);
            }
        }
        private void ObservePaidEntry(Session session) {
            // Floor 0 has no payment, so nothing is tracked.
            if (session.Floor == 0) return;
            KeyOpeningRecord record = _journal.Data.keyOpenings.Find(r => r.coinPayment && r.watchUnused && r.run == session.Run);
            if (record == null || record.entered) return;
            // Entry evidence is checked in order: the attempt's own flag, then the floor scan,
            // then every loaded player, then every member's resolved position.
            bool entered = session.Attempt.EverEntered || FloorHasPlayer(session.Slot, session.Floor);
            if (!entered) foreach (Player player in Player.GetAllPlayers())
                    if (player != null && _world.IsArena(player.transform.position, session.Slot, session.Floor)) { entered = true; break; }
            if (!entered) foreach (Member member in _members.Values) if (TryPlayer(member.Peer, out _, out Vector3 p, out bool alive) && _world.IsArena(p, session.Slot, session.Floor)) { entered = true; break; }
            if (!entered) return;
            // Once entered is saved, RefundWhollyUnusedOpening never refunds this opening.
            record.entered = true; _journal.Save();
        }
        private void RefundWhollyUnusedOpening(Session session) {
            // A refund is considered only for a paid floor that reached SuccessDelay or Victory
            // with no entrants, no open entrance, no pending arrivals, no members and nobody on
            // the floor.
            if (session.Floor == 0 || session.Attempt.EverEntered || session.Attempt.EntrancePortalOpen || session.Attempt.PendingArrivals != 0
                || session.Instance.MemberCount != 0 || session.Attempt.Phase is not (FloorPhase.SuccessDelay or FloorPhase.Victory)
                || FloorHasPlayer(session.Slot, session.Floor)) return;
            KeyOpeningRecord opening = _journal.Data.keyOpenings.Find(r => r.coinPayment && r.watchUnused && r.run == session.Run);
            if (opening == null || opening.entered || opening.state == "settled") return;
            // An opened record is cancelled only if its entry charge is done and valid; any other
            // evidence throws instead of guessing a refund.
            if (opening.state == "opened") {
                CommerceOperation charge = _journal.Data.commerce.Find(o => o.id == opening.transaction
                    && o.kind == "entry" && o.character == opening.character);
                if (charge?.state != "done" || !charge.Valid) throw new InvalidOperationException("Unused opening has ambiguous payment evidence; retained without refund inference.");
                opening.state = "cancelled"; _journal.Save();
            }
            // Covers records cancelled just above as well as ones cancelled earlier.
            if (opening.state == "cancelled") RefundCancelledEntry(opening);
        }
        /// <summary>
        /// Resolved once by reflection using the method name and its single Vector2s parameter.
        /// </summary>
        private static readonly MethodInfo PokeZone = AccessTools.Method(typeof(ZoneSystem), "PokeLocalZone", new[] { typeof(Vector2s) });
        /// <summary>
        /// Per-peer state held in _members and keyed by peer id.
        /// </summary>
        private sealed class Member {
            public long Peer;
            /// <summary>
            /// 0 means not in a run, which opening a gate requires. Values 2 and 5 count as arena
            /// participants for summon credit.
            /// </summary>
            public int Membership;
            public float ReturnStarted;
            public double ShopTransferDeadline;
            public bool BoundaryReturn;
            public long BoundarySequence;
            public bool HubTravelIssued;
            public bool ReadyAnnounced;
            public bool CharacterReady;
            public bool BankBlocked;
            public bool FullReset;
            public bool AnvilPurchases;
            public bool RunicChestPurchases;
            public long ResetRevision;
            public int BankBalance;
            public int NativeBossTier;
            public int NativeBossMask;
            public bool NativeYagluth;
            public bool BalrogQuestDefeated;
            public long BankRevision;
            public long Deaths;
            public long BossKills;
            /// <summary>
            /// Invariant-culture decimal player id, compared with owner ids and parsed with
            /// long.Parse.
            /// </summary>
            public string Character = "";
            public float LastRequest = -10f;
            public float LastBossProgress = -10f;
            public float ReturnObserved = -1f;
            public readonly NumberedEscapeGrace ArenaBoundary = new NumberedEscapeGrace();
            public string SupportToken = "";
            public string ResetEpoch = "";
            public string ResetFromEpoch = "";
            public string CharacterEpoch = "";
            /// <summary>
            /// -1 means no floor completed yet; it is passed to FloorProgression.CanOpen.
            /// </summary>
            public int Best = -1;
            public int HighestRiftTier = 1;
            public string TrackingSince = "";
            /// <summary>
            /// Ordinal string set, cleared when a dismissal is accepted.
            /// </summary>
            public readonly HashSet<string> Transactions = new HashSet<string>(StringComparer.Ordinal);
        }
        private sealed partial class Session {
            public readonly DungeonInstance Instance;
            public readonly IFloorEncounter Enemies;
            public readonly EncounterParticipants Participants;
            public readonly int EnemyLimit;
            public readonly ShopPrices Prices;
            public bool SuccessIssued;
            public double NextSuccessRetry;
            public string Opener;
            /// <summary>
            /// 0 for floor 0, -1 when no matching completed entry charge was found, otherwise the
            /// charged amount.
            /// </summary>
            public int PaidEntry;
            public ClearRewardRecord ClearRewards;
            public PortalAnchor Gate;
            /// <summary>
            /// Once set, summon credit is refused for this run.
            /// </summary>
            public bool CleanupStarted;
            public EntryShrine Shrine;
            public readonly string SupportToken;
            public readonly PreparationIdentity SupportIdentity;
            public readonly CreaturePower Power;
        }
}
}
