/*
 * Decides whether the local player may use global chat, provides floor-map and entry-shrine
 * context for arena floors, and runs the marketplace session reached through a hub trader.
 * GlobalChatAccess grants a visit only from a hub or numbered-floor position. It then remembers
 * that origin in the _chat* fields so that later calls can keep the grant through transfers and
 * teleports. On the marketplace side, OpenMarketplace checks the interaction and sets an actor
 * lease, then ConnectMarketplace binds the view callbacks to a session. Each TickMarketplace runs
 * recovery discovery, then cold recovery, then the session tick, then EnsureMarketplaceTrading,
 * and DisposeMarketplace tears all of it down on a change or an exception.
 */
using System.Globalization;
using System.Threading.Tasks;
using Beyond.Core;
using Beyond.Plugin.Integration;
using Beyond.Plugin.World;
using UnityEngine;

namespace Beyond.Plugin.Runtime
{
    internal sealed partial class TrialClient
    {
        /// <summary>
        /// A getter with side effects: it returns whether global chat is allowed now and stores a
        /// grant in _chatVisit. Only the branches before the `if (!_chatVisit)` check can start a
        /// visit. The branches after it only continue a visit that is already granted, using the
        /// hub or floor origin saved when it was granted.
        /// </summary>
        internal bool GlobalChatAccess
        {
            get
            {
                // Most checks read these locals, but some later conditions read _transfer directly
                // again.
                TrialOrder transfer = _transfer;
                var state = _state;
                Player player = Player.m_localPlayer;
                // The world is 0 when there is no network instance or no loaded world, and 0 is
                // later treated as "no world" and refused.
                long world = ZNet.instance == null || ZNet.instance.GetWorld() is null
                    ? 0 : ZNet.instance.GetWorldUID();
                long characterId = player?.GetPlayerID() ?? 0;
                // A different world or character clears the saved origin ("" and -1 mean none), so
                // a grant from one character or world cannot carry over to another.
                if (_chatWorld != world || _chatCharacter != characterId)
                {
                    _chatVisit = false;
                    _chatHubRun = _chatHubToken = _chatFloorRun = "";
                    _chatSlot = _chatFloor = -1;
                    _chatWorld = world;
                    _chatCharacter = characterId;
                }
                // Hard refusals also clear the cached visit, so later calls cannot use the
                // continuation branches until a new grant occurs.
                if (_disposed || player == null || characterId == 0 ||
                    player.IsDead() || world == 0 || state is not { characterReady: true } ||
                    state.world != world || state.bossProgressCharacter != characterId)
                {
                    return _chatVisit = false;
                }
                // An active rift-walk integration grants chat at once and marks the visit.
                if (BeyondPlugin.Instance?.RiftWalk?.GlobalChatAccess == true)
                    return _chatVisit = true;
                // The visit marker is read once here and reused by the hub, lobby and return
                // checks below.
                bool visitMarker = VisitChainMarker.TryRead(
                    player, out var visitRecord);
                // Direct hub grant: the chain marker must be in the "hub" phase for the current
                // run and hub token, with no pending entry, transfer or rift marker. Its run and
                // token are saved as the origin that hubBoundPath compares against later.
                if (HubAccess && _transfer is null && !state.hubEntryPending &&
                    !RiftVisitMarker.Has(player) && visitMarker &&
                    visitRecord.Phase == "hub" && visitRecord.Run == state.run &&
                    visitRecord.Token == state.hubToken)
                {
                    _chatHubRun = visitRecord.Run;
                    _chatHubToken = visitRecord.Token;
                    return _chatVisit = true;
                }
                // A numbered floor is a non-shared-hub state on a completed floor from 1 to 20 in
                // slot 0 to 3, with a valid run and support token.
                bool numbered = !state.sharedHub && state.completedFloor is >= 1 and <= 20 &&
                    state.slot is >= 0 and < 4 &&
                    SharedTraderHubSpace.ValidRun(state.run) &&
                    SharedTraderHubSpace.ValidRun(state.supportToken) &&
                    !RiftVisitMarker.Has(player);
                // Because && binds tighter than ||, the role test reads as (spectator or champion
                // inside the arena) or (trader inside the shop). All of it also needs the normal
                // chat marker, no teleport, no transfer of either kind, and a ready layout.
                bool insideLayout = numbered && NormalChatMarker(player, state.run) &&
                    !player.IsTeleporting() && transfer is null &&
                    _hubTransfer is null &&
                    _world.LayoutReady(state.slot, state.completedFloor) &&
                    (state.membership is TrialMembership.Spectator or TrialMembership.Champion
                        && _world.IsArena(player.transform.position,
                            state.slot, state.completedFloor) ||
                    state.membership == TrialMembership.Trader &&
                        _world.IsShop(player.transform.position,
                            state.slot, state.completedFloor));
                // The floor origin is saved so that numberedOrigin can still recognise this slot
                // and floor after the state moves on.
                if (insideLayout)
                {
                    _chatFloorRun = state.run;
                    _chatSlot = state.slot;
                    _chatFloor = state.completedFloor;
                    return _chatVisit = true;
                }
                // From here on the code only continues a visit that is already granted; an
                // ungranted player gets false without _chatVisit being changed.
                if (!_chatVisit) return false;
                // A return transfer, a hub return, or admin membership ends the visit, and the
                // cache is cleared.
                if (transfer?.kind == "return" ||
                    _hubTransfer?.kind is "hub_return" ||
                    state.membership == TrialMembership.Admin)
                {
                    return _chatVisit = false;
                }
                // The continuity override returns true and leaves _chatVisit unchanged, which is
                // true at this point.
                if (BeyondPlugin.Instance?.RiftWalk?.GlobalChatContinuity == true)
                    return true;
                // Lobby: a shared-hub trader whose visit marker and hub checkpoint
                // ("run:hubToken") both match the current state, with the shared hub built and the
                // player standing inside it.
                bool lobby = state.sharedHub &&
                    state.membership == TrialMembership.Trader &&
                    !state.hubEntryPending && visitMarker &&
                    visitRecord.Phase == "hub" &&
                    visitRecord.Run == state.run &&
                    visitRecord.Token == state.hubToken &&
                    _hubCheckpoint == state.run + ":" + state.hubToken &&
                    _world.SharedHubReady &&
                    SharedTraderHubSpace.Contains(player.transform.position);
                if (lobby) return true;
                // Compares the marker with the saved hub origin instead of the current state, so
                // that an origin kept from an earlier grant can still be recognised.
                bool hubBoundPath = visitMarker && visitRecord.Phase == "hub" &&
                    visitRecord.Run == _chatHubRun &&
                    visitRecord.Token == _chatHubToken &&
                    SharedTraderHubSpace.Contains(player.transform.position);
                // The >= 0 and >= 1 checks exclude the -1 reset values, so this is false until a
                // floor grant has been saved. When it holds, the player must be in the arena or
                // shop of that saved slot and floor of the same run.
                bool numberedOrigin = _chatSlot >= 0 && _chatFloor >= 1 &&
                    _chatFloorRun == state.run &&
                    _world.LayoutReady(_chatSlot, _chatFloor) &&
                    (_world.IsArena(player.transform.position,
                            _chatSlot, _chatFloor) ||
                        _world.IsShop(player.transform.position,
                            _chatSlot, _chatFloor));
                // The player is on the saved hub path and the current state is still a shared-hub
                // trader for that exact run and token, with no return of either kind pending.
                if (hubBoundPath &&
                    state is
                    {
                        sharedHub: true, membership: TrialMembership.Trader,
                    } &&
                    state.run == visitRecord.Run && state.hubToken == visitRecord.Token &&
                    _hubTransfer?.kind != "hub_return" &&
                    _transfer?.kind != "return")
                {
                    return true;
                }
                // A fighter on a numbered floor in the Locked or Active combat phase keeps chat
                // while the marker still points at the saved hub origin.
                bool recognizedWorld = hubBoundPath && numbered &&
                    state.membership == TrialMembership.Fighter &&
                    state.phase is CombatPhase.Locked or CombatPhase.Active;
                if (recognizedWorld) return true;
                // A pending order is considered only when the normal chat marker matches the run;
                // otherwise order is null and specificOrder is false.
                bool normalChat = numbered && NormalChatMarker(player, state.run);
                TrialOrder order = normalChat ? _transfer : null;
                // An arena order for a fighter or spectator must land within 10 units of the floor
                // entry, and a shop order for a trader must land inside the shop. Both must carry
                // the current run and support token. For example, with the entry at (0,0,0), a
                // target of (6,0,8) is exactly 10 away and fails the strict < 10.
                bool specificOrder = order is
                    { kind: "arena" or "shop" } &&
                    order.run == state.run &&
                    order.preparation == state.supportToken &&
                    _world.LayoutReady(state.slot, state.completedFloor) &&
                    (order.kind == "arena" && state.membership is
                        TrialMembership.Fighter or TrialMembership.Spectator &&
                        Vector3.Distance(order.position,
                            _world.EntryAt(state.slot, state.completedFloor)) < 10f ||
                    order.kind == "shop" && state.membership == TrialMembership.Trader &&
                    _world.IsShop(order.position,
                        state.slot, state.completedFloor));
                // A matching order counts only while the player is teleporting or already in the
                // hub, arena or shop, meaning mid-transit.
                if (specificOrder && (player.IsTeleporting() ||
                    SharedTraderHubSpace.Contains(player.transform.position) ||
                    _world.IsArena(player.transform.position,
                        state.slot, state.completedFloor) ||
                    _world.IsShop(player.transform.position,
                        state.slot, state.completedFloor)))
                {
                    return true;
                }
                // A shared-hub trader with a valid run and hub token, no pending hub entry, and no
                // hub return under way.
                bool hubTrader = state is
                    { sharedHub: true, membership: TrialMembership.Trader } &&
                    SharedTraderHubSpace.ValidRun(state.run) &&
                    SharedTraderHubSpace.ValidRun(state.hubToken) &&
                    !state.hubEntryPending && _hubTransfer?.kind != "hub_return";
                // The trader still stands in the saved numbered floor's arena or shop, and the
                // combat marker matches the current run.
                bool exactHubOrigin = hubTrader &&
                    numberedOrigin && NormalChatMarker(player, state.run);
                if (exactHubOrigin) return true;
                // Return to the lobby: a "hub_enter" transfer for this run and hub token that aims
                // at the shared hub arrival point (within 0.01). The player must be teleporting,
                // still at the saved floor origin, or already in the hub.
                bool lobbyReturn = hubTrader && visitMarker &&
                    visitRecord.Phase == "hub" && visitRecord.Run == state.run &&
                    visitRecord.Token == state.hubToken &&
                    _hubTransfer is { kind: "hub_enter" } entry &&
                    entry.run == state.run && entry.preparation == state.hubToken &&
                    _world.SharedHubReady &&
                    Vector3.Distance(entry.position,
                        SharedTraderHubSpace.Arrival) < 0.01f &&
                    (player.IsTeleporting() || numberedOrigin ||
                        SharedTraderHubSpace.Contains(player.transform.position));
                // The last chance: the result is cached, so false here ends the visit until a
                // fresh grant.
                return _chatVisit = lobbyReturn;
            }
        }

        /// <summary>
        /// When a visit chain marker exists it decides alone: it needs the "combat" phase and the
        /// given run. Otherwise the JSON return marker under ReturnKey is used. An empty marker,
        /// one longer than 2048 characters, or one that fails to parse with ArgumentException
        /// counts as no match.
        /// </summary>
        bool NormalChatMarker(Player player, string run)
        {
            if (VisitChainMarker.Has(player))
                return VisitChainMarker.TryRead(player, out var visit) &&
                    visit.Phase == "combat" && visit.Run == run;
            if (!player.m_customData.TryGetValue(ReturnKey, out string marker) ||
                string.IsNullOrEmpty(marker) || marker.Length > 2048) return false;
            try
            {
                return JsonUtility.FromJson<ReturnMarker>(marker)?.run == run;
            }
            catch (System.ArgumentException)
            {
                return false;
            }
        }

        /// <summary>
        /// Succeeds only with exactly one entry shrine offer, a state received less than 5 seconds
        /// ago on the unscaled clock, a valid floor map context, a matching entry shrine visit for
        /// the run, and a valid numbered shrine state. On failure the outputs stay at their
        /// defaults.
        /// </summary>
        internal bool TryMapShrine(out Vector3 position, out RiftShrineKind kind)
        {
            position = default;
            kind = default;
            var state = _state;
            RiftShrineOfferState offer;
            if (state?.entryShrine?.offers is not { Length: 1 } ||
                Time.unscaledTime - _received >= 5f ||
                !TryMap(out _) ||
                !EntryShrineVisit(state.run) ||
                !NumberedShrineState.Valid(state)) return false;
            offer = state.entryShrine.offers[0];
            // The offer stores the kind as a number, which is cast to the enum.
            position = offer.position; kind = (RiftShrineKind)offer.kind;
            return true;
        }

        /// <summary>
        /// Provides map context only to a living spectator or champion who is not teleporting, has
        /// no transfer pending, and stands inside the arena of a ready floor from 1 to 20. The
        /// scope is built from the state's world, floor, slot, run and support token, and is
        /// refused if it reports itself invalid.
        /// </summary>
        internal bool TryMap(out VisitMapContext context)
        {
            context = default;
            var state = _state;
            Player player = Player.m_localPlayer;
            if (state is null || player == null || player.IsDead() ||
                player.IsTeleporting() || _transfer != null ||
                state.membership is not (TrialMembership.Spectator or TrialMembership.Champion) ||
                state.completedFloor is < 1 or > 20 ||
                !_world.LayoutReady(state.slot, state.completedFloor) ||
                !_world.IsArena(player.transform.position,
                    state.slot, state.completedFloor)) return false;
            var scope = new VisitMapScope(state.world, state.completedFloor, state.slot,
                state.run, state.supportToken, "0.128.1");
            if (!scope.Valid) return false;
            context = new VisitMapContext(scope, _world.ArenaAt(state.slot, state.completedFloor), "FLOOR MAP");
            return true;
        }

        /// <summary>
        /// Reuses the session when it matches this character and world; otherwise it disposes the
        /// old one and creates a new one. The view callbacks are bound again on every call.
        /// Callbacks that point at the session instance are the ones DisposeMarketplace later
        /// matches by delegate Target.
        /// </summary>
        void ConnectMarketplace()
        {
            Player player = Player.m_localPlayer;
            if (player == null || ZNet.instance == null) return;
            long characterId = player.GetPlayerID();
            long world = ZNet.instance.GetWorldUID();
            // The `!= true` comparison also covers a null session, which leads to creating one.
            if (_marketplace?.Matches(characterId, world) != true)
            {
                DisposeMarketplace();
                _marketplace = new MarketplaceSession(MarketplaceOrigin, characterId, world);
            }
            MarketplaceView.RefreshRequested = RefreshMarketplace;
            MarketplaceView.NextPageRequested = _marketplace.Refresh;
            MarketplaceView.SignInRequested = _marketplace.SignIn;
            MarketplaceView.CancelSignInRequested = _marketplace.CancelAuthentication;
            MarketplaceView.InspectRequested = _marketplace.Inspect;
            MarketplaceView.ActionRequested = MarketplaceAction;
            // A property pattern on a null reference is false, so trading also needs an account
            // trading instance to exist, and it needs the actor lease from OpenMarketplace to
            // still hold.
            MarketplaceView.CanTrade = () => _marketplace?.AccountFinancialReady == true &&
                _marketAccountTrading is { Busy: false } &&
                LegacyMarketplaceReady() && MarketplaceView.IsOpen &&
                _marketActorCurrent?.Invoke() == true;
            MarketplaceView.CanTradeAction = action => _marketplace?.AccountActionReady(action) == true &&
                _marketAccountTrading is { Busy: false } &&
                LegacyMarketplaceReady() && MarketplaceView.IsOpen &&
                _marketActorCurrent?.Invoke() == true;
            // Availability changes from the session create or drop the trading objects; the direct
            // call applies the current state at once.
            _marketplace.FinancialAvailabilityChanged = EnsureMarketplaceTrading;
            EnsureMarketplaceTrading();
        }

        /// <summary>
        /// Runs once per frame. The order is: recovery discovery, then cold recovery (which may
        /// create a session), and only then the early return when there is no session. Any
        /// exception tears the session down and closes the view; the warning states that property
        /// and recovery evidence are kept.
        /// </summary>
        internal void TickMarketplace()
        {
            try
            {
                // Dropping the lease while the view is closed makes every later actor check fail
                // until the market is opened again.
                if (!MarketplaceView.IsOpen) _marketActorCurrent = null;
                TickMarketplaceRecoveryDiscovery();
                ContinueMarketplaceColdRecovery(_marketTrading?.Busy == true ||
                    _marketAccountTrading?.Busy == true);
                if (_marketplace is null) return;
                if (MarketplaceView.IsOpen)
                {
                    // Access can be lost while the view is open, for example when the state
                    // changes; the view is then closed with the reason shown.
                    string reason = MarketplaceNpcAccess.BlockedReason(Player.m_localPlayer, _state);
                    if (reason.Length > 0)
                    {
                        Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, reason);
                        MarketplaceView.Close();
                    }
                }
                _marketplace.Tick();
                // The session can dispose itself during Tick, and the client then clears its own
                // references and view callbacks to match.
                if (_marketplace.IsDisposed)
                {
                    DisposeMarketplace();
                    return;
                }
                if (!MarketplaceView.IsOpen) _marketActorCurrent = null;
                _marketplace.TickRecoveryNegotiation();
                EnsureMarketplaceTrading();
                if (MarketplaceView.IsOpen) _marketAccountTrading?.Tick();
                bool busy = _marketTrading?.Busy == true || _marketAccountTrading?.Busy == true;
                MarketplaceView.SetBusy(busy);
                // When trading goes from busy on the last frame to idle on this frame, the current
                // page is refreshed once to show the result.
                if (_marketWasBusy && !busy) _marketplace.RefreshCurrent();
                _marketWasBusy = busy;
            }
            catch (System.Exception)
            {
                DisposeMarketplace();
                MarketplaceView.Close();
                BeyondPlugin.Instance?.WarnForWorld(
                    "Marketplace session closed safely; current property and pending recovery evidence are retained.");
            }
        }

        /// <summary>
        /// The fields are cleared first, and the old session is disposed last. The action and
        /// can-trade callbacks are always cleared. The others are cleared only when their Target is
        /// this client or the old session, so callbacks bound by another owner stay in place. With
        /// no previous session, that targeted clearing is skipped.
        /// </summary>
        void DisposeMarketplace()
        {
            var current = _marketplace;
            _marketplace = null;
            _marketTrading?.Dispose(); _marketTrading = null;
            _marketActorCurrent = null;
            _marketAccountTrading?.Dispose(); _marketAccountTrading = null;
            _marketWasBusy = false;
            MarketplaceView.ActionRequested = null;
            MarketplaceView.CanTrade = null;
            MarketplaceView.CanTradeAction = null;
            if (current is null) return;
            if (MarketplaceView.RefreshRequested?.Target == this)
                MarketplaceView.RefreshRequested = null;
            if (MarketplaceView.NextPageRequested?.Target == current)
                MarketplaceView.NextPageRequested = null;
            if (MarketplaceView.SignInRequested?.Target == current)
                MarketplaceView.SignInRequested = null;
            if (MarketplaceView.CancelSignInRequested?.Target == current)
                MarketplaceView.CancelSignInRequested = null;
            if (MarketplaceView.InspectRequested?.Target == current)
                MarketplaceView.InspectRequested = null;
            current.Dispose();
        }

        /// <summary>
        /// Returns false only when the actor and player do not form a marketplace interaction at
        /// all. A refusal still returns true, after the NPC speaks the refusal (modern path) or a
        /// top-left message is shown. The context is computed without the unlock check, while the
        /// lease recomputes it with the check, so the lease holds only while access is also
        /// unlocked and nothing in the context key has changed.
        /// </summary>
        internal bool OpenMarketplace(ZDO actor)
        {
            string context = MarketplaceContext(actor, false);
            if (context.Length == 0) return false;
            string reason = MarketplaceNpcAccess.BlockedReason(Player.m_localPlayer, _state, out bool modern);
            if (reason.Length > 0)
            {
                if (!modern || !Beyond.Plugin.Integration.Pov6MarketplaceHooks.SayRefusal(actor, reason))
                    Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, reason);
                return true;
            }
            // Trading objects from an earlier interaction are dropped so that new ones are created
            // under the new actor lease.
            _marketTrading?.Dispose();
            _marketTrading = null;
            _marketWasBusy = false;
            _marketAccountTrading?.Dispose();
            _marketAccountTrading = null;
            System.Func<bool> actorLease = () => MarketplaceContext(actor, true) == context;
            _marketActorCurrent = actorLease;
            // Resets the warning cap used by RefuseMarketplaceAction for this opening.
            _marketActionRefusals = 0;
            Close(true);
            ProphecyView.Close();
            QuestPreviewView.Close(); QuestAltarView.Close();
            bool ready = true;
            // A connection failure marks the view as not ready and disposes the session instead of
            // aborting the open.
            try { ConnectMarketplace(); }
            catch (System.Exception) { ready = false; DisposeMarketplace(); }
            // DisposeMarketplace clears _marketActorCurrent, so the lease is set again after the
            // connection attempt.
            _marketActorCurrent = actorLease;
            if (MarketplaceView.Open(() => _marketActorCurrent?.Invoke() == true))
            {
                if (!ready) MarketplaceView.SetStatus(MarketplaceView.Generation,
                    L.Text("Steam sign-in is unavailable. Check that Steam is running and try again."));
                // A failure to resume an older trade is only reported; the view stays open.
                try { Beyond.Plugin.Integration.Pov6IslandTransactions.ResumeMarketplaceLegacyTrade(actor); }
                catch (System.Exception exception)
                {
                    BeyondPlugin.Instance?.WarnForWorld(
                        "Marketplace legacy trade recovery waits: " + exception);
                    MarketplaceView.SetStatus(MarketplaceView.Generation,
                        L.Text("An older trade still needs recovery."));
                }
                if (_marketplace?.SignedIn == true)
                {
                    _marketTrading?.Reconcile();
                    _marketAccountTrading?.Reconcile();
                }
            }
            return true;
        }

        /// <summary>
        /// Drops trading objects whose scope is no longer current, and all of them when there is no
        /// signed-in session or no loaded account for the player. Legacy trading exists only while
        /// legacy recovery is available. Account trading exists only while the account is
        /// available. New instances forward their status to the open view and reconcile at once.
        /// </summary>
        void EnsureMarketplaceTrading()
        {
            if (_marketTrading?.ScopeCurrent == false) { _marketTrading.Dispose(); _marketTrading = null; }
            if (_marketAccountTrading?.ScopeCurrent == false)
            {
                _marketAccountTrading.Dispose(); _marketAccountTrading = null;
            }
            if (_marketplace?.SignedIn != true || Player.m_localPlayer == null ||
                !Beyond.Plugin.Integration.CharacterSave.TryGetLoadedAccount(
                    Player.m_localPlayer, out _))
            {
                _marketTrading?.Dispose(); _marketTrading = null;
                _marketAccountTrading?.Dispose(); _marketAccountTrading = null;
                return;
            }
            if (!_marketplace.LegacyRecoveryAvailable)
            {
                _marketTrading?.Dispose();
                _marketTrading = null;
            }
            else if (_marketTrading is null)
            {
                // The legacy trading is given an actor check that always returns false.
                _marketTrading = new MarketplaceTrading(_marketplace, () => false);
                _marketTrading.StatusChanged += status =>
                {
                    if (MarketplaceView.IsOpen) MarketplaceView.SetStatus(MarketplaceView.Generation, status);
                };
                _marketTrading.Reconcile();
            }
            if (!_marketplace.AccountAvailable)
            {
                _marketAccountTrading?.Dispose();
                _marketAccountTrading = null;
                return;
            }
            if (_marketAccountTrading is null)
            {
                // The lease in effect at creation is captured. The instance's actor check passes
                // only while that same delegate instance is still current, the view is open, and
                // the lease still returns true, so reopening on another actor invalidates it.
                System.Func<bool> actorLease = _marketActorCurrent;
                _marketAccountTrading = new MarketplaceAccountTrading(_marketplace,
                    () => actorLease is not null && ReferenceEquals(_marketActorCurrent, actorLease) &&
                        MarketplaceView.IsOpen && actorLease(), LegacyMarketplaceReady);
                _marketAccountTrading.StatusChanged += status =>
                {
                    if (MarketplaceView.IsOpen) MarketplaceView.SetStatus(MarketplaceView.Generation, status);
                };
                _marketAccountTrading.Reconcile();
            }
        }

        /// <summary>
        /// A null legacy trading counts as not busy; the ledger must also report the legacy lane
        /// clear for the player.
        /// </summary>
        bool LegacyMarketplaceReady()
        {
            return _marketTrading is not { Busy: true } &&
                Player.m_localPlayer != null &&
                MarketplaceAccountLedger.LegacyLaneClear(Player.m_localPlayer);
        }

        /// <summary>
        /// The checks run in a fixed order: NPC access (which closes the view), a stale generation
        /// (dropped silently), session readiness, busy account trading, legacy recovery, and the
        /// actor lease. Each refusal reports its stage. A request whose tab does not fit its action
        /// falls through without doing anything. Afterwards the busy flag is pushed to the view and
        /// saved, so TickMarketplace refreshes once trading goes idle.
        /// </summary>
        void MarketplaceAction(MarketplaceActionRequest request)
        {
            string reason = MarketplaceNpcAccess.BlockedReason(Player.m_localPlayer, _state);
            if (reason.Length > 0)
            {
                Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, reason);
                MarketplaceView.Close();
                return;
            }
            var current = _marketplace;
            var accounts = _marketAccountTrading;
            // A request from an older view generation is ignored without a status message.
            if (!MarketplaceView.IsOpen || request.Generation != MarketplaceView.Generation) return;
            if (current?.AccountActionReady(request.Action) != true || accounts is null)
            {
                RefuseMarketplaceAction(request, "readiness", L.Text(
                    "Trading is not ready. Refresh the market and try again."));
                return;
            }
            if (accounts.Busy == true)
            {
                RefuseMarketplaceAction(request, "busy", L.Text(
                    "Another trade is still finishing. Please wait."));
                return;
            }
            if (!LegacyMarketplaceReady())
            {
                RefuseMarketplaceAction(request, "recovery", L.Text(
                    "An earlier trade still needs recovery. Refresh the market to check it."));
                return;
            }
            if (_marketActorCurrent?.Invoke() != true)
            {
                RefuseMarketplaceAction(request, "interaction", L.Text(
                    "This trader interaction changed. Reopen the market and try again."));
                return;
            }
            switch (request.Action)
            {
                case MarketplaceCardAction.List:
                    // The price must be from 1 to 100,000,000, so it fits an int in the cast
                    // below. For example, 0 or 150,000,000 is refused at the "listing-request"
                    // stage.
                    if (request.Tab != MarketplaceTab.Sell ||
                        request.Price is < 1 or > 100000000)
                    {
                        RefuseMarketplaceAction(request, "listing-request", L.Text(
                            "The listing was not submitted. Check the selected item and price."));
                        return;
                    }
                    // The session resolves the selected card to a sellable item; its rejection
                    // text is shown as it stands.
                    if (!current.TrySelectedSale(
                        request.CardId, out var item, out string rejected))
                    {
                        RefuseMarketplaceAction(request, "listing-source", rejected);
                        return;
                    }
                    accounts.Sell(item, (int)request.Price);
                    break;
                case MarketplaceCardAction.Buy:
                    if (request.Tab == MarketplaceTab.Market) accounts.Buy(request.CardId);
                    break;
                case MarketplaceCardAction.PayReservation:
                    // Paying a reservation is handled by reconciling account trading, not by a
                    // separate call.
                    if (request.Tab == MarketplaceTab.Listings) accounts.Reconcile();
                    break;
                case MarketplaceCardAction.CancelListing:
                    if (request.Tab == MarketplaceTab.Listings) accounts.Cancel(request.CardId);
                    break;
                case MarketplaceCardAction.Collect:
                    if (request.Tab == MarketplaceTab.Deliveries) accounts.Collect(request.CardId);
                    break;
            }
            MarketplaceView.SetBusy(accounts.Busy);
            _marketWasBusy = accounts.Busy;
        }

        /// <summary>
        /// Restores the busy indicator from both trading objects and shows the reason against the
        /// request's generation. At most 8 refusals are logged per opening, and OpenMarketplace
        /// resets the counter.
        /// </summary>
        void RefuseMarketplaceAction(
            MarketplaceActionRequest request, string stage, string reason)
        {
            MarketplaceView.SetBusy(_marketTrading?.Busy == true ||
                _marketAccountTrading?.Busy == true);
            MarketplaceView.SetStatus(request.Generation, reason);
            if (_marketActionRefusals < 8)
            {
                _marketActionRefusals++;
                BeyondPlugin.Instance?.WarnForWorld(
                    "Marketplace action was not submitted; stage=" + stage + ".");
            }
        }

        /// <summary>
        /// Always forwards the refresh to the session, then reconciles each idle trading object
        /// only when the request belongs to the generation of the view that is currently open.
        /// </summary>
        void RefreshMarketplace(MarketplaceRequest request)
        {
            _marketplace?.Refresh(request);
            if (_marketTrading?.Busy == false && MarketplaceView.IsOpen &&
                request.Generation == MarketplaceView.Generation)
            {
                _marketTrading.Reconcile();
            }
            if (_marketAccountTrading?.Busy == false && MarketplaceView.IsOpen &&
                request.Generation == MarketplaceView.Generation)
            {
                _marketAccountTrading.Reconcile();
            }
        }

        /// <summary>
        /// Returns "" when any condition fails. The actor must still be the live registered object
        /// for its id, a seated and "ready" island service in the shared hub, and within 8 units of
        /// the player, who must hold a matching hub visit marker. Otherwise it returns a
        /// colon-joined key of player id, world, run, hub token, character epoch and the two actor
        /// id parts, all in invariant format. A change to any of these breaks the actor lease.
        /// </summary>
        string MarketplaceContext(ZDO actor, bool requireUnlocked = true)
        {
            Player player = Player.m_localPlayer;
            var state = _state;
            if (_disposed || player == null || state is null || ZNet.instance == null ||
                state.world != ZNet.instance.GetWorldUID() || !state.characterReady ||
                requireUnlocked && !MarketplaceNpcAccess.Allows(player, state) ||
                !HubAccess || Preparing || _transfer is not null || _hubTransfer is not null ||
                player.InCutscene() || actor is null || ZDOMan.instance is null ||
                ZDOMan.instance.GetZDO(actor.m_uid) != actor ||
                !Beyond.Plugin.Integration.Pov6IslandServices.Matches(actor, "hallvard") ||
                !Beyond.Plugin.Integration.Pov6IslandServices.HallvardSeated(actor) ||
                actor.GetString("mellarel.beyond.pov6.island.phase", "") != "ready" ||
                !SharedTraderHubSpace.Contains(actor.GetPosition()) ||
                Vector3.Distance(player.transform.position, actor.GetPosition()) >= 8f ||
                !VisitChainMarker.TryRead(player, out var visit) ||
                visit.Phase != "hub" || visit.Run != state.run ||
                visit.Token != state.hubToken) return "";
            return string.Join(":",
                player.GetPlayerID().ToString(CultureInfo.InvariantCulture),
                state.world.ToString(CultureInfo.InvariantCulture),
                state.run, state.hubToken,
                state.characterEpoch.ToString(CultureInfo.InvariantCulture),
                actor.m_uid.UserID.ToString(CultureInfo.InvariantCulture),
                actor.m_uid.ID.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Tracks which saved character recovery applies to and starts background probes on a
        /// schedule. A context whose owner is no longer current, or a switch to a different
        /// context, tears down the session and resets the schedule and the warning. Losing the
        /// context resets the schedule only on the change from eligible to not eligible.
        /// </summary>
        void TickMarketplaceRecoveryDiscovery()
        {
            if (_marketRecoveryContext is not null && !_marketRecoveryContext.OwnerCurrent())
            {
                DisposeMarketplace();
                _marketRecoveryContext = null;
                _marketRecoveryEligible = false;
                _marketRecoverySchedule.Reset();
                _marketRecoveryWarned = false;
            }
            MarketplaceRecoveryContext context = LoadedMarketplaceRecoveryContext();
            if (context is null)
            {
                if (_marketRecoveryEligible) _marketRecoverySchedule.Reset();
                _marketRecoveryEligible = false;
            }
            else if (_marketRecoveryContext?.Matches(context) != true)
            {
                if (_marketRecoveryContext is not null) DisposeMarketplace();
                _marketRecoveryContext = context;
                _marketRecoverySchedule.Reset();
                _marketRecoveryWarned = false;
            }
            if (context is not null) _marketRecoveryEligible = true;
            if (_marketRecoveryProbe?.IsCompleted == true)
            {
                MarketplaceRecoveryDiscovery discovery;
                // The probe has already completed, so GetResult does not block; a faulted probe is
                // treated as blocked evidence on both lanes.
                try { discovery = _marketRecoveryProbe.GetAwaiter().GetResult(); }
                catch (System.Exception)
                {
                    discovery = new MarketplaceRecoveryDiscovery(
                        MarketplaceRecoveryEvidence.Blocked, MarketplaceRecoveryEvidence.Blocked);
                }
                _marketRecoveryProbe = null;
                // A result is applied only if the context it was started for still matches, and a
                // blocked outcome is warned about once per context.
                if (context is not null &&
                    _marketRecoveryProbing?.Matches(context) == true)
                {
                    _marketRecoverySchedule.Observe(discovery,
                        MarketplaceNativeBridgeReleaseGate.Ready,
                        MarketplaceAccountBridgeReleaseGate.RecoveryReady);
                    if (_marketRecoverySchedule.Blocked && !_marketRecoveryWarned)
                    {
                        _marketRecoveryWarned = true;
                        BeyondPlugin.Instance?.WarnForWorld(
                            "Marketplace recovery found unsupported or conflicting evidence; current property and exact originals are retained.");
                    }
                }
                _marketRecoveryProbing = null;
            }
            // Only one probe runs at a time, and a new one starts only when the schedule allows
            // discovery now.
            if (context is null || _marketRecoveryProbe is not null ||
                !_marketRecoverySchedule.Discover(System.DateTimeOffset.UtcNow)) return;
            _marketRecoveryProbing = context;
            // Custom data and context values are read before Task.Run, so the background task gets
            // plain strings and numbers instead of reading the player.
            context.Owner.m_customData.TryGetValue(
                "mellarel.beyond.market.v1", out string legacy);
            context.Owner.m_customData.TryGetValue(
                "mellarel.beyond.market.v2", out string account);
            string folder = context.Folder;
            string steam = context.Steam;
            string authority = context.Authority;
            long character = context.Character;
            _marketRecoveryProbe = Task.Run(() =>
                Beyond.Plugin.Integration.MarketplaceRecoveryProbe.Inspect(
                    folder, legacy, account, MarketplaceOrigin, steam, character, authority));
        }

        /// <summary>
        /// Attempts pending recovery only when a context is eligible and the schedule permits an
        /// attempt, with busy trading or busy session recovery passed in. A session is connected
        /// first if needed; if that cannot happen (no player or network), it stops. After recovery,
        /// a signed-in session reconciles both trading objects.
        /// </summary>
        void ContinueMarketplaceColdRecovery(bool busy)
        {
            if (!_marketRecoveryEligible || _marketRecoveryContext is null ||
                !_marketRecoverySchedule.Attempt(System.DateTimeOffset.UtcNow,
                    busy || _marketplace?.RecoveryBusy == true)) return;
            if (_marketplace is null) ConnectMarketplace();
            if (_marketplace is null) return;
            _marketplace.RecoverPending();
            if (_marketplace.SignedIn)
            {
                _marketTrading?.Reconcile();
                _marketAccountTrading?.Reconcile();
            }
        }
    }
}
