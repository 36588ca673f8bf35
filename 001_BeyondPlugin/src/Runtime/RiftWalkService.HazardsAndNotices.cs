/*
 * Runs four Rift features on the server side and the client side. Empowered-tablet fissure hazards
 * are computed per run and room and sent to inside members once per second; the client checks each
 * batch and draws one ring per hazard. The client shows a theme notice once its inside state
 * settles, and a next-theme notice at Endless boss milestones. The trader refuge handoff goes from
 * a client request to a server grant, then through a transfer tick to arrival or return. Outdoor
 * dismissal writes evidence, ends matching memberships, may reset empty Rifts and filters the
 * inbox.
 */
using BepInEx.Logging;
using Beyond.Core;
using Beyond.Plugin.Integration;
using Beyond.Plugin.Runtime;
using Beyond.Plugin.World;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;

namespace Beyond.Plugin.Runtime;

internal sealed partial class RiftWalkService : System.IDisposable
{
    // Decoupled server timer.
    private void TickHostTabletHazards()
    {
        // Drops cached hazard rooms whose run has no active session whose stream still holds that
        // room. Iterating a ToArray copy of the keys lets entries be removed inside the loop.
        foreach (var key in _tabletHazardRooms.Keys.ToArray()) if (!_sessions.Values.Any(s => s.Run == key.Item1 && !s.Closing && !s.Resetting && s.Endless?.Stream?.HasRoom(key.Item2) == true)) _tabletHazardRooms.Remove(key);
        // Sending is throttled to one batch per second. Offers are still computed on every tick.
        bool send = Now >= _nextTabletHazardSend; if (send) _nextTabletHazardSend = Now + 1;
        // computedThisPass allows only one placement probe per tick across all sessions and
        // members, which spreads the cost of TryShrinePoint over many ticks.
        bool computedThisPass = false; foreach (Session s in _sessions.Values) if (s.Paid && s.EverEntered && !s.Closing && !s.Resetting && s.Plan?.Request.Empowered != null && s.Endless?.Stream != null)
        {
            // A plan whose HazardPatches value is zero gets no hazard work at all.
            int count = EmpoweredTabletCombat.Value(s.Plan, EmpoweredTabletStat.HazardPatches); if (count == 0) continue;
            foreach (Member m in s.Members.Values) if (m.Phase == "inside" && PlayerFor(m.Peer, out long c, out Vector3 p, out bool alive) && c == m.Character)
            {
                if (!alive) continue;
                long room = s.Endless.Stream.RoomAtOrNearest(p); var live = s.Endless.Stream.RoomScene(room);
                // No hidden live room means no pretend offers.
                if (live?.Ready != true || room == 0 || s.Endless.Stream.RoomRetiring(room)) continue;
                // The first visit to a room creates its entry, capped at 6 patches, with one
                // shared network-time Start. For example, a count of 9 gives 6 offers at most.
                if (!_tabletHazardRooms.TryGetValue((s.Run, room), out var roomHazards)) _tabletHazardRooms.Add((s.Run, room), roomHazards = new() { Count = Math.Min(6, count), Start = ZNet.instance.GetTimeSeconds() });
                // Stops once the room has Count offers or has used 32 probes. A room whose probes
                // keep failing stays with fewer offers than Count.
                if (!computedThisPass && roomHazards.Offers.Count < roomHazards.Count && roomHazards.Probe < 32)
                {
                    computedThisPass = true;
                    // Probe is incremented whether or not the point is accepted, so every attempt
                    // uses a new index. A point is kept only if it lies at least sqrt(20), about
                    // 4.47 units, from every earlier offer. The id equals the list index, and
                    // cycles are staggered by 0.4 s, so offer 2 starts at Start + 0.8.
                    if (live.TryShrinePoint(0, s.Endless.Seed ^ 0x485A_5231, room, roomHazards.Probe++, out Vector3 fissure)
                        && roomHazards.Offers.All(old => (old.position - fissure).sqrMagnitude >= 20f)) roomHazards.Offers.Add(new() { id = roomHazards.Offers.Count, room = room, position = fissure, cycleStart = roomHazards.Start + roomHazards.Offers.Count * 0.4 });
                }
                // Each send carries the room's full current list, possibly empty, so clients
                // reconcile by id.
                if (send) { RiftWalkPacket p2 = Bound(s, m, "tablethazards"); p2.tabletHazards = roomHazards.Offers.ToArray(); Send(m.Peer, p2); }
            }
        }
    }
    // Malformed or mismatched hazards cannot create visible ground at all.
    private bool ReceiveTabletHazards(RiftWalkPacket packet)
    {
        // Returns false only for other packet kinds, so the caller can try other handlers. A true
        // result means consumed, including batches dropped below.
        if (packet.kind != "tablethazards") return false;
        if (!Matches(packet) || !ValidTabletHazards(packet) || !TryTabletRecovery(out var rec) || _endlessLocal == null) return true;
        // The allowed size comes from the local tablet recovery. A batch larger than that is
        // rejected whole.
        int max = EmpoweredTabletRules.Aggregate(rec, EmpoweredTabletStat.HazardPatches);
        if (packet.tabletHazards.Length > max) return true;
        // The first entry defines the batch room. An empty batch maps to -1.
        long batchRoom = packet.tabletHazards.Length == 0 ? -1 : packet.tabletHazards[0].room;
        // A change of run or room destroys every existing view, because ids are only unique within
        // one room's list.
        if (_tabletHazardRun != _run || _tabletHazardRoom != batchRoom) { ClearTabletHazardViews(); _tabletHazardRun = _run; _tabletHazardRoom = batchRoom; }
        foreach (var hazard in packet.tabletHazards)
            if (_endlessLocal.HasRoom(hazard.room) && LocalContains(hazard.position))
            {
                // A known id is never rebuilt. Its Received time is refreshed only when room,
                // cycleStart and position match, within 0.01 units.
                if (_tabletHazardViews.TryGetValue(hazard.id, out var existing)) { if (existing.Data.room == hazard.room && existing.Data.cycleStart == hazard.cycleStart && (existing.Data.position - hazard.position).sqrMagnitude <= .0001f) existing.Received = Now; continue; }
                var root = new GameObject("Empowered Rift fissure"); root.transform.position = hazard.position + Vector3.up * .05f;
                // Points are in local space, so the ring follows its root. The material is created
                // per view and destroyed separately in ClearTabletHazardViews.
                var ring = root.AddComponent<LineRenderer>(); var mat = new Material(Shader.Find("Sprites/Default")); ring.material = mat; ring.useWorldSpace = false; ring.loop = true; ring.positionCount = 48;
                // Places 48 points on a circle of radius 2. For example, i = 12 gives a = π/2 and
                // the point (0, 0, 2).
                for (int i = 0; i < 48; i++) { float a = i * Mathf.PI * 2f / 48; ring.SetPosition(i, new(Mathf.Cos(a) * 2f, 0f, Mathf.Sin(a) * 2f)); }
                // The warning window lasts 2 seconds of network time from creation.
                _tabletHazardViews.Add(hazard.id, new() { Data = hazard, Root = root, Ring = ring, Material = mat, Received = Now, WarnUntil = ZNet.instance.GetTimeSeconds() + 2d });
            }
        return true;
    }
    private void ClearTabletHazardViews()
    {
        // Destroys both the root object and the separately created material.
        foreach (var v in _tabletHazardViews.Values) { if (v.Root != null) UnityEngine.Object.Destroy(v.Root); if (v.Material != null) UnityEngine.Object.Destroy(v.Material); }
        // Resetting run and room makes the next batch always pass the mismatch check and rebuild.
        _tabletHazardViews.Clear(); _tabletHazardRun = "";
        _tabletHazardRoom = -1;
    }
    /// <summary>
    /// Resetting the send timer to 0 makes the next host tick send at once.
    /// </summary>
    internal void DisposeTabletHazards() { ClearTabletHazardViews(); _tabletHazardRooms.Clear(); _nextTabletHazardSend = 0; }
    private void ThemeNoticeTick()
    {
        // Theme identity is cosmetic. A default-Valheim preflight failure falls through
        // to no notice, while direct send/move/publication/grave paths remain intact.
        if (_themeNoticeFailed) return;
        // After one exception, no further update is attempted while _themeNoticeFailed stays set.
        try { UpdateThemeNotice(); }
        catch (Exception ex) { _themeNoticeFailed = true; _themeNoticePending = false; _themeNoticeUntil = 0; _themeNotice.Dispose(); _log.LogWarning("Beyond optional Rift theme notice unavailable; visit unchanged: " + ex.Message); }
    }
    private void UpdateThemeNotice()
    {
        Player player = Player.m_localPlayer;
        var expectedPlan = _admissionPlan ?? _localScene?.Plan;
        // Any failed guard hides the notice and resets the settle timer. Run and token must be
        // exactly 32 characters, and the marker must match the current run and slot.
        if (_disposed || SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null || player == null || _world == null || _world != ZNetScene.instance
            || _phase != "inside" || expectedPlan == null || expectedPlan.Request.QuestPreview != 0 || expectedPlan.Request.Rank <= 0
            || expectedPlan.Request.CombatRule <= 0 || _run.Length != 32 || _token.Length != 32 || _hash != expectedPlan.ContentHash || !LocalReady
            || !Inside || !LocalContains(player.transform.position) || ReadMarker() is not { } marker
            || marker.Run != _run || marker.Slot != _slot || marker.QuestPreview != 0)
        { ClearThemeNotice(); return; }
        long currentCharacter = player.GetPlayerID();
        // A new run, token or character releases all notice state, so the arrival notice shows
        // again.
        if (_themeNoticeRun != _run || _themeNoticeToken != _token || _themeNoticeCharacter != currentCharacter) { ReleaseThemeNotice(); _themeNoticeRun = _run; _themeNoticeToken = _token; _themeNoticeCharacter = currentCharacter; }
        Hud hud = Hud.instance; Game game = Game.instance;
        // Transient states hide the notice. Once the player has arrived, boss progress made
        // meanwhile is recorded, so those milestones queue no next-theme notice later.
        if (player.IsDead() || RevivalPlayer.Holding || player.IsTeleporting() || player.IsSleeping() || game == null
            || game.IsShuttingDown() || game.WaitingForRespawn() || hud == null || hud.m_loadingScreen == null || hud.m_loadingScreen.alpha > .01f)
        {
            ClearThemeNotice();
            if (_themeNoticeArrived) _themeNoticeBoss = Math.Max(_themeNoticeBoss, _endlessTraderBoss);
            return;
        }
        // The player must pass every guard for 0.25 s before a notice is queued or shown.
        if (_themeNoticeSettledAt < 0) _themeNoticeSettledAt = Now;
        if (Now - _themeNoticeSettledAt < .25d) return;
        if (!_themeNoticeArrived)
        {
            _themeNoticeArrived = true; _themeNoticeBoss = _endlessTraderBoss;
            // The chapter is the Endless travel-spine ordinal clamped to 0. Without a local
            // stream, an Endless plan uses EndlessChapter * 10, so chapter 3 gives 30; otherwise
            // it uses the nearest room index.
            long chapter = _endlessLocal != null ? Math.Max(0, EndlessRiftStreamPlanner.TravelSpineOrdinal(_endlessLocal.RoomAtOrNearest(player.transform.position)))
                : expectedPlan.IsEndless ? expectedPlan.EndlessChapter * 10
                : Math.Max(0, _localScene.RoomAtOrNearest(player.transform.position));
            uint layoutSeed = _endlessLocal != null ? expectedPlan.Request.LayoutSeed : expectedPlan.IsEndless ? expectedPlan.EndlessSeed : expectedPlan.Request.LayoutSeed;
            QueueThemeNotice(RiftCombatRules.Theme(layoutSeed, chapter), next: false);
        }
        else if (_endlessLocal != null && _endlessTraderBoss > _themeNoticeBoss && _endlessTraderBoss <= 2305843009213693950L
                 && _endlessTraderBoss >= 9 && _endlessTraderBoss % 10 == 9)
        { _themeNoticeBoss = _endlessTraderBoss; QueueThemeNotice(RiftCombatRules.Theme(expectedPlan.Request.LayoutSeed, _endlessTraderBoss + 1), next: true); }
        // The notice is shown only while the Rift map HUD can be shown.
        bool mapVisible = RiftMapHud.CanShow(BeyondPlugin.Instance?.Runtime?.Client?.MenuOwnsInput == true);
        // The 5-second window starts only when Show succeeds. A failed Show stays pending and
        // retries on the next tick.
        if (_themeNoticePending && mapVisible && _themeNotice.Show(ThemeNoticeText(), RiftThemePresentation.Colour(_themeNoticeTheme))) { _themeNoticePending = false; _themeNoticeUntil = Now + 5d; }
        if (_themeNoticeUntil <= Now || !mapVisible) { _themeNotice.Hide(); return; }
        // Show is repeated on each tick inside the window.
        _themeNotice.Show(ThemeNoticeText(), RiftThemePresentation.Colour(_themeNoticeTheme));
    }
    private string ThemeNoticeText() => _themeNoticeNext ? L.Format("Next theme: {0}", RiftThemePresentation.Name(_themeNoticeTheme)) : L.Format("Rift theme: {0}", RiftThemePresentation.Name(_themeNoticeTheme));
    /// <summary>
    /// A new queued notice hides the current one and clears its window, so it waits for the next
    /// successful Show.
    /// </summary>
    private void QueueThemeNotice(RiftDamageTheme theme, bool next) { _themeNoticeTheme = theme; _themeNoticeNext = next; _themeNoticePending = true; _themeNoticeUntil = 0; _themeNotice.Hide(); }
    /// <summary>
    /// Keeps theme, arrival and identity state, unlike ReleaseThemeNotice, which resets all of it.
    /// </summary>
    private void ClearThemeNotice() { _themeNotice.Hide(); _themeNoticePending = false; _themeNoticeUntil = 0; _themeNoticeSettledAt = -1; }
    private void ReleaseThemeNotice() { _themeNotice.Dispose(); _themeNoticeRun = _themeNoticeToken = ""; _themeNoticeCharacter = 0; _themeNoticeBoss = -1; _themeNoticeSettledAt = -1; _themeNoticeUntil = 0; _themeNoticeArrived = _themeNoticePending = _themeNoticeNext = _themeNoticeFailed = false; }
    /// <summary>
    /// Always notifies the revival service of the death. The journal entry and loss of eligibility
    /// happen only while the member is still eligible, so repeat calls only notify.
    /// </summary>
    private static void Forfeit(Session s, Member m, string reason) { RevivalService.NotifyDeath(s.Run, m.Character); if (!m.Eligible) return; s.Journal?.Append("forfeited", new { character = m.Character, peer = m.Peer, reason, cleared = s.Cleared }); m.Eligible = false; }
    private bool HubMarkerMatches()
    {
        return VisitChainMarker.TryRead(Player.m_localPlayer, out VisitChainMarker.Record lantern) && lantern.Run == _run && lantern.Phase == "hub";
    }
    /// <summary>
    /// Client action behind the trader portal. It returns the feedback text, and each guard returns
    /// its own message.
    /// </summary>
    private string UseTrader()
    {
        Player player = Player.m_localPlayer;
        if (player == null || player.IsDead() || RevivalPlayer.BlocksActions(player) || player.IsTeleporting()
            || MenuInput.OtherUi || PassiveTree.UI.TreeWindow.IsOpen)
            return L.Wire("Close other menus and use the trader portal while alive.");
        if (_phase != "inside" || !HasMarker || !Inside || _localScene?.Ready != true
            || !_paidLocal || PlayState?.cleared != true || !PlayState.traderReady)
            return L.Wire("Only surviving members of this cleared Rift may use its trader portal.");
        // The player must be within 6 units of the trader position.
        if (Vector3.Distance(player.transform.position, PlayState.traderPosition) > 6f)
            return L.Wire("Move closer to the trader portal.");
        // Setting _nextHubRequest to 0 makes TraderClientTick send the request at once. The 20 s
        // deadline lets it fall back to inside if nothing is confirmed.
        _phase = "hubrequest"; _clientDeadline = Now + 20; _nextHubRequest = 0; _hubDone = false;
        Request(Local("trader"));
        BeyondPlugin.Instance?.Runtime?.Client?.CloseForRealm();
        return L.Wire("Preparing the shared trader refuge. Your first outdoor entry point is preserved.");
    }
    private void TraderRequest(Session s, Member m, Vector3 position, bool alive, bool blocked)
    {
        TrialRuntime runtime = BeyondPlugin.Instance?.Runtime;
        // A member already outside has finished a transfer if the runtime reports hub arrival or
        // the player is alive outdoors within 10 units of origin. Repeat requests then just get
        // hubdone.
        if (m.Phase == "outside")
        {
            bool completed = runtime?.HubArrived(m.Peer, s.Run) == true
                || (alive && Outdoor(position) && Vector3.Distance(position, m.Origin) < 10f);
            if (completed) { Send(m.Peer, Bound(s, m, "hubdone")); return; }
        }
        // Members already in hub or hubreturn get their current state again, so repeat requests
        // are harmless.
        if (m.Phase == "hub") { Send(m.Peer, Bound(s, m, "hub")); return; }
        if (m.Phase == "hubreturn") { Send(m.Peer, Bound(s, m, "hubreturn")); return; }
        if (!s.Paid || !s.Cleared || !s.TraderReady || !m.Eligible || m.Phase != "inside"
            || !alive || blocked || s.Scene?.Ready != true || !s.Scene.ContainsPosition(position)
            || Vector3.Distance(position, s.TraderPosition) > 6f)
        {
            RiftWalkPacket denied = Bound(s, m, "hubdenied");
            denied.text = "The trader portal is available to this Rift's eligible survivors after clear.";
            Send(m.Peer, denied); return;
        }
        try
        {
            s.Journal?.Append("trader-requested", new { character = m.Character, peer = m.Peer, origin = m.Origin });
            // The phase moves to hub with a 645 s deadline before the grant. A failed grant
            // restores inside and clears the deadline.
            m.Phase = "hub"; m.Deadline = Now + 645; m.NextSend = Now + 2;
            if (runtime?.TryGrantRiftHub(m.Peer, s.Run, m.Origin, out string denial,
                s.Plan.Request.Rank) != true)
            {
                m.Phase = "inside"; m.Deadline = 0;
                RiftWalkPacket wait = Bound(s, m, "hubdenied");
                wait.text = "The trader refuge is waiting for authenticated visit/account recovery. Try again shortly.";
                Send(m.Peer, wait); return;
            }
            Send(m.Peer, Bound(s, m, "hub"));
        } catch (Exception ex) { _log.LogError("Rift trader handoff paused; exact journals/return evidence retained: " + ex); AbortHub(s, m, "Trader handoff failed. Returning through the saved visit evidence."); }
    }
    /// <summary>
    /// Only the first abort sets the 45 s return deadline. Later aborts keep it and only resend.
    /// AbortHubDeparture is tried when AbortRiftHub does not return true.
    /// </summary>
    private void AbortHub(Session s, Member m, string reason)
    {
        if (m.Phase != "hubreturn") { m.Deadline = Now + 45; m.NextSend = Now + 2; }
        Forfeit(s, m, "trader-return"); m.Phase = "hubreturn";
        if (BeyondPlugin.Instance?.Runtime?.AbortRiftHub(m.Peer, s.Run, m.Origin) != true)
            BeyondPlugin.Instance?.Runtime?.AbortHubDeparture(m.Peer, s.Run, m.Origin);
        RiftWalkPacket p = Bound(s, m, "hubreturn"); p.text = reason; Send(m.Peer, p);
    }
    private void AbortBeforeMarker(Session s, Member m, Vector3 position, bool alive)
    {
        // Applies only to members coming from the hub who have not yet arrived.
        bool preMarker = !m.Arrived && m.FromHub && (m.Phase == "arriving" || m.Phase == "returning"
            || m.Phase == "hubcancel");
        if (!preMarker) return;
        TrialRuntime runtime = BeyondPlugin.Instance?.Runtime;
        // Members who are dead, outside the shared hub space, or not hub peers take the normal
        // Return path.
        if (!alive || !SharedTraderHubSpace.Contains(position) || runtime?.IsHubPeer(m.Peer) != true)
        {
            Return(s, m);
            return;
        }
        Forfeit(s, m, "cancelled-before-marker");
        runtime.CancelHubDeparture(m.Peer, s.Run);
        // The 645 s deadline is set only on the first move into hubcancel.
        if (m.Phase != "hubcancel") { m.Phase = "hubcancel"; m.Deadline = Now + 645; }
        m.NextSend = Now + 2;
        Send(m.Peer, Bound(s, m, "hubcancel"));
    }
    /// <summary>
    /// Returns false once the member has left the transfer and is outside, and true while it goes
    /// on. A confirmed cancel, a confirmed arrival and a physical return near origin are checked in
    /// that order.
    /// </summary>
    private bool TickHubTransfer(Session s, Member m, bool present, Vector3 position, bool alive)
    {
        if (m.Phase == "hubcancel" && BeyondPlugin.Instance?.Runtime?.HubDepartureCancelled(m.Peer, s.Run) == true)
        {
            s.Journal?.Append("departure-cancelled", new { character = m.Character, peer = m.Peer });
            m.Phase = "outside"; m.Deadline = 0;
            Send(m.Peer, Bound(s, m, "hubdone")); return false;
        }
        if (BeyondPlugin.Instance?.Runtime?.HubArrived(m.Peer, s.Run) == true)
        {
            s.Journal?.Append("trader-arrived", new { character = m.Character, peer = m.Peer });
            m.Phase = "outside"; m.Deadline = 0;
            Send(m.Peer, Bound(s, m, "hubdone")); return false;
        }
        if (present && alive && Outdoor(position) && Vector3.Distance(position, m.Origin) < 10f)
        {
            if (m.FromHub) BeyondPlugin.Instance?.Runtime?.CompleteHubDeparture(m.Peer, s.Run);
            m.Phase = "outside"; m.Deadline = 0;
            Send(m.Peer, Bound(s, m, "hubdone")); return false;
        }
        // A member absent past the deadline forfeits and is set outside without any packet.
        if (!present && Now > m.Deadline) { Forfeit(s, m, "trader-disconnected"); m.Phase = "outside"; return false; }
        // Death while present, or an expired deadline, sends hub and hubcancel members into
        // hubreturn through AbortHub, which sets a new 45 s deadline.
        if ((m.Phase == "hub" || m.Phase == "hubcancel") && ((!alive && present) || Now > m.Deadline)) AbortHub(s, m, "The trader transfer did not finish safely. Returning to your initial entry point.");
        // State packets repeat every 2 s. In hubreturn the abort calls are retried as well.
        if (Now >= m.NextSend)
        {
            m.NextSend = Now + 2;
            if (m.Phase == "hubreturn")
                if (BeyondPlugin.Instance?.Runtime?.AbortRiftHub(m.Peer, s.Run, m.Origin) != true)
                    BeyondPlugin.Instance?.Runtime?.AbortHubDeparture(m.Peer, s.Run, m.Origin);
            Send(m.Peer, Bound(s, m, m.Phase == "hubreturn" ? "hubreturn" : m.Phase == "hubcancel" ? "hubcancel" : "hub"));
        }
        return true;
    }
    private void TraderClientTick(Player player)
    {
        bool hub = HubMarkerMatches();
        // A hub lantern marker with no Rift marker while inside moves the local phase to hub.
        if (!HasMarker && hub && Inside && (_phase == "inside" || _phase == "travel" || _phase == "hubrequest"))
            _phase = "hub";
        // The trader is offered only in non-Endless runs.
        bool currentTraderReady = _endlessLocal == null && _phase == "inside" && HasMarker && Inside && (_localScene?.Ready ?? false) && _paidLocal && (PlayState?.cleared ?? false) && PlayState.traderReady;
        if (currentTraderReady) TryRestoreAtTrader(player, -1);
        // The portal is created once and then only shown or hidden.
        if (currentTraderReady && _traderPortal == null)
        {
            Vector3 traderPoint = PlayState.traderPosition;
            _traderPortal = new RiftWalkPortal(null, traderPoint, 0f, "Enter shared trader refuge",
                () => Feedback(UseTrader()),
                RiftPortalStyle.CosmicTrader);
        }
        if (_endlessLocal == null)
        {
            _traderPortal?.SetVisible(currentTraderReady);
            MapTraderPoint = currentTraderReady ? PlayState.traderPosition : null;
        }
        if (_phase != "hubrequest" && _phase != "hub" && _phase != "hubreturn" && _phase != "hubcancel") return;
        // The handoff is finished only when the server said hubdone, the Rift marker is gone, and
        // the player is neither teleporting nor inside.
        if (_hubDone && !HasMarker && !player.IsTeleporting() && !Inside)
        { ReleaseClient(false); _status = L.Wire("Shared refuge handoff complete. Its exit returns to your initial outdoor entry point."); return; }
        if (Now < _nextHubRequest) return;
        _nextHubRequest = Now + 2;
        // A request that gets no confirmation within 20 s falls back to inside while the marker
        // remains.
        if (_phase == "hubrequest" && Now > _clientDeadline && HasMarker) { _phase = "inside"; _status = L.Wire("The trader request was not confirmed. Use the portal again to retry."); return; }
        // hubreturn asks for exit and switches to return once the marker is present.
        if (_phase == "hubreturn") { if (HasMarker) _phase = "return"; Request(Local("exit")); return; }
        if (_phase == "hubcancel") { Request(Local("travelabort")); return; }
        // An Endless run sends endtrader for its first request.
        Request(Local(_endlessLocal != null && _phase == "hubrequest" ? "endtrader" : "trader"));
    }
    private bool TraderClientPacket(RiftWalkPacket p)
    {
        // A hub packet never overrides return phases. Its 645 s deadline matches the server's.
        if (p.kind == "hub") { if (_phase != "return" && _phase != "hubreturn" && _phase != "hub") { _phase = "hub"; _clientDeadline = Now + 645; } return true; }
        if (p.kind == "hubdone") { _hubDone = true; return true; }
        if (p.kind == "hubcancel") { if (_phase != "return" && _phase != "hubreturn") _phase = "hubcancel"; return true; }
        if (p.kind == "hubdenied") { _status = p.text; if (_phase == "hubrequest" && HasMarker) _phase = "inside"; return true; }
        // An empty text is replaced by a default message. Clearing _nextClient makes the client
        // act at once.
        if (p.kind == "hubreturn") { _status = p.text.Length > 0 ? p.text : L.Wire("Returning from the trader transfer."); _phase = HasMarker ? "return" : "hubreturn"; _nextClient = 0; return true; }
        return false;
    }
    private void ReleaseTrader()
    { _traderPortal?.Dispose(); _traderPortal = null; MapTraderPoint = null;
      _hubDone = false; _nextHubRequest = 0; _openerRun = _openerToken = ""; _openerSlot = 0; }
    private static long CurrentDismissalFloor(long character)
    {
        var runtime = BeyondPlugin.Instance?.Runtime;
        if (runtime == null) return 0;
        // The success result is ignored and floor is returned as written. Without a runtime the
        // result is 0.
        runtime.TryCharacterRecoveryFloor(character, out long floor);
        return floor;
    }

    // Only the exact authenticated living character on outdoor ground may
    // dismiss its Rift actions. Rift grant/refund money is intentionally unchanged.
    internal void DismissOutdoorActions(long peer, long character)
    {
        // Server only. Any mismatch of character, life or outdoor position throws instead of
        // returning.
        if (ZNet.instance?.IsServer() != true || !PlayerFor(peer, out long current, out Vector3 position, out bool alive)
            || current != character || !alive || !Outdoor(position))
            throw new InvalidOperationException("Rift abandonment requires this authenticated character on outdoor ground.");
        foreach (Session s in _sessions.Values.ToArray())
        {
            // Picks this character's memberships that are still active or still eligible.
            Member[] outdoorMembers = s.Members.Values
                .Where(candidate => candidate.Character == character && (candidate.Phase != "outside" || candidate.Eligible))
                .ToArray();
            if (outdoorMembers.Length == 0) continue;
            string journalEntry = Newtonsoft.Json.JsonConvert.SerializeObject(new
            {
                schema = 1,
                world = World,
                run = s.Run,
                slot = s.Slot,
                opener = s.Opener,
                paid = s.Paid,
                payment = s.Payment,
                paymentQueued = s.PaymentQueued,
                paymentComplete = s.PaymentComplete,
                ownerEntered = s.EverEntered,
                published = s.Published,
                closing = s.Closing,
                resetting = s.Resetting,
                quitter = outdoorMembers,
                reason = "owner-abandoned-outdoors-without-refund-or-reward"
            }, new JournalVectorConverter());
            // Evidence is written under the world's transaction-dismissals folder for this
            // character, with the key rift.
            TransactionDismissalEvidence.WriteOnce(RecoveryFilePaths.Snapshot(Path.Combine(
                BeyondDataPaths.World(World), "transaction-dismissals",
                character.ToString(CultureInfo.InvariantCulture)), "rift"), journalEntry);
            foreach (var m in outdoorMembers)
            {
                QuestDeparted(s, m);
                m.Eligible = false;
                m.Phase = "outside"; m.Requested = m.Ready = false; m.Deadline = m.NextSend = 0;
                // A preconfirmation departure cancels its private pending token.
                // Never reuse the token whose acknowledgement skipped this peer.
                m.Token = Guid.NewGuid().ToString("N");
                // No Endless drop remains possible for an authenticated owner.
                m.EndlessDropReady = m.EndlessRemoved = true;
                // Records that the opener itself abandoned the session.
                if (s.Opener == m.Peer) s.OwnerAbandoned = true;
            }
            // Resets only when no other character is still active and no one is actually inside.
            if (!s.Members.Values.Any(other => other.Character != character && other.Phase != "outside") && !ActualInside(s))
                BeginReset(s, "This empty Rift action was dismissed. Loose items clear on reset; graves remain protected.");
        }
        // Rebuilds the inbox in order, keeping other peers' packets and only this peer's server
        // dismissal kinds.
        var queuedPackets = _inbox.Where(item =>
            item.Item1 != peer
            || IsServerDismissalPacket(item.Item2.kind)).ToArray();
        _inbox.Clear();
        foreach (var item in queuedPackets) _inbox.Enqueue(item);
    }

    private static bool IsServerDismissalPacket(string kind) =>
        RiftPacketKinds.Server(kind);
}
