/*
 * Holds the limits and checks for direct private-anvil purchases. Totals derives quantity and
 * price from a set count. Matches re-derives them to check a recorded pair. The source helpers
 * mark an operation as an anvil purchase by the prefix plus its id.
 */
using System;
using Beyond.Core;

namespace Beyond.Plugin.Integration {
    /// Pure private-anvil purchase and server-journal invariants.
    internal static class PrivateAnvilPurchasePolicy {
        internal const string RequestKind = "buyanvil";
        internal const string Prefix = "anvil:";
        internal const int MaximumSets = 100;
        internal const int MaximumQuantity = 10000;
        internal const int MaximumTotal = 1000000;
        internal const int MaximumReceipts = 16384;
        internal const int JournalSchema = 6;
        internal static bool AcceptsClient(int capability) { return capability == 1; }
        internal static bool AcceptsJournal(int schema,bool hasDirect) {
            // Schemas 1 to 14 are accepted, but a journal holding a direct purchase needs schema 6
            // or later.
            return schema>=1&&schema<=14&&(!hasDirect||schema>=JournalSchema);
        }
        internal static string Source(string id) { return Prefix+id; }
        internal static bool IsCandidate(CommerceOperation op) {
            return op.source!=null && op.source.StartsWith(Prefix,StringComparison.Ordinal);
        }
        internal static bool IsDirect(CommerceOperation op) {
            return op.Valid && op.kind=="purchase" && op.source==Source(op.id);
        }
        internal static bool Totals(int sets,int packet,int price,out int quantity,out int total) {
            quantity=total=0;
            if(sets<1||sets>MaximumSets||packet<1||price<1) return false;
            // Products are formed in long so they cannot wrap before the caps are checked. For
            // example, 100 sets of packet 101 give 10100, above 10000, and fail.
            long qty=(long)sets*packet,amount=(long)sets*price;
            if(qty>MaximumQuantity||amount>MaximumTotal) return false;
            quantity=(int)qty; total=(int)amount;
            return true;
        }
        internal static bool Matches(int quantity,int total,int packet,int price) {
            // Example: quantity 30, packet 10 and price 5 give 3 sets, so total must be 15.
            return packet>0&&quantity>0&&quantity%packet==0&&
                   Totals(quantity/packet,packet,price,out var tested,out var tested_total) &&
                   quantity==tested&&total==tested_total;
        }
    }
}
