/*
 * Moves Beyond trial requests, host state, orders, startup status and map frames between the host
 * and guests over routed RPCs. Each message except map frames travels as one JSON string inside a
 * ZPackage. When the target peer is the local UID, the outgoing methods raise the matching event
 * directly, so a host that also plays never sends to itself. Incoming handlers check the sender
 * first, then sizes and field bounds, and only then raise the public Action fields. Rejection
 * warnings share one throttle timestamp, so a warning is written at most once every ten seconds.
 */
using System;
using System.Collections.Generic;
using Beyond.Core;
using Beyond.Plugin.Integration;
using Beyond.Plugin.World;
using BepInEx.Logging;
using UnityEngine;

namespace Beyond.Plugin.Runtime;

/// <summary>
/// The constructor registers handlers on ZRoutedRpc.instance and reads ZNet.instance, so an
/// instance can only be created once both exist.
/// </summary>
internal sealed class TrialNetwork
{
    /// <summary>
    /// Routed RPC names. Both ends must register the same strings for messages to be delivered.
    /// </summary>
    private const string RequestRpc = "mellarel.beyond.request.v16";
    private const string StateRpc = "mellarel.beyond.state.v16";
    private const string OrderRpc = "mellarel.beyond.order.v16";
    private const string StartupRpc = "mellarel.beyond.startup.v1";
    private const string MapRpc = "mellarel.beyond.map.v1";
    private readonly ManualLogSource _log;
    /// <summary>
    /// Maps a peer UID to the unscaled time before which another startup reply to that peer is
    /// suppressed. Startup caps it at 128 entries.
    /// </summary>
    private readonly Dictionary<long, float> _startupReplies = new();
    private long _startupSequence;
    /// <summary>
    /// Earliest unscaled time at which the next warning may be logged. It is shared by Rejected and
    /// the map-exception path in ReceiveMap.
    /// </summary>
    private float _nextRejectLog;
    /// <summary>
    /// One-shot flags, so each diagnostic info line appears only the first time.
    /// </summary>
    private bool _loggedRemoteStateSend;
    private bool _loggedHello;
    private bool _loggedIncomingState;
    private bool _loggedHostState;
    /// <summary>
    /// The long passed with a request is the sender's peer UID.
    /// </summary>
    public Action<long, TrialRequest> RequestReceived;
    public Action<TrialState> StateReceived;
    public Action<TrialOrder> OrderReceived;
    public Action<VisitMapFrame> MapReceived;
    public Action<HostStartupStatus> StartupReceived;

    public TrialNetwork(ManualLogSource log)
    {
        _log = log;
        ZRoutedRpc.instance.Register<ZPackage>(RequestRpc, ReceiveRequest);
        ZRoutedRpc.instance.Register<ZPackage>(StateRpc, ReceiveState);
        ZRoutedRpc.instance.Register<ZPackage>(OrderRpc, ReceiveOrder);
        ZRoutedRpc.instance.Register<ZPackage>(StartupRpc, ReceiveStartup);
        ZRoutedRpc.instance.Register<ZPackage>(MapRpc, ReceiveMap);
        _log.LogInfo("Beyond RPC16 handlers registered (" +
                     (ZNet.instance.IsServer() ? "host" : "guest") + ").");
    }

    /// <summary>
    /// If LocalAuthority holds, the request is stamped with the account's dismissedBefore and sent
    /// at once. Otherwise sending waits until ServerCharacterOperations.AfterDurable runs the
    /// callback.
    /// </summary>
    public void Request(TrialRequest request)
    {
        var local = Player.m_localPlayer;
        if (ServerCharacterOperations.LocalAuthority(local)) {
            if (local != null) {
                if (!CharacterSave.TryGetLoadedAccount(local,
                        out var localAccount)) {
                    // With no loaded account and a checkpoint that cannot be saved, the request is
                    // dropped without any log.
                    if (!BankCharacterCheckpoint.CanSave(local)) return;
                    localAccount = CharacterSave.Get(local);
                }
                request.dismissedBefore = localAccount.dismissedBefore;
            }
            SendRequest(request);
            return;
        }
        // Player, profile and world UID are captured now so the deferred callback can tell whether
        // any of them changed while waiting. If one did, the request is discarded rather than sent
        // into a different session.
        var owner = local;
        var profile = Game.instance?.GetPlayerProfile();
        var net = ZNet.instance;
        var world = net == null || net.GetWorld() == null ? 0L
                                                          : net.GetWorldUID();
        ServerCharacterOperations.AfterDurable(() => {
            if (owner != Player.m_localPlayer ||
                profile != Game.instance?.GetPlayerProfile() ||
                ZNet.instance?.GetWorld() == null ||
                ZNet.instance.GetWorldUID() != world) return;
            RequestNow(request);
        });
    }

    /// <summary>
    /// On the deferred path, CharacterRequest.WithCharacter is applied first when characterEpoch is
    /// non-empty. Then dismissedBefore is refreshed from any loaded account, so both reflect state
    /// after the durable step.
    /// </summary>
    private void RequestNow(TrialRequest request)
    {
        if (request.characterEpoch.Length != 0)
            CharacterRequest.WithCharacter(request);
        if (Player.m_localPlayer != null &&
            CharacterSave.TryGetLoadedAccount(Player.m_localPlayer,
                out var account))
            request.dismissedBefore = account.dismissedBefore;
        SendRequest(request);
    }

    private void SendRequest(TrialRequest request)
    {
        // Every outgoing request gets boundaryReturn = 1 and shop discovery data, whichever path
        // reached here.
        request.boundaryReturn = 1;
        ShopDiscovery.Stamp(request);
        // On the host the request is raised locally with the host's own UID, so it does not pass
        // through ReceiveRequest's validation.
        if (ZNet.instance.IsServer()) {
            RequestReceived?.Invoke(ZNet.GetUID(), request);
            return;
        }
        var server = ZNet.instance.GetServerPeer();
        if (server != null)
            ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, RequestRpc,
                Package(request));
        else
            Rejected("request", "current server peer is unavailable");
    }

    /// <summary>
    /// Ignored outside a loaded world or for a preset the difficulty rules reject. The current
    /// world UID is attached as settingsWorld.
    /// </summary>
    internal void RequestDifficulty(BeyondDifficultyPreset preset)
    {
        if (ZNet.instance?.GetWorld() == null ||
            !BeyondDifficultyRules.Valid((int)preset)) return;
        SendRequest(new TrialRequest {
            kind = "difficulty",
            difficulty = (int)preset,
            settingsWorld = ZNet.instance.GetWorldUID()
        });
    }

    public void State(long peer, TrialState state)
    {
        if (peer == ZNet.GetUID()) StateReceived?.Invoke(state);
        else {
            var package = Package(state);
            if (!_loggedRemoteStateSend) {
                _loggedRemoteStateSend = true;
                _log.LogInfo("Beyond first remote state sent: bytes=" +
                    package.Size() + ", prices=" +
                    state.prices.extended.Length + ".");
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, StateRpc, package);
        }
    }

    /// <summary>
    /// Before delivery, each order's dismissedBefore is overwritten with the runtime's
    /// PeerRecoveryFloor for the target peer, or 0 when the plugin or runtime is absent.
    /// </summary>
    public void Order(long peer, TrialOrder order)
    {
        order.dismissedBefore =
            BeyondPlugin.Instance?.Runtime?.PeerRecoveryFloor(peer) ?? 0L;
        if (peer == ZNet.GetUID())
            OrderReceived?.Invoke(order);
        else
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, OrderRpc,
                Package(order));
    }

    /// <summary>
    /// The map is optional, so an encode or send exception only loses this frame and goes to the
    /// throttled warning. Local delivery calls ReceiveMap directly, so the same sender and world
    /// checks apply to it.
    /// </summary>
    public void Map(long peer, VisitMapFrame frame)
    {
        try {
            var body = frame.Encode();
            if (peer == ZNet.GetUID())
                ReceiveMap(peer, new ZPackage(body));
            else ZRoutedRpc.instance.InvokeRoutedRPC(peer, MapRpc,
                new ZPackage(body));
        } catch (Exception exception) {
            Rejected("optional map", exception.Message);
        }
    }

    private void ReceiveMap(long sender, ZPackage package)
    {
        // Map packages over 2048 bytes are dropped without logging.
        if (!FromServer(sender) || package.Size() > 2048)
            return;
        // Frames that fail to decode, or that belong to a different world UID, are discarded.
        if (!VisitMapFrame.TryDecode(package.GetArray(), out var frame) ||
            frame.Scope.World != ZNet.instance.GetWorldUID()) return;
        // Subscriber exceptions are caught and logged under the same ten-second throttle that
        // Rejected uses.
        try { MapReceived?.Invoke(frame); }
        catch (Exception exception) {
            if (Time.unscaledTime < _nextRejectLog) return;
            _nextRejectLog = Time.unscaledTime + 10f;
            _log.LogWarning("Beyond optional map unavailable: " +
                exception.Message);
        }
    }

    /// <summary>
    /// Only a host in a world with a nonzero UID replies, and only to itself or a currently
    /// connected peer. Each peer gets at most one reply per second.
    /// </summary>
    internal void Startup(long peer, HostStartupStage stage)
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer() ||
            ZNet.instance.GetWorldUID() == 0L) return;
        if (peer != ZNet.GetUID() &&
            ZNet.instance.GetPeer(peer) == null) return;
        var now = Time.unscaledTime;
        if (_startupReplies.TryGetValue(peer, out var suppressedUntil) &&
            now < suppressedUntil) return;
        // When the table is full and this peer is new, entries for disconnected peers (never the
        // host) are pruned. If it is still full, the reply is skipped. Example: 128 entries with 3
        // disconnected leaves 125, so the new peer is added.
        if (_startupReplies.Count >= 128 &&
            !_startupReplies.ContainsKey(peer)) {
            List<long> expired = null;
            foreach (var pair in _startupReplies)
                if (pair.Key != ZNet.GetUID() &&
                    ZNet.instance.GetPeer(pair.Key) == null)
                    (expired ??= new List<long>()).Add(pair.Key);
            if (expired != null)
                foreach (var key in expired)
                    _startupReplies.Remove(key);
            if (_startupReplies.Count >= 128)
                return;
        }
        // The one-second window is recorded before sending. The sequence rises by one for each
        // status across all peers, starting at 1.
        _startupReplies[peer] = now + 1f;
        var status = new HostStartupStatus {
            world = ZNet.instance.GetWorldUID(),
            sequence = ++_startupSequence, stage = (int)stage
        };
        if (peer == ZNet.GetUID()) StartupReceived?.Invoke(status);
        else ZRoutedRpc.instance.InvokeRoutedRPC(peer, StartupRpc,
            Package(status));
    }

    private void ReceiveStartup(long sender, ZPackage package)
    {
        // Accepted only from the current server, up to 512 bytes, and only when
        // HostStartupStatus.Valid accepts it against this process's world UID.
        if (!FromServer(sender) || package.Size() > 512) return;
        var status = Read<HostStartupStatus>(package);
        if (status != null && status.Valid(ZNet.instance.GetWorldUID()))
            StartupReceived?.Invoke(status);
    }

    /// <summary>
    /// Writes the value's JSON text as a single string in a fresh package. Read expects exactly
    /// this shape.
    /// </summary>
    private static ZPackage Package<T>(T value)
    {
        var package = new ZPackage();
        package.Write(ProtocolJson.Write(value));
        return package;
    }

    /// <summary>
    /// On the host, only its own UID counts as the server. On a guest the server peer's UID must
    /// match, and with no server peer the comparison is false.
    /// </summary>
    private static bool FromServer(long sender)
    {
        if (ZNet.instance == null) return false;
        if (ZNet.instance.IsServer())
            return sender == ZNet.GetUID();
        return ZNet.instance.GetServerPeer()?.m_uid == sender;
    }

    /// <summary>
    /// Two budgets apply: the package may hold at most 8192 bytes and the string at most 6000
    /// characters. Exceeding either, a parse exception or a null result logs a throttled warning
    /// and returns null.
    /// </summary>
    private T Read<T>(ZPackage package) where T : class
    {
        if (package.Size() > 8192) {
            Rejected(typeof(T).Name, "byte budget: " + package.Size() +
                "/8192");
            return null;
        }
        try {
            var text = package.ReadString();
            if (text.Length > 6000) {
                Rejected(typeof(T).Name, "text budget: " + text.Length +
                    "/6000");
                return null;
            }
            var value = ProtocolJson.Read<T>(text);
            if (value == null) Rejected(typeof(T).Name,
                "empty deserialization result");
            return value;
        } catch (Exception error) {
            Rejected(typeof(T).Name, "malformed message: " +
                error.GetType().Name);
            return null;
        }
    }

    private void Rejected(string kind, string reason)
    {
        // Within the ten-second window further warnings are dropped entirely, so a burst of bad
        // messages produces a single line.
        if (Time.unscaledTime < _nextRejectLog) return;
        _nextRejectLog = Time.unscaledTime + 10f;
        _log.LogWarning("Rejected Beyond " + kind + ": " + reason +
            ". Validation remains enforced.");
    }

    private void ReceiveRequest(long sender, ZPackage package)
    {
        // Only the host handles requests, and the sender must be itself or a connected peer.
        if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
        if (sender != ZNet.GetUID() &&
                ZNet.instance.GetPeer(sender) == null) {
            Rejected("request", "sender has no current connection");
            return;
        }
        var r = Read<TrialRequest>(package);
        // Every string must be non-null and within its length cap, flag-like fields must be 0 or
        // 1, and numbers must fall in range. The gate position and yaw must also form a valid
        // PortalAnchor. Any single failure rejects the whole request. Examples: slot 4 fails
        // because slots are 0 to 3, characterBest -1 passes, and characterRiftTier 0 fails.
        if (r != null && r.version == 17 &&
            r.kind != null && r.run != null && r.transaction != null &&
            r.stoneToken != null &&
            r.stoneToken.Length <= 64 &&
            r.preparation != null && r.preparation.Length <= 32 &&
            r.slot >= 0 && r.slot < 4 &&
            r.kind.Length <= 24 &&
            r.run.Length <= 64 &&
            r.transaction.Length <= 100 &&
            r.anvilOffer != null && r.anvilOffer.Length <= 32 &&
            r.shrine != null && r.shrine.Length <= 32 &&
            (r.shopDiscovery == 0 || r.shopDiscovery == 1) &&
            r.knownShopItem != null &&
            r.knownShopItem.Length <= 256 &&
            (r.anvilPurchases == 0 || r.anvilPurchases == 1) &&
            (r.runicChestPurchases == 0 || r.runicChestPurchases == 1) &&
            r.dismissedBefore >= 0 && r.dismissedBefore < long.MaxValue &&
            r.deaths >= 0 && r.bossKills >= 0 && r.trackingSince != null &&
            r.trackingSince.Length <= 40 &&
            r.result != null && r.result.Length <= 10 &&
            r.landscape != null && r.landscape.Length <= 128 &&
            ServerBossProgression.ValidTier(r.characterBossTier) &&
            TrophyShopRules.ValidMask(r.characterBossMask) &&
            r.characterEpoch != null &&
            r.characterEpoch.Length <= 32 &&
            r.characterBest >= -1 &&
            r.characterBest <= 20 &&
            r.characterRiftTier >= 1 &&
            r.characterRiftTier <= 10 &&
            r.characterBalance >= 0 && r.characterBalance <=
                1000000000 && r.bankRevision >= 0 &&
            r.bankRevision < long.MaxValue &&
            new PortalAnchor(r.gatePosition.x, r.gatePosition.y,
                r.gatePosition.z, r.gateYaw).Valid) {
            if (r.kind == "hello" && !_loggedHello) {
                _loggedHello = true;
                _log.LogInfo("Beyond first hello decoded and validated; " +
                    "dispatching to host startup/player checks.");
            }
            RequestReceived?.Invoke(sender, r);
        } else {
            Rejected("request", "protocol or bounded request fields");
            // A rejected hello also gets a Rejected startup status back, subject to the
            // one-per-second limit. r?.kind is null when the package could not be read, so no
            // status is sent in that case.
            if (r?.kind == "hello") Startup(sender, HostStartupStage.Rejected);
        }
    }

    private void ReceiveState(long sender, ZPackage package)
    {
        // This log runs before the sender check, so it records the first packet even if that
        // packet is then rejected.
        if (!_loggedIncomingState) {
            _loggedIncomingState = true;
            _log.LogInfo("Beyond first host-state packet received: bytes=" +
                package.Size() + ", currentServer=" + FromServer(sender) + ".");
        }
        if (!FromServer(sender)) {
            Rejected("host state", "sender is not the current server");
            return;
        }
        var s = Read<TrialState>(package);
        if (s == null) return;
        // An empty string means accepted. Any other value names the first failing check.
        var reason = StateRejection(s);
        if (reason.Length > 0) Rejected("host state", reason);
        else {
            StateReceived?.Invoke(s);
            if (!_loggedHostState) {
                _loggedHostState = true;
                _log.LogInfo($"Beyond host state accepted: RPC16, prices={s.prices.extended.Length}.");
            }
        }
    }

    /// <summary>
    /// Checks run in a fixed order and the first failure returns its reason, so only one reason
    /// reaches the log. Several checks defer to static validators in other types.
    /// </summary>
    private static string StateRejection(TrialState state)
    {
        if (state.version != 17)
            return "protocol version " + state.version + "/17";
        if (!BeyondDifficultyRules.Valid(state.difficulty))
            return "difficulty preset bounds";
        if (!SharedClearRewards.ValidRevision(state.sharedRewardRule) ||
            state.pool < 0 || state.pool > 1000000)
            return "clear reward rule or amount bounds";
        if (state.clearFee < 0 || state.clearFee > 1000000)
            return "clear entry receipt amount bounds";
        if (!NumberedShrineState.Valid(state))
            return "numbered shrine bounds";
        if (!ServerBossProgression.ValidTier(state.serverBossTier))
            return "server boss progression bounds";
        if (!ServerBossProgression.ValidTier(state.characterBossTier) ||
            !TrophyShopRules.ValidMask(state.characterBossMask))
            return "character boss progression bounds";
        if (state.characterReady && state.bossProgressCharacter == 0L)
            return "character boss progression owner missing";
        // The shop anchor must lie within 1 unit of the point 150 below the arena. For example,
        // arena (0, 300, 0) requires the shop near (0, 150, 0).
        if (!WorldSupportAnchors.Valid(state.arena.x, state.arena.y,
                state.arena.z) ||
            Vector3.Distance(state.shop, state.arena + new Vector3(0f,
                -150f, 0f)) > 1f ||
            !new PortalAnchor(state.stone.x, state.stone.y, state.stone.z,
                0f).Valid)
            return "logical support anchors";
        // hubToken must exist and be at most 32 characters. When sharedHub is set,
        // SharedTraderHubSpace.ValidRun must accept both run and hubToken.
        if (state.hubToken == null ||
            state.hubToken.Length > 32 ||
            (state.sharedHub &&
                (!SharedTraderHubSpace.ValidRun(state.run) ||
                    !SharedTraderHubSpace.ValidRun(state.hubToken))))
            return "shared refuge visit identity";
        // An empty payment id is allowed. A non-empty one must parse as a Guid in format "N": 32
        // hex digits, no hyphens.
        if (state.hubPayment == null ||
            (state.hubPayment.Length > 0 &&
                !Guid.TryParseExact(state.hubPayment, "N", out _)))
            return "direct trader payment identity";
        if (!new PortalAnchor(state.gatePosition.x, state.gatePosition.y,
            state.gatePosition.z, state.gateYaw).Valid)
            return "portal position";
        // This null check must stay ahead of the dust, catalogue and snapshot checks below, which
        // dereference prices and prices.extended.
        if (state.prices == null || state.prices.extended == null)
            return "missing shop prices";
        if (!state.prices.ValidDust || !state.prices.ValidStockLimit ||
            state.shopRiftTier < 1 ||
            state.shopRiftTier > 10)
            return "dust price or shop Rift entitlement bounds";
        if (state.optionalAmmo < 0 ||
            state.optionalAmmo > 3)
            return "optional ammunition capability";
        if (state.entryRate < 1 || state.entryRate > 50000 ||
            state.rewardRate < 0 || state.rewardRate > 50000 ||
            state.trialReward < 0 || state.trialReward > 1000000)
            return "economy rate bounds";
        if (state.deaths < 0 || state.bossKills < 0 ||
            state.trackingSince == null ||
            state.trackingSince.Length > 40)
            return "statistics or tracking marker";
        if (!(state.healthScale >= 0.01f && state.healthScale <= 100f &&
                state.namedHealthScale >= 0.01f &&
                state.namedHealthScale <= 100f &&
                state.damageScale >= 0.01f && state.damageScale <= 100f))
            return "creature scale bounds";
        if (state.preparation == null || state.preparation.Length > 32 ||
            state.supportToken == null || state.supportToken.Length > 32)
            return "preparation/support token bounds";
        if (state.preparingFloor < 0 ||
            state.preparingFloor > 20 ||
            state.preparingSlot < 0 ||
            state.preparingSlot >= 4)
            return "preparing floor/slot bounds";
        if (!ShopQuoteRules.Supports(state.prices.extended.Length,
            ShopCatalogue.ExtendedOffers.Count))
            return "unsupported frozen price catalogue " + state.prices.extended.Length;
        if (!ShopCatalogue.ValidSnapshot(state.prices))
            return "invalid frozen shop prices";
        if (state.objective == null || state.objective.Length > 160)
            return "objective text bound";
        if (state.bankBalance < 0 || state.bankBalance > 1000000000 ||
            state.bankBeforeBalance < 0 ||
            state.bankBeforeBalance > 1000000000 ||
            state.bankRevision < 0 || state.bankRevision >= long.MaxValue ||
            state.characterEpoch == null ||
            state.characterEpoch.Length > 32 ||
            state.bankTransaction == null ||
            state.bankTransaction.Length > 32)
            return "bank/account receipt bounds";
        // bankKind must be "", "deposit" or "withdraw", and bankAmount must be 0, 500 or 2000.
        if (state.bankKind == null || (state.bankKind != "" &&
                state.bankKind != "deposit" && state.bankKind != "withdraw"))
            return "bank operation kind";
        if (state.bankAmount != 0 && state.bankAmount != 500 &&
                state.bankAmount != 2000)
            return "bank transfer amount";
        // A state from another world UID is rejected, so a guest ignores state meant for a
        // previous world.
        if (state.world != ZNet.instance.GetWorldUID()) return "world identity mismatch";
        if (state.slot < 0 || state.slot >= 4 ||
            state.completedFloor < 0 ||
            state.completedFloor > 20)
            return "selected floor/slot bounds";
        return "";
    }

    private void ReceiveOrder(long sender, ZPackage package)
    {
        // Orders are accepted only from the current server. Unreadable or out-of-bounds orders are
        // dropped without any log beyond Read's own warning.
        if (!FromServer(sender)) return;
        var o = Read<TrialOrder>(package);
        if (o != null && o.version == 17 &&
            o.dismissedBefore >= 0 && o.preparation != null &&
            o.preparation.Length <= 32)
            OrderReceived?.Invoke(o);
    }
}
