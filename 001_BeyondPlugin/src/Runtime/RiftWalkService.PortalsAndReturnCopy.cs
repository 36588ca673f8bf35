/*
 * Handles the portal and travel side of a Rift visit, plus the host-side checks that gate opening
 * and payment. On the client, portals are built with a retry time on failure. The entry escape and
 * teleport paths check the visit marker, run, token and phase before moving the player, and a
 * completed return clears the marker before ReleaseClient tears down local scenes and resets the
 * shared run fields. On the host, session lookups answer run, outcome and payment queries, and
 * AuthorizeOpening walks a fixed chain of admission checks before queueing one entry payment whose
 * id is journalled. Retained scenes are kept while a player stands in them and are disposed later
 * by ReleaseRetained or when the world closes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using Beyond.Core;
using Beyond.Plugin.Integration;
using Beyond.Plugin.World;
using UnityEngine;

namespace Beyond.Plugin.Runtime;

internal sealed partial class RiftWalkService : IDisposable
{
    /// <summary>
    /// Builds a portal and reports through retryAt when it may be tried again: 0 on success, Now +
    /// 2 when a styled portal throws. Only non-Standard styles are caught, so a Standard failure
    /// propagates to the caller. Quest-mine failures go to QuestPortalDeferred, other styles are
    /// logged as a warning, and null is returned.
    /// </summary>
    private World.RiftWalkPortal CreateClientPortal(
        UnityEngine.Vector3 position, float yaw, string title, System.Action interact,
        World.RiftPortalStyle style, ref double retryAt)
    {
        try
        {
            var result = new World.RiftWalkPortal(null, position, yaw, title, interact, style);
            retryAt = 0;
            return result;
        }
        catch (Exception ex) when (style != RiftPortalStyle.Standard)
        {
            retryAt = Now + 2;
            if (style == RiftPortalStyle.QuestMine) QuestPortalDeferred(ex.GetBaseException().Message);
            else _log.LogWarning("Empowered Rift portal art deferred: " + ex.GetBaseException().Message);
            return null;
        }
    }

    /// <summary>
    /// Returns a status text rather than acting directly. The gate requires the matching run and
    /// token, phase "inside", a marker, and a living player who is not teleporting and is within 6
    /// units of the exit portal. With an endless layout, room 0 must also be ready and not
    /// retiring. Quest previews then send "questescape"; ordinary runs fall through to Exit.
    /// </summary>
    private string UseEntryEscape(string run, string token)
    {
        Player player = Player.m_localPlayer;
        if (run != _run || token != _token || _phase != "inside" || !HasMarker || !Inside
            || _exitPortal == null || player == null || player.IsDead() || player.IsTeleporting()
            || Vector3.Distance(player.transform.position, _exitPortal.Position) > 6f
            || _endlessLocal != null && (!_endlessLocal.RoomReady(0) || _endlessLocal.RoomRetiring(0)))
            return CurrentQuestPreview > 0
                ? L.Wire("Use the quest return portal while alive and close enough in the supported arrival area.")
                : L.Wire("Use the return tear while alive and close enough in the supported arrival room. Leave Rift is available in Beyond.");
        if (CurrentQuestPreview > 0)
        {
            // Quest escape is refused while other UI, the passive tree window or an altar
            // operation is active, so the request is not sent mid-interaction.
            if (MenuInput.OtherUi || PassiveTree.UI.TreeWindow.IsOpen || QuestAltarService.Busy)
                return L.Wire("Finish the current item restoration and close other menus before using the quest portal.");
            Request(Local("questescape"));
            return L.Wire("Using the mine return portal. Completed missions return to Elian's trader refuge.");
        }
        return Exit();
    }

    /// <summary>
    /// Without local authority over the player, the teleport only proceeds for the local player
    /// whose marker matches the current run and slot. The phase must also fit the direction:
    /// "return" with the marker origin within 0.01 of the target, or "travel" with LocalReady. With
    /// authority these checks are skipped.
    /// </summary>
    private void Teleport(Player player, Vector3 target, float yaw, bool returning)
    {
        if (!ServerCharacterOperations.LocalAuthority(player))
        {
            if (!ServerCharacterOperations.Ready(player)) return;
            Integration.RiftVisitMarker.Record current = ReadMarker();
            if (player != Player.m_localPlayer || current == null || current.Run != _run
                || current.Slot != _slot || (returning
                    ? _phase != "return" || Vector3.Distance(current.Origin, target) > 0.01f
                    : _phase != "travel" || !LocalReady)) return;
        }
        // The rank shown on the travel screen comes from the admission plan, else the local
        // scene's plan, else -1; quest previews pass their preview number instead.
        int tabletRank = (_admissionPlan ?? _localScene?.Plan)?.Request.Rank ?? -1;
        try
        {
            // AuthorizedTeleport is raised only around TeleportTo and cleared in finally, even if
            // TeleportTo throws, so the flag never outlives this call.
            AuthorizedTeleport = true;
            if (player.TeleportTo(target, Quaternion.Euler(0, yaw, 0), true))
                BeyondTravelScreen.Begin(player, returning ? "rift-return"
                    : CurrentQuestPreview > 0 ? "quest" : "rift", CurrentQuestPreview > 0 ? CurrentQuestPreview : tabletRank);
        }
        finally { AuthorizedTeleport = false; }
    }

    /// <summary>
    /// Finishes a return only when the local player is alive, not teleporting, outdoors and under
    /// 10 units from the marker origin recorded for this run. If a checkpoint must come first,
    /// Defer reschedules this same method and the checks are repeated on the later call.
    /// </summary>
    private void CompleteRiftReturn(Player player, string run)
    {
        Integration.RiftVisitMarker.Record current = ReadMarker();
        if (player != Player.m_localPlayer || current == null || current.Run != run || player.IsDead()
            || player.IsTeleporting() || !Outdoor(player.transform.position)
            || Vector3.Distance(player.transform.position, current.Origin) >= 10f) return;
        if (ServerCharacterOperations.Defer(player, "rift-return-checkpoint",
                () => CompleteRiftReturn(player, run))) return;
        // Repair applies only to non-quest visits. The marker is cleared before waiting for
        // durability; the notification, release and status update run afterwards, and only if the
        // player is still local.
        if (current.QuestPreview == 0) BeyondEquipmentRepair.TryRepair(player, "Rift return");
        Integration.RiftVisitMarker.Clear(player, run);
        ServerCharacterOperations.AfterDurable(() =>
        {
            if (player != Player.m_localPlayer) return;
            // The host is notified only while a token is held; otherwise only the local release
            // happens.
            if (_token.Length > 0) Request(Local("returned"));
            ReleaseClient(false);
            _status = current.QuestPreview > 0
                ? L.Wire("Returned to your entry position. Quest belongings are preserved.")
                : L.Wire("Returned to your entry position; dropped gear holds cleanup, while other loose items are cleared.");
        });
    }

    /// <summary>
    /// Unless the world is closing, release is skipped while a visit marker exists or while the
    /// player is inside with a matching hub marker. An owned scene that any player still stands in
    /// is moved to _retainedScenes with its walking lights cleared instead of being disposed. On
    /// world close the scene is always disposed, and both retained lists and the loot plans are
    /// emptied. The remaining steps reset run identity, marker cache, quest state and the recovery
    /// pad to empty values.
    /// </summary>
    private void ReleaseClient(bool worldClosed)
    {
        if (!worldClosed && (HasMarker || Inside && HubMarkerMatches())) return;
        ReleaseThemeNotice();
        ReleaseBloodmistClient(worldClosed);
        ReleaseShrinesClient();
        if (_ownsLocalScene && _localScene != null)
        {
            bool stillTouched = false;
            if (!worldClosed) foreach (var visitor in Player.GetAllPlayers())
                if (visitor != null && _localScene.ContainsPosition(visitor.transform.position)) { stillTouched = true; break; }
            if (stillTouched)
            {
                _localScene.WalkingLights(null);
                _retainedScenes.Add((_run, _slot, _localScene));
            }
            else _localScene.Dispose();
        }
        ReleaseTabletChests(worldClosed);
        if (worldClosed)
        {
            foreach (var pocket in _retainedScenes) pocket.Scene.Dispose();
            _retainedScenes.Clear();
            foreach (var stream in _retainedStreams) stream.Scene.Dispose();
            _retainedStreams.Clear();
            _lootPlans.Clear();
        }
        _exitPortal?.Dispose(); _exitPortal = null;
        _exitPortalRetryAt = _questPortalLogAt = 0;
        _questPortalFailure = "";
        ReleaseQuestPortalArt();
        ReleaseEndlessClient(worldClosed);
        ReleaseTrader();
        _localScene = null; _ownsLocalScene = false;
        _pendingPlan = null; _pendingPlanDeadline = 0;
        _phase = _run = _token = _hash = ""; _clientDeadline = 0;
        _markerOwner = null; _markerRaw = null; _marker = null;
        PlayState = null;
        _paidLocal = false; _requestedQuestPreview = 0;
        _questArrivalToken = _questJoiningRun = ""; _questRecoveryVisit = false;
        if (_recoveryPad != null) UnityEngine.Object.Destroy(_recoveryPad);
        _recoveryPad = null;
    }

    /// <summary>
    /// Disposes each gate's portal but leaves the _gates entries in place.
    /// </summary>
    private void DisposePortals()
    {
        foreach (var gate in _gates.Values) gate.Portal?.Dispose();
    }

    /// <summary>
    /// Walks both retained lists backwards so RemoveAt does not skip entries. With reusedSlot, only
    /// entries for this slot with a different run are considered; otherwise only entries of this
    /// exact run. A run the local marker is still visiting is kept. Streams are disposed when no
    /// player stands in them. Scenes are disposed when the local player is absent from them, or
    /// stands in a ready current scene that is a different object.
    /// </summary>
    private void ReleaseRetained(int slot, string run, bool reusedSlot)
    {
        string visiting = HasMarker ? ReadMarker()?.Run : null;
        for (int i = _retainedStreams.Count - 1; i >= 0; i--)
        {
            var retained = _retainedStreams[i];
            if (retained.Slot != slot || (reusedSlot ? retained.Run == run : retained.Run != run) || retained.Run == visiting) continue;
            bool visitor = false; foreach (var player in Player.GetAllPlayers())
                if (player != null && retained.Scene.ContainsPosition(player.transform.position)) { visitor = true; break; }
            if (!visitor) { retained.Scene.Dispose(); _retainedStreams.RemoveAt(i); }
        }
        for (int i = _retainedScenes.Count - 1; i >= 0; i--)
        {
            var retained = _retainedScenes[i];
            if (retained.Slot != slot || (reusedSlot ? retained.Run == run : retained.Run != run) || retained.Run == visiting) continue;
            Player local = Player.m_localPlayer;
            if (local == null || !retained.Scene.ContainsPosition(local.transform.position)
                || _localScene != null && _localScene != retained.Scene && _localScene.Ready && _localScene.ContainsPosition(local.transform.position))
            { retained.Scene.Dispose(); _retainedScenes.RemoveAt(i); }
        }
    }

    /// <summary>
    /// A run counts as active when some session for it is neither resetting nor closed for entry.
    /// </summary>
    internal bool ActiveRun(string run)
    {
        foreach (var session in _sessions.Values)
            if (session.Run == run && !session.Resetting && !session.NoEntryClosed) return true;
        return false;
    }

    /// <summary>
    /// Judges an outcome against the first session with the same run, and the plan content hash
    /// must match. An endless session also needs schema 3 or 4 with a boss ordinal not above its
    /// completed boss; any other session must be cleared. When no session has that run, the outcome
    /// is accepted.
    /// </summary>
    internal bool CompletedOutcome(RiftOutcome outcome)
    {
        foreach (var session in _sessions.Values)
            if (session.Run == outcome.run) return session.Plan?.ContentHash == outcome.hash
                && (session.Endless != null
                    ? outcome.schema is 3 or 4 && outcome.bossOrdinal <= session.Endless.CompletedBoss
                    : session.Cleared);
        return true;
    }

    /// <summary>
    /// True only for a paid session whose queued payment carries this id, is not yet complete, and
    /// is neither closing nor resetting.
    /// </summary>
    internal bool IsCurrentPayment(string id)
    {
        foreach (var session in _sessions.Values)
            if (session.Paid && session.PaymentQueued && !session.Closing && !session.Resetting && !session.PaymentComplete && session.Payment == id) return true;
        return false;
    }

    /// <summary>
    /// Matches run, opener peer and payment id. Confirmation is journalled and flagged once, so a
    /// repeated callback does not append again. A session already closing is passed to
    /// RefundNoEntry, which applies its own eligibility checks.
    /// </summary>
    internal void PaymentCompleted(long peer, CommerceOperation op)
    {
        foreach (var session in _sessions.Values)
            if (session.Run == op.run && session.Opener == peer && session.Payment == op.id)
            { if (!session.PaymentComplete) { session.Journal?.Append("payment-confirmed", new { op.id, op.amount, op.bankPart, op.carriedPart }); session.PaymentComplete = true; } if (session.Closing) RefundNoEntry(session); return; }
    }

    /// <summary>
    /// Matches by run and payment id only, not by peer, then journals the decline and resets the
    /// session.
    /// </summary>
    internal void PaymentDeclined(CommerceOperation op)
    {
        foreach (var session in _sessions.Values)
            if (session.Run == op.run && session.Payment == op.id)
            { session.Journal?.Append("payment-declined", new { op.id }); BeginReset(session, "Payment declined before inventory mutation. The Rift entrance was not opened."); return; }
    }

    /// <summary>
    /// Returns true only when the entrance may open, and the order matters. Tablet chest support
    /// and readiness come first, quest previews leave through PrepareQuestCombat, and unpaid
    /// sessions return true after only the difficulty check. The modifier, boss progression and
    /// account checks run only before a payment is queued, so a session already charged is not
    /// cancelled by them. Later steps prepare combat routes and validate loot, then request the
    /// payment once and poll it on each call until PaymentComplete.
    /// </summary>
    private bool AuthorizeOpening(Session s)
    {
        PrepareTabletChestSupport(EmpoweredTabletRules.Aggregate(s.Plan?.Request.Empowered, EmpoweredTabletStat.Chests));
        if (!TabletReady(s)) return false;
        if (s.QuestPreview > 0) return PrepareQuestCombat(s);
        if (!s.PaymentQueued && !PovAdapter.DifficultyEnabled)
        { BeginReset(s, "Rift opening cancelled before payment: enable PathOfValheiman's difficulty system."); return false; }
        if (!s.Paid) return true;
        // The admission tier drives both the boss progression check and the account tier check
        // below.
        int requiredStability = AdmissionTier(s.Plan.Request);
        if (!s.PaymentQueued && !PovAdapter.ModifiersAllowRift(s.Plan.Request.Rank, out string admissionReason))
        { BeginReset(s, admissionReason + " No coins were charged."); return false; }
        if (!s.PaymentQueued && !ServerBossProgression.AllowsRift(
                BeyondPlugin.Instance?.Runtime?.CharacterBossTier(s.Opener, s.Members[s.Opener].Character) ?? 0,
                requiredStability, BeyondPlugin.Instance?.Runtime?.CharacterYagluth(s.Opener, s.Members[s.Opener].Character) == true,
                _settings.LockFloorsBehindBossProgression.Value))
        { BeginReset(s, "Rift opening cancelled before payment: defeat " + ServerBossProgression.RiftBossRequirement(requiredStability) + " with this character first."); return false; }
        if (!s.PaymentQueued && BeyondPlugin.Instance?.Runtime?.RiftTierAllowed(s.Opener, requiredStability) != true)
        { BeginReset(s, "Rift opening cancelled before payment: the opener's current character progression or account is no longer ready."); return false; }
        // An endless session prepares its encounter here. An exception resets the session with a
        // message chosen by whether payment was already queued.
        if (s.Endless != null)
        {
            try
            {
                if (!PrepareEndlessCombat(s)) return false;
            }
            catch (Exception ex)
            {
                bool beforePayment = !s.PaymentQueued;
                _log.LogWarning("Continuous Rift encounter preparation cancelled " + (beforePayment ? "before payment" : "after payment authorization")
                    + "; run=" + s.Run + "; " + ex.GetBaseException().Message);
                BeginReset(s, beforePayment
                    ? "Rift encounter preparation failed before payment. No coins were charged. Details are in the log."
                    : "Rift encounter preparation failed. Entry payment keeps its normal recovery checks. Details are in the log.");
                return false;
            }
        }
        if (s.Endless == null && HostReady(s) && s.Plan != null && s.Journal != null)
        {
            // The combat director is created once and reused. Route preparation may take several
            // calls, each returning false with a waiting status until it succeeds.
            s.Combat ??= new RiftCombatDirector(s.Run, s.Slot, s.Plan, s.Scene,
                s.TabletBaseline ?? _settings.SnapshotRiftScaling(s.Plan.Request.Rank, s.Plan.Request.BalanceRule, s.Difficulty), s.TabletXpBaseline ?? _settings.SnapshotRiftScaling(1, s.Plan.Request.BalanceRule, s.Difficulty), s.Journal);
            if (!s.Combat.PrepareNavigation()) { _status = L.Wire("Preparing initial Rift encounter routes before payment."); return false; }
        }
        try
        {
            if (s.Endless == null) RiftLootBridge.Validate();
            if (s.Endless == null && s.Plan != null)
            {
                // Reward validation waits while the opener is missing from members, has no live
                // player, or is on a different character; no fee is requested in that case.
                if (!s.Members.TryGetValue(s.Opener, out var opener)
                    || !PlayerFor(s.Opener, out long openerCharacter, out _, out bool openerAlive)
                    || openerCharacter != opener.Character || !openerAlive)
                {
                    _status = L.Wire("Waiting for the Rift payer before validating rune rewards. No fee has been requested.");
                    return false;
                }
                // Both validations need the encounter plan. A null Encounters throws into the
                // catch below, which resets the session.
                RecreationBossRewards.Validate(s.Plan, s.Encounters
                    ?? throw new InvalidOperationException("The Rift encounter reward plan is unavailable before payment."));
                MirrorBossRewards.Validate(s.Plan, s.Encounters
                    ?? throw new InvalidOperationException("The Rift encounter reward plan is unavailable before payment."));
            }
        }
        catch (Exception ex)
        {
            BeginReset(s, "Rift loot support is unavailable before payment: " + ex.GetBaseException().Message);
            return false;
        }
        // Once confirmation has arrived, queueing is skipped entirely.
        if (s.PaymentComplete) return true;
        if (!s.PaymentQueued)
        {
            // The payment id and its journal entry are created only on the first pass. Later calls
            // reuse s.Payment, so the id and the "rift:entry:" source stay the same across
            // retries.
            s.Payment = Guid.NewGuid().ToString("N");
            s.Journal.Append("payment-requested", new { s.Payment, amount = EntryPriceRules.RiftCoins(s.Plan.Request.Rank, s.Plan.Request.BalanceRule, s.Plan.Request.EntryRule) });
            s.PaymentQueued = true;
        }
        // Queueing repeats on each call. A null result leaves the session waiting, and a "done"
        // state confirms immediately through PaymentCompleted.
        var op = BeyondPlugin.Instance?.Runtime?.QueueRiftCommerce(s.Opener, "entry", EntryPriceRules.RiftCoins(s.Plan.Request.Rank, s.Plan.Request.BalanceRule, s.Plan.Request.EntryRule),
            s.Run, "rift:entry:" + s.Run, s.Payment);
        if (op == null) { _status = L.Wire("Rift geometry ready; waiting for authenticated bank/account recovery before payment."); return false; }
        if (op.state == "done") PaymentCompleted(s.Opener, op);
        _status = s.PaymentComplete ? L.Wire("Rift payment confirmed; opening entrance.")
            : L.Wire("Rift geometry ready; confirming the {0}-coin bank-first payment.", EntryPriceRules.RiftCoins(s.Plan.Request.Rank, s.Plan.Request.BalanceRule, s.Plan.Request.EntryRule).ToString("N0"));
        return s.PaymentComplete;
    }

    /// <summary>
    /// Refunds only a session that closed without anyone entering and was not abandoned by its
    /// owner. The stored entry commerce must be done, valid, of kind entry, for this world and
    /// floor 20, with this session's payment id, source and run. Its character must equal the
    /// opener's current character as invariant text. The refund then queues the same amount, bank
    /// part and carried part.
    /// </summary>
    private void RefundNoEntry(Session s)
    {
        if (s.OwnerAbandoned || !s.NoEntryClosed || s.EverEntered) return;
        var runtime = BeyondPlugin.Instance?.Runtime;
        var entry = runtime?.FindRiftCommerce(s.Run, "entry");
        if (entry?.state != "done" || !entry.Valid || entry.kind != "entry" || entry.world != World
            || entry.floor != 20 || entry.id != s.Payment || entry.source != "rift:entry:" + s.Run
            || entry.run != s.Run || !PlayerFor(s.Opener, out long known, out _, out _)
            || known.ToString(CultureInfo.InvariantCulture) != entry.character) return;
        runtime.QueueRiftCommerce(s.Opener, "refund", entry.amount, s.Run, "rift:refund:" + s.Run, "", entry.bankPart, entry.carriedPart);
    }

    /// <summary>
    /// Outdoor positions always qualify; indoor ones qualify only for a hub peer standing inside
    /// the shared trader hub space.
    /// </summary>
    private static bool EntryLocation(long peer, Vector3 p)
    {
        if (!Outdoor(p)) return (BeyondPlugin.Instance?.Runtime?.IsHubPeer(peer) ?? false)
            && SharedTraderHubSpace.Contains(p);
        return true;
    }

    /// <summary>
    /// Quest recovery members keep their origin. A hub launch origin takes precedence and marks the
    /// member FromHub, after which physical positions no longer overwrite the origin.
    /// </summary>
    private static void CaptureOrigin(Member m, Vector3 physical)
    {
        if (m.QuestRecovery) return;
        if (BeyondPlugin.Instance?.Runtime?.TryHubLaunchOrigin(m.Peer, out Vector3 hubLaunch) == true)
        { m.Origin = hubLaunch; m.FromHub = true; return; }
        if (!m.FromHub) m.Origin = physical;
    }

    /// <summary>
    /// Acts once per member, since a member already "inside" is ignored. The first arrival marks
    /// the tablet entered, journals it, clears the member deadline and sets EverEntered, which
    /// blocks RefundNoEntry. Members who came from the hub also have their departure completed.
    /// </summary>
    private void ObserveArrival(Session s, Member m)
    {
        if (m.Phase == "inside") return;
        TabletEntered(s);
        s.Journal?.Append("entered", new { m.Character, m.Peer, m.Participant });
        m.Phase="inside"; m.Arrived=true; m.Deadline=0; s.EverEntered=true; QuestArrived(s,m);
        if (m.FromHub) BeyondPlugin.Instance?.Runtime?.CompleteHubDeparture(m.Peer, s.Run);
    }

    /// <summary>
    /// Records a session's first entry from physical position alone, when the player's character
    /// matches and the host area contains the position. It tags the journal entry
    /// "physical-before-return" and leaves the member's phase unchanged.
    /// </summary>
    private void ObservePhysicalEntry(Session s, Member m)
    {
        if (s.EverEntered || !PlayerFor(m.Peer, out long character, out Vector3 position, out _)
            || character != m.Character || !HostContains(s, position)) return;
        TabletEntered(s);
        s.Journal?.Append("entered", new { m.Character, m.Peer, m.Participant, source = "physical-before-return" });
        s.EverEntered = true;
    }

    /// <summary>
    /// Collects fighting survivors: eligible members inside, on the recorded character, alive,
    /// counted as fighters by RevivalService, and within the host area. The tuple's Peer slot holds
    /// the character id.
    /// </summary>
    private List<(long Peer, Vector3 Position)> Survivors(Session s)
    {
        var result = new List<(long, Vector3)>();
        foreach (Member m in s.Members.Values)
            if (m.Eligible && m.Phase == "inside" && PlayerFor(m.Peer, out long c, out Vector3 p, out bool alive) && c == m.Character
                && alive && RevivalService.Fighter(s.Run, c) && HostContains(s, p)) result.Add((c, p));
        return result;
    }

    /// <summary>
    /// Like Survivors, but downed players also count and eliminated ones are excluded instead of
    /// applying the fighter check; the Peer slot again holds the character id.
    /// </summary>
    private List<(long Peer, Vector3 Position)> EligibleSurvivors(Session s)
    {
        var result = new List<(long, Vector3)>();
        foreach (Member m in s.Members.Values)
            if (m.Eligible && m.Phase == "inside" && PlayerFor(m.Peer, out long character, out Vector3 position, out bool alive)
                && character == m.Character && (alive || RevivalService.IsDowned(s.Run, character))
                && !RevivalService.IsEliminated(s.Run, character) && HostContains(s, position)) result.Add((character, position));
        return result;
    }
}
