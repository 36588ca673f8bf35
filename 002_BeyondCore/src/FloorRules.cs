/*
 * Holds the validated settings for one floor: timing windows, coin pool, participant cap,
 * objective and two rule revision numbers. The constructor rejects any out-of-range argument with
 * ArgumentOutOfRangeException, so every instance satisfies these bounds, and the properties cannot
 * change afterwards.
 */
using System;

namespace Beyond.Core
{
    /// <summary>Fallback authority for one spawned floor.</summary>
    public sealed class FloorRules
    {
        /// <summary>
        /// Upper bound for ParticipantLimit; the constructor accepts 1 to 16.
        /// </summary>
        public const int MaximumParticipants = 16;
        /// <summary>
        /// With all defaults this gives floor 0, 100 survival seconds, 200 coins, 8 participants, a
        /// 15 s entry window, 45 s arrival grace and no request grace.
        /// </summary>
        public FloorRules(int floor = 0, double survivalSeconds = 100,
            int coinPool = 200, int participantLimit = 8,
            double entryWindowSeconds = 15,
            double arrivalGraceSeconds = 45, double requestGraceSeconds = 0,
            FloorObjective objective = FloorObjective.Survival,
            int balanceRule = 0, int sharedRewardRule = 0)
        {
            if (floor < 0 || floor > 1000) throw new ArgumentOutOfRangeException(nameof(floor));
            // NaN is rejected explicitly because every range comparison with NaN is false and
            // would let it through.
            if (double.IsNaN(survivalSeconds) || double.IsInfinity(survivalSeconds) || survivalSeconds <= 0 ||
                survivalSeconds > 3600) throw new ArgumentOutOfRangeException(nameof(survivalSeconds));
            if (coinPool < 0 || coinPool > 1000000) throw new ArgumentOutOfRangeException(nameof(coinPool));
            if (participantLimit < 1 || participantLimit > MaximumParticipants) throw new ArgumentOutOfRangeException(nameof(participantLimit));
            if (double.IsNaN(entryWindowSeconds) || double.IsInfinity(entryWindowSeconds) ||
                entryWindowSeconds <= 0 || entryWindowSeconds > 120) throw new ArgumentOutOfRangeException(nameof(entryWindowSeconds));
            if (double.IsNaN(arrivalGraceSeconds) || double.IsInfinity(arrivalGraceSeconds) ||
                arrivalGraceSeconds < 1 ||
                arrivalGraceSeconds > 120)
                throw new ArgumentOutOfRangeException(nameof(arrivalGraceSeconds));
            // Request grace must lie in [0, 5] and stay strictly below arrival grace; with arrival
            // grace 1, any request grace of 1 or more is refused.
            if (double.IsNaN(requestGraceSeconds) || double.IsInfinity(requestGraceSeconds) || requestGraceSeconds < 0 ||
                requestGraceSeconds > 5 || requestGraceSeconds >= arrivalGraceSeconds)
                throw new ArgumentOutOfRangeException(nameof(requestGraceSeconds));
            // Also rejects undefined integers cast into the enum.
            if (objective != FloorObjective.Survival && objective != FloorObjective.BossKill) throw new ArgumentOutOfRangeException(nameof(objective));
            Floor = floor; SurvivalSeconds = survivalSeconds; CoinPool = coinPool; ParticipantLimit = participantLimit;
            EntryWindowSeconds = entryWindowSeconds; ArrivalGraceSeconds = arrivalGraceSeconds; RequestGraceSeconds = requestGraceSeconds; Objective = objective;
            // A failed revision check still throws out of the constructor, so the properties
            // already assigned are never observed.
            if (!BalanceEconomyRules.ValidRevision(balanceRule)) throw new ArgumentOutOfRangeException(nameof(balanceRule));
            BalanceRule = balanceRule;
            if (!SharedClearRewards.ValidRevision(sharedRewardRule)) throw new ArgumentOutOfRangeException(nameof(sharedRewardRule));
            SharedRewardRule = sharedRewardRule;
        }
        public int Floor { get; }
        public double SurvivalSeconds { get; }
        public int CoinPool { get; }
        public int ParticipantLimit { get; }
        public double EntryWindowSeconds { get; }
        public double ArrivalGraceSeconds { get; }
        public double RequestGraceSeconds { get; }
        public FloorObjective Objective { get; }
        public int BalanceRule { get; }
        public int SharedRewardRule { get; }
    }
}
