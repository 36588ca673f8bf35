/*
 * Maps a reward-rule revision to the journal schema it needs, and dispatches plan creation to the
 * full-gross or profit builder.
 */
using System.Collections.Generic;

namespace Beyond.Core
{
    public static class SharedClearRewards
    {
        public const int Revision = 2;
        public const int FullGrossRevision = 1;
        public const int LegacyJournalSchema = 12;
        public const int JournalSchema = 13;

        /// <summary>
        /// Revision 0 counts as valid here and maps to schema 1, but Create has no case for 0 and
        /// throws on it.
        /// </summary>
        public static bool ValidRevision(int revision) => revision is 0 or FullGrossRevision or Revision;

        /// <summary>
        /// For example, revision 2 requires schema 13, revision 1 requires schema 12, and any other
        /// value throws.
        /// </summary>
        public static int RequiredJournalSchema(int revision)
            => revision switch
            {
                0 => 1,
                FullGrossRevision => LegacyJournalSchema,
                Revision => JournalSchema,
                _ => throw new System.ArgumentOutOfRangeException(nameof(revision))
            };

        /// <summary>
        /// With no rule given, the profit-based plan is built. Only FullGrossRevision selects
        /// CreateFull.
        /// </summary>
        public static ClearRewardPlan Create(
            int gross,
            int paidFee,
            string payer,
            IEnumerable<string> eligible,
            int rule = Revision)
            => rule switch
            {
                FullGrossRevision => ClearRewardPlan.CreateFull(gross, paidFee, payer, eligible),
                Revision => ClearRewardPlan.CreateProfit(gross, paidFee, payer, eligible),
                _ => throw new System.ArgumentOutOfRangeException(nameof(rule))
            };
    }
}
