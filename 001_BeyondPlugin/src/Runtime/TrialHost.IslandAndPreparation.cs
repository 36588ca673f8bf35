/*
 * Runs the host-side gate that prepares island services in the shared refuge, checks whether a
 * peer may use those services or the private anvil and runic chest purchase stations, and carries
 * a paid floor preparation from the client's reply to its coin charge. It also holds entry points
 * for challenge, prophecy, realm, bounty and Rift code. Each of these checks a member's live
 * player, character epoch and journal records before it answers or queues commerce. The methods
 * share _members, _journal, _world, _stoneLease and the single _preparing slot. TickPov6Island and
 * TickFloorPreparation are called repeatedly and advance one stage per call.
 */
using Beyond.Core;
using Beyond.Plugin.Integration;
using Beyond.Plugin.World;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace Beyond.Plugin.Runtime;

internal sealed partial class TrialHost : IDisposable
{
    /// <summary>
    /// Each call moves through staged gates: the island rebuild, then shared hub readiness, then
    /// the origin capture, the level sample and service preparation. A stage that is not ready
    /// records a trace and returns, so later stages run only after earlier ones pass. Any exception
    /// becomes a "blocked" trace and a deduplicated warning, so the tick itself never throws.
    /// </summary>
    private void TickPov6Island()
    {
        try
        {
            // Rebuild maintenance is driven only while the reset is not yet ready. Once the world
            // reports it ready, this whole block is skipped on later ticks.
            if (!_world.Pov67IslandResetReady)
            {
                bool idle = Pov67IslandIdle(out string why);
                // The idle verdict and its reason are handed to the world, which decides whether
                // the rebuild may proceed.
                _world.MaintainPov67IslandReset(idle, why);
                if (!_world.Pov67IslandResetReady)
                {
                    string wait = _world.Pov67IslandResetError;
                    // An empty error text is recorded with the fallback message and flagged true.
                    // Real error text is flagged false.
                    _islandTrace.Record("island rebuild", wait.Length == 0 ? "Island rebuild has not completed." :
                        wait, wait.Length == 0);
                    // The warning is logged only when the wait text changes, so a tick that
                    // repeats the same reason does not flood the log.
                    if (_pov67LastWait != wait)
                    {
                        _pov67LastWait = wait;
                        _log.LogWarning("Beyond island rebuild waits: " + wait);
                    }
                    return;
                }
            }
            // Clearing the last wait means a later rebuild wait is logged again, even if its text
            // matches the earlier one.
            _pov67LastWait = "";
            if (!_world.SharedHubReady)
            {
                string wait = _world.SharedHubError;
                _islandTrace.Record("refuge support",
                    wait.Length == 0 ? "Queued refuge support is not ready." : wait, true);
                return;
            }
            // Candidates are ordered by Peer, so when several visitors qualify the lowest peer id
            // is chosen. A member qualifies only with membership 3, a ready character, no reset
            // epoch, and a hub record for the same character that has no departure, a matching
            // support token and an empty or matching epoch. The player must also be alive and
            // currently reporting that character.
            Member origin = _members.Values.OrderBy(member => member.Peer).FirstOrDefault(member =>
                member.Membership == 3 && member.CharacterReady &&
                member.ResetEpoch.Length == 0 &&
                HubRecord(member) is RecoveryRecord record && record.character == member.Character &&
                record.hubDeparture.Length == 0 && member.SupportToken == record.hubToken &&
                (record.epoch.Length == 0 || record.epoch == member.CharacterEpoch) &&
                TryPlayer(member.Peer, out string actual, out _, out bool alive) && alive &&
                actual == member.Character);
            _islandSelectedVisitor = origin?.Peer ?? 0;
            // Without a ZNet instance the world id is 0, which the blocked branch below treats as
            // a mismatch.
            long world = ZNet.instance == null ? 0 : ZNet.instance.GetWorldUID();
            int islandEpoch = _world.Pov6IslandEpoch;
            // Allows compares the captured world and epoch against the current ones, using whether
            // an origin is already set and whether a candidate was found.
            if (!IslandPreparationContext.Allows(_pov6IslandOriginSet, origin != null,
                _pov6IslandContextWorld, _pov6IslandContextEpoch, world, islandEpoch))
            {
                // A refusal with an origin already captured, no world, or an epoch that the
                // identity rules do not know is reported as blocked and warned. Otherwise the only
                // cause is the lack of a qualifying visitor, which is traced as a benign wait.
                if (_pov6IslandOriginSet || world == 0 ||
                    !Pov6IslandIdentityRules.KnownEpoch(islandEpoch))
                {
                    _islandTrace.Record("blocked", "The captured island preparation world or epoch no longer matches the current host.", false);
                    WarnPov6Island("Beyond island preparation is unavailable; records retained: The captured island preparation world or epoch no longer matches the current host.");
                }
                else _islandTrace.Record("visitor", "No connected living visitor has matching refuge, character and support evidence.", true);
                return;
            }
            // The origin, world and epoch are captured once from the first qualifying visitor.
            // Later ticks reuse them even after that visitor leaves, and Allows checks against
            // these captured values.
            if (!_pov6IslandOriginSet)
            {
                _pov6IslandOrigin = HubRecord(origin).origin;
                _pov6IslandContextWorld = world;
                _pov6IslandContextEpoch = islandEpoch;
                _pov6IslandOriginSet = true;
            }
            // The native level is sampled at most once per second of unscaled time, and a level of
            // 0 forces a sample. Example: a sample taken at t=10.2 is next refreshed at t>=11.2.
            if (_pov6IslandLevel == 0 || Time.unscaledTime >= _pov6IslandNextLevel)
            {
                _pov6IslandLevel = Pov6IslandServices.NativeLevelAt(_pov6IslandOrigin);
                _pov6IslandNextLevel = Time.unscaledTime + 1f;
            }
            // Preparation is requested on every tick that passes the gates, and its error is read
            // back immediately afterwards.
            _world.PreparePov6IslandServices(_pov6IslandOrigin, _pov6IslandLevel);
            string serviceError = _world.Pov6IslandServicesError;
            if (serviceError.Length != 0)
            {
                _islandTrace.Record("blocked", serviceError, false);
                WarnPov6Island("Beyond island service preparation is paused; native property/evidence retained: " + serviceError);
                return;
            }
            if (_world.Pov6IslandServicesReady)
            {
                _islandTrace.Record("ready", "All island services are prepared.", true);
                // Clearing the last warning on success lets the same warning be logged again if
                // preparation later fails.
                _pov6IslandLastWarning = "";
                return;
            }
            _islandTrace.Record("services", "Native service census or preparation is in progress.", true);
        }
        catch (Exception error)
        {
            // GetBaseException surfaces the innermost exception's message instead of a wrapper's
            // message.
            string detail = error.GetBaseException().Message;
            _islandTrace.Record("blocked", detail, false);
            WarnPov6Island("Beyond island preparation is unavailable; records retained: " + detail);
        }
    }

    /// <summary>
    /// A warning is logged, with a snapshot, only when it differs ordinally from the previous one.
    /// Repeats return without any output.
    /// </summary>
    private void WarnPov6Island(string warning)
    {
        if (string.Equals(_pov6IslandLastWarning, warning, StringComparison.Ordinal)) return;
        _pov6IslandLastWarning = warning;
        _log.LogWarning(warning);
        LogIslandWarningSnapshot();
    }

    /// <summary>
    /// The reason is set before each check, so a false result carries the text of the stage that
    /// failed. It is empty only when the method returns true.
    /// </summary>
    private bool Pov67IslandIdle(out string reason)
    {
        reason = "The island rebuild waits for every visitor and pending arrival to leave the refuge.";
        if (HubOccupied()) return false;
        foreach (Member member in _members.Values)
        {
            RecoveryRecord record = HubRecord(member);
            if (record == null) continue;
            // A member counts as pending if their record shows arrival, if recovery is retained,
            // or if hub travel was issued and the shop transfer deadline has not yet passed.
            bool pending = record.hubArrived || RetainedHubRecovery(member, record) ||
                (member.HubTravelIssued && Time.timeAsDouble <= member.ShopTransferDeadline);
            if (!pending) continue;
            // Pending members on remote peers that are missing or not ready are ignored. The
            // host's own UID is never skipped by this check.
            if (member.Peer != ZNet.GetUID() && !(ZNet.instance.GetPeer(member.Peer)?.IsReady() ?? false)) continue;
            return false;
        }
        reason = "The island rebuild waits for the refuge's existing empty/grave cleanup to finish.";
        // Cleanup is checked last, so the occupancy and pending-visitor reasons take priority over
        // it.
        if (!_sharedHubReset.Clean) return false;
        reason = "";
        return true;
    }

    /// <summary>
    /// The three entry points differ only in which actor check AuthorizeIslandPeer applies: an
    /// owned island service, the anvil purchase station, or the runic chest purchase station.
    /// </summary>
    internal bool AuthorizePov6IslandPeer(long peer, ZDO actor) => AuthorizeIslandPeer(peer, actor, false);
    private bool AuthorizePrivateAnvilPurchasePeer(long peer, ZDO actor) =>
        AuthorizeIslandPeer(peer, actor, true);
    private bool AuthorizePrivateRunicChestPurchasePeer(long peer, ZDO actor) =>
        AuthorizeIslandPeer(peer, actor, true, true);

    /// <summary>
    /// The request is refused unless the host is the server and the shared hub is ready. The actor
    /// must also be the expected station or owned service. The member must have membership 3, a
    /// ready character with no reset, and a live player on that character. The character id must
    /// parse as a non-zero long, which is used as the reservation id. The player and the actor must
    /// both be inside the shared trader hub space and less than 8 units apart, so 7.9 passes and
    /// 8.0 fails.
    /// </summary>
    private bool AuthorizeIslandPeer(long peer, ZDO actor, bool privatePurchase,
        bool runicChest = false)
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer() || actor == null ||
            !_world.SharedHubReady ||
            !(privatePurchase ? runicChest
                ? _world.CurrentRunicChestPurchaseStation() == actor
                : _world.CurrentAnvilPurchaseStation() == actor
                : _world.Pov6IslandServiceOwned(actor)) ||
            !_members.TryGetValue(peer, out Member member) ||
            member.Membership != 3 || !member.CharacterReady ||
            member.ResetEpoch.Length != 0 ||
            !TryPlayer(peer, out string character, out Vector3 position, out bool alive) ||
            !alive || character != member.Character ||
            !long.TryParse(character, NumberStyles.Integer, CultureInfo.InvariantCulture,
            out long reservationCharacter) || reservationCharacter == 0 ||
            !SharedTraderHubSpace.Contains(position) ||
            !SharedTraderHubSpace.Contains(actor.GetPosition()) ||
            Vector3.Distance(position, actor.GetPosition()) >= 8f)
            return false;
        // The hub record must show an arrival with no departure and the same support token. A
        // stored epoch must also match the member's current epoch.
        RecoveryRecord record = HubRecord(member);
        if (record == null || record.character != character || !record.hubArrived ||
            record.hubDeparture.Length != 0 || member.SupportToken != record.hubToken ||
            (record.epoch.Length > 0 && record.epoch != member.CharacterEpoch))
            return false;
        // Only non-private requests look for the host's own pending transaction at this actor.
        // That lets a bank-blocked member still reach a shop transaction they already started
        // there.
        bool ownPendingShop = !privatePurchase &&
            Pov6IslandTransactions.HostOwnPending(actor, reservationCharacter);
        if (member.BankBlocked && !ownPendingShop)
            return false;
        // Any competing activity refuses the request: busy commerce, a pending bank operation, the
        // peer's own preparation, an opening for the character, the stone lease, an unfinished
        // coin key opening, or a busy realm or Rift walk.
        if (!CommerceBusy(character) && Bank.Pending(character) == null &&
            !(_preparing is { } preparing && preparing.Peer == peer) &&
            !(_opening?.character == character) &&
            _stoneLease.Owner != peer &&
            !_journal.Data.keyOpenings.Any(opening => opening.coinPayment &&
            opening.character == character && opening.state != "opened" &&
            opening.state != "settled") &&
            BeyondPlugin.Instance?.Runtime?.Realm?.BusyPeer(peer) != true &&
            BeyondPlugin.Instance?.RiftWalk?.BusyPeer(peer) != true)
        {
            // For a paid visit, the direct admission must be valid and arrived, and its run,
            // token, payment and epoch must all agree with the hub record and the member.
            if (record.hubPayment.Length > 0)
            {
                TraderVisitAdmission direct = DirectAdmission(member);
                if (direct is null || !direct.Valid || direct.state != "arrived" ||
                    direct.run != record.run || direct.token != record.hubToken ||
                    direct.payment != record.hubPayment ||
                    direct.epoch != member.CharacterEpoch)
                    return false;
            }
            return true;
        }
        return false;
    }

    /// <summary>
    /// Returns -1 when the peer has no valid matching character or the hub prices mark early stock.
    /// Otherwise it returns the lower of the stock floor and the boss-progression floor. Example: a
    /// stock floor of 12 and a highest boss floor of 8 give 8.
    /// </summary>
    internal int Pov6IslandPurchaseFloor(long peer)
    {
        if (!_members.TryGetValue(peer, out Member member) || !member.CharacterReady ||
            member.ResetEpoch.Length != 0 ||
            !TryPlayer(peer, out string character, out _, out _) ||
            character != member.Character) return -1;
        if (HubRecord(member)?.hubPrices?.EarlyStock is true) return -1;
        return Math.Min(ShopAccess.StockFloor(member.Best),
            ServerBossProgression.HighestFloor(member.NativeBossTier));
    }

    /// <summary>
    /// A slot is protected while any floor from 0 to 20 inclusive has a player in it, or while a
    /// member with membership 4 has a journal record pointing at that slot.
    /// </summary>
    private bool HasProtectedSupport(int slot)
    {
        for (int floor = 0; floor <= 20; floor++)
            if (FloorHasPlayer(slot, floor)) return true;
        return _members.Values.Any(m => m.Membership == 4 &&
            _journal.Find(m.Character) is RecoveryRecord record && record.slot == slot);
    }

    /// <summary>
    /// Slots 0 to 3 are scanned in order, and the first one with no instance, no protected support
    /// and a free footprint on this floor is returned. The result is -1 if none qualifies.
    /// </summary>
    private int SafeFreeSlot(int floor)
    {
        for (int slot = 0; slot < 4; slot++)
            if (!_directory.Instances.Any(i => i.Slot == slot) && !HasProtectedSupport(slot) &&
                FootprintAvailable(slot, floor)) return slot;
        return -1;
    }

    /// <summary>
    /// _preparing is cleared before any release, so a reentrant tick or reply finds nothing
    /// pending. The layout and lease are released before notifying the peer. Failures in Tell or
    /// SendState are only logged, so the cancellation still stands.
    /// </summary>
    private void CancelPreparation(string reason)
    {
        PendingPreparation cancelled = _preparing;
        _preparing = null;
        if (cancelled == null) return;
        ReleaseUnpublishedLayout(cancelled.Slot, cancelled.Floor);
        _stoneLease.Release(cancelled.Peer, cancelled.Lease);
        try
        {
            Tell(cancelled.Peer, reason);
            if (_members.TryGetValue(cancelled.Peer, out Member member)) SendState(member);
        }
        catch (Exception error)
        {
            _log.LogWarning("Preparation cancelled; departing peer notification skipped: " + error.Message);
        }
    }

    private void ReleaseUnpublishedLayout(int slot, int floor)
    {
        // A layout is released only when no instance, protected support or footprint conflict
        // still uses this slot and floor.
        if (!_directory.Instances.Any(i => i.Slot == slot) && !HasProtectedSupport(slot) &&
            FootprintAvailable(slot, floor)) _world.ReleaseLayout(slot, floor);
    }

    /// <summary>
    /// A support reply or arrival counts only for the session's own support preparation: same
    /// token, run, floor and slot.
    /// </summary>
    private static bool MatchesSupport(Session session, TrialRequest request) =>
        session.SupportIdentity.Matches(request.preparation, request.run, request.floor, request.slot);

    /// <summary>
    /// A client's answer to a departure preparation: "floorprepared" confirms the pending
    /// preparation it names, "floorpreparefail" cancels it. Replies naming another peer,
    /// character or preparation are consumed without effect.
    /// </summary>
    private bool HandlePreparationReply(Member member, TrialRequest request)
    {
        // Other request kinds return false so they are not treated as handled here.
        if (request.kind != "floorprepared" && request.kind != "floorpreparefail") return false;
        PendingPreparation pending = _preparing;
        // The match covers peer, character, preparation id, floor and slot against the single
        // pending preparation.
        if (pending == null || !pending.State.Matches(member.Peer, member.Character, request.preparation, "",
            request.floor, request.slot)) return true;
        if (request.kind == "floorprepared")
            pending.State.Confirm(member.Peer, member.Character, request.preparation, "", request.floor, request.slot);
        else
            CancelPreparation("Floor preparation failed on your client. No coins were charged.");
        return true;
    }

    /// <summary>
    /// Checks run in order: liveness and position, layout failure, readiness, modifiers, then a
    /// slot recheck. Only after all of them pass is payment queued, which is why each earlier
    /// cancellation can tell the player that no coins were charged.
    /// </summary>
    private void TickFloorPreparation()
    {
        PendingPreparation pending = _preparing;
        if (pending == null) return;
        // The preparation is cancelled if it has expired, if the lease is lost, or if the member
        // has gone or changed character. It is also cancelled if the member has non-zero
        // membership without being a hub peer, or if the player is dead or has moved away from the
        // opening origin.
        if (pending.State.Expired(Time.timeAsDouble) ||
            !_stoneLease.IsOwner(pending.Peer, pending.Lease, Time.timeAsDouble) ||
            !_members.TryGetValue(pending.Peer, out Member member) ||
            member.Character != pending.Character ||
            (member.Membership != 0 && !IsHubPeer(member.Peer)) ||
            !TryPlayer(pending.Peer, out string _, out Vector3 p, out bool a) ||
            !a || !NearOpening(p, pending.Origin))
        {
            CancelPreparation("Floor preparation cancelled or timed out. No coins were charged.");
            return;
        }
        if (_world.LayoutPhase(pending.Slot, pending.Floor) == PreparationPhase.Failed)
        {
            CancelPreparation("Floor preparation failed before payment: " +
                _world.LayoutError(pending.Slot, pending.Floor));
            return;
        }
        // The method returns quietly until both the world layout and the client confirmation are
        // ready. The preparation stays pending until then.
        if (!_world.LayoutReady(pending.Slot, pending.Floor) || !pending.State.ClientReady) return;
        if (!_pov.ModifiersAllowFloor(pending.Floor, out string modifierReason))
        {
            CancelPreparation(modifierReason + " No coins were charged.");
            return;
        }
        // The slot is rechecked just before payment, because another opening or support could have
        // claimed it while the layout was being prepared.
        if (!CanOpen(member, pending.Floor) || HasProtectedSupport(pending.Slot) ||
            !FootprintAvailable(pending.Slot, pending.Floor))
        {
            CancelPreparation("Floor preparation cancelled before payment. Retry shortly.");
            return;
        }
        // The journal schemas are required before the opening record and the commerce are written.
        _journal.RequireBalanceSchema();
        _journal.RequireNativeBossTraderSchema();
        if (NumberedShrineRules.Enabled(pending.Floor))
        {
            if (!RiftShrineBuffs.Ready ||
                !_world.TryEntryShrinePoint(pending.Slot, pending.Floor, out _))
            {
                CancelPreparation("The guaranteed entry shrine is unavailable. No coins were charged.");
                return;
            }
            _ = EntryShrineJournal;
        }
        // Clearing _preparing before opening keeps the next tick from processing this preparation
        // again.
        _preparing = null;
        // Floor 0 opens directly with no coin record. If it fails, only the lease is released and
        // the player is told to retry.
        if (pending.Floor == 0)
        {
            if (!OpenFloor(member, 0, null, pending.Slot, pending.Gate))
            {
                _stoneLease.Release(pending.Peer, pending.Lease);
                Tell(pending.Peer, L.Wire("The gate could not open. Retry shortly."));
            }
            return;
        }
        KeyOpeningRecord opening = new()
        {
            character = member.Character, transaction = pending.Transaction, floor = pending.Floor,
            coinPayment = true, watchUnused = true
        };
        // A coin opening is stale if it is settled, or if it is opened with its receipt confirmed,
        // was entered or not watched, and has no live session on its run. Take keeps the last 255
        // stale records in list order. Example: 300 stale records remove the first 45, and 255 or
        // fewer remove none.
        KeyOpeningRecord[] staleOpenings = _journal.Data.keyOpenings.Where(r =>
            r.coinPayment && (r.state == "settled" || (r.state == "opened" && r.receiptConfirmed &&
            (!r.watchUnused || r.entered) && !_sessions.Values.Any(s => s.Run == r.run)))).ToArray();
        foreach (KeyOpeningRecord stale in staleOpenings.Take(staleOpenings.Length - 255))
            _journal.Data.keyOpenings.Remove(stale);
        _journal.Data.keyOpenings.Add(opening);
        // The opening is saved before commerce is queued, so the charge always has a persisted
        // opening record behind it.
        _journal.Save();
        _pendingOpening = new PendingCoinOpening(opening, pending, Time.timeAsDouble);
        SendState(member);
        QueueCommerce(member, "entry", pending.EntryCost, pending.Floor, "",
            pending.Transaction, pending.Transaction);
        ReconcileCommerce(member);
    }

    /// <summary>
    /// Returns an empty string during shutdown, for a dead or missing player, or when this peer is
    /// unknown but another member already holds the character. That last case keeps one character
    /// from having two members.
    /// </summary>
    internal string CaptureChallengeEpoch(long peer, TrialRequest request)
    {
        if (_shutdown.Started) return "";
        if (!TryPlayer(peer, out string character, out _, out bool alive) || !alive) return "";
        if (!_members.TryGetValue(peer, out Member member) &&
            _members.Values.Any(m => m.Character == character)) return "";
        // An unknown peer gets a fresh member that is registered before AcceptCharacter runs. The
        // epoch is returned only if the character became ready.
        member ??= new Member { Peer = peer, Character = character };
        if (!_members.ContainsKey(peer)) _members.Add(peer, member);
        if (member.Character != character) return "";
        AcceptCharacter(member, request, false);
        return member.CharacterReady ? member.CharacterEpoch : "";
    }

    internal bool GrantChallengeProgress(long characterId, string epoch)
    {
        if (_shutdown.Started) return false;
        // The epoch must be a 32-digit hex Guid in the "N" format.
        if (characterId == 0 || !Guid.TryParseExact(epoch, "N", out _)) return false;
        string character = characterId.ToString(CultureInfo.InvariantCulture);
        // Credit goes only to a ready member whose live player still reports this character.
        Member credited = _members.Values.FirstOrDefault(m =>
            m.Character == character && m.CharacterReady &&
            TryPlayer(m.Peer, out string actual, out _, out _) &&
            actual == character);
        CompletionRecord journal = _journal.Data.completions.Find(c => c.character == character);
        ProgressCreditDecision decision = ProgressCreditRules.Decide(epoch,
            credited?.CharacterEpoch ?? "", journal?.epoch ?? "");
        if (decision == ProgressCreditDecision.NoCredit) return false;
        if (decision == ProgressCreditDecision.AlreadyRecorded) return true;
        // The recorded highest floor is at least 14. Example: a Best of 17 gives 17, while a Best
        // of 9 or no member gives 14.
        int highest = Math.Max(14, credited?.Best ?? -1);
        // The journal is rewritten only when there is no record, the epoch differs, or the stored
        // highest floor is lower than the new one.
        if (journal == null || journal.epoch != epoch || journal.highest < highest)
            _journal.Complete(character, highest, epoch);
        if (credited != null) SendProgress(credited, 14);
        return true;
    }

    internal bool TryProphecySurvivors(string run, int floor, out long[] characters)
    {
        characters = Array.Empty<long>();
        Session session = Find(run);
        // Because && binds tighter than ||, the phase test applies only when cleanup has not
        // started. The session must be on the requested floor, from 1 to 20, and in countdown or
        // fighting. The method can return true with an empty list.
        if (session == null || session.Floor != floor || floor < 1 || floor > 20 ||
            session.CleanupStarted || session.Attempt.Phase != FloorPhase.Countdown &&
                session.Attempt.Phase != FloorPhase.Fighting) return false;
        List<long> ready = new();
        // Only ready members with membership 2 or 5 are counted, and each must be alive, on their
        // own character, inside this slot's arena on this floor, and have a numeric character id.
        foreach (Member member in Members(session))
            if (member.CharacterReady && (member.Membership == 2 || member.Membership == 5) &&
                TryPlayer(member.Peer, out string character, out Vector3 position, out bool alive) &&
                alive && character == member.Character && _world.IsArena(position, session.Slot, floor) &&
                long.TryParse(character, NumberStyles.Integer, CultureInfo.InvariantCulture, out long value))
                ready.Add(value);
        characters = ready.ToArray();
        return true;
    }

    internal void RecordRealmDeath(long peer, string token)
    {
        // The death is queued with amount 0 and value 14. The token appears both as the run
        // argument and inside the source.
        if (_members.TryGetValue(peer, out Member member) && member.CharacterReady)
            QueueCommerce(member, "death", 0, 14, token,
                "realm-death:" + token);
    }

    internal static bool RealmPlayer(long peer, out string character,
        out Vector3 position, out bool alive) =>
        TryPlayer(peer, out character, out position, out alive);

    internal bool QueueAuricBounty(string character, string batch, int amount)
    {
        // Amounts outside 1 to 1,000,000 are refused.
        if (amount <= 0 || amount > 1000000)
            return false;
        // A bounty already queued with this batch id for this character returns true without
        // queuing again, so repeated calls are idempotent.
        if (_journal.Data.commerce.Exists(o => o.kind == "bounty" &&
            o.id == batch && o.character == character))
            return true;
        Member member = null;
        foreach (Member candidate in _members.Values)
            if (candidate.Character == character && candidate.CharacterReady)
            {
                member = candidate;
                break;
            }
        // New bounties need a ready member who is not bank-blocked and has no busy commerce or
        // pending bank operation.
        if (member == null || member.BankBlocked || CommerceBusy(character) ||
            Bank.Pending(character) != null)
            return false;
        QueueCommerce(member, "bounty", amount, 15, "",
            "auric:" + batch, batch);
        return true;
    }

    /// <summary>
    /// These members forward schema requirements and checks straight to the journal.
    /// </summary>
    internal void RequireRiftBossRewardSchema() => _journal.RequireRiftBossRewardSchema();

    internal void RequireBalanceSchema() => _journal.RequireBalanceSchema();

    internal void RequireSharedRewardSchema(int rule) =>
        _journal.RequireSharedRewardSchema(rule);

    internal bool SharedRewardSchemaReady(int rule) =>
        _journal.SharedRewardSchemaReady(rule);

    internal bool AbortRiftHub(long peer, string run, Vector3 origin)
    {
        // The abort applies only to a hub record that is a Rift hub on the same run, with its
        // origin within 0.01 units of the given point.
        if (!_members.TryGetValue(peer, out Member member) ||
            HubRecord(member) is not RecoveryRecord record || !record.hubRift ||
            record.run != run || Vector3.Distance(record.origin, origin) > 0.01f)
            return false;
        Return(member);
        return true;
    }

    internal bool AbortHubDeparture(long peer, string destinationRun, Vector3 origin)
    {
        // The departure must name this destination. The journal must also hold a reserved or
        // cancelled transfer that links this character's source run and hub token to the
        // destination.
        if (!_members.TryGetValue(peer, out Member member) ||
            HubRecord(member) is not RecoveryRecord record || record.hubDeparture != destinationRun ||
            Vector3.Distance(record.origin, origin) > 0.01f ||
            !_journal.Data.hubTransfers.Exists(t => t.character == member.Character &&
                t.destinationRun == destinationRun && t.sourceRun == record.run &&
                t.sourceToken == record.hubToken && (t.state == "reserved" || t.state == "cancelled")))
            return false;
        Return(member);
        return true;
    }

    internal int CharacterBossTier(long peer, long character)
    {
        // Returns tier 0 on any mismatch: a zero id, a member that is not ready or has a reset
        // epoch, or a member or live player on another character. Life is not checked here.
        if (character == 0 || !_members.TryGetValue(peer, out Member member) ||
            !member.CharacterReady || member.ResetEpoch.Length != 0 ||
            member.Character != character.ToString(CultureInfo.InvariantCulture) ||
            !TryPlayer(peer, out string actual, out _, out bool alive) || actual != member.Character)
            return 0;
        return member.NativeBossTier;
    }

    internal bool CharacterYagluth(long peer, long character)
    {
        // Applies the same identity checks as CharacterBossTier, then returns the member's native
        // flag.
        return character != 0 && _members.TryGetValue(peer, out Member member) &&
            member.CharacterReady && member.ResetEpoch.Length == 0 &&
            member.Character == character.ToString(CultureInfo.InvariantCulture) &&
            TryPlayer(peer, out string actual, out _, out _) && actual == member.Character &&
            member.NativeYagluth;
    }

    internal bool RiftTierAllowed(long peer, int tier)
    {
        // Rift progression from the best floor and the highest Rift tier must allow the tier. The
        // boss-progression rule must also allow it, given the tier, the flag and the lock setting.
        return _members.TryGetValue(peer, out Member member) && member.CharacterReady &&
            !member.BankBlocked &&
            ServerBossProgression.RiftCanOpen(member.Best, member.HighestRiftTier, tier) &&
            long.TryParse(member.Character, NumberStyles.Integer, CultureInfo.InvariantCulture,
            out long character) && ServerBossProgression.AllowsRift(CharacterBossTier(peer, character),
            tier, CharacterYagluth(peer, character), _settings.LockFloorsBehindBossProgression.Value);
    }

    internal bool CanEnterRift(long peer, out string reason)
    {
        reason = "";
        // Checks run in order, and each failure sets its own reason. The first two failures
        // resolve on their own as startup recovery and character state complete.
        if (!_world.Ready || !_recovery.ScanComplete)
        {
            reason = "Beyond is preparing startup recovery; entry will continue automatically.";
            return false;
        }
        if (!_members.TryGetValue(peer, out Member member) || !member.CharacterReady)
        {
            reason = "Waiting for your character state; entry will continue automatically.";
            return false;
        }
        if (member.Membership != 0 || Owned(member) != null ||
            _journal.Find(member.Character) != null ||
            _preparing?.Peer == peer || _opening?.character == member.Character ||
            member.BankBlocked || CommerceBusy(member.Character) ||
            Bank.Pending(member.Character) != null)
        {
            reason = "Finish the current Beyond visit or pending transfer before entering an Astral Rift.";
            return false;
        }
        if (!TryPlayer(peer, out _, out Vector3 position, out bool alive) || !alive ||
            !OpeningOutside(position))
        {
            reason = "Use Beyond from safe outdoor ground after finishing the current visit/recovery.";
            return false;
        }
        // A stone lease still held by this peer is released once Rift entry is allowed.
        if (_stoneLease.Owner == peer) _stoneLease.Release(peer, _stoneLease.Token);
        return true;
    }

    private void ReconcileRiftRefund(Member member)
    {
        // The commerce list is iterated as a snapshot because QueueCommerce adds to it during the
        // loop.
        foreach (CommerceOperation charge in _journal.Data.commerce.ToArray())
        {
            // Only completed Rift entry charges that are not reset-superseded qualify. A charge is
            // skipped if it already has a matching refund or its run is still active in the Rift
            // walk.
            if (charge.resetSuperseded || charge.character != member.Character ||
                charge.kind != "entry" || charge.state != "done" ||
                !charge.source.StartsWith("rift:", StringComparison.Ordinal) ||
                _journal.Data.commerce.Any(o => o.character == member.Character &&
                    o.kind == "refund" && o.source == "rift:refund:" + charge.run) ||
                BeyondPlugin.Instance?.RiftWalk?.ActiveRun(charge.run) == true)
                continue;
            // The proof is computed once per run and cached, including a false result after an
            // exception. The refund for that run stays blocked while the cached value remains.
            if (!_riftRefundEvidence.TryGetValue(charge.run, out bool proven))
            {
                try { proven = RiftCombatJournal.NoEntryClosed(charge.run, charge.id); }
                catch (Exception error)
                {
                    proven = false;
                    _log.LogError("Rift refund proof is corrupt/unavailable; original evidence retained and this refund blocked. Other Beyond operations continue. " +
                        error.Message);
                }
                _riftRefundEvidence.Add(charge.run, proven);
            }
            // The refund repeats the charge's amount and its bank and carried split, and uses the
            // deterministic refund id for the run.
            if (proven)
            QueueCommerce(member, "refund", charge.amount, 20,
                charge.run, "rift:refund:" + charge.run, RiftCommerceId.For(charge.run, "refund"),
                "", 0, charge.bankPart, charge.carriedPart);
        }
    }

    internal bool RiftAccount(long peer, out string character, out int best, out string reason)
    {
        // The outputs are filled before the checks, so callers receive the waiting reason on an
        // early false. Character and best are set once the member is found.
        character = ""; best = -1; reason = "Waiting for authenticated native character/account state.";
        if (!_members.TryGetValue(peer, out Member member) || !member.CharacterReady ||
            member.BankBlocked)
            return false;
        character = member.Character; best = member.Best;
        if (CommerceBusy(character) || Bank.Pending(character) != null)
        {
            reason = "Wait for the previous bank operation to settle.";
            return false;
        }
        reason = "";
        return true;
    }

    internal CommerceOperation QueueRiftCommerce(long peer, string kind, int amount, string run,
        string source, string id = "", int bankPart = 0, int carriedPart = 0,
        string rewardEpoch = null)
    {
        // The run must be an "N"-format Guid and the source must start with "rift:". Rewards and
        // refunds without an id get the deterministic id for the run.
        if (!Guid.TryParseExact(run, "N", out _) || !source.StartsWith("rift:", StringComparison.Ordinal) ||
            !_members.TryGetValue(peer, out Member member) || !member.CharacterReady ||
            member.ResetEpoch.Length != 0) return null;
        if (id.Length == 0 && kind is "reward" or "refund") id = RiftCommerceId.For(run, kind);
        // A matching operation on the same run, kind, source and character is reused only if it is
        // valid and agrees on world, floor 20, amount, id, reward epoch and, for refunds, the
        // split. It is then reconciled and returned.
        CommerceOperation existing = _journal.Data.commerce.Find(o =>
            o.run == run && o.kind == kind && o.source == source && o.character == member.Character);
        if (existing != null)
        {
            if (!existing.Valid || existing.world != ZNet.instance.GetWorldUID() ||
                existing.floor != 20 ||
                existing.amount != amount || (id.Length > 0 && existing.id != id) ||
                (rewardEpoch != null && existing.epoch != rewardEpoch) ||
                (kind == "refund" && (existing.bankPart != bankPart ||
                existing.carriedPart != carriedPart)))
            {
                // Each conflicting id is logged once, and the set stops growing at 8192 entries.
                // The call returns null in every conflict.
                if (_rejectedRiftCommerce.Count < 8192 && _rejectedRiftCommerce.Add(existing.id))
                    _log.LogError("Conflicting Rift commerce authorization retained; this payout/refund was not queued or reassigned: " + existing.id);
                return null;
            }
            ReconcileCommerce(member);
            return existing;
        }
        // A fresh id that already exists on another operation is refused. Rewards and refunds
        // bypass the bank-block and busy checks that gate other kinds.
        if (id.Length > 0 && _journal.Data.commerce.Any(o => o.id == id)) return null;
        if (kind is not ("reward" or "refund") &&
            (member.BankBlocked || CommerceBusy(member.Character) || Bank.Pending(member.Character) != null)) return null;
        CommerceOperation operation = QueueCommerce(member, kind, amount, 20,
            run, source, id, "", 0, bankPart, carriedPart, rewardEpoch);
        ReconcileCommerce(member);
        return operation;
    }

}
