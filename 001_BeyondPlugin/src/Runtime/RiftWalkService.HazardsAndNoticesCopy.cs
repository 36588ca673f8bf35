/*
 * Runs the host and client sides of several in-Rift extras that share the partial class's session
 * table, local visit fields and journal. A developer command can queue a shrine in the current
 * room. Summon-credit checks limit kill credit to players inside the same Rift run. Terminal-room
 * supply chests are first frozen into the journal and later published at a probed position.
 * Empowered tablets add fracture hazards that the host places and broadcasts each second, and that
 * each client draws and applies as timed fire damage. The file also drives the one-off theme
 * notice and the trader-portal request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;
using Beyond.Plugin.Integration;
using Beyond.Plugin.World;
using Beyond.Core;

namespace Beyond.Plugin.Runtime;

internal sealed partial class RiftWalkService : IDisposable {
	/// <summary>
	/// Only the local host can use this, and only while standing inside a paid Rift in a member
	/// slot that is ready, eligible and in the "inside" phase. Each failed check returns a
	/// user-facing reason instead of throwing.
	/// </summary>
	internal string ForceShrine(RiftShrineKind kind) {
		Player player=Player.m_localPlayer;
		if(ZNet.instance?.IsServer() != true || player == null || player.IsDead() || player.IsTeleporting() || _world != ZNetScene.instance || !RiftShrineRules.ValidKind((int)kind))return "Use beyond_rift_shrine <type> with devcommands as the local host inside a paid Rift.";
		foreach(Session session in _sessions.Values){
			// The session is picked by matching the caller's network UID to a member whose
			// character, readiness, eligibility and phase agree and whose shrine area contains the
			// player; other sessions are skipped.
			if(!session.Members.TryGetValue(ZNet.GetUID(), out Member member) || member.Character != player.GetPlayerID() || !member.Ready || !member.Eligible || member.Phase != "inside" || !ShrineContains(session.Run, player.transform.position))continue;
			if(session.Endless?.Stream == null || session.Journal == null || session.Plan == null || session.Shrines.Failed)return "Shrine evidence is unavailable or stopped; enter an active paid Rift.";
			if(!Beyond.Plugin.Integration.RiftShrineBuffs.Ready)return Beyond.Plugin.Integration.RiftShrineBuffs.UnavailableReason;
			long room=session.Endless.Stream.RoomAtOrNearest(player.transform.position);
			if(!session.Endless.Stream.RoomReady(room) || session.Endless.Stream.RoomRetiring(room) || session.Endless.Stream.RoomScene(room)?.ContainsPosition(player.transform.position) != true)return "Move fully inside a supported Rift room first.";
			// A room gets at most one shrine decision. An existing entry that is rolled, consumed
			// or skipped blocks the command.
			if(session.Shrines.Rooms.TryGetValue(room, out ShrineRoom existing) && (existing.Rolled || existing.Consumed || existing.Skipped))return "This room already rolled, placed, consumed or safely omitted its shrine. Use another room.";
			try{
				// An untouched existing entry is reused so its id stays stable. Otherwise the room
				// plan is rebuilt from the endless seed and given a fresh 32-hex-digit id.
				ShrineRoom state=existing ?? new ShrineRoom{Room=EndlessRiftStreamPlanner.GetRoom(session.Endless.Seed,room), Id=Guid.NewGuid().ToString("N")};
				// The offer is journaled before any state changes. If Append throws, the room
				// stays unrolled and FailShrines stops shrine work for the session.
				session.Journal.Append("shrine-developer-offer",new{run=session.Run,slot=session.Slot,room,plan=state.Room.ContentHash,id=state.Id,kind=(int)kind,peerId=member.Peer,member=member.Character,debug=true});
				state.Rolled=true;state.Kind=kind;session.Shrines.Rooms[room]=state;
				return "Shrine queued near this room's centre; placement keeps routes and combat space clear. It activates once for the living party.";
			}catch(Exception e){FailShrines(session,e);return "Shrine work stopped with its evidence retained; no shrine or reward was replayed.";}
		}
		return "Enter your active paid Rift as the local host before using beyond_rift_shrine.";
	}
	/// <summary>
	/// The outputs are reset to "" and -1 first, so callers see those defaults whenever the local
	/// player is not in an eligible, map-scoped, non-preview visit.
	/// </summary>
	internal bool TrySummonVisit(Player player,out string run,out int slot){
		run="";slot=-1;
		if(_disposed || player==null || player != Player.m_localPlayer || player.IsDead() || player.IsTeleporting() || CurrentQuestPreview > 0 || _phase != "inside" || !MapScoped || !BeyondSummonVisit.ValidRun(_run))return false;
		run=_run;slot=_slot;return true;
	}
	internal bool ValidSummonCredit(string run,Player owner,Vector3 victimPosition){
		// On a client, credit needs the owner to be the registered player for its id, the local
		// visit to be on the same run, and both the owner and the victim to lie inside the local
		// Rift bounds.
		if(ZNet.instance?.IsServer() != true)return owner!=null && Player.GetPlayer(owner.GetPlayerID()) == owner && TrySummonVisit(Player.m_localPlayer,out string localRun,out _) && localRun==run && LocalContains(owner.transform.position) && LocalContains(victimPosition);
		foreach(Session session in _sessions.Values){
			// On the host, only live, non-preview sessions of the named run whose area holds the
			// victim are considered.
			if(session.QuestPreview>0 || session.Run!=run || session.Closing || session.Resetting || !HostContains(session,victimPosition))continue;
			foreach(Member member in session.Members.Values)
				if(member.Character==owner.GetPlayerID() && member.Eligible && member.Arrived && member.Phase=="inside" && PlayerFor(member.Peer,out long ownerCharacter,out Vector3 ownerPosition,out bool ownerLocal) && ownerCharacter==member.Character && ownerLocal && HostContains(session,ownerPosition))return true;
		}
		return false;
	}
	/// <summary>
	/// Mirrors the client summon check for a single position: the local visit must qualify and the
	/// point must lie inside it.
	/// </summary>
	internal bool SummonPosition(Vector3 position)=>TrySummonVisit(Player.m_localPlayer,out _,out _) && LocalContains(position);
	/// <summary>
	/// Rolls contents for every terminal room in the live window once and stores them with the
	/// survivor count at that moment, so later deaths or joins do not change a room already frozen.
	/// </summary>
	void FreezeEndlessSupplies(Session s){
		EndlessSession e=s.Endless;
		if(!s.Paid || !s.EverEntered || s.Journal == null || e.Window == null)return;
		// Eligible survivor ids are deduplicated and sorted so the frozen count and journal list
		// do not depend on enumeration order. With no survivors nothing is frozen, and a later
		// call can try again.
		long[]players=EligibleSurvivors(s).Select(p=>p.Item1).Distinct().OrderBy(id=>id).ToArray();
		if(players.Length==0)return;
		foreach(EndlessRiftStreamRoom room in e.Window.Rooms){
			if(!RiftSupplyRules.IsTerminal(room) || e.Supplies.ContainsKey(room.Id))continue;
			// The table is capped at 64 rooms; exceeding it throws instead of growing.
			if(e.Supplies.Count>=64)throw new InvalidOperationException("Rift supply room metadata exceeds its live window bound.");
			// The run id must start with eight hex digits. For example, a run beginning "0000000a"
			// gives Seed XOR 10.
			uint seed=e.Seed^Convert.ToUInt32(s.Run.Substring(0,8),16);
			var frozen=new SupplyRoom{Room=room,Seed=seed,Players=players.Length,Tier=s.Plan.Request.Rank};
			frozen.Items=RiftSupplyRules.Roll(seed,room.Id,frozen.Tier,frozen.Players,"rift-terminal-supplies-2").ToArray();
			s.Journal.Append("supply-frozen",new{run=s.Run,room=room.Id,content=room.ContentHash,rule="rift-terminal-supplies-2",seed,tier=frozen.Tier,players,items=frozen.Items});
			e.Supplies.Add(room.Id,frozen);
		}
	}
	/// <summary>
	/// Publishes at most one chest per call, taking the frozen rooms in ascending id order and
	/// skipping rooms that are published, already attempted, absent or not ready.
	/// </summary>
	void StepEndlessSupplies(Session s){
		EndlessSession e=s.Endless;
		if(!s.Paid || !s.EverEntered || s.Closing || s.Resetting || e.Failed || e.Stream == null)return;
		foreach(KeyValuePair<long,SupplyRoom> pair in e.Supplies.OrderBy(pair=>pair.Key)){
			SupplyRoom state=pair.Value;if(state.Published || state.Attempted || !e.Stream.HasRoom(pair.Key) || !e.Stream.RoomReady(pair.Key))continue;
			RiftNativeScene scene=e.Stream.RoomScene(pair.Key);
			int candidates=scene.SupplyCandidateCount(0);
			// Once Probe reaches the candidate count, including zero candidates, the room cannot
			// take a chest and the step throws.
			if(state.Probe>=candidates)throw new InvalidOperationException("No supported reachable Rift supply chest position in terminal room "+pair.Key+".");
			// Probe advances even when the point is rejected, so each call tries the next
			// candidate and then returns to retry on a later tick.
			if(!scene.TrySupplyPoint(0,state.Probe++,out Vector3 position))return;
			// Attempted is set and the intent journaled before Publish. If Publish throws, the
			// room is never retried, and Published is set only after success.
			state.Attempted=true;
			s.Journal.Append("supply-publication-intent",new{run=s.Run,room=pair.Key,content=state.Room.ContentHash,position,players=state.Players,tier=state.Tier,items=state.Items});
			state.Chest=RiftSupplyChest.Publish(s.Run,s.Slot,state.Seed,state.Room,state.Tier,state.Players,state.Items,position,scene.RoomRotation(0));
			state.Published=true;
			s.Journal.Append("supply-published",new{run=s.Run,room=pair.Key,userId=state.Chest.UserID,id=state.Chest.ID,players=state.Players,tier=state.Tier});
			_log.LogInfo("Rift supply chest created: run="+s.Run+" room="+pair.Key+" tier="+state.Tier+" frozen living players="+state.Players+" native units="+state.Items.Length+" prefab="+scene.RoomName(0)+" position="+position+".");
			return;
		}
	}
	/// <summary>
	/// Hands out the admission plan's empowered snapshot only when the local player is alive and
	/// inside, the plan hash matches _hash, and the visit marker names the same run and slot.
	/// </summary>
	internal bool TryTabletRecovery(out EmpoweredRiftSnapshot snapshot){
		snapshot=null;Player p=Player.m_localPlayer;
		if(p==null || p.IsDead() || p.IsTeleporting() || _phase!="inside" || !MapScoped || _admissionPlan?.Request.Empowered==null || _admissionPlan.ContentHash!=_hash)return false;
		RiftVisitMarker.Record m=ReadMarker();if(m==null || m.Run!=_run || m.Slot!=_slot)return false;
		snapshot=_admissionPlan.Request.Empowered;return true;
	}
	/// <summary>
	/// Accepts up to six hazards with unique ids 0–5, finite cycle starts in [0, 1e12], finite
	/// positions within ±1e6 per axis, and a single decodable room shared by all. An empty array
	/// passes.
	/// </summary>
	static bool ValidTabletHazards(RiftWalkPacket packet){
		if(packet.tabletHazards==null || packet.tabletHazards.Length>6)return false;
		var seen=new HashSet<int>();long stream=-1;
		foreach(EmpoweredTabletHazardState h in packet.tabletHazards){
			if(h==null || h.id<0 || h.id>=6 || !seen.Add(h.id) || h.room<0 || !EndlessRiftStreamPlanner.TryDecode(h.room,out _,out _) || !double.IsFinite(h.cycleStart) || h.cycleStart<0d || h.cycleStart>1e12 || !float.IsFinite(h.position.x) || !float.IsFinite(h.position.y) || !float.IsFinite(h.position.z) || Mathf.Abs(h.position.x)>1e6f || Mathf.Abs(h.position.y)>1e6f || Mathf.Abs(h.position.z)>1e6f)return false;
			if(stream>=0 && stream!=h.room)return false;
			stream=h.room;
		}
		return true;
	}
	/// <summary>
	/// The host tick runs first, so a hosting player both broadcasts and draws hazards. Views are
	/// cleared whenever recovery fails, no stream is loaded, or the snapshot has no fractures.
	/// </summary>
	internal void TickTabletHazards(){
		if(ZNet.instance==null){DisposeTabletHazards();return;}
		if(ZNet.instance.IsServer())TickHostTabletHazards();
		if(!TryTabletRecovery(out EmpoweredRiftSnapshot snapshot) || _endlessLocal==null || EmpoweredTabletRules.Aggregate(snapshot,EmpoweredTabletStat.Fractures)==0){ClearTabletHazardViews();return;}
		Player player=Player.m_localPlayer;
		long current=_endlessLocal.RoomAtOrNearest(player.transform.position);
		double serverNow=ZNet.instance.GetTimeSeconds();
		foreach(TabletHazardView view in _tabletHazardViews.Values){
			// A view shows only in the player's current ready, non-retiring room and only if
			// refreshed within 4 seconds. The host resends every second, so a view goes stale
			// after about four missed packets.
			bool visible=view.Data.room==current && _endlessLocal.RoomReady(current) && !_endlessLocal.RoomRetiring(current) && Now-view.Received<4;
			view.Root.SetActive(visible);if(!visible)continue;
			// Each cycle lasts 6 seconds and is dangerous from 2.0 to 2.6 seconds into it. With
			// cycleStart 100, serverNow 114.3 gives age 14.3, cycle 2 and phase 2.3, which is
			// active. Negative ages never count.
			double age=serverNow-view.Data.cycleStart;long cycle=(long)Math.Floor(age/6d);
			double phase=age-cycle*6d;
			bool active=age>=0 && phase>=2d && phase<2.6;
			view.Ring.startColor=view.Ring.endColor=active?new Color(1f,.15f,.05f,1):new Color(.9f,.45f,.15f,.65f);
			view.Ring.widthMultiplier=active?.18f:.07f;
			// Damage needs the active window, the end of the 2-second warning after creation, a
			// cycle not yet hit, a vertical gap of at most 2.2, and a horizontal distance of at
			// most 2, the ring's radius.
			if(!active || serverNow<view.WarnUntil || view.HitCycle==cycle || Math.Abs(player.transform.position.y-view.Data.position.y)>2.2f || new Vector2(player.transform.position.x-view.Data.position.x,player.transform.position.z-view.Data.position.z).sqrMagnitude>4f)continue;
			view.HitCycle=cycle;
			HitData hit=new HitData{m_point=player.GetCenterPoint(),m_dir=Vector3.up,m_hitType=HitData.HitType.EnemyHit,m_dodgeable=true,m_blockable=false,m_pushForce=0};
			// Fire damage is 12% of max health, never below 1, dealt at most once per cycle per
			// view.
			hit.m_damage.m_fire=Mathf.Max(1,player.GetMaxHealth()*.12f);
			player.Damage(hit);
		}
	}
	void TickHostTabletHazards(){
		// Drops host hazard rooms whose run has no live session still holding that room.
		foreach((string run,long room) in _tabletHazardRooms.Keys.ToArray())if(!_sessions.Values.Any(s=>s.Run==run && !s.Closing && !s.Resetting && s.Endless?.Stream?.HasRoom(room)==true))_tabletHazardRooms.Remove((run,room));
		// One shared timer limits broadcasts to one per second across all sessions.
		bool send=Now>=_nextTabletHazardSend;if(send)_nextTabletHazardSend=Now+1d;
		bool probed=false;
		foreach(Session session in _sessions.Values){
			if(!session.Paid || !session.EverEntered || session.Closing || session.Resetting || session.Plan?.Request.Empowered==null || session.Endless?.Stream==null)continue;
			int count=EmpoweredTabletCombat.Value(session.Plan,EmpoweredTabletStat.Fractures);if(count==0)continue;
			foreach(Member member in session.Members.Values){
				if(member.Phase != "inside" || !PlayerFor(member.Peer,out long character,out Vector3 position,out bool local) || character!=member.Character)continue;
				// Only members whose peer reports as local are processed.
				if(!local)continue;
				long room=session.Endless.Stream.RoomAtOrNearest(position);
				RiftNativeScene scene=session.Endless.Stream.RoomScene(room);
				if(scene?.Ready!=true || room==0 || session.Endless.Stream.RoomRetiring(room))continue;
				var key=(session.Run,room);
				// A room's hazard count is fixed when first seen: the fracture value capped at 6.
				// All offers in that room share that room's start time.
				if(!_tabletHazardRooms.TryGetValue(key,out TabletHazardRoom state))_tabletHazardRooms.Add(key,state=new TabletHazardRoom{Count=Math.Min(6,count),Start=ZNet.instance.GetTimeSeconds()});
				// At most one placement probe runs per call across all sessions, and each room
				// gets up to 32 probes in total.
				if(!probed && state.Offers.Count<state.Count && state.Probe<32){
					probed=true;
					// Points closer than about 4.47 units to an earlier offer are rejected.
					// Accepted offers are staggered 0.4 seconds apart, so offer 2 starts at
					// Start+0.8.
					if(scene.TryShrinePoint(0,session.Endless.Seed^0x485A5231u,room,state.Probe++,out Vector3 point) && state.Offers.All(old=>(old.position-point).sqrMagnitude>=20f))
						state.Offers.Add(new EmpoweredTabletHazardState{id=state.Offers.Count,room=room,position=point,cycleStart=state.Start+state.Offers.Count*.4});
				}
				if(send){RiftWalkPacket outgoing=Bound(session,member,"tablethazards");outgoing.tabletHazards=state.Offers.ToArray();Send(member.Peer,outgoing);}
			}
		}
	}
	/// <summary>
	/// Returns false only for other packet kinds. Any tablethazards packet is consumed, even when
	/// it is ignored for failing validation or exceeding the local fracture count.
	/// </summary>
	bool ReceiveTabletHazards(RiftWalkPacket packet){
		if(packet.kind!="tablethazards")return false;
		if(!Matches(packet) || !ValidTabletHazards(packet) || !TryTabletRecovery(out EmpoweredRiftSnapshot snapshot) || _endlessLocal==null)return true;
		int count=EmpoweredTabletRules.Aggregate(snapshot,EmpoweredTabletStat.Fractures);if(packet.tabletHazards.Length>count)return true;
		long stream=packet.tabletHazards.Length==0?-1:packet.tabletHazards[0].room;
		// A change of run or hazard room discards every existing view before the new set is
		// applied.
		if(_tabletHazardRun!=_run || _tabletHazardRoom!=stream){ClearTabletHazardViews();_tabletHazardRun=_run;_tabletHazardRoom=stream;}
		foreach(EmpoweredTabletHazardState h in packet.tabletHazards) if(_endlessLocal.HasRoom(h.room) && LocalContains(h.position)){
			// A view is refreshed only when the id's room, start and position agree within 0.01
			// units. A differing entry under a known id is not refreshed and expires.
			if(_tabletHazardViews.TryGetValue(h.id,out TabletHazardView view)){if(view.Data.room==h.room && view.Data.cycleStart==h.cycleStart && (view.Data.position-h.position).sqrMagnitude<=.0001f)view.Received=Now;}
			else{
				var parent=new GameObject("Empowered Rift fissure");parent.transform.position=h.position+Vector3.up*.05f;
				// Each view gets its own material, which ClearTabletHazardViews destroys
				// separately because Unity does not free it with the GameObject.
				var ring=parent.AddComponent<LineRenderer>();var mat=new Material(Shader.Find("Sprites/Default"));ring.material=mat;ring.useWorldSpace=false;ring.loop=true;ring.positionCount=48;
				for(int i=0;i<48;i++){float a=i*Mathf.PI*2/48;ring.SetPosition(i,new Vector3(Mathf.Cos(a)*2f,0,Mathf.Sin(a)*2f));}
				_tabletHazardViews.Add(h.id,new TabletHazardView{Data=h,Root=parent,Ring=ring,Material=mat,Received=Now,WarnUntil=ZNet.instance.GetTimeSeconds()+2d});
			}
		}
		return true;
	}
	/// <summary>
	/// Also resets the tracked run and room, so the next packet always starts a fresh view set.
	/// </summary>
	void ClearTabletHazardViews(){foreach(TabletHazardView view in _tabletHazardViews.Values){if(view.Root!=null)Object.Destroy(view.Root);if(view.Material!=null)Object.Destroy(view.Material);}_tabletHazardViews.Clear();_tabletHazardRun="";_tabletHazardRoom=-1;}
	/// <summary>
	/// Clears host room state and zeroes the send timer, so the next host tick broadcasts at once.
	/// </summary>
	internal void DisposeTabletHazards(){ClearTabletHazardViews();_tabletHazardRooms.Clear();_nextTabletHazardSend=0;}
	/// <summary>
	/// Any failure disables the notice and leaves the visit running. Later ticks return early until
	/// ReleaseThemeNotice clears the failed flag.
	/// </summary>
	void ThemeNoticeTick(){if(_themeNoticeFailed)return;try{UpdateThemeNotice();}catch(Exception x){_themeNoticeFailed=true;_themeNoticePending=false;_themeNoticeUntil=0;_themeNotice.Dispose();_log.LogWarning("Beyond optional Rift theme notice unavailable; visit unchanged: "+x.Message);}}
	void UpdateThemeNotice(){
		Player player=Player.m_localPlayer;RiftPlan plan=_admissionPlan??_localScene?.Plan;
		// The notice needs a real graphics device, a ranked combat Rift outside quest preview, a
		// 32-character run and token, a matching plan hash, and the player inside a ready local
		// scene.
		if(_disposed || SystemInfo.graphicsDeviceType==GraphicsDeviceType.Null || player==null || _world==null || _world!=ZNetScene.instance || _phase!="inside" || plan==null || plan.Request.QuestPreview!=0 || plan.Request.Rank<=0 || plan.Request.CombatRule<=0 || _run.Length!=32 || _token.Length!=32 || _hash!=plan.ContentHash || !LocalReady || !Inside || !LocalContains(player.transform.position)){ClearThemeNotice();return;}
		RiftVisitMarker.Record marker=ReadMarker();
		if(marker==null || marker.Run!=_run || marker.Slot!=_slot || marker.QuestPreview!=0){ClearThemeNotice();return;}
		long character=player.GetPlayerID();
		// A new run, token or character resets every notice field, so the arrival notice fires
		// again.
		if(_themeNoticeRun!=_run || _themeNoticeToken!=_token || _themeNoticeCharacter!=character){ReleaseThemeNotice();_themeNoticeRun=_run;_themeNoticeToken=_token;_themeNoticeCharacter=character;}
		Hud hud=Hud.instance;Game game=Game.instance;
		// While the player is blocked, cleared bosses are absorbed into _themeNoticeBoss, so they
		// do not trigger a late "next theme" notice.
		if(player.IsDead() || RevivalPlayer.Holding || player.IsTeleporting() || player.IsSleeping() || game==null || game.IsShuttingDown() || game.WaitingForRespawn() || hud==null || hud.m_loadingScreen==null || hud.m_loadingScreen.alpha>.01f){ClearThemeNotice();if(_themeNoticeArrived)_themeNoticeBoss=Math.Max(_themeNoticeBoss,_endlessTraderBoss);return;}
		if(_themeNoticeSettledAt<0)_themeNoticeSettledAt=Now;
		// The notice waits 0.25 seconds after the blocking conditions clear. ClearThemeNotice
		// resets the settle time, restarting this wait.
		if(Now-_themeNoticeSettledAt<.25)return;
		if(!_themeNoticeArrived){
			_themeNoticeArrived=true;_themeNoticeBoss=_endlessTraderBoss;
			// The theme position is the current room's spine ordinal on an endless stream, the
			// chapter times ten for endless plans without a stream (chapter 3 gives 30), or
			// otherwise the nearest local room.
			long ordinal=_endlessLocal!=null?Math.Max(0,EndlessRiftStreamPlanner.TravelSpineOrdinal(_endlessLocal.RoomAtOrNearest(player.transform.position))):plan.IsEndless?plan.EndlessChapter*10:Math.Max(0,_localScene.RoomAtOrNearest(player.transform.position));
			uint seed=_endlessLocal!=null?plan.Request.LayoutSeed:plan.IsEndless?plan.EndlessSeed:plan.Request.LayoutSeed;
			QueueThemeNotice(RiftCombatRules.Theme(seed,ordinal),false);
		}else if(_endlessLocal!=null && _endlessTraderBoss>_themeNoticeBoss){
			long cleared=_endlessTraderBoss;
			// Only boss counts ending in 9 announce the next theme, within an upper bound.
			// Clearing 19 queues the theme for ordinal 20.
			if(cleared>=9 && cleared<=2305843009213693950 && cleared%10==9){
				_themeNoticeBoss=cleared;
				QueueThemeNotice(RiftCombatRules.Theme(plan.Request.LayoutSeed,cleared+1),true);
			}
		}
		bool maps=RiftMapHud.CanShow(BeyondPlugin.Instance?.Runtime?.Client?.MenuOwnsInput==true);
		// A pending notice is shown only while the map HUD may draw. A successful Show opens a
		// 5-second window.
		if(_themeNoticePending && maps && _themeNotice.Show(ThemeNoticeText(),RiftThemePresentation.Colour(_themeNoticeTheme))){_themeNoticePending=false;_themeNoticeUntil=Now+5d;}
		if(_themeNoticeUntil<=Now || !maps)_themeNotice.Hide();
		else _themeNotice.Show(ThemeNoticeText(),RiftThemePresentation.Colour(_themeNoticeTheme));
	}
	string ThemeNoticeText()=>_themeNoticeNext
		?L.Format("Next theme: {0}",RiftThemePresentation.Name(_themeNoticeTheme))
		:L.Format("Rift theme: {0}",RiftThemePresentation.Name(_themeNoticeTheme));
	/// <summary>
	/// Hides any current text and zeroes the window, so a queued notice waits for a fresh
	/// successful Show.
	/// </summary>
	void QueueThemeNotice(RiftDamageTheme theme,bool next){_themeNoticeTheme=theme;_themeNoticeNext=next;_themeNoticePending=true;_themeNoticeUntil=0;_themeNotice.Hide();}
	/// <summary>
	/// Keeps the arrival and boss tracking, unlike ReleaseThemeNotice.
	/// </summary>
	void ClearThemeNotice(){_themeNotice.Hide();_themeNoticePending=false;_themeNoticeUntil=0;_themeNoticeSettledAt=-1;}
	void ReleaseThemeNotice(){_themeNotice.Dispose();_themeNoticeRun=_themeNoticeToken="";_themeNoticeCharacter=0;_themeNoticeBoss=-1;_themeNoticeSettledAt=-1;_themeNoticeUntil=0;_themeNoticeArrived=_themeNoticePending=_themeNoticeNext=_themeNoticeFailed=false;}
	/// <summary>
	/// The death notice is sent on every call, but the journal entry and loss of eligibility happen
	/// only the first time.
	/// </summary>
	static void Forfeit(Session s,Member m,string reason){RevivalService.NotifyDeath(s.Run,m.Character);if(!m.Eligible)return;s.Journal?.Append("forfeited",new{member=m.Character,peerId=m.Peer,reason,cleared=s.Cleared});m.Eligible=false;}
	bool HubMarkerMatches(){return VisitChainMarker.TryRead(Player.m_localPlayer,out VisitChainMarker.Record m)&&m.Run==_run&&m.Phase=="hub";}
	/// <summary>
	/// Each refusal returns a wire-localized reason. Success needs a cleared, paid local Rift with
	/// a ready trader and the player within 6 units of it.
	/// </summary>
	string UseTrader(){
		Player player=Player.m_localPlayer;if(player==null||player.IsDead()||RevivalPlayer.BlocksActions(player)||player.IsTeleporting()||MenuInput.OtherUi||PassiveTree.UI.TreeWindow.IsOpen)return L.Wire("Close other menus and use the trader portal while alive.");
		if(_phase!="inside"||!HasMarker||!Inside||_localScene?.Ready!=true||!_paidLocal||PlayState?.cleared!=true||!PlayState.traderReady)return L.Wire("Only surviving members of this cleared Rift may use its trader portal.");
		if(Vector3.Distance(player.transform.position,PlayState.traderPosition)>6)return L.Wire("Move closer to the trader portal.");
		// Switches to the hub-request phase with a 20-second deadline and zeroes the retry timer
		// before sending the request and closing client menus.
		_phase="hubrequest";_clientDeadline=Now+20;_nextHubRequest=0;_hubDone=false;Request(Local("trader"));BeyondPlugin.Instance?.Runtime?.Client?.CloseForRealm();
		return L.Wire("Preparing the shared trader refuge. Your first outdoor entry point is preserved.");
	}
}
