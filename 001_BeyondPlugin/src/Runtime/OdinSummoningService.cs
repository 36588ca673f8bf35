/*
 * Runs the Allfather challenge: the host places a priest beside the start temple, turns an insult
 * near it into a boss spawned close to the insulting player, and keeps a JSON receipt of each run
 * on disk. Every machine shows the priest, its map pin and the centre-screen texts. Tick drives
 * the work, first polling the local player's presentation, then on the host crediting progress,
 * advancing a pending summon and, while a boss is allocated, checking its result, recall and stray
 * companions. Clients send requests through TrialNetwork, and the host answers with orders handled
 * by PresentationOrder and AcceptSite. An exception in Tick or Request sets _blocked, which stops
 * later host processing but leaves the saved receipt in place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Beyond.Core;
using Beyond.Plugin.Integration;
using Beyond.Plugin.World;
using BepInEx.Logging;
using Jotunn.Managers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Beyond.Plugin.Runtime;

/// <summary>
/// Holds one challenge at a time: the receipt in _record is the host's state for the run, and the
/// other fields hold timers and presentation state for the local machine.
/// </summary>
internal sealed class OdinSummoningService: IDisposable {
  /// <summary>
  /// Persisted receipt. The constructor rejects any schema other than 1. Properties it does not
  /// know land in extra, so they are written back by Save.
  /// </summary>
  private sealed class Record {
    public int schema = 1;
    public string run="";
    public bool allocated,progressRecorded;
    /// <summary>
    /// bossUser/bossId and playerUser/playerId are the two halves of the boss and challenger
    /// ZDOIDs. insulter is the player ID stored on the body. cooldown is a UTC DateTime tick count.
    /// </summary>
    public long bossUser,insulter,playerUser,peer,cooldown;
    public uint bossId,playerId; public string result="", progressEpoch="";
    /// <summary>
    /// priestSite indexes the 48 candidate sites (8 stones × 6 insets). PresentPriest treats any
    /// priestLayout other than 2 as a placement to redo.
    /// </summary>
    public bool priestPlaced; public int priestSite=-1,priestLayout; public float priestX,priestY,priestZ;
    /// <summary>
    /// Keyed by DismissKey(run, slot, generation); ValidateDismissals rejects an entry whose key
    /// does not match its own fields.
    /// </summary>
    public Dictionary<string,Dismissal> dismissals = new();
    [JsonExtensionData] public Dictionary<string,JToken> extra = new();
  }
  /// <summary>
  /// state 0 means the companion was chosen for removal; state 1 means its ZDO was seen gone and at
  /// holds that moment in OdinAgent ticks.
  /// </summary>
  private sealed class Dismissal { public string run=""; public int slot,state; public long generation,childUser,at; public uint childId; }
  /// <summary>
  /// mode 1 is the distance recall and mode 2 the attack-stall recall, going by the log text.
  /// started is in OdinAgent.Now seconds and bounds the 15-second lease.
  /// </summary>
  private sealed class RecallOffer { public string token=""; public int mode; public double started; }
  /// <summary>
  /// An accepted insult that is waiting for an arrival spot. cursor walks the 192 boss offsets
  /// across Ticks, and epoch is the progress epoch captured when the insult was accepted.
  /// </summary>
  private sealed class Pending {
    public long peer;
    public ZDOID body;
    public Vector3 centre;
    public double started;
    public int cursor;
    public string epoch="";
  }
  /// <summary>
  /// Time a companion was first seen far from every player, keyed like dismissals; it is cleared
  /// whenever the companion stops qualifying.
  /// </summary>
  private readonly Dictionary<string,double> _straySince = new();
  private readonly TrialNetwork _network;
  private readonly ManualLogSource _log;
  private readonly Func<long,TrialRequest,string> _captureProgress;
  private readonly Func<long,string,bool> _grantProgress;
  /// <summary>
  /// Only set on the host, so Save throws on clients.
  /// </summary>
  private readonly string _path;
  private Record _record=new();
  private GameObject _priest;
  private Minimap _map; private Minimap.PinData _pin;
  private string _watchRun="", _defeatRun="", _quietRun="";
  private double _next,_missingAt;
  private bool _blocked;
  private int _dismissSlot,_siteCursor;
  private Vector3 _priestPosition;
  /// <summary>
  /// Most of these are OdinAgent.Now or Time.unscaledTimeAsDouble seconds used as next-due times or
  /// start times; 0 means unset for _aliveSince, _farSince and _cameraReceived.
  /// </summary>
  private double _sitePoll,_siteCheck,_retrySites,_stonePoll,_watchAt,_watchUntil,_cameraAt,_cameraReceived,_aliveSince,_quietSince,_farSince,_recallRetry;
  private ZDOID _watchBoss;
  private string _probeToken="";
  private double _probeAt,_probeUntil;
  private int _probeCursor;
  private bool _probeLandingValid;
  private Vector3 _probeLanding;
  private readonly OdinPlacement _recallPlacement = new();
  private RecallOffer _recall;
  private Pending _pending;
  /// <summary>
  /// Per-peer last-request times used to throttle insults, site polls and site-blocked reports.
  /// </summary>
  private readonly Dictionary<long,double> _requests=new(), _siteRequests=new(), _siteBlocks=new();
  private readonly OdinPlacement _placement = new();
  /// <summary>
  /// One flag per candidate priest site; cleared together once all 48 have been tried and the
  /// 30-second retry wait has passed.
  /// </summary>
  private readonly bool[] _rejectedSites = new bool[48];
  /// <summary>
  /// -1 means no priest site is currently shown on this machine.
  /// </summary>
  private int _site=-1;
  private readonly List<Bounds> _priestStones=new();
  private bool _tauntPending;
  private bool _readyDeferred;
  private const string DefeatText = "Learn your lesson, mortal.";
  private const string ThunderText = "You insult the Allfather. Thunder answers. Prepare yourself!";
  private string _introRun="", _introShown="";
  private ZDOID _introBoss;
  private double _introLease,_dialogueUntil;
  private double _tauntUntil;
  /// <summary>
  /// Type names are never read from the file, and nesting is capped at 16 levels.
  /// </summary>
  private static readonly JsonSerializerSettings Json=new(){TypeNameHandling=TypeNameHandling.None,MaxDepth=16};
  /// <summary>
  /// Every dismissal must have a GUID run, a slot from 0 to 2, a non-negative generation, a
  /// non-zero child ID, a state of 0 or 1, a positive time once in state 1, and a key equal to its
  /// recomputed DismissKey; otherwise loading fails.
  /// </summary>
  private void ValidateDismissals() {
    if (_record.dismissals is null) throw new InvalidDataException("Missing companion evidence; original retained.");
    foreach (var pair in _record.dismissals) { var d=pair.Value; if (d is null || !Guid.TryParseExact(d.run,"N",out _) || d.slot is <0 or >=3 || d.generation<0 || d.childId==0 || d.state is not (0 or 1) || d.state==1 && d.at<=0 || pair.Key!=DismissKey(d.run,d.slot,d.generation)) throw new InvalidDataException("Invalid companion dismissal evidence; original retained."); }
  }
  /// <summary>
  /// For example slot 2 and generation 5 give run + ":2:5".
  /// </summary>
  private static string DismissKey(string run,int slot,long generation) => run+":"+slot+":"+generation;
  /// <summary>
  /// A companion counts only when its parent, slot and generation tags match the boss and its
  /// prefab hash matches the actor for that slot.
  /// </summary>
  private static bool ExactCompanion(ZDO child,ZDO boss,int slot,long generation) => child.GetZDOID("mellarel.beyond.odin.parent")==boss.m_uid && child.GetInt("mellarel.beyond.odin.slot",-1)==slot && child.GetLong("mellarel.beyond.odin.generation")==generation && child.GetPrefab()==OdinCombatRules.Prefab(OdinCombatRules.SummonActor(slot)).GetStableHashCode();
  /// <summary>
  /// Measures the distance from the companion to the nearest living player, including the host's
  /// own player, and lets OdinCompanionRules.Far compare it with the distance to the boss. If a
  /// ready peer's character ZDO is not loaded, the method returns false, so an unknown position is
  /// never treated as far. With no living player, the nearest distance stays float.MaxValue.
  /// </summary>
  private bool FarFromPlayers(Vector3 child,Vector3 boss) {
    var nearest=float.MaxValue;
    var local=Player.m_localPlayer; if (local!=null && !local.IsDead()) nearest=Vector3.Distance(child,local.transform.position);
    foreach (var peer in ZNet.instance.GetPeers()) {
      if (!peer.IsReady() || peer.m_characterID==ZDOID.None) continue;
      var player=ZDOMan.instance.GetZDO(peer.m_characterID); if (player is null) return false;
      if (player.GetBool(ZDOVars.s_dead) || player.GetFloat(ZDOVars.s_health,1)<=0) continue;
      nearest=Mathf.Min(nearest,Vector3.Distance(child,player.GetPosition()));
    }
    return OdinCompanionRules.Far(Vector3.Distance(child,boss),nearest);
  }
  /// <summary>
  /// Checks one companion slot per call, cycling 0, 1, 2, so each slot is looked at on every third
  /// Tick. A companion that stays far from all players until OdinCompanionRules.Settled passes is
  /// destroyed. Evidence is saved first so the removal can be confirmed to the boss later.
  /// </summary>
  private void DismissStrayCompanions(ZDO boss) {
    // Nothing is removed once the boss has yielded or has no health.
    if (boss.GetLong("mellarel.beyond.odin.yield")!=0 || boss.GetFloat(ZDOVars.s_health,1)<=0) return;
    var slot=_dismissSlot++%3; var gen=boss.GetLong($"mellarel.beyond.odin.generation{slot}"); var id=boss.GetZDOID($"mellarel.beyond.odin.child{slot}");
    if (id==ZDOID.None) return;
    var key=DismissKey(_record.run,slot,gen);
    var child=ZDOMan.instance.GetZDO(id);
    // Existing evidence must name the same child ZDOID; a different child under the same key is
    // treated as corrupt state.
    if (_record.dismissals.TryGetValue(key,out var dismissal)) {
      if (id!=new ZDOID(dismissal.childUser,dismissal.childId)) throw new InvalidDataException("Conflicting companion dismissal identity.");
      // The first time the child is seen gone, the evidence moves to state 1 with a timestamp.
      if (dismissal.state==0 && child is null) { dismissal.state=1; dismissal.at=OdinAgent.Ticks(OdinAgent.Now); Save(); }
      if (dismissal.state==1) {
        // In state 1 the confirmation is resent on each visit to this slot until the boss records
        // this child and generation as dismissed; nothing is sent while the child ZDO still
        // exists.
        if (child is not null || boss.GetZDOID($"mellarel.beyond.odin.dismissedChild{slot}")==id && boss.GetLong($"mellarel.beyond.odin.dismissedGeneration{slot}")==gen) return;
        var confirm=new ZPackage(); confirm.Write(_record.run); confirm.Write(id); confirm.Write(slot); confirm.Write(gen); confirm.Write(dismissal.at);
        ZRoutedRpc.instance.InvokeRoutedRPC(boss.GetOwner(),boss.m_uid,"mellarel.beyond.odin.companion-dismissed",confirm); return;
      }
    }
    // Dead or mismatched companions, or ones already marked dead, reset their far timer.
    if (child is null || !ExactCompanion(child,boss,slot,gen) || child.GetFloat(ZDOVars.s_health,1)<=0 || child.GetLong("mellarel.beyond.odin.death")>0) { _straySince.Remove(key); return; }
    if (!FarFromPlayers(child.GetPosition(),boss.GetPosition())) { _straySince.Remove(key); return; }
    var now=OdinAgent.Now;
    // The first far sighting only starts the timer; removal waits for Settled on a later visit.
    if (!_straySince.TryGetValue(key,out var old)) { _straySince[key]=now; return; }
    if (!OdinCompanionRules.Settled(now,old)) return;
    // The evidence is written before destruction, so a restart can still confirm a companion that
    // is already gone.
    if (dismissal is null) { dismissal=new(){run=_record.run,slot=slot,generation=gen,childUser=id.UserID,childId=id.ID}; _record.dismissals[key]=dismissal; Save(); }
    // The host takes ownership before destroying; a loaded instance goes through ZNetScene, and an
    // unloaded one has its ZDO destroyed directly.
    child.SetOwner(ZNet.GetUID()); var instance=ZNetScene.instance.FindInstance(id);
    if (instance!=null) ZNetScene.instance.Destroy(instance); else ZDOMan.instance.DestroyZDO(child);
  }
  /// <summary>
  /// Returns true to hold back the "Beyond is ready." message while Odin text is on screen;
  /// FlushReady shows it once ReadingOdin turns false.
  /// </summary>
  internal bool DeferReady(string message) {
    if (message!="Beyond is ready." || !ReadingOdin(Time.unscaledTimeAsDouble)) return false;
    _readyDeferred=true; return true;
  }
  /// <summary>
  /// At most once a second, pushes the boss ZDO to the challenger's peer and renews their watch
  /// lease with the current recall token and mode (empty and 0 when there is no offer).
  /// </summary>
  private void WatchChallenger() {
    if (_record.result.Length>0 || Time.unscaledTimeAsDouble<_watchAt) return;
    _watchAt=Time.unscaledTimeAsDouble+1;
    ZDOMan.instance.ForceSendZDO(_record.peer,new ZDOID(_record.bossUser,_record.bossId));
    _network.Order(_record.peer,new(){kind="odin_watch",world=ZNet.instance.GetWorldUID(),run=_record.run,targetUser=_record.bossUser,targetId=_record.bossId,odinRecall=_recall?.token??"",odinRecallMode=_recall?.mode??0});
  }
  /// <summary>
  /// Client-side handler for host orders; orders for another world or with a run that is not an
  /// N-format GUID are ignored.
  /// </summary>
  internal void PresentationOrder(TrialOrder order) {
    if (order.world!=ZNet.instance.GetWorldUID() || !Guid.TryParseExact(order.run,"N",out _)) return;
    if (order.kind=="odin_thunder") { BeginThunder(order); return; }
    if (order.kind=="odin_watch") {
      _watchRun=order.run; _watchBoss=new(order.targetUser,order.targetId);
      // The watch lease lasts 2.5 s and WatchChallenger renews it every second, so camera reports
      // and recall probing stop about 2.5 s after the host stops watching.
      _watchUntil=Time.unscaledTimeAsDouble+2.5;
      // Only modes 1 and 2 with a valid GUID token start probing; anything else clears the token.
      var token=order.odinRecallMode is 1 or 2 && Guid.TryParseExact(order.odinRecall,"N",out _) ? order.odinRecall : "";
      // A changed token restarts the landing search from offset 0 and drops any kept landing.
      if (token!=_probeToken) { _probeToken=token; _probeCursor=0; _probeLandingValid=false; _probeAt=0; }
      _probeUntil=_watchUntil;
      // While the thunder intro for this run is showing, its lease follows the watch lease.
      if (_introRun==order.run) _introLease=_watchUntil;
    } else if (order.kind=="odin_defeat" && order.run!=_defeatRun) { _defeatRun=order.run; _tauntPending=true; _aliveSince=0; _watchUntil=0; _introRun=""; FadeCentre(ThunderText); }
  }
  /// <summary>
  /// Runs every Tick on every machine, even when blocked. It handles the intro and taunt texts and
  /// the deferred ready message. While watched, it also probes recall landings and reports the
  /// camera view.
  /// </summary>
  private void PollChallenger() {
    var player=Player.m_localPlayer;
    if (player==null) { _aliveSince=0; return; }
    var now=Time.unscaledTimeAsDouble;
    PollOdinText(player,now);
    if (_tauntPending) {
      if (player.IsDead() || player.IsTeleporting()) _aliveSince=0;
      else {
        if (_aliveSince==0) _aliveSince=now;
        // The taunt waits until the player has been alive and not teleporting for 2 s and the
        // loading screen has faded, so it is not lost behind a respawn.
        if (now-_aliveSince>=2 && MessageHud.instance!=null && Hud.instance!=null && Hud.instance.m_loadingScreen!=null && Hud.instance.m_loadingScreen.alpha<=.01f) {
          player.Message(MessageHud.MessageType.Center,L.Resolve(DefeatText));
          // The taunt is then held on screen for 8 s.
          _tauntPending=false; _tauntUntil=now+8;
        }
      }
    }
    if (_tauntUntil>0 && MessageHud.instance!=null) {
      var text=MessageHud.instance.m_messageCenterText;
      // Alpha is forced back to full on every call because the HUD fades centre messages by
      // itself; a different message on screen is left alone.
      if (now<_tauntUntil) { if (text!=null && text.text==L.Resolve(DefeatText) && !Hud.IsUserHidden()) text.CrossFadeAlpha(1,0,true); }
      else { _tauntUntil=0; if (text!=null && text.text==L.Resolve(DefeatText)) text.CrossFadeAlpha(0,.6f,true); }
    }
    FlushReady(player,now);
    // The remaining steps run only while the watch lease is live.
    if (now>=_watchUntil || player.IsDead() || player.IsTeleporting()) return;
    ProbeRecall(player,now);
    // Camera reports go out at most every 0.15 s.
    if (now<_cameraAt) return;
    _cameraAt=now+.15;
    var camera=GameCamera.instance==null?null:GameCamera.instance.GetComponent<Camera>();
    if (camera==null || !camera.isActiveAndEnabled) return;
    if (!OdinPursuitRules.Camera(camera.fieldOfView,camera.aspect)) return;
    _network.Request(new(){kind="odin_view",run=_watchRun,targetUser=_watchBoss.UserID,targetId=_watchBoss.ID,
      pressedAt=OdinAgent.Now,viewOrigin=camera.transform.position,viewForward=camera.transform.forward,viewFov=camera.fieldOfView,viewAspect=camera.aspect});
  }
  /// <summary>
  /// Host-side check of a camera report. It has to come from the recorded peer and character for
  /// the current run, be fresh, have a finite origin within 32 m (1024 = 32²) of the body, and have
  /// a roughly unit forward vector (squared length 0.9–1.1). Reports closer than 0.1 s apart are
  /// dropped.
  /// </summary>
  private void CameraRequest(long peer,TrialRequest request) {
    var now=OdinAgent.Now;
    if (!_record.allocated || _record.result.Length>0 || peer!=_record.peer || request.run!=_record.run ||
        request.targetUser!=_record.bossUser || request.targetId!=_record.bossId || !OdinPursuitRules.Fresh(now,request.pressedAt) ||
        !OdinPursuitRules.Camera(request.viewFov,request.viewAspect) || !OdinPlacement.Finite(request.viewOrigin) ||
        !OdinPlacement.Finite(request.viewForward) || request.viewForward.sqrMagnitude<.9f || request.viewForward.sqrMagnitude>1.1f || Time.unscaledTimeAsDouble-_cameraReceived<.1) return;
    if (!TryPlayer(peer,out var playerZdo) || playerZdo.m_uid!=new ZDOID(_record.playerUser,_record.playerId) ||
        playerZdo.GetLong(ZDOVars.s_playerID)!=_record.insulter || playerZdo.GetBool(ZDOVars.s_dead) ||
        playerZdo.GetFloat(ZDOVars.s_health,1)<=0 || (request.viewOrigin-playerZdo.GetPosition()).sqrMagnitude>1024f) return;
    var boss=ZDOMan.instance.GetZDO(new ZDOID(_record.bossUser,_record.bossId));
    // No view is forwarded once the boss has yielded or no longer matches the receipt.
    if (boss is null || !Matches(boss) || boss.GetLong("mellarel.beyond.odin.yield")!=0) return;
    _cameraReceived=Time.unscaledTimeAsDouble;
    // The report is passed on to whichever peer owns the boss, which runs its pursuit logic.
    var data=new ZPackage(); data.Write(_record.run); data.Write(request.pressedAt); data.Write(request.viewOrigin); data.Write(request.viewForward); data.Write(request.viewFov); data.Write(request.viewAspect);
    ZRoutedRpc.instance.InvokeRoutedRPC(boss.GetOwner(),boss.m_uid,"mellarel.beyond.odin.pursuit-view",data);
  }
  /// <summary>
  /// Host-side recall decision. It tracks how long the challenger has been over 60 m away and how
  /// long the boss has gone without attacking. While an offer is live, it watches for the boss to
  /// commit, for the offer to become unnecessary, or for the 15-second lease to expire.
  /// </summary>
  private void CoordinateRecall(ZDO boss) {
    var now=OdinAgent.Now;
    if (!TryPlayer(_record.peer,out var player) || player.m_uid!=new ZDOID(_record.playerUser,_record.playerId) ||
        player.GetLong(ZDOVars.s_playerID)!=_record.insulter || player.GetBool(ZDOVars.s_dead) || player.GetFloat(ZDOVars.s_health,1)<=0) { _farSince=0; return; }
    // A new run resets the quiet and far timers and drops any old offer.
    if (_quietRun!=_record.run) { _quietRun=_record.run; _quietSince=now; _farSince=0; _recall=null; }
    // During the first 3 s after arrival, or before arrival, the quiet timer is held at now so no
    // stall is counted.
    if (boss.GetLong("mellarel.beyond.odin.arrival")==0 || now-OdinAgent.Seconds(boss.GetLong("mellarel.beyond.odin.arrival"))<3) { _quietSince=now; return; }
    var attack=OdinAgent.Seconds(boss.GetLong("mellarel.beyond.odin.challengeAttack"));
    var recallCommit=OdinAgent.Seconds(boss.GetLong("mellarel.beyond.odin.recallAt"));
    // A boss attack or a committed recall that happened after the quiet timer started restarts it
    // from that moment.
    if (attack>_quietSince && attack<=now) _quietSince=attack;
    if (recallCommit>_quietSince && recallCommit<=now) _quietSince=recallCommit;
    var distance=Vector3.Distance(boss.GetPosition(),player.GetPosition());
    // The far timer starts when the distance first exceeds 60 m and resets as soon as it is 60 m
    // or less.
    if (distance>60) { if (_farSince==0) _farSince=now; } else _farSince=0;
    if (_recall is not null) {
      // The boss echoes the token in recallCommitted once it has relocated; that ends the offer
      // and restarts both timers.
      if (boss.GetString("mellarel.beyond.odin.recallCommitted")==_recall.token) {
        _log.LogInfo("Allfather recall verified: "+(_recall.mode==1?"distance":"60-second attack stall")+", same ZDO "+boss.m_uid+".");
        _recall=null; _quietSince=now; _farSince=0;
      } else if (_recall.mode==1 && distance<=30 || attack>_recall.started && attack<=now) {
        if (boss.GetOwner()!=0) { var hold=new ZPackage(); hold.Write(_record.run); hold.Write(_recall.token); hold.Write(0.0); ZRoutedRpc.instance.InvokeRoutedRPC(boss.GetOwner(),boss.m_uid,"mellarel.beyond.odin.recall-hold",hold); }
        _recall=null; _watchAt=0;
      } else if (now-_recall.started>15) { _log.LogWarning("Allfather recall lease expired without a safe confirmed landing; retrying without replacing the boss."); _recall=null; _recallRetry=now+2; }
      return;
    }
    // OdinPursuitRules.Recall picks mode 1, mode 2 or 0 (none) from the distance, the far duration
    // and the quiet duration. No offer is made during the retry wait or before the boss's
    // pursuitUntil time.
    var mode=OdinPursuitRules.Recall(distance,_farSince==0?0:now-_farSince,Math.Max(0,now-_quietSince));
    if (mode==0 || now<_recallRetry || now<OdinAgent.Seconds(boss.GetLong("mellarel.beyond.odin.pursuitUntil"))) return;
    _recall=new(){token=Guid.NewGuid().ToString("N"),mode=mode,started=now}; _watchAt=0;
    // The owner is asked to hold for 15 s, the same as the lease checked above.
    if (boss.GetOwner()!=0) { var hold=new ZPackage(); hold.Write(_record.run); hold.Write(_recall.token); hold.Write(now+15); ZRoutedRpc.instance.InvokeRoutedRPC(boss.GetOwner(),boss.m_uid,"mellarel.beyond.odin.recall-hold",hold); }
    _log.LogInfo("Allfather recall requested: "+(mode==1?"over60m for2s":"no clear attack at challenger for60s")+", distance="+distance.ToString("F1")+"m.");
  }
  /// <summary>
  /// Client-side search for a landing spot near the local player, checked every 0.1 s with up to 6
  /// candidates per call. Indexes 0–107 are pursuit offsets that must also be hidden from the
  /// camera. Indexes 108–215 repeat those offsets without the camera test, and 216–407 are the 192
  /// boss offsets.
  /// </summary>
  private void ProbeRecall(Player player,double now) {
    if (_probeToken.Length==0 || now>=_probeUntil || now<_probeAt || player.IsDead() || player.IsTeleporting()) return;
    _probeAt=now+.1;
    var centre=player.transform.position;
    var camera=GameCamera.instance==null ? null : GameCamera.instance.GetComponent<Camera>();
    // A kept landing is dropped if it no longer passes the range, clearance, 0.4 m height and
    // attack-line checks.
    if (_probeLandingValid && !(OdinPursuitRules.Landing(Vector3.Distance(_probeLanding,centre)) &&
        _recallPlacement.TryBoss(_probeLanding,out var kept) && Mathf.Abs(kept.y-_probeLanding.y)<=.4f &&
        OdinPlacement.AttackLine(_probeLanding,centre)))
      _probeLandingValid=false;
    for (var sent=0;!_probeLandingValid && sent<6 && _probeCursor<408;sent++) {
      var index=_probeCursor++;
      float x,z;
      // For example, index 150 uses pursuit offset 42 with no camera test, and index 300 uses boss
      // offset 84.
      if (index<216) OdinPursuitRules.Offset(index%108,out x,out z,out _);
      else OdinPlacementRules.BossOffset(index-216,out x,out z,out _);
      if (!_recallPlacement.TryBoss(centre+new Vector3(x,0,z),out var landing)) continue;
      if (!OdinPursuitRules.Landing(Vector3.Distance(landing,centre)) ||
          !OdinPlacement.AttackLine(landing,centre)) continue;
      if (index>=108 ||
          camera!=null && OdinAgent.HiddenFromView(landing,camera.transform.position,camera.transform.forward,camera.fieldOfView,camera.aspect)) {
        _probeLanding=landing; _probeLandingValid=true;
      }
    }
    // After all 408 candidates fail, the search starts over in 2 s.
    if (!_probeLandingValid) { if (_probeCursor>=408) { _probeCursor=0; _probeAt=now+2; } return; }
    // A valid landing is sent every 0.3 s until the host commits or the watch lease ends.
    _probeAt=now+.3;
    _network.Request(new(){kind="odin_recall",run=_watchRun,targetUser=_watchBoss.UserID,targetId=_watchBoss.ID,odinRecall=_probeToken,odinLanding=_probeLanding,pressedAt=OdinAgent.Now});
  }
  /// <summary>
  /// Host-side handling of a proposed landing. After checking the offer, challenger and boss, the
  /// owner is asked to hold and then to commit. If the owner has not taken the hold after 2 s and
  /// is not active, the host moves the boss itself.
  /// </summary>
  private void RecallRequest(long peer,TrialRequest request) {
    var now=OdinAgent.Now;
    if (_recall is null || !_record.allocated || _record.result.Length>0 || peer!=_record.peer || request.run!=_record.run ||
        request.odinRecall!=_recall.token || request.targetUser!=_record.bossUser || request.targetId!=_record.bossId ||
        now-_recall.started>15 || !OdinPursuitRules.FreshProof(now,request.pressedAt) || !OdinPlacement.Finite(request.odinLanding)) return;
    if (!TryPlayer(peer,out var playerZdo) || playerZdo.m_uid!=new ZDOID(_record.playerUser,_record.playerId) ||
        playerZdo.GetLong(ZDOVars.s_playerID)!=_record.insulter || playerZdo.GetBool(ZDOVars.s_dead) || playerZdo.GetFloat(ZDOVars.s_health,1)<=0 ||
        !OdinPursuitRules.Landing(Vector3.Distance(request.odinLanding,playerZdo.GetPosition()))) return;
    var boss=ZDOMan.instance.GetZDO(new ZDOID(_record.bossUser,_record.bossId));
    if (boss is null || !Matches(boss) || boss.GetLong("mellarel.beyond.odin.yield")!=0 || boss.GetFloat(ZDOVars.s_health,1)<=0 || boss.GetString("mellarel.beyond.odin.recallCommitted")==_recall.token || now<OdinAgent.Seconds(boss.GetLong("mellarel.beyond.odin.pursuitUntil"))) return;
    // Clearance and attack line are rechecked only where the host has terrain loaded; otherwise
    // the landing is accepted on the range checks above.
    if (Heightmap.FindHeightmap(request.odinLanding)!=null) {
      if (!_placement.TryBoss(request.odinLanding,out var clear) || Mathf.Abs(clear.y-request.odinLanding.y)>.4f ||
          !OdinPlacement.AttackLine(request.odinLanding,playerZdo.GetPosition())) return;
    }
    var owner=boss.GetOwner();
    if (owner!=0) {
      // The hold is resent only while the boss does not yet carry this token as its nonce, with
      // the end time still tied to when the offer started.
      if (boss.GetString("mellarel.beyond.odin.recallNonce")!=_recall.token) {
        var hold=new ZPackage(); hold.Write(_record.run); hold.Write(_recall.token); hold.Write(_recall.started+15);
        ZRoutedRpc.instance.InvokeRoutedRPC(owner,boss.m_uid,"mellarel.beyond.odin.recall-hold",hold);
      }
      var commit=new ZPackage(); commit.Write(_record.run); commit.Write(_recall.token); commit.Write(request.odinLanding); commit.Write(request.pressedAt);
      ZRoutedRpc.instance.InvokeRoutedRPC(owner,boss.m_uid,"mellarel.beyond.odin.recall-commit",commit);
    }
    // The host relocates the boss only when the owner has not picked up the nonce after 2 s and is
    // not simulating the boss.
    if (now-_recall.started<2 || boss.GetString("mellarel.beyond.odin.recallNonce")==_recall.token || OwnerActive(boss)) return;
    var activeMove=(OdinMove)boss.GetInt("mellarel.beyond.odin.move");
    // An unknown move number stops the relocation.
    if ((int)activeMove is <0 or >4) return;
    // A move in progress is allowed to finish, plus 0.2 s, before the boss is moved.
    if (activeMove!=OdinMove.None && now-OdinAgent.Seconds(boss.GetLong("mellarel.beyond.odin.start"))<=OdinCombatRules.Duration(OdinActor.Challenger,activeMove)+.2) return;
    // The host takes ownership to write the pursuit, snaps a loaded instance, then hands ownership
    // to the challenger's peer and forces a send.
    boss.SetOwner(ZNet.GetUID()); OdinAgent.WritePursuit(boss,request.odinLanding,playerZdo.GetPosition(),_recall.token);
    var instance=ZNetScene.instance.FindInstance(boss.m_uid); if (instance!=null) instance.GetComponent<OdinAgent>()?.SnapPursuit();
    boss.SetOwner(peer); ZDOMan.instance.ForceSendZDO(boss.m_uid); _log.LogInfo("Allfather inactive-owner recall relocated the existing ZDO near the original challenger; no new actor allocated.");
  }
  /// <summary>
  /// Host ownership counts as active only with a loaded instance. A remote owner counts only when
  /// ready and with the boss inside its active area.
  /// </summary>
  private static bool OwnerActive(ZDO boss) {
    var owner=boss.GetOwner(); if (owner==ZNet.GetUID()) return ZNetScene.instance.FindInstance(boss.m_uid)!=null;
    var peer=ZNet.instance.GetPeer(owner); return peer is not null && peer.IsReady() && ZNetScene.InActiveArea(boss.GetPosition(),peer.GetRefPos());
  }
  private Vector3 Priest=>new(_record.priestX,_record.priestY,_record.priestZ);
  /// <summary>
  /// On the host, loads and checks an existing receipt. Any invalid data throws from the
  /// constructor and the file is left untouched; clients and worlds without a file start with an
  /// empty receipt.
  /// </summary>
  internal OdinSummoningService(TrialNetwork network,ManualLogSource log,Func<long,TrialRequest,string> captureProgress,Func<long,string,bool> grantProgress) {
    _network=network;_log=log;_captureProgress=captureProgress;_grantProgress=grantProgress;
    if (!ZNet.instance.IsServer()) return;
    _path=Path.Combine(BeyondDataPaths.World(ZNet.instance.GetWorldUID()),"odin-challenge.json");
    if (!File.Exists(_path)) return;
    var root=JObject.Parse(File.ReadAllText(_path)); _record=root.ToObject<Record>(JsonSerializer.Create(Json))??throw new InvalidDataException("Missing Odin receipt.");
    // progressEpoch must be empty or an N GUID, both progress fields must have the right JSON
    // types, and progressRecorded is allowed only for a victory with a valid epoch.
    if (_record.progressEpoch is null || _record.progressEpoch.Length>0 && !Guid.TryParseExact(_record.progressEpoch,"N",out _) || root["progressEpoch"]?.Type is not (null or JTokenType.String) || root["progressRecorded"]?.Type is not (null or JTokenType.Boolean) || _record.progressRecorded && (_record.result!="victory" || !Guid.TryParseExact(_record.progressEpoch,"N",out _)))
      throw new InvalidDataException("Invalid Allfather progress evidence; original retained.");
    // schema must be exactly 1, allocated and cooldown must be present, result must be empty,
    // "victory" or "failure", and an allocated run needs a GUID.
    if (root["schema"]?.Value<int>()!=1 || _record.run is null || _record.result is null or not ("" or "victory" or "failure") || _record.cooldown<0 ||
        _record.allocated && !Guid.TryParseExact(_record.run,"N",out _) || !root.ContainsKey("allocated") || !root.ContainsKey("cooldown"))
      throw new InvalidDataException("Unsupported Odin receipt; original retained.");
    // A placed priest needs a site from 0 to 47 and a finite position.
    if (_record.priestPlaced && (_record.priestSite is<0 or>=48 || !OdinPlacement.Finite(Priest)))
      throw new InvalidDataException("Invalid saved priest position; original retained.");
    ValidateDismissals();
  }
  /// <summary>
  /// Serialises, parses the text back and compares the key fields and the dismissals. Only then is
  /// the text written to a .tmp file and swapped in, keeping the previous file as .bak. A mismatch
  /// throws before anything is written.
  /// </summary>
  private void Save() {
    if (_path is null) throw new InvalidOperationException("Only the host writes Odin receipts.");
    Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
    var text=JsonConvert.SerializeObject(_record,Formatting.Indented,Json); var parsed=JsonConvert.DeserializeObject<Record>(text,Json)??throw new InvalidDataException("Odin receipt serialization failed.");
    if (parsed.run!=_record.run || parsed.allocated!=_record.allocated || parsed.cooldown!=_record.cooldown || parsed.bossId!=_record.bossId ||
        parsed.result!=_record.result || parsed.progressEpoch!=_record.progressEpoch || parsed.progressRecorded!=_record.progressRecorded || parsed.priestPlaced!=_record.priestPlaced ||
        parsed.priestSite!=_record.priestSite || parsed.priestLayout!=_record.priestLayout || parsed.priestX!=_record.priestX || parsed.priestY!=_record.priestY || parsed.priestZ!=_record.priestZ ||
        !JToken.DeepEquals(JToken.FromObject(parsed.dismissals),JToken.FromObject(_record.dismissals))) throw new InvalidDataException("Odin receipt serialization lost evidence.");
    var temp=_path+".tmp"; File.WriteAllText(temp,text); if (File.Exists(_path)) File.Replace(temp,_path,_path+".bak"); else File.Move(temp,_path);
  }
  /// <summary>
  /// Runs the presentation poll every call, then the rest on a timer unless blocked.
  /// </summary>
  internal void Tick() { PollChallenger();
    if (_blocked || Time.unscaledTimeAsDouble<_next) return;
    // Polls every 0.1 s while a summon is pending or no priest site is shown, otherwise every 0.5
    // s.
    _next = Time.unscaledTimeAsDouble + (_pending is not null || _site<0 ? .1 : .5);
    try {
      PresentPriest();
      if (ZNet.instance.IsServer()) { RecordProgress(); SearchSummon(); }
      // Boss handling starts only after SearchSummon has saved a real boss ID.
      if (!ZNet.instance.IsServer() || !_record.allocated || _record.bossId==0) return;
      var id=new ZDOID(_record.bossUser,_record.bossId);
      var boss=ZDOMan.instance.GetZDO(id);
      // A missing boss ZDO ends the allocation only once a result is recorded; otherwise the run
      // is kept and checked again next Tick.
      if (boss is null) { if (_record.result.Length>0) { _record.allocated=false; Save(); } return; }
      if (!Matches(boss)) throw new InvalidDataException("Odin challenge identity differs; preserving receipt.");
      WatchChallenger(); AcceptResult(boss);
      if (_record.result.Length>0) return;
      CoordinateRecall(boss); DismissStrayCompanions(boss);
      var playerZdo=ZDOMan.instance.GetZDO(new ZDOID(_record.playerUser,_record.playerId));
      // Death counts only when the recorded body ZDO is loaded and still belongs to the insulter.
      var victimGone=playerZdo is not null && playerZdo.GetLong(ZDOVars.s_playerID)==_record.insulter &&
        (playerZdo.GetBool(ZDOVars.s_dead) || playerZdo.GetFloat(ZDOVars.s_health,1)<=0);
      // The host's own player counts as ready when it exists; a remote peer must be connected and
      // ready.
      var peerReady=_record.peer==ZNet.GetUID()?Player.m_localPlayer!=null:ZNet.instance.GetPeer(_record.peer)is{} peer&&peer.IsReady();
      var liveCharacter=_record.peer==ZNet.GetUID()?(Player.m_localPlayer==null?ZDOID.None:Player.m_localPlayer.GetZDOID()):(ZNet.instance.GetPeer(_record.peer)is{} peer2?peer2.m_characterID:ZDOID.None);
      // A ready peer now controlling a different character also ends the challenge.
      var wrongCharacter=peerReady&&liveCharacter!=ZDOID.None && liveCharacter!=new ZDOID(_record.playerUser,_record.playerId);
      // _missingAt marks when the peer stopped being ready; 30 s without it triggers failure.
      if (peerReady) _missingAt=0; else if (_missingAt==0) _missingAt=Time.unscaledTimeAsDouble;
      // The failure RPC is sent to the boss owner on every Tick while any of these holds, until
      // the boss yields and AcceptResult records the result.
      if (victimGone || wrongCharacter || _missingAt>0 && Time.unscaledTimeAsDouble-_missingAt>=30)
        ZRoutedRpc.instance.InvokeRoutedRPC(boss.GetOwner(),id,"mellarel.beyond.odin.challenge-failure",_record.run);
    } catch (Exception error) {
      _blocked=true; _log.LogError($"Allfather summons paused; original receipt retained: {error}");
    }
  }
  /// <summary>
  /// The host keeps a priest site chosen from stones around the start temple and shows it locally.
  /// Clients ask the host for the site and report it when blocked. Both then add the map pin and
  /// build the priest model when the player is close enough.
  /// </summary>
  private void PresentPriest() {
    if (!Temple(out var temple)) return;
    if (ZNet.instance.IsServer()) {
      // Stones are rescanned while no site is placed or the placement uses an older layout.
      if (!_record.priestPlaced || _record.priestLayout!=2)
        if (Heightmap.FindHeightmap(temple)!=null) RefreshPriestStones(temple);
      if (_record.priestPlaced) {
        // Placements from an older layout or more than 24 m (576 = 24²) from the temple are
        // discarded.
        if (_record.priestLayout!=2 ||
            new Vector2(Priest.x-temple.x,Priest.z-temple.z).sqrMagnitude>576f) { _record.priestPlaced=false; Save(); }
      }
      // Every 2 s the host rechecks a placed site whose terrain is loaded; a blocked site, or one
      // whose clear height has moved more than 0.4 m, is rejected.
      if (_record.priestPlaced && Heightmap.FindHeightmap(Priest)!=null && Time.unscaledTimeAsDouble>=_siteCheck) {
        _siteCheck=Time.unscaledTimeAsDouble+2;
        if (!_placement.TryPriest(Priest,out var site) || Mathf.Abs(site.y-Priest.y)>.4f) RejectSite();
      }
      if (!_record.priestPlaced) {
        if (Heightmap.FindHeightmap(temple)==null || _priestStones.Count==0) { HidePriest(); return; }
        // Once all 48 candidates are used up, the search waits out the 30-second retry time and
        // then starts again with no rejections.
        if (_siteCursor>=48) {
          if (Time.unscaledTimeAsDouble<_retrySites) { HidePriest(); return; }
          _siteCursor=0; Array.Clear(_rejectedSites,0,_rejectedSites.Length); _retrySites=Time.unscaledTimeAsDouble+30;
        }
        // Up to 6 candidates are tried per call, and the first clear one is saved.
        for (var sent=0;sent<6 && _siteCursor<48;sent++) {
          var candidate=_siteCursor++;
          if (_rejectedSites[candidate]) continue;
          // candidate/6 picks the stone and candidate%6 the inset; for example candidate 13 uses
          // stone 2 (modulo the stone count) and inset 1.
          var stone=_priestStones[candidate/6%_priestStones.Count];
          var outward=temple-stone.center; outward.y=0; outward.Normalize();
          var side=Vector3.Cross(Vector3.up,outward);
          OdinPlacementRules.PriestInset(candidate%6,out var first,out var second);
          // Starts at the stone centre, steps outward away from the temple by the stone's
          // half-size on that axis plus the first inset, then sideways by the second.
          var position=stone.center+outward*(stone.extents.x*Mathf.Abs(outward.x)+stone.extents.z*Mathf.Abs(outward.z)+first)+side*second;
          if (_placement.TryPriest(position,out var clear)) {
            _record.priestPlaced=true;_record.priestLayout=2;_record.priestSite=candidate;
            _record.priestX=clear.x;_record.priestY=clear.y;_record.priestZ=clear.z;
            Save(); break;
          }
        }
      }
      if (_record.priestPlaced) ApplySite(_record.priestSite,Priest);
      else { HidePriest(); return; }
    } else if (Player.m_localPlayer!=null) {
      // Clients within 120 m of the temple ask for the site every 2 s.
      if ((Player.m_localPlayer.transform.position-temple).sqrMagnitude<120*120 && Time.unscaledTimeAsDouble>=_sitePoll) {
        _sitePoll=Time.unscaledTimeAsDouble+2;
        _network.Request(new(){kind="odin_site"});
        // If the shown site is not clear locally, the client reports it and hides the priest until
        // the host answers.
        if (_site>=0 && Heightmap.FindHeightmap(_priestPosition)!=null && !_placement.Clear(_priestPosition,.7f,2.2f,true)) { _network.Request(new(){kind="odin_site_blocked",odinSite=_site}); HidePriest(); }
      }
    }
    // Nothing visual is built on a headless instance.
    if (_site<0 || SystemInfo.graphicsDeviceType==UnityEngine.Rendering.GraphicsDeviceType.Null) return;
    // The pin is re-added whenever a new Minimap instance appears.
    if (Minimap.instance!=null && _map!=Minimap.instance) {
      if (_map!=null && _pin!=null) _map.RemovePin(_pin);
      _map=Minimap.instance;
      _pin=_map.AddPin(_priestPosition,Minimap.PinType.Icon4,"Allfather's Priest",false,false,0,default);
    }
    // The model is built only within 100 m and over loaded terrain.
    if (_priest!=null || Player.m_localPlayer==null || (Player.m_localPlayer.transform.position-_priestPosition).sqrMagnitude>100*100 || Heightmap.FindHeightmap(_priestPosition)==null) return;
    var haldor=PrefabManager.Instance.GetPrefab("Haldor");
    if (haldor==null) return;
    var v=temple-_priestPosition;v.y=0;
    // Faces the temple, falling back to forward when the priest stands almost on its centre.
    _priest=OdinPriest.Build(haldor,_priestPosition,Quaternion.LookRotation(v.sqrMagnitude<.01f?Vector3.forward:v));
  }
  /// <summary>
  /// Reads the StartTemple location icon and rejects non-finite positions.
  /// </summary>
  private static bool Temple(out Vector3 position) {
    position=default;
    return ZoneSystem.instance!=null && ZoneSystem.instance.GetLocationIcon("StartTemple",out position) && OdinPlacement.Finite(position);
  }
  /// <summary>
  /// Setting _site to -1 makes ApplySite rebuild everything for the next site.
  /// </summary>
  private void HidePriest() {
    if (_priest!=null) UnityEngine.Object.Destroy(_priest); _priest=null;
    if (_map!=null && _pin is not null) _map.RemovePin(_pin);
    _pin=null; _map=null; _site=-1;
  }
  /// <summary>
  /// Site moves under 1 cm (0.0001 = 0.01²) keep the current model and pin.
  /// </summary>
  private void ApplySite(int site,Vector3 position) {
    if (site==_site && (_priestPosition-position).sqrMagnitude<.0001f) return;
    HidePriest();_site=site;_priestPosition=position;
  }
  /// <summary>
  /// Marks the current site as rejected, restarts the candidate walk and delays the next full retry
  /// by 30 s.
  /// </summary>
  private void RejectSite() {
    if (_record.priestSite is>=0 and<48) _rejectedSites[_record.priestSite]=true;
    _record.priestPlaced=false; _siteCursor=0; _retrySites=Time.unscaledTimeAsDouble+30;
    Save(); HidePriest();
  }
  /// <summary>
  /// Client-side handler for site orders; -1 hides the priest, and out-of-range sites or positions
  /// over 24 m from the temple are ignored.
  /// </summary>
  internal void AcceptSite(TrialOrder order) {
    if (ZNet.instance.IsServer() || order.world!=ZNet.instance.GetWorldUID() || !Temple(out var temple)) return;
    if (order.odinSite<0) { HidePriest(); return; }
    if (order.odinSite is>=48 || !OdinPlacement.Finite(order.position) || new Vector2(order.position.x-temple.x,order.position.z-temple.z).sqrMagnitude>576f) return;
    ApplySite(order.odinSite,order.position);
  }
  internal void Insult() => _network.Request(CharacterRequest.WithCharacter(new(){kind="odin_insult",odinSite=_site}));
  /// <summary>
  /// Runs at most every 2 s. It keeps active boss stones between 6 and 24 m from the temple (36 and
  /// 576 squared), sorted by angle around it, and only the first 8, so candidate indexes stay the
  /// same between scans.
  /// </summary>
  private void RefreshPriestStones(Vector3 temple) {
    if (Time.unscaledTimeAsDouble<_stonePoll) return; _stonePoll=Time.unscaledTimeAsDouble+2;
    _priestStones.Clear();
    foreach (var stone in Resources.FindObjectsOfTypeAll<BossStone>()) {
      if (!stone.gameObject.scene.IsValid() || !stone.gameObject.activeInHierarchy || stone.m_mesh==null) continue;
      var bounds=stone.m_mesh.bounds; var distance=bounds.center-temple; distance.y=0;
      if (distance.sqrMagnitude>=36 && distance.sqrMagnitude<=576) _priestStones.Add(bounds);
    }
    _priestStones.Sort((a,b) => Mathf.Atan2(a.center.z-temple.z,a.center.x-temple.x).CompareTo(Mathf.Atan2(b.center.z-temple.z,b.center.x-temple.x)));
    if (_priestStones.Count>8) _priestStones.RemoveRange(8,_priestStones.Count-8);
  }
  /// <summary>
  /// The notice text is capped at 4096 before sending.
  /// </summary>
  private void Notice(long peer,string message)=>_network.Order(peer,new(){kind="odin_notice",message=L.BoundWire(L.Wire(message),4096)});
  /// <summary>
  /// Host entry point for all client requests. Any exception blocks the service and tells the
  /// sender the receipt was preserved.
  /// </summary>
  internal void Request(long peer,TrialRequest request) {
    if (!ZNet.instance.IsServer() || _blocked) return;
    try {
      if (request.kind=="odin_result") {
        // A result is taken only from the peer that owns the boss, for the current run.
        var z=ZDOMan.instance.GetZDO(new ZDOID(request.targetUser,request.targetId)); if (z is not null&&z.GetOwner()==peer&&request.run==_record.run&&Matches(z)) AcceptResult(z); return; }
      if (request.kind=="odin_view") { CameraRequest(peer,request); return; }
      if (request.kind=="odin_recall") { RecallRequest(peer,request); return; }
      if (request.kind is "odin_site" or "odin_site_blocked") {
        if (!TryPlayer(peer,out var player) || !Temple(out var temple)) return;
        // Site requests from players over 130 m from the temple are ignored.
        var fromTemple=player.GetPosition()-temple; if (fromTemple.sqrMagnitude>130*130) return;
        if (request.kind=="odin_site_blocked") {
          // A block report counts only for the current site, from within 16 m of the priest, and
          // at most once every 2 s per peer.
          if (_record.priestPlaced && request.odinSite==_record.priestSite && (player.GetPosition()-Priest).sqrMagnitude<16*16 && (!_siteBlocks.TryGetValue(peer,out var blocked)||Time.unscaledTimeAsDouble-blocked>=2)) { _siteBlocks[peer]=Time.unscaledTimeAsDouble; RejectSite(); }
          return;
        }
        // Site queries are answered at most once a second per peer.
        if (_siteRequests.TryGetValue(peer,out var last) && Time.unscaledTimeAsDouble-last<1) return;
        _siteRequests[peer]=Time.unscaledTimeAsDouble;
        _network.Order(peer,new(){kind="odin_site",world=ZNet.instance.GetWorldUID(),odinSite=_record.priestPlaced?_record.priestSite:-1,position=Priest});
        return;
      }
      if (request.kind!="odin_insult" || !_record.priestPlaced) return;
      // Insults are throttled to one per second per peer.
      if (_requests.TryGetValue(peer,out var previous) && Time.unscaledTimeAsDouble-previous<1) return;
      _requests[peer]=Time.unscaledTimeAsDouble;
      if (!TryPlayer(peer,out var zdo) || zdo.GetBool(ZDOVars.s_dead) || zdo.GetFloat(ZDOVars.s_health,1)<=0) return;
      var radius=zdo.GetPosition()-Priest; var horizontal=new Vector2(radius.x,radius.z);
      // The insulter must be within 4 m horizontally and 5 m vertically of the priest.
      if (horizontal.sqrMagnitude>4*4 || Mathf.Abs(radius.y)>5) return;
      if (request.odinSite!=_record.priestSite || !_placement.Clear(Priest,.7f,2.2f,true)) {
        Notice(peer,L.Wire("The priest is finding room inside the stone circle. Try again in a moment.")); return; }
      // CanStart checks for an allocated or pending run and for the cooldown. Another loaded
      // Challenger or an unready tribute still blocks.
      if (OdinChallengeRules.CanStart(_record.allocated||_pending!=null,DateTime.UtcNow.Ticks,_record.cooldown)) {
        foreach (var character in Character.GetAllCharacters())
          if (character.GetComponent<OdinAgent>() is { Actor: OdinActor.Challenger }) { Notice(peer,L.Wire("The Allfather is already present.")); return; }
        if (!OdinTributeItems.Ready) { Notice(peer,L.Wire("The Allfather's tribute is not ready. Check beyond_status.")); return; }
        RecordProgress();
        // A victory whose progress has not yet been credited blocks a new challenge.
        if (ProgressCreditRules.PendingVictory(_record.result,_record.progressEpoch,_record.progressRecorded)) { Notice(peer,L.Wire("The previous challenge's character completion still needs confirmation. Keep its saved evidence.")); return; }
        var epoch=_captureProgress(peer,request);
        if (!Guid.TryParseExact(epoch,"N",out _)) { Notice(peer,L.Wire("Waiting for this character's saved Beyond account. Try again in a moment.")); return; }
        // Nothing is allocated yet; SearchSummon looks for an arrival spot on the following Ticks.
        _pending=new(){peer=peer,body=zdo.m_uid,centre=zdo.GetPosition(),started=Time.unscaledTimeAsDouble,epoch=epoch}; return;
      }
      // For example, a cooldown with 125 s left shows "02:05".
      Notice(peer,_record.allocated||_pending!=null?L.Wire("The Allfather's challenge is already underway."):L.Wire("The Allfather will hear your insult in {0}.",TimeSpan.FromSeconds(OdinChallengeRules.Remaining(_record.cooldown,DateTime.UtcNow.Ticks)).ToString("mm\\:ss")));
    } catch (Exception error) { _blocked=true; _log.LogError($"Allfather summon refused; allocation evidence retained: {error}"); Notice(peer,L.Wire("The challenge could not be confirmed. Its receipt has been preserved; check the host log.")); }
  }
  /// <summary>
  /// Cancels when the insulter's body changes, dies or 15 s pass. Otherwise it tries 6 boss offsets
  /// per call, rotated by the body's facing. The first clear spot with an attack line gets the
  /// Challenger.
  /// </summary>
  private void SearchSummon() {
    var pending=_pending; if (pending is null) return;
    if (!TryPlayer(pending.peer,out var body) || body.m_uid!=pending.body || body.GetBool(ZDOVars.s_dead) || body.GetFloat(ZDOVars.s_health,1)<=0 ||
        Time.unscaledTimeAsDouble-pending.started>15) { _pending=null; Notice(pending.peer,L.Wire("The challenge was cancelled before arrival. You may insult the Allfather again.")); return; }
    for (var sent=0;sent<6 && pending.cursor<192;sent++) {
      var index=pending.cursor++; OdinPlacementRules.BossOffset(index,out var x,out var z,out _);
      if (!_placement.TryBoss(body.GetPosition()+body.GetRotation()*new Vector3(x,0,z),out var position) || !OdinPlacement.AttackLine(position,body.GetPosition())) continue;
      foreach (var character in Character.GetAllCharacters())
        if (character.GetComponent<OdinAgent>() is { Actor: OdinActor.Challenger }) { _pending=null; Notice(pending.peer,L.Wire("The Allfather is already present.")); return; }
      var prefab=EnemyPrefabRegistry.Require(OdinCombatRules.Prefab(OdinActor.Challenger));
      // The receipt is saved as allocated with a new run and boss ID 0 before the spawn, then
      // saved again with the real ID; Tick skips boss handling while the ID is 0.
      _record.allocated=true;_record.run=Guid.NewGuid().ToString("N");_record.result="";_record.bossUser=0;_record.bossId=0;_record.progressEpoch=pending.epoch;_record.progressRecorded=false;
      _record.insulter=body.GetLong(ZDOVars.s_playerID);_record.peer=pending.peer;
      _record.playerUser=body.m_uid.UserID;_record.playerId=body.m_uid.ID;Save();_pending=null;
      var facing=body.GetPosition()-position; facing.y=0;
      var instance=UnityEngine.Object.Instantiate(prefab,position,Quaternion.LookRotation(facing.normalized));
      // The host must own the new instance to write its tags.
      var view=instance.GetComponent<ZNetView>();if (view==null||!view.IsValid()||!view.IsOwner()) throw new InvalidOperationException("New Allfather has no host authority.");
      // These tags are what Matches later checks to tie the boss to this receipt.
      var zdo=view.GetZDO();zdo.Set("mellarel.beyond.odin.challenge",_record.run);zdo.Set("mellarel.beyond.odin.insulter",_record.insulter);zdo.Set("mellarel.beyond.odin.insulterBody",body.m_uid);
      zdo.Set("mellarel.beyond.odin.hovering",true);zdo.Set("mellarel.beyond.odin.levitation",2);zdo.Set("mellarel.beyond.odin.tributeFallback",Priest);
      instance.GetComponent<Character>().m_flying=true; instance.GetComponent<Rigidbody>().useGravity=false;
      _record.bossUser=zdo.m_uid.UserID;_record.bossId=zdo.m_uid.ID;Save();
      _missingAt=0;
      _log.LogInfo($"Allfather close hovering arrival selected site {index}, position={position}.");
      _network.Order(pending.peer,new(){kind="odin_thunder",world=ZNet.instance.GetWorldUID(),run=_record.run,targetUser=zdo.m_uid.UserID,targetId=zdo.m_uid.ID});
      return;
    }
    // All 192 offsets failed, so the insult is dropped and nothing is allocated.
    if (pending.cursor>=192) { _pending=null; _log.LogWarning("Allfather arrival exhausted all192 nearby low-hover sites; no actor allocated."); Notice(pending.peer,L.Wire("No clear ground-level arrival space remains nearby. Try the other side of the circle.")); }
  }
  /// <summary>
  /// Resolves a peer to its character ZDO, using the local player for the host's own UID, and
  /// requires a non-zero player ID.
  /// </summary>
  private static bool TryPlayer(long peer,out ZDO player) {
    player=null;
    if (peer==ZNet.GetUID()) {
      var view=Player.m_localPlayer==null?null:Player.m_localPlayer.GetComponent<ZNetView>();
      if (view==null||!view.IsValid()) return false;
      player=view.GetZDO();
    } else {
      var eosPeer=ZNet.instance.GetPeer(peer); if (eosPeer is null||!eosPeer.IsReady()) return false;
      player=ZDOMan.instance.GetZDO(eosPeer.m_characterID);
    }
    return player is not null && player.GetLong(ZDOVars.s_playerID)!=0;
  }
  /// <summary>
  /// The boss must match the receipt's ZDOID, the Challenger prefab, the run, the insulter and the
  /// insulter's body.
  /// </summary>
  private bool Matches(ZDO boss) => _record.allocated &&
    boss.m_uid==new ZDOID(_record.bossUser,_record.bossId) && boss.GetPrefab()==OdinCombatRules.Prefab(OdinActor.Challenger).GetStableHashCode() &&
    boss.GetString("mellarel.beyond.odin.challenge")==_record.run && boss.GetLong("mellarel.beyond.odin.insulter")==_record.insulter && boss.GetZDOID("mellarel.beyond.odin.insulterBody")==new ZDOID(_record.playerUser,_record.playerId);
  /// <summary>
  /// A non-zero yield means the fight has ended, and the failed flag picks the result. The first
  /// result is saved; a victory also sets a 10-minute cooldown, and a failure sends the defeat
  /// order. The challenge-ack is resent on every call.
  /// </summary>
  private void AcceptResult(ZDO boss) {
    if (boss.GetLong("mellarel.beyond.odin.yield")==0) return;
    var failed=boss.GetBool("mellarel.beyond.odin.failed");
    var result=failed?"failure":"victory";
    if (_record.result.Length==0) {
      _record.result=result; if (!failed) _record.cooldown=DateTime.UtcNow.AddMinutes(10).Ticks;
      Save(); if (failed) _network.Order(_record.peer,new(){kind="odin_defeat",world=ZNet.instance.GetWorldUID(),run=_record.run});
    }
    // A boss reporting a different result from the saved one blocks the service.
    if (_record.result!=result) throw new InvalidDataException("Conflicting Allfather result; preserve both receipts.");
    RecordProgress();
    ZRoutedRpc.instance.InvokeRoutedRPC(boss.GetOwner(),boss.m_uid,"mellarel.beyond.odin.challenge-ack",_record.run);
  }
  /// <summary>
  /// Credits a victory's progress once; when the grant returns false, it is tried again on later
  /// calls.
  /// </summary>
  private void RecordProgress() {
    if (!ProgressCreditRules.PendingVictory(_record.result,_record.progressEpoch,_record.progressRecorded)) return;
    if (!_grantProgress(_record.insulter,_record.progressEpoch)) return;
    _record.progressRecorded=true;Save();
  }
  /// <summary>
  /// Removes the on-screen texts, the priest model and the pin.
  /// </summary>
  public void Dispose() { ClearOdinText(); if (_priest!=null) UnityEngine.Object.Destroy(_priest); if (_map!=null&&_pin!=null) _map.RemovePin(_pin); }
  /// <summary>
  /// True while the thunder intro, the taunt or a dialogue lease holds the centre text.
  /// </summary>
  private bool ReadingOdin(double now) => _introRun.Length>0 || _tauntPending || now<_tauntUntil || now<_dialogueUntil;
  /// <summary>
  /// Extends the dialogue lease by at most 19 s; non-finite or non-positive values are ignored.
  /// </summary>
  internal void KeepDialogue(float seconds) {
    if (float.IsFinite(seconds) && seconds>0) _dialogueUntil=Math.Max(_dialogueUntil,Time.unscaledTimeAsDouble+Mathf.Min(seconds,19f));
  }
  /// <summary>
  /// Shows the thunder line once per run, with a 4-second lease that watch orders can extend.
  /// </summary>
  private void BeginThunder(TrialOrder order) {
    if (order.run==_introShown || order.targetId==0 || Player.m_localPlayer==null) return;
    _introShown=order.run; _introRun=order.run; _introBoss=new(order.targetUser,order.targetId);
    _introLease=Time.unscaledTimeAsDouble+4;
    Player.m_localPlayer.Message(MessageHud.MessageType.Center,L.Resolve(ThunderText));
  }
  /// <summary>
  /// Keeps the given line fully visible only while it is the one on screen and the HUD is not
  /// hidden.
  /// </summary>
  private static void PinCentre(string value) {
    if (MessageHud.instance==null || Hud.IsUserHidden()) return;
    var text=MessageHud.instance.m_messageCenterText;
    if (text!=null && text.text==L.Text(value)) text.CrossFadeAlpha(1,0,true);
  }
  private static void FadeCentre(string value) {
    if (MessageHud.instance==null) return;
    var text=MessageHud.instance.m_messageCenterText;
    if (text!=null && text.text==L.Text(value)) text.CrossFadeAlpha(0,.6f,true);
  }
  /// <summary>
  /// Ends the intro 3 s after the boss arrives, when the challenge ends, on death, or when the
  /// lease lapses; until then the line is pinned. A normal arrival keeps the dialogue lease for 5
  /// more seconds.
  /// </summary>
  private void PollOdinText(Player player,double now) {
    if (_introRun.Length==0) return;
    var boss=ZDOMan.instance.GetZDO(_introBoss);
    var arrived=boss is not null && boss.GetString("mellarel.beyond.odin.challenge")==_introRun && boss.GetLong("mellarel.beyond.odin.arrival")>0 &&
      OdinAgent.Now-OdinAgent.Seconds(boss.GetLong("mellarel.beyond.odin.arrival"))>=3;
    var ended=boss is not null && (boss.GetString("mellarel.beyond.odin.challenge")!=_introRun || boss.GetLong("mellarel.beyond.odin.yield")>0);
    if (arrived || ended || player.IsDead() || now>=_introLease) {
      _introRun=""; FadeCentre(ThunderText);
      if (arrived && !ended) KeepDialogue(5);
    } else PinCentre(ThunderText);
  }
  /// <summary>
  /// Shows the held-back ready message once no Odin text needs the centre and the player is alive
  /// and not teleporting.
  /// </summary>
  private void FlushReady(Player player,double now) {
    if (!_readyDeferred || ReadingOdin(now) || player.IsDead() || player.IsTeleporting()) return;
    _readyDeferred=false; player.Message(MessageHud.MessageType.Center,L.Text("Beyond is ready."));
  }
  /// <summary>
  /// Fades both Odin lines and clears every text lease and pending flag.
  /// </summary>
  private void ClearOdinText() {
    FadeCentre(ThunderText); FadeCentre(DefeatText);
    _introRun=""; _dialogueUntil=_tauntUntil=0; _readyDeferred=_tauntPending=false;
  }
}
