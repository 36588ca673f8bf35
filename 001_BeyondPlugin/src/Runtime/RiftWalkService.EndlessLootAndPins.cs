/*
 * Works out which layout and encounter plan a rift actor's loot comes from, and manages the
 * protected rooms and combat-room retirement of endless rift sessions. TryActorLootPlan reads the
 * run, hash and logical room stored on the actor. For a non-negative room, the endless path tries
 * frozen combat state first, then a per-run loot cache, then regeneration from the admission plan.
 * Every candidate must match the actor's content hash. The retirement methods work in small steps:
 * they return false either when retirement is refused or when one step was done and more remains.
 */
using BepInEx.Logging;
using Beyond.Core;
using Beyond.Plugin.World;
using Jotunn.Extensions;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Beyond.Plugin.Runtime;
internal sealed partial class RiftWalkService : IDisposable
{
    /// <summary>
    /// A missing logical-room key reads as -1, so actors without one go to the non-endless
    /// TryLootPlan.
    /// </summary>
    internal bool TryActorLootPlan(ZDO actor,out RiftPlan layout,out RiftEncounterPlan encounters)
    {
        var run=actor.GetString("mellarel.beyond.rift.run","");var hash=actor.GetString("mellarel.beyond.rift.hash","");
        var room=actor.GetLong("mellarel.beyond.rift.logical-room",-1);
        if(room>=0)return TryEndlessLootPlan(run,hash,room,out layout,out encounters,actor);
        return TryLootPlan(run,hash,room,out layout,out encounters);
    }
    private bool TryEndlessLootPlan(string run,string hash,long logicalRoom,out RiftPlan? layout,out RiftEncounterPlan? encounters,ZDO? nativeActor=null)
    {
        layout=null;encounters=null;
        // Room ids that the stream planner cannot decode into a checkpoint and stage are rejected
        // outright.
        if(!EndlessRiftStreamPlanner.TryDecode(logicalRoom,out _,out _))return false;
        // If this run's combat state already froze this room with the same content hash, its
        // frozen layout and encounters are returned unchanged.
        if(_streamCombats.TryGetValue(run,out var combat)&&combat.Rooms.TryGetValue(logicalRoom,out var known)&&known.Frozen.Encounters.ContentHash==hash){layout=known.Frozen.Layout;encounters=known.Frozen.Encounters;return true;}
        RiftPlan? plan=null;
        // A per-run admission plan wins. The local admission plan is used only for the current run
        // and only when it is endless.
        if(_streamAdmissionPlans.TryGetValue(run,out var target))plan=target;
        else if(run==_run&&_admissionPlan is{IsEndless:true})plan=_admissionPlan;
        if(plan is null)return false;
        // By operator precedence, the local scene counts only for the current run, while any
        // retained stream with the same run and room also qualifies.
        var scene=run==_run&&_endlessLocal?.HasRoom(logicalRoom)==true||_retainedStreams.Any(r=>r.Run==run&&r.Scene.HasRoom(logicalRoom));
        // Without a scene, loot is still allowed for a native actor that passes every check. It
        // must be valid and rift-owned, be the same instance ZDOMan holds for its uid, have an
        // owner, and carry this exact run, hash and room. It must also belong to the current
        // endless run whose admission hash equals the plan's, and have safe support at its
        // position.
        var protectedSource=nativeActor!=null&&nativeActor.IsValid()&&RiftCreatures.Owned(nativeActor)&&ZDOMan.instance?.GetZDO(nativeActor.m_uid)==nativeActor&&nativeActor.GetOwner()!=0L&&nativeActor.GetString("mellarel.beyond.rift.run","")==run&&nativeActor.GetString("mellarel.beyond.rift.hash","")==hash&&nativeActor.GetLong("mellarel.beyond.rift.logical-room",-1)==logicalRoom&&run==_run&&_admissionPlan is{IsEndless:true}&&_admissionPlan.ContentHash==plan.ContentHash&&(_endlessLocal?.HasSafeActorSupport(nativeActor.GetPosition(),new HashSet<long>())??false);
        if(!(scene||protectedSource))return false;
        if(_streamLootCache.TryGetValue((run,logicalRoom),out var cachedStream))
        {
            // A cached selection keeps its creature and boss choice; it is never re-rolled.
            if(cachedStream.Encounters.ContentHash!=hash||protectedSource&&!MatchesEndlessLootActor(nativeActor!,cachedStream))return false;
            layout=cachedStream.Layout;encounters=cachedStream.Encounters;return true;
        }
        // The room is rebuilt deterministically from the plan's request and the room the planner
        // derives from the endless seed and logical room.
        var stream=RiftStreamEncounterSelector.Generate(plan.Request,EndlessRiftStreamPlanner.GetRoom(plan.EndlessSeed,logicalRoom));
        if(stream.Encounters.ContentHash!=hash||protectedSource&&!MatchesEndlessLootActor(nativeActor!,stream))return false;
        // Entries from other runs are dropped first, so the cache only ever holds one run. Once
        // 128 rooms are stored, further rooms are still returned but no longer cached.
        foreach(var k in _streamLootCache.Keys.Where(k=>k.Run!=run).ToArray())_streamLootCache.Remove(k);
        if(_streamLootCache.Count<128)_streamLootCache[(run,logicalRoom)]=stream;
        layout=stream.Layout;encounters=stream.Encounters;return true;
    }
    private static bool MatchesEndlessLootActor(ZDO native,RiftStreamEncounter frozen)
    {
        // The actor's slot must index the frozen actor list, name that same slot, and have a
        // prefab hash equal to the one for the frozen creature.
        var slot=native.GetInt("mellarel.beyond.rift.actor",-1);
        if(slot<0||slot>=frozen.Encounters.Actors.Count)return false;
        var actor=frozen.Encounters.Actors[slot];
        if(actor.Slot!=slot||native.GetPrefab()!=RiftCreatures.PrefabFor(actor.Creature).GetStableHashCode())return false;
        // When a required count is set, the room must decode to a checkpoint whose ordinal modulo
        // 10 is 9, at stage 0 or 1. For example, checkpoint 19 passes and checkpoint 20 fails. The
        // actor must also carry that checkpoint and a selection epoch above zero.
        if(frozen.Encounters.RequiredCount>0)
        {
            if(!EndlessRiftStreamPlanner.TryDecode(frozen.RoomId,out var checkpoint,out var stage)||
                checkpoint%10!=9||stage>1)return false;
            if(native.GetLong("mellarel.beyond.rift.checkpoint",-1L)!=checkpoint||native.GetLong("mellarel.beyond.rift.selection-epoch",0L)<=0L)return false;
        }
        return true;
    }
    internal string WalkStatus()
    {
        // Each line is also logged at info level. Only sessions with an endless stream are listed,
        // ordered by slot.
        var lines=new List<string>{Status};
        foreach(var session in _sessions.Values.OrderBy(s=>s.Slot))
            if(session.Endless?.Stream!=null)lines.Add("Rift stream state "+EndlessDiagnosticStatus(session));
        if(_endlessLocal!=null)lines.Add("Rift client state run="+_run+" phase="+_phase+" owned="+_endlessOwned+" generation="+
            _endlessGeneration+" walk="+_endlessWalkGeneration+" epoch="+_endlessBossEpoch+" window="+
            (_endlessWindow?.FirstSpine)+".."+(_endlessWindow?.LastSpine)+" hash="+_endlessWindow?.ContentHash+
            " pending="+_endlessPendingWindow?.streamGeneration+" front="+_endlessFront+" back="+_endlessBack+
            " drop="+_endlessDrop+"/"+_endlessDropGeneration+" authorized="+_endlessDropAuthorized+
            " status="+L.English(_endlessStatus)+" support={"+_endlessLocal.ReadinessStatus+"}");
        foreach(var line in lines)_log.LogInfo(line);
        return string.Join("\n",lines);
    }
    private string EndlessDiagnosticStatus(Session s)
    {
        var e=s.Endless!;var scene=e.Stream!;
        var occupants=EndlessOccupants(s,out var pending);
        var members=string.Join(",",s.Members.Values.Select(m=>m.Peer+":"+m.Phase+":"+m.EndlessGeneration+"/"+m.EndlessBossEpoch
            +":drop="+m.EndlessDropGeneration+"/"+m.EndlessDropReady+"/"+m.EndlessRemoved));
        var choices=string.Join(",",GetEndlessBossChoices(s).Select(c=>c.RoomId+":"+c.Epoch+":"+c.Cleared));
        // Stays "unpaid" for unpaid sessions. Otherwise it counts non-zero rooms whose combat
        // sequence is missing, or neither retired nor navigation-prepared, and shows the status of
        // the first four.
        var nav="unpaid";
        if(s.Paid)
        {
            if(!_streamCombats.TryGetValue(s.Run,out var combat))nav="missing-combat-state";
            else
            {
                var renderable=scene.Plan.Rooms.Where(r=>r.Id!=0&&(!combat.Rooms.TryGetValue(r.Id,out var sequence)||!sequence.Retired&&!sequence.Director.NavigationPrepared)).ToArray();
                nav="pending="+renderable.Length+" first=["+
                    string.Join(",",renderable.Take(4).Select(r=>r.Id+":"+(combat.Rooms.TryGetValue(r.Id,out var sequence)?sequence.Director.NavigationStatus:"missing-director")))+"]";
            }
        }
        return "run="+s.Run+" seed="+e.Seed+" generation="+e.Generation+" walk="+e.WalkGeneration+"/"+e.WalkBossEpoch
            +" epoch="+GetEndlessBossSelectionEpoch(s)
            +" window="+e.Window?.FirstSpine+".."+e.Window?.LastSpine+" hash="+e.Window?.ContentHash
            +" scene="+scene.Plan.FirstSpine+".."+scene.Plan.LastSpine+" wanted="+e.WantedFirst+".."+e.WantedLast
            +" planning="+(e.Planning?.Status.ToString()??"none")+" completed="+e.CompletedBoss+" front="+e.Forward+
            " minimum="+e.MinimumSpine+" pendingTransfer="+pending+" members=["+members+"] choices=["+choices+
            "] pins=["+string.Join(",",e.Pins.OrderBy(id=>id))+"] drop="+e.DropId+"/"+e.DropStage+"/"+e.DropGeneration+
            " dropWait="+e.DropWait+" stall="+e.StallReason+" windowStall="+e.WindowStall+" status="+L.English(e.Status)+" support={"+scene.ReadinessStatus+"}"+
            " occupied=["+string.Join(";",occupants.Distinct().Select(scene.RoomDoorStatus))+"] navigation=["+nav+"]";
    }
    /// <summary>
    /// Allows at most 64 distinct pinned rooms. At that limit, an already pinned room can still be
    /// updated, but a new room or a negative id throws.
    /// </summary>
    private void RecordEndlessPin(Session s,long room,string reason,string rejection)
    {
        var e=s.Endless!;
        if(room<0||e.Pins.Count>=64&&!e.Pins.Contains(room))
            throw new InvalidOperationException("Rift protected-room reasons exceed the retained room bound.");
        if(reason.Length==0)reason="Protected contents could not be verified.";
        // Reasons are cut to 256 characters. A warning is logged only for a new room or a changed
        // reason, so repeated identical rejections stay quiet.
        if(reason.Length>256)reason=reason[..256];
        bool firstRejection=!e.PinReasons.TryGetValue(room,out var previous) || previous!=reason;
        e.Pins.Add(room);
        e.PinReasons[room]=reason;
        // The status is rebuilt from the lowest pinned room, and NextState is reset to 0.
        e.Status=EndlessPinStatus(e);e.NextState=0;
        if(firstRejection)
        {
            if(rejection.Length>384)rejection=rejection[..384];
            _log.LogWarning("Rift protected room retained run="+s.Run+" room="+room+" label="+EndlessRoomLabel(room)+" reason="+reason+" rejection="+(rejection.Length>0?rejection:"no object classification available"));
        }
    }
    private static string EndlessPinStatus(EndlessSession e)
    {
        // Min needs at least one pin; here it is only reached after RecordEndlessPin has added
        // one. A 200-character reason becomes 157 characters plus "...", 160 in total. With 3 pins
        // the message adds "Other protected paths: 2."
        var room=e.Pins.Min();
        string reason=e.PinReasons.TryGetValue(room,out var r)?r:"Protected contents are being checked.";
        if(reason.Length>160)reason=reason[..157]+"...";
        return "Return path near "+EndlessRoomLabel(room)+" retained: "+reason+(e.Pins.Count>1?" Other protected paths: "+(e.Pins.Count-1)+".":"");
    }
    /// <summary>
    /// With no combat state for the run, retirement is allowed. It is refused while any sibling
    /// room's spine is at or past the next boss after CompletedBoss, while a sibling boss
    /// candidate's checkpoint is unfinished, or while a pending boss result lies in a sibling.
    /// </summary>
    private bool CanRetireEndlessCombatRoom(Session s,long id,out string reason)
    {
        reason="";
        if(!_streamCombats.TryGetValue(s.Run,out var combat))return true;
        var spine=EndlessRiftStreamPlanner.TravelSpineOrdinal(id);
        var siblings=new HashSet<long>(EndlessSiblingRooms(id));
        var rooms=combat.Rooms.Where(pair=>siblings.Contains(pair.Key)).ToArray();
        if(spine>=EndlessCheckpointPolicy.NextBoss(s.Endless.CompletedBoss)||rooms.Any(pair=>pair.Value.Descriptor.IsBossCandidate&&pair.Value.Descriptor.CheckpointOrdinal>s.Endless.CompletedBoss))
        {reason="An unfinished checkpoint retains its actor support.";return false;}
        if(combat.Pending!=null&&siblings.Contains(combat.Pending.Frozen.RoomId))
        {reason="An unsettled boss result retains its actor support.";return false;}
        return true;
    }
    private bool RetireEndlessCombatRoom(Session s,long id)
    {if(!CanRetireEndlessCombatRoom(s,id,out _))return false;
        if(!_streamCombats.TryGetValue(s.Run,out var combat))return true;
        var siblings=new HashSet<long>(EndlessSiblingRooms(id));
        // Only the first unretired sibling is detached per call. If more remain, false is returned
        // so a later call can continue.
        var unreachable=combat.Rooms.Where(pair=>siblings.Contains(pair.Key)&&!pair.Value.Retired).ToArray();
        if(unreachable.Length!=0)
        {
            var pair=unreachable[0];
            if(!DetachEndlessActorSupport(s,combat,pair.Key,pair.Value))return false;
            if(unreachable.Length>1)return false;
        }
        // Any native actor still inside the room footprint is culled from the first sequence
        // holding one, drawing on the run's shared NativeRetirementBudget. The call then returns
        // false, so it returns true only once the footprint is empty.
        var room=EndlessRoomFootprint(s,id);
        foreach(var sequence in combat.Rooms.Values)
            if(sequence.Director.HasNativeActorIn(p=>RiftWalkContent.Contains(room,p.x,p.y,p.z)))
            {sequence.Director.CullActorsIn(p=>RiftWalkContent.Contains(room,p.x,p.y,p.z),ref combat.NativeRetirementBudget);return false;}
        return true;
    }
    private void ForgetEndlessCombatRoom(Session s,long id)
    {
        // Only rooms that are retired and whose actor state is settled are forgotten. Their
        // journal is closed as completed and their director metadata released before removal.
        if(!_streamCombats.TryGetValue(s.Run,out var combat)||!combat.Rooms.TryGetValue(id,out var sequence)||!sequence.Retired||!sequence.Director.ActorStateSettled)return;
        // Retain a pending boss room and an unfinished boss candidate for result handling.
        if(combat.Pending?.Frozen.RoomId==id)return;
        if(sequence.Descriptor.IsBossCandidate&&sequence.Descriptor.CheckpointOrdinal>s.Endless.CompletedBoss)return;
        sequence.Journal.RetireCompleted();
        sequence.Director.ReleaseMetadata();
        combat.Rooms.Remove(id);
    }
    /// <summary>
    /// Retires and removes one room per call, in dictionary order. It returns true only when no
    /// rooms are left, and false if the director refused or rooms remain.
    /// </summary>
    private bool RetireEndlessCombat(Session s)
    {if(!_streamCombats.TryGetValue(s.Run,out var combat)||combat.Rooms.Count==0)return true;var pair=combat.Rooms.First();if(!pair.Value.Director.Retire(true))return false;pair.Value.Journal.Dispose();combat.Rooms.Remove(pair.Key);return combat.Rooms.Count==0;}
    /// <summary>
    /// Disposes every room journal and drops the run's whole combat state without retiring the
    /// directors.
    /// </summary>
    private void DisposeEndlessCombat(Session s)
    {if(!_streamCombats.TryGetValue(s.Run,out var combat))return;foreach(var sequence in combat.Rooms.Values)sequence.Journal.Dispose();_streamCombats.Remove(s.Run);}
}
