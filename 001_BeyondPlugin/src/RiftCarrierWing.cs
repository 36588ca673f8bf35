/*
 * Manages the Interceptor children that one Carrier launches during a Rift encounter, and ties
 * every spawned record to an exact run, encounter hash, world and instance. Each service is
 * registered in a static map keyed by run and hash. Attach creates one controller record for the
 * Carrier, Tick (server only, throttled) watches the Carrier's assembly attack and acts on at most
 * one of eight child slots per call, and Observe records deaths. Consumed slots are tracked as an
 * eight-bit mask that is mirrored on the controller record, so a consumed slot is not reused.
 * Teardown goes through StepCleanup, CullMatching and Retire under a per-call budget, and Release
 * removes the service only once no controller or living child remains.
 */
using System; using System.Collections.Generic; using System.Linq; using System.Reflection;
using Beyond.Core; using UnityEngine; namespace Beyond.Plugin.World;

internal sealed class RiftCarrierWing
{
    internal const string Key="mellarel.beyond.rift.wing.";
    /// <summary>
    /// Computed once. OwnsMember and OwnedChild compare a child record's prefab against this hash.
    /// </summary>
    private static readonly int InterceptorPrefabHash=Beyond.Core.ConclaveRoster.For(Beyond.Core.ConclaveKind.Interceptor).Prefab.GetStableHashCode();
    /// <summary>
    /// Live services keyed by (run, encounter hash). The constructor refuses a second entry for the
    /// same pair, and Release and ClearWorld are the only removals.
    /// </summary>
    private static readonly Dictionary<(string,string),RiftCarrierWing> Services=new();
    /// <summary>
    /// Per-Carrier state, with arrays indexed by child slot 0..7. Mask has one bit per slot already
    /// consumed (born, skipped or stopped). Intent has a bit set between consuming a slot and
    /// finishing its birth.
    /// </summary>
    private sealed class Wing { internal RiftEncounterActor Actor; internal ZDOID Parent,Group; internal readonly ZDOID[] Children=new ZDOID[8]; internal int Mask,Intent;
        /// <summary>
        /// Missing holds the time after which an absent, non-retiring child counts as lost, and 0
        /// means not missing. PausedSequence is the assembly sequence in effect while no players
        /// were present, and that sequence is never resumed.
        /// </summary>
        internal readonly bool[] Dead=new bool[8],Retiring=new bool[8]; internal readonly double[] Missing=new double[8]; internal bool Stopped,Closing; internal string Token="";internal int Sequence=-1,PausedSequence=-1; }
    private readonly Dictionary<int,Wing> _wings=new(); private readonly string _run,_hash; private readonly int _instance,_limit; private readonly long _world;
    private readonly Action<string,object> _evidence; private readonly Action<Character,RiftEncounterActor> _configure; private readonly Func<int> _livingAdults;
    /// <summary>
    /// _birthFrame is the frame of this service's last child or adult birth. InstanceBornThisFrame
    /// reads it across services to allow one birth per frame per instance.
    /// </summary>
    private readonly bool _continuous; private double _next; private bool _stopped,_birthsStopped; private int _birthFrame=-1;
    /// <summary>
    /// Rejects identities that IsGroup and OwnedChild would refuse later: run must parse as a
    /// 32-digit "N" GUID and the hash must be 64 characters long. The living limit must be 1..100,
    /// or 1..200 for continuous encounters.
    /// </summary>
    internal RiftCarrierWing(string run,int instance,string encounterHash,int livingLimit,Action<string,object> evidence,Action<Character,RiftEncounterActor> configureChild,Func<int> livingAdults,bool continuous=false)
    { if(!Guid.TryParseExact(run,"N",out _)||encounterHash.Length!=64||instance<0||livingLimit<1||livingLimit>(continuous?200:100))throw new ArgumentException("Invalid exact Rift wing identity/budget.");
      _run=run;_instance=instance;_hash=encounterHash;_limit=livingLimit;_world=ZNet.instance.GetWorldUID();_evidence=evidence;_configure=configureChild;_livingAdults=livingAdults;_continuous=continuous;
      // Registration comes after every check, so a rejected call leaves the registry unchanged. A
      // second service for the same run and hash throws instead of replacing the first.
      if(Services.ContainsKey((run,encounterHash)))throw new InvalidOperationException("An existing exact Rift wing service cannot be replayed.");
      Services.Add((run,encounterHash),this);
    }
    /// <summary>
    /// Requires the registered Interceptor prefab to carry an Interceptor ConclaveAgent. It then
    /// adds the pursuit and flight-fairness components once, so instances that Birth spawns from
    /// this prefab carry them.
    /// </summary>
    internal static void ValidateSource()
    { var p=EnemyPrefabRegistry.Require(ConclaveRoster.For(ConclaveKind.Interceptor).Prefab); if(p.GetComponent<ConclaveAgent>()?.Kind!=ConclaveKind.Interceptor)throw new InvalidOperationException("Missing exact Rift Interceptor AI."); RiftCreatures.MeasureBody(p);
      if(p.GetComponent<BeyondEnemyPursuit>()==null)p.AddComponent<BeyondEnemyPursuit>(); if(p.GetComponent<RiftFlightFairness>()==null)p.AddComponent<RiftFlightFairness>(); }
    /// <summary>
    /// Marks each registered service stopped before dropping it, so a caller still holding one is
    /// refused in CanAdmit, Tick and Birth.
    /// </summary>
    internal static void ClearWorld() { foreach(var w in Services.Values)w._stopped=true; Services.Clear(); }
    /// <summary>
    /// Counts only children whose records exist with health above zero, unlike PopulationCount,
    /// which also counts pending slots.
    /// </summary>
    internal int LivingCount=>PopulationSamples().Count();
    /// <summary>
    /// Yields each living child after RequireChild, so a record with mismatched ownership throws
    /// during enumeration. ActiveNative is true when the child has a loaded scene instance, and
    /// Retiring also covers every child of a stopped wing.
    /// </summary>
    internal IEnumerable<(ZDOID Id,Vector3 Position,bool ActiveNative,bool Retiring)> PopulationSamples()
    { foreach(var w in _wings.Values) for(int i=0;i<8;i++){ var c=ZDOMan.instance?.GetZDO(w.Children[i]); if(c==null||c.GetFloat(ZDOVars.s_health,1f)<=0f)continue; RequireChild(w,i,c);
        yield return(c.m_uid,c.GetPosition(),ZNetScene.instance?.FindInstance(c.m_uid)!=null,w.Retiring[i]||w.Stopped); } }
    /// <summary>
    /// Projected population: living children plus, for unstopped wings, slots that may still
    /// produce a child. A slot counts if births are open and its mask bit is clear, if its Intent
    /// bit is set, or if it holds a child id not yet marked dead. A fresh wing with mask 0 counts
    /// 8.
    /// </summary>
    internal int PopulationCount { get { int n=0; foreach(var w in _wings.Values) for(int i=0;i<8;i++){ var c=ZDOMan.instance?.GetZDO(w.Children[i]); if(c!=null&&c.GetFloat(ZDOVars.s_health,1f)>0f)n++; else if(!w.Stopped&&((!_birthsStopped&&(w.Mask&1<<i)==0)||((w.Intent&(1<<i))!=0||w.Children[i]!=ZDOID.None&&!w.Dead[i]))) n++; } return n; } }
    // Count by immutable run/world/instance identity, not the spawner object. A queued spawn's actor is not
    // necessarily the parent whose Carrier owns the cap, yet it belongs to the same selected instance.
    private bool SameInstance(RiftCarrierWing other)=>other._run==_run&&other._world==_world&&other._instance==_instance;
    /// <summary>
    /// True if any service with the same run, world and instance recorded a birth in the current
    /// frame.
    /// </summary>
    private bool InstanceBornThisFrame { get { foreach(var wing in Services.Values) if(SameInstance(wing)&&wing._birthFrame==Time.frameCount)return true; return false; } }
    /// <summary>
    /// Adults and projected totals are summed over every service sharing the instance. A Carrier is
    /// refused while any such service, this one included, has cleanup pending, or while this
    /// service already holds a wing.
    /// </summary>
    internal bool CanAdmit(RiftEncounterActor parent,int livingAdults, int reservedForRequired=0)
    { if(_stopped||_birthsStopped||InstanceBornThisFrame)return false; bool adult=parent.Creature.Conclave==ConclaveKind.Carrier; int adults=0,total=0; foreach(var w in Services.Values) if(SameInstance(w)){adults+=w._livingAdults();total+=w.PopulationCount;if(adult&&!w.CleanupComplete)return false;} if(adult&&_wings.Count>0)return false;
      // Required parents may use the reserved budget, and all other parents see the limit reduced
      // by it. Example: with a limit of 20 and 3 reserved, a non-required parent is checked
      // against 17.
      return RiftCarrierWingRules.CanAdmit(_limit-(parent.Required?0:reservedForRequired),adults,total,adult,_continuous); }
    /// <summary>
    /// Stamping the frame here makes the same-frame guard also hold back child births in that
    /// frame.
    /// </summary>
    internal void RecordAdultBirth() { _birthFrame=Time.frameCount; }
    /// <summary>
    /// Non-Carrier actors are ignored. The Carrier's record must already carry this run, hash and
    /// actor slot, plus the Carrier prefab, before a controller is made.
    /// </summary>
    internal void Attach(Character parent,RiftEncounterActor actor)
    { if(actor.Creature.Conclave!=ConclaveKind.Carrier)return; if(_stopped||_wings.Count>0)throw new InvalidOperationException("A Rift admits only one finite Carrier wing.");
      var view=parent.GetComponent<ZNetView>(); if(view==null||!view.IsValid())throw new InvalidOperationException("Rift Carrier has no exact parent record."); var z=view.GetZDO();
      if(z.GetString("mellarel.beyond.rift.run","")!=_run||z.GetString("mellarel.beyond.rift.hash","")!=_hash||z.GetInt("mellarel.beyond.rift.actor",-1)!=actor.Slot||
         z.GetPrefab()!=ConclaveRoster.For(ConclaveKind.Carrier).Prefab.GetStableHashCode())throw new InvalidOperationException("Rift wing parent identity mismatch.");
      // The wing is added before the controller exists. If instantiation below throws, this
      // service keeps a wing with no controller, and that wing still blocks any further Carrier
      // admission and Attach.
      _evidence("wing-reserved",new{actor=actor.Slot,user=z.m_uid.UserID,id=z.m_uid.ID,children=8}); var wing=new Wing{Actor=actor,Parent=z.m_uid}; _wings.Add(actor.Slot,wing);
      var prefab=UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Beyond_ConclaveTestGroup".GetStableHashCode()) ?? throw new InvalidOperationException("Rift wing controller is not registered."),parent.transform.position,parent.transform.rotation);
      var d=prefab.GetComponent<ZNetView>().GetZDO(); wing.Group=d.m_uid; string token=Guid.NewGuid().ToString("N"); wing.Token=token;
      // A fresh "N" GUID gives the 32-character token that IsGroup requires. Capacity 9 covers the
      // Carrier at member0 plus the eight child slots.
      d.Set("mellarel.beyond.conclave.group.token",token); d.Set("mellarel.beyond.conclave.group.capacity",9); d.Set("mellarel.beyond.conclave.group.adults",1); d.Set("mellarel.beyond.conclave.group.member0",z.m_uid);
      d.Set("mellarel.beyond.rift.wing.world",_world); d.Set("mellarel.beyond.rift.wing.parentActor",actor.Slot); d.Set("mellarel.beyond.rift.wing.parent",z.m_uid); d.Set("mellarel.beyond.rift.run",_run); d.Set("mellarel.beyond.run",_run); d.Set("mellarel.beyond.rift.hash",_hash); d.Set("mellarel.beyond.rift.slot",_instance);
      // Back-links the Carrier to the controller at conclave slot 0. Children take slots 1..8
      // (slot+1), and OwnsMember checks this.
      z.Set("mellarel.beyond.conclave.group",d.m_uid);z.Set("mellarel.beyond.conclave.groupToken",token);z.Set("mellarel.beyond.conclave.slot",0);
      _evidence("wing-attached",new{actor=actor.Slot,user=d.m_uid.UserID,id=d.m_uid.ID,token});
    }
    /// <summary>
    /// At most one child slot is acted on per call. A birth, a skipped window or a blocked bay each
    /// return at once, which also skips the cleanup step for that call.
    /// </summary>
    internal void Tick(IReadOnlyList<(long User,Vector3 Position)> players, bool allowCleanup=true)
    { if(ZNet.instance==null||!ZNet.instance.IsServer()||ZNet.instance.GetWorldUID()!=_world)return; double now=ConclaveAgent.Now; if(now<_next)return; _next=now+.06;
      foreach(var w in _wings.Values){ var z=ZDOMan.instance.GetZDO(w.Parent); var g=ZDOMan.instance.GetZDO(w.Group);
        // A missing controller is an error only while its id is still set and the wing is live.
        if(g==null){ if(w.Group!=ZDOID.None&&!w.Stopped)throw new InvalidOperationException("A live Rift wing controller disappeared; identities retained."); continue;}
        // A missing or dead Carrier, or a stopped service, stops the wing for good, and
        // StepCleanup then tears it down.
        if(z==null||z.GetFloat(ZDOVars.s_health,1f)<=0f||_stopped)w.Stopped=true;
        if(w.Stopped)continue; if(z==null)throw new InvalidOperationException("A live Rift wing has no parent.");
        if(!Matches(g,z))throw new InvalidOperationException("Rift Carrier wing authority changed identity.");
        // Deaths are still observed after births stop, so PopulationCount keeps shrinking as
        // children die.
        Observe(w,now); if(_birthsStopped)continue;
        // With no players, the current assembly sequence is remembered and births hold. That same
        // sequence stays blocked after players return, so only a new assembly resumes launching.
        if(players.Count==0){w.PausedSequence=z.GetInt("mellarel.beyond.conclave.seq",0);continue;}
        // Births also wait out another same-instance birth this frame, and require authority over
        // the Carrier record and the Carrier performing its assembly attack.
        if(InstanceBornThisFrame||!ConclaveAgent.Authority(z)||z.GetInt("mellarel.beyond.conclave.attack",0)!=(int)ConclaveAttack.CarrierAssembles)continue;
        int sequence=z.GetInt("mellarel.beyond.conclave.seq",0);float age=ConclaveAgent.Age(z,"start",now);if(sequence==w.PausedSequence)continue;
        if(w.Sequence!=sequence){w.Sequence=sequence;g.Set("mellarel.beyond.rift.wing.sequence",sequence);}
        // Slots are tried in order 0..7. A slot is due once the assembly age is not below its
        // release time, and only the first due unconsumed slot is handled.
        for(int slot=0;slot<8;slot++) if((w.Mask&(1<<slot))==0&&!(age<ConclaveRoster.CarrierRelease(slot))){
            // A due slot outside its release window is consumed without a child, so a late Tick
            // cannot launch it afterwards.
            if(!RiftCarrierWingRules.ReleaseWindow(slot,age)){ _evidence("wing-window-skipped",new{actor=w.Actor.Slot,slot,sequence,age}); w.Mask|=1<<slot; g.Set("mellarel.beyond.rift.wing.mask",w.Mask); return; }
            // Even slots use bay side -1 and odd slots side +1. A blocked bay also consumes the
            // slot rather than retrying it.
            var point=ConclaveArmy.Bay(z,slot%2==0?-1:1); if(!ClearBay(point,z.GetRotation())){ _evidence("wing-bay-blocked",new{actor=w.Actor.Slot,slot,sequence}); w.Mask|=1<<slot; g.Set("mellarel.beyond.rift.wing.mask",w.Mask); return; }
            Birth(w,g,z,slot,point,now); return; } }
      // Cleanup gets eight destroy steps per call when the caller allows it.
      if(allowCleanup) { int budget=8; StepCleanup(ref budget); }
    }
    /// <summary>
    /// Places the Interceptor's capsule centre at the bay, using the bay rotation and the prefab's
    /// scale.
    /// </summary>
    private static bool ClearBay(Vector3 point,Quaternion rotation)
    { var prefab=EnemyPrefabRegistry.Require(ConclaveRoster.For(ConclaveKind.Interceptor).Prefab); var body=RiftCreatures.MeasureBody(prefab); var capsule=prefab.GetComponent<CapsuleCollider>(); var center=point+rotation*Vector3.Scale(capsule.center,prefab.transform.lossyScale);
      // The radius encloses the capsule from its centre: sqrt(r² + (h/2)²) + 0.03. For radius 0.5
      // and height 2 this gives sqrt(0.25 + 1) + 0.03 ≈ 1.15. Trigger colliders are ignored.
      float radius=Mathf.Sqrt(body.Radius*body.Radius+body.Height*body.Height*.25f)+.03f; if(Physics.CheckSphere(center,radius,ConclaveFaction.SolidMask,QueryTriggerInteraction.Ignore))return false;
      // Any living player within that radius plus 1.2 also blocks the bay.
      foreach(var p in Player.GetAllPlayers())if(p!=null&&!p.IsDead()&&Vector3.Distance(center,p.GetCenterPoint())<radius+1.2f)return false; return true; }
    private void Observe(Wing w,double now)
    { for(int i=0;i<8;i++){ if(w.Children[i]==ZDOID.None||w.Dead[i])continue; var z=ZDOMan.instance.GetZDO(w.Children[i]);
        // A retiring child was destroyed on purpose, so its record vanishing counts as its death.
        if(w.Retiring[i]) { if(z==null)w.Dead[i]=true; continue; }
        // An unexpected missing record gets a grace of 5 time units: first seen missing at 100, it
        // may reappear until 105. After that the wing throws rather than replace the child.
        if(z==null){ if(w.Missing[i]==0)w.Missing[i]=now+5; if(now>=w.Missing[i])throw new InvalidOperationException("A Rift child disappeared without death evidence; no replacement is permitted.");continue;}
        w.Missing[i]=0; var group=ZDOMan.instance.GetZDO(w.Group); if(!OwnedChild(z)||group==null||!OwnsMember(group,z))throw new InvalidOperationException("A Rift child changed exact ownership.");
        // Death means zero health or the explicit death flag. Each slot logs its death once, since
        // Dead skips it afterwards.
        if(z.GetFloat(ZDOVars.s_health,1f)>0f&&!z.GetBool("mellarel.beyond.rift.death",false))continue; _evidence("wing-child-death",new{actor=w.Actor.Slot,slot=i,user=z.m_uid.UserID,id=z.m_uid.ID,code=0}); w.Dead[i]=true; } }
    /// <summary>
    /// Re-checks what Tick verified, and also that this object is still the registered service and
    /// that the in-memory mask equals the controller's.
    /// </summary>
    private void Birth(Wing w,ZDO group,ZDO parent,int slot,Vector3 point,double now)
    { if(!ZNet.instance.IsServer()||_stopped||_birthsStopped||w.Stopped||!Services.TryGetValue((_run,_hash),out var service)||!ReferenceEquals(service,this)||w.Group!=group.m_uid||w.Parent!=parent.m_uid||w.Mask!=group.GetInt("mellarel.beyond.rift.wing.mask",0)||!Matches(group,parent))
        throw new InvalidOperationException("Rift child birth lost its exact host reservation/parent authority.");
      // A slot whose bit is already set fails to consume and throws.
      if(!RiftCarrierWingRules.Consume(w.Mask,slot,out int next))throw new InvalidOperationException("A consumed Rift child cannot be replayed.");
      _evidence("wing-child-intent",new{actor=w.Actor.Slot,slot,user=parent.m_uid.UserID,id=parent.m_uid.ID,hash=_hash});
      // Consumption is persisted and the frame stamped before instantiation, so a failed spawn
      // never frees the slot. The Intent bit keeps the slot in PopulationCount until the child is
      // configured.
      w.Mask=next;w.Intent|=1<<slot;group.Set("mellarel.beyond.rift.wing.mask",next);_birthFrame=Time.frameCount;
      var prefab=UnityEngine.Object.Instantiate(EnemyPrefabRegistry.Require(ConclaveRoster.For(ConclaveKind.Interceptor).Prefab),point,parent.GetRotation());
      var view=prefab.GetComponent<ZNetView>(); if(view==null||!view.IsValid())throw new InvalidOperationException("A Rift child birth has uncertain native identity; never replay.");
      // The child id is stored both on the wing and under the controller's per-slot key, which
      // OwnsMember compares against.
      var child=view.GetZDO(); w.Children[slot]=child.m_uid; group.Set("mellarel.beyond.rift.wing.child"+slot,child.m_uid);
      // Actor -1 marks the record as a wing child rather than an encounter actor, and OwnedChild
      // and OwnsMember require it.
      child.Set("mellarel.beyond.rift.run",_run);child.Set("mellarel.beyond.run",_run);child.Set("mellarel.beyond.rift.hash",_hash);child.Set("mellarel.beyond.rift.actor",-1);
      child.Set("mellarel.beyond.flight.grounded",parent.GetBool("mellarel.beyond.flight.grounded",false));
      // Each value is copied only when the Carrier holds a non-negative one.
      foreach(var key in new[]{"mellarel.beyond.rift.logical-room","mellarel.beyond.rift.checkpoint","mellarel.beyond.rift.selection-epoch"}) { long value=parent.GetLong(key,-1);if(value>=0)child.Set(key,value); }
      child.Set("mellarel.beyond.rift.slot",_instance);child.Set("mellarel.beyond.rift.wing.slot",slot);child.Set("mellarel.beyond.rift.wing.parentActor",w.Actor.Slot);child.Set("mellarel.beyond.rift.wing.world",_world);
      // Layout 1 and the controller token are both required by OwnedChild and RequireChild.
      child.Set("mellarel.beyond.rift.wing.layout",1);child.Set("mellarel.beyond.conclave.group",group.m_uid);child.Set("mellarel.beyond.conclave.groupToken",group.GetString("mellarel.beyond.conclave.group.token"));
      // The conclave slot is slot+1, and the launch side matches the bay side chosen in Tick.
      child.Set("mellarel.beyond.conclave.parent",parent.m_uid);child.Set("mellarel.beyond.conclave.slot",slot+1);child.Set("mellarel.beyond.conclave.launchSide",slot%2==0?-1:1);
      child.Set("mellarel.beyond.conclave.developer",false);child.Set("pt.loot.event",true);child.Set("mellarel.beyond.home",point);
      Beyond.Plugin.Integration.RiftCombatModifiers.InheritBirth(parent,child);
      _configure(prefab.GetComponent<Character>(),w.Actor); _evidence("wing-child-born",new{actor=w.Actor.Slot,slot,user=child.m_uid.UserID,id=child.m_uid.ID,code=0});
      // Cleared only after configuration, so an exception above leaves the slot counted as
      // pending.
      w.Intent&=~(1<<slot);
    }
    /// <summary>
    /// Tick then skips the stopped wing, and StepCleanup tears it down.
    /// </summary>
    internal void RetireParent(int actorSlot) { if(_wings.TryGetValue(actorSlot,out var w))w.Stopped=true; }
    /// <summary>
    /// Idempotent. Setting all eight mask bits on the wing and on the controller closes every
    /// remaining slot, and makes CanLaunch false because it requires a mask below 255.
    /// </summary>
    internal void StopBirths()
    { if(_birthsStopped)return; _birthsStopped=true; foreach(var w in _wings.Values){ _evidence("wing-births-stopped",new{actor=w.Actor.Slot,mask=w.Mask}); w.Mask=0xff; var g=ZDOMan.instance.GetZDO(w.Group); g?.Set("mellarel.beyond.rift.wing.mask",0xff); } }
    internal bool HasNativeActorIn(Func<Vector3,bool> footprint)
    { foreach(var sample in PopulationSamples()) if(footprint(sample.Position))return true; return false; }
    /// <summary>
    /// Retires living children inside the footprint, plus those already retiring when
    /// includePending is set. Returns true only when no child matched, so callers repeat until a
    /// call finds nothing, with budget limiting destroys per call.
    /// </summary>
    internal bool CullMatching(Func<Vector3,bool> footprint,bool includePending,ref int budget)
    { bool complete=true;foreach(var w in _wings.Values)for(int i=0;i<8;i++){var z=ZDOMan.instance.GetZDO(w.Children[i]);if(z==null||z.GetFloat(ZDOVars.s_health,1f)<=0)continue;RequireChild(w,i,z);if(!footprint(z.GetPosition())&&!(includePending&&w.Retiring[i]))continue;complete=false;RetireChild(w,i,z,ref budget);}return complete; }
    /// <summary>
    /// Stopped wings get a full Cleanup. Live wings confirm that retired children are gone and
    /// retire stale ones.
    /// </summary>
    internal void StepCleanup(ref int budget)
    { foreach(var w in _wings.Values){ if(w.Stopped||_stopped){ Cleanup(w,ref budget); continue;} double now=ConclaveAgent.Now;
        for(int i=0;i<8;i++){ var c=ZDOMan.instance.GetZDO(w.Children[i]); if(c==null){ if(w.Retiring[i])w.Dead[i]=true; continue; }
          // A child is stale in child phase 3 when its recorded return start is more than 20 time
          // units old.
          if(c.GetFloat(ZDOVars.s_health,1f)<=0f)continue; bool stale=c.GetInt("mellarel.beyond.conclave.childPhase",0)==3&&c.GetLong("mellarel.beyond.conclave.returnStart",0)>0&&ConclaveAgent.Age(c,"returnStart",now)>20;
          if(w.Retiring[i]|stale)RetireChild(w,i,c,ref budget); } } }
    /// <summary>
    /// Complete when every wing's controller id is cleared and no child is alive. A service with no
    /// wings is complete when nothing is living.
    /// </summary>
    internal bool CleanupComplete { get { foreach(var w in _wings.Values)if(w.Group!=ZDOID.None)return false; return LivingCount==0; } }
    /// <summary>
    /// Only a complete service leaves the registry, which frees its run and hash for a new service.
    /// </summary>
    internal void Release() { if(!CleanupComplete)throw new InvalidOperationException("Cannot release live Rift wing metadata."); Services.Remove((_run,_hash)); }
    /// <summary>
    /// Returns false until a later call finds everything gone, at which point it releases the
    /// service.
    /// </summary>
    internal bool Retire(ref int budget)
    { _stopped=true; foreach(var w in _wings.Values){w.Stopped=true;Cleanup(w,ref budget);}
      if(!CleanupComplete)return false;Release();return true; }
    /// <summary>
    /// Throws unless every retained key on the child matches this service and wing, including slot
    /// index, parent, controller and token.
    /// </summary>
    private void RequireChild(Wing w,int index,ZDO child)
    { if(!OwnedChild(child)||child.GetString("mellarel.beyond.rift.run","")!=_run||child.GetString("mellarel.beyond.rift.hash","")!=_hash||child.GetInt("mellarel.beyond.rift.slot",-1)!=_instance||child.GetInt("mellarel.beyond.rift.wing.parentActor",-1)!=w.Actor.Slot||child.GetInt("mellarel.beyond.rift.wing.slot",-1)!=index||child.GetZDOID("mellarel.beyond.conclave.parent")!=w.Parent||child.GetZDOID("mellarel.beyond.conclave.group")!=w.Group||child.GetString("mellarel.beyond.conclave.groupToken","")!=w.Token)throw new InvalidOperationException("A Rift child changed its exact retained ownership.");
      // Membership is checked only while the controller record still exists.
      var group=ZDOMan.instance.GetZDO(w.Group);if(group!=null&&!OwnsMember(group,child))throw new InvalidOperationException("A Rift child changed controller membership."); }
    /// <summary>
    /// Ownership is checked before the budget, so a foreign child throws even with no budget left.
    /// Each funded call spends one unit on a destroy attempt, and the retire event is logged once.
    /// </summary>
    private void RetireChild(Wing w,int index,ZDO child,ref int budget)
    { RequireChild(w,index,child);if(budget<=0)return;budget--;
      if(!w.Retiring[index]){_evidence("wing-child-retired",new{actor=w.Actor.Slot,slot=index,user=child.m_uid.UserID,id=child.m_uid.ID});w.Retiring[index]=true;}
      // Drops are disabled on a loaded instance before it is destroyed.
      var view=ZNetScene.instance.FindInstance(child);if(view!=null){var drop=view.GetComponent<CharacterDrop>();if(drop!=null)drop.SetDropsEnabled(false);}
      Destroy(child);
    }
    /// <summary>
    /// Order: mark the controller clear, destroy living children, destroy the controller, then drop
    /// the controller id once its record is gone.
    /// </summary>
    private void Cleanup(Wing w,ref int budget)
    { if(w.Group==ZDOID.None)return; var group=ZDOMan.instance.GetZDO(w.Group);
      if(group!=null)
      { if(!IsGroup(group)||group.GetString("mellarel.beyond.rift.run","")!=_run||group.GetString("mellarel.beyond.rift.hash","")!=_hash||group.GetInt("mellarel.beyond.rift.wing.parentActor",-1)!=w.Actor.Slot||group.GetZDOID("mellarel.beyond.rift.wing.parent")!=w.Parent||group.GetString("mellarel.beyond.conclave.group.token","")!=w.Token)throw new InvalidOperationException("Refusing to clean a mismatched Rift wing controller.");
        // The clear flag makes CanLaunch false for this controller.
        group.Set("mellarel.beyond.conclave.group.clear",true); }
      var activeNativeChildren=false;
      for(int i=0;i<8;i++){ var c=ZDOMan.instance.GetZDO(w.Children[i]); if(c==null)continue;RequireChild(w,i,c);
        if(c.GetFloat(ZDOVars.s_health,1f)<=0){ continue; }
        activeNativeChildren=true;RetireChild(w,i,c,ref budget);
      }
      // The controller outlives its children, so this call ends while any child was still alive,
      // even after spending budget on it.
      if(activeNativeChildren)return;
      // Only a vanished controller record clears Group, and CleanupComplete waits for that.
      if(group==null) { w.Group=ZDOID.None;return; }
      if(budget<=0)return; budget--;
      // Destruction may be requested over several calls, and Closing makes the close event log
      // once.
      if(!w.Closing){_evidence("wing-closed",new{actor=w.Actor.Slot,user=group.m_uid.UserID,id=group.m_uid.ID});w.Closing=true;}
      Destroy(group); }
    /// <summary>
    /// Takes ownership of the record, then destroys the scene object if it is loaded, or the record
    /// directly if not.
    /// </summary>
    private static void Destroy(ZDO z) { z.SetOwner(ZDOMan.GetSessionID()); var view=ZNetScene.instance.FindInstance(z); if(view!=null)ZNetScene.instance.Destroy(view.gameObject); else ZDOMan.instance.DestroyZDO(z); }
    /// <summary>
    /// Checks the prefab, a non-zero world equal to the current one, a parseable run equal to its
    /// alias, a 64-character hash, a parent actor in 0..1999, a set parent id and a 32-character
    /// token.
    /// </summary>
    internal static bool IsGroup(ZDO group)
    { if(group==null||group.GetPrefab()!="Beyond_ConclaveTestGroup".GetStableHashCode())return false;
      if(group.GetLong("mellarel.beyond.rift.wing.world",0)==0||group.GetLong("mellarel.beyond.rift.wing.world",0)!=(ZNet.instance?.GetWorldUID()??0)||!Guid.TryParseExact(group.GetString("mellarel.beyond.rift.run",""),"N",out _)||
         group.GetString("mellarel.beyond.rift.run","")!=group.GetString("mellarel.beyond.run","")||group.GetString("mellarel.beyond.rift.hash","").Length!=64||
          group.GetInt("mellarel.beyond.rift.wing.parentActor",-1)<0||group.GetInt("mellarel.beyond.rift.wing.parentActor",-1)>=2000||
         group.GetZDOID("mellarel.beyond.rift.wing.parent")==ZDOID.None)return false;
      return group.GetString("mellarel.beyond.conclave.group.token","").Length==32; }
    /// <summary>
    /// Shared keys must equal the controller's. The defaults -1 and -2 make a slot missing on both
    /// records fail the check.
    /// </summary>
    private static bool OwnsMember(ZDO group,ZDO member)
    { if(!IsGroup(group)||member.GetString("mellarel.beyond.rift.run")!=group.GetString("mellarel.beyond.rift.run")||member.GetString("mellarel.beyond.run")!=group.GetString("mellarel.beyond.rift.run")||member.GetInt("mellarel.beyond.rift.slot",-1)!=group.GetInt("mellarel.beyond.rift.slot",-2)||
         member.GetString("mellarel.beyond.rift.hash")!=group.GetString("mellarel.beyond.rift.hash")||member.GetZDOID("mellarel.beyond.conclave.group")!=group.m_uid||member.GetString("mellarel.beyond.conclave.groupToken")!=group.GetString("mellarel.beyond.conclave.group.token"))return false;
      // The Carrier parent matches by prefab and actor slot.
      if(member.m_uid==group.GetZDOID("mellarel.beyond.rift.wing.parent"))return member.GetPrefab()==ConclaveRoster.For(ConclaveKind.Carrier).Prefab.GetStableHashCode()&&member.GetInt("mellarel.beyond.rift.actor",-1)==group.GetInt("mellarel.beyond.rift.wing.parentActor",-1);
      // A child must be an Interceptor in slot 0..7 with actor -1, conclave slot slot+1 and the
      // controller's parent, and must be the id the controller stores for that slot.
      int slot=member.GetInt("mellarel.beyond.rift.wing.slot",-1);return slot>=0&&slot<8&&member.GetPrefab()==InterceptorPrefabHash&&member.GetInt("mellarel.beyond.rift.actor",-1)==-1&&member.GetInt("mellarel.beyond.rift.wing.parentActor",-1)==group.GetInt("mellarel.beyond.rift.wing.parentActor",-2)&&member.GetInt("mellarel.beyond.conclave.slot",-1)==slot+1&&member.GetZDOID("mellarel.beyond.conclave.parent")==group.GetZDOID("mellarel.beyond.rift.wing.parent")&&group.GetZDOID("mellarel.beyond.rift.wing.child"+slot)==member.m_uid;
    }
    /// <summary>
    /// True when the member is owned and the controller's Carrier record exists, is alive and is
    /// itself owned.
    /// </summary>
    internal static bool Matches(ZDO group,ZDO member) { return OwnsMember(group,member)&&ZDOMan.instance?.GetZDO(group.GetZDOID("mellarel.beyond.rift.wing.parent"))is{} p&&p.GetFloat(ZDOVars.s_health,1f)>0f&&OwnsMember(group,p); }
    /// <summary>
    /// Checks a child record on its own, without its controller.
    /// </summary>
    internal static bool OwnedChild(ZDO child)
    { if(child==null||child.GetPrefab()!=InterceptorPrefabHash||child.GetInt("mellarel.beyond.rift.wing.layout")!=1||child.GetLong("mellarel.beyond.rift.wing.world")==0||
         child.GetLong("mellarel.beyond.rift.wing.world")!=(ZNet.instance?.GetWorldUID()??0)||!Guid.TryParseExact(child.GetString("mellarel.beyond.rift.run",""),"N",out _)||child.GetString("mellarel.beyond.rift.run","")!=child.GetString("mellarel.beyond.run","")||child.GetString("mellarel.beyond.rift.hash","").Length!=64||child.GetInt("mellarel.beyond.rift.actor",-1)!=-1)return false;
      int parent=child.GetInt("mellarel.beyond.rift.wing.parentActor",-1),slot=child.GetInt("mellarel.beyond.rift.wing.slot",-1),instance=child.GetInt("mellarel.beyond.rift.slot",-1);
      // Instance must be 0..3, and the stored controller token must parse as an "N" GUID.
      return parent>=0&&parent<2000&&slot>=0&&slot<8&&instance>=0&&instance<4&&child.GetInt("mellarel.beyond.conclave.slot",-1)==slot+1&&child.GetZDOID("mellarel.beyond.conclave.parent")!=ZDOID.None&&child.GetZDOID("mellarel.beyond.conclave.group")!=ZDOID.None&&Guid.TryParseExact(child.GetString("mellarel.beyond.conclave.groupToken",""),"N",out _);
    }
    /// <summary>
    /// Launch requires a matching, uncleared controller whose mask is 0..254, so at least one of
    /// the eight bits is still clear.
    /// </summary>
    internal static bool CanLaunch(ZDO group,ZDO parent) { return Matches(group,parent)&&!group.GetBool("mellarel.beyond.conclave.group.clear",false)&&group.GetInt("mellarel.beyond.rift.wing.mask",0)>=0&&group.GetInt("mellarel.beyond.rift.wing.mask",0)<255; }
    /// <summary>
    /// Clears a valid controller that has no registered service on the server. Each call destroys
    /// at most one living child and returns, and the controller is destroyed only on a call that
    /// finds no living child.
    /// </summary>
    internal static void ReconcileOrphan(ZDO group)
    { if(!IsGroup(group)||!ZNet.instance.IsServer())return; if(Services.ContainsKey((group.GetString("mellarel.beyond.rift.run"),group.GetString("mellarel.beyond.rift.hash"))))return; group.Set("mellarel.beyond.conclave.group.clear",true);
      // A child that fails ownership or sits in the wrong slot throws, and no records are
      // destroyed on that call.
      for(int i=0;i<8;i++){ var c=ZDOMan.instance.GetZDO(group.GetZDOID("mellarel.beyond.rift.wing.child"+i)); if(c==null)continue; if(!OwnedChild(c)||!OwnsMember(group,c)||c.GetInt("mellarel.beyond.rift.wing.slot",-1)!=i)throw new InvalidOperationException("Orphan Rift wing references a foreign child; records retained."); if(c.GetFloat(ZDOVars.s_health,1f)>0f){Destroy(c);return;} }
      Destroy(group); }
}
