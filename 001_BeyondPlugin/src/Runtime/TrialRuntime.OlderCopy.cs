/*
 * Builds, routes and tears down the Beyond trial components for the currently loaded world. Tick
 * watches the game singletons. When a new ZNetScene appears it creates the world, network, client,
 * Odin service, shared realm and map HUD, plus the host on a server only. It then wires network
 * callbacks that route incoming requests and orders by their kind. Most other members forward to
 * the host or client and return a fixed fallback when that component is absent. Host errors go
 * through Fault, which imposes a cooldown and fails the active run. Reset releases everything when
 * the scene disappears or initialization throws.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using Beyond.Core;
using Beyond.Plugin.Integration;
using Beyond.Plugin.Localization;
using Beyond.Plugin.Progression;
using Beyond.Plugin.Travel;
using Beyond.Plugin.Visual;
using Beyond.Plugin.World;

namespace Beyond.Plugin.Runtime {
        /// <summary>
        /// Field defaults give a freshly constructed packet a checkpoint of -1, empty strings and
        /// an empty members array rather than nulls.
        /// </summary>
        [Serializable] internal sealed class RevivalPacket {
                public int version = 1; public long world, sequence, target, episode, checkpoint = -1;
                public string kind = "", run = "", token = ""; public bool active;
                public RevivalMemberPacket[] members = System.Array.Empty<RevivalMemberPacket>();
        }
        /// <summary>
        /// One entry of RevivalPacket.members, carrying per-character counters, timers and a
        /// position.
        /// </summary>
        [Serializable] internal sealed class RevivalMemberPacket {
                public long character, episode; public int life, revives;
                public float remaining, progress; public Vector3 position;
        }

	/// <summary>
	/// Components are created together per scene and cleared together by Reset. Callers must expect
	/// every forwarding member to hit its fallback between those two points.
	/// </summary>
	internal sealed class TrialRuntime : IDisposable {
                private readonly BeyondSettings _settings;
		private readonly ManualLogSource _log;
		private ZNetScene _scene;
                private ZRoutedRpc _rpc;
                private TrialNetwork _network;
                private TrialWorld _world;
                private TrialHost _host;
		private TrialClient _client;
		private VisitMapHud _map;
		private OdinSummoningService _odin;
                /// <summary>
                /// Unscaled-time deadline that throttles host and client ticks to one every 0.04
                /// seconds, at most 25 per second.
                /// </summary>
                private double _nextTick;
                /// <summary>
                /// Set while Fault runs so that a second fault raised during that handling is
                /// ignored instead of recursing.
                /// </summary>
                private bool _handlingFault;
                /// <summary>
                /// Host Tick is skipped until this time; Fault sets it 3 seconds ahead and also
                /// copies it into the host's RetryStartsAfter.
                /// </summary>
                private float _retryHostAt;
                /// <summary>
                /// After a failed initialization Tick waits until this time, 5 seconds later,
                /// before trying to build the components again.
                /// </summary>
                private float _retryInitializationAt;
                /// <summary>
                /// Client errors are logged at most once per 5 seconds; errors before this time are
                /// swallowed silently.
                /// </summary>
                private float _nextClientErrorLog;
                /// <summary>
                /// Its Running flag makes Tick do nothing and stops a nested Reset while a teardown
                /// is in progress.
                /// </summary>
                private readonly RuntimeReset _reset = new RuntimeReset();
                /// <summary>
                /// Kept here so that a block set before or between hosts is applied to each newly
                /// constructed host.
                /// </summary>
                private string _startBlockReason = "";
                internal void AppendRevivalContexts(List<RevivalContext> contexts) { _host?.AppendRevivalContexts(contexts); }
                /// <summary>
                /// True if either this runtime's map or the rift-walk map is showing.
                /// </summary>
                internal bool MapVisible => _map?.Visible == true || BeyondPlugin.Instance?.RiftWalk?.MapVisible == true;
                internal bool MapInputActive => _map?.InputActive == true || BeyondPlugin.Instance?.RiftWalk?.MapInputActive == true;

	       public SharedRealmService Realm { get; private set; }
	       /// <summary>
	       /// Prefers the host's status, then the client's, so a server always reports host status
	       /// once the host exists.
	       /// </summary>
	       public string Status => _host?.Status ?? _client?.Status ?? "Waiting for a world.";
               /// <summary>
               /// Without a host the text depends on the role: no world yet, a server whose host
               /// failed (with the stored block reason appended), or a client, where preparation
               /// belongs to the host.
               /// </summary>
               internal string IslandStatus => _host?.IslandStatus ?? (ZNet.instance == null ? "Beyond island preparation: waiting for a world." : (ZNet.instance.IsServer() ? "Beyond island preparation: host is not initialized. " + _startBlockReason : "Beyond island preparation: client; service creation and its failure log belong to the world host."));
               public TrialClient Client => _client;
               /// <summary>
               /// The reason is preset for the no-host case; when a host exists, its own out value
               /// replaces it.
               /// </summary>
               internal bool CanGrantDeveloperBank(Player player, CharacterAccount account, bool checkpointOnly, out string reason) { reason = "Beyond host is not ready to change this character's bank."; return _host != null && _host.CanGrantDeveloperBank(player, account, checkpointOnly, out reason); }
               internal bool TryCharacterRecoveryFloor(long character, out long dismissedBefore) { dismissedBefore = 0; return _host != null && _host.TryCharacterRecoveryFloor(character, out dismissedBefore); }
               internal long PeerRecoveryFloor(long peer) { return _host?.PeerRecoveryFloor(peer) ?? 0; }
               /// <summary>
               /// Checks are ordered: trader hub or shop first, then rift walk, then a numbered
               /// floor, then the shared realm. A player standing in the trader hub therefore gets
               /// "trader" even while rift walk reports Inside. It returns an empty string when
               /// there is no local player or the world is not loaded.
               /// </summary>
               internal string MusicArea { get { Player player = Player.m_localPlayer; if (player == null || ZNetScene.instance == null || ZNet.instance == null) return ""; Vector3 position = player.transform.position; if (SharedTraderHubSpace.Contains(position) || _world?.IsShop(position) == true) return "trader"; if (BeyondPlugin.Instance?.RiftWalk?.Inside == true) return "rifts"; if (_world != null && _world.TryFloorAt(position, out int floor)) return "floors/" + floor; return Realm?.Inside == true ? "dungeon" : ""; } }
               internal int ActiveInstanceCount => _host?.ActiveInstanceCount ?? 0;
               internal bool HasOpeningOrPreparing => _host?.HasOpeningOrPreparing ?? false;
               internal bool IsHubPeer(long peer) { return _host?.IsHubPeer(peer) ?? false; }
               internal bool HubArrived(long peer, string run) { return _host?.HubArrived(peer, run) ?? false; }
               internal bool TryHubLaunchOrigin(long peer, out Vector3 origin) { origin = default; return _host != null && _host.TryHubLaunchOrigin(peer, out origin); }
               internal bool TryPrepareHubDeparture(long peer, string run, out Vector3 origin) { origin = default; return _host != null && _host.TryPrepareHubDeparture(peer, run, out origin); }
               internal void CompleteHubDeparture(long peer, string run) { _host?.CompleteHubDeparture(peer, run); }
               internal void CancelHubDeparture(long peer, string run) { _host?.CancelHubDeparture(peer, run); }
               /// <summary>
               /// The rift tier defaults to 1; with no host the call returns false with the preset
               /// reason.
               /// </summary>
               internal bool TryGrantRiftHub(long peer, string run, Vector3 origin, out string reason, int riftTier = 1) { reason = "Beyond host is not ready."; return _host != null && _host.TryGrantRiftHub(peer, run, origin, out reason, riftTier); }
               /// <summary>
               /// A peer that already has a hub launch origin is admitted immediately with an empty
               /// reason, bypassing the host's CanEnterRift check.
               /// </summary>
               internal bool RiftEntryAllowed(long peer, out string reason) { reason = "Beyond host admission is not ready."; if (_host?.TryHubLaunchOrigin(peer, out _) == true) { reason = ""; return true; } return _host != null && _host.CanEnterRift(peer, out reason); }
               public void InsultOdin() => _odin?.Insult();
               internal void ReportOdinResult(TrialRequest request) => _network?.Request(request);
               /// <summary>
               /// The server records the death directly under its own UID, guarded so that failures
               /// go to Fault. Clients send the request over the network instead.
               /// </summary>
               public void ReportBossDeath(TrialRequest request) { if (ZNet.instance?.IsServer() == true) GuardHost(() => _host?.RecordBossDeath(ZNet.GetUID(), request)); else _network?.Request(request); }
		/// <summary>
		/// A position counts as Beyond if it lies in any of four spaces: the trial world, the
		/// shared realm, the trader hub or the rift walk.
		/// </summary>
		public bool IsBeyondPosition(Vector3 position) => _world?.IsBeyond(position) == true || SharedRealmWorld.Contains(position) || SharedTraderHubSpace.Contains(position) || RiftWalkSpace.Contains(position.x, position.y, position.z);
               /// <summary>
               /// The rift walk and trader hub are reported as floor 20 and the shared realm as
               /// floor 14. Otherwise the world's floor lookup decides, and floor stays -1 when
               /// there is no world.
               /// </summary>
               public bool TryBeyondFloor(Vector3 position, out int floor) { if (RiftWalkSpace.Contains(position.x, position.y, position.z) || SharedTraderHubSpace.Contains(position)) { floor = 20; return true; } if (SharedRealmWorld.Contains(position)) { floor = 14; return true; } floor = -1; return _world != null && _world.TryFloorAt(position, out floor); }
               public TrialRuntime(BeyondSettings settings, ManualLogSource log) { _settings = settings; _log = log; }
               /// <summary>
               /// When any required singleton is missing, Reset runs only if something was built
               /// (_scene or _world set), so idle menu frames do not repeat teardown.
               /// </summary>
               public void Tick() { if (_reset.Running) return; if (ZNetScene.instance == null || ZNet.instance == null || ZNet.instance.GetWorld() == null || ZRoutedRpc.instance == null || ObjectDB.instance == null) { if (_scene != null || _world != null) Reset(); return; }
                        // Reset runs before building, and the network is reused while ZRoutedRpc
                        // is unchanged. Odin and realm failures are only logged. Odin's callbacks
                        // read _host lazily, so it works even though the host is created after it.
                        // Requests are routed by kind: odin_ and realm_ kinds go to their
                        // services, with realm_enter dropped while rift walk is busy for that
                        // peer. start, enter and stone are dropped for peers busy in the realm or
                        // rift walk. On failure the hello-only handler is installed after Reset,
                        // because Reset nulls RequestReceived.
                        if (_scene != ZNetScene.instance) { if (Time.unscaledTime < _retryInitializationAt) return; Reset(); _scene = ZNetScene.instance; try { _world = new TrialWorld(); if (_rpc != ZRoutedRpc.instance || _network == null) { _rpc = ZRoutedRpc.instance; _network = new TrialNetwork(_log); } _client = new TrialClient(_network, _world, _settings.MenuShortcut, _log); try { _odin = new OdinSummoningService(_network, _log, (peer, request) => { return _host?.CaptureChallengeEpoch(peer, request) ?? ""; }, (character, epoch) => { return _host?.GrantChallengeProgress(character, epoch) == true; }); } catch (Exception ex) { _log.LogError("Allfather priest unavailable; original receipt preserved: " + ex); } if (ZNet.instance.IsServer()) _host = new TrialHost(_settings, _network, _world, new PovAdapter(), _log) { StartBlockReason = _startBlockReason }; try { Realm = new SharedRealmService(_network, _world, _host, _log); } catch (Exception ex) { _log.LogError("Legacy realm return recovery unavailable; numbered floors remain active: " + ex); } _map = new VisitMapHud(_client, () => Realm, _log); _network.MapReceived = frame => _map?.Receive(frame); _network.RequestReceived = (peer, request) => { if (request.kind.StartsWith("odin_", StringComparison.Ordinal)) { _odin?.Request(peer, request); return; } if (request.kind.StartsWith("realm_", StringComparison.Ordinal)) { if (request.kind == "realm_enter" && BeyondPlugin.Instance?.RiftWalk?.BusyPeer(peer) == true) return; Realm?.Request(peer, request); return; } if (Realm?.BusyPeer(peer) == true && request.kind is "start" or "enter" or "stone") return; if (BeyondPlugin.Instance?.RiftWalk?.BusyPeer(peer) == true && request.kind is "start" or "enter" or "stone") return; GuardHost(() => _host?.Request(peer, request)); }; _network.StateReceived = state => GuardClient(() => _client?.State(state)); _network.StartupReceived = status => _client?.Startup(status); _network.OrderReceived = order => GuardClient(() => { if (order.kind == "odin_notice") Player.m_localPlayer?.Message(MessageHud.MessageType.Center, L.Resolve(order.message), 0, null, false); else if (order.kind == "odin_site") _odin?.AcceptSite(order); else if (order.kind is "odin_watch" or "odin_defeat" or "odin_thunder") _odin?.PresentationOrder(order); else if (order.kind.StartsWith("realm_", StringComparison.Ordinal)) Realm?.Order(order); else _client?.Order(order); }); InitializePov6Island(); _log.LogInfo("Beyond Trial adapter initialized. Use a test character/world; runtime behavior is unverified."); } catch (Exception ex) { Fault(ex); Reset(); if (_network != null) _network.RequestReceived = (peer, request) => { if (request.kind == "hello") _network?.Startup(peer, HostStartupStage.RoutedRpcReady); }; _retryInitializationAt = Time.unscaledTime + 5f; return; } }
                        // Preparation, realm, map, Odin and the menu shortcut run every frame. The
                        // map receives true only when the preceding preparation and realm work
                        // took under 1.5 ms. Stopwatch ticks are converted via ticks × 1000 /
                        // Frequency, so 2 ms of preparation passes false. Host and client ticks
                        // follow the 0.04-second throttle, and the host also waits out the fault
                        // cooldown.
                        long mapCostStarted = Stopwatch.GetTimestamp(); _world?.TickPreparation(); _world?.TickSharedHubPreparation(); Realm?.Tick(); _map?.Tick(_host, (Stopwatch.GetTimestamp() - mapCostStarted) * 1000.0 / Stopwatch.Frequency < 1.5); _odin?.Tick(); GuardClient(() => _client?.PollMenuShortcut()); if (Time.unscaledTimeAsDouble < _nextTick) return; _nextTick = Time.unscaledTimeAsDouble + 0.04; if (Time.unscaledTime >= _retryHostAt) GuardHost(() => _host?.Tick()); GuardClient(() => _client?.Tick()); }
                public void LateUpdate() { GuardClient(() => _client?.Atmosphere.LateUpdate()); }
                internal void MapCameraUpdated(Vector3 forward) { _map?.AfterCamera(forward); BeyondPlugin.Instance?.RiftWalk?.MapAfterCamera(forward); }
                internal bool DeferOdinReady(string message) { return _odin?.DeferReady(message) == true; }
                internal void KeepOdinDialogue(float seconds) { _odin?.KeepDialogue(seconds); }
		/// <summary>
		/// Realm exit goes straight to the shared realm service rather than through the client.
		/// </summary>
		public void Interact(InteractionKind kind) { if (kind == InteractionKind.RealmExit) { Realm?.Exit(); return; } GuardClient(() => _client?.Interact(kind)); }
                /// <summary>
                /// Stored even when no host exists, so the next host is constructed with it.
                /// </summary>
                public void BlockStarts(string reason) { _startBlockReason = reason; if (_host != null) _host.StartBlockReason = reason; }
                /// <summary>
                /// Any host-side exception becomes a Fault, which cools down and fails the current
                /// run.
                /// </summary>
                private void GuardHost(Action action) { try { action(); } catch (Exception ex) { Fault(ex); } }
                /// <summary>
                /// Client failures never trigger Fault; they are only logged, at most once per 5
                /// seconds.
                /// </summary>
                private void GuardClient(Action action) { try { action(); } catch (Exception ex) { if (Time.unscaledTime < _nextClientErrorLog) return; _nextClientErrorLog = Time.unscaledTime + 5f; _log.LogError("Beyond client integration error; host lifecycle and return retries remain active. " + ex); } }
                /// <summary>
                /// The host's Fail call is itself guarded, so a cleanup error is logged and the
                /// flag is still cleared in finally.
                /// </summary>
                private void Fault(Exception error) { if (_handlingFault) return; _handlingFault = true; _retryHostAt = Time.unscaledTime + 3f; if (_host != null) _host.RetryStartsAfter = _retryHostAt; _log.LogError("Beyond aborted an attempt after an integration error. Retrying after a short cooldown; admin config unchanged. " + error); try { _host?.Fail("Beyond stopped this run after an integration error. Returning participants; retry shortly."); } catch (Exception cleanup) { _log.LogError("Beyond return recovery will retry; durable records retained. " + cleanup); } finally { _handlingFault = false; } }
                /// <summary>
                /// Component references are copied to locals before the fields are nulled, so the
                /// cleanup steps dispose the old instances even though the fields are already
                /// cleared. Network handlers are detached, but _network and _rpc stay for reuse.
                /// Cleanup runs island services, travel screen, map, Odin, realm, host, client,
                /// world, then combat effects. A failing step is logged with its label.
                /// </summary>
                private void Reset() { if (_reset.Running) return; TrialHost host = _host; TrialClient client = _client; TrialWorld world = _world; SharedRealmService realm = Realm; OdinSummoningService odin = _odin; VisitMapHud map = _map; _reset.Run(() => { _host = null; _client = null; _world = null; _scene = null; _map = null; Realm = null; _odin = null; _nextTick = 0; _retryHostAt = 0; if (_network != null) { _network.RequestReceived = null; _network.StateReceived = null; _network.StartupReceived = null; _network.OrderReceived = null; _network.MapReceived = null; } }, new (string, Action)[] { ("island services", ResetPov6Island), ("travel screen", BeyondTravelScreen.Reset), ("visit map", () => map?.Dispose()), ("Allfather priest", () => odin?.Dispose()), ("shared realm", () => realm?.Dispose()), ("host", () => host?.Dispose()), ("client", () => client?.Dispose()), ("world", () => world?.Dispose()), ("combat effects", BeyondCombatEffects.Reset) }, (label, error) => _log.LogError("Beyond " + label + " cleanup failed; remaining releases continue. " + error)); }
                public void Dispose() => Reset();
                internal bool TryGrantEndlessHub(long peer, string run, Vector3 origin, out string reason) { reason = "Beyond host is not ready."; return _host != null && _host.TryGrantEndlessHub(peer, run, origin, out reason); }
                /// <summary>
                /// Only checks that a host exists; RequirePerformanceSchema performs the actual
                /// schema check.
                /// </summary>
                internal bool PerformanceSchemaReady => _host != null;
                internal bool ActiveRun(string run) { return _host?.ActiveRun(run) == true || BeyondPlugin.Instance?.RiftWalk?.ActiveRun(run) == true; }
                /// <summary>
                /// Null when no host exists, which is the case on clients.
                /// </summary>
                internal CommerceOperation CommerceCompleted(string id) => _host?.CommerceCompleted(id);
                internal bool RetireCompletedRiftCommerce(RiftOutcome outcome) => _host?.RetireCompletedRiftCommerce(outcome) == true;
                /// <summary>
                /// Throws InvalidOperationException when there is no host instead of returning a
                /// fallback.
                /// </summary>
                internal void RequirePerformanceSchema() { if (_host == null) throw new InvalidOperationException("Beyond host journal is not ready for the performance checkpoint."); _host.RequirePerformanceSchema(); }
                /// <summary>
                /// Installs static hooks that read _host and _client at call time, so they follow
                /// components recreated after a Reset. Host-backed hooks answer false or -1 on
                /// clients.
                /// </summary>
                private void InitializePov6Island()
                {
                        Pov6IslandTransactions.Register();
                        Pov6IslandServices.AuthorizePeer = (peer, actor) => _host?.AuthorizePov6IslandPeer(peer, actor) == true;
                        // Returns -1 when no host exists.
                        Pov6IslandServices.PersonalPurchaseFloor = peer => _host?.Pov6IslandPurchaseFloor(peer) ?? -1;
                        Pov6IslandServices.OpenService = (service, actor) => _client?.OpenPov6Island(service, actor) == true;
                        Pov6IslandTransactions.LocalAllowed = actor => _client?.Pov6IslandTransactionAllowed(actor, false) == true;
                        Pov6IslandTransactions.LocalContext = actor => _client?.Pov6IslandLocalContext(actor) ?? "";
                        // Connects the chest and its purchase view to each other in both
                        // directions through static delegates.
                        PrivateRunicChest.ViewRefresh = PrivateRunicChestPurchaseView.Refresh;
                        PrivateRunicChest.ViewHide = PrivateRunicChestPurchaseView.Hide;
                        PrivateRunicChestPurchaseView.IsContext = PrivateRunicChest.IsOpen;
                        PrivateRunicChestPurchaseView.Quote = (container, item) => _client?.QuoteRunicChestMaterial(container, item);
                        PrivateRunicChestPurchaseView.BadgeQuote = (container, item) => _client?.QuoteRunicChestBadge(container, item);
                        // Returns a message string; without a client it returns a fixed not-ready
                        // text.
                        PrivateRunicChestPurchaseView.Purchase = (container, item, sets) => _client?.PurchaseRunicChestMaterial(container, item, sets) ?? "Beyond is not ready.";
                        PrivateRunicChestPurchaseContext.KeepView = container => _client?.KeepRunicChestPurchaseView(container) == true;
                        PrivateAnvilPurchaseView.IsContext = PrivateBeyondAnvil.IsOpen;
                        PrivateAnvilPurchaseView.Quote = (container, item) => _client?.QuoteAnvilMaterial(container, item);
                        PrivateAnvilPurchaseView.BadgeQuote = (container, item) => _client?.QuoteAnvilBadge(container, item);
                        PrivateAnvilPurchaseView.Purchase = (container, item, sets) => _client?.PurchaseAnvilMaterial(container, item, sets) ?? "Beyond is not ready.";
                        PrivateAnvilPurchaseContext.KeepView = container => _client?.KeepAnvilPurchaseView(container) == true;
                }
                /// <summary>
                /// Passes steps in order: close the chest, hide its view, dispose its commerce and
                /// clear its delegates, then the same for the anvil. The shared island delegates
                /// are cleared last.
                /// </summary>
                private static void ResetPov6Island()
                {
                        CleanupSequence.Run(PrivateRunicChest.Close, PrivateRunicChestPurchaseView.Hide, PrivateRunicChestCommerce.Dispose, () =>
                        {
                                PrivateRunicChestPurchaseView.Quote = null;
                                PrivateRunicChestPurchaseView.BadgeQuote = null;
                                PrivateRunicChestPurchaseView.Purchase = null;
                                PrivateRunicChestPurchaseView.IsContext = null;
                                PrivateRunicChestPurchaseContext.KeepView = null;
                                PrivateRunicChest.ViewRefresh = null;
                                PrivateRunicChest.ViewHide = null;
                        }, PrivateBeyondAnvil.Close, PrivateAnvilPurchaseView.Hide, PrivateAnvilCommerce.Dispose, () =>
                        {
                                PrivateAnvilPurchaseView.Quote = null;
                                PrivateAnvilPurchaseView.BadgeQuote = null;
                                PrivateAnvilPurchaseView.Purchase = null;
                                PrivateAnvilPurchaseView.IsContext = null;
                                PrivateAnvilPurchaseContext.KeepView = null;
                                Pov6IslandServices.AuthorizePeer = null;
                                Pov6IslandServices.PersonalPurchaseFloor = null;
                                Pov6IslandServices.OpenService = null;
                                Pov6IslandTransactions.LocalAllowed = null;
                                Pov6IslandTransactions.LocalContext = null;
                        });
                }
                /// <summary>
                /// Starts from an empty array so callers never get null when there is no host.
                /// </summary>
                internal bool TryProphecySurvivors(string run, int floor, out long[] characters) { characters = System.Array.Empty<long>(); return _host != null && _host.TryProphecySurvivors(run, floor, out characters); }
                /// <summary>
                /// Succeeds only when the client's current map context belongs to this world's UID
                /// and the map HUD has a compact root. The assignment inside the condition sets
                /// map.
                /// </summary>
                internal bool TryProphecyHudMap(out RectTransform map) { map = null; return _client != null && ZNet.instance != null && _client.TryMap(out VisitMapContext context) && context.Scope.World == ZNet.instance.GetWorldUID() && (map = _map?.CompactHudRoot) != null; }
                internal bool SharedRewardSchemaReady(int rule) { return _host?.SharedRewardSchemaReady(rule) ?? false; }
                /// <summary>
                /// Throws InvalidOperationException when there is no host, as the other Require
                /// methods do.
                /// </summary>
                internal void RequireSharedRewardSchema(int rule) { if (_host == null) throw new InvalidOperationException("Cooperative reward journal upgrade requires host authority."); _host.RequireSharedRewardSchema(rule); }
                internal void RequireRiftBossRewardSchema() { if (_host == null) throw new InvalidOperationException("The Beyond host journal is unavailable for the continuous boss reward boundary."); _host.RequireRiftBossRewardSchema(); }
                internal void RequireBalanceSchema() { if (_host == null) throw new InvalidOperationException("Balance journal upgrade requires host authority."); _host.RequireBalanceSchema(); }
                internal bool AbortRiftHub(long peer, string run, Vector3 origin) { return _host?.AbortRiftHub(peer, run, origin) == true; }
                internal bool AbortHubDeparture(long peer, string run, Vector3 origin) { return _host?.AbortHubDeparture(peer, run, origin) == true; }
                internal bool HubDepartureCancelled(long peer, string run) { return _host?.HubDepartureCancelled(peer, run) == true; }
                /// <summary>
                /// Returns tier 0 when no host exists.
                /// </summary>
                internal int CharacterBossTier(long peer, long character) { return _host?.CharacterBossTier(peer, character) ?? 0; }
                internal bool CharacterYagluth(long peer, long character) => _host?.CharacterYagluth(peer, character) == true;
                internal bool RiftTierAllowed(long peer, int tier) { return _host?.RiftTierAllowed(peer, tier) == true; }
                internal bool TryCharacterEpoch(long character, out string epoch) { epoch = ""; return _host != null && _host.TryCharacterEpoch(character, out epoch); }
                /// <summary>
                /// The defaults apply without a host: empty character, best of -1, and a not-ready
                /// reason.
                /// </summary>
                internal bool RiftAccount(long peer, out string character, out int best, out string reason) { character = ""; best = -1; reason = "Beyond host is not ready."; return _host != null && _host.RiftAccount(peer, out character, out best, out reason); }
                /// <summary>
                /// Returns null without a host; the optional parameters pass through unchanged.
                /// </summary>
                internal CommerceOperation QueueRiftCommerce(long peer, string kind, int amount, string run, string source, string id = "", int bankPart = 0, int carriedPart = 0, string rewardEpoch = null) { return _host?.QueueRiftCommerce(peer, kind, amount, run, source, id, bankPart, carriedPart, rewardEpoch); }
                internal CommerceOperation FindRiftCommerce(string run, string kind) { return _host?.FindRiftCommerce(run, kind); }
                internal void RetryRiftClearRemainder(long peer, string transaction) { _host?.RetryRiftClearRemainder(peer, transaction); }
                /// <summary>
                /// The server asks the host and clients ask their own client, so the answer comes
                /// from whichever side holds the state locally.
                /// </summary>
                internal bool ShrineContains(string run, Vector3 position) => ZNet.instance?.IsServer() == true ? _host?.ShrineContains(run, position) == true : _client?.ShrineContains(run, position) == true;
                internal bool ShrineRecipient(string run, long character) => ZNet.instance?.IsServer() == true ? _host?.ShrineRecipient(run, character) == true : _client?.ShrineRecipient(run, character) == true;
                /// <summary>
                /// Split between host and client in the same way as the shrine checks above.
                /// </summary>
                internal bool ValidSummonCredit(string run, Player owner, Vector3 victimPosition) => ZNet.instance?.IsServer() == true ? _host?.ValidSummonCredit(run, owner, victimPosition) == true : _client?.ValidSummonCredit(run, owner, victimPosition) == true;
       }
}
