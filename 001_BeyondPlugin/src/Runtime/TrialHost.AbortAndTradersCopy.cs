/*
 * Runs part of the host side of Beyond: teardown on dispose, admin difficulty changes, paid direct
 * travel to the trader refuge, and the per-tick preparation of island services with their
 * diagnostics. A direct trader visit starts in HandleDirectTrader, which writes a
 * TraderVisitAdmission and a recovery record to the journal and puts the member into refuge
 * membership with a 600-second transfer deadline. PrepareDirectTraderPayment then moves the
 * admission from preparing to paying by queuing an entry commerce operation, and
 * CompleteTraderPayment issues travel once that operation is done. CancelDirectTrader and
 * ReconcileTraderRefund undo the visit at any point, and the journal is saved after each state
 * change. TickPov6Island waits for the island rebuild and refuge support, picks one eligible
 * visitor, captures that visitor's origin together with the world and epoch, and prepares island
 * services there.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using Beyond.Core;
using Beyond.Plugin.Integration;
using Beyond.Plugin.World;

namespace Beyond.Plugin.Runtime
{
    internal sealed partial class TrialHost : IDisposable
    {
        /// <summary>
        /// Combines the trace's last recorded status with a live snapshot, so a console reader sees
        /// both the most recent stage outcome and the state that produced it.
        /// </summary>
        internal string IslandStatus => _islandTrace.Status + "\n" + IslandDiagnosticDetails;
        private string IslandDiagnosticDetails
        {
            get
            {
                // The snapshot reads ZNet.instance and the world helpers directly; any exception,
                // such as one thrown before a world is loaded, is turned into a one-line message
                // instead of breaking the status query.
                try
                {
                    // Groups members by the first guard they fail and sorts the groups by label.
                    // For example, two eligible visitors and one dead one give "eligible=2, player
                    // dead=1".
                    string visitors = _members.Count == 0 ? "none" : string.Join(", ", _members.Values
                        .GroupBy(IslandVisitorBlocker)
                        .OrderBy(group => group.Key, StringComparer.Ordinal)
                        .Select(group => group.Key + "=" + group.Count()));
                    bool localInside = Player.m_localPlayer != null && SharedTraderHubSpace.Contains(Player.m_localPlayer.transform.position);
                    return "Island host: reset=" + _world.Pov67IslandResetReady + "; refuge=" + _world.SharedHubReady
                        + "; members=" + _members.Count + "; local inside=" + localInside
                        + "; selected peer=" + _islandSelectedVisitor
                        + "; origin=" + (_pov6IslandOriginSet ? _pov6IslandOrigin.ToString("F1") : "not selected")
                        + "; stock level=" + _pov6IslandLevel + "; captured world=" + _pov6IslandContextWorld + "; captured epoch=" + _pov6IslandContextEpoch
                        + "\nIsland visitor checks (first failed guard): " + visitors + "\n" + _world.Pov6IslandServicesDiagnostic
                        + "\nIsland store: " + BeyondDataPaths.Root + "; world=" + ZNet.instance.GetWorldUID() + "; epoch=" + _world.Pov6IslandEpoch;
                }
                catch (Exception exception)
                {
                    return "Island diagnostic snapshot unavailable: " + exception.GetBaseException().Message;
                }
            }
        }

        public void Dispose()
        {
            // A second Dispose after shutdown has begun does nothing, so the releases below run at
            // most once.
            if (_shutdown.Started) return;
            // The fields are copied into locals because the first action passed to _shutdown.Run
            // sets them to null; the release lambdas capture these locals and can still dispose
            // the original objects.
            IEnumerator<string> completedFiles = _completedClearFiles;
            IEnumerator<string> closedFiles = _closedRiftFiles;
            NumberedShrineJournal shrineJournal = _entryShrineJournal;
            // Copied to an array so the per-session releases work from a fixed list; the final
            // release clears _sessions itself.
            Session[] sessionSnapshot = _sessions.Values.ToArray();
            List<(string Label, System.Action Release)> releases = new List<(string, System.Action)>
            {
                ("completed-clear enumeration", () => completedFiles?.Dispose()),
                ("closed-Rift enumeration", () => closedFiles?.Dispose()),
            };
            // Each session gets two releases: enemy and combat-effect cleanup first, then its
            // shrine buffs. The labels include the run so a logged failure names the session.
            foreach (Session session in sessionSnapshot)
            {
                releases.Add(("session " + session.Run, () =>
                {
                    // Skips sessions whose cleanup already ran elsewhere. The flag is set only
                    // after CleanupSequence.Run returns.
                    if (session.CleanupStarted) return;
                    CleanupSequence.Run(new System.Action[]
                    {
                        session.Enemies.Cleanup,
                        () => BeyondCombatEffects.Cleanup(session.Run, _world.ArenaAt(session.Slot, session.Floor)),
                    });
                    session.CleanupStarted = true;
                }));
                releases.Add(("shrine buffs " + session.Run, () => RiftShrineBuffs.Release(session.Run)));
            }
            releases.Add(("entry shrine journal", () => shrineJournal?.Dispose()));
            // Added last, so the maps are emptied only after every session and journal release has
            // been attempted.
            releases.Add(("transient host maps", () =>
            {
                _sessions.Clear();
                _members.Clear();
            }));
            _shutdown.Run(
            () =>
            {
                _completedClearFiles = null;
                _closedRiftFiles = null;
                _entryShrineJournal = null;
            },
            releases.ToArray(),
            (label, error) => _log.LogError("Beyond host " + label + " cleanup failed; remaining releases continue. " + error?.ToString()));
        }

        private void ChangeDifficulty(long sender, TrialRequest request)
        {
            // Refuses the change when no world is loaded or when BeyondDifficultyRules rejects the
            // sender's authority, the settings world the client saw, the current world UID, or the
            // requested preset.
            if (ZNet.instance?.GetWorld() == null || !BeyondDifficultyRules.AcceptChange(
                BeyondDifficultyAuthority.CanApply(sender), request.settingsWorld, ZNet.instance.GetWorldUID(), request.difficulty))
            {
                Tell(sender, L.Wire("Only server admins can change Beyond difficulty. Reopen Settings if the world changed."));
                return;
            }
            // The int from the request is cast straight to the preset enum; the range check is
            // left to AcceptChange above.
            _settings.Difficulty.Value = (BeyondDifficultyPreset)request.difficulty;
            // Resets the state timer so the SendStatesIfDue call below can push the new preset to
            // clients at once rather than on the next interval.
            _nextState = 0f;
            if (_world.Ready) SendStatesIfDue();
        }
        /// <summary>
        /// Matches on both the character and the run in the character's current recovery record, so
        /// an admission from an earlier run of the same character is not returned.
        /// </summary>
        private TraderVisitAdmission DirectAdmission(Member m) => _journal.Data.traderAdmissions.Find(a => a.character == m.Character && a.run == _journal.Find(m.Character)?.run);
        private static UnityEngine.Vector3 TraderOrigin(TraderVisitAdmission a) => new UnityEngine.Vector3(a.originX, a.originY, a.originZ);
        /// <summary>
        /// A payment is current only if an admission marks it as the current payment and a
        /// connected member of that character is in refuge membership with a hub record that
        /// carries the same payment id.
        /// </summary>
        private bool IsCurrentTraderPayment(string id) => _journal.Data.traderAdmissions
            .Any(a => a.payment == id && a.IsCurrentPayment && _members.Values.Any(m => m.Character == a.character && m.Membership == 3 && HubRecord(m)?.hubPayment == id));
        /// <summary>
        /// Calls Restart on every stored admission at host start and writes the journal once, and
        /// only if at least one state changed.
        /// </summary>
        private void InitializeTraderAdmissions()
        {
            bool changed = false;
            foreach (TraderVisitAdmission admission in _journal.Data.traderAdmissions)
            {
                string before = admission.state;
                admission.Restart();
                changed |= admission.state != before;
            }
            if (changed) _journal.Save(true);
        }
        /// <summary>
        /// Returns true when the request was a hub_cancel or hub_visit and has been handled,
        /// including rejections; false means another handler should look at it.
        /// </summary>
        private bool HandleDirectTrader(Member m, TrialRequest request, UnityEngine.Vector3 position, bool alive)
        {
            if (request.kind == "hub_cancel")
            {
                TraderVisitAdmission a = DirectAdmission(m);
                // A cancel is honoured only when the client quotes the admission's run and token
                // and Cancel reports a state change. Otherwise the request is absorbed without a
                // reply.
                if (a != null && request.run == a.run && request.preparation == a.token && a.Cancel())
                {
                    _journal.Save(true);
                    ReconcileTraderRefund(m);
                    Return(m);
                }
                return true;
            }
            if (request.kind != "hub_visit") return false;
            AcceptCharacter(m, request, false);
            // The client sends the bank revision and balance it showed to the player; any
            // difference means the quoted fee could be stale, so the player must review and retry.
            if (request.bankRevision != m.BankRevision || request.characterBalance != m.BankBalance)
                return RejectDirectTrader(m, "The saved balance changed. Review the current trader fee and retry.");
            if (!alive || !m.CharacterReady || !ShopAccess.CanVisit(m.Best)) return RejectDirectTrader(m, "Complete Trial before travelling directly to the trader.");
            // Rejects the visit when the member already has any other activity: a membership, an
            // owned session, a recovery record, a position outside the opening area, a pending
            // preparation or opening, a RiftWalk or Realm task, a bank block or pending bank
            // action, commerce in progress, or a coin-paid key opening that has not reached opened
            // or settled.
            if (m.Membership != 0 || Owned(m) != null || _journal.Find(m.Character) != null || !OpeningOutside(position) || _preparing?.Peer == m.Peer || _opening?.character == m.Character || Admission?.Opener == m.Character || BeyondPlugin.Instance?.RiftWalk?.BusyPeer(m.Peer) == true || BeyondPlugin.Instance?.Runtime?.Realm?.BusyPeer(m.Peer) == true || m.BankBlocked || CommerceBusy(m.Character) || Bank.Pending(m.Character) != null || _journal.Data.keyOpenings.Any(r => r.coinPayment && r.character == m.Character && r.state != "opened" && r.state != "settled"))
                return RejectDirectTrader(m, "Finish your current visit, portal opening or coin operation before travelling to the trader.");
            if (!_world.Pov67IslandResetReady) return RejectDirectTrader(m, Pov67AdmissionWait);
            if (!_initialFloorsClean) return RejectDirectTrader(m, "Beyond is preparing the floors and recovering interrupted runs. Retry shortly.");
            if (!_sharedHubReset.AdmissionReady) return RejectDirectTrader(m, _sharedHubReset.BlockedReason.Length > 0 ? "Trader refuge recovery is paused. " + _sharedHubReset.BlockedReason : "The trader refuge is preparing safe arrival. Retry shortly.");
            if (!_settings.AllowNewRuns.Value) return RejectDirectTrader(m, "New Beyond runs are disabled in the host config.");
            if (StartBlockReason.Length > 0) return RejectDirectTrader(m, StartBlockReason);
            if (UnityEngine.Time.unscaledTime < RetryStartsAfter) return RejectDirectTrader(m, "Beyond is recovering from an earlier error. Retry shortly.");
            // The visit floor is capped by the character's boss progression. For example, a
            // direct-visit floor of 5 with boss progression reaching floor 3 gives floor 3.
            int floor = Math.Min(ShopAccess.DirectVisitFloor(m.Best), ServerBossProgression.HighestFloor(m.NativeBossTier));
            // checked makes an overflowing fee throw rather than wrap. With floor 3 and 50 coins
            // per floor the fee is 150.
            int amount = checked(floor * _settings.EntryCoinsPerFloor.Value);
            if (floor < 1) return RejectDirectTrader(m, "Defeat Eikthyr with this character before direct trader travel.");
            // The client must have quoted exactly this floor and fee. The fresh state is sent
            // before the rejection so the retry can quote the new values.
            if (request.floor != floor || request.amount != amount)
            {
                SendState(m);
                return RejectDirectTrader(m, "Trader entry changed. Review the updated floor and fee, then retry.");
            }
            // Caps the stored admissions at 4096; older entries are not removed here, so new
            // visits stop until recovery reduces the count.
            if (_journal.Data.traderAdmissions.Count >= 4096) return RejectDirectTrader(m, "Unfinished trader visits need recovery before another visit. Existing payment evidence is retained.");
            // The run, the token and the payment each get their own new GUID in 32-hex-digit "N"
            // form; later checks match on all three, so they must not be reused between visits.
            TraderVisitAdmission admission = new TraderVisitAdmission { character = m.Character, epoch = m.CharacterEpoch, run = Guid.NewGuid().ToString("N"), token = Guid.NewGuid().ToString("N"), payment = Guid.NewGuid().ToString("N"), floor = floor, amount = amount, originX = position.x, originY = position.y, originZ = position.z };
            // Both schema requirements are raised before the admission is added, so the saved
            // journal is marked for the newer fields it now contains.
            _journal.RequireBalanceSchema();
            _journal.RequireNativeBossTraderSchema();
            _journal.Data.traderAdmissions.Add(admission);
            _journal.Track(m.Character, admission.run, position, 0, admission.floor, m.CharacterEpoch);
            RecoveryRecord r = _journal.Find(m.Character);
            // Marks the record as a hub visit with its award already issued, stores the payment id
            // and token used later to match commerce and support, and freezes the current shop
            // prices for the visit.
            r.sharedHub = true; r.hubRift = true; r.awardIssued = true; r.hubPayment = admission.payment; r.hubToken = admission.token; r.hubPrices = _settings.SnapshotShop(true);
            _journal.Save(true);
            _sharedHubReset.MarkUsed();
            // Enters refuge membership with no support token yet. The 600-second deadline is what
            // TickDirectTrader and CompleteTraderPayment use to cancel a stalled transfer.
            m.Membership = 3; m.SupportToken = ""; m.HubTravelIssued = false; m.Transactions.Clear(); m.ShopTransferDeadline = UnityEngine.Time.timeAsDouble + 600.0;
            // A stone lease held by this peer is released, since the member is now committed to
            // the trader visit.
            if (_stoneLease.Owner == m.Peer) _stoneLease.Release(m.Peer, _stoneLease.Token);
            _world.RequestSharedHub();
            SendState(m); Tell(m.Peer, L.Wire("Preparing the trader refuge. Payment follows once both sides are ready."));
            return true;
        }
        private bool PrepareDirectTraderPayment(Member m, RecoveryRecord r)
        {
            // Returns true to let the caller continue when the record has no direct payment or
            // travel has already been issued; false while payment is still in progress or has been
            // cancelled.
            if (r.hubPayment.Length == 0) return true;
            TraderVisitAdmission admission = DirectAdmission(m);
            if (admission == null) return false;
            if (admission.state == "issued" || admission.state == "arrived") return true;
            if (admission.state == "cancelled") return false;
            if (!_sharedHubReset.AdmissionReady || !_world.Pov67IslandResetReady) return false;
            // The player must still be connected, alive, near the recorded origin and on the same
            // character epoch; if any of these fails, the visit is cancelled before money moves.
            if (!TryPlayer(m.Peer, out _, out UnityEngine.Vector3 p, out bool alive) || !alive || !NearOpening(p, TraderOrigin(admission)) || m.CharacterEpoch != admission.epoch)
            {
                CancelDirectTrader(m, admission); return false;
            }
            if (admission.state == "preparing")
            {
                // The paying state is saved before the entry operation is queued, so after a
                // restart the journal shows a payment that may be in progress and the paying
                // branch can find its result.
                if (!admission.BeginPayment()) return false;
                _journal.Save(true);
                QueueCommerce(m, "entry", admission.amount, admission.floor, admission.run, admission.EntrySource, admission.payment);
            }
            else if (admission.state == "paying")
            {
                // Only a finished entry operation that matches every field of the admission, as
                // well as the current world, counts as proof of payment.
                CommerceOperation done = _journal.Data.commerce.Find(operation => operation.Valid && operation.id == admission.payment && operation.character == m.Character && operation.state == "done" && operation.kind == "entry" && operation.source == admission.EntrySource && operation.run == admission.run && operation.floor == admission.floor && operation.amount == admission.amount && operation.epoch == admission.epoch && operation.world == ZNet.instance.GetWorldUID());
                if (done != null) { CompleteTraderPayment(m, done); return false; }
            }
            SendState(m);
            ReconcileCommerce(m);
            return false;
        }
        private void CompleteTraderPayment(Member m, CommerceOperation operation)
        {
            // Finds the admission by payment id rather than by the current run, so a completion
            // that arrives late for a cancelled admission still goes to the refund path.
            TraderVisitAdmission admission = _journal.Data.traderAdmissions.Find(a => a.character == m.Character && a.payment == operation.id);
            if (admission == null) return;
            if (admission.state == "cancelled") { ReconcileTraderRefund(m); return; }
            if (admission.state == "issued" || admission.state == "arrived") return;
            if (!_sharedHubReset.AdmissionReady || !_world.Pov67IslandResetReady) return;
            RecoveryRecord r = HubRecord(m);
            // Travel is issued only if the member, the refuge and the player still match the paid
            // admission and the deadline has not passed; otherwise the paid visit is cancelled,
            // which queues a refund.
            if (r == null || r.run != admission.run || m.Membership != 3 || m.CharacterEpoch != admission.epoch || !_world.SharedHubReady || m.SupportToken != admission.token
                || UnityEngine.Time.timeAsDouble > m.ShopTransferDeadline || !TryPlayer(m.Peer, out _, out UnityEngine.Vector3 position, out bool alive)
                || !alive || !NearOpening(position, TraderOrigin(admission)))
            {
                CancelDirectTrader(m, admission); return;
            }
            // Issue returning false means the state did not advance, so nothing is saved or sent.
            if (!admission.Issue()) return;
            _journal.Save(true);
            SendState(m); SendSharedHubOrder(m);
        }
        private void CancelDirectTrader(Member m, TraderVisitAdmission a)
        {
            // Cancel returning false leaves the visit as it was, so repeated cancellation sends no
            // second message or refund.
            if (!a.Cancel()) return;
            _journal.Save(true);
            ReconcileTraderRefund(m);
            Return(m); Tell(m.Peer, L.Wire("Trader travel cancelled. Any confirmed payment is returned to its original sources; unresolved evidence is retained."));
        }
        private void ReconcileTraderRefund(Member m)
        {
            // This walks every cancelled admission of the character, not only the current one, so
            // refunds left over from older cancelled visits are queued too.
            foreach (TraderVisitAdmission a in _journal.Data.traderAdmissions.Where(x => x.character == m.Character && x.state == "cancelled"))
            {
                // Looks up the commerce operation by the admission's payment id. Operations marked
                // resetSuperseded are skipped.
                CommerceOperation owned = _journal.Data.commerce.Find(row => row.id == a.payment);
                if (owned != null && owned.resetSuperseded) continue;
                // A queued entry that never ran is declined, so no money moves; a done entry is
                // refunded with the same amount and its bank and carried parts.
                if (owned?.state == "queued") { owned.state = "declined"; _journal.Save(true); }
                if (owned?.state == "done") QueueCommerce(m, "refund", owned.amount, owned.floor, a.run, a.RefundSource, "", "", 0, owned.bankPart, owned.carriedPart);
            }
        }
        /// <summary>
        /// Returns true when it took an action on the member this tick (return or cancel), which
        /// tells the caller to stop processing that member.
        /// </summary>
        private bool TickDirectTrader(Member m, RecoveryRecord r, UnityEngine.Vector3 p, bool alive)
        {
            if (r.hubPayment.Length == 0) return false;
            TraderVisitAdmission a = DirectAdmission(m);
            if (a == null || a.state == "cancelled") { Return(m); return true; }
            if (a.state == "issued" || a.state == "arrived") return false;
            // While the refuge or island is not ready, a living player who stays near the origin
            // has the deadline pushed 600 seconds ahead, so waiting on the host does not cancel
            // the visit.
            if ((!_sharedHubReset.AdmissionReady || !_world.Pov67IslandResetReady) && alive && NearOpening(p, TraderOrigin(a))) { m.ShopTransferDeadline = UnityEngine.Time.timeAsDouble + 600.0; return true; }
            // Death, an expired deadline or leaving the origin cancels the visit, which also
            // queues the refund of any completed payment.
            if (!alive || UnityEngine.Time.timeAsDouble > m.ShopTransferDeadline || !NearOpening(p, TraderOrigin(a))) { CancelDirectTrader(m, a); return true; }
            return false;
        }
        private void LogEntryBlocked(string action, Member member, string reason)
        {
            // One shared 10-second throttle covers all actions, so a rejection burst logs only its
            // first reason while each player still gets a Tell.
            if (UnityEngine.Time.unscaledTime < _nextEntryBlockedLog) return;
            _nextEntryBlockedLog = UnityEngine.Time.unscaledTime + 10f;
            _log.LogWarning("Beyond entry blocked: action=" + action + "; reason=" + EntryDiagnosticText.Clean(reason)
                + "; startup=" + _startupStage + "; support=" + _world.Ready + "; floorsClean=" + _initialFloorsClean
                + "; allowNew=" + _settings.AllowNewRuns.Value + "; contentBlock=" + EntryDiagnosticText.Clean(StartBlockReason)
                + "; retrySeconds=" + Math.Max(0.0, Math.Ceiling(RetryStartsAfter - UnityEngine.Time.unscaledTime))
                + "; characterReady=" + member.CharacterReady + "; bankBlocked=" + member.BankBlocked
                + "; membership=" + member.Membership + "; highestClear=" + member.Best
                + "; personalBossTier=" + member.NativeBossTier + "; refuge={" + _sharedHubReset.DiagnosticStatus + "}. No new admission or payment authorized by this request.");
        }
        /// <summary>
        /// Returns true so that callers can return its result and mark the request as handled.
        /// </summary>
        private bool RejectDirectTrader(Member member, string reason) { LogEntryBlocked("direct-trader", member, reason); Tell(member.Peer, reason); return true; }
        private void LogIslandWarningSnapshot()
        {
            double now = UnityEngine.Time.unscaledTimeAsDouble;
            // Limits full snapshots to one every five seconds, even when several different
            // warnings arrive close together.
            if (now < _nextIslandWarningSnapshot) return;
            _nextIslandWarningSnapshot = now + 5.0;
            try { _log.LogInfo(IslandStatus); } catch {
            }
        }
        /// <summary>
        /// Checks the same conditions, in the same order, as the visitor filter in TickPov6Island,
        /// but returns the label of the first one that fails, for the diagnostic grouping.
        /// </summary>
        private string IslandVisitorBlocker(Member member)
        {
            if (member.Membership != 3) return "not refuge membership";
            if (!member.CharacterReady) return "character loading";
            if (member.ResetEpoch.Length != 0) return "character reset pending";
            RecoveryRecord r = HubRecord(member);
            // Tells apart a character with no recovery record from one whose record exists but is
            // not accepted as a hub record.
            if (r == null) return _journal.Find(member.Character) != null ? "refuge record validation failed" : "journal record missing";
            if (r.character != member.Character) return "record character mismatch";
            if (r.hubDeparture.Length != 0) return "departure pending";
            if (member.SupportToken != r.hubToken) return "support token mismatch";
            if (r.epoch.Length != 0 && r.epoch != member.CharacterEpoch) return "character epoch mismatch";
            if (!TryPlayer(member.Peer, out string native, out _, out bool alive)) return "native player unavailable";
            if (!alive) return "player dead";
            return native == member.Character ? "eligible" : "native character mismatch";
        }
        private void TickPov6Island()
        {
            try
            {
                // Stage one: while the island reset is not ready, the world is asked to continue
                // it, given whether the refuge is idle. The tick ends unless that call completes
                // the reset.
                if (!_world.Pov67IslandResetReady)
                {
                    _world.MaintainPov67IslandReset(
                        Pov67IslandIdle(out string idleWait), idleWait);
                    if (!_world.Pov67IslandResetReady)
                    {
                        string wait = _world.Pov67IslandResetError;
                        // The last argument is true when there is no error text, so an ordinary
                        // wait is recorded differently from a reported error.
                        _islandTrace.Record("island rebuild", wait.Length == 0 ? "Island rebuild has not completed." : wait, wait.Length == 0);
                        // Logs the wait text only when it changes, so a long wait does not log
                        // every tick.
                        if (_pov67LastWait != wait)
                        {
                            _pov67LastWait = wait;
                            _log.LogWarning("Beyond island rebuild waits: " + wait);
                        }
                        return;
                    }
                }
                _pov67LastWait = "";
                // Stage two: refuge support must be ready before a visitor is chosen.
                if (!_world.SharedHubReady)
                {
                    string services = _world.SharedHubError;
                    _islandTrace.Record("refuge support", services.Length == 0 ? "Queued refuge support is not ready." : services, true);
                    return;
                }

                // Orders by peer id so the same visitor is chosen each tick when several qualify.
                Member visitor = _members.Values
                    .OrderBy(member => member.Peer)
                    .FirstOrDefault(member =>
                        member.Membership == 3
                        && member.CharacterReady
                        && member.ResetEpoch.Length == 0
                        && HubRecord(member) is RecoveryRecord row
                        && row.character == member.Character
                        && row.hubDeparture.Length == 0
                        && member.SupportToken == row.hubToken
                        && (row.epoch.Length == 0 || row.epoch == member.CharacterEpoch)
                        && TryPlayer(member.Peer, out string native, out _, out bool alive)
                        && alive
                        && native == member.Character);
                _islandSelectedVisitor = visitor?.Peer ?? 0;

                // Zero stands for no world here, and it also selects the blocked branch below.
                long world = ZNet.instance == null ? 0 : ZNet.instance.GetWorldUID();
                int epoch = _world.Pov6IslandEpoch;
                if (!IslandPreparationContext.Allows(
                    _pov6IslandOriginSet, visitor != null, _pov6IslandContextWorld, _pov6IslandContextEpoch, world, epoch))
                {
                    // A missing visitor alone is a normal wait. An origin already captured, no
                    // world, or an epoch that Pov6IslandIdentityRules does not recognise is
                    // reported as a blocked context.
                    if (_pov6IslandOriginSet || world == 0 || !Pov6IslandIdentityRules.KnownEpoch(epoch))
                    {
                        _islandTrace.Record("blocked", "The captured island preparation world or epoch no longer matches the current host.", false);
                        WarnPov6Island("Beyond island preparation is unavailable; records retained: The captured island preparation world or epoch no longer matches the current host.");
                    }
                    else
                    {
                        _islandTrace.Record(
                            "visitor", "No connected living visitor has matching refuge, character and support evidence.", true);
                    }
                    return;
                }

                // The origin, world and epoch are captured once, from the first accepted visitor,
                // and then reused; later visitors do not move the island's origin.
                if (!_pov6IslandOriginSet)
                {
                    _pov6IslandOrigin = HubRecord(visitor).origin;
                    _pov6IslandContextWorld = world;
                    _pov6IslandContextEpoch = epoch;
                    _pov6IslandOriginSet = true;
                }
                // The native level at the origin is re-read at most once per second, and at once
                // when no level is stored yet.
                if (_pov6IslandLevel == 0 || UnityEngine.Time.unscaledTime >= _pov6IslandNextLevel)
                {
                    _pov6IslandLevel = Pov6IslandServices.NativeLevelAt(_pov6IslandOrigin);
                    _pov6IslandNextLevel = UnityEngine.Time.unscaledTime + 1f;
                }
                _world.PreparePov6IslandServices(_pov6IslandOrigin, _pov6IslandLevel);
                string ready = _world.Pov6IslandServicesError;
                if (ready.Length != 0)
                {
                    _islandTrace.Record("blocked", ready, false);
                    WarnPov6Island("Beyond island service preparation is paused; native property/evidence retained: " + ready);
                }
                else if (_world.Pov6IslandServicesReady)
                {
                    _islandTrace.Record(
                        "ready", "All island services are prepared.", true);
                    // Clearing the last warning lets the same warning be logged again if
                    // preparation fails after a success.
                    _pov6IslandLastWarning = "";
                }
                else
                {
                    _islandTrace.Record(
                        "services", "Native service census or preparation is in progress.", true);
                }
            }
            catch (Exception exception)
            {
                string warning = exception.GetBaseException().Message;
                _islandTrace.Record("blocked", warning, false);
                WarnPov6Island("Beyond island preparation is unavailable; records retained: " + warning);
            }
        }
        private void WarnPov6Island(string warning)
        {
            // Identical consecutive warnings are dropped, which also stops them from triggering
            // snapshots.
            if (string.Equals(_pov6IslandLastWarning, warning, StringComparison.Ordinal))
            {
                return;
            }
            _pov6IslandLastWarning = warning;
            _log.LogWarning(warning);
            LogIslandWarningSnapshot();
        }
        private bool Pov67IslandIdle(out string reason)
        {
            // Set before each early return so the caller gets the reason for the first condition
            // that blocks the rebuild.
            reason = "The island rebuild waits for every visitor and pending arrival to leave the refuge.";
            if (HubOccupied()) return false;
            foreach (Member member in _members.Values)
            {
                RecoveryRecord row = HubRecord(member);
                if (row == null) continue;
                // A member blocks the rebuild if they have arrived, hold a retained hub recovery,
                // or have issued travel that has not yet timed out.
                if (row.hubArrived || RetainedHubRecovery(member, row) || member.HubTravelIssued && UnityEngine.Time.timeAsDouble <= member.ShopTransferDeadline)
                {
                    // Peers that are not ready are ignored, except the host's own UID, so a
                    // disconnected visitor cannot hold up the rebuild.
                    if (member.Peer != ZNet.GetUID() && ZNet.instance.GetPeer(member.Peer)?.IsReady() != true) continue;
                    return false;
                }
            }
            reason = "The island rebuild waits for the refuge's existing empty/grave cleanup to finish.";
            // When cleanup is done, the assignment clears reason and the expression is true;
            // otherwise the && stops early and the cleanup-wait reason is kept.
            return _sharedHubReset.Clean && (reason = "") == "";
        }
        /// <summary>
        /// Both authorizations share AuthorizeIslandPeer; the private-anvil purchase path passes
        /// true for its last argument.
        /// </summary>
        internal bool AuthorizePov6IslandPeer(long peer, ZDO actor) => AuthorizeIslandPeer(peer, actor, false);
        private bool AuthorizePrivateAnvilPurchasePeer(long peer, ZDO actor)
            => AuthorizeIslandPeer(peer, actor, true);
        internal void PublishMaps(long sequence)
        {
            if (Game.m_noMap) return;
            foreach (Session s in _sessions.Values)
            {
                // Only sessions on a real floor whose layout is ready publish a map.
                if (s.Floor < 1 || !_world.LayoutReady(s.Slot, s.Floor)) continue;
                List<VisitMapDot> dots = new List<VisitMapDot>(8);
                // Active floors send enemy targets; cleared idle floors send the shop marker;
                // every other phase publishes nothing.
                if (s.Attempt.Phase == FloorPhase.Active) s.Enemies.MapTargets(dots);
                else if (s.Attempt.Phase != FloorPhase.ClearedIdle) continue;
                if (s.Attempt.Phase == FloorPhase.ClearedIdle)
                {
                    // The gate is given relative to the arena origin, and the id ushort.MaxValue
                    // keeps the shop marker apart from the enemy dots.
                    UnityEngine.Vector3 gate = _world.ShopGateAt(s.Slot, s.Floor) - _world.ArenaAt(s.Slot, s.Floor);
                    dots.Add(new VisitMapDot(ushort.MaxValue, gate.x, gate.y, gate.z, VisitMapMark.Shop));
                }
                // The scope ties the frame to the world, floor, slot, run and support token, so a
                // client can drop frames that belong to another run.
                VisitMapFrame frame = new VisitMapFrame(new VisitMapScope(ZNet.instance.GetWorldUID(), s.Floor, s.Slot, s.Run, s.SupportToken, "0.128.1"), sequence, dots.ToArray());
                foreach (Member m in _members.Values)
                    if ((m.Membership == 2 || m.Membership == 5) && Owned(m) == s && m.SupportToken == s.SupportToken
                        && RealmPlayer(m.Peer, out string c, out UnityEngine.Vector3 pos, out bool a) && a && c == m.Character && _world.IsArena(pos, s.Slot, s.Floor))
                        _network.Map(m.Peer, frame);
            }
        }

        /// <summary>
        /// A run string that is not a 32-hex-digit "N" GUID always gives false.
        /// </summary>
        internal bool ActiveRun(string run) => Guid.TryParseExact(run, "N", out Guid guid) && _sessions.ContainsKey(guid);
        internal CommerceOperation CommerceCompleted(string id)
            => _journal.Data.commerce.FirstOrDefault(operation => operation.id == id && operation.state == "done" && operation.confirmed);
        internal void RequirePerformanceSchema() => _journal.RequirePerformanceSchema();

        /// <summary>
        /// The paused wording sends players to the refuge exit when the rebuild reports an error;
        /// otherwise the message says no fee is charged and to retry.
        /// </summary>
        private string Pov67AdmissionWait => _world.Pov67IslandResetError.Length > 0
            ? "Beyond's island rebuild is paused. Leave the refuge through its exit; the host console has details if it remains paused."
            : "Beyond is rebuilding its island services. No new entry fee is charged; try again shortly.";
    }
}
