/*
 * Lays out the endless walking stream without storing it: each room id packs a spine ordinal and a
 * kind, and a room's cell, neighbours, sockets, role and template are recomputed from the seed and
 * id alone. Ordinals ending in 4 carry a two-room branch. Ordinals from x5 to the next x0 form a
 * boss route, with a parallel side path whose checkpoint and checkpoint-2 rooms swap places.
 * Generate gathers up to 16 ordinals and links neighbours inside them, TryRestore rebuilds a
 * window and compares hashes, and ScreenNeighbourhood collects rooms physically near one room.
 */
namespace Beyond.Core;

using System; using System.Collections.Generic; using System.Globalization; using System.Linq; using System.Threading;
public static class EndlessRiftStreamPlanner
{
    /// <summary>
    /// Ids are ordinal * 4 + kind: 0 spine, 1 branch entry or boss side room, 2 branch end. For
    /// example, ordinal 14 gives 56, 57 and 58. The cap keeps id + 3 within long.
    /// </summary>
    public static long SpineId(long ordinal)=> ordinal is < 0 or > (long.MaxValue-4)/4 ? throw new ArgumentOutOfRangeException(nameof(ordinal)) : checked(ordinal*4);
    /// <summary>
    /// Decodes first, then reports whether the id names a room. Kind 1 needs a branch or boss
    /// route, kind 2 needs a branch, and kind 3 is never valid.
    /// </summary>
    public static bool TryDecode(long id,out long ordinal,out int kind)
    { ordinal=id/4; kind=(int)(id%4); return id>=0 && ordinal<=(long.MaxValue-4)/4 && (kind==0 || (kind==1 && (HasBranch(ordinal) || TryBossRoute(ordinal,out _,out _,out _))) || (kind==2 && HasBranch(ordinal))); }
    public static EndlessRiftStreamRoom GetRoom(uint seed,long id)=>CreateRoom(seed,id,0);
    /// <summary>
    /// The anchor takes index 0 and only its direct neighbours are linked to it. Other rooms within
    /// 15 travel ordinals whose cells lie within 3 of the anchor on both axes are added unlinked.
    /// The plan's chapter argument is the room id.
    /// </summary>
    public static RiftPlan ScreenNeighbourhood(uint seed,RiftRequest request,long roomId)
    {
        if(request==null)throw new ArgumentNullException(nameof(request));
        var anchor=CreateRoom(seed,roomId,0);
        var rooms=new List<RiftRoom>{anchor.Layout};
        var ids=new HashSet<long>{roomId};
        var links=new List<RiftLink>();
        foreach(var neighbour in Neighbours(roomId))
        { var index=rooms.Count; rooms.Add(CreateRoom(seed,neighbour,index).Layout); ids.Add(neighbour); links.Add(new(0,index)); }
        var travel=TravelSpineOrdinal(roomId);
        for(var ordinal=Math.Max(0,travel-15);ordinal<=Math.Min((long.MaxValue-4)/4,travel+15);ordinal++)
            for(var kind=0;kind<=2;kind++)
            {
                var candidate=SpineId(ordinal)+kind; EndlessRiftStreamRoom built;
                if(ids.Contains(candidate)||!TryDecode(candidate,out _,out _)) continue;
                built=CreateRoom(seed,candidate,rooms.Count);
                if(Math.Abs(built.Layout.X-anchor.Layout.X)<=3&&Math.Abs(built.Layout.Z-anchor.Layout.Z)<=3){ids.Add(candidate);rooms.Add(built.Layout);}
            }
        if(rooms.Count>64)throw new InvalidOperationException("Immutable Rift screen context exceeds its descriptor bound.");
        return new(request,rooms.ToArray(),links.ToArray(),rooms.Count,seed,roomId,true);
    }
    public static EndlessRiftStreamPlan Generate(uint seed,long firstSpine,long lastSpine,CancellationToken cancellation=default)
    {
        // At most 16 ordinals: 20 to 35 is accepted, 20 to 36 throws.
        if(firstSpine<0 || lastSpine<firstSpine || lastSpine>(long.MaxValue-4)/4 || lastSpine-firstSpine>=16)throw new ArgumentOutOfRangeException(nameof(lastSpine));
        cancellation.ThrowIfCancellationRequested();
        var rooms=new List<EndlessRiftStreamRoom>();
        for(var ordinal=firstSpine;ordinal<=lastSpine;ordinal++)
        { cancellation.ThrowIfCancellationRequested(); var id=SpineId(ordinal); rooms.Add(CreateRoom(seed,id,rooms.Count)); if(HasBranch(ordinal)) rooms.Add(CreateRoom(seed,id+1,rooms.Count)); else if(TryBossRoute(ordinal,out var checkpoint,out _,out _)) rooms.Add(CreateRoom(seed,SideIdAtPhysical(ordinal,checkpoint),rooms.Count)); if(HasBranch(ordinal)) rooms.Add(CreateRoom(seed,id+2,rooms.Count)); }
        // Cells repeat every 80 ordinals, so the distinct-cell test catches any window whose rooms
        // collide.
        if(rooms.Count>64 || rooms.Select(room=>(room.Layout.X,room.Layout.Z)).Distinct().Count()!=rooms.Count) throw new InvalidOperationException("Endless walking window overlaps a live physical room or exceeds its room budget.");
        var ids=new HashSet<long>(rooms.Select(room=>room.Id));
        var links=new List<EndlessRiftStreamLink>();
        // Each link is added once, from its lower id, and only when both ends are in the window.
        foreach(var room in rooms) foreach(var neighbour in Neighbours(room.Id)) if(neighbour>room.Id&&ids.Contains(neighbour)) links.Add(new(room.Id,neighbour));
        return new(seed,firstSpine,lastSpine,rooms.ToArray(),links.OrderBy(link=>link.A).ThenBy(link=>link.B).ToArray());
    }
    /// <summary>
    /// Regenerates the window and accepts it only when its hash equals the stored one; range and
    /// layout errors become a false result with a reason.
    /// </summary>
    public static bool TryRestore(uint seed,long firstSpine,long lastSpine,string contentHash,out EndlessRiftStreamPlan plan,out string reason)
    { plan=null; if(!RiftDigest.Valid(contentHash)){reason="Invalid Endless room-window hash.";return false;} try { var restored=Generate(seed,firstSpine,lastSpine); if(restored.ContentHash!=contentHash){reason="Endless room-window content differs from its frozen identity.";return false;} plan=restored; reason=""; return true; } catch(ArgumentOutOfRangeException){reason="Endless room-window range exceeds its bounded identity.";return false;} catch(InvalidOperationException error){reason=error.Message;return false;} }
    public static IReadOnlyList<long> Neighbours(long id)
    {
        if(!TryDecode(id,out var ordinal,out var kind))throw new ArgumentOutOfRangeException(nameof(id));
        var spine=SpineId(ordinal);
        if(kind is 1 or 2)
        {
            // A branch runs spine, then kind 1, then kind 2. A side room links to the side rooms
            // at the physical positions before and after it, or to the spine at the route's ends.
            // For example, with checkpoint 9, id 29 (ordinal 7, standing at position 9) gives [33,
            // 41].
            if(!TryBossRoute(ordinal,out var checkpoint,out var first,out var last)){if(kind==1)return [spine,spine+2];return [spine+1];}
            var physical=SwapBossPosition(ordinal,checkpoint);
            return [physical==first?SpineId(first):SideIdAtPhysical(physical-1,checkpoint),physical==last?SpineId(last):SideIdAtPhysical(physical+1,checkpoint)];
        }
        // Spine neighbours are the previous and next spine, the branch entry, and the side room at
        // a route's first or last ordinal, such as 20 to 21 and 40 to 41.
        var result=new List<long>(4); if(ordinal>0)result.Add(SpineId(ordinal-1));if(ordinal<(long.MaxValue-4)/4)result.Add(SpineId(ordinal+1));if(HasBranch(ordinal))result.Add(spine+1);if(TryBossRoute(ordinal,out _,out var firstOrdinal,out var lastOrdinal)&&(ordinal==firstOrdinal||ordinal==lastOrdinal))result.Add(spine+1);
        return result;
    }
    /// <summary>
    /// Spine and side rooms on a boss route report the whole route, for example 5 to 10; other
    /// rooms report only their own ordinal.
    /// </summary>
    public static void ReturnSpineRange(long id,out long first,out long last){ if(!TryDecode(id,out var ordinal,out var kind))throw new ArgumentOutOfRangeException(nameof(id));last=first=ordinal;if((kind==0||kind==1)&&TryBossRoute(ordinal,out _,out var routeFirst,out var routeLast)){first=routeFirst;last=routeLast;} }
    /// <summary>
    /// The kind 1 room standing at physical spine position ordinal: on a boss route the side room
    /// placed there (its own ordinal may be the swapped one), else the branch entry; the spine room
    /// itself when the position has no such room, so the result is always a valid id.
    /// </summary>
    public static long ReturnSpin1Id(long ordinal){ var spine=SpineId(ordinal); return TryBossRoute(ordinal,out var checkpoint,out _,out _)?SideIdAtPhysical(ordinal,checkpoint):HasBranch(ordinal)?spine+1:spine; }
    /// <summary>The branch end (kind 2) at spine position ordinal, or the spine room itself when there is no branch.</summary>
    public static long ReturnSpin2Id(long ordinal){ var spine=SpineId(ordinal); return HasBranch(ordinal)?spine+2:spine; }
    /// <summary>
    /// Gives where a room stands along travel: side room 37 (ordinal 9) stands at 7.
    /// </summary>
    public static long TravelSpineOrdinal(long id){ if(!TryDecode(id,out var ordinal,out var kind))throw new ArgumentOutOfRangeException(nameof(id)); return kind==1&&TryBossRoute(ordinal,out var checkpoint,out _,out _)?SwapBossPosition(ordinal,checkpoint):ordinal; }
    public static long BossExitNeighbour(long candidateId)
    { if(!TryDecode(candidateId,out var ordinal,out var kind)||kind is not (0 or 1)||!TryBossRoute(ordinal,out var checkpoint,out _,out _)||ordinal!=checkpoint)throw new ArgumentOutOfRangeException(nameof(candidateId)); return kind==0?SpineId(checkpoint+1):SideIdAtPhysical(SwapBossPosition(checkpoint,checkpoint)+1,checkpoint); }
    public static bool TryBossRoute(long ordinal,out long checkpoint,out long first,out long last)
    { checkpoint=first=last=-1; if(ordinal<0||ordinal>(long.MaxValue-4)/4)return false; for(var candidate=Math.Max(9,ordinal-4);candidate<=ordinal+4;candidate++)if(candidate%10==9&&candidate<=(long.MaxValue-4)/4){var firstIt=candidate-4;var lastIt=candidate+1;
        if(lastIt<=(long.MaxValue-4)/4&&ordinal>=firstIt&&ordinal<=lastIt){checkpoint=candidate;first=firstIt;last=lastIt;return true;}}
        return false; }
    /// <summary>
    /// Swaps the checkpoint with the position two before it: for checkpoint 9, 9 becomes 7 and 7
    /// becomes 9, and the rest are unchanged.
    /// </summary>
    static long SwapBossPosition(long ordinal,long checkpoint)=>ordinal==checkpoint?checkpoint-2:ordinal==checkpoint-2?checkpoint:ordinal;
    /// <summary>
    /// The side room standing at physical position 7 under checkpoint 9 is id SpineId(9)+1 = 37.
    /// </summary>
    static long SideIdAtPhysical(long physical,long checkpoint)=>SpineId(SwapBossPosition(physical,checkpoint))+1;
    static EndlessRiftStreamRoom CreateRoom(uint seed,long id,int index)
    {
        if(!TryDecode(id,out var ordinal,out var kind))throw new ArgumentOutOfRangeException(nameof(id));
        // Sockets come from the direction to each neighbour's cell; a non-adjacent neighbour means
        // the layout math is broken, so it throws.
        var cell=Cell(ordinal,kind); var sockets=RiftSocket.None; foreach(var neighbour in Neighbours(id)){TryDecode(neighbour,out var other,out var otherKind);var p=Cell(other,otherKind);var direction=RiftRoomCatalogue.Direction(p.X-cell.X,p.Z-cell.Z);if(direction==RiftSocket.None)throw new InvalidOperationException("Endless room neighbours are not physically adjacent.");sockets|=direction;}
        // Each room draws from its own stream keyed by id, so its role and template don't depend
        // on which window builds it.
        var random=new RiftRandom(seed,"endless-rift-walking-stream-5-divergent-forks/room/"+id.ToString(CultureInfo.InvariantCulture));
        // Checkpoint-ordinal spine and side rooms become trials. The connector draw is consumed
        // only for the remaining rooms.
        var boss=kind==1&&TryBossRoute(ordinal,out _,out _,out _);var heavy=ordinal%10==9&&(kind==0||boss);var role=kind==0&&ordinal==0?RiftRoomRole.Start:heavy?RiftRoomRole.Trial:random.Next(3)==0?RiftRoomRole.Connector:RiftRoomRole.Combat;
        var options=new List<(RiftRoomTemplate Template,int Rotation)>(); foreach(var template in RiftRoomCatalogue.All)if(template.Category==RiftRoomCatalogue.Category(role)&&!template.Heavy.HasValue&&template.ReservedHalfExtent<=28&&!(template.ReservedHeadroom>80f)) for(var rotation=0;rotation<4;rotation++) if(template.Supports(sockets,rotation)) options.Add((template,rotation));
        if(options.Count==0)throw new InvalidOperationException("No compatible Endless walking room template.");
        // Arguments map kind to BranchDepth, boss-route side room to IsSideRoute, and trial to
        // IsBossCandidate.
        var selected=options[random.Next(options.Count)];return new EndlessRiftStreamRoom(id,ordinal,kind,boss,heavy,new RiftRoom(index,cell.X,cell.Z,selected.Template.Prefab,selected.Rotation,role),sockets);
    }
    static (int X,int Z) Cell(long ordinal,int kind)
    {
        // Travel neighbours derive their physical frame from the checkpoint.
        var checkpoint=-1L;var frame=Frame(kind==1&&TryBossRoute(ordinal,out checkpoint,out _,out _)?checkpoint:ordinal);
        // Side rooms at route offsets 0 to 5 sit at native (2,1), (2,2), (2,3), (3,3), (4,3),
        // (5,3), with rows scaled by Depth. Spine positions 0 to 9 take columns
        // 0,1,2,3,4,4,5,5,6,7 on rows 0,0,0,0,0,1,1,2,2,2, and branch rooms step one or two rows
        // back.
        int nativeColumn,nativeRow;
        if(kind==1&&TryBossRoute(ordinal,out _,out _,out _))
        {
            var offset=(int)(SwapBossPosition(ordinal,checkpoint)-(checkpoint-4));
            nativeColumn=2+(offset<3?0:offset-2);nativeRow=(offset<3?offset+1:3)*frame.Depth;
        }
        else {var p=frame.Position; nativeColumn=p<=4?p:p==5?4:p<=7?5:p-2;nativeRow=p<=4?0:p<=6?frame.Depth:2*frame.Depth; if(kind is 1 or 2)nativeRow-=kind*frame.Depth;}
        return (frame.X+nativeColumn*frame.AcrossX+nativeRow*frame.DownX,frame.Z+nativeColumn*frame.AcrossZ+nativeRow*frame.DownZ);
    }
    /// <summary>
    /// Shifting by 3 makes blocks of ten ordinals start at ordinals ending in 3, so a branch or a
    /// whole boss route stays in one block. Two blocks share each quarter of an 80-ordinal square,
    /// the second shifted and with Depth flipped. For example, ordinal 12 ends block 0 at (-1,-6)
    /// and ordinal 13 starts block 1 at (0,-6).
    /// </summary>
    static (int X,int Z,int AcrossX,int AcrossZ,int DownX,int DownZ,int Depth,int Position) Frame(long ordinal)
    {
        var offset=(int)((ordinal+80-3)%80);var block=offset/10;var quarter=block/2;var turn=block%2;
        var acrossX=quarter==2?-1:(quarter==0?1:0);var acrossZ=quarter==3?-1:(quarter==1?1:0);
        var downX=-acrossZ;var downZ=acrossX;const int Anchor=8;
        var originX=quarter is 0 or 3?-Anchor:Anchor;var originZ=quarter<2?-Anchor:Anchor;
        return(originX+8*turn*acrossX+2*turn*downX,originZ+8*turn*acrossZ+2*turn*downZ,acrossX,acrossZ,downX,downZ,turn==0?1:-1,offset%10);
    }
    /// <summary>
    /// True for ordinals ending in 4; these never overlap a boss route.
    /// </summary>
    static bool HasBranch(long ordinal)=>ordinal%10==4;
}
