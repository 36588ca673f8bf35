/*
 * Global chat rules. GlobalChatPolicy strips text to a plain form and picks the room to join.
 * GlobalChatReceiveGuard rate-limits each sender with a token bucket and blocks the sender after a
 * burst or repeated invalid messages. GlobalChatRoomGuard remembers avoided rooms for a cooldown,
 * up to a fixed count. Times are caller-supplied seconds, and NaN, infinite or negative times are
 * refused.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace Beyond.Core
{
 public static class GlobalChatPolicy{
  public const int TextLimit=300,NameLimit=32,CacheLimit=100,RoomCapacity=250;
  public static string Plain(string value,int maximum)
  {
   // Counts kept characters, with a surrogate pair counting as one, and stops at maximum. It drops
   // lone surrogates, control and format characters, and angle brackets, and turns other
   // whitespace into a space. It trims after counting, so "a\tb<c>" becomes "a bc".
   if(string.IsNullOrEmpty(value)||maximum<=0)return "";var builder=new System.Text.StringBuilder(Math.Min(maximum,value.Length));int count=0;for(int i=0;i<value.Length&&count<maximum;i++)
   { char character=value[i]; if(char.IsHighSurrogate(character)){if(i+1<value.Length&&char.IsLowSurrogate(value[i+1]))builder.Append(character).Append(value[++i]);else continue;count++;continue;}if(char.IsLowSurrogate(value[i]))continue;
    if(char.IsWhiteSpace(character)&&character!=' '){builder.Append(' ');count++;}else if(!char.IsControl(character)&&char.GetUnicodeCategory(character)!=System.Globalization.UnicodeCategory.Format
     &&character!='<'&&character!='>'){builder.Append(character);count++;}}
   return builder.ToString().Trim();
  }
  /// <summary>
  /// Text is valid only if it is already plain. Any tab, bracket or edge space makes Plain change
  /// it.
  /// </summary>
  public static bool ValidText(string value)=> !string.IsNullOrWhiteSpace(value)&&value.Length<=TextLimit*2&&Plain(value,TextLimit)==value;
  public readonly struct Room
  { public Room(ulong id,int members,int capacity)=>(Id,Members,Capacity)=(id,members,capacity);
   public ulong Id{get;}public int Members{get;}public int Capacity{get;}
  }
  /// <summary>
  /// With no current room (0), this picks the lowest-id room that is not full, has full capacity
  /// and has at least one member. Otherwise it moves only to a lower id that fits sourceMembers
  /// plus 10 spare. For example, current 50 with 5 members can move to room 20 holding 230, since
  /// 235 ≤ 240.
  /// </summary>
  public static ulong SelectRoom(IEnumerable<Room> rooms,ulong current,int sourceMembers)
  {
   ulong best=current;
   foreach(var room in rooms)
    if(room.Id!=0&&room.Capacity==RoomCapacity&&room.Members>=1&&room.Members<room.Capacity
     &&(current==0||(room.Id<current&&room.Members+sourceMembers<=room.Capacity-10))&&(best==0||room.Id<best))best=room.Id;
   return best;
  }
 }
 public sealed class GlobalChatReceiveGuard
 {
  public const int SenderLimit=250,BurstLimit=6,InvalidLimit=3;
  public const double TokensPerSecond=3d,BackoffSeconds=10d,InvalidWindowSeconds=10d;
  sealed class SenderState
  { internal double RefilledAt,BlockedUntil,InvalidWindowAt; internal int InvalidCount;
    internal double Tokens=BurstLimit; internal SenderState(double now)=>RefilledAt=now;
  }
  readonly Dictionary<ulong,SenderState> _senders=new Dictionary<ulong,SenderState>(SenderLimit);
  readonly List<ulong> _removed=new List<ulong>(SenderLimit);
  public int SenderCount=>_senders.Count;
  /// <summary>
  /// New senders start with 6 tokens and are refused once 250 are tracked. Tokens refill at 3 per
  /// second, capped at 6. Six messages at t=0 pass, and the seventh blocks the sender until t=10.
  /// </summary>
  public bool CanReceive(ulong sender,double now)
  {
   if(sender==0||!ValidTime(now))return false; if(!_senders.TryGetValue(sender,out var state))
   { if(_senders.Count>=SenderLimit)return false; _senders.Add(sender,state=new SenderState(now)); }
   if(now<state.RefilledAt||now<state.BlockedUntil)return false;
   // A non-zero BlockedUntil here means a block has just ended, so the bucket restarts full.
   if(state.BlockedUntil>0){state.BlockedUntil=0;state.Tokens=BurstLimit;state.InvalidCount=0;state.RefilledAt=now;}
   state.Tokens=Math.Min(BurstLimit,state.Tokens+(now-state.RefilledAt)*TokensPerSecond);state.RefilledAt=now;
   if(state.Tokens<1){Backoff(state,now);return false;}state.Tokens--;return true;
  }
  public void Invalid(ulong sender,double now)
  {
   if(!ValidTime(now)||!_senders.TryGetValue(sender,out var state)||now<state.RefilledAt||now<state.BlockedUntil)return;
   // The window opens at the first invalid message. Invalid messages at 0, 4 and 9 trigger a
   // backoff. At 0, 4 and 12, the count restarts at 12.
   if(state.InvalidCount==0||now-state.InvalidWindowAt>=InvalidWindowSeconds){state.InvalidWindowAt=now;state.InvalidCount=0;}
   if(++state.InvalidCount>=InvalidLimit)Backoff(state,now);
  }
  static void Backoff(SenderState state,double now){state.BlockedUntil=now+BackoffSeconds;state.RefilledAt=now;state.Tokens=0;state.InvalidCount=0;}
  public void Retain(ISet<ulong> members)
  {
   if(members==null)throw new ArgumentNullException(nameof(members));
   // Keys are gathered first because removing from a dictionary during enumeration throws.
   _removed.Clear(); foreach(ulong sender in _senders.Keys)if(!members.Contains(sender))_removed.Add(sender);
   foreach(ulong sender in _removed)_senders.Remove(sender); _removed.Clear();
  }
  public void Clear(){_senders.Clear();_removed.Clear();}
  static bool ValidTime(double now)=>now>=0&&!double.IsNaN(now)&&!double.IsInfinity(now);
 }
 public sealed class GlobalChatRoomGuard
 {
  public const int Capacity=256; public const double CooldownSeconds=300;
  readonly Dictionary<ulong,double> _until=new Dictionary<ulong,double>();readonly List<ulong> _expired=new List<ulong>(Capacity);
  public int Count=>_until.Count;
  public bool Allowed(ulong room,double now){if(room==0||!ValidTime(now))return false;Expire(now);return !_until.ContainsKey(room);}
  /// <summary>
  /// A room that is new when 256 are held evicts the entry with the earliest expiry, with ties
  /// going to the lower id. Re-avoiding a room resets its 300-second cooldown.
  /// </summary>
  public void Avoid(ulong room,double now)
  { if(room==0||!ValidTime(now))return;Expire(now);if(!_until.ContainsKey(room)&&_until.Count>=Capacity)
    { ulong oldestRoom=0;double oldest=double.MaxValue;foreach(var avoided in _until)if(avoided.Value<oldest||(avoided.Value==oldest&&avoided.Key<oldestRoom))
      { oldestRoom=avoided.Key;oldest=avoided.Value;}if(oldestRoom!=0)_until.Remove(oldestRoom);}
    _until[room]=now+CooldownSeconds;
  }
  /// <summary>
  /// Expiry is inclusive: an entry whose time equals now is removed.
  /// </summary>
  void Expire(double now){_expired.Clear();foreach(var kv in _until)if(kv.Value<=now)_expired.Add(kv.Key);foreach(ulong room in _expired)_until.Remove(room);}
  static bool ValidTime(double value)=>value>=0&&!double.IsNaN(value)&&!double.IsInfinity(value)&&value<=double.MaxValue;
 }
}
