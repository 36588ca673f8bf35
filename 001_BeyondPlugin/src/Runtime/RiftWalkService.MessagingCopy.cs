/*
 * Routes rift-walk packets between the local client and the host, validates incoming quest and
 * play-state payloads, and drives host-side combat for the three quest previews: 1 is an ambush, 2
 * is a rescue and 3 is a Balrog fight. Outgoing requests pass through Request, which stamps the
 * character's dismissedBefore value. Dispatch then sends server-originated kinds to ClientPacket
 * and everything else to HostPacket on the host. On the host, StepQuestCombatPreparation lazily
 * builds and prepares a director per session, PrepareQuestCombat verifies admission, and
 * TickQuestCombat advances the fight and publishes quest scenes. Clients mirror that scene through
 * ApplyQuestScene, and the host-only developer entry path walks a cheat-marked character from
 * request to Enter.
 */
using Beyond.Core;
using Beyond.Plugin.Integration;
using Beyond.Plugin.Session;
using Beyond.Plugin.World;
using BepInEx.Configuration;
using Jotunn.Managers;
using Jotunn.Utils;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Text;
using UnityEngine;
namespace Beyond.Plugin.Runtime;
internal sealed partial class RiftWalkService : IDisposable
{
    private void Request(RiftWalkPacket packet)
    {
        // With local authority the packet is stamped (except for deaths) and sent at once.
        // Otherwise the player, profile and world are captured and the send is deferred until
        // AfterDurable runs the callback. The callback drops the request if any of the three
        // changed in the meantime, so a request never leaks into another character or world.
        Player owner = Player.m_localPlayer; if (ServerCharacterOperations.LocalAuthority(owner)) { if (packet.kind != "death" && owner != null) packet.dismissedBefore = CharacterSave.Get(owner).dismissedBefore; SendRequest(packet); return; }
        PlayerProfile profile = Game.instance?.GetPlayerProfile(); long world = World; ServerCharacterOperations.AfterDurable(() => { if (owner != Player.m_localPlayer || profile != Game.instance?.GetPlayerProfile() || world != World) return; RequestNow(packet); });
    }
    private void RequestNow(RiftWalkPacket packet)
    {
        // If no account is loaded yet, the packet keeps whatever dismissedBefore it already
        // carried rather than being stamped from an unloaded save.
        if (packet.kind != "death") { Player player = Player.m_localPlayer; if (player != null && CharacterSave.TryGetLoadedAccount(player, out CharacterAccount account)) packet.dismissedBefore = account.dismissedBefore; }
        SendRequest(packet);
    }
    private void SendRequest(RiftWalkPacket packet)
    {
        // The host addresses itself by its own UID and a client addresses the server peer. With no
        // server peer the target is 0 and the packet is silently dropped.
        long target = ZNet.instance.IsServer() ? ZNet.GetUID() : ZNet.instance.GetServerPeer()?.m_uid ?? 0L; if (target != 0L) Send(target, packet);
    }
    private void Dispatch(long sender, RiftWalkPacket packet)
    {
        // Listed kinds are host-to-client messages: they are accepted only from the host (the own
        // UID when hosting, the server peer otherwise). Character-bound ones are also dropped when
        // their dismissedBefore differs from the local character's current value, and a client
        // with no loaded account drops them too; the check is skipped when no local player exists.
        // Any other kind is a client-to-host request and is handled only on the server; clients
        // ignore it.
        switch(packet.kind){case "tablethazards":case "questresolved":case "mirrorrequest":case "tabletstate":case "shrinestate":case "questambush":case "tablecheststate":case "plan":case "gate":case "play":case "travel":case "return":case "notice":case "closed":case "retired":case "entered":case "opening":case "hubdone":case "enddrop":case "endplan":case "point":case "tiergrant":case "hubdenied": case "hubreturn":case "hubcancel":case "endcancel":case "hub":case "endstate":case "endrelease":case "bloodstate":case "queststate": case "questgrant":case "questscene":case "questvictory": if((ZNet.instance.IsServer()?sender!=ZNet.GetUID():ZNet.instance.GetServerPeer()?.m_uid!=sender))return; if(packet.character!=0L){Player local=Player.m_localPlayer;if(local!=null&&(ServerCharacterOperations.LocalAuthority(local)?packet.dismissedBefore!=CharacterSave.Get(local).dismissedBefore:!CharacterSave.TryGetLoadedAccount(local,out CharacterAccount account)||packet.dismissedBefore!=account.dismissedBefore))return;} ClientPacket(packet);return;} if(ZNet.instance.IsServer())HostPacket(sender,packet);
    }
    /// <summary>
    /// Only a paid endless endstate is checked against the slot's rift space; every other packet
    /// only needs a structurally valid portal anchor.
    /// </summary>
    private static bool ValidPacketOrigin(RiftWalkPacket packet) => packet.kind == "endstate" && packet.endless && packet.paid ? RiftWalkSpace.ValidAnchor(packet.slot, packet.origin.x, packet.origin.y, packet.origin.z, packet.yaw) : new PortalAnchor(packet.origin.x, packet.origin.y, packet.origin.z, packet.yaw).Valid;
    /// <summary>
    /// Accepts a guard map only for a rescue quest (preview 2) carried by questscene or queststate,
    /// with a verified encounter digest, a positive sequence, 0 to 36 remaining guards and no more
    /// listed guards than remaining.
    /// </summary>
    private static bool ValidQuestGuardMap(RiftWalkPacket packet)
    {
        QuestGuardMapState map = packet.questGuards;
        if (map is null || packet.questPreview != 2 ||
            packet.kind is not ("questscene" or "queststate") || map.encounter is null ||
            !BloodmistDigest(map.encounter) || map.sequence <= 0L || map.remaining is < 0 or > 36 ||
            map.guards is null || map.guards.Length > map.remaining) return false;
        // Bitmask of actor indexes already seen, so a repeated actor fails the map. For example,
        // actors 4, 7, 4 set bits 16 and 128, then the third guard finds bit 16 set and returns
        // false. The shift count on a ulong is taken modulo 64.
        ulong seen = 0;
        foreach (QuestGuardMapPoint guard in map.guards)
        {
            // Each guard must be non-null, a valid enemy index, unique, and positioned inside the
            // packet's slot.
            if (guard is null || !QuestRescuePlan.IsEnemyIndex(guard.actor) ||
                (seen & (1UL << guard.actor)) != 0 || !RiftWalkSpace.ValidAnchor(
                    packet.slot, guard.position.x, guard.position.y, guard.position.z, 0f)) return false;
            seen |= 1UL << guard.actor;
        }
        return true;
    }
    /// <summary>
    /// Bounds a play-state snapshot before use. Endless runs allow up to 200 living actors and
    /// rooms 0 to 63; other runs allow 100 and rooms 0 to 21. Every actor, player and a ready
    /// trader must lie within the given slot's space.
    /// </summary>
    private static bool ValidState(RiftPlayState state, bool endless, int slot)
    {
        if (state.required < 0 || state.required > 2000 || state.remaining<0 || state.remaining>state.required || state.living<0 || state.living>(endless?200:100) || state.bounty<0 || state.bounty>1000000 || state.actors==null || state.actors.Length>100 || state.objective==null || state.objective.Length>160 || state.density==null || state.density.Length>120)return false;
        foreach(var a in state.actors) if(a==null || a.slot<0||a.slot>=2000||a.room<0||a.room>=(endless?64:22)||a.name==null||a.name.Length>100||!RiftWalkSpace.ValidAnchor(slot,a.position.x,a.position.y,a.position.z,0f))return false;
        // The player list shares its cap with MaximumTabletChestItems, and each player needs a
        // nonzero character id.
        if(state.players==null || state.players.Length>MaximumTabletChestItems)return false;
        foreach(var p in state.players) if(p==null||p.character==0||!RiftWalkSpace.ValidAnchor(slot,p.position.x,p.position.y,p.position.z,0f))return false;
        if(state.traderReady && !RiftWalkSpace.ValidAnchor(slot,state.traderPosition.x,state.traderPosition.y,state.traderPosition.z,0f))return false;return true;
    }
    /// <summary>
    /// Returns true only when the session may prepare, the director reports PreparationReady, and
    /// the per-preview admission check passes. A director that is merely not ready yet returns
    /// false without resetting, while missing support, a failed verification or an exception resets
    /// the session.
    /// </summary>
    private bool PrepareQuestCombat(Session s)
    {
        if (!QuestPreparationAllowed(s)) return false;
        if (!PovAdapter.DifficultyEnabled || !RiftXpBridge.Ready) { BeginReset(s, "Quest encounter support is unavailable. Enable PathOfValheiman's difficulty system and check the log."); return false; }
        if (!QuestCombatPrepared(s)) return false;
        try
        {
            // The ambush (1) has no separate admission proof, rescue and Balrog verify their
            // prepared admission, and any other preview counts as unprepared.
            bool prepared = s.QuestPreview switch {
                1 => true,
                2 => s.Rescue.VerifyPreparedAdmission(),
                3 => s.Balrog.VerifyPreparedAdmission(),
                _ => false };
            if (!prepared) BeginReset(s, L.Wire("The quest could not be prepared. Please try a new expedition. Details are in the log."));
            return prepared;
        }
        catch (Exception exception)
        {
            _log.LogError($"Quest admission proof stopped before publication; run={s.Run}; {exception}");
            BeginReset(s, L.Wire("The quest could not be prepared. Please try a new expedition. Details are in the log."));
            return false;
        }
    }
    /// <summary>
    /// Each preview is prepared only through its own director, and a director that has not been
    /// created yet counts as not ready.
    /// </summary>
    private static bool QuestCombatPrepared(Session s) => s.QuestPreview switch {
        1 => s.Ambush?.PreparationReady == true,
        2 => s.Rescue?.PreparationReady == true,
        3 => s.Balrog?.PreparationReady == true,
        _ => false };
    /// <summary>
    /// Requires an unpaid, non-endless, unpublished, tracked quest session whose plan matches the
    /// preview, with a ready opener who is not in recovery and not UI-blocked. The opener's player
    /// must resolve to the same character, be inside an entry location and stand within 12 m of the
    /// opening position. Any failed condition returns false with no side effect.
    /// </summary>
    private bool QuestPreparationAllowed(Session s)
    {
        if (!QuestPreviewPlan.ValidQuest(s.QuestPreview) || s.Paid || s.Endless != null ||
            s.QuestRecoveryOnly || s.Closing || s.Resetting || s.Published || !s.Tracked || s.Scene == null || !HostReady(s) ||
            s.Plan?.Request.QuestPreview != s.QuestPreview ||
            !s.Members.TryGetValue(s.Opener, out Member opener) || !opener.Ready || opener.UiBlocked || opener.QuestRecovery ||
            !PlayerFor(s.Opener, out long character, out Vector3 position, out bool inside) || character != opener.Character ||
            !inside || !EntryLocation(s.Opener, position) ||
            Vector3.Distance(position, s.OpeningPosition) > 12f) return false;
        // The hub origin counts either from the member's flag or from the runtime still holding a
        // hub launch origin for the opener.
        bool fromHub = opener.FromHub || Beyond.Plugin.BeyondPlugin.Instance?.Runtime?.TryHubLaunchOrigin(
                s.Opener, out _) == true;
        return AllowedEntrance(fromHub, s.Gate) && PortalPlacement.Clear(s.Gate, true);
    }
    /// <summary>
    /// Runs at most one preparation step per frame through QuestPreparationFrame, and skips
    /// sessions that are already prepared or not allowed.
    /// </summary>
    private void StepQuestCombatPreparation(Session s)
    {
        if (s.QuestPreparationFrame == Time.frameCount || QuestCombatPrepared(s) ||
            !QuestPreparationAllowed(s)) return;
        s.QuestPreparationFrame = Time.frameCount;
        // The result is discarded because failures reset the session inside the call and readiness
        // is re-read later through QuestCombatPrepared.
        _ = AdvanceQuestCombatPreparation(s);
    }
    /// <summary>
    /// One preparation step. It creates the preview's director on first use, calls Prepare and
    /// returns its readiness. A director that is not yet ready publishes its PreparationStatus into
    /// _status. Failures and exceptions reset the session.
    /// </summary>
    private bool AdvanceQuestCombatPreparation(Session s)
    {
        if (!PovAdapter.DifficultyEnabled || !RiftXpBridge.Ready) { BeginReset(s, "Quest encounter support is unavailable. Enable PathOfValheiman's difficulty system and check the log."); return false; }
        bool ready;
        try
        {
            // Directors are created only when the one for the current preview is missing, so later
            // steps reuse the same instance and its progress.
            if ((s.QuestPreview == 1 && s.Ambush == null) ||
                (s.QuestPreview == 2 && s.Rescue == null) ||
                (s.QuestPreview == 3 && s.Balrog == null))
            {
                // Two scaling snapshots are taken from the session difficulty and both are handed
                // to whichever director is built.
                CreaturePower velocikora = _settings.SnapshotRiftScaling(10, 1, s.Difficulty);
                CreaturePower balrog = _settings.SnapshotRiftScaling(1, 1, s.Difficulty);
                switch (s.QuestPreview)
                {
                    case 1:
                        s.Ambush = new QuestAmbushDirector(s.Run, s.Slot, s.Plan.ContentHash, s.Scene, velocikora, balrog, message => _log.LogInfo(message));
                        break;
                    case 2:
                        s.Rescue = new QuestRescueDirector(s.Run, s.Slot, s.Plan.ContentHash, s.Scene, velocikora, balrog, message => _log.LogInfo(message));
                        break;
                    case 3:
                        // The Balrog director pulls the current fighters through QuestFighters and
                        // asks this service to send mirror-weapon requests to clients.
                        s.Balrog = new QuestBalrogDirector(s.Run, s.Slot, s.Plan.ContentHash,
                            s.Scene, velocikora, balrog, () => QuestFighters(s),
                            message => _log.LogInfo(message), (character, nonce) => RequestQuestMirrorWeapon(s, character, nonce));
                        break;
                }
            }
            switch (s.QuestPreview)
            {
                case 1: ready = s.Ambush.Prepare(); break;
                case 2: ready = s.Rescue.Prepare(); break;
                case 3: ready = s.Balrog.Prepare(); break;
                // An invalid preview returns false before any failure or status handling.
                default: return false;
            }
        }
        catch (Exception exception)
        {
            _log.LogError($"Quest encounter preparation stopped before admission; run={s.Run}; {exception}");
            BeginReset(s, L.Wire("The quest could not be prepared. Please try a new expedition. Details are in the log."));
            return false;
        }
        // A failed rescue reports its own failure text; other failures use the generic message.
        if (!ready && ((s.Ambush?.Failed ?? false) || (s.Rescue?.Failed ?? false) || (s.Balrog?.Failed ?? false)))
            BeginReset(s, s.Rescue?.Failed == true ? s.Rescue.Failure : L.Wire("The quest could not be prepared. Please try a new expedition. Details are in the log."));
        else if (!ready)
            _status = s.QuestPreview == 1 ? s.Ambush.PreparationStatus
                : s.QuestPreview == 2 ? s.Rescue.PreparationStatus
                : s.Balrog.PreparationStatus;
        return ready;
    }
    /// <summary>
    /// A member fights only while inside, eligible, not in recovery, resolved to the same living
    /// character inside the host scene, and neither downed nor eliminated in this run.
    /// </summary>
    private bool QuestFighter(Session s, Member m, out Vector3 position)
    {
        position = default;
        return m.Phase == "inside" && m.Eligible && !m.QuestRecovery &&
            PlayerFor(m.Peer, out long character, out position, out bool inside) &&
            character == m.Character && inside && !RevivalService.IsDowned(s.Run, character) &&
            !RevivalService.IsEliminated(s.Run, character) && HostContains(s, position);
    }
    /// <summary>
    /// Supplies the Balrog director's fighter callback. Non-Balrog, closing, resetting,
    /// recovery-only or not host-ready sessions yield an empty list.
    /// </summary>
    private IReadOnlyList<(long Character, Vector3 Position)> QuestFighters(Session s)
    {
        List<(long, Vector3)> fighters = [];
        if (s.QuestPreview != 3 || s.Closing || s.Resetting ||
            s.QuestRecoveryOnly || !HostReady(s)) return fighters;
        foreach (Member candidate in s.Members.Values)
            if (QuestFighter(s, candidate, out Vector3 position))
                fighters.Add((candidate.Character, position));
        return fighters;
    }
    /// <summary>
    /// Decides whether a player may damage a quest image. Checkpoint-tagged images follow the
    /// uber-image rules. Otherwise the image must be a Balrog mirror at stage 2 and the player
    /// alive.
    /// </summary>
    internal bool CanFightQuestImage(ZDO image, Player player)
    {
        if (QuestBalrogDirector.RiftCheckpointTagged(image))
            return CanFightUberImage(image, player);
        if (!QuestBalrogControl.IsMirror(image) || player == null || player.IsDead() ||
            player.GetHealth() <= 0f || image.GetInt("mellarel.beyond.quest.balrog.stage", 0) != 2) return false;
        // On the host the session found by the image's slot tag lets its Balrog director decide.
        if (ZNet.instance?.IsServer() == true)
        {
            int slot = image.GetInt("mellarel.beyond.rift.slot", -1);
            return _sessions.TryGetValue(slot, out Session session) && session.Balrog?.AllowsMirrorTarget(image, player) == true;
        }
        // A client answers only for its own player, and only while it is inside the same Balrog
        // quest run and slot with a matching client character and a local scene containing the
        // player.
        if (player != Player.m_localPlayer || _phase != "inside" || !HasMarker || !Inside ||
            _questRecoveryVisit || CurrentQuestPreview != 3 || _admissionPlan == null ||
            _questJourney.quest != 3 || _questJourney.run != _run ||
            _questClientCharacter != player.GetPlayerID() || image.GetString("mellarel.beyond.rift.run", "") != _run ||
            image.GetInt("mellarel.beyond.rift.slot", -1) != _slot ||
            _localScene?.ContainsPosition(player.transform.position) != true) return false;
        // The expected Balrog hash is recomputed only when the admission layout hash changes, and
        // is cached otherwise.
        if (_imageAdmissionLayout != _admissionPlan.ContentHash)
        {
            _imageAdmissionLayout = _admissionPlan.ContentHash;
            _imageAdmissionHash = new QuestBalrogPlan(_imageAdmissionLayout).ContentHash;
        }
        return image.GetString("mellarel.beyond.quest.balrog", "") == _imageAdmissionHash;
    }
    /// <summary>
    /// Host tick for an entered, live session. Recovery-only sessions skip combat and only
    /// republish the scene. The fighter list is rebuilt every tick and passed to the active
    /// director.
    /// </summary>
    private void TickQuestCombat(Session s)
    {
        if (!s.EverEntered || s.Closing || s.Resetting || !HostReady(s) || s.Scene == null) return;
        if (s.QuestRecoveryOnly) { PublishQuestScene(s); return; }
        List<(long Character, Vector3 Position)> fighters = [];
        foreach (Member member in s.Members.Values)
            if (QuestFighter(s, member, out Vector3 position)) fighters.Add((member.Character, position));
        bool failed = false;
        if (s.QuestPreview == 1 && s.Ambush != null)
        {
            s.Ambush.Tick(fighters);
            failed = s.Ambush.Failed;
        }
        if (s.QuestPreview == 2 && s.Rescue != null)
        {
            s.Rescue.Tick(fighters);
            failed = s.Rescue.Failed;
            // The cage state follows the director's Rescued flag on every tick.
            s.Scene.SetQuestCageOpen(s.Rescue.Rescued);
            // Once the guards are cleared but the captive is not yet freed, each fighting
            // participant without objective bit 1 has the guard objective cleared. Quest state is
            // sent only when that call reports a change.
            if (s.Rescue.Clear && !s.Rescue.Rescued)
            {
                foreach (Member member in s.Members.Values)
                    if (QuestFighter(s, member, out _) &&
                        _questParticipants.TryGetValue(member.Peer, out QuestParticipant participant) &&
                        participant.Character == member.Character &&
                        (participant.Progress.Objectives & 1) == 0 &&
                        participant.Progress.ClearRescueGuards(s.Run, true, true))
                        SendQuestState(member.Peer, participant, Bound(s, member, "queststate"));
            }
            // After the rescue, fighters within 24 m of the captive whose objective bit 2 is unset
            // clear the guard step and join the rescue. State is sent only if joining succeeds.
            if (s.Rescue.Rescued && !s.Rescue.EscortArrived && s.Rescue.NpcPosition is Vector3 npc)
                foreach (Member member in s.Members.Values)
                    if (QuestFighter(s, member, out Vector3 position) && Vector3.Distance(position, npc) <= 24f &&
                        _questParticipants.TryGetValue(member.Peer, out QuestParticipant participant) &&
                        participant.Character == member.Character && (participant.Progress.Objectives & 2) == 0)
                    {
                        participant.Progress.ClearRescueGuards(s.Run, true, true);
                        if (participant.Progress.JoinRescue(s.Run, true, true, true))
                            SendQuestState(member.Peer, participant, Bound(s, member, "queststate"));
                    }
        }
        if (s.QuestPreview == 3 && s.Balrog != null)
        {
            s.Balrog.Tick(fighters);
            failed = s.Balrog.Failed;
            // QuestBossPublished latches, so the forge opening and the victory notices happen once
            // per session.
            if (s.Balrog.Defeated && !s.QuestBossPublished)
            {
                s.QuestBossPublished = true;
                s.Scene.SetQuestForgeOpen(true);
                // Members who earned victory are rewarded even if they no longer count as
                // fighters, while current fighters still get the defeat progress. The progress
                // call returning false suppresses state and notice.
                foreach (Member member in s.Members.Values)
                    if (s.Balrog.EarnedVictory(member.Character) ||
                        QuestFighter(s, member, out _))
                        if (_questParticipants.TryGetValue(member.Peer, out QuestParticipant participant) &&
                            participant.Character == member.Character &&
                            participant.Progress.DefeatBalrog(s.Run, true, true))
                        {
                            if (s.Balrog.EarnedVictory(member.Character))
                            {
                                // The victory packet is kept on the participant so
                                // PublishQuestScene can resend it with each scene update.
                                participant.BossVictory = Bound(s, member, "questvictory");
                                participant.BossVictory.questVictoryXp = s.Balrog.VictoryXp(member.Character);
                            }
                            SendQuestState(member.Peer, participant, Bound(s, member, "queststate"));
                            Notice(member.Peer, L.Wire("The Balrog has fallen. The forge seal is broken."));
                        }
            }
        }
        // Only the active preview's director sets failed, which resets the session before the
        // scene is published.
        if (failed) { BeginReset(s, "The quest encounter could not continue safely. Returning players; belongings are preserved."); return; }
        PublishQuestScene(s);
    }
    private void PublishQuestScene(Session s)
    {
        // Scenes are published at most once per 2 units of Now. Each inside member gets a bound
        // questscene and, if stored, their victory packet again.
        if (Now < s.NextQuestScene) return;
        s.NextQuestScene = Now + 2; foreach (Member member in s.Members.Values) if (member.Phase == "inside")
            { Send(member.Peer, Bound(s, member, "questscene")); if (_questParticipants.TryGetValue(member.Peer, out QuestParticipant participant) && participant.BossVictory != null) Send(member.Peer, participant.BossVictory); }
    }
    /// <summary>
    /// Opens the cage after a successful release, marks the interaction used, shares it and pushes
    /// a scene update at once instead of waiting for the publish throttle. A missing director or a
    /// refused release only notifies the member.
    /// </summary>
    private void ReleaseQuestCaptive(Session session, Member member, Vector3 position)
    {
        QuestRescueDirector rescue = session.Rescue;
        string failure = "";
        if (rescue == null || !rescue.TryRelease(position, out failure))
        { Notice(member.Peer, rescue == null
            ? L.Wire("The rescue is not ready.")
            : failure); return; }
        session.Scene.SetQuestCageOpen(true);
        session.QuestInteractionUsed = true;
        ShareQuestInteraction(session, 1);
        foreach (Member candidate in session.Members.Values)
            if (candidate.Phase=="inside")Send(candidate.Peer,Bound(session,candidate,"questscene"));
    }
    /// <summary>
    /// Maps a dead actor to its session by the slot and run tags on its ZDO, and ignores deaths in
    /// closing or resetting sessions. Both directors are told because either may track the actor.
    /// </summary>
    private void ObserveQuestNativeDeath(ZDO actor)
    {
        int slot=actor.GetInt("mellarel.beyond.rift.slot",-1);
        if(!_sessions.TryGetValue(slot,out Session session)||
            session.Run!=actor.GetString("mellarel.beyond.rift.run","")||
            session.Closing||session.Resetting)return;
        session.Rescue?.ObserveDeath(actor); session.Balrog?.ReportDeath(actor);
    }
    /// <summary>
    /// Returns false for an unknown slot, a run mismatch or a non-quest session. A closing session
    /// consumes the report without forwarding it. Reports reach a director only when the packet
    /// hash matches that director's content hash.
    /// </summary>
    private bool AcceptQuestNativeDeath(long peer,RiftWalkPacket packet)
    {
        if(!_sessions.TryGetValue(packet.slot,out Session session)||session.Run!=packet.run||
            session.QuestPreview==0)return false;
        if(session.Closing||session.Resetting)return true;
        if(session.QuestPreview==2&&
            session.Rescue?.ContentHash==packet.hash)
            session.Rescue.ReportDeath(peer,packet.actor,packet.user,packet.serial,packet.questNativeDeath);
        if(session.QuestPreview==3&&
            session.Balrog?.ContentHash==packet.hash)
            session.Balrog.ReportDeath(peer,packet.actor,packet.user,
                packet.serial,packet.questNativeDeath);
        return true;
    }
    /// <summary>
    /// Client-side scene mirror. A new run clears all quest flags first. Afterwards the flags only
    /// turn on, except the Balrog shield, which follows each packet.
    /// </summary>
    private void ApplyQuestScene(RiftWalkPacket packet)
    {
        if (!Matches(packet) || _localScene?.Ready != true || !QuestPreviewPlan.ValidQuest(packet.questPreview)) return;
        if (_questSceneRun != packet.run)
        {
            _questSceneRun = packet.run; _questCageOpen = _questForgeOpen = _questMinerArrived = _questBalrogShielded = _questInteractionUsed = _questMinerFinishing = false; _questAltarOpenPending = "";
        }
        _questCageOpen |= packet.questRescueFreed;
        _questForgeOpen |= packet.questBossDefeated;
        _questMinerArrived |= packet.questRescueArrived;
        // A freed rescue captive also counts as the quest interaction being used.
        _questInteractionUsed |= packet.questInteractionUsed || (packet.questPreview == 2 && packet.questRescueFreed);
        _questMinerFinishing |= packet.questRescueFinishing;
        _questBalrogShielded = packet.questBalrogShielded;
        _localScene.SetQuestCageOpen(_questCageOpen); _localScene.SetQuestForgeOpen(_questForgeOpen);
        UpdateQuestInteractions();
    }
    /// <summary>
    /// Host-only developer start. It requires valid quest 1 to 3, cheats enabled, a profile already
    /// marked as using cheats, local authority and a loaded living character. Busy,
    /// inventory-blocked or retained-recovery states are refused with a message.
    /// </summary>
    internal string RequestQuestDeveloper(int quest)
    {
        if (!QuestPreviewPlan.ValidQuest(quest)) return L.Wire("Choose a quest from 1 to 3.");
        Player player = Player.m_localPlayer;
        PlayerProfile profile = Game.instance?.GetPlayerProfile();
        if (_disposed || ZNet.instance?.IsServer() != true || Console.instance?.IsCheatsEnabled() != true ||
            player == null || profile == null || !profile.m_usedCheats || _world != ZNetScene.instance ||
            !ServerCharacterOperations.LocalAuthority(player)) return L.Wire("Use devcommands as the local host with a loaded local character. Developer quests mark that character as having used cheats.");
        if (BusyLocal || QuestAltarService.InventoryBlocked(player)) return L.Wire("Finish the current visit, recovery, preparation or item restoration first.");
        if (!QuestPreviewService.CanOpen(out string reason)) return L.Wire(reason);
        if (CanRecoverQuestPreview(quest) || QuestRetainedCheckPending(quest)) return L.Wire("Recover this quest's retained belongings before starting a developer chapter.");
        long host = ZNet.GetUID(); long character = player.GetPlayerID();
        if (!PlayerFor(host, out long focused, out _, out bool living) || !living || focused != character) return L.Wire("Wait until your living character has finished loading or travelling.");
        QuestParticipant participant = QuestParticipantFor(host, character);
        // Selecting the chapter clears the claim token, and the new quest state is pushed before
        // the preview is requested.
        if (participant == null || !participant.Progress.SelectDeveloperChapter(quest)) return L.Wire("Finish the pending quest altar restoration before selecting a developer chapter.");
        participant.ClaimToken = ""; SendQuestState(host, participant, null);
        string result = RequestQuestPreview(quest);
        // The auto-entry record is kept only if the request moved the client into opening for the
        // same quest. It expires at the client deadline.
        if (_phase == "opening" && _requestedQuestPreview == quest)
            _developerQuestEntry = new DeveloperQuestEntry { Owner = player, Profile = profile, Scene = _world,
                World = World, Character = character, Quest = quest, Deadline = _clientDeadline };
        return result;
    }
    internal void CancelQuestDeveloperEntry() => _developerQuestEntry = null;
    /// <summary>
    /// Polled each frame to walk a developer quest entry through to Enter. Any change of host role,
    /// cheats, character, profile, world, living state, phase or deadline cancels it.
    /// </summary>
    internal void TickQuestDeveloperEntry()
    {
        DeveloperQuestEntry entry = _developerQuestEntry;
        Player local = Player.m_localPlayer;
        if (_disposed || entry == null || ZNet.instance?.IsServer() != true || Console.instance?.IsCheatsEnabled() != true ||
            local == null || local != entry.Owner || local.GetPlayerID() != entry.Character ||
            Game.instance?.GetPlayerProfile() != entry.Profile || !entry.Profile.m_usedCheats ||
            _world != entry.Scene || ZNetScene.instance != entry.Scene || World != entry.World ||
            !ServerCharacterOperations.LocalAuthority(local) || local.IsDead() || local.IsTeleporting() ||
            local.InCutscene() || RevivalPlayer.BlocksActions(local) ||
            HasMarker || _phase is not ("opening" or "preparing" or "prepared") ||
            Now >= entry.Deadline) { CancelQuestDeveloperEntry(); return; }
        // It waits until the opener run and token are 32 characters long, then binds the entry to
        // them the first time, so a later different run cancels it.
        if (_openerRun.Length != 32 || _openerToken.Length != 32) return;
        if (entry.Run.Length == 0) { entry.Run = _openerRun; entry.Token = _openerToken; }
        if (_openerRun != entry.Run || _openerToken != entry.Token || _requestedQuestPreview != entry.Quest ||
            !_sessions.TryGetValue(_openerSlot, out Session session) || session.Run != entry.Run ||
            session.Opener != ZNet.GetUID() || session.QuestPreview != entry.Quest || session.Paid ||
            session.Endless != null || session.Closing || session.Resetting || session.QuestRecoveryOnly ||
            !session.Members.TryGetValue(ZNet.GetUID(), out Member opener) || opener.Character != entry.Character ||
            opener.Token != entry.Token || opener.QuestRecovery) { CancelQuestDeveloperEntry(); return; }
        // It waits for publication, then cancels once the gate window has passed.
        if (!session.Published) return;
        if (Now >= session.GateUntil) { CancelQuestDeveloperEntry(); return; }
        // It waits until every local, session and gate readiness condition holds, including a live
        // unpaid, non-endless gate for this run, hash and quest whose portal presentation is
        // ready.
        if (_phase != "prepared" || !LocalReady || !QuestPortalArtReady || !HostReady(session) ||
            !opener.Ready || opener.Phase != "ready" || _run != entry.Run || _token != entry.Token ||
            _slot != session.Slot || _admissionPlan?.Request.QuestPreview != entry.Quest ||
            _paidLocal || !_gates.TryGetValue(_slot, out Gate gate) || gate.Packet.run != entry.Run ||
            gate.Packet.hash != _hash || gate.Packet.questPreview != entry.Quest ||
            gate.Packet.paid || gate.Packet.endless || gate.Expires <= Now ||
            gate.Portal?.PresentationReady != true) return;
        // Players more than 6 m from the gate origin are told to enter manually, and the automatic
        // entry stops.
        if (Vector3.Distance(local.transform.position, gate.Packet.origin) > 6f)
        {
            CancelQuestDeveloperEntry();
            Feedback(L.Wire("Your quest entrance is ready. Approach it and use E to enter."));
            return;
        }
        // Open UIs only delay entry. The entry is cancelled before Enter so it runs once.
        if (Console.IsVisible() || MenuInput.OtherUi || InventoryGui.IsVisible() || PassiveTree.UI.TreeWindow.IsOpen ||
            QuestAltarService.InventoryBlocked(local)) return;
        CancelQuestDeveloperEntry();
        Feedback(Enter(_slot, false));
    }
    /// <summary>
    /// Sends the nonce to the first member with that character who currently counts as a fighter.
    /// If none qualifies, nothing is sent.
    /// </summary>
    private void RequestQuestMirrorWeapon(Session session, long character, string nonce)
    {
        if (session.QuestPreview != 3 || session.Closing || session.Resetting) return;
        foreach (Member member in session.Members.Values)
            if (member.Character == character && QuestFighter(session, member, out _))
            {
                RiftWalkPacket request = Bound(session, member, "mirrorrequest");
                request.questMirrorNonce = nonce;
                Send(member.Peer, request); return;
            }
    }
}
