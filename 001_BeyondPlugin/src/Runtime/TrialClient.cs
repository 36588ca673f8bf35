/*
 * Client-side trial logic that works from the last host state (`_state`, stamped by `_received`)
 * and the local player. Private anvil purchases run through a single `AnvilBuyTicket`, which is
 * tied to the world, character, run, hub token and anvil ZDO, and which is created, ticked,
 * finished and dropped by the purchase, quote and view methods. `ApiVisit` builds a visit snapshot
 * from world geometry, saved markers, pending transfers and a freshness-checked copy of the host
 * state. Other members report native boss credit to the host at a throttled rate, teleport the
 * player back to a floor entry after physics and sequence checks, and give the reasons a reset or
 * atlas change is blocked.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Beyond.Api;
using Beyond.Core;
using Beyond.Plugin.Integration;
using Beyond.Plugin.Runtime;
using BepInEx.Configuration;
using BepInEx.Logging;
using Beyond.Plugin.World;
using UnityEngine;

namespace Beyond.Plugin.Runtime
{
    internal sealed partial class TrialClient : IDisposable
    {
        private const string MarketplaceOrigin =
            "https://trade-service.example";
        private MarketplaceSession _marketplace;
        private MarketplaceTrading _marketTrading;
        private MarketplaceAccountTrading _marketAccountTrading;
        private Func<bool> _marketActorCurrent;
        private bool _marketWasBusy;
        private int _marketActionRefusals;
        private MarketplaceRecoveryContext _marketRecoveryContext;
        private MarketplaceRecoveryContext _marketRecoveryProbing;
        private Task<MarketplaceRecoveryDiscovery> _marketRecoveryProbe;
        private bool _marketRecoveryWarned;
        private bool _marketRecoveryEligible;
        /// <summary>
        /// The one pending anvil purchase; `null` when none is in flight. `PurchaseAnvilMaterial`
        /// replaces it, and `AnvilBuyMatches` or `TickAnvilPurchase` clear it once its context or
        /// time window no longer holds.
        /// </summary>
        private AnvilBuyTicket _anvilBuy;
        /// <summary>
        /// Cache for `ApiNormalMarker`: the player, raw marker text and run last parsed, plus the
        /// parse result, so an unchanged marker is not parsed again.
        /// </summary>
        private Player _apiMarkerOwner;
        private long _apiMarkerWorld;
        private bool _apiMarkerValid;
        /// <summary>
        /// Unscaled time before which `ReportNativeBossProgress` sends nothing; zero makes the next
        /// report due at once.
        /// </summary>
        private float _nextBossProgress;
        /// <summary>
        /// Owner that the observed boss credit belongs to; `BindNativeBossOwner` clears the
        /// observations whenever the player instance, character id or world changes.
        /// </summary>
        private Player _bossProgressOwner;
        private long _bossProgressOwnerId;
        private long _bossProgressWorld;
        private int _observedNativeBossTier;
        private int _observedNativeBossMask;
        private bool _observedNativeYagluth;
        private readonly TrialNetwork _network;
        private readonly TrialWorld _world;
        private readonly ConfigEntry<KeyboardShortcut> _menuShortcut;
        private bool _wantStoneMenu;

        private bool _disposed;
        private TrialState _state;
        /// <summary>
        /// Pending trial teleport order; non-null counts as moving in `ApiVisit` and blocks
        /// boundary returns, and kind "return" is reported as transferring.
        /// </summary>
        private TrialOrder _transfer;
        /// <summary>
        /// Unscaled time the current host state arrived; `ApiState` treats the state as stale more
        /// than 12 seconds after it.
        /// </summary>
        private float _received;
        private float _nextHello;
        private float _nextTransfer;

        /// <summary>
        /// Gives the run and support token of a floor visit that the local player is confined in:
        /// memberships 2 or 5, phases 2 or 3, not the shared hub, with both values exactly 32
        /// characters long. Otherwise it returns false with empty outputs.
        /// </summary>
        internal bool LocalRevivalVisit(out string run, out string token)
        {
            // Outputs are set to empty before any check so every false return hands back non-null
            // strings.
            run = token = "";
            if (_disposed || _state == null || _state.sharedHub
                || (_state.membership != 2 && _state.membership != 5)
                || (_state.phase != 2 && _state.phase != 3)
                || _state.run.Length != 32 || _state.supportToken.Length != 32
                || Player.m_localPlayer == null || !IsConfined(Player.m_localPlayer))
                return false;
            run = _state.run;
            token = _state.supportToken;
            return true;
        }

        private readonly TrialPresentation _presentation;
        private HostStartupStatus _startupStatus;
        private float _startupReceived;
        private float _nextFloorReturnCheckpoint;
        private (long Owner, long World, Vector3 Point)? _deathReturn;
        private long _chatWorld, _chatCharacter;
        private bool _chatVisit;
        /// <summary>
        /// Checks whether the pending ticket still belongs to this anvil actor. It ticks first,
        /// which may drop the ticket on a context change. It then drops the ticket once past
        /// `Until`, when world, run, hub token or character differ, or when feedback has ended and
        /// the host reports no commerce pending. Example: a ticket made at t=100 has `Until` 115,
        /// so at t=116 it is cleared and this returns false.
        /// </summary>
        private bool AnvilBuyMatches(ZDO actor)
        {
            TickAnvilPurchase();
            var ticket = _anvilBuy;
            var player = Player.m_localPlayer;
            var state = _state;
            if (ticket == null) return false;
            if (player == null || state == null || Time.unscaledTime > ticket.Until
                || state.world != ticket.World || state.run != ticket.Run
                || state.hubToken != ticket.Token
                || player.GetPlayerID() != ticket.Character
                || (ticket.Feedback.Ended && !state.commercePending)) {
                _anvilBuy = null;
                return false;
            }
            // Both the ZDO instance and its uid must equal the ticket's; either alone is not
            // enough.
            return ReferenceEquals(actor, ticket.Actor) && actor.m_uid == ticket.ActorId;
        }

        /// <summary>
        /// Keeps the purchase view open only while the container is the open private anvil, carries
        /// the ticket's actor, and passes the island transaction check in its keep-view mode
        /// (`true`). A null container or missing ZDO gives false.
        /// </summary>
        internal bool KeepAnvilPurchaseView(Container container)
        {
            var actor = container?.GetComponent<ZNetView>()?.GetZDO();
            return actor != null && PrivateBeyondAnvil.IsOpen(container)
                && AnvilBuyMatches(actor) && Pov6IslandTransactionAllowed(actor, true);
        }

        /// <summary>
        /// Fails when there is no state or player, the loaded world differs from the state's, or
        /// the actor's uid has moved off the recorded `ActorId`. Otherwise it lets
        /// `AnvilPurchaseFeedback.Matches` compare id, world, character, run and token pairs.
        /// </summary>
        private bool AnvilTicketContext(AnvilBuyTicket ticket, string id)
        {
            var state = _state;
            var player = Player.m_localPlayer;
            if (state == null || player == null || state.world != ZNet.instance?.GetWorldUID()
                || ticket.Actor.m_uid != ticket.ActorId) return false;
            return AnvilPurchaseFeedback.Matches(id, ticket.Id, state.world, ticket.World,
                player.GetPlayerID(), ticket.Character, state.run, ticket.Run,
                state.hubToken, ticket.Token);
        }

        /// <summary>
        /// Applies a host result to the pending ticket. Results for another id are ignored, as are
        /// results that `Feedback.Finish` declines. If the context no longer holds, the tick clears
        /// the ticket instead.
        /// </summary>
        private void EndAnvilPurchase(string id, bool succeeded = false, string message = "")
        {
            var ticket = _anvilBuy;
            if (ticket == null || ticket.Id != id || !ticket.Feedback.Finish(succeeded, message)) return;
            if (!AnvilTicketContext(ticket, id)) { TickAnvilPurchase(); return; }
            // Restarts the 15-second window so the finished ticket stays matchable while the
            // result is shown.
            ticket.Until = Time.unscaledTime + 15f;
            var actor = PrivateBeyondAnvil.Active?.GetComponent<ZNetView>()?.GetZDO();
            // The result is pushed only to the view of the anvil that is now open, and only if it
            // is the ticket's actor.
            if (actor != null && actor == ticket.Actor && AnvilTicketContext(ticket, id))
                PrivateAnvilPurchaseView.PurchaseResult(ticket.ViewContext, succeeded, ticket.Feedback.Message);
        }

        /// <summary>
        /// Per-call upkeep for the ticket. A lost context clears it and tells the view the context
        /// changed. Before `Until` it does nothing. After `Until` it asks `Feedback.Timeout()`, and
        /// if that reports a timeout and the ticket's anvil is open, it shows a failure. The ticket
        /// itself is left for `AnvilBuyMatches` to clear.
        /// </summary>
        private void TickAnvilPurchase()
        {
            var ticket = _anvilBuy;
            if (ticket == null) return;
            if (!AnvilTicketContext(ticket, ticket.Id)) {
                _anvilBuy = null;
                PrivateAnvilPurchaseView.PurchaseContextChanged(ticket.ViewContext);
                return;
            }
            if (Time.unscaledTime <= ticket.Until || !ticket.Feedback.Timeout()) return;
            var actor = PrivateBeyondAnvil.Active?.GetComponent<ZNetView>()?.GetZDO();
            if (actor != null && actor == ticket.Actor)
                PrivateAnvilPurchaseView.PurchaseResult(ticket.ViewContext, false, ticket.Feedback.Message);
        }

        /// <summary>
        /// Builds the material quote the anvil UI shows. Display data and balances are filled
        /// first, then `Status` takes the first blocking reason in this order: early stock, no
        /// offer, not yet discovered, a purchase or transaction already busy,
        /// `PurchaseUnavailable`, then the supply-reward check. `Available` is true only when
        /// `Status` stays empty. It returns null without a player, without state, with a closed
        /// anvil, or when a non-authority client has no loaded account.
        /// </summary>
        internal AnvilMaterialQuote QuoteAnvilMaterial(Container container, string item)
        {
            var player = Player.m_localPlayer;
            var state = _state;
            if (player == null || state == null || !PrivateBeyondAnvil.IsOpen(container)) return null;
            // With local authority the bank comes from `CharacterSave.Get`. Otherwise a loaded
            // account is required and its balance is used.
            var authority = ServerCharacterOperations.LocalAuthority(player);
            CharacterAccount account = null;
            if (!authority && !CharacterSave.TryGetLoadedAccount(player, out account)) return null;
            var definition = PovAdapter.Item(item)?.GetComponent<ItemDrop>()?.m_itemData;
            var quote = new AnvilMaterialQuote {
                Item = item, Name = Localization.instance.Localize(definition?.m_shared?.m_name ?? item),
                Icon = definition?.GetIcon(), MaximumSets = 100,
                Bank = authority ? CharacterSave.Get(player).balance : account.balance,
                Carried = PovAdapter.Coins(player),
                Stored = PrivateBeyondAnvil.ReadBook(container).TryGetValue(item, out var stored) ? stored : 0
            };
            // Early returns leave `PacketQuantity` and `PacketPrice` at their defaults, because
            // they are set only after the offer checks pass.
            if (state.prices.EarlyStock) {
                quote.Status = "Private anvil purchases are unavailable during an Early Rift trader visit."; return quote;
            }
            var offer = AnvilShopCatalogue.OfferFor(item, state);
            if (offer == null) { quote.Status = "This material is locked or has no price in this visit's quote."; return quote; }
            if (!ShopDiscovery.Allows(state, offer)) {
                quote.Status = L.Wire("Obtain this item with this character before buying it here."); return quote;
            }
            quote.PacketQuantity = offer.Quantity; quote.PacketPrice = state.prices.Get(offer);
            var actor = container.GetComponent<ZNetView>()?.GetZDO();
            // A ticket that already matches this actor means a purchase is in flight here, so a
            // second one is held back behind the waiting status.
            if (actor == null || AnvilBuyMatches(actor) || !Pov6IslandTransactionAllowed(actor, false)) {
                quote.Status = "Waiting for the current saved operation or anvil visit."; return quote;
            }
            quote.Status = PrivateBeyondAnvil.PurchaseUnavailable(player, item, offer.Quantity);
            // The supply-reward probe uses the lower of the stock floor for `state.best` and the
            // highest floor the boss tier opens. Example: if those give 10 and 6, the probe uses
            // floor 6.
            if (quote.Status.Length == 0 && Pov6SupplyRewards.Handles(item)) {
                var probe = new CommerceOperation { product = item, quantity = offer.Quantity,
                    floor = Math.Min(ShopAccess.StockFloor(state.best),
                        ServerBossProgression.HighestFloor(state.LocalBossTier)) };
                quote.Status = Pov6SupplyRewards.Unavailable(
                    Pov6ShopPayloads.Context(player, probe, state.prices.balanceStockRevision), item, false);
            }
            quote.Available = quote.Status.Length == 0;
            return quote;
        }

        /// <summary>
        /// Badge quote: only the stored count and packet terms, with no balances or status, so
        /// `Available` stays false. It returns null during early stock, for a closed anvil, or when
        /// the offer is missing or not yet discovered.
        /// </summary>
        internal AnvilMaterialQuote QuoteAnvilBadge(Container container, string item)
        {
            var state = _state;
            if (state == null || state.prices.EarlyStock
                || !PrivateBeyondAnvil.IsOpen(container)) return null;
            var offer = AnvilShopCatalogue.OfferFor(item, state);
            if (offer == null || !ShopDiscovery.Allows(state, offer)) return null;
            return new AnvilMaterialQuote {
                Item = item, Stored = PrivateBeyondAnvil.ReadBook(container).TryGetValue(item, out var stored) ? stored : 0,
                PacketQuantity = offer.Quantity, PacketPrice = state.prices.Get(offer)
            };
        }

        /// <summary>
        /// Starts a purchase of `sets` packets and returns a message for the player. It re-runs the
        /// quote, then computes totals through `PrivateAnvilPurchasePolicy.Totals`. The bank pays
        /// first and carried coins cover the rest. A ticket is then recorded and a "buyanvil"
        /// request is sent, and the return value is the ticket's feedback message.
        /// </summary>
        internal string PurchaseAnvilMaterial(Container container, string item, int sets)
        {
            var quote = QuoteAnvilMaterial(container, item);
            var player = Player.m_localPlayer;
            var state = _state;
            if (quote == null || !quote.Available || player == null || state == null)
                return quote?.Status ?? L.Wire("Open your ready private anvil first.");
            var offer = AnvilShopCatalogue.OfferFor(item, state);
            var actor = container.GetComponent<ZNetView>()?.GetZDO();
            if (offer == null || actor == null || !Pov6IslandTransactionAllowed(actor, false) || !PrivateAnvilPurchasePolicy.Totals(
                    sets, offer.Quantity, state.prices.Get(offer), out var quantity, out var cost))
                return L.Wire("This material packet is unavailable.");
            // Example: cost 500 with a bank of 300 takes 300 from the bank and needs at least 200
            // carried coins.
            var fromBank = Math.Min(cost, CharacterSave.Get(player).balance);
            if (PovAdapter.Coins(player) < cost - fromBank)
                return L.Wire("Not enough bank and carried coins.");
            // Checked again here with the total quantity, while the quote checked a single packet.
            var blocked = PrivateBeyondAnvil.PurchaseUnavailable(player, item, quantity);
            if (blocked.Length > 0) return blocked;
            // The `Guid` in "N" format gives a 32-character hex id that later host results are
            // matched against.
            var ticket = new AnvilBuyTicket { Id = Guid.NewGuid().ToString("N"), World = state.world,
                Character = player.GetPlayerID(), Run = state.run, Token = state.hubToken,
                Actor = actor, ActorId = actor.m_uid, Until = Time.unscaledTime + 15f,
                ViewContext = PrivateAnvilPurchaseView.PurchaseContext(container, item, sets) };
            // The ticket is stored before sending so a result can find it by id. If the send
            // throws, it is cleared and the exception rethrown, so a failed send leaves no pending
            // ticket.
            _anvilBuy = ticket;
            try { _network.Request(CharacterRequest.WithCharacter(new TrialRequest { kind = "buyanvil",
                anvilOffer = offer.Request, transaction = ticket.Id, run = ticket.Run, preparation = ticket.Token,
                targetUser = actor.m_uid.UserID, targetId = actor.m_uid.ID, tab = offer.Tab, amount = sets })); }
            catch { _anvilBuy = null; throw; }
            return ticket.Feedback.Message;
        }

        /// <summary>
        /// Returns the host state only when it is fresh and belongs to this caller. It must have
        /// arrived no more than 12 seconds ago and not in the future, be for the loaded world and
        /// this character, and carry the given non-empty epoch. Example: received at 100, asked at
        /// 113, gives null.
        /// </summary>
        internal TrialState ApiState(Player player, string epoch) {
            if (_disposed || !_world.Ready || ZNet.instance == null
                || player != Player.m_localPlayer || _state == null
                || Time.unscaledTime < _received || Time.unscaledTime - _received > 12f
                || _state.world != ZNet.instance.GetWorldUID()
                || _state.bossProgressCharacter != player.GetPlayerID() || epoch.Length == 0
                || _state.characterEpoch != epoch) return null;
            return _state;
        }
        /// <summary>
        /// Builds the public visit snapshot. Geometry decides the area, phase comes from transfers,
        /// movement, markers and state, and the run is exposed only for a normal visit.
        /// </summary>
        internal BeyondVisitSnapshot ApiVisit(Player player, string epoch)
        {
            var ch = player.GetPlayerID(); var world = ZNet.instance.GetWorldUID();
            // When the world is not ready it returns an unresolved snapshot with Unknown area and
            // phase and floor -1.
            if (_disposed || !_world.Ready) return new BeyondVisitSnapshot(ch, world, false, BeyondArea.Unknown, BeyondVisitPhase.Unknown, false, -1, -1, false, 0, "");
            var pos = player.transform.position;
            _world.TryGetApiArea(pos, out var geometryArea,
                out var geometryFloor, out var slot);
            if (SharedRealmWorld.Contains(pos))
                geometryArea = BeyondArea.LegacyRecovery;
            // Rift space is checked after shared-realm space, so it wins, and it clears floor and
            // slot to -1.
            if (RiftWalkSpace.Contains(pos.x, pos.y, pos.z)) {
                geometryArea = BeyondArea.AstralRift; geometryFloor = slot = -1;
            }
            var state = ApiState(player, epoch);
            // The return-marker key depends on the world uid. A new world rebuilds the key and
            // drops the cached marker owner so the next marker read parses again.
            if (_apiMarkerWorld != world) {
                _apiMarkerWorld = world;
                _apiMarkerOwner = null;
                _apiReturnKey = "mellarel.beyond.return." + world.ToString(
                    System.Globalization.CultureInfo.InvariantCulture);
            }
            var markerPresent = player.m_customData.ContainsKey(_apiReturnKey)
                || VisitChainMarker.Has(player) || RiftVisitMarker.Has(player);
            var transferPresent = state?.membership == 4
                || _transfer?.kind == "return" || _hubTransfer?.kind == "hub_return";
            var moving = player.IsTeleporting() || _transfer != null || _hubTransfer != null;
            var normal = false;
            // A normal visit needs a ready character that is not moving and a valid run. In the
            // shared hub it also needs refuge geometry, membership 3, an arrived flag, a valid hub
            // token and a hub chain marker for the same run and token. On a floor it needs the
            // same slot and floor, a valid support token and a combat marker, with membership 2 or
            // 5 in the arena or refuge, or membership 3 in the refuge.
            if (state != null && state.characterReady && !moving && SharedTraderHubSpace.ValidRun(state.run))
            {
                if (state.sharedHub)
                    normal = geometryArea == BeyondArea.TraderRefuge && state.membership == 3
                        && state.hubArrived && SharedTraderHubSpace.ValidRun(state.hubToken)
                        && VisitChainMarker.TryRead(player, out var marker) && marker.Phase == "hub"
                        && marker.Run == state.run && marker.Token == state.hubToken;
                else
                    normal = slot == state.slot
                    && geometryFloor == state.completedFloor
                    && SharedTraderHubSpace.ValidRun(state.supportToken)
                    && ApiNormalMarker(player, state.run)
                    && ((state.membership is 2 or 5
                        && geometryArea is BeyondArea.NormalArena or BeyondArea.TraderRefuge)
                        || state.membership == 3
                        && geometryArea == BeyondArea.TraderRefuge);
            }
            var insideArea = geometryArea is not BeyondArea.Unknown and not BeyondArea.Outside;
            // Phase priority: a transfer beats movement, and movement beats position. Inside an
            // area the result is Normal or SavedHolding. Outside, it is Holding for a pending or
            // preparing state, then SavedHolding if any marker remains, else Outside.
            var phase = transferPresent ? BeyondVisitPhase.Transferring
                : moving ? BeyondVisitPhase.Moving
                : insideArea
                    ? (normal ? BeyondVisitPhase.Normal : BeyondVisitPhase.SavedHolding)
                : state != null && (Preparing || state.membership == 1 || state.hubEntryPending)
                    ? BeyondVisitPhase.Holding
                : markerPresent ? BeyondVisitPhase.SavedHolding : BeyondVisitPhase.Outside;
            // The flag after the 0-parameter slot is true for phase 3 with membership 3 or 5,
            // because `is 3 or 5` applies to `state.membership`.
            return new BeyondVisitSnapshot(ch, world, true, geometryArea, phase,
                normal, geometryFloor, -1,
                state?.phase == 3 && state.membership is 3 or 5, 0,
                normal ? state.run : "");
        }

        /// <summary>
        /// A chain marker, when present, decides alone: it must be in the combat phase for this
        /// run. Otherwise the per-world JSON return marker is read. Empty text or text over 2048
        /// characters is rejected, and JSON that throws `ArgumentException` counts as invalid.
        /// </summary>
        private bool ApiNormalMarker(Player player, string run)
        {
            if (VisitChainMarker.Has(player))
                return VisitChainMarker.TryRead(player, out var marker)
                    && marker.Phase == "combat" && marker.Run == run;
            if (!player.m_customData.TryGetValue(_apiReturnKey, out var raw) || string.IsNullOrEmpty(raw) || raw.Length > 2048)
                return false;
            // Parses only when the player instance, raw text or run changed since the last call;
            // otherwise it reuses the cached result.
            if (!ReferenceEquals(_apiMarkerOwner, player) || _apiMarkerRaw != raw || _apiMarkerRun != run)
            { _apiMarkerOwner = player; _apiMarkerRaw = raw; _apiMarkerRun = run; _apiMarkerValid = false;
                try { _apiMarkerValid = JsonUtility.FromJson<ReturnMarker>(raw)?.run == run; }
                catch (ArgumentException) { } }
            return _apiMarkerValid;
        }

        /// <summary>
        /// Atlas changes need a ready character in the state's world with no bank, commerce, hub
        /// entry, payment, gate, stone, transaction, shop, transfer, return marker, realm or rift
        /// work pending. Then, because `&amp;&amp;` binds tighter than `||`, one of two cases must
        /// also hold. Either it is a fresh character with membership 0, no chain marker, not
        /// read-only and outside hub space. Or it is a hub launch with no rift marker and a
        /// hub-phase chain marker for the current run and token.
        /// </summary>
        internal bool AtlasChangesAllowed => _state != null && _state.characterReady
            && Player.m_localPlayer != null && ZNet.instance != null
            && _state.world == ZNet.instance.GetWorldUID()
            && !_state.bankBlocked && !_state.commercePending
            && !_state.hubEntryPending
            && !Preparing && !_state.paymentPending && !_state.gateOpen
            && !_state.stoneOwned && string.IsNullOrEmpty(_state.bankTransaction)
            && !Shop.PurchaseBusy
            && _transfer == null && !Player.m_localPlayer.m_customData.ContainsKey(ReturnKey)
            && BeyondPlugin.Instance?.Runtime?.Realm?.BusyLocal != true
            && BeyondPlugin.Instance?.RiftWalk?.BusyLocal != true
            && (
                _state.membership == 0
                && !VisitChainMarker.Has(Player.m_localPlayer)
                && !ReadOnlyVisit
                && !SharedTraderHubSpace.Contains(Player.m_localPlayer.transform.position)
                || HubCanLaunch
                && !RiftVisitMarker.Has(Player.m_localPlayer)
                && VisitChainMarker.TryRead(Player.m_localPlayer, out var marker) && marker.Phase == "hub"
                && marker.Run == _state.run && marker.Token == _state.hubToken);
        /// <summary>
        /// Zero when disposed or when no host state exists.
        /// </summary>
        internal int CharacterBossTier => _disposed ? 0 : _state?.LocalBossTier ?? 0;

        /// <summary>
        /// Sends boss progress at most once per 3 seconds. Bosses 8 down to 1 are scanned for
        /// defeat keys, skipping empty keys, and merged with observed credit, where boss n sets bit
        /// n-1. Example: keys for bosses 1 and 3 give tier 3 and mask 0b101 = 5.
        /// </summary>
        private void ReportNativeBossProgress(Player player) {
            if (!BindNativeBossOwner(player) || Time.unscaledTime < _nextBossProgress)
                return;
            _nextBossProgress = Time.unscaledTime + 3f;
            var tier = _observedNativeBossTier;
            var mask = _observedNativeBossMask;
            for (var boss = 8; boss >= 1; boss--)
            {
                var key = ServerBossProgression.DefeatKey(boss);
                if (key.Length != 0 && player.HaveUniqueKey(key))
                {
                    tier = Math.Max(tier, boss);
                    mask |= 1 << boss - 1;
                }
            }
            _network.Request(new TrialRequest {
                kind = "bossprogress",
                characterBossTier = tier,
                characterBossMask = mask,
                characterYagluth = _observedNativeYagluth || player.HaveUniqueKey(ServerBossProgression.DefeatKey(5)),
                balrogQuestDefeated = player.HaveUniqueKey("mellarel.beyond.quest.balrog-defeated.v1"),
                bossProgressWorld = ZNet.instance.GetWorldUID(), bossProgressCharacter = player.GetPlayerID()
            });
        }

        /// <summary>
        /// Rejects a non-local player or a zero character or world id. When the player instance, id
        /// or world changes, observed credit and the throttle reset, so credit never carries across
        /// characters or worlds and the new owner reports at once.
        /// </summary>
        private bool BindNativeBossOwner(Player player) {
            if (_disposed || player == null || ZNet.instance == null || player != Player.m_localPlayer
                || player.GetPlayerID() == 0L || ZNet.instance.GetWorldUID() == 0L)
                return false;
            var world = ZNet.instance.GetWorldUID();
            var characterId = player.GetPlayerID();
            if (!ReferenceEquals(player, _bossProgressOwner) || _bossProgressOwnerId != characterId
                || _bossProgressWorld != world) {
                _bossProgressOwner = player;
                _bossProgressOwnerId = characterId;
                _bossProgressWorld = world;
                _observedNativeBossTier = _observedNativeBossMask = 0;
                _observedNativeYagluth = false;
                _nextBossProgress = 0f;
            }
            return true;
        }

        /// <summary>
        /// Accepts tiers 1 to 8 only. Example: tier 4 raises the tier to at least 4 and sets bit 3
        /// (value 8). Tier 5 also sets the tier-5 flag, and the throttle reset makes the next
        /// report due immediately.
        /// </summary>
        internal void ObserveNativeBossCredit(int tier) {
            if (!BindNativeBossOwner(Player.m_localPlayer) || tier < 1 || tier > 8) return;
            _observedNativeBossTier = Math.Max(_observedNativeBossTier, tier);
            _observedNativeBossMask |= 1 << tier - 1;
            if (tier == 5) _observedNativeYagluth = true;
            _nextBossProgress = 0f;
        }

        private RiftShrinePresentation _entryShrinePresentation;
        private readonly ManualLogSource _shrineLog;
        private RiftShrineState _entryShrineState;
        private float _dismissalRetry, _dismissalDeadline;
        private bool _dismissalAwaitingHost;
        private TrialOrder _dismissalHubReturn;
        private HubReturnContext.ReturnOnly _dismissalHubContext;
        private Player _dismissalHubOwner;
        private float _dismissalHubDeadline;
        private float _nextAutomaticRecovery;

        /// <summary>
        /// Moves the local player back to the floor entry for a host boundary order, but only when
        /// every guard passes. The state must be a floor visit in this world with no transfer and
        /// not phase 4 or 5. The player must be owned and idle, with a loaded account on the same
        /// epoch and a ready layout. The reflected fall and liquid members must exist, and the
        /// return marker must name this run.
        /// </summary>
        private void BoundaryReturn(Player player, TrialOrder order)
        {
            var state = _state;
            if (_disposed || state == null || ZNet.instance?.GetWorld() == null
                || state.world != ZNet.instance.GetWorldUID()
                || state.sharedHub || _transfer != null || _hubTransfer != null
                || string.IsNullOrEmpty(state.preparation) || state.phase is 4 or 5
                || player != Player.m_localPlayer || player.IsTeleporting()
                || player.IsDead() || RevivalPlayer.Holding || player.IsSleeping()
                || player.IsAttached() || player.IsRiding()
                || RiftVisitMarker.Has(player)
                || (BeyondPlugin.Instance?.RiftWalk?.BusyLocal ?? false)
                || !ServerCharacterOperations.Ready(player)
                || !CharacterSave.TryGetLoadedAccount(player, out var account)
                || account.epoch != state.characterEpoch
                || !_world.LayoutReady(state.slot, state.completedFloor)) return;
            var view = player.GetComponent<ZNetView>();
            var body = player.GetComponent<Rigidbody>();
            var transform = player.GetComponent<ZSyncTransform>();
            if (view == null || !view.IsValid() || !view.IsOwner()
                || body == null || transform == null
                || BoundaryFallAltitude?.FieldType != typeof(float)
                || BoundaryLiquidReset == null) return;
            if (!player.m_customData.TryGetValue(ReturnKey, out var markerRaw)
                || JsonUtility.FromJson<ReturnMarker>(markerRaw)?.run != state.run)
                return;
            var returnPoint = _world.EntryAt(state.slot, state.completedFloor);
            // The order's position must be within 0.05 m of the entry. A downward ray from 1 m
            // above, up to 4 m long, must hit static ground inside this arena. A capsule from 0.5
            // m to 1.5 m with radius 0.45 must be clear of static geometry and pieces.
            if (Vector3.Distance(returnPoint, order.position) > .05f
                || !Physics.Raycast(returnPoint + Vector3.up, Vector3.down, out var boundaryHit, 4f,
                    LayerMask.GetMask("static_solid"), QueryTriggerInteraction.Ignore)
                || !_world.IsArena(boundaryHit.point + Vector3.up,
                    state.slot, state.completedFloor)
                || Physics.CheckCapsule(returnPoint + Vector3.up * .5f,
                    returnPoint + Vector3.up * 1.5f, .45f,
                    LayerMask.GetMask("static_solid", "piece"),
                    QueryTriggerInteraction.Ignore)) return;
            static NumberedBoundaryVisit boundaryVisit(
                long world, long character, string epoch, string run, string preparation,
                int slot, int completedFloor, int membership) =>
                new(world, character, epoch, run, preparation,
                    slot, completedFloor, membership);
            // The current visit passes `state.supportToken` in the preparation slot, which is
            // compared with `order.preparation`. `TryAccept` also weighs the order's sequence and
            // whether the player is inside the arena now.
            var current = boundaryVisit(state.world, player.GetPlayerID(), state.characterEpoch,
                state.run, state.supportToken, state.slot,
                state.completedFloor, state.membership);
            var accepted = boundaryVisit(order.world, order.boundaryCharacter, order.characterEpoch,
                order.run, order.preparation, order.boundarySlot,
                order.floor, order.boundaryMembership);
            if (!_boundaryReturn.TryAccept(current, accepted, order.boundarySequence, true,
                _world.IsArena(player.transform.position, state.slot, state.completedFloor))) return;
            // The fall altitude field is set to the destination height and the liquid state is
            // reset before the move. Transform and rigidbody are both moved and velocities zeroed,
            // then physics and the network transform are synced so the new position is the one
            // applied and sent.
            BoundaryFallAltitude.SetValue(player, returnPoint.y);
            BoundaryLiquidReset.Invoke(player, null);
            player.transform.position = returnPoint;
            body.position = returnPoint;
            body.linearVelocity = body.angularVelocity = Vector3.zero;
            Physics.SyncTransforms();
            transform.SyncNow();
            player.ResetCloth();
        }

        /// <summary>
        /// Unlike `FullResetBlockReason`, this does not require `characterReady`, so the two can
        /// disagree while the host has not confirmed the character.
        /// </summary>
        internal bool FullResetAllowed => ResetBlockReason(false).Length == 0;
        internal string FullResetBlockReason => ResetBlockReason(true);

        /// <summary>
        /// Collects each condition as a flag and lets `ProgressResetAccess.Reason` pick the
        /// message. Here `membership` is true when the visit is read-only, when there is no state,
        /// or when membership is not 0.
        /// </summary>
        private string ResetBlockReason(bool requireHostReady) {
            var player = Player.m_localPlayer;
            var state = _state;
            var confirmedHost = player != null && state != null && (!requireHostReady || state.characterReady);
            var alive = player != null && !player.IsDead();
            var beyondSpawn = player != null && !player.InInterior()
                && !IsInsideBeyond
                && PortalPlacement.Anchor(player.transform.position, 0f).Valid;
            var membership = ReadOnlyVisit || (state == null || state.membership != 0);
            var moving = _transfer != null || (player?.IsTeleporting() ?? false)
                || (player?.InCutscene() ?? false);
            var busy = Preparing || state?.paymentPending == true
                || state?.hubEntryPending == true || state?.gateForYou == true;
            var owned = state?.bankBlocked == true || state?.commercePending == true
                || !string.IsNullOrEmpty(state?.bankTransaction) || Shop.PurchaseBusy;
            return ProgressResetAccess.Reason(confirmedHost, alive, beyondSpawn,
                membership, moving, busy, owned);
        }

        /// <summary>
        /// `RequireReady` and the request share one catch. An `InvalidOperationException` shows its
        /// own resolved message, and any other failure shows a generic notice.
        /// </summary>
        private void RequestFullReset() {
            var player = Player.m_localPlayer;
            if (player == null) return;
            try {
                BeyondProgressReset.RequireReady(player);
                Request("resetallprogress");
            } catch (Exception ex) {
                player.Message(MessageHud.MessageType.Center, ex is InvalidOperationException
                    ? L.Resolve(ex.Message) : L.Text("Beyond reset is unavailable. Existing data is retained."));
            }
        }
        /// <summary>
        /// A zero deadline is already past, so the next hello is due at once.
        /// </summary>
        internal void RefreshCharacter() => _nextHello = 0f;
        /// <summary>
        /// The floor run that Epic Loot rewards belong to: the state's run while this character is
        /// sent to, fighting in or surviving a floor arena (memberships 1, 2 and 5), otherwise
        /// empty.
        /// </summary>
        internal string EpicLootRun => _state is { sharedHub: false, membership: 1 or 2 or 5 } state ? state.run : "";
        /// <summary>
        /// The client's side of the reward diagnostics: the character and bank state last received
        /// from the host, and the locally saved account.
        /// </summary>
        internal string RewardStatus
        {
            get
            {
                // Fields are read once into locals so one report uses a consistent state and
                // player.
                TrialState state = _state;
                Player player = Player.m_localPlayer;
                string local = "no local character";
                if (player != null)
                {
                    try
                    {
                        var account = CharacterSave.Get(player);
                        local = "epoch=" + account.epoch + "; revision=" + account.revision + "; balance=" + account.balance
                            + "; dismissedBefore=" + account.dismissedBefore;
                    }
                    catch (Exception error) { local = "unreadable: " + error.GetBaseException().Message; }
                }
                return "Client reward state: " + (state == null ? "no host state" : "ready=" + state.characterReady
                    + "; blocked=" + state.bankBlocked + "; epoch=" + state.characterEpoch + "; revision=" + state.bankRevision
                    + "; balance=" + state.bankBalance + "; commercePending=" + state.commercePending)
                    + "\nLocal account: " + local;
            }
        }
        private bool _hubReturnConflict;
        private HubReturnContext.ReturnOnly _returnOnlyContext;
        private long _returnOnlySequence;
        private float _nextReadyReply;
        private RunicChestBuyTicket _runicChestBuy;

        /// <summary>
        /// Pending hub teleport order; non-null counts as moving in `ApiVisit`, blocks boundary
        /// returns, and kind "hub_return" is reported as transferring.
        /// </summary>
        private TrialOrder _hubTransfer;
        private float _nextHubReply;
        private float _nextHubTeleport;
        private float _nextHubCheckpoint;
        private const string HubReturnConflictMessage = "Saved return details disagree. Automatic teleporting is paused; your character and host records are retained.";

    }
}
