/*
 * Runs the host side of aborting instance sessions, shutting the host down, and the direct
 * trader-refuge visit with its paid entry, plus rate-limited diagnostics and map frames for arena
 * players. A "hub_visit" request passes HandleDirectTrader's guards and is stored as a
 * TraderVisitAdmission and recovery record in the journal. PrepareDirectTraderPayment then moves
 * the admission from "preparing" to "paying" by queuing an entry commerce operation.
 * CompleteTraderPayment issues the visit once a matching "done" operation exists and the refuge is
 * ready. Any failed check along the way goes through CancelDirectTrader, which refunds confirmed
 * payments through ReconcileTraderRefund and returns the member. Every admission state change is
 * saved durably to the journal before the player is told or moved.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Beyond.Core;
using Beyond.Plugin.Integration;
using Beyond.Plugin.World;
using UnityEngine;

namespace Beyond.Plugin.Runtime
{
    internal sealed partial class TrialHost : IDisposable
    {
        /// <summary>
        /// The attempt is aborted and enemies are cleaned up on every call. Returning members is
        /// throttled: it runs at most once per 2 seconds of unscaled time, tracked per session in
        /// NextReturnRetry, so repeated aborts do not resend returns and notices each frame.
        /// </summary>
        private void Abort(Session session, string reason)
        {
            session.Attempt.Abort();
            if (Time.unscaledTime >= session.NextReturnRetry)
            {
                session.NextReturnRetry = Time.unscaledTime + 2f;
                // Targets participants plus members whose Membership is 4. A failure for one
                // member only logs a warning and does not stop the others.
                InstanceRecoveryWork.Continue(Members(session).Where((Member m) => IsParticipant(m) || m.Membership == 4).ToArray(), delegate(Member member)
                {
                    Return(member);
                    Tell(member.Peer, reason);
                }, delegate(Member member, Exception error)
                {
                    _log.LogWarning((object)("Beyond return for " + member.Character + " will retry; other participants continue: " + ((error != null) ? error.ToString() : null)));
                });
            }
            CleanupEnemies(session);
        }

        /// <summary>
        /// Keeps a failing release from escaping into Fail's per-session callback, so the session's
        /// abort still counts as done and only a warning is logged.
        /// </summary>
        private void TryReleaseIfEmpty(Session session)
        {
            try
            {
                ReleaseIfEmpty(session);
            }
            catch (Exception ex)
            {
                _log.LogWarning((object)("Beyond retained instance " + session.Run + " support for recovery; other instances continue: " + ((ex != null) ? ex.ToString() : null)));
            }
        }

        /// <summary>
        /// Iterates a copied array of sessions rather than the live dictionary. Each session is
        /// aborted, then released if empty. The notice is stored after all sessions have been
        /// handled.
        /// </summary>
        public void Fail(string reason)
        {
            InstanceRecoveryWork.Continue(_sessions.Values.ToArray(), delegate(Session session)
            {
                Abort(session, reason);
                TryReleaseIfEmpty(session);
            }, delegate(Session session, Exception error)
            {
                _log.LogWarning((object)("Beyond instance " + session.Run + " recovery will retry; remaining parties continue: " + ((error != null) ? error.ToString() : null)));
            });
            _notice = reason;
        }

        private void Tell(long peer, string message)
        {
            _network.Order(peer, new TrialOrder
            {
                kind = "notice",
                message = L.BoundWire(L.Wire(message), 4096)
            });
        }

        /// <summary>
        /// Announces at most once per member, because of ReadyAnnounced. The flag is set only when
        /// every gate is open, so a member refused now can still be told on a later call.
        /// </summary>
        private void AnnounceReady(Member member)
        {
            if (!member.ReadyAnnounced && _recovery.ScanComplete && _settings.AllowNewRuns.Value && StartBlockReason.Length <= 0 && !(Time.unscaledTime < RetryStartsAfter) && _pov.CanStart)
            {
                member.ReadyAnnounced = true;
                Tell(member.Peer, L.Wire("Beyond is ready."));
            }
        }

        /// <summary>
        /// Resolves a peer to a player ID string, position and alive flag. The host's own peer is
        /// read from Player.m_localPlayer, and remote peers from their character ZDO. The outputs
        /// are reset first, so a false result always leaves "", Vector3.zero and false. A player ID
        /// of 0 counts as no player.
        /// </summary>
        private static bool TryPlayer(long peer, out string character, out Vector3 position, out bool alive)
        {
            character = "";
            position = Vector3.zero;
            alive = false;
            Player localPlayer = Player.m_localPlayer;
            if (peer == ZNet.GetUID())
            {
                if (localPlayer == null || localPlayer.GetPlayerID() == 0L)
                {
                    return false;
                }
                character = localPlayer.GetPlayerID().ToString(CultureInfo.InvariantCulture);
                position = ((Component)localPlayer).transform.position;
                alive = !((Character)localPlayer).IsDead();
                return true;
            }
            ZNetPeer peer2 = ZNet.instance.GetPeer(peer);
            if (peer2 == null || !peer2.IsReady() || ZDOMan.instance == null)
            {
                return false;
            }
            ZDO zDO = ZDOMan.instance.GetZDO(peer2.m_characterID);
            if (zDO == null)
            {
                return false;
            }
            long @long = zDO.GetLong(ZDOVars.s_playerID, 0L);
            if (@long == 0L)
            {
                return false;
            }
            character = @long.ToString(CultureInfo.InvariantCulture);
            position = zDO.GetPosition();
            // If the ZDO has no health value, the default of 1 is used, so the player counts as
            // alive.
            alive = zDO.GetFloat(ZDOVars.s_health, 1f) > 0f;
            return true;
        }

        /// <summary>
        /// Runs only once, guarded by _shutdown.Started. Each release is a labelled step, so a
        /// failure is logged under its label and the remaining steps still run. The order is:
        /// enumerators, then cleanup and shrine-buff release for each session, then the shrine
        /// journal, and clearing the maps last.
        /// </summary>
        public void Dispose()
        {
            if (_shutdown.Started)
            {
                return;
            }
            // The current references are captured into locals, so the step delegates dispose these
            // exact instances no matter when the fields are set to null.
            IEnumerator<string> completedFiles = _completedClearFiles;
            IEnumerator<string> closedFiles = _closedRiftFiles;
            NumberedShrineJournal shrineJournal = _entryShrineJournal;
            Session[] instanceSessions = _sessions.Values.ToArray();
            List<(string, Action)> steps = new List<(string, Action)>
            {
                ("completed-clear enumeration", delegate
                {
                    completedFiles?.Dispose();
                }),
                ("closed-Rift enumeration", delegate
                {
                    closedFiles?.Dispose();
                })
            };
            Session[] array = instanceSessions;
            foreach (Session session in array)
            {
                steps.Add(("session " + session.Run, delegate
                {
                    session.NextCleanupRetry = 0f;
                    // A false cleanup result becomes an exception, so the shutdown error callback
                    // logs it under this session's label.
                    if (!CleanupEnemies(session))
                    {
                        throw new InvalidOperationException("Instance cleanup remains unfinished; exact native recovery evidence retained.");
                    }
                }));
                steps.Add(("shrine buffs " + session.Run, delegate
                {
                    RiftShrineBuffs.Release(session.Run);
                }));
            }
            steps.Add(("entry shrine journal", delegate
            {
                shrineJournal?.Dispose();
            }));
            steps.Add(("transient host maps", delegate
            {
                _sessions.Clear();
                _members.Clear();
            }));
            _shutdown.Run(delegate
            {
                _completedClearFiles = null;
                _closedRiftFiles = null;
                _entryShrineJournal = null;
            }, steps.ToArray(), delegate(string label, Exception error)
            {
                _log.LogError((object)("Beyond host " + label + " cleanup failed; remaining releases continue. " + ((error != null) ? error.ToString() : null)));
            });
        }

        /// <summary>
        /// Rejects the request when no world is loaded or the rules refuse it. The rules receive
        /// the sender's authority, the world the request's settings came from, and the current
        /// world UID, so a request built for another world is refused.
        /// </summary>
        private void ChangeDifficulty(long sender, TrialRequest request)
        {
            if (ZNet.instance?.GetWorld() == null || !BeyondDifficultyRules.AcceptChange(BeyondDifficultyAuthority.CanApply(sender), request.settingsWorld, ZNet.instance.GetWorldUID(), request.difficulty))
            {
                Tell(sender, L.Wire("Only server admins can change Beyond difficulty. Reopen Settings if the world changed."));
                return;
            }
            _settings.Difficulty.Value = (BeyondDifficultyPreset)request.difficulty;
            // States are sent now only when the world is ready. Otherwise the zeroed _nextState is
            // left for a later due check.
            _nextState = 0f;
            if (_world.Ready)
            {
                SendStatesIfDue();
            }
        }

        /// <summary>
        /// Matches an admission to the run of the character's current recovery record. With no
        /// record, the run compared is null, and admissions created here always carry a GUID run,
        /// so no admission matches and the result is null.
        /// </summary>
        private TraderVisitAdmission DirectAdmission(Member m)
        {
            return _journal.Data.traderAdmissions.Find((TraderVisitAdmission a) => a.character == m.Character && a.run == _journal.Find(m.Character)?.run);
        }

        private static Vector3 TraderOrigin(TraderVisitAdmission a)
        {
            return new Vector3(a.originX, a.originY, a.originZ);
        }

        /// <summary>
        /// A payment counts as current only when its admission reports IsCurrentPayment and a
        /// member with that character, Membership 3 and a hub record with the same hubPayment
        /// exists.
        /// </summary>
        private bool IsCurrentTraderPayment(string id)
        {
            return _journal.Data.traderAdmissions.Any((TraderVisitAdmission a) => a.payment == id && a.IsCurrentPayment && _members.Values.Any((Member m) => m.Character == a.character && m.Membership == 3 && HubRecord(m)?.hubPayment == id));
        }

        /// <summary>
        /// Calls Restart on every stored admission and compares the state string before and after.
        /// The journal is written only if at least one state changed.
        /// </summary>
        private void InitializeTraderAdmissions()
        {
            bool flag = false;
            foreach (TraderVisitAdmission traderAdmission in _journal.Data.traderAdmissions)
            {
                string state = traderAdmission.state;
                traderAdmission.Restart();
                flag |= traderAdmission.state != state;
            }
            if (flag)
            {
                _journal.Save(durable: true);
            }
        }

        /// <summary>
        /// Returns true whenever the request was a trader request, including rejections and a
        /// cancel that did nothing. It returns false only for other kinds, which the caller handles
        /// elsewhere.
        /// </summary>
        private bool HandleDirectTrader(Member m, TrialRequest request, Vector3 position, bool alive)
        {
            if (request.kind == "hub_cancel")
            {
                TraderVisitAdmission traderVisitAdmission = DirectAdmission(m);
                // Cancelling needs both the run and the preparation token to match, so an old
                // client message cannot cancel a newer visit.
                if (traderVisitAdmission != null && request.run == traderVisitAdmission.run && request.preparation == traderVisitAdmission.token && traderVisitAdmission.Cancel())
                {
                    _journal.Save(durable: true);
                    ReconcileTraderRefund(m);
                    Return(m);
                }
                return true;
            }
            if (request.kind != "hub_visit")
            {
                return false;
            }
            AcceptCharacter(m, request, recoverProgress: false);
            // The client sends the bank revision and balance it showed with the fee. Any
            // difference means the player confirmed stale numbers.
            if (request.bankRevision != m.BankRevision || request.characterBalance != m.BankBalance)
            {
                return RejectDirectTrader(m, "The saved balance changed. Review the current trader fee and retry.");
            }
            if (!alive || !m.CharacterReady || !ShopAccess.CanVisit(m.Best))
            {
                return RejectDirectTrader(m, "Complete Trial before travelling directly to the trader.");
            }
            // Any other activity for this character or peer blocks the visit. This covers
            // membership, an owned session, a journal record, a portal being prepared or opened,
            // other walkers, a bank or commerce operation, or a coin-paid key opening not yet
            // "opened" or "settled".
            bool busy = m.Membership != 0 || Owned(m) != null || _journal.Find(m.Character) != null || !OpeningOutside(position) || _preparing?.Peer == m.Peer || _opening?.character == m.Character || Admission?.Opener == m.Character
                || (BeyondPlugin.Instance?.RiftWalk?.BusyPeer(m.Peer) ?? false)
                || (BeyondPlugin.Instance?.Runtime?.Realm?.BusyPeer(m.Peer) ?? false)
                || m.BankBlocked || CommerceBusy(m.Character) || Bank.Pending(m.Character) != null
                || _journal.Data.keyOpenings.Any((KeyOpeningRecord r) => r.coinPayment && r.character == m.Character && r.state != "opened" && r.state != "settled");
            if (busy)
            {
                return RejectDirectTrader(m, "Finish your current visit, portal opening or coin operation before travelling to the trader.");
            }
            if (!_world.Pov67IslandResetReady)
            {
                return RejectDirectTrader(m, Pov67AdmissionWait);
            }
            if (!_recovery.ScanComplete)
            {
                return RejectDirectTrader(m, "Beyond is checking interrupted runs before new admission. Retry shortly.");
            }
            if (_recovery.PendingAt(SharedTraderHubSpace.Contains))
            {
                return RejectDirectTrader(m, "The trader refuge is finishing its own interrupted actor recovery. Retry shortly.");
            }
            if (!_sharedHubReset.AdmissionReady)
            {
                return RejectDirectTrader(m, (_sharedHubReset.BlockedReason.Length > 0) ? ("Trader refuge recovery is paused. " + _sharedHubReset.BlockedReason) : "The trader refuge is preparing safe arrival. Retry shortly.");
            }
            if (!_settings.AllowNewRuns.Value)
            {
                return RejectDirectTrader(m, "New Beyond runs are disabled in the host config.");
            }
            if (StartBlockReason.Length > 0)
            {
                return RejectDirectTrader(m, StartBlockReason);
            }
            if (Time.unscaledTime < RetryStartsAfter)
            {
                return RejectDirectTrader(m, "Beyond is recovering from an earlier error. Retry shortly.");
            }
            // The floor is the lower of the shop's direct-visit floor and the highest boss floor,
            // and the fee is floor times EntryCoinsPerFloor, with checked overflow. For example,
            // floors 5 and 3 with 40 coins per floor give floor 3 and a fee of 120. A floor below
            // 1 is rejected after the fee is computed.
            int num = Math.Min(ShopAccess.DirectVisitFloor(m.Best), ServerBossProgression.HighestFloor(m.NativeBossTier));
            int num2 = checked(num * _settings.EntryCoinsPerFloor.Value);
            if (num < 1)
            {
                return RejectDirectTrader(m, "Defeat Eikthyr with this character before direct trader travel.");
            }
            // The client must echo the exact floor and fee. On a mismatch, fresh state is sent
            // first so the player sees the corrected values.
            if (request.floor != num || request.amount != num2)
            {
                SendState(m);
                return RejectDirectTrader(m, "Trader entry changed. Review the updated floor and fee, then retry.");
            }
            // No more than 4096 admission records are kept. Further visits are refused until
            // earlier ones are resolved.
            if (_journal.Data.traderAdmissions.Count >= 4096)
            {
                return RejectDirectTrader(m, "Unfinished trader visits need recovery before another visit. Existing payment evidence is retained.");
            }
            // Run, token and payment are three separate GUIDs in "N" form, which is 32 hex digits.
            // The origin is stored because later steps cancel the visit if the player moves away
            // from it.
            TraderVisitAdmission item = new TraderVisitAdmission
            {
                character = m.Character,
                epoch = m.CharacterEpoch,
                run = Guid.NewGuid().ToString("N"),
                token = Guid.NewGuid().ToString("N"),
                payment = Guid.NewGuid().ToString("N"),
                floor = num,
                amount = num2,
                originX = position.x,
                originY = position.y,
                originZ = position.z
            };
            // Both schema requirements are applied before the new admission and record are
            // written.
            _journal.RequireBalanceSchema();
            _journal.RequireNativeBossTraderSchema();
            _journal.Data.traderAdmissions.Add(item);
            _journal.Track(m.Character, item.run, position, 0, item.floor, m.CharacterEpoch);
            RecoveryRecord recoveryRecord = _journal.Find(m.Character);
            // The recovery record is marked as a shared-hub visit and holds the payment id, token
            // and a price snapshot. These fields are what HubRecord, IsCurrentTraderPayment and
            // IslandVisitorBlocker check later.
            recoveryRecord.sharedHub = true;
            recoveryRecord.hubRift = true;
            recoveryRecord.awardIssued = true;
            recoveryRecord.hubPayment = item.payment;
            recoveryRecord.hubToken = item.token;
            recoveryRecord.hubPrices = _settings.SnapshotShop(includeNativeBossStock: true);
            // Saved durably before the in-memory member changes, so a restart finds the admission
            // even if the steps below never run.
            _journal.Save(durable: true);
            _sharedHubReset.MarkUsed();
            m.Membership = 3;
            m.SupportToken = "";
            m.HubTravelIssued = false;
            m.Transactions.Clear();
            // Gives the player 600 seconds of game time to reach payment and transfer.
            // TickDirectTrader extends this only while the refuge is not ready.
            m.ShopTransferDeadline = Time.timeAsDouble + 600.0;
            // A stone lease held by this peer is released, because the member now belongs to the
            // refuge visit.
            if (_stoneLease.Owner == m.Peer)
            {
                _stoneLease.Release(m.Peer, _stoneLease.Token);
            }
            _world.RequestSharedHub();
            SendState(m);
            Tell(m.Peer, L.Wire("Preparing the trader refuge. Payment follows once both sides are ready."));
            return true;
        }

        /// <summary>
        /// Returns true only when the record has no hub payment or the admission is already
        /// "issued" or "arrived". False means payment is not finished yet, or the visit was
        /// cancelled here.
        /// </summary>
        private bool PrepareDirectTraderPayment(Member m, RecoveryRecord r)
        {
            if (r.hubPayment.Length <= 0)
            {
                return true;
            }
            TraderVisitAdmission traderVisitAdmission = DirectAdmission(m);
            if (traderVisitAdmission == null)
            {
                return false;
            }
            if (traderVisitAdmission.state == "issued" || traderVisitAdmission.state == "arrived")
            {
                return true;
            }
            if (traderVisitAdmission.state == "cancelled")
            {
                return false;
            }
            if (!_sharedHubReset.AdmissionReady || !_world.Pov67IslandResetReady)
            {
                return false;
            }
            // The player must be found, alive, near the stored origin and on the same character
            // epoch. Otherwise the visit is cancelled and any confirmed payment is refunded.
            if (!TryPlayer(m.Peer, out var _, out Vector3 position, out var alive) || !alive || !NearOpening(position, TraderOrigin(traderVisitAdmission)) || m.CharacterEpoch != traderVisitAdmission.epoch)
            {
                CancelDirectTrader(m, traderVisitAdmission);
                return false;
            }
            if (traderVisitAdmission.state == "preparing")
            {
                // BeginPayment moves "preparing" to "paying". The journal is saved before the
                // entry charge is queued, so the charge is never queued for an admission that a
                // restart would still see as preparing.
                if (!traderVisitAdmission.BeginPayment())
                {
                    return false;
                }
                _journal.Save(durable: true);
                QueueCommerce(m, "entry", traderVisitAdmission.amount, traderVisitAdmission.floor, traderVisitAdmission.run, traderVisitAdmission.EntrySource, traderVisitAdmission.payment, "", 0, 0, 0, null);
            }
            else if (traderVisitAdmission.state == "paying")
            {
                // A completed entry charge is accepted only if every field matches the admission
                // and the current world UID, so an operation from another run, epoch or world
                // cannot issue this visit.
                CommerceOperation commerceOperation = _journal.Data.commerce.Find((CommerceOperation o) => o.Valid && o.id == traderVisitAdmission.payment && o.character == m.Character && o.state == "done" && o.kind == "entry" && o.source == traderVisitAdmission.EntrySource && o.run == traderVisitAdmission.run && o.floor == traderVisitAdmission.floor && o.amount == traderVisitAdmission.amount && o.epoch == traderVisitAdmission.epoch && o.world == ZNet.instance.GetWorldUID());
                if (commerceOperation != null)
                {
                    CompleteTraderPayment(m, commerceOperation);
                    return false;
                }
            }
            // Reached when payment is queued or still pending, so the client gets fresh state and
            // commerce is reconciled again.
            SendState(m);
            ReconcileCommerce(m);
            return false;
        }

        /// <summary>
        /// Issues the visit when its entry payment is done. Repeated calls are harmless: a
        /// cancelled admission only refunds, an issued or arrived one is left as is, and if the
        /// refuge is not ready the admission stays in "paying" for a later call.
        /// </summary>
        private void CompleteTraderPayment(Member m, CommerceOperation op)
        {
            TraderVisitAdmission traderVisitAdmission = _journal.Data.traderAdmissions.Find((TraderVisitAdmission a) => a.character == m.Character && a.payment == op.id);
            if (traderVisitAdmission == null)
            {
                return;
            }
            if (traderVisitAdmission.state == "cancelled")
            {
                ReconcileTraderRefund(m);
                return;
            }
            if (traderVisitAdmission.state == "issued" || traderVisitAdmission.state == "arrived")
            {
                return;
            }
            if (!_sharedHubReset.AdmissionReady || !_world.Pov67IslandResetReady)
            {
                return;
            }
            RecoveryRecord recoveryRecord = HubRecord(m);
            // HandleDirectTrader clears SupportToken on admission, so this check passes only once
            // it equals the admission token. The deadline is in Time.timeAsDouble, like the one
            // set at admission.
            if (recoveryRecord == null || recoveryRecord.run != traderVisitAdmission.run || m.Membership != 3 || m.CharacterEpoch != traderVisitAdmission.epoch || !_world.SharedHubReady || m.SupportToken != traderVisitAdmission.token || Time.timeAsDouble > m.ShopTransferDeadline || !TryPlayer(m.Peer, out var _, out var position, out var alive) || !alive || !NearOpening(position, TraderOrigin(traderVisitAdmission)))
            {
                CancelDirectTrader(m, traderVisitAdmission);
            }
            else
            {
                // Issue returns whether the state changed. Only then is the journal saved and the
                // hub order sent, so an order is sent once per admission.
                if (traderVisitAdmission.Issue())
                {
                    _journal.Save(durable: true);
                    SendState(m);
                    SendSharedHubOrder(m);
                }
            }
        }

        /// <summary>
        /// Acts only when Cancel reports a change. Cancelling an already cancelled admission
        /// neither refunds nor notifies again.
        /// </summary>
        private void CancelDirectTrader(Member m, TraderVisitAdmission a)
        {
            if (a.Cancel())
            {
                _journal.Save(durable: true);
                ReconcileTraderRefund(m);
                Return(m);
                Tell(m.Peer, L.Wire("Trader travel cancelled. Any confirmed payment is returned to its original sources; unresolved evidence is retained."));
            }
        }

        /// <summary>
        /// Looks at cancelled admissions that have a payment id and are not released. It finds
        /// their entry operation by the same full field match used for completion, in state "done"
        /// or "queued", and skips operations marked resetSuperseded.
        /// </summary>
        private void ReconcileTraderRefund(Member m)
        {
            foreach (TraderVisitAdmission item2 in _journal.Data.traderAdmissions.Where((TraderVisitAdmission a) => a.character == m.Character && a.state == "cancelled" && !string.IsNullOrEmpty(a.payment) && !a.released))
            {
                CommerceOperation item = _journal.Data.commerce.Find((CommerceOperation o) => o.Valid && o.id == item2.payment && o.character == m.Character && o.kind == "entry" && o.source == item2.EntrySource && o.run == item2.run && o.floor == item2.floor && o.amount == item2.amount && o.epoch == item2.epoch && o.world == ZNet.instance.GetWorldUID() && (o.state == "done" || o.state == "queued"));
                if (item == null || item.resetSuperseded)
                {
                    continue;
                }
                // A charge that is still queued is declined and saved. Its state is then no longer
                // "done", so no refund is queued for it.
                if (item.state == "queued")
                {
                    item.state = "declined";
                    _journal.Save(durable: true);
                }
                // Only a done charge is refunded. The refund keeps the charge's split between bank
                // and carried parts.
                if (!(item.state != "done"))
                {
                    QueueCommerce(m, "refund", item.amount, item.floor, item2.run, item2.RefundSource, "", "", 0, item.bankPart, item.carriedPart, null);
                }
            }
        }

        /// <summary>
        /// Returns true when this tick handled the member by returning, holding or cancelling them.
        /// It returns false for records that are not direct trader visits and for visits already
        /// issued or arrived.
        /// </summary>
        private bool TickDirectTrader(Member m, RecoveryRecord r, Vector3 p, bool alive)
        {
            if (r.hubPayment.Length <= 0)
            {
                return false;
            }
            TraderVisitAdmission traderVisitAdmission = DirectAdmission(m);
            if (traderVisitAdmission == null || traderVisitAdmission.state == "cancelled")
            {
                Return(m);
                return true;
            }
            if (traderVisitAdmission.state == "issued" || traderVisitAdmission.state == "arrived")
            {
                return false;
            }
            // While the refuge or island reset is not ready, a live player who stays near the
            // origin keeps the visit. The deadline is pushed 600 seconds ahead, so waiting on the
            // host does not cancel the visit.
            if (((!_sharedHubReset.AdmissionReady || !_world.Pov67IslandResetReady) & alive) && NearOpening(p, TraderOrigin(traderVisitAdmission)))
            {
                m.ShopTransferDeadline = Time.timeAsDouble + 600.0;
                return true;
            }
            // Otherwise the visit is cancelled when the player is dead, past the deadline or away
            // from the origin.
            if (!alive || Time.timeAsDouble > m.ShopTransferDeadline || !NearOpening(p, TraderOrigin(traderVisitAdmission)))
            {
                CancelDirectTrader(m, traderVisitAdmission);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Logs at most once per 10 seconds of unscaled time. The retry wait is rounded up and
        /// never negative: a retry at 12.3 with the time at 10 is reported as 3.
        /// </summary>
        private void LogEntryBlocked(string action, Member member, string reason)
        {
            if (!(Time.unscaledTime < _nextEntryBlockedLog))
            {
                _nextEntryBlockedLog = Time.unscaledTime + 10f;
                double value = Math.Max(0.0, Math.Ceiling(RetryStartsAfter - Time.unscaledTime));
                _log.LogWarning(string.Format("Beyond entry blocked: action={0}; reason={1}; startup={2}; support={3}; floorChecksQueued={4}; allowNew={5}; contentBlock={6}; retrySeconds={7}; characterReady={8}; bankBlocked={9}; membership={10}; highestClear={11}; personalBossTier={12}; refuge={{{13}}}. No new admission or payment authorized by this request.", action, EntryDiagnosticText.Clean(reason), _startupStage, _world.Ready, _initialFloorChecksQueued, _settings.AllowNewRuns.Value, EntryDiagnosticText.Clean(StartBlockReason), value, member.CharacterReady, member.BankBlocked, member.Membership, member.Best, member.NativeBossTier, _sharedHubReset.DiagnosticStatus));
            }
        }

        /// <summary>
        /// Always returns true, so HandleDirectTrader reports the request as handled.
        /// </summary>
        private bool RejectDirectTrader(Member member, string reason)
        {
            LogEntryBlocked("direct-trader", member, reason);
            Tell(member.Peer, reason);
            return true;
        }

        internal string IslandStatus => _islandTrace.Status + "\n" + IslandDiagnosticDetails;

        /// <summary>
        /// Groups members by the first check that fails for them and sorts the group names
        /// ordinally, for example "eligible=2, player dead=1". Any exception while building the
        /// text is turned into a one-line message.
        /// </summary>
        private string IslandDiagnosticDetails
        {
            get
            {
                try
                {
                    string text = ((_members.Count != 0) ? string.Join(", ", _members.Values.GroupBy(IslandVisitorBlocker).OrderBy((IGrouping<string, Member> group) => group.Key, StringComparer.Ordinal).Select((IGrouping<string, Member> group) => group.Key + "=" + group.Count().ToString())) : "none");
                    bool num = Player.m_localPlayer != null && SharedTraderHubSpace.Contains(((Component)Player.m_localPlayer).transform.position);
                    return "Island host: reset=" + _world.Pov67IslandResetReady+ "; refuge=" + _world.SharedHubReady+ "; members=" + _members.Count + "; local inside=" + num + "; selected peer=" + _islandSelectedVisitor + "; origin=" + (_pov6IslandOriginSet ? _pov6IslandOrigin.ToString("F1") : "not selected") + "; stock level=" + _pov6IslandLevel + "; captured world=" + _pov6IslandContextWorld + "; captured epoch=" + _pov6IslandContextEpoch + "\nIsland visitor checks (first failed guard): " + text + "\n" + _world.Pov6IslandServicesDiagnostic + "\n" + _sharedHubReset.DiagnosticStatus + "\nIsland store: " + BeyondDataPaths.Root + "; world=" + ZNet.instance.GetWorldUID()+ "; epoch=" + _world.Pov6IslandEpoch;
                }
                catch (Exception ex)
                {
                    return "Island diagnostic snapshot unavailable: " + ex.GetBaseException().Message;
                }
            }
        }

        /// <summary>
        /// Logs at most every 5 seconds. Exceptions from building or logging the status are
        /// swallowed.
        /// </summary>
        private void LogIslandWarningSnapshot()
        {
            double unscaledTimeAsDouble = Time.unscaledTimeAsDouble;
            if (!(unscaledTimeAsDouble < _nextIslandWarningSnapshot))
            {
                _nextIslandWarningSnapshot = unscaledTimeAsDouble + 5.0;
                try
                {
                    _log.LogInfo((object)IslandStatus);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// The checks run in a fixed order and the first failure is returned, so later checks are
        /// reported only for members who pass all earlier ones.
        /// </summary>
        private string IslandVisitorBlocker(Member member)
        {
            if (member.Membership != 3)
            {
                return "not refuge membership";
            }
            if (!member.CharacterReady)
            {
                return "character loading";
            }
            if (member.ResetEpoch.Length != 0)
            {
                return "character reset pending";
            }
            // When HubRecord returns null, the journal is checked to tell a missing record apart
            // from one that exists but fails validation.
            RecoveryRecord recoveryRecord = HubRecord(member);
            if (recoveryRecord == null)
            {
                if (_journal.Find(member.Character) == null)
                {
                    return "journal record missing";
                }
                return "refuge record validation failed";
            }
            if (recoveryRecord.character != member.Character)
            {
                return "record character mismatch";
            }
            if (recoveryRecord.hubDeparture.Length != 0)
            {
                return "departure pending";
            }
            if (member.SupportToken != recoveryRecord.hubToken)
            {
                return "support token mismatch";
            }
            // An empty epoch on the record skips the epoch comparison.
            if (recoveryRecord.epoch.Length != 0 && recoveryRecord.epoch != member.CharacterEpoch)
            {
                return "character epoch mismatch";
            }
            if (!TryPlayer(member.Peer, out var character, out var position, out var alive))
            {
                return "native player unavailable";
            }
            if (!alive)
            {
                return "player dead";
            }
            if (character != member.Character)
            {
                return "native character mismatch";
            }
            return "eligible";
        }

        /// <summary>
        /// Builds one frame per session whose floor is at least 1 and whose layout is ready. A
        /// session in Trial gets enemy dots, a Cleared session gets a gate dot, and sessions in any
        /// other phase send nothing.
        /// </summary>
        internal void PublishMaps(long sequence)
        {
            if (Game.m_noMap)
            {
                return;
            }
            foreach (Session value in _sessions.Values)
            {
                if (value.Floor < 1 || !_world.LayoutReady(value.Slot, value.Floor))
                {
                    continue;
                }
                List<VisitMapDot> list = new List<VisitMapDot>(8);
                if (value.Attempt.Phase == FloorPhase.Trial)
                {
                    value.Enemies.MapTargets(list);
                }
                else if (value.Attempt.Phase != FloorPhase.Cleared)
                {
                    continue;
                }
                if (value.Attempt.Phase == FloorPhase.Cleared)
                {
                    // The gate position is sent as an offset from the arena origin: a gate at
                    // (110, 30, 205) with the arena at (100, 30, 200) becomes (10, 0, 5).
                    Vector3 vector = _world.ShopGateAt(value.Slot, value.Floor) - _world.ArenaAt(value.Slot, value.Floor);
                    list.Add(new VisitMapDot(ushort.MaxValue, vector.x, vector.y, vector.z, VisitMapMark.Gate));
                }
                VisitMapFrame visitMapFrame = new VisitMapFrame(new VisitMapScope(ZNet.instance.GetWorldUID(), value.Floor, value.Slot, value.Run, value.SupportToken, "0.131.29"), sequence, list.ToArray());
                foreach (Member value2 in _members.Values)
                {
                    int membership = value2.Membership;
                    bool flag;
                    if (membership == 2 || membership == 5)
                    {
                        flag = true;
                    }
                    else
                    {
                        flag = false;
                    }
                    // The frame goes only to members with Membership 2 or 5 who own this session,
                    // hold its support token, and are alive as the same character inside this
                    // arena.
                    if (flag && Owned(value2) == value && !(value2.SupportToken != value.SupportToken) && RealmPlayer(value2.Peer, out var character, out var position2, out var alive) && alive && !(character != value2.Character) && _world.IsArena(position2, value.Slot, value.Floor))
                    {
                        _network.Map(value2.Peer, visitMapFrame);
                    }
                }
            }
        }

        /// <summary>
        /// Only the 32-hex-digit "N" form parses, so the same GUID written with hyphens returns
        /// false.
        /// </summary>
        internal bool ActiveRun(string run)
        {
            if (Guid.TryParseExact(run, "N", out var result))
            {
                return _sessions.ContainsKey(result);
            }
            return false;
        }

        /// <summary>
        /// Returns the first operation with this id that is both done and confirmed, or null if
        /// there is none.
        /// </summary>
        internal CommerceOperation CommerceCompleted(string id)
        {
            return _journal.Data.commerce.FirstOrDefault((CommerceOperation operation) => operation.id == id && operation.state == "done" && operation.confirmed);
        }

        internal void RequirePerformanceSchema()
        {
            _journal.RequirePerformanceSchema();
        }

        /// <summary>
        /// The wording depends on whether the island reset reports an error: an empty error means a
        /// rebuild is still in progress, and any text means the rebuild is paused.
        /// </summary>
        private string Pov67AdmissionWait
        {
            get
            {
                if (_world.Pov67IslandResetError.Length <= 0)
                {
                    return "Beyond is rebuilding its island services. No new entry fee is charged; try again shortly.";
                }
                return "Beyond's island rebuild is paused. Leave the refuge through its exit; the host console has details if it remains paused.";
            }
        }
    }
}
