/*
 * Holds one pending layout preparation for a peer and character. It has a deadline 120 seconds
 * after start. Confirm marks the client ready only when the peer, character and identity all
 * match.
 */
using System;
namespace Beyond.Core
{
 public sealed class LayoutPreparationState
 {
  public LayoutPreparationState(PreparationIdentity identity,long peer,string character,string lease,
   string transaction,double startedAt)
  {
   // The start time must be finite and non-negative, which keeps Deadline finite.
   if(double.IsNaN(startedAt)||double.IsInfinity(startedAt)||startedAt<0)
    throw new ArgumentOutOfRangeException(nameof(startedAt));
   Identity=identity;Peer=peer;Character=character;Lease=lease;Transaction=transaction;
   Deadline=startedAt+120d;
  }
  public PreparationIdentity Identity{get;}
  public long Peer{get;}
  public string Character{get;}
  public string Lease{get;}
  public string Transaction{get;}
  public double Deadline{get;}
  public bool ClientReady{get;private set;}
  /// <summary>
  /// The deadline is inclusive, so a start at 10 is expired from 130 onward.
  /// </summary>
  public bool Expired(double now)=>now>=Deadline;
  public bool Matches(long peer,string character,string token,string run,int floor,int slot)
   =>peer==Peer&&string.Equals(character,Character,StringComparison.Ordinal)
    &&Identity.Matches(token,run,floor,slot);
  public bool MatchesLease(string lease)=>string.Equals(Lease,lease,StringComparison.Ordinal);
  public bool Confirm(long peer,string character,string token,string run,int floor,int slot)
  {
   // A mismatch leaves ClientReady unchanged. Once set, ClientReady is never cleared.
   if(!Matches(peer,character,token,run,floor,slot))return false;
   ClientReady=true;return true;
  }
 }
}
