/*
 * Drives the endless-rift map and objective HUD, answers menu and payment queries, and carries
 * Astral Rift packets over a routed RPC channel. EndlessMapTick rebuilds its room labels and boss
 * highlights only when the run, window hash or boss epoch changes. It refreshes markers into the
 * shared _mapMarkers array every 0.2 seconds and ticks the HUD on every call. Register hooks
 * Receive to the channel, and Receive checks each packet before adding it to _inbox. Send stamps
 * and bounds outgoing packets; a packet addressed to the local peer goes straight into _inbox
 * without serialization.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using Beyond.Core;
using Beyond.Plugin.World;
using Newtonsoft.Json;
using UnityEngine;

namespace Beyond.Plugin.Runtime
{
    internal sealed partial class RiftWalkService : IDisposable
    {
        /// <summary>
        /// The method has three layers: a cached rebind keyed on run, content hash and boss epoch,
        /// then a marker rebuild throttled to five times a second, then HUD ticks that run on every
        /// call. It does nothing until both the local endless stream and its window exist.
        /// </summary>
        private void EndlessMapTick()
        {
            if (_endlessLocal == null || _endlessWindow == null) return;
            // A new PlayState object, detected by reference, restarts _mapStateSeen. Later steps
            // use that state only while it is under 5 seconds old and fall back to _endlessStatus
            // otherwise.
            if (!object.ReferenceEquals(_mapState, PlayState)) { _mapState = PlayState; _mapStateSeen = Now; }
            if (_riftMap == null) _riftMap = new RiftMapHud(_log);
            // A change in any of the three cache keys rebuilds labels and boss rooms. Setting
            // _mapNext to 0 at the end makes the throttled marker block below run on this same
            // call.
            if (_mapRun != _run || _mapHash != _endlessWindow.ContentHash || _mapBossEpoch != _endlessBossEpoch)
            {
                var labels = new Dictionary<int, string>(_endlessWindow.Rooms.Count);
                HashSet<int> bossRooms = new HashSet<int>();
                foreach (var room in _endlessWindow.Rooms)
                {
                    // Labels are keyed by layout index, not room id, so every room in the window
                    // must have a distinct layout index or Dictionary.Add throws.
                    labels.Add(room.Layout.Index, EndlessRoomLabel(room.Id));
                    // Private BossRush candidates: exactly the resident route offer for
                    // each binary choice, never a whole-depth speculative arena.
                    foreach (var offer in _endlessChoices)
                    {
                        long iteration, floor, start;
                        // A room is highlighted when its spine ordinal maps to a boss route whose
                        // iteration equals the offer checkpoint. It also needs either an offer
                        // RoomId ≡ 0 mod 4 on a side route, or an offer RoomId ≡ 1 mod 4 with room
                        // Id ≡ 0 mod 4 strictly between floor and start. Example: offer RoomId 9
                        // with floor 10, start 14 and room Id 12 at ordinal 12 counts, but the
                        // same room at ordinal 10 does not.
                        if (EndlessRiftStreamPlanner.TryBossRoute(room.SpineOrdinal, out iteration, out floor, out start)
                            && iteration == offer.Checkpoint
                            && ((offer.RoomId % 4L == 0L && room.IsSideRoute)
                                || (offer.RoomId % 4L == 1L
                                    && room.Id % 4L == 0L
                                    && room.SpineOrdinal > floor && room.SpineOrdinal < start)))
                            bossRooms.Add(room.Layout.Index);
                    }
                }
                // The admission request may be null here; boss rooms are passed as layout indices
                // to match the label keys.
                _riftMap.Bind(_run, _endlessWindow.MapPlan, _endlessLocal.Origin, labels, _admissionPlan?.Request,
                    bossRooms);
                _mapRun = _run; _mapHash = _endlessWindow.ContentHash; _mapBossEpoch = _endlessBossEpoch; _mapNext = 0;
            }
            // Bloodmist applies only while inside and alive. Offers are passed only in that case,
            // and the active flag also needs _bloodmistClientActive.
            bool bloodmist = _phase == "inside" && !Player.m_localPlayer.IsDead();
            _riftMap.SetBloodmist(bloodmist && _bloodmistClientActive, bloodmist ? BloodmistMapOffers() : null);
            if (Now >= _mapNext)
            {
                // The marker list is rebuilt at most every 0.2 seconds; the HUD ticks after this
                // block still run every frame.
                _mapNext = Now + .2;
                // Markers are written into the preallocated _mapMarkers array. marks.Count is how
                // many are valid, and Snapshot receives both.
                var marks = new ValueWalkBuffer<RiftMapMarker>(_mapMarkers);
                Put(Player.m_localPlayer.transform.position, RiftMapMark.You, L.Text("You"));
                // Possible-arena markers appear only for ready rooms past the trader boss ordinal
                // whose checkpoint has no declared choice yet. Once a choice names that
                // checkpoint, the speculative marker disappears.
                foreach (var room in _endlessWindow.Rooms)
                    if (room.IsBossCandidate && room.SpineOrdinal > _endlessTraderBoss && _endlessLocal.RoomReady(room.Id))
                    {
                        EndlessBossChoice declared = null;
                        foreach (EndlessBossChoice offer in _endlessChoices) if (offer.Checkpoint == room.CheckpointOrdinal) { declared = offer; break; }
                        if (declared == null)
                            Put(_endlessLocal.RoomCentre(room.Id), RiftMapMark.BossCandidate, L.Format("Possible boss arena · room {0}", EndlessRoomLabel(room.Id)), true);
                    }
                // A trader marker appears only once its room has streamed in.
                foreach (var trader in _endlessTraders)
                    if (_endlessLocal.RoomReady(trader.room))
                        Put(trader.position, RiftMapMark.Trader,
                            L.Text("Trader refuge · optional departure"));
                // The escape marker needs room 0 ready and not retiring, so it vanishes while the
                // entry room is being torn down.
                if (_exitPortal != null && _endlessLocal.RoomReady(0) && !_endlessLocal.RoomRetiring(0))
                    Put(_exitPortal.Position, RiftMapMark.Escape,
                        L.Text("Escape · return to entry / no reentry"));
                // The player's room, or the nearest one, drives the combat theme, guidance, labels
                // and the header.
                long currentRoom = _endlessLocal.RoomAtOrNearest(Player.m_localPlayer.transform.position);
                // The theme uses the travel spine ordinal clamped to at least 0, so a negative
                // ordinal is themed as 0.
                if (_admissionPlan != null)
                    _riftMap.SetCombatTheme(_admissionPlan.Request,
                        _admissionPlan.Request.LayoutSeed,
                        Math.Max(0L, EndlessRiftStreamPlanner.TravelSpineOrdinal(currentRoom)));
                string route = "";
                long nextRoom = -1L;
                EndlessRiftGuidance guidance;
                // Guidance is built only while inside, alive and not teleporting. The predicate
                // accepts a room id only if it belongs to the current window and its scene is
                // ready and not retiring.
                if (_phase == "inside" && !Player.m_localPlayer.IsDead()
                    && !Player.m_localPlayer.IsTeleporting()
                    && EndlessRiftGuidance.TryCreate(currentRoom, _endlessChoices, id => {
                        foreach (var bootstrapped in _endlessWindow.Rooms)
                            if (bootstrapped.Id == id)
                                return _endlessLocal.RoomReady(id) && !_endlessLocal.RoomRetiring(id);
                        return false;
                    }, out guidance))
                {
                    var labels = new List<string>(guidance.Rooms.Count);
                    foreach (long id in guidance.Rooms) labels.Add(EndlessRoomLabel(id));
                    route = L.Format("Onward: {0}{1}", string.Join(" → ", labels),
                        guidance.Preparing ? L.Text(" → Preparing next room") : "");
                    // The outgoing socket comes from the layout delta between rooms. Both this
                    // room's socket and the destination's socket rotated by 2 must be passable
                    // before a NEXT marker is placed.
                    if (guidance.NextRoom >= 0L)
                    {
                        var current = EndlessRiftStreamPlanner.GetRoom(_endlessSeed, currentRoom);
                        var next = EndlessRiftStreamPlanner.GetRoom(_endlessSeed, guidance.NextRoom);
                        RiftSocket outgoing = RiftRoomCatalogue.Direction(next.Layout.X - current.Layout.X,
                            next.Layout.Z - current.Layout.Z);
                        var room = _endlessLocal.RoomScene(currentRoom);
                        var destination = _endlessLocal.RoomScene(guidance.NextRoom);
                        if (room != null && destination != null && room.StreamDoorPassable(outgoing)
                            && destination.StreamDoorPassable(RiftRoomCatalogue.Rotate(outgoing, 2)))
                        {
                            // The arrow sits halfway between the room centres, with heading
                            // Atan2(x, z) in degrees. A forward vector of (0,0,10) gives 0° and
                            // (10,0,0) gives 90°.
                            nextRoom = guidance.NextRoom;
                            Vector3 hereCentre = _endlessLocal.RoomCentre(currentRoom);
                            Vector3 nextCentre = _endlessLocal.RoomCentre(guidance.NextRoom);
                            Vector3 forward = nextCentre - hereCentre;
                            Put(Vector3.Lerp(hereCentre, nextCentre, .5f), RiftMapMark.Next,
                                L.Format("NEXT {0}",
                                    EndlessRoomLabel(guidance.NextRoom)), false,
                                Mathf.Atan2(forward.x, forward.z) * Mathf.Rad2Deg, (RiftShrineKind)(-1));
                        }
                        else route = L.Text("Onward: Preparing next doorway.");
                    }
                    // The colour tag is added only when guidance exists, so route stays empty
                    // otherwise and the header falls through to the tier title.
                    route = "<color=#4DFFB8>" + route + "</color>";
                }
                Player player = Player.m_localPlayer;
                // Shrine markers need the shrine run to match, payment, the inside phase, a
                // marker, readiness, a living non-teleporting player and a position inside the
                // shrine. Each offer must also match its room's current content hash, so offers
                // from a replaced room are skipped.
                if (_shrineClientRun == _run && _paidLocal && _phase == "inside" && HasMarker
                    && LocalReady && !player.IsDead() && !player.IsTeleporting()
                    && ShrineContains(_run, player.transform.position))
                    foreach (RiftShrineOfferState offer in _shrineClientOffers)
                        if (_endlessLocal.RoomReady(offer.room) && !_endlessLocal.RoomRetiring(offer.room))
                    foreach (var room in _endlessWindow.Rooms)
                        if (room.Id == offer.room && room.ContentHash == offer.descriptor)
                        { Put(offer.position, RiftMapMark.Shrine, "", false, 0f, (RiftShrineKind)offer.kind); break; }
                // Actors come only from play state fresher than 5 seconds and inside the endless
                // stream. Named actors must be present, while elites show either way; the last
                // argument is true only for an elite that is not present.
                if (_mapState != null && Now - _mapStateSeen < 5)
                    foreach (var actor in _mapState.actors)
                        if (actor.alive && ((actor.named && actor.present) || actor.elite)
                            && _endlessLocal.ContainsPosition(actor.position))
                            Put(actor.position, actor.named
                                ? RiftMapMark.NamedThreat : RiftMapMark.Elite, actor.name,
                                !actor.present);
                // Supply chests are the one marker source that checks capacity, stopping once
                // marks fill _mapMarkers. Each chest also needs a ready, non-retiring room with a
                // matching content hash and a point inside that room's scene.
                foreach (RiftSupplyChest authored in RiftSupplyChest.Loaded)
                {
                    if (marks.Count >= _mapMarkers.Length) break;
                    long room; string descriptor; Vector3 point; bool active;
                    if (authored == null || !authored.TryMapMarker(_run, out room, out descriptor, out point, out active)
                        || !_endlessLocal.RoomReady(room) || _endlessLocal.RoomRetiring(room)) continue;
                    foreach (var item in _endlessWindow.Rooms)
                        if (item.Id == room && item.ContentHash == descriptor
                            && _endlessLocal.RoomScene(room)?.ContainsPosition(point) == true)
                        { Put(point, active ? RiftMapMark.ServiceChest : RiftMapMark.ServiceChestSpent, ""); break; }
                }
                // The objective uses fresh play-state text when available and otherwise the
                // endless status. Density is appended from fresh state, and the status is appended
                // only when it differs from what is already shown.
                string objective = _mapState != null && Now - _mapStateSeen < 5
                    ? L.Resolve(_mapState.objective) : L.Resolve(_endlessStatus);
                if (_mapState != null && Now - _mapStateSeen < 5 && _mapState.density.Length > 0)
                    objective += "\n" + L.Resolve(_mapState.density);
                if (_endlessStatus.Length > 0 && objective != L.Resolve(_endlessStatus))
                    objective += "\n" + L.Resolve(_endlessStatus);
                string room1 = EndlessRoomLabel(currentRoom);
                string englishStatus = L.English(_endlessStatus);
                // ShortStatus gets the English status. If the result is unchanged, the localized
                // status is used; otherwise the shortened English text goes through L.Text.
                string shortStatus = EndlessRiftPreparationRules.ShortStatus(englishStatus, _mapState != null && Now - _mapStateSeen < 5 ? L.Resolve(_mapState.objective) : "");
                shortStatus = shortStatus == englishStatus ? L.Resolve(_endlessStatus) : L.Text(shortStatus);
                // Header priority is the NEXT line when a passable doorway was found, then the
                // route text, then a tier and room title with rank defaulting to 1. The short
                // status line is always appended.
                string header = (nextRoom >= 0L
                    ? L.Format("<color=#4DFFB8>Next: {0} → {1}</color>", room1, EndlessRoomLabel(nextRoom))
                    : route.Length > 0
                        ? route
                        : L.Format("ASTRAL RIFT · TIER {0} · ROOM {1}", _admissionPlan?.Request.Rank ?? 1, room1))
                    + "\n" + shortStatus;
                _riftMap.Snapshot(_mapMarkers, marks.Count,
                    Player.m_localPlayer.transform.position, header);
                // The title prefers the map's theme label and falls back to the generic Astral
                // Rift heading.
                _riftObjectiveTitle = _riftMap.ThemeLabel.Length > 0
                    ? L.Format("{0} · ROOM {1}", _riftMap.ThemeLabel, room1)
                    : L.Format("ASTRAL RIFT · ROOM {0}", room1);
                _riftObjectiveDetail = (route.Length > 0 ? route + "\n" : "") + objective;
            }
            // Any missing link in the chain counts as not blocked, because only an explicit true
            // matches.
            bool hudBlocked = BeyondPlugin.Instance?.Runtime?.Client?.MenuOwnsInput == true;
            _riftMap.Tick(hudBlocked);
            // The objective panel hides while the map is expanded or the map HUD cannot show.
            _riftObjective.Update(!_riftMap.Expanded && RiftMapHud.CanShow(hudBlocked),
                _riftObjectiveTitle, _riftObjectiveDetail, _riftMap.ThemeColour,
                _riftMap.CombatTheme);
        }
        /// <summary>
        /// Nulling _riftMap makes the next EndlessMapTick build a new HUD. The cache keys, timers,
        /// objective texts, play state and quest map state all return to their empty starting
        /// values.
        /// </summary>
        internal void MapDispose()
        {
            _riftMap?.Dispose(); _riftMap = null; _mapRun = _mapHash = ""; _mapBossEpoch = -1L;
            _mapNext = _mapStateSeen = 0d; _riftObjective.Dispose();
            _riftObjectiveTitle = _riftObjectiveDetail = ""; _mapState = null; MapTraderPoint = null;
            _questMapEscortHash = ""; _questMapEscortLegacyHash = ""; _questMapEscortPreviousHash = ""; _questMapEscortCavePackHash = ""; _questMapStage = QuestMapObjectiveStage.InitialReposition;
            _questGuardMap = null; _questGuardMapPlan = null; _questGuardMapRun = _questGuardMapToken = _questGuardMapHash = ""; _questGuardMapSeen = 0d;
        }
        /// <summary>
        /// On a server, the first session opened by this peer that is neither resetting nor closing
        /// decides. Without such a session the local view is used: null when there is no phase and
        /// no marker, otherwise _paidLocal.
        /// </summary>
        internal bool? MenuPaid
        {
            get
            {
                if (ZNet.instance?.IsServer() == true)
                    foreach (Session active in _sessions.Values)
                        if (active.Opener != ZNet.GetUID() || active.Resetting || active.Closing) continue;
                        else return active.Paid;
                if (_phase.Length == 0 && !HasMarker) return null;
                return _paidLocal;
            }
        }
        /// <summary>
        /// An active local scene wins and prefers the admission plan over the scene's own plan.
        /// Next comes this host's own live session, and otherwise null.
        /// </summary>
        internal RiftPlan MenuPlan
        {
            get
            {
                if (_localScene != null && (_phase.Length > 0 || HasMarker)) return _admissionPlan ?? _localScene.Plan;
                if (ZNet.instance?.IsServer() == true)
                    foreach (Session active in _sessions.Values)
                        if (active.Opener != ZNet.GetUID() || active.Resetting || active.Closing) continue;
                        else return active.Plan;
                return null;
            }
        }
        /// <summary>
        /// Cancelling is refused once a marker exists or the player is inside. A locally pending,
        /// preparing or prepared opener with 32-character run and token values can cancel before
        /// the server replies. On a server, the first own session not resetting and not actually
        /// inside decides, and any member in a transfer or hub phase blocks it.
        /// </summary>
        internal bool MenuCanCancel
        {
            get
            {
                if (HasMarker || Inside) return false;
                // Pending and ready are cancellable on the server and as an
                // immediate client guard until the server's response arrives.
                if (_openerRun.Length == 32 && _openerToken.Length == 32
                    && (_phase == "opening" || _phase == "preparing" || _phase == "prepared")) return true;
                if (ZNet.instance?.IsServer() != true) return false;
                foreach (Session s in _sessions.Values)
                    if (s.Opener != ZNet.GetUID() || s.Resetting || ActualInside(s)) continue;
                    else {
                        foreach (Member member in s.Members.Values)
                            if (member.Phase == "arriving" || member.Phase == "returning" || member.Phase == "hub"
                                || member.Phase == "hubreturn" || member.Phase == "hubcancel") return false;
                        return true;
                    }
                return false;
            }
        }
        /// <summary>
        /// Only x and z are checked for NaN and infinity, and y is ignored. Endless stream zones
        /// (local, retained, then each session) are tried before grass areas of the local, retained
        /// and session scenes.
        /// </summary>
        internal bool NavigationAt(Vector3 point)
        {
            if (float.IsNaN(point.x) || float.IsInfinity(point.x) || float.IsNaN(point.z) || float.IsInfinity(point.z)) return false;
            if (ZoneContains(_endlessLocal, point)) return true;
            foreach (var retained in _retainedStreams) if (ZoneContains(retained.Item3, point)) return true;
            foreach (var active in _sessions.Values) if (ZoneContains(active.Endless?.Stream, point)) return true;
            if (GrassContains(_localScene, point)) return true;
            foreach (var retained in _retainedScenes) if (GrassContains(retained.Item3, point)) return true;
            foreach (var active in _sessions.Values) if (GrassContains(active.Scene, point)) return true;
            return false;
        }
        /// <summary>
        /// Captures the run, token, hash and origin that AcceptsPayment later requires an entry
        /// payment to match.
        /// </summary>
        private void RememberPaymentPlan(RiftWalkPacket packet)
        {
            _paymentPlanRun = packet.run;
            _paymentPlanToken = packet.token;
            _paymentPlanHash = packet.hash;
            _paymentPlanOrigin = packet.origin;
        }
        /// <summary>
        /// Every condition must hold: paid, prepared, ready, no marker, a living non-teleporting
        /// player, and run, token and hash matching the remembered plan. The operation must be an
        /// entry at floor 20, whose amount equals EntryPriceRules.RiftCoins for the plan's rank and
        /// rules and whose source is "rift:entry:" followed by the run. Outdoors the player must be
        /// within 12 units of the plan origin; otherwise they must be in the shared trader hub with
        /// a hub-phase marker whose origin matches within 0.01.
        /// </summary>
        internal bool AcceptsPayment(CommerceOperation operation)
        {
            Player p = Player.m_localPlayer;
            if (_disposed || !_paidLocal || _admissionPlan?.Request.QuestPreview > 0 || _phase != "prepared" || !LocalReady || HasMarker || p == null || p.IsDead() || p.IsTeleporting()
                || _run != _paymentPlanRun || _token != _paymentPlanToken || _hash != _paymentPlanHash || _admissionPlan?.ContentHash != _hash
                || operation.kind != "entry" || operation.run != _run || operation.floor != 20
                || operation.amount != EntryPriceRules.RiftCoins(_admissionPlan.Request.Rank,
                    _admissionPlan.Request.BalanceRule, _admissionPlan.Request.EntryRule) || operation.source != "rift:entry:" + _run) return false;
            if (Outdoor(p.transform.position)) return Vector3.Distance(p.transform.position, _paymentPlanOrigin) <= 12f;
            Beyond.Plugin.Integration.VisitChainMarker.Record marker;
            return SharedTraderHubSpace.Contains(p.transform.position)
                && Beyond.Plugin.Integration.VisitChainMarker.TryRead(p, out marker) && marker.Phase == "hub"
                && Vector3.Distance(marker.Origin, _paymentPlanOrigin) < .01f;
        }
        /// <summary>
        /// A null _outcomes or one not ready to retire counts as pending, and the || short-circuits
        /// before Records is read. Otherwise the run is pending while any record names it.
        /// </summary>
        internal bool HasPendingResults(string run)
        {
            return _outcomes?.RetirementReady != true || _outcomes.Records.Any(result => result.run == run);
        }
        // --- Empowered-rift uplink ------------------------------------------------

        internal bool ProphecyGiftReady => MapScoped && _phase == "inside";

        /// <summary>
        /// Both rects are null whenever the map is not scoped.
        /// </summary>
        internal void EmpoweredHudObjective(out RectTransform heading, out RectTransform detail)
        {
            heading = MapScoped ? _riftObjective.HeadingRect : null;
            detail = MapScoped ? _riftObjective.DetailRect : null;
        }

        /// <summary>
        /// Returns true only inside a scoped map with a compact HUD root available, and map stays
        /// null otherwise.
        /// </summary>
        internal bool TryProphecyHudMap(out RectTransform map)
        {
            map = null;
            if (_phase != "inside" || !MapScoped) return false;
            map = _riftMap?.CompactHudRoot;
            return map != null;
        }

        /// <summary>
        /// Registration happens once per ZRoutedRpc instance, so repeated calls are no-ops until
        /// that instance is replaced.
        /// </summary>
        void Register()
        {
            if (_rpc == ZRoutedRpc.instance) return;
            _rpc = ZRoutedRpc.instance;
            _rpc.Register<ZPackage>(Channel, Receive);
        }

        /// <summary>
        /// Oversized packages and a full inbox of 128 entries drop packets silently. Clients accept
        /// only the server peer, and servers accept themselves or a connected peer.
        /// </summary>
        void Receive(long sender, ZPackage package)
        {
            if (_disposed || ZNet.instance == null || package.Size() > 32768 || _inbox.Count >= 128)
                return;
            bool server = ZNet.instance.IsServer();
            if (!server && ZNet.instance.GetServerPeer()?.m_uid != sender) return;
            if (server && sender != ZNet.GetUID() && ZNet.instance.GetPeer(sender) == null) return;
            try
            {
                string raw = package.ReadString();
                // The 32000-character string limit matches the limit Send enforces before writing.
                if (raw.Length > 32000) return;
                RiftWalkPacket packet = ProtocolJson.Read<RiftWalkPacket>(raw);
                // Any failed check drops the packet without logging. The checks require version 2,
                // this world, slot 0–3, and 32-hex "N" GUIDs or empty strings in id fields. Hashes
                // must be empty or 64 characters, and questPreview must be 0–3 and excludes paid
                // or endless packets. Remaining time must be finite and within 0–610, and stream
                // ordinals must lie within bounds. Boss values must end in 9 (9, 19, 29…). Mirror,
                // quest victory, loot and bloodmist fields are allowed only for the packet kinds
                // that use them.
                if (packet == null || packet.version != 2 || packet.world != World
                    || packet.slot < 0 || packet.slot >= 4 || packet.kind == null
                    || packet.kind.Length > MaximumTabletChestItems
                    || packet.questPreview < 0 || packet.questPreview > 3
                    || packet.questPreview > 0 && (packet.paid || packet.endless)
                    || packet.run == null || packet.token == null || packet.hash == null || packet.text == null || packet.text.Length > 512
                    || packet.run.Length != 0 && !Guid.TryParseExact(packet.run, "N", out _)
                    || packet.token.Length != 0 && !Guid.TryParseExact(packet.token, "N", out _)
                    || packet.hash.Length != 0 && packet.hash.Length != 64
                    || packet.participant < 0 || packet.participant >= MaximumTabletChestItems
                    || packet.dismissedBefore < 0 || packet.rewardGeneration == null || packet.rewardSequence < 0
                    || packet.rewardGeneration.Length != 0
                    && (!Guid.TryParseExact(packet.rewardGeneration, "N", out _) || packet.rewardSequence <= 0)
                    || !RiftPointGrantRules.ValidRewardRule(packet.rewardRule, packet.rewardTier)
                    || packet.characterEpoch == null
                    || packet.characterEpoch.Length != 0
                    && !Guid.TryParseExact(packet.characterEpoch, "N", out _)
                    || packet.tierEvent == null
                    || packet.tierEvent.Length != 0
                    && !Guid.TryParseExact(packet.tierEvent, "N", out _)
                    || packet.pointEvent == null
                    || packet.pointEvent.Length != 0
                    && (!Guid.TryParseExact(packet.pointEvent, "N", out _)
                        || packet.kind is not ("point" or "pointdone") || packet.streamBoss < 9
                        || packet.streamBoss > 2305843009213693950L || packet.streamBoss % 10L != 9L)
                    || float.IsNaN(packet.remaining) || float.IsInfinity(packet.remaining)
                    || packet.remaining < 0 || packet.remaining > 610f
                    || packet.chapter < 0 || packet.streamGeneration < 0
                    || packet.streamWalkGeneration < 0 || packet.streamWalkGeneration > packet.streamGeneration
                    || packet.streamFirst < 0 || packet.streamLast < packet.streamFirst
                    || packet.streamLast > 2305843009213693950L
                    || packet.streamFront < 0 || packet.streamBack < 0
                    || packet.streamBack > 2305843009213693950L
                    || packet.streamDrop < -1 || packet.streamBoss < -1 || packet.streamDropGeneration < 0
                    || packet.streamHash == null || packet.streamHash.Length != 0 && packet.streamHash.Length != 64
                    || packet.streamParty == null || packet.streamParty.Length > MaximumTabletChestItems
                    || packet.streamBossEpoch < 0 || packet.streamChoices == null || packet.streamChoices.Length > 8
                    || packet.streamTraders == null || packet.streamTraders.Length > 8
                    || !ValidTabletHazards(packet)
                    || packet.tabletSequence < 0
                    || packet.tabletPhase == null || packet.tabletPhase.Length > 24
                    || packet.tablet != null && (!EmpoweredRiftSnapshot.TryRestore(packet.tablet, out _, out string tabletError)
                        || packet.tabletSequence <= 0)
                    || packet.nodes == null || packet.nodes.Length > 120 || !ValidPacketOrigin(packet)
                    || !QuestJourneyState.Valid(packet.questJourney)
                    || !QuestRetainedState.Valid(packet.questRetained) || packet.kind != "queststate" && packet.questRetained.Length != 0
                    || packet.questAttempt == null || packet.questAttempt.Length != 0 && !Guid.TryParseExact(packet.questAttempt, "N", out _)
                    || packet.questMirrorNonce == null
                    || packet.questMirrorNonce.Length != 0
                    && (!Guid.TryParseExact(packet.questMirrorNonce, "N", out _)
                        || packet.kind is not ("mirrorrequest" or "mirrorweapon")
                        || !ValidMirrorPacketContext(packet))
                    || packet.questMirrorDamage == null
                    || packet.kind == "mirrorweapon" && !QuestMirrorCombatRules.ValidDamage(packet.questMirrorDamage)
                    || packet.kind != "mirrorweapon" && packet.questMirrorDamage.Length != 0
                    || packet.questMirrorBuild == null
                    || packet.kind == "mirrorweapon" && !QuestMirrorCombatRules.ValidBuild(packet.questMirrorBuild)
                    || packet.kind != "mirrorweapon" && packet.questMirrorBuild.Length != 0
                    || packet.questVictoryXp < 0 || packet.questVictoryXp > 100000
                    || packet.questVictoryXp != 0
                    && (packet.kind != "questvictory" || packet.questPreview != 3)
                    || packet.lootProof
                    && !RiftBossUniquePolicy.PositionValid(packet.slot,
                            packet.lootPosition.x, packet.lootPosition.y, packet.lootPosition.z)
                    || packet.bloodmistAdmission == null || packet.bloodmistAtlas == null
                    || packet.bloodmistDeath && (!BloodmistDigest(packet.bloodmistAdmission)
                        || !BloodmistDigest(packet.bloodmistAtlas))
                    || !packet.bloodmistDeath && (packet.bloodmistAdmission.Length != 0
                        || packet.bloodmistAtlas.Length != 0)) return;
                // Each node name must be non-null and at most 48 characters.
                foreach (string node in packet.nodes) if (node == null || node.Length > 48) return;
                // Each party entry must decode as a stream room.
                foreach (long member in packet.streamParty)
                    if (!EndlessRiftStreamPlanner.TryDecode(member, out _, out _)) return;
                // Each choice needs a checkpoint of at least 9 ending in 9, an epoch from 1 to
                // streamBossEpoch, and a checkpoint unique in the packet. Its room must decode to
                // that checkpoint with declaration 0 or 1. For example, checkpoint 19 passes,
                // while 20 or a second 19 rejects the whole packet.
                var choiceRooms = new HashSet<long>();
                foreach (RiftBossChoiceState choice in packet.streamChoices)
                    if (choice == null || choice.checkpoint < 9L
                        || choice.checkpoint % 10L != 9L || choice.epoch <= 0
                        || choice.epoch > packet.streamBossEpoch || !choiceRooms.Add(choice.checkpoint)
                        || !EndlessRiftStreamPlanner.TryDecode(choice.room, out long decodedRoom, out int declaration)
                        || decodedRoom != choice.checkpoint || declaration is < 0 or > 1)
                        return;
                // Traders follow the same checkpoint and decoding rules, keyed by boss, and their
                // position must also be a valid anchor for the packet's slot.
                var traderRooms = new HashSet<long>();
                foreach (RiftStreamTraderState trader in packet.streamTraders)
                    if (trader == null || trader.boss < 9L
                        || trader.boss > 2305843009213693950L
                        || trader.boss % 10L != 9L
                        || !traderRooms.Add(trader.boss)
                        || !EndlessRiftStreamPlanner.TryDecode(trader.room, out long decodedRoom, out int declaration)
                        || decodedRoom != trader.boss || declaration is < 0 or > 1
                        || !RiftWalkSpace.ValidAnchor(packet.slot, trader.position.x, trader.position.y,
                            trader.position.z, 0f))
                        return;
                // A streamDrop of -1 means no drop; any non-negative value must decode.
                if (packet.streamDrop >= 0L && !EndlessRiftStreamPlanner.TryDecode(packet.streamDrop, out _, out _)) return;
                // Optional nested states are validated only when present and are rejected as a
                // whole on the first failure.
                if (packet.riftState != null && !ValidState(packet.riftState, packet.endless, packet.slot)) return;
                if (packet.bloodmist != null && !ValidBloodmistState(packet.bloodmist, packet.slot)) return;
                if (packet.shrines != null && !ValidShrineState(packet.shrines, packet.slot)) return;
                // On a server, quest guard maps are accepted only from the host itself.
                if (packet.questGuards != null && (!ValidQuestGuardMap(packet) || server && sender != ZNet.GetUID())) return;
                // Only packets passing every check reach _inbox, paired with the sender's id.
                _inbox.Enqueue((sender, packet));
            }
            catch (Exception error)
            {
                // Exceptions such as malformed JSON are logged at most once every 10 seconds, by
                // exception type name only.
                if (Time.unscaledTime < _nextRejectedLog) return;
                _nextRejectedLog = Time.unscaledTime + 10f;
                _log.LogWarning("Rejected malformed Astral Rift packet: " + error.GetType().Name);
            }
        }

        /// <summary>
        /// Mirror traffic is allowed for quest preview 3. Outside previews it needs an endless
        /// packet with a boss checkpoint ending in 9, a positive boss epoch and a 64-hex stream
        /// hash. Its drop must also decode to that boss room with declaration 0 or 1.
        /// </summary>
        static bool ValidMirrorPacketContext(RiftWalkPacket packet)
        {
            return packet.questPreview == 3
                || packet.questPreview == 0 && packet.endless
                    && packet.streamBoss >= 9L
                    && packet.streamBoss % 10L == 9L
                    && packet.streamBoss <= 2305843009213693950L
                    && packet.streamBossEpoch > 0 && BloodmistDigest(packet.streamHash)
                    && EndlessRiftStreamPlanner.TryDecode(packet.streamDrop, out long droppedRoom,
                            out int dropDeclaration) && droppedRoom == packet.streamBoss
                    && dropDeclaration is >= 0 and <= 1;
        }

        /// <summary>
        /// Accepts exactly 64 hexadecimal characters in either case; callers check for null before
        /// calling.
        /// </summary>
        static bool BloodmistDigest(string value)
        {
            if (value.Length != 64) return false;
            foreach (char c in value)
                if (!(c >= '0' && c <= '9') && !(c >= 'a' && c <= 'f')
                    && !(c >= 'A' && c <= 'F')) return false;
            return true;
        }

        /// <summary>
        /// The world stamp and 512-bound wire text mirror the checks in Receive. A packet for the
        /// local peer goes straight to _inbox without serialization. Remote sends throw rather than
        /// send a payload the receiver would drop for size.
        /// </summary>
        void Send(long peer, RiftWalkPacket packet)
        {
            packet.world = World;
            packet.text = L.BoundWire(L.Wire(packet.text), 512);
            if (peer == ZNet.GetUID()) { _inbox.Enqueue((peer, packet)); return; }
            string wire = ProtocolJson.Write(packet);
            if (wire.Length > 32000)
                throw new InvalidOperationException("Rift plan exceeds the bounded protocol budget.");
            var envelope = new ZPackage();
            envelope.Write(wire);
            if (envelope.Size() > 32768)
                throw new InvalidOperationException("Rift protocol byte limit exceeded.");
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, Channel, envelope);
        }
    }
}
