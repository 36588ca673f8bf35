/*
 * Runs a host-authoritative down-and-revive system for party members and draws its local feedback.
 * On the server, Tick gathers revival contexts, keeps one HostParty per valid run, drains queued
 * client "down", "hold" and "cancel" requests through Handle, and broadcasts per-peer state
 * packets through Send. Clients, and the host's own player through Deliver, apply those states in
 * Accept, which drives the local downed, revived and died transitions and a networked downed
 * marker. TickLocal turns a held Use button into throttled hold requests. State older than two
 * seconds disables rescue input, beacons and markers; TickPresentation and Draw render from the
 * latest accepted packet, and the static _current instance lets static hooks reach the host
 * parties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using Beyond.Core;
using UnityEngine;

namespace Beyond.Plugin.Runtime
{
    internal sealed class RevivalService : IDisposable
    {
        /// <summary>
        /// RPC name, registered on each new ZRoutedRpc instance; requests and state packets both
        /// travel on it.
        /// </summary>
        private const string Rpc="mellarel.beyond.revival.v1";
        /// <summary>
        /// ZDO key holding the world UID while the owner is downed and 0 otherwise, so a marker
        /// written in a different world does not match IsManagedTarget.
        /// </summary>
        private const string DownKey="mellarel.beyond.downed";
        /// <summary>
        /// Set by the constructor and cleared only by Dispose of that same instance; static hooks
        /// do nothing or return false or 0 while it is null.
        /// </summary>
        private static RevivalService? _current;
        /// <summary>
        /// Unscaled time, so every timer here ignores Time.timeScale.
        /// </summary>
        private static double Now=>Time.unscaledTimeAsDouble;
        private readonly ManualLogSource _log;
        private ZRoutedRpc? _rpc;
        private ZNet? _world;
        /// <summary>
        /// Latest accepted state for the local visit; _received is when it arrived, and the
        /// two-second freshness checks compare against it.
        /// </summary>
        private RevivalPacket? _state;
        /// <summary>
        /// Deadlines on the Now clock: host poll, broadcast, resend of an unconfirmed down request,
        /// hold-request throttle, and the moment a local down ends in death.
        /// </summary>
        private double _received,_nextHost,_nextSend,_pendingUntil,_nextHold,_localDownUntil;
        /// <summary>
        /// _sequence counts every packet the host sends; a zero _holdingTarget means no channel is
        /// in progress; _pendingEpisode and _pendingCheckpoint are repeated on each down retry.
        /// </summary>
        private long _sequence,_holdingTarget,_holdingEpisode,_pendingEpisode,_pendingCheckpoint;
        private bool _pending,_disposed;
        private Material? _beaconMaterial;
        private readonly Dictionary<long,GameObject> _beacons=new();
        /// <summary>
        /// Scratch list so beacons can be removed after enumerating _beacons rather than during it.
        /// </summary>
        private readonly List<long> _retiredBeacons=new();
        private string _beaconRun="";
        /// <summary>
        /// Latched after any beacon failure; nothing in this class resets it, so 3D beacons stay
        /// off for this instance while text and markers continue.
        /// </summary>
        private bool _beaconsUnavailable;
        /// <summary>
        /// Host-side parties keyed by run string with ordinal comparison.
        /// </summary>
        private readonly Dictionary<string,HostParty> _parties=new(StringComparer.Ordinal);
        /// <summary>
        /// Requests arriving by RPC wait here until the host poll, so they are handled after the
        /// roster has been refreshed.
        /// </summary>
        private readonly Queue<(long sender,RevivalPacket packet)> _inbox=new();
        private string _localRun="";
        private long _localCharacter;
        private GUIStyle? _rescueTitle,_rescueBody,_rescueMarker;
        private readonly List<RevivalContext> _contexts=new();
        /// <summary>
        /// Runs whose roster failed validation; packets for them are ignored and their warning is
        /// logged once.
        /// </summary>
        private readonly HashSet<string> _invalidContexts=new(StringComparer.Ordinal);

        /// <summary>
        /// Fills destination with other teammates who are Active or Down, flagging the downed ones,
        /// and returns how many were written. The cap is the smaller of destination.Length and 15,
        /// so a 10-slot array with 20 members yields at most 10. The result is 0 when presentation
        /// is inactive, the player is teleporting, or the state belongs to another run or world.
        /// Members with character 0 or a non-finite position are skipped.
        /// </summary>
        internal static int CopyMapFriends(string run,FriendlyMapPoint[] destination)
        {
            RevivalService? service=_current;Player? player=Player.m_localPlayer;
            if(service==null||player==null||!service.PresentationActive(player)||player.IsTeleporting()||service._state!.run!=run||service._state.world!=service._world!.GetWorldUID())return 0;
            int count=0;foreach(RevivalMemberPacket member in service._state.members){if(count>=destination.Length||count>=15)break;if(member.character!=player.GetPlayerID()&&member.character!=0&&(member.life==(int)RevivalLife.Active||member.life==(int)RevivalLife.Down)&&Finite(member.position))destination[count++]=new FriendlyMapPoint(member.position,member.life==(int)RevivalLife.Down);}return count;
        }

        /// <summary>
        /// Checks that the service, player, world and state are usable and that the local visit's
        /// run and token match the state; freshness is not checked here.
        /// </summary>
        private bool PresentationVisit(Player? player)
            =>!_disposed&&player!=null&&!player.IsDead()&&_world!=null&&_world==ZNet.instance&&_world.GetWorld()!=null&&_state!=null&&LocalVisit(out string run,out string token)&&run==_state.run&&token==_state.token;

        /// <summary>
        /// Adds freshness: the last state must have arrived within two seconds.
        /// </summary>
        private bool PresentationActive(Player? player)=>PresentationVisit(player)&&Now-_received<=2;

        /// <summary>
        /// Per-frame sync of beacon objects with the downed members of the current state; inactive
        /// presentation removes them all.
        /// </summary>
        private void TickPresentation()
        {
            Player? player=Player.m_localPlayer;if(!PresentationActive(player)){ClearPresentation();return;}
            // Switching runs drops the previous run's beacons before the dictionary is reused.
            if(_beaconRun!=_state!.run){ClearPresentation();_beaconRun=_state.run;}
            _retiredBeacons.Clear();
            // First pass retires beacons whose member is no longer visible or whose GameObject was
            // destroyed elsewhere (Unity null).
            foreach(KeyValuePair<long,GameObject> active in _beacons)
            {
                bool visible=false;
                foreach(RevivalMemberPacket member in _state.members)
                {
                    if(member.character==active.Key&&BeaconVisible(member,player!)){visible=true;break;}
                }
                if(!visible||active.Value==null)_retiredBeacons.Add(active.Key);
            }
            // Removal happens after the loop because changing a Dictionary during foreach throws.
            foreach(long character in _retiredBeacons){if(_beacons[character]!=null)UnityEngine.Object.Destroy(_beacons[character]);_beacons.Remove(character);}
            // After a failure only the 3D beacons stop; Draw still shows panels and markers.
            if(_beaconsUnavailable)return;
            try
            {
                foreach(RevivalMemberPacket member in _state.members)
                {
                    if(!BeaconVisible(member,player!))continue;
                    if(!_beacons.TryGetValue(member.character,out GameObject? beacon))
                    {
                        // At most 15 beacons exist; break ends the pass once the cap is reached.
                        if(_beacons.Count>=15)break;
                        beacon=CreateBeacon();_beacons.Add(member.character,beacon);
                    }
                    // Raised 0.08 units so the ring sits just above the reported ground position.
                    beacon.transform.position=member.position+Vector3.up*0.08f;
                }
            }
            catch(Exception exception)
            {
                // Any exception latches unavailability and removes partially built beacons.
                _beaconsUnavailable=true;ClearPresentation();
                _log.LogWarning("Local revive beacon unavailable; rescue text and controls remain active: "+exception.GetType().Name);
            }
        }

        /// <summary>
        /// Visible only for downed members other than the local player within 150 m; squared
        /// distances are compared, so the limit is 22500.
        /// </summary>
        private static bool BeaconVisible(RevivalMemberPacket member,Player player)
            =>member.life==(int)RevivalLife.Down&&member.character!=player.GetPlayerID()&&(member.position-player.transform.position).sqrMagnitude<=150f*150f;

        /// <summary>
        /// Builds a beacon from a vertical column and a ground ring, sharing one lazily created
        /// material. It throws when no supported shader exists; TickPresentation catches that and
        /// disables beacons.
        /// </summary>
        private GameObject CreateBeacon()
        {
            if(_beaconMaterial==null)
            {
                Shader? shader=Shader.Find("Sprites/Default");
                if(shader==null||!shader.isSupported)throw new InvalidOperationException("No supported local beacon shader.");
                _beaconMaterial=new Material(shader){name="Beyond local rescue red",color=Color.white,mainTexture=Texture2D.whiteTexture};
            }
            // DontSave keeps the beacon out of saved scenes.
            GameObject root=new("Beyond local downed teammate beacon"){hideFlags=HideFlags.DontSave};
            // On any failure the root is destroyed before rethrowing, so no half-built object is
            // left in the scene.
            try
            {
                // The column runs from the root origin to 5.5 units up and fades from a darker
                // opaque red to a more transparent one.
                LineRenderer column=BeaconLine(root,"Dark red column",2,0.42f);
                column.startColor=new Color(0.65f,0.015f,0.035f,0.85f);column.endColor=new Color(0.35f,0.005f,0.015f,0.35f);
                column.SetPosition(0,Vector3.zero);column.SetPosition(1,Vector3.up*5.5f);
                LineRenderer ring=BeaconLine(root,"Dark red rescue ring",32,0.09f);
                ring.loop=true;ring.startColor=ring.endColor=new Color(0.70f,0.025f,0.045f,0.95f);
                // 32 points on a 0.9-radius circle at 2π/32 ≈ 0.196 rad steps, 0.02 up; loop joins
                // the last point to the first.
                for(int index=0;index<32;index++){float angle=index*Mathf.PI*2f/32f;ring.SetPosition(index,new Vector3(Mathf.Cos(angle)*0.9f,0.02f,Mathf.Sin(angle)*0.9f));}
                return root;
            }
            catch{UnityEngine.Object.Destroy(root);throw;}
        }

        /// <summary>
        /// Adds a child LineRenderer in local space, so moving the root moves the whole shape;
        /// shadows are off.
        /// </summary>
        private LineRenderer BeaconLine(GameObject root,string name,int count,float width)
        {
            GameObject child=new(name);child.transform.SetParent(root.transform,false);
            LineRenderer line=child.AddComponent<LineRenderer>();line.sharedMaterial=_beaconMaterial;line.useWorldSpace=false;line.positionCount=count;line.widthMultiplier=width;
            line.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;line.receiveShadows=false;
            return line;
        }

        /// <summary>
        /// Destroys all beacons and forgets the run so the next tick rebuilds from scratch; the
        /// material is kept for reuse.
        /// </summary>
        private void ClearPresentation()
        {
            foreach(GameObject beacon in _beacons.Values)if(beacon!=null)UnityEngine.Object.Destroy(beacon);
            _beacons.Clear();_retiredBeacons.Clear();_beaconRun="";
        }

        /// <summary>
        /// Also destroys the shared material, which ClearPresentation keeps.
        /// </summary>
        private void DisposePresentation()
        {
            ClearPresentation();
            if(_beaconMaterial!=null)UnityEngine.Object.Destroy(_beaconMaterial);
            _beaconMaterial=null;
        }

        /// <summary>
        /// Immediate-mode overlay. A panel appears while the local player is downed (countdown,
        /// even with stale state) or, with fresh state, when a rescue target is in reach (prompt
        /// and progress bar). Distance markers over visible downed teammates follow only while the
        /// state is fresh.
        /// </summary>
        internal void Draw()
        {
            Player? player=Player.m_localPlayer;
            if(!PresentationVisit(player))return;
            bool live=Now-_received<=2;
            // Stale state with the local player not downed draws nothing.
            if(!live&&!Integration.RevivalPlayer.Holding)return;
            // Scale follows screen height against 1080: 1440 gives 1.33, while 720 gives 0.67 and
            // is clamped to 0.7.
            float scale=Mathf.Clamp(Screen.height/1080f,0.7f,2f);
            Font? ornamental=Jotunn.Managers.GUIManager.Instance?.AveriaSerif ?? GUI.skin.font;
            // Styles are created once; font and sizes are reapplied each call so resolution
            // changes take effect.
            _rescueTitle??=RescueStyle();
            _rescueBody??=RescueStyle();
            _rescueMarker??=RescueStyle();
            _rescueTitle.font=_rescueBody.font=_rescueMarker.font=ornamental;
            _rescueTitle.fontSize=Mathf.RoundToInt(44*scale);
            _rescueBody.fontSize=Mathf.RoundToInt(30*scale);
            _rescueMarker.fontSize=Mathf.RoundToInt(32*scale);
            // A rescue target is only looked up while the state is fresh and the local player is
            // not downed.
            RevivalMemberPacket? target=live&&!Integration.RevivalPlayer.Holding?RescueTarget(player!):null;
            if(Integration.RevivalPlayer.Holding || target!=null)
            {
                // The panel is at most 680×scale wide, keeps a 12-pixel margin on each side and
                // starts at 72% of screen height.
                float width=Mathf.Min(Screen.width-24,680*scale),height=168*scale;Rect panel=new((Screen.width-width)/2,Screen.height*0.72f,width,height);
                Fill(panel,new Color(0.04f,0.005f,0.010f,0.920f));Fill(new Rect(panel.x,panel.y,panel.width,4*scale),new Color(0.70f,0.025f,0.045f));
                // Countdown rounds up and stops at zero: 3.2 seconds left shows 4.
                string title=Integration.RevivalPlayer.Holding?L.Format("DOWNED — {0}s",Math.Max(0,(int)Math.Ceiling(_localDownUntil-Now))):L.Text("REVIVE TEAMMATE");
                GUI.Label(new Rect(panel.x+8,panel.y+10*scale,panel.width-16,58*scale),L.Resolve(title),_rescueTitle);
                string hold=Integration.RevivalPlayer.Holding?L.Text("Waiting for a teammate"):L.Format("Hold [{0}] for 2 seconds",UseBinding());
                float bodyWidth=_rescueBody.CalcSize(new GUIContent(hold)).x;float maxBody=panel.width-24*scale;
                // Shrinks the body font to fit the panel: text 600 wide against a 500 limit at
                // size 30 becomes floor(30·500/600)=25, but never below 20×scale. The size is
                // reset on the next call.
                if(bodyWidth>maxBody)_rescueBody.fontSize=Mathf.Max(Mathf.RoundToInt(20*scale),Mathf.FloorToInt(_rescueBody.fontSize*maxBody/bodyWidth));
                GUI.Label(new Rect(panel.x+8,panel.y+70*scale,panel.width-16,48*scale),L.Resolve(hold),_rescueBody);
                if(target!=null)
                {
                    // The bar fill width is the target's channel progress clamped to 0..1.
                    Rect bar=new(panel.x+24*scale,panel.y+132*scale,panel.width-48*scale,18*scale);Fill(bar,new Color(0.20f,0.08f,0.10f));Fill(new Rect(bar.x,bar.y,bar.width*Mathf.Clamp01(target.progress),bar.height),new Color(0.80f,0.035f,0.065f));
                }
            }
            Camera? camera=Utils.GetMainCamera();if(!live||camera==null)return;
            foreach(RevivalMemberPacket member in _state!.members)
            {
                if(!BeaconVisible(member,player!))continue;
                // Anchored 2.2 units above the member; z≤0 means the point is behind the camera.
                Vector3 point=camera.WorldToScreenPoint(member.position+Vector3.up*2.2f);if(point.z<=0)continue;
                // GUI y runs from the top, so the screen y is flipped; the 340×52 box is centred
                // on the point.
                Rect marker=new(point.x-170*scale,Screen.height-point.y-26*scale,340*scale,52*scale);Fill(marker,new Color(0.080f,0.005f,0.015f,0.880f));
                GUI.Label(marker,L.Format("DOWNED · {0} m",Mathf.RoundToInt(Vector3.Distance(player!.transform.position,member.position))),_rescueMarker);
            }
        }

        private static GUIStyle RescueStyle()=>new(GUI.skin.label){alignment=TextAnchor.MiddleCenter,wordWrap=false,fontStyle=FontStyle.Bold,normal={textColor=Color.white}};

        /// <summary>
        /// Produces a label for the Use binding. For keyboard it is the bound string, or "E" if
        /// none. For a controller, the value of a name="..." attribute in the bound string is
        /// mapped to a button label, and unknown or unparsable names give a generic label.
        /// </summary>
        private static string UseBinding()
        {
            bool controller=ZInput.IsGamepadActive();
            string path=Localization.instance?.GetBoundKeyString(controller?"JoyUse":"Use",true)??"";
            if(!controller)return string.IsNullOrEmpty(path)?L.Text("E"):path;
            int start=path.IndexOf("name=\"",StringComparison.Ordinal);if(start<0)return string.IsNullOrEmpty(path)?L.Text("Use (controller)"):path;
            // Adding 6 skips past the six characters of name=" to the start of the value.
            start+=6;int end=path.IndexOf('"',start);if(end<0)return L.Text("Use (controller)");
            return path.Substring(start,end-start) switch
            {
                "button_a"=>L.Text("A"),"button_b"=>L.Text("B"),"button_x"=>L.Text("X"),"button_y"=>L.Text("Y"),
                "button_cross"=>L.Text("Cross"),"button_circle"=>L.Text("Circle"),"button_square"=>L.Text("Square"),"button_triangle"=>L.Text("Triangle"),
                "button_lb"=>L.Text("LB"),"button_rb"=>L.Text("RB"),"button_lt"=>L.Text("LT"),"button_rt"=>L.Text("RT"),
                "button_ls"=>L.Text("Left stick"),"button_rs"=>L.Text("Right stick"),
                "button_l1"=>L.Text("L1"),"button_r1"=>L.Text("R1"),"button_l2"=>L.Text("L2"),"button_r2"=>L.Text("R2"),
                "button_l3"=>L.Text("L3"),"button_r3"=>L.Text("R3"),
                "dpad_up"=>L.Text("D-pad up"),"dpad_down"=>L.Text("D-pad down"),"dpad_left"=>L.Text("D-pad left"),"dpad_right"=>L.Text("D-pad right"),
                "lshoulder"=>L.Text("L"),"rshoulder"=>L.Text("R"),"ltrigger"=>L.Text("ZL"),"rtrigger"=>L.Text("ZR"),
                "lstick_pressed"=>L.Text("Left stick"),"rstick_pressed"=>L.Text("Right stick"),
                _=>L.Text("Use (controller)")
            };
        }

        /// <summary>
        /// GUI.color is restored in finally, so a failed draw does not tint later GUI calls.
        /// </summary>
        private static void Fill(Rect rect,Color color)
        {
            Color previous=GUI.color;
            try{GUI.color=color;GUI.DrawTexture(rect,Texture2D.whiteTexture);}finally{GUI.color=previous;}
        }

        /// <summary>
        /// The newest instance becomes _current and replaces any earlier one.
        /// </summary>
        internal RevivalService(ManualLogSource log){_log=log;_current=this;}
        /// <summary>
        /// The local player counts as downed while its local hold state is on; any player counts
        /// when their ZDO carries the current world's downed marker.
        /// </summary>
        internal static bool IsDowned(Player player)=>player!=null&&((player==Player.m_localPlayer&&Integration.RevivalPlayer.Holding)||IsManagedTarget(player));

        /// <summary>
        /// Protection applies only to the local player, until RevivalPlayer.ProtectionUntil on the
        /// Now clock.
        /// </summary>
        internal static bool IsProtected(Player player) => player == Player.m_localPlayer && Now < Integration.RevivalPlayer.ProtectionUntil;

        /// <summary>
        /// Requires a valid network view and a marker equal to the current world UID; the 0 default
        /// never matches a real UID check with no marker written.
        /// </summary>
        internal static bool IsManagedTarget(Player? player)
        {
            if(player==null||ZNet.instance==null||ZNet.instance.GetWorld()==null)return false;
            ZNetView? view=player.GetComponent<ZNetView>();
            return view!=null&&view.IsValid()&&view.GetZDO().GetLong(DownKey,0)==ZNet.instance.GetWorldUID();
        }
        /// <summary>
        /// Host-side lookups; false when there is no service or party, or the character is not a
        /// member.
        /// </summary>
        internal static bool IsDowned(string run,long character)
            =>_current?._parties.TryGetValue(run,out HostParty? party)is true&&party.Policy.Get(character)is RevivalMember member&&member.Life==RevivalLife.Down;
        internal static bool IsEliminated(string run,long character)
            =>_current?._parties.TryGetValue(run,out HostParty? party)is true&&party.Policy.Get(character)is RevivalMember member&&member.Life==RevivalLife.Eliminated;
        /// <summary>
        /// Also true for unknown runs or characters, since neither lookup matches.
        /// </summary>
        internal static bool Fighter(string run,long character)=>!IsDowned(run,character)&&!IsEliminated(run,character);
        /// <summary>
        /// True without a service or party; otherwise at least one alive peer must be an Active
        /// member.
        /// </summary>
        internal static bool HasFighters(string run)
            =>_current is null||!_current._parties.TryGetValue(run,out HostParty? party)||party.Context.Peers.Any(p=>p.Alive&&party.Policy.Get(p.Character) is {Life: RevivalLife.Active});
        /// <summary>
        /// Returns true while the character is downed, which suppresses native death, and false
        /// once eliminated. Otherwise it gives a 0.75-second grace from the first observed death:
        /// first call at t=10 records 10, a call at 10.5 returns true, one at 10.8 returns false.
        /// Tick clears the record once the peer is alive again.
        /// </summary>
        internal static bool DelayNativeDeath(string run,long character)
        {
            if(_current?._parties.TryGetValue(run,out HostParty? party)!=true)return false;
            if(party.Policy.Get(character) is RevivalMember member&&member.Life==RevivalLife.Down)return true;
            if(party.Policy.Get(character) is RevivalMember {Life:RevivalLife.Eliminated})return false;
            if(!party.DeadSince.TryGetValue(character,out double since))party.DeadSince[character]=since=Now;
            return Now-since<0.75;
        }
        internal static void NotifyDeath(string run,long character)
        {
            if(_current?._parties.TryGetValue(run,out HostParty? party)is true)party.Policy.Eliminate(character);
        }
        /// <summary>
        /// Forwarded to Complete, which ignores checkpoints that are not higher than the party's
        /// current one.
        /// </summary>
        internal static void Checkpoint(string run,long checkpoint)
        {
            if(_current?._parties.TryGetValue(run,out HostParty? party)is true)_current.Complete(party,checkpoint);
        }

        internal static bool TryDown(Player player)=>_current?.Down(player)??false;

        internal static void Damaged(Player player)
        {
            // Damage to the local player ends any revive channel it was running.
            if(player==Player.m_localPlayer)_current?.CancelHold();
        }

        internal static void Attacked(Player player)
        {
            if(player!=Player.m_localPlayer)return;
            // Attacking also ends spawn protection immediately.
            Integration.RevivalPlayer.ProtectionUntil=0;
            _current?.CancelHold();
        }

        /// <summary>
        /// Order per frame: world checks, RPC registration, host work (at most 25 polls per
        /// second), then local input, the RevivalPlayer tick and presentation.
        /// </summary>
        internal void Tick()
        {
            if(_disposed)return;
            // Without a world, scene or RPC router, all local and host state is dropped.
            if(ZNet.instance==null||ZNet.instance.GetWorld()==null||ZNetScene.instance==null||ZRoutedRpc.instance==null){ClearWorld();return;}
            // A different ZNet instance is treated as a new session and wiped before use.
            if(_world!=ZNet.instance){ClearWorld();_world=ZNet.instance;}
            // Registered once per router instance; a new router gets a fresh registration.
            if(_rpc!=ZRoutedRpc.instance){_rpc=ZRoutedRpc.instance;_rpc.Register<ZPackage>(Rpc,Receive);}
            if(ZNet.instance.IsServer()&&Now>=_nextHost)
            {
                _nextHost=Now+0.04;
                Gather();
                foreach(HostParty hosted in _parties.Values)
                {
                    if(_invalidContexts.Contains(hosted.Context.Run))continue;
                    // Roster reconciliation: a member with no peer is eliminated, an alive peer
                    // clears its death grace, and a dead peer is eliminated once the grace
                    // expires.
                    foreach(RevivalMember member in hosted.Policy.Members)
                    {
                        RevivalPeer? peer=hosted.Context.Peers.FirstOrDefault(p=>p.Character==member.Character);
                        if(peer==null)hosted.Policy.Eliminate(member.Character);
                        else if(peer.Alive)hosted.DeadSince.Remove(member.Character);
                        else if(!DelayNativeDeath(hosted.Context.Run,member.Character))hosted.Policy.Eliminate(member.Character);
                    }
                    hosted.Policy.Tick(Now);
                    // An advance of the context's checkpoint completes it for the party, as the
                    // static Checkpoint hook does.
                    if(hosted.Context.Checkpoint>hosted.Checkpoint)Complete(hosted,hosted.Context.Checkpoint);
                }
                // Requests are handled only after the roster refresh and policy tick above.
                while(_inbox.Count>0){var received=_inbox.Dequeue();Handle(received.sender,received.packet);}
                // Requests can start/cancel a rescue whose duration has already
                // elapsed in this same frame. Re-tick every hosted party before
                // broadcast so the next packet cannot lag completion by one poll.
                foreach(HostParty hosted in _parties.Values)if(!_invalidContexts.Contains(hosted.Context.Run))hosted.Policy.Tick(Now);
                // Periodic broadcast at most every 0.2 seconds for every party, on top of the
                // event-driven Send calls.
                if(Now>=_nextSend){_nextSend=Now+0.2;foreach(HostParty hosted in _parties.Values)Send(hosted);}
            }
            TickLocal();
            Integration.RevivalPlayer.Tick();
            TickPresentation();
        }

        /// <summary>
        /// Rebuilds the context list each poll. A run must be a 32-hex-digit "N"-format GUID with
        /// at most 16 peers, each having a valid and unique character identity.
        /// </summary>
        private void Gather()
        {
            _contexts.Clear();
            BeyondPlugin.Instance?.Runtime?.AppendRevivalContexts(_contexts);
            BeyondPlugin.Instance?.RiftWalk?.AppendRevivalContexts(_contexts);
            // Runs that no longer appear lose their rejected mark, so they are re-evaluated if
            // they return.
            _invalidContexts.RemoveWhere(run=>!_contexts.Any(context=>context.Run==run));
            foreach(RevivalContext context in _contexts)
            {
                // Revalidate before creating or refreshing a revive party.
                if(!Guid.TryParseExact(context.Run,"N",out _)||context.Peers.Count>16||context.Peers.Any(p=>!RevivalParty.IsCharacterIdentity(p.Character))||context.Peers.Select(p=>p.Character).Distinct().Count()!=context.Peers.Count)
                {
                    // HashSet.Add returns false for an already rejected run, so the warning is
                    // logged once until the run becomes valid or disappears.
                    if(_invalidContexts.Add(context.Run))_log.LogWarning("Revival roster rejected: invalid run, missing/duplicate identity or party limit exceeded.");
                    continue;
                }
                _invalidContexts.Remove(context.Run);
                if(!_parties.TryGetValue(context.Run,out HostParty? hosted))
                {
                    // New parties need an active, non-empty context and at most 4 may exist;
                    // existing parties keep refreshing even when their context is inactive.
                    if(!context.Active||context.Peers.Count==0||_parties.Count>=4)continue;
                    hosted=new HostParty{Policy=new RevivalParty(context.Run,context.Peers.Select(p=>p.Character)),Context=context};_parties.Add(context.Run,hosted);
                }
                hosted.Context=context;
                // Late joiners are enrolled; members whose peer has gone are eliminated by Tick.
                foreach(RevivalPeer peer in context.Peers)if(hosted.Policy.Get(peer.Character)==null)hosted.Policy.Enroll(peer.Character);
            }
            // ToArray snapshots the stale keys so the dictionary is not changed while being
            // enumerated.
            foreach(string run in _parties.Keys.Where(run=>!_contexts.Any(c=>c.Run==run)).ToArray())_parties.Remove(run);
        }

        /// <summary>
        /// Applies a checkpoint only when it is non-negative and strictly higher: from -1,
        /// checkpoint 0 is accepted and a repeated 0 is ignored. The policy ticks first so expired
        /// downs settle. Nothing happens when no fighters remain; otherwise channels are cleared
        /// and state is broadcast.
        /// </summary>
        private void Complete(HostParty party,long checkpoint)
        {
            if(_world==null||_world.GetWorld()==null||_invalidContexts.Contains(party.Context.Run))return;
            if(checkpoint<0||checkpoint<=party.Checkpoint)return;
            party.Policy.Tick(Now);
            if(!HasFighters(party.Context.Run))return;
            party.Policy.CompleteCheckpoint(checkpoint,Now);party.ChannelHelpers.Clear();party.Checkpoint=checkpoint;Send(party);
        }

        /// <summary>
        /// A sender is authenticated by matching both its peer id and its token to a roster entry
        /// that has a membership.
        /// </summary>
        private void Handle(long sender,RevivalPacket packet)
        {
            if(_invalidContexts.Contains(packet.run)||!_parties.TryGetValue(packet.run,out HostParty? party))return;
            RevivalPeer? peer=party.Context.Peers.FirstOrDefault(p=>p.Peer==sender&&p.Token==packet.token);
            RevivalMember? membership=peer==null?null:party.Policy.Get(peer.Character);
            if(peer==null||membership==null)return;
            if(packet.kind=="down")
            {
                // Stale checkpoints or episodes are answered with current state so the client can
                // correct itself.
                if(packet.checkpoint!=party.Checkpoint){Send(party);return;}
                if(packet.episode<=membership.Episode){Send(party);return;}
                // A down is granted only for exactly the next episode (Episode 2 requires 3),
                // while the context is active or before any checkpoint, and when another alive
                // Active member exists.
                if((party.Context.Active||party.Context.Checkpoint<0)&&packet.episode==membership.Episode+1&&party.Context.Peers.Any(p=>p.Character!=peer.Character&&p.Alive&&party.Policy.Get(p.Character) is RevivalMember {Life:RevivalLife.Active})&&party.Policy.TryDown(peer.Character,packet.checkpoint,Now)){Send(party);return;}
                // A down that cannot be granted eliminates the member unless they are already
                // downed.
                if(membership.Life!=RevivalLife.Down){party.Policy.Eliminate(peer.Character);Send(party);}
                return;
            }
            // Cancel and hold must refer to the current checkpoint; stale ones are dropped without
            // reply.
            if(packet.checkpoint!=party.Checkpoint)return;
            if(packet.kind=="cancel"){party.Policy.Cancel(peer.Character);party.ChannelHelpers.Remove(peer.Character);return;}
            // Helpers must be alive and Active in an active context.
            if(!party.Context.Active||!peer.Alive||membership.Life!=RevivalLife.Active)return;
            // The limits match RescueTarget: within 3 m, at most 2 m of height difference, and a
            // clear line through the piece, static_solid and terrain layers.
            RevivalPeer? target=party.Context.Peers.FirstOrDefault(p=>p.Character==packet.target);
            // Every accepted live action must prove co-location with its target.
            if(target==null||Vector3.Distance(peer.Position,target.Position)>3||Math.Abs(peer.Position.y-target.Position.y)>2||Physics.Linecast(peer.Position+Vector3.up,target.Position+Vector3.up*0.5f,LayerMask.GetMask("piece","static_solid","terrain"),QueryTriggerInteraction.Ignore)){party.Policy.Cancel(peer.Character);party.ChannelHelpers.Remove(peer.Character);return;}
            // The first hold starts a channel and records the helper; later holds keep it going; a
            // failed Hold drops the helper so the next hold restarts; a finished revive broadcasts
            // at once.
            if(packet.kind=="hold")
            {
                if(!party.ChannelHelpers.Contains(peer.Character))
                {
                    if(!party.Policy.TryStart(peer.Character,target.Character,packet.episode,Now))return;
                    party.ChannelHelpers.Add(peer.Character);
                }
                if(!party.Policy.Hold(peer.Character,target.Character,packet.episode,Now)){party.ChannelHelpers.Remove(peer.Character);return;}
                if(party.Policy.TryFinish(peer.Character,target.Character,packet.episode,Now)){party.ChannelHelpers.Remove(peer.Character);Send(party);}
            }
        }

        /// <summary>
        /// Sends each peer its own packet with that peer's token. Members carry non-negative
        /// remaining down time, channel progress and their peer's position, or zero when no peer
        /// exists.
        /// </summary>
        private void Send(HostParty party)
        {
            if(_world==null||_world.GetWorld()==null||_invalidContexts.Contains(party.Context.Run))return;
            foreach(RevivalPeer destination in party.Context.Peers)
            {
                RevivalPacket packet=new() {kind="state",world=_world.GetWorldUID(),sequence=++_sequence,run=party.Context.Run,token=destination.Token,active=party.Context.Active,checkpoint=party.Checkpoint,members=party.Policy.Members.Select(m=>new RevivalMemberPacket(){character=m.Character,episode=m.Episode,life=(int)m.Life,revives=m.Revives,remaining=(float)Math.Max(0,m.DownUntil-Now),progress=(float)party.Policy.ChannelProgress(m.Character,Now),position=party.Context.Peers.FirstOrDefault(p=>p.Character==m.Character)?.Position??Vector3.zero}).ToArray()};
                Deliver(destination.Peer,packet);
            }
        }

        /// <summary>
        /// Packets for this machine's own peer go straight to Accept instead of over RPC.
        /// </summary>
        private void Deliver(long peer,RevivalPacket packet)
        {
            if(peer==ZNet.GetUID()){Accept(packet);return;}
            ZPackage package=new();package.Write(ProtocolJson.Write(packet));
            _rpc!.InvokeRoutedRPC(peer,Rpc,package);
        }

        /// <summary>
        /// long.MinValue means "use the checkpoint from the current state"; on the host the request
        /// is handled directly.
        /// </summary>
        private void Request(string kind,long target=0,long episode=0,long checkpoint=long.MinValue)
        {
            if(_state==null||_world==null||_world.GetWorld()==null||_rpc==null)return;
            RevivalPacket packet=new() {kind=kind,world=_world.GetWorldUID(),run=_state.run,token=_state.token,target=target,episode=episode,checkpoint=checkpoint==long.MinValue?_state.checkpoint:checkpoint};
            if(_world.IsServer()){Handle(ZNet.GetUID(),packet);return;}
            ZNetPeer? server=_world.GetServerPeer();
            if(server!=null){ZPackage package=new();package.Write(ProtocolJson.Write(packet));_rpc.InvokeRoutedRPC(server.m_uid,Rpc,package);}            
        }

        /// <summary>
        /// Packets over 12000 bytes are dropped. The host accepts only known peers or itself, and
        /// clients accept only the server peer.
        /// </summary>
        private void Receive(long sender,ZPackage package)
        {
            if(_disposed||_world==null||_world.GetWorld()==null||package.Size()>12000)return;
            if(_world.IsServer()?(sender!=ZNet.GetUID()&&_world.GetPeer(sender)==null):(_world.GetServerPeer() is not {} server||server.m_uid!=sender))return;
            try
            {
                RevivalPacket? packet=ProtocolJson.Read<RevivalPacket>(package.ReadString());
                // Checkpoint -1 is allowed as "none completed"; version, world, GUID formats and
                // member count are checked for every kind.
                if(packet==null||packet.version!=1||packet.world!=_world.GetWorldUID()||!Guid.TryParseExact(packet.run,"N",out _)||!Guid.TryParseExact(packet.token,"N",out _)||packet.episode<0||packet.checkpoint<-1||packet.members==null||packet.members.Length>16)return;
                if(_world.IsServer())
                {
                    // Requests must carry no members, and at most 128 may wait in the inbox.
                    if(packet.kind is not "down" and not "hold" and not "cancel"||packet.members.Length!=0||_inbox.Count>=128)return;
                    // Validate before enqueueing even an empty malformed request.
                    // The queue is bounded, and the host ticks immediately after
                    // draining it, so bad requests do not accumulate between ticks.
                    if(!RevivalParty.IsRequestTarget(packet.kind,packet.target))return;
                    _inbox.Enqueue((sender,packet));
                }
                else if(packet.kind=="state"&&packet.sequence>0&&packet.checkpoint>=-1)
                {
                    // State members must be unique valid identities with life 0..2, revives 0..3,
                    // remaining 0..45, progress 0..1 and a finite position.
                    if(packet.members.Select(m=>m.character).Distinct().Count()==packet.members.Length&&packet.members.All(m=>RevivalParty.IsCharacterIdentity(m.character)&&m.episode>=0&&m.life>=0&&m.life<=2&&m.revives>=0&&m.revives<=3&&Finite(m.position)&&!float.IsNaN(m.remaining)&&m.remaining>=0&&m.remaining<=45&&!float.IsNaN(m.progress)&&m.progress>=0&&m.progress<=1))Accept(packet);
                }
            }
            catch(Exception exception){_log.LogDebug("Rejected revival packet: "+exception.GetType().Name);}
        }

        private static bool Finite(Vector3 p)=>!float.IsNaN(p.x)&&!float.IsInfinity(p.x)&&!float.IsNaN(p.y)&&!float.IsInfinity(p.y)&&!float.IsNaN(p.z)&&!float.IsInfinity(p.z);

        /// <summary>
        /// A rift walk visit takes precedence over the glade client's visit.
        /// </summary>
        private bool LocalVisit(out string run,out string token)
        {
            if(BeyondPlugin.Instance?.RiftWalk?.LocalRevivalVisit(out run,out token)==true)return true;
            if(BeyondPlugin.Instance?.Runtime?.Client?.LocalRevivalVisit(out string? gladeRun,out string? gladeToken)==true){run=gladeRun!;token=gladeToken!;return true;}
            run=token="";return false;
        }

        /// <summary>
        /// Applies a state only for the current visit and token and, within the same run, only with
        /// a higher sequence. Down enters local downed state; Active while downed revives;
        /// Eliminated while downed or pending dies.
        /// </summary>
        private void Accept(RevivalPacket packet)
        {
            Player? player=Player.m_localPlayer;
            if(player==null||!LocalVisit(out string run,out string token)||run!=packet.run||token!=packet.token||(_state!=null&&_state.run==run&&packet.sequence<=_state.sequence))return;
            RevivalMemberPacket? mine=packet.members.FirstOrDefault(m=>m.character==player.GetPlayerID());if(mine==null)return;
            RevivalMemberPacket? previousMine=_state?.members.FirstOrDefault(m=>m.character==player.GetPlayerID());
            // The previous checkpoint counts only for the same run; otherwise -1.
            long previousCheckpoint=_state is {run:var previousRun}&&previousRun==run?_state.checkpoint:-1;
            _state=packet;_received=Now;
            // A change of run or character releases any stale local down first.
            if(_localRun!=run||_localCharacter!=player.GetPlayerID()){ReleaseLocal();_localRun=run;_localCharacter=player.GetPlayerID();}
            // Keeps the earlier of the local deadline and the server's remaining time: a local 40
            // s against a server 30 s leaves 30 s.
            if(mine.life==(int)RevivalLife.Down){_pending=false;_localDownUntil=_localDownUntil>0?Math.Min(_localDownUntil,Now+mine.remaining):Now+mine.remaining;Integration.RevivalPlayer.Enter(player);SetDownMarker(player,true);}
            else if(mine.life==(int)RevivalLife.Active&&Integration.RevivalPlayer.Holding)
            {
                // While our own down request is still unconfirmed, an Active state
                // only counts once the server has a later episode or has advanced
                // the checkpoint; a stale state with neither marker is ignored.
                if(!_pending||(previousMine!=null&&mine.episode>previousMine.episode)||packet.checkpoint>previousCheckpoint){_pending=false;SetDownMarker(player,false);Integration.RevivalPlayer.Revive(player,packet.checkpoint>previousCheckpoint);}
            }
            else if(mine.life==(int)RevivalLife.Eliminated&&(Integration.RevivalPlayer.Holding||_pending)){_pending=false;SetDownMarker(player,false);Integration.RevivalPlayer.Die(player);}
        }

        /// <summary>
        /// Called when the local player would die. It refuses unless state is fresh and active, the
        /// visit matches, revives are below 3 and another member is Active; it returns true if
        /// already downed. Otherwise it enters downed state, sets the marker, cancels its own
        /// channel, and sends a down request retried every 0.5 s with a 45 s local deadline.
        /// </summary>
        private bool Down(Player player)
        {
            if(player!=Player.m_localPlayer||player.IsDead()||Integration.RevivalPlayer.GuardingDeath||_world==null||_world!=ZNet.instance||_world.GetWorld()==null||_state==null||!_state.active||Now-_received>2||!LocalVisit(out string run,out string token)||run!=_state.run||token!=_state.token)return false;
            if(Integration.RevivalPlayer.Holding)return true;
            RevivalMemberPacket? mine=_state.members.FirstOrDefault(m=>m.character==player.GetPlayerID());
            if(mine==null||mine.life!=(int)RevivalLife.Active||mine.revives>=3||!_state.members.Any(m=>m.character!=mine.character&&m.life==(int)RevivalLife.Active))return false;
            _pending=true;_pendingUntil=Now+0.5;_pendingEpisode=mine.episode+1;_localDownUntil=Now+45;_pendingCheckpoint=_state.checkpoint;_localRun=run;_localCharacter=player.GetPlayerID();
            Integration.RevivalPlayer.Enter(player);
            SetDownMarker(player,true);
            CancelHold();Request("down",0,_pendingEpisode,_pendingCheckpoint);return true;
        }

        private static void SetDownMarker(Player player,bool down)
        {
            // Only the owner of the view writes the ZDO marker.
            ZNetView? view=player.GetComponent<ZNetView>();
            if(view!=null&&view.IsValid()&&view.IsOwner())
                view.GetZDO().Set(DownKey,down&&ZNet.instance!=null&&ZNet.instance.GetWorld()!=null?ZNet.instance.GetWorldUID():(long)0);
        }

        /// <summary>
        /// Drives the local side each frame: downed timers and retries, or rescue input while fit
        /// to help.
        /// </summary>
        private void TickLocal()
        {
            Player? player=Player.m_localPlayer;
            // Losing the visit, or changing run or character while downed, resets the local side.
            if(player==null||!LocalVisit(out string run,out _)||(run!=_localRun&&Integration.RevivalPlayer.Holding)||(player.GetPlayerID()!=_localCharacter&&Integration.RevivalPlayer.Holding)){ReleaseLocal();_state=null;return;}
            if(Integration.RevivalPlayer.Holding)
            {
                if(player.IsDead()){ReleaseLocal();return;}
                // When the local deadline passes without a revive, the player dies locally.
                if(Now>=_localDownUntil){_pending=false;SetDownMarker(player,false);Integration.RevivalPlayer.Die(player);return;}
                // Repeats the down request every 0.5 s until Accept clears _pending.
                if(_pending&&Now>=_pendingUntil)
                {
                    _pendingUntil=Now+0.5;
                    Request("down",0,_pendingEpisode,_pendingCheckpoint);
                }
                return;
            }
            // Stale or inactive state, death, teleport, cutscene, free-fly or any capturing UI
            // cancels the channel.
            if(_state==null||Now-_received>2||!_state.active||player.IsDead()||player.IsTeleporting()||player.InCutscene()||GameCamera.InFreeFly()||Integration.MenuInput.OtherUi||InventoryGui.IsVisible()||PassiveTree.UI.TreeWindow.IsOpen||ProphecyView.IsOpen||Integration.GlobalChatView.IsCapturingInput||(BeyondPlugin.Instance?.Runtime?.Client?.MenuOwnsInput??false)){CancelHold();return;}
            if(!ZInput.GetButton("Use")&&!ZInput.GetButton("JoyUse")){CancelHold();return;}
            RevivalMemberPacket? target=RescueTarget(player);
            if(target==null){CancelHold();return;}
            // A new target or episode cancels the old channel on the host before starting another.
            if(_holdingTarget!=target.character||_holdingEpisode!=target.episode){CancelHold();_holdingTarget=target.character;_holdingEpisode=target.episode;}
            // Holds are sent at most every 0.15 s while the button is held.
            if(Now>=_nextHold){_nextHold=Now+0.15;Request("hold",target.character,target.episode);}
        }

        /// <summary>
        /// Returns null unless the target is within 3 m, within 2 m of height and not blocked, the
        /// same tests the host applies.
        /// </summary>
        private RevivalMemberPacket? RescueTarget(Player player)
        {
            if(_state==null)return null;
            // Retain the initial target for the whole channel; a later aim
            // change does not select a new revive subject.
            RevivalMemberPacket? target=_holdingTarget==0?AimTarget(player):_state.members.FirstOrDefault(m=>m.character==_holdingTarget&&m.episode==_holdingEpisode&&m.life==(int)RevivalLife.Down);
            if(target==null||Vector3.Distance(player.transform.position,target.position)>3||Math.Abs(player.transform.position.y-target.position.y)>2||Physics.Linecast(player.transform.position+Vector3.up,target.position+Vector3.up*0.5f,LayerMask.GetMask("piece","static_solid","terrain"),QueryTriggerInteraction.Ignore))return null;
            return target;
        }

        /// <summary>
        /// Picks the nearest downed teammate within 3 m whose chest lies inside the camera's
        /// forward cone (dot above 0.65, about 49°); with no camera the cone is skipped.
        /// </summary>
        private RevivalMemberPacket? AimTarget(Player player)
        {
            if(_state==null)return null;
            Camera? camera=Utils.GetMainCamera();
            return _state.members.Where(m=>m.life==(int)RevivalLife.Down&&m.character!=player.GetPlayerID()&&Vector3.Distance(player.transform.position,m.position)<=3&&(camera==null||Vector3.Dot(camera.transform.forward,(m.position+Vector3.up-camera.transform.position).normalized)>0.65f)).OrderBy(m=>(m.position-player.transform.position).sqrMagnitude).FirstOrDefault();
        }

        /// <summary>
        /// A cancel is sent only when a channel exists; resetting _nextHold lets the next hold go
        /// out immediately.
        /// </summary>
        private void CancelHold(){if(_holdingTarget!=0)Request("cancel",0,0);_holdingTarget=_holdingEpisode=0;_nextHold=0;}
        private void ReleaseLocal(){if(Player.m_localPlayer!=null)SetDownMarker(Player.m_localPlayer,false);Integration.RevivalPlayer.Release();_pending=false;_localDownUntil=0;_localRun="";_localCharacter=0;CancelHold();}
        /// <summary>
        /// Resets everything tied to the session, including the packet sequence and host timers.
        /// </summary>
        private void ClearWorld(){ReleaseLocal();_state=null;_parties.Clear();_inbox.Clear();_contexts.Clear();ClearPresentation();_invalidContexts.Clear();_world=null;_sequence=0;_nextHost=_nextSend=0;}
        /// <summary>
        /// Safe to call twice; _current is cleared only if it still points at this instance.
        /// </summary>
        public void Dispose(){if(_disposed)return;ClearWorld();DisposePresentation();_disposed=true;if(ReferenceEquals(_current,this))_current=null;}
        /// <summary>
        /// Checkpoint -1 means none completed; DeadSince holds death-grace start times;
        /// ChannelHelpers lists helpers whose channel has started.
        /// </summary>
        private sealed class HostParty{internal RevivalParty Policy=null!;internal RevivalContext Context=null!;internal long Checkpoint=-1;internal readonly Dictionary<long,double> DeadSince=new();internal readonly HashSet<long> ChannelHelpers=new();}
    }
}
