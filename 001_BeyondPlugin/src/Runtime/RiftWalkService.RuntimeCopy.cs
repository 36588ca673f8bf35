/*
 * Runs the host's leader and trader election for rift sessions and drives the client's rift map
 * and objective HUD. On the host, ElectLeader picks the authority among eligible survivors and
 * records where the leader stands until the rift is cleared. FreezeTraderRoom then locks the room
 * nearest that position, and TickTraderPlacement probes that room's candidate points until one is
 * accepted. On the client, MapTick runs each update and sends work to the endless, quest or
 * regular map paths. Each path refills the shared _mapMarkers array into a snapshot at most every
 * 0.2 s, and zeroing _mapNext forces an early rebuild. Quest guard packets accepted by
 * ApplyQuestGuardMap feed QuestMapTick's enemy markers and status.
 */
using System;
using System.Collections.Generic;
using Beyond.Architect;
using Beyond.Core;
using Beyond.Plugin.Integration;
using Beyond.Plugin.Presentation;
using Beyond.Plugin.Theme;
using Beyond.Plugin.World;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.UI;

namespace Beyond.Plugin.Runtime;

internal sealed partial class RiftWalkService : IDisposable
{
    /// <summary>
    /// The text is first passed through L.English and then searched, case-insensitively, for any of
    /// these failure words. One match is enough to return true. For example, "Handshake timed out"
    /// returns true because it contains "timed out".
    /// </summary>
    private static bool HudFailure(string text)
    {
        text = L.English(text);
        return text.IndexOf("failed", StringComparison.OrdinalIgnoreCase) >= 0 ||
               text.IndexOf("rejected", StringComparison.OrdinalIgnoreCase) >= 0 ||
               text.IndexOf("paused", StringComparison.OrdinalIgnoreCase) >= 0 ||
               text.IndexOf("declined", StringComparison.OrdinalIgnoreCase) >= 0 ||
               text.IndexOf("unavailable", StringComparison.OrdinalIgnoreCase) >= 0 ||
               text.IndexOf("exceeded", StringComparison.OrdinalIgnoreCase) >= 0 ||
               text.IndexOf("timed out", StringComparison.OrdinalIgnoreCase) >= 0 ||
               text.IndexOf("deadline passed", StringComparison.OrdinalIgnoreCase) >= 0 ||
               text.IndexOf("could not be prepared", StringComparison.OrdinalIgnoreCase) >= 0 ||
               text.IndexOf("stopped", StringComparison.OrdinalIgnoreCase) >= 0;
    }
    /// <summary>
    /// Disposes both loading HUDs and resets every HUD tracking field to zero, empty or false, so
    /// the next HUD cycle starts with no leftover status, notice or readiness flags.
    /// </summary>
    private void HudDispose()
    {
        _manualLoadingHud.Dispose();
        _loadingHud.Dispose();
        _hudWorld = _hudCharacter = 0;
        _hudNext = 0;
        _hudStatus = _hudFailure = _hudOperation = _hudPhase = "";
        _hudReady = _hudWarmReady = _hudRecoveryWaiting = false;
        _hudNotice = ""; _hudNoticeUntil = 0;
    }

    /// <summary>
    /// Elects exactly one reward/trader authority. A new leader must still be an approved, inside,
    /// visibly live member; the retained leader never becomes owner from survivor order or logout
    /// cleanup. Leadership changes are journalled and announced once.
    /// </summary>
    private void ElectLeader(Session s,
        List<(long Character, Vector3 Position)> survivors)
    {
        // A member becomes a candidate only if it is eligible, its phase is "inside" and its
        // character also appears in the survivor list. The inner break stops a character listed
        // twice among survivors from being added twice.
        var participants = new List<(long Peer, int Participant)>();
        foreach (var item in s.Members.Values)
        {
            if (!item.Eligible || item.Phase != "inside") continue;
            foreach (var survivor in survivors)
                if (survivor.Character == item.Character)
                {
                    participants.Add((item.Peer, item.Participant));
                    break;
                }
        }
        // RiftLeaderRules.Select gets the current leader peer and the candidate (peer,
        // participant) pairs, and 0 is treated as "no leader". Nothing below runs when the result
        // equals the current leader.
        var elected = RiftLeaderRules.Select(s.LeaderPeer, participants);
        if (elected != s.LeaderPeer)
        {
            var old = s.LeaderPeer;
            // The character is 0 when leadership is dropped. Otherwise it is read through the
            // Members indexer using the elected peer as the key.
            var character = elected == 0 ? 0L : s.Members[elected].Character;
            s.Journal?.Append("leader-changed", new { old, @new = elected, character });
            s.LeaderPeer = elected;
            s.LeaderCharacter = character;
            // Zeroing NextPlay is done on every leader change, the same as TickTraderPlacement
            // does once a trader point is ready.
            s.NextPlay = 0;
            if (elected != 0)
            {
                // The announcement goes only to eligible inside members, and no announcement is
                // sent when leadership falls to 0.
                var notice = "Rift leader: " + LeaderName(s) + ".";
                foreach (var member in s.Members.Values)
                    if (member.Eligible && member.Phase == "inside") Notice(member.Peer, notice);
            }
        }
        // Until the rift is cleared and while no trader room is frozen, the leader's latest
        // survivor position is copied on every election. After either condition changes,
        // ClearLeaderPosition stays fixed, and FreezeTraderRoom and the trader probes rely on that
        // fixed value.
        if (!s.Cleared && s.TraderRoom < 0)
            foreach (var survivor in survivors)
                if (survivor.Character == s.LeaderCharacter)
                {
                    s.ClearLeaderPosition = survivor.Position;
                    break;
                }
    }

    /// <summary>Resolves a remembered public name without trusting optional peer introspection.</summary>
    private static string LeaderName(Session s)
    {
        // Returns the placeholder whenever either the leader peer or the leader character is
        // unset.
        if (s.LeaderPeer == 0 || s.LeaderCharacter == 0) return "Awaiting survivor";
        var name = "";
        // A live Player object's name is preferred. The peer's m_playerName is only a fallback,
        // and the double cast yields null rather than throwing if GetPeer returns something that
        // is not a ZNetPeer.
        foreach (var player in Player.GetAllPlayers())
            if (player != null && player.GetPlayerID() == s.LeaderCharacter)
            {
                name = player.GetPlayerName();
                break;
            }
        if (name.Length == 0)
            name = (ZNet.instance?.GetPeer(s.LeaderPeer) as object as ZNetPeer)?.m_playerName ?? "";
        // Removes angle brackets and line breaks, trims the result and caps it at 32 characters.
        // For example, "<b>Ann</b>\n" becomes "bAnn/b".
        name = name.Replace("<", "").Replace(">", "").Replace('\r', ' ').Replace('\n', ' ').Trim();
        if (name.Length > 32) name = name[..32];
        // When no usable name is left, the 0-based participant index is shown 1-based, so
        // participant 2 appears as "Player 3".
        return name.Length > 0 ? name : "Player " + (s.Members[s.LeaderPeer].Participant + 1);
    }

    /// <summary>Freezes the leader's refuge room once, then waits for map-authored safe ground.</summary>
    private void FreezeTraderRoom(Session s)
    {
        // Once TraderRoom is 0 or more, every later call returns here, which is what makes the
        // freeze happen only once. It also waits for a ready scene and a known leader character.
        if (s.TraderRoom >= 0 || s.Scene?.Ready != true || s.LeaderCharacter == 0) return;
        var room = s.Scene.RoomAtOrNearest(s.ClearLeaderPosition);
        // A negative room means the position matched no room, so the session stays unfrozen and
        // the next call tries again.
        if (room < 0) return;
        s.Journal?.Append("trader-room-frozen",
            new { room, leader = s.LeaderCharacter, position = s.ClearLeaderPosition });
        // Records which leader the room was frozen for, so the later "trader-position-ready"
        // journal entry names that character even if leadership changes afterwards.
        s.ClearLeaderCharacter = s.LeaderCharacter;
        s.TraderRoom = room;
        // Both probe fields are reset so candidate scanning starts at index 0 and runs on its next
        // tick.
        s.TraderProbe = 0;
        s.NextTraderProbe = 0;
    }

    /// <summary>Finds stable physical floor, actual clearance, and line-of-sight inside the frozen room.</summary>
    private void TickTraderPlacement(Session s)
    {
        // Probing runs only after the clear, before a point is found, once a room is frozen and
        // the scene is ready. It is throttled to once every 0.1 s.
        if (!s.Cleared || s.TraderReady || s.TraderRoom < 0 || s.Scene?.Ready != true || Now < s.NextTraderProbe) return;
        s.NextTraderProbe = Now + 0.1;
        var count = s.Scene.TraderCandidateCount(s.TraderRoom);
        // Each tick tests at most two candidates. TraderProbe keeps advancing across ticks, so the
        // modulo cycles through the room's candidates; with 5 candidates and TraderProbe at 4, a
        // tick tests candidates 4 and then 0.
        for (var n = 0; n < 2; n++)
        {
            var candidate = s.TraderProbe++ % count;
            if (!s.Scene.TryTraderPoint(s.TraderRoom, candidate, s.ClearLeaderPosition, out var point)) continue;
            s.Journal?.Append("trader-position-ready",
                new { room = s.TraderRoom, leader = s.ClearLeaderCharacter, position = point });
            // Setting TraderReady ends further probing through the guard at the top of this
            // method.
            s.TraderPosition = point;
            s.TraderReady = true;
            s.NextPlay = 0;
            return;
        }
    }

    /// <summary>
    /// Returns 0 when not inside. Otherwise it checks sources in a fixed order: the local endless
    /// stream, the local scene, then (on a server) each session's endless stream and scene, then
    /// retained streams and retained scenes. The first source containing the position supplies the
    /// value, and 0 is returned if none contains it.
    /// </summary>
    internal float OutdoorExposureAt(Vector3 position)
    {
        if (!Inside) return 0f;
        if (_endlessLocal?.ContainsPosition(position) == true)
            return _endlessLocal.OutdoorExposureAt(position);
        if (_localScene?.Ready == true && _localScene.ContainsPosition(position))
            return _localScene.OutdoorExposureAt(position);
        if (ZNet.instance?.IsServer() == true)
            foreach (var session in _sessions.Values)
            {
                if (session.Endless?.Stream?.ContainsPosition(position) == true)
                    return session.Endless.Stream.OutdoorExposureAt(position);
                if (session.Scene?.Ready == true && session.Scene.ContainsPosition(position))
                    return session.Scene.OutdoorExposureAt(position);
            }
        foreach (var retained in _retainedStreams)
            if (retained.Scene.ContainsPosition(position))
                return retained.Scene.OutdoorExposureAt(position);
        foreach (var retained in _retainedScenes)
            if (retained.Scene.Ready && retained.Scene.ContainsPosition(position))
                return retained.Scene.OutdoorExposureAt(position);
        return 0f;
    }

    /// <summary>
    /// When set, this point is drawn as the "Trader refuge" marker on the regular map.
    /// </summary>
    internal Vector3? MapTraderPoint { get; set; }

    /// <summary>
    /// Requires a live service, a marker, being inside, local readiness, a 32-character run id, and
    /// a marker whose run and slot match the current ones. The local player's position is checked
    /// last, so the earlier short-circuited checks run before that property is touched.
    /// </summary>
    internal bool MapScoped => !_disposed && HasMarker && Inside && LocalReady && _run.Length == 32 &&
        ReadMarker() is { } marker && marker.Run == _run && marker.Slot == _slot &&
        LocalContains(Player.m_localPlayer.transform.position);
    internal bool MapVisible => MapScoped && (_riftMap?.Visible ?? false);
    internal bool MapInputActive => MapScoped && (_riftMap?.InputActive ?? false);

    internal void MapTick()
    {
        // When out of scope, both HUDs are hidden and the throttle and state tracking are cleared.
        // The bound map is disposed only when a run was bound and the marker is gone, so losing
        // scope briefly while the marker remains keeps the binding.
        if (!MapScoped)
        {
            _riftMap?.Hide();
            _riftObjective.Hide();
            _mapNext = 0;
            _mapState = null;
            _mapStateSeen = 0;
            if (_mapRun.Length > 0 && !HasMarker)
                MapDispose();
            return;
        }

        try
        {
            if (_endlessLocal != null)
            {
                EndlessMapTick();
                return;
            }

            var scene = _localScene;
            var plan = scene.Plan;
            // A positive QuestPreview sends the frame to the quest map instead of the regular rift
            // map.
            if (plan.Request.QuestPreview > 0)
            {
                QuestMapTick(scene, plan);
                return;
            }

            _riftMap ??= new RiftMapHud(_log);
            // The map is rebound only when the run or the plan's content hash changes. Rebinding
            // also forces an immediate rebuild and drops any held play state.
            if (_mapRun != _run || _mapHash != plan.ContentHash)
            {
                _riftMap.Bind(_run, plan, scene.Origin);
                _mapRun = _run;
                _mapHash = plan.ContentHash;
                _mapNext = 0;
                _mapState = null;
                _mapStateSeen = 0;
            }

            // The change is detected by reference, and _mapStateSeen stamps when a new PlayState
            // object arrived. Below, a state older than 3 s is treated as missing, so the map
            // falls back to the waiting texts.
            if (!ReferenceEquals(_mapState, PlayState))
            {
                _mapState = PlayState;
                _mapStateSeen = Now;
            }

            if (Now >= _mapNext)
            {
                _mapNext = Now + 0.2;
                var count = 0;
                // Markers beyond the array's length are dropped silently. The local player is
                // added first so it is never the one cut.
                void Add(Vector3 position, RiftMapMark mark, string label, bool area)
                {
                    if (count == _mapMarkers.Length) return;
                    _mapMarkers[count++] = new RiftMapMarker(position, mark, label, area);
                }

                var player = Player.m_localPlayer;
                Add(player.transform.position, RiftMapMark.You, L.Text("You"), false);
                var state = _mapState != null && Now - _mapStateSeen <= 3.0 ? _mapState : null;
                if (state != null)
                    foreach (var actor in state.actors)
                    {
                        // Only living named or elite actors with a valid room index and a position
                        // inside the scene are shown. Named actors use the boss mark, elite actors
                        // use the shrine mark, and an actor that is not present is drawn as an
                        // area.
                        if (!actor.alive || (!actor.named && !actor.elite) ||
                            actor.room < 0 || actor.room >= plan.Rooms.Count ||
                            !scene.ContainsPosition(actor.position)) continue;
                        Add(actor.position, actor.named ? RiftMapMark.Boss : RiftMapMark.Shrine,
                            actor.name, !actor.present);
                    }
                if (_exitPortal != null)
                    Add(_exitPortal.Position, RiftMapMark.Escape,
                        L.Text("Escape · no reward / no reentry"), false);
                if (MapTraderPoint.HasValue)
                    Add(MapTraderPoint.Value, RiftMapMark.Trader, L.Text("Trader refuge"), false);

                var trader = state != null && state.cleared
                    ? state.traderReady ? L.Format("Trader portal · room {0}", state.traderRoom + 1) : L.Text("Preparing trader portal in the clear leader's room")
                    : "";
                var leader = state != null && state.leader != 0
                    ? L.Format("Leader: {0}", state.leaderName) : "";
                // The first matching case decides the footer: an endless plan, then an unpaid
                // exploration run, then no fresh state, then a cleared rift, and otherwise the
                // objective plus bounty. The leader text is appended after whichever case applies.
                var footer = plan.IsEndless
                    ? L.Format("ENDLESS RIFT · SECTION {0} · {1}", plan.EndlessChapter + 1, L.Resolve(_endlessStatus))
                    : !_paidLocal ? L.Text("Exploration test · no enemies or rewards")
                    : state == null ? L.Text("Waiting for host objectives…")
                    : state.cleared ? L.Format("RIFT CLEARED · {0}", trader)
                    : L.Format("{0} · bounty {1}", L.Resolve(state.objective), state.bounty);
                if (leader.Length > 0) footer += " · " + leader;
                _riftMap.Snapshot(_mapMarkers, count, player.transform.position, footer);
                _riftObjectiveTitle = state == null ? L.Text("WAITING FOR RIFT OBJECTIVES…")
                    : state.cleared ? L.Text("ASTRAL RIFT CLEARED") : L.Resolve(state.objective).ToUpperInvariant();
                _riftObjectiveDetail = state == null ? L.Text("Waiting for the host's current objective state.")
                    : L.Format("{0}{1} coins{2}", L.Format("{0}Bounty: ", leader.Length > 0 ? leader + " · " : ""),
                               state.bounty.ToString("N0"), state.cleared ? " · " + trader : "");
                // For endless plans, the title and detail built above are replaced with the
                // section number and endless status.
                if (plan.IsEndless)
                {
                    _riftObjectiveTitle = L.Format("ENDLESS RIFT · SECTION {0}", plan.EndlessChapter + 1);
                    _riftObjectiveDetail = _endlessStatus;
                }
            }

            // The map is told whether the client's menu owns input, and the same flag gates
            // whether the objective panel can show.
            var inputBlocked = BeyondPlugin.Instance?.Runtime?.Client?.MenuOwnsInput ?? false;
            _riftMap.Tick(inputBlocked);
            var objectiveTitle = _riftMap.ThemeLabel.Length > 0
                ? _riftMap.ThemeLabel + " · " + _riftObjectiveTitle
                : _riftObjectiveTitle;
            // The objective panel shows only for paid or endless runs, while the map is not
            // expanded, and when RiftMapHud allows showing.
            _riftObjective.Update(
                (_paidLocal || plan.IsEndless) && !_riftMap.Expanded && RiftMapHud.CanShow(inputBlocked),
                objectiveTitle, _riftObjectiveDetail, _riftMap.ThemeColour, _riftMap.CombatTheme);
        }
        catch (Exception exception)
        {
            // An exception is handed to the map, the objective panel is hidden, and the next
            // snapshot rebuild is held back for one second.
            _riftMap?.Fail(exception);
            _riftObjective.Hide();
            _mapNext = Now + 1.0;
        }
    }

    internal void MapAfterCamera(Vector3 forward)
    {
        // The camera's forward vector is forwarded to the map only while in scope.
        if (MapScoped) _riftMap?.AfterCamera(forward);
    }

    private void QuestMapTick(RiftNativeScene scene, RiftPlan plan)
    {
        // The map is discarded if the service hash no longer matches the plan, or if the marker's
        // quest preview differs from the plan's.
        if (_hash != plan.ContentHash || ReadMarker()?.QuestPreview != plan.Request.QuestPreview)
        {
            MapDispose();
            return;
        }
        _riftMap ??= new RiftMapHud(_log);
        if (_mapRun != _run || _mapHash != plan.ContentHash)
        {
            _riftMap.Bind(_run, plan, scene.Origin);
            _mapRun = _run;
            _mapHash = plan.ContentHash;
            _mapNext = 0;
            _mapState = null;
            _mapStateSeen = 0;
            // Quest preview 2 derives the escort hashes that AddQuestMapGoals passes to
            // QuestRescueNpc.TryMapPosition. Any other quest clears them.
            if (plan.Request.QuestPreview == 2)
            {
                var protocol = new QuestRescuePlan(plan.ContentHash);
                _questMapEscortHash = protocol.ContentHash;
                _questMapEscortLegacyHash = protocol.LegacyContentHash;
                _questMapEscortPreviousHash = protocol.PreviousContentHash;
                _questMapEscortCavePackHash = protocol.CavePackContentHash;
            }
            else _questMapEscortHash =
                _questMapEscortLegacyHash =
                _questMapEscortPreviousHash =
                _questMapEscortCavePackHash = "";
        }
        // A stage change zeroes _mapNext, so the new goal marker appears this frame without
        // waiting out the 0.2 s throttle.
        var stage = QuestGuidanceStage;
        if (stage != _questMapStage)
        {
            _questMapStage = stage;
            _mapNext = 0;
        }
        if (Now >= _mapNext)
        {
            _mapNext = Now + 0.2;
            var count = 0;
            var player = Player.m_localPlayer;
            _mapMarkers[count++] = new RiftMapMarker(player.transform.position, RiftMapMark.You, L.Text("You"), false);
            var quest = 0;
            // Adds up to 15 other players who are alive, not teleporting and inside the scene,
            // stopping early if the marker array fills.
            foreach (var ally in Player.GetAllPlayers())
            {
                if (quest >= 15) break;
                if (count >= _mapMarkers.Length) break;
                if (ally == null || ally == player || ally.IsDead() || ally.IsTeleporting() ||
                    !scene.ContainsPosition(ally.transform.position)) continue;
                _mapMarkers[count++] = new RiftMapMarker(ally.transform.position, RiftMapMark.Player,
                    ally.GetPlayerName(), false);
                quest++;
            }
            count = AddQuestMapGoals(scene, plan.Request.QuestPreview, stage, count);
            var status = QuestObjectiveStatus;
            if (plan.Request.QuestPreview == 2)
            {
                // Guard positions are used only if they belong to the current run, token and hash
                // and arrived within the last 6 s. Otherwise the status says positions are still
                // awaited.
                if (_questGuardMap != null && _questGuardMapRun == _run &&
                    _questGuardMapToken == _token && _questGuardMapHash == _hash &&
                    Now - _questGuardMapSeen <= 6.0)
                {
                    foreach (var guard in _questGuardMap.guards)
                        if (count < _mapMarkers.Length && scene.ContainsPosition(guard.position))
                            _mapMarkers[count++] = new RiftMapMarker(guard.position,
                                QuestRescuePlan.IsJailer(guard.actor) ? RiftMapMark.QuestJailer : RiftMapMark.QuestHostile,
                                QuestRescuePlan.IsJailer(guard.actor) ? L.Text("Jailer")
                                : QuestRescuePlan.IsReinforcement(guard.actor) ? L.Text("Ambusher") : L.Text("Mine guard"), false);
                    // When fewer guards are located than remain, both counts are shown. For
                    // example, 5 remaining with 3 located gives "Enemies remaining: 5 · Located:
                    // 3".
                    status = (_questGuardMap.guards.Length < _questGuardMap.remaining
                        ? L.Format("Enemies remaining: {0} · Located: {1}",
                            _questGuardMap.remaining, _questGuardMap.guards.Length)
                        : L.Format("Enemies remaining: {0}", _questGuardMap.remaining)) + "\n" + status;
                }
                else status = L.Text("Waiting for enemy positions…") + "\n" + status;
            }
            _riftMap.SetQuestObjective(stage, status);
            _riftMap.Snapshot(_mapMarkers, count, player.transform.position, status);
        }
        var blocked = BeyondPlugin.Instance?.Runtime?.Client?.MenuOwnsInput ?? false;
        _riftMap.Tick(blocked);
        // In quest mode the status goes to the map itself, so the separate objective panel is kept
        // hidden.
        _riftObjective.Hide();
    }

    private void ApplyQuestGuardMap(RiftWalkPacket packet)
    {
        // A packet is accepted only when it carries guard data, matches this client, passes
        // validation, and arrives while inside a ready quest-2 scene whose plan hash matches the
        // packet's hash.
        if (packet.questGuards is not { } state || !Matches(packet) || !ValidQuestGuardMap(packet) ||
            !HasMarker || !LocalReady || _phase != "inside" || _localScene is not { } scene ||
            scene.Plan.Request.QuestPreview != 2 ||
            scene.Plan.ContentHash != packet.hash ||
            ReadMarker()?.QuestPreview != 2) return;
        // The rescue plan is rebuilt only when the packet's hash differs from the cached plan's
        // layout hash.
        if (_questGuardMapPlan?.LayoutHash != packet.hash)
            _questGuardMapPlan = new QuestRescuePlan(packet.hash);
        if (!_questGuardMapPlan.MatchesContentHash(state.encounter)) return;
        QuestAmbushActor actor = default;
        // One bad guard rejects the whole packet: an unrecognised actor or a position outside the
        // scene returns without storing anything.
        foreach (var guard in state.guards)
        {
            if (!_questGuardMapPlan.TryGuard(state.encounter, guard.actor, ref actor) ||
                !scene.ContainsPosition(guard.position)) return;
        }
        // For the same run, token and hash, a packet is dropped unless its sequence is higher than
        // the stored one. A change in any of the three accepts the packet regardless of sequence.
        if (_questGuardMapRun == packet.run && _questGuardMapToken == packet.token &&
            _questGuardMapHash == packet.hash && _questGuardMap != null &&
            packet.questGuards.sequence <= _questGuardMap.sequence) return;
        _questGuardMap = packet.questGuards;
        _questGuardMapRun = packet.run;
        _questGuardMapToken = packet.token;
        _questGuardMapHash = packet.hash;
        // The arrival time feeds the 6 s freshness check in QuestMapTick, and zeroing _mapNext
        // redraws the markers at once.
        _questGuardMapSeen = Now;
        _mapNext = 0;
    }

    /// <summary>
    /// The local functions capture the count parameter, so each Add advances it, and the updated
    /// count is returned to the caller. Goal points are offsets from the scene origin, with height
    /// taken from the quest layout's floor. Entrance uses the exit portal when one exists,
    /// otherwise the layout's exit point raised by 0.15.
    /// </summary>
    private int AddQuestMapGoals(RiftNativeScene scene, int quest,
        QuestMapObjectiveStage stage, int count)
    {
        void Goal(float x, float z, string name)
        {
            var layout = QuestLandscapeLayout.For(quest);
            Add(scene.Origin + new Vector3(x, layout.FloorHeight(x, z), z),
                RiftMapMark.QuestPlace, name);
        }
        void Entrance(string name)
        {
            var layout = QuestLandscapeLayout.For(quest);
            Add(_exitPortal?.Position ?? scene.Origin +
                new Vector3(layout.Exit.Item1, layout.Exit.Item2 + 0.15f, layout.Exit.Item3),
                RiftMapMark.Escape, name);
        }
        void Add(Vector3 point, RiftMapMark mark, string name)
        {
            if (count < _mapMarkers.Length)
                _mapMarkers[count++] = new RiftMapMarker(point, mark, name, false);
        }
        // ReachChamber adds no goal marker, and any stage not listed falls back to the entry-point
        // marker.
        switch (stage)
        {
            case QuestMapObjectiveStage.FindForeman:
                Goal(30, 111, L.Text("Foreman's remains")); break;
            case QuestMapObjectiveStage.FreeSurvivor:
                Goal(0, 140, L.Text("Captive miner's cage")); break;
            case QuestMapObjectiveStage.ReturnToJailedSurvivor:
            case QuestMapObjectiveStage.EscortSurvivor:
                // The captive's marker is added only when its position is found and lies inside
                // the scene. The escort destination is added in either case.
                if (QuestRescueNpc.TryMapPosition(_run, _slot, _questMapEscortHash,
                    out var captive, _questMapEscortLegacyHash,
                    _questMapEscortPreviousHash, _questMapEscortCavePackHash) &&
                    scene.ContainsPosition(captive))
                    Add(captive, RiftMapMark.QuestPlace, L.Text("Captive miner"));
                Entrance(L.Text("Escort destination"));
                break;
            case QuestMapObjectiveStage.CrossBridge:
                Goal(0, 51, L.Text("Balrog's bridge")); break;
            case QuestMapObjectiveStage.MeetMirrorPlayer:
                Goal(0, 51, L.Text("Player mirror images")); break;
            case QuestMapObjectiveStage.AttuneRekindling:
            case QuestMapObjectiveStage.RekindAltar:
                Goal(0, 166.5f, L.Text("Altar of Rekindling")); break;
            case QuestMapObjectiveStage.ReturnToKeeper:
            case QuestMapObjectiveStage.ReportToElian:
                Entrance(L.Text("Return to Professor Elian")); break;
            case QuestMapObjectiveStage.UseEntrancePortal:
                Entrance(L.Text("Survive to the entrance portal")); break;
            case QuestMapObjectiveStage.ReachChamber:
                break;
            default:
                Entrance(L.Text("Return to your entry point")); break;
        }
        return count;
    }
}
