/*
 * Checks that a chest state change matches exactly one native pickup of a single item from one
 * batch. The bag must gain one trailing entry with a stack of 1 while every earlier entry stays
 * the same. Apart from the batch list, the after state must equal the before state. It must also
 * equal the current state once revision and receipts are taken from after. Then either one batch
 * drops its count by one, or exactly one batch of count 1 is removed. Any exception counts as
 * failure.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json;

namespace Beyond.Plugin.Integration {
    internal static class PrivateRunicWithdrawalProof {
        internal const string Resolution = "native-pickup-withdrawal-v1";
        private const int MaximumBagItems = 4096;

        internal static bool Proves(PrivateRunicChestState before, PrivateRunicChestState after,
            PrivateRunicChestState current, string batchPayload, IReadOnlyList<string> beforeBag,
            IReadOnlyList<string> afterBag, string normalizedReceived) {
            try {
            if(before==null || after==null || current==null || string.IsNullOrEmpty(batchPayload)
               || !BoundedBag(beforeBag) || !BoundedBag(afterBag)
               || afterBag.Count!=beforeBag.Count+1 || normalizedReceived!="1|"+batchPayload
               || !afterBag[afterBag.Count-1].StartsWith("1|", StringComparison.Ordinal)) return false;
            for(int i=0;i<beforeBag.Count;i++) if(!string.Equals(beforeBag[i], afterBag[i], StringComparison.Ordinal)) return false;
            var afterData=after.Write();
            var revisionNeutral=current.Copy(); revisionNeutral.revision=after.revision;
            revisionNeutral.receipts=new Dictionary<string,string>(after.receipts,StringComparer.Ordinal);
            if(revisionNeutral.Write()!=afterData) return false;
            // Only batches may differ between before and after; any other field change fails here.
            var ledgerNeutral=before.Copy(); ledgerNeutral.batches=after.Copy().batches;
            if(ledgerNeutral.Write()!=afterData) return false;

            var beforeRows=new string[before.batches.Count];
            var afterRows=new string[after.batches.Count];
            for(int i=0;i<beforeRows.Length;i++) beforeRows[i]=Row(before.batches[i]);
            for(int i=0;i<afterRows.Length;i++) afterRows[i]=Row(after.batches[i]);
            if(beforeRows.Length==afterRows.Length) {
                int changed=-1;
                for(int i=0;i<beforeRows.Length;i++) if(beforeRows[i]!=afterRows[i]) { if(changed>=0) return false; changed=i; }
                // A decrement must leave at least 1, so count 5 must become 4; a batch of 1 has to
                // be removed instead.
                if(changed<0 || !Candidate(before.batches[changed], batchPayload) || before.batches[changed].count<=1L) return false;
                var expected=before.Copy().batches[changed]; expected.count-=1L;
                return Row(expected)==afterRows[changed];
            }
            if(beforeRows.Length!=afterRows.Length+1) return false;
            // alreadyPrefix[i] holds when all rows before i match, and remainderSuffix[i] when
            // every later row matches the after row shifted by one; both together mean removing
            // row i turns before into after. With before A,B,B and after A,B, indices 1 and 2 both
            // qualify, so a removable B counts twice and the proof fails as ambiguous.
            var alreadyPrefix=new bool[beforeRows.Length];
            var remainderSuffix=new bool[beforeRows.Length];
            alreadyPrefix[0]=true;
            remainderSuffix[beforeRows.Length-1]=true;
            for(int i=1;i<beforeRows.Length;i++) alreadyPrefix[i]=alreadyPrefix[i-1] && beforeRows[i-1]==afterRows[i-1];
            for(int i=beforeRows.Length-2;i>=0;i--) remainderSuffix[i]=remainderSuffix[i+1] && beforeRows[i+1]==afterRows[i];
            int removed=0;
            for(int index=0; index<beforeRows.Length; index++) {
                if(!alreadyPrefix[index] || !remainderSuffix[index]) continue;
                var batch=before.batches[index];
                if(batch.count==1 && Candidate(batch, batchPayload)) removed++;
            }
            return removed==1;
            } catch(Exception) {return false;}
        }

        private static bool Candidate(PrivateRunicChestState.Batch batch, string payload) {
            // A candidate holds exactly the payload and no extra data.
            return batch.item==payload && (batch.extra?.Count??0)<=0;
        }
        /// <summary>
        /// Batches are compared by their compact JSON text, so any difference in a serialized field
        /// counts.
        /// </summary>
        private static string Row(PrivateRunicChestState.Batch batch) {return JsonConvert.SerializeObject(batch, Formatting.None);}

        /// <summary>
        /// Caps the bag at 4096 entries and a total text length. Each entry must start with a
        /// canonical positive stack number of 1 to 5 digits, then a separator and a non-empty
        /// payload. "007|x" fails because the number written back reads "7".
        /// </summary>
        private static bool BoundedBag(IReadOnlyList<string> bag) {
            if(bag==null || bag.Count>MaximumBagItems) return false;
            long total=0;
            foreach(var item in bag) {
                if(item==null || item.Length>349534) return false;
                var separator=item.IndexOf('|');
                if(separator<1 || separator>5 || separator==item.Length-1 || !ushort.TryParse(item.Substring(0,separator),NumberStyles.None,CultureInfo.InvariantCulture,out var stack) || stack==0
                   || stack.ToString(CultureInfo.InvariantCulture)!=item.Substring(0,separator)) return false;
                total+=item.Length;
                if(total>2097152) return false;
            }
            return true;
        }
    }
}
