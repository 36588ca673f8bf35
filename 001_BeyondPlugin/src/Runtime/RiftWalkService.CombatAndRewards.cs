/*
 * Turns native rift creature deaths into combat evidence, detects when a paid rift is cleared,
 * records the clear's rewards durably, and then keeps delivering and confirming those rewards
 * until each one is settled. ReportActorDeath reads the dead creature's ZDO and either accepts the
 * packet on the server or queues it, and AcceptActorDeath routes it to quest, endless or standard
 * combat. TickCombat runs each session's director, and on completion it checks the entry fee
 * receipt, computes gold and shares, and stores a RiftOutcome in _outcomes before setting Cleared.
 * RetryOutcomes, AcknowledgePoint, AcknowledgeTier and CommerceConfirmed all work from that shared
 * store, so gold, Atlas point and tier grants are re-offered until receipts or acknowledgements
 * retire them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Beyond.Core;
using BepInEx.Logging;
using HarmonyLib;
using Steamworks;
using UnityEngine;

namespace Beyond.Plugin.Runtime;

internal sealed partial class RiftWalkService : IDisposable
{
    /// <summary>
    /// Only creatures that have a rift definition produce a packet. On the server the death is
    /// accepted inline, and if that throws, the same packet goes through Request, so the evidence
    /// is retried instead of lost. A client always sends it with Request.
    /// </summary>
    internal void ReportActorDeath(ZDO z)
    {
        // Returning here means quest observation and the Bloodmist export are also skipped for
        // creatures that are not rift creatures.
        if (!Beyond.Plugin.World.RiftCreatures.TryDefinition(z, out Beyond.Core.RiftEncounterCreature definition)) return;
        ObserveQuestNativeDeath(z);
        bool bloodmistDeath = Beyond.Plugin.Integration.RiftBloodmistBridge.ExportActiveDeath(
            z, out string bloodmistAdmission, out string bloodmistAtlas);
        // lootProof holds when the explicit death flag is set or health is at or below zero; a
        // missing health value defaults to 1 and counts as alive. lootCheated is true only for the
        // cheated value 2.
        var packet = new RiftWalkPacket
        {
            kind = "death", run = z.GetString("mellarel.beyond.rift.run", ""), hash = z.GetString("mellarel.beyond.rift.hash", ""),
            slot = z.GetInt("mellarel.beyond.rift.slot", 0), actor = z.GetInt("mellarel.beyond.rift.actor", -1), user = z.m_uid.UserID,
            serial = z.m_uid.ID, credit = z.GetLong("mellarel.beyond.rift.credit", 0L),
            lootProof = z.GetBool("mellarel.beyond.rift.death", false) || z.GetFloat(ZDOVars.s_health, 1f) <= 0f,
            questNativeDeath = QuestRescueDirector.NativeDeathProof(z) || z.GetBool("mellarel.beyond.quest.balrog.native-death", false),
            lootCheated = z.GetInt(ZDOVars.s_cheated, 0) == 2, lootPosition = z.GetPosition(),
            bloodmistDeath = bloodmistDeath, bloodmistAdmission = bloodmistAdmission, bloodmistAtlas = bloodmistAtlas
        };
        // When ZNet.instance is null, the comparison with true fails, so the packet is queued as
        // if this were a client.
        if (ZNet.instance?.IsServer() == true)
            try { AcceptActorDeath(ZNet.GetUID(), packet); }
            catch (Exception error)
            {
                _log.LogWarning("Rift native death evidence retained for queued retry: " + error.Message);
                Request(packet);
            }
        else Request(packet);
    }

    /// <summary>
    /// The routes are tried in a fixed order: quest deaths first, then an endless session on the
    /// same slot and run, then a standard session. Packets whose slot or run are stale, or whose
    /// session is closing or resetting, are dropped silently.
    /// </summary>
    void AcceptActorDeath(long peer, RiftWalkPacket packet)
    {
        if (AcceptQuestNativeDeath(peer, packet)) return;
        if (_sessions.TryGetValue(packet.slot, out RiftWalkService.Session endlessSession) &&
            endlessSession.Run == packet.run && endlessSession.Endless != null &&
            !endlessSession.Closing && !endlessSession.Resetting)
        {
            AcceptEndlessActorDeath(endlessSession, peer, packet);
            return;
        }
        // Only the standard path requires the packet's encounter hash to equal the session's
        // content hash. A death from an older encounter layout therefore never counts toward this
        // run.
        if (!_sessions.TryGetValue(packet.slot, out RiftWalkService.Session session) || session.Run != packet.run ||
            session.Encounters?.ContentHash != packet.hash || session.Closing || session.Resetting) return;
        session.Combat?.ReportDeath(peer, packet.actor, packet.user, packet.serial, packet.credit,
            EligibleSurvivors(session), packet.lootProof, packet.lootCheated, packet.lootPosition);
    }
    /// <summary>
    /// A live, non-resetting session that has both a plan and encounters wins over the _lootPlans
    /// cache. If several sessions share the run, the first one found in dictionary order is used.
    /// </summary>
    internal bool TryLootPlan(string run, out RiftPlan? plan, out RiftEncounterPlan? encounters)
    {
        foreach (RiftWalkService.Session session in _sessions.Values)
            if (session.Run == run && session.Plan != null && session.Encounters != null &&
                !session.Resetting)
            {
                plan = session.Plan;
                encounters = session.Encounters;
                return true;
            }
        if (_lootPlans.TryGetValue(run, out (RiftPlan, RiftEncounterPlan) cached))
        {
            plan = cached.Item1; encounters = cached.Item2; return true;
        }
        plan = null; encounters = null; return false;
    }

    /// <summary>
    /// A logicalRoom of zero or more tries the endless lookup first, and -1 skips it. The fallback
    /// only succeeds when the found encounters carry exactly the requested content hash; otherwise
    /// both outputs are cleared.
    /// </summary>
    internal bool TryLootPlan(string run, string encounterHash, long logicalRoom,
        out RiftPlan? plan, out RiftEncounterPlan? encounters)
    {
        if (logicalRoom >= 0 && TryEndlessLootPlan(run, encounterHash, logicalRoom, out plan,
            out encounters))
            return true;
        if (TryLootPlan(run, out plan, out encounters) && encounters.ContentHash == encounterHash)
            return true;
        plan = null; encounters = null; return false;
    }

    internal RiftPlayState? PlayState { get; private set; }

    /// <summary>
    /// Quest previews and endless sessions have their own tick paths. Standard combat only runs
    /// once the session is paid, entered, ready on the host, has a plan, and has fighters
    /// registered for the run.
    /// </summary>
    void TickCombat(RiftWalkService.Session s)
    {
        if (s.QuestPreview > 0) { TickQuestCombat(s); return; }
        if (s.Endless != null) { TickEndlessCombat(s); return; }
        if (!s.Paid || !s.EverEntered || s.Closing || s.Resetting || !HostReady(s) || s.Plan == null) return;
        if (!RevivalService.HasFighters(s.Run)) return;
        try
        {
            // The director is created once per session. Tablet baselines captured earlier are
            // preferred over a fresh settings snapshot, and the XP baseline is always snapshotted
            // at rank 1.
            s.Combat ??= new RiftCombatDirector(s.Run, s.Slot, s.Plan, s.Scene,
                                                s.TabletBaseline ?? _settings.SnapshotRiftScaling(s.Plan.Request.Rank,
                                                    s.Plan.Request.BalanceRule, s.Difficulty),
                                                s.TabletXpBaseline ?? _settings.SnapshotRiftScaling(1, s.Plan.Request.BalanceRule, s.Difficulty),
                                                s.Journal);
            var players = Survivors(s);
            ElectLeader(s, players);
            var asleep = EligibleSurvivors(s);
            s.Combat.Tick(players, requiredOverride: 0, isHost: true, eligiblePlayers: asleep);
            if (!s.Cleared && s.Combat.Complete)
            {
                var bossSurvivors = new List<long>();
                // The director's required boss survivors are used when it reports them, and the
                // currently eligible survivors otherwise. With nobody left, the method returns
                // without clearing, so the check repeats on the next tick.
                foreach ((long survivor, _) in s.Combat.RequiredBossSurvivors ?? asleep)
                    bossSurvivors.Add(survivor);
                if (bossSurvivors.Count == 0) return;
                // Throwing here lands in the catch below while Cleared is still false, so players
                // are returned with the no-victory message and nothing is paid.
                if (!s.Members.TryGetValue(s.Opener, out RiftWalkService.Member? original))
                    throw new InvalidOperationException("Missing original Rift payer; clear retained without inferred credit.");
                TrialRuntime? runtime = BeyondPlugin.Instance?.Runtime;
                if (runtime == null) throw new InvalidOperationException("Rift account authority is unavailable.");
                CommerceOperation? entry = runtime.FindRiftCommerce(s.Run, "entry");
                // The entry receipt must match this world, run, payment id, opener character and
                // source, be done on floor 20, and split into non-negative bank and carried parts
                // that add up to the amount. The sum is computed as long so two large int parts
                // cannot overflow.
                if (entry == null || !entry.Valid || entry.kind != "entry" || entry.world != World ||
                    entry.floor != 20 || entry.state != "done" || entry.id != s.Payment ||
                    entry.run != s.Run ||
                    entry.character != original.Character.ToString(CultureInfo.InvariantCulture) ||
                    entry.source != "rift:entry:" + s.Run ||
                    entry.bankPart < 0 || entry.carriedPart < 0 ||
                    (long)entry.bankPart + entry.carriedPart != entry.amount)
                    throw new InvalidOperationException("Rift fee receipt is unavailable; no reimbursement was inferred.");
                // A refund record in any state other than declined blocks the clear, so a fee that
                // was returned cannot also fund a reward.
                if (runtime.FindRiftCommerce(s.Run, "refund") is { } priorRefund && priorRefund.state != "declined") throw new InvalidOperationException("Rift entry already has refund evidence; no second reimbursement was authorized.");
                // Worked example: rank 3 with an Atlas reward fraction of 0.1 gives (1 + 0.4) ×
                // 1.1 = 1.54, so 6,000 × 1.54 = 9,240 plus bounty, capped at 1,000,000. Under any
                // balance rule above 0, gold becomes exactly the paid fee instead.
                double atlasRewardBonus = (1d + 0.20d * (s.Plan.Request.Rank - 1)) *
                                          (1d + s.Plan.Request.Atlas.Effects.Fraction(AtlasStat.RiftRewards));
                int gold = (int)Math.Min(1_000_000,
                    Math.Round(6_000d * atlasRewardBonus) + s.Combat.Bounty);
                if (s.Plan.Request.BalanceRule > 0) gold = entry.amount;
                var survivors = bossSurvivors.Select(character => character.ToString(CultureInfo.InvariantCulture));
                // A shared reward rule takes precedence; otherwise balance rule 0 uses the plain
                // clear plan and any other balance rule uses the balance checkpoint plan. All
                // three receive the opener and the boss survivors as invariant-culture character
                // strings.
                ClearRewardPlan rewardPlan = s.Plan.Request.SharedRewardRule > 0
                    ? SharedClearRewards.Create(gold, entry.amount,
                        original.Character.ToString(CultureInfo.InvariantCulture), survivors,
                        s.Plan.Request.SharedRewardRule)
                    : s.Plan.Request.BalanceRule == 0
                    ? ClearRewardPlan.Create(gold, entry.amount,
                        original.Character.ToString(CultureInfo.InvariantCulture), survivors)
                    : BalanceEconomyRules.Checkpoint(gold, entry.amount,
                        original.Character.ToString(CultureInfo.InvariantCulture), survivors);
                // Each share is stamped with the recipient's frozen epoch and a transaction id
                // built from the run and character, so a later retry reuses the same id.
                // FrozenRewardEpoch can throw here, which happens before anything is stored.
                var outcome = new RiftOutcome
                {
                    schema = 2, balanceRule = s.Plan.Request.BalanceRule,
                    sharedRewardRule = s.Plan.Request.SharedRewardRule,
                    world = World, run = s.Run, hash = s.Plan.ContentHash, gold = gold,
                    opener = original.Character, paidFee = entry.amount, entryTransaction = entry.id,
                    survivors = bossSurvivors.ToArray(),
                    shares = rewardPlan.Shares.Select(player =>
                        new RiftRewardShare {
                        character = long.Parse(player.Character, CultureInfo.InvariantCulture),
                        epoch = FrozenRewardEpoch(s, long.Parse(player.Character, CultureInfo.InvariantCulture)),
                        coins = player.Coins,
                        feeReturn = player.FeeReturn,
                        survivorShare = player.SurvivorShare,
                            transaction = ClearRewardPlan.TransactionId(s.Run, player.Character)
                        }).ToArray()
                };
                // Freeze door and aggregate trader-room bounty before the first RPC: any flag/ZDO
                // write or encounter completion after this point must not change the eligible set.
                FreezeTraderRoom(s);
                // Schema requirements are checked before the outcome is added, so a missing schema
                // stops the clear before any durable reward exists.
                if (s.Plan.Request.SharedRewardRule > 0) runtime.RequireSharedRewardSchema(s.Plan.Request.SharedRewardRule);
                if (s.Plan.Request.BalanceRule > 0) runtime.RequireBalanceSchema();
                // The outcome is stored before Cleared is set. If Add throws, the session stays
                // uncleared and the catch resets it without a victory.
                _outcomes!.Add(outcome, ActiveRun);
                // The first clear requirement is stored after the fee but before any reward may write a
                // profile, so an early exit can neither refund nor erase its character-scoped entitlement.
                Beyond.Plugin.Integration.ProphecyXpBridge.ConfirmClear(s.Run, s.Run,
                    RiftTierProgression.LootFloor(s.Plan.Request.Rank),
                    RiftTierProfile.NativeRewardTier(s.Plan.Request), bossSurvivors);
                // From here the clear is final: the bounty is frozen, so later kills no longer
                // change the recorded gold.
                s.Cleared = true;
                s.Combat.FreezeBounty();
                // A journal failure is only logged, because the entitlements were already saved by
                // _outcomes.
                try { s.Journal.Append("cleared", new { bossSurvivors = bossSurvivors.ToArray(), bounty = s.Combat.Bounty, leaderPayer = s.ClearLeaderCharacter, traderRoom = s.TraderRoom, opener = original.Character, paidFee = entry.amount, gold }); }
                catch (Exception cause) { _log.LogError("Rift clear entitlements are durably saved; detailed combat-journal append failed and existing evidence was retained: " + cause.Message); }
                // Members who were not boss survivors lose eligibility, which keeps the notice and
                // the point packet below limited to survivors.
                foreach (var member in s.Members.Values)
                    if (!bossSurvivors.Contains(member.Character)) member.Eligible = false;
                foreach (var member in s.Members.Values)
                    if (member.Eligible) Notice(member.Peer,
                        L.Wire("ASTRAL RIFT CLEARED Ã¢â‚¬â€\u009D shared gold and your Atlas point are being saved. The trader opens in the leader's room; remaining encounters stay available for loot."));
            }
            // Door and trader consumers are independent of combat, survivor, reward, and receipt state.
            // The placement method must be entered on every tick so arrival/migration both converge.
            if (s.Cleared) TickTraderPlacement(s);
            // Heartbeats are throttled to at most one per second of Now, however often TickCombat
            // runs.
            if (Now >= s.NextPlay)
            {
                s.NextPlay = Now + 1d;
                var state = new List<RiftPlayerState>();
                foreach ((long peer, Vector3 position) in players)
                    state.Add(new RiftPlayerState { character = peer, position = position, alive = true });
                // The objective counters are capped for display, so five elites still read 3/3.
                // required is fixed at 3 to match the three-elite goal.
                var play = new RiftPlayState
                {
                    paid = true, cleared = s.Cleared, required = 3,
                    remaining = s.Combat.Remaining, living = s.Combat.LivingCount, bounty = s.Combat.Bounty,
                    players = state.ToArray(), leader = s.LeaderCharacter, leaderName = LeaderName(s),
                    traderReady = s.TraderReady, traderRoom = s.TraderRoom,
                    traderPosition = s.TraderPosition, elitesDefeated = s.Combat.ElitesDefeated,
                    bossesDefeated = s.Combat.BossesDefeated,
                    objective = L.BoundWire(s.Cleared
                        ? L.Wire("ASTRAL RIFT CLEARED")
                        : L.Wire("DEFEAT 3 ELITES OR 1 BOSS · {0}/3 ELITES · {1}/1 BOSS",
                            Math.Min(3, s.Combat.ElitesDefeated),
                            Math.Min(1, s.Combat.BossesDefeated)),
                        160),
                    actors = s.Combat.Snapshot()
                };
                // Only members inside or in the hub get heartbeats. The point packet is resent
                // with every heartbeat until AcknowledgePoint sets PointGranted.
                foreach (var member in s.Members.Values)
                    if (member.Phase is "inside" or "hub")
                    {
                        var heartbeat = Bound(s, member, "play"); heartbeat.riftState = play;
                        Send(member.Peer, heartbeat);
                        if (s.Cleared && member.Eligible && !member.PointGranted)
                            Send(member.Peer, Bound(s, member, "point"));
                    }
            }
        }
        catch (Exception exception)
        {
            // Any failure resets the session. The message depends on Cleared, since rewards stored
            // before the failure stay in _outcomes.
            _log.LogError("Rift combat stopped with exact evidence retained: " + exception);
            BeginReset(s, s.Cleared
                ? "Rift clear rewards are retained. Returning players because further combat could not continue safely."
                : "Rift combat could not continue safely. Returning players; no victory was awarded.");
        }
    }

    /// <summary>
    /// Works through at most four outcomes per call. For each outcome it settles gold from existing
    /// receipts, retires finished outcomes, then queues gold and sends point and tier packets to
    /// each connected recipient.
    /// </summary>
    void RetryOutcomes()
    {
        TracePendingRewards();
        if (_outcomes?.Healthy != true) return;
        TrialRuntime? runtime = BeyondPlugin.Instance?.Runtime;
        if (runtime == null) return;
        var attempted = new HashSet<string>(StringComparer.Ordinal);
        for (int guard = 0; guard < 4; ++guard)
        {
            RiftOutcome? outcome = _outcomes.Next();
            // Stops early when the store returns nothing or hands back an outcome already seen in
            // this call, so one outcome is never processed twice per pass.
            if (outcome == null || !attempted.Add(outcome.Key)) break;
            foreach (var share in outcome.shares)
            {
                // Startup adoption/abandonment can retire a transaction before this tick. The durable
                // completed receipt is authoritative; retry must never seek or recreate the same ID.
                if (runtime.CommerceCompleted(share.transaction) is { } completed)
                    _outcomes.ConfirmGold(completed);
                else if (_outcomes.RecipientFor(outcome, share.character) is { goldDone: false }
                    && runtime.AbandonedRiftReward(share.transaction, true) is { } abandoned)
                    _outcomes.ResolveAbandonedGold(abandoned);
            }
            // Schema-1 independently retries its reward under a compatibility transaction.
            if (outcome.schema == 1 && runtime.FindRiftCommerce(outcome.run, "reward") is
                { state: "done", confirmed: true } durableSchemaOne) _outcomes.ConfirmGold(durableSchemaOne);
            // A retired outcome skips delivery entirely, and one not yet past its delivery time
            // waits for a later call.
            if (_outcomes.TryRetire(outcome, CompletedOutcome)) continue;
            if (!RiftClearDeliveryRules.Ready(Now, outcome.DeliveryAfter)) continue;
            // The local host UID is included, so a host player receives rewards the same way as
            // remote peers.
            foreach (long peer in ConnectedPeers())
            {
                if (!PlayerFor(peer, out long character, out _, out _)) continue;
                RiftOutcomeStore.Recipient? recipient = _outcomes.RecipientFor(outcome, character);
                if (recipient == null) continue;
                // Schema-1 retries its single compatibility reward without requiring a v2 share.
                if (outcome.schema == 1) {
                    // Schema 1 pays one reward to the opener only. RewardQueued stops a second
                    // queue while the first one is pending in this process.
                    if (outcome.opener == character && !recipient.goldDone && !outcome.RewardQueued &&
                        runtime.QueueRiftCommerce(peer, "reward", outcome.gold, outcome.run,
                            "rift:reward:" + outcome.run) != null)
                        outcome.RewardQueued = true;
                } else {
                    // Later schemas queue each recipient's own coin share once, tracked in
                    // SharesQueued. Schemas 3 and 4 tag the commerce source with the boss event,
                    // and the others with the clear run.
                    foreach (var pending in outcome.shares)
                        if (pending.character == character && pending.coins > 0 && !recipient.goldDone &&
                            !outcome.SharesQueued.Contains(character) &&
                            runtime.QueueRiftCommerce(peer, "reward", pending.coins, outcome.run,
                                outcome.schema is 3 or 4 ? "rift:boss:" + outcome.eventId : "rift:clear:" + outcome.run,
                                pending.transaction, 0, 0, pending.epoch) != null)
                            outcome.SharesQueued.Add(character);
                }
                // The expected epoch is empty for a character without a share. A recovery
                // checkpoint is flagged when the account's current epoch makes the frozen one
                // obsolete.
                string expectedEpoch = outcome.shares.FirstOrDefault(candidate => candidate.character == character)?.epoch ?? "";
                bool recoveryCheckpoint = runtime.TryCharacterEpoch(character, out string actualEpoch) &&
                    RiftRewardRecoveryRules.ObsoleteEpoch(expectedEpoch, actualEpoch);
                bool wasSurvivor = false;
                foreach (long survivor in outcome.survivors) if (survivor == character) wasSurvivor = true;
                RiftRewardShare? share = outcome.shares.FirstOrDefault(candidate => candidate.character == character);
                bool bundleEligible = !recipient.goldDone && share != null &&
                    RiftClearDeliveryRules.BundleEligible(outcome.schema, outcome.checkpointPoint, wasSurvivor,
                        share.coins, share.epoch, actualEpoch);
                bool clearRetry = ReleaseClearPrerequisite(outcome, character, runtime.WaitingRiftClearCommerce(peer));
                bool promotedProgress = bundleEligible && PartialClearProgress(outcome, recipient);
                // Point and tier delivery proceeds when the bundle rules do not apply, or when the
                // clear prerequisite was released or partial progress was promoted on this pass.
                bool clearStateConfirmed = !bundleEligible || clearRetry || promotedProgress;
                // Because && binds tighter than ||, the remainder is retried either when the point
                // is unconfirmed, or when a tier is granted to this survivor and not yet
                // confirmed.
                if (bundleEligible && (!outcome.PointConfirmed.Contains(character) ||
                    outcome.GrantsTier && outcome.tierSurvivors.Contains(character) &&
                        !outcome.TierConfirmed.Contains(character)))
                    runtime.RetryRiftClearRemainder(peer, share!.transaction);
                // Points go only to survivors. Checkpoint outcomes also carry their event id and
                // boss ordinal, while a plain clear sends an empty event and -1.
                if (clearStateConfirmed && wasSurvivor && outcome.GrantsPoint && !recipient.pointDone &&
                    _outcomes.CanDeliver(outcome, character, false))
                    Send(peer, new RiftWalkPacket { kind = "point", run = outcome.run, hash = outcome.hash,
                        character = character, characterEpoch = expectedEpoch,
                        dismissedBefore = CurrentDismissalFloor(character),
                        pointEvent = outcome.checkpointPoint ? outcome.eventId : "",
                        streamBoss = outcome.checkpointPoint ? outcome.bossOrdinal : -1L,
                        rewardGeneration = _outcomes.Generation, rewardSequence = recipient.pointSequence,
                        rewardRule = outcome.rewardRule, rewardTier = outcome.rewardTier,
                        rewardRecoveryCheckpoint = clearRetry || promotedProgress || recoveryCheckpoint });
                // Tier grants go only to listed tier survivors, and each carries its own sequence
                // so acknowledgements can be matched exactly.
                if (clearStateConfirmed && outcome.GrantsTier && outcome.tierSurvivors.Contains(character) && !recipient.tierDone &&
                    _outcomes.CanDeliver(outcome, character, true))
                    Send(peer, new RiftWalkPacket { kind = "tiergrant", run = outcome.run, hash = outcome.hash,
                        character = character, characterEpoch = expectedEpoch,
                        dismissedBefore = CurrentDismissalFloor(character),
                        tierEvent = outcome.eventId, streamBoss = outcome.bossOrdinal,
                        rank = outcome.sourceTier,
                        rewardGeneration = _outcomes.Generation, rewardSequence = recipient.tierSequence,
                        rewardRecoveryCheckpoint = clearRetry || promotedProgress || recoveryCheckpoint });
            }
        }
    }

    /// <summary>
    /// Requires a member with this character whose epoch parses as a 32-digit GUID in "N" form.
    /// Throwing aborts the clear before the outcome is stored.
    /// </summary>
    static string FrozenRewardEpoch(RiftWalkService.Session session, long character)
    {
        RiftWalkService.Member? member = session.Members.Values.FirstOrDefault(m => m.Character == character);
        if (member == null || !Guid.TryParseExact(member.CharacterEpoch, "N", out _))
            throw new InvalidOperationException("The exact Rift recipient account epoch is unavailable; reward evidence is retained.");
        return member.CharacterEpoch;
    }

    /// <summary>
    /// Lazily yields the local UID first, then every ready peer.
    /// </summary>
    static IEnumerable<long> ConnectedPeers()
    {
        yield return ZNet.GetUID();
        foreach (ZNetPeer peer in ZNet.instance.GetPeers()) if (peer.IsReady()) yield return peer.m_uid;
    }

    /// <summary>
    /// The acknowledgement must come from the character it names and match every field of the
    /// stored outcome. The session member is marked PointGranted only after the store accepts the
    /// generation and sequence.
    /// </summary>
    void AcknowledgePoint(long peer, RiftWalkPacket packet)
    {
        if (!PlayerFor(peer, out long character, out _, out _) || character != packet.character || _outcomes == null) return;
        // A non-empty point event means a checkpoint point, which is looked up by event; otherwise
        // the outcome is looked up by run.
        bool checkpoint = packet.pointEvent.Length > 0;
        if (checkpoint ? !_outcomes.TryGetEvent(packet.pointEvent, out RiftOutcome outcome)
            : !_outcomes.TryGet(packet.run, out outcome)) return;
        if (!outcome.GrantsPoint || outcome.run != packet.run || outcome.hash != packet.hash ||
            outcome.checkpointPoint != checkpoint || outcome.rewardRule != packet.rewardRule ||
            outcome.rewardTier != packet.rewardTier ||
            (checkpoint && (outcome.eventId != packet.pointEvent || outcome.bossOrdinal != packet.streamBoss))) return;
        bool eligible = false;
        foreach (long survivor in outcome.survivors) if (survivor == character) eligible = true;
        if (!eligible || !_outcomes.Acknowledge(outcome, character, false,
            packet.rewardGeneration, packet.rewardSequence)) return;
        // Only the first session for this run where the peer's point is still ungranted is updated
        // and journaled.
        foreach (var session in _sessions.Values)
            if (session.Run == packet.run && session.Members.TryGetValue(peer, out var member)
                && !member.PointGranted)
            {
                session.Journal?.Append("point-confirmed", new { character = member.Character });
                member.PointGranted = true;
                break;
            }
    }

    /// <summary>
    /// Accepts the acknowledgement only when the tier event, run, hash, source tier and boss
    /// ordinal all match and the character is a tier survivor. No session state is touched here.
    /// </summary>
    void AcknowledgeTier(long peer, RiftWalkPacket packet)
    {
        if (!PlayerFor(peer, out long character, out _, out _)
            || character != packet.character
            || _outcomes?.TryGetEvent(packet.tierEvent, out RiftOutcome outcome) != true
            || !outcome.GrantsTier || outcome.run != packet.run || outcome.hash != packet.hash
            || outcome.sourceTier != packet.rank || outcome.bossOrdinal != packet.streamBoss
            || !outcome.tierSurvivors.Contains(character)) return;
        _outcomes.Acknowledge(outcome, character, true, packet.rewardGeneration, packet.rewardSequence);
    }

    /// <summary>
    /// Operations that are not rift rewards report true, since they are not this service's to
    /// confirm. Rift rewards are confirmed only when the outcome store accepts them, and a missing
    /// store reports false.
    /// </summary>
    internal bool CommerceConfirmed(CommerceOperation operation)
    {
        if (operation.kind != "reward" || !operation.source.StartsWith("rift:", StringComparison.Ordinal)) return true;
        return _outcomes?.ConfirmGold(operation) == true;
    }

    static long World => ZNet.instance.GetWorldUID();
}
