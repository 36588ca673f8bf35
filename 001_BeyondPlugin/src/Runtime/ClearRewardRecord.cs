/*
 * Stored result of a floor-clear payout: run, payer, gross, fee, payment id and the per-character
 * shares. Valid rebuilds the expected plan from gross, fee, payer and the survivor list, using the
 * rule revision the record names, and then requires each stored recipient to match the plan entry
 * at the same index. JSON fields not declared here are kept in extra, so they survive a load and
 * save.
 */
using System;
using System.Collections.Generic;
using Beyond.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Beyond.Plugin.Runtime;

[Serializable]
[JsonObject(MemberSerialization.OptOut)]
internal sealed class ClearRewardRecipient
{
    public string character = "";
    public string transaction = "";
    public string epoch = "";
    public bool survivor;
    public int feeReturn;
    public int survivorShare;
    /// <summary>
    /// Total coins for this recipient; not serialized.
    /// </summary>
    [JsonIgnore] public int Coins => feeReturn + survivorShare;
    [JsonExtensionData] public Dictionary<string, JToken> extra = new();
}

[Serializable]
[JsonObject(MemberSerialization.OptOut)]
internal sealed class ClearRewardRecord
{
    public int schema = 1;
    public string run = "";
    public int floor;
    public string payer = "";
    public int gross;
    public int fee;
    public string payment = "";
    public int balanceRule;
    public int sharedRewardRule;
    public List<ClearRewardRecipient> recipients = new();
    [JsonExtensionData] public Dictionary<string, JToken> extra = new();
    /// <summary>
    /// Schema ties the rule fields together. Schema 1 uses no rule revisions, and schema 2 needs
    /// balance rule 1 on a nonzero floor. Schema 3 needs a shared rule, with balance rule 0 on
    /// floor 0 and 1 otherwise. Floor 0 also requires an empty payment and zero fee. Survivors need
    /// an N-format epoch and non-survivors an empty one.
    /// </summary>
    public bool Valid => schema is >= 1 and <= 3 && BalanceEconomyRules.ValidRevision(balanceRule)
        && SharedClearRewards.ValidRevision(sharedRewardRule)
        && !(schema == 1 && (balanceRule != 0 || sharedRewardRule != 0))
        && !(schema == 2 && (balanceRule != 1 || floor == 0 || sharedRewardRule != 0))
        && !(schema == 3 && (sharedRewardRule == 0 || balanceRule != (floor == 0 ? 0 : 1)))
        && Guid.TryParseExact(run, "N", out _) && floor >= 0 && floor <= 20
        && payment is not null && (floor == 0 ? payment.Length == 0 && fee == 0
            : Guid.TryParseExact(payment, "N", out _))
        && recipients is not null && !recipients.Exists(r => r is null
            || r.feeReturn < 0 || r.survivorShare < 0 || r.epoch is null
            || (r.survivor ? !Guid.TryParseExact(r.epoch, "N", out _) : r.epoch.Length != 0))
        && Try(out var plan) && plan.Shares.Count == recipients.Count
        && TryMatch(plan);
    /// <summary>
    /// Compares by index, relying on Valid having already checked that the counts match; an
    /// ArgumentException raised during the comparison counts as a mismatch.
    /// </summary>
    bool TryMatch(ClearRewardPlan plan)
    {
        try
        {
            for (var i = 0; i < recipients.Count; i++)
            {
                var share = plan.Shares[i];
                var actual = recipients[i];
                if (actual.character != share.Character || actual.feeReturn != share.FeeReturn
                    || actual.survivorShare != share.SurvivorShare
                    || actual.transaction != ClearRewardPlan.TransactionId(run, actual.character))
                    return false;
            }
            return true;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }
    bool Try(out ClearRewardPlan plan)
    {
        try
        {
            // Survivor IDs keep recipient order, which the plan's share order is compared against.
            var survivors = recipients.FindAll(r => r.survivor)
                .ConvertAll(r => r.character);
            // A nonzero shared rule takes precedence; otherwise balance rule 0 selects the
            // original plan and any other value the numbered balance plan.
            plan = sharedRewardRule > 0
                ? SharedClearRewards.Create(gross, fee, payer,
                    survivors, sharedRewardRule)
                : balanceRule == 0 ? ClearRewardPlan.Create(gross, fee, payer, survivors)
                    : BalanceEconomyRules.Numbered(gross, fee, payer, survivors);
            return true;
        }
        catch (ArgumentException)
        {
            plan = default;
            return false;
        }
    }
}
