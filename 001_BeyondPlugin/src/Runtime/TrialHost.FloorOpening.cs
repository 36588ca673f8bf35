/*
 * Runs the host side of coin-paid Beyond floor openings, and also records boss kills for reward
 * and applies a character's dismissal of outdoor actions. HandleStone checks a stone request,
 * takes the single stone lease, prepares a free slot and stores it in _preparing. Once a pending
 * coin opening exists, TickStone watches it each tick and cancels it if the opener leaves, loses
 * the lease or times out. FinishCoinOpening re-checks everything when the entry payment completes
 * and calls OpenFloor to publish a session. Any failure instead goes through CancelCoinOpening and
 * RefundCancelledEntry. Each journal key-opening record moves through the states waiting, paid,
 * opened, cancelled and settled, and the journal is saved after each move.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Beyond.Core;
using Beyond.Plugin.Integration;
using Beyond.Plugin.World;
using BepInEx;
using BepInEx.Logging;
using Jotunn.Extensions;
using Jotunn.Managers;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Beyond.Plugin.Runtime
{
    internal sealed partial class TrialHost : IDisposable
    {
        /// <summary>
        /// Picks a readable reason why a peer's player can't be resolved yet. For the local peer it
        /// only tells apart a loaded and an unloaded player. For a remote peer it checks in order
        /// that the peer is connected, is ready, that ZDOMan exists, and whether its character ZDO
        /// exists.
        /// </summary>
        private static string PlayerWaitReason(long peer) {
            if (peer == ZNet.GetUID()) return Player.m_localPlayer != null ? "local character identity unavailable" : "local player not loaded";
            ZNetPeer znetPeer = ZNet.instance.GetPeer(peer);
            if (znetPeer == null) return "peer disconnected";
            if (!znetPeer.IsReady()) return "peer not ready";
            if (ZDOMan.instance == null) return "character record service unavailable";
            return ZDOMan.instance.GetZDO(znetPeer.m_characterID) != null ? "character ZDO has no player identity" : "character ZDO unavailable";
        }
        /// <summary>
        /// Credits a boss kill only when the sender owns the creature's ZDO and the ZDO carries
        /// this session's run. The creature must be managed, and its boss floor must equal the
        /// session floor. The killer must be a Departing or Retained member of the run.
        /// </summary>
        public void RecordBossDeath(long sender, TrialRequest request) {
            Session session = Find(request.run);
            ZDO zdo = ZDOMan.instance?.GetZDO(new ZDOID(request.targetUser, request.targetId));
            // Boss deaths below floor 15, or for an unknown run or ZDO, are silently ignored.
            if (session == null || session.Floor < 15 || zdo == null || zdo.GetOwner() != sender || zdo.GetString("mellarel.beyond.run", "") != session.Run || !PovAdapter.IsManagedCreature(zdo)) return;
            BossCreature boss = BossFloorDefinition.CreatureFor(zdo.GetPrefab());
            if (boss == null || boss.Floor != session.Floor || string.IsNullOrWhiteSpace(boss.Name)) return;
            // Formatted with the invariant culture so it compares equal to Member.Character
            // strings.
            string character = request.killer.ToString(CultureInfo.InvariantCulture);
            Member killer = Members(session).FirstOrDefault(m => m.Character == character && (m.Membership == (int)PartyMembership.Departing || m.Membership == (int)PartyMembership.Retained));
            if (killer == null) return;
            // The source key joins run and creature uid, so run "r1" and ZDO uid U give "r1:U",
            // which is distinct for each boss creature in a run.
            QueueCommerce(killer, "bosskill", 0, session.Floor, session.Run, session.Run + ":" + zdo.m_uid, "", "", 0, 0, 0);
        }
        /// <summary>
        /// Journal record of the pending coin opening, or null when none is pending.
        /// </summary>
        private KeyOpeningRecord _opening => _pendingOpening?.Record;
        /// <summary>
        /// Outdoor ground means a valid portal anchor that is neither inside the Beyond world nor
        /// inside the shared realm.
        /// </summary>
        private bool OpeningOutside(Vector3 p) {
            return PortalPlacement.Anchor(p, 0f).Valid && !_world.IsBeyond(p) && !SharedRealmWorld.Contains(p);
        }
        /// <summary>
        /// The shared trader hub counts as an opening area only after the world reports it ready.
        /// </summary>
        private bool OpeningArea(Vector3 p) { return OpeningOutside(p) || (_world.SharedHubReady && SharedTraderHubSpace.Contains(p)); }
        /// <summary>
        /// True when p is in an opening area and within 12 units of the anchor built from the
        /// opening's origin.
        /// </summary>
        private bool NearOpening(Vector3 p, Vector3 origin) {
            return OpeningArea(p) && PortalPlacement.Anchor(origin, 0f).Near(p.x, p.y, p.z, 12f);
        }
        /// <summary>
        /// Runs at startup. Coin openings left waiting or paid cannot resume, so they are marked
        /// cancelled. Their refunds happen later through RefundCancelledEntry, when the character
        /// is reconciled.
        /// </summary>
        private void InitializeGateRecovery() {
            bool changed = false;
            foreach (KeyOpeningRecord o in _journal.Data.keyOpenings) if (o.coinPayment && (o.state == "waiting" || o.state == "paid")) { o.state = "cancelled"; changed = true; }
            // Saves only if at least one record changed.
            if (changed) _journal.Save();
        }
        private void TickStone() {
            // Advances the lease clock first, so the ownership checks below see expiry as of now.
            double now = Time.timeAsDouble; _stoneLease.Advance(now);
            // Drops the lease when its owner's player can't be found, isn't ready, or has left
            // every opening area.
            if (_stoneLease.Owner != 0 && (!TryPlayer(_stoneLease.Owner, out _, out var ownerPosition, out var ownerReady) || !ownerReady || !OpeningArea(ownerPosition))) _stoneLease.Release(_stoneLease.Owner, _stoneLease.Token);
            TickFloorPreparation();
            // Works on a local copy so the checks below act on one opening even if the field
            // changes.
            PendingCoinOpening opening = _pendingOpening; if (opening == null) return;
            bool recover = opening.State.Expired(now) || !_stoneLease.IsOwner(opening.State.Peer, opening.State.Lease, now) || !TryPlayer(opening.State.Peer, out _, out var position, out var ready) || !ready || !NearOpening(position, opening.Origin);
            // If another opening replaced the one just checked, nothing is done to either.
            if (_pendingOpening != opening) return;
            if (recover) {
                // The cancelled state is saved before the lease is released and the refund is
                // queued, so a crash after this still shows the record as cancelled.
                KeyOpeningRecord record = opening.Record; _pendingOpening = null; record.state = "cancelled"; _journal.Save(); _stoneLease.Release(opening.State.Peer, opening.State.Lease); RefundCancelledEntry(record); ReleaseUnpublishedLayout(opening.State.Slot,record.floor); return;
            }
            // TryRetry limits how often the payer's commerce is reconciled while the payment is
            // still open.
            if (!opening.State.TryRetry(now)) return;
            if (_members.TryGetValue(opening.State.Peer, out Member payer)) ReconcileCommerce(payer);
        }
        /// <summary>
        /// Returns false for request kinds it doesn't handle, so the caller can route them
        /// elsewhere. Every handled kind returns true, even when refused.
        /// </summary>
        private bool HandleStone(Member member, TrialRequest request, Vector3 position, bool alive) {
            string k = request.kind;
            if (k != "stone" && k != "renewstone" && k != "closestone" && k != "start" && k != "resetallprogress") return false;
            double now = Time.timeAsDouble;
            // A close from the current preparer or pending-opening owner with the matching token
            // keeps the lease, so an opening in flight isn't torn down. Any other close releases
            // the lease the member holds under that token.
            if (k == "closestone") { if ((_preparing?.Peer == member.Peer && _preparing.Character == member.Character && _preparing.Lease == request.stoneToken) || (_pendingOpening?.State.MatchesOwner(member.Peer, member.Character, request.stoneToken) ?? false)) SendState(member); else { _stoneLease.Release(member.Peer, request.stoneToken); SendState(member); }; return true; }
            bool peerHub=IsHubPeer(member.Peer);
            // Hub peers skip the membership, outdoor and recovery-journal checks. Everyone else
            // must be out of any run, on outdoor ground and free of journal recovery.
            if (!alive || (!peerHub && (member.Membership != 0 || !OpeningOutside(position) || _journal.Find(member.Character) != null))) { Tell(member.Peer, L.Wire("Finish the current visit or recovery, then use Beyond from safe outdoor ground.")); return true; }
            // A plain stone request only sends state and orders the client to show the opening.
            if (k == "stone") { SendState(member); _network.Order(member.Peer, new TrialOrder { kind = "openstone" }); return true; }
            if (k == "renewstone") { _stoneLease.Renew(member.Peer, request.stoneToken, now); return true; }
            // True while this character has a coin opening that has neither opened nor settled.
            bool payment = _journal.Data.keyOpenings.Any(r => r.coinPayment && r.character == member.Character && r.state != "opened" && r.state != "settled");
            if (k == "resetallprogress") {
                AcceptCharacter(member, request, false);
                if (peerHub) { Tell(member.Peer,L.Wire("Leave the refuge before resetting progress from Settings outdoors.")); return true; }
                if (_preparing?.Peer == member.Peer || _opening?.character == member.Character || Admission?.Opener == member.Character) { Tell(member.Peer,L.Wire("Finish or cancel your portal opening/admission before resetting progression.")); return true; }
                if (!member.CharacterReady) { Tell(member.Peer,L.Wire("Waiting for this character's saved Beyond account.")); return true; }
                // Any open payment, bank block, pending transfer, unconfirmed settled bank
                // transfer or rift activity blocks the reset. It is also blocked when the bank
                // revision is within two of long.MaxValue.
                if (payment || member.BankBlocked || CommerceBusy(member.Character) || Bank.Pending(member.Character) != null || _journal.Data.characterBankTransfers.Any(t=>t.character==member.Character&&t.state=="settled"&&!t.confirmed) || (BeyondPlugin.Instance?.RiftWalk?.BusyPeer(member.Peer) ?? false) || member.BankRevision>=long.MaxValue-2) { Tell(member.Peer,L.Wire("Finish pending rewards, coin operations and visits before resetting Beyond.")); return true; }
                // Records the epoch and revision the reset starts from, plus a new 32-hex-digit
                // reset epoch the client must echo back.
                member.ResetFromEpoch=member.CharacterEpoch; member.ResetRevision=member.BankRevision; member.ResetEpoch=Guid.NewGuid().ToString("N");
                // The order carries the world UID so the client can tie the reset to this world.
                _network.Order(member.Peer,new TrialOrder{kind="characterresetall",characterEpoch=member.ResetFromEpoch,resetEpoch=member.ResetEpoch,resetRevision=member.ResetRevision,world=ZNet.instance.GetWorldUID()});
                SendState(member);return true;
            }
            int floor = request.floor;
            AcceptCharacter(member, request, false);
            // From here the request is a floor start. Each refusal sends a message and still
            // returns true.
            if (member.BankBlocked) { Tell(member.Peer, L.Wire("Resolve the pending coin operation before opening a portal.")); return true; }
            if (_opening != null || _preparing != null) { Tell(member.Peer, L.Wire("Another portal is already preparing or processing payment.")); return true; }
            if (!CanOpen(member, floor)) return true;
            // The client's price must match the current setting. Floor 3 at 50 coins per floor
            // must send 150, and floor 0 must send 0.
            if (request.amount != floor * _settings.EntryCoinsPerFloor.Value) { Tell(member.Peer, L.Wire("Entry price changed. Review the updated cost and retry.")); SendState(member); return true; }
            // Floor 0 is free, so an unfinished earlier coin payment blocks only paid floors. This
            // path also retries refunds for cancelled records.
            if (CommerceBusy(member.Character) || Bank.Pending(member.Character) != null || (floor > 0 && payment)) { Tell(member.Peer, L.Wire("A previous coin payment needs recovery. Reconnect or check the host log.")); ReconcileGatePayments(member); return true; }
            // The transaction id must be a 32-hex GUID not yet used by any key opening. Duplicates
            // are dropped without a reply.
            if (!Guid.TryParseExact(request.transaction, "N", out _) || _journal.Data.keyOpenings.Any(r => r.transaction == request.transaction)) return true;
            // A negative slot means no free instance of this floor is usable yet.
            int seed = SafeFreeSlot(floor); if (seed < 0) { Tell(member.Peer, L.Wire("This floor's free instances are still occupied or recovering. Other floors remain available; retry shortly.")); return true; }
            PortalAnchor gate = PortalPlacement.Anchor(request.gatePosition, request.gateYaw);
            // The gate must be reported ready and lie within 6 units of the player.
            if (!request.gateReady || !gate.Near(position.x, position.y, position.z, 6f)) { Tell(member.Peer,L.Wire("Choose clear, dry ground beside you before opening a portal.")); return true; }
            // The lease is taken only after every other check passes, so a refused request never
            // holds it.
            if (!_stoneLease.TryAcquire(member.Peer, now, out string lease)) { Tell(member.Peer,L.Wire("Another portal opening is in progress.")); return true; }
            // Stores the lease token on the request so the preparation record carries it.
            request.stoneToken=lease;
            _world.PrepareFreeSlot(seed, floor);
            _preparing = new PendingPreparation(member, request, seed, now, position);
            SendState(member);
            return true;
        }
        /// <summary>
        /// Checks entry rules in a fixed order, and the first failing rule supplies the message.
        /// Floors run from 0 to 20. A refusal is logged and sent to the member, and the method
        /// returns false.
        /// </summary>
        private bool CanOpen(Member member, int floor) {
            string reason = "";
            if (!member.CharacterReady) reason = "Waiting for this character's saved Beyond account.";
            else if (!_recovery.ScanComplete) reason = "Beyond is checking interrupted runs before new admission. Retry shortly.";
            else if (!_settings.AllowNewRuns.Value) reason = "New Beyond runs are disabled in the host config.";
            else if (StartBlockReason.Length > 0) reason = StartBlockReason;
            else if (Time.unscaledTime < RetryStartsAfter) reason = "Beyond is recovering. Retry shortly.";
            else if (!_pov.CanStart) reason = "Enable PathOfValheiman's difficulty system before starting.";
            else if (floor < 0 || floor > 20) reason = "This floor is not available.";
            else if (!_pov.ModifiersAllowFloor(floor, out string modifierReason)) reason = modifierReason;
            else if (!ServerBossProgression.AllowsFloor(member.NativeBossTier, floor, _settings.LockFloorsBehindBossProgression.Value)) reason = ServerBossProgression.LockedReason(member.NativeBossTier, floor, true);
            else if (!FloorProgression.CanOpen(floor, member.Best, 20)) reason = "Complete the preceding floor before opening this floor.";
            else if (Admission != null) reason = "A gate is already open. Join it or wait for it to close.";
            else if (BeyondPlugin.Instance?.RiftWalk?.HasOpeningOrPreparing ?? false) reason = "An Astral Rift entrance is preparing or open. Join it or wait for it to close.";
            else if (_directory.Instances.Count + (BeyondPlugin.Instance?.RiftWalk?.ActiveCount ?? 0) >= _settings.MaxInstances.Value) reason = "All Beyond instances are occupied, preparing or resetting. Wait for a party to return.";
            if (reason.Length == 0) return true;
            LogEntryBlocked("numbered-floor " + floor, member, reason);
            Tell(member.Peer, reason); return false;
        }
        /// <summary>
        /// Publishes a session for a prepared slot. It returns false without side effects when the
        /// gate, layout, support or footprint isn't ready.
        /// </summary>
        private bool OpenFloor(Member member, int floor, KeyOpeningRecord payment, int seed, PortalAnchor gate) {
            // Coin is always committed before a portal becomes usable. Any
            // occupancy or durable-journal failure refunds immediately; no path
            // asks the customer to wire the coin back manually.
            if (!gate.Valid || !_world.LayoutReady(seed, floor)) return false;
            // Returns false while the slot is still protected or the floor's footprint is
            // occupied.
            if (HasProtectedSupport(seed) || !FootprintAvailable(seed, floor)) return false;
            // Both journal schema requirements are enforced before anything durable is written.
            _journal.RequireBalanceSchema();
            _journal.RequireNativeBossTraderSchema();
            // The entrance position is set before the directory opens the instance.
            _world.SetEntrance(new Vector3(gate.X, gate.Y, gate.Z), gate.Yaw);
            if (!_directory.TryOpen(_settings.SnapshotFloor(floor), Time.timeAsDouble, _settings.MaxInstances.Value, out DungeonInstance instance, seed)) return false;
            Session session = null;
            // PaidEntry is 0 for floor 0. Otherwise it is the amount of a valid, done entry
            // operation whose id and source equal the payment transaction and whose character and
            // floor match. It is -1 when there is no payment or no such operation.
            try { session = new Session(instance, _pov, _world, _settings) { Opener = member.Character,Gate=gate}; session.PaidEntry=floor==0?0:payment==null?-1:_journal.Data.commerce.Find(o=>o.id==payment.transaction&&o.Valid&&o.kind=="entry"&&o.state=="done"&&o.character==member.Character&&o.floor==floor&&o.source==o.id)?.amount??-1; _sessions.Add(instance.RunId, session); FreezeEntryShrine(session);_floorReset.MarkUsed(session.Slot,floor);
            // The opened state and run id are saved inside the try, so any later failure in this
            // block is rolled back.
            if (payment != null) { payment.state = "opened"; payment.run = session.Run; _journal.Save(); } }
            catch {
                // Rolls the record back in memory to waiting, aborts the attempt, clears spawned
                // enemies and the session, and frees the directory slot, then rethrows.
                if (payment != null) { payment.state = "waiting"; payment.run = ""; }
                instance.Attempt.Abort();
                session?.Enemies.Cleanup();
                _sessions.Remove(instance.RunId);
                _directory.TryRelease(instance.RunId);
                throw;
            }
            // Runs only after publication. It clears the pending opening and frees the stone lease
            // for the next opener.
            _pendingOpening = null; _stoneLease.Release(member.Peer, _stoneLease.Token);
            _notice = "A Beyond gate is open.";
            // A failed state push to one member is logged and does not undo the published gate.
            foreach (Member receiver in _members.Values.ToArray()) { try { SendState(receiver); } catch (Exception ex) { _log.LogWarning("Gate published; snapshot will retry: " + ex.Message); } }
            return true;
        }
        /// <summary>
        /// True only for the pending opening with this transaction while its record is still
        /// waiting.
        /// </summary>
        private bool IsCurrentOpening(string id) { var pending=_pendingOpening; return pending!=null&&pending.State.Transaction==id&&pending.Record.state=="waiting"; }
        /// <summary>
        /// Cancels a coin opening by transaction and does nothing once it has opened or settled.
        /// The cancelled state is saved before the pending payment is released and the refund is
        /// queued. The payer is told only if online.
        /// </summary>
        private void CancelCoinOpening(string id,string reason) {
            KeyOpeningRecord record = _journal.Data.keyOpenings.Find(r => r.coinPayment && r.transaction == id);
            if (record == null || record.state=="opened" || record.state=="settled") return;
            record.state="cancelled";_journal.Save();
            // Releases lease and layout only when the pending opening is this same record object.
            PendingCoinOpening opening=_pendingOpening;if(opening!=null&&ReferenceEquals(opening.Record,record))ReleasePayment(opening);
            RefundCancelledEntry(record);
            Member target=_members.Values.FirstOrDefault(m => EntryPaymentState.PayerMatches(record.character, m.Character));
            if(target!=null){Tell(target.Peer,reason);SendState(target);}
        }
        /// <summary>
        /// Called when an entry payment completes. The floor opens only if every condition still
        /// holds. Otherwise, and whenever OpenFloor returns false or throws, the payment is
        /// cancelled and refunded.
        /// </summary>
        private void FinishCoinOpening(Member member, CommerceOperation op) {
            KeyOpeningRecord record=_journal.Data.keyOpenings.Find(r=>r.coinPayment&&r.transaction==op.id&&r.character==member.Character);
            if(record==null || record.state=="opened")return;
            PendingCoinOpening opening=_pendingOpening;
            double now=Time.timeAsDouble;
            // Rechecks last that the pending opening is unchanged, because the earlier checks run
            // host code between reading it and opening.
            if (opening!=null&&ReferenceEquals(record,opening.Record)&&record.state=="waiting"&&opening.State.MatchesPayment(member.Peer,member.Character,op.id,op.floor,now)&&_stoneLease.IsOwner(member.Peer,opening.State.Lease,now)&&TryPlayer(member.Peer,out _,out Vector3 position,out bool ready)&&ready&&NearOpening(position,opening.Origin)&&CanOpen(member,record.floor)&&ReferenceEquals(_pendingOpening,opening))
                try { if(OpenFloor(member,record.floor,record,opening.State.Slot,opening.Gate))return; }
                catch (Exception e) { _log.LogError("Gate failed before publication; exact-source refund retained. "+e); }
            CancelCoinOpening(op.id,"The gate could not open. Your payment is being returned to its original sources.");
        }
        /// <summary>
        /// Settles a cancelled record according to its entry operation. Operations superseded by a
        /// reset are left alone.
        /// </summary>
        private void RefundCancelledEntry(KeyOpeningRecord record) {
            CommerceOperation op=_journal.Data.commerce.Find(o=>o.id==record.transaction&&o.kind=="entry");
            if(op!=null&&op.resetSuperseded)return;
            // With no operation, or one still queued or declined, no coin was taken. The operation
            // is marked declined and the record settled without a refund.
            if(op==null||op.state=="queued"||op.state=="declined") {
                if (op!=null) op.state="declined";
                record.state="settled";_journal.Save();return;
            }
            // Operations in any other unfinished state leave the record cancelled for a later
            // pass.
            if(op.state!="done")return;
            // A done payment is refunded only while its character is online. Otherwise the record
            // stays cancelled until ReconcileGatePayments runs again.
            Member m=_members.Values.FirstOrDefault(x=>x.Character==record.character);if(m==null) return;
            // The refund reuses the original amount, floor, bank part and carried part, and points
            // back to the entry operation's id.
            QueueCommerce(m,"refund",op.amount,op.floor,"",op.id,"","",0,op.bankPart,op.carriedPart); record.state="settled";_journal.Save();
        }
        private void ReconcileGatePayments(Member member) {
            // Iterates over a copy of the matching records while each one is settled.
            foreach (KeyOpeningRecord record in _journal.Data.keyOpenings.Where(r=>r.coinPayment&&r.character==member.Character&&r.state=="cancelled").ToArray()) RefundCancelledEntry(record);
        }
        /// <summary>
        /// No-op unless this opening is still the pending one. Otherwise it clears it, frees its
        /// lease and releases its unpublished layout.
        /// </summary>
        private void ReleasePayment(PendingCoinOpening opening) {
            if (!ReferenceEquals(_pendingOpening, opening)) return;
            _pendingOpening = null;
            _stoneLease.Release(opening.State.Peer, opening.State.Lease);
            ReleaseUnpublishedLayout(opening.State.Slot,opening.Record.floor);
        }
        /// <summary>
        /// A summon kill gives credit only in a live session's arena. The owner must be a Departing
        /// or Retained member whose ready player resolves to the same id and stands inside that
        /// arena.
        /// </summary>
        internal bool ValidSummonCredit(string run, Player owner, Vector3 victimPosition) {
            Session s = Find(run); if(s==null||s.CleanupStarted||!_world.IsArena(victimPosition,s.Slot,s.Floor))return false;
            string user=owner.GetPlayerID().ToString(CultureInfo.InvariantCulture);
            return Members(s).Any(m=>m.Character==user&&(m.Membership==(int)PartyMembership.Departing||m.Membership==(int)PartyMembership.Retained)&&TryPlayer(m.Peer,out string pid,out Vector3 p,out bool ready)&&pid==user&&ready&&_world.IsArena(p,s.Slot,s.Floor));
        }
        internal long PeerRecoveryFloor(long peer) { return _members.TryGetValue(peer, out Member m) ? Bank.DismissedBefore(m.Character) : 0; }
        /// <summary>
        /// Refuses unless the member is alive on outdoor ground with a 32-hex transaction id. The
        /// ready order carries the higher of the bank's and the member's revision.
        /// </summary>
        private void AuthorizeOutdoorDismissal(Member member, TrialRequest request, Vector3 position, bool alive) {
            if (!alive || !OpeningOutside(position) || !Guid.TryParseExact(request.transaction, "N", out _)) {
                Tell(member.Peer, L.Wire("Leave Beyond and stand on safe outdoor ground before dismissing actions.")); return;
            }
            _network.Order(member.Peer, new TrialOrder { kind = "dismissready", transaction = request.transaction, resetRevision = Math.Max(Bank.Revision(member.Character), member.BankRevision), world = ZNet.instance.GetWorldUID() });
        }
        /// <summary>
        /// Always outputs the bank's dismissal floor. It returns true only while a ready member
        /// with this character is online and no dismissal save is pending for it.
        /// </summary>
        internal bool TryCharacterRecoveryFloor(long character, out long dismissedBefore) {
            string id = character.ToString(CultureInfo.InvariantCulture);
            dismissedBefore = Bank.DismissedBefore(id);
            foreach (Member member in _members.Values)
                if (member.Character == id && member.CharacterReady && !_dismissalSavePending.Contains(id)) return true;
            return false;
        }
        /// <summary>
        /// Rejects a dismissal floor that goes backward, is negative or exceeds the request's bank
        /// revision. Rejection marks the member not ready and blocks its bank.
        /// </summary>
        private bool AcceptTransactionDismissal(Member member, TrialRequest request) {
            long recovery = Bank.DismissedBefore(member.Character);
            if (request.dismissedBefore < recovery || request.dismissedBefore < 0 || request.dismissedBefore > request.bankRevision) {
                member.CharacterReady=false;member.BankBlocked=true;return false;
            }
            // Moving the floor forward requires a hello or character request marking a ready full
            // reset. It also needs a 32-hex epoch, a balance from 0 to 1,000,000,000, a revision
            // below long.MaxValue, and a ready player on outdoor ground.
            if (request.dismissedBefore > recovery) {
                if (request.kind!="hello"&&request.kind!="character"||!request.characterReady||!request.characterFullReset||!Guid.TryParseExact(request.characterEpoch,"N",out _)||request.characterBalance<0||request.characterBalance>1000000000L||request.bankRevision>=long.MaxValue||!TryPlayer(member.Peer,out _,out Vector3 position,out bool ready)||!ready||!OpeningOutside(position)) {
                    member.CharacterReady=false;member.BankBlocked=true;return false;
                }
                // Keeps a serialized copy of the whole journal before the changes below.
                TransactionDismissal.PreserveHost(member.Character,request.dismissedBefore,JsonConvert.SerializeObject(_journal.Data,new JournalVectorConverter()));
                // While listed here, TryCharacterRecoveryFloor reports false for this character
                // until the forced save below completes.
                _dismissalSavePending.Add(member.Character);
                _journal.Data.schema=Math.Max(9,_journal.Data.schema);
                // Marks all this character's commerce as superseded, so RefundCancelledEntry won't
                // refund it, and settles its coin openings without watching for unused entry.
                foreach(CommerceOperation o in _journal.Data.commerce)if(o.character==member.Character)o.resetSuperseded=true;
                foreach(KeyOpeningRecord o in _journal.Data.keyOpenings)if(o.character==member.Character&&o.coinPayment){o.state="settled";o.receiptConfirmed=true;o.watchUnused=false;}
                RetireOutdoorActions(member);
                // Throws if the bank rejects the dismissal, leaving the save pending.
                if (!Bank.Dismiss(member.Character, request.characterBalance, request.bankRevision, request.dismissedBefore)) throw new InvalidOperationException("Beyond dismissal changed before host checkpoint.");
                member.Transactions.Clear();member.CharacterReady=false;member.BankRevision=request.bankRevision;member.BankBalance=request.characterBalance;
            }
            // Saves with force whenever a dismissal save is pending, including one left by an
            // earlier call.
            if(_dismissalSavePending.Contains(member.Character)){_journal.Save(true);_dismissalSavePending.Remove(member.Character);}
            return true;
        }
        /// <summary>
        /// Removes the character's preparation, pending opening, lease, admissions, hub transfers,
        /// run membership and recoveries. Its membership fields are reset and rift and realm
        /// actions are dismissed.
        /// </summary>
        private void RetireOutdoorActions(Member member) {
            if (_preparing?.Character == member.Character) CancelPreparation("Opening dismissed without replay or compensation.");
            PendingCoinOpening opening = _pendingOpening;
            // The pending opening is settled without a refund before its lease and layout are
            // released.
            if (opening?.State.Character == member.Character) { KeyOpeningRecord r = opening.Record; r.state = "settled"; r.receiptConfirmed = true; r.watchUnused = false; ReleasePayment(opening); }
            _stoneLease.Release(member.Peer, _stoneLease.Token);
            _journal.Data.traderAdmissions.RemoveAll(admission => admission.character == member.Character);
            _journal.Data.hubTransfers.RemoveAll(transfer => transfer.character == member.Character);
            Session origin = Owned(member); origin?.Attempt.TryRemove(member.Character);
            _directory.ReleasePlayer(member.Character); _journal.Data.recoveries.RemoveAll(record => record.character == member.Character);
            member.Membership = 0; member.SupportToken = ""; member.HubTravelIssued = false; member.ResetEpoch = member.ResetFromEpoch = "";member.ArenaBoundary.Reset();
            // Character must be a decimal string, since it is parsed as a long here.
            BeyondPlugin.Instance?.RiftWalk?.DismissOutdoorActions(member.Peer, long.Parse(member.Character, CultureInfo.InvariantCulture));
            BeyondPlugin.Instance?.Runtime?.Realm?.DismissOutdoorActions(member.Peer, long.Parse(member.Character,CultureInfo.InvariantCulture));
            // The origin run is aborted only if it now has no members and no player on its floor.
            // It is then released if empty.
            if (origin != null) { if (origin.Instance.MemberCount == 0 && !FloorHasPlayer(origin.Slot, origin.Floor)) origin.Attempt.Abort(); ReleaseIfEmpty(origin); }
        }
        /// <summary>
        /// Marks a paid opening as entered once any player is seen on its slot. An entered opening
        /// is not refunded as unused.
        /// </summary>
        private void ObservePaidEntry(Session session) {
            if (session.Floor == 0) return;
            KeyOpeningRecord opening = _journal.Data.keyOpenings.Find(r=>r.coinPayment&&r.watchUnused&&r.run==session.Run);
            if (opening == null || opening.entered) return;
            bool onSlot=session.Attempt.EverEntered||FloorHasPlayer(session.Slot,session.Floor);
            // Falls back to scanning loaded players, then member positions, for anyone inside the
            // arena.
            if(!onSlot)foreach(Player p in Player.GetAllPlayers())if(p!=null&&_world.IsArena(p.transform.position,session.Slot,session.Floor)){onSlot=true;break;}
            if(!onSlot)foreach(Member m in _members.Values){
                if(TryPlayer(m.Peer,out _,out Vector3 position,out bool ready)&&_world.IsArena(position,session.Slot,session.Floor)){
                    onSlot=true;break;
                }
            }
            if(!onSlot) return;
            opening.entered=true;_journal.Save();
        }
        /// <summary>
        /// Refunds a paid opening only when the run was never entered or occupied and has reached
        /// reward or failure finish. Floor 0 is never refunded.
        /// </summary>
        private void RefundWhollyUnusedOpening(Session session) {
            bool everEntered = session.Floor==0||session.Attempt.EverEntered||session.Attempt.EntrancePortalOpen||session.Attempt.PendingArrivals!=0||session.Instance.MemberCount!=0||(session.Attempt.Phase!=FloorPhase.RewardOpen&&session.Attempt.Phase!=FloorPhase.FailureFinish);
            if (everEntered || FloorHasPlayer(session.Slot, session.Floor)) return;
            KeyOpeningRecord opening = _journal.Data.keyOpenings.Find(r=>r.coinPayment&&r.watchUnused&&r.run==session.Run);
            if (opening == null || opening.entered || opening.state=="settled") return;
            // An opened record needs a done, valid entry operation. Without one it throws instead
            // of guessing. With one it is marked cancelled and saved, so the next line refunds it.
            if(opening.state=="opened"){CommerceOperation op=_journal.Data.commerce.Find(o=>o.id==opening.transaction&&o.kind=="entry"&&o.character==opening.character);if(op?.state!="done"||!op.Valid)throw new InvalidOperationException("Unused opening has ambiguous payment evidence; retained without refund inference.");opening.state="cancelled";_journal.Save();}
            if(opening.state=="cancelled") RefundCancelledEntry(opening);
        }
    }
}
