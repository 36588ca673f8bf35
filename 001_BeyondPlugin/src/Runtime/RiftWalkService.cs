/*
 * Keeps the per-run state of a Rift walk and, here, publishes it to revival and external API
 * callers and runs the Bloodmist Heart offers of combat Rifts. A boss clear or the developer
 * command rolls or forces an offer, journals it, and queues a placement per run.
 * StepBloodmistPlacements then tries ground candidates a few at a time until
 * FinishBloodmistPlacement journals the result and turns it into a live offer or drops it. Live
 * offers are capped at eight, keyed by boss checkpoint. Every change bumps BloodmistRevision, and
 * BloodmistSnapshot reports offers only for rooms that are loaded and not retiring.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Beyond.Core;
using Beyond.Plugin.World;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
namespace Beyond.Plugin.Runtime
{
    internal sealed partial class RiftWalkService : IDisposable
    {
        RiftBloodmistPresentation _bloodmistPresentation;
        /// <summary>
        /// Read by BloodmistVisible together with _bloodmistClientRun, so the client flag only
        /// counts while it belongs to the current run.
        /// </summary>
        bool _bloodmistClientActive;
        bool _bloodmistAnnounce;
        long _restoredTraderCharacter;
        RiftWalkPortal _exitPortal;
        double _exitPortalRetryAt;
        double _questPortalLogAt;
        RiftWalkPacket _pendingPlan;
        double _pendingPlanDeadline;
        RiftNativeScene _localScene;
        bool _ownsLocalScene;
        int _slot;
        int _participant;
        double _clientDeadline;
        double _nextClient;
        double _nextNativeReturn;
        double _nativeReturnLogAt;
        double _portalFailureLogAt;
        GameObject _recoveryPad;
        bool _paidLocal;
        readonly BeyondSettings _settings;
        readonly ManualLogSource _log;
        /// <summary>
        /// Scene the service was bound to; ApiVisit and ForceBloodmistHeart compare it with
        /// ZNetScene.instance and refuse to act once the live scene is a different one.
        /// </summary>
        ZNetScene _world;
        RiftWalkReset _reset;
        RiftOutcomeStore _outcomes;
        double _nextOutcome;
        double _nextHost;
        bool _disposed;
        int _requestedQuestPreview;
        const string TabletReservation = "mellarel.beyond.tablet.reservation";
        const string TabletOperation = "mellarel.beyond.tablet.operation";
        const string TabletHead = "mellarel.beyond.tablet.head";
        const string TabletPending = "mellarel.beyond.tablet.pending";
        EmpoweredTabletStore _tablets;
        double _nextTablet;
        int _tabletHostCursor;
        int _tabletPendingCursor;
        Player _tabletHeadOwner;
        Player _tabletPendingDirty;
        Player _tabletRefusalOwner;
        long _tabletRefusalWorld;
        double _tabletRefusalAt;
        int _tabletTreasureClientCount;
        const int MaximumTabletChestItems = 16;
        const int MaximumTabletChestItemBytes = 16384;
        bool _openingEndless;
        RiftNativeStreamScene _endlessLocal;
        bool _endlessOwned;
        bool _endlessInitialReady;
        uint _endlessSeed;
        EndlessRiftStreamPlan _endlessWindow;
        long _endlessGeneration;
        long _endlessWalkGeneration;
        long _endlessFront;
        long _endlessBack;
        long _endlessDropGeneration;
        long _endlessRemovedGeneration;
        long _endlessCancelledGeneration;
        double _nextEndlessDropAck;
        double _nextEndlessReady;
        bool _endlessDropAuthorized;
        bool _endlessTraderReady;
        Vector3 _endlessTraderPoint;
        RiftWalkPacket _endlessPendingWindow;
        long _endlessBossEpoch;
        RiftWalkPacket _sourceGateCheck;
        long _sourceGateSequence;
        double _sourceGateExpires;
        bool _sourceGateLastClear;
        long _hudWorld;
        long _hudCharacter;
        double _hudNext;
        bool _hudReady;
        bool _hudWarmReady;
        bool _hudRecoveryWaiting;
        double _hudNoticeUntil;
        RiftMapHud _riftMap;
        double _mapNext;
        double _mapStateSeen;
        RiftPlayState _mapState;
        QuestMapObjectiveStage _questMapStage;
        QuestGuardMapState _questGuardMap;
        double _questGuardMapSeen;
        QuestRescuePlan _questGuardMapPlan;
        /// <summary>
        /// ApiVisit reports a visit as admitted only while this plan's content hash equals _hash,
        /// and takes the reported rank from its request.
        /// </summary>
        RiftPlan _admissionPlan;
        double _nextOptionalSupport;
        Vector3 _paymentPlanOrigin;
        CommerceOperation _sourceRiftPayment;
        const string Channel = "mellarel.beyond.rift.walk.v1";
        ZRoutedRpc _rpc;
        float _nextRejectedLog;
        bool _questCageOpen;
        bool _questForgeOpen;
        bool _questMinerArrived;
        bool _questBalrogShielded;
        bool _questInteractionUsed;
        bool _questMinerFinishing;
        DeveloperQuestEntry _developerQuestEntry;
        long _mirrorReplyCharacter;
        int _mirrorReplyWeapon;
        RiftWalkPortal.QuestArtLease _questPortalArt;
        double _questPortalArtRetryAt;
        Player _questRecoveryOwner;
        PlayerProfile _questRecoveryProfile;
        ZNetScene _questRecoveryScene;
        long _questRecoveryWorld;
        QuestRecoveryEntry _questRecoveryEntry;
        double _nextQuestSync;
        long _questClientCharacter;
        bool _questRecoveryVisit;
        RiftWalkPacket _questVictoryAdmission;
        RiftWalkPacket _pendingQuestVictory;
        double _questVictoryRetry;
        bool _questVictorySaved;
        RiftShrinePresentation _shrinePresentation;
        double _nextTabletHazardSend;
        long _themeNoticeCharacter;
        double _themeNoticeUntil;
        bool _themeNoticeArrived;
        bool _themeNoticePending;
        bool _themeNoticeNext;
        bool _themeNoticeFailed;
        RiftDamageTheme _themeNoticeTheme;
        RiftWalkPortal _traderPortal;
        bool _hubDone;
        double _nextHubRequest;
        int _openerSlot;
        double _nextRewardDiagnostic;
        /// <summary>
        /// Adds one context per paid, planned session that is not closing or resetting, even when
        /// none of its members qualify as peers. The checkpoint is the completed boss for endless
        /// runs whose trader is ready, 0 for a cleared non-endless run with a ready trader, and -1
        /// otherwise.
        /// </summary>
        internal void AppendRevivalContexts(List<RevivalContext> contexts)
        {
            foreach (var session in _sessions.Values)
            {
                if (!session.Paid || session.Plan == null || session.Closing || session.Resetting)
                    continue;
                var context = new RevivalContext
                {
                    Run = session.Run, Active = true,
                    Checkpoint = session.Endless != null
                        ? session.Endless.TraderReady ? session.Endless.CompletedBoss : -1L
                        : session.Cleared && session.TraderReady ? 0 : -1
                };
                // A member becomes a revival peer only when it is eligible and inside, its peer
                // resolves to a player, that player's character is still the member's, and the
                // position lies inside the session's host space.
                foreach (var member in session.Members.Values)
                    if (member.Eligible && member.Phase == "inside" &&
                        PlayerFor(member.Peer, out var character, out var position, out var alive) &&
                        character == member.Character && HostContains(session, position))
                        context.Peers.Add(new RevivalPeer
                        {
                            Peer = member.Peer, Character = character, Position = position,
                            Alive = alive, Token = member.Token
                        });
                contexts.Add(context);
            }
        }
        /// <summary>
        /// Both outputs are set to empty strings before any check, so callers get empty values
        /// rather than stale ones on failure.
        /// </summary>
        internal bool LocalRevivalVisit(out string run, out string token)
        {
            run = token = "";
            // Run and token must both be exactly 32 characters, the same length as the Guid "N"
            // identities made elsewhere in this class.
            if (_disposed || _phase != "inside" || _run.Length != 32 ||
                _token.Length != 32 || !Inside || !HasMarker)
                return false;
            run = _run;
            token = _token;
            return true;
        }
        /// <summary>
        /// Returns the caller's snapshot unchanged unless this service has something better to say
        /// about the local visit, then builds a replacement that keeps its availability flag.
        /// </summary>
        internal Beyond.Api.BeyondVisitSnapshot ApiVisit(Player player,
            Beyond.Api.BeyondVisitSnapshot normal)
        {
            if (_disposed || _world != ZNetScene.instance || ZNet.instance == null)
                return normal;
            var inside = Inside;
            // A snapshot that already says inside is kept when this service thinks the player is
            // outside, and an idle service outside the Rift has nothing to add.
            if (!inside && normal.IsInsideBeyond) return normal;
            if (!inside && !BusyLocal) return normal;
            // Admission also needs a recent API packet: Now must lie 0 to 12 seconds after
            // _apiPacketAt, so a packet stamped 13 seconds ago or one in the future gives
            // Unavailable.
            bool admitted = inside && (_phase == "inside" ||
                _phase == "hubrequest") && MapScoped && Now >= _apiPacketAt &&
                Now - _apiPacketAt <= 12 && _admissionPlan != null &&
                _admissionPlan.ContentHash == _hash &&
                SharedTraderHubSpace.ValidRun(_token);
            int rank = admitted ? _admissionPlan.Request.Rank : -1;
            // Phase precedence: return-type phases win over travel, travel or teleporting wins
            // over inside, and outside with a marker reads as Unavailable rather than NotVisited.
            var phase = _phase == "return" || _phase == "hubreturn" ||
                _phase == "hubcancel" ? Beyond.Api.BeyondVisitPhase.Remembered :
                player.IsTeleporting() || _phase == "travel"
                ? Beyond.Api.BeyondVisitPhase.Transition :
                inside ? (admitted ? Beyond.Api.BeyondVisitPhase.Active :
                Beyond.Api.BeyondVisitPhase.Unavailable) :
                HasMarker ? Beyond.Api.BeyondVisitPhase.Unavailable :
                Beyond.Api.BeyondVisitPhase.NotVisited;
            // Rank stays -1 and the run identity empty unless admitted, so an unadmitted visit
            // never exposes the run.
            return new Beyond.Api.BeyondVisitSnapshot(
                player.GetPlayerID(), ZNet.instance.GetWorldUID(),
                normal.IsAvailable, inside ? Beyond.Api.BeyondArea.SharedRift :
                Beyond.Api.BeyondArea.Outer, phase, admitted, -1, rank,
                PlayState?.cleared == true,
                PlayState?.bossesDefeated ?? 0,
                admitted ? _run : "");
        }
        /// <summary>
        /// True only for a living, non-teleporting local player who is inside, map-scoped and
        /// flagged active for the same run as the client.
        /// </summary>
        internal bool BloodmistVisible
        {
            get
            {
                var local = Player.m_localPlayer;
                return local != null && !local.IsDead() && !local.IsTeleporting() &&
                    _phase == "inside" && _bloodmistClientActive &&
                    _bloodmistClientRun == _run && MapScoped;
            }
        }
        /// <summary>
        /// Resolves the text through L before wrapping it in a colour tag, so the colour markup is
        /// not part of the localised text.
        /// </summary>
        static void BloodmistMessage(string text)
        {
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                "<color=#FFD447>" + L.Resolve(text) + "</color>");
        }
        /// <summary>
        /// Developer path that queues a Heart at the latest cleared boss room of the local host's
        /// own session. Each refusal returns a message for the player, and only the matching
        /// session is considered.
        /// </summary>
        internal string ForceBloodmistHeart()
        {
            var local = Player.m_localPlayer;
            if (ZNet.instance?.IsServer() != true || local == null || _world != ZNetScene.instance)
                return "Use beyond_rift_heart with devcommands as the local host in a loaded Rift.";
            if (local.IsDead() || local.IsTeleporting())
                return "Finish travel and enter the Rift alive first.";
            foreach (var session in _sessions.Values)
            {
                if (session.Members.TryGetValue(ZNet.GetUID(), out var member) &&
                    member.Character == local.GetPlayerID() &&
                    member.Phase == "inside" && member.Ready && member.Eligible &&
                    HostContains(session, local.transform.position))
                {
                    // Only paid sessions with an endless stream, a plan and a journal qualify,
                    // which excludes non-combat runs.
                    if (!session.Paid || session.Endless?.Stream == null ||
                        session.Plan == null || session.Journal == null ||
                        session.Closing || session.Resetting)
                        return "Use this command inside an active paid combat Rift.";
                    if (RiftTierProfile.IsEarly(session.Plan.Request.Rank))
                        return "Bloodmist is available in Tier 1 and higher Rifts.";
                    if (session.Bloodmist.Active)
                        return "Bloodmist is already active in this Rift.";
                    // A run that failed earlier stays refused here, so a failed placement is never
                    // retried by this command.
                    if (session.Bloodmist.Closed || session.Bloodmist.EvidenceFailed ||
                        _bloodmistPlacementFailed.Contains(session.Run))
                        return "Bloodmist evidence is closed or unresolved; it has been retained without another offer.";
                    if (!Integration.RiftBloodmistBridge.Ready)
                        return Integration.RiftBloodmistBridge.UnavailableReason;
                    var checkpoint = session.Endless.CompletedBoss;
                    // Boss checkpoints are the ordinals ending in 9 (9, 19, 29 and so on), so
                    // anything below 9 means no boss has been cleared yet.
                    if (checkpoint < 9 || !TryGetEndlessBossRoom(session, checkpoint, out var room))
                        return "Clear a Rift boss checkpoint first, then use beyond_rift_heart.";
                    var stream = session.Endless.Stream;
                    if (!stream.RoomReady(room) || stream.RoomRetiring(room))
                        return "The latest cleared boss room is no longer loaded. Clear the next checkpoint first.";
                    if (session.BloodmistOffers.ContainsKey(checkpoint))
                        return "A Heart already exists at the latest checkpoint; look for its Heart map marker.";
                    _bloodmistPlacements.TryGetValue(session.Run, out var pending);
                    if (pending?.Any(offer => offer.Checkpoint == checkpoint) == true)
                        return "A Heart is already queued there; placement is waiting for supported ground clear of the portal.";
                    // Live offers and queued placements share the eight-slot limit: for example 6
                    // offers plus 2 pending refuses.
                    if (session.BloodmistOffers.Count + (pending?.Count ?? 0) >= 8)
                        return "The Rift already has eight pending or available Hearts. Activate an existing one.";
                    var identity = Guid.NewGuid().ToString("N");
                    var epoch = GetEndlessBossSelectionEpoch(session);
                    try
                    {
                        // The journal entry is written before anything is queued, so if the append
                        // throws, nothing is queued and the run is only marked failed.
                        session.Journal.Append("bloodmist-developer-offer", new
                        {
                            authority = 1, run = session.Run,
                            slot = session.Slot, hash = session.Plan.ContentHash,
                            id = identity, checkpoint, room, epoch,
                            peer = member.Peer, character = member.Character,
                            developer = true
                        });
                        if (pending == null)
                            _bloodmistPlacements.Add(session.Run,
                                pending = new List<BloodmistPlacement>(8));
                        pending.Add(CreateBloodmistPlacement(session, identity, checkpoint,
                            room, epoch));
                        // checked makes a revision overflow throw into the catch below instead of
                        // wrapping negative, which ValidBloodmistState would reject.
                        session.BloodmistRevision = checked(session.BloodmistRevision + 1);
                        session.Endless.NextState = 0;
                        return "Bloodmist Heart queued in the latest cleared boss room. " +
                            "Placement waits for safe space outside the portal; look for " +
                            "its Heart marker on either map.";
                    }
                    catch (Exception ex)
                    {
                        _bloodmistPlacementFailed.Add(session.Run);
                        _log.LogError("Developer Heart evidence retained without automatic retry: " + ex);
                        return "The Heart could not be queued safely. Exact evidence is retained; " +
                            "no boss or reward was changed.";
                    }
                }
            }
            // Reached when no session lists the local host's UID as an inside, ready, eligible
            // member standing inside that session's space.
            return "Enter your active combat Rift as the local host before using beyond_rift_heart.";
        }
        /// <summary>
        /// Rebuilds the room from the endless seed and room id and captures its blueprint so later
        /// placement attempts need no regeneration.
        /// </summary>
        static BloodmistPlacement CreateBloodmistPlacement(Session session, string identity,
            long checkpoint, long room, long epoch)
        {
            var generated = EndlessRiftStreamPlanner.GetRoom(session.Endless.Seed, room);
            using var lease = RiftRoomSessionCache.Acquire();
            // Openings are rotated by (4 - QuarterTurns) % 4, which undoes the layout's turn:
            // QuarterTurns 1 rotates by 3, and QuarterTurns 0 gives 0 rather than 4.
            var blueprint = lease.Blueprint(generated.Layout.Prefab,
                RiftRoomCatalogue.Rotate(generated.Openings,
                    (4 - generated.Layout.QuarterTurns) % 4));
            return new BloodmistPlacement
            {
                Id = identity, Checkpoint = checkpoint, Room = room, Epoch = epoch,
                Blueprint = blueprint
            };
        }
        /// <summary>
        /// Checks a received Bloodmist state for a slot. An active state must carry no offers, and
        /// at most eight offers are allowed, matching what BloodmistSnapshot produces.
        /// </summary>
        static bool ValidBloodmistState(RiftBloodmistState state, int slot)
        {
            if (state.revision < 0 || state.offers == null ||
                state.offers.Length > 8 ||
                state.active && state.offers.Length != 0)
                return false;
            var identities = new HashSet<string>(StringComparer.Ordinal);
            var checkpoints = new HashSet<long>();
            foreach (var offer in state.offers)
            {
                // Each offer needs a unique Guid "N" id and a unique checkpoint ending in 9 within
                // the upper bound, for example 19 passes and 20 fails. Its epoch must be positive
                // and its room must decode to that same checkpoint with ordinal 0 or 1, and its
                // anchor must be valid for the slot.
                if (offer == null || !Guid.TryParseExact(
                        offer.id, "N", out _) || !identities.Add(offer.id) ||
                    offer.checkpoint < 9 ||
                    offer.checkpoint > 2305843009213693950L ||
                    offer.checkpoint % 10 != 9 ||
                    !checkpoints.Add(offer.checkpoint) || offer.epoch <= 0 ||
                    !EndlessRiftStreamPlanner.TryDecode(offer.room, out var cycle,
                        out var ordinal) || cycle != offer.checkpoint ||
                    ordinal is < 0 or > 1 ||
                    !RiftWalkSpace.ValidAnchor(slot, offer.position.x,
                        offer.position.y, offer.position.z, offer.yaw))
                    return false;
            }
            return true;
        }
        /// <summary>
        /// Returns null for sessions without an endless stream, unpaid sessions and rank-0 plans,
        /// so callers must treat a missing state as "no Bloodmist here".
        /// </summary>
        RiftBloodmistState BloodmistSnapshot(Session s)
        {
            if (s.Endless == null || !s.Paid || s.Plan?.Request.Rank == 0)
                return null;
            bool active = s.Bloodmist.Active && !s.Bloodmist.Closed && !s.Closing;
            // Offers are hidden while Bloodmist is active or the session is closing, and otherwise
            // limited to loaded, non-retiring rooms, sorted by checkpoint and capped at eight.
            var offers = active || s.Closing
                ? Array.Empty<RiftBloodmistOfferState>() : s.BloodmistOffers.Values
                    .Where(o => s.Endless.Stream?.RoomReady(o.room) == true &&
                        !s.Endless.Stream.RoomRetiring(o.room))
                    .OrderBy(o => o.checkpoint).Take(8)
                    .Select(o => new RiftBloodmistOfferState
                    {
                        id = o.id, checkpoint = o.checkpoint, room = o.room,
                        epoch = o.epoch, position = o.position, yaw = o.yaw
                    }).ToArray();
            return new RiftBloodmistState
            {
                revision = s.BloodmistRevision, active = active, offers = offers
            };
        }

        /// <summary>
        /// Runs once per boss clear: clears at or below ResolvedThrough return early, so the same
        /// checkpoint is never rolled twice after it has been resolved.
        /// </summary>
        void ResolveBloodmistOffer(Session s, StreamBossClear clear)
        {
            if (!s.Paid || s.Endless?.Stream == null || s.Plan == null ||
                s.Plan.Request.Rank == 0 || s.Bloodmist.Active ||
                s.Bloodmist.Closed || s.Bloodmist.EvidenceFailed ||
                _bloodmistPlacementFailed.Contains(s.Run) ||
                clear.Ordinal <= s.Bloodmist.ResolvedThrough)
                return;
            if (!Integration.RiftBloodmistBridge.Ready) return;
            try
            {
                var stream = s.Endless.Stream;
                // The base chance in basis points comes from the atlas and combat rule and is then
                // adjusted by the plan's empowered tablet stat.
                var chance = Integration.EmpoweredTabletCombat.Chance(s.Plan,
                    EmpoweredTabletStat.BloodmistChance,
                    RiftBloodmistRules.ChanceBasisPoints(s.Plan.Request.Atlas,
                        s.Plan.Request.CombatRule));
                // The roll is derived from the endless seed and the clear's ordinal, so the same
                // run and checkpoint give the same result.
                var rolled = RiftBloodmistRules.RollChance((int)s.Endless.Seed,
                    clear.Ordinal, chance);
                // Offers whose rooms have unloaded or are retiring are counted as expired and
                // removed once the roll is journaled.
                var expired = s.BloodmistOffers.Values
                    .Where(o => !stream.RoomReady(o.room) || stream.RoomRetiring(o.room))
                    .Select(o => o.checkpoint).ToList();
                var identity = Guid.NewGuid().ToString("N");
                _bloodmistPlacements.TryGetValue(s.Run, out var pending);
                long? retiredPending = null;
                if (rolled)
                {
                    // When a new offer would bring live offers plus pending placements to eight or
                    // more, one slot is freed. If offers are 29 and 39 and pending[0] is
                    // checkpoint 19, the pending placement goes. If the oldest offer is lower, it
                    // joins expired instead.
                    var committed = s.BloodmistOffers.Count - expired.Count +
                        (pending?.Count ?? 0);
                    if (committed >= 8)
                    {
                        var oldestOffer = s.BloodmistOffers.Keys
                            .Where(k => !expired.Contains(k)).DefaultIfEmpty(long.MaxValue).Min();
                        var oldestPlacement = pending?.Count > 0
                            ? pending[0].Checkpoint : long.MaxValue;
                        if (oldestPlacement < oldestOffer) retiredPending = oldestPlacement;
                        else expired.Add(oldestOffer);
                    }
                }
                var epoch = GetEndlessBossSelectionEpoch(s);
                // Resolve receives the journal write as a callback; when it returns false, no
                // offer, pending list or revision is changed.
                if (!s.Bloodmist.Resolve(clear.Ordinal, () => s.Journal.Append("bloodmist-roll", new
                {
                    authority = 1, run = s.Run, slot = s.Slot, hash = s.Plan.ContentHash,
                    checkpoint = clear.Ordinal, room = clear.Frozen.RoomId, epoch, chance,
                    rolled, placed = false, offered = rolled, id = identity,
                    expired = expired.ToArray(), retiredPending
                }))) return;
                foreach (var checkpoint in expired) s.BloodmistOffers.Remove(checkpoint);
                if (rolled)
                {
                    if (pending == null)
                        _bloodmistPlacements.Add(s.Run,
                            pending = new List<BloodmistPlacement>(8));
                    // The oldest pending placement is at index 0 because placements are appended
                    // in clear order.
                    if (retiredPending.HasValue) pending.RemoveAt(0);
                    pending.Add(CreateBloodmistPlacement(s, identity, clear.Ordinal,
                        clear.Frozen.RoomId, epoch));
                }
                s.BloodmistRevision = checked(s.BloodmistRevision + 1);
                s.Endless.NextState = 0;
            }
            catch (Exception ex)
            {
                // If the roll was already recorded as resolved, later placement for this run is
                // stopped rather than risking a second record. Otherwise only the error is logged
                // and the run stays open for placement.
                if (s.Bloodmist.ResolvedThrough >= clear.Ordinal)
                    _bloodmistPlacementFailed.Add(s.Run);
                _log.LogError("Bloodmist offer evidence retained; boss rewards and onward travel are unchanged: " + ex);
            }
        }
        /// <summary>
        /// Drives pending placements for one session a little per call. At most one placement is
        /// finished and at most two ground candidates are tried before returning.
        /// </summary>
        void StepBloodmistPlacements(Session s)
        {
            if (!_bloodmistPlacements.TryGetValue(s.Run, out var pending) || pending.Count == 0)
                return;
            // A closing, resetting, active or closed session discards all queued placements,
            // whereas a failed or stream-less session keeps them paused.
            if (s.Closing || s.Resetting || s.Bloodmist.Active || s.Bloodmist.Closed)
            {
                _bloodmistPlacements.Remove(s.Run);
                return;
            }
            if (s.Bloodmist.EvidenceFailed || _bloodmistPlacementFailed.Contains(s.Run) ||
                s.Endless?.Stream == null || s.Plan == null)
                return;
            var stream = s.Endless.Stream;
            try
            {
                for (int pendingIndex = 0; pendingIndex < pending.Count; pendingIndex++)
                {
                    var item = pending[pendingIndex];
                    // A placement whose room has gone or is retiring is finished as not placed,
                    // ending this call.
                    if (!stream.HasRoom(item.Room) || stream.RoomRetiring(item.Room))
                    {
                        FinishBloodmistPlacement(s, pending, pendingIndex, false,
                            default, "room-retired");
                        return;
                    }
                    var roomScene = stream.RoomScene(item.Room);
                    // Placements whose room scene or matching ready trader is not available yet
                    // are skipped, and the loop moves on to the next pending item.
                    if (roomScene?.Ready != true ||
                        !s.Endless.Traders.TryGetValue(item.Checkpoint,
                            out var trader) || !trader.Ready ||
                        trader.RoomId != item.Room) continue;
                    Quaternion rotation = roomScene.RoomRotation(0);
                    Vector3 origin = roomScene.RoomCentre(0);
                    // Candidate is a counter kept on the item, so attempts resume across calls;
                    // after 48 candidates the placement ends unplaced.
                    for (int attempt = 0; attempt < 2 && item.Candidate < 48; attempt++)
                    {
                        var candidate = RiftBloodmistPlacementRules.Candidate(
                            item.Candidate++, item.Blueprint.HalfExtent);
                        if (!RiftBloodmistPlacementRules.KeepsRoutesClear(
                                candidate.x, candidate.z, item.Blueprint.Openings,
                                item.Blueprint.DoorWidth)) continue;
                        // Maps the candidate to a grid cell using the half extent: with half
                        // extent 12 and x 3, gridX is (3 + 11) * .5 = 7. The ordinal then adds 16,
                        // the enemy count, and gridZ * 12 + gridX.
                        int cellX = item.Blueprint.HalfExtent;
                        int gridX = (int)((candidate.x + cellX - 1) * .5f);
                        int gridZ = (int)((candidate.z + cellX - 1) * .5f);
                        int ordinal = 16 +
                            item.Blueprint.Enemies.Count + gridZ * cellX + gridX;
                        if (!roomScene.TryTraderPoint(0, ordinal, origin, out Vector3 point))
                            continue;
                        // The point must stay clear of every ready trader portal and, when room 0
                        // is loaded, of the entry point 10 units behind its origin.
                        if (s.Endless.Traders.Values.Any(existing => existing.Ready &&
                                !RiftBloodmistPlacementRules.KeepsPortalClear(
                                    point.x, point.z, existing.Point.x, existing.Point.z)))
                            continue;
                        if (stream.RoomReady(0L))
                        {
                            Vector3 entry = stream.EntryScene.RoomPoint(0,
                                new Vector3(0, .15f, -10f));
                            if (!RiftBloodmistPlacementRules.KeepsPortalClear(
                                    point.x, point.z, entry.x, entry.z))
                                continue;
                        }
                        // Needs supported ground and no character colliders in the box above it;
                        // triggers are ignored.
                        if (!RiftBloodmistPresentation.TryGround(point, out Vector3 ground) ||
                            Physics.CheckBox(ground + Vector3.up * 1.55f,
                                new Vector3(1.1f, 1.3f, 1f), Quaternion.identity,
                                LayerMask.GetMask("character", "character_net",
                                    "character_noenv"),
                                QueryTriggerInteraction.Ignore)) continue;
                        // The grounded point is converted back into room-local coordinates with
                        // the inverse room rotation and checked against the routes again, since
                        // grounding can move it from the candidate.
                        var local = Quaternion.Inverse(rotation) * (ground - origin);
                        if (!RiftBloodmistPlacementRules.KeepsRoutesClear(
                                local.x, local.z, item.Blueprint.Openings,
                                item.Blueprint.DoorWidth)) continue;
                        FinishBloodmistPlacement(s, pending, pendingIndex, true, ground,
                            "supported-portal-clear");
                        return;
                    }
                    if (item.Candidate >= 48)
                        FinishBloodmistPlacement(s, pending, pendingIndex, false, default,
                            "no-supported-clear-candidate");
                    return;
                }
            }
            catch (Exception ex)
            {
                // Any exception pauses every placement of this run through the failed set, while
                // the pending list itself is kept.
                _bloodmistPlacementFailed.Add(s.Run);
                _log.LogError("Bloodmist placement paused with its exact sealed opportunity retained; onward travel and normal rewards are unchanged: " + ex);
            }
        }
        /// <summary>
        /// Journals the outcome first and only then mutates offers and the pending list, so if the
        /// append throws nothing changes and the exception reaches the caller's catch.
        /// </summary>
        void FinishBloodmistPlacement(Session s, List<BloodmistPlacement> pending, int index,
            bool placed, Vector3 position, string reason)
        {
            var item = pending[index];
            var stream = s.Endless.Stream;
            // Offers in unloaded or retiring rooms are retired alongside any placement outcome.
            var retired = s.BloodmistOffers.Values
                .Where(o => !stream.RoomReady(o.room) || stream.RoomRetiring(o.room))
                .Select(o => o.checkpoint).ToList();
            if (placed)
            {
                var committed = s.BloodmistOffers.Count - retired.Count;
                // When a placed Heart would be the ninth live offer, the lowest remaining
                // checkpoint is retired to keep the cap at eight; the set is non-empty here
                // because the count is at least eight.
                if (committed >= 8)
                    retired.Add(s.BloodmistOffers.Keys.Where(k => !retired.Contains(k)).Min());
            }
            s.Journal.Append("bloodmist-placement", new
            {
                authority = 1, run = s.Run, slot = s.Slot, hash = s.Plan.ContentHash,
                id = item.Id, checkpoint = item.Checkpoint, room = item.Room,
                epoch = item.Epoch, placed, position, reason,
                candidate = item.Candidate, intendedPortal =
                    s.Endless.Traders.TryGetValue(item.Checkpoint, out var trader) &&
                    trader.Ready ? (Vector3?)trader.Point : null,
                portalRing = 10.75f, retired = retired.ToArray()
            });
            foreach (var checkpoint in retired) s.BloodmistOffers.Remove(checkpoint);
            // The new offer is keyed by its checkpoint with yaw 0, which is the key the eviction
            // logic and duplicate checks look up.
            if (placed)
                s.BloodmistOffers.Add(item.Checkpoint, new RiftBloodmistOfferState
                {
                    id = item.Id, checkpoint = item.Checkpoint, room = item.Room,
                    epoch = item.Epoch, position = position, yaw = 0f
                });
            pending.RemoveAt(index);
            // The run's list is removed once empty, so the early return in StepBloodmistPlacements
            // stops further work for it.
            if (pending.Count == 0) _bloodmistPlacements.Remove(s.Run);
            s.BloodmistRevision = checked(s.BloodmistRevision + 1);
            s.Endless.NextState = 0;
            if (placed)
            {
                // Only members currently inside are told about a placed Heart; an unplaced outcome
                // is written to the log instead.
                foreach (var target in s.Members.Values)
                    if (target.Phase == "inside")
                        Notice(target.Peer, L.Wire("A Bloodmist Heart appeared beside the cleared boss room's routes. " +
                            "Its Heart marker is shown on both Rift maps. " +
                            "Any living party member may awaken it."));
            }
            else _log.LogInfo("Bloodmist sealed opportunity " + item.Id +
                " ended without a statue: " + reason + "; checkpoint " +
                item.Checkpoint + ".");
        }
    }
}
