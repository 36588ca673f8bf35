/*
 * Holds the JSON-serializable outcome of a run, with public fields for its identity, fees, reward
 * rules, survivors and per-character shares. The JsonIgnore members are in-memory bookkeeping for
 * confirmations and queued deliveries and are not serialized. Key chooses which identifier the
 * outcome is stored under, based on schema. The grant checks hand off to RiftPointGrantRules and
 * RiftTierUnlockRules using the stored fields.
 */
using System;
using System.Collections.Generic;
using Beyond.Core;
using Newtonsoft.Json;

namespace Beyond.Plugin.Runtime
{
    /// Durable private outcome of a run and its reward shares.
    [Serializable]
    internal sealed class RiftOutcome
    {
        /// <summary>
        /// The schema value decides Key and whether GrantsTier is ever true.
        /// </summary>
        public int schema = 1;
        public string run = "";
        public string hash = "";
        public long[] tierSurvivors = Array.Empty<long>();
        public string entryTransaction = "";
        public string eventId = "";
        public string bossEncounterHash = "";
        public long bossOrdinal = -1;
        public long world;
        public long opener;
        public int gold;
        public int paidFee;
        public int sourceTier;
        public int rewardRule;
        public int rewardTier;
        public int balanceRule;
        public int sharedRewardRule;
        public bool checkpointPoint;
        public RiftRewardShare[] shares = Array.Empty<RiftRewardShare>();
        public long[] survivors = Array.Empty<long>();
        /// <summary>
        /// These sets are not serialized, so an outcome loaded from JSON starts with none confirmed
        /// or queued.
        /// </summary>
        [JsonIgnore] internal readonly HashSet<long> PointConfirmed = new HashSet<long>();
        [JsonIgnore] internal readonly HashSet<long> TierConfirmed = new HashSet<long>();
        [JsonIgnore] internal readonly HashSet<long> SharesQueued = new HashSet<long>();
        [JsonIgnore] internal bool RewardQueued;
        [JsonIgnore] internal double DeliveryAfter;
        /// <summary>
        /// Schema 3 or 4 is keyed by eventId; any other schema, such as the default 1, is keyed by
        /// run.
        /// </summary>
        [JsonIgnore] internal string Key => schema is 3 or 4 ? eventId : run;
        [JsonIgnore] internal bool GrantsPoint =>
            RiftPointGrantRules.GrantsPoint(schema, bossOrdinal, checkpointPoint, rewardRule, rewardTier);
        /// <summary>
        /// For any schema other than 3 or 4, this is false without consulting the unlock rules.
        /// </summary>
        [JsonIgnore] internal bool GrantsTier =>
            schema is 3 or 4 && RiftTierUnlockRules.AcceptsFrozenGrant(bossOrdinal, sourceTier);
    }

    /// One character's contribution and reward share within a run.
    [Serializable]
    internal sealed class RiftRewardShare
    {
        public long character;
        public int coins;
        public int feeReturn;
        public int survivorShare;
        public string epoch = "";
        public string transaction = "";
    }
}
