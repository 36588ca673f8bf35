/*
 * Drives the Beyond services each frame. When a world is loaded, it builds the world, network,
 * client, optional host, realm, map and Allfather services for each new ZNetScene. It routes
 * incoming network requests and orders to those services, ticks them, and tears everything down
 * when the scene goes away or initialization fails. Most members pass straight through to the host
 * or client and return a neutral default while that service is null. The service fields are the
 * shared state. Reset snapshots them, clears them, then disposes the snapshots, so any caller must
 * cope with the fields turning null between frames.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Beyond.Core;
using Beyond.Plugin.Integration;
using Beyond.Plugin.World;
using BepInEx.Logging;
using UnityEngine;
namespace Beyond.Plugin.Runtime {
 /// <summary>Long-lived runtime adapter; it sequences only existing services.</summary>
 internal sealed class TrialRuntime:IDisposable {
  /// <summary>
  /// Does nothing when no host exists, so the contexts list is left unchanged.
  /// </summary>
  internal void AppendRevivalContexts(List<RevivalContext> contexts){_host?.AppendRevivalContexts(contexts);}
  internal bool RiftSlotRecoveryReady(int slot){return _host?.RiftSlotRecoveryReady(slot)??false;}
  /// <summary>
  /// Count is not a pump; it only sizes the pump array, so new pumps must be declared before it.
  /// </summary>
  enum IndependentPump {FloorPreparation,HubPreparation,LegacyReturn,Map,Odin,Count}
  /// <summary>
  /// Starts empty and is filled by the constructor before any Tick can index it.
  /// </summary>
  RuntimeServicePump[] _independentPumps=Array.Empty<RuntimeServicePump>();
  readonly RuntimeReset _reset=new RuntimeReset();
  /// <summary>
  /// Stopwatch timestamp taken just before the pumps run; the map pump measures elapsed preparation
  /// time against it.
  /// </summary>
  long _preparationTickStarted;
  void InitializeIndependentPumps(){
   // Each pump gets a handler that logs its failure as a warning instead of throwing, so one
   // failing service does not stop the pumps after it.
   void Add(IndependentPump slot,string name,Action step){_independentPumps[(int)slot]=new RuntimeServicePump(name,step,(service,error)=>_log.LogWarning("Beyond "+service+" will retry; client return and other services continue: "+error));}
   _independentPumps=new RuntimeServicePump[(int)IndependentPump.Count];
   Add(IndependentPump.FloorPreparation,"floor preparation",()=>_world?.TickPreparation());
   Add(IndependentPump.HubPreparation,"refuge preparation",()=>_world?.TickSharedHubPreparation());
   Add(IndependentPump.LegacyReturn,"legacy return",()=>Realm?.Tick());
   // Passes true only while less than 1.5 ms has passed since _preparationTickStarted. The floor,
   // hub and legacy pumps run first, so their time counts against this budget. For example, a
   // difference of 30,000 ticks at a frequency of 10,000,000 is 3 ms, which passes false.
   Add(IndependentPump.Map,"visit map",()=>_map?.Tick(_host,(Stopwatch.GetTimestamp()-_preparationTickStarted)*1000.0/Stopwatch.Frequency<1.5));
   Add(IndependentPump.Odin,"Allfather",()=>_odin?.Tick());}
  /// <summary>
  /// Pumps receive unscaled time, so game pause or time scaling does not change their schedule.
  /// </summary>
  void TickIndependent(IndependentPump slot){_independentPumps[(int)slot].Tick(Time.unscaledTimeAsDouble);}
  /// <summary>
  /// True when either this runtime's map or the RiftWalk map reports visible.
  /// </summary>
  internal bool MapVisible=>_map?.Visible==true||BeyondPlugin.Instance?.RiftWalk?.MapVisible==true;
  internal bool MapInputActive=>_map?.InputActive==true||BeyondPlugin.Instance?.RiftWalk?.MapInputActive==true;
  readonly BeyondSettings _settings; readonly ManualLogSource _log;
  public SharedRealmService Realm {get;private set;}
  ZNetScene _scene; ZRoutedRpc _rpc; TrialNetwork _network; TrialWorld _world; TrialHost _host; TrialClient _client; VisitMapHud _map; OdinSummoningService _odin; double _nextTick;
  /// <summary>
  /// Host status wins over client status; the waiting text appears only when neither exists.
  /// </summary>
  public string Status=>_host?.Status??_client?.Status??"Waiting for a world.";
  /// <summary>
  /// Without a host this picks one of three texts: no world loaded, server with the host not built
  /// (with the stored block reason appended), or a client, which never builds a host.
  /// </summary>
  internal string IslandStatus=>_host?.IslandStatus??(ZNet.instance==null?"Beyond island preparation: waiting for a world.":ZNet.instance.IsServer()?"Beyond island preparation: host is not initialized. "+_startBlockReason:"Beyond island preparation: client; service creation and its failure log belong to the world host.");
  public TrialClient Client=>_client;
  /// <summary>
  /// The reason is set before the short-circuit so the out value is always assigned; when a host
  /// exists, its own reason replaces it.
  /// </summary>
  internal bool CanGrantDeveloperBank(Player player,CharacterAccount account,bool checkpointOnly,out string reason){reason="Beyond host is not ready to change this character's bank.";return _host!=null&&_host.CanGrantDeveloperBank(player,account,checkpointOnly,out reason);}
  internal bool TryCharacterRecoveryFloor(long character,out long dismissedBefore){dismissedBefore=0;return _host!=null&&_host.TryCharacterRecoveryFloor(character,out dismissedBefore);}
  internal long PeerRecoveryFloor(long peer){return _host?.PeerRecoveryFloor(peer)??0;}
  /// <summary>
  /// Checks in priority order and returns the first match: trader space or shop, inside RiftWalk, a
  /// numbered floor, inside the shared realm, or an empty string.
  /// </summary>
  internal string MusicArea {get {
   Player p=Player.m_localPlayer; if(p==null||ZNetScene.instance==null||ZNet.instance==null)return "";
   Vector3 q=p.transform.position; if(SharedTraderHubSpace.Contains(q)||(_world?.IsShop(q)??false))return "trader";
   if(BeyondPlugin.Instance?.RiftWalk?.Inside??false)return "rifts"; if(_world!=null&&_world.TryFloorAt(q,out int n))return "floors/"+n;
   return Realm?.Inside??false?"dungeon":"";
  }}
  internal int ActiveInstanceCount=>_host?.ActiveInstanceCount??0;
  internal bool HasOpeningOrPreparing=>_host?.HasOpeningOrPreparing??false;
  internal bool IsHubPeer(long peer){return _host?.IsHubPeer(peer)??false;}
  internal bool HubArrived(long peer,string run){return _host?.HubArrived(peer,run)??false;}
  internal bool TryHubLaunchOrigin(long peer,out Vector3 origin){origin=default;return _host!=null&&_host.TryHubLaunchOrigin(peer,out origin);}
  internal bool TryPrepareHubDeparture(long peer,string run,out Vector3 origin){origin=default;return _host!=null&&_host.TryPrepareHubDeparture(peer,run,out origin);}
  internal void CompleteHubDeparture(long peer,string run){_host?.CompleteHubDeparture(peer,run);}
  internal void CancelHubDeparture(long peer,string run){_host?.CancelHubDeparture(peer,run);}
  internal bool TryGrantRiftHub(long peer,string run,Vector3 origin,out string reason,int riftTier=1){reason="Beyond host is not ready.";return _host!=null&&_host.TryGrantRiftHub(peer,run,origin,out reason,riftTier);}
  /// <summary>
  /// A peer that already has a hub launch origin is admitted with an empty reason; otherwise the
  /// host's CanEnterRift decides. With no host, the request is refused with the default reason.
  /// </summary>
  internal bool RiftEntryAllowed(long peer,out string reason){reason="Beyond host admission is not ready.";if(_host?.TryHubLaunchOrigin(peer,out _)==true){reason="";return true;}return _host!=null&&_host.CanEnterRift(peer,out reason);}
  public void InsultOdin(){_odin?.Insult();}
  internal void ReportOdinResult(TrialRequest request){_network?.Request(request);}
  /// <summary>
  /// On the server the death is recorded directly under this machine's UID inside GuardHost, so a
  /// failure triggers Fault. A client sends the request over the network instead.
  /// </summary>
  public void ReportBossDeath(TrialRequest request){if(ZNet.instance?.IsServer()==true){GuardHost(()=>_host?.RecordBossDeath(ZNet.GetUID(),request));return;}_network?.Request(request);}
  /// <summary>
  /// _handlingFault stops a Fail call that faults again from recursing. The host's start retries
  /// are pushed 3 seconds ahead, and the flag is cleared in finally even if Fail throws.
  /// </summary>
  void Fault(Exception error){if(_handlingFault)return;_handlingFault=true;_retryHostAt=Time.unscaledTime+3;if(_host!=null)_host.RetryStartsAfter=_retryHostAt;
   _log.LogError("Beyond aborted an attempt after an integration error. Retrying after a short cooldown; admin config unchanged. "+error);
   try{_host?.Fail("Beyond stopped this run after an integration error. Returning participants; retry shortly.");}catch(Exception again){_log.LogError("Beyond return recovery will retry; durable records retained. "+again);}finally{_handlingFault=false;}}
  /// <summary>
  /// Returns early if a reset is already running. The current services are copied to locals first,
  /// because the first action clears the fields while the release lambdas still need the old
  /// instances.
  /// </summary>
  void Reset(){ if(_reset.Running)return;
   TrialHost host=_host;TrialClient client=_client;TrialWorld world=_world;SharedRealmService realm=Realm;OdinSummoningService odin=_odin;VisitMapHud map=_map;
   // Releases run in the listed order after the fields are cleared. A failing release is reported
   // through the error callback, whose log states that the remaining releases continue.
   _reset.Run(()=>{
     _host=null;_client=null;_world=null;_scene=null;_map=null;Realm=null;_odin=null;_nextTick=0;_retryHostAt=0;
     // Only the callbacks are detached; _network and _rpc are kept, so the next initialization
     // reuses them if ZRoutedRpc.instance has not changed.
     if(_network!=null){_network.RequestReceived=null;_network.StateReceived=null;_network.StartupReceived=null;_network.OrderReceived=null;_network.MapReceived=null;}
    },new (string Name,Action Release)[]{("island services",ResetPov6Island),("travel screen",BeyondTravelScreen.Reset),("visit map",()=>map?.Dispose()),("Allfather priest",()=>odin?.Dispose()),("shared realm",()=>realm?.Dispose()),
     ("host",()=>host?.Dispose()),("client",()=>client?.Dispose()),("world",()=>world?.Dispose()),("combat effects",BeyondCombatEffects.Reset)},
     (label,error)=>_log.LogError("Beyond "+label+" cleanup failed; remaining releases continue. "+error));}
  /// <summary>
  /// Disposal is a plain Reset; Tick can rebuild everything later if a world is still present.
  /// </summary>
  public void Dispose(){Reset();}
  internal bool TryGrantEndlessHub(long peer,string run,Vector3 origin,out string reason){reason="Beyond host is not ready.";return _host!=null&&_host.TryGrantEndlessHub(peer,run,origin,out reason);}
  internal bool PerformanceSchemaReady=>_host!=null;
  /// <summary>
  /// A run counts as active if either the host or the RiftWalk service reports it.
  /// </summary>
  internal bool ActiveRun(string run){ return (_host?.ActiveRun(run)??false)||(BeyondPlugin.Instance?.RiftWalk?.ActiveRun(run)??false); }
  internal CommerceOperation CommerceCompleted(string id){return _host?.CommerceCompleted(id);}
  internal bool RetireCompletedRiftCommerce(RiftOutcome outcome){return _host?.RetireCompletedRiftCommerce(outcome)??false;}
  /// <summary>
  /// Throws instead of returning false, so callers that need the schema fail loudly on clients or
  /// before the host exists.
  /// </summary>
  internal void RequirePerformanceSchema(){if(_host==null)throw new InvalidOperationException("Beyond host journal is not ready for the performance checkpoint.");_host.RequirePerformanceSchema();}
  /// <summary>
  /// Installs static callbacks that read _host and _client at call time. After a Reset they return
  /// their defaults (false, -1, empty string or "Beyond is not ready.") until ResetPov6Island
  /// clears them.
  /// </summary>
  void InitializePov6Island(){Pov6IslandTransactions.Register();
   Pov6IslandServices.AuthorizePeer=(peer,actor)=>_host?.AuthorizePov6IslandPeer(peer,actor)??false;
   Pov6IslandServices.PersonalPurchaseFloor=peer=>_host?.Pov6IslandPurchaseFloor(peer)??-1;
   Pov6IslandServices.OpenService=(service,actor)=>_client?.OpenPov6Island(service,actor)??false;
   Pov6IslandTransactions.LocalAllowed=actor=>_client?.Pov6IslandTransactionAllowed(actor,false)??false;
   Pov6IslandTransactions.LocalContext=actor=>_client?.Pov6IslandLocalContext(actor)??"";
   PrivateRunicChest.ViewRefresh=PrivateRunicChestPurchaseView.Refresh;PrivateRunicChest.ViewHide=PrivateRunicChestPurchaseView.Hide;
   PrivateRunicChestPurchaseView.IsContext=PrivateRunicChest.IsOpen;
   PrivateRunicChestPurchaseView.Quote=(container,item)=>_client?.QuoteRunicChestMaterial(container,item);
   PrivateRunicChestPurchaseView.BadgeQuote=(container,item)=>_client?.QuoteRunicChestBadge(container,item);
   PrivateRunicChestPurchaseView.Purchase=(container,item,sets)=>_client?.PurchaseRunicChestMaterial(container,item,sets)??"Beyond is not ready.";
   PrivateRunicChestPurchaseContext.KeepView=container=>_client?.KeepRunicChestPurchaseView(container)==true;
   PrivateAnvilPurchaseView.IsContext=PrivateBeyondAnvil.IsOpen;
   PrivateAnvilPurchaseView.Quote=(container,item)=>_client?.QuoteAnvilMaterial(container,item);
   PrivateAnvilPurchaseView.BadgeQuote=(container,item)=>_client?.QuoteAnvilBadge(container,item);
   PrivateAnvilPurchaseView.Purchase=(container,item,sets)=>_client?.PurchaseAnvilMaterial(container,item,sets)??"Beyond is not ready.";
   PrivateAnvilPurchaseContext.KeepView=container=>_client?.KeepAnvilPurchaseView(container)==true;}
  /// <summary>
  /// Closes and hides each view and disposes its commerce before nulling that view's delegates, so
  /// closing still runs with the delegates in place. The island service delegates are cleared last.
  /// </summary>
  static void ResetPov6Island(){
   CleanupSequence.Run(
    PrivateRunicChest.Close,PrivateRunicChestPurchaseView.Hide,PrivateRunicChestCommerce.Dispose,
    ()=>{PrivateRunicChestPurchaseView.Quote=null;PrivateRunicChestPurchaseView.BadgeQuote=null;PrivateRunicChestPurchaseView.Purchase=null;PrivateRunicChestPurchaseView.IsContext=null;PrivateRunicChestPurchaseContext.KeepView=null;
     PrivateRunicChest.ViewRefresh=null;PrivateRunicChest.ViewHide=null;},
    PrivateBeyondAnvil.Close,PrivateAnvilPurchaseView.Hide,PrivateAnvilCommerce.Dispose,
    ()=>{PrivateAnvilPurchaseView.Quote=null;PrivateAnvilPurchaseView.BadgeQuote=null;PrivateAnvilPurchaseView.Purchase=null;PrivateAnvilPurchaseView.IsContext=null;PrivateAnvilPurchaseContext.KeepView=null;
     Pov6IslandServices.AuthorizePeer=null;Pov6IslandServices.PersonalPurchaseFloor=null;Pov6IslandServices.OpenService=null;
     Pov6IslandTransactions.LocalAllowed=null;Pov6IslandTransactions.LocalContext=null;});}
  internal bool TryProphecySurvivors(string run,int floor,out long[] characters){characters=Array.Empty<long>();return _host!=null&&_host.TryProphecySurvivors(run,floor,out characters);}
  internal RectTransform CompactHudRoot=>_map?.CompactHudRoot;
  /// <summary>
  /// Succeeds only when the client has a map view whose world UID matches the current world and a
  /// compact HUD root exists; the map is assigned inside the condition.
  /// </summary>
  internal bool TryProphecyHudMap(out RectTransform map){map=null;return _client!=null&&ZNet.instance!=null&&_client.TryMap(out VisitMapContext view)&&view.Scope.World==ZNet.instance.GetWorldUID()&&(map=_map?.CompactHudRoot)!=null;}
  /// <summary>
  /// Builds one line each for identity, host, client, commerce owner and Rift outcomes, with a
  /// fallback text wherever a service is missing.
  /// </summary>
  internal string RewardStatus=>"Beyond reward diagnostics: version="+BeyondPlugin.PluginVersion+"; world="+ZNet.instance?.GetWorldUID()+"; server="+ZNet.instance?.IsServer()+"\n"+(_host?.RewardStatus??"Host queue is remote; also run beyond_rewards on the host.")+"\n"+(_client?.RewardStatus??"No local client.")+"\n"+CommerceOwner.DiagnosticStatus()+"\n"+(BeyondPlugin.Instance?.RiftWalk?.RewardStatus??"No Rift outcome service.");
  internal bool SharedRewardSchemaReady(int rule){return _host?.SharedRewardSchemaReady(rule)??false;}
  internal void RequireSharedRewardSchema(int rule){if(_host==null)throw new InvalidOperationException("Cooperative reward journal upgrade requires host authority.");_host.RequireSharedRewardSchema(rule);}
  internal void RequireRiftBossRewardSchema(){if(_host==null)throw new InvalidOperationException("The Beyond host journal is unavailable for the continuous boss reward boundary.");_host.RequireRiftBossRewardSchema();}
  internal void RequireBalanceSchema(){if(_host==null)throw new InvalidOperationException("Balance journal upgrade requires host authority.");_host.RequireBalanceSchema();}
  internal bool AbortRiftHub(long peer,string run,Vector3 origin){return _host?.AbortRiftHub(peer,run,origin)??false;}
  internal bool AbortHubDeparture(long peer,string run,Vector3 origin){return _host?.AbortHubDeparture(peer,run,origin)??false;}
  internal bool HubDepartureCancelled(long peer,string run){return _host?.HubDepartureCancelled(peer,run)??false;}
  internal int CharacterBossTier(long peer,long character){return _host?.CharacterBossTier(peer,character)??0;}
  internal bool CharacterYagluth(long peer,long character){return _host?.CharacterYagluth(peer,character)??false;}
  internal bool RiftTierAllowed(long peer,int tier){return _host?.RiftTierAllowed(peer,tier)??false;}
  internal bool TryCharacterEpoch(long character,out string epoch){epoch="";return _host!=null&&_host.TryCharacterEpoch(character,out epoch);}
  internal bool RiftAccount(long peer,out string character,out int best,out string reason){character="";best=-1;reason="Beyond host is not ready.";return _host!=null&&_host.RiftAccount(peer,out character,out best,out reason);}
  /// <summary>
  /// Returns null when no host exists, so callers must null-check the operation.
  /// </summary>
  internal CommerceOperation QueueRiftCommerce(long peer,string kind,int amount,string run,string source,string id="",int bankPart=0,int carriedPart=0,string rewardEpoch=null){return _host?.QueueRiftCommerce(peer,kind,amount,run,source,id,bankPart,carriedPart,rewardEpoch);}
  internal CommerceOperation FindRiftCommerce(string run,string kind){return _host?.FindRiftCommerce(run,kind);}
  internal CommerceOperation AbandonedRiftReward(string transaction,bool durable=false){return _host?.AbandonedRiftReward(transaction,durable);}
  internal CommerceOperation WaitingRiftClearCommerce(long peer){return _host?.WaitingRiftClearCommerce(peer);}
  internal void RetryRiftClearRemainder(long peer,string transaction){_host?.RetryRiftClearRemainder(peer,transaction);}
  /// <summary>
  /// The server asks the host and a client asks its local client; either falls back to false when
  /// that side is null.
  /// </summary>
  internal bool ShrineContains(string run,Vector3 position){return ZNet.instance?.IsServer()==true?_host?.ShrineContains(run,position)??false:_client?.ShrineContains(run,position)??false;}
  internal bool ShrineRecipient(string run,long character){return ZNet.instance?.IsServer()==true?_host?.ShrineRecipient(run,character)??false:_client?.ShrineRecipient(run,character)??false;}
  internal bool ValidSummonCredit(string run,Player owner,Vector3 victimPosition){return ZNet.instance?.IsServer()==true?_host?.ValidSummonCredit(run,owner,victimPosition)??false:_client?.ValidSummonCredit(run,owner,victimPosition)??false;}
  /// <summary>
  /// _retryHostAt gates host ticks after a fault, _retryInitializationAt delays rebuilding after a
  /// failed initialization, and _nextClientErrorLog rate-limits client error logs.
  /// </summary>
  bool _handlingFault=false; float _retryHostAt; float _retryInitializationAt; float _nextClientErrorLog;
  /// <summary>
  /// Kept across resets so a host built later inherits the block reason.
  /// </summary>
  string _startBlockReason="";
  /// <summary>
  /// The pumps are created once here and survive every Reset, because they read the service fields
  /// on each tick.
  /// </summary>
  public TrialRuntime(BeyondSettings settings,ManualLogSource log){_settings=settings;_log=log;InitializeIndependentPumps();}
  public void Tick(){
   // Does nothing while Reset is releasing services, so no tick sees half-released state.
   if(_reset.Running)return;
   // If any engine singleton is missing, services built earlier are torn down once and nothing is
   // ticked.
   if(ZNetScene.instance==null||ZNet.instance==null||ZNet.instance.GetWorld()==null||ZRoutedRpc.instance==null||ObjectDB.instance==null){if(_scene!=null||_world!=null)Reset();return;}
   // A new scene triggers a full rebuild, but not before the cooldown that a failed initialization
   // set.
   if(_scene!=ZNetScene.instance){if(Time.unscaledTime<_retryInitializationAt)return;Reset();_scene=ZNetScene.instance;
    try{_world=new TrialWorld();
     // The network is rebuilt only when the RPC instance changed or none exists yet.
     if(_rpc!=ZRoutedRpc.instance||_network==null){_rpc=ZRoutedRpc.instance;_network=new TrialNetwork(_log);}
     _client=new TrialClient(_network,_world,_settings.MenuShortcut,_log);
     // Allfather creation failure is logged and leaves _odin null; initialization continues
     // without it.
     try{_odin=new OdinSummoningService(_network,_log,(peer,request)=>_host?.CaptureChallengeEpoch(peer,request)??"",(character,epoch)=>_host?.GrantChallengeProgress(character,epoch)??false);}catch(Exception privilegeError){_log.LogError("Allfather priest unavailable; original receipt preserved: "+privilegeError);}
     // Only the server builds a host, and it starts with the current block reason.
     if(ZNet.instance.IsServer())_host=new TrialHost(_settings,_network,_world,new PovAdapter(),_log){StartBlockReason=_startBlockReason};
     // Realm creation failure is logged and leaves Realm null. The realm receives _host, which is
     // null on clients.
     try{Realm=new SharedRealmService(_network,_world,_host,_log);}catch(Exception realmError){_log.LogError("Legacy realm return recovery unavailable; numbered floors remain active: "+realmError);}
     // The map reads Realm through a lambda, so it always sees the current value.
     _map=new VisitMapHud(_client,()=>Realm,_log);_network.MapReceived=frame=>_map?.Receive(frame);
     // Requests are routed by kind. odin_ requests go to the Allfather service and realm_ requests
     // go to the realm, except that realm_enter is dropped while RiftWalk is busy with that peer.
     // A start, enter or stone request is dropped while the realm or RiftWalk is busy with that
     // peer. Everything else reaches the host under GuardHost.
     _network.RequestReceived=(peer,request)=>{if(request.kind.StartsWith("odin_",StringComparison.Ordinal)){_odin?.Request(peer,request);return;}if(request.kind.StartsWith("realm_",StringComparison.Ordinal)){if(request.kind=="realm_enter"&&BeyondPlugin.Instance?.RiftWalk?.BusyPeer(peer)==true)return;Realm?.Request(peer,request);return;}if(Realm?.BusyPeer(peer)==true&&(request.kind=="start"||request.kind=="enter"||request.kind=="stone"))return;if(BeyondPlugin.Instance?.RiftWalk?.BusyPeer(peer)==true&&(request.kind=="start"||request.kind=="enter"||request.kind=="stone"))return;GuardHost(()=>_host?.Request(peer,request));};
     _network.StateReceived=state=>GuardClient(()=>_client?.State(state));
     _network.StartupReceived=status=>_client?.Startup(status);
     // Orders are routed by kind: odin_notice shows a centered message, odin_site and the three
     // presentation kinds go to the Allfather service, realm_ orders go to the realm, and the rest
     // go to the client.
     _network.OrderReceived=order=>GuardClient(()=>{if(order.kind=="odin_notice"){Player.m_localPlayer?.Message(MessageHud.MessageType.Center,L.Resolve(order.message),0,null);return;}if(order.kind=="odin_site"){_odin?.AcceptSite(order);return;}
      if(order.kind=="odin_watch"||order.kind=="odin_defeat"||order.kind=="odin_thunder"){_odin?.PresentationOrder(order);return;}
      if(order.kind.StartsWith("realm_",StringComparison.Ordinal)){Realm?.Order(order);return;}_client?.Order(order);
     });
     // The island callbacks are installed only after every service above exists.
     InitializePov6Island(); _log.LogInfo("Beyond Trial adapter initialized. Use a test character/world; runtime behavior is unverified.");
    }catch(Exception error){Fault(error);Reset();if(_network!=null)_network.RequestReceived=(peer,request)=>{if(request.kind=="hello")_network?.Startup(peer,HostStartupStage.Native);};_retryInitializationAt=Time.unscaledTime+5;return;}
   }
   {   _preparationTickStarted=Stopwatch.GetTimestamp();
    TickIndependent(IndependentPump.FloorPreparation);
    TickIndependent(IndependentPump.HubPreparation);
    TickIndependent(IndependentPump.LegacyReturn);
    TickIndependent(IndependentPump.Map);
    TickIndependent(IndependentPump.Odin);
    GuardClient(()=>_client?.PollMenuShortcut());
    // The pumps and the menu shortcut run every frame, but host and client ticks run at most once
    // per 0.04 s, about 25 times a second. The host tick is also skipped until the fault cooldown
    // ends.
    if(Time.unscaledTimeAsDouble<_nextTick)return; _nextTick=Time.unscaledTimeAsDouble+.04;if(Time.unscaledTime>=_retryHostAt)GuardHost(()=>_host?.Tick());
    GuardClient(()=>_client?.Tick());}
   }
  /// <summary>
  /// Any host exception goes to Fault, which fails the run and delays host restarts.
  /// </summary>
  void GuardHost(Action action){try{action();}catch(Exception error){Fault(error);}}
  /// <summary>
  /// Client exceptions never fault the host. At most one error is logged per 5 seconds, and errors
  /// inside that window are dropped silently.
  /// </summary>
  void GuardClient(Action action){try{action();}catch(Exception error){if(Time.unscaledTime<_nextClientErrorLog)return;_nextClientErrorLog=Time.unscaledTime+5;_log.LogError("Beyond client integration error; host lifecycle and return retries remain active. "+error);}}
  public void LateUpdate(){GuardClient(()=>_client?.Atmosphere.LateUpdate());}
  internal void MapCameraUpdated(Vector3 forward){_map?.AfterCamera(forward);BeyondPlugin.Instance?.RiftWalk?.MapAfterCamera(forward);}
  internal bool DeferOdinReady(string message){return _odin?.DeferReady(message)==true;}
  internal void KeepOdinDialogue(float seconds){_odin?.KeepDialogue(seconds);}
  /// <summary>
  /// Realm exits go straight to the realm without GuardClient; all other kinds go to the client
  /// guarded.
  /// </summary>
  public void Interact(InteractionKind kind){if(kind==InteractionKind.RealmExit)Realm?.Exit();else GuardClient(()=>_client?.Interact(kind));}
  /// <summary>
  /// Stores the reason for hosts built later and applies it to the current host at once.
  /// </summary>
  public void BlockStarts(string reason){_startBlockReason=reason;if(_host!=null)_host.StartBlockReason=reason;}
  /// <summary>
  /// RiftWalk or trader hub space returns floor 20, the shared realm returns 14, and otherwise the
  /// world's floor lookup decides. With no world, the method returns false and floor is -1.
  /// </summary>
  public bool TryBeyondFloor(Vector3 position,out int floor){floor=-1;if(RiftWalkSpace.Contains(position.x,position.y,position.z)||SharedTraderHubSpace.Contains(position)){floor=20;return true;}if(SharedRealmWorld.Contains(position)){floor=14;return true;}return _world!=null&&_world.TryFloorAt(position,out floor);}
  /// <summary>
  /// True if any Beyond space contains the position; the world check is skipped when no world
  /// exists.
  /// </summary>
  public bool IsBeyondPosition(Vector3 position){return(_world?.IsBeyond(position)??false)||SharedRealmWorld.Contains(position)||SharedTraderHubSpace.Contains(position)||RiftWalkSpace.Contains(position.x,position.y,position.z);}
  /// <summary>
  /// Uses the same spaces as IsBeyondPosition, except that the world test is its building area.
  /// </summary>
  internal bool IsBeyondBuildingPosition(Vector3 position){return(_world?.IsBuildingArea(position)??false)||SharedRealmWorld.Contains(position)||SharedTraderHubSpace.Contains(position)||RiftWalkSpace.Contains(position.x,position.y,position.z);}
 }
}
