/*
 * Places a shared landmark on a ring around the start temple, and passes every client request
 * through the host's checks before that request can change membership, purchases, bank or run
 * state. TryPlace is polled until it saves a landmark position in the journal and then confirms
 * that saved position to the world on each later call. Request checks, in order, shutdown, world
 * readiness, player identity, the reset fence, dismissal epochs and rate limits. It then hands the
 * request to the specialised handlers or to its own enter, arrival, shop and purchase branches.
 * SendState builds the snapshot a client mirrors, while SendArenaOrder, SendShopOrder, SendReward
 * and Return issue movement and payout orders that re-read the journal's recovery record instead
 * of trusting request data. Membership is set to 1 on enter, 2 on confirmed arrival, 5 on a clear,
 * 4 when a return order goes out and 0 after the return is confirmed; the shop branches expect 3.
 */
using System;
using System.Globalization;
using System.Linq;
using BepInEx.Logging;
using Beyond.Core;
using Beyond.Plugin.Integration;
using Beyond.Plugin.World;
using UnityEngine;

namespace Beyond.Plugin.Runtime;

#pragma warning disable CS0169,CS0649,IDE0044,IDE0060,IDE1006

// Owns all shared Trial instances and applies every authoritative guard.
internal sealed partial class TrialHost : IDisposable
{
    /// <summary>
    /// Returns true only when the journal holds a placed landmark that has just been confirmed to
    /// the world. Otherwise it reports a startup stage and returns false, so callers keep polling.
    /// </summary>
    private bool TryPlace()
    {
        // Calls that fall inside the two-second window return before the timestamp is moved, so
        // frequent polling does not push the next attempt further away.
        if (Time.unscaledTime < _nextPlacement) return false;
        _nextPlacement = Time.unscaledTime + 2f;
        // Once a landmark has been saved, the whole search is skipped and the stored stone
        // position is confirmed again on every call.
        if (!_journal.Data.placed)
        {
            // Without the temple position there is no ring centre, so the stage is reported and
            // the next poll tries again.
            if (
                ZoneSystem.instance == null
                || !ZoneSystem.instance.GetLocationIcon("StartTemple", out var temple)
            )
            {
                LandmarkStage(HostStartupStage.Locating, "StartTemple location is not available.");
                return false;
            }

            var landmarkAttempted = false;
            // The cursor selects one of twelve slots spaced 30 degrees apart on a 35 metre ring.
            // For example, cursor 3 gives angle π/2, so the candidate is temple + (0, 0, 35). Only
            // this preferred candidate's terrain is prepared before the scan below.
            var firstPreferred = _placementCursor * Mathf.PI / 6f;
            var firstCandidate =
                temple + new Vector3(Mathf.Cos(firstPreferred) * 35f, 0f, Mathf.Sin(firstPreferred) * 35f);
            if (!PreparePlacementTerrain(firstCandidate))
            {
                // The waiting-terrain stage is published only when _placementNativeError is false;
                // otherwise the stage set elsewhere is left in place.
                if (!_placementNativeError)
                {
                    LandmarkStage(
                        HostStartupStage.WaitingTerrain,
                        "Preparing candidate zone " + ZoneSystem.GetZone(firstCandidate) + ".");
                }
                return false;
            }
            var pendingTerrain = 0;
            var pendingNative = 0;
            var tooWet = 0;
            var tooSteep = 0;
            // The scan always starts at angle zero, not at the cursor, and takes the first slot
            // that passes every check. Each counter records why a slot was skipped, and these
            // counts go into the stage message.
            for (var offset = 0; offset < 12; offset++)
            {
                var angle = offset * Mathf.PI / 6f;
                var candidate = temple + new Vector3(Mathf.Cos(angle) * 35f, 0f, Mathf.Sin(angle) * 35f);
                // The ground height is read only after the slot's heightmap exists and its zone is
                // loaded; until then the slot counts as terrain pending.
                if (
                    Heightmap.FindHeightmap(candidate) == null
                    || !ZoneSystem.instance.IsZoneLoaded(candidate)
                )
                {
                    pendingTerrain++;
                    continue;
                }
                candidate.y = ZoneSystem.instance.GetGroundHeight(candidate);
                // The candidate is snapped to the ground and rejected if it sits within 1 metre of
                // the water level. For example, with water level 30, ground at 30.8 counts as wet
                // and ground at 31.2 passes.
                if (candidate.y <= ZoneSystem.instance.m_waterLevel + 1f)
                {
                    tooWet++;
                    continue;
                }
                // A slot on ready terrain still waits until the scene reports its area ready.
                if (ZNetScene.instance == null || !ZNetScene.instance.IsAreaReady(candidate))
                {
                    pendingNative++;
                    continue;
                }
                // The box is centred 2 metres above the ground with half extents (7, 2, 3), so it
                // tests an axis-aligned volume 14 by 4 by 6 metres. Any piece or static solid
                // collider inside it counts under tooSteep.
                if (
                    Physics.CheckBox(
                        candidate + Vector3.up * 2f,
                        new Vector3(7f, 2f, 3f),
                        Quaternion.identity,
                        LayerMask.GetMask("piece", "static_solid"))
                )
                {
                    tooSteep++;
                    continue;
                }
                // The previous stone is kept so that a failed save can restore the in-memory
                // journal exactly, leaving it unplaced.
                var previousStone = _journal.Data.stone;
                _journal.Data.stone = candidate;
                _journal.Data.placed = true;
                try
                {
                    _journal.Save(true);
                }
                catch
                {
                    // A landmark cannot serve signs or rifts unless its exact receipt
                    // is durable. Keep the place idempotent and retry persistence.
                    _journal.Data.stone = previousStone;
                    _journal.Data.placed = false;
                    _landmarkPersistenceBlocked = true;
                    // After restoring the journal and setting _landmarkPersistenceBlocked, the
                    // exception reaches the caller. No landmark is confirmed from unsaved data.
                    throw;
                }
                landmarkAttempted = true;
                break;
            }
            // When no slot was accepted, the cursor moves forward so that the next poll prepares
            // terrain somewhere else.
            if (!landmarkAttempted)
            {
                // Move to the next slot outside this candidate's zone so one
                // unready zone does not pin placement.
                var firstZone = ZoneSystem.GetZone(firstCandidate);
                // The cursor advances until it reaches a slot in a different zone from the
                // candidate just prepared. If all twelve slots share that zone, twelve steps bring
                // it back to its starting slot.
                for (var offset = 0; offset < 12; offset++)
                {
                    _placementCursor = (_placementCursor + 1) % 12;
                    var angle = _placementCursor * Mathf.PI / 6f;
                    var anchor = temple
                        + new Vector3(Mathf.Cos(angle) * 35f, 0f, Mathf.Sin(angle) * 35f);
                    if (ZoneSystem.GetZone(anchor) != firstZone) break;
                }
                // Native pending takes priority over terrain pending, so NoSpace is reported only
                // when every slot that was checked turned out wet or obstructed.
                LandmarkStage(
                    pendingNative > 0 ? HostStartupStage.WaitingNative :
                    pendingTerrain > 0 ? HostStartupStage.WaitingTerrain : HostStartupStage.NoSpace,
                    "Candidates: terrain pending=" + pendingTerrain
                        + ", native objects pending=" + pendingNative
                        + ", wet=" + tooWet + ", obstructed=" + tooSteep + ".");
                return false;
            }
        }
        // This point is reached right after a successful save and again on every later poll once
        // the landmark is placed.
        _world.ConfirmStone(_journal.Data.stone);
        LandmarkStage(
            HostStartupStage.Ready, "Validated landmark published; existing support anchors retained.");
        return true;
    }

    /// <summary>
    /// This is the single entry point for client requests. The checks run in a fixed order, and
    /// each early return leaves state untouched, so moving a check can let a request through before
    /// its guard.
    /// </summary>
    public void Request(long peer, TrialRequest request)
    {
        if (_shutdown.Started)
            return;
        // Difficulty changes and boss deaths are handled before world readiness and before the
        // peer is bound to a character.
        if (request.kind == "difficulty")
        {
            ChangeDifficulty(peer, request);
            return;
        }
        if (request.kind == "bossdeath")
        {
            RecordBossDeath(peer, request);
            return;
        }
        // Boss progress is accepted even before the world is ready, so the member's boss tier can
        // be known at startup. Every other kind gets the current startup stage instead.
        if (!_world.Ready && request.kind != "bossprogress")
        {
            RequestWaiting(peer, _startupStage, _startupDetail);
            return;
        }
        if (!TryPlayer(peer, out var character, out var position, out var arena))
        {
            RequestWaiting(
                peer, HostStartupStage.WaitingPlayer, PlayerWaitReason(peer));
            return;
        }
        // A peer's first request creates its Member. The same character cannot be held by two
        // peers at once.
        if (!_members.TryGetValue(peer, out var member))
        {
            if (_members.Values.Any(m => m.Character == character))
            {
                Tell(peer, L.Wire("This character already has an active connection."));
                return;
            }
            member = new Member { Peer = peer, Character = character };
            _members.Add(peer, member);
        }
        // Once bound, a peer whose live character differs from its recorded one is ignored
        // completely.
        if (member.Character != character) return;
        if (
            request.kind is "hello" or "character"
        ) member.BoundaryReturn = request.boundaryReturn == 1;
        if (request.kind == "dismissactions")
        {
            AuthorizeOutdoorDismissal(member, request, position, arena);
            return;
        }
        // A hello or character request that reports a newer dismissal cut-off than the bank is
        // checkpointed first. If that checkpoint throws, the member is marked not ready and
        // bank-blocked, and the request stops there.
        if (
            request.kind is "hello" or "character"
            && request.dismissedBefore > Bank.DismissedBefore(member.Character)
        )
        {
            try
            {
                if (!AcceptTransactionDismissal(member, request))
                {
                    SendState(member);
                    return;
                }
            }
            catch (Exception exception)
            {
                member.CharacterReady = false;
                member.BankBlocked = true;
                _log.LogError("Dismissal host checkpoint must retry: " + exception);
                return;
            }
        }
        // The private purchase flags are refreshed only by hello, character or their own buy kind.
        if (
            request.kind is "hello" or "character" or "buyrunechest"
        ) member.RunicChestPurchases =
                PrivateRunicChestPurchasePolicy.AcceptsClient(
                    request.runicChestPurchases);
        if (
            request.kind is "hello" or "character" or "buyanvil"
        ) member.AnvilPurchases =
                PrivateAnvilPurchasePolicy.AcceptsClient(
                    request.anvilPurchases);
        if (request.kind == "bossprogress")
        {
            // Boss progress is trusted only when the reported world UID and the character id,
            // formatted invariantly, match this world and this peer's character.
            var trusted = request.bossProgressWorld == ZNet.instance.GetWorldUID()
                && request.bossProgressCharacter.ToString(CultureInfo.InvariantCulture)
                    == character;
            // Invalid tiers or masks are dropped, and so is any report less than one second after
            // the member's last accepted one.
            if (
                !trusted
                || !ServerBossProgression.ValidTier(request.characterBossTier)
                || !TrophyShopRules.ValidMask(request.characterBossMask)
                || Time.unscaledTime - member.LastBossProgress < 1f
            ) return;
            member.LastBossProgress = Time.unscaledTime;
            member.NativeBossTier = request.characterBossTier;
            member.NativeBossMask = request.characterBossMask;
            member.NativeYagluth = request.characterYagluth;
            member.BalrogQuestDefeated = request.balrogQuestDefeated;
            // Before the world is ready the values are stored without sending a snapshot, because
            // the state depends on a ready world.
            if (_world.Ready) SendState(member);
            return;
        }
        // A pending full reset fences the member. Only a matching resetdeclined, or a hello or
        // character request proving the reset finished, clears it. That proof needs the new epoch,
        // the full-reset flag and a revision of exactly ResetRevision + 1; for example,
        // ResetRevision 7 requires 8.
        if (member.ResetEpoch.Length > 0)
        {
            if (
                request.kind == "resetdeclined"
                && request.transaction == member.ResetEpoch
            )
            {
                member.ResetFromEpoch = member.ResetEpoch = "";
                AcceptCharacter(member, request, false);
                SendState(member);
                return;
            }
            if (
                request.kind != "hello" && request.kind != "character"
                || !request.characterReady
                || request.characterEpoch != member.ResetEpoch
                || request.bankRevision != member.ResetRevision + 1
                || !request.characterFullReset
            )
            {
                // Survives one or more lost reset replies. A stale client may
                // tell us to retry, but the host-owned order is the answer.
                if (
                    request.kind is "hello" or "character"
                    && request.characterReady
                    && request.characterEpoch == member.ResetFromEpoch
                    && request.bankRevision == member.ResetRevision
                ) _network.Order(member.Peer, new TrialOrder {
                    kind = "characterresetall",
                    characterEpoch = member.ResetFromEpoch,
                    resetEpoch = member.ResetEpoch,
                    resetRevision = member.ResetRevision,
                    world = ZNet.instance.GetWorldUID(),
                });
                SendState(member); return;
            }
            // The fence is cleared before journal progress is reset, so this request continues as
            // an ordinary hello or character request.
            member.ResetFromEpoch = member.ResetEpoch = "";
            _journal.ResetProgress(member.Character);
        }
        // Because && binds tighter than ||, the anvil and rune-chest exclusions apply only to the
        // buy prefix. Start, enter and hub_visit are always rate-limited.
        if (request.kind == "start" || request.kind == "enter" || request.kind == "hub_visit"
            || request.kind.StartsWith("buy", StringComparison.Ordinal)
            && request.kind != "buyanvil"
            && request.kind != "buyrunechest")
        {
            // Requests closer than 0.03 seconds to the last accepted one are dropped. Purchases
            // get an explicit rejection, and LastRequest is not moved by a rejected request.
            if (Time.unscaledTime - member.LastRequest < 0.03f)
            {
                if (ShopCatalogue.ForRequest(request.kind) != null)
                    RejectPurchase(member, request,
                        "Purchase requested too quickly. No new purchase was authorized.");
                return;
            }
            member.LastRequest = Time.unscaledTime;
        }
        // The member's own session is preferred. Only an enter request may name another run, which
        // is looked up here.
        var session = Owned(member) ?? (request.kind == "enter" ? Find(request.run) : null);
        try
        {
        // Apart from hello and character, any request carrying a dismissal cut-off different from
        // the bank's is stale and is ignored.
        if (request.kind != "hello" && request.kind != "character"
            && request.dismissedBefore != Bank.DismissedBefore(member.Character))
            return;
        // The finally block closes the performance bucket on every return path of the hello
        // reconcile.
        if (request.kind == "hello")
        {
            var performance = BeyondPerformance.Begin(PerformanceBucket.HostReconcile);
            try
            {
            AcceptCharacter(member, request, true);
            var existing = _journal.Find(character);
            // A floor award already issued in the same character epoch is re-sent as progress,
            // unless it was a hub rift.
            if (
                existing != null
                && existing.awardIssued
                && !existing.hubRift
                && existing.epoch == member.CharacterEpoch
            ) SendProgress(member, existing.floor);
            SendState(member);
            AnnounceReady(member);
            ReconcileGatePayments(member);
            ReconcileBank(member);
            ReconcileCommerce(member);
            if (
                _journal.Find(character)?.sharedHub == true
                && member.Membership == 3
            )
            {
                // A reconnected GUI may replace BeyondState with its
                // default shared-hub snapshot. Send the snapshot first, then
                // the server-authored room position/radius patch.
                SendState(member);
                SendSharedHubOrder(member);
                return;
            }
            // A member with a recovery record who is outside or already returning is sent the
            // return order again.
            if (_journal.Find(character) != null && member.Membership is 0 or 4)
            {
                Return(member);
                return;
            }
            // Any other member resumes the order that matches their membership: arena, shop when
            // not already standing in it, or reward.
            if (
                member.Membership == 1 && session != null
            )
            {
                SendArenaOrder(member, session);
            }
            else if (
                member.Membership == 3 && session != null
                && !_world.IsShop(position, session.Slot, session.Floor)
            ) SendShopOrder(member, session);
            else if (member.Membership == 5 && session != null)
            {
                SendReward(member, session);
            }
            return;
            }
            finally
            {
                BeyondPerformance.End(
                    PerformanceBucket.HostReconcile, performance, 0, 0L);
            }
        }
        if (request.kind == "character")
        {
            AcceptCharacter(member, request, true);
            SendState(member);
            return;
        }
        // Each handler returns true once it has consumed the request, so this order decides which
        // handler sees a shared kind first.
        if (HandleEntryShrine(member, request, position, arena)) return;
        if (HandleCommerce(member, request)) return;
        if (HandleBank(member, request, position, arena)) return;
        if (HandleRunicChestPurchase(member, request, position, arena)) return;
        if (HandleAnvilPurchase(member, request, position, arena)) return;
        if (HandleDirectTrader(member, request, position, arena)) return;
        if (HandleSharedHub(member, request, position, arena)) return;
        if (HandlePreparationReply(member, request)) return;
        if (HandleStone(member, request, position, arena)) return;
        if (request.kind == "returned")
        {
            // A return is confirmed only for the recorded run and within 15 metres of the recorded
            // origin. An outside member with no record just gets a fresh snapshot.
            var completed = _journal.Find(character);
            if (
                member.Membership is 0 or 4
                && completed != null
                && completed.run == request.run
                && Vector3.Distance(position, completed.origin) < 15f
            )
            {
                FinishReturn(member);
                if (session != null) ReleaseIfEmpty(session);
            }
            else if (completed == null && member.Membership == 0) SendState(member);
            return;
        }
        // The revival service may delay a native death. Elimination happens only when it does not.
        if (
            request.kind == "died" && session != null
            && session.Run == request.run && IsParticipant(member)
        )
        {
            var deathId = long.Parse(member.Character, CultureInfo.InvariantCulture);
            RevivalService.NotifyDeath(session.Run, deathId);
            if (!RevivalService.DelayNativeDeath(session.Run, deathId))
                Eliminate(member, session);
            return;
        }
        // The remaining transitions have run-scoped arrival/support proofs.
        // Never default a lost message to the player's newly-selected UI run.
        if (!arena) return;
        if (session == null || session.Run != request.run) return;
        // Support replies only count when they match this session's support. A ready reply waits
        // until the floor layout is ready.
        if (
            (request.kind == "supportready" || request.kind == "supportfailed")
            && member.Membership != 0 && MatchesSupport(session, request)
        )
        {
            if (request.kind == "supportfailed")
            {
                Eliminate(member, session);
                Tell(peer, L.Wire("Local floor preparation failed. Returning safely; other party members continue."));
            }
            else if (!_world.LayoutReady(session.Slot, session.Floor)) return;
            else
            {
                // The member's copy of the session token is what later allows arena and shop
                // orders and arrival.
                member.SupportToken = session.SupportToken;
                if (member.Membership == 1) SendArenaOrder(member, session);
                else if (member.Membership == 3) SendShopOrder(member, session);
            }
            return;
        }
        // Entry needs the player to be within 7 metres of the gate.
        if (request.kind == "enter")
        {
            // A late or spoofed enter is ignored; it can never spend progress,
            // join, or move a player before the matching native round begins.
            if (!session.Gate.Near(position.x, position.y, position.z, 7f)) return;
            // A repeated enter from an entering member re-sends their orders without reserving a
            // second place.
            if (member.Membership == 1 && Owned(member) == session)
            {
                SendState(member);
                SendArenaOrder(member, session);
                return;
            }
            // Never enter on a transport default. Missing/stale profile data
            // is recoverable, while the earlier floor-one gate is a valid
            // server default only after the saved profile is trusted.
            if (!member.CharacterReady)
            {
                Tell(peer, L.Wire("Waiting for this character's saved Beyond account.")); return;
            }
            if (!ServerBossProgression.AllowsFloor(
                member.NativeBossTier, session.Floor, _settings.LockFloorsBehindBossProgression.Value))
            {
                Tell(peer, ServerBossProgression.LockedReason(
                    member.NativeBossTier, session.Floor, true)); return;
            }
            // Hub peers may enter from any state. Others must be outside, have no recovery record
            // and stand at a valid outside opening.
            var fromHub = IsHubPeer(member.Peer);
            if (!fromHub && (member.Membership != 0 || _journal.Find(character) != null)) return;
            if (!OpeningOutside(position) && !fromHub) return;
            var departure = position;
            // Encode the local world instant synchronously. A render-delayed
            // packet is then represented precisely, with no ping heuristic.
            var now = Time.timeAsDouble;
            // The press time is clamped to host time. For example, with now 100.0, a pressedAt of
            // 100.2 reserves at 100.0, while 99.7 is used as is. NaN and infinite values are
            // rejected.
            if (
                !double.IsFinite(request.pressedAt)
                || !_directory.TryReserve(
                    session.Instance.RunId, character, now, Math.Min(now, request.pressedAt))
            )
            {
                Tell(peer, L.Wire("This gate no longer accepts entry, or the party is full. Open another gate when it closes.")); return;
            }
            if (
                fromHub && !TryPrepareHubDeparture(
                    member.Peer, session.Run, out departure)
            )
            {
                // A failed hub departure gives back the reserved place.
                _directory.ReleasePlayer(character); return;
            }
            // Clearing the support token makes arrival wait for a fresh support reply. The journal
            // records the departure as this member's return origin.
            member.Membership = 1;
            member.SupportToken = "";
            member.Transactions.Clear();
            _journal.Track(character, session.Run, departure, session.Slot, session.Floor,
                member.CharacterEpoch);
            SendState(member);
            SendArenaOrder(member, session);
        }
        else if (
            request.kind == "arrived" && member.Membership == 1
            && MatchesSupport(session, request)
            && member.SupportToken == session.SupportToken
            && _world.IsArena(position, session.Slot, session.Floor)
        )
        {
            // Membership becomes 2 only when the attempt accepts the arrival, and that is also
            // when the paid entry is observed.
            if (session.Attempt.ConfirmArrival(character, Time.timeAsDouble))
            {
                ObservePaidEntry(session);
                member.Membership = 2;
                CompleteHubDeparture(member.Peer, session.Run);
                SendState(member);
            }
        }
        else if (
            request.kind == "shop" && member.Membership == 5
            && session.Attempt.CanUseShop(character)
            && _world.IsArena(position, session.Slot, session.Floor)
            && Vector3.Distance(position, _world.ShopGateAt(session.Slot, session.Floor)) < 7f
        )
        {
            BeginSharedHub(member, session);
        }
        else if (
            request.kind == "exit" && member.Membership == 3
            && _world.IsShop(position, session.Slot, session.Floor)
        ) Return(member);
        else if (ShopCatalogue.ForRequest(request.kind) is { } offer
            && member.Membership == 3 && session.Attempt.CanUseShop(character)
            && request.tab == offer.Tab
            && ObjectDB.instance.GetItemPrefab(offer.Prefab) != null
            && Vector3.Distance(
                position, _world.TraderAt(session.Slot, session.Floor)) < 8f)
        {
            AcceptCharacter(member, request, false);
            if (member.CharacterReady && offer.StockId
                == "mellarel.beyond.empowered-tablet"
                && !member.BalrogQuestDefeated)
            {
                RejectPurchase(member, request, "Defeat Balrog to unlock.");
                return;
            }
            // A pending order is the restart fence. Only a brand-new purchase
            // must first obtain the latest Bank revision and saved balance.
            if (!_journal.Data.commerce.Any(o =>
                o.id == request.transaction && o.character == character)
                && (request.bankRevision != member.BankRevision
                    || request.characterBalance != member.BankBalance))
            {
                RejectPurchase(member, request,
                    "The saved balance changed. Reopen the current purchase quote.");
                return;
            }
            // Stock must be unlocked by the member's progress and priced at 1 or more for this
            // session.
            if (!member.CharacterReady || !ShopCatalogue.UnlockedForCharacter(
                offer, member.Best, member.HighestRiftTier,
                member.NativeBossTier, session.Prices, member.NativeBossMask,
                member.BalrogQuestDefeated)
                || session.Prices.Get(offer) < 1)
            {
                RejectPurchase(member, request, offer.TabletTier > 0
                    ? L.Wire("Unlock this Rift tier before buying its tablet.")
                    : "This stock needs more character floor progression.");
                return;
            }
            if (!AllowDiscoveredPurchase(member, request, offer))
                return;
            // Only one coin operation per character runs at a time. Bank blocks, busy commerce and
            // pending transfers all reject the request.
            if (!member.CharacterReady || member.BankBlocked
                || CommerceBusy(character) || Bank.Pending(character) != null)
            {
                RejectPurchase(member, request,
                    "Waiting for the previous coin operation to finish."); return;
            }
            // An amount of zero means a single batch. The totals helper turns it into units and a
            // price, or rejects it.
            var count = request.amount == 0 ? 1 : request.amount;
            if (
                request.run != session.Run
                || !PurchaseBatchRules.Totals(
                    count, offer.Quantity, session.Prices.Get(offer),
                    out var units, out var price)
            )
            {
                RejectPurchase(member, request,
                    "Purchase batch is outside this run or its allowed bounds.");
                return;
            }
            // The transaction must be a 32-digit GUID in "N" format before any set or journal is
            // touched.
            if (!Guid.TryParseExact(request.transaction, "N", out _))
                return; // Never mutate state from a malformed identity.
            // The stack-size check is skipped for a transaction already recorded on this visit.
            if (
                offer.Category == ShopCategory.Bombs
                && !member.Transactions.Contains(request.transaction)
            )
            {
                var packetStack = ObjectDB.instance.GetItemPrefab(offer.Prefab)
                    ?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_maxStackSize;
                if (!ShopCatalogue.PacketStackCompatible(offer, packetStack ?? 0))
                {
                    // The GUI uses the same catalog and suppresses this case.
                    // This is a fail-closed guard for stale/lost bomb metadata.
                    RejectPurchase(member, request,
                        L.Wire("This bomb's stack size is incompatible with this build. Nothing was charged."));
                    return;
                }
            }
            // A visit accepts at most 512 transaction ids. The set is cleared on enter and on a
            // finished return.
            if (member.Transactions.Count >= 512)
            {
                RejectPurchase(member, request, "This visit's purchase limit is reached.");
                return;
            }
            // A repeated id does not buy again. It re-sends the durable row if that row is waiting
            // or done, and otherwise ends the purchase with an empty result.
            if (!member.Transactions.Add(request.transaction))
            {
                var durable = _journal.Data.commerce.Find(o =>
                    o.character == character && o.source == request.transaction
                    && o.kind == "purchase");
                if (durable?.state == "waiting" || durable?.state == "done") SendCommerce(member, durable);
                else EndPurchase(member, request.transaction, "");
                return;
            }
            // The debit is itself the durable receipt. Grant follows only from that saved row.
            QueueCommerce(member, "purchase", price,
                offer.Product is ShopProduct.RuneChest
                    or ShopProduct.RunicChestTablet
                    ? 0
                    : Math.Min(ShopAccess.StockFloor(member.Best),
                        ServerBossProgression.HighestFloor(
                            member.NativeBossTier)),
                session.Run,
                request.transaction, request.transaction, offer.StockId,
                units);
            ReconcileCommerce(member);
        }
        else if (ShopCatalogue.ForRequest(request.kind) != null)
        {
            RejectPurchase(member, request,
                "Purchase unavailable here. Reopen the Beyond trader and check the selected floor tab.");
        }
        }
        catch (Exception exception)
        {
            // A banking/stone catch is the fail-closed pairing for the prepared
            // authorities above. It explicitly releases only this player, while
            // the run is run-scoped and its journal remains untouched.
            if (
                request.kind is "stone" or "renewstone" or "closestone"
                    or "start" or "hub_visit" or "hub_cancel" or "cancelprepare"
                    or "resetallprogress" || request.kind.StartsWith("commerce", StringComparison.Ordinal)
                    || request.kind.StartsWith("buy", StringComparison.Ordinal)
                    || request.kind.StartsWith("bank", StringComparison.Ordinal)
            )
            {
                _log.LogError("Beyond stone/payment operation failed; recovery receipts retained. " + exception);
                // The operation may have mutated under a lock or retained ownership
                // for the eventual recovery owner while reporting a transient error.
                RetryStartsAfter = Time.unscaledTime + 3f;
                if (_stoneLease.Owner == member.Peer)
                    _stoneLease.Release(member.Peer, _stoneLease.Token);
                Tell(member.Peer, L.Wire("Beyond could not finish this operation. Retry shortly; payment/recovery records are retained."));
                return;
            }
            // Without a session the exception is rethrown. With one, the session is aborted.
            if (session == null) throw;
            _log.LogError("Beyond request failed in instance " + session.Run + ". " + exception);
            Abort(session, "Beyond could not finish this operation. Returning this party safely.");
        }
    }

    /// <summary>
    /// Sends the member the host's current view: the world's support anchors, the member's own
    /// character and bank record, the session it belongs to (or its recovery record), the open
    /// entrance gate, its floor preparation and the stone lease, then the shared hub part. Every
    /// state carries a new sequence number, so a client drops an older one that arrives late.
    /// </summary>
    private void SendState(Member member)
    {
        if (ZNet.instance == null) return;
        WorldRecord data = _journal.Data;
        Session owned = Owned(member);
        RecoveryRecord record = _journal.Find(member.Character);
        // NumberStyles.None allows only digits. A character id that does not parse leaves 0 here.
        long.TryParse(member.Character, NumberStyles.None, CultureInfo.InvariantCulture, out long character);
        bool stoneOwner = _stoneLease.Owner == member.Peer;
        var state = new TrialState
        {
            world = ZNet.instance.GetWorldUID(), sequence = ++_sequence, hostTime = Time.timeAsDouble,
            lockFloorsBehindBossProgression = _settings.LockFloorsBehindBossProgression.Value,
            onlySellDiscoveredItems = _settings.OnlySellDiscoveredItems.Value,
            noDurabilityLoss = _settings.NoDurabilityLoss.Value,
            difficulty = (int)_settings.Difficulty.Value,
            entryRate = _settings.EntryCoinsPerFloor.Value, rewardRate = _settings.ClearCoinsPerFloor.Value,
            trialReward = _settings.CoinPool.Value,
            stone = data.stone, arena = data.arena, shop = data.shop, legacyShop = data.legacyShop,
            entrancePlaced = data.placed,
            membership = member.Membership, supportToken = member.SupportToken,
            characterReady = member.CharacterReady, bankBlocked = member.BankBlocked,
            bankBalance = member.BankBalance, bankRevision = member.BankRevision,
            dismissedBefore = Bank.DismissedBefore(member.Character), characterEpoch = member.CharacterEpoch,
            best = member.Best, trackingSince = member.TrackingSince, deaths = member.Deaths, bossKills = member.BossKills,
            bossProgressCharacter = character, characterBossTier = member.NativeBossTier,
            characterBossMask = member.NativeBossMask, characterYagluth = member.NativeYagluth,
            balrogQuestDefeated = member.BalrogQuestDefeated,
            stoneOwned = stoneOwner, stoneToken = stoneOwner ? _stoneLease.Token : "",
            stoneBusy = _stoneLease.Owner != 0 && !stoneOwner,
            prices = _settings.SnapshotShop()
        };
        // A waiting bank transfer tells the client which coin order to carry out.
        if (Bank.Pending(member.Character) is BankTransfer transfer)
        {
            state.bankTransaction = transfer.transaction; state.bankKind = transfer.kind;
            state.bankAmount = transfer.amount; state.bankBeforeBalance = transfer.beforeBalance;
        }
        // An owned session replaces the global price snapshot with the prices frozen for that run.
        if (owned != null)
        {
            FloorAttempt attempt = owned.Attempt;
            state.run = owned.Run; state.slot = owned.Slot; state.completedFloor = owned.Floor;
            // The client answers its support readiness with this session's token.
            state.supportToken = owned.SupportToken;
            state.prices = owned.Prices; state.phase = (int)attempt.Phase;
            state.entry = (float)attempt.EntrySecondsRemaining; state.arrival = (float)attempt.ArrivalSecondsRemaining;
            state.remaining = (float)attempt.SurvivalSecondsRemaining; state.pressure = attempt.EnemyPressureStage;
            state.objective = attempt.ObjectiveLabel; state.pool = attempt.Rules.CoinPool;
            state.sharedRewardRule = attempt.Rules.SharedRewardRule;
            state.healthScale = owned.Power.Health; state.namedHealthScale = owned.Power.NamedHealth;
            state.damageScale = owned.Power.Damage;
        }
        else if (record != null)
        {
            state.run = record.run; state.slot = record.slot; state.completedFloor = record.floor;
        }
        // The open entrance gate is shown to everyone; gateForYou tells whether this member may
        // step through it now, as the "enter" request checks.
        Session admission = Admission;
        if (admission != null)
        {
            state.gateOpen = true; state.admissionRun = admission.Run;
            state.gatePosition = new Vector3(admission.Gate.X, admission.Gate.Y, admission.Gate.Z);
            state.gateYaw = admission.Gate.Yaw;
            state.gateForYou = member.CharacterReady &&
                ServerBossProgression.AllowsFloor(member.NativeBossTier, admission.Floor,
                    _settings.LockFloorsBehindBossProgression.Value) &&
                (IsHubPeer(member.Peer) || member.Membership == 0 && record == null);
        }
        // For the preparer, the gate position of the floor being prepared replaces any admission
        // gate set above.
        if (_preparing != null && _preparing.Peer == member.Peer)
        {
            state.preparation = _preparing.Token; state.preparingFloor = _preparing.Floor;
            state.preparingSlot = _preparing.Slot;
            // The preparer's client checks that this gate position is still clear before it reports ready.
            state.gatePosition = new Vector3(_preparing.Gate.X, _preparing.Gate.Y, _preparing.Gate.Z);
            state.gateYaw = _preparing.Gate.Yaw;
        }
        // The opener's client pays a waiting floor opening under this transaction.
        if (_pendingOpening is { } paying && paying.State.Peer == member.Peer && paying.Record.state == "waiting")
        {
            state.paymentPending = true; state.paymentTransaction = paying.State.Transaction;
        }
        // The shared hub part is applied last, so it can override fields set earlier in this
        // snapshot.
        SharedHubState(member, state);
        _network.State(member.Peer, state);
    }

    private void SendArenaOrder(Member member, Session session)
    {
        // Other members may already be in the native round. A late joiner still
        // needs the complete prepared order after their own support construction
        // is ready, instead of waiting forever for an arrival transition.
        if (
            member.SupportToken != session.SupportToken
            || !_world.LayoutReady(session.Slot, session.Floor)
        ) return;
        // Durable outside departure is the authority for this one safe target.
        // Never follow a network default, including the model's sentinel.
        var record = _journal.Find(member.Character);
        // The return position comes only from a journal record for this run whose origin is still
        // a valid outside opening.
        if (record == null || record.run != session.Run || !OpeningOutside(record.origin)) return;
        _network.Order(member.Peer, new TrialOrder {
            kind = "arena", run = session.Run, preparation = session.SupportToken,
            position = _world.EntryAt(session.Slot, session.Floor),
            hasReturnPosition = true, returnPosition = record.origin});
    }

    /// <summary>
    /// Pays and advances every member still inside when a floor is cleared, and then marks the
    /// session's success as issued.
    /// </summary>
    private void Succeed(Session session)
    {
        CleanupEnemies(session);
        // A survivor must be inside, bound to its own character and standing in this arena, or
        // downed there, and must not be eliminated by the revival service.
        var survivors = Members(session)
            .Where(m => m.Membership == 2
                && TryPlayer(m.Peer, out var character, out var position, out var survivorArena)
                && (survivorArena
                    || RevivalService.IsDowned(
                        session.Run, long.Parse(m.Character, CultureInfo.InvariantCulture)))
                && !RevivalService.IsEliminated(
                    session.Run,
                    long.Parse(m.Character, CultureInfo.InvariantCulture))
                && character == m.Character
                && _world.IsArena(position, session.Slot, session.Floor))
            .ToArray();
        // This is true when nothing is frozen for the run yet, but the journal already shows an
        // award or reward for it. In that case freezing is skipped and no new payout is made.
        var alreadyRewarded =
            session.ClearRewards is null
            && !_journal.Data.clearRewards.Any(r => r.run == session.Run)
            && (_journal.Data.recoveries.Any(r =>
                    r.run == session.Run && r.awardIssued && !r.sharedClear)
                || _journal.Data.commerce.Any(o =>
                    o.run == session.Run && o.kind == "reward" && o.source == session.Run));
        var frozen = alreadyRewarded
            ? null
            : FreezeClearRewards(session, survivors);
        foreach (var member in survivors)
        {
            // Every survivor must have a recovery record and, when rewards are frozen, a matching
            // survivor payout. Otherwise the clear throws instead of paying a guess.
            var record = _journal.Find(member.Character)
                ?? throw new InvalidOperationException("Missing survivor recovery record.");
            if (frozen is not null)
            {
                var payout = frozen.recipients.Find(
                    r => r.character == member.Character && r.survivor)
                    ?? throw new InvalidOperationException("Survivor differs from the frozen clear roster.");
                record.awardIssued = true;
                record.award = payout.Coins;
                record.sharedClear = true;
            }
            else if (!record.awardIssued)
            {
                record.awardIssued = true;
                record.award = 0;
            }
            // Advance before the token becomes an enterable anchor. Late packets
            // then see a normal clear/progress state, not a half-completed move.
            _journal.Complete(
                member.Character, session.Attempt.Rules.Floor, member.CharacterEpoch);
            SendProgress(member, session.Attempt.Rules.Floor);
            // Survivors stay bound to the cleared run until they navigate out.
            member.Membership = 5;
            SendState(member);
            SendReward(member, session);
        }
        // The payer's commerce is reconciled for every peer bound to the payer's character.
        if (frozen is not null)
            foreach (var processing in _members.Values
                .Where(m => m.Character == frozen.payer).ToArray())
                ReconcileCommerce(processing);
        session.SuccessIssued = true;
    }

    private void SendReward(Member member, Session session)
    {
        // Only an issued award for this run with a positive amount leads to commerce
        // reconciliation.
        var record = _journal.Find(member.Character);
        if (
            record == null || !record.awardIssued
            || record.run != session.Run
        ) return;
        if (record.award > 0)
        {
            if (record.sharedClear)
            {
                // The rebindable credit idempotently reissues until this exact
                // character observes it. Never duplicate or guess the recipient.
                var frozen = _journal.Data.clearRewards.Find(r => r.run == session.Run);
                var payout = frozen?.recipients.Find(r => r.character == member.Character);
                var operation = payout == null ? null : _journal.Data.commerce.Find(
                    o => o.id == payout.transaction);
                // A shared clear credit must match its frozen roster entry and its commerce row.
                // If anything is missing, this throws and nothing is reissued.
                if (frozen is null || payout is null || operation is null
                    || !MatchesClearReward(operation, frozen, payout))
                    throw new InvalidOperationException(
                        "Shared clear credit is missing or conflicts; evidence retained without reissue.");
            }
            ReconcileCommerce(member);
        }
    }

    private void SendShopOrder(Member member, Session session)
    {
        // A member with a hub record gets the shared hub order instead of the run's shop.
        if (HubRecord(member) != null)
        {
            SendSharedHubOrder(member);
            return;
        }
        if (
            member.SupportToken != session.SupportToken
            || !_world.LayoutReady(session.Slot, session.Floor)
        ) return;
        // A player already standing in this run's shop gets no new move order.
        if (
            TryPlayer(member.Peer, out _, out var position, out var arena)
            && arena && _world.IsShop(position, session.Slot, session.Floor)
        ) return;
        var record = _journal.Find(member.Character);
        if (
            record == null || !record.awardIssued || record.run != session.Run
        ) return;
        // The shop order carries the run-scoped reward transaction and the member's recorded
        // award. The shop position is raised by 2 metres.
        _network.Order(member.Peer, new TrialOrder {
            kind = "shop", run = session.Run, preparation = session.SupportToken,
            transaction = session.Run + ":reward",
            position = _world.ShopAt(session.Slot, session.Floor) + Vector3.up * 2f,
            coins = record.award});
    }

    private void FinishReturn(Member member)
    {
        // The journal and directory are cleared before membership drops to 0, and the snapshot
        // reflects both.
        _journal.Returned(member.Character);
        _directory.ReleasePlayer(member.Character);
        member.Membership = 0;
        member.Transactions.Clear();
        SendState(member);
    }

    private void Eliminate(Member member, Session session)
    {
        // Non-participants are ignored, so repeated death reports have no effect.
        if (!IsParticipant(member))
            return;
        RevivalService.NotifyDeath(
            session.Run, long.Parse(member.Character, CultureInfo.InvariantCulture));
        // A zero-amount death entry, keyed by run and ":death", is queued only for inside or
        // cleared members who are no longer in the arena.
        if (member.Membership is 2 or 5
            && TryPlayer(member.Peer, out var character, out var position, out var eliminatedArena)
            && !eliminatedArena)
            QueueCommerce(member, "death", 0, session.Floor,
                session.Run, session.Run + ":death");
        session.Attempt.TryRemove(member.Character);
        Return(member);
    }

    private void Return(Member member)
    {
        member.ArenaBoundary.Reset();
        var record = _journal.Find(member.Character);
        // With no recovery record, a player outside Beyond is simply released. One still inside
        // Beyond makes this throw.
        if (record == null)
        {
            if (TryPlayer(member.Peer, out var character, out var travelPosition, out var travelArena)
                && !_world.IsBeyond(travelPosition))
            {
                // A client lobby visit can already be gone. No inside state
                // or recovery remains to repair, so clear its lobby hold.
                _directory.ReleasePlayer(member.Character);
                member.Membership = 0;
                SendState(member);
                return;
            }
            // There is no recorded origin to send the player to. Refuse the
            // inert NaN sentinel rather than emitting a permanently stuck order.
            throw new InvalidOperationException("An inside player has no durable return record.");
        }
        // The return timers restart only on the first move into 4, so repeated return orders keep
        // the original start.
        if (member.Membership != 4)
        {
            member.ReturnStarted = Time.unscaledTime;
            member.ReturnObserved = -1f;
        }
        // An unfinished direct trader visit is cancelled and refunded before returning.
        var shopVisit = DirectAdmission(member);
        // A direct trader visit that is still preparing or paying is cancelled and saved durably
        // before its refund is reconciled.
        if (shopVisit?.state is "preparing" or "paying")
        {
            shopVisit.Cancel();
            _journal.Save(durable: true);
            ReconcileTraderRefund(member);
        }
        member.Membership = 4;
        // A failed snapshot is only logged, so the return order below is always sent.
        try { SendState(member); }
        catch (Exception exception)
        {
            // Group serialization/registration can fail late. The bounded path
            // below is still durable and must never be suppressed.
            _log.LogWarning("Beyond return snapshot will retry; sending the durable return order: " + exception.Message);
        }
        _network.Order(member.Peer, new TrialOrder {
            kind = "return", run = record.run, position = record.origin});
    }
}
