/*
 * Runs the continuous Rift flow on both ends: a local player's request to leave through a
 * completed boss chamber's trader portal, teardown of endless client state, a bounded per-run
 * cache of frozen admission plans, and background planning of per-room combat directors.
 * PrepareEndlessCombat calls EnsureEndlessCombat, which creates one StreamCombatState per run and
 * starts the first-boss preflight task. StepEndlessCombatPlans then turns at most one finished
 * planning task into a room director per call before starting the next. EndlessCombatWindowReady
 * repeats the room readiness check later. Admission plans and their loot-cache entries live only
 * while a run is current, held by a session or retained.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using BepInEx.Logging;
using Beyond.Core;
using Beyond.Plugin.Integration;
using Beyond.Plugin.World;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using PassiveTree.UI;
using UnityEngine;
using Button = UnityEngine.UI.Button;

namespace Beyond.Plugin.Runtime;

internal sealed partial class RiftWalkService : IDisposable
{
    /// <summary>
    /// Takes the first trader entry whose boss matches. The request is refused unless the local
    /// player is alive, not teleporting, has no other UI or tree window open, is in the "inside"
    /// phase with a marker, stands inside the local stream and is within 6 units of that trader.
    /// </summary>
    private string UseEndlessTrader(long boss)
    {
        var player = Player.m_localPlayer;
        RiftStreamTraderState? selected = null;
        foreach (var item in _endlessTraders) if (item.boss == boss) { selected = item; break; }
        if (player == null || player.IsDead() || player.IsTeleporting() || MenuInput.OtherUi || TreeWindow.IsOpen ||
            _phase != "inside" || !HasMarker || selected == null || !LocalContains(player.transform.position) ||
            Vector3.Distance(player.transform.position, selected.position) > 6f)
            return L.Wire("Use the completed boss chamber's trader portal while alive and close enough.");
        _endlessSelectedTraderBoss = boss;
        // Sends "endtrader" and switches to "hubrequest" with a 20 second client deadline and the
        // next hub request due 2 seconds out; _hubDone is cleared so only a fresh hub reply
        // completes the phase.
        Request(Local("endtrader")); _phase = "hubrequest"; _clientDeadline = Now + 20d; _nextHubRequest = Now + 2d; _hubDone = false;
        BeyondPlugin.Instance?.Runtime?.Client?.CloseForRealm();
        return L.Wire("Preparing the trader refuge. Your earned rewards are kept; the expedition continues for the remaining party.");
    }

    /// <summary>
    /// Returns every endless client field to its idle value. A closed world always disposes an
    /// owned scene; otherwise a scene some player still stands in is kept lit and added to
    /// _retainedStreams.
    /// </summary>
    private void ReleaseEndlessClient(bool worldClosed)
    {
        _traderPortal?.Dispose(); _traderPortal = null;
        foreach (var portal in _endlessPortals.Values) portal.Dispose();
        _endlessPortals.Clear(); _endlessTraders = [];
        _endlessSelectedTraderBoss = -1;
        _endlessBossEpoch = 0; _endlessChoices = [];
        if (_endlessOwned && _endlessLocal != null)
        {
            if (worldClosed || !StreamOccupied(_endlessLocal)) _endlessLocal.Dispose();
            else { _endlessLocal.WalkingLights(); _retainedStreams.Add((_run, _slot, _endlessLocal)); }
        }
        _endlessLocal = null; _endlessWindow = null; _endlessPendingWindow = null;
        // Pruning runs after the retained stream was recorded, so a run whose scene was just
        // retained keeps its admission plan.
        _endlessOwned = _endlessInitialReady = false; PruneEndlessCombatPlans(worldClosed);
        _endlessGeneration = _endlessFront = _endlessBack = 0;
        _endlessDrop = _endlessRemovedId = -1; _endlessDropGeneration = _endlessRemovedGeneration = _endlessCancelledGeneration = 0; _nextEndlessDropAck = 0;
        _endlessDropAuthorized = _endlessTraderReady = _openingEndless = false; _endlessStatus = "";
    }
    /// <summary>
    /// A scene counts as occupied if any loaded player, or any network peer, lies inside it; a
    /// peer's position comes from its character ZDO and falls back to its reference position when
    /// that ZDO is not found.
    /// </summary>
    private static bool StreamOccupied(RiftNativeStreamScene scene)
    {
        foreach (var player in Player.GetAllPlayers()) if (player != null && scene.ContainsPosition(player.transform.position)) return true;
        if (ZNet.instance != null) foreach (var peer in ZNet.instance.GetPeers())
            { var zdo = ZDOMan.instance?.GetZDO(peer.m_characterID); var position = zdo?.GetPosition() ?? peer.m_refPos; if (scene.ContainsPosition(position)) return true; }
        return false;
    }

    /// <summary>
    /// Only endless plans are cached. A run already cached must keep the same content hash, and a
    /// mismatch throws instead of replacing the entry.
    /// </summary>
    private void RememberEndlessCombatPlan(string run, RiftPlan plan)
    {
        if (!plan.IsEndless) return;
        if (_streamAdmissionPlans.TryGetValue(run, out var remembered))
        {
            if (remembered.ContentHash != plan.ContentHash)
                throw new InvalidOperationException("A continuous Rift's frozen admission changed identity.");
            return;
        }
        // Stale runs are pruned before the capacity check, so the throw only happens when
        // MaximumTabletChestItems runs are all still in use.
        PruneEndlessCombatPlans(false);
        if (_streamAdmissionPlans.Count >= MaximumTabletChestItems)
            throw new InvalidOperationException("Continuous Rift recovery support still occupies the bounded admission cache.");
        _streamAdmissionPlans.Add(run, plan);
    }

    /// <summary>
    /// Keys are copied to arrays so entries can be removed while iterating. With worldClosed every
    /// run is dropped; otherwise the current run and any run held by a session or retained stream
    /// survives.
    /// </summary>
    private void PruneEndlessCombatPlans(bool worldClosed)
    {
        foreach (var run in _streamAdmissionPlans.Keys.ToArray())
        {
            if (!worldClosed && (run == _run || _sessions.Values.Any(s => s.Run == run) ||
                _retainedStreams.Any(s => s.Run == run))) continue;
            _streamAdmissionPlans.Remove(run);
            foreach (var key in _streamLootCache.Keys.Where(key => key.Run == run).ToArray()) _streamLootCache.Remove(key);
        }
    }

    /// <summary>
    /// Returns the run's existing state, otherwise requires a paid session with a stream scene and
    /// a plan. Room 0's encounters are generated synchronously to seed the session journal when
    /// none exists; scaling baselines prefer the tablet snapshots, and the XP floor is snapshotted
    /// at rank 1.
    /// </summary>
    private StreamCombatState EnsureEndlessCombat(Session s)
    {
        if (_streamCombats.TryGetValue(s.Run, out var state)) return state;
        if (s.Endless?.Stream is not { } scene || s.Plan == null || !s.Paid)
            throw new InvalidOperationException("Paid continuous Rift support is unavailable.");
        var first = EndlessRiftStreamPlanner.SpineId(9);
        var firstRoom = EndlessRiftStreamPlanner.GetRoom(s.Endless.Seed, 0);
        var firstEncounter = RiftStreamEncounterSelector.Generate(s.Plan.Request, firstRoom);
        s.Journal ??= new(s.Run, s.Slot, s.Plan, firstEncounter.Encounters, s.Opener, "", -1);
        state = new StreamCombatState
        {
            Baseline = s.TabletBaseline ?? _settings.SnapshotRiftScaling(s.Plan.Request.Rank, s.Plan.Request.BalanceRule, s.Difficulty),
            XpFloor15 = s.TabletXpBaseline ?? _settings.SnapshotRiftScaling(1, s.Plan.Request.BalanceRule, s.Difficulty)
        };
        // The state is stored before the task starts, so a repeated call returns it and never
        // launches a second preflight.
        _streamCombats.Add(s.Run, state);
        var request = s.Plan.Request; var descriptor = EndlessRiftStreamPlanner.GetRoom(s.Endless.Seed, first); var token = s.Cancel.Token;
        // Request, descriptor and token are copied into locals so the background task reads no
        // session fields.
        state.Preflight = Task.Run(() => { token.ThrowIfCancellationRequested(); return RiftStreamEncounterSelector.Generate(request, descriptor); }, token);
        return state;
    }

    /// <summary>
    /// Keeps at most one room planning task in flight. GetResult rethrows a faulted or cancelled
    /// task's exception on this thread.
    /// </summary>
    private void StepEndlessCombatPlans(Session s, StreamCombatState state)
    {
        var scene = s.Endless!.Stream!;
        if (state.Preflight?.IsCompleted == true) { state.FirstBoss = state.Preflight.GetAwaiter().GetResult(); state.Preflight = null; }
        if (state.Planning?.IsCompleted == true)
        {
            var frozen = state.Planning.GetAwaiter().GetResult(); state.Planning = null; state.PlanningId = -1;
            // A plan for a room that is no longer ready, or already has a director, is dropped;
            // the room can be planned again on a later step.
            if (scene.RoomReady(frozen.RoomId) && !state.Rooms.ContainsKey(frozen.RoomId))
            {
                var descriptor = EndlessRiftStreamPlanner.GetRoom(s.Endless.Seed, frozen.RoomId);
                if (!string.Equals(descriptor.ContentHash, frozen.RoomIdentity, StringComparison.Ordinal))
                    throw new InvalidOperationException("Continuous combat differs from its exact frozen room support identity.");
                // Caps a run at 264 room directors.
                if (state.Rooms.Count >= 264)
                    throw new InvalidOperationException("Continuous actor metadata reached its bounded retained-director limit.");
                var native = scene.RoomScene(frozen.RoomId) ?? throw new InvalidOperationException("Continuous combat room lost its native support.");
                var journal = new RiftCombatJournal(StreamRoomJournalId(s.Run, frozen.RoomId), s.Slot, frozen.Layout, frozen.Encounters, s.Opener,
                    s.Run, frozen.RoomId);
                journal.Append("continuous-room", new
                {
                    expedition = s.Run, logicalRoom = frozen.RoomId, plan = frozen.Encounters.ContentHash,
                    layout = frozen.Layout.ContentHash, requested = frozen.Density.RequestedOrdinary,
                    supported = frozen.Density.PlannedOrdinary,
                    healthFactor = frozen.Density.CompactHealthFactor,
                    modifierBonus = frozen.Density.CompactModifierBonus
                });
                if (frozen.Density.Limited)
                    _log.LogInfo("Rift initial density uses compact pressure in room " + frozen.RoomId + ": " +
                        frozen.Density.PlannedOrdinary + " supported ordinary actors of " +
                        frozen.Density.RequestedOrdinary + " requested; health factor " +
                        frozen.Density.CompactHealthFactor + ", extra modifiers " +
                        frozen.Density.CompactModifierBonus + ".");
                var director = new RiftCombatDirector(s.Run, s.Slot, frozen.Layout, native,
                    state.Baseline, state.XpFloor15, journal, frozen.Encounters, frozen.RoomId, frozen.RoomIdentity,
                    descriptor.BranchDepth > 0);
                // The uber room's living-count callback sums living actors across every room of
                // this run, not just its own.
                director.ConfigureUberRoom(frozen, () => UberFighters(s, frozen.RoomId),
                    (character, nonce) => RequestUberMirrorWeapon(s, frozen.RoomId, character, nonce),
                    () => state.Rooms.Values.Sum(value => value.Director.LivingCount));
                state.Rooms.Add(frozen.RoomId, new()
                { Frozen = frozen, Descriptor = descriptor, Journal = journal, Director = director });
            }
        }
        // While a planning task is outstanding, no new room is started.
        if (state.Planning != null) return;
        foreach (var room in scene.Plan.Rooms)
        {
            // Room 0 is skipped because its encounters were generated in EnsureEndlessCombat; the
            // first ready room without a director in plan order is chosen.
            if (room.Id == 0 || state.Rooms.ContainsKey(room.Id) || !scene.RoomReady(room.Id)) continue;
            var request = s.Plan.Request; var descriptor = room; var token = s.Cancel.Token;
            state.PlanningId = descriptor.Id;
            state.Planning = Task.Run(() => { token.ThrowIfCancellationRequested(); return RiftStreamEncounterSelector.Generate(request, descriptor); }, token);
            return;
        }
    }

    /// <summary>
    /// Derives a stable journal id from run and room: the SHA-256 of
    /// "beyond-continuous-room/{run}/{room}" with invariant digits, truncated to 16 bytes and
    /// printed as a 32 hex digit Guid without hyphens, so the same room of the same run always maps
    /// to the same id.
    /// </summary>
    private static string StreamRoomJournalId(string run, long room)
    {
        using var sha = SHA256.Create();
        var hash = sha.ComputeHash(Encoding.UTF8.GetBytes("beyond-continuous-room/" + run + "/" +
            room.ToString(CultureInfo.InvariantCulture)));
        Array.Resize(ref hash, 16);
        return new Guid(hash).ToString("N");
    }

    /// <summary>
    /// Returns true only once the first boss is planned and validated and every non-zero room has a
    /// director that is retired or whose navigation is prepared; each false path sets _status.
    /// </summary>
    private bool PrepareEndlessCombat(Session s)
    {
        var state = EnsureEndlessCombat(s);
        StepEndlessCombatPlans(s, state);
        if (state.FirstBoss == null) { _status = L.Wire("Preparing the first mandatory Rift boss and reward compatibility."); return false; }
        // Validation runs once per state; PreflightValidated is set only after every validator has
        // returned.
        if (!state.PreflightValidated)
        {
            RiftLootBridge.Validate();
            if (EmpoweredUberBossRules.IsCheckpointRule(s.Plan?.Request.Empowered))
            {
                RiftBalrogNativeHealth.Validate();
                RiftBalrogRewards.Validate();
            }
            // Without a present, upgraded opener whose character matches its member entry, the
            // method returns before setting PreflightValidated, so the loot bridge and checkpoint
            // validators run again on the next call.
            if (!s.Members.TryGetValue(s.Opener, out var opener) || !PlayerFor(s.Opener, out var character, out _, out var upgraded) ||
                character != opener.Character || !upgraded)
            { _status = L.Wire("Waiting for the Rift payer before validating rewards."); return false; }
            RecreationBossRewards.Validate(state.FirstBoss.Layout, state.FirstBoss.Encounters);
            MirrorBossRewards.Validate(state.FirstBoss.Layout, state.FirstBoss.Encounters);
            state.PreflightValidated = true;
        }
        var streamReady = true;
        // The loop does not stop at the first unready room, so PrepareNavigation is called on
        // every live director on each pass.
        foreach (var room in s.Endless!.Stream!.Plan.Rooms)
            if (room.Id != 0 && (!state.Rooms.TryGetValue(room.Id, out var combat) || (!combat.Retired && !combat.Director.PrepareNavigation())))
                streamReady = false;
        if (!streamReady) _status = L.Wire("Preparing continuous Rift room formations and initial native encounter routes before payment.");
        return streamReady;
    }

    /// <summary>
    /// Unpaid sessions always count as ready. A paid one needs its combat state and stream, and the
    /// check returns at the first unready room, so later rooms get no PrepareNavigation call on
    /// that pass.
    /// </summary>
    private bool EndlessCombatWindowReady(Session s)
    {
        if (!s.Paid) return true;
        if (!_streamCombats.TryGetValue(s.Run, out var state) || s.Endless?.Stream == null) return false;
        foreach (var room in s.Endless.Stream.Plan.Rooms)
            if (room.Id != 0 && (!state.Rooms.TryGetValue(room.Id, out var combat) ||
                (!combat.Retired && !combat.Director.PrepareNavigation()))) return false;
        return true;
    }
}
