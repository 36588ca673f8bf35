/*
 * Adds Bloodmist Heart handling, revival data and API visit reporting to the Rift walk service.
 * After each boss clear, ResolveBloodmistOffer rolls a Bloodmist chance and queues a pending
 * placement in _bloodmistPlacements keyed by run. The developer command ForceBloodmistHeart can
 * queue one as well. StepBloodmistPlacements then searches a few ground positions per call, and
 * FinishBloodmistPlacement moves the result into session.BloodmistOffers. BloodmistSnapshot
 * publishes those offers and ValidBloodmistState checks a received copy. Each change writes a
 * session journal entry before in-memory state changes; a failure adds the run to
 * _bloodmistPlacementFailed, which stops further offers and placements for that run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using Beyond.Api;
using Beyond.Core;
using Beyond.Plugin.World;
using Beyond.Plugin.Integration;
using HarmonyLib;
using UnityEngine;

namespace Beyond.Plugin.Runtime;

internal sealed partial class RiftWalkService : IDisposable
{
    private RiftBloodmistPresentation? _bloodmistPresentation;
    /// <summary>
    /// Client-side flag that BloodmistVisible requires, together with the client Bloodmist run
    /// matching _run.
    /// </summary>
    private bool _bloodmistClientActive;
    private bool _bloodmistAnnounce;
    private long _restoredTraderCharacter;
    private RiftWalkPortal? _exitPortal;
    private double _exitPortalRetryAt;
    private double _questPortalLogAt;
    private RiftWalkPacket? _pendingPlan;
    private double _pendingPlanDeadline;
    private RiftNativeScene? _localScene;
    private bool _ownsLocalScene;
    private int _slot;
    private int _participant;
    private double _clientDeadline;
    private double _nextClient;
    private GameObject? _recoveryPad;
    private Player? _markerOwner;
    private string _markerRaw = string.Empty;
    private RiftVisitMarker.Record? _marker;
    private bool _paidLocal;
    private readonly BeyondSettings _settings;
    private readonly ManualLogSource _log;
    private ZNetScene? _world;
    private RiftWalkReset? _reset;
    private RiftOutcomeStore? _outcomes;
    private double _nextOutcome;
    private double _nextHost;
    private bool _disposed;
    private int _requestedQuestPreview;
    private const string TabletReservation = "mellarel.beyond.tablet.reservation";
    private const string TabletOperation = "mellarel.beyond.tablet.operation";
    private const string TabletHead = "mellarel.beyond.tablet.head";
    private const string TabletPending = "mellarel.beyond.tablet.pending";
    private EmpoweredTabletStore? _tablets;
    private double _nextTablet;
    private int _tabletHostCursor;
    private int _tabletPendingCursor;
    private Player? _tabletHeadOwner;
    private Player? _tabletPendingDirty;
    private Player? _tabletRefusalOwner;
    private long _tabletRefusalWorld;
    private double _tabletRefusalAt;
    private int _tabletTreasureClientCount;
    private const int MaximumTabletChestItems = 16;
    private const int MaximumTabletChestItemBytes = 16384;
    private bool _openingEndless;
    private RiftNativeStreamScene? _endlessLocal;
    private bool _endlessOwned;
    private bool _endlessInitialReady;
    private uint _endlessSeed;
    private EndlessRiftStreamPlan? _endlessWindow;
    private long _endlessGeneration;
    private long _endlessWalkGeneration;
    private long _endlessFront;
    private long _endlessBack;
    private long _endlessDropGeneration;
    private long _endlessRemovedGeneration;
    private long _endlessCancelledGeneration;
    private double _nextEndlessDropAck;
    private double _nextEndlessReady;
    private bool _endlessDropAuthorized;
    private bool _endlessTraderReady;
    private Vector3 _endlessTraderPoint;
    private RiftWalkPacket? _endlessPendingWindow;
    private long _endlessBossEpoch;
    private long _hudWorld;
    private long _hudCharacter;
    private double _hudNext;
    private bool _hudReady;
    private bool _hudWarmReady;
    private bool _hudRecoveryWaiting;
    private double _hudNoticeUntil;
    private RiftMapHud? _riftMap;
    private double _mapNext;
    private double _mapStateSeen;
    private RiftPlayState? _mapState;
    private QuestMapObjectiveStage _questMapStage;
    private QuestGuardMapState _questGuardMap;
    private double _questGuardMapSeen;
    private QuestRescuePlan? _questGuardMapPlan;
    private RiftPlan? _admissionPlan;
    private Vector3 _paymentPlanOrigin;
    private const string Channel = "mellarel.beyond.rift.walk.v1";
    private ZRoutedRpc? _rpc;
    private float _nextRejectedLog;
    private bool _questCageOpen;
    private bool _questForgeOpen;
    private bool _questMinerArrived;
    private bool _questBalrogShielded;
    private bool _questInteractionUsed;
    private bool _questMinerFinishing;
    private DeveloperQuestEntry _developerQuestEntry;
    private long _mirrorReplyCharacter;
    private int _mirrorReplyWeapon;
    private RiftWalkPortal.QuestArtLease _questPortalArt;
    private double _questPortalArtRetryAt;
    private Player? _questRecoveryOwner;
    private PlayerProfile? _questRecoveryProfile;
    private ZNetScene? _questRecoveryScene;
    private long _questRecoveryWorld;
    private QuestRecoveryEntry _questRecoveryEntry;
    private double _nextQuestSync;
    private long _questClientCharacter;
    private bool _questRecoveryVisit;
    private RiftWalkPacket? _questVictoryAdmission;
    private RiftWalkPacket? _pendingQuestVictory;
    private double _questVictoryRetry;
    private bool _questVictorySaved;
    private RiftShrinePresentation? _shrinePresentation;
    private double _nextTabletHazardSend;
    private long _themeNoticeCharacter;
    private double _themeNoticeUntil;
    private bool _themeNoticeArrived;
    private bool _themeNoticePending;
    private bool _themeNoticeNext;
    private bool _themeNoticeFailed;
    private RiftDamageTheme _themeNoticeTheme;
    private RiftWalkPortal? _traderPortal;
    private bool _hubDone;
    private double _nextHubRequest;
    private int _openerSlot;

    /// <summary>
    /// True only for a living local player who is not teleporting, is in the "inside" phase, has
    /// the client Bloodmist flag set for the current run, and is map scoped; any one failing hides
    /// it.
    /// </summary>
    internal bool BloodmistVisible
    {
        get
        {
            Player? player = Player.m_localPlayer;
            return player != null
                && !player.IsDead()
                && !player.IsTeleporting()
                && _phase == "inside"
                && _bloodmistClientActive
                && _bloodmistClientRun == _run
                && MapScoped;
        }
    }

    /// <summary>
    /// Shows a centred HUD message for the local player, localising the key first and wrapping it
    /// in a fixed colour tag; it does nothing when there is no local player.
    /// </summary>
    private static void BloodmistMessage(string text)
    {
        Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
            "<color=#FFD447>" + L.Resolve(text) + "</color>");
    }

    /// <summary>
    /// Builds one revival context per paid session that has a plan and is neither closing nor
    /// resetting, even when no peer qualifies. Checkpoint for a non-endless run is 0 once cleared
    /// with its trader ready, else -1. For an endless run it is the last completed boss when the
    /// trader is ready, else -1.
    /// </summary>
    internal void AppendRevivalContexts(List<RevivalContext> contexts)
    {
        foreach (Session session in _sessions.Values)
        {
            if (!session.Paid || session.Plan is null || session.Closing || session.Resetting) continue;
            RevivalContext context = new RevivalContext { Run = session.Run, Active = true,
                Checkpoint = session.Endless is null ? session.Cleared && session.TraderReady ? 0L : -1L : session.Endless.TraderReady ? session.Endless.CompletedBoss : -1L };
            foreach (Member member in session.Members.Values)
            {
                // A member is only listed when eligible, inside, resolvable to a live player whose
                // character still matches the member record, and standing within the session's
                // host bounds.
                if (!member.Eligible || member.Phase != "inside" || !PlayerFor(member.Peer, out long character, out Vector3 position, out bool alive) || character != member.Character || !HostContains(session, position)) continue;
                context.Peers.Add(new RevivalPeer { Peer = member.Peer, Character = character, Position = position,
                    Alive = alive, Token = member.Token });
            }
            contexts.Add(context);
        }
    }
    /// <summary>
    /// Succeeds only while inside with a visit marker and with both run and token exactly 32
    /// characters; on failure both outputs are left as empty strings.
    /// </summary>
    internal bool LocalRevivalVisit(out string run, out string token)
    { run = token = ""; if (_disposed || _phase != "inside" || _run.Length != 32 || _token.Length != 32 || !Inside || !HasMarker) return false; run = _run; token = _token; return true; }
    /// <summary>
    /// Returns the caller's normal snapshot unchanged when disposed, when the scene or network is
    /// gone, or when the player is outside the Rift and either already reported inside or not
    /// locally busy. Otherwise it builds a Rift snapshot.
    /// </summary>
    internal BeyondVisitSnapshot ApiVisit(Player player, BeyondVisitSnapshot normal)
    {
        if (_disposed || _world != ZNetScene.instance || ZNet.instance is null) return normal;
        bool native = Inside;
        if (!native && normal.IsInsideBeyond) return normal;
        if (!native && !BusyLocal) return normal;
        // Authority is only a finalised Rift admission for this local avatar.
        bool active = native && MapScoped && _phase is "inside" or "hubrequest"
            && Now >= _apiPacketAt && Now - _apiPacketAt <= 12.0
            && _admissionPlan is not null && _admissionPlan.ContentHash == _hash
            && SharedTraderHubSpace.ValidRun(_token);
        // Tier is the admitted request rank only when active, otherwise -1.
        int tier = active ? _admissionPlan!.Request.Rank : -1;
        // Phase precedence is returning phases first, then teleport or travel, then native
        // active/preparing, then marker-only preparing, else idle. For example, inside with a
        // 15-second-old packet is not active, so it reports Preparing, tier -1 and an empty run.
        BeyondVisitPhase phase = _phase is "return" or "hubreturn" or "hubcancel" ? BeyondVisitPhase.Returning
            : player.IsTeleporting() || _phase == "travel" ? BeyondVisitPhase.Travelling
            : native ? (active ? BeyondVisitPhase.Active : BeyondVisitPhase.Preparing)
            : HasMarker ? BeyondVisitPhase.Preparing : BeyondVisitPhase.Idle;
        return new BeyondVisitSnapshot(player.GetPlayerID(), ZNet.instance.GetWorldUID(), normal.IsAvailable,
            native ? BeyondArea.RiftCenter : BeyondArea.Midgard, phase, active, -1, tier,
            PlayState?.cleared == true, PlayState?.bossesDefeated ?? 0, active ? _run : string.Empty);
    }

    /// <summary>
    /// Developer command that queues a Heart at the latest cleared boss checkpoint, for the local
    /// host only. It uses the first session where the host's peer is a ready, eligible, inside
    /// member with a matching character and position within bounds. Every refusal returns a message
    /// instead of throwing.
    /// </summary>
    internal string ForceBloodmistHeart()
    {
        Player? player = Player.m_localPlayer;
        if (ZNet.instance?.IsServer() != true || player is null || _world != ZNetScene.instance)
            return "Use beyond_rift_heart with devcommands as the local host in a loaded Rift.";
        if (player.IsDead() || player.IsTeleporting()) return "Finish travel and enter the Rift alive first.";
        foreach (Session session in _sessions.Values)
        {
            if (!session.Members.TryGetValue(ZNet.GetUID(), out Member? member) || member.Character != player.GetPlayerID() ||
                member.Phase != "inside" || !member.Ready || !member.Eligible || !HostContains(session, player.transform.position)) continue;
            if (!session.Paid || session.Endless?.Stream is null || session.Plan is null || session.Journal is null || session.Closing
                || session.Resetting) return "Use this command inside an active paid combat Rift.";
            if (RiftTierProfile.IsEarly(session.Plan.Request.Rank)) return "Bloodmist is available in Tier 1 and higher Rifts.";
            if (session.Bloodmist.Active) return "Bloodmist is already active in this Rift.";
            if (session.Bloodmist.Closed || session.Bloodmist.EvidenceFailed || _bloodmistPlacementFailed.Contains(session.Run))
                return "Bloodmist evidence is closed or unresolved; it has been retained without another offer.";
            if (!RiftBloodmistBridge.Ready) return RiftBloodmistBridge.UnavailableReason;
            long checkpoint = session.Endless.CompletedBoss;
            // Boss checkpoints are the values 9, 19, 29 and so on (ValidBloodmistState requires a
            // value ending in 9), so anything below 9 means no boss has been cleared yet.
            if (checkpoint < 9 || !TryGetEndlessBossRoom(session, checkpoint, out long targetRoom))
                return "Clear a Rift boss checkpoint first, then use beyond_rift_heart.";
            RiftNativeStreamScene window = session.Endless.Stream; // Checked non-null above
            if (!window.RoomReady(targetRoom) || window.RoomRetiring(targetRoom))
                return "The latest cleared boss room is no longer loaded. Clear the next checkpoint first.";
            if (session.BloodmistOffers.ContainsKey(checkpoint))
                return "A Heart already exists at the latest checkpoint; look for its Heart map marker.";
            _bloodmistPlacements.TryGetValue(session.Run, out List<BloodmistPlacement>? pending);
            if (pending?.Any(offer => offer.Checkpoint == checkpoint) == true)
                return "A Heart is already queued there; placement is waiting for supported ground clear of the portal.";
            // Stored offers and queued placements share one cap of eight per run, the same limit
            // ValidBloodmistState and BloodmistSnapshot enforce.
            if (session.BloodmistOffers.Count + (pending?.Count ?? 0) >= 8)
                return "The Rift already has eight pending or available Hearts. Activate an existing one.";
            string identity = Guid.NewGuid().ToString("N");
            long epoch = GetEndlessBossSelectionEpoch(session);
            try
            {
                // The journal entry is written before the pending list is touched, so a failed
                // append leaves no in-memory offer without its record.
                session.Journal.Append("bloodmist-developer-offer", new
                { version = 1, run = session.Run, slot = session.Slot, plan = session.Plan.ContentHash, id = identity,
                  checkpoint, targetRoom, epoch, peer = member.Peer, character = member.Character, developer = true });
                // Creates and registers the per-run pending list on first use; later appends go to
                // the same list.
                pending ??= _bloodmistPlacements[session.Run] = new List<BloodmistPlacement>(8);
                pending.Add(CreateBloodmistPlacement(session, identity, checkpoint, targetRoom, epoch));
                // Each offer change bumps the revision with overflow checking; an overflow throws
                // into the catch below, which marks the run failed.
                session.BloodmistRevision = checked(session.BloodmistRevision + 1);
                session.Endless.NextState = 0;
                return "Bloodmist Heart queued in the latest cleared boss room. Placement waits for safe space outside the portal; look for its Heart marker on either map.";
            }
            catch (Exception ex)
            {
                // Adding the run to the failed set stops both ResolveBloodmistOffer and
                // StepBloodmistPlacements from acting on it again.
                _bloodmistPlacementFailed.Add(session.Run);
                _log.LogError("Developer Heart evidence retained without automatic retry: " + ex);
                return "The Heart could not be queued safely. Exact evidence is retained; no boss or reward was changed.";
            }
        }
        return "Enter your active combat Rift as the local host before using beyond_rift_heart.";
    }

    /// <summary>
    /// Rebuilds the target room's layout from the endless seed and room id and fetches its
    /// blueprint from a cache lease released on return. Openings are rotated by (4 - QuarterTurns)
    /// % 4, so a room turned once is rotated three more. This gives the blueprint in the room-local
    /// frame that later route checks use.
    /// </summary>
    private static BloodmistPlacement CreateBloodmistPlacement(Session session, string identity,
        long checkpoint, long room, long epoch)
    {
        EndlessRiftStreamRoom retained = EndlessRiftStreamPlanner.GetRoom(session.Endless!.Seed, room);
        using RiftRoomSessionCache.Lease lease = RiftRoomSessionCache.Acquire();
        RiftRoomBlueprint blueprint = lease.Blueprint(retained.Layout.Prefab,
            RiftRoomCatalogue.Rotate(retained.Openings, (4 - retained.Layout.QuarterTurns) % 4));
        return new BloodmistPlacement { Id = identity, Checkpoint = checkpoint, Room = room, Epoch = epoch,
            Blueprint = blueprint };
    }

    /// <summary>
    /// Rejects a negative revision, missing offers, more than eight offers, or an active state that
    /// still lists offers. Each offer needs a unique "N"-format GUID id, a unique checkpoint from 9
    /// upward ending in 9 (19 passes, 20 fails), and a positive epoch. Its room must decode to that
    /// same boss with role 0 or 1, and its anchor must be valid for the slot.
    /// </summary>
    private static bool ValidBloodmistState(RiftBloodmistState state, int slot)
    {
        if (state.revision < 0 || state.offers is null || state.offers.Length > 8 || state.active && state.offers.Length != 0)
            return false;
        HashSet<string> ids = new(StringComparer.Ordinal);
        HashSet<long> checkpoints = new();
        foreach (RiftBloodmistOfferState offer in state.offers)
        {
            if (offer is null || !Guid.TryParseExact(offer.id, "N", out _) || !ids.Add(offer.id)
                || offer.checkpoint < 9 || offer.checkpoint > 2305843009213693950L || offer.checkpoint % 10 != 9
                || !checkpoints.Add(offer.checkpoint) || offer.epoch <= 0 || !EndlessRiftStreamPlanner.TryDecode(offer.room, out long boss, out int role)
                || boss != offer.checkpoint || role is not (0 or 1)
                || !RiftWalkSpace.ValidAnchor(slot, offer.position.x, offer.position.y, offer.position.z, offer.yaw)) return false;
        }
        return true;
    }

    /// <summary>
    /// Returns null for non-endless, unpaid or rank-0 sessions. While active or closing it sends no
    /// offers. Otherwise it lists only offers whose rooms are loaded and not retiring, ordered by
    /// checkpoint and capped at eight to stay within ValidBloodmistState.
    /// </summary>
    private RiftBloodmistState? BloodmistSnapshot(Session session)
    {
        if (session.Endless is null || !session.Paid || session.Plan?.Request.Rank == 0) return null;
        bool active = session.Bloodmist.Active && !session.Bloodmist.Closed && !session.Closing;
        RiftBloodmistOfferState[] offers = active || session.Closing ? Array.Empty<RiftBloodmistOfferState>() : session.BloodmistOffers.Values
            .Where(o => session.Endless.Stream?.RoomReady(o.room) == true && session.Endless.Stream.RoomRetiring(o.room) != true)
            .OrderBy(o => o.checkpoint).Take(8)
            .Select(o => new RiftBloodmistOfferState { id = o.id, checkpoint = o.checkpoint, room = o.room, epoch = o.epoch,
                position = o.position, yaw = o.yaw }).ToArray();
        return new RiftBloodmistState { revision = session.BloodmistRevision, active = active, offers = offers };
    }

    /// <summary>
    /// Resolves each boss clear at most once, skipping ordinals at or below ResolvedThrough and
    /// every run that is unpaid, rank 0, active, closed or failed. Only a successful Resolve call
    /// applies the changes below.
    /// </summary>
    private void ResolveBloodmistOffer(Session session, StreamBossClear clear)
    {
        if (!session.Paid || session.Endless?.Stream is null || session.Plan is null || session.Plan.Request.Rank == 0
            || session.Bloodmist.Active || session.Bloodmist.Closed || session.Bloodmist.EvidenceFailed
            || _bloodmistPlacementFailed.Contains(session.Run) || clear.Ordinal <= session.Bloodmist.ResolvedThrough) return;
        if (!RiftBloodmistBridge.Ready) return;
        try
        {
            RiftNativeStreamScene stream = session.Endless.Stream;
            // The base chance in basis points comes from the atlas and combat rule, then passes
            // through the tablet BloodmistChance stat; the roll is seeded from the endless seed
            // and clear ordinal.
            int chance = EmpoweredTabletCombat.Chance(session.Plan, EmpoweredTabletStat.BloodmistChance,
                RiftBloodmistRules.ChanceBasisPoints(session.Plan.Request.Atlas, session.Plan.Request.CombatRule));
            bool rolled = RiftBloodmistRules.RollChance((int)session.Endless.Seed, clear.Ordinal, chance);
            // Offers whose rooms are unloaded or retiring are expired in the same step, so they do
            // not count toward the cap.
            List<long> expired = session.BloodmistOffers.Where(o => !stream.RoomReady(o.Value.room) || stream.RoomRetiring(o.Value.room)).Select(o => o.Key).ToList();
            string identity = Guid.NewGuid().ToString("N");
            _bloodmistPlacements.TryGetValue(session.Run, out List<BloodmistPlacement>? pending);
            long? retiredPending = null;
            // When a new offer would reach the cap, the lowest checkpoint goes. With stored 19 and
            // 29 and six pending starting at 39, stored 19 is expired; if the pending head were 9
            // instead, that pending entry would be retired.
            if (rolled && session.BloodmistOffers.Count - expired.Count + (pending?.Count ?? 0) >= 8)
            {
                long oldestStored = session.BloodmistOffers.Keys.Where(k => !expired.Contains(k)).DefaultIfEmpty(long.MaxValue).Min();
                // The pending head is treated as the oldest pending checkpoint because placements
                // are appended in clear order.
                long oldestPending = pending?.Count > 0 ? pending[0].Checkpoint : long.MaxValue;
                if (oldestPending < oldestStored) retiredPending = oldestPending;
                else expired.Add(oldestStored);
            }
            long epoch = GetEndlessBossSelectionEpoch(session);
            // Resolve runs the journal callback and reports whether the ordinal was accepted; on
            // false nothing in memory changes.
            if (!session.Bloodmist.Resolve(clear.Ordinal, () => session.Journal!.Append("bloodmist-roll", new
            {
                version = 1, run = session.Run, slot = session.Slot, plan = session.Plan.ContentHash, boss = clear.Ordinal,
                room = clear.Frozen.RoomId, epoch, basisPoints = chance, rolled, awakened = false,
                offered = rolled, id = identity,
                expiredCheckpoints = expired.ToArray(), retiredPending
            }))) return;
            foreach (long checkpoint in expired) session.BloodmistOffers.Remove(checkpoint);
            if (rolled)
            {
                pending ??= _bloodmistPlacements[session.Run] = new List<BloodmistPlacement>(8);
                // Retiring the pending head happens only after the journal recorded it, matching
                // the retiredPending value written there.
                if (retiredPending.HasValue) pending.RemoveAt(0);
                pending.Add(CreateBloodmistPlacement(session, identity, clear.Ordinal, clear.Frozen.RoomId, epoch));
            }
            session.BloodmistRevision = checked(session.BloodmistRevision + 1);
            session.Endless.NextState = 0;
        }
        catch (Exception ex)
        {
            // The run is marked failed only if the ordinal was already resolved, meaning the roll
            // is on record but its state changes may be incomplete; an earlier failure leaves the
            // run open for later clears.
            if (session.Bloodmist.ResolvedThrough >= clear.Ordinal)
                _bloodmistPlacementFailed.Add(session.Run);
            _log.LogError("Bloodmist offer evidence retained; boss rewards and onward travel are unchanged: " + ex);
        }
    }

    // Concrete target only: loaded, non-retired, clear of characters and routes,
    // and clear of the portals. A sealed reward may legitimately remain unavailable.
    private void StepBloodmistPlacements(Session session)
    {
        // Advances at most one pending placement per call. Entries whose scene or trader is not
        // ready are skipped, and the first ready one tries up to two candidates, so an offer
        // exhausts its 48 candidates over at least 24 calls. The Candidate counter lives on the
        // placement, so each call resumes where the last one stopped.
        if (!_bloodmistPlacements.TryGetValue(session.Run, out List<BloodmistPlacement>? pending) || pending.Count == 0) return;
        // Once the run ends or Bloodmist is active or closed, every queued placement is discarded
        // without journalling.
        if (session.Closing || session.Resetting || session.Bloodmist.Active || session.Bloodmist.Closed)
        {
            _bloodmistPlacements.Remove(session.Run);
            return;
        }
        // A failed run or missing stream keeps its queue untouched but makes no progress.
        if (session.Bloodmist.EvidenceFailed || _bloodmistPlacementFailed.Contains(session.Run) || session.Endless?.Stream is null || session.Plan is null) return;
        RiftNativeStreamScene stream = session.Endless.Stream;
        try
        {
            for (int index = 0; index < pending.Count; index++)
            {
                BloodmistPlacement offer = pending[index];
                // A removed or retiring room ends that placement unplaced and ends this call.
                if (!stream.HasRoom(offer.Room) || stream.RoomRetiring(offer.Room))
                {
                    FinishBloodmistPlacement(session, pending, index, false, default, "room-retired");
                    return;
                }
                RiftNativeScene? scene = stream.RoomScene(offer.Room);
                // Placement waits until the room scene is ready and the checkpoint's trader is
                // ready in the same room.
                if (scene?.Ready != true || !session.Endless.Traders.TryGetValue(offer.Checkpoint, out EndlessTraderNode? trader)
                    || !trader.Ready || trader.RoomId != offer.Room) continue;
                Quaternion rotation = scene.RoomRotation(0);
                Vector3 centre = scene.RoomCentre(0);
                for (var tries = 0; tries < 2 && offer.Candidate < 48; tries++)
                {
                    (float x, float z) = RiftBloodmistPlacementRules.Candidate(offer.Candidate++, offer.Blueprint.HalfExtent);
                    if (!RiftBloodmistPlacementRules.KeepsRoutesClear(x, z, offer.Blueprint.Openings, offer.Blueprint.DoorWidth)) continue;
                    int half = offer.Blueprint.HalfExtent;
                    // Converts the candidate to grid cells: with half 9, x = 1 gives column 4 and
                    // z = -3 gives row 2. With four enemies, the salt is 16 + 4 + 2 * 9 + 4 = 42,
                    // keeping it away from values used by the blueprint's enemies.
                    int column = (int)((x + half - 1f) * 0.5f);
                    int row = (int)((z + half - 1f) * 0.5f);
                    int salt = 16 + offer.Blueprint.Enemies.Count + row * half + column;
                    if (!scene.TryTraderPoint(0, salt, centre, out Vector3 horizontal)) continue;
                    bool clear = true;
                    // The point must stay clear of every ready trader portal point in the run, not
                    // only the one at this checkpoint.
                    foreach (EndlessTraderNode existing in session.Endless.Traders.Values)
                        if (existing.Ready && !RiftBloodmistPlacementRules.KeepsPortalClear(horizontal.x, horizontal.z, existing.Point.x, existing.Point.z))
                        { clear = false; break; }
                    // When the entry room is loaded, the point must also stay clear of a fixed
                    // entry-room position ten units back from its centre.
                    if (clear && stream.RoomReady(0))
                    {
                        Vector3 girl = stream.EntryScene.RoomPoint(0, new Vector3(0f, 0.15f, -10f));
                        clear = RiftBloodmistPlacementRules.KeepsPortalClear(horizontal.x, horizontal.z, girl.x, girl.z);
                    }
                    if (!clear || !RiftBloodmistPresentation.TryGround(horizontal, out Vector3 point)) continue;
                    // Refuses ground already occupied by a character, using a box whose half
                    // extents are 1.10 by 1.30 by 1.00, centred 1.55 above the ground point and
                    // ignoring triggers.
                    if (Physics.CheckBox(point + Vector3.up * 1.55f, new Vector3(1.10f, 1.30f, 1.00f), Quaternion.identity,
                        LayerMask.GetMask("character", "character_net", "character_noenv"), QueryTriggerInteraction.Ignore)) continue;
                    // Route clearance is checked again in room-local space after grounding, since
                    // the grounded point can differ from the candidate.
                    Vector3 local = Quaternion.Inverse(rotation) * (point - centre);
                    if (!RiftBloodmistPlacementRules.KeepsRoutesClear(local.x, local.z, offer.Blueprint.Openings, offer.Blueprint.DoorWidth)) continue;
                    FinishBloodmistPlacement(session, pending, index, true, point, "supported-portal-clear");
                    return;
                }
                // A placement that has used all 48 candidates ends unplaced; otherwise it keeps
                // its place and resumes next call.
                if (offer.Candidate >= 48)
                    FinishBloodmistPlacement(session, pending, index, false, default, "no-supported-clear-candidate");
                return;
            }
        }
        catch (Exception ex)
        {
            // Any exception pauses the run's placements for good while the queued entries stay in
            // memory.
            _bloodmistPlacementFailed.Add(session.Run);
            _log.LogError("Bloodmist placement paused with its exact sealed opportunity retained; onward travel and normal rewards are unchanged: " + ex);
        }
    }

    /// <summary>
    /// Writes the placement outcome to the journal, then expires offers in retired rooms, stores
    /// the placed offer and removes the pending entry. Callers have already checked the stream and
    /// plan are non-null. A journal failure throws before any state changes, and
    /// StepBloodmistPlacements then marks the run failed.
    /// </summary>
    private void FinishBloodmistPlacement(Session session, List<BloodmistPlacement> pending, int index, bool placed, Vector3 position, string reason)
    {
        BloodmistPlacement offer = pending[index];
        // Ground certainty can make an unavailable opportunity exhaust its candidates after
        // the enterable scene was already retired. Persist the same deterministic expiry rule
        // that future stream frames and resolutions would have eventually applied.
        RiftNativeStreamScene stream = session.Endless!.Stream!;
        List<long> retired = session.BloodmistOffers.Where(o => !stream.RoomReady(o.Value.room) || stream.RoomRetiring(o.Value.room)).Select(o => o.Key).ToList();
        // A new placement evicts the lowest live checkpoint when eight live offers remain; that
        // set has at least eight entries, so Min cannot run on an empty sequence.
        if (placed && session.BloodmistOffers.Count - retired.Count >= 8)
            retired.Add(session.BloodmistOffers.Keys.Where(k => !retired.Contains(k)).Min());
        session.Journal!.Append("bloodmist-placement", new { version = 1, run = session.Run, slot = session.Slot,
            plan = session.Plan!.ContentHash, id = offer.Id, checkpoint = offer.Checkpoint, room = offer.Room,
            epoch = offer.Epoch, placed, position, reason, candidate = offer.Candidate,
            traderPoint = session.Endless.Traders.TryGetValue(offer.Checkpoint, out var t) && t.Ready ? (Vector3?)t.Point : null, portalYaw = 10.75f,
            retiredCheckpoints = retired.ToArray() });
        foreach (long checkpoint in retired) session.BloodmistOffers.Remove(checkpoint);
        // Stored offers always take yaw 0; Add would throw if the checkpoint were already stored.
        if (placed) session.BloodmistOffers.Add(offer.Checkpoint, new RiftBloodmistOfferState
        { id = offer.Id, checkpoint = offer.Checkpoint, room = offer.Room, epoch = offer.Epoch,
          position = position, yaw = 0f });
        pending.RemoveAt(index);
        // Dropping the empty list lets StepBloodmistPlacements return at its first check.
        if (pending.Count == 0) _bloodmistPlacements.Remove(session.Run);
        session.BloodmistRevision = checked(session.BloodmistRevision + 1);
        session.Endless.NextState = 0;
        if (placed)
        {
            // Only members currently inside are told about a new Heart; unplaced outcomes are just
            // logged.
            foreach (Member member in session.Members.Values) if (member.Phase == "inside")
                Notice(member.Peer, L.Wire("A Bloodmist Heart appeared beside the cleared boss room's routes. Its Heart marker is shown on both Rift maps. Any living party member may awaken it."));
        }
        else _log.LogInfo("Bloodmist sealed opportunity " + offer.Id + " ended without a statue: " + reason + "; checkpoint " + offer.Checkpoint + ".");
    }
}
