/*
 * Runs the host side of Rift and quest admission, turning client packets into changes to shared
 * sessions and their members. HostPacket is the single entry point: it hands packets to tablet,
 * endless and early-quest handlers first, then handles opening, recovery and admission, and
 * finally handles per-member phase steps. A member usually moves from support to ready, arriving,
 * inside, returning and finally outside. Enter and ready may arrive in either order, and whichever
 * comes second calls Travel. GlobalChatContinuity is the client-side check that the local player
 * is still in a valid attempt.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Beyond.Core;
using Beyond.Plugin;
using Beyond.Plugin.Combat;
using Beyond.Plugin.Content;
using Beyond.Plugin.Data;
using Beyond.Plugin.Integration;
using Beyond.Plugin.Runtime;
using Beyond.Plugin.Trader;
using Beyond.Plugin.UI;
using Beyond.Plugin.World;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace Beyond.Plugin.Runtime
{
    internal sealed partial class RiftWalkService : IDisposable
    {
        /// <summary>
        /// GlobalChatContinuity is true only while the service is live, the scene is current, the
        /// living local player is in the travel, inside, hubrequest or hub phase, the run, token,
        /// plan hash, tier and readiness all match, and the position fits that phase. Travel needs
        /// a matching visit marker, an unexpired deadline, and the player teleporting or inside the
        /// local or hub space. Inside needs the marker, no teleport and a position inside the local
        /// space. Both hub phases also accept a hub chain marker. Bound stamps a packet with
        /// session and member identity, using an empty hash when there is no plan. It adds the
        /// guard map only for quest 2 scene or state packets sent to a member who is inside.
        /// </summary>
        internal bool GlobalChatContinuity { get { Player player = Player.m_localPlayer; RiftPlan plan = this._admissionPlan; if (this._disposed || (UnityEngine.Object)this._world == null || (UnityEngine.Object)this._world != (UnityEngine.Object)ZNetScene.instance || (UnityEngine.Object)ZNet.instance == null || ZNet.instance.GetWorld() == null || (UnityEngine.Object)player == null || player.GetPlayerID() == 0L || player.IsDead() || this._phase != "travel" && this._phase != "inside" && this._phase != "hubrequest" && this._phase != "hub" || !SharedTraderHubSpace.ValidRun(this._run) || !SharedTraderHubSpace.ValidRun(this._token) || plan == null || plan.ContentHash != this._hash || !RiftTierProfile.IsSupportedTier(plan.Request.Rank) || !this.LocalReady) { return false; } RiftVisitMarker.Record marker = this.ReadMarker(); bool attempt = marker != null && marker.World == ZNet.instance.GetWorldUID() && marker.Character == player.GetPlayerID() && marker.Run == this._run && marker.Slot == this._slot; if (this._phase == "travel") { return attempt && Now <= this._clientDeadline && (player.IsTeleporting() || this.LocalContains(player.transform.position) || SharedTraderHubSpace.Contains(player.transform.position)); } if (this._phase == "inside") { return attempt && !player.IsTeleporting() && this.LocalContains(player.transform.position); } VisitChainMarker.Record chain; bool hub = VisitChainMarker.TryRead(player, out chain) && chain.Phase == "hub" && chain.Run == this._run && SharedTraderHubSpace.ValidRun(chain.Token); return Now <= this._clientDeadline && (attempt || hub) && (player.IsTeleporting() || this.LocalContains(player.transform.position) || hub && SharedTraderHubSpace.Contains(player.transform.position)); } } private RiftWalkPacket Bound(Session s, Member m, string kind) { RiftWalkPacket p = new RiftWalkPacket { kind = kind, run = s.Run, token = m.Token, hash = s.Plan?.ContentHash ?? "", slot = s.Slot, character = m.Character, characterEpoch = m.CharacterEpoch, dismissedBefore = m.DismissedBefore, origin = m.Origin, yaw = m.Yaw, participant = m.Participant, chapter = s.Plan?.EndlessChapter ?? 0L, endless = s.Endless != null, questPreview = s.QuestPreview, questRecovery = m.QuestRecovery, questInteractionUsed = s.QuestInteractionUsed, bloodmist = BloodmistSnapshot(s), questRescueFreed = s.Rescue?.Rescued == true, questRescueArrived = s.Rescue?.EscortArrived == true, questRescueFinishing = s.Rescue?.AutoFinishing == true, questBossDefeated = s.Balrog?.Defeated == true, questBalrogShielded = s.Balrog?.Shielded == true }; bool guards = s.QuestPreview == 2 && m.Phase == "inside" && (kind == "questscene" || kind == "queststate"); p.questGuards = guards ? s.Rescue?.CaptureGuardMap() : null; return p; }
        /// <summary>
        /// Every notice text is wire-encoded and capped at 512 before it is sent.
        /// </summary>
        private void Notice(long peer, string text) { Send(peer, new RiftWalkPacket { kind = "notice", text = L.BoundWire(L.Wire(text), 512) }); }
        private void HostPacket(long peer, RiftWalkPacket p)
        {
            // These are filled by PlayerFor and reused for the session checks below.
            long character; Vector3 where; bool inside;
            // Drops a stale packet whose dismissal floor no longer matches the sender's character.
            // Death reports skip this check so that deaths are always recorded.
            if (p.kind != "death" && this.PlayerFor(peer, out character, out where, out inside) && p.dismissedBefore != this.CurrentDismissalFloor(character)) { return; }
            // Each delegated handler returns true once it has taken the packet, so the order here
            // sets which handler has first claim.
            if (this.TabletHostPacket(peer, p) || this.TryTabletChestHostPacket(peer, p)) { return; }
            if (this.EndlessHostPacket(peer, p)) { return; }
            if (this.QuestEarlyPacket(peer, p)) { return; }
            if (p.kind == "questrecover" || p.kind == "questdismiss") { this.HandleQuestRecoveryChoice(peer, p); return; }
            string reason;
            if (p.kind == "questopen")
            {
                // A quest preview must look like a plain free rank-1 request with no atlas nodes,
                // no focus, no payment and no endless flag. Any other shape is rejected.
                if (!QuestPreviewPlan.ValidQuest(p.questPreview) || p.paid || p.endless || p.rank != 1 || p.nodes.Length != 0 || p.focus != 0)
                { this.Notice(peer, L.Wire("Invalid quest preview request.")); return; }
                // Recovery of a retained mine takes priority over opening a new one. When recovery
                // handles the request, its reason is the only reply.
                if (this.TryRecoverQuestPreview(peer, p, out reason)) { this.Notice(peer, reason); return; }
                long character2; Vector3 where2; bool inside2;
                if (!this.PlayerFor(peer, out character2, out where2, out inside2) || !this.QuestAllows(peer, character2, p.questPreview))
                { this.Notice(peer, L.Wire("Complete the previous mission in this session before opening this quest.")); return; }
                // Only quests 1 and 2 check the active modifiers for ambush compatibility.
                if ((p.questPreview == 1 || p.questPreview == 2) && !PovAdapter.ModifiersAllowQuestAmbush(out reason))
                { this.Notice(peer, reason); return; }
                RiftPlan questPlan = QuestPreviewPlan.Create(p.questPreview);
                // StartOpen returns the text to show the opener, and that text is always sent back
                // as a notice.
                this.Notice(peer, this.StartOpen(peer, 1, questPlan.Request.Atlas, false, p.origin, p.yaw, false, p.questPreview, null, 0L));
                return;
            }
            if (p.kind == "open")
            {
                // A normal open that carries a quest id is ignored without a reply.
                if (p.questPreview != 0) { return; }
                AtlasSnapshot atlas; string error;
                // The atlas is built from the client's chosen nodes and focus. On failure the
                // allocator's error text is sent back to the peer.
                if (!AtlasAllocation.TryCreate(p.nodes, 120, (AtlasAffixFocus)p.focus, out atlas, out error))
                { this.Notice(peer, error); return; }
                this.Notice(peer, this.StartOpen(peer, p.rank, atlas, true, p.origin, p.yaw, false, 0, null, 0L));
                return;
            }
            if (p.kind == "death") { this.AcceptActorDeath(peer, p); return; }
            if (p.kind == "pointdone") { this.AcknowledgePoint(peer, p); return; }
            if (p.kind == "tierdone") { this.AcknowledgeTier(peer, p); return; }
            if (p.kind == "cancelrun") { this.CancelOpening(peer, p); return; }
            if (p.kind == "enter") { this.AdmitRequest(peer, p); return; }
            Session s;
            Member m;
            // Every packet kind below this point must match the live session exactly: slot, run,
            // plan hash, member token and the sender's current character. A session that is
            // resetting, or a token reissued by recovery, makes the packet drop here without a
            // reply.
            if (!this._sessions.TryGetValue(p.slot, out s) || s.Run != p.run || s.Resetting || s.Plan == null || p.hash != s.Plan.ContentHash ||
                !s.Members.TryGetValue(peer, out m) || m.Token != p.token || !this.PlayerFor(peer, out character, out where, out inside) || character != m.Character)
            { return; }
            if (p.kind == "mirrorweapon")
            {
                // Non-quest sessions use the uber mirror path. Quest mirrors need quest 3 on both
                // sides, an open session, a fighter check and a 32-character nonce, and are
                // ignored when no Balrog director exists.
                if (s.QuestPreview == 0) { this.AcceptUberMirrorWeapon(s, m, p); }
                else if (p.character == m.Character && p.questPreview == 3 && s.QuestPreview == 3 && !s.Closing && this.QuestFighter(s, m, out where) && p.questMirrorNonce.Length == 32)
                { QuestBalrogDirector boss = s.Balrog; if (boss == null) { return; } boss.AcceptMirrorWeapon(m.Character, p.questMirrorNonce, p.questMirrorWeapon, p.questMirrorDamage, p.questMirrorBuild); }
                return;
            }
            // A downed character cannot trade, activate bloodmist, use shrines or exit.
            if (RevivalService.IsDowned(s.Run, m.Character) && (p.kind == "trader" || p.kind == "bloodactivate" || p.kind == "shrineuse" || p.kind == "exit")) { return; }
            if (p.kind == "trader") { this.TraderRequest(s, m, where, inside, p.blocked); return; }
            if (p.kind == "bloodactivate") { this.ActivateBloodmist(s, m, p, where, inside); return; }
            if (p.kind == "shrineuse") { this.ActivateShrine(s, m, p, where, inside); return; }
            if (p.kind == "questuse" || p.kind == "questclaim") { this.QuestUse(s, m, p, where, inside); return; }
            if (p.kind == "questescape") { this.QuestEscape(s, m, where, inside, p.blocked); return; }
            if (p.kind == "travelabort") { this.AbortBeforeMarker(s, m, where, inside); return; }
            // An exit from someone already outside, standing outdoors within 10 units of their
            // origin, is answered with hubdone. It is not treated as a forfeit by the exit branch
            // below.
            if (p.kind == "exit" && m.Phase == "outside" && inside && this.Outdoor(where) && Vector3.Distance(where, m.Origin) < 10f) { this.Send(peer, this.Bound(s, m, "hubdone")); return; }
            if (p.kind == "ready")
            {
                // Ready is accepted only while preparing, so a repeated ready is harmless.
                if (m.Phase != "support" && m.Phase != "ready") { return; }
                if (s.Endless != null)
                {
                    // Endless members must confirm the current stream generation and window hash,
                    // so a client holding an old window cannot be marked ready.
                    if (!this.HostReady(s) || p.streamGeneration != s.Endless.Generation || p.streamHash != s.Endless.Window?.ContentHash) { return; }
                    m.EndlessGeneration = p.streamGeneration;
                }
                m.Ready = true;
                m.UiBlocked = p.blocked;
                m.Phase = "ready";
                // If the member already sent enter, readiness completes the pair and travel starts
                // now. Otherwise AdmitRequest calls Travel later.
                if (m.Requested) { this.Travel(s, m); }
            }
            else if (p.kind == "arrived" && m.Phase == "arriving" && this.HostContains(s, where) && Vector3.Distance(where, this.HostEntry(s, m.Participant)) < 10f && inside)
            {
                this.ObserveArrival(s, m);
                this.Send(peer, this.Bound(s, m, "entered"));
            }
            else if (p.kind == "exit" || p.kind == "died")
            {
                // The forfeit is recorded with the packet kind before Return decides how the
                // member leaves.
                this.Forfeit(s, m, p.kind);
                this.Return(s, m);
            }
            else if (p.kind == "returned" && m.Phase == "returning" && inside && this.Outdoor(where) && Vector3.Distance(where, m.Origin) < 10f)
            {
                // The return is confirmed only outdoors within 10 units of the saved origin.
                // Hub-sourced members also finish their hub departure.
                if (m.FromHub) { BeyondPlugin.Instance?.Runtime?.CompleteHubDeparture(peer, s.Run); }
                m.Phase = "outside"; m.Deadline = 0;
            }
            else if (p.kind == "cancel" && (m.Phase == "support" || m.Phase == "ready"))
            {
                m.Phase = "outside"; m.Deadline = 0;
                // If the opener cancels before the gate is published, the whole session is reset.
                // Cancels from other members only remove themselves.
                if (peer == s.Opener && !s.Published) { this.BeginReset(s, "Opener cancelled preparation."); }
            }
        }
        /// <summary>
        /// Returning false means no retained quest applies, and the caller goes on to open a fresh
        /// quest. Returning true means the request was handled, and reason holds the message for
        /// the last check reached. Each check sets reason before it can fail.
        /// </summary>
        private bool TryRecoverQuestPreview(long peer, RiftWalkPacket packet, out string reason)
        {
            reason = "";
            Session source = null;
            Member returned = null;
            // The first session that qualifies is used. It must be a resetting, unpaid,
            // non-endless quest of the same id with a ready scene and retained property. This peer
            // must be outside it, after having been admitted, having arrived or being in recovery.
            foreach (Session candidate in this._sessions.Values)
            { if (candidate.QuestPreview == packet.questPreview && candidate.Resetting && !candidate.Paid && candidate.Endless == null && candidate.Scene?.Ready == true && candidate.Plan?.Request.QuestPreview == packet.questPreview && this._reset?.HasRetainedQuestProperty(candidate.Run) == true && candidate.Members.TryGetValue(peer, out returned) && returned.Phase == "outside" && (returned.QuestAdmitted || returned.Arrived || returned.QuestRecovery)) { source = candidate; break; } }
            if (source == null || returned == null) { return false; }
            long character;
            Vector3 position;
            bool inside;
            // A different character on the same peer, or a player outside the world, falls through
            // to a fresh open.
            if (!PlayerFor(peer, out character, out position, out inside) || character != returned.Character || !inside) { return false; }
            reason = L.Wire("Return to this quest's original outdoor entrance to recover its belongings.");
            // The player must stand outdoors within 10 units of the original entrance.
            if (!Outdoor(position) || Vector3.Distance(position, returned.Origin) > 10f) { return true; }
            reason = L.Wire("Finish the current visit, preparation or return before recovering quest belongings.");
            if (BeyondPlugin.Instance?.Runtime?.RiftEntryAllowed(peer, out _) != true || this.HasOpeningOrPreparing || (BeyondPlugin.Instance?.Runtime?.HasOpeningOrPreparing == true))
            { return true; }
            // Any active membership by this peer or this character in any session blocks recovery.
            foreach (Session other in this._sessions.Values)
                foreach (Member visitor in other.Members.Values)
                    if (visitor.Phase != "outside" && (visitor.Peer == peer || visitor.Character == character)) { return true; }
            reason = L.Wire("Choose clear outdoor ground beside the original quest entrance.");
            // The new gate is the client's proposed origin. It must be within 6 units of the
            // player, an allowed entrance and clear for portal placement.
            if (Vector3.Distance(position, packet.origin) > 6f || !this.AllowedEntrance(false, packet.origin) || !PortalPlacement.Clear(packet.origin, QuestPreviewPlan.ValidQuest(packet.questPreview))) { return true; }
            reason = L.Wire("Quest recovery remains reserved while its saved support is checked.");
            // Recovery waits until the retained mine is empty.
            if (!this.QuestMineEmpty(source)) { reason = L.Wire("Wait for everyone to leave this mine before recovering its belongings."); return true; }
            // The resume is attempted only after the checks above pass, and the session is changed
            // only after it succeeds.
            if (this._reset?.ResumeQuest(source.Run) != true) { return true; }
            source.QuestDiscardConsent = null;
            // New tokens for every member make packets bound to the old attempt fail the token
            // check in HostPacket.
            foreach (Member visitor in source.Members.Values) { visitor.Token = Guid.NewGuid().ToString("N"); }
            // The returning member restarts preparation with a fresh 600-second deadline and the
            // current dismissal floor.
            returned.Requested = true; returned.Ready = false; returned.Arrived = false; returned.Eligible = false; returned.FromHub = false; returned.QuestRecovery = true; returned.Phase = "support"; returned.DismissedBefore = this.CurrentDismissalFloor(character); returned.Deadline = Now + 600d; returned.NextSend = 0;
            // The gate stays open for EntryWindowSeconds clamped to 1–120. For example, a setting
            // of 300 gives 120 seconds and 0 gives 1. QuestRecoveryOnly limits entry to recovering
            // members.
            source.QuestRecoveryOnly = true; source.Resetting = false; source.Closing = false; source.ClosingReason = ""; source.Gate = packet.origin; source.GateYaw = packet.yaw; source.Published = true; source.GateUntil = Now + Math.Max(1, Math.Min(120, this._settings.EntryWindowSeconds.Value)); source.NextGate = 0;
            this.Send(peer, this.Bound(source, returned, "opening"));
            this.SendPlan(source, returned);
            reason = L.Wire("Preparing the same quest location for belongings recovery. No quest completion or rewards are granted.");
            return true;
        }
        /// <summary>
        /// Handles a request to enter a published gate. It either refreshes an existing member or
        /// adds a new one, then sends the plan or starts travel.
        /// </summary>
        private void AdmitRequest(long peer, RiftWalkPacket p)
        {
            Session s;
            // The gate must be published, inside its open window, not resetting and host-ready.
            if (!this._sessions.TryGetValue(p.slot, out s) || s.Run != p.run || !s.Published || s.Resetting || Now >= s.GateUntil || s.Plan == null || !this.HostReady(s))
            {
                this.Notice(peer, s != null && s.Run == p.run && s.QuestPreview > 0 ? L.Wire("That quest entrance is closed or no longer current.") : L.Wire("That Rift entrance is closed or no longer current."));
                return;
            }
            long character;
            Vector3 where;
            bool inside;
            // Entry needs the player inside the world, at a valid entry location and within 6
            // units of the gate.
            if (!this.PlayerFor(peer, out character, out where, out inside) || !inside || !this.EntryLocation(peer, where) || Vector3.Distance(where, s.Gate) > 6f)
            {
                this.Notice(peer, s.QuestPreview > 0 ? L.Wire("Use the quest entrance from within 6 metres on safe outdoor ground.") : L.Wire("Use the Astral Rift entrance from within6 metres on safe outdoor ground.")); return;
            }
            Member m;
            bool found = s.Members.TryGetValue(peer, out m) && m.Character == character;
            // Repeated enter packets from members already in transit or inside are ignored.
            if (found && (m.Phase == "arriving" || m.Phase == "inside" || m.Phase == "returning" || m.Phase == "hubreturn" || m.Phase == "hubcancel" || m.Phase == "hub" || m.Phase == "endarriving")) { return; }
            RiftWalkService.Member recovery;
            if (s.QuestRecoveryOnly && (!s.Members.TryGetValue(peer, out recovery) || recovery.Character != character || !recovery.QuestRecovery)) { this.Notice(peer, L.Wire("This retained mine is available for recovery only. Mission progress is unchanged.")); return; }
            RiftWalkService.Member authored;
            // Members recovering a quest skip the mission-order check, and everyone else must pass
            // QuestAllows.
            if (s.QuestPreview > 0 && (!s.Members.TryGetValue(peer, out authored) || !authored.QuestRecovery) && !this.QuestAllows(peer, character, s.QuestPreview)) { this.Notice(peer, L.Wire("Complete the previous mission in this session before joining this quest.")); return; }
            int tier = AdmissionTier(s.Plan.Request);
            string reason;
            // Paid sessions gate on boss progression at this tier, except for the opener whose
            // payment is already queued.
            if (s.Paid && !OpenerPaymentIssued(s, peer, character) && !ServerBossProgression.AllowsRift((int)(BeyondPlugin.Instance?.Runtime?.CharacterBossTier(peer, character) ?? 0), tier, BeyondPlugin.Instance?.Runtime?.CharacterYagluth(peer, character) ?? false, this._settings.LockFloorsBehindBossProgression.Value)) { this.Notice(peer, L.Wire("Defeat {0} with this character before entering this Rift, including a friend's entrance.", L.Arg(ServerBossProgression.RiftBossRequirement(tier)))); return; }
            if (BeyondPlugin.Instance?.Runtime?.Realm?.BusyPeer(peer) == true || BeyondPlugin.Instance?.Runtime?.RiftEntryAllowed(peer, out reason) != true)
            { this.Notice(peer, s.QuestPreview > 0 ? L.Wire("Finish the current Beyond visit, purchase or recovery before joining a quest.") : L.Wire("Finish the current Beyond visit, purchase or recovery before joining a Rift.")); return; }
            foreach (Session other in this._sessions.Values)
                if (other != s && other.Members.TryGetValue(peer, out m) && m.Phase != "outside") { this.Notice(peer, s.QuestPreview > 0 ? L.Wire("You already have another Beyond visit or preparation.") : L.Wire("You already have another Rift visit or preparation.")); return; }
            // A character may appear only once per session in any phase, and in only one active
            // visit elsewhere. This blocks reentry under a new peer id.
            foreach (Session other in this._sessions.Values)
                foreach (Member visitor in other.Members.Values)
                    if (visitor.Peer != peer && visitor.Character == character && (other == s || visitor.Phase != "outside")) { this.Notice(peer, s.QuestPreview > 0 ? L.Wire("This character already joined that quest visit; leaving or reconnecting cannot grant reentry.") : L.Wire("This character already joined that Rift attempt; leaving or reconnecting cannot grant reentry.")); return; }
            // An existing member who is still preparing is refreshed rather than duplicated.
            if (s.Members.TryGetValue(peer, out m))
            {
                if (m.Character != character || m.Phase == "outside") { this.Notice(peer, L.Wire("This character already left that attempt.")); return; }
                if (m.Phase == "arriving" || m.Phase == "inside" || m.Phase == "returning" || m.Phase == "hub" || m.Phase == "hubreturn") { return; }
                // Origin, yaw and the 600-second deadline are captured only on the first request,
                // so repeated enters do not extend the deadline.
                if (!m.Requested)
                {
                    m.Requested = true;
                    this.CaptureOrigin(m, where);
                    m.Yaw = Yaw(peer);
                    m.Deadline = Now + 600d;
                }
                // Travel begins once both ready and requested are true, and until then the plan is
                // resent.
                if (m.Ready) { this.Travel(s, m); } else { this.SendPlan(s, m); }
                return;
            }
            int visitors = s.Members.Count;
            // The limit is the smaller of the tablet chest capacity and the configured participant
            // limit.
            if (visitors >= Math.Min(MaximumTabletChestItems, this._settings.ParticipantLimit.Value))
            { this.Notice(peer, s.QuestPreview > 0 ? L.Wire("This quest has reached the host's unique participant limit.") : L.Wire("This Rift has reached the host's unique participant limit.")); return; }
            string epoch = "";
            // Paid entry waits until the character's saved epoch can be read.
            if (s.Paid && !(BeyondPlugin.Instance?.Runtime?.TryCharacterEpoch(character, out epoch) == true)) { this.Notice(peer, L.Wire("Waiting for the character's saved Beyond account.")); return; }
            // The participant index is the member count before adding, so the first member is 0.
            // Members joining after the session is cleared are not eligible.
            m = new Member { Peer = peer, Character = character, CharacterEpoch = epoch, DismissedBefore = this.CurrentDismissalFloor(character), Origin = where, Yaw = Yaw(peer), Participant = visitors, Requested = true, Deadline = Now + 600d, Eligible = !s.Cleared };
            this.CaptureOrigin(m, where);
            s.Members.Add(peer, m);
            this.SendPlan(s, m);
        }
        private static float Yaw(long peer)
        {
            // The host's own peer reads the local player's rotation directly.
            if (peer == ZNet.GetUID() && Player.m_localPlayer != null) { return Player.m_localPlayer.transform.eulerAngles.y; }
            ZNetPeer z = ZNet.instance.GetPeer(peer); ZDO zdo = z == null ? null : ZDOMan.instance?.GetZDO(z.m_characterID);
            // Remote players use their character ZDO rotation, and 0 is used when it cannot be
            // found.
            return zdo == null ? 0 : zdo.GetRotation().eulerAngles.y;
        }
        private void SendPlan(Session s, Member m)
        {
            // Endless sessions send their stream window packet instead of a plain bound packet.
            RiftWalkPacket p = s.Endless != null ? this.EndlessWindowPacket(s, m, "plan") : this.Bound(s, m, "plan");
            p.plan = s.Data;
            p.paid = s.Paid;
            // The remaining time is never negative.
            p.remaining = (float)Math.Max(0, m.Deadline - Now);
            this.Send(m.Peer, p);
            // NextSend is set two seconds ahead.
            m.NextSend = Now + 2d;
        }
        /// <summary>
        /// True only for the opener of a session whose payment is queued, on the same character
        /// that opened it.
        /// </summary>
        private static bool OpenerPaymentIssued(Session s, long peer, long character)
        { Member m; return s.PaymentQueued && peer == s.Opener && s.Members.TryGetValue(peer, out m) && m.Character == character; }
        private void Travel(Session s, Member m)
        {
            // Both ready and requested must be set, and the host must be ready.
            if (!this.HostReady(s) || !m.Ready || !m.Requested) { return; }
            long character; Vector3 here; bool inside;
            // The position is checked again because the player may have moved between enter and
            // ready. Moving away drops the member back outside.
            if (!this.PlayerFor(m.Peer, out character, out here, out inside) || character != m.Character || !inside || !this.EntryLocation(m.Peer, here) || Vector3.Distance(here, s.Gate) > 6f)
            {
                m.Phase = "outside"; m.Deadline = 0;
                RiftWalkPacket f = this.Bound(s, m, "closed"); f.text = s.QuestPreview > 0 ? L.Wire("Quest entry cancelled because you moved away from its entrance.") : "Rift entry cancelled because you moved away from its entrance.";
                this.Send(m.Peer, f); return;
            }
            int tier = AdmissionTier(s.Plan.Request);
            // Boss progression is checked again at the moment of travel.
            if (s.Paid && !OpenerPaymentIssued(s, m.Peer, m.Character) && !ServerBossProgression.AllowsRift((int)(BeyondPlugin.Instance?.Runtime?.CharacterBossTier(m.Peer, m.Character) ?? 0), tier, BeyondPlugin.Instance?.Runtime?.CharacterYagluth(m.Peer, m.Character) ?? false, this._settings.LockFloorsBehindBossProgression.Value))
            {
                m.Phase = "outside"; m.Deadline = 0;
                RiftWalkPacket f = this.Bound(s, m, "closed"); f.text = "Defeat " + ServerBossProgression.RiftBossRequirement(tier) + " with this character before entering this Rift."; this.Send(m.Peer, f); return;
            }
            this.CaptureOrigin(m, here);
            // A hub departure that cannot be prepared leaves the member in their current phase
            // without a reply.
            if (m.FromHub && !(BeyondPlugin.Instance?.Runtime?.TryPrepareHubDeparture(m.Peer, s.Run, out Vector3 origin) == true)) { return; }
            // The tablet travel step must succeed before admission is journalled.
            if (!this.TabletTravel(s)) { return; }
            s.Journal?.Append("admitted", new { character = m.Character, peer = m.Peer, slot = m.Participant, origin = m.Origin, hub = m.FromHub });
            // Recovering members keep their earlier yaw, and everyone else takes their current
            // facing.
            if (!m.QuestRecovery) { m.Yaw = Yaw(m.Peer); }
            // Arrival must be confirmed within 45 seconds. QuestAdmitted later makes the member
            // eligible for belongings recovery.
            m.Phase = "arriving"; m.Deadline = Now + 45d; m.NextSend = Now + 1d; if (s.QuestPreview > 0) { m.QuestAdmitted = true; } this.Send(m.Peer, this.Bound(s, m, "travel"));
        }
        private void Return(Session s, Member m)
        {
            // Entry observation and quest departure run even for members who are already outside.
            this.ObservePhysicalEntry(s, m);
            this.QuestDeparted(s, m);
            if (m.Phase == "outside") { return; }
            // Members in hub phases leave through the hub chain instead of the normal forfeit and
            // return.
            if (m.Phase == "hub" || m.Phase == "hubreturn" || m.Phase == "hubcancel") { this.AbortHub(s, m, "Returning through the saved chain to your initial entry point."); return; }
            // After this, HostPacket completes the return when a returned packet arrives outdoors
            // near the origin.
            this.Forfeit(s, m, "return"); m.Phase = "returning"; m.Deadline = Now + 45d; m.NextSend = Now + 1d; this.Send(m.Peer, this.Bound(s, m, "return"));
        }
    }
}
