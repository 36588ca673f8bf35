/*
 * Runs combat for one Rift session at a time, turns a finished fight into a stored clear outcome
 * with per-character gold shares, and then delivers and confirms those rewards over later calls.
 * TickCombat lazily builds the combat director and handles the clear once. Before anything is
 * stored, it checks the entry-fee receipt and computes gold. RetryOutcomes re-reads stored
 * outcomes, confirms finished commerce, and resends gold, point and tier grants to connected
 * characters until AcknowledgePoint, AcknowledgeTier or CommerceConfirmed record them. Creature
 * deaths flow from ReportActorDeath, directly on the server or through Request otherwise, into
 * AcceptActorDeath and the matching session's director.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Logging;
using Beyond.Core;
using Beyond.Plugin.Integration;
using Beyond.Plugin.World;
using UnityEngine;

namespace Beyond.Plugin.Runtime;

/// <summary>Owns every possible Rift party for the world and coordinates its durable lifecycle.</summary>
internal sealed partial class RiftWalkService : IDisposable
{
    internal RiftPlayState? PlayState { get; private set; }
    /// <summary>
    /// World UID of the running world. It stamps each outcome and must match the entry receipt's
    /// world.
    /// </summary>
    private static long World => ZNet.instance.GetWorldUID();

    /// <summary>
    /// Quest-preview sessions take precedence over endless ones, and both leave this method at
    /// once. A standard session only ticks once paid, entered, not closing or resetting,
    /// host-ready, with a plan and at least one fighter.
    /// </summary>
    private void TickCombat(Session s)
    {
        if (s.QuestPreview > 0) { TickQuestCombat(s); return; }
        if (s.Endless is not null) { TickEndlessCombat(s); return; }
        if (!s.Paid || !s.EverEntered || s.Closing || s.Resetting || !HostReady(s) || s.Plan is null) return;
        if (!RevivalService.HasFighters(s.Run)) return;
        try
        {
            // Built once per session and reused on later ticks. Stored tablet baselines win;
            // otherwise scaling is snapshotted at the request rank, and the XP baseline at rank 1.
            s.Combat ??= new RiftCombatDirector(s.Run, s.Slot, s.Plan, s.Scene, s.TabletBaseline ?? _settings.SnapshotRiftScaling(s.Plan.Request.Rank, s.Plan.Request.BalanceRule, s.Difficulty), s.TabletXpBaseline ?? _settings.SnapshotRiftScaling(1, s.Plan.Request.BalanceRule, s.Difficulty), s.Journal);
            // A leader is elected from the current survivors before the director ticks, so the
            // trader room and play state see this tick's leader.
            var party = Survivors(s); ElectLeader(s, party); var rules = EligibleSurvivors(s);
            s.Combat.Tick(party, 0, true, rules, 0, false);
            // Runs once per session, because Cleared is set true below only after the outcome is
            // stored. Any throw before that reaches the catch, which resets with the "no victory"
            // message.
            if (!s.Cleared && s.Combat.Complete)
            {
                List<long> survivors = new();
                // Boss-required survivors override the eligible list when the director supplies
                // them. Item1 is the character id.
                foreach (var insurance in s.Combat.RequiredBossSurvivors ?? rules) survivors.Add(insurance.Item1);
                if (survivors.Count == 0) return;  // A lone post-clear loot visit has no combat credit.
                if (!s.Members.TryGetValue(s.Opener, out var payer)) throw new InvalidOperationException("Missing original Rift payer; clear retained without inferred credit.");
                var account = BeyondPlugin.Instance?.Runtime ?? throw new InvalidOperationException("Rift account authority is unavailable.");
                var entry = account.FindRiftCommerce(s.Run, "entry");
                // The fee receipt must match this exact run, world, floor 20, payment id, payer
                // character and source tag, with non-negative parts summing to the amount. The
                // cast to long keeps that sum from overflowing int.
                if (entry is null || !entry.Valid || entry.kind != "entry" || entry.world != World || entry.floor != 20 || entry.state != "done" || entry.id != s.Payment || entry.run != s.Run || entry.character != payer.Character.ToString(CultureInfo.InvariantCulture) || entry.source != $"rift:entry:{s.Run}" || entry.bankPart < 0 || entry.carriedPart < 0 || (long)entry.bankPart + entry.carriedPart != entry.amount) throw new InvalidOperationException("Rift fee receipt is unavailable; no reimbursement was inferred.");
                var refundReceipt = account.FindRiftCommerce(s.Run, "refund");
                // A declined refund record does not block the clear; any other refund record stops
                // it before gold is planned.
                if (refundReceipt is not null && refundReceipt.state != "declined") throw new InvalidOperationException("Rift entry already has refund evidence; no second reimbursement was authorized.");
                // Example: rank 3 with a 0.1 Astral fraction gives (1 + 0.4) × 1.1 = 1.54, so 6000
                // × 1.54 = 9240 plus bounty. The total is capped at 1,000,000 before the int cast.
                double multiplier = (1 + 0.20 * (s.Plan.Request.Rank - 1)) * (1 + s.Plan.Request.Atlas.Effects.Fraction(AtlasStat.Astral));
                int positiveGold = (int)Math.Min(1e6, Math.Round(6000 * multiplier) + s.Combat.Bounty);
                int goldRule = s.Plan.Request.BalanceRule;
                // Under a positive balance rule, the gold figure becomes the paid fee and the
                // computed amount is discarded.
                if (goldRule > 0) positiveGold = entry.amount;
                IEnumerable<string> credits = from c in survivors select c.ToString(CultureInfo.InvariantCulture);
                int sharedRule = s.Plan.Request.SharedRewardRule;
                // A positive shared-reward rule wins; otherwise rule 0 uses the default plan, and
                // any positive balance rule uses the checkpoint plan.
                ClearRewardPlan rewardPlan = sharedRule > 0 ? SharedClearRewards.Create(positiveGold, entry.amount, payer.Character.ToString(CultureInfo.InvariantCulture), credits, sharedRule)
                    : goldRule == 0 ? ClearRewardPlan.Create(positiveGold, entry.amount, payer.Character.ToString(CultureInfo.InvariantCulture), credits)
                    : BalanceEconomyRules.Checkpoint(positiveGold, entry.amount, payer.Character.ToString(CultureInfo.InvariantCulture), credits);
                // Each share's epoch comes from FrozenRewardEpoch, which throws when the member or
                // a valid epoch is missing. That throw happens before the outcome is stored.
                // Transaction ids are derived from run and character.
                RiftOutcome outcome = new()
                {
                    schema = 2, balanceRule = goldRule, sharedRewardRule = sharedRule, world = World, run = s.Run, hash = s.Plan.ContentHash, gold = positiveGold, opener = payer.Character,
                    paidFee = entry.amount, entryTransaction = entry.id,
                    survivors = survivors.ToArray(),
                    shares = rewardPlan.Shares.Select(p => new RiftRewardShare { character = long.Parse(p.Character, CultureInfo.InvariantCulture), epoch = FrozenRewardEpoch(s, long.Parse(p.Character, CultureInfo.InvariantCulture)),
                        coins = p.Coins, feeReturn = p.FeeReturn, survivorShare = p.SurvivorShare, transaction = ClearRewardPlan.TransactionId(s.Run, p.Character) }).ToArray()
                };
                // The schema requirements are checked before the outcome is persisted. The XP
                // confirmation and the Cleared flag follow only after a successful add.
                FreezeTraderRoom(s);
                if (sharedRule > 0) account.RequireSharedRewardSchema(sharedRule);
                if (goldRule > 0) account.RequireBalanceSchema();
                _outcomes!.Add(outcome, ActiveRun);
                ProphecyXpBridge.ConfirmClear(s.Run, s.Run, RiftTierProgression.LootFloor(s.Plan.Request.Rank), RiftTierProfile.NativeRewardTier(s.Plan.Request), survivors);
                s.Cleared = true; s.Combat.FreezeBounty();
                // The outcome is already stored, so a journal failure is only logged and does not
                // undo the clear.
                try { s.Journal.Append("cleared", new { survivors = survivors.ToArray(), s.Combat.Bounty, leader = s.ClearLeaderCharacter, traderRoom = s.TraderRoom, fee = payer.Character, refund = entry.amount, coins = positiveGold }); }
                catch (Exception entryEvidence) { _log.LogError($"Rift clear entitlements are durably saved; detailed combat-journal append failed and existing evidence was retained: {entryEvidence.Message}"); }
                // Members outside the survivor list lose eligibility, so they get neither the
                // clear notice nor point packets.
                foreach (var late in s.Members.Values) if (!survivors.Contains(late.Character)) late.Eligible = false;
                foreach (var member in s.Members.Values) if (member.Eligible) Notice(member.Peer, L.Wire("ASTRAL RIFT CLEARED — shared gold and your Atlas point are being saved. The trader opens in the leader's room; remaining encounters stay available for loot."));
            }
            if (s.Cleared) TickTraderPlacement(s);
            // State broadcasts are throttled to one per second of Now.
            if (Now >= s.NextPlay)
            {
                s.NextPlay = Now + 1.0;
                var players = new List<RiftPlayerState>();
                // Every party entry is reported alive.
                foreach (var (character, position) in party) players.Add(new RiftPlayerState { character = character, position = position, alive = true });
                var state = new RiftPlayState {
                    paid = true, cleared = s.Cleared, required = 3, remaining = s.Combat.Remaining,
                    living = s.Combat.LivingCount, bounty = s.Combat.Bounty, players = players.ToArray(),
                    leader = s.LeaderCharacter, leaderName = LeaderName(s), traderReady = s.TraderReady, traderRoom = s.TraderRoom, traderPosition = s.TraderPosition,
                    elitesDefeated = s.Combat.ElitesDefeated, bossesDefeated = s.Combat.BossesDefeated,
                    objective = L.BoundWire(s.Cleared ? L.Wire("ASTRAL RIFT CLEARED") : L.Wire("DEFEAT 3 ELITES OR 1 BOSS · {0}/3 ELITES · {1}/1 BOSS", Math.Min(3, s.Combat.ElitesDefeated), Math.Min(1, s.Combat.BossesDefeated)), 160),
                    actors = s.Combat.Snapshot() };
                foreach (var member in s.Members.Values)
                {
                    // Only members in the "inside" or "hub" phase receive state.
                    if (member.Phase != "inside" && member.Phase != "hub") continue;
                    var packet = Bound(s, member, "play"); packet.riftState = state; Send(member.Peer, packet);
                    // The point packet is resent on every broadcast until AcknowledgePoint sets
                    // PointGranted.
                    if (s.Cleared && member.Eligible && !member.PointGranted) Send(member.Peer, Bound(s, member, "point"));
                }
            }
        }
        catch (Exception ex) { _log.LogError("Rift combat stopped with exact evidence retained: " + ex); BeginReset(s, s.Cleared ? "Rift clear rewards are retained. Returning players because further combat could not continue safely." : "Rift combat could not continue safely. Returning players; no victory was awarded."); }
    }

    /// <summary>
    /// Skips unless the outcome store reports healthy and the account runtime exists. It looks at
    /// up to four outcomes per call and stops early when Next returns none or repeats a key already
    /// seen in this call.
    /// </summary>
    private void RetryOutcomes()
    {
        if (_outcomes?.Healthy != true) return; var account = BeyondPlugin.Instance?.Runtime; if (account is null) return;
        var attemptedKeys = new HashSet<string>(StringComparer.Ordinal);
        for (int attempt = 0; attempt < 4; attempt++)
        {
            var outcome = _outcomes.Next();
            if (outcome is null || !attemptedKeys.Add(outcome.Key)) break;
            // Any share whose commerce has completed is confirmed before the retire check, so a
            // fully paid outcome can retire this pass.
            foreach (var share in outcome.shares) { var done = account.CommerceCompleted(share.transaction); if (done is not null) _outcomes.ConfirmGold(done); }
            // Schema 1 outcomes track gold through a single run-level reward record instead of
            // per-share transactions.
            if (outcome.schema == 1)
            {
                var reward = account.FindRiftCommerce(outcome.run, "reward");
                if (reward is not null && reward.state == "done" && reward.confirmed) _outcomes.ConfirmGold(reward);
            }
            // Outcomes that retire are not delivered again.
            if (_outcomes.TryRetire(outcome, CompletedOutcome)) continue;
            // Bounded scan; one bad player/session cannot stop the next recipient or outcome.
            if (RiftClearDeliveryRules.Ready(Now, outcome.DeliveryAfter)) foreach (var peer in ConnectedPeers())
                if (PlayerFor(peer, out var character, out _, out _) && _outcomes.RecipientFor(outcome, character) is { } recipient)
                {
                    // In schema 1 only the opener receives the whole gold amount, and it is queued
                    // once per outcome through RewardQueued.
                    if (outcome.schema == 1)
                    {
                        if (outcome.opener == character && !recipient.goldDone && !outcome.RewardQueued && account.QueueRiftCommerce(peer, "reward", outcome.gold, outcome.run, "rift:reward:" + outcome.run) is not null) outcome.RewardQueued = true;
                    }
                    else foreach (var gold in outcome.shares)
                    {
                        // The character guard is the actual survivor claim: a same-session
                        // spectator cannot receive a round just because someone else cleared.
                        bool queued = gold.character == character && gold.coins > 0 && !recipient.goldDone && !outcome.SharesQueued.Contains(character) &&
                            account.QueueRiftCommerce(peer, "reward", gold.coins, outcome.run, outcome.schema is 3 or 4 ? "rift:boss:" + outcome.eventId : "rift:clear:" + outcome.run, gold.transaction, 0, 0, gold.epoch) is not null;
                        // SharesQueued keeps a character from being queued twice for the same
                        // outcome. Schema 3 and 4 tag the source with the boss event, all others
                        // with the run.
                        if (queued) outcome.SharesQueued.Add(character);
                    }
                    // Empty when this character has no share.
                    var rewardShare = outcome.shares.FirstOrDefault(share => share.character == character)?.epoch ?? "";
                    var survivor = false; foreach (var value in outcome.survivors) if (value == character) { survivor = true; break; }
                    var bundleShare = outcome.shares.FirstOrDefault(share => share.character == character);
                    // When a share is bundle-eligible, outstanding point or tier parts are retried
                    // through RetryRiftClearRemainder. The separate point and tier packets below
                    // only go out when no bundle applies.
                    bool bundleDeliverable = !recipient.goldDone && bundleShare is not null && RiftClearDeliveryRules.BundleEligible(outcome.schema, outcome.checkpointPoint, survivor, bundleShare.coins, bundleShare.epoch);
                    if (bundleDeliverable && (!outcome.PointConfirmed.Contains(character) || (outcome.GrantsTier && outcome.tierSurvivors.Contains(character) && !outcome.TierConfirmed.Contains(character))))
                        account.RetryRiftClearRemainder(peer, bundleShare!.transaction);
                    // Checkpoint points carry the event id and boss ordinal. Other points send an
                    // empty event and -1.
                    if (!bundleDeliverable && survivor && outcome.GrantsPoint && !recipient.pointDone && _outcomes.CanDeliver(outcome, character, false))
                        Send(peer, new RiftWalkPacket { kind = "point", run = outcome.run, hash = outcome.hash, character = character, characterEpoch = rewardShare,
                            dismissedBefore = CurrentDismissalFloor(character), pointEvent = outcome.checkpointPoint ? outcome.eventId : "",
                            streamBoss = outcome.checkpointPoint ? outcome.bossOrdinal : -1, rewardGeneration = _outcomes.Generation, rewardSequence = recipient.pointSequence,
                            rewardRule = outcome.rewardRule, rewardTier = outcome.rewardTier });
                    // Tier grants go only to listed tier survivors whose tier delivery is not yet
                    // done.
                    if (!bundleDeliverable && outcome.GrantsTier && outcome.tierSurvivors.Contains(character) && !recipient.tierDone && _outcomes.CanDeliver(outcome, character, true))
                        Send(peer, new RiftWalkPacket { kind = "tiergrant", run = outcome.run, hash = outcome.hash, character = character, characterEpoch = rewardShare,
                            dismissedBefore = CurrentDismissalFloor(character), tierEvent = outcome.eventId, streamBoss = outcome.bossOrdinal,
                            rank = outcome.sourceTier, rewardGeneration = _outcomes.Generation, rewardSequence = recipient.tierSequence });
                }
        }
    }

    /// <summary>
    /// Returns the epoch of the first member with this character. It must parse as a Guid in "N"
    /// form (32 hex digits, no hyphens), or the method throws.
    /// </summary>
    private static string FrozenRewardEpoch(Session session, long character)
    {
        var member = session.Members.Values.FirstOrDefault(m => m.Character == character);
        if (member is null || !Guid.TryParseExact(member.CharacterEpoch, "N", out _)) throw new InvalidOperationException("The exact Rift recipient account epoch is unavailable; reward evidence is retained.");
        return member.CharacterEpoch;
    }

    /// <summary>
    /// The host's own UID is yielded first, followed by every peer that reports ready.
    /// </summary>
    private static IEnumerable<long> ConnectedPeers() { yield return ZNet.GetUID(); foreach (var peer in ZNet.instance.GetPeers()) if (peer.IsReady()) yield return peer.m_uid; }

    /// <summary>
    /// The sender must own the named character. A non-empty pointEvent selects the event lookup,
    /// otherwise the run lookup is used.
    /// </summary>
    private void AcknowledgePoint(long peer, RiftWalkPacket packet)
    {
        if (!PlayerFor(peer, out var character, out _, out _) || character != packet.character || _outcomes is null) return;
        bool checkpoint = packet.pointEvent.Length > 0;
        if (checkpoint ? !_outcomes.TryGetEvent(packet.pointEvent, out var exact) : !_outcomes.TryGet(packet.run, out exact)) return;
        // An old boss event cannot confirm a later room/floor Survivor Point.
        if (!exact.GrantsPoint || exact.run != packet.run || exact.hash != packet.hash || exact.checkpointPoint != checkpoint ||
            exact.rewardRule != packet.rewardRule || exact.rewardTier != packet.rewardTier ||
            (checkpoint && (exact.eventId != packet.pointEvent || exact.bossOrdinal != packet.streamBoss))) return;
        // Only listed survivors can acknowledge a point.
        bool survivor = false; foreach (var value in exact.survivors) if (value == character) { survivor = true; break; }
        if (!survivor) return;
        // An accepted acknowledgement marks the first live session of this run holding the peer as
        // PointGranted, which stops the resends in TickCombat.
        if (_outcomes.Acknowledge(exact, character, false, packet.rewardGeneration, packet.rewardSequence))
            foreach (var session in _sessions.Values)
                if (session.Run == packet.run && session.Members.TryGetValue(peer, out var member) && !member.PointGranted)
                { session.Journal?.Append("point-confirmed", new { character = member.Character }); member.PointGranted = true; break; }
    }

    /// <summary>
    /// Every identifying field must equal the stored event, and the character must be a tier
    /// survivor. The acknowledgement's result is not used here.
    /// </summary>
    private void AcknowledgeTier(long peer, RiftWalkPacket packet)
    {
        if (!PlayerFor(peer, out var character, out _, out _) || character != packet.character || _outcomes?.TryGetEvent(packet.tierEvent, out var exact) != true ||
            !exact.GrantsTier || exact.run != packet.run || exact.hash != packet.hash || exact.sourceTier != packet.rank ||
            exact.bossOrdinal != packet.streamBoss || !exact.tierSurvivors.Contains(character)) return;
        _outcomes.Acknowledge(exact, character, true, packet.rewardGeneration, packet.rewardSequence);
    }

    /// <summary>
    /// Operations that are not Rift rewards report true because this service has nothing to confirm
    /// for them. Rift rewards are true only when the store confirms the gold, and false when there
    /// is no store.
    /// </summary>
    internal bool CommerceConfirmed(CommerceOperation operation)
    {
        if (operation.kind != "reward" || !operation.source.StartsWith("rift:", StringComparison.Ordinal)) return true;
        return _outcomes?.ConfirmGold(operation) == true;
    }

    /// <summary>
    /// ZDOs without a Rift creature definition are ignored. Loot proof holds when the death flag is
    /// set or health is at or below zero, where a missing health value defaults to 1.
    /// </summary>
    internal void ReportActorDeath(ZDO z)
    {
        if (!RiftCreatures.TryDefinition(z, out _)) return;
        ObserveQuestNativeDeath(z);
        bool bloodmist = RiftBloodmistBridge.ExportActiveDeath(z, out string admission, out string atlas);
        RiftWalkPacket packet = new()
        {
            kind = "death", run = z.GetString("mellarel.beyond.rift.run"), hash = z.GetString("mellarel.beyond.rift.hash"), slot = z.GetInt("mellarel.beyond.rift.slot"),
            actor = z.GetInt("mellarel.beyond.rift.actor", -1), user = z.m_uid.UserID, serial = z.m_uid.ID,
            credit = z.GetLong("mellarel.beyond.rift.credit"),
            lootProof = z.GetBool("mellarel.beyond.rift.death") || z.GetFloat(ZDOVars.s_health, 1) <= 0,
            questNativeDeath = QuestRescueDirector.NativeDeathProof(z) || z.GetBool("mellarel.beyond.quest.balrog.native-death"),
            lootCheated = z.GetInt(ZDOVars.s_cheated) == 2,
            lootPosition = z.GetPosition(), bloodmistDeath = bloodmist, bloodmistAdmission = admission, bloodmistAtlas = atlas };
        // The server applies the death at once and falls back to a queued Request if that throws.
        // Clients always send a Request.
        if (ZNet.instance?.IsServer() == true) { try { AcceptActorDeath(ZNet.GetUID(), packet); } catch (Exception ex) { _log.LogWarning("Rift native death evidence retained for queued retry: " + ex.Message); Request(packet); } }
        else Request(packet);
    }

    /// <summary>
    /// Quest deaths are handled first, then a live endless session in the same slot and run. Only
    /// otherwise does a standard session, which also needs a matching encounter hash, receive the
    /// death.
    /// </summary>
    private void AcceptActorDeath(long peer, RiftWalkPacket packet)
    {
        if (AcceptQuestNativeDeath(peer, packet)) return;
        if (_sessions.TryGetValue(packet.slot, out var endlessSession) && endlessSession.Run == packet.run &&
            endlessSession.Endless is not null && !endlessSession.Closing && !endlessSession.Resetting)
        {
            AcceptEndlessActorDeath(endlessSession, peer, packet);
            return;
        }
        if (!_sessions.TryGetValue(packet.slot, out var session) || session.Run != packet.run || session.Encounters?.ContentHash != packet.hash || session.Closing || session.Resetting) return;
        session.Combat?.ReportDeath(peer, packet.actor, packet.user, packet.serial, packet.credit, EligibleSurvivors(session), packet.lootProof, packet.lootCheated, packet.lootPosition, false);
    }

    /// <summary>
    /// A live, non-resetting session with both plans wins; the _lootPlans cache is the fallback.
    /// </summary>
    internal bool TryLootPlan(string run, out RiftPlan plan, out RiftEncounterPlan encounters)
    {
        foreach (var session in _sessions.Values) if (session.Run == run && session.Plan is not null && session.Encounters is not null && !session.Resetting) { plan = session.Plan; encounters = session.Encounters; return true; }
        if (_lootPlans.TryGetValue(run, out var cached)) { plan = cached.Item1; encounters = cached.Item2; return true; }
        plan = null!; encounters = null!; return false;
    }

    /// <summary>
    /// A non-negative logical room tries the endless lookup first. The fallback only accepts a plan
    /// whose encounter hash matches.
    /// </summary>
    internal bool TryLootPlan(string run, string encounterHash, long logicalRoom, out RiftPlan plan, out RiftEncounterPlan encounters)
    {
        if (logicalRoom >= 0 && TryEndlessLootPlan(run, encounterHash, logicalRoom, out plan, out encounters)) return true;
        if (TryLootPlan(run, out plan, out encounters) && encounters.ContentHash == encounterHash) return true;
        plan = null!; encounters = null!; return false;
    }
}
