/*
 * Stored record of how a cleared run's reward was shared among recipients. Valid checks the header
 * fields against the schema and then rebuilds the expected plan from the survivors to compare with
 * what was stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Beyond.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Beyond.Plugin.Runtime;

[Serializable, JsonObject(MemberSerialization.OptOut)]
sealed class ClearRewardRecipient
{
    public bool survivor;
    public int feeReturn;
    public int survivorShare;
    [JsonIgnore]
    public int Coins => feeReturn + survivorShare;
    public string character = "";
    public string transaction = "";
    public string epoch = "";
    /// <summary>
    /// Unknown JSON fields are kept here so they survive a load and save round trip.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JToken> extra = new();
}

[Serializable, JsonObject(MemberSerialization.OptOut)]
sealed class ClearRewardRecord
{
    public int schema=1;
    public string run="",payer="",payment="";
    public int floor,gross,fee,balanceRule,sharedRewardRule;
    public List<ClearRewardRecipient> recipients=new();
    [JsonExtensionData]
    public Dictionary<string,JToken> extra=new();

    public bool Valid { get {
        // Schema 1 needs both rules at 0. Schema 2 needs balanceRule 1, a nonzero floor and
        // sharedRewardRule 0. Schema 3 needs a nonzero sharedRewardRule and balanceRule 0 for
        // floor 0, or 1 otherwise. Floor 0 means no payment and no fee, while any other floor
        // needs a GUID payment. Survivors need a GUID epoch and all others need an empty one.
        if(schema is not(>=1 and <=3) ||
            !BalanceEconomyRules.ValidRevision(balanceRule)||!SharedClearRewards.ValidRevision(sharedRewardRule)||
            (schema==1 ? balanceRule!=0||sharedRewardRule!=0 :
                schema==2 ? balanceRule!=1||floor==0||sharedRewardRule!=0 :
                    sharedRewardRule==0||balanceRule!=(floor==0?0:1))||
            !Guid.TryParseExact(run,"N",out _)||floor is<0or>20||payment is null||
            ((floor==0?payment.Length>0||fee!=0:!Guid.TryParseExact(payment,"N",out _))||
            recipients is null||recipients.Any(r=>r is null||r.feeReturn<0||r.survivorShare<0||r.epoch is null||
                (r.survivor?!Guid.TryParseExact(r.epoch,"N",out _):r.epoch.Length>0))))return false;
        // The plan is chosen by rule: shared rules first, then the original plan for balanceRule
        // 0, then the numbered plan.
        try{ClearRewardPlan expected=sharedRewardRule>0
                ? SharedClearRewards.Create(gross,fee,payer,
                    recipients.Where(r=>r.survivor).Select(r=>r.character),sharedRewardRule)
                : balanceRule==0
                    ?ClearRewardPlan.Create(gross,fee,payer,
                        recipients.Where(r=>r.survivor).Select(r=>r.character))
                    :BalanceEconomyRules.Numbered(gross,fee,payer,
                        recipients.Where(r=>r.survivor).Select(r=>r.character));
            // Counts and order must match exactly, so any reordered, missing or extra recipient
            // fails.
            if(expected.Shares.Count!=recipients.Count)return false;
            for(int i=0;i<recipients.Count;i++){ClearRewardShare expectedShare=expected.Shares[i];ClearRewardRecipient actual=recipients[i];
                if(actual.character!=expectedShare.Character||actual.feeReturn!=expectedShare.FeeReturn||
                    actual.survivorShare!=expectedShare.SurvivorShare||
                    actual.transaction!=ClearRewardPlan.TransactionId(run,actual.character))return false;}
            // An ArgumentException from plan creation counts as invalid, not as an error.
            return true;}catch(ArgumentException){return false;}
    } }
}
