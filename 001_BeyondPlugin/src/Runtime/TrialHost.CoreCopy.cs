/*
 * Handles a host's side of character state, coin banking, private anvil purchases, revival
 * snapshots and floor-boundary returns for connected members. A client request arrives at one of
 * the Handle methods. AcceptCharacter copies the request's character snapshot onto the Member. The
 * ledger or commerce journal is then changed and saved, and the result goes back to the peer
 * through _network orders and SendState. Members, sessions and the journal's bank, commerce and
 * transfer lists are the shared state. Every change to that state is checked against the member's
 * character epoch, bank revision and balance, and a mismatch makes the request a silent no-op or a
 * rejection.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using Beyond.Core;
using Beyond.Plugin.Integration;
using Beyond.Plugin.World;
using BepInEx.Logging;
using HarmonyLib;
using LocalizationManager;
using Splatform;
using UnityEngine;

namespace Beyond.Plugin.Runtime;
internal sealed partial class TrialHost : IDisposable
{
    /// <summary>
    /// Stays null until the Bank property first reads it, then holds the one ledger built over the
    /// journal's account and transfer lists.
    /// </summary>
    private BankLedger _bank;
    private float _nextCompletedRecords;
    private float _nextCompletedWarning;
    private int _completedCharacter;
    private IEnumerator<string> _completedClearFiles;
    private IEnumerator<string> _closedRiftFiles;
    private readonly BeyondSettings _settings;
    private readonly TrialNetwork _network;
    private readonly TrialWorld _world;
    private readonly TrialJournal _journal;
    private readonly PovAdapter _pov;
    private readonly ManualLogSource _log;
    private readonly TrialEnemyRecovery _recovery;
    private bool _initialFloorsClean;
    private int _startupLayout;
    private float _nextState;
    private float _nextPlacement;
    private long _sequence;
    private int _spawnCursor;
    private float _nextEntryBlockedLog;
    private readonly IslandPreparationTrace _islandTrace;
    private long _islandSelectedVisitor;
    private double _nextIslandWarningSnapshot;
    private bool _pov6IslandOriginSet;
    private Vector3 _pov6IslandOrigin;
    private long _pov6IslandContextWorld;
    private int _pov6IslandLevel;
    private float _pov6IslandNextLevel;
    private TrialHost.PendingPreparation _preparing;
    private float _nextHubResetWarning;
    private NumberedShrineJournal _entryShrineJournal;
    private HostStartupStage _startupStage;
    private float _nextStartupLog;
    private float _nextRequestLog;
    private int _placementCursor;
    private bool _supportPersistenceBlocked;
    private bool _landmarkPersistenceBlocked;
    private bool _placementNativeError;
    private HostStartupStage _landmarkStage;
    private float _nextLandmarkLog;
    private TrialHost.PendingCoinOpening _pendingOpening;

    /// <summary>
    /// Builds one revival context per session that is escaping or resting. Active is true only
    /// while escaping. Checkpoint is 0 only when resting after success was issued, otherwise -1.
    /// For example, a resting session without SuccessIssued gets Active false and Checkpoint -1.
    /// </summary>
    internal void AppendRevivalContexts(List<RevivalContext> contexts)
    {
        foreach (Beyond.Plugin.Runtime.TrialHost.Session session in _sessions.Values)
        {
            // Sessions in any other phase add no context at all.
            if (session.Attempt.Phase != FloorPhase.Escaping &&
                session.Attempt.Phase != FloorPhase.Resting)
            {
                continue;
            }
            RevivalContext context = new RevivalContext
            {
                Run = session.Run,
                Active = session.Attempt.Phase == FloorPhase.Escaping,
                Checkpoint = session.Attempt.Phase == FloorPhase.Resting && session.SuccessIssued ? 0 : -1
            };
            // A peer is added only if it passes every filter below: membership 2 or 5, a live
            // player record, the same character as the member, a numeric id and a position inside
            // this session's arena.
            foreach (Beyond.Plugin.Runtime.TrialHost.Member member in Members(session))
            {
                if (member.Membership != 2 && member.Membership != 5)
                {
                    continue;
                }
                if (!TryPlayer(member.Peer, out string avatar, out Vector3 actual, out bool alive))
                {
                    continue;
                }
                // A peer whose selected avatar differs from the member's recorded character is
                // left out.
                if (avatar != member.Character)
                {
                    continue;
                }
                // The character id is parsed with the invariant culture, so a non-numeric id drops
                // the peer instead of failing the whole pass.
                if (!long.TryParse(avatar, NumberStyles.Integer, CultureInfo.InvariantCulture, out long character))
                {
                    continue;
                }
                if (!_world.IsArena(actual, session.Slot, session.Floor))
                {
                    continue;
                }
                context.Peers.Add(new RevivalPeer
                {
                    Peer = member.Peer,
                    Character = character,
                    Position = actual,
                    Alive = alive,
                    Token = session.SupportToken
                });
            }
            // The context is added even if every member was filtered out and Peers is empty.
            contexts.Add(context);
        }
    }

    /// <summary>
    /// Returns false only for kinds other than "buyanvil", so other handlers can take the request;
    /// every purchase request returns true once handled, rejected or replayed. The checks run in a
    /// fixed order: identity, replay of retained history, rate limit, bank freshness, readiness,
    /// offer validity, busy state and size bounds. The journal is touched only after all of them
    /// pass.
    /// </summary>
    private bool HandleAnvilPurchase(
        Beyond.Plugin.Runtime.TrialHost.Member member, TrialRequest request, Vector3 position,
        bool alive)
    {
        if (request.kind != "buyanvil")
        {
            return false;
        }
        if (!member.AnvilPurchases)
        {
            RejectPurchase(member, request,
                "Update Beyond before buying into private anvil stock.");
            return true;
        }
        // The transaction must be a Guid in "N" form, 32 hex digits with no hyphens; anything else
        // is rejected before history is searched.
        if (!Guid.TryParseExact(request.transaction, "N", out Guid operationId) ||
            operationId == Guid.Empty)
        {
            RejectPurchase(member, request, "Private purchase identity is unavailable.");
            return true;
        }

        // Any retained commerce entry with this id turns the request into a replay of that
        // operation, not a new purchase.
        CommerceOperation[] ownedHistory = _journal.Data.commerce
            .Where(op => op.id == request.transaction).ToArray();
        if (ownedHistory.Length != 0)
        {
            // A replay must match exactly one entry, owned by the same character and classed as
            // direct. Otherwise it throws instead of rejecting, so conflicting evidence is never
            // overwritten.
            if (ownedHistory.Length != 1 ||
                ownedHistory[0].character != member.Character ||
                !Beyond.Plugin.Integration.PrivateAnvilPurchasePolicy.IsDirect(
                    ownedHistory[0]))
            {
                throw new InvalidOperationException(
                    "Private purchase ID conflicts with retained commerce evidence.");
            }
            CommerceOperation owned = ownedHistory[0];
            Beyond.Plugin.Integration.AnvilPurchaseStationBinding.Binding binding =
                Beyond.Plugin.Integration.AnvilPurchaseStationBinding.ReadBinding(owned);
            // On replay the station open now must be the same object as the one named by the
            // request's targetUser and targetId.
            ZDO requestedStation = _world.CurrentAnvilPurchaseStation();
            ZDO originalStation = ZDOMan.instance.GetZDO(
                new ZDOID(request.targetUser, request.targetId));
            if (requestedStation == null || requestedStation != originalStation)
            {
                throw new InvalidOperationException(
                    "Return to the exact saved private anvil; no destination was replaced.");
            }
            // The saved binding is checked against the request's offer, tab, amount, run,
            // preparation and station before anything is resent.
            Beyond.Plugin.Integration.AnvilPurchaseStationBinding.MatchRequest(
                binding, owned, request.anvilOffer, request.tab, request.amount,
                request.run, request.preparation, requestedStation);
            // Waiting or done operations resend their commerce order, queued ones are driven on by
            // reconciliation, and any other state ends the purchase.
            if (owned.state == "waiting" || owned.state == "done")
            {
                SendCommerce(member, owned);
            }
            else if (owned.state == "queued")
            {
                ReconcileCommerce(member);
            }
            else
            {
                EndPurchase(member, owned.id);
            }
            return true;
        }
        // Requests less than 0.03 seconds after the last accepted one are refused. LastRequest
        // moves only after this check passes, and replays above never reach it.
        if (Time.unscaledTime - member.LastRequest < 0.03f)
        {
            RejectPurchase(member, request,
                "Purchase requested too quickly. No new purchase was authorized.");
            return true;
        }
        member.LastRequest = Time.unscaledTime;
        // The character snapshot is refreshed without progress recovery, so the bank comparison
        // that follows uses the newest accepted revision and balance.
        AcceptCharacter(member, request, false);
        bool bankCurrent = request.bankRevision == member.BankRevision &&
            request.characterBalance == member.BankBalance;
        if (!bankCurrent)
        {
            RejectPurchase(member, request,
                "The saved balance changed. Reopen the current purchase quote.");
            return true;
        }
        RecoveryRecord current = HubRecord(member);
        // A null record or null prices does not block here; the visit readiness check below
        // rejects a null record.
        if (current?.hubPrices?.EarlyStock == true)
        {
            RejectPurchase(member, request,
                "Private anvil purchases are unavailable during an Early Rift trader visit.");
            return true;
        }
        // Every replaceable player, station and binding condition is evaluated
        // before any purchase ledger mutation. Identity and prior-history
        // conflicts above remain authoritative.
        string readinessCategory = "";
        // The overload fills readinessCategory, which becomes the rejection reason when no station
        // is found; an empty one is replaced inside RejectAnvilReadiness.
        ZDO station = _world.CurrentAnvilPurchaseStation(out readinessCategory);
        // Readiness is checked in this order, each under its own log category: character, visit,
        // station, actor, authorization.
        if (!alive || !member.CharacterReady)
        {
            RejectAnvilReadiness(member, request, "character",
                "Wait for your living character's saved state to be ready.");
            return true;
        }
        // The quote must belong to the current arrived visit, with both run and hubToken equal to
        // the request's values.
        if (current == null || !current.hubArrived ||
            request.run != current.run || request.preparation != current.hubToken)
        {
            RejectAnvilReadiness(member, request, "visit",
                "This purchase quote belongs to an earlier or unfinished refuge visit. " +
                "Reopen it after arrival.");
            return true;
        }
        if (station == null)
        {
            RejectAnvilReadiness(member, request, "station", readinessCategory);
            return true;
        }
        // The current station's uid must equal the request's targetUser and targetId.
        if (station.m_uid != new ZDOID(request.targetUser, request.targetId))
        {
            RejectAnvilReadiness(member, request, "actor",
                "The private anvil access point changed while this quote was open. " +
                "Reopen the current anvil.");
            return true;
        }
        if (!AuthorizePrivateAnvilPurchasePeer(member.Peer, station))
        {
            RejectAnvilReadiness(member, request, "authorization",
                "Move close to the current private anvil and reopen it after arrival. " +
                "If a saved operation remains unresolved, Settings emergency dismissal is available outdoors.");
            return true;
        }
        // Totals turns the requested amount, the offer's packet quantity and the quoted unit price
        // into the final quantity and coin amount; any false result rejects the whole quote.
        ShopOffer offer = ShopCatalogue.ForRequest(request.anvilOffer);
        if (offer == null || request.tab != offer.Tab || !PassiveTree.RunicCraft.Defs.Stockable(offer.Prefab) ||
            !ShopCatalogue.UnlockedForCharacter(
                offer, member.Best, member.HighestRiftTier, member.NativeBossTier,
                current.hubPrices, member.NativeBossMask, false) ||
            current.hubPrices == null || !current.hubPrices.Quoted(offer) ||
            current.hubPrices.Get(offer) < 1 ||
            ObjectDB.instance.GetItemPrefab(offer.Prefab) == null ||
            !Beyond.Plugin.Integration.PrivateAnvilPurchasePolicy.Totals(
                request.amount, offer.Quantity, current.hubPrices.Get(offer),
                out int quantity, out int amount))
        {
            RejectPurchase(member, request, "This exact native material packet is locked or absent from your visit's quote.");
            return true;
        }
        // If this check refuses, the request is treated as handled and nothing further happens
        // here.
        if (!AllowDiscoveredPurchase(member, request, offer))
        {
            return true;
        }
        // Only one coin operation per character may be open at a time, whether it is commerce or a
        // pending bank transfer.
        if (member.BankBlocked || CommerceBusy(member.Character) ||
            Bank.Pending(member.Character) != null)
        {
            RejectPurchase(member, request,
                "Wait for the previous saved coin operation to settle.");
            return true;
        }
        // Caps are 512 ids retained by the member, 512 live candidate purchases in this run and
        // 16384 across all runs for the character; superseded operations are not counted.
        if (member.Transactions.Count >= 512 ||
            _journal.Data.commerce.Count(op => op.character == member.Character &&
                !op.resetSuperseded && op.run == current.run &&
                Beyond.Plugin.Integration.PrivateAnvilPurchasePolicy.IsCandidate(op)) >=
                512 ||
            _journal.Data.commerce.Count(op => op.character == member.Character &&
                !op.resetSuperseded && Beyond.Plugin.Integration.PrivateAnvilPurchasePolicy.IsCandidate(op)) >=
                16384)
        {
            RejectPurchase(member, request,
                "Private purchase history has reached its safety bound; existing property and receipts are retained.");
            return true;
        }
        // A transaction ID already retained by the member without any matching
        // commerce history cannot be authorized again.
        if (member.Transactions.Contains(request.transaction))
        {
            throw new InvalidOperationException(
                "Private purchase identity has retained visit evidence without its authorization.");
        }

        // The stock floor is the lower of the two limits. For example, if the stock floor from
        // Best is 7 and the boss progression floor is 5, the purchase records floor 5.
        int floor = Math.Min(
            ShopAccess.StockFloor(member.Best),
            ServerBossProgression.HighestFloor(member.NativeBossTier));
        // The candidate exists only in memory until QueueCommerce admits it.
        CommerceOperation candidate = new CommerceOperation
        {
            id = request.transaction,
            character = member.Character,
            kind = "purchase",
            world = ZNet.instance.GetWorldUID(),
            source = Beyond.Plugin.Integration.PrivateAnvilPurchasePolicy.Source(request.transaction),
            product = offer.Prefab,
            quantity = quantity,
            amount = amount,
            floor = floor,
            run = current.run,
            epoch = member.CharacterEpoch
        };
        // The schema requirement is checked before a binding is attached, so no binding is created
        // under an unsupported journal.
        _journal.RequirePrivateAnvilPurchaseSchema();
        // The candidate is bound to this station, hub token, offer, requested amount and the unit
        // price quoted now.
        Beyond.Plugin.Integration.AnvilPurchaseStationBinding.Create(
            candidate, station, current.hubToken, offer, request.amount,
            current.hubPrices.Get(offer));

        // The id is retained before queuing. A later request with this id but no commerce history
        // then hits the identity throw above.
        member.Transactions.Add(request.transaction);
        // The admitted operation must equal the candidate field for field, or the request throws
        // rather than leaving a queue entry that disagrees with its binding.
        var admission = QueueCommerce(
            member, "purchase", amount, floor, current.run,
            candidate.source, candidate.id, offer.Prefab, quantity, 0, 0);
        if (!admission.Matches(candidate))
        {
            throw new InvalidOperationException(
                "Private purchase queue differs from its retained binding.");
        }
        ReconcileCommerce(member);
        return true;
    }

    /// <summary>
    /// Always sends the rejection. The log warning is throttled by a key built from character,
    /// category and reason: an identical key logs at most once every 10 seconds, while a new key
    /// logs at once. For example, two identical station refusals 3 seconds apart give one log line
    /// and two rejections.
    /// </summary>
    private void RejectAnvilReadiness(
        Beyond.Plugin.Runtime.TrialHost.Member member, TrialRequest request, string category, string reason)
    {
        if (string.IsNullOrEmpty(reason))
        {
            reason = "Recovering the private anvil access point. Try again shortly.";
        }
        string key = member.Character + ":" + category + ":" + reason;
        if (key != _anvilReadinessWarning ||
            Time.unscaledTime - _anvilReadinessWarningAt >= 10f)
        {
            _anvilReadinessWarning = key;
            _anvilReadinessWarningAt = Time.unscaledTime;
            _log.LogWarning("Private anvil purchase readiness " + category + ": " +
                reason);
        }
        RejectPurchase(member, request, reason);
    }

    /// <summary>
    /// Does nothing for members without AnvilPurchases. AuthorizeEnvelope supplies both the binding
    /// token and the station uid sent with the order. Any exception keeps the operation unsent and
    /// logs a throttled warning keyed by operation id and message. A success clears that key, so
    /// the next failure logs at once.
    /// </summary>
    private void SendAnvilCommerce(
        Beyond.Plugin.Runtime.TrialHost.Member member, CommerceOperation op, CommerceOperation copy)
    {
        if (!member.AnvilPurchases)
        {
            return;
        }
        try
        {
            Beyond.Plugin.Integration.AnvilPurchaseStationBinding.Binding binding =
                Beyond.Plugin.Integration.AnvilPurchaseStationBinding.AuthorizeEnvelope(
                    op, _world, out ZDO station);
            _network.Order(member.Peer, new TrialOrder
            {
                kind = op.state == "done" ? "commercedone" : "commerce",
                commerce = copy,
                world = op.world,
                run = op.run,
                preparation = binding.token,
                targetUser = station.m_uid.UserID,
                targetId = station.m_uid.ID
            });
            _anvilPurchaseWait = "";
        }
        catch (Exception e)
        {
            string reason = op.id + ": " + e.GetBaseException().Message;
            if (reason != _anvilPurchaseWait ||
                Time.unscaledTime - _anvilPurchaseWaitAt >= 10f)
            {
                _anvilPurchaseWait = reason;
                _anvilPurchaseWaitAt = Time.unscaledTime;
                _log.LogWarning(
                    "Private anvil purchase authorization retained: " + reason);
            }
        }
    }

    /// <summary>
    /// Built once on first use from the journal's bank account and transfer lists.
    /// </summary>
    private BankLedger Bank => _bank ?? (_bank = new BankLedger(
        _journal.Data.characterBankAccounts, _journal.Data.characterBankTransfers));

    /// <summary>
    /// Decides whether the local host character may change bank coins directly. reason is
    /// reassigned before each group of checks, so a false result carries the message of the first
    /// group that failed. A true result leaves reason empty. checkpointOnly skips the final balance
    /// acknowledgement check.
    /// </summary>
    internal bool CanGrantDeveloperBank(
        Player player, CharacterAccount account, bool checkpointOnly,
        out string reason)
    {
        reason = "Wait for the local Beyond host and character to finish loading.";
        // Only the server's own local player, with a nonzero id and a valid account, while the
        // world is ready and no shutdown has started, can pass.
        if (_shutdown.Started || !_world.Ready || ZNet.instance?.IsServer() != true ||
            player == null || player != Player.m_localPlayer ||
            player.GetPlayerID() == 0L || account == null || !account.Valid)
        {
            return false;
        }
        // The host must have a member entry under its own uid, and that entry's character must be
        // the local player's id written in invariant text.
        long hostPeer = ZNet.GetUID();
        if (!_members.TryGetValue(hostPeer, out Beyond.Plugin.Runtime.TrialHost.Member member) ||
            member.Peer != hostPeer)
        {
            return false;
        }
        if (member.Character != player.GetPlayerID().ToString(CultureInfo.InvariantCulture))
        {
            return false;
        }
        if (!TryPlayer(hostPeer, out string selected, out Vector3 position, out bool alive) ||
            !alive || selected != member.Character)
        {
            return false;
        }
        reason = "Finish the pending character reset or transaction dismissal before changing bank coins.";
        // A pending reset in either direction, or a dismissal save not yet written, blocks bank
        // changes.
        if (member.ResetEpoch.Length != 0 || member.ResetFromEpoch.Length != 0 ||
            _dismissalSavePending.Contains(member.Character))
        {
            return false;
        }
        reason = "Finish pending bank transfers, purchases and rewards before changing bank coins.";
        // Transfers still waiting, or settled but not yet confirmed by the client, count as
        // pending.
        if (_journal.Data.characterBankTransfers.Any(transfer =>
                transfer.character == member.Character &&
                (transfer.state == "waiting" ||
                 (transfer.state == "settled" && !transfer.confirmed))) ||
            CommerceBusy(member.Character))
        {
            return false;
        }
        reason = "Finish your current portal preparation, payment or trader transfer before changing bank coins.";
        // Any open portal preparation, coin-paid key opening, trader admission, reserved or
        // cancelled hub transfer, stone lease, or rift walk or realm activity for the host blocks
        // the change.
        if (_preparing?.Peer == hostPeer || _opening?.character == member.Character ||
            Admission?.Opener == member.Character ||
            _stoneLease.Owner == hostPeer ||
            _journal.Data.keyOpenings.Any(opening =>
                opening.coinPayment && opening.character == member.Character &&
                opening.state != "opened" && opening.state != "settled") ||
            _journal.Data.traderAdmissions.Any(admission =>
                admission.character == member.Character &&
                (admission.state == "preparing" || admission.state == "paying")) ||
            _journal.Data.hubTransfers.Any(transfer =>
                transfer.character == member.Character &&
                (transfer.state == "reserved" || transfer.state == "cancelled")) ||
            BeyondPlugin.Instance?.RiftWalk?.BusyPeer(hostPeer) == true ||
            BeyondPlugin.Instance?.Runtime?.Realm?.BusyPeer(hostPeer) == true)
        {
            return false;
        }
        reason = "Finish your visit or arrival, then use safe outdoor ground or the arrived trader refuge.";
        // Membership 0 needs no owned session, no recovery record and an outdoor opening position.
        // Membership 3 needs a fully arrived hub visit. Every other membership value is refused.
        TrialHost.Session owned = Owned(member);
        if (member.Membership == 0)
        {
            if (owned != null || _journal.Find(member.Character) != null || !OpeningOutside(position))
            {
                return false;
            }
        }
        else if (member.Membership == 3)
        {
            RecoveryRecord current = HubRecord(member);
            // An empty record epoch accepts any account epoch, and an owned session must share the
            // visit's run and still allow shop use.
            if (current == null || !current.hubArrived || current.hubDeparture.Length != 0 ||
                !IsHubPeer(hostPeer) || member.SupportToken != current.hubToken ||
                (current.epoch.Length != 0 && current.epoch != account.epoch ||
                    owned != null && (owned.Run != current.run ||
                    !owned.Attempt.CanUseShop(member.Character))))
            {
                return false;
            }
            TraderVisitAdmission admission = DirectAdmission(member);
            // A paid hub visit also requires a valid arrived direct admission whose payment, token
            // and epoch all match.
            if (current.hubPayment.Length != 0 &&
                (admission == null || !admission.Valid || admission.state != "arrived" ||
                 admission.payment != current.hubPayment ||
                 admission.token != current.hubToken || admission.epoch != account.epoch))
            {
                return false;
            }
        }
        else
        {
            return false;
        }
        if (!checkpointOnly)
        {
            // The member's accepted snapshot and the saved BankAccount must both agree with the
            // account's revision and balance before coins may change.
            reason = "Wait for the host to acknowledge this character's current saved bank balance.";
            BankAccount current = _journal.Data.characterBankAccounts.Find(saved =>
                saved.character == member.Character);
            if (!member.CharacterReady || member.BankBlocked ||
                member.CharacterEpoch != account.epoch ||
                member.BankRevision != account.revision ||
                member.BankBalance != account.balance ||
                current == null || current.revision != account.revision ||
                current.balance != account.balance ||
                current.dismissedBefore != account.dismissedBefore)
            {
                return false;
            }
        }
        reason = "";
        return true;
    }

    /// <summary>
    /// Handles bank declines, confirmations, results, deposits and withdrawals, and returns false
    /// only for other kinds. Stale, malformed or out-of-place requests return true without effect,
    /// so they are dropped instead of passed to other handlers.
    /// </summary>
    private bool HandleBank(
        Beyond.Plugin.Runtime.TrialHost.Member member, TrialRequest request, Vector3 position,
        bool alive)
    {
        // A waiting transfer is cancelled with zero coins moved only when the client is ready, not
        // blocked, and reports a bank revision newer than the transfer's.
        if (request.kind == "bankdeclined")
        {
            BankTransfer pending = Bank.Find(member.Character, request.transaction);
            if (pending == null || pending.state != "waiting" || !request.characterReady ||
                request.bankBlocked || request.bankRevision <= pending.revision)
            {
                return true;
            }
            if (!Bank.Settle(pending, 0))
            {
                return true;
            }
            // Marking it confirmed straight away keeps ReconcileBank from resending a transfer
            // that moved nothing.
            pending.confirmed = true;
            AcceptCharacter(member, request, false);
            _journal.Save(true);
            SendState(member);
            Tell(member.Peer, L.Wire("A stale bank request was cancelled without moving coins. Please retry."));
            return true;
        }
        if (request.kind == "bankconfirmed")
        {
            // The confirmation must name a settled, unconfirmed transfer and repeat the exact
            // moved amount.
            BankTransfer transfer = Bank.Find(member.Character, request.transaction);
            if (transfer == null || transfer.state != "settled" || transfer.moved != request.amount ||
                transfer.confirmed)
            {
                return true;
            }
            transfer.confirmed = true;
            _journal.Save(true);
            Bank.Trim(member.Character);
            // The "bank:" id is released only after the confirmation is saved, then the release
            // itself is saved.
            member.Transactions.Remove("bank:" + transfer.transaction);
            _journal.Save(true);
            return true;
        }
        if (request.kind == "bankresult")
        {
            BankTransfer pending = Bank.Find(member.Character, request.transaction);
            // The transfer is settled with the amount the client reports, then resent; because it
            // is now settled, the order goes out as "banksettled" for the client to confirm.
            if (pending == null || !request.characterReady || !Bank.Settle(
                pending, request.amount))
            {
                return true;
            }
            AcceptCharacter(member, request, false);
            _journal.Save(true);
            SendState(member);
            SendBankOrder(member, pending);
            return true;
        }
        if (request.kind != "bankdeposit" && request.kind != "bankwithdraw")
        {
            return false;
        }
        // Only 500 and 2000 are valid amounts; any other value is dropped.
        if (request.amount != 500 && request.amount != 2000)
        {
            return true;
        }
        AcceptCharacter(member, request, false);
        // A quote made against an older revision or balance is ignored, so the client must refresh
        // before retrying.
        if (request.bankRevision != member.BankRevision || request.characterBalance != member.BankBalance)
        {
            return true;
        }
        if (CommerceBusy(member.Character))
        {
            Tell(member.Peer, L.Wire("Waiting for the previous coin operation to finish."));
            return true;
        }
        if (!member.CharacterReady || member.BankBlocked)
        {
            Tell(member.Peer, L.Wire("Character bank needs recovery before coins can move. Evidence retained."));
            return true;
        }
        TrialHost.Session owned = Owned(member);
        // Outside the hub bank path, the shop path is required: alive, in a run-matched owned
        // session, membership 3, shop usable, inside the shop area and within 8 units of the
        // trader.
        if (!HubBankAllowed(member, request, position, alive) && (!alive || owned == null ||
            owned.Run != request.run || member.Membership != 3 || !owned.Attempt.CanUseShop(member.Character) ||
            !_world.IsShop(position, owned.Slot, owned.Floor) ||
            Vector3.Distance(position, _world.TraderAt(owned.Slot, owned.Floor)) > 8f))
        {
            return true;
        }
        // Only a new transaction reserves a "bank:" id, capped at 512. A retry of an existing
        // transfer skips this and goes straight to TryAuthorize.
        if (Bank.Find(member.Character, request.transaction) == null)
        {
            if (member.Transactions.Count >= 512 ||
                !member.Transactions.Add("bank:" + request.transaction))
            {
                return true;
            }
        }
        string operation = request.kind == "bankdeposit" ? "deposit" : "withdraw";
        if (!Bank.TryAuthorize(member.Character, request.transaction, operation, request.amount,
                out BankTransfer authorized, out string reason))
        {
            // The ledger's refusal reason is passed to the peer unchanged, and fresh state follows
            // so the client's quote can be corrected.
            Tell(member.Peer, reason);
            SendState(member);
            return true;
        }
        Bank.Trim(member.Character);
        _journal.Save(true);
        SendState(member);
        SendBankOrder(member, authorized);
        return true;
    }

    /// <summary>
    /// A settled transfer is sent as "banksettled" with the coins actually moved. An unsettled
    /// deposit goes as "bankdebit" and an unsettled withdrawal as "bankcredit", both carrying the
    /// requested amount. For example, an open 500 deposit sends bankdebit 500, and a declined one
    /// later sends banksettled 0.
    /// </summary>
    private void SendBankOrder(
        Beyond.Plugin.Runtime.TrialHost.Member member, BankTransfer transfer)
    {
        _network.Order(member.Peer, new TrialOrder
        {
            kind = transfer.state == "settled" ? "banksettled" :
                transfer.kind == "deposit" ? "bankdebit" : "bankcredit",
            transaction = transfer.transaction,
            coins = transfer.state == "settled" ? transfer.moved : transfer.amount,
            world = ZNet.instance.GetWorldUID(),
            bankKind = transfer.kind,
            bankAmount = transfer.amount,
            bankRevision = transfer.revision
        });
    }

    /// <summary>
    /// Resends the character's pending transfer, or else the first settled but unconfirmed one, so
    /// an interrupted exchange can finish. Characters that are not ready, or whose dismissal save
    /// is pending, are left alone.
    /// </summary>
    private void ReconcileBank(Beyond.Plugin.Runtime.TrialHost.Member member)
    {
        if (!member.CharacterReady || _dismissalSavePending.Contains(member.Character))
        {
            return;
        }
        BankTransfer transfer = Bank.Pending(member.Character) ??
            _journal.Data.characterBankTransfers.FirstOrDefault(t => t.character == member.Character &&
                t.state == "settled" && !t.confirmed);
        if (transfer == null)
        {
            return;
        }
        // The journal is saved before the order goes out, so anything the peer acts on is already
        // stored.
        _journal.Save(true);
        SendBankOrder(member, transfer);
    }

    /// <summary>
    /// Always clears the member's boundary tracker, even when no order is sent. Then, only for a
    /// matching live session and recovery record, sends fresh state and a "floorboundary" order
    /// pointing at the floor entry.
    /// </summary>
    private void SendBoundaryReturn(
        Beyond.Plugin.Runtime.TrialHost.Member member, TrialHost.Session session)
    {
        member.ArenaBoundary.Reset();
        if ((member.Membership != 2 && member.Membership != 5) ||
            member.ResetEpoch.Length != 0 ||
            member.SupportToken != session.SupportToken || !_world.LayoutReady(session.Slot, session.Floor) ||
            session.Attempt.Phase == FloorPhase.Completed || session.Attempt.Phase == FloorPhase.Failed ||
            member.BoundarySequence == long.MaxValue)
        {
            return;
        }
        // The saved record must agree with the session on run, floor and slot, and with the
        // member's epoch, and must not be a shared hub record.
        RecoveryRecord record = _journal.Find(member.Character);
        if (record == null || record.run != session.Run || record.floor != session.Floor ||
            record.slot != session.Slot || record.epoch != member.CharacterEpoch ||
            record.sharedHub)
        {
            return;
        }
        SendState(member);
        _network.Order(member.Peer, new TrialOrder
        {
            kind = "floorboundary",
            world = ZNet.instance.GetWorldUID(),
            run = session.Run,
            preparation = session.SupportToken,
            floor = session.Floor,
            boundarySlot = session.Slot,
            boundaryCharacter = long.Parse(member.Character, CultureInfo.InvariantCulture),
            characterEpoch = member.CharacterEpoch,
            boundaryMembership = member.Membership,
            boundarySequence = ++member.BoundarySequence,
            position = _world.EntryAt(session.Slot, session.Floor)
        });
    }

    /// <summary>
    /// Returns the epoch of the first ready member for this character that is not mid-reset; false
    /// when there is none or its epoch is empty.
    /// </summary>
    internal bool TryCharacterEpoch(long character, out string epoch)
    {
        Beyond.Plugin.Runtime.TrialHost.Member member = _members.Values.FirstOrDefault(m =>
            m.Character == character.ToString(CultureInfo.InvariantCulture) &&
            m.CharacterReady && m.ResetEpoch.Length == 0);
        epoch = member?.CharacterEpoch ?? "";
        return epoch.Length != 0;
    }
    /// <summary>
    /// Takes the request's character snapshot onto the member. A ready member ignores an older
    /// revision, or the same revision with a different balance. A revision below the ledger's
    /// blocks the bank instead. For example, a ready member at revision 4 with 1000 coins ignores
    /// revision 4 with 900, but accepts revision 5 with 900 if the ledger is at 5 or lower.
    /// </summary>
    private void AcceptCharacter(
        Beyond.Plugin.Runtime.TrialHost.Member member, TrialRequest request, bool recoverProgress = true)
    {
        if (member.ResetEpoch.Length != 0)
        {
            return;
        }
        // When the dismissal acceptance returns false, the snapshot is left unapplied.
        if (!AcceptTransactionDismissal(member, request))
        {
            return;
        }
        if (member.CharacterReady && (request.bankRevision < member.BankRevision ||
            request.bankRevision == member.BankRevision &&
            request.characterBalance != member.BankBalance))
        {
            return;
        }
        if (request.bankRevision < Bank.Revision(member.Character))
        {
            member.BankBlocked = true;
            return;
        }
        // The snapshot counts only if the epoch is an "N" Guid, best is from -1 to 20, rift tier
        // from 1 to 10, balance from 0 to 1000000000 and the revision is non-negative and below
        // long.MaxValue. A failure clears CharacterReady and keeps the earlier field values.
        member.CharacterReady = request.characterReady &&
            Guid.TryParseExact(request.characterEpoch, "N", out _) &&
            request.characterBest >= -1 && request.characterBest <= 20 &&
            request.characterRiftTier >= 1 && request.characterRiftTier <= 10 &&
            request.characterBalance >= 0 && request.characterBalance <= 1000000000 &&
            request.bankRevision >= 0 && request.bankRevision < long.MaxValue;
        if (!member.CharacterReady)
        {
            return;
        }
        member.CharacterEpoch = request.characterEpoch;
        member.Best = request.characterBest;
        member.FullReset = request.characterFullReset;
        member.HighestRiftTier = request.characterRiftTier;
        member.BankBalance = request.characterBalance;
        member.BankRevision = request.bankRevision;
        member.BankBlocked = request.bankBlocked;
        member.Deaths = request.deaths;
        member.BossKills = request.bossKills;
        member.TrackingSince = request.trackingSince;
        // The ledger is aligned with the balance and revision just accepted, so later bank checks
        // compare against the same numbers.
        Bank.Synchronize(member.Character, member.BankBalance, member.BankRevision);
        if (!recoverProgress)
        {
            return;
        }
        // A journal completion higher than the character's Best is pushed back when its epoch
        // matches, or when it has no epoch and the request allows legacy progress.
        CompletionRecord owned = _journal.Data.completions.Find(c => c.character == member.Character);
        if (owned != null && owned.highest > member.Best && (owned.epoch == member.CharacterEpoch ||
            owned.epoch.Length == 0 && request.allowLegacyProgress))
        {
            SendProgress(member, owned.highest);
        }
    }

    /// <summary>
    /// Sends a "characterprogress" order tagged with the member's current epoch and the world uid.
    /// </summary>
    private void SendProgress(Beyond.Plugin.Runtime.TrialHost.Member member, int floor)
    {
        _network.Order(member.Peer, new TrialOrder
        {
            kind = "characterprogress",
            characterEpoch = member.CharacterEpoch,
            floor = floor,
            world = ZNet.instance.GetWorldUID()
        });
    }
}
