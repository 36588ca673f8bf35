/*
 * Host-side admission and travel for Rift and quest visits, plus a client-side test of whether
 * global chat may stay open during a visit. HostPacket is the single entry point for packets from
 * peers. It first lets optional, tablet, endless and early-quest handlers claim a packet, then
 * handles opening, recovery and entry requests, and finally requires a live session, member token
 * and matching character before moving a member between phases. AdmitRequest creates or reuses a
 * Member and sends the plan. Travel re-checks position and boss progress before sending the travel
 * packet, and Return sends members back out or through the hub chain. Member phase strings and
 * deadlines stored on Member and Session are the state these methods share.
 */
using Beyond.Core;
using Beyond.Plugin.Integration;
using Beyond.Plugin.World;
using System;
using UnityEngine;

namespace Beyond.Plugin.Runtime
{
    internal sealed partial class RiftWalkService : IDisposable
    {
        // The global chat route is allowed only while this visit is current.
        internal bool GlobalChatContinuity
        {
            get
            {
                // The local player and the admission plan are read once into locals, so the hash
                // test and the tier test below use the same plan object.
                Player player = Player.m_localPlayer;
                Beyond.Core.RiftPlan admission = _admissionPlan;
                // Any failed condition gives false: a disposed service, a scene that is not this
                // visit's, no world, no live local player, a phase outside
                // travel/inside/hubrequest/hub, an invalid run or token, a plan whose hash differs
                // from _hash, an unsupported rank, or LocalReady being false.
                if (_disposed || _world == null || _world != ZNetScene.instance ||
                    ZNet.instance == null || ZNet.instance.GetWorld() == null ||
                    player == null || player.GetPlayerID() == 0L || player.IsDead() ||
                    !((_phase == "travel" || _phase == "inside" ||
                    _phase == "hubrequest" || _phase == "hub") &&
                    SharedTraderHubSpace.ValidRun(_run) &&
                    SharedTraderHubSpace.ValidRun(_token) &&
                    admission != null && admission.ContentHash == _hash &&
                    RiftTierProfile.IsSupportedTier(admission.Request.Rank) &&
                    LocalReady))
                    return false;
                // The visit marker counts only if its world UID, character, run and slot all match
                // the current visit.
                RiftVisitMarker.Record m = ReadMarker();
                bool right = m != null &&
                    m.World == ZNet.instance.GetWorldUID() &&
                    m.Character == player.GetPlayerID() && m.Run == _run && m.Slot == _slot;
                // While travelling, the marker must match and the client deadline must not have
                // passed. The player must be mid-teleport, inside the local visit space, or inside
                // the shared trader hub space.
                if (_phase == "travel")
                    return right && Now <= _clientDeadline &&
                        (player.IsTeleporting() || LocalContains(player.transform.position) ||
                         SharedTraderHubSpace.Contains(player.transform.position));
                // Once inside, a matching marker is still needed, and the player must stand in the
                // local space and not be teleporting.
                if (_phase == "inside") return right && !player.IsTeleporting() &&
                    LocalContains(player.transform.position);
                // The remaining phases are hubrequest and hub. Here a chain marker in hub phase
                // for the same run, with a valid token, can stand in for the visit marker.
                VisitChainMarker.Record chain;
                bool hub = VisitChainMarker.TryRead(player, out chain) &&
                    chain.Phase == "hub" && chain.Run == _run &&
                    SharedTraderHubSpace.ValidRun(chain.Token);
                // The trader hub position only counts when the hub chain marker is valid. A
                // matching visit marker alone allows teleporting or the local space only.
                return Now <= _clientDeadline && (right || hub) &&
                    (player.IsTeleporting() || LocalContains(player.transform.position) ||
                     (hub && SharedTraderHubSpace.Contains(player.transform.position)));
            }
        }

        /// <summary>
        /// Builds the packet the host sends for a member. A missing plan gives an empty hash and
        /// chapter 0, and missing rescue or Balrog state makes their flags false. The guard map is
        /// attached only for quest 2, a member in the inside phase, and questscene or queststate
        /// packets.
        /// </summary>
        private RiftWalkPacket Bound(Session s, Member m, string kind)
        {
            return new RiftWalkPacket
            {
                kind = kind, run = s.Run, token = m.Token,
                hash = s.Plan?.ContentHash ?? "", slot = s.Slot, character = m.Character,
                characterEpoch = m.CharacterEpoch, dismissedBefore = m.DismissedBefore,
                origin = m.Origin, yaw = m.Yaw, participant = m.Participant,
                chapter = s.Plan?.EndlessChapter ?? 0L,
                endless = s.Endless != null,
                questPreview = s.QuestPreview,
                questRecovery = m.QuestRecovery,
                questInteractionUsed = s.QuestInteractionUsed,
                bloodmist = BloodmistSnapshot(s),
                questRescueFreed = s.Rescue?.Rescued == true,
                questRescueArrived = s.Rescue?.EscortArrived == true,
                questRescueFinishing = s.Rescue?.AutoFinishing == true,
                questBossDefeated = s.Balrog?.Defeated == true,
                questBalrogShielded = s.Balrog?.Shielded == true,
                questGuards = s.QuestPreview == 2 && m.Phase == "inside" &&
                    (kind == "questscene" || kind == "queststate") ?
                    s.Rescue?.CaptureGuardMap() : null
            };
        }
        private void Notice(long peer, string text)
        {
            // The text is converted to wire form and bounded to 512 by L.BoundWire before sending.
            Send(peer, new RiftWalkPacket { kind = "notice",
                text = L.BoundWire(L.Wire(text), 512) });
        }

        private void HostPacket(long peer, RiftWalkPacket p)
        {
            // Optional support packets are checked before the dismissal filter, so they are
            // handled even when the dismissal floor does not match.
            if (OptionalSupportPacket(peer, p)) return;
            long cast; Vector3 castLocation; bool castReady;
            // Apart from death reports, a packet whose dismissedBefore differs from the sender
            // character's current dismissal floor is dropped without a reply. The check only
            // applies when the peer resolves to a character.
            if (p.kind != "death" && PlayerFor(peer, out cast, out castLocation,
                out castReady) && p.dismissedBefore !=
                CurrentDismissalFloor(cast)) return;
            // Each of these handlers returns true when it consumed the packet, and the order
            // decides which one sees a kind first.
            if (TabletHostPacket(peer, p)) return;
            if (TryTabletChestHostPacket(peer, p)) return;
            if (EndlessHostPacket(peer, p)) return;
            if (QuestEarlyPacket(peer, p)) return;
            if (p.kind == "questrecover" || p.kind == "questdismiss")
            { HandleQuestRecoveryChoice(peer, p); return; }
            if (p.kind == "questopen")
            {
                // A quest preview request must name a valid quest and carry no payment, no endless
                // flag, rank 1, no atlas nodes and focus 0.
                if (!QuestPreviewPlan.ValidQuest(p.questPreview) || p.paid ||
                    p.endless || p.rank != 1 || p.nodes.Length != 0 || p.focus != 0)
                {
                    Notice(peer, L.Wire("Invalid quest preview request.")); return;
                }
                string recovered;
                // Recovery of a retained quest mine takes priority. When it returns true, its
                // reason is sent whether recovery started or was refused. When it returns false,
                // the normal quest open continues.
                if (TryRecoverQuestPreview(peer, p, out recovered))
                { Notice(peer, recovered); return; }
                long owner; Vector3 playerOrigin; bool playerReady;
                if (!PlayerFor(peer, out owner, out playerOrigin, out playerReady) ||
                    !QuestAllows(peer, owner, p.questPreview))
                { Notice(peer, L.Wire("Complete the previous mission in this session before opening this quest.")); return; }
                // The quest's own plan supplies the atlas, and the message returned by StartOpen
                // is sent back as a notice.
                Beyond.Core.RiftPlan questPlan = QuestPreviewPlan.Create(p.questPreview);
                Notice(peer, StartOpen(peer, 1, questPlan.Request.Atlas,
                    false, p.origin, p.yaw, false, p.questPreview, null, 0L));
                return;
            }
            if (p.kind == "open")
            {
                // An open packet that carries a quest preview is ignored without a notice.
                if (p.questPreview != 0) return;
                AtlasSnapshot atlas; string err;
                // AtlasAllocation.TryCreate checks the chosen nodes and focus. On failure its
                // error text goes back to the peer and nothing is opened.
                if (!AtlasAllocation.TryCreate(p.nodes, 120,
                    (AtlasAffixFocus)p.focus, out atlas, out err))
                { Notice(peer, err); return; }
                Notice(peer, StartOpen(peer, p.rank, atlas, true, p.origin,
                    p.yaw, false, 0, null, 0L));
                return;
            }
            if (p.kind == "death")
            {
                AcceptActorDeath(peer, p);
                return;
            }
            if (p.kind == "pointdone")
            {
                AcknowledgePoint(peer, p);
                return;
            }
            if (p.kind == "tierdone")
            {
                AcknowledgeTier(peer, p);
                return;
            }
            if (p.kind == "cancelrun")
            {
                CancelOpening(peer, p);
                return;
            }
            if (p.kind == "enter")
            {
                AdmitRequest(peer, p);
                return;
            }
            Session s; Member m;
            // From here a packet must name an existing session with the same slot and run. The
            // session must not be resetting, its plan hash must match, and the peer must be a
            // member presenting the member's current token.
            if (!_sessions.TryGetValue(p.slot, out s) || s.Run != p.run ||
                s.Resetting || s.Plan == null || p.hash != s.Plan.ContentHash ||
                !s.Members.TryGetValue(peer, out m) || m.Token != p.token)
                return;
            long sender; Vector3 origin; bool isPlayer;
            // The peer's current character must be the one recorded for the member, so a character
            // swap cannot act for another.
            if (!PlayerFor(peer, out sender, out origin, out isPlayer) ||
                sender != m.Character) return;
            if (p.kind == "gateproof")
            {
                AcceptGateProof(s, peer, p);
                return;
            }
            if (p.kind == "mirrorweapon")
            {
                // Outside quests, mirror weapons go to the uber mirror handler. In quest 3 they
                // are only forwarded for the member's own character, an open session, a quest
                // fighter and a 32-character nonce; anything else is dropped.
                if (s.QuestPreview == 0)
                {
                    AcceptUberMirrorWeapon(s, m, p);
                    return;
                }
                if (p.character == m.Character && p.questPreview == 3 &&
                    s.QuestPreview == 3 && !s.Closing && QuestFighter(s, m, out _) &&
                    p.questMirrorNonce.Length == 32)
                    s.Balrog?.AcceptMirrorWeapon(m.Character, p.questMirrorNonce,
                        p.questMirrorWeapon, p.questMirrorDamage, p.questMirrorBuild);
                return;
            }
            // A downed character cannot trade, activate bloodmist or shrines, or exit.
            if (RevivalService.IsDowned(s.Run, m.Character) &&
                (p.kind == "trader" || p.kind == "bloodactivate" ||
                 p.kind == "shrineuse" || p.kind == "exit")) return;
            // The handlers below receive the sender's origin and player flag from PlayerFor so
            // they can do their own distance and outdoor checks.
            if (p.kind == "trader")
            {
                TraderRequest(s, m, origin, isPlayer, p.blocked);
                return;
            }
            if (p.kind == "bloodactivate")
            {
                ActivateBloodmist(s, m, p, origin, isPlayer);
                return;
            }
            if (p.kind == "shrineuse")
            {
                ActivateShrine(s, m, p, origin, isPlayer);
                return;
            }
            if (p.kind == "questuse" || p.kind == "questclaim")
            {
                QuestUse(s, m, p, origin, isPlayer);
                return;
            }
            if (p.kind == "questescape")
            {
                QuestEscape(s, m, origin, isPlayer, p.blocked);
                return;
            }
            if (p.kind == "travelabort")
            {
                AbortBeforeMarker(s, m, origin, isPlayer);
                return;
            }
            // An exit from a member already outside, outdoors and within 10 m of the saved origin
            // only gets a hubdone reply. This branch comes before the general exit branch, so such
            // members are not forfeited again.
            if (p.kind == "exit" && m.Phase == "outside" &&
                isPlayer && Outdoor(origin) &&
                Vector3.Distance(origin, m.Origin) < 10f)
            {
                Send(peer, Bound(s, m, "hubdone"));
                return;
            }
            if (p.kind == "ready")
            {
                // Ready is accepted only from the support or ready phase. A repeated ready
                // refreshes UiBlocked and can retry travel.
                if (m.Phase != "support" && m.Phase != "ready")
                    return;
                if (s.Endless != null)
                {
                    // Endless readiness must match the host's current stream window.
                    if (!HostReady(s) || p.streamGeneration != s.Endless.Generation ||
                        p.streamHash != s.Endless.Window?.ContentHash) return;
                    // The accepted stream generation is stored on the member so it matches the
                    // window that was readied.
                    m.EndlessGeneration = p.streamGeneration;
                }
                m.Ready = true;
                m.UiBlocked = p.blocked;
                m.Phase = "ready";
                // If entry was already requested, travel starts at once. Otherwise AdmitRequest
                // starts it later when it finds the member ready.
                if (m.Requested)
                    Travel(s, m);
            }
            else if (p.kind == "arrived" && m.Phase == "arriving" &&
                HostContains(s, origin) && Vector3.Distance(
                origin, HostEntry(s, m.Participant)) < 10f && isPlayer)
            {
                // Record the arrival before confirming the entry.
                ObserveArrival(s, m);
                Send(peer, Bound(s, m, "entered"));
            }
            else if (p.kind == "exit" || p.kind == "died")
            {
                // Forfeit records the loss with the packet kind before Return moves the member
                // back out.
                Forfeit(s, m, p.kind);
                Return(s, m);
            }
            else if (p.kind == "returned" && m.Phase == "returning" && isPlayer &&
                Outdoor(origin) && Vector3.Distance(origin, m.Origin) < 10f)
            {
                // Members who came through the hub have their hub departure completed by the
                // runtime for this run.
                if (m.FromHub)
                    BeyondPlugin.Instance?.Runtime?.CompleteHubDeparture(peer, s.Run);
                m.Phase = "outside";
                m.Deadline = 0;
            }
            else if (p.kind == "cancel" && (m.Phase == "support" || m.Phase == "ready"))
            {
                m.Phase = "outside";
                m.Deadline = 0;
                // A cancel by the opener before the gate is published resets the whole session. A
                // cancel by anyone else only returns that member outside.
                if (peer == s.Opener && !s.Published) BeginReset(
                    s, "Opener cancelled preparation.");
            }
        }
        // Resumes a retained quest mine so its participants can recover their
        // belongings; no quest completion or rewards are granted.
        private bool TryRecoverQuestPreview(long peer, RiftWalkPacket packet,
            out string reason)
        {
            // The reason stays empty whenever false is returned, so HostPacket goes on to a normal
            // quest open.
            reason = "";
            // The first session that matches is used: same quest, resetting, unpaid, not endless,
            // scene ready, retained quest property present, and the peer is an outside member who
            // was admitted, arrived or already recovering.
            foreach (Session s in _sessions.Values)
            {
                if (s.QuestPreview != packet.questPreview || !s.Resetting || s.Paid ||
                    s.Endless != null || s.Scene?.Ready != true ||
                    ((int?)s.Plan?.Request.QuestPreview) != packet.questPreview ||
                    _reset?.HasRetainedQuestProperty(s.Run) != true ||
                    !s.Members.TryGetValue(peer, out Member m) || m.Phase != "outside" ||
                    (!m.QuestAdmitted && !m.Arrived && !m.QuestRecovery))
                    continue;
                // The member must be outdoors at the recorded entrance.
                if (!PlayerFor(peer, out long character, out Vector3 location, out bool ready) ||
                    character != m.Character || !ready)
                    return false;
                // From here every path returns true, so the request is consumed. Each reason is
                // set before its check, so the reason in place when a check fails is the one the
                // peer sees.
                reason = L.Wire("Return to this quest's original outdoor entrance to recover its belongings.");
                if (!Outdoor(location) ||
                    Vector3.Distance(location, m.Origin) > 10f)
                    return true;
                reason = L.Wire("Finish the current visit, preparation or return before recovering quest belongings.");
                if (BeyondPlugin.Instance?.Runtime?.RiftEntryAllowed(peer, out _) != true ||
                    HasOpeningOrPreparing ||
                    BeyondPlugin.Instance?.Runtime?.HasOpeningOrPreparing == true)
                    return true;
                // Any non-outside membership in any session, matched by peer or by character,
                // blocks recovery.
                foreach (Session other in _sessions.Values)
                    foreach (Member om in other.Members.Values)
                        if (om.Phase != "outside" && (om.Peer == peer || om.Character == character))
                            return true;
                reason = L.Wire("Choose clear outdoor ground beside the original quest entrance.");
                // The requested gate anchor must lie within 6 m of the player and be an allowed
                // entrance. When the host itself asks, the placement must also be clear.
                if (!PortalPlacement.Anchor(packet.origin, packet.yaw)
                        .Near(location.x, location.y, location.z, 6f) ||
                    !AllowedEntrance(false, packet.origin) ||
                    (peer == ZNet.GetUID() &&
                     !PortalPlacement.Clear(packet.origin,
                         QuestPreviewPlan.ValidQuest(packet.questPreview),
                         packet.yaw)))
                    return true;
                // This reason is set first so that a failed ResumeQuest reports the reservation
                // message.
                reason = L.Wire("Quest recovery remains reserved while its saved support is checked.");
                if (!QuestMineEmpty(s)) { reason = L.Wire("Wait for everyone to leave this mine before recovering its belongings."); return true; }
                if (_reset?.ResumeQuest(s.Run) != true) return true;
                s.QuestDiscardConsent = null;
                // Fresh tokens for every member make packets carrying an old token fail the token
                // check in HostPacket.
                foreach (Member old in s.Members.Values) old.Token = Guid.NewGuid().ToString("N");
                // The member restarts in support with a 600 second deadline and an updated
                // dismissal floor. The session becomes recovery-only, unpublished, owned by this
                // peer, with its gate at the requested origin.
                m.Requested = true; m.Ready = false; m.Arrived = false;
                m.Eligible = false; m.FromHub = false; m.QuestRecovery = true;
                m.Phase = "support"; m.DismissedBefore = CurrentDismissalFloor(character);
                m.Deadline = Now + 600d; m.NextSend = 0d;
                s.QuestRecoveryOnly = true; s.Resetting = false; s.Closing = false;
                s.ClosingReason = ""; s.Opener = peer; s.OpeningPosition = location;
                s.Gate = packet.origin; s.GateYaw = packet.yaw; s.Published = false;
                s.GateUntil = 0d; s.NextGate = 0d;
                s.PreparationStarted = Now;
                s.PreparationDeadline = Now + 600d;
                s.GateProof = null; s.NextGateProofSend = 0d;
                s.NextGateProofNotice = Now + 5d;
                // The opening packet and the plan go only to the recovering peer.
                Send(peer, Bound(s, m, "opening")); SendPlan(s, m);
                reason = L.Wire("Preparing the same quest location for belongings recovery. No quest completion or rewards are granted.");
                return true;
            }
            return false;
        }
        private void AdmitRequest(long peer, RiftWalkPacket p)
        {
            Session s;
            // Entry needs a published, non-resetting session whose gate time has not run out, with
            // a plan and a ready host. The session may be null here, which selects the Rift
            // wording in the notice.
            if (!_sessions.TryGetValue(p.slot, out s) || s.Run != p.run ||
                !s.Published || s.Resetting || Now >= s.GateUntil ||
                s.Plan == null ||
                !HostReady(s))
            {
                Notice(peer, s != null && s.Run == p.run && s.QuestPreview > 0 ?
                    L.Wire("That quest entrance is closed or no longer current.") :
                    L.Wire("That Rift entrance is closed or no longer current.")); return;
            }
            // Joiners must match the host's optional creature roster.
            if (!OptionalPeerReady(s.Plan.Request.OptionalRoster, peer))
            {
                Notice(peer, L.Wire("Match the host's optional creature mods and settings before entering this Rift.")); return;
            }
            Vector3 location;
            long character;
            bool ready;
            // The player must be ready, at a valid entry location, and within 6 m of the gate.
            if (!PlayerFor(peer, out character, out location, out ready) || !ready ||
                !EntryLocation(peer, location) ||
                Vector3.Distance(location, s.Gate) > 6f)
            {
                Notice(peer, s.QuestPreview > 0 ?
                    L.Wire("Use the quest entrance from within 6 metres on safe outdoor ground.") :
                    L.Wire("Use the Astral Rift entrance from within" +
                    "6 metres on safe outdoor ground.")); return;
            }
            Member m;
            // A duplicate enter from a member already arriving, inside, returning or in the hub
            // phases is ignored without a reply.
            if (s.Members.TryGetValue(peer, out m) && m.Character == character &&
                (m.Phase == "arriving" || m.Phase == "inside" ||
                 m.Phase == "returning" || m.Phase == "hubreturn" ||
                 m.Phase == "hubcancel" || m.Phase == "hub" ||
                 m.Phase == "endarriving")) return;
            // A recovery-only session admits only its existing recovery members with the same
            // character.
            if (s.QuestRecoveryOnly && (!s.Members.TryGetValue(peer, out Member recoveryMember) ||
                recoveryMember.Character != character || !recoveryMember.QuestRecovery))
            {
                Notice(peer, L.Wire("This retained mine is available for recovery only. Mission progress is unchanged.")); return;
            }
            // Recovery entrants may rejoin their quest; everyone else needs
            // verified mission progress.
            if (s.QuestPreview > 0 && (!s.Members.TryGetValue(peer, out Member questMember) ||
                !questMember.QuestRecovery) &&
                !QuestAllows(peer, character, s.QuestPreview))
            { Notice(peer, L.Wire("Complete the previous mission in this session before joining this quest.")); return; }
            // The admission tier comes from the plan request. It is only checked below for paid
            // sessions.
            int requiredTier = AdmissionTier(s.Plan.Request);
            // The opener's queued payment already reserved its floor; every
            // other character must meet the boss requirement.
            if (s.Paid && !OpenerPaymentIssued(s, peer, character))
            {
                // A missing runtime gives tier 0 and no Yagluth flag, which ServerBossProgression
                // then judges.
                int tier = BeyondPlugin.Instance?.Runtime?.CharacterBossTier(
                    peer, character) ?? 0;
                bool yagluth = BeyondPlugin.Instance?.Runtime?.CharacterYagluth(
                    peer, character) == true;
                if (!ServerBossProgression.AllowsRift(tier, requiredTier,
                    yagluth, _settings.LockFloorsBehindBossProgression.Value))
                {
                    Notice(peer, L.Wire("Defeat {0} with this character before entering this Rift, including a friend's entrance.", L.Arg(ServerBossProgression.RiftBossRequirement(requiredTier))));
                    return;
                }
            }
            // A peer busy in the realm, or not allowed Rift entry by the runtime, is refused.
            if (BeyondPlugin.Instance?.Runtime?.Realm?.BusyPeer(peer) == true ||
                BeyondPlugin.Instance?.Runtime?.RiftEntryAllowed(peer, out _) != true)
            { Notice(peer, s.QuestPreview > 0 ? L.Wire("Finish the current Beyond visit, purchase or recovery before joining a quest.") : L.Wire("Finish the current Beyond visit, purchase or recovery before joining a Rift.")); return; }
            // A peer may hold only one non-outside membership across all sessions.
            foreach (Session other in _sessions.Values)
            {
                Member own;
                if (other != s && other.Members.TryGetValue(peer, out own) &&
                    own.Phase != "outside")
                {
                    Notice(peer, s.QuestPreview > 0 ?
                        L.Wire("You already have another Beyond visit or preparation.") :
                        L.Wire("You already have another Rift visit or preparation."));
                    return;
                }
            }
            // Cross-attempt reentry is forbidden even for a character who
            // finished its first attempt.  This also covers rejoin-after-exit.
            foreach (Session other in _sessions.Values)
                foreach (Member om in other.Members.Values)
                    if (om.Peer != peer && om.Character == character &&
                        (other == s || om.Phase != "outside"))
                    {
                        // This catches the same character under a different peer: in this session
                        // in any phase, or active anywhere else.
                        Notice(peer, s.QuestPreview > 0 ?
                            L.Wire("This character already joined that quest visit; leaving or reconnecting cannot grant reentry.") :
                            L.Wire("This character already joined that Rift attempt; leaving or reconnecting cannot grant reentry."));
                        return;
                    }
            // An existing member may only continue with the same character and while not outside.
            // The first request captures origin, yaw and a 600 second deadline. A ready member
            // then travels, and otherwise the plan is resent.
            if (s.Members.TryGetValue(peer, out m))
            {
                if (m.Character != character || m.Phase == "outside")
                { Notice(peer, L.Wire("This character already left that attempt.")); return; }
                if (m.Phase == "arriving" || m.Phase == "inside" ||
                    m.Phase == "returning" || m.Phase == "hub" ||
                    m.Phase == "hubreturn") return;
                if (!m.Requested)
                {
                    m.Requested = true;
                    CaptureOrigin(m, location);
                    m.Yaw = Yaw(peer);
                    m.Deadline = Now + 600d;
                }
                if (m.Ready) Travel(s, m);
                else SendPlan(s, m);
                return;
            }
            // The participant index is the member count before adding. With an effective limit of
            // 4, indices 0 to 3 are admitted and a fifth peer is refused.
            int count = s.Members.Count;
            if (count >= Math.Min(MaximumTabletChestItems, _settings.ParticipantLimit.Value))
            {
                Notice(peer, s.QuestPreview > 0 ?
                    L.Wire("This quest has reached the host's unique participant limit.") :
                    L.Wire("This Rift has reached the host's unique participant limit.")); return;
            }
            string epoch = "";
            // Paid sessions need the character's saved epoch before a member is created.
            if (s.Paid && (BeyondPlugin.Instance?.Runtime?.TryCharacterEpoch(character,
                out epoch) != true))
            { Notice(peer, L.Wire("Waiting for the character's saved Beyond account.")); return; }
            // A member joining after the session is cleared is created with Eligible false.
            m = new Member
            {
                Peer = peer, Character = character, CharacterEpoch = epoch,
                DismissedBefore = CurrentDismissalFloor(character),
                Origin = location,
                Yaw = Yaw(peer), Participant = count,
                Requested = true, Deadline = Now + 600d,
                Eligible = !s.Cleared
            };
            CaptureOrigin(m, location);
            s.Members.Add(peer, m);
            SendPlan(s, m);
        }
        private static float Yaw(long peer)
        {
            // The host reads its own player's rotation. Remote peers use the rotation of their
            // character ZDO, and 0 is returned when no ZDO is found.
            if (peer == ZNet.GetUID() && Player.m_localPlayer != null)
                return Player.m_localPlayer.transform.eulerAngles.y;
            ZNetPeer remote = ZNet.instance.GetPeer(peer);
            ZDO dedicated = remote == null ? null : ZDOMan.instance?.GetZDO(remote.m_characterID);
            return dedicated == null ? 0f : dedicated.GetRotation().eulerAngles.y;
        }
        private void SendPlan(Session s, Member m)
        {
            // Endless sessions send their current window packet, and other sessions send the bound
            // plan packet.
            var p = s.Endless != null ? EndlessWindowPacket(s, m, "plan") : Bound(s, m, "plan");
            p.plan = s.Data; p.paid = s.Paid;
            // The remaining time is clamped at 0 once the member's deadline has passed.
            p.remaining = (float)Math.Max(0, m.Deadline - Now);
            Send(m.Peer, p);
            m.NextSend = Now + 2;
        }

        // The opener whose payment was queued keeps the reserved character
        // floor; every other joiner must first clear its own boss.
        private static bool OpenerPaymentIssued(Session s, long peer, long character)
        { Member o; return s.PaymentQueued && peer == s.Opener &&
            s.Members.TryGetValue(peer, out o) && o.Character == character; }

        private void Travel(Session s, Member m)
        {
            // Travel leaves everything unchanged unless the gate is published, the host is ready,
            // and the member is both ready and requested.
            if (!s.Published || !HostReady(s) || !m.Ready || !m.Requested) return;
            if (!OptionalPeerReady(s.Plan?.Request.OptionalRoster, m.Peer)) return;
            long character; Vector3 location; bool ready;
            // A member who moved more than 6 m from the gate, changed character or lost a valid
            // entry location goes back outside with a closed packet.
            if (!PlayerFor(m.Peer, out character, out location, out ready) ||
                character != m.Character || !ready || !EntryLocation(m.Peer, location) ||
                Vector3.Distance(location, s.Gate) > 6f)
            {
                m.Phase = "outside"; m.Deadline = 0;
                RiftWalkPacket moved = Bound(s, m, "closed");
                moved.text = s.QuestPreview > 0 ?
                    L.Wire("Quest entry cancelled because you moved away from its entrance.") :
                    "Rift entry cancelled because you moved away from its entrance.";
                Send(m.Peer, moved);
                return;
            }
            int requiredTier = AdmissionTier(s.Plan.Request);
            // Paid entry rechecks boss progress at travel time, except for the opener whose queued
            // payment reserved the floor.
            if (s.Paid && !OpenerPaymentIssued(s, m.Peer, m.Character) && !ServerBossProgression
                .AllowsRift(BeyondPlugin.Instance?.Runtime?.CharacterBossTier(
                    m.Peer, m.Character) ?? 0, requiredTier,
                    BeyondPlugin.Instance?.Runtime?.CharacterYagluth(
                    m.Peer, m.Character) == true,
                    _settings.LockFloorsBehindBossProgression.Value))
            {
                m.Phase = "outside"; m.Deadline = 0;
                RiftWalkPacket locked = Bound(s, m, "closed");
                locked.text = "Defeat " +
                    ServerBossProgression.RiftBossRequirement(requiredTier) +
                    " with this character before entering this Rift.";
                Send(m.Peer, locked);
                return;
            }
            // Capture the last safe character origin.
            CaptureOrigin(m, location);
            Vector3 hubLeave;
            // Hub members need their hub departure prepared first. If that fails, the member stays
            // in its current phase and nothing is sent.
            if (m.FromHub && !(BeyondPlugin.Instance?.Runtime?.TryPrepareHubDeparture(
                m.Peer, s.Run, out hubLeave) == true)) return;
            // TabletTravel can block travel, and the member then keeps its current phase.
            if (!TabletTravel(s)) return;
            // The admission is journalled before the phase change and the travel packet.
            s.Journal?.Append("admitted", new { m.Character, m.Peer,
                m.Participant, m.Origin, m.FromHub });
            // Recovery members keep their stored yaw, and everyone else takes the current
            // rotation.
            if (!m.QuestRecovery) m.Yaw = Yaw(m.Peer);
            // Arrival must be confirmed within 45 seconds by an arrived packet near the host entry
            // point.
            m.Phase = "arriving"; m.Deadline = Now + 45; m.NextSend = Now + 1;
            if (s.QuestPreview > 0) m.QuestAdmitted = true;
            Send(m.Peer, Bound(s, m, "travel"));
        }

        private void Return(Session s, Member m)
        {
            // These two calls run before the phase test, so they also happen for members who are
            // already outside.
            ObservePhysicalEntry(s, m);
            QuestDeparted(s, m);
            if (m.Phase == "outside") return;
            // Members in hub phases go back through the saved chain instead of being forfeited
            // here.
            if (m.Phase == "hub" || m.Phase == "hubreturn" || m.Phase == "hubcancel")
            {
                AbortHub(s, m,
                    "Returning through the saved chain to your initial entry point."); return;
            }
            Forfeit(s, m, "return");
            // The member moves to returning with a 45 second deadline and is told to return. A
            // returned packet near the saved origin then sets it outside.
            m.Phase = "returning"; m.Deadline = Now + 45; m.NextSend = Now + 1;
            Send(m.Peer, Bound(s, m, "return"));
        }
    }
}
