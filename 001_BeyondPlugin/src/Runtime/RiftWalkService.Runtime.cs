/*
 * Keeps the rift's shared state and HUD in step with each session, in a few connected steps.
 * ElectLeader picks a leader from the surviving members and, until the rift is cleared, records
 * that leader's position. FreezeTraderRoom later turns that position into a fixed room, and
 * TickTraderPlacement probes that room for a trader point. MapTick runs each frame and redraws map
 * markers and objective text at most every 0.2 s. Quest previews go through QuestMapTick, which
 * shows guard positions that ApplyQuestGuardMap accepts from host packets for 6 s after each one
 * arrives.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using Beyond.Core;
using Beyond.Plugin.Integration;
using Beyond.Plugin.World;
using UnityEngine;

namespace Beyond.Plugin.Runtime {
	internal sealed partial class RiftWalkService : IDisposable {
		/// <summary>
		/// Passes the text through L.English, then does a case-insensitive substring test against a
		/// fixed list of words. For example, "Transfer timed out" returns true, and any text with
		/// none of the words returns false.
		/// </summary>
		static bool HudFailure(string text) {
			text = L.English(text);
			return text.IndexOf("failed", StringComparison.OrdinalIgnoreCase) >= 0
				|| text.IndexOf("rejected", StringComparison.OrdinalIgnoreCase) >= 0
				|| text.IndexOf("paused", StringComparison.OrdinalIgnoreCase) >= 0
				|| text.IndexOf("declined", StringComparison.OrdinalIgnoreCase) >= 0
				|| text.IndexOf("unavailable", StringComparison.OrdinalIgnoreCase) >= 0
				|| text.IndexOf("exceeded", StringComparison.OrdinalIgnoreCase) >= 0
				|| text.IndexOf("timed out", StringComparison.OrdinalIgnoreCase) >= 0
				|| text.IndexOf("deadline passed", StringComparison.OrdinalIgnoreCase) >= 0
				|| text.IndexOf("could not be prepared", StringComparison.OrdinalIgnoreCase) >= 0
				|| text.IndexOf("stopped", StringComparison.OrdinalIgnoreCase) >= 0;
		}
		/// <summary>
		/// Disposes both loading HUDs, then resets every HUD field to zero, empty or false, so a
		/// later run starts from blank HUD state.
		/// </summary>
		void HudDispose() {
			_manualLoadingHud.Dispose();
			_loadingHud.Dispose();
			_hudWorld = _hudCharacter = 0;
			_hudNext = 0;
			_hudStatus = _hudFailure = _hudOperation = _hudPhase = "";
			_hudReady = _hudWarmReady = _hudRecoveryWaiting = false;
			_hudNotice = "";
			_hudNoticeUntil = 0;
		}
		/// <summary>
		/// A member is a candidate only if it is eligible, in phase "inside", and its character
		/// appears in survivors. RiftLeaderRules.Select then chooses from the current leader and
		/// these candidates, and a result of 0 means no leader.
		/// </summary>
		void ElectLeader(Session s, List<(long Character, Vector3 Position)> survivors) {
			var candidates = new List<(long Peer, int Participant)>();
			foreach (var candidate in s.Members.Values) {
				if (!candidate.Eligible || candidate.Phase != "inside") continue;
				foreach (var survivor in survivors) if (survivor.Character == candidate.Character) {
					candidates.Add((candidate.Peer, candidate.Participant));
					break;
				}
			}
			long next = RiftLeaderRules.Select(s.LeaderPeer, candidates);
			if (next != s.LeaderPeer) {
				long previous = s.LeaderPeer;
				// A next of 0 stores character 0, and LeaderName reads that as having no leader.
				long character = next != 0 ? s.Members[next].Character : 0;
				s.Journal?.Append("leader-changed", new { previous, next, character });
				s.LeaderPeer = next;
				s.LeaderCharacter = character;
				// NextPlay is reset on every leader change, as it is when the trader becomes
				// ready.
				s.NextPlay = 0;
				// The announcement only goes out when there is a real leader, and only to eligible
				// members who are inside.
				if (next != 0) {
					string notice = "Rift leader: " + LeaderName(s) + ".";
					foreach (var member in s.Members.Values)
						if (member.Eligible && member.Phase == "inside") Notice(member.Peer, notice);
				}
			}
			// Until the rift is cleared and a trader room is frozen, this keeps tracking the
			// leader's latest survivor position. FreezeTraderRoom uses this value, and once
			// TraderRoom is set the position stops changing.
			if (!s.Cleared && s.TraderRoom < 0)
				foreach (var survivor in survivors)
					if (survivor.Character == s.LeaderCharacter) {
						s.ClearLeaderPosition = survivor.Position;
						break;
					}
		}
		/// <summary>
		/// Tries the live player whose ID matches the leader character first, then the network
		/// peer's name. It strips angle brackets so the name cannot form rich-text tags, turns line
		/// breaks into spaces, trims and cuts to 32 characters. If nothing is left it falls back to
		/// "Player N", so participant 0 shows as "Player 1".
		/// </summary>
		static string LeaderName(Session s) {
			if (s.LeaderPeer == 0 || s.LeaderCharacter == 0) return "Awaiting survivor";
			string value = "";
			foreach (var player in Player.GetAllPlayers())
				if (player != null && player.GetPlayerID() == s.LeaderCharacter) { value = player.GetPlayerName(); break; }
			if (value.Length == 0) value = ZNet.instance?.GetPeer(s.LeaderPeer)?.m_playerName ?? "";
			value = value.Replace("<", "").Replace(">", "").Replace('\r', ' ').Replace('\n', ' ').Trim();
			if (value.Length > 32) value = value.Substring(0, 32);
			return value.Length > 0 ? value : "Player " + (s.Members[s.LeaderPeer].Participant + 1);
		}
		/// <summary>
		/// Freezes the room only once per clear, and only when the scene is ready and a leader
		/// exists. If no room is found at or near the position, TraderRoom stays below zero and a
		/// later call tries again.
		/// </summary>
		void FreezeTraderRoom(Session s) {
			if (s.TraderRoom >= 0 || s.Scene?.Ready != true || s.LeaderCharacter == 0) return;
			int room = s.Scene.RoomAtOrNearest(s.ClearLeaderPosition);
			if (room < 0) return;
			s.Journal?.Append("trader-room-frozen", new { room, character = s.LeaderCharacter, position = s.ClearLeaderPosition });
			s.ClearLeaderCharacter = s.LeaderCharacter;
			s.TraderRoom = room;
			// Both probe counters are reset so trader placement starts from candidate 0 with no
			// delay.
			s.TraderProbe = 0;
			s.NextTraderProbe = 0;
		}
		/// <summary>
		/// Runs at most every 0.1 s and tests two candidate points per tick. TraderProbe keeps
		/// growing across ticks and wraps with the modulo, so with count 5 and probe 7 this tick
		/// tests candidates 2 and 3. It stops after the first valid point, which sets TraderReady.
		/// </summary>
		void TickTraderPlacement(Session s) {
			if (!s.Cleared || s.TraderReady || s.TraderRoom < 0 || s.Scene?.Ready != true ||
				Now < s.NextTraderProbe) return;
			s.NextTraderProbe = Now + 0.1;
			int count = s.Scene.TraderCandidateCount(s.TraderRoom);
			for (int tries = 0; tries < 2; tries++) {
				int candidate = s.TraderProbe++ % count;
				if (!s.Scene.TryTraderPoint(s.TraderRoom, candidate, s.ClearLeaderPosition, out Vector3 point)) continue;
				s.Journal?.Append("trader-position-ready", new { room = s.TraderRoom, character = s.ClearLeaderCharacter, position = point });
				s.TraderPosition = point;
				s.TraderReady = true;
				s.NextPlay = 0;
				break;
			}
		}
		/// <summary>
		/// Returns 0 outside a rift. Otherwise it checks sources in order: the local endless
		/// stream, the local scene, then on the server each session's stream and scene, then
		/// retained streams and retained scenes. The first source that contains the position
		/// supplies the value, and 0 is returned when none do.
		/// </summary>
		internal float OutdoorExposureAt(Vector3 position) {
			if (!Inside) return 0f;
			if (_endlessLocal?.ContainsPosition(position) == true)
				return _endlessLocal.OutdoorExposureAt(position);
			if (_localScene?.Ready == true && _localScene.ContainsPosition(position))
				return _localScene.OutdoorExposureAt(position);
			if (ZNet.instance?.IsServer() == true) foreach (var session in _sessions.Values) {
				if (session.Endless?.Stream?.ContainsPosition(position) == true)
					return session.Endless.Stream.OutdoorExposureAt(position);
				if (session.Scene?.Ready == true && session.Scene.ContainsPosition(position))
					return session.Scene.OutdoorExposureAt(position);
			}
			foreach (var retained in _retainedStreams)
				if (retained.Scene.ContainsPosition(position))
					return retained.Scene.OutdoorExposureAt(position);
			foreach (var retained in _retainedScenes)
				if (retained.Scene.Ready && retained.Scene.ContainsPosition(position))
					return retained.Scene.OutdoorExposureAt(position);
			return 0f;
		}
		internal Vector3? MapTraderPoint {
			get; set;
		}
		/// <summary>
		/// True only when the service is live, the marker is present, the player is inside and
		/// locally ready, the run ID has 32 characters, the marker matches this run and slot, and
		/// the local player stands within local bounds. All map entry points check this first.
		/// </summary>
		internal bool MapScoped {
			get {
				if (_disposed || !HasMarker || !Inside || !LocalReady || _run.Length != 32) return false;
				var record = ReadMarker();
				return record?.Run == _run && record.Slot == _slot &&
					LocalContains(Player.m_localPlayer.transform.position);
			}
		}
		internal bool MapVisible => MapScoped && (_riftMap?.Visible ?? false);
		internal bool MapInputActive => MapScoped && (_riftMap?.InputActive ?? false);
		internal void MapTick() {
			// When out of scope, the map is hidden and the throttle state is cleared. The bound
			// map is disposed only after a run was bound and the marker is gone.
			if (!MapScoped) {
				_riftMap?.Hide();
				_riftObjective.Hide();
				_mapNext = 0;
				_mapState = null;
				_mapStateSeen = 0;
				if (_mapRun.Length > 0 && !HasMarker) MapDispose();
				return;
			}
			try {
				if (_endlessLocal is { } endlessScene) {
					EndlessMapTick();
					return;
				}
				var scene = _localScene;
				var plan = scene.Plan;
				if (plan.Request.QuestPreview > 0) {
					QuestMapTick(scene, plan);
					return;
				}
				if (_riftMap == null) _riftMap = new RiftMapHud(_log);
				// The map is rebound when the run or plan content changes. Setting _mapNext to 0
				// forces an immediate snapshot.
				if (_mapRun != _run || _mapHash != plan.ContentHash) {
					_riftMap.Bind(_run, plan, scene.Origin);
					_mapRun = _run;
					_mapHash = plan.ContentHash;
					_mapNext = 0;
					_mapState = null;
					_mapStateSeen = 0;
				}
				// A new PlayState reference counts as a fresh update, and its time decides below
				// whether host data is still fresh (within 3 s).
				if (!ReferenceEquals(_mapState, PlayState)) {
					_mapState = PlayState; _mapStateSeen = Now;
				}
				if (Now >= _mapNext) {
					_mapNext = Now + 0.2;
					int count = 0;
					// Once the marker buffer is full, any further marker is silently dropped.
					// Adding the local player first gives it priority.
					void Add(Vector3 p, RiftMapMark mark, string label, bool area) {
						if (count == _mapMarkers.Length) return;
						_mapMarkers[count++] = new RiftMapMarker(p, mark, label, area);
					}
					var player = Player.m_localPlayer;
					Add(player.transform.position, RiftMapMark.You, L.Text("You"), false);
					bool fresh = _mapState is not null && Now - _mapStateSeen <= 3;
					// Only living named or elite actors with a valid room index inside this scene
					// are marked. Actors that are not present are drawn as areas.
					if (fresh) foreach (var actor in _mapState.actors)
						if (actor.alive && (actor.named || actor.elite) && actor.room >= 0 &&
							actor.room < plan.Rooms.Count && scene.ContainsPosition(actor.position))
							Add(actor.position, actor.named ? RiftMapMark.Boss : RiftMapMark.Elite, actor.name, !actor.present);
					if (_exitPortal != null)
						Add(_exitPortal.Position, RiftMapMark.Escape, L.Text("Escape · no reward / no reentry"), false);
					if (MapTraderPoint is Vector3 traderPoint)
						Add(traderPoint, RiftMapMark.Trader, L.Text("Trader refuge"), false);
					string leaderState = fresh && _mapState.cleared
						? (_mapState.traderReady ? L.Format("Trader portal · room {0}", _mapState.traderRoom + 1) :
							L.Text("Preparing trader portal in the clear leader's room")) : "";
					string leader = fresh && _mapState.leader != 0
						? L.Format("Leader: {0}", _mapState.leaderName) : "";
					// The status line is chosen in order: endless section (a chapter of 0 shows as
					// section 1), unpaid exploration, stale host data, cleared with trader
					// progress, and otherwise objective plus bounty.
					string endless = plan.IsEndless
						? L.Format("ENDLESS RIFT · SECTION {0} · {1}", plan.EndlessChapter + 1, L.Resolve(_endlessStatus))
						: !_paidLocal ? L.Text("Exploration test · no enemies or rewards") :
						!fresh ? L.Text("Waiting for host objectives…") : _mapState.cleared
						? L.Format("RIFT CLEARED · {0}", leaderState) :
						L.Format("{0} · bounty {1}", L.Resolve(_mapState.objective), _mapState.bounty);
					if (leader.Length > 0) endless += " · " + leader;
					_riftMap.Snapshot(_mapMarkers, count, player.transform.position, endless);
					_riftObjectiveTitle = !fresh ? L.Text("WAITING FOR RIFT OBJECTIVES…") : (_mapState.cleared
						? L.Text("ASTRAL RIFT CLEARED") : L.Resolve(_mapState.objective).ToUpperInvariant());
					_riftObjectiveDetail = !fresh ? L.Text("Waiting for the host's current objective state.") :
						L.Format("{0}{1} coins{2}", L.Format("{0}Bounty: ", leader.Length > 0 ? leader + " · " : ""), _mapState.bounty.ToString("N0"), _mapState.cleared ? " · " + leaderState : "");
					// Endless runs replace the title and detail computed above.
					if (plan.IsEndless) {
						_riftObjectiveTitle = L.Format("ENDLESS RIFT · SECTION {0}", plan.EndlessChapter + 1);
						_riftObjectiveDetail = _endlessStatus;
					}
				}
				bool menu = BeyondPlugin.Instance?.Runtime?.Client?.MenuOwnsInput == true;
				_riftMap.Tick(menu);
				string objectiveTitle = _riftMap.ThemeLabel.Length > 0 ? _riftMap.ThemeLabel + " · " + _riftObjectiveTitle : _riftObjectiveTitle;
				// The objective panel appears only for paid or endless runs, while the map is not
				// expanded and RiftMapHud.CanShow allows it.
				_riftObjective.Update((_paidLocal || plan.IsEndless) && !_riftMap.Expanded &&
					RiftMapHud.CanShow(menu), objectiveTitle, _riftObjectiveDetail, _riftMap.ThemeColour, _riftMap.CombatTheme);
			} catch (Exception caught) {
				_riftMap?.Fail(caught);
				_riftObjective.Hide();
				_mapNext = Now + 1;
			}
		}
		internal void MapAfterCamera(Vector3 forward) {
			if (MapScoped) _riftMap?.AfterCamera(forward);
		}
		void QuestMapTick(RiftNativeScene scene, RiftPlan plan) {
			// The map is disposed if the loaded content no longer matches _hash or the marker's
			// quest preview differs from the plan.
			if (_hash != plan.ContentHash ||
				ReadMarker()?.QuestPreview != plan.Request.QuestPreview) { MapDispose(); return; }
			if (_riftMap == null) _riftMap = new RiftMapHud(_log);
			if (_mapRun != _run || _mapHash != plan.ContentHash) {
				_riftMap.Bind(_run, plan, scene.Origin);
				_mapRun = _run;
				_mapHash = plan.ContentHash;
				_mapNext = 0;
				_mapState = null;
				_mapStateSeen = 0;
				// Escort hashes are worked out only for preview 2. Otherwise they are cleared, so
				// the rescue lookup cannot match leftovers from an earlier run.
				if (plan.Request.QuestPreview == 2) {
					var escort = new QuestRescuePlan(plan.ContentHash);
					_questMapEscortHash = escort.ContentHash;
					_questMapEscortLegacyHash = escort.LegacyContentHash;
					_questMapEscortPreviousHash = escort.PreviousContentHash;
					_questMapEscortCavePackHash = escort.CavePackContentHash;
				} else {
					_questMapEscortHash =
					_questMapEscortLegacyHash =
					_questMapEscortPreviousHash =
					_questMapEscortCavePackHash = "";
				}
			}
			var stage = QuestGuidanceStage;
			// A stage change forces an immediate refresh so the goal marker moves at once.
			if (stage != _questMapStage) {
				_questMapStage = stage;
				_mapNext = 0;
			}
			if (Now >= _mapNext) {
				_mapNext = Now + 0.2;
				int count = 0;
				var player = Player.m_localPlayer;
				// This write has no bounds check and relies on _mapMarkers having at least one
				// slot.
				_mapMarkers[count++] = new RiftMapMarker(player.transform.position, RiftMapMark.You, L.Text("You"), false);
				int localPlayers = 0;
				// Adds at most 15 other players, skipping dead or teleporting players and anyone
				// outside this scene.
				foreach (var other in Player.GetAllPlayers()) {
					if (localPlayers >= 15) break;
					if (count >= _mapMarkers.Length) break;
					if (other == null || other == player || other.IsDead() || other.IsTeleporting() ||
						!scene.ContainsPosition(other.transform.position)) continue;
					_mapMarkers[count++] = new RiftMapMarker(
						other.transform.position, RiftMapMark.Player, other.GetPlayerName(), false);
					localPlayers++;
				}
				count = AddQuestMapGoals(scene, plan.Request.QuestPreview, stage, count);
				string status = QuestObjectiveStatus;
				if (plan.Request.QuestPreview == 2) {
					// Guard data counts only if it came for the current run, token and hash and
					// arrived within the last 6 s.
					bool guardsFresh = _questGuardMap != null && _questGuardMapRun == _run &&
						_questGuardMapToken == _token && _questGuardMapHash == _hash &&
						Now - _questGuardMapSeen <= 6;
					if (guardsFresh) {
						foreach (var guard in _questGuardMap.guards) {
							if (count >= _mapMarkers.Length || !scene.ContainsPosition(guard.position)) continue;
							_mapMarkers[count++] = new RiftMapMarker(guard.position,
								QuestRescuePlan.IsJailer(guard.actor) ? RiftMapMark.QuestJailer : RiftMapMark.QuestEnemy,
								QuestRescuePlan.IsJailer(guard.actor) ? L.Text("Jailer") : QuestRescuePlan.IsReinforcement(guard.actor) ? L.Text("Ambusher") : L.Text("Mine guard"), false);
						}
						// If fewer guards were located than remain, both counts are shown:
						// remaining 5 with 3 guards gives "Enemies remaining: 5 · Located: 3".
						status = (_questGuardMap.guards.Length < _questGuardMap.remaining
							? L.Format("Enemies remaining: {0} · Located: {1}", _questGuardMap.remaining, _questGuardMap.guards.Length)
							: L.Format("Enemies remaining: {0}", _questGuardMap.remaining)) + "\n" + status;
					} else status = L.Text("Waiting for enemy positions…") + "\n" + status;
				}
				_riftMap.SetQuestObjective(stage, status);
				_riftMap.Snapshot(_mapMarkers, count, player.transform.position, status);
			}
			bool menuOpen = BeyondPlugin.Instance?.Runtime?.Client?.MenuOwnsInput == true;
			_riftMap.Tick(menuOpen);
			// The separate objective panel stays hidden in quest previews, because the status goes
			// to the map instead.
			_riftObjective.Hide();
		}
		/// <summary>
		/// The packet must match this run, be a valid guard map, and arrive while the player is
		/// inside a ready preview-2 scene whose hash equals the packet's.
		/// </summary>
		void ApplyQuestGuardMap(RiftWalkPacket packet) {
			if (packet.questGuards == null || !Matches(packet) || !ValidQuestGuardMap(packet) ||
				!HasMarker || !LocalReady || _phase != "inside") return;
			var scene = _localScene;
			if (scene == null || scene.Plan.Request.QuestPreview != 2 ||
				scene.Plan.ContentHash != packet.hash || ReadMarker()?.QuestPreview != 2) return;
			// The rescue plan is cached and rebuilt only when the packet hash changes.
			if (_questGuardMapPlan?.LayoutHash != packet.hash) _questGuardMapPlan = new QuestRescuePlan(packet.hash);
			if (!_questGuardMapPlan.MatchesContentHash(packet.questGuards.encounter)) return;
			// If any guard has an unknown actor or lies outside the scene, the whole packet is
			// rejected rather than applied in part.
			foreach (var guard in packet.questGuards.guards)
				if (!_questGuardMapPlan.TryGuard(packet.questGuards.encounter, guard.actor, out _) ||
					!scene.ContainsPosition(guard.position)) return;
			// For the same run, token and hash, a sequence that is not newer is ignored. A change
			// of run, token or hash accepts the packet whatever its sequence.
			if (_questGuardMapRun == packet.run && _questGuardMapToken == packet.token && _questGuardMapHash == packet.hash &&
				_questGuardMap != null && packet.questGuards.sequence <= _questGuardMap.sequence) return;
			_questGuardMap = packet.questGuards;
			_questGuardMapRun = packet.run;
			_questGuardMapToken = packet.token;
			_questGuardMapHash = packet.hash;
			// The arrival time feeds the 6 s freshness check, and resetting _mapNext redraws on
			// the next tick.
			_questGuardMapSeen = Now;
			_mapNext = 0;
		}
		/// <summary>
		/// Adds goal markers for the stage and returns the updated count. Goal points are offsets
		/// from the scene origin, with height taken from the layout's floor. Entrance markers use
		/// the live exit portal if there is one, otherwise the layout exit raised by 0.15. The
		/// escort stages can add two markers, Descent adds none, and all adds stop when the buffer
		/// is full.
		/// </summary>
		int AddQuestMapGoals(RiftNativeScene scene, int quest,
			QuestMapObjectiveStage stage, int count) {
			void Goal(float x, float z, string name) {
				float y = QuestLandscapeLayout.For(quest).FloorHeight(x, z);
				Add(scene.Origin + new Vector3(x, y, z), RiftMapMark.QuestPlace, name);
			}
			void Entrance(string name) {
				var exit = QuestLandscapeLayout.For(quest).Exit;
				Add(_exitPortal?.Position ?? scene.Origin + new Vector3(exit.X, exit.Y + .15f, exit.Z), RiftMapMark.Escape, name);
			}
			void Add(Vector3 point, RiftMapMark mark, string name) {
				if (count >= _mapMarkers.Length) return;
				_mapMarkers[count++] = new RiftMapMarker(point, mark, name, false);
			}
			switch (stage) {
			case QuestMapObjectiveStage.Foreman:
				Goal(30, 111, L.Text("Foreman's remains"));
				break;
			case QuestMapObjectiveStage.TomardCage:
				Goal(0, 140, L.Text("Captive miner's cage"));
				break;
			case QuestMapObjectiveStage.TomardDown:
			case QuestMapObjectiveStage.TomardEscort:
				if (QuestRescueNpc.TryMapPosition(_run, _slot, _questMapEscortHash,
						out var rescue, _questMapEscortLegacyHash,
						_questMapEscortPreviousHash, _questMapEscortCavePackHash) &&
					scene.ContainsPosition(rescue))
					Add(rescue, RiftMapMark.QuestPlace, L.Text("Captive miner"));
				Entrance(L.Text("Escort destination"));
				break;
			case QuestMapObjectiveStage.Bridge:
				Goal(0, 51, L.Text("Balrog's bridge"));
				break;
			case QuestMapObjectiveStage.Crossing:
				Goal(0, 51, L.Text("Player mirror images"));
				break;
			case QuestMapObjectiveStage.Shrine:
			case QuestMapObjectiveStage.Ember:
				Goal(0, 166.5f, L.Text("Altar of Rekindling"));
				break;
			case QuestMapObjectiveStage.ReturnMiner:
			case QuestMapObjectiveStage.Return:
				Entrance(L.Text("Return to Professor Elian"));
				break;
			case QuestMapObjectiveStage.Entrance:
				Entrance(L.Text("Survive to the entrance portal"));
				break;
			case QuestMapObjectiveStage.Descent:
				break;
			default:
				Entrance(L.Text("Return to your entry point"));
				break;
			}
			return count;
		}
	}
}
