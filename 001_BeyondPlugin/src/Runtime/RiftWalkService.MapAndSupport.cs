/*
 * Drives the rift map HUD and objective text, answers menu and navigation queries about the
 * current rift, exchanges optional-creature support proofs between peers and the server, and
 * checks entry payments against the remembered plan. EndlessMapTick rebinds the map whenever the
 * run, window content hash or boss epoch changes. Every 0.2 s it rebuilds the marker buffer and
 * objective strings, then ticks the map and objective each call. Clients send "optsupport" packets
 * every 2 s, and the server keeps each as a per-peer proof for 10 s. RememberPaymentPlan must run
 * before MatchesPaymentPlan and AcceptsPayment can succeed, since they compare against the values
 * it stores.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Beyond.Core;
using Beyond.Plugin.Integration;
using Beyond.Plugin.World;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace Beyond.Plugin.Runtime
{
    internal sealed partial class RiftWalkService : IDisposable
    {
        // Prophecy may use this only while the payer is already authenticated inside.
        internal bool ProphecyGiftReady => MapScoped && _phase == "inside";
        /// <summary>
        /// Only the heading is ever supplied, and only while map-scoped; the detail output is
        /// always null.
        /// </summary>
        internal void EmpoweredHudObjective(out RectTransform heading, out RectTransform detail)
        {
            heading = MapScoped ? _riftObjective.HeadingRect : null;
            detail = null;
        }
        internal RectTransform CompactHudRoot => MapScoped ? _riftMap?.CompactHudRoot : null;
        internal RectTransform ReflowEmpoweredHud(bool mapMoved)
        {
            return MapScoped ? _riftMap?.ReflowEmpoweredHud(mapMoved) : null;
        }
        /// <summary>
        /// Fails unless the phase is "inside" and the map is scoped, and also fails when no map or
        /// compact root exists yet.
        /// </summary>
        internal bool TryProphecyHudMap(out RectTransform map)
        {
            map = null;
            if (_phase != "inside" || !MapScoped) return false;
            map = _riftMap?.CompactHudRoot;
            return map != null;
        }

        /// <summary>
        /// On a server, takes Paid from the first session this peer opened that is neither
        /// resetting nor closing. When that yields null (on a client, or with no such session), it
        /// falls back to _paidLocal once a phase or marker exists, and otherwise returns null. A
        /// session value of false is not null, so it wins over the local flag.
        /// </summary>
        internal bool? MenuPaid => (ZNet.instance?.IsServer() == true
            ? _sessions.Values.FirstOrDefault(item => item.Opener == ZNet.GetUID() && !item.Resetting && !item.Closing)?.Paid
            : null)
            ?? (_phase.Length > 0 || HasMarker ? _paidLocal : (bool?)null);
        // Menu budget follows the replayed payment, not the pre-entry cost preview.
        internal RiftPlan MenuPlan => (_localScene != null && (_phase.Length > 0 || HasMarker)
            ? _admissionPlan ?? _localScene.Plan
            : null)
            ?? (ZNet.instance?.IsServer() == true
                ? _sessions.Values.FirstOrDefault(item => item.Opener == ZNet.GetUID() && !item.Resetting && !item.Closing)?.Plan
                : null);
        /// <summary>
        /// Cancelling is refused once a marker exists or the walker is inside. Local progress alone
        /// allows it; otherwise only the server can cancel its own open session.
        /// </summary>
        internal bool MenuCanCancel
        {
            get
            {
                if (HasMarker || Inside) return false;
                // Local progress needs a full 32-character opener run and token plus an early
                // phase; an "inside" phase or a partly set pair does not count.
                bool localProgress = _openerRun.Length == 32 && _openerToken.Length == 32 &&
                                     _phase is "opening" or "preparing" or "prepared";
                if (localProgress) return true;
                if (ZNet.instance?.IsServer() != true) return false;
                Session opened = _sessions.Values.FirstOrDefault(session => session.Opener == ZNet.GetUID() &&
                    !session.Resetting && !ActualInside(session));
                // All() is true on an empty member table, so a session with no members can be
                // cancelled. A single member that is arriving, returning or in any hub phase
                // blocks it.
                return opened != null && opened.Members.Values.All(member => member.Phase
                        is not ("arriving" or "returning" or "hub" or "hubreturn" or "hubcancel"));
            }
        }

        /// <summary>
        /// A null scene counts as not containing the point, so callers can pass optional scenes
        /// directly.
        /// </summary>
        private static bool ContainsRiftPosition(RiftNativeStreamScene scene, Vector3 point) => scene != null && scene.ContainsPosition(point);
        private static bool ContainsRiftPosition(RiftNativeScene scene, Vector3 point) => scene != null && scene.ContainsPosition(point);

        /// <summary>
        /// Streamed scenes (local endless, retained streams, each session's stream) are checked
        /// before fixed scenes (local, retained, session), and the first hit returns true. Only x
        /// and z are validated; a NaN or infinite value there rejects the point before any scene is
        /// asked.
        /// </summary>
        internal bool NavigationAt(Vector3 point)
        {
            if (float.IsNaN(point.x) || float.IsInfinity(point.x) || float.IsNaN(point.z) || float.IsInfinity(point.z)) return false;
            if (ContainsRiftPosition(_endlessLocal, point)) return true;
            foreach (var retained in _retainedStreams)
                if (ContainsRiftPosition(retained.Scene, point)) return true;
            foreach (var session in _sessions.Values)
                if (ContainsRiftPosition(session.Endless?.Stream, point)) return true;
            if (ContainsRiftPosition(_localScene, point)) return true;
            foreach (var retained in _retainedScenes)
                if (ContainsRiftPosition(retained.Scene, point)) return true;
            foreach (var session in _sessions.Values)
                if (ContainsRiftPosition(session.Scene, point)) return true;
            return false;
        }

        private void EndlessMapTick()
        {
            // Outside an endless rift with a planned window there is nothing to draw, and the map
            // object is not even created.
            if (_endlessLocal == null || _endlessWindow == null) return;
            // A new PlayState instance restarts the freshness clock; later actor, objective and
            // density reads trust this state only for 5 s after it was first seen.
            if (!ReferenceEquals(_mapState, PlayState))
            {
                _mapState = PlayState;
                _mapStateSeen = Now;
            }
            _riftMap ??= new RiftMapHud(_log);
            // Rebinding happens only when the run, the window's content hash or the boss epoch
            // changes. Setting _mapNext to zero forces the marker refresh below in the same call.
            if (_mapRun != _run || _mapHash != _endlessWindow.ContentHash ||
                _mapBossEpoch != _endlessBossEpoch)
            {
                Dictionary<int, string> labels = new(_endlessWindow.Rooms.Count);
                HashSet<int> currentChoices = new();
                foreach (EndlessRiftStreamRoom window in _endlessWindow.Rooms)
                {
                    // Layout indexes must be unique within the window, because Dictionary.Add
                    // throws on a repeated key.
                    labels.Add(window.Layout.Index, EndlessRoomLabel(window.Id));
                    // A room counts as a current choice when its spine ordinal has a boss route
                    // whose intended checkpoint equals the choice's. For a choice RoomId with
                    // remainder 0 the room must be a side route. For remainder 1 its own Id must
                    // be a multiple of 4 and its ordinal strictly between before and after; e.g.
                    // RoomId 9, window Id 12, ordinal 5, before 3, after 7 is included.
                    foreach (EndlessBossChoice choice in _endlessChoices)
                        if (EndlessRiftStreamPlanner.TryBossRoute(window.SpineOrdinal,
                                out long intended, out long before, out long after) &&
                            intended == choice.Checkpoint &&
                            ((choice.RoomId % 4L == 0L &&
                              window.IsSideRoute) ||
                             (choice.RoomId % 4L == 1L &&
                              window.Id % 4L == 0L &&
                              window.SpineOrdinal > before && window.SpineOrdinal < after)))
                            currentChoices.Add(window.Layout.Index);
                }
                _riftMap.Bind(_run, _endlessWindow.MapPlan, _endlessLocal.Origin,
                    labels, _admissionPlan?.Request, currentChoices);
                _mapRun = _run; _mapHash = _endlessWindow.ContentHash;
                _mapBossEpoch = _endlessBossEpoch; _mapNext = 0d;
            }
            // Bloodmist is shown only while inside and alive; otherwise its offers are passed as
            // null.
            bool mapVisible = _phase == "inside" && !Player.m_localPlayer.IsDead();
            _riftMap.SetBloodmist(mapVisible && _bloodmistClientActive,
                mapVisible ? BloodmistMapOffers() : null);
            if (Now >= _mapNext)
            {
                // Markers and objective strings refresh at most every 0.2 s; between refreshes the
                // map keeps the last snapshot.
                _mapNext = Now + 0.2d;
                // AddEndlessMapMarker raises mapCount; markers past the buffer capacity are dropped.
                int mapCount = 0;
                void AddEndlessMapMarker(Vector3 position, RiftMapMark mark, string label = "", bool area = false,
                    float heading = 0f, RiftShrineKind shrineKind = RiftShrineKind.None)
                {
                    if (mapCount >= _mapMarkers.Length) return;
                    _mapMarkers[mapCount++] = new RiftMapMarker(position, mark, label, area, heading, shrineKind);
                }
                Vector3 playerPos = Player.m_localPlayer.transform.position;
                // The player marker is added first, so it is never the one dropped when the buffer
                // fills.
                AddEndlessMapMarker(playerPos, RiftMapMark.You, L.Text("You"));
                foreach (EndlessRiftStreamRoom window in _endlessWindow.Rooms)
                {
                    // The native overview is a live exit map; stored walkthrough facts
                    // never make a retiring room or escape avenue impossible.
                    if (window.IsBossCandidate && window.SpineOrdinal > _endlessTraderBoss &&
                        _endlessLocal.RoomReady(window.Id))
                    {
                        EndlessBossChoice placed = null;
                        foreach (EndlessBossChoice choice in _endlessChoices)
                            if (choice.Checkpoint == window.CheckpointOrdinal) { placed = choice; break; }
                        // A selected boss is represented by the native boss marker. Surface
                        // only current candidate sites when no boss has yet chosen this site.
                        if (placed == null)
                            AddEndlessMapMarker(_endlessLocal.RoomCentre(window.Id), RiftMapMark.BossCandidate,
                                L.Format("Possible boss arena · room {0}", EndlessRoomLabel(window.Id)), true);
                    }
                }
                foreach (RiftStreamTraderState trader in _endlessTraders)
                    if (_endlessLocal.RoomReady(trader.room))
                        AddEndlessMapMarker(trader.position, RiftMapMark.Trader,
                            L.Text("Trader refuge · optional departure"));
                // Escape is offered only while room 0 is ready and not retiring.
                if (_exitPortal != null && _endlessLocal.RoomReady(0L) &&
                    !_endlessLocal.RoomRetiring(0L))
                    AddEndlessMapMarker(_exitPortal.Position, RiftMapMark.Escape,
                        L.Text("Escape · return to entry / no reentry"));
                long currentRoom = _endlessLocal.RoomAtOrNearest(playerPos);
                // Rank/theme is the admitted request; the coordinate seed and stream
                // overrides may put a host-linked room far down the normal spine.
                if (_admissionPlan != null)
                    _riftMap.SetCombatTheme(_admissionPlan.Request,
                        _admissionPlan.Request.LayoutSeed,
                        Math.Max(0L, EndlessRiftStreamPlanner.TravelSpineOrdinal(currentRoom)));
                string path = "";
                long nextRoom = -1L;
                // Guidance is built only for a living, non-teleporting walker inside. Its room
                // predicate accepts an Id only if it is in the current window, ready and not
                // retiring.
                if (_phase == "inside" && !Player.m_localPlayer.IsDead() &&
                    !Player.m_localPlayer.IsTeleporting() &&
                    EndlessRiftGuidance.TryCreate(currentRoom, _endlessChoices,
                        id => { foreach (var r in _endlessWindow.Rooms) if (r.Id == id) return
                            _endlessLocal.RoomReady(id) && !_endlessLocal.RoomRetiring(id); return false; },
                        out EndlessRiftGuidance guidance))
                {
                    List<string> labels = new(guidance.Rooms.Count);
                    foreach (long guided in guidance.Rooms) labels.Add(EndlessRoomLabel(guided));
                    path = L.Format("Onward: {0}{1}", string.Join(" → ", labels),
                        guidance.Preparing ? L.Text(" → Preparing next room") : "");
                    if (guidance.NextRoom >= 0L)
                    {
                        EndlessRiftStreamRoom from = EndlessRiftStreamPlanner.GetRoom(_endlessSeed, currentRoom);
                        EndlessRiftStreamRoom to = EndlessRiftStreamPlanner.GetRoom(_endlessSeed, guidance.NextRoom);
                        // The direction comes from the layout offset between the two rooms. The
                        // next room's matching door is that direction rotated by 2, the opposite
                        // side. A missing room scene yields false, so the doorway counts as
                        // blocked.
                        RiftSocket direction = RiftRoomCatalogue.Direction(
                            to.Layout.X - from.Layout.X, to.Layout.Z - from.Layout.Z);
                        bool doorsUnblocked = _endlessLocal.RoomScene(currentRoom)?.
                            StreamDoorPassable(direction) == true &&
                            _endlessLocal.RoomScene(guidance.NextRoom)?.
                            StreamDoorPassable(RiftRoomCatalogue.Rotate(direction, 2)) == true;
                        if (doorsUnblocked)
                        {
                            nextRoom = guidance.NextRoom;
                            Vector3 fromCentre = _endlessLocal.RoomCentre(currentRoom);
                            Vector3 toCentre = _endlessLocal.RoomCentre(guidance.NextRoom);
                            Vector3 flow = toCentre - fromCentre;
                            // The marker sits midway between the room centres, and its heading is
                            // Atan2(x, z) in degrees. A flow of (0, 0, 10) gives 0°, and (10, 0,
                            // 0) gives 90°.
                            AddEndlessMapMarker(Vector3.Lerp(fromCentre, toCentre, .5f),
                                RiftMapMark.Next, L.Format("NEXT {0}", EndlessRoomLabel(guidance.NextRoom)),
                                false, Mathf.Atan2(flow.x, flow.z) * Mathf.Rad2Deg);
                        }
                        else path = L.Text("Onward: Preparing next doorway.");
                    }
                    // The path gets its colour only when guidance was created; otherwise it stays
                    // empty and the fallback description is used.
                    path = "<color=#4DFFB8>" + path + "</color>";
                }
                    // An adoptable shrine is a shared local candidate. Its transient
                    // empowerment remains the private fact for whichever walker owns it.
                    Player player = Player.m_localPlayer;
                    // Shrine offers appear only for a paid, marked, ready walker standing in this
                    // run's shrine space. An offer must lie in a ready, non-retiring room whose
                    // window content hash equals the offer's descriptor, and the first matching
                    // room ends the inner search.
                    if (_shrineClientRun == _run && _paidLocal && _phase == "inside" && HasMarker && LocalReady &&
                        !player.IsDead() && !player.IsTeleporting() && ShrineContains(_run, player.transform.position))
                        foreach (var offer in _shrineClientOffers)
                            if (_endlessLocal.RoomReady(offer.room) && !_endlessLocal.RoomRetiring(offer.room))
                                foreach (EndlessRiftStreamRoom planned in _endlessWindow.Rooms)
                                    if (planned.Id == offer.room && planned.ContentHash == offer.descriptor)
                                    { AddEndlessMapMarker(offer.position, RiftMapMark.Shrine, "",
                                        false, 0f, (RiftShrineKind)offer.kind); break; }
                    // Runtime creatures/bosses are room-scoped authority facts. Their
                    // last local presence gives a stale symbol even when no snapshot column survived.
                    if (_mapState != null && Now - _mapStateSeen < 5d)
                        foreach (RiftActorState actor in _mapState.actors)
                            if (actor.alive && (actor.named && actor.present || actor.elite) &&
                                _endlessLocal.ContainsPosition(actor.position))
                                AddEndlessMapMarker(actor.position, actor.named ? RiftMapMark.Boss : RiftMapMark.Elite,
                                    actor.name, !actor.present);
                    // The chest scan stops as soon as the marker buffer is full.
                    foreach (RiftSupplyChest c in RiftSupplyChest.Loaded)
                    {
                        if (mapCount >= _mapMarkers.Length) break;
                        // A chest marker needs a ready, non-retiring room whose window content
                        // hash matches the chest's. Its point must also lie inside that room's
                        // scene.
                        if (c == null || !c.TryMapMarker(_run, out long markerRoom, out string markerHash,
                            out Vector3 markerPoint, out bool markerOpened)) continue;
                        if (!_endlessLocal.RoomReady(markerRoom) || _endlessLocal.RoomRetiring(markerRoom)) continue;
                        foreach (EndlessRiftStreamRoom wr in _endlessWindow.Rooms)
                            if (wr.Id == markerRoom && wr.ContentHash == markerHash)
                            {
                                if (_endlessLocal.RoomScene(markerRoom)?.ContainsPosition(markerPoint) == true)
                                {
                                    AddEndlessMapMarker(markerPoint,
                                        markerOpened ? RiftMapMark.OpenedSupplyChest : RiftMapMark.SupplyChest);
                                    break;
                                }
                            }
                    }
                    // The fresh native objective is preferred over the endless status, and density
                    // follows it. The endless status is appended only when it differs from the
                    // first line, which avoids showing the same text twice.
                    string nativeStatus = _mapState != null && Now - _mapStateSeen < 5d
                        ? L.Resolve(_mapState.objective) : L.Resolve(_endlessStatus);
                    if (_mapState != null && Now - _mapStateSeen < 5d && _mapState.density.Length > 0)
                        nativeStatus += "\n" + L.Resolve(_mapState.density);
                    if (_endlessStatus.Length > 0 && nativeStatus != L.Resolve(_endlessStatus))
                        nativeStatus += "\n" + L.Resolve(_endlessStatus);
                    string room = EndlessRoomLabel(currentRoom);
                    string englishStatus = L.English(_endlessStatus);
                    // When ShortStatus returns the English text unchanged, the original localized
                    // status is kept; otherwise the shortened text is translated.
                    string shortStatus = EndlessRiftPreparationRules.ShortStatus(englishStatus,
                        _mapState != null && Now - _mapStateSeen < 5d ? L.Resolve(_mapState.objective) : "");
                    shortStatus = shortStatus == englishStatus ? L.Resolve(_endlessStatus) : L.Text(shortStatus);
                    // The first line of the description prefers an unblocked next room, then the
                    // guidance path, then a tier and room line with a default rank of 1. The short
                    // status always follows it.
                    string description = (nextRoom >= 0L
                        ? L.Format("<color=#4DFFB8>Next: {0} → {1}</color>", room, EndlessRoomLabel(nextRoom))
                        : path.Length > 0 ? path
                        : L.Format("ASTRAL RIFT · TIER {0} · ROOM {1}", _admissionPlan?.Request.Rank ?? 1, room))
                        + "\n" + shortStatus;
                    _riftMap.Snapshot(_mapMarkers, mapCount, Player.m_localPlayer.transform.position,
                        description);
                    // The objective title and detail are rebuilt only on refresh ticks; the
                    // objective update below reuses the last strings between them.
                    _riftObjectiveTitle = _riftMap.ThemeLabel.Length > 0
                        ? L.Format("{0} · ROOM {1}", _riftMap.ThemeLabel, room)
                        : L.Format("ASTRAL RIFT · ROOM {0}", room);
                    _riftObjectiveDetail = (path.Length > 0 ? path + "\n" : "") + nativeStatus;
            }
            bool hubInput = BeyondPlugin.Instance?.Runtime?.Client?.MenuOwnsInput == true;
            _riftMap.Tick(hubInput);
            // The objective panel is hidden while the map is expanded or when the map cannot be
            // shown under the current menu input.
            _riftObjective.Update(!_riftMap.Expanded && RiftMapHud.CanShow(hubInput),
                _riftObjectiveTitle, _riftObjectiveDetail, _riftMap.ThemeColour, _riftMap.CombatTheme);
        }

        // World/run transitions need an explicit, destructive boundary.
        internal void MapDispose()
        {
            // Dropping the map object makes the next EndlessMapTick create a new RiftMapHud, and
            // the cleared cache fields send it through the rebind path.
            _riftMap?.Dispose();
            _riftMap = null;
            _mapRun = _mapHash = ""; _mapBossEpoch = -1L; _mapNext = 0d; _mapStateSeen = 0d;
            _riftObjective.Dispose();
            _riftObjectiveTitle = _riftObjectiveDetail = "";
            _mapState = null; MapTraderPoint = null;
            _questMapEscortHash = "";
            _questMapEscortLegacyHash = "";
            _questMapEscortPreviousHash = "";
            _questMapEscortCavePackHash = "";
            _questMapStage = QuestMapObjectiveStage.Unknown;
            _questGuardMap = null;
            _questGuardMapPlan = null;
            _questGuardMapRun = _questGuardMapToken = _questGuardMapHash = "";
            _questGuardMapSeen = 0d;
        }

        private void ClearOptionalSupport()
        {
            _optionalPeers.Clear();
            // A zero timer makes the next TickOptionalSupport act immediately.
            _nextOptionalSupport = 0d;
        }

        private void TickOptionalSupport()
        {
            if (Now < _nextOptionalSupport) return;
            // Both roles work on a 2 s cadence. The server only prunes proofs and the client only
            // sends them, so a host never reports its own roster this way.
            _nextOptionalSupport = Now + 2d;
            if (ZNet.instance.IsServer())
            {
                List<long> expired = new();
                // A proof expires when its 10 s window has passed or the peer's current connection
                // object is no longer the one it arrived on.
                foreach (KeyValuePair<long, OptionalPeerSupport> support in _optionalPeers)
                    if (support.Value.Until < Now || !ReferenceEquals(ZNet.instance.GetPeer(support.Key), support.Value.Connection))
                        expired.Add(support.Key);
                // Keys are collected first and removed afterwards, because a Dictionary cannot be
                // modified while it is being enumerated.
                foreach (long peer in expired) _optionalPeers.Remove(peer);
                return;
            }
            // Nothing is sent until the optional creature setup has finished and the local
            // character resolves. The roster data may still be null.
            if (!OptionalRiftCreatures.Finished || !PlayerFor(ZNet.GetUID(), out long character, out _, out _)) return;
            SendRequest(new RiftWalkPacket
            {
                kind = "optsupport", character = character, optionalSupport = OptionalRiftCreatures.Roster?.Data
            });
        }

        /// <summary>
        /// Returns false only for other packet kinds so the caller can route them elsewhere. Every
        /// "optsupport" packet counts as handled, even when it is rejected.
        /// </summary>
        private bool OptionalSupportPacket(long peer, RiftWalkPacket packet)
        {
            if (packet.kind != "optsupport") return false;
            ZNetPeer connection = ZNet.instance.GetPeer(peer);
            if (connection == null || !connection.IsReady()) return true;
            // The declared character must equal the peer's resolved one, which ties the proof to
            // that player.
            if (!PlayerFor(peer, out long character, out _, out _) || character != packet.character) return true;
            RiftOptionalRoster roster = null;
            // A null roster is accepted as a peer without optional support; a non-null one must
            // restore or the packet is ignored.
            if (packet.optionalSupport != null && !RiftOptionalRoster.TryRestore(packet.optionalSupport, out roster, out _))
                return true;
            // The table holds at most 64 peers; peers already present can still refresh their
            // proof.
            if (_optionalPeers.Count >= 64 && !_optionalPeers.ContainsKey(peer)) return true;
            // A 10 s lifetime against 2 s client sends leaves several missed packets of margin.
            _optionalPeers[peer] = new OptionalPeerSupport
            {
                Character = character, Connection = connection, Until = Now + 10d, Roster = roster
            };
            return true;
        }

        /// <summary>
        /// Returns null if there is no local roster, or if any connected peer is not ready or lacks
        /// a current proof for its present character. With no peers, Unanimous receives an empty
        /// list.
        /// </summary>
        private RiftOptionalRoster SelectOptionalRoster()
        {
            RiftOptionalRoster local = OptionalRiftCreatures.Roster;
            if (local is null) return null;
            List<RiftOptionalRoster> peers = new();
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                if (!peer.IsReady()) return null;
                if (!_optionalPeers.TryGetValue(peer.m_uid, out OptionalPeerSupport support) ||
                    !PlayerFor(peer.m_uid, out long character, out _, out _) ||
                    !RiftOptionalSupportRules.IsCurrentProof(support.Connection, peer, support.Character, character,
                        support.Until, Now))
                    return null;
                peers.Add(support.Roster);
            }
            return RiftOptionalSupportRules.Unanimous(local, peers);
        }

        /// <summary>
        /// A null requirement is always met, but a non-null one must first be supported locally.
        /// The server's own UID passes without a proof; any other peer needs a current proof whose
        /// roster matches.
        /// </summary>
        private bool OptionalPeerReady(RiftOptionalRoster required, long peer)
        {
            if (required is null) return true;
            if (!OptionalRiftCreatures.Supports(required)) return false;
            if (peer == ZNet.GetUID()) return true;
            return _optionalPeers.TryGetValue(peer, out OptionalPeerSupport support) &&
                   PlayerFor(peer, out long character, out _, out _) &&
                   RiftOptionalSupportRules.IsCurrentProof(support.Connection, ZNet.instance.GetPeer(peer),
                       support.Character, character, support.Until, Now) &&
                   RiftOptionalSupportRules.Matches(required, support.Roster);
        }

        /// <summary>
        /// These four values are the baseline that MatchesPaymentPlan and AcceptsPayment compare
        /// later; the origin anchors the location check.
        /// </summary>
        private void RememberPaymentPlan(RiftWalkPacket packet)
        {
            _paymentPlanRun = packet.run;
            _paymentPlanToken = packet.token;
            _paymentPlanHash = packet.hash;
            _paymentPlanOrigin = packet.origin;
        }

        private bool MatchesPaymentPlan(CommerceOperation operation)
        {
            Player player = Player.m_localPlayer;
            // Quest previews, marked walkers, settled or superseded operations and other worlds
            // are rejected before any identity comparison.
            if (_disposed || !_paidLocal || _admissionPlan is null || _admissionPlan.Request.QuestPreview != 0 ||
                HasMarker || player == null || ZNet.instance == null || !operation.Valid ||
                operation.state != "waiting" || operation.resetSuperseded || operation.confirmed ||
                operation.world != ZNet.instance.GetWorldUID())
                return false;
            // Every identity must agree exactly. That covers the invariant-culture character id, a
            // 32/32/64-length run, token and hash equal to the remembered plan, and the opener's
            // run, token and slot. The operation must be an entry for this run at floor 20 with
            // the matching source, for the rule-priced amount.
            return operation.character == player.GetPlayerID().ToString(CultureInfo.InvariantCulture) &&
                   _run.Length == 32 && _token.Length == 32 && _hash.Length == 64 &&
                   _run == _paymentPlanRun && _token == _paymentPlanToken && _hash == _paymentPlanHash &&
                   _admissionPlan.ContentHash == _hash && _openerRun == _run && _openerToken == _token &&
                   _openerSlot == _slot && operation.kind == "entry" && operation.run == _run &&
                   operation.floor == 20 && operation.source == "rift:entry:" + _run &&
                   operation.amount == EntryPriceRules.RiftCoins(_admissionPlan.Request.Rank,
                       _admissionPlan.Request.BalanceRule, _admissionPlan.Request.EntryRule);
        }

        /// <summary>
        /// The hub can launch on its own, or it can continue only the stored payment, and only
        /// while that payment still matches the plan.
        /// </summary>
        private bool SourceHubReady()
        {
            TrialClient client = BeyondPlugin.Instance?.Runtime?.Client;
            if (client?.HubCanLaunch == true) return true;
            return _sourceRiftPayment != null && MatchesPaymentPlan(_sourceRiftPayment) &&
                   client?.HubCanContinueRiftPayment(_sourceRiftPayment, _run, _sourceRiftPayment.amount) == true;
        }

        /// <summary>
        /// Returns true only when the payment can proceed now. waiting marks refusals that a later
        /// call may pass; the other refusals leave it false.
        /// </summary>
        internal bool AcceptsPayment(CommerceOperation operation, out bool waiting, out string reason)
        {
            waiting = false;
            reason = "the authorization does not match the current paid Rift plan";
            if (!MatchesPaymentPlan(operation) || _phase is not ("preparing" or "prepared")) return false;
            Player player = Player.m_localPlayer;
            if (player.IsDead() || player.IsTeleporting())
            {
                reason = "the payer is dead or travelling";
                return false;
            }
            if (_sourceRiftPayment != null && !_sourceRiftPayment.Matches(operation))
            {
                reason = "the opening already has a different payment authorization";
                return false;
            }
            // The first matching operation is stored before the readiness checks. Later calls,
            // including waiting ones, must match this copy.
            _sourceRiftPayment ??= operation.CopyForEnvelope();
            if (_phase != "prepared" || !LocalReady)
            {
                waiting = true;
                reason = "local Rift support is still preparing";
                return false;
            }
            if (!SourceGatePaymentReady())
            {
                waiting = true;
                // The reason distinguishes a proof that never arrived, one that has expired, and
                // one that is present but not yet cleared.
                reason = _sourceGateCheck == null ? "source-gate proof has not arrived"
                    : Now >= _sourceGateExpires ? "source-gate proof expired; awaiting its next exact check"
                    : "source-gate clearance or refuge readiness awaits a fresh check";
                return false;
            }
            reason = "the payer left the authorized source location";
            Vector3 position = player.transform.position;
            // Outdoors the payer must stay within 12 m of the plan origin. Elsewhere they must be
            // in the shared trader hub with a "hub" visit marker whose origin is within 0.01 of
            // it.
            if (Outdoor(position))
                return Vector3.Distance(position, _paymentPlanOrigin) <= 12f;
            return SharedTraderHubSpace.Contains(position) &&
                   VisitChainMarker.TryRead(player, out VisitChainMarker.Record marker) &&
                   marker.Phase == "hub" && Vector3.Distance(marker.Origin, _paymentPlanOrigin) < 0.01f;
        }

        internal bool HasPendingResults(string run)
        {
            // When outcomes are null or retirement is not ready, the first test is true, so
            // results count as pending without reading Records.
            return _outcomes?.RetirementReady != true || _outcomes.Records.Any(result => result.run == run);
        }

        private void Register()
        {
            // Registration runs once per ZRoutedRpc instance; a new instance is registered again.
            if (_rpc == ZRoutedRpc.instance) return;
            _rpc = ZRoutedRpc.instance;
            _rpc.Register<ZPackage>(Channel, Receive);
        }

    }
}
