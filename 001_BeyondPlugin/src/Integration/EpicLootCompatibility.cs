/*
 * Bridges the optional Epic Loot mod into this plugin's managed encounters. It binds Epic Loot's
 * public API by reflection and registers a creature filter that turns off Epic Loot's own drops
 * for managed creatures. It also patches CharacterDrop.OnDeath: a prefix captures a reward request
 * and a postfix dispatches it. When the dying creature's owner has an eligible local player
 * nearby, the table is rolled locally. Otherwise a server forwards the request over a routed RPC
 * to the nearest client that announced itself through the periodic hello sent from the
 * ZNetScene.Update postfix. Static session state is tied to the current world and scene and is
 * reset when either changes or when Dispose runs.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using Beyond.Core;
using Beyond.Plugin;
using Beyond.Plugin.World;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;
using Cq = Beyond.Plugin.World.ConclavePrefabs;
using Rt = Beyond.Plugin.World.RiftCreatures;

namespace Beyond.Plugin.Integration;

/// <summary>
/// All state is static and only acts while _active is true; Initialize sets it up, and after
/// Dispose every hook returns early.
/// </summary>
internal static class EpicLootCompatibility
{
    /// <summary>
    /// Key looked up among loaded BepInEx plugins; if it is absent, Initialize returns at once and
    /// the bridge stays inactive.
    /// </summary>
    internal const string PluginGuid = "randyknapp.mods.epicloot";
    /// <summary>
    /// Routed RPC name that carries JSON-serialized EpicLootRewardMessage payloads in both
    /// directions, for the hello, ready and reward kinds.
    /// </summary>
    private const string Channel = "mellarel.beyond.epicloot.api.v1";

    internal static string Status { get; private set; } = "Epic Loot: absent (optional).";

    private static Harmony _patches;
    private static ManualLogSource _log;
    /// <summary>
    /// Result of Resolve. default(Decision) has Managed false and means Epic Loot handles the
    /// creature natively. Floor and Boss choose the policy table, and a null Table means no
    /// replacement roll.
    /// </summary>
    private readonly struct Decision
    {
        internal readonly bool Managed, Boss;
        internal readonly int Floor;
        internal Decision(bool managed, int floor = 0, bool boss = false)
        { Managed = managed; Floor = floor; Boss = boss; }
        internal string Table => EpicLootPolicy.Table(Floor, Boss);
    }
    /// <summary>
    /// Server-side record of a client that sent an accepted hello: its peer, character ZDO, player
    /// id, client session and run, plus the unscaled time of that hello, which is used to expire
    /// the entry after 30 seconds.
    /// </summary>
    private sealed class Capability
    {
        internal ZNetPeer Peer; internal ZDOID Body; internal long Character;
        internal string Client = "", Run = "";
        internal float Seen;
    }
    private static EpicLootPublicApi<Character, Vector3, GameObject> _api;
    private static bool _active;
    private static float _nextWarning;
    private static ZNet _world;
    private static ZNetScene _scene;
    private static ZRoutedRpc _registeredRpc;
    /// <summary>
    /// _sequence numbers dispatched rewards within one world session; a receiving client's _replay
    /// window uses it to refuse repeats.
    /// </summary>
    private static long _worldId, _sequence;
    /// <summary>
    /// _hostSession is regenerated per world and _clientSession per local player; _serverSession is
    /// the host session a client learned from its first ready reply.
    /// </summary>
    private static string _clientSession = "", _serverSession = "", _hostSession = "";
    private static string _advertisedRun = "";
    private static float _nextPulse, _nextHello;
    private static Player _sessionPlayer;
    private static EpicLootReplayWindow _replay = new();
    private static readonly Dictionary<long, Capability> Capabilities = new();
    /// <summary>
    /// Per-drop route state held in a ConditionalWeakTable, so entries live no longer than their
    /// CharacterDrop; a capture goes ahead only when Begin returns true.
    /// </summary>
    private static ConditionalWeakTable<CharacterDrop, EpicLootPolicy.DeathRoute> _routes = new();
    /// <summary>
    /// The delegate Epic Loot consults; it returns false for managed creatures while the bridge is
    /// active.
    /// </summary>
    private static readonly Func<Character, bool> Filter = AllowCreature;

    /// <summary>
    /// Does nothing when Epic Loot isn't loaded. Otherwise it binds the API, registers the filter
    /// and installs both patches. Any failure rolls back through Dispose and leaves Status holding
    /// the error text, so the game carries on without the bridge.
    /// </summary>
    internal static void Initialize(ManualLogSource log)
    {
        _log = log;
        if (!Chainloader.PluginInfos.TryGetValue(PluginGuid, out var info)) return;
        try
        {
            // A missing API type or a failed bind is turned into an exception, so the catch block
            // reports it like any other setup failure.
            var api = info.Instance.GetType().Assembly.GetType("EpicLoot.API")
                      ?? throw new NotSupportedException("Epic Loot public API 5 is required (0.16.1 or a compatible newer release).");
            _api = EpicLootPublicApi<Character, Vector3, GameObject>.Bind(api)
                   ?? throw new NotSupportedException("Epic Loot public API 5 is required (0.16.1 or a compatible newer release).");
            // Throws if Epic Loot rejects the filter, which aborts setup before any patch is
            // installed.
            _api.Register(Filter);
            _patches = new Harmony("mellarel.beyond.epicloot.api");
            // CaptureDeath runs as a prefix at priority 800, so it sees the creature before
            // lower-priority prefixes. RewardDeath runs as a postfix and receives the prefix's
            // __state.
            _patches.Patch(
                AccessTools.DeclaredMethod(typeof(CharacterDrop), nameof(CharacterDrop.OnDeath)),
                prefix: Hook(nameof(CaptureDeath), 800), postfix: Hook(nameof(RewardDeath), 0));
            _patches.Patch(
                AccessTools.DeclaredMethod(typeof(ZNetScene), nameof(ZNetScene.Update)),
                postfix: Hook(nameof(Pulse), 0));
            // Set only after every setup step has succeeded; each hook checks it first.
            _active = true;
            Status = "Epic Loot " + info.Metadata.Version + ": public API "
                     + _api.ApiVersion + " reward bridge enabled.";
            log.LogInfo(Status);
            log.LogInfo("Epic Loot API rewards retain table chances, progression, luck and Prosperity; "
                        + "separate Lucky Loot/ItemFavorites and native death bonuses are not replayed.");
        }
        catch (Exception ex)
        {
            // Dispose handles partly initialized fields (a null _api or _patches), so it undoes
            // only the steps that completed.
            try { Dispose(); }
            catch (Exception cleanup)
            {
                log.LogWarning("Epic Loot optional adapter cleanup failed: " + cleanup.GetBaseException().Message);
            }
            Status = "Epic Loot: optional API reward bridge unavailable; " + ex.GetBaseException().Message;
            log.LogWarning(Status);
        }
        HarmonyMethod Hook(string name, int priority) =>
            new HarmonyMethod(AccessTools.DeclaredMethod(typeof(EpicLootCompatibility), name))
                { priority = priority };
    }

    /// <summary>
    /// A creature is managed when any integrated system claims it. PovAdapter creatures count only
    /// when their ZDO also carries a run id in 32-hex-digit "N" GUID format.
    /// </summary>
    private static bool Managed(Character body, ZDO zdo) =>
        Rt.Owned(zdo) || OdinCreatures.Is(body) || Cq.IsPrefab(zdo.GetPrefab()) || BalrogCreatures.Is(body) || MirrorCreatures.Is(body)
        || (PovAdapter.IsManagedCreature(zdo) && Guid.TryParseExact(
            zdo.GetString("mellarel.beyond.run", ""), "N", out _));

    /// <summary>
    /// Inactive bridge, null body or a missing or invalid network view all return true, leaving
    /// Epic Loot's native behaviour in place.
    /// </summary>
    private static bool AllowCreature(Character body)
    {
        if (!_active || body == null) return true;
        var view = body.GetComponent<ZNetView>();
        return view == null || !view.IsValid() || !Managed(body, view.GetZDO());
    }

    /// <summary>
    /// Returns default for creatures that no integration claims. A managed creature gets a floor
    /// only when this peer owns it, it wasn't cheated, and it is neither a player nor tamed.
    /// </summary>
    private static Decision Resolve(CharacterDrop drop, Character body, ZNetView view)
    {
        var zdo = view.GetZDO();
        if (!Managed(body, zdo)) return default;
        // Any of these conditions yields a managed Decision with floor 0 and no boss flag, so the
        // filter still blocks native Epic Loot drops.
        if (!view.IsOwner() || drop.m_cheated || zdo.GetInt(ZDOVars.s_cheated, 0) == 2
            || body.IsPlayer() || body.IsTamed()) return new Decision(true);
        // Rift creatures reward only when they have a non-cheated profile and are named or elite;
        // Named also sets the boss flag.
        if (Rt.Owned(zdo))
        {
            if (RiftLootBridge.TryProfile(zdo, out var p) && !p.Cheated
                && (p.Actor.Named || p.Actor.Elite))
                return new Decision(true, p.LootFloor, p.Actor.Named);
        }
        else if (!OdinCreatures.Is(body) && !Cq.IsPrefab(zdo.GetPrefab())
                 && !BalrogCreatures.Is(body) && !MirrorCreatures.Is(body))
        {
            // Remaining unclaimed creatures are looked up as floor bosses by prefab. A definition
            // with a non-blank name supplies the floor, and Boss is true only when it has a loot
            // alias.
            var b = BossFloorDefinition.CreatureFor(zdo.GetPrefab());
            if (!string.IsNullOrWhiteSpace(b?.Name)) return new Decision(true, b.Floor, b.LootAlias != null);
        }
        // Explicitly-integrated encounters fail closed to their native drops.
        return new Decision(true);
    }

    /// <summary>
    /// Prefix that builds the reward request before OnDeath runs. Leaving __state null makes the
    /// postfix do nothing. It requires health at or below zero and ownership of the view by this
    /// peer.
    /// </summary>
    private static void CaptureDeath(CharacterDrop __instance, out EpicLootRewardMessage __state)
    {
        __state = null;
        if (!_active || __instance == null) return;
        try
        {
            var body = __instance.GetComponent<Character>();
            var view = __instance.GetComponent<ZNetView>();
            if (body == null || body.GetHealth() > 0f
                || view == null || !view.IsValid() || !view.IsOwner()) return;
            var decision = Resolve(__instance, body, view);
            // Begin is evaluated last, so route state is only touched for drops that actually have
            // a table; a false return from Begin stops the capture.
            if (!decision.Managed || decision.Table == null
                || !_routes.GetOrCreateValue(__instance).Begin()) return;
            var zdo = view.GetZDO();
            var run = zdo.GetString("mellarel.beyond.run", "");
            // The run id must be an "N" GUID and the world must resolve, because both go into the
            // message and are checked on receipt.
            if (!Guid.TryParseExact(run, "N", out _) || !RefreshWorld()) return;
            var position = body.GetCenterPoint();
            // sourceUser and sourceId come from the dying creature's ZDOID. The position is its
            // center point, which is used for the distance checks and as the drop location.
            __state = new EpicLootRewardMessage
            { kind = "reward", world = _worldId, run = run, sourceUser = zdo.m_uid.UserID,
              sourceId = zdo.m_uid.ID, floor = decision.Floor, boss = decision.Boss,
              x = position.x, y = position.y, z = position.z };
        }
        catch (Exception ex) { Warn("death capture", ex); }
    }

    /// <summary>
    /// Postfix. It discards the request if the world id changed between prefix and postfix.
    /// </summary>
    private static void RewardDeath(EpicLootRewardMessage __state)
    {
        if (!_active || __state == null || !RefreshWorld() || __state.world != _worldId) return;
        try { Dispatch(__state); }
        catch (Exception ex)
        {
            // A table may already have added shared progress/materials; never
            // replay a possibly partial roll on a later unrelated death hook.
            Warn("death reward (no retry)", ex);
        }
    }

    /// <summary>
    /// Asks Epic Loot to roll the policy table once, at level 1 with star scaling, at the recorded
    /// death position. The request is an anonymous object serialized to JSON. A null result is
    /// logged together with Epic Loot's error text.
    /// </summary>
    private static void Roll(EpicLootRewardMessage request)
    {
        if (!_active || _api == null) return;
        var table = EpicLootPolicy.Table(request.floor, request.boss);
        if (table == null) return;
        var json = JsonConvert.SerializeObject(new
        {
            dropTable = table, rolls = 1, level = 1, scaleWithStars = true
        });
        if (_api.Drop(json, new Vector3(request.x, request.y, request.z), out var error) == null)
            Warn("table " + table + " skipped (no retry): " + error);
    }

    private static void Warn(string operation, Exception error) =>
        Warn(operation + ": " + error.GetBaseException().Message);
    /// <summary>
    /// Throttled to one warning per 10 seconds of unscaled time; messages inside that window are
    /// dropped.
    /// </summary>
    private static void Warn(string message)
    {
        if (Time.unscaledTime < _nextWarning) return;
        _nextWarning = Time.unscaledTime + 10f;
        _log?.LogWarning("Epic Loot optional reward: " + message);
    }

    /// <summary>
    /// Fields are cleared before calling out, so hooks see the bridge as inactive and a second
    /// Dispose finds nothing to release. The nested finally blocks still unpatch and reset state if
    /// the API's Dispose throws.
    /// </summary>
    internal static void Dispose()
    {
        _active = false;
        var api = _api;
        var patches = _patches;
        _api = null;
        _patches = null;
        try { api?.Dispose(); }
        finally
        {
            try { patches?.UnpatchSelf(); }
            finally { ClearWorld(); _routes = new(); }
        }
    }

    /// <summary>
    /// Resets everything tied to one world session, including the replay window and the server's
    /// capability table. _registeredRpc is left alone, so the channel stays registered on the same
    /// ZRoutedRpc instance.
    /// </summary>
    private static void ClearWorld()
    {
        _world = null; _scene = null;
        _worldId = 0; _sequence = 0;
        _advertisedRun = _hostSession = _serverSession = _clientSession = "";
        _sessionPlayer = null;
        _nextHello = _nextPulse = 0;
        _replay = new();
        Capabilities.Clear();
    }

    /// <summary>
    /// Returns false until a world, scene and routed RPC exist and the world UID is non-zero. A new
    /// ZNet, ZNetScene or world id starts a fresh session with a new host session id. A new
    /// ZRoutedRpc gets the channel registered once. A different local player gets a new client
    /// session and triggers an immediate hello.
    /// </summary>
    private static bool RefreshWorld()
    {
        if (!_active || ZNet.instance == null || ZNet.instance.GetWorld() == null
            || ZNetScene.instance == null || ZRoutedRpc.instance == null)
        {
            if (_world != null) ClearWorld();
            return false;
        }
        var id = ZNet.instance.GetWorldUID();
        // A zero UID returns false without clearing, so existing session state is kept until a
        // real id appears.
        if (id == 0) return false;
        if (_world != ZNet.instance || _scene != ZNetScene.instance || _worldId != id)
        {
            ClearWorld(); _world = ZNet.instance; _scene = ZNetScene.instance; _worldId = id;
            _hostSession = Guid.NewGuid().ToString("N");
        }
        if (_registeredRpc != ZRoutedRpc.instance)
        {
            ZRoutedRpc.instance.Register<ZPackage>(Channel, Receive);
            _registeredRpc = ZRoutedRpc.instance;
        }
        if (_sessionPlayer != Player.m_localPlayer)
        {
            _sessionPlayer = Player.m_localPlayer;
            _clientSession = Guid.NewGuid().ToString("N");
            _serverSession = ""; _nextHello = 0;
        }
        return true;
    }

    /// <summary>
    /// Postfix on ZNetScene.Update, throttled to once per second. On the server it prunes
    /// capabilities whose peer changed or whose hello is more than 30 seconds old. On a client with
    /// an eligible local player it sends a hello every 10 seconds, or right away when the run
    /// changes.
    /// </summary>
    private static void Pulse()
    {
        if (!_active || Time.unscaledTime < _nextPulse) return;
        try
        {
            // _nextPulse is not advanced here, so RefreshWorld is retried on the next frame.
            if (!RefreshWorld())
            {
                return;
            }
            _nextPulse = Time.unscaledTime + 1f;
            if (ZNet.instance.IsServer())
            {
                // Expired keys are collected first, because removing from a Dictionary while
                // enumerating it throws.
                var expired = new List<long>();
                foreach (var pair in Capabilities)
                    if (ZNet.instance.GetPeer(pair.Key) != pair.Value.Peer
                        || Time.unscaledTime - pair.Value.Seen > 30f) expired.Add(pair.Key);
                foreach (var peer in expired) Capabilities.Remove(peer);
            }
            else if (LocalPlayer(out var player, out var view))
            {
                if (Time.unscaledTime >= _nextHello || CurrentRun() != _advertisedRun)
                {
                    _nextHello = Time.unscaledTime + 10f;
                    _advertisedRun = CurrentRun();
                    var server = ZNet.instance.GetServerPeer();
                    // When the server peer isn't ready, _nextHello has already moved forward, so
                    // the next attempt waits 10 seconds unless the run changes.
                    if (server != null && server.IsReady())
                        Send(server.m_uid, new EpicLootRewardMessage {
                            kind = "hello", world = _worldId, client = _clientSession, run = _advertisedRun,
                            character = player.GetPlayerID(), bodyUser = view.GetZDO().m_uid.UserID,
                            bodyId = view.GetZDO().m_uid.ID });
                }
            }
        }
        catch (Exception ex) { Warn("client capability", ex); }
    }

    /// <summary>
    /// Eligible means alive, not teleporting, and owning a valid network view.
    /// </summary>
    private static bool LocalPlayer(out Player player, out ZNetView view)
    {
        player = Player.m_localPlayer;
        view = player == null ? null : player.GetComponent<ZNetView>();
        return player != null && !player.IsDead() && !player.IsTeleporting()
            && view != null && view.IsValid() && view.IsOwner();
    }
    /// <summary>
    /// A map-scoped rift walk's quest run takes precedence; otherwise the client's EpicLootRun, or
    /// an empty string when neither exists.
    /// </summary>
    private static string CurrentRun()
    {
        var run = BeyondPlugin.Instance?.RiftWalk;
        if (run?.MapScoped == true) return run.QuestRun;
        return BeyondPlugin.Instance?.Runtime?.Client?.EpicLootRun ?? "";
    }

    /// <summary>
    /// Numbers the request first. It then rolls locally when this peer's own player is in the same
    /// run within 100 units (squared distance at most 10,000). Otherwise only a server forwards it,
    /// to the nearest capable client.
    /// </summary>
    private static void Dispatch(EpicLootRewardMessage request)
    {
        // Stops before ++_sequence could overflow.
        if (_sequence == long.MaxValue)
        {
            Warn("session sequence exhausted; optional reward skipped");
            return;
        }
        request.sequence = ++_sequence;
        if (LocalPlayer(out var player, out var view) && CurrentRun() == request.run
            && EpicLootRewardMessage.DistanceSquared(
                request.x, request.y, request.z,
                player.transform.position.x, player.transform.position.y,
                player.transform.position.z) <= 10_000d)
        {
            request.character = player.GetPlayerID();
            request.bodyUser = view.GetZDO().m_uid.UserID;
            request.bodyId = view.GetZDO().m_uid.ID;
            Roll(request);
            return;
        }
        if (!ZNet.instance.IsServer())
        {
            Warn("owning client has no nearby eligible local player; optional roll skipped");
            return;
        }

        // Picks the closest capability within 100 units, inclusive, whose peer, character ZDO,
        // player id and run still match and whose hello is under 30 seconds old. Ties go to the
        // lower peer id: two clients both at squared distance 400 with peers 7 and 12 select 7.
        var best = (peer: 0L, capability: (Capability)null);
        var distance = 10_000d;
        foreach (var pair in Capabilities)
        {
            var capability = pair.Value;
            if (capability.Run != request.run
                || ZNet.instance.GetPeer(pair.Key) != capability.Peer
                || !capability.Peer.IsReady()
                || capability.Peer.m_characterID != capability.Body
                || Time.unscaledTime - capability.Seen > 30f) continue;
            var body = ZDOMan.instance.GetZDO(capability.Body);
            // The body ZDO must still carry the announced player id and must not be dead.
            if (body == null || body.GetLong(ZDOVars.s_playerID, 0L) != capability.Character
                || body.GetBool(ZDOVars.s_dead, false)) continue;
            var position = body.GetPosition();
            var candidate = EpicLootRewardMessage.DistanceSquared(
                request.x, request.y, request.z, position.x, position.y, position.z);
            if (candidate < distance || (candidate == distance && (best.peer == 0
                || pair.Key < best.peer)))
            { distance = candidate; best = (pair.Key, capability); }
        }
        if (best.capability == null)
        {
            Warn("no nearby API-capable player client for server-owned death; optional roll skipped");
            return;
        }
        // Copies the recipient's client session, the host session and the recipient's body into
        // the request, so the client's ValidReward can match them against its own state.
        request.client = best.capability.Client;
        request.server = _hostSession;
        request.character = best.capability.Character;
        request.bodyUser = best.capability.Body.UserID;
        request.bodyId = best.capability.Body.ID;
        Send(best.peer, request);
    }

    private static void Send(long peer, EpicLootRewardMessage message)
    {
        var package = new ZPackage();
        package.Write(JsonConvert.SerializeObject(message));
        ZRoutedRpc.instance.InvokeRoutedRPC(peer, Channel, package);
    }

    /// <summary>
    /// Handles every routed message on the channel. Before looking at the kind, it rejects packages
    /// over 2048 bytes, senders that are not ready or are not the server (on a client), wrong
    /// version or world, and non-GUID client sessions.
    /// </summary>
    private static void Receive(long sender, ZPackage package)
    {
        if (!_active || package == null || package.Size() > 2048) return;
        try
        {
            if (!RefreshWorld()) return;
            var server = ZNet.instance.IsServer();
            var peer = server ? ZNet.instance.GetPeer(sender) : ZNet.instance.GetServerPeer();
            // Requiring peer.m_uid to equal sender ties the message to the connection it arrived
            // on.
            if (peer == null || !peer.IsReady() || peer.m_uid != sender) return;
            var json = package.ReadString();
            // Bound authenticated-peer allocation/JSON work.
            if (json.Length > 2000) return;
            var message = JsonConvert.DeserializeObject<EpicLootRewardMessage>(
                json, new JsonSerializerSettings { MaxDepth = 4 });
            if (message == null || message.version != 1 || message.world != _worldId
                || !Guid.TryParseExact(message.client, "N", out _)) return;
            if (server)
            {
                // The server accepts only hello messages whose claimed body is the sender's own
                // character ZDO.
                if (message.kind != "hello" || message.bodyId == 0 || message.character == 0
                    || peer.m_characterID != new ZDOID(message.bodyUser, message.bodyId))
                    return;
                var body = ZDOMan.instance.GetZDO(peer.m_characterID);
                if (body == null || body.GetLong(ZDOVars.s_playerID, 0L) != message.character)
                    return;
                // The run must be empty (no run) or an "N" GUID.
                if (message.run == null
                    || (message.run.Length > 0 && !Guid.TryParseExact(message.run, "N", out _)))
                    return;
                // Hellos from the same sender within half a second are ignored, and Seen is not
                // refreshed.
                if (Capabilities.TryGetValue(sender, out var current)
                    && Time.unscaledTime - current.Seen < .5f) return;
                // New senders are refused once 128 entries exist; senders already in the table can
                // still update.
                if (Capabilities.Count >= 128 && !Capabilities.ContainsKey(sender)) return;
                Capabilities[sender] = new Capability { Peer = peer, Body = peer.m_characterID,
                    Character = message.character, Client = message.client,
                    Run = message.run, Seen = Time.unscaledTime };
                // Echoes the message back as ready, carrying this host's session id.
                message.kind = "ready"; message.server = _hostSession;
                Send(sender, message);
            }
            else
            {
                // On a client, the message must target this client session, the current eligible
                // local player and that player's own body ZDO.
                if (message.client != _clientSession || !LocalPlayer(out var player, out var view)
                    || message.character != player.GetPlayerID()
                    || view.GetZDO().m_uid != new ZDOID(message.bodyUser, message.bodyId))
                    return;
                if (message.kind == "ready")
                {
                    // The first valid ready fixes _serverSession. Ready messages with a different
                    // id are ignored until RefreshWorld clears it for a new player or world.
                    if (Guid.TryParseExact(message.server, "N", out _)
                        && (_serverSession.Length == 0 || _serverSession == message.server))
                        _serverSession = message.server;
                    return;
                }
                var transform = player.transform.position;
                // ValidReward receives this client's world, identity, sessions, position and run,
                // and decides whether the reward applies here.
                if (!message.ValidReward(_worldId, player.GetPlayerID(), view.GetZDO().m_uid.UserID,
                        view.GetZDO().m_uid.ID, _clientSession, _serverSession,
                        transform.x, transform.y, transform.z, CurrentRun())) return;
                // The replay window refuses sequences it has already begun, so a repeated message
                // does not roll twice.
                if (!_replay.Begin(message.sequence)) return;
                Roll(message);
            }
        }
        catch (Exception ex)
        {
            // This optional bridge has no durable redelivery contract; invalid input
            // or an already-begun table should never escape the Valheim RPC callback.
            Warn("remote reward (no retry)", ex);
        }
    }

}

/// <summary>Binds the Epic Loot public API 5 (0.16.1+) endpoints.</summary>
internal sealed class EpicLootPublicApi<TCharacter, TPosition, TObject> : IDisposable
{
    internal int ApiVersion { get; }
    private readonly Func<Func<TCharacter, bool>, bool> _add, _remove;
    private readonly DropTable _drop;
    private Func<TCharacter, bool> _filter;
    /// <summary>
    /// _registering marks an _add call in progress so that Dispose defers Release. _accepted
    /// records Epic Loot's answer. _finished makes the wrapper unusable once it is set.
    /// </summary>
    private bool _registering, _accepted, _finished;

    /// <summary>
    /// Checks all three endpoints through HasEndpoint before binding, so a missing one reports its
    /// name.
    /// </summary>
    private EpicLootPublicApi(Type receiver, int version)
    {
        ApiVersion = version;
        var hasEndpoint = Bind<Func<string, bool>>(receiver, "HasEndpoint");
        foreach (var name in new[]
                     { "AddCreatureLootFilter", "RemoveCreatureLootFilter", "DropLootTable" })
        {
            if (!hasEndpoint(name))
            {
                throw new NotSupportedException("Epic Loot required endpoint is unavailable: " + name);
            }
        }
        _add = Bind<Func<Func<TCharacter, bool>, bool>>(receiver, "AddCreatureLootFilter");
        _remove = Bind<Func<Func<TCharacter, bool>, bool>>(receiver, "RemoveCreatureLootFilter");
        _drop = Bind<DropTable>(receiver, "DropLootTable");
    }

    /// <summary>
    /// A null receiver returns null, and a reported version below 5 throws.
    /// </summary>
    internal static EpicLootPublicApi<TCharacter, TPosition, TObject> Bind(Type receiver)
    {
        if (receiver == null) return null;
        var version = Bind<Func<int>>(receiver, "GetApiVersion")();
        if (version < 5) throw new NotSupportedException("Epic Loot API 5 or newer is required.");
        return new EpicLootPublicApi<TCharacter, TPosition, TObject>(receiver, version);
    }

    /// <summary>
    /// Returns the first public static, non-generic method declared on the receiver with this name
    /// whose return type and parameter types match the delegate's Invoke exactly, including out and
    /// in flags. By-ref types compare as such, so DropTable's ref string matches only a ref string
    /// target.
    /// </summary>
    private static TDelegate Bind<TDelegate>(Type receiver, string name)
        where TDelegate : Delegate
    {
        var signature = typeof(TDelegate).GetMethod("Invoke")!;
        var parameters = signature.GetParameters();
        foreach (var method in receiver.GetMethods(
                     BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly))
        {
            if (method.Name != name || method.ContainsGenericParameters
                || method.ReturnType != signature.ReturnType) continue;
            var actual = method.GetParameters();
            var same = actual.Length == parameters.Length;
            for (var i = 0; same && i < actual.Length; i++)
                same = actual[i].ParameterType == parameters[i].ParameterType
                       && actual[i].IsOut == parameters[i].IsOut
                       && actual[i].IsIn == parameters[i].IsIn;
            if (same) return (TDelegate)Delegate.CreateDelegate(typeof(TDelegate), method);
        }
        throw new MissingMethodException("Unsupported Epic Loot public API contract: " + name);
    }

    /// <summary>
    /// Allows one filter per wrapper. The filter is wrapped in a new lambda, and that exact
    /// instance is later passed to remove. After a rejection or a Dispose during the add, the
    /// wrapper is finished and Release is attempted; if Release also fails, both errors are thrown
    /// together.
    /// </summary>
    internal void Register(Func<TCharacter, bool> filter)
    {
        if (_finished) throw new ObjectDisposedException(nameof(EpicLootPublicApi<TCharacter, TPosition, TObject>));
        if (filter == null) throw new ArgumentNullException(nameof(filter));
        if (_filter != null) throw new InvalidOperationException("Epic Loot filter is already registered.");

        Func<TCharacter, bool> registered = creature => filter(creature);
        _filter = registered;
        _registering = true;
        Exception failure = null;
        try
        {
            // An explicit false return is an affirmative registration rejection;
            // do not turn a concurrent Dispose into acceptance.
            _accepted = _add(registered);
            if (!_accepted) throw new InvalidOperationException("Epic Loot rejected the creature loot filter.");
            // A Dispose during _add set _finished but skipped Release because _registering was
            // true; throwing here makes the catch path release the filter.
            if (_finished) throw new ObjectDisposedException(nameof(EpicLootPublicApi<TCharacter, TPosition, TObject>));
        }
        catch (Exception ex)
        {
            failure = ex;
            _finished = true;
        }
        finally { _registering = false; }
        if (failure == null) return;
        try { Release(); }
        catch (Exception cleanup) { throw new AggregateException("Epic Loot filter registration and rollback failed.", failure, cleanup); }
        throw failure;
    }

    /// <summary>
    /// error starts empty and is filled by Epic Loot through the ref parameter; a null list signals
    /// that nothing dropped.
    /// </summary>
    internal List<TObject> Drop(string requestJson, TPosition position, out string error)
    {
        if (_finished) throw new ObjectDisposedException(nameof(EpicLootPublicApi<TCharacter, TPosition, TObject>));
        error = "";
        return _drop(requestJson, position, ref error);
    }

    private delegate List<TObject> DropTable(string requestJson, TPosition position, ref string error);

    /// <summary>
    /// Clears _filter first, so a second Release does nothing. A false from remove is an error only
    /// when the filter had been accepted; for a rejected filter it is expected.
    /// </summary>
    private void Release()
    {
        var registered = _filter;
        _filter = null;
        if (registered != null && !_remove(registered) && _accepted)
            throw new InvalidOperationException("Epic Loot did not remove the registered creature loot filter.");
    }

    /// <summary>
    /// While Register is still inside _add, Release is left to Register's failure path.
    /// </summary>
    public void Dispose()
    {
        _finished = true;
        if (!_registering) Release();
    }
}
