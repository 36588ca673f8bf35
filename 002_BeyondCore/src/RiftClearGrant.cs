/*
 * Checks a serializable reward grant record against a commerce operation. Field-shape checks run
 * first. Then the event and transaction identities are recomputed from run, checkpoint and
 * character, and every one must agree with the operation.
 */
using System;
using System.Globalization;

namespace Beyond.Core;

/// <summary>Neutral non-secret spend/point/tier grant copied from gateway rows; owns recomputation.</summary>
[Serializable]
public sealed class RiftClearGrant
{
    /// <summary>
    /// The -1 default fails the checkpoint range check, so an unfilled grant never matches;
    /// accepted checkpoints end in 9, such as 19 or 29.
    /// </summary>
    public long checkpoint = -1;
    public string run = "";
    public string hash = "";
    public string eventId = "";
    public string epoch = "";
    public string transaction = "";
    public long world;
    public long character;
    public int coins;
    public int sourceTier;
    public int rewardRule;
    public int rewardTier;
    public bool point;
    public bool tier;
    public string generation = "";
    public long pointSequence;
    public long tierSequence;

    public bool Matches(CommerceOperation op)
    {
        // Rejects bad shapes: at least one of point or tier must be set, coins must be 1 to
        // 1000000, a non-empty generation needs a positive sequence for each granted flag, an
        // empty generation needs both sequences zero, and sourceTier must be zero when no tier is
        // granted.
        if (op == null || !op.Valid || op.kind != "reward" || op.floor != 20 || character <= 0 ||
            !Guid.TryParseExact(run, "N", out _) || !Guid.TryParseExact(epoch, "N", out _) || hash == null ||
            hash.Length != 64 || checkpoint < 9 || checkpoint > 2305843009213693950L || checkpoint % 10 != 9 ||
            (!point && !tier) || coins <= 0 || coins > 1000000 ||
            !RiftPointGrantRules.ValidRewardRule(rewardRule, rewardTier) ||
            (rewardRule != 0 && (rewardTier == 0 || !point ||
                (tier && (sourceTier != rewardTier || !RiftTierUnlockRules.Qualifies(checkpoint, sourceTier))) ||
                generation == null || generation.Length == 0 || pointSequence <= 0)) ||
            (tier && !RiftTierUnlockRules.AcceptsFrozenGrant(checkpoint, sourceTier)) ||
            (!tier && sourceTier != 0) ||
            generation == null || (generation.Length != 0 && (!Guid.TryParseExact(generation, "N", out _) || (point && pointSequence <= 0) || (tier && tierSequence <= 0))) ||
            (generation.Length == 0 && (pointSequence != 0 || tierSequence != 0)) ||
            (!point && pointSequence != 0) || (!tier && tierSequence != 0) || pointSequence < 0 || tierSequence < 0)
            return false;
        // The hash must be 64 hex characters, upper or lower case.
        foreach (char c in hash)
        {
            bool hex = c is >= '0' and <= '9' or >= 'a' and <= 'f' or >= 'A' and <= 'F';
            if (!hex) return false;
        }
        // Invariant culture keeps this text identical to the operation's character string on every
        // locale.
        var characterText = character.ToString(CultureInfo.InvariantCulture);
        return eventId == RiftBossRewardIdentity.For(run, checkpoint) &&
               transaction == ClearRewardPlan.TransactionId(eventId, characterText) &&
               op.world == world && op.character == characterText && op.run == run && op.epoch == epoch &&
               op.id == transaction && op.amount == coins && op.source == "rift:boss:" + eventId;
    }
}
