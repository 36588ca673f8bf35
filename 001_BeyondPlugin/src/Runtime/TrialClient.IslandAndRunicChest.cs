/*
 * Decides whether the local player may trade at the shared trader hub, its island services and the
 * private runic chest, and drives the chest's packet purchases. Nearly every check reads one
 * snapshot of `_state` together with the local player, world id, visit marker and transfer fields.
 * A runic chest purchase is held as a ticket in `_runicChestBuy`: PurchaseRunicChestMaterial
 * creates it and sends the request, EndRunicChestPurchase records the reply, and
 * TickRunicChestPurchase or RunicChestBuyMatches drops it on timeout or context change.
 * TickReadiness reports layout readiness to the host, and the Tablet methods check whether a Rift
 * may be opened or travel continued from the refuge.
 */
using System;
using System.Globalization;
using Beyond.Core;
using Beyond.Plugin.Integration;
using Beyond.Plugin.World;
using UnityEngine;
namespace Beyond.Plugin.Runtime
{
    internal sealed partial class TrialClient : IDisposable
    {
        /// <summary>
        /// Builds the recovery context for the marketplace, or returns null while the character,
        /// world, checkpoint or Steam login is not settled. The cached `_marketRecoveryContext` is
        /// reused only when it reports a match for the same player, profile, world, Steam id and
        /// recovery key; otherwise a fresh context is built for the character's data path.
        /// </summary>
        private MarketplaceRecoveryContext LoadedMarketplaceRecoveryContext()
        {
            Player player = Player.m_localPlayer;
            PlayerProfile profile = Game.instance?.GetPlayerProfile();
            // Because && binds tighter than ||, the authority part reads as (not local authority
            // AND not ready): either of the two is enough to go on.
            if (_disposed || player == null || profile == null || ZNet.instance?.GetWorld() == null ||
                player.GetPlayerID() == 0L || profile.GetPlayerID() != player.GetPlayerID() ||
                !CharacterSave.TryGetLoadedAccount(player, out _) ||
                !CharacterSave.Checkpointed ||
                !ServerCharacterOperations.LocalAuthority(player) &&
                !ServerCharacterOperations.Ready(player) || !SteamManager.Initialized ||
                !Steamworks.SteamUser.BLoggedOn())
            {
                return null;
            }

            ulong steamId = Steamworks.SteamUser.GetSteamID().m_SteamID;
            // A zero Steam id counts as not logged on and gives no context.
            if (steamId == 0uL)
            {
                return null;
            }

            // The local authority gets an empty recovery key; any other client uses the key the
            // server operations derive from its player id.
            string player86Key = ServerCharacterOperations.LocalAuthority(player) ? ""
                : ServerCharacterOperations.RecoveryKey(player.GetPlayerID());
            long world = ZNet.instance.GetWorldUID();
            if (_marketRecoveryContext?.MatchesLoaded(player, profile, world, steamId, player86Key) == true)
            {
                return _marketRecoveryContext;
            }

            return new MarketplaceRecoveryContext(player, profile, world, steamId, player86Key,
                BeyondDataPaths.Character(player.GetPlayerID()));
        }

        /// <summary>
        /// Central gate for island and chest commerce with one hub actor. The player must be in the
        /// confirmed hub visit for the current run and token, within 8 m of an actor whose phase is
        /// "ready" and whose service matches, with no travel, preparation, payment, bank
        /// transaction or other blocking intent in progress. `retainAnvilView` lets a
        /// still-matching anvil or runic chest purchase ticket keep the view open while commerce is
        /// pending.
        /// </summary>
        internal bool Pov6IslandTransactionAllowed(ZDO actor, bool retainAnvilView = false)
        {
            Player player = Player.m_localPlayer;
            TrialState state = _state;
            // `own` is true when the pending commerce belongs to this player's private anvil or
            // runic chest, so that commerce is not treated as foreign.
            bool anvil = player != null && state != null &&
                PrivateAnvilCommerce.OwnContext(player, actor, state);
            bool runic = player != null && state != null &&
                PrivateRunicChestCommerce.OwnContext(player, actor, state);
            bool own = anvil || runic;
            // Consulting the buy tickets can also expire them (RunicChestBuyMatches ticks first),
            // so this check has side effects on `_runicChestBuy`.
            bool retained = retainAnvilView && actor != null &&
                (AnvilBuyMatches(actor) || RunicChestBuyMatches(actor));
            // A pending commerce is only tolerated for the player's own context or a retained
            // view, and CommerceOwner.Blocked is skipped for the same `own` case. The final epoch
            // check requires the saved character epoch to equal the one the trial state was built
            // with.
            if (!_disposed && player != null &&
                (ServerCharacterOperations.LocalAuthority(player) ||
                    ServerCharacterOperations.Ready(player) ||
                    ServerCharacterOperations.LocalCheckpointed(player)) &&
                ZNet.instance != null &&
                state != null && state.world == ZNet.instance.GetWorldUID() &&
                state.characterReady && HubAccess &&
                state.sharedHub && state.membership == 3 && state.hubArrived &&
                SharedTraderHubSpace.ValidRun(state.hubToken) &&
                actor != null && SharedTraderHubSpace.Contains(actor.GetPosition()) &&
                actor.GetString("mellarel.beyond.pov6.island.phase", "") == "ready" &&
                Pov6IslandServices.Matches(actor, actor.GetString("mellarel.beyond.pov6.island.service", "")) &&
                Vector3.Distance(player.transform.position, actor.GetPosition()) < 8f &&
                !player.InCutscene() && VisitChainMarker.TryRead(player, out VisitChainMarker.Record visit) &&
                visit.Phase == "hub" && visit.Run == state.run &&
                visit.Token == state.hubToken && !state.hubEntryPending &&
                !state.paymentPending &&
                (!state.commercePending || own || retained) &&
                state.bankTransaction.Length == 0 && !state.gateOpen && !state.stoneOwned &&
                !Preparing && _transfer == null && _hubTransfer == null && !Shop.PurchaseBusy &&
                BeyondPlugin.Instance?.Runtime?.Realm?.BusyLocal != true &&
                BeyondPlugin.Instance?.RiftWalk?.BusyLocal != true &&
                CharacterSave.Checkpointed &&
                !AtlasCharacterSave.CheckpointRequired &&
                !AtlasRespecIntent.Blocked(player) &&
                !BankIntentFile.Blocked(player) && (own || !CommerceOwner.Blocked(player)) &&
                !ProphecyService.InventoryBlocked(player) &&
                !PrivateBeyondAnvil.Blocked(player) &&
                !PrivateRunicChest.Blocked(player) &&
                CharacterSave.Get(player).epoch == state.characterEpoch)
            {
                // A recovery owned by this actor passes even when the bank is blocked. Otherwise a
                // blocked bank is tolerated only for own or retained commerce, and the island
                // journal must not be blocked, since && binds before ||.
                return Pov6IslandTransactions.OwnRecovery(player, actor) ||
                    (own || retained || !state.bankBlocked) &&
                    !Pov6IslandTransactions.JournalBlocked(player);
            }
            return false;
        }

        /// <summary>
        /// Opens an island service on an actor. "hallvard" goes straight to the marketplace and
        /// skips the island checks below.
        /// </summary>
        internal bool OpenPov6Island(string service, ZDO actor)
        {
            if (service == "hallvard") return OpenMarketplace(actor);
            // Only the first four entries of Services can be opened here; an unknown service gives
            // index -1 and is refused.
            int index = Array.IndexOf(Pov6IslandServices.Services, service);
            if (index < 0 || index >= 4 || !Pov6IslandServices.Matches(actor, service) ||
                !Pov6IslandTransactionAllowed(actor))
            {
                return false;
            }
            Player player = Player.m_localPlayer;
            // A transaction already in flight or a blocked player stops a new one, except when the
            // actor holds this player's own recovery, which must stay reachable.
            if (!Pov6IslandTransactions.OwnRecovery(player, actor) &&
                (Pov6IslandTransactions.InFlight || Pov6IslandTransactions.Blocked(player)))
            {
                return false;
            }
            return Pov6IslandTransactions.Open(actor);
        }

        /// <summary>
        /// Returns a colon-joined key of player id, world id, run, hub token and character epoch,
        /// for example "42:7:run:token:epoch". It returns an empty string when the transaction is
        /// not allowed or any part throws.
        /// </summary>
        internal string Pov6IslandLocalContext(ZDO actor)
        {
            try
            {
                if (!Pov6IslandTransactionAllowed(actor)) return "";
                return string.Join(":", new string[]
                {
                    Player.m_localPlayer.GetPlayerID().ToString(CultureInfo.InvariantCulture),
                    _state.world.ToString(CultureInfo.InvariantCulture), _state.run, _state.hubToken,
                    _state.characterEpoch
                });
            }
            catch
            {
                return "";
            }
        }
        /// <summary>
        /// True while a layout the client still needs is not ready. A pending preparation checks
        /// the preparing slot and floor. A shared hub checks the hub. Otherwise only membership 1,
        /// 2, 3 or 5 checks the slot and completed floor; other memberships never count as
        /// preparing.
        /// </summary>
        bool LocalPreparing
        {
            get
            {
                return
                    _state != null &&
                    (_state.preparation.Length > 0 ? !_world.LayoutReady(_state.preparingSlot, _state.preparingFloor) :
                        (_state.sharedHub ? !_world.SharedHubReady :
                        (_state.membership == 1 || _state.membership == 2 || _state.membership == 3 ||
                        _state.membership == 5) &&
                        !_world.LayoutReady(_state.slot, _state.completedFloor)));
            }
        }
        /// <summary>
        /// Reports layout readiness to the host. With a non-empty preparation this is a departure
        /// reply keyed by the preparation token; otherwise only membership 1 or 3 outside the
        /// shared hub reply, keyed by the support token.
        /// </summary>
        void TickReadiness()
        {
            TrialState state = _state;
            if (state == null) return;
            bool departure = state.preparation.Length > 0;
            // A shared hub without a departure has no per-slot layout to report.
            if (state.sharedHub && !departure) return;
            if (!departure && state.membership != 1 && state.membership != 3) return;
            string generation = departure ? state.preparation : state.supportToken;
            if (generation.Length == 0) return;
            int slot = departure ? state.preparingSlot : state.slot;
            int floor = departure ? state.preparingFloor : state.completedFloor;
            // The layout is requested on every tick; a reply is only sent once its phase settles
            // to Ready or Failed.
            _world.RequestLayout(slot, floor, false);
            PreparationPhase? phase = _world.LayoutPhase(slot, floor);
            if (phase != PreparationPhase.Ready && phase != PreparationPhase.Failed) return;
            // Replies for the same generation are throttled to one every 2 seconds of unscaled
            // time; a new generation replies at once.
            if (_replyToken == generation && Time.unscaledTime < _nextReadyReply) return;
            _replyToken = generation;
            _nextReadyReply = Time.unscaledTime + 2f;
            // Only a departure checks that the gate position is clear; a support reply always
            // counts the gate as ready.
            bool gateReady = !departure || Beyond.Plugin.World.PortalPlacement.Clear(state.gatePosition, false);
            // Example: a departure whose layout is Ready but whose gate spot is blocked sends
            // "floorpreparefail" with `gateReady` false. A support reply with phase Failed sends
            // "supportfailed" carrying the run but no gate data.
            _network.Request(new TrialRequest
            {
                kind = departure ?
                    (phase == PreparationPhase.Ready && gateReady ?
                    "floorprepared" : "floorpreparefail") :
                    (phase == PreparationPhase.Ready ? "supportready" : "supportfailed"),
                run = departure ? "" : state.run,
                preparation = generation,
                floor = floor,
                slot = slot,
                gatePosition = departure ? state.gatePosition : Vector3.zero,
                gateYaw = departure ? state.gateYaw : 0f,
                gateReady = gateReady
            });
        }
        /// <summary>
        /// Whether a prophecy gift can be handed over now. In hub access only the shared hub layout
        /// must be ready. Otherwise membership must be 2, 3 or 5, the completed floor within 1 to
        /// 20, the run a 32-digit "N" GUID, and the player standing in that floor's arena or shop.
        /// </summary>
        internal bool ProphecyGiftReady
        {
            get
            {
                Player player = Player.m_localPlayer;
                TrialState state = _state;
                if (player == null || player.IsDead() || player.IsTeleporting() || Preparing ||
                    _transfer != null || _hubTransfer != null || state == null ||
                    state.world != ZNet.instance?.GetWorldUID()) return false;
                if (HubAccess) return _world.SharedHubReady;
                return (state.membership == 2 || state.membership == 3 || state.membership == 5) &&
                    state.completedFloor >= 1 && state.completedFloor <= 20 &&
                    Guid.TryParseExact(state.run, "N", out _) &&
                    _world.LayoutReady(state.slot, state.completedFloor) &&
                    (_world.IsArena(player.transform.position, state.slot, state.completedFloor) ||
                        _world.IsShop(player.transform.position, state.slot, state.completedFloor));
            }
        }
        /// <summary>
        /// With no state the lifted comparison `null &gt; 0` is false, so only preparation or a
        /// transfer count then.
        /// </summary>
        internal bool ProphecyGiftTransition =>
            Preparing || _transfer != null || _hubTransfer != null ||
            _state?.membership > 0;
        /// <summary>
        /// Ticks the ticket first, which may drop it when its context changed. It then drops the
        /// ticket once its time has passed, the world, run, token or character differ, or its
        /// feedback ended and no commerce is pending. It matches only when both the actor reference
        /// and its uid equal the ones recorded at purchase.
        /// </summary>
        private bool RunicChestBuyMatches(ZDO actor)
        {
            TickRunicChestPurchase();
            RunicChestBuyTicket ticket = _runicChestBuy;
            Player player = Player.m_localPlayer;
            TrialState state = _state;
            if (ticket == null) return false;
            if (player == null || state == null || Time.unscaledTime > ticket.Until ||
                state.world != ticket.World || state.run != ticket.Run ||
                state.hubToken != ticket.Token || player.GetPlayerID() != ticket.Character ||
                ticket.Feedback.Ended && !state.commercePending)
            {
                _runicChestBuy = null;
                return false;
            }
            return actor == ticket.Actor && actor.m_uid == ticket.ActorId;
        }

        /// <summary>
        /// Keeps an open runic chest view alive during a purchase by passing retainAnvilView, so
        /// the pending commerce of that purchase does not close it.
        /// </summary>
        internal bool KeepRunicChestPurchaseView(Container container)
        {
            ZDO actor = container?.GetComponent<ZNetView>()?.GetZDO();
            return actor != null && PrivateRunicChest.IsOpen(container) &&
                RunicChestBuyMatches(actor) && Pov6IslandTransactionAllowed(actor, true);
        }
        /// <summary>
        /// Checks that the ticket still fits the current world, player, run and hub token, and that
        /// the chest actor still carries the uid it had when the ticket was made.
        /// </summary>
        private bool AnvilTicketContext(RunicChestBuyTicket ticket, string id)
        {
            TrialState state = _state;
            Player player = Player.m_localPlayer;
            return state != null && player != null && state.world ==
                ZNet.instance?.GetWorldUID() && ticket.Actor.m_uid == ticket.ActorId &&
                AnvilPurchaseFeedback.Matches(id, ticket.Id, state.world, ticket.World,
                player.GetPlayerID(), ticket.Character, state.run, ticket.Run,
                state.hubToken, ticket.Token);
        }

        /// <summary>
        /// Records the reply for purchase `id`. Replies for another id, no ticket, or when Finish
        /// declines are ignored.
        /// </summary>
        private void EndRunicChestPurchase(string id, bool succeeded = false, string message = "")
        {
            RunicChestBuyTicket ticket = _runicChestBuy;
            if (ticket == null || ticket.Id != id || !ticket.Feedback.Finish(succeeded, message)) return;
            // When the context no longer fits, ticking drops the ticket and tells the view its
            // context changed, instead of showing a result.
            if (!AnvilTicketContext(ticket, id))
            {
                TickRunicChestPurchase();
                return;
            }
            // The ticket is kept for another 15 seconds after a result, so RunicChestBuyMatches
            // can still keep the view retained while commerce settles.
            ticket.Until = Time.unscaledTime + 15f;
            ZDO active = PrivateRunicChest.Active?.GetComponent<ZNetView>()?.GetZDO();
            // The result is shown only when the open chest is the one the ticket was bought from.
            if (active != null && active == ticket.Actor && AnvilTicketContext(ticket, id))
            {
                PrivateRunicChestPurchaseView.PurchaseResult(
                    ticket.ViewContext, succeeded, ticket.Feedback.Message);
            }
        }

        /// <summary>
        /// Drops the ticket on context change. After its deadline, once Timeout accepts, it shows a
        /// failure on the matching open chest; the ticket itself is cleared later by
        /// RunicChestBuyMatches once it sees the deadline passed.
        /// </summary>
        private void TickRunicChestPurchase()
        {
            RunicChestBuyTicket ticket = _runicChestBuy;
            if (ticket == null) return;
            if (!AnvilTicketContext(ticket, ticket.Id))
            {
                _runicChestBuy = null;
                PrivateRunicChestPurchaseView.PurchaseContextChanged(ticket.ViewContext);
                return;
            }
            if (Time.unscaledTime <= ticket.Until) return;
            if (!ticket.Feedback.Timeout()) return;
            ZDO active = PrivateRunicChest.Active?.GetComponent<ZNetView>()?.GetZDO();
            if (active != null && active == ticket.Actor)
            {
                PrivateRunicChestPurchaseView.PurchaseResult(
                    ticket.ViewContext, false, ticket.Feedback.Message);
            }
        }

        /// <summary>
        /// Builds the price and status quote for one material in the open runic chest. It returns
        /// null when there is no player, no state, the chest is not open, or a non-authority client
        /// has no loaded account. Status is filled by the first failing check, and Available is
        /// true only when Status ends up empty.
        /// </summary>
        internal RunicChestMaterialQuote QuoteRunicChestMaterial(Container container, string item)
        {
            Player player = Player.m_localPlayer;
            TrialState state = _state;
            if (player == null || state == null || !PrivateRunicChest.IsOpen(container)) return null;
            bool owner = ServerCharacterOperations.LocalAuthority(player);
            CharacterAccount account = null;
            // The local authority reads its bank balance from CharacterSave; other clients use the
            // loaded account.
            if (!owner && !CharacterSave.TryGetLoadedAccount(player, out account)) return null;
            ItemDrop.ItemData itemData = PovAdapter.Item(RuneChestShopCatalogue.ItemId(item))
                ?.GetComponent<ItemDrop>()?.m_itemData;
            var quote = new RunicChestMaterialQuote
            {
                Item = item,
                Name = item == "mellarel.beyond.rune-recreation" ? "Rune of Recreation" :
                    Localization.instance.Localize(itemData?.m_shared?.m_name ?? item),
                Icon = itemData?.GetIcon(),
                MaximumSets = 100,
                Bank = (owner ? CharacterSave.Get(player) : account).balance,
                Carried = PovAdapter.Coins(player),
                Stored = PrivateRunicChest.ReadBook(container).TryGetValue(item, out PassiveTree.RuneChest.Balance balance) ?
                    (long)System.Numerics.BigInteger.Min(balance.Count, long.MaxValue) : 0L
            };
            ShopOffer offer = RuneChestShopCatalogue.OfferFor(item, state);
            if (offer == null)
            {
                quote.Status = "This material is locked or has no price in this visit's quote.";
                return quote;
            }
            if (!ShopDiscovery.Allows(state, offer))
            {
                quote.Status = L.Wire("Obtain this item with this character before buying it here.");
                return quote;
            }
            quote.PacketQuantity = offer.Quantity;
            quote.PacketPrice = state.prices.Get(offer);
            ZDO actor = container.GetComponent<ZNetView>()?.GetZDO();
            // A matching purchase ticket means a buy for this chest is already in flight, so the
            // quote waits instead of offering another.
            if (actor == null || RunicChestBuyMatches(actor) ||
                !Pov6IslandTransactionAllowed(actor)) {
                quote.Status = "Waiting for the current saved operation or anvil visit.";
                return quote;
            }
            quote.Status = PrivateRunicChest.PurchaseUnavailable(player, item, offer.Quantity);
            if (quote.Status.Length == 0 && Pov6SupplyRewards.Handles(item))
            {
                // Supply rewards are checked against a floor that is the lower of the best run's
                // stock floor and the highest boss floor; for example, with a stock floor of 12
                // and a boss floor of 9 the check uses 9.
                var operation = new CommerceOperation
                {
                    product = item,
                    quantity = offer.Quantity,
                    floor = Math.Min(
                        Beyond.Core.ShopAccess.StockFloor(state.best),
                        Beyond.Core.ServerBossProgression.HighestFloor(state.LocalBossTier))
                };
                quote.Status = Pov6SupplyRewards.Unavailable(
                    Pov6ShopPayloads.Context(player, operation, state.prices.balanceStockRevision), item, false);
            }
            quote.Available = quote.Status.Length == 0;
            return quote;
        }

        /// <summary>
        /// Lighter quote for a badge: returns null instead of a status when the chest is not open
        /// or the offer is missing or undiscovered, and carries no availability.
        /// </summary>
        internal RunicChestMaterialQuote QuoteRunicChestBadge(Container container, string item)
        {
            TrialState state = _state;
            if (state == null || !PrivateRunicChest.IsOpen(container)) {
                return null;
            }
            ShopOffer offer = RuneChestShopCatalogue.OfferFor(item, state);
            if (offer == null || !ShopDiscovery.Allows(state, offer)) {
                return null;
            }
            return new RunicChestMaterialQuote
            {
                Item = item,
                Stored = PrivateRunicChest.ReadBook(container).TryGetValue(item, out PassiveTree.RuneChest.Balance balance) ?
                    (long)System.Numerics.BigInteger.Min(balance.Count, long.MaxValue) : 0L,
                PacketQuantity = offer.Quantity,
                PacketPrice = state.prices.Get(offer)
            };
        }

        /// <summary>
        /// Buys `sets` packets of a material. It requotes first, so every quote check applies
        /// again, then works out packets and total through the purchase policy. It returns an error
        /// text, or the ticket's feedback message once the request is sent.
        /// </summary>
        internal string PurchaseRunicChestMaterial(Container container, string item, int sets)
        {
            RunicChestMaterialQuote quote = QuoteRunicChestMaterial(container, item);
            Player player = Player.m_localPlayer;
            TrialState state = _state;
            if (quote?.Available != true || player == null || state == null)
                return quote?.Status ?? L.Wire("Open Runes at your private Beyond anvil first.");
            ShopOffer offer = RuneChestShopCatalogue.OfferFor(item, state);
            ZDO actor = container.GetComponent<ZNetView>()?.GetZDO();
            if (offer == null || actor == null ||
                !Pov6IslandTransactionAllowed(actor) ||
                !PrivateRunicChestPurchasePolicy.Totals(
                    sets, offer.Quantity, state.prices.Get(offer),
                    out int packets, out int total)) {
                return L.Wire("This material packet is unavailable.");
            }
            // The bank pays as much as it can and carried coins cover the rest. Example: total 500
            // with a bank balance of 320 takes 320 from the bank and needs at least 180 carried
            // coins.
            int bankAmount = Math.Min(total, CharacterSave.Get(player).balance);
            if (PovAdapter.Coins(player) < total - bankAmount) {
                return L.Wire("Not enough bank and carried coins.");
            }
            // The quote checked availability with one packet's quantity; this rechecks it with the
            // packet count from the totals.
            string unavailable = PrivateRunicChest.PurchaseUnavailable(
                player, item, packets);
            if (unavailable.Length > 0) return unavailable;
            var ticket = new RunicChestBuyTicket
            {
                Id = Guid.NewGuid().ToString("N"),
                World = state.world,
                Character = player.GetPlayerID(),
                Run = state.run,
                Token = state.hubToken,
                Actor = actor,
                ActorId = actor.m_uid,
                Until = Time.unscaledTime + 15f,
                ViewContext = PrivateRunicChestPurchaseView.PurchaseContext(container, item, sets)
            };
            // The ticket is installed before sending, so a reply or a tick can find it. If sending
            // throws, it is cleared and the exception rethrown, leaving no ticket for a request
            // that never left.
            _runicChestBuy = ticket;
            try
            {
                // The hub token travels in the `preparation` field, and the actor's uid is split
                // into user and id.
                _network.Request(CharacterRequest.WithCharacter(new TrialRequest
                {
                    kind = "buyrunechest", anvilOffer = offer.Request,
                    transaction = ticket.Id, run = ticket.Run, preparation = ticket.Token,
                    targetUser = actor.m_uid.UserID, targetId = actor.m_uid.ID,
                    tab = offer.Tab, amount = sets
                }));
            }
            catch
            {
                _runicChestBuy = null;
                throw;
            }
            return ticket.Feedback.Message;
        }

        /// <summary>
        /// True when the player's visit chain marker exists and is in the "hub" phase.
        /// </summary>
        internal bool HubVisit => VisitChainMarker.TryRead(Player.m_localPlayer, out VisitChainMarker.Record visit) &&
            visit.Phase == "hub";
        /// <summary>
        /// Hub access needs a shared-hub state with membership 3 that has arrived, a hub visit
        /// marker, and a living, non-teleporting player inside the hub space, with no hub transfer
        /// running.
        /// </summary>
        bool HubAccess => _state?.sharedHub == true &&
            _state.membership == 3 && _state.hubArrived && HubVisit &&
            Player.m_localPlayer != null && !Player.m_localPlayer.IsDead() &&
            !Player.m_localPlayer.IsTeleporting() &&
            Beyond.Plugin.World.SharedTraderHubSpace.Contains(Player.m_localPlayer.transform.position) &&
            _hubTransfer == null;
        /// <summary>
        /// Launching from the hub additionally needs no bank block, pending commerce, bank
        /// transaction, shop purchase or blocked island transaction.
        /// </summary>
        internal bool HubCanLaunch => HubAccess && _state != null &&
            !_state.bankBlocked && !_state.commercePending &&
            _state.bankTransaction.Length == 0 && !Shop.PurchaseBusy &&
            !Pov6IslandTransactions.Blocked(Player.m_localPlayer);
        /// <summary>
        /// Like HubCanLaunch, except that the commerce in flight may be the Rift entry payment
        /// itself: the pending transaction must then be that payment, for this run and amount.
        /// </summary>
        internal bool HubCanContinueRiftPayment(CommerceOperation payment, string run, int amount) =>
            HubAccess && _state != null && payment != null && !_state.bankBlocked &&
            payment.run == run && payment.amount == amount &&
            (!_state.commercePending || _state.commerceTransaction == payment.id) &&
            (_state.bankTransaction.Length == 0 || _state.bankTransaction == payment.id) &&
            !Shop.PurchaseBusy && !Pov6IslandTransactions.Blocked(Player.m_localPlayer);
        /// <summary>
        /// Checks a Rift launch from the hub; no origin is compared, and hub access is required.
        /// </summary>
        internal bool TryTabletHubLaunch(
            out VisitChainMarker.Record marker, out string reason) =>
            TryTabletHubAccess(false, Vector3.zero, out marker, out reason);
        /// <summary>
        /// Checks whether already issued travel can continue, comparing the marker's origin with
        /// `origin`.
        /// </summary>
        internal bool TryTabletHubTravel(Vector3 origin, out string reason)
        {
            VisitChainMarker.Record marker;
            return TryTabletHubAccess(true, origin, out marker, out reason);
        }
        /// <summary>
        /// Runs the Tablet checks in order and sets `reason` to the first one that fails. `marker`
        /// starts null and is filled when the visit marker is read, even if a later check fails.
        /// </summary>
        private bool TryTabletHubAccess(
            bool issuedTravel, Vector3 origin, out VisitChainMarker.Record marker,
            out string reason)
        {
            marker = null;
            reason = "";
            Player player = Player.m_localPlayer;
            TrialState state = _state;
            if (_disposed || player == null || ZNet.instance == null || state == null ||
                state.world != ZNet.instance.GetWorldUID())
            {
                reason = L.Wire("Waiting for your character and host before opening a Rift from the refuge.");
                return false;
            }
            if (player.IsDead() || player.IsTeleporting() || player.InCutscene() ||
                _transfer != null || _hubTransfer != null || _hubReturnConflict)
            {
                reason = L.Wire("Finish travelling before using a Tablet from the refuge.");
                return false;
            }
            // Issued travel is judged by CanContinueIssuedTravel using the squared distance
            // between the marker origin and `origin`; a launch is judged by CanLaunchFromHub. A
            // Rift visit marker, a return entry in custom data, or a realm marker blocks both.
            if (!Beyond.Plugin.World.SharedTraderHubSpace.Contains(player.transform.position) ||
                !VisitChainMarker.TryRead(player, out marker) ||
                !(issuedTravel ? HubReturnContext.CanContinueIssuedTravel(
                    state.membership, state.sharedHub, state.run, state.hubToken,
                    marker.Phase, marker.Run, marker.Token,
                    (marker.Origin - origin).sqrMagnitude) :
                HubReturnContext.CanLaunchFromHub(state.membership, state.sharedHub, state.hubArrived,
                    state.run, state.hubToken, marker.Phase, marker.Run, marker.Token)) ||
                RiftVisitMarker.Has(player) || player.m_customData.ContainsKey(ReturnKey) ||
                BeyondPlugin.Instance?.Runtime?.Realm?.HasMarker == true)
            {
                reason = L.Wire("Waiting for the host to confirm your saved refuge visit before opening a Rift.");
                return false;
            }
            // The loaded account must match the state's epoch and dismissal point, and a bank
            // checkpoint must be possible. The authority part passes with local authority,
            // readiness or a local checkpoint.
            if (!state.characterReady || !CharacterSave.TryGetLoadedAccount(player, out CharacterAccount account) ||
                !CharacterSave.Checkpointed || account.epoch != state.characterEpoch ||
                account.dismissedBefore != state.dismissedBefore ||
                !BankCharacterCheckpoint.CanSave(player) ||
                !ServerCharacterOperations.LocalAuthority(player) && !ServerCharacterOperations.Ready(player) &&
                !ServerCharacterOperations.LocalCheckpointed(player))
            {
                reason = L.Wire("Wait for your character checkpoint before using a Tablet from the refuge.");
                return false;
            }
            if (state.bankBlocked || state.bankTransaction.Length > 0)
            {
                reason = L.Wire("Your bank recovery must finish before opening a paid Rift. Recovery is available in Beyond Settings.");
                return false;
            }
            if (state.commercePending || state.paymentPending || state.hubEntryPending)
            {
                reason = L.Wire("Wait for the current reward, purchase or payment before opening a Rift from the refuge.");
                return false;
            }
            if (state.preparation.Length > 0 || Shop.PurchaseBusy ||
                Pov6IslandTransactions.InFlight ||
                Pov6IslandTransactions.AwaitingReply ||
                TransactionDismissal.LocalBusy)
            {
                reason = L.Wire("Let the current item action or preparation finish before using the Tablet.");
                return false;
            }
            // Issued travel may be away from full hub access; only a launch requires it.
            if (!issuedTravel && !HubAccess)
            {
                reason = L.Wire("Waiting for the host to confirm your saved refuge visit before opening a Rift.");
                return false;
            }
            return true;
        }
        /// <summary>
        /// Prophecy in the hub needs the launch conditions, a ready seer and the player within 5 m
        /// of it. HubCanLaunch is checked first; through HubAccess it ensures the local player is
        /// not null before it is dereferenced here.
        /// </summary>
        internal bool HubProphecyAccess => HubCanLaunch && _world.SharedHubSeerReady && !Preparing &&
            _state?.paymentPending != true && !Player.m_localPlayer.InCutscene() &&
            Vector3.Distance(Player.m_localPlayer.transform.position, SharedTraderHubSpace.Seer) < 5f;
    }
}
