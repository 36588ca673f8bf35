/*
 * Holds one pending entry payment, with a deadline 25 seconds and a first retry 2 seconds after
 * the given start time. Callers pass the current time into every check. NaN, infinite or negative
 * times count as expired. The owner match needs the peer, the character and a non-empty lease. The
 * payment match also needs an unexpired state, the same transaction and the same floor.
 */
namespace Beyond.Core;
using System;public sealed class EntryPaymentState
{
 public const double TimeoutSeconds=25,RetrySeconds=2; public EntryPaymentState(long peer,string character,string transaction,string lease,int floor,int slot,double startedAt){if(double.IsNaN(startedAt)||double.IsInfinity(startedAt)||startedAt<0)throw new ArgumentOutOfRangeException(nameof(startedAt));Peer=peer;Character=character;Transaction=transaction;Lease=lease;Floor=floor;Slot=slot;Deadline=startedAt+TimeoutSeconds;NextRetryAt=startedAt+RetrySeconds;}
 public long Peer{get;}public string Character{get;}public string Transaction{get;}public string Lease{get;}public int Floor{get;}public int Slot{get;}public double Deadline{get;}public double NextRetryAt{get;private set;}
 /// <summary>
 /// An empty expected value never matches, so a state with no character accepts no payer.
 /// </summary>
 public bool Expired(double now)=>double.IsNaN(now)||double.IsInfinity(now)||now<0||now>=Deadline; public static bool PayerMatches(string expected,string actual)=>!string.IsNullOrEmpty(expected)&&string.Equals(expected,actual,StringComparison.Ordinal);
 public bool MatchesOwner(long peer,string character,string lease)=>peer==Peer&&PayerMatches(Character,character)&&!string.IsNullOrEmpty(Lease)&&string.Equals(Lease,lease,StringComparison.Ordinal);
 public bool MatchesPayment(long peer,string character,string transaction,int floor,double now)=>!Expired(now)&&peer==Peer&&PayerMatches(Character,character)&&!string.IsNullOrEmpty(Transaction)&&string.Equals(Transaction,transaction,StringComparison.Ordinal)&&floor==Floor;
 /// <summary>
 /// Each successful retry moves the next allowed one 2 seconds past now, so calls in between return
 /// false.
 /// </summary>
 public bool TryRetry(double now){if(Expired(now)||now<NextRetryAt)return false;NextRetryAt=now+RetrySeconds;return true;}
}
