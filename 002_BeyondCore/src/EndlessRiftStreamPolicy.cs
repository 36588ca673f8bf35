/*
 * Decides movement and streaming rules for the endless rift's room graph, using room ids that
 * EndlessRiftStreamPlanner decodes. EdgePassable allows a step only between listed neighbours, and
 * it closes a step that leaves a checkpoint room through its boss exit unless a matching boss
 * choice is cleared. GraphDistance runs a bounded breadth-first search over passable steps.
 * CanAdvance uses that distance to keep a moving member within three steps of every other member.
 * TryWindow turns the occupied and retained rooms into a spine range and asks the planner to
 * generate it.
 */
namespace Beyond.Core;
using System; using System.Collections.Generic;

public static class EndlessRiftStreamPolicy
{
    /// <summary>
    /// A release request authorizes removing the dropped room. A later plain drop request for the
    /// same room and generation keeps an authorization already given; any other request leaves the
    /// room sealed but not authorized for removal.
    /// </summary>
    public static bool RetirementReleaseAuthorized(long currentDrop,long currentGeneration,bool currentAuthorized,long requestedDrop,long requestedGeneration,bool release)=>
        release || (currentAuthorized && currentDrop==requestedDrop && currentGeneration==requestedGeneration);
    /// <summary>
    /// True only when firstSpine is within the spine cap, the room decodes, and the room's travel
    /// ordinal is strictly below firstSpine; for example, ordinal 5 with firstSpine 7 is behind the
    /// window.
    /// </summary>
    public static bool CombatOriginBehindWindow(long roomId,long firstSpine)=>firstSpine>=0 && firstSpine<=(long.MaxValue-4)/4 && EndlessRiftStreamPlanner.TryDecode(roomId,out _,out _)&&EndlessRiftStreamPlanner.TravelSpineOrdinal(roomId)<firstSpine;
    public static bool EdgePassable(long a,long b,IReadOnlyList<EndlessBossChoice>? choices=null)
    {
        // An id that does not decode returns false before the choices are checked, so a bad choice
        // list only throws for decodable pairs.
        if(!EndlessRiftStreamPlanner.TryDecode(a,out var first,out var firstKind)||!EndlessRiftStreamPlanner.TryDecode(b,out var second,out var secondKind))return false;
        ValidateChoices(choices);
        // Adjacency is taken only from a's neighbour list, so the test depends on which end is
        // passed first.
        var allowed=false;foreach(var n in EndlessRiftStreamPlanner.Neighbours(a))if(n==b){allowed=true;break;}if(!allowed)return false;
        var endpoint=-1L;var checkpoint=-1L;
        // A step is gated when one end decodes to a value ending in 9 with kind 0 or 1 and the
        // other end is that room's boss exit; if both ends qualify, the first end wins.
        if(first%10==9&&(firstKind is 0 or 1)&&EndlessRiftStreamPlanner.BossExitNeighbour(a)==b){endpoint=a;checkpoint=first;}
        else if(second%10==9&&(secondKind is 0 or 1)&&EndlessRiftStreamPlanner.BossExitNeighbour(b)==a){endpoint=b;checkpoint=second;}
        if(endpoint<0)return true;
        // The first choice with this checkpoint decides the gate: it must be cleared and name this
        // endpoint room; with no matching choice or a null list, a gated step stays closed.
        if(choices!=null)foreach(var choice in choices)if(choice.Checkpoint==checkpoint)return choice.Cleared&&choice.RoomId==endpoint;
        return false;
    }
    public static long GraphDistance(long a,long b,IReadOnlyList<EndlessBossChoice>? choices=null)
    {
        // Ids that do not decode throw rather than return a distance, and rooms whose travel
        // ordinals differ by more than 64 count as unreachable without any search.
        if(!EndlessRiftStreamPlanner.TryDecode(a,out _,out _)||!EndlessRiftStreamPlanner.TryDecode(b,out _,out _))throw new ArgumentOutOfRangeException();ValidateChoices(choices);if(a==b)return 0;if(Math.Abs(EndlessRiftStreamPlanner.TravelSpineOrdinal(a)-EndlessRiftStreamPlanner.TravelSpineOrdinal(b))>64)return long.MaxValue;
        // The search stays within the union of both return ranges, padded by two spines: ranges
        // 10–14 and 12–15 give bounds 8 to 17.
        EndlessRiftStreamPlanner.ReturnSpineRange(a,out var aFirst,out var aLast);EndlessRiftStreamPlanner.ReturnSpineRange(b,out var bFirst,out var bLast);var firstBound=Math.Max(0,Math.Min(aFirst,bFirst)-2);var lastBound=Math.Min((long.MaxValue-4)/4,Math.Max(aLast,bLast)+2);
        var seen=new HashSet<long>{a};var queue=new Queue<(long Id,int Distance)>();queue.Enqueue((a,0));
        while(queue.Count>0)
        {
            // Rooms at depth 64 are not expanded, so no distance above 64 is ever reported.
            var current=queue.Dequeue();if(current.Distance==64)continue;
            foreach(var next in EndlessRiftStreamPlanner.Neighbours(current.Id))
            {
                var spine=next/4;if(spine<firstBound||spine>lastBound)continue;if(!EdgePassable(current.Id,next,choices))continue;
                // Marking a room seen before checking it as the target means its first discovery
                // is kept, which breadth-first order makes the shortest; more than 512 seen rooms
                // ends the search as unreachable.
                if(!seen.Add(next))continue; if(next==b)return current.Distance+1; if(seen.Count>512)return long.MaxValue; queue.Enqueue((next,current.Distance+1));
            }
        }
        return long.MaxValue;
    }
    public static bool CanAdvance(IEnumerable<long> otherOccupiedIds,long candidateId,out string reason,IReadOnlyList<EndlessBossChoice>? choices=null)
    {
        if(!EndlessRiftStreamPlanner.TryDecode(candidateId,out _,out _)){reason="Unknown destination room.";return false;}
        // An empty list of other members always allows the move; more than 16 members, an
        // undecodable member id, or an unreachable member (long.MaxValue) refuses it.
        var others=0;foreach(var id in otherOccupiedIds){if(++others>16||!EndlessRiftStreamPlanner.TryDecode(id,out _,out _)){reason="Invalid Endless party room evidence.";return false;}if(GraphDistance(id,candidateId,choices)>3){reason="Regroup: stay within three connected rooms of the party.";return false;}}
        reason=string.Empty;return true;
    }
    public static bool TryWindow(uint seed,IEnumerable<long> occupiedIds,IEnumerable<long>? pinnedIds,out EndlessRiftStreamPlan? plan,out string reason,long minimumSpine=0)
    {
        plan=null; var first=long.MaxValue; var last=-1L; var firstReturn=long.MaxValue; var lastReturn=-1L; var count=0;
        if(minimumSpine<0||minimumSpine>(long.MaxValue-4)/4){reason="Invalid retired-room frontier.";return false;}
        foreach(var id in occupiedIds)
        {
            if(++count>16||!EndlessRiftStreamPlanner.TryDecode(id,out _,out var kind)){reason="Invalid Endless party room evidence.";return false;}
            EndlessRiftStreamPlanner.ReturnSpineRange(id,out var oldestReturn,out var newestReturn);
            // A room whose own spine (id/4) or oldest return spine lies below the retired frontier
            // cannot anchor a window.
            if(id/4<minimumSpine||oldestReturn<minimumSpine){reason="Earlier rooms have safely retired. Follow the supported route onward or use Escape.";return false;}
            var ordinal=EndlessRiftStreamPlanner.TravelSpineOrdinal(id);
            first=Math.Min(first,ordinal);last=Math.Max(last,ordinal);firstReturn=Math.Min(firstReturn,oldestReturn);lastReturn=Math.Max(lastReturn,newestReturn);
        }
        if(count==0){reason="No living room occupant anchors Endless streaming.";return false;}
        // Three spines of slack behind the party, never below the frontier; the cap check comes
        // before adding three ahead so the addition cannot overflow.
        first=Math.Max(minimumSpine,first-3);
        if(last>((long.MaxValue-4)/4)-3){reason="Endless room counter reached its safe limit. Use the outdoor escape.";return false;}last+=3;
        // The window also covers every occupied room's return range.
        first=Math.Min(first,firstReturn); last=Math.Max(last,lastReturn);
        count=0;if(pinnedIds!=null)foreach(var id in pinnedIds)
        {
            // Retained rooms add only their return ranges, not their travel ordinals, and at most
            // 64 are accepted.
            if(++count>64||!EndlessRiftStreamPlanner.TryDecode(id,out _,out _)){reason="Invalid retained Endless room evidence.";return false;}
            EndlessRiftStreamPlanner.ReturnSpineRange(id,out var oldestReturn,out var newestReturn);
            if(id/4<minimumSpine||oldestReturn<minimumSpine){reason="Retired-room property evidence needs recovery; forward construction is retained.";return false;}
            first=Math.Min(first,oldestReturn);last=Math.Max(last,newestReturn);
        }
        // At most 16 spines fit: one member at ordinal 10 with returns 9–10 gives spines 7 to 13.
        if(last-first>=16){reason="Collect belongings or regroup: retained return paths fill the Endless room budget.";return false;}
        // An out-of-range error from the planner is reported as the same safe-limit message.
        try{plan=EndlessRiftStreamPlanner.Generate(seed,first,last);reason=string.Empty;return true;}catch(ArgumentOutOfRangeException){reason="Endless room counter reached its safe limit. Use the outdoor escape.";return false;}
    }

    /// <summary>
    /// A null list means no choices. More than 8 entries, a null entry or a repeated checkpoint
    /// throws, and the pairwise scan stays small at that size.
    /// </summary>
    static void ValidateChoices(IReadOnlyList<EndlessBossChoice>? choices)
    {
        if(choices==null)return;if(choices.Count>8)throw new ArgumentOutOfRangeException(nameof(choices));
        for(var i=0;i<choices.Count;i++){if(choices[i]==null)throw new ArgumentException("Missing Endless boss choice.",nameof(choices));for(var j=0;j<i;j++)if(choices[i].Checkpoint==choices[j].Checkpoint)throw new ArgumentException("Duplicate Endless boss checkpoint.",nameof(choices));}
    }
}
