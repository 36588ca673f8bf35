/*
 * Applies Beyond trial state snapshots and server orders for the local player. State accepts only
 * snapshots with a newer sequence. It turns snapshots older than the local dismissal point into a
 * return-only recovery context; other snapshots rebuild the world's stone, arena, shop, gates and
 * layouts and drop transfers that no longer fit. Order passes each order through the dismissal,
 * boundary, shared hub, character, bank and commerce handlers before handling the arena, shop and
 * return transfers. The host acts at once, while clients defer character mutations and only adopt
 * a destination after AfterDurable. Return markers in the player's custom data, keyed per world,
 * tie a run to its origin position.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Beyond.Core;
using Beyond.Plugin.Integration;
using Beyond.Plugin.World;
using Jotunn.Entities;
using Jotunn.Managers;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Beyond.Plugin.Runtime;

internal sealed partial class TrialClient : IDisposable
{
    /// <summary>
    /// Returns false only for order kinds other than characterprogress and characterresetall, so
    /// Order keeps routing those. Every other path returns true and consumes the order, even when
    /// it is ignored. Each deferral calls this method again later with the same order.
    /// </summary>
    private bool HandleCharacterOrder(TrialOrder order)
    {
        if (order.kind != "characterprogress" && order.kind != "characterresetall") return false;
        Player player = Player.m_localPlayer;
        // An order for another world, or one that arrives with no local player, is consumed here
        // and not passed to later handlers.
        if (player == null || order.world != ZNet.instance.GetWorldUID()) return true;
        bool host = ServerCharacterOperations.LocalAuthority(player);
        // A client whose account is not loaded yet defers until character initialization. If Defer
        // declines, execution continues with CharacterSave.Get.
        if (!host && !CharacterSave.TryGetLoadedAccount(player, out _))
        {
            if (ServerCharacterOperations.Defer(player, "character-initialize", delegate { HandleCharacterOrder(order); })) return true;
        }
        CharacterAccount account = CharacterSave.Get(player);
        if (order.kind == "characterresetall")
        {
            try
            {
                if (!host)
                {
                    // alreadyFull means the account already carries the order's new epoch with
                    // fullReset set, so the reset was applied earlier. In that case the
                    // precondition checks are skipped, and a retry after a failed save can still
                    // go ahead.
                    bool alreadyFull = account.epoch == order.resetEpoch && account.fullReset;
                    if (!alreadyFull)
                    {
                        BeyondProgressReset.RequireReady(player);
                        // Any mismatch throws into the catch below. The account must be valid, its
                        // epoch and revision must equal the ones the order was built against, and
                        // the revision must be below long.MaxValue - 2. The new epoch must parse
                        // as a "N" format Guid and must differ from the current epoch.
                        if (!account.Valid || account.epoch != order.characterEpoch || account.revision != order.resetRevision || account.revision >= long.MaxValue - 2 || !Guid.TryParseExact(order.resetEpoch, "N", out _) || order.resetEpoch == account.epoch) throw new InvalidOperationException("Beyond progress changed. Reopen the reset warning.");
                    }
                    // Deferral applies while the reset is not applied or a checkpoint is pending.
                    // Only an already-full, checkpointed account falls straight through to Apply.
                    if (!alreadyFull || !CharacterSave.Checkpointed)
                    {
                        if (ServerCharacterOperations.Defer(player, "full-progress-reset", delegate { HandleCharacterOrder(order); })) return true;
                    }
                }
                // The host reaches Apply directly, without the client-side precondition checks.
                BeyondProgressReset.Apply(player, order.characterEpoch, order.resetRevision, order.resetEpoch);
                _network.Request(CharacterRequest.WithCharacter(new TrialRequest { kind = "character" }));
            }
            catch (Exception exception)
            {
                // The message depends on Checkpointed. A resetdeclined request, keyed by the reset
                // epoch, is sent only when the save is checkpointed; otherwise nothing is sent and
                // the retained result stays in place.
                Debug.LogError("Beyond full reset retained its exact evidence: " + exception);
                player.Message(MessageHud.MessageType.Center, CharacterSave.Checkpointed ? L.Text("Beyond could not reset. Finish pending operations and retry.") : L.Text("Saving the Beyond reset failed. Retrying the retained result."));
                if (CharacterSave.Checkpointed)
                    _network.Request(CharacterRequest.WithCharacter(new TrialRequest { kind = "resetdeclined", transaction = order.resetEpoch }));
            }
            return true;
        }
        if (!host)
        {
            // The outcome counts as proven when the epoch matches and the floor lies between 0 and
            // 20 and is above account.highest. For example, highest 4 with floor 5 is proven;
            // floor 4 is not.
            bool outcomeProven = account.Valid && account.epoch == order.characterEpoch && order.floor >= 0 && order.floor <= 20 && order.floor > account.highest;
            if (outcomeProven || !CharacterSave.Checkpointed)
            {
                // A dead, teleporting or in-cutscene client returns true here without committing
                // or deferring, so the order is consumed with no effect.
                if (player.IsDead() || player.IsTeleporting() || player.InCutscene()) return true;
            }
            if (outcomeProven || !CharacterSave.Checkpointed)
            {
                if (ServerCharacterOperations.Defer(player, "character-progress", delegate { HandleCharacterOrder(order); })) return true;
            }
        }
        // Commit runs when Complete reports a change or the save is not checkpointed. A fresh
        // character snapshot is requested either way.
        if (account.Complete(order.characterEpoch, order.floor) || !CharacterSave.Checkpointed) CharacterSave.Commit(player);
        _network.Request(CharacterRequest.WithCharacter(new TrialRequest { kind = "character" }));
        return true;
    }
    public BeyondShop Shop { get; }
    public BeyondAtmosphere Atmosphere { get; }
    public bool AuthorizedTeleport { get; private set; }

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so an open window counts only while the input lease is
    /// held. Any of the four views can claim input on its own.
    /// </summary>
    internal bool MenuOwnsInput =>
        _window.Length > 0 && _menuInput.Held ||
        ProphecyView.OwnsInput ||
        QuestPreviewView.OwnsInput ||
        QuestAltarView.OwnsInput ||
        MarketplaceView.OwnsInput;
    /// <summary>
    /// Ready requires a live client with a local player, a snapshot for the current world, no
    /// preparation and no floor or hub transfer. Membership must be 0, 2, 3 or 5 unless HubAccess
    /// is set. A busy local rift walk blocks readiness unless its prophecy gift is ready.
    /// </summary>
    internal bool ProphecyStatusReady
    {
        get
        {
            var riftWalk = BeyondPlugin.Instance?.RiftWalk;
            bool result = !_disposed && Player.m_localPlayer != null && _state != null && ZNet.instance != null &&
                _state.world == ZNet.instance.GetWorldUID() && !Preparing && _transfer == null && _hubTransfer == null;
            if (result)
            {
                bool gateClassifies = _state.membership == 0 || HubAccess ||
                    (_state.membership is 2 or 3 or 5);
                result = gateClassifies;
            }
            return result && (riftWalk == null || !riftWalk.BusyLocal || riftWalk.ProphecyGiftReady);
        }
    }
    /// <summary>
    /// Always false with HubAccess. Otherwise any visit indicator makes the visit read-only: being
    /// inside Beyond, any membership, a realm, chain or rift marker, or a busy rift walk.
    /// </summary>
    private bool ReadOnlyVisit => !HubAccess && (IsInsideBeyond ||
        _state?.membership > 0 || BeyondPlugin.Instance?.Runtime?.Realm?.HasMarker == true ||
        VisitChainMarker.Has(Player.m_localPlayer) || RiftVisitMarker.Has(Player.m_localPlayer) ||
        BeyondPlugin.Instance?.RiftWalk?.BusyLocal == true);
    /// <summary>
    /// Invariant culture keeps the key text the same on every locale, so markers written under one
    /// culture are found under another.
    /// </summary>
    private static string WorldKey => ZNet.instance.GetWorldUID().ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// The world UID is appended, so return markers from other worlds are never read as this
    /// world's marker.
    /// </summary>
    private static string ReturnKey => "mellarel.beyond.return." + WorldKey;
    private static string BestKey => "mellarel.beyond.best." + WorldKey;
    private string _apiReturnKey = "", _apiMarkerRaw = "", _apiMarkerRun = "";
    private readonly NumberedBoundaryReturnGuard _boundaryReturn = new NumberedBoundaryReturnGuard();
    private readonly InputBlockLease _menuInput = new InputBlockLease(GUIManager.BlockInput);
    /// <summary>
    /// An empty _window means no menu is open; MenuOwnsInput and State compare against it.
    /// _restoredRun and _bossRestoredRun hold the run already handled, which stops a shop entry or
    /// a boss restoration from repeating.
    /// </summary>
    private string _window = "", _message = "", _restoredRun = "", _bossRestoredRun = "";
    private string _chatHubRun = "", _chatHubToken = "", _chatFloorRun = "";
    private int _chatSlot = -1, _chatFloor = -1;
    private readonly MarketplaceRecoverySchedule _marketRecoverySchedule = new MarketplaceRecoverySchedule();
    /// <summary>
    /// A non-empty _dismissalRequest makes Order drop every order that HandleDismissalOrder does
    /// not consume.
    /// </summary>
    private string _replyToken = "", _hubCheckpoint = "", _entryShrineRun = "", _dismissalRequest = "";
    private long _entryShrineRevision = -1;
    private readonly StalledOperationRecovery _automaticRecovery = new StalledOperationRecovery();

    /// <summary>
    /// Shop purchases and bank calls are routed back into this client. The presentation's close
    /// callback passes true to Close.
    /// </summary>
    public TrialClient(TrialNetwork network, TrialWorld world, ConfigEntry<KeyboardShortcut> menuShortcut, ManualLogSource shrineLog)
    {
        _network = network; _world = world; _shrineLog = shrineLog;
        Shop = new BeyondShop(world, RequestPurchase, RequestBank);
        Atmosphere = new BeyondAtmosphere(world);
        _menuShortcut = menuShortcut;
        _presentation = new TrialPresentation(StartFloor, delegate { Close(true); }, RequestFullReset, CancelFloorPreparation);
    }
    /// <summary>
    /// Shows the host's startup status for 12 seconds of unscaled time after it arrives, then falls
    /// back to the generic hint. For example, a status received at 100 shows until 111.9 and is
    /// replaced at 112.
    /// </summary>
    private string StartupMessage => _startupStatus != null && Time.unscaledTime - _startupReceived < 12
        ? _startupStatus.Message
        : "Waiting for Beyond server response. Check that the server has matching Beyond and dependencies.";
    public string Status => _state != null ? _state.notice : StartupMessage;
    /// <summary>
    /// Ignored once a state snapshot exists, when the status is invalid for this world, or when its
    /// sequence is not strictly newer. An equal sequence is also rejected.
    /// </summary>
    internal void Startup(HostStartupStatus status)
    {
        if(_state != null || !status.Valid(ZNet.instance.GetWorldUID()) ||
           (_startupStatus != null && status.sequence <= _startupStatus.sequence)) return;
        _startupStatus = status;
        _startupReceived = Time.unscaledTime;
    }
    internal bool NoDurabilityLoss => _state?.noDurabilityLoss == true;
    /// <summary>
    /// A server can always change difficulty. A client needs the snapshot's flag, a loaded world,
    /// and a snapshot for the same world UID.
    /// </summary>
    internal bool CanChangeDifficulty => (ZNet.instance?.IsServer() == true) ||
        (_state?.canChangeDifficulty == true && ZNet.instance?.GetWorld() != null &&
         _state.world == ZNet.instance.GetWorldUID());
    internal void SelectDifficulty(BeyondDifficultyPreset preset)
    {
        if (CanChangeDifficulty) _network.RequestDifficulty(preset);
    }
    /// <summary>
    /// Null unless the snapshot belongs to the current world and its difficulty value passes
    /// BeyondDifficultyRules.Valid.
    /// </summary>
    internal BeyondDifficultyPreset? HostDifficulty =>
        _state != null && ZNet.instance != null && _state.world == ZNet.instance.GetWorldUID() &&
        BeyondDifficultyRules.Valid(_state.difficulty) ? (BeyondDifficultyPreset)_state.difficulty : null;
    /// <summary>
    /// True only when the stone is busy and the local player does not own it.
    /// </summary>
    public bool StoneBusy => _state?.stoneBusy == true && !_state.stoneOwned;
    /// <summary>
    /// Preparation is detected three ways: the local flag, a non-empty preparation token, or a
    /// notice starting with the exact "Preparing Beyond:" prefix.
    /// </summary>
    public bool Preparing => LocalPreparing || _state?.preparation.Length > 0 ||
        (_state?.notice?.StartsWith("Preparing Beyond:", StringComparison.Ordinal) ?? false);
    public bool IsInsideBeyond => Player.m_localPlayer != null && (_world.IsBeyond(Player.m_localPlayer.transform.position) || SharedRealmWorld.Contains(Player.m_localPlayer.transform.position) || RiftWalkSpace.Contains(Player.m_localPlayer.transform.position.x, Player.m_localPlayer.transform.position.y, Player.m_localPlayer.transform.position.z));
    /// <summary>
    /// Casts a ray downward from 2 m above the player for 8 m against static_solid only, ignoring
    /// triggers. The gap is the capsule's bottom minus the hit point; for example, 10.05 minus
    /// 10.00 prints "0.050m".
    /// </summary>
    public string GroundStatus
    {
        get
        {
            var player = Player.m_localPlayer; if (player == null || !_world.IsBeyond(player.transform.position)) return "";
            var collider = player.GetComponent<CapsuleCollider>();
            if (collider == null || !Physics.Raycast(player.transform.position + Vector3.up * 2f, Vector3.down, out var hit, 8f, LayerMask.GetMask("static_solid"), QueryTriggerInteraction.Ignore)) return "Beyond ground: no nearby support hit.";
            return "Beyond ground: " + hit.collider.name + "; capsule/support gap " + (collider.bounds.min.y - hit.point.y).ToString("0.000", CultureInfo.InvariantCulture) + "m (check while standing still).";
        }
    }
    /// <summary>
    /// Only the local player can be confined. Because &amp;&amp; binds tighter than ||, there are
    /// three alternatives: in Beyond with a return marker or visit chain, in the shared realm with
    /// a realm marker, or confined by the rift walk.
    /// </summary>
    public bool IsConfined(Player player) => ZNet.instance != null && player == Player.m_localPlayer &&
        ((_world.IsBeyond(player.transform.position) && (player.m_customData.ContainsKey(ReturnKey) ||
           VisitChainMarker.Has(player))) ||
         SharedRealmWorld.Contains(player.transform.position) &&
             BeyondPlugin.Instance?.Runtime?.Realm?.HasMarker == true ||
         BeyondPlugin.Instance?.RiftWalk?.IsConfined(player) == true);
    /// <summary>
    /// The sources are checked in this order: visit chain origin, rift walk, shared realm, then the
    /// native return marker. When a rift marker is present, the rift walk's answer decides the
    /// result even if it is false. A null or unparsable native marker is caught and yields false. A
    /// marker with an empty run sets the position but still returns false.
    /// </summary>
    public bool TryReturnPoint(Player player, out Vector3 position)
    {
        position = Vector3.zero;
        if (VisitChainMarker.TryRead(player, out var chain)) { position = chain.Origin; return true; }
        if (RiftVisitMarker.Has(player)) return BeyondPlugin.Instance?.RiftWalk?.TryReturnPoint(player, out position) == true;
        if (BeyondPlugin.Instance?.Runtime?.Realm?.TryReturnPoint(player, out position) == true) return true;
        if (ZNet.instance == null || player != Player.m_localPlayer || !player.m_customData.TryGetValue(ReturnKey, out var raw)) return false;
        try { var marker = JsonUtility.FromJson<ReturnMarker>(raw); position = marker.origin; return marker.run.Length > 0; } catch { return false; }
    }
    public void State(TrialState state)
    {
        // A snapshot must beat both the current snapshot and the last snapshot rejected for
        // return-only recovery.
        if (state.sequence <= Math.Max(_state?.sequence ?? 0, _returnOnlySequence)) return;
        var local = Player.m_localPlayer;
        if (local is not null)
        {
            bool host = ServerCharacterOperations.LocalAuthority(local);
            // A client whose account is not loaded uses 0, so its snapshots are never treated as
            // stale on dismissal grounds.
            long localDismissal = host ? CharacterSave.Get(local).dismissedBefore :
                CharacterSave.TryGetLoadedAccount(local, out var account) ? account.dismissedBefore : 0;
            // The snapshot predates the local dismissal. The host captures a return-only context
            // and clients get null. A hub_return that cannot continue under it is dropped, and the
            // sequence is recorded so that equal or older snapshots stay ignored. Nothing else
            // from the snapshot is applied.
            if (state.dismissedBefore < localDismissal)
            {
                HubReturnContext.ReturnOnly recovery = host
                    ? HubReturnContext.CaptureRejected(state.world, state.bossProgressCharacter, ZNet.instance.GetWorldUID(), local.GetPlayerID(),
                        state.dismissedBefore, localDismissal, state.membership, state.sharedHub, state.run,
                        state.hubToken, CharacterSave.Get(local).epoch) : null;
                if (recovery != null && _returnOnlyContext == null) Debug.LogWarning("Beyond stale host recovery checkpoint: retaining native-marker return only; services remain blocked until outdoor reconciliation.");
                if (_returnOnlyContext != null && _hubTransfer?.kind == "hub_return" && (recovery == null || !HubReturnContext.CanContinueReturn(recovery.Membership, recovery.Run, recovery.Token, _hubTransfer.run, _hubTransfer.preparation))) _hubTransfer = null;
                _returnOnlyContext = recovery;
                _returnOnlySequence = state.sequence;
                return;
            }
        }
        if (_state != null && state.sequence <= _state.sequence) return;
        // An accepted snapshot ends return-only mode. A pending hub_return survives only if it can
        // continue with this snapshot's membership, run and token.
        if (_returnOnlyContext != null && _hubTransfer?.kind == "hub_return" &&
            !HubReturnContext.CanContinueReturn(state.membership, state.run, state.hubToken, _hubTransfer.run, _hubTransfer.preparation))
        {
            _hubTransfer = null;
        }
        _returnOnlyContext = null;
        bool gateJustOpened = state.gateOpen && state.gateForYou && _state?.admissionRun != state.admissionRun;
        _state = state;
        _received = Time.unscaledTime;
        // Purchase trackers are checked against the new snapshot. The startup status is cleared
        // because Status now reads the snapshot's notice.
        TickAnvilPurchase();
        TickRunicChestPurchase();
        ConfirmTransactionDismissal(state);
        _startupStatus = null;
        // The floor menu closes when the player has joined a run outside the shared hub, or when a
        // gate for them has just opened.
        if (_window == "floors" && (state.membership != 0 && !state.sharedHub || gateJustOpened)) Close(false);
        // Transfers are dropped when the run changes or the membership no longer fits: 1 or 2 for
        // arena, 3 for shop.
        if (_transfer?.kind == "arena" && (state.run != _transfer.run || state.membership != 1 && state.membership != 2)) _transfer = null;
        if (_transfer?.kind == "shop" && (state.run != _transfer.run || state.membership != 3)) _transfer = null;
        _world.Build(state.stone, state.arena, state.shop, state.legacyShop, state.entrancePlaced);
        _world.SetEntrance(state.gatePosition, state.gateYaw);
        _world.SelectSlot(state.slot, state.completedFloor);
        // The shared hub takes precedence over the run layout. Membership 3 requests the layout in
        // its shop form, and an active preparation also loads its own slot and floor.
        if (state.sharedHub) _world.RequestSharedHub();
        else if (state.membership != 0) _world.RequestLayout(state.slot, state.completedFloor, state.membership == 3);
        if (state.preparation.Length > 0) _world.RequestLayout(state.preparingSlot, state.preparingFloor, false);
        // The second gate opens only for membership 3 at phase 3 outside the shared hub. The third
        // opens for membership 5 at phase 3.
        _world.SetGates(state.gateOpen, !state.sharedHub && state.membership == 3 && state.phase == 3, state.membership == 5 && state.phase == 3);
        Player player = Player.m_localPlayer;
        // World updates above run even without a local player; only the player-specific steps
        // below need one.
        if (player == null) return;
        // Guest layouts are released only when the player is fully idle: no membership,
        // preparation, payment, stone, open gate, transfer or return marker.
        _world.ReleaseGuestLayoutsOutside(state.membership == 0 && state.preparation.Length == 0 && !state.paymentPending && !state.stoneOwned && !state.gateOpen && _transfer == null && !player.m_customData.ContainsKey(ReturnKey));
        // With no membership and the player back within 10 m of the return point, the floor return
        // is completed.
        if (state.membership == 0 && BeyondPlugin.Instance?.Runtime?.Realm?.HasMarker != true &&
            !RiftVisitMarker.Has(player) && !player.IsTeleporting() &&
            TryReturnPoint(player, out var floorReturn) &&
            Vector3.Distance(player.transform.position, floorReturn) < 10) CompleteFloorReturn(player);
        // A return transfer ends once the player has arrived within 10 m of its destination and
        // character operations are ready.
        if (state.membership == 0 && ServerCharacterOperations.Ready(player) &&
            !player.IsTeleporting() && _transfer?.kind == "return" &&
            Vector3.Distance(player.transform.position, _transfer.position) < 10) _transfer = null;
        Shop.Update(state);
    }
    public void Order(TrialOrder order)
    {
        Player player = Player.m_localPlayer; if (player == null) return;
        bool host = ServerCharacterOperations.LocalAuthority(player);
        // Dismissal orders come first. After that, orders are dropped while a dismissal request is
        // pending or when they predate the local dismissal point. A client without a loaded
        // account skips the age check.
        if (HandleDismissalOrder(order)) return;
        if (_dismissalRequest.Length != 0 || (host ? order.dismissedBefore < CharacterSave.Get(player).dismissedBefore :
            CharacterSave.TryGetLoadedAccount(player, out var account) && order.dismissedBefore < account.dismissedBefore)) return;
        if (order.kind == "floorboundary") { BoundaryReturn(player, order); return; }
        if (HandleSharedHubOrder(order)) return;
        if (HandleCharacterOrder(order)) return;
        if (BankInventory.Handle(order, _state, request => _network.Request(CharacterRequest.WithCharacter(request)))) return;
        // Commerce replies are sent only after durability. A confirmation finishes the shop, anvil
        // and runic chest purchases as successful, and a declined result ends anvil and chest
        // purchases unsuccessfully.
        if (CommerceOwner.Handle(order, _state, request =>
        {
            ServerCharacterOperations.AfterDurable(() =>
            {
                if (request.kind == "commerceconfirmed") { Shop.PurchaseFinished(request.transaction); EndAnvilPurchase(request.transaction, true, ""); EndRunicChestPurchase(request.transaction, true, ""); }
                if (request.kind == "commerceresult" && request.result == "declined") { EndAnvilPurchase(request.transaction, false, ""); EndRunicChestPurchase(request.transaction, false, ""); }
                _network.Request(CharacterRequest.WithCharacter(request));
            });
        })) return;
        // purchaseend finishes all three purchase trackers as unsuccessful and passes on the
        // server's message.
        if (order.kind == "purchaseend") { Shop.PurchaseFinished(order.transaction); EndAnvilPurchase(order.transaction, false, order.message); EndRunicChestPurchase(order.transaction, false, order.message); return; }
        if (order.kind == "openstone")
        {
            // The floor menu opens only if the player asked for it earlier and has no membership;
            // the request flag is cleared when it is used.
            if (_wantStoneMenu && _state?.membership == 0) { _wantStoneMenu = false; _message = "Choose a floor."; Open("floors"); }
            return;
        }
        // The notice is always stored. It is shown centered unless DeferOdinReady accepts its
        // English text.
        if (order.kind == "notice") { _message = order.message; if (BeyondPlugin.Instance?.Runtime?.DeferOdinReady(L.English(order.message)) != true) player.Message(MessageHud.MessageType.Center, L.Resolve(order.message)); return; }
        if (order.kind == "arena" || order.kind == "shop" || order.kind == "return")
        {
            // Only clients skip transfers while dead, teleporting or in a cutscene; the host
            // proceeds.
            if (!host && (player.IsDead() || player.IsTeleporting() || player.InCutscene())) return;
            if (RiftVisitMarker.Has(player) || BeyondPlugin.Instance?.RiftWalk?.BusyLocal == true) return;
            // Arena and shop orders must carry the snapshot's current support token as their
            // preparation. Return orders are exempt.
            if (order.kind != "return" && (_state == null || order.preparation != _state.supportToken)) return;
            // A repeat of the transfer already pending, with the same kind, run and preparation,
            // is ignored.
            if (_transfer?.kind == order.kind && _transfer.run == order.run && _transfer.preparation == order.preparation) return;
            if (order.kind == "shop" && (_state == null || _state.run != order.run || _state.membership != 3)) return;
            // A shop order is skipped when this run's shop was already restored and the player is
            // standing in the shop.
            if (order.kind == "shop" && _restoredRun == order.run && _world.IsShop(player.transform.position)) return;
            if (host) Close(true);
            // A return needs an existing marker or membership 4. An existing marker for a
            // different run blocks it.
            if (order.kind == "return" && !player.m_customData.ContainsKey(ReturnKey) && _state?.membership != 4) return;
            if (order.kind == "return" && player.m_customData.TryGetValue(ReturnKey, out var existingRaw) &&
                JsonUtility.FromJson<ReturnMarker>(existingRaw).run != order.run) return;
            if (order.kind == "arena")
            {
                // Arena entry requires the ordered run, membership 1 or 2, and phase 0, 1 or 2.
                if (_state == null || _state.run != order.run || (_state.membership != 1 && _state.membership != 2 || (_state.phase != 0 && _state.phase != 1 && _state.phase != 2))) return;
                if (!order.hasReturnPosition || !ValidEntryOrigin(order.returnPosition)) return;
                // Persist the hub-only observer's checkpoint before combat.
                if (host) PrepareHubCombatMarker(order);
                // An existing marker must belong to this run and have an origin within 0.1 m of
                // the ordered return position. Otherwise the order is refused, so an older origin
                // is never overwritten.
                bool hadReturn = player.m_customData.TryGetValue(ReturnKey, out var raw);
                if (hadReturn)
                {
                    var marker = JsonUtility.FromJson<ReturnMarker>(raw);
                    if (marker == null || marker.run != order.run || !ValidEntryOrigin(marker.origin) ||
                        Vector3.Distance(marker.origin, order.returnPosition) > .1f) return;
                }
                // Only clients check a visit chain in its hub phase, which must validate the
                // combat start.
                bool chainHasHub = !host && VisitChainMarker.TryRead(player, out var currentChain) && currentChain.Phase == "hub";
                if (chainHasHub) VisitChainMarker.ValidateBeginCombat(player, order.run, order.returnPosition);
                // The host writes a marker only when none exists, then saves a bank checkpoint.
                if (host)
                {
                    if (!hadReturn) player.m_customData[ReturnKey] = JsonUtility.ToJson(new ReturnMarker { run = order.run, origin = order.returnPosition });
                    BankCharacterCheckpoint.Save(player);
                }
                else if (!ServerCharacterOperations.Required || !hadReturn || chainHasHub)
                {
                    // Wait for a chain-with-recovery or native character checkpoint.
                    if (ServerCharacterOperations.Defer(player, "floor-entry-marker", delegate { Order(order); })) return;
                    PrepareHubCombatMarker(order);
                    if (!hadReturn) player.m_customData[ReturnKey] = JsonUtility.ToJson(new ReturnMarker { run = order.run, origin = order.returnPosition });
                    BankCharacterCheckpoint.Save(player);
                }
            }
            // The host adopts the destination immediately and resets _nextTransfer to 0.
            if (host) { _transfer = order; _nextTransfer = 0; }
            else
            {
                Close(true);
                // Retain the destination until its host fence followed the
                // committed mutation.
                ServerCharacterOperations.AfterDurable(() =>
                {
                    // The order is checked again at durability time because snapshots may have
                    // changed meanwhile.
                    if (TransferCurrent(player, order)) { _transfer = order; _nextTransfer = 0; }
                });
            }
        }
    }
    /// <summary>
    /// A return transfer is current when the stored marker has the same run and an origin within
    /// 0.1 m of order.position. Without a marker, membership 4 with the same run is enough. Arena
    /// and shop transfers also need the current support token.
    /// </summary>
    private bool TransferCurrent(Player player, TrialOrder order)
    {
        if (player != Player.m_localPlayer || RiftVisitMarker.Has(player) || BeyondPlugin.Instance?.RiftWalk?.BusyLocal == true) return false;
        if (order.kind == "return")
        {
            if (player.m_customData.TryGetValue(ReturnKey, out var raw))
            {
                var marker = JsonUtility.FromJson<ReturnMarker>(raw);
                return marker != null && marker.run == order.run &&
                    ValidEntryOrigin(marker.origin) && Vector3.Distance(marker.origin, order.position) < .1f;
            }
            return _state?.membership == 4 && _state.run == order.run;
        }
        if (_state == null || _state.run != order.run || _state.supportToken != order.preparation) return false;
        if (order.kind == "shop") return _state.membership == 3;
        return order.kind == "arena" &&
            (_state.membership == 1 || _state.membership == 2) &&
            (_state.phase == 0 || _state.phase == 1 || _state.phase == 2);
    }
    /// <summary>
    /// Runs only for the local player with no membership, a native return marker, and no rift or
    /// realm marker. The player must be free to act, and a 3-second throttle must have expired.
    /// </summary>
    private void CompleteFloorReturn(Player player)
    {
        if (player != Player.m_localPlayer || (_state?.membership != 0 || !player.m_customData.TryGetValue(ReturnKey, out var raw) ||
            RiftVisitMarker.Has(player) || BeyondPlugin.Instance?.Runtime?.Realm?.HasMarker == true ||
            player.IsTeleporting() || player.IsDead() || player.InCutscene() ||
            Time.unscaledTime < _nextFloorReturnCheckpoint)) return;
        var marker = JsonUtility.FromJson<ReturnMarker>(raw);
        if (marker == null || string.IsNullOrEmpty(marker.run) || !ValidEntryOrigin(marker.origin) ||
            Vector3.Distance(player.transform.position, marker.origin) >= 10f) return;
        bool host = ServerCharacterOperations.LocalAuthority(player);
        // Clients defer. If Defer declines, they continue immediately like the host.
        if (!host && ServerCharacterOperations.Defer(player, "floor-return-checkpoint", delegate { CompleteFloorReturn(player); })) return;
        // The throttle is set before repair and saving, so a retry waits 3 seconds even when Save
        // throws.
        _nextFloorReturnCheckpoint = Time.unscaledTime + 3;
        BeyondEquipmentRepair.TryRepair(player, "floor return");
        // The marker is removed before Save so that the saved data excludes it. If Save throws,
        // the marker is put back in memory and the exception rethrown.
        player.m_customData.Remove(ReturnKey);
        try
        {
            Save();
        }
        catch
        {
            player.m_customData[ReturnKey] = raw;
            throw;
        }
        if (host) { if (_transfer?.kind == "return") _transfer = null; }
        else ServerCharacterOperations.AfterDurable(() => { if (_transfer?.kind == "return") _transfer = null; });
    }
    private void RestoreFloorBoss(Player player, TrialState completed)
    {
        // Acts only while the completed snapshot is still current, at most once per run, and for a
        // live local player who is not teleporting.
        if (_state != completed || completed.run == _bossRestoredRun ||
            player != Player.m_localPlayer || player.IsDead() || player.IsTeleporting()) return;
        // Unlike CompleteFloorReturn, Defer is called here without a host check.
        if (ServerCharacterOperations.Defer(player, "floor-boss-restoration", delegate { RestoreFloorBoss(player, completed); })) return;
        // The run is marked before the restoration and repair steps run.
        _bossRestoredRun = completed.run;
        SurvivorRestoration.Apply(player);
        BeyondEquipmentRepair.TryRepair(player, "floor boss trader portal opened", preserveItemIdentity: true);
    }
}
