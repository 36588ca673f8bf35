/*
 * Coordinates a Rift member's trip to the shared trader refuge and back, plus related cleanup and
 * checks. On the server, member Phase strings move from "inside" to "hub" to "outside", with
 * "hubreturn" and "hubcancel" as recovery paths; TraderRequest starts the move and TickHubTransfer
 * drives it each tick. On the client, TraderClientTick re-sends requests every 2 time units and
 * TraderClientPacket updates the local _phase from server replies. Outdoor dismissal records
 * evidence, then resets a character's pending actions on both sides. The remaining methods decide
 * whether an uber boss mirror fight or an actor's XP belongs to a live, matching Rift plan.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Beyond.Core;
using Beyond.Plugin.Integration;
using Beyond.Plugin.World;
using Newtonsoft.Json;
using UnityEngine;

namespace Beyond.Plugin.Runtime;

internal sealed partial class RiftWalkService
{
    /// <summary>
    /// Handles a member's trader request. Repeated requests are answered with the member's current
    /// state instead of restarting the transfer, so a resend after a lost reply is harmless.
    /// </summary>
    private void TraderRequest(Session s, Member m, Vector3 position, bool alive, bool blocked)
    { var runtime = BeyondPlugin.Instance?.Runtime;
      // Treats the member as already delivered if the runtime reports arrival, or if they stand
      // alive outdoors within 10 units of Origin. Example: a member 4 units from Origin gets
      // "hubdone".
      if (m.Phase == "outside" && (runtime?.HubArrived(m.Peer, s.Run) == true || alive && Outdoor(position) && Vector3.Distance(position, m.Origin) < 10f))
      { Send(m.Peer, Bound(s, m, "hubdone")); return; }
      if (m.Phase == "hub") { Send(m.Peer, Bound(s, m, "hub")); return; }
      if (m.Phase == "hubreturn") { Send(m.Peer, Bound(s, m, "hubreturn")); return; }
      // Every gate must pass: the session is paid, cleared and trader-ready, the member is
      // eligible, alive, unblocked and inside a ready scene, and within 6 units of the trader.
      if (!s.Paid || !s.Cleared || !s.TraderReady || !m.Eligible || m.Phase != "inside" || !alive ||
          blocked || s.Scene is not { Ready: true } || !s.Scene.ContainsPosition(position) || Vector3.Distance(position, s.TraderPosition) > 6f)
      { var denied = Bound(s, m, "hubdenied"); denied.text = "The trader portal is available to this Rift's eligible survivors after clear."; Send(m.Peer, denied); return; }
      try
      { s.Journal?.Append("trader-requested", new { Character = m.Character, Peer = m.Peer, Origin = m.Origin });
        // Phase becomes "hub" before the grant, so TickHubTransfer's deadline of Now + 645 covers
        // the whole handoff. NextSend schedules the first resend 2 units later.
        m.Phase = "hub"; m.Deadline = Now + 645; m.NextSend = Now + 2;
        // When the grant does not return true, the member goes back to "inside" with no deadline,
        // so a later portal use can retry.
        if (runtime?.TryGrantRiftHub(m.Peer, s.Run, m.Origin, out _, s.Plan.Request.Rank) != true)
        { m.Phase = "inside"; m.Deadline = 0; var retry = Bound(s, m, "hubdenied"); retry.text = "The trader refuge is waiting for authenticated visit/account recovery. Try again shortly."; Send(m.Peer, retry); return; }
        Send(m.Peer, Bound(s, m, "hub"));
      }
      catch (Exception ex)
      { _log.LogError($"Rift trader handoff paused; exact journals/return evidence retained: {ex}");
        // Any exception sends the member down the return path rather than leaving them stuck in
        // "hub".
        AbortHub(s, m, "Trader handoff failed. Returning through the saved visit evidence.");
      }
    }
    /// <summary>
    /// Moves a member into "hubreturn". The 45-unit deadline is set only on the first abort, so
    /// repeated aborts do not extend it. If AbortRiftHub does not return true, the code falls back
    /// to AbortHubDeparture.
    /// </summary>
    private void AbortHub(Session s, Member m, string reason)
    { if (m.Phase != "hubreturn") { m.Deadline = Now + 45; m.NextSend = Now + 2; }
      Forfeit(s, m, "trader-return"); m.Phase = "hubreturn";
      var runtime = BeyondPlugin.Instance?.Runtime;
      if (runtime?.AbortRiftHub(m.Peer, s.Run, m.Origin) != true) runtime?.AbortHubDeparture(m.Peer, s.Run, m.Origin);
      var packet = Bound(s, m, "hubreturn"); packet.text = reason; Send(m.Peer, packet);
    }
    /// <summary>
    /// Handles a member coming back from the hub who has not yet arrived at the marker. Only phases
    /// "arriving", "returning" and "hubcancel" qualify.
    /// </summary>
    private void AbortBeforeMarker(Session s, Member m, Vector3 position, bool alive)
    {
        if (m.Arrived || !m.FromHub || m.Phase is not "arriving" and not "returning" and not "hubcancel")
            return;
        var runtime = BeyondPlugin.Instance?.Runtime;
        // If the member is dead, outside the shared hub space, or not a hub peer, they take the
        // normal Return path instead of a cancellation.
        if (!alive || !Beyond.Plugin.World.SharedTraderHubSpace.Contains(position) ||
            runtime?.IsHubPeer(m.Peer) != true)
        {
            Return(s, m);
            return;
        }
        Forfeit(s, m, "cancelled-before-marker");
        // runtime cannot be null here, because IsHubPeer had to return true to reach this line.
        runtime.CancelHubDeparture(m.Peer, s.Run);
        // The 645-unit deadline is set only on entry to "hubcancel", so repeated calls refresh the
        // packet but not the deadline.
        if (m.Phase != "hubcancel")
        {
            m.Phase = "hubcancel";
            m.Deadline = Now + 645;
        }
        m.NextSend = Now + 2;
        Send(m.Peer, Bound(s, m, "hubcancel"));
    }
    /// <summary>
    /// Runs each tick for a member in hub handling. It returns false once the member is settled
    /// "outside", and true to keep ticking. The order matters: confirmed cancellation, runtime
    /// arrival and physical return are each checked before the timeouts.
    /// </summary>
    private bool TickHubTransfer(Session s, Member m, bool present, Vector3 position, bool alive)
    { if (m.Phase == "hubcancel" && BeyondPlugin.Instance?.Runtime?.HubDepartureCancelled(m.Peer, s.Run) == true)
      { s.Journal?.Append("departure-cancelled", new { m.Character, Peer = m.Peer });
        m.Phase = "outside"; m.Deadline = 0; Send(m.Peer, Bound(s, m, "hubdone")); return false; }
      if (BeyondPlugin.Instance?.Runtime?.HubArrived(m.Peer, s.Run) == true) { s.Journal?.Append("trader-arrived", new { m.Character, Peer = m.Peer }); m.Phase = "outside"; m.Deadline = 0; Send(m.Peer, Bound(s, m, "hubdone")); return false; }
      // A member standing alive outdoors within 10 units of Origin counts as returned. For
      // hub-originated departures, the runtime is also told the departure completed.
      if (present && alive && Outdoor(position) && Vector3.Distance(position, m.Origin) < 10f)
      { if (m.FromHub) BeyondPlugin.Instance?.Runtime?.CompleteHubDeparture(m.Peer, s.Run);
        m.Phase = "outside"; m.Deadline = 0; Send(m.Peer, Bound(s, m, "hubdone")); return false; }
      // An absent peer past the deadline is forfeited and marked outside without a packet.
      if (!present && Now > m.Deadline) { Forfeit(s, m, "trader-disconnected"); m.Phase = "outside"; return false; }
      // Dying while present, or passing the deadline, aborts only in "hub" or "hubcancel". A
      // member already in "hubreturn" is not aborted again, which would reset nothing.
      if ((m.Phase is "hub" or "hubcancel") && (!alive && present || Now > m.Deadline)) AbortHub(s, m, "The trader transfer did not finish safely. Returning to your initial entry point.");
      if (Now >= m.NextSend)
      { m.NextSend = Now + 2;
        // While in "hubreturn", each resend also retries the runtime abort with the same fallback
        // used by AbortHub.
        if (m.Phase == "hubreturn") { var rt = BeyondPlugin.Instance?.Runtime; if (rt?.AbortRiftHub(m.Peer, s.Run, m.Origin) != true) rt?.AbortHubDeparture(m.Peer, s.Run, m.Origin); }
        Send(m.Peer, Bound(s, m, m.Phase == "hubreturn" ? "hubreturn" : m.Phase == "hubcancel" ? "hubcancel" : "hub")); }
      return true;
    }
    /// <summary>
    /// Client counterpart run every frame. It promotes the phase to "hub" when a matching hub
    /// marker first appears while the player is still inside.
    /// </summary>
    private void TraderClientTick(Player player)
    { bool marker = HubMarkerMatches(); if (!HasMarker && marker && Inside && _phase is "inside" or "travel" or "hubrequest") _phase = "hub";
      // The trader encounter exists only outside endless mode, for a paid, cleared, trader-ready
      // scene the player is inside with a marker.
      bool encounter = _endlessLocal is null && _phase == "inside" && HasMarker && Inside && _localScene?.Ready == true && _paidLocal && PlayState?.cleared == true && PlayState.traderReady;
      if (encounter) TryRestoreAtTrader(player);
      // The portal is created once and keeps the trader position it was built with. Its callback
      // reports the result of UseTrader.
      if (encounter && _traderPortal is null) { var t = PlayState.traderPosition; _traderPortal = new RiftWalkPortal(null, t, 0, "Enter shared trader refuge", () => Feedback(UseTrader()), RiftPortalStyle.CosmicTrader); }
      // Portal visibility and the map point are managed here only outside endless mode.
      if (_endlessLocal is null) { _traderPortal?.SetVisible(encounter); MapTraderPoint = encounter ? PlayState.traderPosition : null; }
      if (_phase is not ("hubrequest" or "hub" or "hubreturn" or "hubcancel")) return;
      // The handoff is complete once the server has sent "hubdone", the marker is gone, and the
      // player is outside and not teleporting.
      if (_hubDone && !HasMarker && !player.IsTeleporting() && !Inside) { ReleaseClient(false); _status = L.Wire("Shared refuge handoff complete. Its exit returns to your initial outdoor entry point."); return; }
      // Everything below is throttled to one pass every 2 time units.
      if (Now < _nextHubRequest) return; _nextHubRequest = Now + 2;
      // An unconfirmed request times out back to "inside" only while the marker is still present.
      if (_phase == "hubrequest" && Now > _clientDeadline && HasMarker) { _phase = "inside"; _status = L.Wire("The trader request was not confirmed. Use the portal again to retry."); return; }
      // In "hubreturn", the phase becomes "return" once the marker is present, and "exit" is
      // requested on every pass.
      if (_phase == "hubreturn") { if (HasMarker) _phase = "return"; Request(Local("exit")); return; }
      if (_phase == "hubcancel") { Request(Local("travelabort")); return; }
      // Endless runs send their first request as "endtrader". All other cases send "trader".
      Request(Local(_endlessLocal is not null && _phase == "hubrequest" ? "endtrader" : "trader"));
    }
    /// <summary>
    /// Applies server trader packets to the client phase. It returns true only for the five hub
    /// kinds it consumes.
    /// </summary>
    private bool TraderClientPacket(RiftWalkPacket p)
    { if (p.kind == "hub") { if (_phase is not ("return" or "hubreturn" or "hub")) { _phase = "hub"; _clientDeadline = Now + 645; } return true; }
      // Only sets a flag; TraderClientTick performs the actual release once the player is outside.
      if (p.kind == "hubdone") { _hubDone = true; return true; }
      if (p.kind == "hubcancel") { if (_phase is not ("return" or "hubreturn")) _phase = "hubcancel"; return true; }
      // A denial reverts only a pending request, and only while the marker is present.
      if (p.kind == "hubdenied") { _status = p.text; if (_phase == "hubrequest" && HasMarker) _phase = "inside"; return true; }
      // An empty text falls back to a default status. Clearing _nextClient removes any wait on the
      // earlier schedule.
      if (p.kind == "hubreturn") { _status = p.text.Length > 0 ? p.text : L.Wire("Returning from the trader transfer."); _phase = HasMarker ? "return" : "hubreturn"; _nextClient = 0; return true; }
      return false;
    }
    /// <summary>
    /// Disposes the portal and clears trader and opener state, so the next encounter builds a fresh
    /// portal.
    /// </summary>
    private void ReleaseTrader()
    {
        _traderPortal?.Dispose();
        _traderPortal = null;
        MapTraderPoint = null;
        _hubDone = false;
        _nextHubRequest = 0;
        _openerRun = _openerToken = "";
        _openerSlot = 0;
    }
    /// <summary>
    /// Returns 0 with no runtime. Otherwise it returns whatever TryCharacterRecoveryFloor wrote,
    /// even when that call reports failure.
    /// </summary>
    private static long CurrentDismissalFloor(long character)
    {
        var runtime = BeyondPlugin.Instance?.Runtime;
        if (runtime is null)
            return 0;
        runtime.TryCharacterRecoveryFloor(character, out var value);
        return value;
    }
    /// <summary>
    /// Server-side abandonment. It throws unless the peer's player is the given character, alive
    /// and outdoors. Members still inside or still eligible are reset without refund or reward,
    /// after evidence is written.
    /// </summary>
    internal void DismissOutdoorActions(long peer, long character)
    {
        if (ZNet.instance?.IsServer() != true || !PlayerFor(peer, out var actual, out var position, out var alive) ||
            actual != character || !alive || !Outdoor(position))
            throw new InvalidOperationException("Rift abandonment requires this authenticated character on outdoor ground.");
        foreach (var session in _sessions.Values.ToArray())
        {
            // Members already outside and no longer eligible need no action.
            var actions = session.Members.Values.Where(candidate => candidate.Character == character &&
                (candidate.Phase != "outside" || candidate.Eligible)).ToArray();
            if (actions.Length == 0)
                continue;
            // The evidence captures session flags and the member records before the loop below
            // changes them.
            var evidence = JsonConvert.SerializeObject(new { Schema = 1, World, session.Run, session.Slot,
                session.Opener, session.Paid, session.Payment, session.PaymentQueued, session.PaymentComplete,
                session.EverEntered, session.Published, session.Closing, session.Resetting, Actions = actions,
                Reason = "owner-abandoned-outdoors-without-refund-or-reward" }, new JournalVectorConverter());
            // Stored under the world's transaction-dismissals folder, in a subfolder named by the
            // character id in invariant-culture digits, as a "rift" snapshot.
            TransactionDismissalEvidence.WriteOnce(RecoveryFilePaths.Snapshot(
                Path.Combine(BeyondDataPaths.World(World), "transaction-dismissals", character.ToString(CultureInfo.InvariantCulture)), "rift"), evidence);
            foreach (var action in actions)
            {
                QuestDeparted(session, action);
                action.Eligible = false; action.Phase = "outside";
                action.Requested = action.Ready = false; action.Deadline = action.NextSend = 0;
                // The new token invalidates packets bound to the old one. Both endless flags are
                // set so nothing further is owed.
                action.Token = Guid.NewGuid().ToString("N"); action.EndlessDropReady = action.EndlessRemoved = true;
                if (session.Opener == action.Peer) session.OwnerAbandoned = true;
            }
            // The session resets only when no other character is mid-action and nobody is actually
            // inside.
            if (!session.Members.Values.Any(other => other.Character != character && other.Phase != "outside") && !ActualInside(session))
                BeginReset(session, "This empty Rift action was dismissed. Loose items clear on reset; graves remain protected.");
        }
        // Drops this peer's queued packets except kinds in the dismissal list. The queue is
        // rebuilt in its original order.
        var keep = _inbox.Where(item => item.Sender != peer || IsServerDismissalPacket(item.Packet.kind)).ToArray();
        _inbox.Clear();
        foreach (var item in keep) _inbox.Enqueue(item);
    }
    /// <summary>
    /// Packet kinds from this peer that are kept in the inbox during dismissal.
    /// </summary>
    private static bool IsServerDismissalPacket(string kind) =>
        kind is "plan" or "gate" or "play" or "travel" or "return" or "notice"
            or "closed" or "retired" or "entered" or "opening" or "hubdone" or "enddrop"
            or "endplan" or "point" or "tiergrant" or "hubdenied" or "hubreturn"
            or "hubcancel" or "endcancel" or "hub" or "endstate" or "endrelease"
            or "bloodstate" or "queststate" or "questgrant" or "questscene" or "shrinestate" or "questambush"
            or "questresolved";
    /// <summary>
    /// Client abandonment. It throws unless the local player is outdoors, not in an interior, and
    /// not teleporting.
    /// </summary>
    internal void DismissLocalOutdoorActions()
    {
        var player = Player.m_localPlayer;
        if (player == null || player.IsTeleporting() || player.InInterior() || !Outdoor(player.transform.position))
            throw new InvalidOperationException("Finish returning outdoors before abandoning Rift movement.");
        // The opener run is captured before ReleaseClient and the reset, so its gates can still be
        // found below.
        var opener = _openerRun; ReleaseClient(false); _openerRun = _openerToken = ""; _openerSlot = 0;
        _paymentPlanRun = _paymentPlanToken = _paymentPlanHash = ""; _paymentPlanOrigin = Vector3.zero;
        _nextClient = _nextHubRequest = 0; _hubDone = false;
        _restoredTraderRun = ""; _restoredTraderCharacter = 0;
        // long.MinValue marks that no trader boss has been restored.
        _restoredTraderBoss = long.MinValue;
        // Keys are collected first because a Dictionary cannot be modified while it is being
        // enumerated.
        foreach (var key in _gates.Where(pair => pair.Value.Packet.run == opener).Select(pair => pair.Key).ToArray()) { _gates[key].Portal?.Dispose(); _gates.Remove(key); }
        _status = L.Wire("Abandoned previous Rift actions; ready for a new request.");
    }
    /// <summary>
    /// Succeeds only for stream rooms of kind 0 or 1 whose layout the rules say replaces a
    /// checkpoint. The layout becomes the checkpoint; otherwise the result is -1.
    /// </summary>
    private static bool TryUberCheckpoint(EmpoweredRiftSnapshot snapshot, long room, out long checkpoint)
    {
        checkpoint = -1;
        if (!EndlessRiftStreamPlanner.TryDecode(room, out var layout, out var kind) || kind is not (0 or 1) ||
            !EmpoweredUberBossRules.ReplacesCheckpoint(snapshot, layout)) return false;
        checkpoint = layout; return true;
    }
    /// <summary>
    /// The epoch must be positive and no later than _endlessBossEpoch. Example: a choice with epoch
    /// 3 matches a query for epoch 5 unless exactEpoch is set.
    /// </summary>
    private bool LocalUberChoice(long checkpoint, long room, long epoch, bool exactEpoch = false) =>
        epoch > 0 && epoch <= _endlessBossEpoch && _endlessChoices.Any(choice => choice.Checkpoint == checkpoint &&
            choice.RoomId == room && !choice.Cleared && (exactEpoch ? choice.Epoch == epoch : choice.Epoch <= epoch));
    /// <summary>
    /// Lists the characters fighting in a room, with their positions. The list is empty unless the
    /// session is live and ready, the room's frozen plan matches the session's empowered content
    /// hash, and the room's uncleared boss choice is this checkpoint.
    /// </summary>
    private IReadOnlyList<(long Character, Vector3 Position)> UberFighters(Session session, long room)
    {
        var result = new List<(long Character, Vector3 Position)>();
        if (session.Closing || session.Resetting || session.Endless?.Stream is null || session.Plan?.Request.Empowered is null || !HostReady(session)) return result;
        if (!_streamCombats.TryGetValue(session.Run, out var combat) || !combat.Rooms.TryGetValue(room, out var roomCombat) ||
            !EndlessCandidateSelected(combat, roomCombat) || roomCombat.Frozen.Layout.Request.Empowered?.ContentHash != session.Plan.Request.Empowered.ContentHash ||
            !TryUberCheckpoint(roomCombat.Frozen.Layout.Request.Empowered, roomCombat.Frozen.RoomId, out var checkpoint) ||
            !combat.BossChoices.TryGetValue(checkpoint, out var choice) || choice.RoomId != room || choice.Cleared) return result;
        // A member counts when QuestFighter accepts them and the stream resolves their position to
        // this room.
        foreach (var member in session.Members.Values)
            if (QuestFighter(session, member, out var position) && session.Endless.Stream.RoomAtOrNearest(position) == room)
                result.Add((member.Character, position));
        return result;
    }
    /// <summary>
    /// Sends "mirrorrequest" to the first qualifying member record of the character. The packet
    /// carries the checkpoint, room, encounter hash and selection epoch, which
    /// AcceptUberMirrorWeapon later expects to be echoed back.
    /// </summary>
    private void RequestUberMirrorWeapon(Session session, long room, long character, string nonce)
    {
        if (_streamCombats.TryGetValue(session.Run, out var combat) && combat.Rooms.TryGetValue(room, out var roomCombat) &&
            roomCombat.Director.UberBalrog is not null &&
            TryUberCheckpoint(roomCombat.Frozen.Layout.Request.Empowered, roomCombat.Frozen.RoomId, out var checkpoint) &&
            UberFighters(session, room).Any(fighter => fighter.Character == character))
            foreach (var member in session.Members.Values)
                if (member.Character == character && QuestFighter(session, member, out _)) { var packet = Bound(session, member, "mirrorrequest"); packet.questMirrorNonce = nonce; packet.streamBoss = checkpoint; packet.streamDrop = room; packet.streamHash = roomCombat.Frozen.Encounters.ContentHash; packet.streamBossEpoch = combat.SelectionEpoch; Send(member.Peer, packet); return; }
    }
    private bool AcceptUberMirrorWeapon(Session session, Member member, RiftWalkPacket packet)
    {
        // The reply must echo the character, its epochs, a 32-character nonce, the current
        // selection epoch, the room's checkpoint and the encounter hash. The sender must also
        // still be a fighter in the room.
        if (session.Plan?.Request.Empowered is null || session.QuestPreview != 0 || packet.questPreview != 0 || !packet.endless ||
            packet.character != member.Character || packet.characterEpoch != member.CharacterEpoch || packet.dismissedBefore != member.DismissedBefore || packet.questMirrorNonce.Length != 32 ||
            !_streamCombats.TryGetValue(session.Run, out var combat) || packet.streamBossEpoch != combat.SelectionEpoch ||
            !combat.Rooms.TryGetValue(packet.streamDrop, out var roomCombat) ||
            !TryUberCheckpoint(roomCombat.Frozen.Layout.Request.Empowered, roomCombat.Frozen.RoomId, out var checkpoint) ||
            packet.streamBoss != checkpoint || roomCombat.Frozen.Encounters.ContentHash != packet.streamHash ||
            !UberFighters(session, packet.streamDrop).Any(fighter => fighter.Character == member.Character)) return false;
        // The director makes the final decision, and no director counts as rejection.
        return roomCombat.Director.UberBalrog?.AcceptMirrorWeapon(member.Character, packet.questMirrorNonce, packet.questMirrorWeapon, packet.questMirrorDamage, packet.questMirrorBuild) == true;
    }
    /// <summary>
    /// Client check that an incoming mirror request matches the local admission plan, an open local
    /// boss choice, and an encounter containing "uber_balrog".
    /// </summary>
    private bool IsUberMirrorRequest(RiftWalkPacket packet)
    {
        if (packet.questPreview != 0 || !packet.endless || _admissionPlan?.Request.Empowered is null || !Matches(packet) ||
            !TryUberCheckpoint(_admissionPlan.Request.Empowered, packet.streamDrop, out var checkpoint) ||
            packet.streamBoss != checkpoint || !LocalUberChoice(checkpoint, packet.streamDrop, packet.streamBossEpoch) ||
            !TryEndlessLootPlan(packet.run, packet.streamHash, packet.streamDrop, out var plan, out var encounters)) return false;
        return plan.Request.Empowered?.ContentHash == _admissionPlan.Request.Empowered.ContentHash &&
            encounters.Actors.Any(actor => actor.Creature.Id == "uber_balrog");
    }
    private bool CanFightUberImage(ZDO image, Player? player)
    {
        // Only tagged mirror images at stage 2 can be fought, and only by a living player.
        if (!QuestBalrogDirector.RiftCheckpointTagged(image) || !QuestBalrogControl.IsMirror(image) || player == null || player.IsDead() || player.GetHealth() <= 0f ||
            image.GetInt("mellarel.beyond.quest.balrog.stage") != 2) return false;
        var room = image.GetLong("mellarel.beyond.rift.logical-room", -1L); var run = image.GetString("mellarel.beyond.rift.run");
        // The server checks the image against the live session, the room's checkpoint and the
        // director's target rule.
        if (ZNet.instance?.IsServer() == true)
        {
            if (!_sessions.TryGetValue(image.GetInt("mellarel.beyond.rift.slot", -1), out var session) || session.Run != run ||
                !_streamCombats.TryGetValue(run, out var combat) || !combat.Rooms.TryGetValue(room, out var roomCombat) ||
                !TryUberCheckpoint(roomCombat.Frozen.Layout.Request.Empowered, room, out var bossCheckpoint) ||
                image.GetLong("mellarel.beyond.rift.checkpoint", -1L) != bossCheckpoint) return false;
            return roomCombat.Director.UberBalrog?.AllowsMirrorTarget(image, player) == true &&
                UberFighters(session, room).Any(fighter => fighter.Character == player.GetPlayerID());
        }
        // The client accepts only the local player inside the same run and slot. The selection
        // epoch must match exactly.
        if (player != Player.m_localPlayer || _phase != "inside" || !HasMarker || !Inside || run != _run || _admissionPlan?.Request.Empowered is null ||
            image.GetInt("mellarel.beyond.rift.slot", -1) != _slot || !TryEndlessLootPlan(run, image.GetString("mellarel.beyond.rift.hash"), room, out var plan, out var encounters)) return false;
        return plan.Request.Empowered?.ContentHash == _admissionPlan.Request.Empowered.ContentHash &&
            QuestBalrogDirector.RiftCheckpointLayout(image, plan.ContentHash) && TryUberCheckpoint(plan.Request.Empowered, room, out var checkpoint) &&
            image.GetLong("mellarel.beyond.rift.checkpoint", -1L) == checkpoint && LocalUberChoice(checkpoint, room, image.GetLong("mellarel.beyond.rift.selection-epoch"), true) &&
            encounters.Actors.Any(actor => actor.Creature.Id == "uber_balrog");
    }
    /// <summary>
    /// Decides whether killing an actor grants Rift XP, and whether bloodmist applies. Sources are
    /// tried in order: a live quest preview session, the local quest admission, a completed quest
    /// journey for dead actors, then a paid Rift plan.
    /// </summary>
    internal bool TryActorXpContext(ZDO? actor, out bool bloodmist)
    {
        bloodmist = false;
        // The actor must be the same instance ZDOMan holds, must be Rift-owned, and must not have
        // a cheated value of 2.
        if (actor is null || ZNet.instance == null || !actor.IsValid() || ZDOMan.instance?.GetZDO(actor.m_uid) != actor ||
            !RiftCreatures.Owned(actor) || actor.GetInt(ZDOVars.s_cheated, 0) == 2) return false;
        var slot = actor.GetInt("mellarel.beyond.rift.slot", -1); var run = actor.GetString("mellarel.beyond.rift.run", "");
        // QuestPreview selects the matcher: 1 ambush, 2 rescue, 3 balrog. A closing session still
        // counts actors that are already dead.
        if (_sessions.TryGetValue(slot, out var live) && live.Run == run && live.QuestPreview is >= 1 and <= 3 &&
            (!live.Closing || actor.GetFloat(ZDOVars.s_health, 1f) <= 0f) && !live.Resetting &&
            (live.QuestPreview switch { 1 => live.Ambush?.MatchesActor(actor), 2 => live.Rescue?.MatchesActor(actor), _ => live.Balrog?.MatchesActor(actor) }) == true) return true;
        if (run == _run && slot == _slot && HasMarker && _admissionPlan?.Request.QuestPreview is >= 1 and <= 3 &&
            ExactQuestXpActor(actor, _admissionPlan.Request.QuestPreview, run, slot, _admissionPlan.ContentHash)) return true;
        if (actor.GetFloat(ZDOVars.s_health, 1f) <= 0f && _questJourney.quest is >= 1 and <= 3 &&
            _questJourney.objectives == QuestExpeditionProgress.Required(_questJourney.quest) && _questJourney.run == run &&
            _questClientCharacter == Player.m_localPlayer?.GetPlayerID() &&
            ExactQuestXpActor(actor, _questJourney.quest, run, slot, QuestPreviewPlan.Create(_questJourney.quest).ContentHash)) return true;
        // The server session's plan is preferred; the local admission plan is used only when none
        // applies.
        RiftPlan? plan = null;
        if (_sessions.TryGetValue(slot, out var session) && session.Run == run && session.Paid && !session.Resetting && !session.Closing) plan = session.Plan;
        if (run == _run && slot == _slot && _paidLocal && HasMarker && plan is null) plan = _admissionPlan;
        if (plan is null) return false;
        // Carrier wing children skip the tier check. Other actors need a loot profile whose tier
        // equals the plan rank.
        if (!RiftCarrierWing.OwnedChild(actor) &&
            (!RiftLootBridge.TryProfile(actor, out var profile) || profile.Tier != plan.Request.Rank)) return false;
        // Early ranks never apply bloodmist.
        bloodmist = !RiftTierProfile.IsEarly(plan.Request.Rank) &&
            RiftBloodmistBridge.XpActive(actor, plan.ContentHash, plan.Request.Atlas.ContentHash);
        return true;
    }
}
