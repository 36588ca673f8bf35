/*
 * Defines which reward-rule and tier pairs are valid, and from them builds reward proofs, receipt
 * identities and point grants for Rift rewards. Every public entry point checks the pair with
 * ValidRewardRule first. Rule 0 with tier 0 produces the bare forms: an unsuffixed proof and a
 * plain point earned from AtlasProgress.
 */
using System;
using System.Globalization;
namespace Beyond.Core
{
    public static class RiftPointGrantRules
    {
        public const int CurrentRewardRule = 1;
        public const int EmpoweredRewardRule = 2;
        public const int CorruptedRewardRule = 3;
        public const int CumulativeRewardRule = 4;
        public const int MaximumRewardRule = 4;

        public static bool ValidRewardRule(int rule, int tier)
        {
            // Rule 0 needs tier 0, the current and cumulative rules need a supported tier, the
            // empowered and corrupted rules need tier 10, and any other rule fails.
            return rule == 0 ? tier == 0
                : (rule == CurrentRewardRule || rule == CumulativeRewardRule)
                    ? RiftTierProfile.IsSupportedTier(tier)
                    : (rule == EmpoweredRewardRule || rule == CorruptedRewardRule) && tier == 10;
        }

        public static string Proof(string hash, int rule, int tier)
        {
            if (!ValidRewardRule(rule, tier)) { throw new ArgumentException("Unsupported Rift reward rule or tier."); }
            if (hash == null || hash.Length != 64) { throw new ArgumentException("Invalid Rift reward hash.", nameof(hash)); }
            // The hash must be exactly 64 hex digits, in either case.
            foreach (char c in hash) if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F'))) { throw new ArgumentException("Invalid Rift reward hash.", nameof(hash)); }
            // For example, rule 1 at tier 5 gives hash + ":r1:t5", while rule 0 returns the hash
            // unchanged.
            return rule == 0 ? hash : hash + ":r" + rule.ToString(CultureInfo.InvariantCulture)
                + ":t" + tier.ToString(CultureInfo.InvariantCulture);
        }

        public static AtlasProgress Earn(AtlasProgress progress, int rule, int tier, out bool added)
        {
            if (progress == null) { throw new ArgumentNullException(nameof(progress)); }
            if (!ValidRewardRule(rule, tier)) { throw new ArgumentException("Unsupported Rift reward rule or tier."); }
            switch (rule)
            {
                case 0: return progress.EarnPoint(out added);
                case CurrentRewardRule: return progress.EarnPointForTier(tier, out added);
                case CumulativeRewardRule: return progress.EarnCumulativePointForTier(tier, out added);
                case EmpoweredRewardRule: return progress.EarnEmpoweredPoint(out added);
                case CorruptedRewardRule: return progress.EarnCorruptedPoint(out added);
                default: throw new ArgumentException("Unsupported Rift reward rule.");
            }
        }

        /// <summary>
        /// The run must parse as a 32-digit Guid; re-formatting it gives one canonical spelling
        /// however the input was cased.
        /// </summary>
        public static string ReceiptId(long world, string run, string eventId, long checkpoint)
        {
            if (!Guid.TryParseExact(run, "N", out Guid expedition)) { throw new ArgumentException("Invalid Rift expedition identity.", nameof(run)); }
            string canonical = expedition.ToString("N");
            if (eventId == null) { throw new ArgumentNullException(nameof(eventId)); }
            string prefix = world.ToString(CultureInfo.InvariantCulture) + ":";
            if (eventId.Length == 0)
            {
                // An empty event id is the legacy form: the checkpoint must be -1 and the id is
                // "world:run".
                if (checkpoint != -1) { throw new ArgumentOutOfRangeException(nameof(checkpoint), "Legacy point receipts require no checkpoint."); }
                return prefix + canonical;
            }
            string expected = RiftBossRewardIdentity.For(run, checkpoint);
            if (!string.Equals(eventId, expected, StringComparison.Ordinal)) { throw new ArgumentException("Rift point event differs from its expedition checkpoint.", nameof(eventId)); }
            // The event id must match the one derived from the run and checkpoint; checkpoint 9
            // then produces the same id as the legacy form.
            return prefix + (checkpoint == 9 ? canonical : eventId);
        }

        public static bool GrantsPoint(int schema, long checkpoint, bool checkpointPoint,
            int rewardRule = 0, int rewardTier = 0)
        {
            if (!ValidRewardRule(rewardRule, rewardTier)
                || (schema <= 3 && rewardRule != 0)) { return false; }
            // Schemas 1 and 2 grant for any valid pair that uses rule 0; schema 4 additionally
            // needs a nonzero rule and tier.
            if (schema == 1 || schema == 2) { return true; }
            if (schema == 3 || schema == 4)
            {
                if (schema == 4 && (rewardRule == 0 || rewardTier == 0)) { return false; }
                // Schemas 3 and 4 need a checkpoint ending in 9 within the bound; schema 3 grants
                // at checkpoint 9 or when flagged, for example at 19 only with checkpointPoint,
                // while schema 4 always needs the flag.
                return checkpoint >= 9 && checkpoint <= 2305843009213693950L
                    && checkpoint % 10 == 9 && ((schema == 3 && checkpoint == 9) || checkpointPoint);
            }
            return false;
        }
    }
}
