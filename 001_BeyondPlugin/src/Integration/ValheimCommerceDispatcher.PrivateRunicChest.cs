/*
 * Checks private runic chest purchases: it recognizes operations by a prefixed source, gates
 * client capability and journal schema, and computes totals in long arithmetic so results past the
 * caps are rejected rather than wrapped.
 */
using System; using Beyond.Core;
namespace Beyond.Plugin.Integration {
 internal static class PrivateRunicChestPurchasePolicy {
 internal const string RequestKind="buyrunechest",Prefix="runechest:"; internal const int MaximumSets=100,MaximumQuantity=10000,MaximumTotal=1000000,MaximumReceipts=16384,JournalSchema=14;
 /// <summary>
 /// A journal holding direct purchases passes only at exactly the current schema; schema 13 passes
 /// only without them.
 /// </summary>
 internal static bool AcceptsClient(int capability)=>capability==1; internal static bool AcceptsJournal(int schema,bool hasDirect)=>schema>=1 && schema<=JournalSchema && (!hasDirect || schema>=JournalSchema);
 internal static string Source(string id)=>Prefix+id; internal static bool IsCandidate(CommerceOperation op)=>op.source!=null && op.source.StartsWith(Prefix,StringComparison.Ordinal);
 internal static bool IsDirect(CommerceOperation op)=>op.Valid && op.kind=="purchase" && op.source==Source(op.id);
 /// <summary>
 /// Example: 100 sets of packet 101 give 10100, above MaximumQuantity, so this returns false with
 /// both outputs zero.
 /// </summary>
 internal static bool Totals(int sets,int packet,int price,out int quantity,out int total){quantity=total=0; if(sets<1 || sets>MaximumSets || packet<1 || price<1)return false; long a=(long)sets*packet,b=(long)sets*price; if(a>MaximumQuantity || b>MaximumTotal)return false; quantity=(int)a; total=(int)b; return true;}
 /// <summary>
 /// Quantity 30, packet 10 and price 5 imply 3 sets, so total must be 15.
 /// </summary>
 internal static bool Matches(int quantity,int total,int packet,int price)=>packet>0 && quantity>0 && quantity%packet==0 && Totals(quantity/packet,packet,price,out int q,out int t) && quantity==q && total==t;
 }
}
