/*
 * Models coin operations on a character account and the ledgers that pay out a clear. A
 * CommerceOperation is checked by Valid, moved from queued to waiting by Authorize, and then
 * committed by Apply. Authorize splits the amount and records the account's balance and revision,
 * and Apply succeeds only while the account still holds them. CommerceReconciliation picks which
 * of a character's operations to handle next, and CompletedCreditRecovery decides from confirmed
 * and newer records whether a waiting credit has already landed. ClearRewardPlan and CoinSplit
 * divide clear coins with integer arithmetic in ordinal character order, so equal inputs give
 * equal results.
 */
using System;
using System.Text;

namespace Beyond.Core
{
    /// <summary>
    /// The kind and state are string-coded. Authorize and Apply change both this record and the
    /// account, and Matches compares it against a stored copy.
    /// </summary>
    [Serializable]
    public sealed class CommerceOperation
    {
        /// <summary>
        /// The kind selects a debit (entry, purchase), a credit (reward, refund, bounty) or a
        /// statistic (death, bosskill); any other kind fails Valid. Inside this class the state
        /// only moves from queued to waiting; done and declined are read but never set here.
        /// </summary>
        public string id="", character="", kind="", run="", product="", source="", state="queued", epoch="";
        /// <summary>
        /// beforeBalance and revision are the account snapshot taken by Authorize. bankPart is the
        /// share moved on the balance, and carriedPart is the rest of amount.
        /// </summary>
        public long world; public long revision; public int floor, amount, bankPart, carriedPart, quantity,
            beforeBalance; public bool confirmed, resetSuperseded;

        /// <summary>
        /// MemberwiseClone copies every field, and all of them are strings or value types, so the
        /// copy shares no mutable state with the original.
        /// </summary>
        public CommerceOperation CopyForEnvelope() { return (CommerceOperation)MemberwiseClone(); }

        public bool IsDebit { get { return kind == "entry" || kind == "purchase"; } }

        public bool IsCredit { get { return kind == "reward" || kind == "refund" || kind == "bounty"; } }
        public bool IsStatistic { get { return kind == "death" || kind == "bosskill"; } }
        public bool EpochBound { get { return kind == "reward" || kind == "bounty" || kind == "death"
                || kind == "bosskill"; } }
        /// <summary>
        /// Operations that are not epoch-bound always pass. An epoch-bound operation with an epoch
        /// must match the account's epoch; one with no epoch passes only while account.fullReset is
        /// false.
        /// </summary>
        public bool AcceptsEpoch(CharacterAccount account) { return !EpochBound ? true : epoch.Length
                != 0 ? epoch == account.epoch : !account.fullReset; }
        /// <summary>
        /// Statistics leave the balance unchanged. Example: beforeBalance 300 and a purchase of 500
        /// authorised with bankPart 300 gives AfterBalance 0.
        /// </summary>
        public int AfterBalance { get { return beforeBalance+(IsDebit ? -bankPart : IsCredit ? bankPart : 0); } }

        /// <summary>
        /// The bounds hold in every state. The split rules bind only once the state has left
        /// queued: bankPart + carriedPart == amount, no carried part on rewards or bounties, and
        /// AfterBalance within 0..1000000000. A purchase whose source is "anvil:" or "runechest:"
        /// followed by its own id may have a quantity of 10000; every other operation is capped at
        /// 9999.
        /// </summary>
        public bool Valid { get {
            Guid g; return Guid.TryParseExact(id,"N",out g) && !string.IsNullOrEmpty(character) && character.Length <= 32 &&
                (IsDebit || IsCredit || IsStatistic) &&
                (state == "queued" || state == "waiting" || state == "done" || state == "declined") &&
                floor >= 0 && floor <= 20 && amount >= 0 && amount <= 1000000 &&
                bankPart >= 0 && carriedPart >= 0 && bankPart <= amount && carriedPart <= amount && quantity >= 0 &&
                quantity <= (kind == "purchase" && (source=="anvil:"+id || source=="runechest:"+id)
                    ? 10000 : 9999) &&
                product != null && product.Length <= 128 && source != null &&
                source.Length <= 100 && run != null && (run.Length == 0 ||
                Guid.TryParseExact(run,"N",out g)) && epoch != null && (epoch.Length == 0 ||
                Guid.TryParseExact(epoch,"N",out g)) && beforeBalance >= 0 && beforeBalance <= 1000000000 &&
                revision >= 0 && revision < long.MaxValue - 1 && (kind != "purchase" || (product.Length > 0 &&
                quantity > 0)) && (!IsStatistic || (amount == 0 && bankPart == 0 && carriedPart == 0)) &&
                (state=="queued" || IsStatistic || bankPart + carriedPart == amount) &&
                (kind!="reward" && kind!="bounty" || state=="queued" || carriedPart == 0) &&
                (state == "queued" || (AfterBalance >= 0 && AfterBalance <= 1000000000)); } }

        /// <summary>
        /// Needs a valid queued operation, a valid account, an accepted epoch and an account
        /// revision below long.MaxValue - 2, which leaves room for Apply's increment. Example: with
        /// balance 300, a purchase of 500 gets bankPart 300 and carriedPart 200; with balance 800
        /// it gets 500 and 0.
        /// </summary>
        public bool Authorize(CharacterAccount account)
        {
            if (state != "queued" || !Valid || !account.Valid || !AcceptsEpoch(account) ||
                account.revision >= long.MaxValue - 2) return false;
            // Debits draw on the account balance first; whatever it cannot cover
            // is taken from the carried amount.
            if (IsDebit) { bankPart=Math.Min(account.balance,amount); carriedPart=amount-bankPart; }
            // Rewards and bounties are entirely banked.
            else if (kind=="reward" || kind=="bounty") { bankPart=amount; carriedPart=0; }
            // A credit may not lift the balance past 1000000000. The sum is taken in long so it
            // cannot wrap before the comparison. A refund keeps whatever bankPart and carriedPart
            // it already holds.
            if (IsCredit && (long)account.balance + bankPart > 1000000000L) return false;
            // Apply later demands exactly this snapshot from the account. Returning Valid
            // re-checks the operation under waiting rules, which now include the split and
            // AfterBalance bounds.
            beforeBalance=account.balance; revision=account.revision; state="waiting"; return Valid;
        }

        /// <summary>
        /// Commits only if the account still has the balance and revision recorded by Authorize. A
        /// second Apply of the same operation, or one after any other change to the account,
        /// therefore returns false. Apply does not change the state.
        /// </summary>
        public bool Apply(CharacterAccount account)
        {
            if (!Valid || state != "waiting" || !account.Valid || !AcceptsEpoch(account) ||
                account.balance != beforeBalance || account.revision != revision) return false;
            if ((kind=="death" && account.deaths==long.MaxValue) ||
                (kind=="bosskill" && account.bossKills==long.MaxValue)) return false;
            // Example: balance 300, a credit with bankPart 50 and revision 4 ends at balance 350
            // and revision 5.
            account.balance=AfterBalance; account.revision++;
            if(kind=="death") account.deaths++; if(kind=="bosskill") account.bossKills++;
            return true;
        }

        /// <summary>
        /// Compares identity, split and snapshot fields but not state, confirmed or
        /// resetSuperseded, so a record still matches its own copy after being marked done.
        /// </summary>
        public bool Matches(CommerceOperation other)
        {
            return id==other.id && character==other.character && world==other.world && kind==other.kind && run==other.run &&
                floor==other.floor && amount==other.amount && bankPart==other.bankPart &&
                carriedPart==other.carriedPart && product==other.product && quantity==other.quantity &&
                source==other.source && beforeBalance==other.beforeBalance && revision==other.revision &&
                epoch==other.epoch;
        }
    }

    public static class CommerceReconciliation
    {
        /// <summary>
        /// Scans in list order, skipping other characters and reset-superseded records. A done but
        /// unconfirmed record wins at once; otherwise the first waiting record wins, then the first
        /// queued one, else null. Example: [queued A, waiting B, done-unconfirmed C] returns C;
        /// without C it returns B.
        /// </summary>
        public static CommerceOperation Select(System.Collections.Generic.IReadOnlyList<CommerceOperation> operations,
            string character)
        {
            CommerceOperation waiting=null,queued=null;
            for(int i=0,n=operations.Count;i<n;i++) { var o=operations[i];
                if(o.character!=character || o.resetSuperseded) continue;
                if(o.state=="done" && !o.confirmed) return o;
                if(o.state=="waiting"){ if(waiting==null) waiting=o; }
                else if(o.state=="queued" && queued==null) queued=o; }
            return waiting ?? queued;
        }

        /// <summary>
        /// True exactly when Select would return a record for this character, that is, when any
        /// non-superseded record is queued, waiting, or done but unconfirmed.
        /// </summary>
        public static bool IsBusy(System.Collections.Generic.IReadOnlyList<CommerceOperation> operations, string character)
        {
            for(int i=0,n=operations.Count;i<n;i++) { var o=operations[i];
                if(o.character==character && !o.resetSuperseded && (o.state=="queued" || o.state=="waiting"
                    || (o.state=="done" && !o.confirmed))) return true; }
            return false;
        }
    }

    /// <summary>
    /// Proves that a waiting credit was already completed and applied: a matching
    /// confirmed record exists, a newer completed record follows it for the same
    /// world, character and epoch, and the checkpointed account revision lies
    /// past that newer record.
    /// </summary>
    public static class CompletedCreditRecovery
    {
        /// <summary>
        /// Only a waiting credit that is fully banked, has no product or quantity, carries an epoch
        /// and names a nonzero world can be recovered.
        /// </summary>
        public static bool Eligible(CommerceOperation intent)
        {
            return intent.Valid && intent.state == "waiting" && intent.IsCredit &&
                intent.bankPart==intent.amount && intent.carriedPart==0 && intent.product.Length==0 &&
                intent.quantity==0 && intent.epoch.Length!=0 && intent.world!=0;
        }

        /// <summary>
        /// Example: if newer.revision is 7 and account.revision is 8, newer was the last change
        /// applied, so the balance must equal newer.AfterBalance. At account revision 9 or higher
        /// the balance is not compared.
        /// </summary>
        public static bool Proven(CommerceOperation intent, CommerceOperation confirmed,
            CommerceOperation newer, CharacterAccount account, bool checkpointed)
        {
            return Eligible(intent) && confirmed.Valid && confirmed.state=="done" && confirmed.confirmed &&
                confirmed.Matches(intent) && newer.Valid && newer.state=="done" && newer.id!=intent.id &&
                newer.world==intent.world && newer.character==intent.character && newer.epoch==intent.epoch &&
                newer.revision>intent.revision && account.Valid && account.schema==2 &&
                checkpointed && account.epoch==intent.epoch && account.revision>newer.revision &&
                (account.revision!=newer.revision+1 || account.balance==newer.AfterBalance);
        }

        /// <summary>
        /// The proof must hold for both the saved and the current head and account,
        /// and the current state may never be behind or differ from the saved one
        /// at the same revision.
        /// </summary>
        public static bool Retained(CommerceOperation intent, CommerceOperation confirmed,
            CommerceOperation savedHead, CharacterAccount savedAccount,
            CommerceOperation currentHead, CharacterAccount currentAccount, bool checkpointed)
        {
            // The saved pair is always checked as checkpointed; only the current pair uses the
            // caller's flag.
            return Proven(intent,confirmed,savedHead,savedAccount,true) &&
                Proven(intent,confirmed,currentHead,currentAccount,checkpointed) &&
                currentHead.revision>=savedHead.revision && currentAccount.revision>=savedAccount.revision &&
                (currentHead.revision!=savedHead.revision || currentHead.Matches(savedHead)) &&
                (currentAccount.revision!=savedAccount.revision || currentAccount.balance==savedAccount.balance);
        }
    }

    /// <summary>
    /// Final-clear ledger. Computes paid-fee returns and character coin shares
    /// in integer arithmetic, ordered by ordinal character identity.
    /// </summary>
    public sealed class ClearRewardPlan
    {
        public const int MaximumCoins = 1000000;
        public int GrossCoins { get; private set; }
        public int PaidFee { get; private set; }
        public int TotalCoins { get { return System.Linq.Enumerable.Sum(Shares,s=>s.Coins); } }
        public System.Collections.Generic.IReadOnlyList<ClearRewardShare> Shares { get; private set; }

        private ClearRewardPlan(int grossCoins,int paidFee,System.Collections.Generic.IList<ClearRewardShare> shares)
        { GrossCoins=grossCoins; PaidFee=paidFee; Shares=new System.Collections.ObjectModel
                .ReadOnlyCollection<ClearRewardShare>(shares); }

        /// <summary>
        /// Example: gross 101, fee 0 and survivors c, a, b give each 33 with remainder 2, so a gets
        /// 34, b 34 and c 33. With gross 100, fee 10 and payer a, the pool is 90 and each survivor
        /// gets 30; a also gets its fee of 10 back.
        /// </summary>
        public static ClearRewardPlan Create(int grossCoins,int paidFee,string payer,
            System.Collections.Generic.IEnumerable<string> livingSurvivors)
        {
            if(grossCoins<0 || grossCoins>MaximumCoins) throw new ArgumentOutOfRangeException("grossCoins");
            if(paidFee<0 || paidFee>MaximumCoins) throw new ArgumentOutOfRangeException("paidFee");
            if(!ValidCharacter(payer)) throw new ArgumentException("Invalid original payer identity.","payer");
            if(livingSurvivors==null) throw new ArgumentNullException("livingSurvivors");
            // Taking 17 is enough to detect an oversized roster without enumerating the whole
            // sequence. The accepted roster has 1 to 16 unique identities of 1 to 32 characters.
            string[] roster=System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Take(livingSurvivors,17));
            if(roster.Length==0 || roster.Length>16 || System.Linq.Enumerable.Any(roster,
                c=>!ValidCharacter(c)) || System.Linq.Enumerable.Count(System.Linq.Enumerable.Distinct(roster,
                    StringComparer.Ordinal))!=roster.Length)
                throw new ArgumentException("Clear survivors must be unique bounded character identities.",
                    "livingSurvivors");
            Array.Sort(roster,System.StringComparer.Ordinal);
            // The paid entry fee goes back to the payer; only the remainder is
            // split among the survivors.
            int pool=Math.Max(0,grossCoins-paidFee), each=pool/roster.Length, remainder=pool%roster.Length;
            var list=new System.Collections.Generic.List<ClearRewardShare>(roster.Length+1);
            for(int i=0;i<roster.Length;i++)
                list.Add(new ClearRewardShare(roster[i],roster[i]==payer ? paidFee : 0,each+(i<remainder?1:0)));
            // A payer outside the roster still gets a share holding only the returned fee. A zero
            // fee adds no such share.
            if(paidFee>0 && !System.Linq.Enumerable.Contains(roster,payer,System.StringComparer.Ordinal))
                list.Add(new ClearRewardShare(payer,paidFee,0));
            // Re-sorting puts that extra payer share in ordinal order as well.
            list.Sort((a,b)=>StringComparer.Ordinal.Compare(a.Character,b.Character));
            return new ClearRewardPlan(grossCoins,paidFee,list); }

        /// <summary>
        /// Create validates the inputs and supplies the sorted recipients; the filter drops the
        /// fee-only share of a payer outside the roster. The payer's fee is capped at grossCoins.
        /// With openerOnly, only the payer receives gross minus that fee. Example: gross 100, fee
        /// 30 and three survivors including the payer give the payer fee 30 and 70 coins. Without
        /// openerOnly, 70 is split as 24, 23, 23 in ordinal order.
        /// </summary>
        internal static ClearRewardPlan CreateRestricted(int grossCoins,int paidFee,string payer,
            System.Collections.Generic.IEnumerable<string> livingSurvivors,bool openerOnly)
        {
            if(livingSurvivors==null) throw new ArgumentNullException("livingSurvivors");
            // Truncating at 17 here too means Create still sees a 17th entry and rejects it.
            string[] roster=System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Take(livingSurvivors,
                17));
            string[] recipients=System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(
                Create(grossCoins,paidFee,payer,roster).Shares,
                s=>s.Character!=payer || System.Linq.Enumerable.Contains(roster,payer,System.StringComparer.Ordinal)),
                s=>s.Character));
            int pool=openerOnly ? 0 : Math.Max(0,grossCoins-paidFee);
            var shares=new System.Collections.Generic.List<ClearRewardShare>(recipients.Length);
            for(int i=0;i<recipients.Length;i++)
            { bool isPayer=recipients[i]==payer; int fee=isPayer ? Math.Min(grossCoins,paidFee) : 0;
              int coins=openerOnly ? (isPayer ? Math.Max(0,grossCoins-fee) : 0) :
                pool/recipients.Length+(i<pool%recipients.Length?1:0);
              shares.Add(new ClearRewardShare(recipients[i],fee,coins)); }
            return new ClearRewardPlan(grossCoins,paidFee,shares);
        }

        /// <summary>
        /// Every eligible character receives the full gross; for the payer part of
        /// it is counted as the returned fee.
        /// </summary>
        internal static ClearRewardPlan CreateFull(int grossCoins,int paidFee,string payer,
            System.Collections.Generic.IEnumerable<string> eligible)
        {
            if(eligible==null) throw new ArgumentNullException("eligible");
            string[] roster=System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Take(eligible,17));
            // Filtering to roster members drops a payer outside the roster. Example: gross 100,
            // fee 30 gives the payer fee 30 and 70 coins and every other character 100. Gross 20
            // with fee 30 gives the payer fee 20 and 0 coins.
            var shares=System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(
                Create(grossCoins,paidFee,payer,roster).Shares,s=>System.Linq.Enumerable.Contains(roster,s.Character,
                System.StringComparer.Ordinal)),s=>{int fee=s.Character==payer?Math.Min(grossCoins,paidFee):0;
                    return new ClearRewardShare(s.Character,fee,grossCoins-fee);}));
            return new ClearRewardPlan(grossCoins,paidFee,shares);
        }

        /// <summary>The payer receives the full gross including the returned fee;
        /// every other eligible character receives the profit.</summary>
        internal static ClearRewardPlan CreateProfit(int grossCoins,int paidFee,
            string payer,System.Collections.Generic.IEnumerable<string> eligible)
        { ClearRewardPlan plan=CreateFull(grossCoins,paidFee,payer,eligible);
          // Profit is gross minus fee, floored at 0. Example: gross 100, fee 30 gives the payer
          // fee 30 and 70 coins and everyone else 70; with gross 20 everyone else gets 0.
          int profit=Math.Max(0,grossCoins-paidFee);
          var shares=System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(plan.Shares,
              s=>{int fee=s.Character==payer?Math.Min(grossCoins,paidFee):0;
                  return new ClearRewardShare(s.Character,fee,s.Character==payer?grossCoins-fee:profit);}));
          return new ClearRewardPlan(grossCoins,paidFee,shares); }

        /// <summary>
        /// Hashes the prefixed run and character with SHA-256 and keeps the first 16 bytes as 32
        /// lowercase hex characters, so every host derives the same id for one character in one
        /// run. The run must parse as a 32-digit GUID without separators.
        /// </summary>
        public static string TransactionId(string run,string character)
        {
            Guid parsed; if(!Guid.TryParseExact(run,"N",out parsed))
                throw new ArgumentException("Invalid clear run identity.","run");
            if(!ValidCharacter(character)) throw new ArgumentException("Invalid clear character identity.",
                "character");
            using(var sha=System.Security.Cryptography.SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(
                    "beyond-clear-v1|"+run+"|"+character)),0,16).Replace("-","").ToLowerInvariant();
        }

        /// <summary>
        /// This is the same 1 to 32 character bound that CommerceOperation.Valid applies to its
        /// character.
        /// </summary>
        private static bool ValidCharacter(string character)
        { return !string.IsNullOrEmpty(character) && character.Length<=32; }
    }

    /// <summary>
    /// Divides a clear pool across surviving party members. Division is integer
    /// and remainders are assigned in ordinal survivor-id order, so every host
    /// with the same roster produces identical coin data regardless of dictionary
    /// enumeration order. Duplicate identities are rejected rather than silently
    /// combined, because they would otherwise erase their own remainder share.
    /// </summary>
    public static class CoinSplit
    {
        /// <summary>
        /// Unlike ClearRewardPlan.Create, this enumerates every survivor with no count cap and also
        /// rejects whitespace-only IDs. Example: pool 10 with c, a, b sorts to a, b, c with each 3
        /// and remainder 1, giving a 4, b 3 and c 3.
        /// </summary>
        public static System.Collections.Generic.IReadOnlyDictionary<string,int> Divide(int pool,
            System.Collections.Generic.IEnumerable<string> survivors)
        {
            if(pool<0) throw new ArgumentOutOfRangeException("pool");
            if(survivors==null) throw new ArgumentNullException("survivors");
            string[] ids=System.Linq.Enumerable.ToArray(survivors);
            if(ids.Length==0 || System.Linq.Enumerable.Any(ids,string.IsNullOrWhiteSpace))
                throw new ArgumentException("At least one valid survivor ID is required.","survivors");
            if(System.Linq.Enumerable.Count(System.Linq.Enumerable.Distinct(ids,StringComparer.Ordinal))!=ids.Length)
                throw new ArgumentException("Survivor IDs must be unique.","survivors");
            Array.Sort(ids,StringComparer.Ordinal);
            var result=new System.Collections.Generic.Dictionary<string,int>(StringComparer.Ordinal);
            int each=pool/ids.Length,remainder=pool%ids.Length;
            for(int i=0;i<ids.Length;i++) result.Add(ids[i],each+(i<remainder?1:0));
            return new System.Collections.ObjectModel.ReadOnlyDictionary<string,int>(result);
        }
    }
}
