/*
 * Runs the boss checkpoints of an endless Rift walk, and gates the local player's global chat on a
 * fully verified Rift visit. Boss rooms are chosen and retired through the per-run
 * StreamCombatState in _streamCombats, whose BossChoices, SelectionEpoch, SelectionIntent and
 * SelectionWriteFailed are shared by the selection methods. Each selection change is appended to
 * the session journal before memory changes, and a failed append latches SelectionWriteFailed so
 * selection stays paused. SettleEndlessBoss checks the clear against the paid entry receipt,
 * computes gold, and stores a RiftOutcome before it advances CompletedBoss.
 * EndlessDiagnosticStatus flattens this state into one log line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using Beyond.Core;
using Beyond.Plugin.World;
using Jotunn.Extensions;
using Jotunn.Utils;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;
using Splatform;

namespace Beyond.Plugin.Runtime
{
    internal sealed partial class RiftWalkService : IDisposable
    {
        // Static readiness evidence is not enough during the native scene handoff.
        // The visit marker pins the exact world, character, and participant slot.
        internal bool GlobalChatAccess
        {
            get
            {
                // Player and plan are read into locals once, so every check below tests the same
                // references.
                Player player = Player.m_localPlayer;
                RiftPlan plan = _admissionPlan;
                // Any missing world, net instance, player or zero player id denies access, as do a
                // dead or teleporting player or a disposed service.
                if (_disposed || _world == null || _world != ZNetScene.instance ||
                    ZNet.instance == null || ZNet.instance.GetWorld() == null ||
                    player == null || player.GetPlayerID() == 0L || player.IsDead() ||
                    player.IsTeleporting()) return false;
                // Only the "inside" and "hubrequest" phases qualify; every other phase denies
                // access.
                if (_phase != "inside" && _phase != "hubrequest") return false;
                // The admission plan must carry the current content hash and a supported rank, and
                // the player must stand inside the local Rift bounds.
                if (!SharedTraderHubSpace.ValidRun(_run) || !SharedTraderHubSpace.ValidRun(_token) ||
                    plan == null || plan.ContentHash != _hash ||
                    !RiftTierProfile.IsSupportedTier(plan.Request.Rank) ||
                    !LocalReady || !Inside || !LocalContains(player.transform.position)) return false;
                // The stored visit marker must match this world's UID, this character, the current
                // run and the participant slot; a null marker denies access.
                Beyond.Plugin.Integration.RiftVisitMarker.Record marker = ReadMarker();
                return marker != null && marker.World == ZNet.instance.GetWorldUID() &&
                       marker.Character == player.GetPlayerID() &&
                       marker.Run == _run && marker.Slot == _slot;
            }
        }

        /// <summary>
        /// Builds one flat diagnostic line from the session, its endless stream and any stream
        /// combat state, for logs.
        /// </summary>
        private string EndlessDiagnosticStatus(Session s)
        {
            EndlessSession e = s.Endless;
            var native = e.Stream;
            var currentChoices = GetEndlessBossChoices(s);
            bool pendingTransfer;
            var occupants = EndlessOccupants(s, out pendingTransfer);
            // Each member is written as
            // peer:phase:generation/bossEpoch:drop=generation/ready/removed.
            string members = string.Join(",", s.Members.Values.Select(m =>
                m.Peer + ":" + m.Phase + ":" + m.EndlessGeneration + "/" +
                m.EndlessBossEpoch + ":drop=" + m.EndlessDropGeneration + "/" +
                m.EndlessDropReady + "/" + m.EndlessRemoved));
            string choices = string.Join(",", currentChoices.Select(c =>
                c.RoomId + ":" + c.Epoch + ":" + c.Cleared));
            // Navigation reads "unpaid" until the session is paid, and "missing-combat-state" when
            // no combat state exists for this run.
            string navigation = "unpaid";
            if (s.Paid)
            {
                navigation = "missing-combat-state";
                if (_streamCombats.TryGetValue(s.Run, out var combatState))
                {
                    // A room is pending when it has no combat state, or is not retired and its
                    // director has not prepared navigation; room id 0 is excluded.
                    var pendingRooms = native.Plan.Rooms.Where(r =>
                        r.Id != 0 && (!combatState.Rooms.TryGetValue(r.Id, out var roomState) ||
                                      (!roomState.Retired &&
                                       !roomState.Director.NavigationPrepared))).ToArray();
                    // Shows the pending count and the navigation status of at most the first four
                    // pending rooms.
                    navigation = "pending=" + pendingRooms.Length + " first=[" +
                        string.Join(",", pendingRooms.Take(4).Select(r =>
                            r.Id + ":" + (combatState.Rooms.TryGetValue(
                                r.Id, out var room) ? room.Director.NavigationStatus :
                                "missing-director"))) + "]";
                }
            }
            // The window fields use null-conditional access, so a missing window prints empty
            // bounds and an empty hash; occupied rooms are printed once each.
            return "run=" + s.Run + " seed=" + e.Seed + " generation=" +
                e.Generation + " walk=" + e.WalkGeneration + "/" + e.WalkBossEpoch +
                " epoch=" + GetEndlessBossSelectionEpoch(s) + " window=" +
                e.Window?.FirstSpine + ".." +
                e.Window?.LastSpine + " hash=" + e.Window?.ContentHash + " scene=" +
                native.Plan.FirstSpine + ".." + native.Plan.LastSpine + " wanted=" +
                e.WantedFirst + ".." + e.WantedLast + " planning=" +
                (e.Planning?.Status.ToString() ?? "none") + " completed=" +
                e.CompletedBoss + " front=" + e.Forward + " minimum=" +
                e.MinimumSpine + " pendingTransfer=" + pendingTransfer +
                " members=[" + members + "] choices=[" + choices + "] pins=[" +
                string.Join(",", e.Pins.OrderBy(id => id)) + "] drop=" + e.DropId + "/" + e.DropStage + "/" + e.DropGeneration +
                " dropWait=" + e.DropWait + " stall=" + e.StallReason + " windowStall=" + e.WindowStall + " status=" + L.English(e.Status) +
                " support={" + native.ReadinessStatus + "} occupied=[" +
                string.Join(";", occupants.Distinct().Select(native.RoomDoorStatus)) +
                "] navigation=[" + navigation + "]";
        }


        /// <summary>
        /// Adds a protected-room pin with a bounded reason and recomputes the player-facing status
        /// from all pins.
        /// </summary>
        private void RecordEndlessPin(Session s, long room, string reason, string rejection)
        {
            EndlessSession e = s.Endless;
            // Negative rooms are rejected, and at most 64 distinct rooms may be pinned; re-pinning
            // a room already held is allowed even at the bound.
            if (room < 0 || (e.Pins.Count >= 64 && !e.Pins.Contains(room))) throw new InvalidOperationException("Rift protected-room reasons exceed the retained room bound.");
            // An empty reason becomes a generic text, and longer reasons are cut to 256
            // characters.
            if (reason.Length == 0) reason = "Protected contents could not be verified.";
            if (reason.Length > 256) reason = reason.Substring(0, 256);
            // Computed before the dictionary is overwritten, so the warning below fires only for a
            // new room or a changed reason.
            bool changed = !e.PinReasons.TryGetValue(room, out string previous) || previous != reason;
            e.Pins.Add(room); e.PinReasons[room] = reason; e.Status = EndlessPinStatus(e);
            e.NextState = 0;
            // Rejection details are bounded; log only a changed protection reason.
            if (changed)
            {
                // The rejection detail is cut to 384 characters, and only for the log line.
                if (rejection.Length > 384) rejection = rejection.Substring(0, 384);
                _log.LogWarning("Rift protected room retained run=" + s.Run + " room=" + room + " label=" + EndlessRoomLabel(room) + " reason=" + reason + " rejection=" + (rejection.Length > 0 ? rejection : "no object classification available"));
            }
        }
        /// <summary>
        /// Reports the lowest-numbered pin; Min needs at least one pin, and RecordEndlessPin always
        /// adds one before calling this.
        /// </summary>
        private static string EndlessPinStatus(EndlessSession e)
        {
            long nearest = e.Pins.Min();
            string reason = e.PinReasons.TryGetValue(nearest, out string value) ? value : "Protected contents are being checked.";
            // Long reasons are cut to 157 characters plus "...", 160 in total; with three pins the
            // suffix reads "Other protected paths: 2.".
            if (reason.Length > 160) reason = reason.Substring(0, 157) + "...";
            return "Return path near " + EndlessRoomLabel(nearest) + " retained: " + reason +
                (e.Pins.Count > 1 ? " Other protected paths: " + (e.Pins.Count - 1) + "." : "");
        }
        // Require the exact sequential checkpoint, its encounter identity, a living
        // survivor, the original payer, and the durable entry receipt. Payment,
        // progression, and journal record are one retryable settlement.
        private bool SettleEndlessBoss(Session s, long ordinal, int bounty,
            List<(long Character, Vector3 Position)> survivors, string encounterHash, RiftPlan bossLayout, RiftEncounterPlan bossEncounters)
        {
            // Returns true when this ordinal is already settled, so a repeated clear pays nothing
            // more.
            EndlessSession e = s.Endless;
            if (ordinal <= e.CompletedBoss) return true;
            // Attempts are throttled to one per second; the next retry time is set before the
            // attempt, so a failed attempt also waits.
            if (Now < e.NextRewardRetry) return false;
            e.NextRewardRetry = Now + 1.0;
            try
            {
                // Ordinals advance in steps of ten from 9: with CompletedBoss -1 only 9 is
                // accepted, then 19, then 29.
                if (ordinal != (e.CompletedBoss < 0 ? 9L : e.CompletedBoss + 10L) ||
                    survivors.Count == 0 || bossEncounters.ContentHash != encounterHash ||
                    s.Plan == null || s.Journal == null || _outcomes == null)
                    throw new InvalidOperationException("The exact sequential boss clear evidence is unavailable.");
                if (!s.Members.TryGetValue(s.Opener, out Member paidMember))
                    throw new InvalidOperationException("The original Rift payer is unavailable.");
                TrialRuntime runtime = BeyondPlugin.Instance?.Runtime; if (runtime == null) throw new InvalidOperationException("Rift account authority is unavailable.");
                CommerceOperation entry = runtime.FindRiftCommerce(s.Run, "entry");
                // The entry receipt must be complete and done on floor 20 for this world, run,
                // payment id and payer, and its bank and carried parts must sum to the amount.
                if (entry == null || !entry.Valid || entry.kind != "entry" || entry.world != World ||
                    entry.floor != 20 || entry.state != "done" || entry.id != s.Payment ||
                    entry.run != s.Run || entry.character != paidMember.Character.ToString(System.Globalization.CultureInfo.InvariantCulture) ||
                    entry.source != "rift:entry:" + s.Run || entry.bankPart < 0 ||
                    entry.carriedPart < 0 || (long)entry.bankPart + entry.carriedPart != entry.amount)
                    throw new InvalidOperationException("The exact paid entry receipt is unavailable; no fee return was inferred.");
                // A successful run never combines payment with a fee refund.
                // Any refund receipt other than a declined one blocks settlement.
                CommerceOperation refund = runtime.FindRiftCommerce(s.Run, "refund");
                // A missing refund or a declined one lets settlement continue; any other refund
                // state stops it.
                if (refund != null && refund.state != "declined")
                    throw new InvalidOperationException("Conflicting unused-entry refund evidence is retained.");
                // Reward gain is rank scaling (+20% per tier after the first) times
                // the Atlas reward effect, rounded before the bounty is added.
                double rewardMultiplier = (s.Plan.Request.Rank == 0 ? 1.0 : 1 + 0.2 * (s.Plan.Request.Rank - 1)) * (1 + s.Plan.Request.Atlas.Effects.Fraction(AtlasStat.RewardGain));
                // The scaled coins are rounded, the bounty is added, and the sum is capped at
                // 1,000,000.
                int baseGold = (int)Math.Min(1000000, Math.Round(RiftTierProfile.BaseClearCoins(s.Plan.Request.Rank) * rewardMultiplier) + bounty);
                // Only the first checkpoint, ordinal 9, carries the entry fee for return; later
                // checkpoints return no fee.
                int paidFee = ordinal == 9L ? entry.amount : 0;
                int balanceRule = s.Plan.Request.BalanceRule;
                // With a balance rule, the first checkpoint pays exactly the entry amount with no
                // bounty, and later ones pay SubsequentBossCoins plus the bounty, capped.
                if (balanceRule > 0)
                {
                    // Only a complete exact-fee return is exempt. Ordinary bounty remains.
                    baseGold = ordinal == 9L ? entry.amount :
                        Math.Min(1000000, BalanceEconomyRules.SubsequentBossCoins(s.Plan.Request.Rank, entry.amount,
                            s.Plan.Request.Atlas.Effects.Fraction(AtlasStat.RewardGain), s.Plan.Request.EntryRule) + bounty);
                }
                // An empowered tablet scales only the gold above the fee: base 500, fee 200 and
                // multiplier 1.5 give 200 + 450 = 650.
                if (s.Plan.Request.Empowered != null)
                    baseGold = (int)Math.Min(1000000,
                        paidFee + Math.Round(Math.Max(0, baseGold - paidFee) *
                            Beyond.Plugin.Integration.EmpoweredTabletRewards.GoldMultiplier(s.Plan)));
                string eventId = RiftBossRewardIdentity.For(s.Run, ordinal);
                // Survivor characters are de-duplicated and sorted, so the granted list and its
                // share order do not depend on the order of the survivor list.
                long[] grantedSurvivors = survivors.Select(p => p.Character).Distinct().OrderBy(c => c).ToArray();
                string[] clearCharacters = grantedSurvivors.Select(c => c.ToString(System.Globalization.CultureInfo.InvariantCulture)).ToArray();
                // A shared reward rule takes precedence; otherwise balance rule 0 uses the plain
                // clear plan and any other value uses the balance checkpoint plan.
                ClearRewardPlan rewards = s.Plan.Request.SharedRewardRule > 0 ?
                    SharedClearRewards.Create(baseGold, paidFee,
                        paidMember.Character.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        clearCharacters, s.Plan.Request.SharedRewardRule) :
                    balanceRule == 0 ? ClearRewardPlan.Create(baseGold, paidFee,
                        paidMember.Character.ToString(System.Globalization.CultureInfo.InvariantCulture), clearCharacters) :
                    BalanceEconomyRules.Checkpoint(baseGold, paidFee,
                        paidMember.Character.ToString(System.Globalization.CultureInfo.InvariantCulture), clearCharacters);
                // Tier fields are set only when the ordinal qualifies for the plan's rank, and
                // each share's transaction id is derived from the event id and its character.
                var outcome = new RiftOutcome
                {
                    schema = s.Plan.Request.RewardRule == 0 ? 3 : 4,
                    world = World, run = s.Run, hash = s.Plan.ContentHash, eventId = eventId,
                    bossOrdinal = ordinal, bossEncounterHash = encounterHash,
                    gold = baseGold, opener = paidMember.Character, paidFee = paidFee,
                    entryTransaction = entry.id,
                    balanceRule = balanceRule,
                    sharedRewardRule = s.Plan.Request.SharedRewardRule,
                    checkpointPoint = s.Plan.Request.Rank > 0,
                    rewardRule = s.Plan.Request.RewardRule,
                    rewardTier = s.Plan.Request.RewardRule == 0 ? 0 : s.Plan.Request.Rank,
                    sourceTier = RiftTierUnlockRules.Qualifies(ordinal, s.Plan.Request.Rank) ?
                        s.Plan.Request.Rank : 0,
                    tierSurvivors = RiftTierUnlockRules.Qualifies(ordinal, s.Plan.Request.Rank) ?
                        grantedSurvivors : Array.Empty<long>(),
                    survivors = grantedSurvivors,
                    shares = rewards.Shares.Select(p => new RiftRewardShare
                    {
                        character = long.Parse(p.Character, System.Globalization.CultureInfo.InvariantCulture),
                        epoch = FrozenRewardEpoch(s, long.Parse(p.Character, System.Globalization.CultureInfo.InvariantCulture)),
                        coins = p.Coins, feeReturn = p.FeeReturn, survivorShare = p.SurvivorShare,
                        transaction = ClearRewardPlan.TransactionId(eventId, p.Character)
                    }).ToArray()
                };
                // Schema requirements are called before the outcome is stored.
                runtime.RequireRiftBossRewardSchema();
                if (s.Plan.Request.SharedRewardRule > 0)
                    runtime.RequireSharedRewardSchema(s.Plan.Request.SharedRewardRule);
                if (balanceRule > 0)
                    runtime.RequireBalanceSchema();
                // Delivery of the stored outcome is held back for 0.75 seconds.
                outcome.DeliveryAfter = Now + 0.75;
                _outcomes.Add(outcome, ActiveRun);
                // Once the outcome is saved, a ranked checkpoint confirms its
                // native XP clear for the granted survivors.
                if (s.Plan.Request.Rank > 0)
                    Beyond.Plugin.Integration.ProphecyXpBridge.ConfirmClear(
                        eventId, s.Run,
                        RiftTierProgression.LootFloor(s.Plan.Request.Rank),
                        RiftTierProfile.NativeRewardTier(s.Plan.Request), grantedSurvivors);
                // Read before Cleared is set, so only the first boss of the session saves the
                // leader's clear position.
                bool firstSettlement = !s.Cleared;
                // Moving CompletedBoss makes the next expected ordinal ten higher and makes this
                // ordinal return true early on any later call; trader and stall state are reset.
                s.Cleared = true; e.CompletedBoss = ordinal; e.TraderBoss = ordinal; e.TraderReady = false;
                e.TraderProbe = 0; e.NextState = 0; e.StallReason = "";
                // A journal failure is logged and not rethrown, because the outcome is already
                // stored and settlement still succeeds.
                try
                {
                    s.Journal.Append("boss-cleared", new { eventId, bossOrdinal = ordinal, encounterHash,
                        trimmed = bounty, gold = baseGold, paidFee, opener = paidMember.Character, survivors = grantedSurvivors });
                }
                catch (Exception journalError)
                {
                    _log.LogError("Boss entitlements are durably saved; detailed journal append failed with originals retained: " + journalError.Message);
                }
                // Only members whose character is among the granted survivors get the notice.
                foreach (var member in s.Members.Values) if (grantedSurvivors.Contains(member.Character)) Notice(member.Peer, L.Wire("BOSS CLEARED — your shared gold is being saved. Visit this room's trader portal or keep walking onward."));
                if (firstSettlement)
                {
                    // The first settlement saves the elected leader's position, or the
                    // first survivor's when the leader is not among them.
                    ElectLeader(s, survivors);
                    var saved = survivors.FirstOrDefault(p => p.Character == s.LeaderCharacter);
                    // A leader missing from the survivors leaves a default tuple with character 0,
                    // so the first survivor is used; the list was checked to be non-empty.
                    if (saved.Character == 0) saved = survivors[0];
                    s.ClearLeaderCharacter = saved.Character; s.ClearLeaderPosition = saved.Position;
                }
                return true;
            }
            catch (Exception error)
            {
                // Any failure leaves CompletedBoss unchanged and sets a stall reason, and the call
                // returns false for a retry after the one-second throttle.
                e.StallReason = "Boss reward evidence needs recovery. This room and the menu escape remain available.";
                _log.LogError("Endless boss settlement retained without inferred/repeated credit: " + error);
                return false;
            }
        }
        // Boss choices are returned in checkpoint order.
        private EndlessBossChoice[] GetEndlessBossChoices(Session s)
        {
            // Without combat state for the run there are no choices.
            if (!_streamCombats.TryGetValue(s.Run, out var state))
                return Array.Empty<EndlessBossChoice>();
            return state.BossChoices.Values
                .OrderBy(choice => choice.Checkpoint).ToArray();
        }
        private long GetEndlessBossSelectionEpoch(Session s)
        {
            // Without combat state the epoch reads as 0.
            if (!_streamCombats.TryGetValue(s.Run, out var state))
                return 0;
            return state.SelectionEpoch;
        }
        private string GetEndlessSelectionStall(Session s)
        {
            // Empty unless a selection journal write has failed.
            if (!_streamCombats.TryGetValue(s.Run, out var state) ||
                !state.SelectionWriteFailed) return "";
            return "The Rift route record needs recovery. Boss preparation is paused; the menu escape remains available.";
        }
        private bool TryGetEndlessBossRoom(Session s, long checkpoint, out long room)
        {
            // Room is -1 whenever false is returned.
            room = -1;
            if (!_streamCombats.TryGetValue(s.Run, out var state) ||
                !state.BossChoices.TryGetValue(checkpoint, out var choice)) return false;
            room = choice.RoomId;
            return true;
        }
        private static string EndlessRoomLabel(long room)
        {
            // Four room ids share one spine, numbered from 1 and suffixed by id % 4: room 9 gives
            // "3a", room 7 gives "2L", room 8 gives "3".
            return ((room / 4) + 1).ToString(System.Globalization.CultureInfo.InvariantCulture) + (room % 4) switch
            {
                1 => "a", 2 => "b", 3 => "L", _ => "",
            };
        }
        /// <summary>
        /// One selection step: a latched failure only stalls, a pending intent is retried,
        /// abandoned choices are retired, then the next boss room may be frozen.
        /// </summary>
        private void StepEndlessSelection(Session s, StreamCombatState state,
            List<(long Character, Vector3 Position)> survivors)
        {
            EndlessSession e = s.Endless;
            var stream = e.Stream;
            // Once a write has failed, selection stays paused and only the stall reason is
            // refreshed.
            if (state.SelectionWriteFailed)
            {
                e.StallReason = GetEndlessSelectionStall(s);
                return;
            }
            // A stored intent is committed again before any new choice is considered.
            if (state.SelectionIntent is { } intent)
            {
                CommitEndlessBossSelection(s, state, intent);
                return;
            }
            // First retire checkpoints whose return range lies behind the minimum
            // spine and no longer holds any loaded room.
            var abandoned = state.BossChoices.Values.Where(choice =>
            {
                // A room's spine is its id / 4, the same rule EndlessRoomLabel uses, so loaded
                // rooms are compared against the returned spine range.
                EndlessRiftStreamPlanner.ReturnSpineRange(choice.RoomId,
                    out long first, out long last);
                return last < e.MinimumSpine && !stream.LoadedRooms.Any(
                    id => id / 4 >= first &&
                          id / 4 <= last);
            }).ToArray();
            // Retirement waits for the write throttle; the removal happens only after the journal
            // accepts the record.
            if (abandoned.Length > 0 && Now >= state.NextSelectionWrite)
            {
                // The epoch increment is checked, so an overflow throws instead of wrapping.
                long nextEpoch = checked(state.SelectionEpoch + 1);
                if (TryWriteEndlessSelection(s, state, "boss-selection-retired",
                    new { run = s.Run, nextEpoch, epochs = abandoned.Select(choice => choice.Checkpoint).ToArray() }))
                {
                    foreach (var choice in abandoned) state.BossChoices.Remove(choice.Checkpoint);
                    state.SelectionEpoch = nextEpoch;
                    e.NextState = 0;
                }
            }
            // Re-checked because the retirement write above may have just latched a failure.
            if (state.SelectionWriteFailed) return;
            // Only the next boss ordinal and the leader's present room may create
            // the next epoch.
            long nextBoss = EndlessCheckpointPolicy.NextBoss(e.CompletedBoss);
            // No new choice is made when the next boss already has one, a pending entry exists,
            // there is no leader, or eight choices are held.
            if (state.BossChoices.ContainsKey(nextBoss) || state.Pending != null ||
                s.LeaderCharacter == 0 || state.BossChoices.Count >= 8) return;
            // Only the survivor entry for the leader is used; if no candidate room contains the
            // leader, the step ends without a choice.
            foreach (var present in survivors) if (present.Character == s.LeaderCharacter)
            {
                // Freeze the leader's current candidate exactly; it remains the
                // inherited route thereafter.
                foreach (var candidate in stream.Plan.Rooms)
                {
                    // A candidate must be a boss candidate for the next ordinal and have combat
                    // state that is not retired.
                    if (!candidate.IsBossCandidate ||
                        candidate.CheckpointOrdinal != nextBoss ||
                        !state.Rooms.TryGetValue(candidate.Id, out var candidateState) ||
                        candidateState.Retired)
                        continue;
                    var candidateScene = stream.RoomScene(candidate.Id);
                    // The candidate's scene must be ready and contain the leader's position.
                    if (candidateScene?.Ready != true ||
                        !candidateScene.ContainsPosition(present.Position)) continue;
                    // Ensure the frozen scene has its exact boss entitlement records
                    // before any player consequence.
                    if (candidateState.Frozen.Encounters.Actors.Any(actor => actor.Named))
                    {
                        // Reward validation of a frozen scene with named actors runs before any
                        // intent is stored.
                        Beyond.Plugin.Integration.RecreationBossRewards.Validate(
                            candidateState.Frozen.Layout, candidateState.Frozen.Encounters);
                        Beyond.Plugin.Integration.MirrorBossRewards.Validate(
                            candidateState.Frozen.Layout, candidateState.Frozen.Encounters);
                    }
                    // The new choice takes the next epoch and starts uncleared, and keeps the
                    // frozen layout and the leader's peer, character and position as evidence.
                    intent = new StreamBossSelection
                    {
                        Choice = new EndlessBossChoice(nextBoss, candidate.Id,
                            checked(state.SelectionEpoch + 1), false),
                        Frozen = candidateState.Frozen, LeaderPeer = s.LeaderPeer,
                        LeaderCharacter = present.Character, Position = present.Position
                    };
                    // Stored before the commit, so a throttled or failed write leaves it for the
                    // retry path at the top of the step.
                    state.SelectionIntent = intent;
                    CommitEndlessBossSelection(s, state, intent);
                    return;
                }
                return;
            }
        }
        private void CommitEndlessBossSelection(Session s, StreamCombatState state,
            StreamBossSelection intent)
        {
            // Inside the write throttle the intent is kept for a later step.
            if (Now < state.NextSelectionWrite) return;
            EndlessBossChoice choice = intent.Choice;
            // The intent is journaled first; on failure nothing in memory changes and the intent
            // stays.
            if (!TryWriteEndlessSelection(s, state, "boss-selection-intent", new
        { s.Run, epoch = choice.Checkpoint, roomId = choice.RoomId,
            choice.Epoch, encounterHash = intent.Frozen.Encounters.ContentHash,
            layoutHash = intent.Frozen.Layout.ContentHash,
            intent.LeaderPeer, intent.LeaderCharacter,
            position = intent.Position }))
                return;
            // The chosen room's director is authorized for this checkpoint and epoch before the
            // choice becomes visible.
            state.Rooms[choice.RoomId].Director.AuthorizeCheckpoint(
                choice.Checkpoint, choice.Epoch);
            // The selection epoch takes the choice's epoch, and the intent is cleared only after
            // the choice is recorded.
            state.BossChoices.Add(choice.Checkpoint, choice);
            state.SelectionEpoch = choice.Epoch;
            state.SelectionIntent = null;
            s.Endless.NextState = 0;
            state.NextPlay = 0;
            // Only members in the "inside" phase are told which room was chosen.
            foreach (var member in s.Members.Values)
                if (member.Phase == "inside") Notice(member.Peer, L.Wire("BOSS ROOM {0} CHOSEN. Defeat its boss encounter to open the onward route. The other arena is no longer an objective.", EndlessRoomLabel(choice.RoomId)));
        }
        private bool TryWriteEndlessSelection(Session s, StreamCombatState state,
            string kind, object evidence)
        {
            // Refuses every write once a failure has latched.
            if (state.SelectionWriteFailed) return false;
            // Set before the append, so success and failure both start the one-second wait.
            state.NextSelectionWrite = Now + 1.0;
            try
            {
                if (s.Journal == null) throw new InvalidOperationException("The expedition's durable selection journal is unavailable.");
                s.Journal.Append(kind, evidence);
                return true;
            }
            catch (Exception error)
            {
                // A failed record pauses selection and keeps the pending intent
                // for recovery.
                state.SelectionWriteFailed = true;
                // The status mirrors the stall text so players see why selection paused.
                s.Endless.StallReason = GetEndlessSelectionStall(s);
                s.Endless.Status = s.Endless.StallReason;
                s.Endless.NextState = 0;
                // The error is logged at most once every 30 seconds.
                if (Now >= state.NextSelectionWarning)
                {
                    _log.LogError("Rift route selection retained its exact intent and paused before native birth: " + error.Message);
                    state.NextSelectionWarning = Now + 30.0;
                }
                return false;
            }
        }
        private static bool EndlessCandidateSelected(StreamCombatState state,
            StreamRoomCombat room)
        {
            EndlessRiftStreamRoom descriptor = room.Descriptor;
            // Rooms that are not boss candidates always count as selected; a candidate counts only
            // when it is its checkpoint's chosen room.
            return !descriptor.IsBossCandidate ||
                state.BossChoices.TryGetValue(descriptor.CheckpointOrdinal, out var choice) &&
                choice.RoomId == descriptor.Id;
        }
        private static bool EndlessCandidateCanBirth(StreamCombatState state,
            StreamRoomCombat room, bool choiceReady)
        {
            EndlessRiftStreamRoom descriptor = room.Descriptor;
            // && binds before ||, so a candidate needs choiceReady and must be the chosen,
            // uncleared room of its checkpoint; other rooms always pass.
            return !descriptor.IsBossCandidate || choiceReady &&
                state.BossChoices.TryGetValue(descriptor.CheckpointOrdinal, out var choice) &&
                choice.RoomId == descriptor.Id && !choice.Cleared;
        }
        private bool CompleteEndlessBossChoice(Session s, StreamCombatState state,
            StreamBossClear clear)
        {
            // A clear whose room differs from the recorded choice throws.
            if (!state.BossChoices.TryGetValue(clear.Ordinal, out var choice) ||
                choice.RoomId != clear.Frozen.RoomId)
                throw new InvalidOperationException("A settled Rift checkpoint lost its exact selected arena.");
            // Already cleared returns true, so a repeated completion writes nothing.
            if (choice.Cleared) return true;
            if (Now < state.NextSelectionWrite) return false;
            // Clearing moves the choice to a new epoch; the journal record is written before the
            // choice is replaced.
            long nextEpoch = checked(state.SelectionEpoch + 1);
            if (!TryWriteEndlessSelection(s, state, "boss-selection-cleared",
                    new { s.Run, epoch = choice.Checkpoint,
                        roomId = choice.RoomId, choice.Epoch, nextEpoch,
                        encounterHash = clear.Frozen.Encounters.ContentHash }))
                return false;
            // The choice is replaced with a cleared copy carrying the new epoch, because the
            // record is rebuilt rather than edited.
            state.BossChoices[choice.Checkpoint] = new EndlessBossChoice(
                choice.Checkpoint, choice.RoomId, nextEpoch, true);
            state.SelectionEpoch = nextEpoch;
            s.Endless.NextState = 0;
            // The bloodmist offer is resolved only after the cleared choice is recorded.
            ResolveBloodmistOffer(s, clear);
            return true;
        }
    }
}
