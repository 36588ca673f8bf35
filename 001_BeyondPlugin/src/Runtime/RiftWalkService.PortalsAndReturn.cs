/*
 * Returns the local player from a Rift to the entry position stored in the visit marker. It also
 * picks the art style for published portals and tears down client Rift state once no marker keeps
 * it alive. TickNativeReturn makes at most one attempt per second: it reads the marker and either
 * finishes the return when the player already stands outdoors near the origin, or teleports them
 * there. When this client lacks local authority, the finish goes through CompleteRiftReturn, which
 * can defer. ReleaseClient resets the shared run, slot, token, phase and timer fields. The host
 * side walks the session table to answer run, outcome and payment queries, runs ordered checks in
 * AuthorizeOpening before any fee is queued, refunds sessions that closed before anyone entered,
 * and records arrivals and survivor lists.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Logging;
using Beyond.Core;
using Beyond.Plugin.Integration;
using Beyond.Plugin.World;
using UnityEngine;
namespace Beyond.Plugin.Runtime;
internal sealed partial class RiftWalkService : IDisposable
{
    /// <summary>
    /// Does nothing when a game singleton is missing, the one-second throttle has not elapsed, or
    /// NativeMarkerReturnRules does not request a return for the current phase and host
    /// availability.
    /// </summary>
    private void TickNativeReturn(bool hostUnavailable)
    {
        Player player = Player.m_localPlayer;
        var net = ZNet.instance?.GetWorld();
        if (player == null
            || net == null
            || ZNetScene.instance == null
            || ZRoutedRpc.instance == null
            || Now < _nextNativeReturn
            || !NativeMarkerReturnRules.Requested(_phase, hostUnavailable, Inside))
        {
            return;
        }
        // The throttle is set before the try block, so an attempt that throws is also retried at
        // most once per second rather than every frame.
        _nextNativeReturn = Now + 1d;
        try
        {
            // With no readable marker, a marker that still exists shows its rejection reason as
            // status. If no marker exists, a client still in the return phase is released, since
            // there is nothing left to return to.
            if (!RiftVisitMarker.TryRead(player, out var authoritativeRecord, out var recordRejection))
            {
                if (HasMarker)
                {
                    _status = recordRejection;
                }
                else if (_phase == "return")
                {
                    ReleaseClient(false);
                }
                return;
            }
            // Local authority decides below whether the marker is cleared here directly or the
            // finish goes through CompleteRiftReturn and its deferral.
            bool local = ServerCharacterOperations.LocalAuthority(player);
            if (!NativeMarkerReturnRules.CanContinue(
                authoritativeRecord.World, authoritativeRecord.Character,
                World, player.GetPlayerID(), Game.instance?.GetPlayerProfile()?.GetPlayerID() ?? 0L,
                player == Player.m_localPlayer, !player.IsDead(), player.IsTeleporting() || player.InCutscene(),
                local, ServerCharacterOperations.Ready(player)))
            {
                return;
            }
            // A marker from another run or slot empties the cached token and hash. Because the
            // token is then empty, the later "returned" request is skipped.
            if (_run != authoritativeRecord.Run || _slot != authoritativeRecord.Slot)
            {
                _token = _hash = "";
                _run = authoritativeRecord.Run;
                _slot = authoritativeRecord.Slot;
            }
            _phase = "return";
            // Arrival test is outdoors and strictly under 10 units from the marker origin. For
            // example, a player 9.5 units away finishes here, while one exactly 10 units away is
            // teleported again.
            if (Outdoor(player.transform.position)
                && Vector3.Distance(player.transform.position, authoritativeRecord.Origin) < 10f)
            {
                if (local)
                {
                    // Repair happens only while the host is reachable and the visit is not a quest
                    // preview.
                    if (!hostUnavailable && authoritativeRecord.QuestPreview == 0)
                    {
                        BeyondEquipmentRepair.TryRepair(player, "Rift return", quiet: false);
                    }
                    // ReleaseClient returns early whenever HasMarker is true, so the marker is
                    // cleared before it is called.
                    RiftVisitMarker.Clear(player, authoritativeRecord.Run);
                    if (_token.Length > 0)
                    {
                        Request(Local("returned"));
                    }
                    ReleaseClient(false);
                    _status = authoritativeRecord.QuestPreview > 0
                        ? L.Wire("Returned to your entry position. Quest belongings are preserved.")
                        : L.Wire("Returned to your entry position; dropped gear holds cleanup, while other loose items are cleared.");
                }
                else
                {
                    // Without local authority the clear and release go through CompleteRiftReturn,
                    // which repeats the position checks itself. Repair is requested only when the
                    // host is available.
                    CompleteRiftReturn(
                        player,
                        authoritativeRecord.Run,
                        !hostUnavailable);
                }
                return;
            }
            // While inside a scene that is not ready, a 20 by 2 by 20 cube is placed with its
            // centre 1.2 units below the player, so its top face sits 0.2 units under their feet.
            // It is created at most once, because of the null check, and is destroyed by
            // ReleaseClient.
            if (Inside && !LocalReady && _recoveryPad == null)
            {
                try
                {
                    _recoveryPad = GameObject.CreatePrimitive(PrimitiveType.Cube);
                    _recoveryPad.name = "Beyond temporary Rift return support";
                    _recoveryPad.transform.position = player.transform.position - Vector3.up * 1.2f;
                    _recoveryPad.transform.localScale = new Vector3(20f, 2f, 20f);
                    // Only the renderer is removed; the primitive's collider remains, so the pad
                    // is invisible but solid.
                    UnityEngine.Object.Destroy(_recoveryPad.GetComponent<MeshRenderer>());
                }
                catch (Exception error)
                {
                    LogNativeReturnFailure("Temporary return support unavailable; native return continues.", error);
                }
            }
            // returning is true here, so on a client without authority Teleport requires the
            // return phase and a target within 0.01 of the marker origin.
            Teleport(player, authoritativeRecord.Origin, authoritativeRecord.Yaw, true);
        }
        catch (Exception error)
        {
            // The marker is not touched on failure, so the next throttled attempt retries the same
            // return.
            LogNativeReturnFailure("Native Rift return will retry; exact marker retained.", error);
        }
    }
    /// <summary>
    /// Allows one warning per 10 seconds. Warnings raised inside that window are dropped, not
    /// queued.
    /// </summary>
    private void LogNativeReturnFailure(string text, Exception error)
    {
        if (Now < _nativeReturnLogAt) return;
        _nativeReturnLogAt = Now + 10d;
        _log.LogWarning($"{text} {error.GetBaseException().Message}");
    }
    /// <summary>
    /// Ordinary art maps to the empowered style and corrupted art to the corrupted one. Any other
    /// kind, or a snapshot with no art, falls back to the plain tear.
    /// </summary>
    private static RiftPortalStyle EmpoweredPortalStyle(EmpoweredRiftSnapshot snapshot)
        => EmpoweredPortalArt.ForSnapshot(snapshot) is { } art
            ? art switch
            {
                EmpoweredPortalKind.Ordinary => RiftPortalStyle.Empowered,
                EmpoweredPortalKind.Corrupted => RiftPortalStyle.CorruptedEmpowered,
                _ => RiftPortalStyle.Tear
            }
            : RiftPortalStyle.Tear;
    /// <summary>
    /// Quest previews always get the quest style. Otherwise the packet's tablet must pass the hash
    /// digest check, restore, belong to this run and world, pass the settings digest check and
    /// decode; any failure yields the plain tear.
    /// </summary>
    private static RiftPortalStyle PublishedPortalStyle(RiftWalkPacket packet)
    {
        if (packet.questPreview > 0)
        {
            return RiftPortalStyle.QuestMine;
        }
        if (packet.tablet is null
            || !RecreationCommit.Digest(packet.hash)
            || !EmpoweredRiftSnapshot.TryRestore(
                packet.tablet, out EmpoweredRiftSnapshot snapshot, out string _)
            || snapshot.Binding.Run != packet.run
            || snapshot.Binding.World != World
            || snapshot.SettingsDigest == new string('0', 64)
            || !EmpoweredTabletRules.TryDecode(snapshot, out _, out string _))
        {
            return RiftPortalStyle.Tear;
        }
        return EmpoweredPortalStyle(snapshot);
    }
    /// <summary>
    /// Delegates to RetryablePresentation, passing the caller's retry timestamp by reference. Quest
    /// portal failures are forwarded to QuestPortalDeferred without rate limiting. Other failures
    /// log at most one warning per 10 seconds.
    /// </summary>
    private RiftWalkPortal CreateClientPortal(
        Vector3 position, float yaw, string title, Action interact,
        RiftPortalStyle style, ref double retryAt)
        => RetryablePresentation.Create(Now, ref retryAt,
            () => new RiftWalkPortal(null, position, yaw, title, interact, style),
            error =>
            {
                if (style == RiftPortalStyle.QuestMine)
                {
                    QuestPortalDeferred(error.GetBaseException().Message);
                    return;
                }
                if (Now < _portalFailureLogAt) return;
                _portalFailureLogAt = Now + 10d;
                _log.LogWarning(
                    $"Rift portal art deferred; native return remains available: {error.GetBaseException().Message}");
            });
    /// <summary>
    /// An escape needs the cached run and token, the inside phase, a marker, a living player who is
    /// not teleporting within 6 units of the exit portal, and, for endless runs, room 0 ready and
    /// not retiring. Any mismatch returns guidance text and changes nothing.
    /// </summary>
    private string UseEntryEscape(string run, string token)
    {
        var player = Player.m_localPlayer;
        if (run != _run || token != _token || _phase != "inside" || !HasMarker || !Inside || _exitPortal == null
            || player == null || player.IsDead() || player.IsTeleporting()
            || Vector3.Distance(player.transform.position, _exitPortal.Position) > 6f
            || (_endlessLocal != null && (!_endlessLocal.RoomReady(0) || _endlessLocal.RoomRetiring(0))))
        {
            return CurrentQuestPreview > 0
                ? L.Wire("Use the quest return portal while alive and close enough in the supported arrival area.")
                : L.Wire("Use the return tear while alive and close enough in the supported arrival room. Leave Rift is available in Beyond.");
        }
        if (CurrentQuestPreview > 0)
        {
            // A quest escape is refused while other UI or the passive tree window is open, or
            // while QuestAltarService reports Busy.
            if (MenuInput.OtherUi || PassiveTree.UI.TreeWindow.IsOpen || QuestAltarService.Busy)
            {
                return L.Wire("Finish the current item restoration and close other menus before using the quest portal.");
            }
            Request(Local("questescape"));
            return L.Wire("Using the mine return portal. Completed missions return to Elian's trader refuge.");
        }
        // Non-quest escapes take the regular Exit path, whose result text is returned.
        return Exit();
    }
    /// <summary>
    /// With local authority the teleport is direct. Otherwise character operations must be ready
    /// and the marker must match the cached run and slot. A return also needs the return phase and
    /// a target on the marker origin; travel needs the travel phase and LocalReady.
    /// </summary>
    private void Teleport(Player player, Vector3 target, float yaw, bool returning)
    {
        if (!ServerCharacterOperations.LocalAuthority(player))
        {
            if (!ServerCharacterOperations.Ready(player)) return;
            var authority = ReadMarker();
            if (player != Player.m_localPlayer || authority == null || authority.Run != _run
                || authority.Slot != _slot || (returning
                ? _phase != "return" || Vector3.Distance(authority.Origin, target) > .01f
                : _phase != "travel" || !LocalReady)) return;
        }
        // The travel screen shows the admission plan's rank, else the local scene plan's rank,
        // else -1. Quest previews replace it with their preview number.
        int admissionRank = (_admissionPlan ?? _localScene?.Plan)?.Request.Rank ?? -1;
        try
        {
            // The flag is raised only around TeleportTo and lowered in finally, so an exception
            // cannot leave it set.
            AuthorizedTeleport = true;
            if (player.TeleportTo(target, Quaternion.Euler(0, yaw, 0), true))
            {
                BeyondTravelScreen.Begin(
                    player,
                    returning ? "rift-return" : CurrentQuestPreview > 0 ? "quest" : "rift",
                    CurrentQuestPreview > 0 ? CurrentQuestPreview : admissionRank);
            }
        }
        finally
        {
            AuthorizedTeleport = false;
        }
    }
    /// <summary>
    /// Checks are repeated on every call because a deferred call can run after the player has
    /// moved, died or started teleporting.
    /// </summary>
    private void CompleteRiftReturn(Player player, string run, bool repair = true)
    {
        var record = ReadMarker();
        if (player != Player.m_localPlayer || record == null || record.Run != run
            || player.IsDead() || player.IsTeleporting() || !Outdoor(player.transform.position)
            || Vector3.Distance(player.transform.position, record.Origin) >= 10f)
        {
            return;
        }
        // If character operations defer, the same call with identical arguments is queued and this
        // pass stops. The later pass runs every check again.
        if (ServerCharacterOperations.Defer(player, "rift-return-checkpoint", () =>
                CompleteRiftReturn(player, run, repair)))
        {
            return;
        }
        if (repair && record.QuestPreview == 0)
        {
            BeyondEquipmentRepair.TryRepair(player, "Rift return", quiet: false);
        }
        RiftVisitMarker.Clear(player, run);
        // Release and status wait for AfterDurable and are skipped if the local player has changed
        // in the meantime.
        ServerCharacterOperations.AfterDurable(() =>
        {
            if (player != Player.m_localPlayer) return;
            if (_token.Length > 0) Request(Local("returned"));
            ReleaseClient(false);
            _status = record.QuestPreview > 0
                ? L.Wire("Returned to your entry position. Quest belongings are preserved.")
                : L.Wire("Returned to your entry position; dropped gear holds cleanup, while other loose items are cleared.");
        });
    }
    private void ReleaseClient(bool worldClosed)
    {
        // worldClosed forces a full teardown. Otherwise nothing is released while a marker exists,
        // or while the player is inside and the hub marker matches.
        if (!worldClosed && (HasMarker || (Inside && HubMarkerMatches()))) return;
        ReleaseThemeNotice();
        ReleaseBloodmistClient(worldClosed);
        ReleaseShrinesClient();
        // Occupancy is checked only when the world is still open. A scene still holding any player
        // has its lights switched off and is kept under the current run and slot; otherwise it is
        // disposed.
        if (_ownsLocalScene && _localScene != null)
        {
            bool occupied = false;
            if (!worldClosed)
                foreach (var remote in Player.GetAllPlayers())
                {
                    if (remote != null
                        && _localScene.ContainsPosition(remote.transform.position))
                    {
                        occupied = true;
                        break;
                    }
                }
            if (occupied)
            {
                _localScene.WalkingLights(null);
                _retainedScenes.Add((_run, _slot, _localScene));
            }
            else
            {
                _localScene.Dispose();
            }
        }
        ReleaseTabletChests(worldClosed);
        // Only a world close disposes every retained scene and stream and clears the loot plans.
        // Otherwise they wait for ReleaseRetained.
        if (worldClosed)
        {
            foreach (var (_, _, scene) in _retainedScenes)
            {
                scene.Dispose();
            }
            _retainedScenes.Clear();
            foreach (var (_, _, stream) in _retainedStreams)
            {
                stream.Dispose();
            }
            _retainedStreams.Clear();
            _lootPlans.Clear();
        }
        _exitPortal?.Dispose();
        _exitPortal = null;
        _exitPortalRetryAt = _questPortalLogAt = 0d;
        _questPortalFailure = "";
        ReleaseQuestPortalArt();
        ReleaseEndlessClient(worldClosed);
        ReleaseTrader();
        // Clearing run, token, phase and timers makes the next run start empty, and lets the
        // native-return throttle and both log limits fire at once.
        _localScene = null; _ownsLocalScene = false; _pendingPlan = null; _pendingPlanDeadline = 0;
        _phase = _run = _token = _hash = "";
        _clientDeadline = 0d; _nextNativeReturn = _nativeReturnLogAt = _portalFailureLogAt = 0d;
        _sourceGateCheck = null;
        _sourceGateSequence = 0L;
        _sourceGateLastClear = false;
        _sourceGateExpires = 0d;
        _sourceRiftPayment = null;
        PlayState = null;
        _paidLocal = false; _requestedQuestPreview = 0;
        _questArrivalToken = _questJoiningRun = ""; _questRecoveryVisit = false;
        // The recovery pad is destroyed here if one was created.
        if (_recoveryPad != null) UnityEngine.Object.Destroy(_recoveryPad); _recoveryPad = null;
    }
    private void DisposePortals() { foreach (var g in _gates.Values) g.Portal?.Dispose(); }
    /// <summary>
    /// Frees retained streams and scenes for one slot. With reusedSlot it frees entries of other
    /// runs; without it, entries of this run. Entries for the run the current marker names are
    /// always skipped.
    /// </summary>
    private void ReleaseRetained(int slot, string run, bool reusedSlot)
    {
        string visitedRun = HasMarker ? ReadMarker()?.Run : null;
        for (int i = _retainedStreams.Count - 1; i >= 0; i--)
        {
            var retained = _retainedStreams[i];
            if (retained.Slot != slot
                || (reusedSlot ? retained.Run == run : retained.Run != run)
                || retained.Run == visitedRun)
            {
                continue;
            }
            // A retained stream is kept while any player's position lies inside its scene.
            bool occupied = false;
            foreach (var remote in Player.GetAllPlayers())
            {
                if (remote != null
                    && retained.Scene.ContainsPosition(remote.transform.position))
                {
                    occupied = true;
                    break;
                }
            }
            if (!occupied)
            {
                retained.Scene.Dispose();
                _retainedStreams.RemoveAt(i);
            }
        }
        for (int i = _retainedScenes.Count - 1; i >= 0; i--)
        {
            var retained = _retainedScenes[i];
            if (retained.Slot != slot
                || (reusedSlot ? retained.Run == run : retained.Run != run)
                || retained.Run == visitedRun)
            {
                continue;
            }
            // A retained scene is kept while the local player stands in it, unless the player also
            // stands in a different current scene that is ready. For example, an old scene
            // overlapping a new ready one is freed.
            var visitor = Player.m_localPlayer;
            if (visitor != null
                && retained.Scene.ContainsPosition(visitor.transform.position)
                && (_localScene == null
                    || ReferenceEquals(_localScene, retained.Scene)
                    || !_localScene.Ready
                    || !_localScene.ContainsPosition(visitor.transform.position)))
            {
                continue;
            }
            retained.Scene.Dispose();
            _retainedScenes.RemoveAt(i);
        }
    }
    /// <summary>
    /// True only for a session of this run that is neither resetting nor closed without entry.
    /// </summary>
    internal bool ActiveRun(string run)
    {
        foreach (var session in _sessions.Values)
            if (session.Run == run && !session.Resetting && !session.NoEntryClosed) return true;
        return false;
    }
    internal bool CompletedOutcome(RiftOutcome outcome)
    {
        // The first session with this run decides. A content hash mismatch rejects the outcome.
        // Endless sessions accept schema 3 or 4 up to the completed boss, so ordinal 2 passes when
        // CompletedBoss is 3. Other sessions need Cleared. Runs with no session count as
        // completed.
        foreach (var session in _sessions.Values)
        {
            if (session.Run != outcome.run) continue;
            if (session.Plan?.ContentHash != outcome.hash) return false;
            if (session.Endless != null)
                return outcome.schema is 3 or 4
                    && outcome.bossOrdinal <= session.Endless.CompletedBoss;
            return session.Cleared;
        }
        return true;
    }
    /// <summary>
    /// Matches only an in-flight payment: paid and queued, not yet complete, and not closing or
    /// resetting.
    /// </summary>
    internal bool IsCurrentPayment(string id)
    {
        foreach (var session in _sessions.Values)
            if (session.Paid && session.PaymentQueued && !session.Closing && !session.Resetting
                && !session.PaymentComplete && session.Payment == id) return true;
        return false;
    }
    /// <summary>
    /// Only the first session matching run, opener and payment id is handled. The first
    /// confirmation is journaled, and a session already closing is then offered a no-entry refund.
    /// </summary>
    internal void PaymentCompleted(long peer, CommerceOperation op)
    {
        foreach (var s in _sessions.Values)
            if (s.Run == op.run && s.Opener == peer && s.Payment == op.id)
            {
                if (!s.PaymentComplete)
                {
                    s.Journal?.Append("payment-confirmed", new { op.id, op.amount, op.bankPart, op.carriedPart });
                    s.PaymentComplete = true;
                }
                if (s.Closing) RefundNoEntry(s);
                return;
            }
    }
    /// <summary>
    /// The decline is journaled before the first matching session is reset.
    /// </summary>
    internal void PaymentDeclined(CommerceOperation op)
    {
        foreach (var s in _sessions.Values)
            if (s.Run == op.run && s.Payment == op.id) { s.Journal?.Append("payment-declined", new { op.id }); BeginReset(s, "Payment declined before inventory mutation. The Rift entrance was not opened."); return; }
    }
    /// <summary>
    /// Ordered gates. Each false return either leaves the opening pending for a later call or
    /// resets the session, and the fee is requested only after every check passes. Quest recovery
    /// sessions skip payment and need only an unpaid quest preview and host readiness.
    /// </summary>
    private bool AuthorizeOpening(Session s)
    {
        if (!GatePlacementReady(s)) return false;
        if (s.QuestRecoveryOnly) return s.QuestPreview > 0 && !s.Paid
            && s.Endless == null && HostReady(s);
        PrepareTabletChestSupport(EmpoweredTabletRules.Aggregate(
            s.Plan?.Request.Empowered, EmpoweredTabletStat.ChestClusterSize));
        if (!TabletReady(s)) return false;
        if (s.QuestPreview > 0) return PrepareQuestCombat(s);
        // These pre-payment checks run only until the payment is queued, so later changes to
        // difficulty, modifiers or progression do not cancel a queued payment.
        if (!s.PaymentQueued && !PovAdapter.DifficultyEnabled)
        { BeginReset(s, "Rift opening cancelled before payment: enable PathOfValheiman's difficulty system."); return false; }
        // Unpaid sessions open here without any commerce or loot validation.
        if (!s.Paid) return true;
        int admissionRank = AdmissionTier(s.Plan.Request);
        if (!s.PaymentQueued && !PovAdapter.ModifiersAllowRift(
            s.Plan.Request.Rank, out string modifierReason))
        { BeginReset(s, modifierReason + " No coins were charged."); return false; }
        if (!s.PaymentQueued && !ServerBossProgression.AllowsRift(
            BeyondPlugin.Instance?.Runtime?.CharacterBossTier(s.Opener,
                s.Members[s.Opener].Character) ?? 0, admissionRank,
            BeyondPlugin.Instance?.Runtime?.CharacterYagluth(s.Opener,
                s.Members[s.Opener].Character) == true,
            _settings.LockFloorsBehindBossProgression.Value))
        { BeginReset(s, "Rift opening cancelled before payment: defeat " + ServerBossProgression
            .RiftBossRequirement(admissionRank) + " with this character first."); return false; }
        if (!s.PaymentQueued && BeyondPlugin.Instance?.Runtime?.RiftTierAllowed(
            s.Opener, admissionRank) != true)
        { BeginReset(s, "Rift opening cancelled before payment: the opener's current character progression or account is no longer ready."); return false; }
        if (s.Endless != null)
        {
            try
            {
                if (!PrepareEndlessCombat(s)) return false;
            }
            catch (Exception error)
            {
                // The reset message depends on whether payment had already been queued when
                // preparation threw.
                bool original = !s.PaymentQueued;
                _log.LogWarning("Continuous Rift encounter preparation cancelled "
                    + (original ? "before payment" : "after payment authorization")
                    + "; run=" + s.Run + "; " + error.GetBaseException().Message);
                BeginReset(s, original
                    ? "Rift encounter preparation failed before payment. No coins were charged. Details are in the log."
                    : "Rift encounter preparation failed. Entry payment keeps its normal recovery checks. Details are in the log.");
                return false;
            }
        }
        if (s.Endless == null && HostReady(s)
            && s.Plan != null && s.Journal != null)
        {
            // The director is created once through ??= and then reused. Tablet baselines win over
            // scaling snapshots from settings, and XP scaling uses rank 1 when no tablet XP
            // baseline exists.
            s.Combat ??= new RiftCombatDirector(s.Run, s.Slot, s.Plan, s.Scene,
                s.TabletBaseline is { } floorBaseline
                    ? floorBaseline
                    : _settings.SnapshotRiftScaling(s.Plan.Request.Rank,
                        s.Plan.Request.BalanceRule, s.Difficulty),
                s.TabletXpBaseline is { } xpBaseline
                    ? xpBaseline
                    : _settings.SnapshotRiftScaling(1,
                        s.Plan.Request.BalanceRule, s.Difficulty), s.Journal);
            // Unfinished navigation returns false so a later call retries with the same director.
            if (!s.Combat.PrepareNavigation())
            {
                _status = L.Wire("Preparing initial Rift encounter routes before payment.");
                return false;
            }
        }
        try
        {
            if (s.Endless == null)
            {
                RiftLootBridge.Validate();
            }
            if (s.Endless == null && s.Plan != null)
            {
                // Reward validation waits until the opener is present here with the same character
                // as the session member.
                if (!s.Members.TryGetValue(s.Opener, out var authorizedPayer)
                    || !PlayerFor(s.Opener, out long authorizedCharacter,
                        out _, out bool authorizedHere)
                    || authorizedCharacter != authorizedPayer.Character
                    || !authorizedHere)
                {
                    _status = L.Wire(
                        "Waiting for the Rift payer before validating rune rewards. No fee has been requested.");
                    return false;
                }
                // A missing encounter plan throws inside the try and resets the session before any
                // fee.
                RecreationBossRewards.Validate(s.Plan, s.Encounters
                    ?? throw new InvalidOperationException(
                        "The Rift encounter reward plan is unavailable before payment."));
                MirrorBossRewards.Validate(s.Plan, s.Encounters
                    ?? throw new InvalidOperationException(
                        "The Rift encounter reward plan is unavailable before payment."));
            }
        }
        catch (Exception error)
        {
            BeginReset(s, "Rift loot support is unavailable before payment: "
                + error.GetBaseException().Message);
            return false;
        }
        // A completed payment opens immediately without queueing again.
        if (s.PaymentComplete) return true;
        if (!s.PaymentQueued)
        {
            // A fresh payment id is created and journaled once. Later calls reuse it, so repeated
            // queueing refers to the same operation.
            s.Payment = Guid.NewGuid().ToString("N");
            s.Journal.Append("payment-requested", new {
                s.Payment, amount = EntryPriceRules.RiftCoins(s.Plan.Request.Rank,
                    s.Plan.Request.BalanceRule, s.Plan.Request.EntryRule) });
            s.PaymentQueued = true;
        }
        // The source "rift:entry:" plus the run is the exact value RefundNoEntry later requires.
        var op = BeyondPlugin.Instance?.Runtime?.QueueRiftCommerce(
            s.Opener, "entry", EntryPriceRules.RiftCoins(s.Plan.Request.Rank,
                s.Plan.Request.BalanceRule, s.Plan.Request.EntryRule),
            s.Run, "rift:entry:" + s.Run, s.Payment);
        if (op == null) { _status = L.Wire("Rift geometry ready; waiting for authenticated bank/account recovery before payment."); return false; }
        // An operation that is already done is confirmed now, so this same call can open the
        // entrance.
        if (op.state == "done") PaymentCompleted(s.Opener, op);
        _status = s.PaymentComplete ? L.Wire("Rift payment confirmed; opening entrance.")
            : L.Wire("Rift geometry ready; confirming the {0}-coin bank-first payment.", EntryPriceRules.RiftCoins(s.Plan.Request.Rank, s.Plan.Request.BalanceRule, s.Plan.Request.EntryRule).ToString("N0"));
        return s.PaymentComplete;
    }
    private void RefundNoEntry(Session s)
    {
        // A refund needs a session that closed without entry, was never entered and was not
        // abandoned by its owner. The stored entry operation must also be done, valid, and match
        // world, floor 20, payment id, source, run and the opener's current character.
        if (s.OwnerAbandoned || !s.NoEntryClosed || s.EverEntered) return;
        var runtime = BeyondPlugin.Instance?.Runtime; var op = runtime?.FindRiftCommerce(s.Run, "entry");
        if (op?.state != "done" || !op.Valid || op.kind != "entry" || op.world != World || op.floor != 20
            || op.id != s.Payment || op.source != "rift:entry:" + s.Run || op.run != s.Run
            || !PlayerFor(s.Opener, out long character, out var _, out bool _) || character.ToString(CultureInfo.InvariantCulture) != op.character) return;
        // The refund repeats the entry's bank and carried split.
        runtime.QueueRiftCommerce(s.Opener, "refund", op.amount, s.Run, "rift:refund:" + s.Run, "", op.bankPart, op.carriedPart);
    }
    /// <summary>
    /// Entry is allowed outdoors, or inside the shared trader hub space for peers that IsHubPeer
    /// accepts.
    /// </summary>
    private static bool EntryLocation(long peer, Vector3 p)
        => Outdoor(p) || (BeyondPlugin.Instance?.Runtime?.IsHubPeer(peer) == true && SharedTraderHubSpace.Contains(p));
    /// <summary>
    /// Quest recovery keeps the existing origin. A hub launch origin wins and sets FromHub. A
    /// physical position is stored only when FromHub is false, so an earlier hub origin is never
    /// overwritten.
    /// </summary>
    private static void CaptureOrigin(Member m, Vector3 physical)
    {
        if (m.QuestRecovery)
        {
            return;
        }
        if (BeyondPlugin.Instance?.Runtime?.TryHubLaunchOrigin(m.Peer, out var hubOrigin) == true)
        {
            m.Origin = hubOrigin; m.FromHub = true; return;
        }
        if (!m.FromHub) m.Origin = physical;
    }
    private void ObserveArrival(Session s, Member m)
    {
        // The inside-phase guard makes repeated observations for the same member do nothing.
        if (m.Phase == "inside") return;
        TabletEntered(s);
        s.Journal?.Append("entered", new { m.Character, m.Peer, m.Participant });
        m.Phase = "inside"; m.Arrived = true; m.Deadline = 0; s.EverEntered = true; QuestArrived(s, m);
        if (m.FromHub) BeyondPlugin.Instance?.Runtime?.CompleteHubDeparture(m.Peer, s.Run);
    }
    /// <summary>
    /// Marks the first physical entry when the member's character stands inside the host area, even
    /// before arrival is observed. It leaves the member's phase unchanged.
    /// </summary>
    private void ObservePhysicalEntry(Session s, Member m)
    {
        if (s.EverEntered || !PlayerFor(m.Peer, out long character, out var position, out bool visible)
            || character != m.Character || !HostContains(s, position)) return;
        TabletEntered(s);
        s.Journal?.Append("entered", new {
            m.Character, m.Peer, m.Participant, via = "physical-before-return" });
        s.EverEntered = true;
    }
    /// <summary>
    /// Counts eligible members inside the host area whose character matches, who are visible, and
    /// whom RevivalService reports as a fighter.
    /// </summary>
    private List<(long Character, Vector3 Position)> Survivors(Session s)
    {
        var values = new List<(long, Vector3)>();
        foreach (var m in s.Members.Values)
            if (m.Eligible && m.Phase == "inside" && PlayerFor(m.Peer, out var actual, out var pos, out var visible) && actual == m.Character && visible
                && RevivalService.Fighter(s.Run, actual) && HostContains(s, pos)) values.Add((actual, pos));
        return values;
    }

    /// <summary>
    /// Unlike Survivors, invisible members still count if RevivalService reports them downed.
    /// Eliminated characters are always excluded.
    /// </summary>
    private List<(long Character, Vector3 Position)> EligibleSurvivors(Session s)
    {
        var survivors = new List<(long Character, Vector3 Position)>();
        foreach (var member in s.Members.Values)
        {
            if (member.Eligible && member.Phase == "inside" && PlayerFor(
                    member.Peer, out long character, out Vector3 position, out bool visible)
                && character == member.Character && (visible
                    || RevivalService.IsDowned(s.Run, character))
                && !RevivalService.IsEliminated(s.Run, character) && HostContains(s, position))
            {
                survivors.Add((character, position));
            }
        }
        return survivors;
    }
}
